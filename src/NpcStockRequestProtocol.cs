/*
 * Runs a paid stock request between one player and a resident NPC as a small handshake that
 * retries until it gets an answer. The player's client keeps one encoded receipt in its custom
 * data and moves it through states 0 quote, 1 uncertain debit, 2 paid, 3 accepted and 4
 * cancelling. Tick resends the action that fits the current state every few seconds. The owning
 * peer answers from a quote stored on the NPC's ZDO and a list of closed tokens, so a repeated or
 * late message gets the same answer again instead of a second acceptance. Items are removed only
 * after a quote reply arrives, and state 1 is saved before the removal.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Static, so the retry timer, counter and quote rate table are shared by all NPCs; a player
    /// holds at most one receipt because it lives under a single custom data key.
    /// </summary>
    internal static class NpcStockRequestProtocol
    {
        private const string RequestRpc = "RPNPC_StockRequest";
        private const string ReplyRpc = "RPNPC_StockRequestReply";
        private const string ReceiptKey = "RPNPC_StockPaymentReceipt";
        /// <summary>
        /// With the 5 second interval, a receipt left at state 0 gets five quote sends, then is
        /// cancelled on the sixth tick, about 25 seconds after the first send.
        /// </summary>
        private const int MaxAttempts = 6;
        private const float RetryInterval = 5f;
        /// <summary>
        /// Compared against ZNet time in DateTime ticks of 100 ns, so 1,200,000,000 ticks gives the
        /// player 120 seconds to pay.
        /// </summary>
        private const long QuoteLifetime = 1200000000L;
        /// <summary>
        /// Client-side limit between player and NPC when paying; the server checks nearness on its
        /// own with 6 units.
        /// </summary>
        private const float PayDistance = 6f;
        /// <summary>
        /// Cap on entries in the NPC's closed list; the oldest are dropped first.
        /// </summary>
        private const int MaxClosedReceipts = 128;
        /// <summary>
        /// Hashed ZDO keys for the quote and the closed-token list stored on the NPC.
        /// </summary>
        private static readonly int QuoteKey = StringExtensionMethods.GetStableHashCode("RPNPC_StockPaymentQuote");
        private static readonly int ClosedKey = StringExtensionMethods.GetStableHashCode("RPNPC_StockPaymentClosed");
        /// <summary>
        /// Server side: for each sender peer, the unscaled time before which another quote request
        /// (action 0) is ignored.
        /// </summary>
        private static readonly Dictionary<long, float> QuoteRates = new Dictionary<long, float>();
        /// <summary>
        /// The instance the handlers were registered on; a different ZRoutedRpc instance triggers
        /// registration again.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Client retry timer and attempt counter, shared because only one receipt can exist.
        /// </summary>
        private static float nextRetry;
        private static int attempts;

        /// <summary>
        /// Reports any non-empty quote string without decoding it, so an unreadable quote also
        /// counts as unsettled.
        /// </summary>
        internal static bool HasUnsettledQuote(RoleplayNpc npc)
        {
            return npc != null && npc.View != null && npc.View.IsValid() && !string.IsNullOrEmpty(npc.View.GetZDO().GetString(QuoteKey, ""));
        }

        /// <summary>
        /// A null ZDO is reported as unsettled, as is any non-empty quote string.
        /// </summary>
        internal static bool HasUnsettledQuoteRecord(ZDO zdo)
        {
            return zdo == null || !string.IsNullOrEmpty(zdo.GetString(QuoteKey, ""));
        }

        /// <summary>
        /// Builds an administrator text from the NPC-side quote alone, which cannot show whether
        /// the player's items were removed.
        /// </summary>
        internal static string DescribeQuote(RoleplayNpc npc)
        {
            if (npc == null || npc.View == null || !npc.View.IsValid())
            {
                return "Resident network data unavailable.";
            }

            string encoded = npc.View.GetZDO().GetString(QuoteKey, "");
            if (string.IsNullOrEmpty(encoded))
            {
                return npc.DisplayName + ": no outstanding stock quote.";
            }

            Receipt receipt = Decode(encoded);
            if (receipt == null)
            {
                return npc.DisplayName + ": unreadable stock quote; preserve the world save for review.";
            }

            return npc.DisplayName + ": outstanding stock quote; player=" + receipt.PlayerId +
                "; token=" + receipt.Token + "; world=" + receipt.World + "; material=" +
                receipt.Prefab + "; amount=" + receipt.Amount + "; expiryTicks=" + receipt.Expires +
                ". Server quote alone does not prove payment. Compare with that player's rpnpc_payment receipt; do not clear or refund without reconciling both saves.";
        }

        /// <summary>
        /// Can be called repeatedly: it registers only when ZRoutedRpc.instance differs from the
        /// stored one, and then resets the retry counter, timer and rate table so a new session
        /// starts without earlier state.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
            {
                return;
            }

            registered = ZRoutedRpc.instance;
            registered.Register<ZPackage>(RequestRpc, OnRequest);
            registered.Register<ZPackage>(ReplyRpc, OnReply);
            nextRetry = 0f;
            attempts = 0;
            QuoteRates.Clear();
        }

        internal static void Request(RoleplayNpc npc)
        {
            Request(npc, "");
        }

        /// <summary>
        /// Describes the local player's receipt; the state numbers in the text are the ones Tick
        /// and OnReply use.
        /// </summary>
        internal static string DescribePending()
        {
            string encoded;
            if (Player.m_localPlayer == null || !Player.m_localPlayer.m_customData.TryGetValue(ReceiptKey, out encoded))
            {
                return "No outstanding stock payment receipt.";
            }

            Receipt receipt = Decode(encoded);
            if (receipt == null)
            {
                return "Unreadable stock payment receipt. Preserve the player save for administrator review; do not delete it or pay again.";
            }

            return "Stock payment: state=" + receipt.State + " (0 quote, 1 uncertain debit, 2 paid, 3 accepted, 4 cancelling); NPC=" + receipt.Npc +
                "; world=" + receipt.World + "; material=" + receipt.Prefab + "; amount=" + receipt.Amount +
                "; token=" + receipt.Token + ". Retry at the original NPC in the original world. State 1 requires save/inventory review; no automatic refund or second debit.";
        }

        /// <summary>
        /// Server rule for coin quotes: Trader 100 or 30, Tavernkeeper 100 or 25, every other
        /// profession false; for example, a Trader coin quote of 25 is refused at payment.
        /// </summary>
        private static bool ValidCoinQuote(NpcProfession profession, int amount)
        {
            return profession == NpcProfession.Trader ? amount == 100 || amount == 30 : profession == NpcProfession.Tavernkeeper && (amount == 100 || amount == 25);
        }

        /// <summary>
        /// Starts a request or wakes up an existing one. The material name must be a metal for a
        /// Blacksmith and bait for a Fisherman; the server ignores it for other professions.
        /// </summary>
        internal static void Request(RoleplayNpc npc, string metal)
        {
            Register();
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || npc == null || npc.View == null || !npc.View.IsValid() || ZNet.instance == null)
            {
                return;
            }

            string encoded;
            // When a receipt already exists, no new one is made.
            if (player.m_customData.TryGetValue(ReceiptKey, out encoded))
            {
                Receipt existing = Decode(encoded);
                // An unreadable receipt, state 1, or a receipt from another world blocks new
                // requests until it is reviewed.
                if (existing == null || existing.State == 1 || existing.World != ZNet.instance.GetWorldUID())
                {
                    LocalSay(npc, "We must check the earlier payment before making another request.");
                    return;
                }
                // Resetting the counter and timer makes the next Tick resend the action for the
                // stored state, which also restarts a receipt whose attempts ran out.
                attempts = 0;
                nextRetry = 0f;
                LocalSay(npc, "Let me check your earlier request first.");
                return;
            }

            if (npc.Profession == NpcProfession.Blacksmith && !IsMetal(metal))
            {
                return;
            }

            if (npc.Profession == NpcProfession.Fisherman && !NpcFishingCatalog.IsBait(metal))
            {
                return;
            }

            // The new receipt starts at state 0 with Amount and Expires at 0; the quote reply from
            // the server later replaces it with the server's amount and expiry. The "N" GUID gives
            // the 32 hex characters the server requires.
            Receipt receipt = new Receipt
            {
                Token = Guid.NewGuid().ToString("N"),
                Prefab = metal ?? "",
                World = ZNet.instance.GetWorldUID(),
                PlayerId = player.GetPlayerID(),
                Npc = npc.View.GetZDO().m_uid
            };
            // Stored before anything is sent, so Tick can resend if the first message is lost.
            player.m_customData[ReceiptKey] = Encode(receipt);
            attempts = 0;
            nextRetry = 0f;
            // Sends at once instead of waiting for the next tick.
            Tick();
        }

        internal static void Tick()
        {
            Register();
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || ZRoutedRpc.instance == null || Time.unscaledTime < nextRetry || attempts >= MaxAttempts)
            {
                return;
            }

            // The timer moves forward before the receipt checks, so even a tick that sends nothing
            // waits the full interval.
            nextRetry = Time.unscaledTime + RetryInterval;
            string encoded;
            if (!player.m_customData.TryGetValue(ReceiptKey, out encoded))
            {
                return;
            }

            Receipt receipt = Decode(encoded);
            // State 1 is never resent; it waits for review. Receipts for another world or player
            // are left in place untouched.
            if (receipt == null || receipt.State == 1 || receipt.World != ZNet.instance.GetWorldUID() || receipt.PlayerId != player.GetPlayerID())
            {
                return;
            }
            attempts++;
            // Only unpaid quotes are given up; for states 2, 3 and 4 this tick still sends, and
            // later ticks stop at the limit until Request resets the counter.
            if (attempts >= MaxAttempts && receipt.State == 0)
            {
                CancelUnpaid(player, receipt);
                return;
            }
            // Maps state to server action: 0 asks for a quote (0), 2 reports payment (1), 3
            // confirms acceptance (3), 4 cancels (2).
            Send(receipt, receipt.State == 4 ? 2 : receipt.State == 3 ? 3 : receipt.State == 2 ? 1 : 0);
        }

        /// <summary>
        /// The write order must match the reads in OnRequest: action, NPC id, token, character id,
        /// prefab.
        /// </summary>
        private static void Send(Receipt receipt, int action)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(action);
            package.Write(receipt.Npc);
            package.Write(receipt.Token);
            package.Write(ZNet.instance.LocalPlayerCharacterID);
            package.Write(receipt.Prefab ?? "");
            // No target peer is given; OnRequest acts only where ZNet reports a server.
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, package);
        }

        /// <summary>
        /// Server handler. Reply kinds are 0 quote, 1 accepted, 2 refused, 3 closed after
        /// acceptance, 4 cancelled.
        /// </summary>
        private static void OnRequest(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || package.Size() > 4096 || ZDOMan.instance == null)
            {
                return;
            }
            try
            {
                int action = package.ReadInt();
                ZDOID npcId = package.ReadZDOID();
                string token = package.ReadString();
                ZDOID requestCharacter = package.ReadZDOID();
                string metal = package.ReadString();
                // Rejects overlong material names before any lookup.
                if (metal.Length > 32)
                {
                    return;
                }
                // Send only produces actions 0 to 3; the token must be 32 characters and parse as
                // an "N" format GUID.
                if (action < 0 || action > 3 || string.IsNullOrEmpty(token) || token.Length != 32)
                {
                    return;
                }
                Guid parsedToken;
                if (!Guid.TryParseExact(token, "N", out parsedToken))
                {
                    return;
                }
                RoleplayNpc npc = RoleplayNpc.FindByZdoId(npcId);
                // Only the peer that owns the NPC answers, and the sender's character must be
                // within 6 units of it.
                if (npc == null || npc.View == null || !npc.View.IsValid() || !npc.View.IsOwner() ||
                    !NpcProfessionProtocol.IsPeerNear(sender, requestCharacter, npc.transform.position, 6f))
                {
                    return;
                }
                ZDO character = ZDOMan.instance.GetZDO(requestCharacter);
                // The player identity comes from the character's ZDO, not from the sender id, and
                // is the key for quotes and closed tokens.
                long player = character == null ? 0L : character.GetLong(ZDOVars.s_playerID, 0L);
                if (player == 0L)
                {
                    return;
                }
                // Rate limit for quote requests only: one per sender every half second. Expired
                // entries are pruned first; if 128 senders are still inside their window, new
                // senders are dropped without a reply.
                if (action == 0)
                {
                    float lastQuote;
                    if (QuoteRates.TryGetValue(sender, out lastQuote) && Time.unscaledTime < lastQuote)
                    {
                        return;
                    }
                    List<long> expired = new List<long>();
                    foreach (KeyValuePair<long, float> q in QuoteRates)
                    {
                        if (q.Value <= Time.unscaledTime)
                        {
                            expired.Add(q.Key);
                        }
                    }
                    foreach (long peer in expired)
                    {
                        QuoteRates.Remove(peer);
                    }
                    if (QuoteRates.Count >= 128)
                    {
                        return;
                    }
                    QuoteRates[sender] = Time.unscaledTime + 0.5f;
                }
                ZDO data = npc.View.GetZDO();
                Receipt existing = Decode(data.GetString(QuoteKey, ""));
                // A quote matches only when both token and player agree; any other stored quote
                // makes the NPC busy for new quotes.
                bool matchingQuote = existing != null && existing.Token == token && existing.PlayerId == player;
                string closed = data.GetString(ClosedKey, "");
                // The first confirm closes the token and clears the quote. A repeat finds the
                // closed entry and gets kind 3 again, with only token and NPC filled, which is all
                // the client matches on.
                if (action == 3)
                {
                    if (matchingQuote && NpcStockRequests.HasAccepted(npc, token))
                    {
                        RememberClosed(data, player, token);
                        data.Set(QuoteKey, "");
                        Reply(sender, 3, existing);
                    }
                    else if (WasClosed(closed, player, token))
                    {
                        Reply(sender, 3, new Receipt { Token = token, Npc = npcId });
                    }
                    return;
                }
                // A closed token ends the exchange: a repeated cancel gets 4 so the client can
                // drop its receipt, and other actions get no reply.
                if (WasClosed(closed, player, token))
                {
                    if (action == 2)
                    {
                        Reply(sender, 4, new Receipt { Token = token, Npc = npcId });
                    }
                    return;
                }
                // Accepted but not yet closed: actions 0, 1 and 2 all get "accepted" again, so a
                // lost reply or a late cancel cannot undo it.
                if (matchingQuote && NpcStockRequests.HasAccepted(npc, token))
                {
                    Reply(sender, 1, existing);
                    return;
                }
                // Cancel clears and closes the quote if it belongs to this player, and replies 4
                // even when there was none, so the client can finish.
                if (action == 2)
                {
                    if (matchingQuote)
                    {
                        RememberClosed(data, player, token);
                        data.Set(QuoteKey, "");
                    }
                    Reply(sender, 4, new Receipt { Token = token, Npc = npcId });
                    return;
                }
                // Payment report: needs the matching quote, checks its material against the
                // profession again, and passes "" to Accept for coins; Accept's result picks reply
                // 1 or 2.
                if (action == 1)
                {
                    if (!matchingQuote)
                    {
                        Reply(sender, 2, new Receipt { Token = token, Npc = npcId });
                        return;
                    }
                    string paidMetal = existing.Prefab == "Coins" ? "" : existing.Prefab;
                    if ((existing.Prefab == "Coins" && !ValidCoinQuote(npc.Profession, existing.Amount)) ||
                        (existing.Prefab != "Coins" && npc.Profession != NpcProfession.Blacksmith && npc.Profession != NpcProfession.Fisherman))
                    {
                        Reply(sender, 2, existing);
                        return;
                    }
                    if (NpcStockRequests.Accept(npc, paidMetal, token, true))
                    {
                        Reply(sender, 1, existing);
                        // The speech line is addressed to the sender's player model.
                        npc.Say(npc.Profession == NpcProfession.Tavernkeeper
                            ? "I will look for finer ingredients. Ask about tomorrow's menu, but no promises."
                            : npc.Profession == NpcProfession.Fisherman ? "I will try this bait on my next fishing day, when the water is safe. No promises about the catch."
                            : npc.Profession == NpcProfession.Blacksmith
                                ? "I will try those bars at the forge. Ask me about the weapon tomorrow."
                                : "I will see what I can find. Ask me tomorrow, but no promises.", 4f, NpcSpeechContext.PeerModel(sender), false);
                    }
                    else
                    {
                        Reply(sender, 2, existing);
                    }
                    return;
                }
                // Only Blacksmith and Fisherman take a material; other professions get a coin
                // quote.
                string stockMetal = npc.Profession == NpcProfession.Blacksmith || npc.Profession == NpcProfession.Fisherman ? metal : "";
                if (!matchingQuote && existing != null)
                {
                    Reply(sender, 2, new Receipt { Token = token, Npc = npcId });
                    return;
                }
                // On refusal the NPC gives a sleep line, or else a busy or off-duty line, then
                // replies 2 so the client cancels.
                if (!IsReady(npc) || !NpcStockRequests.CanAccept(npc, stockMetal, false))
                {
                    if (!npc.TrySleepReply(sender))
                    {
                        npc.Say(NpcProfessionProtocol.ShouldRemainAtWork(npc) ? "I cannot take another order just now." : NpcProfessionUtility.OffDutyLine(npc), 4f, NpcSpeechContext.PeerModel(sender), false);
                    }
                    Reply(sender, 2, new Receipt { Token = token, Npc = npcId });
                    return;
                }
                long now = ZNet.instance.GetTime().Ticks;
                // An expired quote of this player is refused, not renewed; the cancel that follows
                // clears it.
                if (matchingQuote && existing.Expires <= now)
                {
                    Reply(sender, 2, new Receipt { Token = token, Npc = npcId });
                    return;
                }
                // New quote: coins at the profession's QuoteCoins amount, or else 20 of the
                // material, expiring 120 seconds from now. For example, a Blacksmith asked for
                // "Iron" quotes Iron, 20.
                if (!matchingQuote)
                {
                    existing = new Receipt
                    {
                        Token = token,
                        PlayerId = player,
                        Npc = npcId,
                        World = ZNet.instance.GetWorldUID(),
                        Prefab = string.IsNullOrEmpty(stockMetal) ? "Coins" : stockMetal,
                        Amount = string.IsNullOrEmpty(stockMetal)
                            ? NpcStockRequests.QuoteCoins(npc.Profession)
                            : 20,
                        Expires = now + QuoteLifetime
                    };
                    // A coin amount of zero or less stores nothing and sends no reply; the client
                    // gives up at the attempt limit.
                    if (existing.Amount <= 0)
                    {
                        return;
                    }
                    data.Set(QuoteKey, Encode(existing));
                }
                // An unexpired matching quote is sent again unchanged, so repeated requests do not
                // extend its expiry.
                Reply(sender, 0, existing);
            }
            catch (Exception exception)
            {
                // Logs only the exception type.
                RoleplayNPCPlugin.DebugLog("Stock request refused: " + exception.GetType().Name);
            }
        }

        private static void Reply(long peer, int kind, Receipt receipt)
        {
            ZPackage package = new ZPackage();
            package.Write(kind);
            package.Write(Encode(receipt));
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, package);
        }

        /// <summary>
        /// Client handler. It handles only replies from the server sender whose token, NPC, world
        /// and player all match the stored receipt.
        /// </summary>
        private static void OnReply(long sender, ZPackage package)
        {
            if (!NpcWardrobeRpc.IsServerSender(sender) || package == null || package.Size() > 4096 || Player.m_localPlayer == null)
            {
                return;
            }
            try
            {
                int kind = package.ReadInt();
                Receipt remote = Decode(package.ReadString());
                Player player = Player.m_localPlayer;
                string encoded;
                if (remote == null || !player.m_customData.TryGetValue(ReceiptKey, out encoded))
                {
                    return;
                }
                Receipt local = Decode(encoded);
                if (local == null || local.Token != remote.Token || local.Npc != remote.Npc || ZNet.instance == null ||
                    local.World != ZNet.instance.GetWorldUID() || local.PlayerId != player.GetPlayerID())
                {
                    return;
                }
                // From state 2 or 3 the receipt moves to 3 and the confirm is sent at once. In any
                // other state the server accepted without a debit recorded here, so the receipt
                // becomes 1 for review.
                if (kind == 1)
                {
                    if (local.State == 2 || local.State == 3)
                    {
                        local.State = 3;
                        player.m_customData[ReceiptKey] = Encode(local);
                        attempts = 0;
                        Send(local, 3);
                    }
                    else
                    {
                        local.State = 1;
                        player.m_customData[ReceiptKey] = Encode(local);
                    }
                    return;
                }
                // Closed and cancelled replies remove the receipt only when the local state is the
                // one waiting for them.
                if (kind == 3)
                {
                    if (local.State == 3)
                    {
                        player.m_customData.Remove(ReceiptKey);
                    }
                    return;
                }
                if (kind == 4)
                {
                    if (local.State == 4)
                    {
                        player.m_customData.Remove(ReceiptKey);
                    }
                    return;
                }
                // A refusal cancels only a quote that is not yet paid; paid receipts ignore it.
                if (kind == 2)
                {
                    if (local.State == 0)
                    {
                        CancelUnpaid(player, local);
                    }
                    return;
                }
                // What remains is a quote reply; it is paid only from state 0, while the player is
                // alive and not teleporting.
                if (kind != 0 || local.State != 0 || player.IsDead() || player.IsTeleporting())
                {
                    return;
                }
                if (remote.Expires <= ZNet.instance.GetTime().Ticks)
                {
                    CancelUnpaid(player, local);
                    return;
                }
                // Quote checks: same player and world; either Coins of 25, 30 or 100, or a known
                // metal or bait of 20; and if the player named a material, the quote must name the
                // same one. For example, local "Iron" with remote Iron 20 passes, but remote Coins
                // 100 fails the last check.
                if (remote.PlayerId != local.PlayerId || remote.World != local.World ||
                    ((remote.Prefab != "Coins" || (remote.Amount != 25 && remote.Amount != 30 && remote.Amount != 100)) &&
                    ((!IsMetal(remote.Prefab) && !NpcFishingCatalog.IsBait(remote.Prefab)) || remote.Amount != 20)) ||
                    (!string.IsNullOrEmpty(local.Prefab) && local.Prefab != remote.Prefab))
                {
                    return;
                }
                RoleplayNpc npc = RoleplayNpc.FindByZdoId(local.Npc);
                if (npc == null || Vector3.Distance(player.transform.position, npc.transform.position) > PayDistance)
                {
                    return;
                }
                // The item name is taken from the prefab, so counting and removal use the same
                // name.
                GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(remote.Prefab);
                ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (item == null)
                {
                    return;
                }
                Inventory inventory = player.GetInventory();
                string itemName = item.m_itemData.m_shared.m_name;
                int before = inventory.CountItems(itemName, -1, true);
                // Too few items cancels the quote instead of paying part of it.
                if (before < remote.Amount)
                {
                    LocalSay(npc, "Bring the agreed payment, and we can arrange it.");
                    CancelUnpaid(player, local);
                    return;
                }
                // State 1 is saved before removal, so an interrupted or partial removal leaves a
                // receipt that Tick and Request will not retry.
                remote.State = 1;
                player.m_customData[ReceiptKey] = Encode(remote);
                inventory.RemoveItem(itemName, remote.Amount, -1, true);
                // Exactly Amount must have gone, for example 30 before and 20 due means 10 after;
                // otherwise the receipt stays at 1.
                if (inventory.CountItems(itemName, -1, true) != before - remote.Amount)
                {
                    LocalSay(npc, "We must check the earlier payment before making another request.");
                    return;
                }
                // The server's quote, with its amount and expiry, becomes the local record at
                // state 2; the report goes out now and the first retry waits one interval.
                remote.State = 2;
                player.m_customData[ReceiptKey] = Encode(remote);
                attempts = 0;
                nextRetry = Time.unscaledTime + RetryInterval;
                Send(remote, 1);
            }
            catch (Exception exception)
            {
                RoleplayNPCPlugin.DebugLog("Stock payment needs review: " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Speech shown only on this client, without going through the server.
        /// </summary>
        private static void LocalSay(RoleplayNpc npc, string line)
        {
            if (npc != null && Chat.instance != null)
            {
                Chat.instance.SetNpcText(npc.gameObject, Vector3.up * 2f, 20f, 4f, npc.DisplayName ?? "Resident", NpcDialogue.Localize(NpcSpeechGrammar.Pack(line, npc.Appearance.ModelIndex, Player.m_localPlayer == null ? -1 : Player.m_localPlayer.GetPlayerModel())), false);
            }
        }

        /// <summary>
        /// Marks state 4 and sends a cancel; the receipt is removed only when the kind 4 reply
        /// arrives.
        /// </summary>
        private static void CancelUnpaid(Player player, Receipt receipt)
        {
            receipt.State = 4;
            player.m_customData[ReceiptKey] = Encode(receipt);
            attempts = 0;
            Send(receipt, 2);
        }

        /// <summary>
        /// Entries are "player:token" joined by ";"; wrapping both sides in ";" forces a
        /// whole-entry match, so ";5:ab;7:cd;" contains ";7:cd;" but not ";7:c;".
        /// </summary>
        private static bool WasClosed(string data, long player, string token)
        {
            return (";" + data + ";").Contains(";" + player + ":" + token + ";");
        }

        /// <summary>
        /// Keeps one entry per player: that player's earlier tokens are dropped, so WasClosed knows
        /// only each player's latest closed token. For example, "5:aa;7:bb" after closing 5:cc
        /// becomes "7:bb;5:cc", then is trimmed from the front to 128 entries.
        /// </summary>
        private static void RememberClosed(ZDO data, long player, string token)
        {
            List<string> tokens = new List<string>();
            string prefix = player + ":";
            foreach (string old in data.GetString(ClosedKey, "").Split(';'))
            {
                if (old.Length > 0 && !old.StartsWith(prefix, StringComparison.Ordinal))
                {
                    tokens.Add(old);
                }
            }
            tokens.Add(prefix + token);
            if (tokens.Count > MaxClosedReceipts)
            {
                tokens.RemoveRange(0, tokens.Count - MaxClosedReceipts);
            }
            data.Set(ClosedKey, string.Join(";", tokens.ToArray()));
        }

        /// <summary>
        /// The metal names a Blacksmith accepts, also used on the client to check quotes.
        /// </summary>
        private static bool IsMetal(string prefab)
        {
            return prefab == "Bronze" || prefab == "Iron" || prefab == "Silver" || prefab == "BlackMetal" || prefab == "FlametalNew";
        }

        /// <summary>
        /// Ready means a merchant profession, inside work hours, with an AI that allows the
        /// profession; the refusal reason is discarded.
        /// </summary>
        private static bool IsReady(RoleplayNpc npc)
        {
            RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
            string ignored;
            return NpcProfessionUtility.IsMerchant(npc.Profession) && NpcProfessionProtocol.ShouldRemainAtWork(npc) && ai != null && ai.CanUseProfession(out ignored);
        }

        /// <summary>
        /// The field order must match Decode; the bytes are Base64 text so they can be stored in
        /// string data.
        /// </summary>
        private static string Encode(Receipt receipt)
        {
            ZPackage package = new ZPackage();
            package.Write(receipt.Token ?? "");
            package.Write(receipt.World);
            package.Write(receipt.PlayerId);
            package.Write(receipt.Npc);
            package.Write(receipt.State);
            package.Write(receipt.Prefab ?? "");
            package.Write(receipt.Amount);
            package.Write(receipt.Expires);
            return Convert.ToBase64String(package.GetArray());
        }

        private static Receipt Decode(string data)
        {
            // Empty text or text over 1024 characters is treated as unreadable.
            if (string.IsNullOrEmpty(data) || data.Length > 1024)
            {
                return null;
            }
            try
            {
                ZPackage package = new ZPackage(Convert.FromBase64String(data));
                Receipt receipt = new Receipt
                {
                    Token = package.ReadString(),
                    World = package.ReadLong(),
                    PlayerId = package.ReadLong(),
                    Npc = package.ReadZDOID(),
                    State = package.ReadInt(),
                    Prefab = package.ReadString(),
                    Amount = package.ReadInt(),
                    Expires = package.ReadLong()
                };
                // Accepts only a 32-character token and a state from 0 to 4; any other value or a
                // read failure returns null, which callers treat as unreadable.
                return receipt.Token.Length == 32 && receipt.State >= 0 && receipt.State <= 4 ? receipt : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Used both for the player's receipt and for the NPC-side quote; the server's quotes leave
        /// State at 0.
        /// </summary>
        private sealed class Receipt
        {
            internal string Token;
            internal long World;
            internal long PlayerId;
            internal ZDOID Npc;
            internal int State;
            internal string Prefab = "";
            internal int Amount;
            /// <summary>
            /// DateTime ticks from ZNet time, compared in OnRequest and OnReply.
            /// </summary>
            internal long Expires;
        }
    }

    /// <summary>
    /// Plain data holder with a day, a seed, a profession, a material name and a string named
    /// Receipt; it has no logic of its own.
    /// </summary>
    internal sealed class NpcStockRequest
    {
        internal int Day;
        internal int Seed;
        internal NpcProfession Profession;
        internal string Metal;
        internal string Receipt;
    }
}
