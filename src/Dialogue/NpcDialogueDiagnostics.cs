/*
 * Keeps the latest dialogue diagnostics for each NPC in a ConditionalWeakTable keyed by the NPC
 * object, so a trace lasts only as long as that NPC instance is alive. Record stores the newest
 * topic selection and Continue re-records it for follow-ups, while Exchange attaches the lines of
 * that selection and Contact stores the last bond contact attempt. Spoken saves the last uttered
 * text and links it to the stored selection when they match. Describe reads all of this, plus live
 * AI and memory components, into report lines. Exchange does nothing until Record has created a
 * decision.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;

namespace RoleplayNPCs
{
    // Current-resident explanation. It does not persist NPC thoughts and does not
    // replay ordinary talk.
    internal static class NpcDialogueDiagnostics
    {
        /// <summary>
        /// Each call replaces the NPC's previous decision outright, stamping it with Time.time and
        /// storing a snapshot of the key in Wire so that Spoken can later match uttered text
        /// against it.
        /// </summary>
        internal static void Record(RoleplayNpc npc, string source, string basis, string key,
            NpcWellbeingAssessment mood = null, string audience = null, string pool = null,
            int total = 0, int eligible = 0)
        {
            if (npc == null) return;
            Traces.GetOrCreateValue(npc).Decision = new NpcDialogueDecision
            {
                Source = source, Basis = basis, Key = key,
                Identity = NpcDialogueContent.Identity(key),
                Audience = audience, Pool = pool, Mood = mood,
                Trait = npc.Personality, Profession = npc.Profession,
                Total = total, Eligible = eligible, At = UnityEngine.Time.time,
                Wire = NpcDialogueContent.Snapshot(key)
            };
        }

        /// <summary>
        /// Returns the stored object itself, not a copy, so a caller that changes the result
        /// changes the recorded decision; returns null for a null NPC or one with nothing recorded.
        /// </summary>
        internal static NpcDialogueDecision Capture(RoleplayNpc npc)
        {
            Trace trace;
            return npc != null && Traces.TryGetValue(npc, out trace) ? trace.Decision : null;
        }

        /// <summary>
        /// Overwrites only the contact fields, leaving any recorded selection and spoken text
        /// untouched.
        /// </summary>
        internal static void Contact(RoleplayNpc npc, NpcConversationContact contact)
        {
            if (npc == null) return;
            Trace trace = Traces.GetOrCreateValue(npc);
            trace.Contact = contact;
            trace.ContactAt = UnityEngine.Time.time;
        }

        /// <summary>
        /// Without an original, records a generic follow-up with default mood, pool and counts;
        /// otherwise copies the original's context and prefixes its source with "followup/".
        /// </summary>
        internal static void Continue(RoleplayNpc npc, NpcDialogueDecision original, string key)
        {
            if (original == null)
            {
                Record(npc, "player/followup", "same visitor; role/duty/mood still compatible",
                    key);
                return;
            }

            // Visitor follow-up reuses the topic already selected when the player
            // initiated the exchange.
            Record(npc, "followup/" + original.Source,
                original.Basis + "; continuing previously selected topic", key,
                original.Mood, original.Audience, original.Pool, original.Total, original.Eligible);
            // Record computed Identity from the new key; this replaces it with the original topic
            // plus a suffix, so topic "x" reads "x/continuation".
            Capture(npc).Identity = original.Identity + "/continuation";
        }

        /// <summary>
        /// If no decision is recorded yet, the lines are dropped rather than stored.
        /// </summary>
        internal static void Exchange(RoleplayNpc npc, string[] lines)
        {
            NpcDialogueDecision decision = Capture(npc);
            if (decision != null)
                decision.Exchange = NpcDialogueContent.Snapshot(lines);
        }

        internal static void Spoken(RoleplayNpc npc, string text)
        {
            if (npc == null) return;
            Trace trace = Traces.GetOrCreateValue(npc);
            trace.Spoken = text;  trace.Said = UnityEngine.Time.time;
            // Unpack works on a copy of the text; the two out values are discarded and only the
            // unpacked body is snapshotted for matching.
            string body = text;  int _;  int __;
            NpcSpeechGrammar.Unpack(ref body, out _, out __);
            string snapshot = NpcDialogueContent.Snapshot(body);
            NpcDialogueDecision decision = trace.Decision;
            // Links the speech to the decision only if it was recorded at most 90 seconds earlier
            // and the snapshot equals Wire or appears in Exchange; a decision made at 100s matches
            // speech at 185s but not at 191s, which Describe then reports as direct speech.
            trace.SpokenDecision = decision != null && UnityEngine.Time.time - decision.At <= 90f
                && (decision.Wire == snapshot || (decision.Exchange != null
                && Array.IndexOf(decision.Exchange, snapshot) >= 0)) ? decision : null;
        }

        /// <summary>
        /// Labels mood as "not captured" when null, "unknown" when not known, then "low" if
        /// subdued, "content" at score 75 or more, else "neutral"; a known, unsubdued score of 80
        /// gives "content; known=True; score=80; ...".
        /// </summary>
        private static string Mood(NpcWellbeingAssessment mood)
        {
            return mood == null ? "not captured" : (mood.Known
                ? (mood.Subdued ? "low" : (mood.Score >= 75 ? "content" : "neutral")) : "unknown") +
                "; known=" + mood.Known + "; score=" + mood.Score + "; concern=" + mood.Concern +
                "; meal=" + mood.Meal + ", talk=" + mood.Conversation + ", work=" + mood.Work +
                ", social=" + mood.Social + ", fire=" + mood.Fire + ", roof=" + mood.Roof +
                ", rain=-" + mood.Rain;
        }

        /// <summary>
        /// The NPC is dereferenced at once, so it must not be null; missing AI or memory components
        /// are reported rather than failing.
        /// </summary>
        internal static string[] Describe(RoleplayNpc npc)
        {
            RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
            // Leaves trace null when nothing has been recorded for this NPC.
            Trace trace; Traces.TryGetValue(npc, out trace);
            NpcDialogueMemory autonomy = npc.GetComponent<NpcDialogueMemory>();
            NpcObservedReactionMemory observation = npc.GetComponent<NpcObservedReactionMemory>();
            List<string> lines = new List<string>();
            lines.Add("[Dialogue] " + NpcDialogue.SafeName(npc.DisplayName) + " trait=" +
                npc.Personality + "; profession=" + npc.Profession + "; working=" +
                NpcProfessionProtocol.ShouldRemainAtWork(npc) + "; state=" +
                (ai == null ? "missing AI" : ai.StateName));
            lines.Add("Current mood: " + Mood(NpcWellbeing.Assess(npc)));
            NpcDialogueDecision d = trace == null ? null : trace.Decision;
            if (d == null) lines.Add("Last selection: none recorded this loaded session.");
            else
            {
                // Ages are shown to one decimal; a null pool or audience prints its fallback text.
                lines.Add("Last selection " + (UnityEngine.Time.time - d.At).ToString("F1") +
                    "s ago: " + d.Source + "; topic=" + d.Identity + "; pool=" +
                    (d.Pool ?? "constructed by context") + "; candidates=" + d.Eligible + "/" +
                    d.Total + "; audience=" + (d.Audience ?? "nearby viewers") + "; trait=" +
                    d.Trait + "; profession=" + d.Profession);
                lines.Add("Selection basis: " + d.Basis);
                lines.Add("Selection mood: " + Mood(d.Mood));
            }
            lines.Add(trace != null && trace.Spoken != null
                ? "Last spoken " + (UnityEngine.Time.time - trace.Said).ToString("F1") + "s ago [" +
                    (trace.SpokenDecision == null
                        ? "direct speech; no matching recorded selection"
                        : trace.SpokenDecision.Source) + "]: " +
                    NpcDialogue.Localize(trace.Spoken)
                : "Last spoken: none recorded.");
            // Empty turns a blank gate reason into "eligible"; an absent memory component counts
            // as a zero deadline, so its cooldown prints 0.0.
            lines.Add("Gates: observed=" + (ai == null ? "AI unavailable" : Empty(ai.ObservedReactionBlock)) +
                "; ambient=" + (ai != null && ai.CanOfferAmbientRemark) +
                "; speech=" + npc.IsSpeechActive +
                "; ambient cooldown=" + Remaining(autonomy == null ? 0f : autonomy.NextRemark) +
                "s; observation cooldown=" + Remaining(observation == null ? 0f : observation.NextReaction) +
                "s; " + NpcTalkConversation.DescribePending(npc));
            lines.Add("Observation: " + (observation == null ? "not sampled"
                : observation.Observations.Describe(UnityEngine.Time.time) +
                    "; last gate=" + Empty(observation.Block)));
            NpcConversationContact contact = trace == null ? null : trace.Contact;
            // The age is clamped so it never prints as negative.
            lines.Add(contact == null ? "Last bond contact attempt: none recorded."
                : "Last bond contact attempt " +
                    Math.Max(0f, UnityEngine.Time.time - trace.ContactAt).ToString("F1") +
                    "s ago; partner=" + (contact.Partner ?? "unavailable") + ": " + contact.Reason +
                    "; applied=" + contact.Applied + "; tension=" + contact.Tension +
                    "; day=" + contact.Day + "; closeness delta=" + contact.ClosenessDelta +
                    "; happiness delta=" + contact.HappinessDelta);
            return lines.ToArray();
        }

        private static string Empty(string value)
        {
            return string.IsNullOrEmpty(value) ? "eligible" : value;
        }

        /// <summary>
        /// Seconds left until a deadline, floored at zero: until 12.5 at time 10 gives "2.5", and
        /// any past deadline gives "0.0".
        /// </summary>
        private static string Remaining(float until)
        {
            return Math.Max(0f, until - UnityEngine.Time.time).ToString("F1");
        }

        /// <summary>
        /// Per-NPC state; the decision and spoken fields are set independently, so either may be
        /// null while the other is filled.
        /// </summary>
        private sealed class Trace
        {
            internal NpcDialogueDecision Decision;
            internal NpcDialogueDecision SpokenDecision;
            internal string Spoken;
            internal float Said;
            internal float ContactAt;
            internal NpcConversationContact Contact;
        }

        private static readonly ConditionalWeakTable<RoleplayNpc, Trace> Traces =
            new ConditionalWeakTable<RoleplayNpc, Trace>();
    }
}
