/*
 * Bootstraps a BepInEx plugin. In Awake it works out which optional plugins are loaded, reads
 * module toggles and extra prefab lists, then hands one shared Harmony instance to a long run of
 * independent feature Apply calls. Each call sits in its own try/catch, so one failure only logs a
 * warning. Optional plugins are found through Chainloader.PluginInfos and passed on as their
 * instance or assembly, or as null when absent. Last, unless ItemMelee already implements
 * IPunObservable, it prefixes PhotonView.Awake and ItemMelee.Start so MeleeObservationRepair can
 * strip invalid ItemMelee entries, and it forwards quit and destroy to a PatchLifetime built
 * around UnpatchSelf.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;

namespace ValuablesPatchpack;

// Every listed plugin is a soft dependency. BepInEx loads any that are installed before this one,
// which lets Awake find their instances in Chainloader.PluginInfos. If one is missing, this plugin
// still loads.
[BepInPlugin(Guid, "patchandtweakpack", "1.4.80")]
[BepInDependency("Sangrento.SillyValuables", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("SteampunkItems", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MinecraftStrongholdLevel", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Xepos.REPO-Mutators", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("bulletbot.keybindlib", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("bulletbot.moreupgrades", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("REPOPresents", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Vippy.SharedUpgradesPlus", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("REPO_All_Shop_Items_in_Level", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Dj_Haski.AdvanceMyShop", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("flipf17.FragileValuables", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Cuajitox.REPO.SharedHealthPacks", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Vippy.ScalerCore", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("brendan.afterhours", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Backrooms", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("AbioticFactorValuables", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("SolarAaron.SLRUpgradePack", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("NikkiUpgrades", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Jettcodey.MoreShopItems", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("WesleysEnemies", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("REPO_ShowEnemyHealth", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("DarkSpider90.ExtraBattleUpgrades", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class ObservationRepairPlugin : BaseUnityPlugin
{
    // Serves as both the BepInEx plugin id and the Harmony id, so every patch made through
    // _harmony is grouped under this string and UnpatchSelf acts on that group.
    public const string Guid = "local.SillyValuablesFix.ItemNetworking";

    // Static so the static Harmony prefixes below can reach the plugin's logger. It is set in
    // Awake and cleared only by the same instance in OnDestroy, and the prefixes use ?. so they
    // log nothing while it is null.
    private static ObservationRepairPlugin? _instance;
    // One Harmony instance is shared by every feature's Apply call and by the two melee patches at
    // the end of Awake.
    private Harmony? _harmony;
    // Holds the UnpatchSelf callback of _harmony; OnApplicationQuit and OnDestroy go through it
    // rather than touching the Harmony instance themselves.
    private PatchLifetime? _lifetime;

    // Info and Warn wrap the BepInEx logger as instance methods so they can be handed to the Apply
    // calls as delegates. Features given Warn report at warning level, those given Info at info
    // level.
    private void Info(string message) => Logger.LogInfo(message);

    private void Warn(string message) => Logger.LogWarning(message);

    // Order matters here. Settings are activated and module flags computed before any patching,
    // and the Harmony instance and lifetime exist before the first Apply. The melee observation
    // patches come last, so an incompatible game API disables only that one repair.
    private void Awake()
    {
        // Called before any StartupSettings.Value lookup in this method.
        StartupSettings.Activate();
        // A plugin counts as installed only when its id is in PluginInfos and its Instance is
        // non-null, so a listed but uninstantiated plugin reads as absent. The out variable silly
        // is reused near the end of Awake, where sillyInstalled guarantees its Instance is set.
        bool sillyInstalled = Chainloader.PluginInfos.TryGetValue("Sangrento.SillyValuables", out PluginInfo silly) && silly.Instance != null;
        bool steampunkInstalled = Chainloader.PluginInfos.TryGetValue("SteampunkItems", out PluginInfo steampunk) && steampunk.Instance != null;
        bool strongholdInstalled = Chainloader.PluginInfos.TryGetValue("MinecraftStrongholdLevel", out PluginInfo stronghold) && stronghold.Instance != null;
        // Two toggles are read into locals here; the third is read inline where its module flag is
        // built.
        bool sillyEnabled = ModuleSettings.SillyEnabled;
        bool steampunkEnabled = ModuleSettings.SteampunkEnabled;
        // Each extra prefab list binds a config entry with an empty default. Its current value
        // goes to StartupSettings.Value as the second argument, next to a section/key path; the
        // next line follows the same pattern.
        string sillyExtra = StartupSettings.Value("Additional prefabs/SillyValuables", ModuleSettings.File.Bind("Additional prefabs", "SillyValuables", "", "Optional comma-separated prefab names to include in the SillyValuables module. Its mod must be installed and its master toggle enabled; only invalid ItemMelee observations are removed. Restart after changing.").Value);
        string steampunkExtra = StartupSettings.Value("Additional prefabs/SteampunkItems", ModuleSettings.File.Bind("Additional prefabs", "SteampunkItems", "", "Optional comma-separated prefab names to include in the SteampunkItems module. Its mod must be installed and its master toggle enabled; only invalid ItemMelee observations are removed. Restart after changing.").Value);
        // Each module flag is installed AND enabled; & on two bools gives the same result as &&
        // here, it only evaluates both sides. For example, with the first plugin installed but its
        // toggle off, true & false is false, so that module stays inactive even though its extra
        // prefab string is still passed along.
        MeleeObservationRepair.Modules = new PatchModules(sillyInstalled & sillyEnabled, steampunkInstalled & steampunkEnabled, sillyExtra, steampunkExtra, strongholdInstalled && ModuleSettings.MinecraftEnabled);
        _instance = this;
        // Created only after Modules is assigned, so no patch from this plugin exists before the
        // module flags do.
        _harmony = new Harmony(Guid);
        // The lifetime receives UnpatchSelf as a delegate, which leaves removing this plugin's
        // patches to it at shutdown or destruction.
        _lifetime = new PatchLifetime(_harmony.UnpatchSelf);
        ModuleSettings.RegisterKnownModules();

        // Every feature below follows one pattern: its Apply runs in its own try/catch. An
        // exception from one is logged as a warning with the innermost message from
        // GetBaseException, and the remaining features still apply. Statements that share one try
        // block stop at the first throw.
        try
        {
            // TryGetValue leaves showHealth null when the id is missing, so the Apply receives
            // null through ?. and handles the absent plugin itself. The later optional-plugin
            // lookups work the same way.
            Chainloader.PluginInfos.TryGetValue("REPO_ShowEnemyHealth", out PluginInfo showHealth);
            ShowEnemyHealthRepair.Apply(_harmony, showHealth?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("ShowEnemyHealth repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            LoggingPerformance.Apply(_harmony, gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Logging performance tweaks unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            LoadingVoicePriority.Apply(_harmony, gameObject);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Loading audio tweaks unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ParticleDestroyRepair.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Particle destruction repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            VoodooTweaks.Apply(_harmony, gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Voodoo tweaks unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ProgressiveLifesteal.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Progress-based lifesteal unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            LostDroidTargetRepair.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Lost Droid target repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            RegisteredLevelPrefabCache.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("REPOLib level cache bridge unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            NikkiNetworkPrefabRepair.Apply(Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Nikki's network prefab repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            RenderTextureResizeRepair.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Render texture resize repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            LevelObjectRepairs.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Level object repairs unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            // Diagnostics are handed Warn rather than Info, so whatever they report appears at
            // warning level.
            ExtractionDiagnostics.Apply(_harmony, Warn);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Extraction diagnostics unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            WeaponHoldTweak.Apply(_harmony, gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Weapon hold tweak unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ItemAudioTweak.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Riff Ripper volume tweak unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ItemTuning.Apply(_harmony, gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Per-item adjustments unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            MuzzleRepair.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Projectile from Muzzle Fix unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            HeldChargeMeter.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Held item charge meter unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ShopItemToggles.Apply(_harmony, gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Shop item controls unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ShopBasePrice.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Base price multipliers unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            MissionItemRegistry.Apply(_harmony, gameObject);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Initial mission-item tracking unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            MissionCrystals.Apply(_harmony, gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Mission crystal use unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            SkipDisposalArena.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Skip disposal arena unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ValuableRescue.Apply(_harmony, gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Trapped valuable rescue unavailable: " + ex.GetBaseException().Message);
        }
        // Log is assigned before AddComponent because Unity runs a new component's Awake inside
        // AddComponent when the GameObject is active. Anything that component logs that early
        // therefore already goes through Warn.
        LobbyStartupSettings.Log = Warn;
        gameObject.AddComponent<LobbyStartupSettings>();
        try
        {
            Chainloader.PluginInfos.TryGetValue("nickklmao.repoconfig", out PluginInfo repoConfig);
            // The in-game menu gets the same ConfigFile the module settings bind into, together
            // with the optional menu plugin's instance or null.
            InGameConfigMenu.Apply(_harmony, repoConfig?.Instance, ModuleSettings.File, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("In-game config menu unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("flipf17.FragileValuables", out PluginInfo fragile);
            FragileValuablesCompat.Apply(_harmony, fragile?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("FragileValuables UI compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("Cuajitox.REPO.SharedHealthPacks", out PluginInfo healthPacks);
            SharedHealthPackRepair.Apply(_harmony, healthPacks?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("SharedHealthPacks repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("Vippy.ScalerCore", out PluginInfo scaler);
            ScalerProbeCompat.Apply(_harmony, scaler?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("ScalerCore field-probe compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("brendan.afterhours", out PluginInfo afterHours);
            AfterHoursCompat.Apply(_harmony, afterHours?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("After Hours creature compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("Backrooms", out PluginInfo backrooms);
            // Both repairs share one try and one lookup. If the truck repair throws, the door
            // repair is skipped, and the warning names only level loading.
            BackroomsTruckRepair.Apply(_harmony, backrooms?.Instance, Info);
            BackroomsDoorRepair.Apply(_harmony, backrooms?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Backrooms level-loading repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("Dj_Haski.AdvanceMyShop", out PluginInfo shop);
            // ColoredShopPrices takes no plugin instance but sits in the same try, so a throw from
            // the baseline capture skips it too.
            PriceBaselineCapture.Apply(_harmony, shop?.Instance, Warn);
            ColoredShopPrices.Apply(_harmony, Warn);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Colored Discounts and Markups unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            // The same plugin is looked up again in a fresh try, so a failure in the price
            // colouring above does not block the price curve. Reusing the out name is legal
            // because each try block is its own scope.
            Chainloader.PluginInfos.TryGetValue("Dj_Haski.AdvanceMyShop", out PluginInfo shop);
            ShopPriceCurveSettings.Apply(_harmony, shop?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Shop price curve unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ShopPriceBrowser.Apply(_harmony, gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Shop price browsing unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("Vippy.SharedUpgradesPlus", out PluginInfo sharedUpgrades);
            SharedUpgradeDiscoveryCompat.Apply(_harmony, sharedUpgrades?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("SharedUpgradesPlus discovery compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("REPOPresents", out PluginInfo presents);
            // This Apply takes no Harmony instance, unlike the pool compatibility step that
            // follows with its own lookup.
            PresentsValueRepair.Apply(presents?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("REPOPresents value-range compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("REPOPresents", out PluginInfo presents);
            PresentsPoolCompat.Apply(_harmony, presents?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("REPOPresents pool compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("REPO_All_Shop_Items_in_Level", out PluginInfo allShopItems);
            ShopSpawnPathCompat.Apply(_harmony, allShopItems?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Shop-item spawn-path compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            // Receives strongholdInstalled, not the module toggle, so it reacts to the plugin
            // being present even when that module is disabled.
            CartDisplayCompat.Apply(_harmony, strongholdInstalled, Warn);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cart value-display compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("REPOLib", out PluginInfo repoLib);
            // Passes the assembly that defines the plugin's runtime type. When the plugin is
            // absent, the ?. chain yields null instead of throwing.
            RegistrationWarnings.Apply(_harmony, repoLib?.Instance?.GetType().Assembly);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("REPOLib registration warning compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("REPOLib", out PluginInfo repoLib);
            // Both level repairs share one try and the same assembly. A throw from the first skips
            // the second, and the warning text names only the first.
            MelanieLevelGuard.Apply(_harmony, repoLib?.Instance?.GetType().Assembly, Warn);
            StanleyLevelRepair.Apply(_harmony, repoLib?.Instance?.GetType().Assembly, Info, Warn);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Melanie level registration guard unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("REPOLib", out PluginInfo repoLib);
            DandyUraniumRepair.Apply(_harmony, repoLib?.Instance?.GetType().Assembly, Warn);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Uranium loop compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out PluginInfo moreUpgrades);
            MoreUpgradesShopCompat.Apply(_harmony, moreUpgrades?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("MoreUpgrades shop compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out PluginInfo moreUpgrades);
            MoreShopInventoryCompat.Apply(_harmony, moreUpgrades?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("MoreUpgrades shop inventory compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("bulletbot.moreupgrades", out PluginInfo moreUpgrades);
            MoreManagerCompat.Apply(_harmony, moreUpgrades?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("MoreUpgrades manager compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            // Receives sillyInstalled alone, without the enabled toggle, unlike the exception
            // visibility step further down.
            SillyHealthMeshRepair.Apply(_harmony, sillyInstalled, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("SillyValuables health mesh compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            // This Apply reports an unsupported layout by returning false rather than throwing.
            // That case gets its own warning, while real exceptions still fall to the catch.
            if (!HealthLightCompat.Apply(_harmony, sillyInstalled, Info))
            {
                Logger.LogWarning("Health-use light layout is unsupported; original behavior retained.");
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Health-use light compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ColliderMaterialCompat.Apply(_harmony, Warn);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Collider material reset compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            SourceComponentRepairs.Apply(_harmony, Warn);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Source component recovery/diagnostics unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            UnwiredTrapRepair.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Unwired trap repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            LevelDoorRepair.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Level door repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            BatteryDisplayRepair.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Battery display repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            SpawnedItemRepairs.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Spawned item repairs unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            VaultlinePropRepair.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Vaultline prop repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("MinecraftStrongholdLevel", out PluginInfo strongholdInfo);
            StrongholdReleaseRepair.Apply(_harmony, strongholdInfo?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("MinecraftStrongholdLevel release repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("SolarAaron.SLRUpgradePack", out PluginInfo upgradePack);
            GoldenHeartRepair.Apply(_harmony, upgradePack?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Heart of Gold repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("SolarAaron.SLRUpgradePack", out PluginInfo upgradePack);
            SafeTriggerWhipRepair.Apply(_harmony, upgradePack?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Safe Trigger whip repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("AbioticFactorValuables", out PluginInfo abiotic);
            AbioticChargeSoundRepair.Apply(_harmony, abiotic?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Abiotic charge sound repair unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            // Here presence is judged by ContainsKey alone, with no Instance check, unlike the
            // installed flags at the top of Awake.
            ShopExpansion.Apply(_harmony, gameObject, Chainloader.PluginInfos.ContainsKey("Jettcodey.MoreShopItems"), Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Shop expansion unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            // Takes no Harmony instance, only the plugin's GameObject and the info logger.
            ConnectionGrace.Apply(gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Connection settings unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            LobbyPasswordSkip.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Lobby password skip unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            BestRegionSkip.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Automatic best region unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            WeaponValuableFilter.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Weapon valuables unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            EnemyOrbDrops.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Enemy orb drop settings unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            CosmeticCoinSkip.Apply(_harmony, gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Cosmetic coin skip unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            StallRecord.Apply(gameObject, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Stall record unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            GrabFailureDiagnostics.Apply(_harmony, Warn);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Grab failure diagnostics unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            Chainloader.PluginInfos.TryGetValue("bulletbot.keybindlib", out PluginInfo keybind);
            KeybindCompat.Apply(_harmony, keybind?.Instance, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("KeybindLib compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            // Runs only when that module is both installed and enabled. sillyInstalled guarantees
            // silly.Instance is non-null, so the dereference on the next line cannot hit a null
            // instance.
            if (sillyInstalled & sillyEnabled)
            {
                ExceptionVisibility.Apply(_harmony, silly.Instance.GetType().Assembly);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("SillyValuables exception visibility fix unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            ItemLightRepair.Apply(_harmony, Info, Warn);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("ItemLight compatibility unavailable: " + ex.GetBaseException().Message);
        }
        try
        {
            RegisteredPrefabRepair.Apply(_harmony, Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Automatic prefab audit unavailable; known prefab fallbacks remain active: " + ex.GetBaseException().Message);
        }

        // If the game's ItemMelee already implements IPunObservable, its observations are valid
        // and there is nothing to remove, so Awake stops here. Every feature above is already
        // applied; only the two melee prefixes and the module log lines are skipped.
        if (typeof(IPunObservable).IsAssignableFrom(typeof(ItemMelee)))
        {
            Logger.LogInfo("ItemMelee already implements IPunObservable; no obsolete observation repair needed.");
            return;
        }
        try
        {
            // DeclaredMethod with Type.EmptyTypes matches only a parameterless method declared on
            // that exact type and returns null otherwise. A null from either lookup becomes a
            // MissingMethodException so it reaches the catch below.
            var viewAwake = AccessTools.DeclaredMethod(typeof(PhotonView), "Awake", Type.EmptyTypes);
            var meleeStart = AccessTools.DeclaredMethod(typeof(ItemMelee), "Start", Type.EmptyTypes);
            if (viewAwake == null || meleeStart == null)
            {
                throw new MissingMethodException("PhotonView.Awake / ItemMelee.Start");
            }
            // Neither prefix returns bool, so the original PhotonView.Awake and ItemMelee.Start
            // always run afterwards. This prefix fires for every PhotonView, not just melee items,
            // so each view passes through Repair and only a nonzero count is logged.
            _harmony.Patch(viewAwake, new HarmonyMethod(typeof(ObservationRepairPlugin), nameof(ViewAwakePrefix)));
            // A second pass on the melee component itself, run before its own Start, in case its
            // view was not cleaned when the view woke.
            _harmony.Patch(meleeStart, new HarmonyMethod(typeof(ObservationRepairPlugin), nameof(MeleeStartPrefix)));
            // These messages check the same flag combinations that built Modules above, so the log
            // matches what the repair will act on.
            if (sillyInstalled & sillyEnabled)
            {
                Logger.LogInfo("SillyValuables module active: Baguette, Comic Large Pencil, Moonlight Greatsword, Halloween Hammer and configured extra prefabs.");
            }
            if (steampunkInstalled & steampunkEnabled)
            {
                Logger.LogInfo("SteampunkItems module active: Pickaxe_SP and configured extra prefabs.");
            }
            if (strongholdInstalled && ModuleSettings.MinecraftEnabled)
            {
                Logger.LogInfo("MinecraftStrongholdLevel module active: Diamond Sword and automatic SDK prefab auditing.");
            }
            Logger.LogInfo("Repairs remove only obsolete, non-observable ItemMelee entries; items and valid networking components retained.");
        }
        catch (Exception ex)
        {
            // Unlike the feature warnings, this logs the whole exception at error level, stack
            // trace included. Features applied above stay in place; if the throw comes from the
            // second Patch call, the first patch also stays applied.
            Logger.LogError("Item networking repair inactive because the game API is incompatible: " + ex);
        }
    }

    // Harmony binds __instance by name to the PhotonView whose Awake is about to run.
    private static void ViewAwakePrefix(PhotonView __instance)
    {
        // Repair returns how many entries it removed. Zero means nothing changed and stays silent,
        // so ordinary views add no log lines.
        int removed = MeleeObservationRepair.Repair(__instance);
        if (removed != 0)
        {
            _instance?.Logger.LogInfo($"Removed {removed} obsolete ItemMelee observation(s) from {__instance.gameObject.name}; gameplay components retained.");
        }
    }

    // Here __instance is the ItemMelee whose Start is about to run, and RepairForMelee works from
    // that component rather than from a view.
    private static void MeleeStartPrefix(ItemMelee __instance)
    {
        int removed = MeleeObservationRepair.RepairForMelee(__instance);
        if (removed != 0)
        {
            _instance?.Logger.LogInfo($"Removed {removed} obsolete ItemMelee observation(s) from {__instance.gameObject.name} before melee initialization.");
        }
    }

    // Unity calls OnApplicationQuit before it destroys objects on exit, so the lifetime learns
    // that shutdown has begun before OnDestroy reaches Detach.
    private void OnApplicationQuit()
    {
        _lifetime?.BeginShutdown();
    }

    private void OnDestroy()
    {
        // Only the instance recorded in _instance detaches the lifetime and clears the static
        // field. If a second plugin instance is destroyed, the live one's state and prefix logging
        // are left alone.
        if (_instance == this)
        {
            _lifetime?.Detach();
            _instance = null;
        }
    }
}
