// The start: does the host's part of a Valheim session on the stand-in (stubs/) - starts the world as a listen server with
// a local player, loads the RoleplayNPCs plug-in as BepInEx does, then reads typed lines from standard input.
// Usage: dotnet run --project example [-- <run folder>]   (the run folder holds BepInEx/config and the world saves)
using System.IO;
using System.Linq;
using HarmonyLib;
using RoleplayNPCs;
using ValheimStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "run");
        HostWorld world = HostWorld.Start(folder, typeof(RoleplayNPCPlugin).Assembly);
        HostConsole console = new HostConsole(world);
        foreach (string line in HostLog.Lines) System.Console.WriteLine(line);
        System.Console.WriteLine("Type 'help' for the host commands; other lines go to the game console.");
        string input;
        while ((input = System.Console.In.ReadLine()) != null)
        {
            if (input.Trim().Length == 0) continue;
            System.Console.WriteLine("> " + input);
            if (input.Trim() == "quit") break;
            foreach (string line in console.Run(input)) System.Console.WriteLine(line);
        }
        console.Dispose();
        world.Dispose();
        System.Console.WriteLine("Game closed: the plug-in was destroyed; methods still patched by Harmony: " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(RoleplayNPCPlugin.PluginGuid)));
        return 0;
    }
}
