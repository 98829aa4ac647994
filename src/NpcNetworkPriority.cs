/*
 * On the server, switches the ZDO of each owned human NPC object to the prioritized type.
 */
using System;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcNetworkPriority
    {
        internal static void Maintain(ZNetView view)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo == null || zdo.GetPrefab() != "RP_HumanNPC".GetStableHashCode()) return;
            // SetType is called only when the type differs, so repeated calls change nothing once
            // it is set.
            if (zdo.Type != ZDO.ObjectType.Prioritized) zdo.SetType(ZDO.ObjectType.Prioritized);
        }
    }
}
