/*
 * Holds an NPC's daily work and sleep hours as minutes since midnight, from 0 to 1439, and stores
 * them on its ZDO as "v1;HH:MM;HH:MM;HH:MM;HH:MM". Read parses this string and caches the result
 * on the NPC, re-parsing only when the stored string changes. The rest, sleep and work checks
 * compare the current game minute against windows that may wrap past midnight. When there is no
 * schedule they fall back to day or night or to fixed default hours. Save writes only on the
 * server, and only after the NPC's view is owned.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Optional daily schedule persisted on the NPC's replicated ZDO.
    /// Missing or malformed data preserves the existing profession-driven timing.
    /// </summary>
    internal sealed class NpcSchedule
    {
        /// <summary>
        /// Defaults in minutes: work 08:00 to 19:00, sleep 22:00 to 06:00.
        /// </summary>
        internal int WorkStart = 480;
        internal int WorkEnd = 1140;
        internal int SleepStart = 1320;
        internal int SleepEnd = 360;

        internal static bool Contains(int minute, int start, int end)
        {
            // The window includes start and excludes end; start >= end wraps past midnight, so
            // 1320..360 includes minute 30 but not 600. Equal bounds would match every minute,
            // which Valid rejects.
            return start >= end ? minute >= start || minute < end : minute >= start && minute < end;
        }

        internal static bool TryTime(string value, out int minute)
        {
            minute = 0;
            // Exactly "HH:MM" with two-digit fields; NumberStyles.None rejects signs and spaces,
            // so "7:30" fails.
            if (value == null || value.Length != 5 || value[2] != ':')
            {
                return false;
            }
            if (!int.TryParse(value.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var hour) ||
                !int.TryParse(value.Substring(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var part) ||
                hour > 23 || part > 59)
            {
                return false;
            }
            minute = hour * 60 + part;
            return true;
        }

        internal bool Valid()
        {
            // Each value must lie in 0..1439, and neither window may be empty.
            if (WorkStart < 0 || WorkStart >= 1440 || WorkEnd < 0 || WorkEnd >= 1440 ||
                SleepStart < 0 || SleepStart >= 1440 || SleepEnd < 0 || SleepEnd >= 1440 ||
                WorkStart == WorkEnd || SleepStart == SleepEnd)
            {
                return false;
            }
            return true;
        }

        internal string Serialize()
        {
            return string.Join(";", "v1", Format(WorkStart), Format(WorkEnd), Format(SleepStart), Format(SleepEnd));
        }

        internal static NpcSchedule Parse(string value)
        {
            // A null string becomes empty and fails the part count. TryTime writes straight into
            // the new object's fields, and any failure discards it by returning null.
            var parts = (value ?? string.Empty).Split(';');
            var schedule = new NpcSchedule();
            if (parts.Length != 5 || parts[0] != "v1" ||
                !TryTime(parts[1], out schedule.WorkStart) || !TryTime(parts[2], out schedule.WorkEnd) ||
                !TryTime(parts[3], out schedule.SleepStart) || !TryTime(parts[4], out schedule.SleepEnd) ||
                !schedule.Valid())
            {
                return null;
            }
            return schedule;
        }

        internal static string Format(int minute)
        {
            // Example: 1140 becomes "19:00".
            return (minute / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minute % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        internal static NpcSchedule Read(RoleplayNpc npc)
        {
            var zdo = npc == null || npc.View == null || !npc.View.IsValid() ? null : npc.View.GetZDO();
            if (zdo == null)
            {
                return null;
            }
            var data = zdo.GetString(NpcPersistence.Schedule, string.Empty);
            // The parse result is cached even when it is null, so bad data is not re-parsed on
            // every call.
            if (npc.CachedScheduleData != data)
            {
                npc.CachedScheduleData = data;
                npc.CachedSchedule = Parse(data);
            }
            return npc.CachedSchedule;
        }

        internal static int CurrentMinute
        {
            get
            {
                // -1 when there is no environment. Repeat wraps the day fraction into [0, 1), and
                // the clamp keeps the floor below 1440.
                return EnvMan.instance == null
                    ? -1
                    : Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(EnvMan.instance.GetDayFraction(), 1f) * 1440f), 0, 1439);
            }
        }

        internal static bool IsRestTime(RoleplayNpc npc)
        {
            if (npc == null || EnvMan.instance == null)
            {
                return false;
            }
            var schedule = Read(npc);
            return schedule != null ? Contains(CurrentMinute, schedule.SleepStart, schedule.SleepEnd) : EnvMan.IsNight();
        }

        internal static int SleepDurationMinutes(RoleplayNpc npc)
        {
            if (npc == null || EnvMan.instance == null)
            {
                return 0;
            }
            var schedule = Read(npc);
            // Without a schedule, sleep is measured from 18:00 to 06:00.
            var start = schedule == null ? 1080 : schedule.SleepStart;
            var end = schedule == null ? 360 : schedule.SleepEnd;
            // Bind the choice to the game day on which this sleep window started.
            var current = CurrentMinute;
            var day = EnvMan.instance.GetDay();
            if (ZNet.instance != null && EnvMan.instance.m_dayLengthSec > 0)
            {
                // Elapsed days minus today's fraction gives the start of the current day, and +
                // 0.5 with Floor rounds it to a whole day index.
                day = (int)Math.Floor(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec - current / 1440d + 0.5);
            }
            if (current < start)
            {
                // Before start means the sleep began the previous evening; for example, start 1320
                // at minute 120 uses yesterday.
                day--;
            }
            // The stable id hash is mixed with the day and then avalanched, so one NPC gets the
            // same value all night and a new one each day.
            var hash = (uint)((StringExtensionMethods.GetStableHashCode(npc.UniqueId ?? string.Empty)) ^ (day * unchecked((int)0x9E3779B1)));
            hash ^= hash >> 16;
            hash *= 0x85EBCA77;
            hash ^= hash >> 13;
            hash *= 0xC2B2AE3D;
            hash ^= hash >> 16;
            // The natural length is 300 to 480 minutes, capped at the window; 1320..360 gives (360
            // - 1320 + 1440) % 1440 = 480.
            var natural = 300 + (int)(hash % 181u);
            return Math.Min((end - start + 1440) % 1440, natural);
        }

        internal static bool IsSleepTime(RoleplayNpc npc)
        {
            if (!IsRestTime(npc))
            {
                return false;
            }
            var schedule = Read(npc);
            var start = schedule == null ? 1080 : schedule.SleepStart;
            // Asleep while minutes since start are below the duration. For example, start 1320
            // with 400 minutes sleeps until 04:40 and then rests awake until the window ends.
            return (CurrentMinute - start + 1440) % 1440 < SleepDurationMinutes(npc);
        }

        internal static bool IsWorkTime(RoleplayNpc npc)
        {
            if (npc == null || !npc.HasWorkplace)
            {
                return false;
            }
            if (NpcHarlotDuty.IsResting(npc))
            {
                return false;
            }
            // Only merchants, patrons, harlots and skalds keep work hours.
            if (!NpcProfessionUtility.IsMerchant(npc.Profession) &&
                npc.Profession != NpcProfession.Patron && npc.Profession != NpcProfession.Harlot && npc.Profession != NpcProfession.Skald)
            {
                return false;
            }
            var schedule = Read(npc);
            if (schedule != null)
            {
                // CurrentMinute is -1 without an environment, which counts as off duty.
                return CurrentMinute >= 0 && Contains(CurrentMinute, schedule.WorkStart, schedule.WorkEnd);
            }
            // Without explicit hours a bedded non-patron works by day; patrons and
            // workers without a bed are always eligible.
            return npc.Profession != NpcProfession.Patron && !npc.AssignedBedId.IsNone()
                ? EnvMan.instance != null && EnvMan.IsDay()
                : true;
        }

        internal static bool Save(RoleplayNpc npc, NpcSchedule schedule)
        {
            // A null schedule is allowed and clears the stored value by writing an empty string.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || npc == null || npc.View == null || !npc.View.IsValid() ||
                schedule != null && !schedule.Valid())
            {
                return false;
            }
            npc.ClaimOwnership();
            // Ownership is checked again after claiming it, and the ZDO is written only if this
            // peer owns the view.
            if (!npc.View.IsOwner())
            {
                return false;
            }
            npc.View.GetZDO().Set(NpcPersistence.Schedule, schedule == null ? string.Empty : schedule.Serialize());
            return true;
        }
    }
}
