using System;
using System.Collections.Generic;

namespace RoleplayNPCs
{
    /// <summary>
    /// Evidence from one bounded presence observation.
    /// </summary>
    internal sealed class NpcPlayerObservation
    {
        internal long Player; internal string Event; internal string Evidence; internal float At;
    }

    /// <summary>
    /// Presence-only player relations: visible co-movement is recognized as
    /// following, and a long enough absence followed by a fresh sighting is
    /// recognized as return. No input or camera is consulted.
    /// </summary>
    internal sealed class NpcPlayerObservationPolicy
    {
        sealed class Visitor
        {
            /// <summary>
            /// MissingSince and Sample both use -1 to mean unset: the visitor is not missing, or
            /// there is no movement baseline.
            /// </summary>
            public long Id; public float Seen, MissingSince = -1f;
            public float Ax, Az, Px, Pz, Sample = -1f,
                         FollowSeconds, FollowDistance, NextFollow, NextReturn;
            public int SeenDay; public bool SeenPass;
        }

        readonly List<Visitor> _visitors = new List<Visitor>();
        float _last = -1f;
        int _day = -1;

        internal int Count { get { return _visitors.Count; } }

        internal void Reset()
        {
            _visitors.Clear(); _last = -1f; _day = -1;
        }

        internal void Begin(float now, int day, bool eligible)
        {
            // If time or the day runs backwards, all tracking is wiped.
            if ((_last >= 0f && now < _last) || (_day >= 0 && day >= 0 && day < _day)) Reset();
            // A gap of more than 6s between passes, or an ineligible pass, discards missing timers
            // and follow runs. For example, passes at 10s and 17s count as a gap.
            bool gap = _last < 0f || now - _last > 6f || !eligible;
            foreach (var visitor in _visitors)
            {
                // SeenPass is cleared here and set again by Observe or Uncertain. End treats any
                // visitor still unset as unseen.
                visitor.SeenPass = false;
                if (gap) { visitor.MissingSince = -1f; BreakFollow(visitor); }
            }
            _last = now; _day = day;
        }

        internal void End(float now, bool eligible)
        {
            // An ineligible pass never starts an absence.
            if (!eligible) return;
            foreach (var visitor in _visitors)
            {
                if (visitor.SeenPass) continue;
                // The earliest missing time is kept, so a longer absence is not restarted.
                if (visitor.MissingSince < 0f) visitor.MissingSince = now;
                BreakFollow(visitor);
            }
        }

        /// <summary>A momentary perception outage or a combat-blocked pass is
        /// neither a fresh observation nor a basis for a return memory.</summary>
        internal void Uncertain(long id)
        {
            // An id that is not tracked is ignored. A tracked one counts as seen for End, but its
            // pending absence and follow run are dropped.
            var visitor = Find(id);
            if (visitor == null) return;
            visitor.SeenPass = true;
            visitor.MissingSince = -1f;
            BreakFollow(visitor);
        }

