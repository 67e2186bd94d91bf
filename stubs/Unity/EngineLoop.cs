// A plain stand-in for Unity's engine, written for this game: the frame loop, Time and the
// synchronization context that resumes async continuations on the loop, as the engine does.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's own frame loop. Run plays real-time frames at about 60 a second until
    /// Application.Quit; tests call Step for one frame at a time and Reset for an empty world.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly LoopContext context = new LoopContext();
        static bool quitHandled;

        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }
        /// <summary>Raised by Reset, so each part of the stand-in can drop its static state.</summary>
        internal static event Action Resetting;

        /// <summary>Plays frames in real time until Application.Quit and returns its exit code.</summary>
        public static int Run(float framesPerSecond = 60)
        {
            var clock = Stopwatch.StartNew();
            double last = 0, frame = 1.0 / framesPerSecond;
            while (!QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                Step(last == 0 ? (float)frame : (float)(now - last));
                last = now;
                double wait = frame - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            return ExitCode;
        }

        /// <summary>Runs one frame: input, Start, Update, coroutines, LateUpdate, then destruction.</summary>
        public static void Step(float deltaTime = 1f / 60)
        {
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
            Time.Advance(deltaTime);
            Input.BeginFrame();
            Pump();
            foreach (var b in Snapshot())
                if (!b.started && Live(b) && b.isActiveAndEnabled)
                {
                    b.started = true;
                    var start = Find(b.GetType(), "Start");
                    if (start != null && typeof(IEnumerator).IsAssignableFrom(start.ReturnType))
                    {
                        if (Invoke(b, start) is IEnumerator routine) StartCoroutine(b, routine);
                    }
                    else Invoke(b, start);
                }
            Call("Update");
            Pump();
            foreach (var routine in coroutines.ToArray()) Advance(routine);
            coroutines.RemoveAll(c => c.done);
            Call("LateUpdate");
            FlushDestroyed();
            if (QuitRequested && !quitHandled)
            {
                quitHandled = true;
                foreach (var b in Snapshot()) if (Live(b) && b.gameObject.activeInHierarchy) Invoke(b, Find(b.GetType(), "OnApplicationQuit"));
                PlayerPrefs.Save();
            }
        }

        /// <summary>Destroys everything at once and starts again from an empty world at frame 0.</summary>
        public static void Reset()
        {
            foreach (var root in SceneManagement.SceneManager.AllRoots(true).ToArray()) DestroyNow(root);
            behaviours.Clear(); coroutines.Clear(); destroyQueue.Clear();
            while (posted.TryDequeue(out _)) { }
            QuitRequested = quitHandled = false; ExitCode = 0;
            Resetting?.Invoke();
        }

        internal static void Quit(int code) { if (!QuitRequested) { QuitRequested = true; ExitCode = code; } }

        /// <summary>Queues work to run on the loop's thread at the next frame.</summary>
        internal static void Post(Action action) => posted.Enqueue(action);

        static void Pump()
        {
            int count = posted.Count;
            for (int i = 0; i < count && posted.TryDequeue(out var action); i++)
            {
                try { action(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        static MonoBehaviour[] Snapshot() => behaviours.ToArray();
        static bool Live(MonoBehaviour b) => !b.destroyed && b.gameObject != null && !b.gameObject.destroyed;

        static void Call(string message)
        {
            foreach (var b in Snapshot())
            {
                if (!b.started || !Live(b) || !b.isActiveAndEnabled) continue;
                var method = Find(b.GetType(), message);
                if (method != null) Invoke(b, method);
            }
        }

        internal static MethodInfo Find(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out var found)) return found;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return methods[(type, name)] = found;
            }
        }

        internal static object Invoke(MonoBehaviour target, MethodInfo method)
        {
            if (method == null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static void Added(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            Refresh(behaviour);
        }

        /// <summary>Brings a behaviour's Awake, OnEnable and OnDisable up to date with its state.</summary>
        internal static void Refresh(MonoBehaviour b)
        {
            if (!Live(b)) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken) { b.awoken = true; Invoke(b, Find(b.GetType(), "Awake")); if (!Live(b)) return; }
            bool should = active && b.enabled;
            if (should == b.enabledState) return;
            b.enabledState = should;
            Invoke(b, Find(b.GetType(), should ? "OnEnable" : "OnDisable"));
        }

        internal static void ActivationChanged(GameObject root)
        {
            // Colliders first, so that queries made from OnEnable or OnDisable see the change.
            foreach (var collider in root.Descend<Collider>(true)) Physics.Changed(collider);
            foreach (var b in root.Descend<MonoBehaviour>(true).ToArray())
            {
                Refresh(b);
                if (!b.gameObject.activeInHierarchy) StopCoroutines(b);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            // On an inactive object this stub hands back an already finished coroutine with no
            // message, whereas Unity refuses to start it and logs an error.
            if (!owner.gameObject.activeInHierarchy) { coroutine.done = true; return coroutine; }
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines) if (ReferenceEquals(c.owner, owner)) c.done = true;
        }

        static void Advance(Coroutine c)
        {
            if (c.done) return;
            if (!Live(c.owner) || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            // Started or resumed this frame already: a yield waits at least until the next frame.
            if (c.frame == Time.frameCount) return;
            if (c.waiting is Coroutine other && !other.done) return;
            if (c.waiting is AsyncOperation operation && !operation.isDone) return;
            c.waiting = null;
            c.frame = Time.frameCount;
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case Coroutine inner: c.waiting = inner; return;
                    case AsyncOperation loading: c.waiting = loading; return;
                    // A yielded value that is not an IEnumerator, Coroutine or AsyncOperation only
                    // waits one frame in this stub, so WaitForSeconds and WaitForEndOfFrame would
                    // resume at the next frame's coroutine pass, unlike Unity, where each
                    // instruction waits on its own terms.
                    default: return;
                }
            }
            c.done = true;
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroyQueued) return;
            obj.destroyQueued = true;
            destroyQueue.Add(obj);
        }

        static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
            behaviours.RemoveAll(b => b.destroyed);
            SceneManagement.SceneManager.FinishUnloads();
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.Descend<Component>(true).ToArray();
                    foreach (var b in all.OfType<MonoBehaviour>())
                        if (b.enabledState) { b.enabledState = false; Invoke(b, Find(b.GetType(), "OnDisable")); }
                    foreach (var b in all.OfType<MonoBehaviour>())
                        if (b.awoken) Invoke(b, Find(b.GetType(), "OnDestroy"));
                    foreach (var c in all) { c.destroyed = true; c.Detached(); c.gameObject.destroyed = true; }
                    if (go.transform.parent != null) go.transform.parent.children.RemoveAll(t => ReferenceEquals(t, go.transform));
                    else SceneManagement.SceneManager.RemoveRoot(go);
                    break;
                // Destroying a Transform is ignored without a word in this stub, whereas Unity
                // also leaves it in place but logs an error.
                case Transform _:
                    break;
                case Component component:
                    if (component is MonoBehaviour behaviour)
                    {
                        if (behaviour.enabledState) { behaviour.enabledState = false; Invoke(behaviour, Find(behaviour.GetType(), "OnDisable")); }
                        if (behaviour.awoken) Invoke(behaviour, Find(behaviour.GetType(), "OnDestroy"));
                        StopCoroutines(behaviour);
                    }
                    component.destroyed = true;
                    component.Detached();
                    component.gameObject.RemoveComponent(component);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue(() => callback(state));
            /// <summary>
            /// Send queues the callback and returns at once, just as Post does, unlike Unity's
            /// context, which runs the callback before Send returns.
            /// </summary>
            public override void Send(SendOrPostCallback callback, object state) => posted.Enqueue(() => callback(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float maximumDeltaTime = .3333333f;

        internal static void Advance(float seconds)
        {
            seconds = Mathf.Clamp(seconds, 0, maximumDeltaTime);
            frameCount++;
            unscaledDeltaTime = seconds; unscaledTime += seconds;
            deltaTime = seconds * timeScale; time += deltaTime;
        }

        static Time() => EngineLoop.Resetting += () => { time = deltaTime = unscaledTime = unscaledDeltaTime = 0; timeScale = 1; frameCount = 0; };
    }
}
