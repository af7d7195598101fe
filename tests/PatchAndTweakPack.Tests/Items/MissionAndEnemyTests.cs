/*
 * Tests mission-item marking, the truck recharge from power crystals, the limits on the Voodoo
 * enemy, the EnergyLeech heal and the mutator orb cap. The objects come from ItemWorld, and the
 * mods' own types are reached by reflection through ItemWorld.Mod and Pack. The level-based tests
 * build a level, step once, set Generated and step again, so the pack sees objects that already
 * existed before generation finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Items;

[Collection("Host")]
public class MissionAndEnemyTests(HostFixture host)
{
    [Fact]
    public void ItemsPlacedOutsideTheTruckAtLevelStartAreMissionItems()
    {
        using var world = new ItemWorld();
        LevelGenerator level = ItemWorld.Level();
        // The truck room's box collider marks the truck area. The drone placed inside it is the
        // carried one, and the one 10 m further along X is found outside.
        ItemWorld.Make("Truck Room", new Vector3(320f, 1f, 0f), typeof(BoxCollider)).AddComponent<RoomVolume>().Truck = true;
        Item drone = ItemWorld.Item("PTP Test Mission Drone", SemiFunc.itemType.drone);
        Func<Vector3, ItemAttributes> place = at =>
        {
            var placed = ItemWorld.Make(drone.name, at).AddComponent<ItemAttributes>();
            placed.item = drone;
            return placed;
        };
        ItemAttributes carried = place(new Vector3(320f, 1f, 0f)), found = place(new Vector3(330f, 1f, 0f));
        ItemWorld.Step();
        level.Generated = true;
        ItemWorld.Step(8, 0.5f);

        // TryGet is private and static, and its out argument is passed as null.
        MethodInfo tryGet = ItemWorld.Pack("ValuablesPatchpack.MissionItemRegistry").GetMethod("TryGet", BindingFlags.Static | BindingFlags.NonPublic);
        Func<ItemAttributes, bool> mission = item => (bool)tryGet.Invoke(null, new object[] { item, null });
        Assert.Equal((true, false), (mission(found), mission(carried)));
    }

    [Fact]
    public void HostConsumesAHeldMissionPowerCrystalToRechargeTheTruck()
    {
        using var online = HostFixture.Multiplayer();
        using var world = new ItemWorld();
        world.Set("Mission items", "Use Power Crystals to recharge truck", true);
        LevelGenerator level = ItemWorld.Level();
        ItemWorld.Make("Truck Room", new Vector3(340f, 1f, 20f), typeof(BoxCollider)).AddComponent<RoomVolume>().Truck = true;
        Item crystal = ItemWorld.Item("Item Power Crystal", SemiFunc.itemType.power_crystal);
        // Two crystals bought at 25 energy each, with room for 4, start the station at 2 × 25 = 50
        // of 100: a charge of 0.5 with two crystals shown.
        StatsManager.instance.SetItemPurchase(crystal, 2);
        var charger = ItemWorld.Make("Charging Station", new Vector3(340f, 0f, 20f), typeof(PhotonView)).AddComponent<ChargingStation>();
        (charger.item, charger.energyPerCrystal, charger.maxCrystals) = (crystal, 25, 4);
        charger.crystalCylinder = ItemWorld.Child(charger.gameObject, "Crystal Cylinder", Vector3.up);
        for (int i = 0; i < 4; i++) charger.crystals.Add(ItemWorld.Child<MeshRenderer>(charger.crystalCylinder.gameObject, "Crystal", Vector3.up * i).transform);
        GameObject body = ItemWorld.Make(crystal.name, new Vector3(345f, 1f, 0f), typeof(PhotonView), typeof(PhysGrabObject), typeof(PowerCrystal));
        body.GetComponent<PhotonView>().ViewID = 8101;
        body.AddComponent<ItemAttributes>().item = crystal;
        var requester = world.Remote(2);
        PlayerAvatar holder = ItemWorld.Player("PTP Crystal Holder", new Vector3(345f, 0f, -1f), local: false, actor: 2);
        holder.physGrabber.grabbedPhysGrabObject = body.GetComponent<PhysGrabObject>();
        GameObject own = ItemWorld.Make(crystal.name, new Vector3(346f, 1f, 0f), typeof(PhotonView), typeof(PhysGrabObject), typeof(PowerCrystal));
        own.GetComponent<PhotonView>().ViewID = 8102;
        own.AddComponent<ItemAttributes>().item = crystal;
        // The host holds its own crystal, view 8102, which it uses later through Interact.
        ItemWorld.Player("PTP Crystal Host", new Vector3(346f, 0f, -1f)).physGrabber.grabbedPhysGrabObject = own.GetComponent<PhysGrabObject>();
        var input = ItemWorld.Make("Input Manager", Vector3.zero).AddComponent<InputManager>();
        ItemWorld.Step();
        level.Generated = true;
        ItemWorld.Step(8, 0.5f);
        Assert.Equal((0.5f, 2), (charger.chargeFloat, charger.crystals.Count));

        // The player holding it asks the host to use it, as a client does.
        var setting = (object[])PhotonNetwork.LocalPlayer.CustomProperties["DorbeRo.patchandtweakpack.missionCrystal.v1"];
        // The request echoes setting[2] and names view 8101. One more crystal gives 75 total, a
        // charge of 0.75 and three shown, destroys the held object and raises the purchase count
        // to 3.
        requester.SetCustomProperties(new Hashtable { ["DorbeRo.patchandtweakpack.crystalUse.v1"] = new object[] { 1, setting[2], 8101, 1 } });
        ItemWorld.Step(2, 0.25f);
        Assert.Equal((0.75f, 75, 3, 3), (charger.chargeFloat, charger.chargeTotal, charger.chargeInt, charger.crystals.Count));
        Assert.True(body == null);
        Assert.Equal(3, StatsManager.instance.GetItemPurchased(crystal));

        // The host presses Interact holding its own: used at once.
        input.inputActions[InputKey.Interact].Press();
        ItemWorld.Step();
        Assert.Equal((1f, 4, 4), (charger.chargeFloat, charger.crystals.Count, StatsManager.instance.GetItemPurchased(crystal)));
        Assert.True(own == null);
    }

    [Fact]
    public void VoodooKeepsTheGamesStunAndLeavesOneDollPerLevel()
    {
        using var world = new ItemWorld();
        ItemWorld.Level();
        PlayerAvatar target = ItemWorld.Player("PTP Voodoo Target", new Vector3(300f, 0f, 2f));
        GameObject enemy = ItemWorld.Make("PTP Voodoo", new Vector3(300f, 0f, 0f), typeof(Enemy), typeof(EnemyStateStunned));
        Component voodoo = enemy.AddComponent(ItemWorld.Mod("WesleysEnemies", "WesleysEnemies.AI.Voodoo"));
        Component animation = enemy.AddComponent(ItemWorld.Mod("WesleysEnemies", "WesleysEnemies.AI.VoodooAnimationController"));
        animation.GetType().GetField("Controller").SetValue(animation, voodoo);
        voodoo.GetType().GetMethod("SetPlayerTarget").Invoke(voodoo, new object[] { target.playerName });
        ItemWorld.Step(2, 0.25f);

        // The game stuns Voodoo for 2 s; the host adds 3 and the stun holds through the lethal animation hit.
        (enemy.GetComponent<EnemyStateStunned>().stunTimer, enemy.GetComponent<Enemy>().Stunned) = (2f, true);
        voodoo.GetType().GetMethod("OnStun").Invoke(voodoo, null);
        ItemWorld.Step();
        animation.GetType().GetMethod("EliminateTarget").Invoke(animation, null);
        Assert.Equal((5f, true, 100), (enemy.GetComponent<EnemyStateStunned>().stunTimer, enemy.GetComponent<Enemy>().Stunned, target.playerHealth.health));

        // Two spawn calls within one level must leave a single "Voodoo Doll".
        for (int i = 0; i < 2; i++) voodoo.GetType().GetMethod("SpawnVoodooItem").Invoke(voodoo, null);
        Assert.Single(UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None), go => go.name == "Voodoo Doll");
    }

    [Fact]
    public void VoodooIsPickedAtMostOncePerLevel()
    {
        using var world = new ItemWorld();
        ItemWorld.Level(completed: 2);
        GameObject spawn = ItemWorld.Asset("Enemy - Voodoo");
        spawn.AddComponent(ItemWorld.Mod("WesleysEnemies", "WesleysEnemies.AI.Voodoo"));
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.spawnObjects.Add(new PrefabRef { ResourcePath = "Enemies/" + spawn.name, Prefab = spawn });
        // The setup and its spawn prefab arrive as EnemyContentVoodoo in the mod's enemy bundle,
        // after which the cap is logged as ready.
        ItemWorld.LoadBundle("WesleysEnemies", "wesleysenemies_enemyprefabs",
            ItemWorld.Content("EnemyContent", "EnemyContentVoodoo", ("Setup", setup), ("SpawnObjects", new List<GameObject> { spawn })));
        Assert.Contains(host.Lines, l => l.Contains("Voodoo spawn cap ready after SDK enemy registration."));

        var director = ItemWorld.Make("Enemy Director", Vector3.zero).AddComponent<EnemyDirector>();
        director.enemiesDifficulty1.Add(setup);
        // With a single setup in the difficulty 1 list, AmountSetup must total 1 and pick Voodoo
        // once.
        director.AmountSetup();
        Assert.Equal((1, 1), (director.totalAmount, director.enemyListCurrent.Count(picked => picked == setup)));
    }

    [Fact]
    public void EnergyLeechHealsMoreAsTheRunProgresses()
    {
        using var world = new ItemWorld();
        world.Set("Lifesteal", "Enabled", true);
        var dealer = ItemWorld.Make("PTP Leecher", Vector3.zero, typeof(PlayerHealth)).GetComponent<PlayerHealth>();
        dealer.health = 10;
        var run = ItemWorld.Make("Run Manager", Vector3.zero).AddComponent<RunManager>();
        Type leech = ItemWorld.Mod("DarkSpider90.ExtraBattleUpgrades", "ExtraBattleUpgrades.EnergyLeech");

        // The mod heals a quarter of the damage: 20 for 80. A quarter of that with no level completed, all of it after 10.
        ItemWorld.Call(leech, "EnemyHurt", dealer, 80);
        // 10 + 5: a quarter of the mod's 20 is applied with no level completed. After 10 levels
        // the full 20 is applied, taking health from 15 to 35.
        Assert.Equal(15, dealer.health);
        run.levelsCompleted = 10;
        ItemWorld.Call(leech, "EnemyHurt", dealer, 80);
        Assert.Equal(35, dealer.health);
    }

    [Fact]
    public void EnemyOrbsDropPastTheMutatorsLimitWhenUnlimited()
    {
        using var world = new ItemWorld();
        world.Set(ItemWorld.Mod("Xepos.REPO-Mutators", "Mutators.Plugin"), "UltraViolence", true);
        // With UltraViolence on and the mutator's Dropped count at 1, OrbDrop drops nothing. Once
        // the pack's option is on, the same call drops one orb.
        world.Set(ItemWorld.Mod("Xepos.REPO-Mutators", "Mutators.Patches.EnemyOrbDropPatch"), "Dropped", 1);
        var enemy = ItemWorld.Make("PTP Orb Enemy", Vector3.zero, typeof(Enemy)).GetComponent<Enemy>();

        enemy.OrbDrop();
        Assert.Equal(0, enemy.orbsDropped);
        world.Set("Enemy orb drops", "Unlimited in Ultra-Violence and Hunting Season", true);
        enemy.OrbDrop();
        Assert.Equal(1, enemy.orbsDropped);
    }
}
