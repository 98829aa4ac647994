using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace RoleplayNPCs.Tests
{
    // The resident's own day while game time passes: talk, bonds and mood, social time, rain, upkeep, danger, recovery,
    // traffic and remarks - each reached from the start with console lines, placed pieces and frames.
    public class ResidentLifeTests
    {
        /// <summary>
        /// Returns an empty string when the output has no state field.
        /// </summary>
        private static string State(Session session, string name) => Regex.Match(session.Run("rpnpc_state " + name), @"state=(\w+)").Groups[1].Value;

        // A morning with Astrid summoned 2 m in front of the player at the origin: her home is (0, 0, 2).
        private static Session MorningWithAstrid()
        {
            Session session = new Session();
            session.Run("tod 10:00");
            session.Summon("female", "Astrid");
            return session;
        }

        // Places a piece (spawned 2 m in front of the player, who faces +z) at (x, z).
        private static void Place(Session session, string prefab, float x, float z)
        {
            // For example, Place(session, "piece_chair", 19f, 2f) goes to "19.0 0.0" and the chair
            // lands at (19, 2).
            session.Run("goto " + Number(x) + " " + Number(z - 2f));
            session.Run("spawn " + prefab);
        }

        // The opening lines (English) of the built-in dialogue pools whose id starts with the prefix.
        private static string[] Openers(string poolPrefix)
        {
            using Stream stream = typeof(RoleplayNPCPlugin).Assembly.GetManifestResourceStream("RoleplayNPCs.DialogueDefaults.json");
            JObject data = JObject.Parse(new StreamReader(stream).ReadToEnd());
            var lines = data["lines"].ToDictionary(line => (string)line["id"], line => (string)line["en"]);
            // The first column of each row is a line id; a row naming a missing id throws.
            // Distinct drops lines that several pools share.
            return data["pools"].Where(pool => ((string)pool["id"]).StartsWith(poolPrefix)).SelectMany(pool => pool["rows"].Select(row => lines[(string)row[0]])).Distinct().ToArray();
        }

        private static void AssertSaysOneOf(string heard, string[] lines) =>
            Assert.True(lines.Any(line => heard.Contains("[Speech] Astrid: " + line)), heard);

        // Lets game time pass, two seconds at a time, until the resident is in that state (at most the given seconds).
        private static bool Reaches(Session session, string name, string state, int seconds)
        {
            // The state is checked before each wait, and once more after the last one; with 90 s
            // that is up to 45 waits.
            for (int waited = 0; waited < seconds; waited += 2)
                if (State(session, name) == state) return true;
                else session.Run("wait 2");
            return State(session, name) == state;
        }

        // Lets game time pass, a second at a time, until a seated resident lifts a tankard (the hand prop of the seated sip).
        private static bool DrinksWithin(Session session, int seconds)
        {
            // The wait sits in the for increment, so it runs after each check.
            for (int waited = 0; waited < seconds; waited++, session.Run("wait 1"))
                foreach (RoleplayNpc npc in Object.FindObjectsByType<RoleplayNpc>(FindObjectsSortMode.None))
                {
                    Transform hand = npc.GetComponent<VisEquipment>().m_rightHand;
                    // Any resident with the prop counts, not only one named by the test.
                    if (hand.childCount > 0 && hand.GetChild(0).name == "Resident hand prop") return true;
                }
            return false;
        }

        /// <summary>
        /// InvariantCulture gives "19.0" even where the locale writes "19,0", which the console
        /// would misread.
        /// </summary>
        private static string Number(float value) => value.ToString("F1", CultureInfo.InvariantCulture);

        [Fact]
        public void NeighboursTalkAndKeepTemperamentMoodAndBond()
        {
            using Session session = MorningWithAstrid();
            session.Summon("male", "Bjorn");
            session.Run("goto 0 -6"); // within hearing, beyond the 5 m in which they would turn to talk to the player
            ZDO astrid = session.Resident("Astrid");
            int temperament = astrid.GetInt("RPNPC_Personality", -1);
            // Missing data would read as -1 and fail this range.
            Assert.InRange(temperament, 1, 6);
            string talk = session.Run("wait 120");
            Assert.Contains("[Speech] Astrid: ", talk);
            Assert.Contains("[Speech] Bjorn: ", talk);
            // After their talk, conversation wellbeing is 1 or 2.
            Assert.Matches("\"conversation\":[12],", astrid.GetString("RPNPC_Wellbeing"));
            string bjorn = "n:" + session.Resident("Bjorn").GetString("RPNPC_UniqueId");
            Match bond = Regex.Match(astrid.GetString("RPNPC_Relationships"), "\"partner\":\"" + bjorn + "\",\"name\":\"Bjorn\",\"kind\":\\d,\"mode\":1,\"closeness\":(\\d+),\"updatedDay\":(\\d+),\"contactDay\":\\d+,\"positiveDays\":\\d+,\"talkDay\":(\\d+)");
            Assert.True(bond.Success, astrid.GetString("RPNPC_Relationships"));
            int closeness = int.Parse(bond.Groups[1].Value);
            // from 10 (60 for a pair that starts as friends): +2 for the talk (-2 for a tense one), +1 for 120 s together
            Assert.Contains(closeness - (closeness >= 35 ? 60 : 10), new[] { -2, -1, 2, 3 });
            // The talk day equals the update day, so the talk itself updated the bond.
            Assert.Equal(bond.Groups[2].Value, bond.Groups[3].Value);
            session.Run("wait 20");
            // Twenty more seconds must leave the temperament as it was.
            Assert.Equal(temperament, astrid.GetInt("RPNPC_Personality", -1));
        }

        [Fact]
        public void InSocialHoursTheyGoToTheSocialAreaSitDrinkAndChatButSleepWins()
        {
            using Session session = MorningWithAstrid();
            // Two chairs at (19, 2) and (21, 2), so both residents can sit. The social area is
            // then set from (20, -4).
            Place(session, "piece_chair", 19f, 2f);
            Place(session, "piece_chair", 21f, 2f);
            session.Run("goto 20 -4");
            session.Run("rpnpc_setsocial Astrid");
            session.Run("rpnpc_sethours_social 09:00 23:00 Astrid");
            // Only Astrid gets these hours; 21:30 falls inside them and inside her 09:00-23:00
            // social hours.
            session.Run("rpnpc_sethours 08:00 17:00 21:00 06:00 Astrid");
            Assert.True(Reaches(session, "Astrid", "Sitting", 90));
            Assert.True(DrinksWithin(session, 180));
            session.Summon("male", "Bjorn");
            session.Run("rpnpc_setsocial Bjorn");
            session.Run("rpnpc_sethours_social 09:00 23:00 Bjorn");
            Assert.True(Reaches(session, "Bjorn", "Sitting", 60));
            string chat = session.Run("wait 60");
            Assert.Contains("[Speech] Astrid: ", chat);
            Assert.Contains("[Speech] Bjorn: ", chat);
            session.Run("tod 21:30");
            session.Run("wait 10");
            Assert.NotEqual("Sitting", State(session, "Astrid"));
            Assert.Contains("social status=sleep hours take priority", session.Run("rpnpc_social Astrid"));
            Assert.Contains("social status=active", session.Run("rpnpc_social Bjorn")); // no sleep hours of his own
        }

        [Fact]
        public void RainSendsHerUnderARoofWithARemarkAndDryWeatherLetsHerGo()
        {
            using Session session = MorningWithAstrid();
            // The floor at (4, 2) and the roof at (5, 1) give a shelter a few metres from her
            // home.
            Place(session, "wood_floor", 4f, 2f);
            Place(session, "wood_roof", 5f, 1f);
            session.Run("goto 0 -8");
            // Both outputs are joined, so a remark made on either line counts.
            Assert.Contains("[Speech] Astrid: Rain's coming. I will find a roof for a while.", session.Run("env Rain") + session.Run("wait 5"));
            session.Run("wait 20");
            Assert.Equal("AtPointOfInterest", State(session, "Astrid"));
            // A point 1.4 m above her feet must be covered, so she stands under the roof and not
            // beside it.
            Assert.True(Cover.IsUnderRoof(session.Resident("Astrid").GetPosition() + Vector3.up * 1.4f));
            session.Run("resetenv");
            session.Run("wait 5");
            Assert.NotEqual("AtPointOfInterest", State(session, "Astrid"));
        }

        [Fact]
        public void SheFeedsTheHotTubAndTheFireFromThePublicChestLightsTheCandleAndWarnsWhenFuelRunsOut()
        {
            using Session session = MorningWithAstrid();
            // The chest holds only the player's four wood; the later warning about running low
            // relies on it being drained.
            Place(session, "piece_chest_wood", 4f, 2f);
            session.Run("give Wood 4");
            session.Run("use piece_chest_wood");
            session.Run("click [Inventory] Wood x4");
            session.Run("key Escape");
            Place(session, "fire_pit", -4f, 2f);
            Assert.Contains("( 3/10 )", session.Run("look fire_pit"));
            Place(session, "piece_bathtub", 3f, 7f);
            Assert.Contains("( 3/10 )", session.Run("look piece_bathtub"));
            Place(session, "Candle_resin", -2f, 0f);
            // Alt-use leaves the candle off at ( 3/6 ), so any lighting seen later is her doing.
            session.Run("altuse Candle_resin");
            Assert.Contains("( 3/6 ) off", session.Run("look Candle_resin"));
            session.Run("goto 0 -5"); // within hearing of the chest, the fires and the candle
            string heard = session.Run("wait 300"); // a bath of up to 60 s, then five trips, her upkeep checks 15-30 s apart
            Assert.Contains("( 3/6 ) /", session.Run("look Candle_resin"));
            Assert.Matches(@"\( [4-6]/10 \)", session.Run("look fire_pit"));
            Assert.Matches(@"\( [4-6]/10 \)", session.Run("look piece_bathtub"));
            session.Run("goto 4 0");
            session.Run("use piece_chest_wood");
            Assert.DoesNotContain("[Container]", session.Run("screen"));
            Assert.Contains("[Speech] Astrid: We're running low on wood and resin at home. Could someone bring more?", heard);
        }

        [Fact]
        public void ARaidSendsHerHomeAndRefusesTalkUntilItEnds()
        {
            using Session session = MorningWithAstrid();
            // The chair at (0, 5) is 3 m from her home at (0, 0, 2).
            Place(session, "piece_chair", 0f, 5f);
            session.Run("goto 4 -3"); // within hearing of her seat and her home, too far to be asked for a talk
            session.Run("wait 40");
            Assert.Equal("Sitting", State(session, "Astrid"));
            Assert.Contains("[Speech] Astrid: Danger nearby! Stay close to home!", session.Run("event army_eikthyr") + session.Run("wait 3"));
            session.Run("wait 10");
            // During the raid she must stand within 1.5 m of her home.
            Assert.True(Vector3.Distance(session.Resident("Astrid").GetPosition(), new Vector3(0f, 0f, 2f)) <= 1.5f);
            // From the origin she is 2 m away, close enough for the wheel.
            session.Run("goto 0 0");
            session.Run("use Astrid");
            Assert.Contains("[Speech] Astrid: Stay close to shelter. There is danger nearby.", session.Run("key 1")); // Talk
            Assert.Contains("[Speech] Astrid: The alarm has ended. Back to our lives.", session.Run("stopevent") + session.Run("wait 3"));
        }

        [Fact]
        public void SheLeavesWaterPlacedWhereSheStands()
        {
            using Session session = MorningWithAstrid();
            // The water volume at (0, -1) covers her at home, its surface more than 2 m above her.
            Place(session, "WaterVolume", 0f, -1f);
            session.Run("goto 0 -12");
            Assert.True(Floating.GetLiquidLevel(session.Resident("Astrid").GetPosition()) > 2f);
            session.Run("wait 40");
            // A level of -10000 is what this test takes as no liquid at her position.
            Assert.Equal(-10000f, Floating.GetLiquidLevel(session.Resident("Astrid").GetPosition()));
        }

        [Fact]
        public void APlayerInHerPathIsAskedToMoveAndWalkedAround()
        {
            using Session session = MorningWithAstrid();
            Place(session, "piece_chair", 0f, 10f);
            session.Run("goto 0 7.5"); // on her way to the chair, too far from her to be asked for a talk
            string heard = "";
            // Stops as soon as the request is heard, after at most 90 s.
            for (int waited = 0; waited < 90 && !heard.Contains("Could you move"); waited += 10) heard += session.Run("wait 10");
            Assert.Contains("[Speech] Astrid: Could you move, please? I need to get through.", heard);
            Assert.True(Reaches(session, "Astrid", "Sitting", 60));
        }

        [Fact]
        public void ANearbyPlayerIsNoticedFollowingAndComingBackAndHearsRemarks()
        {
            using Session session = MorningWithAstrid();
            session.Run("goto 0 120");
            session.Run("rpnpc_sethome Astrid"); // she walks 120 m to her new home, with the player 4 m behind her
            string[] following = Openers("reaction.following."), returning = Openers("reaction.returning.");
            string heard = "";
            for (int second = 0; second < 90 && !following.Any(line => heard.Contains("[Speech] Astrid: " + line)); second++)
            {
                Vector3 her = session.Resident("Astrid").GetPosition();
                // Each second the player is kept 4 m behind her on z while she walks.
                heard += session.Run("goto " + Number(her.x) + " " + Number(her.z - 4f)) + session.Run("wait 1");
            }
            AssertSaysOneOf(heard, following);
            // The player ends 30 m from her new home at (0, 120).
            session.Run("goto 0 90");
            session.Run("tod 10:00");
            session.Run("wait 700"); // out of her sight for more than 600 s
            Vector3 home = session.Resident("Astrid").GetPosition();
            string back = session.Run("goto " + Number(home.x) + " " + Number(home.z - 7.8f)); // in sight (8 m), too far to be asked for a talk (5 m)
            // Waits at most 30 s for one of the returning lines.
            for (int waited = 0; waited < 30 && !returning.Any(line => back.Contains("[Speech] Astrid: " + line)); waited += 2) back += session.Run("wait 2");
            AssertSaysOneOf(back, returning);
            string debug = "";
            for (int waited = 0; waited < 1500 && !debug.Contains("[ambient/"); waited += 60) // one chance in four every 30 s, after 90 s of quiet
                debug = session.Run("wait 60") + session.Run("rpnpc_dialogue_debug Astrid");
            Assert.True(debug.Contains("[ambient/"), debug);
        }
    }
}
