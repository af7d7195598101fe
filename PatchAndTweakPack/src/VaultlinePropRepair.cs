/*
 * On one level, lets the three break handlers of PhysGrabObjectImpactDetector run as they would
 * for a valuable when an object is flagged not valuable but has no NotValuableObject reference. A
 * prefix clears the flag for the call, and a finalizer sets it back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class VaultlinePropRepair
    {
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static Action<string> _log;

        internal static void Apply(Harmony harmony, Action<string> log)
        {
            if (!ModuleSettings.TolianEnabled) return;
            _log = log;
            HarmonyMethod guard = new HarmonyMethod(typeof(VaultlinePropRepair), nameof(Guard));
            HarmonyMethod restore = new HarmonyMethod(typeof(VaultlinePropRepair), nameof(Restore));
            foreach (string name in new[] { "BreakLight", "BreakMedium", "BreakHeavy" })
            {
                MethodInfo method = AccessTools.DeclaredMethod(typeof(PhysGrabObjectImpactDetector), name);
                if (method == null) throw new MissingMethodException("PhysGrabObjectImpactDetector." + name);
                harmony.Patch(method, prefix: guard, finalizer: restore);
            }
            if (log != null) log.Invoke("Vaultline: barrels and boxes no longer log an error when hit.");
        }

        /// <summary>
        /// Acts only when the flag is set, the reference is truly null, and the current level name
        /// matches. The is null test ignores Unity's overloaded equality, so a destroyed but still
        /// referenced object does not count. __state tells Restore to undo the change, and each
        /// object name is logged once.
        /// </summary>
        internal static void Guard(PhysGrabObjectImpactDetector __instance, NotValuableObject ___notValuableObject, ref bool ___isNotValuable, out bool __state)
        {
            __state = false;
            if (!___isNotValuable || !(___notValuableObject is null)) return;
            Level level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
            if (level == null || level.name != "Level - Vaultline") return;
            ___isNotValuable = false;
            __state = true;
            if (Reported.Add(__instance.name)) _log?.Invoke("Vaultline: " + __instance.name + " has no value script, so its hits are skipped.");
        }

        /// <summary>
        /// As a finalizer, this runs after the original method even when it throws, so a cleared
        /// flag is always set back.
        /// </summary>
        internal static void Restore(ref bool ___isNotValuable, bool __state)
        {
            if (__state) ___isNotValuable = true;
        }
    }
}
