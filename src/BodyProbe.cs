/*
 * Ray-casts against baked copies of a character's skinned meshes, so hits follow the pose on
 * screen rather than any physics collider. Skins picks up to three renderers, Bake snapshots each
 * into one of three pooled MeshColliders, and Ray finds the nearest hit among those live slots.
 * BoneAt, Tri, Skin, At and Frame turn a hit into a bone or into a triangle frame in world space.
 * Tri and Skin both fill the shared vertex list and matrix that At reads, so At reflects whichever
 * of them ran last. Off releases the slots until the next Bake.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShikamaruMod
{
    // Hit tests against the skinned meshes the player sees, baked as they are posed.
    public static class BodyProbe
    {
        /// <summary>
        /// Parallel slots: col, mesh and src share an index, and only indices below count hold a
        /// bake from the latest Bake call.
        /// </summary>
        private static readonly MeshCollider[] col = new MeshCollider[3];
        private static readonly Mesh[] mesh = new Mesh[3];
        private static readonly SkinnedMeshRenderer[] src = new SkinnedMeshRenderer[3];
        private static GameObject root;
        private static int count;

        /// <summary>
        /// Bone weights and triangle lists per shared mesh, filled the first time BoneAt sees that
        /// mesh.
        /// </summary>
        private static readonly Dictionary<Mesh, BoneWeight[]> weights = new Dictionary<Mesh, BoneWeight[]>();
        private static readonly Dictionary<Mesh, int[]> tris = new Dictionary<Mesh, int[]>();

        // The three largest enabled skinned renderers of a reasonable size, largest first.
        public static List<SkinnedMeshRenderer> Skins(CharacterBody b)
        {
            List<SkinnedMeshRenderer> l = new List<SkinnedMeshRenderer>();
            // A missing body or model locator leaves the list empty.
            Transform m = b && b.modelLocator ? b.modelLocator.modelTransform : null;
            if (m)
            {
                foreach (SkinnedMeshRenderer s in m.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (s && s.enabled && s.sharedMesh && s.sharedMesh.vertexCount >= 60 && s.sharedMesh.vertexCount <= 24000) { l.Add(s); }
                }
            }
            // Sorted by vertex count, largest first, so if five renderers qualify the three
            // densest are kept after the trim.
            l.Sort((x, y) => y.sharedMesh.vertexCount.CompareTo(x.sharedMesh.vertexCount));
            if (l.Count > 3) { l.RemoveRange(3, l.Count - 3); }
            return l;
        }

        // Returns how many renderers are live for the coming cast.
        public static int Bake(List<SkinnedMeshRenderer> skins)
        {
            // count is reset first, so a null list or an exception leaves no slot live for Ray.
            count = 0;
            if (skins == null) { return 0; }
            try
            {
                // The probe root and its three colliders are made once and survive scene loads;
                // the meshes made here are replaced on each bake.
                if (!root)
                {
                    root = new GameObject("ShikamaruBodyProbe");
                    UnityEngine.Object.DontDestroyOnLoad(root);
                    for (int i = 0; i < 3; i++)
                    {
                        GameObject g = new GameObject("Probe" + i);
                        g.transform.SetParent(root.transform, false);
                        // Ray tests each collider directly with Collider.Raycast, which ignores
                        // layers, so this layer does not affect those hits.
                        g.layer = LayerIndex.noCollision.intVal;
                        col[i] = g.AddComponent<MeshCollider>();
                        col[i].cookingOptions = MeshColliderCookingOptions.UseFastMidphase;
                        col[i].enabled = false;
                        mesh[i] = new Mesh { name = "ShikamaruBodyBake" + i };
                    }
                }
                foreach (SkinnedMeshRenderer s in skins)
                {
                    // Renderers disabled or deactivated since Skins ran are skipped without using
                    // a slot, so slot numbers can differ from list positions.
                    if (!s || !s.enabled || !s.gameObject.activeInHierarchy || !s.sharedMesh) { continue; }
                    if (mesh[count]) { UnityEngine.Object.Destroy(mesh[count]); }
                    mesh[count] = new Mesh { name = "ShikamaruBodyBake" };
                    col[count].enabled = true;
                    // BakeMesh writes the current pose into the slot mesh in the renderer's local
                    // space, which is why the collider is then placed at the renderer's transform.
                    s.BakeMesh(mesh[count], true);
                    col[count].transform.SetPositionAndRotation(s.transform.position, s.transform.rotation);
                    col[count].transform.localScale = s.transform.lossyScale;
                    col[count].sharedMesh = null;
                    col[count].sharedMesh = mesh[count];
                    col[count].enabled = true;
                    src[count] = s;
                    if (++count >= 3) { break; }
                }
                // The colliders were moved through their transforms, so the physics scene is
                // synced before any cast reads their positions.
                if (count > 0) { Physics.SyncTransforms(); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("SHIKAMARU_SEW body probe: " + e.Message); Off(); }
            return count;
        }

        /// <summary>
        /// Returns the nearest hit within len across the live slots and the renderer baked into
        /// that slot; s converts to false when nothing was hit.
        /// </summary>
        public static bool Ray(Ray r, float len, out RaycastHit hit, out SkinnedMeshRenderer s)
        {
            hit = default(RaycastHit);
            s = null;
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit h;
                // Hits no closer than the best so far are ignored, so on equal distances the lower
                // slot wins.
                if (!col[i].Raycast(r, out h, len) || h.distance >= best) { continue; }
                best = h.distance; hit = h; s = src[i];
            }
            return s;
        }

        // The first bone weighted on the hit vertex, or else the bone nearest the hit.
        public static Transform BoneAt(SkinnedMeshRenderer s, RaycastHit h)
        {
            Mesh m = s.sharedMesh;
            Transform[] bs = s.bones;
            // Weight lookup needs a readable mesh and a triangle index from the hit; otherwise the
            // nearest-bone search below runs.
            if (m && m.isReadable && h.triangleIndex >= 0)
            {
                BoneWeight[] w;
                if (!weights.TryGetValue(m, out w))
                {
                    // Past 60 cached meshes both caches are emptied together, so they stay keyed
                    // to the same meshes.
                    if (weights.Count > 60) { weights.Clear(); tris.Clear(); }
                    weights[m] = w = m.boneWeights;
                    tris[m] = m.triangles;
                }
                int[] t = tris[m];
                int i = h.triangleIndex * 3;
                if (i + 2 < t.Length && t[i] < w.Length)
                {
                    Vector3 b = h.barycentricCoordinate;
                    // The corner with the largest barycentric weight is the vertex nearest the
                    // hit, ties going to the earlier corner; weights (0.2, 0.5, 0.3) choose the
                    // second corner.
                    int vi = b.x >= b.y && b.x >= b.z ? t[i] : b.y >= b.z ? t[i + 1] : t[i + 2];
                    // Only boneIndex0 is read; unless it names an existing bone, the search below
                    // runs.
                    int bi = w[vi].boneIndex0;
                    if (bi >= 0 && bi < bs.Length && bs[bi]) { return bs[bi]; }
                }
            }
            Transform best = null;
            float bd = 1e9f;
            foreach (Transform b in bs)
            {
                // Distance is to each segment from the joint to a child; a joint with
                // no segment falls back to its own distance, slightly penalised.
                if (!b) { continue; }
                bool seg = false;
                foreach (Transform c in b)
                {
                    Vector3 d = c.position - b.position;
                    float l = d.sqrMagnitude;
                    if (l < 1e-5f) { continue; }
                    seg = true;
                    // Projects the hit onto the joint-to-child segment, clamped to its ends; dd is
                    // the squared distance to that nearest point.
                    float t = Mathf.Clamp01(Vector3.Dot(h.point - b.position, d) / l);
                    float dd = (h.point - b.position - d * t).sqrMagnitude;
                    if (dd < bd) { bd = dd; best = b; }
                }
                if (seg) { continue; }
                // The penalty scales squared distance: a leaf joint 1 unit away scores 1.2 and
                // loses to a segment whose squared distance is 1.05.
                float j = (h.point - b.position).sqrMagnitude * 1.2f;
                if (j < bd) { bd = j; best = b; }
            }
            // With no live bones, the renderer's own transform is returned.
            return best ? best : s.transform;
        }

        // The vertex indices of triangle t on the baked copy of s, with its vertices
        // loaded for At.
        public static bool Tri(SkinnedMeshRenderer s, int t, out int a, out int b, out int c)
        {
            a = b = c = 0;
            int k = -1;
            // Finds the slot baked from s; a renderer absent from the latest Bake gives false.
            for (int i = 0; i < count; i++) { if (src[i] == s) { k = i; } }
            if (k < 0 || t < 0) { return false; }
            int[] f;
            // Triangle lists are read from the baked slot mesh but cached under the shared mesh,
            // and the cache is emptied past 60 entries.
            if (!faces.TryGetValue(s.sharedMesh, out f))
            {
                if (faces.Count > 60) { faces.Clear(); }
                faces[s.sharedMesh] = f = mesh[k].triangles;
            }
            if (t * 3 + 2 >= f.Length) { return false; }
            a = f[t * 3]; b = f[t * 3 + 1]; c = f[t * 3 + 2];
            // Loads this slot's baked vertices and transform into the state At reads, replacing
            // whatever Skin loaded.
            mesh[k].GetVertices(verts);
            toWorld = Matrix4x4.TRS(s.transform.position, s.transform.rotation, s.transform.lossyScale);
            return a < verts.Count && b < verts.Count && c < verts.Count;
        }
        private static readonly Dictionary<Mesh, int[]> faces = new Dictionary<Mesh, int[]>();

        // The mesh as it is posed right now, with its vertices loaded for At.
        private static Mesh skinMesh;
        private static Matrix4x4 toWorld;
        private static readonly List<Vector3> verts = new List<Vector3>();
        public static bool Skin(SkinnedMeshRenderer s)
        {
            if (!s || !s.enabled || !s.sharedMesh || !s.gameObject.activeInHierarchy) { return false; }
            // One reusable dynamic mesh, created on first use, holds every Skin bake.
            if (!skinMesh) { skinMesh = new Mesh { name = "ShikamaruSkin" }; skinMesh.MarkDynamic(); }
            // If the bake throws, false is returned and verts and toWorld keep what was loaded
            // before.
            try { s.BakeMesh(skinMesh, true); skinMesh.GetVertices(verts); } catch { return false; }
            toWorld = Matrix4x4.TRS(s.transform.position, s.transform.rotation, s.transform.lossyScale);
            return verts.Count > 0;
        }
        /// <summary>
        /// Indices at or past the loaded count give the origin.
        /// </summary>
        public static Vector3 At(int v) { return v < verts.Count ? toWorld.MultiplyPoint3x4(verts[v]) : Vector3.zero; }

        // Tangent, bitangent and normal of a triangle in world space; all zero when
        // the triangle is degenerate.
        public static void Frame(int a, int b, int c, SkinnedMeshRenderer s,
            out Vector3 t, out Vector3 bt, out Vector3 n)
        {
            Vector3 a0 = At(a), b0 = At(b), c0 = At(c);
            // The normal follows the winding a, b, c, and the tangent runs along edge a to b.
            n = Vector3.Cross(b0 - a0, c0 - a0);
            t = b0 - a0;
            if (n.sqrMagnitude < 1e-12f || t.sqrMagnitude < 1e-12f) { t = bt = n = Vector3.zero; return; }
            n.Normalize();
            t.Normalize();
            // n and t are unit and perpendicular, so their cross product is already unit length.
            bt = Vector3.Cross(n, t);
        }

        // A quarter of the way from the first probe's centre toward the closest
        // point of its bounds to p.
        public static Vector3 Near(Vector3 p)
        {
            if (count == 0) { return p; }
            Bounds x = col[0].bounds;
            // Uses only slot 0; a point inside its bounds is its own closest point, so centre
            // (0,0,0) and closest point (0,2,0) give (0,0.5,0).
            return Vector3.Lerp(x.center, x.ClosestPoint(p), 0.25f);
        }

        /// <summary>
        /// Debug text listing each live slot's enabled flag, world bounds, scale, baked local size
        /// and vertex count, then the queried point.
        /// </summary>
        public static string Info(Vector3 at)
        {
            string s = "";
            for (int i = 0; i < count; i++)
            {
                s += "[" + col[i].enabled + " " + col[i].bounds.center.ToString("F1") + " " + col[i].bounds.size.ToString("F1")
                   + " scale=" + col[i].transform.localScale.x.ToString("0.000") + " local=" + (mesh[i] ? mesh[i].bounds.size.ToString("F1") : "")
                   + " v=" + (mesh[i] ? mesh[i].vertexCount : 0) + "]";
            }
            return s + " at=" + at.ToString("F1");
        }

        /// <summary>
        /// Disables every collider and forgets the renderers; the baked meshes stay until the next
        /// Bake replaces them.
        /// </summary>
        public static void Off()
        {
            for (int i = 0; i < 3; i++)
            {
                if (col[i]) { col[i].enabled = false; }
                src[i] = null;
            }
            count = 0;
        }
    }
}
