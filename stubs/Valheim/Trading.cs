// Stand-in for the host (Valheim): trading - Trader with its trade items and StoreGui, the store window (listing, selection, buying).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
        public string m_name = "";
        public string m_tooltip = "";
    }

    [Serializable]
    public class ConditionalDialog { }

    [Serializable]
    public class TraderUseItem { }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public List<string> m_randomTalk = new List<string>();
    public List<ConditionalDialog> m_randomTalkConditionals = new List<ConditionalDialog>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public List<string> m_randomGiveItemNo = new List<string>();
    public List<string> m_randomUseItemAlreadyRecieved = new List<string>();
    public EffectList m_randomTalkFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();

    // The items offered now: those without a required global key, or whose key is set in the world.
    internal List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                available.Add(item);
        return available;
    }
}

public class StoreGui : MonoBehaviour
{
    private const float HideDistance = 5f;
    private bool m_visible;
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;
    private List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();
    private int m_hiddenFrame = int.MinValue / 2;

    public static StoreGui instance { get; private set; }

    private void Awake() => instance = this;

    // As in the game, the window closes on Escape, or when its trader is gone, the local player is dead or walked away, or the inventory opened.
    private void Update()
    {
        if (!m_visible) return;
        Player player = Player.m_localPlayer;
        if (m_trader == null || player == null || player.IsDead() || InventoryGui.IsVisible() || ZInput.GetKeyDown(KeyCode.Escape)
            || Vector3.Distance(m_trader.transform.position, player.transform.position) > HideDistance)
            Hide();
    }

    // As the game: it still counts as visible in the frame after it hides, so the key that closed it opens nothing else.
    public static bool IsVisible() => instance != null && (instance.m_visible || Time.frameCount - instance.m_hiddenFrame <= 1);

    public void Show(Trader trader)
    {
        if (m_trader == trader && IsVisible()) return;
        m_trader = trader;
        m_visible = true;
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        if (m_visible) m_hiddenFrame = Time.frameCount;
        m_visible = false;
    }

    private void FillList()
    {
        int selected = m_itemList.IndexOf(m_selectedItem);
        m_itemList = m_trader == null ? new List<Trader.TradeItem>() : m_trader.GetAvailableItems();
        SelectItem(Mathf.Min(m_itemList.Count - 1, Mathf.Max(0, selected)), false);
    }

    private void SelectItem(int index, bool center)
    {
        m_selectedItem = index >= 0 && index < m_itemList.Count ? m_itemList[index] : null;
    }

    private static ItemDrop Coins()
    {
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Coins");
        return prefab == null ? null : prefab.GetComponent<ItemDrop>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuySelectedItem()
    {
        ItemDrop coins = Coins();
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || m_selectedItem.m_prefab == null || coins == null || player == null) return;
        Inventory inventory = player.GetInventory();
        string coinName = coins.m_itemData.m_shared.m_name;
        if (inventory.CountItems(coinName) < m_selectedItem.m_price) return;
        int stack = Mathf.Min(m_selectedItem.m_stack, m_selectedItem.m_prefab.m_itemData.m_shared.m_maxStackSize);
        if (!inventory.AddItem(m_selectedItem.m_prefab.gameObject, stack)) return;
        inventory.RemoveItem(coinName, m_selectedItem.m_price);
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SellItem() { }

    // The store window as the screen shows it: the trader, each listed item with stack and price (click one to select it;
    // the selected one is marked), and the Buy and Sell buttons, which run BuySelectedItem and SellItem as the game's do.
    private void OnGUI()
    {
        if (!m_visible || m_trader == null) return;
        GUILayout.Label("Store: " + m_trader.m_name);
        for (int i = 0; i < m_itemList.Count; i++)
        {
            Trader.TradeItem item = m_itemList[i];
            string prefab = item.m_prefab == null ? "?" : item.m_prefab.gameObject.name;
            if (GUILayout.Button((item == m_selectedItem ? "> " : "") + prefab + " x" + item.m_stack + " - " + item.m_price + " coins")) SelectItem(i, false);
        }
        if (GUILayout.Button("Buy")) BuySelectedItem();
        if (GUILayout.Button("Sell")) SellItem();
    }
}
