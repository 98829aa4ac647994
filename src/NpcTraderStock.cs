/*
 * Holds the fixed table of items each profession can sell, and the stock string format
 * "v2:<profession>:<day>:<guid><request state>;Prefab=count;…". On the server owner,
 * EnsureRestocked regenerates stock when the profession prefix no longer matches or a new game day
 * has started. Generation uses weighted random picks from the table. TryTake and Restore move
 * single units down or up, and act only while the caller's revision still matches the stored one.
 * Because every restock writes a fresh GUID into the revision, a purchase made against old stock
 * is refused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs;

/// <summary>Server-owned, day-versioned service stock for resident traders/tavernkeepers.</summary>
internal static class NpcTraderStock
{
    /// <summary>
    /// Arguments are prefab, price, minimum and maximum stock, required tier, pick weight and
    /// profession. Tier is compared against UnlockedTier, so 0 items are always eligible.
    /// </summary>
    private static readonly NpcTradeDefinition[] Definitions = new[]
    {
        D("Fish1",12,1,3,0,100,NpcProfession.Fisherman),D("Fish2",16,1,3,0,100,NpcProfession.Fisherman),D("Fish3",20,1,3,0,100,NpcProfession.Fisherman),
        D("Fish4_cave",40,1,3,3,60,NpcProfession.Fisherman),D("Fish5",24,1,3,1,60,NpcProfession.Fisherman),D("Fish6",28,1,3,2,60,NpcProfession.Fisherman),
        D("Fish7",32,1,3,4,60,NpcProfession.Fisherman),D("Fish8",36,1,3,3,60,NpcProfession.Fisherman),D("Fish9",44,1,3,5,60,NpcProfession.Fisherman),
        D("Fish10",48,1,3,7,60,NpcProfession.Fisherman),D("Fish11",48,1,3,6,60,NpcProfession.Fisherman),D("Fish12",40,1,3,5,60,NpcProfession.Fisherman),
        D("Wood",1,20,40,0,100,NpcProfession.Trader),D("Resin",2,20,40,0,100,NpcProfession.Trader),D("Stone",1,10,20,0,100,NpcProfession.Trader),
        D("Flint",3,10,20,0,80,NpcProfession.Trader),D("LeatherScraps",4,10,20,0,70,NpcProfession.Trader),D("DeerHide",5,10,20,0,60,NpcProfession.Trader),
        D("Feathers",3,10,20,0,60,NpcProfession.Trader),D("BoneFragments",4,5,10,0,40,NpcProfession.Trader),D("FineWood",5,5,10,1,30,NpcProfession.Trader),
        D("RoundLog",4,5,10,1,35,NpcProfession.Trader),D("CopperOre",12,5,10,1,18,NpcProfession.Trader),D("TinOre",10,5,10,1,18,NpcProfession.Trader),
        D("IronScrap",25,5,10,2,9,NpcProfession.Trader),D("SilverOre",40,5,10,3,5,NpcProfession.Trader),D("BlackMetalScrap",45,5,10,4,3,NpcProfession.Trader),
        D("YggdrasilWood",12,5,10,5,3,NpcProfession.Trader),D("Softtissue",45,2,4,5,2,NpcProfession.Trader),D("Grausten",12,5,10,6,3,NpcProfession.Trader),
        D("FlametalOreNew",70,2,4,6,2,NpcProfession.Trader),
        D("Raspberry",3,1,3,0,70,NpcProfession.Tavernkeeper),D("Mushroom",4,1,3,0,70,NpcProfession.Tavernkeeper),D("Honey",6,1,3,0,65,NpcProfession.Tavernkeeper),
        D("CookedMeat",8,1,3,0,100,NpcProfession.Tavernkeeper),D("CookedDeerMeat",10,1,3,0,90,NpcProfession.Tavernkeeper),D("GrilledNeckTail",9,1,3,0,70,NpcProfession.Tavernkeeper),
        D("QueensJam",18,1,3,1,45,NpcProfession.Tavernkeeper),D("CarrotSoup",16,1,3,1,50,NpcProfession.Tavernkeeper),D("DeerStew",24,1,3,1,40,NpcProfession.Tavernkeeper),
        D("MeadHealthMinor",22,1,3,1,50,NpcProfession.Tavernkeeper),D("MeadStaminaMinor",20,1,3,1,45,NpcProfession.Tavernkeeper),D("MeadPoisonResist",25,1,3,1,35,NpcProfession.Tavernkeeper),
        D("Sausages",25,1,3,2,25,NpcProfession.Tavernkeeper),D("TurnipStew",28,1,3,2,25,NpcProfession.Tavernkeeper),D("MeadHealthMedium",40,1,3,2,18,NpcProfession.Tavernkeeper),
        D("MeadFrostResist",30,1,3,2,22,NpcProfession.Tavernkeeper),D("WolfMeatSkewer",45,1,3,3,12,NpcProfession.Tavernkeeper),D("Eyescream",38,1,3,3,12,NpcProfession.Tavernkeeper),
        D("CookedLoxMeat",50,1,3,4,12,NpcProfession.Tavernkeeper),D("LoxPie",65,1,3,4,18,NpcProfession.Tavernkeeper),D("Bread",35,1,3,4,18,NpcProfession.Tavernkeeper),
        D("BloodPudding",60,1,3,4,6,NpcProfession.Tavernkeeper),D("MeadHealthMajor",65,1,3,5,3,NpcProfession.Tavernkeeper),D("CookedBugMeat",55,1,3,5,6,NpcProfession.Tavernkeeper),
        D("CookedAsksvinMeat",65,1,3,6,6,NpcProfession.Tavernkeeper),
        D("Coal",3,10,20,0,100,NpcProfession.Blacksmith),D("Flint",3,5,10,0,80,NpcProfession.Blacksmith),D("Stone",1,10,20,0,80,NpcProfession.Blacksmith),
        D("Wood",1,20,40,0,80,NpcProfession.Blacksmith),D("LeatherScraps",4,5,10,0,60,NpcProfession.Blacksmith),D("Copper",18,5,10,1,25,NpcProfession.Blacksmith),
        D("Tin",16,5,10,1,25,NpcProfession.Blacksmith),D("Bronze",52,5,10,1,18,NpcProfession.Blacksmith),D("Iron",35,5,10,2,10,NpcProfession.Blacksmith),
        D("Silver",50,5,10,3,5,NpcProfession.Blacksmith),D("BlackMetal",58,5,10,4,3,NpcProfession.Blacksmith),
        D("Club",25,1,1,0,90,NpcProfession.Blacksmith),D("KnifeFlint",40,1,1,0,70,NpcProfession.Blacksmith),D("SpearFlint",50,1,1,0,70,NpcProfession.Blacksmith),
        D("SwordBronze",600,1,1,1,25,NpcProfession.Blacksmith),D("MaceBronze",350,1,1,1,25,NpcProfession.Blacksmith),D("SpearBronze",450,1,1,1,25,NpcProfession.Blacksmith),
        D("SwordIron",900,1,1,2,1,NpcProfession.Blacksmith),D("MaceIron",900,1,1,2,1,NpcProfession.Blacksmith),D("AtgeirIron",1300,1,1,2,1,NpcProfession.Blacksmith),
        D("SwordSilver",2500,1,1,3,1,NpcProfession.Blacksmith),D("SpearWolfFang",650,1,1,3,1,NpcProfession.Blacksmith),D("SwordBlackmetal",1500,1,1,4,1,NpcProfession.Blacksmith),
        D("KnifeBlackMetal",800,1,1,4,1,NpcProfession.Blacksmith),D("AtgeirBlackmetal",2100,1,1,4,1,NpcProfession.Blacksmith),D("SwordNiedhogg",4000,1,1,6,1,NpcProfession.Blacksmith),
        D("MaceEldner",4000,1,1,6,1,NpcProfession.Blacksmith),D("SpearSplitner",2500,1,1,6,1,NpcProfession.Blacksmith),
    };
    private static NpcTradeDefinition D(string prefab,int price,int min,int max,int tier,int weight,NpcProfession profession) => new NpcTradeDefinition { Prefab=prefab,Price=price,Minimum=min,Maximum=max,Tier=tier,Weight=weight,Profession=profession };
    /// <summary>
    /// Linear search that returns the first entry, so "Flint" finds the Trader row (10–20 stock),
    /// not the Blacksmith row.
    /// </summary>
    internal static NpcTradeDefinition Find(string prefab) { for (int i=0;i<Definitions.Length;i++) if (Definitions[i].Prefab==prefab) return Definitions[i]; return null; }
    internal static NpcTradeDefinition[] GetDefinitions() => Definitions;
    /// <summary>
    /// Returns the text before the first ';' only when it starts with "v2:". For example,
    /// "v2:1:12:ab;Wood=30" gives "v2:1:12:ab", while an old or empty string gives empty.
    /// </summary>
    internal static string Revision(string data) { if (string.IsNullOrEmpty(data)) return string.Empty; int split=data.IndexOf(';'); string head=split<0?data:data.Substring(0,split); return head.StartsWith("v2:",StringComparison.Ordinal)?head:string.Empty; }
    /// <summary>
    /// Data without a valid revision parses as empty. Entries with no '=', an empty name, a
    /// non-integer count or a prefab not in the table are dropped. Counts are clamped to 0–40, and
    /// a later duplicate overwrites an earlier one.
    /// </summary>
    internal static Dictionary<string,int> Parse(string data) { var s=new Dictionary<string,int>(StringComparer.Ordinal); if (string.IsNullOrEmpty(Revision(data))) return s; string[] parts=data.Split(';'); for (int i=1;i<parts.Length;i++) { int p=parts[i].IndexOf('='); int n; if (p<1||!int.TryParse(parts[i].Substring(p+1),out n)) continue; string prefab=parts[i].Substring(0,p); if (Find(prefab)!=null) s[prefab]=Mathf.Clamp(n,0,40); } return s; }
    /// <summary>
    /// Keys are sorted ordinally, so the same stock always produces the same string. The revision
    /// is written unchanged and must not contain ';', or Revision would cut it short. Zero counts
    /// are kept, which lets Restore refill them.
    /// </summary>
    internal static string Serialize(Dictionary<string,int> stock,string revision) { string result=revision; List<string> keys=new List<string>(stock.Keys); keys.Sort(StringComparer.Ordinal); for (int i=0;i<keys.Count;i++) result+=";"+keys[i]+"="+Mathf.Clamp(stock[keys[i]],0,40); return result; }
    /// <summary>
    /// The tier is the position plus one of the last boss key that is set, not a count of keys. If
    /// only "defeated_bonemass" is set, the result is 3. Without a ZoneSystem the result is 0.
    /// </summary>
    internal static int UnlockedTier() { if (ZoneSystem.instance==null) return 0; string[] keys={"defeated_eikthyr","defeated_gdking","defeated_bonemass","defeated_dragon","defeated_goblinking","defeated_queen","defeated_fader"}; int t=0; for (int i=0;i<keys.Length;i++) if (ZoneSystem.instance.GetGlobalKey(keys[i])) t=i+1; return t; }
    internal static Dictionary<string,int> Generate(NpcProfession profession,int tier,System.Random random,Predicate<string> exists) { return Generate(profession,tier,random,exists,false); }
    /// <summary>
    /// Only these six low-tier weapons can appear in a blacksmith's generated stock.
    /// </summary>
    internal static bool IsWeapon(string prefab)
    {
        return prefab=="Club"||prefab=="KnifeFlint"||prefab=="SpearFlint"||
            prefab=="SwordBronze"||prefab=="MaceBronze"||prefab=="SpearBronze";
    }
    /// <summary>
    /// True for Blacksmith rows whose minimum and maximum are both 1, which covers the whole weapon
    /// block, including the six in IsWeapon.
    /// </summary>
    internal static bool IsCommissionWeapon(string prefab)
    {
        NpcTradeDefinition item=Find(prefab);
        return item!=null&&item.Profession==NpcProfession.Blacksmith&&
            item.Minimum==1&&item.Maximum==1;
    }
    /// <summary>
    /// Uses a neutral mood score of 50 and an unknown wellbeing state.
    /// </summary>
    internal static Dictionary<string,int> Generate(NpcProfession profession,int tier,System.Random random,Predicate<string> exists,bool improved) { return Generate(profession,tier,random,exists,improved,50,false); }
    internal static Dictionary<string,int> Generate(NpcProfession profession,int tier,System.Random random,Predicate<string> exists,bool improved,int score,bool known)
    {
        var result=new Dictionary<string,int>(StringComparer.Ordinal);
        var pool=new List<NpcTradeDefinition>();
        var premium=new List<NpcTradeDefinition>();
        // Fishermen have a 20% chance of an empty day.
        if (profession==NpcProfession.Fisherman && random.Next(100)<20) return result;
        // Random.Next excludes its upper bound, so fishermen get 1–3 items, traders 5–7 and the
        // other professions 4–5.
        int items=profession==NpcProfession.Fisherman?random.Next(1,4):profession==NpcProfession.Trader?random.Next(5,8):random.Next(4,6);
        // Keeps rows for this profession whose tier is unlocked and whose prefab passes the exists
        // check. It drops commission weapons other than the six basic ones. Blacksmith weapons go
        // to a separate premium list. Traders always get Wood and Resin at 20–40 each, and these
        // count toward the item total.
        for (int i=0;i<Definitions.Length;i++) { NpcTradeDefinition d=Definitions[i]; if (d.Profession!=profession || d.Tier>tier || !exists(d.Prefab) || (IsCommissionWeapon(d.Prefab) && !IsWeapon(d.Prefab))) continue; if (profession==NpcProfession.Blacksmith&&IsWeapon(d.Prefab)) { premium.Add(d); continue; } if (profession==NpcProfession.Trader && (d.Prefab=="Wood"||d.Prefab=="Resin")) { result[d.Prefab]=random.Next(d.Minimum,d.Maximum+1); continue; } pool.Add(d); }
        if (profession==NpcProfession.Blacksmith)
        {
            // One or two weapons. For a blacksmith the result is still empty here, so Count counts
            // weapons only, and they also count toward the 4–5 item total.
            int weapons=random.Next(1,3);
            while (result.Count<weapons && premium.Count>0)
            { int picked=Choose(premium,random,score,known); result[premium[picked].Prefab]=1; premium.RemoveAt(picked); }
        }
        // A matching stock request lets a trader or tavernkeeper, with a mood-based chance, get
        // one item from the highest tier available in the pool.
        if (improved && (profession==NpcProfession.Trader||profession==NpcProfession.Tavernkeeper)
            && random.Next(100)<NpcProfessionMoodPolicy.RequestChance(profession,score,known))
        {
            int top=NpcProfessionMoodPolicy.HighestAvailableTier(profession,tier,pool,exists);
            List<NpcTradeDefinition> tiered=pool.FindAll(d=>d.Tier==top);
            if (tiered.Count>0)
            {
                NpcTradeDefinition chosen=tiered[Choose(tiered,random,score,known)];
                result[chosen.Prefab]=random.Next(chosen.Minimum,chosen.Maximum+1);
                // The guaranteed item leaves the pool so the weighted fill cannot pick it again.
                pool.Remove(chosen);
            }
        }
        // Weighted pick without replacement until the total is reached. Rows above tier 0 have
        // their weight scaled by the mood multiplier, rounded, with a minimum of 1. For example,
        // weights 100 (tier 0) and 60 (tier 1) with a multiplier of 1.5 become 100 and 90, total
        // 190. A roll of 120 leaves 20 after the first row and goes negative at the second.
        // Amounts run from minimum to maximum inclusive.
        while (result.Count<items && pool.Count>0) { int total=0; for(int i=0;i<pool.Count;i++) total+=Math.Max(1,(int)Math.Round(pool[i].Weight*(pool[i].Tier>0?NpcProfessionMoodPolicy.AdvancedWeightMultiplier(score,known):1))); int r=random.Next(total),chosen=0; for(int i=0;i<pool.Count;i++) { r-=Math.Max(1,(int)Math.Round(pool[i].Weight*(pool[i].Tier>0?NpcProfessionMoodPolicy.AdvancedWeightMultiplier(score,known):1))); if(r<0){chosen=i;break;} } NpcTradeDefinition d=pool[chosen]; pool.RemoveAt(chosen); result[d.Prefab]=random.Next(d.Minimum,d.Maximum+1); }
        return result;
    }
    /// <summary>
    /// Uses the same weighting as the fill loop. The callers only pass non-empty lists, because an
    /// empty list would return -1.
    /// </summary>
    private static int Choose(List<NpcTradeDefinition> pool,System.Random random,int score,bool known)
    {
        double multiplier=NpcProfessionMoodPolicy.AdvancedWeightMultiplier(score,known);
        int total=0; for(int i=0;i<pool.Count;i++) total+=Math.Max(1,(int)Math.Round(pool[i].Weight*(pool[i].Tier>0?multiplier:1)));
        int roll=random.Next(total);
        for(int i=0;i<pool.Count;i++) { roll-=Math.Max(1,(int)Math.Round(pool[i].Weight*(pool[i].Tier>0?multiplier:1))); if(roll<0)return i; }
        return pool.Count-1;
    }
    internal static string EnsureRestocked(RoleplayNpc npc)
    {
        // Without a valid view the stock is treated as empty.
        ZDO z=GetZdo(npc); if (z==null) return string.Empty;
        string data=z.GetString(NpcPersistence.TraderStock,string.Empty);
        // Only the server that also owns the NPC view regenerates stock, and only once the world
        // and ObjectDB exist. Everyone else gets the stored string unchanged.
        if (ZNet.instance==null||!ZNet.instance.IsServer()||!npc.View.IsOwner()||EnvMan.instance==null||ObjectDB.instance==null) return data;
        if (npc.Profession==NpcProfession.Fisherman) return NpcFisherStock.Ensure(npc);
        // The outcome is recorded against the old stock before any regeneration replaces it.
        int day=EnvMan.instance.GetDay(); NpcStockRequests.RememberOutcome(npc,data);
        // The revision splits on ':' as "v2", profession, day and the rest. The day at index 2
        // raises the recorded restock day if it is higher, so a lagging restock-day value cannot
        // force an early regeneration.
        string[] oldParts=Revision(data).Split(':');
        int oldDay;
        if (oldParts.Length>=4&&int.TryParse(oldParts[2],out oldDay)&&oldDay>z.GetInt(NpcPersistence.TraderRestockDay,-1)) z.Set(NpcPersistence.TraderRestockDay,oldDay,false);
        string prefix="v2:"+(int)npc.Profession+":";
        // Regenerates when the stored stock belongs to another profession or is invalid, or when
        // the game day has moved past the recorded restock day. For example, a restock day of 12
        // on day 13 regenerates.
        if (!Revision(data).StartsWith(prefix,StringComparison.Ordinal) || day>z.GetInt(NpcPersistence.TraderRestockDay,-1))
        {
            // A due request supplies its own seed, so its stock comes out the same each time.
            // Otherwise a random GUID hash seeds the generator.
            NpcStockRequest request=NpcStockRequests.Due(npc,day);
            int unlocked=UnlockedTier();
            // Tavernkeepers are further limited to the foods their facilities allow.
            Predicate<string> facilities=npc.Profession==NpcProfession.Tavernkeeper?NpcTavernMenu.AvailableFoods(npc):null;
            Predicate<string> itemAvailable=name=>ObjectDB.instance.GetItemPrefab(name)!=null&&
                (facilities==null||facilities(name));
            var wellbeing=NpcWellbeing.Assess(npc);
            // The request boost applies only when the request is for this NPC's profession, and
            // never to blacksmiths.
            var stock=Generate(npc.Profession,unlocked,new System.Random(request==null?Guid.NewGuid().GetHashCode():request.Seed),itemAvailable,request!=null&&request.Profession==npc.Profession&&npc.Profession!=NpcProfession.Blacksmith,wellbeing.Score,wellbeing.Known);
            string requestState=NpcStockRequests.Apply(request,npc.Profession,unlocked,stock,itemAvailable,wellbeing.Score,wellbeing.Known);
            // The new GUID, written as 32 hex digits, makes each restock's revision unique even on
            // the same day. Request state is appended after it, inside the revision head.
            data=Serialize(stock,prefix+day+":"+Guid.NewGuid().ToString("N")+requestState);
            // Math.Max keeps the recorded restock day from ever going backwards.
            z.Set(NpcPersistence.TraderStock,data); z.Set(NpcPersistence.TraderRestockDay,Math.Max(day,z.GetInt(NpcPersistence.TraderRestockDay,-1)),false);
            NpcStockRequests.RememberOutcome(npc,data);
        }
        return data;
    }
    internal static bool TryTake(RoleplayNpc npc,string prefab,string revision,out NpcTradeDefinition definition,out int remaining,out string stockData)
    {
        // Restocking runs first, so an old revision from a previous day no longer matches and the
        // take is refused.
        definition=Find(prefab); remaining=0; stockData=EnsureRestocked(npc);
        ZDO z=GetZdo(npc);
        // Refuses unknown prefabs, items above the unlocked tier, a stale revision, and any caller
        // that is not the owning server.
        if (definition==null||definition.Tier>UnlockedTier()||z==null||Revision(stockData)!=revision||ZNet.instance==null||!ZNet.instance.IsServer()||!npc.View.IsOwner()) return false;
        var stock=Parse(stockData); int amount; if (!stock.TryGetValue(prefab,out amount)||amount<=0) return false;
        // Takes one unit and writes it back under the same revision. For example, a count of 3
        // leaves remaining at 2, and stockData returns the updated string.
        remaining=amount-1; stock[prefab]=remaining; stockData=Serialize(stock,revision); z.Set(NpcPersistence.TraderStock,stockData); return true;
    }
    internal static bool Restore(ZDOID npcId,string prefab,string revision)
    {
        if (ZNet.instance==null||!ZNet.instance.IsServer()) return false;
        // False means the call could not act: not the server, or the ZDO is missing or not owned.
        ZDO z=ZDOMan.instance==null?null:ZDOMan.instance.GetZDO(npcId); if (z==null||!z.IsOwner()) return false;
        string data=z.GetString(NpcPersistence.TraderStock,string.Empty);
        // Returns true without changes when the stock has been replaced or a new day has begun, so
        // a refund never lands in fresh stock.
        if (Revision(data)!=revision||(EnvMan.instance!=null&&EnvMan.instance.GetDay()>z.GetInt(NpcPersistence.TraderRestockDay,-1))) return true;
        var stock=Parse(data); int amount; if (!stock.TryGetValue(prefab,out amount)) return true;
        // Only prefabs still listed are refilled, including those at zero, and the count stays
        // capped at 40.
        stock[prefab]=Mathf.Min(40,amount+1); z.Set(NpcPersistence.TraderStock,Serialize(stock,revision)); return true;
    }
    internal static int CountAvailable(string data)
    {
        int count=0;
        // Sums the parsed counts, so invalid or empty data counts as 0.
        foreach (var stock in Parse(data)) count+=stock.Value;
        return count;
    }
    private static ZDO GetZdo(RoleplayNpc npc) { return npc==null||npc.View==null||!npc.View.IsValid()?null:npc.View.GetZDO(); }
}
