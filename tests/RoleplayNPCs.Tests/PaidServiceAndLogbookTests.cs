/*
 * Xunit tests for the paid services picked from a resident's action wheel: company, skald
 * performance, stock improvement, weapon and bait orders. Further tests cover the wardrobe and the
 * charter logbook whose buttons run the admin commands. The AtWork helper sets up a resident with
 * a profession, a work place at (0, z), optional goods, the first boss's key and a 10:00 clock.
 * Choose aims, opens the wheel and presses one slice. Most tests then check the coins or items
 * left in the player's inventory and the strings written to the resident's ZDO.
 */
using UnityEngine;
using Xunit;

namespace RoleplayNPCs.Tests
{
    public class PaidServiceAndLogbookTests
    {
        /// <summary>
        /// Items are counted by their name token, "$item_" plus the lower-cased name, so "Coins" is
        /// counted as "$item_coins".
        /// </summary>
        private static int Count(Session session, string item) => session.World.Player.GetInventory().CountItems("$item_" + item.ToLowerInvariant());

        // Looks at the resident, opens the action wheel (E) and picks a slice by its number.
        private static string Choose(Session session, string name, int slice)
        {
            session.Run("look " + name);
            session.Run("use");
            // Returns only the text of the key press, which holds the resident's reply.
            return session.Run("key " + slice);
        }

        // A resident with a profession whose work place is at (0, z), in a world past the first boss, at 10:00 of the next day;
        // the player, with the goods given, waits beside it out of the way.
        private static void AtWork(Session session, string sex, string name, string profession, int z, string goods = null)
        {
            session.Summon(sex, name);
            session.Run("rpnpc_profession " + profession + " " + name);
            session.Run("goto 0 " + z);
            session.Run("rpnpc_setwork " + name);
            session.Run("goto 3 4");
            // When goods is null, nothing is given.
            if (goods != null) session.Run("give " + goods);
            session.Run("setkey defeated_eikthyr");
            session.Run("tod 10:00");
        }

        [Fact]
        public void CompanyStatesTheFeeAndTakesItAtHerBedWithTheFadeAndLongerRest()
        {
            using Session session = new Session();
            // Her work place is at (0, 10).
            AtWork(session, "female", "Astrid", "harlot", 10);
            session.Run("goto 4 4");
            // The bed lands at about (4, 6) and becomes her assigned bed.
            session.Run("spawn bed");
            session.Run("rpnpc_setnearestbed Astrid");
            session.Run("goto 0 4");
            // The first choice, made with no coins, only states the price.
            Assert.Contains("You don't have enough coins. My price is 25 coins.", Choose(session, "Astrid", 3));
            session.Run("give Coins 30");
            // After this wait the same slice is accepted again.
            session.Run("wait 8");
            Assert.Contains("The price is 25 coins, paid at my bed.", Choose(session, "Astrid", 3));
            session.Run("wait 4");
            session.Run("goto 4 4");
            session.Run("wait 3");
            // Once the player is at the bed, the screen is faded fully to black.
            Assert.Contains("[Overlay] screen tinted 0,0,0 at 100%", session.Run("screen"));
            // The fee is taken only at the bed: 30 coins less the price of 25 leaves 5.
            Assert.Equal(5, Count(session, "Coins"));
            Assert.Contains("You feel rested.", session.Run("wait 5"));
            StatusEffect rested = session.World.Player.GetSEMan().GetStatusEffect("Rested".GetStableHashCode());
            // More than 1000 seconds of Rested remain, longer than the test's waits.
            Assert.True(rested.m_ttl - rested.m_time > 1000f);
            session.Run("wait 3");
            session.Run("goto 0 4");
            // After the service, the same slice reports that her work for the day is over.
            Assert.Contains("I have finished work for today.", Choose(session, "Astrid", 3));
        }

