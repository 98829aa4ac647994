/*
 * Decides whether a chair's seat point is already taken by another loaded resident. IsOccupied
 * asks each resident's AI for its seat space and tests it against the chair's attach point with
 * Overlaps.
 */
using UnityEngine;

namespace RoleplayNPCs;

internal static class NpcSeatOccupancy
{
    internal static bool Overlaps(Vector3 left, Vector3 right)
    {
        Vector3 delta = left - right;
        // A point overlaps when it is within 1.5 units vertically and under 0.6 units horizontally
        // (0.36 is 0.6 squared). For example, a delta of (0.5, 1.0, 0.3) gives 0.25 + 0.09 = 0.34,
        // which overlaps.
        return Mathf.Abs(delta.y) < 1.5f && (delta.x * delta.x + delta.z * delta.z) < 0.36f;
    }

    internal static bool IsOccupied(Chair chair, string requester, bool includeApproaches = true)
    {
        if (chair == null || chair.m_attachPoint == null)
        {
            // A null layout is an error boundary, not an available seat.
            return true;
        }
        Vector3 attach = chair.m_attachPoint.position;
        foreach (RoleplayNpc resident in RoleplayNpc.GetLoadedSnapshot())
        {
            // The requester is skipped so a resident never blocks its own seat.
            if (resident == null || resident.UniqueId == requester)
            {
                continue;
            }
            RoleplayNpcAI ai = resident.GetComponent<RoleplayNpcAI>();
            if (ai != null && ai.TryGetSeatSpace(out Vector3 seatPoint, includeApproaches) &&
                Overlaps(attach, seatPoint))
            {
                return true;
            }
        }
        return false;
    }
}
