/*
 * Harmony patches route store purchases through the profession protocol and replace hover text for
 * roleplay NPCs. They also refuse selling to profession traders.
 */
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs;

[HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
internal static class NpcProfessionBuyPatch
{
  [HarmonyPrefix]
  private static bool Prefix(StoreGui __instance) => !NpcProfessionProtocol.TryHandlePurchase(__instance);
}

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
internal static class NpcProfessionHoverPatch
{
  [HarmonyPostfix]
  private static void Postfix(Character __instance, ref string __result)
  {
    RoleplayNpc npc = __instance == null ? null : __instance.GetComponent<RoleplayNpc>();
    if (npc == null) return;
    NpcWardrobeInteraction wardrobe = npc.GetComponent<NpcWardrobeInteraction>();
    // The wardrobe's hover text takes priority; otherwise only the NPC's display name is shown.
    __result = wardrobe == null ? npc.DisplayName : wardrobe.GetHoverText();
  }
}

[HarmonyPatch(typeof(StoreGui), "SellItem")]
internal static class NpcProfessionSellPatch
{
  [HarmonyPrefix]
  private static bool Prefix(StoreGui __instance)
  {
    // Stores that do not belong to a profession trader fall through to the normal sell logic.
    if (__instance == null || !NpcProfessionProtocol.IsProfessionTrader(NpcProfessionProtocol.GetStoreTrader(__instance))) return true;
    NpcProfessionProtocol.ShowMessage("This trader is not buying items.");
    return false;
  }
}
