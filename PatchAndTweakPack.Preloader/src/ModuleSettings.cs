/*
 * Holds the pack's per-mod on/off switches and maps detected plugin or asset-package ids to them.
 * Each switch is bound under the "Mods" section of one lazily opened BepInEx ConfigFile and
 * defaults to on. Its local value is then passed through StartupSettings under the path
 * "Mods/"+key, and the switch reads as on only when that call returns "true". RegisterKnownModules
 * touches the switch properties so their entries exist before any lookup. EnabledFor turns an id
 * into the matching switch, or into a per-id switch created on the fly for an id it does not
 * recognise. Nothing is cached: each property read binds and resolves again.
 */
using BepInEx;
using BepInEx.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.IO;
using System.Linq;

namespace ValuablesPatchpack;

internal static class ModuleSettings
{
    /// <summary>
    /// Backing field for File. It stays null until the first read of File, and every switch and
    /// ComponentDiagnostics go through File, so they all share this one ConfigFile.
    /// </summary>
    private static ConfigFile _file;
    /// <summary>
    /// The file is opened on first use at the path ConfigurationMigration.Resolve returns for
    /// Paths.ConfigPath. The true argument is BepInEx's saveOnInit, so the file is written out when
    /// it is created, and later Bind calls add their entries to that same file.
    /// </summary>
    internal static ConfigFile File =>
        _file ??= new ConfigFile(ConfigurationMigration.Resolve(Paths.ConfigPath), true);
    /// <summary>
    /// Unlike the Mods switches, this diagnostic flag is read from the local file only and is never
    /// passed through StartupSettings, so a host's choice does not affect it. Each read calls Bind
    /// again, and BepInEx hands back the already-created entry for a section and key bound before,
    /// so only the first read adds it to the file.
    /// </summary>
    internal static bool ComponentDiagnostics => File.Bind(
        "Diagnostics", "DescribeUnattributedComponents", true,
        "Log missing audio/physics component context once per affected instance when SDK ownership is unknown. Does not suppress original errors or modify unattributed/RPG components. Restart after changing.").Value;
    /// <summary>
    /// Each switch property below is a getter, not a stored value: every read runs Master, which
    /// binds the key and asks StartupSettings again. The first argument is the config key, which
    /// need not equal the plugin id; for example, EnabledFor maps "Sangrento.SillyValuables" to
    /// this "SillyValuables" key.
    /// </summary>
    internal static bool SillyEnabled => Master("SillyValuables",
        "Enable ALL patchandtweakpack fixes for SillyValuables, including API compatibility, melee networking, health mesh/use-lamp repairs and ItemLight visual initialization. Requires that mod to be installed. Restart after changing." );
    internal static bool SteampunkEnabled => Master("SteampunkItems",
        "Enable pack fixes for Steampunk Items, including its older saturation API and source-owned prefab repairs. Requires the mod. Restart after changing.");
    internal static bool MinecraftEnabled => Master("MinecraftStrongholdLevel",
        "Enable ALL patchandtweakpack fixes for MinecraftStrongholdLevel, including Diamond Sword, source-attributed SDK prefabs and the minecart's missing optional value display. Requires that mod to be installed. Restart after changing.");
    internal static bool KeybindEnabled => Master("KeybindLib",
        "Enable ALL patchandtweakpack fixes for KeybindLib's obsolete inputToggle injection on current R.E.P.O., plus startup-only input-load diagnostics. Requires that mod to be installed. Restart after changing.");
    internal static bool MoreUpgradesEnabled => Master("MoreUpgrades",
        "Enable ALL patchandtweakpack fixes for MoreUpgrades: legacy input API, current shop selection/pricing and verified duplicate-manager retirement. Requires that mod to be installed. Disabling restores original input/shop code during preload; restart after changing.");
    internal static bool PresentsEnabled => Master("REPOPresents",
        "Enable ALL patchandtweakpack fixes for REPOPresents: registration/spawning APIs, explicit native Generic registration, inverted small/medium value bounds and lazy current PrefabRef valuable pools. Disabling restores original calls and pool body during preload; restart after changing.");
    internal static bool SharedUpgradesEnabled => Master("SharedUpgradesPlus",
        "Enable ALL pack fixes for SharedUpgradesPlus: quiet only expected missing-field probes during native/modded upgrade discovery. Preserves classification and all upgrade/sharing counts. Restart after changing.");
    internal static bool RepoWarningsEnabled => Master("REPOLib",
        "Enable REPOLib compatibility: make exact already-registered prefabs available to the game's async level preloader, and report duplicate valuable-name collisions as warnings with the existing skip behavior explained. Missing content and other errors remain errors. Other source mods retain their own master switches. Restart after changing.");
    internal static bool ExtraBattleEnabled => Master(
        "DarkSpider90.ExtraBattleUpgrades",
        "Enable compatibility with Extra Battle Upgrades, including Panic Response's legacy movement call and the optional progress-based Energy Leech tweak. Restart after changing.");
    /// <summary>
    /// The third argument marks this switch as host-led. Master then stores the description as
    /// written, without the sentence about matching the host's startup choices that the other
    /// switches get.
    /// </summary>
    internal static bool MutatorsEnabled => Master("Mutators", "Allow this pack's optional unlimited orb drops for Ultra-Violence and Hunting Season. The host's value applies. Restart after changing.", true);
    internal static bool JnlEnabled => Master("HERO.JNL_Assist",
        "Enable ALL pack fixes for JNL_Assist: legacy movement and Yappuccino chat/voice APIs. Pitch retains its first four inputs with current zero-oscillation defaults; the retired Boolean has no current equivalent. Disabling restores old calls during preload. Restart after changing.");
    internal static bool WardrobeEnabled => Master("SillyWardrobe",
        "Enable ALL pack fixes for Sangrento's separate asset-only SillyWardrobe package, including Laser Sword's obsolete melee observer. Verify its SillyValuables2 bundle and manifest; independent of SillyValuables. Restart after changing.");
    internal static bool WesleysEnemiesEnabled => Master("WesleysEnemies",
        "Enable pack fixes and host-controlled Voodoo tweaks for Wesley's Enemies, including legacy movement and vignette API fixes. In a lobby, clients follow the host's Voodoo tweak settings. Restart after changing startup fixes.");
    internal static bool ValorantEnabled => Master("ValorantWeapons",
        "Enable ALL pack fixes for Neofeng's asset-only Valorant Weapons package, detected from its SDK bundle path and manifest. Excludes unsupported Standard-shader targets from ItemLight glow animation without changing models/materials. Restart after changing.");
    internal static bool DandyEnabled => Master("DandysWorldItems",
        "Enable ALL pack fixes for SushiWolf's asset-only Dandy's World Items, detected from its actual SDK bundle path and manifest. Repairs the missing radioactive loop audio source without changing radiation/gameplay logic, and removes the stray network observers on its Medium Bassie Plushie, which stop a multiplayer host sending anything. Restart after changing.");
    internal static bool MelanieEnabled => Master("MelanieLevels",
        "Enable ALL pack fixes for MelanieMelicious's asset-only level package. Skip only verified Mel Mausoleum registration with no entrance-room references, preventing selection of an unloadable map. Does not rebuild the map. Updated content with a valid entrance remains enabled. Restart after changing.");
    internal static bool ShopSpawnEnabled => Master("AllShopItemsInLevel",
        "Enable ALL pack fixes for ALL Shop Items spawn in Level (REPO_All_Shop_Items_in_Level). Use each item's registered prefab path for multiplayer spawning instead of guessing Items/<name>. Restart after changing.");
    /// <summary>
    /// Also host-led, so its description omits the startup-matching note that Master appends to the
    /// others.
    /// </summary>
    internal static bool SharedHealthPacksEnabled => Master("SharedHealthPacks",
        "Make a used health pack heal teammates once, when it is used. Without this, SharedHealthPacks heals when a pack is destroyed, including every unused pack when a level unloads. The host decides. Restart the game after changing this.", true);
    internal static bool FragileEnabled => Master("FragileValuables",
        "Fix FragileValuables' discovery UI when its target is missing. Keeps normal discovery, item values and fragility unchanged. Restart the game after changing.");
    internal static bool AbioticEnabled => Master("AbioticFactorValuables",
        "Apply this pack's fixes for Abiotic Factor Valuables, including the older freeze vignette API and the Energy Pistol's per-frame charge sound messages. Restart the game after changing.");
    /// <summary>
    /// Here the key is the full plugin id, which EnabledFor also checks, so id and key coincide.
    /// ExtraBattleEnabled, JnlEnabled, GamblingEnabled, ScalerCoreEnabled and JustOtakuEnabled
    /// follow the same pattern.
    /// </summary>
    internal static bool RosaysEnabled => Master("Rosay.RosayValuablesAPI",
        "Apply pack fixes for Rosay's Valuables, including MirrorTrap's older vignette and saturation APIs and source-owned prefab repairs. Keeps the existing plugin-ID key. Restart after changing.");
    internal static bool GamblingEnabled => Master("DirtyGames.REPOGambling",
        "Fix REPOGambling's older chat calls using the current game defaults. Restart the game after changing.");
    internal static bool ScalerCoreEnabled => Master("Vippy.ScalerCore",
        "Fix ScalerCore's older post-processing calls and expected missing ground-marker probes. Restart after changing.");
    internal static bool ShowEnemyHealthEnabled => Master("ShowEnemyHealth",
        "Prevent ShowEnemyHealth from repeatedly calculating collider bounds on a missing enemy body. Reuse the current enemy's existing body when available; otherwise keep the last display offset while normal UI timers and cleanup continue. No enemy gameplay changes. Personal display repair; restart after changing.");
    internal static bool AdvanceMyShopEnabled => Master("AdvanceMyShop",
        "Let the pack work with AdvanceMyShop: read its base prices for Colored Discounts and Markups, including its MoreUpgrades pricing, and skip its pricing while Shop price curve is on. With this off, Shop price curve stands down. Changes no prices by itself. Restart after changing.");
    internal static bool JustOtakuEnabled => Master("JustOtaku.JustOtakus_Valuables",
        "Enable ALL pack fixes for JustOtaku's Valuables, including removed chat, explosion, item-destruction and physics-material APIs, plus automatic prefab repairs. Restart the game after changing.");
    internal static bool BackroomsEnabled => Master("Backrooms",
        "Enable ALL pack fixes for Backrooms, including the ladder's renamed physics-material API. Restart the game after changing.");
    internal static bool GangEnabled => Master("Gang",
        "Enable ALL pack fixes for Pikmin_Link's asset-only Gang package, detected from its SDK bundle path and manifest. Stops the Hylian Shield's repeated ItemMelee errors and applies automatic prefab repairs. Restart the game after changing.");
    internal static bool PatisewEnabled => Master("patisewstuff",
        "Enable ALL pack fixes for patisew's asset-only patisewstuff package, detected from its SDK bundle path and manifest, including the repeated network errors from its melee weapons. Restart the game after changing this.");
    internal static bool TokucadeEnabled => Master("TokucadeLoot",
        "Enable ALL pack fixes for Tokucade Loot, including its removed valuable registration and chat calls. Without them none of its valuables load. Every player needs the same setting. Restart the game after changing this.");
    internal static bool AfterHoursEnabled => Master("AfterHours",
        "Enable ALL pack fixes for After Hours, including creature registration and its removed speed and vignette calls. Off, only its first three creatures register. Every player needs the same setting. Restart the game after changing this.");
    internal static bool AllValuablesEnabled => Master("AllTheValuables",
        "Enable ALL pack fixes for yeah_ig's asset-only AllTheValuables package, detected from its SDK bundle path and manifest. Restart the game after changing this.");
    internal static bool HorrorEnabled => Master("Horror_Valuables",
        "Enable ALL pack fixes for LeviMods' asset-only Horror Valuables package, detected from its SDK bundle path and manifest. Restart the game after changing this.");
    internal static bool TolianEnabled => Master("Tolian_Levels",
        "Fix doors without presets in Tolian's Mirefort and Vaultline levels, and the error when Vaultline's barrels and boxes are hit. Restart the game after changing this.");
    internal static bool StanleyEnabled => Master("The_Stanley_Parable_Level",
        "Enable Stanley Parable fixes: missing door presets, the verified loading-preview bundle reference, source-attributed prefab compatibility and compact room-preload reports. Does not change room generation, visibility or collision geometry. Restart after changing.");
    internal static bool PokemonEnabled => Master("PokemonValuables",
        "Enable ALL pack fixes for Foop's asset-only PokemonValuables package, detected from its SDK bundle path and manifest. Restart the game after changing this.");
    internal static bool TaylorsEnabled => Master("TaylorsValuables",
        "Enable ALL pack fixes for legotaylor's asset-only TaylorsValuables package, detected from its SDK bundle path and manifest. All players should use the same setting. Restart the game after changing this.");
    internal static bool BatteryDisplayEnabled => Master("ItemBatteryDisplay",
        "Keep battery charging and drain running when an item has no optional battery display, including low-charge warnings. Restart the game after changing this.");
    internal static bool PeachCastleEnabled => Master("Peachs_Castle_Level",
        "Give Peach's Castle doors that have no sounds or physics preset working ones. Restart the game after changing this.");
    internal static bool SLRUpgradePackEnabled => Master("SLRUpgradePack",
        "Apply compatibility fixes for Heart of Gold startup and Safe Trigger's whip durability cost on supported game versions. Restart after changing.");
    /// <summary>
    /// The key here is "NikkisUpgrades", while EnabledFor reaches this switch through the id
    /// "NikkiUpgrades"; the stored entry keeps the key's spelling.
    /// </summary>
    internal static bool NikkiEnabled => Master("NikkisUpgrades",
        "Register Nikki's Investor network manager even when its local shop upgrade is disabled, so a host can still spawn it on this client. Does not enable or grant the upgrade. Restart after changing.");

