/*
 * Picks what an NPC says about wind: nothing for invalid or negative readings, a refusal when the
 * wind is unsafe, and a waiting line while recovering until the wind is calm.
 */
namespace RoleplayNPCs
{
    /// <summary>Pure reason and recovery policy for never-negative fishing wind evidence.</summary>
    internal static class NpcFishingWeatherPolicy
    {
        internal static string Line(float wind, bool recovering)
        {
            if (float.IsNaN(wind) || float.IsInfinity(wind) || wind < 0f) return null;
            if (NpcFishingPolicy.UnsafeWind(wind)) return "The wind is too strong for fishing. I'll check what needs doing here.";
            if (recovering && !NpcFishingPolicy.CalmWind(wind)) return "I'll cast again once the wind settles. There's other work to do meanwhile.";
            return null;
        }
    }
}