        [Fact]
        public void SkaldTakesFiveCoinsPerformsAtHerPlaceAndInspiresAListenerOncePerDay()
        {
            using Session session = new Session();
            AtWork(session, "male", "Bragi", "skald", 12, "Coins 10");
            // The performance costs five of the ten coins given.
            Assert.Contains("Payment received. The Skald is walking to the performance spot.", Choose(session, "Bragi", 3));
            Assert.Equal(5, Count(session, "Coins"));
            // The payment leaves a receipt in the player's custom data.
            Assert.True(session.World.Player.m_customData.ContainsKey("RPNPC_SkaldPaymentReceipt"));
            session.Run("goto 3 9");
            Assert.Contains("The performance has started.", session.Run("wait 10"));
            Assert.Contains("Inspiration: increased learning for twenty minutes.", session.Run("wait 90"));
            Skills skills = session.World.Player.GetComponent<Skills>();
            // Raising Run by 0.4 must leave at least 0.6 in its accumulator, 1.5 times the raise.
            skills.RaiseSkill(Skills.SkillType.Run, 0.4f);
            Assert.True(skills.GetSkill(Skills.SkillType.Run).m_accumulator >= 0.6f);
            session.Run("wait 5");
            // A second request on the same day is refused.
            Assert.Contains("I've already performed today. Ask me again tomorrow.", Choose(session, "Bragi", 3));
        }

        [Fact]
        public void SkaldRefundsAPerformanceThatARaidStopsBeforeItStarts()
        {
            using Session session = new Session();
            // The work place at z = 40 is far away, so the performance has not started when the
            // event begins.
            AtWork(session, "male", "Bragi", "skald", 40, "Coins 10");
            Choose(session, "Bragi", 3);
            session.Run("wait 2");
            // The five coins are already taken before the raid.
            Assert.Equal(5, Count(session, "Coins"));
            Assert.Contains("The unstarted performance was refunded.", session.Run("event"));
            // Starting the event refunds the five coins, bringing the count back to 10.
            Assert.Equal(10, Count(session, "Coins"));
        }

        [Fact]
        public void ImproveStockTakesAHundredCoinsOncePerDayAndPaysOffAtTheNextRestock()
        {
            using Session session = new Session();
            AtWork(session, "male", "Orm", "trader", 8, "Coins 150");
            // The wait of 15 seconds lets the trader reach his work place before he is asked.
            session.Run("wait 15");
            Assert.Contains("I will see what I can find. Ask me tomorrow, but no promises.", Choose(session, "Orm", 4));
            Assert.Equal(50, Count(session, "Coins"));
            // The order is stored on the trader's ZDO as a string of five fields separated by '|'.
            Assert.Equal(5, session.Resident("Orm").GetString("rpnpc_stock_request_v1").Split('|').Length);
            session.Run("wait 3");
            // A second order on the same day is refused and costs nothing.
            Assert.Contains("I cannot take another order just now.", Choose(session, "Orm", 4));
            Assert.Equal(50, Count(session, "Coins"));
            // Setting the clock to 06:00 and waiting lets the next restock settle the order.
            session.Run("tod 06:00");
            session.Run("wait 30");
            // The order pays off by chance (65-95% for a trader); either way the trader tells the outcome of the restock.
            Assert.Matches("There are finer goods to be had now.|Nothing finer to offer this time.", Choose(session, "Orm", 1));
        }

        [Fact]
        public void OrderWeaponTakesTwentyBarsOfTheMetalChosenInTheSubMenu()
        {
            using Session session = new Session();
            AtWork(session, "male", "Orm", "blacksmith", 8, "Bronze 25");
            session.Run("wait 15");
            Choose(session, "Orm", 4);
            // Slice 4 opens a sub-menu that asks for 20 bars, and key 1 chooses the first metal,
            // bronze.
            Assert.Contains("Choose 20 matching bars.", session.Run("screen"));
            Assert.Contains("I will try those bars at the forge.", session.Run("key 1"));
            // Twenty of the 25 bars are taken, leaving 5.
            Assert.Equal(5, Count(session, "Bronze"));
            // The chosen metal's name is stored as one '|' field of the order.
            Assert.Contains("|Bronze|", session.Resident("Orm").GetString("rpnpc_stock_request_v1"));
        }

        [Fact]
        public void GiveBaitTakesTwentyOfTheBaitChosenInTheSubMenuFromAFishermanWhoseAreaHasAShore()
        {
            using Session session = new Session();
            session.FishermanByThePond();
            session.Run("give FishingBait 25");
            session.Run("tod 10:00");
            // The wait of 60 seconds lets Finn reach his fishing area before the player steps 3 m
            // south of him.
            session.Run("wait 60");
            Vector3 finn = session.Resident("Finn").GetPosition();
            session.Run("goto " + finn.x + " " + (finn.z - 3f));
            // The prompt is searched in both the key's reply and the screen.
            Assert.Contains("Choose 20 bait.", Choose(session, "Finn", 4) + session.Run("screen"));
            Assert.Contains("I will try this bait on my next fishing day", session.Run("key 1"));
            // Twenty of the 25 bait are taken, leaving 5.
            Assert.Equal(5, Count(session, "FishingBait"));
            Assert.Contains("|FishingBait|", session.Resident("Finn").GetString("rpnpc_stock_request_v1"));
        }

