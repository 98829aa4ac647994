/*
 * Ties the tavernkeeper's food talk to what is actually available. Harmony patches keep a set of
 * live cooking stations, AvailableFoods turns the stations near the resident's workplace into a
 * filter for cooked dishes, and Lines and Greetings turn a stock string into menu remarks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    ///Lets the tavernkeeper speak of food that can actually be prepared.
    /// </summary>
    internal static class NpcTavernMenu
    {
        /// <summary>
        /// Filled by the CookingStation Awake patch and emptied by the OnDestroyed patch; any
        /// destroyed stations left behind are pruned before each use.
        /// </summary>
        internal static readonly HashSet<CookingStation> Stations = new HashSet<CookingStation>();

        internal static bool RequiresCooking(string prefab)
        {
            return prefab == "CookedMeat" || prefab == "CookedDeerMeat" || prefab == "GrilledNeckTail" || prefab == "CookedLoxMeat" || prefab == "LoxPie" || prefab == "Bread" || prefab == "CookedBugMeat" || prefab == "CookedAsksvinMeat";
        }

        /// <summary>
        /// Only stations with a valid network view, within the work radius horizontally and 12
        /// units vertically of the work position, and not protected according to NpcFuelSupply are
        /// counted. The returned filter passes every food outside the cooked list, and a cooked
        /// food only if such a station produces it: with no oven nearby, "Bread" fails while
        /// "Sausages" passes. Without a workplace, no cooked food passes.
        /// </summary>
        internal static Predicate<string> AvailableFoods(RoleplayNpc npc)
        {
            HashSet<string> foods = new HashSet<string>(StringComparer.Ordinal);
            // Unity's null comparison also matches destroyed objects, so this drops stations that
            // no longer exist.
            Stations.RemoveWhere(station => station == null);
            if (npc.HasWorkplace)
            {
                foreach (CookingStation station in Stations)
                {
                    ZNetView view = station.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || Utils.DistanceXZ(station.transform.position, npc.WorkPosition) > npc.WorkRadius ||
                        Mathf.Abs(station.transform.position.y - npc.WorkPosition.y) > 12f || NpcFuelSupply.IsProtected(station.transform.position))
                    {
                        continue;
                    }
                    foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                    {
                        if (conversion.m_to != null)
                        {
                            foods.Add(conversion.m_to.gameObject.name);
                        }
                    }
                }
            }
            return prefab => !RequiresCooking(prefab) || foods.Contains(prefab);
        }

        /// <summary>
        /// Each dish group with a positive amount adds one or two lines; when no entry has a
        /// positive amount, including an empty stock, the out-of-food line is added.
        /// </summary>
        internal static string[] Lines(string stockData)
        {
            Dictionary<string, int> stock = NpcTraderStock.Parse(stockData);
            List<string> lines = new List<string>();
            if (Has(stock, "LoxPie"))
            {
                lines.Add("Lox pie is on the menu today! A little treat from the oven."); lines.Add("There is lox pie today, if you fancy something special.");
            }
            if (Has(stock, "CookedLoxMeat"))
            {
                lines.Add("Lox meat is on the menu! A hearty meal for a hungry traveller."); lines.Add("I have roast lox today. It is not every day we serve that.");
            }
            if (Has(stock, "Bread"))
            {
                lines.Add("There is bread from the oven on today's menu.");
            }
            if (Has(stock, "CookedMeat") || Has(stock, "CookedDeerMeat") || Has(stock, "GrilledNeckTail"))
            {
                lines.Add("There is grilled meat on the menu, if you are hungry.");
            }
            if (Has(stock, "DeerStew") || Has(stock, "CarrotSoup") || Has(stock, "TurnipStew"))
            {
                lines.Add("Soup or stew is on the menu today. Have a look.");
            }
            if (Has(stock, "Sausages"))
            {
                lines.Add("I have sausages on the menu today.");
            }
            bool available = false;
            foreach (int amount in stock.Values)
            {
                available = available || amount > 0;
            }
            if (!available)
            {
                lines.Add("The last of the food is gone. Come back when there is more to share.");
            }
            return lines.ToArray();
        }

        private static bool Has(Dictionary<string, int> stock, string prefab)
        {
            int amount;
            return stock.TryGetValue(prefab, out amount) && amount > 0;
        }

        /// <summary>
        /// Residents other than the tavernkeeper keep their ordinary greetings; for the
        /// tavernkeeper the food lines are appended to them, or replace them entirely when nothing
        /// is available.
        /// </summary>
        internal static string[] Greetings(NpcProfession profession, string stock, string[] ordinary)
        {
            if (profession != NpcProfession.Tavernkeeper)
            {
                return ordinary;
            }
            string[] food = Lines(stock);
            if (NpcTraderStock.CountAvailable(stock) == 0)
            {
                return food;
            }
            List<string> lines = new List<string>(ordinary);
            lines.AddRange(food);
            return lines.ToArray();
        }
    }

    /// <summary>
    /// Registers each station as it wakes, so AvailableFoods can scan it.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class NpcTavernStationAdded
    {
        private static void Postfix(CookingStation __instance) { NpcTavernMenu.Stations.Add(__instance); }
    }

    /// <summary>
    /// Removes the station as it is destroyed, so the set no longer holds it.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "OnDestroyed")]
    internal static class NpcTavernStationRemoved
    {
        private static void Prefix(CookingStation __instance) { NpcTavernMenu.Stations.Remove(__instance); }
    }
}
