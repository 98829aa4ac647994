/*
 * Decides when a resident NPC may eat, and whether a meal's diner, food and root positions all lie
 * in the area allowed for its current duty. Home duty uses the home circle. Work duty uses the
 * active NpcHarlotWorkArea or, for a seated patron, the work circle. Social duty defers to
 * NpcSocialSchedule. PatronDiningSeat confirms a patron's tavern seat, either from AI state or
 * from the seat animation stored on the network object.
 */
using System;
using UnityEngine;

namespace RoleplayNPCs {
/// <summary>Authorises meals bounded by the resident's home/work/social footprint.</summary>
internal static class NpcMealTerritory {
    internal static bool IsMealTime(RoleplayNpc npc) {
        if (npc == null) return false;
        var duty = NpcDutySchedule.Resolve(npc);
        // Any other duty string means no meal time.
        return duty == "home" || duty == "social" || (duty == "work" && (NpcHarlotWorkArea.IsActive(npc) || PatronDiningSeat(npc)));
    }
    internal static bool Allows(RoleplayNpc npc, Vector3 diner, Vector3 food, Vector3 root) {
        if (npc == null) return false;
        var duty = NpcDutySchedule.Resolve(npc);
        // A 0.15 m allowance is added to each territory radius.
        const float meal = 0.15f;
        // At home, height is unbounded, so only horizontal distance counts. The work branch below
        // limits height to 12 m.
        if (duty == "home" && Inside(diner, npc.HomePosition, npc.HomeRadius + meal, float.MaxValue) && Inside(food, npc.HomePosition, npc.HomeRadius + meal, float.MaxValue) && Inside(root, npc.HomePosition, npc.HomeRadius + meal, float.MaxValue)) return true;
        // When the work area is active, its answer is final and the patron branch is not reached.
        if (duty == "work" && NpcHarlotWorkArea.IsActive(npc)) return NpcHarlotWorkArea.Contains(npc, diner) && NpcHarlotWorkArea.Contains(npc, food) && NpcHarlotWorkArea.Contains(npc, root);
        if (duty == "work" && PatronDiningSeat(npc) && Inside(diner, npc.WorkPosition, npc.WorkRadius + meal, 12f) && Inside(food, npc.WorkPosition, npc.WorkRadius + meal, 12f) && Inside(root, npc.WorkPosition, npc.WorkRadius + meal, 12f)) return true;
        // Social meals also require IsSocialTime, which IsMealTime does not check.
        return duty == "social" && NpcSocialSchedule.IsSocialTime(npc) && NpcSocialSchedule.Contains(npc, diner) && NpcSocialSchedule.Contains(npc, food) && NpcSocialSchedule.Contains(npc, root);
    }
    static bool PatronDiningSeat(RoleplayNpc npc) {
        if (npc == null || npc.Profession != NpcProfession.Patron || !npc.HasWorkplace || !NpcProfessionProtocol.ShouldRemainAtWork(npc) || npc.View == null || !npc.View.IsValid()) return false;
        var ai = npc.GetComponent<RoleplayNpcAI>();
        // When NpcRelationships.Authority holds, the answer comes only from the AI component.
        // Otherwise it is inferred from values stored on the network object.
        if (NpcRelationships.Authority(npc)) return ai != null && ai.HasPatronDiningSeat();
        var animation = npc.View.GetZDO().GetString(RoleplayNpcAI.SeatAnimationKey, "");
        // An empty stored seat animation means the NPC is not seated.
        if (string.IsNullOrEmpty(animation)) return false;
        // Search the recorded pose fixture before the wider seat cache.
        var fixture = npc.View.GetZDO().GetZDOID("RPNPC_PoseExitFixture");
        GameObject fixtureObject = fixture.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(fixture);
        if (fixtureObject != null) {
            var diningChairs = fixtureObject.GetComponentsInChildren<Chair>(true);
            // Up to 16 fixture chairs are checked here, and up to 128 cached seats below.
            for (var i = 0; i < Math.Min(16, diningChairs.Length); i++) if (PatronChairMatches(npc, diningChairs[i], animation)) return true;
        }
        var seats = NpcSeatDiscovery.Snapshot(false);
        for (var i = 0; i < Math.Min(128, seats.Length); i++) if (PatronChairMatches(npc, seats[i], animation)) return true;
        return false;
    }
    static bool PatronChairMatches(RoleplayNpc npc, Chair chair, string animation) { // The resident's confirmed tavern seat, never any Baths or barbershop lease.
        // The attach point must be within 0.35 m of the NPC and inside the work circle, and the
        // chair must hold a diner lease for this NPC's UniqueId.
        return NpcSeatingProtocol.IsUsable(chair) && chair.m_attachAnimation == animation && !NpcWorkTerritory.IsBathSeat(chair) && !NpcBarberSeats.IsSeat(chair) && UnityEngine.Vector3.Distance(npc.transform.position, chair.m_attachPoint.position) <= 0.35f && Inside(chair.m_attachPoint.position, npc.WorkPosition, npc.WorkRadius + 0.15f, 12f) && NpcSeatingProtocol.HasDinerLease(chair, npc.UniqueId);
    }
    /// <summary>
    /// For example, with radius 5 and height 12, a point 4 m away horizontally but 13 m higher
    /// returns false.
    /// </summary>
    static bool Inside(Vector3 point, Vector3 center, float radius, float height) { return Utils.DistanceXZ(point, center) <= radius && Mathf.Abs(point.y - center.y) <= height; }
}
}
