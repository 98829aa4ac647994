using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RoleplayNPCs.Tests
{
    // Residents at work while game time passes: duty, stock, work activities, chores, fishing, guests and meals.
    public class WorkTests
    {
        private static readonly string[] FirstTierTraderGoods = { "Wood", "Resin", "Stone", "Flint", "LeatherScraps" };

        private static Vector3 Position(Session session, string name) => session.Resident(name).GetPosition();

        private static float FlatDistance(Vector3 a, float x, float z) => new Vector2(a.x - x, a.z - z).magnitude;

        private static string Stock(Session session, string name) => session.Resident(name).GetString("RPNPC_TraderStock");

        private static List<string> Goods(string stock) => stock.Split(';').Skip(1).Select(part => part.Split('=')[0]).ToList();

        // Places a piece standing at a spot of its own: the player walks there and faces north.
        private static void Place(Session session, string prefab, float x, float z)
        {
            session.Run("goto " + x + " " + (z - 2f));
            Assert.Contains("Spawned " + prefab, session.Run("spawn " + prefab));
        }

        // A resident with a profession whose work area is centred where the player stands.
        private static void Employ(Session session, string sex, string name, string profession, float x, float z, float radius)
        {
            session.Summon(sex, name);
            session.Run("rpnpc_profession " + profession + " " + name);
            session.Run("goto " + x + " " + z);
            session.Run("rpnpc_setwork " + name);
            session.Run("rpnpc_setradius_work " + radius + " " + name);
        }

        [Fact]
        public void MerchantGoesOnDutyInItsWorkAreaByDayAndHomeToBedAfter()
        {
            using Session session = new Session();
            Employ(session, "male", "Bjorn", "trader", 80f, 0f, 10f);
            Place(session, "bed", 0f, -1f);
            session.Run("rpnpc_setnearestbed Bjorn");
            session.Run("goto 0 6");
            session.Run("tod 7:00");
            session.Run("wait 60");
            Assert.Contains("onDuty=True", session.Run("rpnpc_work Bjorn"));
            Assert.True(FlatDistance(Position(session, "Bjorn"), 80f, 0f) < 2f);
            session.Run("tod 20:00");
            session.Run("wait 60");
            Assert.Contains("onDuty=False", session.Run("rpnpc_work Bjorn"));
            Assert.True(FlatDistance(Position(session, "Bjorn"), 0f, -1f) < 1f);
        }

        [Fact]
        public void TraderStockIsRenewedOncePerDayAndABossKeyOpensHigherTiers()
        {
            using Session session = new Session();
            Employ(session, "male", "Bjorn", "trader", 10f, 0f, 10f);
            session.Run("wait 3");
            string first = Stock(session, "Bjorn");
            session.Run("wait 10");
            Assert.Equal(first, Stock(session, "Bjorn"));
            bool higher = false;
            for (int day = 0; day < 6; day++)
            {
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
    }
}
