// Stand-in for the Unity engine: the frame loop (messages found by name, coroutines, end-of-frame destroys), Time,
// Coroutine, AsyncOperation; EngineHost is the host's part (not Unity API).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public sealed class Coroutine { }

    // A coroutine that yields one waits until isDone.
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> doomed = new List<Object>();
        internal static int hold;
        static readonly List<Routine> routines = new List<Routine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // One frame: Time, keyboard edge, Start of new behaviours, Update, coroutines, LateUpdate, then pending destroys.
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Keyboard.current.Next();
            var running = routines.ToList();
            var order = behaviours.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)
                .ThenBy(b => b.GetInstanceID()).ToList();
            foreach (MonoBehaviour b in order) if (Live(b) && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in order) if (Live(b) && b.started) Send(b, "Update");
            foreach (var r in running) if (!Step(r)) routines.Remove(r);
            foreach (MonoBehaviour b in order) if (Live(b) && b.started) Send(b, "LateUpdate");
            while (doomed.Count > 0)
            {
                Object o = doomed[0];
                doomed.RemoveAt(0);
                if (o) o.Kill();
            }
        }

        // The key reads wasPressedThisFrame during the next frame only.
        public static void PressKey(Key key) => Keyboard.current.pending.Add(key);

        // Destroys every scene object at once, as a scene unload does (OnDisable and OnDestroy are sent); assets stay.
        // Clears coroutines, pending destroys and keys; Time starts again at 0.
        public static void Reset()
        {
            foreach (GameObject g in objects.Where(g => g.transform.p is null && !g.asset).ToArray()) if (g) g.Kill();
            routines.Clear();
            doomed.Clear();
            hold = 0;
            Keyboard.current.pending.Clear();
            Keyboard.current.Next();
            Time.frameCount = 0;
            Time.deltaTime = Time.time = Time.unscaledTime = 0f;
        }

        static bool Live(MonoBehaviour b) => b && b.awoken && b.enabled && b.gameObject.activeInHierarchy && !b.gameObject.IsAsset;

        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, Object.Declared, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Awake once, then OnEnable if enabled: for a behaviour added to an active object or whose object becomes active.
        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b && b.enabled) Send(b, "OnEnable");
        }

        internal static void Retire(MonoBehaviour b)
        {
            if (b.awoken)
            {
                if (b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            behaviours.Remove(b);
        }

        internal static void Activate(GameObject g, bool on)
        {
            if (hold > 0 || g.IsAsset) return;
            foreach (Component c in g.components.ToArray())
                if (c is MonoBehaviour b && b)
                {
                    if (on) Wake(b);
                    else if (b.awoken && b.enabled) Send(b, "OnDisable");
                }
            foreach (Transform child in g.transform.children.ToArray()) if (child.gameObject.active) Activate(child.gameObject, on);
        }

        // The running enumerators of one coroutine: a yielded IEnumerator runs to its end before the one below goes on.
        class Routine
        {
            internal MonoBehaviour owner;
            internal Stack<IEnumerator> stack = new Stack<IEnumerator>();
            internal AsyncOperation wait;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine { owner = owner };
            r.stack.Push(routine);
            if (Step(r)) routines.Add(r);
            return new Coroutine();
        }

        static bool Step(Routine r)
        {
            if (!r.owner || !r.owner.gameObject.activeInHierarchy) return false;
            if (r.wait != null && !r.wait.isDone) return true;
            r.wait = null;
            while (r.stack.Count > 0)
            {
                IEnumerator e = r.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception x) { Debug.LogException(x); return false; }
                if (!more) r.stack.Pop();
                else if (e.Current is IEnumerator inner) r.stack.Push(inner);
                else { r.wait = e.Current as AsyncOperation; return true; }
            }
            return false;
        }
    }
}
