/*
 * Picks the places where a resident NPC stands to use cooking or bath fixtures, to return to a
 * saved point, to eat or to wander, and tears down the eating, seating and sleeping activities.
 * Each chooser samples candidate floor points in rings around a target and passes them through a
 * validator that checks ground, water, headroom, a path from the current position and, for some
 * checks, home-territory limits. Path-based validators reuse the shared `_candidatePath` buffer
 * and call `EnsureSolidMask` before raycasting against `_solidMask`. The cancel methods copy lease
 * tokens and targets into locals before clearing fields, so reservations can still be released
 * after the state is reset.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Considers one automatic fixture inside the home radius and keeps it when its validated
        /// approach has a shorter path than the best one found so far.
        /// </summary>
        private void ConsiderAutomaticPointFixture(Transform fixture, string type, ref float bestPathLength, ref Vector3 bestPosition, ref Vector3 bestForward, ref string reason, ref string source)
        {
            // Fixtures outside the home radius are skipped before any raycast or pathfinding. The
            // test uses horizontal distance only, so a fixture on another floor directly above or
            // below home still passes.
            if (fixture == null || _npc == null || Utils.DistanceXZ(fixture.position, _npc.HomePosition) > _npc.HomeRadius)
            {
                return;
            }

            // Cheap pruning step. Straight distance minus 3.8 m is used as a lower bound on the
            // path length. For example, a fixture 10 m away with a best path of 5 m gives 6.2 ≥ 5,
            // so it is skipped without pathfinding. The check applies only once some best exists.
            float straightDistance = Vector3.Distance(transform.position, fixture.position);
            if (bestPathLength < float.MaxValue &&
                Mathf.Max(0f, straightDistance - 3.8f) >= bestPathLength)
            {
                return;
            }

            // The preferred approach side is the horizontal direction from the fixture toward the
            // NPC, so probes start on the side the NPC already stands on.
            Vector3 preferred = transform.position - fixture.position;
            preferred.y = 0f;
            // Falls back in order. If the NPC stands almost on the fixture, the fixture's own
            // forward is used. If that is vertical or zero, world forward is used, so the vector
            // is always a unit horizontal direction.
            if (preferred.sqrMagnitude < 0.01f)
            {
                preferred = fixture.forward;
                preferred.y = 0f;
            }
            preferred = preferred.sqrMagnitude < 0.01f ? Vector3.forward : preferred.normalized;

            if (!TryValidateAutomaticFixtureApproach(fixture, preferred, out Vector3 validated, out float pathLength, out string fixtureReason))
            {
                // The reason is overwritten even when an earlier fixture is already best, so it
                // reports the most recent failure, not the overall outcome.
                reason = $"{type} fixture {fixture.gameObject.name}: {fixtureReason}";
                return;
            }

            // Strict comparison, so on a tie the fixture considered first is kept.
            if (pathLength >= bestPathLength)
            {
                return;
            }

            // The stored facing points from the validated floor spot toward the fixture. When the
            // two coincide horizontally, the preferred direction is used instead.
            Vector3 toFixture = fixture.position - validated;
            toFixture.y = 0f;
            bestPathLength = pathLength;
            bestPosition = validated;
            bestForward = toFixture.sqrMagnitude < 0.01f ? preferred : toFixture.normalized;
            source = "automatic fixture " + fixture.gameObject.name;
        }

        /// <summary>
        /// Tries up to 40 probes, 5 rings of 8 directions, around the fixture and accepts the first
        /// one that validates, stays within 3 m of the fixture and has a clear line to it. The
        /// returned path length is whatever the general validator measured for that probe.
        /// </summary>
        private bool TryValidateAutomaticFixtureApproach(Transform fixture, Vector3 preferredDirection, out Vector3 approach, out float pathLength, out string reason)
        {
            approach = Vector3.zero;
            pathLength = 0f;
            reason = "no reachable position around the fixture";
            if (fixture == null || _npc == null)
            {
                return false;
            }

            // The direction is normalized again here, so callers may pass any non-zero vector.
            Vector3 baseDirection = preferredDirection;
            baseDirection.y = 0f;
            baseDirection = baseDirection.sqrMagnitude < 0.01f ? Vector3.forward : baseDirection.normalized;
            bool isOven = NpcOvenApproach.IsOven(fixture);
            Vector3 originPosition = NpcWallTorchApproach.FloorOrigin(fixture);
            // Ovens replace both the origin and the base direction with their front marker. When
            // that marker is missing, the search fails at once rather than probing around the oven
            // body.
            if (isOven && !NpcOvenApproach.TryFront(fixture, out originPosition, out baseDirection))
            {
                reason = "oven has no usable front interaction marker";
                return false;
            }

            // The horizontal perpendicular to the base direction. Combined with cos and sin, it
            // rotates the probe direction around the vertical axis.
            Vector3 side = Vector3.Cross(Vector3.up, baseDirection);
            string lastReason = reason;
            for (int index = 0; index < 40; index++)
            {
                // Index to ring and probe, for example index 13 gives ring 1 and probe 5. That is
                // 1.2 m out at 5 × 45° = 225° from the base direction for non-ovens.
                int ring = index / 8;
                int probe = index % 8;
                float distance = ring == 0
                    ? 0.8f
                    : ring == 1
                        ? 1.2f
                        : ring == 2
                            ? ConversationDistance
                            : ring == 3 ? 2f : 2.4f;
                // Baths invert the ring order and start far. Ring 0 is 2.4 m and ring 4 is 0.8 m,
                // so a tub is approached from its outer edge first.
                if (NpcBathFuel.IsBath(fixture))
                {
                    distance = 2.4f - ring * 0.4f;
                }
                float probeRadians = isOven ? NpcOvenApproach.ProbeAngle(probe) * Mathf.Deg2Rad : probe * Mathf.PI * 0.25f;
                Vector3 outward = baseDirection * Mathf.Cos(probeRadians) + side * Mathf.Sin(probeRadians);
                Vector3 requested = originPosition + outward * distance;
                // Probes are validated against the work area from `NpcHarlotWorkArea`, not the
                // home radius used by the caller's first filter.
                if (!TryValidateApproach(
                    requested,
                    NpcHarlotWorkArea.Center(_npc), NpcHarlotWorkArea.Radius(_npc),
                    null, null,
                    out Vector3 candidate, out float candidatePathLength, out string candidateReason))
                {
                    lastReason = candidateReason;
                    continue;
                }

                if (!NpcOvenApproach.Allows(fixture, candidate))
                {
                    lastReason = "oven approach is outside the front work area";
                    continue;
                }

                // Reach is measured in 3D from the floor point to the fixture's pivot. A raised
                // fixture therefore needs a closer floor point.
                if (Vector3.Distance(candidate, fixture.position) > 3f)
                {
                    lastReason = "fixture is beyond interaction reach from the floor";
                    continue;
                }
                if (!HasClearFixtureLine(fixture, candidate))
                {
                    lastReason = "a solid obstruction separates the approach from the fixture";
                    continue;
                }

                approach = candidate;
                pathLength = candidatePathLength;
                reason = "ready near fixture";
                return true;
            }

            // Only the last failing check is reported. Earlier probes may have failed for other
            // reasons.
            reason = $"no reachable position within 2.4m (last check: {lastReason})";
            return false;
        }

        /// <summary>
        /// Casts a ray at roughly chest height, 0.9 m above both ends, from the approach to the
        /// fixture. It passes when every solid hit belongs either to this NPC or to the fixture's
        /// own networked object.
        /// </summary>
        private bool HasClearFixtureLine(Transform fixture, Vector3 approach)
        {
            if (fixture == null)
            {
                return false;
            }

            EnsureSolidMask();
            ZNetView fixtureView = fixture.GetComponentInParent<ZNetView>();
            Vector3 from = approach + Vector3.up * 0.9f;
            Vector3 to = fixture.position + Vector3.up * 0.9f;
            Vector3 offset = to - from;
            float length = offset.magnitude;
            // Endpoints closer than 5 cm count as clear, which also avoids dividing by a near-zero
            // length below.
            if (length < 0.05f)
            {
                return true;
            }

            RaycastHit[] hits = Physics.RaycastAll(from, offset / length, length, _solidMask, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hits.Length; index++)
            {
                Collider hitCollider = hits[index].collider;
                // Hits on this NPC's own colliders are ignored, so the body standing at the
                // approach point never blocks its own line.
                if (hitCollider == null || hitCollider.isTrigger || hitCollider.GetComponentInParent<RoleplayNpc>() == _npc)
                {
                    continue;
                }
                // When the fixture has no network view, any other solid hit counts as an
                // obstruction.
                if (fixtureView == null || hitCollider.GetComponentInParent<ZNetView>() != fixtureView)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Classifies by the prefab registered for the piece's network object, not by the scene
        /// object's name. Pieces with no valid view, no registered prefab or an empty name are
        /// rejected.
        /// </summary>
        private static bool IsAutomaticPointFixture(string type, Piece piece)
        {
            if (piece == null)
            {
                return false;
            }

            ZNetView view = piece.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            GameObject prefab = zdo == null || ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            string prefabName = prefab == null ? null : prefab.name;
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            string lowerName = prefabName.ToLowerInvariant();
            // The type comparison ignores case. "bath" accepts only the tub. Any other type
            // accepts the cauldron by exact name and ovens or cooking stations by prefix, so names
            // starting with "piece_oven" match too.
            if (string.Equals(type, "bath", StringComparison.OrdinalIgnoreCase))
            {
                return lowerName == "piece_bathtub";
            }
            return lowerName == "piece_cauldron" ||
                lowerName.StartsWith("piece_oven") ||
                lowerName.StartsWith("piece_cookingstation") ||
                lowerName.StartsWith("cookingstation");
        }

        /// <summary>
        /// Validates the saved point itself first; if it is blocked, searches rings of nearby
        /// floor points around it before giving up.
        /// </summary>
        private bool TryValidatePointOfInterestApproach(Vector3 savedPosition, Vector3 savedForward, out Vector3 approach, out float pathLength, out string reason)
        {
            // The saved point is tried exactly first. Only when it fails, and no navigation
            // preparation is pending, is the ring search run.
            if (TryValidateApproach(savedPosition, _npc.HomePosition, _npc.HomeRadius, null, null, out approach, out pathLength, out reason))
            {
                return true;
            }
            // While navigation preparation is pending, the failure of the exact check is returned
            // unchanged and no ring probes are spent.
            if (_navigationPreparationPending)
            {
                return false;
            }

            Vector3 facing = savedForward;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f)
            {
                facing = Vector3.forward;
            }
            facing.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, facing);

            float bestLength = float.MaxValue;
            string lastReason = reason;
            Vector3 bestApproach = Vector3.zero;
            // Three rings of 8 probes at 0.45, 0.8 and 1.2 m, in 45° steps starting at the saved
            // facing. The loop breaks on the first probe that validates, so the result is the
            // nearest-ring, lowest-angle success, not the shortest path of all 24.
            for (int index = 0; index < 8 * 3; index++)
            {
                int ring = index / 8;
                int probe = index % 8;
                float distance = ring == 0 ? 0.45f : ring == 1 ? 0.8f : 1.2f;
                float radians = probe * Mathf.PI * 0.25f;
                Vector3 outward = facing * Mathf.Cos(radians) + side * Mathf.Sin(radians);
                Vector3 requested = savedPosition + outward * distance;
                if (TryValidateApproach(requested, _npc.HomePosition, _npc.HomeRadius, null, null, out Vector3 candidate, out float candidateLength, out string candidateReason) && candidateLength < bestLength)
                {
                    bestApproach = candidate;
                    bestLength = candidateLength;
                    break;
                }
                lastReason = candidateReason;
                // A pending navigation preparation, which may be raised by a validation call,
                // stops the search immediately.
                if (_navigationPreparationPending)
                {
                    break;
                }
            }

            // `bestLength` stays at `float.MaxValue` only when no probe succeeded, so it doubles
            // as the "found" flag.
            if (bestLength == float.MaxValue)
            {
                approach = Vector3.zero;
                pathLength = 0f;
                reason = $"no reachable position within 1.2m (last check: {lastReason})";
                return false;
            }
            approach = bestApproach;
            pathLength = bestLength;
            reason = "ready near saved point";
            return true;
        }

        /// <summary>
        /// Used while already seated. Candidates are measured in straight lines from the chair's
        /// attach point, and no path is needed. Feasts take priority, then placed food, then item
        /// stands. A later category is searched only when no earlier one produced a target.
        /// </summary>
        private bool TryChooseSeatedEatingTarget(out NpcEatingTarget target)
        {
            target = null;
            if (_npc == null || !_isSeated || _seatTarget == null || _seatTarget.Chair == null)
            {
                return false;
            }
            Vector3 home = NpcHarlotWorkArea.Center(_npc);
            float radius = NpcHarlotWorkArea.Radius(_npc);
            Vector3 attach = NpcSeatingProtocol.GetAttachPosition(_seatTarget.Chair);
            float best = float.MaxValue;
            foreach (Feast feast in UnityEngine.Object.FindObjectsByType<Feast>(FindObjectsSortMode.None))
            {
                if (NpcEatingProtocol.TryCreateFeastSource(feast, out NpcEatingSource source, out int itemHash, out float animationSeconds))
                {
                    ConsiderSeatedFood(source, itemHash, animationSeconds, home, radius, attach, ref best, ref target);
                }
            }
            if (target != null) return true;
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (NpcEatingProtocol.TryCreatePlacedFoodSource(drop, out NpcEatingSource source, out int itemHash, out float animationSeconds))
                {
                    ConsiderSeatedFood(source, itemHash, animationSeconds, home, radius, attach, ref best, ref target);
                }
            }
            if (target != null) return true;
            foreach (ItemStand stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
            {
                if (NpcEatingProtocol.TryCreateItemStandSource(stand, out NpcEatingSource source, out int itemHash, out float animationSeconds))
                {
                    ConsiderSeatedFood(source, itemHash, animationSeconds, home, radius, attach, ref best, ref target);
                }
            }
            return target != null;
        }

        /// <summary>
        /// A source qualifies when it is within `SeatedFoodReach` of the attach point, strictly
        /// closer than the current best and allowed by the meal territory rule. The seat itself is
        /// stored as the approach point, with path length 0.
        /// </summary>
        private void ConsiderSeatedFood(NpcEatingSource source, int itemHash, float animationSeconds, Vector3 home, float radius, Vector3 attachPosition, ref float bestDistance, ref NpcEatingTarget target)
        {
            Vector3 sourcePosition = NpcEatingProtocol.GetSourcePosition(source);
            float distance = Vector3.Distance(sourcePosition, attachPosition);
            if (distance > SeatedFoodReach || distance >= bestDistance ||
                !NpcMealTerritory.Allows(_npc, attachPosition, sourcePosition, NpcEatingProtocol.GetSourceRootPosition(source)))
            {
                return;
            }
            bestDistance = distance;
            target = new NpcEatingTarget
            {
                Source = source,
                SourcePosition = sourcePosition,
                ItemHash = itemHash,
                ApproachPoint = attachPosition,
                PathLength = 0f,
                EatAnimationSeconds = animationSeconds,
            };
        }

        /// <summary>
        /// Same category priority as the seated chooser. Within a category, each source's best
        /// validated approach competes on path length. A feast target wins even if placed food has
        /// a shorter path, because the method returns before looking at drops.
        /// </summary>
        private bool TryChooseEatingTarget(out NpcEatingTarget target)
        {
            target = null;
            if (_npc == null || Pathfinding.instance == null || ZoneSystem.instance == null)
            {
                return false;
            }

            // The solid mask is prepared once here, because the eating validator raycasts with it
            // directly.
            EnsureSolidMask();
            Vector3 home = NpcHarlotWorkArea.Center(_npc);
            float radius = NpcHarlotWorkArea.Radius(_npc);
            float bestPathLength = float.MaxValue;
            foreach (Feast feast in UnityEngine.Object.FindObjectsByType<Feast>(FindObjectsSortMode.None))
            {
                if (NpcEatingProtocol.TryCreateFeastSource(feast, out NpcEatingSource source, out int itemHash, out float animationSeconds))
                {
                    ConsiderEatingSource(source, itemHash, animationSeconds, home, radius, ref bestPathLength, ref target);
                }
            }
            if (target != null)
            {
                return true;
            }
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (NpcEatingProtocol.TryCreatePlacedFoodSource(drop, out NpcEatingSource source, out int itemHash, out float animationSeconds))
                {
                    ConsiderEatingSource(source, itemHash, animationSeconds, home, radius, ref bestPathLength, ref target);
                }
            }
            if (target != null)
            {
                return true;
            }
            foreach (ItemStand stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
            {
                if (NpcEatingProtocol.TryCreateItemStandSource(stand, out NpcEatingSource source, out int itemHash, out float animationSeconds))
                {
                    ConsiderEatingSource(source, itemHash, animationSeconds, home, radius, ref bestPathLength, ref target);
                }
            }
            return target != null;
        }

        private void ConsiderEatingSource(NpcEatingSource source, int itemHash, float eatAnimationSeconds, Vector3 home, float radius, ref float bestPathLength, ref NpcEatingTarget target)
        {
            Vector3 sourcePosition = NpcEatingProtocol.GetSourcePosition(source);
            // Both the source's root and its item position must lie inside the work area
            // horizontally, so food on a table just outside the boundary is rejected.
            if (Utils.DistanceXZ(NpcEatingProtocol.GetSourceRootPosition(source), home) > radius ||
                Utils.DistanceXZ(sourcePosition, home) > radius)
            {
                return;
            }
            // All 16 probes, 2 distances × 8 directions around the food, are evaluated rather than
            // stopping at the first. Each one that beats the running best replaces the target, so
            // the shortest path wins across sources as well.
            for (int distanceIndex = 0; distanceIndex < 2; distanceIndex++)
            {
                float distance = distanceIndex == 0 ? 1.05f : 1.35f;
                for (int step = 0; step < 8; step++)
                {
                    float radians = step * Mathf.PI * 0.25f;
                    Vector3 outward = new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians));
                    Vector3 requested = sourcePosition + outward * distance;
                    if (TryValidateEatingApproach(requested, home, radius, out Vector3 validated, out float pathLength) &&
                        pathLength < bestPathLength)
                    {
                        bestPathLength = pathLength;
                        target = new NpcEatingTarget
                        {
                            Source = source,
                            SourcePosition = sourcePosition,
                            ItemHash = itemHash,
                            ApproachPoint = validated,
                            PathLength = pathLength,
                            EatAnimationSeconds = eatAnimationSeconds,
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Floor check, water check, headroom check, pathfinding, then territory check of the path.
        /// The path length is summed from the current position through every waypoint to the
        /// approach.
        /// </summary>
        private bool TryValidateEatingApproach(Vector3 requested, Vector3 home, float radius, out Vector3 approach, out float pathLength)
        {
            approach = Vector3.zero;
            pathLength = 0f;
            if (Utils.DistanceXZ(requested, home) > radius)
            {
                return false;
            }
            // The ray starts 2 m above the requested point and travels 6 m down, so floors from 2
            // m above to 4 m below the request are found.
            float rayY = requested.y + 2f;
            Vector3 origin = new Vector3(requested.x, rayY, requested.z);
            // Hits on objects with a rigidbody are rejected as footing, and so are hits whose
            // surface normal leans too far from vertical.
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 6f, _solidMask, QueryTriggerInteraction.Ignore) ||
                hit.collider == null || hit.collider.attachedRigidbody != null ||
                Vector3.Dot(hit.normal, Vector3.up) < BedArrivalDistance)
            {
                return false;
            }
            approach = hit.point;

            // Checked again after snapping to the floor, because the hit point can differ
            // horizontally only by float error but the request check used the pre-snap point.
            if (Utils.DistanceXZ(approach, home) > radius)
            {
                return false;
            }
            float water = Floating.GetLiquidLevel(approach, 1f, LiquidType.All);
            // Water deeper than 25 cm above the floor point disqualifies the spot.
            if (water > approach.y + 0.25f)
            {
                return false;
            }
            Vector3 bottom = approach + Vector3.up * SeatArrivalDistance;
            Vector3 top = approach + Vector3.up * 1.65f;
            // A 0.28 m-radius capsule up to 1.65 m must be free of solid geometry, so the NPC has
            // standing room.
            if (Physics.CheckCapsule(bottom, top, 0.28f, _solidMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            _candidatePath.Clear();
            if (!Pathfinding.instance.GetPath(transform.position, approach, _candidatePath, m_pathAgentType, requireExactStart: true, requireExactEnd: true, rangeCheckStart: true) ||
                _candidatePath.Count == 0)
            {
                return false;
            }
            // Every waypoint must lie within the radius plus a small tolerance of the home centre
            // horizontally. For example, with a radius of 10 m, a waypoint 10.5 m out fails unless
            // the tolerance is at least 0.5 m.
            float allowed = radius + TerritoryPathEpsilon;
            float allowedSquared = allowed * allowed;
            Vector3 previous = transform.position;
            for (int index = 0; index < _candidatePath.Count; index++)
            {
                Vector3 waypoint = _candidatePath[index];
                Vector3 waypointOffset = waypoint - home;
                float waypointSquared = waypointOffset.x * waypointOffset.x + waypointOffset.z * waypointOffset.z;
                if (waypointSquared > allowedSquared)
                {
                    return false;
                }
                pathLength += Vector3.Distance(previous, waypoint);
                previous = waypoint;
            }
            // The last leg from the final waypoint to the approach is added, so the length covers
            // the whole route.
            pathLength += Vector3.Distance(previous, approach);
            return true;
        }

        /// <summary>
        /// Random sampling with up to `DestinationAttempts` tries. Every rejected sample uses up
        /// one attempt, and the first sample passing all checks is returned.
        /// </summary>
        private bool TryChooseWanderDestination(out Vector3 destination)
        {
            destination = Vector3.zero;
            if (_npc == null || Pathfinding.instance == null || ZoneSystem.instance == null)
            {
                return false;
            }
            EnsureSolidMask();
            Vector3 home = _npc.HomePosition;
            // The home radius is clamped to 2 to 50 m, with the default used for non-finite
            // values, before it sizes the sampling ring.
            float radius = NpcPersistence.ClampFinite(_npc.HomeRadius, 2f, 50f, NpcPersistence.DefaultHomeRadius);

            for (int attempt = 0; attempt < DestinationAttempts; attempt++)
            {
                Vector2 ring = UnityEngine.Random.insideUnitCircle;
                // Samples within 0.2 of the unit circle's centre are discarded, so normalizing
                // does not amplify a near-zero vector.
                if (ring.sqrMagnitude < 0.04f)
                {
                    continue;
                }

                ring.Normalize();
                // The direction is normalized and rescaled, so the distance is uniform between the
                // bounds. With a radius of 10 the range is 1.5 to 9 m. With a radius of 2 it is
                // 0.8 to 1.8 m.
                ring *= UnityEngine.Random.Range(Mathf.Min(1.5f, radius * 0.4f), radius * 0.9f);
                Vector3 candidate = home + new Vector3(ring.x, 0f, ring.y);
                // The ray starts 0.9 m above home height and reaches 3.5 m down, so the floor is
                // searched between home.y + 0.9 and home.y − 2.6. The next check narrows this to
                // within 2.25 m of home height.
                Vector3 rayOrigin = new Vector3(candidate.x, home.y + 0.9f, candidate.z);
                if (!Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit solidGround, 3.5f, _solidMask, QueryTriggerInteraction.Ignore) ||
                    solidGround.collider == null ||
                    solidGround.collider.attachedRigidbody != null ||
                    Vector3.Dot(solidGround.normal, Vector3.up) < BedArrivalDistance)
                {
                    continue;
                }
                candidate.y = solidGround.point.y;
                if (Mathf.Abs(candidate.y - home.y) > 2.25f || Utils.DistanceXZ(candidate, home) > radius)
                {
                    continue;
                }

                float water = Floating.GetLiquidLevel(candidate, 1f, LiquidType.All);
                if (water > candidate.y + 0.25f)
                {
                    continue;
                }
                Vector3 bottom = candidate + Vector3.up * SeatArrivalDistance;
                Vector3 top = candidate + Vector3.up * 1.65f;
                if (Physics.CheckCapsule(bottom, top, 0.28f, _solidMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                _candidatePath.Clear();
                if (!Pathfinding.instance.GetPath(transform.position, candidate, _candidatePath, m_pathAgentType, requireExactStart: true, requireExactEnd: true, rangeCheckStart: true) ||
                    _candidatePath.Count == 0)
                {
                    continue;
                }

                // Same territory rule as the eating validator, except the path length is not
                // needed here.
                float allowed = radius + TerritoryPathEpsilon;
                float allowedSquared = allowed * allowed;
                bool outsideTerritory = false;
                for (int index = 0; index < _candidatePath.Count; index++)
                {
                    Vector3 waypointOffset = _candidatePath[index] - home;
                    float waypointSquared = waypointOffset.x * waypointOffset.x + waypointOffset.z * waypointOffset.z;
                    if (waypointSquared > allowedSquared)
                    {
                        outsideTerritory = true;
                        break;
                    }
                }
                if (outsideTerritory)
                {
                    continue;
                }

                destination = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The lease token, target and day are copied into locals first, so the reservation can
        /// still be released while the fields are reset.
        /// </summary>
        private void CancelEatingActivity(bool releaseReservation)
        {
            // The hand prop is cleared only when the NPC is actually in the eating state.
            if (_state == ResidentState.Eating && _npc != null)
            {
                _npc.ShowHandProp(0, 0f);
            }
            NpcEatingSource source = _foodTarget == null ? null : _foodTarget.Source;
            int expectedItemHash = _foodTarget == null ? 0 : _foodTarget.ItemHash;
            long token = _foodLeaseToken;
            string npcId = _npc == null ? string.Empty : _npc.UniqueId;
            int day = _foodDay;
            // The pending request is forgotten whatever `releaseReservation` is. Only the
            // reservation release depends on it and on having a non-zero token and an NPC id.
            NpcEatingProtocol.ForgetRequest(token);
            if (releaseReservation && source != null && token != 0L && !string.IsNullOrEmpty(npcId))
            {
                NpcEatingProtocol.ReleaseReservation(source, token, npcId, day, expectedItemHash);
            }
            _foodTarget = null;
            _foodLeaseToken = 0L;
            // -1 marks that no food day is recorded.
            _foodDay = -1;
        }

        /// <summary>
        /// Ends rest and drink timers, restores the NPC's position and physics if seated, updates
        /// the persisted seat animation, optionally releases the chair lease, then clears every
        /// seat field. The chair and token are captured first for the release step.
        /// </summary>
        private void CancelSeatingActivity(bool releaseReservation)
        {
            EndRoutineRest();
            _routineRest = false;
            if (_isSeated && _npc != null)
            {
                _npc.ShowHandProp(0, 0f);
            }
            _seatedDrinkUntil = 0f;
            CancelSeatChange();
            _professionSeatDuty = false;
            Chair chair = _seatTarget == null ? null : _seatTarget.Chair;
            long token = _seatLeaseToken;
            string npcId = _npc == null ? string.Empty : _npc.UniqueId;
            NpcSeatingProtocol.Forget(token);

            if (_isSeated)
            {
                // Leaving a bath seat starts the bath cooldown from the current time.
                if (NpcWorkTerritory.IsBathSeat(chair))
                {
                    _nextBathTime = Time.time + NpcBathPolicy.CooldownSeconds;
                    RoleplayNPCPlugin.DebugLog($"[Bath t={Time.time:F1}] {_npc.DisplayName} leaving tub; exit={_seatTarget.ApproachPoint}; cooldown=300s");
                }
                _bathUntil = 0f;
                ClearSynchronizedPoseAnimation(_seatAnimation);
                Vector3 exit = _seatTarget == null ? transform.position : _seatTarget.ApproachPoint;
                bool bathExitPending = _npc != null && _npc.View != null && _npc.View.IsValid() && _npc.View.GetZDO().GetBool(BathExitPending, false);
                // With a bath exit pending, the saved bath exit decides the position. Otherwise
                // the saved pose exit does. When the relevant lookup fails, the NPC stays where it
                // currently is.
                bool atBathExit = !bathExitPending || TrySavedBathExit(out exit);
                if (!atBathExit)
                {
                    exit = transform.position;
                }
                bool atSavedPoseExit = bathExitPending || TrySavedPoseExit(out exit);
                if (!atSavedPoseExit)
                {
                    exit = transform.position;
                }

                // Move the rigidbody directly before restoring physics.
                if (_seatBody != null)
                {
                    // The body is made kinematic and gravity-free before it is moved, so the
                    // teleport is not resolved as a physics push. `SyncTransforms` then applies
                    // the new position before physics is restored.
                    _seatBody.useGravity = false;
                    _seatBody.isKinematic = true;
                    _seatBody.position = exit;
                    transform.position = exit;
                }
                else
                {
                    transform.position = exit;
                }
                Physics.SyncTransforms();

                if (_seatBody != null)
                {
                    // The body's original kinematic and gravity settings are restored. Velocities
                    // are zeroed only for non-kinematic bodies, so the NPC does not keep motion
                    // from before the teleport.
                    _seatBody.isKinematic = _seatBodyWasKinematic;
                    if (!_seatBody.isKinematic)
                    {
                        _seatBody.linearVelocity = Vector3.zero;
                        _seatBody.angularVelocity = Vector3.zero;
                    }
                    _seatBody.useGravity = _seatBodyUsedGravity;
                }
                // Collisions between the NPC and the chair are re-enabled only after the move, so
                // standing up inside the chair's colliders does not push the NPC.
                SetSeatCollisionIgnored(false);

                // Without a pending bath exit, a successful pose exit is written to the network
                // object's position when this instance owns it. A failed one starts a hold that
                // keeps trying to recover.
                if (!bathExitPending)
                {
                    if (atSavedPoseExit)
                    {
                        if (OwnsPoseExit())
                        {
                            _npc.View.GetZDO().SetPosition(exit);
                        }
                        ClearPoseExitRecovery();
                    }
                    else
                    {
                        BeginPoseExitHold();
                    }
                }

                // A stale bath destination must not drag the persisted position back into water.
                if (bathExitPending && atBathExit)
                {
                    _npc.View.GetZDO().SetPosition(exit);
                    ClearBathExit();
                }
                else if (bathExitPending)
                {
                    BeginBathExitHold();
                }
            }
            ZDO zdo = _npc == null || _npc.View == null || !_npc.View.IsValid() ? null : _npc.View.GetZDO();
            // Only the owner updates the persisted seat animation. While seated, it is cleared
            // unless it is still needed as a recovery pose.
            if (zdo != null && OwnsPoseExit())
            {
                if (_isSeated)
                {
                    if (!KeepsRecoveryPose(_seatAnimation))
                    {
                        zdo.Set(SeatAnimationKey, string.Empty);
                    }
                }
                else
                {
                    ClearPersistedSeatAnimation();
                }
            }
            if (releaseReservation && chair != null && token != 0L && !string.IsNullOrEmpty(npcId))
            {
                NpcSeatingProtocol.Release(chair, token, npcId);
            }

            // Fields are reset after the release, and `_isSeated` becomes false before collision
            // state is recomputed.
            _seatTarget = null;
            _seatLeaseToken = 0L;
            _isSeated = false;
            _sitTimer = 0f;
            _seatBody = null;
            _seatBodyWasKinematic = false;
            _npcSeatColliders = null;
            _chairSeatColliders = null;
            _seatAnimation = null;
            UpdateSeatedCharacterCollisions();
        }


        /// <summary>
        /// Mirrors the seating teardown for beds. Bed and token are captured first, the pose exit
        /// is restored and persisted, the bed animation is kept only as a recovery pose, and the
        /// lease is optionally released. Harlot service state is cleared only when
        /// `clearHarlotService` is true.
        /// </summary>
        private void CancelSleepingActivity(bool releaseReservation, bool clearHarlotService = true)
        {
            Bed bed = _bedTarget == null ? null : _bedTarget.Bed;
            long token = _bedLeaseToken;
            string npcId = _npc == null ? string.Empty : _npc.UniqueId;
            NpcBedProtocol.Forget(token);

            if (_isSleeping)
            {
                ClearSynchronizedPoseAnimation(BedAnimation);
                SetSleepCollisionIgnored(false);
                bool atSleepExit = TrySavedPoseExit(out Vector3 exit);
                if (!atSleepExit)
                {
                    exit = transform.position;
                }
                // The body is moved only when a bed target exists. Physics flags are restored
                // either way, with the same kinematic-first order used for seats.
                if (_sleepBody != null)
                {
                    _sleepBody.useGravity = false;
                    _sleepBody.isKinematic = true;
                    if (_bedTarget != null)
                    {
                        _sleepBody.position = exit;
                        transform.position = exit;
                    }
                    Physics.SyncTransforms();
                    _sleepBody.isKinematic = _sleepBodyWasKinematic;
                    if (!_sleepBody.isKinematic)
                    {
                        _sleepBody.linearVelocity = Vector3.zero;
                        _sleepBody.angularVelocity = Vector3.zero;
                    }
                    _sleepBody.useGravity = _sleepBodyUsedGravity;
                }
                // A successful exit is written to the network object when owned. Otherwise a
                // pose-exit hold is started.
                if (atSleepExit)
                {
                    if (OwnsPoseExit())
                    {
                        _npc.View.GetZDO().SetPosition(exit);
                    }
                    ClearPoseExitRecovery();
                }
                else
                {
                    BeginPoseExitHold();
                }
            }

            // Keep the bed pose persisted only while it is needed for recovery; otherwise clear it.
            PersistActivityAnimation(KeepsRecoveryPose(BedAnimation) ? BedAnimation : string.Empty);

            if (releaseReservation && bed != null && token != 0L && !string.IsNullOrEmpty(npcId))
            {
                NpcBedProtocol.Release(bed, token, npcId);
            }

            _bedTarget = null;
            _bedLeaseToken = 0L;
            _isSleeping = false;
            _sleepBody = null;
            _sleepBodyWasKinematic = false;
            _npcSleepColliders = null;
            _bedSleepColliders = null;
            // The activity animation is cleared only if it is the bed one, so an unrelated
            // activity animation survives.
            if (_activityAnimation == BedAnimation)
            {
                _activityAnimation = null;
            }
            if (clearHarlotService && _harlotService)
            {
                // An unfinished visit notifies the peer with a cancellation message before all
                // service fields are reset.
                if (!_harlotServiceCompleted)
                {
                    NpcProfessionProtocol.CancelHarlotService(_harlotServicePeer, "The visit could not be completed.");
                }
                _harlotService = false;
                _harlotServiceCompleted = false;
                _harlotServicePeer = 0L;
                _harlotServicePlayer = ZDOID.None;
                _harlotServiceTimer = 0f;
                _harlotArrivalDwell = 0f;
            }
        }

        /// <summary>
        /// Sets the ignore flag for every pair of NPC collider and bed collider. Nothing happens
        /// unless both arrays are set, null entries are skipped, and a collider shared by both
        /// arrays is never paired with itself.
        /// </summary>
        private void SetSleepCollisionIgnored(bool ignored)
        {
            if (_npcSleepColliders == null || _bedSleepColliders == null)
            {
                return;
            }
            for (int npcIndex = 0; npcIndex < _npcSleepColliders.Length; npcIndex++)
            {
                Collider npcCollider = _npcSleepColliders[npcIndex];
                if (npcCollider == null)
                {
                    continue;
                }
                for (int bedIndex = 0; bedIndex < _bedSleepColliders.Length; bedIndex++)
                {
                    Collider bedCollider = _bedSleepColliders[bedIndex];
                    if (bedCollider != null && bedCollider != npcCollider)
                    {
                        Physics.IgnoreCollision(npcCollider, bedCollider, ignored);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the persisted activity animation unless it is still kept as a recovery pose,
        /// stopping the synchronized pose and emote first.
        /// </summary>
        private void ClearPersistedActivityAnimation()
        {
            // Only the instance that owns the pose exit may change the persisted value.
            if (!OwnsPoseExit())
            {
                return;
            }
            ZDO zdo = _npc.View.GetZDO();
            if (zdo == null)
            {
                return;
            }
            string stored = zdo.GetString(ActivityAnimationKey, string.Empty);
            if (string.IsNullOrEmpty(stored))
            {
                return;
            }
            // A stored animation still needed as a recovery pose is left untouched, including its
            // synchronized pose.
            if (KeepsRecoveryPose(stored))
            {
                return;
            }
            ClearSynchronizedPoseAnimation(stored);
            ZSyncAnimation zAnim = m_character == null ? null : m_character.GetZAnim();
            if (zAnim != null)
            {
                zAnim.SetTrigger("emote_stop");
            }
            zdo.Set(ActivityAnimationKey, string.Empty);
        }
        /// <summary>
        /// Like the activity-animation clear, but for the seat key. It sends no emote stop. An
        /// empty stored value triggers a repair of a detached pose instead of returning silently.
        /// </summary>
        private void ClearPersistedSeatAnimation()
        {
            if (!OwnsPoseExit())
            {
                return;
            }
            ZDO zdo = _npc.View.GetZDO();
            if (zdo == null)
            {
                return;
            }
            string stored = zdo.GetString(SeatAnimationKey, string.Empty);
            if (string.IsNullOrEmpty(stored))
            {
                RepairDetachedPoseAnimation();
                return;
            }
            if (KeepsRecoveryPose(stored))
            {
                return;
            }
            ClearSynchronizedPoseAnimation(stored);
            zdo.Set(SeatAnimationKey, string.Empty);
        }

        /// <summary>
        /// The chair counterpart of `SetSleepCollisionIgnored`, with the same both-arrays
        /// precondition and the same self-pair exclusion.
        /// </summary>
        private void SetSeatCollisionIgnored(bool ignored)
        {
            if (_npcSeatColliders == null || _chairSeatColliders == null)
            {
                return;
            }
            for (int npcIndex = 0; npcIndex < _npcSeatColliders.Length; npcIndex++)
            {
                Collider npcCollider = _npcSeatColliders[npcIndex];
                if (npcCollider == null)
                {
                    continue;
                }
                for (int chairIndex = 0; chairIndex < _chairSeatColliders.Length; chairIndex++)
                {
                    Collider chairCollider = _chairSeatColliders[chairIndex];
                    if (chairCollider != null && chairCollider != npcCollider)
                    {
                        Physics.IgnoreCollision(npcCollider, chairCollider, ignored);
                    }
                }
            }
        }
    }
}
