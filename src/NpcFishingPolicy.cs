/*
 * Wind rules for fishing: 0.65 or above, or a non-finite value, is unsafe, and calm means 0 to
 * 0.45. A recovering NPC may start only when the wind is calm.
 */
namespace RoleplayNPCs
{
    internal static class NpcFishingPolicy
    {
        internal static bool UnsafeWind(float intensity) { return float.IsNaN(intensity) || float.IsInfinity(intensity) || intensity >= 0.65f; }
        internal static bool CalmWind(float intensity) { return intensity >= 0f && intensity <= 0.45f; }
        internal static bool MayStart(float intensity, bool recoveringFromWind) { return recoveringFromWind ? CalmWind(intensity) : intensity >= 0f && !UnsafeWind(intensity); }
    }
}
