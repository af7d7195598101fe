// Stand-in for Unity's AssetBundle (not the real engine): a named set of assets held in memory. LoadFromFile reads
// no content; stand-in code puts assets in with AddAsset;
// a GameObject put in becomes a prefab: inactive in hierarchy and outside the scene's object searches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        readonly List<(string Path, Object Asset)> _assets = new List<(string, Object)>();

        AssetBundle(string name) { this.name = name; Loaded.Add(this); }

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle(Path.GetFileName(path)) : null;
        public static AssetBundle[] GetAllLoadedAssetBundles() => Loaded.Where(b => b != null).ToArray();

        /// <summary>Stand-in only: adds an asset under a path such as "assets/x/investor manager.prefab".</summary>
        public void AddAsset(string path, Object asset)
        {
            _assets.Add((path.ToLowerInvariant(), asset));
            MarkAsset(asset);
        }

        public string[] GetAllAssetNames() => _assets.Select(a => a.Path).ToArray();
        public bool Contains(string name) => Find(name, typeof(Object)) != null;
        /// <summary>Matches the full path or the file name without extension, ignoring case, as Unity does.</summary>
        Object Find(string name, Type type)
        {
            name = name.ToLowerInvariant();
            return _assets.Where(a => a.Path == name || Path.GetFileNameWithoutExtension(a.Path) == name)
                .Select(a => a.Asset).FirstOrDefault(a => a != null && type.IsInstanceOfType(a));
        }
        public Object LoadAsset(string name) => Find(name, typeof(Object));
        public Object LoadAsset(string name, Type type) => Find(name, type);
        public T LoadAsset<T>(string name) where T : Object => (T)Find(name, typeof(T));
        public T[] LoadAllAssets<T>() where T : Object => _assets.Select(a => a.Asset).OfType<T>().ToArray();
        public Object[] LoadAllAssets() => _assets.Select(a => a.Asset).ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in _assets) DestroyImmediate(a.Asset);
            Loaded.Remove(this);
            DestroyImmediate(this);
        }
    }
}
