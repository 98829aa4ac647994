/*
 * Rewrites ZDOMan's nearby-release routine so that each SetOwner(long) call in it goes through
 * AssignAutomaticOwner. That helper leaves records of the resident prefab with their current owner
 * and sets the owner on all other records.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RoleplayNPCs;

[HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
internal static class NpcAutomaticOwnershipPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo setOwner = AccessTools.Method(typeof(ZDO), "SetOwner", new[] { typeof(long) });
        MethodInfo assignAutomaticOwner = AccessTools.Method(
            typeof(NpcServerOwnership),
            nameof(NpcServerOwnership.AssignAutomaticOwner));

        foreach (CodeInstruction instruction in instructions)
        {
            // The instance call leaves the record and the owner on the stack, which matches the
            // static helper's argument list, so only the opcode and the operand change.
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) &&
                Equals(instruction.operand, setOwner))
            {
                // Route every ownership assignment through the helper, which
                // skips resident records.
                instruction.opcode = OpCodes.Call;
                instruction.operand = assignAutomaticOwner;
            }
            yield return instruction;
        }
    }
}

internal static class NpcServerOwnership
{
    /// <summary>
    /// Compared with ZDO.GetPrefab, which holds the stable hash of the prefab name.
    /// </summary>
    private static readonly int ResidentPrefab = "RP_HumanNPC".GetStableHashCode();

    internal static void AssignAutomaticOwner(ZDO record, long owner)
    {
        // Resident records keep their owner during the automatic sweep.
        if (record.GetPrefab() != ResidentPrefab)
        {
            record.SetOwner(owner);
        }
    }
}
