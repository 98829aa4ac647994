/*
 * On a dedicated server, adds records to what the scene instantiates so roleplay NPCs keep being
 * simulated near players and near positions callers prepare. Tick rebuilds areas every half second
 * from live preparations and from connected peers whose zone holds a human NPC record, and every
 * tenth of a second asks the zone system to build local zones at each area. The CreateObjects
 * prefix merges each area's records into the scene's lists, and PlacementReady reads the same
 * areas. Ready resets all of this state when the world, manager or scene changes.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs;

internal static class NpcServerSimulation
{
    private sealed class Area
    {
        internal Vector3 Position;
        internal readonly List<ZDO> Near = new List<ZDO>();
        internal readonly List<ZDO> Distant = new List<ZDO>();
    }

    /// <summary>
    /// A temporary request to keep a position simulated; it stays in Preparations until Until
    /// passes or the holder disposes it.
    /// </summary>
    private sealed class Preparation : System.IDisposable
    {
        internal Vector3 Position;
        internal float Until;

        public void Dispose()
        {
            Preparations.Remove(this);
            // Zeroing the deadline makes the next Tick rescan at once, so the disposed
            // preparation's area drops out without waiting out the half-second interval.
            _nextScan = 0f;
        }
    }

    internal static bool Required =>
        ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();

    /// <summary>
    /// Looked up by reflection; when it is not found this is null, and Tick still scans areas but
    /// skips zone creation.
    /// </summary>
    private static readonly MethodInfo CreateLocalZones =
        AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones");
    private static readonly List<Area> Areas = new List<Area>();
    private static readonly List<Preparation> Preparations = new List<Preparation>();
    private static readonly HashSet<Vector2s> Centers = new HashSet<Vector2s>();
    private static readonly HashSet<ZDO> NearSeen = new HashSet<ZDO>();
    private static readonly HashSet<ZDO> DistantSeen = new HashSet<ZDO>();
    private static ZDOMan _manager;
    private static ZNetScene _scene;
    private static float _nextScan;
    private static float _nextTerrain;

    internal static void Reset()
    {
        Areas.Clear();
        Preparations.Clear();
        Centers.Clear();
        NearSeen.Clear();
        DistantSeen.Clear();
        _manager = null;
        _scene = null;
        _nextScan = _nextTerrain = 0f;
    }

    private static bool Ready()
    {
        if (!Required || ZNet.instance.GetWorld() == null || ZDOMan.instance == null ||
            ZNetScene.instance == null || ZoneSystem.instance == null ||
            !ZoneSystem.instance.LocationsGenerated)
        {
            Reset();
            return false;
        }

        // A different manager or scene instance means a new session, so cached areas and records
        // are discarded before the new instances are remembered.
        if (!ReferenceEquals(_manager, ZDOMan.instance) || _scene != ZNetScene.instance)
        {
            Reset();
            _manager = ZDOMan.instance;
            _scene = ZNetScene.instance;
        }
        return true;
    }

    internal static System.IDisposable Prepare(Vector3 position)
    {
        if (!Ready()) return null;

        // At most four preparations can be open at once; a null return means the request was
        // refused.
        if (!Finite(position) || Preparations.Count >= 4) return null;
        var preparation = new Preparation
        {
            Position = position,
            Until = Time.unscaledTime + 30f
        };
        Preparations.Add(preparation);
        _nextScan = 0f;
        return preparation;
    }

    private static bool Finite(Vector3 point)
    {
        return NpcPersistence.IsFinite(point.x) && NpcPersistence.IsFinite(point.y) &&
               NpcPersistence.IsFinite(point.z);
    }

    internal static void Tick()
    {
        if (!Ready()) return;

        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 0.5f;
            Areas.Clear();
            Centers.Clear();
            Preparations.RemoveAll(
                p => p.Until <= Time.unscaledTime);
            foreach (var preparation in Preparations)
                AddArea(preparation.Position, true);

            foreach (var peer in ZNet.instance.GetConnectedPeers())
                if (peer != null)
                {
                    var zdo = _manager.GetZDO(peer.m_characterID);
                    if (zdo != null) AddArea(zdo.GetPosition(), false);
                }
        }

        if (Time.unscaledTime < _nextTerrain || CreateLocalZones == null) return;
        _nextTerrain = Time.unscaledTime + 0.1f;
        foreach (var area in Areas)
            CreateLocalZones.Invoke(ZoneSystem.instance, new object[] { area.Position });
    }

    private static void AddArea(Vector3 position, bool preparing)
    {
        if (!Finite(position)) return;
        var zone = ZoneSystem.GetZone(position);
        // Deduplication is by zone, not exact position. Preparations are always kept, but a peer's
        // area is kept only if a near record is a human NPC; a rejected zone is not put into
        // Centers, so another peer in it is scanned again.
        if (Centers.Contains(zone)) return;

        var area = new Area { Position = position };
        _manager.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(),
                                    area.Near, area.Distant);
        var roleplay = preparing;
        var prefab = "RP_HumanNPC".GetStableHashCode();
        foreach (var record in area.Near)
            if (record != null && record.GetPrefab() == prefab)
            {
                roleplay = true;
                break;
            }
        if (!roleplay) return;

        Centers.Add(zone);
        Areas.Add(area);
    }

    internal static void IncludeObjects(List<ZDO> near, List<ZDO> distant)
    {
        if (!Ready() || near == null || distant == null) return;
        Tick();
        NearSeen.Clear();
        DistantSeen.Clear();
        foreach (var record in near) NearSeen.Add(record);

        foreach (var area in Areas)
        {
            area.Near.Clear();
            area.Distant.Clear();
            _manager.FindSectorObjects(
                ZoneSystem.GetZone(area.Position),
                ZNet.instance.GetSyncedSimulationDistance(), area.Near, area.Distant);

            // NearSeen.Add returns false for a record already listed, so the check and the
            // deduplication happen in one step.
            foreach (var record in area.Near)
                if (LiveAndLoaded(record) && NearSeen.Add(record)) near.Add(record);
        }

        // A record that an area moved into near must not also remain in distant.
        distant.RemoveAll(
            record => NearSeen.Contains(record));
        foreach (var record in distant) DistantSeen.Add(record);

        foreach (var area in Areas)
            foreach (var record in area.Distant)
                if (LiveAndLoaded(record) &&
                    !NearSeen.Contains(record) && DistantSeen.Add(record))
                    distant.Add(record);
    }

    /// <summary>
    /// A record counts only if the manager still maps its uid to this same object, which skips
    /// removed or replaced records, and if its sector's zone is loaded.
    /// </summary>
    private static bool LiveAndLoaded(ZDO record)
    {
        return record != null && _manager.GetZDO(record.m_uid) == record &&
               ZoneSystem.instance.IsZoneLoaded(record.GetSector());
    }

    internal static bool PlacementReady(Vector3 origin)
    {
        if (!Required) return true;
        if (!Ready() || !Finite(origin)) return false;
        // Every point of a 3 by 3 grid at 3 unit spacing around origin must lie in a loaded zone.
        for (var x = -1; x <= 1; x++)
            for (var z = -1; z <= 1; z++)
                if (!ZoneSystem.instance.IsZoneLoaded(origin + new Vector3(x * 3f, 0f, z * 3f)))
                    return false;
        var covered = false;
        foreach (var area in Areas)
        {
            if (!ZoneSystem.GetZone(area.Position).Equals(ZoneSystem.GetZone(origin)))
                continue;
            covered = true;
            foreach (var record in area.Near)
            {
                if (record == null || _manager.GetZDO(record.m_uid) != record) continue;
                var delta = record.GetPosition() - origin;
                // The test is a box of 16 units per axis, not a sphere; any live near record
                // inside it whose Created flag is false blocks placement.
                if (Mathf.Abs(delta.x) <= 16f && Mathf.Abs(delta.z) <= 16f &&
                    Mathf.Abs(delta.y) <= 16f && !record.Created) return false;
            }
        }
        // False when no area shares origin's zone, so placement waits until a preparation or peer
        // scan creates one.
        return covered;
    }
}

[HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
internal static class NpcServerSimulationScenePatch
{
    /// <summary>
    /// Runs before CreateObjects so the added records are handled in the same pass.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        NpcServerSimulation.IncludeObjects(currentNearObjects, currentDistantObjects);
    }
}
