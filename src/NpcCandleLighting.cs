using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    // Lightweight support for relighting candle fires that can be turned off.
    internal static class NpcCandleLighting
    {
        /// <summary>
        /// This is null if the method is not found, which makes NeedsLighting false for every fire.
        /// </summary>
        private static readonly MethodInfo Toggle = AccessTools.Method(typeof(Fireplace), "RPC_ToggleOn");

        internal static bool NeedsLighting(Fireplace fire)
        {
            if (fire == null || !fire.m_canTurnOff || Toggle == null || !NpcFuelTarget.CanAccess(fire)) {
                return false;
            }

            Piece piece = fire.GetComponentInParent<Piece>();
            if (piece == null || string.IsNullOrEmpty(piece.m_name)
                || !piece.m_name.StartsWith("$piece_candle", System.StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            ZDO zdo = fire.GetComponentInParent<ZNetView>().GetZDO();
            // Missing keys default to state 1 and fuel 0, and both defaults fail this test.
            return zdo.GetInt(ZDOVars.s_state, 1) == 2
                   && zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f;
        }

        // Claim the fire's ZDO, then invoke the game's own toggle RPC.
        internal static bool Light(Fireplace fire)
        {
            if (!NeedsLighting(fire)) {
                return false;
            }

            fire.GetComponentInParent<ZNetView>().GetZDO().SetOwner(ZNet.GetUID());
            if (!NeedsLighting(fire)) {
                return false; // Another owner changed the state during the claim.
            }

            Toggle.Invoke(fire, new object[] { ZNet.GetUID() });
            // Success means the state reads 1 immediately after the invoke.
            return fire.GetComponentInParent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 1) == 1;
        }
    }
}
