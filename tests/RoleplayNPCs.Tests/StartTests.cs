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
        public void PluginAwakeBindsConfigPatchesHostAndRegistersCommands()
        {
            using Session session = new Session();
            string config = File.ReadAllText(Path.Combine(session.World.Folder, "BepInEx", "config", "com.roleplaynpcs.valheim.cfg"));
            Assert.Contains("[Movement]", config);
            Assert.Contains("WalkSpeed = 1.6", config);
            Assert.Contains("HarlotFee = 25", config);
            Assert.Contains("CommandTargetRange = 12", config);
            Assert.Contains("DebugLogging = false", config);

            Assert.True(Patched(typeof(Character), "Damage"));
            Assert.True(Patched(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character)));
            Assert.True(Patched(typeof(ZNetScene), "Awake"));
            Assert.True(Patched(typeof(ZDOMan), "ReleaseNearbyZDOS"));
            Assert.Equal(55, Terminal.commands.Keys.Count(name => name.StartsWith("rpnpc_")));
            Assert.Contains(HostLog.Lines, line => line.Contains("RoleplayNPCs 0.9.35 loaded ("));
        }

        private static bool Patched(System.Type type, string method, params System.Type[] arguments)
        {
            var original = arguments.Length == 0 ? AccessTools.Method(type, method) : AccessTools.Method(type, method, arguments);
            return Harmony.GetPatchInfo(original)?.Owners.Contains(RoleplayNPCPlugin.PluginGuid) == true;
        }
    }
}
