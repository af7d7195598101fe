/*
 * Finds REPOConfig's entry-listing method by reflection in the assembly of the plugin object
 * passed in, then attaches a Harmony postfix that adds a filtered, ordered view of this pack's
 * settings under its own key. Apply stores the settings in a static field that the postfix reads,
 * so the postfix adds nothing until Apply has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValuablesPatchpack
{
    // Adds the unified runtime switches to REPOConfig's menu if that optional mod is
    // installed and exposes the exact method this code was written against.  If the
    // API differs, settings remain available through PatchAndTweakPack.cfg.
    internal static class InGameConfigMenu
    {
        /// <summary>
        /// Set only after Apply accepts the menu API; IncludeSettings adds nothing while it is
        /// null.
        /// </summary>
        private static ConfigFile _settings;
        internal static bool Apply(Harmony harmony, object plugin, ConfigFile settings, System.Action<string> log)
        {
            if (plugin == null || settings == null) return false;
            var menu = plugin.GetType().Assembly.GetType("REPOConfig.ConfigMenu");
            var method = menu?.GetMethod("GetModConfigEntries", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
            // The lookup needs a parameterless static method whose return type is exactly a
            // Dictionary of string to ConfigEntryBase arrays; a missing type or method gives null
            // here, which also fails this comparison.
            if (method?.ReturnType != typeof(Dictionary<string, ConfigEntryBase[]>))
            { log?.Invoke("REPOConfig's menu API is unsupported; settings remain available in PatchAndTweakPack.cfg."); return false; }
            _settings = settings;
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(InGameConfigMenu).GetMethod(nameof(IncludeSettings), BindingFlags.Static | BindingFlags.NonPublic)));
            log?.Invoke("In-game config ready: optional tweaks first, then per-mod patch switches. Advanced settings remain in the config file. Save tweak changes to apply; valuable rescue starts on the next level. Restart after changing patches.");
            return true;
        }
        /// <summary>
        /// Overwrites any existing patchandtweakpack key in the returned dictionary, and recomputes
        /// the list on every call so entries bound later are picked up.
        /// </summary>
        private static void IncludeSettings(Dictionary<string, ConfigEntryBase[]> __result) { if (__result != null && _settings != null) __result["patchandtweakpack"] = VisibleEntries(_settings); }
        /// <summary>
        /// Keeps entries ranked below 100 that are not tagged hidden, sorted by rank and then by
        /// key ignoring case; for example, all Mods booleans share rank 20 and so appear
        /// alphabetically after the tweaks ranked 0 to 12.
        /// </summary>
        internal static ConfigEntryBase[] VisibleEntries(ConfigFile settings) =>
            settings.Select(pair => pair.Value).Where(entry => Rank(entry) < 100 && !Hidden(entry)).OrderBy(Rank).ThenBy(entry => entry.Definition.Key, StringComparer.OrdinalIgnoreCase).ToArray();
        /// <summary>
        /// Tags are compared with object.Equals, so only tags equal to one of the two marker
        /// strings hide an entry; an entry with no description or no tags stays visible.
        /// </summary>
        private static bool Hidden(ConfigEntryBase entry) => entry.Description?.Tags?.Any(tag => Equals(tag, "HideREPOConfig") || Equals(tag, "HideFromREPOConfig")) == true;
        /// <summary>
        /// Gives fixed positions to the listed tweaks and 20 to every boolean in the Mods section.
        /// Everything else gets 100 and is filtered out, including non-boolean Mods entries.
        /// </summary>
        private static int Rank(ConfigEntryBase entry)
        {
            if (entry.Definition.Section == "Shop price browsing") { if (entry.Definition.Key == "Enabled") return 0; if (entry.Definition.Key == "RadiusMeters") return 1; if (entry.Definition.Key == "HeightAboveBelowMeters") return 2; if (entry.Definition.Key == "Colored Discounts and Markups") return 3; }
            if (entry.Definition.Section == "Trapped valuable rescue") { if (entry.Definition.Key == "Enabled") return 4; if (entry.Definition.Key == "MaximumRescuesPerLevel") return 5; if (entry.Definition.Key == "Include mission shop items") return 6; }
            if (entry.Definition.Section == "Run flow" && entry.Definition.Key == "Skip disposal arena") return 7;
            if (entry.Definition.Section == "Mission items" && entry.Definition.Key == "Use Power Crystals to recharge truck") return 8;
            if (entry.Definition.Section == "Weapon hold position") { if (entry.Definition.Key == "SillyValuables guns") return 9; if (entry.Definition.Key == "SillyWardrobe guns") return 10; if (entry.Definition.Key == "Forward distance metres") return 11; }
            if (entry.Definition.Section == "Item audio" && entry.Definition.Key == "Riff Ripper volume reduction percent") return 12;
            if (entry.Definition.Section == "Mods" && entry.SettingType == typeof(bool)) return 20;
            return 100;
        }
    }
}
