/*
 * Xunit tests for what a player does through a resident's action wheel: opening and closing the
 * wheel, talking, asking about mood, buying from a shop, gambling with a patron, asking a patron
 * to change seats, and being kept out of an occupied bed. The AtWork helper places a resident with
 * a profession at its work area, runs extra setup lines and lets game time pass from 10:00.
 * OpenShop and SeatedPatron build on AtWork for the merchant and patron tests. Results are read
 * from reply text, from the player's inventory and from the rpnpc_work and rpnpc_state output.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace RoleplayNPCs.Tests
{
    public class PlayerServiceTests
    {
        private static int Coins(Session session) => session.World.Player.GetInventory().CountItems("$item_coins");

        /// <summary>
        /// The stock count is parsed from the rpnpc_work line, and int.Parse throws if no
        /// stockUnits value is present.
        /// </summary>
        private static int StockUnits(Session session, string name) =>
            int.Parse(Regex.Match(session.Run("rpnpc_work " + name), @"stockUnits=(\d+)").Groups[1].Value);

        // Looks at the resident, opens its action wheel with E and presses the key of one slice.
        private static string Choose(Session session, string name, string key)
        {
            session.Run("look " + name);
            session.Run("use");
            return session.Run("key " + key);
        }

        private static void Run(Session session, params string[] lines)
        {
            foreach (string line in lines) session.Run(line);
        }

        // A resident with a profession and its work area at (0, 6), the player at (0, 9), the setup lines, then game time from 10:00.
        private static void AtWork(Session session, string sex, string name, string profession, int seconds, params string[] setup)
        {
            session.Summon(sex, name);
            Run(session, "rpnpc_profession " + profession + " " + name, "goto 0 6", "rpnpc_setwork " + name, "goto 0 9");
            Run(session, setup);
            // The clock is set only after the setup lines, so the waiting time counts from 10:00.
            Run(session, "tod 10:00", "wait " + seconds);
        }

        // A merchant at its counter whose store the player opened from the wheel; returns what the screen shows.
        private static string OpenShop(Session session, string profession, params string[] setup)
        {
            AtWork(session, "female", "Astrid", profession, 20, setup);
            // Key 3 picks the Trade slice, which opens the store.
            Choose(session, "Astrid", "3");
            session.Run("wait 0.5"); // a closed wheel holds the input for a moment
            return session.Run("screen");
        }

        // A patron seated on the one chair in its work area.
        private static void SeatedPatron(Session session) => AtWork(session, "male", "Bjorn", "patron", 20, "goto 3 10", "spawn piece_chair", "goto 0 9");

        [Fact]
        public void UsingAResidentOpensTheActionWheelThatEscapeOrWalkingAwayCloses()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("rpnpc_profession trader Astrid");
            Assert.Contains("Astrid / [E] Actions", session.Run("look Astrid"));
            session.Run("use");
            string wheel = session.Run("screen");
            // Only slices 1, 2, 3 and 5 are checked for a trader.
            foreach (string slice in new[] { "1  Talk", "2  How are you feeling?", "3  Trade", "5  Wardrobe" }) Assert.Contains(slice, wheel);
            session.Run("key Escape");
            Assert.DoesNotContain("1  Talk", session.Run("screen"));
            session.Run("wait 0.5"); // a closed wheel holds the input for a moment
            session.Run("use");
            Assert.Contains("1  Talk", session.Run("screen"));
            // Moving 5 m away closes the wheel without any key.
            session.Run("goto 0 -5");
            Assert.DoesNotContain("1  Talk", session.Run("screen"));
        }

        [Fact]
        public void TalkIsAnsweredAndASecondTalkWithinTwoSecondsMustWait()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            Assert.Matches(@"\[Speech\] Astrid: \w", Choose(session, "Astrid", "1"));
            session.Run("wait 0.5");
            // The second talk comes 0.5 s after the first, inside the two second pause, so it is
            // refused.
            Assert.Contains("Please wait a moment.", Choose(session, "Astrid", "1"));
        }

        [Fact]
        public void TheMoodQuestionIsAnsweredFromThePoolOfTheResidentsConcern()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            string reply = Choose(session, "Astrid", "2");
            string debug = session.Run("rpnpc_dialogue_debug Astrid");
            // The concern is read from the mood line of the debug output, and that same concern
            // must name the pool the reply was drawn from.
            string concern = Regex.Match(debug, @"Current mood: [^\n]*concern=(\w+)").Groups[1].Value;
            Assert.Contains("pool=emotion.mood." + concern + ".", debug);
            // The last spoken line in the debug output must be the reply the wheel returned.
            Assert.Contains("[Speech] Astrid: " + Regex.Match(debug, @"Last spoken [^\]]*\]: ([^\n]*)").Groups[1].Value, reply);
        }

        [Fact]
        public void BuyingFromATraderTakesItsPriceAndStockAndSellingIsRefused()
        {
            using Session session = new Session();
            // The selected row gives the item's name, its count and its price in coins.
            Match selected = Regex.Match(OpenShop(session, "trader"), @"\[Button\] > (\w+) x(\d+) - (\d+) coins");
            int price = int.Parse(selected.Groups[3].Value), units = StockUnits(session, "Astrid");
            // The player gets exactly the price, so a completed purchase leaves 0 coins.
            session.Run("give Coins " + price);
            Assert.Contains("Purchase completed.", session.Run("click Buy"));
            Assert.Equal(0, Coins(session));
            Assert.Contains(session.World.Player.GetInventory().GetAllItems(), item => item.m_dropPrefab.name == selected.Groups[1].Value);
            // Each purchase takes one unit of the trader's stock.
            Assert.Equal(units - 1, StockUnits(session, "Astrid"));
            Assert.Contains("You do not have enough coins.", session.Run("click Buy"));
            Assert.Contains("This trader is not buying items.", session.Run("click Sell"));
            Assert.DoesNotContain("Store:", session.Run("key Escape") + session.Run("screen"));
            // Right after the store closes, use opens the wheel again without the half second wait
            // that a closed wheel needs.
            Assert.Contains("1  Talk", session.Run("use") + session.Run("screen")); // neither the store nor a game menu holds the wheel back
        }

        [Fact]
        public void ASpousesPurchaseAtTheTavernIsAGift()
        {
            using Session session = new Session();
            // With the spouse relation set, the selected tavern row is priced at 0 coins.
            Assert.Matches(@"\[Button\] > \w+ x1 - 0 coins", OpenShop(session, "tavernkeeper", "rpnpc_relation spouse p:1001 fixed Astrid"));
            Assert.Contains("A gift from your spouse.", session.Run("click Buy"));
            // The gift is the only item the player holds.
            Assert.Single(session.World.Player.GetInventory().GetAllItems());
        }

        [Fact]
        public void GamblingWithAPatronMovesTheAnnouncedCoins()
        {
            using Session session = new Session();
            SeatedPatron(session);
            Assert.Contains("You will need a coin to play.", Choose(session, "Bjorn", "3"));
            // After the refused first try, this wait lets the slice be used again.
            session.Run("wait 2");
            session.Run("give Coins 20");
            Match result = Regex.Match(Choose(session, "Bjorn", "3"), @"You (won|lost) (\d+) coins\.");
            int amount = int.Parse(result.Groups[2].Value);
            // The coin count must move by the announced amount: 20 plus it for a win, 20 less it
            // for a loss.
            Assert.Equal(result.Groups[1].Value == "won" ? 20 + amount : 20 - amount, Coins(session));
        }

        [Fact]
        public void APatronChangesToAnotherFreeChairOnlyWhenThereIsOne()
        {
            using Session session = new Session();
            SeatedPatron(session);
            // With only one chair in the area, the patron stays where he is.
            Assert.Contains("No good spot free just now. I will stay here.", Choose(session, "Bjorn", "4"));
            Vector3 first = session.Resident("Bjorn").GetPosition();
            // The second chair lands at about (-3, 12), 6 m from the first.
            Run(session, "goto -3 10", "spawn piece_chair", "goto 0 9", "wait 3");
            Assert.Contains("I will see if another seat is free.", Choose(session, "Bjorn", "4"));
            session.Run("wait 10");
            // After 10 seconds he has moved more than 2 m and is seated again.
            Assert.True(Vector3.Distance(first, session.Resident("Bjorn").GetPosition()) > 2f);
            Assert.Contains("state=Sitting", session.Run("rpnpc_state Bjorn"));
        }

        [Fact]
        public void APlayerCannotLieInTheBedWhereAResidentSleeps()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // The bed lands at about (4, 2); at 22:30 she is within her 22:00-06:00 sleeping hours
            // and has 10 seconds to lie down.
            Run(session, "goto 4 0", "spawn bed", "rpnpc_setnearestbed Astrid", "goto 0 -6", "rpnpc_sethours_sleep 22:00 06:00 Astrid", "tod 22:30", "wait 10");
            Assert.Contains("This bed is occupied by a resident.", session.Run("use bed"));
            // The refusal leaves the player unattached.
            Assert.False(session.World.Player.IsAttached());
        }
    }
}
