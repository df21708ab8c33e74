// Stand-in for Unity's UnityEngine.Resources, LayerMask and ScriptableObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every live object of the type, active or not (assets included).</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var o in Host.AllObjects()) if (o is T t) l.Add(t);
            return l.ToArray();
        }
    }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;

        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
    
    }

    /// <summary>Stand-in for Unity's UnityEngine.ScriptableObject: a data object made by CreateInstance.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Init();
            return so;
        }

        /// <summary>Awake and OnEnable, as Unity does on creation.</summary>
        internal void Init()
        {
            Host.Call(this, Host.FindMessage(GetType(), "Awake", 0));
            Host.Call(this, Host.FindMessage(GetType(), "OnEnable", 0));
        }
    }
}
