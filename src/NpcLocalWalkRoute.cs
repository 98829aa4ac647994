/*
 * Finds and checks short walking detours around furniture for an NPC. NpcLocalWalkPhysics answers
 * the world queries. TryPoint snaps a position to floor near a fixed level and inside a radius of
 * a centre. ClearSegment walks a leg of up to 6 m in 5 cm steps, checking each sample and sweeping
 * the standing capsule between them. NpcLocalWalkRoute.TryFind runs a best-first search over a 0.3
 * m grid around the entry, using only those queries. It returns the chain of corners once a
 * reached cell has a clear final leg to a goal.
 */
using System;
using System.Collections.Generic;

namespace RoleplayNPCs {
/// <summary>Physical and floor/territory queries consumed by the shared local detour engine.</summary>
internal sealed class NpcLocalWalkPhysics : INpcLocalWalkWorld {
    readonly global::Character character;
    readonly UnityEngine.Vector3 center;
    readonly float radius, level;
    readonly int mask;
    internal NpcLocalWalkPhysics(global::Character character, UnityEngine.Vector3 center, float radius, float level) {
        this.character = character; this.center = center; this.radius = radius; this.level = level;
        mask = UnityEngine.LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain", "vehicle", "character", "character_net");
    }
    // The route is rejected rather than turned into a stretch: each accepted corner has its own support.
    public bool TryPoint(UnityEngine.Vector3 requested, out UnityEngine.Vector3 point, out string reason) {
        point = requested; reason = "local route leaves the allowed floor or territory";
        // This cheap range test rejects a point before any physics query runs.
        if (UnityEngine.Mathf.Abs(requested.y - level) > .15f || global::Utils.DistanceXZ(requested, center) > radius) return false;
        if (!NpcSafePlacement.TryFloor(requested, .2f, out point, true, character, out reason)) return false;
        // Floor snapping can move the point, so the level and radius are tested again on the
        // snapped result.
        if (UnityEngine.Mathf.Abs(point.y - level) > .15f || global::Utils.DistanceXZ(point, center) > radius || NpcFuelSupply.IsProtected(point)) { reason = "local route leaves the allowed floor/territory or is warded"; return false; }
        return true;
    }
    public bool ClearSegment(UnityEngine.Vector3 start, UnityEngine.Vector3 end, out string reason) {
        UnityEngine.Vector3 a, b;
        // Both ends must pass; reason comes from whichever test failed.
        if (!TryPoint(start, out a, out reason) || !TryPoint(end, out b, out reason)) return false;
        var length = UnityEngine.Vector3.Distance(a, b);
        // The 6 m cap matches the goal distance that TryFind accepts.
        if (length > 6f) { reason = "local leg exceeds 6m"; return false; }
        // A 0.3 m leg gives CeilToInt(6) = 6 samples. A zero-length leg still gets 1 sample, so
        // its end is checked.
        var samples = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(length / .05f));
        var previous = a;
        for (var i = 1; i <= samples; i++) {
            UnityEngine.Vector3 sample; 
            // Each sample is snapped to the floor, so the body sweep follows floor steps rather
            // than the straight line from a to b.
            if (!TryPoint(UnityEngine.Vector3.Lerp(a, b, i / (float)samples), out sample, out reason)) return false;
            if (!ClearBodySegment(previous, sample, out reason)) return false;
            previous = sample;
        }
        reason = "ready"; return true;
    }
    bool ClearBodySegment(UnityEngine.Vector3 a, UnityEngine.Vector3 b, out string reason) {
        UnityEngine.Vector3 bottom, top; float capsuleRadius;
        // The capsule is placed at the start of the sub-step and then swept towards b.
        if (!NpcStandingCapsule.TryGet(character, a, out bottom, out top, out capsuleRadius)) { reason = "local walking body shape is unsupported"; return false; }
        // A sweep does not report colliders the capsule already overlaps where it starts, so an
        // overlap test comes first.
        foreach (var hit in UnityEngine.Physics.OverlapCapsule(bottom, top, capsuleRadius, mask, UnityEngine.QueryTriggerInteraction.Ignore)) if (Blocked(hit, out reason)) return false;
        var d = b - a;
        // Moves under a millimetre have no usable direction and skip the sweep.
        if (d.magnitude > .001f) foreach (var hit in UnityEngine.Physics.CapsuleCastAll(bottom, top, capsuleRadius, d.normalized, d.magnitude, mask, UnityEngine.QueryTriggerInteraction.Ignore)) if (Blocked(hit.collider, out reason)) return false;
        reason = "ready"; return true;
    }
    bool Blocked(UnityEngine.Collider hit, out string reason) {
        reason = "ready";
        if (hit == null || character != null && hit.GetComponentInParent<global::Character>() == character) return false; // The NPC's own capsule never blocks itself; everything else does.
        // The reason names the blocking piece, or the bare collider when it has no piece, for
        // diagnostics.
        var piece = hit.GetComponentInParent<global::Piece>(); reason = "local walking body crosses " + (piece == null ? hit.name : piece.name);
        return true;
    }
}

