/*
 * Makes the ZInput mouse delta, stick and gyro queries return zero under the same MasksNativeInput
 * rule as the button and axis patches, so camera and movement see no motion.
 */
using System.Collections.Generic;
using System.Reflection;

namespace RoleplayNPCs
{
    [HarmonyLib.HarmonyPatch]
    internal static class NpcModalVectorInputPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = { "GetMouseDelta", "GetJoyLeftStick", "GetJoyRightStick", "GetGyro" };
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                yield return HarmonyLib.AccessTools.Method(typeof(ZInput), name);
            }
        }

        private static bool Prefix(ref UnityEngine.Vector2 __result)
        {
            if (!NpcModalInput.MasksNativeInput) return true;
            __result = UnityEngine.Vector2.zero;
            return false;
        }
    }
}
