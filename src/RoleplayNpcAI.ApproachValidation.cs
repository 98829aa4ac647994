/*
 * Picks a seat or point of interest for a resident and proves it can walk there before committing
 * to it. TryChooseSeat refreshes roof coverage for a rotating window of chairs, then scans chairs
 * from a persistent cursor with a small budget. For each chair, TryBuildSeatTarget samples
 * approach points, and each point passes through TryValidateApproach and then
 * TryValidateApproachPoint: floor support, territory radius, a direct or navmesh route, and body
 * clearance. A navmesh miss calls MarkNavigationPreparationPending, which sets
 * _navigationPreparationPending; while that flag is set, scans stop early, and it is cleared after
 * a success. Points of interest are resolved in this order: bath seat, manual override, another
 * resident's shared point, then automatic fixture detection.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Returns the best reachable seat within requiredRadius of requiredCenter, or within the
        /// home radius when requiredRadius is zero or negative. Covered seats win over uncovered
        /// ones, and then nearer seats win. The cursors _roofSeatCursor and _seatSearchCursor
        /// persist between calls, so repeated calls spread roof checks and route checks over all
        /// loaded chairs. Those route checks are the costly part. excludedChair and varyChoice only
        /// affect the final pick among candidates that already passed.
        /// </summary>
        private bool TryChooseSeat(out NpcSeatTarget target, out string reason, Chair excludedChair, Vector3 requiredCenter, float requiredRadius, bool varyChoice)
        {
            target = null;
            reason = "no loaded chairs";
            if (_npc == null || Pathfinding.instance == null) { reason = "NPC or pathfinding is unavailable"; return false; }
            Chair[] chairs = NpcSeatDiscovery.Snapshot(false);
            // Roof checks are centred on the required area when one is given, and otherwise on the
            // resident's current position.
            Vector3 roofOrigin = requiredRadius > 0.0f ? requiredCenter : transform.position;
            // Null chairs get float.MaxValue, so they sort to the end and never crowd out real
            // chairs from the refresh window.
            System.Array.Sort(chairs, delegate(Chair left, Chair right)
                {
                    float leftDistance = left == null ? float.MaxValue : Utils.DistanceXZ(left.transform.position, roofOrigin);
                    float rightDistance = right == null ? float.MaxValue : Utils.DistanceXZ(right.transform.position, roofOrigin);
                    return leftDistance.CompareTo(rightDistance);
                });
            // _roofSeatCursor indexes this distance-sorted order. For example, with 20 chairs and
            // a cursor of 16, the window visits indices 16 to 19 and then 0 to 11, leaving the
            // cursor at 12.
            int windowStart = chairs.Length == 0 ? 0 : _roofSeatCursor % chairs.Length;
            // Refresh the roof coverage of at most 16 of the nearest chairs per pass,
            // rotating the window on each call.
            for (int offset = 0; offset < Mathf.Min(16, chairs.Length); offset++)
            {
                int index = (windowStart + offset) % chairs.Length;
                Chair candidate = chairs[index];
                // The cursor may end equal to chairs.Length. The modulo at the next call wraps it
                // back to 0.
                _roofSeatCursor = index + 1;
                // Only chairs inside the target area get the refreshing call with true. The later
                // comparisons pass false and read the stored coverage.
                if (candidate != null
                    && Utils.DistanceXZ(candidate.transform.position, requiredRadius > 0.0f ? requiredCenter : _npc.HomePosition) <= (requiredRadius > 0.0f ? requiredRadius : _npc.HomeRadius))
                {
                    NpcShelter.SeatCovered(candidate, true);
                }
            }
            // Re-sorts so that covered chairs come first, because comparing right to left puts
            // true before false. Within each group, chairs are ordered by XZ distance from the
            // resident.
            System.Array.Sort(chairs, delegate(Chair left, Chair right)
                {
                    int coveredOrder = NpcShelter.SeatCovered(right, false).CompareTo(NpcShelter.SeatCovered(left, false));
                    if (coveredOrder != 0) return coveredOrder;
                    float leftDistance = left == null ? float.MaxValue : Utils.DistanceXZ(transform.position, left.transform.position);
                    float rightDistance = right == null ? float.MaxValue : Utils.DistanceXZ(transform.position, right.transform.position);
                    return leftDistance.CompareTo(rightDistance);
                });
            List<NpcSeatTarget> candidates = new List<NpcSeatTarget>();
            float nearestRejectedDistance = float.MaxValue;
            string nearestRejectedReason = reason;
            int inspected = 0, viableRouteCandidates = 0;
            // The scan resumes where the previous call stopped, so chairs beyond the budget are
            // reached on later calls.
            int scanStart = chairs.Length == 0 ? 0 : _seatSearchCursor % chairs.Length;
            for (int offset = 0; offset < chairs.Length; offset++)
            {
                int i = (scanStart + offset) % chairs.Length;
                // Bath seats are never chosen by this general seat search.
                if (NpcWorkTerritory.IsBathSeat(chairs[i])) continue;
                // When a covered seat is required, barber seats are excluded as well as any seat
                // not marked covered.
                if (NpcBarberSeats.IsSeat(chairs[i]) && _requireCoveredSeat) continue;
                if (_requireCoveredSeat && !NpcShelter.SeatCovered(chairs[i], false)) continue;
                // Uses the 3D distance of the attach point, while the check below uses the XZ
                // distance of the chair itself. Both must pass.
                if (requiredRadius > 0.0f && chairs[i] != null && Vector3.Distance(NpcSeatingProtocol.GetAttachPosition(chairs[i]), requiredCenter) > requiredRadius)
                    continue;
                // During social time, inspected counts chairs that passed the filters above. The
                // fifth such chair ends the scan, so at most four are considered.
                if (NpcSocialSchedule.IsSocialTime(_npc) && ++inspected > 4) break;
                if (chairs[i] == null) continue;
                if (requiredRadius > 0.0f
                    && Utils.DistanceXZ(chairs[i].transform.position, requiredCenter) > requiredRadius) continue;
                if (requiredRadius <= 0.0f
                    && Utils.DistanceXZ(chairs[i].transform.position, _npc.HomePosition) > _npc.HomeRadius) continue;
                // Filtering every loaded chair floods the shared path queue. Stop
                // once two candidates are known or after a bounded number of
                // available chairs have been route-checked.
                if (candidates.Count >= 2 || NpcSeatingProtocol.IsAvailable(chairs[i]) && ++viableRouteCandidates > 4)
                {
                    _seatSearchCursor = i;
                    break;
                }
                // The cursor moves past this chair before its route is built, so a chair whose
                // check is cut short is not retried first next time.
                _seatSearchCursor = (i + 1) % chairs.Length;
                NpcSeatTarget candidate;
                string candidateReason;
                // A rejection is kept only if the chair is nearer the resident than earlier
                // rejections, so the reported reason describes the closest unusable seat.
                if (!TryBuildSeatTarget(chairs[i], out candidate, out candidateReason))
                {
                    float distance = chairs[i] == null ? float.MaxValue : Utils.DistanceXZ(transform.position, chairs[i].transform.position);
                    if (distance < nearestRejectedDistance)
                    {
                        nearestRejectedDistance = distance;
                        nearestRejectedReason = (chairs[i] == null ? "destroyed chair" : chairs[i].gameObject.name) + " at " + distance.ToString("F1") + "m: " + candidateReason;
                    }
                    // A pending path calculation may prevent all candidates from being
                    // inspected in this pass. Do not mistake a background cache miss
                    // for an unusable seat.
                    if (_navigationPreparationPending) break;
                    continue;
                }
                candidates.Add(candidate);
            }
            if (candidates.Count > 0)
            {
                candidates.Sort(delegate(NpcSeatTarget left, NpcSeatTarget right)
                    {
                        int coveredOrder = NpcShelter.SeatCovered(right.Chair, false).CompareTo(NpcShelter.SeatCovered(left.Chair, false));
                        if (coveredOrder != 0) return coveredOrder;
                        float leftNavigationScore = Vector3.Distance(transform.position, NpcSeatingProtocol.GetAttachPosition(left.Chair));
                        float rightNavigationScore = Vector3.Distance(transform.position, NpcSeatingProtocol.GetAttachPosition(right.Chair));
                        int navigationOrder = leftNavigationScore.CompareTo(rightNavigationScore);
                        return navigationOrder == 0 ? left.PathLength.CompareTo(right.PathLength) : navigationOrder;
                    });
                target = candidates[0];
                // Once the best choice is covered, uncovered candidates are dropped, so neither
                // varied branch can trade shelter for variety.
                if (NpcShelter.SeatCovered(target.Chair, false))
                    candidates.RemoveAll(delegate(NpcSeatTarget seat) { return !NpcShelter.SeatCovered(seat.Chair, false); });
                // With varyChoice, any remaining candidate not on the same networked object as
                // excludedChair is picked uniformly at random. If every candidate shares that
                // object, the nearest one is kept, even if it is excludedChair's own object.
                if (varyChoice && candidates.Count > 1) {
                    List<NpcSeatTarget> alternatives = new List<NpcSeatTarget>();
                    for (int i = 0; i < candidates.Count; i++) if (!SharesFurnitureRoot(excludedChair, candidates[i].Chair)) alternatives.Add(candidates[i]);
                    if (alternatives.Count > 0) target = alternatives[Random.Range(0, alternatives.Count)];
                } else if (candidates.Count > 1 && Random.value >= 0.82f) {
                    // Prefer the nearest reachable seat most of the time. A
                    // small weighted variation prevents all residents from
                    // always choosing the identical chair.
                    float bestNavigationScore = Vector3.Distance(transform.position, NpcSeatingProtocol.GetAttachPosition(target.Chair));
                    List<NpcSeatTarget> nearby = new List<NpcSeatTarget>();
                    for (int i = 1; i < candidates.Count; i++) {
                        NpcSeatTarget alternative = candidates[i];
                        float alternativeNavigationScore = Vector3.Distance(transform.position, NpcSeatingProtocol.GetAttachPosition(alternative.Chair));
                        // Alternatives qualify when they are no farther than the best distance
                        // plus ApproachFloorBelowTolerance and do not share excludedChair's
                        // networked object.
                        if (alternativeNavigationScore <= bestNavigationScore + ApproachFloorBelowTolerance
                            && !SharesFurnitureRoot(excludedChair, alternative.Chair)) nearby.Add(alternative);
                    }
                    if (nearby.Count > 0) target = nearby[Random.Range(0, nearby.Count)];
                }
            }
            // If no chair reached TryBuildSeatTarget and failed there, the reason is still the
            // initial text set at the start of the method.
            if (target == null) { reason = nearestRejectedReason; return false; }
            reason = "ready";
            // Clears the pending-navigation flag so later scans are not cut short by an earlier
            // cache miss.
            ResetNavigationPreparation();
            return true;
        }

        /// <summary>
        /// Two chairs count as one furniture piece when their nearest parent ZNetView is the same
        /// non-null object. If either chair is null, or neither has a ZNetView, they do not match.
        /// </summary>
        private static bool SharesFurnitureRoot(Chair left, Chair right)
        {
            if (left == null || right == null) return false;
            ZNetView leftView = left.GetComponentInParent<ZNetView>();
            ZNetView rightView = right.GetComponentInParent<ZNetView>();
            return leftView != null && leftView == rightView;
        }

        /// <summary>
        /// Builds a readable report of the nearest chairs and why each one is or is not usable. It
        /// runs the full TryBuildSeatTarget for each chair, so it can also set the
        /// pending-navigation state. It dereferences _npc, so the resident must be set.
        /// </summary>
        internal List<string> GetSeatDiagnostics()
        {
            List<string> lines = new List<string>();
            Chair[] chairs = NpcSeatDiscovery.Snapshot(true);
            System.Array.Sort(chairs, delegate(Chair left, Chair right)
                {
                    float leftDistance = left == null ? float.MaxValue : Utils.DistanceXZ(transform.position, left.transform.position);
                    float rightDistance = right == null ? float.MaxValue : Utils.DistanceXZ(transform.position, right.transform.position);
                    return leftDistance.CompareTo(rightDistance);
                });
            lines.Add("Seat scan: " + chairs.Length + " loaded chair(s); home radius " + _npc.HomeRadius.ToString("F1") + "m.");
            // For example, with 12 chairs and DestinationAttempts of 8, the report has eight chair
            // lines followed by "...4 more chair(s) omitted."
            int inspected = Mathf.Min(chairs.Length, DestinationAttempts);
            for (int i = 0; i < inspected; i++)
            {
                Chair chair = chairs[i];
                NpcSeatTarget target;
                string detail;
                bool readyToUse = TryBuildSeatTarget(chair, out target, out detail);
                string name = chair == null ? "destroyed chair" : chair.gameObject.name;
                // A destroyed chair is reported at distance 0 rather than float.MaxValue, to keep
                // the text readable.
                float distance = chair == null ? 0.0f : Utils.DistanceXZ(transform.position, chair.transform.position);
                lines.Add("  " + name + " distance=" + distance.ToString("F1") + "m: " + (readyToUse ? "READY path=" + target.PathLength.ToString("F1") + "m" : detail));
            }
            if (chairs.Length > inspected) lines.Add("  ..." + (chairs.Length - inspected) + " more chair(s) omitted.");
            return lines;
        }

        /// <summary>
        /// Checks one chair in cheap-to-costly order. Rule checks come first, then territory, then
        /// up to 33 sampled approach points. The first approach that passes every check becomes the
        /// target. If no sample passes, the failure kept is from the sample whose requested point
        /// lies nearest the resident.
        /// </summary>
        private bool TryBuildSeatTarget(Chair chair, out NpcSeatTarget target, out string reason)
        {
            target = null;
            reason = "unusable";
            if (!NpcBarberSeats.CanUseAtHome(_npc, chair))
            {
                reason = "barber seats are for waking home time";
                return false;
            }
            // NpcSeatingProtocol.IsUsable gives no reason, so the generic "unusable" text is
            // returned.
            if (!NpcSeatingProtocol.IsUsable(chair)) return false;
            if ((_npc.Profession == NpcProfession.Patron || NpcSocialSchedule.IsSocialTime(_npc)) && NpcWorkTerritory.IsBathSeat(chair))
            {
                reason = "a bathtub is not a Patron workplace seat";
                return false;
            }
            // After a failed approach, the same chair is skipped until _failedChairRetryAfter,
            // which stops the resident from looping on one bad seat.
            if (chair == _recentlyFailedChair && Time.time < _failedChairRetryAfter)
            {
                reason = "recent approach failed; waiting before retrying this seat";
                return false;
            }
            if (!NpcSeatingProtocol.IsAvailable(chair))
            {
                reason = "occupied or reserved";
                return false;
            }
            // A social seat is one inside the resident's social area during social time. It is
            // then treated as a work seat.
            bool socialSeat = NpcSocialSchedule.IsSocialTime(_npc) && NpcSocialSchedule.Contains(_npc, NpcSeatingProtocol.GetAttachPosition(chair));
            bool workSeat = NpcWorkTerritory.IsWorkSeat(_npc, chair) || socialSeat || NpcHarlotWorkArea.IsActive(_npc);
            // The territory is chosen in this order: an active work area uses the work position
            // and radius, a work or social seat uses the work territory, and anything else uses
            // home. Work seats also turn on the dry-route check below.
            Vector3 territoryCenter = NpcHarlotWorkArea.IsActive(_npc) ? _npc.WorkPosition
                : workSeat ? NpcWorkTerritory.Center(_npc) : _npc.HomePosition;
            float territoryRadius = NpcHarlotWorkArea.IsActive(_npc) ? _npc.WorkRadius
                : workSeat ? NpcWorkTerritory.Radius(_npc) : _npc.HomeRadius;
            Vector3 attach = NpcSeatingProtocol.GetAttachPosition(chair);
            Vector3 detach = NpcSeatingProtocol.GetDetachPosition(chair);
            float arrivalUseDistance = NpcBathPolicy.SeatUseDistance(chair.m_useDistance, NpcWorkTerritory.IsBathSeat(chair));
            // The message mentions the home radius even when the territory checked is the work
            // area.
            if (Utils.DistanceXZ(attach, territoryCenter) > territoryRadius)
            {
                reason = "attach point is outside home radius";
                return false;
            }
            Vector3 selectedApproach = Vector3.zero;
            float bestPathLength = float.MaxValue;
            float bestDistance = float.MaxValue;
            string bestFailure = "no reachable approach point";
            // Prefer the native "stand in front of this chair and sit" side, which
            // is roughly opposite the attach point.
            Vector3 idealDirection = detach - attach;
            idealDirection.y = 0.0f;
            // If detach and attach are within 0.1 m horizontally (squared length under 0.01),
            // their difference gives no usable direction, so the chair's forward axis is used
            // instead.
            if (idealDirection.sqrMagnitude < 0.01f) idealDirection = chair.transform.forward;
            idealDirection.y = 0.0f;
            idealDirection.Normalize();
            // This is a horizontal unit vector at right angles to idealDirection, used to sweep
            // the sample ring sideways.
            Vector3 lateral = Vector3.Cross(Vector3.up, idealDirection).normalized;
            // Try the detach point first, then rings of sampled points around the
            // attach point. Sampled arrivals stay inside the seat-use range so a
            // successful approach is not rejected after arrival.
            for (int sample = -1; sample < 32; sample++) {
                Vector3 requested;
                if (sample < 0) requested = detach;
                else {
                    // Sample -1 is the detach point. Samples 0 to 31 form four bands of eight
                    // directions each. For example, sample 10 gives band 1 and ring 2, so the
                    // angle is 90 degrees: a point purely to the side of the chair at band 1's
                    // radius. Ring 0 lies along idealDirection.
                    int band = sample / 8, ring = sample % 8;
                    float radius = NpcBathPolicy.ApproachRadius(band, arrivalUseDistance,
                        SeatArrivalDistance, NpcWorkTerritory.IsBathSeat(chair));
                    float angle = ring * Mathf.PI * 0.25f;
                    Vector3 planarDirection = idealDirection * Mathf.Cos(angle) + lateral * Mathf.Sin(angle);
                    requested = attach + planarDirection * radius;
                }
                // For bath seats, requested points inside the tub footprint are skipped before any
                // costly raycast or pathfinding.
                if (NpcWorkTerritory.IsBathSeat(chair) && !BathExitOutsideFixture(chair, requested))
                {
                    bestFailure = "bath exit is inside the tub footprint";
                    continue;
                }
                // TryValidateApproach reads _checkingWorkRoute to decide whether the route must
                // stay dry. The finally block restores the caller's value even if validation
                // throws.
                bool previousWorkRouteCheck = _checkingWorkRoute;
                _checkingWorkRoute = workSeat;
                Vector3 approach;
                float pathLength;
                string failure;
                bool valid;
                try {
                    valid = TryValidateApproach(requested, territoryCenter, territoryRadius, chair, null, out approach, out pathLength, out failure);
                } finally { _checkingWorkRoute = previousWorkRouteCheck; }
                // Checked again on the validated point, because validation can snap the approach
                // to a floor height or a navmesh position.
                if (valid && !BathExitOutsideFixture(chair, approach))
                {
                    valid = false;
                    failure = "bath exit is inside the tub footprint";
                }
                // The validated approach must sit within arrivalUseDistance + TerritoryPathEpsilon
                // - SeatArrivalDistance of the attach point. This leaves room for the resident's
                // arrival distance before the seat's use range is exceeded.
                if (valid && Vector3.Distance(approach, attach) > arrivalUseDistance + TerritoryPathEpsilon - SeatArrivalDistance)
                {
                    valid = false;
                    failure = "approach does not leave enough chair-use distance for a natural arrival";
                }
                if (valid && !HasSafeChairExit(chair, approach, out failure))
                    valid = false;
                // The loop stops at the first valid sample. The length test only rules out
                // float.MaxValue, so the pick is the first valid point in sample order, not the
                // shortest route.
                if (valid && pathLength < bestPathLength) {
                    selectedApproach = approach;
                    bestPathLength = pathLength;
                    break;
                }
                // When a sample fails, its reason is kept only if its requested point is the
                // nearest to the resident so far.
                float requestedDistance = Vector3.Distance(transform.position, requested);
                if (requestedDistance < bestDistance) { bestDistance = requestedDistance; bestFailure = failure; }
            }
            if (bestPathLength == float.MaxValue) { reason = bestFailure; return false; }
            target = new NpcSeatTarget { Chair = chair, ApproachPoint = selectedApproach, PathLength = bestPathLength };
            reason = "ready";
            return true;
        }

        /// <summary>
        /// Validates one requested standing point and outputs the adjusted approach and the walked
        /// length. It snaps the point to nearby floor and checks the territory. It then accepts, in
        /// this order: standing still, a direct walk, or a navmesh route. Navmesh routes must keep
        /// every node within the radius, plus TerritoryPathEpsilon, of home. ignoredChair and
        /// ignoredBed exclude the target furniture from the floor and clearance tests.
        /// </summary>
        private bool TryValidateApproach(Vector3 requested, Vector3 home, float radius, Chair ignoredChair, Bed ignoredBed, out Vector3 approach, out float pathLength, out string reason)
        {
            approach = requested;
            pathLength = 0.0f;
            reason = "outside home radius";
            if (Utils.DistanceXZ(requested, home) > radius) return false;
            EnsureSolidMask();
            // Casts from 2 m above the point down 5 m, covering 2 m above to 3 m below it. For a
            // point at y = 10, the ray runs from y = 12 to y = 7.
            RaycastHit[] supports = Physics.RaycastAll(requested + Vector3.up * 2.0f, Vector3.down, 5.0f, _solidMask, QueryTriggerInteraction.Ignore);
            // RaycastAll does not return hits in order, so they are sorted by distance from the
            // ray start.
            System.Array.Sort(supports, delegate(RaycastHit left, RaycastHit right) { return left.distance.CompareTo(right.distance); });
            bool foundSupport = false; float bestDelta = float.MaxValue;
            for (int i = 0; i < supports.Length; i++) {
                RaycastHit hit = supports[i];
                // Skips colliders on rigidbodies and surfaces whose normal is more than about 49
                // degrees from vertical (dot product below 0.65).
                if (hit.collider == null || hit.collider.attachedRigidbody != null || Vector3.Dot(hit.normal, Vector3.up) < 0.65f) continue;
                if (ignoredChair != null && hit.collider.GetComponentInParent<Chair>() == ignoredChair) continue;
                if (IsSeatFixtureFloor(ignoredChair, hit.collider)) continue;
                if (ignoredBed != null && hit.collider.GetComponentInParent<Bed>() == ignoredBed) continue;
                // Floors outside the tolerance band around the requested height are ignored. Among
                // the rest, the floor closest in height sets approach.y.
                float delta = hit.point.y - requested.y;
                if (delta < -ApproachFloorBelowTolerance || delta > ApproachFloorAboveTolerance) continue;
                if (Mathf.Abs(delta) >= bestDelta) continue;
                approach.y = hit.point.y;
                bestDelta = Mathf.Abs(delta);
                foundSupport = true;
            }
            if (!foundSupport) { reason = "no walkable floor near the requested level"; return false; }
            if (Utils.DistanceXZ(approach, home) > radius) { reason = "approach is outside home territory"; return false; }

            if (Pathfinding.instance == null) { reason = "pathfinding is unavailable"; return false; }
            Vector3 origin = NavigationOrigin;
            string pointReason;
            // If the resident is already within 0.75 m and its current spot passes the point
            // checks, that spot becomes the approach with zero path length.
            if (Vector3.Distance(origin, approach) <= 0.75f
                && TryValidateApproachPoint(origin, approach, 0.75f, home, radius, ignoredChair, ignoredBed, out pointReason)) {
                approach = origin; pathLength = 0.0f; reason = "ready from current position"; return true;
            }
            // A short, clear and supported walk to the approach point does not
            // need the navmesh.
            if (HasSafeDirectWalk(approach)
                && TryValidateApproachPoint(approach, approach, 0.05f, home, radius, ignoredChair, ignoredBed, out pointReason)) {
                // A direct walk is scored by its straight-line distance from the navigation
                // origin.
                pathLength = Vector3.Distance(NavigationOrigin, approach);
                reason = "ready via clear supported local route";
                return true;
            }
            // _candidatePath is reused and cleared each call, so the returned data must not depend
            // on the list's contents afterwards.
            System.Collections.Generic.List<Vector3> path = _candidatePath; path.Clear();
            if (!Pathfinding.instance.GetPath(NavigationOrigin, approach, path, m_pathAgentType, true, false, false) || path.Count == 0) {
                // While a preparation window is open, a failed lookup is reported as preparing and
                // sets the pending flag. After the window's deadline, it is reported as a real
                // failure.
                if (MarkNavigationPreparationPending()) reason = "navigation mesh/path area is preparing";
                else reason = "pathfinding found no complete route";
                return false;
            }
            Vector3 navigationPoint = path[path.Count - 1];
            // The navmesh endpoint may drift from the requested point by up to 1.25 m for a chair,
            // 1.1 m for a bed, or 0.8 m otherwise, before the point is rejected.
            float furnitureAllowance = ignoredChair != null ? 1.25f : ignoredBed != null ? 1.1f : 0.8f;
            if (!TryValidateApproachPoint(navigationPoint, approach, furnitureAllowance, home, radius, ignoredChair, ignoredBed, out reason)) return false;
            approach = navigationPoint;
            // The route itself must remain entirely inside the verified home radius.
            float pathNodeLimit = radius + TerritoryPathEpsilon;
            // Comparing squared horizontal distances avoids a square root for each node. Height is
            // ignored, matching the XZ territory checks elsewhere.
            float pathNodeLimitSqr = pathNodeLimit * pathNodeLimit;
            Vector3 segmentStart = NavigationOrigin;
            for (int i = 0; i < path.Count; i++)
            {
                Vector3 node = path[i];
                Vector3 fromHome = node - home;
                if (fromHome.x * fromHome.x + fromHome.z * fromHome.z > pathNodeLimitSqr) { reason = "path leaves home territory"; return false; }
                // Sum the real route instead of scoring only the final navmesh point.
                pathLength += Vector3.Distance(segmentStart, node);
                segmentStart = node;
            }
            // approach now equals the last node, so this final segment adds zero. It only matters
            // if the path and approach differ.
            pathLength += Vector3.Distance(segmentStart, approach);
            // Bed and work routes must also stay dry.
            if (ignoredBed != null || _checkingWorkRoute) {
                // This check applies to bed routes and to routes for work seats, which are flagged
                // through _checkingWorkRoute.
                if (!HasDryCandidateRoute(NavigationOrigin, approach, out reason)) return false;
            }
            reason = "ready";
            return true;
        }

        /// <summary>
        /// Final checks on one standing point, in order: distance from the requested point and the
        /// territory, reach to the chair's attach point within its use distance, a clear line to
        /// the seat, water depth, and room for the resident's standing capsule. Each rejection sets
        /// its own reason.
        /// </summary>
        private bool TryValidateApproachPoint(Vector3 navPoint, Vector3 requested, float maximumNavSnap, Vector3 home, float radius, Chair ignoredChair, Bed ignoredBed, out string reason)
        {
            reason = "navigation point snapped outside the allowed approach";
            // The snap distance is 3D. The territory check uses XZ distance only.
            if (Vector3.Distance(navPoint, requested) > maximumNavSnap || Utils.DistanceXZ(navPoint, home) > radius) return false;
            if (ignoredChair != null && Vector3.Distance(navPoint, NpcSeatingProtocol.GetAttachPosition(ignoredChair))
                > NpcBathPolicy.SeatUseDistance(ignoredChair.m_useDistance, NpcWorkTerritory.IsBathSeat(ignoredChair))) {
                reason = "reachable point is too far from the chair"; return false;
            }
            if (ignoredChair != null && !HasClearChairEntry(ignoredChair, navPoint, NpcSeatingProtocol.GetAttachPosition(ignoredChair))) {
                reason = "a solid obstruction blocks chair entry"; return false;
            }
            // Shallow liquid is tolerated; only reject liquid more than a quarter
            // metre above the point.
            if (Floating.GetLiquidLevel(navPoint, 1.0f, LiquidType.All) > navPoint.y + 0.25f) {
                reason = "approach is in water"; return false;
            }
            Vector3 clearanceBottom, clearanceTop;
            float clearanceRadius;
            // The capsule is derived from the resident's own character, so clearance matches its
            // body size.
            if (!NpcStandingCapsule.TryGet(m_character, navPoint, out clearanceBottom, out clearanceTop, out clearanceRadius)) {
                reason = "resident standing body geometry is unavailable"; return false;
            }
            // Any solid collider in the capsule blocks the point, unless it belongs to the
            // resident's own transform hierarchy.
            Collider[] blockers = Physics.OverlapCapsule(clearanceBottom, clearanceTop, clearanceRadius, _solidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < blockers.Length; i++) {
                Collider blocker = blockers[i];
                if (blocker == null || blocker.transform.IsChildOf(transform)) continue;
                reason = "approach is physically blocked by " + blocker.gameObject.name; return false;
            }
            reason = "ready";
            return true;
        }

        /// <summary>
        /// Returns true while a preparation window is open, so a navmesh miss counts as "preparing"
        /// rather than "no route". A new window starts when the Pathfinding instance changes, or
        /// when none has started yet. It also starts after the retry time, but only if the resident
        /// has moved more than 2 m from where the last window began. Operator precedence binds the
        /// time and distance tests together. A window started at time t ends at t +
        /// NavigationPreparationSeconds, and the retry time adds
        /// NavigationPreparationCooldownSeconds on top.
        /// </summary>
        private bool MarkNavigationPreparationPending()
        {
            float time = Time.time;
            bool samePreparation = _navigationPreparationSource == Pathfinding.instance;
            bool expiredAttempt = _navigationPreparationRetryAfter <= 0.0f || time >= _navigationPreparationRetryAfter
                && Vector3.Distance(transform.position, _navigationPreparationOrigin) > 2.0f;
            if (!samePreparation || expiredAttempt) {
                _navigationPreparationSource = Pathfinding.instance;
                _navigationPreparationOrigin = transform.position;
                _navigationPreparationDeadline = time + NavigationPreparationSeconds;
                _navigationPreparationRetryAfter = _navigationPreparationDeadline + NavigationPreparationCooldownSeconds;
            }
            // After the deadline, misses report a real failure until a new window can start.
            if (time >= _navigationPreparationDeadline) { _navigationPreparationPending = false; return false; }
            _navigationPreparationPending = true;
            return true;
        }

        /// <summary>
        /// Only the flag is cleared. The window times remain, so a later miss in the same window is
        /// still reported as preparing.
        /// </summary>
        private void ResetNavigationPreparation() { _navigationPreparationPending = false; }

        // The final line from the approach point to the seat must be free of
        // solid obstructions other than the seat's own fixture and the resident.
        private bool HasClearChairEntry(Chair chair, Vector3 approach, Vector3 attach)
        {
            if (chair == null) return false;
            EnsureSolidMask();
            Piece fixture = chair.GetComponentInParent<Piece>();
            // For bath fixtures and barber seats, every collider on the seat's networked object is
            // ignored, not just the chair's own colliders.
            bool bathFixture = IsAutomaticPointFixture("bath", fixture);
            ZNetView fixtureNetwork = bathFixture || NpcBarberSeats.IsSeat(chair) ? chair.GetComponentInParent<ZNetView>() : null;
            // The line runs from 0.9 m above the approach to 0.5 m above the attach point.
            Vector3 from = approach + Vector3.up * 0.9f;
            Vector3 to = attach + Vector3.up * 0.5f;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // When the two points nearly coincide, there is nothing between them to test.
            if (distance < 0.05f) return true;

            RaycastHit[] hits = Physics.RaycastAll(from, delta / distance, distance, _solidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) {
                Collider collider = hits[i].collider;
                // The seat's own colliders and the resident's own colliders never count as
                // obstructions. Any other hit blocks entry.
                if (collider == null || collider.isTrigger || collider.GetComponentInParent<Chair>() == chair) continue;
                if (fixtureNetwork != null && collider.GetComponentInParent<ZNetView>() == fixtureNetwork) continue;
                if (collider.GetComponentInParent<RoleplayNpc>() == _npc) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as TryResolvePointOfInterest, but discards the source label.
        /// </summary>
        private bool TryGetValidatedPointOfInterest(string type, out Vector3 position, out Vector3 forward, out float pathLength, out string reason)
        {
            string source;
            return TryResolvePointOfInterest(type, out position, out forward, out pathLength, out reason, out source);
        }

        /// <summary>
        /// Resolves a point of interest by type, trying sources in a fixed order and reporting
        /// which one won. "bath" is compared case-sensitively here, unlike the "kitchen" comparison
        /// used in automatic detection.
        /// </summary>
        internal bool TryResolvePointOfInterest(string type, out Vector3 position, out Vector3 forward, out float pathLength, out string reason, out string source)
        {
            position = Vector3.zero; forward = Vector3.forward; pathLength = 0.0f; source = "none";
            if (_npc == null) { reason = type + " point: resident is unavailable"; return false; }
            if (type == "bath") {
                NpcSeatTarget bathTarget;
                if (!TryChooseBathSeat(out bathTarget, out reason)) return false;
                position = bathTarget.ApproachPoint; forward = bathTarget.Chair.m_attachPoint.forward;
                pathLength = bathTarget.PathLength; source = "bathtub seat"; return true;
            }
            // A manual override that fails validation is reported and returned as a failure. It
            // does not fall back to shared or automatic points.
            bool manual = _npc.TryGetPointOfInterest(type, out position, out forward);
            if (manual)
            {
                source = "manual override";
                Vector3 manualApproach;
                if (!TryValidatePointOfInterestApproach(position, forward, out manualApproach, out pathLength, out reason))
                {
                    reason = type + " manual override: " + reason;
                    return false;
                }
                position = manualApproach; ResetNavigationPreparation(); return true;
            }
            string inheritedReason;
            if (TryGetSharedPointOfInterest(type, out position, out forward, out pathLength, out source, out inheritedReason)) {
                reason = "ready at " + source; ResetNavigationPreparation(); return true;
            }
            // If checking shared points left a navmesh lookup pending, the automatic fixture scan
            // is skipped, so this attempt does not add more path requests.
            if (_navigationPreparationPending) {
                reason = type + " point: " + (string.IsNullOrEmpty(inheritedReason) ? string.Empty : inheritedReason + "; ") + "navigation mesh/path area is preparing";
                return false;
            }
            bool found = TryGetAutomaticPointOfInterest(type, out position, out forward, out pathLength, out reason, out source);
            // When both sources fail, the shared-point failure is put in front of the automatic
            // one so that both appear.
            if (!found && !string.IsNullOrEmpty(inheritedReason)) reason = type + " point: " + inheritedReason + "; " + reason;
            if (found) ResetNavigationPreparation();
            return found;
        }

        /// <summary>
        /// Chooses, among other loaded residents' points of this type, the one with the shortest
        /// validated path. Only points inside this resident's home radius count. failure keeps the
        /// most recent rejection, and the scan stops at a rejection if a navmesh lookup is pending.
        /// </summary>
        private bool TryGetSharedPointOfInterest(string type, out Vector3 position, out Vector3 forward, out float pathLength, out string source, out string failure)
        {
            position = Vector3.zero; forward = Vector3.forward; pathLength = 0.0f; source = "none"; failure = string.Empty;
            if (_npc == null) return false;
            RoleplayNpc[] residents = RoleplayNpc.GetLoadedSnapshot();
            float bestPathLength = float.MaxValue;
            for (int i = 0; i < residents.Length; i++) {
                RoleplayNpc sharedNpc = residents[i];
                if (sharedNpc == null || sharedNpc == _npc) continue;
                Vector3 sharedPosition, sharedForward;
                if (!sharedNpc.TryGetPointOfInterest(type, out sharedPosition, out sharedForward)) continue;
                // Shared points must lie inside this resident's own home radius.
                if (Utils.DistanceXZ(sharedPosition, _npc.HomePosition) > _npc.HomeRadius) continue;
                Vector3 validatedPosition;
                float sharedPathLength;
                string sharedReason;
                if (!TryValidatePointOfInterestApproach(sharedPosition, sharedForward, out validatedPosition, out sharedPathLength, out sharedReason)) {
                    failure = "inherited from " + sharedNpc.DisplayName + ": " + sharedReason;
                    if (!_navigationPreparationPending) continue;
                    break;
                }
                // Only a strictly shorter path replaces the current best, so on a tie the earlier
                // resident's point is kept.
                if (sharedPathLength >= bestPathLength) continue;
                bestPathLength = sharedPathLength; position = validatedPosition; forward = sharedForward; pathLength = sharedPathLength;
                // The id shown in the source label is cut to its first eight characters.
                string label = sharedNpc.UniqueId.Length > 8 ? sharedNpc.UniqueId.Substring(0, 8) : sharedNpc.UniqueId;
                source = "inherited from " + sharedNpc.DisplayName + " (id:" + label + ")";
            }
            return bestPathLength < float.MaxValue;
        }

        /// <summary>
        /// Searches household pieces near home for a fixture that matches the type and takes the
        /// first one whose point validates. The result is the first in piece-list order, not the
        /// shortest route.
        /// </summary>
        private bool TryGetAutomaticPointOfInterest(string type, out Vector3 position, out Vector3 forward, out float pathLength, out string reason, out string source)
        {
            position = Vector3.zero;
            forward = Vector3.forward;
            pathLength = 0.0f;
            source = "none";
            reason = type + " point: no reachable household fixture was detected";
            float bestPathLength = float.MaxValue;
            // _automaticPointPieces is reused between calls and cleared here before it is filled
            // again.
            _automaticPointPieces.Clear();
            // The sphere radius sqrt(R^2 + V^2) just contains a cylinder of home radius R
            // extending V above and below home. For example, R = 10 m and V = 20 m give about 22.4
            // m. The filters below then trim the result to that cylinder.
            float pieceFinderRadius = Mathf.Sqrt(_npc.HomeRadius * _npc.HomeRadius + AutomaticPointVerticalSearch * AutomaticPointVerticalSearch);
            Piece.GetAllPiecesInRadius(_npc.HomePosition, pieceFinderRadius, _automaticPointPieces);
            // For the kitchen type, a cooking station child is preferred, then a feast child,
            // before falling back to the general fixture test on the piece.
            bool prefersHeat = string.Equals(type, "kitchen", System.StringComparison.OrdinalIgnoreCase);
            for (int i = 0; i < _automaticPointPieces.Count; i++)
            {
                Piece piece = _automaticPointPieces[i];
                if (piece == null) continue;
                // The search sphere is wider than the home radius. Keep fixtures inside
                // the home radius and within 20 m vertically of the home position.
                if (Utils.DistanceXZ(piece.transform.position, _npc.HomePosition) > _npc.HomeRadius) continue;
                if (Mathf.Abs(piece.transform.position.y - _npc.HomePosition.y) > AutomaticPointVerticalSearch) continue;
                Transform fixture = null;
                if (prefersHeat)
                {
                    CookingStation station = piece.GetComponentInChildren<CookingStation>();
                    Feast feast = piece.GetComponentInChildren<Feast>();
                    fixture = station != null ? station.transform : feast != null ? feast.transform : null;
                }
                if (fixture == null && IsAutomaticPointFixture(type, piece)) fixture = piece.transform;
                if (fixture == null) continue;
                ConsiderAutomaticPointFixture(fixture, type, ref bestPathLength, ref position, ref forward, ref reason, ref source);
                // The search ends at the first fixture that yields a route, or as soon as a
                // navmesh lookup becomes pending.
                if (bestPathLength < float.MaxValue || _navigationPreparationPending) break;
            }
            // If no fixture produced a route, the reason returned is the last one written by the
            // fixture checks, or the initial "no reachable household fixture" text.
            if (bestPathLength == float.MaxValue) return false;
            pathLength = bestPathLength;
            reason = "ready at automatically detected " + type + " fixture";
            return true;
        }
    }
}
