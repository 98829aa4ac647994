/*
 * Builds a per-conversation voice from an NPC's personality trait, its relationship with the
 * asking player and a wellbeing assessment, then turns these into dotted dialogue pool keys. Read
 * resolves the asker, brings the relationship up to the current day and reduces it to a bond word.
 * ReactionPool and Reply compose keys from trait, bond and mood. Reply also picks a line through
 * the continuity chooser, records diagnostics and returns a snapshot of the chosen text.
 */
namespace RoleplayNPCs
{
    /// <summary>One durable character sketch. Moods and needs influence how a trait expresses, but never become the trait itself.</summary>
    internal sealed class NpcEmotionalVoice
    {
        internal readonly string Trait;
        internal readonly string Bond;
        internal readonly bool Subdued;
        internal readonly NpcWellbeingAssessment Mood;

        private NpcEmotionalVoice(string trait, string bond, NpcWellbeingAssessment mood)
        {
            Trait = trait;
            Bond = bond;
            Mood = mood;
            // ReactionPool reads this cached flag rather than going back to Mood.
            Subdued = mood.Subdued;
        }

        internal static NpcEmotionalVoice Read(RoleplayNpc npc, ZDOID character, NpcWellbeingAssessment mood)
        {
            Player player = NpcRelationships.Character(character);
            // The relationship is null when the character does not resolve to a player, or when no
            // stored relationship matches that player's id.
            NpcRelationship relationship = player == null ? null : NpcRelationships.Find(NpcRelationships.Read(npc), NpcRelationships.PlayerId(player));
            if (relationship != null)
                NpcRelationshipPolicy.Advance(relationship, NpcRelationships.Day);
            // A missing relationship and an Acquaintance both map to "ordinary"; any other kind
            // becomes its lowercase enum name.
            string bond = relationship == null || relationship.kind == NpcRelationKind.Acquaintance
                ? "ordinary" : relationship.kind.ToString().ToLowerInvariant();
            return new NpcEmotionalVoice(npc.Personality.ToString().ToLowerInvariant(), bond, mood);
        }

        internal string ReactionPool(string eventName)
        {
            string attitude = Subdued ? "subdued" : "neutral";
            // Example: eventName "greet", trait "grumpy", bond "ordinary", not subdued gives
            // "reaction.greet.voice.grumpy.ordinary.neutral".
            return "reaction." + eventName + ".voice." + Trait + "." + Bond + "." + attitude;
        }

        /// <summary>Direct mood questions get explicit emotional awareness, while actions remain body-anchored.</summary>
        internal static string Reply(RoleplayNpc npc, ZDOID character)
        {
            NpcEmotionalVoice voice = Read(npc, character, NpcWellbeing.Assess(npc));
            string concern = voice.Mood.Concern;
            // A rain concern while the NPC is currently covered switches to the rain_recovery pool
            // instead.
            if (concern == "rain" && NpcShelter.Covered(npc)) concern = "rain_recovery";
            // Unlike ReactionPool, this key carries no subdued or neutral suffix.
            string pool = "emotion.mood." + concern + "." + voice.Trait + "." + voice.Bond;
            string[] lines = NpcDialogueContent.Lines(pool);
            string reply = lines[NpcDialogueContinuity.Choose(npc, lines)];
            NpcDialogueDiagnostics.Record(npc, "player/mood question", "explicit question; concern=" + concern
                + "; current cover checked for rain recovery; trait=" + voice.Trait + "; actual asker bond=" + voice.Bond,
                reply, voice.Mood, null, pool, lines.Length, lines.Length);
            return NpcDialogueContent.Snapshot(reply);
        }
    }
}
