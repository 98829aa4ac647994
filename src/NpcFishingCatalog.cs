/*
 * Maps fishing bait names to tiers and home biomes, and builds fish lists from the live prefab
 * scene. FishForBait scans each ZNetScene prefab with a Fish component. It keeps those whose item
 * name is known to both NpcTraderStock and ObjectDB and that list this bait with a positive
 * chance, then sorts them ordinally. LocalFish merges the fish of every bait at or below a tier
 * whose biome matches the point.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>Live fish definitions and safe bait selection from the local Valheim catalog.</summary>
    internal static class NpcFishingCatalog
    {
        internal static readonly string[] Baits =
        {
            "FishingBait", "FishingBaitForest", "FishingBaitSwamp",
            "FishingBaitOcean", "FishingBaitPlains", "FishingBaitMistlands",
            "FishingBaitAshlands", "FishingBaitDeepNorth"
        };
        internal const int BaitAmount = 20;

        internal static bool IsBait(string name) { return Array.IndexOf(Baits, name) >= 0; }

        internal static int Tier(string bait)
        {
            switch (bait) { case "FishingBaitForest": return 1; case "FishingBaitSwamp": return 2;
                // FishingBaitCave has a tier here but is not in Baits, so IsBait rejects it and
                // LocalBait returns false for it.
                case "FishingBaitOcean": case "FishingBaitCave": return 3; case "FishingBaitPlains": return 4;
                case "FishingBaitMistlands": return 5; case "FishingBaitAshlands": return 6; case "FishingBaitDeepNorth": return 7; default: return 0; }
        }
        internal static bool LocalBait(string bait, Vector3 position)
        {
            // Plain FishingBait is accepted in any biome and has tier 0.
            if (bait == "FishingBait") return true;
            Heightmap.Biome biome = Heightmap.FindBiome(position);
            switch (bait)
            {
                case "FishingBaitForest": return biome == Heightmap.Biome.BlackForest;
                case "FishingBaitSwamp": return biome == Heightmap.Biome.Swamp;
                case "FishingBaitOcean": return biome == Heightmap.Biome.Ocean;
                case "FishingBaitPlains": return biome == Heightmap.Biome.Plains;
                case "FishingBaitMistlands": return biome == Heightmap.Biome.Mistlands;
                case "FishingBaitAshlands": return biome == Heightmap.Biome.AshLands;
                case "FishingBaitDeepNorth": return biome == Heightmap.Biome.DeepNorth;
                default: return false;
            }
        }
        internal static List<string> FishForBait(string bait)
        {
            List<string> result = new List<string>();
            // Returns an empty list when the bait is not in Baits, or when the scene or ObjectDB
            // is not loaded.
            if (!IsBait(bait) || ZNetScene.instance == null || ObjectDB.instance == null) return result;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Fish fish = prefab == null ? null : prefab.GetComponent<Fish>(); if (fish == null || fish.m_baits == null) continue;
                // Uses the prefab's own name when it is an item, otherwise its pickup item's name,
                // or an empty string when there is no pickup item.
                string name = prefab.GetComponent<ItemDrop>() != null ? prefab.name : fish.m_pickupItem == null ? "" : fish.m_pickupItem.name;
                if (NpcTraderStock.Find(name) == null || ObjectDB.instance.GetItemPrefab(name) == null) continue;
                foreach (Fish.BaitSetting setting in fish.m_baits)
                    if (setting.m_bait != null && setting.m_bait.gameObject.name == bait && setting.m_chance > 0f && !result.Contains(name)) result.Add(name);
            }
            result.Sort(StringComparer.Ordinal); return result;
        }
        internal static List<string> LocalFish(Vector3 point, int tier)
        {
            List<string> result = new List<string>();
            // Example: tier 2 in the Swamp admits FishingBait and FishingBaitSwamp, while
            // FishingBaitForest passes the tier test but fails the biome test. Order follows
            // Baits, then each sorted fish list.
            foreach (string bait in Baits) if (Tier(bait) <= tier && LocalBait(bait, point)) foreach (string name in FishForBait(bait)) if (!result.Contains(name)) result.Add(name);
            return result;
        }
    }
}
