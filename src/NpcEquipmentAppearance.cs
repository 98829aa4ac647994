/*
 * After Humanoid sets up visible equipment, reapplies a RoleplayNpc's appearance, but only when
 * the equipment passed in is that NPC's own VisEquipment.
 */
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>Maintain appearance after framework-authored equipment changes.</summary>
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class NpcEquipmentAppearance
    {
        private static void Postfix(Humanoid __instance, VisEquipment __0)
        {
            RoleplayNpc npc = __instance.GetComponent<RoleplayNpc>();
            if (npc == null || __0 == null || __0 != npc.GetComponent<VisEquipment>()) return;
            npc.ApplyAppearance();
        }
    }
}
