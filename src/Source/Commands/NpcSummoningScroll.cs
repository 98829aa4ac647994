/*
 * Builds a single-stack crafting item by cloning an existing item prefab, registers it and its
 * recipe in the item database and in the network scene's prefab tables, and adds its name and
 * description to the active language. Several Harmony postfixes call Register whenever the
 * database or scene wakes or the database is copied, so each part of Register first checks whether
 * its work is already done. Using the item from the inventory or hotbar is intercepted so that the
 * local player opens the resident logbook instead of the normal item use.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    ///Registers the reusable item that summons roleplaying residents.
    /// </summary>
    internal static class NpcSummoningScroll
    {
        internal const string PrefabName = "RP_SummoningScroll";

        /// <summary>
        /// Inactive, persistent parent that holds the cloned prefab; _prefab is created once and
        /// then reused for every later database and scene.
        /// </summary>
        private static GameObject _root;
        private static GameObject _prefab;

        /// <summary>
        /// Either argument may be ready before the other: a null database makes the call do
        /// nothing, while a null scene only skips the scene tables, which a later call from the
        /// scene's Awake fills in.
        /// </summary>
        internal static void Register(ObjectDB db, ZNetScene scene)
        {
            if (db == null)
            {
                return;
            }

            GameObject drop = db.GetItemPrefab("JuteRed");
            if (drop == null)
            {
                return;
            }

            // The clone is parented under the inactive root, so it stays inactive in the
            // hierarchy, and DontDestroyOnLoad on the root keeps it across scene loads.
            if (_prefab == null)
            {
                _root = new GameObject("RoleplayNPCs_ScrollPrefab");
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _root.SetActive(false);
                _prefab = UnityEngine.Object.Instantiate(drop, _root.transform, false);
                _prefab.name = PrefabName;
                ItemDrop item = _prefab.GetComponent<ItemDrop>();
                // A fresh SharedData replaces the cloned item's, so none of the source item's
                // shared settings carry over beyond the fields set here.
                ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData();
                shared.m_name = "$rpnpc_scroll_name";
                shared.m_description = "$rpnpc_scroll_description";
                shared.m_icons = new[] { NpcCharterVisual.Icon() };
                NpcCharterVisual.Dress(_prefab);
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_weight = 0.1f;
                // Stack size 1 makes every scroll take its own inventory slot.
                shared.m_maxStackSize = 1;
                shared.m_maxQuality = 1;
                item.m_itemData.m_shared = shared;
                // The drop prefab's name is what the use patch below matches to recognise the
                // scroll.
                item.m_itemData.m_dropPrefab = _prefab;
            }

            // The recipe is created in the same branch as the item entry, so a database that
            // already lists the prefab never receives a second recipe.
            if (!db.m_items.Contains(_prefab))
            {
                db.m_items.Add(_prefab);
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "RP_SummoningScroll_Recipe";
                recipe.m_item = _prefab.GetComponent<ItemDrop>();
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                recipe.m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = db.GetItemPrefab("LeatherScraps").GetComponent<ItemDrop>(), m_amount = 2 },
                    new Piece.Requirement { m_resItem = db.GetItemPrefab("Coal").GetComponent<ItemDrop>(), m_amount = 1 }
                };
                db.m_recipes.Add(recipe);
            }

            // The GetPrefab check stops repeated calls from adding the prefab twice; the
            // named-prefab dictionary entry is written under the stable hash of PrefabName.
            if (scene != null && scene.GetPrefab(PrefabName) == null)
            {
                scene.m_prefabs.Add(_prefab);
                Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
                named[PrefabName.GetStableHashCode()] = _prefab;
            }
        }

        /// <summary>
        /// Defaults to the global localization instance; the Russian text is chosen only when the
        /// selected language is exactly "Russian", and every other language gets English.
        /// </summary>
        internal static void Localize(Localization language = null)
        {
            language = language ?? Localization.instance;
            if (language == null)
            {
                return;
            }

            bool russian = language.GetSelectedLanguage() == "Russian";
            AddWord(language, "rpnpc_scroll_name", russian ? "Хартия поселения" : "Settlement Charter");
            AddWord(language, "rpnpc_scroll_description", russian
                ? "Многоразовый свиток для призыва жителей и ведения их журнала. Используй из инвентаря или с панели быстрого доступа. Только для администраторов сервера."
                : "A reusable scroll for summoning residents and keeping their logbook. Use from inventory or hotbar. Server administrators only.");
        }

        private static void AddWord(Localization language, string key, string value)
        {
            AccessTools.Method(typeof(Localization), "AddWord").Invoke(language, new object[] { key, value });
        }
    }

    /// <summary>
    /// Re-adding the words after each SetupLanguage keeps the scroll's text present whenever a
    /// language is set up.
    /// </summary>
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class NpcScrollLanguagePatch
    {
        private static void Postfix(Localization __instance)
        {
            NpcSummoningScroll.Localize(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class NpcScrollDatabasePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            NpcSummoningScroll.Register(__instance, ZNetScene.instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class NpcScrollDatabaseCopyPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            NpcSummoningScroll.Register(__instance, ZNetScene.instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class NpcScrollScenePatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            NpcSummoningScroll.Register(ObjectDB.instance, __instance);
            NpcSummoningScroll.Localize();
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class NpcScrollUsePatch
    {
        /// <summary>
        /// Returning false skips the game's own UseItem for the scroll, while any other item passes
        /// through untouched. Only the local player holding the scroll in its inventory opens the
        /// logbook; for any other humanoid the use is simply swallowed.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != "RP_SummoningScroll")
            {
                return true;
            }

            if (__instance == Player.m_localPlayer && __instance.GetInventory().ContainsItem(item))
            {
                NpcResidentLogbook.Open();
            }

            return false;
        }
    }
}
