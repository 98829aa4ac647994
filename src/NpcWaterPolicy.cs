/*
 * Flags a rescue once elapsed reaches 90 or stalled reaches 25.
 */
namespace RoleplayNPCs
{
    internal static class NpcWaterPolicy
    {
        internal static bool NeedsRescue(float elapsed, float stalled)
        {
            return elapsed >= 90f || stalled >= 25f;
        }
    }
}
