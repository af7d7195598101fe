using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValuablesPatchpack
{
#if LEGACY_OBSERVATION_PLUGIN_1_4_22
    [BepInPlugin(Guid, "patchandtweakpack", "1.4.22")]
    [BepInDependency("Sangrento.SillyValuables", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("SteampunkItems", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MinecraftStrongholdLevel", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("bulletbot.keybindlib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("bulletbot.moreupgrades", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("REPOPresents", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Vippy.SharedUpgradesPlus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("REPO_All_Shop_Items_in_Level", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Dj_Haski.AdvanceMyShop", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("flipf17.FragileValuables", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Vippy.ScalerCore", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ObservationRepairPlugin : BaseUnityPlugin
    {
        public const string Guid = "local.SillyValuablesFix.ItemNetworking";
        private static ObservationRepairPlugin _instance;
        private Harmony _harmony;
        private PatchLifetime _lifetime;
        private void Awake()
        {
            // Activated first so the StartupSettings.Value lookups below can resolve their
            // overrides.
            StartupSettings.Activate();
            // Counts as present only if the plugin both loaded and created an instance. A listed
            // but failed plugin does not count.
            bool sillyDependency = Chainloader.PluginInfos.TryGetValue(
                "Sangrento.SillyValuables",
                out PluginInfo sillyDependencyInfo
            ) && sillyDependencyInfo.Instance != null;

            bool steampunkDependency = Chainloader.PluginInfos.TryGetValue(
                "SteampunkItems",
                out PluginInfo steampunkDependencyInfo
            ) && steampunkDependencyInfo.Instance != null;

            bool minecraftDependency = Chainloader.PluginInfos.TryGetValue(
                "MinecraftStrongholdLevel",
                out PluginInfo minecraftDependencyInfo
            ) && minecraftDependencyInfo.Instance != null;

            bool sillyEnabled = ModuleSettings.SillyEnabled;
            bool steampunkEnabled = ModuleSettings.SteampunkEnabled;
            // The StartupSettings value, if present, takes precedence over the bound config entry.
            // Prefab lists are read only here, which is why a restart is needed after changing
            // them.
            string extraSilly = StartupSettings.Value("Additional prefabs/SillyValuables",
                ModuleSettings.File.Bind("Additional prefabs", "SillyValuables", "",
                    "Optional comma-separated prefab names to include in the SillyValuables module. Its mod must be installed and its master toggle enabled; only invalid ItemMelee observations are removed. Restart after changing.").Value);
            string extraSteampunk = StartupSettings.Value("Additional prefabs/SteampunkItems",
                ModuleSettings.File.Bind("Additional prefabs", "SteampunkItems", "",
                    "Optional comma-separated prefab names to include in the SteampunkItems module. Its mod must be installed and its master toggle enabled; only invalid ItemMelee observations are removed. Restart after changing.").Value);
            // Each module needs both its mod loaded (an Instance exists) and its config toggle on.
            // The extra prefab lists are only read inside an enabled module, so they are ignored
            // otherwise.
            MeleeObservationRepair.Modules = new PatchModules(
                sillyDependency && sillyEnabled,
                steampunkDependency && steampunkEnabled,
                extraSilly,
                extraSteampunk,
                minecraftDependency && ModuleSettings.MinecraftEnabled
            );

            _instance = this;
            _harmony = new Harmony(Guid);
            // PatchLifetime is given UnpatchSelf, so it removes only patches made under this
            // plugin's Guid.
            _lifetime = new PatchLifetime(_harmony.UnpatchSelf);
            ModuleSettings.RegisterKnownModules();
            try
            {
                // Each optional fix has its own try block, so one failure logs a warning and the
                // later fixes still apply.
                WeaponHoldTweak.Apply(_harmony, gameObject, message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Weapon hold tweak unavailable: " + error.GetBaseException().Message);
            }

            try
            {
                ItemAudioTweak.Apply(_harmony, message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Riff Ripper volume tweak unavailable: " + error.GetBaseException().Message);
            }

            try
            {
                MissionItemRegistry.Apply(_harmony, gameObject);
            }
            catch (Exception error)
            {
                Logger.LogWarning("Initial mission-item tracking unavailable: " + error.GetBaseException().Message);
            }

            try
            {
                MissionCrystals.Apply(_harmony, gameObject, message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Mission crystal use unavailable: " + error.GetBaseException().Message);
            }

            try
            {
                SkipDisposalArena.Apply(_harmony, message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Skip disposal arena unavailable: " + error.GetBaseException().Message);
            }

            try
            {
                ValuableRescue.Apply(_harmony, gameObject, message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Trapped valuable rescue unavailable: " + error.GetBaseException().Message);
            }

            // Set before AddComponent, so the component's logging is wired up before it starts
            // running.
            LobbyStartupSettings.Log = delegate (string message) { Logger.LogWarning(message); };
            gameObject.AddComponent<LobbyStartupSettings>();

            try
            {
                Chainloader.PluginInfos.TryGetValue("nickklmao.repoconfig", out PluginInfo repoConfigInfo);
                // Passes null when the config-menu mod is absent. Each compat Apply receives the
                // instance or null and decides for itself whether to do anything.
                InGameConfigMenu.Apply(_harmony, repoConfigInfo?.Instance, ModuleSettings.File, message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("In-game config menu unavailable: " + error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("flipf17.FragileValuables", out PluginInfo fragileInfo);
                FragileValuablesCompat.Apply(_harmony, fragileInfo?.Instance,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("FragileValuables UI compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("Vippy.ScalerCore", out PluginInfo scalerInfo);
                ScalerProbeCompat.Apply(_harmony, scalerInfo?.Instance,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("ScalerCore field-probe compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("Dj_Haski.AdvanceMyShop", out PluginInfo shopInfo);
                PriceBaselineCapture.Apply(_harmony, shopInfo?.Instance,
                    message => Logger.LogWarning(message));
                ColoredShopPrices.Apply(_harmony, message => Logger.LogWarning(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Colored Discounts and Markups unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                ShopPriceBrowser.Apply(_harmony, gameObject,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Shop price browsing unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("Vippy.SharedUpgradesPlus", out PluginInfo sup);
                SharedUpgradeDiscoveryCompat.Apply(_harmony, sup?.Instance,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("SharedUpgradesPlus discovery compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("REPOPresents", out PluginInfo presentsInfo);
                PresentsValueRepair.Apply(presentsInfo?.Instance,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("REPOPresents value-range compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("REPOPresents", out PluginInfo presentsInfo);
                PresentsPoolCompat.Apply(_harmony, presentsInfo?.Instance,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("REPOPresents pool compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("REPO_All_Shop_Items_in_Level", out PluginInfo allShopsInfo);
                ShopSpawnPathCompat.Apply(_harmony, allShopsInfo?.Instance,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Shop-item spawn-path compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                CartDisplayCompat.Apply(_harmony, minecraftDependency,
                    message => Logger.LogWarning(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Cart value-display compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("REPOLib", out PluginInfo repoLibInfo);
                // The REPOLib assembly may be null when REPOLib is not loaded.
                RegistrationWarnings.Apply(_harmony, repoLibInfo?.Instance?.GetType().Assembly);
            }
            catch (Exception error)
            {
                Logger.LogWarning("REPOLib registration warning compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("REPOLib", out PluginInfo repoLibInfo);
                MelanieLevelGuard.Apply(_harmony, repoLibInfo?.Instance?.GetType().Assembly,
                    message => Logger.LogWarning(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Melanie level registration guard unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("REPOLib", out PluginInfo repoLibInfo);
                DandyUraniumRepair.Apply(_harmony, repoLibInfo?.Instance?.GetType().Assembly,
                    message => Logger.LogWarning(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Dandy's World uranium audio compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out PluginInfo moreUpgradesInfo);
                MoreUpgradesShopCompat.Apply(_harmony, moreUpgradesInfo?.Instance,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("MoreUpgrades shop compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out PluginInfo moreUpgradesInfo);
                MoreShopInventoryCompat.Apply(_harmony, moreUpgradesInfo?.Instance,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("MoreUpgrades shop inventory compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out PluginInfo moreUpgradesInfo);
                MoreManagerCompat.Apply(_harmony, moreUpgradesInfo?.Instance,
                    message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("MoreUpgrades manager compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                SillyHealthMeshRepair.Apply(_harmony, sillyDependency, message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("SillyValuables health mesh compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                if (!HealthLightCompat.Apply(_harmony, sillyDependency, message => Logger.LogInfo(message)))
                {
                    Logger.LogWarning("Health-use light layout is unsupported; original behavior retained.");
                }
            }
            catch (Exception error)
            {
                Logger.LogWarning("Health-use light compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                ColliderMaterialCompat.Apply(_harmony, message => Logger.LogWarning(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Collider material reset compatibility unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                SourceComponentRepairs.Apply(_harmony, message => Logger.LogWarning(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Source component recovery/diagnostics unavailable: " +
                    error.GetBaseException().Message);
            }

            try
            {
                Chainloader.PluginInfos.TryGetValue("bulletbot.keybindlib", out PluginInfo keybindLib);
                KeybindCompat.Apply(_harmony, keybindLib?.Instance, message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("KeybindLib compatibility unavailable: " + error.GetBaseException().Message);
            }

            try
            {
                if (sillyDependency && sillyEnabled)
                {
                    // Only reached when sillyDependency is true, so sillyDependencyInfo.Instance is
                    // non-null here.
                    ExceptionVisibility.Apply(_harmony, sillyDependencyInfo.Instance.GetType().Assembly);
                }
            }
            catch (Exception error)
            {
                Logger.LogWarning("SillyValuables exception visibility fix unavailable: " + error.GetBaseException().Message);
            }

            try
            {
                ItemLightRepair.Apply(
                    _harmony,
                    message => Logger.LogInfo(message),
                    message => Logger.LogWarning(message)
                );
            }
            catch (Exception error)
            {
                Logger.LogWarning("ItemLight compatibility unavailable: " + error.GetBaseException().Message);
            }

            try
            {
                RegisteredPrefabRepair.Apply(_harmony, message => Logger.LogInfo(message));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Automatic prefab audit unavailable; known prefab fallbacks remain active: " +
                    error.GetBaseException().Message);
            }

            // If the game's ItemMelee ever implements IPunObservable, none of its observations are
            // obsolete, so the Photon patches are never installed. Every optional tweak above is
            // already applied by this point and stays active.
            if (typeof(IPunObservable).IsAssignableFrom(typeof(ItemMelee)))
            {
                Logger.LogInfo("ItemMelee already implements IPunObservable; no obsolete observation repair needed.");
                return;
            }

            try
            {
                MethodInfo viewAwake = AccessTools.DeclaredMethod(typeof(PhotonView), "Awake", Type.EmptyTypes);
                MethodInfo start = AccessTools.DeclaredMethod(typeof(ItemMelee), "Start", Type.EmptyTypes);
                // Both targets are checked before patching anything, so a partial install cannot
                // leave only one prefix active.
                if (viewAwake == null || start == null)
                {
                    throw new MissingMethodException("PhotonView.Awake / ItemMelee.Start");
                }

                // Runs before PhotonView.Awake so the obsolete entries are gone before Photon
                // processes the observed list for that view.
                _harmony.Patch(
                    viewAwake,
                    prefix: new HarmonyMethod(typeof(ObservationRepairPlugin), nameof(ViewAwakePrefix))
                );

                // Second entry point: ItemMelee.Start repairs the view again before melee setup,
                // for cases where Awake ran before the patch existed or the list still held the
                // entry. Repair is idempotent, so running both costs nothing: the second pass
                // removes 0.
                _harmony.Patch(
                    start,
                    prefix: new HarmonyMethod(typeof(ObservationRepairPlugin), nameof(MeleeStartPrefix))
                );

                if (sillyDependency && sillyEnabled)
                {
                    Logger.LogInfo("SillyValuables module active: Baguette, Comic Large Pencil, Moonlight Greatsword, Halloween Hammer and configured extra prefabs.");
                }

                if (steampunkDependency && steampunkEnabled)
                {
                    Logger.LogInfo("SteampunkItems module active: Pickaxe_SP and configured extra prefabs.");
                }

                if (minecraftDependency && ModuleSettings.MinecraftEnabled)
                {
                    Logger.LogInfo("MinecraftStrongholdLevel module active: Diamond Sword and automatic SDK prefab auditing.");
                }

                Logger.LogInfo("Repairs remove only obsolete, non-observable ItemMelee entries; items and valid networking components retained.");
            }
            catch (Exception error)
            {
                // Only the observation repair is disabled here; the tweaks applied earlier stay in
                // place.
                Logger.LogError("Item networking repair inactive because the game API is incompatible: " + error);
            }
        }

        private static void ViewAwakePrefix(PhotonView __instance)
        {
            int removed = MeleeObservationRepair.Repair(__instance);
            if (removed > 0)
            {
                // Null-conditional because the prefix can still fire after OnDestroy has cleared
                // _instance.
                _instance?.Logger.LogInfo(
                    $"Removed {removed} obsolete ItemMelee observation(s) from {__instance.gameObject.name}; gameplay components retained."
                );
            }
        }

        private static void MeleeStartPrefix(ItemMelee __instance)
        {
            int removed = MeleeObservationRepair.RepairForMelee(__instance);
            if (removed > 0)
            {
                _instance?.Logger.LogInfo(
                    $"Removed {removed} obsolete ItemMelee observation(s) from {__instance.gameObject.name} before melee initialization."
                );
            }
        }

        /// <summary>
        /// Signals shutdown on quit, ahead of any OnDestroy during teardown.
        /// </summary>
        private void OnApplicationQuit()
        {
            _lifetime?.BeginShutdown();
        }

        private void OnDestroy()
        {
            // Only the instance stored in _instance detaches the patches. A second plugin object
            // being destroyed must not unpatch the live one.
            if (ReferenceEquals(_instance, this))
            {
                _lifetime?.Detach();
                _instance = null;
            }
        }
    }
#endif

    /// <summary>
    /// Removes non-observable ItemMelee entries from a PhotonView's observed list, only for prefabs
    /// owned by an enabled module. The item components themselves stay on the object.
    /// </summary>
    internal static class MeleeObservationRepair
    {
        /// <summary>
        /// Read-only version of the check in Repair. It does not consult Modules, so it reports
        /// obsolete entries on any prefab.
        /// </summary>
        internal static bool HasObsoleteMelee(PhotonView view)
        {
            var components = view?.ObservedComponents;
            if (components == null) return false;

            foreach (Component component in components)
            {
                // An entry counts as obsolete only if it is an ItemMelee, lives on the same
                // GameObject as the view, and does not implement IPunObservable. Melee components
                // observed from other objects are left alone.
                if (component is ItemMelee &&
                    ReferenceEquals(component.gameObject, view.gameObject) &&
                    !(component is IPunObservable))
                {
                    return true;
                }
            }
            return false;
        }

        internal static int Repair(PhotonView view)
        {
            // Only views whose GameObject name maps to an enabled module are touched. Every other
            // prefab keeps its observed list unchanged, even if it holds the same kind of entry.
            if (view == null ||
                !Modules.TryGetModule(view.gameObject.name, out _))
            {
                return 0;
            }

            var components = view.ObservedComponents;
            if (components == null) return 0;

            int removed = 0;
            // Walks backwards so RemoveAt(i) does not shift the entries still to be visited; a
            // forward loop would skip the element that slides into slot i.
            for (int i = components.Count - 1; i >= 0; i--)
            {
                Component component = components[i];
                // Same three-part test as HasObsoleteMelee; keep the two in step, or detection and
                // repair will disagree.
                if (component is ItemMelee &&
                    ReferenceEquals(component.gameObject, view.gameObject) &&
                    !(component is IPunObservable))
                {
                    components.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        internal static int RepairForMelee(ItemMelee melee)
        {
            // A melee without a PhotonView passes null to Repair, which returns 0.
            return melee != null ? Repair(melee.GetComponent<PhotonView>()) : 0;
        }

        /// <summary>
        /// Default has every module off, so Repair is a no-op until Awake replaces this with the
        /// configured set.
        /// </summary>
        internal static PatchModules Modules = new PatchModules(false, false, "", "", false);
    }

    internal sealed class PatchModules
    {
        /// <summary>
        /// True when any observation-repair prefab is registered. Light-only entries do not count.
        /// </summary>
        internal bool Any => _owners.Count > 0;

        /// <summary>
        /// Ordinal comparison: prefab names must match in case and spelling once "(Clone)" and
        /// surrounding whitespace are removed.
        /// </summary>
        private readonly Dictionary<string, string> _owners = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// A separate table for light fixes. These prefabs are never used for observation repair,
        /// because TryGetModule only reads _owners.
        /// </summary>
        private readonly Dictionary<string, string> _lightOwners = new Dictionary<string, string>(StringComparer.Ordinal);

        internal PatchModules(bool sillyPresentAndEnabled, bool steampunkPresentAndEnabled, string extraSilly = "", string extraSteampunk = "", bool minecraftPresentAndEnabled = false)
        {
            if (sillyPresentAndEnabled)
            {
                _lightOwners["Item Gun Guts"] = "Sangrento.SillyValuables";
                _lightOwners["Item Stop Sign"] = "Sangrento.SillyValuables";
                _lightOwners["Item Pet Rock"] = "Sangrento.SillyValuables";

                Add("Sangrento.SillyValuables", new[]
                {
                    "Item Baguette",
                    "Item Comic Large Pencil",
                    "Item The Moonlight Greatsword",
                    "Item Halloween Hammer"
                });
                AddExtra("Sangrento.SillyValuables", extraSilly);
            }

            if (steampunkPresentAndEnabled)
            {
                Add("SteampunkItems", new[] { "Item Melee Pickaxe_SP" });
                AddExtra("SteampunkItems", extraSteampunk);
            }

            if (minecraftPresentAndEnabled)
            {
                Add("MinecraftStrongholdLevel", new[] { "MC Item Diamond Sword" });
            }
        }

        private void Add(string owner, IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                // Blank names are skipped. A later Add with the same normalized name overwrites
                // the owner, so the last module listed wins.
                if (!string.IsNullOrWhiteSpace(name)) _owners[Normalize(name)] = owner;
            }
        }

        private void AddExtra(string owner, string names)
        {
            // Accepts both ',' and ';' as separators. Null or empty config adds nothing.
            // Surrounding spaces are removed in Normalize, so " Item A , Item B" yields two names.
            Add(owner, (names ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string Normalize(string name)
        {
            // A null prefab name normalizes to "", which is never stored, so lookups with it
            // return false.
            if (name == null) return "";
            name = name.Trim();
            // Loops so stacked suffixes are removed too. For example, "Item Baguette(Clone)
            // (Clone)" becomes "Item Baguette", because TrimEnd drops the space left between the
            // two suffixes.
            while (name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
            }
            return name;
        }

        internal bool TryGetModule(string prefabName, out string owner)
        {
            return _owners.TryGetValue(Normalize(prefabName), out owner);
        }

        internal bool TryGetLightModule(string prefabName, out string owner)
        {
            return _lightOwners.TryGetValue(Normalize(prefabName), out owner);
        }

        /// <summary>
        /// First claim wins. It returns true if the name is new or already belongs to this owner,
        /// and false for an empty name, a blank owner, or a name held by another owner, which is
        /// then left unchanged.
        /// </summary>
        internal bool RegisterOwnedPrefab(string prefabName, string owner)
        {
            string normalized = Normalize(prefabName);
            if (normalized.Length == 0 || string.IsNullOrWhiteSpace(owner)) return false;

            if (_owners.TryGetValue(normalized, out string current))
            {
                return current == owner;
            }

            _owners[normalized] = owner;
            return true;
        }
    }
}
