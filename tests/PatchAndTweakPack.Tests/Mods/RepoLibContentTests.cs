/*
 * These tests load mod content through REPOLib and check the network prefabs, bundles, levels and
 * log messages that come out of it. LoadBundle is the shared entry point. It wraps a file path in
 * REPOLib's nested LoadOperation and hands the path and an AssetBundle to LoadBundleContent, the
 * same route a bundle found on disk takes. The asset keys given to AddAsset and the plugin folder
 * in the path decide which mod the content is credited to. The log tags asserted later, such as
 * "[asset:SushiWolf:Dandys_World_Items]", come from those folder names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Mods;

/// <summary>Repairs around content registered through REPOLib's stand-in: network prefabs, bundles, levels and the log.</summary>
[Collection("Host")]
public class RepoLibContentTests(HostFixture host)
{
    /// <summary>
    /// Every REPOLib type is looked up by name in the REPOLib assembly.
    /// </summary>
    private static Type RepoLib(string name) => Mod.Type("REPOLib", name);

    /// <summary>Has REPOLib load <paramref name="bundle"/> (an AssetBundle) as the file at <paramref name="path"/>.</summary>
    private static void LoadBundle(string path, object bundle)
    {
        Type loader = RepoLib("REPOLib.BundleLoader");
        // LoadOperation is created through reflection from the path alone. LoadBundleContent then
        // receives the operation and the bundle that was built in memory.
        Mod.Call(loader, "LoadBundleContent", Activator.CreateInstance(loader.GetNestedType("LoadOperation"), path), bundle);
    }

    /// <summary>
    /// Nikki's investor manager is present among REPOLib's network prefabs and carries its
    /// InvestorManager component. The registration is logged.
    /// </summary>
    [Fact]
    public void NikkisInvestorManagerIsRegisteredWithTheInvestorOff()
    {
        // PrefabRefs is a static member, so Mod.Get is given the type and not an instance.
        var registered = (IReadOnlyDictionary<string, PrefabRef>)Mod.Get(RepoLib("REPOLib.Modules.NetworkPrefabs"), "PrefabRefs");
        Assert.True(registered.TryGetValue("investormanager", out PrefabRef manager));
        Assert.NotNull(manager.Prefab.GetComponent(Mod.Type("NikkiUpgrades", "NikkiUpgrades.UpgradeManager.InvestorManager")));
        Assert.Contains(host.Lines, l => l.Contains("Nikki's Upgrades: registered investormanager"));
    }

    /// <summary>
    /// Level preload resolves a path registered through REPOLib and puts the same prefab object
    /// into the multiplayer pool's cache.
    /// </summary>
    [Fact]
    public void LevelPreloadFindsPrefabsRegisteredWithRepoLib()
    {
        using var scene = new Scene();
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        var room = new GameObject("Modded Room");
        Mod.Call(RepoLib("REPOLib.Modules.NetworkPrefabs"), "RegisterNetworkPrefab", "Level/Modded/Room", room);

        // The second argument is null, because only the cache entry is checked here.
        generator.PrefabsLoad(new[] { "Level/Modded/Room" }, null);
        Assert.Same(room, run.multiplayerPool.ResourceCache["Level/Modded/Room"]);
    }

    /// <summary>
    /// The loading text forgets a TextMeshPro component that was destroyed, instead of using it.
    /// </summary>
    [Fact]
    public void LoadingTextForgetsADestroyedText()
    {
        Type loading = RepoLib("REPOLib.BundleLoaderLoadingText");
        var text = new GameObject("Loading Text").AddComponent<TextMeshProUGUI>();
        Mod.Set(loading, "_text", text);
        UnityEngine.Object.Destroy(text.gameObject);

        // Show runs while _text still points at the destroyed component, and it must clear the
        // field to null.
        Mod.Call(loading, "Show");
        Assert.Null(Mod.Get(loading, "_text"));
    }

    /// <summary>
    /// Registering a second valuable under a name already taken logs a warning that says the first
    /// prefab is kept. No error is logged.
    /// </summary>
    [Fact]
    public void DuplicateValuableNameIsAWarning()
    {
        using var scene = new Scene();
        string message = "Failed to register valuable \"Ptp Vase\". A valuable prefab is already registered with the same name.";
        // A second valuable under a name already registered.
        for (int i = 0; i < 2; i++)
        {
            var vase = new GameObject("Ptp Vase");
            vase.AddComponent<ValuableObject>();
            // The overload that takes a GameObject is selected by its parameter types, because
            // RegisterValuable has more than one overload.
            RepoLib("REPOLib.Modules.Valuables").GetMethod("RegisterValuable", new[] { typeof(GameObject) }).Invoke(null, new object[] { vase });
        }
        Assert.Contains(host.Lines, l => l.Contains("Warning") && l.Contains(message + " Existing prefab retained"));
        // The check looks only for Error lines that name this vase, so errors from other tests do
        // not affect it.
        Assert.DoesNotContain(host.Lines, l => l.Contains("Error") && l.Contains("Ptp Vase"));
    }

    /// <summary>
    /// A Melanie level whose Level has no entrance rooms is kept out of REPOLib's level list, and
    /// the skip is logged under the mod's tag.
    /// </summary>
    [Fact]
    public void MelanieMausoleumWithoutEntranceRoomsIsNotRegistered()
    {
        // The plugin folder and the bundle name mark the content as Melanie's, so that the skip
        // applies to it.
        string path = Path.Combine(Paths.PluginPath, "MelanieMelicious-Melanie_REPO_Levels_MelanieMelicious", "melanierepointeriors.repobundle");
        var bundle = AssetBundle.LoadFromFile(path);
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = "Mel Mausoleum";
        ScriptableObject content = ScriptableObject.CreateInstance(RepoLib("REPOLib.Objects.Sdk.LevelContent"));
        content.name = "MelanieMausoleumLevel";
        Mod.Set(content, "Level", level);
        // The asset path is lowercase, following the bundle's own key style.
        bundle.AddAsset("assets/melanie/melaniemausoleumlevel.asset", content);

        // The level was created with no rooms, which makes it the entrance-less case.
        LoadBundle(path, bundle);
        Assert.DoesNotContain(level, (IReadOnlyList<Level>)Mod.Get(RepoLib("REPOLib.Modules.Levels"), "AllLevels"));
        Assert.Contains(host.Lines, l => l.Contains("[MelanieLevels] Skipped Mel Mausoleum"));
    }

    /// <summary>
    /// The Stanley loading graphic is bound to its bundle and loaded from it. A start-room preload
    /// that is not available locally is reported as 1 requested and 0 available.
    /// </summary>
    [Fact]
    public void StanleyPreviewIsBoundToItsBundleAndRoomPreloadReported()
    {
        using var scene = new Scene();
        string path = Path.Combine(Paths.PluginPath, "John_Epic_Team-The_Stanley_Parable_Ultra_Deluxe_Level", "The_Stanley_Parable_Ultra_Deluxe_Level.repobundle");
        var bundle = AssetBundle.LoadFromFile(path);
        // The lowercase asset key under "assets/repo/game/resources/" with ".png" must match the
        // mixed-case ResourcePath set below. This shows that the lookup ignores case and
        // extension.
        bundle.AddAsset("assets/repo/game/resources/level/tsp/the stanley parable level/zcfhfyj - copy.png", Sprite.Create(null, default, default));
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = "Level - OFFICE";
        level.LoadingGraphic01.ResourcePath = "level/TSP/The Stanley Parable Level/zcfhfyj - Copy";
        ScriptableObject content = ScriptableObject.CreateInstance(RepoLib("REPOLib.Objects.Sdk.LevelContent"));
        content.name = "Level office";
        Mod.Set(content, "Level", level);
        bundle.AddAsset("assets/stanley/level office.asset", content);

        LoadBundle(path, bundle);
        Assert.Same(bundle, level.LoadingGraphic01.Bundle);
        Assert.NotNull(level.LoadingGraphic01.Prefab);

        // A RunManager is created only now, before the preload, because PrefabsLoad needs it while
        // the bundle load did not.
        new GameObject("Run Manager").AddComponent<RunManager>();
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        generator.Level = level;
        // Nothing is registered for this room ID, which gives the count of 0 in the expected line.
        generator.PrefabsLoad(new[] { "Level/Level - OFFICE/Start Room" }, null);
        Assert.Contains(host.Lines, l => l.Contains("[Stanley room preload v1] host/offline: requested 1 room/connector ID(s), locally available 0"));
    }

    /// <summary>
    /// A Dandy's World item prefab is credited to its package. Any observed component that lives
    /// outside the prefab is removed from its PhotonView.
    /// </summary>
    [Fact]
    public void AssetPackageItemIsAttributedAndAudited()
    {
        using var scene = new Scene();
        string path = Path.Combine(Paths.PluginPath, "SushiWolf-Dandys_World_Items", "Dandys_World_Items.repobundle");
        var bundle = AssetBundle.LoadFromFile(path);
        var item = new GameObject("Item Dandy Flower");
        var view = item.AddComponent<PhotonView>();
        var inside = item.AddComponent<PhotonTransformView>();
        // The list holds one transform view on the prefab and one on an unrelated object, so
        // exactly 1 should be removed.
        view.ObservedComponents = new List<Component> { inside, new GameObject("Elsewhere").AddComponent<PhotonTransformView>() };
        ScriptableObject content = ScriptableObject.CreateInstance(RepoLib("REPOLib.Objects.Sdk.ItemContent"));
        Mod.Set(content, "Prefab", item.AddComponent<ItemAttributes>());
        bundle.AddAsset("assets/dandy/item dandy flower.prefab", item);
        bundle.AddAsset("assets/dandy/item dandy flower.asset", content);

        LoadBundle(path, bundle);
        // Only the component that lives on the item itself is kept.
        Assert.Equal(new Component[] { inside }, view.ObservedComponents);
        Assert.Contains(host.Lines, l => l.Contains("[asset:SushiWolf:Dandys_World_Items] Repaired prefab Item Dandy Flower: removed 1 observed component(s)"));
    }
}
