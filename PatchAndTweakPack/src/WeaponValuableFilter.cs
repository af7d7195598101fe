/*
 * Patches two ValuableDirector methods and acts only on the host. A prefix on the SetupHost
 * iterator's MoveNext notes whether it is at its start state. The postfix then runs each of the
 * seven size lists through WeaponValuablePolicy.Filter and records the names it flags. A prefix on
 * SpawnValuable is the second check: a blocked pick is swapped for an entry from the list matching
 * the volume's type, or the spawn is skipped. Each entry's melee and gun kind is cached per
 * resource path. Any exception turns the feature off for the session through _failed.
 */
namespace ValuablesPatchpack;

using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Keeps valuables that work as weapons out of levels, swapping in a same-sized valuable instead. Host only.
/// </summary>
internal static class WeaponValuableFilter
{
    /// <summary>
    /// The order must match the integer values of ValuableVolume.VolumeType, because SpawnBefore
    /// indexes _lists by that value.
    /// </summary>
    private static readonly string[] ListNames = { "tinyValuables", "smallValuables", "mediumValuables",
        "bigValuables", "wideValuables", "tallValuables", "veryTallValuables" };

    /// <summary>
    /// Kind bits per resource path. A result is cached only once a prefab was found, so unresolved
    /// paths are looked up again later.
    /// </summary>
    private static readonly Dictionary<string, int> Kinds = new Dictionary<string, int>(StringComparer.Ordinal);
    private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// One field accessor per list, in ListNames order.
    /// </summary>
    private static HarmonyLib.AccessTools.FieldRef<ValuableDirector, List<PrefabRef>>[] _lists;

    private static ConfigEntry<bool> _enabled, _guns;
    private static Action<string> _log;
    /// <summary>
    /// The SetupHost iterator's state field and its reference to the director, read from the
    /// iterator object Harmony passes in.
    /// </summary>
    private static FieldInfo _state;
    private static FieldInfo _owner;
    private static FieldInfo _singlePool;
    private static FieldInfo _multiPool;
    private static FieldInfo _resourceCache;
    private static TryGetPrefab _repoLib;
    private static readonly System.Random Random = new System.Random();
    /// <summary>
    /// Set once by Fail and never cleared, so one error stops the filter until restart.
    /// </summary>
    private static bool _failed;

    /// <summary>
    /// Each required field or method is checked before any Harmony.Patch call, so a missing one
    /// throws with nothing patched. The pools and the REPOLib lookup are optional and only leave
    /// their fields null.
    /// </summary>
    internal static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        _enabled = ModuleSettings.File.Bind("Weapon valuables", "Enabled", true,
            "Host only. Valuables that work as melee weapons stop spawning in levels, and a valuable of the " +
            "same size spawns instead. Weapons from the shop, including ones that spawn in levels as items, are " +
            "not affected. Takes effect on the next level.");
        _guns = ModuleSettings.File.Bind("Weapon valuables", "Include guns", true,
            "Host only. Also keep valuables that work as guns out of levels. Needs Enabled on. Takes effect on " +
            "the next level.");
        _lists = ListNames.Select(name =>
        {
            FieldInfo field = HarmonyLib.AccessTools.DeclaredField(typeof(ValuableDirector), name);
            if (field?.FieldType != typeof(List<PrefabRef>))
            {
                throw new MissingFieldException(nameof(ValuableDirector), name);
            }
            return HarmonyLib.AccessTools.FieldRefAccess<ValuableDirector, List<PrefabRef>>(field);
        }).ToArray();
        MethodInfo spawn = HarmonyLib.AccessTools.DeclaredMethod(typeof(ValuableDirector),
            "SpawnValuable", new[] { typeof(PrefabRef), typeof(ValuableVolume) });
        if (spawn?.ReturnType != typeof(ValuableObject))
        {
            throw new MissingMethodException(nameof(ValuableDirector), "SpawnValuable");
        }
        MethodInfo setup = HarmonyLib.AccessTools.EnumeratorMoveNext(
            HarmonyLib.AccessTools.DeclaredMethod(typeof(ValuableDirector), "SetupHost"));
        if (setup == null)
        {
            throw new MissingMethodException(nameof(ValuableDirector), "SetupHost");
        }
        _state = HarmonyLib.AccessTools.Field(setup.DeclaringType, "<>1__state");
        _owner = HarmonyLib.AccessTools.Field(setup.DeclaringType, "<>4__this");
        if (_state?.FieldType != typeof(int) || _owner?.FieldType != typeof(ValuableDirector))
        {
            throw new MissingFieldException("ValuableDirector.SetupHost state");
        }

