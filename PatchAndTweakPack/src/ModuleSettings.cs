/*
 * Holds the pack's per-module on/off switches in a BepInEx config file that is opened lazily. Each
 * switch property binds a boolean in the "Mods" section on every read and passes the saved value
 * through StartupSettings.Value, whose answer decides the effective state. EnabledFor turns a
 * plugin GUID or an "asset:" identifier into the matching switch, and creates a generated switch
 * for any other identifier. RegisterKnownModules reads every named switch so each entry exists in
 * the file even when its mod is absent. ComponentDiagnostics is the one setting read straight from
 * the file.
 */
using BepInEx.Configuration;
using System;

namespace ValuablesPatchpack {
    internal static class ModuleSettings {
        /// <summary>
        /// Stays null until File is first read; after that the same ConfigFile instance serves
        /// every binding.
        /// </summary>
        private static ConfigFile _file;

        /// <summary>
        /// The path comes from ConfigurationMigration.Resolve applied to the BepInEx config folder;
        /// the true argument makes BepInEx save the file as soon as it is created.
        /// </summary>
        internal static ConfigFile File =>
            _file ??= new ConfigFile(ConfigurationMigration.Resolve(BepInEx.Paths.ConfigPath), true);

        /// <summary>
        /// Unlike the module switches, this binds under "Diagnostics" and returns the saved value
        /// directly without going through StartupSettings, so only the local file decides it.
        /// </summary>
        internal static bool ComponentDiagnostics => File.Bind("Diagnostics",
            "DescribeUnattributedComponents",
            true,
            "Log missing audio/physics component context once per affected instance when SDK ownership is unknown. Does not suppress original errors or modify unattributed/RPG components. Restart after changing.").Value;

        /// <summary>
        /// Config keys here are short labels, not plugin GUIDs; for example, the KeybindLib switch
        /// is reached through EnabledFor("bulletbot.keybindlib"). Every read calls Master again, so
        /// nothing is cached in this class.
        /// </summary>
        internal static bool SillyEnabled => Master("SillyValuables", "Enable ALL patchandtweakpack fixes for SillyValuables, including API compatibility, melee networking, health mesh/use-lamp repairs and ItemLight visual initialization. Requires that mod to be installed. Restart after changing.");
        internal static bool SteampunkEnabled => Master("SteampunkItems", "Enable ALL patchandtweakpack fixes for SteampunkItems. Requires that mod to be installed. Restart after changing.");
        internal static bool MinecraftEnabled => Master("MinecraftStrongholdLevel", "Enable ALL patchandtweakpack fixes for MinecraftStrongholdLevel, including Diamond Sword, source-attributed SDK prefabs and the minecart's missing optional value display. Requires that mod to be installed. Restart after changing.");
        internal static bool KeybindEnabled => Master("KeybindLib", "Enable ALL patchandtweakpack fixes for KeybindLib's obsolete inputToggle injection on current R.E.P.O., plus startup-only input-load diagnostics. Requires that mod to be installed. Restart after changing.");
        internal static bool MoreUpgradesEnabled => Master("MoreUpgrades", "Enable ALL patchandtweakpack fixes for MoreUpgrades: legacy input API, current shop selection/pricing and verified duplicate-manager retirement. Requires that mod to be installed. Disabling restores original input/shop code during preload; restart after changing.");
        internal static bool PresentsEnabled => Master("REPOPresents", "Enable ALL patchandtweakpack fixes for REPOPresents: registration/spawning APIs, explicit native Generic registration, inverted small/medium value bounds and lazy current PrefabRef valuable pools. Disabling restores original calls and pool body during preload; restart after changing.");

        internal static bool SharedUpgradesEnabled =>
            Master("SharedUpgradesPlus", "Enable ALL pack fixes for SharedUpgradesPlus: quiet only expected missing-field probes during native/modded upgrade discovery. Preserves classification and all upgrade/sharing counts. Restart after changing.");

        internal static bool RepoWarningsEnabled =>
            Master("REPOLib", "Enable the pack's REPOLib-specific registration logging compatibility: duplicate valuable-name collisions become warnings with the existing skip behavior explained. Missing references and other errors remain errors. Other source mods retain their own master switches. Restart after changing.");

