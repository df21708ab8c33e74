// Stand-in for Unity's UnityEngine.Transform: position, rotation and scale of a GameObject in a
// parent/child hierarchy, with local/world conversions; reparenting re-runs activation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_ParentRaw;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
        [SerializeField] Vector3 m_LocalPosition;
        [SerializeField] Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] Vector3 m_LocalScale = Vector3.one;

        protected Transform() { }

        // ---- hierarchy ----

        public Transform parent => m_ParentRaw;
        public Transform root { get { var t = this; while (t.m_ParentRaw != null) t = t.m_ParentRaw; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_ParentRaw || (p != null && p.IsChildOf(this))) { if (p != null && p != m_ParentRaw) Debug.LogError("SetParent: cycle refused"); return; }
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            GameObject go = gameObject;
            bool was = go.m_ActiveInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p != null)
                {
                    Vector3 ps = p.lossyScale;
                    m_LocalScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
                }
                else m_LocalScale = ws;
            }
            go.RefreshActive();
            if (!was && go.m_ActiveInHierarchy) go.RunActivation();
            else if (was && !go.m_ActiveInHierarchy) go.RunDeactivation();
        }

        /// <summary>Links into the new parent's child list, no pose fix-up, no messages.</summary>
        internal void SetParentRaw(Transform p)
        {
            m_ParentRaw?.m_Children.Remove(this);
            m_ParentRaw = p;
            p?.m_Children.Add(this);
        }

        public bool IsChildOf(Transform p)
        {
            if (p is null) return false;
            for (var t = this; t != null; t = t.m_ParentRaw) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public int GetSiblingIndex() => m_ParentRaw != null ? m_ParentRaw.m_Children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, whereas Unity reorders root objects within
            // the scene. Likewise GetSiblingIndex gives 0 for every root, where Unity gives its
            // position among the scene's roots.
            if (m_ParentRaw == null) return;
            var l = m_ParentRaw.m_Children;
            l.Remove(this);
            l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // ---- local ----

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; } }

        // ---- world ----

        public Vector3 position
        {
            get => m_ParentRaw == null ? m_LocalPosition : m_ParentRaw.TransformPoint(m_LocalPosition);
            set => localPosition = m_ParentRaw == null ? value : m_ParentRaw.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get
            {
                Quaternion q = m_LocalRotation;
                for (var t = m_ParentRaw; t != null; t = t.m_ParentRaw) q = t.m_LocalRotation * q;
                return q;
            }
            set => localRotation = m_ParentRaw == null ? value : Quaternion.Inverse(m_ParentRaw.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_LocalScale;
                for (var t = m_ParentRaw; t != null; t = t.m_ParentRaw) s = Vector3.Scale(t.m_LocalScale, s);
                return s;
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_ParentRaw == null ? m : m_ParentRaw.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 p)
        {
            for (var t = this; t != null; t = t.m_ParentRaw) p = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, p) + t.m_LocalPosition;
            return p;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_ParentRaw != null) p = m_ParentRaw.InverseTransformPoint(p);
            return DivScale(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        static Vector3 DivScale(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        // ---- movement ----

        public void Rotate(Vector3 euler, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);

    }

    /// <summary>Stand-in for Unity's UnityEngine.RectTransform: UI layout data (anchors, size, pivot).</summary>
    public class RectTransform : Transform
    {
        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchoredPosition;
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        protected RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += Vector2.Scale(d, m_Pivot);
            }
        }

        /// <summary>Size from the parent's rect (or the screen) and the anchors, placed about the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize(), m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
    }
}
