/*
 * Checks what starting a session sets up: a config file written with its defaults, Harmony patches
 * owned by the plugin on four game methods, 55 rpnpc_ console commands, a load line in the log, a
 * craftable charter item and a status effect. The other tests summon, describe and reload through
 * console lines, then read the results from the console output, the loaded objects and the config
 * file. Patched resolves a method by name, with argument types when there are overloads, and asks
 * Harmony whether the plugin's GUID is among the owners of its patches.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimStandIn;
using Xunit;

namespace RoleplayNPCs.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginAwakeBindsConfigPatchesHostRegistersCommandsAndContent()
        {
            using Session session = new Session();
            string config = File.ReadAllText(session.ConfigFile);
            Assert.Contains("[Movement]", config);
            Assert.Contains("WalkSpeed = 1.6", config);
            Assert.Contains("HarlotFee = 25", config);
            Assert.Contains("CommandTargetRange = 12", config);
            Assert.Contains("DebugLogging = false", config);

            Assert.True(Patched(typeof(Character), "Damage"));
            // IsEnemy is looked up with its two Character parameters so the patched overload is
            // found.
            Assert.True(Patched(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character)));
            Assert.True(Patched(typeof(ZNetScene), "Awake"));
            Assert.True(Patched(typeof(ZDOMan), "ReleaseNearbyZDOS"));
            // Only names with the rpnpc_ prefix are counted, which leaves the game's own commands
            // out.
            Assert.Equal(55, Terminal.commands.Keys.Count(name => name.StartsWith("rpnpc_")));
            Assert.Contains(HostLog.Lines, line => line.Contains("RoleplayNPCs 0.9.35 loaded ("));

            Recipe charter = ObjectDB.instance.m_recipes.Single(recipe => recipe.m_item.name == "RP_SummoningScroll");
            // Compares both the names and the amounts of the ingredients, in recipe order.
            Assert.Equal(new[] { "LeatherScraps x2", "Coal x1" }, charter.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
            Assert.Equal("Settlement Charter", Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("RP_SummoningScroll").GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            Assert.Equal(1200f, ObjectDB.instance.m_StatusEffects.Single(effect => effect.name == "RPNPC_Inspiration").m_ttl);
        }

        [Fact]
        public void ConsoleLinesSummonListAndDescribeAResident()
        {
            using Session session = new Session();
            Assert.Contains("Usage: rpnpc_spawn <male|female> <name>", session.Run("rpnpc_spawn"));
            Assert.Contains("Calling 'Astrid' through the veil.", session.Run("rpnpc_spawn female Astrid"));
            // The arrival finishes during the wait, so the spawn confirmation appears only then.
            Assert.Contains("Spawned randomized female resident 'Astrid' with home radius 10.0m.", session.Run("wait 5"));
            string list = session.Run("rpnpc_list");
            Assert.Contains("Loaded RoleplayNPCs: 1", list);
            Assert.True(Vector3.Distance(session.Resident("Astrid").GetPosition(), session.World.Player.transform.position) < 3f, list);
            Assert.Contains("Astrid: state=", session.Run("rpnpc_state Astrid"));
        }

        [Fact]
        public void ReloadRereadsTheConfigAndLogWritesIt()
        {
            using Session session = new Session();
            session.Summon("female", "Astrid");
            // Edits the file behind the plugin's back; the reload must then reach a resident who
            // is already loaded.
            File.WriteAllText(session.ConfigFile, File.ReadAllText(session.ConfigFile).Replace("WalkSpeed = 1.6", "WalkSpeed = 9"));
            Assert.Contains("Reloaded RoleplayNPCs configuration", session.Run("rpnpc_reload"));
            // The loaded resident's walk speed changes without a new summon, and the value read
            // back is 4.
            Assert.Equal(4f, Object.FindObjectsByType<RoleplayNpcAI>(FindObjectsSortMode.None).Single().GetComponent<Humanoid>().m_walkSpeed);

            Assert.Contains("RoleplayNPCs detailed logging: ON", session.Run("rpnpc_log on"));
            // The switch is written to the config file, so it does not last only for this session.
            Assert.Contains("DebugLogging = true", File.ReadAllText(session.ConfigFile));
            Assert.Contains("Usage: rpnpc_log [on|off]", session.Run("rpnpc_log maybe"));
        }

        private static bool Patched(System.Type type, string method, params System.Type[] arguments)
        {
            // Without argument types the lookup is by name alone, which picks the method for names
            // that have a single overload.
            var original = arguments.Length == 0 ? AccessTools.Method(type, method) : AccessTools.Method(type, method, arguments);
            // GetPatchInfo returns null for a method with no patches, and ?. with == true turns
            // that into false.
            return Harmony.GetPatchInfo(original)?.Owners.Contains(RoleplayNPCPlugin.PluginGuid) == true;
        }
    }
}
