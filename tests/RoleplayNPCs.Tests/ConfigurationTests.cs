/*
 * Tests the resident configuration console commands end to end. Each test builds its own Session
 * inside a using block, summons residents, moves the admin with goto and runs rpnpc_ commands. It
 * then checks both the printed reply and the values saved on the resident's ZDO under RPNPC_ keys,
 * so a command that reports success without saving still fails. The tests cover home and work
 * areas with their radius limits, social and daily hours, kitchen and bath points, bed ownership,
 * professions, relationships, appearance, and the audit and seat reports.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RoleplayNPCs.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// GetVec3 takes the hashed key, so the name is hashed with GetStableHashCode first. A key
        /// that was never saved reads back as Vector3.zero, which fails the equality checks against
        /// the non-zero expected points.
        /// </summary>
        private static Vector3 Vector(ZDO zdo, string key) => zdo.GetVec3(key.GetStableHashCode(), Vector3.zero);

        [Fact]
        public void HomeIsSavedOnTheFloorAndTheResidentWalksBackInside()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // goto takes x then z and keeps y at 0, so the admin stands at (30, 0, 0); sethome
            // stores that spot, as both the reply and the saved vector show.
            session.Run("goto 30 0");
            Assert.Contains("Set 'Astrid' home to 30.0,0.0,0.0.", session.Run("rpnpc_sethome Astrid"));
            ZDO astrid = session.Resident("Astrid");
            Assert.Equal(new Vector3(30f, 0f, 0f), Vector(astrid, "RPNPC_HomePosition"));
            // The position alone is not enough: the HasHomePosition flag must also be set to 1.
            Assert.Equal(1, astrid.GetInt("RPNPC_HasHomePosition"));
            // After 40 seconds she must be within 10 m of the new home, so the home is followed
            // and not merely stored.
            session.Run("wait 40");
            Assert.True(Vector3.Distance(astrid.GetPosition(), new Vector3(30f, 0f, 0f)) < 10f);

            session.Run("rpnpc_setradius_home 15 Astrid");
            Assert.Equal(15f, astrid.GetFloat("RPNPC_HomeRadius"));
            // A non-numeric radius gets the usage text instead of a saved value.
            Assert.Contains("Usage: rpnpc_setradius_home <meters> [name]", session.Run("rpnpc_setradius_home abc Astrid"));
            // 80 is not rejected but capped: the reply reports 50.0m. The 15 above was kept
            // exactly, so the cap applies only above 50.
            Assert.Contains("home radius to 50.0m", session.Run("rpnpc_setradius_home 80 Astrid"));
        }

        [Fact]
        public void WorkAreaKeepsTheAdminsFacingAndItsRadiusRange()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("goto 4 4");
            // The workplace is taken from where the admin stands, (4, 0, 4), and the facing is
            // taken from the admin's forward vector, as the next checks show.
            session.Run("rpnpc_setwork Astrid");
            session.Run("rpnpc_setradius_work 30 Astrid");
            ZDO astrid = session.Resident("Astrid");
            Assert.Equal(new Vector3(4f, 0f, 4f), Vector(astrid, "RPNPC_WorkPosition"));
            Assert.Equal(session.World.Player.transform.forward, Vector(astrid, "RPNPC_WorkForward"));
            Assert.Equal(30f, astrid.GetFloat("RPNPC_WorkRadius"));
            // Unlike the home radius, an out-of-range work radius is refused with a message, and
            // 30 stays saved.
            Assert.Contains("Work radius must be a finite number from 5 to 100 metres.", session.Run("rpnpc_setradius_work 200 Astrid"));
            Assert.Contains("workArea=4.0,0.0,4.0 workRadius=30.0m", session.Run("rpnpc_work Astrid"));
            session.Run("rpnpc_clearwork Astrid");
            // Clearing resets the HasWorkplace flag to 0.
            Assert.Equal(0, astrid.GetInt("RPNPC_HasWorkplace"));
        }

        [Fact]
        public void SocialTimeAndDailyHoursAreSavedAndReported()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("rpnpc_setsocial Astrid");
            session.Run("rpnpc_setradius_social 25 Astrid");
            Assert.Contains("Social time: enabled; hours 19:00-20:30", session.Run("rpnpc_sethours_social 19:00 20:30 Astrid"));
            ZDO astrid = session.Resident("Astrid");
            // The saved schedule is a ';'-separated record: the v1 tag, two fields that are 1 once
            // social time is set, a field the pattern leaves open, the radius 25 with or without
            // decimals, then the start and end hours.
            Assert.Matches(@"^v1;1;1;.*;25(\.0+)?;19:00;20:30$", astrid.GetString("RPNPC_SocialSchedule"));
            // A start equal to its end is refused.
            Assert.Contains("Use two different HH:mm times", session.Run("rpnpc_sethours_social 19:00 19:00 Astrid"));
            Assert.Contains("social status=disabled", session.Run("rpnpc_social off Astrid"));

            // Setting only the work hours reports the sleep hours as well, here 22:00-06:00.
            Assert.Contains("work 09:00-17:00; sleep 22:00-06:00. Saved on server.", session.Run("rpnpc_sethours_work 09:00 17:00 Astrid"));
            session.Run("rpnpc_sethours_sleep 23:00 07:00 Astrid");
            // Both spans are saved in one record, and the sleep span may cross midnight (23:00 to
            // 07:00).
            Assert.Equal("v1;09:00;17:00;23:00;07:00", astrid.GetString("RPNPC_Schedule"));
            // An hour of 25 fails the HH:mm range check, and the whole command is refused.
            Assert.Contains("Use HH:mm (00:00-23:59)", session.Run("rpnpc_sethours 25:00 18:00 22:00 06:00 Astrid"));
            Assert.Matches(@"custom work 09:00-17:00, sleep 23:00-07:00 Current game time: \d\d:\d\d", session.Run("rpnpc_schedule Astrid"));
            Assert.Contains("default schedule", session.Run("rpnpc_schedule default Astrid"));
            // Going back to the default schedule empties the stored record instead of writing
            // default hours into it.
            Assert.Equal("", astrid.GetString("RPNPC_Schedule"));
        }

        [Fact]
        public void PointsOfInterestMustLieInsideTheHome()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("goto 3 3");
            session.Run("rpnpc_setpoi kitchen Astrid");
            ZDO astrid = session.Resident("Astrid");
            Assert.Equal(new Vector3(3f, 0f, 3f), Vector(astrid, "RPNPC_KitchenPosition"));
            // The report gives the manual point, its path and home distances, and whether it lies
            // inside the home.
            Assert.Matches(@"Astrid kitchen: manual override at 3\.0,0\.0,3\.0 path=[\d.]+m homeDistance=[\d.]+m inside home", session.Run("rpnpc_pois Astrid"));
            // Only the two point types kitchen and bath are accepted.
            Assert.Contains("Point type must be 'kitchen' or 'bath'.", session.Run("rpnpc_setpoi attic Astrid"));
            session.Run("rpnpc_clearpoi kitchen Astrid");
            Assert.Equal(0, astrid.GetInt("RPNPC_HasKitchenPoint"));
            session.Run("goto 40 40");
            // From (40, 40) the point would fall outside her home radius, so it is refused.
            Assert.Contains("That position is outside 'Astrid' home radius.", session.Run("rpnpc_setpoi bath Astrid"));
        }

        [Fact]
        public void TheNearestBedBelongsToOneResidentAtATime()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Summon("male", "Bjorn");
            // With no bed placed yet, the command fails and reports that no bed was found.
            Assert.Contains("No loaded bed was found near your character", session.Run("rpnpc_setnearestbed Astrid"));
            session.Run("goto 3 5");
            session.Run("spawn bed");
            Assert.Contains("Assigned nearest bed 'bed(Clone)' to 'Astrid'", session.Run("rpnpc_setnearestbed Astrid"));
            // Single finds the one bed ZDO by its prefab hash and fails the test if there are none
            // or several.
            ZDO bed = ZDOMan.instance.All.Single(zdo => zdo.GetPrefab() == "bed".GetStableHashCode());
            Assert.Equal(bed.m_uid, session.Resident("Astrid").GetZDOID("RPNPC_AssignedBed"));
            // The ownership is also stored on the bed, so looking at the bed shows the owner's
            // name.
            Assert.Contains("Assigned to: Astrid", session.Run("look bed"));
            Assert.Matches("assigned to .* READY path=", session.Run("rpnpc_bed Astrid"));

            // A bed has one owner: giving it to Bjorn takes it from Astrid and updates the bed's
            // stored name.
            Assert.Contains("Removed this bed from 'Astrid'.", session.Run("rpnpc_setnearestbed Bjorn"));
            Assert.Equal("Bjorn", bed.GetString("RPNPC_BedAssignedName"));
            Assert.Contains("Bed: none assigned", session.Run("rpnpc_bed Astrid"));
            Assert.Contains("Cleared 'Bjorn' assigned bed", session.Run("rpnpc_clearbed Bjorn"));
            // Clearing leaves Bjorn's bed reference empty.
            Assert.True(session.Resident("Bjorn").GetZDOID("RPNPC_AssignedBed").IsNone());
        }

        [Fact]
        public void ProfessionIsOneOfEightAndAMerchantRestocksAtOnce()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // An unknown profession lists the eight accepted names.
            Assert.Contains("Profession must be none, harlot, trader, patron, tavernkeeper, blacksmith, fisherman, or skald.", session.Run("rpnpc_profession baker Astrid"));
            // harlot is refused until the resident has a bed.
            Assert.Contains("Assign a bed before offering the service.", session.Run("rpnpc_profession harlot Astrid"));
            session.Run("rpnpc_profession trader Astrid");
            // Choosing trader fills the stock at once, without waiting for a restock cycle.
            Assert.NotEqual("", session.Resident("Astrid").GetString("RPNPC_TraderStock"));
            // Without a workplace the report still shows a 50.0m work radius and at least one
            // stock unit.
            Assert.Matches(@"profession=Trader workArea=none workRadius=50\.0m onDuty=False stockUnits=[1-9]", session.Run("rpnpc_work Astrid"));
        }

        [Fact]
        public void RelationshipsAreSavedOnBothResidentsAndSpousesAreFixed()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Summon("male", "Bjorn");
            // Another resident is named as "n:" plus her unique id; a player character is named as
            // "p:" plus a number, as below.
            string bjorn = "n:" + session.Resident("Bjorn").GetString("RPNPC_UniqueId");
            Assert.Contains("Relationship saved: Astrid / Bjorn = Friend (Auto).", session.Run("rpnpc_relation friend " + bjorn + " auto Astrid"));
            // The relationship is written on both residents: Bjorn's record holds Astrid's id.
            Assert.Contains(session.Resident("Astrid").GetString("RPNPC_UniqueId"), session.Resident("Bjorn").GetString("RPNPC_Relationships"));
            // A spouse bond must be Fixed; Auto is refused.
            Assert.Contains("spouses must use Fixed", session.Run("rpnpc_relation spouse " + bjorn + " auto Astrid"));
            Assert.Contains("= Spouse (Fixed).", session.Run("rpnpc_relation spouse " + bjorn + " fixed Astrid"));
            Assert.Contains("Relationship saved: Astrid / Ragnar = Rival (Fixed).", session.Run("rpnpc_relation rival p:1001 Astrid"));
            // A "p:" reference with a non-numeric id is refused.
            Assert.Contains("Choose a valid resident or player character relationship.", session.Run("rpnpc_relation rival p:abc Astrid"));
        }

        [Fact]
        public void AppearanceCommandsChangeTheSavedLookAndTheWornVisuals()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("rpnpc_hair Hair3 Astrid");
            session.Run("rpnpc_chest ArmorLeatherChest Astrid");
            session.Run("rpnpc_skin 0.8 0.6 0.5 Astrid");
            // The appearance is one ';'-separated record. Index 0 holds "1", index 2 the hair,
            // index 7 the first skin component with three decimals, and index 10 the chest item.
            string[] look = session.Resident("Astrid").GetString("RPNPC_Appearance").Split(';');
            Assert.Equal(new[] { "1", "Hair3" }, new[] { look[0], look[2] });
            Assert.Equal("ArmorLeatherChest", look[10]);
            Assert.Equal("0.800", look[7]);
            // The only VisEquipment not on a Player is the resident's, so the saved look must also
            // reach what she wears.
            VisEquipment visuals = Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None).Single(v => v.GetComponent<Player>() == null);
            Assert.Equal("ArmorLeatherChest".GetStableHashCode(), visuals.m_chestItem);
            Assert.Equal(new Vector3(0.8f, 0.6f, 0.5f), visuals.m_skinColor);
            // NaN is refused before anything is saved.
            Assert.Contains("Color values must be finite numbers.", session.Run("rpnpc_skin NaN 0 0 Astrid"));
            Assert.Contains("A prefab name or 'none' is required", session.Run("rpnpc_cape"));
        }

        [Fact]
        public void AuditAndSeatReportFollowWhatIsPlaced()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("rpnpc_profession trader Astrid");
            // A trader with no workplace is reported as a blocker.
            Assert.Contains("[BLOCKER] Trader has no workplace", session.Run("rpnpc_audit Astrid"));
            Assert.Contains("Seat scan: 0 loaded chair(s)", session.Run("rpnpc_seats Astrid"));
            session.Run("goto 3 -3");
            session.Run("spawn piece_chair");
            session.Run("rpnpc_setwork Astrid");
            // The workplace was set where the admin stands, so its standing point is occupied by
            // the admin's own character, and the route check flags it.
            Assert.Contains("[BLOCKER] Workplace has no currently validated route: workplace standing point is occupied by a character.", session.Run("rpnpc_audit Astrid"));
            session.Run("goto 8 -8");
            // After moving away to (8, -8), the audit reports no blockers.
            string audit = session.Run("rpnpc_audit Astrid");
            Assert.Contains("0 blockers", audit);
            // A merchant without a bed gets continuous duty, which the audit reports only as
            // information.
            Assert.Contains("[INFO] Merchant has no bed; automatic duty is continuous", audit);
            Assert.Matches(@"piece_chair\(Clone\) distance=[\d.]+m: READY path=", session.Run("rpnpc_seats Astrid"));
            Assert.Contains("Astrid: no outstanding stock quote.", session.Run("rpnpc_stockpayment Astrid"));
            // With no stock quote issued, both payment commands report that nothing is
            // outstanding.
            Assert.Contains("No outstanding stock payment receipt.", session.Run("rpnpc_payment"));
        }
    }
}
