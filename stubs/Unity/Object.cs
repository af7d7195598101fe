// Stand-in for Unity's Object (not the real engine): names, destruction with Unity's `== null` after Destroy,
// Instantiate of GameObject hierarchies, and object search over the live objects of the stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int _nextId;
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        readonly int _id = ++_nextId;
        internal bool destroyed;
        internal bool dontDestroyOnLoad;
        /// <summary>Held by an asset bundle rather than the scene (see AssetBundle.AddAsset).</summary>
        internal bool asset;
        internal float destroyAt = -1f;
        string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// A delay of zero or less destroys the object at once, unlike Unity, which completes
        /// destruction only after the current update loop. A positive delay only records destroyAt.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) obj.destroyAt = Time.time + t;
            else DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored and assets are destroyed either way, whereas Unity
        /// refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
            else if (Alive(target)) target.dontDestroyOnLoad = true;
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform t) Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.", t);
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.MarkDestroyed();
        }

        /// <summary>Moves an object out of the scene into the assets; a GameObject's whole hierarchy becomes a prefab.</summary>
        internal static void MarkAsset(Object asset)
        {
            var go = asset as GameObject ?? (asset as Component)?.gameObject;
            if (go == null) { asset.asset = true; return; }
            go = go.transform.root.gameObject;
            go.asset = true;
            go.RefreshTree();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        // ---- search ----
        internal static IEnumerable<T> Query<T>(Type type, bool includeInactive, bool includeAssets = false)
        {
            foreach (var o in Live.ToArray())
            {
                if (o.destroyed || !type.IsInstanceOfType(o) || !(o is T t)) continue;
                if (!includeAssets && (o is Component a ? a.gameObject != null && a.gameObject.inAsset : o is GameObject ag ? ag.inAsset : o.asset)) continue;
                if (!includeInactive && o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (!includeInactive && o is GameObject g && !g.activeInHierarchy) continue;
                yield return t;
            }
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Query<T>(typeof(T), false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Query<T>(typeof(T), includeInactive).ToArray();
        public static Object[] FindObjectsOfType(Type type) => Query<Object>(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Query<Object>(type, includeInactive).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Query<T>(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Query<T>(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Query<Object>(type, false).FirstOrDefault();
        /// <summary>
        /// sortMode is ignored, and results always come in creation order, which here is also
        /// ascending instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Query<T>(typeof(T), false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Query<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Query<Object>(type, false).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Query<Object>(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Query<T>(typeof(T), false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Query<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirstObjectByType<T>(findObjectsInactive);

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, false, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = GameObject.CloneTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);
            root.name = source.name + "(Clone)";
            var t = root.transform;
            if (pose.HasValue)
            {
                t.SetParent(parent, false, false);
                t.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            }
            else
            {
                if (worldPositionStays) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
                t.SetParent(parent, worldPositionStays, false);
            }
            root.RefreshTree();
            return map[original];
        }

        /// <summary>Shallow copy of the fields, with references to objects of the copied hierarchy mapped to their copies.</summary>
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                if (type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour) || type == typeof(Transform)) continue;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
            }
            if (from is Behaviour b) ((Behaviour)to).enabledSelf = b.enabledSelf;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (map == null) return value;
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : value;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }

    /// <summary>The Resources folders: assets held in memory under their paths (without extension), put in by stand-in code with Add.</summary>
    public static class Resources
    {
        static readonly List<(string Path, Object Asset)> Assets = new List<(string, Object)>();

        /// <summary>Stand-in only: makes an asset loadable under a path such as "Items/Item Gun"; a GameObject becomes a prefab.</summary>
        public static void Add(string path, Object asset)
        {
            Assets.Add((path.Trim('/').ToLowerInvariant(), asset));
            Object.MarkAsset(asset);
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Query<T>(typeof(T), true, true).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Query<Object>(type, true, true).ToArray();
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            path = path.Trim('/').ToLowerInvariant();
            return Assets.Where(a => a.Path == path).Select(a => a.Asset).FirstOrDefault(a => a != null && systemTypeInstance.IsInstanceOfType(a));
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = path.Trim('/').ToLowerInvariant();
            return Assets.Where(a => path.Length == 0 || a.Path == path || a.Path.StartsWith(path + "/")).Select(a => a.Asset).OfType<T>().Where(a => a != null).ToArray();
        }
    }

    public class MissingComponentException : Exception
    {
        public MissingComponentException(string message) : base(message) { }
    }
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
    public class UnassignedReferenceException : Exception
    {
        public UnassignedReferenceException(string message) : base(message) { }
    }
}
