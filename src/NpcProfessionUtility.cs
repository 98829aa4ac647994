/*
 * Turns NpcProfession values into player-facing text and converts them to and from lowercase
 * strings. Off-duty and refusal lines are chosen by priority: a missing workplace wins, then
 * harlot rest, then fisherman stock, then the profession default. Refusal lines for a failure
 * reason are picked by the first matching substring of the lowercased reason. NpcTradeDefinition
 * is a plain data holder for one trade entry.
 */
using System;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcProfessionUtility
    {
        internal static bool IsMerchant(NpcProfession profession)
        {
            // Exactly four professions count as merchants.
            switch (profession)
            {
                case NpcProfession.Trader:
                case NpcProfession.Tavernkeeper:
                case NpcProfession.Blacksmith:
                case NpcProfession.Fisherman:
                    return true;
                default:
                    return false;
            }
        }

        internal static string OffDutyLine(NpcProfession profession)
        {
            // The default branch covers None and every profession not listed.
            switch (profession)
            {
                case NpcProfession.Skald:
                    return "My songs can wait. Find me when I am back at my performance place.";
                case NpcProfession.Fisherman:
                    return "My line is put away for now. Find me when I am fishing again.";
                case NpcProfession.Blacksmith:
                    return "My hammer rests for now. Find me when I am back at the forge.";
                case NpcProfession.Tavernkeeper:
                    return "I am resting a while. Find me when I am back behind the counter.";
                case NpcProfession.Trader:
                    return "Trading can wait. Find me when I am back at my stall.";
                case NpcProfession.Harlot:
                    // In-character, never a diagnostic.
                    return "Not just now, dear. Come back when I am ready for company.";
                case NpcProfession.Patron:
                    return "No wagers just now. Let us enjoy the company instead.";
                default:
                    return "I am enjoying a little company before the day carries on.";
            }
        }

        // When a worker has no assigned workplace, the player is told what to fix.
        internal static string OffDutyLine(RoleplayNpc npc)
        {
            // A null npc skips the workplace and fisherman checks and ends with the None default
            // line.
            if (npc != null && !npc.HasWorkplace)
                return MissingWorkplaceLine(npc.Profession);
            if (NpcHarlotDuty.IsResting(npc))
                return "@rpnpc|harlot_done_today";
            if (npc != null && npc.Profession == NpcProfession.Fisherman)
                return NpcFisherStock.OffDuty(npc);
            return OffDutyLine(npc == null ? NpcProfession.None : npc.Profession);
        }

        internal static string MissingWorkplaceLine(NpcProfession profession)
        {
            return "@rpnpc|workplace_missing";
        }

        // Requests and assignments fail for many reasons; the player only
        // learns what is actionable, never the raw diagnostic.
        internal static string ServiceUnavailableLine(string reason)
        {
            // A null reason becomes empty, matches nothing and falls through to the final line.
            string value = reason == null ? string.Empty : reason.ToLowerInvariant();
            // A missing workplace outranks 'off duty', so check it first.
            if (value.Contains("no workplace is assigned"))
                return MissingWorkplaceLine(NpcProfession.Harlot);
            if (value.Contains("today's visit"))
                return "@rpnpc|harlot_done_today";
            if (value.Contains("off duty"))
                return "@rpnpc|harlot_off_duty";
            // "work area not loaded" returns here before the "not loaded" check below is reached.
            if (value.Contains("workplace") || value.Contains("work area"))
                return "@rpnpc|harlot_not_at_work";
            if (value.Contains("assigned") || value.Contains("not loaded") ||
                value.Contains("destroyed"))
                return "Sorry, my bed is not ready.";
            if (value.Contains("occupied") || value.Contains("lease") || value.Contains("reservation"))
                return "Someone is using my bed. Perhaps a little later?";
            if (value.Contains("accompanying") || value.Contains("meal") || value.Contains("settled"))
                return "Give me a moment, please. I am in the middle of something.";
            if (value.Contains("danger"))
                return "Not now. We should find shelter first.";
            return "Sorry, I cannot get to my bed right now. Could you check that the way is clear?";
        }

        internal static NpcProfession Parse(string value)
        {
            NpcProfession profession;
            // TryParse ignores case and also accepts numeric text, so IsDefined is what rejects a
            // value such as "42". Null, empty or unknown text gives None.
            if (!Enum.TryParse(value ?? string.Empty, true, out profession) ||
                !Enum.IsDefined(typeof(NpcProfession), profession))
                return NpcProfession.None;
            return profession;
        }

        internal static string Serialize(NpcProfession profession)
        {
            // None becomes empty, which Parse maps back to None; other names become lowercase and
            // parse back because parsing ignores case.
            return profession == NpcProfession.None ? string.Empty : profession.ToString().ToLowerInvariant();
        }

        internal static string InteractionText(NpcProfession profession)
        {
            switch (profession)
            {
                case NpcProfession.Skald:
                    return "Perform a song or story (5 coins)";
                case NpcProfession.Fisherman:
                    return "Show me today's fish";
                case NpcProfession.Harlot:
                    return "I want to have fun";
                case NpcProfession.Trader:
                    return "I want to browse your goods";
                case NpcProfession.Tavernkeeper:
                    return "What is on the menu?";
                case NpcProfession.Blacksmith:
                    return "Let me see your metalwork and supplies";
                case NpcProfession.Patron:
                    return "Care for a wager?";
                default:
                    // None and every unlisted profession fall back to the wardrobe text.
                    return "Open wardrobe";
            }
        }
    }

    /// <summary>
    /// Holds the data for one trade entry. Stack defaults to 1 and every other number defaults to
    /// 0.
    /// </summary>
    internal sealed class NpcTradeDefinition
    {
        internal string Prefab;
        internal int Stack = 1;
        internal int Price;
        internal int Minimum;
        internal int Maximum;
        internal int Tier;
        internal int Weight;
        internal NpcProfession Profession;
    }
}
