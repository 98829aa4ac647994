/*
 * Finds a standing spot for an NPC by casting rays down through the world and testing the NPC's
 * standing capsule. TrySupportCore is the shared core. It sorts the downward hits nearest-first,
 * skips the ignored character and any collider the caller rejects, and looks past thin flat
 * coverings. It accepts the first level, stationary floor it finds. TryFloorCore builds on it: it
 * rejects submerged points, can require an empty capsule, and probes four edge points of the
 * footprint. TryNearPlayer tries eight directions around a facing vector and checks the path to
 * each candidate; every step records a text reason for the last failure, or "ready".
 */
using System;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcSafePlacement
    {
        /// <summary>
        /// Overlap buffer shared by every HasClearance call; each slot read is nulled again, and a
        /// completely full buffer counts as a failure because further hits may have been dropped.
        /// </summary>
        private static readonly Collider[] ClearanceHits = new Collider[64];

        /// <summary>
        /// Floor means a collider with no attached rigidbody and no door, chair or bed above it. If
        /// it belongs to no Piece, it must sit under a Heightmap (terrain). If it does, the piece
        /// must be a workbench or stonecutter category, or have a WearNTear whose m_supports is
        /// set.
        /// </summary>
        internal static bool IsFloor(Collider collider)
        {
            if (collider == null || collider.attachedRigidbody != null ||
                collider.GetComponentInParent<Door>() != null || collider.GetComponentInParent<Chair>() != null || collider.GetComponentInParent<Bed>() != null)
            {
                return false;
            }

            var piece = collider.GetComponentInParent<Piece>();
            if (piece == null)
            {
                return collider.GetComponentInParent<Heightmap>() != null;
            }

            var structure = collider.GetComponentInParent<WearNTear>();
            return piece.m_category == Piece.PieceCategory.BuildingWorkbench || piece.m_category == Piece.PieceCategory.BuildingStonecutter ||
                (structure != null && structure.m_supports);
        }

        internal static bool HasClearance(Vector3 point, int mask, Character ignoredCharacter)
        {
            string ignored;
            return HasClearance(point, mask, ignoredCharacter, out ignored);
        }

        /// <summary>
        /// With no character to ignore a plain CheckCapsule is enough; otherwise overlaps are
        /// listed so the NPC's own colliders can be excluded.
        /// </summary>
        private static bool HasClearance(Vector3 point, int mask, Character ignoredCharacter, out string reason)
        {
            reason = "standing space is occupied";
            if (!NpcStandingCapsule.TryGet(ignoredCharacter, point, out var bottom, out var top, out var radius))
            {
                reason = "standing body shape is unsupported";
                return false;
            }

            if (ignoredCharacter == null)
            {
                return !Physics.CheckCapsule(bottom, top, radius, mask, QueryTriggerInteraction.Ignore);
            }

            var count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, ClearanceHits, mask, QueryTriggerInteraction.Ignore);
            // A count equal to the buffer length means results may be truncated, so free space
            // cannot be shown.
            var acceptable = count < ClearanceHits.Length;
            if (!acceptable)
            {
                reason = "standing-space query is saturated";
            }
            for (var i = 0; i < count; i++)
            {
                var collider = ClearanceHits[i];
                // Any hit whose parent Character differs from the ignored one blocks the spot; the
                // loop still runs to the end so every slot is cleared, and the reason names the
                // last blocker.
                if (collider != null && collider.GetComponentInParent<Character>() != ignoredCharacter)
                {
                    acceptable = false;
                    reason = "standing space is occupied by " + DescribeSupport(collider);
                }
                ClearanceHits[i] = null;
            }
            return acceptable;
        }

        internal static bool TrySupport(Vector3 point, float rise, float depth, Character ignoredCharacter,
            out RaycastHit support, out string reason)
        {
            return TrySupportCore(point, rise, depth, ignoredCharacter, null, out support, out reason);
        }

        private static bool TrySupportCore(Vector3 point, float rise, float depth, Character ignoredCharacter,
            Predicate<Collider> ignoredSupport, out RaycastHit support, out string reason)
        {
            support = default(RaycastHit);
            reason = "no support at the requested level";
            // The ray starts rise above the point and travels depth down; TryFloorCore passes 0.3
            // and drop + 0.3, so the search ends drop below the requested point.
            var hits = Physics.RaycastAll(point + Vector3.up * rise, Vector3.down, depth,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"), QueryTriggerInteraction.Ignore);
            // Sorting by distance puts the highest surface first, because RaycastAll gives no
            // order.
            Array.Sort(hits, delegate(RaycastHit left, RaycastHit right) { return left.distance.CompareTo(right.distance); });
            var thinFloorFound = false;
            var thinFloor = default(RaycastHit);
            foreach (var hit in hits)
            {
                if (hit.collider == null || (ignoredCharacter != null && hit.collider.GetComponentInParent<Character>() == ignoredCharacter) ||
                    ignoredSupport != null && ignoredSupport(hit.collider))
                {
                    continue;
                }
                // A thin covering is nearly flat (normal.y at least 0.9), is not floor itself and
                // is at most 0.15 tall; only the topmost one is remembered.
                if (hit.normal.y >= 0.9f && !IsFloor(hit.collider) && IsThinCovering(hit.collider))
                {
                    // A thin covering is not a foot support by itself; keep looking below it.
                    if (!thinFloorFound)
                    {
                        thinFloor = hit;
                        thinFloorFound = true;
                    }
                    reason = "thin surface has no stationary floor immediately beneath: " + DescribeSupport(hit.collider);
                    continue;
                }
                // The first hit that is not a thin covering decides the result; a steep or
                // non-floor surface fails at once, and deeper hits are never examined.
                support = hit;
                reason = "support is steep or is not stationary terrain/building: " + DescribeSupport(hit.collider);
                if (hit.normal.y < 0.9f || !IsFloor(hit.collider))
                {
                    return false;
                }
                if (thinFloorFound)
                {
                    reason = "thin surface is too far above stationary floor";
                    // Example: a covering top at y 10.12 over floor at 10.00 gives a gap of 0.12,
                    // which is accepted and lifts the point to 10.12; a gap of 0.2 is rejected.
                    if (thinFloor.point.y - hit.point.y > 0.15f)
                    {
                        return false;
                    }
                    // Stand on top of the thin covering that rests on the floor.
                    support.point = thinFloor.point;
                    // Only point and distance come from the covering; normal and collider stay
                    // those of the floor hit.
                    support.distance = thinFloor.distance;
                }
                reason = "ready";
                return true;
            }
            // Reached when there are no hits, or all were skipped or thin; the reason is whatever
            // the last skipped hit set.
            return false;
        }

        /// <summary>
        /// Same search as TrySupport, but the caller may exclude extra colliders through
        /// ignoredSupport.
        /// </summary>
        internal static bool TryTransitSupport(Vector3 point, float rise, float depth, Character ignoredCharacter,
            Predicate<Collider> ignoredSupport, out RaycastHit support, out string reason)
        {
            return TrySupportCore(point, rise, depth, ignoredCharacter, ignoredSupport, out support, out reason);
        }

        internal static bool TryFloor(Vector3 requested, float drop, out Vector3 point, bool clear = true, Character ignoredCharacter = null)
        {
            string ignored;
            return TryFloor(requested, drop, out point, clear, ignoredCharacter, out ignored);
        }

        internal static bool TryFloor(Vector3 requested, float drop, out Vector3 point, bool clear,
            Character ignoredCharacter, out string reason)
        {
            return TryFloorCore(requested, drop, out point, clear, ignoredCharacter, null, out reason);
        }

        /// <summary>
        /// Transit lookups never test capsule clearance.
        /// </summary>
        internal static bool TryTransitFloor(Vector3 requested, float drop, Character ignoredCharacter,
            Predicate<Collider> ignoredSupport, out Vector3 point, out string reason)
        {
            return TryFloorCore(requested, drop, out point, false, ignoredCharacter, ignoredSupport, out reason);
        }

        /// <summary>
        /// On an early failure point stays at requested; after support is found it holds the
        /// support point even if a later check fails.
        /// </summary>
        private static bool TryFloorCore(Vector3 requested, float drop, out Vector3 point, bool clear,
            Character ignoredCharacter, Predicate<Collider> ignoredSupport, out string reason)
        {
            point = requested;
            reason = "no support at the requested level";
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            if (!TrySupportCore(requested, 0.3f, drop + 0.3f, ignoredCharacter, ignoredSupport, out var center, out reason))
            {
                return false;
            }
            point = center.point;
            reason = "support is submerged";
            // Rejects the spot when the liquid surface is more than 0.1 above the support point.
            if (Floating.GetLiquidLevel(point, 1f, LiquidType.All) > point.y + 0.1f)
            {
                return false;
            }

            reason = "standing space is occupied";
            // Character layers are added so other characters count as occupying the space.
            if (clear && !HasClearance(point, mask | LayerMask.GetMask("character", "character_net"), ignoredCharacter, out reason))
            {
                return false;
            }

            // Require support under the whole footprint, not only under its centre.
            if (!NpcStandingCapsule.TryGet(ignoredCharacter, point, out var bottom, out var top, out var radius))
            {
                reason = "standing body shape is unsupported";
                return false;
            }
            // The footprint is centred on the capsule bottom's x and z at support height, since
            // the capsule may sit off the point horizontally.
            var localCenter = new Vector3(bottom.x, point.y, bottom.z);
            for (var i = 0; i < 4; i++)
            {
                // Probes go to +x, -x, +z and -z by one radius on world axes; each ray runs from
                // 0.2 above to 0.2 below support height, so an edge over a drop deeper than 0.2
                // fails.
                var probe = i < 2 ? Vector3.right * (i == 0 ? radius : -radius) : Vector3.forward * (i == 2 ? radius : -radius);
                string footprintReason;
                if (!TrySupportCore(localCenter + probe, 0.2f, 0.4f, ignoredCharacter, ignoredSupport, out _, out footprintReason))
                {
                    reason = "footprint: " + footprintReason;
                    return false;
                }
            }
            reason = "ready";
            return true;
        }

        private static string DescribeSupport(Collider collider)
        {
            if (collider == null)
            {
                return "none";
            }
            var piece = collider.GetComponentInParent<Piece>();
            // Pieces are described by name and category, other colliders by their own name.
            return piece == null ? collider.name : piece.name + " (" + piece.m_category + ")";
        }

        private static bool IsThinCovering(Collider collider)
        {
            // Moving bodies, furniture and characters are never treated as coverings.
            if (collider == null || collider.attachedRigidbody != null ||
                collider.GetComponentInParent<Door>() != null ||
                collider.GetComponentInParent<Chair>() != null ||
                collider.GetComponentInParent<Bed>() != null ||
                collider.GetComponentInParent<Character>() != null)
            {
                return false;
            }
            var bounds = collider.bounds;
            // A zero-height bounds is excluded, so only slabs with a real thickness of at most
            // 0.15 qualify.
            return bounds.size.y > 0f && collider.bounds.size.y <= 0.15f;
        }

        internal static bool TryNearPlayer(Vector3 origin, Vector3 forward, out Vector3 point)
        {
            string ignored;
            return TryNearPlayer(origin, forward, out point, out ignored);
        }

        /// <summary>
        /// On failure point remains origin and reason holds the last failed check.
        /// </summary>
        internal static bool TryNearPlayer(Vector3 origin, Vector3 forward, out Vector3 point, out string reason)
        {
            point = origin;
            reason = "player facing is unavailable";
            forward.y = 0f;
            // A flattened facing shorter than about 0.32 (the player looking nearly straight up or
            // down) gives no usable direction.
            if (forward.sqrMagnitude < 0.1f)
            {
                return false;
            }
            forward.Normalize();
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // Eight candidates at 45° steps starting with straight ahead, each 2 units from
            // origin.
            for (var rotation = 0; rotation < 8; rotation++)
            {
                var direction = Quaternion.AngleAxis(rotation * 45f, Vector3.up) * forward;
                if (TryFloor(origin + direction * 2f, 0.5f, out var approach, true, null, out reason))
                {
                    // The candidate must be within 0.3 of the origin's height, so floors on
                    // another storey are skipped.
                    if (Mathf.Abs(approach.y - origin.y) > 0.3f)
                    {
                        reason = "nearby floor is on another level";
                        continue;
                    }
                    // Sweeps a body-sized capsule (0.35 to 1.65 above origin, radius 0.3) 2 units
                    // toward the candidate to catch walls in between.
                    if (Physics.CapsuleCast(origin + Vector3.up * 0.35f, origin + Vector3.up * 1.65f, 0.3f, direction, 2f, mask, QueryTriggerInteraction.Ignore))
                    {
                        reason = "the approach is obstructed";
                        continue;
                    }
                    var clear = true;
                    // Steps 1 to 4 check floor at 20%, 40%, 60% and 80% of the way, without
                    // clearance, so the path has no gaps; a failing step's reason is kept.
                    for (var step = 1; step < 5; step++)
                    {
                        if (!TryFloor(Vector3.Lerp(origin, approach, step / 5f), 0.3f, out _, false, null, out reason))
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (clear)
                    {
                        point = approach;
                        reason = "ready";
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
