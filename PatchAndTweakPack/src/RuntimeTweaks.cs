/*
 * Installs three independent runtime adjustments through Harmony, each with an `Apply` that binds
 * its settings and patches game or loader methods. `LoggingPerformance` hooks the BepInEx and
 * Unity log paths and hands each message to a shared `RepeatLogPolicy`, which decides whether the
 * call may run. Its `Update` drains the policy into console summaries and a background file
 * writer. `LoadingVoicePriority` follows `LoadingUI` start and stop calls. While a loading screen
 * owns the session, it lowers Unity's background-loading priority and raises known voice
 * `AudioSource`s to the top priority, then restores the saved values. `ParticleDestroyRepair`
 * patches `DestroyParticles` only if its IL matches an expected shape, and lets it run on a copy
 * of the particle array with missing entries removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;


namespace ValuablesPatchpack;

/// <summary>
/// Harmony hooks read the static fields, possibly from any thread that logs. The instance fields
/// (writer, saved stack settings, timers) are used only by this component's `Update` and
/// `OnDestroy`.
/// </summary>
internal sealed class LoggingPerformance : MonoBehaviour
{
    /// <summary>
    /// Monotonic clock that starts at type initialisation. The policy's time windows and the
    /// `Update` throttle both use its elapsed seconds, so Unity's time scale has no effect on them.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    static ConfigEntry<bool> _lighter;
    static ConfigEntry<bool> _coalesce;
    static ConfigEntry<bool> _save;
    static RepeatLogPolicy _policy;
    static Action<string> _log;
    /// <summary>
    /// Set per thread while `Say` logs a summary. Every hook then lets the call through, so this
    /// component's own output is never coalesced.
    /// </summary>
    [ThreadStatic] static bool _bypass;
    /// <summary>
    /// Per-thread count of managed Unity log calls whose prefix allowed them. `NativeUnityLog` uses
    /// it to recognise the native echo of a call that was already judged.
    /// </summary>
    [ThreadStatic] static int _unityDepth;
    RepeatLogWriter _writer;
    StackTraceLogType _oldLog;
    StackTraceLogType _oldWarning;
    /// <summary>
    /// True while this component has set the Log and Warning stack types to None; `_oldLog` and
    /// `_oldWarning` hold the values to put back.
    /// </summary>
    bool _changedStacks;
    /// <summary>
    /// Once a writer reports failure, no new writer is created for the rest of the session.
    /// </summary>
    bool _writerFailed;
    bool _reportedDrops;
    /// <summary>
    /// `Clock` time at which the next `Update` pass may run.
    /// </summary>
    double _next;

    internal static void Apply(Harmony harmony, GameObject host, Action<string> log)
    {
        _log = log;
        _lighter = ModuleSettings.File.Bind("Performance", "Lighter routine logging", true,
            "Omit stack traces for ordinary Unity messages and warnings. Errors, assertions and exceptions keep their stack traces. Personal setting; reversible while playing.");
        _coalesce = ModuleSettings.File.Bind("Performance", "Coalesce repeated logs", true,
            "Show the first three identical messages from each source every five seconds, then one repeat summary. New messages and distinct exception stacks remain visible. Does not prevent exceptions or change gameplay. Personal setting.");
        _save = ModuleSettings.File.Bind("Performance", "Save repeat reports", true,
            "Save suppressed repeat counts, source, severity and the full message/exception stack in BepInEx/patchandtweakpack-log-repeats.log. Bounded rotating files, written by an idle background writer rather than on each log call. Requires Coalesce repeated logs. Personal setting.");
        // `Allow` also copes with a null policy, the state `OnDestroy` leaves behind.
        _policy = new RepeatLogPolicy();
        // A prefix that returns false skips `ManualLogSource.Log`, so the message is dropped
        // entirely.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ManualLogSource), nameof(ManualLogSource.Log), new[] { typeof(LogLevel), typeof(object) }),
            prefix: new HarmonyMethod(typeof(LoggingPerformance), nameof(BepLog)));
        // Managed Unity log calls reach DebugLogHandler.LogFormat; LogException separately
        // covers managed exceptions.
        var handler = typeof(UnityEngine.Debug).Assembly.GetType("UnityEngine.DebugLogHandler", true);
        // Harmony runs the finalizer whether the original ran, was skipped or threw. `__state`
        // tells it whether the prefix incremented `_unityDepth`.
        harmony.Patch(AccessTools.DeclaredMethod(handler, nameof(ILogHandler.LogFormat), new[] { typeof(LogType), typeof(UnityEngine.Object), typeof(string), typeof(object[]) }),
            prefix: new HarmonyMethod(typeof(LoggingPerformance), nameof(UnityLog)), finalizer: new HarmonyMethod(typeof(LoggingPerformance), nameof(AfterUnity)));
        harmony.Patch(AccessTools.DeclaredMethod(handler, nameof(ILogHandler.LogException), new[] { typeof(Exception), typeof(UnityEngine.Object) }),
            prefix: new HarmonyMethod(typeof(LoggingPerformance), nameof(UnityException)), finalizer: new HarmonyMethod(typeof(LoggingPerformance), nameof(AfterUnity)));
        // BepInEx's receiver for native Unity log messages, when it exists.
        var nativeLog = AccessTools.DeclaredMethod(typeof(UnityLogSource), "OnUnityLogMessageReceived", new[] { typeof(string), typeof(string), typeof(LogType) });
        // Without this receiver, native-only messages are simply not coalesced.
        if (nativeLog != null)
            harmony.Patch(nativeLog, prefix: new HarmonyMethod(typeof(LoggingPerformance), nameof(NativeUnityLog)));
        // The added component drives the periodic flush and the stack-trace setting.
        host.AddComponent<LoggingPerformance>();
    }

    /// <summary>
    /// Returns true to let the log call proceed. The two statics are read once into locals so that
    /// `OnDestroy` nulling them cannot cause a null dereference between the check and the call.
    /// </summary>
    static bool Allow(string source, string severity, string message)
    {
        // If the switch is turned off while playing, live suppression stops.
        var policy = _policy;
        var coalesce = _coalesce;
        if (!_bypass && coalesce != null && coalesce.Value && policy != null)
            return policy.Allow(source, severity, message, Clock.Elapsed.TotalSeconds);
        return true;
    }

    /// <summary>
    /// Only string payloads are sampled; for example, logging the integer 42 always passes through
    /// unchanged.
    /// </summary>
    static bool BepLog(ManualLogSource __instance, LogLevel level, object data)
    {
        // Source "Unity Log" is also the native Debug.Log path; leave it to the Unity hooks
        // so a message is not sampled twice.
        if (__instance.SourceName == "Unity Log")
            return true;
        return !(data is string message) || Allow(__instance.SourceName, level.ToString(), message);
    }

    /// <summary>
    /// Records in `state` whether the original will run, and increments the depth only in that
    /// case. `AfterUnity` therefore decrements exactly once per allowed call.
    /// </summary>
    static bool EnterUnity(bool allow, out bool state)
    {
        state = allow;
        if (allow) _unityDepth++;
        return allow;
    }

    /// <summary>
    /// Formats other than a plain message or a single-string `"{0}"` leave `message` null and pass
    /// unsampled. For example, `LogFormat("{0} of {1}", a, b)` at Log level is always shown.
    /// </summary>
    static bool UnityLog(LogType logType, string format, object[] args, out bool __state)
    {
        if (_bypass || _coalesce?.Value != true)
            return EnterUnity(true, out __state);
        // Only plain messages and single "{0}" string formats are unwrapped; the exact original
        // text is compared.
        string message = args == null || args.Length == 0 ? format
            : format == "{0}" && args.Length == 1 && args[0] is string s ? s : null;
        // Error-level calls with other formats get a second chance through `FormatRpcError`. A
        // null result still lets the call through.
        if (message == null && logType == LogType.Error)
            message = RepeatLogPolicy.FormatRpcError(format, args);
        // Skipping `LogFormat` here also stops the native forwarding, so the message is judged
        // only once.
        return EnterUnity(message == null || Allow("Unity", logType.ToString(), message), out __state);
    }

    // UnityEngine.Debug.LogException routes here. If formatting itself fails, never abort the
    // true log call.
    static bool UnityException(Exception exception, out bool __state)
    {
        // A null exception is left for Unity to handle as it normally would.
        if (exception == null || _bypass || _coalesce?.Value != true)
            return EnterUnity(true, out __state);
        // `ToString` includes the stack trace, so the same exception type thrown from different
        // places counts as different messages.
        try { return EnterUnity(Allow("Unity", "Exception", exception.ToString()), out __state); }
        catch { return EnterUnity(true, out __state); }
    }

    /// <summary>
    /// Returns `__exception` unchanged so that any error from the original still propagates. The
    /// `&gt; 0` guard keeps the counter from going negative.
    /// </summary>
    static Exception AfterUnity(bool __state, Exception __exception)
    {
        if (__state && _unityDepth > 0) _unityDepth--;
        return __exception;
    }

    /// <summary>
    /// Runs only for native messages that reach BepInEx without passing through a managed hook on
    /// this thread.
    /// </summary>
    static bool NativeUnityLog(string message, string stackTrace, LogType type)
    {
        // The LogFormat hook above owns suppression for managed calls; nested dispatch from it
        // passes through here unchanged.
        if (_bypass || _unityDepth > 0 || _coalesce?.Value != true) return true;

        // Bounded fallback for native messages that bypass the managed hooks.
        if (message == null || message.Length + (stackTrace?.Length ?? 0) > RepeatLogPolicy.MaxText) return true;
        // The stack trace is part of the compared text. Identical text from two call sites
        // therefore stays as two separate messages.
        string text = string.IsNullOrEmpty(stackTrace) ? message : message + "\nStack trace:\n" + stackTrace;
        return Allow("Unity native forwarding", type.ToString(), text);
    }

    void Update()
    {
        // Limits the work to at most one pass per second of `Clock` time.
        if (Clock.Elapsed.TotalSeconds < _next) return;
        _next = Clock.Elapsed.TotalSeconds + 1; // the policy independently waits five seconds
        // Reapplying the setting on every pass lets a change made while playing take effect within
        // a second.
        SetStacks(_lighter.Value);
        Flush(false);
    }

    /// <summary>
    /// Does nothing when already in the requested state, so the originals saved on the first switch
    /// are never overwritten with None.
    /// </summary>
    void SetStacks(bool lighter)
    {
        if (lighter == _changedStacks) return;
        if (lighter)
        {
            _oldLog = Application.GetStackTraceLogType(LogType.Log);
            _oldWarning = Application.GetStackTraceLogType(LogType.Warning);
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
        }
        else
        {
            // Restores a level only if it is still None, so a value that other code set in the
            // meantime is kept.
            if (Application.GetStackTraceLogType(LogType.Log) == StackTraceLogType.None) Application.SetStackTraceLogType(LogType.Log, _oldLog);
            if (Application.GetStackTraceLogType(LogType.Warning) == StackTraceLogType.None) Application.SetStackTraceLogType(LogType.Warning, _oldWarning);
        }
        _changedStacks = lighter;
    }

    void Flush(bool force)
    {
        // The second argument is true on shutdown and whenever coalescing is switched off.
        var reports = _policy.Drain(Clock.Elapsed.TotalSeconds, force || !_coalesce.Value);
        if (_save.Value && reports.Count > 0)
        {
            // Create/open the writer only if a repeated message had to be retained. Lazy startup
            // avoids paying file-worker startup cost for messages that are never suppressed.
            if (_writer == null && !_writerFailed)
                _writer = new RepeatLogWriter(Path.Combine(Paths.BepInExRootPath, "patchandtweakpack-log-repeats.log"));
            // `_writer` can still be null here if the writer had failed earlier.
            foreach (var r in reports)
                _writer?.Enqueue($"{DateTime.UtcNow:O} | {r.Source} | {r.Severity} | suppressed={r.Suppressed}{Environment.NewLine}{r.Text}{Environment.NewLine}");
        }
        else if (!_save.Value && _writer != null)
        {
            // Turning saving off closes the file. Turning it back on opens a new writer on the
            // next report, unless the writer had failed.
            _writer.Dispose();
            _writer = null;
        }
        // A failed writer is disposed and never reopened, while drops alone keep the writer
        // running. The warning is printed only once for this component.
        if (_writer != null && (_writer.Failed || _writer.Dropped > 0))
        {
            if (_writer.Failed)
            {
                _writerFailed = true;
                _writer.Dispose();
                _writer = null;
            }
            if (!_reportedDrops)
            {
                _reportedDrops = true;
                Say("Repeat report writer unavailable or full; console samples remain visible. Check disk space/permissions.");
            }
        }
        // Without drained reports, no summary is printed.
        if (reports.Count == 0) return;
        // Example: reports with 10 and 4 suppressed give "Repeated logs: 14 duplicates across 2
        // messages"; at most three reports are previewed.
        long total = reports.Sum(r => r.Suppressed);
        string sample = string.Join(" | ", reports.Take(3).Select(r => r.Source + "/" + r.Severity + ": " + Preview(r.Text)));
        Say("Repeated logs: " + total + " duplicates across " + reports.Count + " messages; " + sample + (_save.Value ? ". Details: BepInEx/patchandtweakpack-log-repeats.log" : ". Repeat reports are disabled."));
    }

    /// <summary>
    /// Keeps only the first line, cut to 180 characters. For example, a single 200-character line
    /// becomes its first 180 characters followed by "...".
    /// </summary>
    static string Preview(string text)
    {
        int cut = text.IndexOfAny(new[] { '\r', '\n' });
        if (cut >= 0) text = text.Substring(0, cut);
        return text.Length <= 180 ? text : text.Substring(0, 180) + "...";
    }

    static void Say(string text)
    {
        // Restoring the previous value, rather than false, keeps an outer bypass in force if calls
        // are nested.
        bool old = _bypass; _bypass = true; try { _log?.Invoke(text); } finally { _bypass = old; }
    }

    /// <summary>
    /// The `finally` block runs even if `Flush` throws. Clearing `_coalesce` and `_policy` turns
    /// every hook into a pass-through.
    /// </summary>
    void OnDestroy()
    {
        // Normal exit/reload returns Unity's original stack preference.
        try { SetStacks(false); Flush(true); }
        finally { _coalesce = null; _policy = null; _writer?.Dispose(); }
    }
}

/// <summary>
/// Static hooks reach the single live component through `_self`; all restoration happens on that
/// instance.
/// </summary>
internal sealed class LoadingVoicePriority : MonoBehaviour
{
    static ConfigEntry<bool> _spread;
    static ConfigEntry<bool> _voice;
    static LoadingVoicePriority _self;
    /// <summary>
    /// Accessor for the private `audioSource` field of `PlayerVoiceChat`.
    /// </summary>
    static AccessTools.FieldRef<PlayerVoiceChat, AudioSource> _audio;
    /// <summary>
    /// Weak references, so the list does not hold the sources itself. Destroyed Unity objects also
    /// compare equal to null and are pruned.
    /// </summary>
    readonly List<WeakReference<AudioSource>> _sources = new List<WeakReference<AudioSource>>();
    /// <summary>
    /// Pre-loading priority of each source raised to 0; an entry exists only while that source's
    /// priority is raised.
    /// </summary>
    readonly Dictionary<AudioSource, int> _priorities = new Dictionary<AudioSource, int>();
    /// <summary>
    /// The `LoadingUI` whose start began the current session. Only its stop or destruction
    /// restores.
    /// </summary>
    LoadingUI _owner;
    ThreadPriority _originalLoading;
    bool _changedLoading;
    float _next;

    internal static void Apply(Harmony harmony, GameObject host)
    {
        _spread = ModuleSettings.File.Bind("Loading audio", "Spread asset loading work", true,
            "During the loading screen, use Unity's low background-loading priority to reduce asset integration work per frame. May lengthen loading and leave more time for voice/network updates. Cannot interrupt synchronous work by a mod. Restores the prior priority when loading ends. Personal setting; each player controls their own machine.");
        _voice = ModuleSettings.File.Bind("Loading audio", "Prioritize voice playback", true,
            "During loading, give existing player-voice AudioSources the highest playback priority so other sounds are less likely to crowd them out. Restores their original priorities afterward. Does not change voice volume, effects, microphone or network queues. Personal setting; cannot guarantee continuous speech through a blocked frame.");
        _audio = AccessTools.FieldRefAccess<PlayerVoiceChat, AudioSource>("audioSource");
        _self = host.AddComponent<LoadingVoicePriority>();
        // Start and `OnDestroy` run as prefixes, and `StopLoading` and the voice `Start` as
        // postfixes.
        Patch(harmony, typeof(LoadingUI), nameof(LoadingUI.StartLoading), nameof(Begin), true);
        Patch(harmony, typeof(LoadingUI), nameof(LoadingUI.StopLoading), nameof(End), false);
        Patch(harmony, typeof(LoadingUI), "OnDestroy", nameof(End), true);
        Patch(harmony, typeof(PlayerVoiceChat), "Start", nameof(VoiceStarted), false);
    }

    static void Patch(Harmony harmony, Type type, string method, string hook, bool before)
    {
        // Throws unless the target is a parameterless void instance method. A changed game
        // signature therefore fails at `Apply` instead of patching the wrong method.
        var target = AccessTools.DeclaredMethod(type, method, Type.EmptyTypes);
        if (target == null || target.ReturnType != typeof(void) || target.IsStatic) throw new MissingMethodException(type.FullName, method);
        var patch = new HarmonyMethod(typeof(LoadingVoicePriority), hook);
        harmony.Patch(target, prefix: before ? patch : null, postfix: before ? null : patch);
    }

    static void Begin(LoadingUI __instance)
    {
        if (_self == null || __instance == null) return;
        // A different screen starting first undoes the previous screen's changes. A repeated start
        // by the same owner only reapplies, which has no further effect.
        if (_self._owner != __instance)
            _self.Restore();
        _self._owner = __instance;
        _self.ApplyCurrent();
    }

    static void End(LoadingUI __instance)
    {
        // Stop or destruction of a screen that is not the owner is ignored.
        if (_self != null && _self._owner == __instance)
        {
            _self.Restore();
            _self._owner = null;
        }
    }

    static void VoiceStarted(PlayerVoiceChat __instance)
    {
        if (_self == null || __instance == null) return;
        var source = _audio(__instance);
        if (source == null) return;
        _self.Prune();
        foreach (var known in _self._sources)
            if (known.TryGetTarget(out var old) && old == source) return;
        // Past 128 tracked sources, new ones are neither tracked nor prioritised.
        if (_self._sources.Count >= 128) return; // ignore absurd/churning scenes; loading is finite
        _self._sources.Add(new WeakReference<AudioSource>(source));
        // Sources that start outside loading are only tracked; `ApplyCurrent` raises them during a
        // later loading session.
        if (_self._owner != null && _voice.Value)
            _self.Prioritize(source);
    }

    void Update()
    {
        if (Time.unscaledTime < _next) return;
        // Uses unscaled time, so a zero time scale does not stop the check from running.
        _next = Time.unscaledTime + 0.5f;
        Prune();
        // An inactive owner counts as finished in the same way as a missing one.
        if (_owner == null || !_owner.gameObject.activeInHierarchy)
        {
            // The loading screen is gone even if no stop call was seen.
            Restore();
            _owner = null;
            return;
        }
        ApplyCurrent();
    }

    /// <summary>
    /// Reconciles the current state with the settings on each call. Switching a setting off during
    /// loading restores what that setting had changed.
    /// </summary>
    void ApplyCurrent()
    {
        if (_spread.Value && !_changedLoading)
        {
            // The prior priority is saved only on the first change of a session.
            _originalLoading = Application.backgroundLoadingPriority;
            Application.backgroundLoadingPriority = ThreadPriority.Low;
            _changedLoading = true;
        }
        if (!_spread.Value && _changedLoading)
            RestoreLoading();
        if (_voice.Value)
        {
            foreach (var r in _sources)
                if (r.TryGetTarget(out var s) && s != null)
                    Prioritize(s);
        }
        else
            RestoreSources();
    }

    void Prioritize(AudioSource source)
    {
        // Store the first pre-loading value; never compound under repeated Update calls.
        if (_priorities.ContainsKey(source)) return;
        _priorities.Add(source, source.priority);
        source.priority = 0; // Unity: 0 is highest; 128 is the default.
    }

    void Prune()
    {
        _sources.RemoveAll(w => !w.TryGetTarget(out var s) || s == null);
    }

    void RestoreLoading()
    {
        if (!_changedLoading) return;
        // Restores only if the priority is still Low, so a value that other code set meanwhile is
        // kept.
        if (Application.backgroundLoadingPriority == ThreadPriority.Low)
            Application.backgroundLoadingPriority = _originalLoading;
        _changedLoading = false;
    }

    void RestoreSources()
    {
        foreach (var pair in _priorities)
            if (pair.Key != null && pair.Key.priority == 0)
                pair.Key.priority = pair.Value;
        _priorities.Clear();
    }

    void Restore()
    {
        RestoreLoading();
        RestoreSources();
    }

    void OnDestroy()
    {
        Restore();
        // Clears `_self` only if it still points to this instance, so a newer component is not
        // unhooked.
        if (_self == this) _self = null;
    }
}

internal static class ParticleDestroyRepair
{
    static ConfigEntry<bool> _enabled;
    static AccessTools.FieldRef<ParticlesOnDestroy, ParticleSystem[]> _particles;

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        _enabled = ModuleSettings.File.Bind("Game fixes", "Destroyed particle references", true,
            "Skip missing cosmetic particles when an item breaks, so a destroyed/null particle reference cannot abort its destruction event. Valid effects and gameplay remain unchanged. Known mod sources respect their own patch switch. Applies on this machine.");
        var original = AccessTools.DeclaredMethod(typeof(ParticlesOnDestroy), nameof(ParticlesOnDestroy.DestroyParticles), Type.EmptyTypes);
        var field = AccessTools.DeclaredField(typeof(ParticlesOnDestroy), nameof(ParticlesOnDestroy.destroyParticles));
        // If the method or field does not match, no patch is installed and vanilla behaviour
        // stays.
        if (original == null || original.ReturnType != typeof(void) || field?.FieldType != typeof(ParticleSystem[])) return;
        // Apply only to the exact read-only method body of this game version. A future game
        // rewrite or unexpected extra side effect keeps vanilla instead of changing its meaning.
        int loads = 0, gameObjects = 0, transforms = 0, parents = 0, plays = 0;
        // Checks every instruction of the vanilla body; any unexpected store or call returns early
        // without patching.
        foreach (var inst in PatchProcessor.ReadMethodBody(original))
        {
            // Any field load other than `destroyParticles` ends the check.
            if (inst.Key == OpCodes.Ldfld) { if (!Equals(inst.Value, field)) return; loads++; continue; }
            if (inst.Key == OpCodes.Stfld || inst.Key == OpCodes.Stsfld) return;
            if (inst.Key != OpCodes.Call && inst.Key != OpCodes.Callvirt) continue;
            // Only these four calls are allowed. For example, an added `ParticleSystem.Stop` call
            // reaches the final `else` and leaves the method unpatched.
            if (Equals(inst.Value, AccessTools.PropertyGetter(typeof(Component), nameof(Component.gameObject)))) gameObjects++;
            else if (Equals(inst.Value, AccessTools.PropertyGetter(typeof(GameObject), nameof(GameObject.transform)))) transforms++;
            else if (Equals(inst.Value, AccessTools.PropertySetter(typeof(Transform), nameof(Transform.parent)))) parents++;
            else if (Equals(inst.Value, AccessTools.DeclaredMethod(typeof(ParticleSystem), nameof(ParticleSystem.Play), Type.EmptyTypes))) plays++;
            else return;
        }
        // Requires exactly two loads of the array and exactly one of each allowed call.
        if (loads != 2 || gameObjects != 1 || transforms != 1 || parents != 1 || plays != 1) return;
        _particles = AccessTools.FieldRefAccess<ParticlesOnDestroy, ParticleSystem[]>(field);
        _log = log;
        harmony.Patch(original,
            prefix: new HarmonyMethod(typeof(ParticleDestroyRepair), nameof(Before)),
            finalizer: new HarmonyMethod(typeof(ParticleDestroyRepair), nameof(After)));
    }

    /// <summary>
    /// Owner names already logged. At most 64 distinct names are logged, one line each.
    /// </summary>
    static readonly HashSet<string> Reported = new HashSet<string>();
    static Action<string> _log;

    /// <summary>
    /// Carries both arrays from the prefix to the finalizer.
    /// </summary>
    sealed class Saved { internal ParticleSystem[] Original, Filtered; }

    static void Before(ParticlesOnDestroy __instance, out Saved __state)
    {
        __state = null;
        if (!_enabled.Value || __instance == null) return;
        var original = _particles(__instance);
        int valid = 0;
        // A null array continues and is replaced with an empty one; an array with no missing
        // entries keeps `__state` null.
        if (original != null)
        {
            // Unity's null comparison also counts destroyed particle systems as missing.
            foreach (var p in original) if (p != null) valid++;
            // Leave arrays without missing entries untouched.
            if (valid == original.Length) return;
        }
        var source = __instance.GetComponentInParent<ItemVisualSource>();
        // Known mod sources are never changed; other sources defer to their own switch.
        if (source != null && (source.Owner == "rpgmod.semibotrpg" || source.Owner == "interestinglevels.repo" || !SourceComponentRepairs.Allowed(source))) return;
        var filtered = valid == 0 ? Array.Empty<ParticleSystem>() : new ParticleSystem[valid];
        int validCount = 0;
        // Example: `[a, null, b]` gives a valid count of 2 and a filtered array of `[a, b]`.
        if (original != null) foreach (var p in original) if (p != null) filtered[validCount++] = p;
        __state = new Saved { Original = original, Filtered = filtered };
        // The swap lasts only for this call; `After` puts the original array back.
        _particles(__instance) = filtered;
        string owner = source?.Owner ?? "native/unattributed";
        if (Reported.Count < 64 && Reported.Add(owner))
            _log?.Invoke("Particle destruction: skipped missing cosmetic particle references on " + __instance.name + " (" + owner + "). Valid particles and the destruction event continue.");
    }

    static Exception After(ParticlesOnDestroy __instance, Saved __state, Exception __exception)
    {
        // Restores the original only if the field still holds the filtered array, so a replacement
        // made during the call is kept.
        if (__state != null && __instance != null && _particles(__instance) == __state.Filtered) _particles(__instance) = __state.Original;
        return __exception;
    }
}
