/*
 * Stops REPOLib from registering one level whose content lists no usable entrance rooms. Apply
 * looks up the SDK LevelContent type and the static RegisterLevel(LevelContent) method by
 * reflection. It caches the Bundle, Level and StartRooms property accessors, and installs Prefix
 * only when all three have the expected types. Prefix lets registration go ahead unless the
 * content asset, its bundle owner, its level name and an empty set of live start rooms all match
 * the broken case; returning false then cancels the original call. Reported keys make each log
 * message appear once per process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class MelanieLevelGuard
    {
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static PropertyInfo _bundle;
        private static PropertyInfo _level;
        private static PropertyInfo _starts;
        private static Action<string> _log;

        internal static void Apply(Harmony harmony, Assembly repo, Action<string> log)
        {
            if (!ModuleSettings.MelanieEnabled || repo == null) return;
            var sdkType = repo.GetType("REPOLib.Objects.Sdk.LevelContent");
            var register = repo.GetType("REPOLib.Modules.Levels")?.GetMethod("RegisterLevel",
                BindingFlags.Public | BindingFlags.Static, null,
                sdkType == null ? Type.EmptyTypes : new[] { sdkType }, null);
            if (sdkType == null || register == null) return;
            _bundle = sdkType.GetProperty("Bundle");
            _level = sdkType.GetProperty("Level");
            _starts = sdkType.GetProperty("StartRooms");
            // Prefix calls GetValue on these accessors without null checks, so the patch is
            // installed only once all three are confirmed with exact types.
            if (_bundle?.PropertyType != typeof(AssetBundle) ||
                _level?.PropertyType != typeof(Level) ||
                _starts?.PropertyType != typeof(List<GameObject>)) return;
            _log = log;
            harmony.Patch(register, new HarmonyMethod(
                typeof(MelanieLevelGuard), nameof(Prefix)));
        }

        internal static bool Prefix(object __0)
        {
            // __0 is the LevelContent argument passed to RegisterLevel.
            if (!ModuleSettings.MelanieEnabled || __0 == null) return true;
            try
            {
                var meta = __0 as UnityEngine.Object;
                if (meta is null || meta.name != "MelanieMausoleumLevel") return true;
                var bundle = _bundle.GetValue(__0) as AssetBundle;
                // The bundle must resolve to the Melanie owner, so a same-named asset from another
                // package is left alone.
                if (bundle is null ||
                    RegisteredPrefabRepair.OwnerFor(bundle) != KnownAssetModules.MelanieOwner) return true;
                var level = _level.GetValue(__0) as Level;
                if (level is null || level.name != "Mel Mausoleum") return true;
                var starts = _starts.GetValue(__0) as System.Collections.IList;
                if (starts != null)
                    foreach (var start in starts)
                        if (start is GameObject entrance && entrance != null) return true;
                if (Reported.Add("skip"))
                    _log?.Invoke("[MelanieLevels] Skipped Mel Mausoleum: its LevelContent has no entrance-room references on this SDK and would fail StartRoomGeneration. Other maps remain available. Update the map's SDK content asset to restore it; set Mods/MelanieLevels=false to disable this guard.");
                // A false prefix result makes Harmony skip RegisterLevel, so this level is never
                // registered.
                return false;
            }
            catch (Exception error)
            {
                // Any reflection or cast failure lets the original registration run; only the
                // first such failure is logged.
                if (Reported.Add("error"))
                    _log?.Invoke("[MelanieLevels] Registration guard unavailable; original registration retained: " + error.GetBaseException().Message);
                return true;
            }
        }
    }
}