    /// <summary>
    /// Reads the Mods switch properties once so each is bound with its description and resolved
    /// through StartupSettings at startup. This happens even for mods that are not installed and
    /// are never looked up through EnabledFor. ComponentDiagnostics is not read here and is bound
    /// on its first use. The order of reads only sets the order in which entries are first bound;
    /// the reads do not depend on each other.
    /// </summary>
    internal static void RegisterKnownModules()
    {
        // The results are discarded because only each getter's binding side effect matters here.
        _ = ShowEnemyHealthEnabled;
        _ = NikkiEnabled; _ = AdvanceMyShopEnabled;
        _ = SillyEnabled; _ = SteampunkEnabled; _ = MinecraftEnabled;
        _ = KeybindEnabled; _ = MoreUpgradesEnabled; _ = PresentsEnabled;
        _ = SharedUpgradesEnabled; _ = RepoWarningsEnabled;
        _ = MutatorsEnabled; _ = ExtraBattleEnabled; _ = JnlEnabled;
        _ = WardrobeEnabled; _ = WesleysEnemiesEnabled;
        _ = ValorantEnabled; _ = DandyEnabled; _ = MelanieEnabled;
        _ = ShopSpawnEnabled; _ = FragileEnabled;
        _ = SharedHealthPacksEnabled;
        _ = AbioticEnabled; _ = SLRUpgradePackEnabled; _ = RosaysEnabled;
        _ = GamblingEnabled; _ = JustOtakuEnabled; _ = BackroomsEnabled;
        _ = GangEnabled; _ = PatisewEnabled; _ = AllValuablesEnabled;
        _ = HorrorEnabled; _ = PokemonEnabled; _ = TaylorsEnabled;
        _ = BatteryDisplayEnabled; _ = TolianEnabled; _ = StanleyEnabled; _ = TokucadeEnabled;
        _ = AfterHoursEnabled; _ = ScalerCoreEnabled; _ = PeachCastleEnabled;
    }