        internal NpcPlayerObservation Observe(long id, float now, int day, float ax, float az,
            float px, float pz, bool movementAllowed)
        {
            var visitor = Find(id);
            NpcPlayerObservation result = null;
            if (visitor == null)
            {
                // At most 16 visitors are kept. The one seen longest ago is evicted, and sorting
                // reorders the list.
                if (_visitors.Count >= 16)
                {
                    _visitors.Sort((a, b) => a.Seen.CompareTo(b.Seen));
                    _visitors.RemoveAt(0);
                }
                // A new visitor has no baseline and no absence, so the first sighting is neither
                // following nor returning.
                visitor = new Visitor { Id = id, Seen = now, SeenDay = day };
                _visitors.Add(visitor);
            }
            else if (visitor.MissingSince >= 0f && now - visitor.MissingSince >= 600f &&
                     day >= 0 && visitor.SeenDay >= 0 && day > visitor.SeenDay && now >= visitor.NextReturn)
                result = new NpcPlayerObservation { Player = id, Event = "returning", At = now,
                    Evidence = "not observed for " + (now - visitor.MissingSince).ToString("F0") +
                               "s; last seen day " + visitor.SeenDay + ", now " + day };

            float elapsed = now - visitor.Sample;
            float vx = ax - visitor.Ax, vz = az - visitor.Az, mx = px - visitor.Px, mz = pz - visitor.Pz;
            float residentMoved = Length(vx, vz), playerMoved = Length(mx, mz), gx = px - ax, gz = pz - az;
            float gap = Length(gx, gz);
            // Samples must be 0.5 to 6s apart. Movement must be at least 0.5 for the resident and
            // 0.35 for the player, at no more than 4 and 5 units per second. The gap must be 2 to
            // 8, and the headings must agree to a cosine of 0.65.
            bool consistent = movementAllowed && visitor.Sample >= 0f &&
                elapsed >= 0.5f &&
                elapsed <= 6f &&
                residentMoved >= 0.5f && playerMoved >= 0.35f &&
                residentMoved <= elapsed * 4f &&
                playerMoved <= elapsed * 5f &&
                gap >= 2f && gap <= 8f &&
                vx * mx + vz * mz >= residentMoved * playerMoved * 0.65f &&
                gx * vx + gz * vz <= -residentMoved;
            if (consistent) { visitor.FollowSeconds += elapsed; visitor.FollowDistance += residentMoved; }
            else visitor.FollowSeconds = visitor.FollowDistance = 0f;
            // SeenDay moves forward with each sighting, so a return needs a later day than the
            // last sighting.
            visitor.SeenPass = true; visitor.MissingSince = -1f; visitor.Seen = now; visitor.SeenDay = day;
            visitor.Sample = now; visitor.Ax = ax; visitor.Az = az; visitor.Px = px; visitor.Pz = pz;
            // Following needs 30s and 12 units of movement in one run, for example 40 one-second
            // samples of 0.5 each. This result replaces any return found above.
            if (visitor.FollowSeconds >= 30f &&
                visitor.FollowDistance >= 12f && now >= visitor.NextFollow)
                return new NpcPlayerObservation { Player = id, Event = "following", At = now,
                    Evidence = "visible co-movement behind resident for " + visitor.FollowSeconds.ToString("F0") +
                               "s / " + visitor.FollowDistance.ToString("F1") + "m; gap " + gap.ToString("F1") + "m" };
            return result;
        }

        /// <summary>
        /// Observe sets no cooldowns. An observation that is never committed can fire again on the
        /// next pass.
        /// </summary>
        internal void Commit(NpcPlayerObservation observation, float now)
        {
            if (observation == null) return;
            var visitor = Find(observation.Player);
            if (visitor == null) return;
            if (observation.Event == "following")
            {
                visitor.NextFollow = now + 600f;
                // Following waits 600s and also starts a new run, while a return waits 1800s.
                BreakFollow(visitor);
            }
            else if (observation.Event == "returning")
                visitor.NextReturn = now + 1800f;
        }

        Visitor Find(long id) { return _visitors.Find(v => v.Id == id); }
        static void BreakFollow(Visitor v) { v.Sample = -1f; v.FollowSeconds = v.FollowDistance = 0f; }
        static float Length(float x, float z) { return (float)Math.Sqrt(x * x + z * z); }

        /// <summary>
        /// Sample age is measured from the strongest follower's last sighting.
        /// </summary>
        internal string Describe(float now)
        {
            Visitor best = null;
            foreach (var visitor in _visitors) if (best == null || visitor.FollowSeconds > best.FollowSeconds) best = visitor;
            return "tracked=" + Count + "/16; strongest following=" +
                   (best == null ? "none" : best.FollowSeconds.ToString("F0") + "s / " + best.FollowDistance.ToString("F1") + "m" +
                   "; sample age=" + (now - best.Seen).ToString("F1") + "s");
        }
    }
}
