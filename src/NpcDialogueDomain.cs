/*
 * Holds the small data types and rules behind settler conversations. NpcConversationIntentPolicy
 * turns relationship score and traits into a daily friction chance, then rolls deterministically
 * per pair and day whether a conversation carries tension. NpcConversationIntent and
 * NpcConversationContact carry that decision and its outcome, and NpcDialogueMemory is per-settler
 * state for visitors and remarks. NpcConversationSequence times a list of spoken lines turn by
 * turn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RoleplayNPCs
{
    internal sealed class NpcConversationIntent
    {
        /// <summary>
        /// Tension marks a friction conversation, and Evidence is a readable account of how the
        /// roll came out.
        /// </summary>
        internal readonly bool Tension; internal readonly int SelectedDay; internal readonly string Evidence;
        internal NpcConversationIntent(bool tension, int day, string evidence) { Tension = tension; SelectedDay = day; Evidence = evidence; }
        internal static NpcConversationIntent Supportive(int day, string evidence) => new NpcConversationIntent(false, day, evidence);
    }

    internal sealed class NpcConversationContact
    {
        /// <summary>
        /// ClosenessDelta and HappinessDelta are signed adjustments, Applied tells whether they
        /// were credited, and Partner is null unless given.
        /// </summary>
        internal readonly bool Applied, Tension;
        internal readonly int Day, ClosenessDelta, HappinessDelta;
        internal readonly string Reason, Partner;
        internal NpcConversationContact(bool applied, bool tension, int day, int closeness, int happiness,
            string reason, string partner = null)
        {
            Applied = applied; Tension = tension; Day = day; ClosenessDelta = closeness; HappinessDelta = happiness; Reason = reason; Partner = partner;
        }
    }

    internal static class NpcConversationIntentPolicy
    {
        /// <summary>
        /// Returns a percent chance. Traits are opposed when one is 2 and the other is 1 or 3. For
        /// example, score 50 gives 25 when opposed and 0 otherwise, score 30 gives 60 or 35, score
        /// 55 or more gives 0, and an unknown pair always gives 0.
        /// </summary>
        internal static int Chance(bool known, int score, int trait, int otherTrait)
        {
            if (!known) return 0;
            bool opposed = ((trait == 1 || trait == 3) && otherTrait == 2) || (trait == 2 && (otherTrait == 1 || otherTrait == 3));
            if (score >= 45)
            {
                if (!opposed || score >= 55) return 0;
                return 25;
            }
            if (!opposed) return 35;
            return 60;
        }

        internal static NpcConversationIntent Select(int day, string pair, bool available, int firstChance, int secondChance)
        {
            // A negative day or an unavailable contact returns a supportive intent without
            // rolling.
            if (!available || day < 0) return NpcConversationIntent.Supportive(day, "daily contact unavailable/already credited");
            // 32-bit FNV-1a over "pair:day:friction" with wrapping uint arithmetic, so the same
            // pair and day always produce the same roll.
            uint hash = 2166136261u;
            string source = pair + ":" + day.ToString(CultureInfo.InvariantCulture) + ":friction";
            foreach (char c in source) { hash ^= c; hash *= 16777619u; }
            // The higher chance applies, and a roll of 0 to 99 below it means tension. With chance
            // 35, a roll of 34 gives tension and 35 does not; a chance of 0 never does.
            int chance = Math.Max(firstChance, secondChance);
            return new NpcConversationIntent((hash % 100u) < chance, day,
                "new casual topic; daily friction chance=" + chance + "; pair/day roll=" + (hash % 100u));
        }
    }

    internal sealed class NpcDialogueMemory : MonoBehaviour
    {
        internal sealed class Visitor { internal long Id; internal string Name; internal int Equipment; internal bool Changed; internal float Seen; }
        internal readonly List<Visitor> Visitors = new List<Visitor>();
        /// <summary>
        /// A fixed 64-entry collider array allocated once per component.
        /// </summary>
        internal readonly Collider[] Nearby = new Collider[64];
        internal readonly HashSet<int> Observed = new HashSet<int>();
        internal float NextScan, NextRemark;
        internal bool Baseline;
        internal string EnvironmentRemark;
        internal float EnvironmentUntil;
        internal float NextStockOutcome;
        internal int LastWorkWish = -1;
        internal float NextWeatherRemark;
        internal bool LastRemarkWasWeather;
        internal string LastWeatherLine, LastPlayerWeatherLine, LastPersonalityLine;
        internal readonly NpcWeatherReplyCadence PlayerWeather = new NpcWeatherReplyCadence();
    }

    internal sealed class NpcConversationPlan
    {
        internal readonly string[] Lines;
        internal readonly NpcConversationIntent Intent;
        /// <summary>
        /// Lines pass through NpcDialogueContent.Snapshot before being stored.
        /// </summary>
        internal NpcConversationPlan(string[] lines, NpcConversationIntent intent)
        { Lines = NpcDialogueContent.Snapshot(lines); Intent = intent; }
    }

    internal sealed class NpcConversationSequence
    {
        internal readonly string[] Lines;
        /// <summary>
        /// Index is the line now being spoken, and _remaining is the seconds left on it.
        /// </summary>
        internal int Index { get; private set; }
        private float _remaining;
        private readonly float[] _durations;
        internal const float SpeechSeconds = 4f;
        private const float TurnPauseSeconds = 1f;
        internal float TotalSeconds { get; private set; }
        /// <summary>
        /// Time left on the current line plus the full durations of all later lines. For example,
        /// three 5 s lines after 2 s on the first give 3 + 5 + 5 = 13.
        /// </summary>
        internal float RemainingSeconds
        {
            get
            {
                float remaining = _remaining;
                for (int i = Index + 1; i < _durations.Length; i++) remaining += _durations[i];
                return remaining;
            }
        }
        internal NpcConversationSequence(string[] lines)
        {
            Lines = NpcDialogueContent.Snapshot(lines);
            _durations = new float[Lines.Length];
            for (int i = 0; i < Lines.Length; i++)
                TotalSeconds += (_durations[i] = NpcSpeechTiming.Duration(Lines[i], SpeechSeconds) + TurnPauseSeconds);
            // With no lines, the sequence is Finished from the start and reports zero time.
            _remaining = Lines.Length == 0 ? 0f : _durations[0];
        }
        internal bool Advance(float dt)
        {
            // Returns true when a line ends. Overshoot is not carried over: if 0.3 s remained and
            // dt is 0.5, the next line still gets its full duration.
            _remaining -= dt;
            if (_remaining > 0f) return false;
            Index++;
            _remaining = Finished ? 0f : _durations[Index];
            return true;
        }
        internal bool Finished => Index >= Lines.Length;
        /// <summary>
        /// Index 0 is the speaker, and turns alternate, so every odd index is a listener line.
        /// </summary>
        internal bool ListenerTurn => Index % 2 == 1;
    }
}
