/*
 * Re-links a resident, server-side only, when its stored bed id stops pointing at a bed that names
 * it. A stored bed that still resolves and names the resident returns true at once. Otherwise a
 * cached array of scene beds is searched for beds whose assignment names the resident. One
 * distinct match is handed to ReconnectAssignedBed. No match, or two different matches, returns
 * false.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    // Find the bed whose claim names this resident when the stored bed id no
    // longer resolves to a bed assigned to it.
    internal static class NpcBedRecovery
    {
        private static ZNetScene _scene;
        private static Bed[] _beds = new Bed[0];
        private static float _refreshAfter;

        internal static bool Recover(RoleplayNpc npc)
        {
            if (npc == null || npc.AssignedBedId.IsNone() || string.IsNullOrEmpty(npc.UniqueId)
                || ZNet.instance == null || !ZNet.instance.IsServer() || npc.View == null
                || !npc.View.IsValid() || !npc.View.IsOwner()) {
                return false;
            }

            Bed currentBed;
            ZNetView currentView;
            ZDO currentZdo;
            if (NpcBedProtocol.TryResolveBed(npc.AssignedBedId, out currentBed, out currentView, out currentZdo)
                && NpcBedProtocol.GetAssignedNpc(currentBed) == npc.UniqueId) {
                return true;
            }

            if (ZNetScene.instance == null) {
                _scene = null;
                _beds = new Bed[0];
                _refreshAfter = 0f;
                return false;
            }

            // The bed array is rebuilt when the scene instance changes or 30 seconds after the
            // last scan, so repeated calls reuse it.
            if (!ReferenceEquals(_scene, ZNetScene.instance) || Time.time >= _refreshAfter) {
                _scene = ZNetScene.instance;
                _beds = Object.FindObjectsByType<Bed>(FindObjectsSortMode.None);
                _refreshAfter = Time.time + 30f;
            }

            ZDOID match = ZDOID.None;
            // Beds destroyed since the scan are skipped by TryGetBedView.
            foreach (Bed bed in _beds) {
                ZNetView view;
                ZDO zdo;
                if (!NpcBedProtocol.TryGetBedView(bed, out view, out zdo)
                    || NpcBedProtocol.GetAssignedNpc(bed) != npc.UniqueId) {
                    continue;
                }
                if (!match.IsNone() && match != zdo.m_uid) {
                    return false; // Duplicate/stale claims must be resolved deliberately.
                }
                match = zdo.m_uid;
            }

            return !match.IsNone() && npc.ReconnectAssignedBed(match);
        }
    }
}
