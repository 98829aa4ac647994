// Stand-in for the host (HarmonyX): Harmony.UnpatchSelf, a HarmonyX member that Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Lib.Harmony's UnpatchAll(id) removes only the patches of that id, as HarmonyX's UnpatchSelf does.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
