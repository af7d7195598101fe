/*
 * Checks what a host run does to the BepInEx/config files. The new PatchAndTweakPack.cfg must list
 * at least 41 mod switches under [Mods], and the log must report loaded patchers. A legacy
 * ValuablesPatchpack.cfg must be copied into the new file on the first run and left unchanged
 * itself. A second run shows the copy happens only once.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PatchAndTweakPack.Tests;

[Collection("Host")]
public class ConfigTests(HostFixture host)
{
    private static string Cfg(string game, string name) => Path.Combine(game, "BepInEx", "config", name);

    /// <summary>
    /// Lines are split on '\n' only, so the header must read exactly "[Mods]". Keys are taken up to
    /// the next "[" section. For "[Mods]\nSillyValuables = false\n" the result is
    /// ["SillyValuables"].
    /// </summary>
    private static string[] ModsKeys(string text) => text.Split('\n').SkipWhile(l => l != "[Mods]").Skip(1).TakeWhile(l => !l.StartsWith("["))
        .Where(l => l.Contains(" = ") && !l.StartsWith("#")).Select(l => l.Split(" = ")[0]).ToArray();

    [Fact]
    public void PreloaderWritesEveryModSwitch()
    {
        string[] keys = ModsKeys(File.ReadAllText(Cfg(host.Game, "PatchAndTweakPack.cfg")));
        Assert.True(keys.Length >= 41, string.Join(",", keys));
        Assert.Contains("SillyValuables", keys);
        Assert.Contains("ShowEnemyHealth", keys);
        Assert.Contains(host.Lines, l => l.Contains("patcher plugin(s) loaded"));
    }

    [Fact]
    public void LegacyConfigIsCarriedOverOnceAndNeverOverwrites()
    {
        // The config folder is created first so that the legacy file exists before the first run.
        string game = HostFixture.NewGame();
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg(game, "x")));
        File.WriteAllText(Cfg(game, "ValuablesPatchpack.cfg"), "[Mods]\nSillyValuables = false\n");
        HostProcess.Run(game, "--frames", "1");
        Assert.Contains("SillyValuables = false", File.ReadAllText(Cfg(game, "PatchAndTweakPack.cfg")));
        Assert.Equal("[Mods]\nSillyValuables = false\n", File.ReadAllText(Cfg(game, "ValuablesPatchpack.cfg")));
        // The folder searched is the config folder, because Cfg(game, "x") serves only to get its
        // directory. No file matching ".ptp-*" may remain there after the run.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Cfg(game, "x")), ".ptp-*"));

        // An existing new file wins over the legacy one.
        File.WriteAllText(Cfg(game, "ValuablesPatchpack.cfg"), "[Mods]\nSillyValuables = true\n");
        HostProcess.Run(game, "--frames", "1");
        // The legacy file now says true, but the new file keeps false.
        Assert.Contains("SillyValuables = false", File.ReadAllText(Cfg(game, "PatchAndTweakPack.cfg")));
    }
}
