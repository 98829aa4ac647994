/*
 * Remembers up to four points in a ring of slots, each for 30 seconds after it is stored, and
 * reports whether a queried point lies near any unexpired one.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Short visit memory for failed fixed-traffic detour points.
    /// </summary>
    internal sealed class NpcTrafficDetourHistory
    {
        private readonly Vector3[] _points = new Vector3[4];
        private readonly float[] _until = new float[4];
        private int _cursor;

        internal bool WasVisited(Vector3 point, float now)
        {
            for (int i = 0; i < _points.Length; i++)
            {
                Vector3 delta = point - _points[i];
                // A match needs an unexpired slot, a height gap under 1.4 and a horizontal
                // distance under 0.75, compared squared.
                if (_until[i] > now && Mathf.Abs(delta.y) < 1.4f
                    && delta.x * delta.x + delta.z * delta.z < 0.75f * 0.75f)
                    return true;
            }
            return false;
        }

        internal void Remember(Vector3 point, float now)
        {
            int slot = _cursor;
            _cursor = (_cursor + 1) % _points.Length;
            _points[slot] = point;
            _until[slot] = now + 30f;
        }

        internal void Clear()
        {
            // Zeroing the expiries is enough: the stored points stay, but they cannot match at any
            // non-negative time.
            for (int i = 0; i < _until.Length; ++i) _until[i] = 0f;
        }
    }
}
