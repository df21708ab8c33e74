// Stand-in for the mesh behind Unity's GameObject.CreatePrimitive: a Unity-sized sphere (d 1), with
// a MeshFilter and a MeshRenderer carrying a default material. GameObject.CreatePrimitive calls
// Build (the physics part then adds the collider).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class RenderPrimitives
    {
        static Mesh sphere;
        static Material defaultMaterial;

        public static void Build(GameObject go, PrimitiveType type)
        {
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            if (!defaultMaterial) { defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" }; }
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
        }

        /// <summary>The shared sphere mesh (built once).</summary>
        static Mesh MeshFor(PrimitiveType type)
        {
            if (sphere) { return sphere; }
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            Round(v, uv, t, 0.5f);
            sphere = new Mesh { name = type.ToString() };
            sphere.SetVertices(v);
            sphere.SetUVs(0, uv);
            sphere.triangles = t.ToArray();
            sphere.RecalculateNormals();
            return sphere;
        }

        // Rings of latitude around y: a sphere of radius r.
        static void Round(List<Vector3> v, List<Vector2> uv, List<int> t, float r)
        {
            const int seg = 16, rings = 12;
            for (int j = 0; j <= rings; j++)
            {
                float lat = Mathf.PI * j / rings;                  // 0 at the top
                float y = Mathf.Cos(lat) * r, ring = Mathf.Sin(lat) * r;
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
