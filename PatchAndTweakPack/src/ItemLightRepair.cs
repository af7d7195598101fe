/*
 * Keeps ItemLight glow controllers on modded item prefabs from breaking when Start runs. Audit
 * tags a prefab root with ItemVisualSource, recording its owner and name, and repairs that
 * prefab's lights at once. The prefix on ItemLight.Start later finds that tag, or an ancestor name
 * known to MeleeObservationRepair.Modules, and repairs again before Start runs. Repair prunes
 * unusable renderers, rebinds or disables the controller, and fills a missing curve, and Report
 * logs each kind of fix once per owner and prefab.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = BepInEx.Logging.Logger;
namespace ValuablesPatchpack
{
    /// <summary>
    /// Marker left on an audited prefab root; StartPrefix reads Owner and PrefabName from the
    /// nearest one among the light's parents.
    /// </summary>
    public sealed class ItemVisualSource : MonoBehaviour
    {
        public string Owner;
        public string PrefabName;
    }

    internal static class ItemLightRepair
    {
        private static Action<string> _log, _warn;
        /// <summary>
        /// Keys of the form owner|prefab|kind that were already logged, kept for the life of the
        /// process.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        internal static void Apply(HarmonyLib.Harmony harmony, Action<string> log, Action<string> warn)
        {
            MethodInfo start = AccessTools.DeclaredMethod(typeof(ItemLight), "Start", Type.EmptyTypes);
            if (start == null) throw new MissingMethodException("ItemLight.Start");
            _log = log; _warn = warn;
            harmony.Patch(start, prefix: new HarmonyLib.HarmonyMethod(typeof(ItemLightRepair), nameof(StartPrefix)));
        }
        internal static void Audit(GameObject root, string owner)
        {
            if (root == null || string.IsNullOrEmpty(owner) || !ModuleSettings.EnabledFor(owner)) return;
            ItemLight[] lights = root.GetComponentsInChildren<ItemLight>(true);
            // A root with any ItemLight always goes on; otherwise it is tagged only if it holds
            // one of the listed components.
            if (lights.Length == 0 &&
                root.GetComponentsInChildren<UraniumScript>(true).Length == 0 &&
                root.GetComponentsInChildren<PhysGrabCart>(true).Length == 0 &&
                root.GetComponentsInChildren<ItemHealthPack>(true).Length == 0 &&
                root.GetComponentsInChildren<MusicBoxTrap>(true).Length == 0 &&
                root.GetComponentsInChildren<PhotonTransformView>(true).Length == 0 &&
                root.GetComponentsInChildren<PhysGrabObject>(true).Length == 0) return;
            // Reuses an existing tag, so repeated audits update it instead of adding a second
            // component.
            var source = root.GetComponent<ItemVisualSource>() ?? root.AddComponent<ItemVisualSource>();
            source.Owner = owner; source.PrefabName = root.name;
            foreach (ItemLight light in lights) Repair(light, root, owner, source.PrefabName);
        }
        private static bool StartPrefix(ItemLight __instance)
        {
            ItemVisualSource source = __instance.GetComponentInParent<ItemVisualSource>();
            if (source != null && ModuleSettings.EnabledFor(source.Owner))
                return Repair(__instance, source.gameObject, source.Owner, source.PrefabName);
            // With no enabled tag, walks from the light up through its ancestors and repairs
            // against the first whose name maps to an enabled owner; that object becomes the root.
            for (Transform t = __instance.transform; t != null; t = t.parent)
            {
                string owner;
                if (MeleeObservationRepair.Modules.TryGetLightModule(t.gameObject.name, out owner) && ModuleSettings.EnabledFor(owner))
                    return Repair(__instance, t.gameObject, owner, t.gameObject.name);
            }
            return true;
        }
        /// <summary>
        /// The result tells whether ItemLight.Start may run: false for a controller that is already
        /// disabled or gets disabled here. Audit ignores it.
        /// </summary>
        internal static bool Repair(ItemLight controller, GameObject root, string owner, string prefabName)
        {
            if (controller == null || root == null) return true;
            if (!controller.enabled) return false;

            int removed = 0;
            if (controller.meshRenderers == null) controller.meshRenderers = new List<MeshRenderer>();
            // Iterates backwards so RemoveAt never shifts an entry that has not been checked yet.
            for (int i = controller.meshRenderers.Count - 1; i >= 0; i--)
            {
                MeshRenderer renderer = controller.meshRenderers[i];
                if (renderer == null || renderer.sharedMaterial == null ||
                    !renderer.sharedMaterial.HasProperty("_FresnelScale"))
                {
                    controller.meshRenderers.RemoveAt(i);
                    removed++;
                }
            }
            if (removed > 0)
                Report(owner, prefabName, "fresnel", string.Format(
                    "Excluded {0} unsupported glow target(s) from ItemLight's animation list; renderers/materials retained.", removed));

            if (controller.itemLight == null)
            {
                Light[] local = controller.GetComponentsInChildren<Light>(true);
                // Only a single Light under the controller is unambiguous; two or more leave light
                // null.
                Light light = local.Length == 1 ? local[0] : null;
                // For this one owner and prefab, when the controller has no Light of its own, the
                // root's Light is accepted only if it is the only one and is named Point Light.
                if (light == null && local.Length == 0 && owner == "Sangrento.SillyValuables" &&
                    BaseName(prefabName) == "Item Stop Sign")
                {
                    Light[] visual = root.GetComponentsInChildren<Light>(true);
                    if (visual.Length == 1 && visual[0].gameObject.name == "Point Light") light = visual[0];
                }
                if (light != null)
                {
                    controller.itemLight = light;
                    Report(owner, prefabName, "rebind", "Restored ItemLight's missing reference to its existing local Light.");
                }
                else
                {
                    // A later Start prefix call then meets the enabled check above and returns
                    // false.
                    controller.enabled = false;
                    Report(owner, prefabName, "disabled", "Disabled only the invalid ItemLight visual controller: no unambiguous local Light exists. Item/gameplay retained.", true);
                    return false;
                }
            }
            if (controller.lightIntensityCurve == null)
            {
                controller.lightIntensityCurve = AnimationCurve.Linear(0, 0, 1, 1);
                Report(owner, prefabName, "curve", "Restored a missing ItemLight fade curve with a linear fade.");
            }
            return true;
        }
        private static string BaseName(string name)
        {
            // Strips every trailing (Clone) of 7 characters, trimming after each: "Item Stop Sign
            // (Clone)(Clone)" becomes "Item Stop Sign".
            name = name ?? "";
            while (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7).TrimEnd();
            return name;
        }
        private static void Report(string owner, string prefab, string kind, string message, bool warning = false)
        {
            // HashSet.Add returns false for a key already seen, which silences repeats; a null
            // sink drops the message.
            if (!Reported.Add(owner + "|" + prefab + "|" + kind)) return;
            Action<string> sink = warning ? _warn : _log;
            if (sink != null) sink("[" + owner + "] " + prefab + ": " + message);
        }
    }
}
