// Stand-in for the host (Valheim): the game's content that the mod uses - the vanilla prefabs ZNetScene and ObjectDB hold
// (the Player, furniture and stations, items with plain values) and the "Rested" status effect. Art is a blank placeholder.
using System.Collections.Generic;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

namespace ValheimStandIn
{
    internal static class HostContent
    {
        internal static GameObject Root;
        internal static readonly List<GameObject> Items = new List<GameObject>();
        internal static readonly List<GameObject> Networked = new List<GameObject>();
        internal static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
        private static Sprite s_blank;

        internal static void Build()
        {
            if (Root != null) return;
            Root = new GameObject("_VanillaPrefabs");
            Object.DontDestroyOnLoad(Root);
            Root.SetActive(false);
            s_blank = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));

            foreach (string name in new[] { "Wood", "Resin", "Stone", "Flint", "RoundLog", "YggdrasilWood", "JuteRed", "LeatherScraps", "Coal",
                         "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOreNew",
                         "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew", "RawMeat", "NeckTail", "DeerMeat" })
                Item(name, Type.Material, 50);
            Item("Coins", Type.Material, 999, 0f);
            foreach (string name in new[] { "FishingBait", "FishingBaitForest", "FishingBaitSwamp", "FishingBaitCave", "FishingBaitPlains",
                         "FishingBaitOcean", "FishingBaitMistlands", "FishingBaitAshlands", "FishingBaitDeepNorth" })
                Item(name, Type.Ammo, 100, 0.1f);
            // Each fish bites on the bait of its biome (Fish4_cave on cave bait).
            string[] fishBaits = { "FishingBait", "FishingBaitForest", "FishingBaitOcean", "FishingBaitCave", "FishingBaitSwamp", "FishingBaitOcean",
                "FishingBaitPlains", "FishingBaitOcean", "FishingBaitMistlands", "FishingBaitDeepNorth", "FishingBaitAshlands", "FishingBaitOcean" };
            for (int i = 0; i < fishBaits.Length; i++)
                Item(i == 3 ? "Fish4_cave" : "Fish" + (i + 1), Type.Fish, 1, 1f).gameObject.AddComponent<Fish>().m_baits.Add(
                    new Fish.BaitSetting { m_bait = ItemPrefab(fishBaits[i]), m_chance = 1f });
            Food("Raspberry", 10, 20, 600);
            Food("Honey", 8, 35, 900);
            Food("Mushroom", 15, 15, 900);
            Food("CookedMeat", 30, 10, 1200);
            Food("CookedDeerMeat", 35, 12, 1200);
            Food("NeckTailGrilled", 25, 8, 1200);
            Food("GrilledNeckTail", 25, 8, 1200);
            Food("BoarJerky", 23, 23, 1800);
            Food("DeerStew", 45, 15, 1500);
            Food("CarrotSoup", 15, 45, 1500);
            Food("QueensJam", 14, 44, 1200);
            Food("Sausages", 55, 18, 1800);
            Food("TurnipStew", 18, 55, 1500);
            Food("Bread", 23, 70, 1800);
            Food("LoxPie", 75, 24, 1800);
            Food("MincedMeatSauce", 40, 13, 1800);
            Food("WolfMeatSkewer", 65, 21, 1800);
            Food("CookedFish", 45, 15, 1200);
            Food("CookedLoxMeat", 50, 16, 1800);
            Food("CookedBugMeat", 60, 20, 1800);
            Food("CookedAsksvinMeat", 70, 23, 1800);
            foreach (string name in new[] { "MeadHealthMinor", "MeadHealthMedium", "MeadHealthMajor", "MeadStaminaMinor", "MeadPoisonResist", "MeadFrostResist" })
                Item(name, Type.Consumable, 10, 1f).m_itemData.m_shared.m_isDrink = true;
            Item("ArmorRagsChest", Type.Chest, 1, 5f);
            Item("ArmorRagsLegs", Type.Legs, 1, 5f);
            Item("ArmorLeatherChest", Type.Chest, 1, 6f);
            Item("ArmorLeatherLegs", Type.Legs, 1, 6f);
            Item("HelmetLeather", Type.Helmet, 1, 1f);
            Item("CapeDeerHide", Type.Shoulder, 1, 4f);
            foreach (string name in new[] { "Club", "KnifeFlint", "SpearFlint", "SwordBronze", "MaceBronze", "SpearBronze", "SwordIron", "MaceIron",
                         "SwordSilver", "SpearWolfFang", "SwordBlackmetal", "KnifeBlackMetal", "MaceEldner", "SwordNiedhogg", "SpearSplitner" })
                Item(name, Type.OneHandedWeapon, 1, 2f);
            Item("AtgeirIron", Type.TwoHandedWeapon, 1, 3f);
            Item("AtgeirBlackmetal", Type.TwoHandedWeapon, 1, 3f);
            Item("FishingRod", Type.TwoHandedWeapon, 1, 1f);
            Transform tankard = Child(Item("Tankard", Type.Tool, 1, 1f).gameObject, "attach", Vector3.zero);
            // The mug gets an empty mesh that has only a name and no geometry, unlike the game's
            // modelled tankard.
            Child(tankard.gameObject, "mug", new Vector3(0f, 0.1f, 0f)).gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "tankard" };
            tankard.GetChild(0).gameObject.AddComponent<MeshRenderer>();

            Player();
            Creature("Greydwarf", Character.Faction.ForestMonsters, 40f);
            Chair("piece_chair", "attach_chair", new Vector3(0.7f, 1f, 0.7f));
            Chair("piece_bench01", "attach_chair", new Vector3(2f, 1f, 0.7f));
            Chair("piece_throne01", "attach_throne", new Vector3(1f, 1.6f, 1f));
            Piece("piece_table", new Vector3(2f, 0.8f, 1.2f), "piece");
            Bed("bed");
            Bed("piece_bed02");
            GameObject chest = Piece("piece_chest_wood", new Vector3(1.2f, 0.8f, 0.7f), "piece");
            Container container = chest.AddComponent<Container>();
            container.m_name = "$piece_chestwood";
            container.m_width = 5;
            container.m_height = 2;
            Fire("fire_pit", "Wood", 10f, false, new Vector3(1.5f, 0.3f, 1.5f));
            Fire("hearth", "Wood", 20f, false, new Vector3(2.5f, 0.5f, 1.5f));
            Fire("piece_walltorch", "Resin", 6f, false, new Vector3(0.2f, 0.6f, 0.2f));
            Fire("piece_groundtorch_wood", "Resin", 4f, false, new Vector3(0.2f, 1.5f, 0.2f));
            Fire("Candle_resin", "Resin", 6f, true, new Vector3(0.15f, 0.3f, 0.15f)).GetComponent<Piece>().m_name = "$piece_candle";
            Cooking("piece_cookingstation", 2, null, ("RawMeat", "CookedMeat"), ("NeckTail", "NeckTailGrilled"), ("DeerMeat", "CookedDeerMeat"));
            Cooking("piece_cookingstation_iron", 5, null, ("RawMeat", "CookedMeat"), ("NeckTail", "NeckTailGrilled"), ("DeerMeat", "CookedDeerMeat"));
            // The oven is given fuel but no conversions here, so nothing can be baked in it,
            // unlike the game's oven, which bakes doughs and pies.
            Cooking("piece_oven", 4, "Wood");
            Station("piece_cauldron", 1, new Vector3(1f, 1f, 1f));
            Station("piece_meadcauldron", 1, new Vector3(1f, 1f, 1f));
            Station("piece_workbench", 1, new Vector3(1.5f, 1f, 1f));
            Station("forge", 2, new Vector3(2f, 1.5f, 2f));
            Station("piece_artisanstation", 1, new Vector3(1.5f, 1f, 1f));
            Piece("wood_floor", new Vector3(2f, 0.1f, 2f), "piece");
            Piece("wood_roof", new Vector3(4f, 0.2f, 4f), "piece").GetComponent<BoxCollider>().center = new Vector3(0f, 3f, 0f);
            GameObject water = NetworkedPrefab("WaterVolume", "Water");
            Box(water, new Vector3(8f, 2.25f, 8f)).isTrigger = true;
            water.AddComponent<WaterVolume>();
            // The fermenter is only a plain piece with no fermenting component, so it cannot turn
            // mead bases into meads as the game's fermenter does.
            Piece("piece_fermenter", new Vector3(1f, 1.5f, 1f), "piece");
            GameObject tub = Fire("piece_bathtub", "Wood", 10f, false, new Vector3(2.5f, 0.8f, 2.5f));
            SeatOf(tub, "attach_chair", new Vector3(0f, 0.3f, 0f)).m_useDistance = 2.5f; // reached from beside the wide tub
            Smelter("smelter", "Coal", ("CopperOre", "Copper"), ("TinOre", "Tin"), ("IronScrap", "Iron"), ("SilverOre", "Silver"));
            Smelter("blastfurnace", "Coal", ("BlackMetalScrap", "BlackMetal"), ("FlametalOreNew", "FlametalNew"));
            Smelter("charcoal_kiln", null, ("Wood", "Coal"));
            GameObject stand = Piece("itemstandh", new Vector3(0.6f, 0.3f, 0.6f), "piece");
            stand.AddComponent<ItemStand>().m_orientationType = ItemStand.Orientation.Horizontal;
            GameObject feast = Piece("FeastMeadows", new Vector3(1.2f, 0.4f, 1.2f), "piece");
            feast.AddComponent<Feast>().m_foodItem = ItemPrefab("DeerStew");
            GameObject door = Piece("wood_door", new Vector3(1.2f, 2f, 0.2f), "piece");
            door.AddComponent<Door>();
            GameObject ward = Piece("guard_stone", new Vector3(0.5f, 1.5f, 0.5f), "piece");
            ward.AddComponent<PrivateArea>().m_radius = 32f;

            Localization.s_baseWords["KEY_Use"] = "E";
            StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            rested.m_name = "$se_rested";
            rested.m_tooltip = "$se_rested_tooltip";
            rested.m_icon = s_blank;
            rested.m_ttl = 480f;
            StatusEffects.Add(rested);
        }

        internal static GameObject Prefab(string name)
        {
            foreach (GameObject go in Networked)
                if (go.name == name) return go;
            return null;
        }

        private static GameObject NetworkedPrefab(string name, string layer)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(Root.transform, false);
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<ZNetView>().m_persistent = true;
            Networked.Add(go);
            return go;
        }

        private static Transform Child(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            child.layer = parent.layer;
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child.transform;
        }

        private static void Body(GameObject go, float radius, float height)
        {
            go.AddComponent<Rigidbody>();
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.radius = radius;
            body.height = height;
            body.center = new Vector3(0f, height / 2f, 0f);
        }

        private static BoxCollider Box(GameObject go, Vector3 size)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, size.y / 2f, 0f);
            return box;
        }

        private static ItemDrop Item(string name, Type type, int maxStack, float weight = 1f)
        {
            GameObject go = NetworkedPrefab(name, "item");
            go.AddComponent<Rigidbody>();
            Box(go, new Vector3(0.3f, 0.3f, 0.3f));
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            Localization.s_baseWords["item_" + name.ToLowerInvariant()] = name;
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            shared.m_weight = weight;
            shared.m_icons = new[] { s_blank };
            drop.m_itemData.m_dropPrefab = go;
            Child(go, "attach", Vector3.zero);
            Items.Add(go);
            return drop;
        }

        // Food can also be placed on a table as a piece (as in the game since food placement).
        private static void Food(string name, float health, float stamina, float burnTime)
        {
            ItemDrop drop = Item(name, Type.Consumable, 20);
            drop.gameObject.AddComponent<Piece>().m_name = drop.m_itemData.m_shared.m_name;
            drop.gameObject.AddComponent<WearNTear>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodBurnTime = burnTime;
            shared.m_foodEatAnimTime = 1f;
        }

        /// <summary>
        /// Each piece here is a single box collider sitting on its origin, with a blank icon and no
        /// mesh, unlike the game's modelled prefabs.
        /// </summary>
        private static GameObject Piece(string name, Vector3 size, string layer)
        {
            GameObject go = NetworkedPrefab(name, layer);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$" + name;
            piece.m_icon = s_blank;
            go.AddComponent<WearNTear>();
            Box(go, size);
            return go;
        }

        // A plain creature of another faction: it stands where it is placed and can be looked at and hit.
        private static void Creature(string name, Character.Faction faction, float health)
        {
            GameObject go = NetworkedPrefab(name, "character");
            Body(go, 0.4f, 1.6f);
            Humanoid creature = go.AddComponent<Humanoid>();
            creature.m_name = "$enemy_" + name.ToLowerInvariant();
            creature.m_faction = faction;
            creature.m_health = health;
            // The game's Greydwarf runs MonsterAI, which hunts and attacks the player; this one
            // has only the base AI, so it never attacks.
            go.AddComponent<BaseAI>();
            Localization.s_baseWords["enemy_" + name.ToLowerInvariant()] = name;
        }

        private static void Player()
        {
            GameObject go = NetworkedPrefab("Player", "character");
            go.GetComponent<ZNetView>().m_persistent = false;
            go.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Prioritized;
            go.AddComponent<ZSyncTransform>();
            ZSyncAnimation sync = go.AddComponent<ZSyncAnimation>();
            sync.m_syncBools = new List<string> { "attach_chair", "attach_throne" };
            sync.m_syncInts = new List<string>();
            Body(go, 0.3f, 1.85f);
            Player player = go.AddComponent<Player>();
            player.m_name = "Human";
            player.m_health = 25f;
            player.m_walkSpeed = 1.6f;
            player.m_speed = 4f;
            player.m_runSpeed = 7f;
            player.m_turnSpeed = 300f;
            go.AddComponent<PlayerController>();
            go.AddComponent<Talker>();
            go.AddComponent<Skills>();
            VisEquipment vis = go.AddComponent<VisEquipment>();
            Child(go, "EyePos", new Vector3(0f, 1.7f, 0f));
            Transform visual = Child(go, "Visual", Vector3.zero);
            vis.m_rightHand = Child(visual.gameObject, "RightHand", new Vector3(0.3f, 1f, 0.2f));
            vis.m_leftHand = Child(visual.gameObject, "LeftHand", new Vector3(-0.3f, 1f, 0.2f));
            Animator animator = visual.gameObject.AddComponent<Animator>();
            foreach (string parameter in new[] { "attach_chair", "attach_throne", "attach_bed", "attach_cook", "emote_sit", "fishingrod_charge", "sleeping" })
                animator.AddParameter(parameter, AnimatorControllerParameterType.Bool);
            foreach (string parameter in new[] { "emote_wave", "emote_shrug", "emote_comehere", "emote_stop", "eat", "drink", "interact", "equipment" })
                animator.AddParameter(parameter, AnimatorControllerParameterType.Trigger);
            animator.AddParameter("crafting", AnimatorControllerParameterType.Int);
            animator.AddTriggeredState("upperbody", "None", "eat", "eat", new AnimationClip { name = "Eat", m_length = 2f });
            animator.runtimeAnimatorController.m_clips.Add(new AnimationClip { name = "drink", m_length = 3.5f });
            visual.gameObject.AddComponent<CharacterAnimEvent>();
        }

        private static Chair SeatOf(GameObject go, string animation, Vector3 attach)
        {
            Chair chair = go.AddComponent<Chair>();
            chair.m_attachAnimation = animation;
            chair.m_attachPoint = Child(go, "attachpoint", attach);
            return chair;
        }

        private static void Chair(string name, string animation, Vector3 size)
        {
            SeatOf(Piece(name, size, "piece"), animation, new Vector3(0f, 0.5f, 0f));
        }

        private static void Bed(string name)
        {
            GameObject go = Piece(name, new Vector3(1.2f, 0.5f, 2.2f), "piece");
            go.AddComponent<Bed>().m_spawnPoint = Child(go, "spawnpoint", new Vector3(0f, 0.5f, 0f));
        }

        private static GameObject Fire(string name, string fuel, float maxFuel, bool canTurnOff, Vector3 size)
        {
            GameObject go = Piece(name, size, "piece");
            Fireplace fire = go.AddComponent<Fireplace>();
            fire.m_fuelItem = ItemPrefab(fuel);
            fire.m_maxFuel = maxFuel;
            fire.m_secPerFuel = 5000f;
            fire.m_canTurnOff = canTurnOff;
            return go;
        }

        private static void Cooking(string name, int slots, string fuel, params (string from, string to)[] conversions)
        {
            GameObject go = Piece(name, new Vector3(1.2f, 1f, 0.8f), "piece");
            CookingStation station = go.AddComponent<CookingStation>();
            station.m_slots = new Transform[slots];
            for (int i = 0; i < slots; i++) station.m_slots[i] = Child(go, "slot" + i, new Vector3(-0.4f + 0.8f * i / Mathf.Max(1, slots - 1), 1f, 0f));
            station.m_spawnPoint = Child(go, "spawnpoint", new Vector3(0f, 1f, 0.5f));
            station.m_useFuel = fuel != null;
            station.m_fuelItem = fuel == null ? null : ItemPrefab(fuel);
            foreach ((string from, string to) in conversions)
                station.m_conversion.Add(new CookingStation.ItemConversion { m_from = ItemPrefab(from), m_to = ItemPrefab(to), m_cookTime = 25f });
        }

        private static void Station(string name, int useAnimation, Vector3 size)
        {
            Piece(name, size, "piece").AddComponent<CraftingStation>().m_useAnimation = useAnimation;
        }

        private static void Smelter(string name, string fuel, params (string from, string to)[] conversions)
        {
            GameObject go = Piece(name, new Vector3(2f, 2.5f, 2f), "piece");
            Smelter smelter = go.AddComponent<Smelter>();
            smelter.m_fuelItem = fuel == null ? null : ItemPrefab(fuel);
            smelter.m_maxFuel = 20;
            smelter.m_maxOre = 10;
            foreach ((string from, string to) in conversions)
                smelter.m_conversion.Add(new ItemConversion { m_from = ItemPrefab(from), m_to = ItemPrefab(to) });
        }

        private static ItemDrop ItemPrefab(string name)
        {
            foreach (GameObject item in Items)
                if (item.name == name) return item.GetComponent<ItemDrop>();
            return null;
        }
    }
}
