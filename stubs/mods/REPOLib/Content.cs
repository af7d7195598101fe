// Stand-in for the REPOLib library mod (not the real library), its content side: bundles of content assets (items,
// valuables, levels) with the mod asset naming their author, loaded with the loading-screen text showing, the network
// prefab registry, level registration and the logger's warnings. The loading text is tested with a plain reference
// check, which a destroyed text passes.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using TMPro;
using UnityEngine;

namespace REPOLib
{
    public static partial class Logger
    {
        public static void LogWarning(object message, bool extended = false) => Source.LogWarning(message);
    }

    public static class BundleLoader
    {
        /// <summary>A bundle file being loaded.</summary>
        public class LoadOperation
        {
            public LoadOperation(string path) => Path = path;
            public string Path { get; }
        }

        /// <summary>Registers every content asset of a loaded bundle, as content of the bundle's mod asset (if any).</summary>
        public static void LoadBundleContent(LoadOperation operation, AssetBundle bundle)
        {
            BundleLoaderLoadingText.Show();
            Mod mod = bundle.LoadAllAssets<Mod>().FirstOrDefault();
            foreach (Content content in bundle.LoadAllAssets<Content>())
            {
                content.Bundle = bundle;
                content.Initialize(mod);
            }
            BundleLoaderLoadingText.Hide();
        }
    }

    /// <summary>The "loading mod content" line of the loading screen.</summary>
    public static class BundleLoaderLoadingText
    {
        static TMP_Text _text;

        internal static void Show() => _text?.gameObject.SetActive(true);
        internal static void Hide() => _text?.gameObject.SetActive(false);
    }
}

namespace REPOLib.Modules
{
    /// <summary>Prefabs spawned over the network by ID.</summary>
    public static class NetworkPrefabs
    {
        static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, PrefabRef> _prefabRefs = new Dictionary<string, PrefabRef>();

        public static IReadOnlyDictionary<string, GameObject> Prefabs => _prefabs;
        public static IReadOnlyDictionary<string, PrefabRef> PrefabRefs => _prefabRefs;
        public static bool TryGetNetworkPrefab(string prefabId, out GameObject prefab) => _prefabs.TryGetValue(prefabId, out prefab);

        /// <summary>Registers <paramref name="prefab"/> under <paramref name="prefabId"/>; an ID already taken keeps its prefab.</summary>
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (_prefabRefs.TryGetValue(prefabId, out PrefabRef existing)) return existing;
            _prefabs[prefabId] = prefab;
            return _prefabRefs[prefabId] = new PrefabRef { ResourcePath = prefabId, Prefab = prefab };
        }
    }

    public static class Levels
    {
        static readonly List<Level> _levels = new List<Level>();
        public static IReadOnlyList<Level> AllLevels => _levels;

        public static void RegisterLevel(LevelContent levelContent) => _levels.Add(levelContent.Level);
    }
}

namespace REPOLib.Objects.Sdk
{
    /// <summary>The mod a bundle's content comes from.</summary>
    public class Mod : ScriptableObject
    {
        public string Author { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A content asset of a bundle.</summary>
    public abstract class Content : ScriptableObject
    {
        public AssetBundle Bundle { get; set; }
        public abstract void Initialize(Mod mod);
    }

    public class ItemContent : Content
    {
        public ItemAttributes Prefab { get; set; }
        public override void Initialize(Mod mod) => Items.RegisterItem(Prefab);
    }

    public class ValuableContent : Content
    {
        public ValuableObject Prefab { get; set; }
        public override void Initialize(Mod mod) => Valuables.RegisterValuable(Prefab, null);
    }

    public class LevelContent : Content
    {
        public Level Level { get; set; }
        public List<GameObject> StartRooms { get; set; } = new List<GameObject>();
        public override void Initialize(Mod mod) => Levels.RegisterLevel(this);
    }
}
