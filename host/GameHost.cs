// The start: plays BepInEx's part over the stand-ins. It lays out a game folder, runs the preloader and the
// chain-loader (which starts the plug-in's Awake), steps a few frames and quits, printing the log.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BepInEx.Preloader;
using UnityEngine;

namespace PatchAndTweakPack.Host;

public static class GameHost
{
    /// <summary>The built game folder template: Managed stand-ins, BepInEx core, patchers and plug-ins.</summary>
    public static string Layout { get; } = typeof(GameHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Layout").Value;

    public static string Managed(string game) => Path.Combine(game, "REPO_Data", "Managed");

    /// <summary>Copies the layout into <paramref name="game"/>; files already there (rewritten plug-ins, configs) are kept.</summary>
    public static void Lay(string game)
    {
        foreach (string file in Directory.EnumerateFiles(Layout, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(game, Path.GetRelativePath(Layout, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (!File.Exists(target)) File.Copy(file, target);
        }
    }

    /// <summary>Lays out the game, then runs the preloader and the chain-loader as BepInEx does.</summary>
    public static void Start(string game)
    {
        Lay(game);
        Paths.SetGameRoot(game, Managed(game));
        // The player's log, which the engine writes beside the game here.
        Application.consoleLogPath = Path.Combine(Paths.GameRootPath, "Player.log");
        AssemblyPatcher.Run();
        Chainloader.Start();
    }

    public static int Main(string[] args)
    {
        string game = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : Path.Combine(Path.GetTempPath(), "patchandtweakpack-" + Guid.NewGuid().ToString("N")[..8]);
        int frames = args.SkipWhile(a => a != "--frames").Skip(1).Select(int.Parse).FirstOrDefault(10);
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
        Console.WriteLine("Game folder: " + Path.GetFullPath(game));
        Start(game);
        PlayerLoopStandIn.Step(frames);
        // --destroy unloads the plug-ins' objects before the game quits, as a scene change would.
        if (args.Contains("--destroy"))
        {
            foreach (var plugin in Chainloader.Plugins) UnityEngine.Object.Destroy(plugin.gameObject);
            PlayerLoopStandIn.Step();
        }
        PlayerLoopStandIn.Quit();
        var owners = HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners).Distinct();
        Console.WriteLine("Harmony patch owners left: " + string.Join(", ", owners.OrderBy(o => o)));
        return 0;
    }
}
