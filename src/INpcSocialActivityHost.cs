/*
 * Declares what one side of a social exchange provides, with the partner passed as another host:
 * planning the exchange, greeting, indexed lines, completion with an intent, and cancel, release
 * and interrupt callbacks. Temperament numbering starts at 1, so 0 names no temperament.
 */
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal interface INpcSocialActivityHost
    {
        NpcConversationPlan CreateExchange(INpcSocialActivityHost listener);
        float Greet(Transform target);
        void Speak(string line, int index, INpcSocialActivityHost listener);
        void Completed(INpcSocialActivityHost listener, NpcConversationIntent intent);
        void ClearSpeech();
        void Cancelled(Transform target, bool workplace);
        void ReservationReleased();
        void Interrupted();
    }

    internal enum NpcRelationKind
    {
        Acquaintance = 0,
        Friend = 1,
        Rival = 2,
        Spouse = 3
    }

    public enum NpcRelationMode
    {
        Legacy = 0,
        Auto = 1,
        Fixed = 2
    }

    internal enum NpcTemperament
    {
        Grumpy = 1,
        Cheerful = 2,
        Stern = 3,
        Kind = 4,
        Reserved = 5,
        Worrier = 6
    }

}
