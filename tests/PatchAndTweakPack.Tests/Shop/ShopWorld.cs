using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Shop;

/// <summary>
/// A shop level built in the game stand-in for one test (run, stats, shop and network managers, items for sale), and
/// the plug-in's settings. Everything it made is destroyed, and every setting it changed put back, on Dispose.
/// </summary>
internal sealed class ShopWorld : IDisposable
{
    private readonly List<GameObject> _made = new();
    private readonly List<Action> _undo = new();

    public ShopWorld()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) PhotonNetwork.CreateRoom("offline room");
        Run = Make("Run Manager").AddComponent<RunManager>();
        Run.levelShop = ScriptableObject.CreateInstance<Level>();
        Run.levelCurrent = Run.levelShop;
        Stats = Make("Stats Manager").AddComponent<StatsManager>();
        Make("Pun Manager", typeof(PhotonView)).AddComponent<PunManager>();
        Shop = Make("Shop Manager").AddComponent<ShopManager>();
        Level = Make("Level Generator").AddComponent<LevelGenerator>();
        Level.LevelParent = Make("Level");
    }

    public RunManager Run { get; }
    public StatsManager Stats { get; }
    public ShopManager Shop { get; }
    public LevelGenerator Level { get; }

    public static Assembly Pack => Chainloader.PluginInfos["local.SillyValuablesFix.ItemNetworking"].Instance.GetType().Assembly;
    public static Assembly Mod(string guid) => Chainloader.PluginInfos[guid].Instance.GetType().Assembly;
    private static ConfigFile Settings => (ConfigFile)Pack.GetType("ValuablesPatchpack.ModuleSettings", true).GetProperty("File", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>Sets one of the plug-in's settings for this test.</summary>
    public void Set<T>(string section, string key, T value)
    {
        ConfigEntry<T> entry = Settings.Bind(section, key, value);
        T before = entry.Value;
        entry.Value = value;
        _undo.Add(() => entry.Value = before);
    }

    /// <summary>Sets the plug-in's own setting <paramref name="suffix"/> of a catalogued item (its availability for "").</summary>
    public void Set<T>(Item item, string suffix, T value)
    {
        string key = (string)Pack.GetType("ValuablesPatchpack.ShopItemPolicy", true).GetMethod("Key", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { item.name }) + suffix;
        ConfigDefinition setting = Assert.Single(Settings.Keys, definition => definition.Key == key);
        Set(setting.Section, key, value);
    }

    /// <summary>Runs <paramref name="undo"/> when the test ends.</summary>
    public void Later(Action undo) => _undo.Add(undo);

    /// <summary>Sets a static field (of the plug-in or a stand-in mod) for this test.</summary>
    public void Set(Type type, string field, object value)
    {
        FieldInfo info = type.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        object before = info.GetValue(null);
        info.SetValue(null, value);
        _undo.Add(() => info.SetValue(null, before));
    }

    public GameObject Make(string name, params Type[] components)
    {
        var made = new GameObject(name, components);
        _made.Add(made);
        return made;
    }

    /// <summary>An item definition at a fixed price, known to the stats manager.</summary>
    public Item Item(string name, SemiFunc.itemType type, float price, int inShop = 1)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.itemType = type;
        item.value.valueMin = item.value.valueMax = price;
        item.maxAmountInShop = inShop;
        Stats.itemDictionary[name] = item;
        return item;
    }

    /// <summary>Registers the item as a mod would, through REPOLib, with an inactive prefab of its own.</summary>
    public void Register(Item item)
    {
        GameObject prefab = Make(item.name + " Prefab");
        prefab.SetActive(false);
        var attributes = prefab.AddComponent<ItemAttributes>();
        attributes.item = item;
        item.prefab = new PrefabRef { ResourcePath = "Items/" + item.name, Prefab = prefab };
        Type items = Mod("REPOLib").GetType("REPOLib.Modules.Items", true);
        items.GetMethod("RegisterItem").Invoke(null, new object[] { attributes });
        items.GetMethod("RegisterItems").Invoke(null, null);
    }

    /// <summary>A shop item standing at <paramref name="at"/>; its price is set when it starts (next frame).</summary>
    public ItemAttributes ForSale(Item item, Vector3 at)
    {
        GameObject body = Make(item.name, typeof(PhotonView), typeof(PhysGrabObject));
        body.transform.position = at;
        var attributes = body.AddComponent<ItemAttributes>();
        attributes.item = item;
        return attributes;
    }

    /// <summary>MoreUpgrades' own settings: <paramref name="off"/> switched off, <paramref name="own"/> at a tenth of its price.</summary>
    public void MoreUpgrades(Item off, Item own)
    {
        Type api = Mod("bulletbot.moreupgrades").GetType("MoreUpgrades.Classes.MoreUpgradesAPI", true);
        var disabled = (HashSet<string>)api.GetField("DisabledUpgrades").GetValue(null);
        var prices = (Dictionary<string, float>)api.GetField("PriceMultipliers").GetValue(null);
        disabled.Add(off.name);
        prices[own.name] = 0.1f;
        Later(() => { disabled.Remove(off.name); prices.Remove(own.name); });
    }

    /// <summary>
    /// A shop room as the level generator leaves it: a floor and four walls, a room volume over them, and the shop's
    /// own shelf (ITEM STANDS/valuable shelf) against one wall.
    /// </summary>
    public Module Room(string name, float size)
    {
        GameObject room = Make(name);
        var module = room.AddComponent<Module>();
        Box(Child(room, "Floor", new Vector3(0f, -0.1f, 0f)), new Vector3(size, 0.2f, size));
        for (int side = -1; side <= 1; side += 2)
        {
            Box(Child(room, "Wall", new Vector3(0f, 1.75f, side * (size + 0.2f) / 2f)), new Vector3(size, 3.5f, 0.2f));
            Box(Child(room, "Wall", new Vector3(side * (size + 0.2f) / 2f, 1.75f, 0f)), new Vector3(0.2f, 3.5f, size));
        }
        GameObject volume = Child(room, "Room Volume", new Vector3(0f, 1.75f, 0f));
        volume.AddComponent<RoomVolume>();
        Box(volume, new Vector3(size, 3.5f, size)).isTrigger = true;
        GameObject stands = Child(room, "ITEM STANDS", Vector3.zero);
        Box(Child(stands, "valuable shelf", new Vector3(0f, 0f, 0.6f - size / 2f)), new Vector3(3.6f, 2f, 0.8f)).center = Vector3.up;
        return module;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = at;
        return child;
    }

    private static BoxCollider Box(GameObject owner, Vector3 size)
    {
        var box = owner.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    public void Dispose()
    {
        for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        foreach (GameObject made in _made) UnityEngine.Object.Destroy(made);
        if (!PhotonNetwork.IsMasterClient) PhotonNetwork.CreateRoom("offline room");
    }
}
