/*
 * Plain data holders: a food source of some kind with stand, feast or placed-food fields, and an
 * eating target pairing it with item hash, positions, path length and eating duration.
 */
namespace RoleplayNPCs
{
    internal sealed class NpcEatingSource
    {
        internal NpcEatingSourceKind Kind;
        internal ItemStand Stand;
        internal Feast Feast;
        internal ItemDrop PlacedFood;
    }

    internal sealed class NpcEatingTarget
    {
        internal NpcEatingSource Source;
        internal int ItemHash;
        internal UnityEngine.Vector3 SourcePosition;
        internal UnityEngine.Vector3 ApproachPoint;
        internal float PathLength;
        internal float EatAnimationSeconds;
    }
}
