// Stand-in for Unity's renderers (Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer,
// SpriteRenderer, TrailRenderer): data holders for materials, flags and property
// blocks. SkinnedMeshRenderer.BakeMesh really skins the vertices with the bone weights and bind
// poses. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps renderer settings as plain fields that can be read back. Material arrays are copied in
    /// and out, property blocks are snapshotted per material slot (-1 for all), and ToString lists
    /// them. SkinnedMeshRenderer.BakeMesh blends each vertex through up to four weighted bone
    /// matrices.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] bool m_ReceiveShadows = true;
        [NonSerialized] readonly Dictionary<int, PropertySheet> blocks = new Dictionary<int, PropertySheet>();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) { m_Materials = new Material[1]; }
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        /// <summary>Copies the block's values in for every material (-1) or one slot.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            if (block == null) { blocks.Remove(materialIndex); return; }
            var s = new PropertySheet();
            s.CopyFrom(block.values);
            blocks[materialIndex] = s;
        }

        public override string ToString()
        {
            var names = new List<string>();
            foreach (Material m in m_Materials) { names.Add(m ? m.ToString() : "null"); }
            return GetType().Name + " enabled=" + m_Enabled + " materials=[" + string.Join(", ", names) + "] shadows=" + m_CastShadows
                + (blocks.Count > 0 ? " block{" + string.Join("; ", Blocks()) + "}" : "");
        }

        IEnumerable<string> Blocks() { foreach (var p in blocks) { yield return (p.Key < 0 ? "all" : "#" + p.Key) + ": " + p.Value; } }
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] Transform m_RootBone;
        [SerializeField] bool m_UpdateWhenOffscreen;
        [SerializeField] Bounds m_LocalBounds;
        [SerializeField] bool m_HasLocalBounds;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        public bool updateWhenOffscreen { get => m_UpdateWhenOffscreen; set => m_UpdateWhenOffscreen = value; }
        /// <summary>Box in the root bone's space (the mesh bounds until set).</summary>
        public Bounds localBounds
        {
            get => m_HasLocalBounds ? m_LocalBounds : (m_Mesh ? m_Mesh.bounds : default(Bounds));
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }

        /// <summary>
        /// Skins the shared mesh into <paramref name="into"/>: each vertex goes through its bones'
        /// (bone.localToWorld * bindpose) matrices blended by weight, then into this renderer's local
        /// space (through its full transform with scale when useScale, without scale otherwise).
        /// Vertices without weights stay in mesh space. Triangles, submeshes, UVs and colours are copied.
        /// </summary>
        public void BakeMesh(Mesh into, bool useScale = false)
        {
            // Blend shapes are never applied here, while Unity's BakeMesh includes their current
            // weights.
            if (!m_Mesh) { throw new InvalidOperationException("BakeMesh: no sharedMesh on " + name); }
            Vector3[] v = m_Mesh.rawVertices, n = m_Mesh.rawNormals;
            BoneWeight[] w = m_Mesh.rawBoneWeights;
            Matrix4x4[] bind = m_Mesh.rawBindposes;
            var skin = new Matrix4x4[m_Bones.Length];
            var valid = new bool[m_Bones.Length];
            for (int i = 0; i < m_Bones.Length; i++)
            {
                valid[i] = m_Bones[i] && i < bind.Length;
                if (valid[i]) { skin[i] = m_Bones[i].localToWorldMatrix * bind[i]; }
            }
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var ov = new Vector3[v.Length];
            var on = new Vector3[n.Length == v.Length ? v.Length : 0];
            for (int i = 0; i < v.Length; i++)
            {
                if (i >= w.Length)
                {
                    ov[i] = v[i];
                    if (on.Length > 0) { on[i] = n[i]; }
                    continue;
                }
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, nn = Vector3.zero;
                float total = 0f;
                Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1);
                Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                if (total <= 0f) { ov[i] = v[i]; if (on.Length > 0) { on[i] = n[i]; } continue; }
                ov[i] = toLocal.MultiplyPoint3x4(p / total);
                if (on.Length > 0) { on[i] = toLocal.MultiplyVector(nn).normalized; }

                void Add(int bone, float weight)
                {
                    if (weight <= 0f || bone < 0 || bone >= skin.Length || !valid[bone]) { return; }
                    p += skin[bone].MultiplyPoint3x4(v[i]) * weight;
                    if (on.Length > 0) { nn += skin[bone].MultiplyVector(n[i]) * weight; }
                    total += weight;
                }
            }
            into.CopyLayoutFrom(m_Mesh, ov, on);
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        /// <summary>A fresh sprite renderer carries the default sprite material, as in Unity.</summary>
        public SpriteRenderer() { sharedMaterial = DefaultMaterial; }
        static Material defaultMaterial;
        static Material DefaultMaterial => defaultMaterial ? defaultMaterial
            : defaultMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
    }

    /// <summary>
    /// Only Stretch exists in this stub; Unity's LineTextureMode also has Tile and other modes.
    /// </summary>
    public enum LineTextureMode { Stretch = 0 }

    /// <summary>The trail's settings (no points are kept).</summary>
    public sealed class TrailRenderer : Renderer
    {
        [SerializeField] float m_Time = 5f, m_MinVertexDistance = 0.1f, m_StartWidth = 1f, m_EndWidth = 1f;
        [SerializeField] LineTextureMode m_TextureMode;

        public float time { get => m_Time; set => m_Time = value; }
        public float minVertexDistance { get => m_MinVertexDistance; set => m_MinVertexDistance = value; }
        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public LineTextureMode textureMode { get => m_TextureMode; set => m_TextureMode = value; }
    }
}
