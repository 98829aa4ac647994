using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Rejects a player's attempt to lie down in a bed that a loaded resident
    /// occupies, before the player attaches. Other attach modes are left
    /// untouched.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AttachStart")]
    internal static class NpcPlayerBedOccupancy
    {
        static bool Prefix(Player __instance, Transform attachPoint, bool isBed)
        {
            if (!isBed || attachPoint == null) return true;
            foreach (RoleplayNpc npc in RoleplayNpc.GetLoadedSnapshot())
            {
                if (npc == null) continue;
                var ai = npc.GetComponent<RoleplayNpcAI>();
                if (ai == null || !ai.OccupiesBedPoint(attachPoint.position)) continue;
                __instance.Message(MessageHud.MessageType.Center,
                    NpcDialogue.Localize("This bed is occupied by a resident."));
                return false;
            }
            return true;
        }
    }
}
