/*
 * Adds a Harmony finalizer to ExtractionPoint.StateWarning that runs only when that method throws
 * a NullReferenceException and component diagnostics are on. It then logs the extraction point's
 * full hierarchy path and which of a fixed set of light, screen and sound fields are null or
 * destroyed. Apply must run first so the logger is set. The exception is always handed back
 * unchanged, so the game's own failure behaviour stays as it was.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ValuablesPatchpack;

internal static class ExtractionDiagnostics
{
    /// <summary>
    /// Extraction points already reported, so each one is logged at most once. As a weak table it
    /// does not keep destroyed points alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ExtractionPoint, object> Reported = new();
    /// <summary>
    /// Fields that can't be found are dropped here, so a renamed field narrows the check instead of
    /// breaking it.
    /// </summary>
    private static readonly FieldInfo[] Fields = new[] { "spotlight1", "spotlight2", "spotlightHead1", "spotlightHead2", "emojiLight", "emojiScreen", "haulGoalScreen", "soundAlarm", "soundAlarmGlobal" }
        .Select(name => AccessTools.Field(typeof(ExtractionPoint), name))
        .Where(field => field != null)
        .ToArray();
    private static System.Action<string> _log;

    internal static void Apply(Harmony harmony, System.Action<string> log)
    {
        _log = log;
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ExtractionPoint), nameof(ExtractionPoint.StateWarning)),
            finalizer: new HarmonyMethod(typeof(ExtractionDiagnostics), nameof(Failure)));
    }

    private static Exception Failure(ExtractionPoint __instance, Exception __exception)
    {
        if (__exception is not NullReferenceException || __instance == null
            || !ModuleSettings.ComponentDiagnostics || Reported.TryGetValue(__instance, out _))
            return __exception;
        Reported.Add(__instance, new object());
        var missing = Fields.Where(field =>
        {
            var value = field.GetValue(__instance);
            // A destroyed Unity object is not a C# null but compares equal to null through Unity's
            // operator, so both cases count as missing.
            return value == null || value is UnityEngine.Object unity && unity == null;
        }).Select(field => field.Name).ToArray();
        var path = __instance.name;
        for (var parent = __instance.transform.parent; parent != null; parent = parent.parent)
            path = parent.name + "/" + path;
        _log?.Invoke("Extraction warning fault at " + path + ": missing direct references: " + (missing.Length == 0 ? "none in checked display/light fields; inspect the original stack" : string.Join(", ", missing)) + ". Original exception and extraction logic retained; this report is once per extraction point.");
        return __exception;
    }
}