        // Pools are looked up by name; a missing field leaves the lookup empty and only the spawn check runs.
        _singlePool = HarmonyLib.AccessTools.Field(typeof(RunManager), "singleplayerPool");
        _multiPool = HarmonyLib.AccessTools.Field(typeof(RunManager), "multiplayerPool");
        // ResourceCache is looked up on the declared type of multiplayerPool, not on its runtime
        // value.
        _resourceCache = _multiPool == null ? null : HarmonyLib.AccessTools.Field(_multiPool.FieldType, "ResourceCache");

        // REPOLib is a soft dependency: its networked prefab lookup is used only when present.
        System.Type library = HarmonyLib.AccessTools.TypeByName("REPOLib.Modules.NetworkPrefabs");
        MethodInfo repoFind = library == null ? null : HarmonyLib.AccessTools.DeclaredMethod(library,
            "TryGetNetworkPrefab", new[] { typeof(string), typeof(GameObject).MakeByRefType() });
        // The delegate is bound only when the found method is static and returns bool; otherwise
        // _repoLib stays null.
        if (repoFind != null && repoFind.IsStatic && repoFind.ReturnType == typeof(bool))
        {
            _repoLib = (TryGetPrefab)Delegate.CreateDelegate(typeof(TryGetPrefab), repoFind);
        }
        harmony.Patch(setup, prefix: new HarmonyMethod(typeof(WeaponValuableFilter), nameof(SetupBefore)),
            postfix: new HarmonyMethod(typeof(WeaponValuableFilter), nameof(SetupAfter)) { priority = Priority.First });

