/*
 * Checks that a straight walking leg has dry, close support along its whole length by probing
 * points no more than 0.4m apart. Each probe draws from a budget passed by reference, so the legs
 * of one path share a single limit. A failure returns false and, through the fuller overload, a
 * Failure record giving the point, the leg, the sample index and the cause, which Describe turns
 * into text. Numbers are formatted with three decimals in invariant culture.
 */
using System;
using System.Globalization;

namespace RoleplayNPCs
{
    internal static class NpcDryRoute
    {
        /// <summary>
        /// Reports whether support exists at a point and, if so, the support height and liquid
        /// level there.
        /// </summary>
        internal delegate bool SupportProbe(UnityEngine.Vector3 point, out float height, out float water);

        // Path waypoints never select supports independently. Every leg is sampled
        // so closely spaced dry supports separated by water are rejected.
        internal static string Number(float value)
        {
            // Invariant culture keeps the decimal separator a dot whatever the machine's locale.
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        internal sealed class Failure
        {
            internal readonly UnityEngine.Vector3 Point;
            internal readonly UnityEngine.Vector3 Start;
            internal readonly UnityEngine.Vector3 End;
            /// <summary>
            /// Sample is -1 when the failure happened before this point was probed, which Describe
            /// prints as "not probed".
            /// </summary>
            internal readonly int Sample;
            internal readonly int Steps;
            internal readonly string Cause;
            internal readonly bool SupportFound;
            internal readonly float Height;
            internal readonly float Water;

            internal Failure(UnityEngine.Vector3 point, UnityEngine.Vector3 start, UnityEngine.Vector3 end,
                int sample, int steps, string cause, bool found, float height, float water)
            {
                Point = point; Start = start; End = end; Sample = sample;
                Steps = steps; Cause = cause; SupportFound = found;
                Height = height; Water = water;
            }

            internal string Describe()
            {
                return "cause=" + Cause + "; sample=" +
                    (Sample < 0 ? "not probed" : Sample + "/" + Steps) +
                    "; point=" + Position(Point) + "; segment=" + Position(Start) + " -> " + Position(End) +
                    "; supportY=" + (SupportFound ? Number(Height) : "unknown") +
                    "; heightDelta=" + (SupportFound ? Number(Height - Point.y) : "unknown") +
                    "; waterY=" + (SupportFound ? Number(Water) : "unknown");
            }
        }

        internal static string Position(UnityEngine.Vector3 point)
        {
            return "(" + Number(point.x) + "," + Number(point.y) + "," + Number(point.z) + ")";
        }

        /// <summary>
        /// Same check for callers that need only the reason text; the failure detail is discarded.
        /// </summary>
        internal static bool Segment(UnityEngine.Vector3 start, UnityEngine.Vector3 end,
            SupportProbe probe, ref int budget, out string reason)
        {
            Failure _;
            return Segment(start, end, probe, ref budget, out reason, out _);
        }

        internal static bool Segment(UnityEngine.Vector3 start, UnityEngine.Vector3 end,
            SupportProbe probe, ref int budget, out string reason, out Failure failure)
        {
            failure = null;
            reason = "walking route has no dry support";
            float distance = UnityEngine.Vector3.Distance(start, end);
            if (float.IsNaN(distance) || float.IsInfinity(distance))
            {
                failure = new Failure(start, start, end, -1, 0, "nonfinite segment", false, 0f, 0f);
                return false;
            }
            // Rejects a leg before spending any probes when it is longer than the budget can cover
            // at 0.4m spacing: with budget 10, a 5m leg fails immediately and the budget is left
            // untouched.
            if (distance > budget * 0.4f)
            {
                reason = "dry route probe limit exceeded";
                failure = new Failure(start, start, end, -1, 0, "probe budget", false, 0f, 0f);
                return false;
            }
            // No fixed eight-sample cap: every interior test point is required,
            // and a steep leg may consume several retained waypoint probes.
            int steps = Math.Max(1, (int)Math.Ceiling(distance / 0.4f));
            for (int index = 0; index <= steps; index++)
            {
                UnityEngine.Vector3 point = UnityEngine.Vector3.Lerp(start, end,
                    (float)index / steps);
                float height, water;
                // Post-decrement means a budget of 0 fails here, and because each leg needs one
                // more probe than its step count, a leg that passed the length pre-check can still
                // stop here.
                if (budget-- <= 0)
                {
                    reason = "dry route probe limit exceeded";
                    failure = new Failure(point, start, end, -1, steps,
                        "probe budget", false, 0f, 0f);
                    return false;
                }
                bool found = probe(point, out height, out water);
                // The first failing test names the cause: support must be found and finite, lie
                // within 0.6m of the sample's height, and have liquid no more than 0.1m above it.
                // At sample y 10 with support 9.5, water 9.55 passes but water 9.7 fails.
                string cause = !found ? "support probe rejected" :
                    (float.IsNaN(height) || float.IsInfinity(height) ? "nonfinite support height" :
                    (float.IsNaN(water) || float.IsInfinity(water) ? "nonfinite liquid level" :
                    (Math.Abs(height - point.y) > 0.6f ? "support height differs by more than 0.6m" :
                    (water > height + 0.1f ? "liquid more than 0.1m above support" : null))));
                if (cause != null)
                {
                    failure = new Failure(point, start, end, index, steps, cause, found, height, water);
                    return false;
                }
            }
            // A probe failure leaves the default reason, so "ready" is set only when every sample
            // passed.
            reason = "ready";
            return true;
        }
    }
}
