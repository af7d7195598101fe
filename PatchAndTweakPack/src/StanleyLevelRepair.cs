/*
 * Hooks REPOLib level registration and the level generator's prefab loading for one office level.
 * When REPOLib registers that level's content from a bundle owned by the Stanley module,
 * Registered marks the Level as verified and may point its loading preview at the matching asset
 * in that bundle. Before the generator loads prefabs, BeforeLoad acts only on verified levels. It
 * counts which requested room paths are found in none of REPOLib's network prefabs, the
 * multiplayer cache or the singleplayer pool, then logs a summary. Neither hook changes what
 * loads, and errors are caught and reported once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace ValuablesPatchpack;

internal static class StanleyLevelRepair
{
    /// <summary>
    /// Weak tables attach state to Level and LevelGenerator objects without keeping them alive.
    /// Verified is used as a set, and its values carry nothing.
    /// </summary>
    private static readonly ConditionalWeakTable<Level, object> Verified = new ConditionalWeakTable<Level, object>();
    private static readonly ConditionalWeakTable<LevelGenerator, Seen> Generations = new ConditionalWeakTable<LevelGenerator, Seen>();
    private static readonly AccessTools.FieldRef<RunManager, MultiplayerPool> Pool = AccessTools.FieldRefAccess<RunManager, MultiplayerPool>("multiplayerPool");
    private static readonly AccessTools.FieldRef<RunManager, Dictionary<string, UnityEngine.Object>> Singleplayer = AccessTools.FieldRefAccess<RunManager, Dictionary<string, UnityEngine.Object>>("singleplayerPool");
    private static readonly AccessTools.FieldRef<LevelGenerator, Level> Current = AccessTools.FieldRefAccess<LevelGenerator, Level>("Level");
    /// <summary>
    /// These three properties are resolved from the REPOLib assembly in Apply and checked there
    /// before any patch is made.
    /// </summary>
    private static PropertyInfo _bundle;
    private static PropertyInfo _level;
    private static PropertyInfo _prefabs;
    private static Action<string> _log;
    private static Action<string> _warn;
    private static bool _warned;
    private sealed class Seen { internal readonly HashSet<string> Reports = new HashSet<string>(); }

    /// <summary>
    /// Does nothing unless the setting is on and the assembly and its LevelContent type exist.
    /// Every reflected member must then have the expected type or return type, or a warning is
    /// written and neither method is patched.
    /// </summary>
    internal static void Apply(Harmony harmony, Assembly repo, Action<string> log, Action<string> warn)
    {
        if (!ModuleSettings.StanleyEnabled || repo == null) return;
        Type content = repo.GetType("REPOLib.Objects.Sdk.LevelContent");
        if (content == null) return;
        _bundle = content.GetProperty("Bundle");
        _level = content.GetProperty("Level");
        _prefabs = repo.GetType("REPOLib.Modules.NetworkPrefabs")?.GetProperty("Prefabs", BindingFlags.Public | BindingFlags.Static);
        MethodInfo register = repo.GetType("REPOLib.Modules.Levels")?.GetMethod("RegisterLevel", BindingFlags.Public | BindingFlags.Static, null, new[] { content }, null);
        MethodInfo load = AccessTools.DeclaredMethod(typeof(LevelGenerator), "PrefabsLoad", new[] { typeof(string[]), typeof(string[]) });
        if (_bundle?.PropertyType != typeof(AssetBundle) || _level?.PropertyType != typeof(Level) || register == null || _prefabs?.PropertyType != typeof(IReadOnlyDictionary<string, GameObject>) || load?.ReturnType != typeof(System.Collections.IEnumerator))
        {
            warn?.Invoke("Stanley map reference repair unavailable: unsupported SDK/native API; native behavior retained.");
            return;
        }
        _log = log; _warn = warn;
        // Priority.Last places this postfix after higher-priority postfixes on RegisterLevel.
        harmony.Patch(register, postfix: new HarmonyMethod(typeof(StanleyLevelRepair), nameof(Registered)) { priority = Priority.Last });
        harmony.Patch(load, prefix: new HarmonyMethod(typeof(StanleyLevelRepair), nameof(BeforeLoad)) { priority = Priority.VeryHigh });
    }

    /// <summary>
    /// __0 is the LevelContent passed to RegisterLevel, taken as object because its type is known
    /// only through reflection. All conditions in the test must hold, including the bundle's owner
    /// matching the Stanley module.
    /// </summary>
    private static void Registered(object __0)
    {
        try
        {
            if (ModuleSettings.StanleyEnabled && __0 is UnityEngine.Object owner && owner.name == "Level office" && _bundle.GetValue(__0) is AssetBundle bundle && bundle && RegisteredPrefabRepair.OwnerFor(bundle) == KnownAssetModules.StanleyOwner && _level.GetValue(__0) is Level level && level && level.name == "Level - OFFICE")
            {
                // The level is marked verified whether or not the preview is repaired, so
                // BeforeLoad still reports on it.
                Verified.GetValue(level, _ => new object());
                PrefabRef<Sprite> preview = level.LoadingGraphic01;
                // Acts only when the preview has no bundle yet and its resource path is one of the
                // two accepted spellings. The bundle-contents check follows, so assetPresent is
                // passed as true here.
                if (preview != null && !preview.Bundle
                    && StanleyPreviewPolicy.Repairable(true, owner.name, level.name, preview.ResourcePath, false, true))
                {
                    // Ignores case when comparing, and sets the reference only if the bundle
                    // really lists that asset.
                    if (bundle.GetAllAssetNames().Any(path => string.Equals(path,
                        StanleyPreviewPolicy.AssetPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        preview.SetPrefab(bundle, StanleyPreviewPolicy.AssetPath);
                        _log?.Invoke("[The_Stanley_Parable_Level] Repaired the loading preview's exact bundle reference. Room selection and geometry are unchanged.");
                    }
                }
            }
        }
        catch (Exception error) { Warn(error); }
    }

    /// <summary>
    /// __0 and __1 are the two path arrays given to PrefabsLoad. The prefix returns void, so it
    /// never skips the load.
    /// </summary>
    private static void BeforeLoad(LevelGenerator __instance, string[] __0, string[] __1)
    {
        try
        {
            if (__instance == null || RunManager.instance == null || !ModuleSettings.StanleyEnabled) return;
            Level level = Current(__instance);
            if (level == null || !Verified.TryGetValue(level, out _)) return;

            // Merges both arrays and keeps only paths under the office level folder. It removes
            // duplicates and sorts ordinally so the same request always gives the same hash,
            // keeping at most 4,096.
            string[] requested = (__0 ?? Array.Empty<string>()).Concat(__1 ?? Array.Empty<string>())
                .Where(path => path != null && path.StartsWith("Level/Level - OFFICE/", StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal).OrderBy(path => path, StringComparer.Ordinal).Take(4_096).ToArray();
            if (requested.Length == 0) return;
            IReadOnlyDictionary<string, GameObject> registered = _prefabs.GetValue(null) as IReadOnlyDictionary<string, GameObject>;
            if (registered == null) return;

            MultiplayerPool pool = Pool(RunManager.instance);
            Dictionary<string, UnityEngine.Object> fallback = Singleplayer(RunManager.instance);
            // A path counts as missing only when none of the three sources holds a live GameObject
            // for it. Unity's bool conversion treats destroyed objects as absent.
            string[] missing = requested.Where(path =>
            {
                if (registered.TryGetValue(path, out GameObject prefab) && prefab) return false;
                if (pool?.ResourceCache != null && pool.ResourceCache.TryGetValue(path, out GameObject cached)
                    && cached) return false;
                return !(fallback != null && fallback.TryGetValue(path, out UnityEngine.Object native)
                    && native is GameObject nativePrefab && nativePrefab);
            }).ToArray();

            string fingerprint;
            // First 16 hex characters of the SHA-256 of the sorted paths joined by newlines, used
            // only to identify the request in the log.
            using (SHA256 hash = SHA256.Create()) fingerprint = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", requested))))
                .Replace("-", "").Substring(0, 16);
            Seen seen = Generations.GetValue(__instance, _ => new Seen());
            // Each generator logs a given hash and missing-count pair once, and at most 12
            // distinct summaries overall.
            if (seen.Reports.Count >= 12 || !seen.Reports.Add(fingerprint + ":" + missing.Length)) return;
            string summary = "[Stanley room preload v1] " + (SemiFunc.IsMasterClientOrSingleplayer() ? "host/offline" : "client") + ": requested " + requested.Length + " room/connector ID(s), locally available " + (requested.Length - missing.Length) + ", absent from registry/cache " + missing.Length + ", request hash " + fingerprint + ".";
            if (missing.Length > 0) _warn?.Invoke(summary + " First missing: " + string.Join(", ", missing.Take(3)) + ". Native loading still decides the outcome; check matching map/REPOLib/pack versions on this client.");
            else _log?.Invoke(summary + " This checks prefab availability, not completed room visibility.");
        }
        catch (Exception error) { Warn(error); }
    }

    /// <summary>
    /// Only the first exception from either hook is reported, and later ones are swallowed.
    /// </summary>
    private static void Warn(Exception error)
    {
        if (!_warned) { _warned = true; _warn?.Invoke("Stanley map repair/report retained native behavior after: " + error.GetBaseException().Message); }
    }
}

/// <summary>
/// Takes plain values, so it can be evaluated without Unity objects. It is true only for owned
/// content named Level office with level Level - OFFICE, no bundle assigned, the asset present, and
/// a path equal to AssetPath or the second accepted resource path, ignoring case.
/// </summary>
internal static class StanleyPreviewPolicy
{
    internal const string AssetPath = "assets/repo/game/resources/level/tsp/the stanley parable level/zcfhfyj - copy.png";

    internal static bool Repairable(bool owned, string content, string level,
        string path, bool assignedBundle, bool assetPresent)
    {
        return owned && content == "Level office" && level == "Level - OFFICE"
            && !assignedBundle && assetPresent
            && (string.Equals(path, AssetPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "level/TSP/The Stanley Parable Level/zcfhfyj - Copy",
                    StringComparison.OrdinalIgnoreCase));
    }
}
