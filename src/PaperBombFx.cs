/*
 * Draws the paper-bomb visuals: the tag stuck to a bombed body, its burning fuse, and the final
 * blast. Prepare registers three effect prefabs, and their behaviours call Stick, Burn and Blast
 * at the effect origin. Every emitter first calls Ensure, which lazily creates the shared
 * materials and particle pools held in static fields. Watcher polls all bodies for the Bombed buff
 * and gives each one a TagView. TagView ray-casts against the body's baked skinned mesh to pin a
 * card to a bone, rebuilds the card's mesh as it burns, and flickers near the end. Warm and
 * Prewarm exercise the same resources ahead of time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RoR2;
using UnityEngine;

namespace ShikamaruMod;

public static class PaperBombFx
{
    /// <summary>
    /// Assigned only by Prepare, so they stay null until it has run.
    /// </summary>
    public static GameObject StickFx, BurnFx, BlastFx;
    /// <summary>
    /// Filled on first read by the properties below. The `!field` checks use Unity's object test,
    /// so a destroyed material is rebuilt as well as a missing one.
    /// </summary>
    static Material tagMat, ember, fire, smoke, ring;
    static ParticleSystem sparks, burst, smokePs;
    /// <summary>
    /// Static, so WarmRender starts at most one warm-up for the whole session.
    /// </summary>
    static bool warmed;
    static GameObject vanilla;
    /// <summary>
    /// Set before the load, so a failed lookup is not retried and vanilla stays null.
    /// </summary>
    static bool vanillaTried;
    /// <summary>
    /// Time of the latest Blast and the number of full explosions spawned in the current burst;
    /// Blast resets the count after a 0.2 s gap.
    /// </summary>
    static float lastBig;
    static int bigN;

    public static void Prepare()
    {
        StickFx = Fx.MakeEffect("ShikamaruBombStick", g => g.AddComponent<StickBehaviour>());
        BurnFx = Fx.MakeEffect("ShikamaruBombBurn", g => g.AddComponent<BurnBehaviour>());
        BlastFx = Fx.MakeSignal("ShikamaruBombBlast", g => g.AddComponent<BlastBehaviour>());
    }

    /// <summary>
    /// A tinted copy of the paper texture material. The emission colour and power are set only when
    /// the shader exposes those properties.
    /// </summary>
    public static Material TagMat
    {
        get
        {
            if (!tagMat)
            {
                tagMat = new Material(Rigs.Mat("paper_bomb.png"));
                tagMat.color = new Color(0.86f, 0.82f, 0.74f);
                if (tagMat.HasProperty("_EmColor"))
                {
                    tagMat.SetColor("_EmColor", new Color(1f, 0.8f, 0.5f));
                    tagMat.SetFloat("_EmPower", 0.12f);
                }
            }
            return tagMat;
        }
    }
    /// <summary>
    /// Each getter assigns on the first read and returns the cached material after that.
    /// </summary>
    static Material Ember => ember ? ember : ember = Fx.Soft3D(Fx.Additive(Fx.Soft), 1.2f, 3004);
    static Material Fire => fire ? fire : fire = Fx.Soft3D(Fx.Additive(Fx.Soft), 1.0f, 3002);
    static Material Smoke => smoke ? smoke : smoke = Fx.Soft3D(Fx.AlphaTex(Fx.Cloud), 0.6f, 3000);
    public static Material RingM
    {
        get
        {
            if (!ring)
            {
                ring = Fx.Soft3D(Fx.Additive(Fx.Ring), 1.2f, 3004, false);
                ring.SetColor("_TintColor", new Color(1f, 0.62f, 0.25f, 0.8f));
            }
            return ring;
        }
    }

    /// <summary>
    /// Creates each of the three particle pools only when its field is missing or destroyed. Every
    /// emitter in this file calls it first, so callers need no setup order.
    /// </summary>
    static void Ensure()
    {
        if (!sparks)
            sparks = Fx.Pool("ShikamaruBombSparks", Ember, 600, 0.9f, 0.8f,
                new AnimationCurve(new Keyframe(0, 1f), new Keyframe(1, 0.25f)),
                Fx.Grad(0f, new Color(1f, 0.95f, 0.75f, 1f), 0.5f, new Color(1f, 0.55f, 0.14f, 0.9f), 1f, new Color(1f, 0.25f, 0.05f, 0f)));
        if (!burst)
            burst = Fx.Pool("ShikamaruBombFire", Fire, 500, -.2f, 4.5f,
                new AnimationCurve(new Keyframe(0, .5f), new Keyframe(.2f, 1f), new Keyframe(1, 1.5f)),
                Fx.Grad(0f, new Color(1f, 0.92f, 0.7f, 0.95f), 0.16f, new Color(1f, 0.6f, 0.2f, 0.8f), 0.5f, new Color(0.8f, 0.26f, 0.06f, 0.55f), 1f, new Color(0.2f, 0.05f, 0.02f, 0f)));
        if (!smokePs)
            smokePs = Fx.Pool("ShikamaruBombSmoke", Smoke, 220, -.1f, 2.2f,
                new AnimationCurve(new Keyframe(0, 0.55f), new Keyframe(1, 1.8f)),
                Fx.Grad(0f, new Color(0.35f, 0.27f, 0.2f, 0f), 0.1f, new Color(0.24f, 0.2f, 0.18f, 0.6f), 0.6f, new Color(0.18f, 0.16f, 0.15f, 0.4f), 1f, new Color(0.13f, 0.12f, 0.12f, 0f)));
    }

    public static void Fuse(Vector3 p)
    {
        Ensure();
        // The vector argument is a random offset inside a 0.5 sphere plus 0.8 upward, so it leans
        // upward.
        Fx.One(sparks, p, UnityEngine.Random.insideUnitSphere * .5f + Vector3.up * 0.8f,
            UnityEngine.Random.Range(0.06f, 0.11f), UnityEngine.Random.Range(0.18f, 0.34f));
    }

    public static void Stick(Vector3 p)
    {
        Ensure();
        // Ten sparks, each with a random direction on the unit sphere scaled between 1.5 and 3.5.
        for (int i = 0; i < 10; i++)
            Fx.One(sparks, p, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.5f, 3.5f),
                UnityEngine.Random.Range(0.04f, 0.07f), UnityEngine.Random.Range(0.18f, 0.30f));
    }

    public static void Burn(Vector3 p)
    {
        Ensure();
        // Six sparks jittered within 0.15 of p with purely upward vectors, then three smoke puffs.
        for (int i = 0; i < 6; i++)
            Fx.One(sparks, p + UnityEngine.Random.insideUnitSphere * .15f, Vector3.up * UnityEngine.Random.Range(0.3f, .9f),
                UnityEngine.Random.Range(0.03f, .05f), UnityEngine.Random.Range(0.3f, .5f));
        for (int i = 0; i < 3; i++)
            Fx.One(smokePs, p, Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * .2f, .3f, .8f, 30f);
    }

    /// once, for the local player: shows every effect briefly in front of the camera so the first real use does not stall
    public static void WarmRender(CharacterBody b)
    {
        // Only the first call counts, and only for a live body that has effective authority and is
        // player controlled.
        if (warmed || !b || !b.hasEffectiveAuthority || !b.isPlayerControlled) return;
        // Set before the helper object is created, so a second qualifying body cannot start
        // another warm-up.
        warmed = true;
        var o = new GameObject("ShikamaruBombWarm");
        // The helper outlives scene loads while it waits for a camera.
        DontDestroy(o);
        var w = o.AddComponent<Warm>();
        w.body = b;
    }
    static void DontDestroy(GameObject o) => UnityEngine.Object.DontDestroyOnLoad(o);

    /// <summary>
    /// Builds the pools, tries the explosion prefab and creates the tag material, all without
    /// drawing anything. Reading TagMat and discarding the result forces it to be created.
    /// </summary>
    public static void Prewarm()
    {
        Ensure();
        Vanilla();
        _ = TagMat;
    }

    static void Vanilla()
    {
        if (vanillaTried) return;
        vanillaTried = true;
        vanilla = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick");
        if (!vanilla) Plugin.Log.LogWarning("SHIKAMARU_BOMB vanilla explosion not found");
    }

    /// <summary>
    /// Emits the blast at p. k rescales the radius against 7, so r = 7 gives k = 1.55 and r = 3.5
    /// gives 0.775. Spark speed, smoke size, scrap speed and light range all scale by k.
    /// </summary>
    public static void Blast(Vector3 p, float r)
    {
        Ensure();
        float k = r / 7f * 1.55f;
        Vanilla();
        // many blasts at once share a small budget of full explosions
        if (Time.time - lastBig > .2f) bigN = 0;
        lastBig = Time.time;
        // `vanilla &&` short-circuits, so the counter only grows when the prefab exists. Twelve
        // blasts in one frame give eight full explosions, and the other four get particles only.
        if (vanilla && bigN++ < 8)
            EffectManager.SpawnEffect(vanilla, new EffectData { origin = p, scale = r * 0.62f, rotation = Quaternion.identity }, false);
        for (int i = 0; i < 24; i++)
            Fx.One(sparks, p, (UnityEngine.Random.onUnitSphere + Vector3.up * .5f).normalized * UnityEngine.Random.Range(8f, 19f) * k,
                UnityEngine.Random.Range(0.05f, .1f), UnityEngine.Random.Range(0.3f, .6f));
        for (int i = 0; i < 6; i++)
        {
            var d = UnityEngine.Random.onUnitSphere;
            // Each puff starts 0.7·k out along its own direction d and drifts along d plus 1.6
            // upward.
            Fx.One(smokePs, p + d * .7f * k, d * UnityEngine.Random.Range(1f, 2.4f) * k + Vector3.up * 1.6f,
                UnityEngine.Random.Range(1f, 1.7f) * k, UnityEngine.Random.Range(.6f, 1f), 30f);
        }
        for (int i = 0; i < 12; i++)
            Scrap.Throw(p, k);
        // A short-lived point light with no shadows, given LightFade with a life of 0.22 s.
        var lo = new GameObject("ShikamaruBombLight");
        lo.transform.position = p;
        var lt = lo.AddComponent<Light>();
        lt.type = LightType.Point; lt.range = 13f * k;
        lt.intensity = 7f;
        lt.color = new Color(1f, 0.6f, 0.25f);
        lt.shadows = LightShadows.None;
        lo.AddComponent<LightFade>().life = 0.22f;
        ShakeEmitter.CreateSimpleShakeEmitter(p, new Wave { amplitude = .55f, frequency = 22f }, .2f, 30f, true);
    }

    /// <summary>
    /// Waits 1.5 s after its first LateUpdate. On the next frame it builds the tiny tag, primes the
    /// pools and scrap, and probes the body's mesh. The tag follows the camera until frames passes
    /// 4, then the tag and the helper are destroyed, which is five LateUpdates in all. With no
    /// camera or body it keeps waiting, and it gives up 20 s after t0.
    /// </summary>
    sealed class Warm : MonoBehaviour
    {
        public CharacterBody body;
        int frames;
        GameObject tag;
        float t0 = -1f;

        void LateUpdate()
        {
            // t0 is taken on the first LateUpdate rather than at creation.
            if (t0 < 0) t0 = Time.time;
            if (Time.time - t0 < 1.5f) return;
            var c = Fx.Cam();
            if (!c || !body) { if (Time.time - t0 > 20f) Destroy(gameObject); return; }
            // Four units in front of the camera, so the objects fall inside the view.
            var p = c.transform.position + c.transform.forward * 4f;
            if (frames == 0)
            {
                // A failure here is only logged. frames still counts up outside the try, so the
                // helper is cleaned up regardless.
                try
                {
                    tag = new GameObject("ShikamaruBombWarmTag");
                    tag.transform.SetPositionAndRotation(p, c.transform.rotation);
                    tag.AddComponent<TagView>().Dummy();
                    Ensure();
                    Fx.One(sparks, p, Vector3.zero, 0.004f, .1f);
                    Fx.One(smokePs, p, Vector3.zero, 0.004f, .1f);
                    Scrap.Throw(p, 0.01f);
                    TagView.WarmProbe(body);
                }
                catch (Exception e) { Plugin.Log.LogWarning("SHIKAMARU_WARM " + e.Message); }
            }
            else if (tag) tag.transform.position = p;
            if (++frames > 4)
            {
                if (tag) Destroy(tag);
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// A flying paper scrap. All scraps share one five-vertex mesh and one material, both created
    /// by the first Throw.
    /// </summary>
    sealed class Scrap : MonoBehaviour
    {
        static Mesh m;
        static Material mat;
        Vector3 v, spin;
        float t0, life, s;

        public static void Throw(Vector3 p, float k)
        {
            if (!m)
            {
                m = new Mesh { name = "ShikamaruScrap" };
                m.vertices = new[]
                {
                    new Vector3(-0.5f,-0.4f,0), new Vector3(0.4f,-0.5f,0.06f), new Vector3(0.5f,0.35f,0),
                    new Vector3(-0.3f,0.5f,0.08f), new Vector3(0.05f,0.1f,-0.08f)
                };
                m.uv = new[] { new Vector2(0, .3f), new Vector2(1, .3f), new Vector2(1, .7f), new Vector2(0, .7f), new Vector2(.5f, .5f) };
                // Four triangles fanning around vertex 4, which sits slightly off the plane so the
                // piece is not flat.
                m.triangles = new[] { 0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0 };
                m.RecalculateNormals();
            }
            if (!mat)
            {
                // A darker copy of TagMat with stronger orange emission.
                mat = new Material(TagMat);
                mat.color = new Color(0.5f, 0.36f, 0.22f);
                if (mat.HasProperty("_EmColor")) { mat.SetColor("_EmColor", new Color(1f, .45f, .12f)); mat.SetFloat("_EmPower", .7f); }
            }
            var o = new GameObject("ShikamaruScrap");
            o.transform.SetPositionAndRotation(p + UnityEngine.Random.insideUnitSphere * .4f, UnityEngine.Random.rotation);
            o.AddComponent<MeshFilter>().sharedMesh = m;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var c = o.AddComponent<Scrap>();
            // Velocity is biased upward and scaled by k. s is both the size and a phase seed for
            // the wobble in Update.
            c.v = (UnityEngine.Random.onUnitSphere + Vector3.up * .7f) * UnityEngine.Random.Range(4f, 10f) * k;
            c.spin = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(250f, 700f);
            c.t0 = Time.time;
            c.life = UnityEngine.Random.Range(0.6f, 1.15f);
            c.s = UnityEngine.Random.Range(0.1f, 0.2f);
            o.transform.localScale = Vector3.one * c.s;
        }

        /// <summary>
        /// Each frame velocity decays by exp(−3.2·dt), so after 0.5 s about 20% of the launch speed
        /// is left, before gravity of 4.5 and a sine/cosine drift whose phase differs per piece
        /// through s. In the last 0.3 s the scale shrinks linearly, e.g. half size with 0.15 s
        /// left.
        /// </summary>
        void Update()
        {
            float t = Time.time - t0, dt = Time.deltaTime;
            if (t > life) { Destroy(gameObject); return; }
            v *= Mathf.Exp(-3.2f * dt);
            v += Vector3.down * 4.5f * dt + new Vector3(Mathf.Sin(t * 9 + s * 60), 0, Mathf.Cos(t * 8 + s * 90)) * 3f * dt;
            transform.position += v * dt;
            transform.Rotate(spin * dt, Space.World);
            transform.localScale = Vector3.one * (s * Mathf.Clamp01((life - t) / .3f));
        }
    }

    sealed class StickBehaviour : FxBase
    {
        /// <summary>
        /// Each behaviour sets its life, then runs the matching emitter at the effect's
        /// data.origin.
        /// </summary>
        protected override void Begin() { life = 0.4f; Stick(data.origin); Snd.Sfx("BombStick", gameObject); }
    }
    sealed class BurnBehaviour : FxBase
    {
        protected override void Begin() { life = 1f; Burn(data.origin); }
    }
    sealed class BlastBehaviour : FxBase
    {
        static float lastSnd;
        static int sndN;

        protected override void Begin()
        {
            life = 2f;
            // data.scale is passed as the blast radius r.
            Blast(data.origin, data.scale);
            // The same burst scheme as Blast: gaps over 0.25 s reset the count, and at most four
            // blast sounds play per burst.
            if (Time.time - lastSnd > .25f) sndN = 0;
            lastSnd = Time.time;
            if (sndN++ < 4) Snd.Sfx("BombBlast", gameObject);
        }
    }

    /// <summary>
    /// A single persistent instance. Every 0.08 s it adds a TagView for each body that has the
    /// Bombed buff and removes views whose body is gone or has lost the buff.
    /// </summary>
    public sealed class Watcher : MonoBehaviour
    {
        static Watcher inst;
        readonly Dictionary<CharacterBody, TagView> views = new();
        float next;

        public static void Install()
        {
            // Repeated calls do nothing once an instance exists.
            if (inst) return;
            var o = new GameObject("ShikamaruBombWatcher");
            UnityEngine.Object.DontDestroyOnLoad(o);
            inst = o.AddComponent<Watcher>();
        }

        void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.08f;
            // Does nothing until ShikaBuffs.Bombed is set and has an index other than None.
            if (!ShikaBuffs.Bombed || ShikaBuffs.Bombed.buffIndex == BuffIndex.None) return;
            foreach (var b in CharacterBody.readOnlyInstancesList)
                if (b && b.HasBuff(ShikaBuffs.Bombed) && !views.ContainsKey(b))
                {
                    var go = new GameObject("ShikamaruPaperBomb");
                    var v = go.AddComponent<TagView>();
                    v.Attach(b);
                    views[b] = v;
                }
            // Keys to remove are collected first because the dictionary cannot change during its
            // own enumeration. The static list is reused and cleared on each pass.
            dead.Clear();
            foreach (var kv in views)
                if (!kv.Key || !kv.Key.HasBuff(ShikaBuffs.Bombed)) dead.Add(kv.Key);
            foreach (var d in dead)
            {
                // The view may have destroyed itself already when it lost its body or anchor,
                // hence the check.
                if (views[d]) Destroy(views[d].gameObject);
                views.Remove(d);
            }
        }
        static readonly List<CharacterBody> dead = new();
    }

    public sealed class TagView : MonoBehaviour
    {
        /// <summary>
        /// Size scales the card. BurnTo is the share of the card height burnt at full burn: the
        /// line ends at y = −0.5 + 0.9 = 0.4, leaving the top tenth. LastSeconds and HissSeconds
        /// are the thresholds for the flicker and the fuse sound in LateUpdate.
        /// </summary>
        public static float Size = 1.22f, BurnTo = .9f, LastSeconds = 2.4f, HissSeconds = 1.55f;
        /// <summary>
        /// Static scratch buffers shared by every OnMesh call.
        /// </summary>
        static readonly List<Vector3> bv = new();
        static readonly List<int> bt = new();

        static Material charMat, emberMat;
        static Mesh bake;
        static Material CharMat => charMat ? charMat : charMat = new Material(Rigs.Mat(""))
        {
            color = new Color(0.05f, 0.04f, 0.035f)
        };
        static Material EmberMat
        {
            get
            {
                if (!emberMat)
                {
                    emberMat = Fx.Additive(Texture2D.whiteTexture);
                    emberMat.SetColor("_TintColor", new Color(1f, 0.5f, 0.14f, 1f));
                }
                return emberMat;
            }
        }

        /// <summary>
        /// hiss is 0 until the fuse sound starts. last turns true in the final seconds and stays
        /// true. lp and lq hold the card's pose in anchor space. lastBurn is the burn value of the
        /// last Build.
        /// </summary>
        Light fuse; float fuse0;
        uint hiss;
        bool last;
        bool dummy;
        MaterialPropertyBlock mpb;
        CharacterBody body;
        Transform anchor; // the bone the card rides
        Vector3 lp; Quaternion lq;
        float t0, w, h, nextFuse;
        Mesh mesh;
        readonly List<Vector3> v = new();
        readonly List<Vector2> uv = new();
        readonly List<int> tp = new(), tc = new(), te = new();
        float lastBurn = -1f;
        MeshRenderer mrTag;

        /// the unburnt paper above the burn line, a charred edge and a glowing ember strip along it
        void Build(float burn)
        {
            void Row(float y, float z, float off, List<int> into, int prev)
            {
                int i0 = v.Count;
                for (int i = 0; i < 2; i++)
                {
                    float x = i == 0 ? -.5f : .5f;
                    v.Add(new Vector3(x * w, y * h, z));
                    uv.Add(new Vector2(i, y + 0.5f));
                }
                if (prev >= 0) into.AddRange(new[] { prev, i0, prev + 1, prev + 1, i0, i0 + 1 });
            }
            float Z(float y) { float d = .5f - y; return -.05f * h * d * d; }
            v.Clear(); uv.Clear(); tp.Clear(); tc.Clear(); te.Clear();
            // At burn 0 the line sits at −0.48, and at burn 0.5 at −0.03, so the paper shrinks
            // from the bottom.
            float burnY = -.5f + burn * BurnTo + 0.02f;
            int prev = -1;
            for (int i = 0; i < 8; i++)
            {
                float y = Mathf.Lerp(.5f, burnY, i / 7f);
                Row(y, Z(y), 0, tp, prev);
                prev = v.Count - 2;
            }
            int p0 = -1, p1 = -1;
            for (int i = 0; i <= 10; i++)
            {
                float x = i / 10f - .5f;
                // t0 is fixed per tag, so each tag gets its own jagged edge that stays still
                // between rebuilds.
                float b = 0.012f + 0.03f * Mathf.Abs(Mathf.Sin(i * 2.7f + t0 * 3f));
                float y = burnY - b;
                int a0 = v.Count;
                v.Add(new Vector3(x * w, (burnY + 0.03f + 0.012f * Mathf.Sin(i * 1.9f)) * h, Z(burnY) - .006f));
                v.Add(new Vector3(x * w, y * h, Z(burnY) - .006f));
                uv.Add(Vector2.zero); uv.Add(Vector2.zero);
                if (p0 >= 0) tc.AddRange(new[] { p0, p0 + 1, a0, a0, p0 + 1, a0 + 1 });
                p0 = a0;
                int a1 = v.Count;
                // The ember strip sits 0.006 further out than the char strip, so it draws on top
                // of it.
                v.Add(new Vector3(x * w, (y + 0.035f + 0.012f * Mathf.Sin(i * 3.1f)) * h, Z(burnY) - .012f));
                v.Add(new Vector3(x * w, (y - 0.03f) * h, Z(burnY) - .012f));
                uv.Add(Vector2.zero); uv.Add(Vector2.zero);
                if (p1 >= 0) te.AddRange(new[] { p1, p1 + 1, a1, a1, p1 + 1, a1 + 1 });
                p1 = a1;
            }
            mesh.Clear();
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            // The three submeshes line up with the three materials set in Attach and Dummy.
            mesh.subMeshCount = 3;
            mesh.SetTriangles(tp, 0);
            mesh.SetTriangles(tc, 1);
            mesh.SetTriangles(te, 2);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // LateUpdate compares against this and rebuilds only once burn has moved on by more
            // than 0.02.
            lastBurn = burn;
        }

        public void Attach(CharacterBody b)
        {
            body = b; t0 = Time.time;
            // Card size: a radius of 1 gives sc = 1.15 × 1.22 ≈ 1.40, so w ≈ 0.73 and h ≈ 1.40.
            // The clamp keeps tiny and huge bodies within 0.8 to 2.4 before Size is applied.
            float sc = Mathf.Clamp(b.radius * 1.15f, 0.8f, 2.4f) * Size;
            w = sc * 0.52f; h = sc;
            Vector3 c = b.corePosition;
            CharacterBody enemy = null;
            float ed = float.MaxValue;
            // Finds the nearest body whose body index matches Plugin.Body. The card faces toward
            // it, or else along the bombed body's facing.
            foreach (var z in CharacterBody.readOnlyInstancesList)
                if (z && Plugin.Body && z.bodyIndex == BodyCatalog.FindBodyIndex(Plugin.Body))
                {
                    float d = (z.corePosition - c).sqrMagnitude;
                    if (d < ed) { ed = d; enemy = z; }
                }
            Vector3 dir = enemy ? enemy.corePosition - c : b.characterDirection ? b.characterDirection.forward : b.transform.forward;
            // Damping the vertical part keeps the card mostly upright. A direction shorter than
            // 0.1 falls back to world forward.
            dir.y *= 0.3f;
            dir = dir.sqrMagnitude > .01f ? dir.normalized : Vector3.forward;

            // place the card on the rendered skin; fall back to the hurtbox, then to the radius
            Vector3 c0 = b.corePosition;
            Vector3 meshPos = c0, meshN = dir;
            anchor = b.coreTransform ? b.coreTransform : b.transform;
            // Placement fallbacks: a skin hit, then the hurtbox collider point closest to a spot
            // 30 units out along dir, then core plus dir times the radius (at least 0.4). The
            // anchor switches to the hurtbox only when its point lies more than 0.1 from the core.
            if (!OnMesh(b, c0, dir, ref meshPos, ref meshN, ref anchor))
            {
                float r = Mathf.Max(b.radius, 0.4f);
                var hb = b.mainHurtBox;
                if (hb && hb.collider)
                {
                    Vector3 sp = hb.collider.ClosestPoint(c0 + dir * 30f);
                    if ((sp - c0).sqrMagnitude > .01f) { meshPos = sp; anchor = hb.transform; }
                    else meshPos = c0 + dir * r;
                }
                else meshPos = c0 + dir * r;
            }
            // Turns the normal 45% of the way toward dir, then lifts the card 0.05 off the
            // surface.
            meshN = Vector3.Slerp(meshN, dir, .45f).normalized;
            meshPos += meshN * 0.05f;
            // Bodies with a rigidbody but no character motor get pushed further out, by max(0.3,
            // 0.55 × radius).
            if (!b.characterMotor && b.rigidbody) meshPos += dir * Mathf.Max(0.3f, b.radius * 0.55f);

            // Looks along −meshN, so +z points into the body. The roll comes from the instance id:
            // id 10 gives 73 mod 26 = 21, minus 13, so 8°. Each body keeps one fixed tilt between
            // −13° and 13°.
            Quaternion wr = Quaternion.LookRotation(-meshN, Vector3.up)
                * Quaternion.Euler(0, 0, Mathf.Repeat(b.GetInstanceID() * 7.3f, 26f) - 13f);
            // Storing the pose in anchor space lets LateUpdate rebuild the world pose each frame,
            // so the card rides the animated bone.
            lp = anchor.InverseTransformPoint(meshPos);
            lq = Quaternion.Inverse(anchor.rotation) * wr;

            mesh = new Mesh { name = "ShikamaruTag" };
            // Marked dynamic because Build rewrites it as the fuse burns.
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = mrTag = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { PaperBombFx.TagMat, CharMat, EmberMat };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Build(0);

            var go = new GameObject("fuseLight");
            go.transform.SetParent(transform, false);
            // Placed near the card's lower edge, which is where the burn starts, and 0.25 outward.
            go.transform.localPosition = new Vector3(0, -0.45f * h, -0.25f);
            var lt = go.AddComponent<Light>();
            lt.type = LightType.Point; lt.range = 1.1f + sc;
            lt.intensity = fuse0 = 0.8f;
            lt.color = new Color(1f, 0.5f, 0.18f);
            lt.shadows = LightShadows.None;
            fuse = lt;
            // Called directly so the card is posed and scaled on the frame it is attached.
            LateUpdate();
        }

        /// a tiny stand-in tag used only to warm up its materials
        public void Dummy()
        {
            // dummy makes LateUpdate return at once, so Warm's placement is kept and no body is
            // needed.
            dummy = true;
            w = h = 0.004f;
            mesh = new Mesh { name = "ShikamaruTag" };
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { PaperBombFx.TagMat, CharMat, EmberMat };
            Build(0.2f);
            var lt = gameObject.AddComponent<Light>();
            lt.type = LightType.Point; lt.range = 0.3f;
            lt.intensity = 0.05f;
            lt.shadows = LightShadows.None;
        }

        /// bakes the skin so the first real use does not stall the game
        public static void WarmProbe(CharacterBody b)
        {
            Vector3 p = b.corePosition; Vector3 n = Vector3.forward; Transform anchor = b.transform;
            OnMesh(b, p, Vector3.forward, ref p, ref n, ref anchor);
        }

        // the card rides the skin: bake the rendered mesh and test its triangles
        static bool OnMesh(CharacterBody b, Vector3 c, Vector3 from, ref Vector3 pos, ref Vector3 n, ref Transform anchor)
        {
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                var model = b.modelLocator ? b.modelLocator.modelTransform : null;
                if (!model) return false;
                SkinnedMeshRenderer src = null;
                int best = 0;
                foreach (var s in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                    if (s.enabled && s.sharedMesh && s.sharedMesh.vertexCount <= 16000
                        && s.bones != null && s.bones.Length > 0 && s.sharedMesh.vertexCount > best)
                    { best = s.sharedMesh.vertexCount; src = s; }
                if (!src) return false;
                if (!bake) bake = new Mesh { name = "ShikamaruTagBake" };
                src.BakeMesh(bake, true);
                bv.Clear(); bt.Clear();
                bake.GetVertices(bv);
                Matrix4x4 l = src.transform.localToWorldMatrix, iv = l.inverse;
                // The horizontal side axis for the offset rays. If `from` is vertical it
                // normalizes to zero, and rays 3 and 4 lose their sideways shift.
                Vector3 off = Vector3.Cross(Vector3.up, from).normalized;
                float bd = float.MaxValue;
                bool hit = false;
                Vector3 place = c, nn = from;
                float rr = Mathf.Max(b.radius, 0.5f);
                // Once any ray hits, the `!hit` condition skips every later ray, including those
                // for the remaining submeshes.
                for (int sm = 0; sm < bake.subMeshCount; sm++)
                {
                    bake.GetTriangles(bt, sm);
                    // rays toward the core at several heights and to either side; the first that hits wins
                    for (int i = 0; i < 5 && !hit; i++)
                    {
                        // Height offsets in units of rr: ray 0 at −0.5, ray 1 at −0.15, ray 2 at
                        // +0.3, rays 3 and 4 at −0.3 shifted +0.3 and −0.3 sideways.
                        Vector3 o = c + from * 14f
                            + Vector3.up * (i == 2 ? .3f : i == 1 ? -.15f : i == 0 ? -.5f : -.3f) * rr
                            + off * (i == 4 ? -.3f : i == 3 ? .3f : 0f) * rr;
                        Vector3 ro = iv.MultiplyPoint3x4(o);
                        Vector3 rd = iv.MultiplyVector(-from);
                        bd = float.MaxValue;
                        // A ray–triangle test with barycentric bounds. Only the nearest hit along
                        // the current ray is kept, via bd.
                        for (int k = 0; k + 2 < bt.Count; k += 3)
                        {
                            Vector3 p0 = bv[bt[k]], e1 = bv[bt[k + 1]] - p0, e2 = bv[bt[k + 2]] - p0;
                            Vector3 pv = Vector3.Cross(rd, e2);
                            float det = Vector3.Dot(e1, pv);
                            // Triangles almost parallel to the ray give a determinant near zero
                            // and are skipped.
                            if (det > -1e-9f && det < 1e-9f) continue;
                            float idv = 1f / det;
                            Vector3 tv = ro - p0;
                            float u = Vector3.Dot(tv, pv) * idv;
                            if (u < 0f || u > 1f) continue;
                            Vector3 qv = Vector3.Cross(tv, e1);
                            float vv = Vector3.Dot(rd, qv) * idv;
                            if (vv < 0f || u + vv > 1f) continue;
                            float tt = Vector3.Dot(e2, qv) * idv;
                            // tt ≤ 0 would be behind the ray origin.
                            if (tt <= 0f || tt >= bd) continue;
                            bd = tt;
                            place = l.MultiplyPoint3x4(ro + rd * tt);
                            Vector3 wn = l.MultiplyVector(Vector3.Cross(e1, e2)).normalized;
                            // The normal is flipped so its dot with `from` is not negative,
                            // pointing back toward the side the rays came from.
                            nn = Vector3.Dot(wn, from) < 0f ? -wn : wn;
                            hit = true;
                        }
                    }
                }
                if (!hit) return false;
                // the bone that drives the nearest vertex, or else the nearest bone
                Transform bone = null;
                float nearDist = float.MaxValue;
                // Bone weights come from the shared mesh only when it is readable. Otherwise the
                // nearest bone transform in world space is used.
                bool readable = src.sharedMesh.isReadable;
                if (readable)
                {
                    int vi = -1;
                    // The hit point is moved into renderer-local space so it can be compared with
                    // the baked vertices.
                    Vector3 lh = iv.MultiplyPoint3x4(place);
                    for (int i = 0; i < bv.Count; i++)
                    {
                        float d = (bv[i] - lh).sqrMagnitude;
                        if (d < nearDist) { nearDist = d; vi = i; }
                    }
                    var ws = src.sharedMesh.boneWeights;
                    // Both the vertex index and its first bone index are bounds-checked before
                    // indexing bones.
                    if (vi >= 0 && vi < ws.Length && ws[vi].boneIndex0 < src.bones.Length)
                        bone = src.bones[ws[vi].boneIndex0];
                }
                else
                    foreach (var tr in src.bones)
                    {
                        if (!tr) continue;
                        float d = (tr.position - place).sqrMagnitude;
                        if (d < nearDist) { nearDist = d; bone = tr; }
                    }
                // An optional trace line giving the elapsed time in milliseconds, converted from
                // Stopwatch ticks.
                Combat.Trace?.Invoke("TAG ms=" + ((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency).ToString("0.0") + " " + b.name
                    + " mesh=" + src.name + " readable=" + readable
                    + " core=" + c.ToString("F2")
                    + " hit=" + place.ToString("F2") + " n=" + nn.ToString("F2")
                    + " bone=" + (bone ? bone.name : "-") + " at=" + (bone ? bone.position.ToString("F2") : "-"));
                pos = place; n = nn;
                // Without a bone the caller's anchor is kept.
                if (bone) anchor = bone;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SHIKAMARU_TAG mesh probe off for " + b.name + ": " + e.Message);
                return false;
            }
        }

        void OnDestroy()
        {
            // Frees this tag's own mesh; the shared bake mesh is left alone.
            if (mesh) Destroy(mesh);
            if (hiss != 0) AkSoundEngine.StopPlayingID(hiss, 60);
        }

        void LateUpdate()
        {
            if (dummy) return;
            // The tag removes itself once its body or anchor is gone.
            if (!body || !anchor) { Destroy(gameObject); return; }
            transform.SetPositionAndRotation(anchor.TransformPoint(lp), anchor.rotation * lq);
            // lands instead of grows
            float st = Mathf.Clamp01((Time.time - t0) / 0.14f);
            transform.localScale = Vector3.one * (1.45f - 0.45f * st);

            // Burn progress over BombSeconds, with the divisor at least 1 s. With 4 s, burn is 0.5
            // at 2 s.
            float burn = Mathf.Clamp01((Time.time - t0) / Mathf.Max(1f, Tuning.BombSeconds.Value));
            if (burn - lastBurn > 0.02f) Build(burn);
            float left = Tuning.BombSeconds.Value - (Time.time - t0);
            // hot ramps from 0 to 1 across the final LastSeconds, e.g. 0.5 with 1.2 s left. Once
            // left goes negative it stays at 1.
            float hot = left < LastSeconds ? 1f - Mathf.Clamp01(left / LastSeconds) : 0f;
            if (hot > 0f)
            {
                last = true;
                // Starts only once, when under HissSeconds, and the returned id is kept for
                // OnDestroy.
                if (hiss == 0 && left < HissSeconds) hiss = Snd.Sfx("BombFuse", gameObject);
                // the flicker quickens toward the end
                float k = (LastSeconds - left);
                // The phase is 2.5k + 2.1k² cycles, so the rate climbs as 2.5 + 4.2k per second:
                // 2.5 at the start and about 12.6 at k = 2.4. on is the square wave of that sine.
                float on = Mathf.Sin((k * 2.5f + k * k * 2.1f) * Mathf.PI * 2) > 0 ? 1f : 0f;
                mpb ??= new MaterialPropertyBlock();
                mpb.SetColor("_EmColor", new Color(1f, 0.42f, 0.16f));
                mpb.SetFloat("_EmPower", 0.12f + on * (1.6f + 1.6f * hot));
                // The block is applied only to material slot 0, the paper.
                mrTag.SetPropertyBlock(mpb, 0);
                if (fuse)
                {
                    fuse.intensity = fuse0 + on * (2f + 3f * hot);
                    fuse.range = 2.2f + h + 1.5f * hot;
                }
                // the card jumps a little before the snap
                transform.localScale *= 1f + 0.10f * on * hot;
            }

            if (Time.time >= nextFuse)
            {
                // sparks along the burn line, faster and bigger in the last seconds
                nextFuse = Time.time + (last ? .016f : .045f);
                // A random point across the card's width at the current burn-line height, 0.03
                // outward.
                var p = transform.TransformPoint(new Vector3(UnityEngine.Random.Range(-.5f, .5f) * w, (-.5f + burn * BurnTo) * h, -.03f));
                PaperBombFx.Ensure();
                Fx.One(sparks, p, Vector3.up * UnityEngine.Random.Range(0.5f, 1.3f) + UnityEngine.Random.insideUnitSphere * .35f,
                    UnityEngine.Random.Range(0.05f, .085f) * (last ? 2.5f : 1.7f), UnityEngine.Random.Range(0.25f, .46f));
                // Smoke follows roughly one spark tick in five.
                if (UnityEngine.Random.value < .22f)
                    Fx.One(smokePs, p, Vector3.up * .9f, .16f, .8f, 20f);
            }
        }
    }
}
