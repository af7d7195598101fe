/*
 * Drives components of mods' valuables and level objects through their own entry points and checks
 * that each ends up repaired or reports what it lacks in the host's log. These entry points are
 * StateWarning, StartGrabbingPhysObject, Start, Update and a loop step. Each test works in a Scene
 * disposed at its end. Each records host.Lines.Length before the call under test and reads only
 * later lines through host.Since. The expected outcome depends on the source that Mod.Source gives
 * an object: objects from the RPG mod keep their native failure.
 */
using System;
using Photon.Pun;
using PatchAndTweakPack.Tests.Core;
using PatchAndTweakPack.Tests.Mods;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Levels;

/// <summary>Diagnostics and repairs of valuables' and level objects' own components, driven as the game calls them.</summary>
[Collection("Host")]
public class ComponentRepairTests(HostFixture host)
{
    const string Owner = "asset:LeviMods:Horror_Valuables";

    [Fact]
    public void ExtractionWarningFaultNamesTheMissingReferencesOnce()
    {
        using var scene = new Scene();
        // A bare ExtractionPoint with none of its serialized references set, so every reference
        // named in the report is missing.
        var point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
        point.transform.SetParent(new GameObject("Module").transform);
        int from = host.Lines.Length;
        Assert.Throws<NullReferenceException>(point.StateWarning);
        // The same fault raised a second time must not be reported again: Assert.Single over the
        // new lines fails on a repeat. The exception itself still reaches the caller each time.
        Assert.Throws<NullReferenceException>(point.StateWarning);
        string report = Assert.Single(host.Since(from), l => l.Contains("Extraction warning fault"));
        Assert.Contains("at Module/Extraction Point: missing direct references: spotlight1, spotlight2, spotlightHead1, spotlightHead2, emojiLight, emojiScreen, haulGoalScreen.", report);
    }

    [Fact]
    public void GrabFailureNamesTheObjectAndItsCollider()
    {
        using var scene = new Scene();
        var cube = new GameObject("Grab Test Cube");
        // Placed far from the origin so that the ray below meets this cube alone.
        cube.transform.position = new Vector3(500f, 500f, 500f);
        cube.AddComponent<BoxCollider>();
        var body = cube.AddComponent<PhysGrabObject>();
        // The ray starts 3 units before the cube along +z and is 5 long. It meets the unit box
        // face at z 499.5 after 2.5, which gives the grab a real RaycastHit.
        Assert.True(Physics.Raycast(new Vector3(500f, 500f, 497f), Vector3.forward, out RaycastHit hit, 5f));
        var grabber = new GameObject("Grabber").AddComponent<PhysGrabber>();
        int from = host.Lines.Length;
        // The grab still throws. The repair only adds a log line naming the object, the collider
        // that was hit and whether a grab collider script is present.
        Assert.Throws<NullReferenceException>(() => grabber.StartGrabbingPhysObject(hit, body));
        Assert.Contains(host.Since(from), l => l.Contains("Grab failed on Grab Test Cube, collider Grab Test Cube. Grab collider script: no."));
    }

    [Fact]
    public void SourceComponentsGetTheirRigidbodyCacheAndMusicLoopBack()
    {
        using var scene = new Scene();
        var item = new GameObject("Valuable Music Box");
        Mod.Source(item, Owner);
        var sync = item.AddComponent<PhotonTransformView>();
        var body = item.AddComponent<Rigidbody>();
        // The first call fails while rb is empty. During it the repair must fill rb with the
        // object's own Rigidbody, so the later call runs through.
        Assert.Throws<NullReferenceException>(() => Mod.Call(sync, "NetworkWriteUpdateRequired"));
        Assert.Same(body, Mod.Get(sync, "rb"));
        Mod.Call(sync, "NetworkWriteUpdateRequired");

        // The RPG mod's own components are left as they are.
        var rpg = new GameObject("Item Rpg Orb");
        Mod.Source(rpg, "nakeem.semibotrpg");
        var rpgSync = rpg.AddComponent<PhotonTransformView>();
        rpg.AddComponent<Rigidbody>();
        Assert.Throws<NullReferenceException>(() => Mod.Call(rpgSync, "NetworkWriteUpdateRequired"));
        Assert.Null(Mod.Get(rpgSync, "rb"));

        // The item's own AudioSource volume, 0.4, is the value the created loop source is expected
        // to copy.
        item.AddComponent<AudioSource>().volume = 0.4f;
        var box = item.AddComponent<MusicBoxTrap>();
        box.MusicBoxLid = new GameObject("Lid").transform;
        box.MusicBoxLid.SetParent(item.transform);
        box.MusicBoxMusic.Sounds = new[] { AudioClip.Create("Tune", 100, 1, 100, false) };
        // One step lets the trap set up. Because MusicBoxMusic had no Source, a new one parented
        // to the item must be created.
        PlayerLoopStandIn.Step();
        AudioSource loop = box.MusicBoxMusic.Source;
        Assert.Equal("PatchAndTweak Music Loop", loop.name);
        Assert.Same(item.transform, loop.transform.parent);
        Assert.Equal(0.4f, loop.volume);
    }

