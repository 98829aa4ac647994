/*
 * Carries player interactions with profession NPCs over one request RPC and one reply RPC, and
 * runs the server's duty schedule for those NPCs. The interactions are trading, purchases,
 * gambling, paid visits, talk, mood and seat requests. Clients call the Request* methods or
 * TryHandlePurchase, which pack an action, the NPC's ZDOID, a random token and a few values
 * through SendRequest; OnRequest on the server checks size, distance, rate limits, sleep and
 * schedule before acting and answers through SendReply. OnReply on the client matches the token
 * against its pending state before applying anything. Static dictionaries keyed by peer hold the
 * server's leases, cooldowns and reserved purchases, while static fields hold the client's single
 * pending purchase, pending shop open and open shop session; Register resets all of it whenever
 * the routed RPC instance changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcProfessionProtocol
    {
        /// <summary>
        /// Names of the two routed RPCs; Register binds RequestRpc to OnRequest and ReplyRpc to
        /// OnReply, so both ends must use the same strings.
        /// </summary>
        private const string RequestRpc = "RPNPC_ProfessionRequest";
        private const string ReplyRpc = "RPNPC_ProfessionReply";
        /// <summary>
        /// Maximum distance, in world units, between the peer's character ZDO and the NPC for an
        /// interaction, a live lease or a close-shop gesture to count.
        /// </summary>
        private const float InteractionDistance = 6f;
        /// <summary>
        /// Two seconds in DateTime ticks (10,000,000 per second), so 20,000,000; CheckRate compares
        /// it against ZNet.GetTime().Ticks.
        /// </summary>
        private const long ActionCooldownTicks = TimeSpan.TicksPerSecond * 2L;
        /// <summary>
        /// Request actions travel as their int value and OnRequest drops any value Enum.IsDefined
        /// rejects, so both ends must agree on the numbering.
        /// </summary>
        private enum ActionKind
        {
            Harlot = 1, OpenTrader = 2, Gamble = 3, Purchase = 4, PurchaseCommit = 5, PurchaseCancel = 6, Talk = 7, ShopHeartbeat = 8, CloseShop = 9,
            ChangeSeat = 10, Mood = 11
        }
        /// <summary>
        /// Reply kinds are written as ints by SendReply; OnReply treats any kind it does not branch
        /// on like Message.
        /// </summary>
        private enum ReplyKind { Message = 1, OpenTrader = 2, Gamble = 3, Purchase = 4, HarlotComplete = 5, RefreshStock = 6, CloseTrader = 7, HarlotCancelled = 8 }
        /// <summary>
        /// Server record of a stock unit already taken by TryTake but not yet confirmed by the
        /// buying client, keyed by the client's token in PendingPurchases.
        /// </summary>
        private sealed class PendingPurchase
        {
            internal long Peer;
            internal ZDOID NpcId;
            internal string Prefab;
            /// <summary>
            /// Stock revision the client bought against; ResolvePendingPurchase passes it to
            /// NpcTraderStock.Restore on cancellation.
            /// </summary>
            internal string Revision;
            /// <summary>
            /// Expiry in ZNet time ticks, 20 seconds after the reservation; PrunePendingPurchases
            /// drops it after that and keeps the unit sold.
            /// </summary>
            internal long Expires;
        }
        /// <summary>
        /// Server cooldown maps keyed by peer UID, each holding the tick at which the next request
        /// is allowed: general actions, purchases (a quarter second) and shop heartbeats (one
        /// second).
        /// </summary>
        private static readonly Dictionary<long, long> NextAction = new Dictionary<long, long>();
        private static readonly Dictionary<long, long> NextPurchase = new Dictionary<long, long>();
        private static readonly Dictionary<long, long> NextHeartbeat = new Dictionary<long, long>();
        private static readonly Dictionary<long, PendingPurchase> PendingPurchases = new Dictionary<long, PendingPurchase>();
        /// <summary>
        /// Asked before any stock is taken, so a purchase that TryBegin refuses gets the
        /// stock-changed reply instead of another unit.
        /// </summary>
        private static readonly NpcPurchaseReplayGuard PurchaseReplay = new NpcPurchaseReplayGuard();
        /// <summary>
        /// Server map from a peer to the NPC it has an accepted paid visit with; a peer holds at
        /// most one, and a request to a different NPC is refused while it exists.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> ActiveHarlotByPeer = new Dictionary<long, ZDOID>();
        /// <summary>
        /// ZRoutedRpc instance the handlers were last registered on; Register compares against it
        /// so each instance is registered once.
        /// </summary>
        private static ZRoutedRpc _registeredInstance;
        private static float _nextScheduleTick;
        private static float _nextRatePrune;
        /// <summary>
        /// Client state for the single in-flight purchase; a nonzero token means one is
        /// outstanding, and TryHandlePurchase refuses another until it clears or Tick times it out
        /// after 8 seconds.
        /// </summary>
        private static long _pendingPurchaseToken;
        private static ZDOID _pendingPurchaseNpc = ZDOID.None;
        private static string _pendingPurchasePrefab;
        private static float _pendingPurchaseUntil;
        private static Player _pendingPurchasePlayer;
        /// <summary>
        /// Client state for a shop-open request awaiting its OpenTrader reply; cleared on timeout,
        /// player change, Escape, a matching refusal or acceptance.
        /// </summary>
        private static long _pendingOpenToken;
        private static ZDOID _pendingOpenNpc = ZDOID.None;
        private static Player _pendingOpenPlayer;
        private static float _pendingOpenUntil;
        /// <summary>
        /// Open shop session: the NPC whose store window is showing and the token of the OpenTrader
        /// reply that opened it; heartbeats carry this token and CloseTrader replies must match it.
        /// </summary>
        private static float _nextShopHeartbeat;
        private static long _openShopSessionToken;
        private static ZDOID _openShopNpc = ZDOID.None;
        /// <summary>
        /// Server lease marking that a peer is dealing with an NPC; it lasts 10 seconds from the
        /// last HoldCustomer call, which heartbeats, shop opens and dialogue renew.
        /// </summary>
        private sealed class CustomerLease
        {
            internal ZDOID NpcId;
            internal float Until;
            /// <summary>
            /// Set by ResolvePendingPurchase when a purchase from this NPC is committed; decides
            /// whether closing the shop earns a shrug.
            /// </summary>
            internal bool Purchased;
            /// <summary>
            /// True only for leases created by Talk or Mood, and CanKeepSeatForPlayerDialogue needs
            /// it on every nearby lease.
            /// </summary>
            internal bool Dialogue;
        }

        /// <summary>
        /// One lease per peer; a new HoldCustomer replaces the peer's lease even when it names
        /// another NPC.
        /// </summary>
        private static readonly Dictionary<long, CustomerLease> Customers = new Dictionary<long, CustomerLease>();
        /// <summary>
        /// True when any unexpired lease points at this NPC and that lease's peer character is
        /// still within InteractionDistance of it.
        /// </summary>
        internal static bool HasActiveTradeCustomer(RoleplayNpc npc)
        {
            ZDOID id = GetNpcId(npc);
            foreach (KeyValuePair<long, CustomerLease> item in Customers)
            {
                if (item.Value.NpcId == id && item.Value.Until > Time.unscaledTime &&
                    IsPeerNear(item.Key, ZDOID.None, npc.transform.position, InteractionDistance))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true only when at least one live, nearby lease targets this NPC and every such
        /// lease came from dialogue; one nearby trade lease makes it false, and no lease at all
        /// also gives false.
        /// </summary>
        internal static bool CanKeepSeatForPlayerDialogue(RoleplayNpc npc)
        {
            ZDOID id = GetNpcId(npc);
            // Merely selecting someone is not interaction. A Mood/Talk response is required.
            bool explicitPlayerDialogue = false;
            foreach (KeyValuePair<long, CustomerLease> item in Customers)
            {
                if (item.Value.NpcId != id || item.Value.Until <= Time.unscaledTime ||
                    !IsPeerNear(item.Key, ZDOID.None, npc.transform.position, InteractionDistance)) continue;
                if (!item.Value.Dialogue) return false;
                explicitPlayerDialogue = true;
            }
            return explicitPlayerDialogue;
        }
        /// <summary>
        /// Drops all expired leases before writing, so previous below can only be a live lease.
        /// </summary>
        private static void HoldCustomer(long peer, ZDOID npcId, bool dialogue = false)
        {
            List<long> expired = new List<long>();
            foreach (KeyValuePair<long, CustomerLease> item in Customers)
                if (item.Value.Until <= Time.unscaledTime) expired.Add(item.Key);
            for (int i = 0; i < expired.Count; i++) Customers.Remove(expired[i]);
            CustomerLease previous;
            // Purchased survives renewal only when the previous lease was for the same NPC;
            // switching NPCs starts a fresh lease.
            bool purchased = Customers.TryGetValue(peer, out previous) && previous.NpcId == npcId && previous.Purchased;
            // A live non-dialogue lease on the same NPC keeps the renewed lease non-dialogue; e.g.
            // a shop open followed by Talk within 10 seconds gives Dialogue false, so
            // CanKeepSeatForPlayerDialogue returns false for it.
            bool mixedIntent = previous != null && previous.NpcId == npcId && !previous.Dialogue;
            Customers[peer] = new CustomerLease { NpcId = npcId, Until = Time.unscaledTime + 10f, Purchased = purchased,
                Dialogue = dialogue && !mixedIntent };
        }
        /// <summary>
        /// Client side: expires the pending open, notices when the store window leaves an NPC shop
        /// and tells the server, and sends a heartbeat every 3 seconds while a session token is
        /// set.
        /// </summary>
        private static void TickOpenShop()
        {
            // A pending open is dropped after its 8 second window, when the local player changed,
            // died, is teleporting or the game is paused, or when Escape is pressed.
            if (_pendingOpenToken != 0L && (Time.unscaledTime > _pendingOpenUntil || !LocalShopPlayerReady(_pendingOpenPlayer) ||
                                          ZInput.GetKeyDown(KeyCode.Escape)))
                ClearPendingOpen();
            Trader current = StoreGui.instance == null ? null : GetStoreTrader(StoreGui.instance);
            NpcTraderProxy proxy = current == null ? null : current.GetComponent<NpcTraderProxy>();
            bool visible = StoreGui.instance != null && StoreGui.IsVisible();
            // ZDOID.None whenever the window is hidden or shows a trader without an
            // NpcTraderProxy, so closing and switching to another trader both count as leaving the
            // NPC shop.
            ZDOID visibleNpc = visible && proxy != null ? GetNpcId(proxy.Npc) : ZDOID.None;
            // Sent once per change because _openShopNpc is overwritten right after; the token is 0
            // since the server matches CloseShop by peer and NPC only.
            if (_openShopNpc != visibleNpc && !_openShopNpc.IsNone())
                SendRequest(ActionKind.CloseShop, _openShopNpc, 0L, string.Empty, 0);
            // Any change of visible NPC drops the session token, so no heartbeat goes out until a
            // new OpenTrader reply sets one.
            if (_openShopNpc != visibleNpc) _openShopSessionToken = 0L;
            _openShopNpc = visibleNpc;
            // _nextShopHeartbeat is reset to 0 when a shop opens, so the first heartbeat goes out
            // on the next tick.
            if (!visibleNpc.IsNone() && _openShopSessionToken != 0L && Time.unscaledTime >= _nextShopHeartbeat)
            {
                _nextShopHeartbeat = Time.unscaledTime + 3f;
                SendRequest(ActionKind.ShopHeartbeat, visibleNpc, _openShopSessionToken, string.Empty, 0);
            }
        }
        /// <summary>
        /// Checks that the pending request still belongs to the same living local player object,
        /// not teleporting, and that the game is not paused.
        /// </summary>
        private static bool LocalShopPlayerReady(Player expected)
        {
            return expected != null && expected == Player.m_localPlayer && !expected.IsDead() &&
                   !expected.IsTeleporting() && !Game.IsPaused();
        }
        private static void ClearPendingOpen() { _pendingOpenToken = 0L; _pendingOpenNpc = ZDOID.None; _pendingOpenPlayer = null; _pendingOpenUntil = 0f; }
        /// <summary>
        /// Called at the start of most entry points; returns at once without a routed RPC instance
        /// or when already registered on the current one.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _registeredInstance == ZRoutedRpc.instance) return;
            // A new ZNet instance is a new authority boundary; transient state
            // must never survive into the next world under the same plugin process.
            NextAction.Clear(); NextPurchase.Clear(); NextHeartbeat.Clear(); PendingPurchases.Clear();
            PurchaseReplay.Reset(); ActiveHarlotByPeer.Clear(); NpcHarlotPayment.Reset(); Customers.Clear();
            _openShopNpc = ZDOID.None; _openShopSessionToken = 0L; _nextShopHeartbeat = 0f;
            _pendingPurchaseToken = 0L; _pendingPurchaseNpc = ZDOID.None; _pendingPurchasePrefab = null;
            _pendingPurchaseUntil = 0f; _pendingPurchasePlayer = null;
            ClearPendingOpen();
            // Handlers are bound only after the reset, so no request reaches the previous world's
            // state.
            _registeredInstance = ZRoutedRpc.instance;
            _registeredInstance.Register<ZPackage>(RequestRpc, OnRequest);
            _registeredInstance.Register<ZPackage>(ReplyRpc, OnReply);
        }

        internal static void Tick()
        {
            Register();
            NpcStockRequestProtocol.Tick();
            NpcHarlotPayment.Tick();
            NpcProfessionClientEffects.Tick();
            TickOpenShop();
            // On timeout the client asks the server to cancel with the same token and prefab, so a
            // reservation the server did make is restored; the local pending state is cleared
            // whether or not that request arrives.
            if (_pendingPurchaseToken != 0L && Time.unscaledTime > _pendingPurchaseUntil)
            {
                SendRequest(ActionKind.PurchaseCancel, _pendingPurchaseNpc, _pendingPurchaseToken, _pendingPurchasePrefab, 0);
                ClearPendingPurchase();
                ShowMessage("The server did not answer the purchase request.");
            }
            TickScheduling();
        }

        /// <summary>
        /// Server only: walks a snapshot of loaded NPCs one per frame, retaking the snapshot at
        /// most every 2 seconds once the previous one is used up, and keeps each owned NPC on or
        /// off duty by its schedule. On clients and after a scene change the cursor and snapshot
        /// are reset.
        /// </summary>
        private static void TickScheduling()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                _scheduleResidents = new RoleplayNpc[0];
                _scheduleCursor = 0;
                _scheduleScene = null;
                return;
            }
            if (!ReferenceEquals(_scheduleScene, ZNetScene.instance))
            {
                _scheduleResidents = new RoleplayNpc[0];
                _scheduleCursor = 0;
                _nextScheduleTick = 0f;
                _scheduleScene = ZNetScene.instance;
            }
            // A new snapshot is taken only after the cursor has passed every entry of the old one;
            // e.g. 30 NPCs take at least 30 frames, and the next snapshot then waits until 2
            // seconds after the last one.
            if (_scheduleCursor >= _scheduleResidents.Length)
            {
                if (Time.unscaledTime < _nextScheduleTick) return;
                _nextScheduleTick = Time.unscaledTime + 2f;
                _scheduleResidents = RoleplayNpc.GetLoadedSnapshot();
                _scheduleCursor = 0;
                // Pruning follows the snapshot cadence; PruneRateLimits has its own 30 second gate
                // on top.
                PruneRateLimits();
                PrunePendingPurchases();
            }
            // A second call in the same frame does nothing.
            if (_scheduleFrame == Time.frameCount) return;
            _scheduleFrame = Time.frameCount;
            // One NPC per frame bounds the per-frame cost of restocking and duty changes.
            const int budget = 1;
            RoleplayNpc[] snapshot = _scheduleResidents;
            for (int used = 0; used < budget && _scheduleCursor < snapshot.Length; used++)
            {
                int index = _scheduleCursor++;
                RoleplayNpc npc = snapshot[index];
                // NPCs whose ZDO the server does not own are skipped, as are destroyed or invalid
                // ones.
                if (npc == null || npc.View == null || !npc.View.IsValid() || !npc.View.IsOwner()) continue;
                RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
                // Broadcast the current deal and timeout while this NPC simulation still owns it.
                NpcHarlotPayment.Publish(npc);
                // Payment state is still published for NPCs with autonomy off; only duty handling
                // is skipped.
                if (!npc.AutonomousEnabled) continue;
                // Guard first: an active world reaction suspends all duty handling for this poll.
                if (ai != null && ai.IsWorldReactionActive) continue;
                // Merchants are restocked on every pass whether at work or not; an off-duty
                // fisherman closes his shift before duty ends.
                if (NpcProfessionUtility.IsMerchant(npc.Profession))
                {
                    NpcTraderStock.EnsureRestocked(npc);
                    if (ShouldRemainAtWork(npc))
                    {
                        string fishingBlocked;
                        if (ai != null) ai.EnsureProfessionWork(out fishingBlocked);
                    }
                    else if (ai != null)
                    {
                        if (npc.Profession == NpcProfession.Fisherman) NpcFisherStock.CloseShift(npc);
                        ai.EndProfessionDuty();
                    }
                }
                else if (npc.Profession == NpcProfession.Skald && ai != null &&
                         npc.HasWorkplace)
                {
                    if (ShouldRemainAtWork(npc))
                    {
                        string musicBlocked;
                        ai.EnsureSkaldDuty(out musicBlocked);
                    }
                    else ai.EndProfessionDuty();
                }
                else if (npc.Profession == NpcProfession.Harlot && ai != null && npc.HasWorkplace)
                {
                    if (ShouldRemainAtWork(npc)) { string serviceBlocked; ai.EnsureProfessionWork(out serviceBlocked); }
                    else ai.EndProfessionDuty();
                }
                else if (npc.Profession == NpcProfession.Patron && ai != null && npc.HasWorkplace)
                {
                    if (ShouldRemainAtWork(npc)) { string gameBlocked; ai.EnsurePatronDuty(out gameBlocked); }
                    else ai.EndProfessionDuty();
                }
            }
        }
        /// <summary>
        /// Server only; restocks as soon as an NPC becomes a merchant.
        /// </summary>
        internal static void OnProfessionChanged(RoleplayNpc npc)
        {
            if (npc != null && NpcProfessionUtility.IsMerchant(npc.Profession) && ZNet.instance != null && ZNet.instance.IsServer())
                NpcTraderStock.EnsureRestocked(npc);
        }

        /// <summary>
        /// Only the schedule value "work" keeps an NPC at its profession; any other value from
        /// NpcDutySchedule.Resolve, including null, means off duty.
        /// </summary>
        internal static bool ShouldRemainAtWork(RoleplayNpc npc) { return NpcDutySchedule.Resolve(npc) == "work"; }
        /// <summary>
        /// Scheduling state: cursor into the snapshot, the scene it belongs to, the snapshot
        /// itself, and the last frame processed (-1 so the first frame always runs).
        /// </summary>
        private static int _scheduleCursor;
        private static ZNetScene _scheduleScene;
        private static RoleplayNpc[] _scheduleResidents = new RoleplayNpc[0];
        private static int _scheduleFrame = -1;

        /// <summary>
        /// Client entry for the main interact action. Skald is handed to NpcSkaldProtocol, Harlot
        /// sends a paid-visit request, merchants open a shop, and every other profession gambles.
        /// Returns false only when nothing was sent.
        /// </summary>
        internal static bool RequestInteraction(RoleplayNpc npc)
        {
            Register();
            // Any new interaction abandons a shop open still waiting for its reply.
            ClearPendingOpen();
            if (npc == null || npc.View == null || !npc.View.IsValid() || npc.View.GetZDO() == null || ZRoutedRpc.instance == null)
            {
                ShowMessage("That resident is not available.");
                return false;
            }
            NpcProfession profession = npc.Profession;
            if (profession == NpcProfession.Skald) { NpcSkaldProtocol.Request(npc); return true; }
            ActionKind action = profession == NpcProfession.Harlot ? ActionKind.Harlot :
                (NpcProfessionUtility.IsMerchant(profession) ? ActionKind.OpenTrader : ActionKind.Gamble);
            // Only gambling and visits report the local coin count; the server uses it as the
            // stake or to check the fee.
            int gold = action == ActionKind.Gamble || action == ActionKind.Harlot ? GetLocalCoinCount() : 0;
            long requestToken = 0L;
            if (action == ActionKind.Harlot)
            {
                // A visit already pending on the client is resent with its existing token, so a
                // retry names the same visit the server may already hold.
                if (NpcHarlotPayment.TryPendingClient(npc, out requestToken))
                {
                    SendRequest(action, npc.View.GetZDO().m_uid, requestToken, string.Empty, gold, string.Empty,
                        NpcHarlotPayment.Fee(npc));
                    return true;
                }
                requestToken = NewToken();
                // When BeginClient refuses, the reason is logged and nothing is sent.
                if (!NpcHarlotPayment.BeginClient(npc, requestToken))
                {
                    RoleplayNPCPlugin.DebugLog("[Service] " + npc.DisplayName + ": client request blocked: " + NpcHarlotPayment.ClientBlockReason());
                    ShowMessage("Please finish your current visit or wait a moment before asking again.");
                    return false;
                }
                RoleplayNPCPlugin.DebugLog("[Service] " + npc.DisplayName + ": request sent; game=" + NpcScheduleDiagnostics.Clock());
                SendRequest(action, npc.View.GetZDO().m_uid, requestToken, string.Empty, gold, string.Empty,
                    NpcHarlotPayment.Fee(npc));
                return true;
            }
            // The RPC carries a client token so that a reply to an older
            // interaction cannot open or close a later shop session.
            if (action == ActionKind.OpenTrader)
            {
                // Opening a shop needs the same ready-player test that TickOpenShop and OnReply
                // apply later.
                if (!LocalShopPlayerReady(Player.m_localPlayer)) return false;
                requestToken = NewToken();
                _pendingOpenToken = requestToken;
                _pendingOpenNpc = npc.View.GetZDO().m_uid;
                _pendingOpenPlayer = Player.m_localPlayer;
                // The open request stays acceptable for 8 seconds of unscaled time.
                _pendingOpenUntil = Time.unscaledTime + 8f;
            }
            // Gamble requests carry token 0; OpenTrader carries the pending-open token.
            SendRequest(action, npc.View.GetZDO().m_uid, requestToken, string.Empty, gold);
            return true;
        }
        /// <summary>
        /// Only Patrons can change seat on the server; other professions hear the default not-ready
        /// line.
        /// </summary>
        internal static void RequestSeatChange(RoleplayNpc npc)
        {
            Register(); if (npc != null && npc.View != null && npc.View.IsValid())
                SendRequest(ActionKind.ChangeSeat, npc.View.GetZDO().m_uid, 0L, string.Empty, 0);
        }

        /// <summary>
        /// Mood and Talk send token 0 and abandon any pending shop open; the server answers with
        /// speech.
        /// </summary>
        internal static void RequestMood(RoleplayNpc npc)
        {
            ClearPendingOpen();
            if (npc != null && npc.View != null && npc.View.IsValid())
                SendRequest(ActionKind.Mood, npc.View.GetZDO().m_uid, 0L, string.Empty, 0);
        }

        internal static void RequestTalk(RoleplayNpc npc)
        {
            ClearPendingOpen();
            if (npc != null && npc.View != null && npc.View.IsValid())
                SendRequest(ActionKind.Talk, npc.View.GetZDO().m_uid, 0L, string.Empty, 0);
        }

        /// <summary>
        /// Handles the store's buy action. Returns false only when the store is not showing an
        /// NpcTraderProxy, and true whenever the purchase was handled here, including refusals
        /// shown as messages.
        /// </summary>
        internal static bool TryHandlePurchase(StoreGui store)
        {
            Trader current = GetStoreTrader(store);
            if (store == null || current == null) return false;
            NpcTraderProxy proxy = current.GetComponent<NpcTraderProxy>();
            if (proxy == null) return false;
            Trader.TradeItem selected = GetSelectedTradeItem(store);
            if (selected == null || selected.m_prefab == null || proxy.Npc == null || proxy.Npc.View == null ||
                !proxy.Npc.View.IsValid() || proxy.Npc.View.GetZDO() == null)
            {
                ShowMessage("Select an available item first.");
                return true;
            }
            // Only one purchase may be in flight per client.
            if (_pendingPurchaseToken != 0L)
            {
                ShowMessage("The trader is finishing your previous purchase.");
                return true;
            }
            Inventory inventory = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
            // The room check uses the smaller of the offered stack and the max stack; e.g. m_stack
            // 50 with max stack 20 checks room for 20, while the request still offers 50 for the
            // server's comparison with its definition.
            int stackSize = Mathf.Min(selected.m_stack, selected.m_prefab.m_itemData.m_shared.m_maxStackSize);
            // The coin check is local; the server repeats it against the reported count.
            if (inventory == null || GetLocalCoinCount() < selected.m_price)
            {
                ShowMessage("You do not have enough coins.");
                return true;
            }
            if (!inventory.CanAddItem(selected.m_prefab.gameObject, stackSize))
            {
                ShowMessage("You do not have room for that purchase.");
                return true;
            }
            // Token, NPC and prefab are stored so ApplyPurchase accepts only a reply naming all
            // three; Tick enforces the 8 second deadline.
            _pendingPurchaseToken = NewToken(); _pendingPurchaseNpc = proxy.Npc.View.GetZDO().m_uid;
            _pendingPurchasePrefab = selected.m_prefab.gameObject.name; _pendingPurchaseUntil = Time.unscaledTime + 8f;
            _pendingPurchasePlayer = Player.m_localPlayer;
            // The request carries the coin count, the proxy's stock revision and the client's
            // price and stack so the server can refuse any mismatch with its own definition.
            SendRequest(ActionKind.Purchase, _pendingPurchaseNpc, _pendingPurchaseToken, _pendingPurchasePrefab, GetLocalCoinCount(),
                proxy.StockRevision, selected.m_price, selected.m_stack);
            return true;
        }

        /// <summary>
        /// A trader belongs to an NPC profession exactly when it has an NpcTraderProxy component.
        /// </summary>
        internal static bool IsProfessionTrader(Trader trader)
        {
            return trader != null && trader.GetComponent<NpcTraderProxy>() != null;
        }

        /// <summary>
        /// Measures from the synced position of the peer's character ZDO; expectedCharacter None
        /// skips the identity check, otherwise a different character fails.
        /// </summary>
        internal static bool IsPeerNear(long peer, ZDOID expectedCharacter, Vector3 position, float distance)
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return false;
            ZDOID characterId;
            if (!TryGetPeerCharacter(peer, out characterId)) return false;
            if (!expectedCharacter.IsNone() && characterId != expectedCharacter) return false;
            ZDO characterZdo = ZDOMan.instance.GetZDO(characterId);
            return characterZdo != null && Vector3.Distance(characterZdo.GetPosition(), position) <= distance;
        }
        // Trade stock belongs to reliable presence, not to transient 10s proximity leases.
        // A peer may briefly leave interaction range; only its session lease/heartbeat/purchase
        // state decides when that reservation is rolled back.
        internal static bool IsPeerAvailable(long peer, ZDOID expectedCharacter)
        {
            // Only requires the character ZDO to exist; distance is not checked.
            if (ZDOMan.instance == null) return false;
            ZDOID characterId;
            return TryGetPeerCharacter(peer, out characterId) &&
                   (expectedCharacter.IsNone() || characterId == expectedCharacter) &&
                   ZDOMan.instance.GetZDO(characterId) != null;
        }

        /// <summary>
        /// Server only, when a visit finishes. It needs NpcHarlotDuty.CanComplete, a stored payment
        /// for this peer and NPC, and NpcHarlotDuty.Complete, in that order; any false stops before
        /// the peer's active mapping is touched.
        /// </summary>
        internal static bool CompleteHarlotService(long peer, RoleplayNpc npc)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            if (!NpcHarlotDuty.CanComplete(npc)) return false;

            ZDOID npcId = GetNpcId(npc);
            long token;
            int amount;
            // This is deliberately not a time check; the stored payment decides completion.
            if (!NpcHarlotPayment.CompleteServer(peer, npc, out token, out amount)) return false;
            if (!NpcHarlotDuty.Complete(npc)) return false;
            ZDOID activeNpc;
            if (ActiveHarlotByPeer.TryGetValue(peer, out activeNpc) && activeNpc == npcId) ActiveHarlotByPeer.Remove(peer);
            // Puts the peer's general cooldown 8 seconds ahead instead of the usual 2, so an
            // immediate new request is rate-limited.
            NextAction[peer] = ZNet.instance.GetTime().Ticks + TimeSpan.TicksPerSecond * 8L;

            NpcWellbeingAssessment assessment = NpcWellbeing.Assess(npc);
            // Rested seconds come from the wellbeing score; the message shows whole minutes by
            // integer division, e.g. 330 seconds shows 5 minutes.
            int restedSeconds = NpcProfessionMoodPolicy.RestedSeconds(assessment.Score, assessment.Known);
            string line = NpcDialogue.SnapshotDialogue(
                "You feel rested. The effect was extended by " + restedSeconds / 60 + " minutes.",
                "Вы отдохнули. Эффект продлён на " + restedSeconds / 60 + " мин.");
            // amount and restedSeconds ride in first and second; OnReply hands the token and
            // amount to CompleteClient before starting the effect.
            SendReply(peer, ReplyKind.HarlotComplete, npcId, token, line, string.Empty, amount, restedSeconds, 0);
            SayProfession(npc, new[] { "@rpnpc|harlot_visit_finished" }, 7f, peer);
            return true;
        }

        /// <summary>
        /// Server only; peer 0 is ignored. The cancelled reply and the spoken line go out only when
        /// the peer has an active visit, but the mapping is removed and the reason logged either
        /// way.
        /// </summary>
        internal static void CancelHarlotService(long peer, string reason)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || peer == 0L) return;

            ZDOID activeNpc;
            if (ActiveHarlotByPeer.TryGetValue(peer, out activeNpc))
            {
                // Clear both client and server quote by token, then end the visit.
                SendReply(peer, ReplyKind.HarlotCancelled, activeNpc, NpcHarlotPayment.CancelServer(peer), string.Empty, string.Empty, 0, 0, 0);
                RoleplayNpc activeResident = RoleplayNpc.FindByZdoId(activeNpc);
                SayProfession(activeResident, new[] { "Sorry, we will have to leave it for another time." }, 6f, 0L);
            }
            ActiveHarlotByPeer.Remove(peer);
            RoleplayNPCPlugin.DebugLog("Visit cancelled: " + reason);
        }

        /// <summary>
        /// Every request has the same eight-field layout so OnRequest reads it unconditionally;
        /// unused fields go as empty strings or 0, and null strings are written as empty.
        /// </summary>
        private static void SendRequest(ActionKind action, ZDOID npcId, long token, string extra, int number, string revision = "", int offeredPrice = 0, int offeredStack = 0)
        {
            Register();
            if (ZRoutedRpc.instance == null) return;
            ZPackage package = new ZPackage();
            package.Write((int)action); package.Write(npcId); package.Write(token);
            package.Write(extra ?? string.Empty); package.Write(number);
            package.Write(revision ?? string.Empty); package.Write(offeredPrice); package.Write(offeredStack);
            // Sent without a target peer; OnRequest ignores it anywhere but on the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, package);
        }

        /// <summary>
        /// Server dispatcher. Checks run in this order: package limits, purchase resolution and
        /// shop close, the peer's character being within InteractionDistance, heartbeat,
        /// committed-interaction replies, rate limits, sleep, then the per-action branches.
        /// </summary>
        private static void OnRequest(long sender, ZPackage package)
        {
            // Packages over 4096 bytes are dropped before reading.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || package.Size() > 4096 || ZDOMan.instance == null) return;
            ActionKind action; ZDOID npcId; long token; string extra; int number;
            string revision; int offeredPrice; int offeredStack;
            try
            {
                action = (ActionKind)package.ReadInt();
                npcId = package.ReadZDOID();
                token = package.ReadLong();
                extra = package.ReadString();
                number = package.ReadInt();
                revision = package.ReadString();
                offeredPrice = package.ReadInt();
                offeredStack = package.ReadInt();
                // Strings over 128 or 80 characters and unknown action values are dropped without
                // a reply.
                if (extra.Length > 128 || revision.Length > 80 || !Enum.IsDefined(typeof(ActionKind), action)) return;
            }
            catch (Exception ex)
            {
                RoleplayNPCPlugin.DebugLog("[NpcProfession] Malformed request: " + ex.Message);
                return;
            }
            // Commit and cancel are matched by token, sender, NPC and prefab in
            // ResolvePendingPurchase, so they skip the distance and rate checks.
            if (action == ActionKind.PurchaseCommit || action == ActionKind.PurchaseCancel)
            {
                ResolvePendingPurchase(sender, npcId, token, extra, action == ActionKind.PurchaseCommit);
                return;
            }
            // Closing ends the peer's lease on that NPC; a shrug plays only when nothing was
            // bought, the lease had not expired, no purchase from the NPC is still reserved and
            // the peer is still nearby.
            if (action == ActionKind.CloseShop)
            {
                CustomerLease closing;
                if (Customers.TryGetValue(sender, out closing) && closing.NpcId == npcId)
                {
                    Customers.Remove(sender);
                    RoleplayNpc closedShop = RoleplayNpc.FindByZdoId(npcId);
                    if (!closing.Purchased && closing.Until > Time.unscaledTime && closedShop != null &&
                        !HasReservedStock(closedShop) && IsPeerNear(sender, ZDOID.None, closedShop.transform.position, InteractionDistance))
                    {
                        RoleplayNpcAI ai = closedShop.GetComponent<RoleplayNpcAI>();
                        if (ai != null) ai.TrySocialGesture("emote_shrug");
                    }
                }
                return;
            }
            RoleplayNpc npc = RoleplayNpc.FindByZdoId(npcId);
            ZDOID expectedCharacter;
            // The peer's current character is captured here and reused for pricing, dialogue and
            // visit start.
            if (npc == null || !TryGetPeerCharacter(sender, out expectedCharacter) || !IsPeerNear(sender, expectedCharacter, npc.transform.position, InteractionDistance))
            {
                // A heartbeat from a peer that moved away closes its store window; other actions
                // get a move-closer message.
                if (action == ActionKind.ShopHeartbeat) SendReply(sender, ReplyKind.CloseTrader, npcId, token, string.Empty, string.Empty, 0, 0, 0);
                else SendReply(sender, ReplyKind.Message, npcId, token, "Move closer to the resident.", string.Empty, 0, 0, 0);
                return;
            }
            if (action == ActionKind.ShopHeartbeat)
            {
                // Heartbeats faster than one per second are dropped without a reply.
                if (!CheckRate(sender, NextHeartbeat, TimeSpan.TicksPerSecond)) return;
                RoleplayNpcAI heartbeatAi = npc.GetComponent<RoleplayNpcAI>();
                string blockedReason;
                // A heartbeat renews the lease and sends current stock while the NPC is a merchant
                // at work whose AI can use the profession; otherwise the lease is dropped and the
                // client's window closed.
                if (NpcProfessionUtility.IsMerchant(npc.Profession) && ShouldRemainAtWork(npc) &&
                    heartbeatAi != null && heartbeatAi.CanUseProfession(out blockedReason))
                {
                    HoldCustomer(sender, npcId);
                    // The session token comes back so the client refreshes only the matching
                    // session.
                    SendReply(sender, ReplyKind.RefreshStock, npcId, token, string.Empty, NpcTraderStock.EnsureRestocked(npc), 0, 0, 0);
                }
                else
                {
                    CustomerLease removed;
                    if (Customers.TryGetValue(sender, out removed) && removed.NpcId == npcId) Customers.Remove(sender);
                    SendReply(sender, ReplyKind.CloseTrader, npcId, token, string.Empty, string.Empty, 0, 0, 0);
                }
                return;
            }
            // Talk, Mood and visit requests to an NPC with a committed interaction are answered
            // here, ahead of the rate limit.
            if (TryReplyToCommittedRequest(npc, sender, expectedCharacter, action, token)) return;
            // Purchases use their own quarter-second cooldown and every other action shares the 2
            // second one; a refused call does not extend the cooldown.
            if (!CheckRate(sender, action == ActionKind.Purchase ? NextPurchase : NextAction, action == ActionKind.Purchase ? TimeSpan.TicksPerSecond / 4L : ActionCooldownTicks))
            {
                if (action == ActionKind.Harlot)
                    RoleplayNPCPlugin.DebugLog("[Service] " + npc.DisplayName + ": request rate-limited; wait before retrying.");
                SendReply(sender, ReplyKind.Message, npcId, token, "Please wait a moment.", string.Empty, 0, 0, 0);
                return;
            }
            // Every player-facing action is refused while the NPC is asleep.
            if (npc.TrySleepReply(sender))
            {
                // Harlot, Purchase and OpenTrader get a reply that ends their client state; other
                // actions get only what TrySleepReply does.
                if (action == ActionKind.Harlot)
                {
                    RoleplayNPCPlugin.DebugLog("[Service] " + npc.DisplayName + ": refused because resident is sleeping.");
                    SendReply(sender, ReplyKind.HarlotCancelled, npcId, token, string.Empty, string.Empty, 0, 0, 0);
                }
                else if (action == ActionKind.Purchase)
                    SendReply(sender, ReplyKind.Message, npcId, token, "Mmm... let me sleep.", string.Empty, 0, 0, 0);
                else if (action == ActionKind.OpenTrader)
                    SendReply(sender, ReplyKind.CloseTrader, npcId, token, string.Empty, string.Empty, 0, 0, 0);
                return;
            }

            // The default reason stays unless RequestDifferentSeat, called only for Patrons with
            // an AI, replaces it; an empty reason means nothing is said.
            if (action == ActionKind.ChangeSeat)
            {
                RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
                string seatBlockedReason = "Give me a moment to get settled first.";
                if (npc.Profession == NpcProfession.Patron && ai != null)
                    ai.RequestDifferentSeat(out seatBlockedReason);
                if (!string.IsNullOrEmpty(seatBlockedReason)) SayProfession(npc, new[] { seatBlockedReason }, 5f, sender);
            }
            else if (action == ActionKind.Talk || action == ActionKind.Mood)
            {
                // Player-initiated dialogue is answered from this evaluation immediately.
                HoldCustomer(sender, npcId, true);
                // The reply text and how long it shows come from NpcPlayerDialogue, given the NPC,
                // the peer's character, whether it is at work and whether this is a mood request.
                NpcPlayerDialogueReply dialogue = NpcPlayerDialogue.Handle(npc, expectedCharacter, ShouldRemainAtWork(npc),
                    action == ActionKind.Mood);
                SayProfession(npc, new[] { dialogue.Text }, dialogue.Duration, sender);
            }
            else if (NpcSocialSchedule.IsSocialTime(npc))
            {
                // During social hours every remaining action hears the off-duty line; Purchase
                // also gets it as a message and a visit is cancelled, while shop and gamble
                // requests get speech only.
                if (action == ActionKind.Harlot)
                    RoleplayNPCPlugin.DebugLog("[Service] " + npc.DisplayName + ": social hours override service work.");
                SayProfession(npc, new[] { NpcProfessionUtility.OffDutyLine(npc) }, 6f, sender);
                if (action == ActionKind.Purchase) SendReply(sender, ReplyKind.Message, npcId, token, NpcProfessionUtility.OffDutyLine(npc), string.Empty, 0, 0, 0);
                if (action == ActionKind.Harlot) SendReply(sender, ReplyKind.HarlotCancelled, npcId, token, string.Empty, string.Empty, 0, 0, 0);
            }
            else if (action == ActionKind.Harlot)
            {
                // Diagnostics precede every silent refusal so a console log identifies which
                // prerequisite failed.
                NpcHarlotPayment.Publish(npc);
                RoleplayNPCPlugin.DebugLog("[Service] " + npc.DisplayName + ": validating request; game=" + NpcScheduleDiagnostics.Clock());
                NpcSchedule harlotSchedule = NpcSchedule.Read(npc);
                if (!npc.HasWorkplace)
                {
                    SayProfession(npc, new[] { NpcProfessionUtility.MissingWorkplaceLine(npc.Profession) }, 6f, sender);
                    SendReply(sender, ReplyKind.HarlotCancelled, npcId, token, string.Empty, string.Empty, 0, 0, 0);
                    return;
                }
                // A negative NpcHarlotDuty.CurrentDay is handled like being off duty.
                if (!ShouldRemainAtWork(npc) || NpcHarlotDuty.CurrentDay < 0)
                {
                    RoleplayNPCPlugin.DebugLog("[Service] " + npc.DisplayName + ": outside work hours " + (harlotSchedule == null ? "automatic sleep time" :
                        NpcSchedule.Format(harlotSchedule.WorkStart) + "-" + NpcSchedule.Format(harlotSchedule.WorkEnd)) +
                        "; sleepDue=" + NpcDutySchedule.SleepDue(npc));
                    SayProfession(npc, new[] { NpcHarlotDuty.IsResting(npc) ? "@rpnpc|harlot_done_today" : "@rpnpc|harlot_off_duty" }, 6f, sender);
                    SendReply(sender, ReplyKind.HarlotCancelled, npcId, token, string.Empty, string.Empty, 0, 0, 0);
                    return;
                }
                int requiredGold = NpcHarlotPayment.Fee(npc);
                // number is the coin count the client reported; too few coins gets a plain message
                // reply rather than a cancellation.
                if (number < requiredGold)
                {
                    RoleplayNPCPlugin.DebugLog("[Service] " + npc.DisplayName + ": insufficient coins; required=" + requiredGold + "; reported inventory=" + number);
                    string price = "@rpnpc|harlot_insufficient_coins|" + requiredGold;
                    SayProfession(npc, new[] { price }, 6f, sender);
                    SendReply(sender, ReplyKind.Message, npcId, token, price, string.Empty, 0, 0, 0);
                    return;
                }

                // A visit needs a nonzero token and the current fee as the offered price; e.g. a
                // fee of 30 with 25 offered is refused with the price line.
                if (token == 0L || offeredPrice != requiredGold)
                {
                    RoleplayNPCPlugin.DebugLog("[Service] " + npc.DisplayName + ": rejected quote or insufficient coins; offered=" + offeredPrice +
                        "; fee=" + requiredGold + "; coins=" + number);
                    SayProfession(npc, new[] { NpcHarlotPayment.PriceLine(npc) }, 6f, sender);
                    SendReply(sender, ReplyKind.HarlotCancelled, npcId, token, string.Empty, string.Empty, 0, 0, 0);
                    return;
                }
                ZDOID activeNpc;
                // Asking the same NPC again passes here; only a different NPC is refused.
                if (ActiveHarlotByPeer.TryGetValue(sender, out activeNpc) && activeNpc != npcId)
                {
                    SayProfession(npc, new[] { "Someone is already waiting for you. Another time, perhaps?" }, 6f, sender);
                    SendReply(sender, ReplyKind.HarlotCancelled, npcId, token, string.Empty, string.Empty, 0, 0, 0);
                    return;
                }
                RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
                string blocked = "AI is unavailable";
                // BeginHarlotService fills blocked when it refuses; the default text stays when
                // the profession check or a missing AI stops first.
                if (npc.Profession != NpcProfession.Harlot || ai == null || !ai.BeginHarlotService(sender, expectedCharacter, out blocked))
                {
                    RoleplayNPCPlugin.DebugLog("Service unavailable for " + npc.DisplayName + ": " + blocked);
                    string serviceReason = NpcProfessionUtility.ServiceUnavailableLine(blocked);
                    SayProfession(npc, new[] { serviceReason }, 6f, sender);
                    SendReply(sender, ReplyKind.HarlotCancelled, npcId, token, string.Empty, string.Empty, 0, 0, 0);
                    return;
                }
                // Success sends no reply; the server records the visit and payment under the
                // request token and the NPC speaks the follow line.
                ActiveHarlotByPeer[sender] = npcId;
                NpcHarlotPayment.BeginServer(sender, npc, expectedCharacter, token, requiredGold);
                SayProfession(npc, new[] { "@rpnpc|harlot_follow_home|" + requiredGold }, 7f, sender);
            }
            else if (action == ActionKind.OpenTrader)
            {
                RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
                // The NPC is sent back to its counter before the checks, so a refused open still
                // sends it there.
                if (ai != null) ai.RequestReturnToCounter();
                // Reason for the log; CanUseProfession overwrites it when that call is reached.
                string blocked = !NpcProfessionUtility.IsMerchant(npc.Profession) ? "profession has no shop" : (!npc.HasWorkplace ? "no workplace is assigned" : (!ShouldRemainAtWork(npc) ? "outside working hours or taking social time" : "AI is unavailable"));
                if (!NpcProfessionUtility.IsMerchant(npc.Profession) || !ShouldRemainAtWork(npc) || ai == null || !ai.CanUseProfession(out blocked))
                {
                    RoleplayNPCPlugin.DebugLog("Trader unavailable for " + npc.DisplayName + ": " + blocked);
                    // The spoken excuse goes by priority: danger, missing workplace, off duty,
                    // then a profession-specific not-ready line.
                    string absence = ai != null && ai.IsWorldReactionActive ? "Not with danger about. We can trade later." :
                        (!npc.HasWorkplace ? NpcProfessionUtility.MissingWorkplaceLine(npc.Profession) :
                        (!ShouldRemainAtWork(npc) ? NpcProfessionUtility.OffDutyLine(npc) : (npc.Profession == NpcProfession.Tavernkeeper ? "Let me get back to the counter, then we can see about a meal." : (npc.Profession == NpcProfession.Blacksmith ? "Give me a moment to put my work aside." : (npc.Profession == NpcProfession.Fisherman ? "Give me a moment, then we can see about fish." : "Let me get to my stall first, then we can trade.")))));
                    SayProfession(npc, new[] { absence }, 6f, sender);
                    return;
                }
                string stock = NpcTraderStock.EnsureRestocked(npc);
                // Only fishermen with zero available items are refused here; other merchants open
                // with empty stock and the client reports no goods.
                if (npc.Profession == NpcProfession.Fisherman && NpcTraderStock.CountAvailable(stock) == 0)
                {
                    string empty = NpcFisherStock.EmptyLine(npc);
                    SayProfession(npc, new[] { empty }, 6f, sender);
                    SendReply(sender, ReplyKind.Message, npcId, token, empty, string.Empty, 0, 0, 0);
                    return;
                }
                // The open creates the lease that later heartbeats renew.
                HoldCustomer(sender, npcId);
                string stockLine;
                SayProfession(npc, NpcDialogue.TryStockOutcome(npc, out stockLine)
                    ? new[] { stockLine }
                    : NpcTavernMenu.Greetings(npc.Profession, stock, NpcDialogue.ShopGreetings(npc.Profession)), 5f, sender);
                // The reply token is the client's pending-open token, which the client adopts as
                // its session token.
                SendReply(sender, ReplyKind.OpenTrader, npcId, token, "Take a look.", stock, 0, 0, 0);
            }
            else if (action == ActionKind.Gamble)
            {
                RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
                string blocked = "AI is unavailable";
                // Gambling needs a Patron with a workplace whose AI can use the profession.
                if (npc.Profession != NpcProfession.Patron || !npc.HasWorkplace || ai == null || !ai.CanUseProfession(out blocked))
                {
                    RoleplayNPCPlugin.DebugLog("Patron unavailable for " + npc.DisplayName + ": " + blocked);
                    string absence = ai != null && ai.IsWorldReactionActive ? "Not while there is danger about. Keep your coins safe." :
                        (!npc.HasWorkplace ? "I have not found a place for our game yet." : (!ShouldRemainAtWork(npc) ? "No wagers just now. Another time, perhaps." : "Let me find a seat first, then we can play."));
                    SayProfession(npc, new[] { absence }, 6f, sender);
                    return;
                }
                // The reported coin count, capped at 20, is the stake; e.g. 35 coins gives stake
                // 20 and a payout from 1 to 20 (the int upper bound of Random.Range is exclusive),
                // won or lost with equal chance.
                int stake = Mathf.Clamp(number, 0, 20);
                if (stake <= 0)
                {
                    SayProfession(npc, new[] { "You will need a coin to play. Come back when you have one." }, 6f, sender);
                    return;
                }
                int payout = UnityEngine.Random.Range(1, stake + 1);
                // delta is never 0 here because payout is at least 1.
                int delta = UnityEngine.Random.value < 0.5f ? -payout : payout;
                string result = delta > 0 ? "You won " + delta + " coins." : "You lost " + (-delta) + " coins.";
                SayProfession(npc, delta <= 0
                    ? new[] { "Not your lucky throw.", "The table takes its due.", "Fortune looked the other way.", "A small loss, if you have sense enough to stop." }
                    : new[] { "Fortune favors you this time.", "A clean win. Do not spend it all here.", "The throw is yours. Well played.", "Luck sat on your side of the table." },
                    5f, sender);
                // The server only decides the result; ApplyGamble on the client moves the coins.
                SendReply(sender, ReplyKind.Gamble, npcId, token, result, string.Empty, delta, 0, 0);
            }
            else if (action == ActionKind.Purchase)
            {
                // An unknown prefab leaves definition null and the price int.MaxValue, so the coin
                // check fails.
                NpcTradeDefinition definition = NpcTraderStock.Find(extra);
                // The price may depend on the buyer's character; a price of 0 is a gift.
                int merchantPrice = definition == null ? int.MaxValue : NpcSpouseStockPricing.ForCharacter(npc, expectedCharacter, definition.Price);
                RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
                string blocked = "AI is unavailable";
                // The token must be new and the client's price and stack must equal the server's
                // values; any failure gets one generic refusal.
                bool validRequest = token != 0L && !PendingPurchases.ContainsKey(token) &&
                    NpcProfessionUtility.IsMerchant(npc.Profession) && ShouldRemainAtWork(npc) &&
                    ai != null && ai.CanUseProfession(out blocked) && definition != null &&
                    number >= merchantPrice && offeredPrice == merchantPrice && offeredStack == definition.Stack;
                if (!validRequest)
                {
                    SendReply(sender, ReplyKind.Message, npcId, token, "The server rejected that purchase.", string.Empty, 0, 0, 0);
                    return;
                }
                string current = NpcTraderStock.EnsureRestocked(npc);
                // A stale revision or a replay refused by PurchaseReplay gets a message plus the
                // current stock with token 0, which OnReply accepts as a refresh of a visible shop
                // on that NPC.
                if (NpcTraderStock.Revision(current) != revision || !PurchaseReplay.TryBegin(npcId, revision, sender, token))
                {
                    SendReply(sender, ReplyKind.Message, npcId, token, "The stock has changed or this purchase was already handled.", string.Empty, 0, 0, 0);
                    SendReply(sender, ReplyKind.RefreshStock, npcId, 0L, string.Empty, current, 0, 0, 0);
                    return;
                }
                // TryTake reserves one unit against the revision and returns the definition, the
                // remaining count and the new stock string.
                if (!NpcTraderStock.TryTake(npc, extra, revision, out definition, out int stock, out string freshStock))
                {
                    SendReply(sender, ReplyKind.Message, npcId, token, "The stock has changed. Please choose from the current goods.", string.Empty, 0, 0, 0);
                    SendReply(sender, ReplyKind.RefreshStock, npcId, 0L, string.Empty, freshStock, 0, 0, 0);
                    return;
                }
                // The reservation lasts until the client commits, cancels or disconnects, or 20
                // seconds pass.
                PendingPurchases[token] = new PendingPurchase { Peer = sender, NpcId = npcId, Prefab = extra, Revision = revision,
                    Expires = ZNet.instance.GetTime().Ticks + TimeSpan.TicksPerSecond * 20L };
                SayProfession(npc, merchantPrice == 0
                    ? new[]
                    {
                        NpcDialogue.SnapshotDialogue(
                            "Take what you need, love. No coins between us.",
                            "Бери что нужно. С тебя я денег не возьму."),
                        NpcDialogue.SnapshotDialogue(
                            "For you, it is a gift. Mind that it lasts us.",
                            "Для тебя — подарок. Только расходуй с умом.")
                    }
                    : new[] { "A fair trade.", "Good. I will mark it off the ledger.", "May it serve you well.", "Done. Mind the road with it." }, 4f, sender);
                // extra carries the prefab, first the stack, second the price, third the remaining
                // count and snapshot the new stock.
                SendReply(sender, ReplyKind.Purchase, npcId, token,
                    merchantPrice == 0
                        ? NpcDialogue.SnapshotDialogue("A gift from your spouse.", "Подарок от супруга или супруги.")
                        : "Purchase completed.",
                    extra, definition.Stack, merchantPrice, stock, freshStock);
            }
        }

        /// <summary>
        /// Client dispatcher; anything not from the server sender is ignored and read failures are
        /// logged. The branches check the token against the matching pending or session token
        /// before changing state.
        /// </summary>
        private static void OnReply(long sender, ZPackage package)
        {
            if (!NpcWardrobeRpc.IsServerSender(sender) || package == null) return;
            try
            {
                ReplyKind kind = (ReplyKind)package.ReadInt(); ZDOID npcId = package.ReadZDOID(); long token = package.ReadLong();
                string message = package.ReadString(); string extra = package.ReadString(); int first = package.ReadInt(); int second = package.ReadInt(); int third = package.ReadInt();
                // Fields are read in the order SendReply writes them.
                string snapshot = package.ReadString();
                if (kind == ReplyKind.CloseTrader)
                {
                    // A matching CloseTrader also cancels a shop open still waiting.
                    if (token != 0L && token == _pendingOpenToken && npcId == _pendingOpenNpc) ClearPendingOpen();
                    Trader current = StoreGui.instance == null ? null : GetStoreTrader(StoreGui.instance);
                    NpcTraderProxy proxy = current == null ? null : current.GetComponent<NpcTraderProxy>();
                    // The window is hidden only when the reply belongs to the current session and
                    // the window shows that NPC's proxy.
                    if (token != 0L && token == _openShopSessionToken && proxy != null && GetNpcId(proxy.Npc) == npcId)
                        StoreGui.instance.Hide();
                    return;
                }
                if (kind == ReplyKind.RefreshStock)
                {
                    RoleplayNpc resident = RoleplayNpc.FindByZdoId(npcId);
                    NpcTraderProxy proxy = resident == null ? null : NpcTraderProxy.GetOrCreate(resident);
                    // Token 0 comes from purchase-failure replies, otherwise the session token
                    // must match; the refresh is skipped while a purchase is pending or when the
                    // stock string is unchanged.
                    if ((token == 0L || token == _openShopSessionToken) &&
                        _pendingPurchaseToken == 0L && proxy != null &&
                        StoreGui.instance != null && StoreGui.IsVisible() && GetStoreTrader(StoreGui.instance) == proxy.Trader && proxy.StockData != extra)
                        RefreshOpenShop(proxy, extra);
                    return;
                }
                if (kind == ReplyKind.OpenTrader)
                {
                    RoleplayNpc resident = RoleplayNpc.FindByZdoId(npcId);
                    NpcTraderProxy proxy = NpcTraderProxy.GetOrCreate(resident);
                    // True when a store window for some other trader is already showing.
                    bool alreadyOpen = StoreGui.instance != null && StoreGui.IsVisible() && (proxy == null || GetStoreTrader(StoreGui.instance) != proxy.Trader);
                    // Accepted only if the same local player is still ready, the NPC is a merchant
                    // at work within InteractionDistance locally, and NpcTradeSessionPolicy
                    // accepts the token, NPC match and timing.
                    bool localIntent = LocalShopPlayerReady(_pendingOpenPlayer) && resident != null &&
                        NpcProfessionUtility.IsMerchant(resident.Profession) && ShouldRemainAtWork(resident) &&
                        Vector3.Distance(Player.m_localPlayer.transform.position, resident.transform.position) <= InteractionDistance;
                    if (!NpcTradeSessionPolicy.AcceptOpenReply(_pendingOpenToken, token, npcId == _pendingOpenNpc,
                        Time.unscaledTime, _pendingOpenUntil, localIntent, alreadyOpen)) return;
                    ClearPendingOpen();
                    if (proxy == null || StoreGui.instance == null) { ShowMessage("The trading interface is unavailable."); return; }
                    proxy.Refresh(extra);
                    // Empty stock opens nothing and leaves the session fields unset.
                    if (proxy.Trader.m_items.Count == 0) { ShowMessage("There are no goods left today. Come back tomorrow."); return; }
                    StoreGui.instance.Show(proxy.Trader);
                    _openShopNpc = npcId;
                    // The accepted token becomes the session token, and a heartbeat goes out on
                    // the next TickOpenShop.
                    _openShopSessionToken = token;
                    _nextShopHeartbeat = 0f;
                }
                else if (kind == ReplyKind.Gamble) ApplyGamble(first, message);
                else if (kind == ReplyKind.Purchase) ApplyPurchase(npcId, token, extra, first, second, third, message, snapshot);
                else if (kind == ReplyKind.HarlotComplete)
                {
                    // Only the matching visit may start the rested effect.
                    if (NpcHarlotPayment.CompleteClient(npcId, token, first)) NpcProfessionClientEffects.StartRestedFade(message, second);
                }
                else if (kind == ReplyKind.HarlotCancelled)
                {
                    NpcHarlotPayment.CancelClient(npcId, token);
                }
                else
                {
                    // Message replies and other kinds also end a matching pending purchase and
                    // pending open.
                    if (token != 0L && token == _pendingPurchaseToken) ClearPendingPurchase();
                    // Any server-side interaction refusal means no live service relationship.
                    if (kind == ReplyKind.Message) NpcHarlotPayment.CancelClient(npcId, token);
                    if (kind == ReplyKind.Message && token != 0L && token == _pendingOpenToken && npcId == _pendingOpenNpc) ClearPendingOpen();
                    ShowMessage(NpcDialogue.Localize(message));
                }
            }
            catch (Exception ex) { RoleplayNPCPlugin.DebugLog("[NpcProfession] Malformed reply: " + ex.Message); }
        }

        /// <summary>
        /// The reply must match the pending token, NPC and prefab exactly; anything else is ignored
        /// and the pending purchase waits for its timeout.
        /// </summary>
        private static void ApplyPurchase(ZDOID npcId, long token, string prefabName, int stack, int price, int remaining, string message, string snapshot)
        {
            if (token == 0L || token != _pendingPurchaseToken || npcId != _pendingPurchaseNpc ||
                !string.Equals(prefabName, _pendingPurchasePrefab, StringComparison.Ordinal))
                return;
            // Captured before ClearPendingPurchase drops the player reference.
            bool stillOwnsPurchase = _pendingPurchasePlayer != null && _pendingPurchasePlayer == Player.m_localPlayer && !_pendingPurchasePlayer.IsDead();
            // The pending purchase ends here for both outcomes below.
            ClearPendingPurchase();
            Inventory inventory = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
            GameObject item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefabName);

            // This client guard covers death, player changes and inventory changes
            // that can occur while an RPC is in flight.
            // Coins are removed only after the reserved item is accepted.
            if (!stillOwnsPurchase || inventory == null || item == null || price < 0 || stack < 1 ||
                GetLocalCoinCount() < price || !inventory.CanAddItem(item, stack) || !inventory.AddItem(item, stack))
            {
                // The cancel repeats token and prefab so ResolvePendingPurchase on the server
                // matches it and restores the unit.
                SendRequest(ActionKind.PurchaseCancel, npcId, token, prefabName, 0);
                ShowMessage("The purchase could not be delivered. The server is returning the reserved item to stock.");
                return;
            }
            // Coins are removed before the commit goes out; the commit marks the reservation sold
            // and the lease purchased.
            RemoveLocalCoins(price); SendRequest(ActionKind.PurchaseCommit, npcId, token, prefabName, 0);
            RoleplayNpc npc = RoleplayNpc.FindByZdoId(npcId);
            NpcTraderProxy proxy = NpcTraderProxy.GetOrCreate(npc);
            // The window is refreshed from the reply's stock only when its revision equals the
            // proxy's current revision.
            if (proxy != null && proxy.StockRevision == NpcTraderStock.Revision(snapshot)) RefreshOpenShop(proxy, snapshot);
            ShowMessage(NpcDialogue.Localize(message));
        }

        /// <summary>
        /// Losses are capped by the coins now held, e.g. a delta of -7 with 3 coins removes 3; wins
        /// are added only when the inventory has room.
        /// </summary>
        private static void ApplyGamble(int delta, string message)
        {
            if (delta == 0 || Player.m_localPlayer == null || ObjectDB.instance == null) { ShowMessage(message); return; }
            if (delta < 0)
            {
                int amount = Mathf.Min(-delta, GetLocalCoinCount());
                if (amount <= 0) { ShowMessage("You no longer have a coin to wager."); return; }
                RemoveLocalCoins(amount); ShowMessage("You lost " + amount + " coins."); return;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins"); Inventory inventory = Player.m_localPlayer.GetInventory();
            if (prefab == null || inventory == null || !inventory.CanAddItem(prefab, delta) || !inventory.AddItem(prefab, delta)) { ShowMessage("You won, but need inventory space to receive the coins."); return; }
            ShowMessage(message);
        }

        /// <summary>
        /// Counts coins by the shared item name of the Coins prefab; 0 without a local player,
        /// ObjectDB or Coins prefab.
        /// </summary>
        private static int GetLocalCoinCount()
        {
            if (Player.m_localPlayer == null || ObjectDB.instance == null) return 0;
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins"); ItemDrop coins = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            return coins == null ? 0 : Player.m_localPlayer.GetInventory().CountItems(coins.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Does nothing for 0 or negative amounts.
        /// </summary>
        private static void RemoveLocalCoins(int amount)
        {
            if (amount <= 0) return;
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Coins"); ItemDrop coins = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (coins != null && Player.m_localPlayer != null) Player.m_localPlayer.GetInventory().RemoveItem(coins.m_itemData.m_shared.m_name, amount);
        }

        /// <summary>
        /// For the local peer the character comes from ZNet's local player ID, otherwise from the
        /// connected peer; false when the peer is unknown or has no character.
        /// </summary>
        internal static bool TryGetPeerCharacter(long peer, out ZDOID characterId)
        {
            characterId = ZDOID.None;
            if (ZNet.instance == null) return false;
            if (peer == ZNet.GetUID()) { characterId = ZNet.instance.LocalPlayerCharacterID; return !characterId.IsNone(); }
            ZNetPeer netPeer = ZNet.instance.GetPeer(peer); if (netPeer == null) return false;
            characterId = netPeer.m_characterID; return !characterId.IsNone();
        }

        /// <summary>
        /// While the stored due tick is still ahead, returns false without touching it; otherwise
        /// sets the next due tick to now plus cooldown and allows the call.
        /// </summary>
        private static bool CheckRate(long peer, Dictionary<long, long> limits, long cooldown)
        {
            long now = ZNet.instance.GetTime().Ticks; long due;
            if (limits.TryGetValue(peer, out due) && due > now) return false;
            limits[peer] = now + cooldown; return true;
        }

        /// <summary>
        /// Runs at most every 30 seconds. A cooldown entry goes only once it has elapsed and its
        /// peer is neither local nor connected; a stale NextAction entry also clears that peer from
        /// the other two maps. Expired leases are removed too.
        /// </summary>
        private static void PruneRateLimits()
        {
            if (Time.unscaledTime < _nextRatePrune || ZNet.instance == null) return;
            _nextRatePrune = Time.unscaledTime + 30f;
            long now = ZNet.instance.GetTime().Ticks; List<long> stale = new List<long>();
            foreach (KeyValuePair<long, long> item in NextAction)
                if (item.Value <= now && item.Key != ZNet.GetUID() && ZNet.instance.GetPeer(item.Key) == null) stale.Add(item.Key);
            for (int i = 0; i < stale.Count; i++) { NextAction.Remove(stale[i]); NextPurchase.Remove(stale[i]); NextHeartbeat.Remove(stale[i]); }
            stale.Clear();
            foreach (KeyValuePair<long, long> item in NextPurchase)
                if (item.Value <= now && item.Key != ZNet.GetUID() && ZNet.instance.GetPeer(item.Key) == null) stale.Add(item.Key);
            for (int i = 0; i < stale.Count; i++) NextPurchase.Remove(stale[i]);
            stale.Clear();
            foreach (KeyValuePair<long, long> item in NextHeartbeat)
                if (item.Value <= now && item.Key != ZNet.GetUID() && ZNet.instance.GetPeer(item.Key) == null) stale.Add(item.Key);
            for (int i = 0; i < stale.Count; i++) NextHeartbeat.Remove(stale[i]);
            stale.Clear();
            foreach (KeyValuePair<long, CustomerLease> item in Customers)
                if (item.Value.Until <= Time.unscaledTime) stale.Add(item.Key);
            for (int i = 0; i < stale.Count; i++) Customers.Remove(stale[i]);
        }
        /// <summary>
        /// Server: true while any unconfirmed purchase holds a unit from this NPC.
        /// </summary>
        internal static bool HasReservedStock(RoleplayNpc npc)
        {
            foreach (PendingPurchase pending in PendingPurchases.Values) if (pending.NpcId == npc.View.GetZDO().m_uid) return true;
            return false;
        }
        // Pending purchases and live customer leases both hold a durable stock record.
        internal static bool HasReservedStockRecord(ZDO zdo)
        {
            if (zdo == null) return true;
            foreach (PendingPurchase pending in PendingPurchases.Values) if (pending.NpcId == zdo.m_uid) return true;
            foreach (CustomerLease lease in Customers.Values)
                if (lease.NpcId == zdo.m_uid && lease.Until > Time.unscaledTime) return true;
            return false;
        }
        /// <summary>
        /// The request must name the same token, sender, NPC and prefab as the reservation;
        /// anything else is ignored, so a second commit or cancel for one token does nothing.
        /// </summary>
        private static void ResolvePendingPurchase(long sender, ZDOID npcId, long token, string prefab, bool committed)
        {
            PendingPurchase pending;
            if (token == 0L || !PendingPurchases.TryGetValue(token, out pending) || pending == null ||
                pending.Peer != sender || pending.NpcId != npcId ||
                !string.Equals(pending.Prefab, prefab, StringComparison.Ordinal))
                return;
            // Removed before acting, so each reservation is resolved once.
            PendingPurchases.Remove(token);
            CustomerLease lease;
            if (committed && Customers.TryGetValue(sender, out lease) && lease.NpcId == npcId) lease.Purchased = true;
            // A cancellation means the client did not take the item; restore the matched claim.
            if (!committed && !NpcTraderStock.Restore(pending.NpcId, pending.Prefab, pending.Revision))
                RoleplayNPCPlugin.Log.LogWarning("Could not restore cancelled Trader stock for " + pending.NpcId + " item " + pending.Prefab + ".");
        }
        /// <summary>
        /// Server: drops reservations that expired or whose buyer disconnected and keeps their
        /// units sold, then drops visit mappings of disconnected peers.
        /// </summary>
        private static void PrunePendingPurchases()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long now = ZNet.instance.GetTime().Ticks;
            List<long> stale = new List<long>();
            foreach (var item in PendingPurchases)
            {
                PendingPurchase pending = item.Value;
                if (pending == null || pending.Expires <= now || (pending.Peer != ZNet.GetUID() && ZNet.instance.GetPeer(pending.Peer) == null)) stale.Add(item.Key);
            }
            for (int i = 0; i < stale.Count; i++)
            {
                PendingPurchase pending;
                if (PendingPurchases.TryGetValue(stale[i], out pending))
                {
                    PendingPurchases.Remove(stale[i]);
                    // A timeout may mean the item was delivered while the ack was lost.
                    // Keep the reservation as sold rather than returning the unit to stock.
                    if (pending != null) RoleplayNPCPlugin.Log.LogWarning("Unconfirmed Trader delivery; stock retained as sold. NPC=" + pending.NpcId + " item=" + pending.Prefab + " token=" + stale[i] + ".");
                }
            }
            List<long> stalePeers = new List<long>();
            foreach (KeyValuePair<long, ZDOID> item in ActiveHarlotByPeer)
                if (item.Key != ZNet.GetUID() && ZNet.instance.GetPeer(item.Key) == null) stalePeers.Add(item.Key);
            for (int i = 0; i < stalePeers.Count; i++) ActiveHarlotByPeer.Remove(stalePeers[i]);
        }
        /// <summary>
        /// Writes nine fields in OnReply's read order and routes them to the one peer.
        /// </summary>
        private static void SendReply(long peer, ReplyKind kind, ZDOID npcId, long token, string message, string extra, int first, int second, int third, string snapshot = "")
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage package = new ZPackage(); package.Write((int)kind); package.Write(npcId); package.Write(token); package.Write(message ?? string.Empty); package.Write(extra ?? string.Empty); package.Write(first); package.Write(second); package.Write(third); package.Write(snapshot ?? string.Empty); ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, package);
        }
        /// <summary>
        /// Answers Talk, Mood and visit requests while the NPC's AI holds a committed interaction;
        /// true means the request was answered and OnRequest stops.
        /// </summary>
        private static bool TryReplyToCommittedRequest(RoleplayNpc npc, long sender, ZDOID character, ActionKind action, long token)
        {
            if (action != ActionKind.Talk && action != ActionKind.Mood && action != ActionKind.Harlot) return false;
            RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
            if (ai == null || !ai.HasCommittedInteraction) return false;
            bool sameHarlot = action == ActionKind.Harlot && ai.IsHarlotClient(sender, character);
            // An NPC resting in bed only gives its sleep reply, and a visit request from anyone
            // but the current client is cancelled.
            if (ai.IsRestingInBed)
            {
                npc.TrySleepReply(sender);
                if (action == ActionKind.Harlot && !sameHarlot)
                    SendReply(sender, ReplyKind.HarlotCancelled, npc.View.GetZDO().m_uid, token, string.Empty, string.Empty, 0, 0, 0);
                return true;
            }
            string line = ai.CommittedInteractionLine(sameHarlot, sender, character);
            // Spoken replies keep the normal request rate-limit.
            if (CheckRate(sender, NextAction, ActionCooldownTicks))
                ai.SayCommittedInteractionReply(line, NpcSpeechContext.PeerModel(sender));
            // The current visit client gets token 0, so the visit request's token is not carried
            // into the client's cleanup in OnReply; others get their own token back.
            SendReply(sender, ReplyKind.Message, npc.View.GetZDO().m_uid, sameHarlot ? 0L : token, line,
                string.Empty, 0, 0, 0);
            return true;
        }
        /// <summary>
        /// Starts at a random index and moves forward to the first line that differs from the NPC's
        /// last stored line; e.g. four lines, start 2 and the last line equal to lines[2] picks
        /// lines[3]. With one line, or all equal, the start line is used anyway.
        /// </summary>
        private static void SayProfession(RoleplayNpc npc, string[] lines, float duration, long recipientPeer = 0L)
        {
            if (npc == null || lines == null || lines.Length == 0) return;
            ZDO zdo = npc.View == null || !npc.View.IsValid() ? null : npc.View.GetZDO();
            string previous = zdo == null ? string.Empty : zdo.GetString(NpcPersistence.LastProfessionLine, string.Empty);
            int start = UnityEngine.Random.Range(0, lines.Length);
            string chosen = lines[start];
            for (int offset = 0; offset < lines.Length; offset++)
            {
                string line = lines[(start + offset) % lines.Length];
                if (!string.Equals(line, previous, StringComparison.Ordinal)) { chosen = line; break; }
            }
            // Stored on the ZDO so the next call avoids repeating it.
            if (zdo != null) zdo.Set(NpcPersistence.LastProfessionLine, chosen);
            RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
            // Only lines aimed at a peer prepare the AI for player dialogue.
            if (ai != null && recipientPeer != 0L) ai.PrepareForPlayerDialogue();
            npc.Say(chosen, duration, NpcSpeechContext.PeerModel(recipientPeer), false);
        }

        /// <summary>
        /// ZDOID.None for a null NPC or an invalid view.
        /// </summary>
        private static ZDOID GetNpcId(RoleplayNpc npc)
        {
            ZDO zdo = npc == null || npc.View == null || !npc.View.IsValid() ? null : npc.View.GetZDO();
            return zdo == null ? ZDOID.None : zdo.m_uid;
        }

        /// <summary>
        /// Takes 64 bits from a new GUID and retries on 0, since 0 means no token everywhere here.
        /// </summary>
        private static long NewToken()
        {
            long token;
            do { token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0); } while (token == 0L);
            return token;
        }

        private static void ClearPendingPurchase()
        {
            _pendingPurchaseToken = 0L; _pendingPurchaseNpc = ZDOID.None; _pendingPurchasePrefab = null;
            _pendingPurchaseUntil = 0f; _pendingPurchasePlayer = null;
        }

        /// <summary>
        /// Reads StoreGui's non-public trader field by reflection; null when the field is not
        /// found.
        /// </summary>
        internal static Trader GetStoreTrader(StoreGui store)
        {
            FieldInfo field = AccessTools.Field(typeof(StoreGui), "m_trader");
            return store == null || field == null ? null : field.GetValue(store) as Trader;
        }

        /// <summary>
        /// Reloads the proxy's stock and, while its window is showing, rebuilds the list through
        /// StoreGui's non-public FillList and SelectItem. The previous selection is kept only when
        /// the revision is unchanged; otherwise index -1 is selected.
        /// </summary>
        private static void RefreshOpenShop(NpcTraderProxy proxy, string stock)
        {
            StoreGui store = StoreGui.instance;
            bool visible = store != null && StoreGui.IsVisible() && GetStoreTrader(store) == proxy.Trader;
            Trader.TradeItem selectedBeforeReload = visible ? GetSelectedTradeItem(store) : null;
            string selectedPrefab = selectedBeforeReload == null || selectedBeforeReload.m_prefab == null ? null : selectedBeforeReload.m_prefab.gameObject.name;
            bool sameRevision = proxy.StockRevision == NpcTraderStock.Revision(stock);
            proxy.Refresh(stock);
            if (!visible) return;
            // An empty list or a missing reflected method hides the window.
            if (proxy.Trader.m_items.Count == 0) { store.Hide(); return; }
            MethodInfo fill = AccessTools.Method(typeof(StoreGui), "FillList");
            MethodInfo select = AccessTools.Method(typeof(StoreGui), "SelectItem");
            if (fill == null || select == null) { store.Hide(); return; }
            fill.Invoke(store, null);
            int index = -1;
            if (sameRevision && selectedPrefab != null)
                for (int i = 0; i < proxy.Trader.m_items.Count; i++)
                    if (proxy.Trader.m_items[i].m_prefab.gameObject.name == selectedPrefab) { index = i; break; }
            select.Invoke(store, new object[] { index, false });
        }

        /// <summary>
        /// Reads the non-public selected-item field by reflection.
        /// </summary>
        private static Trader.TradeItem GetSelectedTradeItem(StoreGui store)
        {
            FieldInfo field = AccessTools.Field(typeof(StoreGui), "m_selectedItem");
            return store == null || field == null ? null : field.GetValue(store) as Trader.TradeItem;
        }

        /// <summary>
        /// Shows the message top-left on the HUD and logs it when it is not empty.
        /// </summary>
        internal static void ShowMessage(string message)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message ?? string.Empty);
            if (RoleplayNPCPlugin.Log != null && !string.IsNullOrEmpty(message)) RoleplayNPCPlugin.Log.LogInfo(message);
        }
    }
}
