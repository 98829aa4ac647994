/*
 * Every 2 s per NPC, on the relationship authority only, finds nearby living players in line of
 * sight and passes their positions to a per-NPC observation policy. When the policy returns an
 * event for someone within 8 m, the NPC speaks an opener and queues a follow-up. State lives in a
 * memory component added on the first tick. Each sample is bracketed by Begin and End, and Commit
 * runs only after the line is spoken.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Times use Time.time. Block holds the reason the last sample was refused, and is empty when
    /// the sample was admitted.
    /// </summary>
    internal sealed class NpcObservedReactionMemory : MonoBehaviour
    {
        internal float NextSample;
        internal float NextReaction;
        internal ZoneSystem World;
        internal readonly NpcPlayerObservationPolicy Observations = new NpcPlayerObservationPolicy();
        internal string Block = "not sampled";
    }

    internal static class NpcObservedReactions
    {
        internal static void Tick(RoleplayNpc npc)
        {
            if (!NpcRelationships.Authority(npc)) return;
            var memory = npc.GetComponent<NpcObservedReactionMemory>();
            if (memory == null)
            {
                memory = npc.gameObject.AddComponent<NpcObservedReactionMemory>();
                memory.World = ZoneSystem.instance;
                // First samples are staggered by id: a hash remainder of 7 gives an offset of 0.7
                // s, and the spread is 0 to 1.9 s.
                memory.NextSample = Time.time + (float)(NpcRelationshipPolicy.Hash(npc.UniqueId) % 20u) * .1f;
            }
            if (Time.time < memory.NextSample) return; memory.NextSample = Time.time + 2f;
            // A new ZoneSystem instance means a different world, so earlier observations and the
            // reaction cooldown are cleared.
            if (!ReferenceEquals(memory.World, ZoneSystem.instance))
            {
                memory.World = ZoneSystem.instance;
                memory.Observations.Reset();
                memory.NextReaction = 0f;
            }
            var ai = npc.GetComponent<RoleplayNpcAI>();
            // When the AI is missing, Block is non-empty, so the later ai.HasDestination is only
            // reached when ai exists.
            memory.Block = ai == null ? "AI unavailable" : ai.ObservedReactionAdmissionBlock;
            bool admitted = memory.Block.Length == 0;
            int day = NpcRelationships.Day;
            // Begin is told about admission before the early return.
            memory.Observations.Begin(Time.time, day, admitted);
            if (!admitted) return;

            // Bound PlayerID work by performing only cheap distance ordering
            // before selecting at most four immediate neighbours.
            var nearby = new List<Player>(4);
            foreach (var candidate in Player.GetAllPlayers())
            {
                // Only players within 10 m, and within 2.5 m in height, are considered.
                if (candidate == null || candidate.IsDead() || Vector3.Distance(candidate.transform.position, npc.transform.position) > 10f ||
                    Mathf.Abs(candidate.transform.position.y - npc.transform.position.y) > 2.5f) continue;
                float squaredDistance = (candidate.transform.position - npc.transform.position).sqrMagnitude;
                // Insertion sort by squared distance that keeps the four nearest; equal distances
                // go after existing entries. Players that don't fit, or get pushed out, are
                // reported as Uncertain. With five players at 1 to 5 m, the one at 5 m is marked
                // Uncertain.
                int insertion = 0;
                while (insertion < nearby.Count && (nearby[insertion].transform.position - npc.transform.position).sqrMagnitude <= squaredDistance) insertion++;
                if (insertion >= 4) { memory.Observations.Uncertain(candidate.GetPlayerID()); continue; }
                if (nearby.Count == 4) { memory.Observations.Uncertain(nearby[3].GetPlayerID()); nearby.RemoveAt(3); }
                nearby.Insert(insertion, candidate);
            }

            NpcPlayerObservation selected = null;
            Player selectedPlayer = null;
            for (int candidateIndex = 0; candidateIndex < nearby.Count; candidateIndex++)
            {
                var candidate = nearby[candidateIndex];
                // Line of sight is tested at head height, about 1.4 m up; blocked players are not
                // observed at all.
                if (Physics.Linecast(npc.transform.position + Vector3.up * 1.4f, candidate.transform.position + Vector3.up * 1.4f, UnityEngine.LayerMask.GetMask("Default", "static_solid", "piece", "terrain"))) continue;
                Vector3 origin = npc.transform.position, point = candidate.transform.position;
                var observation = memory.Observations.Observe(candidate.GetPlayerID(), Time.time, day, origin.x, origin.z, point.x, point.z, ai.HasDestination);
                // The nearest unblocked player with an event within 8 m is chosen; the others are
                // still observed.
                if (selected == null && observation != null && Vector3.Distance(origin, point) <= 8f) { selected = observation; selectedPlayer = candidate; }
            }
            memory.Observations.End(Time.time, true);
            // The per-NPC 180 s cooldown is checked only after End, so observation keeps running
            // during it.
            if (selected == null || selectedPlayer == null || Time.time < memory.NextReaction) return;
            var voice = npc.GetComponent<NpcDialogueMemory>();
            if (voice != null && Time.time < voice.NextRemark) return;
            var playerView = selectedPlayer.GetComponent<ZNetView>(); if (playerView == null || !playerView.IsValid()) return;
            bool working = NpcProfessionProtocol.ShouldRemainAtWork(npc);
            var character = playerView.GetZDO().m_uid;
            bool blocked = NpcTalkConversation.HasPending(npc, character, working);
            // TryTopic repeats the pending check, but this result is reused so it is not computed
            // twice.
            if (!blocked && TryTopic(npc, character, working, selected.Event, selected.Evidence, out string first))
            {
                npc.Say(first, 5f, NpcSpeechContext.TargetModel(selectedPlayer.transform));
                memory.Observations.Commit(selected, Time.time);
                memory.NextReaction = Time.time + 180f;
                // A spoken reaction also holds off general remarks for 90 s.
                if (voice != null) voice.NextRemark = Time.time + 90f;
            }
        }

        /// <summary>
        /// Chooses a line from the reaction pool picked by the NPC's emotional voice for this
        /// event, logs the choice, queues the row's second entry as the follow-up and returns the
        /// first as the opener. Returns false without authority, with an exchange already pending,
        /// or when the character is unknown.
        /// </summary>
        internal static bool TryTopic(RoleplayNpc npc, ZDOID character, bool working, string eventName, string evidence, out string first, NpcWellbeingAssessment selectionMood = null)
        {
            first = null;
            if (!NpcRelationships.Authority(npc)) return false;
            // An earlier social opener may already own the listener's next
            // line; never overwrite that exchange with new private evidence.
            if (NpcTalkConversation.HasPending(npc, character, working)) return false;
            var target = NpcRelationships.Character(character); if (target == null) return false;
            // A mood the caller already assessed is reused; otherwise it is assessed here.
            NpcWellbeingAssessment mood = selectionMood ?? NpcWellbeing.Assess(npc);
            var emotionalVoice = NpcEmotionalVoice.Read(npc, character, mood);
            string reactionPool = emotionalVoice.ReactionPool(eventName);
            var rows = NpcDialogueContent.Topics(reactionPool);
            var keys = rows.ConvertAll(row => row[0]);
            // Choose returns an index into rows, made from the rows' first entries as keys.
            string[] row = rows[NpcDialogueContinuity.Choose(npc, keys)];
            NpcDialogueDiagnostics.Record(npc, "observed/" + eventName, evidence + "; trait=" + emotionalVoice.Trait + "; bond=" + emotionalVoice.Bond + "; subdued=" + emotionalVoice.Subdued + "; working=" + working, row[0], mood, NpcDialogue.SafeName(target.GetPlayerName()), reactionPool, rows.Count, rows.Count);
            NpcTalkConversation.QueueFollowup(npc, character, working, row[1]);
            first = NpcDialogueContent.Snapshot(row[0]);
            return true;
        }
    }
}
