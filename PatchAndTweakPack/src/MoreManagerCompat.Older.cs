/*
 * Retires an earlier MoreUpgradesManager when a new one wakes, so the fixed Photon view ID can be
 * reused. Apply patches Awake only after checking its IL with nops ignored: it must begin by
 * storing `this` into the static instance field, load the constant 876842, and call neither
 * Destroy nor PhotonView.Find. Before Awake overwrites that field, Prefix checks the previous
 * instance's PhotonView against the ID and Photon's lookup, then clears the ID and tears the old
 * component down. If the old GameObject holds nothing else, Prefix destroys it too.
 */
using System;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class MoreManagerCompat
    {
        private const int ExpectedId = 876842;
        private static FieldInfo _instanceField;
        private static Action<string> _log;

        internal static void Apply(HarmonyLib.Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.MoreUpgradesEnabled) return;
            var manager = plugin.GetType().Assembly.GetType("MoreUpgrades.Classes.MoreUpgradesManager");
            var field = manager?.GetField("instance", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            var awake = manager?.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || awake == null || field.FieldType != manager) return;
            // Nops are dropped so the fixed positions checked next, store to the field as the
            // second instruction, hold whether or not the method was built with debug padding.
            var il = HarmonyLib.PatchProcessor.ReadMethodBody(awake).Where(i => i.Key != System.Reflection.Emit.OpCodes.Nop).ToList();
            if (il.Count < 2 || il[0].Key != System.Reflection.Emit.OpCodes.Ldarg_0 ||
                il[1].Key != System.Reflection.Emit.OpCodes.Stsfld || !Equals(il[1].Value, field) ||
                !il.Any(i => i.Key == System.Reflection.Emit.OpCodes.Ldc_I4 && Equals(i.Value, ExpectedId)) ||
                il.Any(i => i.Value is MethodInfo m && (m.Name == "Destroy" || (m.DeclaringType == typeof(PhotonView) && m.Name == "Find"))))
                return;
            _instanceField = field; _log = log;
            harmony.Patch(awake, new HarmonyLib.HarmonyMethod(typeof(MoreManagerCompat), nameof(Prefix)));
        }

        private static void Prefix(Component __instance)
        {
            var previous = _instanceField.GetValue(null) as MonoBehaviour;
            // The prefix does nothing when there is no earlier manager or when Awake runs again on
            // the same object.
            if (previous == null || previous == __instance || previous.gameObject == __instance.gameObject) return;
            var view = previous.GetComponent<PhotonView>();
            // The old view must be the one Photon currently resolves for the ID, so a view that
            // has already been replaced is not touched.
            if (view == null || view.ViewID != ExpectedId || PhotonView.Find(ExpectedId) != view) return;
            // Unity's Destroy takes effect later in the frame, so the ID is cleared and the
            // component stopped now to free the ID before the new manager claims it.
            view.ViewID = 0; previous.enabled = false; previous.StopAllCoroutines();
            // Computed before any Destroy call: the GameObject is removed only if it carries just
            // its Transform, the manager and its view.
            var ownedShell = previous.GetComponents<Component>().All(c => c is Transform || c == previous || c == view);
            UnityEngine.Object.Destroy(view); UnityEngine.Object.Destroy(previous);
            // previous.gameObject can still be read here because the destroys above are deferred.
            if (ownedShell) UnityEngine.Object.Destroy(previous.gameObject);
            _log("MoreUpgrades: retired the previous verified manager before registering its replacement; fixed Photon ID preserved.");
        }
    }
}
