/*
 * Repairs uranium items whose looping sound or radiation-cloud collider is missing, but only for
 * items that resolve to a known asset module. Apply first looks up an optional REPOLib
 * audio-routing helper. It patches Start or Awake with RepairLoop only when the IL of Update and
 * Sound.PlayLoop matches what RepairLoop depends on, and it adds FinishCloud as a finalizer on
 * Cloud. RepairLoop either gives the Sound a new AudioSource copied from the geiger source, or
 * empties its playlist so that PlayLoop returns at once. Report logs each owner, prefab and repair
 * kind once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class DandyUraniumRepair
{
    /// <summary>
    /// Keys of the form "owner|prefab|kind" that have already been logged; Report stops adding keys
    /// once there are 128.
    /// </summary>
    private static readonly HashSet<string> Reported = [];
    private static Action<string>? _log;
    /// <summary>
    /// Delegate to REPOLib's FixAudioMixerGroups(GameObject). It stays null when that overload is
    /// missing or does not return void, and the routing step is then skipped.
    /// </summary>
    private static Action<GameObject>? _fixAudio;

    internal static void Apply(Harmony harmony, Assembly? repo, Action<string> log)
    {
        // Without the REPOLib assembly nothing is patched, including the cloud finalizer.
        if (repo == null) return;
        _log = log;
        var route = repo.GetType("REPOLib.Modules.Utilities")?.GetMethod("FixAudioMixerGroups", BindingFlags.Static | BindingFlags.Public, null, CallingConventions.Any, [typeof(GameObject)], null);
        if (route?.ReturnType == typeof(void)) _fixAudio = AccessTools.MethodDelegate<Action<GameObject>>(route);

        var update = AccessTools.DeclaredMethod(typeof(UraniumScript), nameof(UraniumScript.Update));
        var playLoop = AccessTools.DeclaredMethod(typeof(Sound), nameof(Sound.PlayLoop), [typeof(bool), typeof(float), typeof(float), typeof(float), typeof(float)]);
        // The loop repair is installed only when HasLoop confirms both IL shapes, so a changed
        // game build leaves the loop untouched.
        if (update != null && playLoop != null && HasLoop(update, playLoop))
        {
            var start = typeof(UraniumScript).GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            var awake = typeof(UraniumScript).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            var repair = new HarmonyMethod(typeof(DandyUraniumRepair), nameof(RepairLoop));
            // Start is preferred and patched as a prefix, so the repair runs before the
            // component's own Start body. Awake is the fallback and is patched as a postfix. Both
            // lookups require a parameterless method declared on UraniumScript.
            if (start?.ReturnType == typeof(void)) harmony.Patch(start, prefix: repair);
            else if (awake?.ReturnType == typeof(void)) harmony.Patch(awake, postfix: repair);
            else log?.Invoke("Uranium loop repair unavailable: the game's initialization changed.");
        }
        var cloud = AccessTools.DeclaredMethod(typeof(UraniumScript), "Cloud");
        // This finalizer is added whether or not the loop check passed.
        if (cloud != null) harmony.Patch(cloud, finalizer: new HarmonyMethod(typeof(DandyUraniumRepair), nameof(FinishCloud)));
    }

    /// <summary>
    /// Finds the first instruction in Update whose operand is PlayLoop and requires the instruction
    /// eight before it to load uraniumSoundLoop. A missing call gives index -1 and fails the index
    /// &lt; 8 test. It then checks that PlayLoop begins with ldarg.0, ldfld Sounds, ldlen, brtrue,
    /// ret, meaning it returns when Sounds has length zero.
    /// </summary>
    private static bool HasLoop(MethodInfo update, MethodInfo loop)
    {
        var body = PatchProcessor.ReadMethodBody(update).ToArray();
        var index = Array.FindIndex(body, i => Equals(i.Value, loop));
        if (index < 8 || body[index - 8].Key != OpCodes.Ldfld || !Equals(body[index - 8].Value, typeof(UraniumScript).GetField("uraniumSoundLoop"))) return false;
        var first = PatchProcessor.ReadMethodBody(loop).Take(5).ToArray();
        return first.Length == 5 && first[0].Key == OpCodes.Ldarg_0 && first[1].Key == OpCodes.Ldfld &&
            Equals(first[1].Value, typeof(Sound).GetField(nameof(Sound.Sounds))) &&
            first[2].Key == OpCodes.Ldlen && (first[3].Key == OpCodes.Brtrue || first[3].Key == OpCodes.Brtrue_S) && first[4].Key == OpCodes.Ret;
    }

    /// <summary>
    /// Harmony finalizer: returning null swallows the exception and returning __exception rethrows
    /// it. Only a NullReferenceException on a live instance with no hurtCollider is swallowed, in
    /// which case the particles are played and their object is destroyed after 10 seconds.
    /// </summary>
    internal static Exception? FinishCloud(Exception __exception, UraniumScript __instance, ParticleSystem ___uraniumCloudParticles)
    {
        if (!(__exception is NullReferenceException) || __instance == null || __instance.hurtCollider != null) return __exception;
        var source = __instance.GetComponentInParent<ItemVisualSource>();
        // && binds tighter than ||, so this reads: no source, or an owner that is neither
        // DandyOwner nor PatisewOwner, or a module disabled in settings.
        if (source == null || source.Owner != KnownAssetModules.DandyOwner && source.Owner != KnownAssetModules.PatisewOwner || !ModuleSettings.EnabledFor(source.Owner)) return __exception;
        if (___uraniumCloudParticles != null) { ___uraniumCloudParticles.Play(); UnityEngine.Object.Destroy(___uraniumCloudParticles.gameObject, 10f); }
        Report(source, "cloud", "Has no radiation cloud collider, so it broke without one; the rest of the break now finishes.");
        return null;
    }

    internal static void RepairLoop(UraniumScript __instance)
    {
        // Instant uranium is skipped.
        if (__instance == null || __instance.instant) return;
        var sound = __instance.uraniumSoundLoop;
        // Returns when there is no Sound, when the playlist is an empty array (already muted), or
        // when both the playlist and the Source exist. Only two cases continue: a null playlist,
        // or a non-empty playlist with a null Source.
        if (sound == null || sound.Sounds?.Length == 0 || sound.Sounds != null && sound.Source != null) return;
        var source = __instance.GetComponentInParent<ItemVisualSource>(true);
        if (!SourceComponentRepairs.Allowed(source)) return;
        // A null array would make the ldlen at the start of PlayLoop throw. An empty array makes
        // PlayLoop return instead.
        if (sound.Sounds == null) { sound.Sounds = []; Report(source!, "empty", "Restored a missing loop playlist as an empty list."); return; }

        // Inactive children are included. A template is used only when exactly one AudioSource is
        // found; zero or several lead to the muted branch.
        var geiger = __instance.geigerLoopObject == null ? [] : __instance.geigerLoopObject.GetComponentsInChildren<AudioSource>(true);
        var template = geiger.Length == 1 ? geiger[0] : null;
        if (template != null)
        {
            var created = CreateLoopSource(__instance.transform, template, "PatchAndTweak Uranium Loop");
            sound.Source = created;
            // Routing is attempted only when a mixer group was copied. If it throws, the error is
            // logged and the new Source is kept.
            try { if (created.outputAudioMixerGroup != null) _fixAudio?.Invoke(created.gameObject); }
            catch (Exception error) { Report(source!, "routing", "Audio routing repair unavailable: " + error.GetBaseException().Message); }
            Report(source!, "source", "Restored a dedicated loop AudioSource using the authored geiger audio settings; native radiation behavior retained.");
        }
        else { sound.Sounds = []; Report(source!, "muted", "Missing loop source and no unique audio template: disabled only the invalid loop playlist; item/radiation behavior retained."); }
    }

    /// <summary>
    /// The holder is parented with worldPositionStays false, so it sits at the parent's local
    /// origin and moves with the uranium object.
    /// </summary>
    internal static AudioSource CreateLoopSource(Transform parent, AudioSource template, string name)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(parent, false);
        var created = holder.AddComponent<AudioSource>();
        CopySettings(template, created);
        return created;
    }

    /// <summary>
    /// Copies mixing, 3D and bypass settings, but not the clip. playOnAwake is forced off. A custom
    /// curve is copied only when the template returns one.
    /// </summary>
    internal static void CopySettings(AudioSource from, AudioSource to)
    {
        to.playOnAwake = false; to.outputAudioMixerGroup = from.outputAudioMixerGroup; to.volume = from.volume; to.pitch = from.pitch;
        to.panStereo = from.panStereo; to.spatialBlend = from.spatialBlend; to.reverbZoneMix = from.reverbZoneMix; to.dopplerLevel = from.dopplerLevel;
        to.spread = from.spread; to.minDistance = from.minDistance; to.maxDistance = from.maxDistance; to.rolloffMode = from.rolloffMode;
        to.priority = from.priority; to.bypassEffects = from.bypassEffects; to.bypassListenerEffects = from.bypassListenerEffects;
        to.bypassReverbZones = from.bypassReverbZones; to.spatialize = from.spatialize; to.spatializePostEffects = from.spatializePostEffects;
        to.ignoreListenerPause = from.ignoreListenerPause; to.ignoreListenerVolume = from.ignoreListenerVolume; to.velocityUpdateMode = from.velocityUpdateMode;
        foreach (var type in new[] { AudioSourceCurveType.CustomRolloff, AudioSourceCurveType.SpatialBlend, AudioSourceCurveType.ReverbZoneMix, AudioSourceCurveType.Spread })
        { var curve = from.GetCustomCurve(type); if (curve != null) to.SetCustomCurve(type, curve); }
    }

    private static void Report(ItemVisualSource source, string kind, string message)
    {
        // Duplicate keys are logged once. Once 128 keys are stored, new keys are neither stored
        // nor logged. This relies on _log having been set in Apply.
        if (Reported.Count < 128 && Reported.Add(source.Owner + "|" + source.PrefabName + "|" + kind)) _log!($"[{source.Owner}] {source.PrefabName}: {message}");
    }
}
