using UnityEngine;

namespace RoleplayNPCs
{
    internal sealed class NpcPlayerDialogueReply
    {
        internal readonly string Text;
        internal readonly float Duration;

        internal NpcPlayerDialogueReply(string text, float duration)
        {
            Text = text;
            Duration = duration;
        }
    }

    /// <summary>
    /// Complete, ordered reply selection for one player address. This is the
    /// final shared application boundary between backend conversation state
    /// and both dialogue surfaces; presentation layers only decide how to show
    /// or speak the resulting reply.
    /// </summary>
    internal static class NpcPlayerDialogue
    {
        internal static NpcPlayerDialogueReply Handle(
            RoleplayNpc npc, ZDOID characterId, bool working, bool mood)
        {
            var ai = npc.GetComponent<RoleplayNpcAI>();
            // A world reaction returns before any conversation state, relationship or stock is
            // touched.
            if (ai != null && ai.IsWorldReactionActive)
            {
                // Emergency life safety outranks optional conversation. Keep
                // the resident's current objective; do not repeat a one-shot
                // ordinary reply after their danger/injury condition ends.
                NpcTalkConversation.Interrupt(npc, characterId);
                NpcDialogueDiagnostics.Record(
                    npc, "player/danger", "world reaction takes priority over optional dialogue",
                    "Stay close to shelter. There is danger nearby.",
                    null, null, null, 0, 0);
                // This fixed line goes to the player as is, and the same text is recorded above.
                return new NpcPlayerDialogueReply("Stay close to shelter. There is danger nearby.", 6f);
            }

            // The emotional reply is chosen before the conversation is interrupted, so it is drawn
            // from the state as it stood. This path skips Supported and does not refresh the
            // pending answer.
            if (mood)
            {
                string emotional = NpcEmotionalVoice.Reply(npc, characterId);
                NpcTalkConversation.Interrupt(npc, characterId);
                NpcRelationships.Talk(npc, characterId);
                return new NpcPlayerDialogueReply(emotional, 8f);
            }

            // A single assessment is shared by every branch below, so they all judge the same
            // wellbeing.
            var assessment = NpcWellbeing.Assess(npc);
            string line;
            // Priority from here on is: stock outcome, an ongoing conversation, weather, spouse,
            // context or equipment, general relationship, tension, then the next conversation
            // line. The first one that produces a line wins.
            if (working && NpcProfessionUtility.IsMerchant(npc.Profession))
            {
                // Restocking runs before the recorded outcome is read.
                NpcTraderStock.EnsureRestocked(npc);
                if (NpcDialogue.TryStockOutcome(npc, out line))
                {
                    NpcTalkConversation.Interrupt(npc, characterId);
                    NpcDialogueDiagnostics.Record(
                        npc, "player/stock outcome",
                        "working merchant; actual recorded stock request outcome",
                        line, assessment, null, null, 0, 0);
                    return Supported(npc, characterId, line, 6f);
                }
            }
            if (NpcTalkConversation.Continue(npc, characterId, working, out line))
                return Supported(npc, characterId, line, 8f);

            if (NpcDialogue.TryWeatherTalk(npc, assessment, out line))
                return Supported(npc, characterId, line, 8f);

            bool hasSpouse;
            if (NpcRelationshipDialogue.TrySpouseTalk(npc, characterId, working, assessment,
                                                      out hasSpouse, out line))
                return Supported(npc, characterId, line, 8f);
            // When context is not allowed, neither the equipment line nor the context line is
            // tried. A subdued resident gets the equipment line in place of the context line.
            if (NpcTalkConversation.AllowContext(npc, characterId) &&
                (assessment.Subdued ? NpcDialogue.TryEquipmentLine(npc, characterId, assessment, out line)
                         : NpcDialogue.TryContextLine(npc, characterId, out line)))
                return Supported(npc, characterId, line, 6f);

            // hasSpouse is set by the spouse attempt even when it yields no line. A resident with
            // a spouse therefore never falls through to general relationship talk.
            if (!hasSpouse && NpcRelationshipDialogue.TryTalk(npc, characterId, working, out line))
                return Supported(npc, characterId, line, 8f);

            // These last two replies bypass Supported. Talk here is given the chosen intent, and
            // the pending answer is not refreshed.
            var intent = NpcRelationships.SelectTalkIntent(npc, characterId, assessment);
            var contact = NpcRelationships.Talk(npc, characterId, intent);
            if (contact.Applied && contact.Tension)
                return new NpcPlayerDialogueReply(
                    NpcTensionDialogue.Player(npc, characterId, working, assessment, intent),
                    8f);

            return new NpcPlayerDialogueReply(
                NpcTalkConversation.Next(npc, characterId, working, assessment),
                8f);
        }

        static NpcPlayerDialogueReply Supported(
            RoleplayNpc npc, ZDOID character, string text, float duration)
        {
            // The tuple was selected before its turn; spend only shared
            // friendship/intention, then choose the next fresh answer.
            NpcRelationships.Talk(npc, character);
            // This must follow Talk so that the next pending answer is chosen after this turn's
            // relationship change.
            NpcTalkConversation.RefreshPending(npc, character);
            return new NpcPlayerDialogueReply(text, duration);
        }
    }
}
