// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour (not the real engine): components are
// plain objects; Awake/OnEnable/OnDisable/OnDestroy are sent at once as Unity would, other messages by PlayerLoopStandIn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform _transform;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = (Transform)Create(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (_transform.parent == null ? !asset : _transform.parent.gameObject.activeInHierarchy);
        /// <summary>Part of an asset (a prefab in a bundle), not of the scene.</summary>
        internal bool inAsset => _transform.root.gameObject.asset;
        public bool isStatic { get; set; }
        /// <summary>
        /// Any value is accepted here; Unity reports an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// This is a plain string comparison, so a tag that is not defined just gives false; Unity
        /// reports an error for a tag missing from the tag manager.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            // A destroyed object is ignored quietly here; Unity throws a
            // MissingReferenceException.
            if (_activeSelf == value || destroyed) return;
            _activeSelf = value;
            RefreshTree();
        }

        /// <summary>Brings every component below this object in line with its active/enabled state (Awake, OnEnable, OnDisable).</summary>
        internal void RefreshTree()
        {
            foreach (var c in components.ToArray()) c.Refresh();
            foreach (var child in _transform.children.ToArray()) child.gameObject.RefreshTree();
        }

        Component Create(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException($"AddComponent: {type} is not a component type.");
            var previous = Component.Pending;
            Component.Pending = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                components.Add(c);
                return c;
            }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Component.Pending = previous; }
        }

        /// <summary>Adds without messages (used while copying a hierarchy).</summary>
        internal Component AddSilently(Type type)
        {
            if (type == typeof(Transform)) return _transform;
            if (type == typeof(RectTransform) && !(_transform is RectTransform)) ReplaceTransform();
            if (type == typeof(RectTransform)) return _transform;
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var required in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (required != null && GetComponent(required) == null) AddSilently(required);
            return Create(type);
        }

        void ReplaceTransform()
        {
            var old = _transform;
            components.Remove(old);
            var rect = (RectTransform)Create(typeof(RectTransform));
            components.Remove(rect);
            components.Insert(0, rect);
            rect.TakePlaceOf(old);
            _transform = rect;
            old.MarkDestroyed();
        }

        public Component AddComponent(Type componentType)
        {
            // Gives null for a destroyed object, where Unity throws a MissingReferenceException.
            if (destroyed) return null;
            var c = AddSilently(componentType);
            foreach (var added in components.ToArray()) if (!added.awoken) added.Refresh();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal void RemoveComponent(Component c)
        {
            c.Shutdown();
            components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyHierarchy()
        {
            foreach (var child in _transform.children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (var c in components.ToArray()) if (c.live) c.SendDisable();
            foreach (var c in components.ToArray()) if (!(c is Transform)) { c.Shutdown(); c.MarkDestroyed(); }
            _transform.Detach();
            _transform.MarkDestroyed();
            components.Clear();
            MarkDestroyed();
        }

        /// <summary>Copies this hierarchy without messages; map holds every copied GameObject and component.</summary>
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { _activeSelf = source._activeSelf, layer = source.layer, tag = source.tag, isStatic = source.isStatic, hideFlags = source.hideFlags };
            map[source] = copy;
            foreach (var c in source.components) map[c] = copy.AddSilently(c.GetType());
            copy._transform.CopyPose(source._transform);
            foreach (var child in source._transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(copy._transform, false, false);
            return copy;
        }

        // ---- component search ----
        static bool Is(Component c, Type type) => !c.destroyed && type.IsInstanceOfType(c);

        public Component GetComponent(Type type) => components.FirstOrDefault(c => Is(c, type));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public Component[] GetComponents(Type type) => components.Where(c => Is(c, type)).ToArray();
        public T[] GetComponents<T>() => components.Where(c => Is(c, typeof(T))).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in _transform.children.ToArray())
                foreach (var go in child.gameObject.Descendants(includeInactive)) yield return go;
        }
        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Descendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => Ancestors(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => Ancestors(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();

        // ---- lookup by name/tag ----
        public static GameObject Find(string name)
        {
            foreach (var go in Query<GameObject>(typeof(GameObject), false))
            {
                if (name.Contains('/'))
                {
                    // A path with a leading '/' finds nothing here. For "/Hand" the search looks
                    // under each root for a child named Hand, and the go.name + "/" prefix test
                    // never matches. In Unity a leading '/' asks for a root object.
                    if (go.transform.parent == null && go.transform.Find(name.Substring(name.IndexOf('/') + 1)) is Transform t && name.StartsWith(go.name + "/")) return t.gameObject;
                }
                else if (go.name == name) return go;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that is not defined simply matches nothing here; Unity throws for it.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Query<GameObject>(typeof(GameObject), false).FirstOrDefault(g => g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Query<GameObject>(typeof(GameObject), false).Where(g => g.tag == tag).ToArray();

        /// <summary>
        /// A name that has no receiver is dropped silently here; Unity's default RequireReceiver
        /// option logs an error.
        /// </summary>
        public void SendMessage(string methodName, object value = null) => Messages.Send(this, methodName, value);
        public void BroadcastMessage(string methodName, object value = null) { foreach (var go in Descendants(false)) go.SendMessage(methodName, value); }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject Pending;
        readonly GameObject _gameObject;
        /// <summary>Awake was sent.</summary>
        internal bool awoken;
        /// <summary>OnEnable was sent and OnDisable not yet.</summary>
        internal bool live;

        public Component() { _gameObject = Pending; }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        internal virtual bool wantsEnable => true;

        /// <summary>Sends Awake once the object is active, then OnEnable or OnDisable to match the state.</summary>
        internal void Refresh()
        {
            if (destroyed || _gameObject == null) return;
            bool active = _gameObject.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed) return;
                active = _gameObject.activeInHierarchy;
            }
            bool want = active && wantsEnable;
            if (want && !live) { live = true; Messages.Send(this, "OnEnable"); }
            else if (!want && live) SendDisable();
            if (!active && this is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal void SendDisable() { live = false; Messages.Send(this, "OnDisable"); }

        internal void Shutdown()
        {
            if (live) SendDisable();
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
            if (awoken) { awoken = false; Messages.Send(this, "OnDestroy"); }
        }

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => _gameObject.TryGetComponent(type, out component);
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public Component GetComponentInChildren(Type t) => _gameObject.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => _gameObject.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t) => _gameObject.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => _gameObject.GetComponentsInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => _gameObject.GetComponentsInChildren(includeInactive, result);
        public Component GetComponentInParent(Type t) => _gameObject.GetComponentInParent(t);
        public Component GetComponentInParent(Type t, bool includeInactive) => _gameObject.GetComponentInParent(t, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) => _gameObject.GetComponentsInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => _gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => _gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => _gameObject.SendMessage(methodName, value);
        public void BroadcastMessage(string methodName, object value = null) => _gameObject.BroadcastMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true;
        public bool enabled
        {
            get => enabledSelf;
            set { if (enabledSelf == value) return; enabledSelf = value; Refresh(); }
        }
        public bool isActiveAndEnabled => !destroyed && enabledSelf && gameObject != null && gameObject.activeInHierarchy;
        internal override bool wantsEnable => enabledSelf;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Start was sent.</summary>
        internal bool started;

        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!", this);
                return null;
            }
            return Coroutine.Start(this, routine);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        /// <summary>
        /// A name with no matching method throws here, because Find gives null; Unity logs an error
        /// and returns null.
        /// </summary>
        public Coroutine StartCoroutine(string methodName, object value)
            => StartCoroutine((IEnumerator)Messages.Find(GetType(), methodName, value == null ? 0 : 1).Invoke(this, value == null ? null : new[] { value }));
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Coroutine.Running.Where(c => ReferenceEquals(c.owner, this) && c.root == routine).ToArray()) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in Coroutine.Running.Where(c => ReferenceEquals(c.owner, this)).ToArray()) c.Stop(); }

        public void Invoke(string methodName, float time) => PlayerLoopStandIn.Schedule(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoopStandIn.Schedule(this, methodName, time, repeatRate);
        public void CancelInvoke() => PlayerLoopStandIn.Cancel(this, null);
        public void CancelInvoke(string methodName) => PlayerLoopStandIn.Cancel(this, methodName);
        public bool IsInvoking(string methodName) => PlayerLoopStandIn.Pending(this, methodName);
    }

    /// <summary>Sends Unity messages (Awake, Update, ...) by name, logging exceptions as Unity does.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> Cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int arity)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue((type, name, arity), out var found)) return found;
                for (var t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arity && !m.IsGenericMethodDefinition);
                return Cache[(type, name, arity)] = found;
            }
        }

        internal static bool Has(Object target, string name) => Find(target.GetType(), name, 0) != null;

        internal static object Send(Object target, string name, object arg = null)
        {
            if (target is GameObject go)
            {
                foreach (var c in go.components.ToArray()) Send(c, name, arg);
                return null;
            }
            var method = arg == null ? null : Find(target.GetType(), name, 1);
            object[] args = method != null ? new[] { arg } : null;
            if (method == null) method = Find(target.GetType(), name, 0);
            if (method == null && arg == null && (method = Find(target.GetType(), name, 1)) != null)
                args = new object[] { method.GetParameters()[0].ParameterType.IsValueType ? Activator.CreateInstance(method.GetParameters()[0].ParameterType) : null };
            if (method == null) return null;
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); return null; }
        }
    }
}
