/*
 * Declares the host a skald session drives: a clock, a hold check that reports its reason,
 * listener observations, cues spoken with time remaining, per-listener awards at a rate, and an
 * end report.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal interface INpcSkaldSessionHost
    {
        double Now { get; }
        bool Hold(out string reason);
        IEnumerable<NpcSkaldListenerObservation> ObserveListeners();
        void Speak(NpcSkaldCue cue, float remaining);
        void Award(NpcSkaldListenerId listener, float rate);
        void End(bool completed, string reason);
    }

    internal struct NpcSkaldVisualState
    {
        internal long Token;
        internal long StartTicks;
        internal int Song;
        internal float Elapsed;
        internal float Rate;
        internal bool Active;
    }

}
