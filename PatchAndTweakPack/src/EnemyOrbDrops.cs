using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValuablesPatchpack;

// REPO-Mutators limits the orbs killed enemies drop while its Ultra-Violence or Hunting Season
// mutator runs, with a Harmony prefix of its own that skips the game's drop once the limit is
// reached. Switched on, that prefix stands down and every drop goes ahead, the way ShopPriceCurve
// stands AdvanceMyShop's prefix down. Orbs are dropped by the host, so the host's choice applies.
internal static class EnemyOrbDrops
{
    private static ConfigEntry<bool> _unlimited;

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        if (!Chainloader.PluginInfos.TryGetValue("Xepos.REPO-Mutators", out var mutators) || mutators.Instance == null
            || !ModuleSettings.MutatorsEnabled) return;
        var limit = mutators.Instance.GetType().Assembly.GetType("Mutators.Patches.EnemyOrbDropPatch")
            ?.GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // Standing it down sets its bool result, so only a prefix that returns bool fits.
        if (limit?.ReturnType != typeof(bool))
        {
            log?.Invoke("Enemy orb drop settings unavailable: REPO-Mutators' orb drop limit has changed; its drops are unchanged.");
            return;
        }
        _unlimited = ModuleSettings.File.Bind("Enemy orb drops", "Unlimited in Ultra-Violence and Hunting Season", false,
            "Host only. Enemies killed while REPO-Mutators' Ultra-Violence or Hunting Season runs always drop their orbs, "
            + "with no limit. Off keeps the mutators' own limit. Live.");
        harmony.Patch(limit, prefix: new HarmonyMethod(typeof(EnemyOrbDrops), nameof(Unlimited)));
        log?.Invoke("Enemy orb drops ready (" + (_unlimited.Value ? "on" : "off") + " here; the host decides): optional unlimited orb drops for Ultra-Violence and Hunting Season.");
    }

    /// <summary>
    /// Skips the mod's limit and has it report true, so the game's own drop runs. Other games than
    /// the host's leave the mod as it is.
    /// </summary>
    private static bool Unlimited(ref bool __result)
    {
        if (!_unlimited.Value || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
        __result = true;
        return false;
    }
}
