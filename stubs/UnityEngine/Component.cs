// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour: parts attached to a
// GameObject; Behaviour.enabled toggles OnEnable/OnDisable; the frame loop sends the messages.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Components take their GameObject from GameObject.s_Constructing when built and pass every
    /// component lookup on to it; changing Behaviour.enabled calls Host.Activate or Host.Deactivate
    /// only when the value changes, the GameObject is active in the hierarchy and the component is
    /// not destroyed.
    /// </summary>
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awakened, m_Started, m_OnEnableCalled;
        [NonSerialized] internal Action m_FixedUpdate, m_Update, m_LateUpdate;
        [NonSerialized] internal int m_Order;

        public Component() { m_GameObject = GameObject.s_Constructing; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);

        /// <summary>Whether the frame loop should treat this component as enabled.</summary>
        internal virtual bool IsEnabledForMessages => true;
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject != null && m_GameObject.m_ActiveInHierarchy && !m_Destroyed)
                {
                    if (value) Host.Activate(this);
                    else Host.Deactivate(this);
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.m_ActiveInHierarchy && !m_Destroyed;
        internal override bool IsEnabledForMessages => m_Enabled;
    }

    public class MonoBehaviour : Behaviour { }
}
