// Stand-in for the host (Unity): physics - colliders as world boxes, rigidbodies, layer masks, and ray, sweep and overlap queries over them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics queries by reducing every collider to an axis-aligned box around
    /// its shape in world space. Colliders add themselves to a shared registry when constructed.
    /// Ray, sphere and capsule casts and overlaps filter that registry by layer mask, trigger rule,
    /// enabled flag and active GameObject. Each query then tests a segment widened by the radius
    /// against the remaining boxes, and cast hits come back nearest first.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Layer names come from a fixed table here, while Unity reads them from the project's layer
    /// settings.
    /// </summary>
    public struct LayerMask
    {
        // Valheim's layer table.
        private static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "item", "ghost",
            "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume",
            "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "", ""
        };

        private int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_layers, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < s_layers.Length ? s_layers[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Collider collider => m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();

        [SerializeField] private bool m_enabled = true;
        [SerializeField] private bool m_isTrigger;
        [SerializeField] private LayerMask m_excludeLayers;

        public Collider() { s_all.Add(this); }

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get => m_isTrigger; set => m_isTrigger = value; }
        public LayerMask excludeLayers { get => m_excludeLayers; set => m_excludeLayers = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => transform == null ? default : WorldBounds();

        internal virtual bool HasShape => true;
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // The world axis-aligned box around a local box of this collider's transform.
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            Transform t = transform;
            Quaternion q = t.rotation;
            Vector3 h = Vector3.Scale(size * 0.5f, t.lossyScale);
            Vector3 x = q * Vector3.right * h.x, y = q * Vector3.up * h.y, z = q * Vector3.forward * h.z;
            Vector3 extents = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
            return new Bounds(t.TransformPoint(center), extents * 2f);
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_center;
        [SerializeField] private Vector3 m_size = Vector3.one;

        public Vector3 center { get => m_center; set => m_center = value; }
        public Vector3 size { get => m_size; set => m_size = value; }

        internal override Bounds WorldBounds() => WorldBox(m_center, m_size);
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_center;
        [SerializeField] private float m_radius = 0.5f;

        public Vector3 center { get => m_center; set => m_center = value; }
        public float radius { get => m_radius; set => m_radius = value; }

        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = m_radius * MaxAbs(MaxAbs(s.x, s.y), s.z);
            return new Bounds(transform.TransformPoint(m_center), Vector3.one * (2f * r));
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_center;
        [SerializeField] private float m_radius = 0.5f;
        [SerializeField] private float m_height = 2f;
        [SerializeField] private int m_direction = 1;

        public Vector3 center { get => m_center; set => m_center = value; }
        public float radius { get => m_radius; set => m_radius = value; }
        public float height { get => m_height; set => m_height = value; }
        public int direction { get => m_direction; set => m_direction = value; }

        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            int axis = Mathf.Clamp(m_direction, 0, 2);
            float r = m_radius * MaxAbs(s[(axis + 1) % 3], s[(axis + 2) % 3]);
            float half = Math.Max(m_height * Math.Abs(s[axis]) * 0.5f - r, 0f);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            Vector3 c = transform.TransformPoint(m_center), along = transform.rotation * local * half;
            Bounds box = new Bounds(c, Vector3.zero);
            box.Encapsulate(c + along);
            box.Encapsulate(c - along);
            box.extents += Vector3.one * r;
            return box;
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_sharedMesh;

        public Mesh sharedMesh { get => m_sharedMesh; set => m_sharedMesh = value; }

        internal override bool HasShape => m_sharedMesh != null;
        internal override Bounds WorldBounds() => m_sharedMesh == null ? base.WorldBounds() : WorldBox(m_sharedMesh.bounds.center, m_sharedMesh.bounds.size);
    }

    /// <summary>
    /// Nothing here integrates velocity or applies gravity. The velocity and gravity values are
    /// only stored, and position and rotation write straight to the transform, unlike Unity's
    /// simulated body.
    /// </summary>
    public class Rigidbody : Component
    {
        [SerializeField] private bool m_isKinematic;
        [SerializeField] private bool m_useGravity = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get => m_isKinematic; set => m_isKinematic = value; }
        public bool useGravity { get => m_useGravity; set => m_useGravity = value; }
    }

    // Queries see every enabled collider with a shape on an active GameObject as its world box (Collider.bounds).
    public static class Physics
    {
        private static readonly HashSet<(int, int)> s_ignoredPairs = new HashSet<(int, int)>();

        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        /// <summary>
        /// RaycastAll and SphereCastAll return their hits sorted nearest first here, while Unity
        /// does not guarantee any order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>
        /// A collider counts as overlapping once the sphere reaches its world box. So this can
        /// report colliders whose real sphere, capsule or mesh shape the sphere misses, which Unity
        /// would not.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            (int, int) pair = Pair(collider1, collider2);
            if (ignore) s_ignoredPairs.Add(pair);
            else s_ignoredPairs.Remove(pair);
        }

        /// <summary>
        /// Empty here, because every query reads transform values directly on each call. Unity
        /// applies pending transform changes to its physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        private static (int, int) Pair(Collider a, Collider b) =>
            a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());

        internal static List<Collider> Colliders(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide ||
                queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            Collider.s_all.RemoveAll(c => c.m_destroyed);
            List<Collider> result = new List<Collider>();
            foreach (Collider c in Collider.s_all)
            {
                GameObject go = c.gameObject;
                if (go != null && c.enabled && (triggers || !c.isTrigger) && (layerMask & (1 << go.layer)) != 0 && c.HasShape && go.activeInHierarchy)
                    result.Add(c);
            }
            return result;
        }

        // A segment a..b of radius r moved along direction: the first contact with each box. Colliders that the shape
        // already touches at the start are not reported, as PhysX does. A ray is the case a == b, r == 0.
        private static RaycastHit[] Sweep(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            float length = direction.magnitude;
            if (length < 1e-6f || !(maxDistance >= 0f)) return new RaycastHit[0];
            Vector3 dir = direction / length, seg = b - a, grow = Vector3.one * radius;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, query))
            {
                Bounds box = c.bounds;
                Vector3 lo = box.min - grow - Vector3.Max(seg, Vector3.zero), hi = box.max + grow - Vector3.Min(seg, Vector3.zero);
                if (!RayBox(a, dir, lo, hi, maxDistance, out float t, out Vector3 normal)) continue;
                Vector3 moved = a + dir * t;
                Vector3 point = radius <= 0f && seg.sqrMagnitude == 0f ? moved : ClosestOnBox(moved, moved + seg, box);
                hits.Add(new RaycastHit { m_Collider = c, point = point, normal = normal, distance = t });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits.ToArray();
        }

        private static Collider[] Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction query)
        {
            List<Collider> found = new List<Collider>();
            Vector3 grow = Vector3.one * radius, lo = Vector3.Min(a, b) - grow, hi = Vector3.Max(a, b) + grow;
            foreach (Collider c in Colliders(layerMask, query))
            {
                Bounds box = c.bounds;
                Vector3 min = box.min, max = box.max;
                if (hi.x < min.x || hi.y < min.y || hi.z < min.z || lo.x > max.x || lo.y > max.y || lo.z > max.z) continue;
                Vector3 nearest = ClosestOnSegment(a, b, box);
                if ((nearest - box.ClosestPoint(nearest)).magnitude <= radius) found.Add(c);
            }
            return found.ToArray();
        }

        // The slab test: entry distance and face normal of a ray into a box; a ray that starts inside (or on) the box does not hit it.
        internal static bool RayBox(Vector3 origin, Vector3 dir, Vector3 lo, Vector3 hi, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float far = maxDistance;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-9f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / dir[i], t2 = (hi[i] - origin[i]) / dir[i];
                float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                if (enter > t) { t = enter; axis = i; }
                far = Math.Min(far, exit);
                if (t > far) return false;
            }
            if (axis < 0) return false;
            normal[axis] = dir[axis] > 0f ? -1f : 1f;
            return true;
        }

        // The point of segment a..b nearest to the box (the distance to a box is convex along a segment).
        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Bounds box)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40 && (b - a).sqrMagnitude > 0f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                Vector3 p1 = Vector3.LerpUnclamped(a, b, m1), p2 = Vector3.LerpUnclamped(a, b, m2);
                if ((p1 - box.ClosestPoint(p1)).sqrMagnitude <= (p2 - box.ClosestPoint(p2)).sqrMagnitude) hi = m2;
                else lo = m1;
            }
            return Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
        }

        private static Vector3 ClosestOnBox(Vector3 a, Vector3 b, Bounds box) => box.ClosestPoint(ClosestOnSegment(a, b, box));

        private static bool Nearest(RaycastHit[] hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }
    }
}
