/*
 * Drives the pack's shop features inside a ShopWorld scene that holds the shop, stats, level and
 * run objects. Each test changes config entries and mod fields with Set, then calls game methods
 * directly or lets frames run through PlayerLoopStandIn.Step. It asserts on stock, spawn targets,
 * shelves, price labels and prices. AdvanceMyShop and MoreUpgrades types are found by reflection
 * through ShopWorld.Mod and their plugin ids. Every world is disposed at the end of its test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using PatchAndTweakPack.Tests.Items;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Shop;

[Collection("Host")]
public class ShopTests(HostFixture host)
{
    /// <summary>
    /// Plugin ids that ShopWorld.Mod uses to find the two mods' assemblies.
    /// </summary>
    private const string AdvanceMyShop = "Dj_Haski.AdvanceMyShop";
    private const string MoreUpgrades = "bulletbot.moreupgrades";

    [Fact]
    public void ShopExpansionCapsStockAndTruckWhilePickedThenPutsThemBack()
    {
        using var world = new ShopWorld();
        world.Set("Shop expansion", "Enabled", true);
        // The gun costs 5000, far above the 10 of currency set below, so it can only be stocked
        // while the price limit is lifted.
        Item gun = world.Item("PTP Test Gun", SemiFunc.itemType.gun, 5000f);
        world.Shop.totalCurrency = 10;

        // Every stand-in mod is installed, MoreShopItems too, so the expansion stands down.
        world.Shop.GetAllItemsFromStatsManager();
        // At most one gun shows that the game's own picking ran, not the expansion.
        Assert.True(world.Shop.potentialItems.Count(item => item == gun) <= 1);
        // 8 is the game's own spawn target, left untouched.
        Assert.Equal(8, world.Shop.itemSpawnTargetAmount);

        // As without it: the Guns cap of 6 and no price limit while stock is picked, then the item and money put back.
        world.Set(ShopWorld.Pack.GetType("ValuablesPatchpack.ShopExpansion", true), "_moreShop", false);
        world.Shop.GetAllItemsFromStatsManager();
        Assert.Equal(6, world.Shop.potentialItems.Count(item => item == gun));
        // After picking, the gun's cap returns to 1 and the currency returns to 10.
        Assert.Equal((1, 10), (gun.maxAmountInShop, world.Shop.totalCurrency));
        // While the expansion is on, all four spawn targets are raised to 400.
        Assert.Equal((400, 400, 400, 400), (world.Shop.itemSpawnTargetAmount, world.Shop.itemUpgradesAmount, world.Shop.itemHealthPacksAmount, world.Shop.itemConsumablesAmount));

        // Switched off again, the next shop gets the game's own targets back, crystals included.
        world.Set("Shop expansion", "Enabled", false);
        world.Shop.GetAllItemsFromStatsManager();
        // The game's targets of 8, 3, 3 and 3 come back once the expansion is switched off.
        Assert.Equal((8, 3, 3, 3), (world.Shop.itemSpawnTargetAmount, world.Shop.itemUpgradesAmount, world.Shop.itemHealthPacksAmount, world.Shop.itemConsumablesAmount));
        // It is switched back on so that the truck check below runs with the expansion active.
        world.Set("Shop expansion", "Enabled", true);

        // The truck takes up to the cap too.
        var truck = world.Make("Item Manager").AddComponent<ItemManager>();
        world.Stats.SetItemPurchase(gun, 3);
        truck.GetPurchasedItems();
        // All three purchased guns are loaded even though gun.maxAmount reads 1 afterwards.
        Assert.Equal((3, 1), (truck.purchasedItems.Count(item => item == gun), gun.maxAmount));
    }

    [Fact]
    public void ShopExpansionStandsDownWhileMoreShopItemsIsInstalled()
    {
        string game = HostFixture.NewGame();
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        // The config file is written before launch, so the host process starts with the expansion
        // enabled.
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "PatchAndTweakPack.cfg"), "[Shop expansion]\nEnabled = true\n");
        // A fresh game run as its own process for one frame must log that the expansion steps
        // aside.
        Assert.Contains("Shop expansion stands down while MoreShopItems is installed", HostProcess.Run(game, "--frames", "1"));
    }

    [Fact]
    public void ShopExpansionPlacesAShelfWithItemSlotsAndPrefersRoomyShopRooms()
    {
        using var world = new ShopWorld();
        world.Set("Shop expansion", "Enabled", true);
        // Equal minimum and maximum values fix the shelf count at exactly one.
        world.Set("Shop expansion", "Minimum extra shelves", 1);
        world.Set("Shop expansion", "Maximum extra shelves", 1);
        world.Set(ShopWorld.Pack.GetType("ValuablesPatchpack.ShopExpansion", true), "_moreShop", false);
        world.Room("Module - Shop - N - Corner Stands (Clone)", 12f);

        world.Shop.ShopInitialize();

        // The shelf is the only child placed under LevelParent.
        Transform shelf = Assert.Single(Children(world.Level.LevelParent.transform));
        Assert.StartsWith("PTP Shop Expansion Shelf", shelf.name);
        // Against a wall first: a one-sided shelf, with its 17 upgrade and health-pack slots.
        Assert.Equal(17, shelf.GetComponentsInChildren<ItemVolume>().Count(volume => volume.name == "PTP Item Volume"));
        Assert.Contains(host.Lines, line => line.Contains("placed 1 shelves (1 one-sided) with 17 slots"));

        // The roomy layout: of the shop's first room pool, only Corner Stands.
        var corner = new PrefabRef { ResourcePath = "Level/Shop/Modules/Module - Shop - N - Corner Stands" };
        // The pool holds two modules, Middle Stands and Corner Stands.
        world.Run.levelShop.ModulesNormal1.AddRange(new[] { new PrefabRef { ResourcePath = "Level/Shop/Modules/Module - Shop - N - Middle Stands" }, corner });
        world.Level.Level = world.Run.levelShop;
        // FilterModulesWIP keeps Corner Stands only.
        Assert.Equal(new[] { corner }, world.Level.FilterModulesWIP(world.Run.levelShop.ModulesNormal1));
    }

    [Fact]
    public void ShopExpansionClientsBuildTheHostsShelves()
    {
        // Sets up an online session that lasts for this test.
        using var online = HostFixture.Multiplayer();
        using var world = new ShopWorld();
        world.Room("Module - Shop - N - Corner Stands (Clone)", 12f);
        world.Level.Generated = true;
        world.Run.levelsCompleted = 3;
        var master = new Player(2);
        PhotonNetwork.CurrentRoom.AddPlayer(master);
        // A second player is made master client, so this process builds shelves as a client from
        // the master's property.
        PhotonNetwork.SetMasterClient(master);
        // One two-sided shelf and one wall shelf (yaw marked +1000), for this shop.
        master.CustomProperties["DorbeRo.patchandtweakpack.shopexpansion.v1"] = new object[] { 1, 3, new[] { 1f, 0f, 2f, 90f, -4f, 0f, 0f, 1180f } };

        // Forty frames give the client time to read the property and build the shelves.
        PlayerLoopStandIn.Step(40);

        // The two-sided shelf has two children and the wall shelf has one, in the order the
        // property lists them.
        Assert.Equal(new[] { 2, 1 }, Children(world.Level.LevelParent.transform).Select(shelf => shelf.childCount));
        Assert.Contains(host.Lines, line => line.Contains("built the host's 2 extra shelves"));
    }

    [Fact]
    public void SwitchedOffShopItemsStayOutOfTheShop()
    {
        using var world = new ShopWorld();
        Item crate = world.Item("PTP Test Toggled Crate", SemiFunc.itemType.tool, 1f);
        Item lamp = world.Item("PTP Test Kept Lamp", SemiFunc.itemType.tool, 1f);
        world.Register(crate);
        world.Register(lamp);
        world.Shop.totalCurrency = 100;
        world.Shop.GetAllItemsFromStatsManager();
        world.Set(crate, "", false);

        world.Shop.GetAllItemsFromStatsManager();
        Assert.DoesNotContain(crate, world.Shop.potentialItems);
        Assert.Contains(lamp, world.Shop.potentialItems);

        var candidates = new List<Item> { crate, lamp };
        // SpawnShopItem removes the switched-off crate from the candidate list, which leaves only
        // the lamp.
        PunManager.instance.SpawnShopItem(world.Make("Volume").AddComponent<ItemVolume>(), candidates);
        Assert.Equal(new[] { lamp }, candidates);

        // An item of SillyValuables' own SDK bundle (mod SillyValuables by Sangrento), wherever the bundle lies, is
        // SillyValuables': its Riff Ripper imports that mod's volume reduction.
        Item riff = world.Item("PTP Test Sdk Riff Ripper", SemiFunc.itemType.gun, 1f);
        var gun = world.Make("Item Gun Riff Ripper").AddComponent<ItemAttributes>();
        gun.item = riff;
        // The bundle's folder is created under the BepInEx plugin path.
        Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "PTP Test Sdk Pack"));
        ItemWorld.LoadBundle("PTP Test Sdk Pack", "sillyvaluables.repobundle", gun.gameObject, ItemWorld.Content("ItemContent", "Riff Content", ("Prefab", gun)),
            ItemWorld.Content("Mod", "Silly Mod", ("Author", "Sangrento"), ("Name", "SillyValuables")));
        world.Shop.GetAllItemsFromStatsManager();
        // The Riff Ripper's entry exists and reads 65.
        Assert.Equal(65, ItemWorld.Entry<int>(riff, "Volume reduction percent").Value);
    }

    [Fact]
    public void ShopPricesAreColoredAgainstTheItemsUsualPrice()
    {
        using var world = new ShopWorld();
        Type advance = ShopWorld.Mod(AdvanceMyShop).GetType("AdvanceMyShop.PluginConfig", true);
        world.Set("Shop price browsing", "Colored Discounts and Markups", true);
        // With AdvanceMyShop off, the shopkeeper's discount applies to the game's own price.
        world.Set(advance, "enabled", false);
        var label = world.Make("Price", typeof(TextMeshProUGUI)).AddComponent<WorldSpaceUIValue>();
        ItemAttributes sale = world.ForSale(world.Item("PTP Test Discounted Crate", SemiFunc.itemType.tool, 100f), Vector3.zero);
        PlayerLoopStandIn.Step(70);

        // The game's price, 100, halved by the shopkeeper: yellow.
        sale.ValueDiscount(0.5f, 1);
        label.Show(sale.physGrabObject, sale.value, true, Vector3.zero);
        // Half of the usual 100 is shown in yellow, with the alpha taken from colorCost.
        AssertColor(1f, .95f, .12f, label.colorCost.a, label.text.color);

        // AdvanceMyShop's own markup, twice its 100: dark red and heaviest.
        world.Set(advance, "enabled", true);
        world.Set(advance, "individualApply", true);
        // individualMultipliers is a static queue, so the 2 queued here prices the next item.
        // Later is given Clear so the shared queue is emptied.
        var multipliers = (Queue<float>)advance.GetField("individualMultipliers").GetValue(null);
        multipliers.Enqueue(2f);
        world.Later(multipliers.Clear);
        ItemAttributes marked = world.ForSale(world.Item("PTP Test Marked Crate", SemiFunc.itemType.tool, 100f), Vector3.zero);
        PlayerLoopStandIn.Step();
        label.Show(marked.physGrabObject, marked.value, true, Vector3.zero);
        Assert.Equal(200, marked.value);
        AssertColor(.68f, .055f, .07f, label.colorCost.a, label.text.color);
        // 900 is the Black weight in TextMeshPro's FontWeight.
        Assert.Equal(900, (int)label.text.fontWeight);
    }

    [Fact]
    public void NearbyShopPricesAreLabelledClosestFirstUpToTheLimit()
    {
        using var world = new ShopWorld();
        world.Set("Shop price browsing", "Enabled", true);
        // At most two nearby labels may be shown.
        world.Set("Shop price browsing", "MaximumLabels", 2);
        world.Set(ShopWorld.Mod(AdvanceMyShop).GetType("AdvanceMyShop.PluginConfig", true), "enabled", false);
        GameObject canvas = world.Make("Canvas");
        var native = new GameObject("Price", typeof(TextMeshProUGUI));
        native.transform.SetParent(canvas.transform, false);
        native.AddComponent<WorldSpaceUIValue>();
        world.Make("Player").AddComponent<PlayerController>().cameraGameObject = world.Make("Camera");
        // Within 2 m (the default radius): 10 at 0.5 m, 20 at 1 m, 30 at 1.5 m; 40 at 3 m is out of range.
        for (int i = 1; i <= 4; i++)
            world.ForSale(world.Item("PTP Test Browsed " + i, SemiFunc.itemType.tool, i * 10f), new Vector3(i == 4 ? 3f : i * 0.5f, 0f, 0f));

        PlayerLoopStandIn.Step(80);

        // Only active label clones under the canvas are counted.
        var shown = Children(canvas.transform).Where(label => label.name == "patchandtweakpack Nearby Price" && label.gameObject.activeSelf);
        // The texts are sorted because label order is not fixed. The 10 and 20 items are shown,
        // and the 30 item, though in range, is left out by the limit of two.
        Assert.Equal(new[] { "-$10K", "-$20K" }, shown.Select(label => label.GetComponent<TextMeshProUGUI>().text).OrderBy(text => text));
    }

    [Fact]
    public void ShopPriceCurvePricesItemsInsteadOfAdvanceMyShop()
    {
        using var world = new ShopWorld();
        world.Set("Shop price curve", "Enabled", true);
        // With nothing rolled, the price is 100 × 2 = 200, and AdvanceMyShop's 3 is ignored.
        world.Set("Shop price curve", "Items rolled percent", 0);
        world.Set("Shop price curve", "Base price multiplier", 2f);
        world.Set(ShopWorld.Mod(AdvanceMyShop).GetType("AdvanceMyShop.PluginConfig", true), "priceMultiplier", 3f);
        ItemAttributes plain = world.ForSale(world.Item("PTP Test Curve Crate", SemiFunc.itemType.tool, 100f), Vector3.zero);
        PlayerLoopStandIn.Step();
        Assert.Equal(200, plain.value);

        // Rolled: from free to double, and the same price when priced again.
        world.Set("Shop price curve", "Items rolled percent", 100);
        ItemAttributes rolled = world.ForSale(world.Item("PTP Test Rolled Crate", SemiFunc.itemType.tool, 100f), Vector3.zero);
        PlayerLoopStandIn.Step();
        int price = rolled.value;
        // The upper bound of 400 is double the 200 base.
        Assert.InRange(price, 0, 400);
        rolled.GetValue();
        // Pricing the same item again keeps the rolled price.
        Assert.Equal(price, rolled.value);
    }

    [Fact]
    public void UpgradeStandsLeaveOutDisabledMoreUpgradesAndUseTheirPrices()
    {
        using var world = new ShopWorld();
        Item off = world.Item("PTP Test Upgrade Off", SemiFunc.itemType.item_upgrade, 1f);
        Item plain = world.Item("PTP Test Upgrade Plain", SemiFunc.itemType.item_upgrade, 50f);
        Item own = world.Item("PTP Test Upgrade Own Price", SemiFunc.itemType.item_upgrade, 100f);
        world.MoreUpgrades(off, own);

        // The cheapest within 60: not the disabled one at 1, but the one its own multiplier (0.1) brings to 10.
        var stand = world.Make("Upgrade Stand").AddComponent<UpgradeStand>();
        // Traced: off (1) is excluded, plain costs 50 and own costs 100 × 0.1 = 10, so own is the
        // cheapest within 60.
        Assert.Same(own, stand.GetWeightedUpgradeExcluding(new[] { off, plain, own }, SemiFunc.itemType.item_upgrade, null, 60f));
    }

    [Fact]
    public void ShopStockLeavesOutDisabledMoreUpgradesAndUsesTheirPrices()
    {
        using var world = new ShopWorld();
        Item off = world.Item("PTP Test Stocked Upgrade Off", SemiFunc.itemType.item_upgrade, 1f);
        Item own = world.Item("PTP Test Stocked Upgrade Own Price", SemiFunc.itemType.item_upgrade, 100f);
        world.MoreUpgrades(off, own);
        // At the shop's multiplier (10) the team could not afford it; at its own (0.1) it costs 10.
        world.Shop.itemValueMultiplier = 10f;
        world.Shop.totalCurrency = 50;

        world.Shop.GetAllItemsFromStatsManager();

        Assert.DoesNotContain(off, world.Shop.potentialItemUpgrades);
        Assert.Contains(own, world.Shop.potentialItemUpgrades);
    }

    [Fact]
    public void ADuplicateMoreUpgradesManagerRetiresTheEarlierOne()
    {
        using var world = new ShopWorld();
        Type manager = ShopWorld.Mod(MoreUpgrades).GetType("MoreUpgrades.Classes.MoreUpgradesManager", true);
        GameObject first = world.Make("MoreUpgrades Manager", typeof(PhotonView));
        first.AddComponent(manager);
        PhotonView view = first.GetComponent<PhotonView>();
        // The current log length is recorded, so only lines logged afterwards are searched.
        int seen = host.Lines.Length;

        GameObject second = world.Make("MoreUpgrades Manager", typeof(PhotonView));
        second.AddComponent(manager);

        // The earlier manager's view loses its ID, and its object is destroyed.
        Assert.Equal(0, view.ViewID);
        // Unity's overloaded == reports a destroyed object as null.
        Assert.True(first == null);
        // The fixed ID now resolves to the second manager's view.
        Assert.Same(second.GetComponent<PhotonView>(), PhotonView.Find(876842));
        Assert.DoesNotContain(host.Lines.Skip(seen), line => line.Contains("PhotonView ID duplicate"));
    }

    [Fact]
    public void BasePriceMultipliersScaleTheGamesPrice()
    {
        using var world = new ShopWorld();
        Type advance = ShopWorld.Mod(AdvanceMyShop).GetType("AdvanceMyShop.PluginConfig", true);
        world.Set(advance, "enabled", false);
        Item crate = world.Item("PTP Test Base Priced Crate", SemiFunc.itemType.tool, 40f);
        world.Register(crate);
        world.Shop.GetAllItemsFromStatsManager();
        // The crate's own multiplier gives 40 × 2.5 = 100.
        world.Set(crate, " - Base price multiplier", 2.5f);
        ItemAttributes sale = world.ForSale(crate, Vector3.zero);
        PlayerLoopStandIn.Step();
        Assert.Equal(100, sale.value);

        // AdvanceMyShop pricing the item: scaled once as well, and its price baseline is the scaled one.
        world.Set(advance, "enabled", true);
        sale.GetValue();
        var baseline = new object[] { sale, 0 };
        // TryGet is private and static; its out value lands in baseline[1].
        Assert.True((bool)ShopWorld.Pack.GetType("ValuablesPatchpack.ShopPriceBaselines", true).GetMethod("TryGet", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, baseline));
        // AdvanceMyShop leaves the price at 100 rather than scaling it again to 250, and it
        // records 100 as the baseline.
        Assert.Equal((100, 100), (sale.value, (int)baseline[1]));
        // The Shop price curve standing AdvanceMyShop down: the game's price is scaled, still once.
        world.Set("Shop price curve", "Enabled", true);
        world.Set("Shop price curve", "Items rolled percent", 0);
        sale.GetValue();
        Assert.Equal(100, sale.value);
        world.Set("Shop price curve", "Enabled", false);

        // With all items at 10%: 10; at a tenth of that the game's lowest price, 1, still holds.
        world.Set(advance, "enabled", false);
        world.Set("Shop price scale", "All items percent", 10);
        sale.GetValue();
        // All items at 10 percent: 100 × 10% = 10.
        Assert.Equal(10, sale.value);
        world.Set(crate, " - Base price multiplier", 0.1f);
        sale.GetValue();
        // Traced: 40 × 0.1 = 4, and 4 × 10% = 0.4, which is held at the minimum of 1.
        Assert.Equal(1, sale.value);
    }

    /// <summary>
    /// Yields direct children only, in index order.
    /// </summary>
    private static IEnumerable<Transform> Children(Transform parent) => Enumerable.Range(0, parent.childCount).Select(parent.GetChild);

    /// <summary>
    /// The three colour channels are compared after rounding to three decimals. Alpha is compared
    /// exactly.
    /// </summary>
    private static void AssertColor(float red, float green, float blue, float alpha, Color color) =>
        Assert.Equal((red, green, blue, alpha), (MathF.Round(color.r, 3), MathF.Round(color.g, 3), MathF.Round(color.b, 3), color.a));
}