        [Fact]
        public void WardrobeOpensBesideTheInventoryAndDressesTheResidentInWhatIsLeftInIt()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("give ArmorLeatherChest");
            session.Run("rpnpc_wardrobe Astrid");
            // A new resident's wardrobe starts with a rags chest.
            Assert.Contains("[NPC wardrobe] ArmorRagsChest x1", session.Run("screen"));
            // The first click moves the rags chest out to the player, and the second moves the
            // leather chest in.
            session.Run("click ArmorRagsChest");
            session.Run("click ArmorLeatherChest");
            // Tab closes the wardrobe and saves what is left in it as her outfit.
            Assert.Contains("NPC wardrobe saved.", session.Run("key Tab"));
            ZDO astrid = session.Resident("Astrid");
            // The leather chest replaces the rags chest in her appearance string, and the rags
            // legs stay.
            Assert.Contains(";ArmorLeatherChest;ArmorRagsLegs;", astrid.GetString("RPNPC_Appearance"));
            // The spawned body shows the new chest through its VisEquipment hash.
            Assert.Equal("ArmorLeatherChest".GetStableHashCode(), ZNetScene.instance.FindInstance(astrid.m_uid).GetComponent<VisEquipment>().m_chestItem);
            Assert.Equal(1, Count(session, "ArmorRagsChest"));
            session.Run("goto 8 8");
            // From (8, 8) the player is too far away and the wardrobe is refused.
            Assert.Contains("Move closer to the NPC to open its wardrobe.", session.Run("rpnpc_wardrobe Astrid"));
        }

        [Fact]
        public void CharterOpensTheLogbookWhoseButtonsRunTheCommandsAndShowTheirResult()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("give RP_SummoningScroll");
            session.Run("goto 5 5");
            // Key 1 uses the summoning scroll, the first item given, which opens the logbook.
            session.Run("key 1");
            Assert.Contains("THE SETTLEMENT CHRONICLE", session.Run("screen"));
            session.Run("click Astrid");
            session.Run("click Places"); // the logbook keeps its last page
            session.Run("click Set center here");
            // The center is set to the player's position, 5,0,5.
            Assert.Contains("Set 'Astrid' home to 5.0,0.0,5.0.", session.Run("screen"));
            session.Run("click Schedule");
            session.Run("click Edit");
            // Field 1 takes the new work start time; the other hours shown are unchanged.
            session.Run("type 1 07:00");
            session.Run("click Save hours");
            Assert.Contains("Astrid: work 07:00-19:00; sleep 22:00-06:00.", session.Run("screen"));
            session.Run("click Resident");
            session.Run("click Edit profession");
            session.Run("click Trader");
            session.Run("click Save profession");
            Assert.Contains("Set 'Astrid' profession to Trader.", session.Run("screen"));
            session.Run("click Relations");
            session.Run("click Ragnar (character)");
            session.Run("click Friend");
            session.Run("click Save relationship");
            Assert.Contains("Relationship saved: Astrid / Ragnar", session.Run("screen"));
            session.Run("click Tools");
            session.Run("click Send home");
            Assert.Contains("'Astrid' is returning home at walk speed.", session.Run("screen"));
            // The ';' in the name is rejected as a command separator.
            session.Run("type 0 Ev;il");
            session.Run("click Create resident");
            Assert.Contains("Enter a name without control characters or command separators.", session.Run("screen"));
            session.Run("type 0 Sigrid");
            Assert.Contains("Calling 'Sigrid' through the veil.", session.Run("click Create resident"));
            session.Run("wait 6");
            // About six seconds after the summons the logbook has closed and the new resident
            // exists next to Astrid.
            Assert.DoesNotContain("THE SETTLEMENT CHRONICLE", session.Run("screen"));
            Assert.Equal(2, session.Residents().Count);
        }
    }
}
