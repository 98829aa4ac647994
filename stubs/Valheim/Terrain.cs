// Stand-in for the host (Valheim): the world's ground - zones and global keys, floor, straight-line pathfinding, biome, water and its liquid level, roof cover, building supports.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    private const float c_ZoneSize = 64f;
    private static ZoneSystem m_instance;
    private readonly HashSet<Vector2i> m_loadedZones = new HashSet<Vector2i>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private int m_solidRayMask;

    public static ZoneSystem instance => m_instance;
    public bool LocationsGenerated { get; set; }

    private void Awake()
    {
        m_instance = this;
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public bool FindFloor(Vector3 p, out float height)
    {
        if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 1000f, m_solidRayMask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2i zoneID) => m_loadedZones.Contains(zoneID);

    private bool CreateLocalZones(Vector3 center) => LoadZonesNear(center, 1);

    // Marks the zones within `radius` zones of the point loaded; true when all of them already were.
    internal bool LoadZonesNear(Vector3 point, int radius)
    {
        Vector2i center = GetZone(point);
        bool all = true;
        for (int x = -radius; x <= radius; x++)
            for (int y = -radius; y <= radius; y++)
                all &= !m_loadedZones.Add(new Vector2i(center.x + x, center.y + y));
        return all;
    }

    // Global keys are kept lower-case, as "name" or "name value"; a key of the same name is replaced.
    public bool GetGlobalKey(string name)
    {
        string key = KeyName(name);
        foreach (string line in m_globalKeys)
            if (KeyName(line) == key) return true;
        return false;
    }

    public bool GetGlobalKeyExact(string fullLine) => m_globalKeys.Contains(fullLine);

    public void SetGlobalKey(string name)
    {
        RemoveGlobalKey(name);
        m_globalKeys.Add(name.Trim().ToLowerInvariant());
    }

    public void RemoveGlobalKey(string name)
    {
        string key = KeyName(name);
        m_globalKeys.RemoveWhere(line => KeyName(line) == key);
    }

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    private static string KeyName(string line)
    {
        line = line.Trim().ToLowerInvariant();
        int space = line.IndexOf(' ');
        return space < 0 ? line : line.Substring(0, space);
    }
}

