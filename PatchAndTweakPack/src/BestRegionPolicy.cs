/*
 * Skips the region prompt when a game is being hosted. A Harmony prefix on the region menu's Start
 * calls the menu's own pick-region method with an empty string and then suppresses Start. It does
 * this only when the setting is on, the menu is the HostGame kind, the menu manager is on the
 * Regions page, and the game, data and menu singletons exist. Apply must run first: it binds the
 * setting, checks the menu API by reflection, and only then caches the accessors and installs the
 * patch, so BeforeStart never runs with null delegates.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class BestRegionPolicy
{
    /// <summary>
    /// Pure decision with no Unity objects. A pageType of 0 is the HostGame value that Apply
    /// verified, so a PlayRandom menu (1) or any other kind returns false and keeps its normal
    /// flow.
    /// </summary>
    internal static bool Skip(bool enabled, int pageType, bool activeRegionPage, bool servicesReady)
    { return enabled && pageType == 0 && activeRegionPage && servicesReady; }
}

internal static class BestRegionSkip
{
    private static ConfigEntry<bool> _enabled;
    private static System.Reflection.FieldInfo _type;
    private static Action<MenuPageRegions, string> _pick;
    private static AccessTools.FieldRef<GameManager, bool> _localTest;
    private static AccessTools.FieldRef<MenuManager, MenuPageIndex> _currentPage;
    private static Action<string> _log;

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        // Defaults to off. The value is read on each Start, so a change applies to the next region
        // menu that opens.
        _enabled = ModuleSettings.File.Bind("Lobby", "Auto-select best region when hosting", false,
            "Automatically choose the game's Pick Best Region option when creating a game, skip the region prompt "
            + "and continue to save selection. Uses the game's normal automatic region selection; no fixed region is "
            + "forced. Personal hosting preference. Applies to the next host setup after saving; public "
            + "matchmaking and joining existing games keep their normal flow.");
        _type = AccessTools.DeclaredField(typeof(MenuPageRegions), "type");
        System.Reflection.MethodInfo start = AccessTools.DeclaredMethod(typeof(MenuPageRegions), "Start", Type.EmptyTypes);
        System.Reflection.MethodInfo pick = AccessTools.DeclaredMethod(typeof(MenuPageRegions), "PickRegion", new[] { typeof(string) });
        // BeforeStart compares the field's raw integer against 0, so HostGame must be 0 and
        // PlayRandom 1. If any check fails, nothing is patched.
        if (_type == null || !_type.FieldType.IsEnum
            || !Enum.IsDefined(_type.FieldType, "HostGame") || Convert.ToInt32(Enum.Parse(_type.FieldType, "HostGame")) != 0
            || !Enum.IsDefined(_type.FieldType, "PlayRandom") || Convert.ToInt32(Enum.Parse(_type.FieldType, "PlayRandom")) != 1
            || start?.ReturnType != typeof(void) || start.IsStatic || pick?.ReturnType != typeof(void) || pick.IsStatic)
        {
            log?.Invoke("Automatic best region unavailable: unsupported region-menu API; normal prompt retained.");
            return;
        }
        _localTest = AccessTools.FieldRefAccess<GameManager, bool>("localTest");
        _currentPage = AccessTools.FieldRefAccess<MenuManager, MenuPageIndex>("currentMenuPageIndex");
        _pick = AccessTools.MethodDelegate<Action<MenuPageRegions, string>>(pick);
        _log = log;
        // VeryHigh priority runs this prefix ahead of lower-priority prefixes on Start.
        harmony.Patch(start, prefix: new HarmonyMethod(typeof(BestRegionSkip), nameof(BeforeStart)) { priority = Priority.VeryHigh });
    }

    private static bool BeforeStart(MenuPageRegions __instance)
    {
        if (__instance == null) return true;
        bool servicesReady = GameManager.instance != null && DataDirector.instance != null && MenuManager.instance != null;
        if (!BestRegionPolicy.Skip(_enabled.Value, Convert.ToInt32(_type.GetValue(__instance)),
            MenuManager.instance != null && _currentPage(MenuManager.instance) == MenuPageIndex.Regions, servicesReady)) return true;
        // Cleared only on the skip path, just before the pick, so a menu that keeps its prompt
        // leaves localTest untouched.
        _localTest(GameManager.instance) = false;
        _pick(__instance, string.Empty);
        _log?.Invoke("Lobby: selected Pick Best Region automatically and continued to save selection.");
        // Returning false means the original Start body never runs for this menu instance.
        return false;
    }
}
