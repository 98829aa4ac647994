using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcWalkingSupportSlope
    {
        /// <summary>Whether this confirmed support is a standard native frame-and-pole wood stair.</summary>
        internal static bool IsNativeWoodStair(RaycastHit support)
        {
            Piece piece = support.collider == null ? null : support.collider.GetComponentInParent<Piece>();
            return piece != null && (piece.name == "wood_stair" || piece.name == "wood_stair(Clone)");
        }
        internal static bool Allows(RaycastHit support)
        {
            // Native wood stairs accept a slightly steeper normal than other supports.
            return support.collider != null && NpcSafePlacement.IsFloor(support.collider) &&
                !float.IsNaN(support.normal.y) && !float.IsInfinity(support.normal.y) &&
                support.normal.y >= (IsNativeWoodStair(support) ? 0.44f : 0.5f) &&
                support.normal.y < 0.9f;
        }
    }
}
