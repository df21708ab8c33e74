/*
 * Serializable containers for model data: bones with a parent and rest pose, meshes with flat
 * vertex, normal, uv, weight, index and triangle arrays, and clips made of per-bone pose frames.
 */
namespace ShikamaruMod
{
    [System.Serializable]
    public class PoseData { public float[] p, q, s; }
    [System.Serializable]
    public class BoneData { public string name; public int parent; public PoseData rest; }
    [System.Serializable]
    public class MeshData
    {
        public string name;
        public string texture;
        public float[] color;
        public float[] v, n, uv;
        public float[] bw;
        public int[] bi;
        public int[] tri;
    }
    [System.Serializable]
    public class FrameData    { public PoseData[] bones; }
    [System.Serializable]
    public class ClipData     { public string name; public float duration; public bool loop; public FrameData[] frames; }
    [System.Serializable]
    public class ModelData    { public BoneData[] bones; public MeshData[] meshes; public ClipData[] clips; }
}
