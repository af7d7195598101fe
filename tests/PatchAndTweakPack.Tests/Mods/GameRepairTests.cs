/*
 * Calls the game's own components the way the game would, on objects shaped like other mods'
 * content, and checks the repair through object state or the host log. Cases tied to a level set
 * RunManager.levelCurrent to a Level with that level's name. Cases tied to a source tag their
 * objects with Mod.Source. Lifecycle methods are called directly, called by name through Mod.Call,
 * or left to one loop step.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Mods;

/// <summary>Repairs of the game's code for other mods' content, driven as the game calls it.</summary>
[Collection("Host")]
public class GameRepairTests(HostFixture host)
{
    [Fact]
    public void BackroomsUsesItsDisabledTruckPointForEnemySpawns()
    {
        using var scene = new Scene();
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        run.levelCurrent = ScriptableObject.CreateInstance<Level>();
        run.levelCurrent.name = "Level - Backrooms";
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        var startRoom = new GameObject("Start Room");
        // The truck LevelPoint lives on an inactive object, and that is the case the Backrooms
        // repair must still find.
        startRoom.SetActive(false);
        var truck = startRoom.AddComponent<LevelPoint>();
        truck.Truck = true;

        // Adding an enemy's first spawn point is the call that must fill LevelPathTruck with that
        // inactive truck point.
        new GameObject("Enemy Director").AddComponent<EnemyDirector>().FirstSpawnPointAdd(new GameObject("Enemy").AddComponent<EnemyParent>());
        Assert.Same(truck, generator.LevelPathTruck);
    }

    [Fact]
    public void BackroomsDoorStopsObservingItsOwnView()
    {
        using var scene = new Scene();
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        run.levelCurrent = ScriptableObject.CreateInstance<Level>();
        run.levelCurrent.name = "Level - Backrooms";
        var door = new GameObject("Door Model");
        door.SetActive(false);
        var view = door.AddComponent<PhotonView>();
        var sync = door.AddComponent<PhotonTransformView>();
        // The view lists itself among its observed components. Activating the door must leave only
        // the PhotonTransformView in the list.
        view.ObservedComponents = new List<Component> { view, sync };

        door.SetActive(true);
        Assert.Equal(new Component[] { sync }, view.ObservedComponents);
    }

    [Fact]
    public void MinecartAdoptsItsOnlyScreenAndKeepsNativeModeLabels()
    {
        using var scene = new Scene();
        var cart = new GameObject("Item Minecart").AddComponent<PhysGrabCart>();
        var screen = new GameObject("Value Screen");
        screen.transform.SetParent(cart.transform);
        screen.SetActive(false);
        var display = screen.AddComponent<ValueScreen>();
        // The only ValueScreen sits on an inactive child, and Start must still adopt it.
        Mod.Call(cart, "Start");
        Assert.Same(display, cart.valueScreen);

        // No screen: the value is counted, only the display is left out. No localization table: native labels.
        var bare = new GameObject("Item Minecart").AddComponent<PhysGrabCart>();
        // A LocalizedAsset with nothing to look up. The strong mode label must keep the native
        // text Strong, and no empty table error may be logged.
        bare.localizedCartModeStrong = ScriptableObject.CreateInstance<LocalizedAsset>();
        int before = host.Lines.Length;
        Mod.Call(bare, "Start");
        // With no screen, counting the cart's contents must not throw.
        bare.ObjectsInCart();
        Assert.Equal("Strong", bare.cartModeStrongText);
        Assert.DoesNotContain(host.Lines[before..], l => l.Contains("Empty Table Reference"));
    }

    [Fact]
    public void UraniumGetsALoopSourceAndFinishesItsCloud()
    {
        using var scene = new Scene();
        var item = new GameObject("Item Uranium");
        Mod.Source(item, "asset:SushiWolf:Dandys_World_Items");
        var geiger = new GameObject("Geiger");
        geiger.transform.SetParent(item.transform);
        // The geiger object's own volume, 0.3, is the value the created loop source is expected to
        // copy.
        geiger.AddComponent<AudioSource>().volume = 0.3f;
        var cloud = new GameObject("Cloud").AddComponent<ParticleSystem>();
        cloud.transform.SetParent(item.transform);
        item.AddComponent<PhysGrabObject>();
        var uranium = item.AddComponent<UraniumScript>();
        uranium.geigerLoopObject = geiger;
        uranium.uraniumSoundLoop.Sounds = new[] { AudioClip.Create("Uranium Loop", 44100, 1, 44100, false) };

        // Start runs while the loop sound has no Source. It must create a named one on its own
        // object and leave the child ParticleSystem ready for Cloud.
        Mod.Call(uranium, "Start");
        Assert.Equal("PatchAndTweak Uranium Loop", uranium.uraniumSoundLoop.Source.gameObject.name);
        Assert.Equal(0.3f, uranium.uraniumSoundLoop.Source.volume);
        uranium.Cloud();
        Assert.True(cloud.isPlaying);
    }

    [Fact]
    public void SillyHealthPizzaUsesItsHandleAsMesh()
    {
        using var scene = new Scene();
        // The pack's mesh is never set, so Start must take the Handle1 MeshRenderer under the
        // pizza.
        var pizza = new GameObject("Item Health Pizza(Clone)");
        var handle = new GameObject("Handle1").AddComponent<MeshRenderer>();
        handle.transform.SetParent(pizza.transform);
        handle.sharedMaterial = new Material(Shader.Find("Standard"));
        pizza.AddComponent<ItemToggle>();
        var pack = pizza.AddComponent<ItemHealthPack>();

        pack.Start();
        Assert.Same(handle, pack.mesh);
    }

    [Fact]
    public void HealthPackWithoutLightStillFadesItsGlow()
    {
        using var scene = new Scene();
        // SillyValuables' packs, marked by the audit or known by name; the RPG mod's pack keeps the game's own logic.
        foreach (var (name, owner) in new[] { ("Item Health Turkey Leg", "Sangrento.SillyValuables"), ("Item Health Pizza", null), ("Item Health Mana Potion", "nakeem.semibotrpg") })
        {
            var food = new GameObject(name);
            if (owner != null) Mod.Source(food, owner);
            new GameObject("Light").AddComponent<PropLight>().transform.SetParent(food.transform);
            food.AddComponent<ItemToggle>();
            var pack = food.AddComponent<ItemHealthPack>();
            pack.mesh = food.AddComponent<MeshRenderer>();
            pack.mesh.sharedMaterial = new Material(Shader.Find("Standard"));
            pack.Start();

            // With lightTimer at 0.5, LightLogic must still lower the emission below 1, although
            // the pack has no health-use light.
            pack.lightTimer = 0.5f;
            // The RPG pack throws as before, and continue skips the checks meant for the repaired
            // packs.
            if (owner == "nakeem.semibotrpg") { Assert.Throws<System.NullReferenceException>(() => Mod.Call(pack, "LightLogic")); continue; }
            Mod.Call(pack, "LightLogic");
            Assert.True(pack.material.GetFloat("_EmissionStrength") < 1f);
            // The pizza has no source set, yet the log line carries the same source tag as the
            // turkey leg, so its name alone is what identifies it.
            Assert.Contains(host.Lines, l => l.Contains("[Sangrento.SillyValuables] " + name + ": skipped only the missing health-use light"));
        }
    }

    [Fact]
    public void MaterialResetIgnoresAMissingCollider()
    {
        using var scene = new Scene();
        var crate = new GameObject("Silly Crate");
        Mod.Source(crate, "Sangrento.SillyValuables");
        // A timer of 0.001 runs out within one step, so the material reset runs on an object that
        // has no Collider.
        crate.AddComponent<PhysGrabObject>().overrideMaterialTimer = 0.001f;

        PlayerLoopStandIn.Step();
        Assert.Contains(host.Lines, l => l.Contains("Collider material reset on Silly Crate (source Sangrento.SillyValuables): ignored the missing Collider only"));
    }

    [Fact]
    public void BatteryWithoutDisplayStillCountsItsBars()
    {
        using var scene = new Scene();
        var battery = new GameObject("Item Battery").AddComponent<ItemBattery>();
        // Empty and charging, with no display set up. Update must still compute the bar count,
        // which is 0 here.
        battery.batteryLife = 0f;
        battery.charging = true;

        Mod.Call(battery, "Update");
        Assert.Equal(0, battery.batteryLifeInt);
    }

    [Fact]
    public void VaultlinePropsWithoutValueScriptTakeHits()
    {
        using var scene = new Scene();
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        run.levelCurrent = ScriptableObject.CreateInstance<Level>();
        run.levelCurrent.name = "Level - Vaultline";
        var barrel = new GameObject("Barrel").AddComponent<PhysGrabObjectImpactDetector>();
        barrel.isNotValuable = true;

        // The barrel has no ValuableObject. BreakLight must log that and keep isNotValuable set
        // instead of failing.
        barrel.BreakLight();
        Assert.True(barrel.isNotValuable);
        Assert.Contains(host.Lines, l => l.Contains("Vaultline: Barrel has no value script"));
    }
}
