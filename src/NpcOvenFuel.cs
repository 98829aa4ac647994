/*
 * Decides whether a wood-fuelled oven the NPCs may use should be topped up.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcOvenFuel
    {
        internal static bool NeedsFuel(CookingStation oven)
        {
            if (oven == null || !oven.m_useFuel || oven.m_fuelItem == null || oven.m_fuelItem.gameObject.name != "Wood" || !NpcFuelTarget.CanAccess(oven) || NpcFuelSupply.IsProtected(oven.transform.position)) return false;
            float fuel = oven.GetComponentInParent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // Fuel is read from the ZDO; with a max of 10, any level from 0 to 5 qualifies, while
            // with a max of 1 only 0 does.
            return fuel >= 0f && fuel <= oven.m_maxFuel * .5f && fuel + 1f <= oven.m_maxFuel;
        }
    }
}
