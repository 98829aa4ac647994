/*
 * Xunit tests for the admin's manual activity commands: walk, return home, sit, kitchen and bath
 * points, chat, wake and sleep. In most tests autonomy is turned off so that only the command
 * moves the resident. Small helpers read a resident's position and flags from its ZDO, find the
 * single ZDO of a placed piece, and place pieces by moving the player and spawning in front of it.
 * Each test runs frames with wait and then checks the resident's state text, attachments, position
 * or lease strings.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RoleplayNPCs.Tests
{
    // The admin's manual activity commands: the resident really walks, sits, bathes, talks and sleeps in frames.
    public class ManualActivityTests
    {
        /// <summary>
        /// The position is read from the resident's ZDO, not from a live object.
        /// </summary>
        private static Vector3 Position(Session session, string name) => session.Resident(name).GetPosition();

        /// <summary>
        /// The piece is matched by the stable hash of its prefab name, and Single throws if there
        /// is no such piece or more than one.
        /// </summary>
        private static ZDO Piece(string prefab) => ZDOMan.instance.All.Single(zdo => zdo.GetPrefab() == prefab.GetStableHashCode());

        // Astrid called to 0,0,2 (her home) with autonomy off, so that only the admin's commands move her.
        private static Session AstridAlone()
        {
            // The session is returned undisposed; each caller owns it through using.
            Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("rpnpc_autonomy off Astrid");
            return session;
        }

        // A piece placed 2 m in front of the player standing at x z (facing +z), each at its own spot.
        private static void Place(Session session, string prefab, string spot)
        {
            // Spawning after goto places the piece 2 m ahead, so the spot "0 1.4" puts a piece at
            // (0, 3.4).
            session.Run("goto " + spot);
            session.Run("spawn " + prefab);
        }

        /// <summary>
        /// This flag is read from the resident's ZDO.
        /// </summary>
        private static bool Undressed(Session session, string name) => session.Resident(name).GetBool("RPNPC_ActivityUndressed");

        // Asleep she lies in her bed (attach_bed) undressed; awake she stands with neither.
        private static void AssertAsleep(Session session, bool asleep)
        {
            string state = session.Run("rpnpc_state Astrid");
            Assert.Contains(asleep ? "state=Sleeping" : "state=Waiting", state);
            // The bool is formatted as True or False, matching the state text, and the surrounding
            // separators keep it from matching part of another field.
            Assert.Contains("; attach_bed=" + asleep + ";", state);
            Assert.Equal(asleep, Undressed(session, "Astrid"));
        }

        [Fact]
        public void WalkGoesToAPointInsideTheHomeWhileTheOverlayFollowsIt()
        {
            using Session session = AstridAlone();
            // The player stands aside at (0, -8) so that it does not block the walk.
            session.Run("goto 0 -8");
            // Her starting position is her home, the reference point for how far she walks.
            Vector3 home = Position(session, "Astrid");
            Assert.Contains("'Astrid' is walking (never jogging/running).", session.Run("rpnpc_walk Astrid"));
            session.Run("rpnpc_debug");
            session.Run("wait 0.2");
            string overlay = session.Run("screen");
            // The overlay must name the manual walk state, a destination with one decimal and the
            // remaining distance.
            Assert.Matches(@"State: ManualWalk\s+Destination: -?\d+\.\d, 0\.0, -?\d+\.\d\s+Distance: \d+\.\d\d m", overlay);
            Assert.Contains("Engine: GetWalk=True", overlay);
            session.Run("wait 10");
            float walked = Utils.DistanceXZ(Position(session, "Astrid"), home);
            // After 10 seconds she has walked between 0.5 and 10 m from home and is waiting again.
            Assert.InRange(walked, 0.5f, 10f);
            Assert.Contains("state=Waiting", session.Run("rpnpc_state Astrid"));
        }

        [Fact]
        public void WalkIsRefusedWhenTablesFenceInASmallHome()
        {
            using Session session = AstridAlone();
            session.Run("rpnpc_setradius_home 2 Astrid");
            // Each table lands 2 m ahead of its spot, which puts them at z 3.4 and 0.6 and x ±1.8
            // around her home at (0, 2), all close to the 2 m radius.
            foreach (string spot in new[] { "0 1.4", "0 -1.4", "1.8 0", "-1.8 0", "1.8 1.4", "-1.8 1.4", "1.8 -1.4", "-1.8 -1.4" })
                Place(session, "piece_table", spot);
            Assert.Contains("Could not start a walk for 'Astrid': no reachable in-territory walk destination was found.", session.Run("rpnpc_walk Astrid"));
        }

        [Fact]
        public void ReturnHomeWalksBackIntoTheHomeRadius()
        {
            using Session session = AstridAlone();
            session.Run("goto 20 0");
            // The new home is the player's position, (20, 0, 0), about 20.1 m from where she
            // stands at (0, 2).
            session.Run("rpnpc_sethome Astrid");
            session.Run("goto 20 6");
            Assert.Contains("'Astrid' is returning home at walk speed.", session.Run("rpnpc_returnhome Astrid"));
            session.Run("wait 1");
            // At 1.60 m/s the 20.1 m take about 12.6 s, so the total wait of 15 s is enough for
            // her to reach home.
            Assert.Contains("speed=1.60m/s", session.Run("rpnpc_state Astrid"));
            session.Run("wait 14");
            Assert.True(Utils.DistanceXZ(Position(session, "Astrid"), new Vector3(20f, 0f, 0f)) <= 1f);
            Assert.Contains("state=Waiting", session.Run("rpnpc_state Astrid"));
        }

        [Fact]
        public void ReturnHomeOpensTheClosedDoorInAWallOnTheWay()
        {
            using Session session = AstridAlone();
            // Tables at x ±1.6 to ±9.6, with the gaps filled 2 m ahead, form a wall at z = 6 that
            // runs from -9.6 to 9.6.
            foreach (float x in new[] { 1.6f, 3.6f, 5.6f, 7.6f, 9.6f })
            {
                Place(session, "piece_table", x + " 4");
                Place(session, "piece_table", -x + " 4");
            }
            // The door fills the doorway at (0, 6), the only gap in that wall.
            Place(session, "wood_door", "0 4"); // the doorway of a wall along z = 6
            session.Run("goto 0 14");
            session.Run("rpnpc_sethome Astrid");
            // No return command is given here; after 13 s the door has been opened and she stands
            // within 1 m of the new home at (0, 14).
            session.Run("goto 5 16");
            session.Run("wait 13");
            // A door state of 0 means the door is closed, so any other value shows it was opened.
            Assert.NotEqual(0, Piece("wood_door").GetInt(ZDOVars.s_state));
            Assert.True(Utils.DistanceXZ(Position(session, "Astrid"), new Vector3(0f, 0f, 14f)) <= 1f);
        }

        [Fact]
        public void SitLeasesOneChairPerResidentAndSeatsThem()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // This first sit command is made before any chair exists, so it is refused.
            Assert.Contains("Could not start sitting for 'Astrid': no loaded chairs. Run rpnpc_seats Astrid for details.", session.Run("rpnpc_sit Astrid"));
            session.Run("goto 4 0");
            // Bjorn is summoned after the player moves to (4, 0), so his home is offset to the
            // side of Astrid's.
            session.Summon("male", "Bjorn");
            // This chair lands at about (-3, 2) and the next one at about (3, -1).
            Place(session, "piece_chair", "-3 0");
            Place(session, "piece_chair", "3 -3");
            session.Run("goto 0 -6");
            session.Run("rpnpc_walk Astrid"); // walking, neither picks a chair of their own accord in the frames before the commands
            session.Run("rpnpc_walk Bjorn");
            Assert.Contains("Seat scan: 2 loaded chair(s)", session.Run("rpnpc_seats Astrid"));
            Assert.Contains("'Astrid' is reserving and walking to a reachable chair.", session.Run("rpnpc_sit Astrid"));
            Assert.Contains("'Bjorn' is reserving and walking to a reachable chair.", session.Run("rpnpc_sit Bjorn"));
            session.Run("wait 8"); // the chairs are 3 and 7 m away from each of them
            // Each chair's first lease slot holds the unique id of the resident using it; sorting
            // both lists makes the comparison independent of which resident took which chair.
            string[] leases = ZDOMan.instance.All.Where(zdo => zdo.GetPrefab() == "piece_chair".GetStableHashCode())
                .Select(zdo => zdo.GetString("RPNPC_SeatLeaseNpc:#0")).OrderBy(id => id).ToArray();
            Assert.Equal(new[] { session.Resident("Astrid"), session.Resident("Bjorn") }.Select(zdo => zdo.GetString("RPNPC_UniqueId")).OrderBy(id => id), leases);
            foreach (string name in new[] { "Astrid", "Bjorn" })
            {
                Assert.Contains("state=Sitting", session.Run("rpnpc_state " + name));
                Assert.Contains("; attach_chair=True;", session.Run("rpnpc_state " + name));
                // A seated resident's height is the seat height of 0.5, compared to three
                // decimals.
                Assert.Equal(0.5f, Position(session, name).y, 3);
            }
        }

        [Fact]
        public void GotoKitchenWorksAtTheCauldronAndGotoBathSitsHerUndressedInTheTubForItsTime()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // Both goto commands are refused here because neither a cauldron nor a bathtub exists
            // yet.
            Assert.Contains("Could not send 'Astrid' to kitchen: kitchen point: no reachable household fixture was detected.", session.Run("rpnpc_goto kitchen Astrid"));
            Assert.Contains("Could not send 'Astrid' to bath: bath: no available seat inside a loaded bathtub.", session.Run("rpnpc_goto bath Astrid"));
            // The cauldron lands at about (-4, 2) and the bathtub at about (4, 2).
            Place(session, "piece_cauldron", "-4 0");
            Place(session, "piece_bathtub", "4 0");
            session.Run("goto 0 -6");

            Assert.Contains("'Astrid' is walking to the kitchen point.", session.Run("rpnpc_goto kitchen Astrid"));
            session.Run("wait 4");
            string kitchen = session.Run("rpnpc_state Astrid");
            Assert.Contains("state=AtPointOfInterest", kitchen);
            Assert.Contains("poi=kitchen", kitchen);
            // A crafting value of 1 shows that she is working at the cauldron.
            Assert.Contains("; crafting=1;", kitchen);

            Assert.Contains("'Astrid' is walking to the bath point.", session.Run("rpnpc_goto bath Astrid"));
            session.Run("wait 8");
            Assert.Contains("; attach_chair=True;", session.Run("rpnpc_state Astrid"));
            Assert.True(Undressed(session, "Astrid"));
            // In the tub she is held exactly at the seat, (4, 0.3, 2), undressed.
            Assert.Equal(new Vector3(4f, 0.3f, 2f), Position(session, "Astrid"));
            session.Run("wait 60");
            // After the bath's time runs out she is detached, dressed again, and has stepped more
            // than 1.25 m away from the tub.
            Assert.Contains("; attach_chair=False;", session.Run("rpnpc_state Astrid"));
            Assert.False(Undressed(session, "Astrid"));
            Assert.True(Utils.DistanceXZ(Position(session, "Astrid"), new Vector3(4f, 0f, 2f)) > 1.25f);
        }

        [Fact]
        public void ChatWalksToTheNearbyResidentAndBothSpeak()
        {
            using Session session = AstridAlone(); // she stays put; Bjorn, autonomous, is the one she may talk to
            session.Run("goto 2 -20");
            // The player waits far away at (2, -20), so the chat below finds no one to talk to.
            session.Run("wait 7"); // her arrival greeting ends
            Assert.Contains("Could not start a conversation for 'Astrid': no nearby player or resident has a reachable conversation position.", session.Run("rpnpc_chat Astrid"));
            session.Run("goto 4 0");
            // Bjorn is summoned after the player moves to (4, 0), so he arrives close enough for
            // her to talk with him.
            session.Summon("male", "Bjorn");
            session.Run("goto 2 -5");
            session.Run("wait 5");
            Assert.Contains("'Astrid' is walking to a nearby conversation target.", session.Run("rpnpc_chat Astrid"));
            // The 25 second wait returns the speech of those frames, which must include a line
            // from each resident.
            string talk = session.Run("wait 25");
            foreach (string speaker in new[] { "Astrid", "Bjorn" })
                Assert.Contains("[Speech] " + speaker + ": ", talk);
        }

        [Fact]
        public void WakeLeavesTheBedBesideItAndSleepSendsHerBackToLieDown()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // Wake is refused because no bed has been approached yet.
            Assert.Contains("Could not wake 'Astrid': resident is not sleeping or approaching a bed.", session.Run("rpnpc_wake Astrid"));
            Place(session, "bed", "-4 0");
            session.Run("goto 0 -6");
            session.Run("rpnpc_setnearestbed Astrid");
            // Sleep is refused because the clock has not reached her sleeping hours.
            Assert.Contains("it is outside the resident's sleeping hours", session.Run("rpnpc_sleep Astrid"));
            session.Run("tod 19:00"); // her sleep starts at 18:00 and lasts 5 to 8 hours; autonomous, she goes to bed herself
            session.Run("wait 4");
            AssertAsleep(session, true);

            // After waking she will not retry on her own for 30 seconds.
            Assert.Contains("'Astrid' woke up and will not retry for 30 seconds.", session.Run("rpnpc_wake Astrid"));
            session.Run("wait 1");
            AssertAsleep(session, false);
            Vector3 floor = Position(session, "Astrid");
            Assert.Equal(0f, floor.y);
            // She gets up beside the bed at about (-4, 2): on the floor at height 0, and more than
            // 0.85 m away from it.
            Assert.True(Utils.DistanceXZ(floor, new Vector3(-4f, 0f, 2f)) > 0.85f);

            // The sleep command is given within the 30 second retry pause and still sends her back
            // to the bed.
            Assert.Contains("'Astrid' is reserving and walking to the assigned bed.", session.Run("rpnpc_sleep Astrid"));
            session.Run("wait 4");
            AssertAsleep(session, true);
        }
    }
}
