/*
 * Chooses wellbeing dialogue keys in two cases: the answer an NPC gives when asked how it feels,
 * and a four-line gossip exchange between two NPCs about a nearby third resident who is faring
 * badly. Each speaker's timing state is kept in a weak table keyed by that speaker, so an entry
 * lives only as long as its NPC. Both paths log their choice to the diagnostics, and Exchange also
 * hands the finished lines to both participants.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcMoodDialogue
    {
        /// <summary>
        /// GetOrCreateValue makes an empty Memory the first time a speaker is seen, so Next starts
        /// at zero and the first exchange is never held back by the cooldown.
        /// </summary>
        private static readonly ConditionalWeakTable<RoleplayNpc, Memory> Memories = new ConditionalWeakTable<RoleplayNpc, Memory>();
        private sealed class Memory
        {
            internal float Next;
            /// <summary>
            /// Subject is the resident last gossiped about by this speaker; it is skipped until
            /// Time.time passes SubjectUntil.
            /// </summary>
            internal float SubjectUntil;
            internal string Subject;
        }

        internal static string Reply(RoleplayNpc npc)
        {
            var wellbeing = NpcWellbeing.Assess(npc);
            string concern = wellbeing.Concern;
            // A rain concern becomes a recovery line only while the NPC is under cover right now;
            // otherwise the key is the concern appended to "mood_", so rain outside cover gives
            // "@rpnpc|mood_rain".
            string key = concern == "rain" && NpcShelter.Covered(npc) ? "@rpnpc|rain_recovery" : "@rpnpc|mood_" + concern;
            NpcDialogueDiagnostics.Record(npc, "player/mood question", "explicit question; concern=" + concern + "; current cover checked for rain recovery", key, wellbeing, null, null);
            return key;
        }

        /// <summary>
        /// Same concern logic, but works on a bare state with an explicit day and spouse value
        /// instead of a live NPC.
        /// </summary>
        internal static string Concern(NpcWellbeingState s, int day, int spouse)
        {
            return NpcWellbeingPolicy.Assess(s, day, spouse).Concern;
        }

        internal static string[] Exchange(RoleplayNpc speaker, RoleplayNpc listener)
        {
            var memory = Memories.GetOrCreateValue(speaker);
            if (Time.time < memory.Next) return null;
            // The cooldown is set before any relationship check, so an attempt that finds nothing
            // still blocks the speaker for 120 seconds.
            memory.Next = Time.time + 120f;
            var book = NpcRelationships.Read(speaker);
            var other = NpcRelationships.Read(listener);
            if (book == null || other == null) return null;
            foreach (var subject in RoleplayNpc.GetLoadedSnapshot())
            {
                if (subject == null || subject == speaker || subject == listener || subject.UniqueId == memory.Subject && Time.time < memory.SubjectUntil) continue;
                if (Vector3.Distance(speaker.transform.position, subject.transform.position) > 40f) continue;
                string id = NpcRelationships.NpcId(subject);
                var toSpeaker = NpcRelationships.Find(book, id);
                var toListener = NpcRelationships.Find(other, id);
                // Both relationship entries are brought up to the current day before their kind is
                // read below.
                if (toSpeaker != null) NpcRelationshipPolicy.Advance(toSpeaker, NpcRelationships.Day);
                if (toListener != null) NpcRelationshipPolicy.Advance(toListener, NpcRelationships.Day);
                var state = NpcWellbeing.Read(subject);
                // The subject must be known to both NPCs, must not be the speaker's rival, must
                // have been observed today or yesterday, and must score below 45.
                if (toSpeaker == null || toListener == null || toSpeaker.kind == NpcRelationKind.Rival || state == null || state.observedDay < NpcRelationships.Day - 1 || state.observedDay > NpcRelationships.Day || NpcWellbeing.Score(subject) >= 45) continue;
                memory.Subject = subject.UniqueId;
                memory.SubjectUntil = Time.time + 600f;
                // Model index 0 gives "m", 1 gives "f", and any other index gives "n".
                string model = subject.Appearance.ModelIndex == 0 ? "m" : subject.Appearance.ModelIndex == 1 ? "f" : "n";
                // The tone follows how the listener relates to the subject, not the speaker.
                string tone = toListener.kind == NpcRelationKind.Rival ? "rival" : toListener.kind == NpcRelationKind.Spouse ? "spouse" : toListener.kind == NpcRelationKind.Friend ? "friend" : "acquaintance";
                var exchange = new[] { "@rpnpc|gossip_upset_" + model + "|" + NpcDialogue.SafeName(subject.DisplayName), "@rpnpc|gossip_" + tone, "@rpnpc|gossip_followup", "@rpnpc|gossip_end_" + tone };
                string scope = "known nearby resident with recent observed low wellbeing; subject=" + subject.DisplayName + "; listener relation=" + toListener.kind + "; 10 minute subject repetition guard";
                NpcDialogueDiagnostics.Record(speaker, "npc/observed wellbeing", scope, exchange[0], NpcWellbeing.Assess(speaker), listener.DisplayName, null);
                NpcDialogueDiagnostics.Record(listener, "npc/observed wellbeing reply", scope, exchange[0], NpcWellbeing.Assess(listener), speaker.DisplayName, null);
                NpcDialogueDiagnostics.Exchange(speaker, exchange);
                NpcDialogueDiagnostics.Exchange(listener, exchange);
                // The first qualifying subject in snapshot order wins; later ones are not
                // considered.
                return exchange;
            }
            return null;
        }
    }
}
