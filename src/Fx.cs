/*
 * Builds procedural effect materials and textures, spawns short-lived camera-facing cards and
 * particle bursts, loads a binary model pack, estimates motion for bodies this client does not
 * drive, and defines a skill that pauses its cooldown while held. ShikaFx creates each material or
 * texture on first access and keeps it in a static field, so every later caller shares one
 * instance. Quad spawns a card and attaches a Billboard, which retints it through a property block
 * each frame and destroys it when its life ends. ShikamaruPack.Load reads the shared float and int
 * pools first, because mesh streams and clip tracks refer to them by index. ArtsSkillDef reads the
 * "Weapon" state machine to decide whether to freeze its cooldown and swap its icon.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShikamaruMod
{
    // Effects animate their tint through their own MaterialPropertyBlock, so shared
    // materials are never changed per frame.
    public static class ShikaFx
    {
        /// <summary>
        /// Lazy caches filled by the getters below. The test uses Unity's object truthiness, so a
        /// destroyed asset counts as missing and is rebuilt on the next access.
        /// </summary>
        private static Mesh kunaiMesh;
        private static Material kunaiMat;
        private static Material steel;
        private static Material flash, spark, ink, inkSoft, streak, flashSoft, zone;
        private static Texture2D streakTex, zoneTex, blot;

        /// <summary>
        /// Returns the prop mesh and, through m, a grey copy of its material. The copy is made
        /// once, so the prop's own material keeps its colour and every kunai shares the same steel
        /// material.
        /// </summary>
        public static Mesh Kunai(out Material m)
        {
            if (!kunaiMesh) kunaiMesh = Rigs.PropMesh("Props", 0, out kunaiMat);
            if (!steel)
            {
                steel = new Material(kunaiMat);
                steel.color = new Color(0.66f, 0.68f, 0.74f);
                // The specular value is set only when the copied shader exposes that property.
                if (steel.HasProperty("_SpecularStrength")) steel.SetFloat("_SpecularStrength", 0.7f);
            }
            m = steel;
            return kunaiMesh;
        }
        /// <summary>
        /// Warm white additive card material, shared by every impact flash that Impact spawns.
        /// </summary>
        public static Material Flash
        {
            get
            {
                if (!flash)
                {
                    flash = Fx.Additive(Fx.Soft);
                    flash.SetColor("_TintColor", new Color(1f, 0.97f, 0.9f, 1f));
                }
                return flash;
            }
        }
        public static Material FlashSoft
        {
            get
            {
                if (!flashSoft)
                {
                    // Same tint as Flash but built through Fx.Soft3D, so it gets its own cached
                    // instance.
                    flashSoft = Fx.Soft3D(Fx.Additive(Fx.Soft), 0.7f, 3004, false);
                    flashSoft.SetColor("_TintColor", new Color(1f, 0.97f, 0.9f, 1f));
                }
                return flashSoft;
            }
        }
        public static Material Streak
        {
            get
            {
                if (!streak)
                {
                    streak = Fx.Additive(StreakTex);
                    streak.SetColor("_TintColor", new Color(0.75f, 0.85f, 1f, 0.7f));
                }
                return streak;
            }
        }
        /// <summary>
        /// 64x16 white alpha mask. c is the distance from the middle row (about 0.067 at y=7 and 1
        /// at y=0 or 15), and f runs from 0 at x=0 to 1 at x=63. Alpha is (1-c)^2.2 * f^1.5, so the
        /// outer rows are clear, the left end is clear, and the middle row reaches about 0.86 at
        /// x=63.
        /// </summary>
        private static Texture2D StreakTex
        {
            get
            {
                if (streakTex) return streakTex;
                streakTex = new Texture2D(64, 16, TextureFormat.RGBA32, false);
                Color[] px = new Color[64 * 16];
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float c = Mathf.Abs(y / 15f * 2f - 1f), f = x / 63f;
                        px[y * 64 + x] = new Color(1, 1, 1,
                            Mathf.Pow(Mathf.Clamp01(1f - c), 2.2f) * Mathf.Pow(f, 1.5f));
                    }
                streakTex.SetPixels(px); streakTex.Apply();
                // Clamp stops the opaque right edge from bleeding into the clear left edge when
                // sampled at the border.
                streakTex.wrapMode = TextureWrapMode.Clamp;
                return streakTex;
            }
        }

        /// <summary>
        /// A white texture lets the near-black tint set the colour by itself. Queues 2988 (zone),
        /// 2989 (soft blot) and 2990 (ink) make each later layer draw over the earlier ones.
        /// </summary>
        public static Material Ink
        {
            get
            {
                if (!ink)
                {
                    ink = Fx.Transparent(false);
                    ink.mainTexture = Texture2D.whiteTexture;
                    ink.renderQueue = 2990;
                    ink.SetColor("_TintColor", new Color(0.012f, 0.012f, 0.022f, 1f));
                }
                return ink;
            }
        }
        public static Material InkSoft
        {
            get
            {
                if (!inkSoft)
                {
                    inkSoft = Fx.Transparent(false);
                    // Same tint as Ink, at alpha 0.9, but masked by the splashed Blot shape.
                    inkSoft.mainTexture = Blot;
                    inkSoft.renderQueue = 2989;
                    inkSoft.SetColor("_TintColor", new Color(0.012f, 0.012f, 0.022f, 0.9f));
                }
                return inkSoft;
            }
        }

        // Unfogged ink cloud; falls back to a plain transparent material when unavailable.
        public static Material Zone
        {
            get
            {
                if (!zone)
                {
                    zone = InkMesh.Unfogged(ZoneTex, new Color(0.002f, 0.002f, 0.008f, 0.62f), 2988);
                    // A null result from Unfogged triggers the fallback. The fallback keeps the
                    // same texture, queue and 0.62 alpha, so it still layers under the other ink
                    // materials.
                    if (!zone)
                    {
                        zone = Fx.Transparent(false);
                        zone.mainTexture = ZoneTex;
                        zone.renderQueue = 2988;
                        zone.SetColor("_TintColor", new Color(0.012f, 0.012f, 0.03f, 0.62f));
                    }
                }
                return zone;
            }
        }
        /// <summary>
        /// 192x192 mipmapped cloud mask. Coordinates are scaled so the centre (95.5) maps to 0 and
        /// the edges to about ±1. breakup wobbles the rim radius around 0.93, within roughly 0.846
        /// to 1.014. shape is 1 inside breakup-0.13 and eases to 0 at breakup. Perlin noise then
        /// scales alpha to about 0.82 to 1: the centre pixel lands in that range, while the corners
        /// (radius about 1.41) are fully clear.
        /// </summary>
        private static Texture2D ZoneTex
        {
            get
            {
                if (zoneTex) return zoneTex;
                zoneTex = new Texture2D(192, 192, TextureFormat.RGBA32, true);
                Color[] px = new Color[192 * 192];
                float centre = (192 - 1) * 0.5f;

                for (int y = 0; y < 192; y++)
                    for (int x = 0; x < 192; x++)
                    {
                        float nx = (x - centre) / centre;
                        float ny = (y - centre) / centre;
                        float radius = Mathf.Sqrt(nx * nx + ny * ny);
                        float angle = Mathf.Atan2(ny, nx);
                        float breakup = 0.93f
                            + 0.05f * Mathf.Cos(angle * 4f + 0.6f)
                            + 0.022f * Mathf.Sin(angle * 9f + 1.7f)
                            + 0.012f * Mathf.Sin(angle * 17f);
                        float shape = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(breakup - 0.13f, breakup, radius));

                        px[y * 192 + x] = new Color(1f, 1f, 1f,
                            shape * (0.82f + 0.18f * Mathf.PerlinNoise(x * 0.06f, y * 0.06f)));
                    }

                // Apply(true) also rebuilds the mip chain that was requested when the texture was
                // created.
                zoneTex.SetPixels(px); zoneTex.Apply(true);
                zoneTex.wrapMode = TextureWrapMode.Clamp;
                return zoneTex;
            }
        }
        /// <summary>
        /// 128x128 ink splash mask. r is 1 at the middle of each edge. |sin(4.5a+0.7)|^9 gives nine
        /// narrow peaks around the circle and stays continuous across the ±π seam. The rim sits
        /// near 0.56 and the peaks push it out by a further 0.2 to 0.34. Multiplying by 26 makes
        /// the edge about 2.4 pixels soft, while the centre (r=0) is fully opaque.
        /// </summary>
        private static Texture2D Blot
        {
            get
            {
                if (blot) return blot;
                blot = new Texture2D(128, 128, TextureFormat.RGBA32, true);
                Color[] px = new Color[128 * 128];
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        float dx = x - 63.5f, dy = y - 63.5f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy) / 63.5f;
                        float a = Mathf.Atan2(dy, dx);
                        float spike = Mathf.Abs(Mathf.Sin(a * 4.5f + 0.7f));
                        spike = Mathf.Pow(spike, 9f);
                        float rim = 0.56f + 0.06f * Mathf.Sin(a * 3f + 1f)
                            + 0.05f * Mathf.Sin(a * 7f) + 0.34f * spike * (0.6f + 0.4f * Mathf.Sin(a * 2f + 2f));
                        px[y * 128 + x] = new Color(1, 1, 1, Mathf.Clamp01((rim - r) * 26f));
                    }
                blot.SetPixels(px); blot.Apply(true);
                blot.wrapMode = TextureWrapMode.Clamp;
                return blot;
            }
        }

        /// <summary>
        /// Spawns a card at at and copies the arguments into a new Billboard; a null stretch
        /// becomes (1,1). Tick runs right away, so the start time, facing, scale and tint are set
        /// when the card is spawned rather than at its first LateUpdate. The Billboard is returned
        /// so the caller can change it further.
        /// </summary>
        public static Billboard Quad(Material m, Vector3 at, float size, float life,
            float roll = 0, float grow = 1f, float spin = 0,
            Vector2? stretch = null, float alphaPow = 1f)
        {
            var go = Fx.Quad(null, m, "ShikamaruFxQuad");
            go.transform.position = at;
            var b = go.AddComponent<Billboard>();
            b.size = size; b.life = life; b.roll = roll; b.grow = grow; b.spin = spin;
            b.stretch = stretch ?? Vector2.one; b.alphaPow = alphaPow;
            b.Tick();
            return b;
        }

        // Thin additive streak, brightest at its centre and tapering to both ends.
        private static Material spike;
        /// <summary>
        /// 128x16 mask with c measured across and f along, each 0 at the centre and 1 at the edges.
        /// The band's half-width is (1-f)^1.6, and alpha also fades by (1-f)^0.6. At the centre,
        /// alpha is about 1. At x=32 on the middle row, f is about 0.496, which gives
        /// (0.334-0.067)*2.2*0.663, about 0.39.
        /// </summary>
        public static Material Spike
        {
            get
            {
                if (spike) return spike;
                Texture2D t = new Texture2D(128, 16, TextureFormat.RGBA32, false);
                Color[] px = new Color[128 * 16];
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        float c = Mathf.Abs(y / 15f * 2f - 1f);          // across
                        float f = Mathf.Abs(x / 127f * 2f - 1f);         // along
                        float taper = Mathf.Pow(1f - f, 1.6f);
                        px[y * 128 + x] = new Color(1, 1, 1,
                            Mathf.Clamp01((taper - c) * 2.2f) * Mathf.Pow(1f - f, 0.6f));
                    }
                t.SetPixels(px); t.Apply();
                t.wrapMode = TextureWrapMode.Clamp;
                // The texture is held only by this material, which is cached in spike.
                spike = Fx.Additive(t);
                spike.SetColor("_TintColor", new Color(1f, 0.95f, 0.8f, 1f));
                return spike;
            }
        }

        // Warm glints tossed upward from a point.
        private static ParticleSystem glint;
        public static void Glint(Vector3 at, int n)
        {
            // The pool is created on the first call and reused afterwards. The colours passed run
            // from near white, through pale gold, to orange at zero alpha.
            if (!glint) glint = Fx.Pool("ShikamaruGlint", Fx.Soft3D(Fx.Additive(Fx.Soft), 1.2f, 3004), 300, 1.1f, 0.8f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.2f)),
                Fx.Grad(0f, new Color(1, 1, 0.97f, 1f), 0.5f, new Color(1, 0.93f, 0.72f, 0.9f), 1f, new Color(1, 0.7f, 0.35f, 0f)));
            for (int i = 0; i < n; i++)
            {
                // Adding 0.8 up biases each direction upward. The sum can never be zero, because
                // the sphere sample has length 1.
                Vector3 dir = (Random.onUnitSphere + Vector3.up * 0.8f).normalized;
                // Bursts larger than four throw glints up to 11 units per second, while small ones
                // stay within 2 to 5.
                Fx.One(glint, at, dir * Random.Range(2f, n > 4 ? 11f : 5f), Random.Range(0.03f, 0.065f),
                    Random.Range(0.16f, 0.42f), 0);
            }
        }

        private static ParticleSystem sparks;
        // A hit landing: sparks fanning back away from the impact and a pale flash there.
        // Hits on enemies flash larger and spray more sparks.
        public static void Impact(Vector3 at, Vector3 dir, bool onEnemy)
        {
            // The spark pool is built once on the first impact, in the same way as the glint pool.
            if (!sparks) sparks = Fx.Pool("ShikamaruSparks", Fx.Soft3D(Fx.Additive(Fx.Soft), 1.2f, 3004), 400, 0.8f, 1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.2f)),
                Fx.Grad(0f, new Color(1, 0.98f, 0.9f, 1f), 0.5f, new Color(1, 0.8f, 0.5f, 0.8f), 1f, new Color(1, 0.6f, 0.3f, 0f)));
            // Flash lasts 0.06 s and grows to 1.3 times its size. An alphaPow of 1.8 makes it fade
            // faster than linear: it is about 0.29 of full alpha halfway through.
            Quad(Flash, at, onEnemy ? 0.55f : 0.34f, 0.06f, 0, 1.3f, stretch: null, alphaPow: 1.8f);
            int n = onEnemy ? 9 : 5;
            for (int i = 0; i < n; i++)
            {
                // Sparks point back along -dir, with a random spread of up to 0.8 around it.
                Vector3 d = (-dir + Random.onUnitSphere * 0.8f).normalized;
                Fx.One(sparks, at, d * Random.Range(3f, 8f), Random.Range(0.035f, 0.07f),
                    Random.Range(0.12f, 0.26f), 0);
            }
        }
    }

    // Camera-facing card with a growth and fade curve over its life.
    public sealed class Billboard : MonoBehaviour
    {
        /// <summary>
        /// These settings are written by ShikaFx.Quad before the first Tick. life is in seconds,
        /// and roll and spin are in degrees and degrees per second around the view axis.
        /// </summary>
        public float size = 1f, life = 0.1f, roll = 0, grow = 1f, spin = 0, alphaPow = 1f;
        public Vector2 stretch = Vector2.one;
        /// <summary>
        /// A negative t0 marks a card that has not started yet.
        /// </summary>
        private float t0 = -1f;
        private Renderer r; private MaterialPropertyBlock mpb; private Color baseTint;

        /// <summary>
        /// The first call records the start time, renderer and base tint. k is the fraction of life
        /// used, from 0 to 1. Scale eases out: at k=0.5 the factor is 1-0.25=0.75, so with grow 1.3
        /// the size is 1.225 times size. The facing follows the camera and is left alone when no
        /// camera is found. Calling Tick twice in one frame, as Quad and LateUpdate can, does no
        /// harm.
        /// </summary>
        public void Tick()
        {
            if (t0 < 0f)
            {
                t0 = Time.time; r = GetComponent<Renderer>();
                mpb = new MaterialPropertyBlock();
                // The base tint is read once from the shared material. Each frame therefore scales
                // the original alpha rather than the previous frame's result.
                baseTint = r.sharedMaterial.GetColor("_TintColor");
            }
            float k = Mathf.Clamp01((Time.time - t0) / life);
            var cam = Fx.Cam();
            if (cam) transform.rotation = cam.transform.rotation * Quaternion.Euler(0, 0, roll + spin * (Time.time - t0));
            float s = size * Mathf.Lerp(1f, grow, 1f - (1f - k) * (1f - k));
            transform.localScale = new Vector3(s * stretch.x, s * stretch.y, 1f);
            // bright on the first instants, then a long smoky decay
            float a = Mathf.Pow(1f - k, alphaPow) * Mathf.Clamp01(k * 25f + 0.3f);
            // Tint goes through our own MPB, so the shared material is never modified.
            var c = baseTint; c.a *= a;
            mpb.SetColor("_TintColor", c);
            r.SetPropertyBlock(mpb);
            // The last frame is drawn with alpha 0 before the object is destroyed.
            if (k >= 1f) Destroy(gameObject);
        }
        private void LateUpdate() => Tick(); // billboard after the owner has aimed
    }

    // Light that fades out over a short life, then removes itself.
    public sealed class LightFade : MonoBehaviour
    {
        /// <summary>
        /// life is in seconds. The first LateUpdate records the starting intensity, which then
        /// falls linearly: with 0.15 s it is at half after 0.075 s, and the object is destroyed at
        /// 0.15 s.
        /// </summary>
        public float life = 0.15f;
        private float t0 = -1f, i0;
        private Light li;
        private void LateUpdate()
        {
            if (t0 < 0f) { t0 = Time.time; li = GetComponent<Light>(); i0 = li.intensity; }
            float k = (Time.time - t0) / life;
            li.intensity = i0 * Mathf.Clamp01(1f - k);
            if (k >= 1f) Destroy(gameObject);
        }
    }

    // Model pack reader. Layout:
    //   byte magic "HZP1", int32 version = 1,
    //   float pool table and int pool table (i32 count, count x { i32 length, i32 stride }),
    //   float planes and int planes (i32 count, then the bytes split into four planes),
    //   each pool region delta-coded with its stride,
    //   then i32 nModels records:
    //     str name
    //     i32 nBones x { str name, i32 parent, float[3] p, float[4] q, float[3] s }
    //     i32 nMeshes x { str name, byte haveTex, [str tex], i32 nCol + float[] col,
    //                     i32 pool index for v, n, uv, bw (float pools), bi, tri (int pools); -1 = none }
    //     i32 nClips x { str name, float duration, byte loop, i32 frames, i32 bones,
    //                    bones x 10 tracks { byte kind (0 const float, else float pool index) } }
    // All values little-endian; strings use BinaryReader's length-prefixed UTF-8.
    public static class ShikamaruPack
    {
        /// <summary>
        /// Reads the whole file, checks the magic and version, rebuilds every pool, then reads the
        /// model records that point into those pools. Pool arrays are handed out by reference, so
        /// meshes and tracks that use the same index share one array. A later model with the same
        /// name replaces the earlier one. Any leftover bytes throw.
        /// </summary>
        public static Dictionary<string, ModelData> Load(string file)
        {
            byte[] b = System.IO.File.ReadAllBytes(file);
            using (var r = new System.IO.BinaryReader(new System.IO.MemoryStream(b, false),
                System.Text.Encoding.UTF8))
            {
                if (r.ReadByte() != (byte)'H' || r.ReadByte() != (byte)'Z' ||
                    r.ReadByte() != (byte)'P' || r.ReadByte() != (byte)'1')
                    throw new System.IO.InvalidDataException("ShikamaruModels.bin: bad magic");
                int version = r.ReadInt32();
                if (version != 1)
                    throw new System.IO.InvalidDataException("ShikamaruModels.bin: version " + version);

                // ---- unpack the float and int pools ----
                ReadPoolTable(r, out var fLen, out var fStride);
                ReadPoolTable(r, out var iLen, out var iStride);
                // Each plane block holds every pool of its kind back to back, and at walks through
                // it one pool at a time.
                uint[] fp = ReadPlanes(r);
                uint[] ip = ReadPlanes(r);
                var fpool = new float[fLen.Length][];
                int at = 0;
                for (int i = 0; i < fLen.Length; i++)
                {
                    // Stored values are deltas, so each region is restored in place before it is
                    // copied out. BlockCopy moves the raw bits, so the float pools come back bit
                    // for bit.
                    Undelta(fp, at, fLen[i], fStride[i]);
                    var f = new float[fLen[i]];
                    System.Buffer.BlockCopy(fp, at * 4, f, 0, fLen[i] * 4);
                    fpool[i] = f; at += fLen[i];
                }
                var ipool = new int[iLen.Length][];
                at = 0;
                for (int i = 0; i < iLen.Length; i++)
                {
                    Undelta(ip, at, iLen[i], iStride[i]);
                    var q = new int[iLen[i]];
                    System.Buffer.BlockCopy(ip, at * 4, q, 0, iLen[i] * 4);
                    ipool[i] = q; at += iLen[i];
                }

                // ---- records ----
                var models = new Dictionary<string, ModelData>();
                int nModels = r.ReadInt32();
                for (int m = 0; m < nModels; m++)
                {
                    string name = r.ReadString();
                    var md = new ModelData();

                    // Each rest pose holds 3 position, 4 rotation and 3 scale floats, the same 10
                    // components that each clip animates per bone.
                    md.bones = new BoneData[r.ReadInt32()];
                    for (int i = 0; i < md.bones.Length; i++)
                    {
                        var bd = new BoneData { name = r.ReadString(), parent = r.ReadInt32() };
                        bd.rest = new PoseData { p = Floats(r, 3), q = Floats(r, 4), s = Floats(r, 3) };
                        md.bones[i] = bd;
                    }

                    md.meshes = new MeshData[r.ReadInt32()];
                    for (int i = 0; i < md.meshes.Length; i++)
                    {
                        var me = new MeshData { name = r.ReadString() };
                        // The texture name is read only when the flag byte is non-zero, and is
                        // left unset otherwise.
                        if (r.ReadByte() != 0) me.texture = r.ReadString();
                        // The colour array has a length given by the file and may be empty.
                        me.color = Floats(r, r.ReadInt32());
                        // A pool index of -1 leaves that stream null, meaning the mesh has no such
                        // data.
                        me.v  = PooledF(fpool, r.ReadInt32());
                        me.n  = PooledF(fpool, r.ReadInt32());
                        me.uv = PooledF(fpool, r.ReadInt32());
                        me.bw = PooledF(fpool, r.ReadInt32());
                        me.bi = PooledI(ipool, r.ReadInt32());
                        me.tri = PooledI(ipool, r.ReadInt32());
                        md.meshes[i] = me;
                    }

                    md.clips = new ClipData[r.ReadInt32()];
                    for (int i = 0; i < md.clips.Length; i++)
                    {
                        var cd = new ClipData
                        {
                            name = r.ReadString(),
                            duration = r.ReadSingle(),
                            loop = r.ReadByte() != 0,
                        };
                        // The bone count used here is the clip's own, read from the clip record.
                        int frames = r.ReadInt32(), bones = r.ReadInt32();
                        cd.frames = new FrameData[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            // All poses are allocated first, so the track loop below can fill them
                            // one bone component at a time.
                            var fd = new FrameData { bones = new PoseData[bones] };
                            for (int bone = 0; bone < bones; bone++)
                                fd.bones[bone] = new PoseData { p = new float[3], q = new float[4], s = new float[3] };
                            cd.frames[f] = fd;
                        }
                        // bone -> 10 component tracks
                        for (int bone = 0; bone < bones; bone++)
                            for (int c = 0; c < 10; c++)
                            {
                                // Kind 0 stores a single float used for every frame. Any other
                                // kind names a float pool, which must hold exactly one value per
                                // frame.
                                byte kind = r.ReadByte();
                                float constVal = 0f;
                                float[] track = null;
                                if (kind == 0) constVal = r.ReadSingle();
                                else
                                {
                                    track = fpool[r.ReadInt32()];
                                    if (track.Length != frames)
                                        throw new System.IO.InvalidDataException("ShikamaruModels.bin: track length " + cd.name);
                                }
                                for (int f = 0; f < frames; f++)
                                {
                                    PoseData p = cd.frames[f].bones[bone];
                                    float val = track == null ? constVal : track[f];
                                    // Components 0 to 2 are position, 3 to 6 are rotation and 7 to
                                    // 9 are scale; for example, c=5 writes q[2].
                                    if (c < 3) p.p[c] = val;
                                    else if (c < 7) p.q[c - 3] = val;
                                    else p.s[c - 7] = val;
                                }
                            }
                        md.clips[i] = cd;
                    }
                    models[name] = md;
                }
                // The stream must end exactly where the last record does.
                if (r.BaseStream.Position != b.Length)
                    throw new System.IO.InvalidDataException("ShikamaruModels.bin: trailing bytes");
                return models;
            }
        }

        // One length/stride table per pool: unpacking needs both to restore the stream.
        private static void ReadPoolTable(System.IO.BinaryReader r, out int[] len, out int[] stride)
        {
            // The table is a count followed by that many length and stride pairs, with lengths
            // counted in 4-byte words.
            int pools = r.ReadInt32();
            len = new int[pools]; stride = new int[pools];
            for (int i = 0; i < pools; i++) { len[i] = r.ReadInt32(); stride[i] = r.ReadInt32(); }
        }

        // Little-endian byte array -> uint planes, so floats keep their bit patterns.
        private static uint[] ReadPlanes(System.IO.BinaryReader r)
        {
            // n words are stored as four planes of n bytes each: all low bytes first, then the
            // second bytes, and so on. With n=2 and bytes a0 a1 b0 b1 c0 c1 d0 d1, w[0] = a0 |
            // b0<<8 | c0<<16 | d0<<24. A short read throws.
            int n = r.ReadInt32();
            byte[] c = r.ReadBytes(n * 4);
            if (c.Length != n * 4) throw new System.IO.EndOfStreamException("ShikamaruModels.bin");
            var w = new uint[n];
            for (int i = 0; i < n; i++)
                w[i] = c[i] | ((uint)c[n + i] << 8) | ((uint)c[2 * n + i] << 16) | ((uint)c[3 * n + i] << 24);
            return w;
        }

        // Inverse of the per-region first difference (element + stride mod 2^32).
        private static void Undelta(uint[] w, int start, int length, int stride)
        {
            // A stride of zero or less means the region was stored without deltas.
            if (stride <= 0) return;
            // The loop runs forward, so w[i-stride] has already been restored. With stride 3, for
            // x, y and z streams, each component adds the same component of the previous element.
            for (int i = start + stride; i < start + length; i++) w[i] += w[i - stride];
        }

        private static float[] Floats(System.IO.BinaryReader r, int n)
        {
            var f = new float[n];
            for (int i = 0; i < n; i++) f[i] = r.ReadSingle();
            return f;
        }

        /// <summary>
        /// A negative index means the stream is absent; any other index must exist in the pool.
        /// </summary>
        private static float[] PooledF(float[][] pool, int index) => index < 0 ? null : pool[index];
        private static int[] PooledI(int[][] pool, int index) => index < 0 ? null : pool[index];
    }

    /// <summary>
    /// Estimates velocity and counts jumps from position changes in FixedUpdate for bodies this
    /// client does not drive, while owned bodies read their motor directly. For attaches it on
    /// demand.
    /// </summary>
    public sealed class ShikamaruRemoteMotion : MonoBehaviour
    {
        /// <summary>
        /// Static, so setting it makes every instance, owned ones included, use the estimates.
        /// </summary>
        public static bool ForceRemote;
        private CharacterBody body;
        private CharacterMotor motor;
        private Vector3 lastPosition;
        private bool primed, wasGrounded = true;
        private Vector3 raw, smooth;
        /// <summary>
        /// A ring buffer of the last 8 vertical speeds. recentAt is the next slot to overwrite.
        /// </summary>
        private readonly float[] recentVy = new float[8];
        private int recentAt;
        public int JumpCount { get; private set; }
        /// <summary>
        /// JumpSerial only ever increases. Callers can detect a new jump by comparing it with a
        /// value they stored, even after JumpCount has been reset.
        /// </summary>
        public int JumpSerial { get; private set; }
        private float lastJumpAt = -10f;
        public float LastJumpAt => lastJumpAt;

        /// <summary>
        /// Returns null for a missing body, and otherwise the existing component or a newly added
        /// one.
        /// </summary>
        public static ShikamaruRemoteMotion For(CharacterBody b)
        {
            if (!b) return null;
            var m = b.GetComponent<ShikamaruRemoteMotion>();
            return m ? m : b.gameObject.AddComponent<ShikamaruRemoteMotion>();
        }

        private void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); }

        /// <summary>
        /// The motor's authority takes precedence, and the body's is used only when there is no
        /// motor.
        /// </summary>
        public bool Owner => motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority;
        public bool Remote => ForceRemote || !Owner;

        // Remote bodies use the velocity estimated from their position; owned ones use the motor.
        public Vector3 Velocity => Remote ? smooth : (motor ? motor.velocity : Vector3.zero);
        public Vector3 RawVelocity => Remote ? raw : (motor ? motor.velocity : Vector3.zero);
        /// <summary>
        /// Grounding comes from the motor, or from the ray probe, whether or not the body is
        /// remote.
        /// </summary>
        public bool Grounded => motor ? motor.isGrounded : Probe();
        public int Jumps => Remote ? JumpCount : (motor ? motor.jumpCount : 0);
        public bool Sprinting => body && body.isSprinting;

        // Ground check for bodies without a motor.
        private bool Probe() => body && Physics.Raycast(body.footPosition + Vector3.up * 0.3f, Vector3.down,
            0.55f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Re-enabling unprimes the estimator, so the first step after a gap only records the
        /// position instead of reporting a huge speed.
        /// </summary>
        private void OnEnable() => primed = false;

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            Vector3 p = transform.position;
            if (!primed) { primed = true; lastPosition = p; raw = smooth = Vector3.zero; return; }
            Vector3 inst = (p - lastPosition) / dt;
            lastPosition = p;
            // Above 150 units per second the move is treated as a teleport. Both estimates are
            // zeroed, and jump detection and the speed history are skipped for that step;
            // lastPosition is already updated, so the next step measures from the new place.
            if (inst.sqrMagnitude > 150f * 150f) { raw = smooth = Vector3.zero; return; }
            raw = inst;
            // Exponential smoothing: with dt=0.02, 1-e^-0.44 is about 0.36, so smooth moves about
            // a third of the way toward the new sample each step.
            smooth = Vector3.Lerp(smooth, inst, 1f - Mathf.Exp(-dt * 22f));

            bool grounded = Grounded;
            // On landing, the smoothed vertical speed snaps to the raw one, so it does not carry
            // the fall speed onward.
            if (grounded && !wasGrounded) smooth.y = inst.y;
            wasGrounded = grounded;
            // floor is the lowest of the last 8 vertical speeds before this sample, and is 0 until
            // the buffer fills.
            float floor = float.MaxValue;
            for (int i = 0; i < recentVy.Length; i++) floor = Mathf.Min(floor, recentVy[i]);
            if (grounded)
            {
                // A jump counted within the last 0.2 s survives grounded readings during takeoff.
                if (Time.time - lastJumpAt > 0.2f) JumpCount = 0;
            }
            // A jump is an upward launch well above the recent floor of vertical speed.
            else if (inst.y > 2f && inst.y - floor > 7f && Time.time - lastJumpAt > 0.25f)
            {
                JumpCount++;
                JumpSerial++;
                lastJumpAt = Time.time;
                // Filling the history with the launch speed makes the next checks compare against
                // the launch itself, so the same rise is not counted again.
                for (int i = 0; i < recentVy.Length; i++) recentVy[i] = inst.y;
            }
            recentVy[recentAt] = inst.y;
            recentAt = (recentAt + 1) % recentVy.Length;
        }
    }

    // Skill that pauses its cooldown while held and shows the held icon during the choke.
    public sealed class ArtsSkillDef : RoR2.Skills.SkillDef
    {
        /// <summary>
        /// held is the icon shown during the choke. grace is the time until which the cooldown
        /// stays hidden after an execute, and -1 means none. Both grace and hideCooldown live on
        /// the def, so every slot using this def instance sees them.
        /// </summary>
        public Sprite held;
        private float grace = -1f;

        /// <summary>
        /// Returns true while the Weapon machine is choking, in a release that has not fired, or in
        /// ShadowArts with Pending set. It returns false when there is no slot, body or machine.
        /// </summary>
        public static bool InHold(GenericSkill slot)
        {
            if (!slot || !slot.characterBody) return false;
            var m = EntityStateMachine.FindByCustomName(slot.gameObject, "Weapon");
            if (!m) return false;
            if (m.state is ShadowChoke) return true;
            if (m.state is ChokeRelease r && !r.Fired) return true;
            return m.state is ShadowArts a && a.Pending;
        }

        public override void OnExecute(GenericSkill slot)
        {
            base.OnExecute(slot);
            var b = slot.characterBody;
            var possession = b ? Possession.For(b) : null;
            // Applies only to the locally controlling player, and only when possession has at
            // least one entry; the cooldown is then hidden for 0.06 s.
            if (possession && possession.Count > 0 && b.isPlayerControlled && b.hasEffectiveAuthority)
            {
                grace = Time.time + 0.06f;
                hideCooldown = true;
            }
        }

        public override void OnFixedUpdate(GenericSkill slot, float dt)
        {
            bool holding = InHold(slot);
            var b = slot.characterBody;
            if (b && b.isPlayerControlled && b.hasEffectiveAuthority)
                hideCooldown = holding || Time.time < grace;
            // Skipping the base update while holding freezes the recharge. hideCooldown changes
            // only for the authoritative player, as in OnExecute.
            if (!holding) base.OnFixedUpdate(slot, dt);
        }

        public override Sprite GetCurrentIcon(GenericSkill slot)
        {
            if (held && slot && slot.characterBody)
            {
                var m = EntityStateMachine.FindByCustomName(slot.gameObject, "Weapon");
                // The condition parses as ShadowChoke, or a snap release that has not fired.
                // Unlike InHold, ShadowArts Pending and non-snap releases keep the normal icon.
                if (m && (m.state is ShadowChoke || m.state is ChokeRelease r && r.IsSnap && !r.Fired))
                    return held;
            }
            return base.GetCurrentIcon(slot);
        }
    }
}
