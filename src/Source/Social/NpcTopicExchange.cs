/*
 * Looks up the reply exchange that belongs to an opening line in one of three dialogue banks:
 * shared, profession and support.
 */
namespace RoleplayNPCs
{
    /// <summary>
    ///Immutable external dialogue authored as structured data and compiled into a content-addressed bank.
    /// </summary>
    internal static class NpcTopicExchange
    {
        internal static string[] Shared(string opening)
        {
            return NpcDialogueContent.FindExchange("exchange.shared", opening);
        }

        internal static string[] Profession(string reflection)
        {
            // The missing-workplace line is not searched for in the profession bank; it maps
            // directly to the fixed workplace conversation.
            if (reflection == NpcDialogueContent.Key("event.workplace_missing")) { return NpcDialogueContent.Lines("conversation.workplace"); }
            return NpcDialogueContent.FindExchange("exchange.profession", reflection);
        }

        internal static string[] Support(string opening)
        {
            return NpcDialogueContent.FindExchange("exchange.support", opening);
        }
    }
}
