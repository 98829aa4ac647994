/*
 * Manages the Fisherman's trader stock, which is stored as a string in the NPC's ZDO. Writes
 * happen only when CanWrite passes: the NPC must be the owned view on the server and the day must
 * be known. Ensure writes a "v2:6:<day>:pending" placeholder once per day. CompleteSession
 * replaces a pending placeholder with a generated catch, optionally shaped by a due bait request.
 * CloseShift zeroes whatever catch is left and stamps the supper day. OffDuty and EmptyLine read
 * the same stock string and supper stamp to pick an explanatory line.
 */
namespace RoleplayNPCs
{
    /// <summary>Owner-authoritative Fisherman shift boundaries.</summary>
    internal static class NpcFisherStock
    {
        /// <summary>
        /// Holds the day on which leftover catch went into supper; OffDuty compares it with the
        /// current day.
        /// </summary>
        private static readonly int SupperDayKey = "RPNPC_FishSupperDay".GetStableHashCode();
        private static bool CanWrite(RoleplayNpc npc) { return npc != null && npc.Profession == NpcProfession.Fisherman && npc.View != null && npc.View.IsValid() && npc.View.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer() && EnvMan.instance != null && EnvMan.instance.GetDay() >= 0; }

        /// <summary>Convert a finished shift's unsold catch into supper, unless an awaited fish order remains reserved.</summary>
        internal static void CloseShift(RoleplayNpc npc)
        {
            // A reserved order blocks the close, so fish awaited by a request are not zeroed.
            if (!CanWrite(npc) || NpcProfessionProtocol.HasReservedStock(npc)) return;
            ZDO zdo = npc.View.GetZDO(); string stockData = zdo.GetString(NpcPersistence.TraderStock, "");
            if (NpcTraderStock.CountAvailable(stockData) <= 0) return;
            System.Collections.Generic.Dictionary<string, int> stock = NpcTraderStock.Parse(stockData);
            // Keys are copied into a list because assigning through the dictionary while
            // enumerating Keys would break the enumerator. Counts are set to zero rather than
            // removed, so Parse still finds species and readers treat the shop as sold out, not
            // unfished.
            foreach (string item in new System.Collections.Generic.List<string>(stock.Keys)) stock[item] = 0;
            // The existing revision is kept, so Ensure still sees today's catch and does not reset
            // the stock to pending.
            zdo.Set(NpcPersistence.TraderStock, NpcTraderStock.Serialize(stock, NpcTraderStock.Revision(stockData)));
            zdo.Set(SupperDayKey, EnvMan.instance.GetDay(), false);
            RoleplayNPCPlugin.DebugLog("[Fishing] " + npc.DisplayName + ": unsold catch used for supper after shift.");
        }

        /// <summary>Separate a sold-out catch from one that has not been fished yet.</summary>
        internal static string OffDuty(RoleplayNpc npc)
        {
            ZDO zdo = npc.View.GetZDO();
            // A supper stamp matching today takes priority. The default -1 never equals a day that
            // CanWrite allowed to be written.
            if (EnvMan.instance != null && zdo.GetInt(SupperDayKey, -1) == EnvMan.instance.GetDay())
                return "The fish left over went into supper. We shall see what the next catch brings.";
            string stockData = zdo.GetString(NpcPersistence.TraderStock, "");
            // Species present but none available means the catch sold out. An empty parse falls
            // through to the generic off-duty line.
            if (NpcTraderStock.Parse(stockData).Count > 0 && NpcTraderStock.CountAvailable(stockData) == 0)
                return "The last fish is gone. Try me after my next catch.";
            return "My line is put away for now. Find me when I am fishing again.";
        }

