using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ShikamaruMod
{
    // The small toolkit every effect is built from: the camera, three procedural textures,
    // particle materials, quads, particle pools and networked effect prefabs.
    public static class Fx
    {
        // Game particle shader: tint in _TintColor, optional vertex colour, soft depth fade.
        private const string ParticleShader = "Hopoo Games/FX/Cloud Remap";

        public static Texture2D Soft, Cloud, Ring;

        // Effect prefabs made here; Plugin's content pack registers them.
        public static readonly List<EffectDef> Effects = new List<EffectDef>();

        private static Mesh quad;

        /// <summary>
        /// The camera the player sees through: the scene's main camera, else the first camera rig's
        /// scene camera (rigs exist only for local viewers). Null when there is none.
        /// </summary>
        public static Camera Cam()
        {
            Camera c = Camera.main;
            if (c) return c;
            foreach (var rig in CameraRigController.readOnlyInstancesList)
                if (rig && rig.sceneCam) return rig.sceneCam;
            return null;
        }

        // Builds the shared textures once; later calls do nothing.
        public static void Prepare()
        {
            if (Soft) return;
            Soft = Make("ShikamaruSoft", 64, (x, y, r, a) =>
            {
                // Round spot: (1 - r)^2, brightest in the middle and zero at the edge.
                float k = Mathf.Clamp01(1f - r);
                return k * k;
            });
            Cloud = Make("ShikamaruCloud", 128, (x, y, r, a) =>
            {
                // Three octaves of Perlin noise eaten away towards the rim, so each puff is a
                // lumpy blot instead of a disc.
                float n = 0.55f * Mathf.PerlinNoise(x * 0.045f + 3.1f, y * 0.045f + 7.7f)
                        + 0.3f * Mathf.PerlinNoise(x * 0.11f + 11.3f, y * 0.11f + 1.9f)
                        + 0.15f * Mathf.PerlinNoise(x * 0.23f + 5.5f, y * 0.23f + 13.2f);
                float fall = Mathf.Clamp01(1f - r);
                return Mathf.Clamp01((n * 1.6f - 0.35f) * fall * 2.2f) * Mathf.SmoothStep(0f, 1f, fall * 3f);
            });
            Ring = Make("ShikamaruRing", 128, (x, y, r, a) =>
            {
                // A Gaussian band at 0.8 of the radius with a faint haze inside it.
                float band = Mathf.Exp(-Mathf.Pow((r - 0.8f) / 0.07f, 2f));
                float haze = r < 0.8f ? 0.12f * r / 0.8f : 0f;
                return Mathf.Clamp01(band + haze) * Mathf.Clamp01((1f - r) * 20f);
            });
        }

        // A white square texture whose alpha comes from f(x, y, radius 0..1 from centre, angle).
        private static Texture2D Make(string name, int size, Func<int, int, float, float, float> f)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            var px = new Color[size * size];
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c, dy = (y - c) / c;
                    px[y * size + x] = new Color(1f, 1f, 1f,
                        f(x, y, Mathf.Sqrt(dx * dx + dy * dy), Mathf.Atan2(dy, dx)));
                }
            t.SetPixels(px);
            t.Apply(true);
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        // A new additive particle material per call, tinted through _TintColor (white to begin).
        public static Material Additive(Texture tex) => Particle(tex, true, true);

        // A new alpha-blended particle material showing tex, vertex colour on.
        public static Material AlphaTex(Texture tex) => Particle(tex, false, true);

        // A new alpha-blended particle material on a white texture; vertex colour as asked.
        public static Material Transparent(bool vertexColor) => Particle(Texture2D.whiteTexture, false, vertexColor);

        /// <summary>
        /// Turns m into a soft 3D particle material and returns it: it fades where it meets
        /// geometry over 1/softness metres, draws in the given queue, and takes its colour from the
        /// vertices (particle colour over life) unless vertexColor is false (plain quads).
        /// </summary>
        public static Material Soft3D(Material m, float softness, int queue, bool vertexColor = true)
        {
            m.renderQueue = queue;
            m.SetFloat("_InvFade", softness);
            m.EnableKeyword("SOFTPARTICLES_ON");
            VertexColor(m, vertexColor);
            return m;
        }

        private static Material Particle(Texture tex, bool additive, bool vertexColor)
        {
            var m = new Material(Shader.Find(ParticleShader)) { name = additive ? "ShikamaruAdditive" : "ShikamaruTransparent" };
            m.mainTexture = tex ? tex : Texture2D.whiteTexture;
            m.SetColor("_TintColor", Color.white);
            // Additive adds the texture's light (One, One); the others blend by alpha.
            m.SetFloat("_SrcBlend", (float)(additive ? BlendMode.One : BlendMode.SrcAlpha));
            m.SetFloat("_DstBlend", (float)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
            m.SetFloat("_ZWrite", 0f);
            // Both sides draw, so cards and pools show whichever way they face.
            m.SetFloat("_Cull", (float)CullMode.Off);
            // The texture's own colour is used as is, with no remap ramp.
            m.SetFloat("_DisableRemapOn", 1f);
            m.EnableKeyword("DISABLEREMAP");
            VertexColor(m, vertexColor);
            m.renderQueue = 3000;
            return m;
        }

        private static void VertexColor(Material m, bool on)
        {
            m.SetFloat("_VertexColorOn", on ? 1f : 0f);
            m.SetFloat("_VertexAlphaOn", on ? 1f : 0f);
            if (on) { m.EnableKeyword("VERTEXCOLOR"); m.EnableKeyword("VERTEXALPHA"); }
            else { m.DisableKeyword("VERTEXCOLOR"); m.DisableKeyword("VERTEXALPHA"); }
        }

        // Linear value of the 0.5 sRGB grey that InkMesh.Mat pins as the particle tint.
        private static readonly float HalfGrey = Mathf.Pow((0.5f + 0.055f) / 1.055f, 2.4f);

        /// <summary>
        /// Packs a linear colour as vertex colour for the particle material (InkMesh's fallback):
        /// it draws 2 × vertex × _TintColor with the tint held at 0.5 grey. Alpha passes through
        /// (2 × 0.5), but the grey is an sRGB material colour and reaches the shader as 0.214, so rgb
        /// is divided by 2 × 0.214 to come out at the wanted value. Example: 0.34 packs as 0.794.
        /// Channels above 1 clip when cast to Color32.
        /// </summary>
        public static Color Enc(Color c)
        {
            float k = 1f / (2f * HalfGrey);
            return new Color(c.r * k, c.g * k, c.b * k, c.a);
        }

        /// <summary>
        /// A 1×1 quad facing -Z (towards a camera looking along +Z), white vertex colours, drawn
        /// with m and casting no shadow. Parented under parent when one is given.
        /// </summary>
        public static GameObject Quad(Transform parent, Material m, string name)
        {
            if (!quad)
            {
                quad = new Mesh { name = "ShikamaruQuad" };
                quad.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
                };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                quad.colors32 = new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
                    new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
                // Clockwise seen from -Z: bottom-left, top-left, top-right, then bottom-right.
                quad.triangles = new[] { 0, 2, 3, 0, 3, 1 };
                quad.RecalculateBounds();
            }
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// A world-space particle system that emits nothing by itself: One() places each particle.
        /// Particles fall with gravity (× Physics gravity), slow by drag, scale by size over their
        /// life and take colour from the gradient. Kept across scene loads.
        /// </summary>
        public static ParticleSystem Pool(string name, Material m, int max, float gravity, float drag,
            AnimationCurve size, Gradient color)
        {
            var go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            // Drag only: the speed limit is out of reach, and drag does not grow with size.
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.limit = 1000f;
            limit.drag = drag;
            limit.multiplyDragByParticleSize = false;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, size);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(color);
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (!r) r = go.AddComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        // Gradient through three (time, colour) keys; each colour's alpha is its alpha key.
        public static Gradient Grad(float t0, Color c0, float t1, Color c1, float t2, Color c2) =>
            Grad(new[] { t0, t1, t2 }, new[] { c0, c1, c2 });

        // Gradient through four (time, colour) keys.
        public static Gradient Grad(float t0, Color c0, float t1, Color c1, float t2, Color c2, float t3, Color c3) =>
            Grad(new[] { t0, t1, t2, t3 }, new[] { c0, c1, c2, c3 });

        private static Gradient Grad(float[] t, Color[] c)
        {
            var ck = new GradientColorKey[t.Length];
            var ak = new GradientAlphaKey[t.Length];
            for (int i = 0; i < t.Length; i++)
            {
                ck[i] = new GradientColorKey(c[i], t[i]);
                ak[i] = new GradientAlphaKey(c[i].a, t[i]);
            }
            var g = new Gradient();
            g.SetKeys(ck, ak);
            return g;
        }

        /// <summary>
        /// Emits one particle from a pool. A non-zero rot gives it a random start angle and a
        /// spin of up to ±rot degrees per second (smoke puffs); 0 keeps it upright and still.
        /// </summary>
        public static void One(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, float rot = 0f)
        {
            if (!ps) return;
            var e = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = vel,
                startSize = size,
                startLifetime = life,
                startColor = new Color32(255, 255, 255, 255)
            };
            if (rot != 0f)
            {
                e.rotation = UnityEngine.Random.Range(0f, 360f);
                e.angularVelocity = UnityEngine.Random.Range(-rot, rot);
            }
            ps.Emit(e, 1);
        }

        /// <summary>
        /// An effect prefab that follows the object it is spawned on (parented to the EffectData's
        /// root object when there is one); lower priority, so the effect budget may skip it.
        /// </summary>
        public static GameObject MakeEffect(string name, Action<GameObject> setup) =>
            MakePrefab(name, setup, true, VFXAttributes.VFXPriority.Medium);

        /// <summary>
        /// An effect prefab that always plays where it was sent, whatever the budget: for effects
        /// that carry a moment (a blast with its sound), not decoration.
        /// </summary>
        public static GameObject MakeSignal(string name, Action<GameObject> setup) =>
            MakePrefab(name, setup, false, VFXAttributes.VFXPriority.Always);

        private static GameObject MakePrefab(string name, Action<GameObject> setup, bool follow,
            VFXAttributes.VFXPriority priority)
        {
            var proto = new GameObject(name);
            var ec = proto.AddComponent<EffectComponent>();
            // The behaviours read EffectData.scale themselves (a blast radius), so the transform
            // keeps scale 1.
            ec.applyScale = false;
            ec.parentToReferencedTransform = follow;
            ec.positionAtReferencedTransform = false;
            var va = proto.AddComponent<VFXAttributes>();
            va.vfxPriority = priority;
            va.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            setup(proto);
            // Same as ShadowTools.Make: the clone is the prefab and the template goes at once.
            var prefab = PrefabAPI.InstantiateClone(proto, name, false);
            Object.DestroyImmediate(proto);
            Effects.Add(new EffectDef(prefab));
            return prefab;
        }

        // Spawns an effect at origin for every peer. A non-zero normal turns the effect to face
        // along it; value travels as the EffectData's genericFloat.
        public static void Emit(GameObject prefab, Vector3 origin, float scale, Vector3 normal, float value) =>
            EmitRoot(prefab, origin, scale, normal, value, null);

        // Same, with root as the EffectData's root object (a MakeEffect prefab follows it).
        public static void EmitRoot(GameObject prefab, Vector3 origin, float scale, Vector3 normal, float value, GameObject root)
        {
            if (!prefab) return;
            var d = new EffectData
            {
                origin = origin,
                scale = scale,
                rotation = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal),
                genericFloat = value
            };
            if (root) d.rootObject = root;
            EffectManager.SpawnEffect(prefab, d, true);
        }
    }

    /// <summary>
    /// Behaviour of an effect prefab: on start it takes the EffectData its EffectComponent was
    /// spawned with, runs Begin (which sets life and plays the effect), and removes the object
    /// once life seconds have passed.
    /// </summary>
    public abstract class FxBase : MonoBehaviour
    {
        protected float life = 1f;
        protected EffectData data;

        protected abstract void Begin();

        private void Start()
        {
            data = GetComponent<EffectComponent>().effectData;
            Begin();
            Destroy(gameObject, life);
        }
    }
}
