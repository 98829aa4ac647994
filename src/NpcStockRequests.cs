/*
 * Records one pending stock request per NPC in its networked ZDO as a pipe-separated string
 * (day|profession|seed|metal|receipt), with a separate outcome string that begins with that
 * request's seed. Accept writes the request after CanAccept checks the profession, unlocked tier
 * and available prefabs, and that any earlier request from a previous day already has an outcome.
 * On a later restock, Due hands back the request. Apply changes the stock dictionary from the seed
 * and returns a ':request:seed:yes|no' tag, and RememberOutcome copies that tag from the stock
 * revision into the outcome key. GetOutcomeLine turns the stored outcome into a spoken line on the
 * restock day.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs;

internal static class NpcStockRequests
{
    /// <summary>
    /// Metals a blacksmith commission can name; each has a tier in MetalTier and a weapon list in
    /// CommissionWeapons.
    /// </summary>
    internal static readonly string[] SupportedMetals = { "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew" };
    /// <summary>
    /// Both keys are integer hashes of fixed strings, so request and outcome live apart and an
    /// outcome is matched to the current request only by its seed prefix.
    /// </summary>
    private static readonly int RequestKey = "rpnpc_stock_request_v1".GetStableHashCode();
    private static readonly int OutcomeKey = "rpnpc_stock_outcome_v1".GetStableHashCode();
    /// <summary>
    /// Unknown metals give -1, which CanAccept and Apply treat as not commissionable; there is no
    /// tier 5, so FlametalNew needs unlocked tier 6.
    /// </summary>
    internal static int MetalTier(string metal) => metal switch
    {
        "Bronze" => 1, "Iron" => 2, "Silver" => 3, "BlackMetal" => 4, "FlametalNew" => 6, _ => -1
    };
    /// <summary>
    /// Candidate weapon prefabs per metal; an unknown metal gives an empty array, and callers keep
    /// only names whose prefab exists.
    /// </summary>
    internal static string[] CommissionWeapons(string metal) => metal switch
    {
        "Bronze" => new[] { "SwordBronze", "MaceBronze", "SpearBronze" },
        "Iron" => new[] { "SwordIron", "MaceIron", "AtgeirIron" },
        "Silver" => new[] { "SwordSilver", "SpearWolfFang" },
        "BlackMetal" => new[] { "SwordBlackmetal", "KnifeBlackMetal", "AtgeirBlackmetal" },
        "FlametalNew" => new[] { "SwordNiedhogg", "MaceEldner", "SpearSplitner" },
        _ => new string[0]
    };
    /// <summary>
    /// Coins quoted for a request: 100 for Trader or Tavernkeeper, 0 for every other profession.
    /// </summary>
    internal static int QuoteCoins(NpcProfession profession) => profession switch
    {
        NpcProfession.Trader or NpcProfession.Tavernkeeper => 100,
        _ => 0
    };

    /// <summary>
    /// Returns null unless the NPC, its view and the view's validity are all present; every read
    /// and write below goes through this.
    /// </summary>
    private static ZDO Data(RoleplayNpc npc) =>
        npc != null && npc.View != null && npc.View.IsValid() ? npc.View.GetZDO() : null;

    /// <summary>
    /// Writing needs the owning view on the server and an environment manager reporting a
    /// non-negative day, since the record stores that day.
    /// </summary>
    private static bool CanWrite(RoleplayNpc npc) =>
        Data(npc) is not null && npc.View.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer() &&
        EnvMan.instance != null && EnvMan.instance.GetDay() >= 0;

    private static NpcStockRequest Read(RoleplayNpc npc)
    {
        return ReadRecord(Data(npc));
    }
    /// <summary>
    /// Parses the stored record and returns null when the key is empty or malformed, e.g. an empty
    /// string splits into one part and fails the five-part check; metal and receipt stay raw
    /// strings.
    /// </summary>
    private static NpcStockRequest ReadRecord(ZDO zdo)
    {
        if (zdo is null) return null;
        var parts = zdo.GetString(RequestKey, string.Empty).Split('|');
        if (parts.Length != 5 || !int.TryParse(parts[0], out var day) ||
            !int.TryParse(parts[1], out var profession) || !int.TryParse(parts[2], out var seed)) return null;
        return new NpcStockRequest { Day = day, Profession = (NpcProfession)profession, Seed = seed, Metal = parts[3], Receipt = parts[4] };
    }
    /// <summary>
    /// True only when a non-empty token equals the stored receipt, which lets Accept treat a
    /// repeated token as already done.
    /// </summary>
    internal static bool HasAccepted(RoleplayNpc npc, string receiptToken)
    {
        var request = Read(npc);
        return !string.IsNullOrEmpty(receiptToken) && request is not null && request.Receipt == receiptToken;
    }
    /// <summary>
    /// A request stays unfulfilled while the outcome does not start with its seed and a colon, e.g.
    /// seed 42 is fulfilled by '42:yes' but not by '421:yes'.
    /// </summary>
    internal static bool HasUnfulfilled(RoleplayNpc npc)
    {
        NpcStockRequest request = Read(npc);
        return request is not null &&
            !Data(npc).GetString(OutcomeKey, string.Empty).StartsWith(request.Seed + ":", StringComparison.Ordinal);
    }
    /// <summary>
    /// ZDO-only variant: a null ZDO counts as unfulfilled, an empty request key as fulfilled, and a
    /// non-empty but unparsable request as unfulfilled.
    /// </summary>
    internal static bool HasUnfulfilledRecord(ZDO zdo)
    {
        if (zdo is null) return true;
        string requestText = zdo.GetString(RequestKey, string.Empty);
        if (string.IsNullOrEmpty(requestText)) return false;
        NpcStockRequest request = ReadRecord(zdo);
        return request is null ||
            !zdo.GetString(OutcomeKey, string.Empty).StartsWith(request.Seed + ":", StringComparison.Ordinal);
    }
    /// <summary>
    /// Checks in order: writable and a merchant, then the metal argument fits the profession, then
    /// profession-specific availability, then the daily gating.
    /// </summary>
    internal static bool CanAccept(RoleplayNpc npc, string metal, bool quotedPayment = false)
    {
        if (!CanWrite(npc) || !NpcProfessionUtility.IsMerchant(npc.Profession)) return false;
        // Blacksmiths need a tiered metal, fishermen a bait, and every other merchant must pass an
        // empty string.
        if (npc.Profession == NpcProfession.Blacksmith ? MetalTier(metal) < 0 :
            npc.Profession == NpcProfession.Fisherman ? !NpcFishingCatalog.IsBait(metal) :
            !string.IsNullOrEmpty(metal)) return false;
        if (npc.Profession == NpcProfession.Blacksmith)
        {
            // The metal's tier must be unlocked and at least one commission weapon prefab must
            // exist, otherwise Apply could never stock one.
            if (NpcTraderStock.UnlockedTier() < MetalTier(metal) || ObjectDB.instance == null) return false;
            bool any = false;
            foreach (string name in CommissionWeapons(metal))
            {
                if (ObjectDB.instance.GetItemPrefab(name) != null) any = true;
            }
            if (!any) return false;
        }
        else if (npc.Profession == NpcProfession.Fisherman)
        {
            if (NpcFishingCatalog.Tier(metal) > NpcTraderStock.UnlockedTier()) return false;
            // With quotedPayment the live water check is skipped; otherwise the NPC's AI must
            // report fishing water where the bait is local, and the bait must map to some fish.
            if (!quotedPayment)
            {
                var ai = npc.GetComponent<RoleplayNpcAI>();
                if (ai == null || !ai.FishingWaterReady(out Vector3 waterPosition) ||
                    !NpcFishingCatalog.LocalBait(metal, waterPosition) ||
                    NpcFishingCatalog.Tier(metal) > NpcTraderStock.UnlockedTier() ||
                    NpcFishingCatalog.FishForBait(metal).Count == 0) return false;
            }
        }
        else
        {
            // Other merchants need at least one definition of their own profession with a positive
            // tier no higher than the unlocked cap and an existing prefab.
            int cap = NpcTraderStock.UnlockedTier();
            bool available = false;
            if (ObjectDB.instance != null)
            {
                foreach (NpcTradeDefinition definition in NpcTraderStock.GetDefinitions())
                {
                    if (definition.Profession == npc.Profession && definition.Tier > 0 && definition.Tier <= cap &&
                        ObjectDB.instance.GetItemPrefab(definition.Prefab) != null) available = true;
                }
            }
            if (!available) return false;
        }
        // Restocks before reading the restock day, so the comparison below uses the value
        // EnsureRestocked leaves.
        NpcTraderStock.EnsureRestocked(npc);
        ZDO zdo = Data(npc);
        int today = EnvMan.instance.GetDay();
        NpcStockRequest previous = Read(npc);
        // Allowed when today is not before the restock day and either there is no request or the
        // previous one is from an earlier day and already has a matching outcome; e.g. a day-10
        // request with no outcome blocks every later day until RememberOutcome stores its seed.
        return today >= zdo.GetInt(NpcPersistence.TraderRestockDay, -1) &&
            (previous == null || today > previous.Day &&
             !string.IsNullOrEmpty(zdo.GetString(OutcomeKey, string.Empty)) &&
             zdo.GetString(OutcomeKey, string.Empty).StartsWith(previous.Seed + ":", StringComparison.Ordinal));
    }
    internal static bool Accept(RoleplayNpc npc, string metal, string receiptToken, bool quotedPayment = false)
    {
        // Tokens must be 1 to 128 characters and free of '|', because the record is split on that
        // character.
        if (!CanWrite(npc) || string.IsNullOrEmpty(receiptToken) || receiptToken.Length > 128 ||
            receiptToken.IndexOf('|') >= 0) return false;
        // The same token returns true without rewriting, so a retried accept does not create a
        // second request.
        if (HasAccepted(npc, receiptToken)) return true;
        if (!CanAccept(npc, metal, quotedPayment)) return false;
        // The seed is the hash of a new GUID; it ties the outcome to this request and seeds
        // Apply's random rolls.
        Data(npc).Set(RequestKey, EnvMan.instance.GetDay() + "|" + (int)npc.Profession + "|" +
            Guid.NewGuid().GetHashCode() + "|" + metal + "|" + receiptToken);
        return true;
    }
    /// <summary>
    /// Returns the request only on a day after it was made and only while no outcome carries its
    /// seed; e.g. accepted on day 7, day 7 gives null and day 8 gives the request.
    /// </summary>
    internal static NpcStockRequest Due(RoleplayNpc npc, int day)
    {
        NpcStockRequest request = Read(npc);
        if (request == null || day <= request.Day) return null;
        string outcome = Data(npc).GetString(OutcomeKey, string.Empty);
        return outcome.StartsWith(request.Seed + ":", StringComparison.Ordinal) ? null : request;
    }
    /// <summary>
    /// Uses score 50 and known false for the mood-policy chance.
    /// </summary>
    internal static string Apply(NpcStockRequest request, NpcProfession profession, int tier,
        Dictionary<string, int> stock, Predicate<string> exists)
    {
        return Apply(request, profession, tier, stock, exists, 50, false);
    }
    /// <summary>
    /// Mutates stock by profession and returns a tag for any non-null request; a profession
    /// mismatch still yields a 'no' tag.
    /// </summary>
    internal static string Apply(NpcStockRequest request, NpcProfession profession, int tier,
        Dictionary<string, int> stock, Predicate<string> exists, int score, bool known)
    {
        if (request == null) return string.Empty;
        bool extraWork = false;
        if (request.Profession == profession &&
            profession == NpcProfession.Blacksmith && MetalTier(request.Metal) >= 0 &&
            tier >= MetalTier(request.Metal))
        {
            // Seeding from the request seed XOR a fixed constant makes the chance roll and the
            // weapon pick repeat identically for the same request.
            var rolled = new System.Random(request.Seed ^ 190734863);
            // Percent roll against the mood-policy chance for this profession, score and
            // familiarity.
            if (rolled.Next(100) < NpcProfessionMoodPolicy.RequestChance(profession, score, known))
            {
                var names = new List<string>();
                foreach (string name in CommissionWeapons(request.Metal))
                {
                    if (exists(name)) names.Add(name);
                }
                if (names.Count > 0)
                {
                    string chosen = names[rolled.Next(names.Count)];
                    var removable = new List<string>();
                    foreach (string name in stock.Keys)
                    {
                        if (NpcTraderStock.IsCommissionWeapon(name)) removable.Add(name);
                    }
                    removable.Sort(StringComparer.Ordinal);
                    // To make room, drop the alphabetically first commission weapon already
                    // stocked; failing that, drop the first key once stock holds five entries. An
                    // already stocked chosen weapon just resets to 1.
                    if (!stock.ContainsKey(chosen) && removable.Count > 0) stock.Remove(removable[0]);
                    else if (!stock.ContainsKey(chosen) && stock.Count >= 5)
                    {
                        var keys = new List<string>(stock.Keys);
                        keys.Sort(StringComparer.Ordinal); stock.Remove(keys[0]);
                    }
                    stock[chosen] = 1;
                    extraWork = true;
                }
            }
        }
        else if (request.Profession == profession &&
            profession == NpcProfession.Fisherman && NpcFishingCatalog.IsBait(request.Metal))
        {
            List<string> pool = NpcFishingCatalog.FishForBait(request.Metal);
            // Keeps fish defined for fishermen at or below the tier whose prefab exists, and drops
            // any already held at 3 or more.
            pool.RemoveAll(name =>
            {
                NpcTradeDefinition definition = NpcTraderStock.Find(name);
                return definition == null || definition.Profession != NpcProfession.Fisherman ||
                    definition.Tier > tier || !exists(name) || (stock.ContainsKey(name) && stock[name] >= 3);
            });
            // Same seed derivation as the blacksmith branch, so the roll and pick repeat for this
            // request.
            var rolled = new System.Random(request.Seed ^ 190734863);
            if (NpcFishingCatalog.Tier(request.Metal) <= tier && pool.Count > 0 &&
                rolled.Next(100) < NpcProfessionMoodPolicy.RequestChance(profession, score, known))
            {
                string chosen = pool[rolled.Next(pool.Count)];
                // A new fish evicts the alphabetically first key once stock holds three entries.
                if (!stock.ContainsKey(chosen) && stock.Count >= 3)
                {
                    var keys = new List<string>(stock.Keys); keys.Sort(StringComparer.Ordinal);
                    stock.Remove(keys[0]);
                }
                stock.TryGetValue(chosen, out int held);
                // Next excludes its upper bound, so the count is raised to between held+1 and 3;
                // filtering keeps held below 3, so the range is never empty, e.g. held 1 gives 2
                // or 3.
                stock[chosen] = rolled.Next(held + 1, 4);
                extraWork = true;
            }
        }
        else if (request.Profession == profession &&
            (profession == NpcProfession.Trader || profession == NpcProfession.Tavernkeeper) && tier > 0)
        {
            // Traders and tavernkeepers change no stock; the request counts as worked when a
            // positive count of one of their items at the highest available tier is already
            // stocked.
            int highest = NpcProfessionMoodPolicy.HighestAvailableTier(profession, tier,
                NpcTraderStock.GetDefinitions(), exists);
            foreach (string name in stock.Keys)
            {
                NpcTradeDefinition definition = NpcTraderStock.Find(name);
                if (definition != null && definition.Profession == profession &&
                    highest > 0 && definition.Tier == highest && stock[name] > 0)
                {
                    extraWork = true;
                    break;
                }
            }
        }
        // E.g. seed 42 with extra work gives ':request:42:yes', which RememberOutcome later stores
        // as '42:yes'.
        return ":request:" + request.Seed + ":" + (extraWork ? "yes" : "no");
    }
    /// <summary>
    /// Stores the outcome only when its seed matches the current request, so a tag left from an
    /// older request is ignored.
    /// </summary>
    internal static void RememberOutcome(RoleplayNpc npc, string stockData)
    {
        if (!CanWrite(npc)) return;
        string revision = NpcTraderStock.Revision(stockData);
        int index = revision.IndexOf(":request:", StringComparison.Ordinal);
        if (index < 0) return;
        string outcome = revision.Substring(index + ":request:".Length);
        NpcStockRequest request = Read(npc);
        if (request != null && outcome.StartsWith(request.Seed + ":", StringComparison.Ordinal))
            Data(npc).Set(OutcomeKey, outcome);
    }
    internal static string GetOutcomeLine(RoleplayNpc npc)
    {
        var zdo = Data(npc); var request = Read(npc);
        // Speaks only on a day after the request, on the current restock day, for the same
        // profession, and when the stored stock revision carries this request's tag.
        if (zdo == null || request == null || npc.Profession != request.Profession || EnvMan.instance == null ||
            EnvMan.instance.GetDay() <= request.Day ||
            EnvMan.instance.GetDay() != zdo.GetInt(NpcPersistence.TraderRestockDay, -1) ||
            NpcTraderStock.Revision(zdo.GetString(NpcPersistence.TraderStock, string.Empty))
                .IndexOf(":request:" + request.Seed + ":", StringComparison.Ordinal) < 0)
            return string.Empty;
        string outcome = zdo.GetString(OutcomeKey, string.Empty);
        if (!outcome.StartsWith(request.Seed + ":", StringComparison.Ordinal)) return string.Empty;
        // Only a ':yes' suffix counts as success; any other suffix picks the failure line.
        bool worked = outcome.EndsWith(":yes", StringComparison.Ordinal);
        if (request.Profession == NpcProfession.Fisherman)
            return worked ? "The bait brought in a better catch. Have a look at the fish." :
                            "The bait did not bring a better catch this time.";
        if (request.Profession == NpcProfession.Blacksmith)
            return worked ? "Those metal bars worked well. I managed to forge a sound weapon from them." :
                            "I could not get a sound weapon from that batch. I will not sell you flawed work.";
        if (request.Profession == NpcProfession.Tavernkeeper)
            return worked ? "I found something finer for the menu. Have a look." :
                            "I could not find better ingredients this time. Sorry, friend.";
        // Traders, and any profession not matched above, get the general goods lines.
        return worked ? "There are finer goods to be had now. Take a look while they last." :
                        "Nothing finer to offer this time. Sorry, friend.";
    }
}
