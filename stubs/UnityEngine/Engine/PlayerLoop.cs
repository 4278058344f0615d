// Stand-in for the Unity engine (core): the player loop, lifecycle messages, coroutines and the host entry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0 }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    /// <summary>The host's entry to the player loop (not Unity API): the Player runs it, tests step it.</summary>
    public static partial class PlayerHost
    {
        public static int ExitCode { get; private set; }

        public static void Boot(Assembly program)
        {
            Reset();
            // Every static method with the attribute runs here, in the order reflection lists
            // them, whatever its loadType; Unity schedules each one by its load type.
            foreach (var type in program.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is not null) PlayerLoop.Call(m, null);
        }

        /// <summary>Runs one frame; false once the program has quit.</summary>
        public static bool Step()
        {
            if (PlayerLoop.finished) return false;
            PlayerLoop.Frame();
            if (!Application.quitting) return true;
            ExitCode = Application.exitCode;
            PlayerLoop.Shutdown();
            return false;
        }

        /// <summary>GetKeyDown is true in the next frame, GetKey during it.</summary>
        public static void Press(KeyCode key) { lock (Input.pending) Input.pending.Add(key); }

        public static void Advance(float seconds) { PlayerLoop.offset += seconds; Time.unscaledTime += seconds; }

        public static void Reset()
        {
            PlayerLoop.DestroyAll();
            PlayerLoop.behaviours.Clear();
            PlayerLoop.coroutines.Clear();
            PlayerLoop.destroyQueue.Clear();
            PlayerLoop.finished = false;
            PlayerLoop.offset = 0;
            PlayerLoop.clock.Restart();
            Time.frameCount = 0; Time.unscaledTime = 0; Time.unscaledDeltaTime = 0;
            lock (Input.pending) Input.pending.Clear();
            Input.down.Clear();
            Application.quitting = false; Application.exitCode = 0; Application.targetFrameRate = -1;
            // The screen size is fixed at 1440 by 820 on each reset, not read from the display as
            // in Unity.
            Screen.width = 1440; Screen.height = 820;
            ExitCode = 0;
        }
    }

    /// <summary>Lifecycle methods a component type declares, found by reflection (most-derived declaration).</summary>
    sealed class Magic
    {
        static readonly Dictionary<Type, Magic> cache = new Dictionary<Type, Magic>();
        public readonly MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;

        Magic(Type t)
        {
            Awake = Find(t, nameof(Awake)); OnEnable = Find(t, nameof(OnEnable)); Start = Find(t, nameof(Start));
            Update = Find(t, nameof(Update)); LateUpdate = Find(t, nameof(LateUpdate)); OnDisable = Find(t, nameof(OnDisable));
            OnDestroy = Find(t, nameof(OnDestroy)); OnApplicationQuit = Find(t, nameof(OnApplicationQuit));
        }

        public static Magic Of(Type type) => cache.TryGetValue(type, out var m) ? m : cache[type] = new Magic(type);

        static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t is not null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m is not null) return m;
            }
            return null;
        }
    }

    static class PlayerLoop
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<Component> behaviours = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double offset;
        internal static bool finished, endOfFrame;

        internal static double Clock => clock.Elapsed.TotalSeconds + offset;

        internal static object Call(MethodInfo m, object target)
        {
            if (m is null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // ---- hierarchy walks ----

        internal static IEnumerable<GameObject> ActiveObjects()
        {
            var stack = new Stack<Transform>();
            for (int i = roots.Count - 1; i >= 0; i--) stack.Push(roots[i]);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (!t.go.activeSelf || t.go.destroyed) continue;
                yield return t.go;
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
        }

        internal static IEnumerable<Component> ActiveComponents() => ActiveObjects().SelectMany(g => g.components.ToArray());

        // ---- lifecycle ----

        internal static void Added(Component c)
        {
            var m = Magic.Of(c.GetType());
            if (m.Start is not null || m.Update is not null || m.LateUpdate is not null || m.OnApplicationQuit is not null) behaviours.Add(c);
        }

        /// <summary>Awake once, then OnEnable if enabled, for a component on an active object.</summary>
        internal static void Wake(Component c)
        {
            if (!c.Alive) return;
            var m = Magic.Of(c.GetType());
            if (!c.awoken) { c.awoken = true; Call(m.Awake, c); }
            if (c.IsEnabled && !c.enabledNow && c.Alive && c.go.activeInHierarchy) { c.enabledNow = true; Call(m.OnEnable, c); }
        }

        internal static void Sleep(Component c)
        {
            if (!c.enabledNow) return;
            c.enabledNow = false;
            Call(Magic.Of(c.GetType()).OnDisable, c);
        }

        /// <summary>Sends OnEnable/OnDisable through a subtree whose activeInHierarchy changed.</summary>
        internal static void Propagate(GameObject go, bool before)
        {
            bool after = go.activeInHierarchy;
            if (before != after) Walk(go, after);
        }

        static void Walk(GameObject go, bool on)
        {
            if (!go.activeSelf) return;
            foreach (var c in go.components.ToArray()) { if (on) Wake(c); else Sleep(c); }
            foreach (var child in go.transform.children.ToArray()) Walk(child.go, on);
        }

        // ---- destruction ----

        internal static void DestroyNow(Object o)
        {
            // A Transform passed on its own matches none of the branches below and is left as it
            // is, with nothing logged, whereas Unity refuses to destroy a Transform and logs an
            // error.
            if (!o) return;
            if (o is GameObject go)
            {
                if (go.activeInHierarchy) Walk(go, false);
                go.transform.Siblings.Remove(go.transform);
                Dispose(go);
            }
            else if (o is Component c && !(c is Transform))
            {
                Sleep(c);
                if (c.awoken) Call(Magic.Of(c.GetType()).OnDestroy, c);
                c.go.components.Remove(c);
                c.destroyed = true;
            }
            else if (!(o is Component)) o.destroyed = true;
        }

        static void Dispose(GameObject go)
        {
            var parts = go.components.ToArray();
            foreach (var c in parts) if (c.awoken) Call(Magic.Of(c.GetType()).OnDestroy, c);
            foreach (var child in go.transform.children.ToArray()) Dispose(child.go);
            foreach (var c in parts) c.destroyed = true;
            go.destroyed = true;
        }

        internal static void DestroyAll()
        {
            foreach (var root in roots.ToArray()) DestroyNow(root.go);
            roots.Clear();
            while (destroyQueue.Count > 0) { var o = destroyQueue[0]; destroyQueue.RemoveAt(0); DestroyNow(o); }
        }

        static void FlushDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        // ---- the frame ----

        static bool Running(Component c) => c.Alive && c.started && c.enabledNow;

        internal static void Frame()
        {
            double now = Clock;
            Time.unscaledDeltaTime = Time.frameCount == 0 ? .02f : (float)(now - Time.lastFrame);
            Time.lastFrame = now;
            Time.unscaledTime = (float)now;
            Time.frameCount++;
            Input.NextFrame();
            behaviours.RemoveAll(c => !c.Alive);

            for (bool any = true; any;)
            {
                any = false;
                foreach (var c in behaviours.ToArray())
                {
                    if (c.started || !c.Alive || !c.enabledNow) continue;
                    any = true;
                    c.started = true;
                    if (Call(Magic.Of(c.GetType()).Start, c) is IEnumerator routine && c is MonoBehaviour mb) Start(mb, routine);
                }
            }
            foreach (var c in behaviours.ToArray()) if (Running(c)) Call(Magic.Of(c.GetType()).Update, c);
            foreach (var co in coroutines.ToArray()) if (!co.done && co.waitFor is null && !co.atEndOfFrame && co.resumeFrame <= Time.frameCount) Resume(co);
            foreach (var c in behaviours.ToArray()) if (Running(c)) Call(Magic.Of(c.GetType()).LateUpdate, c);
            FlushDestroys();
            endOfFrame = true;
            foreach (var co in coroutines.ToArray()) if (!co.done && co.atEndOfFrame && co.resumeFrame <= Time.frameCount) Resume(co);
            endOfFrame = false;
            FlushDestroys();
            coroutines.RemoveAll(co => co.done);
        }

        internal static void Shutdown()
        {
            foreach (var c in behaviours.ToArray()) if (c.Alive && c.awoken) Call(Magic.Of(c.GetType()).OnApplicationQuit, c);
            DestroyAll();
            behaviours.Clear();
            coroutines.Clear();
            finished = true;
        }

        // ---- coroutines ----

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            // An inactive owner gives null here with nothing logged, where Unity logs an error
            // that the coroutine could not be started because the object is inactive.
            if (routine is null || !owner || !owner.go.activeInHierarchy) return null;
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Resume(co);
            return co;
        }

        /// <summary>Runs the coroutine up to its next wait; nested enumerators run to completion first.</summary>
        static void Resume(Coroutine co)
        {
            co.atEndOfFrame = false;
            while (true)
            {
                if (!co.owner || !co.owner.go.activeInHierarchy) { Finish(co); return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator inner: co.stack.Push(inner); continue;
                    case Coroutine other when !other.done: co.waitFor = other; return;
                    case Coroutine: continue;
                    case WaitForEndOfFrame: co.atEndOfFrame = true; co.resumeFrame = Time.frameCount + (endOfFrame ? 1 : 0); return;
                    default: co.resumeFrame = Time.frameCount + 1; return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            foreach (var waiting in coroutines.ToArray())
                if (waiting.waitFor == co) { waiting.waitFor = null; Resume(waiting); }
        }
    }
}
