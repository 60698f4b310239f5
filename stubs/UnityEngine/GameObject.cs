// Stand-in for UnityEngine's GameObject, Component and Behaviour (Unity engine): components, lookups, active state, tags, layers.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true, isAsset, dontDestroy;

        /// <summary>
        /// Any int is accepted here, while Unity only takes layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, while Unity throws when the tag is not defined in the tag
        /// manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !isAsset && (transform.parentValue == null || transform.parentValue.gameObject.activeInHierarchy);
        internal bool InScene => !isAsset && (transform.parentValue == null || transform.parentValue.gameObject.InScene);
        /// <summary>
        /// Handles here are fixed: 1 for scene objects, 2 when the root is marked by
        /// DontDestroyOnLoad, and 0 (invalid) for assets, while Unity gives each loaded scene its
        /// own handle.
        /// </summary>
        public Scene scene => InScene ? new Scene(transform.root.gameObject.dontDestroy ? 2 : 1) : default;
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            EngineLoop.Register(this);
            if (withTransform) EngineLoop.Attach(this, new Transform(), false);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform.GetType() == type ? transform : Transform.Replace(this, type);
            // Attributes such as RequireComponent and DisallowMultipleComponent are not honoured
            // in this stub, unlike Unity, which adds the required components and refuses
            // duplicates.
            var c = (Component)Activator.CreateInstance(type, true);
            EngineLoop.Attach(this, c, true);
            return c;
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) EngineLoop.Propagate(this, !was);
        }

        public bool CompareTag(string t) => tag == t;

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public bool TryGetComponent(Type type, out Component component) => (component = GetComponent(type)) != null;

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)Below(typeof(T), includeInactive, true).Find();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Below(type, includeInactive, true).Find();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(typeof(T), includeInactive, false).ToArray<T>();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Below(type, includeInactive, false).ToArray<Component>();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)Above(typeof(T), includeInactive, true).Find();
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Above(type, includeInactive, true).Find();

        Search Below(Type type, bool inactive, bool first)
        {
            var s = new Search(type, first);
            s.Down(transform, inactive);
            return s;
        }

        Search Above(Type type, bool inactive, bool first)
        {
            var s = new Search(type, first);
            for (var t = transform; t != null && !(first && s.found.Count > 0); t = t.parentValue)
                if (inactive || t.gameObject.activeInHierarchy) s.Take(t.gameObject);
            return s;
        }

        sealed class Search
        {
            readonly Type type;
            readonly bool first;
            internal readonly List<Component> found = new List<Component>();
            internal Search(Type type, bool first) { this.type = type; this.first = first; }

            internal void Take(GameObject go)
            {
                foreach (var c in go.components)
                    if (type.IsInstanceOfType(c)) { found.Add(c); if (first) return; }
            }

            internal void Down(Transform t, bool inactive)
            {
                if (!inactive && !t.gameObject.activeInHierarchy) return;
                Take(t.gameObject);
                foreach (var child in t.children)
                {
                    if (first && found.Count > 0) return;
                    Down(child, inactive);
                }
            }

            internal Component Find() => found.Count > 0 ? found[0] : null;
            internal T[] ToArray<T>()
            {
                var a = new T[found.Count];
                for (int i = 0; i < a.Length; i++) a[i] = (T)(object)found[i];
                return a;
            }
        }

        // A path with '/' walks down from a root object; only active objects are found.
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split('/');
            foreach (var go in EngineLoop.Roots())
            {
                if (go.name != parts[0] || !go.activeInHierarchy) continue;
                var t = parts.Length == 1 ? go.transform : go.transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            if (parts.Length == 1 && !name.StartsWith("/"))
                foreach (var o in EngineLoop.Live(typeof(GameObject), false, false))
                    if (o.name == name) return (GameObject)o;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken, started, enabledCalled;
        internal Action update, lateUpdate;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.tag == t;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => owner.TryGetComponent(type, out component);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => owner.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => owner.GetComponentInParent(type, includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (value) { if (awoken && owner.activeInHierarchy) EngineLoop.Activate(this); }
                else EngineLoop.Deactivate(this);
            }
        }

        public bool isActiveAndEnabled => enabledValue && owner != null && owner.activeInHierarchy;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handleValue;
        internal Scene(int handle) { handleValue = handle; }
        public int handle => handleValue;
        public bool IsValid() => handleValue != 0;
    }
}
