/*
 * Picks which dialogue line a resident says, as an index into the given keys, without any random
 * source. NpcDialogueContinuity.Choose first clears its state when the scene changes, drops
 * expired entries and gathers keys spoken nearby. It then calls NpcDialogueSelection.Choose, which
 * ranks keys by the resident's usage count, then by a hashed score, then by ordinal key order. The
 * chosen key is recorded in the resident's recent list, in its bounded NpcDialogueUsage counts,
 * and in a shared nearby list that expires after 90 seconds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoleplayNPCs
{
    // The choice is a stable function of content, resident, turn and unexpired context.
    // No Random/session state participates in this path.
    internal static class NpcDialogueSelection
    {
        /// <summary>
        /// FNV-1a over the UTF-16 chars, so an empty string returns the offset basis unchanged.
        /// </summary>
        static uint Hash(string value)
        {
            uint hash = 2166136261u;
            foreach (char character in value)
            {
                hash ^= character;
                hash *= 16777619u;
            }
            return hash;
        }

        internal static int Choose(IList<string> keys, string resident, int turn,
            IList<string> ownRecent, IList<string> nearbyRecent)
        {
            return Choose(keys, resident, turn, ownRecent, nearbyRecent, null);
        }

        /// <summary>
        /// Null or empty keys are skipped. Returns -1 when keys is null or holds no usable key. A
        /// duplicate key string never replaces an earlier index, because its ordinal comparison is
        /// not less than zero.
        /// </summary>
        internal static int Choose(IList<string> keys, string resident, int turn,
            IList<string> ownRecent, IList<string> nearbyRecent, NpcDialogueUsage usage)
        {
            int best = -1;
            int bestCount = int.MaxValue;
            long bestScore = long.MaxValue;
            if (keys == null) return best;
            uint salt = Hash(resident ?? "");
            for (int index = 0; index < keys.Count; index++)
            {
                string key = keys[index];
                if (string.IsNullOrEmpty(key)) continue;
                uint value = Mix(salt ^ Hash(key));
                // The resident-and-key part is at most 1023*3=3069 and the turn part at most 4095,
                // so a score is at most 7164. For example, 10*3+500 gives 530, or 100530 if the
                // key is in ownRecent. That is why the own-recent penalty always outweighs the
                // hashes, and the nearby penalty outweighs both.
                long score = (long)(value % 1024u) * 3L + (long)(Mix(value ^ (uint)turn) % 4096u);
                if (ownRecent != null && ownRecent.Contains(key)) score += 100000L;
                if (nearbyRecent != null && nearbyRecent.Contains(key)) score += 1000000L;
                // Counts are compared before scores, so the penalties only decide between keys
                // used equally often.
                int count = usage == null ? 0 : usage.Count(key);
                if (count < bestCount ||
                    (count == bestCount && (score < bestScore ||
                    (score == bestScore && best >= 0 && string.CompareOrdinal(key, keys[best]) < 0))))
                {
                    best = index;  bestCount = count;  bestScore = score;
                }
            }
            return best;
        }

        /// <summary>
        /// Avalanche mixer: each xor-shift and multiply spreads high bits into low bits so that the
        /// modulo steps above see well-mixed values.
        /// </summary>
        private static uint Mix(uint value)
        {
            value ^= value >> 16;  value *= 0x7feb352du;
            value ^= value >> 15;  value *= 0x846ca68bu;
            return value ^ (value >> 16);
        }
    }

    /// <summary>
    /// Bounded per-resident usage counts. The dictionary and the linked list always hold the same
    /// keys, with the least recently remembered key at the head of the list.
    /// </summary>
    internal sealed class NpcDialogueUsage
    {
        internal const int Capacity = 512;

        private sealed class Entry
        {
            internal int Count;
            internal LinkedListNode<string> Node;
        }

        private readonly Dictionary<string, Entry> _counts =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly LinkedList<string> _order = new LinkedList<string>();

        internal int Size { get { return _counts.Count; } }

        internal int Count(string key)
        {
            Entry entry;
            return _counts.TryGetValue(key, out entry) ? entry.Count : 0;
        }

        // Selection compares counts before composition hashes. Bounded LRU therefore
        // keeps short-term anti-repetition while preventing long-running residents
        // from filling RAM with every one-time observed reaction that has occurred.
        internal void Remember(string key)
        {
            Entry entry;
            if (_counts.TryGetValue(key, out entry))
            {
                // Saturates rather than wrapping to a negative count.
                if (entry.Count < int.MaxValue) entry.Count++;
                // Moving the node to the tail marks the key as most recent.
                _order.Remove(entry.Node);
                _order.AddLast(entry.Node);
                return;
            }
            // At 512 keys the head is evicted, so a key seen again after eviction starts back at
            // 1.
            if (_counts.Count >= Capacity)
            {
                _counts.Remove(_order.First.Value);
                _order.RemoveFirst();
            }
            _counts.Add(key, new Entry { Count = 1, Node = _order.AddLast(key) });
        }
    }

    // Cross-memory continuity makes repeated auto-talk from one resident and nearby
    // residents vary even when their persisted dialogue memories differ.
    internal static class NpcDialogueContinuity
    {
        private sealed class Resident
        {
            internal int Turn;
            internal float Seen;
            internal readonly List<string> Recent = new List<string>();
            internal readonly NpcDialogueUsage Usage = new NpcDialogueUsage();
        }

        private sealed class Nearby
        {
            internal string Key;  internal UnityEngine.Vector3 Position;  internal float Until;
        }

        /// <summary>
        /// Used together with _lastTime to detect a new scene or a clock that went backwards.
        /// </summary>
        private static ZNetScene _scene;
        private static float _lastTime;
        private static ConditionalWeakTable<RoleplayNpc, Resident> _residents =
            new ConditionalWeakTable<RoleplayNpc, Resident>();
        private static readonly List<Nearby> _nearby = new List<Nearby>();

        internal static int Choose(RoleplayNpc npc, IList<string> keys)
        {
            if (_scene != ZNetScene.instance || UnityEngine.Time.time < _lastTime)
            {
                _scene = ZNetScene.instance;
                _residents = new ConditionalWeakTable<RoleplayNpc, Resident>();
                _nearby.Clear();
            }
            _lastTime = UnityEngine.Time.time;
            _nearby.RemoveAll(entry => entry.Until <= UnityEngine.Time.time);
            // A null npc gets a throwaway Resident, so nothing is remembered for it.
            Resident resident = npc == null ? new Resident() : _residents.GetOrCreateValue(npc);
            // After 600 seconds of silence, recent lines no longer carry the own-recent penalty.
            if (UnityEngine.Time.time - resident.Seen > 600f) resident.Recent.Clear();
            UnityEngine.Vector3 position = npc == null ? UnityEngine.Vector3.zero : npc.transform.position;
            List<string> nearby = new List<string>();
            // Keys count as nearby within 20m horizontally and 4m vertically. This includes this
            // resident's own lines from the last 90 seconds.
            foreach (Nearby entry in _nearby)
                if (Utils.DistanceXZ(position, entry.Position) <= 20f &&
                    UnityEngine.Mathf.Abs(position.y - entry.Position.y) <= 4f) nearby.Add(entry.Key);
            int index = NpcDialogueSelection.Choose(keys, npc == null ? "" : npc.UniqueId,
                resident.Turn, resident.Recent, nearby, resident.Usage);
            if (index < 0) return index;
            // Wraps to 0 instead of overflowing.
            resident.Turn = resident.Turn == int.MaxValue ? 0 : resident.Turn + 1;
            resident.Seen = UnityEngine.Time.time;
            resident.Recent.Add(keys[index]);
            resident.Usage.Remember(keys[index]);
            if (resident.Recent.Count > 16) resident.Recent.RemoveAt(0);
            // Drops the oldest shared entry so the list stays at 128 or fewer.
            if (_nearby.Count >= 128) _nearby.RemoveAt(0);
            _nearby.Add(new Nearby { Key = keys[index], Position = position, Until = UnityEngine.Time.time + 90f });
            return index;
        }
    }
}