// Straight paths on the floor: direct when nothing solid stands in the way, else around one corner of the blocking box.
public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, HumanoidNoSwim = 5 }

    private const float c_bodyRadius = 0.25f;
    private const float c_bodyLow = 0.3f;
    private const float c_bodyHigh = 1.6f;
    private const float c_detourMargin = 0.5f;
    private const float c_stepHeight = 0.5f;
    private static Pathfinding m_instance;
    private int m_floorMask;
    private int m_blockMask;

    public static Pathfinding instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        m_floorMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        m_blockMask = LayerMask.GetMask("Default", "static_solid", "piece");
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true,
        bool havePath = false, bool requireExactStart = false, bool requireExactEnd = false, bool rangeCheckStart = false)
    {
        path.Clear();
        if (!OnFloor(from, from.y, out Vector3 start) || !OnFloor(to, to.y, out Vector3 end)) return false;
        if (Mathf.Abs(end.y - from.y) > c_stepHeight) return false; // no ramps or stairs: a higher floor (a table top) is out of reach
        List<Bounds> blockers = Blockers(from, to, start, end);
        if (!requireExactEnd) end = ClearOf(end, blockers);
        if (!FirstBlock(start, end, blockers, out Bounds box, out float reach))
        {
            path.Add(start);
            path.Add(end);
            return true;
        }
        Vector3 best = Vector3.zero;
        float bestLength = float.MaxValue;
        Vector3 min = box.min, max = box.max;
        for (int i = 0; i < 4; i++)
        {
            Vector3 corner = new Vector3((i & 1) == 0 ? min.x - c_detourMargin : max.x + c_detourMargin, 0f,
                (i & 2) == 0 ? min.z - c_detourMargin : max.z + c_detourMargin);
            if (!OnFloor(corner, Mathf.Max(start.y, end.y), out Vector3 waypoint) ||
                FirstBlock(start, waypoint, blockers, out _, out _) || FirstBlock(waypoint, end, blockers, out _, out _)) continue;
            float length = Vector3.Distance(start, waypoint) + Vector3.Distance(waypoint, end);
            if (length < bestLength)
            {
                bestLength = length;
                best = waypoint;
            }
        }
        if (bestLength == float.MaxValue)
        {
            if (requireFullPath || requireExactEnd) return false;
            // A partial path, as the NavMesh gives: along the straight line up to the box that blocks it.
            path.Add(start);
            path.Add(start + (end - start).normalized * Mathf.Max(0f, reach - 0.05f));
            return true;
        }
        path.Add(start);
        path.Add(best);
        path.Add(end);
        return true;
    }

    private bool OnFloor(Vector3 p, float y, out Vector3 floor)
    {
        p.y = y;
        bool found = Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 6f, m_floorMask, QueryTriggerInteraction.Ignore);
        floor = found ? hit.point : p;
        return found;
    }

    // Solid boxes a walker can bump into: not characters, and not a box the walk starts or ends in (a seat or bed is walked into).
    private List<Bounds> Blockers(Vector3 from, Vector3 to, Vector3 start, Vector3 end)
    {
        List<Bounds> result = new List<Bounds>();
        foreach (Collider c in Physics.Colliders(m_blockMask, QueryTriggerInteraction.Ignore))
        {
            Bounds box = c.bounds;
            if (c.GetComponentInParent<Character>() != null ||
                box.Contains(from) || box.Contains(to) || box.Contains(start) || box.Contains(end)) continue;
            result.Add(box);
        }
        return result;
    }

    // As the NavMesh snaps a goal too close to a solid box for the body: the nearest point beside the box.
    private static Vector3 ClearOf(Vector3 p, List<Bounds> blockers)
    {
        foreach (Bounds box in blockers)
        {
            Vector3 lo = box.min, hi = box.max;
            if (p.y + c_bodyLow > hi.y || p.y + c_bodyHigh < lo.y) continue;
            float[] gaps = { p.x - lo.x + c_bodyRadius, hi.x + c_bodyRadius - p.x, p.z - lo.z + c_bodyRadius, hi.z + c_bodyRadius - p.z };
            int side = 0;
            for (int i = 1; i < 4; i++) if (gaps[i] < gaps[side]) side = i;
            if (gaps[side] <= 0f) continue;
            float step = (side % 2 == 0 ? -1f : 1f) * (gaps[side] + 0.01f);
            if (side < 2) p.x += step;
            else p.z += step;
        }
        return p;
    }

    // The body (c_bodyLow..c_bodyHigh above the floor, c_bodyRadius wide) walking from a to b: the first box it runs into, and how far.
    private static bool FirstBlock(Vector3 a, Vector3 b, List<Bounds> blockers, out Bounds blocking, out float nearest)
    {
        blocking = default;
        nearest = float.MaxValue;
        Vector3 bottom = a + Vector3.up * c_bodyLow, step = b - a;
        float length = step.magnitude;
        if (length < 1e-4f) return false;
        Vector3 grow = new Vector3(c_bodyRadius, 0f, c_bodyRadius), below = Vector3.up * (c_bodyHigh - c_bodyLow);
        foreach (Bounds box in blockers)
            if (Physics.RayBox(bottom, step / length, box.min - grow - below, box.max + grow, length, out float t, out _) && t < nearest)
            {
                nearest = t;
                blocking = box;
            }
        return nearest < float.MaxValue;
    }
}

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    // The biome of the whole stand-in world; the host may set it.
    internal static Biome s_worldBiome = Biome.Meadows;

    public static Biome FindBiome(Vector3 point) => s_worldBiome;
}

public enum LiquidType { Water, Tar, All = 10 }

public class Floating : MonoBehaviour
{
    // The surface of the water volume that the point lies within (seen from above), or -10000 where there is no water; the world has no tar.
    public static float GetLiquidLevel(Vector3 p, float waterLevelFactor = 1f, LiquidType type = LiquidType.All)
    {
        float level = -10000f;
        if (type == LiquidType.Tar) return level;
        foreach (WaterVolume water in WaterVolume.s_volumes)
        {
            Bounds box = water.GetComponent<Collider>().bounds;
            if (p.x >= box.min.x && p.x <= box.max.x && p.z >= box.min.z && p.z <= box.max.z) level = Mathf.Max(level, box.max.y);
        }
        return level;
    }
}

// A body of water: its trigger box is the water, its top the surface.
public class WaterVolume : MonoBehaviour
{
    internal static readonly List<WaterVolume> s_volumes = new List<WaterVolume>();

    private void Awake() => s_volumes.Add(this);
    private void OnDestroy() => s_volumes.Remove(this);
}

public class Cover
{
    public static bool IsUnderRoof(Vector3 startPos) =>
        Physics.Raycast(startPos, Vector3.up, out _, 30f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece"), QueryTriggerInteraction.Ignore);
}

public class WearNTear : MonoBehaviour
{
    public bool m_supports = true;
}
