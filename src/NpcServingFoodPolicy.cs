/*
 * Decides whether a prefab counts as a cooked meal an NPC may serve, with an early mode that also
 * requires a name from a fixed list. A prefab qualifies when its item data describe a non-drink
 * consumable with a burn time and some food value, and when an enabled recipe or a cooking station
 * conversion produces it.
 */
using UnityEngine;

namespace RoleplayNPCs;

internal static class NpcServingFoodPolicy
{
    internal static bool EarlyMealName(string name)
    {
        return name == "CookedMeat" || name == "CookedDeerMeat" || name == "GrilledNeckTail" ||
               name == "CookedFish" || name == "BoarJerky" || name == "DeerStew" ||
               name == "MincedMeatSauce" || name == "CarrotSoup" || name == "QueensJam";
    }

    internal static bool CraftedEarlyMeal(GameObject prefab)
    {
        return CraftedMeal(prefab, true);
    }

    // Early excludes Iron stations and higher station levels.
    internal static bool CraftedMeal(GameObject prefab, bool early)
    {
        if (prefab == null || early && !EarlyMealName(prefab.name) ||
            ObjectDB.instance == null) return false;
        var drop = prefab.GetComponent<ItemDrop>();
        // A missing ItemDrop or item data leaves shared null, which rejects the prefab.
        var shared = drop == null || drop.m_itemData == null ? null : drop.m_itemData.m_shared;
        // At least one of health, stamina or eitr must be positive, and a prefab lacking a Piece
        // or WearNTear component is rejected as well.
        if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable ||
            shared.m_isDrink || shared.m_foodBurnTime <= 0f ||
            shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f ||
            prefab.GetComponent<Piece>() == null || prefab.GetComponent<WearNTear>() == null)
            return false;
        // Recipes are matched by prefab name; one with no resources is ignored, and in early mode
        // the recipe must need no station or the cauldron.
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null &&
                recipe.m_item.gameObject.name == prefab.name &&
                recipe.m_resources != null && recipe.m_resources.Length > 0 &&
                (!early || recipe.m_minStationLevel <= 1 && (recipe.m_craftingStation == null ||
                recipe.m_craftingStation.gameObject.name == "piece_cauldron"))) return true;

        // A prefab with no qualifying recipe can still pass as a station conversion output; a
        // station prefab missing from the scene is skipped.
        foreach (var stationName in early ?
            new[] { "piece_cookingstation" } :
            new[] { "piece_cookingstation", "piece_cookingstation_iron" })
        {
            var stationPrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(stationName);
            var station = stationPrefab == null ? null : stationPrefab.GetComponent<CookingStation>();
            if (station == null) continue;
            foreach (var conversion in station.m_conversion)
                if (conversion.m_from != null && conversion.m_to != null &&
                    conversion.m_to.gameObject.name == prefab.name) return true;
        }
        return false;
    }
}
