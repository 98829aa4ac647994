/*
 * Decides whether a Skald NPC has time to perform by turning target clock minutes into seconds of
 * game time left before them. Limits come from NpcSchedule, NpcSocialSchedule, or a default 18:00
 * for NPCs with a bed but no schedule, and each must lie strictly more than the performance length
 * ahead.
 */
namespace RoleplayNPCs;

internal static class NpcSkaldAdmission
{
    /// <summary>
    /// Continuous piecewise-linear curve: clock 0.25 gives 0.15, 0.75 gives 0.85 and 1 gives 1, so
    /// the middle half of the clock spans 70% of the day.
    /// </summary>
    private static double RawFraction(double clockFraction)
    {
        if (clockFraction <= 0.25) return clockFraction * 0.6;
        if (clockFraction <= 0.75) return 0.15 + (clockFraction - 0.25) * 1.4;
        return 0.85 + (clockFraction - 0.75) * 0.6;
    }

    internal static double SecondsUntil(double now, int minute, long dayLength)
    {
        // Invalid input yields 0, which the callers' comparisons read as no time left.
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0 || now >= 1 ||
            minute < 0 || minute >= 1440 || dayLength <= 0) return 0;
        // Example: now 0.5 maps to 0.5 and minute 1080 (clock 0.75) to 0.85, so 0.35 of an 1800 s
        // day is 630 s; from now 0.9 (0.94) to minute 0 the negative difference wraps to 0.06, or
        // 108 s.
        var until = RawFraction(minute / 1440.0) - RawFraction(now);
        if (until < 0) until += 1;
        return until * dayLength;
    }

    // Enough remains for the full performance before the end of work,
    // the NPC's own sleep instant or social window.
    internal static bool HasTime(RoleplayNpc npc, double seconds)
    {
        if (npc == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0 ||
            !NpcProfessionProtocol.ShouldRemainAtWork(npc)) return false;
        var fraction = EnvMan.instance.GetDayFraction();
        if (double.IsNaN(fraction) || double.IsInfinity(fraction) ||
            fraction < 0 || fraction >= 1 || double.IsNaN(seconds) ||
            double.IsInfinity(seconds) || seconds <= 0) return false;
        var dayLength = EnvMan.instance.m_dayLengthSec;
        var schedule = NpcSchedule.Read(npc);
        if (schedule != null)
        {
            if (SecondsUntil(fraction, schedule.WorkEnd, dayLength) <= seconds) return false;
            if (SecondsUntil(fraction, schedule.SleepStart, dayLength) <= seconds) return false;
        }
        else if (!npc.AssignedBedId.IsNone() && SecondsUntil(fraction, 18 * 60, dayLength) <= seconds)
        {
            return false;
        }
        // The social window refuses only when it is enabled, has an area and starts within the
        // performance.
        var social = NpcSocialSchedule.Read(npc);
        return social == null || !social.Enabled || !social.HasArea ||
               SecondsUntil(fraction, social.Start, dayLength) > seconds;
    }

    // Direct player entertainment is bounded by the NPC's own clocked bedtime
    // only; it deliberately is not "end of work".
    internal static bool HasRequestedTime(RoleplayNpc npc, double seconds)
    {
        if (npc == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0 ||
            NpcDutySchedule.SleepDue(npc)) return false;
        var fraction = EnvMan.instance.GetDayFraction();
        if (double.IsNaN(fraction) || double.IsInfinity(fraction) ||
            fraction < 0 || fraction >= 1 || double.IsNaN(seconds) ||
            double.IsInfinity(seconds) || seconds <= 0) return false;
        var dayLength = EnvMan.instance.m_dayLengthSec;
        var schedule = NpcSchedule.Read(npc);
        // Without a schedule, an NPC with no bed has no bedtime limit.
        if (schedule == null)
            return npc.AssignedBedId.IsNone() ||
                SecondsUntil(fraction, 18 * 60, dayLength) > seconds;
        return SecondsUntil(fraction, schedule.SleepStart, dayLength) > seconds;
    }
}
