// Stand-in for Unity's UnityEngine.Object: base of all engine objects; "== null" means destroyed,
// Destroy is deferred to the end of the frame, Instantiate copies by Unity's serialisation rule.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyQueued;
        [NonSerialized] string m_Name = "";

        public Object()
        {
            // IDs here count up from 1 for every object, whereas Unity gives objects created at
            // runtime negative instance IDs.
            m_InstanceID = ++s_nextId;
            Host.Track(this);
        }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public int GetInstanceID() => m_InstanceID;

        public static implicit operator bool(Object o) => !(o is null) && !o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_Destroyed, bn = b is null || b.m_Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : (o is null && m_Destroyed);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- destruction ----

        /// <summary>Destroys at the end of the current frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t) => Host.QueueDestroy(obj, t);
        public static void Destroy(Object obj) => Host.QueueDestroy(obj, 0f);
        public static void DestroyImmediate(Object obj) => Host.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // ---- finding ----

        /// <summary>Live objects of the type; components only on active GameObjects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            Type type = typeof(T);
            var list = new List<T>();
            if (typeof(Component).IsAssignableFrom(type) || typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (var go in Host.SceneObjects())
                {
                    if (!go.activeInHierarchy) continue;
                    if (go is T g) list.Add(g);
                    else foreach (var c in go.m_Components) if (c is T t && !c.m_Destroyed) list.Add(t);
                }
            }
            else foreach (var o in Host.AllObjects()) if (o is T t) list.Add(t);
            return list.ToArray();
        }

        // ---- instantiation ----

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Instantiate(original, null, true, position, rotation);
    }
}
