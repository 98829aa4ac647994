using System;

namespace RoleplayNPCs
{
    /// <summary>
    ///Pure traffic yielding limits used by resident collision recovery.
    /// </summary>
    internal static class NpcTrafficPolicy
    {
        internal static bool MaySidestep(float blockedSeconds) { return blockedSeconds < 2f; }

        internal static bool Blocks(float ahead, float sideways, float height, float reach)
        {
            return Math.Abs(height) < 1.4f && ahead > -0.4f && ahead < reach && Math.Abs(sideways) < 0.95f;
        }
    }
}
