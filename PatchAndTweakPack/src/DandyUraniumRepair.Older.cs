/*
 * Repairs uranium pickups from one asset owner whose sound loop has clips but no AudioSource,
 * before UraniumScript.Start runs. When the geiger loop object holds exactly one AudioSource, the
 * prefix creates a child object with a new AudioSource and copies that template's settings onto
 * it. It then assigns the new source to the loop and, if the REPOLib helper was found, passes it
 * through mixer routing. Without a unique template it empties the loop's clip list instead. Apply
 * binds the optional helper and installs the prefix, and Report logs each prefab and outcome once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    /// <summary>
    /// Honor the native uranium loop. Some authored pickups omit a Unity source
    /// while retaining its loop audio list; fail at that clip only rather than
    /// turning every repeatable pickup into a recurring error.
    /// </summary>
    internal static class DandyUraniumRepair
    {
        internal static void Apply(Harmony harmony, System.Reflection.Assembly repo, Action<string> log)
        {
            // Nothing is patched when the module is disabled or no REPOLib assembly was supplied.
            if (!ModuleSettings.DandyEnabled || repo == null) return;
            _log = log;
            // This looks up a public static method taking a GameObject. A missing type or method
            // leaves _fixAudio null, and routing is then skipped.
            var repair = repo.GetType("REPOLib.Modules.Utilities")
                ?.GetMethod("FixAudioMixerGroups", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(GameObject) }, null);
            // The method is bound once as a delegate so the prefix can call it directly.
            if (repair != null) _fixAudio = AccessTools.MethodDelegate<Action<GameObject>>(repair);
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(UraniumScript), "Start", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(DandyUraniumRepair), nameof(Prefix)));
        }

        internal static void Prefix(UraniumScript __instance)
        {
            // The setting is checked again at run time, and instances flagged instant are skipped.
            if (__instance == null || __instance.instant || !ModuleSettings.DandyEnabled) return;
            var source = __instance.GetComponentInParent<ItemVisualSource>();
            // Only items from this single asset owner are touched.
            if (source == null || source.Owner != "asset:SampleCreator:Dandys_World_Items") return;
            var loop = __instance.uraniumSoundLoop;
            // Acts only when the loop exists, has no source and still has at least one clip; a
            // loop that already has a source is left as authored.
            if (loop == null || loop.Source != null || loop.Sounds == null || loop.Sounds.Length == 0) return;

            // Inactive children are included; a missing geiger object yields no candidates.
            var loops = __instance.geigerLoopObject == null
                ? Array.Empty<AudioSource>()
                : __instance.geigerLoopObject.GetComponentsInChildren<AudioSource>(true);
            // Exactly one source counts as a template; zero or several are treated as ambiguous.
            var template = loops.Length == 1 ? loops[0] : null;
            if (template != null)
            {
                var holder = new GameObject("Modlist Uranium Loop");
                // Parenting with worldPositionStays false places the new holder at the script's
                // local origin.
                holder.transform.SetParent(__instance.transform, false);
                var created = holder.AddComponent<AudioSource>();
                CopySettings(template, created);
                // The source is assigned before routing, so the loop keeps it even if the helper
                // throws.
                loop.Source = created;
                try
                {
                    // REPOLib can route explicit mixer names; the copied source
                    // keeps its authored group when that helper is absent.
                    _fixAudio?.Invoke(created.gameObject);
                }
                catch (Exception ex)
                {
                    // A routing failure is logged under its own kind and does not undo the
                    // restored source.
                    Report(source.PrefabName, "routing", "Audio routing repair unavailable: " + ex.GetBaseException().Message);
                }
                Report(source.PrefabName, "source",
                    "Restored a dedicated loop AudioSource using the authored geiger audio settings; native radiation behavior retained.");
                return;
            }

            // With no template, an empty clip list also makes the check above return early on any
            // later call for this loop.
            loop.Sounds = Array.Empty<AudioClip>();
            Report(source.PrefabName, "muted",
                "Missing loop source and no unique audio template: disabled only the invalid loop playlist; item/radiation behavior retained.");
        }

        /// <summary>
        /// Copies mixer group, level, 3D and bypass settings one to one. playOnAwake is forced off
        /// so the created source does not start playing by itself when it wakes.
        /// </summary>
        internal static void CopySettings(AudioSource from, AudioSource to)
        {
            to.playOnAwake = false;
            to.outputAudioMixerGroup = from.outputAudioMixerGroup;
            to.volume = from.volume; to.pitch = from.pitch; to.panStereo = from.panStereo;
            to.spatialBlend = from.spatialBlend; to.reverbZoneMix = from.reverbZoneMix;
            to.dopplerLevel = from.dopplerLevel; to.spread = from.spread;
            to.minDistance = from.minDistance; to.maxDistance = from.maxDistance;
            to.rolloffMode = from.rolloffMode; to.priority = from.priority;
            to.bypassEffects = from.bypassEffects; to.bypassListenerEffects = from.bypassListenerEffects;
            to.bypassReverbZones = from.bypassReverbZones; to.spatialize = from.spatialize;
            to.spatializePostEffects = from.spatializePostEffects; to.ignoreListenerPause = from.ignoreListenerPause;
            to.ignoreListenerVolume = from.ignoreListenerVolume; to.velocityUpdateMode = from.velocityUpdateMode;
            // Only these four custom curve types are copied; a null curve leaves the target's own
            // curve in place.
            foreach (var type in new[] {
                AudioSourceCurveType.CustomRolloff, AudioSourceCurveType.SpatialBlend,
                AudioSourceCurveType.ReverbZoneMix, AudioSourceCurveType.Spread })
            {
                var curve = from.GetCustomCurve(type);
                if (curve != null) to.SetCustomCurve(type, curve);
            }
        }

        private static void Report(string prefab, string kind, string message)
        {
            // Each key pairs a prefab with an outcome kind, so one prefab can log routing, source
            // and muted once each.
            if (Reported.Add(prefab + "|" + kind)) _log?.Invoke("[DandysWorldItems] " + prefab + ": " + message);
        }

        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static Action<string> _log;
        /// <summary>
        /// This stays null when REPOLib's helper is absent.
        /// </summary>
        private static Action<GameObject> _fixAudio;
    }
}
