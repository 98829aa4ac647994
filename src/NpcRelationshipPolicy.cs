using System;
using System.Collections.Generic;

namespace RoleplayNPCs
{
    [Serializable]
    internal sealed class NpcRelationship
    {
        // Permanent stable identity plus the name observed at the most recent contact.
        public string partner, name;
        public NpcRelationKind kind = NpcRelationKind.Acquaintance;
        public NpcRelationMode mode = NpcRelationMode.Auto;
        public int closeness = 10;
        public int updatedDay;
        public int contactDay;
        public int positiveDays;
        // Once per partner/day confirmation and decay anti-repetition.
        public int talkDay = -1, togetherDay = -1;
        // Time spent immediately together today; reset on a new day.
        public int presenceDay = -1, presenceSeconds;
        // Spouse happiness plus hostility and recovery tracking.
        public int happiness = 50, negativeDays, lastNegativeDay = -1, recoveryDays, calmDays, lastPositiveDay = -1;
    }

    [Serializable]
    internal sealed class NpcRelationshipBook
    {
        public int version = 1;
        public List<NpcRelationship> entries = new List<NpcRelationship>();
    }

    // Valheim-independent relationship policy.
    internal static class NpcRelationshipPolicy
    {
        /// <summary>
        /// Auto spouses, and auto rivals that never had a hostile exchange, count as Fixed, so
        /// automatic promotion and demotion never touch them.
        /// </summary>
        internal static NpcRelationMode EffectiveMode(NpcRelationship r)
        {
            // Migrated saves do not carry the new field; preserve their former explicit intentions.
            return r.mode == NpcRelationMode.Auto
                ? (r.kind == NpcRelationKind.Spouse || (r.kind == NpcRelationKind.Rival && r.lastNegativeDay < 0)
                    ? NpcRelationMode.Fixed : NpcRelationMode.Auto)
                : r.mode;
        }

        internal static uint Hash(string value)
        {
            // This is 32-bit FNV-1a over UTF-16 code units, and unchecked keeps the multiply
            // wrapping even in a checked build. The result depends only on the text, so both sides
            // of a pair roll the same value.
            unchecked
            {
                uint h = 2166136261;
                foreach (var c in value) { h ^= c; h *= 16777619; }
                return h;
            }
        }

        internal static NpcRelationship Create(string owner, string partner, string name, int day)
        {
            // Ordering the two ids gives the same key whichever side creates the record, so both
            // records agree on the starting kind.
            string key = string.CompareOrdinal(owner, partner) < 0
                ? owner + "|" + partner : partner + "|" + owner;
            // Only "n:" partners can start as friends, about one pair in five by hash.
            bool startsAsFriend = partner.StartsWith("n:", StringComparison.Ordinal) && (Hash(key) % 5) == 0;
            return new NpcRelationship
            {
                partner = partner, name = name,
                kind = startsAsFriend ? NpcRelationKind.Friend : NpcRelationKind.Acquaintance,
                mode = NpcRelationMode.Auto,
                closeness = startsAsFriend ? 60 : 10,
                updatedDay = day, contactDay = day,
            };
        }

        internal static void Advance(NpcRelationship r, int day)
        {
            if (day <= r.updatedDay) return;
            // Absence decay allows three grace days after the last contact and never recounts days
            // already decayed up to updatedDay. Example: contact on day 10, updated day 12, now
            // day 16 gives 16 - max(12, 13) = 3. Long math keeps contactDay + 3 from overflowing,
            // and the loss is capped at 100.
            int missed = (int)Math.Min(100L, Math.Max(0L, day - Math.Max((long)r.updatedDay, (long)r.contactDay + 3L)));
            r.closeness = Math.Max(0, r.closeness - Math.Min(100, missed));
            // Spouse happiness decays twice as fast as closeness.
            if (r.kind == NpcRelationKind.Spouse)
                r.happiness = Math.Max(0, r.happiness - Math.Min(100, missed * 2));
            if (EffectiveMode(r) == NpcRelationMode.Auto && r.kind == NpcRelationKind.Friend && r.closeness < 35)
                r.kind = NpcRelationKind.Acquaintance;
            r.updatedDay = day;
        }

        // Returns true if the once-per-pair-per-day counter allowed an update.
        internal static bool Contact(NpcRelationship r, int day, bool conversation, string pairSeed)
        {
            // Positive by default; only a host's reliable mood reaction supplies negative pressure.
            return Contact(r, day, conversation, pairSeed, false);
        }

