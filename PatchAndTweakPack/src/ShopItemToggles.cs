/*
 * Lets the host switch individual shop items off through per-item boolean settings and strips
 * disabled items from shop stock. Apply finds REPOLib's item registry by reflection and patches
 * item registration, native item loading and three steps of native shop stocking. Registration
 * hooks record where each item came from and mark the shared catalog dirty. A component then runs
 * Refresh one real-time second later, binding one setting per item in a section derived from that
 * origin. When the master setting is on and the caller is master client or singleplayer, the shop
 * patches remove items whose setting is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class ShopItemToggles
{
    /// <summary>
    /// Origin per item. SDK attribution overwrites an earlier entry, legacy attribution keeps an
    /// existing one, and vanilla tagging skips items already present.
    /// </summary>
    private static readonly Dictionary<Item, Origin> Sources = new();
    /// <summary>
    /// One bound setting per item. Refresh rebinds an item only when its computed section or key
    /// differs from the stored definition.
    /// </summary>
    private static readonly Dictionary<Item, ConfigEntry<bool>> Entries = new();
    private static readonly HashSet<Item> Vanilla = new();
    /// <summary>
    /// Contexts already logged, so each context produces at most one warning.
    /// </summary>
    private static readonly HashSet<string> Warned = new();
    /// <summary>
    /// Stays null until SetVanilla accepts at least one item. NativeLoaded and RefreshForMenu stop
    /// collecting vanilla items once it is set.
    /// </summary>
    private static Item[] _vanilla;
    private static PropertyInfo _registered;
    private static FieldInfo _pendingItems;
    private static PropertyInfo _residentPrefabs;
    private static ConfigEntry<bool> _enabled;
    private static ShopItemCatalogRefresh _refresh;
    private static Action<string> _log;
    /// <summary>
    /// Starts true so the first Refresh binds every known item.
    /// </summary>
    private static bool _dirty = true;
    /// <summary>
    /// Caps both the vanilla list and the number of bound settings.
    /// </summary>
    private const int MaximumEntries = 4096;

    /// <summary>
    /// Each REPOLib member may resolve to null when that plugin or member is absent. Only the three
    /// native shop methods are required; without them the method returns before the master setting
    /// is bound or any patch is applied.
    /// </summary>
    internal static void Apply(Harmony harmony, GameObject host, Action<string> log)
    {
        _log = log; BepInEx.PluginInfo info; Chainloader.PluginInfos.TryGetValue("REPOLib", out info);
        Assembly repoLib = info?.Instance?.GetType().Assembly; var catalog = repoLib?.GetType("REPOLib.Modules.Items");
        _registered = catalog?.GetProperty("RegisteredItems", BindingFlags.Public | BindingFlags.Static);
        _pendingItems = catalog == null ? null : AccessTools.Field(catalog, "_itemsToRegister");
        // Catalog reads this field with GetValue(null) and treats it as an item list, so it is
        // accepted only when it is static and typed List<Item>.
        if (_pendingItems != null && (!_pendingItems.IsStatic || _pendingItems.FieldType != typeof(List<Item>))) _pendingItems = null;
        _residentPrefabs = repoLib?.GetType("REPOLib.Modules.NetworkPrefabs")?.GetProperty("Prefabs", BindingFlags.Public | BindingFlags.Static);
        var registerItem = catalog?.GetMethod("RegisterItem", new[] { typeof(ItemAttributes) });
        var registerItems = catalog == null ? null : AccessTools.Method(catalog, "RegisterItems", Type.EmptyTypes);
        var sdkInitialize = repoLib?.GetType("REPOLib.Objects.Sdk.ItemContent")?.GetMethod("Initialize");
        var nativeLoad = AccessTools.DeclaredMethod(typeof(StatsManager), nameof(StatsManager.LoadItemsFromFolder), Type.EmptyTypes);
        // The stock-population method is chosen by signature: a single List<PunManager+ItemSpawn>
        // parameter.
        var shopItems = AccessTools.Method(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager), Type.EmptyTypes); var populate = typeof(PunManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SingleOrDefault(m => m.Name == "ShopPopulateItemVolumes" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(List<>) && m.GetParameters()[0].ParameterType.GetGenericArguments()[0].FullName == "PunManager+ItemSpawn"); var spawn = AccessTools.Method(typeof(PunManager), nameof(PunManager.SpawnShopItem));
        if (shopItems == null || populate == null || spawn == null) { log("Shop item controls unavailable: native shop stock API is unsupported."); return; }
        _enabled = ModuleSettings.File.Bind("Shop item availability", "Enabled", true, "Allow individual vanilla and modded shop items to be switched off in the alphabetical item list. The host decides what may appear in future shop stock. Owned items and mission loot stay available.");
        _refresh = host.AddComponent<ShopItemCatalogRefresh>();
        // SdkSource reads the content object from the first argument, so the patch is applied only
        // when Initialize takes exactly one parameter.
        if (sdkInitialize != null && sdkInitialize.GetParameters().Length == 1) harmony.Patch(sdkInitialize, prefix: new(typeof(ShopItemToggles), nameof(SdkSource)));
        // LegacySource uses _registered's declaring assembly to skip REPOLib's own stack frames,
        // so it needs that property.
        if (registerItem != null && _registered != null) harmony.Patch(registerItem, prefix: new(typeof(ShopItemToggles), nameof(LegacySource)), postfix: new(typeof(ShopItemToggles), nameof(RegistrationChanged)));
        if (registerItems != null) harmony.Patch(registerItems, postfix: new(typeof(ShopItemToggles), nameof(RegistrationChanged)));
        // First priority makes the vanilla capture run ahead of other postfixes on the same
        // method.
        if (nativeLoad != null) harmony.Patch(nativeLoad, postfix: new(typeof(ShopItemToggles), nameof(NativeLoaded)) { priority = Priority.First });
        // Last priority makes the three filters see the pools after other patches have changed
        // them.
        harmony.Patch(shopItems, postfix: new(typeof(ShopItemToggles), nameof(FilterGathered)) { priority = Priority.Last });
        harmony.Patch(populate, prefix: new(typeof(ShopItemToggles), nameof(FilterBeforeStock)) { priority = Priority.Last });
        harmony.Patch(spawn, prefix: new(typeof(ShopItemToggles), nameof(FilterFinalCandidates)) { priority = Priority.Last });
        // Marks the catalog dirty and schedules the first deferred Refresh.
        RegistrationChanged(); log("Shop item controls ready: alphabetical vanilla and registered modded item settings, with host-owned stock.");
    }

    /// <summary>
    /// Prefix that reads the item prefab from the SDK content instance and the author and name from
    /// its argument. For author "A" and name "B" it produces Id "sdk:A/B", Name "B by A" and a
    /// tuning key "asset:A:B". One specific pair gets a fixed key instead.
    /// </summary>
    private static void SdkSource(object __instance, object __0)
    {
        try
        {
            var prefab = __instance?.GetType().GetProperty("Prefab")?.GetValue(__instance) as ItemAttributes;
            if (prefab == null || prefab.item == null || __0 == null) return;
            var content = __0.GetType(); var author = content.GetProperty("Author")?.GetValue(__0) as string; var name = content.GetProperty("Name")?.GetValue(__0) as string;
            if (string.IsNullOrWhiteSpace(author) || string.IsNullOrWhiteSpace(name)) return;
            Sources[prefab.item] = new Origin { Id = "sdk:" + author + "/" + name, Name = name + " by " + author, Label = name, Author = author };
            var key = author == "Sangrento" && name == "SillyValuables" ? "Sangrento.SillyValuables" : "asset:" + author + ":" + name;
            ItemTuning.NotePrefab(prefab, key);
        }
        catch (Exception e) { Warn("SDK attribution", e); }
    }

    /// <summary>
    /// Prefix that attributes a legacy registration to the calling plugin by walking the stack. The
    /// prefab is noted with no key even when the item is already attributed.
    /// </summary>
    private static void LegacySource(ItemAttributes __0)
    {
        try
        {
            if (__0 == null || __0.item == null) return;
            ItemTuning.NotePrefab(__0, null);
            if (Sources.ContainsKey(__0.item)) return;
            var self = typeof(ShopItemToggles).Assembly;
            foreach (var frame in new StackTrace(false).GetFrames() ?? Array.Empty<StackFrame>())
            {
                var caller = frame.GetMethod()?.DeclaringType?.Assembly;
                // Frames from this assembly and from REPOLib are skipped, so the first remaining
                // plugin frame is taken as the registrant.
                if (caller == null || caller == self || caller == _registered.DeclaringType.Assembly) continue;
                var owners = Chainloader.PluginInfos.Values.Where(p => p.Instance != null && p.Instance.GetType().Assembly == caller).ToArray();
                if (owners.Length == 0) continue;
                // If more than one loaded plugin shares the calling assembly, the owner is
                // ambiguous and the item is left unattributed.
                if (owners.Length != 1) return;
                var owner = owners[0];
                Sources[__0.item] = new Origin { Id = "plugin:" + owner.Metadata.GUID, Name = owner.Metadata.Name, Label = owner.Metadata.Name };
                ItemTuning.NotePrefab(__0, owner.Metadata.GUID);
                break;
            }
        }
        catch (Exception e) { Warn("legacy attribution", e); }
    }

    /// <summary>
    /// Builds one menu row per bound setting. Items without an origin are grouped as unattributed,
    /// and Basic marks health packs and both kinds of upgrade.
    /// </summary>
    internal static List<MenuLabelPolicy.Row> MenuRows()
    {
        var rows = new List<MenuLabelPolicy.Row>(Entries.Count);
        foreach (var pair in Entries)
        {
            if (pair.Key == null || pair.Value == null) continue;
            Sources.TryGetValue(pair.Key, out var source);
            rows.Add(new MenuLabelPolicy.Row
            {
                Section = pair.Value.Definition.Section,
                Key = pair.Value.Definition.Key,
                SettingsSection = ItemTuning.SettingsSection(pair.Key),
                Source = source?.Label ?? source?.Name ?? "Unattributed mod items",
                Author = source?.Author,
                ItemName = pair.Key.itemName,
                AssetName = pair.Key.name,
                Basic = pair.Key.itemType == SemiFunc.itemType.healthPack || pair.Key.itemType == SemiFunc.itemType.item_upgrade || pair.Key.itemType == SemiFunc.itemType.player_upgrade
            });
        }
        return rows;
    }

    private static void RegistrationChanged() { _dirty = true; if (_refresh != null) _refresh.Schedule(); }

    /// <summary>
    /// Captures vanilla items only from the first load that yields a non-empty dictionary.
    /// </summary>
    private static void NativeLoaded(StatsManager __instance)
    {
        if (_vanilla != null || __instance == null || __instance.itemDictionary.Count == 0) return;
        SetVanilla(__instance.itemDictionary.Values.ToArray());
    }

    /// <summary>
    /// Before any native load has happened, vanilla items are loaded from the stats manager's
    /// folder path, or from "ScriptableObjects" when that path is blank. Refresh then does nothing
    /// unless something is dirty.
    /// </summary>
    internal static void RefreshForMenu()
    {
        if (_vanilla == null) try
        {
            string path = StatsManager.instance?.folderPath;
            SetVanilla(Resources.LoadAll<Item>(string.IsNullOrWhiteSpace(path) ? "ScriptableObjects" : path));
        }
        catch (Exception e) { Warn("vanilla item catalog", e); }
        Refresh();
    }

    private static void SetVanilla(Item[] items)
    {
        // Items that already have an origin are excluded, so registered mod items found in the
        // same resource folder keep their attribution.
        var unique = items.Where(i => i != null && i.prefab != null && !i.disabled && !string.IsNullOrEmpty(i.name) && !Sources.ContainsKey(i)).Take(MaximumEntries).ToArray();
        // An empty result leaves _vanilla null, so a later load or menu open can try again.
        if (unique.Length == 0) return;
        _vanilla = unique;
        foreach (var item in _vanilla) { Vanilla.Add(item); Sources[item] = new Origin { Id = "vanilla", Name = "Vanilla", Label = "Vanilla" }; }
        RegistrationChanged();
    }

    /// <summary>
    /// Merges pending registrations, registered items and vanilla items in that order. The HashSet
    /// drops duplicates, so the first source to list an item wins.
    /// </summary>
    private static List<Item> Catalog()
    {
        var seen = new HashSet<Item>(); var all = new List<Item>();
        // ToList copies the sequence before iterating it, so the loop never walks the source
        // collection directly.
        void Add(IEnumerable source) { if (source == null) return; foreach (var value in source.Cast<object>().ToList()) if (value is Item item && item != null && seen.Add(item)) all.Add(item); }
        if (_pendingItems != null) try { Add(_pendingItems.GetValue(null) as IEnumerable); } catch (Exception e) { Warn("pending registrations", e); }
        Add(_registered?.GetValue(null) as IEnumerable); Add(_vanilla); return all;
    }

    internal static void Refresh()
    {
        if (!_dirty) return;
        // Automatic saving is turned off while binding in a batch. The finally block restores it
        // and writes the file once if anything was bound.
        var file = ModuleSettings.File; var oldSave = file.SaveOnConfigSet; bool changed = false;
        try
        {
            var registered = Catalog();
            var prefabs = _residentPrefabs?.GetValue(null) as IReadOnlyDictionary<string, GameObject>;
            file.SaveOnConfigSet = false;
            foreach (var item in registered)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.name)) continue;
                if (!Sources.TryGetValue(item, out var source)) source = new Origin { Id = "unknown", Name = "Unattributed mod items" };
                var section = ShopItemPolicy.Section(source.Id, source.Name); var key = ShopItemPolicy.Key(item.name);
                // When REPOLib holds a network prefab at the item's resource path, that prefab's
                // attributes are noted for tuning too.
                var path = item.prefab?.ResourcePath; if (path != null && prefabs != null && prefabs.TryGetValue(path, out var prefab) && prefab != null) ItemTuning.NotePrefab(prefab.GetComponent<ItemAttributes>(), null);
                // An item is rebound when a later attribution changes its section, for example
                // from unattributed to its plugin.
                if (Entries.TryGetValue(item, out var existing) && existing.Definition.Section == section && existing.Definition.Key == key) continue;
                // Stops binding once the cap is reached. Items left out have no setting, so Filter
                // never removes them.
                if (Entries.Count >= MaximumEntries && !Entries.ContainsKey(item)) { Warn("catalog limit", new InvalidOperationException("More than 4096 item definitions; additional items keep their original availability.")); break; }
                // Settings default to true, so a newly seen item stays in stock until it is
                // unchecked.
                Entries[item] = file.Bind(section, key, true, "Allow " + ShopItemPolicy.Safe(item.itemName) + " in future shop stock. Uncheck to disable. Source: " + source.Name + ". Asset: " + item.name + ". Only the host decides; owned items, mission spawns, prices and upgrade sharing are unchanged. Source is inferred from registration, not the name."); ItemTuning.Bind(item, section, key, Vanilla.Contains(item)); changed = true;
            }
            // Cleared only after the loop completes. An exception leaves the catalog dirty so the
            // next call retries.
            _dirty = false;
        }
        catch (Exception e) { Warn("catalog refresh", e); }
        finally { file.SaveOnConfigSet = oldSave; if (changed && oldSave) { try { file.Save(); } catch (Exception e) { Warn("catalog save", e); } } }
    }

    private static bool HostEnabled() => _enabled != null && _enabled.Value && SemiFunc.IsMasterClientOrSingleplayer();
    /// <summary>
    /// Walks the list backwards so RemoveAt never shifts an index that has not been checked yet.
    /// Items without a setting are kept.
    /// </summary>
    private static void Filter(List<Item> pool)
    {
        if (pool == null) return;
        for (int i = pool.Count - 1; i >= 0; i--) if (pool[i] != null && Entries.TryGetValue(pool[i], out var entry) && !entry.Value) pool.RemoveAt(i);
    }
    private static void FilterGathered(ShopManager __instance) => FilterPools(__instance);
    private static void FilterBeforeStock() => FilterPools(ShopManager.instance);
    private static void FilterPools(ShopManager shop)
    {
        if (!HostEnabled() || shop == null) return;
        // Refresh runs first so items registered since the last pass have settings before the
        // pools are filtered.
        Refresh(); Filter(shop.potentialItems); Filter(shop.potentialItemConsumables); Filter(shop.potentialItemHealthPacks); Filter(shop.potentialItemUpgrades);
        // Each secret-item list is filtered in place.
        if (shop.potentialSecretItems != null) foreach (var list in shop.potentialSecretItems.Values) Filter(list);
    }
    /// <summary>
    /// Filters the item list passed as the second argument to SpawnShopItem.
    /// </summary>
    private static void FilterFinalCandidates(List<Item> __1) { if (HostEnabled()) Filter(__1); }

    private sealed class Origin { internal string Id; internal string Name; internal string Label; internal string Author; }
    /// <summary>
    /// Logs only the first exception for each context.
    /// </summary>
    private static void Warn(string context, Exception e) { if (Warned.Add(context)) _log?.Invoke("Shop item controls: " + context + ": " + e.GetType().Name + ". " + e.Message); }
}

/// <summary>
/// Coalesces catalog refresh requests into one deferred call.
/// </summary>
internal sealed class ShopItemCatalogRefresh : MonoBehaviour
{
    private bool _pending;
    /// <summary>
    /// While a coroutine is pending, further requests are ignored, so several registrations within
    /// one second lead to a single Refresh.
    /// </summary>
    internal void Schedule() { if (!_pending) { _pending = true; StartCoroutine(Deferred()); } }
    /// <summary>
    /// Real-time waiting means the delay still elapses when game time scale is zero.
    /// </summary>
    private System.Collections.IEnumerator Deferred() { yield return new WaitForSecondsRealtime(1f); _pending = false; ShopItemToggles.Refresh(); }
}
