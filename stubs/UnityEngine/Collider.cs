// Stand-in for Unity's UnityEngine.Collider and its kinds (SphereCollider, BoxCollider,
// CapsuleCollider, MeshCollider): shape data on a GameObject whose world shape follows the
// Transform (position, rotation, lossyScale). The stand-in Physics queries them.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public Collider() { Physics.Register(this); }

        public bool enabled = true;
        public bool isTrigger;

        /// <summary>The Rigidbody on this GameObject or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t; t = t.parent) { var rb = t.GetComponent<Rigidbody>(); if (rb) return rb; }
                return null;
            }
        }

        /// <summary>World-space axis-aligned box around the collider.</summary>
        public Bounds bounds => Shape().Bounds;

        /// <summary>Nearest point of the collider to p (p itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) { return Shape().Closest(position); }

        /// <summary>Ray against this collider alone (layers ignored).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!enabled || !gameObject.activeInHierarchy || !Ready) return false;
            Vector3 d = ray.direction.normalized;
            return d != Vector3.zero && Cast(ray.origin, d, maxDistance, out hitInfo);
        }

        // world shape at the transform's pose, or at a given pose of this collider's transform
        internal Shape Shape() { Transform t = transform; return Shape(t.position, t.rotation); }
        internal virtual Shape Shape(Vector3 pos, Quaternion rot) { return UnityEngine.Shape.Round(pos, pos, 0f); }
        internal virtual bool Ready => true;

        internal Vector3 At(Vector3 pos, Quaternion rot, Vector3 local) { return pos + rot * Vector3.Scale(transform.lossyScale, local); }
        internal Vector3 AbsScale { get { Vector3 s = transform.lossyScale; return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }

        /// <summary>Ray (unit direction) against the world shape.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (!Shape().Ray(o, d, 0f, max, out float t, out Vector3 n)) return false;
            hit = new RaycastHit { m_Point = o + d * t, m_Normal = n, m_Distance = t, m_Collider = this };
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Shape Shape(Vector3 pos, Quaternion rot)
        {
            Vector3 s = AbsScale;
            Vector3 c = At(pos, rot, center);
            return UnityEngine.Shape.Round(c, c, radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Shape Shape(Vector3 pos, Quaternion rot)
        {
            return UnityEngine.Shape.Box(At(pos, rot, center), rot, Vector3.Scale(AbsScale, size * 0.5f));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>Axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction = 1;

        internal override Shape Shape(Vector3 pos, Quaternion rot)
        {
            Vector3 s = AbsScale;
            float along = direction == 0 ? s.x : direction == 1 ? s.y : s.z;
            float wide = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 1 ? Mathf.Max(s.x, s.z) : Mathf.Max(s.x, s.y);
            float r = radius * wide;
            float e = Mathf.Max(0f, height * 0.5f * along - r);
            Vector3 axis = rot * (direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward);
            Vector3 c = At(pos, rot, center);
            return UnityEngine.Shape.Round(c - axis * e, c + axis * e, r);
        }
    }

    [Flags]
    public enum MeshColliderCookingOptions
    {
        CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16
    }

    /// <summary>
    /// Overlaps and sweeps use the mesh's bounds as an oriented box; rays test the triangles that the
    /// mesh had when it was assigned (like Unity's cooking), giving triangleIndex and barycentric weights.
    /// </summary>
    public class MeshCollider : Collider
    {
        [SerializeField] Mesh m_Mesh;
        public MeshColliderCookingOptions cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation
            | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices
            | MeshColliderCookingOptions.UseFastMidphase;
        Vector3[] verts;
        int[] tris;
        Mesh cooked;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set { m_Mesh = value; cooked = null; }
        }

        internal override bool Ready => m_Mesh;

        internal override Shape Shape(Vector3 pos, Quaternion rot)
        {
            Bounds b = m_Mesh ? m_Mesh.bounds : new Bounds();
            return UnityEngine.Shape.Box(At(pos, rot, b.center), rot, Vector3.Scale(AbsScale, b.extents));
        }

        void Cook()
        {
            if (cooked == m_Mesh && verts != null) return;
            cooked = m_Mesh;
            verts = m_Mesh.vertices;
            tris = m_Mesh.triangles;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Cook();
            if (tris == null || tris.Length < 3 || verts == null || verts.Length == 0) return base.Cast(o, d, max, out hit);
            // cheap reject by the bounds box first
            Shape s = Shape();
            if (s.Dist(o) > 0f && !s.Ray(o, d, 0f, max, out _, out _)) return false;
            Transform t = transform;
            Quaternion inv = Quaternion.Inverse(t.rotation);
            Vector3 sc = t.lossyScale;
            Vector3 lo = Div(inv * (o - t.position), sc), ld = Div(inv * d, sc);
            if (!UnityEngine.Shape.RayMesh(lo, ld, verts, tris, out float dist, out int tri, out Vector3 bary) || dist > max) return false;
            Vector3 nl = Vector3.Cross(verts[tris[tri * 3 + 1]] - verts[tris[tri * 3]], verts[tris[tri * 3 + 2]] - verts[tris[tri * 3]]);
            Vector3 n = (t.rotation * Div(nl, sc)).normalized;
            if (Vector3.Dot(n, d) > 0f) n = -n;
            hit = new RaycastHit { m_Point = o + d * dist, m_Normal = n, m_Distance = dist, m_Collider = this, m_Tri = tri + 1, m_Bary = bary };
            return true;
        }

        static Vector3 Div(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }
    }
}