        /// <summary>
        /// Some keys equal the plugin GUID itself, as here and in the JNL_Assist, REPOGambling and
        /// ScalerCore switches.
        /// </summary>
        internal static bool ExtraBattleEnabled => Master("DarkSpider90.ExtraBattleUpgrades", "Enable ALL pack fixes for Extra Battle Upgrades, including the legacy OverrideSpeed call in Panic Response. Retains its existing source-plugin master key. Restart after changing.");

        internal static bool JnlEnabled => Master("HERO.JNL_Assist", "Enable ALL pack fixes for JNL_Assist: legacy movement and Yappuccino chat/voice APIs. Pitch retains its first four inputs with current zero-oscillation defaults; the retired Boolean has no current equivalent. Disabling restores old calls during preload. Restart after changing.");

        /// <summary>
        /// Asset-only packages have no plugin GUID; EnabledFor reaches this switch and the other
        /// asset switches through identifiers beginning with "asset:".
        /// </summary>
        internal static bool WardrobeEnabled => Master("SillyWardrobe", "Enable ALL pack fixes for Sangrento's separate asset-only SillyWardrobe package, including Laser Sword's obsolete melee observer. Verify its SillyValuables2 bundle and manifest; independent of SillyValuables. Restart after changing.");

        internal static bool WesleysEnemiesEnabled => Master("WesleysEnemies", "Enable ALL pack fixes for Wesley's Enemies, including Voodoo's legacy movement and vignette APIs. Restart after changing.");

        internal static bool ValorantEnabled =>
            Master("ValorantWeapons", "Enable ALL pack fixes for Neofeng's asset-only Valorant Weapons package, detected from its SDK bundle path and manifest. Excludes unsupported Standard-shader targets from ItemLight glow animation without changing models/materials. Restart after changing.");

        internal static bool DandyEnabled =>
            Master("DandysWorldItems", "Enable ALL pack fixes for SushiWolf's asset-only Dandy's World Items, detected from its actual SDK bundle path and manifest. Repairs the missing radioactive loop audio source at initialization without changing radiation/gameplay logic. Restart after changing.");

        internal static bool MelanieEnabled =>
            Master("MelanieLevels", "Enable ALL pack fixes for MelanieMelicious's asset-only level package. Skip only verified Mel Mausoleum registration with no entrance-room references, preventing selection of an unloadable map. Does not rebuild the map. Updated content with a valid entrance remains enabled. Restart after changing.");

        internal static bool ShopSpawnEnabled => Master("AllShopItemsInLevel", "Enable ALL pack fixes for ALL Shop Items spawn in Level (REPO_All_Shop_Items_in_Level). Use each item's registered prefab path for multiplayer spawning instead of guessing Items/<name>. Restart after changing.");

        internal static bool FragileEnabled => Master("FragileValuables", "Fix FragileValuables' discovery UI when its target is missing. Keeps normal discovery, item values and fragility unchanged. Restart the game after changing.");

        internal static bool AbioticEnabled => Master("AbioticFactorValuables", "Apply this pack's fixes for Abiotic Factor Valuables, including the older freeze vignette API. Restart the game after changing.");

        internal static bool RosaysEnabled => Master("Rosay.RosayValuablesAPI", "Apply this pack's fixes for Rosay's Valuables, including MirrorTrap's older vignette API and source-owned prefab repairs. Keeps the existing plugin-ID key. Restart the game after changing.");

        internal static bool GamblingEnabled => Master("DirtyGames.REPOGambling", "Fix REPOGambling's older chat calls using the current game defaults. Restart the game after changing.");

        internal static bool ScalerCoreEnabled => Master("Vippy.ScalerCore", "Keep ScalerCore's expected missing ground-marker field probes quiet. Scaling and fallback behavior stay the same. Restart the game after changing.");


        /// <summary>
        /// The key is "AdvanceMyShop", while EnabledFor matches a longer, prefixed GUID for it.
        /// </summary>
        internal static bool AdvanceMyShopEnabled => Master("AdvanceMyShop", "Enable the read-only AdvanceMyShop price-baseline adapter for Colored Discounts and Markups. Includes its MoreUpgrades pricing integration. Does not change prices or enable the optional coloring tweak. Restart after changing.");

