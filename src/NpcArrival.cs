/*
 * Makes a roleplay NPC say one arrival line soon after it appears, drawn from a new-arrival pool
 * or a recalled pool. Queue runs only where this machine is the server and owns the NPC. It picks
 * a line, attaches or reuses this component and sets its timers. Update waits two seconds and for
 * the AI to allow speech, then says the line once. IsPending tells other code whether a line is
 * still waiting or still showing. A failed authority check, expiry or competing speech clears the
 * state.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    internal sealed class NpcArrivalSpeech : MonoBehaviour
    {
        internal static readonly string[] NewArrival =
        {
            "Wait... I should be dead. Is this the afterlife?",
            "I really should not have drunk so much yesterday.",
            "One moment, darkness. The next, this. Where am I?",
            "Well, my feet are on the ground. That is a start.",
            "Did someone call for me, or is this another strange dream?",
            "If this is the afterlife, I hope there is supper."
        };
        internal static readonly string[] Recalled =
        {
            "A little warning next time, please!",
            "That was quicker than walking. What do you need?",
            "Here again? Give me a moment to catch my breath."
        };
        /// <summary>
        /// Shared by all NPCs for each pool, so the no-repeat rule is global rather than per NPC;
        /// -1 means no line has been picked yet.
        /// </summary>
        private static int _lastNew = -1;
        private static int _lastRecall = -1;
        private RoleplayNpc _npc;
        private string _line;
        private float _due;
        private float _expires;
        private bool _spoken;

        internal static bool IsPending(RoleplayNpc npc)
        {
            if (!Authority(npc))
            {
                return false;
            }
            NpcArrivalSpeech speech = npc.GetComponent<NpcArrivalSpeech>();
            // Pending means a line is set and not expired, and it is either not yet spoken or its
            // speech is still showing.
            return speech != null && speech.isActiveAndEnabled && speech._npc == npc && !string.IsNullOrEmpty(speech._line) && Time.time <= speech._expires && (!speech._spoken || npc.IsSpeechActive);
        }

        private static bool Authority(RoleplayNpc npc)
        {
            return npc != null && npc.isActiveAndEnabled && npc.View != null && npc.View.IsValid() && npc.View.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer();
        }

        internal static void Queue(RoleplayNpc npc, bool recalled)
        {
            if (!Authority(npc))
            {
                return;
            }
            RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
            if (ai != null)
            {
                ai.ResetFuelStockObservation();
            }
            string[] lines = recalled ? Recalled : NewArrival;
            int last = recalled ? _lastRecall : _lastNew;
            // Draws from one fewer slot and moves picks at or past the last index up by one, so
            // the previous line never repeats. With six lines and last 2, the range is 0–4, 2
            // becomes 3 and 4 becomes 5.
            int choice = Random.Range(0, last < 0 ? lines.Length : lines.Length - 1);
            if (choice >= last && last >= 0)
            {
                choice++;
            }
            if (recalled)
            {
                _lastRecall = choice;
            }
            else
            {
                _lastNew = choice;
            }
            NpcArrivalSpeech speech = npc.GetComponent<NpcArrivalSpeech>();
            if (speech == null)
            {
                speech = npc.gameObject.AddComponent<NpcArrivalSpeech>();
            }
            speech._npc = npc;
            speech._line = lines[choice];
            // The line waits 2 seconds; if it is not spoken within 12 seconds of queueing, Update
            // drops it.
            speech._due = Time.time + 2f;
            speech._expires = Time.time + 12f;
            speech._spoken = false;
            speech.enabled = true;
            // Any existing speech is cleared so that Update's active-speech check does not discard
            // the new line at once.
            if (npc.IsSpeechActive)
            {
                npc.ClearSpeech();
            }
        }

        /// <summary>
        /// Disabling the component drops the queued line, so IsPending reports false.
        /// </summary>
        private void OnDisable() { Clear(); }
        private void Clear() { _npc = null; _line = null; _spoken = false; }
        private void Update()
        {
            if (string.IsNullOrEmpty(_line))
            {
                return;
            }
            if (!Authority(_npc) || Time.time > _expires)
            {
                Clear();
                return;
            }
            // After speaking, state is kept while the speech shows, so IsPending stays true; it
            // clears once the speech ends or 15 seconds pass.
            if (_spoken)
            {
                if (!_npc.IsSpeechActive)
                {
                    Clear();
                }
                return;
            }
            // Other speech started before the arrival line, so the line is abandoned rather than
            // talked over.
            if (_npc.IsSpeechActive)
            {
                Clear();
                return;
            }
            if (Time.time < _due)
            {
                return;
            }
            RoleplayNpcAI ai = _npc.GetComponent<RoleplayNpcAI>();
            // Returns without clearing, so the line keeps waiting; the expiry time still limits
            // the wait.
            if (ai == null || !ai.CanSpeakArrival)
            {
                return;
            }
            _npc.Say(_line, 6f, -1, false);
            _spoken = true;
            _expires = Time.time + 15f;
        }
    }
}
