/*
 * Checks a resident's life from summoning to removal: the console lines that summon, list, remove,
 * rescue and restore residents, and the server records (ZDOs) they leave behind. Each test opens
 * its own Session, drives it with console lines and game-time waits, then reads the resident's
 * fields by key from ZDOMan. The resident and its wardrobe record point at each other, so both
 * links are checked, and both records must vanish on removal. The last test saves and loads worlds
 * and edits the config file to show that restoring from the archive follows
 * AutoRestoreMissingResidents.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RoleplayNPCs.Tests
{
    public class ResidentLifecycleTests
    {
        /// <summary>
        /// Records store their prefab as a hashed int, so wardrobes are found by comparing
        /// GetPrefab() with this stable hash.
        /// </summary>
        private static readonly int WardrobePrefab = "RP_NPCWardrobe".GetStableHashCode();

        /// <summary>
        /// Follows the resident's RPNPC_WardrobeZDO link to the wardrobe's record; the removal test
        /// shows GetZDO returning null once a record is deleted.
        /// </summary>
        private static ZDO Wardrobe(ZDO resident) => ZDOMan.instance.GetZDO(resident.GetZDOID("RPNPC_WardrobeZDO"));

        [Fact]
        public void SummonWritesTheResidentRecordAndLinksItsWardrobe()
        {
            using Session session = new Session();
            // Two trailing spaces leave only blanks where the name goes, and that counts as no
            // name.
            Assert.Contains("A resident name is required", session.Run("rpnpc_spawn female  "));
            session.Run("rpnpc_spawn female Astrid");
            // Gives the arrival a little longer than the 5 s that Session.Summon allows before the
            // record is read.
            session.Run("wait 6");
            ZDO astrid = session.Resident("Astrid");
            // The unique id is 32 characters long; the listing test matches the same id as \w{32}.
            Assert.Equal(32, astrid.GetString("RPNPC_UniqueId").Length);
            Assert.StartsWith("1;1;", astrid.GetString("RPNPC_Appearance"));
            Assert.Equal(10f, astrid.GetFloat("RPNPC_HomeRadius"));
            Assert.Equal(1, astrid.GetInt("RPNPC_AutonomousEnabled"));
            Assert.True(astrid.Persistent);
            ZDO wardrobe = Wardrobe(astrid);
            Assert.Equal(WardrobePrefab, wardrobe.GetPrefab());
            // The wardrobe links back to the resident's own ZDOID, so each record can be reached
            // from the other.
            Assert.Equal(astrid.m_uid, wardrobe.GetZDOID("RPNPC_WardrobeNpcZDO"));

            // Four further calls, A2 to A5, are accepted right after one another, but a fifth call
            // while they are still arriving is refused.
            for (int i = 2; i <= 5; i++) Assert.Contains("Calling 'A" + i + "'", session.Run("rpnpc_spawn female A" + i));
            Assert.Contains("The veil is busy.", session.Run("rpnpc_spawn female A6"));
            session.Run("wait 3"); // let the four calls end before the session does: the mod counts them in a static
        }

        [Fact]
        public void ListShowsLoadedResidentsAndServerRecordsOfUnloadedOnes()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // Astrid stands 2 m in front of the player at the origin, hence pos=0.0,0.0,2.0, and
            // her default home radius is 10 m.
            Assert.Matches(@"Astrid id=\w{32} target=id:\w{8} pos=0\.0,0\.0,2\.0 homeRadius=10\.0", session.Run("rpnpc_list"));
            // Going 1000 m away unloads her, so the list falls back to the server records it can
            // still find.
            session.Run("goto 1000 0");
            string list = session.Run("rpnpc_list");
            Assert.Contains("Loaded RoleplayNPCs: 0", list);
            Assert.Contains("[server record; not loaded] Astrid", list);
        }

        [Fact]
        public void RemoveDepartsALoadedResidentAndDeletesUnloadedRecords()
        {
            using Session session = new Session();
            // Without a name the command needs a resident looked at within 12 m, the
            // CommandTargetRange default.
            Assert.Contains("Look directly at a RoleplayNPC within 12m.", session.Run("rpnpc_remove"));
            session.Summon("female", "Astrid");
            session.Summon("male", "Bjorn");
            ZDO bjorn = session.Resident("Bjorn");
            string bjornId = bjorn.GetString("RPNPC_UniqueId");
            // The wardrobe id is read before removal, because Wardrobe() can no longer follow the
            // link once Bjorn's record is gone.
            ZDOID wardrobe = Wardrobe(bjorn).m_uid;
            Assert.Contains("'Bjorn' is departing through the veil.", session.Run("rpnpc_remove Bjorn"));
            // Departure takes game time: the final message only arrives during the wait.
            Assert.Contains("'Bjorn' departed through the veil and was permanently removed.", session.Run("wait 3"));
            Assert.Null(ZDOMan.instance.GetZDO(bjorn.m_uid));
            Assert.Null(ZDOMan.instance.GetZDO(wardrobe));
            session.Run("save");
            // After saving, the world's archive must hold no trace of the removed id, so there is
            // nothing of Bjorn left to restore.
            Assert.DoesNotContain(bjornId, File.ReadAllText(Path.Combine(session.ConfigFolder, "RoleplayNPCs", "archives", "424242.json")));

            string astridId = session.Resident("Astrid").GetString("RPNPC_UniqueId");
            session.Run("goto 1000 0");
            // Bjorn's record is already deleted, so removing him by id finds nothing.
            Assert.Contains("No server resident record with id:" + bjornId, session.Run("rpnpc_remove id:" + bjornId));
            // Astrid is unloaded at this distance, so her record and wardrobe are deleted
            // directly, without a departure.
            Assert.Contains("Removed unloaded server resident 'Astrid'", session.Run("rpnpc_remove id:" + astridId));
            Assert.Empty(session.Residents());
            Assert.DoesNotContain(ZDOMan.instance.All, zdo => zdo.GetPrefab() == WardrobePrefab);
        }

        [Fact]
        public void RescueBringsAResidentBesideTheAdminOnlyFromWithin30Metres()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // Autonomy is switched off first so the test can show that rescue switches it back on.
            session.Run("rpnpc_autonomy off Astrid");
            session.Run("goto 20 0");
            Assert.Contains("Moved 'Astrid' to safe floor", session.Run("rpnpc_rescue Astrid"));
            Assert.True(Vector3.Distance(session.Resident("Astrid").GetPosition(), session.World.Player.transform.position) < 3f);
            Assert.Equal(1, session.Resident("Astrid").GetInt("RPNPC_AutonomousEnabled"));
            // At 60 m the admin is beyond the 30 m rescue range.
            session.Run("goto 60 0");
            Assert.Contains("Stand within 30m of the resident.", session.Run("rpnpc_rescue Astrid"));
        }

        [Fact]
        public void ArchiveRestoresAResidentMissingFromAnEarlierSaveOnlyWhenAutoRestoreIsOn()
        {
            using Session session = new Session();
            // This named save is taken before any resident exists.
            session.Run("save early");
            session.Run("rpnpc_spawn female Astrid");
            session.Run("wait 6");
            session.Run("save");
            // Loading the earlier save finds Astrid in the archive but not in that world, and
            // brings her back together with her wardrobe.
            Assert.Contains("restored 1 missing resident(s)", session.Run("load early"));
            Assert.Equal("Astrid", session.Residents().Single().GetString("RPNPC_Name"));
            Assert.NotNull(Wardrobe(session.Resident("Astrid")));

            // Auto-restore is switched off by editing the file and rereading it with rpnpc_reload,
            // so the same load now restores nobody.
            File.WriteAllText(session.ConfigFile, File.ReadAllText(session.ConfigFile).Replace("AutoRestoreMissingResidents = true", "AutoRestoreMissingResidents = false"));
            session.Run("rpnpc_reload");
            Assert.Contains("restored 0 missing resident(s)", session.Run("load early"));
            Assert.Empty(session.Residents());
        }
    }
}
