/*
 * Binds three hidden legacy settings for a held gun's forward distance, and maps gun prefabs to
 * their settings. WeaponHoldPolicy.Source sorts an owner and prefab name into source 1 (four named
 * guns from one owner), source 2 (a water gun from KnownAssetModules.WardrobeOwner) or 0.
 * ImportedDistance gives a non-zero distance only when that source's module is enabled in
 * ModuleSettings, the authored distance is zero and the matching legacy toggle is on. Mark tags
 * qualifying gun prefabs with an ItemVisualSource. The melee types disable ItemMelee on one shield
 * prefab that lacks its weapon parts.
 */
namespace ValuablesPatchpack;

using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

internal static class WeaponHoldTweak
{
    /// <summary>
    /// Legacy toggles for source 1 and source 2; both are null until Apply runs and then read as
    /// false.
    /// </summary>
    private static ConfigEntry<bool> _silly, _wardrobe;
    private static ConfigEntry<float> _distance;
    internal static void Apply(Harmony harmony, GameObject owner, Action<string> log)
    {
        var file = ModuleSettings.File;
        _silly = file.Bind("Weapon hold position", "SillyValuables guns", false, new ConfigDescription("Legacy import only. Verified zero-distance guns inherit this choice when their per-item sliders are first created. Existing per-item values take precedence.", null, new object[] { "HideREPOConfig" }));
        _wardrobe = file.Bind("Weapon hold position", "SillyWardrobe guns", false, new ConfigDescription("Legacy import only. Verified zero-distance guns inherit this choice when their per-item sliders are first created. Existing per-item values take precedence.", null, new object[] { "HideREPOConfig" }));
        _distance = file.Bind("Weapon hold position", "Forward distance metres", WeaponHoldPolicy.Default, new ConfigDescription("Legacy import only. Verified zero-distance guns inherit this choice when their per-item sliders are first created. Existing per-item values take precedence.", new AcceptableValueRange<float>(WeaponHoldPolicy.Minimum, WeaponHoldPolicy.Maximum), new object[] { "HideREPOConfig" }));
    }
    /// <summary>
    /// Example: a source 2 gun with its module enabled, authored 0, toggle on and stored distance
    /// 1.0 gives 1.0. An authored 0.2 gives 0 here, even though Distance would return 0.2.
    /// </summary>
    internal static float ImportedDistance(string owner, string prefab, float authored)
    {
        int source = WeaponHoldPolicy.Source(owner, prefab);
        if (!((source == 1 && ModuleSettings.SillyEnabled) || (source == 2 && ModuleSettings.WardrobeEnabled))
            || authored != 0 || source == 0)
        {
            return 0;
        }
        return WeaponHoldPolicy.Distance(authored, source, _silly?.Value ?? false, _wardrobe?.Value ?? false, _distance?.Value ?? WeaponHoldPolicy.Default);
    }
    internal static void Mark(GameObject prefab, string owner)
    {
        // Only prefabs that map to a source and carry an ItemGun are tagged. An existing
        // ItemVisualSource is reused, so calling this again overwrites its fields instead of
        // adding a second component.
        if (WeaponHoldPolicy.Source(owner, prefab.name) == 0 || prefab.GetComponent<ItemGun>() == null)
        {
            return;
        }
        var source = prefab.GetComponent<ItemVisualSource>() ?? prefab.AddComponent<ItemVisualSource>();
        source.Owner = owner;
        source.PrefabName = prefab.name;
    }
}

internal static class WeaponHoldPolicy
{
    /// <summary>
    /// Fallback distance and the inclusive range that every imported distance is kept within.
    /// </summary>
    internal const float Default = 0.8f, Minimum = 0.5f, Maximum = 1.2f;
    internal static int Source(string owner, string prefab)
    {
        if (owner == "Sangrento.SillyValuables"
            && (prefab == "Item Gun Golden Deagle" || prefab == "Item Gun Healing Gun"
                || prefab == "Item Gun Freeze Gun" || prefab == "Item Gun Rainbow Pistol"))
        {
            return 1;
        }
        if (owner == KnownAssetModules.WardrobeOwner && prefab == "Item Gun Water Gun")
        {
            return 2;
        }
        return 0;
    }
    /// <summary>
    /// NaN or infinity falls back to Default rather than being clamped. Otherwise 2.0 becomes 1.2
    /// and 0.1 becomes 0.5.
    /// </summary>
    internal static float Clamp(float value)
        => float.IsNaN(value) || float.IsInfinity(value)
            ? Default : Math.Max(Minimum, Math.Min(Maximum, value));
    /// <summary>
    /// Because authored is 0 on the chosen branch, Math.Max returns the clamped target. Any
    /// non-zero authored value, or a toggle that is off for its source, returns authored unchanged.
    /// </summary>
    internal static float Distance(float authored, int source, bool silly, bool wardrobe, float target)
        => authored == 0 && ((source == 1 && silly) || (source == 2 && wardrobe))
            ? Math.Max(authored, Clamp(target)) : authored;
    /// <summary>
    /// Expects exactly {int 1, bool, bool, float in 0.5..1.2}. {1, true, false, 0.9f} succeeds, but
    /// a double 0.9 fails the float pattern. On failure the outputs stay false, false and 0.8.
    /// </summary>
    internal static bool Read(object raw, out bool silly, out bool wardrobe, out float distance)
    {
        silly = wardrobe = false;
        distance = Default;
        if (raw is not object[] values || values.Length != 4 || values[0] is not int version || version != 1
            || values[1] is not bool s || values[2] is not bool w || values[3] is not float d
            || float.IsNaN(d) || float.IsInfinity(d) || d < Minimum || d > Maximum)
        {
            return false;
        }
        silly = s;
        wardrobe = w;
        distance = d;
        return true;
    }
}
internal static class MeleeShellPolicy
{
    internal const string ShieldPrefab = "Item HylianShield";
    /// <summary>
    /// True only for this owner's shield when it lacks either the swing point or the particles;
    /// with both present it stays enabled.
    /// </summary>
    internal static bool ShouldDisable(string owner, string prefab, bool hasSwingPoint, bool hasParticles)
        => owner == KnownAssetModules.GangOwner && prefab == ShieldPrefab && !(hasSwingPoint && hasParticles);
}

internal static class MeleeShellRepair
{
    /// <summary>
    /// Skips prefabs with no ItemMelee or one already disabled. Find with a plain name checks
    /// direct children of the root. The component is disabled on the prefab itself, so later
    /// instances copy the disabled state.
    /// </summary>
    internal static void Audit(GameObject prefab, string owner, Action<string> log)
    {
        var melee = prefab.GetComponent<ItemMelee>();
        if (melee == null || !melee.enabled)
        {
            return;
        }
        var root = prefab.transform;
        if (!MeleeShellPolicy.ShouldDisable(owner, prefab.name,
            root.Find("Swing Point") != null, root.Find("Particles") != null))
        {
            return;
        }
        melee.enabled = false;
        log($"[{owner}] Disabled the incomplete ItemMelee on {prefab.name}: " +
            "it has no weapon parts and could only throw. The item stays usable.");
    }
}