    /// <summary>
    /// Turns a plugin GUID, or an asset-package id of the form "asset:Author:Package", into the
    /// switch that governs its fixes. Ids are compared with exact, case-sensitive equality in a
    /// chain of ifs, and the first match returns. An id with different casing falls through to the
    /// per-id switch at the end. For instance, "bulletbot.moreupgrades" returns
    /// MoreUpgradesEnabled, stored under the key "MoreUpgrades", while "BulletBot.MoreUpgrades"
    /// would not match.
    /// </summary>
    internal static bool EnabledFor(string guid)
    {
        if (guid == "NikkiUpgrades") return NikkiEnabled;
        // Ids and keys differ in several branches: "Dj_Haski.AdvanceMyShop" reads the
        // "AdvanceMyShop" key, and "Xepos.REPO-Mutators" reads the host-led "Mutators" key.
        if (guid == "Dj_Haski.AdvanceMyShop") return AdvanceMyShopEnabled; if (guid == "Sangrento.SillyValuables") return SillyEnabled; if (guid == "SteampunkItems") return SteampunkEnabled; if (guid == "MinecraftStrongholdLevel") return MinecraftEnabled; if (guid == "bulletbot.keybindlib") return KeybindEnabled; if (guid == "bulletbot.moreupgrades") return MoreUpgradesEnabled; if (guid == "REPOPresents") return PresentsEnabled; if (guid == "Vippy.SharedUpgradesPlus") return SharedUpgradesEnabled; if (guid == "REPOLib") return RepoWarningsEnabled; if (guid == "Xepos.REPO-Mutators") return MutatorsEnabled; if (guid == "DarkSpider90.ExtraBattleUpgrades") return ExtraBattleEnabled; if (guid == "HERO.JNL_Assist") return JnlEnabled; if (guid == "asset:Sangrento:SillyWardrobe") return WardrobeEnabled; if (guid == "WesleysEnemies") return WesleysEnemiesEnabled; if (guid == "asset:Neofeng:valorant_weapons_mod") return ValorantEnabled; if (guid == "asset:SushiWolf:Dandys_World_Items") return DandyEnabled; if (guid == "asset:MelanieMelicious:Melanie_REPO_Levels_MelanieMelicious") return MelanieEnabled;
        // Asset-package ids use the "asset:" prefix form; this Stanley id reads the key
        // "The_Stanley_Parable_Level".
        if (guid == "asset:John_Epic_Team:The_Stanley_Parable_Ultra_Deluxe_Level") return StanleyEnabled; if (guid == "DirtyGames.REPOGambling") return GamblingEnabled;
        // Here "brendan.afterhours" reads the "AfterHours" key and "REPO_ShowEnemyHealth" reads
        // the "ShowEnemyHealth" key.
        if (guid == "JustOtaku.JustOtakus_Valuables") return JustOtakuEnabled; if (guid == "Backrooms") return BackroomsEnabled; if (guid == "asset:Pikmin_Link:Gang") return GangEnabled; if (guid == "asset:patisew:patisewstuff") return PatisewEnabled; if (guid == "asset:yeah_ig:AllTheValuables") return AllValuablesEnabled; if (guid == "asset:LeviMods:Horror_Valuables") return HorrorEnabled; if (guid == "asset:Foop:PokemonValuables") return PokemonEnabled; if (guid == "asset:legotaylor:TaylorsValuables") return TaylorsEnabled; if (guid == "Caigan.TokucadeLoot") return TokucadeEnabled; if (guid == "brendan.afterhours") return AfterHoursEnabled; if (guid == "Vippy.ScalerCore") return ScalerCoreEnabled; if (guid == "REPO_ShowEnemyHealth") return ShowEnemyHealthEnabled; if (guid == "SolarAaron.SLRUpgradePack") return SLRUpgradePackEnabled;
        if (guid == "AbioticFactorValuables") return AbioticEnabled; if (guid == "Rosay.RosayValuablesAPI") return RosaysEnabled;
        if (guid == "flipf17.FragileValuables") return FragileEnabled;
        if (guid == "Cuajitox.REPO.SharedHealthPacks") return SharedHealthPacksEnabled;
        // This id reads the switch stored under "AllShopItemsInLevel".
        if (guid == "REPO_All_Shop_Items_in_Level") return ShopSpawnEnabled;
        // Any id not listed gets its own switch. Safe turns it into a key, so "asset:Foo:Bar/Baz"
        // is stored as "asset:Foo:Bar_Baz", defaulting to on and carrying the host-matching note,
        // while the unsanitised id appears in the description. Asking again for the same id reads
        // the same entry.
        return Master(Safe(guid), "Enable ALL automatic prefab compatibility fixes for detected plugin " + guid + ". Repairs obsolete ItemMelee observations, invalid ItemLight setup and missing optional cart displays or health-use lamps only on source-attributed prefabs. Restart after changing.");
    }

    /// <summary>
    /// Binds the key in the Mods section with default true, then hands its local value to
    /// StartupSettings under "Mods/"+key and treats the reply as the switch's effective state.
    /// </summary>
    private static bool Master(string key, string description, bool hostLed = false)
    {
        // Host-led switches keep their own description; all others get a sentence saying startup
        // choices must match the host and that saved changes take effect on the next launch.
        var local=File.Bind("Mods",key,true,hostLed?description:description+" Startup choices must match the host; lobby mismatches are reported. Saved changes apply on the next launch.").Value;
        // The local value is passed as the string "true" or "false". Only a reply equal to "true"
        // under C#'s ordinal string comparison yields on, so "True" or any other string reads as
        // off.
        return StartupSettings.Value("Mods/"+key,local?"true":"false")=="true";
    }
    /// <summary>
    /// Replaces [, ], =, backslash and slash with underscores before the id becomes a key. BepInEx
    /// does not allow the brackets, equals sign or backslash in config keys, and the slash is the
    /// separator in the "Mods/"+key path. A null id is treated as an empty string.
    /// </summary>
    private static string Safe(string guid)=>(guid??"").Replace('[','_').Replace(']','_').Replace('=','_').Replace('\\','_').Replace('/','_');
}