    [Fact]
    public void SpawnedItemsLoseDuplicateGrabScriptsAndFinishSetup()
    {
        using var scene = new Scene();
        // A prefab that carries its grab script twice keeps only the first.
        var example = new GameObject("Valuable Example");
        // Inactive while both copies are added, so activation is the first point at which the
        // duplicate can be removed.
        example.SetActive(false);
        Mod.Source(example, "asset:examplecreator:ExampleValuables");
        var first = example.AddComponent<PhysGrabObject>();
        example.AddComponent<PhysGrabObject>();
        example.SetActive(true);
        Assert.Equal(new[] { first }, example.GetComponents<PhysGrabObject>());

        // A health script on a valuable finishes its setup without its toggle.
        var heart = new GameObject("Valuable Heart");
        Mod.Source(heart, Owner);
        heart.AddComponent<ValuableObject>();
        var health = heart.AddComponent<ItemHealthPack>();
        health.mesh = heart.AddComponent<MeshRenderer>();
        // Called directly: the test passes only if Start returns although the object has no
        // ItemToggle.
        health.Start();

        // The Carved Pumpkin gets a physics preset of its own mass.
        var pumpkin = new GameObject("Item Carved Pumpkin");
        Mod.Source(pumpkin, "MinecraftStrongholdLevel");
        pumpkin.AddComponent<Rigidbody>().mass = 2.5f;
        var prop = pumpkin.AddComponent<NotValuableObject>();
        PlayerLoopStandIn.Step();
        Assert.Equal(2.5f, prop.physAttributePreset.mass);

        // An item name with no text table shows its plain name.
        var lamp = new GameObject("Item Lamp");
        Mod.Source(lamp, Owner);
        var attributes = lamp.AddComponent<ItemAttributes>();
        attributes.item = ScriptableObject.CreateInstance<Item>();
        attributes.item.itemName = "Lamp";
        // A fresh LocalizedAsset with nothing to look up, so RefreshLocalizations must fall back
        // to itemName.
        attributes.item.itemNameLocalized = ScriptableObject.CreateInstance<LocalizedAsset>();
        attributes.RefreshLocalizations();
        Assert.Equal("Lamp", attributes.cachedItemName);
    }

    [Fact]
    public void UnwiredTrapScriptsAreTurnedOffOrKeepOnlyTheirBaseUpdate()
    {
        using var scene = new Scene();
        var egg = new GameObject("Valuable Egg");
        Mod.Source(egg, Owner);
        var script = egg.AddComponent<ValuableEgg>();
        int from = host.Lines.Length;
        // None of ValuableEgg's references are set, so one step must disable the script and log
        // the reason under the object's name.
        PlayerLoopStandIn.Step();
        Assert.False(script.enabled);
        Assert.Contains(host.Since(from), l => l.Contains("Valuable Egg: its ValuableEgg has no references"));

        var monkey = new GameObject("Valuable Toy Monkey");
        Mod.Source(monkey, Owner);
        var trap = monkey.AddComponent<ToyMonkeyTrap>();
        trap.trapActive = trap.trapStart = true;
        // Both flags are set on an otherwise unwired trap. Update must still run its base part,
        // which starts trapTimer and clears trapStart.
        trap.Update();
        Assert.True(trap.trapTimer > 0f);
        Assert.False(trap.trapStart);
    }
}
