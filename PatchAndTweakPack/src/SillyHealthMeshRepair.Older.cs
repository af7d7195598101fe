/*
 * Before ItemHealthPack.Start runs, fills a missing mesh reference on three specific health items.
 * Apply patches Start only when the Silly package is present and its module is enabled. Prefix
 * strips clone suffixes from the object name and checks it against the name set. It then assigns
 * the single child renderer named Handle1 that has a material. Reported keys limit each success or
 * failure message to once per item name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class SillyHealthMeshRepair
    {
        private static readonly HashSet<string> Names = new HashSet<string>
        {
            "Item Health Chips for Noobs (100)",
            "Item Health Candy Bucket",
            "Item Health Pizza"
        };
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static Action<string> _log;

        internal static void Apply(Harmony harmony, bool sillyPresent, Action<string> log)
        {
            if (!sillyPresent || !ModuleSettings.SillyEnabled) return;
            _log = log;
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemHealthPack), "Start", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(SillyHealthMeshRepair), nameof(Prefix)));
        }

        internal static void Prefix(ItemHealthPack __instance)
        {
            if (__instance == null || __instance.mesh != null) return;
            var name = __instance.gameObject.name;
            // Removes repeated `(Clone)` suffixes of 7 characters and the spaces before them, so
            // `Item Health Pizza (Clone)(Clone)` becomes `Item Health Pizza`.
            while (name.EndsWith("(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 7).TrimEnd();
            if (!Names.Contains(name)) return;
            // The search includes inactive children and the object itself.
            var meshes = __instance.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.gameObject.name == "Handle1" && r.sharedMaterial != null).ToArray();
            // No match or several matches both leave the mesh unset rather than guessing.
            if (meshes.Length != 1)
            {
                if (Reported.Add(name + "|missing")) _log?.Invoke(name + ": health mesh repair skipped; no unique Handle1 renderer. Original health behavior retained.");
                return;
            }
            __instance.mesh = meshes[0];
            if (Reported.Add(name)) _log?.Invoke("[Sangrento.SillyValuables] " + name + ": restored missing health-pack mesh reference to the existing Handle1 renderer.");
        }
    }
}
