using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValuablesPatchpack;

// Extra Battle Upgrades' Energy Leech heals its owner a share of the damage they deal, the same
// from the first level to the last. Switched on, the heal grows with the run instead: it starts
// at Starting percent of the mod's heal and reaches the full heal once Full strength level levels
// are completed. Only the mod's heal amount is scaled, on the game that works it out.
internal static class ProgressiveLifesteal
{
    private const string Section = "Lifesteal";
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int> _start;
    private static ConfigEntry<int> _full;

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        if (!Chainloader.PluginInfos.TryGetValue("DarkSpider90.ExtraBattleUpgrades", out var battle) || battle.Instance == null
            || !ModuleSettings.ExtraBattleEnabled) return;
        var heal = battle.Instance.GetType().Assembly.GetType("ExtraBattleUpgrades.EnergyLeech")
            ?.GetMethod("HealAmount", BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(int) }, null);
        // The postfix rewrites an int result, so only that shape is patched.
        if (heal?.ReturnType != typeof(int))
        {
            log?.Invoke("Progress-based lifesteal unavailable: Extra Battle Upgrades' Energy Leech has changed; its healing is unchanged.");
            return;
        }
        _enabled = ModuleSettings.File.Bind(Section, "Enabled", false,
            "Energy Leech from Extra Battle Upgrades heals less early in a run and grows to its full heal as levels are completed. "
            + "Off keeps the mod's own heal. Live.");
        _start = ModuleSettings.File.Bind(Section, "Starting percent", 25,
            new ConfigDescription("Share of Energy Leech's heal before any level is completed. 100 = no change at any point.",
                new AcceptableValueRange<int>(0, 100)));
        _full = ModuleSettings.File.Bind(Section, "Full strength level", 10,
            new ConfigDescription("Completed levels after which Energy Leech heals its full amount. The share rises evenly until then.",
                new AcceptableValueRange<int>(1, 100)));
        harmony.Patch(heal, postfix: new HarmonyMethod(typeof(ProgressiveLifesteal), nameof(Scaled)));
        log?.Invoke("Progress-based lifesteal ready (" + (_enabled.Value ? "on" : "off") + "): Energy Leech heals grow with completed levels.");
    }

    private static void Scaled(ref int __result)
    {
        if (_enabled.Value && RunManager.instance != null)
            __result = Heal(__result, RunManager.instance.levelsCompleted, _start.Value, _full.Value);
    }

    /// <summary>
    /// The share rises in a straight line from the starting percent with no completed level to the
    /// whole heal at the full level. Heal 20 at 25 percent and full level 10 gives 5 with none
    /// completed, 11 after 4 and 20 from 10 on.
    /// </summary>
    internal static int Heal(int heal, int completed, int startPercent, int fullLevel)
    {
        if (heal <= 0) return heal;
        double start = Math.Max(0, Math.Min(100, startPercent));
        double progress = fullLevel <= 0 ? 1.0 : Math.Max(0.0, Math.Min(1.0, (double)completed / fullLevel));
        return (int)Math.Round(heal * (start + (100.0 - start) * progress) / 100.0, MidpointRounding.AwayFromZero);
    }
}
