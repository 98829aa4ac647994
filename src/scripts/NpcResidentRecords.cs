/*
 * Gives the server a view of every networked object, and lets an admin remove a resident that is
 * not currently loaded. All reads the object manager's private dictionary through reflection and
 * copies the values, throwing if this is not the server or the field is missing. TryRemoveUnloaded
 * returns false when the id is not a GUID or the resident is loaded, and true with a message
 * otherwise. Before it destroys anything, it checks for a unique match, pending trade or payment
 * records, consistent wardrobe ownership, and retirement of the archive, so a refusal leaves every
 * record untouched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcResidentRecords
    {
        /// <summary>
        /// The result is null if the field name does not exist; All checks for this.
        /// </summary>
        private static readonly FieldInfo ObjectsField =
            AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        private static List<ZDO> All ()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ObjectsField == null)
                throw new InvalidOperationException(
                    "Server resident records are unavailable.");
            var objects = ObjectsField.GetValue(ZDOMan.instance)
                as Dictionary<ZDOID, ZDO>;
            if (objects == null)
                throw new InvalidOperationException("Server resident index is unavailable.");
            // The values are copied, so callers can destroy objects while iterating without
            // changing the dictionary.
            return new List<ZDO>(objects.Values);
        }

        internal static List<ZDO> Residents ()
        {
            var records = new List<ZDO>();
            foreach (ZDO zdo in All())
                if (zdo != null && zdo.GetPrefab() ==
                    StringExtensionMethods.GetStableHashCode("RP_HumanNPC")) records.Add(zdo);
            return records;
        }

        internal static bool TryRemoveUnloaded (string id, out string message)
        {
            message = "";
            Guid parsed;
            // The "N" format accepts exactly 32 hex digits with no hyphens. Anything else returns
            // false and is not handled here.
            if (id == null || !Guid.TryParseExact(id, "N", out parsed)) return false;
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || !NpcWardrobeRpc.IsAuthorizedAdmin(NpcAdminProtocol.RequesterPeer))
            {
                message = "Only a server administrator can remove resident records.";
                // Returning true with a message means the request was handled, including refusals.
                return true;
            }
            try
            {
                List<ZDO> all = All();
                ZDO resident = null;
                foreach (ZDO candidate in all)
                {
                    if (candidate == null || candidate.GetPrefab() !=
                        StringExtensionMethods.GetStableHashCode("RP_HumanNPC"))
                        continue;
                    // Ids match case-insensitively, and a second match refuses the removal.
                    if (!string.Equals(candidate.GetString(NpcPersistence.UniqueId, ""), id,
                        StringComparison.OrdinalIgnoreCase)) continue;
                    if (resident != null)
                    {
                        message = "Conflicting server resident IDs; no records were removed.";
                        return true;
                    }
                    resident = candidate;
                }
                if (resident == null)
                {
                    message = "No server resident record with id:" + id + " exists. " +
                        "Reconnect to refresh stale client objects.";
                    return true;
                }
                // A loaded resident returns false and is left to the loaded-resident path.
                if (RoleplayNpc.FindByZdoId(resident.m_uid) != null) return false;
                // The stored spelling replaces the requested one, so the later exact comparisons
                // against beds and wardrobes match what is stored.
                id = resident.GetString(NpcPersistence.UniqueId, "");
                if (NpcStockRequests.HasUnfulfilledRecord(resident) ||
                    NpcStockRequestProtocol.HasUnsettledQuoteRecord(resident) ||
                    NpcProfessionProtocol.HasReservedStockRecord(resident) ||
                    !NpcSkaldProtocol.CanRemoveUnloadedRecord(resident))
                {
                    message = "Removal refused: a shop, paid request or payment record needs " +
                        "settlement/review.";
                    return true;
                }

                var wardrobesToDestroy = new List<ZDO>();
                var bedsToClear = new List<ZDO>();
                ZDOID preferredWardrobe = resident.GetZDOID("RPNPC_WardrobeZDO");
                foreach (ZDO candidate in all)
                {
                    if (candidate == null) continue;
                    // Bed claims are collected before the wardrobe filter, so a bed is cleared
                    // whatever kind of object it is.
                    if (NpcBedProtocol.GetRawAssignedNpc(candidate) == id)
                        bedsToClear.Add(candidate);
                    bool preferred = candidate.m_uid == preferredWardrobe;
                    bool wardrobe = candidate.GetPrefab() ==
                        StringExtensionMethods.GetStableHashCode("RP_NPCWardrobe");
                    bool archived = wardrobe
                        && candidate.GetString("RPNPC_ArchiveWardrobeResident", "") == id;
                    bool linked = wardrobe
                        && candidate.GetZDOID("RPNPC_WardrobeNpcZDO") == resident.m_uid;
                    // A candidate is considered if it is the resident's preferred wardrobe, is
                    // archived for this id, or links back to this resident.
                    if (!preferred && !archived && !linked) continue;
                    ZDO linkedResident = wardrobe
                        ? ZDOMan.instance.GetZDO(candidate.GetZDOID("RPNPC_WardrobeNpcZDO"))
                        : null;
                    string ownerId = candidate.GetString("RPNPC_ArchiveWardrobeResident", "");
                    // The candidate must be a wardrobe, must not link to another resident, must
                    // not be archived for another id, and if preferred must also be linked or
                    // archived; otherwise the whole removal is refused.
                    if (!wardrobe || (linkedResident != null && linkedResident != resident) ||
                        (!string.IsNullOrEmpty(ownerId) && ownerId != id) ||
                        (preferred && !linked && !archived))
                    {
                        message = "Conflicting wardrobe ownership; no records were removed.";
                        return true;
                    }
                    wardrobesToDestroy.Add(candidate);
                }

                string archiveMessage;
                // The archive is retired before anything is destroyed, so a refusal here leaves
                // beds, wardrobes and the resident intact.
                if (!NpcArchiveLifecycle.TryRetireResident(id, out archiveMessage))
                {
                    message = "Removal refused: " + archiveMessage;
                    return true;
                }
                foreach (ZDO bed in bedsToClear)
                    NpcBedProtocol.ClearResidentClaim(bed, id);
                foreach (ZDO wardrobeRecord in wardrobesToDestroy)
                {
                    // The server takes ownership before destroying the record.
                    wardrobeRecord.SetOwner(ZNet.GetUID());
                    ZDOMan.instance.DestroyZDO(wardrobeRecord);
                }
                // The name is read before the resident record is destroyed.
                string residentName = resident.GetString(NpcPersistence.Name, "Resident");
                resident.SetOwner(ZNet.GetUID());
                ZDOMan.instance.DestroyZDO(resident);
                message = "Removed unloaded server resident '" + residentName + "' (id:" + id +
                    "), its wardrobe records and bed claims; recovery archive retired.";
                return true;
            }
            catch (Exception exception)
            {
                // The exception's message is returned in place of a result.
                message = "Server record removal could not complete: " + exception.Message;
                return true;
            }
        }
    }
}
