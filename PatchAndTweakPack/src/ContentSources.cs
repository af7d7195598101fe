using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValuablesPatchpack;

/// <summary>
/// Maps plugin directories to the plugin GUIDs found in them, so a file path can be attributed to
/// exactly one source mod.
/// </summary>
internal sealed class ContentSources {
    private readonly Dictionary<string, HashSet<string>> _roots = new(StringComparer.OrdinalIgnoreCase);

    internal void Add(string directory, string guid) {
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(guid)) return;
        // Trailing separators are normalized and one is appended, so "plugins/ModA" does not
        // prefix-match "plugins/ModAB".
        var normalized = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!_roots.TryGetValue(normalized, out var guids)) _roots[normalized] = guids = new HashSet<string>(StringComparer.Ordinal);
        guids.Add(guid);
    }

    internal string Resolve(string path) {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string absolute;
        try { absolute = Path.GetFullPath(path); } catch { return null; }
        // The longest matching root wins, so a nested plugin folder takes precedence over its
        // parent.
        var sources = _roots.Where(p => absolute.StartsWith(p.Key, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.Key.Length).FirstOrDefault();
        // Returns null when the deepest root holds several GUIDs; shared directories are left
        // unattributed rather than guessed.
        return sources.Value?.Count == 1 ? sources.Value.Single() : null;
    }
}

#if LEGACY_REGISTERED_PREFAB_REPAIR
/// <summary>
/// Attributes REPOLib SDK bundles to their source mod and audits the prefabs they register. Only
/// bundles with an enabled owner are ever recorded.
/// </summary>
internal static class RegisteredPrefabRepair {
    private static readonly ContentSources Sources = new();
    private static readonly Dictionary<AssetBundle, string> Owners = new();
    private static readonly Dictionary<Type, PropertyInfo[]> ContentProperties = new();
    private static readonly HashSet<string> Warnings = new();
    private static PropertyInfo _operationPath;
    private static Action<string> _log;

    /// <summary>
    /// Re-checks the switch on every lookup, so a bundle recorded earlier returns null when its
    /// module is now off.
    /// </summary>
    internal static string OwnerFor(AssetBundle bundle) =>
        bundle != null && Owners.TryGetValue(bundle, out var guid) && ModuleSettings.EnabledFor(guid) ? guid : null;

    internal static void Apply(Harmony harmony, Action<string> log) {
        // Without a loaded REPOLib instance nothing is patched and the audit stays inactive.
        if (!Chainloader.PluginInfos.TryGetValue("REPOLib", out var repo) || repo.Instance == null) return;
        var assembly = repo.Instance.GetType().Assembly;
        var bundleLoader = assembly.GetType("REPOLib.BundleLoader");
        var load = bundleLoader?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .SingleOrDefault(m => m.Name == "LoadBundleContent" && m.GetParameters().Length == 2 &&
                                  m.GetParameters()[1].ParameterType == typeof(AssetBundle));
        var itemType = assembly.GetType("REPOLib.Objects.Sdk.ItemContent");
        var valuableType = assembly.GetType("REPOLib.Objects.Sdk.ValuableContent");
        var itemInit = itemType?.GetMethod("Initialize");
        var valuableInit = valuableType?.GetMethod("Initialize");
        _operationPath = load?.GetParameters()[0].ParameterType.GetProperty("Path");
        // Fails as a whole rather than patching some hooks, so half-applied attribution cannot
        // occur.
        if (load == null || _operationPath == null || itemInit == null || valuableInit == null)
            throw new MissingMemberException("REPOLib content registration API changed");
        // Must run before the hooks are installed so that bundles loaded right away can already
        // resolve.
        DiscoverSources();
        _log = log;
        harmony.Patch(load, prefix: new HarmonyMethod(typeof(RegisteredPrefabRepair), nameof(BundlePrefix)));
        harmony.Patch(itemInit, prefix: new HarmonyMethod(typeof(RegisteredPrefabRepair), nameof(ContentPrefix)));
        harmony.Patch(valuableInit, prefix: new HarmonyMethod(typeof(RegisteredPrefabRepair), nameof(ContentPrefix)));
        log("Automatic item prefab audit ready: SDK ownership, obsolete melee observers and invalid ItemLight setup; a master switch for each source mod. No per-frame scans.");
    }

