/*
 * Runs a paid Skald performance as an exchange of receipts between a player's client and the
 * server. The client asks for a performance, and the server stores a short-lived quote on the NPC
 * and sends it. The client removes five coins and pays, and the server walks the NPC to its spot
 * and starts a timed session that sends Inspiration awards to players in range; if anything fails,
 * it refunds. Each side stores the receipt and moves it to a new numbered state before any step
 * that cannot be undone, so a retry can be matched by nonce, token and process id. Register must
 * bind the handlers first. Tick then drives preparations, sessions, visuals and quote expiry on
 * the server, while ClientTick resends the client's receipt.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcSkaldProtocol
    {
        /// <summary>
        /// ReceiptKey holds the NPC's current server receipt in Encode form. ReceiptHistoryKey
        /// holds the settled receipts that SaveServer moves aside before it overwrites one.
        /// </summary>
        private static readonly int ReceiptKey = "RPNPC_SkaldPayment".GetStableHashCode();
        private static readonly int ReceiptHistoryKey = "RPNPC_SkaldPaymentHistory".GetStableHashCode();
        /// <summary>
        /// DayKey and DayWorldKey stamp the day and world of the last actual start. StartedToday
        /// reads both, so a stamp left by another world never blocks a request.
        /// </summary>
        private static readonly int DayKey = "RPNPC_SkaldStartDay".GetStableHashCode();
        private static readonly int SongKey = "RPNPC_SkaldLastSong".GetStableHashCode();
        private static readonly int DayWorldKey = "RPNPC_SkaldStartWorld".GetStableHashCode();
        /// <summary>
        /// Publish writes these keys on the NPC's ZDO so every machine can rebuild the song, rate
        /// and progress through TryVisual. A VisualToken of zero means no visible performance.
        /// </summary>
        private static readonly int VisualToken = "RPNPC_SkaldToken".GetStableHashCode();
        private static readonly int VisualSong = "RPNPC_SkaldSong".GetStableHashCode();
        private static readonly int VisualRate = "RPNPC_SkaldRate".GetStableHashCode();
        private static readonly int VisualStart = "RPNPC_SkaldStart".GetStableHashCode();
        private static readonly int VisualElapsed = "RPNPC_SkaldElapsed".GetStableHashCode();
        private static readonly int VisualUpdated = "RPNPC_SkaldUpdated".GetStableHashCode();
        private static readonly int VisualProcess = "RPNPC_SkaldProcess".GetStableHashCode();
        private static readonly int VisualWorld = "RPNPC_SkaldWorld".GetStableHashCode();
        /// <summary>
        /// ClientReceipt is the player custom-data key under which the client keeps its single open
        /// receipt.
        /// </summary>
        private const string RequestRpc = "RPNPC_SkaldRequest", QuoteRpc = "RPNPC_SkaldQuote", PayRpc = "RPNPC_SkaldPay", StartRpc = "RPNPC_SkaldStart", ResultRpc = "RPNPC_SkaldResult", RefundRpc = "RPNPC_SkaldRefund", AwardRpc = "RPNPC_SkaldAward", StateRpc = "RPNPC_SkaldState", ClientReceipt = "RPNPC_SkaldPaymentReceipt";
        /// <summary>
        /// Coins removed on payment and given back by an unstarted refund.
        /// </summary>
        private const int Fee = 5;
        /// <summary>
        /// These fields pin the RPC instance, zone system and world UID that the handlers were
        /// bound to. A change to any of them makes Register reset everything.
        /// </summary>
        private static ZRoutedRpc _registered;
        private static ZoneSystem _zone;
        private static long _world;
        /// <summary>
        /// _helloSent and _helloNonce tie a server state reply to the latest hello, so a late or
        /// unrelated reply cannot set _serverProcess.
        /// </summary>
        private static float _helloSent;
        /// <summary>
        /// Server tables keyed by the NPC's ZDOID: paid requests walking to the spot, running
        /// sessions, and unpaid quotes waiting for payment. An NPC has at most one entry in each
        /// table.
        /// </summary>
        private static readonly Dictionary<ZDOID, Preparation> Preparing = new Dictionary<ZDOID, Preparation>();
        private static readonly Dictionary<ZDOID, Performance> Performances = new Dictionary<ZDOID, Performance>();
        private static readonly Dictionary<ZDOID, Receipt> Quoted = new Dictionary<ZDOID, Receipt>();
        /// <summary>
        /// Marks NPCs already swept by the initialization pass in Tick during this registration.
        /// Reset replaces the table, so every NPC is swept again.
        /// </summary>
        private static ConditionalWeakTable<RoleplayNpc, Initialization> Initialized = new ConditionalWeakTable<RoleplayNpc, Initialization>();
        /// <summary>
        /// RequestRates maps a sender to the time its next request is accepted. Awards maps a
        /// client-side award key to the time it stops blocking a duplicate.
        /// </summary>
        private static readonly Dictionary<long, float> RequestRates = new Dictionary<long, float>();
        private static readonly Dictionary<string, float> Awards = new Dictionary<string, float>();
        /// <summary>
        /// Each quote token is the next increment from this tick-based seed.
        /// </summary>
        private static long _token = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Receipts carry _process, so receipts issued by an earlier run or registration fail the
        /// process checks. _serverProcess is the server's id as a client has learned it.
        /// </summary>
        private static string _process = Guid.NewGuid().ToString("N");
        private static string _serverProcess = "";
        private static string _helloNonce = "";
        /// <summary>
        /// ClientTick resends the receipt at most every two seconds and stops after six attempts,
        /// until Request or a fresh quote resets the counter.
        /// </summary>
        private static float _nextRetry, _nextHello;
        private static int _attempts;
        /// <summary>
        /// Round-robin cursor and half-second throttle for the initialization sweep in Tick.
        /// </summary>
        private static int _initializationCursor;
        private static float _nextInitialization;
        /// <summary>
        /// Reusable snapshots that let Tick iterate while refunds and starts add to or remove from
        /// the live dictionaries.
        /// </summary>
        private static readonly List<Preparation> PreparationWork = new List<Preparation>();
        private static readonly List<Performance> PerformanceWork = new List<Performance>();
        private static readonly List<KeyValuePair<ZDOID, Receipt>> QuoteWork = new List<KeyValuePair<ZDOID, Receipt>>();
        /// <summary>
        /// On the server, states are 0 quoted, 1 paid and preparing, 2 performing, 3 refund sent, 4
        /// settled, and 5 finished, with Outcome 1 for completed or 2 for interrupted. The client
        /// uses the same numbers for its own steps: 0 requested, 1 coins being taken, 2 coins
        /// taken, 3 start seen, 4 refund being added, 5 closed.
        /// </summary>
        private sealed class Receipt
        {
            /// <summary>
            /// Nonce identifies one transaction across all its retries. Token, Process and Expires
            /// identify a single quote within it.
            /// </summary>
            internal string Nonce, Process;
            internal ZDOID Npc, Character;
            internal long World, Peer, PlayerId, Token, Expires;
            internal int State, Outcome;
        }
        /// <summary>
        /// A paid request whose NPC must reach its spot before Until, in unscaled seconds.
        /// </summary>
        private sealed class Preparation
        {
            internal RoleplayNpc Npc;
            internal Receipt Request;
            internal float Until;
        }
        /// <summary>
        /// NextVisual throttles Publish to twice a second for each running performance.
        /// </summary>
        private sealed class Performance
        {
            internal RoleplayNpc Npc;
            internal Receipt Receipt;
            internal NpcSkaldSession Session;
            internal float NextVisual;
        }
        /// <summary>
        /// Empty marker value stored in the Initialized weak table.
        /// </summary>
        private sealed class Initialization { }
        /// <summary>
        /// Connects an NpcSkaldSession to this NPC and to the network. It reports whether the
        /// performance may go on, finds listeners, speaks cues, sends awards and settles the
        /// receipt at the end.
        /// </summary>
        private sealed class SessionHost : INpcSkaldSessionHost
        {
            private readonly Performance _performance;
            private NpcSkaldCue _cue;
            /// <summary>
            /// _heard holds the listeners from the previous observation and _hearing collects the
            /// current ones, so a cue is replayed only to newcomers.
            /// </summary>
            private double _cueUntil, _lastListening;
            private readonly HashSet<NpcSkaldListenerId> _heard = new HashSet<NpcSkaldListenerId>();
            private readonly HashSet<NpcSkaldListenerId> _hearing = new HashSet<NpcSkaldListenerId>();
            private readonly List<NpcSkaldListenerObservation> _observations = new List<NpcSkaldListenerObservation>();
            internal SessionHost(Performance performance) { _performance = performance; }
            /// <summary>
            /// Unscaled time, so game time scaling does not stretch or shrink the session.
            /// </summary>
            public double Now { get { return Time.unscaledTime; } }
            public bool Hold(out string reason)
            {
                reason = "performance world or authority unavailable";
                // Stops the session as soon as authority, world, process or zone differ from those
                // the receipt was issued under, before the AI is asked.
                if (!ServerNpc(_performance.Npc) || _performance.Receipt.World != _world || _performance.Receipt.Process != _process || _zone != ZoneSystem.instance || ZNet.instance.GetWorldUID() != _world) return false;
                RoleplayNpcAI ai = _performance.Npc.GetComponent<RoleplayNpcAI>();
                return ai != null && ai.HoldSkaldPerformance(out reason);
            }
            /// <summary>
            /// Returns a list that is reused on every call, so the caller must consume it before
            /// the next observation.
            /// </summary>
            public IEnumerable<NpcSkaldListenerObservation> ObserveListeners()
            {
                _observations.Clear();
                _hearing.Clear();
                // A gap of more than half a second between observations forgets who had heard, so
                // players who are present again get the current cue replayed.
                if (Now - _lastListening > .5) _heard.Clear();
                _lastListening = Now;
                int visited = 0;
                foreach (Player player in Player.GetAllPlayers())
                {
                    // At most 128 players are examined, and at most 64 are counted as hearing, in
                    // each observation.
                    if (++visited > 128) break;
                    ZNetView view = player == null ? null : player.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    long peer = view.GetZDO().GetOwner();
                    NpcSkaldListenerId id = new NpcSkaldListenerId { Peer = peer, PlayerId = player.GetPlayerID(), Character = view.GetZDO().m_uid };
                    // A throwaway receipt lets Identity confirm that this peer owns this character
                    // and player id.
                    Receipt identity = new Receipt { World = _world, Peer = peer, PlayerId = id.PlayerId, Character = id.Character };
                    bool eligible = Identity(identity) && CanHear(_performance.Npc, player);
                    _observations.Add(new NpcSkaldListenerObservation { Id = id, Eligible = eligible });
                    // The current cue is replayed only to a listener new to this observation, only
                    // when at least two seconds of it remain, and with the remaining time as its
                    // duration.
                    if (eligible && _hearing.Count < 64 && _hearing.Add(id) && !_heard.Contains(id) && _cue != null && _cueUntil - Now >= 2) _performance.Npc.ReplaySpeech(peer, _cue.Text, (float)(_cueUntil - Now));
                }
                // The hearing set becomes the baseline for the next observation.
                _heard.Clear();
                _heard.UnionWith(_hearing);
                return _observations;
            }
            public void Speak(NpcSkaldCue cue, float remaining)
            {
                _cue = cue;
                // Stores the cue and its end time so ObserveListeners can replay it to players who
                // arrive late.
                _cueUntil = Now + remaining;
                _performance.Npc.Say(cue.Text, remaining, -1, true);
            }
            public void Award(NpcSkaldListenerId listener, float rate)
            {
                // World, process and authority are checked again here because a reset may have
                // happened while the session ran.
                if (_performance.Receipt.World != _world || _performance.Receipt.Process != _process || _zone != ZoneSystem.instance || !NpcRelationships.Authority(_performance.Npc)) return;
                Receipt target = new Receipt { World = _world, Peer = listener.Peer, PlayerId = listener.PlayerId, Character = listener.Character };
                if (!Identity(target)) return;
                // Award packet fields are world, process, NPC, session token, character, player
                // id, rate and an expiry ten seconds of network time ahead (100000000 ticks).
                // OnAward reads them in exactly this order.
                ZPackage package = new ZPackage();
                package.Write(_world); package.Write(_process); package.Write(_performance.Receipt.Npc); package.Write(_performance.Session.Token); package.Write(listener.Character); package.Write(listener.PlayerId); package.Write(rate); package.Write(NowTicks() + 100000000L);
                Send(listener.Peer, AwardRpc, package);
            }
            public void End(bool completed, string reason)
            {
                // The outcome is recorded and saved before the performance is removed, so a later
                // ReplyExisting or archive sees a finished receipt.
                _performance.Receipt.State = 5;
                _performance.Receipt.Outcome = completed ? 1 : 2;
                SaveServer(_performance.Npc, _performance.Receipt);
                Performances.Remove(_performance.Receipt.Npc);
                ClearVisual(_performance.Npc);
                // The speech is withdrawn only if the last cue is still the line being shown.
                if (_performance.Npc != null && _cue != null) _performance.Npc.ClearSpeechIf(_cue.Text);
                RoleplayNpcAI ai = _performance.Npc == null ? null : _performance.Npc.GetComponent<RoleplayNpcAI>();
                if (ai != null) ai.FinishSkaldPerformance();
                // This terminal result carries the finished receipt with the session token, which
                // lets the client drop its local copy.
                Result(_performance.Receipt.Peer, _performance.Receipt, completed ? "Performance completed." : "Performance interrupted; no Inspiration awarded.");
            }
        }
        /// <summary>
        /// Binds the handlers once for each RPC instance, zone and world, resetting all state first
        /// whenever any of them changes. The server sets _serverProcess to its own id because it
        /// sends itself no hello.
        /// </summary>
        internal static void Register()
        { if (ZNet.instance == null || ZRoutedRpc.instance == null || ZoneSystem.instance == null || ZNet.instance.GetWorld() == null) return; if (_registered == ZRoutedRpc.instance && _zone == ZoneSystem.instance && _world == ZNet.instance.GetWorldUID()) return; Reset(); _registered = ZRoutedRpc.instance; _zone = ZoneSystem.instance; _world = ZNet.instance.GetWorldUID(); _registered.Register<ZPackage>(RequestRpc, OnRequest); _registered.Register<ZPackage>(QuoteRpc, OnQuote); _registered.Register<ZPackage>(PayRpc, OnPay); _registered.Register<ZPackage>(StartRpc, OnStart); _registered.Register<ZPackage>(ResultRpc, OnResult); _registered.Register<ZPackage>(RefundRpc, OnRefund); _registered.Register<ZPackage>(AwardRpc, OnAward); _registered.Register<ZPackage>(StateRpc, OnState); if (ZNet.instance.IsServer()) _serverProcess = _process; }
        /// <summary>
        /// Sessions are cancelled and preparations rejected before the tables are cleared, so paid
        /// preparations go through the refund path. A new process id then makes every older receipt
        /// fail the process checks.
        /// </summary>
        internal static void Reset()
        { var performances = new List<Performance>(Performances.Values); foreach (Performance performance in performances) performance.Session.Cancel("world or network changed"); var preparations = new List<Preparation>(Preparing.Values); foreach (Preparation preparation in preparations) RejectPreparation(preparation, "The performance cannot be prepared just now."); Preparing.Clear(); Performances.Clear(); Quoted.Clear(); RequestRates.Clear(); Awards.Clear(); Initialized = new ConditionalWeakTable<RoleplayNpc, Initialization>(); _registered = null; _zone = null; _world = 0; _serverProcess = ""; _process = Guid.NewGuid().ToString("N"); _helloNonce = ""; _nextInitialization = _nextRetry = _nextHello = 0; _attempts = _initializationCursor = 0; NpcInspiration.Reset(); }
        internal static void Request(RoleplayNpc npc)
        {
            // Client entry point when the local player asks a Skald to perform.
            Register(); Player player = Player.m_localPlayer;
            if (ZNet.instance == null || ZoneSystem.instance == null || ZNet.instance.GetWorld() == null) return;
            if (!LocalPlayer(player) || player.IsDead() || player.IsTeleporting() || npc == null || npc.View == null || !npc.View.IsValid() || npc.Profession != NpcProfession.Skald) return;
            Receipt receipt = LocalReceipt(player);
            // A player keeps only one open receipt, so an existing one is retried instead of a new
            // one being started.
            if (player.m_customData.ContainsKey(ClientReceipt))
            {
                // A local receipt that fails to decode, or that belongs to another world or
                // player, blocks new requests.
                if (receipt == null || receipt.World != _world || receipt.PlayerId != player.GetPlayerID()) { Message("The earlier Skald payment needs review before another request."); return; }
                // Resets the retry budget and resends now. If the receipt is paid for this same
                // NPC, it is also sent as a request so the server replies with progress.
                _attempts = 0; _nextRetry = 0; ClientTick(); receipt = LocalReceipt(player);
                if (receipt != null && receipt.State == 2 && receipt.Npc == npc.View.GetZDO().m_uid) { ZPackage package = new ZPackage(); package.Write(Encode(receipt)); SendServer(RequestRpc, package); }
                return;
            }
            // A fresh receipt has a new nonce, no process, a zero token and state 0, which
            // OnRequest treats as a new quote request.
            receipt = new Receipt { Nonce = Guid.NewGuid().ToString("N"), Process = "", Npc = npc.View.GetZDO().m_uid, Character = ZNet.instance.LocalPlayerCharacterID, PlayerId = player.GetPlayerID(), Peer = ZNet.GetUID(), World = _world };
            // The receipt is saved before it is sent, so every retry reuses the same nonce.
            SaveLocal(player, receipt); _attempts = 0; _nextRetry = 0; ClientTick();
        }
        internal static void Tick()
        {
            // Runs every frame and does nothing until the network, zone and world exist.
            Register(); if (_registered == null || ZNet.instance == null || ZoneSystem.instance == null || ZNet.instance.GetWorld() == null) return;
            ClientTick(); if (!ZNet.instance.IsServer()) return;
            // Every half second, up to 32 loaded NPCs are swept round-robin, each only once per
            // registration, and an empty snapshot skips the loop. For example, with 50 NPCs and
            // the cursor at 40, this pass visits indexes 40 to 49 and then 0 to 21.
            if (Time.unscaledTime >= _nextInitialization)
            {
                _nextInitialization = Time.unscaledTime + .5f; RoleplayNpc[] npcs = RoleplayNpc.GetLoadedSnapshot();
                for (int steps = 0; steps < Math.Min(32, npcs.Length); steps++)
                {
                    RoleplayNpc npc = npcs[_initializationCursor++ % npcs.Length];
                    if (!NpcRelationships.Authority(npc) || Initialized.TryGetValue(npc, out _)) continue;
                    Initialized.GetOrCreateValue(npc);
                    // An NPC that is not performing in this run cannot have a live session. Its
                    // visual is cleared, and any stored State 2 receipt is closed as interrupted.
                    if (!IsPerforming(npc)) { ClearVisual(npc); Receipt old = ReadServer(npc); if (old != null && old.State == 2) { old.State = 5; old.Outcome = 2; SaveServer(npc, old); } }
                }
            }
            PreparationWork.Clear(); PreparationWork.AddRange(Preparing.Values);
            foreach (Preparation preparation in PreparationWork)
            {
                RoleplayNpc npc = preparation.Npc;
                // Rejects a preparation that lost authority, passed its ninety-second deadline,
                // belongs to another world or run, or whose NPC has started today in the meantime.
                if (!ServerNpc(npc) || Time.unscaledTime >= preparation.Until || preparation.Request.World != _world || preparation.Request.Process != _process || StartedToday(npc)) { RejectPreparation(preparation, "The performance cannot be prepared just now."); continue; }
                RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
                // PrepareSkaldPerformance returns true once the NPC is ready; until then the
                // preparation waits for the next tick. An exception rejects it, which refunds a
                // paid request.
                try { if (ai == null) { RejectPreparation(preparation, "The performance cannot be prepared just now."); continue; } string reason; if (ai.PrepareSkaldPerformance(out reason)) StartPreparedPerformance(preparation); }
                catch (Exception) { RejectPreparation(preparation, "The performance cannot be prepared just now."); }
            }
            PerformanceWork.Clear(); PerformanceWork.AddRange(Performances.Values);
            foreach (Performance performance in PerformanceWork)
            {
                // Each session advances once per tick, and finished sessions are not published.
                performance.Session.Tick(); if (performance.Session.Finished || Time.unscaledTime < performance.NextVisual) continue;
                performance.NextVisual = Time.unscaledTime + .5f; Publish(performance);
            }
            // The quotes are walked from a copy because a refund removes them from Quoted.
            QuoteWork.Clear(); QuoteWork.AddRange(Quoted);
            foreach (KeyValuePair<ZDOID, Receipt> pair in QuoteWork)
            {
                RoleplayNpc npc = RoleplayNpc.FindByZdoId(pair.Key);
                // Drops an expired quote, or one whose NPC no longer qualifies. With authority the
                // receipt is marked refunded so the client can close it; without authority only
                // the AI is released.
                if (NowTicks() >= pair.Value.Expires || !ServerNpc(npc)) { Quoted.Remove(pair.Key); if (NpcRelationships.Authority(npc)) Refund(npc, pair.Value); else ReleasePreparation(npc); }
            }
        }
        private static void ClientTick()
        {
            // Clients send a hello every five seconds to learn the server's process id. The hello
            // carries action 0, the world and a fresh nonce.
            if (Time.unscaledTime >= _nextHello && !ZNet.instance.IsServer()) { _nextHello = Time.unscaledTime + 5; _helloSent = Time.unscaledTime; _helloNonce = Guid.NewGuid().ToString("N"); ZPackage hello = new ZPackage(); hello.Write(0); hello.Write(_world); hello.Write(_helloNonce); SendServer(StateRpc, hello); }
            Player player = Player.m_localPlayer;
            // Resends are spaced two seconds apart and capped at six.
            if (!LocalPlayer(player) || Time.unscaledTime < _nextRetry || _attempts >= 6) return;
            Receipt receipt = LocalReceipt(player);
            if (receipt == null || receipt.World != _world || receipt.PlayerId != player.GetPlayerID()) return;
            // Peer and character are refreshed before each resend because they can change after a
            // reconnect, and the server rebinds the receipt to them.
            receipt.Character = ZNet.instance.LocalPlayerCharacterID; receipt.Peer = ZNet.GetUID(); SaveLocal(player, receipt);
            _nextRetry = Time.unscaledTime + 2; _attempts++;
            ZPackage package = new ZPackage(); package.Write(Encode(receipt));
            // A paid receipt repeats the payment with action 1, and a closed one acknowledges
            // closure with action 2. Any other state is sent as a request, so the server reports
            // where the transaction stands.
            if (receipt.State == 2) { package.Write(1); SendServer(PayRpc, package); }
            else if (receipt.State == 5) { package.Write(2); SendServer(PayRpc, package); }
            else SendServer(RequestRpc, package);
        }
        /// <summary>
        /// Server handler for client requests. It either reports on an existing transaction or
        /// issues a new quote, answering failures with silence or a Result and swallowing
        /// exceptions.
        /// </summary>
        private static void OnRequest(long sender, ZPackage package)
        {
            if (!ServerPacket(package)) return;
            try
            {
                // The claimed peer must be the actual sender and must own the claimed character
                // and player id.
                Receipt request = Decode(package.ReadString()); if (request == null || request.Peer != sender || !Identity(request)) return;
                RoleplayNpc target = FindReceiptNpc(request);
                if (!NpcRelationships.Authority(target)) return;
                // A stale State 2 receipt is closed first, and if that save fails no answer is
                // sent.
                Receipt server = ReadServer(target); if (!NormalizeInactive(target, server)) return; Receipt archived = FindArchived(target, request);
                // When the request matches an archived transaction but not the current one, only
                // an exact quote match gets the archived outcome. The peer fields are set on the
                // decoded copy only to address the reply and are not saved.
                if (archived != null && !MatchesTransaction(server, request)) { if (!SameQuote(archived, request)) return; archived.Peer = request.Peer; archived.Character = request.Character; if (request.State == 1 || request.State == 4) MessageTo(sender, archived, "The earlier Skald payment needs review before another request."); else ReplyArchived(archived); return; }
                // A stored receipt string that fails to decode blocks new quotes for this NPC.
                if (server == null && !string.IsNullOrEmpty(target.View.GetZDO().GetString(ReceiptKey, ""))) { Result(sender, request, "The earlier Skald payment data needs review."); return; }
                // For the same transaction as the current receipt, a request carrying a token must
                // match the exact quote. The receipt is then rebound to the sender's current peer
                // and character.
                if (server != null && MatchesTransaction(server, request))
                { if (request.Token != 0 && !SameQuote(server, request)) return; if (!Rebind(target, server, request)) return; if (request.State == 1 || request.State == 4) MessageTo(sender, server, "The earlier Skald payment needs review before another request."); else ReplyExisting(target, server, request.State == 2); return; }
                // Past this point only fresh requests go on: state 0, no token and no process.
                if (request.State != 0 || request.Token != 0 || !string.IsNullOrEmpty(request.Process)) { MessageTo(sender, request, "The earlier Skald payment needs review before another request."); return; }
                if (!ServerNpc(target)) return;
                // An unsettled receipt of another transaction in state 0, 1 or 3 must finish
                // first. A performing State 2 receipt is answered by the daily check below.
                if (server != null && server.State < 4 && server.State != 2) { Result(sender, request, "An earlier payment must be settled first."); return; }
                // The NPC speaks the daily refusal only to a player within six metres and only
                // when not mid-performance, but the Result is sent either way.
                if (StartedToday(target) || IsPerforming(target)) { if (NpcProfessionProtocol.IsPeerNear(sender, request.Character, target.transform.position, 6f)) { RoleplayNpcAI speaker = target.GetComponent<RoleplayNpcAI>(); if (speaker != null && !IsPerforming(target)) speaker.SaySkaldDailyRefusal(-1); } Result(sender, request, "I've already performed today. Ask me again tomorrow."); return; }
                // Fresh requests from farther than six metres are ignored without a reply.
                if (!NpcProfessionProtocol.IsPeerNear(sender, request.Character, target.transform.position, 6f)) return;
                Preparation currentPreparation;
                // A repeated request with the same nonce during preparation gets no reply, while a
                // different request gets a busy message.
                if (Preparing.TryGetValue(request.Npc, out currentPreparation)) { if (currentPreparation.Request.Nonce != request.Nonce) Result(sender, request, "The Skald is preparing another performance."); return; }
                // Each sender is allowed one request per second, and expired entries are pruned
                // before the caps are checked.
                float retryAt; if (RequestRates.TryGetValue(sender, out retryAt) && Time.unscaledTime < retryAt) return;
                List<long> rateKeys = new List<long>(); foreach (KeyValuePair<long, float> pair in RequestRates) if (pair.Value <= Time.unscaledTime) rateKeys.Add(pair.Key);
                foreach (long key in rateKeys) RequestRates.Remove(key);
                // Caps are at most 32 tracked preparations, performances and quotes together, and
                // at most 128 rate entries.
                if (Preparing.Count + Performances.Count + Quoted.Count >= 32 || RequestRates.Count >= 128) return;
                RequestRates[sender] = Time.unscaledTime + 1;
                // Without a workplace the reply names what is missing; otherwise a generic line
                // replaces the AI's reason.
                RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>(); string reason; if (ai == null || !ai.CanAcceptSkaldPerformance(out reason)) { Result(sender, request, target.HasWorkplace ? "The performance cannot be prepared just now." : NpcProfessionUtility.MissingWorkplaceLine(target.Profession)); return; }
                IssueQuote(target, request);
            }
            catch (Exception) { }
        }
        private static void IssueQuote(RoleplayNpc npc, Receipt receipt)
        {
            // The quote expires eight seconds of network time after it is issued, and its token is
            // unique within this run.
            receipt.Process = _process; receipt.Token = ++_token; receipt.Expires = NowTicks() + TimeSpan.TicksPerSecond * 8; receipt.State = 0;
            // The quote is sent only after it is stored on the NPC, so a later payment can be
            // matched through ReadServer.
            if (!SaveServer(npc, receipt)) { Result(receipt.Peer, receipt, "The Skald payment receipt cannot be saved."); return; }
            Quoted[receipt.Npc] = receipt; SendReceipt(receipt.Peer, QuoteRpc, receipt);
        }
        /// <summary>
        /// Removes the preparation only if it is still the current one for its NPC. A paid request
        /// in state 1 is refunded, while an unpaid one is released and answered with the reason.
        /// </summary>
        private static void RejectPreparation(Preparation preparation, string reason)
        { Preparation current; if (Preparing.TryGetValue(preparation.Request.Npc, out current) && ReferenceEquals(current, preparation)) Preparing.Remove(preparation.Request.Npc); if (preparation.Request.State == 1) Refund(preparation.Npc, preparation.Request); else { ReleasePreparation(preparation.Npc); Result(preparation.Request.Peer, preparation.Request, reason); } }
        /// <summary>
        /// Answers a repeated request or payment for the NPC's current receipt according to its
        /// stored state.
        /// </summary>
        private static void ReplyExisting(RoleplayNpc npc, Receipt receipt, bool spokenProgress = false)
        {
            if (!NormalizeInactive(npc, receipt)) return;
            if (receipt.State == 5) { Result(receipt.Peer, receipt, receipt.Outcome == 1 ? "Performance completed." : "Performance interrupted; no Inspiration awarded."); return; }
            if (receipt.State == 2) { SendReceipt(receipt.Peer, StartRpc, receipt); return; }
            if (receipt.State == 3) { SendReceipt(receipt.Peer, RefundRpc, receipt); return; }
            if (receipt.State == 4) { Result(receipt.Peer, receipt, "Earlier payment settled."); return; }
            // A receipt stored on an NPC other than the one it names is refunded.
            if (receipt.Npc != npc.View.GetZDO().m_uid) { Refund(npc, receipt); return; }
            Preparation currentPreparation;
            // A paid request that is still preparing in this run gets a progress message. When the
            // client resent a paid receipt from within six metres, the NPC also says the line
            // aloud.
            if (receipt.State == 1 && receipt.Process == _process && Preparing.TryGetValue(receipt.Npc, out currentPreparation))
            { if (spokenProgress && NpcProfessionProtocol.IsPeerNear(receipt.Peer, receipt.Character, npc.transform.position, 6f)) { RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>(); if (ai != null) ai.SayCommittedInteractionReply("Don't rush, I'm on my way.", -1); } MessageTo(receipt.Peer, receipt, spokenProgress ? "Don't rush, I'm on my way." : "Payment received. The Skald is walking to the performance spot."); return; }
            // A paid receipt without an active preparation, one from another run, or one past its
            // expiry is refunded. Only a live state-0 quote is sent again below.
            if (receipt.Process != _process || NowTicks() > receipt.Expires || receipt.State == 1) { Refund(npc, receipt); return; }
            SendReceipt(receipt.Peer, QuoteRpc, receipt);
        }
        /// <summary>
        /// Returns false only when closing an orphaned performance fails to save, and callers then
        /// stop.
        /// </summary>
        private static bool NormalizeInactive(RoleplayNpc npc, Receipt receipt)
        {
            // A State 2 receipt is live only if this run issued it and the NPC is performing now.
            // Otherwise it becomes state 5 with outcome 2.
            if (receipt == null || receipt.State != 2 || receipt.Process == _process && IsPerforming(npc)) return true;
            receipt.State = 5; receipt.Outcome = 2; return SaveServer(npc, receipt);
        }
        /// <summary>
        /// Client handler for a quote. It pays five coins, or declines when payment is not
        /// possible.
        /// </summary>
        private static void OnQuote(long sender, ZPackage package)
        {
            if (!OwnerPacket(sender, package)) return;
            try
            {
                Receipt offered = Decode(package.ReadString()), receipt = LocalReceipt(Player.m_localPlayer);
                // Rejects a quote that does not match the local receipt, is not in state 0, lacks
                // a token or process, comes from a server run other than the one learned, or
                // expires more than ten seconds ahead.
                if (!MatchesLocal(receipt, offered) || offered.State != 0 || offered.Token == 0 || offered.Peer != ZNet.GetUID() || string.IsNullOrEmpty(offered.Process) || (!string.IsNullOrEmpty(_serverProcess) && offered.Process != _serverProcess) || offered.Expires - NowTicks() > TimeSpan.TicksPerSecond * 10) return;
                _serverProcess = offered.Process;
                // If the receipt is already paid locally, the payment is resent rather than
                // charged again.
                if (receipt.State == 2) { SendPay(receipt, 1); return; }
                if (receipt.State != 0) return;
                Player player = Player.m_localPlayer; if (!LocalPlayer(player) || player.IsDead() || player.IsTeleporting()) return;
                RoleplayNpc npc = RoleplayNpc.FindByZdoId(offered.Npc);
                // If the quote has expired, the NPC is unloaded or the NPC is more than ten metres
                // away, the local receipt is closed and the server is told no payment was taken
                // with action 0.
                if (offered.Expires <= NowTicks() || npc == null || Vector3.Distance(player.transform.position, npc.transform.position) > 10f) { offered.State = 5; SaveLocal(player, offered); SendPay(offered, 0); return; }
                GameObject coinsPrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Coins"); ItemDrop coins = coinsPrefab == null ? null : coinsPrefab.GetComponent<ItemDrop>();
                if (coins == null) return;
                Inventory inventory = player.GetInventory(); string coinName = coins.m_itemData.m_shared.m_name;
                int initial = inventory.CountItems(coinName);
                if (initial < Fee) { offered.State = 5; SaveLocal(player, offered); SendPay(offered, 0); Message("A performance costs five coins."); return; }
                // State 1 is saved before coins are removed, and state 2 only after the count has
                // dropped by exactly Fee. A retry after an interruption therefore finds state 1 or
                // 2, not 0, and removes no more coins. For example, 12 coins must become 7; any
                // other count leaves state 1.
                offered.State = 1; SaveLocal(player, offered);
                inventory.RemoveItem(coinName, Fee);
                if (inventory.CountItems(coinName) != initial - Fee) { Message("The Skald payment needs inventory review; it will not be charged again."); return; }
                // Payment retries are spaced two seconds apart starting now.
                offered.State = 2; SaveLocal(player, offered); _attempts = 0; _nextRetry = Time.unscaledTime + 2; SendPay(offered, 1);
            }
            catch (Exception) { Message("The Skald payment needs review before another request."); }
        }
        /// <summary>
        /// Server handler for payment actions: 0 declined, 1 paid, and 2 closed by the client after
        /// a refund.
        /// </summary>
        private static void OnPay(long sender, ZPackage package)
        {
            if (!ServerPacket(package)) return;
            // These variables sit outside the try block so the catch can refund a receipt left in
            // state 1.
            RoleplayNpc npc = null; Receipt prepareFailure = null;
            try
            {
                // Actions outside 0 to 2, and identities the sender does not own, are dropped.
                Receipt offered = Decode(package.ReadString()); int action = package.ReadInt(); if (offered == null || offered.Peer != sender || !Identity(offered) || action < 0 || action > 2) return;
                RoleplayNpc target = FindReceiptNpc(offered);
                if (!NpcRelationships.Authority(target)) return; Receipt receipt = ReadServer(target);
                // A payment for an older quote is answered from the archive if it matches exactly,
                // and otherwise ignored.
                if (!SameQuote(receipt, offered))
                {
                    Receipt archived = FindArchived(target, offered);
                    if (archived == null || !SameQuote(archived, offered)) return;
                    archived.Peer = offered.Peer; archived.Character = offered.Character;
                    ReplyArchived(archived);
                    return;
                }
                if (!Rebind(target, receipt, offered)) return;
                // A finished receipt gets its final result whatever the action.
                if (receipt.State == 5) { ReplyExisting(target, receipt); return; }
                // A closure acknowledgement settles a refunded receipt, moving state 3 to 4, and
                // is ignored in every other state.
                if (action == 2) { if (receipt.State == 3 || receipt.State == 4) { receipt.State = 4; SaveServer(target, receipt); Result(sender, receipt, "The unstarted performance was refunded."); } return; }
                // Repeated payments for a receipt that is performing, refunded, settled or
                // preparing get that state's reply instead of a second preparation.
                if (receipt.State == 2) { ReplyExisting(target, receipt); return; }
                if (receipt.State == 3) { SendReceipt(sender, RefundRpc, receipt); return; }
                if (receipt.State == 4) { Result(sender, receipt, "Earlier payment settled."); return; }
                if (receipt.State == 1) { ReplyExisting(target, receipt); return; }
                // Declining a live quote settles it with no payment taken.
                if (action == 0) { receipt.State = 4; SaveServer(target, receipt); RemoveQuote(receipt); ReleasePreparation(target); Result(sender, receipt, "No payment taken."); return; }
                // The client must report its coins as taken (state 2). The server then marks the
                // receipt paid (1) and saves it before any check that could refund, so the refund
                // path works on a stored paid receipt.
                if (offered.State != 2) return; receipt.State = 1; if (!SaveServer(target, receipt)) return;
                npc = target; prepareFailure = receipt; RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>(); string reason;
                // Every failed condition here refunds: the NPC no longer qualifies, the receipt
                // names another NPC or run, the quote has expired, the NPC already started today,
                // the player is beyond ten metres, or the AI refuses.
                if (!ServerNpc(target) || receipt.Npc != target.View.GetZDO().m_uid || receipt.Process != _process || NowTicks() > receipt.Expires || StartedToday(target) || !NpcProfessionProtocol.IsPeerNear(sender, receipt.Character, target.transform.position, 10f) || ai == null || !ai.CanAcceptSkaldPerformance(out reason)) { Refund(target, receipt); return; }
                Quoted.Remove(receipt.Npc);
                // The NPC has ninety seconds to reach its spot, after which Tick rejects and
                // refunds the preparation.
                Preparation preparation = new Preparation { Npc = target, Request = receipt, Until = Time.unscaledTime + 90 };
                Preparing.Add(receipt.Npc, preparation);
                if (!ai.BeginSkaldPreparation(out reason)) { RejectPreparation(preparation, reason); return; }
                // Progress is reported only while the preparation is still registered.
                if (Preparing.ContainsKey(receipt.Npc)) MessageTo(sender, receipt, "Payment received. The Skald is walking to the performance spot.");
            }
            catch (Exception) { try { if (prepareFailure != null && prepareFailure.State == 1) Refund(npc, prepareFailure); } catch (Exception) { } }
        }
        /// <summary>
        /// Turns a ready preparation into a running session and uses up the NPC's daily allowance.
        /// Any failure rolls back the day stamp and refunds.
        /// </summary>
        private static void StartPreparedPerformance(Preparation preparation)
        {
            // A preparation that has been replaced or already settled is ignored.
            Preparation current; if (!Preparing.TryGetValue(preparation.Request.Npc, out current) || !ReferenceEquals(current, preparation) || preparation.Request.State != 1) return;
            RoleplayNpc npc = preparation.Npc; Receipt receipt = preparation.Request; RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>(); string reason;
            if (!ServerNpc(npc) || StartedToday(npc) || ai == null || !ai.CanStartSkaldPerformance(out reason) || !ai.BeginSkaldPerformance(out reason)) { RejectPreparation(preparation, "The performance cannot be prepared just now."); return; }
            // The previous stamp is kept so it can be restored if the start fails.
            int oldDay = npc.View.GetZDO().GetInt(DayKey, -1), startingDay = NpcRelationships.Day; long oldWorld = npc.View.GetZDO().GetLong(DayWorldKey, 0);
            try
            {
                NpcWellbeingState wellbeing = NpcWellbeing.Read(npc); NpcWellbeingAssessment opinion = NpcWellbeing.Assess(npc);
                // The mood is used only if it was observed on the start day or the day before.
                bool moodKnown = opinion != null && opinion.Known && wellbeing != null && wellbeing.observedDay >= startingDay - 1 && wellbeing.observedDay <= startingDay;
                // The song index, from 0 to 4, comes from the NPC id hash plus the day. For
                // example, hash % 5 = 3 on day 12 gives (3 + 2) % 5 = 0, and if song 0 was played
                // last, song 1 is used.
                int song = (int)((((uint)(npc.UniqueId ?? "").GetStableHashCode() % 5) + ((uint)Math.Max(0, startingDay) % 5)) % 5);
                if (song == npc.View.GetZDO().GetInt(SongKey, -1)) song = (song + 1) % 5;
                Performance performance = new Performance { Npc = npc, Receipt = receipt };
                // A missing opinion defaults to a score of 50.
                performance.Session = new NpcSkaldSession(new SessionHost(performance), receipt.Token, song, startingDay, opinion == null ? 50 : opinion.Score, moodKnown, NowTicks(), NpcSkaldRepertoire.Get(song).Cues);
                // The daily stamp is written and read back before the receipt moves to performing,
                // and a failed write throws into the refund path.
                npc.View.GetZDO().Set(DayWorldKey, _world); npc.View.GetZDO().Set(DayKey, startingDay); if (npc.View.GetZDO().GetInt(DayKey, -1) != startingDay || npc.View.GetZDO().GetLong(DayWorldKey, 0) != _world) throw new InvalidOperationException("Daily performance stamp unavailable");
                receipt.State = 2; if (!SaveServer(npc, receipt)) throw new InvalidOperationException("Performance receipt unavailable");
                // Only now is the preparation dropped and the performance registered. The client
                // is told of the start, and the session takes its first step at once.
                Preparing.Remove(receipt.Npc); npc.View.GetZDO().Set(SongKey, song); Performances.Add(receipt.Npc, performance); Publish(performance); SendReceipt(receipt.Peer, StartRpc, receipt); performance.Session.Tick();
            }
            catch (Exception)
            {
                // If the session was registered, cancelling it settles the receipt. Otherwise the
                // AI is released and the stamp restored.
                if (IsPerforming(npc)) Cancel(npc, "performance start failed");
                else
                {
                    ai.FinishSkaldPerformance(); int stampedDay = npc.View.GetZDO().GetInt(DayKey, -1);
                    // The old stamp is restored only while this run still has authority in the
                    // same world and the stamp is either the one written here or the old one.
                    if (NpcRelationships.Authority(npc) && _zone == ZoneSystem.instance && ZNet.instance.GetWorldUID() == _world && npc.View.GetZDO().GetLong(DayWorldKey, 0) == _world && (stampedDay == startingDay || stampedDay == oldDay)) { npc.View.GetZDO().Set(DayKey, oldDay); npc.View.GetZDO().Set(DayWorldKey, oldWorld); }
                    Refund(npc, receipt);
                }
            }
        }
        /// <summary>
        /// Marks a receipt refunded, removes its preparation and quote when they are the same
        /// transaction, releases the AI, and notifies the client only if the save held.
        /// </summary>
        private static void Refund(RoleplayNpc npc, Receipt receipt)
        {
            receipt.State = 3; Preparation preparation; if (Preparing.TryGetValue(receipt.Npc, out preparation) && ReferenceEquals(preparation.Npc, npc) && SameQuote(preparation.Request, receipt)) Preparing.Remove(receipt.Npc); RemoveQuote(receipt); ReleasePreparation(npc); if (SaveServer(npc, receipt)) SendReceipt(receipt.Peer, RefundRpc, receipt);
        }

        /// <summary>
        /// The pending quote is removed only when it is the same quote, so a newer quote for the
        /// NPC stays.
        /// </summary>
        private static void RemoveQuote(Receipt receipt)
        {
            Receipt pending;
            if (Quoted.TryGetValue(receipt.Npc, out pending) && SameQuote(pending, receipt)) Quoted.Remove(receipt.Npc);
        }
        /// <summary>
        /// Client handler for a refund, which returns coins only for a payment the server never
        /// started.
        /// </summary>
        private static void OnRefund(long sender, ZPackage package)
        {
            if (!OwnerPacket(sender, package)) return;
            try
            {
                Receipt offered = Decode(package.ReadString()), receipt = LocalReceipt(Player.m_localPlayer);
                // The token must match, unless the local receipt is fresh and never received a
                // quote.
                if (!MatchesLocal(receipt, offered) || offered.State != 3 || (receipt.Token != offered.Token && (receipt.State != 0 || receipt.Token != 0))) return;
                // A receipt already closed locally is only acknowledged again.
                if (receipt.State == 5) { SendPay(receipt, 2); return; }
                // An unpaid receipt is closed and acknowledged without touching coins.
                if (receipt.State == 0) { offered.State = 5; SaveLocal(Player.m_localPlayer, offered); SendPay(offered, 2); return; }
                // Only state 2, with coins taken and no start seen, gets coins back. State 3 means
                // the performance started, so nothing is returned.
                if (receipt.State != 2) return; Player player = Player.m_localPlayer; if (!LocalPlayer(player)) return;
                GameObject coinsPrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Coins"); ItemDrop coins = coinsPrefab == null ? null : coinsPrefab.GetComponent<ItemDrop>(); if (coins == null) return;
                Inventory inventory = player.GetInventory(); int before = inventory.CountItems(coins.m_itemData.m_shared.m_name);
                // State 4 is saved before coins are added, so an interrupted refund is not
                // repeated. State 5 is saved only after the count has risen by exactly Fee.
                offered.State = 4; SaveLocal(player, offered);
                if (!inventory.AddItem(coinsPrefab, Fee) || inventory.CountItems(coins.m_itemData.m_shared.m_name) != before + Fee) { Message("The unstarted Skald refund needs inventory review."); return; }
                offered.State = 5; SaveLocal(player, offered); SendPay(offered, 2);
            }
            catch (Exception) { Message("The Skald refund needs review; it will not be repeated."); }
        }
        /// <summary>
        /// Client handler for the start notice. It moves the paid receipt to state 3, so a later
        /// refund returns no coins.
        /// </summary>
        private static void OnStart(long sender, ZPackage package)
        {
            if (!OwnerPacket(sender, package)) return;
            try
            {
                Receipt offered = Decode(package.ReadString()), receipt = LocalReceipt(Player.m_localPlayer);
                // Only a matching paid receipt with the same token is advanced.
                if (!MatchesLocal(receipt, offered) || receipt.Token != offered.Token || receipt.State != 2 || offered.State != 2) return;
                receipt.State = 3; SaveLocal(Player.m_localPlayer, receipt); Message("The performance has started. Listen within ten metres for at least sixty seconds to earn Inspiration.");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Client handler for server messages, where a terminal message may also remove the local
        /// receipt.
        /// </summary>
        private static void OnResult(long sender, ZPackage package)
        {
            if (!OwnerPacket(sender, package)) return;
            try
            {
                Receipt offered = Decode(package.ReadString()), receipt = LocalReceipt(Player.m_localPlayer); string message = package.ReadString(); bool terminal = package.ReadBool();
                if (!MatchesLocal(receipt, offered) || message.Length > 300) return;
                // The receipt is removed only if it was never paid (0), is closed (5), or was paid
                // and the result reports a finished performance with an outcome for the same
                // token. Other messages only show their text.
                if (terminal && (receipt.State == 0 || receipt.State == 5 || (receipt.State == 2 || receipt.State == 3) && offered.State == 5 && offered.Outcome > 0 && receipt.Token == offered.Token)) Player.m_localPlayer.m_customData.Remove(ClientReceipt);
                Message(message);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Handshake handler. Action 0 is a client hello, which the server answers with its process
        /// id. Action 1 is that answer, which the client accepts only for its latest nonce within
        /// five seconds.
        /// </summary>
        private static void OnState(long sender, ZPackage package)
        {
            // Packets larger than 256 bytes are ignored.
            if (package == null || package.Size() > 256 || ZNet.instance == null) return;
            try
            {
                int action = package.ReadInt(); long world = package.ReadLong(); string nonce = package.ReadString(); Guid parsed;
                if (world != _world || !Guid.TryParseExact(nonce, "N", out parsed)) return;
                // The server answers only itself or a connected peer, echoing the world and nonce.
                if (action == 0 && ZNet.instance.IsServer() && (sender == ZNet.GetUID() || ZNet.instance.GetPeer(sender) != null)) { ZPackage reply = new ZPackage(); reply.Write(1); reply.Write(_world); reply.Write(nonce); reply.Write(_process); Send(sender, StateRpc, reply); }
                else if (action == 1 && NpcWardrobeRpc.IsServerSender(sender)) { string process = package.ReadString(); Guid processId; if (nonce == _helloNonce && Time.unscaledTime >= _helloSent && Time.unscaledTime - _helloSent <= 5 && Guid.TryParseExact(process, "N", out processId)) _serverProcess = process; }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Client handler for Inspiration awards sent by the session's Award.
        /// </summary>
        private static void OnAward(long sender, ZPackage package)
        {
            if (!OwnerPacket(sender, package)) return;
            try
            {
                long world = package.ReadLong(); string process = package.ReadString(); ZDOID npc = package.ReadZDOID(); long token = package.ReadLong(); ZDOID character = package.ReadZDOID(); long player = package.ReadLong(); float rate = package.ReadSingle(); long expires = package.ReadLong();
                Player local = Player.m_localPlayer;
                // An award must come from the learned server run, be for this character and player
                // id, carry a valid rate and expire within the next fifteen seconds.
                if (world != _world || process != _serverProcess || string.IsNullOrEmpty(process) || token == 0 || !LocalPlayer(local) || local.IsDead() || character != ZNet.instance.LocalPlayerCharacterID || player != local.GetPlayerID() || !NpcInspiration.ValidRate(rate) || expires < NowTicks() || expires - NowTicks() > TimeSpan.TicksPerSecond * 15) return;
                // Each combination of process, NPC, token and character is applied at most once
                // per twenty minutes (1200 seconds). Stale keys are pruned first, and the table is
                // capped at 128.
                string key = process + ":" + npc + ":" + token + ":" + character; var awardKeys = new List<string>(); foreach (KeyValuePair<string, float> pair in Awards) if (pair.Value <= Time.unscaledTime) awardKeys.Add(pair.Key); foreach (string stale in awardKeys) Awards.Remove(stale); if (Awards.ContainsKey(key) || Awards.Count >= 128) return; Awards[key] = Time.unscaledTime + 1200; if (NpcInspiration.Apply(local, rate)) Message("Inspiration: increased learning for twenty minutes.");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// True only when this NPC object owns an unfinished session in this run.
        /// </summary>
        internal static bool IsPerforming(RoleplayNpc npc)
        { Performance performance; return npc != null && npc.View != null && npc.View.IsValid() && Performances.TryGetValue(npc.View.GetZDO().m_uid, out performance) && ReferenceEquals(performance.Npc, npc) && !performance.Session.Finished; }
        /// <summary>
        /// Stops all Skald work for the NPC: it rejects a preparation, cancels a session and then
        /// refunds a receipt that is still quoted or paid.
        /// </summary>
        internal static void Cancel(RoleplayNpc npc, string reason)
        {
            if (npc == null || npc.View == null || !npc.View.IsValid()) return;
            ZDOID id = npc.View.GetZDO().m_uid;
            Preparation preparation; if (Preparing.TryGetValue(id, out preparation)) RejectPreparation(preparation, reason);
            Performance active; if (Performances.TryGetValue(id, out active)) active.Session.Cancel(reason);
            Receipt receipt = ReadServer(npc);
            if (NpcRelationships.Authority(npc) && receipt != null && (receipt.State == 0 || receipt.State == 1)) Refund(npc, receipt);
        }
        /// <summary>
        /// Reads the published visual state from the NPC's ZDO. On the server, only its own running
        /// performances count.
        /// </summary>
        internal static bool TryVisual(RoleplayNpc npc, out NpcSkaldVisualState state)
        {
            state = new NpcSkaldVisualState();
            if (npc == null || npc.View == null || !npc.View.IsValid() || ZNet.instance == null || string.IsNullOrEmpty(_serverProcess)) return false;
            Character character = npc.GetComponent<Character>();
            if (npc.Profession != NpcProfession.Skald || character == null || character.IsDead() || character.IsSwimming()) return false;
            if (ZNet.instance.IsServer() && !IsPerforming(npc)) return false;
            ZDO zdo = npc.View.GetZDO();
            long updated = zdo.GetLong(VisualUpdated, 0), elapsedTicks = NowTicks() - updated;
            long owner = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer() == null ? 0 : ZNet.instance.GetServerPeer().m_uid;
            // Rejects data not owned by the server, data from another world or run, data published
            // more than three seconds ago or in the future, and data with no token.
            if (zdo.GetOwner() != owner || zdo.GetLong(VisualWorld, 0) != _world || zdo.GetString(VisualProcess, "") != _serverProcess || elapsedTicks < 0 || elapsedTicks > TimeSpan.TicksPerSecond * 3 || zdo.GetLong(VisualToken, 0) == 0) return false;
            // Elapsed time is extrapolated from the last publish. For example, 20.0 seconds
            // published 1.5 seconds ago gives 21.5 seconds.
            float elapsed = zdo.GetFloat(VisualElapsed, -1) + (float)(elapsedTicks / (double)TimeSpan.TicksPerSecond);
            float rate = zdo.GetFloat(VisualRate, 0); int song = zdo.GetInt(VisualSong, -1);
            // The extrapolated time must stay inside the session duration, and the song must be
            // between 0 and 4.
            if (elapsed < 0 || elapsed >= NpcSkaldSession.Duration || float.IsNaN(elapsed) || float.IsInfinity(elapsed) || !NpcInspiration.ValidRate(rate) || song < 0 || song > 4) return false;
            state = new NpcSkaldVisualState { Active = true, Token = zdo.GetLong(VisualToken, 0), Song = song, Elapsed = elapsed, Rate = rate, StartTicks = zdo.GetLong(VisualStart, 0) }; return true;
        }
        private static void Publish(Performance performance)
        {
            // Only the NPC's authority writes these keys, and TryVisual reads them elsewhere.
            if (!NpcRelationships.Authority(performance.Npc)) return;
            ZDO zdo = performance.Npc.View.GetZDO(); NpcSkaldSession session = performance.Session;
            zdo.Set(VisualWorld, _world); zdo.Set(VisualProcess, _process); zdo.Set(VisualSong, session.Song); zdo.Set(VisualRate, session.Rate); zdo.Set(VisualStart, session.StartTicks); zdo.Set(VisualElapsed, session.Elapsed); zdo.Set(VisualUpdated, NowTicks()); zdo.Set(VisualToken, session.Token);
        }
        private static void ClearVisual(RoleplayNpc npc) { if (NpcRelationships.Authority(npc)) npc.View.GetZDO().Set(VisualToken, 0L); }
        /// <summary>
        /// Also true while the day is unknown (negative), which blocks requests and starts until a
        /// day is known.
        /// </summary>
        private static bool StartedToday(RoleplayNpc npc)
        { return NpcRelationships.Day < 0 || npc.View.GetZDO().GetLong(DayWorldKey, 0) == _world && npc.View.GetZDO().GetInt(DayKey, -1) >= NpcRelationships.Day; }
        internal static bool CanHear(RoleplayNpc npc, Player player)
        { if (npc == null || player == null || player.IsDead() || player.IsTeleporting() || Vector3.Distance(player.transform.position, npc.transform.position) > 10f) return false; return !Physics.Linecast(npc.transform.position + Vector3.up * 1.2f, player.transform.position + Vector3.up * 1.2f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore); }
        /// <summary>
        /// An NPC may run the protocol on the server only if it has authority, is a Skald, is
        /// autonomous and has a known day.
        /// </summary>
        private static bool ServerNpc(RoleplayNpc npc) { return NpcRelationships.Authority(npc) && npc.Profession == NpcProfession.Skald && npc.AutonomousEnabled && NpcRelationships.Day >= 0; }
        private static bool Identity(Receipt receipt)
        {
            // The peer must currently control exactly the named character, and that character's
            // ZDO must belong to the peer and carry the player id.
            ZDOID character; if (receipt.World != _world || receipt.Peer == 0 || receipt.PlayerId == 0 || ZDOMan.instance == null || !NpcProfessionProtocol.TryGetPeerCharacter(receipt.Peer, out character) || character != receipt.Character) return false;
            ZDO z = ZDOMan.instance.GetZDO(character); return z != null && z.GetOwner() == receipt.Peer && z.GetLong(ZDOVars.s_playerID) == receipt.PlayerId;
        }
        /// <summary>
        /// Only the valid local player that this machine owns passes.
        /// </summary>
        private static bool LocalPlayer(Player player) { ZNetView view = player == null ? null : player.GetComponent<ZNetView>(); return player != null && player == Player.m_localPlayer && view != null && view.IsValid() && view.IsOwner() && ZNet.instance != null; }
        /// <summary>
        /// Client-side packet gate: the packet must come from the server and be at most 4096 bytes.
        /// </summary>
        private static bool OwnerPacket(long sender, ZPackage package) { return NpcWardrobeRpc.IsServerSender(sender) && package != null && package.Size() <= 4096 && LocalPlayer(Player.m_localPlayer); }
        private static bool ServerPacket(ZPackage package) { return ZNet.instance != null && ZNet.instance.IsServer() && package != null && package.Size() <= 4096; }
        /// <summary>
        /// Network time lets server and clients compare expiries on the same clock. It returns 0
        /// when there is no network.
        /// </summary>
        private static long NowTicks() { return ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks; }
        private static void ReleasePreparation(RoleplayNpc npc)
        {
            RoleplayNpcAI ai = npc == null ? null : npc.GetComponent<RoleplayNpcAI>();
            if (ai != null) ai.ReleaseSkaldPreparation();
        }
        /// <summary>
        /// Writes the receipt to the NPC and confirms it by reading it back. A settled or finished
        /// receipt of another transaction is archived first, and if archiving fails nothing is
        /// written.
        /// </summary>
        private static bool SaveServer(RoleplayNpc npc, Receipt receipt)
        {
            if (!NpcRelationships.Authority(npc)) return false;
            Receipt current = ReadServer(npc);
            if (current != null && (current.State == 4 || current.State == 5) && !MatchesTransaction(current, receipt) && !Archive(npc, current)) return false;
            string value = Encode(receipt); npc.View.GetZDO().Set(ReceiptKey, value); return npc.View.GetZDO().GetString(ReceiptKey, "") == value;
        }
        /// <summary>
        /// Maximum number of archived receipts kept per NPC.
        /// </summary>
        private const int SkaldHistoryLimit = 64;

        private static List<Receipt> History(RoleplayNpc npc) { int budget = SkaldHistoryLimit; return ReadHistory(npc, ref budget); }
        private static List<Receipt> ReadHistory(RoleplayNpc npc, ref int remaining) { return ReadHistoryRecord(npc.View.GetZDO(), ref remaining); }
        /// <summary>
        /// Returns an empty list when there is no history, and null when it cannot be read: longer
        /// than 128K characters, the wrong version, a count outside 0 to 64 or beyond the budget,
        /// or an entry that is not settled or finished.
        /// </summary>
        private static List<Receipt> ReadHistoryRecord(ZDO zdo, ref int remaining)
        {
            string value = zdo.GetString(ReceiptHistoryKey, "");
            if (string.IsNullOrEmpty(value)) return new List<Receipt>();
            if (value.Length > 128 * 1024) return null;
            try
            {
                ZPackage package = new ZPackage(Convert.FromBase64String(value)); if (package.ReadInt() != 1) return null;
                // remaining is a budget shared across calls. FindReceiptNpc passes 256 to limit
                // the total entries decoded in one search.
                int count = package.ReadInt(); if (count < 0 || count > SkaldHistoryLimit || count > remaining) return null; remaining -= count;
                List<Receipt> history = new List<Receipt>(count);
                for (int i = 0; i < count; i++) { Receipt archived = Decode(package.ReadString()); if (archived == null || (archived.State != 4 && archived.State != 5)) return null; history.Add(archived); }
                return history;
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Removes entries of the same quote, drops the oldest once there are 64, appends the
        /// receipt and verifies the write. For example, with 64 entries the first is dropped and
        /// the new one becomes the 64th.
        /// </summary>
        private static bool Archive(RoleplayNpc npc, Receipt receipt)
        {
            List<Receipt> history = History(npc);
            if (history == null) return false;
            for (int i = history.Count - 1; i >= 0; i--) if (SameQuote(history[i], receipt)) history.RemoveAt(i);
            if (history.Count >= SkaldHistoryLimit) history.RemoveAt(0);
            history.Add(receipt);
            ZPackage package = new ZPackage(); package.Write(1); package.Write(history.Count);
            foreach (Receipt archived in history) package.Write(Encode(archived));
            string value = Convert.ToBase64String(package.GetArray()); npc.View.GetZDO().Set(ReceiptHistoryKey, value);
            return npc.View.GetZDO().GetString(ReceiptHistoryKey, "") == value;
        }
        /// <summary>
        /// Returns the first archived receipt of the same transaction, or null when there is none
        /// or the history cannot be read.
        /// </summary>
        private static Receipt FindArchived(RoleplayNpc npc, Receipt request)
        {
            List<Receipt> history = History(npc);
            if (history == null) return null;
            foreach (Receipt archived in history) if (MatchesTransaction(archived, request)) return archived;
            return null;
        }
        /// <summary>
        /// Finds the loaded NPC that holds the receipt. A fresh request is matched by transaction
        /// against current receipts, and a quoted one by exact quote against current and archived
        /// receipts.
        /// </summary>
        private static RoleplayNpc FindReceiptNpc(Receipt request)
        {
            RoleplayNpc declared = RoleplayNpc.FindByZdoId(request.Npc);
            bool quote = request.State == 0 && request.Token == 0 && string.IsNullOrEmpty(request.Process);
            // A receipt that is not fresh but lacks a token or process skips the search.
            if (!quote && (request.Token == 0 || string.IsNullOrEmpty(request.Process))) return declared;
            // Fast path when the named NPC already holds the receipt.
            if (!quote && NpcRelationships.Authority(declared) && (SameQuote(ReadServer(declared), request) || SameQuote(FindArchived(declared, request), request))) return declared;
            RoleplayNpc[] npcs = RoleplayNpc.GetLoadedSnapshot();
            // With more than 128 loaded NPCs the search is skipped: fresh requests fall back to
            // the named NPC, and others find none.
            if (npcs.Length > 128) return quote ? declared : null;
            int history = 256;
            RoleplayNpc owner = null;
            foreach (RoleplayNpc candidate in npcs)
            {
                if (!NpcRelationships.Authority(candidate)) continue;
                bool match = quote ? MatchesTransaction(ReadServer(candidate), request) : SameQuote(ReadServer(candidate), request);
                if (!quote)
                {
                    List<Receipt> archived = ReadHistory(candidate, ref history);
                    // An unreadable history or an exhausted budget ends the search with no owner.
                    if (archived == null) return null;
                    foreach (Receipt receipt in archived) if (SameQuote(receipt, request)) match = true;
                }
                if (match)
                {
                    // If two different NPCs match, the owner is ambiguous and none is returned.
                    if (owner != null && !ReferenceEquals(owner, candidate)) return null;
                    owner = candidate;
                }
            }
            // With no match, a fresh request goes to the named NPC and any other finds none.
            return owner == null ? quote ? declared : null : owner;
        }
        private static void ReplyArchived(Receipt receipt) { Result(receipt.Peer, receipt, receipt.State == 5 ? receipt.Outcome == 1 ? "Performance completed." : "Performance interrupted; no Inspiration awarded." : "Earlier payment settled."); }
        private static Receipt ReadServer(RoleplayNpc npc) { return npc == null || npc.View == null || !npc.View.IsValid() ? null : Decode(npc.View.GetZDO().GetString(ReceiptKey, "")); }
        /// <summary>
        /// Allows removal of an unloaded NPC's record only when nothing in it is unsettled. The
        /// current receipt must be absent, settled, or finished with an outcome, and the history
        /// must be readable with no finished entry lacking an outcome.
        /// </summary>
        internal static bool CanRemoveUnloadedRecord(ZDO zdo)
        {
            if (zdo == null) return false;
            string value = zdo.GetString(ReceiptKey, ""); Receipt current = string.IsNullOrEmpty(value) ? null : Decode(value);
            if (!string.IsNullOrEmpty(value) && (current == null || (current.State != 4 && (current.State != 5 || current.Outcome <= 0)))) return false;
            int budget = SkaldHistoryLimit; List<Receipt> history = ReadHistoryRecord(zdo, ref budget);
            if (history == null) return false;
            foreach (Receipt receipt in history) if (receipt.State == 5 && receipt.Outcome == 0) return false;
            return true;
        }
        /// <summary>
        /// The client keeps at most one receipt, stored in the local player's custom data.
        /// </summary>
        private static Receipt LocalReceipt(Player player) { string value; return player != null && player.m_customData.TryGetValue(ClientReceipt, out value) ? Decode(value) : null; }
        private static void SaveLocal(Player player, Receipt receipt) { player.m_customData[ClientReceipt] = Encode(receipt); }
        /// <summary>
        /// Two receipts belong to the same transaction when nonce, NPC, player and world match and
        /// the world is the current one. Token, process and expiry are not compared here; SameQuote
        /// adds them.
        /// </summary>
        private static bool MatchesTransaction(Receipt first, Receipt second) { return first != null && second != null && first.Nonce == second.Nonce && first.Npc == second.Npc && first.PlayerId == second.PlayerId && first.World == second.World && first.World == _world; }
        private static bool MatchesLocal(Receipt local, Receipt offered) { return MatchesTransaction(local, offered) && offered.Character == ZNet.instance.LocalPlayerCharacterID && offered.Peer == ZNet.GetUID(); }
        private static bool SameQuote(Receipt first, Receipt second) { return MatchesTransaction(first, second) && first.Token == second.Token && first.Process == second.Process && first.Expires == second.Expires; }
        /// <summary>
        /// Moves a stored receipt to the peer and character that Identity has just confirmed and
        /// saves it. Any preparation, performance or quote for the same quote is then pointed at
        /// the updated object.
        /// </summary>
        private static bool Rebind(RoleplayNpc npc, Receipt receipt, Receipt authenticated)
        {
            if (!Identity(authenticated) || !MatchesTransaction(receipt, authenticated)) return false; receipt.Peer = authenticated.Peer; receipt.Character = authenticated.Character;
            if (!SaveServer(npc, receipt)) return false;
            Preparation preparation; if (Preparing.TryGetValue(receipt.Npc, out preparation) && ReferenceEquals(preparation.Npc, npc) && SameQuote(preparation.Request, receipt)) preparation.Request = receipt;
            Performance performance; if (Performances.TryGetValue(receipt.Npc, out performance) && ReferenceEquals(performance.Npc, npc) && SameQuote(performance.Receipt, receipt)) performance.Receipt = receipt;
            Receipt pending; if (Quoted.TryGetValue(receipt.Npc, out pending) && SameQuote(pending, receipt)) Quoted[receipt.Npc] = receipt;
            return true;
        }
        /// <summary>
        /// Version 1 field order shared with Decode: nonce, process, NPC, character, world, peer,
        /// player, token, expiry, state and outcome.
        /// </summary>
        private static string Encode(Receipt receipt)
        { ZPackage p = new ZPackage(); p.Write(1); p.Write(receipt.Nonce ?? ""); p.Write(receipt.Process ?? ""); p.Write(receipt.Npc); p.Write(receipt.Character); p.Write(receipt.World); p.Write(receipt.Peer); p.Write(receipt.PlayerId); p.Write(receipt.Token); p.Write(receipt.Expires); p.Write(receipt.State); p.Write(receipt.Outcome); return Convert.ToBase64String(p.GetArray()); }
        /// <summary>
        /// Returns null for input longer than 2048 characters, another version, an invalid nonce or
        /// process GUID, an empty ZDOID, a state or outcome out of range, or a zero world or player
        /// id.
        /// </summary>
        private static Receipt Decode(string data)
        { if (string.IsNullOrEmpty(data) || data.Length > 2048) return null; try { ZPackage p = new ZPackage(Convert.FromBase64String(data)); if (p.ReadInt() != 1) return null; Receipt r = new Receipt { Nonce = p.ReadString(), Process = p.ReadString(), Npc = p.ReadZDOID(), Character = p.ReadZDOID(), World = p.ReadLong(), Peer = p.ReadLong(), PlayerId = p.ReadLong(), Token = p.ReadLong(), Expires = p.ReadLong(), State = p.ReadInt(), Outcome = p.ReadInt() }; Guid id, process; return Guid.TryParseExact(r.Nonce, "N", out id) && (r.Process.Length == 0 || Guid.TryParseExact(r.Process, "N", out process)) && !r.Npc.IsNone() && !r.Character.IsNone() && r.State >= 0 && r.State <= 5 && r.Outcome >= 0 && r.Outcome <= 2 && r.World != 0 && r.PlayerId != 0 ? r : null; } catch (Exception) { return null; } }
        /// <summary>
        /// Sends to the server peer, or to this machine's own UID when it is the server, and drops
        /// the packet when there is no server peer.
        /// </summary>
        private static void SendServer(string rpc, ZPackage package) { long target = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer() == null ? 0 : ZNet.instance.GetServerPeer().m_uid; if (target != 0) Send(target, rpc, package); }
        private static void Send(long peer, string rpc, ZPackage package) { if (_registered != null) _registered.InvokeRoutedRPC(peer, rpc, package); }
        private static void SendReceipt(long peer, string rpc, Receipt receipt) { ZPackage p = new ZPackage(); p.Write(Encode(receipt)); Send(peer, rpc, p); }
        private static void SendPay(Receipt receipt, int action) { ZPackage p = new ZPackage(); p.Write(Encode(receipt)); p.Write(action); SendServer(PayRpc, p); }
        /// <summary>
        /// A terminal result may let the client drop its receipt, while MessageTo sends the same
        /// packet as non-terminal.
        /// </summary>
        private static void Result(long peer, Receipt receipt, string message, bool terminal = true) { ZPackage p = new ZPackage(); p.Write(Encode(receipt)); p.Write(message); p.Write(terminal); Send(peer, ResultRpc, p); }
        private static void MessageTo(long peer, Receipt receipt, string message) { Result(peer, receipt, message, false); }
        private static void Message(string message) { NpcProfessionProtocol.ShowMessage(NpcDialogue.Localize(message)); }
        /// <summary>
        /// Adds diagnostic lines: the running session if there is one, or otherwise any preparation
        /// deadline, the daily stamp and the receipt state.
        /// </summary>
        internal static void AppendAudit(RoleplayNpc npc, List<string> lines)
        {
            if (npc == null || npc.View == null || !npc.View.IsValid()) return;
            Performance performance;
            if (Performances.TryGetValue(npc.View.GetZDO().m_uid, out performance))
            {
                lines.Add("[SKALD] active song=" + performance.Session.Song + "; elapsed=" + performance.Session.Elapsed.ToString("0.0") + "; start day=" + performance.Session.StartDay + "; captured mood=" + (performance.Session.MoodKnown ? performance.Session.MoodScore.ToString() : "unknown") + "; rate=x" + performance.Session.Rate + ".");
                return;
            }
            Receipt receipt = ReadServer(npc); Preparation preparation; if (Preparing.TryGetValue(npc.View.GetZDO().m_uid, out preparation)) lines.Add("[SKALD] paid preparation; arrival deadline in " + Math.Max(0, preparation.Until - Time.unscaledTime).ToString("0.0") + "s; daily performance allowance is consumed only at actual start.");
            lines.Add("[SKALD] last start day=" + npc.View.GetZDO().GetInt(DayKey, -1) + "; today=" + NpcRelationships.Day + "; preparing=" + Preparing.ContainsKey(npc.View.GetZDO().m_uid) + "; payment state=" + (receipt == null ? "none/unknown" : receipt.State.ToString()) + ".");
        }
    }
}
