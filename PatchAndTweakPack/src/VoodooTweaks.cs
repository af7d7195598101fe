/*
 * Adjusts the Voodoo enemy from a separately loaded enemy plugin through Harmony patches that are
 * located by reflection. It lets stuns run their course, caps how many Voodoos level generation
 * creates, and caps doll spawns and per-player doll marks. Apply binds the settings, verifies each
 * reflected field and method, adds one VoodooTweaks component, and installs only the patches whose
 * targets match. The component's Update polls every quarter second: the host derives the effective
 * values from its own settings and publishes them as Photon player properties, and clients copy
 * them from the master client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ValuablesPatchpack;

internal sealed class VoodooTweaks : MonoBehaviour
{
    /// <summary>
    /// Photon custom-property key under which the host publishes a versioned array of { 1, respect
    /// flag, extra seconds }; clients reject any other shape.
    /// </summary>
    const string Key = "DorbeRo.patchandtweakpack.voodoo.v1";
    /// <summary>
    /// Config entries bound by Apply; the patches read them only on the host, and clients use the
    /// published values instead.
    /// </summary>
    static ConfigEntry<bool> _limitEnabled;
    static ConfigEntry<bool> _respect;
    static ConfigEntry<int> _limit;
    static ConfigEntry<float> _extra;
    /// <summary>
    /// The single component added by Apply; the static patches read its state, and when it is null
    /// they run the native code.
    /// </summary>
    static VoodooTweaks _instance;
    /// <summary>
    /// Private fields of the Voodoo AI and its animation controller, checked for their exact types
    /// in Apply before any patch is installed.
    /// </summary>
    static FieldInfo _enemy;
    static FieldInfo _stunned;
    static FieldInfo _controller;
    static FieldInfo _currentState;
    /// <summary>
    /// Field accessors for game types, bound only after all Voodoo checks pass; the stun, selection
    /// and spawn patches depend on them.
    /// </summary>
    static AccessTools.FieldRef<EnemyStateStunned, float> Timer;
    static AccessTools.FieldRef<Enemy, bool> Stunned;
    static AccessTools.FieldRef<EnemyDirector, List<EnemySetup>> Roster;
    static AccessTools.FieldRef<EnemyDirector, List<EnemySetup>> Queue;
    static AccessTools.FieldRef<EnemyDirector, int> Total;
    static AccessTools.FieldRef<LevelGenerator, int> Target;
    /// <summary>
    /// Per-object side data held weakly, so entries vanish with their Voodoo, director or level
    /// generator without any cleanup.
    /// </summary>
    static readonly ConditionalWeakTable<object, Binding> Bindings = new();
    static readonly ConditionalWeakTable<EnemyDirector, Selection> Selections = new();
    static readonly ConditionalWeakTable<LevelGenerator, Counter> Counts = new();
    /// <summary>
    /// Set by WatchRegistration and used by EnemyRegistered to match content that is registered
    /// after startup.
    /// </summary>
    static Type _voodooType;
    static PropertyInfo _contentBundle;
    static PropertyInfo _contentSetup;
    static PropertyInfo _contentSpawns;
    /// <summary>
    /// The Voodoo EnemySetup that the spawn cap compares by reference; while it is null the cap
    /// stays inactive.
    /// </summary>
    EnemySetup _setup;
    /// <summary>
    /// _effective and _extraSeconds are the stun values in force, recomputed by Settings on each
    /// poll; _failed is latched by Update after a settings exception and turns the tweaks off.
    /// </summary>
    bool _effective;
    bool _failed;
    float _extraSeconds;
    float _nextPoll;
    /// <summary>
    /// Room and master actor number the stun values were derived for; Respect ignores the values
    /// once either differs from the live session.
    /// </summary>
    object _room;
    int _host;
    /// <summary>
    /// Last published value string, so the host calls SetCustomProperties only when something
    /// changed or its keys are missing.
    /// </summary>
    string _published;
    Action<string> _log;
    /// <summary>
    /// Cached Voodoo fields, read once per Voodoo object by Get.
    /// </summary>
    sealed class Binding { internal Enemy Enemy; internal EnemyStateStunned Stun; }
    /// <summary>
    /// Count of picks suppressed during one AmountSetup call, later subtracted from the director's
    /// total.
    /// </summary>
    sealed class Selection { internal int Skipped; }
    /// <summary>
    /// Number of Voodoos actually generated by one LevelGenerator.
    /// </summary>
    sealed class Counter { internal int Spawned; }
    /// <summary>
    /// Harmony state passed from BeforeSpawn to AfterSpawn: the counter to bump and the spawn
    /// target before the call.
    /// </summary>
    sealed class SpawnReceipt { internal Counter Counter; internal int Before; }

    /// <summary>
    /// True only on the authoritative side; in multiplayer this also requires being in a room as
    /// master client.
    /// </summary>
    static bool Host => GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer() &&
        (!SemiFunc.IsMultiplayer() || PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient);

    /// <summary>
    /// Binds every setting first, so the entries exist even when the enemy plugin is missing. It
    /// then returns with a log line at the first failed check and leaves the game untouched. The
    /// stun patches need only the Voodoo checks, while the spawn cap also needs the director and
    /// level generator methods. The doll limits are installed last inside their own try, so a
    /// failure there leaves the other tweaks running.
    /// </summary>
    internal static void Apply(Harmony harmony, GameObject owner, Action<string> log)
    {
        _limitEnabled = ModuleSettings.File.Bind("Wesleys Enemies - Voodoo", "Limit spawns", true,
            "Host-controlled. Limit the number of Voodoos generated per mission. Applies on the next level; " +
            "never removes an existing enemy. Requires Wesley's Enemies and its pack master switch.");
        _limit = ModuleSettings.File.Bind("Wesleys Enemies - Voodoo", "Maximum per level", 1,
            new ConfigDescription("Host-controlled. 0 prevents Voodoo from spawning; 1 allows one. Native selection " +
            "chooses other eligible enemies when possible. Counts newly generated Voodoos, not the same enemy " +
            "reappearing.", new AcceptableValueRange<int>(0, 100)));
        _respect = ModuleSettings.File.Bind("Wesleys Enemies - Voodoo", "Respect stuns", true,
            "Host-controlled. Let Voodoo keep the stun duration applied by the game instead of immediately clearing " +
            "it. Prevent its lethal animation hit while stunned. Every player needs this pack for the animation " +
            "guard; clients follow the host regardless of their own switches.");
        _extra = ModuleSettings.File.Bind("Wesleys Enemies - Voodoo", "Extra stun recovery seconds",
            3f, new ConfigDescription(
            "Host-controlled. Extra incapacitation added once to each new Voodoo stun, giving time to move away. " +
            "0 preserves the game's applied duration. Only used with Respect stuns.",
            new AcceptableValueRange<float>(0f, 10f)));
        BindDollLimits("Wesleys Enemies - Voodoo");
        // The enemy types are loaded from the plugin's own assembly at runtime, so this code needs
        // no compile-time reference to it.
        if (!Chainloader.PluginInfos.TryGetValue("WesleysEnemies", out var info) || info.Instance == null) return;
        var asm = info.Instance.GetType().Assembly;
        var voodoo = asm.GetType("WesleysEnemies.AI.Voodoo");
        var controller = asm.GetType("WesleysEnemies.AI.VoodooAnimationController");
        if (voodoo == null || controller == null)
        {
            log?.Invoke("Voodoo tweaks inactive: source types unavailable; native behavior retained.");
            return;
        }
        _enemy = AccessTools.DeclaredField(voodoo, "_enemy");
        _stunned = AccessTools.DeclaredField(voodoo, "_enemyStateStunned");
        _currentState = AccessTools.DeclaredField(voodoo, "CurrentState");
        _controller = AccessTools.DeclaredField(controller, "Controller");
        // The CurrentState enum must parse "Stun" to 8, the value AllowHit compares against; any
        // other layout disables all tweaks.
        if (_enemy?.FieldType != typeof(Enemy) || _stunned?.FieldType != typeof(EnemyStateStunned) ||
            _controller?.FieldType != voodoo || _currentState == null || !_currentState.FieldType.IsEnum ||
            Convert.ToInt32(Enum.Parse(_currentState.FieldType, "Stun")) != 8)
        {
            log?.Invoke("Voodoo tweaks inactive: unsupported source fields; native behavior retained.");
            return;
        }
        var onStun = VoidMethod(voodoo, "OnStun");
        var stateStun = VoidMethod(voodoo, "StateStun");
        var eliminate = VoidMethod(controller, "EliminateTarget");
        if (onStun == null || stateStun == null || eliminate == null)
        {
            log?.Invoke("Voodoo tweaks inactive: unsupported source callbacks; native behavior retained.");
            return;
        }
        // Accessors are bound only after the reflected checks pass; _instance is created before
        // FindSetup because FindSetup stores into it.
        Timer = AccessTools.FieldRefAccess<EnemyStateStunned, float>("stunTimer");
        Stunned = AccessTools.FieldRefAccess<Enemy, bool>("Stunned");
        Roster = AccessTools.FieldRefAccess<EnemyDirector, List<EnemySetup>>("enemyListCurrent");
        Queue = AccessTools.FieldRefAccess<EnemyDirector, List<EnemySetup>>("enemyList");
        Total = AccessTools.FieldRefAccess<EnemyDirector, int>("totalAmount");
        Target = AccessTools.FieldRefAccess<LevelGenerator, int>("EnemiesSpawnTarget");
        _instance = owner.AddComponent<VoodooTweaks>();
        _instance._log = log;
        // A failure here only leaves _setup null, and WatchRegistration below can still supply it
        // later.
        try { _instance.FindSetup(voodoo); }
        catch (Exception e) { log?.Invoke("Voodoo spawn cap asset lookup failed: " + e.GetBaseException().Message); }
        harmony.Patch(onStun, prefix: new HarmonyMethod(typeof(VoodooTweaks), nameof(BeginStun)));
        harmony.Patch(stateStun, prefix: new HarmonyMethod(typeof(VoodooTweaks), nameof(KeepStun)));
        harmony.Patch(eliminate, prefix: new HarmonyMethod(typeof(VoodooTweaks), nameof(AllowHit)));
        var beginSelection = VoidMethod(typeof(EnemyDirector), "AmountSetup");
        var pick = AccessTools.DeclaredMethod(typeof(EnemyDirector), "PickEnemies", new[] { typeof(List<EnemySetup>) });
        var targeted = AccessTools.DeclaredMethod(typeof(LevelGenerator), "EnemySpawnObject",
            new[] { typeof(PrefabRef), typeof(Vector3), typeof(EnemySetup) });
        // All three selection targets must exist with void returns; otherwise the cap is skipped
        // while the stun patches stay installed.
        if (beginSelection != null && pick?.ReturnType == typeof(void) && targeted?.ReturnType == typeof(void))
        {
            // The priorities place EndSelection last among postfixes, Filter last among prefixes
            // and AfterPick first among postfixes, so Filter sees the argument list that other
            // prefixes leave behind.
            harmony.Patch(beginSelection,
                prefix: new HarmonyMethod(typeof(VoodooTweaks), nameof(BeginSelection)),
                postfix: new HarmonyMethod(typeof(VoodooTweaks), nameof(EndSelection)) { priority = Priority.Last });
            harmony.Patch(pick,
                prefix: new HarmonyMethod(typeof(VoodooTweaks), nameof(Filter)) { priority = Priority.Last },
                postfix: new HarmonyMethod(typeof(VoodooTweaks), nameof(AfterPick)) { priority = Priority.First });
            harmony.Patch(targeted,
                prefix: new HarmonyMethod(typeof(VoodooTweaks), nameof(BeforeSpawn)),
                postfix: new HarmonyMethod(typeof(VoodooTweaks), nameof(AfterSpawn)));
            // Needed only when FindSetup found nothing; WatchRegistration returns at once if the
            // setup is already known.
            WatchRegistration(harmony, voodoo);
            if (_instance._setup == null)
                log?.Invoke("Voodoo spawn cap waiting for its exact SDK enemy registration.");
        }
        else log?.Invoke("Voodoo spawn limit inactive: native selection API changed. Stun tweak remains available.");
        try { _instance.InstallDollLimits(harmony, voodoo); }
        catch (Exception e) { log?.Invoke("Voodoo doll limits unavailable: " + e.GetBaseException().Message); }
        log?.Invoke("Voodoo stun tweak ready. Clients follow the host's settings.");
    }

    /// <summary>
    /// Returns the parameterless method declared on the type only if it returns void, else null; a
    /// null type yields null, which lets callers chain optional lookups.
    /// </summary>
    static MethodInfo VoidMethod(Type type, string name)
    {
        var method = type == null ? null :
            AccessTools.DeclaredMethod(type, name, Type.EmptyTypes, null);
        return method?.ReturnType == typeof(void) ? method : null;
    }

    /// <summary>
    /// Looks for Voodoo content already loaded from the enemy bundle. The first asset found under
    /// that name is accepted only when its setup and spawn list each hold exactly one object and
    /// that object carries the Voodoo component. A mismatch ends the search without a setup.
    /// </summary>
    void FindSetup(Type voodoo)
    {
        if (!Chainloader.PluginInfos.TryGetValue("REPOLib", out var info) || info.Instance == null) return;
        var type = info.Instance.GetType().Assembly
            .GetType("REPOLib.Objects.Sdk.EnemyContent");
        if (type == null) return;
        foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
        {
            if (bundle == null || bundle.name != "wesleysenemies_enemyprefabs") continue;
            var content = bundle.LoadAsset("EnemyContentVoodoo", type);
            if (content == null) continue;
            if (type.GetProperty("Setup")?.GetValue(content) is not EnemySetup candidate ||
                type.GetProperty("SpawnObjects")?.GetValue(content) is not System.Collections.IList spawns ||
                candidate.spawnObjects?.Count != 1 || spawns.Count != 1 ||
                spawns[0] is not GameObject loaded || loaded.GetComponentInChildren(voodoo, true) == null) return;
            _setup = candidate;
            return;
        }
    }

    /// <summary>
    /// Postfixes the SDK's static RegisterEnemy so that content registered after Apply can still
    /// supply the setup. The Bundle, Setup and SpawnObjects properties must have the exact expected
    /// types; otherwise nothing is patched and the cap keeps waiting.
    /// </summary>
    static void WatchRegistration(Harmony harmony, Type voodoo)
    {
        if (_instance._setup != null || !Chainloader.PluginInfos.TryGetValue("REPOLib", out var info) || info.Instance == null) return;
        var asm = info.Instance.GetType().Assembly;
        var content = asm.GetType("REPOLib.Objects.Sdk.EnemyContent");
        var enemies = asm.GetType("REPOLib.Modules.Enemies");
        if (content == null || enemies == null) return;
        var register = AccessTools.DeclaredMethod(enemies, "RegisterEnemy", new[] { content });
        _contentBundle = content.GetProperty("Bundle");
        _contentSetup = content.GetProperty("Setup");
        _contentSpawns = content.GetProperty("SpawnObjects");
        if (register?.ReturnType != typeof(void) || !register.IsStatic ||
            _contentBundle?.PropertyType != typeof(AssetBundle) ||
            _contentSetup?.PropertyType != typeof(EnemySetup) ||
            _contentSpawns?.PropertyType != typeof(List<GameObject>)) return;
        _voodooType = voodoo;
        harmony.Patch(register, postfix: new HarmonyMethod(typeof(VoodooTweaks), nameof(EnemyRegistered)));
    }

    /// <summary>
    /// __0 is the registered content argument, checked the same way as in FindSetup: content and
    /// bundle names, one spawn object each, and the Voodoo component on it. The first match wins
    /// and later registrations are ignored once _setup is set. Reflection errors are logged instead
    /// of being thrown into the registering code.
    /// </summary>
    static void EnemyRegistered(object __0)
    {
        var tweaks = _instance;
        if (tweaks == null || tweaks._setup != null || __0 is not UnityEngine.Object content ||
            content == null || content.name != "EnemyContentVoodoo") return;
        try
        {
            if (_contentBundle.GetValue(content) is not AssetBundle bundle || bundle == null ||
                bundle.name != "wesleysenemies_enemyprefabs") return;
            var setup = _contentSetup.GetValue(content) as EnemySetup;
            var spawns = _contentSpawns.GetValue(content) as List<GameObject>;
            if (setup == null || setup.spawnObjects?.Count != 1 || spawns?.Count != 1 ||
                spawns[0] == null || spawns[0].GetComponentInChildren(_voodooType, true) == null) return;
            tweaks._setup = setup;
            tweaks._log?.Invoke("Voodoo spawn cap ready after SDK enemy registration. The host controls the limit.");
        }
        catch (Exception e)
        {
            tweaks._log?.Invoke("Voodoo SDK content lookup failed: " + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Creates the binding on first use and reuses it, so the enemy and stun fields are read once
    /// per Voodoo object; a null instance returns null.
    /// </summary>
    static Binding Get(object voodoo) => voodoo == null ? null : Bindings.GetValue(voodoo,
        key => new Binding { Enemy = _enemy.GetValue(key) as Enemy, Stun = _stunned.GetValue(key) as EnemyStateStunned });

    /// <summary>
    /// Stun handling applies only with a live component, no latched failure and an effective
    /// setting. In multiplayer the values must also belong to the current room and current master,
    /// so values from a previous session are not used.
    /// </summary>
    static bool Respect => _instance is { _failed: false, _effective: true } &&
        (!SemiFunc.IsMultiplayer() || (PhotonNetwork.InRoom && _instance._room == PhotonNetwork.CurrentRoom &&
            _instance._host == (PhotonNetwork.MasterClient?.ActorNumber ?? 0)));

    /// <summary>
    /// Prefix on OnStun. When stuns are respected and the stun timer is already running, the native
    /// OnStun is skipped. Only the host adds the extra seconds, once per OnStun call: a 2 second
    /// stun with 3 extra becomes 5. Returning true runs the native handler.
    /// </summary>
    static bool BeginStun(object __instance)
    {
        if (!Respect) return true;
        var data = Get(__instance);
        if (data?.Enemy == null || data.Stun == null || Timer(data.Stun) <= 0) return true;
        if (Host) Timer(data.Stun) += _instance._extraSeconds;
        return false;
    }

    /// <summary>
    /// Prefix on StateStun. While the timer is positive it keeps the Enemy's Stunned flag set and
    /// skips the native state logic; at 0 or below the native logic runs again.
    /// </summary>
    static bool KeepStun(object __instance)
    {
        if (!Respect) return true;
        var data = Get(__instance);
        if (data?.Enemy == null || data.Stun == null || Timer(data.Stun) <= 0) return true;
        Stunned(data.Enemy) = true;
        return false;
    }

    /// <summary>
    /// Prefix on the animation controller's EliminateTarget, which reaches the Voodoo through its
    /// Controller field. The hit is skipped while the enemy is flagged stunned or its timer is
    /// running. Otherwise it goes ahead unless CurrentState equals 8, the value Apply verified for
    /// Stun.
    /// </summary>
    static bool AllowHit(object __instance)
    {
        if (!Respect) return true;
        var voodoo = _controller.GetValue(__instance);
        var data = Get(voodoo);
        if (data?.Enemy == null) return true;
        if (!Stunned(data.Enemy) && (data.Stun == null || Timer(data.Stun) <= 0))
            return Convert.ToInt32(_currentState.GetValue(voodoo)) != 8;
        return false;
    }

    /// <summary>
    /// The spawn cap runs only on the host, with a known setup, no latched failure, the pack switch
    /// on and the limit enabled.
    /// </summary>
    static bool Limited => _instance is { _failed: false, _setup: not null } && Host && ModuleSettings.WesleysEnemiesEnabled && _limitEnabled.Value;

    /// <summary>
    /// Clamps the configured maximum to 0..100 whatever the config file holds.
    /// </summary>
    static int Maximum => Math.Max(0, Math.Min(100, _limit.Value));

    /// <summary>
    /// Prefix on AmountSetup: resets the skip count for this director so each selection pass starts
    /// at zero.
    /// </summary>
    static void BeginSelection(EnemyDirector __instance) =>
        Selections.GetValue(__instance, _ => new Selection()).Skipped = 0;

    /// <summary>
    /// Postfix on AmountSetup: lowers totalAmount by the picks suppressed during the pass, never
    /// below 0; for example, a total of 6 with 2 skips becomes 4.
    /// </summary>
    static void EndSelection(EnemyDirector __instance)
    {
        var skipped = Selections.GetValue(__instance, _ => new Selection()).Skipped;
        if (skipped > 0) Total(__instance) = Math.Max(0, Total(__instance) - skipped);
    }

    /// <summary>
    /// Prefix on PickEnemies, where __0 is the candidate list and __state tells AfterPick whether
    /// the list was replaced. When the roster already holds Maximum Voodoo entries, Voodoo is
    /// removed from a copy and the caller's list object is not modified. With Maximum 1 and one
    /// Voodoo already listed, candidates of Voodoo plus two others become just the two others.
    /// </summary>
    static bool Filter(EnemyDirector __instance, ref List<EnemySetup> __0, out bool __state)
    {
        __state = false;
        if (!Limited || __0 == null || !__0.Contains(_instance._setup)) return true;
        int count = 0;
        foreach (var entry in Roster(__instance))
            if (entry == _instance._setup) count++;
        if (count < Maximum) return true;
        var filtered = new List<EnemySetup>(__0);
        filtered.RemoveAll(entry => entry == _instance._setup);
        if (filtered.Count > 0)
        {
            __0 = filtered;
            __state = true;
            return true;
        }
        // Voodoo was the only candidate, so the pick is skipped entirely; EndSelection then
        // removes this pick from the total.
        Selections.GetValue(__instance, _ => new Selection()).Skipped++;
        return false;
    }

    /// <summary>
    /// Postfix on PickEnemies after a replaced list. If the pick appended a null entry to the end
    /// of both the roster and the queue, both entries are removed and counted as a skip, so
    /// EndSelection also reduces the total for them.
    /// </summary>
    static void AfterPick(EnemyDirector __instance, bool __state)
    {
        if (!__state) return;
        var current = Roster(__instance);
        var queue = Queue(__instance);
        if (current.Count == 0 || queue.Count == 0 || current[current.Count - 1] != null ||
            queue[queue.Count - 1] != null) return;
        current.RemoveAt(current.Count - 1);
        queue.RemoveAt(queue.Count - 1);
        Selections.GetValue(__instance, _ => new Selection()).Skipped++;
    }

    /// <summary>
    /// Prefix on EnemySpawnObject, where __2 is the setup. Returning false blocks the Voodoo spawn
    /// once this generator's counter reaches Maximum; otherwise the spawn target before the call is
    /// recorded.
    /// </summary>
    static bool BeforeSpawn(LevelGenerator __instance, EnemySetup __2, out SpawnReceipt __state)
    {
        __state = null;
        if (!Limited || __2 != _instance._setup) return true;
        var counter = Counts.GetValue(__instance, _ => new Counter());
        if (counter.Spawned >= Maximum) return false;
        __state = new SpawnReceipt { Counter = counter, Before = Target(__instance) };
        return true;
    }

    /// <summary>
    /// Counts a Voodoo only when the native call raised EnemiesSpawnTarget, so a call that created
    /// nothing leaves the counter unchanged.
    /// </summary>
    static void AfterSpawn(LevelGenerator __instance, SpawnReceipt __state)
    {
        if (__state != null && Target(__instance) > __state.Before) __state.Counter.Spawned++;
    }

    /// <summary>
    /// Recomputes the stun values on each poll. A change of room or master clears the published
    /// marker so the host publishes again. The host derives the values from its own config and
    /// clamps extra seconds to 0..10, with NaN or infinity becoming 0. Clients copy the master's
    /// payload only when the version, types and range match exactly; otherwise they stay not
    /// effective with 0 seconds.
    /// </summary>
    void Settings()
    {
        var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        var host = PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0;
        if (room != _room || host != _host) { _room = room; _host = host; _published = null; _effective = false; }
        _effective = false;
        _extraSeconds = 0;
        if (Host)
        {
            _effective = !_failed && ModuleSettings.WesleysEnemiesEnabled && _respect.Value;
            _extraSeconds = float.IsNaN(_extra.Value) || float.IsInfinity(_extra.Value)
                ? 0 : Mathf.Clamp(_extra.Value, 0, 10f);
            if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
            {
                var markLimit = MarkLimitActive;
                // Combined fingerprint of everything published; respect on, 3 seconds and marks
                // off gives True:3:False.
                var value = _effective + ":" + _extraSeconds.ToString("R", CultureInfo.InvariantCulture) + ":" + markLimit;
                if (_published != value || !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key) ||
                    !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(MarkLimitKey))
                {
                    var properties = new Hashtable
                    {
                        [Key] = new object[] { 1, _effective, _extraSeconds },
                        [MarkLimitKey] = markLimit
                    };
                    // _published is updated only when Photon accepts the change, so a rejected
                    // call is retried on the next poll.
                    if (PhotonNetwork.LocalPlayer.SetCustomProperties(properties)) _published = value;
                }
            }
            return;
        }
        if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient?.CustomProperties.TryGetValue(Key, out var raw) == true &&
            raw is object[] payload && payload.Length == 3 &&
            payload[0] is int version && version == 1 &&
            payload[1] is bool respect && payload[2] is float extra &&
            !float.IsNaN(extra) && !float.IsInfinity(extra) &&
            extra >= 0 && extra <= 10f)
        {
            _effective = respect;
            _extraSeconds = extra;
        }
    }

    /// <summary>
    /// Polls on unscaled time every 0.25 seconds, so pauses and time scale do not stop it. Any
    /// exception latches _failed, which disables the tweaks for the rest of the component's life
    /// and is logged only once.
    /// </summary>
    void Update()
    {
        if (Time.unscaledTime < _nextPoll) return;
        _nextPoll = Time.unscaledTime + 0.25f;
        try { Settings(); }
        catch (Exception e)
        {
            if (!_failed) _log?.Invoke("Voodoo tweaks disabled after a settings failure: " + e.GetBaseException().Message);
            _failed = true;
            _effective = false;
        }
    }

    /// <summary>
    /// Clears the shared reference only when it still points to this component.
    /// </summary>
    void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    // Bounded doll limits; -1 means unlimited.
    const string MarkLimitKey = "DorbeRo.patchandtweakpack.voodoo.mark-limit.v1";
    static ConfigEntry<int> _maxDolls;
    static ConfigEntry<int> _maxMarks;
    /// <summary>
    /// Private fields of the doll's killer component, checked for their exact types before the mark
    /// limit is installed.
    /// </summary>
    static FieldInfo _dollArmed;
    static FieldInfo _dollTarget;
    static FieldInfo _dollBody;
    static FieldInfo _dollCooldown;
    /// <summary>
    /// Reads PlayerAvatar.playerName, which is used to check that a mark target's name is
    /// unambiguous.
    /// </summary>
    static AccessTools.FieldRef<PlayerAvatar, string> DollPlayerName;
    static MethodInfo _setVoodooTarget;
    static MethodInfo _spawnDoll;
    /// <summary>
    /// _tracksSpawns and _tracksMarks are set by the transpilers when they find exactly the
    /// expected layout; _controlsMarkSender is set only after the sender prefix is installed.
    /// </summary>
    bool _tracksSpawns;
    bool _tracksMarks;
    bool _controlsMarkSender;
    /// <summary>
    /// Identity of the level and room the current doll counts belong to; ForLevel starts new counts
    /// when any of them changes.
    /// </summary>
    LevelGenerator _dollLevel;
    GameObject _dollLevelRoot;
    object _dollRoom;
    /// <summary>
    /// Per-level doll spawn count and per-player mark counts, keyed by PlayerKey with ordinal
    /// comparison.
    /// </summary>
    sealed class DollCounts
    {
        internal int Spawns;
        readonly Dictionary<string, int> _marks =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// A negative maximum means unlimited; otherwise the count must stay below it, so 0 allows
        /// nothing and 1 allows one.
        /// </summary>
        internal static bool Allows(int maximum, int count) =>
            maximum < 0 || count < maximum;
        /// <summary>
        /// Players without an entry count as having 0 marks.
        /// </summary>
        internal bool AllowsMark(int maximum, string player) =>
            Allows(maximum, _marks.TryGetValue(player, out var count) ? count : 0);
        internal void Mark(string player) =>
            _marks[player] = _marks.TryGetValue(player, out var count) ? count + 1 : 1;
    }
    DollCounts _dollCounts;

    /// <summary>
    /// Binds both doll caps in the given section, each limited to -1..100.
    /// </summary>
    static void BindDollLimits(string section)
    {
        _maxDolls = ModuleSettings.File.Bind(section, "Maximum dolls per level", 1,
            new ConfigDescription("Host-controlled. Caps cursed dolls created by Voodoo across the whole level, " +
            "including when it reappears. 0 prevents doll spawns; -1 is unlimited.",
            new AcceptableValueRange<int>(-1, 100)));
        _maxMarks = ModuleSettings.File.Bind(section, "Maximum marks per player", 1,
            new ConfigDescription("Host-controlled. Caps how often a cursed doll can mark each player per level. " +
            "0 blocks doll marks; -1 is unlimited. Use the same pack version across the lobby.",
            new AcceptableValueRange<int>(-1, 100)));
    }

    /// <summary>
    /// Installs the doll spawn cap and the per-player mark limit independently, each only when its
    /// targets match. Harmony runs transpilers during Patch, so _tracksSpawns and _tracksMarks are
    /// already set when they are checked right after the matching Patch call.
    /// </summary>
    void InstallDollLimits(Harmony harmony, Type voodoo)
    {
        var spawn = VoidMethod(voodoo, "SpawnVoodooItem");
        _spawnDoll = AccessTools.DeclaredMethod(voodoo, "SpawnNetworkPrefab",
            new[] { typeof(string), typeof(Vector3), typeof(Quaternion) });
        // The spawn cap needs the parameterless SpawnVoodooItem and an instance SpawnNetworkPrefab
        // returning GameObject, because the transpiler records that return value.
        if (spawn != null && _spawnDoll is { ReturnType: var ret, IsStatic: false } &&
            ret == typeof(UnityEngine.GameObject))
            harmony.Patch(spawn, prefix: DollHook(nameof(BeforeDollSpawn)),
                transpiler: DollHook(nameof(TrackDollSpawn)));
        _log?.Invoke(_tracksSpawns ? "Voodoo doll spawn limit ready."
            : "Voodoo doll spawn limit inactive: source spawn layout changed.");

        var killer = voodoo.Assembly.GetType("WesleysEnemies.AI.VoodooKiller");
        var send = VoidMethod(killer, "SetTargetPlayer");
        var receive = killer == null ? null : AccessTools.DeclaredMethod(killer,
            "SetTargetPlayerRPC", new[] { typeof(string) });
        _setVoodooTarget = AccessTools.DeclaredMethod(voodoo, "SetPlayerTarget", new[] { typeof(string) });
        if (send != null && !send.IsStatic && receive?.ReturnType == typeof(void) && !receive.IsStatic &&
            _setVoodooTarget?.ReturnType == typeof(void) && !_setVoodooTarget.IsStatic)
        {
            _dollArmed = AccessTools.DeclaredField(killer, "_canAggroDoll");
            _dollTarget = AccessTools.DeclaredField(killer, "_playerTarget");
            _dollBody = AccessTools.DeclaredField(killer, "PhysGrabObject");
            _dollCooldown = AccessTools.DeclaredField(killer, "_targetCooldown");
            if (_dollArmed?.FieldType == typeof(bool) && _dollTarget?.FieldType == typeof(PlayerAvatar) &&
                _dollBody?.FieldType == typeof(PhysGrabObject) && _dollCooldown?.FieldType == typeof(float))
            {
                DollPlayerName = AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");
                // The sender prefix is added only after the RPC rewrite succeeded, since that
                // rewrite is what records marks.
                harmony.Patch(receive, transpiler: DollHook(nameof(TrackDollMark)));
                if (_tracksMarks)
                {
                    harmony.Patch(send, prefix: DollHook(nameof(AllowDollTarget)));
                    _controlsMarkSender = true;
                }
            }
        }
        _log?.Invoke(_controlsMarkSender ? "Voodoo per-player mark limit ready."
            : "Voodoo per-player mark limit inactive: source mark layout changed.");
    }

    /// <summary>
    /// Looks up this class's non-public static methods by name for use as patches or injected
    /// calls.
    /// </summary>
    static MethodInfo DollMethod(string name) =>
        typeof(VoodooTweaks).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
    static HarmonyMethod DollHook(string name) => new HarmonyMethod(DollMethod(name));

    /// <summary>
    /// Doll counting and the spawn cap act only on the host, with a live non-failed component and
    /// the pack switch on.
    /// </summary>
    static bool DollAuthority => _instance is { _failed: false } && Host && ModuleSettings.WesleysEnemiesEnabled;
    /// <summary>
    /// Whether the host enforces the mark limit: both mark hooks installed, no failure, switch on
    /// and a non-negative maximum. Settings publishes this flag for clients.
    /// </summary>
    static bool MarkLimitActive =>
        _instance is { _tracksMarks: true, _controlsMarkSender: true, _failed: false } &&
        ModuleSettings.WesleysEnemiesEnabled && _maxMarks.Value >= 0;
    /// <summary>
    /// Client view of the mark limit, read from the master client's published flag; a missing or
    /// non-bool value counts as off.
    /// </summary>
    static bool RemoteMarkLimit =>
        (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null &&
            PhotonNetwork.MasterClient.CustomProperties.TryGetValue(MarkLimitKey, out var raw) &&
            raw is bool value && value);

    /// <summary>
    /// Returns the counts for the current level and starts fresh when the LevelGenerator instance,
    /// its LevelParent or the room reference changes; returns null when no LevelGenerator exists.
    /// </summary>
    DollCounts ForLevel()
    {
        var level = LevelGenerator.Instance;
        if (level == null) return null;
        var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        if (!ReferenceEquals(_dollLevel, level) || !ReferenceEquals(_dollLevelRoot, level.LevelParent) ||
            !ReferenceEquals(_dollRoom, room))
        {
            _dollLevel = level;
            _dollLevelRoot = level.LevelParent;
            _dollRoom = room;
            _dollCounts = new DollCounts();
        }
        return _dollCounts;
    }

    /// <summary>
    /// Prefix on SpawnVoodooItem: blocks the spawn once the host's level count reaches the maximum,
    /// counting 0 when no level exists. Without authority or tracking, the native spawn runs.
    /// </summary>
    static bool BeforeDollSpawn()
    {
        return !DollAuthority || !_instance._tracksSpawns ||
            DollCounts.Allows(_maxDolls.Value, _instance.ForLevel()?.Spawns ?? 0);
    }

    /// <summary>
    /// Called from the injected code with the spawned object; only non-null results on the host are
    /// counted.
    /// </summary>
    static void RecordDollSpawn(UnityEngine.GameObject spawned)
    {
        if (spawned != null && DollAuthority && _instance.ForLevel() is { } counts) counts.Spawns++;
    }

    /// <summary>
    /// Rewrites SpawnVoodooItem so that the object returned by its single SpawnNetworkPrefab call
    /// is passed to RecordDollSpawn. Dup copies the return value, so the method's own code still
    /// receives it after the injected call consumes the copy. With zero or several calls nothing is
    /// injected and tracking stays off.
    /// </summary>
    static IEnumerable<CodeInstruction> TrackDollSpawn(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var calls = code.Where(i => i.Calls(_spawnDoll)).ToArray();
        if (_instance != null) _instance._tracksSpawns = calls.Length == 1;
        if (calls.Length == 1) code.InsertRange(code.IndexOf(calls[0]) + 1, new[]
        {
            new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Call, DollMethod(nameof(RecordDollSpawn)))
        });
        return code;
    }

    /// <summary>
    /// Returns the first player grabbing the doll's physics object, or null when it is not grabbed
    /// or the grabber has no avatar.
    /// </summary>
    static PlayerAvatar DollHolder(object doll)
    {
        if (_dollBody.GetValue(doll) is not PhysGrabObject body || !body.grabbed || !(body.playerGrabbing?.Count > 0))
            return null;
        var grabber = body.playerGrabbing[0];
        return grabber ? grabber.playerAvatar : null;
    }

    /// <summary>
    /// Identity used for mark counts: the Steam ID when present and not "0", "offline" in
    /// single-player, otherwise the Photon owner actor as actor:N. It returns null when none
    /// applies, which makes the player ineligible.
    /// </summary>
    static string PlayerKey(PlayerAvatar player)
    {
        if (!player) return null;
        var steam = SemiFunc.PlayerGetSteamID(player);
        if (!string.IsNullOrEmpty(steam) && steam != "0") return steam;
        if (!SemiFunc.IsMultiplayer()) return "offline";
        int actor = player.photonView ? player.photonView.OwnerActorNr : 0;
        return actor > 0 ? "actor:" + actor.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// With no level counts available, only a maximum of 0 makes the player ineligible.
    /// </summary>
    static bool EligibleForMark(PlayerAvatar player)
    {
        var counts = _instance.ForLevel();
        var key = PlayerKey(player);
        return key != null && (counts?.AllowsMark(_maxMarks.Value, key) ?? _maxMarks.Value != 0);
    }

    /// <summary>
    /// In multiplayer, returns true only when exactly one listed player carries this name and it is
    /// this player; an empty name, a missing list or a duplicate name returns false.
    /// </summary>
    static bool HasUniqueTargetName(PlayerAvatar player)
    {
        if (!SemiFunc.IsMultiplayer()) return true;
        var name = DollPlayerName(player);
        var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        if (string.IsNullOrEmpty(name) || players == null) return false;
        bool found = false;
        foreach (var candidate in players)
        {
            if (candidate == null || DollPlayerName(candidate) != name) continue;
            if (found || !ReferenceEquals(candidate, player)) return false;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Prefix on the doll's SetTargetPlayer. When the limit is off, the native method runs; the
    /// host decides this from its own config and clients from the master's flag. On the host the
    /// call goes ahead if someone holds the doll and the doll is unarmed, or the holder is eligible
    /// with a unique name. Any other case, including every client under an active limit, skips the
    /// call and sets a 0.5 second cooldown.
    /// </summary>
    static bool AllowDollTarget(object __instance)
    {
        if (_instance is not { _controlsMarkSender: true, _tracksMarks: true, _failed: false }) return true;
        bool local = Host;
        if (local ? !MarkLimitActive : !RemoteMarkLimit) return true;
        if (local && DollHolder(__instance) is { } player &&
            (!(bool)_dollArmed.GetValue(__instance) ||
             (EligibleForMark(player) && HasUniqueTargetName(player)))) return true;
        _dollCooldown.SetValue(__instance, 0.5f);
        return false;
    }

    /// <summary>
    /// Replaces the RPC's read of the armed field. An unarmed doll never marks, and without host
    /// enforcement the armed value decides alone. Otherwise the doll's target must be its current
    /// holder and still be under the mark limit.
    /// </summary>
    static bool DollCanMark(object doll)
    {
        if (!(bool)_dollArmed.GetValue(doll)) return false;
        if (!DollAuthority || !MarkLimitActive) return true;
        return _dollTarget.GetValue(doll) is PlayerAvatar player && player == DollHolder(doll) &&
            EligibleForMark(player);
    }

    /// <summary>
    /// Runs after SetPlayerTarget in the RPC and counts one mark for the doll's target on the host.
    /// </summary>
    static void RecordDollMark(object doll)
    {
        if (!DollAuthority) return;
        var counts = _instance.ForLevel();
        var key = PlayerKey(_dollTarget.GetValue(doll) as PlayerAvatar);
        if (key != null) counts?.Mark(key);
    }

    /// <summary>
    /// Rewrites SetTargetPlayerRPC only when the armed-field read is unique and comes before the
    /// single SetPlayerTarget call. The ldfld becomes a call to DollCanMark, which takes the doll
    /// reference already on the stack and leaves a bool in its place. After the send, the doll is
    /// loaded again and passed to RecordDollMark.
    /// </summary>
    static IEnumerable<CodeInstruction> TrackDollMark(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var reads = code.Where(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, _dollArmed)).ToArray();
        var sends = code.Where(i => i.opcode == OpCodes.Callvirt && i.Calls(_setVoodooTarget)).ToArray();
        bool ordered = reads.Length == 1 && sends.Length == 1 &&
            code.IndexOf(reads[0]) < code.IndexOf(sends[0]);
        var voodooTweaks = _instance;
        if (voodooTweaks != null) voodooTweaks._tracksMarks = ordered;
        if (ordered)
        {
            reads[0].opcode = OpCodes.Call;
            reads[0].operand = DollMethod(nameof(DollCanMark));
            code.InsertRange(code.IndexOf(sends[0]) + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, DollMethod(nameof(RecordDollMark)))
            });
        }
        return code;
    }
}
