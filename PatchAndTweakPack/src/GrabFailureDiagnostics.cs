/*
 * Logs which object and collider were involved when PhysGrabber.StartGrabbingPhysObject throws,
 * through a Harmony finalizer that is installed only when component diagnostics are enabled. Each
 * distinct pair is logged once, and logging stops after eight pairs.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class GrabFailureDiagnostics
{
    private const int Limit = 8;

    private static Action<string> _log;
    private static readonly HashSet<string> Reported = new();

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        if (!ModuleSettings.ComponentDiagnostics) return;
        _log = log;
        var startGrabbing = AccessTools.DeclaredMethod(
            typeof(PhysGrabber), "StartGrabbingPhysObject",
            new[] { typeof(RaycastHit), typeof(PhysGrabObject) });
        // A missing target method throws here rather than failing quietly, so the caller sees it.
        if (startGrabbing == null) throw new MissingMethodException("PhysGrabber.StartGrabbingPhysObject");
        harmony.Patch(startGrabbing,
            finalizer: new HarmonyMethod(
                typeof(GrabFailureDiagnostics), nameof(Describe)));
    }

    /// <summary>
    /// Names the object and the collider that took part in a failed grab. Reporting only: the
    /// original exception still propagates, and game state is never written.
    /// </summary>
    private static Exception Describe(Exception __exception, RaycastHit __0, PhysGrabObject __1)
    {
        // Harmony runs the finalizer after every call, so a null __exception means the grab did
        // not throw.
        if (__exception == null || Reported.Count >= Limit) return __exception;
        try
        {
            var collider = __0.collider;
            var grabbed = __1 != null ? __1.name : "no object";
            var colliderName = collider != null ? collider.name : "no collider";
            // The key joins both names, so a repeat of the same pair is skipped. At most Limit
            // keys, here 8, are ever stored, because the count is checked before adding.
            if (Reported.Add(grabbed + "|" + colliderName))
                _log?.Invoke("Grab failed on " + grabbed + ", collider " + colliderName +
                              ". Grab collider script: " +
                              ((collider != null &&
                                collider.GetComponent<PhysGrabObjectCollider>() != null)
                                  ? "yes"
                                  : "no") + ".");
        }
        catch (Exception)
        {
            // Diagnostics must not break the failed grab they are reporting.
        }

        return __exception;
    }
}
