using HarmonyLib;

namespace RoleplayNPCs
{
    /// <summary>
    /// Registers custom network prefabs while ZNetScene is being constructed.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance)
        {
            // Runs after the vanilla Awake has filled the prefab tables, so the Player prefab can
            // be looked up for cloning.
            NpcPrefabManager.Register(__instance);
        }
    }
}
