/*
 * Writes diagnostic report lines about the scene around a previously saved dry-route failure
 * point, without changing any state. Append casts downward rays at the point itself, at a deeper
 * depth, and at four points 0.2m away along the world axes. Each Probe lists up to three of the
 * nearest hits that are not the resident itself, with layer, route-mask membership, height offset,
 * normal and the floor check. It also flags a ray whose result buffer filled up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Object = UnityEngine.Object;

namespace RoleplayNPCs
{
    // Live observation beside a finite diagnosis. It deliberately does not clear NPC
    // state or approve movement: the saved point is stale after an administrator, AI
    // timer, water volume or nearby building may have changed the scene.
    internal static class NpcDryRouteInspection
    {
        internal static void Append(List<string> lines, UnityEngine.Vector3 failed,
            UnityEngine.Vector3 current, Character self)
        {
            lines.Add("[DRY GEOMETRY] Current scene at saved failure=" + Position(failed) +
                "; resident now=" + Position(current) + "; observational rays only; not movement approval.");
            // One 32-slot buffer is shared by all six probes; each Probe clears it before reuse.
            UnityEngine.RaycastHit[] hits = new UnityEngine.RaycastHit[32];
            Probe(lines, "center", failed, 1.2f, self, hits);
            // The ray starts 0.6m above the point, so depth 1.2 reaches 0.6m below it and depth
            // 6.6 reaches 6m below.
            Probe(lines, "center deeper", failed, 6.6f, self, hits);
            Probe(lines, "east 0.2m", failed + UnityEngine.Vector3.right * 0.2f, 1.2f, self, hits);
            Probe(lines, "west 0.2m", failed + UnityEngine.Vector3.right * -0.2f, 1.2f, self, hits);
            Probe(lines, "north 0.2m", failed + UnityEngine.Vector3.forward * 0.2f, 1.2f, self, hits);
            Probe(lines, "south 0.2m", failed + UnityEngine.Vector3.forward * -0.2f, 1.2f, self, hits);
        }

        private static void Probe(List<string> lines, string label, UnityEngine.Vector3 point,
            float depth, Character self, UnityEngine.RaycastHit[] hits)
        {
            Array.Clear(hits, 0, hits.Length);
            int count = UnityEngine.Physics.RaycastNonAlloc(point + UnityEngine.Vector3.up * 0.6f,
                UnityEngine.Vector3.down, hits, depth, ~0, UnityEngine.QueryTriggerInteraction.Ignore);
            // The whole buffer is sorted, including the cleared slots; those have no collider and
            // are skipped by the check below.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            int shown = 0;
            // This mask is only reported on each hit; the ray itself uses all layers and ignores
            // triggers.
            int mask = UnityEngine.LayerMask.GetMask("Default", "static_solid",
                "Default_small", "piece", "terrain", "vehicle");
            foreach (UnityEngine.RaycastHit hit in hits)
            {
                UnityEngine.Collider collider = hit.collider;
                if (collider == null || (self != null && collider.GetComponentInParent<Character>() == self)) continue;
                Piece piece = collider.GetComponentInParent<Piece>();
                int layer = collider.gameObject.layer;
                lines.Add("[DRY GEOMETRY] " + label + "; collider=" + collider.name +
                    "; piece=" + (piece == null ? "none" : piece.name) +
                    "; layer=" + layer + "/" + UnityEngine.LayerMask.LayerToName(layer) +
                    "; inRouteMask=" + ((mask & (1 << layer)) != 0) +
                    "; hit=" + Position(hit.point) +
                    "; heightDelta=" + Number(hit.point.y - point.y) +
                    "; normalY=" + Number(hit.normal.y) +
                    "; stationaryFloor=" + NpcSafePlacement.IsFloor(collider));
                // At most three hits are written per label.
                if (++shown == 3) break;
            }
            if (shown == 0)
                lines.Add("[DRY GEOMETRY] " + label + "; no non-self solid hit; depth=" + Number(depth));
            // A full buffer means further hits were dropped, so the true nearest surface may be
            // missing from the list.
            if (count == hits.Length)
                lines.Add("[DRY GEOMETRY] " + label + "; query saturated at 32 hits; nearest hit is not guaranteed.");
        }

        /// <summary>
        /// Same three-decimal invariant formatting as NpcDryRoute, so positions in both reports
        /// compare directly.
        /// </summary>
        private static string Number(float value)
        {
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        private static string Position(UnityEngine.Vector3 point)
        {
            return "(" + Number(point.x) + "," + Number(point.y) + "," + Number(point.z) + ")";
        }
    }
}