    private static void DiscoverSources() {
        var primary = new[] {
            "Sangrento.SillyValuables",
            "SteampunkItems",
            "MinecraftStrongholdLevel"
        };
        foreach (var group in Chainloader.PluginInfos.Values
                     .Where(p => p.Instance != null && !string.IsNullOrEmpty(p.Location))
                     .ToList()
                     .GroupBy(p => Path.GetDirectoryName(p.Location), StringComparer.OrdinalIgnoreCase)) {
            // Loose DLLs in the shared plugin root would make ownership ambiguous.
            if (string.Equals(Path.GetFullPath(group.Key).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase)) continue;
            // When a folder contains one of these primary plugins, the whole folder belongs to it
            // alone, which keeps Resolve unambiguous despite helper DLLs.
            var primaryPlugin = group.FirstOrDefault(p => primary.Contains(p.Metadata.GUID));
            if (primaryPlugin != null) {
                Sources.Add(group.Key, primaryPlugin.Metadata.GUID);
                continue;
            }
            // Adding every GUID here makes a multi-plugin folder ambiguous, so Resolve returns
            // null for it.
            foreach (var plugin in group) Sources.Add(group.Key, plugin.Metadata.GUID);
        }
    }

    private static void BundlePrefix(object __0, AssetBundle __1) {
        try { TrackBundle(__0, __1); }
        catch (Exception error) { Warn("bundle", error); }
    }

    private static void TrackBundle(object operation, AssetBundle bundle) {
        if (bundle == null) return;
        var path = _operationPath.GetValue(operation) as string;
        var guid = Sources.Resolve(path);
        if (guid == null) {
            // Plugins may have loaded after the last scan, so discovery is repeated once before
            // falling back.
            DiscoverSources();
            guid = Sources.Resolve(path);
        }
        // Asset-only SDK packages have no plugin DLL directory; fall back to the known asset-module table.
        if (guid == null) guid = KnownAssetModules.Resolve(path);
        if (guid != null && ModuleSettings.EnabledFor(guid)) Owners[bundle] = guid;
    }

    private static void ContentPrefix(object __instance) {
        try { AuditContent(__instance); }
        catch (Exception error) { Warn("content", error); }
    }

    private static void AuditContent(object __instance) {
        if (__instance == null) return;
        var type = __instance.GetType();
        if (!ContentProperties.TryGetValue(type, out var properties))
            ContentProperties[type] = properties = new[] {
                type.GetProperty("Bundle"),
                type.GetProperty("Prefab")
            };
        // SDK content types without both properties are skipped silently.
        if (properties[0] == null || properties[1] == null) return;
        var bundle = properties[0].GetValue(__instance) as AssetBundle;
        if (OwnerFor(bundle) is not string guid) return;
        var prefab = properties[1].GetValue(__instance) as Component;
        if (prefab is null) return;
        ItemLightRepair.Audit(prefab.gameObject, guid);
        foreach (var melee in prefab.GetComponentsInChildren<Photon.Pun.PhotonView>(true)
                     .Where(MeleeObservationRepair.HasObsoleteMelee)) {
            // RegisterOwnedPrefab's false result skips the prefab; the repair depends on it
            // succeeding.
            if (!MeleeObservationRepair.Modules.RegisterOwnedPrefab(melee.gameObject.name, guid)) continue;
            var repaired = MeleeObservationRepair.Repair(melee);
            if (repaired > 0) _log($"[{guid}] Repaired prefab {melee.gameObject.name}: removed {repaired} obsolete ItemMelee observation(s); gameplay retained.");
        }
    }

    /// <summary>
    /// Logs only the first failure per phase ("bundle" or "content"); exceptions never propagate
    /// into REPOLib's registration.
    /// </summary>
    private static void Warn(string phase, Exception error) {
        if (Warnings.Add(phase)) _log?.Invoke($"Automatic prefab {phase} audit failed; original content registration continues: {error.GetBaseException().Message}");
    }
}
#endif
