/*
 * Tests residents with a profession (trader, fisherman, blacksmith, tavernkeeper, patron, skald)
 * and a spouse at home while game time passes. Employ summons a resident and centres the work area
 * where the player stands. Place moves the player 2 m south of a spot and spawns the piece there.
 * Workday sets the clock to 8:00. WaitFor polls a condition one game second at a time. Results
 * come from the resident's ZDO fields, RPNPC_TraderStock with its "v2:" header and
 * RPNPC_Wellbeing's "work" day, and from food lying near a table. Because Employ, Place and
 * Workday all move the player, their order decides where the work area centre and each piece end
 * up.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimStandIn;
using Xunit;

namespace RoleplayNPCs.Tests
{
    // Residents at work while game time passes: duty, stock, work activities, chores, fishing, guests and meals.
    public class WorkTests
    {
        /// <summary>
        /// Before any boss key is set, every good in a trader's daily stock must be one of these.
        /// </summary>
        private static readonly string[] FirstTierTraderGoods = { "Wood", "Resin", "Stone", "Flint", "LeatherScraps" };

        private static Vector3 Position(Session session, string name) => session.Resident(name).GetPosition();

        /// <summary>
        /// Ignores height, because a seated resident stands higher than the ground; the chair test
        /// reads y separately.
        /// </summary>
        private static float FlatDistance(Vector3 a, float x, float z) => new Vector2(a.x - x, a.z - z).magnitude;

        private static string Stock(Session session, string name) => session.Resident(name).GetString("RPNPC_TraderStock");

        private static bool WorkRecorded(Session session, string name, int day) =>
            System.Text.RegularExpressions.Regex.IsMatch(session.Resident(name).GetString("RPNPC_Wellbeing"), "\"work\":" + day + "\\b");

        // Lets game time pass a second at a time until the condition holds (at most the given seconds).
        private static bool WaitFor(Session session, System.Func<bool> condition, int seconds)
        {
            // The condition is checked before each wait, so one that already holds costs no game
            // time; after the last wait it is checked once more.
            for (int i = 0; i < seconds && !condition(); i++) session.Run("wait 1");
            return condition();
        }

        // The prefabs of the food lying within a metre and a half of the point.
        private static List<string> MealsNear(float x, float z) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(drop => drop.m_itemData.m_shared.m_food > 0f && FlatDistance(drop.transform.position, x, z) < 1.5f)
            .Select(drop => drop.m_itemData.m_dropPrefab.name).ToList();

        /// <summary>
        /// The part before the first ';' is the header, and each later part is name=count; for
        /// example a header followed by ";Wood=5;Stone=2" gives [Wood, Stone].
        /// </summary>
        private static List<string> Goods(string stock) => stock.Split(';').Skip(1).Select(part => part.Split('=')[0]).ToList();

        // Places a piece (or items) at a spot of its own: the player stands 2 m south of it, still facing north as at the start.
        private static void Place(Session session, string prefab, float x, float z)
        {
            session.Run("goto " + x + " " + (z - 2f));
            // For an entry like "Iron 2" the confirmation names only the prefab, so the amount is
            // cut off before matching.
            Assert.Contains("Spawned " + prefab.Split(' ')[0], session.Run("spawn " + prefab));
        }

        // A resident with a profession whose work area is centred where the player stands.
        private static void Employ(Session session, string sex, string name, string profession, float x, float z, float radius)
        {
            session.Summon(sex, name);
            session.Run("rpnpc_profession " + profession + " " + name);
            // rpnpc_setwork takes the player's position as the work area centre, so the player
            // must move there first.
            session.Run("goto " + x + " " + z);
            session.Run("rpnpc_setwork " + name);
            session.Run("rpnpc_setradius_work " + radius + " " + name);
        }

        // The player waits at the spot while the working day begins.
        private static void Workday(Session session, float x, float z)
        {
            session.Run("goto " + x + " " + z);
            session.Run("tod 8:00");
        }

        // A tavernkeeper whose cooking station stands over a fire pit in her area around (20, 0).
        private static void Tavern(Session session)
        {
            Employ(session, "female", "Helga", "tavernkeeper", 20f, 0f, 12f);
            Place(session, "fire_pit", 25f, 5f);
            // With the player still 2 m south of the fire pit, the cooking station spawns on the
            // same spot, over the fire.
            session.Run("spawn piece_cookingstation");
        }

        [Fact]
        public void MerchantGoesOnDutyInItsWorkAreaByDayAndHomeToBedAfter()
        {
            using Session session = new Session();
            Employ(session, "male", "Bjorn", "trader", 80f, 0f, 10f);
            Place(session, "bed", 0f, -1f);
            // Links the bed nearest the player to Bjorn; the player is 2 m south of the bed at (0,
            // 1).
            session.Run("rpnpc_setnearestbed Bjorn");
            session.Run("goto 0 6");
            // 7:00 comes before work hours begin; after 60 s he must be on duty 80 m away in his
            // area.
            session.Run("tod 7:00");
            session.Run("wait 60");
            Assert.Contains("onDuty=True", session.Run("rpnpc_work Bjorn"));
            Assert.True(FlatDistance(Position(session, "Bjorn"), 80f, 0f) < 2f);
            session.Run("tod 20:00");
            session.Run("wait 60");
            Assert.Contains("onDuty=False", session.Run("rpnpc_work Bjorn"));
            // In the evening he is off duty and within 1 m of the bed spot.
            Assert.True(FlatDistance(Position(session, "Bjorn"), 0f, -1f) < 1f);
        }

        [Fact]
        public void TraderStockIsRenewedOncePerDayAndABossKeyOpensHigherTiers()
        {
            using Session session = new Session();
            Employ(session, "male", "Bjorn", "trader", 10f, 0f, 10f);
            session.Run("wait 3");
            string first = Stock(session, "Bjorn");
            // Within one day the stock stays exactly as it was.
            session.Run("wait 10");
            Assert.Equal(first, Stock(session, "Bjorn"));
            bool higher = false;
            // Each time the clock is set to 7:00 the stock header's day goes up by one, starting
            // at game day 2, so every pass renews the stock for a new day.
            for (int day = 0; day < 6; day++)
            {
                // The boss key is set on game day 5, so the first three renewals hold only
                // first-tier goods, and at least one of the last three must reach a higher tier.
                if (day == 3) Assert.Contains("Global key 'defeated_fader' set.", session.Run("setkey defeated_fader"));
                session.Run("tod 7:00");
                session.Run("wait 3");
                string stock = Stock(session, "Bjorn");
                Assert.StartsWith("v2:2:" + (day + 2) + ":", stock);
                List<string> outside = Goods(stock).Except(FirstTierTraderGoods).ToList();
                if (day < 3) Assert.Empty(outside);
                higher |= outside.Count > 0;
            }
            Assert.True(higher);
        }

        // A fisherman living by the pond, working its shore in the morning hours.
        private static void Fisherman(Session session)
        {
            session.FishermanByThePond();
            // Work hours from 8:00 to 11:00; the 40 s wait lets him settle before the tests set
            // the clock.
            session.Run("rpnpc_sethours_work 08:00 11:00 Finn");
            session.Run("goto 30 38");
            session.Run("wait 40");
        }

        [Fact]
        public void FishermanCastsARodFromTheShoreInCalmWindAndUnsoldCatchBecomesSupper()
        {
            using Session session = new Session();
            Fisherman(session);
            session.Run("tod 8:00");
            ZDO finn = session.Resident("Finn");
            // The right-hand item slot holds the rod's hash once he starts fishing.
            Assert.True(WaitFor(session, () => finn.GetInt(ZDOVars.s_rightItem) == "FishingRod".GetStableHashCode(), 90));
            // He stands on the shore on the pond's low-x side, no more than 5 m from its edge.
            Assert.InRange(Position(session, "Finn").x, HostWorld.Pond.min.x - 5f, HostWorld.Pond.min.x);
            // The stock stays "pending" until the first catch is recorded.
            Assert.Equal("v2:6:2:pending", Stock(session, "Finn"));
            Assert.True(WaitFor(session, () => Stock(session, "Finn").StartsWith("v2:6:2:catch"), 60));
            string catchToday = Stock(session, "Finn");
            Assert.All(Goods(catchToday), fish => Assert.Equal("Fish1", fish));
            session.Run("tod 11:30");
            session.Run("wait 3");
            // After work hours no good is left with a count from 1 upward, so unsold fish is
            // cleared from the stock.
            Assert.DoesNotMatch("=[1-9]", Stock(session, "Finn"));
            // Anything caught on day 2 became that day's supper.
            if (Goods(catchToday).Count > 0) Assert.Equal(2, finn.GetInt("RPNPC_FishSupperDay"));
        }

        [Fact]
        public void FishermanRemarksOnStrongWindAndDoesNotFish()
        {
            using Session session = new Session();
            Fisherman(session);
            Assert.Contains("Wind: 0.80", session.Run("wind 0 0.8"));
            session.Run("tod 8:00");
            // A wind of 0.80 is strong enough to stop fishing; he says so instead of fetching the
            // rod.
            Assert.Contains("Finn: The wind is too strong for fishing.", session.Run("wait 60"));
            Assert.Equal("v2:6:2:pending", Stock(session, "Finn"));
            Assert.NotEqual("FishingRod".GetStableHashCode(), session.Resident("Finn").GetInt(ZDOVars.s_rightItem));
        }

        [Fact]
        public void BlacksmithStoresBarsFromTheGroundAndFeedsTheSmelterCoalAndOreFromAChest()
        {
            using Session session = new Session();
            Employ(session, "male", "Bjorn", "blacksmith", 20f, 0f, 12f);
            Place(session, "forge", 20f, 7f);
            Place(session, "smelter", 20f, -3f);
            // Two iron bars lie on the ground inside his 12 m area, for him to carry to the chest.
            Place(session, "Iron 2", 17f, 5f);
            Place(session, "piece_chest_wood", 15f, 2f);
            session.Run("give Coal 5");
            session.Run("give CopperOre 4");
            session.Run("use piece_chest_wood");
            session.Run("click [Inventory] Coal x5");
            session.Run("click [Inventory] CopperOre x4");
            session.Run("key Escape");
            // The player watches from about 20 m away, outside the work area.
            Workday(session, 0f, 8f);
            session.Run("wait 120");
            ZDO smelter = ZDOMan.instance.All.Single(zdo => zdo.GetPrefab() == "smelter".GetStableHashCode());
            // Queued ore in the smelter's record shows he fed it from the chest.
            Assert.True(smelter.GetInt(ZDOVars.s_queued) > 0);
            session.Run("goto 15 0");
            session.Run("use piece_chest_wood");
            string chest = session.Run("screen");
            Assert.Contains("[Container] Iron x2", chest);
            // At most four coal and three ore are left, so at least one of each was taken.
            Assert.Matches(@"\[Container\] Coal x[0-4]\b", chest);
            Assert.Matches(@"\[Container\] CopperOre x[0-3]\b", chest);
            Assert.True(WaitFor(session, () => WorkRecorded(session, "Bjorn", 2), 60));
        }

        [Fact]
        public void BlacksmithWithoutATaskForAMinuteSitsOnAFreeChairInHisWorkArea()
        {
            using Session session = new Session();
            Employ(session, "male", "Bjorn", "blacksmith", 30f, 0f, 8f);
            Place(session, "piece_chair", 33f, 6f);
            Workday(session, 20f, 0f);
            // Sitting lifts him above 0.4 m; the chair lies about 6.7 m from his area centre,
            // inside the 8 m radius.
            Assert.True(WaitFor(session, () => Position(session, "Bjorn").y > 0.4f, 150));
            Assert.True(FlatDistance(Position(session, "Bjorn"), 33f, 6f) < 1f);
        }

        [Fact]
        public void TavernkeeperCooksOnTheBurningStationAndServesASeatedGuestOneFreeMealADay()
        {
            using Session session = new Session();
            Tavern(session);
            Place(session, "piece_chair", 20f, 10f);
            Place(session, "piece_table", 20f, 8.5f);
            Workday(session, 20f, 11f);
            session.Run("use piece_chair");
            CookingStation station = Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None).Single();
            ZDO stationZdo = station.GetComponent<ZNetView>().GetZDO();
            // A child named "attach(Clone)" on the station shows food being cooked there.
            Assert.True(WaitFor(session, () => Enumerable.Range(0, station.transform.childCount)
                .Any(i => station.transform.GetChild(i).name == "attach(Clone)"), 120));
            // The display string begins with the raw meat she is cooking, followed by ';'.
            Assert.Matches("^(RawMeat|DeerMeat|NeckTail);", stationZdo.GetString("RPNPC_CookingDisplay"));
            // Exactly one meal appears near the table in front of the seated player.
            Assert.True(WaitFor(session, () => MealsNear(20f, 8.5f).Count == 1, 120));
            Assert.True(WorkRecorded(session, "Helga", 2));
            string meal = MealsNear(20f, 8.5f)[0];
            session.Run("wait 1");
            session.Run("use " + meal);
            Assert.Contains(session.World.Player.GetInventory().GetAllItems(), item => item.m_dropPrefab.name == meal);
            // After the player picks the meal up, no second one comes within 60 s: one free meal a
            // day.
            session.Run("wait 60");
            Assert.Empty(MealsNear(20f, 8.5f));
            // Setting the clock to 8:00 again starts a new day, and a new meal is served.
            session.Run("tod 8:00");
            Assert.True(WaitFor(session, () => MealsNear(20f, 8.5f).Count == 1, 120));
        }

        [Fact]
        public void TraderWorksAtAWorkbenchInItsArea()
        {
            using Session session = new Session();
            Employ(session, "male", "Bjorn", "trader", 20f, 0f, 12f);
            Place(session, "piece_workbench", 26f, 5f);
            Workday(session, 22f, -3f);
            Assert.True(WaitFor(session, () => WorkRecorded(session, "Bjorn", 2), 120));
            Assert.True(FlatDistance(Position(session, "Bjorn"), 26f, 5f) < 3f);
        }

        [Fact]
        public void TavernkeeperLeavesTheStationForHerCounterWhenACustomerOpensTheShop()
        {
            using Session session = new Session();
            Tavern(session);
            Workday(session, 22f, 1f);
            ZDO station = ZDOMan.instance.All.Single(zdo => zdo.GetPrefab() == "piece_cookingstation".GetStableHashCode());
            Assert.True(WaitFor(session, () => station.GetString("RPNPC_CookingDisplay").Length > 0, 120));
            // While cooking she is more than 3 m from her area centre, where the counter is.
            Assert.True(FlatDistance(Position(session, "Helga"), 20f, 0f) > 3f);
            session.Run("look Helga");
            session.Run("use Helga");
            // Choosing option 3 in her menu calls her back to the counter.
            Assert.Contains("Helga: Let me get back to the counter", session.Run("key 3"));
            session.Run("wait 8");
            // Within 8 s she is back within 2 m of the area centre.
            Assert.True(FlatDistance(Position(session, "Helga"), 20f, 0f) < 2f);
        }

        [Fact]
        public void SeatedPatronGreetsAPlayerWhoArrivesBesideHerAndChats()
        {
            using Session session = new Session();
            Employ(session, "female", "Pia", "patron", 20f, 0f, 8f);
            Place(session, "piece_chair", 20f, 3f);
            session.Run("goto 0 -10");
            session.Run("rpnpc_log on");
            // With detailed logging on, no [Patron] line appears while the player is far from her
            // chair.
            Assert.DoesNotContain("[Patron]", session.Run("wait 40"));
            // A height of about 0.5 m shows she is seated.
            Assert.Equal(0.5f, Position(session, "Pia").y, 0.1f);
            // The player arrives right beside her chair, which sets off the greeting and then her
            // speech.
            session.Run("goto 21 1.5");
            Assert.Matches(@"\[Patron\] Pia: greeting new arrival Ragnar\.[\s\S]*\[Speech\] Pia: ", session.Run("wait 40"));
        }

        [Fact]
        public void SkaldStaysAtHomeWhileNotBooked()
        {
            using Session session = new Session();
            Employ(session, "male", "Sven", "skald", 40f, 0f, 8f);
            session.Run("goto 0 -8");
            session.Run("tod 9:00");
            session.Run("wait 60");
            Assert.Contains("onDuty=False", session.Run("rpnpc_work Sven"));
            // Without a booking he stays within 10 m of his home at the origin.
            Assert.True(FlatDistance(Position(session, "Sven"), 0f, 0f) <= 10f);
        }

        [Fact]
        public void ResidentGivesHerSpouseSeatedAtHomeOneCookedMealADay()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // Her spouse is set to the partner id p:1001; the test goes on to show that the player
            // sitting at her home table is the one served.
            Assert.Contains("= Spouse", session.Run("rpnpc_relation spouse p:1001 Astrid"));
            // The chair and table stand within her 10 m home radius around her home at (0, 0, 2).
            Place(session, "piece_chair", 3f, 5f);
            Place(session, "piece_table", 3f, 3.5f);
            session.Run("goto 3 6");
            session.Run("use piece_chair");
            Assert.True(WaitFor(session, () => MealsNear(3f, 3.5f).Count == 1, 60));
            // The gift day is set to day 1, the day the meal was given.
            Assert.Equal(1, session.Resident("Astrid").GetInt("RPNPC_HomeMealGiftDay"));
            session.Run("wait 1");
            session.Run("use " + MealsNear(3f, 3.5f)[0]);
            session.Run("wait 60");
            // After the meal is picked up, no second one appears within 60 s.
            Assert.Empty(MealsNear(3f, 3.5f));
        }
    }
}
