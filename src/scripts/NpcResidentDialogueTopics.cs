/*
 * Builds dialogue topic lists for each temperament and a replacement table for the Harlot
 * profession, registering a translation for every answer line when the type first initializes. The
 * static constructor loads the topics for six temperaments and the two replacement line sets, and
 * registers each line with NpcDialogue. EnsureLoaded lets callers force that initialization. For
 * returns the topics for a temperament, falling back to Reserved, and the two-argument overload
 * swaps in Harlot alternatives by matching each topic's first answer.
 */
using System.Collections.Generic;

namespace RoleplayNPCs
{
    internal static class NpcResidentDialogueTopics
    {
        /// <summary>
        /// Filled once per temperament. For uses only its keys, to decide which temperament name to
        /// load.
        /// </summary>
        private static readonly Dictionary<NpcTemperament,
            List<string[]>> Topics =
            new Dictionary<NpcTemperament, List<string[]>>();
        private static readonly Dictionary<string, string[]> HarlotAlternatives =
            new Dictionary<string, string[]>();

        static NpcResidentDialogueTopics ()
        {
            NpcTemperament[] traits = {
                NpcTemperament.Grumpy, NpcTemperament.Cheerful, NpcTemperament.Stern,
                NpcTemperament.Kind, NpcTemperament.Reserved, NpcTemperament.Worrier
            };
            foreach (NpcTemperament trait in traits)
            {
                List<string[]> topics = NpcDialogueContent.DefaultTopics(
                    "personal." + trait.ToString().ToLowerInvariant());
                Topics.Add(trait, topics);
                foreach (string[] answers in topics)
                    foreach (string answer in answers)
                        NpcDialogue.RegisterRelationshipTranslation(
                            answer, NpcDialogueContent.DefaultRussian(answer));
            }

            // Each key is the first answer of a default topic, and its value is the full answer
            // array that replaces that topic for Harlot residents.
            HarlotAlternatives.Add(NpcDialogueContent.Key("personal.05a96dd9da32f5d7"),
                NpcDialogueContent.Lines("personal.harlot.0"));
            HarlotAlternatives.Add(NpcDialogueContent.Key("personal.bfcf0cadd2fd1017"),
                NpcDialogueContent.Lines("personal.harlot.1"));
            foreach (string[] answers in HarlotAlternatives.Values)
                foreach (string answer in answers)
                    NpcDialogue.RegisterRelationshipTranslation(answer,
                        NpcDialogueContent.DefaultRussian(answer));

            // These two single lines belong to no topic list, but they still get a translation
            // registered here.
            string[] flattering = new[] { NpcDialogueContent.Key("personal.0e70d0c67f311157") };
            string[] short_answer = new[] { NpcDialogueContent.Key("personal.7a53b6832177f2d8") };
            NpcDialogue.RegisterRelationshipTranslation(flattering[0],
                NpcDialogueContent.DefaultRussian(flattering[0]));
            NpcDialogue.RegisterRelationshipTranslation(short_answer[0],
                NpcDialogueContent.DefaultRussian(short_answer[0]));
        }

        /// <summary>
        /// An empty body still does work: the first call runs the static constructor if it has not
        /// yet run, so every translation above is registered before any lookup.
        /// </summary>
        internal static void EnsureLoaded () { }

        internal static List<string[]> For (NpcTemperament trait)
        {
            // A temperament outside the six loaded ones is looked up under the reserved name
            // instead.
            return NpcDialogueContent.Topics(
                "personal." + (Topics.ContainsKey(trait) ? trait
                    : NpcTemperament.Reserved).ToString().ToLowerInvariant());
        }

        internal static List<string[]> For (NpcTemperament trait, NpcProfession role)
        {
            List<string[]> topics = For(trait);
            if (role == NpcProfession.Harlot)
                for (int index = 0; index < topics.Count; index++)
                {
                    string[] replacement;
                    // Matching uses the first answer of each topic. A match replaces the whole
                    // answer array at that position in the returned list, and topics without a
                    // match stay as they are.
                    if (HarlotAlternatives.TryGetValue(topics[index][0], out replacement))
                        topics[index] = replacement;
                }
            return topics;
        }
    }
}
