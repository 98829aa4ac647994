/*
 * Loads a JSON catalog of relationship dialogue embedded in the assembly, validates it once, and
 * registers its translation pairs with NpcDialogue. Choose is the shared selector. It ages the
 * relationship record and derives a mood filter from spouse happiness and wellbeing. It then
 * filters entries by kind, mode, mood, trait, bond and profession and picks one at random,
 * avoiding the last eight ids for that partner and mode. TryTalk and TrySpouseTalk turn a two-line
 * talk entry into an opening line plus a queued follow-up, while Exchange returns four-line
 * exchanges between NPCs and falls back to NpcMoodDialogue. Per-NPC cooldowns and recent-line
 * history live in a weak table keyed by the NPC object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;

namespace RoleplayNPCs
{
    // Relationship lines loaded from an embedded catalog. Ordinary talk toward a player
    // happens at most once per NPC every 120 seconds.
    internal static class NpcRelationshipDialogue
    {
        /// <summary>
        /// Validation requires kind to name an NpcRelationKind, mode to be talk or exchange, and en
        /// and ru to be parallel arrays of two lines for talk or four for exchange; an empty trait
        /// or profession places no restriction.
        /// </summary>
        [Serializable] internal sealed class Entry { public string id; public string kind, mood, mode, trait, profession, partnerProfession, bond; public string[] en, ru; }
        [Serializable] internal sealed class Utterance { public string id, en, ru; }
        [Serializable] internal sealed class Catalog { public int version; public Entry[] entries; public Utterance[] utterances; }
        private sealed class Recent
        {
            /// <summary>
            /// Time.time before which TryTalk will not start another relationship talk; it is zero
            /// on a fresh memory, so the first talk is allowed at once.
            /// </summary>
            internal float NextTalk;
            // Recent entry ids per partner and mode.
            internal readonly Dictionary<string, List<string>> Last = new Dictionary<string, List<string>>();
        }

        private static Catalog _catalog;
        /// <summary>
        /// Set before the load attempt, so a failed load is never retried and _catalog stays null
        /// from then on.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Entries live only as long as their NPC object, so destroyed NPCs drop their memory
        /// without explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<RoleplayNpc, Recent> Memories =
            new ConditionalWeakTable<RoleplayNpc, Recent>();

        internal static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                // A missing resource yields a null stream, which makes StreamReader throw; that
                // lands in the catch below like any validation failure.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "RoleplayNPCs.RelationshipDialogue.json"))
                using (var r = new StreamReader(s))
                    _catalog = JsonConvert.DeserializeObject<Catalog>(r.ReadToEnd(),
                        new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.None,
                            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                        });
                if (_catalog == null || _catalog.version != 1 || _catalog.entries == null)
                    throw new FormatException("Unsupported dialogue catalog");
                // One id set spans entries and utterances, so an utterance may not reuse an entry
                // id either.
                var seen = new HashSet<string>();
                foreach (var e in _catalog.entries)
                {
                    NpcRelationKind kind;
                    // Enum.IsDefined rejects numeric kinds such as "9" that parse but name no
                    // member; partnerProfession is allowed only on exchange entries because talk
                    // lookups pass no listener and could never match it.
                    if (e == null || string.IsNullOrEmpty(e.id) || !seen.Add(e.id) ||
                        !Enum.TryParse(e.kind, out kind) || !Enum.IsDefined(typeof(NpcRelationKind), kind) ||
                        (e.mode != "talk" && e.mode != "exchange") ||
                        (e.mood != "any" && e.mood != "content" && e.mood != "neutral" && e.mood != "lonely" && e.mood != "strained") ||
                        (!string.IsNullOrEmpty(e.trait) && Array.IndexOf(new string[] { "Grumpy", "Cheerful", "Stern", "Kind", "Reserved", "Worrier" }, e.trait) < 0) ||
                        !ValidProfession(e.profession) || !ValidProfession(e.partnerProfession) ||
                        !NpcBondContext.Valid(e.bond) ||
                        (!string.IsNullOrEmpty(e.partnerProfession) && e.mode != "exchange") ||
                        e.en == null || e.ru == null || e.en.Length != (e.mode == "talk" ? 2 : 4) ||
                        e.en.Length != e.ru.Length)
                        throw new FormatException("Invalid dialogue entry");
                    for (int i = 0; i < e.en.Length; i++)
                        if (string.IsNullOrEmpty(e.en[i]) || string.IsNullOrEmpty(e.ru[i]))
                            throw new FormatException("Empty dialogue line");
                }

                if (_catalog.utterances != null)
                    foreach (var u in _catalog.utterances)
                        if (u == null || string.IsNullOrEmpty(u.id) || !seen.Add(u.id) ||
                            string.IsNullOrEmpty(u.en) || string.IsNullOrEmpty(u.ru))
                            throw new FormatException("Invalid contextual utterance");
                if (_catalog.utterances == null)
                    throw new FormatException("Missing contextual utterances");
                // Every concern in this list needs a mood_ utterance, and missing any one disables
                // the whole catalog.
                foreach (var concern in new[] { "unknown", "spouse", "rain", "content", "meal", "fire", "social", "work", "roof" })
                    if (Array.Exists(_catalog.utterances,
                            u => u.id == "mood_" + concern) == false)
                        throw new FormatException("Missing mood reply: " + concern);
                // Registration starts only after all validation above has passed, so a rejected
                // catalog registers no translations.
                foreach (var u in _catalog.utterances)
                    NpcDialogue.RegisterContextTranslation(u.id, u.en, u.ru);
                foreach (var e in _catalog.entries)
                    for (int i = 0; i < e.en.Length; i++)
                        NpcDialogue.RegisterRelationshipTranslation(e.en[i], e.ru[i]);
            }
            catch (Exception e)
            {
                // Any failure leaves the catalog null, and Choose then returns null on every call.
                _catalog = null;
                RoleplayNPCPlugin.Log.LogWarning("Relationship dialogue unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the English lines of one matching entry, or null when the catalog is
        /// unavailable, no relationship to partner exists or no entry fits; listener is passed only
        /// for exchanges and affects the mood filter, profession matching and diagnostics.
        /// </summary>
        private static string[] Choose(RoleplayNpc npc, string partner, string mode,
            NpcWellbeingAssessment wellbeing = null, RoleplayNpc listener = null)
        {
            EnsureLoaded();
            if (_catalog == null) return null;
            var rel = NpcRelationships.Find(NpcRelationships.Read(npc), partner);
            if (rel == null) return null;
            // Applies absence decay up to today before closeness and happiness are read, so the
            // filters see current values.
            NpcRelationshipPolicy.Advance(rel, NpcRelationships.Day);
            var bond = NpcBondContext.Read(rel, NpcRelationships.Day);
            var hostWellbeing = wellbeing ?? NpcWellbeing.Assess(npc);
            // Only spouses can reach lonely or content; every other kind is strained when the host
            // is subdued and neutral otherwise.
            string status = rel.kind == NpcRelationKind.Spouse
                    ? Mood(rel.happiness, hostWellbeing)
                    : hostWellbeing.Subdued ? "strained" : "neutral";
            // A content host is downgraded unless the listener is also content, judged with the
            // same stored happiness but the listener's own wellbeing: happiness 80 with a listener
            // score of 60 gives neutral, so status becomes neutral.
            if (listener != null && status != "lonely")
            {
                string listenerStatus = Mood(rel.happiness, NpcWellbeing.Assess(listener));
                if (status == "content" && listenerStatus != "content")
                    status = "neutral";
            }
            var memory = Memories.GetOrCreateValue(npc);
            // Eight lines per situation, not one global list: a contextual exchange and an ordinary
            // greeting toward the same player are independent conversations.
            string memoryKey = partner + ":" + mode;
            List<string> previous;
            if (!memory.Last.TryGetValue(memoryKey, out previous))
            {
                // A world path can contain many distinct player identities over its lifetime.
                // Contextual phrase variety does not justify retaining them indefinitely.
                if (memory.Last.Count >= 128)
                    memory.Last.Clear();
                previous = new List<string>();
                memory.Last[memoryKey] = previous;
            }
            var candidates = new List<Entry>();
            foreach (var entry in _catalog.entries)
                if (entry.kind == rel.kind.ToString() && entry.mode == mode &&
                    (entry.mood == "any" || entry.mood == status) &&
                    (string.IsNullOrEmpty(entry.trait) || entry.trait == npc.Personality.ToString()) &&
                    bond.Matches(entry.bond) &&
                    MatchesProfession(entry, npc.Profession,
                        listener == null ? (NpcProfession?)null : listener.Profession))
                    candidates.Add(entry);
            if (candidates.Count == 0) return null;
            // The loop below terminates because an empty history leaves every candidate unused,
            // and candidates is non-empty here.
            var unused = candidates.FindAll(e => !previous.Contains(e.id));
            // Forget the oldest lines until an unused candidate remains.
            while (unused.Count == 0)
            {
                previous.RemoveAt(0);
                unused = candidates.FindAll(e => !previous.Contains(e.id));
            }
            // True when the most recent line was a trait-restricted (voice) entry that is still a
            // candidate.
            bool previousWasVoice = previous.Count > 0 && candidates.Exists(e =>
                e.id == previous[previous.Count - 1] && !string.IsNullOrEmpty(e.trait));
            var preferred = unused.FindAll(e => (!string.IsNullOrEmpty(e.trait)) != previousWasVoice);
            // A bond entry matching the current history beats alternation; otherwise the pool
            // flips between voice and shared lines relative to the last one, so after a Grumpy
            // line only untraited unused entries remain, if any exist.
            var historyMatched = unused.FindAll(e => bond.History != "any" && e.bond == bond.History);
            if (historyMatched.Count > 0)
                unused = historyMatched;
            else if (preferred.Count > 0)
                unused = preferred;
            // This second pass runs after a voice line or when no voice entries exist at all,
            // alternating bond-specific and general lines the same way, then narrowing again to
            // history matches.
            if (previousWasVoice || !candidates.Exists(e => !string.IsNullOrEmpty(e.trait)))
            {
                bool previousWasBond = previous.Count > 0 && candidates.Exists(e =>
                    e.id == previous[previous.Count - 1] && !string.IsNullOrEmpty(e.bond));
                var aspectPreferred = unused.FindAll(e => (!string.IsNullOrEmpty(e.bond)) != previousWasBond);
                if (aspectPreferred.Count > 0)
                    unused = aspectPreferred;
                var matched = unused.FindAll(e => e.bond == bond.History && bond.History != "any");
                if (matched.Count > 0) unused = matched;
            }
            // Integer Random.Range excludes the upper bound, so every index of unused is
            // reachable.
            var entryChosen = unused[UnityEngine.Random.Range(0, unused.Count)];
            previous.Add(entryChosen.id);
            // Keeps at most eight recent ids per key; with eight or fewer candidates, the removal
            // loop above recycles the oldest ones.
            if (previous.Count > 8)
                previous.RemoveAt(0);
            // Counts logged are the full candidate list and the final narrowed pool; wellbeing is
            // reassessed when the caller passed none.
            NpcDialogueDiagnostics.Record(npc, "relationship/" + mode,
                "kind=" + rel.kind + "; closeness=" + rel.closeness + "; stage=" + bond.Stage +
                "; history=" + bond.History + "; matched bond=" + (entryChosen.bond ?? "any") +
                "; happiness=" + rel.happiness + "; mood filter=" + status +
                "; matched trait=" + (entryChosen.trait ?? "any") + "; matched role=" +
                (entryChosen.profession ?? "any") + "; partner role=" +
                (entryChosen.partnerProfession ?? "any") +
                "; recent exclusion and voice/shared alternation; entry=" + entryChosen.id,
                entryChosen.en[0], wellbeing ?? NpcWellbeing.Assess(npc), partner, "relationship." + entryChosen.id,
                candidates.Count, unused.Count);
            if (listener != null)
            {
                NpcDialogueDiagnostics.Record(listener, "relationship/listener",
                    "selected by " + npc.DisplayName + "; entry=" + entryChosen.id +
                        "; kind=" + rel.kind + "; mood filter=" + status,
                    entryChosen.en[0], NpcWellbeing.Assess(listener), npc.DisplayName,
                    "relationship." + entryChosen.id, candidates.Count, unused.Count);
                NpcDialogueDiagnostics.Exchange(npc, entryChosen.en);
                NpcDialogueDiagnostics.Exchange(listener, entryChosen.en);
            }
            // Always the English array; the Russian lines are available through the translations
            // registered at load.
            return entryChosen.en;
        }

        /// <summary>
        /// Empty means unrestricted; the round-trip ToString check rejects numeric strings such as
        /// "3" that parse to a defined member but are not its exact name.
        /// </summary>
        private static bool ValidProfession(string value)
        {
            NpcProfession profession;
            return string.IsNullOrEmpty(value) || (Enum.TryParse(value, out profession) &&
                Enum.IsDefined(typeof(NpcProfession), profession) && profession.ToString() == value);
        }

        // A profession restriction is independent from mood, bond, and trait restrictions.
        // Partner-specific entries require the selected partner's exact catalogue profession.
        internal static bool MatchesProfession(Entry entry, NpcProfession speaker, NpcProfession? listener)
        {
            // Talk calls pass a null listener, so any entry with partnerProfession fails here for
            // them.
            return (string.IsNullOrEmpty(entry.profession) ||
                entry.profession == speaker.ToString()) &&
                (string.IsNullOrEmpty(entry.partnerProfession) ||
                 (listener.HasValue && entry.partnerProfession == listener.Value.ToString()));
        }

        private static string Mood(int happiness, NpcWellbeingAssessment wellbeing)
        {
            // Low happiness wins over wellbeing, so happiness 20 is lonely even for a thriving
            // NPC; content needs happiness and a known score both at least 70, so happiness 75
            // with score 65 is neutral.
            if (happiness < 30) return "lonely";
            if (wellbeing.Subdued) return "strained";
            return happiness >= 70 && wellbeing.Known && wellbeing.Score >= 70 ? "content" : "neutral";
        }

        // Returns the host's local opening line and queues the entry's second line as a follow-up.
        internal static bool TryTalk(RoleplayNpc npc, ZDOID character, bool working, out string line)
        {
            line = null;
            var player = NpcRelationships.Character(character);
            if (player == null) return false;
            var memory = Memories.GetOrCreateValue(npc);
            // The cooldown is checked before choosing and set only when a line is found, so an NPC
            // with no matching entry can try again on the next call.
            if (Time.time < memory.NextTalk) return false;
            var choice = Choose(npc, NpcRelationships.PlayerId(player), "talk");
            if (choice == null) return false;
            memory.NextTalk = Time.time + 120f;
            // Validated talk entries have exactly two lines, so index 1 is always present.
            NpcTalkConversation.QueueFollowup(npc, character, working, choice[1]);
            line = choice[0];
            return true;
        }

        // Occasional couple-only additions. False lets the ordinary mood/presence pools continue.
        internal static bool TrySpouseTalk(RoleplayNpc npc, ZDOID character, bool working,
            NpcWellbeingAssessment wellbeing, out bool spouse, out string line)
        {
            line = null;
            var player = NpcRelationships.Character(character);
            string id = player == null ? null : NpcRelationships.PlayerId(player);
            var rel = id == null ? null : NpcRelationships.Find(NpcRelationships.Read(npc), id);
            spouse = rel != null && rel.kind == NpcRelationKind.Spouse;
            if (!spouse || UnityEngine.Random.Range(0, 10) >= 7) return false;
            var choice = Choose(npc, id, "talk", wellbeing);
            if (choice == null) return false;
            NpcTalkConversation.QueueFollowup(npc, character, working, choice[1]);
            line = choice[0];
            return true;
        }

        // Returns the English lines of an exchange between two NPCs, or null when none applies.
        internal static string[] Exchange(RoleplayNpc a, RoleplayNpc b)
        {
            if (a == null || b == null) return null;
            // Only a's record of b is consulted; b's own record is not read.
            string id = NpcRelationships.NpcId(b);
            var rel = NpcRelationships.Find(NpcRelationships.Read(a), id);
            // Spouses try a relationship exchange 70% of the time, with the mood exchange as
            // fallback; other pairs take a mood exchange first and otherwise a relationship
            // exchange one time in three.
            if (rel != null && rel.kind == NpcRelationKind.Spouse)
                return (UnityEngine.Random.Range(0, 10) < 7 ? Choose(a, id, "exchange", null, b) : null) ??
                    NpcMoodDialogue.Exchange(a, b);
            var mood = NpcMoodDialogue.Exchange(a, b);
            if (mood != null) return mood;
            if (rel == null || UnityEngine.Random.Range(0, 3) != 0) return null;
            return Choose(a, id, "exchange", null, b);
        }
    }
}
