/*
 * Lets the server take ZDO ownership of a public, idle, stationary container piece so it can serve
 * as a fuel store. TryAcquire claims an unowned ZDO directly. Otherwise it sends a routed request
 * to the current owner, throttled per container and capped at 128 pending entries. HandleAcquire
 * on the owner accepts only requests from the server, pushes the ZDO to it and hands ownership
 * over. Register ties the handler to the current routed RPC instance before any request is sent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>Serialize non-owner fuel store requests through a bounded routed exchange.</summary>
    internal static class NpcFuelStoreAccess
    {
        private const string AcquireRpc = "RPNPC_FuelStoreAcquire";
        private static readonly Dictionary<ZDOID, float> Requests = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Remembers which RPC instance holds the handler; a new instance triggers re-registration
        /// and clears the throttle table.
        /// </summary>
        private static ZRoutedRpc _registered;
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _registered == ZRoutedRpc.instance) return;
            Requests.Clear();
            _registered = ZRoutedRpc.instance;
            _registered.Register<ZDOID>(AcquireRpc, HandleAcquire);
        }

        internal static bool IsEligible(Container store)
        {
            ZNetView view = store == null ? null : store.GetComponentInParent<ZNetView>();
            // Rejects private, in-use, non-piece or unplaced containers, anything on ships,
            // rigidbodies, wardrobes or tombstones, and stores in protected positions.
            return store != null && store.gameObject.activeInHierarchy && view != null && view.IsValid()
                && !view.GetZDO().m_uid.IsNone() && store.m_privacy == Container.PrivacySetting.Public && !store.IsInUse()
                && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0 && store.GetComponent<Piece>() != null
                && store.GetComponentInParent<Ship>() == null && store.GetComponentInParent<Rigidbody>() == null
                && store.GetComponentInParent<NpcWardrobe>() == null && store.GetComponentInParent<TombStone>() == null
                && !NpcFuelSupply.IsProtected(store.transform.position);
        }

        internal static bool TryAcquire(Container store)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsEligible(store)) return false;
            ZNetView view = store.GetComponentInParent<ZNetView>();
            // Already owning the ZDO means success without any RPC.
            if (view.IsOwner()) return true;
            ZDO zdo = view.GetZDO();
            if (zdo.GetOwner() == 0L)
            {
                zdo.SetOwner(ZNet.GetUID());
                // Fails if the claim did not take effect or the store stopped being eligible.
                return view.IsOwner() && IsEligible(store);
            }
            Register();
            if (ZRoutedRpc.instance == null || ZNet.instance.GetPeer(zdo.GetOwner()) == null) return false;
            float retry;
            // Each container gets one request per 2-second window.
            if (Requests.TryGetValue(zdo.m_uid, out retry) && Time.time < retry) return false;
            // When the table is full, expired entries are purged; if it is still full, the request
            // is refused.
            if (Requests.Count >= 128)
            {
                List<ZDOID> expired = new List<ZDOID>();
                foreach (KeyValuePair<ZDOID, float> item in Requests) if (Time.time >= item.Value) expired.Add(item.Key);
                foreach (ZDOID id in expired) Requests.Remove(id);
                if (Requests.Count >= 128) return false;
            }
            Requests[zdo.m_uid] = Time.time + 2f;
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), AcquireRpc, zdo.m_uid);
            // Ownership only arrives after the owner handles the RPC, so this check may fail now
            // and succeed on a later call once the window has passed.
            return view.IsOwner() && IsEligible(store);
        }

        private static void HandleAcquire(long sender, ZDOID id)
        {
            if (ZNet.instance == null || ZNetScene.instance == null || ZDOMan.instance == null || id.IsNone()) return;
            ZNetPeer server = ZNet.instance.IsServer() ? null : ZNet.instance.GetServerPeer();
            long serverUid = ZNet.instance.IsServer() ? ZNet.GetUID() : server == null ? 0L : server.m_uid;
            // On a client the sender must be the server peer; on the server it must be this
            // process itself.
            if (serverUid == 0L || sender != serverUid) return;
            GameObject instance = ZNetScene.instance.FindInstance(id); if (instance == null) return;
            Container target = null;
            foreach (Container candidate in instance.GetComponentsInChildren<Container>(true))
            {
                ZNetView owner = candidate.GetComponentInParent<ZNetView>();
                if (owner == null || !owner.IsValid() || owner.GetZDO().m_uid != id) continue;
                // More than one container bound to the same ZDO is ambiguous, so the request is
                // ignored.
                if (target != null) return;
                target = candidate;
            }
            if (!IsEligible(target)) return;
            ZNetView view = target.GetComponentInParent<ZNetView>();
            if (!view.IsOwner()) return;
            // The current ZDO state goes to the server first; ownership and eligibility are then
            // re-checked right before the hand-off.
            ZDOMan.instance.ForceSendZDO(sender, id);
            if (view.IsOwner() && IsEligible(target)) view.GetZDO().SetOwner(sender);
        }
    }
}
