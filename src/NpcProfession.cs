/*
 * Enumerates professions, with None as zero, and three wellbeing events.
 */
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    public enum NpcProfession
    {
        None = 0,
        Harlot = 1,
        Trader = 2,
        Patron = 3,
        Tavernkeeper = 4,
        Blacksmith = 5,
        Fisherman = 6,
        Skald = 7
    }

    internal enum NpcWellbeingEvent
    {
        Meal = 0,
        Conversation = 1,
        Work = 2
    }
}
