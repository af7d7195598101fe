/*
 * Lowers what the local player hears from one gun of another plugin by scaling its Sound objects'
 * Volume and VolumeRandom. Apply binds the setting, resolves the controller type and its four
 * Sound fields by reflection, and patches the controller's Start only if every field is found.
 * Register stores each instance's original values in a weak table and scales them. A setting
 * change calls Refresh, which rescales each registered instance from those originals, so repeated
 * changes never compound.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValuablesPatchpack;

// Player-local presentation tweak for SillyValuables Riff Ripper only. It changes the audio
// components' source volumes, stores the original values per component,
// and leaves item data, prefab data, gameplay damage and other SillyValuables guns untouched.
internal static class ItemAudioTweak
{
    /// <summary>
    /// Apply requires every name here to resolve to a Sound field, so _sounds has exactly this
    /// length and order.
    /// </summary>
    private static readonly string[] SoundFields = { "soundShoot", "soundShootGlobal", "soundNoAmmoClick", "soundHit" };
    /// <summary>
    /// Keyed weakly by component, so entries drop out with destroyed guns; an entry also marks an
    /// instance as already scaled.
    /// </summary>
    private static readonly ConditionalWeakTable<MonoBehaviour, Original> Originals = new();
    private static ConfigEntry<int> _reduction;
    private static FieldInfo[] _sounds;
    private static Type _controller;
    private static Action<string> _log;
    private static bool _reported;

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        _reduction = ModuleSettings.File.Bind("Item audio", "Riff Ripper volume reduction percent", ItemAudioPolicy.DefaultReduction, new ConfigDescription(
            "How much quieter SillyValuables' Riff Ripper sounds to you: firing, hits and the empty click. 65 means 65% quieter; 0 keeps the original volume and 100 mutes it. Only affects what you hear. Changes apply live. Requires the SillyValuables patch master.",
            new AcceptableValueRange<int>(ItemAudioPolicy.MinimumReduction, ItemAudioPolicy.MaximumReduction)));
        if (!Chainloader.PluginInfos.TryGetValue(ItemAudioPolicy.Owner, out var info) || info.Instance == null || !ModuleSettings.SillyEnabled) return;
        _controller = info.Instance.GetType().Assembly.GetType("TiroAutomatico");
        var start = _controller == null ? null : AccessTools.DeclaredMethod(_controller, "Start", Type.EmptyTypes);
        _sounds = _controller == null ? Array.Empty<FieldInfo>() : SoundFields.Select(name => AccessTools.Field(_controller, name)).ToArray();
        if (start == null || _sounds.Length != SoundFields.Length || _sounds.Any(field => field == null || field.FieldType != typeof(Sound)))
        {
            log?.Invoke("Riff Ripper volume tweak inactive: unsupported SillyValuables gun layout; original audio retained.");
            return;
        }
        harmony.Patch(start, postfix: new(typeof(ItemAudioTweak), nameof(Register)));
        _reduction.SettingChanged += (_, _) => Refresh();
    }
    private static void Register(MonoBehaviour __instance)
    {
        // A second capture would record already-reduced volumes as originals, so a repeat Start on
        // the same instance stops here.
        if (__instance == null || Originals.TryGetValue(__instance, out _)) return;
        var source = __instance.GetComponent<ItemVisualSource>();
        if (source == null || !ItemAudioPolicy.Eligible(source.Owner, source.PrefabName) || !ModuleSettings.EnabledFor(source.Owner)) return;
        // OfType drops null field values; Sounds, Volume and VolumeRandom are all built from this
        // one array, so their indices stay aligned.
        var sounds = _sounds.Select(field => field.GetValue(__instance)).OfType<Sound>().ToArray();
        var original = new Original { Sounds = sounds, Volume = sounds.Select(sound => sound.Volume).ToArray(), VolumeRandom = sounds.Select(sound => sound.VolumeRandom).ToArray() };
        Originals.Add(__instance, original); Scale(original);
        // Logged once per session, with the reduction in force at the first registration.
        if (!_reported) { _reported = true; _log?.Invoke("Riff Ripper volume reduced by " + _reduction.Value + "% for this player; original item and prefab retained."); }
    }
    private static void Scale(Original original)
    {
        // Always starts from the stored originals: reduction 65 gives 0.35, so 0.8 becomes 0.28,
        // and returning to 0 restores 0.8 exactly.
        float scale = ItemAudioPolicy.Scale(_reduction.Value);
        for (int i = 0; i < original.Sounds.Length; i++)
        {
            original.Sounds[i].Volume = original.Volume[i] * scale;
            original.Sounds[i].VolumeRandom = original.VolumeRandom[i] * scale;
        }
    }
    private static void Refresh()
    {
        // Inactive objects are included so hidden guns also follow the new value; controllers
        // without an entry are skipped.
        foreach (var found in UnityEngine.Object.FindObjectsByType(_controller, FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (found is MonoBehaviour audio && Originals.TryGetValue(audio, out var original)) Scale(original);
    }
    private sealed class Original { internal Sound[] Sounds; internal float[] Volume, VolumeRandom; }
}
internal static class ItemAudioPolicy
{
    internal const string Owner = "Sangrento.SillyValuables", Prefab = "Item Gun Riff Ripper";
    internal const int DefaultReduction = 65, MinimumReduction = 0, MaximumReduction = 100;
    internal static bool Eligible(string owner, string prefab) { return owner == Owner && prefab == Prefab; }
    /// <summary>
    /// Clamps to 0–100 before converting: 65 gives 0.35, 150 gives 0, -10 gives 1.
    /// </summary>
    internal static float Scale(int reduction) { return 1f - Math.Max(MinimumReduction, Math.Min(MaximumReduction, reduction)) / 100f; }
}
