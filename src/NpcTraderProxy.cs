/*
 * Gives an NPC a disabled Trader component on a child object, which the store UI reads as its list
 * of offers. GetOrCreate reuses an existing proxy, or builds a child with a disabled Trader whose
 * dialogue and effect lists are empty. Refresh takes the stock string from an override or from the
 * NPC's ZDO, parses it and rebuilds the Trader's item list. SetRemaining changes one count and
 * runs Refresh again with the new string. Destroying the proxy closes the store if the store is
 * showing this proxy's Trader.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs;

/// <summary>Disabled local component used as StoreGui's normal trader source.</summary>
internal sealed class NpcTraderProxy : MonoBehaviour
{
    internal RoleplayNpc Npc;
    internal Trader Trader;
    private string _stockData;
    /// <summary>
    /// The "v2:" head of the cached stock string, or empty when the string has no valid revision.
    /// </summary>
    internal string StockRevision { get { return NpcTraderStock.Revision(_stockData); } }
    internal string StockData { get { return _stockData; } }
    internal static NpcTraderProxy GetOrCreate(RoleplayNpc npc)
    {
        if (npc==null) return null;
        // Passing true includes inactive children, so a proxy under a disabled child is still
        // found and no second proxy is created.
        var existing=npc.GetComponentsInChildren<NpcTraderProxy>(true);
        if (existing.Length>0&&existing[0]!=null) return existing[0];
        var child=new GameObject("RP_TraderProxy"); child.transform.SetParent(npc.transform,false);
        var proxy=child.AddComponent<NpcTraderProxy>(); proxy.Npc=npc; proxy.Trader=child.AddComponent<Trader>(); proxy.Trader.enabled=false; proxy.ConfigureTrader(); return proxy;
    }
    internal void Refresh(string stockOverride)
    {
        if (Npc==null||Trader==null) return;
        ZDO z=Npc.View==null||!Npc.View.IsValid()?null:Npc.View.GetZDO();
        // An override wins over the ZDO value, so a freshly edited string is shown without reading
        // the ZDO again. With no valid ZDO and no override, the stock is empty and no offers are
        // listed.
        _stockData=stockOverride??(z==null?string.Empty:z.GetString(NpcPersistence.TraderStock,string.Empty));
        var stock=NpcTraderStock.Parse(_stockData);
        Trader.m_items.Clear();
        if (ObjectDB.instance==null) return;
        var definitions=NpcTraderStock.GetDefinitions();
        long localId=Player.m_localPlayer==null?0:Player.m_localPlayer.GetPlayerID();
        // A spouse of the local player gets every offer priced at zero; with no local player the
        // id is 0.
        bool isSpouse=NpcSpouseStockPricing.IsSpouse(Npc,localId);
        var added=new HashSet<string>(System.StringComparer.Ordinal);
        for (int i=0;i<definitions.Length;i++)
        {
            NpcTradeDefinition d=definitions[i]; int remaining;
            // Skips items above the unlocked tier, items missing or at zero in the stock, and
            // repeated prefabs. Because Wood, Stone, Flint and LeatherScraps appear under more
            // than one profession, the first matching table entry supplies the stack and price.
            if (d.Tier>NpcTraderStock.UnlockedTier()||!stock.TryGetValue(d.Prefab,out remaining)||remaining<=0||!added.Add(d.Prefab)) continue;
            GameObject prefab=ObjectDB.instance.GetItemPrefab(d.Prefab); ItemDrop drop=prefab==null?null:prefab.GetComponent<ItemDrop>();
            // Prefabs that have no ItemDrop in ObjectDB are left out of the offers.
            if (d==null||drop==null) continue;
            Trader.m_items.Add(NpcTradeOfferFactory.Create(drop,d.Stack,isSpouse?0:d.Price,drop.m_itemData.m_shared.m_name));
        }
    }
    /// <summary>
    /// Clamps the count at zero and keeps the current revision, then refreshes from the
    /// re-serialized string instead of the ZDO. Serialize also caps the count at 40.
    /// </summary>
    internal void SetRemaining(string prefab,int remaining) { var values=NpcTraderStock.Parse(_stockData); values[prefab]=Mathf.Max(0,remaining); Refresh(NpcTraderStock.Serialize(values,StockRevision)); }
    /// <summary>
    /// Gives the hidden Trader the NPC's display name, or a fallback name, and fresh empty item,
    /// dialogue and effect lists, so it carries no lines or effects of its own.
    /// </summary>
    private void ConfigureTrader()
    {
        Trader.m_name=Npc==null?"Resident trader":Npc.DisplayName; Trader.m_items=new List<Trader.TradeItem>(); Trader.m_useItems=new List<Trader.TraderUseItem>();
        Trader.m_randomTalk=new List<string>(); Trader.m_randomGreets=new List<string>(); Trader.m_randomGoodbye=new List<string>(); Trader.m_randomStartTrade=new List<string>(); Trader.m_randomBuy=new List<string>(); Trader.m_randomSell=new List<string>(); Trader.m_randomGiveItemNo=new List<string>(); Trader.m_randomUseItemAlreadyRecieved=new List<string>(); Trader.m_randomTalkConditionals=new List<Trader.ConditionalDialog>();
        Trader.m_randomTalkFX=new EffectList(); Trader.m_randomGreetFX=new EffectList(); Trader.m_randomGoodbyeFX=new EffectList(); Trader.m_randomStartTradeFX=new EffectList(); Trader.m_randomBuyFX=new EffectList(); Trader.m_randomSellFX=new EffectList();
    }
    /// <summary>
    /// Hides the store only when the store's current trader is this proxy's Trader, so another open
    /// shop is left alone.
    /// </summary>
    private void OnDestroy() { if (StoreGui.instance!=null&&NpcProfessionProtocol.GetStoreTrader(StoreGui.instance)==Trader) StoreGui.instance.Hide(); }
}