/// <summary>A checked local detour around furniture.</summary>
internal sealed class NpcLocalWalkRoute {
    /// <summary>
    /// TryFind passes its floor-snapped start here, not the raw entry.
    /// </summary>
    internal readonly UnityEngine.Vector3 Entry;
    /// <summary>
    /// Grid cells in walking order, origin excluded, with the snapped goal as the last element.
    /// </summary>
    internal readonly UnityEngine.Vector3[] Corners;
    /// <summary>
    /// This is the straight-line sum from Entry through each corner. For example, entry (0,0,0) and
    /// corners (0.3,0,0), (0.3,0,0.4) give 0.3 + 0.4 = 0.7.
    /// </summary>
    internal readonly float Length;
    internal int Next;
    internal bool Entered;
    internal NpcLocalWalkRoute(UnityEngine.Vector3 entry, List<UnityEngine.Vector3> corners) {
        Entry = entry;
        Corners = corners.ToArray();
        var last = entry;
        foreach (var corner in Corners) { Length += UnityEngine.Vector3.Distance(last, corner); last = corner; }
    }

    internal static bool TryFind(UnityEngine.Vector3 entry, IList<UnityEngine.Vector3> goals, INpcLocalWalkWorld world, out NpcLocalWalkRoute route, out string reason) {
        route = null; reason = "no supported local route around furniture";
        // A null world, null goals or an empty goal list fails with the default reason.
        if (world == null || goals == null || goals.Count == 0) return false;
        UnityEngine.Vector3 start;
        if (!world.TryPoint(entry, out start, out reason)) return false;
        var reachableGoals = new List<UnityEngine.Vector3>();
        foreach (var goal in goals) {
            UnityEngine.Vector3 checkedGoal;
            // A goal is kept only if it is within 6 m of the start and within 0.15 m of its
            // height, both before and after snapping. The snapped goal is stored.
            if (UnityEngine.Vector3.Distance(start, goal) <= 6f && UnityEngine.Mathf.Abs(start.y - goal.y) <= .15f && world.TryPoint(goal, out checkedGoal, out reason) && UnityEngine.Mathf.Abs(start.y - checkedGoal.y) <= .15f) reachableGoals.Add(checkedGoal);
        }
        if (reachableGoals.Count == 0) { reason = "no walking goal on the local entry floor"; return false; }
        // With span 20 and 0.3 m cells, the grid covers ±6 m in 41x41 cells. checkBudget caps
        // world queries and expansionBudget caps how many nodes are taken from the open list.
        const int span = 20, checkBudget = 2048, expansionBudget = 384;
        var visited = new RouteNode[(span * 2 + 1) * (span * 2 + 1)];
        var origin = new RouteNode { X = 0, Z = 0, Point = start, Cost = 0f, Clear = true };
        // A cell's key is (z+span)*41 + x+span, so the origin sits at 20*41+20 = 840.
        visited[span * (span * 2 + 1) + span] = origin;
        var open = new List<RouteNode> { origin };
        int checks = 0, expanded = 0;
        while (open.Count > 0 && expanded++ < expansionBudget && checks < checkBudget) {
            var bestIndex = 0;
            var best = float.MaxValue;
            // A linear scan picks the lowest cost plus straight distance to the nearest goal. On
            // ties, the earlier entry wins.
            for (var i = 0; i < open.Count; i++) {
                var value = open[i].Cost + DistanceToGoals(open[i].Point, reachableGoals);
                if (value < best) { best = value; bestIndex = i; }
            }
            var node = open[bestIndex];
            open.RemoveAt(bestIndex);
            // A closed node is never reopened, because neighbours that are closed are skipped
            // below.
            node.Closed = true;
            foreach (var goal in reachableGoals) {
                // A goal is tried directly only within 0.65 m, just over two grid steps (0.6 m).
                // If the origin itself is that close, Corners holds only the goal.
                if (UnityEngine.Vector3.Distance(node.Point, goal) > .65f) continue;
                checks++;
                if (!world.ClearSegment(node.Point, goal, out reason)) continue;
                var corners = new List<UnityEngine.Vector3>();
                // Parents are followed back until the origin, whose Parent is null, so the start
                // is not added as a corner.
                for (var step = node; step.Parent != null; step = step.Parent) corners.Add(step.Point);
                corners.Reverse();
                corners.Add(goal);
                route = new NpcLocalWalkRoute(start, corners);
                reason = "checked local detour; corners=" + route.Corners.Length + "; checks=" + checks;
                return true;
            }
            // This visits eight neighbours, diagonals included (about 0.42 m). Both loops stop
            // partway once the check budget is used up.
            for (var x = -1; x <= 1 && checks < checkBudget; x++) for (var z = -1; z <= 1 && checks < checkBudget; z++) {
                if (z == 0 && x == 0) continue;
                var gx = node.X + x; var gz = node.Z + z;
                if (Math.Abs(gx) > span || Math.Abs(gz) > span) continue;
                // For example, gx=1 and gz=-1 give (19)*41 + 21 = 800.
                var key = (gz + span) * (span * 2 + 1) + gx + span;
                var next = visited[key];
                if (next == null) {
                    checks++;
                    var sample = start + new UnityEngine.Vector3(gx * .3f, 0f, gz * .3f); // Grid spacing, not a skeletal clearance; ClearSegment supplies the footprint margin.
                    UnityEngine.Vector3 checkedSample = sample;
                    // Corner cells of the square reach about 8.5 m, so the 6 m test rejects them.
                    // Cells that pass store the snapped point.
                    var clear = UnityEngine.Vector3.Distance(start, sample) <= 6f && world.TryPoint(sample, out checkedSample, out reason);
                    if (!clear) checkedSample = sample; // Memo the rejection without choosing it.
                    next = new RouteNode { X = gx, Z = gz, Point = checkedSample, Clear = clear };
                    visited[key] = next;
                }
                // Rejected cells stay in visited, so they are never tested again.
                if (!next.Clear || next.Closed) continue;
                var cost = node.Cost + UnityEngine.Vector3.Distance(node.Point, next.Point); // Preserve the shortest detour already found; rechecking a worse route is useless.
                // Detours are capped at 12 m of walking, twice the direct reach.
                if (cost >= next.Cost || cost > 12f) continue;
                checks++;
                // A failed leg leaves next unchanged, so a different neighbour can still reach it
                // later.
                if (!world.ClearSegment(node.Point, next.Point, out reason)) continue;
                next.Cost = cost; next.Parent = node;
                // When an improved node is already open, its cost is updated in place rather than
                // added twice.
                if (!open.Contains(next)) open.Add(next);
            }
        }
        // The failure message keeps the last query's reason for diagnostics.
        reason = "no checked local detour; expanded=" + expanded + "; checks=" + checks + "; last=" + reason;
        return false;
    }
    /// <summary>
    /// An empty list would give float.MaxValue, but TryFind stops before calling this with no
    /// goals.
    /// </summary>
    static float DistanceToGoals(UnityEngine.Vector3 point, List<UnityEngine.Vector3> goals) {
        var best = float.MaxValue;
        foreach (var goal in goals) best = UnityEngine.Mathf.Min(best, UnityEngine.Vector3.Distance(point, goal));
        return best;
    }
    /// <summary>
    /// Cost starts at float.MaxValue, so the first clear leg to a cell always counts as an
    /// improvement.
    /// </summary>
    sealed class RouteNode { public int X, Z; public UnityEngine.Vector3 Point; public RouteNode Parent; public float Cost = float.MaxValue; public bool Closed, Clear; }
}
}
