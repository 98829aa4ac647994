/*
 * Coordinates NPCs eating from placed food across networked peers, using a timed lease stored in
 * the food object's ZDO. An NPC first sends a reserve request to the peer that owns the food's
 * view. That owner grants a lease for the requesting NPC, peer and token, then replies. The NPC
 * then sends a consume request, and the owner re-checks the lease, day, food hash, territory and
 * distance before removing one serving and replying. The requesting peer tracks unanswered
 * requests in a static table keyed by random token, matches replies back to NPC AI callbacks, and
 * uses Tick to retry recording meals that were confirmed but not yet written. Harmony postfixes
 * register the RPC handlers on item stands, feasts and placed items as they start.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcEatingProtocol
    {
        /// <summary>
        /// ZDO keys built from stable hashes of fixed names. LastEatDay is read and written on the
        /// NPC's own ZDO, while every Lease* key lives on the food source's ZDO.
        /// </summary>
        private static readonly int LastEatDay = StringExtensionMethods.GetStableHashCode("RPNPC_LastEatDay");
        private static readonly int LeaseNpc = StringExtensionMethods.GetStableHashCode("RPNPC_FoodLeaseNpc");
        private static readonly int LeasePeer = StringExtensionMethods.GetStableHashCode("RPNPC_FoodLeasePeer");
        private static readonly int LeaseToken = StringExtensionMethods.GetStableHashCode("RPNPC_FoodLeaseToken");
        private static readonly int LeaseHash = StringExtensionMethods.GetStableHashCode("RPNPC_FoodLeaseHash");
        private static readonly int LeaseDay = StringExtensionMethods.GetStableHashCode("RPNPC_FoodLeaseDay");
        private static readonly int LeaseExpiry = StringExtensionMethods.GetStableHashCode("RPNPC_FoodLeaseExpiry");

        /// <summary>
        /// RPC names registered on each source view. Replies come back through the same source view
        /// that carried the request.
        /// </summary>
        private const string ReserveRpc = "RPNPC_FoodReserve";
        private const string ConsumeRpc = "RPNPC_FoodConsume";
        private const string ReleaseRpc = "RPNPC_FoodRelease";
        private const string ReplyRpc = "RPNPC_FoodReply";
        /// <summary>
        /// Reply codes, written first in every reply, so HandleReply can check that the reply kind
        /// matches the kind of request waiting on that token.
        /// </summary>
        private const int ReserveReply = 1;
        private const int ConsumeReply = 2;
        /// <summary>
        /// Lease lifetime of 75 seconds in ticks. HandleReserve adds it to NetworkTicks, and expiry
        /// checks compare against NetworkTicks on the owner.
        /// </summary>
        private const long LeaseDurationTicks = TimeSpan.TicksPerSecond * 75L;

        /// <summary>
        /// Keyed by Unity instance ID so RegisterOnView can tell whether a view already carries the
        /// handlers.
        /// </summary>
        private static readonly Dictionary<int, ZNetView> RegisteredViews = new Dictionary<int, ZNetView>();
        /// <summary>
        /// Keyed by request token, and local to this peer. An entry lives from the moment a request
        /// is sent until its reply is handled, it is forgotten, or it is pruned.
        /// </summary>
        private static readonly Dictionary<long, PendingRequest> PendingRequests = new Dictionary<long, PendingRequest>();
        /// <summary>
        /// Unscaled time before which a non-forced PruneRegistries call returns at once.
        /// </summary>
        private static float _nextRegistryPrune;

        /// <summary>
        /// ExpectedOwner is the source ZDO owner at send time, and a reply from any other peer is
        /// ignored unless it was 0. Consumed is set once the owner has confirmed the serving was
        /// removed, even if recording the meal still has to wait.
        /// </summary>
        private sealed class PendingRequest
        {
            internal RoleplayNpcAI Npc;
            internal int ReplyType;
            internal long ExpectedOwner;
            internal int Day;
            internal bool Consumed;
        }

        internal static void Tick()
        {
            // Pruning is rate-limited inside PruneRegistries, so calling it every tick costs
            // little.
            PruneRegistries(false);

            List<long> completed = null;
            foreach (KeyValuePair<long, PendingRequest> pair in PendingRequests)
            {
                PendingRequest request = pair.Value;
                // Only confirmed consumptions whose meal could not be recorded yet are retried
                // here. MarkAteToday fails, for example, while this peer does not own the NPC's
                // view.
                if (!request.Consumed || request.Npc == null)
                    continue;
                if (!MarkAteToday(request.Npc.GetComponent<RoleplayNpc>(), request.Day))
                    continue;
                if (completed == null)
                    completed = new List<long>();
                completed.Add(pair.Key);
            }
            // Keys are removed after the loop, because a Dictionary cannot be changed while it is
            // being enumerated.
            if (completed != null)
            {
                for (int i = 0; i < completed.Count; ++i)
                    PendingRequests.Remove(completed[i]);
            }
        }

        /// <summary>
        /// True while a consume request for this NPC and day is in flight, or confirmed but not yet
        /// recorded. Reserve requests do not count.
        /// </summary>
        internal static bool HasPendingConsumption(RoleplayNpcAI npc, int day)
        {
            foreach (PendingRequest request in PendingRequests.Values)
            {
                if (request.ReplyType == ConsumeReply && request.Npc == npc && request.Day == day)
                    return true;
            }
            return false;
        }

        internal static int GetLastEatDay(RoleplayNpc npc)
        {
            ZDO zdo = GetNpcZdo(npc);
            // -1 means either no valid ZDO or no meal recorded yet, so any day from 0 up counts as
            // "not eaten yet".
            return zdo != null ? zdo.GetInt(LastEatDay, -1) : -1;
        }

        /// <summary>
        /// Only the NPC's owner may write. The stored day only ever rises, so if 12 is stored and
        /// day 11 is passed, nothing changes but true is still returned. True means the NPC's ZDO
        /// now shows a meal on or after the given day.
        /// </summary>
        internal static bool MarkAteToday(RoleplayNpc npc, int day)
        {
            if (npc == null || npc.View == null || !npc.View.IsValid() || !npc.View.IsOwner())
                return false;
            ZDO zdo = npc.View.GetZDO();
            if (zdo == null)
                return false;
            if (zdo.GetInt(LastEatDay, -1) < day)
                zdo.Set(LastEatDay, day, false);
            return true;
        }

        /// <summary>
        /// Returns the new token, or 0 when the source, NPC or id is unusable. The pending entry is
        /// stored before the RPC goes out, so a fast reply can always find it.
        /// </summary>
        internal static long RequestReservation(NpcEatingSource source, RoleplayNpcAI npc, string npcId, int day, int expectedHash)
        {
            ZNetView view;
            if (!TryGetView(source, out view) || npc == null || string.IsNullOrEmpty(npcId))
                return 0;
            // Registering here also puts the reply handler on this peer's copy of the view, which
            // the owner's reply needs to arrive.
            EnsureRegistered(source);
            long token = NewToken();
            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return 0;
            PendingRequests[token] = new PendingRequest
            {
                Npc = npc,
                ReplyType = ReserveReply,
                ExpectedOwner = zdo.GetOwner(),
                Day = day
            };
            // Field order (token, npcId, day, hash) must match TryReadRequest on the receiving
            // side.
            ZPackage package = new ZPackage();
            package.Write(token);
            package.Write(npcId);
            package.Write(day);
            package.Write(expectedHash);
            view.InvokeRPC(ReserveRpc, package);
            return token;
        }

        /// <summary>
        /// Reuses the reservation token. It is refused while that token still has a pending entry,
        /// so consume can only follow once the reserve reply was handled or the request forgotten.
        /// The new entry replaces the reserve entry under the same key.
        /// </summary>
        internal static bool RequestConsumption(NpcEatingSource source, RoleplayNpcAI npc, long token, string npcId, int day, int expectedHash)
        {
            ZNetView view;
            if (token == 0 || !TryGetView(source, out view) || npc == null || string.IsNullOrEmpty(npcId) ||
                PendingRequests.ContainsKey(token))
                return false;
            EnsureRegistered(source);
            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return false;
            PendingRequests[token] = new PendingRequest
            {
                Npc = npc,
                ReplyType = ConsumeReply,
                ExpectedOwner = zdo.GetOwner(),
                Day = day
            };
            ZPackage package = new ZPackage();
            package.Write(token);
            package.Write(npcId);
            package.Write(day);
            package.Write(expectedHash);
            view.InvokeRPC(ConsumeRpc, package);
            return true;
        }

        internal static void ReleaseReservation(NpcEatingSource source, long token, string npcId, int day, int expectedHash)
        {
            // The local entry is dropped first, so a late reserve reply for this token is ignored.
            // A consume entry is kept by ForgetRequest.
            ForgetRequest(token);
            ZNetView view;
            if (token == 0 || string.IsNullOrEmpty(npcId) || !TryGetView(source, out view))
                return;
            EnsureRegistered(source);
            ZPackage package = new ZPackage();
            package.Write(token);
            package.Write(npcId);
            package.Write(day);
            package.Write(expectedHash);
            // The owner clears the lease only if NPC id, peer and token all match, so releasing a
            // lease someone else took over has no effect.
            view.InvokeRPC(ReleaseRpc, package);
        }

        internal static void ForgetRequest(long token)
        {
            PendingRequest request;
            // Consume entries are never forgotten here, so a confirmed meal can still be recorded
            // by Tick or by the reply.
            if (token != 0 && PendingRequests.TryGetValue(token, out request) && request.ReplyType != ConsumeReply)
                PendingRequests.Remove(token);
        }

        /// <summary>
        /// A stand qualifies only when horizontal, removable, holding an attachment, and that
        /// attachment's prefab is genuine food. Outputs are reset first, so every false return
        /// leaves source null and the animation time at 2.
        /// </summary>
        internal static bool TryCreateItemStandSource(ItemStand stand, out NpcEatingSource source, out int itemHash, out float eatAnimationSeconds)
        {
            source = null;
            itemHash = 0;
            eatAnimationSeconds = 2f;
            if (stand == null || stand.m_orientationType != ItemStand.Orientation.Horizontal ||
                !stand.m_canBeRemoved || !stand.HaveAttachment() || ObjectDB.instance == null)
                return false;

            // Identity is the stable hash of the attached item name. MatchesFood recomputes it and
            // compares it with the hash carried in requests, so swapping the item invalidates the
            // request.
            itemHash = stand.GetAttachedItem().GetStableHashCode();
            if (itemHash == 0)
                return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            if (!IsGenuineFood(shared))
            {
                // Reset so a caller never sees a hash for a non-food item.
                itemHash = 0;
                return false;
            }
            // The food's eat-animation time is passed to NpcPersistence.ClampFinite with bounds 1
            // and 5 and a default of 2.
            eatAnimationSeconds = NpcPersistence.ClampFinite(
                shared.m_foodEatAnimTime,
                1f,
                5f,
                2f);
            source = new NpcEatingSource
            {
                Kind = NpcEatingSourceKind.ItemStand,
                Stand = stand
            };
            return true;
        }

        /// <summary>
        /// Feasts are identified by their own ZDO prefab hash, not by the food item's, and need a
        /// positive stack. Prefabs rejected by IsLivePlacedFeast never qualify.
        /// </summary>
        internal static bool TryCreateFeastSource(Feast feast, out NpcEatingSource source, out int itemHash, out float eatAnimationSeconds)
        {
            source = null;
            itemHash = 0;
            eatAnimationSeconds = 2f;
            ZNetView view;
            if (!IsLivePlacedFeast(feast, out view) || feast.m_foodItem == null || feast.m_foodItem.m_itemData == null)
                return false;

            ItemDrop.ItemData.SharedData shared = feast.m_foodItem.m_itemData.m_shared;
            if (!IsGenuineFood(shared) || feast.GetStack() <= 0)
                return false;

            ZDO zdo = view.GetZDO();
            itemHash = zdo != null ? zdo.GetPrefab() : 0;
            if (itemHash == 0)
                return false;

            eatAnimationSeconds = NpcPersistence.ClampFinite(
                shared.m_foodEatAnimTime,
                1f,
                5f,
                2f);
            source = new NpcEatingSource
            {
                Kind = NpcEatingSourceKind.Feast,
                Feast = feast
            };
            return true;
        }

        /// <summary>
        /// Accepts a live placed item that is genuine food with a positive stack. Like feasts,
        /// identity is the ZDO prefab hash.
        /// </summary>
        internal static bool TryCreatePlacedFoodSource(ItemDrop itemDrop, out NpcEatingSource source, out int itemHash, out float eatAnimationSeconds)
        {
            source = null;
            itemHash = 0;
            eatAnimationSeconds = 2f;
            ZNetView view;
            if (!IsLivePlacedFood(itemDrop, out view) || itemDrop.m_itemData == null)
                return false;

            // Load runs before the shared data and stack are read, so the checks use the item data
            // after loading.
            itemDrop.Load();
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            if (!IsGenuineFood(shared) || itemDrop.m_itemData.m_stack <= 0)
                return false;

            ZDO zdo = view.GetZDO();
            itemHash = zdo != null ? zdo.GetPrefab() : 0;
            if (itemHash == 0)
                return false;

            eatAnimationSeconds = NpcPersistence.ClampFinite(
                shared.m_foodEatAnimTime,
                1f,
                5f,
                2f);
            source = new NpcEatingSource
            {
                Kind = NpcEatingSourceKind.PlacedFood,
                PlacedFood = itemDrop
            };
            return true;
        }

        /// <summary>
        /// Re-runs the matching factory, so every eligibility check is repeated, and compares the
        /// fresh hash. Any kind other than ItemStand or Feast falls to the PlacedFood path.
        /// </summary>
        internal static bool MatchesFood(NpcEatingSource source, int expectedHash)
        {
            if (source == null)
                return false;
            int hash;
            float ignored;
            NpcEatingSource replacement;
            if (source.Kind == NpcEatingSourceKind.ItemStand)
                return TryCreateItemStandSource(source.Stand, out replacement, out hash, out ignored) && hash == expectedHash;
            if (source.Kind == NpcEatingSourceKind.Feast)
                return TryCreateFeastSource(source.Feast, out replacement, out hash, out ignored) && hash == expectedHash;
            return TryCreatePlacedFoodSource(source.PlacedFood, out replacement, out hash, out ignored) && hash == expectedHash;
        }

        /// <summary>
        /// A source is alive when the view lookup for its kind succeeds.
        /// </summary>
        internal static bool IsSourceAlive(NpcEatingSource source)
        {
            ZNetView view;
            return source != null && TryGetView(source, out view);
        }

        /// <summary>
        /// For stands this is the attach point where the item sits, falling back to the stand
        /// itself. ValidateNpcRequest uses it both for territory and for the distance check.
        /// </summary>
        internal static Vector3 GetSourcePosition(NpcEatingSource source)
        {
            if (source == null)
                return Vector3.zero;
            if (source.Kind == NpcEatingSourceKind.ItemStand)
            {
                ItemStand stand = source.Stand;
                if (stand == null)
                    return Vector3.zero;
                return stand.m_attachOther != null ? stand.m_attachOther.position : stand.transform.position;
            }
            if (source.Kind == NpcEatingSourceKind.Feast)
                return source.Feast != null ? source.Feast.transform.position : Vector3.zero;
            return source.PlacedFood != null ? source.PlacedFood.transform.position : Vector3.zero;
        }

        /// <summary>
        /// The object's own transform. It differs from GetSourcePosition only for stands with an
        /// attach point.
        /// </summary>
        internal static Vector3 GetSourceRootPosition(NpcEatingSource source)
        {
            if (source == null)
                return Vector3.zero;
            if (source.Kind == NpcEatingSourceKind.ItemStand)
                return source.Stand != null ? source.Stand.transform.position : Vector3.zero;
            if (source.Kind == NpcEatingSourceKind.Feast)
                return source.Feast != null ? source.Feast.transform.position : Vector3.zero;
            return source.PlacedFood != null ? source.PlacedFood.transform.position : Vector3.zero;
        }

        internal static void EnsureRegistered(ItemStand stand)
        {
            EnsureRegistered(new NpcEatingSource
            {
                Kind = NpcEatingSourceKind.ItemStand,
                Stand = stand
            });
        }

        internal static void EnsureRegistered(Feast feast)
        {
            EnsureRegistered(new NpcEatingSource
            {
                Kind = NpcEatingSourceKind.Feast,
                Feast = feast
            });
        }

        /// <summary>
        /// Checks only the ZDO piece flag, not the fuller IsLivePlacedFood test, so an item that is
        /// not yet active or enabled can still get its handlers.
        /// </summary>
        internal static void EnsureRegistered(ItemDrop itemDrop)
        {
            if (itemDrop == null)
                return;
            ZNetView view = itemDrop.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !zdo.GetBool(ZDOVars.s_piece, false))
                return;
            RegisterOnView(new NpcEatingSource
            {
                Kind = NpcEatingSourceKind.PlacedFood,
                PlacedFood = itemDrop
            }, view);
        }

        private static void EnsureRegistered(NpcEatingSource source)
        {
            ZNetView view;
            if (TryGetView(source, out view))
                RegisterOnView(source, view);
        }

        /// <summary>
        /// The lambdas capture this source and view, so the first source registered on a view
        /// decides what the handlers validate. An entry under the same ID pointing to another
        /// object is overwritten and the handlers are registered anew.
        /// </summary>
        private static void RegisterOnView(NpcEatingSource source, ZNetView view)
        {
            if (source == null || view == null || !view.IsValid())
                return;

            // Pruning first drops entries for dead views, so a reused instance ID does not block
            // registration.
            PruneRegistries(false);
            int viewId = view.GetInstanceID();
            ZNetView current;
            if (RegisteredViews.TryGetValue(viewId, out current) && current == view)
                return;
            RegisteredViews[viewId] = view;
            view.Register<ZPackage>(ReserveRpc, (sender, package) =>
                HandleReserve(source, view, sender, package));
            view.Register<ZPackage>(ConsumeRpc, (sender, package) =>
                HandleConsume(source, view, sender, package));
            view.Register<ZPackage>(ReleaseRpc, (sender, package) =>
                HandleRelease(view, sender, package));
            view.Register<ZPackage>(ReplyRpc, (sender, package) =>
                HandleReply(sender, package));
        }

        /// <summary>
        /// Runs at most every 30 unscaled seconds unless forced. It drops views that are gone,
        /// invalid or have no ZDO.
        /// </summary>
        private static void PruneRegistries(bool force)
        {
            if (!force && Time.unscaledTime < _nextRegistryPrune)
                return;
            _nextRegistryPrune = Time.unscaledTime + 30f;

            List<int> staleViews = new List<int>();
            foreach (KeyValuePair<int, ZNetView> pair in RegisteredViews)
            {
                ZNetView view = pair.Value;
                if (view == null || !view.IsValid() || view.GetZDO() == null)
                    staleViews.Add(pair.Key);
            }
            for (int i = 0; i < staleViews.Count; ++i)
                RegisteredViews.Remove(staleViews[i]);

            List<long> abandoned = new List<long>();
            // When EnvMan is missing the day is -1, and no valid request day is below it, so
            // nothing is dropped for age.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : -1;
            foreach (KeyValuePair<long, PendingRequest> pair in PendingRequests)
            {
                PendingRequest request = pair.Value;
                // Unconsumed requests from an earlier day are abandoned. Consumed ones survive a
                // day change so their meal can still be recorded.
                if (request == null || request.Npc == null || !request.Npc.gameObject.activeInHierarchy ||
                    (!request.Consumed && request.Day < day))
                    abandoned.Add(pair.Key);
            }
            for (int i = 0; i < abandoned.Count; ++i)
                PendingRequests.Remove(abandoned[i]);

            if (staleViews.Count > 0 || abandoned.Count > 0)
            {
                RoleplayNPCPlugin.DebugLog("[NpcEatingProtocol] Pruned " + staleViews.Count +
                                           " stale view registration(s) and " + abandoned.Count + " abandoned request(s).");
            }
        }

        /// <summary>
        /// Only the owner of the source view acts; other peers return without replying. A lease is
        /// granted when none is held, the held one has expired, or the same NPC, peer and token are
        /// renewing it. Otherwise the reply says false.
        /// </summary>
        private static void HandleReserve(NpcEatingSource source, ZNetView view, long sender, ZPackage package)
        {
            if (!IsAuthoritative(view))
                return;
            long token;
            string npcId;
            int day;
            int expectedHash;
            if (!TryReadRequest(package, out token, out npcId, out day, out expectedHash))
                return;

            bool accepted = false;
            ZDO zdo = view.GetZDO();
            int currentDay = EnvMan.instance != null ? EnvMan.instance.GetDay() : -1;
            if (zdo != null && EnvMan.instance != null && currentDay == day &&
                ValidateNpcRequest(source, sender, npcId, day, false) && MatchesFood(source, expectedHash))
            {
                long now = NetworkTicks();
                long expiry = zdo.GetLong(LeaseExpiry, 0);
                string owner = zdo.GetString(LeaseNpc, string.Empty);
                long owningPeer = zdo.GetLong(LeasePeer, 0);
                long owningToken = zdo.GetLong(LeaseToken, 0);
                // For example, a lease granted at time T expires at T+75s. A second NPC asking at
                // T+30s is refused, while one asking at T+75s or later takes it over.
                bool leaseExpired = string.IsNullOrEmpty(owner) || expiry <= now;
                bool sameReservation = owner == npcId && owningPeer == sender && owningToken == token;
                if (leaseExpired || sameReservation)
                {
                    zdo.Set(LeaseNpc, npcId);
                    zdo.Set(LeasePeer, sender);
                    zdo.Set(LeaseToken, token);
                    zdo.Set(LeaseHash, expectedHash, false);
                    zdo.Set(LeaseDay, day, false);
                    zdo.Set(LeaseExpiry, now + LeaseDurationTicks);
                    accepted = true;
                }
            }
            SendReply(view, sender, ReserveReply, token, accepted);
        }

        /// <summary>
        /// Needs a full, unexpired lease match plus the same NPC checks as reserve, now including
        /// distance. Whatever the outcome, a lease held by this token is cleared, so a failed
        /// consume cannot be retried with the same token.
        /// </summary>
        private static void HandleConsume(NpcEatingSource source, ZNetView view, long sender, ZPackage package)
        {
            if (!IsAuthoritative(view))
                return;
            long token;
            string npcId;
            int day;
            int expectedHash;
            if (!TryReadRequest(package, out token, out npcId, out day, out expectedHash))
                return;

            bool destroyed = false;
            ItemDrop destroyAfterReply = null;
            ZDO zdo = view.GetZDO();
            int currentDay = EnvMan.instance != null ? EnvMan.instance.GetDay() : -1;
            if (zdo != null && EnvMan.instance != null && currentDay == day &&
                ValidateNpcRequest(source, sender, npcId, day, true) &&
                LeaseMatches(zdo, sender, token, npcId, day, expectedHash) && MatchesFood(source, expectedHash))
                destroyed = ConsumeOneServing(source, view, sender, out destroyAfterReply);
            if (zdo != null && LeaseIdentityMatches(zdo, sender, token, npcId))
                ClearLease(zdo);
            SendReply(view, sender, ConsumeReply, token, destroyed);
            // A placed item whose last unit was eaten is destroyed only after the reply, so the
            // reply goes out while the view is still valid.
            if (destroyed && destroyAfterReply != null && view.IsValid() && view.IsOwner())
                view.Destroy();
        }

        /// <summary>
        /// Clears the lease only when NPC id, peer and token match. Day and hash are read but not
        /// checked.
        /// </summary>
        private static void HandleRelease(ZNetView view, long sender, ZPackage package)
        {
            if (!IsAuthoritative(view))
                return;
            long token;
            string npcId;
            int day;
            int expectedHash;
            if (!TryReadRequest(package, out token, out npcId, out day, out expectedHash))
                return;
            ZDO zdo = view.GetZDO();
            if (zdo != null && LeaseIdentityMatches(zdo, sender, token, npcId))
                ClearLease(zdo);
        }

        /// <summary>
        /// Reads type, token and success in the order SendReply writes them. Replies with an
        /// unknown token, the wrong type, or from a peer other than the expected owner (when that
        /// is not 0) are ignored.
        /// </summary>
        private static void HandleReply(long sender, ZPackage package)
        {
            try
            {
                int type = package.ReadInt();
                long token = package.ReadLong();
                bool success = package.ReadBool();
                PendingRequest request;
                if (!PendingRequests.TryGetValue(token, out request) || request.ReplyType != type ||
                    (request.ExpectedOwner != 0 && request.ExpectedOwner != sender))
                    return;
                if (request.Npc == null)
                {
                    PendingRequests.Remove(token);
                    return;
                }
                if (type == ConsumeReply)
                {
                    // A confirmed consume is marked before the meal is written. If writing fails,
                    // the entry stays and the NPC callback waits, so Tick or a repeated reply can
                    // finish it. A later false reply on a consumed entry counts as success.
                    if (success || request.Consumed)
                    {
                        request.Consumed = true;
                        if (!MarkAteToday(request.Npc.GetComponent<RoleplayNpc>(), request.Day))
                            return;
                        success = true;
                    }
                }
                // The entry is removed before the NPC callback, so the callback may start a new
                // request with a fresh token.
                PendingRequests.Remove(token);
                if (type == ReserveReply)
                    request.Npc.OnFoodReservationReply(token, success);
                else if (type == ConsumeReply)
                    request.Npc.OnFoodConsumptionReply(token, success);
            }
            catch (Exception ex)
            {
                RoleplayNPCPlugin.DebugLog("[NpcEatingProtocol] Rejected malformed reply: " + ex.Message);
            }
        }

        /// <summary>
        /// Sent only to the target peer, through the same source view.
        /// </summary>
        private static void SendReply(ZNetView view, long target, int replyType, long token, bool success)
        {
            ZPackage package = new ZPackage();
            package.Write(replyType);
            package.Write(token);
            package.Write(success);
            view.InvokeRPC(target, ReplyRpc, package);
        }

        /// <summary>
        /// Outputs get failure values first, so a short package leaves them in a rejecting state.
        /// Token 0, an empty id, a negative day and hash 0 are all refused, because those values
        /// mean "none" elsewhere.
        /// </summary>
        private static bool TryReadRequest(ZPackage package, out long token, out string npcId, out int day, out int expectedHash)
        {
            token = 0;
            npcId = string.Empty;
            day = -1;
            expectedHash = 0;
            try
            {
                token = package.ReadLong();
                npcId = package.ReadString();
                day = package.ReadInt();
                expectedHash = package.ReadInt();
                return token != 0 && !string.IsNullOrEmpty(npcId) && day >= 0 && expectedHash != 0;
            }
            catch (Exception ex)
            {
                RoleplayNPCPlugin.DebugLog("[NpcEatingProtocol] Rejected malformed request: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Food here means a non-drink consumable with a positive burn time and at least one
        /// positive health, stamina or eitr value.
        /// </summary>
        internal static bool IsGenuineFood(ItemDrop.ItemData.SharedData shared)
        {
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                   !shared.m_isDrink && shared.m_foodBurnTime > 0f &&
                   (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
        }

        /// <summary>
        /// The request must come from the peer that owns the named NPC, and the NPC must be loaded,
        /// autonomous and not yet fed for this day. The first NPC meeting all of this decides:
        /// territory must allow the meal, and for consume requests the NPC must be within reach. If
        /// no NPC qualifies, the request fails.
        /// </summary>
        private static bool ValidateNpcRequest(NpcEatingSource source, long sender, string npcId, int day, bool requireProximity)
        {
            if (!IsSourceAlive(source) || EnvMan.instance == null || EnvMan.instance.GetDay() != day)
                return false;

            Vector3 position = GetSourcePosition(source);
            Vector3 rootPosition = GetSourceRootPosition(source);
            foreach (RoleplayNpc npc in RoleplayNpc.GetLoadedSnapshot())
            {
                if (npc == null || npc.UniqueId != npcId || npc.View == null || !npc.View.IsValid() ||
                    npc.View.GetZDO() == null || npc.View.GetZDO().GetOwner() != sender ||
                    !npc.AutonomousEnabled || GetLastEatDay(npc) >= day)
                    continue;

                if (!NpcMealTerritory.Allows(npc, npc.transform.position, position, rootPosition))
                    return false;

                if (requireProximity && Vector3.Distance(npc.transform.position, position) > GetConsumeDistance(source))
                    return false;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Feasts use their use distance limited through ClampFinite to 1..6 (default 2), plus
        /// 0.35. A use distance of 3 gives 3.35. All other sources use a fixed 2.35.
        /// </summary>
        private static float GetConsumeDistance(NpcEatingSource source)
        {
            if (source != null && source.Kind == NpcEatingSourceKind.Feast && source.Feast != null)
            {
                return NpcPersistence.ClampFinite(source.Feast.m_useDistance, 1f, 6f, 2f) +
                       0.35f;
            }
            return 2.35f;
        }

        /// <summary>
        /// Removes one serving from the given source and returns whether it was removed. A placed
        /// item emptied to zero is handed back through destroyAfterReply so the caller destroys it
        /// after replying.
        /// </summary>
        private static bool ConsumeOneServing(
            NpcEatingSource source,
            ZNetView view,
            long sender,
            out ItemDrop destroyAfterReply)
        {
            destroyAfterReply = null;
            if (source == null)
                return false;
            if (source.Kind == NpcEatingSourceKind.ItemStand)
            {
                ItemStand stand = source.Stand;
                if (stand == null)
                    return false;
                // The stand's own destroy handler is called directly, and success is judged by
                // whether the attachment is gone afterwards.
                stand.RPC_DestroyAttachment(sender);
                return !stand.HaveAttachment();
            }
            if (source.Kind == NpcEatingSourceKind.PlacedFood)
            {
                ItemDrop itemDrop = source.PlacedFood;
                ZNetView placedView;
                // The item must still be the live placed item behind the view the request came
                // through.
                if (!IsLivePlacedFood(itemDrop, out placedView) || placedView != view || itemDrop.m_itemData == null)
                    return false;
                itemDrop.Load();
                if (itemDrop.m_itemData.m_stack <= 0)
                    return false;
                itemDrop.m_itemData.m_stack--;
                // The reduced stack is written back to the view's ZDO, so other peers see the new
                // count.
                ItemDrop.SaveToZDO(itemDrop.m_itemData, view.GetZDO(), -1);
                if (itemDrop.m_itemData.m_stack == 0)
                    destroyAfterReply = itemDrop;
                return true;
            }

            Feast feast = source.Feast;
            ZNetView feastView;
            if (!IsLivePlacedFeast(feast, out feastView) || feastView != view)
                return false;
            int oldStack = feast.GetStack();
            if (oldStack <= 0)
                return false;
            // A stack of 1 is written as -1 rather than 0. A stack of 3 becomes 2.
            int newStack = oldStack == 1 ? -1 : oldStack - 1;
            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return false;
            zdo.Set(ZDOVars.s_value, newStack, false);
            // All peers are told a serving was eaten, and the local visuals refresh at once.
            // Success means the feast now reads back the stack that was written.
            view.InvokeRPC(ZNetView.Everybody, "RPC_OnEat");
            feast.UpdateVisual();
            return feast.GetStack() == newStack;
        }

        private static bool IsLivePlacedFood(ItemDrop itemDrop, out ZNetView view)
        {
            view = null;
            // Item drops that are, or sit under, a Feast are rejected, so that food is only
            // reached through the feast path. The ZDO must also carry the piece flag.
            if (itemDrop == null || !itemDrop.isActiveAndEnabled || !itemDrop.gameObject.activeInHierarchy ||
                !itemDrop.IsPiece() || itemDrop.GetComponent<Feast>() != null ||
                itemDrop.GetComponentInParent<Feast>() != null)
                return false;
            view = itemDrop.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetBool(ZDOVars.s_piece, false);
        }

        private static bool IsLivePlacedFeast(Feast feast, out ZNetView view)
        {
            view = null;
            if (feast == null || !feast.isActiveAndEnabled || !feast.gameObject.activeInHierarchy)
                return false;
            // These two prefab names are never treated as feasts. The comparison ignores case.
            string prefab = Utils.GetPrefabName(feast.gameObject);
            if (string.Equals(prefab, "CeramicPlate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(prefab, "Feaster", StringComparison.OrdinalIgnoreCase))
                return false;
            view = feast.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO() != null;
        }

        /// <summary>
        /// Full lease check: identity plus the same day and food hash, and an expiry still in the
        /// future.
        /// </summary>
        private static bool LeaseMatches(ZDO zdo, long sender, long token, string npcId, int day, int expectedHash)
        {
            return LeaseIdentityMatches(zdo, sender, token, npcId) &&
                   zdo.GetInt(LeaseDay, -1) == day &&
                   zdo.GetInt(LeaseHash, 0) == expectedHash &&
                   zdo.GetLong(LeaseExpiry, 0) > NetworkTicks();
        }

        private static bool LeaseIdentityMatches(ZDO zdo, long sender, long token, string npcId)
        {
            return zdo.GetString(LeaseNpc, string.Empty) == npcId &&
                   zdo.GetLong(LeasePeer, 0) == sender &&
                   zdo.GetLong(LeaseToken, 0) == token;
        }

        /// <summary>
        /// Resets every lease field to the empty or zero values that HandleReserve reads as "no
        /// lease".
        /// </summary>
        private static void ClearLease(ZDO zdo)
        {
            zdo.Set(LeaseNpc, string.Empty);
            zdo.Set(LeasePeer, 0L);
            zdo.Set(LeaseToken, 0L);
            zdo.Set(LeaseHash, 0, false);
            zdo.Set(LeaseDay, -1, false);
            zdo.Set(LeaseExpiry, 0L);
        }

        /// <summary>
        /// Only the current owner of the source view handles requests, so lease state is changed in
        /// one place.
        /// </summary>
        private static bool IsAuthoritative(ZNetView view)
        {
            return view != null && view.IsValid() && view.IsOwner();
        }

        private static bool TryGetView(NpcEatingSource source, out ZNetView view)
        {
            view = null;
            if (source == null)
                return false;
            if (source.Kind == NpcEatingSourceKind.Feast)
                return IsLivePlacedFeast(source.Feast, out view);
            if (source.Kind == NpcEatingSourceKind.PlacedFood)
                return IsLivePlacedFood(source.PlacedFood, out view);
            ItemStand stand = source.Stand;
            if (stand == null)
                return false;
            // A stand may route its networking through an override view, and that view carries the
            // lease and the RPCs.
            view = stand.m_netViewOverride != null ? stand.m_netViewOverride : stand.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO() != null;
        }

        private static ZDO GetNpcZdo(RoleplayNpc npc)
        {
            return npc != null && npc.View != null && npc.View.IsValid() ? npc.View.GetZDO() : null;
        }

        /// <summary>
        /// Uses network time when ZNet exists, otherwise UTC wall-clock ticks. Grant and expiry
        /// checks both run on the owner, so they use the same clock.
        /// </summary>
        private static long NetworkTicks()
        {
            return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
        }

        private static long NewToken()
        {
            long token;
            do
            {
                // Takes the first 8 bytes of a new GUID. Zero and tokens already pending are drawn
                // again, because 0 means failure to callers.
                token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            } while (token == 0 || PendingRequests.ContainsKey(token));
            return token;
        }
    }

    /// <summary>
    /// Registers handlers once a stand has finished its Awake.
    /// </summary>
    [HarmonyPatch(typeof(ItemStand), "Awake")]
    internal static class NpcEatingItemStandAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemStand __instance)
        {
            NpcEatingProtocol.EnsureRegistered(__instance);
        }
    }

    /// <summary>
    /// Registers handlers once a feast has run Start.
    /// </summary>
    [HarmonyPatch(typeof(Feast), "Start")]
    internal static class NpcEatingFeastStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Feast __instance)
        {
            NpcEatingProtocol.EnsureRegistered(__instance);
        }
    }

    /// <summary>
    /// Registers handlers when an item drop wakes. The piece check in the ItemDrop overload skips
    /// items that are not placed pieces.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class NpcEatingItemDropAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance)
        {
            NpcEatingProtocol.EnsureRegistered(__instance);
        }
    }

    /// <summary>
    /// Gives a second chance after MakePiece, for items that were not placed pieces when Awake ran.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "MakePiece")]
    internal static class NpcEatingItemDropMakePiecePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance)
        {
            NpcEatingProtocol.EnsureRegistered(__instance);
        }
    }
}
