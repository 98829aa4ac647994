using System;
using System.Collections.Generic;
using System.IO;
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

        internal Session()
        {
            string folder = Path.Combine(Path.GetTempPath(), "rpnpc-tests", Guid.NewGuid().ToString("N"));
            World = HostWorld.Start(folder, typeof(RoleplayNPCPlugin).Assembly);
            Console = new HostConsole(World);
        }

        internal string Run(string line) => string.Join("\n", Console.Run(line));

        public void Dispose()
        {
            Console.Dispose();
            World.Dispose();
            Directory.Delete(World.Folder, true);
        }
    }
}
