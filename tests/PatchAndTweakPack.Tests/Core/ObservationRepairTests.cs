/*
 * Covers two repairs. First, a PhotonView on an item named Item Baguette(Clone) loses its
 * observation of the ItemMelee on its own object, while an ItemMelee observed on another object
 * stays, and Item Plain Bat(Clone) keeps both. Second, a host run with --destroy ends with no
 * Harmony patches from one owner, while a run without it keeps them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Core;

[Collection("Host")]
public class ObservationRepairTests(HostFixture host)
{
    private static PhotonView View(string name, out ItemMelee own, out ItemMelee foreign)
    {
        var item = new GameObject(name);
        own = item.AddComponent<ItemMelee>();
        var view = item.AddComponent<PhotonView>();
        foreign = new GameObject("Other " + name).AddComponent<ItemMelee>();
        view.ObservedComponents = new List<Component> { own, foreign };
        // The game fills ObservedComponents from the prefab before the view's Awake runs.
        typeof(PhotonView).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, null);
        return view;
    }

    [Fact]
    public void ModulePrefabLosesItsOwnMeleeObservationOnly()
    {
        var view = View("Item Baguette(Clone)", out _, out var foreign);
        Assert.Equal(new Component[] { foreign }, view.ObservedComponents);
        Assert.Contains(host.Lines, l => l.Contains("Removed 1 obsolete ItemMelee observation(s) from Item Baguette(Clone)"));

        var plain = View("Item Plain Bat(Clone)", out var own, out _);
        Assert.Contains(own, plain.ObservedComponents);
        Assert.Equal(2, plain.ObservedComponents.Count);
    }

    [Fact]
    public void DestroyUnpatchesUnlessQuitCameFirst()
    {
        const string Owner = "local.SillyValuablesFix.ItemNetworking";
        // Each run uses a fresh game folder, and Single picks out its one "Harmony patch owners
        // left:" line.
        string Left(params string[] args) => HostProcess.Run(HostFixture.NewGame(), args).Split('\n').Single(l => l.StartsWith("Harmony patch owners left:"));
        Assert.DoesNotContain(Owner, Left("--frames", "1", "--destroy"));
        Assert.Contains(Owner, Left("--frames", "1"));
    }
}
