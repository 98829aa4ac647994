/*
 * Builds a restyled copy of the caller's IMGUI skin with dark paper and leather textures, plus two
 * label styles for titles and headings. Paper draws a tileable 64x64 texture from a base colour,
 * darkened by a fixed grain pattern and more strongly near its border. Get clones the skin once,
 * gives windows, boxes, labels and input controls those textures and the ink colour, and caches
 * the result. Title and Heading stay null until Get first runs.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace RoleplayNPCs {
internal static class NpcJournalSkin {
    static GUISkin _skin;
    internal static GUIStyle Title, Heading;
    static Texture2D Paper(Color color) {
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat };
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++) {
                // The integer modulo runs before the float division, so grain is at most 18/900
                // (0.02). For example, x=1, y=1 gives 17+31+3=51, and 51%19=13, which is 13/900 ≈
                // 0.0144.
                var grain = (x * 17 + y * 31 + x * y * 3) % 19 / 900f;
                // Pixels 0 to 2 from any side are 0.16 darker, so each repeated tile gets a
                // visible frame.
                var edge = Mathf.Min(Mathf.Min(x, 63 - x), Mathf.Min(y, 63 - y)) < 3 ? .16f : 0f;
                tex.SetPixel(x, y, new Color(color.r - grain - edge, color.g - grain - edge, color.b - grain - edge, color.a));
            }
        // Apply uploads the SetPixel writes; until it runs, the texture does not show them.
        tex.Apply();
        return tex;
    }
    internal static GUISkin Get(GUISkin original) {
        // Once the cache is built, later calls ignore the skin they pass in. A destroyed clone
        // compares false, so it is rebuilt here.
        if (_skin) return _skin;
        // Every change below goes onto this clone, not onto the passed skin.
        _skin = UnityEngine.Object.Instantiate(original);
        var ink = new Color(.88f, .82f, .7f);
        Texture2D page = Paper(new Color(.18f, .16f, .13f)), leather = Paper(new Color(.26f, .23f, .18f)), gold = Paper(new Color(.35f, .3f, .22f));
        _skin.window.normal.background = page;
        _skin.window.onNormal.background = page;
        _skin.window.padding = new RectOffset(24, 24, 22, 20);
        _skin.box.normal.background = page;
        _skin.box.padding = new RectOffset(12, 12, 8, 12);
        _skin.box.margin = new RectOffset(3, 3, 4, 4);
        _skin.label.normal.textColor = ink;
        _skin.label.fontSize = 15;
        _skin.label.wordWrap = true;
        foreach (var style in new[] { _skin.button, _skin.textField, _skin.textArea, _skin.toggle }) {
            style.fontSize = 15;
            style.wordWrap = true;
            style.padding = new RectOffset(10, 10, 7, 7);
            style.margin = new RectOffset(3, 3, 4, 4);
            style.normal.background = leather;
            // onActive and onFocused keep whatever background the cloned skin had; only their text
            // colour changes, on the next line.
            style.hover.background = style.active.background = style.focused.background = style.onNormal.background = style.onHover.background = gold;
            foreach (var state in new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused }) state.textColor = ink;
        }
        Title = new GUIStyle(_skin.label) { fontSize = 25, fontStyle = FontStyle.Bold };
        // The font is applied only when this call returns a usable object; otherwise Title keeps
        // the label font.
        var serif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Noto Serif", "DejaVu Serif", "Times New Roman" }, 25);
        if (serif) Title.font = serif;
        Title.normal.textColor = new Color(.83f, .68f, .43f);
        Heading = new GUIStyle(_skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
        Heading.margin = new RectOffset(3, 3, 10, 7);
        return _skin;
    }
}
}
