/*
 * Adds two narrow repairs for components of attributed sources: a finalizer on
 * PhotonTransformView.NetworkWriteUpdateRequired that refills a missing Rigidbody cache, and a
 * postfix on MusicBoxTrap.Start that supplies a missing loop AudioSource. Apply installs each
 * patch only when its method and reflected field are found with the expected types. Both share the
 * Reported table, which keeps NetworkFailure from handling a view twice and limits each component
 * to one log line.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class SourceComponentRepairs
    {
        private static Action<string> _log;
        /// <summary>
        /// Weak keys drop entries with their components; the presence of a key alone marks a
        /// component as handled.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, Report> Reported = new ConditionalWeakTable<Component, Report>();
        private static readonly FieldInfo Body = typeof(Photon.Pun.PhotonTransformView).GetField("rb", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo Music = typeof(MusicBoxTrap).GetField("MusicBoxMusic", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private sealed class Report { }

        internal static void Apply(Harmony harmony, Action<string> log)
        {
            _log = log;
            MethodInfo networkWrite = typeof(Photon.Pun.PhotonTransformView).GetMethod("NetworkWriteUpdateRequired", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (networkWrite != null && Body?.FieldType == typeof(Rigidbody))
                harmony.Patch(networkWrite, finalizer: new HarmonyMethod(typeof(SourceComponentRepairs), nameof(NetworkFailure)));
            MethodInfo start = typeof(MusicBoxTrap).GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (start != null && Music?.FieldType == typeof(Sound))
                harmony.Patch(start, postfix: new HarmonyMethod(typeof(SourceComponentRepairs), nameof(MusicStart)));
        }

        // Only an attributed source whose module is enabled may be repaired;
        // the semibotrpg sources never are.
        internal static bool Allowed(ItemVisualSource source) =>
            source != null && !string.IsNullOrEmpty(source.Owner) &&
            source.Owner != "rpgmod.semibotrpg" && source.Owner != "nakeem.semibotrpg" &&
            ModuleSettings.EnabledFor(source.Owner);

        private static Exception NetworkFailure(Photon.Pun.PhotonTransformView __instance, Exception __exception)
        {
            // Acts only on a NullReferenceException raised while the rb cache is null or holds a
            // destroyed Rigidbody; anything else passes through.
            if (!(__exception is NullReferenceException) || __instance == null || (Body.GetValue(__instance) is Rigidbody alive && alive != null))
                return __exception;
            if (Reported.TryGetValue(__instance, out _))
                return __exception; // Idempotent, diagnostic-sparse repair.
            ItemVisualSource source = __instance.GetComponentInParent<ItemVisualSource>();
            // An attributed but disallowed source is marked handled, with no log and no repair.
            if (source != null && !Allowed(source)) { Reported.Add(__instance, new Report()); return __exception; }
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            // Allowed(null) is false, so an unattributed view is never repaired, and it is logged
            // only when ComponentDiagnostics is on.
            bool repaired = Allowed(source) && body != null;
            // Only a Rigidbody on the same GameObject is used; the current exception is still
            // returned, so Harmony rethrows it.
            if (repaired) Body.SetValue(__instance, body);
            Reported.Add(__instance, new Report());
            if (source != null || ModuleSettings.ComponentDiagnostics)
                _log?.Invoke("Photon transform failure on " + __instance.gameObject.name + " (source " + (source?.Owner ?? "unattributed") + "): " + (repaired ? "rebound its existing same-object Rigidbody cache; original exception retained." : "missing Rigidbody cache; no safe source-owned same-object repair. Original exception retained."));
            return __exception;
        }

        private static void MusicStart(MusicBoxTrap __instance)
        {
            // Nothing to do when the loop Source is already set or the Sound has no clips.
            if (__instance == null || !(Music.GetValue(__instance) is Sound sound) || sound.Source != null || sound.Sounds == null || sound.Sounds.Length == 0)
                return;
            ItemVisualSource source = __instance.GetComponentInParent<ItemVisualSource>();
            if (source != null && !Allowed(source)) return;
            AudioSource[] sources = __instance.GetComponents<AudioSource>();
            // Exactly one AudioSource on the object must serve as the template; with none or
            // several, nothing is added.
            bool repaired = Allowed(source) && sources.Length == 1 && sound.Sounds != null && sound.Sounds.Length > 0;
            if (repaired)
            {
                // The loop gets its own child object; with worldPositionStays false, its zero
                // local position places it at the trap.
                GameObject holder = new GameObject("PatchAndTweak Music Loop");
                holder.transform.SetParent(__instance.transform, false);
                AudioSource loop = holder.AddComponent<AudioSource>();
                // The single existing AudioSource is the settings template for the new one, which
                // then becomes the Sound's Source.
                DandyUraniumRepair.CopySettings(sources[0], loop);
                sound.Source = loop;
            }
            // Logs at most once per trap, only for attributed traps or with ComponentDiagnostics
            // on, whether or not a repair was made.
            if (!Reported.TryGetValue(__instance, out _) && (source != null || ModuleSettings.ComponentDiagnostics))
            { Reported.Add(__instance, new Report()); _log?.Invoke("Music box " + __instance.gameObject.name + " (source " + (source?.Owner ?? "unattributed") + "): " + (repaired ? "restored a dedicated loop source from its unique same-object authored audio settings; trap behavior retained." : "missing loop source, without an unambiguous source-owned same-object template; original behavior retained.")); }
        }
    }
}
