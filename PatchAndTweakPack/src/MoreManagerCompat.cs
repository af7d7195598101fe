/*
 * Retires a stale MoreUpgradesManager before a new one's Awake takes over the static instance and
 * the fixed PhotonView ID. Apply reads Awake's IL and adds Prefix only when Awake begins by
 * storing this into the instance field, loads ExpectedId, and calls neither Destroy nor
 * PhotonView.Find. Prefix reads the previous instance before Awake overwrites it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class MoreManagerCompat
{
    /// <summary>
    /// Fixed PhotonView ID that Awake must reference and that the previous manager's view must
    /// hold.
    /// </summary>
    private const int ExpectedId = 876842;
    private static FieldInfo? _instanceField;
    private static Action<string>? _log;

    internal static void Apply(Harmony harmony, object? plugin, Action<string> log)
    {
        if (plugin == null || !ModuleSettings.MoreUpgradesEnabled) return;
        var type = plugin.GetType().Assembly.GetType("MoreUpgrades.Classes.MoreUpgradesManager");
        var field = type?.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var awake = type?.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field == null || awake == null || field.FieldType != type) return;

        // Nops are removed first, so builds with nop padding still match the first-two-instruction
        // check.
        var instructions = PatchProcessor.ReadMethodBody(awake).Where(i => i.Key != OpCodes.Nop).ToList();
        if (instructions.Count < 2 || instructions[0].Key != OpCodes.Ldarg_0 || instructions[1].Key != OpCodes.Stsfld || !Equals(instructions[1].Value, field) ||
            !instructions.Any(i => i.Key == OpCodes.Ldc_I4 && Equals(i.Value, ExpectedId)) ||
            instructions.Any(i => i.Value is MethodInfo method && (method.Name == "Destroy" || (method.DeclaringType == typeof(PhotonView) && method.Name == "Find"))))
            return;

        _instanceField = field;
        _log = log;
        harmony.Patch(awake, prefix: new HarmonyMethod(typeof(MoreManagerCompat), nameof(Prefix)));
    }

    private static void Prefix(Component __instance)
    {
        var previous = _instanceField?.GetValue(null) as MonoBehaviour;
        // Returns when there is no previous manager, when it is the same instance, or when it
        // shares the new manager's GameObject.
        if (previous == null || previous == __instance || previous.gameObject == __instance.gameObject) return;
        var view = previous.GetComponent<PhotonView>();
        // Acts only when Photon's registry maps ExpectedId to this exact view.
        if (view == null || view.ViewID != ExpectedId || PhotonView.Find(ExpectedId) != view) return;
        // Destroy is deferred to the end of the frame, so the ID is released right away for the
        // new manager's Awake to claim.
        view.ViewID = 0;
        previous.enabled = false;
        previous.StopAllCoroutines();
        // Evaluated before destruction: if the object holds only its Transform, the old manager
        // and its view, the whole GameObject is removed; otherwise only those two components are.
        var stale = previous.GetComponents<Component>().All(c => c is Transform || c == previous || c == view);
        UnityEngine.Object.Destroy(view);
        UnityEngine.Object.Destroy(previous);
        if (stale) UnityEngine.Object.Destroy(previous.gameObject);
        _log!("MoreUpgrades: retired the previous verified manager before registering its replacement; fixed Photon ID preserved.");
    }
}
