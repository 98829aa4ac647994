/*
 * Computes a floor-probe origin from a fixture's position, lowering it by one unit when the
 * fixture's networked object is the wall-torch prefab.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Keeps wall-torch support away from the attachment face.
    /// </summary>
    internal static class NpcWallTorchApproach
    {
        /// <summary>
        /// A wall torch at height 2.5 probes from 1.5, while any other fixture keeps its height.
        /// </summary>
        internal static float ProbeHeight(float fixtureHeight, bool wallTorch)
            => fixtureHeight - (wallTorch ? 1f : 0f);

        internal static Vector3 FloorOrigin(Transform fixture)
        {
            Vector3 value = fixture.position;
            var view = fixture.GetComponentInParent<ZNetView>();
            // A missing or invalid view counts as no wall torch, so the height stays unchanged.
            bool wallTorch = view != null && view.IsValid()
                && view.GetZDO().GetPrefab() == "piece_walltorch".GetStableHashCode();
            value.y = ProbeHeight(value.y, wallTorch);
            return value;
        }
    }

}