        // Register labels greedily (especially optional mods the player may LACK).
        internal static void RegisterKnownModules() {
            // Each discard exists only for the getter's side effect of binding the entry with its
            // description and a default of true. This way every known module appears in the config
            // file whether or not it is installed. Generated switches from EnabledFor are not
            // created here.
            _ = AdvanceMyShopEnabled;
            _ = SillyEnabled; _ = SteampunkEnabled; _ = MinecraftEnabled; _ = KeybindEnabled; _ = MoreUpgradesEnabled; _ = PresentsEnabled;
            _ = SharedUpgradesEnabled; _ = RepoWarningsEnabled; _ = ExtraBattleEnabled; _ = JnlEnabled;
            _ = WardrobeEnabled; _ = WesleysEnemiesEnabled; _ = ValorantEnabled; _ = DandyEnabled; _ = MelanieEnabled;
            _ = ShopSpawnEnabled; _ = FragileEnabled; _ = AbioticEnabled; _ = RosaysEnabled; _ = GamblingEnabled;
            _ = ScalerCoreEnabled;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "Bulletbot.KeybindLib" misses the KeybindLib
        /// line. Any identifier not listed gets a switch keyed by Safe(guid), also defaulting to
        /// true. For example, "Some/Mod" is stored under the key "Some_Mod" with a description
        /// naming the original identifier.
        /// </summary>
        internal static bool EnabledFor(string guid) {
            if (guid == "Dj_Haski.AdvanceMyShop") return AdvanceMyShopEnabled;
            if (guid == "Sangrento.SillyValuables") return SillyEnabled;
            if (guid == "SteampunkItems") return SteampunkEnabled;
            if (guid == "MinecraftStrongholdLevel") return MinecraftEnabled;
            if (guid == "bulletbot.keybindlib") return KeybindEnabled;
            if (guid == "bulletbot.moreupgrades") return MoreUpgradesEnabled;
            if (guid == "REPOPresents") return PresentsEnabled;
            if (guid == "Vippy.SharedUpgradesPlus") return SharedUpgradesEnabled;
            if (guid == "REPOLib") return RepoWarningsEnabled;
            if (guid == "DarkSpider90.ExtraBattleUpgrades") return ExtraBattleEnabled;
            if (guid == "HERO.JNL_Assist") return JnlEnabled;
            if (guid == "asset:Sangrento:SillyWardrobe") return WardrobeEnabled;
            if (guid == "WesleysEnemies") return WesleysEnemiesEnabled;
            if (guid == "asset:Neofeng:valorant_weapons_mod") return ValorantEnabled;
            if (guid == "asset:SushiWolf:Dandys_World_Items") return DandyEnabled;
            if (guid == "asset:MelanieMelicious:Melanie_REPO_Levels_MelanieMelicious") return MelanieEnabled;
            if (guid == "DirtyGames.REPOGambling") return GamblingEnabled;
            if (guid == "Vippy.ScalerCore") return ScalerCoreEnabled;
            if (guid == "AbioticFactorValuables") return AbioticEnabled;
            if (guid == "Rosay.RosayValuablesAPI") return RosaysEnabled;
            if (guid == "flipf17.FragileValuables") return FragileEnabled;
            if (guid == "REPO_All_Shop_Items_in_Level") return ShopSpawnEnabled;
            // Any other detected valuable/content plugin gets its own master switch for the automatic prefab audit.
            return Master(Safe(guid), "Enable ALL automatic prefab compatibility fixes for detected plugin " + guid + ". Repairs obsolete ItemMelee observations, invalid ItemLight setup and missing optional cart displays or health-use lamps only on source-attributed prefabs. Restart after changing.");
        }

        /// <summary>
        /// Binds the key with a default of true and the shared startup sentence appended. It then
        /// hands the saved value, as "true" or "false", to StartupSettings.Value under the path
        /// "Mods/" plus the key. The returned string, not the file, is final: a saved false still
        /// reads as on if StartupSettings returns "true".
        /// </summary>
        private static bool Master(string key, string description) {
            bool master = File.Bind("Mods", key, true,
                description + " Startup choices must match the host; lobby mismatches are reported. Saved changes apply on the next launch.").Value;
            // The comparison is exact, so any other returned string, including "True", counts as
            // off.
            return StartupSettings.Value("Mods/" + key, master ? "true" : "false") == "true";
        }
        /// <summary>
        /// Replaces [, ], =, backslash and slash with underscores; for example, "a[b]=c" becomes
        /// "a_b__c". Distinct identifiers can collapse to one key: "x/y" and "x\y" both give "x_y"
        /// and share one switch.
        /// </summary>
        private static string Safe(string guid) => (guid ?? "").Replace('[', '_').Replace(']', '_').Replace('=', '_').Replace('\\', '_').Replace('/', '_');
    }
}
