/*
 * Registers a hidden legacy setting for a percent volume cut on one item, and turns a cut percent
 * into a volume multiplier.
 */
namespace ValuablesPatchpack;

using BepInEx.Configuration;
using HarmonyLib;
using System;

internal static class ItemAudioTweak
{
    private static ConfigEntry<int> _legacy;
    /// <summary>
    /// Reads the bound entry, or the default 65 while Apply has not yet run and _legacy is still
    /// null.
    /// </summary>
    internal static int LegacyReduction => _legacy?.Value ?? ItemAudioPolicy.DefaultReduction;

    internal static void Apply(Harmony harmony, Action<string> log)
        => _legacy = ModuleSettings.File.Bind("Item audio", "Riff Ripper volume reduction percent",
            ItemAudioPolicy.DefaultReduction, new ConfigDescription("Legacy import only. On first discovery the Riff Ripper's per-item volume slider inherits this value. Existing per-item values take precedence.", new AcceptableValueRange<int>(ItemAudioPolicy.MinimumReduction, ItemAudioPolicy.MaximumReduction), new object[] { "HideREPOConfig" }));
}
internal static class ItemAudioPolicy
{
    internal const string Owner = "Sangrento.SillyValuables", Prefab = "Item Gun Riff Ripper";
    internal const int DefaultReduction = 65, MinimumReduction = 0, MaximumReduction = 100;
    /// <summary>
    /// Both strings must match their constants exactly (ordinal ==); any other owner or prefab is
    /// ineligible.
    /// </summary>
    internal static bool Eligible(string owner, string prefab)
        => owner == Owner && prefab == Prefab;
    /// <summary>
    /// Clamps to 0..100, then inverts: 65 gives 0.35, 150 clamps to 100 and gives 0, and -10 clamps
    /// to 0 and gives 1.
    /// </summary>
    internal static float Scale(int reduction)
        => 1f - Math.Max(MinimumReduction, Math.Min(MaximumReduction, reduction)) / 100f;
}
