/*
 * Builds dialogue for moments of visible tension, choosing a fixed set of lines by the speaker's
 * personality and recording the choice for diagnostics. For a player, the first line is spoken at
 * once and the second is queued as that player's follow-up, so a later Continue can deliver it;
 * between two residents the whole set is returned as the exchange and logged for both of them.
 */
namespace RoleplayNPCs
{
    internal static class NpcTensionDialogue
    {
        internal static string Player(RoleplayNpc npc, global::ZDOID visitor, bool working, NpcWellbeingAssessment mood, NpcConversationIntent intent)
        {
            // The key uses the personality name in lower invariant case; the line set needs at
            // least two entries because index 1 is queued.
            string key = "contact.tension.player." + npc.Personality.ToString().ToLowerInvariant();
            string[] lines = NpcDialogueContent.Lines(key);
            NpcDialogueDiagnostics.Record(npc, "player/visible tension", intent.Evidence + "; respectful pause", lines[0], mood, null, key, 1, 1);
            NpcTalkConversation.QueueFollowup(npc, visitor, working, lines[1]);
            return NpcDialogueContent.Snapshot(lines[0]);
        }

        internal static string[] Exchange(RoleplayNpc opener, RoleplayNpc responder, NpcConversationIntent intent)
        {
            string key = "contact.tension.exchange." + opener.Personality.ToString().ToLowerInvariant();
            string[] lines = NpcDialogueContent.Lines(key);
            NpcDialogueDiagnostics.Record(opener, "npc/visible tension", intent.Evidence + "; respectful pause", lines[0], NpcWellbeing.Assess(opener), responder.DisplayName, key, 1, 1);
            // Both residents record the opener's first line, each naming the other as partner.
            NpcDialogueDiagnostics.Record(responder, "npc/visible tension reply", intent.Evidence + "; acknowledge expressed boundary", lines[0], NpcWellbeing.Assess(responder), opener.DisplayName, key, 1, 1);
            NpcDialogueDiagnostics.Exchange(opener, lines);
            NpcDialogueDiagnostics.Exchange(responder, lines);
            return lines;
        }
    }
}