        // Priority.Last orders this prefix after other prefixes on SpawnValuable.
        harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(WeaponValuableFilter), nameof(SpawnBefore))
        { priority = Priority.Last });
        log("Weapon valuables ready" + (_enabled.Value ? "" : " (off)")
            + (_repoLib == null ? "; REPOLib lookup unavailable, so only the spawn check runs." : "."));
    }
    /// <summary>
    /// Checked on every call, so turning the setting off, or a Fail, takes effect at once.
    /// </summary>
    private static bool Active => !_failed && _enabled.Value && SemiFunc.IsMasterClientOrSingleplayer();

    private static void SetupBefore(object __instance, out bool __state)
    {
        __state = false;
        // State 0 means this is the iterator's first MoveNext. The filter therefore runs once per
        // setup, not on every resume of the coroutine.
        try { __state = Active && (int)_state.GetValue(__instance) == 0; }
        catch (Exception error) { Fail(error); }
    }

    private static void SetupAfter(object __instance, bool __state)
    {
        if (!__state || !Active) { return; }
        try
        {
            ValuableDirector director = _owner.GetValue(__instance) as ValuableDirector ?? ValuableDirector.instance;
            if (director == null) { return; }
            var removed = new List<string>();
            foreach (var field in _lists)
                WeaponValuablePolicy.Filter(field(director), e =>
                {
                    // With mayLoad false only resident or cached prefabs are classified. Anything
                    // else counts as None here and is left for the spawn check.
                    if (!Blocked(e, false)) return false;
                    removed.Add(Name(e));
                    return true;
                });
            Report("left out of this level", removed);
        }
        catch (Exception error) { Fail(error); }
    }

    private static bool SpawnBefore(ValuableDirector __instance, ref PrefabRef __0, ValuableVolume __1, ref ValuableObject __result)
    {
        // Returning true runs SpawnValuable as normal with whatever entry __0 now holds.
        if (!Active || __0 == null || __instance == null) { return true; }
        try
        {
            if (!Blocked(__0, true)) { return true; }
            // A null volume gives -1, and an out-of-range type gives no list. Example: type 2
            // hands mediumValuables to Replacement.
            int layer = __1 == null ? -1 : (int)__1.VolumeType;
            var fallback = WeaponValuablePolicy.Replacement(
                layer < 0 || layer >= ListNames.Length ? null : _lists[layer](__instance),
                e => Blocked(e, true), Random.Next);
            // Logged as swapped even when no substitute is found and the spawn is skipped.
            Report("swapped at spawn", new List<string> { Name(__0) });
            if (fallback != null) { __0 = fallback; return true; }

            // Returning false skips the original method, so no valuable spawns in this volume and
            // the caller receives null.
            __result = null;
            return false;
        }
        catch (Exception error)
        {
            // A fault in this prefix must never suppress the base method's own spawn without leaving a trace.
            Fail(error);
            return true;
        }
    }

    private static bool Blocked(PrefabRef entry, bool mayLoad)
        => WeaponValuablePolicy.Blocked(KindOf(entry, mayLoad), _enabled.Value, _guns.Value);

    private static int KindOf(PrefabRef entry, bool mayLoad)
    {
        string path = ((PrefabRef<GameObject>)entry)?.ResourcePath;
        if (string.IsNullOrEmpty(path))
        {
            return WeaponValuablePolicy.None;
        }
        if (Kinds.TryGetValue(path, out int known))
        {
            return known;
        }
        // A resident prefab is preferred. Only at spawn time, with a valid reference, is .Prefab
        // read, which may load it.
        GameObject go = Resident(path) ?? (mayLoad && ((PrefabRef<GameObject>)entry).IsValid() ? ((PrefabRef<GameObject>)entry).Prefab : null);
        if (go == null)
        {
            return WeaponValuablePolicy.None;
        }
        // Non-valuables stay None. A valuable can carry both the melee and the gun bit.
        int kind = WeaponValuablePolicy.None;
        if (go.GetComponent<ValuableObject>() != null)
        {
            // Passing true also searches inactive children.
            if (go.GetComponentInChildren<ItemMelee>(true) != null) { kind |= WeaponValuablePolicy.Melee; }
            if (go.GetComponentInChildren<ItemGun>(true) != null) { kind |= WeaponValuablePolicy.Gun; }
        }
        Kinds[path] = kind;
        return kind;
    }

    // The prefab already loaded for this run: REPOLib's networked pool, or RunManager's singleplayer or
    // multiplayer pool.
    private static GameObject Resident(string path)
    {
        // Lookup order: REPOLib, then the singleplayer pool, then the multiplayer pool's cache.
        // The first hit wins.
        if (_repoLib != null && _repoLib(path, out GameObject repo) && repo != null) { return repo; }
        RunManager run = RunManager.instance;
        if (run == null) { return null; }
        if (_singlePool?.GetValue(run) is IDictionary one && one.Contains(path)) { return one[path] as GameObject; }
        if (_multiPool?.GetValue(run) is object multi
            && _resourceCache?.GetValue(multi) is IDictionary many && many.Contains(path))
        {
            return many[path] as GameObject;
        }
        return null;
    }

    /// <summary>
    /// Prefers the prefab name and falls back to the resource path when the name is empty.
    /// </summary>
    private static string Name(PrefabRef entry)
        => string.IsNullOrEmpty(((PrefabRef<GameObject>)entry).PrefabName)
            ? ((PrefabRef<GameObject>)entry).ResourcePath : ((PrefabRef<GameObject>)entry).PrefabName;

    // Once per name per session: the same weapon recurs every level and a list built after the pick would otherwise
    // repeat it for however long that host runs.
    private static void Report(string what, List<string> names)
    {
        // Example: names {"b", "A", "b"} with "A" already reported logs only "b". The sort ignores
        // case.
        var found = names.Distinct()
            .Where(name => Reported.Add(name))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        if (found.Count > 0) { _log?.Invoke("Weapon valuables " + what + ": " + string.Join(", ", found) + "."); }
    }

    private static void Fail(Exception error)
    {
        // Only the first error is logged; later ones return here.
        if (_failed) { return; }
        _failed = true;
        _log?.Invoke("Weapon valuables stopped for this session, so valuables spawn as normal: "
            + error.GetBaseException().Message);
    }
    /// <summary>
    /// Matches the signature bound in Apply: a path in, a prefab out, and success as the result.
    /// </summary>
    private delegate bool TryGetPrefab(string path, out GameObject prefab);
}
