/*
 * Pairs a skald listener id with whether it is eligible.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    internal struct NpcSkaldListenerObservation
    {
        internal NpcSkaldListenerId Id;
        internal bool Eligible;
    }
}
