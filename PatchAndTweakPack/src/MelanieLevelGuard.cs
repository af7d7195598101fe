/*
 * Stops REPOLib from registering the level named "Mel Mausoleum" when its LevelContent lists no
 * live start room. Apply resolves LevelContent and the RegisterLevel(LevelContent) overload, and
 * caches the Bundle, Level and StartRooms properties only when their types match. Only then does
 * it add Prefix. Prefix returns false to skip registration and true to let it proceed; any error
 * falls back to normal registration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class MelanieLevelGuard
{
    private static readonly HashSet<string> Reported = [];
    /// <summary>
    /// Set only by Apply before Prefix is patched, which is why Prefix dereferences them with !.
    /// </summary>
    private static PropertyInfo? _bundle, _level, _starts;
    private static Action<string>? _log;

    internal static void Apply(Harmony harmony, Assembly? repo, Action<string> log)
    {
        if (!ModuleSettings.MelanieEnabled || repo == null) return;
        var content = repo.GetType("REPOLib.Objects.Sdk.LevelContent");
        // With no LevelContent type the lookup searches for a parameterless overload, but the next
        // check returns anyway.
        var register = repo.GetType("REPOLib.Modules.Levels")?.GetMethod("RegisterLevel", BindingFlags.Public | BindingFlags.Static, null, content == null ? Type.EmptyTypes : [content], null);
        if (content == null || register == null) return;
        _bundle = content.GetProperty("Bundle");
        _level = content.GetProperty("Level");
        _starts = content.GetProperty("StartRooms");
        if (_bundle?.PropertyType != typeof(AssetBundle) || _level?.PropertyType != typeof(Level) || _starts?.PropertyType != typeof(List<GameObject>)) return;
        _log = log;
        harmony.Patch(register, prefix: new HarmonyMethod(typeof(MelanieLevelGuard), nameof(Prefix)));
    }

    internal static bool Prefix(object __0)
    {
        if (!ModuleSettings.MelanieEnabled || __0 == null) return true;
        try
        {
            // Every identity check must pass: the content asset name, the bundle owner and the
            // level name. Any mismatch registers normally.
            if (__0 is not UnityEngine.Object meta || meta.name != "MelanieMausoleumLevel" || _bundle!.GetValue(__0) is not AssetBundle bundle ||
                RegisteredPrefabRepair.OwnerFor(bundle) != KnownAssetModules.MelanieOwner || _level!.GetValue(__0) is not Level level || level.name != "Mel Mausoleum") return true;
            // A single start room that is not null, or not destroyed under Unity's null check, is
            // enough to register. A null or non-list StartRooms falls through to the skip.
            if (_starts!.GetValue(__0) is IList starts) foreach (var room in starts) if (room is GameObject { } start && start != null) return true;
            // The "skip" key limits this message to once per session.
            if (Reported.Add("skip")) _log!("[MelanieLevels] Skipped Mel Mausoleum: its LevelContent has no entrance-room references on this SDK and would fail StartRoomGeneration. Other maps remain available. Update the map's SDK content asset to restore it; set Mods/MelanieLevels=false to disable this guard.");
            return false;
        }
        catch (Exception error)
        {
            if (Reported.Add("error")) _log!("[MelanieLevels] Registration guard unavailable; original registration retained: " + error.GetBaseException().Message);
            return true;
        }
    }
}
