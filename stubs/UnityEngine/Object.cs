// Stand-in for UnityEngine's Object, ScriptableObject and Resources (Unity engine): ids, names, null-when-destroyed, Destroy, Instantiate, Find over the live objects.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        static int assetPruneAt = 256;
        internal int id;
        internal bool destroyed;
        string _name = "";

        public HideFlags hideFlags { get; set; }

        public Object()
        {
            id = Interlocked.Increment(ref nextId);
            if (!(this is GameObject) && !(this is Component)) AddAsset(this);
        }

        static void AddAsset(Object o)
        {
            lock (assets)
            {
                if (assets.Count >= assetPruneAt)
                {
                    assets.RemoveAll(w => !w.TryGetTarget(out var t) || t.destroyed);
                    assetPruneAt = Math.Max(256, assets.Count * 2);
                }
                assets.Add(new WeakReference<Object>(o));
            }
        }

        internal static List<Object> Assets()
        {
            var list = new List<Object>();
            lock (assets)
                foreach (var w in assets)
                    if (w.TryGetTarget(out var o) && !o.destroyed) list.Add(o);
            return list;
        }

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set { if (this is Component c) c.gameObject.name = value; else _name = value; }
        }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) EngineLoop.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) EngineLoop.DestroyNow(obj); }
        /// <summary>
        /// The flag is ignored, so assets are destroyed either way, while Unity refuses to destroy
        /// an asset unless allowDestroyingAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object marks its root instead, while Unity only honours DontDestroyOnLoad
            // for root objects and warns on others.
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)EngineLoop.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)EngineLoop.Clone(original, parent, true, (position, rotation));

        // Assets are plain memberwise copies; GameObjects and components go through EngineLoop.Clone.
        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = Interlocked.Increment(ref nextId);
            copy._name = _name + "(Clone)";
            AddAsset(copy);
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (var o in EngineLoop.Live(typeof(T), includeInactive, false)) return (T)o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var o in EngineLoop.Live(typeof(T), includeInactive, false)) list.Add((T)o);
            return list.ToArray();
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = FindObjectsOfType<T>(false);
            if (sortMode == FindObjectsSortMode.InstanceID) Array.Sort(found, (a, b) => a.id.CompareTo(b.id));
            return found;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Call(so, Messages.For(type).Awake);
            EngineLoop.Call(so, Messages.For(type).OnEnable);
            return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in EngineLoop.Live(typeof(T), true, true)) list.Add((T)o);
            return list.ToArray();
        }
    }
}
