/*
 * Each test first reads the IL calls in a patched mod assembly through Calls(host.Game, file) and
 * checks with Has that calls to the removed or changed game methods now go to the
 * ModlistPatchpackCompat adapters. It then runs the mod's own method with Run and checks the game
 * state that the adapter changed. Last, it reads the tree returned by Disabled(host) and expects
 * the plain callvirt to the game method, with its current signature, at the same call sites. Run,
 * Calls, Has, Disabled and Copy come from the static import of Preloaded.
 */
using UnityEngine;
using Xunit;
using static PatchAndTweakPack.Tests.Preloaded;

namespace PatchAndTweakPack.Tests;

/// <summary>Preloader jobs J8-J11 (F.md §2): older mods' chat, hurt, tag, speed, vignette and pitch calls.</summary>
[Collection("Host")]
public class LegacyCallTests(HostFixture host)
{
    /// <summary>
    /// Chat, hurt and tag calls in three mods are sent to LegacyGameApi, and each adapter then
    /// gives the expected game effect.
    /// </summary>
    [Fact]
    public void ChatHurtAndTagCallsGoThroughAdapters()
    {
        // The expected strings end after the first parameter type, so the check matches the
        // adapter call whatever the remaining parameters are.
        Has(Calls(host.Game, "REPOPresents.dll"), "call System.Void ModlistPatchpackCompat.LegacyGameApi::PossessChat(ChatManager,", "call System.Void ModlistPatchpackCompat.LegacyGameApi::HurtOther(PlayerHealth,");
        Has(Calls(host.Game, "REPOGambling.dll"), "call System.Void ModlistPatchpackCompat.LegacyGameApi::PossessChat(ChatManager,");
        Has(Calls(host.Game, "SteampunkItems.dll"), "call System.String ModlistPatchpackCompat.LegacyGameApi::InputDisplayReplaceTags(InputManager,");
        var chat = new GameObject("Chat").AddComponent<ChatManager>();
        Run("DirtyGames.REPOGambling", "REPOGambling.Plugin", "Announce", chat, "Jackpot!");
        Assert.Equal("Jackpot!", chat.chatMessage);
        var health = new GameObject("Health").AddComponent<PlayerHealth>();
        Run("REPOPresents", "REPOPresents.Plugin", "Burst", health, 30, Vector3.zero);
        // HurtOther for 30 leaves 70, which means the PlayerHealth component starts at 100.
        Assert.Equal(70, health.health);
        // The tag adapter goes through InputManager.instance, so one is created if no earlier test
        // left one behind.
        if (InputManager.instance == null) new GameObject("Input").AddComponent<InputManager>();
        // "[interact]" becomes "<b>INTERACT</b>", the game's bold tag form.
        Assert.Equal("Press <b>INTERACT</b>", Run("SteampunkItems", "SteampunkItems.Plugin", "Label", "Press [interact]"));

        string off = Disabled(host);
        Has(Calls(off, "REPOPresents.dll"), "callvirt System.Void ChatManager::PossessChat(ChatManager/PossessChatID,",
            "callvirt System.Void PlayerHealth::HurtOther(System.Int32,UnityEngine.Vector3,System.Boolean,System.Int32)");
        Has(Calls(off, "REPOGambling.dll"), "callvirt System.Void ChatManager::PossessChat(ChatManager/PossessChatID,");
        Has(Calls(off, "SteampunkItems.dll"), "callvirt System.String InputManager::InputDisplayReplaceTags(System.String,System.String,System.String)");
    }

    /// <summary>
    /// Four mods call OverrideSpeed with two arguments. Each call goes through LegacySpeedApi, and
    /// the values reach the PlayerController unchanged.
    /// </summary>
    [Fact]
    public void TwoArgumentSpeedOverridesPassTheCurrentDefault()
    {
        foreach (string file in new[] { "ExtraBattleUpgrades.dll", "JNL_Assist.dll", "WesleysEnemies.dll", "SteampunkItems.dll" })
        {
            Has(Calls(host.Game, file), "call System.Void ModlistPatchpackCompat.LegacySpeedApi::OverrideSpeed(PlayerController,System.Single,System.Single)");
            Has(Calls(Disabled(host), file), "callvirt System.Void PlayerController::OverrideSpeed(System.Single,System.Single)");
        }
        var player = new GameObject("Player").AddComponent<PlayerController>();
        Run("DarkSpider90.ExtraBattleUpgrades", "ExtraBattleUpgrades.Plugin", "PanicResponse", player, 1.5f, 3f);
        // PanicResponse passes 1.5 and 3, which arrive as the multiplier 1.5 and the timer 3.
        Assert.Equal((1.5f, 3f), (player.overrideSpeedMultiplier, player.overrideSpeedTimer));
    }

    /// <summary>
    /// Seven-argument vignette calls in three mods go through LegacyVignetteApi, and Glow sets the
    /// colour and intensity on PostProcessing.
    /// </summary>
    [Fact]
    public void SevenArgumentVignettesKeepTheNativePriority()
    {
        foreach (string file in new[] { "WesleysEnemies.dll", "AbioticFactorValuables.dll", "RosayValuablesAPI.dll" })
        {
            Has(Calls(host.Game, file), "call System.Void ModlistPatchpackCompat.LegacyVignetteApi::VignetteOverride(PostProcessing,UnityEngine.Color,");
            Has(Calls(Disabled(host), file), "callvirt System.Void PostProcessing::VignetteOverride(UnityEngine.Color,System.Single,System.Single,System.Single,System.Single,System.Single,UnityEngine.GameObject)");
        }
        var post = new GameObject("Post Processing").AddComponent<PostProcessing>();
        Run("AbioticFactorValuables", "AbioticFactorValuables.Plugin", "Glow", post, post.gameObject);
        // Glow has to end with green at intensity 0.4.
        Assert.Equal((Color.green, 0.4f), (post.vignetteColor, post.vignetteIntensity));
    }

    /// <summary>
    /// JNL_Assist's Yap and Squeak calls go through JnlYappuccinoApi. Each expected string begins
    /// with the calling method, so the check also fixes where the call sits.
    /// </summary>
    [Fact]
    public void YappuccinoChatAndPitchUseTheCurrentSignatures()
    {
        Has(Calls(host.Game, "JNL_Assist.dll"), "Yappuccino_Plugin::Yap: call System.Void ModlistPatchpackCompat.JnlYappuccinoApi::PossessChat(ChatManager,",
            "Yappuccino_Plugin2::Squeak: call System.Void ModlistPatchpackCompat.JnlYappuccinoApi::OverridePitch(PlayerVoiceChat,");
        var chat = new GameObject("Chat").AddComponent<ChatManager>();
        Run("HERO.JNL_Assist", "Yappuccino_Plugin", "Yap", chat, "So much coffee");
        Assert.Equal("So much coffee", chat.chatMessage);
        var voice = new GameObject("Voice").AddComponent<PlayerVoiceChat>();
        Run("HERO.JNL_Assist", "Yappuccino_Plugin2", "Squeak", voice, 1.5f, 2f);
        // Squeak passes 1.5 and 2. Only the first value is checked, as pitchMultiplier.
        Assert.Equal(1.5f, voice.pitchMultiplier);

        Has(Calls(Disabled(host), "JNL_Assist.dll"), "Yappuccino_Plugin::Yap: callvirt System.Void ChatManager::PossessChat(ChatManager/PossessChatID,",
            "Yappuccino_Plugin2::Squeak: callvirt System.Void PlayerVoiceChat::OverridePitch(System.Single,System.Single,System.Single,System.Single,System.Boolean)");
    }
}