        internal static bool Contact(NpcRelationship r, int day, bool conversation, string pairSeed, bool negative)
        {
            // A day earlier than the last update is rejected rather than rewinding decay.
            if (day < r.updatedDay) return false;
            Advance(r, day);
            // Talk and standing together each count at most once per day, tracked separately.
            if (conversation ? r.talkDay >= day : r.togetherDay >= day) return false;
            if (conversation) r.talkDay = day; else r.togetherDay = day;
            if (conversation && negative)
            {
                // Negative days cap at 30, and a hostile talk restarts any calm or recovery
                // streak.
                r.negativeDays = Math.Min(30, r.negativeDays + 1);
                r.lastNegativeDay = day;
                r.recoveryDays = r.calmDays = 0;
                // Hostility is an active interaction, not later time decay repeatedly
                // applied to the stored integer. A successful exchange resets the absence clock.
                r.contactDay = day;
                r.closeness = Math.Max(0, r.closeness - 2);
                if (r.kind == NpcRelationKind.Spouse)
                    r.happiness = Math.Max(0, r.happiness - 2);
                // Seven hostile days with closeness at 35 or below make an auto relationship a
                // rival; spouses never switch.
                if (EffectiveMode(r) == NpcRelationMode.Auto && r.kind != NpcRelationKind.Spouse &&
                    r.negativeDays >= 7 && r.closeness <= 35) r.kind = NpcRelationKind.Rival;
                return true;
            }
            if (conversation)
            {
                // Both streaks read lastPositiveDay before it moves to today, and a skipped day
                // restarts them at 1. Every third consecutive calm day removes one negative day.
                r.calmDays = r.lastPositiveDay == day - 1 ? r.calmDays + 1 : 1;
                // Hostility is an active relationship, not an absence of contact.
                // Friendly talks on consecutive days are the only automatic cure.
                if (r.calmDays >= 3) { r.negativeDays = Math.Max(0, r.negativeDays - 1); r.calmDays = 0; }
                r.recoveryDays = r.lastPositiveDay == day - 1 ? Math.Min(30, r.recoveryDays + 1) : 1;
                r.lastPositiveDay = day;
            }
            // positiveDays counts distinct contact days, so the check must come before contactDay
            // moves to today.
            if (r.contactDay != day) r.positiveDays++;
            r.contactDay = day;
            r.closeness = Math.Min(100, r.closeness + (conversation ? 2 : 1));
            if (r.kind == NpcRelationKind.Spouse)
                r.happiness = Math.Min(100, r.happiness + (conversation ? 2 : 1));
            if (EffectiveMode(r) == NpcRelationMode.Auto && r.kind == NpcRelationKind.Rival)
            {
                // Only a sustained run of friendly conversations softens a rivalry;
                // merely standing nearby does not.
                if (conversation && r.recoveryDays >= 14 && r.closeness >= 35)
                    r.kind = NpcRelationKind.Acquaintance;
            }
            // The promotion chance is 15% at closeness 55 and rises one point per closeness point,
            // reaching 60% at 100. Seeding with the day fixes the roll for that pair and day.
            if (EffectiveMode(r) == NpcRelationMode.Auto && r.kind == NpcRelationKind.Acquaintance &&
                r.positiveDays >= 14 && r.closeness >= 55 &&
                Hash(pairSeed + ":" + day) % 100 < 15 + (r.closeness - 55))
                r.kind = NpcRelationKind.Friend;
            return true;
        }

        // Accumulate only time spent immediately together, without counting broad far/nearby presence.
        internal static bool Presence(NpcRelationship r, int day, int seconds, string pairSeed)
        {
            // Once today's together contact is granted, further presence is ignored.
            if (day < r.updatedDay || r.togetherDay >= day) return false;
            Advance(r, day);
            if (r.presenceDay != day) { r.presenceDay = day; r.presenceSeconds = 0; }
            // Each call adds 0 to 10 seconds. Reaching 120 seconds, for example twelve full calls,
            // grants one together contact.
            r.presenceSeconds = Math.Min(120, r.presenceSeconds + Math.Max(0, Math.Min(10, seconds)));
            return r.presenceSeconds >= 120 && Contact(r, day, false, pairSeed);
        }
    }
}
