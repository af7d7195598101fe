/*
 * Each test drives one other mod's patched code the way the game or that mod calls it, and checks
 * the result together with the log lines that the HostFixture collects in host.Lines. Every test
 * except the logging one opens a Scene in a using block, so the objects it builds are confined to
 * that block. The mod's types and private members are reached through Mod.Type, Mod.Set, Mod.Get
 * and Mod.Call by name. Each test builds the least scene that reaches its case. It then asserts on
 * state the game can see, such as health values, recorded RPC calls, returned prefabs and log
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Mods;

/// <summary>Repairs of other mods' code, each driven through its mod's stand-in as the game or the mod calls it.</summary>
[Collection("Host")]
public class ModRepairTests(HostFixture host)
{
    /// <summary>
    /// The health bar finds the enemy's body by itself, and it keeps its last height once that body
    /// is destroyed instead of measuring a missing collider.
    /// </summary>
    [Fact]
    public void ShowEnemyHealthKeepsTheBarWhenTheEnemyBodyIsGone()
    {
        using var scene = new Scene();
        // The mod's UI component is added by type name, because only its assembly defines it.
        Component ui = new GameObject("Health UI").AddComponent(Mod.Type("REPO_ShowEnemyHealth", "ShowEnemyHealth.CustomEnemyHealthUI"));
        var enemy = new GameObject("Enemy").AddComponent<Enemy>();
        enemy.Rigidbody = new GameObject("Body").AddComponent<EnemyRigidbody>();
        // The collider gives the body bounds to measure. The expected 0.5 equals the half-height
        // of a default one-unit BoxCollider.
        enemy.Rigidbody.gameObject.AddComponent<BoxCollider>();
        // Only currEnemy is set, so enemyRigidBody starts out empty and the first Update has to
        // take it from the enemy.
        Mod.Set(ui, "currEnemy", enemy);

        // The bar's body was never set: the enemy's own body is taken and measured.
        Mod.Call(ui, "Update");
        Assert.Same(enemy.Rigidbody, Mod.Get(ui, "enemyRigidBody"));
        Assert.Equal(0.5f, ((Vector3)Mod.Get(ui, "targetWorldspaceOffset")).y);

        // The body is destroyed: the bar keeps its height.
        UnityEngine.Object.Destroy(enemy.Rigidbody.gameObject);
        // The second Update runs after the body's GameObject is destroyed, so it reaches the
        // branch that skips the bounds calculation.
        Mod.Call(ui, "Update");
        Assert.Equal(0.5f, ((Vector3)Mod.Get(ui, "targetWorldspaceOffset")).y);
        // The log line shows that the skip branch ran and that the 0.5 was not measured again.
        Assert.Contains(host.Lines, l => l.Contains("ShowEnemyHealth: skipped bounds recalculation"));
    }

    /// <summary>
    /// A discovery graphic with no target must start without throwing. One whose target is a
    /// fragile valuable must still be marked Bad.
    /// </summary>
    [Fact]
    public void FragileValuablesSkipsOnlyDiscoveryGraphicsWithoutTarget()
    {
        using var scene = new Scene();
        // This graphic has no target. Start passes as long as it throws nothing.
        Mod.Call(new GameObject("Discover").AddComponent<ValuableDiscoverGraphic>(), "Start");

        var vase = new GameObject("Vase");
        vase.AddComponent<ValuableObject>();
        // The FragileValuable component makes this vase the case the mod's own logic still
        // handles.
        vase.AddComponent(Mod.Type("flipf17.FragileValuables", "REPO_FragileValuables.FragileValuable"));
        var graphic = new GameObject("Discover").AddComponent<ValuableDiscoverGraphic>();
        graphic.target = vase.AddComponent<PhysGrabObject>();
        Mod.Call(graphic, "Start");
        // Bad is the state the mod gives to fragile valuables, so this shows its handling still
        // runs when a target is present.
        Assert.Equal(ValuableDiscoverGraphic.State.Bad, graphic.state);
    }

    /// <summary>
    /// Three players start at 50 health and each should end at 75. The pack heals its user, the
    /// patched code heals the other two once, and destroying the pack adds nothing more.
    /// </summary>
    [Fact]
    public void SharedHealthPackHealsTeammatesOnceWhenUsed()
    {
        using var scene = new Scene();
        // The GameDirector is created first because the healing path expects it to exist.
        new GameObject("Game Director").AddComponent<GameDirector>();
        var team = new List<PlayerHealth>();
        for (int i = 0; i < 3; i++)
        {
            var player = new GameObject("Player " + i);
            // The view IDs 9100 to 9102 let the pack find its user by Photon ID.
            player.AddComponent<PhotonView>().ViewID = 9100 + i;
            team.Add(player.AddComponent<PlayerHealth>());
            team[i].health = 50;
            player.AddComponent<PlayerAvatar>();
        }
        var pack = new GameObject("Item Health Pack");
        var health = pack.AddComponent<ItemHealthPack>();
        health.itemToggle = pack.AddComponent<ItemToggle>();
        // 9100 is Player 0's view ID, so Player 0 counts as the user and players 1 and 2 are the
        // teammates.
        health.itemToggle.playerTogglePhotonID = 9100;

        // The user is healed by the pack, the others once by the repair; destroying it heals no one.
        health.UsedRPC();
        // The pack is destroyed before the check, so a second heal on destroy would show up as 100
        // instead of 75.
        UnityEngine.Object.Destroy(pack);
        Assert.Equal(new[] { 75, 75, 75 }, team.Select(h => h.health));
    }

    /// <summary>
    /// An enemy without a feet transform falls back to the parent's own transform, and the
    /// missing-member probe logs no warning.
    /// </summary>
    [Fact]
    public void ScalerCoreProbesEnemyFeetQuietly()
    {
        using var scene = new Scene();
        var parent = new GameObject("Enemy").AddComponent<EnemyParent>();
        new GameObject("Controller").AddComponent<Enemy>().transform.SetParent(parent.transform);

        // FindGroundMarker is static, so it is called on the type with the parent given both as
        // the enemy and as the fallback transform.
        object marker = Mod.Call(Mod.Type("Vippy.ScalerCore", "ScalerCore.Handlers.EnemyHandler"), "FindGroundMarker", parent, parent.transform);
        Assert.Same(parent.transform, marker);
        Assert.Contains(host.Lines, l => l.Contains("ScalerCore: expected missing feetTransform probes are quiet"));
    }

    /// <summary>
    /// The jump component sits on an inactive sibling of the controller under the EnemyParent.
    /// Build must still find it and return true.
    /// </summary>
    [Fact]
    public void AfterHoursFindsTheJumpUnderTheEnemyParent()
    {
        using var scene = new Scene();
        var creature = new GameObject("Climber");
        creature.AddComponent<EnemyParent>();
        var controller = new GameObject("Controller");
        controller.transform.SetParent(creature.transform);
        var legs = new GameObject("Legs");
        legs.transform.SetParent(creature.transform);
        // The legs are made inactive before EnemyJump is added, so a search limited to active or
        // child objects of the controller would miss it.
        legs.SetActive(false);
        legs.AddComponent<EnemyJump>().enemy = controller.AddComponent<Enemy>();

        Assert.Equal(true, Mod.Call(Mod.Type("brendan.afterhours", "AfterHours.Factory"), "Build", creature, "Climber"));
    }

    /// <summary>
    /// Upgrade discovery sorts vanilla keys from keys a mod added, and the probes for fields the
    /// game lacks stay quiet.
    /// </summary>
    [Fact]
    public void SharedUpgradesPlusProbesStatsQuietly()
    {
        using var scene = new Scene();
        var stats = new GameObject("Stats Manager").AddComponent<StatsManager>();
        // A dictionary under a key the game does not define has to appear in Modded and nowhere
        // else.
        stats.dictionaryOfDictionaries["playerUpgradeModded"] = new Dictionary<string, int>();

        object result = Mod.Call(Mod.Type("Vippy.SharedUpgradesPlus", "SharedUpgradesPlus.Services.DiscoveryService"), "DiscoveredUpgrades", stats);
        // itemsPurchased comes from the StatsManager's own dictionaries, so Vanilla is filled
        // without any setup here.
        Assert.Contains("itemsPurchased", (List<string>)Mod.Get(result, "Vanilla"));
        Assert.Equal(new[] { "playerUpgradeModded" }, (List<string>)Mod.Get(result, "Modded"));
        Assert.Contains(host.Lines, l => l.Contains("SharedUpgradesPlus: expected missing-field discovery probes are quiet"));
    }

    /// <summary>
    /// A present of Small volume picks its replacement from the small pool of the current level's
    /// valuable presets.
    /// </summary>
    [Fact]
    public void PresentTurnsIntoAValuableOfItsSizeFromTheLevelPools()
    {
        using var scene = new Scene();
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        run.levelCurrent = ScriptableObject.CreateInstance<Level>();
        var preset = ScriptableObject.CreateInstance<LevelValuables>();
        run.levelCurrent.ValuablePresets.Add(preset);
        var clock = new GameObject("Valuable Clock");
        preset.small.Add(new PrefabRef { ResourcePath = "Valuables/Valuable Clock", Prefab = clock });
        var present = new GameObject("Present");
        // The present stays inactive while its components are added, because Unity defers Awake on
        // an inactive object. This way the ValuablePresent sees volumeType already set to Small
        // when it wakes.
        present.SetActive(false);
        present.AddComponent<ValuableObject>().volumeType = ValuableVolume.Type.Small;
        Component wrapped = present.AddComponent(Mod.Type("REPOPresents", "REPOPresents.ValuablePresent"));
        present.SetActive(true);

        // The clock is the only entry in the small pool, so the replacement must be that exact
        // prefab object.
        Assert.Same(clock, Mod.Call(wrapped, "FindReplacement"));
    }

    /// <summary>
    /// An item is spawned through the prefab registered under its resource path, not through its
    /// name.
    /// </summary>
    [Fact]
    public void AllShopItemsSpawnsFromTheItemsPrefabPath()
    {
        using var scene = new Scene();
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        // The pool is keyed by the full resource path. The item's name "Drone" does not match the
        // prefab's name "Item Drone", so a lookup by name would fail.
        run.singleplayerPool["Items/Tools/Item Drone"] = new GameObject("Item Drone");
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "Drone";
        item.prefab = new PrefabRef { ResourcePath = "Items/Tools/Item Drone" };

        object spawned = Mod.Call(Mod.Type("REPO_All_Shop_Items_in_Level", "REPO_All_Shop_Items_in_Level.Plugin"), "SpawnItem", item, Vector3.zero, Quaternion.identity, false);
        // The "(Clone)" suffix is Unity's naming for an instantiated object, so the result is a
        // copy of the pooled prefab.
        Assert.Equal("Item Drone(Clone)", ((GameObject)spawned).name);
    }

    /// <summary>
    /// Resetting the trap releases it through the grabber's view, with the RPC argument list the
    /// game now expects.
    /// </summary>
    [Fact]
    public void StrongholdFireworkReleasesWithTheGrabRevision()
    {
        using var scene = new Scene();
        var grabber = new GameObject("Player Grabber");
        PhotonView view = grabber.AddComponent<PhotonView>();
        view.ViewID = 9200;
        var firework = new GameObject("Firework");
        firework.AddComponent<PhotonView>().ViewID = 9201;
        var body = firework.AddComponent<PhysGrabObject>();
        // The grabber is listed as holding the firework, which gives GrenadeReset someone to
        // release.
        body.playerGrabbing.Add(grabber.AddComponent<PhysGrabber>());
        Component trap = firework.AddComponent(Mod.Type("MinecraftStrongholdLevel", "FireworkTrap"));
        Mod.Set(trap, "physGrabObject", body);

        Mod.Call(trap, "GrenadeReset");
        // Exactly one RPC must be recorded on the grabber's view, and it is checked by method name
        // and arguments.
        var (method, _, parameters) = view.RpcCalls.Single();
        Assert.Equal("ReleaseObjectRPC", method);
        // The 9201 in the arguments is the firework's own view ID.
        Assert.Equal(new object[] { false, 1f, 9201, -1 }, parameters);
    }

    /// <summary>
    /// In a multiplayer session, the heart manager sends nothing through a PhotonView that was
    /// never given a ViewID.
    /// </summary>
    [Fact]
    public void HeartOfGoldSendsNothingThroughAnUnregisteredView()
    {
        // The Multiplayer scope puts the session online, so that this test reaches the network
        // branch.
        using var online = HostFixture.Multiplayer();
        using var scene = new Scene();
        var manager = new GameObject("Golden Heart");
        PhotonView view = manager.AddComponent<PhotonView>();
        Component heart = manager.AddComponent(Mod.Type("SolarAaron.SLRUpgradePack", "SLRUpgradePack.UpgradeManagers.GoldenHeart"));
        Mod.Call(heart, "CreateOnlyMe");
        Assert.Empty(view.RpcCalls);
    }

    /// <summary>
    /// The recharge sound follows the battery level: on at 40 and off at 100. The sound is played
    /// locally, so no RPC is sent.
    /// </summary>
    [Fact]
    public void EnergyPistolPlaysItsChargeSoundWithoutNetworkMessages()
    {
        using var scene = new Scene();
        var pistol = new GameObject("Energy Pistol");
        PhotonView view = pistol.AddComponent<PhotonView>();
        view.ViewID = 9300;
        var battery = pistol.AddComponent<ItemBattery>();
        battery.batteryLife = 40f;
        Component controller = pistol.AddComponent(Mod.Type("AbioticFactorValuables", "AbioticFactorValuables.MiscScripts.PassiveRechargeController"));
        // The controller's private fields are wired by hand, because in this test nothing else
        // sets them.
        Mod.Set(controller, "photonView", view);
        Mod.Set(controller, "itemBattery", battery);

        Mod.Call(controller, "Update");
        Assert.Equal(true, Mod.Get(controller, "chargeSoundPlaying"));
        // At full charge, the next Update has to turn the sound off again.
        battery.batteryLife = 100f;
        Mod.Call(controller, "Update");
        Assert.Equal(false, Mod.Get(controller, "chargeSoundPlaying"));
        Assert.Empty(view.RpcCalls);
    }

    /// <summary>
    /// Even while SillyValuables' handler replaces Unity's log handler, an exception thrown by
    /// unrelated code still reaches the log.
    /// </summary>
    [Fact]
    public void SuppressedLogsStillShowOtherCodesExceptions()
    {
        // SillyValuables' suppressor handles Unity's log since it started.
        Assert.Same(Mod.Type("Sangrento.SillyValuables", "SuprimirLogsUnity+CustomLogHandler"), Debug.unityLogger.logHandler.GetType());
        // The exception is thrown and caught here, so Debug.LogException receives one with a real
        // stack trace.
        try { throw new InvalidOperationException("ptp-unrelated-failure"); }
        catch (Exception e) { Debug.LogException(e); }

        Assert.Contains(host.Lines, l => l.Contains("ptp-unrelated-failure"));
    }
}
