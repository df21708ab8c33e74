// Stand-in for the meshes behind Unity's GameObject.CreatePrimitive: Unity-sized sphere (d 1),
// capsule (h 2, r 0.5), cylinder (h 2, r 0.5), cube (1), plane (10 x 10) and quad (1), each with
// a MeshFilter and a MeshRenderer carrying a default material. GameObject.CreatePrimitive calls
// Build (the physics part then adds the collider).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class RenderPrimitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        public static void Build(GameObject go, PrimitiveType type)
        {
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            if (!defaultMaterial) { defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" }; }
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
        }

        /// <summary>The shared mesh of a primitive type (built once).</summary>
        public static Mesh MeshFor(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m) && m) { return m; }
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Sphere: Round(v, uv, t, 0.5f, 0f, false); break;
                case PrimitiveType.Capsule: Round(v, uv, t, 0.5f, 0.5f, false); break;
                case PrimitiveType.Cylinder: Round(v, uv, t, 0.5f, 1f, true); break;
                case PrimitiveType.Cube:
                    for (int f = 0; f < 6; f++)
                    {
                        // Face normal along axis f/2 with sign; two tangents span the face.
                        Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                        Vector3 n = axes[f / 2] * (f % 2 == 0 ? 1f : -1f), a = axes[(f / 2 + 1) % 3];
                        Vector3 b = Vector3.Cross(n, a);
                        Grid(v, uv, t, n * 0.5f, a, b, 1);
                    }
                    break;
                case PrimitiveType.Plane: Grid(v, uv, t, Vector3.zero, new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, -10f), 10); break;
                default: Grid(v, uv, t, Vector3.zero, Vector3.left, Vector3.up, 1); break;   // the quad faces -z
            }
            m = new Mesh { name = type.ToString() };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            return meshes[type] = m;
        }

        // A cells-by-cells square centred on c, spanning edge vectors a and b, facing a x b.
        static void Grid(List<Vector3> v, List<Vector2> uv, List<int> t, Vector3 c, Vector3 a, Vector3 b, int cells)
        {
            int start = v.Count;
            for (int j = 0; j <= cells; j++)
            {
                for (int i = 0; i <= cells; i++)
                {
                    float u = (float)i / cells, w = (float)j / cells;
                    v.Add(c + a * (u - 0.5f) + b * (w - 0.5f));
                    uv.Add(new Vector2(u, w));
                }
            }
            for (int j = 0; j < cells; j++)
            {
                for (int i = 0; i < cells; i++)
                {
                    int k = start + j * (cells + 1) + i;
                    t.Add(k); t.Add(k + 1); t.Add(k + cells + 1);
                    t.Add(k + 1); t.Add(k + cells + 1); t.Add(k + cells + 2);
                }
            }
        }

        // Rings of latitude around y: a sphere of radius r whose halves sit halfHeight above and
        // below the middle (capsule), or with flat caps (cylinder: the rings collapse to discs).
        static void Round(List<Vector3> v, List<Vector2> uv, List<int> t, float r, float halfHeight, bool flat)
        {
            const int seg = 16, rings = 12;
            for (int j = 0; j <= rings; j++)
            {
                float lat = Mathf.PI * j / rings;                  // 0 at the top
                float y = Mathf.Cos(lat) * r, ring = Mathf.Sin(lat) * r;
                if (flat) { y = j < rings / 2 ? halfHeight : j > rings / 2 ? -halfHeight : 0f; ring = j == 0 || j == rings ? 0f : r; }
                else { y += j < rings / 2 ? halfHeight : j > rings / 2 ? -halfHeight : 0f; }
                for (int i = 0; i <= seg; i++)
                {
                    float lon = 2f * Mathf.PI * i / seg;
                    v.Add(new Vector3(Mathf.Cos(lon) * ring, y, Mathf.Sin(lon) * ring));
                    uv.Add(new Vector2((float)i / seg, 1f - (float)j / rings));
                }
            }
            for (int j = 0; j < rings; j++)
            {
                for (int i = 0; i < seg; i++)
                {
                    int k = j * (seg + 1) + i;
                    t.Add(k); t.Add(k + 1); t.Add(k + seg + 1);
                    t.Add(k + 1); t.Add(k + seg + 2); t.Add(k + seg + 1);
                }
            }
        }
    }
}
