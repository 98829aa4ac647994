/*
 * Runs a resident through simulated hours and checks where she goes and what state she reports.
 * Home furnishes a house at 10:00 and calls Astrid near the origin. Watch then samples her state
 * line, position and undressed flag every five seconds, and most tests check the whole trace, so
 * an activity only has to appear somewhere in the window. The cases are the idle rotation,
 * autonomy off and walking home, sleeping in an assigned bed, coping with an unreachable bed, and
 * eating one serving a day.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace RoleplayNPCs.Tests
{
    public class DailyRoutineTests
    {
        /// <summary>
        /// The key is hashed once for every GetInt read. The value is compared with EnvMan's day
        /// number to tell whether she has eaten today.
        /// </summary>
        private static readonly int LastEatDay = "RPNPC_LastEatDay".GetStableHashCode();

        // Stands at the point and runs the line there (a spawn lands 2 m ahead, towards +z).
        private static string At(Session session, string point, string line)
        {
            session.Run("goto " + point);
            // Only the output of the second line is returned; the goto reply is dropped.
            return session.Run(line);
        }

        // At 10:00 puts down each piece, "<x> <z> <prefab> [faced prefab]": standing at the point (facing +z, or the faced
        // prefab) it lands 2 m ahead; then calls Astrid beside (0, 3).
        private static void Home(Session session, params string[] pieces)
        {
            // Setting 10:00 first means the pieces go down and she arrives in daytime.
            session.Run("tod 10:00");
            foreach (string[] piece in pieces.Select(p => p.Split(' ')))
            {
                session.Run("goto " + piece[0] + " " + piece[1]);
                // Facing a placed prefab changes where the spawn lands. For example, "5 3
                // piece_table bed" stands at (5, 3) facing the bed at (5, -1), so the table lands
                // at (5, 1).
                if (piece.Length > 3) session.Run("look " + piece[3]);
                session.Run("spawn " + piece[2]);
            }
            At(session, "0 3", "rpnpc_spawn female Astrid");
            // Five seconds let her settle before the test starts.
            session.Run("wait 5");
        }

        /// <summary>
        /// This returns the word after "state=", or an empty string if the line has none.
        /// </summary>
        private static string State(Session session) => Regex.Match(session.Run("rpnpc_state Astrid"), @"state=(\w+)").Groups[1].Value;

        private static Vector3 Position(Session session) => session.Resident("Astrid").GetPosition();

        /// <summary>
        /// This is the horizontal distance only, so height differences at a seat or bed do not
        /// count.
        /// </summary>
        private static float DistanceXZ(Vector3 a, float x, float z) => new Vector2(a.x - x, a.z - z).magnitude;

        // Lets time pass in steps of five seconds; each step records what the resident is doing and where.
        private static List<(string state, string line, Vector3 at, bool undressed)> Watch(Session session, int steps)
        {
            var seen = new List<(string, string, Vector3, bool)>();
            // Each step is five seconds, so 90 steps watch 450 seconds.
            for (int i = 0; i < steps; i++)
            {
                session.Run("wait 5");
                string line = session.Run("rpnpc_state Astrid");
                seen.Add((Regex.Match(line, @"state=(\w+)").Groups[1].Value, line, Position(session), session.Resident("Astrid").GetBool("RPNPC_ActivityUndressed")));
            }
            return seen;
        }

        [Fact]
        public void IdleRoutineRotatesThroughChairKitchenBathAndChat()
        {
            using Session session = new Session();
            // The pieces land at (0, -1), (3, -1) and (7, -1), the points the checks below test.
            Home(session, "0 -3 piece_chair", "3 -3 piece_cookingstation", "7 -3 piece_bathtub");
            session.Run("goto 3 -4");
            var seen = Watch(session, 90);
            // The chair is used dressed and the bathtub undressed; the kitchen only needs her
            // within 2.5 m of the station.
            Assert.Contains(seen, s => s.state == "Sitting" && DistanceXZ(s.at, 0f, -1f) < 0.3f && !s.undressed);
            Assert.Contains(seen, s => s.state == "Sitting" && DistanceXZ(s.at, 7f, -1f) < 0.3f && s.undressed);
            Assert.Contains(seen, s => s.state == "AtPointOfInterest" && s.line.Contains("poi=kitchen") && DistanceXZ(s.at, 3f, -1f) < 2.5f);
            Assert.Contains(seen, s => s.state == "Conversing");
        }

        [Fact]
        public void ResidentStaysIdleWithAutonomyOffAndWalksBackIntoHerHomeRadius()
        {
            using Session session = new Session();
            session.Run("tod 10:00");
            session.Summon("female", "Astrid");
            Assert.Contains("autonomy off", session.Run("rpnpc_autonomy off Astrid"));
            // A chair lands at (2, 2) to tempt her, but with autonomy off she must not use it.
            At(session, "2 0", "spawn piece_chair");
            Vector3 idle = Position(session);
            session.Run("goto 0 -5");
            // Every one of the eight samples must be Waiting within 0.1 m of where she stood.
            Assert.DoesNotContain(Watch(session, 8), s => s.state != "Waiting" || Vector3.Distance(s.at, idle) > 0.1f);

            session.Run("rpnpc_autonomy on Astrid");
            // Moving home to (25, 0) leaves her outside the new home radius.
            At(session, "25 0", "rpnpc_sethome Astrid");
            session.Run("goto 25 -5");
            session.Run("wait 3");
            Assert.Equal("ReturningHome", State(session));
            float halfway = DistanceXZ(Position(session), 25f, 0f);
            // Three seconds in, she is between 10 and 24 m from home: on the way, not yet there.
            Assert.InRange(halfway, 10f, 24f);
            session.Run("wait 20");
            Assert.True(DistanceXZ(Position(session), 25f, 0f) < 10f);
        }

        [Fact]
        public void ResidentSleepsInHerBedAtNightAndGetsUpBesideItInTheMorning()
        {
            using Session session = new Session();
            // The bed lands at (5, -1), the point the sleep checks use.
            Home(session, "5 -3 bed");
            Assert.Contains("Assigned nearest bed", At(session, "5 -4", "rpnpc_setnearestbed Astrid"));
            session.Run("goto 0 -6");
            // At 10:00 the schedule still puts her at home.
            Assert.Contains("scheduled=home", session.Run("rpnpc_schedule Astrid"));
            session.Run("tod 17:50");
            session.Run("wait 5");
            Assert.NotEqual("Sleeping", State(session));
            session.Run("wait 10");
            // The few seconds between these two samples cross from home time into sleep time, as
            // scheduled=sleep confirms.
            Assert.Equal("Sleeping", State(session));
            Assert.Contains("scheduled=sleep", session.Run("rpnpc_schedule Astrid"));
            Assert.True(DistanceXZ(Position(session), 5f, -1f) < 0.1f);
            // She lies on the bed point within 0.1 m and is undressed while asleep.
            Assert.True(session.Resident("Astrid").GetBool("RPNPC_ActivityUndressed"));

            session.Run("tod 06:30");
            session.Run("wait 5");
            Assert.NotEqual("Sleeping", State(session));
            // In the morning she stands up beside the bed, 0.5 to 2.5 m from it, and is dressed
            // again.
            Assert.InRange(DistanceXZ(Position(session), 5f, -1f), 0.5f, 2.5f);
            Assert.False(session.Resident("Astrid").GetBool("RPNPC_ActivityUndressed"));
        }

        [Fact]
        public void WithHerBedUnreachableSheSpendsTheNightOnHomeActivitiesAndRetries()
        {
            using Session session = new Session();
            // Four tables close the bed in.
            Home(session, "5 -3 bed", "5 -5 piece_table", "5 3 piece_table bed", "1.8 -1 piece_table bed", "8.2 -1 piece_table bed", "-3 -3 piece_chair");
            // The bed at (5, -1) is boxed in by tables at (5, -3), (5, 1), (3.8, -1) and (6.2,
            // -1), so it can be assigned but has no route.
            Assert.Contains("current route unavailable", At(session, "5 -4.5", "rpnpc_setnearestbed Astrid"));
            session.Run("goto 0 -6");
            session.Run("tod 17:58");
            var seen = Watch(session, 16);
            // The trace must show her sitting in place of sleeping, then leaving the chair with
            // the bed failure recorded (a retry), then sitting again.
            int sat = seen.FindIndex(s => s.state == "Sitting");
            int retried = seen.FindIndex(sat + 1, s => s.state != "Sitting" && s.line.Contains("lastFailure=bed: no reachable approach"));
            Assert.True(sat >= 0 && retried > sat, "sat at " + sat + ", retried at " + retried);
            Assert.Contains(seen.GetRange(retried, seen.Count - retried), s => s.state == "Sitting");
            Assert.DoesNotContain(seen, s => s.state == "Sleeping");
        }

        [Fact]
        public void ResidentEatsOneServingADayFromAStandAPlacedMealOrAFeast()
        {
            using Session session = new Session();
            // The chair lands at (0, -1) and the item stand at (1.5, -1).
            Home(session, "0 -3 piece_chair", "1.5 -3 itemstandh");
            session.Run("give CookedMeat 1");
            At(session, "1.5 -3", "look itemstandh");
            // Pressing 1 while facing the stand hangs the meat on it, as the next check confirms.
            session.Run("key 1");
            ItemStand stand = Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None).Single();
            Assert.Equal("CookedMeat", stand.GetAttachedItem());
            session.Run("goto 0 -6");
            session.Run("wait 40");
            int day = EnvMan.instance.GetDay();
            Assert.Equal(day, session.Resident("Astrid").GetInt(LastEatDay));
            // Within 40 seconds she eats from the stand: today is recorded and the stand is empty.
            Assert.False(stand.HaveAttachment());

            // The next day: one cooked meal put down beside the chair, eaten and gone.
            At(session, "-1.5 -3", "place CookedMeat");
            // The placed meal must be the only ItemDrop in the scene, or Single fails.
            ItemDrop meal = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single();
            session.Run("tod 10:00");
            session.Run("wait 70");
            // The day + 1 check shows the clock moved on to the next day, where she eats the
            // placed meal.
            Assert.Equal(day + 1, session.Resident("Astrid").GetInt(LastEatDay));
            // A destroyed Unity object compares equal to null, so this passes once the meal is
            // consumed.
            Assert.True(meal == null);

            // The day after: a feast of five servings loses one, and no second one the same day.
            At(session, "-1.5 -3", "spawn FeastMeadows");
            session.Run("tod 10:00");
            session.Run("wait 70");
            Feast feast = Object.FindObjectsByType<Feast>(FindObjectsSortMode.None).Single();
            Assert.Equal(day + 2, session.Resident("Astrid").GetInt(LastEatDay));
            // Five servings less the one eaten leave 4.
            Assert.Equal(4, feast.GetStack());
            session.Run("wait 150");
            // After another 150 seconds the feast still holds 4, so she eats only once a day.
            Assert.Equal(4, feast.GetStack());
        }
    }
}
