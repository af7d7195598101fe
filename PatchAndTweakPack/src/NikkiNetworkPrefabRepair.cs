/*
 * Registers a missing network prefab for Nikki's Upgrades and bridges REPOLib's registered prefabs
 * into the game's level preload cache, all through reflection and Harmony. Each Apply checks that
 * the plugin, type, member or IL shape it needs is present and otherwise returns, logging why
 * where it can, so the game's native behaviour is kept. RegisteredLevelPrefabCache.Apply must run
 * before a level's PrefabsLoad, since it stores the property and logger that the Before prefix
 * reads later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Photon.Pun;
using HarmonyLib;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using BepInEx;

namespace ValuablesPatchpack;

internal static class NikkiNetworkPrefabRepair
{
    internal static void Apply(Action<string> log)
    {
        // Returns silently unless both plugins are loaded with live instances and the Nikki module
        // setting is on.
        if (!Chainloader.PluginInfos.TryGetValue("NikkiUpgrades", out var nikki)
            || nikki.Instance == null || !ModuleSettings.NikkiEnabled
            || !Chainloader.PluginInfos.TryGetValue("REPOLib", out var repo)
            || repo.Instance == null)
            return;
        var nikkiAssembly = nikki.Instance.GetType().Assembly;
        var expected = nikkiAssembly.GetType("NikkiUpgrades.UpgradeManager.InvestorManager");
        var networkPrefabs = repo.Instance.GetType().Assembly.GetType("REPOLib.Modules.NetworkPrefabs");
        var registry = networkPrefabs?.GetProperty("PrefabRefs", BindingFlags.Static | BindingFlags.Public)?
            .GetValue(null) as IReadOnlyDictionary<string, PrefabRef>;
        var register = networkPrefabs?.GetMethod("RegisterNetworkPrefab",
            new[] { typeof(string), typeof(GameObject) });
        // Also stops when RegisterNetworkPrefab no longer returns PrefabRef or "investormanager"
        // is already registered, so an existing registration is never overwritten.
        if (expected == null || registry == null || register?.ReturnType != typeof(PrefabRef)
            || registry.ContainsKey("investormanager"))
            return;
        // Take(2) is enough to tell one match from several: a count of 0 or 2 both fail the
        // uniqueness check below.
        var bundles = AssetBundle.GetAllLoadedAssetBundles()
            .Where(b => b != null && b.name == "nikkiupgrades_assets").Take(2).ToArray();
        if (bundles.Length != 1)
        {
            log?.Invoke("Nikki's Upgrades: Investor manager registration unavailable; no unique loaded source bundle. No substitute object created.");
            return;
        }
        var template = bundles[0].LoadAsset<GameObject>("Investor Manager");
        // The template must carry a PhotonView and a component whose type is exactly
        // InvestorManager, not a subclass, before it is registered.
        if (template == null || template.GetComponent<PhotonView>() == null
            || !template.GetComponents<Component>().Any(c => c != null && c.GetType() == expected))
        {
            log?.Invoke("Nikki's Upgrades: Investor manager layout changed; original registration retained.");
            return;
        }
        if (register.Invoke(null, new object[] { "investormanager", template }) is PrefabRef
            && log != null)
            log("Nikki's Upgrades: registered investormanager for network receipt independently of the local Investor shop toggle. Upgrade availability and benefits are unchanged.");
    }
}

internal static class RegisteredPrefabCachePolicy
{
    /// <summary>
    /// Upper bound on the paths Seed inspects in one call; it counts skipped entries too.
    /// </summary>
    internal const int MaximumPaths = 8192;
    /// <summary>
    /// Copies live registered prefabs into cache for requested paths, returns how many were added
    /// and sets first to the first path added. Example: paths "a", "", "b" with a live "a" already
    /// cached and "b" registered alive gives 1 and first "b". Null paths, registered, cache or
    /// alive give 0 and a null first.
    /// </summary>
    internal static int Seed<T>(IEnumerable<string> paths, IReadOnlyDictionary<string, T> registered,
        IDictionary<string, T> cache, Func<T, bool> alive, Func<string, bool> nativeFallback, out string first)
    {
        first = null;
        if (paths == null || registered == null || cache == null || alive == null) return 0;
        int seen = 0, cached = 0;
        foreach (var path in paths)
        {
            if (++seen > MaximumPaths) break;
            if (string.IsNullOrEmpty(path) || (cache.TryGetValue(path, out var existing) && alive(existing)))
                continue;
            // Paths the fallback reports as natively available are left to the game's own loading.
            if (nativeFallback != null && nativeFallback(path)) continue;
            if (!registered.TryGetValue(path, out var prefab) || !alive(prefab)) continue;
            cache[path] = prefab;
            cached++;
            first ??= path;
        }
        return cached;
    }
}

internal static class RegisteredLevelPrefabCache
{
    private static PropertyInfo _registered;
    private static Action<string> _log;
    private static bool _failed;

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        // The loading screen repair and the cache bridge are attempted independently, so a failure
        // in the first does not block the second.
        if (!ModuleSettings.RepoWarningsEnabled
            || !Chainloader.PluginInfos.TryGetValue("REPOLib", out var repo)
            || repo.Instance == null) return;
        var assembly = repo.Instance.GetType().Assembly;
        try { RepairLoadingScreen(harmony, assembly); }
        catch (Exception exception) { log?.Invoke("REPOLib loading screen repair unavailable: " + exception.GetBaseException().Message); }
        _registered = assembly.GetType("REPOLib.Modules.NetworkPrefabs")?.GetProperty("Prefabs",
            BindingFlags.Public | BindingFlags.Static);
        var load = AccessTools.DeclaredMethod(typeof(LevelGenerator), "PrefabsLoad",
            new[] { typeof(string[]), typeof(string[]) });
        if (_registered?.PropertyType != typeof(IReadOnlyDictionary<string, GameObject>)
            || load?.ReturnType != typeof(IEnumerator))
        {
            log?.Invoke("REPOLib level cache bridge unavailable: registration/preload API changed; native loading retained.");
            return;
        }
        // The logger is stored only once the patch is certain, so Before logs nothing unless it
        // was patched.
        _log = log;
        // Priority.Last runs this prefix after other prefixes on PrefabsLoad.
        harmony.Patch(load, prefix: new HarmonyMethod(typeof(RegisteredLevelPrefabCache), nameof(Before)) { priority = Priority.Last });
        log?.Invoke("REPOLib level cache bridge ready: native async preload can use exact already-registered prefab IDs; missing content still fails normally.");
    }

    private static void RepairLoadingScreen(Harmony harmony, Assembly assembly)
    {
        var owner = assembly.GetType("REPOLib.BundleLoaderLoadingText");
        var text = owner?.GetField("_text", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        if (text?.FieldType != typeof(TMPro.TMP_Text)) return;
        var repair = new HarmonyMethod(typeof(RegisteredLevelPrefabCache), nameof(ClearDestroyedText));
        foreach (var name in new[] { "Show", "Hide" })
        {
            var method = owner.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                null, Type.EmptyTypes, null);
            if (method?.ReturnType != typeof(void)) continue;
            var body = PatchProcessor.ReadMethodBody(method).ToList();
            // Looks for a load of _text followed by dup and brtrue, a plain reference null check
            // that treats a destroyed Unity object as still present; methods without that exact
            // pattern are left unpatched.
            int index = body.FindIndex(i => i.Key == System.Reflection.Emit.OpCodes.Ldsfld && Equals(i.Value, text));
            if (index < 0 || index + 2 >= body.Count || body[index + 1].Key != System.Reflection.Emit.OpCodes.Dup
                || (body[index + 2].Key != System.Reflection.Emit.OpCodes.Brtrue
                    && body[index + 2].Key != System.Reflection.Emit.OpCodes.Brtrue_S)) continue;
            harmony.Patch(method, prefix: repair);
        }
    }

    /// <summary>
    /// Harmony binds this ref parameter to the _text field through the three-underscore prefix.
    /// Unity's == reports a destroyed object as null, so assigning a real null lets the patched
    /// method's reference check rebuild the text.
    /// </summary>
    private static void ClearDestroyedText(ref TMPro.TMP_Text ____text)
    {
        if (____text == null) ____text = null;
    }

    private static readonly AccessTools.FieldRef<RunManager, MultiplayerPool> Pool =
        AccessTools.FieldRefAccess<RunManager, MultiplayerPool>("multiplayerPool");
    private static readonly AccessTools.FieldRef<RunManager, Dictionary<string, UnityEngine.Object>> Singleplayer =
        AccessTools.FieldRefAccess<RunManager, Dictionary<string, UnityEngine.Object>>("singleplayerPool");

    private static void Before(LevelGenerator __instance, string[] __0, string[] __1)
    {
        // Acts only for the current LevelGenerator singleton and stops entirely once an earlier
        // call has thrown.
        if (_failed || RunManager.instance == null || __instance == null || LevelGenerator.Instance != __instance) return;
        try
        {
            var run = RunManager.instance;
            var pool = Pool(run);
            if (pool?.ResourceCache == null) return;
            var registered = _registered.GetValue(null) as IReadOnlyDictionary<string, GameObject>;
            var fallback = Singleplayer(run);
            // Both path arrays (first and second arguments) are seeded as one sequence; a live
            // GameObject already in the singleplayer pool counts as the native fallback.
            int cached = RegisteredPrefabCachePolicy.Seed((__0 ?? Array.Empty<string>()).Concat(__1 ?? Array.Empty<string>()),
                registered, pool.ResourceCache, static prefab => prefab != null,
                path => fallback != null && fallback.TryGetValue(path, out var item) && item is GameObject gameObject && gameObject != null,
                out string first);
            if (cached > 0)
                _log?.Invoke("REPOLib level cache: resolved " + cached + " registered prefab ID(s) before native preload; first: "
                    + first + ". No assets replaced or loaded by this bridge.");
        }
        catch (Exception exception)
        {
            // Any exception disables the bridge for the rest of the session; the void prefix never
            // skips PrefabsLoad, so native loading still runs.
            _failed = true;
            _log?.Invoke("REPOLib level cache bridge stopped for this session (" + exception.GetType().Name + "): "
                + exception.Message + ". Native loading and its errors remain unchanged.");
        }
    }
}
