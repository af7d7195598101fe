using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Bootstrap;
using Mono.Cecil;
using Xunit;

namespace PatchAndTweakPack.Tests;

/// <summary>
/// Shared checks of the preloader jobs: the call sites in a laid-out game's plug-in DLLs, calls into the mods the host
/// loaded, and copies of the host's game started again in a new process.
/// </summary>
internal static class Preloaded
{
    private static string _disabled;

    /// <summary>Each member reference in the file's own methods, as "Type::Method: opcode member".</summary>
    public static string[] Calls(string game, string file)
    {
        string path = Directory.GetFiles(Path.Combine(game, "BepInEx", "plugins"), file, SearchOption.AllDirectories).Single();
        using var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)));
        return module.GetTypes().Where(t => t.Namespace != "ModlistPatchpackCompat").SelectMany(t => t.Methods).Where(m => m.HasBody)
            .SelectMany(m => m.Body.Instructions.Where(i => i.Operand is MemberReference)
                .Select(i => $"{m.DeclaringType.FullName}::{m.Name}: {i.OpCode} {((MemberReference)i.Operand).FullName}")).ToArray();
    }

    public static void Has(string[] calls, params string[] parts)
    {
        foreach (string part in parts) Assert.Contains(calls, c => c.Contains(part));
    }

    public static void Lacks(string[] calls, string part) => Assert.DoesNotContain(calls, c => c.Contains(part));

    /// <summary>Calls a public static method of the mod the host loaded with this GUID.</summary>
    public static object Run(string guid, string type, string method, params object[] args) =>
        Chainloader.PluginInfos[guid].Instance.GetType().Assembly.GetType(type, true).GetMethod(method).Invoke(null, args);

    public static System.Type Type(string guid, string type) => Chainloader.PluginInfos[guid].Instance.GetType().Assembly.GetType(type, true);

    /// <summary>A copy of the host's game, started again in a new process with every [Mods] switch off.</summary>
    public static string Disabled(HostFixture host)
    {
        if (_disabled != null) return _disabled;
        string game = Copy(host);
        string cfg = Path.Combine(game, "BepInEx", "config", "PatchAndTweakPack.cfg"), text = File.ReadAllText(cfg);
        int start = text.IndexOf("[Mods]"), end = text.IndexOf("\n[", start) is var e and >= 0 ? e : text.Length;
        File.WriteAllText(cfg, text[..start] + text[start..end].Replace(" = true", " = false") + text[end..]);
        HostProcess.Run(game, "--frames", "1");
        return _disabled = game;
    }

    public static string Copy(HostFixture host)
    {
        string game = HostFixture.NewGame();
        foreach (string file in Directory.GetFiles(host.Game, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(game, Path.GetRelativePath(host.Game, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return game;
    }

    /// <summary>The hash of every file under the game's BepInEx/plugins and BepInEx/cache, by relative path.</summary>
    public static Dictionary<string, string> Snapshot(string game) =>
        new[] { "plugins", "cache" }.SelectMany(d => Directory.GetFiles(Path.Combine(game, "BepInEx", d), "*", SearchOption.AllDirectories))
            .ToDictionary(f => Path.GetRelativePath(game, f), f => System.Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))));
}
