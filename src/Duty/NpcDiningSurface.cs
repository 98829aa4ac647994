using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcDiningSurface
    {
        // Reject stairs/terraces/ramps exposed by thin furniture whose own collider has
        // no useful thickness. A separately proven support 0.25-1.35m below the cover is
        // still a desktop and can hold a plate.
        internal static bool RaisedDesktop(Piece piece, RaycastHit top, Chair chair, out string reason)
        {
            reason = "dining surface has no proven nearby walking floor";
            if (piece == null || chair == null || chair.m_attachPoint == null || top.collider == null)
                return false;
            ZNetView seatView = chair.GetComponentInParent<ZNetView>();
            RaycastHit floor;
            if (!NpcSafePlacement.TryTransitSupport(chair.m_attachPoint.position, 0.3f, 2f,
                null, collider => seatView != null && collider.GetComponentInParent<ZNetView>() == seatView,
                out floor, out reason)) return false;
            float above = top.point.y - floor.point.y;
            reason = "surface is a walking floor or covering, not a raised desktop; above floor=" +
                above.ToString("F2") + "m";
            if (floor.collider.GetComponentInParent<Piece>() == piece ||
                above < 0.25f || above > 1.35f) return false;
            reason = "raised desktop with separate walking support";
            return true;
        }
    }
}
