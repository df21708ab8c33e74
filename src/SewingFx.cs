/*
 * Draws a thread-and-pool attack effect as one dynamic mesh owned by a single lazily created
 * component. Erupt seeds the shared random generator, picks a ground source, turns each target
 * into a Body sized from its hurtboxes, then lays a pool with waves of threads around it and a
 * ground lane to it; targets past PerFrame wait in a queue. Each frame Draw drains that queue,
 * pins one queued body to its baked skin, moves skin pins with the animation, and rebuilds
 * vertices, colours and two triangle lists from every live pool, stream, thread and splash before
 * uploading them.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShikamaruMod
{
    /// <summary>
    /// Threads fired at whatever the attack struck.
    /// Each victim gets a dark pool in a patch of ground around its own feet;
    /// from stakes in that pool fine dark threads run to the struck body and stop in it.
    /// Pools, streams and threads are one void-black mesh with a soft dark rim; in shade
    /// the threads also get a faint tinted rim.
    /// Drawn once a frame through LateDraw, rebuilt from scratch each time.
    /// </summary>
    public sealed class SewingFx : MonoBehaviour
    {
        /// <summary>
        /// The one live instance, made by Get on first use; once it is destroyed the Unity null
        /// check in Get fails and a fresh one is built.
        /// </summary>
        static SewingFx inst;
        /// <summary>
        /// Rebuilt from nothing every frame in Draw, so it holds no state between frames beyond
        /// what the lists below put into it.
        /// </summary>
        Mesh mesh;
        MeshRenderer mr;
        /// <summary>
        /// Share of a pool's reach that Room counts as inside, so a root sitting in the outer 15%
        /// of the rim already reads as outside the pool.
        /// </summary>
        const float EdgeLow = 0.85f;
        /// <summary>
        /// Pool radius is max(0.5, body r) plus min(PoolOutMax, PoolOut × drawing size); a victim
        /// with r = 1 and size 1 gets 1 + 1.85 = 2.85 m before any crowd shrink.
        /// </summary>
        public static float PoolOut = 1.85f;    //how far a pool reaches past the victim's radius, times its drawing size
        public static float PoolOutMax = 4.8f;  //and no more than this, however big the victim
        /// <summary>
        /// Used by MakePool when its open argument is zero or less; Opening eases in over this many
        /// seconds.
        /// </summary>
        public static float PoolOpen = 0.085f;  //time a pool takes to open
        /// <summary>
        /// Seconds a pool takes to fade once past its until time; Draw drops the pool only after
        /// this too has run out.
        /// </summary>
        public static float PoolClose = 0.26f;
        public static float RootIn = 0.7f;      //roots of the later waves sit between RootIn and RootOut of the pool's reach
        public static float RootOut = 0.82f;
        public static float RootFirst = 0.62f;  //the first wave's roots sit between RootFirst and RootIn, further in
        /// <summary>
        /// Claws add at most SpikeOut times the current opening to a pool's edge fraction, and Disk
        /// draws them only on pools with at least 16 rays.
        /// </summary>
        public static float SpikeOut = 0.24f;
        public static float PoolRim = 0.055f,  //soft dark rim around pools and streams
                            PoolRimA = 0.7f;
        public static float FootLen = 0.6f,    //each thread leaves the ground bent back along its foot direction; the bend is gone by u = FootU
                            FootU = 0.17f;
        public static float Flare = 1.7f;      //a thread is widest where it leaves the ground and pinches down toward the creature
        /// <summary>
        /// Trace-only counters over every drawn frame of a pooled thread: frames checked, frames
        /// with the root outside its pool, and the least room seen. Draw reports and resets them
        /// once nothing is left to draw.
        /// </summary>
        int checkN, checkOut;
        float checkMin = 99f;
        /// <summary>
        /// Alpha of the tinted thread rim, set in Erupt from how shaded the caster stands: 0 at a
        /// shade fraction of 0.75 or less, up to 0.4 at 0.95; a fraction of 0.85 gives 0.2.
        /// </summary>
        float rimA;

        public static float LaneWidth = 0.1f;    //the ground lane to each victim
        public static float SheetWidth = 0.34f;  //the field's streams; half of it off a wall
        /// <summary>
        /// With these defaults the waves land at 0.09, 0.18 and 0.27 s after the cast and every
        /// body thread starts pulling back at 0.77 s, plus a little jitter.
        /// </summary>
        public static float FirstStab = 0.09f, WaveGap = 0.09f, HoldAfter = 0.5f;   //three waves of threads, then the hold before they pull back
        public static float RetractTime = 0.17f;              //how long threads take to pull back
        public static float Width = 0.08f, Pierce = 0.6f,
                            FieldWidth = 0.06f, StreamSpeed = 75f;
        /// <summary>
        /// Threads per ordinary victim when there are at most six victims, and threads scattered
        /// along the field's streams; Around and Field cut both in a crowd.
        /// </summary>
        public static int CordsPerVictim = 12,
                          FieldCords = 20;
        /// <summary>
        /// Most points a body thread is drawn with; One clamps its count to 62, which keeps indices
        /// within the 64-slot line buffer.
        /// </summary>
        public static int Segments = 62;
        public static float Scale = 1f;       //size of the attack's drawing: threads, pools, streams, wounds — not what it knocks around
        /// <summary>
        /// Targets Erupt starts at once; the rest go to the late queue, and Join takes up to this
        /// many of them per frame.
        /// </summary>
        public static int PerFrame = 10;
        public static int PinMax = 8;         //above this many victims threads pin to hurtboxes only, not the skinned mesh
        /// <summary>
        /// Bodies Follow re-skins each frame, visited round robin through turn.
        /// </summary>
        public static int FollowPerFrame = 4;

        /// <summary>
        /// Scratch points for the thread One is drawing; shared by every thread and overwritten
        /// each time, so it only holds data within a single One call.
        /// </summary>
        static Vector3[] line = new Vector3[64];

        /// <summary>
        /// Stab and Wrap threads hang from a victim; Field and Lash threads belong to the fan of
        /// streams and have no Body.
        /// </summary>
        enum Kind { Stab = 0, Wrap = 1, Field = 2, Lash = 3 }
        /// <summary>
        /// Share of the body's measured thickness a pinned thread may sink into; Pin cuts embed to
        /// this share.
        /// </summary>
        public static float EmbedShare = 0.3f;

        /// <summary>
        /// One thread. Body threads aim at an anchor point plus the end offset; field threads use
        /// end as a world point. The pin fields hold where it actually struck, both local to the
        /// struck transform and as world copies that Center refreshes.
        /// </summary>
        sealed class Cord
        {
            public Kind kind;
            public Vector3 root, end, side, dirIn, local;
            public Transform anchor;
            public Body body;
            public Transform pin;
            /// <summary>
            /// pinL, pinNL and pinIL are the hit point, normal and inward direction local to pin;
            /// pinE, pinN and pinI are their world forms. bary and triI place the hit on a skinned
            /// triangle and give the inward direction in that triangle's frame so Follow can
            /// rebuild it.
            /// </summary>
            public Vector3 pinL, pinNL, pinIL, pinE, pinN, pinI, bary, triI;
            public SkinnedMeshRenderer skin;
            public int v0, v1, v2;
            public float embed, loose;
            public bool pinned, mesh, left;
            /// <summary>
            /// t0 is when it starts, travel how long it takes to grow out, until when it starts
            /// pulling back over RetractTime.
            /// </summary>
            public float t0, travel, until;
            public float height, bow, loopR, loopAt, loopW, width;
            /// <summary>
            /// taut is how straight it may pull; turns, a0, wrapR, yLo and yHi shape the spiral of
            /// a Wrap thread; exit pushes the approach point back along the way in.
            /// </summary>
            public float taut, phase, turns, a0, wrapR, yLo, yHi, exit;
            /// <summary>
            /// Set on the first frame after landing so the entry splash is added once; left does
            /// the same for the exit splash.
            /// </summary>
            public bool hit;
            public int segs;
            public Pool pool;
            /// <summary>
            /// Horizontal direction a thread's foot bends back along and how far, applied by One
            /// within the first FootU of its length.
            /// </summary>
            public Vector3 foot;
            public float footL;
        }
        /// <summary>
        /// One struck victim, built by Take and kept in bodies until Draw finds nothing left to
        /// draw.
        /// </summary>
        sealed class Body
        {
            public List<SkinnedMeshRenderer> skins;
            public bool checkedTips;
            public CharacterBody b;
            public HealthComponent hc;
            public readonly List<KeyValuePair<Transform, Vector3>> spots = new List<KeyValuePair<Transform, Vector3>>(); // hurtbox centres, local to their boxes
            public Vector3 c, tug;                                                  // centre of the hurtboxes
            /// <summary>
            /// r is a horizontal radius, h a height, s the drawing size used for widths, bends and
            /// pool reach, tugAt when the threads pull taut.
            /// </summary>
            public float r, h, s, tugAt;
            public Vector3 move;
            /// <summary>
            /// Set by Draw once the victim's CharacterBody has been destroyed.
            /// </summary>
            public bool gone;
        }

        /// <summary>
        /// A ground or wall ribbon: points about step metres apart that Draw reveals from the first
        /// outward at speed metres per second, then reels back after until. n is the wall normal
        /// for a wall stem and zero for ground.
        /// </summary>
        sealed class Stream
        {
            public Vector3[] p;
            public Vector3 n;
            public float t0, until, w, wEnd, speed, step;
        }
        List<Cord> cords = new List<Cord>();
        List<Body> bodies = new List<Body>();
        List<Stream> streams = new List<Stream>();
        List<Pool> pools = new List<Pool>();
        /// <summary>
        /// A pool laid on the ground: N rays from c, each sampled at rings points, and lim the
        /// reach of each ray in metres.
        /// </summary>
        sealed class Pool
        {
            public Vector3 c;
            public int N, rings;
            public Vector3[] g;                                                     // rings x N, out to lim
            public float[] lim;                                                     // ground reach per angle
            public float t0, until, seed;
            public float open;
            /// <summary>
            /// u runs 0..1 along ray i; f = u × rings picks the ring pair to blend, and ring 0
            /// blends from the centre. With 3 rings, u = 0.5 gives f = 1.5 and lands halfway
            /// between the first and second samples; u = 1 clamps k to 2 and returns the last
            /// sample.
            /// </summary>
            public Vector3 At(int i, float u)
            {
                float f = u * rings;
                int k = Mathf.Clamp((int)f, 0, rings - 1);
                Vector3 a = k == 0 ? c : g[i * rings + k - 1], b = g[i * rings + k];
                return Vector3.Lerp(a, b, f - k);
            }
            /// <summary>
            /// Cubic ease-out over open seconds, then a smooth fade over PoolClose after until.
            /// With open = 0.085, 0.0425 s in gives o = 0.5 and returns 1 − 0.125 = 0.875.
            /// </summary>
            public float Opening(float t)
            {
                float o = Mathf.Clamp01((t - t0) / open);
                o = 1 - (1 - o) * (1 - o) * (1 - o);
                return t <= until ? o : o * (1 - Mathf.SmoothStep(0, 1, (t - until) / PoolClose));
            }
            /// <summary>
            /// Edge fraction of the reach at angle a; the three sines keep it between about 0.85
            /// and 1.02, wobbling over time.
            /// </summary>
            public float Edge(float a, float t)
            {
                //three harmonics; a rounder rim
                return 0.935f + 0.048f * Mathf.Sin(a * 3 + seed + t * 2.1f)
                              + 0.027f * Mathf.Sin(a * 5 - t * 2.9f + seed * 2)
                              + 0.008f * Mathf.Sin(a * 11 + t * 5);
            }
            /// <summary>
            /// |sin w| raised to the eighth power is near zero except at narrow peaks, which are
            /// the claws; Floor(w/π) numbers each lobe so the claws differ in height between 0.1
            /// and 1 of full size.
            /// </summary>
            public float Spike(float a, float t)
            {   //thin claws reaching up to SpikeOut past the edge
                float w = a * 4.5f + seed * 3 + 0.25f * Mathf.Sin(t * 1.3f + seed), q = Mathf.Abs(Mathf.Sin(w)), p = q * q, z = p * p;
                return z * z * (0.55f + 0.45f * Mathf.Sin(Mathf.Floor(w / 3.14159f) * 2.3f + seed + t * 2.4f));
            }
            /// <summary>
            /// a is an angle in radians, u a fraction of reach; the result blends the two
            /// neighbouring rays. Past u = 1 the point moves on by five times the step from the 0.8
            /// point to the last point per unit of overshoot, so u = 1.1 adds half of that step.
            /// </summary>
            public Vector3 Draw(float a, float u)
            {   //past its limit it keeps going outward along the last ring's direction
                float f = Mathf.Repeat(a, 6.2831855f) / 6.2831855f * N;
                int i = (int)f % N, j = (i + 1) % N;
                Vector3 v = Vector3.Lerp(At(i, Mathf.Min(u, 1)), At(j, Mathf.Min(u, 1)), f - (int)f);
                if (u > 1)
                {
                    Vector3 w = Vector3.Lerp(At(i, 0.8f), At(j, 0.8f), f - (int)f);
                    v += (v - w) * ((u - 1) * 5);
                }
                return v;
            }
            /// <summary>
            /// Taking the smaller of the two neighbouring rays keeps anything placed between them
            /// from reaching past either ray's ground.
            /// </summary>
            public float Lim(float az)
            {                                                               //the shorter reach of the two neighbouring rays
                int a = (int)(Mathf.Repeat(az, 6.2831855f) / 6.2831855f * N) % N;
                return Mathf.Min(lim[a], lim[(a + 1) % N]);
            }
            /// <summary>
            /// d is in metres and is turned into a fraction per ray, clamped at that ray's limit,
            /// so a root never hangs past the ground found; the 0.01 floor keeps a zero limit from
            /// dividing by zero.
            /// </summary>
            public Vector3 On(float az, float d)
            {                                                               //a point at range d from the centre (capped at its limit), to hang threads from
                float f = Mathf.Repeat(az, 6.2831855f) / 6.2831855f * N;
                int i = (int)f % N, j = (i + 1) % N;
                float t = f - (int)f;
                return Vector3.Lerp(At(i, Mathf.Clamp01(d / Mathf.Max(0.01f, lim[i]))), At(j, Mathf.Clamp01(d / Mathf.Max(0.01f, lim[j]))), t);
            }
            /// <summary>
            /// Example: limit 3 m, fully open, root 2 m out gives 3 × 1 × 0.85 − 2 = 0.55 m of
            /// room; halfway open, Opening = 0.875, gives 0.23 m.
            /// </summary>
            public float Room(Vector3 p, float t)
            {                                                               //between the point and the edge
                Vector3 d = p - c;
                d.y = 0;
                float r = d.magnitude;
                // positive while the point is inside the current edge, scaled by Opening(t)
                // and by EdgeLow
                return Lim(Mathf.Atan2(d.z, d.x)) * Opening(t) * EdgeLow - r;
            }
        }

        /// <summary>
        /// A pool laid on the ground: each ray walks out ring by ring; where the ground ends the rings are spread over what was found.
        /// </summary>
        Pool MakePool(Vector3 c, float r, int N, int rings, float t0, float until, float open = 0)
        {
            // seed takes a draw from the shared generator, so the order of MakePool calls is part
            // of what keeps every client's threads alike. An open of zero falls back to PoolOpen.
            var pl = new Pool { c = c, N = N, rings = rings, g = new Vector3[N * rings], lim = new float[N], t0 = t0, until = until, seed = R01() * 9, open = open > 0 ? open : PoolOpen };
            for (int i = 0; i < N; i++)
            {
                float a = i * 6.2831855f / N;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Vector3 last = c;
                float reach = r;
                // Each ring casts down from the height of the last ground found, so a pool follows
                // slopes and stairs; a hit steeper than a surface normal y of 0.2 counts as no
                // ground.
                for (int h = 1; h <= rings; h++)
                {
                    float d = r * h / rings, step = r / rings;
                    Vector3 p = c + dir * d;
                    p.y = last.y;
                    // The ray starts 0.5 m plus one ring step above the last height and ends 0.6 m
                    // plus 1.2 steps below it, so the rise or drop allowed per ring grows with
                    // ring spacing.
                    if (Physics.Raycast(p + Vector3.up * (0.5f + step), Vector3.down, out RaycastHit gh, 1.1f + step * 2.2f, W, QueryTriggerInteraction.Ignore) && gh.normal.y > 0.2f)
                    {
                        last = gh.point;
                        pl.g[i * rings + h - 1] = gh.point;
                        continue;
                    }
                    // Example: r = 3, 3 rings, the third ring finds no ground, so reach = 3 × 2 /
                    // 3 = 2 m.
                    reach = r * (h - 1) / rings;                                    //the ground ends here: a ledge or a wall
                    // Only a miss at the very first ring can get this low; the ray then gets a
                    // flat patch of 0.2 r at the centre's height.
                    if (reach < r * 0.2f)
                    {
                        reach = r * 0.2f;                                           //no room at all: a small flat patch
                        for (int m = 0; m < rings; m++) pl.g[i * rings + m] = c + dir * (reach * (m + 1) / rings);
                        break;
                    }
                    // Spreads the h − 1 samples found over all rings so every ray keeps rings
                    // points. With 3 rings and two found, ring 0 sits 2/3 of the way from the
                    // centre to the first sample and ring 2 on the second sample.
                    var fit = new Vector3[rings];
                    for (int o = 0; o < rings; o++)
                    {
                        float f = (o + 1f) / rings * (h - 1);
                        int q = Mathf.Clamp((int)f, 0, h - 2);
                        Vector3 s = q == 0 ? c : pl.g[i * rings + q - 1], e = pl.g[i * rings + q];
                        fit[o] = Vector3.Lerp(s, e, f - q);
                    }
                    // Copied back only after the loop because the resampling above reads from the
                    // same slots it would overwrite.
                    for (int o = 0; o < rings; o++) pl.g[i * rings + o] = fit[o];
                    break;
                }
                // Rays that found ground at every ring keep the full radius r.
                pl.lim[i] = reach;
            }
            pools.Add(pl);
            return pl;
        }

        /// <summary>
        /// Builds the instance and its renderer on first use. 32-bit indices let a crowd's frame
        /// pass 65535 vertices; W is set here, and Erupt calls Get before MakePool or Source use
        /// it.
        /// </summary>
        static SewingFx Get()
        {
            if (inst) return inst;
            GameObject go = new GameObject("ShikamaruSewingFx");
            inst = go.AddComponent<SewingFx>();
            inst.mesh = new Mesh { name = "ShikamaruCords", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            inst.mesh.MarkDynamic();
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = inst.mesh;
            inst.mr = go.AddComponent<MeshRenderer>();
            inst.mr.sharedMaterial = InkMesh.Mat;
            inst.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            inst.mr.receiveShadows = false;
            W = RoR2.LayerIndex.world.mask;
            LateDraw.Add(inst, inst.Draw);
            return inst;
        }

        /// <summary>
        /// Unhooks Draw and frees the mesh, which Get creates and owns.
        /// </summary>
        void OnDestroy()
        {
            LateDraw.Remove(this);
            if (mesh) Object.Destroy(mesh);
        }

        /// <summary>
        /// Loads the ink material ahead of the first cast.
        /// </summary>
        public static void Prewarm() { _ = InkMesh.Mat; }

        /// <summary>
        /// Reseeded by Erupt and for each queued target in Join; R01 and Rr draw from it in call
        /// order, so the same seed and the same call sequence give the same threads.
        /// </summary>
        static System.Random rng;
        static float R01() { return (float)rng.NextDouble(); }
        static float Rr(float a, float b) { return a + (b - a) * R01(); }

        static int W;            //world cast mask

        /// <summary>
        /// Casts straight down from up metres above p over up + down metres; on a miss it returns p
        /// itself with an upward normal.
        /// </summary>
        static Vector3 Gnd(Vector3 p, float up, float down, out Vector3 n)
        {
            if (Physics.Raycast(p + Vector3.up * up, Vector3.down, out RaycastHit g, up + down, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { n = g.normal; return g.point; }
            n = Vector3.up;
            return p;
        }

        /// <summary>
        /// Starts the effect for every target: a pool and its threads per victim, a ground lane to each victim that isn't held,
        /// and on a fresh first push a fan of streams ahead. Past PerFrame victims the rest wait for the next frames.
        /// seed is passed in from the caller so every client draws the same threads.
        /// </summary>
        public static void Erupt(CharacterBody owner, List<SewTarget> list, Vector3 from, Vector3 fwd, int seed, SewMode mode, int all)
        {
            // When ShadowPerf.Begin returns a nonzero stamp, the time spent here is traced at the
            // end.
            long tp = ShadowPerf.Begin();
            var f = Get();
            rng = new System.Random(seed);
            // many is the larger of the whole hit count and this batch, and every crowd cut in
            // Around, Lane and Field reads it.
            int many = Mathf.Max(all, list.Count);
            float t = Time.time;
            //a faint tinted rim, only where the caster stands in shade
            f.rimA = Mathf.InverseLerp(0.75f, 0.95f, ShadowEnvironment.ShadeFraction(from, 11)) * 0.4f;
            int snd = 0;
            bool held = (mode & SewMode.Holding) != 0;
            bool first = (mode & SewMode.First) != 0;
            // Source must run first: it sets wallCast, which Field reads, and it adds the wall
            // stem before any victim streams.
            var src = f.Source(owner, from, t, first && !held);   //a stem down the wall only on a fresh first push
            int k = 0;
            foreach (SewTarget s in list)
            {
                // With PerFrame = 10 the eleventh target onward is queued with its own seed, seed
                // + k × 7919, so each queued target gets the same threads no matter which frame
                // Join reaches it.
                if (++k > PerFrame) { f.late.Enqueue(new Late { s = s, src = src, many = many, t = t, seed = seed + k * 7919 }); continue; }
                var B = f.Take(s);
                if (B == null) continue;
                f.Around(B, s, src, many, t);
                // A held target gets no ground lane.
                if (!s.held) f.Lane(src, B, t);
                Combat.Trace?.Invoke("SEW_FX on " + (B.b ? B.b.name : "(object)") + " held=" + s.held + " at=" + B.c.ToString("F1") + " r=" + B.r.ToString("0.0"));
                // snd counts every target handled here, so only the first four get a hit sound,
                // and only on a first push; each sound object is destroyed after 2 s.
                if (snd++ < 4 && first)
                {
                    var o = new GameObject("ShikamaruSewSnd");
                    o.transform.position = B.c;
                    o.AddComponent<AkGameObj>();
                    Snd.Sfx("SewHit", o);
                    Destroy(o, 2);
                }
            }
            // busy is true whenever there is at least one victim, which halves the field's threads
            // and trims its streams.
            if (first && !held) f.Field(src, fwd, t, many > 0);   //a fan of streams ahead on a fresh first push
            if (tp != 0) Combat.Trace.Invoke("SEW_ERUPT n=" + list.Count + " ms=" + ((System.Diagnostics.Stopwatch.GetTimestamp() - tp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("0.00"));
        }

        /// <summary>
        /// Where the threads come from: the ground under the caster, or on a wall run the ground at the wall's foot.
        /// With stem set a stream also runs down the wall from the contact point to that ground.
        /// </summary>
        Vector3 Source(CharacterBody owner, Vector3 from, float t, bool stem)
        {
            // wallCast is reset on every call so a cast off the ground never keeps a wall flag
            // from an earlier one.
            WallRun w = owner ? owner.GetComponent<WallRun>() : null;
            wallCast = false;
            if (!w || !w.ViewRunning) return Gnd(from, 1, 70, out _);
            wallCast = true;
            Vector3 n = w.ViewNormal;
            n.y = 0;
            // The wall normal is flattened; if it was nearly vertical the fan falls back to world
            // forward.
            n = n.sqrMagnitude > 0.01f ? n.normalized : Vector3.forward;
            Vector3 at = w.ViewContact,
                    g = Gnd(from + n * 0.5f, 0.2f, 70, out _);
            if (!stem) return g;
            // One stem point per 0.35 m of drop, at least 2 steps: a contact 3 m up gives 9 steps
            // and 10 points.
            int steps = Mathf.Max(2, Mathf.CeilToInt((at.y - g.y) / 0.35f));
            var p = new Vector3[steps + 1];
            for (int k = 0; k <= steps; k++)
            {
                Vector3 s = new Vector3(at.x, Mathf.Lerp(at.y, g.y, (float)k / steps), at.z);
                // Each stem point is snapped onto the wall by a ray cast back toward it from 0.8 m
                // out; points with no wall behind them stay on the straight drop.
                if (Physics.Raycast(s + n * 0.8f, -n, out RaycastHit h, 2.4f, W, QueryTriggerInteraction.Ignore)) s = h.point;
                // Stem points float 0.07 m off the wall, and the last one is exactly the ground
                // point the threads start from.
                p[k] = k == steps ? g : s + n * 0.07f;
            }
            streams.Add(new Stream { p = p, n = n, t0 = t, until = t + 1.2f, w = 0.05f, wEnd = 0.2f, speed = 140, step = 0.35f });
            return g;
        }
        bool wallCast;

        /// <summary>
        /// Last body index Follow visited, carried between frames so the bodies are shared out
        /// round robin.
        /// </summary>
        int turn;

        readonly Queue<Late> late = new Queue<Late>();
        struct Late { public SewTarget s; public Vector3 src; public int many, seed; public float t; }

        /// <summary>
        /// Handles up to PerFrame queued targets with the cast time they were queued with, so their
        /// threads are already partly grown and join the others in step instead of starting over.
        /// </summary>
        void Join()
        {
            for (int k = 0; k < PerFrame && late.Count > 0; k++)
            {
                Late L = late.Dequeue();
                // Reseeded before the victim check so a skipped target never shifts the draws of
                // the next one.
                rng = new System.Random(L.seed);
                if (!L.s.go) continue;                                              //the victim is gone
                Body B = Take(L.s);
                if (B == null) continue;
                Around(B, L.s, L.src, L.many, L.t);
                if (!L.s.held) Lane(L.src, B, L.t);
            }
        }

        /// <summary>
        /// Without usable hurtboxes the Body keeps the target's point, r = max(0.4, target radius)
        /// and h = twice that radius. With them, the union of enabled, active hurtbox bounds sets
        /// centre, height (at least 0.8) and radius (mean of x and z extents, 0.35..12), and each
        /// box centre is kept local to its box.
        /// </summary>
        Body Take(SewTarget s)
        {
            var hc = s.go ? s.go.GetComponent<HealthComponent>() : null;
            var B = new Body { hc = hc, b = hc ? hc.body : null, c = s.p, r = Mathf.Max(0.4f, s.r), h = s.r * 2 };
            HurtBoxGroup hbg = B.b ? B.b.hurtBoxGroup : null;
            bool boxed = false;
            Bounds all = new Bounds(s.p, Vector3.one * 0.1f);
            if (hbg && hbg.hurtBoxes != null)
            {
                foreach (HurtBox hb in hbg.hurtBoxes)
                {
                    if (!hb || !hb.collider || !hb.collider.enabled || !hb.gameObject.activeInHierarchy) continue;
                    Bounds b = hb.collider.bounds;
                    if (!boxed) all = b; else all.Encapsulate(b);
                    boxed = true;
                    B.spots.Add(new KeyValuePair<Transform, Vector3>(hb.transform, hb.transform.InverseTransformPoint(b.center)));
                }
            }
            if (boxed)
            {
                B.c = all.center;
                B.h = Mathf.Max(0.8f, all.size.y);
                B.r = Mathf.Clamp((all.extents.x + all.extents.z) * 0.5f, 0.35f, 12);
            }
            // Drawing size from height: h = 2.2 gives 1, h = 6.6 gives lerp(1, 3, 0.75) = 2.5;
            // always 0.8..4.5 before Scale.
            B.s = Mathf.Clamp(Mathf.Lerp(1f, B.h / 2.2f, 0.75f), 0.8f, 4.5f) * Scale;   //size of the drawing: thread thickness, bends, pools
            B.move = B.c;
            // Bodies are only cleared by Draw once nothing at all is left, so a Body outlives its
            // own threads until the whole effect ends.
            bodies.Add(B);
            return B;
        }

        /// <summary>
        /// A pool at the victim's feet and its threads in three waves: the first stabs in short and low, the later ones arc higher
        /// and may throw a loop; the last thread of a grounded, ordinary victim winds round it instead.
        /// </summary>
        void Around(Body B, SewTarget s, Vector3 from, int many, float t)
        {
            // Anything taller than 6 m is treated like a boss: more threads, a denser pool and
            // random aim points.
            bool boss = Possession.IsBoss(B.b) || B.h > 6;
            // Threads per victim: 5 above 25 victims, 6 above 12, 8 above 6, else CordsPerVictim;
            // bosses get at least 13.
            int per = many > 25 ? 5 : many > 12 ? 6 : many > 6 ? 8 : CordsPerVictim;
            if (boss) per = Mathf.Max(per, 13);
            int pts = many > 25 ? 24 : many > 12 ? 24 : many > 6 ? 34 : many > 3 ? 50 : Segments;   //fewer segments per thread in a crowd
            Vector3 feet = Gnd(B.c, 0, 60, out _);
            // lift is the gap between the bottom of the hurtboxes and the ground below; more than
            // 1.2 m counts as airborne.
            float lift = B.c.y - B.h*0.5f - feet.y;
            bool reach = lift > 1.2f;             //off the ground
            float sc = B.s;
            float spin = R01()*360;
            float hold = t + FirstStab + WaveGap*2 + HoldAfter;
            // With defaults the victim is tugged at 0.37 s, 0.1 s after the third wave lands.
            B.tugAt = t + FirstStab + WaveGap*2 + 0.1f;
            // Example: r = 1, size 1, one victim gives 1 + 1.85 = 2.85 m; with 30 victims the
            // outer part is cut to 62% and the radius is 2.15 m.
            float pr = Mathf.Max(0.5f, B.r) + Mathf.Min(PoolOutMax, PoolOut * sc) * (many > 25 ? 0.62f : many > 12 ? 0.78f : 1f);
            // The pool stays 0.07 s past the last retract so threads never hang from ground that
            // has already gone.
            Pool pool = MakePool(feet, pr, many > 25 ? 16 : many > 12 ? 20 : boss ? 44 : 32, many > 12 ? 2 : 3, t, hold + RetractTime + 0.07f);
            for (int k = 0; k < per; k++)
            {
                // With 12 threads k = 0..3 is the first wave, 4..7 the second, 8..11 the third.
                int rg = k * 3 / per;                 //which of the three waves
                // Stepping by 3 × k around the ring spreads consecutive threads apart: with 8
                // threads k = 0..7 sit at 0, 3, 6, 1, 4, 7, 2, 5 times 45°. The jitter is drawn
                // even when the next line replaces the angle, so the draw sequence stays the same.
                float a = spin + (k*3 % per)*360f/per + Rr(-13, 13);
                // When the count divides by three the stepped spread would stack threads on the
                // same angles, so 137.5° steps are used instead.
                if (per % 3 == 0) a = spin + k*137.5f;
                float a1 = a * Mathf.Deg2Rad;
                // First-wave roots sit at 62–70% of the ray's ground reach, later waves at 70–82%.
                float len = pool.Lim(a1) * (rg == 0 ? Mathf.Lerp(RootFirst, RootIn, R01()) : Mathf.Lerp(RootIn, RootOut, R01()));
                Vector3 dir = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                Vector3 root = pool.On(a1, len);
                // For later waves the next line shortens travel by exactly the start delay, so
                // every thread of a wave lands together: wave two at t + 0.18 and wave three at t
                // + 0.27 with defaults. First-wave thread k lands at t + 0.09 + 0.002 k.
                float travel = rg == 0 ? FirstStab - 0.004f * k : rg == 1 ? FirstStab + WaveGap - 0.02f : FirstStab + WaveGap*2 - 0.02f;
                float t0 = t + (rg == 0 ? 0 : 0.02f) + 0.006f * k;
                travel = Mathf.Max(0.05f, travel + (rg == 0 ? 0 : t - t0 + 0.02f));
                // Picks among the first three hurtbox spots, or any spot on a boss; the draw is
                // taken even when the next block replaces the pick.
                KeyValuePair<Transform, Vector3> pick = B.spots.Count > 0 ? B.spots[rng.Next(boss ? B.spots.Count : Mathf.Min(B.spots.Count, 3))] : default;
                var cd = new Cord
                {
                    body = B,
                    root = root,
                    t0 = t0,
                    travel = travel,
                    until = hold + Rr(0, 0.07f),
                    width = Width * Mathf.Lerp(1, sc, 0.7f) * Rr(0.75f, 1.2f),
                    phase = R01() * 6.28f,
                    segs = pts,
                    pool = pool,
                    foot = dir,
                    footL = Mathf.Min(FootLen * sc, len * 0.7f),
                    a0 = a1,
                    exit = Pierce * Mathf.Lerp(1, sc, 0.8f) + B.r * 0.55f
                };
                float endY = 0, endX = 0, endZ = 0;
                // Ordinary victims aim through their first hurtbox at a height spread by the
                // golden-ratio step k × 0.618: k = 1 aims 0.59 of the way up, and the sideways
                // offset pulls 80% of the way to the body centre.
                if (!boss)
                {
                    pick = B.spots.Count > 0 ? B.spots[0] : pick;
                    Vector3 pp = pick.Key ? pick.Key.TransformPoint(pick.Value) : B.c;
                    float row = B.b ? B.b.footPosition.y : B.c.y - B.h*0.5f;
                    // For a grounded body the span reaches at least twice the foot-to-core height,
                    // so threads do not all bunch at the feet of a short-legged body.
                    float rt = B.b && !reach ? Mathf.Max(B.h, (B.b.corePosition.y - row) * 2.1f) : B.h;
                    if (reach) row = B.c.y - B.h*0.5f;
                    endY = row + rt * Mathf.Lerp(0.24f, 0.8f, k*0.618f % 1) - pp.y;
                    endX = (B.c.x - pp.x) * 0.8f;
                    endZ = (B.c.z - pp.z) * 0.8f;
                }
                cd.anchor = pick.Key;
                cd.local = pick.Value;
                // A boss with more than four hurtboxes is aimed straight at the chosen box; one
                // with fewer gets a random offset inside its bounds.
                cd.end = boss ? (B.spots.Count > 4 ? Vector3.zero : new Vector3(Rr(-0.5f, 0.5f) * B.r, Rr(-0.22f, 0.34f) * B.h, Rr(-0.5f, 0.5f) * B.r)) : new Vector3(endX, endY, endZ);
                cd.side = Quaternion.Euler(0, 90, 0) * dir * (R01() < 0.5f ? -1 : 1);
                // Only the very last thread, and only on a grounded, ordinary victim, winds round
                // it.
                if (rg == 2 && k == per - 1 && !boss && !reach)
                {
                    cd.kind = Kind.Wrap;
                    cd.width *= 0.4f;
                    cd.turns = Rr(1.6f, 2.2f) * (R01() < 0.5f ? -1 : 1);
                    cd.wrapR = B.r * Rr(1.15f, 1.45f) + 0.12f;
                    cd.yLo = -B.h * Rr(0.32f, 0.42f);
                    cd.yHi = B.h * Rr(0.3f, 0.45f);
                    cd.taut = 0.98f;
                    cd.exit = Pierce * Mathf.Lerp(1, sc, 0.8f) + B.r * 0.5f;
                    cd.dirIn = -dir;
                }
                else
                {
                    cd.kind = Kind.Stab;
                    float rise = rg == 0 ? Rr(0.25f, 0.6f) : rg == 1 ? Rr(0.7f, 1.15f) : Rr(1.1f, 1.6f);   //later waves arc higher
                    // Example: third wave with rise 1.3 on a 2 m body on the ground: 1.3 × (2 + 0
                    // + 0.6) = 3.38 m of arc height.
                    cd.height = rise * (B.h + lift * 0.3f + 0.6f);
                    cd.bow = Rr(0.5f, 1.3f) * sc * (rg == 0 ? 0.6f : 1.15f);
                    // The first wave may come in slightly from below level (down to −8°); the
                    // third dives 15–45°.
                    float dive = rg == 0 ? Rr(-8f, 22f) : rg == 1 ? Rr(0f, 25f) : Rr(15f, 45f);        //degrees below level on the way in
                    Vector3 inward = Quaternion.AngleAxis(Rr(-25f, 25f), Vector3.up) * -dir;
                    cd.dirIn = (inward * Mathf.Cos(dive * Mathf.Deg2Rad) + Vector3.down * Mathf.Sin(dive * Mathf.Deg2Rad)).normalized;
                    // An airborne victim has no ground under it to dive onto, so the approach is
                    // turned 60% toward the body centre.
                    if (reach) cd.dirIn = Vector3.Slerp(cd.dirIn, (B.c - root).normalized, 0.6f).normalized;
                    // The first wave never loops; later threads loop with a 42% chance.
                    cd.loopR = rg == 0 ? 0 : Rr(0.34f, 0.55f) * sc * (R01() < 0.42f ? 1 : 0);
                    cd.loopAt = Rr(0.22f, 0.5f);
                    cd.loopW = 0.26f;
                    cd.taut = 0.98f;
                }
                // Starting depth of the tip, cut later by Pin to the body's measured thickness.
                cd.embed = Rr(0.12f, 0.2f) * Mathf.Clamp(sc, 0.8f, 2.2f);
                cords.Add(cd);
                // Pins against hurtboxes now; a mesh pin, if one comes, replaces it when PinNext
                // reaches this body.
                Pin(cd, 0);
            }
            // Skinned-mesh pinning is queued only for small fights, and only one body is baked per
            // frame.
            if (many <= PinMax && B.b)
            {
                B.skins = BodyProbe.Skins(B.b);
                if (B.skins.Count > 0) pinQ.Enqueue(B);
            }
        }

        /// <summary>
        /// Anchor point in world space plus the end offset; without an anchor the body centre
        /// stands in.
        /// </summary>
        Vector3 Aim(Cord c)
        {
            Vector3 a = c.anchor ? c.anchor.TransformPoint(c.local) : c.body.c;
            return a + c.end;
        }

        bool Cast(Body B, int probes, Vector3 o, Vector3 d, float len, out RaycastHit h, out Transform on) { return Cast(B, probes, o, d, len, out h, out on, out _); }

        /// <summary>
        /// probes &gt; 0 casts against the baked meshes and returns the bone at the hit; otherwise
        /// it returns the nearest hit among enabled, active hurtbox colliders, or false if none is
        /// hit.
        /// </summary>
        bool Cast(Body B, int probes, Vector3 o, Vector3 d, float len, out RaycastHit h, out Transform on, out SkinnedMeshRenderer s)
        {
            s = null;
            on = null;
            h = default;
            if (probes > 0)
            {
                if (!BodyProbe.Ray(new Ray(o, d), len, out h, out s)) return false;
                on = BodyProbe.BoneAt(s, h);
                return true;
            }
            HurtBoxGroup hbg = B.b ? B.b.hurtBoxGroup : null;
            float best = 1e9f;
            if (hbg && hbg.hurtBoxes != null)
                foreach (HurtBox hb in hbg.hurtBoxes)
                    if (hb && hb.collider && hb.collider.enabled && hb.gameObject.activeInHierarchy && hb.collider.Raycast(new Ray(o, d), out RaycastHit rh, len) && rh.distance < best) { best = rh.distance; h = rh; on = hb.transform; }
            return on != null;
        }

        /// <summary>
        /// Where a thread catches the body: rays from its root toward the aim point, toward the core, the body's axis and its centre,
        /// and with a baked mesh toward the surface nearest the aim point and the root. The hit is kept local to what it landed on,
        /// and the embed is cut to the body's thickness there.
        /// </summary>
        void Pin(Cord c, int probes)
        {
            Body B = c.body;
            Vector3 e0 = Aim(c), d = Vector3.zero;
            RaycastHit h = default;
            Transform on = null;
            SkinnedMeshRenderer msh = null;
            bool got = false;
            // Longest distance a probe ray starts back from its aim point.
            float reach = B.r * 2 + B.h + 1;
            // The mesh pass skips bosses with more than four hurtboxes, whose threads stay on
            // their boxes.
            if (probes > 0 && !(B.b && Possession.IsBoss(B.b) && B.spots.Count > 4))
            {
                //every other thread goes to the bone furthest from the pins so far
                if ((cords.IndexOf(c) & 1) == 1 && B.skins != null && B.skins.Count > 0)
                {
                    System.Random boneRng = new System.Random((int)(c.phase * 10000));
                    Transform[] bn = B.skins[0].bones;
                    float bestGap = -1f;
                    Vector3 bestAt = e0;
                    float bf = B.b ? B.b.footPosition.y + 0.22f*B.h : B.c.y - B.h;
                    for (int cnd = 0; cnd < 12 && bn.Length > 4; cnd++)
                    {
                        Transform bo = bn[boneRng.Next(bn.Length)];
                        if (!bo || bo.position.y < bf) continue;
                        Vector3 cp = bo.position - B.c;
                        float cs = cp.sqrMagnitude;
                        if (cs > (B.h + B.r) * (B.h + B.r)) continue;
                        float gap = 9f;
                        foreach (Cord q in cords) if (q.body == B && q != c && q.pinned && q.mesh) { Vector3 s = q.pinE - bo.position; gap = Mathf.Min(gap, s.sqrMagnitude); }
                        if (gap > bestGap) { bestGap = gap; bestAt = bo.position; }
                    }
                    e0 = bestAt;
                }
            }
            // First hit wins, in order: the aim point, 55% toward the core, the body axis at aim
            // height, the centre, then, with a baked mesh, the surface nearest the aim and nearest
            // the root.
            for (int k = 0; !got && k < ((probes > 0) ? 6 : 4); k++)
            {
                Vector3 aimAt = k == 5 ? BodyProbe.Near(c.root) : k == 4 ? BodyProbe.Near(e0) : k == 3 ? B.c : k == 2 ? new Vector3(B.c.x, e0.y, B.c.z) : k == 1 ? Vector3.Lerp(e0, B.b ? B.b.corePosition : B.c, 0.55f) : e0;
                d = aimAt - c.root;
                float len = d.magnitude;
                if (len < 0.05f) continue;
                d /= len;
                // The ray starts at most reach back from the aim point, not at the root, and runs
                // 1.2 r past it, so a far root cannot hit scenery and a slightly offset aim still
                // finds the body.
                Vector3 o = aimAt - d * Mathf.Min(len, reach);
                got = Cast(B, probes, o, d, Mathf.Min(len, reach) + B.r*1.2f, out h, out on, out msh);
            }
            // On a miss the thread keeps whatever pin it had, or stays unpinned and aims at Aim.
            if (!got) return;
            c.pin = on;
            // Stored local to what was struck so Center can follow the bone or box as it moves.
            c.pinL = on.InverseTransformPoint(h.point);
            c.pinNL = on.InverseTransformDirection(h.normal);
            c.pinE = h.point;
            c.pinN = h.normal;
            // Example: a ray within about 69° of the inward normal (dot > 0.35) keeps its own
            // direction; a grazing one is turned 70% toward straight in.
            c.pinI = Vector3.Dot(d, -h.normal) > 0.35f ? d : Vector3.Slerp(d, -h.normal, 0.7f).normalized;   //a grazing hit goes in more squarely
            c.pinIL = on.InverseTransformDirection(c.pinI);
            c.pinned = true;
            c.mesh = probes > 0;
            c.skin = null;
            // On a skinned hit the triangle's vertices and barycentric point are kept, with the
            // inward direction given in the triangle's tangent frame, so Follow can rebuild all
            // three as the skin deforms.
            if (msh && BodyProbe.Tri(msh, h.triangleIndex, out c.v0, out c.v1, out c.v2))
            {
                c.skin = msh;
                c.bary = h.barycentricCoordinate;
                Vector3 T, Bt, N;
                BodyProbe.Frame(c.v0, c.v1, c.v2, msh, out T, out Bt, out N);
                c.triI = new Vector3(Vector3.Dot(c.pinI, T), Vector3.Dot(c.pinI, Bt), Vector3.Dot(c.pinI, N));
            }
            float depth = Mathf.Clamp(B.r, 0.3f, 2f);
            //a ray back from inside finds how thick the body is there; the thread sinks in only a share of that
            if (Cast(B, probes, h.point + c.pinI * depth, -c.pinI, depth - 0.01f, out RaycastHit h2, out Transform _))
                c.embed = Mathf.Min(c.embed, Mathf.Max(0.015f, (depth - h2.distance) * EmbedShare));
            // A stab that would come in nearly flat to the surface is bent 75% toward the ray or
            // the inward normal so its last stretch reads as going in.
            if (c.kind == Kind.Stab && Vector3.Dot(c.dirIn, -h.normal) < 0.4f) c.dirIn = Vector3.Slerp(c.dirIn, Vector3.Dot(d, -h.normal) > 0.2f ? d : -h.normal, 0.75f).normalized;
        }

        /// <summary>
        /// Pins one queued body a frame against its baked skinned mesh; a thread that missed the mesh borrows a hit from one that didn't.
        /// </summary>
        void PinNext()
        {
            // Bodies whose victim is gone or whose bake gives no meshes are dropped; the first
            // usable one is handled and the method returns, so at most one body is baked per
            // frame.
            while (pinQ.Count > 0)
            {
                Body B = pinQ.Dequeue();
                if (!B.b) continue;
                int n = BodyProbe.Bake(B.skins);
                if (n == 0) continue;
                // The bake count is passed as probes, which sends these Pin calls through the mesh
                // rays.
                foreach (Cord c in cords) if (c.body == B) Pin(c, n);
                // Each thread that landed on the skin hands its pin to the first thread of the
                // same body still off the mesh; a thread that takes one is then on the mesh too
                // and can hand it on in turn.
                foreach (Cord c in cords)
                    if (c.body == B && c.mesh && c.skin)
                        foreach (Cord o in cords)
                            if (o.body == B && !o.mesh && o.kind != Kind.Field)
                            {
                                o.pin = c.pin;
                                o.pinL = c.pinL;
                                o.pinNL = c.pinNL;
                                o.pinIL = c.pinIL;
                                o.pinE = c.pinE;
                                o.pinN = c.pinN;
                                o.pinI = c.pinI;
                                o.bary = c.bary;
                                o.triI = c.triI;
                                o.skin = c.skin;
                                o.v0 = c.v0;
                                o.v1 = c.v1;
                                o.v2 = c.v2;
                                o.embed = c.embed;
                                o.mesh = o.pinned = true;
                                break;
                            }
                if (Combat.Trace != null) Combat.Trace("SEW_PIN " + B.b.name + " " + BodyProbe.Info(B.c));
                // Called once this body's pinning is done.
                BodyProbe.Off();
                return;
            }
        }

        /// <summary>
        /// Keeps mesh pins on the animated skin: a few bodies a frame, each pin moved to where its triangle is now.
        /// </summary>
        void Follow(float t)
        {
            // Each body is looked at no more than once per frame, and only those with a skin and a
            // skinned pin count toward FollowPerFrame.
            if (bodies.Count == 0) return;
            int n = 0;
            for (int k = 0; k < bodies.Count && n < FollowPerFrame; k++)
            {
                turn = (turn + 1) % bodies.Count;
                Body B = bodies[turn];
                if (B.skins == null || !B.b || B.skins.Count == 0) continue;
                bool on = false;
                foreach (Cord c in cords) if (c.body == B && c.skin && c.pin) { on = true; break; }
                if (!on) continue;
                foreach (SkinnedMeshRenderer s in B.skins)
                {
                    bool mine = false;
                    foreach (Cord c in cords)
                        if (c.body == B && c.skin == s) { mine = true; break; }
                    if (!mine) continue;
                    // Skins no thread uses are not processed, and a skin whose BodyProbe.Skin call
                    // returns false leaves its pins where they were.
                    if (!BodyProbe.Skin(s)) continue;
                    foreach (Cord c in cords)
                    {
                        if (c.body != B || c.skin != s || !c.pin) continue;
                        // The pin point is rebuilt from the triangle's current vertices with the
                        // stored barycentric weights.
                        Vector3 pt = BodyProbe.At(c.v0) * c.bary.x + BodyProbe.At(c.v1) * c.bary.y + BodyProbe.At(c.v2) * c.bary.z;
                        BodyProbe.Frame(c.v0, c.v1, c.v2, null, out Vector3 tg, out Vector3 bt, out Vector3 nn);
                        // A zero tangent is treated as a degenerate triangle and leaves that pin
                        // unchanged.
                        if (tg == Vector3.zero) continue;
                        Vector3 inward = tg * c.triI.x + bt * c.triI.y + nn * c.triI.z;
                        // Stored local to the pin transform because Center turns these back into
                        // world space each time it is called.
                        c.pinL = c.pin.InverseTransformPoint(pt);
                        c.pinNL = c.pin.InverseTransformDirection(nn);
                        c.pinIL = c.pin.InverseTransformDirection(inward);
                    }
                }
                n++;
            }
        }

        /// <summary>
        /// Trace-only check run once per body: for each landed pinned thread it measures how far
        /// its entry sits from the mesh surface, on a ray starting 0.5 m outside (a miss counts as
        /// 1), and whether rays from both sides reach its tip.
        /// </summary>
        void CheckTips(Body B, float t)
        {
            B.checkedTips = true;
            if (B.skins == null || !B.b) return;
            if (BodyProbe.Bake(B.skins) == 0) return;
            int k = 0, inside = 0, onMesh = 0;
            float errorSum = 0, worst = 0, embedSum = 0;
            foreach (Cord c in cords)
            {
                if (c.body != B || !c.pinned || t - c.t0 < c.travel) continue;
                Vector3 p = Center(c), nb = c.pinI;
                Vector3 tip = p + nb * c.embed;
                k++;
                if (c.mesh) onMesh++;
                float de = BodyProbe.Ray(new Ray(p - nb * 0.5f, nb), 1.2f, out RaycastHit eh, out SkinnedMeshRenderer sm) ? Mathf.Abs(0.5f - eh.distance) : 1;
                errorSum += de;
                if (de > worst) worst = de;
                embedSum += c.embed;
                if (BodyProbe.Ray(new Ray(tip + nb*8, -nb), 8, out RaycastHit th, out sm) && BodyProbe.Ray(new Ray(tip - nb*8, nb), 8, out th, out sm)) inside++;
            }
            if (k > 0) Combat.Trace?.Invoke("SEW_TIPS " + B.b.name + " cords=" + k + " onMesh=" + onMesh + " meanEntryError=" + (errorSum / k).ToString("0.000") + " worst=" + worst.ToString("0.000") + " tipInside=" + inside + " " + BodyProbe.Info(B.c) + " meanEmbed=" + (embedSum / k).ToString("0.00"));
            BodyProbe.Off();
        }

        /// <summary>
        /// Ground-following polyline with a point about every 0.35 m: 7 m gives 20 steps. The
        /// sideways wave ramps in over the first 3 m and, if fadeOut &gt; 0, dies out over the last
        /// fadeOut metres.
        /// </summary>
        Vector3[] Trail(Vector3 from, Vector3 dir, float len, float wave, float fq, float ph, float fadeOut)
        {
            Vector3 perp = Vector3.Cross(Vector3.up, dir);
            int n = Mathf.Max(2, Mathf.CeilToInt(len / 0.35f));
            var p = new Vector3[n + 1];
            Vector3 prev = from;
            for (int k = 0; k <= n; k++)
            {
                float d = Mathf.Min(len, k * len / n);
                Vector3 g = from + dir*d + perp * ((Mathf.Sin(d * fq + ph) + 0.35f*Mathf.Sin(d * fq * 2.3f + ph * 2))
                                * wave * Mathf.Clamp01(d / 3) * (fadeOut > 0 ? Mathf.Clamp01((len - d) / fadeOut) : 1));
                // Each point starts at the previous point's height so the ground cast follows the
                // surface piece by piece rather than jumping to a floor below.
                g.y = prev.y;
                g = Gnd(g, 2.2f, 5, out Vector3 nr);
                if (Mathf.Abs(g.y - prev.y) > 2.4f) g.y = prev.y;                                  //a step bigger than this keeps the last height
                prev = g;
                // Lifted 0.06 m along the ground normal so the ribbon lies above the surface it
                // follows.
                p[k] = g + nr * 0.06f;
            }
            return p;
        }

        /// <summary>
        /// A lane is skipped when the victim is within 0.8 m or more than 60 streams already exist.
        /// </summary>
        void Lane(Vector3 from, Body B, float t)
        {
            Vector3 dir = Gnd(B.c, 0, 60, out _) - from;
            dir.y = 0;
            float len = dir.magnitude;
            if (len < 0.8f || streams.Count > 60) return;
            dir /= len;
            streams.Add(new Stream
            {
                p = Trail(from, dir, len, Mathf.Min(0.5f, len * 0.05f), 0.8f, R01() * 6.28f, 2),
                t0 = t, until = B.tugAt + HoldAfter + RetractTime + 0.1f, w = LaneWidth * 1.5f, wEnd = LaneWidth,
                speed = Mathf.Max(StreamSpeed, len / 0.07f), step = len / Mathf.Max(2, Mathf.CeilToInt(len / 0.35f))   //reaches the victim in 0.07 s at most
            });
        }

        /// <summary>
        /// A fan of streams across the cone ahead, each with a side branch, and threads rising from along them out of small pools.
        /// </summary>
        void Field(Vector3 from, Vector3 f, float t, bool busy)
        {
            // Range and cone come from the tuning settings; the cone is spread across the fan as
            // degrees either side of forward.
            float full = Tuning.SewRange.Value, cone = Tuning.SewCone.Value;
            int nstreams = busy ? 5 : 7, ncords = busy ? FieldCords/2 : FieldCords;
            var list = new List<Stream>();
            // A wall cast gets a smaller pool at the foot of the wall.
            MakePool(from, wallCast ? 0.7f : 1.25f, 24, 2, t, t + 1.15f, 0.07f);
            float w = wallCast ? SheetWidth*0.5f : SheetWidth;
            for (int k = 0; k < nstreams; k++)
            {
                // Example with 7 streams: k = 0 gives −1, k = 3 gives 0, k = 6 gives 1.
                float s = (k - (nstreams-1)*0.5f) / ((nstreams-1)*0.5f);                 // -1..1
                float fanDeg = s * cone * 0.82f + Rr(-3, 3);
                float reach = full * Rr(0.82f, 1);
                Vector3 dir = Quaternion.Euler(0, fanDeg, 0) * f;
                Vector3[] p = Trail(from, dir, reach, Rr(0.5f, 1.05f), Rr(0.6f, 1), R01() * 6.28f, 0);
                var main = new Stream { p = p, t0 = t + R01() * 0.02f, until = t + 0.5f, w = w, wEnd = SheetWidth*0.3f, speed = StreamSpeed,
                                        step = reach / Mathf.Max(2, Mathf.CeilToInt(reach / 0.35f)) };
                streams.Add(main); list.Add(main);
                // Branches leave from 20–50% along the main stream, never its first or last point.
                int si = Mathf.Clamp((int)(p.Length * Rr(0.2f, 0.5f)), 1, p.Length - 2);
                float branchLen = reach * Rr(0.22f, 0.34f);
                // The branch turns 16–26° off its stream, with the turn flipped between the two
                // halves of the fan.
                Vector3 branchDir = Quaternion.Euler(0, fanDeg + Rr(16f, 26f) * (k < nstreams/2 ? 1 : -1), 0) * f;
                // The branch starts when the main stream's head reaches its fork.
                streams.Add(new Stream { p = Trail(main.p[si], branchDir, branchLen, Rr(0.2f, 0.5f), Rr(0.7f, 1.2f), R01() * 6.28f, 0), t0 = main.t0 + si * main.step / main.speed, until = t + 0.55f, w = w * 0.6f, wEnd = 0.03f, speed = StreamSpeed, step = branchLen / Mathf.Max(2, Mathf.CeilToInt(branchLen / 0.35f)) });
            }
            for (int k = 0; k < ncords; k++)
            {
                Stream main = list[k % nstreams];
                Vector3[] p = main.p;
                // Threads go round the streams in turn, each new round a row further out: with 20
                // threads on 7 streams there are 20/7 ≈ 2.86 row spans, so thread 8, row 1, sits
                // between (1.15)/2.86 = 40% and (1.85)/2.86 = 65% along.
                float along = (k / nstreams + Rr(0.15f, 0.85f)) / ((float)ncords / nstreams);             //rows further out along the stream, a step apart
                // Rows are mapped onto 6–100% of the stream, or 34–100% on a wall cast, so threads
                // do not rise from the wall's foot.
                int i = Mathf.Clamp(Mathf.RoundToInt((wallCast ? 0.34f + 0.66f * along : 0.06f + 0.94f * along) * (p.Length - 1)), 1, p.Length - 2);
                Vector3 at = p[i];
                Vector3 dir = p[Mathf.Min(i + 2, p.Length - 1)] - p[i - 1];
                dir.y = 0;
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : f;
                Vector3 rolled = dir;
                dir = Quaternion.Euler(0, Rr(-28f, 28f), 0) * dir;    //they splay on landing
                // Each thread rises 0.02–0.06 s after the stream's head passes its point.
                float t0 = main.t0 + i * main.step / main.speed + 0.02f + Rr(0f, 0.04f);
                bool lash = R01() < 0.3f;                                    //some lash up and over instead of landing ahead
                float len = Rr(3f, 6.2f);
                float until = t0 + Rr(0.4f, 0.55f);
                Vector3 e = Gnd(at + dir * len, 3, 8, out _);
                // Its small pool opens 0.03 s before the thread starts and lasts until it is back.
                Pool pl = MakePool(at - Vector3.up * 0.06f, wallCast ? Rr(0.34f, 0.46f) : Rr(0.5f, 0.75f), 12, 1, t0 - 0.03f, until + RetractTime + 0.02f, 0.06f);
                main.until = Mathf.Max(main.until, until + RetractTime);      //its stream stays until the thread is back
                cords.Add(new Cord
                {
                    kind = lash ? Kind.Lash : Kind.Field,
                    root = at,
                    end = lash ? at + dir * len * 0.75f + Vector3.up * Rr(0.5f, 1.5f) : e - Vector3.up * 0.3f,
                    dirIn = dir, side = Vector3.Cross(Vector3.up, dir) * (R01() < 0.5f ? -1 : 1),
                    t0 = t0, travel = Rr(0.13f, 0.2f), until = until,
                    height = lash ? Rr(1.2f, 2) : Rr(0.8f, 2.1f), bow = Rr(0.2f, 1),
                    loopR = R01() < 0.55f ? Rr(0.28f, 0.5f) : 0, loopAt = Rr(0.3f, 0.5f), loopW = 0.25f,
                    width = FieldWidth * Rr(0.85f, 1.3f), phase = R01() * 6.28f,
                    taut = lash ? 0 : 0.25f,
                    segs = 34,
                    pool = pl,
                    foot = rolled, footL = 0.3f
                });
                // Only threads that land get a splash pool where they come down.
                if (!lash) MakePool(e, Rr(0.2f, 0.3f), 10, 1, t0 + 0.1f, until + 0.04f, 0.07f);   //where it lands
            }
        }

        /// <summary>
        /// Cubic Bezier from a to d with b and c as control points.
        /// </summary>
        static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
        {
            float inv = 1 - u;
            return a * (inv * inv * inv) + b * (3 * inv * inv * u) + c * (3 * inv * u * u) + d * (u * u * u);
        }

        /// <summary>
        /// A straight line from the root to C that runs on past it by embed along the inward
        /// direction. Example: 4 m with 0.15 m embed reaches C at u = 0.964 and 0.15 m past it at u
        /// = 1; a slight arch of 1.2% of the length peaks midway.
        /// </summary>
        static Vector3 Straight(Cord c, Vector3 C, float u)
        {
            Vector3 d = C - c.root;
            float len = d.magnitude;
            d = len > 0.05f ? d / len : Vector3.up;
            float along = (len + c.embed) * u;
            return (along <= len ? c.root + d * along : C + (c.pinned ? c.pinI : d) * (along - len)) + Vector3.up * (0.012f * len * Mathf.Sin(u * Mathf.PI));
        }

        /// <summary>
        /// Point u along a thread this frame; k is how taut it is, blending the shaped path toward
        /// Straight, and amp the size of the travelling shiver.
        /// </summary>
        Vector3 Point(Cord c, Vector3 C, float u, float k, float amp, float t)
        {
            Vector3 a = c.root;
            if (c.kind == Kind.Wrap)
            {
                Vector3 entry = C;
                C = Aim(c);
                // The spiral takes u from 0.18 to 1; before that the thread leads from its root
                // out to the spiral's start.
                float gt = Mathf.Clamp01((u - 0.18f) / 0.82f);
                float th = c.a0 + c.turns * 6.2832f * gt;
                float rr = Mathf.Lerp(c.wrapR, c.wrapR * 0.72f, k) * (1 - 0.25f * gt);   //it tightens a little as it comes round
                // Over the last 14% of the spiral the radius closes in to 0.3 of wrapR so the end
                // meets the body.
                if (gt > 0.86f) rr = Mathf.Lerp(rr, c.wrapR * 0.3f, (gt - 0.86f) / 0.14f);
                Vector3 q = C + new Vector3(Mathf.Sin(th) * rr, Mathf.Lerp(c.yLo, c.yHi, gt), Mathf.Cos(th) * rr);
                float lead = Mathf.SmoothStep(0, 1, u / 0.24f);
                q = Vector3.Lerp(Vector3.Lerp(a, C + new Vector3(Mathf.Sin(c.a0) * c.wrapR, c.yLo, Mathf.Cos(c.a0) * c.wrapR), Mathf.Clamp01(u / 0.22f)), q, lead);
                // After 72% of the spiral it eases onto the entry point plus embed, finishing as a
                // stab.
                if (gt > 0.72f) q = Vector3.Lerp(q, entry + (c.pinned ? c.pinI : (entry - q).normalized) * c.embed, Mathf.SmoothStep(0, 1, (gt - 0.72f) / 0.28f));   //straightens into a stab at the end
                return Vector3.Lerp(q, Straight(c, entry, u), k);
            }
            Vector3 e = c.kind == Kind.Stab ? C + (c.pinned ? c.pinI : c.dirIn) * c.embed : c.end;
            Vector3 d1, d2, dir;
            if (c.kind == Kind.Stab)
            {
                Vector3 s = a - C;
                s.y = 0;
                s = s.sqrMagnitude > 0.01f ? s.normalized : c.side;
                // The first control point sits height above the root and is pulled back away from
                // the body and to one side, which throws the arc up and outward.
                d1 = a + Vector3.up * c.height + s * c.bow + c.side * (c.bow * 0.8f);
                // The second control point sits back along the way in, by the bow plus the exit
                // (capped at 1.6 m), so the thread arrives along dirIn.
                d2 = C - c.dirIn * (c.bow * 1.1f + Mathf.Min(c.exit, 1.6f) * 1.1f) + c.side * (c.bow * 0.3f);
                dir = -s;
            }
            else if (c.kind == Kind.Field)
            {
                d1 = a + Vector3.up * c.height * 1.35f + c.side*c.bow;
                d2 = e + Vector3.up * c.height * 1.5f - c.dirIn * 0.4f + c.side*(c.bow*0.5f);
                dir = c.dirIn;
            }
            else
            {
                d1 = a + Vector3.up * c.height * 1.2f + c.side*c.bow;   //lash: up and over, then down — S-shaped
                d2 = e - c.dirIn*1.6f + Vector3.up * 0.7f;              //ends trailing, not up above
                dir = c.dirIn;
            }
            Vector3 p = Bez(a, d1, d2, e, u);
            if (c.loopR > 0)
            {
                // li runs 0..1 across the loop window; outside it the path is the plain curve.
                float li = (u - c.loopAt) / c.loopW;
                if (li > 0 && li < 1)
                {
                    //not a circle: the loop is thrown out along the path and eases through its turn
                    float gt = c.loopAt + c.loopW * 0.5f;
                    Vector3 tg = (Bez(a, d1, d2, e, gt + 0.04f) - Bez(a, d1, d2, e, gt - 0.04f)).normalized;
                    Vector3 up = Vector3.up - tg * tg.y;              //ties to the path (not vertical), so on a down-stroke the loop still reads as a ring and not a streak
                    up = up.sqrMagnitude > 0.05f ? up.normalized : c.side;
                    // th runs 0 to 2π but eases at both ends; li = 0.5 gives exactly π, the top of
                    // the ring.
                    float th = (li - Mathf.Sin(li * 6.2832f) / 6.2832f * 0.55f) * 6.2832f;
                    // The loop shrinks as the thread pulls taut and is gone at k = 1.
                    float lr = c.loopR * (1 - k);
                    p += (tg * Mathf.Sin(th) * 1.3f + up * (1 - Mathf.Cos(th)) + c.side * (Mathf.Sin(th * 0.5f)*Mathf.Sin(th * 0.5f) * 0.45f)) * lr;
                }
            }
            if (amp > 0)
            {
                // The shiver is zero at the root so the foot stays on the ground.
                float fade = Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI * 0.9f);
                float ph = u * 11 - t * 19 + c.phase;
                p += (c.side * Mathf.Sin(ph) + Vector3.up * 0.7f * Mathf.Cos(ph * 0.83f)) * (amp * fade);
            }
            if (c.kind == Kind.Lash)
            {
                float tail = Mathf.Clamp01((u - 0.55f) / 0.45f);
                if (tail > 0) //a late wiggle in the trailing end, like a whip
                {
                    float th = tail * 5.2f;
                    p += (dir * Mathf.Sin(th) + Vector3.up * (Mathf.Cos(th) - 1)) * (0.5f*tail);
                }
            }
            // Only stabs blend to straight here; Wrap returned above with its own blend, and field
            // threads keep their curve.
            if (k > 0 && c.kind == Kind.Stab) p = Vector3.Lerp(p, Straight(c, C, u), k);
            return p;
        }

        /// <summary>
        /// Refreshes the world pin from its stored locals on every call, so a pin follows its bone
        /// or box and picks up what Follow wrote.
        /// </summary>
        Vector3 Center(Cord c)
        {
            if (c.pinned)
            {
                if (c.pin) { c.pinE = c.pin.TransformPoint(c.pinL); c.pinN = c.pin.TransformDirection(c.pinNL); c.pinI = c.pin.TransformDirection(c.pinIL); }
                return c.pinE;
            }
            return Aim(c);
        }

        void Draw()
        {
            // Queued victims join before anything is drawn so they appear in this frame.
            if (late.Count > 0) { long tj = ShadowPerf.Begin(); Join(); ShadowPerf.End(tj, 0); }
            // With nothing left the stats are reported, the mesh is cleared and hidden once, and
            // bodies and splashes are dropped; this is the only place bodies is emptied.
            if (cords.Count == 0 && streams.Count == 0 && pools.Count == 0)
            {
                if (checkN > 0 && Combat.Trace != null) Combat.Trace("SEW_ROOTS cordFrames=" + checkN + " outside=" + checkOut + " leastRoom=" + checkMin.ToString("0.000") + "m");
                checkN = checkOut = 0;
                checkMin = 99f;
                if (mr.enabled) { mesh.Clear(); mr.enabled = false; }
                bodies.Clear(); splashes.Clear();
                return;
            }
            long tp = ShadowPerf.Begin();
            Camera cam = Fx.Cam();
            // Without a camera it returns before the buffers are cleared, leaving last frame's
            // mesh as it is.
            if (!cam) return;
            float now = Time.time;
            PinNext();
            Follow(now);
            Vector3 view = cam.transform.position;
            float t = Time.time;
            v.Clear();
            col.Clear();
            tri.Clear();
            rim.Clear();
            foreach (Body B in bodies)
                if (!B.gone && !B.b)
                    B.gone = true;
            // Walked backwards so removing a pool keeps the indices still to visit valid.
            for (int j = pools.Count - 1; j >= 0; j--)
            {
                Pool pl = pools[j];
                if (t < pl.t0) continue;
                // Removed once Opening has faded to zero, PoolClose after until.
                if (t > pl.until + PoolClose) { pools.RemoveAt(j); continue; }
                Disk(pl, pl.Opening(t), t);
            }
            for (int j = streams.Count - 1; j >= 0; j--)                  //each runs out from its start, then reels back
            {
                Stream s = streams[j];
                float e = t - s.t0;
                if (e < 0) continue;
                float len = (s.p.Length - 1) * s.step;
                // The head may run 1.2 m past the last point so the 1.6 m end taper clears it;
                // after until it reels back to nothing over 0.26 s.
                float head = Mathf.Min(e * s.speed, len + 1.2f);
                if (t > s.until) head = Mathf.Min(head, (len + 1.2f) * (1 - Mathf.SmoothStep(0, 1, (t - s.until) / 0.26f)));
                if (head <= 0.01f) { streams.RemoveAt(j); continue; }
                int last = -1;
                // A wall stem seen from behind its wall is drawn at 30% width.
                float face = s.n != Vector3.zero && Vector3.Dot(view - s.p[0], s.n) < 0 ? 0.3f : 1;   //seen from behind its wall
                for (int k = 0; k < s.p.Length; k++)
                {
                    float along = k * s.step;
                    if (along > head) break;
                    Vector3 fw = s.p[Mathf.Min(k + 1, s.p.Length - 1)] - s.p[Mathf.Max(0, k - 1)];
                    Vector3 sd = Vector3.Cross(s.n == Vector3.zero ? Vector3.up : s.n, fw).normalized;
                    // dip moves the two sides in and out of step, rippling the ribbon along its
                    // length.
                    float dip = 0.16f * Mathf.Sin(along * 2.7f - e * 5.5f + s.t0);
                    // Width goes from w to wEnd with the square root of distance along, gets a
                    // bulge of half w near the start that fades over about 1.2 m, vanishes within
                    // 0.8 m of the camera and reaches full beyond 7.8 m, and thins over the last
                    // 1.6 m behind the head.
                    float w = (Mathf.Lerp(s.w, s.wEnd, Mathf.Sqrt(along / Mathf.Max(0.1f, len))) + s.w * 0.5f * Mathf.Exp(-along / 1.2f))
                              * Mathf.Clamp01(((s.p[k] - view).magnitude - 0.8f) / 7f) * Mathf.Clamp01((head - along) / 1.6f + 0.04f) * face;
                    last = Ink(s.p[k], sd, w * (1 + dip), w * (1 - dip), last);
                }
            }
            for (int j = cords.Count - 1; j >= 0; j--)
            {
                if (!One(cords[j], t, view)) cords.RemoveAt(j);
            }
            // Only one body is checked per frame, 0.25 s after its tug.
            if (Combat.Trace != null) foreach (Body B in bodies)
                if (!B.checkedTips && t > B.tugAt + 0.25f)
                {
                    CheckTips(B, t);
                    break;
                }
            for (int k = splashes.Count - 1; k >= 0; k--)
            {
                Splash s = splashes[k];
                // A splash lasts 0.13 s.
                float u = (t - s.t0) / 0.13f;
                if (u > 1) { splashes.RemoveAt(k); continue; }
                // Reseeded from the splash's seed each frame so the same six shards are drawn
                // every frame.
                System.Random R = new System.Random(s.seed);
                for (int j = 0; j < 6; j++)
                {
                    // Each shard is thrown back against d with a random spread, and its width
                    // shrinks to nothing as it flies.
                    Vector3 d = (-s.d + new Vector3((float)R.NextDouble() * 2 - 1, (float)R.NextDouble() * 1.6f - 0.6f, (float)R.NextDouble()*2 - 1) * 0.9f).normalized;
                    float lag = s.s * 0.5f * u, far = s.s * (0.25f + 0.75f * u) * (0.6f + 0.4f * (float)R.NextDouble());
                    Vector3 w = Vector3.Cross(d, view - s.p).normalized * (0.035f * s.s * (1 - u));
                    int a = Vert(s.p + d * lag - w, 255), b = Vert(s.p + d * lag + w, 255), f = Vert(s.p + d * far, 255);
                    tri.Add(a); tri.Add(b); tri.Add(f);
                }
            }
            mesh.Clear();
            if (v.Count > 0)
            {
                mesh.SetVertices(v);
                mesh.SetColors(col);
                // The rim triangles go first and the solid ones after, all in one submesh.
                rim.AddRange(tri);
                mesh.SetTriangles(rim, 0, false);
                // Bounds of 800 m around the first vertex keep the mesh from being culled while
                // its points change every frame.
                mesh.bounds = new Bounds(v[0], Vector3.one * 800);
            }
            mr.enabled = v.Count > 0;
            ShadowPerf.End(tp, 0);
        }

        /// <summary>
        /// One thread for this frame: it grows out over its travel time, pulls taut once it lands, shivers when the victim is tugged,
        /// and draws back after its hold. Returns false once it is fully back.
        /// </summary>
        bool One(Cord c, float t, Vector3 cp)
        {
            // u is time since this thread started.
            float u = t - c.t0;
            if (u < 0) return true;     //waiting
            float room = c.pool != null ? c.pool.Room(c.root, t) : 1;
            // A thread waits until its pool has opened under its root, but only during the
            // opening; later, room below zero no longer holds it back.
            if (room < 0 && t < c.pool.t0 + c.pool.open) return true;   //its pool hasn't opened under the root yet
            float back = Mathf.Clamp01((t - c.until) / RetractTime);
            if (back >= 1) return false;
            // Example: halfway through travel grow = 0.5^1.25 ≈ 0.42; on retract it falls as 1 −
            // back².
            float grow = Mathf.Pow(Mathf.Clamp01(u / c.travel), 1.25f) * (1 - back * back);
            float after = u - c.travel;
            Vector3 C = c.body != null ? Center(c) : c.end;
            float k = 0, amp;
            bool onBody = c.body != null;
            if (onBody)
            {
                float tug = t - c.body.tugAt;
                float slack = c.kind == Kind.Wrap || c.loopR > 0 ? 0.3f : 1;
                // Example: 0.045 s after landing, with taut 0.98 and no tug yet, a plain stab has
                // k = 0.98 × (1 − e⁻¹) ≈ 0.62; a wrap or looped thread stays at 30% of that until
                // the tug, then tightens within a few hundredths of a second.
                k = after > 0 ? c.taut * (1 - Mathf.Exp(-after / 0.045f)) * (tug > 0 ? Mathf.Lerp(slack, 1, 1 - Mathf.Exp(-tug / 0.03f)) : slack) : 0;
                k = Mathf.Clamp01(k) * (1 - back * 0.7f);
                // The shiver fades as the thread tightens, but a landed thread keeps a floor of
                // 0.012.
                amp = 0.17f * Mathf.Min(2, c.body.s) * (1 - k) * Mathf.Clamp01(u / 0.05f) + (after > 0 ? 0.012f : 0);
                // loose is a sideways shudder that dies out quickly after the tug, or for the
                // first 0.25 s after landing.
                c.loose = tug > 0 && back <= 0 ? Mathf.Exp(-tug * 7) * 0.085f * Mathf.Min(1.6f, c.body.s) * Mathf.Sin(tug * 78 + c.phase)
                        : after > 0 && after < 0.25f ? Mathf.Exp(-after * 16) * 0.07f * Mathf.Sin(after * 90 + c.phase) : 0;
            }
            else
            {
                amp = c.kind == Kind.Lash ? 0.34f : 0.22f;
                k = after > 0 ? c.taut : 0;
            }
            if (onBody && after > 0 && !c.hit)
            {
                c.hit = true;
                // The entry splash is thrown back along the inward normal of the pin, or the
                // approach if unpinned.
                splashes.Add(new Splash { p = C, d = c.pinned ? -c.pinN : c.dirIn, t0 = t, s = 0.6f * c.body.s, seed = (int)(c.phase * 1000) });
            }
            if (onBody && back > 0 && !c.left && c.pinned)
            {
                c.left = true;
                // Only a pinned thread leaves an exit splash.
                splashes.Add(new Splash { p = C, d = -c.pinN, t0 = t, s = 0.28f * c.body.s, seed = (int)(c.phase * 700) });
            }
            if (onBody && after > 0 && c.pinned) Wound(c, C, after, back, t, cp);
            // Points scale with growth but never below 35% of segs, 5 or above 62: segs 62 at grow
            // 0.2 gives 22.
            int n = Mathf.Clamp(Mathf.CeilToInt(c.segs * Mathf.Max(0.35f, grow)), 5, 62);
            // A thread less than 2% grown is not drawn yet but is kept.
            if (grow < 0.02f) return true;
            if (Combat.Trace != null && c.pool != null) { checkN++; if (room < 0) checkOut++; if (room < checkMin) checkMin = room; }
            // Lash threads never draw their loop specially.
            bool loop = c.loopR > 0 && c.kind != Kind.Lash && grow > c.loopAt;
            float l0 = c.loopAt, l1 = Mathf.Min(grow, c.loopAt + c.loopW);
            for (int j = 0; j <= n; j++)
            {
                float s = (float)j / n;
                //a loop gets almost half the points so it stays round
                float at = loop ? (s < 0.25f ? Mathf.Lerp(0, l0, s / 0.25f) : s < 0.72f ? Mathf.Lerp(l0, l1, (s - 0.25f) / 0.47f) : Mathf.Lerp(l1, grow, (s - 0.72f) / 0.28f)) : grow * s;
                at = Mathf.Clamp01(at);
                Vector3 p = Point(c, C, at, k, amp, t);
                // Within the first FootU of its length the point is pushed back along the foot by
                // footL × (1 − f)² and eased down to 0.07 m above the root: halfway, f = 0.5, it
                // sits 0.25 footL back.
                float f = at / FootU;
                if (f < 1)
                {
                    float g = 1 - f;
                    p -= c.foot * (c.footL * g * g);
                    p.y = Mathf.Lerp(c.root.y + 0.07f, p.y, f * f * (3 - 2 * f));
                }
                line[j] = p;
            }
            // Two passes of a 1-2-1 average over the inner points soften kinks in body threads;
            // the two ends are not moved.
            if (onBody && n >= 16)
                for (int pass = 0; pass < 2; pass++)
                {
                    Vector3 prev = line[0];
                    for (int j = 1; j < n; j++)
                    {
                        Vector3 cur = line[j];
                        // prev holds the unsmoothed point so each pass reads its neighbours as
                        // they were before it.
                        line[j] = cur * 0.5f + (prev + line[j + 1]) * 0.25f;
                        prev = cur;
                    }
                }
            if (onBody && c.loose != 0)
                for (int j = 1; j < n; j++)
                {
                    float s = (float)j / n;
                    line[j] += (c.side + Vector3.up * 0.4f) * (c.loose * Mathf.Sin(s * Mathf.PI) * (1 + 0.6f * Mathf.Sin(s * 9.4f + t * 60)));
                }
            int last = -1;
            Vector3 prevSide = Vector3.zero;
            float total = 0;
            for (int j = 1; j <= n; j++) total += (line[j] - line[j - 1]).magnitude;
            float run = 0, fade = 1 - 0.6f * back;
            // taper is the length over which the tip narrows to nothing: at most 45% of the
            // thread.
            float taper = Mathf.Min(1.1f * Mathf.Max(1, c.width / 0.062f), total * 0.45f);
            float sunk = onBody && c.pinned ? Mathf.Clamp01(after / 0.05f) * (1 - Mathf.Clamp01(back * 6)) : 0;
            // Once the thread has sunk in, the taper shrinks to embed + 0.02 so it keeps its width
            // until just before it goes in.
            taper = Mathf.Lerp(taper, c.embed + 0.02f, sunk);
            for (int j = 0; j <= n; j++)
            {
                if (j > 0) run += (line[j] - line[j - 1]).magnitude;
                Vector3 fw = line[Mathf.Min(j + 1, n)] - line[Mathf.Max(j - 1, 0)];
                Vector3 toCam = cp - line[j];
                // The side vector faces the camera; a zero cross product reuses the last one, and
                // flipping against the previous side keeps the ribbon from twisting.
                Vector3 sd = Vector3.Cross(fw, toCam);
                sd = sd.sqrMagnitude > 1e-7f ? sd.normalized : prevSide;
                if (j > 0 && Vector3.Dot(sd, prevSide) < 0) sd = -sd;
                prevSide = sd;
                float along = run / Mathf.Max(0.01f, total);
                // Width flares to 1 + Flare times near the root and falls off over 0.24 + 0.35 ×
                // footL; toward the tip it narrows to 36–66% depending on sinking and tautness;
                // the taper ends it at zero.
                float w = c.width * fade * (1 + Flare * Mathf.Exp(-run / (0.24f + c.footL * 0.35f)))
                          * Mathf.Lerp(1, Mathf.Lerp(Mathf.Lerp(0.36f, 0.5f, sunk), 0.66f, k), along) * Mathf.Clamp01((total - run) / taper);
                if (sunk > 0)
                {
                    float q = (total - run - c.embed) / (0.1f + c.width * 1.1f);
                    // The swelling is a bell curve centred embed metres before the tip.
                    w *= 1 + 0.5f * sunk * Mathf.Exp(-q * q);                //a swelling where it goes in
                }
                float dist = toCam.magnitude;
                // Threads vanish within 0.7 m of the camera and reach full width by 2.9 m; a taut
                // body thread is up to 20% thinner.
                w *= Mathf.Clamp01((dist - 0.7f) / 2.2f) * (onBody ? 1 - 0.2f * k : 1);
                // At 10 m the floor is 0.0075 m; the tip's last half taper is left out so it still
                // thins to a point.
                if (dist > 1.4f && total - run > taper * 0.5f) w = Mathf.Max(w, 0.00075f * dist);   //never thinner than about a pixel
                last = Sect(line[j], sd, w, dist, last);
            }
            return true;
        }

        /// <summary>
        /// Wound where a pinned thread enters: a dark ragged disc with a soft rim, and on finely drawn threads five short tears around it.
        /// </summary>
        void Wound(Cord c, Vector3 E, float after, float outU, float t, Vector3 cp)
        {
            Vector3 n = c.pinN;
            // Skipped when the entry faces away from the camera.
            if (Vector3.Dot(n, (cp - E).normalized) < -0.25f) return;     //facing away from the camera
            // Grows in over 0.05 s after landing and fades as the thread pulls back.
            float a = Mathf.Clamp01(after / 0.05f) * (1 - Mathf.SmoothStep(0, 1, outU * 1.1f));
            if (a <= 0.02f) return;
            float sc = Mathf.Lerp(1, c.body.s, 0.6f);
            // Starts up to 60% larger and settles over roughly a tenth of a second.
            float r = (c.width * 0.92f + 0.012f * sc) * a * (1 + 0.6f * Mathf.Exp(-after / 0.07f));
            float tear = (0.03f + 0.085f * Mathf.SmoothStep(0, 1, after / 0.4f)) * sc * a;
            // A surface pointing straight up or down would give a near-zero cross product with up,
            // so right is used instead.
            Vector3 x = Vector3.Cross(n, Vector3.up);
            if (x.sqrMagnitude < 0.02f) x = Vector3.Cross(n, Vector3.right);
            x.Normalize();
            Vector3 y = Vector3.Cross(n, x);
            // Raised off the surface and nudged 0.03 m toward the camera so the disc is not hidden
            // in the body it marks.
            Vector3 o = E + n * (0.022f * sc) + (cp - E).normalized * 0.03f;
            int mid = Vert(o + n * r * 0.25f, 255);
            // first is taken after the centre vertex, so each rim point and its fringe point sit
            // in pairs at first + 2m and first + 2m + 1.
            int first = v.Count;
            for (int m = 0; m < 12; m++)
            {
                float ang = m * 6.2831855f / 12f;
                float rr = r * (1 + 0.16f * Mathf.Sin(ang * 3 + c.phase) + 0.1f * Mathf.Sin(ang * 5 - t * 3 + c.phase * 2));
                Vector3 dir = x * Mathf.Cos(ang) + y * Mathf.Sin(ang);
                Vert(o + dir * rr, 255);
                v.Add(o + dir * (rr + 0.012f * sc));
                col.Add(new Color32(8, 7, 43, 0));
            }
            for (int q = 0; q < 12; q++)
            {
                // The modulo wraps the last pair back to the first, closing the ring.
                int i0 = first + q * 2, i1 = first + (q + 1) % 12 * 2;
                tri.Add(mid); tri.Add(i0); tri.Add(i1);
                tri.Add(i0); tri.Add(i0 + 1); tri.Add(i1);
                tri.Add(i1); tri.Add(i0 + 1); tri.Add(i1 + 1);
            }
            // Only threads drawn with at least 40 segments, that is small fights, get tears.
            if (c.segs < 40) return;     //crowds get no tears
            for (int j = 0; j < 5; j++)
            {
                // Five tears 72° apart, turned by the thread's phase.
                float ang = j * 1.2566f + c.phase;
                float len = tear * (0.6f + 0.4f * Mathf.Sin(j * 2.3f + c.phase * 3));
                float bend = 0.5f * Mathf.Sin(j * 1.7f + c.phase);
                Vector3 dir = x * Mathf.Cos(ang) + y * Mathf.Sin(ang);
                Vector3 across = x * -Mathf.Sin(ang) + y * Mathf.Cos(ang);
                float hw = r * 0.24f;
                Vector3 midP = o + dir * (r + len * 0.5f) + across * (bend * len * 0.3f);
                Vector3 tipP = o + dir * (r + len) + across * (bend * len) - n * (0.02f * sc);
                int b0 = Vert(o + dir * r * 0.7f - across * hw, 255);
                int b1 = Vert(o + dir * r * 0.7f + across * hw, 255);
                int m0 = Vert(midP - across * hw * 0.5f, 255);
                int m1 = Vert(midP + across * hw * 0.5f, 255);
                int tp = Vert(tipP, 255);
                tri.Add(b0); tri.Add(b1); tri.Add(m0);
                tri.Add(m0); tri.Add(b1); tri.Add(m1);
                tri.Add(m0); tri.Add(m1); tri.Add(tp);
            }
        }

        /// <summary>
        /// Adds one vertex in the solid colour with the given alpha and returns its index.
        /// </summary>
        int Vert(Vector3 p, byte a)
        {
            v.Add(p);
            col.Add(new Color32(0, 0, 1, a));
            return v.Count - 1;
        }

        /// <summary>
        /// A cross-section of a thread: a solid core with a soft fringe each side, joined to the previous section.
        /// </summary>
        int Sect(Vector3 p, Vector3 s, float w, float dist, int last)
        {
            // Example: at 10 m the fringe is 0.015 m; with the tinted rim it is 0.035 m.
            float e = 0.0011f * dist + 0.004f;      //the fringe widens with distance
            w = Mathf.Max(w, 0);
            int a = v.Count;
            bool tint = rimA > 0.02f;
            Color32 rc = tint ? new Color32(9, 8, 44, (byte)(rimA * 255)) : new Color32(0, 0, 1, 0);
            if (tint) e += 0.02f;
            // Four vertices across: fringe edge, core edge, core edge, fringe edge.
            v.Add(p - s * (w + e));
            v.Add(p - s * w);
            v.Add(p + s * w);
            v.Add(p + s * (w + e));
            Color32 edge = tint ? new Color32(9, 8, 44, 0) : rc;
            // With the tint on, a core under 0.004 m takes the tinted rim colour.
            Color32 core = tint && w < 0.004f ? rc : new Color32(0, 0, 1, 255);
            col.Add(edge);
            col.Add(core);
            col.Add(core);
            col.Add(edge);
            // The first section of a thread has nothing to join to.
            if (last >= 0)
                for (int j = 0; j < 3; j++)
                {
                    // Three strips, six triangles, all to the solid list.
                    tri.Add(last + j); tri.Add(a + j); tri.Add(last + j + 1);
                    tri.Add(last + j + 1); tri.Add(a + j); tri.Add(a + j + 1);
                }
            return a;
        }

        /// <summary>
        /// A cross-section of a ground stream: a solid core between two soft dark rims.
        /// </summary>
        int Ink(Vector3 p, Vector3 s, float wl, float wr, int last)
        {
            int a = v.Count;
            // Rim width follows the stream's width but never passes PoolRim.
            float e = Mathf.Min(PoolRim, (wl + wr) * 0.65f + 0.012f);
            byte ra = (byte)(PoolRimA * 255);
            // Six vertices across: transparent outer edge, rim, inset core edge on each side.
            v.Add(p - s * (wl + e));
            v.Add(p - s * wl);
            v.Add(p - s * Mathf.Max(0, wl - e * 0.8f));
            v.Add(p + s * Mathf.Max(0, wr - e * 0.8f));
            v.Add(p + s * wr);
            v.Add(p + s * (wr + e));
            col.Add(new Color32(8, 7, 43, 0));
            col.Add(new Color32(8, 7, 43, ra));
            col.Add(new Color32(0, 0, 1, 255));
            col.Add(new Color32(0, 0, 1, 255));
            col.Add(new Color32(8, 7, 43, ra));
            col.Add(new Color32(8, 7, 43, 0));
            if (last >= 0)
                for (int j = 0; j < 5; j++)
                {
                    // Only the middle strip is solid; the four strips on either side go to the rim
                    // list.
                    List<int> L = j == 2 ? tri : rim;
                    L.Add(last + j); L.Add(a + j); L.Add(last + j + 1);
                    L.Add(last + j + 1); L.Add(a + j); L.Add(a + j + 1);
                }
            return a;
        }

        /// <summary>
        /// A pool: a filled disc following the ground it was laid on, its edge wobbling and on big pools clawed, with a soft dark rim.
        /// </summary>
        void Disk(Pool q, float k, float t)
        {
            if (k <= 0.02f) return;
            // Drawn slices depend on ray count: 84 for 32 or more rays, 44 for 20 or more, 30 for
            // 16 or more, else 18.
            int n = q.N >= 32 ? 84 : q.N >= 20 ? 44 : q.N >= 16 ? 30 : 18;
            int c0 = v.Count;
            bool spiky = q.N >= 16;
            Vector3 lift = Vector3.up * 0.075f;
            // Pools are lifted 0.075 m so they sit above the ground they copy.
            Vert(q.c + lift, 255);
            byte ra = (byte)(PoolRimA * 255);
            for (int j = 0; j < n; j++)
            {
                float a = j * 6.2831855f / n;
                float e = k * q.Edge(a, t);
                // Claws are scaled down on big pools: a 4.4 m reach gets half their height.
                float sp = e + (spiky ? SpikeOut * k * Mathf.Min(1, 2.2f / Mathf.Max(0.5f, q.Lim(a))) * q.Spike(a, t) : 0);
                float reach = Mathf.Max(0.05f, q.Lim(a) * sp);
                // inner keeps the soft band PoolRim × 0.8 metres wide whatever the pool's size: a
                // 2 m reach gives 1 − 0.044 / 2 = 0.978.
                float inner = Mathf.Max(0, 1 - PoolRim * 0.8f / reach);
                Vector3 edge = q.Draw(a, sp);
                Vector3 outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Vector3 soft = q.Draw(a, sp * inner);
                // Five vertices per slice: at 40% and 78% of the edge, the soft inner line, the
                // edge in the rim colour, and a transparent point PoolRim further out.
                Vert(q.Draw(a, e * 0.4f) + lift, 255);
                Vert(q.Draw(a, e * 0.78f) + lift, 255);
                Vert(soft + lift, 255);
                v.Add(edge + lift);
                col.Add(new Color32(8, 7, 43, ra));
                v.Add(edge + outward * PoolRim + lift);
                col.Add(new Color32(8, 7, 43, 0));
            }
            for (int j = 0; j < n; j++)
            {
                // Slice j's five vertices start at c0 + 1 + 5j; the modulo closes the ring.
                int r = c0 + 1 + j * 5, s = c0 + 1 + (j + 1) % n * 5;
                tri.Add(c0); tri.Add(r); tri.Add(s);
                for (int u = 0; u < 4; u++)
                {
                    // The inner two strips are solid, the outer two go to the rim list.
                    List<int> L = u < 2 ? tri : rim;
                    L.Add(r + u); L.Add(r + u + 1); L.Add(s + u);
                    L.Add(s + u); L.Add(r + u + 1); L.Add(s + u + 1);
                }
            }
        }

        #region State
        readonly List<Splash> splashes = new List<Splash>();
        /// <summary>
        /// Vertex, colour and two triangle lists refilled each frame by Draw; tri holds solid
        /// pieces, rim the soft rims of pools and streams.
        /// </summary>
        readonly List<Vector3> v = new List<Vector3>(8192);
        readonly List<Color32> col = new List<Color32>(8192);
        readonly List<int> tri = new List<int>(16384), rim = new List<int>(4096);
        /// <summary>
        /// A short burst of shards: p where, d the direction it is thrown back from, t0 its start,
        /// s its size, seed for its fixed shape.
        /// </summary>
        struct Splash { public Vector3 p, d; public float t0, s; public int seed; }
        /// <summary>
        /// Bodies waiting for PinNext to bake and pin them, at most one per frame.
        /// </summary>
        readonly Queue<Body> pinQ = new Queue<Body>();
        #endregion
    }
}
