// Stand-in for Unity's player loop: UnityEngine.Host drives frames (Start, FixedUpdate, Update,
// LateUpdate, deferred Destroy) and dispatches messages found by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Host
    {
        // ---- events for the other stand-ins and the host program ----

        /// <summary>After Start, before FixedUpdate.</summary>
        public static event Action BeforeFixed;
        /// <summary>After FixedUpdate (physics triggers, buff timers, network delivery).</summary>
        public static event Action AfterFixed;
        /// <summary>After LateUpdate, before the deferred destroys.</summary>
        public static event Action EndOfFrame;

        static readonly ConditionalWeakTable<Object, object> s_All = new ConditionalWeakTable<Object, object>();
        static readonly List<GameObject> s_Scene = new List<GameObject>();
        static readonly List<Component> s_Ticking = new List<Component>();
        static Component[] s_TickArray = Array.Empty<Component>();
        static bool s_TickDirty, s_SceneDirty;
        static List<Component> s_PendingStart = new List<Component>();
        static readonly List<(Object obj, float at)> s_DestroyQueue = new List<(Object, float)>();

        // ---- frame ----

        /// <summary>Runs one frame of Time.fixedDeltaTime.</summary>
        public static void Step()
        {
            // Every Step uses Time.fixedDeltaTime as deltaTime and runs FixedUpdate exactly once,
            // with fixedTime equal to time; in Unity a frame's deltaTime varies, and FixedUpdate
            // may run zero or several times per frame.
            float dt = Time.fixedDeltaTime;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            Time.time += Time.deltaTime;
            Time.fixedTime = Time.time;

            RunStarts();
            BeforeFixed?.Invoke();
            Tick(0);
            AfterFixed?.Invoke();
            Tick(1);
            Tick(2);
            EndOfFrame?.Invoke();
            ProcessDestroyQueue();
        }

        // ---- registries ----

        internal static void Track(Object o) { s_All.AddOrUpdate(o, null); }

        internal static IEnumerable<Object> AllObjects()
        {
            var l = new List<Object>();
            foreach (var kv in s_All) if (!kv.Key.m_Destroyed) l.Add(kv.Key);
            return l;
        }

        internal static void Register(GameObject go) { Compact(); s_Scene.Add(go); }

        static void Compact()
        {
            if (!s_SceneDirty) return;
            s_Scene.RemoveAll(g => g.m_Destroyed);
            s_SceneDirty = false;
        }

        /// <summary>Live GameObjects, in creation order.</summary>
        public static IReadOnlyList<GameObject> SceneObjects() { Compact(); return s_Scene.ToArray(); }

        /// <summary>Live root GameObjects, in creation order.</summary>
        public static List<GameObject> Roots()
        {
            Compact();
            var l = new List<GameObject>();
            foreach (var go in s_Scene) if (!go.m_Destroyed && go.transform.parent == null) l.Add(go);
            return l;
        }

        // ---- messages ----

        sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
            public int Order;
            public bool Ticks => FixedUpdate != null || Update != null || LateUpdate != null;
        }

        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        static Messages MessagesOf(Type t)
        {
            if (s_Messages.TryGetValue(t, out var m)) return m;
            m = new Messages
            {
                Awake = FindMessage(t, "Awake", 0), OnEnable = FindMessage(t, "OnEnable", 0), Start = FindMessage(t, "Start", 0),
                FixedUpdate = FindMessage(t, "FixedUpdate", 0), Update = FindMessage(t, "Update", 0), LateUpdate = FindMessage(t, "LateUpdate", 0),
                OnDisable = FindMessage(t, "OnDisable", 0), OnDestroy = FindMessage(t, "OnDestroy", 0),
                Order = t.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0
            };
            return s_Messages[t] = m;
        }

        /// <summary>The most derived instance method of that name and parameter count, any visibility.</summary>
        public static MethodInfo FindMessage(Type type, string name, int argc)
        {
            var key = (type, name, argc);
            if (s_Methods.TryGetValue(key, out var mi)) return mi;
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object) && mi == null; t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == argc && !m.IsGenericMethodDefinition) { mi = m; break; }
            return s_Methods[key] = mi;
        }

        internal static void Call(Object target, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException ex) { Report(ex.InnerException ?? ex, target); }
        }

        internal static void Report(Exception ex, Object context) { Debug.LogException(ex, context); }

        /// <summary>Awake on first activation, then OnEnable if enabled.</summary>
        internal static void Activate(Component c)
        {
            var m = MessagesOf(c.GetType());
            if (!c.m_Awakened)
            {
                c.m_Awakened = true;
                if (m.Ticks)
                {
                    c.m_Order = m.Order;
                    c.m_FixedUpdate = Bind(c, m.FixedUpdate); c.m_Update = Bind(c, m.Update); c.m_LateUpdate = Bind(c, m.LateUpdate);
                    int i = s_Ticking.Count;
                    while (i > 0 && s_Ticking[i - 1].m_Order > c.m_Order) i--;
                    s_Ticking.Insert(i, c);
                    s_TickDirty = true;
                }
                if (m.Ticks || m.Start != null) s_PendingStart.Add(c);
                else c.m_Started = true;
                Call(c, m.Awake);
                if (c.m_Destroyed || !c.gameObject.m_ActiveInHierarchy) return;
            }
            if (c.IsEnabledForMessages && !c.m_OnEnableCalled)
            {
                c.m_OnEnableCalled = true;
                Call(c, m.OnEnable);
            }
        }

        internal static void Deactivate(Component c)
        {
            if (!c.m_OnEnableCalled) return;
            c.m_OnEnableCalled = false;
            Call(c, MessagesOf(c.GetType()).OnDisable);
        }

        static Action Bind(Component c, MethodInfo m)
        {
            if (m == null) return null;
            if (m.ReturnType == typeof(void)) return (Action)m.CreateDelegate(typeof(Action), c);
            return () => m.Invoke(c, null);
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 8 && s_PendingStart.Count > 0; pass++)
            {
                var batch = s_PendingStart;
                s_PendingStart = new List<Component>();
                bool ran = false;
                foreach (var c in batch)
                {
                    if (c.m_Destroyed || c.m_Started) continue;
                    if (!(c.gameObject.m_ActiveInHierarchy && c.IsEnabledForMessages)) { s_PendingStart.Add(c); continue; }
                    c.m_Started = true;
                    ran = true;
                    Call(c, MessagesOf(c.GetType()).Start);
                }
                if (!ran) break;
            }
        }

        static void Tick(int phase)
        {
            if (s_TickDirty)
            {
                s_Ticking.RemoveAll(c => c.m_Destroyed);
                s_TickArray = s_Ticking.ToArray();
                s_TickDirty = false;
            }
            foreach (var c in s_TickArray)
            {
                if (c.m_Destroyed || !c.m_Started || !c.m_GameObject.m_ActiveInHierarchy || !c.IsEnabledForMessages) continue;
                var a = phase == 0 ? c.m_FixedUpdate : phase == 1 ? c.m_Update : c.m_LateUpdate;
                if (a == null) continue;
                try { a(); }
                catch (Exception ex) { Report(ex, c); }
            }
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object obj, float t)
        {
            if (!obj) return;
            if (t <= 0f)
            {
                if (obj.m_DestroyQueued) return;
                obj.m_DestroyQueued = true;
                s_DestroyQueue.Add((obj, -1f));
            }
            else s_DestroyQueue.Add((obj, Time.time + t));
        }

        static void ProcessDestroyQueue()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                var now = s_DestroyQueue.FindAll(e => e.at <= Time.time + 1e-5f);
                if (now.Count == 0) break;
                s_DestroyQueue.RemoveAll(e => e.at <= Time.time + 1e-5f);
                foreach (var e in now) DestroyNow(e.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go:
                    var all = new List<GameObject>();
                    Collect(go, all);
                    foreach (var g in all) g.m_ActiveInHierarchy = false;
                    foreach (var g in all) foreach (var c in g.m_Components.ToArray()) if (!c.m_Destroyed) Deactivate(c);
                    foreach (var g in all)
                        foreach (var c in g.m_Components.ToArray())
                            if (!c.m_Destroyed && c.m_Awakened) Call(c, MessagesOf(c.GetType()).OnDestroy);
                    foreach (var g in all)
                    {
                        foreach (var c in g.m_Components) c.m_Destroyed = true;
                        g.m_Destroyed = true;
                    }
                    go.transform.SetParentRaw(null);
                    s_SceneDirty = true;
                    s_TickDirty = true;
                    break;
                case Transform _:
                    Debug.LogError("Destroy: a Transform goes only with its GameObject");
                    return;
                case Component c:
                    Deactivate(c);
                    if (c.m_Awakened) Call(c, MessagesOf(c.GetType()).OnDestroy);
                    c.m_Destroyed = true;
                    c.gameObject?.m_Components.Remove(c);
                    s_TickDirty = true;
                    break;
                case ScriptableObject so:
                    Call(so, FindMessage(so.GetType(), "OnDisable", 0));
                    Call(so, FindMessage(so.GetType(), "OnDestroy", 0));
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var ch in go.transform.m_Children) Collect(ch.gameObject, all);
        }

    }
}
