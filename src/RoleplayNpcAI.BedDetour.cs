/*
 * Plans and follows a bed detour, runs blacksmith and tavernkeeper chores, and handles replies,
 * cooking displays, crafting poses and departure checks for a resident NPC. The bed detour samples
 * standing spots around the bed and keeps those with floor and a safe exit. It then joins a
 * checked native pathfinding prefix to a local walk route, and MoveToBedApproach follows that
 * route. Blacksmith chores lend part of the shared path-probe budget and rotate through three
 * chores and the nearby furnaces with cursors. Cooking displays hold one station lease, checked on
 * timers until EndCookingDisplay releases it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Samples 56 points around the sleep point. Indices 0-23 form three rings of 8 at 45°
        /// steps (0.85m, 1.2m, ConversationDistance), and 24-55 form two rings of 16 at 22.5° steps
        /// (1.025m, 1.4m). Each point is floored and exit-checked, and the survivors become goals.
        /// The route is planned toward the nearest goal. Every failure writes _lastBedDetour and
        /// returns false with a staged reason.
        /// </summary>
        private bool TryBuildBedDetourTargetCore(
            Bed bed,
            ZDOID bedId,
            Vector3 sleep,
            Vector3 forward,
            Vector3 side,
            Vector3 center,
            float radius,
            Vector3 home,
            float homeRadius,
            out NpcBedTarget target,
            out string reason)
        {
            target = null;
            var endpoints = new List<Vector3>();
            // The details list is cleared on each build, so it only describes the latest admission
            // attempt.
            _bedAdmissionDetails.Clear();
            // The inspection exists only while _dryRouteDiagnosticsSuppressed is set; otherwise
            // observation stays null and every Standing call below is skipped.
            var observation = _dryRouteDiagnosticsSuppressed
                ? new NpcBedAdmissionInspection(m_character, bedId, _bedAdmissionDetails)
                : null;
            int tooFar = 0, placementRejected = 0, exitRejected = 0;
            var diagnostics = new List<string>();
            // Keys have the form "stage:reason", so each distinct rejection is logged once, up to
            // DestinationAttempts entries in total.
            var failureGroups = new HashSet<string>();
            reason = "no clear supported bed approach for a local detour";
            for (int i = 0; i < 56; i++)
            {
                bool outerRing = i >= 24;
                // Example: i=30 is outer, so ring=(30-24)/16=0 and slot=6, giving 1.025m at
                // 6*π*0.125=135°. For i=10, ring=1 and slot=2, giving 1.2m at 90°, straight along
                // side.
                int ring = outerRing ? (i - 24) / 16 : i / 8;
                int slot = outerRing ? (i - 24) % 16 : i % 8;
                float distance = outerRing
                    ? (ring == 0 ? 1.025f : 1.4f)
                    : (ring == 0 ? 0.85f : (ring == 1 ? 1.2f : ConversationDistance));
                float angle = slot * Mathf.PI * (outerRing ? .125f : .25f);
                Vector3 requested = sleep + (forward * Mathf.Cos(angle) + side * Mathf.Sin(angle)) * distance;
                // This cheap XZ test against both the home circle and the territory circle runs
                // before the physics floor probe, so points outside either are never probed.
                if (Utils.DistanceXZ(requested, home) > homeRadius ||
                    Utils.DistanceXZ(requested, center) > radius)
                {
                    tooFar++;
                    continue;
                }
                // reason is reused as the out parameter, so after the loop it holds whatever the
                // last floor or exit check wrote; the "last=" summary shows that value.
                if (!NpcSafePlacement.TryFloor(requested, 1.5f, out var supported, true, m_character, out reason))
                {
                    placementRejected++;
                    string admission = "placement:" + reason;
                    if (failureGroups.Add(admission) && diagnostics.Count < DestinationAttempts)
                        diagnostics.Add("[BED CANDIDATE] index=" + i + "; stage=placement; requested=" + NpcDryRoute.Position(requested) +
                            "; supported=" + NpcDryRoute.Position(supported) + "; reason=" + reason);
                    // Only standing-space placement failures are recorded as observations; other
                    // placement reasons are counted and logged but not observed.
                    if (observation != null && reason.StartsWith("standing space"))
                        observation.Standing("placement " + i, supported);
                    continue;
                }
                // Repeated after flooring because the supported point can differ from the
                // requested one. The 2.5m 3D limit to the sleep point also drops floors found well
                // above or below the bed.
                if (Vector3.Distance(supported, sleep) > 2.5f ||
                    Utils.DistanceXZ(supported, home) > homeRadius ||
                    Utils.DistanceXZ(supported, center) > radius)
                {
                    tooFar++;
                    continue;
                }
                if (!HasSafeBedExit(bed, supported, out reason))
                {
                    exitRejected++;
                    string admission = "exit:" + reason;
                    if (failureGroups.Add(admission) && diagnostics.Count < DestinationAttempts)
                        diagnostics.Add("[BED CANDIDATE] index=" + i + "; stage=exit; requested=" + NpcDryRoute.Position(requested) +
                            "; supported=" + NpcDryRoute.Position(supported) + "; reason=" + reason);
                    if (observation != null)
                    {
                        // The exit origin is the sleep point lowered to the candidate's floor
                        // height, so the recorded pair shows the horizontal exit that was tested.
                        observation.Standing("exit origin",
                            new Vector3(sleep.x, supported.y, sleep.z));
                        observation.Standing("exit destination " + i, supported);
                    }
                    continue;
                }
                endpoints.Add(supported);
            }
            // Inserted at index 0 so the summary comes before any entries already in the list, and
            // before the per-group diagnostics appended next.
            _bedAdmissionDetails.Insert(0, "[BED ADMISSION] source=" + bedId + "; attach=" +
                NpcDryRoute.Position(sleep) + "; sampled=56; outside=" + tooFar +
                "; placementRejected=" + placementRejected + "; exitRejected=" + exitRejected +
                "; goals=" + endpoints.Count + "; observations=" + (observation != null));
            _bedAdmissionDetails.AddRange(diagnostics);
            if (endpoints.Count == 0)
            {
                reason = "bed detour stage=admission: no safe goals; placementRejected=" + placementRejected +
                    "; exitRejected=" + exitRejected + "; outside=" + tooFar + "; last=" + reason;
                _lastBedDetour = reason;
                return false;
            }
            // Nearest to NavigationOrigin first. That goal sets the floor level and is the target
            // of the entry search.
            endpoints.Sort((left, right) =>
                Vector3.Distance(NavigationOrigin, left).CompareTo(Vector3.Distance(NavigationOrigin, right)));
            float supportLevel = endpoints[0].y;
            // Keeps only goals on the nearest goal's floor. Example: if the nearest goal is at
            // y=10.0, a goal at y=12.8 is dropped whenever TerritoryPathEpsilon is below 2.8.
            // endpoints[0] always survives, so the list is never empty here.
            endpoints.RemoveAll(point => Mathf.Abs(point.y - supportLevel) > TerritoryPathEpsilon);
            // The local walk world is confined to the territory circle at that single support
            // height; both the entry search and the planner use it.
            var world = new NpcLocalWalkPhysics(m_character, center, radius, supportLevel);
            if (!TryFindBedDetourEntry(endpoints[0], world, center, radius,
                    out Vector3 entry, out float prefixLength, out reason))
            {
                reason = "bed detour stage=entry: " + reason;
                _lastBedDetour = reason;
                return false;
            }
            // Build a finite checked walk from the bounded discovery entry.
            if (!NpcLocalWalkRoute.TryFind(entry, endpoints, world, out NpcLocalWalkRoute committedRoute, out reason))
            {
                reason = "bed detour stage=planner: entry=" + NpcDryRoute.Position(entry) + "; " + reason;
                _lastBedDetour = reason;
                return false;
            }
            // The route's last corner is the goal actually reached, so it becomes the approach
            // point.
            Vector3 approachPoint = committedRoute.Corners[committedRoute.Corners.Length - 1];
            // PathLength counts both the native prefix up to the entry and the local walk after
            // it.
            target = new NpcBedTarget
            {
                Bed = bed,
                BedId = bedId,
                SleepPoint = bed.m_spawnPoint,
                ApproachPoint = approachPoint,
                PathLength = prefixLength + committedRoute.Length,
                LocalRoute = committedRoute
            };
            // Success also writes _lastBedDetour, so it always describes the latest outcome.
            _lastBedDetour = "entry=" + NpcDryRoute.Position(committedRoute.Entry) + "; prefix=" +
                prefixLength.ToString("F1") + "m; local=" + committedRoute.Length.ToString("F1") + "m; " + reason;
            return true;
        }
        /// <summary>
        /// Finds a local entry point for the bed walk and the native path length to reach it. When
        /// the NPC is within 6m of the goal and the world accepts its position, that position is
        /// the entry and length is 0. Otherwise native pathfinding is sampled every 0.4m or less,
        /// and points near the goal become candidates. Up to 8 candidates, nearest to the goal
        /// first, must each pass a complete native route check. entry and length may hold a failed
        /// attempt's values, so callers use them only when true is returned.
        /// </summary>
        private bool TryFindBedDetourEntry(
            Vector3 goal,
            NpcLocalWalkPhysics world,
            Vector3 center,
            float radius,
            out Vector3 entry,
            out float length,
            out string reason)
        {
            entry = Vector3.zero; length = 0f; reason = "no safe native prefix reaches the bed's floor near the room";
            Vector3 origin = NavigationOrigin;
            // If the world rejects the origin, execution falls through to native discovery; reason
            // keeps the origin rejection until a later step overwrites it.
            if (Vector3.Distance(origin, goal) <= 6f)
            {
                if (world.TryPoint(origin, out entry, out string originReason))
                {
                    reason = "already at checked local entry";
                    return true;
                }
                reason = "local origin rejected: " + originReason;
            }

            var candidate = new List<Vector3>();
            _candidatePath.Clear();
            bool discovered = Pathfinding.instance.GetPath(origin, goal, _candidatePath,
                m_pathAgentType, true, false, false);
            string discoveryStatus = discovered ? "complete" : "no path";
            if (!discovered)
            {
                // The full query rejects partial results; retry allowing a partial path.
                _candidatePath.Clear();
                discovered = Pathfinding.instance.GetPath(origin, goal, _candidatePath,
                    m_pathAgentType, false, false, false);
                if (discovered) discoveryStatus = "partial allowed after full query failed";
            }
            // A failed discovery does not return. The prefix then holds only the origin, which is
            // still sampled and can become a candidate if it lies within 6m of the goal.
            if (!discovered) reason = "native discovery found no path";
            else if (_candidatePath.Count == 0) reason = "native discovery returned no corners";
            if (_dryRouteDiagnosticsSuppressed)
            {
                string corners = "";
                // Logs at most the first 8 corners, then an ellipsis and the last corner when the
                // path is longer.
                for (int i = 0; i < _candidatePath.Count && i < 8; i++) corners += (i == 0 ? "" : " -> ") + NpcDryRoute.Position(_candidatePath[i]);
                if (_candidatePath.Count > 8) corners += " -> ... -> " + NpcDryRoute.Position(_candidatePath[_candidatePath.Count - 1]);
                _bedAdmissionDetails.Add("[BED ENTRY DISCOVERY] status=" + discoveryStatus +
                    "; origin=" + NpcDryRoute.Position(origin) + "; goal=" + NpcDryRoute.Position(goal) +
                    "; corners=" + _candidatePath.Count + "; path=" + corners);
            }
            var prefix = discovered
                ? new List<Vector3>(_candidatePath)
                : new List<Vector3>();
            // Prepending the origin makes the first segment zero length, so the walk begins
            // exactly at the NPC's own position.
            prefix.Insert(0, origin);

            // Passed by ref to every CheckDrySegment call in this walk, so all samples share one
            // count.
            int maximumCandidates = 512;
            Vector3 prior = origin;
            bool routeRejected = false;
            for (int i = 0; i < prefix.Count && !routeRejected; i++)
            {
                Vector3 next = prefix[i];
                float segment = Vector3.Distance(prior, next);
                // This break leaves the whole walk, not just the segment, and keeps any candidates
                // already gathered.
                if (float.IsNaN(segment) || float.IsInfinity(segment) || segment > 80f)
                {
                    reason = "native discovery segment is nonfinite or exceeds 80m"; break;
                }
                // Example: a 1.0m segment gives ceil(2.5)=3 steps, so samples fall at 0, 1/3, 2/3
                // and 1 of the way, about 0.33m apart. Step 0 repeats the previous segment's end.
                int steps = Mathf.Max(1, Mathf.CeilToInt(segment / .4f));
                Vector3 segmentStart = prior;
                for (int step = 0; step <= steps; step++)
                {
                    Vector3 sample = Vector3.Lerp(segmentStart, next, step / (float)steps);
                    if (Utils.DistanceXZ(sample, center) > radius)
                    {
                        reason = "native discovery leaves territory at " + NpcDryRoute.Position(sample);
                        routeRejected = true; break;
                    }
                    if (!CheckDrySegment(prior, sample, goal, "bed detour prefix",
                            ref maximumCandidates, out string supportReason))
                    {
                        reason = "native discovery dry support rejected at " +
                            NpcDryRoute.Position(sample) + ": " + supportReason;
                        routeRejected = true; break;
                    }
                    // prior advances to the raw sample, not to any snapped entry, so the next dry
                    // check continues along the native path.
                    prior = sample;

                    // Near the bed, snap the sample to checked local floor.
                    if (Vector3.Distance(sample, goal) <= 6f)
                    {
                        // A candidate must have support on the goal's floor within
                        // TerritoryPathEpsilon and be accepted by the world. It is added only if
                        // it lies at least 0.30m from the previously added candidate, which thins
                        // out dense samples.
                        if (!NpcSafePlacement.TrySupport(sample, 0.6f,
                                1.2f, m_character,
                                out RaycastHit nativeSupport, out string nativeReason))
                            reason = "native discovery entry support rejected at " +
                                NpcDryRoute.Position(sample) + ": " + nativeReason;
                        else if (Mathf.Abs(nativeSupport.point.y - goal.y) > TerritoryPathEpsilon)
                            reason = "native discovery entry support is on another floor: " + NpcDryRoute.Position(nativeSupport.point);
                        else if (!world.TryPoint(nativeSupport.point, out Vector3 localEntry, out string localReason))
                            reason = "native discovery local entry rejected at " +
                                NpcDryRoute.Position(nativeSupport.point) + ": " + localReason;
                        else if (candidate.Count == 0 ||
                                 Vector3.Distance(candidate[candidate.Count - 1], localEntry) >= .30f)
                            candidate.Add(localEntry);
                    }
                }
            }
            if (_dryRouteDiagnosticsSuppressed)
                _bedAdmissionDetails.Add("[BED ENTRY SEARCH] candidates=" + candidate.Count +
                    "; lastRejection=" + reason);
            // With no candidates, reason holds the most recent rejection from the walk.
            if (candidate.Count == 0) return false;
            candidate.Sort((left, right) =>
                Vector3.Distance(left, goal).CompareTo(Vector3.Distance(right, goal)));
            for (int candidateIndex = 0; candidateIndex < candidate.Count && candidateIndex < 8; candidateIndex++)
            {
                entry = candidate[candidateIndex];
                _candidatePath.Clear();
                string attemptFailure = null;
                // The first discovery query's flags are used again, so only a complete native
                // route to this entry is accepted.
                bool prefixComplete = Pathfinding.instance.GetPath(origin, entry, _candidatePath,
                    m_pathAgentType, true, false, false);
                if (!prefixComplete) attemptFailure = "complete native route to entry unavailable";
                else if (_candidatePath.Count == 0) attemptFailure = "complete native entry query returned no corners";
                else if (!HasDryCandidateRoute(origin, entry, out string attemptReason))
                    attemptFailure = "native entry route dry support rejected: " + attemptReason;
                else
                {
                    Vector3 final = _candidatePath[_candidatePath.Count - 1];
                    // The native route must end within 0.4m of the entry horizontally and on the
                    // entry's floor. A clear world segment must also join that end to the entry,
                    // so there is no unchecked gap between the native and local legs.
                    if (Utils.DistanceXZ(final, entry) > .4f)
                        attemptFailure = "native endpoint is more than 0.4m from entry: " + NpcDryRoute.Position(final);
                    else if (!NpcSafePlacement.TrySupport(final, 0.6f,
                            1.2f, m_character,
                            out RaycastHit endpointSupport, out attemptReason))
                        attemptFailure = "native endpoint support rejected: " + attemptReason;
                    else if (Mathf.Abs(endpointSupport.point.y - entry.y) > TerritoryPathEpsilon)
                        attemptFailure = "native endpoint support is on another floor: " + NpcDryRoute.Position(endpointSupport.point);
                    else if (!world.ClearSegment(endpointSupport.point, entry, out attemptReason))
                        attemptFailure = "unsafe native-to-local bed route join: " + attemptReason;
                    else
                    {
                        // Length runs from the origin through each corner and then to the entry.
                        // Example: corner steps of 3m and 4m plus a final 0.2m give 7.2m. Any
                        // corner outside the territory circle fails the attempt.
                        Vector3 measured = origin; length = 0f;
                        foreach (Vector3 next in _candidatePath)
                        {
                            if (Utils.DistanceXZ(next, center) > radius) { attemptFailure = "native bed prefix leaves territory"; break; }
                            length += Vector3.Distance(measured, next); measured = next;
                        }
                        if (attemptFailure == null) length += Vector3.Distance(measured, entry);
                    }
                }
                // A failed attempt is logged and the next candidate is tried; reason keeps the
                // latest failure.
                if (attemptFailure != null)
                {
                    reason = "entry=" + NpcDryRoute.Position(entry) + "; " + attemptFailure;
                    if (_dryRouteDiagnosticsSuppressed)
                        _bedAdmissionDetails.Add("[BED ENTRY REJECTED] attempt=" + (candidateIndex + 1) + "; " + reason);
                    continue;
                }
                reason = "checked native prefix to local room entry";
                if (_dryRouteDiagnosticsSuppressed)
                    _bedAdmissionDetails.Add("[BED ENTRY COMMITTED] entry=" + NpcDryRoute.Position(entry) +
                        "; complete=True; prefix=" + length.ToString("F1") + "m");
                return true;
            }
            return false;
        }
        /// <summary>
        /// Without a local route, the NPC walks straight to ApproachPoint. With one, it first walks
        /// to the entry, returning false until it is within TerritoryPathEpsilon. It then marks the
        /// route as entered, resets the progress guard and hands off to the checked local walk.
        /// </summary>
        private bool MoveToBedApproach(float dt)
        {
            NpcLocalWalkRoute route = _bedTarget.LocalRoute;
            if (route == null)
                return MoveWalking(dt, _bedTarget.ApproachPoint, BedArrivalDistance);
            if (!route.Entered)
            {
                // Never teleport to any corner. Each segment is checked locally.
                if (Vector3.Distance(transform.position, route.Entry) > TerritoryPathEpsilon)
                {
                    MoveWalking(dt, route.Entry, TerritoryPathEpsilon);
                    return false;
                }
                route.Entered = true;
                ResetProgressGuard();
            }
            // The world is rebuilt each tick from the service territory or home circle, at the
            // entry's height, so walk checks follow the current territory.
            var world = new NpcLocalWalkPhysics(m_character,
                _harlotService ? NpcWorkTerritory.ServiceCenter(_npc) : _npc.HomePosition,
                _harlotService ? NpcWorkTerritory.ServiceRadius(_npc) : _npc.HomeRadius,
                route.Entry.y);
            return MoveCheckedLocalWalk(dt, route, world, "bed detour");
        }
        /// <summary>
        /// Valid only when the bed has a spawn point and a networked fixture with a ZDO id, and the
        /// approach has support within tight 0.20/0.4 limits. A bed-specific check is used only
        /// when the attach point resolves to this fixture and is verified; every other case uses
        /// generic exit validation.
        /// </summary>
        private bool HasSafeBedExit(Bed bed, Vector3 approach, out string reason)
        {
            reason = "bed exit fixture is unavailable";
            if (bed == null || bed.m_spawnPoint == null) return false;
            var fixtureView = bed.GetComponentInParent<ZNetView>();
            if (fixtureView == null || !fixtureView.IsValid() || fixtureView.GetZDO().m_uid.IsNone()) return false;
            if (!NpcSafePlacement.TrySupport(approach, 0.20f, 0.4f,
                    m_character, out RaycastHit support, out reason)) return false;
            var traversal = new NpcExitTraversal(new NpcExitTraversalPhysics(m_character, transform,
                fixtureView.GetZDO().m_uid, support.collider.GetComponentInParent<Piece>() != null));
            Vector3 attach = bed.m_spawnPoint.position;
            bool stockFixture = NpcPoseFixtureResolver.Resolve(attach) ==
                fixtureView.GetZDO().m_uid && NpcBedExitAttachment.IsVerified(attach, fixtureView.GetZDO().m_uid);
            return stockFixture
                ? traversal.TryValidateBed(attach, approach, out reason)
                : traversal.TryValidate(attach, approach, out reason);
        }

        /// <summary>
        /// Chore 0 collects bars, chore 1 supplies coal and chore 2 loads ore or wood. The cursor
        /// rotates the starting chore on every call, and NpcWorkRecency.Order sets the final order
        /// from the completed chores.
        /// </summary>
        private bool TryBlacksmithChore(List<Container> stores, int budget)
        {
            if (_npc.Profession != NpcProfession.Blacksmith) return false;
            // Only budget probes are lent to the chores; the rest is held back and added back in
            // finally. Example: with 10 probes and budget 4, saved=6; if the chores use 3, the
            // total becomes 1+6=7.
            int saved = _workPathProbeBudget - budget;
            _workPathProbeBudget = budget;
            int firstChore = _smithChoreCursor;
            _smithChoreCursor = (_smithChoreCursor + 1) % 3;
            var chores = NpcWorkRecency.Order(_completedSmithChores, firstChore);
            try
            {
                for (int offset = 0; offset < 3 && _workPathProbeBudget > 0; offset++)
                {
                    int chore = chores[offset];
                    // A chore that was skipped earlier waits out its 30s retry.
                    if (Time.time < _smithChoreRetry[chore]) continue;
                    // Set as a default before each attempt; the chore methods may overwrite it
                    // with a more specific result.
                    _workLastResult = chore == 0
                        ? "no collectible bars with a usable storage route"
                        : "no eligible furnace needing " + (chore == 1 ? "coal" : "ore/wood");

                    if (chore == 0)
                    {
                        if (TryBeginMetalCollection(stores)) return true;
                    }
                    else if (RoleplayNPCPlugin.Settings != null && RoleplayNPCPlugin.Settings.HouseholdRefuelling.Value)
                    {
                        if (TryBlacksmithFurnace(stores, chore == 2)) return true;
                    }
                    else _workLastResult = "household refuelling disabled";

                    // A deferred route restores the cursor and sets no retry timer, so the same
                    // chore comes first on the next call.
                    if (_workRouteDeferred) { _smithChoreCursor = firstChore; return false; }
                    _smithChoreRetry[chore] = Time.time + 30f;
                    ReportWorkResult("chore=" + (chore == 0 ? "collect bars" :
                        (chore == 1 ? "supply coal" : "load ore/wood")) +
                        "; skipped: " + _workLastResult);
                }
                return false;
            }
            finally
            {
                _workPathProbeBudget = Math.Max(0, _workPathProbeBudget) + saved;
            }
        }
        /// <summary>
        /// Gathers pieces with a Smelter inside the work radius and tries up to four of them,
        /// starting at a rotating cursor, while probe budget remains. Fuel delivery only needs the
        /// furnace to be observable; ore loading needs work access, a supported fixture type and a
        /// safe input.
        /// </summary>
        private bool TryBlacksmithFurnace(List<Container> stores, bool ore)
        {
            var found = new List<Piece>();
            Piece.GetAllPiecesInRadius(_npc.WorkPosition, _npc.WorkRadius, found);
            var candidates = found.FindAll(piece => piece != null &&
                InWorkRadius(piece.transform.position) && piece.GetComponentInChildren<Smelter>() != null);
            if (candidates.Count == 0) { _workLastResult = "no loaded furnaces in the work area"; return false; }
            // The modulo keeps the cursor valid when the furnace count changes. Example: cursor 5
            // with 3 candidates gives start 2 and stores cursor 0.
            int start = _smithFurnaceCursor % candidates.Count;
            _smithFurnaceCursor = (start + 1) % candidates.Count;
            var tried = new List<string>();
            for (int offset = 0; offset < candidates.Count && offset < 4 && _workPathProbeBudget > 0; offset++)
            {
                var fixture = candidates[(start + offset) % candidates.Count];
                if (FixtureCoolingDown(fixture))
                {
                    tried.Add(fixture.name + ": waiting after an earlier failed task");
                    continue;
                }
                bool accessible = ore ? HasWorkFixtureAccess(fixture) : CanObserveWorkFixture(fixture);
                if (!accessible)
                {
                    tried.Add(fixture.name + ": unavailable for " +
                        (ore ? "owned ore loading" : "fuel delivery"));
                    continue;
                }
                // "(Clone)" is removed from the instance name before it is compared with the
                // supported fixture names.
                string normalizedFurnace = fixture.name.Replace("(Clone)", "");
                Smelter smelter = fixture.GetComponentInChildren<Smelter>();
                if (!ore)
                {
                    // A null fuel item means the smelter takes no fuel, so it is skipped with that
                    // reason.
                    string required = smelter.m_fuelItem == null ? null : smelter.m_fuelItem.gameObject.name;
                    _workLastResult = fixture.name + (required == null
                        ? ": does not use fuel" : ": no fuel capacity or access changed");
                    if (required != null && SmelterHasRoom(smelter, required, ore: false) &&
                        TryBeginWorkSupply(smelter, required, false, stores)) return true;
                    if (_workRouteDeferred) { _smithFurnaceCursor = start; return false; }
                    tried.Add(fixture.name + ": " + _workLastResult);
                    continue;
                }

                // Ore uses Smelter.ItemConversion.m_from only.
                if (normalizedFurnace != "smelter" && normalizedFurnace != "blastfurnace" &&
                    normalizedFurnace != "charcoal_kiln")
                {
                    tried.Add(fixture.name + ": unsupported ore/wood conversion fixture");
                    continue;
                }
                _workLastResult = fixture.name + ": no queue capacity or supported input";
                foreach (var conversion in smelter.m_conversion)
                {
                    string from = conversion.m_from == null ? "" :
                        conversion.m_from.gameObject.name;
                    // The kiln accepts only Wood; the other two fixtures accept inputs that
                    // NpcWorkActivityPolicy.IsSafeOre approves. A null m_from becomes "", which is
                    // then tested like any other name.
                    bool safeInput = normalizedFurnace == "charcoal_kiln"
                        ? from == "Wood"
                        : NpcWorkActivityPolicy.IsSafeOre(from);
                    if (!safeInput || !SmelterHasRoom(smelter, from, ore: true)) continue;
                    if (TryBeginWorkSupply(smelter, from, true, stores)) return true;
                    if (_workRouteDeferred) { _smithFurnaceCursor = start; return false; }
                    if (_workPathProbeBudget <= 0) break;
                }
                tried.Add(fixture.name + ": " + _workLastResult);
            }
            // Every path through the loop body adds to tried, so an empty list means the loop
            // never ran because the probe budget was already spent.
            _workLastResult = tried.Count == 0
                ? "furnace search deferred: route budget exhausted" : string.Join("; ", tried.ToArray());
            return false;
        }
        internal bool HasCommittedInteraction => HasSkaldActivity || _harlotService;
        internal bool IsHarlotClient(long peer, ZDOID character)
        {
            return _harlotService && _harlotServicePeer == peer && _harlotServicePlayer == character;
        }
        /// <summary>
        /// During the service, the accompanying refusal goes to everyone except the current client
        /// asking again. Otherwise, the performance line is used during a performance, and the
        /// going-to-perform lines before one.
        /// </summary>
        internal string CommittedInteractionLine(bool repeatedRequest, long peer, ZDOID character)
        {
            if (_harlotService)
            {
                return !repeatedRequest || !IsHarlotClient(peer, character)
                    ? "Not now. I'm accompanying someone."
                    : "Don't rush, I'm on my way.";
            }

            if (_skaldPerformance)
                return "Let me finish this performance first.";
            return !repeatedRequest
                ? "Not now. I'm going to perform."
                : "Don't rush, I'm on my way.";
        }

        /// <summary>
        /// Replies share a 12s cooldown with SaySkaldDailyRefusal. The cooldown starts only when a
        /// line is actually spoken, and nothing is said during speech, a performance, a world
        /// reaction or bed rest.
        /// </summary>
        internal void SayCommittedInteractionReply(string line, int listenerModel)
        {
            if (!HasCommittedInteraction || _npc == null || _npc.IsSpeechActive || _skaldPerformance ||
                _worldReactionActive || IsRestingInBed || Time.time < _nextCommittedInteractionReply) return;
            _nextCommittedInteractionReply = Time.time + 12f;
            _npc.Say(line, 3f, listenerModel, false);
        }

        /// <summary>
        /// Returns true whenever an interaction is committed, even if the reply itself was
        /// throttled, so the caller refuses the conversation either way. Peer 0 and ZDOID.None with
        /// repeatedRequest false choose the first-time lines.
        /// </summary>
        internal bool RefuseCommittedConversation(int listenerModel)
        {
            if (!HasCommittedInteraction) return false;
            SayCommittedInteractionReply(CommittedInteractionLine(false, 0L, ZDOID.None), listenerModel);
            return true;
        }

        /// <summary>
        /// Unlike SayCommittedInteractionReply, this does not require a committed interaction, but
        /// it uses the same cooldown.
        /// </summary>
        internal void SaySkaldDailyRefusal(int listenerModel)
        {
            if (_npc == null || _npc.IsSpeechActive || _worldReactionActive || IsRestingInBed ||
                Time.time < _nextCommittedInteractionReply) return;
            _nextCommittedInteractionReply = Time.time + 12f;
            _npc.Say("I've already performed today. Ask me again tomorrow.", 4f, listenerModel, false);
        }
        /// <summary>
        /// Only a tavernkeeper activity with no prefab and not light-only starts a display. If the
        /// display cannot start, the NPC goes idle instead of working without one.
        /// </summary>
        private void BeginCookingDisplay(Component fixture, NpcWorkActivity activity)
        {
            if (_npc.Profession != NpcProfession.Tavernkeeper || activity.Prefab != null || activity.LightOnly) return;
            var station = fixture.GetComponentInChildren<CookingStation>();
            if (station == null) return;
            if (!TryStartCookingDisplay(station, out float duration))
            {
                EnterIdle();
                return;
            }
            activity.SetCookingDuration(duration);
        }
        /// <summary>
        /// Allows one lease at a time. Example: duration 20 starting at time 100 gives a first
        /// check at 101, take at 118 (reported as ready in 18s) and end at 120.
        /// </summary>
        private bool TryStartCookingDisplay(CookingStation station, out float duration)
        {
            duration = 0f;
            if (_displayCookingLease != null) return false;
            string why;
            string lease = NpcCookingDisplay.Begin(station, out duration, out why);
            if (lease == null)
            {
                if (station != null) ReportWorkResult("cooking display unavailable at " + station.name + ": " + why);
                return false;
            }
            ReportWorkResult((station.m_useFuel ? "baking display: " : "roasting display: ") + why +
                "; ready in " + (duration - 2f).ToString("F0") + "s");
            _displayCookingStation = station;
            _displayCookingLease = lease;
            _displayCookingTaken = false;
            _displayCookingCheck = Time.time + 1f;
            _displayCookingTake = Time.time + duration - 2f;
            _displayCookingEnd = Time.time + duration;
            return true;
        }
        /// <summary>
        /// Picks the nearest station within 2.75m that lies inside the home circle, is not
        /// protected, allows this approach and has a clear line. _homeCookingAttempted is set
        /// first, so a failed search is not retried while it stays set.
        /// </summary>
        private bool TryBeginHomeCookingDisplay()
        {
            if (_homeCookingAttempted || _npc == null) return false;
            _homeCookingAttempted = true;
            CookingStation choice = null;
            float choiceDistance = 2.75f;
            foreach (var station in NpcTavernMenu.Stations)
            {
                if (station == null || Utils.DistanceXZ(station.transform.position, _npc.HomePosition) > _npc.HomeRadius ||
                    NpcFuelSupply.IsProtected(station.transform.position) || !NpcOvenApproach.Allows(station.transform, transform.position))
                    continue;
                float d = Vector3.Distance(station.transform.position, transform.position);
                if (d > choiceDistance || !HasClearFixtureLine(station.transform, transform.position)) continue;
                choiceDistance = d; choice = station;
            }
            if (choice == null || !TryStartCookingDisplay(choice, out float duration)) return false;
            _homeCookingDisplay = true;
            // The state timer runs one second past the display so it outlasts _displayCookingEnd.
            _stateTimer = duration + 1f;
            TriggerKitchenInteraction();
            return true;
        }
        private bool TickHomeCookingDisplay()
        {
            if (!_homeCookingDisplay) return false;
            // Returning true while inactive marks the tick as handled even after the display has
            // sent the NPC to idle.
            if (!TickCookingDisplay()) return true; // display state has been exited
            if (_displayCookingStation == null || Time.time >= _displayCookingEnd) EnterIdle();
            return true;
        }
        /// <summary>
        /// Returns false after sending the NPC to idle; with no lease it returns true. Once a
        /// second it confirms the lease and heat. A home display also rechecks its selection rules,
        /// so moving away or losing the line ends it.
        /// </summary>
        private bool TickCookingDisplay()
        {
            if (_displayCookingLease == null) return true;
            // Check heat and lease once a second.
            if (Time.time >= _displayCookingCheck)
            {
                _displayCookingCheck = Time.time + 1f;
                if (!NpcCookingDisplay.Active(_displayCookingStation, _displayCookingLease) ||
                    !NpcCookingDisplay.Burning(_displayCookingStation))
                {
                    ReportWorkResult("cooking display stopped: owner refused/timed out, heat lost, or food slot changed");
                    EnterIdle();
                    return false;
                }
                if (_homeCookingDisplay && (_npc == null ||
                        Utils.DistanceXZ(_displayCookingStation.transform.position, _npc.HomePosition) > _npc.HomeRadius ||
                        Vector3.Distance(_displayCookingStation.transform.position, transform.position) > 2.75f ||
                        NpcFuelSupply.IsProtected(_displayCookingStation.transform.position) ||
                        !NpcOvenApproach.Allows(_displayCookingStation.transform, transform.position) ||
                        !HasClearFixtureLine(_displayCookingStation.transform, transform.position)))
                {
                    EnterIdle();
                    return false;
                }
            }
            // The take interaction fires once, two seconds before the end time set in
            // TryStartCookingDisplay.
            if (!_displayCookingTaken && Time.time >= _displayCookingTake)
            {
                _displayCookingTaken = true;
                TriggerKitchenInteraction();
            }
            return true;
        }
        /// <summary>
        /// Releases the lease first, so the next TryStartCookingDisplay can start.
        /// _displayCookingTaken and _homeCookingDisplay are left as they are.
        /// </summary>
        private void EndCookingDisplay()
        {
            if (_displayCookingLease != null) NpcCookingDisplay.End(_displayCookingStation, _displayCookingLease);
            _displayCookingStation = null;
            _displayCookingLease = null;
        }
        /// <summary>
        /// Only an idle tavernkeeper with work authority and no other activity, social state or
        /// customer nearby queues a return. The request lasts 30s and is tied to the current work
        /// position.
        /// </summary>
        private void QueueCounterReturn()
        {
            if (_npc == null || _npc.Profession != NpcProfession.Tavernkeeper || !WorkAuthority() || _state != ResidentState.Idle ||
                _hasDestination || HasWorkActivity || HasWorkSocial || HasHomeServing || ConversationInviter != null || Social.Target != null ||
                HasCommittedInteraction || WorkCustomerNearby()) return;
            _counterReturnPending = true;
            _nextCounterReturnTry = Time.time;
            _counterReturnUntil = Time.time + 30f;
            _counterReturnAnchor = _npc.WorkPosition;
            _counterReturnReason = "finished work; returning to the counter";
        }
        /// <summary>
        /// Once a second it asks EnsureProfessionWork to start the return. The request ends on
        /// success, when the state leaves Idle, when the window expires, when the work position
        /// moves off the anchor, or when any blocking duty appears.
        /// </summary>
        private void TickCounterReturn()
        {
            if (!_counterReturnPending) return;
            // Once any duty becomes busy or unsafe the request resolves instead of rechecking forever.
            if (_npc == null || !WorkAuthority() || _npc.Profession != NpcProfession.Tavernkeeper || Time.time >= _counterReturnUntil ||
                Vector3.Distance(_counterReturnAnchor, _npc.WorkPosition) > TerritoryPathEpsilon || _state != ResidentState.Idle ||
                _hasDestination || HasWorkActivity || HasWorkSocial || HasHomeServing || ConversationInviter != null || Social.Target != null ||
                HasCommittedInteraction || WorkCustomerNearby() || _harlotService || _isSeated || IsRestingInBed)
            { _counterReturnPending = false; return; }
            if (Time.time < _nextCounterReturnTry) return;
            _nextCounterReturnTry = Time.time + 1f;
            if (EnsureProfessionWork(out _counterReturnReason) || _state != ResidentState.Idle) _counterReturnPending = false;
        }

        /// <summary>
        /// Sets the animator's "crafting" int locally and mirrors it into the ZDO under the
        /// synced-animation hash. The ZDO is written only when the stored value differs, which
        /// avoids repeated network updates.
        /// </summary>
        private void SetCraftingPose(int pose)
        {
            if (!OwnsPoseExit()) return;
            var zanim = m_character == null ? null : m_character.GetZAnim();
            if (zanim == null || !zanim.HasParameter("crafting",
                    AnimatorControllerParameterType.Int)) return;
            zanim.SetInt("crafting", pose);
            var zdo = _npc.View.GetZDO();
            int hash = ZSyncBoolBaseHash + ZSyncAnimation.GetHash("crafting");
            if (zdo.GetInt(hash, 0) != pose)
            {
                zdo.AddSessionHash(hash);
                zdo.Set(hash, pose, false);
            }
        }
        /// <summary>
        /// Checks run in order: server ownership, then active paid service or trade, then unsettled
        /// payments or stock. reason is set before each group, so it names the first group that
        /// fails and is empty on success.
        /// </summary>
        internal bool CanDepart(out string reason)
        {
            reason = "resident is not available on the server";
            if (_npc == null || ZNet.instance == null || !ZNet.instance.IsServer() ||
                _npc.View == null || !_npc.View.IsValid() || !_npc.View.IsOwner()) return false;
            reason = "finish the current paid service or close the shop first";
            if (_harlotService || NpcProfessionProtocol.HasActiveTradeCustomer(_npc)) return false;
            reason = "a payment or paid request is still unsettled";
            if (NpcStockRequestProtocol.HasUnsettledQuote(_npc) || NpcProfessionProtocol.HasReservedStock(_npc) ||
                NpcStockRequests.HasUnfulfilled(_npc)) return false;
            reason = "";
            return true;
        }
    }
}
