// Stand-in for the host (Valheim): items - ItemDrop with its item data, Inventory, ObjectDB, Recipe, Fish, InventoryGui and the Interactable/Hoverable interfaces.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, AttachAtgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodEatAnimTime;
            public bool m_isDrink;
            public Attack m_attack = new Attack();
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_cheated;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public Vector2i m_gridPos;
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private float m_spawnTime;
    private uint m_loadedRevision = uint.MaxValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        m_spawnTime = Time.time;
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && ZNet.instance != null && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        Load();
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_loadedRevision) return;
        m_loadedRevision = zdo.DataRevision;
        LoadFromZDO(m_itemData, zdo);
    }

    private void Save()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    // index < 0 writes the item's own keys; index >= 0 writes keys prefixed with the index (several items on one ZDO).
    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        zdo.Set(Key(index, "stack", ZDOVars.s_stack), itemData.m_stack);
        zdo.Set(Key(index, "quality", ZDOVars.s_quality), itemData.m_quality);
        zdo.Set(Key(index, "worldLevel", ZDOVars.s_worldLevel), itemData.m_worldLevel);
    }

    private static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
        itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, itemData.m_worldLevel);
    }

    private static int Key(int index, string name, int plain) => index < 0 ? plain : (index + "_" + name).GetStableHashCode();

    public void SetStack(int stack)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_itemData.m_stack = Mathf.Min(stack, m_itemData.m_shared.m_maxStackSize);
        Save();
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return true;
        return !autoPickupDelay || Time.time - m_spawnTime >= 0.5f;
    }

    public bool IsPiece() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_piece, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakePiece(bool destroyOnRemove = false)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_piece, true);
    }
}

public class Inventory
{
    private const int Version = 1;
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    private void Changed() => m_onChanged?.Invoke();

    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private bool IsFree(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return false;
        return true;
    }

    private List<Vector2i> EmptySlots()
    {
        List<Vector2i> slots = new List<Vector2i>();
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (IsFree(x, y)) slots.Add(new Vector2i(x, y));
        return slots;
    }

    private ItemDrop.ItemData FindFreeStack(ItemDrop.ItemData kind)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (SameKind(item, kind) && item.m_stack < MaxStack(item)) return item;
        return null;
    }

    private int RoomFor(ItemDrop.ItemData kind)
    {
        int room = EmptySlots().Count * MaxStack(kind);
        foreach (ItemDrop.ItemData item in m_inventory) if (SameKind(item, kind)) room += Math.Max(0, MaxStack(item) - item.m_stack);
        return room;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        return RoomFor(drop.m_itemData) >= (stack <= 0 ? drop.m_itemData.m_stack : stack);
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null || amount <= 0 || RoomFor(drop.m_itemData) < amount) return false;
        while (amount > 0)
        {
            ItemDrop.ItemData existing = FindFreeStack(drop.m_itemData);
            if (existing != null)
            {
                int moved = Math.Min(amount, MaxStack(existing) - existing.m_stack);
                existing.m_stack += moved;
                amount -= moved;
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, MaxStack(item));
            item.m_gridPos = EmptySlots()[0];
            m_inventory.Add(item);
            amount -= item.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || RoomFor(item) < item.m_stack) return false;
        ItemDrop.ItemData existing;
        while (item.m_stack > 0 && (existing = FindFreeStack(item)) != null)
        {
            int moved = Math.Min(item.m_stack, MaxStack(existing) - existing.m_stack);
            existing.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = EmptySlots()[0];
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
        }
        m_inventory.RemoveAll(x => x.m_stack <= 0);
        Changed();
    }

    internal void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt(), quality = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance == null || name.Length == 0 ? null : ObjectDB.instance.GetItemPrefab(name);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_gridPos = new Vector2i(x, y);
            item.m_quality = quality;
            item.m_worldLevel = worldLevel;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items;
        m_recipes = other.m_recipes;
        m_StatusEffects = other.m_StatusEffects;
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Fish : MonoBehaviour
{
    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public GameObject m_pickupItem;
}

public class InventoryGui : MonoBehaviour
{
    private bool m_visible;
    private Container m_currentContainer;

    public static InventoryGui instance { get; private set; }

    internal Container CurrentContainer => m_currentContainer;

    private void Awake() => instance = this;

    // Valheim keeps an open container marked in use by its owner, and closes it when the container is gone or on Escape / Tab.
    private void Update()
    {
        if (!m_currentContainer) m_currentContainer = null;
        else if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Inventory")) Hide();
        else m_currentContainer.SetInUse(true);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    public bool IsContainerOpen() => m_currentContainer != null;
}
