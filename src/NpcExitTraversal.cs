/*
 * Decides whether a posed NPC can step from its attachment point to an exit point. It asks an
 * INpcExitTraversalWorld for floor samples and body sweeps, which keeps these rules apart from
 * physics queries. The route is first bounded, then its floor is sampled every quarter unit. Three
 * clearance routes are then tried in turn: a level sweep, a sweep lifted to the highest floor
 * found, and, for beds only, a path that leaves at attachment height and then descends. The reason
 * out-parameter carries the last failure or readiness text.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>World-level evidence required before a pose is allowed to unregister from RoleplayNpcAI.</summary>
    internal interface INpcExitTraversalWorld
    {
        bool TryFloor(Vector3 requested, bool destination, out Vector3 floor, out string reason);
        bool HasBodyClearance(Vector3 start, Vector3 exit, out string reason);
    }

    /// <summary>Owns the capability decision independently of Unity queries.</summary>
    internal sealed class NpcExitTraversal
    {
        private readonly INpcExitTraversalWorld _world;
        internal NpcExitTraversal(INpcExitTraversalWorld world) { _world = world; }

        internal bool TryValidate(Vector3 attachment, Vector3 exit, out string reason) { return TryValidateCore(attachment, exit, false, out reason); }
        internal bool TryValidateBed(Vector3 attachment, Vector3 exit, out string reason) { return TryValidateCore(attachment, exit, true, out reason); }

        private bool TryValidateCore(Vector3 attachment, Vector3 exit, bool bed, out string reason)
        {
            // This default reason is what a caller sees when the points are not finite, more than
            // 4 apart, or more than 1.5 apart vertically.
            reason = "exit route is outside the attachment level";
            if (!Finite(attachment) || !Finite(exit) || Vector3.Distance(attachment, exit) > 4f
                || Mathf.Abs(attachment.y - exit.y) > 1.5f) return false;

            Vector3 level = attachment; level.y = exit.y;
            Vector3 delta = exit - level;
            // Example: a 1 unit horizontal route gives 4 steps and 5 samples, at 0, 0.25, 0.5,
            // 0.75 and 1. A zero-length route still takes two samples at the same point.
            int steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / 0.25f));
            Vector3 supportedStart = level;
            float bodyLevel = exit.y;
            for (int i = 0; i <= steps; i++)
            {
                Vector3 requested = level + delta * ((float)i / steps), support;
                // Only the final sample is requested as a destination floor.
                if (!_world.TryFloor(requested, i == steps, out support, out reason)) return false;
                if (!Finite(support) || Mathf.Abs(support.y - exit.y) > 0.3f)
                {
                    reason = "exit route loses support at the standing level";
                    return false;
                }
                if (i == 0) supportedStart = support;
                // bodyLevel becomes the highest supported floor, never below exit.y and at most
                // 0.3 above it.
                if (support.y > bodyLevel) bodyLevel = support.y;
            }
            if (_world.HasBodyClearance(level, exit, out reason)) return true;
            if (bodyLevel > exit.y && TryRaisedFloorBody(supportedStart, exit, bodyLevel, out reason)) return true;
            // The bed route is tried only when the attachment sits more than 0.001 above the
            // highest floor.
            if (!bed || attachment.y <= bodyLevel + 0.001f) return false;
            Vector3 raised = exit; raised.y = attachment.y;
            if (!_world.HasBodyClearance(attachment, raised, out reason)) { reason = "bed departure: " + reason; return false; }
            if (!_world.HasBodyClearance(raised, exit, out reason)) { reason = "bed descent: " + reason; return false; }
            reason = "ready via bed attachment height";
            return true;
        }

        /// <summary>
        /// Sweeps the body up from the first supported floor to bodyLevel, then across at
        /// bodyLevel, then down to the exit. Any leg shorter than 0.001 is skipped.
        /// </summary>
        private bool TryRaisedFloorBody(Vector3 supportedStart, Vector3 exit, float bodyLevel, out string reason)
        {
            Vector3 floorTransition = supportedStart;
            floorTransition.y = bodyLevel;
            Vector3 destination = exit;
            destination.y = bodyLevel;
            if (Vector3.Distance(supportedStart, floorTransition) > 0.001f
                && !_world.HasBodyClearance(supportedStart, floorTransition, out reason)) return false;
            if (!_world.HasBodyClearance(floorTransition, destination, out reason)) return false;
            return Vector3.Distance(destination, exit) <= 0.001f || _world.HasBodyClearance(destination, exit, out reason);
        }

        private static bool Finite(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsInfinity(point.x)
                && !float.IsNaN(point.y) && !float.IsInfinity(point.y)
                && !float.IsNaN(point.z) && !float.IsInfinity(point.z);
        }
    }
}
