/*
 * Fills in a null ItemHealthPack.mesh for three named health items, using the single child
 * MeshRenderer named Handle1. Apply patches Start with Prefix only when the silly package is
 * present and enabled. Prefix normalises clone names, matches them against Names, and logs success
 * and failure once per name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class SillyHealthMeshRepair
{
    private static readonly HashSet<string> Names = ["Item Health Chips for Noobs (100)", "Item Health Candy Bucket", "Item Health Pizza"];
    private static readonly HashSet<string> Reported = [];
    private static Action<string>? _log;

    internal static void Apply(Harmony harmony, bool sillyPresent, Action<string> log)
    {
        if (!sillyPresent || !ModuleSettings.SillyEnabled)
        {
            return;
        }

        _log = log;
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemHealthPack), nameof(ItemHealthPack.Start)), prefix: new HarmonyMethod(typeof(SillyHealthMeshRepair), nameof(Prefix)));
    }

    internal static void Prefix(ItemHealthPack __instance)
    {
        if (__instance == null || __instance.mesh != null)
        {
            return;
        }

        var name = __instance.gameObject.name;
        // Example: "Item Health Pizza(Clone)(Clone)" loses seven characters and trailing spaces on
        // each pass, giving "Item Health Pizza".
        while (name.EndsWith("(Clone)", StringComparison.Ordinal))
        {
            name = name[..^7].TrimEnd();
        }

        if (!Names.Contains(name))
        {
            return;
        }

        // Inactive children are searched, and a renderer counts only if it has a shared material.
        var match = __instance.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.gameObject.name == "Handle1" && r.sharedMaterial != null)
            .ToArray();
        // With zero or several matches the mesh stays null.
        if (match.Length != 1)
        {
            if (Reported.Add($"{name}|missing"))
            {
                _log?.Invoke($"{name}: health mesh repair skipped; no unique Handle1 renderer. Original health behavior retained.");
            }

            return;
        }

        __instance.mesh = match[0];
        // The success key is the bare name, separate from the "|missing" key, so an earlier
        // failure does not suppress a later success message.
        if (Reported.Add(name))
        {
            _log?.Invoke($"[Sangrento.SillyValuables] {name}: restored missing health-pack mesh reference to the existing Handle1 renderer.");
        }
    }
}
