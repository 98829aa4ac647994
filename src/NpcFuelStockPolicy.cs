/*
 * Chooses a low-fuel warning when wood or resin is under 5, naming whichever is short. Work uses
 * workplace wording and other cases use home wording. Returns null when both are at 5 or more.
 */
namespace RoleplayNPCs
{
    internal static class NpcFuelStockPolicy
    {
        internal static string Warning(int wood, int resin, bool work)
        {
            if (wood >= 5 && resin >= 5) return null;
            if (work) return wood >= 5 ? (resin >= 5 ? null : "There is little resin left here. Could someone bring more?")
                : (resin >= 5 ? "There is little firewood left here. Could someone bring more?" : "There is little wood or resin left here. Could someone bring more?");
            return wood >= 5 ? (resin >= 5 ? null : "We're running low on resin at home. Could someone bring more?")
                : (resin >= 5 ? "We're running low on wood at home. Could someone bring more?" : "We're running low on wood and resin at home. Could someone bring more?");
        }
    }
}