        /// <summary>Create today's generation handoff without replacing a catch already recorded.</summary>
        internal static string Ensure(RoleplayNpc npc)
        {
            if (npc == null || npc.View == null || !npc.View.IsValid()) return string.Empty;
            ZDO zdo = npc.View.GetZDO(); string stockData = zdo.GetString(NpcPersistence.TraderStock, "");
            // Callers that cannot write get the stored data unchanged.
            if (!CanWrite(npc)) return stockData;
            string prefix = "v2:6:";
            NpcStockRequests.RememberOutcome(npc, stockData);
            int day = EnvMan.instance.GetDay();
            string[] parts = NpcTraderStock.Revision(stockData).Split(':');
            int generatedDay;
            // parts[2] is the generation day. Example: revision "v2:6:12:pending" on day 12 splits
            // into four parts and is kept; on day 13 it is replaced by "v2:6:13:pending".
            if (stockData.StartsWith(prefix, System.StringComparison.Ordinal) && parts.Length >= 4 && int.TryParse(parts[2], out generatedDay) && generatedDay >= day)
            {
                NpcStockRequests.RememberOutcome(npc, stockData);
                return stockData;
            }
            stockData = prefix + day + ":pending";
            // The restock day is recorded alongside the new placeholder.
            zdo.Set(NpcPersistence.TraderStock, stockData); zdo.Set(NpcPersistence.TraderRestockDay, day, false);
            return stockData;
        }

        /// <summary>Generate the day's fishing settlement after the player closes fish trade.</summary>
        internal static void CompleteSession(RoleplayNpc npc, UnityEngine.Vector3 castPoint)
        {
            if (!CanWrite(npc)) return;
            string pending = Ensure(npc);
            // Only a pending placeholder gets filled; once today's catch exists the method
            // returns, so the catch is generated at most once per day.
            if (!NpcTraderStock.Revision(pending).EndsWith(":pending", System.StringComparison.Ordinal)) return;
            int day = EnvMan.instance.GetDay(), tier = NpcTraderStock.UnlockedTier();
            NpcStockRequest request = NpcStockRequests.Due(npc, day);
            System.Collections.Generic.List<string> local = NpcFishingCatalog.LocalFish(castPoint, tier);
            // When no fish are local to the cast point, the placeholder stays pending, and
            // EmptyLine reports that no catch has come in yet.
            if (local.Count == 0) return;
            // Seeding from the unique id and the day gives the same random sequence for the same
            // NPC on the same day.
            System.Random random = new System.Random((npc.UniqueId + ":" + day).GetStableHashCode());
            NpcWellbeingAssessment mood = NpcWellbeing.Assess(npc);
            System.Collections.Generic.Dictionary<string, int> stock = NpcTraderStock.Generate(NpcProfession.Fisherman, tier,
                random, name => local.Contains(name), false, mood.Score, mood.Known);
            // A request is dropped when its bait is not local to the cast point or its tier
            // exceeds the unlocked tier.
            if (request != null && (!NpcFishingCatalog.LocalBait(request.Metal, castPoint) || NpcFishingCatalog.Tier(request.Metal) > tier)) request = null;
            string outcome = NpcStockRequests.Apply(request, NpcProfession.Fisherman, tier, stock,
                name => local.Contains(name), mood.Score, mood.Known);
            // Replacing "pending" with "catch" plus the outcome makes Ensure keep this stock for
            // the rest of the day.
            string revision = "v2:6:" + day + ":catch" + outcome;
            npc.View.GetZDO().Set(NpcPersistence.TraderStock, NpcTraderStock.Serialize(stock, revision)); npc.View.GetZDO().Set(NpcPersistence.TraderRestockDay, day, false);
            NpcStockRequests.RememberOutcome(npc, npc.View.GetZDO().GetString(NpcPersistence.TraderStock, ""));
            RoleplayNPCPlugin.DebugLog("[Fishing] " + npc.DisplayName + ": day=" + day + "; species=" + stock.Count + "; baitAttempt=" + (request != null));
        }

        /// <summary>Return reasons for an exhausted shop without proving a fishing attempt when no data exists.</summary>
        internal static string EmptyLine(RoleplayNpc npc)
        {
            string stockData = npc.View.GetZDO().GetString(NpcPersistence.TraderStock, "");
            // The checks run in order: a pending placeholder first, then listed species with
            // nothing left, then no species at all.
            if (NpcTraderStock.Revision(stockData).EndsWith(":pending", System.StringComparison.Ordinal)) return "No catch yet. I need some time by the water.";
            if (NpcTraderStock.Parse(stockData).Count != 0) return "The last fish is gone. Try me after my next catch.";
            return "Nothing bit today. Sorry, no fish to sell.";
        }
    }
}
