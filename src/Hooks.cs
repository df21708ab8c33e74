/*
 * Builds and draws vertex-coloured ribbon meshes. The caller runs Clear, emits cross-sections with
 * Section, Round or LineSection (each returns the index of its first vertex), joins pairs of
 * sections with the matching Link method, then calls Apply on a Mesh. Triangles are gathered in
 * two index lists, rim and core, and core indices are placed after rim indices in one submesh.
 * LateDraw keeps draw callbacks keyed by Unity objects and runs them at most once per frame from
 * the scene camera pre-cull event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod
{
    public sealed class InkMesh
    {
        public readonly List<Vector3> v = new List<Vector3>(4096);
        public readonly List<Color32> c = new List<Color32>(4096);
        /// <summary>
        /// Triangle index lists. Apply joins them only for the upload and leaves rim as it was.
        /// </summary>
        readonly List<int> rim = new List<int>(8192), core = new List<int>(8192);
        /// <summary>
        /// Palette colours converted for the current material, refreshed by each Clear.
        /// </summary>
        Color32 inkVertex, rimVertex, lineVertex, sheenVertex;
        /// <summary>
        /// Changes to these static colours take effect at the next Clear.
        /// </summary>
        public static Color Ink = new Color(0.002f, 0.002f, 0.006f);
        public static Color RimColor = new Color(0.033f, 0.027f, 0.17f);
        public static Color LineColor = new Color(0.085f, 0.07f, 0.34f);
        public static Color Sheen = new Color(0.03f, 0.025f, 0.095f);
        public static float Tint = 1f;
        static Material mat;
        static bool fogged;
        static Shader sprite;
        static bool spriteTried;

        public void Clear()
        {
            v.Clear();
            c.Clear();
            rim.Clear();
            core.Clear();
            // Reading Mat first creates the material and sets fogged, so the vertex colours below
            // are encoded to match the chosen shader.
            var m = Mat;
            inkVertex = fogged ? (Color32)Fx.Enc(Ink) : (Color32)Ink;
            rimVertex = fogged ? (Color32)Fx.Enc(RimColor) : (Color32)RimColor;
            sheenVertex = fogged ? (Color32)Fx.Enc(Sheen) : (Color32)Sheen;
            lineVertex = fogged ? (Color32)Fx.Enc(LineColor) : (Color32)LineColor;
        }

        int Line(Vector3 p, float a)
        {
            v.Add(p);
            c.Add(WithAlpha(lineVertex, a));
            return v.Count - 1;
        }

        static Color32 WithAlpha(Color32 x, float a)
        {
            // Alpha is clamped to 0..1 and truncated, e.g. a = 0.5 gives 127.
            x.a = (byte)(Mathf.Clamp01(a) * 255f);
            return x;
        }

        public int Black(Vector3 p, float a = 1f)
        {
            v.Add(p);
            c.Add(WithAlpha(inkVertex, a));
            return v.Count - 1;
        }

        public int Indigo(Vector3 p, float a)
        {
            v.Add(p);
            c.Add(WithAlpha(rimVertex, a));
            return v.Count - 1;
        }

        public void Tri(bool isCore, int a, int b, int d)
        {
            var t = isCore ? core : rim;
            t.Add(a);
            t.Add(b);
            t.Add(d);
        }

        /// <summary>
        /// Emits triangles (a, a2, b) and (b, a2, b2), where a and b are neighbours in one section
        /// and a2 and b2 are the matching vertices of the next.
        /// </summary>
        void Quad(List<int> t, int a, int b, int a2, int b2)
        {
            t.Add(a);
            t.Add(a2);
            t.Add(b);
            t.Add(b);
            t.Add(a2);
            t.Add(b2);
        }

        /// <summary>
        /// Emits six vertices across the stroke: clear indigo edge, indigo, two black, indigo,
        /// clear indigo edge. The rim width is capped by the half width, e.g. hwL = 0.1 and rimW =
        /// 0.5 give wL = 0.142, and the black vertex lands at max(0, 0.1 - 0.114) = 0, on the
        /// centre.
        /// </summary>
        public int Section(Vector3 centre, Vector3 side, float hwL, float hwR, float rimW, float rimA, float coreA = 1f)
        {
            var k = v.Count;
            var wL = Mathf.Min(rimW, hwL * 1.3f + 0.012f);
            var wR = Mathf.Min(rimW, hwR * 1.3f + 0.012f);
            Indigo(centre - side * (hwL + wL), 0f);
            Indigo(centre - side * hwL, rimA);
            Black(centre - side * Mathf.Max(0f, hwL - wL * 0.8f), coreA);
            Black(centre + side * Mathf.Max(0f, hwR - wR * 0.8f), coreA);
            Indigo(centre + side * hwR, rimA);
            Indigo(centre + side * (hwR + wR), 0f);
            return k;
        }

        /// <summary>
        /// Both indices must be Section starts. Only the middle strip (vertices 2 to 3) goes to
        /// core.
        /// </summary>
        public void Link(int a, int b)
        {
            Quad(rim, a, a + 1, b, b + 1);
            Quad(rim, a + 1, a + 2, b + 1, b + 2);
            Quad(core, a + 2, a + 3, b + 2, b + 3);
            Quad(rim, a + 3, a + 4, b + 3, b + 4);
            Quad(rim, a + 4, a + 5, b + 4, b + 5);
        }

        static Color32 Mix(Color32 a, Color32 b, float k)
        {
            return Color32.Lerp(a, b, Mathf.Clamp01(k));
        }

        /// <summary>
        /// Emits nine vertices: two indigo on each side and five black between them. The black
        /// vertices bulge along to by r*0.85*sqrt(1 - x*x), so the centre one (x = 0) is pushed out
        /// the furthest. Inside this method the local Black hides the instance method of the same
        /// name.
        /// </summary>
        public int Round(Vector3 c, Vector3 side, Vector3 to, float r, float rimW, float rimA, float sheen, float lit, float a = 1f)
        {
            var k = v.Count;
            var w = Mathf.Min(rimW, r * 1.2f + 0.008f);
            var inn = Mathf.Max(0f, r - w * 0.8f);
            var f = to * (r * 0.85f);
            void Black(float x, float l)
            {
                v.Add(c + side * (x * inn) + f * Mathf.Sqrt(1f - x * x));
                var q = Mix(this.inkVertex, this.sheenVertex, sheen * l);
                q.a = (byte)(a * 255f);
                this.c.Add(q);
            }
            Indigo(c - side * (r + w), 0f);
            Indigo(c - side * r, rimA * a);
            Black(-0.9f, 0.06f);
            // lit picks the lit side, e.g. lit = 0.5 gives sheen weight 0 at x = -0.46 and 0.5 at
            // x = 0.46, and lit = -0.5 gives the reverse.
            Black(-0.46f, lit < 0 ? -lit : 0f);
            Black(0f, 0.3f);
            Black(0.46f, lit > 0 ? lit : 0f);
            Black(0.9f, 0.06f);
            Indigo(c + side * r, rimA * a);
            Indigo(c + side * (r + w), 0f);
            return k;
        }

        /// <summary>
        /// Both indices must be Round starts. The two outer strips on each side follow over, and
        /// the four strips across vertices 2 to 6 always go to core.
        /// </summary>
        public void RoundLink(int a, int b, bool over)
        {
            var t = over ? core : rim;
            Quad(t, a, a + 1, b, b + 1);
            Quad(t, a + 1, a + 2, b + 1, b + 2);
            Quad(t, a + 6, a + 7, b + 6, b + 7);
            Quad(t, a + 7, a + 8, b + 7, b + 8);
            for (var i = 2; i < 6; i++) Quad(core, a + i, a + i + 1, b + i, b + i + 1);
        }

        /// <summary>
        /// Four vertices: clear at both ends, alpha a at 0.45 of the half width.
        /// </summary>
        public int LineSection(Vector3 centre, Vector3 side, float hw, float a)
        {
            var k = v.Count;
            Line(centre - side * hw, 0f);
            Line(centre - side * hw * 0.45f, a);
            Line(centre + side * hw * 0.45f, a);
            Line(centre + side * hw, 0f);
            return k;
        }

        public void LineLink(int a, int b)
        {
            Quad(rim, a, a + 1, b, b + 1);
            Quad(rim, a + 1, a + 2, b + 1, b + 2);
            Quad(rim, a + 2, a + 3, b + 2, b + 3);
        }

        /// <summary>
        /// With no vertices the mesh is only cleared.
        /// </summary>
        public void Apply(Mesh m)
        {
            m.Clear();
            if (v.Count == 0) return;
            m.SetVertices(v);
            m.SetColors(c);
            var n = rim.Count;
            // Core is appended so one list holds rim then core, and it is cut off again afterwards
            // so that repeated Apply calls do not duplicate it.
            rim.AddRange(core);
            m.SetTriangles(rim, 0, false);
            rim.RemoveRange(n, rim.Count - n);
            // A fixed box 600 units wide, centred on the first vertex, replaces computed bounds.
            m.bounds = new Bounds(v[0], Vector3.one * 600f);
        }

        /// <summary>
        /// Builds the material once, but resets its colour on every read, so a new Tint applies at
        /// the next access.
        /// </summary>
        public static Material Mat
        {
            get
            {
                if (!mat)
                {
                    var s = SpriteShader();
                    if (s)
                    {
                        mat = new Material(s) { renderQueue = 2990 };
                        mat.mainTexture = Texture2D.whiteTexture;
                        fogged = false;
                    }
                    else
                    {
                        // Fallback path. fogged makes Clear send the palette through Fx.Enc before
                        // it becomes vertex colour.
                        mat = Fx.Transparent(false);
                        mat.mainTexture = Texture2D.whiteTexture;
                        mat.renderQueue = 2990;
                        mat.EnableKeyword("VERTEXCOLOR");
                        mat.EnableKeyword("VERTEXALPHA");
                        if (mat.HasProperty("_VertexColorOn")) mat.SetFloat("_VertexColorOn", 1f);
                        if (mat.HasProperty("_VertexAlphaOn")) mat.SetFloat("_VertexAlphaOn", 1f);
                        fogged = true;
                        Plugin.Log.LogWarning("SHIKAMARU_INK Sprites/Default not found, using the particle shader");
                    }
                }
                if (fogged)
                    mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                else
                    mat.color = new Color(Tint, Tint, Tint, 1f);
                return mat;
            }
        }

        /// <summary>
        /// Searches only once. A null result is cached too, so later calls never search again.
        /// </summary>
        static Shader SpriteShader()
        {
            if (spriteTried) return sprite;
            spriteTried = true;
            foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
                if (s && s.name == "Sprites/Default") { sprite = s; break; }
            if (!sprite)
            {
                // Probe: a fresh SpriteRenderer's default material supplies the shader when the
                // search finds none.
                var g = new GameObject("ShikamaruSpriteProbe");
                try
                {
                    var r = g.AddComponent<SpriteRenderer>();
                    if (r.sharedMaterial) sprite = r.sharedMaterial.shader;
                }
                catch { }
                UnityEngine.Object.Destroy(g);
            }
            return sprite;
        }

        /// <summary>
        /// Returns null when no sprite shader exists, so callers must check.
        /// </summary>
        public static Material Unfogged(Texture tex, Color linear, int queue)
        {
            var s = SpriteShader();
            if (!s) return null;
            var m = new Material(s) { renderQueue = queue, mainTexture = tex ? tex : Texture2D.whiteTexture };
            m.color = linear;
            return m;
        }
    }

    public static class LateDraw
    {
        sealed class Entry
        {
            public UnityEngine.Object o;
            public Action draw;
        }

        static readonly List<Entry> list = new List<Entry>();
        static int frame = -1;
        static bool hooked, warned;

        public static void Add(UnityEngine.Object o, Action draw)
        {
            // The pre-cull handler is subscribed once, on the first Add.
            if (!hooked)
            {
                hooked = true;
                SceneCamera.onSceneCameraPreCull += c =>
                {
                    // Pre-cull fires for each scene camera, and this guard limits Run to the first
                    // camera of each frame.
                    if (frame == Time.frameCount) return;
                    frame = Time.frameCount;
                    Run();
                };
            }
            list.Add(new Entry { o = o, draw = draw });
        }

        public static void Remove(UnityEngine.Object o)
        {
            // The cast makes this a plain reference comparison, so entries for destroyed objects
            // still match.
            for (var i = list.Count - 1; i >= 0; i--) if ((object)list[i].o == o) list.RemoveAt(i);
        }

        static void Run()
        {
            // Iterating backwards keeps RemoveAt from skipping entries. Unity's boolean test drops
            // entries whose object has been destroyed. Only the first exception is logged, and
            // later ones are caught silently.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var e = list[i];
                if (!e.o) { list.RemoveAt(i); continue; }
                try { e.draw(); } catch (Exception ex) { if (!warned) { warned = true; Plugin.Log.LogError("SHIKAMARU_DRAW " + ex); } }
            }
        }
    }
}
