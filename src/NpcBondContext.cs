/*
 * Reduces a relationship to a closeness stage and a history tag that dialogue filters match
 * against. Stage cutoffs are below 35 for new, below 70 for familiar, otherwise close. For
 * example, closeness 50 gives familiar.
 */
namespace RoleplayNPCs
{
    // A compact relationship window. It lets personal dialogue distinguish a
    // reconnected relationship from an ongoing repair.
    internal sealed class NpcBondContext
    {
        internal readonly string Stage;
        internal readonly string History;

        private NpcBondContext(string stage, string history)
        {
            Stage = stage;
            History = history;
        }

        internal static NpcBondContext Read(NpcRelationship relation, int day)
        {
            string stage = relation.closeness < 35 ? "new" : relation.closeness < 70 ? "familiar" : "close";
            if (day < 0 || day < relation.updatedDay || relation.contactDay > day || relation.talkDay > day
                || relation.lastNegativeDay > day || relation.lastPositiveDay > day) {
                return new NpcBondContext(stage, "any"); // Stale data or clock skew.
            }
            // Example: contact on day 10 and today day 14 gives a 4-day gap, which is more than 3,
            // so the history is reconnecting. That tag wins over repairing.
            bool gap = relation.talkDay >= 0 && (long)day - relation.contactDay > 3;
            // Repair needs at least two recovery days and a positive day after the last negative
            // one. That positive day must be no more than one day ago.
            bool repair = relation.negativeDays > 0 && relation.lastNegativeDay >= 0 && relation.recoveryDays >= 2
                          && relation.lastPositiveDay > relation.lastNegativeDay
                          && !((long)day - relation.lastPositiveDay > 1);
            return new NpcBondContext(stage, gap ? "reconnecting" : repair ? "repairing" : "any");
        }

        internal bool Matches(string value)
        {
            // An empty or "any" filter always matches. Otherwise the filter must equal the stage
            // or the history.
            return string.IsNullOrEmpty(value) || value == "any" || value == Stage || value == History;
        }

        internal static bool Valid(string value)
        {
            return string.IsNullOrEmpty(value) || value == "any" || value == "new" || value == "familiar"
                   || value == "close" || value == "reconnecting" || value == "repairing";
        }
    }
}
