/*
 * Xunit tests that check how the game's own behaviour changes around residents. Each test opens a
 * disposable Session, summons residents or gives items, then drives it with text commands and
 * asserts on the text that each command returns. The tests cover damage under the invulnerability
 * setting, which characters count as enemies, a skald's inspiration scaling skill gains, the open
 * logbook holding back gameplay input, and logbook actions whose reply also reaches a second
 * console.
 */
using System.IO;
using Xunit;

namespace RoleplayNPCs.Tests
{
    public class HostPatchTests
    {
        [Fact]
        public void DamageLeavesAResidentWhileInvulnerableAndHurtsItOtherwise()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // Looking at Astrid makes her the target of the following damage command.
            session.Run("look Astrid");
            // The five points of damage are absorbed while the config file still has Invulnerable
            // = true, so her health stays at 100.0.
            Assert.Contains("Hit Astrid: health 100.0 -> 100.0", session.Run("damage 5"));
            // Only the config text on disk is changed here, so the setting takes effect only after
            // the reload on the next line.
            File.WriteAllText(session.ConfigFile, File.ReadAllText(session.ConfigFile).Replace("Invulnerable = true", "Invulnerable = false"));
            // Without this reload the second hit would still show 100.0 -> 100.0 and the assertion
            // below would fail.
            session.Run("rpnpc_reload");
            Assert.Contains("Hit Astrid: health 100.0 -> 95.0", session.Run("damage 5"));
        }

        [Fact]
        public void NoCharacterIsAnEnemyOfAResident()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("spawn Greydwarf");
            // With one name the enemy command compares that character with the player; the spawned
            // Greydwarf is the control case that is hostile.
            Assert.Contains("Greydwarf and you are enemies.", session.Run("enemy Greydwarf"));
            // Given two names, the Greydwarf is compared with the resident instead of the player.
            Assert.Contains("Greydwarf and Astrid are not enemies.", session.Run("enemy Greydwarf Astrid"));
            Assert.Contains("Astrid and you are not enemies.", session.Run("enemy Astrid"));
        }

        [Fact]
        public void InspirationFromASkaldPerformanceScalesSkillGains()
        {
            using Session session = new Session();
            session.Summon("male", "Skaldi");
            // The skald's work place is set at (0, 5), and the player then returns to the origin
            // with five coins.
            session.Run("rpnpc_profession skald Skaldi");
            session.Run("goto 0 5");
            session.Run("rpnpc_setwork Skaldi");
            session.Run("goto 0 0");
            session.Run("give Coins 5");
            // This is the baseline taken before inspiration: a raise of 10 on Run reaches level 3
            // with progress 3.00.
            Assert.Contains("Run: level 3, progress 3.00", session.Run("skill Run 10"));
            session.Run("look Skaldi");
            session.Run("use");
            // Key 3 picks the third wheel slice, which is the slice the other tests use for the
            // skald's paid performance.
            session.Run("key 3");
            // The wait of 100 seconds lets the skald reach his spot and perform until the
            // inspiration message appears.
            Assert.Contains("Inspiration: increased learning for twenty minutes.", session.Run("wait 100"));
            // After inspiration the same raise of 10, this time on Jump, is expected to reach
            // level 4, one above the baseline on Run.
            Assert.Contains("Jump: level 4,", session.Run("skill Jump 10"));
        }

        [Fact]
        public void TheOpenLogbookHoldsGameplayInputUntilItIsClosedAndReleased()
        {
            using Session session = new Session();
            session.Run("give RP_SummoningScroll");
            session.Run("give Club");
            // Key 1 uses the first item given, the summoning scroll, which opens the logbook.
            session.Run("key 1");
            // While the logbook is open, W stays up for the player and the controller, and the
            // cursor is free.
            Assert.Contains("key W up, player takes input False, controller takes input False, game menu open False, cursor free", session.Run("input W"));
            session.Run("input 2");
            // Key 2 would equip the club, but the open logbook swallows the key.
            Assert.DoesNotContain("(equipped)", session.Run("inventory"));
            // Escape closes the logbook without opening the game menu.
            Assert.Contains("game menu open False", session.Run("input Escape"));
            // Input is released only after this wait; once released, W reaches the player again
            // and key 2 equips the club.
            session.Run("wait 1");
            Assert.Contains("key W down, player takes input True, controller takes input True, game menu open False, cursor locked", session.Run("input W"));
            session.Run("input 2");
            Assert.Contains("(equipped)", session.Run("inventory"));
        }

        [Fact]
        public void ALogbookActionRunsOnTheServerWithTheAdminsPoseAndRepliesInThePaneAndTheConsole()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            session.Run("give RP_SummoningScroll");
            session.Run("goto 3 3");
            session.Run("key 1");
            // Clicking the resident selects her for the page that follows.
            session.Run("click Astrid");
            session.Run("click Places"); // the logbook keeps its last page
            // The click goes through session.Console, and the reply names the player's position at
            // 3,0,3 as the new home.
            Assert.Contains("Set 'Astrid' home to 3.0,0.0,3.0.", session.Console.Run("click Set center here"));
            // The same reply also shows as a label in the logbook pane.
            Assert.Contains("[GUI] [Label] Set 'Astrid' home to 3.0,0.0,3.0.", session.Console.Run("screen"));
        }
    }
}
