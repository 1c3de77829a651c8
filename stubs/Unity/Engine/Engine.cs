// Stand-in for Unity's player loop: the host (run/) calls Boot, then Frame until QuitRequested.
// Messages run in Unity's order: Awake and OnEnable on activation, Start before the first Update,
// Update, coroutines, LateUpdate, end of frame, then Destroy. DefaultExecutionOrder sorts them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The engine's side of the stand-in: object registry, lifecycle and the frame.</summary>
    public static class Engine
    {
        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static bool _sortDirty;
        private static readonly List<(Object obj, float at)> _destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Hooks of the other parts of the stand-in, in the order of one frame.</summary>
        public static event Action EarlyUpdate, FixedUpdate, PreUpdate, PreLateUpdate, PostLateUpdate, EndOfFrame;

        public static bool QuitRequested { get; private set; }

        /// <summary>The texts that OnGUI drew this frame.</summary>
        public static IReadOnlyList<string> GuiLabels => GUI.Labels;

        /// <summary>Where persistentDataPath (and the PlayerPrefs file) lives; set by the host before start.</summary>
        public static string DataPath { set => Application.persistentDataPath = value; }
        public static int ExitCode { get; private set; }

        internal static IEnumerable<GameObject> GameObjects => _gameObjects.ToArray();

        internal static void Register(GameObject go) => _gameObjects.Add(go);

        internal static IEnumerable<T> Live<T>(bool includeInactive)
        {
            foreach (var go in _gameObjects.ToArray())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                foreach (var c in go._components.ToArray())
                {
                    if (!c._destroyed && c is T t) yield return t;
                }
            }
        }

        // ---- start-up ----

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] hooks of one load type in the given assemblies.</summary>
        public static void RunInitializeHooks(RuntimeInitializeLoadType type, params Assembly[] assemblies)
        {
            foreach (var asm in assemblies)
            {
                foreach (var t in asm.GetTypes())
                {
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || a.loadType != type || m.GetParameters().Length != 0) continue;
                        Invoke(() => m.Invoke(null, null));
                    }
                }
            }
        }

        // ---- lifecycle ----

        private static int OrderOf(MonoBehaviour mb) => mb.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        /// <summary>Awake (once) and OnEnable for a behaviour whose GameObject is active.</summary>
        internal static void Activate(MonoBehaviour mb)
        {
            if (mb._destroyed) return;
            if (!mb._awoken)
            {
                mb._awoken = true;
                _behaviours.Add(mb);
                _sortDirty = true;
                Send(mb, "Awake");
                if (mb._destroyed || !mb.gameObject.activeInHierarchy) return;
            }
            if (mb.enabled && !mb._onEnabled)
            {
                mb._onEnabled = true;
                Send(mb, "OnEnable");
            }
        }

        /// <summary>OnDisable, and OnDestroy when the behaviour is being destroyed.</summary>
        internal static void Deactivate(MonoBehaviour mb, bool destroying)
        {
            if (mb._onEnabled)
            {
                mb._onEnabled = false;
                Send(mb, "OnDisable");
            }
            if (destroying || !mb.gameObject.activeInHierarchy)
            {
                foreach (var co in mb._coroutines.ToArray()) co.Stop();
            }
            if (destroying && mb._awoken)
            {
                Send(mb, "OnDestroy");
                _behaviours.Remove(mb);
            }
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (!go.ActiveFlag) return;
            foreach (var c in go._components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb._destroyed)
                {
                    if (active) { if (go.activeInHierarchy) Activate(mb); }
                    else Deactivate(mb, false);
                }
            }
            foreach (var child in go.transform._children.ToArray())
            {
                ActivationChanged(child.gameObject, active);
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj._destroyQueued && delay <= 0f) return;
            obj._destroyQueued = true;
            _destroyQueue.Add((obj, Time.time + delay));
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go._destroyed) return;
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (var g in all)
            {
                foreach (var c in g._components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb._onEnabled) { mb._onEnabled = false; Send(mb, "OnDisable"); }
                }
            }
            foreach (var g in all)
            {
                foreach (var c in g._components.ToArray())
                {
                    if (c is MonoBehaviour mb) Deactivate(mb, true);
                    c._destroyed = true;
                    c.OnRemoved();
                }
                g._destroyed = true;
                _gameObjects.Remove(g);
            }
            go.transform.parent?._children.Remove(go.transform);
        }

        private static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var c in go.transform._children) Collect(c.gameObject, all);
        }

        // ---- messages ----

        private static MethodInfo Find(Type type, string method)
        {
            if (_methods.TryGetValue((type, method), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return _methods[(type, method)] = m;
        }

        internal static bool Has(MonoBehaviour mb, string method) => Find(mb.GetType(), method) != null;

        /// <summary>Calls a message method if the behaviour has one; an exception is logged and the frame goes on.
        /// A message written as an IEnumerator (IEnumerator Start) runs as a coroutine, as in Unity.</summary>
        public static void Send(MonoBehaviour mb, string method)
        {
            var m = Find(mb.GetType(), method);
            if (m != null) Invoke(() => { if (m.Invoke(mb, null) is System.Collections.IEnumerator routine) mb.StartCoroutine(routine); });
        }

        private static void Invoke(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static List<MonoBehaviour> Ordered()
        {
            if (_sortDirty)
            {
                var sorted = _behaviours.Select((b, i) => (b, i)).OrderBy(p => OrderOf(p.b)).ThenBy(p => p.i).Select(p => p.b).ToList();
                _behaviours.Clear();
                _behaviours.AddRange(sorted);
                _sortDirty = false;
            }
            return new List<MonoBehaviour>(_behaviours);
        }

        private static bool Runs(MonoBehaviour mb) => !mb._destroyed && mb._onEnabled && mb.isActiveAndEnabled;

        // ---- the frame ----

        /// <summary>One frame: time, input, Start, Update, coroutines, LateUpdate, end of frame, Destroy.</summary>
        public static void Frame()
        {
            Time.Advance();
            EarlyUpdate?.Invoke();
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.EarlyUpdate));
            // Only this event fires here: no behaviour ever gets a FixedUpdate message, unlike
            // Unity, which sends FixedUpdate to enabled behaviours on its fixed timestep, zero or
            // more times a frame.
            FixedUpdate?.Invoke();
            RunStarts();
            PreUpdate?.Invoke();
            foreach (var mb in Ordered())
            {
                if (Runs(mb) && mb._started) Send(mb, "Update");
            }
            Coroutine.RunPhase(false);
            PreLateUpdate?.Invoke();
            RunStarts();
            foreach (var mb in Ordered())
            {
                if (Runs(mb) && mb._started) Send(mb, "LateUpdate");
            }
            PostLateUpdate?.Invoke();
            LowLevel.PlayerLoop.Run(typeof(PlayerLoop.PostLateUpdate));
            ProcessDestroys();
            GUI.Labels.Clear();
            // OnGUI is sent exactly once a frame here, after the destroy pass; Unity can call it
            // several times a frame, once per GUI event such as layout, repaint or input.
            foreach (var mb in Ordered())
            {
                if (Runs(mb) && mb._started) Send(mb, "OnGUI");
            }
            EndOfFrame?.Invoke();
            Coroutine.RunPhase(true);
            ProcessDestroys();
        }

        private static void RunStarts()
        {
            for (int guard = 0; guard < 16; guard++)
            {
                bool any = false;
                foreach (var mb in Ordered())
                {
                    if (!mb._started && Runs(mb))
                    {
                        mb._started = true;
                        any = true;
                        Send(mb, "Start");
                    }
                }
                if (!any) return;
            }
        }

        private static void ProcessDestroys()
        {
            if (_destroyQueue.Count == 0) return;
            var due = _destroyQueue.Where(d => d.at <= Time.time).ToList();
            _destroyQueue.RemoveAll(d => d.at <= Time.time);
            foreach (var (obj, _) in due) Object.DestroyImmediate(obj);
        }

        // ---- quit ----

        internal static void RequestQuit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            ExitCode = exitCode;
        }

        /// <summary>What the player does when it stops: OnApplicationQuit, then every object is destroyed.</summary>
        public static void Shutdown()
        {
            foreach (var mb in Ordered())
            {
                if (!mb._destroyed) Send(mb, "OnApplicationQuit");
            }
            Application.RaiseQuitting();
            foreach (var go in _gameObjects.ToArray())
            {
                if (!go._destroyed && go.transform.parent == null) Object.DestroyImmediate(go);
            }
            PlayerPrefs.Save();
        }
    }
}
