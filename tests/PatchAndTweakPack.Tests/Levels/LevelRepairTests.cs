/*
 * Runs the game's own level code with the pack's patches applied. It covers run transitions in
 * RunManager, a breakable floor's body list, the Halloween extraction tower, render texture
 * resizing and door presets on named levels. Most tests build objects in a disposable Scene and
 * pick a level through LevelWorld. Settings are switched with Pack.Set, scoped to a using block.
 * One test rewrites a copy of the game assembly with Mono.Cecil and runs a separate host process
 * to see how the pack handles a layout it does not support.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using PatchAndTweakPack.Host;
using PatchAndTweakPack.Tests.Core;
using PatchAndTweakPack.Tests.Mods;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Levels;

/// <summary>Repairs of the game's run flow and level objects, driven as the game calls them.</summary>
[Collection("Host")]
public class LevelRepairTests(HostFixture host)
{
    [Fact]
    public void SkipDisposalArenaEndsTheRunInsteadOfGoingToTheArena()
    {
        using var scene = new Scene();
        RunManager run = LevelWorld.Run("Level - Factory");
        Level level = run.levelCurrent;
        // With three levels completed and the setting left off, ChangeLevel(false, true) goes to
        // the arena level. This is the baseline that the setting then changes.
        run.levelsCompleted = 3;
        run.ChangeLevel(false, true);
        Assert.Same(run.levelArena, run.levelCurrent);

        run.levelCurrent = level;
        // The setting is on for this call only, starting from the same level as the baseline. The
        // run must end: completed levels go back to 0 and the next level is the lobby or the lobby
        // menu.
        using (Pack.Set("Run flow", "Skip disposal arena", true)) run.ChangeLevel(false, true);
        Assert.Equal(0, run.levelsCompleted);
        Assert.Contains(run.levelCurrent, new[] { run.levelLobby, run.levelLobbyMenu });
    }

    [Fact]
    public void SkipDisposalArenaWithoutTheArenaSelectionKeepsTheGameAsItIs()
    {
        // A game without RunManager.SetArenaLevel: the module says the layout is unsupported instead of failing.
        string game = Preloaded.Copy(host), dll = Path.Combine(GameHost.Managed(game), "Assembly-CSharp.dll");
        using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(dll))))
        {
            // Renaming the single SetArenaLevel hides the method by name and leaves the rest of
            // the assembly intact.
            module.GetType("RunManager").Methods.Single(m => m.Name == "SetArenaLevel").Name = "SetArenaLevelChanged";
            module.Write(dll);
        }
        string output = HostProcess.Run(game, "--frames", "1");
        Assert.Contains("Skip disposal arena inactive: unsupported run-transition layout; native behavior retained.", output);
        // The missing method must be reported as an inactive feature with native behavior kept,
        // not as a failure.
        Assert.DoesNotContain("Skip disposal arena unavailable", output);
    }

    [Fact]
    public void BreakableFloorDropsADestroyedBodyAndKeepsTheRest()
    {
        using var scene = new Scene();
        var floor = new GameObject("Breakable Floor").AddComponent<BreakableFloor>();
        PhysGrabObject crate = LevelWorld.Body("Crate"), vase = LevelWorld.Body("Vase");
        floor.physGrabObjects.AddRange(new[] { crate, vase });
        // Destroy is not immediate. The step below is where the floor must find the destroyed
        // entry, drop it, keep crate and log the count.
        UnityEngine.Object.Destroy(vase.gameObject);
        int from = host.Lines.Length;
        PlayerLoopStandIn.Step();
        Assert.Equal(new[] { crate }, floor.physGrabObjects);
        Assert.Contains(host.Since(from), l => l.Contains("Breakable floor Breakable Floor: dropped 1 destroyed object(s)"));
    }

    [Fact]
    public void HalloweenTowerLinksAParentBodyAndLeavesOutAContactWithNone()
    {
        using var scene = new Scene();
        PhysGrabObject pumpkin = LevelWorld.Body("Pumpkin");
        pumpkin.transform.position = Vector3.up * 2f;
        var child = new GameObject("Pumpkin Contact");
        child.transform.SetParent(pumpkin.transform);
        // As a child of the body, the contact must find its PhysGrabObject in a parent when it is
        // added.
        var linked = child.AddComponent<ExtractionHalloweenContact>();
        Assert.Same(pumpkin, linked.physGrabObject);

        // This contact has no body anywhere above it. The tower must leave it out of
        // heightContacts, so the height comes only from the pumpkin at 2.
        var loose = new GameObject("Loose Contact").AddComponent<ExtractionHalloweenContact>();
        var tower = new GameObject("Halloween Tower").AddComponent<ExtractionHalloweenTower>();
        PlayerLoopStandIn.Step();
        Assert.Equal(new[] { linked }, tower.heightContacts);
        Assert.Equal(2f, tower.height);
    }

    [Fact]
    public void RenderTextureResizeDetachesItsCamerasAndRestoresThemEvenOnFailure()
    {
        using var scene = new Scene();
        var main = new GameObject("Render Texture Main").AddComponent<RenderTextureMain>();
        main.renderTexture = new RenderTexture(640, 360, 24);
        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.targetTexture = main.renderTexture;
        main.cameras.Add(camera);
        int from = host.Lines.Length;
        // A resize that succeeds: the texture becomes 1280 by 720 and the camera is bound to the
        // new texture.
        main.SetRenderTexture(1280, 720);
        Assert.Equal(1280, main.renderTexture.width);
        Assert.Same(main.renderTexture, camera.targetTexture);
        Assert.DoesNotContain(host.Since(from), l => l.Contains("Releasing render texture"));

        // A lost camera in the list makes the resize fail after the release: the live camera is bound again.
        main.cameras.Insert(0, null);
        // The exception still reaches the caller. What matters is that the live camera ends up on
        // whatever renderTexture is current afterwards.
        Assert.Throws<NullReferenceException>(() => main.SetRenderTexture(640, 360));
        Assert.Same(main.renderTexture, camera.targetTexture);
    }

    [Fact]
    public void VaultlineDoorsWithoutPresetsAndPeachsCastleSilentDoorsGetWoodDoorOnes()
    {
        using var scene = new Scene();
        RunManager run = LevelWorld.Run("Level - Vaultline");
        // The presets are named as the door repair expects to find them, and they are destroyed in
        // finally so that later tests do not pick them up.
        var hinge = ScriptableObject.CreateInstance<HingeAudio>();
        hinge.name = "HingeAudio - Wood Door";
        // Only a hinge audio with sounds in its move loop counts as sounding. The empty one
        // assigned below is what the Peach's Castle case replaces.
        hinge.moveLoop.Sounds = new[] { AudioClip.Create("Creak", 4410, 1, 44100, false) };
        var weight = ScriptableObject.CreateInstance<PhysAttribute>();
        weight.name = "PhysAttribute Medium";
        var light = ScriptableObject.CreateInstance<PhysAttribute>();
        light.name = "PhysAttribute Light++";
        var sound = ScriptableObject.CreateInstance<PhysAudio>();
        sound.name = "PhysAudio - Wood Door";
        try
        {
            var door = new GameObject("Door");
            var prop = door.AddComponent<NotValuableObject>();
            // On Vaultline, adding the components is enough for the doors to be filled. The hinge
            // gets the Wood Door audio, and the prop gets the Medium physics preset and the Wood
            // Door sound preset.
            Assert.Same(hinge, door.AddComponent<PhysGrabHinge>().hingeAudio);
            Assert.Same(weight, prop.physAttributePreset);
            Assert.Same(sound, prop.audioPreset);

            // Peach's Castle: a door whose hinge has no sounds gets the sounding Wood Door one, and Light++ as it has no physics preset.
            run.levelCurrent = LevelWorld.Level("Level - PeachCastle");
            var silent = new GameObject("Peach Door");
            // Inactive while the silent hinge audio is assigned, so that the audio is already in
            // place when activation triggers the check.
            silent.SetActive(false);
            var peachProp = silent.AddComponent<NotValuableObject>();
            var peachHinge = silent.AddComponent<PhysGrabHinge>();
            peachHinge.hingeAudio = ScriptableObject.CreateInstance<HingeAudio>();
            silent.SetActive(true);
            Assert.Same(hinge, peachHinge.hingeAudio);
            Assert.Same(light, peachProp.physAttributePreset);
            Assert.Same(sound, peachProp.audioPreset);
        }
        finally { UnityEngine.Object.Destroy(hinge); UnityEngine.Object.Destroy(weight); UnityEngine.Object.Destroy(light); UnityEngine.Object.Destroy(sound); }
    }
}
