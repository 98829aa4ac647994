/*
 * Gives an item a charter-like look, drawn entirely in code. Icon draws a 64x64 sprite pixel by
 * pixel on first call and caches it. Dress hides the item's existing renderers and builds a paper
 * sheet, two rolls and a red seal from primitives via Part, under the "attach" child or else the
 * item root.
 */
namespace RoleplayNPCs;

internal static class NpcCharterVisual
{
    private static UnityEngine.Sprite? _icon;

    internal static UnityEngine.Sprite Icon()
    {
        // The sprite is built once and cached, so every later call returns that same instance.
        if (_icon != null) return _icon;
        var t = new UnityEngine.Texture2D(64, 64, UnityEngine.TextureFormat.RGBA32, false);
        for (var y = 0; y < 64; y++)
        for (var x = 0; x < 64; x++)
        {
            var c = UnityEngine.Color.clear;
            // The outer box is a dark brown frame, and the inner box overwrites it with paper
            // colour, leaving a border three pixels wide (x 12–14 and 49–51, for example).
            if (x >= 12 && x <= 51 && y >= 9 && y <= 54)
                c = x >= 15 && x <= 48 && y >= 12 && y <= 51
                    ? new UnityEngine.Color(0.89f, 0.78f, 0.53f)
                    : new UnityEngine.Color(0.45f, 0.29f, 0.12f);
            // The y % 6 test draws text-like lines on rows 30, 36 and 42 only.
            if (x >= 19 && x <= 43 && y >= 25 && y <= 46 && y % 6 == 0) c = new UnityEngine.Color(0.34f, 0.22f, 0.10f);
            // This is a disc of radius about 7.4 centred at (40, 19); it is tested last, so the
            // seal covers the frame and the paper.
            if ((x - 40) * (x - 40) + (y - 19) * (y - 19) < 55) c = new UnityEngine.Color(0.58f, 0.12f, 0.10f);
            t.SetPixel(x, y, c);
        }

        // Apply uploads the SetPixel writes to the GPU; without it the sprite would not show them.
        t.Apply();
        _icon = UnityEngine.Sprite.Create(t, new UnityEngine.Rect(0, 0, 64, 64), new UnityEngine.Vector2(0.5f, 0.5f));
        return _icon;
    }

    internal static void Dress(UnityEngine.GameObject item)
    {
        var shader = UnityEngine.Shader.Find("Standard");
        // Returning before the renderers are hidden keeps the item's own look when the shader is
        // missing.
        if (shader == null) return;
        foreach (var renderer in item.GetComponentsInChildren<UnityEngine.Renderer>(true)) renderer.enabled = false;
        var attach = item.transform.Find("attach") ?? item.transform;
        var paper = new UnityEngine.Material(shader) { color = new UnityEngine.Color(0.87f, 0.77f, 0.53f) };
        var red = new UnityEngine.Material(shader) { color = new UnityEngine.Color(0.50f, 0.08f, 0.06f) };
        Part(attach, UnityEngine.PrimitiveType.Cube, new UnityEngine.Vector3(0, 0, 0), new UnityEngine.Vector3(0.22f, 0.018f, 0.30f), paper);
        Part(attach, UnityEngine.PrimitiveType.Cylinder, new UnityEngine.Vector3(0, 0, 0.15f), new UnityEngine.Vector3(0.05f, 0.13f, 0.05f), paper);
        Part(attach, UnityEngine.PrimitiveType.Cylinder, new UnityEngine.Vector3(0, 0, -0.15f), new UnityEngine.Vector3(0.05f, 0.13f, 0.05f), paper);
        Part(attach, UnityEngine.PrimitiveType.Sphere, new UnityEngine.Vector3(0.055f, 0.019f, -0.07f), new UnityEngine.Vector3(0.07f, 0.02f, 0.07f), red);
    }

    private static void Part(UnityEngine.Transform parent, UnityEngine.PrimitiveType type,
        UnityEngine.Vector3 position, UnityEngine.Vector3 scale, UnityEngine.Material material)
    {
        var p = UnityEngine.GameObject.CreatePrimitive(type);
        p.name = "Charter visual";
        p.transform.SetParent(parent, false);
        p.transform.localPosition = position;
        p.transform.localScale = scale;
        // Rotating 90° about z lays the cylinder's long axis along x.
        if (type == UnityEngine.PrimitiveType.Cylinder)
            p.transform.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, 90f);
        var col = p.GetComponent<UnityEngine.Collider>();
        if (col != null)
        {
            col.enabled = false;
            // The collider is disabled first because Destroy only takes effect at the end of the
            // frame.
            UnityEngine.Object.Destroy(col);
        }
        p.GetComponent<UnityEngine.Renderer>().sharedMaterial = material;
    }
}
