/*
 * Coordinates NPC use of beds through routed RPCs, storing two layers on each bed's ZDO: a lasting
 * assignment naming the resident the bed belongs to, and a time-limited lease naming the resident
 * sleeping in it now. A requester sends a reservation to the bed ZDO's current owner. The owner
 * checks the assignment, the NPC's eligibility, player occupancy and any live lease, writes the
 * lease fields and replies. The requester tracks each request by a random token, and after a grant
 * keeps a short local record until the lease fields replicate. Public entry points call Register
 * first, which also drives client retries of assignment releases sent to the server.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    // Exclusive, lease-based residency between a resident and one assigned bed.
    // The owner of the bed ZDO arbitrates reservation requests from other peers
    // and writes the lease until release or expiry.
    internal static class NpcBedProtocol
    {
        /// <summary>
        /// Every peer registers and invokes these same names, so they must match on all sides.
        /// </summary>
        private const string ReserveRpc = "RPNPC_BedReserve";
        private const string ReleaseRpc = "RPNPC_BedRelease";
        private const string ReplyRpc = "RPNPC_BedReply";
        private const string AssignmentReleaseRpc = "RPNPC_BedAssignmentRelease";

        // Keep the lease long enough for brief offline/loading gaps; graceful
        // releases end it earlier.
        private const long LeaseDurationTicks = 12000000000L; // ~20 minutes
        /// <summary>
        /// Also reused as the spacing between client retries of an assignment release.
        /// </summary>
        private const long GrantReplicationGraceTicks = 20000000L; // ~2 seconds

        /// <summary>
        /// A reservation that has been sent and is awaiting a reply. ExpectedOwner is the peer the
        /// request was routed to, and replies from any other sender are ignored.
        /// </summary>
        private sealed class PendingRequest
        {
            internal RoleplayNpcAI Npc;
            internal long ExpectedOwner;
            internal ZDOID BedId;
            internal string NpcId;
        }

        /// <summary>
        /// A local record of a granted reply. HasValidLease accepts it until Expiry, which covers
        /// the time before the owner's lease fields reach this peer.
        /// </summary>
        private sealed class GrantedLease
        {
            internal ZDOID BedId;
            internal string NpcId;
            internal long Expiry;
        }

        /// <summary>
        /// The RPC instance the handlers were registered on. When ZRoutedRpc.instance differs from
        /// it, Register re-registers and drops all local state.
        /// </summary>
        private static ZRoutedRpc _registeredInstance;
        /// <summary>
        /// ZDO keys hashed from fixed strings. The four lease keys and two assignment keys must
        /// hash identically on every peer.
        /// </summary>
        private static readonly int LeaseNpc = "RPNPC_BedLeaseNpc".GetStableHashCode();
        private static readonly int LeasePeer = "RPNPC_BedLeasePeer".GetStableHashCode();
        private static readonly int LeaseToken = "RPNPC_BedLeaseToken".GetStableHashCode();
        private static readonly int LeaseExpiry = "RPNPC_BedLeaseExpiry".GetStableHashCode();
        private static readonly int AssignedNpc = "RPNPC_BedAssignedNpc".GetStableHashCode();
        private static readonly int AssignedName = "RPNPC_BedAssignedName".GetStableHashCode();
        /// <summary>
        /// Both maps are keyed by request token. Pending holds unanswered requests and Granted
        /// holds recent grants.
        /// </summary>
        private static readonly Dictionary<long, PendingRequest> Pending = new Dictionary<long, PendingRequest>();
        private static readonly Dictionary<long, GrantedLease> Granted = new Dictionary<long, GrantedLease>();
        /// <summary>
        /// A client-side request asking the server to drop a bed assignment. The server sends no
        /// reply, so the request is resent until Attempts reaches the cap.
        /// </summary>
        private sealed class PendingAssignmentRelease
        {
            internal ZDOID BedId;
            internal ZDOID NpcZdoId;
            internal string NpcId;
            internal int Attempts;
            internal long NextAttempt;
        }
        private static readonly List<PendingAssignmentRelease> PendingAssignmentReleases = new List<PendingAssignmentRelease>();

        /// <summary>
        /// Runs once for each RPC instance. Later calls on the same instance only drive
        /// assignment-release retries.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) {
                return;
            }

            if (_registeredInstance == ZRoutedRpc.instance) {
                UpdateAssignmentReleases();
                return;
            }

            // Tokens and queued releases from an earlier RPC instance can never be answered on the
            // new one, so they are discarded before the handlers are bound.
            Pending.Clear();
            Granted.Clear();
            PendingAssignmentReleases.Clear();
            _registeredInstance = ZRoutedRpc.instance;
            _registeredInstance.Register<ZPackage>(ReserveRpc, HandleReserve);
            _registeredInstance.Register<ZPackage>(ReleaseRpc, HandleRelease);
            _registeredInstance.Register<ZPackage>(ReplyRpc, HandleReply);
            _registeredInstance.Register<ZPackage>(AssignmentReleaseRpc, HandleAssignmentRelease);
            UpdateAssignmentReleases();
        }

        /// <summary>
        /// Returns the request token, or 0 when the request is rejected before it is sent. The
        /// verdict arrives later through HandleReply and OnBedReservationReply. Callers must keep
        /// the token for Release and HasValidLease.
        /// </summary>
        internal static long RequestReservation(Bed bed, RoleplayNpcAI npc, string npcId, bool allowDaytime = false)
        {
            Register();

            ZNetView view;
            ZDO zdo;
            if (npc == null || string.IsNullOrEmpty(npcId) || !TryGetBedView(bed, out view, out zdo) || ZRoutedRpc.instance == null) {
                return 0L;
            }

            // On the server, validate the request locally before taking
            // ownership of the bed ZDO.
            if (ZNet.instance != null && ZNet.instance.IsServer()) {
                if (!CanReserveOnServer(bed, zdo, npcId, allowDaytime)) {
                    return 0L;
                }

                // The server becomes the owner, so HandleReserve runs with the server both as
                // arbiter and as sender.
                zdo.SetOwner(ZNet.GetUID());
            }

            // An owner of 0 means no peer owns the ZDO, leaving no one to route the request to or
            // to arbitrate it.
            if (zdo.GetOwner() == 0L) {
                return 0L;
            }

            long token = NewToken();
            // The pending entry is stored before sending, so the reply can always find it.
            Pending[token] = new PendingRequest
            {
                Npc = npc,
                ExpectedOwner = zdo.GetOwner(),
                BedId = zdo.m_uid,
                NpcId = npcId
            };

            // Packet order is bed id, token, NPC id, then the daytime flag. TryRead consumes the
            // first three fields and HandleReserve then reads the flag.
            ZPackage package = new ZPackage();
            package.Write(zdo.m_uid);
            package.Write(token);
            package.Write(npcId);
            package.Write(allowDaytime);
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), ReserveRpc, package);
            return token;
        }

        /// <summary>
        /// Mirrors HandleReserve's checks, with this server as the sender, so a request that would
        /// be refused never takes ownership. Example: another NPC's lease expiring at tick T blocks
        /// the request while the current ticks are below T.
        /// </summary>
        private static bool CanReserveOnServer(Bed bed, ZDO zdo, string npcId, bool allowDaytime)
        {
            if (zdo.GetString(AssignedNpc, string.Empty) != npcId
                || !ValidateNpc(bed, zdo.m_uid, ZNet.GetUID(), npcId, allowDaytime)
                || IsPlayerOccupied(bed)) {
                return false;
            }

            string currentLease = zdo.GetString(LeaseNpc, string.Empty);
            return string.IsNullOrEmpty(currentLease)
                   || currentLease == npcId
                   || zdo.GetLong(LeaseExpiry, 0L) <= NetworkTicks();
        }

        internal static void Release(Bed bed, long token, string npcId)
        {
            // The token is forgotten before anything else, so a local grant cannot keep
            // HasValidLease true even when the release itself cannot be sent.
            Forget(token);
            Register();

            ZNetView view;
            ZDO zdo;
            if (token == 0L || string.IsNullOrEmpty(npcId) || !TryGetBedView(bed, out view, out zdo) || ZRoutedRpc.instance == null) {
                return;
            }

            if (ZNet.instance != null && ZNet.instance.IsServer()) {
                // The lease is cleared only while NPC, peer and token all still match. A stale
                // token therefore cannot end a newer lease held by the same NPC.
                if (zdo.GetString(LeaseNpc, string.Empty) == npcId && zdo.GetLong(LeasePeer, 0L) == ZNet.GetUID()
                    && zdo.GetLong(LeaseToken, 0L) == token) {
                    zdo.SetOwner(ZNet.GetUID());
                    ClearLease(zdo);
                }
                return;
            }

            if (zdo.GetOwner() == 0L) {
                return;
            }

            // Same layout as a reservation without the daytime flag. HandleRelease on the owner
            // sends no reply.
            ZPackage package = new ZPackage();
            package.Write(zdo.m_uid);
            package.Write(token);
            package.Write(npcId);
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), ReleaseRpc, package);
        }

        internal static void Forget(long token)
        {
            if (token != 0L) {
                Pending.Remove(token);
                Granted.Remove(token);
            }
        }

        /// <summary>
        /// Checks the local grant first, which must be unexpired and match both bed and NPC.
        /// Otherwise it checks the replicated lease fields. The LeasePeer field is not compared
        /// here.
        /// </summary>
        internal static bool HasValidLease(Bed bed, long token, string npcId)
        {
            ZNetView view;
            ZDO zdo;
            if (token == 0L || string.IsNullOrEmpty(npcId) || !TryGetBedView(bed, out view, out zdo)) {
                return false;
            }

            long now = NetworkTicks();
            GrantedLease granted;
            if (Granted.TryGetValue(token, out granted) && granted.Expiry > now
                && granted.BedId == zdo.m_uid && granted.NpcId == npcId) {
                return true;
            }

            return zdo.GetString(LeaseNpc, string.Empty) == npcId
                   && zdo.GetLong(LeaseToken, 0L) == token
                   && zdo.GetLong(LeaseExpiry, 0L) > now;
        }

        /// <summary>
        /// Requires the bed to be assigned to this NPC and free of players, and any lease to be
        /// empty, held by the same NPC, or expired. NPC eligibility is not checked here.
        /// </summary>
        internal static bool IsAvailable(Bed bed, string npcId)
        {
            ZNetView view;
            ZDO zdo;
            return TryGetBedView(bed, out view, out zdo)
                   && !IsPlayerOccupied(bed)
                   && zdo.GetString(AssignedNpc, string.Empty) == npcId
                   && (string.IsNullOrEmpty(zdo.GetString(LeaseNpc, string.Empty))
                       || zdo.GetString(LeaseNpc, string.Empty) == npcId
                       || zdo.GetLong(LeaseExpiry, 0L) <= NetworkTicks());
        }

        internal static string GetAssignedNpc(Bed bed)
        {
            ZNetView view;
            ZDO zdo;
            return TryGetBedView(bed, out view, out zdo) ? zdo.GetString(AssignedNpc, string.Empty) : string.Empty;
        }

        /// <summary>
        /// Works on a bare ZDO, so it can read beds that are not loaded as scene objects.
        /// </summary>
        internal static string GetRawAssignedNpc(ZDO zdo)
        {
            return zdo != null ? zdo.GetString(AssignedNpc, string.Empty) : string.Empty;
        }

        // Server-only cleanup of a resident's bed assignment. It clears both
        // directions and never revalidates NPC eligibility.
        internal static bool ClearResidentAssignments(RoleplayNpc npc, out int cleared)
        {
            cleared = 0;
            if (npc == null || string.IsNullOrEmpty(npc.UniqueId) || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || npc.View == null || !npc.View.IsValid() || !npc.View.IsOwner()) {
                return false;
            }

            // Reads ZDOMan's private m_objectsByID by reflection to scan every ZDO this server
            // holds, including beds that are not loaded. If the field cannot be read, nothing is
            // changed.
            FieldInfo objectsByIdField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            Dictionary<ZDOID, ZDO> objects = objectsByIdField == null ? null : objectsByIdField.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (objects == null) {
                return false;
            }

            // Matches are gathered before the NPC side is cleared. Bed claims are cleared only
            // after ClearAssignedBed succeeds, so a failure leaves both sides intact.
            List<ZDO> references = new List<ZDO>();
            foreach (ZDO record in objects.Values) {
                if (record != null && GetRawAssignedNpc(record) == npc.UniqueId) {
                    references.Add(record);
                }
            }

            if (!npc.ClearAssignedBed()) {
                return false;
            }

            foreach (ZDO record in references) {
                ClearResidentClaim(record, npc.UniqueId);
            }
            cleared = references.Count;
            return true;
        }

        /// <summary>
        /// The server takes ownership before writing. ClearAssignment also removes the lease, but
        /// only when this NPC holds it.
        /// </summary>
        internal static bool ClearResidentClaim(ZDO record, string npcId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrEmpty(npcId)
                || record == null || GetRawAssignedNpc(record) != npcId) {
                return false;
            }
            record.SetOwner(ZNet.GetUID());
            ClearAssignment(record, npcId);
            return true;
        }

        internal static bool Assign(Bed bed, string npcId, out string previousNpc)
        {
            previousNpc = string.Empty;
            ZNetView view;
            ZDO zdo;
            if (string.IsNullOrEmpty(npcId) || !TryGetBedView(bed, out view, out zdo)) {
                return false;
            }

            // If the claim does not leave this peer as owner straight away, the assignment is
            // refused rather than written to a ZDO it does not own.
            view.ClaimOwnership();
            zdo = view.GetZDO();
            if (zdo == null || !view.IsOwner()) {
                return false;
            }

            previousNpc = zdo.GetString(AssignedNpc, string.Empty);
            // Removes queued releases for this bed and NPC, so a retry already in flight cannot
            // undo the new assignment.
            for (int i = PendingAssignmentReleases.Count - 1; i >= 0; i--) {
                PendingAssignmentRelease pending = PendingAssignmentReleases[i];
                if (pending.BedId == zdo.m_uid && pending.NpcId == npcId) {
                    PendingAssignmentReleases.RemoveAt(i);
                }
            }
            // A lease held by a different NPC is dropped. The new resident's own lease survives
            // reassignment.
            if (zdo.GetString(LeaseNpc, string.Empty) != npcId) {
                ClearLease(zdo);
            }
            zdo.Set(AssignedNpc, npcId);
            // The cached name is reset first and then refilled only when the NPC is loaded. That
            // refill happens only on the server, so clients leave the name empty.
            zdo.Set(AssignedName, string.Empty);
            List<RoleplayNpc> npcs = new List<RoleplayNpc>(RoleplayNpc.GetLoadedSnapshot());
            for (int i = 0; i < npcs.Count; i++) {
                RoleplayNpc npc = npcs[i];
                if (npc != null && npc.UniqueId == npcId) {
                    RefreshAssignedName(bed, npc);
                    break;
                }
            }
            return true;
        }

        // Cache the current resident name only on the bed's server-owned ZDO, and
        // only when it actually changes.
        internal static void RefreshAssignedName(Bed bed, RoleplayNpc npc)
        {
            ZNetView view;
            ZDO zdo;
            if (npc == null || ZNet.instance == null || !ZNet.instance.IsServer()
                || !TryGetBedView(bed, out view, out zdo) || !view.IsOwner()
                || zdo.GetString(AssignedNpc, string.Empty) != npc.UniqueId) {
                return;
            }

            string name = NpcDialogue.SafeName(npc.DisplayName).Replace("$", "");
            if (zdo.GetString(AssignedName, string.Empty) != name) {
                zdo.Set(AssignedName, name);
            }
        }

        // Prefer a live display name, then the cached name, else a generic line.
        internal static string AssignmentHover(Bed bed)
        {
            ZNetView view;
            ZDO zdo;
            if (!TryGetBedView(bed, out view, out zdo)) {
                return string.Empty;
            }

            string npcId = zdo.GetString(AssignedNpc, string.Empty);
            if (string.IsNullOrEmpty(npcId)) {
                return string.Empty;
            }

            string name = zdo.GetString(AssignedName, string.Empty);
            List<RoleplayNpc> npcs = new List<RoleplayNpc>(RoleplayNpc.GetLoadedSnapshot());
            for (int i = 0; i < npcs.Count; i++) {
                RoleplayNpc npc = npcs[i];
                if (npc != null && npc.UniqueId == npcId) {
                    // A loaded NPC's live name overrides the cached one, so the hover text stays
                    // current even when the cache is stale.
                    name = npc.DisplayName;
                    break;
                }
            }

            name = NpcDialogue.SafeName(name).Replace("$", "");
            return string.IsNullOrEmpty(name)
                ? NpcDialogue.Localize("Assigned to a resident")
                : NpcDialogue.Localize("Assigned to") + ": " + name;
        }

        /// <summary>
        /// On the server, the bed claim is cleared only if the server owns the NPC's ZDO and its
        /// stored unique id matches. Clients instead queue the request for the server, where
        /// HandleAssignmentRelease applies the same check using the sender.
        /// </summary>
        internal static void ReleaseAssignment(ZDOID bedId, string npcId, ZDOID npcZdoId)
        {
            if (bedId.IsNone() || npcZdoId.IsNone() || string.IsNullOrEmpty(npcId) || ZNet.instance == null || ZDOMan.instance == null) {
                return;
            }

            if (ZNet.instance.IsServer()) {
                ZDO npc = ZDOMan.instance.GetZDO(npcZdoId);
                if (npc != null && npc.GetOwner() == ZNet.GetUID() && npc.GetString(NpcPersistence.UniqueId, string.Empty) == npcId) {
                    ZDO record = ZDOMan.instance.GetZDO(bedId);
                    if (record != null && GetRawAssignedNpc(record) == npcId) {
                        record.SetOwner(ZNet.GetUID());
                        ClearAssignment(record, npcId);
                    }
                }
                return;
            }

            Register();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (ZRoutedRpc.instance == null || server == null) {
                return;
            }

            // Identical requests are not queued twice.
            for (int i = 0; i < PendingAssignmentReleases.Count; i++) {
                PendingAssignmentRelease existing = PendingAssignmentReleases[i];
                if (existing.BedId == bedId && existing.NpcZdoId == npcZdoId && existing.NpcId == npcId) {
                    return; // Already queued and being retransmitted.
                }
            }

            PendingAssignmentRelease pending = new PendingAssignmentRelease
            {
                BedId = bedId,
                NpcZdoId = npcZdoId,
                NpcId = npcId,
                Attempts = 0,
                NextAttempt = 0L
            };
            PendingAssignmentReleases.Add(pending);
            SendAssignmentRelease(pending);
        }

        /// <summary>
        /// Packet order is bed id, NPC id, NPC ZDO id, matching the reads in
        /// HandleAssignmentRelease. Each send counts one attempt and schedules the next one a grace
        /// interval later.
        /// </summary>
        private static void SendAssignmentRelease(PendingAssignmentRelease pending)
        {
            if (pending == null || ZRoutedRpc.instance == null || ZNet.instance == null) {
                return;
            }

            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) {
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(pending.BedId);
            package.Write(pending.NpcId);
            package.Write(pending.NpcZdoId);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AssignmentReleaseRpc, package);
            pending.Attempts++;
            pending.NextAttempt = NetworkTicks() + GrantReplicationGraceTicks;
        }

        /// <summary>
        /// Client-only and driven by Register calls. Example: first send at t, resends around t+2s,
        /// t+4s and so on while Register keeps being called. After the sixth send, the next pass
        /// drops the entry.
        /// </summary>
        private static void UpdateAssignmentReleases()
        {
            if (PendingAssignmentReleases.Count == 0 || ZNet.instance == null || ZNet.instance.IsServer()) {
                return;
            }

            long now = NetworkTicks();
            for (int i = PendingAssignmentReleases.Count - 1; i >= 0; i--) {
                PendingAssignmentRelease pending = PendingAssignmentReleases[i];
                if (pending.Attempts >= 6) {
                    PendingAssignmentReleases.RemoveAt(i);
                } else if (pending.NextAttempt <= now) {
                    SendAssignmentRelease(pending);
                }
            }
        }

        /// <summary>
        /// Only players present in Player.GetAllPlayers on this peer are checked. A player counts
        /// when lying in a bed within 1 m of the spawn point, or when attached to the spawn
        /// transform or to a point within 0.35 m of it.
        /// </summary>
        internal static bool IsPlayerOccupied(Bed bed)
        {
            Transform spawn = bed == null ? null : bed.m_spawnPoint;
            if (spawn == null) {
                return false;
            }

            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++) {
                Player player = players[i];
                if (player == null) {
                    continue;
                }

                if (player.InBed() && Vector3.Distance(player.transform.position, spawn.position) < 1f) {
                    return true;
                }

                if (player.IsAttached()) {
                    Transform attach = player.GetAttachPoint();
                    if (attach == spawn || (attach != null && Vector3.Distance(attach.position, spawn.position) < 0.35f)) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the first Bed under the found instance, inactive ones included. It then requires
        /// that bed's view to carry the requested ZDO id, so a Bed nested under another network
        /// object is rejected.
        /// </summary>
        internal static bool TryResolveBed(ZDOID id, out Bed bed, out ZNetView view, out ZDO zdo)
        {
            bed = null;
            view = null;
            zdo = null;
            if (id.IsNone() || ZNetScene.instance == null) {
                return false;
            }

            GameObject instance = ZNetScene.instance.FindInstance(id);
            if (instance == null) {
                return false;
            }

            bed = instance.GetComponentInChildren<Bed>(true);
            return TryGetBedView(bed, out view, out zdo) && zdo.m_uid == id;
        }

        internal static bool TryGetBedView(Bed bed, out ZNetView view, out ZDO zdo)
        {
            view = null;
            zdo = null;
            // Inactive GameObjects keep their ZNetView/ZDO and Component.enabled true.
            if (bed == null || bed.m_spawnPoint == null || !bed.gameObject.activeInHierarchy
                || bed.GetComponentInParent<Ship>() != null) {
                return false;
            }

            view = bed.GetComponentInParent<ZNetView>();
            zdo = view == null || !view.IsValid() ? null : view.GetZDO();
            return zdo != null;
        }

        /// <summary>
        /// An expired lease is reported as free even while its fields are still set.
        /// </summary>
        internal static string GetLeaseDescription(Bed bed)
        {
            ZNetView view;
            ZDO zdo;
            if (!TryGetBedView(bed, out view, out zdo)) {
                return "invalid bed";
            }

            string npc = zdo.GetString(LeaseNpc, string.Empty);
            if (string.IsNullOrEmpty(npc) || zdo.GetLong(LeaseExpiry, 0L) <= NetworkTicks()) {
                return "free";
            }
            return "leased by " + npc;
        }

        internal static string GetAssignmentDescription(Bed bed)
        {
            string npc = GetAssignedNpc(bed);
            return string.IsNullOrEmpty(npc) ? "unassigned" : "assigned to " + npc;
        }

        /// <summary>
        /// Runs on the bed owner. Every request that parses gets a reply, with false for any failed
        /// check. If parsing fails, no reply is sent and the requester's pending entry stays.
        /// </summary>
        private static void HandleReserve(long sender, ZPackage package)
        {
            ZDOID bedId;
            long token;
            string npcId;
            if (!TryRead(package, out bedId, out token, out npcId)) {
                return;
            }

            bool allowDaytime;
            try { allowDaytime = package.ReadBool(); }
            catch (Exception error) {
                RoleplayNPCPlugin.DebugLog("[NpcBedProtocol] Rejected reservation purpose: " + error.Message);
                return;
            }
            bool granted = false;
            Bed bed;
            ZNetView view;
            ZDO zdo;
            if (TryResolveBed(bedId, out bed, out view, out zdo) && view.IsOwner()
                && zdo.GetString(AssignedNpc, string.Empty) == npcId && ValidateNpc(bed, bedId, sender, npcId, allowDaytime)) {
                long now = NetworkTicks();
                string leaseNpc = zdo.GetString(LeaseNpc, string.Empty);
                bool unleased = string.IsNullOrEmpty(leaseNpc) || zdo.GetLong(LeaseExpiry, 0L) <= now;
                // The same NPC may renew before expiry, which writes the new token and a fresh
                // expiry. Example: now N gives an expiry of N + 12,000,000,000 ticks. A player on
                // the bed still blocks renewal.
                if ((unleased || leaseNpc == npcId) && !IsPlayerOccupied(bed)) {
                    zdo.Set(LeaseNpc, npcId);
                    zdo.Set(LeasePeer, sender);
                    zdo.Set(LeaseToken, token);
                    zdo.Set(LeaseExpiry, now + LeaseDurationTicks);
                    granted = true;
                }
            }

            ZPackage reply = new ZPackage();
            reply.Write(token);
            reply.Write(granted);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, reply);
        }

        /// <summary>
        /// No reply is sent. The lease ends only if NPC, sending peer and token all match the
        /// stored lease.
        /// </summary>
        private static void HandleRelease(long sender, ZPackage package)
        {
            ZDOID bedId;
            long token;
            string npcId;
            if (!TryRead(package, out bedId, out token, out npcId)) {
                return;
            }

            Bed bed;
            ZNetView view;
            ZDO zdo;
            if (TryResolveBed(bedId, out bed, out view, out zdo) && view.IsOwner()
                && zdo.GetString(LeaseNpc, string.Empty) == npcId && zdo.GetLong(LeasePeer, 0L) == sender
                && zdo.GetLong(LeaseToken, 0L) == token) {
                ClearLease(zdo);
            }
        }

        private static void HandleReply(long sender, ZPackage package)
        {
            try {
                long token = package.ReadLong();
                bool granted = package.ReadBool();
                PendingRequest request;
                // Unknown tokens and replies from a peer other than the one the request was routed
                // to are ignored.
                if (!Pending.TryGetValue(token, out request) || sender != request.ExpectedOwner) {
                    return;
                }

                Pending.Remove(token);
                if (granted) {
                    // The grant is trusted locally for only the grace interval. After that,
                    // HasValidLease depends on the replicated lease fields.
                    Granted[token] = new GrantedLease
                    {
                        BedId = request.BedId,
                        NpcId = request.NpcId,
                        Expiry = NetworkTicks() + GrantReplicationGraceTicks
                    };
                }
                if (request.Npc != null) {
                    request.Npc.OnBedReservationReply(token, granted);
                }
            }
            catch (Exception error) {
                RoleplayNPCPlugin.DebugLog("[NpcBedProtocol] Rejected malformed reply: " + error.Message);
            }
        }

        /// <summary>
        /// Server-only. The sender must own the NPC's ZDO, and that ZDO's unique id must equal the
        /// NPC id, before the bed claim is cleared.
        /// </summary>
        private static void HandleAssignmentRelease(long sender, ZPackage package)
        {
            try {
                ZDOID bedId = package.ReadZDOID();
                string npcId = package.ReadString();
                ZDOID npcZdoId = package.ReadZDOID();
                if (bedId.IsNone() || npcZdoId.IsNone() || string.IsNullOrEmpty(npcId) || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) {
                    return;
                }

                ZDO npc = ZDOMan.instance.GetZDO(npcZdoId);
                if (npc == null || npc.GetOwner() != sender || npc.GetString(NpcPersistence.UniqueId, string.Empty) != npcId) {
                    return;
                }

                ZDO record = ZDOMan.instance.GetZDO(bedId);
                if (record != null && GetRawAssignedNpc(record) == npcId) {
                    record.SetOwner(ZNet.GetUID());
                    ClearAssignment(record, npcId);
                }
            }
            catch (Exception error) {
                RoleplayNPCPlugin.DebugLog("[NpcBedProtocol] Rejected assignment release: " + error.Message);
            }
        }

        /// <summary>
        /// The first loaded NPC that passes every check decides the result. The checks are:
        /// matching id, ZDO owned by the sender, autonomy on, and this bed assigned. Without the
        /// daytime flag it must be sleep time. With the flag, the profession must be Harlot.
        /// </summary>
        private static bool ValidateNpc(Bed bed, ZDOID bedId, long sender, string npcId, bool allowDaytime)
        {
            List<RoleplayNpc> loaded = new List<RoleplayNpc>(RoleplayNpc.GetLoadedSnapshot());
            for (int i = 0; i < loaded.Count; i++) {
                RoleplayNpc npc = loaded[i];
                if (npc == null || npc.UniqueId != npcId || npc.View == null || !npc.View.IsValid()
                    || npc.View.GetZDO() == null || npc.View.GetZDO().GetOwner() != sender
                    || !npc.AutonomousEnabled || npc.AssignedBedId != bedId
                    || (!allowDaytime && !NpcSchedule.IsSleepTime(npc))
                    || (allowDaytime && npc.Profession != NpcProfession.Harlot)) {
                    continue;
                }
                // The 0.15 slack applies to both distance tests. Example: HomeRadius 10 gives
                // 10.15, so a bed whose spawn point is 10.2 m from home on the XZ plane fails.
                float radius = npc.HomeRadius + 0.15f;
                bool residence = allowDaytime
                    ? NpcWorkTerritory.ContainsService(npc, npc.transform.position)
                    : npc.DistanceFromHome <= radius;
                return residence && Utils.DistanceXZ(bed.GetSpawnPoint(), npc.HomePosition) <= radius;
            }
            return false;
        }

        private static bool TryRead(ZPackage package, out ZDOID bedId, out long token, out string npcId)
        {
            bedId = ZDOID.None;
            token = 0L;
            npcId = string.Empty;
            try {
                bedId = package.ReadZDOID();
                token = package.ReadLong();
                npcId = package.ReadString();
                // A zero token, missing bed id or empty NPC id counts as malformed, as does any
                // read exception. The out values are reset before reading.
                return !bedId.IsNone() && token != 0L && !string.IsNullOrEmpty(npcId);
            }
            catch (Exception error) {
                RoleplayNPCPlugin.DebugLog("[NpcBedProtocol] Rejected malformed request: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Keys are overwritten with empty values rather than removed. Every reader treats an empty
        /// NPC or a zero expiry as free.
        /// </summary>
        private static void ClearLease(ZDO zdo)
        {
            zdo.Set(LeaseNpc, string.Empty);
            zdo.Set(LeasePeer, 0L);
            zdo.Set(LeaseToken, 0L);
            zdo.Set(LeaseExpiry, 0L);
        }

        /// <summary>
        /// Does nothing unless this NPC is still the one assigned. A lease held by another NPC is
        /// left in place.
        /// </summary>
        private static void ClearAssignment(ZDO zdo, string npcId)
        {
            if (zdo == null || zdo.GetString(AssignedNpc, string.Empty) != npcId) {
                return;
            }
            zdo.Set(AssignedNpc, string.Empty);
            zdo.Set(AssignedName, string.Empty);
            if (zdo.GetString(LeaseNpc, string.Empty) == npcId) {
                ClearLease(zdo);
            }
        }

        private static long NetworkTicks()
        {
            // Lease expiries are both written and compared in these ticks. The UTC clock is used
            // only when there is no network instance.
            return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
        }

        private static long NewToken()
        {
            long token;
            do {
                // 0 means "no token" throughout, and tokens already pending are skipped. Tokens in
                // Granted are not checked.
                token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            }
            while (token == 0L || Pending.ContainsKey(token));
            return token;
        }
    }
}
