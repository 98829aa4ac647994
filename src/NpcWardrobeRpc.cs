/*
 * Lets a server administrator change an NPC's clothing through a hidden 4×2 container whose ZDO
 * the server leases out to that administrator. On the client, RequestOpen asks the server to open
 * the wardrobe. The server checks admin rights, distance and the NPC–wardrobe link, records a
 * lease holding a copy of the current items, and hands ZDO ownership to the client. Tick then
 * waits for the granted wardrobe to load, shows it, and sends a final snapshot once the inventory
 * GUI closes; edits made while it is open go to the server as interim sync snapshots. The server
 * validates each snapshot and stores a normalized copy. On commit, cancel, expiry or disconnect it
 * takes ownership back, restores the stored items and rebuilds the NPC's appearance from them. All
 * state is static and is reset whenever a new ZRoutedRpc instance appears.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs;

/// <summary>
/// Registers the wardrobe RPCs when a ZNet starts; Register ignores repeat calls made for the same
/// ZRoutedRpc instance.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class NpcWardrobeZNetAwakePatch
{
    [HarmonyPostfix]
    private static void Postfix() => NpcWardrobeRpc.Register();
}

[HarmonyPatch(typeof(Container), "Awake")]
internal static class NpcWardrobeContainerAwakePatch
{
    [HarmonyPostfix]
    private static void Postfix(Container __instance)
    {
        // Only containers that carry an NpcWardrobe component are handled; their ZNetView goes to
        // NpcWardrobe.DisableVanillaRequests, and ordinary chests are left alone.
        if (__instance != null && __instance.GetComponent<NpcWardrobe>() != null)
            NpcWardrobe.DisableVanillaRequests(__instance.GetComponent<ZNetView>());
    }
}

/// <summary>Server-leased access to the hidden NPC wardrobe container.</summary>
internal static class NpcWardrobeRpc
{
    private const string OpenRequestRpc   = "RPNPC_WardrobeOpenRequest";
    private const string OpenGrantedRpc   = "RPNPC_WardrobeOpenGranted";
    private const string OpenDeniedRpc    = "RPNPC_WardrobeOpenDenied";
    private const string CommitRpc        = "RPNPC_WardrobeCommit";
    private const string SyncRpc          = "RPNPC_WardrobeSync";
    private const string CommitReplyRpc   = "RPNPC_WardrobeCommitReply";
    private const string CancelRpc        = "RPNPC_WardrobeCancel";
    private const string ApplyAppearanceRpc = "RPNPC_WardrobeApplyAppearance";
    /// <summary>
    /// Checked on the server against the position of the requesting player's character ZDO, in
    /// world units.
    /// </summary>
    private const float MaximumInteractionDistance = 6f;
    /// <summary>
    /// DateTime ticks are 100 ns each, so 6,000,000,000 ticks is 600 seconds; each accepted
    /// snapshot restarts this window.
    /// </summary>
    private const long LeaseTicks = 6000000000L;
    /// <summary>
    /// The ZRoutedRpc the handlers were last registered on; a different instance means a new
    /// session, so Register clears all state.
    /// </summary>
    private static ZRoutedRpc _registeredInstance;

    /// <summary>
    /// Server-side record of one client's exclusive hold on one wardrobe.
    /// </summary>
    private sealed class Lease
    {
        /// <summary>
        /// Peer id of the administrator holding the wardrobe; ownership of the wardrobe ZDO is
        /// handed to this peer.
        /// </summary>
        internal long Peer;
        /// <summary>
        /// Expiry in ZNet time ticks, compared against ZNet.GetTime().Ticks.
        /// </summary>
        internal long Expires;
        /// <summary>
        /// The client's request token; later commit, sync and cancel messages must match both Peer
        /// and Token.
        /// </summary>
        internal long Token;
        /// <summary>
        /// Items bytes written back when the lease ends; each accepted snapshot replaces them, and
        /// they are null when the wardrobe had no stored items.
        /// </summary>
        internal byte[] CanonicalItems;
    }

    /// <summary>
    /// Filled only by the server, holding at most one lease per wardrobe ZDO.
    /// </summary>
    private static readonly Dictionary<ZDOID, Lease> Leases = new Dictionary<ZDOID, Lease>();
    /// <summary>
    /// Client: a granted wardrobe that has not loaded locally yet; None otherwise.
    /// </summary>
    private static ZDOID _pendingWardrobe = ZDOID.None;
    /// <summary>
    /// Client: the NPC the current request is for; the loaded wardrobe must point back to it.
    /// </summary>
    private static ZDOID _requestedNpc = ZDOID.None;
    /// <summary>
    /// Unscaled-time deadline, 8 seconds after the grant, for the granted wardrobe to load.
    /// </summary>
    private static float _pendingUntil;
    /// <summary>
    /// Unscaled-time deadline, 8 seconds after sending, for a grant or deny to arrive.
    /// </summary>
    private static float _requestUntil;
    private static NpcWardrobe _openWardrobe;
    private static bool _wasContainerOpen;
    /// <summary>
    /// Nonzero while a client request is in flight or a wardrobe is open; zero means idle, which is
    /// why NewRequestToken never returns zero.
    /// </summary>
    private static long _requestToken;
    private static float _nextLeaseSweep;
    /// <summary>
    /// Set while the final snapshot awaits the server's reply, with _commitUntil as its 8-second
    /// deadline.
    /// </summary>
    private static bool _commitPending;
    private static float _commitUntil;

    /// <summary>
    /// Can be called repeatedly; it registers only once per ZRoutedRpc instance and first drops
    /// leases and client state left over from any earlier session.
    /// </summary>
    internal static void Register()
    {
        if (ZRoutedRpc.instance == null || _registeredInstance == ZRoutedRpc.instance) return;
        Leases.Clear();
        _pendingWardrobe = ZDOID.None;
        _openWardrobe = null;
        _wasContainerOpen = false;
        _requestToken = 0;
        _requestedNpc = ZDOID.None;
        _commitPending = false;
        _registeredInstance = ZRoutedRpc.instance;
        _registeredInstance.Register<ZDOID, long>(OpenRequestRpc, OnOpenRequest);
        _registeredInstance.Register<ZDOID, long>(OpenGrantedRpc, OnOpenGranted);
        _registeredInstance.Register<long, string>(OpenDeniedRpc, OnOpenDenied);
        _registeredInstance.Register<ZDOID, long, ZPackage>(CommitRpc, OnCommit);
        _registeredInstance.Register<ZDOID, long, ZPackage>(SyncRpc, OnSync);
        _registeredInstance.Register<long, bool, string>(CommitReplyRpc, OnCommitReply);
        _registeredInstance.Register<long>(CancelRpc, OnCancel);
        _registeredInstance.Register<ZDOID, string>(ApplyAppearanceRpc, OnApplyAppearance);
    }

    /// <summary>
    /// Starts the client side of the handshake. It returns false with an on-screen message when
    /// networking or the NPC is unavailable, or when the client-side admin check fails. It also
    /// refuses while another request, wardrobe or container is open. The server repeats the admin
    /// check on its side.
    /// </summary>
    internal static bool RequestOpen(RoleplayNpc npc)
    {
        if (npc == null || npc.View == null || !npc.View.IsValid() || ZNet.instance == null || ZRoutedRpc.instance == null)
        {
            ShowMessage("The wardrobe is not available.");
            return false;
        }
        if (!NpcAdminAccess.CanManage)
        {
            ShowMessage("Only a server administrator can open NPC wardrobes.");
            return false;
        }
        // Only one request or open wardrobe is allowed at a time, since the client tracks a single
        // token.
        if (_requestToken != 0 || !_pendingWardrobe.IsNone() || _openWardrobe != null ||
            (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen()))
        {
            ShowMessage("Close the current inventory before opening an NPC wardrobe.");
            return false;
        }
        ZDO zdo = npc.View.GetZDO();
        if (zdo == null) return false;
        // A fresh random token ties the grant, deny, commit reply and cancel to this request;
        // replies that carry another token are ignored.
        _requestToken = NewRequestToken();
        _requestedNpc = zdo.m_uid;
        _requestUntil = Time.unscaledTime + 8f;
        // Sent without a target peer; OnOpenRequest acts only where ZNet reports it is the server.
        ZRoutedRpc.instance.InvokeRoutedRPC(OpenRequestRpc, zdo.m_uid, _requestToken);
        return true;
    }

    /// <summary>
    /// Does the periodic work in order: re-registration, the server lease sweep, client timeouts,
    /// loading the granted wardrobe and committing it once its GUI closes. Timeouts run before the
    /// open and close steps, so a cleared token stops those steps on the same call.
    /// </summary>
    internal static void Tick()
    {
        Register();
        SweepExpiredLeases();
        // With no commit reply after 8 seconds, the server is told to cancel, which makes it
        // restore the stored contents.
        if (_commitPending && Time.unscaledTime > _commitUntil)
        {
            if (_requestToken != 0 && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(CancelRpc, _requestToken);
            _commitPending = false;
            _requestToken = 0;
            _requestedNpc = ZDOID.None;
            ShowMessage("The server did not acknowledge the wardrobe update. Its last synchronized contents were kept.");
        }
        // This deadline applies only while waiting for a grant or deny; once a grant, an open
        // wardrobe or a commit exists, their own timers take over.
        if (_requestToken != 0 && !_commitPending && _pendingWardrobe.IsNone() && _openWardrobe == null && Time.unscaledTime > _requestUntil)
        {
            CancelPendingRequest();
            ShowMessage("The server did not answer the wardrobe request.");
        }
        if (!_pendingWardrobe.IsNone())
        {
            // The grant arrived but the wardrobe did not load within 8 seconds.
            if (Time.unscaledTime > _pendingUntil)
            {
                CancelPendingRequest();
                _pendingWardrobe = ZDOID.None;
                ShowMessage("The NPC wardrobe could not be loaded.");
            }
            else if (ZNetScene.instance != null)
            {
                GameObject wardrobeObject = ZNetScene.instance.FindInstance(_pendingWardrobe);
                NpcWardrobe wardrobe = wardrobeObject == null ? null : wardrobeObject.GetComponent<NpcWardrobe>();
                // This request token authorizes the client's ownership
                // transition; its loaded NPC ZDO must still belong to us.
                ZDO zdo = wardrobe == null || wardrobe.View == null ? null : wardrobe.View.GetZDO();
                // The container is shown only once the granted ZDO is present, owned by this
                // client and linked to the requested NPC, so a stale or mismatched grant never
                // opens it.
                if (wardrobe != null && wardrobe.View != null && wardrobe.View.IsOwner() && zdo != null &&
                    zdo.GetZDOID("RPNPC_WardrobeNpcZDO") == _requestedNpc &&
                    wardrobe.Container != null && InventoryGui.instance != null)
                {
                    _openWardrobe = wardrobe;
                    _pendingWardrobe = ZDOID.None;
                    InventoryGui.instance.Show(wardrobe.Container, 1);
                    _wasContainerOpen = true;
                }
            }
        }
        // Commits on the first Tick after the container GUI closes while a wardrobe is shown.
        if (_openWardrobe == null || !_wasContainerOpen || InventoryGui.instance == null ||
            InventoryGui.instance.IsContainerOpen())
            return;
        CommitOpenWardrobe();
    }

    /// <summary>
    /// True while an unexpired lease exists; without a ZNet instance any recorded lease counts as
    /// held. Only the server fills Leases, so on clients this returns false.
    /// </summary>
    internal static bool IsLeased(ZDOID wardrobeId)
    {
        if (wardrobeId.IsNone() || !Leases.TryGetValue(wardrobeId, out Lease lease) || lease == null) return false;
        return ZNet.instance == null || lease.Expires > ZNet.instance.GetTime().Ticks;
    }

    /// <summary>
    /// Sends an interim sync snapshot, but only for the wardrobe this client opened and only while
    /// no final commit is pending.
    /// </summary>
    internal static void NotifyInventoryChanged(NpcWardrobe wardrobe)
    {
        // The local vanilla inventory is not authoritative. A leased instance
        // remains a download-only shell until the server accepts a snapshot.
        if (wardrobe == null || wardrobe != _openWardrobe || _requestToken == 0 || _commitPending || ZRoutedRpc.instance == null)
            return;
        SendWardrobeSnapshot(wardrobe, false);
    }

    /// <summary>
    /// Shoulder items count as clothing and are later stored as the appearance's Cape.
    /// </summary>
    internal static bool IsSupportedClothing(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
               item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
               item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet ||
               item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
    }

    /// <summary>
    /// Server handler. It checks admin rights, then the NPC ZDO's prefab and unique id, then
    /// distance. It then checks that the NPC's wardrobe ZDO exists, has the wardrobe prefab and
    /// points back to this NPC.
    /// </summary>
    private static void OnOpenRequest(long sender, ZDOID npcId, long requestToken)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        if (!IsAuthorizedAdmin(sender))
        {
            Deny(sender, requestToken, "Only a server administrator can open NPC wardrobes.");
            return;
        }
        ZDO npcZdo = ZDOMan.instance.GetZDO(npcId);
        if (npcZdo == null || npcZdo.GetPrefab() != "RP_HumanNPC".GetStableHashCode() ||
            string.IsNullOrEmpty(npcZdo.GetString(NpcPersistence.UniqueId, "")))
        {
            Deny(sender, requestToken, "That RoleplayNPC is not available.");
            return;
        }
        if (!IsPlayerNear(sender, npcZdo.GetPosition(), MaximumInteractionDistance))
        {
            Deny(sender, requestToken, "Move closer to the NPC to open its wardrobe.");
            return;
        }

        ZDOID wardrobeId = npcZdo.GetZDOID("RPNPC_WardrobeZDO");
        ZDO wardrobeZdo = wardrobeId.IsNone() ? null : ZDOMan.instance.GetZDO(wardrobeId);
        if (wardrobeZdo == null || wardrobeZdo.GetPrefab() != "RP_NPCWardrobe".GetStableHashCode() ||
            wardrobeZdo.GetZDOID("RPNPC_WardrobeNpcZDO") != npcId)
        {
            Deny(sender, requestToken, "This NPC's wardrobe is not ready yet.");
            return;
        }
        long now = ZNet.instance.GetTime().Ticks;
        // An expired lease, or one whose peer has left, is ended first, restoring its stored
        // items, so it cannot block the new request.
        if (Leases.TryGetValue(wardrobeId, out Lease existingLease))
        {
            if (existingLease.Expires <= now || !IsPeerConnected(existingLease.Peer))
            {
                EndLease(wardrobeId, wardrobeZdo, existingLease);
                existingLease = null;
            }
        }
        // A repeated request with the same peer and token sends the grant again without creating a
        // new lease or extending its expiry.
        if (existingLease != null && existingLease.Peer == sender && existingLease.Token == requestToken)
        {
            ZDOMan.instance.ForceSendZDO(sender, wardrobeId);
            wardrobeZdo.SetOwner(sender);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, OpenGrantedRpc, wardrobeId, requestToken);
            return;
        }
        // Another peer or another token holds a live lease.
        if (existingLease != null)
        {
            Deny(sender, requestToken, "This wardrobe is already in use.");
            return;
        }

        // Copied before ownership moves, so EndLease can restore these bytes whatever the client
        // writes to the ZDO.
        byte[] original = wardrobeZdo.GetByteArray(ZDOVars.s_items);
        Leases[wardrobeId] = new Lease
        {
            Peer = sender,
            Expires = now + LeaseTicks,
            Token = requestToken,
            CanonicalItems = original == null ? null : (byte[])original.Clone()
        };
        // Send the current wardrobe to the administrator before transferring
        // ownership so their local container never presents an empty shell as
        // a canonical wardrobe.
        ZDOMan.instance.ForceSendZDO(sender, wardrobeId);
        wardrobeZdo.SetOwner(sender);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, OpenGrantedRpc, wardrobeId, requestToken);
    }

    /// <summary>
    /// Client handler, accepted only from the server and only for the current token; Tick then
    /// polls for the wardrobe id for up to 8 seconds.
    /// </summary>
    private static void OnOpenGranted(long sender, ZDOID wardrobeId, long requestToken)
    {
        if (!IsServerSender(sender) || requestToken == 0 || requestToken != _requestToken || _requestedNpc.IsNone()) return;
        _pendingWardrobe = wardrobeId;
        _pendingUntil = Time.unscaledTime + 8f;
    }

    /// <summary>
    /// Clearing the token lets a new request start at once.
    /// </summary>
    private static void OnOpenDenied(long sender, long requestToken, string reason)
    {
        if (!IsServerSender(sender) || requestToken == 0 || requestToken != _requestToken) return;
        _requestToken = 0;
        _requestedNpc = ZDOID.None;
        _requestUntil = 0f;
        ShowMessage(reason);
    }

    /// <summary>
    /// Clears the open state first, so the close is handled only once, then marks the commit
    /// pending with an 8-second reply deadline. If the wardrobe became invalid, the request is
    /// cancelled instead and the server restores the stored items.
    /// </summary>
    private static void CommitOpenWardrobe()
    {
        NpcWardrobe wardrobe = _openWardrobe;
        _openWardrobe = null;
        _wasContainerOpen = false;
        if (wardrobe == null || wardrobe.View == null || !wardrobe.View.IsValid() || wardrobe.Container == null ||
            ZRoutedRpc.instance == null || _requestToken == 0)
        {
            CancelPendingRequest();
            return;
        }
        _commitPending = true;
        _commitUntil = Time.unscaledTime + 8f;
        SendWardrobeSnapshot(wardrobe, true);
    }

    /// <summary>
    /// Serializes the local container inventory and sends it as a final commit or an interim sync,
    /// keyed by the wardrobe ZDO id and the current token.
    /// </summary>
    private static void SendWardrobeSnapshot(NpcWardrobe wardrobe, bool finalCommit)
    {
        if (wardrobe == null || wardrobe.View == null || !wardrobe.View.IsValid() ||
            wardrobe.View.GetZDO() == null || wardrobe.Container == null ||
            ZRoutedRpc.instance == null || _requestToken == 0) return;
        ZPackage package = new ZPackage();
        wardrobe.Container.GetInventory().Save(package);
        if (finalCommit)
            ZRoutedRpc.instance.InvokeRoutedRPC(CommitRpc, wardrobe.View.GetZDO().m_uid, _requestToken, package);
        else
            ZRoutedRpc.instance.InvokeRoutedRPC(SyncRpc, wardrobe.View.GetZDO().m_uid, _requestToken, package);
    }

    /// <summary>
    /// Server handler for the final snapshot. Whether or not the snapshot passes, the lease then
    /// ends. On success CanonicalItems already holds the accepted bytes; on failure it still holds
    /// the last accepted or the pre-lease copy, which EndLease writes back.
    /// </summary>
    private static void OnCommit(long sender, ZDOID wardrobeId, long requestToken, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        if (!Leases.TryGetValue(wardrobeId, out Lease lease) || lease.Peer != sender || lease.Token != requestToken)
        {
            SendCommitReply(sender, requestToken, false, "The wardrobe lease is no longer valid.");
            return;
        }
        ZDO zdo = ZDOMan.instance.GetZDO(wardrobeId);
        if (zdo == null || zdo.GetPrefab() != "RP_NPCWardrobe".GetStableHashCode())
        {
            // The ZDO is gone, so the lease is dropped without EndLease because nothing is left to
            // restore.
            Leases.Remove(wardrobeId);
            SendCommitReply(sender, requestToken, false, "The wardrobe no longer exists.");
            return;
        }
        bool committed = TryAcceptSnapshot(sender, zdo, lease, package, out List<ItemDrop.ItemData> items, out byte[] normalized, out string reason);
        if (committed) ApplyClothingToNpc(zdo.GetZDOID("RPNPC_WardrobeNpcZDO"), items);
        EndLease(wardrobeId, zdo, lease);
        SendCommitReply(sender, requestToken, committed, committed ? "NPC wardrobe saved by the server." : reason);
    }

    /// <summary>
    /// Valid interim snapshots replace the stored items and extend the lease. Invalid ones are
    /// dropped without a reply and leave both unchanged.
    /// </summary>
    private static void OnSync(long sender, ZDOID wardrobeId, long requestToken, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        if (!Leases.TryGetValue(wardrobeId, out Lease lease) || lease.Peer != sender || lease.Token != requestToken)
            return;
        ZDO zdo = ZDOMan.instance.GetZDO(wardrobeId);
        TryAcceptSnapshot(sender, zdo, lease, package, out _, out _, out _);
    }

    /// <summary>
    /// Validates a client package by loading it into a scratch 4×2 inventory, never into the live
    /// container. It rejects packages over 131072 bytes, senders no longer on the admin list and
    /// expired leases. It also rejects more than eight items, drop prefabs unknown to ObjectDB,
    /// stacks outside 1 to the max stack size, and positions outside the grid or shared with
    /// another item. On success the re-saved bytes become both the ZDO items and CanonicalItems,
    /// and the lease expiry restarts.
    /// </summary>
    private static bool TryAcceptSnapshot(long sender, ZDO wardrobeZdo, Lease lease, ZPackage package,
                                          out List<ItemDrop.ItemData> items, out byte[] normalizedBytes, out string reason)
    {
        items = null;
        normalizedBytes = null;
        reason = "The wardrobe update was rejected by the server.";
        if (wardrobeZdo == null || lease == null || package == null || package.Size() > 131072 ||
            !IsAuthorizedAdmin(sender) || lease.Expires < ZNet.instance.GetTime().Ticks || ObjectDB.instance == null)
            return false;
        try
        {
            Inventory test = new Inventory("NPC wardrobe", null, 4, 2);
            test.Load(new ZPackage(package.GetArray()));
            items = test.GetAllItems();
            if (items.Count > 8)
            {
                reason = "The wardrobe contains more than eight items.";
                return false;
            }
            HashSet<int> gridSlots = new HashSet<int>();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                GameObject prefab = item == null || item.m_dropPrefab == null ? null : ObjectDB.instance.GetItemPrefab(item.m_dropPrefab.name);
                // Max(1, ...) treats a max stack size below 1 as 1, so a single item still passes.
                if (prefab == null || item.m_shared == null || item.m_stack < 1 ||
                    item.m_stack > Mathf.Max(1, item.m_shared.m_maxStackSize) ||
                    item.m_gridPos.x < 0 || item.m_gridPos.x >= 4 || item.m_gridPos.y < 0 || item.m_gridPos.y >= 2)
                {
                    reason = "The wardrobe contains invalid item data.";
                    return false;
                }
                // Row-major slot number: x=3, y=1 gives 1*4+3 = 7, the last of the eight slots.
                int gridIndex = item.m_gridPos.y * 4 + item.m_gridPos.x;
                if (!gridSlots.Add(gridIndex))
                {
                    reason = "Two wardrobe items occupy the same slot.";
                    return false;
                }
            }
            ZPackage normalized = new ZPackage();
            test.Save(normalized);
            normalizedBytes = normalized.GetArray();
            // The normalized package, not the client's algorithm or byte
            // stream, is the value returned by future ZDO reads.
            lease.CanonicalItems = normalizedBytes == null ? null : (byte[])normalizedBytes.Clone();
            lease.Expires = ZNet.instance.GetTime().Ticks + LeaseTicks;
            wardrobeZdo.Set(ZDOVars.s_items, normalizedBytes);
            reason = "ready";
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from loading or checking rejects the whole snapshot and is logged.
            reason = "Malformed wardrobe data was rejected.";
            RoleplayNPCPlugin.Log.LogWarning("Rejected malformed NPC wardrobe data: " + ex.Message);
            return false;
        }
    }

    private static void SendCommitReply(long sender, long requestToken, bool committed, string reason)
    {
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, CommitReplyRpc, requestToken, committed, reason ?? string.Empty);
    }

    /// <summary>
    /// Client handler, accepted only from the server while a commit is pending for the current
    /// token; it clears all request state.
    /// </summary>
    private static void OnCommitReply(long sender, long requestToken, bool committed, string reason)
    {
        if (!IsServerSender(sender) || !_commitPending || requestToken != _requestToken) return;
        _commitPending = false;
        _requestToken = 0;
        _requestedNpc = ZDOID.None;
        _requestUntil = 0f;
        ShowMessage(committed ? "NPC wardrobe saved." : reason);
    }

    /// <summary>
    /// Server handler. The client knows only its token, so the lease is found by scanning for a
    /// matching peer and token, and only the first match is ended. Unknown tokens are ignored.
    /// </summary>
    private static void OnCancel(long sender, long requestToken)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || requestToken == 0) return;
        ZDOID found = ZDOID.None;
        Lease leaseFound = null;
        foreach (KeyValuePair<ZDOID, Lease> entry in Leases)
        {
            if (entry.Value.Peer == sender && entry.Value.Token == requestToken)
            {
                found = entry.Key;
                leaseFound = entry.Value;
                break;
            }
        }
        if (leaseFound != null)
        {
            ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(found);
            EndLease(found, zdo, leaseFound);
        }
    }

    /// <summary>
    /// Rebuilds the NPC's stored appearance from the given items. The four clothing slots are
    /// cleared, then for each type the first supported item in list order wins: chest items A then
    /// B leave Chest = A. An empty list strips all four slots.
    /// </summary>
    private static void ApplyClothingToNpc(ZDOID npcId, List<ItemDrop.ItemData> items)
    {
        ZDO npcZdo = ZDOMan.instance.GetZDO(npcId);
        if (npcZdo == null || npcZdo.GetPrefab() != "RP_HumanNPC".GetStableHashCode()) return;
        NpcAppearance appearance = NpcAppearance.Deserialize(npcZdo.GetString(NpcPersistence.Appearance, ""));
        appearance.Chest = "";
        appearance.Legs = "";
        appearance.Helmet = "";
        appearance.Cape = "";
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[i];
            if (!IsSupportedClothing(item)) continue;
            string prefab = item.m_dropPrefab.name;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest:
                    if (string.IsNullOrEmpty(appearance.Chest)) appearance.Chest = prefab;
                    break;
                case ItemDrop.ItemData.ItemType.Legs:
                    if (string.IsNullOrEmpty(appearance.Legs)) appearance.Legs = prefab;
                    break;
                case ItemDrop.ItemData.ItemType.Helmet:
                    if (string.IsNullOrEmpty(appearance.Helmet)) appearance.Helmet = prefab;
                    break;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    if (string.IsNullOrEmpty(appearance.Cape)) appearance.Cape = prefab;
                    break;
            }
        }
        string serialized = appearance.Serialize();
        npcZdo.Set(NpcPersistence.Appearance, serialized);
        long owner = npcZdo.GetOwner();
        RoleplayNpc liveNpc = RoleplayNpc.FindByZdoId(npcId);
        // If nobody else who is connected owns the NPC, this machine takes ownership and applies
        // the look itself; otherwise the current owner is asked to apply it through the RPC.
        if (owner == 0L || owner == ZNet.GetUID() || ZNet.instance.GetPeer(owner) == null)
        {
            npcZdo.SetOwner(ZNet.GetUID());
            // Apply on the object currently simulated by this machine, not just
            // an unloaded ZDO shell.
            if (liveNpc != null)
                liveNpc.SetAppearance(appearance);
            else
                npcZdo.Set(NpcPersistence.Appearance, serialized);
        }
        else
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, ApplyAppearanceRpc, npcId, serialized);
        }
    }

    /// <summary>
    /// Owner-side handler, accepted only from the server and only when this machine owns the live
    /// NPC; otherwise the server's ZDO string is left as the only change.
    /// </summary>
    private static void OnApplyAppearance(long sender, ZDOID npcId, string serialized)
    {
        if (!IsServerSender(sender) || string.IsNullOrEmpty(serialized)) return;
        RoleplayNpc npc = RoleplayNpc.FindByZdoId(npcId);
        if (npc == null || npc.View == null || !npc.View.IsValid() || !npc.View.IsOwner()) return;
        npc.SetAppearance(NpcAppearance.Deserialize(serialized));
    }

    /// <summary>
    /// Every lease end goes through here. The server takes ZDO ownership back, writes the stored
    /// items back, rebuilds the NPC's appearance from them and removes the lease. With no stored
    /// bytes, the items array is removed and all clothing is cleared.
    /// </summary>
    private static void EndLease(ZDOID wardrobeId, ZDO wardrobeZdo, Lease lease)
    {
        if (wardrobeZdo != null)
        {
            wardrobeZdo.SetOwner(ZNet.GetUID());
            // A lease may end before any valid snapshot arrives (timeout or
            // disconnect). Restore the canonical contents and their clothing.
            if (lease != null && lease.CanonicalItems != null)
            {
                wardrobeZdo.Set(ZDOVars.s_items, lease.CanonicalItems);
                ApplyCanonicalClothing(wardrobeZdo, lease.CanonicalItems);
            }
            else
            {
                wardrobeZdo.RemoveByteArray(ZDOVars.s_items);
                ApplyClothingToNpc(wardrobeZdo.GetZDOID("RPNPC_WardrobeNpcZDO"), new List<ItemDrop.ItemData>());
            }
        }
        Leases.Remove(wardrobeId);
    }

    /// <summary>
    /// Loads the stored bytes into a scratch inventory to get item objects for ApplyClothingToNpc;
    /// a load failure is logged and leaves the appearance unchanged.
    /// </summary>
    private static void ApplyCanonicalClothing(ZDO wardrobeZdo, byte[] data)
    {
        if (wardrobeZdo == null || data == null) return;
        try
        {
            Inventory original = new Inventory("NPC wardrobe", null, 4, 2);
            original.Load(new ZPackage(data));
            ApplyClothingToNpc(wardrobeZdo.GetZDOID("RPNPC_WardrobeNpcZDO"), original.GetAllItems());
        }
        catch (Exception ex)
        {
            RoleplayNPCPlugin.Log.LogWarning("Could not apply canonical NPC wardrobe: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs on the server at most once every 5 seconds of unscaled time. Expired ids are collected
    /// first and ended after the loop, because EndLease removes entries from Leases, which cannot
    /// change while it is enumerated.
    /// </summary>
    private static void SweepExpiredLeases()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || Time.unscaledTime < _nextLeaseSweep)
            return;
        _nextLeaseSweep = Time.unscaledTime + 5f;
        long now = ZNet.instance.GetTime().Ticks;
        List<ZDOID> expired = new List<ZDOID>();
        foreach (KeyValuePair<ZDOID, Lease> entry in Leases)
        {
            if (entry.Value.Expires <= now || !IsPeerConnected(entry.Value.Peer))
                expired.Add(entry.Key);
        }
        for (int i = 0; i < expired.Count; i++)
            if (Leases.TryGetValue(expired[i], out Lease lease))
                EndLease(expired[i], ZDOMan.instance.GetZDO(expired[i]), lease);
    }

    private static bool IsPeerConnected(long peerId)
    {
        // The host's own id counts as connected even though it has no peer entry.
        return peerId == ZNet.GetUID() || (ZNet.instance != null && ZNet.instance.GetPeer(peerId) != null);
    }

    internal static bool IsAuthorizedAdmin(long sender)
    {
        // The host itself counts as admin; other peers pass only if their socket's host name is on
        // ZNet's admin list.
        if (sender == ZNet.GetUID()) return true;
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        return peer != null && peer.m_rpc != null && peer.m_rpc.GetSocket() != null &&
               ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName());
    }

    /// <summary>
    /// On the server only messages from itself count; on a client the sender must be a peer flagged
    /// as the server.
    /// </summary>
    internal static bool IsServerSender(long sender)
    {
        if (ZNet.instance == null) return false;
        if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        return peer != null && peer.m_server;
    }

    /// <summary>
    /// Measures from the sender's character ZDO; returns false if the peer or its character ZDO is
    /// not known on this machine.
    /// </summary>
    private static bool IsPlayerNear(long sender, Vector3 position, float distance)
    {
        ZDOID characterId;
        if (sender == ZNet.GetUID()) characterId = ZNet.instance.LocalPlayerCharacterID;
        else
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            characterId = peer.m_characterID;
        }
        ZDO zdo = ZDOMan.instance.GetZDO(characterId);
        return zdo != null && Vector3.Distance(zdo.GetPosition(), position) <= distance;
    }

    /// <summary>
    /// Tells the server to end the lease for the current token, then clears all client request and
    /// commit state; _pendingWardrobe and _openWardrobe are left to the callers.
    /// </summary>
    private static void CancelPendingRequest()
    {
        if (_requestToken != 0 && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(CancelRpc, _requestToken);
        _requestToken = 0;
        _requestedNpc = ZDOID.None;
        _requestUntil = 0f;
        _commitPending = false;
        _commitUntil = 0f;
    }
    /// <summary>
    /// Takes the first 8 bytes of a new GUID and draws again on zero, since zero means no request.
    /// </summary>
    private static long NewRequestToken()
    {
        long token;
        do { token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0); } while (token == 0);
        return token;
    }
    private static void Deny(long sender, long requestToken, string reason) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, OpenDeniedRpc, requestToken, reason);
    /// <summary>
    /// Shows the text in the centre of the screen when a HUD exists and also writes it to the
    /// plugin log.
    /// </summary>
    private static void ShowMessage(string message)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
        if (RoleplayNPCPlugin.Log != null) RoleplayNPCPlugin.Log.LogInfo(message);
    }
}
