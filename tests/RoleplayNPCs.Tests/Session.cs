using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoleplayNPCs;
using ValheimStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoleplayNPCs.Tests
{
    // One game session on the stand-in, started as the example starts it, in a folder of its own.
    internal sealed class Session : IDisposable
    {
        internal readonly HostWorld World;
        internal readonly HostConsole Console;

        /// <summary>
        /// The world sits on static instances such as ZDOMan.instance and Terminal.commands, so two
        /// sessions must never overlap; parallel test runs are off for that reason.
        /// </summary>
        internal Session()
        {
            // A new folder per session keeps config, saves and archives from leaking between
            // tests.
            string folder = Path.Combine(Path.GetTempPath(), "rpnpc-tests", Guid.NewGuid().ToString("N"));
            World = HostWorld.Start(folder, typeof(RoleplayNPCPlugin).Assembly);
            Console = new HostConsole(World);
        }

        /// <summary>
        /// Output lines are joined with "\n", which the tests' [^\n] patterns rely on.
        /// </summary>
        internal string Run(string line) => string.Join("\n", Console.Run(line));

        internal string ConfigFolder => Path.Combine(World.Folder, "BepInEx", "config");

        internal string ConfigFile => Path.Combine(ConfigFolder, "com.roleplaynpcs.valheim.cfg");

        // Calls a resident through the veil and lets the arrival finish.
        internal string Summon(string sex, string name) => Run("rpnpc_spawn " + sex + " " + name) + "\n" + Run("wait 5");

        // Finn, a fisherman whose home lies beside the pond and whose 12 m work area takes in its shore.
        internal void FishermanByThePond()
        {
            Summon("male", "Finn");
            Run("rpnpc_profession fisherman Finn");
            Run("goto 33 45");
            Run("rpnpc_sethome Finn");
            Run("goto 35 50");
            Run("rpnpc_setwork Finn");
            Run("rpnpc_setradius_work 12 Finn");
        }

        // The server records of the residents, loaded or not.
        internal List<ZDO> Residents() => ZDOMan.instance.All.Where(zdo => zdo.GetPrefab() == "RP_HumanNPC".GetStableHashCode()).ToList();

        /// <summary>
        /// Single throws when no resident or more than one has the name.
        /// </summary>
        internal ZDO Resident(string name) => Residents().Single(zdo => zdo.GetString("RPNPC_Name") == name);

        public void Dispose()
        {
            Console.Dispose();
            World.Dispose();
            // The folder is deleted last, after the world that writes to it has closed.
            Directory.Delete(World.Folder, true);
        }
    }
}
