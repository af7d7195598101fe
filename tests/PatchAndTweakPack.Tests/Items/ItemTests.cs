/*
 * Tests per-item tuning, hold and aim handling, and fixes applied to items loaded from mod
 * bundles, each inside a using ItemWorld scope. A test builds an Item and its prefab, then either
 * registers it or loads it from a named package and bundle. Copies are spawned at distinct X
 * positions. Settings change through world.Set, and ItemWorld.Step advances frames before the
 * effects are checked. Several tests match the pack's log lines or read its published custom
 * properties.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Items;

[Collection("Host")]
public class ItemTests(HostFixture host)
{
    /// <summary>
    /// The host's published item tuning lives under this key. Item ids sit at index 1, and each
    /// later column is aligned with the id's position; this file reads the damage column at 3 and
    /// the battery column at 4.
    /// </summary>
    private const string TuningKey = "DorbeRo.patchandtweakpack.itemTuning.v2";

    [Fact]
    public void HostsItemAdjustmentsScaleDamageAndBatteryUseAndArePublished()
    {
        using var world = new ItemWorld();
        Item item = ItemWorld.Item("PTP Test Blaster");
        ItemAttributes prefab = ItemWorld.Gun(item, root => ItemWorld.Child<HurtCollider>(root, "Hurt", Vector3.forward));
        ItemWorld.Register(prefab);
        ItemGun gun = ItemWorld.Spawn(prefab, new Vector3(200f, 1f, 0f)).GetComponent<ItemGun>();
        ItemWorld.Step();
        // The multipliers are set after the first step and checked only after two more steps. With
        // damage ×2 and battery use ×0.5, one hit and one shot must leave 80 health and 95
        // battery.
        world.Set(item, "Damage multiplier", 2f);
        world.Set(item, "Battery use multiplier", 0.5f);
        ItemWorld.Step(2, 0.5f);

        var enemy = ItemWorld.Make("PTP Test Enemy", Vector3.zero, typeof(Enemy)).GetComponent<Enemy>();
        gun.GetComponentInChildren<HurtCollider>().EnemyHurt(enemy);
        gun.ShootRPC();
        Assert.Equal((80, 95f), (enemy.health, gun.itemBattery.batteryLife));

        var shared = (object[])PhotonNetwork.LocalPlayer.CustomProperties[TuningKey];
        // The published entry is found by the item's id, and its two columns must read back 2 and
        // 0.5.
        int at = Array.IndexOf((string[])shared[1], ItemWorld.Id(item));
        Assert.Equal((2f, 0.5f), (((float[])shared[3])[at], ((float[])shared[4])[at]));
    }

    [Fact]
    public void ClientsApplyTheHostsItemAdjustments()
    {
        using var world = new ItemWorld();
        Item item = ItemWorld.Item("PTP Test Client Blaster");
        ItemAttributes prefab = ItemWorld.Gun(item, root => ItemWorld.Child<HurtCollider>(root, "Hurt", Vector3.forward));
        ItemWorld.Register(prefab);
        HurtCollider hurt = ItemWorld.Spawn(prefab, new Vector3(205f, 1f, 0f)).GetComponentInChildren<HurtCollider>();
        var master = world.Remote(2);
        // The remote master publishes version 2 of the array, with damage 3 at index 3 for this
        // item. After the steps, the local hurt collider applies it and leaves the enemy at 70,
        // where ×2 left 80.
        master.CustomProperties[TuningKey] = new object[] { 2, new[] { ItemWorld.Id(item) }, new[] { 0f }, new[] { 3f }, new[] { 1f }, new[] { 0f }, new[] { 0f }, new[] { 0f }, new[] { 0 } };
        PhotonNetwork.SetMasterClient(master);

        ItemWorld.Step(2, 0.5f);
        var enemy = ItemWorld.Make("PTP Test Enemy", Vector3.zero, typeof(Enemy)).GetComponent<Enemy>();
        hurt.EnemyHurt(enemy);
        Assert.Equal(70, enemy.health);
    }

    [Fact]
    public void HeldGunsAimAtTheCrosshairWhateverTheirHoldOffset()
    {
        using var world = new ItemWorld();
        Item item = ItemWorld.Item("PTP Test Offset Gun");
        ItemAttributes prefab = ItemWorld.Gun(item);
        ItemWorld.Register(prefab);
        ItemGun gun = ItemWorld.Spawn(prefab, new Vector3(210f, 1f, 0f)).GetComponent<ItemGun>();
        ItemWorld.Step();
        // The 90° camera yaw turns the camera's right axis to world -Z. With a 1 m right hold
        // offset, the expected aim target is therefore the crosshair (211, 1, 0) minus (0, 0, -1),
        // which is (211, 1, 1).
        world.Set(item, "Hold position X right metres", 1f);
        PlayerAvatar player = ItemWorld.Player("PTP Aimer", new Vector3(210f, 0f, -2f));
        Transform camera = ItemWorld.Child(player.gameObject, "Camera", Vector3.up);
        camera.rotation = Quaternion.Euler(0f, 90f, 0f);
        player.localCamera = camera.gameObject.AddComponent<PlayerLocalCamera>();
        var crosshair = new Vector3(211f, 1f, 0f);
        player.physGrabber.physGrabPointPullerPosition = crosshair;
        // Adding this grabber to playerGrabbing makes the gun count as held by the player.
        gun.physGrabObject.playerGrabbing.Add(player.physGrabber);

        ItemWorld.Step(2, 0.5f);
        Assert.True(Vector3.Distance(crosshair - camera.TransformDirection(Vector3.right), gun.aimTarget) < 1e-4f, gun.aimTarget.ToString());
    }

    [Fact]
    public void WardrobeWaterGunTakesTheLegacyHoldDistance()
    {
        using var world = new ItemWorld();
        // The legacy option is on before loading. The gun's distanceKeep of 0 must become a 0.8 m
        // hold distance in its setting and in the grabber once the gun is held.
        world.Set("Weapon hold position", "SillyWardrobe guns", true);
        Item item = ItemWorld.Item("Item Gun Water Gun");
        ItemAttributes prefab = ItemWorld.Gun(item, root => root.GetComponent<ItemGun>().distanceKeep = 0f);
        ItemWorld.LoadItem("Sangrento-SillyWardrobe", "SillyValuables2.repobundle", prefab);
        // Loading from the SillyWardrobe package tags the prefab with an ItemVisualSource whose
        // Owner names that package.
        Component source = prefab.GetComponent(ItemWorld.Pack("ValuablesPatchpack.ItemVisualSource"));
        Assert.Equal("asset:Sangrento:SillyWardrobe", source.GetType().GetField("Owner").GetValue(source));

        var body = ItemWorld.Spawn(prefab, new Vector3(220f, 1f, 0f)).GetComponent<PhysGrabObject>();
        PlayerAvatar player = ItemWorld.Player("PTP Holder", new Vector3(220f, 0f, -1f));
        ItemWorld.Step();
        Assert.Equal(0.8f, ItemWorld.Entry<float>(item, "Hold distance metres").Value);
        player.physGrabber.grabbed = true;
        player.physGrabber.grabbedPhysGrabObject = body;
        ItemWorld.Step(2, 0.5f);
        Assert.Equal(0.8f, player.physGrabber.grabDistance);
    }

    [Fact]
    public void GangHylianShieldWithoutWeaponPartsStopsSwinging()
    {
        using var world = new ItemWorld();
        // Built with only PhysGrabObject and ItemMelee, the shield lacks weapon parts. Loading it
        // from the Gang bundle must disable the ItemMelee and log that it did.
        ItemAttributes prefab = ItemWorld.Prefab(ItemWorld.Item("Item HylianShield", SemiFunc.itemType.melee), null, typeof(PhysGrabObject), typeof(ItemMelee));
        ItemWorld.LoadItem("Pikmin_Link-Gang", "Gang.repobundle", prefab);
        Assert.False(prefab.GetComponent<ItemMelee>().enabled);
        Assert.Contains(host.Lines, l => l.Contains("[asset:Pikmin_Link:Gang] Disabled the incomplete ItemMelee on Item HylianShield"));
    }

    [Fact]
    public void RiffRipperPlaysWithTheImportedVolumeReduction()
    {
        using var world = new ItemWorld();
        Item item = ItemWorld.Item("Item Gun Riff Ripper");
        ItemAttributes prefab = ItemWorld.Gun(item, root => ItemWorld.Child<AudioSource>(root, "Speaker", Vector3.zero));
        ItemWorld.LoadItem("SillyValuables", "ptp-sillyvaluables.repobundle", prefab);
        AudioSource speaker = ItemWorld.Spawn(prefab, new Vector3(230f, 1f, 0f)).GetComponentInChildren<AudioSource>();

        // The setting reads 65 percent, and the spawned speaker's volume must be 1 - 0.65 = 0.35
        // to three decimals.
        ItemWorld.Step(4, 0.5f);
        Assert.Equal(65, ItemWorld.Entry<int>(item, "Volume reduction percent").Value);
        Assert.Equal(0.35f, speaker.volume, 3);
    }

    [Fact]
    public void WeaponValuablesAreLeftOutOfTheLevelAndSwappedAtSpawn()
    {
        using var world = new ItemWorld();
        ItemWorld.Level();
        GameObject sword = ItemWorld.Asset("PTP Test Sword Valuable"), vase = ItemWorld.Asset("PTP Test Vase Valuable");
        sword.AddComponent<ValuableObject>();
        ItemWorld.Child<ItemMelee>(sword, "Blade", Vector3.zero);
        vase.AddComponent<ValuableObject>();
        var swordRef = new PrefabRef { ResourcePath = "Valuables/" + sword.name, Prefab = sword };
        var vaseRef = new PrefabRef { ResourcePath = "Valuables/" + vase.name, Prefab = vase };
        // Both prefabs go into the run's singleplayer pool under their resource paths.
        RunManager.instance.singleplayerPool[swordRef.ResourcePath] = sword;
        RunManager.instance.singleplayerPool[vaseRef.ResourcePath] = vase;
        var director = ItemWorld.Make("Valuable Director", Vector3.zero).AddComponent<ValuableDirector>();
        director.tinyValuables.AddRange(new[] { swordRef, vaseRef });

        // One step must drop the sword, whose child has an ItemMelee, from the tiny list and log
        // it. Spawning the sword's reference afterwards must produce the vase.
        ItemWorld.Step();
        Assert.Equal(new[] { vaseRef }, director.tinyValuables);
        Assert.Contains(host.Lines, l => l.Contains("Weapon valuables left out of this level: PTP Test Sword Valuable."));
        var volume = ItemWorld.Make("Tiny Volume", new Vector3(240f, 0f, 0f)).AddComponent<ValuableVolume>();
        Assert.StartsWith(vase.name, director.SpawnValuable(swordRef, volume).name);
    }

    [Fact]
    public void ChargeMeterHidesWhileTheLocalPlayerHoldsTheItem()
    {
        using var world = new ItemWorld();
        GameObject torch = ItemWorld.Make("PTP Test Torch", new Vector3(250f, 1f, 0f), typeof(PhysGrabObject));
        var meter = ItemWorld.Child<BatteryVisualLogic>(torch, "Battery Meter", Vector3.up);
        meter.itemBattery = torch.AddComponent<ItemBattery>();
        PlayerAvatar player = ItemWorld.Player("PTP Torch Holder", new Vector3(250f, 0f, -1f));
        var body = torch.GetComponent<PhysGrabObject>();

        // While the player grabs the torch, the meter is scaled to zero. After the grab list is
        // cleared, one step returns it to scale one.
        body.playerGrabbing.Add(player.physGrabber);
        ItemWorld.Step();
        Assert.Equal(Vector3.zero, meter.transform.localScale);
        body.playerGrabbing.Clear();
        ItemWorld.Step();
        Assert.Equal(Vector3.one, meter.transform.localScale);
    }

    [Fact]
    public void StopSignLightIsRebuiltWhenItsBundleLoads()
    {
        using var world = new ItemWorld();
        ItemLight controller = null;
        Light bulb = null;
        ItemAttributes prefab = ItemWorld.Prefab(ItemWorld.Item("Item Stop Sign", SemiFunc.itemType.tool), root =>
        {
            controller = ItemWorld.Child<ItemLight>(root, "Sign", Vector3.zero);
            controller.meshRenderers.Add(controller.gameObject.AddComponent<MeshRenderer>());
            bulb = ItemWorld.Child<Light>(root, "Point Light", Vector3.up);
            bulb.intensity = 2f;
        }, typeof(PhysGrabObject));
        // Loading must point ItemLight at the Light it lost, and a spawned copy must then record
        // the bulb's intensity of 2 as its original.
        ItemWorld.LoadItem("SillyValuables", "ptp-sillyvaluables.repobundle", prefab);
        Assert.Same(bulb, controller.itemLight);
        Assert.Contains(host.Lines, l => l.Contains("[Sangrento.SillyValuables] Item Stop Sign: Restored ItemLight's missing reference"));

        ItemLight spawned = ItemWorld.Spawn(prefab, new Vector3(260f, 1f, 0f)).GetComponentInChildren<ItemLight>();
        ItemWorld.Step();
        Assert.Equal(2f, spawned.lightIntensityOriginal);
    }

    [Fact]
    public void ProjectileFromMuzzleFixStartsShotsAtTheBarrelExit()
    {
        using var world = new ItemWorld();
        Item item = ItemWorld.Item("PTP Test Sunken Muzzle Gun");
        // The 0.6 m deep box reaches 0.3 m either side of its centre. Without the fix the bullet
        // starts at z 0.1; with it, at z 0.35.
        ItemAttributes prefab = ItemWorld.Gun(item, root => root.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.6f));
        ItemWorld.Register(prefab);
        ItemGun gun = ItemWorld.Spawn(prefab, new Vector3(270f, 1f, 0f)).GetComponent<ItemGun>();
        ItemWorld.Step();
        // The helper fires once and finds the single bullet clone by name. It destroys the clone
        // so the next shot again finds only one, then returns where the clone started.
        Func<Vector3> shot = () =>
        {
            gun.ShootRPC();
            GameObject bullet = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Single(go => go.name == item.name + " Bullet(Clone)");
            Vector3 start = bullet.transform.position;
            UnityEngine.Object.Destroy(bullet);
            return start;
        };

        Assert.Equal(new Vector3(270f, 1f, 0.1f), shot());
        world.Set(item, "Projectile from Muzzle Fix", true);
        ItemWorld.Step(2, 0.5f);
        Assert.True(Vector3.Distance(new Vector3(270f, 1f, 0.35f), shot()) < 1e-4f);
    }
}
