/*
 * Coordinates resident seat reservations across peers by storing a lease per chair slot in the
 * chair object's ZDO. A lease holds the resident id, requesting peer, token and expiry, and only
 * the chair's owner writes it. RequestReservation records a pending request under a fresh token
 * and routes a reserve RPC to that owner. HandleReserve checks the resident, occupancy and
 * overlapping leases, writes the lease and replies with the token and result. HandleReply matches
 * the reply to the pending request, caches a local grant and notifies the AI. Register must bind
 * the handlers to the current routed-RPC instance first, and Release and Forget end a lease.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs;

internal static class NpcSeatingProtocol
{
    /// <summary>
    /// Every peer registers and invokes these exact names, so changing one breaks the exchange
    /// between peers.
    /// </summary>
    private const string ReserveRpc = "RPNPC_SeatReserve";
    private const string ReleaseRpc = "RPNPC_SeatRelease";
    private const string ReplyRpc = "RPNPC_SeatReply";
    /// <summary>
    /// Seven minutes of network ticks. This is used both for the expiry written to the ZDO and for
    /// the locally cached grant.
    /// </summary>
    private const long LeaseDurationTicks = 7 * TimeSpan.TicksPerMinute;
    /// <summary>
    /// Tracks which routed-RPC instance holds the handlers, so Register does nothing on repeat
    /// calls and binds again only when a new instance appears.
    /// </summary>
    private static ZRoutedRpc _registeredInstance;

    internal static void Register()
    {
        if (ZRoutedRpc.instance == null || _registeredInstance == ZRoutedRpc.instance)
        {
            return;
        }

        // Tokens tracked under the previous instance are discarded when the handlers move to a new
        // one.
        Pending.Clear();
        Granted.Clear();
        _registeredInstance = ZRoutedRpc.instance;
        _registeredInstance.Register<ZPackage>(ReserveRpc, HandleReserve);
        _registeredInstance.Register<ZPackage>(ReleaseRpc, HandleRelease);
        _registeredInstance.Register<ZPackage>(ReplyRpc, HandleReply);
    }

    /// <summary>
    /// Returns the issued token, or 0 when nothing was sent. The grant or denial arrives later
    /// through OnSeatReservationReply, matched by this token.
    /// </summary>
    internal static long RequestReservation(Chair chair, RoleplayNpcAI npc, string npcId)
    {
        Register();
        if (npc == null || string.IsNullOrEmpty(npcId) ||
            !TryGetChairView(chair, out ZNetView view, out ZDO zdo) || ZRoutedRpc.instance == null)
        {
            return 0;
        }

        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            // The server runs the same checks locally first, so a refused seat returns 0 without
            // sending any RPC.
            if (!CanReserveOnServer(chair, view, zdo, npcId))
            {
                return 0;
            }
            // The server takes ownership of the chair before routing the request.
            zdo.SetOwner(ZNet.GetUID());
        }

        // With no owner there is no peer to route the request to.
        if (zdo.GetOwner() == 0)
        {
            return 0;
        }

        long token = NewToken();
        string slot = GetSlotId(chair, view);
        // ExpectedOwner is stored so that HandleReply can ignore replies from any other peer.
        Pending[token] = new PendingRequest
        {
            Npc = npc,
            ExpectedOwner = zdo.GetOwner(),
            ChairId = zdo.m_uid,
            SlotId = slot,
            NpcId = npcId
        };
        var package = new ZPackage();
        package.Write(zdo.m_uid);
        package.Write(slot);
        package.Write(token);
        package.Write(npcId);
        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), ReserveRpc, package);
        return token;
    }

    /// <summary>
    /// Passes the server's own UID as the sender, so the resident must be owned by the server
    /// itself. The slot is also accepted when this same resident already holds it or the existing
    /// lease has expired.
    /// </summary>
    private static bool CanReserveOnServer(Chair chair, ZNetView view, ZDO zdo, string npcId)
    {
        if (!ValidateNpc(chair, ZNet.GetUID(), npcId) || !IsUsable(chair) ||
            chair.IsInUse() || NpcBarberSeats.IsOccupied(chair) ||
            NpcSeatOccupancy.IsOccupied(chair, npcId) || HasNearbySeatLease(chair, view, zdo, npcId))
        {
            return false;
        }

        string slot = GetSlotId(chair, view);
        string current = zdo.GetString(LeaseKey("Npc", slot));
        // For example, a lease for another resident whose expiry is at or before now counts as
        // free.
        return string.IsNullOrEmpty(current) || current == npcId ||
               zdo.GetLong(LeaseKey("Expiry", slot)) <= NetworkTicks();
    }

    internal static void Release(Chair chair, long token, string npcId)
    {
        // The local token tracking is dropped before any check, so it goes away even when no
        // release can be sent.
        Forget(token);
        Register();
        if (token == 0 || string.IsNullOrEmpty(npcId) ||
            !TryGetChairView(chair, out ZNetView view, out ZDO zdo) || ZRoutedRpc.instance == null)
        {
            return;
        }

        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            string slot = GetSlotId(chair, view);
            // The server clears the lease only when the resident, the server's own UID and the
            // token all match.
            if (zdo.GetString(LeaseKey("Npc", slot)) == npcId &&
                zdo.GetLong(LeaseKey("Peer", slot)) == ZNet.GetUID() &&
                zdo.GetLong(LeaseKey("Token", slot)) == token)
            {
                // The server claims the chair record before clearing it, matching the ownership
                // step in RequestReservation.
                zdo.SetOwner(ZNet.GetUID());
                ClearLease(zdo, slot);
            }
            return;
        }

        // A client with no chair owner to route to sends nothing and keeps no record.
        if (zdo.GetOwner() == 0)
        {
            return;
        }
        var package = new ZPackage();
        package.Write(zdo.m_uid);
        package.Write(GetSlotId(chair, view));
        package.Write(token);
        package.Write(npcId);
        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), ReleaseRpc, package);
    }

    /// <summary>
    /// Touches only local bookkeeping and never the ZDO; token 0 stands for no reservation.
    /// </summary>
    internal static void Forget(long token)
    {
        if (token != 0)
        {
            Pending.Remove(token);
            Granted.Remove(token);
        }
    }

    /// <summary>
    /// A matching, unexpired entry in the local grant cache is checked first. Otherwise the lease
    /// fields on the chair's ZDO decide.
    /// </summary>
    internal static bool HasValidLease(Chair chair, long token, string npcId)
    {
        if (token == 0 || string.IsNullOrEmpty(npcId) ||
            !TryGetChairView(chair, out ZNetView view, out ZDO zdo))
        {
            return false;
        }

        long now = NetworkTicks();
        string slot = GetSlotId(chair, view);
        if (Granted.TryGetValue(token, out GrantedLease local) && local.Expiry > now &&
            local.ChairId == zdo.m_uid && local.SlotId == slot && local.NpcId == npcId)
        {
            return true;
        }
        // The ZDO path requires the same resident, the same token and an expiry still in the
        // future.
        return zdo.GetString(LeaseKey("Npc", slot)) == npcId &&
               zdo.GetLong(LeaseKey("Token", slot)) == token &&
               zdo.GetLong(LeaseKey("Expiry", slot)) > now;
    }

    /// <summary>
    /// Reads the token stored on the ZDO and validates it for this resident, so the caller needs no
    /// token of its own.
    /// </summary>
    internal static bool HasDinerLease(Chair chair, string npcId)
    {
        if (!TryGetChairView(chair, out ZNetView view, out ZDO zdo))
        {
            return false;
        }
        string slot = GetSlotId(chair, view);
        return HasValidLease(chair, zdo.GetLong(LeaseKey("Token", slot)), npcId);
    }

    /// <summary>
    /// Chairs on ships, inactive chairs and chairs without a valid networked record are never
    /// usable.
    /// </summary>
    internal static bool IsUsable(Chair chair)
    {
        return chair != null && chair.m_attachPoint != null &&
               !chair.m_inShip && chair.gameObject.activeInHierarchy &&
               TryGetChairView(chair, out ZNetView _, out ZDO _);
    }

    /// <summary>
    /// A read-only check that any peer can make. Unlike CanReserveOnServer, it does not validate a
    /// resident or its territory.
    /// </summary>
    internal static bool IsAvailable(Chair chair)
    {
        if (!TryGetChairView(chair, out ZNetView view, out ZDO zdo) ||
            chair.IsInUse() || NpcBarberSeats.IsOccupied(chair) ||
            NpcSeatOccupancy.IsOccupied(chair, string.Empty) ||
            HasNearbySeatLease(chair, view, zdo, string.Empty))
        {
            return false;
        }
        string slot = GetSlotId(chair, view);
        string npc = zdo.GetString(LeaseKey("Npc", slot));
        // The slot counts as free when no resident is recorded or the recorded lease has expired.
        return string.IsNullOrEmpty(npc) || zdo.GetLong(LeaseKey("Expiry", slot)) <= NetworkTicks();
    }

    internal static Vector3 GetAttachPosition(Chair chair)
    {
        // Missing chairs yield Vector3.zero rather than throwing.
        return chair == null || chair.m_attachPoint == null ? Vector3.zero : chair.m_attachPoint.position;
    }

    internal static Vector3 GetDetachPosition(Chair chair)
    {
        return chair == null || chair.m_attachPoint == null
            ? Vector3.zero
            : chair.m_attachPoint.TransformPoint(chair.m_detachOffset);
    }

    /// <summary>
    /// Runs on the peer that receives the routed reserve request. A reply is sent whether or not
    /// the seat is granted, so the requester's pending entry is always settled when the reply
    /// arrives.
    /// </summary>
    private static void HandleReserve(long sender, ZPackage package)
    {
        if (!TryRead(package, out ZDOID chairId, out string slotId, out long token, out string npcId))
        {
            return;
        }
        bool granted = false;
        // The denial reason is refined as each check passes. It is used only for the debug log.
        string denialReason = "chair or slot is not loaded";

        bool resolved = TryResolveChair(chairId, slotId, out Chair chair, out ZNetView view, out ZDO zdo);
        if (resolved)
        {
            // The reason records whether resolution failed on ownership or on the resident and
            // territory check.
            denialReason = !view.IsOwner()
                ? "chair ownership changed"
                : "resident identity/authority/autonomy or seat territory rejected";
        }

        if (resolved && view.IsOwner() && ValidateNpc(chair, sender, npcId))
        {
            long now = NetworkTicks();
            int npcKey = LeaseKey("Npc", slotId);
            int peerKey = LeaseKey("Peer", slotId);
            int tokenKey = LeaseKey("Token", slotId);
            int expiryKey = LeaseKey("Expiry", slotId);
            string current = zdo.GetString(npcKey);
            // The same resident may renew its lease. In that case the token, peer and expiry are
            // overwritten, e.g. a lease ending in 100 ticks becomes one ending at now plus seven
            // minutes.
            bool leaseFree = string.IsNullOrEmpty(current) || zdo.GetLong(expiryKey) <= now;
            bool sameResident = current == npcId;
            bool playerOccupies = chair.IsInUse() || NpcBarberSeats.IsOccupied(chair);
            bool residentOccupies = NpcSeatOccupancy.IsOccupied(chair, npcId);
            bool overlappingLease = HasNearbySeatLease(chair, view, zdo, npcId);
            // Denial reasons are checked in priority order: another resident's lease, then a
            // player, then resident occupancy, then an overlapping lease.
            denialReason = !leaseFree && !sameResident ? "slot leased to another resident"
                : playerOccupies ? "player occupies seat"
                : residentOccupies ? "another resident occupies or approaches seat"
                : overlappingLease ? "overlapping seat lease"
                : "none";
            if ((leaseFree || sameResident) && !playerOccupies && !residentOccupies && !overlappingLease)
            {
                zdo.Set(npcKey, npcId);
                zdo.Set(peerKey, sender);
                zdo.Set(tokenKey, token);
                zdo.Set(expiryKey, now + LeaseDurationTicks);
                granted = true;
            }
        }

        if (!granted)
        {
            RoleplayNPCPlugin.DebugLog("[Seat reservation] resident=" + npcId + "; chair=" + chairId +
                "; slot=" + slotId + "; requester=" + sender + "; denied: " + denialReason +
                "; receiver=" + ZNet.GetUID() + "; currentChairOwner=" +
                (zdo == null ? 0 : zdo.GetOwner()));
        }

        // The reply carries only the token issued by the requester and the result.
        var reply = new ZPackage();
        reply.Write(token);
        reply.Write(granted);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, reply);
    }

    /// <summary>
    /// Scans every chair under the same view, including inactive ones, and skips chairs that belong
    /// to a nested view. The chair itself always overlaps its own position, so its own slot leased
    /// to someone else also counts.
    /// </summary>
    private static bool HasNearbySeatLease(Chair chair, ZNetView view, ZDO zdo, string requester)
    {
        long now = NetworkTicks();
        // Block the slot if another resident holds a live lease on an
        // overlapping seat of the same object.
        foreach (Chair candidate in view.GetComponentsInChildren<Chair>(true))
        {
            if (candidate == null || candidate.m_attachPoint == null ||
                candidate.GetComponentInParent<ZNetView>() != view ||
                !NpcSeatOccupancy.Overlaps(GetAttachPosition(chair), GetAttachPosition(candidate)))
            {
                continue;
            }
            string otherSlot = GetSlotId(candidate, view);
            string other = zdo.GetString(LeaseKey("Npc", otherSlot));
            if (!string.IsNullOrEmpty(other) && other != requester &&
                zdo.GetLong(LeaseKey("Expiry", otherSlot)) > now)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Clears the lease only when the sender's resident, peer and token all match the stored lease,
    /// so a stale or foreign release changes nothing. No reply is sent.
    /// </summary>
    private static void HandleRelease(long sender, ZPackage package)
    {
        if (!TryRead(package, out ZDOID chairId, out string slotId, out long token, out string npcId) ||
            !TryResolveChair(chairId, slotId, out Chair _, out ZNetView view, out ZDO zdo) ||
            !view.IsOwner() ||
            zdo.GetString(LeaseKey("Npc", slotId)) != npcId ||
            zdo.GetLong(LeaseKey("Peer", slotId)) != sender ||
            zdo.GetLong(LeaseKey("Token", slotId)) != token)
        {
            return;
        }
        ClearLease(zdo, slotId);
    }

    private static void HandleReply(long sender, ZPackage package)
    {
        try
        {
            long token = package.ReadLong();
            bool granted = package.ReadBool();
            // A reply for a forgotten or unknown token, or one from an unexpected peer, is
            // dropped.
            if (!Pending.TryGetValue(token, out PendingRequest request) || sender != request.ExpectedOwner)
            {
                return;
            }
            Pending.Remove(token);
            // The expected owner and the token authenticate the reply.
            if (granted)
            {
                // The local expiry is counted from when the reply arrives, so it can differ
                // slightly from the expiry stored on the ZDO.
                Granted[token] = new GrantedLease
                {
                    ChairId = request.ChairId,
                    SlotId = request.SlotId,
                    NpcId = request.NpcId,
                    Expiry = NetworkTicks() + LeaseDurationTicks
                };
            }
            if (request.Npc != null)
            {
                request.Npc.OnSeatReservationReply(token, granted);
            }
        }
        catch (Exception exception)
        {
            RoleplayNPCPlugin.DebugLog("[NpcSeatingProtocol] Rejected malformed reply: " + exception.Message);
        }
    }

    /// <summary>
    /// The sender must own the resident's ZDO, and the resident must have autonomy enabled. The
    /// first resident that passes these checks decides through its territory check; with no such
    /// resident the result is false.
    /// </summary>
    private static bool ValidateNpc(Chair chair, long sender, string npcId)
    {
        foreach (RoleplayNpc resident in RoleplayNpc.GetLoadedSnapshot())
        {
            if (resident == null || resident.UniqueId != npcId || resident.View == null ||
                !resident.View.IsValid() || resident.View.GetZDO() == null ||
                resident.View.GetZDO().GetOwner() != sender || !resident.AutonomousEnabled)
            {
                continue;
            }
            return NpcWorkTerritory.CanReserveSeat(resident, chair);
        }
        return false;
    }

    /// <summary>
    /// A chair matches only when its own view's ZDO id and its computed slot id both equal the
    /// requested ones.
    /// </summary>
    private static bool TryResolveChair(ZDOID id, string slotId, out Chair chair, out ZNetView view, out ZDO zdo)
    {
        chair = null;
        view = null;
        zdo = null;
        if (ZNetScene.instance == null)
        {
            return false;
        }
        GameObject root = ZNetScene.instance.FindInstance(id);
        if (root == null)
        {
            return false;
        }
        // This runs before slot ids are compared, because GetSlotId consults NpcBarberSeats.
        NpcBarberSeats.Register(root);
        foreach (Chair candidate in root.GetComponentsInChildren<Chair>(true))
        {
            if (!TryGetChairView(candidate, out ZNetView candidateView, out ZDO candidateZdo) ||
                candidateZdo.m_uid != id || GetSlotId(candidate, candidateView) != slotId)
            {
                continue;
            }
            chair = candidate;
            view = candidateView;
            zdo = candidateZdo;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the nearest parent view and succeeds only when that view is valid and has a ZDO.
    /// </summary>
    private static bool TryGetChairView(Chair chair, out ZNetView view, out ZDO zdo)
    {
        view = null;
        zdo = null;
        if (chair == null || chair.m_attachPoint == null)
        {
            return false;
        }
        view = chair.GetComponentInParent<ZNetView>();
        zdo = view == null || !view.IsValid() ? null : view.GetZDO();
        return zdo != null;
    }

    /// <summary>
    /// Reads fields in the order RequestReservation and Release write them. A zero token or an
    /// empty id is rejected, and a read failure is logged and rejected.
    /// </summary>
    private static bool TryRead(
        ZPackage package,
        out ZDOID chairId,
        out string slotId,
        out long token,
        out string npcId)
    {
        chairId = ZDOID.None;
        slotId = string.Empty;
        token = 0L;
        npcId = string.Empty;
        try
        {
            chairId = package.ReadZDOID();
            slotId = package.ReadString();
            token = package.ReadLong();
            npcId = package.ReadString();
            return !chairId.IsNone() && !string.IsNullOrEmpty(slotId) && token != 0 &&
                   !string.IsNullOrEmpty(npcId);
        }
        catch (Exception exception)
        {
            RoleplayNPCPlugin.DebugLog("[NpcSeatingProtocol] Rejected malformed request: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes empty and zero values instead of removing the keys. Readers treat an empty resident
    /// id or a past expiry as a free slot.
    /// </summary>
    private static void ClearLease(ZDO zdo, string slotId)
    {
        zdo.Set(LeaseKey("Npc", slotId), string.Empty);
        zdo.Set(LeaseKey("Peer", slotId), 0L);
        zdo.Set(LeaseKey("Token", slotId), 0L);
        zdo.Set(LeaseKey("Expiry", slotId), 0L);
    }

    private static int LeaseKey(string field, string slotId)
    {
        // One key per field and slot, e.g. field Npc with slot 3/1/#0 hashes the text
        // RPNPC_SeatLeaseNpc:3/1/#0.
        return ("RPNPC_SeatLease" + field + ":" + slotId).GetStableHashCode();
    }

    /// <summary>
    /// Builds an id from the chair's position in the hierarchy, so peers with the same hierarchy
    /// compute the same id.
    /// </summary>
    private static string GetSlotId(Chair chair, ZNetView view)
    {
        if (chair == null || view == null)
        {
            return string.Empty;
        }
        // Barber seats get a fixed slot identity.
        if (NpcBarberSeats.IsSeat(chair))
        {
            return "barber";
        }
        Transform root = view.transform;
        Transform current = chair.transform;
        string path = string.Empty;
        // Sibling indices are prepended while climbing to the view root. A chair at index 1 under
        // a child at index 3 gives 3/1/, and a chair on the root itself gives an empty path.
        while (current != null && current != root)
        {
            path = current.GetSiblingIndex() + "/" + path;
            current = current.parent;
        }
        // The component index separates several Chair components on one object, e.g. 3/1/#0 and
        // 3/1/#1; it stays 0 if no match is found.
        Chair[] chairsOnObject = chair.GetComponents<Chair>();
        int componentIndex = 0;
        for (int index = 0; index < chairsOnObject.Length; index++)
        {
            if (chairsOnObject[index] == chair)
            {
                componentIndex = index;
                break;
            }
        }
        return path + "#" + componentIndex;
    }

    private static long NetworkTicks()
    {
        // Uses game network time when ZNet exists, and otherwise the UTC wall clock.
        return ZNet.instance == null ? DateTime.UtcNow.Ticks : ZNet.instance.GetTime().Ticks;
    }

    private static long NewToken()
    {
        long token;
        do
        {
            // Takes the first eight bytes of a new GUID. Zero is skipped because it means no
            // token, and collisions are checked against Pending only.
            token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
        } while (token == 0 || Pending.ContainsKey(token));
        return token;
    }

    private sealed class PendingRequest
    {
        internal RoleplayNpcAI Npc;
        internal long ExpectedOwner;
        internal ZDOID ChairId;
        internal string SlotId;
        internal string NpcId;
    }

    private sealed class GrantedLease
    {
        internal ZDOID ChairId;
        internal string SlotId;
        internal string NpcId;
        internal long Expiry;
    }

    /// <summary>
    /// Static maps keyed by token and shared by every call. Register clears them both when it binds
    /// to a new instance.
    /// </summary>
    private static readonly Dictionary<long, PendingRequest> Pending =
        new Dictionary<long, PendingRequest>();

    private static readonly Dictionary<long, GrantedLease> Granted =
        new Dictionary<long, GrantedLease>();
}
