/*
 * The first test checks that game and Unity members that were removed are reached through
 * LegacyMemberApi or under their new names in several mods. It then runs each mod's method to see
 * the adapter's effect, and compares with the direct calls that the tree from Disabled(host) still
 * holds. The second test checks the backups in BepInEx/cache/PatchAndTweakPack. Each file ending
 * in ".original" must sit in a folder named after the SHA-256 of its own bytes. A second host run
 * on a copy must leave the file tree exactly as it was.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;
using static PatchAndTweakPack.Tests.Preloaded;

namespace PatchAndTweakPack.Tests;

/// <summary>Preloader jobs J12 (removed game and Unity members) and J13 (backups, and a second run changing nothing).</summary>
[Collection("Host")]
public class MemberAndBackupTests(HostFixture host)
{
    /// <summary>
    /// This is the shared prefix of every adapter call that returns a ParticlePrefabExplosion.
    /// </summary>
    private const string Bridge = "call ParticlePrefabExplosion ModlistPatchpackCompat.LegacyMemberApi::";

    [Fact]
    public void RemovedMembersAreBridgedOrRenamed()
    {
        // Besides the bridged calls, the PhysicsMaterial constructor shows that Unity's
        // PhysicMaterial type was renamed in place and not bridged.
        Has(Calls(host.Game, "JustOtakus_Valuables.dll"), Bridge + "Spawn(ParticleScriptExplosion,", "LegacyMemberApi::PossessChat(ChatManager,",
            "LegacyMemberApi::DestroyObject(PhysGrabObjectImpactDetector,System.Boolean)", "newobj System.Void UnityEngine.PhysicsMaterial::.ctor()");
        Has(Calls(host.Game, "RosayValuablesAPI.dll"), Bridge + "Spawn(", "call UnityEngine.Transform ModlistPatchpackCompat.LegacyMemberApi::localCameraTransform(PlayerAvatar)");
        Has(Calls(host.Game, "WesleysEnemies.dll"), "call System.Void ModlistPatchpackCompat.LegacyMemberApi::Hurt(PlayerHealth,System.Int32,System.Boolean,System.Int32)");
        Has(Calls(host.Game, "REPOPresents.dll"), "LegacyMemberApi::DestroyObject(", "LegacyMemberApi::PlayLoop(Sound,");
        Has(Calls(host.Game, "AbioticFactorValuables.dll"), "newobj System.Void UnityEngine.PhysicsMaterial::.ctor()");
        Has(Calls(host.Game, "TokucadeLoot.dll"), "call System.Void ModlistPatchpackCompat.LegacyMemberApi::RegisterValuable(UnityEngine.GameObject)", "LegacyMemberApi::PossessChat(");

        // Only the type name is compared, because Backrooms builds its ladder material through the
        // renamed type.
        Assert.Equal("PhysicsMaterial", Run("Backrooms", "Backrooms.Plugin", "LadderMaterial").GetType().Name);
        var avatar = new GameObject("Avatar").AddComponent<PlayerAvatar>();
        // The camera is set first, since the bridged localCameraTransform reads it from the
        // avatar.
        avatar.localCamera = new GameObject("Camera").AddComponent<PlayerLocalCamera>();
        Assert.Same(avatar.localCamera.transform, Run("Rosay.RosayValuablesAPI", "RosayValuablesAPI.Plugin", "Eyes", avatar));
        var chat = new GameObject("Chat").AddComponent<ChatManager>();
        var impact = new GameObject("Plush").AddComponent<PhysGrabObjectImpactDetector>();
        var blast = (ParticlePrefabExplosion)Run("JustOtaku.JustOtakus_Valuables", "JustOtakus_Valuables.Plugin", "Pop",
            new GameObject("Explosion").AddComponent<ParticleScriptExplosion>(), chat, impact, Vector3.up);
        // Three results of one call are checked together: the explosion's damage of 10, the chat
        // message "Pop!", and the impact detector destroyed so that it now compares equal to null.
        Assert.Equal((10, "Pop!", true), (blast.explosionDamage, chat.chatMessage, impact == null));
        var health = new GameObject("Health").AddComponent<PlayerHealth>();
        Run("WesleysEnemies", "WesleysEnemies.Plugin", "Grab", new GameObject("Player").AddComponent<PlayerController>(),
            new GameObject("Post Processing").AddComponent<PostProcessing>(), health, new GameObject("Enemy"), 25);
        // Grab hurts for 25, which brings 100 down to 75.
        Assert.Equal(75, health.health);
        var prize = new GameObject("Arcade Token");
        prize.AddComponent<ValuableObject>();
        Run("Caigan.TokucadeLoot", "TokucadeLoot.Plugin", "Register", prize);
        // TokucadeLoot's registration goes to no level preset, and the log line records that.
        Assert.Contains(host.Lines, l => l.Contains("Registered valuable Arcade Token for no level preset"));
        // The avatar is destroyed so that it does not remain for later tests in the collection.
        UnityEngine.Object.Destroy(avatar.gameObject);

        string off = Disabled(host);
        Has(Calls(off, "JustOtakus_Valuables.dll"), "callvirt ParticlePrefabExplosion ParticleScriptExplosion::Spawn(UnityEngine.Vector3,",
            "callvirt System.Void PhysGrabObjectImpactDetector::DestroyObject(System.Boolean)", "newobj System.Void UnityEngine.PhysicMaterial::.ctor()");
        Has(Calls(off, "RosayValuablesAPI.dll"), "ldfld UnityEngine.Transform PlayerAvatar::localCameraTransform");
        Has(Calls(off, "WesleysEnemies.dll"), "callvirt System.Void PlayerHealth::Hurt(System.Int32,System.Boolean,System.Int32)");
        Has(Calls(off, "REPOPresents.dll"), "callvirt System.Void Sound::PlayLoop(System.Boolean,System.Single,System.Single,System.Single)");
        Has(Calls(off, "Backrooms.dll"), "newobj System.Void UnityEngine.PhysicMaterial::.ctor()");
        Has(Calls(off, "TokucadeLoot.dll"), "call System.Void REPOLib.Modules.Valuables::RegisterValuable(UnityEngine.GameObject)");
    }

    [Fact]
    public void OriginalsAreKeptOnceAndASecondRunChangesNothing()
    {
        string cache = Path.Combine(host.Game, "BepInEx", "cache", "PatchAndTweakPack");
        // Each named job folder must hold at least one backup, which shows that every job backed
        // up what it rewrote.
        foreach (string module in new[] { "SillyValuables", "MoreUpgrades-input", "REPOPresents", "game-api", "speed-api", "vignette-api", "jnl-api", "member-api" })
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(cache, module), "*.original", SearchOption.AllDirectories));
        // Each backup holds the bytes its folder is named after: the file as that job read it.
        foreach (string backup in Directory.GetFiles(cache, "*.original", SearchOption.AllDirectories))
            Assert.Equal(Path.GetFileName(Path.GetDirectoryName(backup)), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(backup))).ToLowerInvariant());

        // The second run uses a copy, so the shared host.Game tree is left untouched.
        string again = Copy(host);
        var before = Snapshot(again);
        string output = HostProcess.Run(again, "--frames", "1");
        // The snapshot taken after one frame must equal the one taken before, which means the
        // second preloader run wrote nothing.
        Assert.Equal(before, Snapshot(again));
        Assert.Contains("SillyValuables references already compatible", output);
    }
}
