/*
 * Turns a weather name, wetness and wind into one condition key, maps a day fraction to a period
 * name, and picks a shelter line when rain breaks; a stateful cadence object rate-limits replies
 * about those conditions.
 */
namespace RoleplayNPCs
{
    internal sealed class NpcWeatherReplyCadence
    {
        private string _weather;
        private float _nextReply;
        private float _nextChange;

        internal bool TryTake(string weather, float now)
        {
            // A null condition forgets the last one, so its next report counts as new, though the
            // change gap still applies.
            if (weather == null) { _weather = null; return false; }
            // Example: after "rain" is taken at 0, "wind" passes at 30 and "rain" again only at
            // 90.
            if (now < _nextChange || (weather == _weather && now < _nextReply)) return false;
            _weather = weather;
            // Repetition is capped independently; but even the first report of
            // a new condition must not bypass recent weather commentary.
            _nextReply = now + 90f;
            _nextChange = now + 30f;
            return true;
        }
    }
    internal static class NpcWeatherPolicy
    {
        internal static string RainBreakLine(bool covered)
        {
            return covered ? "@rpnpc|weather_shelter_stay" : "@rpnpc|weather_shelter_seek";
        }

        internal static string Weather(string name, bool wet, float wind)
        {
            name = (name ?? "").ToLowerInvariant();
            // Thunder is tested before wetness, so thundery rain reports as storm.
            if (name.Contains("thunder")) return "storm";
            if (wet) return "rain";
            if (wind >= 0.65f) return "wind";
            return null;
        }

        internal static string DayPeriod(float fraction)
        {
            if (float.IsNaN(fraction) || float.IsInfinity(fraction) ||
                fraction < 0.0f || fraction >= 1.0f) return null;
            if (fraction >= 0.20f && fraction < 0.30f) return "dawn";
            if (fraction >= 0.30f && fraction < 0.45f) return "morning";
            if (fraction >= 0.45f && fraction < 0.55f) return "noon";
            if (fraction >= 0.55f && fraction < 0.70f) return "afternoon";
            if (fraction >= 0.70f && fraction < 0.80f) return "sunset";
            // Covers both below 0.20 and from 0.80, wrapping past the end of the cycle.
            return "night";
        }
    }
}
