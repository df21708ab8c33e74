// Stand-in for Unity's UnityEngine.GameObject: a named node holding components, with a Transform,
// a layer, a tag and an active flag; activation runs Awake/OnEnable, deactivation OnDisable.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Sphere is declared here, while Unity's PrimitiveType also has Capsule, Cylinder, Cube,
    /// Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere = 0 }

    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;

        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_ActiveInHierarchy;
        [NonSerialized] internal bool m_DontDestroyOnLoad;
        [NonSerialized] internal SceneManagement.Scene m_Scene;
        /// <summary>
        /// The layer is a plain field with no range check in this stub, while Unity rejects a layer
        /// outside 0 to 31.
        /// </summary>
        public int layer;
        string m_Tag = "Untagged";

        public GameObject(string name) : this(name, typeof(Transform), true) { }

        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform), true)
        {
            foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        internal GameObject(string name, Type transformType, bool activate)
        {
            this.name = name;
            m_Scene = SceneManagement.SceneManager.GetActiveScene();
            m_Transform = (Transform)AddComponentRaw(transformType);
            Host.Register(this);
            if (activate) { m_ActiveInHierarchy = true; }
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveInHierarchy && !m_Destroyed;
        public SceneManagement.Scene scene
        {
            get
            {
                GameObject r = m_Transform.root.gameObject;
                return r.m_DontDestroyOnLoad ? SceneManagement.SceneManager.DontDestroyOnLoadScene : r.m_Scene;
            }
        }
        /// <summary>
        /// Any string is accepted as a tag in this stub, and null becomes "Untagged"; Unity throws
        /// for a tag not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            bool was = m_ActiveInHierarchy;
            RefreshActive();
            if (!was && m_ActiveInHierarchy) RunActivation();
            else if (was && !m_ActiveInHierarchy) RunDeactivation();
        }

        /// <summary>Recomputes the cached hierarchy-active flags (no messages).</summary>
        internal void RefreshActive()
        {
            Transform p = m_Transform.parent;
            m_ActiveInHierarchy = m_ActiveSelf && (p == null || p.gameObject.m_ActiveInHierarchy);
            foreach (var c in m_Transform.m_Children) c.gameObject.RefreshActive();
        }

        /// <summary>Awake (first time) and OnEnable down the tree, for what is active now.</summary>
        internal void RunActivation()
        {
            if (!m_ActiveInHierarchy || m_Destroyed) return;
            foreach (var c in m_Components.ToArray())
            {
                if (c.m_Destroyed || !m_ActiveInHierarchy) continue;
                Host.Activate(c);
            }
            foreach (var ch in m_Transform.m_Children.ToArray()) ch.gameObject.RunActivation();
        }

        internal void RunDeactivation()
        {
            if (m_ActiveInHierarchy) return;
            foreach (var c in m_Components.ToArray())
                if (!c.m_Destroyed) Host.Deactivate(c);
            foreach (var ch in m_Transform.m_Children.ToArray()) ch.gameObject.RunDeactivation();
        }

        // ---- components ----

        internal Component AddComponentRaw(Type t)
        {
            var prev = s_Constructing;
            s_Constructing = this;
            try
            {
                var c = (Component)Cloner.Create(t);
                c.m_GameObject = this;
                m_Components.Add(c);
                return c;
            }
            finally { s_Constructing = prev; }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            if (t == null || !typeof(Component).IsAssignableFrom(t) || t.IsAbstract) throw new ArgumentException("AddComponent: bad type " + t);
            if (t == typeof(RectTransform) && !(m_Transform is RectTransform)) UpgradeTransform();
            // Asking for a Transform type returns the existing Transform when it matches, and null
            // otherwise; Unity returns null for a second Transform and logs an error instead.
            if (typeof(Transform).IsAssignableFrom(t)) return t.IsInstanceOfType(m_Transform) ? m_Transform : null;
            // Only the first type of each RequireComponent is added in this stub, and an abstract
            // one is skipped; Unity adds every type the attribute names.
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null && !rc.m_Type0.IsAbstract) AddComponent(rc.m_Type0);
            if (t.Namespace == "UnityEngine.UI" && !(m_Transform is RectTransform)) UpgradeTransform();
            if (t.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(t) != null)
            {
                Debug.LogWarning("AddComponent: " + name + " holds a " + t.Name + " already, and it is one of a kind");
                return null;
            }
            var c = AddComponentRaw(t);
            if (m_ActiveInHierarchy) Host.Activate(c);
            return c;
        }

        /// <summary>Swaps the plain Transform for a RectTransform (as Unity does for UI components), keeping pose and links.</summary>
        void UpgradeTransform()
        {
            Transform old = m_Transform;
            var rt = (RectTransform)AddComponentRaw(typeof(RectTransform));
            m_Components.Remove(rt);
            m_Components[m_Components.IndexOf(old)] = rt;
            rt.m_Awakened = old.m_Awakened; rt.m_Started = true;
            rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            Transform p = old.parent;
            if (p != null) { int i = old.GetSiblingIndex(); old.SetParentRaw(null); rt.SetParentRaw(p); rt.SetSiblingIndex(i); }
            foreach (var c in old.m_Children.ToArray()) c.SetParentRaw(rt);
            m_Transform = rt;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) l.Add(t);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (includeInactive || m_ActiveInHierarchy)
            {
                var own = GetComponent<T>();
                if (own != null) return own;
            }
            foreach (var ch in m_Transform.m_Children)
            {
                var r = ch.gameObject.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            CollectChildren(includeInactive, l);
            return l.ToArray();
        }

        void CollectChildren<T>(bool includeInactive, List<T> results)
        {
            if (includeInactive || m_ActiveInHierarchy)
                foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
            foreach (var ch in m_Transform.m_Children) ch.gameObject.CollectChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.m_ActiveInHierarchy) continue;
                var r = t.gameObject.GetComponent<T>();
                if (r != null) return r;
            }
            return default;
        }

        // ---- static ----

        /// <summary>A GameObject with a MeshFilter, MeshRenderer and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            RenderPrimitives.Build(go, type);
            PhysicsPrimitives.Build(go, type);
            return go;
        }
    }
}
