using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Items;

/// <summary>
/// Items, guns, players and levels made in the game stand-in for one test, and the plug-in's settings. On Dispose every
/// object made since it started is destroyed, every setting and mod field it changed put back and remote players removed.
/// </summary>
internal sealed class ItemWorld : IDisposable
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private readonly HashSet<GameObject> _before = new(UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None));
    private readonly List<Action> _undo = new();

    public static Type Pack(string name) => Mod("local.SillyValuablesFix.ItemNetworking", name);
    public static Type Mod(string guid, string name) => Chainloader.PluginInfos[guid].Instance.GetType().Assembly.GetType(name, true);
    public static object Call(Type type, string method, params object[] args) => type.GetMethod(method, Any).Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);
    private static ConfigFile Settings => (ConfigFile)Pack("ValuablesPatchpack.ModuleSettings").GetProperty("File", Any).GetValue(null);

    /// <summary>Sets one of the plug-in's settings for this test.</summary>
    public void Set<T>(string section, string key, T value) => Set((ConfigEntry<T>)Settings[new ConfigDefinition(section, key)], value);

    /// <summary>Sets the plug-in's per-item setting "&lt;item&gt; - <paramref name="suffix"/>" for this test.</summary>
    public void Set<T>(Item item, string suffix, T value) => Set(Entry<T>(item, suffix), value);

    public static ConfigEntry<T> Entry<T>(Item item, string suffix)
    {
        string key = (string)Call(Pack("ValuablesPatchpack.ShopItemPolicy"), "Key", item.name) + " - " + suffix;
        return (ConfigEntry<T>)Settings[Assert.Single(Settings.Keys, definition => definition.Key == key)];
    }

    private void Set<T>(ConfigEntry<T> entry, T value)
    {
        T before = entry.Value;
        entry.Value = value;
        _undo.Add(() => entry.Value = before);
    }

    /// <summary>Sets a static field of a mod's type for this test.</summary>
    public void Set(Type type, string field, object value)
    {
        FieldInfo info = type.GetField(field, Any);
        object before = info.GetValue(null);
        info.SetValue(null, value);
        _undo.Add(() => info.SetValue(null, before));
    }

    public static void Step(int frames = 1, float seconds = 1f / 60f) => PlayerLoopStandIn.Step(frames, seconds);

    public static GameObject Make(string name, Vector3 at, params Type[] components)
    {
        var made = new GameObject(name, components);
        made.transform.position = at;
        return made;
    }

    public static T Child<T>(GameObject parent, string name, Vector3 at) where T : Component => Child(parent, name, at).gameObject.AddComponent<T>();

    public static Transform Child(GameObject parent, string name, Vector3 at)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = at;
        return child.transform;
    }

    /// <summary>A prefab: an object kept as an asset, outside the level.</summary>
    public static GameObject Asset(string name)
    {
        var asset = new GameObject(name);
        Resources.Add("Tests/" + name, asset);
        return asset;
    }

    public static Item Item(string name, SemiFunc.itemType type = SemiFunc.itemType.gun)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.itemType = type;
        return item;
    }

    /// <summary>A prefab of <paramref name="item"/>, built by <paramref name="build"/> on a root holding its ItemAttributes.</summary>
    public static ItemAttributes Prefab(Item item, Action<GameObject> build, params Type[] components)
    {
        var root = new GameObject(item.name);
        var attributes = root.AddComponent<ItemAttributes>();
        attributes.item = item;
        foreach (Type component in components) root.AddComponent(component);
        build?.Invoke(root);
        item.prefab = new PrefabRef { ResourcePath = "Items/" + item.name, Prefab = root };
        Resources.Add(item.prefab.ResourcePath, root);
        return attributes;
    }

    /// <summary>A gun prefab: body, battery, muzzle a little ahead of its middle and a bullet prefab.</summary>
    public static ItemAttributes Gun(Item item, Action<GameObject> build = null) => Prefab(item, root =>
    {
        var gun = root.GetComponent<ItemGun>();
        gun.gunMuzzle = Child(root, "Muzzle", new Vector3(0f, 0f, 0.1f));
        gun.bulletPrefab = Asset(item.name + " Bullet");
        build?.Invoke(root);
    }, typeof(PhysGrabObject), typeof(ItemBattery), typeof(ItemGun));

    /// <summary>The Id under which the host shares the item's settings.</summary>
    public static string Id(Item item) => (string)Call(Pack("ValuablesPatchpack.ShopItemPolicy"), "Id", item.name);

    /// <summary>Registers the item as a code mod does, through REPOLib.</summary>
    public static void Register(ItemAttributes prefab)
    {
        Type items = Mod("REPOLib", "REPOLib.Modules.Items");
        items.GetMethod("RegisterItem").Invoke(null, new object[] { prefab });
        items.GetMethod("RegisterItems").Invoke(null, null);
    }

    /// <summary>REPOLib loads the bundle file <paramref name="file"/> of plug-in folder <paramref name="folder"/> holding <paramref name="assets"/>.</summary>
    public static void LoadBundle(string folder, string file, params UnityEngine.Object[] assets)
    {
        string path = Path.Combine(Paths.PluginPath, folder, file);
        if (!File.Exists(path)) File.WriteAllBytes(path, Array.Empty<byte>());
        var bundle = AssetBundle.LoadFromFile(path);
        foreach (var asset in assets) bundle.AddAsset("assets/" + folder + "/" + asset.name + ".asset", asset);
        Type loader = Mod("REPOLib", "REPOLib.BundleLoader");
        loader.GetMethod("LoadBundleContent").Invoke(null, new[] { Activator.CreateInstance(loader.GetNestedType("LoadOperation"), path), bundle });
    }

    /// <summary>An SDK content asset of REPOLib (ItemContent, EnemyContent) named <paramref name="name"/>.</summary>
    public static ScriptableObject Content(string type, string name, params (string Property, object Value)[] values)
    {
        var content = ScriptableObject.CreateInstance(Mod("REPOLib", "REPOLib.Objects.Sdk." + type));
        content.name = name;
        foreach (var (property, value) in values) content.GetType().GetProperty(property).SetValue(content, value);
        return content;
    }

    /// <summary>REPOLib loads a bundle of plug-in folder <paramref name="folder"/> holding the prefab as an item.</summary>
    public static void LoadItem(string folder, string file, ItemAttributes prefab)
        => LoadBundle(folder, file, prefab.gameObject, Content("ItemContent", prefab.name + " Content", ("Prefab", prefab)));

    /// <summary>A copy of the prefab in the level, started on the next frame.</summary>
    public static T Spawn<T>(T prefab, Vector3 at) where T : Component => UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);

    /// <summary>A player avatar with its health, view and grabber; the local one's grabber becomes PhysGrabber.instance when it starts.</summary>
    public static PlayerAvatar Player(string name, Vector3 at, bool local = true, int actor = 1)
    {
        GameObject body = Make(name, at, typeof(PhotonView), typeof(PlayerHealth));
        body.GetComponent<PhotonView>().OwnerActorNr = actor;
        Child<PhysGrabber>(body, "Grabber", Vector3.zero).isLocal = local;
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.playerName = name;
        return avatar;
    }

    /// <summary>A remote player in the room, removed again when the test ends.</summary>
    public Player Remote(int actor)
    {
        var player = new Player(actor);
        PhotonNetwork.CurrentRoom.AddPlayer(player);
        _undo.Add(() => PhotonNetwork.CurrentRoom.RemovePlayer(player));
        return player;
    }

    /// <summary>A run on a level: game, run, stats and network managers, the player list and the level generator (not yet generated).</summary>
    public static LevelGenerator Level(int completed = 0)
    {
        Make("Game Manager", Vector3.zero, typeof(GameManager));
        Make("Game Director", Vector3.zero, typeof(GameDirector));
        var run = Make("Run Manager", Vector3.zero).AddComponent<RunManager>();
        run.levelCurrent = ScriptableObject.CreateInstance<Level>();
        run.levels.Add(run.levelCurrent);
        run.levelsCompleted = completed;
        Make("Stats Manager", Vector3.zero, typeof(StatsManager));
        Make("Pun Manager", Vector3.zero, typeof(PhotonView), typeof(PunManager)).GetComponent<PhotonView>().ViewID = 8001;
        Make("Player Controller", Vector3.zero, typeof(PlayerController));
        var level = Make("Level Generator", Vector3.zero).AddComponent<LevelGenerator>();
        level.LevelParent = Make("Level", Vector3.zero);
        return level;
    }

    public void Dispose()
    {
        for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        foreach (GameObject go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (!_before.Contains(go) && go != null && go.transform.parent == null) UnityEngine.Object.Destroy(go);
    }
}
