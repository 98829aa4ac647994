/*
 * Keeps, per resident, a short memory of the players who have talked to it and uses that memory to
 * pick each player's next topic and to hold one pending follow-up reply. The memory lives in a
 * ConditionalWeakTable keyed by the resident object, so it is dropped along with the resident.
 * Next rotates each visitor through personality, profession and shared topics, avoids recently
 * used openings and stores the topic's second line as a follow-up; Continue later returns that
 * follow-up once, if it is still fresh and the resident's role, work state, mood and resting state
 * match what was recorded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    ///A short remembered exchange: each passer-by speaks once about their calling.
    /// </summary>
    internal static class NpcTalkConversation
    {
        private static readonly ConditionalWeakTable<RoleplayNpc, Memory> Memories = new ConditionalWeakTable<RoleplayNpc, Memory>();
        /// <summary>
        /// Per-player record: Seen is the last contact time; Role, Working, LowMood and
        /// HarlotResting are the context captured when a follow-up was stored; NextCategory cycles
        /// 0, 1, 2; ContextTurns counts AllowContext calls; Recent holds up to nine recent opening
        /// lines.
        /// </summary>
        private sealed class Visitor { internal ZDOID Id; internal float Seen; internal NpcProfession Role; internal bool Working; internal bool LowMood; internal bool HarlotResting; internal int NextCategory; internal int ContextTurns; internal string Followup; internal NpcDialogueDecision FollowupDecision; internal readonly List<string> Recent = new List<string>(); }
        private sealed class Memory { internal readonly List<Visitor> Visitors = new List<Visitor>(); }

        /// <summary>
        /// Every lookup first forgets visitors not seen for over 600 seconds, and finding an
        /// existing visitor does not refresh its Seen time. When 16 visitors remain, the one with
        /// the oldest Seen is evicted before the new one is added, so the list never exceeds 16.
        /// </summary>
        private static Visitor Get(RoleplayNpc npc, ZDOID id)
        {
            Memory memory = Memories.GetOrCreateValue(npc);
            memory.Visitors.RemoveAll(v => Time.time - v.Seen > 600f);
            Visitor visitor = memory.Visitors.Find(v => v.Id == id);
            if (visitor != null)
            {
                return visitor;
            }
            if (memory.Visitors.Count >= 16)
            {
                memory.Visitors.Sort((left, right) => left.Seen.CompareTo(right.Seen));
                memory.Visitors.RemoveAt(0);
            }
            visitor = new Visitor { Id = id, Seen = Time.time };
            memory.Visitors.Add(visitor);
            return visitor;
        }

        /// <summary>
        /// The stored follow-up is cleared whether or not it is returned, so each follow-up is
        /// offered at most once. For example, a reply stored 100 seconds earlier fails the
        /// 90-second limit, and the method returns false with a null line.
        /// </summary>
        internal static bool Continue(RoleplayNpc npc, ZDOID visitorId, bool working, out string line)
        {
            Visitor visitor = Get(npc, visitorId);
            line = visitor.Followup;
            NpcDialogueDecision decision = visitor.FollowupDecision;
            visitor.Followup = null;
            visitor.FollowupDecision = null;
            if (Time.time - visitor.Seen > 90f || visitor.Role != npc.Profession || visitor.Working != working)
            {
                line = null;
            }
            if (visitor.LowMood != LowMood(npc))
            {
                line = null;
            }
            if (visitor.HarlotResting != NpcHarlotDuty.IsResting(npc))
            {
                line = null;
            }
            // Seen is refreshed only after the age test, which therefore measures time since the
            // previous contact.
            visitor.Seen = Time.time;
            if (line != null)
            {
                NpcDialogueDiagnostics.Continue(npc, decision, line);
            }
            return line != null;
        }

        /// <summary>
        /// Drops a pending follow-up so a later Continue has nothing to deliver; the visitor record
        /// itself is kept, or created if absent.
        /// </summary>
        internal static void Interrupt(RoleplayNpc npc, ZDOID visitorId)
        {
            Visitor visitor = Get(npc, visitorId);
            visitor.Followup = null;
            visitor.FollowupDecision = null;
        }

        /// <summary>
        /// Updates only the mood snapshot of a pending reply, so a mood change alone no longer
        /// invalidates it while the other checks in Continue still apply; unknown residents and
        /// visitors are ignored rather than created.
        /// </summary>
        internal static void RefreshPending(RoleplayNpc npc, ZDOID id)
        {
            Memory memory;
            if (npc == null || !Memories.TryGetValue(npc, out memory))
            {
                return;
            }
            Visitor visitor = memory.Visitors.Find(v => v.Id == id);
            if (visitor != null && visitor.Followup != null)
            {
                visitor.LowMood = LowMood(npc);
            }
        }

        /// <summary>
        /// Repeats the checks Continue makes, but does not consume the reply, refresh Seen or
        /// create a visitor entry.
        /// </summary>
        internal static bool HasPending(RoleplayNpc npc, ZDOID id, bool working)
        {
            Memory memory;
            if (npc == null || !Memories.TryGetValue(npc, out memory))
            {
                return false;
            }
            Visitor visitor = memory.Visitors.Find(v => v.Id == id);
            return visitor != null && visitor.Followup != null && Time.time - visitor.Seen <= 90f &&
                visitor.Role == npc.Profession && visitor.Working == working &&
                visitor.LowMood == LowMood(npc) && visitor.HarlotResting == NpcHarlotDuty.IsResting(npc);
        }

        /// <summary>
        /// Counts follow-ups by age alone, without the context checks; the expiry shown is the
        /// largest remaining time, so a reply stored 30 seconds ago reports 60.0s.
        /// </summary>
        internal static string DescribePending(RoleplayNpc npc)
        {
            int active = 0;
            float longest = 0f;
            Memory memory;
            if (Memories.TryGetValue(npc, out memory))
            {
                foreach (Visitor visitor in memory.Visitors)
                {
                    if (visitor.Followup != null && Time.time - visitor.Seen <= 90f)
                    {
                        active++;
                        longest = Math.Max(longest, 90f - (Time.time - visitor.Seen));
                    }
                }
            }
            return "stored pending replies=" + active + "; longest expiry=" + longest.ToString("F1") + "s";
        }
        /// <summary>
        /// The counter is incremented before the modulo, so the first three calls for a visitor
        /// return false and every fourth call (4, 8, 12 and so on) returns true.
        /// </summary>
        internal static bool AllowContext(RoleplayNpc npc, ZDOID visitorId)
        {
            Visitor visitor = Get(npc, visitorId);
            return ++visitor.ContextTurns % 4 == 0;
        }

        /// <summary>
        /// Overwrites any follow-up already pending for this visitor and records the context that
        /// Continue and HasPending will later compare against.
        /// </summary>
        internal static void QueueFollowup(RoleplayNpc npc, ZDOID visitorId, bool working, string followup)
        {
            Visitor visitor = Get(npc, visitorId);
            visitor.Followup = NpcDialogueContent.Snapshot(followup);
            visitor.Seen = Time.time;
            visitor.FollowupDecision = NpcDialogueDiagnostics.Capture(npc);
            visitor.Role = npc.Profession;
            visitor.Working = working;
            visitor.LowMood = LowMood(npc);
            visitor.HarlotResting = NpcHarlotDuty.IsResting(npc);
        }

        private static bool LowMood(RoleplayNpc npc)
        {
            return LowMood(NpcWellbeing.Assess(npc));
        }

        private static bool LowMood(NpcWellbeingAssessment mood)
        {
            return mood != null && mood.Subdued;
        }

        internal static string Next(RoleplayNpc npc, ZDOID visitorId, bool working)
        {
            return Next(npc, visitorId, working, NpcWellbeing.Assess(npc));
        }

        /// <summary>
        /// The category is read before the rotation advances, so successive turns give personality
        /// (0), then profession (1), then shared (2), then personality again.
        /// </summary>
        internal static string Next(RoleplayNpc npc, ZDOID visitorId, bool working, NpcWellbeingAssessment mood)
        {
            Visitor visitor = Get(npc, visitorId);
            bool lowMood = LowMood(mood);
            int category = visitor.NextCategory;
            List<string[]> categoryTopics = CategoryTopics(npc.Personality, npc.Profession, working, lowMood, visitor.NextCategory);
            if (visitor.NextCategory == 1)
            {
                // Profession is the authoritative subject when the current workplace can no longer
                // sustain it; personality and ordinary chatter must not mask that operational fact.
                categoryTopics = ProfessionTopics(npc, working, lowMood);
            }
            visitor.NextCategory = (visitor.NextCategory + 1) % 3;
            // Topics are matched by their opening line against the visitor's recent openings; if
            // every topic of the category was used recently, the oldest remembered openings are
            // forgotten one by one until a topic is eligible again.
            List<string[]> matching = categoryTopics.FindAll(topic => !visitor.Recent.Contains(topic[0]));
            while (matching.Count == 0)
            {
                visitor.Recent.RemoveAt(0);
                matching = categoryTopics.FindAll(topic => !visitor.Recent.Contains(topic[0]));
            }
            List<string> topics = matching.ConvertAll(topic => topic[0]);
            // Choose returns an index into the list of eligible openings, which lines up with
            // matching because topics was built from it in the same order.
            string[] chosen = matching[NpcDialogueContinuity.Choose(npc, topics)];
            visitor.Recent.Add(chosen[0]);
            if (visitor.Recent.Count > 9)
            {
                visitor.Recent.RemoveAt(0);
            }
            NpcDialogueDiagnostics.Record(npc, "player/" + (category == 1 ? "profession" : category == 0 ? "personality" : "shared"),
                "category rotation; working=" + working + "; subdued=" + lowMood + "; recent exclusion + least-used eligible topic + resident preference + nearby topic penalty",
                chosen[0], mood, "player " + visitorId, null, categoryTopics.Count, matching.Count);
            // A topic with more than one line stores its second line as the pending follow-up; a
            // single-line topic clears any earlier pending reply.
            visitor.Followup = chosen.Length > 1 ? NpcDialogueContent.Snapshot(chosen[1]) : null;
            visitor.FollowupDecision = visitor.Followup == null ? null : NpcDialogueDiagnostics.Capture(npc);
            visitor.Seen = Time.time;
            visitor.Role = npc.Profession;
            visitor.Working = working;
            // The mood snapshot is reassessed here rather than taken from the mood argument, so it
            // matches what Continue later compares it with.
            visitor.LowMood = LowMood(npc);
            visitor.HarlotResting = NpcHarlotDuty.IsResting(npc);
            return NpcDialogueContent.Snapshot(chosen[0]);
        }

        /// <summary>
        /// Low mood replaces both non-profession categories with the subdued list split at index 8:
        /// entries 0 to 7 stand in for shared topics and the rest for personality, so a list of 20
        /// gives 12 personality and 8 shared topics. The split needs at least eight entries.
        /// </summary>
        internal static List<string[]> CategoryTopics(NpcTemperament trait, NpcProfession role, bool working, bool lowMood, int category)
        {
            if (category == 1)
            {
                return ProfessionTopics(role, lowMood);
            }
            if (lowMood)
            {
                List<string[]> subdued = NpcPersonalityDialogue.SubduedTopics(trait);
                return category == 0 ? subdued.GetRange(8, subdued.Count - 8) : subdued.GetRange(0, 8);
            }
            if (category == 2)
            {
                return SharedTopics();
            }
            List<string[]> personality = new List<string[]>();
            personality.AddRange(NpcPersonalityDialogue.PersonalTopics(trait, role));
            // Remarks become single-element topics, so choosing one never leaves a follow-up.
            foreach (string remark in NpcPersonalityDialogue.Remarks(trait, role, working))
            {
                personality.Add(new[] { remark });
            }
            return personality;
        }

        /// <summary>
        /// Combines shared topics with the ordinary, non-subdued profession topics for the given
        /// role.
        /// </summary>
        internal static List<string[]> Topics(NpcProfession role)
        {
            List<string[]> topics = SharedTopics();
            topics.AddRange(ProfessionTopics(role, false));
            return topics;
        }

        private static List<string[]> SharedTopics()
        {
            return NpcDialogueContent.Topics("talkconversation.06e3f19fc0673ce5");
        }

        private static List<string[]> ProfessionReflections(NpcProfession role)
        {
            switch (role)
            {
                case NpcProfession.Blacksmith: return NpcDialogueContent.Topics("talkconversation.f75c85dfa0289679");
                case NpcProfession.Tavernkeeper: return NpcDialogueContent.Topics("talkconversation.fc54f8e0080b7e67");
                case NpcProfession.Trader: return NpcDialogueContent.Topics("talkconversation.bdd50eaf5f7f3bed");
                case NpcProfession.Fisherman: return NpcDialogueContent.Topics("talkconversation.b4c42f243f1b6a85");
                case NpcProfession.Patron: return NpcDialogueContent.Topics("talkconversation.971abdfdc719b58d");
                case NpcProfession.Harlot: return NpcDialogueContent.Topics("talkconversation.de86acbf5151281e");
                case NpcProfession.Skald: return NpcDialogueContent.Topics("talkconversation.skald.reflections");
                default: return NpcDialogueContent.Topics("talkconversation.8d467308651f93ad");
            }
        }

        internal static List<string[]> LowProfessionTopics(NpcProfession role)
        {
            switch (role)
            {
                case NpcProfession.Blacksmith: return NpcDialogueContent.Topics("talkconversation.86c5ccc69a603a1e");
                case NpcProfession.Tavernkeeper: return NpcDialogueContent.Topics("talkconversation.9fd1795d54d660fc");
                case NpcProfession.Trader: return NpcDialogueContent.Topics("talkconversation.197bed55041cfdbf");
                case NpcProfession.Fisherman: return NpcDialogueContent.Topics("talkconversation.3acca26339e5a32e");
                case NpcProfession.Patron: return NpcDialogueContent.Topics("talkconversation.1230a460b1fcc83e");
                case NpcProfession.Harlot: return NpcDialogueContent.Topics("talkconversation.bbc2726437655a3a");
                case NpcProfession.Skald: return NpcDialogueContent.Topics("talkconversation.skald.low");
                default: return NpcDialogueContent.Topics("talkconversation.e5d9f6ff8fd6ffa1");
            }
        }

        /// <summary>
        /// Subdued residents get reflections plus low-mood topics; otherwise reflections plus
        /// role-specific lines, where each Lines array forms one topic whose second entry becomes a
        /// follow-up, except the skald, which adds a whole topic list.
        /// </summary>
        internal static List<string[]> ProfessionTopics(NpcProfession role, bool lowMood)
        {
            List<string[]> topics = ProfessionReflections(role);
            if (lowMood)
            {
                topics.AddRange(LowProfessionTopics(role));
                return topics;
            }

            switch (role)
            {
                case NpcProfession.Blacksmith:
                    topics.Add(NpcDialogueContent.Lines("talkconversation.380ad5a74e40514b"));
                    topics.Add(NpcDialogueContent.Lines("talkconversation.e8cd3cc052ecdedc"));
                    break;
                case NpcProfession.Tavernkeeper:
                    topics.Add(NpcDialogueContent.Lines("talkconversation.0d2c6b93605f7862"));
                    break;
                case NpcProfession.Trader:
                    topics.Add(NpcDialogueContent.Lines("talkconversation.dfd3c7dd654a11a3"));
                    break;
                case NpcProfession.Fisherman:
                    topics.Add(NpcDialogueContent.Lines("talkconversation.4a43672e67700566"));
                    break;
                case NpcProfession.Patron:
                    topics.Add(NpcDialogueContent.Lines("talkconversation.5869272d93c19b71"));
                    break;
                case NpcProfession.Harlot:
                    topics.Add(NpcDialogueContent.Lines("talkconversation.702d03d7ef007cab"));
                    break;
                case NpcProfession.Skald:
                    topics.AddRange(NpcDialogueContent.Topics("talkconversation.skald.normal"));
                    break;
                default:
                    topics.Add(NpcDialogueContent.Lines("talkconversation.9f9db6780c6ad7ed"));
                    break;
            }
            return topics;
        }

        /// <summary>
        /// A resident with a profession but no workplace gets only the missing-workplace line as a
        /// single topic, so every profession turn says it until a workplace exists. A null resident
        /// is treated as having no profession.
        /// </summary>
        internal static List<string[]> ProfessionTopics(RoleplayNpc npc, bool working, bool lowMood)
        {
            if (npc != null && npc.Profession != NpcProfession.None && !npc.HasWorkplace)
            {
                return new List<string[]> { new[] { NpcProfessionUtility.MissingWorkplaceLine(npc.Profession) } };
            }

            List<string[]> topics = ProfessionTopics(npc == null ? NpcProfession.None : npc.Profession, lowMood);
            if (npc != null && npc.Profession == NpcProfession.Harlot)
            {
                // Resting takes precedence over working when choosing the extra harlot lines;
                // neither set is added when the resident is neither resting nor working.
                if (NpcHarlotDuty.IsResting(npc))
                {
                    topics.Add(NpcDialogueContent.Lines("talkconversation.9aa39d8a26e0e530"));
                    topics.Add(NpcDialogueContent.Lines("talkconversation.e06bd27ec8f30338"));
                }
                else if (working)
                {
                    topics.Add(NpcDialogueContent.Lines("talkconversation.09a12dfc61217a26"));
                    topics.Add(NpcDialogueContent.Lines("talkconversation.e48ec78f3ecc9aaf"));
                }
            }
            return topics;
        }
    }
}
