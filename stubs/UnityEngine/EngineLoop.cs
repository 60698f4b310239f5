// Stand-in for Unity's player loop (Unity engine): the host calls EngineLoop.Tick once per frame; messages, coroutines, destroys and main-thread posts run here.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> starting = new List<Component>();
        static readonly List<Component> updaters = new List<Component>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> doomed = new List<(Object, double)>();
        static readonly ConcurrentQueue<(SendOrPostCallback cb, object state, Posted done)> posts = new ConcurrentQueue<(SendOrPostCallback, object, Posted)>();
        static readonly MainContext context = new MainContext();
        static int mainThread;
        static double fixedAccum;

        // Where enabled cameras render, after LateUpdate.
        public static event Action Render;

        public static bool IsMainThread => Environment.CurrentManagedThreadId == mainThread;

        // Makes the calling thread the frame thread and installs the main-thread SynchronizationContext on it.
        public static void Init()
        {
            mainThread = Environment.CurrentManagedThreadId;
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
        }

        public static void Tick(float deltaTime = 1f / 60f)
        {
            Init();
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTimeAsDouble += deltaTime;
            Time.timeAsDouble += Time.deltaTime;
            RunStarts();
            // Fixed steps are counted from scaled deltaTime, and there is no cap on how many run
            // in one Tick. Each step only resumes coroutines waiting on WaitForFixedUpdate; no
            // FixedUpdate message is sent. Unity calls FixedUpdate and limits catch-up through
            // Time.maximumDeltaTime.
            for (fixedAccum += Time.deltaTime; Time.fixedDeltaTime > 0f && fixedAccum >= Time.fixedDeltaTime; fixedAccum -= Time.fixedDeltaTime) Resume(3);
            RunUpdates(false);
            Resume(0);
            RunUpdates(true);
            if (Render != null)
                foreach (Action a in Render.GetInvocationList()) Guard(a);
            Resume(2);
            RunPosts();
            // Queued destroys take effect here, after Render and the end-of-frame coroutines.
            // Unity destroys them after the Update loop but before rendering, so here a Render
            // handler can still see an object destroyed earlier in the same frame.
            RunDestroys();
            routines.RemoveAll(r => r.done);
            updaters.RemoveAll(c => c.destroyed);
        }

        // Makes a GameObject a prefab asset: it and its children are outside the scene (no messages, not found by
        // FindObjectsOfType); Instantiate makes live copies. Call it before adding components so that no Awake runs.
        public static void MarkPrefab(GameObject root)
        {
            bool was = root.activeInHierarchy;
            root.isAsset = true;
            if (was) Propagate(root, false);
        }

        internal static void Register(GameObject go)
        {
            if (mainThread == 0) Init();
            objects.Add(go);
        }

        internal static IEnumerable<GameObject> Roots()
        {
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parentValue == null && !go.isAsset) yield return go;
        }

        internal static List<Object> Live(Type type, bool includeInactive, bool includeAssets)
        {
            var found = new List<Object>();
            bool goWanted = type.IsAssignableFrom(typeof(GameObject));
            bool compWanted = type.IsInterface || typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component));
            foreach (var go in objects)
            {
                if (go.destroyed || (!includeAssets && !go.InScene) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (goWanted) found.Add(go);
                if (compWanted)
                    foreach (var c in go.components)
                        if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            if (includeAssets && !typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
                foreach (var o in Object.Assets())
                    if (type.IsInstanceOfType(o)) found.Add(o);
            return found;
        }

        // ---- messages ----

        internal static void Attach(GameObject go, Component c, bool messages, bool listed = false)
        {
            c.owner = go;
            if (!listed) go.components.Add(c);
            var m = Messages.For(c.GetType());
            if (m.Update != null) c.update = Bind(c, m.Update);
            if (m.LateUpdate != null) c.lateUpdate = Bind(c, m.LateUpdate);
            if (m.Start != null || m.Update != null || m.LateUpdate != null) starting.Add(c);
            if (m.Update != null || m.LateUpdate != null) updaters.Add(c);
            if (messages && go.activeInHierarchy) Activate(c);
        }

        /// <summary>
        /// An Update or LateUpdate that returns a value goes through Call, so one that returns an
        /// IEnumerator starts a new coroutine every frame. Unity instead reports that Update cannot
        /// be a coroutine.
        /// </summary>
        static Action Bind(Component c, MethodInfo m)
            => m.ReturnType == typeof(void) ? (Action)m.CreateDelegate(typeof(Action), c) : () => Call(c, m);

        internal static void Call(Object target, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                if (m.Invoke(target, null) is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Awake once, then OnEnable when enabled; the object is active in the hierarchy.
        internal static void Activate(Component c)
        {
            var m = Messages.For(c.GetType());
            if (!c.awoken)
            {
                c.awoken = true;
                Call(c, m.Awake);
                if (c.destroyed || !c.owner.activeInHierarchy) return;
            }
            if (!c.enabledCalled && (!(c is Behaviour b) || b.enabledValue))
            {
                c.enabledCalled = true;
                Call(c, m.OnEnable);
            }
        }

        internal static void Deactivate(Component c)
        {
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            Call(c, Messages.For(c.GetType()).OnDisable);
        }

        // The object's active-in-hierarchy state changed: OnEnable/OnDisable down the tree; deactivation stops coroutines.
        internal static void Propagate(GameObject go, bool activating)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (activating) Activate(c);
                else
                {
                    Deactivate(c);
                    if (c is MonoBehaviour) StopRoutines(r => r.owner == c);
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelfValue) Propagate(child.gameObject, activating);
        }

        static void RunStarts()
        {
            var list = starting.ToArray();
            starting.Clear();
            foreach (var c in list)
            {
                if (c.destroyed) continue;
                if (!c.enabledCalled) { starting.Add(c); continue; }
                c.started = true;
                Call(c, Messages.For(c.GetType()).Start);
            }
        }

        static void RunUpdates(bool late)
        {
            int n = updaters.Count;
            for (int i = 0; i < n; i++)
            {
                var c = updaters[i];
                if (c.destroyed || !c.started || !c.enabledCalled) continue;
                var a = late ? c.lateUpdate : c.update;
                if (a != null) Guard(a);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            co.stack.Push(routine);
            routines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopRoutines(Predicate<Coroutine> match)
        {
            foreach (var r in routines)
                if (!r.done && match(r)) { r.done = true; r.stack.Clear(); }
        }

        static void Step(Coroutine co)
        {
            co.steppedFrame = Time.frameCount;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) Finish(co);
                    continue;
                }
                switch (top.Current)
                {
                    case null: co.wait = 0; return;
                    case WaitForSeconds w: co.wait = 1; co.resumeAt = Time.timeAsDouble + w.seconds; return;
                    case WaitForEndOfFrame _: co.wait = 2; return;
                    case WaitForFixedUpdate _: co.wait = 3; return;
                    case Coroutine other:
                        if (other.done) continue;
                        co.wait = 4;
                        other.waiters.Add(co);
                        return;
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    default: co.wait = 0; return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            co.stack.Clear();
            var waiters = co.waiters.ToArray();
            co.waiters.Clear();
            foreach (var w in waiters) if (!w.done) Step(w);
        }

        // phase 0: after Update (null, WaitForSeconds, custom waits); 2: end of frame; 3: fixed step.
        static void Resume(int phase)
        {
            int n = routines.Count;
            for (int i = 0; i < n; i++)
            {
                var co = routines[i];
                if (co.done) continue;
                if (!co.owner) { co.done = true; continue; }
                bool due = phase == 0
                    ? co.steppedFrame != Time.frameCount && (co.wait == 0 || (co.wait == 1 && Time.timeAsDouble >= co.resumeAt))
                    : co.wait == phase;
                if (due) Step(co);
            }
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float delay) => doomed.Add((obj, Time.timeAsDouble + delay));

        static void RunDestroys()
        {
            for (bool any = true; any;)
            {
                any = false;
                for (int i = 0; i < doomed.Count; i++)
                {
                    if (doomed[i].at > Time.timeAsDouble) continue;
                    var o = doomed[i].obj;
                    doomed.RemoveAt(i--);
                    if (!o.destroyed) { DestroyNow(o); any = true; }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Propagate(go, false);
                    go.transform.Unlink();
                    var tree = new List<GameObject>();
                    Collect(go, tree);
                    var comps = new HashSet<Component>();
                    foreach (var g in tree) comps.UnionWith(g.components);
                    StopRoutines(r => comps.Contains(r.owner));
                    foreach (var g in tree)
                        foreach (var c in g.components.ToArray())
                            if (c.awoken) Call(c, Messages.For(c.GetType()).OnDestroy);
                    foreach (var g in tree)
                    {
                        foreach (var c in g.components) c.destroyed = true;
                        g.destroyed = true;
                        objects.Remove(g);
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
                    break;
                case Component c:
                    Deactivate(c);
                    StopRoutines(r => r.owner == c);
                    if (c.awoken) Call(c, Messages.For(c.GetType()).OnDestroy);
                    c.owner.components.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var t in go.transform.children) Collect(t.gameObject, into);
        }

        // ---- Instantiate ----

        internal static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return original.CloneAsset();
            var map = new Dictionary<Object, Object>(RefComparer.Instance);
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c) FieldCopy.CopyFields(c, (Component)pair.Value, map);
            var rt = root.transform;
            rt.LinkParent(parent);
            if (pose != null) { rt.position = pose.Value.pos; rt.rotation = pose.Value.rot; }
            else if (parent == null || worldStays) { rt.position = source.transform.position; rt.rotation = source.transform.rotation; }
            if (root.activeInHierarchy) Propagate(root, true);
            return original is GameObject ? root : map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, activeSelfValue = src.activeSelfValue };
            map[src] = go;
            foreach (var c in src.components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)copy).enabledValue = b.enabledValue;
                if (c is Transform t) ((Transform)copy).CopyPose(t);
                map[c] = copy;
                Attach(go, copy, false);
            }
            foreach (var child in src.transform.children) CloneTree(child.gameObject, map).transform.LinkParent(go.transform);
            return go;
        }

        sealed class RefComparer : IEqualityComparer<Object>
        {
            internal static readonly RefComparer Instance = new RefComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => o.id;
        }

        // ---- main-thread context ----

        sealed class Posted
        {
            readonly ManualResetEventSlim signal = new ManualResetEventSlim();
            internal Exception error;
            internal void Set(Exception e) { error = e; signal.Set(); }
            internal void Wait() => signal.Wait();
        }

        sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => posts.Enqueue((d, state, null));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                var done = new Posted();
                posts.Enqueue((d, state, done));
                done.Wait();
                if (done.error != null) throw new TargetInvocationException(done.error);
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        static void RunPosts()
        {
            for (int n = posts.Count; n > 0 && posts.TryDequeue(out var p); n--)
            {
                Exception error = null;
                try { p.cb(p.state); }
                catch (Exception e) { error = e; if (p.done == null) Debug.LogException(e); }
                p.done?.Set(error);
            }
        }
    }

    // The message methods of a component type, looked up by name once per type.
    internal sealed class Messages
    {
        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        static readonly HashSet<Type> core = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject)
        };
        /// <summary>
        /// Only these seven messages are looked up, each with no parameters. FixedUpdate, physics
        /// callbacks, OnApplicationQuit and other Unity messages are never called in this stub,
        /// while Unity calls them.
        /// </summary>
        internal readonly MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;

        Messages(Type t)
        {
            Awake = Find(t, nameof(Awake)); OnEnable = Find(t, nameof(OnEnable)); Start = Find(t, nameof(Start));
            Update = Find(t, nameof(Update)); LateUpdate = Find(t, nameof(LateUpdate));
            OnDisable = Find(t, nameof(OnDisable)); OnDestroy = Find(t, nameof(OnDestroy));
        }

        internal static Messages For(Type t)
        {
            lock (cache)
            {
                if (!cache.TryGetValue(t, out var m)) cache[t] = m = new Messages(t);
                return m;
            }
        }

        static MethodInfo Find(Type t, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; t != null && !core.Contains(t); t = t.BaseType)
            {
                var m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }
    }
}
