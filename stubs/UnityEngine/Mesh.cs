// Stand-in for Unity's UnityEngine.Mesh and BoneWeight: a holder of vertex arrays and
// per-submesh index lists, with real bounds and normal recalculation. Nothing is uploaded.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Serializable]
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] Vector3[] m_Normals = new Vector3[0];
        [SerializeField] Vector2[] m_UV = new Vector2[0];
        [SerializeField] Color[] m_Colors = new Color[0];
        [SerializeField] BoneWeight[] m_BoneWeights = new BoneWeight[0];
        [SerializeField] Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        [SerializeField] List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };
        [SerializeField] Bounds m_Bounds;
        [SerializeField] IndexFormat m_IndexFormat = IndexFormat.UInt16;

        [Serializable]
        sealed class SubMesh
        {
            public int[] indices = new int[0];
        }

        public Mesh() { name = ""; }

        public int vertexCount => m_Vertices.Length;
        /// <summary>
        /// Always true here; in Unity a mesh imported without read/write access reports false and
        /// its arrays cannot be read from script.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get => m_IndexFormat; set => m_IndexFormat = value; }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        // Arrays come back as copies, as in Unity.
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Copy(value); }
        public Color32[] colors32
        {
            get { var o = new Color32[m_Colors.Length]; for (int i = 0; i < o.Length; i++) { o[i] = m_Colors[i]; } return o; }
            set { m_Colors = new Color[value?.Length ?? 0]; for (int i = 0; i < m_Colors.Length; i++) { m_Colors[i] = value[i]; } }
        }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = Copy(value); }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        /// <summary>All submeshes' triangles in order; setting makes one submesh and recalculates bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (SubMesh s in m_SubMeshes) { all.AddRange(s.indices); }
                return all.ToArray();
            }
            set
            {
                m_SubMeshes.Clear();
                m_SubMeshes.Add(new SubMesh { indices = Checked(value) });
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count > Math.Max(0, value)) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); }
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(new SubMesh()); }
            }
        }

        int[] Checked(IList<int> idx)
        {
            var a = new int[idx?.Count ?? 0];
            for (int i = 0; i < a.Length; i++)
            {
                // An out-of-range index throws here, whereas Unity logs an error and leaves the
                // triangles unset.
                if (idx[i] < 0 || idx[i] >= m_Vertices.Length) { throw new ArgumentException("Mesh " + name + ": index " + idx[i] + " out of bounds (" + m_Vertices.Length + " vertices)"); }
                a[i] = idx[i];
            }
            return a;
        }

        SubMesh Sub(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) { throw new IndexOutOfRangeException("Mesh " + name + ": submesh " + submesh + " of " + m_SubMeshes.Count); }
            return m_SubMeshes[submesh];
        }

        /// <summary>
        /// Empty here; in Unity it only hints that the buffers will change often, so mesh data is
        /// the same either way.
        /// </summary>
        public void MarkDynamic() { }

        /// <summary>Drops vertex data and indices (one empty submesh remains).</summary>
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_UV = new Vector2[0]; m_Colors = new Color[0];
            m_BoneWeights = new BoneWeight[0];
            m_SubMeshes.Clear(); m_SubMeshes.Add(new SubMesh());
            m_Bounds = default(Bounds);
        }

        /// <summary>
        /// No vertex limit is checked here, while Unity refuses more than 65535 vertices when
        /// indexFormat is UInt16.
        /// </summary>
        public void SetVertices(List<Vector3> v) { m_Vertices = v.ToArray(); }
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(m_Vertices); }
        /// <summary>
        /// Channels other than 0 are ignored here, while Unity keeps UVs for each of its texture
        /// coordinate channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) { m_UV = uvs.ToArray(); } }
        public void SetColors(List<Color32> c) { colors32 = c.ToArray(); }

        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            Sub(submesh);
            // A fresh entry, so a clone sharing the old one is not changed.
            m_SubMeshes[submesh] = new SubMesh { indices = Checked(tris) };
            if (calculateBounds) { RecalculateBounds(); }
        }

        public void GetTriangles(List<int> into, int submesh) { into.Clear(); into.AddRange(Sub(submesh).indices); }

        /// <summary>Axis-aligned box around all vertices (empty box at the origin when there are none).</summary>
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default(Bounds); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) { b.Encapsulate(v); }
            m_Bounds = b;
        }

        /// <summary>Area-weighted vertex normals from the triangles of every submesh.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (SubMesh s in m_SubMeshes)
            {
                for (int i = 0; i + 2 < s.indices.Length; i += 3)
                {
                    int a = s.indices[i], b = s.indices[i + 1], c = s.indices[i + 2];
                    Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) { n[i] = n[i].normalized; }
            m_Normals = n;
        }

        /// <summary>Copies everything but the vertex positions and normals (used by BakeMesh).</summary>
        internal void CopyLayoutFrom(Mesh src, Vector3[] verts, Vector3[] normals)
        {
            m_Vertices = verts; m_Normals = normals;
            m_UV = Copy(src.m_UV); m_Colors = Copy(src.m_Colors);
            m_BoneWeights = Copy(src.m_BoneWeights); m_Bindposes = Copy(src.m_Bindposes);
            m_IndexFormat = src.m_IndexFormat;
            m_SubMeshes.Clear();
            foreach (SubMesh s in src.m_SubMeshes) { m_SubMeshes.Add(new SubMesh { indices = (int[])s.indices.Clone() }); }
            RecalculateBounds();
        }

        internal Vector3[] rawVertices => m_Vertices;
        internal Vector3[] rawNormals => m_Normals;
        internal BoneWeight[] rawBoneWeights => m_BoneWeights;
        internal Matrix4x4[] rawBindposes => m_Bindposes;

        public override string ToString() => name + " (" + m_Vertices.Length + " verts, " + m_SubMeshes.Count + " submeshes)";
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Back = 2 }
}
