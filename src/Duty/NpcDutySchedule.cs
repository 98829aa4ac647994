namespace RoleplayNPCs
{
    // Public facade for runtime schedule decisions. Legacy optional occupations
    // override the personal schedule at their authored hours, then return control to
    // the shared work/home/social logic.
    internal static class NpcDutySchedule
    {
        internal static bool RestDue(RoleplayNpc npc)
        {
            return npc != null && (NpcSchedule.Read(npc) != null ||
                !npc.AssignedBedId.IsNone()) && NpcSchedule.IsRestTime(npc);
        }

        internal static bool SleepDue(RoleplayNpc npc)
        {
            return npc != null && (NpcSchedule.Read(npc) != null ||
                !npc.AssignedBedId.IsNone()) && NpcSchedule.IsSleepTime(npc);
        }

        // Authored occupations may use harlot hours; every profession remains modular
        // around its house, work and social state. Skalds do not have a job site.
        internal static string Resolve(RoleplayNpc npc)
        {
            if (SleepDue(npc)) return "sleep";
            if (RestDue(npc) || NpcHarlotDuty.IsResting(npc)) return "home";
            if (NpcSocialSchedule.IsSocialTime(npc)) return "social";
            return npc != null && npc.Profession != NpcProfession.Skald &&
                NpcSchedule.IsWorkTime(npc) ? "work" : "home";
        }
    }
}
