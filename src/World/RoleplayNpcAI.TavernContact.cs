/*
 * Reports whether a tavernkeeper is free for tavern contact: at its work point with work
 * authority, able to offer a remark, and with no work activity, route, pending serving, nearby
 * customer or due sleep.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI
    {
        private bool TavernContactAvailable() => _npc != null && _npc.Profession == NpcProfession.Tavernkeeper &&
            WorkAuthority() && CanAdmitResidentActivity(out _) && CanOfferAmbientRemark &&
            !_npc.IsSpeechActive && _state == ResidentState.AtPointOfInterest && _pointOfInterestType == "work" &&
            !HasWorkActivity && !HasWorkSocial && !HasWorkRoutePlans && !HasPendingWorkRoutes &&
            !_workRouteDeferred && _pendingTavernServing == null && !WorkCustomerNearby() &&
            !NpcDutySchedule.SleepDue(_npc);
    }
}
