/*
 * Draws animated hands that climb from the ground up each target body and grip it, rebuilding one
 * dynamic mesh every LateUpdate. There is one view per Possession, obtained through For. Begin,
 * Hold, Hush, Exit, Claim, LetGo and Snap set a phase and a squeeze value, and LateUpdate turns
 * these into a per-victim progress S from 0 to 1. Each body is measured into a 9 by 12 radius grid
 * by raycasting against baked skins or hurtbox colliders, and MapOn wraps hand-local coordinates
 * onto that grid. Released or snapped victims melt into a ground pool; snaps also throw shards and
 * a whip trail. Static buffers and the f-prefixed fields carry state from a draw method to its
 * helpers, so those helpers only work inside the draw that set them.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShikamaruMod {
    /// <summary>
    /// For attaches this to its own GameObject. Awake gives it a MeshFilter and a disabled
    /// MeshRenderer, and LateUpdate refills the mesh each frame, or clears and hides it when there
    /// is nothing to draw.
    /// </summary>
    public sealed class ChokeView : MonoBehaviour {
        /// <summary>
        /// The body grid runs rows from the bottom of the measured span to the top, and columns 30°
        /// apart round the full turn; cells are stored row-major as row * Cols + column.
        /// </summary>
        const int Rows = 9, Cols = 12;
        /// <summary>
        /// Hands3 sends DrawHand to the tube-built DrawHand3 and DrawGrab3. Fr3 and FrAir are
        /// finger tube radii as fractions of hand size, for grounded and airborne bodies.
        /// </summary>
        public static bool Hands3 = true; public static float TubeSheen = 1.25f, OverRim = 0.75f, Fr3 = 0.116f, FrAir = 0.1f;
        /// <summary>
        /// DrawGrab3 tuning: GrabTilt is the centre of the finger fan in degrees from straight up
        /// toward the hand's side, and GrabSpread is the angle between neighbouring fingers.
        /// GrabNeck and GrabNeckRound set the grip height as a fraction of body height, for slender
        /// and squat bodies.
        /// </summary>
        public static float GrabTilt = 52f, GrabNeck = 0.74f, GrabNeckRound = 0.52f, GrabSpread = 25f, GrabThumb = -66f, GrabFr = 0.122f;
        /// <summary>
        /// GrabTip and GrabPress are the share of the outline distance the fingertips reach at no
        /// tightening and at full tightening, so tips pull in as the grip closes. WispN is the
        /// number of strands per arm.
        /// </summary>
        public static float GrabTip = 0.46f, GrabPress = 0.2f, GrabBack = 0.30f, GrabLen = 0.95f; public static int WispN = 3;
        /// <summary>
        /// Point and width buffers for one tube at a time, filled by TubeAdd between TubeBegin and
        /// Tube. They hold 96 entries, and TubeAdd drops any point past that.
        /// </summary>
        static readonly Vector3[] tubeP = new Vector3[32 * 3]; static readonly float[] tubeW = new float[32 * 3];
        /// <summary>
        /// Per-hand melt state. fM is the melt fraction, or -1 when not melting; fTipK is how much
        /// of each finger survives; fMerge pulls fingers together; wideK scales every tube width.
        /// LateUpdate resets all four around each victim.
        /// </summary>
        float fM = -1f, fTipK = 1f, fMerge = 1f, wideK = 1f;
        /// <summary>
        /// Static scratch for the body outline in DrawGrab3's hand frame, one entry per grid cell.
        /// It is filled and read within a single DrawGrab3 call.
        /// </summary>
        static readonly float[] gx = new float[Rows * Cols], gy = new float[Rows * Cols], gz = new float[Rows * Cols];
        static int gN;
        /// <summary>
        /// Finger radius factors at the base and at the three joints; Finger3 interpolates between
        /// neighbours.
        /// </summary>
        static readonly float[] JR = { 1f, 0.95f, 0.76f, 0.52f };
        /// <summary>
        /// azOff is an azimuth offset in radians from the camera-facing side. vFrac is the target
        /// height as a fraction of body height, delay is the part of the squeeze range the hand
        /// waits out, and mirror (±1) flips it.
        /// </summary>
        sealed class Hand { public float azOff, vFrac, delay, size = 1f, seed; public float mirror = 1f; public bool main; public bool grab; }
        sealed class Victim {
            /// <summary>
            /// air is set when sampling finds no ground close under the body. noMesh stops mesh
            /// probing, meshed records that a probe has succeeded, and skins holds at most the
            /// three largest skinned renderers.
            /// </summary>
            public CharacterBody b; public bool boss, air, linked, sampled, lifted, small, meshed, noMesh; public SkinnedMeshRenderer[] skins;
            /// <summary>
            /// gone, burst and melt hold the Time.time when each happened, and stay -1 until then.
            /// hug multiplies every measured radius so hands sit slightly out from the surface.
            /// </summary>
            public float rBody = 0.6f, dark, hug = 1f, gone = -1f, burst = -1f, melt = -1f;
            /// <summary>
            /// step is the last squeeze stage that threw a spurt, so each stage spurts once.
            /// goneFrom and meltFrom are the squeeze values that a fade and a melt start from.
            /// </summary>
            public int step, verts; public float goneFrom, meltFrom;
            /// <summary>
            /// Bilinear lookup in rad. With height 2, v = 0.875 gives j = 3.5, an even blend of
            /// rows 3 and 4; az = π/4 gives fa = 1.5, an even blend of columns 1 and 2.
            /// </summary>
            public float Radius(float v, float az) {
                float j = Mathf.Clamp01(v / height) * 8f; int i = (int)j, i2 = Mathf.Min(i + 1, 8); float u = j - i;
                // Mathf.Repeat keeps fa below 12; the extra k %= Cols only guards float rounding at
                // the wrap point.
                float fa = Mathf.Repeat(az, Mathf.PI * 2f) / (Mathf.PI * 2f / Cols); int k = (int)fa; float w = fa - k; k %= Cols; int k2 = (k + 1) % Cols;
                float bot = rad[i * Cols + k] + (rad[i * Cols + k2] - rad[i * Cols + k]) * w, top = rad[i2 * Cols + k] + (rad[i2 * Cols + k2] - rad[i2 * Cols + k]) * w;
                return bot + (top - bot) * u;
            }
            /// <summary>
            /// Returns the mean radius at height v, floored at 0.12. Below a grounded base the
            /// value grows by the depth, matching the widening ring MapOn places there. Below an
            /// airborne body it narrows toward 0.14 and reaches it a third of the drop down; with
            /// drop 1.5, v = -0.25 is halfway.
            /// </summary>
            public float Rref(float v) {
                if (v < 0f) return air ? Mathf.Lerp(rowMean[0], 0.14f, Mathf.Min(1f, -v / Mathf.Max(0.5f, drop) * 3f))
                    : rowMean[0] - v;
                float a = Mathf.Clamp01(v / height) * 8f; int i = (int)a, i2 = Mathf.Min(i + 1, 8);
                return Mathf.Max(0.12f, rowMean[i] + (rowMean[i2] - rowMean[i]) * (a - i));
            }
            /// <summary>
            /// reach is how far below the base an arm starts. groundR is the foot radius, which
            /// sizes the melt pool.
            /// </summary>
            public float height = 2f, reach = 1f, groundR = 1f;
            /// <summary>
            /// camAz is the world azimuth from the base toward the camera, eased each frame. lastS
            /// is the squeeze this victim was last drawn at, and lift is the current raise of its
            /// model.
            /// </summary>
            public float seed, nextSample, lift, drop, camAz, lastS;
            /// <summary>
            /// baseOff is measured from the body transform to the bottom centre of its bounds, so
            /// basePos follows the moving body. gn is the ground slope normal, and modelBase0 is
            /// the rest position that Unlift restores.
            /// </summary>
            public Vector3 baseOff, basePos, ground, gn = Vector3.up, modelBase0;
            public readonly float[] rad = new float[Rows * Cols]; public readonly float[] rowMean = new float[Rows];
            public Hand[] hands; public Transform modelBase;
            public readonly List<Shard> shards = new List<Shard>(); public Vector3[] whip;
        }
        /// <summary>
        /// Hands key to Snd.Sfx once Time.time reaches at, then nulls key so it never fires again.
        /// </summary>
        sealed class Later : MonoBehaviour {
            public float at; public string key;
            void Update() {
                if (key != null && Time.time >= at) { Snd.Sfx(key, gameObject); key = null; }
            }
        }
        /// <summary>
        /// Idle adds nothing. Hold follows Hold(s). Hush pins the squeeze at 1 with a frozen
        /// clench. Retreat eases from retreatFrom to 0 over RetreatSeconds and then returns to
        /// Idle.
        /// </summary>
        enum Phase { Idle, Hold, Hush, Retreat }
        struct Shard { public Vector3 p, v; public float size, life, born; }

        Possession owner; Mesh mesh; MeshRenderer mr; Material mat;
        Phase phase; float squeeze, phaseAt, retreatFrom;
        CharVisual visual; Gesture gesture;
        readonly InkMesh im = new InkMesh();
        /// <summary>
        /// Frame state for P, Sec and Finger, which the draw method sets before placing geometry.
        /// fAz and fV are the hand anchor's azimuth and height, fSin and fCos its lean, secLast the
        /// last section for chaining, and fDome switches P over to DomeP.
        /// </summary>
        Victim fw; float fAz, fV, fSize, fSin, fCos, fMir, fRim, fRimA; int secLast; bool fDome;
        /// <summary>
        /// Dome frame for DomeP: dB points away from the camera and dR sideways. dD is the arc
        /// radius, dH1 the straight rise, dCup the cupping strength, and fStag extra arc height for
        /// the current finger.
        /// </summary>
        Vector3 dB, dR, dBase; float dD, dH1, dCup, dGround, fStag;
        /// <summary>
        /// fRim3, fA3 and fSeed3 are the tube rim width, rim alpha and wave phase. lod3 thins
        /// detail in crowds, and Cam3 caches the camera frame in camP, camU and camR.
        /// </summary>
        int tubeN; float fRim3, fA3, fSeed3; bool lod3; Vector3 camP, camU, camR;

        static readonly float[] DomeA = { -12f, -4f, 5f, 13f };
        /// <summary>
        /// KnuckleStag raises each finger's arc over the head by a share set in StagF, so the
        /// knuckles do not line up. DomeJoint and DomeMid scale dome finger widths.
        /// </summary>
        public static float KnuckleStag = 0.8f, KnuckleCap = 1.55f, DomeJoint = 1.1f, DomeMid = 0.88f;
        /// <summary>
        /// Seg splits a finger into three segments summing to 1.0. Mid and Joint scale the width at
        /// segment midpoints and at the two inner joints.
        /// </summary>
        static readonly float[] StagF = { 0.45f, 1.00f, 0.72f, -0.05f }, Seg = { 0.42f, 0.33f, 0.25f }, Mid = { 0.98f, 0.92f, 0.82f }, Joint = { 1.05f, 0.96f };
        /// <summary>
        /// Palm outline in hand units: 13 points around the centre (0, 0.52). The top edge, near y
        /// 1.0, is where fingers rooted at y 0.98 attach.
        /// </summary>
        static readonly float[] PalmX = { -0.3f, 0.3f, 0.41f, 0.47f, 0.48f, 0.42f, 0.13f, -0.13f, -0.42f, -0.50f, -0.56f, -0.52f, -0.41f };
        static readonly float[] PalmY = { 0f, 0f, 0.25f, 0.55f, 0.85f, 1.02f, 1.07f, 1.07f, 1.02f, 0.80f, 0.55f, 0.30f, 0.10f };
        static readonly float[] FingerX = { -0.34f, -0.115f, 0.115f, 0.34f }, FingerL = { 0.98f, 1.10f, 1.00f, 0.80f };
        /// <summary>
        /// Finger angles in degrees, with 0 pointing up the hand's y axis. The A arrays are base
        /// angles and the B arrays are bends, for the open, gripping and grab poses.
        /// </summary>
        static readonly float[] OpenA = { -18f, -6f, 7f, 22f }, OpenB = { 4f, 1.5f, -2f, -5f }, GripA = { -23f, -7f, 9f, 27f }, GripB = { 17f, 6f, -7f, -19f }, GrabA = { -14f, -5f, 5f, 14f };
        /// <summary>
        /// Twenty entries, so every arm caps its segment count n at 18 or 19 and writes indices 0
        /// through n.
        /// </summary>
        static readonly Vector3[] armP = new Vector3[20], armN = new Vector3[20];
        public static float FingerW = 0.15f, Skin = 0.045f, Hook = 0.7f, BossHand = 0.75f, WhipHalf = 0.12f;
        public static float Hug = 1f, AirHug = 1.3f, GroundLift = 0.07f, Rim = 0.055f, RimAlpha = 0.7f, Bands = 0f;
        /// <summary>
        /// Hand scale is body radius times HandSize, clamped to MinHand..MaxHand, and never more
        /// than MaxOfHeight of the height (0.6 when airborne).
        /// </summary>
        public static float HandSize = 1.75f, MinHand = 0.5f, MaxHand = 8.0f, MaxOfHeight = 0.46f;
        public static float GrabSize = 1.9f, GrabOfHeight = 0.55f, GrabFingerW = 0.1f, GrabBelow = 3.2f, GrabHug = 1.1f;
        public static float NeckAt = 0.64f, Spiral = 75f;
        /// <summary>
        /// Squeeze bands: the hand climbs over 0..ClimbEnd, closes over ClimbEnd-0.05..GripEnd, and
        /// tightens in three steps over GripEnd..1.
        /// </summary>
        public static float ClimbEnd = 0.5f, GripEnd = 0.6f, LiftMax = 0.28f;
        public static float RetreatSeconds = 0.3f;
        public static float BurstSeconds = 0.55f, WhipSeconds = 0.24f, ClenchSeconds = 0.07f;
        public static int Lurches = 4, MaxHands = 4;
        public static bool Enabled = true;
        public static bool SnapStar = false;
        /// <summary>
        /// Clamped smoothstep: 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        /// <summary>
        /// Turns linear progress into n lurches: each step eases out over its first 55%, then only
        /// creeps, and it ends exactly where the next step begins. For n = 4 and x = 0.3: d = 1.2,
        /// s = 1, f = 0.2, k ≈ 0.742, so the result is (1 + 0.653 + 0.024) / 4 ≈ 0.419.
        /// </summary>
        static float Stair(float x, int n) {
            if (x <= 0f) return 0f; if (x >= 1f) return 1f;
            float d = x * n; int s = (int)d; float f = d - s, k = 1f - Mathf.Pow(1f - Mathf.Clamp01(f / 0.55f), 3f);
            return (s + 0.88f * k + 0.12f * f) / n;
        }
        /// <summary>
        /// A sine bump over the first 22% of each of n steps, and zero elsewhere. It throbs size
        /// and rim as each tightening step lands: with n = 3 and x = 0.4, the step fraction is 0.2
        /// and the value is sin(0.909π) ≈ 0.28.
        /// </summary>
        static float StairPulse(float x, int n) {
            if (x <= 0f || x >= 1f) return 0f; float d = x * n; d -= (int)d;
            return d < 0.22f ? Mathf.Sin(d / 0.22f * Mathf.PI) : 0f;
        }
        /// <summary>
        /// Bodies whose kept skins total more than ResampleMaxVerts vertices are probed with a mesh
        /// only once.
        /// </summary>
        public static bool UseMesh = true; public static float MeshEvery = 1.6f, BossEvery = 0.7f; public static int ResampleMaxVerts = 15000;
        public static float Creep = 0.07f;
        public static float DomeSize = 3f, DomeOfHeight = 0.6f, DomeStand = 1.3f, DomeCup = 0.5f, DomeClose = 0.1f, DomeTip = 0.66f,
            DomeHook = 0.8f, DomeNearCut = 3f, DomeFingerW = 0.08f; public static bool GrabDome = true;
        /// <summary>
        /// Holds one view per Possession; For replaces destroyed entries and OnDestroy removes its
        /// own.
        /// </summary>
        static readonly Dictionary<Possession, ChokeView> map = new Dictionary<Possession, ChokeView>();
        /// <summary>
        /// Unity's overloaded bool check treats a destroyed stored view as missing, so a fresh
        /// GameObject and view are made.
        /// </summary>
        public static ChokeView For(Possession p) {
            if (!p) return null;
            if (map.TryGetValue(p, out var v) && v) return v;
            var go = new GameObject("ShikamaruChokeView"); v = go.AddComponent<ChokeView>(); v.owner = p; map[p] = v; return v;
        }
        /// <summary>
        /// Busy stays true after the phase returns to Idle while any victim is still melting or
        /// being lowered.
        /// </summary>
        public int Count => victims.Count; public bool Busy => phase != Phase.Idle || victims.Count > 0;
        void Awake() {
            mesh = new Mesh { name = "ShikamaruChokeInk" }; mesh.MarkDynamic(); gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = gameObject.AddComponent<MeshRenderer>(); mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false; mr.enabled = false;
        }
        /// <summary>
        /// Restores every lifted model first, so no body is left raised when the view goes.
        /// </summary>
        void OnDestroy() {
            foreach (var w in victims) Unlift(w);
            if (owner is not null) map.Remove(owner);
            if (mesh) Destroy(mesh); if (mat) Destroy(mat);
        }
        /// <summary>
        /// Starts a fresh hold and cancels a pending Exit. Victims fading out but not yet melting
        /// or bursting are revived so the new hold grips them again.
        /// </summary>
        public void Begin(CharVisual v, Gesture g) {
            phase = Phase.Hold; squeeze = 0f; phaseAt = Time.time; exitAt = -1f;
            visual = v; gesture = g;
            foreach (var w in victims) if (w.burst < 0f && w.melt < 0f) w.gone = -1f;
        }
        /// <summary>
        /// Ignored outside Hold, so Hush and Retreat keep their own progress.
        /// </summary>
        public void Hold(float s) { if (phase == Phase.Hold) squeeze = s; }
        /// <summary>
        /// Only stamps a time; LateUpdate starts the retreat 0.1 s later unless Claim clears the
        /// stamp first.
        /// </summary>
        public void Exit() { exitAt = Time.time; }
        public void Claim() { exitAt = -1f; }
        public void Hush() { phase = Phase.Hush; phaseAt = Time.time; squeeze = 1f; }
        public void LetGo() { EndGesture(0.2f); StartRetreat(); }
        /// <summary>
        /// Clears gesture in any case, so the gesture is handed to EndGesture on visual at most
        /// once.
        /// </summary>
        public void EndGesture(float fade) {
            if (visual && gesture != null) visual.EndGesture(gesture, fade);
            gesture = null;
        }
        public Gesture Gesture => gesture;
        public CharVisual Visual => visual;
        /// <summary>
        /// Only Hold and Hush can retreat; Hush starts from 1 and Hold from the current squeeze.
        /// Each victim not burst or gone melts from the squeeze it was last drawn at, or from
        /// retreatFrom when that was zero.
        /// </summary>
        void StartRetreat() {
            if (phase == Phase.Idle || phase == Phase.Retreat) return;
            retreatFrom = phase == Phase.Hush ? 1f : squeeze;
            phase = Phase.Retreat; phaseAt = Time.time;
            foreach (var w in victims) if (w.burst < 0f && w.gone < 0f) Melt(w, w.lastS > 0f ? w.lastS : retreatFrom);
        }
        /// <summary>
        /// Ends the hold at once: each active victim bursts toward the owner's feet and melts from
        /// full grip. Victims already melting or bursting, and those gone for half a second or
        /// more, are skipped.
        /// </summary>
        public void Snap() {
            float now = Time.time;
            Vector3 corpse = owner && owner.body ? owner.body.footPosition : transform.position;
            int n = 0;
            foreach (Victim w in victims) {
                if (w.burst >= 0f || w.melt >= 0f) continue;
                if (w.gone >= 0f && now - w.gone >= 0.5f) continue;
                Combat.Trace?.Invoke("CHOKE_VIEW snap " + (w.b ? w.b.name : "?") + " lift=" + w.lift.ToString("0.00")
                    + " modelBase=" + (w.modelBase ? w.modelBase.name : "none") + " hands=" + w.hands.Length + " h=" + w.height.ToString("0.0"));
                Burst(w, 1f, corpse, true); Melt(w, 1f);
                // The post-increment lets only the first four victims crack, with delays of 0.018,
                // 0.036, 0.054 and 0.072 s.
                if (n++ < 4) Crack(w, n * 0.018f);
            }
            phase = Phase.Idle; squeeze = 0f;
        }
        /// <summary>
        /// A throwaway sound object at 70% of the body's height. Later fires after delay, and the
        /// object is destroyed after 2.5 s either way.
        /// </summary>
        void Crack(Victim w, float delay) {
            var go = new GameObject("ShikamaruChokeCrack"); go.transform.position = w.basePos + Vector3.up * (w.height * 0.7f);
            go.AddComponent<AkGameObj>(); var l = go.AddComponent<Later>(); l.at = Time.time + delay; l.key = "ChokeCrack";
            UnityEngine.Object.Destroy(go, 2.5f);
        }
        /// <summary>
        /// Registers a victim and measures it with a first Sample before picking hands. The order
        /// matters, because height and air decide the hand count, the grab choice and hug.
        /// </summary>
        Victim Add(CharacterBody b) {
            // seed keeps the low ten bits of the instance id, so it lies between 0 and about
            // 378.5.
            var w = new Victim { b = b, boss = Possession.IsBoss(b), seed = (b.GetInstanceID() & 0x3ff) * 0.37f };
            victims.Add(w);
            var model = b.modelLocator ? b.modelLocator.modelTransform : null;
            var list = new List<SkinnedMeshRenderer>();
            // Only enabled skins with 60 to 40000 vertices are considered, and the sort keeps the
            // three largest.
            if (model) foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                    if (r && r.enabled && r.sharedMesh && r.sharedMesh.vertexCount >= 60 && r.sharedMesh.vertexCount <= 40000) list.Add(r);
            list.Sort((x, y) => y.sharedMesh.vertexCount.CompareTo(x.sharedMesh.vertexCount));
            if (list.Count > 3) list.RemoveRange(3, list.Count - 3);
            w.skins = list.ToArray(); w.noMesh = w.skins.Length == 0;
            foreach (var r in w.skins) w.verts += r.sharedMesh.vertexCount;
            Sample(w, true);
            float mir = (b.GetInstanceID() & 1) == 0 ? 1f : -1f;
            int n = owner ? owner.Count : 1;
            // Bosses get four hands, bodies taller than 3.4 get three, and the rest get two. An
            // owner.Count above 8 caps this at two and above 14 at one; MaxHands caps everything.
            int hn = w.boss ? 4 : w.height > 3.4f ? 3 : 2;
            if (n > 8) hn = Mathf.Min(hn, 2);
            if (n > 14) hn = 1;
            hn = Mathf.Min(hn, MaxHands);
            w.hands = new Hand[hn];
            w.small = w.height < 1.7f;
            // The main hand sits at neck height, nearly facing the camera. The others differ in
            // side, height and size, and arrive after 0.1, 0.18 and 0.24 of the squeeze range.
            w.hands[0] = new Hand { main = true, mirror = mir, azOff = mir * 0.1f, vFrac = NeckAt, seed = w.seed };
            if (hn > 1) w.hands[1] = new Hand { mirror = -mir, azOff = 3.14159f - mir * 0.45f, vFrac = w.small ? 0.6f : 0.5f, delay = 0.1f, size = 0.85f, seed = w.seed + 2 };
            if (hn > 2) w.hands[2] = new Hand { mirror = mir, azOff = -mir * 1.25f, vFrac = 0.34f, delay = 0.18f, size = 0.7f, seed = w.seed + 4 };
            if (hn > 3) w.hands[3] = new Hand { mirror = -mir, azOff = mir * 1.7f, vFrac = 0.58f, delay = 0.24f, size = 0.8f, seed = w.seed + 6 };
            // Bosses rebuild the extra hands smaller, lower and out to the sides, with the fourth
            // behind the body.
            if (w.boss) {
                w.hands[0].size = BossHand; w.hands[0].azOff = mir * 0.2f;
                if (hn > 1) w.hands[1] = new Hand { mirror = -mir, azOff = -mir * 1.35f, vFrac = 0.3f, delay = 0.08f, size = BossHand * 0.56f, seed = w.seed + 2 };
                if (hn > 2) w.hands[2] = new Hand { mirror = mir, azOff = mir * 1.45f, vFrac = 0.42f, delay = 0.16f, size = BossHand * 0.56f, seed = w.seed + 4 };
                if (hn > 3) w.hands[3] = new Hand { mirror = -mir, azOff = 3.14159f + mir * 0.3f, vFrac = 0.58f, delay = 0.22f, size = BossHand * 0.8f, seed = w.seed + 6 };
            }
            // A non-boss shorter than GrabBelow gets a single grab hand, replacing all of the
            // above. Airborne bodies with several hands have their first two lowered.
            if (!w.boss && w.height < GrabBelow) w.hands = new[] { new Hand { main = true, grab=true, mirror = mir, vFrac = 0.56f, seed = w.seed } };
            else if (w.air && hn > 1) { w.hands[0].vFrac = 0.42f; w.hands[1].vFrac = 0.40f; }
            w.hug = w.air ? AirHug : w.hands[0].grab ? GrabHug : Hug;
            // dark rises from 0 to 1 as the ground's shade fraction goes from 0.55 to 0.88; it
            // widens and strengthens rims.
            w.dark = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.88f, ShadowEnvironment.ShadeFraction(w.ground, 11f)));
            var cam = Fx.Cam();
            Vector3 toCam = cam ? cam.transform.position : owner && owner.body ? owner.body.corePosition : w.basePos + Vector3.forward;
            // Angle in the XZ plane from the base toward the camera, or toward a fallback point,
            // so that the hands face the viewer.
            w.camAz = Mathf.Atan2(toCam.z - w.basePos.z, toCam.x - w.basePos.x);
            w.modelBase = b.modelLocator ? b.modelLocator.modelBaseTransform : null;
            if (w.modelBase) w.modelBase0 = w.modelBase.localPosition;
            return w;
        }
        /// <summary>
        /// Bursting or melting victims are skipped, so a body grabbed again gets a fresh Victim
        /// while the old one finishes melting.
        /// </summary>
        Victim Find(CharacterBody b) { foreach (var w in victims) if (w.b == b && w.burst < 0f && w.melt < 0f) return w; return null; }
        /// <summary>
        /// Marks the victims the owner still links; during Hold, LateUpdate treats an unlinked
        /// victim as lost.
        /// </summary>
        void Sync() {
            foreach (var w in victims) w.linked = false;
            if (!owner) return;
            int n = 0;
            foreach (var l in owner.Links) {
                if (!l.victim) continue;
                var w = Find(l.victim);
                // At most four new victims are added per call, spreading the cost of Add's
                // sampling over frames.
                if (w == null) { if (n >= 4) continue; w = Add(l.victim); n++; }
                w.linked = true;
                if (w.gone >= 0f && phase == Phase.Hold) w.gone = -1f;
            }
        }
        static GameObject probeRoot;
        static readonly List<Collider> cols = new List<Collider>();
        static readonly float[] tmp = new float[Rows * Cols];
        static readonly MeshCollider[] probe = new MeshCollider[3];
        static readonly Mesh[] probeMesh = new Mesh[3];
        /// <summary>
        /// Static across all views, so skins are baked for at most one victim per frame.
        /// </summary>
        static int meshFrame = -1;
        /// <summary>
        /// Casts rays inward toward the vertical axis from a ring on each grid row, and turns each
        /// entry distance into a radius. Baked skins are tried first, then hurtbox colliders. Gaps
        /// are then filled, smoothed, and blended into the previous shape.
        /// </summary>
        void Sample(Victim w, bool first) {
            var cb = w.b; if (!cb) return;
            // A 0 to 0.2 s offset from seed staggers the samples of many bodies across frames.
            w.nextSample = Time.time + (w.boss ? BossEvery : MeshEvery) + Mathf.Repeat(w.seed, 0.2f);
            cols.Clear(); int probed = 0;
            bool wantMesh = UseMesh && !w.noMesh;
            // Heavy meshes return here after their first mesh probe, keeping their shape.
            if (wantMesh && w.meshed && w.verts > ResampleMaxVerts) return;
            // Probes only when no victim has baked yet this frame. If no skin bakes, the victim is
            // marked noMesh for good.
            if (wantMesh && !first && Time.frameCount != meshFrame) {
                meshFrame = Time.frameCount; probed = Probe(w);
                if (probed == 0) w.noMesh = true;
            } else if (wantMesh) { w.nextSample = Time.time; if (!first) return; }
            var g = cb.hurtBoxGroup;
            if (g && g.hurtBoxes != null)
                foreach (var h in g.hurtBoxes)
                    if (h && h.collider && h.collider.enabled && h.gameObject.activeInHierarchy && cols.Count < 28) cols.Add(h.collider);
            if (cols.Count == 0 && cb.mainHurtBox && cb.mainHurtBox.collider && cb.mainHurtBox.collider.enabled) cols.Add(cb.mainHurtBox.collider);
            Bounds bp;
            if (cols.Count > 0) { bp = cols[0].bounds; for (int i = 1; i < cols.Count; i++) bp.Encapsulate(cols[i].bounds); }
            else {
                // A later sample that finds no colliders keeps the old shape. Only the first
                // sample falls back to a box at corePosition.
                if (!first) return;
                bp = new Bounds(cb.corePosition, Vector3.one * Mathf.Max(1f, cb.radius * 2f));
            }
            int mask = LayerIndex.world.mask;
            bool air = false;
            var foot = new Vector3(bp.center.x, bp.min.y, bp.center.z);
            float fr = Mathf.Max(0.6f, cb.radius);
            // ShadowEnvironment's node decides if it has one. Otherwise a downward ray marks the
            // body airborne when the ground lies more than 1.5 below the bottom of its bounds.
            if (ShadowEnvironment.NodeOf(cb, out var node)) { air = node.airborne; foot = node.foot; fr = Mathf.Min(node.footRadius, 4.5f); }
            else if (Physics.Raycast(bp.center, Vector3.down, out var dh, 80f, mask, QueryTriggerInteraction.Ignore)) {
                foot = dh.point; air = dh.distance > bp.extents.y + 1.5f;
            }
            // A short ray snaps the foot to the surface. A normal with y below 0.5, steeper than
            // 60°, is replaced by up.
            if (Physics.Raycast(foot + Vector3.up * 0.5f, Vector3.down, out var ds, 1.6f, mask, QueryTriggerInteraction.Ignore)) { foot = ds.point; w.gn = ds.normal.y > 0.5f ? ds.normal : Vector3.up; }
            // The current lift is taken off the bounds and added back to each row's ray height, so
            // raising the model neither inflates the height nor moves the base.
            float cal = w.lift;
            // A grounded bottom reaches down to the foot and stays at least 0.6 below the top.
            float top = bp.max.y - cal, bot = air ? (bp.min.y - cal) : Mathf.Min(foot.y, top - 0.6f);
            float span = Mathf.Max(0.6f, top - bot), cx = bp.center.x, cz = bp.center.z;
            // The ray start distance is 2.3 × the largest horizontal extent + 0.9 for meshes, or
            // 1.45 × + 0.4 for colliders. A radius is qr minus the hit distance, so a miss leaves
            // 0.
            float qr = Mathf.Max(bp.extents.x, bp.extents.z) * (probed > 0 ? 2.3f : 1.45f) + (probed > 0 ? 0.9f : 0.4f);
            float sum = 0f; int nsum = 0;
            for (int rw = 0; rw < Rows; rw++) {
                float y = bot + cal + span * Mathf.Lerp(0.03f, 0.97f, rw / (float)(Rows - 1));
                for (int i2 = 0; i2 < Cols; i2++) {
                    float az = i2 / (float)Cols * Mathf.PI * 2f;
                    Vector3 d = new Vector3(Mathf.Cos(az), 0f, Mathf.Sin(az));
                    var ray = new Ray(new Vector3(cx, y, cz) + d * qr, -d);
                    float best = float.MaxValue;
                    for (int i = 0; i < probed; i++)
                        if (probe[i].Raycast(ray, out var h1, qr) && h1.distance < best) best = h1.distance;
                    if (best == float.MaxValue) for (int i = 0; i < cols.Count; i++)
                            if (cols[i].Raycast(ray, out var h2, qr) && h2.distance < best) best = h2.distance;
                    float r = best < float.MaxValue ? qr - best : 0f;
                    tmp[rw * Cols + i2] = r; if (r > 0f) { sum += r; nsum++; }
                }
            }
            for (int i = 0; i < probed; i++) probe[i].enabled = false;
            // cap each row at 1.5x its median
            for (int rw = 0; rw < Rows; rw++) {
                // Gathers a row's hits into rowTmp; rows with fewer than three hits are left
                // uncapped.
                int n = 0; for (int i = 0; i < Cols; i++) if (tmp[rw * Cols + i] > 0f) rowTmp[n++] = tmp[rw * Cols + i];
                if (n < 3) continue;
                System.Array.Sort(rowTmp, 0, n); float md = rowTmp[n / 2] * 1.5f;
                for (int i = 0; i < Cols; i++) if (tmp[rw * Cols + i] > md) tmp[rw * Cols + i] = md;
            }
            // Falls back to 70% of the body radius, and at least 0.4, when nothing was hit.
            float mean = nsum > 0 ? sum / nsum : Mathf.Max(0.4f, cb.radius * 0.7f);
            float minR = mean * 0.38f;
            // Fills each miss from the nearest hit in the same column, checking below before above
            // at each distance, at 88% of that radius, or else at 70% of the mean. Filled cells
            // are stored negated, so the search, which accepts only positive cells, never copies a
            // fill.
            for (int i = 0; i < Cols; i++) for (int rw = 0; rw < Rows; rw++) {
                if (tmp[rw * Cols + i] > 0f) continue;
                float sub = 0f;
                for (int dd = 1; dd < Rows && sub <= 0f; dd++) {
                    if (rw - dd >= 0 && tmp[(rw - dd) * Cols + i] > 0f) sub = tmp[(rw - dd) * Cols + i] * 0.88f;
                    else if (rw + dd < Rows && tmp[(rw + dd) * Cols + i] > 0f) sub = tmp[(rw + dd) * Cols + i] * 0.88f;
                }
                tmp[rw * Cols + i] = -(sub > 0f ? sub : mean * 0.7f);
            }
            // Restores the fills' signs and floors every cell at 38% of the mean.
            for (int q = 0; q < tmp.Length; q++) tmp[q] = Mathf.Max(minR, Mathf.Abs(tmp[q]));
            // The first sample, and the first that uses a mesh, replace the shape; later ones move
            // halfway. This reads as first || (probed > 0 && !meshed).
            float live = first || probed > 0 && !w.meshed ? 1f : 0.5f;
            if (probed > 0) w.meshed = true;
            for (int rw = 0; rw < Rows; rw++) {
                float rs = 0f;
                for (int i = 0; i < Cols; i++) {
                    // Circular 1-2-1 smoothing across columns; the modulo wraps column 0 to column
                    // 11.
                    float sm = 0.25f * tmp[rw * Cols + (i + Cols - 1) % Cols] + 0.5f * tmp[rw * Cols + i] + 0.25f * tmp[rw * Cols + (i + 1) % Cols];
                    int cell = rw * Cols + i; w.rad[cell] += (sm - w.rad[cell]) * live; rs += w.rad[cell];
                }
                w.rowMean[rw] = rs / Cols;
            }
            Vector3 bo = new Vector3(cx, bot, cz) - cb.transform.position;
            w.baseOff = first ? bo : Vector3.Lerp(w.baseOff, bo, 0.5f);
            w.height = first ? span : Mathf.Lerp(w.height, span, 0.5f);
            w.air = air; w.ground = foot; w.groundR = fr;
            w.basePos = cb.transform.position + w.baseOff;
            w.drop = Mathf.Max(0f, w.basePos.y - foot.y);
            // An airborne reach is the drop, at least 0.6. A grounded one is 55% of the foot
            // radius, clamped to 0.45..2.5, so a radius of 1 gives 0.55.
            w.reach = air ? Mathf.Max(0.6f, w.drop) : Mathf.Clamp(fr * 0.55f, 0.45f, 2.50f);
            w.sampled = true;
            for (int i = 0; i < Rows; i++) rowTmp[i] = w.rowMean[i];
            // Sorts the row means of rows 2 to 7 in place; index 5 is then the fourth smallest, an
            // upper median that leaves out the bottom two rows and the top row.
            System.Array.Sort(rowTmp, 2, 6); w.rBody = rowTmp[5];
            Combat.Trace?.Invoke("CHOKE_SURFACE " + cb.name + " mesh=" + probed + " cols=" + cols.Count
                + " h=" + w.height.ToString("0.00") + " rBody=" + w.rBody.ToString("0.00") + " air=" + air + " first=" + first);
        }
        static readonly float[] rowTmp = new float[Mathf.Max(Rows, Cols)];
        /// <summary>
        /// Bakes up to three skins into the shared probe colliders at the current pose and returns
        /// the count. Any exception switches the probes off and returns 0.
        /// </summary>
        static int Probe(Victim w) {
            int added = 0;
            try {
                if (!probeRoot) {
                    probeRoot = new GameObject("ShikamaruChokeProbe"); UnityEngine.Object.DontDestroyOnLoad(probeRoot);
                    for (int i = 0; i < 3; i++) {
                        var go = new GameObject("Probe" + i); go.transform.SetParent(probeRoot.transform, false);
                        go.layer = LayerIndex.noCollision.intVal;
                        // Created disabled; Sample tests them one by one with Collider.Raycast.
                        probe[i] = go.AddComponent<MeshCollider>(); probe[i].cookingOptions = MeshColliderCookingOptions.UseFastMidphase;
                        probe[i].enabled = false; probeMesh[i] = new Mesh { name = "ShikamaruChokeBake" + i };
                    }
                }
                foreach (var r in w.skins) {
                    if (!r || !r.enabled || !r.gameObject.activeInHierarchy || !r.sharedMesh) continue;
                    r.BakeMesh(probeMesh[added], true);
                    probe[added].transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                    // Setting sharedMesh to null before reassigning the same Mesh makes the
                    // collider take up the newly baked geometry.
                    probe[added].sharedMesh = null; probe[added].sharedMesh = probeMesh[added]; probe[added].enabled = true;
                    if (++added >= 3) break;
                }
                // Pushes the new probe transforms to physics before Sample's raycasts in the same
                // frame.
                if (added > 0) Physics.SyncTransforms();
            } catch (Exception e) {
                Plugin.Log.LogWarning("SHIKAMARU_CHOKE mesh probe off for " + (w.b ? w.b.name : "?") + ": " + e.Message);
                for (int i = 0; i < 3; i++) if (probe[i]) probe[i].enabled = false; added = 0;
            }
            return added;
        }
        /// <summary>
        /// Wraps surface coordinates onto the body, where az is a world azimuth and v a height
        /// above the base (negative below it). Radius × hug + Skin sets the distance out, and the
        /// model lift is added so geometry follows a raised body.
        /// </summary>
        static Vector3 MapOn(Victim w, float az, float v) {
            float cx = Mathf.Cos(az), sz = Mathf.Sin(az), r, knee;
            if (v >= 0f) {
                r = w.Radius(v, az) * w.hug + Skin;
                // On the ground the lift fades in over the lowest 35% of height, keeping foot
                // points down. With lift 0.2 and height 2, v = 0.35 rises by 0.1.
                knee = w.air ? w.lift : w.lift * Mathf.Clamp01(v / (0.35f * w.height));
                if (v > w.height && w.air) {
                    float e = v - w.height; r *= 1f - 0.5f * Mathf.Clamp01(e / Mathf.Max(0.2f, r));
                    return new Vector3(w.basePos.x + cx * r, w.basePos.y + v + knee, w.basePos.z + sz * r);
                }
                // Above a grounded body the radius shrinks to zero over a rise equal to itself,
                // while the height stops at most 0.08 above the top, forming a cap.
                if (v > w.height) { float e = v - w.height; r *= Mathf.Clamp01(1f - e / Mathf.Max(0.2f, r));
                    return new Vector3(w.basePos.x + cx * r, w.basePos.y + w.height + knee + Skin + Mathf.Min(e, 0.08f), w.basePos.z + sz * r); }
                return new Vector3(w.basePos.x + cx * r, w.basePos.y + v + knee + (w.air ? 0f : GroundLift * Mathf.Clamp01(1f - v * 4f)), w.basePos.z + sz * r);
            }
            // Below a grounded base the ring widens by the depth and lies on the plane through
            // ground with normal gn. With gn = (0.6, 0.8, 0), a point 1 unit further along x sits
            // 0.75 lower.
            if (!w.air) {
                float rr = w.Radius(0f, az) * w.hug + Skin - v;
                float px = w.basePos.x + cx * rr, pz = w.basePos.z + sz * rr;
                float y = w.ground.y - (w.gn.x * (px - w.ground.x) + w.gn.z * (pz - w.ground.z)) / Mathf.Max(0.3f, w.gn.y);
                return new Vector3(px, y + GroundLift, pz);
            }
            // Below an airborne body, points slide from the lifted base to the ground point while
            // the ring narrows to 0.14 a third of the way down.
            float t = Mathf.Clamp01(-v / Mathf.Max(0.3f, w.drop));
            float rSc = Mathf.Lerp(w.Radius(0f, az) * AirHug + Skin, 0.14f, Mathf.Min(1f, t * 3f));
            var cen = Vector3.Lerp(new Vector3(w.basePos.x, w.basePos.y + w.lift, w.basePos.z), w.ground + Vector3.up * GroundLift, t);
            return new Vector3(cen.x + cx * rSc, cen.y, cen.z + sz * rSc);
        }
        /// <summary>
        /// s is the distance along a route that runs out from the base centre to dD behind the
        /// body, straight up to dH1, over the head on a half circle, and down the camera side. xl
        /// is the sideways offset.
        /// </summary>
        Vector3 DomeP(float xl, float s) {
            float p, rise;
            if (s <= 0f) { p = Mathf.Max(0f, dD + s); rise = 0f; }
            else if (s <= dH1) { p = dD; rise = s; }
            else {
                float half = 3.14159f * dD, u = s - dH1;
                // a runs from 0 to π. At a = π/2, p = 0 and rise = dH1 + dD + fStag, the peak over
                // the head.
                if (u <= half) { float a = u / dD; p = dD * Mathf.Cos(a); rise = dH1 + (dD + fStag) * Mathf.Sin(a); }
                else { p = -dD; rise = dH1 - (u - half); }
            }
            // Sideways points are drawn toward the body's axis by dCup × xl², at full strength
            // behind and up to 40% in front, cupping the hand.
            float hinge = dCup * xl * xl * Mathf.Clamp(p / dD, -0.4f, 1f);
            Vector3 v = dBase + dB * (p - hinge) + dR * xl;
            v.y = s <= 0f ? dGround + GroundLift : dBase.y + rise + fw.lift * Mathf.Clamp01(rise / (0.35f * fw.height));
            return v;
        }
        /// <summary>
        /// Dome grab hand, used when Hands3 is off and GrabDome is on: an arm up the body's back, a
        /// palm, four fingers over the head and a thumb. Nothing is drawn when the camera is nearer
        /// than DomeNearCut.
        /// </summary>
        void DrawDomeHand(Victim w, Hand h, float sh, float t, float clench, bool still) {
            float fu = Mathf.Clamp01(sh / 0.05f), lu = Stair(Mathf.Clamp01(sh / ClimbEnd), Lurches);
            float gu = Smooth(Mathf.InverseLerp(ClimbEnd - 0.05f, GripEnd, sh)), mu = Mathf.InverseLerp(GripEnd, 1f, sh);
            float fx = Stair(mu, 3) + clench, jn = StairPulse(mu, 3);
            float tw = Mathf.Min(fx, 1.3f);
            var camG = Fx.Cam();
            float cd = camG ? Vector3.Distance(camG.transform.position, w.basePos + Vector3.up * (w.height * 0.5f)) : 20f;
            float far = Mathf.InverseLerp(3.5f, 11f, cd);
            // Hands shrink toward 62% as owner.Count goes from 4 to 10, and toward 45% as the
            // camera nears 3.5.
            float sz = owner ? Mathf.Lerp(1f, 0.62f, Mathf.InverseLerp(4f, 10f, owner.Count)) : 1f;
            if (cd < DomeNearCut) return;
            float hs = Mathf.Clamp(Mathf.Max(DomeSize * w.rBody, DomeOfHeight * w.height), MinHand, MaxHand)
                * Mathf.Lerp(0.45f, 1f, far) * sz * (0.3f + 0.7f * fu) * (1f - 0.05f * jn + 0.08f * clench);
            // defTop is the arc radius, 1.3 × rBody and at least 0.3. defLift, where the climb
            // meets the arc, never drops below a quarter of the height.
            float defTop = Mathf.Max(0.3f, w.rBody * DomeStand);
            float defLift = Mathf.Max(0.25f * w.height, w.height - defTop * 0.7f);
            float half = 3.14159f * defTop;
            float a0 = w.camAz;
            float ca = Mathf.Cos(a0), sa = Mathf.Sin(a0);
            dB = new Vector3(-ca, 0f, -sa); dR = new Vector3(-sa, 0f, ca);
            dBase = w.basePos;
            dD = defTop; dH1 = defLift;
            dCup = DomeCup / Mathf.Max(0.3f, hs) * (0.4f + 0.6f * gu);
            dGround = w.ground.y;
            // The palm base starts below zero, on the ground, and climbs to a hand length short of
            // the arc, so the fingers reach over the top.
            float standH = -Mathf.Min(0.9f * hs, defTop * 0.9f), sceneTop = defLift - hs * 0.98f;
            float rise = Mathf.Lerp(standH, sceneTop, lu) + 0.05f * hs * tw;
            // Finger length in hand units: short while climbing, then long enough to cover the arc
            // and drop down the front to DomeTip of the height, less DomeClose as the hand
            // tightens.
            float th = Mathf.Lerp(Mathf.Lerp(0.9f, half * 0.55f / hs, lu), (half + Mathf.Max(0.1f, defLift - w.height * (DomeTip - DomeClose * tw))) / hs, gu);
            float fringe = Rim * (0.8f + 0.25f * w.dark), fA = Mathf.Min(1f, (RimAlpha + 0.16f * w.dark) * (1f + 0.2f * jn + 0.3f * clench));
            fw = w; fDome = true; fV = rise; fSize = hs; fMir = h.mirror; fRim = fringe; fRimA = fA; fSin = 0f; fCos = 1f;
            {
                // The arm starts at s = -defTop, which DomeP maps to the base centre, with one
                // section per 0.3 units, between 4 and 18.
                float topS = -defTop, botS = rise;
                if (botS - topS > 0.15f) {
                    int rn = Mathf.Clamp(Mathf.CeilToInt((botS - topS) / 0.3f), 4, 18);
                    int rprev = -1;
                    for (int r = 0; r <= rn; r++) {
                        float f = r / (float)rn;
                        float rx = hs * Forearm(f) * 0.9f;
                        int j = im.Section(DomeP((still ? 0f : 0.04f) * hs * (1f - f) * Mathf.Sin(f * 5f - t * 3f + h.seed),
                            Mathf.Lerp(topS, botS, f)), dR, rx, rx, fringe, fA, 1f);
                        if (rprev >= 0) im.Link(rprev, j); rprev = j;
                    }
                    secLast = rprev; Sec(0f, 0.02f, 0f, 0.25f); Sec(0f, 0.24f, 0f, 0.36f);
                }
            }
            float palmZ = 1.00f - 0.12f * tw;
            float palmFring = fringe / hs;
            // Each outline point gets four vertices: halfway in, an edge inset by the rim, the
            // rim, and an outer rim at zero alpha. first records im.v.Count, so point i starts at
            // first + i*4.
            int j2 = im.Black(P(0f, 0.52f), 1f); int first = im.v.Count; int pn = PalmX.Length;
            for (int i = 0; i < pn; i++) { float cx = PalmX[i] * palmZ, cy = PalmY[i];
                float dxx = cx - 0f, dyy = cy - 0.52f, mg = Mathf.Sqrt(dxx * dxx + dyy * dyy), dux = dxx / mg, duy = dyy / mg;
                float bwd = Mathf.Max(0f, mg - palmFring * 0.8f);
                im.Black(P(0f + dxx * 0.55f, 0.52f + dyy * 0.55f), 1f);
                im.Black(P(0f + dux * bwd, 0.52f + duy * bwd), 1f); im.Indigo(P(cx, cy), fA); im.Indigo(P(cx + dux * palmFring, cy + duy * palmFring), 0f); }
            for (int i = 0; i < pn; i++) { int j = first + i * 4, nx = first + (i + 1) % pn * 4;
                im.Tri(true, j2, j, nx); im.Tri(true, j, j + 1, nx); im.Tri(true, nx, j + 1, nx + 1);
                im.Tri(false, j + 1, j + 2, nx + 1); im.Tri(false, nx + 1, j + 2, nx + 2); im.Tri(false, j + 2, j + 3, nx + 2); im.Tri(false, nx + 2, j + 3, nx + 3); }
            // bd is 1 while climbing and 0 once closed, so the finger wave (w2, bw) only moves
            // during the climb. bb is a fast shake that grows with tightening and is zero when
            // still.
            float bd = 1f - gu, bb = still ? 0f : 1.2f * Mathf.Min(1f, fx) * Mathf.Sin(t * 31f + h.seed), bw = bd * Mathf.Sin((lu * 6f + 0.6f) * Mathf.PI * 2f);
            for (int i = 0; i < 4; i++) { float w2 = bd * Mathf.Sin((lu * 6f + i * 0.27f) * Mathf.PI * 2f);
                fStag = KnuckleStag * defTop * StagF[i];
                Finger(FingerX[i] * palmZ, 0.98f, Mathf.Lerp(OpenA[i], DomeA[i], gu) + 3f * w2,
                    FingerL[i] * th, DomeFingerW * (1f + 0.1f * fx), Mathf.Lerp(OpenB[i], GripB[i] * 0.6f * (1f + DomeHook * fx), gu) + 8f * w2 + bb); }
            fStag = 0f;
            Finger(-0.5f * palmZ, 0.42f, Mathf.Lerp(-50f, -36f, gu) - 4f * bw, Mathf.Lerp(0.3f, 0.85f, gu) * fu, DomeFingerW * 1.35f * (1f + 0.1f * fx),
                Mathf.Lerp(4f, 14f * (1f + 0.4f * fx), gu) - 6f * bw - bb);
            fDome = false;
        }
        /// <summary>
        /// Maps hand-local (x, y): mirrors it, rotates it by the lean, scales it by fSize, and
        /// turns the sideways arc into azimuth by dividing by the local mean radius. For example,
        /// 0.3 across a radius of 0.6 gives 0.5 rad.
        /// </summary>
        Vector3 P(float x, float y) {
            if (fDome) return DomeP(x * fMir * fSize, fV + y * fSize);
            x *= fMir; float a = fSize * (x * fCos + y * fSin), b = fSize * (-x * fSin + y * fCos), v = fV + b;
            return MapOn(fw, fAz + a / Mathf.Max(0.1f, fw.Rref(v)), v);
        }
        /// <summary>
        /// One stroke cross-section, ±hw along angle a about (x, y), linked to secLast so
        /// successive calls form one strip; spans under 1e-5 are skipped.
        /// </summary>
        void Sec(float x, float y, float a, float hw) {
            float ex = Mathf.Cos(a) * hw, ez = -Mathf.Sin(a) * hw;
            Vector3 p0 = P(x - ex, y - ez), p1 = P(x + ex, y + ez), tang = p1 - p0;
            float len = tang.magnitude; if (len < 1e-5f) return;
            int i = im.Section((p0 + p1) * 0.5f, tang / len, len * 0.5f, len * 0.5f, fRim, fRimA, 1f);
            if (secLast >= 0) im.Link(secLast, i);
            secLast = i;
        }
        /// <summary>
        /// A camera-facing oval of 14 points, 8% narrower than tall and shifted down by 35% of r,
        /// with a filled centre and two fading rim rings.
        /// </summary>
        void Knuckle(Vector3 p, float r) {
            var cam = Fx.Cam(); if (!cam) return;
            Vector3 right = cam.transform.right, up = cam.transform.up;
            p -= up * r * 0.35f;
            int c = im.Black(p, 1f), first = im.v.Count; const int n = 14;
            for (int i = 0; i < n; i++) { float a = i * Mathf.PI * 2f / n;
                Vector3 d = right * Mathf.Cos(a) * 0.92f + up * Mathf.Sin(a) * 1.08f;
                im.Black(p + d * Mathf.Max(0f, r - fRim * 0.8f), 1f); im.Indigo(p + d * r, fRimA * 0.8f); im.Indigo(p + d * (r + fRim), 0f); }
            for (int i = 0; i < n; i++) { int j = first + i * 3, nx = first + (i + 1) % n * 3;
                im.Tri(true, c, j, nx); im.Tri(false, j, j + 1, nx); im.Tri(false, nx, j + 1, nx + 1); im.Tri(false, j + 1, j + 2, nx + 1); im.Tri(false, nx + 1, j + 2, nx + 2); }
        }
        /// <summary>
        /// From 0.1 behind its base, a finger runs three Seg × len segments at a0 degrees (0 is
        /// up). It turns by 45% of bend at the first joint and 155% at the second, then ends in two
        /// tapering sections. Dome fingers add four sections inside each segment; flat fingers add
        /// one.
        /// </summary>
        void Finger(float bx, float by, float a0, float len, float hw, float bend) {
            float a = a0 * Mathf.Deg2Rad, b = bend * Mathf.Deg2Rad;
            float px = bx - Mathf.Sin(a) * 0.1f, py = by - Mathf.Cos(a) * 0.1f;
            secLast = -1; Sec(px, py, a, hw);
            int sub = fDome ? 5 : 2;
            // apex is the DomeP distance of the arc's peak. Apex interpolates the x where the
            // finger first crosses it, and a knuckle is drawn there.
            float apex = fDome ? dH1 + 1.5708f * dD : 0f;
            float lastS = fV + py * fSize, lastX = px, capX = float.NaN;
            System.Action<float, float> Apex = (x, y) => { float nsv = fV + y * fSize;
                if (float.IsNaN(capX) && lastS < apex && nsv >= apex) capX = Mathf.Lerp(lastX, x, (apex - lastS) / Mathf.Max(1e-4f, nsv - lastS));
                lastS = nsv; lastX = x; };
            for (int i = 0; i < 3; i++) {
                float seg = Seg[i] * len;
                float cx = Mathf.Sin(a), cy = Mathf.Cos(a);
                for (int k = 1; k < sub; k++) { float u = k / (float)sub;
                    Sec(px + cx * seg * u, py + cy * seg * u, a, hw * Mid[i] * (fDome ? DomeMid : 1f));
                    if (fDome) Apex(px + cx * seg * u, py + cy * seg * u); }
                px += cx * seg; py += cy * seg;
                if (fDome) Apex(px, py);
                if (i < 2) { float turn = b * (i == 0 ? 0.45f : 1.55f); Sec(px, py, a + turn * 0.5f, hw * Joint[i] * (fDome ? DomeJoint : 1f)); a += turn; }
            }
            if (!float.IsNaN(capX) && KnuckleCap > 0f) Knuckle(DomeP(capX * fMir * fSize, apex), hw * fSize * KnuckleCap);
            Sec(px, py, a, hw * 0.62f);
            Sec(px + Mathf.Sin(a) * 0.08f, py + Mathf.Cos(a) * 0.08f, a, hw * 0.2f);
        }
        /// <summary>
        /// Rescales S past the hand's delay: with delay 0.18, S = 0.6 gives q = 0.42 / 0.82 ≈ 0.51.
        /// Nothing is drawn until q is above zero.
        /// </summary>
        void DrawHand(Victim w, Hand h, float S, float t, float clench, bool still) {
            float q = Mathf.Clamp01((S - h.delay) / (1f - h.delay)); if (q <= 0f) return;
            // Hands3 comes first, with DrawGrab3 or DrawHand3. Without it a grab hand uses the
            // dome when GrabDome is set, and everything else falls through to the flat hand.
            if (Hands3) { if (h.grab) DrawGrab3(w, h, q, t, clench, still); else DrawHand3(w, h, q, t, clench, still); return; }
            if (h.grab && GrabDome) { DrawDomeHand(w, h, q, t, clench, still); return; }
            float q1 = Mathf.Clamp01(q / 0.05f), q2 = Stair(Mathf.Clamp01(q / ClimbEnd), Lurches);
            float q3 = Smooth(Mathf.InverseLerp(ClimbEnd - 0.05f, GripEnd, q));
            float g = Mathf.InverseLerp(GripEnd, 1f, q);
            float tight = Stair(g, 3) + clench;
            float pulse = StairPulse(g, 3);
            float tw = Mathf.Min(tight, 1.3f);
            float baseSize = h.grab ? Mathf.Min(Mathf.Clamp(GrabSize * w.rBody, MinHand, MaxHand), w.height * GrabOfHeight)
                : Mathf.Min(Mathf.Clamp(HandSize * w.rBody, MinHand, MaxHand), w.height * (w.air ? 0.6f : MaxOfHeight));
            float size = baseSize * h.size * (0.3f + 0.7f * q1) * (1f - 0.06f * pulse + 0.1f * clench);
            float hv = w.height * h.vFrac;
            float under = -w.reach;
            // A grab palm goes to hv itself. Other palms stop one hand size below hv, so their
            // fingers reach it, and creep up as they tighten.
            float top = h.grab ? hv : Mathf.Max(w.height * 0.05f, hv - size) + Creep * size * tw;
            float rTop = Mathf.Max(0.15f, w.Rref(top));
            // Half the palm width, expressed as an angle around the body at top height.
            float wrap = 0.52f * baseSize * h.size / rTop;
            float o2 = Mathf.Max(0f, q2 - 0.03f);
            float ca, crl, v0, a0, v1, a1;
            // The grab arm's height eases out quadratically while its azimuth sweeps linearly
            // through 3.44 - wrap radians to ca, on the side away from the camera. v1 and a1
            // sample slightly back along the path, for the lean.
            if (h.grab) {
                ca = w.camAz + 3.14159f + h.mirror * wrap; crl = h.mirror * (3.44159f - wrap);
                v0 = Mathf.Lerp(under, top, 1f - (1f - q2) * (1f - q2)); a0 = ca + crl * (1f - q2);
                v1 = Mathf.Lerp(under, top, 1f - (1f - o2) * (1f - o2)); a1 = ca + crl * (1f - o2);
            } else {
                // Other arms rise linearly while winding Spiral degrees round the body; the
                // remaining turn falls off as (1 - q2)², so the twist settles as the hand arrives.
                ca = w.camAz + h.azOff; crl = h.mirror * Spiral * Mathf.Deg2Rad;
                float o = 1f - q2, o3 = 1f - o2;
                v0 = Mathf.Lerp(under, top, q2); a0 = ca + crl * o * o;
                v1 = Mathf.Lerp(under, top, o2); a1 = ca + crl * o3 * o3;
            }
            // The lean follows the arm at the hand: the arc from a1 to a0 against the height
            // gained. Grab hands keep it, and other hands straighten up as they close.
            float lean0 = Mathf.Atan2((a0 - a1) * w.Rref(v0), v0 - v1) * Mathf.Rad2Deg;
            float lean = (h.grab ? lean0 : Mathf.LerpAngle(lean0, 0f, q3)) * Mathf.Deg2Rad;
            float rimW = Rim * Mathf.Clamp(size / 0.8f, 1f, 1.5f) * (1f + 0.5f * w.dark);
            float rimK = Mathf.Min(1f, (RimAlpha + 0.08f + 0.22f * w.dark) * (1f + 0.2f * pulse + 0.3f * clench));
            fw = w; fAz = a0; fV = v0; fSize = size;
            fSin = Mathf.Sin(lean); fCos = Mathf.Cos(lean); fMir = h.mirror; fRim = rimW; fRimA = rimK;

            if (q2 > 0.01f) {
                int n; int prev = -1;
                // Airborne arms run from the ground point to the palm as a bowed line sideways to
                // the camera; extra hands start 0.3 aside and bow more.
                if (w.air) {
                    Vector3 start = w.ground + Vector3.up * GroundLift, end = P(0f, 0f), ln = end - start;
                    var cam = Fx.Cam();
                    Vector3 fwd = cam ? cam.transform.forward : Vector3.forward;
                    float len = ln.magnitude; n = Mathf.Clamp(Mathf.CeilToInt(len / 0.45f), 6, 18);
                    Vector3 bow = Vector3.Cross(Vector3.up, fwd); bow = bow.sqrMagnitude > 1e-4f ? bow.normalized : Vector3.right;
                    if (!h.main) { start += bow * 0.3f; ln = end - start; len = ln.magnitude; }
                    for (int i = 0; i <= n; i++) { float u = i / (float)n, sn = Mathf.Sin(u * Mathf.PI);
                        armP[i] = start + ln * u
                            + bow * (len * ((h.main ? 0.09f : 0.15f) * sn + (still ? 0f : 0.03f * sn * Mathf.Sin(u * 7f - t * 2.2f + h.seed))))
                            + Vector3.up * (len * 0.04f * Mathf.Sin(u * Mathf.PI * 2f)); }
                    for (int i = 0; i <= n; i++) {
                        Vector3 tang = Vector3.Cross(armP[Mathf.Min(i + 1, n)] - armP[Mathf.Max(i - 1, 0)], fwd);
                        float tl = tang.magnitude; if (tl < 1e-5f) continue; tang /= tl;
                        float arr = size * Forearm(i / (float)n) * 0.9f;
                        int j = im.Section(armP[i], tang, arr, arr, rimW, rimK, 1f);
                        if (prev >= 0) im.Link(prev, j); prev = j;
                    }
                } else {
                    // One section per 0.34 units of height plus swept arc, between 4 and 18.
                    n = Mathf.Clamp(Mathf.CeilToInt((v0 - under + Mathf.Abs(a0 - (ca + crl)) * w.Rref(Mathf.Max(0f, v0))) / 0.34f), 4, 18);
                    for (int i = 0; i <= n; i++) { float qq = q2 * i / n, vi, ai;
                        if (h.grab) { vi = Mathf.Lerp(under, top, 1f - (1f - qq) * (1f - qq)); ai = ca + crl * (1f - qq); }
                        else { float oo = 1f - qq; vi = Mathf.Lerp(under, top, qq); ai = ca + crl * oo * oo; }
                        armP[i] = MapOn(w, ai, vi);
                        // Normals are radial on the body and gn below it; each section's width
                        // direction is the path tangent crossed with the normal.
                        armN[i] = vi >= 0f ? new Vector3(Mathf.Cos(ai), 0f, Mathf.Sin(ai)) : w.gn;
                    }
                    for (int i = 0; i <= n; i++) {
                        Vector3 tang = Vector3.Cross(armP[Mathf.Min(i + 1, n)] - armP[Mathf.Max(i - 1, 0)], armN[i]);
                        float tl = tang.magnitude; if (tl < 1e-5f) continue; tang /= tl;
                        float u = (float)i / n;
                        float arr = size * Forearm(u) * (1f + (still ? 0f : 0.06f * (1f - u) * Mathf.Sin(i * 1.9f - t * 5f + h.seed)));
                        int j = im.Section(armP[i], tang, arr, arr, rimW, rimK, 1f);
                        if (prev >= 0) im.Link(prev, j); prev = j;
                    }
                }
                secLast = prev; Sec(0f, 0.02f, 0f, 0.25f); Sec(0f, 0.24f, 0f, 0.36f);
            }
            float palmZ = 1f - 0.15f * tw;
            float palmFring = rimW / size;
            int pj = im.Black(P(0f, 0.52f), 1f), first = im.v.Count, pn = PalmX.Length;
            for (int i = 0; i < pn; i++) {
                float x = PalmX[i] * palmZ, y = PalmY[i];
                float dx = x - 0f, dy = y - 0.52f, mg = Mathf.Sqrt(dx * dx + dy * dy), ux = dx / mg, uy = dy / mg;
                float bw = Mathf.Max(0f, mg - palmFring * 0.8f);
                im.Black(P(0f + dx * 0.55f, 0.52f + dy * 0.55f), 1f);
                im.Black(P(0f + ux * bw, 0.52f + uy * bw), 1f); im.Indigo(P(x, y), rimK); im.Indigo(P(x + ux * palmFring, y + uy * palmFring), 0f);
            }
            for (int i = 0; i < pn; i++) { int j = first + i * 4, nx = first + (i + 1) % pn * 4;
                im.Tri(true, pj, j, nx); im.Tri(true, j, j + 1, nx); im.Tri(true, nx, j + 1, nx + 1);
                im.Tri(false, j + 1, j + 2, nx + 1); im.Tri(false, nx + 1, j + 2, nx + 2); im.Tri(false, j + 2, j + 3, nx + 2); im.Tri(false, nx + 2, j + 3, nx + 3); }
            float bend = 1f - q3, off = still ? 0f : 1.3f * Mathf.Min(1f, tight) * Mathf.Sin(t * 31f + h.seed);
            float arch = bend * Mathf.Sin((q2 * 6f + 0.6f) * Mathf.PI * 2f);
            if (h.grab) {
                // Grab fingers are long enough to cover the rest of the way round at top height,
                // clamped to 0.75..2.4 hand units, and shorter while still closing.
                float ln = Mathf.Clamp((wrap + 2.75f) * rTop / Mathf.Max(0.1f, baseSize * h.size) - 1f, 0.75f, 2.4f) * Mathf.Lerp(0.7f, 1f, q3) * (1f + 0.1f * tw);
                for (int i = 0; i < 4; i++) { float w2 = bend * Mathf.Sin((q2 * 6f + i * 0.27f) * Mathf.PI * 2f);
                    Finger(FingerX[i] * palmZ, 0.98f, Mathf.Lerp(OpenA[i], GrabA[i], q3) + 4f * w2,
                        FingerL[i] * ln, GrabFingerW * (1f + 0.1f * tight), Mathf.Lerp(OpenB[i], GrabA[i] * -0.35f * (1f + tight), q3) + 9f * w2 + off); }
                Finger(-0.46f * palmZ, 0.30f, Mathf.Lerp(-62f, -148f, q3) - 5f * arch,
                    Mathf.Lerp(0.8f, 1.15f, q3) * (1f + 0.1f * tw), GrabFingerW * 1.25f,
                    Mathf.Lerp(5f, -9f * (1f + tight), q3) - 7f * arch - off);
            } else {
                for (int i = 0; i < 4; i++) { float w2 = bend * Mathf.Sin((q2 * 6f + i * 0.27f) * Mathf.PI * 2f);
                    Finger(FingerX[i] * palmZ, 0.98f, Mathf.Lerp(OpenA[i], GripA[i], q3) + 4f * w2,
                        FingerL[i] * (1f - 0.06f * tw), FingerW * (1f + 0.12f * tight),
                        Mathf.Lerp(OpenB[i], GripB[i] * (1f + Hook * tight), q3) + 13f * w2 + off); }
                Finger(-0.5f * palmZ, 0.42f, Mathf.Lerp(-62f, -66f, q3) - 5f * arch,
                    0.8f * (1f - 0.05f * tw), FingerW * 1.2f * (1f + 0.12f * tight),
                    Mathf.Lerp(5f, 16f * (1f + Hook * tight), q3) - 7f * arch - off);
            }
        }
        /// <summary>
        /// Flat arm width from the ground end (0) to the hand (1): 0.07 → 0.15 at 0.2 → 0.215 at
        /// 0.65 → 0.18 at 0.93 → 0.24.
        /// </summary>
        static float Forearm(float u) {
            return u < 0.2f ? Mathf.Lerp(0.07f, 0.15f, u / 0.2f)
                : u < 0.65f ? Mathf.Lerp(0.15f, 0.215f, (u - 0.2f) / 0.45f)
                : u < 0.93f ? Mathf.Lerp(0.215f, 0.18f, (u - 0.65f) / 0.28f) : Mathf.Lerp(0.18f, 0.24f, (u - 0.93f) / 0.07f);
        }
        void TubeBegin() { tubeN = 0; }
        void TubeAdd(Vector3 p, float r) { if (tubeN < 32 * 3) { tubeP[tubeN] = p; tubeW[tubeN++] = r * wideK; } }
        /// <summary>
        /// Builds camera-facing rounds through the buffered points. Each sideways axis is normal to
        /// both the path and the view ray, and is flipped to stay continuous with the previous one.
        /// Where the axis cannot be formed the previous one is reused, and leading points without
        /// one are skipped.
        /// </summary>
        void Tube(bool over, float sheen, float t, float rimK = 1f, float a0 = 1f) {
            int a = -1; Vector3 prevN = Vector3.zero; float arc = 0f;
            float A = Mathf.Min(1f, fA3 * rimK);
            for (int i = 0; i < tubeN; i++) {
                if (i > 0) arc += (tubeP[i] - tubeP[i - 1]).magnitude;
                Vector3 tang = tubeP[Mathf.Min(i + 1, tubeN - 1)] - tubeP[Mathf.Max(i - 1, 0)], n = camP - tubeP[i];
                Vector3 right = Vector3.Cross(tang, n); float rl = right.magnitude;
                if (rl < 1e-5f || tang.sqrMagnitude < 1e-9f) { if (prevN == Vector3.zero) continue; right = prevN; }
                else right /= rl;
                if (prevN != Vector3.zero && Vector3.Dot(right, prevN) < 0f) right = -right; prevN = right;
                Vector3 gp = Vector3.Cross(right, tang); gp = gp.sqrMagnitude > 1e-9f ? gp.normalized : n.normalized;
                if (Vector3.Dot(gp, n) < 0f) gp = -gp;
                // Shading from a fixed up-left direction in camera space; wave travels along the
                // arc length over time.
                float illum = Vector3.Dot(right, camU * 0.75f - camR * 0.66f);
                float wave = 0.55f + 0.45f * Mathf.Sin(arc * 9f / Mathf.Max(0.2f, fSize) - t * 2.1f + fSeed3);
                // The rim shrinks on thin parts, down to 35%. With over set, alpha ramps in
                // between 1.2 and 3.2 widths along the tube, so its start fades into what it
                // overlaps.
                int j = im.Round(tubeP[i], right, gp, tubeW[i], fRim3 * Mathf.Clamp(tubeW[i] / Mathf.Max(0.02f, fSize * 0.08f), 0.35f, 1f),
                    over ? A * Mathf.Clamp01((arc - tubeW[i] * 1.2f) / Mathf.Max(0.02f, tubeW[i] * 2f)) : A,
                    sheen * TubeSheen * wave, illum, a0);
                if (a >= 0) im.RoundLink(a, j, over); a = j;
            }
        }
        /// <summary>
        /// A finger tube through p0, a, b and c on a Catmull-Rom spline. With map set, the points
        /// are hand units passed through M3 and the radii are scaled by fSize. During a melt, the
        /// finger is cut at fTipK and drips from the cut.
        /// </summary>
        void Finger3(Vector3 p0, Vector3 a, Vector3 b, Vector3 c, float r, bool map, float t, bool ball) {
            Vector3 Cp(int k2) => k2 == 0 ? p0 : k2 == 1 ? a : k2 == 2 ? b : c;
            Vector3 MapQ(Vector3 mq) => map ? M3(mq) : mq;
            float SC(float x) => x * (map ? fSize : 1f);
            TubeBegin();
            // A phantom point a quarter segment before the base gives the spline its start
            // tangent.
            Vector3 prime = p0 - (a - p0) * 0.25f;
            // Samples per segment are 2 at low detail, 4 when owner.Count exceeds 5, and 6
            // otherwise, so a full finger is at most 23 points.
            int n = lod3 ? 2 : owner && owner.Count > 5 ? 4 : 6; TubeAdd(MapQ(prime), SC(r * 0.9f));
            bool cut = false;
            for (int i = 0; i < 3 && !cut; i++) {
                Vector3 e0 = i == 0 ? prime : Cp(i - 1), e1 = Cp(i), e2 = Cp(i + 1), e3 = i == 2 ? c + (c - b) * 0.5f : Cp(i + 2);
                for (int s = 0; s <= n; s++) {
                    // Segments 0 and 1 skip their last sample because the next segment starts at
                    // that joint.
                    if (s == n && i < 2) break;
                    // Sampling stops once the position along the finger (0..1 over three segments)
                    // passes fTipK. keep tapers the width over the last 0.3 before that, down to
                    // 12%.
                    if (fM >= 0f && (i + s / (float)n) / 3f > fTipK) { cut = true; break; }
                    float keep = fM >= 0f ? Mathf.Clamp01((fTipK - (i + s / (float)n) / 3f) / 0.3f + 0.12f) : 1f;
                    float u = s / (float)n, u2 = u * u, u3 = u2 * u;
                    // Uniform Catmull-Rom, pulled 25% toward the straight line between joints.
                    Vector3 raw = 0.5f * ((2f * e1) + (e2 - e0) * u + (2f * e0 - 5f * e1 + 4f * e2 - e3) * u2 + (3f * e1 - e0 - 3f * e2 + e3) * u3);
                    Vector3 q = Vector3.Lerp(Vector3.Lerp(e1, e2, u), raw, 0.75f);
                    float pulse = 1f - 0.16f * Mathf.Sin(u * Mathf.PI);
                    // Width follows JR, pinched up to 16% mid-segment, bulged 7% at the inner
                    // joints, and swelling to 104% toward the tip.
                    float keepP = keep * Mathf.Lerp(JR[i], JR[i + 1], u) * (i == 2 && u > 0.5f ? Mathf.Lerp(pulse, 1.04f, (u - 0.5f) * 2f) : pulse) * (s == 0 && i > 0 ? 1.07f : 1f);
                    TubeAdd(MapQ(q), SC(keepP * r));
                }
            }
            // A cut finger ends open and drips, with no tip cap or knuckle.
            if (cut) {
                Vector3 cutAt = tubeN > 0 ? tubeP[tubeN - 1] : MapQ(p0);
                Tube(true, 1f, t, OverRim, 1f);
                Drip(cutAt, p0.x * 3.1f + p0.y * 1.7f + fSeed3, fSize, fw.ground.y);
                return;
            }
            Vector3 dv = (c - b).normalized; float rt = r * JR[3];
            // A rounded tip: three points past c, narrowing from 84% to 6% of the tip radius.
            TubeAdd(MapQ(c + dv * rt * 0.55f), SC(rt * 0.84f)); TubeAdd(MapQ(c + dv * rt * 0.95f), SC(rt * 0.45f)); TubeAdd(MapQ(c + dv * rt * 1.12f), SC(rt * 0.06f));
            Tube(true, 1f, t, OverRim);
            if (ball && !lod3) Knuckle3(MapQ(c + dv * rt * 0.35f), SC(rt * 1.06f));
        }
        /// <summary>
        /// A filled 12-point disc in the camera plane, pushed toward the camera by half its radius
        /// so it sits in front of the tube end.
        /// </summary>
        void Knuckle3(Vector3 p, float r) {
            Vector3 toC = (camP - p).normalized; p += toC * r * 0.5f;
            int cz = im.Black(p, 1f), first = im.v.Count;
            for (int i = 0; i < 12; i++) { float ang = i * Mathf.PI * 2f / 12f;
                im.Black(p + (camR * Mathf.Cos(ang) + camU * Mathf.Sin(ang)) * (r * 0.8f), 1f); }
            for (int i = 0; i < 12; i++) im.Tri(true, cz, first + i, first + (i + 1) % 12);
        }
        Vector3 M3(Vector3 q) => M3(q.x, q.y, q.z);
        /// <summary>
        /// Like P, but z lifts the point off the surface along the local normal, in hand units.
        /// </summary>
        Vector3 M3(float x, float y, float z) {
            x *= fMir;
            float cx = fSize * (x * fCos + y * fSin), cy = fSize * (-x * fSin + y * fCos), v = fV + cy;
            float az = fAz + cx / Mathf.Max(0.1f, fw.Rref(v));
            // Uses the ground normal below a grounded base and the radial direction elsewhere,
            // tilting toward up above the head over rBody.
            var n = v < 0f && !fw.air ? fw.gn : new Vector3(Mathf.Cos(az), 0f, Mathf.Sin(az));
            if (v > fw.height) n = Vector3.Slerp(n, Vector3.up, Mathf.Clamp01((v - fw.height) / Mathf.Max(0.2f, fw.rBody)));
            return MapOn(fw, az, v) + n * (z * fSize);
        }
        void Cam3(Camera cam) { if (cam) { camP = cam.transform.position; camU = cam.transform.up; camR = cam.transform.right; } }
        /// <summary>
        /// WispN strands of ten points spiral round the lower 52% of the arm in armP; they are
        /// skipped at low detail or under four segments. q thickens them as the climb grows.
        /// </summary>
        void Wisps(int n, float size, float t, float q) {
            if (lod3 || WispN <= 0 || n < 4) return;
            for (int i = 0; i < WispN; i++) {
                TubeBegin();
                for (int j = 0; j <= 9; j++) {
                    // s is capped at n - 1, so s + 1 is always a written point.
                    float u = j / 9f, bs = u * 0.52f * n;
                    int s = Mathf.Min((int)bs, n - 1);
                    Vector3 q2 = Vector3.Lerp(armP[s], armP[s + 1], bs - s), tg = (armP[s + 1] - armP[s]).normalized;
                    Vector3 rt = Vector3.Cross(tg, camP - q2).normalized, bi = Vector3.Cross(rt, tg);
                    float a = u * 5.5f + i * 2.1f + t * 1.1f + fSeed3, rr = size * (Mathf.Lerp(0.30f, 0.16f, u) + 0.10f * u * Mathf.Sin(u * 7f - t * 2f + i));
                    TubeAdd(q2 + (rt * Mathf.Cos(a) + bi * Mathf.Sin(a)) * rr, size * 0.05f * q * Mathf.Sin(Mathf.Clamp01(u * 1.15f + 0.12f) * Mathf.PI) + 0.002f);
                }
                Tube(false, 0.5f, t, 1f, 1f);
            }
        }
        void Arm3(int n, float size, float t, bool still, float k = 1f) {
            TubeBegin();
            for (int i = 0; i <= n; i++) { float u = i / (float)n;
                // Flare by index, whatever n is: i = 0 widens 66.5%, i = 1 about 27%, and i = 3
                // under 5%.
                float he = 1.9f * Mathf.Exp(-u * n * 0.9f);
                TubeAdd(armP[i], size * Forearm3(u) * (1f + (still ? 0f : 0.05f * (1f - u) * Mathf.Sin(i * 1.7f - t * 4f + fSeed3))) * (1f + he * 0.35f) * k); }
            Tube(false, 0.8f, t, 1f, 1f);
        }
        /// <summary>
        /// Tube arm widths: 0.15 at the ground, 0.115 at a quarter, easing up to 0.205 at 0.68, and
        /// 0.165 at the hand.
        /// </summary>
        static float Forearm3(float u) { return u < 0.25f ? Mathf.Lerp(0.15f, 0.115f, u / 0.25f) : u < 0.68f ? Mathf.Lerp(0.115f, 0.205f, Mathf.SmoothStep(0, 1, (u - 0.25f) / 0.43f)) : Mathf.Lerp(0.205f, 0.165f, (u - 0.68f) / 0.32f); }
        /// <summary>
        /// Tube hand for non-grab hands. It uses the same climb, spiral and lean as the flat hand,
        /// then draws an arm with wisps, four back-of-hand tubes, a thumb base and tube fingers,
        /// all placed through M3.
        /// </summary>
        void DrawHand3(Victim w, Hand h, float sh, float t, float clench, bool still) {
            float fu = Mathf.Clamp01(sh / 0.05f), lu = Stair(Mathf.Clamp01(sh / ClimbEnd), Lurches);
            float gu = Mathf.InverseLerp(ClimbEnd - 0.05f, GripEnd, sh), mu = Mathf.InverseLerp(GripEnd, 1f, sh);
            float fx = Stair(mu, 3) + clench, jn = StairPulse(mu, 3);
            MeltPose(ref lu, ref gu, ref fx, ref jn); float ggu = Smooth(gu);
            float tw = Mathf.Min(fx, 1.3f);
            float size = Mathf.Min(Mathf.Clamp(HandSize * w.rBody, MinHand, MaxHand), w.height * (w.air ? 0.6f : MaxOfHeight)) * h.size * (0.3f + 0.7f * fu) * (1f - 0.06f * jn + 0.1f * clench);
            float hv = w.height * h.vFrac, under = -w.reach;
            float top = Mathf.Max(w.height * 0.05f, hv - size) + Creep * size * tw;
            float ca = w.camAz + h.azOff, crl = h.mirror * Spiral * Mathf.Deg2Rad;
            float o = 1f - lu, o2 = Mathf.Max(0f, lu - 0.03f), o3 = 1f - o2;
            float v0 = Mathf.Lerp(under, top, lu), a0 = ca + crl * o * o, v1 = Mathf.Lerp(under, top, o2), a1 = ca + crl * o3 * o3;
            float lean = Mathf.LerpAngle(Mathf.Atan2((a0 - a1) * w.Rref(v0), v0 - v1) * Mathf.Rad2Deg, 0f, ggu) * Mathf.Deg2Rad;
            Camera cam = Fx.Cam();
            if (!cam) return;
            // MeltSize shrinks the whole hand; lod3 here applies only to non-bosses when
            // owner.Count exceeds 14.
            Cam3(cam); size *= MeltSize; fw = w; fAz = a0; fV = v0; fSize = size; fSin = Mathf.Sin(lean); fCos = Mathf.Cos(lean); fMir = h.mirror; fSeed3 = h.seed; lod3 = owner && owner.Count > 14 && !w.boss;
            fRim3 = Rim * Mathf.Clamp(size / 0.8f, 1f, 1.5f) * (1f + 0.5f * w.dark); fA3 = Mathf.Min(1f, (RimAlpha + 0.08f + 0.22f * w.dark) * (1f + 0.2f * jn + 0.3f * clench));
            if (lu > 0.01f) {
                int n;
                if (w.air) {
                    Vector3 start = w.ground + Vector3.up * GroundLift, end = M3(0f, 0.02f, 0.12f), ln = end - start; Vector3 fwd = cam.transform.forward;
                    float len = ln.magnitude; n = Mathf.Clamp(Mathf.CeilToInt(len / 0.4f), 6, 19);
                    Vector3 bow = Vector3.Cross(Vector3.up, fwd); bow = bow.sqrMagnitude > 1e-4f ? bow.normalized : Vector3.right;
                    if (!h.main) { start += bow * 0.3f; ln = end - start; len = ln.magnitude; }
                    for (int i = 0; i <= n; i++) { float u = i / (float)n, sn = Mathf.Sin(u * Mathf.PI);
                        armP[i] = start + ln * u + bow * (len * ((h.main ? 0.09f : 0.15f) * sn
                                + (still ? 0f : 0.03f * sn * Mathf.Sin(u * 7f - t * 2.2f + h.seed))))
                            + Vector3.up * (len * 0.04f * Mathf.Sin(u * Mathf.PI * 2f)); }
                } else {
                    n = Mathf.Clamp(Mathf.CeilToInt((v0 - under + Mathf.Abs(a0 - (ca + crl)) * w.Rref(Mathf.Max(0f, v0))) / 0.30f), 4, 19);
                    for (int i = 0; i <= n; i++) { float u = i / (float)n, qq = lu * u, oo = 1f - qq, vi = Mathf.Lerp(under, top, qq), ai = ca + crl * oo * oo, ci = Mathf.Cos(ai), si = Mathf.Sin(ai);
                        // Ground arms float 12% of hand size off the surface, ramped in over the
                        // first third so the root stays down.
                        armP[i] = MapOn(w, ai, vi) + (vi >= 0f ? new Vector3(ci, 0f, si) : w.gn) * (size * 0.12f * Mathf.Clamp01(u * 3f)); } }
                Arm3(n, size, t, still); Wisps(n, size, t, lu);
            }
            // sq narrows the hand by 13% as it tightens, and further through fMerge while melting.
            float sq = (1f - 0.13f * tw) * fMerge, phase = lu * 6f, rootZ = 0.13f + 0.03f * ggu;
            // Back-of-hand tubes run from y -0.30 to the knuckle line at 0.96, fanning out from
            // 22% of their final spread.
            for (int i = 0; i < 4; i++) { float fd = FingerX[i] * sq; TubeBegin();
                for (int s = 0; s <= (lod3 ? 3 : 5); s++) {
                    float u = s / (float)(lod3 ? 3 : 5);
                    TubeAdd(M3(Mathf.Lerp(fd * 0.22f, fd, Mathf.Sqrt(u)), Mathf.Lerp(-0.30f, 0.96f, u), 0.10f + rootZ * 0.55f * u), size * (u < 0.25f ? Mathf.Lerp(0.06f, 0.172f, u * 4f) : Mathf.Lerp(0.172f, 0.142f, (u - 0.25f) / 0.75f)));
                }
                Tube(false, 0.75f, t); }
            TubeBegin(); for (int i = 0; i <= 4; i++) { float u = i / 4f; TubeAdd(M3(Mathf.Lerp(-0.04f, -0.44f, u) * sq, Mathf.Lerp(-0.14f, 0.42f, u), 0.09f), size * Mathf.Lerp(0.07f, 0.155f, Mathf.Sqrt(u))); }
            Tube(false, 0.6f, t);
            float ob = still ? 0f : 1.3f * Mathf.Min(1f, fx) * Mathf.Sin(t * 31f + h.seed);
            // Fingers are drawn in the order 3, 0, 1, 2. Each closes in its own grip window:
            // finger 0 over 0..0.5 and finger 3 over 0.42..0.98.
            for (int i = 0; i < 4; i++) { int gi = i < 2 ? 3 - i * 3 : i - 1;
                float sk = Smooth(Mathf.InverseLerp(0f + 0.14f * gi, 0.5f + 0.16f * gi, gu * 1.05f)), skH = 1f - sk;
                float w2 = skH * Mathf.Sin((phase + gi * 0.27f) * Mathf.PI * 2f), fa = Mathf.Lerp(OpenA[gi] * 1.15f, GripA[gi], sk) + 4f * w2, fb = Mathf.Lerp(OpenB[gi], GripB[gi] * (1f + Hook * fx), sk) + 9f * w2 + ob;
                float th = fa * Mathf.Deg2Rad, bw = fb * Mathf.Deg2Rad, len = FingerL[gi] * (1f - 0.05f * tw) * Mathf.Lerp(1.08f, 1f, sk);
                float lift = Mathf.Max(0f, w2) * 0.2f;
                // The joints use 43%, 33% and 22% of len, with 45% of the bend at the first joint
                // and 130% at the second. z then sets each joint off the surface and presses the
                // tip close once it is shut.
                Vector3 root = new Vector3(FingerX[gi] * sq, 0.97f, rootZ), hook = root + new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0f) * (0.43f * len); th += bw * 0.45f; Vector3 middle = hook + new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0f) * (0.33f * len); th += bw * 1.3f; Vector3 tip = middle + new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0f) * (0.22f * len);
                hook.z = Mathf.Lerp(0.16f + lift, 0.26f + 0.07f * tw, sk); middle.z = Mathf.Lerp(0.15f + lift, 0.20f + 0.04f * tw, sk); tip.z = Mathf.Lerp(0.12f + lift * 1.4f, 0.045f - 0.03f * jn, sk);
                Finger3(root, hook, middle, tip, (w.air ? FrAir : Fr3) * (1f + 0.06f * fx), true, t, true);
            }
            // The thumb closes later, over 35% to 100% of grip.
            float fth = Smooth(Mathf.InverseLerp(0.35f, 1f, gu)), fphase = (1f - fth) * Mathf.Sin((phase + 0.6f) * Mathf.PI * 2f);
            float ta = (Mathf.Lerp(-62f, -64f, fth) - 5f * fphase) * Mathf.Deg2Rad, tb = (Mathf.Lerp(8f, 24f * (1f + Hook * 0.7f * fx), fth) - 7f * fphase - ob) * Mathf.Deg2Rad;
            Vector3 tc = new Vector3(-0.44f * sq, 0.4f, 0.1f), tp = tc + new Vector3(Mathf.Sin(ta), Mathf.Cos(ta), 0f) * 0.34f; ta += tb;
            Vector3 tm = tp + new Vector3(Mathf.Sin(ta), Mathf.Cos(ta), 0f) * 0.29f; ta += tb * 1.3f; Vector3 tt = tm + new Vector3(Mathf.Sin(ta), Mathf.Cos(ta), 0f) * 0.2f;
            tp.z = Mathf.Lerp(0.14f, 0.2f, fth); tm.z = 0.14f; tt.z = Mathf.Lerp(0.1f, 0.04f, fth);
            Finger3(tc, tp, tm, tt, (w.air ? FrAir : Fr3) * 1.2f * (1f + 0.06f * fx), true, t, true);
        }
        /// <summary>
        /// World-space tube grab for small non-boss victims. The arm climbs a Bezier from the feet
        /// to behind the neck, and the fingers fan over and press onto the camera side of the
        /// measured outline. It returns without a camera or nearer than DomeNearCut.
        /// </summary>
        void DrawGrab3(Victim w, Hand h, float sh, float t, float clench, bool still) {
            Camera cam = Fx.Cam();
            if (!cam) return;
            Cam3(cam);
            Vector3 b0, b1, b2, wristG, wp, fwO, lat, back, palm; float px;
            float cd = Vector3.Distance(camP, w.basePos + Vector3.up * (w.height * 0.5f));
            if (cd < DomeNearCut) return;
            float fu = Mathf.Clamp01(sh / 0.05f), lu = Stair(Mathf.Clamp01(sh / ClimbEnd), Lurches);
            float gu = Mathf.InverseLerp(ClimbEnd - 0.05f, GripEnd, sh), mu = Mathf.InverseLerp(GripEnd, 1f, sh);
            float fx = Stair(mu, 3) + clench, jn = StairPulse(mu, 3);
            MeltPose(ref lu, ref gu, ref fx, ref jn); float ggu = Smooth(gu);
            float tw = Mathf.Min(fx, 1.3f);
            float far = Mathf.InverseLerp(3.5f, 11f, cd);
            float crowd = owner ? Mathf.Lerp(1f, 0.8f, Mathf.InverseLerp(4f, 10f, owner.Count)) : 1f;
            // Scale comes from body radius or height, clamped to MinHand..95% of height, and
            // shrinks up to 40% near the camera and 20% in crowds.
            float S = MeltSize * Mathf.Clamp(Mathf.Max(DomeSize * 1.05f * w.rBody, DomeOfHeight * 0.9f * w.height), MinHand, Mathf.Max(MinHand, w.height * 0.95f))
                * Mathf.Lerp(0.6f, 1f, far) * crowd * (0.3f + 0.7f * fu);
            float ca = Mathf.Cos(w.camAz), sa = Mathf.Sin(w.camAz), mir = h.mirror;
            fw = w; fSize = S; fSeed3 = h.seed; lod3 = owner && owner.Count > 14;
            fRim3 = Rim * (0.8f + 0.25f * w.dark);
            fA3 = Mathf.Min(1f, (RimAlpha + 0.08f + 0.16f * w.dark) * (1f + 0.2f * jn + 0.3f * clench));
            Vector3 B = new Vector3(-ca, 0f, -sa), X = new Vector3(-sa, 0f, ca) * mir, U = Vector3.up;
            // round compares height with width: height 2 and rBody 0.6 give 1.67 and round ≈ 0.28.
            // Squat bodies are gripped lower, with fingers up to 15% thicker.
            float round = Mathf.InverseLerp(1.5f, 2.1f, w.height / Mathf.Max(0.2f, 2f * w.rBody));
            float neck = w.height * Mathf.Lerp(GrabNeckRound, GrabNeck, round);
            float fr = GrabFr * S * Mathf.Lerp(1.15f, 1f, round) * (1f + 0.06f * fx);
            Vector3 T = w.basePos + U * (neck + w.lift);
            // the body's measured outline in the hand's frame, centred on the neck
            gN = 0;
            float front = 0.2f, backR = 0.2f;
            for (int rw = 0; rw < Rows; rw++) {
                float y = w.height * rw / 8f;
                for (int i = 0; i < Cols; i++) {
                    float az = i * Mathf.PI * 2f / Cols - w.camAz, r = w.rad[rw * Cols + i];
                    gx[gN] = r * Mathf.Sin(az) * mir; gy[gN] = y - neck; gz[gN] = r * Mathf.Cos(az);
                    // front and backR are the body's reach toward and away from the camera within
                    // 22% of height around the neck, at least 0.2 each.
                    if (Mathf.Abs(gy[gN]) < 0.22f * w.height) { front = Mathf.Max(front, gz[gN]); backR = Mathf.Max(backR, -gz[gN]); }
                    gN++;
                }
            }
            Vector3 fwG = Dir(GrabTilt);
            // Direction in the up-side plane: 0° is straight up, and positive angles lean toward
            // X.
            Vector3 Dir(float ang) { float dr = ang * Mathf.Deg2Rad; return U * Mathf.Cos(dr) + X * Mathf.Sin(dr); }
            // Outline distance along ang: the farthest grid point inside a cone round that
            // direction (sideways error under 34% of its distance plus 0.05). It is at least a
            // quarter of rBody and at most the height.
            float Ro(float ang) {
                float rr = ang * Mathf.Deg2Rad, rc = Mathf.Cos(rr), rs = Mathf.Sin(rr), best = 0.25f * w.rBody;
                for (int gi = 0; gi < gN; gi++) {
                    float along = gx[gi] * rs + gy[gi] * rc;
                    if (along > best && Mathf.Abs(gx[gi] * rc - gy[gi] * rs) < 0.34f * along + 0.05f) best = along;
                }
                return Mathf.Min(best, w.height);
            }
            // Depth of the camera-facing surface near a world point: the largest gz among grid
            // points close in side and height.
            float Fz(Vector3 at) {
                at -= T;
                float fxp = Vector3.Dot(at, X), fyp = at.y, fbest = 0f, band = 0.3f * w.rBody + fr;
                for (int fj = 0; fj < gN; fj++)
                    if (Mathf.Abs(gx[fj] - fxp) < band && Mathf.Abs(gy[fj] - fyp) < Mathf.Max(band, w.height * 0.09f) && gz[fj] > fbest) fbest = gz[fj];
                return fbest;
            }
            Vector3 Bz(float bu) {
                float bv = 1f - bu;
                return b0 * (bv * bv * bv) + b1 * (3f * bv * bv * bu) + b2 * (3f * bv * bu * bu) + wristG * (bu * bu * bu);
            }
            // An open knuckle sits ahead of the wrist, spread by FingerX. A gripping knuckle sits
            // out from the palm along its fan angle, at 72% of the outline distance, capped at
            // half a hand; fk blends the two.
            Vector3 Kn(int fi, float fk) {
                Vector3 openP = wp + fwO * (0.92f * S) + lat * (FingerX[fi] * 1.02f * S * px) + back * 0.06f * S;
                float deg0 = GrabTilt + (fi - 1.5f) * GrabSpread;
                Vector3 gripP = palm + Dir(deg0) * (Mathf.Min(Ro(deg0) * 0.72f, 0.5f * S) + 0.06f * S) + fwG * (0.04f * S);
                return Vector3.Lerp(openP, gripP, fk);
            }
            // The palm sits behind the neck by the back depth plus GrabBack hands, and the wrist
            // trails it against the fan.
            palm = T + B * (backR + GrabBack * S);
            wristG = palm - fwG * (0.58f * S) - U * (0.05f * S * tw);
            Vector3 foot = new Vector3(w.basePos.x, w.ground.y + GroundLift, w.basePos.z);
            // The curve leaves the feet, swings out behind the body, and meets the wrist from
            // below.
            b0 = foot;
            b1 = foot + B * (backR + 0.75f * S) + U * 0.04f;
            b2 = wristG + B * (0.35f * S) - U * Mathf.Max(0.3f, (wristG.y - foot.y) * 0.55f);
            // wp is at least 2% along the curve. fwO starts from the local tangent, bends toward
            // halfway between up and the fan from 10% to about 77% of the climb, then onto the fan
            // as the hand closes.
            float reach = Mathf.Max(0.02f, lu);
            wp = Bz(reach);
            Vector3 dir = Bz(Mathf.Min(1f, reach + 0.02f)) - Bz(Mathf.Max(0f, reach - 0.04f));
            fwO = dir.normalized;
            fwO = Vector3.Slerp(fwO, Vector3.Slerp(U, fwG, 0.55f), Mathf.SmoothStep(0f, 1f, reach * 1.5f - 0.15f));
            fwO = Vector3.Slerp(fwO, fwG, ggu).normalized;
            // lat and back complete the hand frame, flipped to agree with X and B.
            lat = Vector3.Cross(B, fwO); lat = lat.sqrMagnitude > 0.01f ? lat.normalized : X;
            if (Vector3.Dot(lat, X) < 0f) lat = -lat;
            back = Vector3.Cross(fwO, lat);
            if (Vector3.Dot(back, B) < 0f) back = -back;
            if (lu > 0.01f) {
                // Between 5 and 19 points, or 9 at low detail, within the 20 slots of armP.
                int n = Mathf.Clamp(Mathf.CeilToInt((wp - b0).magnitude * 1.5f / 0.22f), 5, lod3 ? 9 : 19);
                for (int i = 0; i <= n; i++)
                    armP[i] = Bz(reach * i / n) + (still ? Vector3.zero : lat * (0.03f * S * (1f - i / (float)n) * Mathf.Sin(i * 0.9f - t * 3f + h.seed)));
                Arm3(n, S, t, still); Wisps(n, S, t, lu);
            }
            px = (1f - 0.1f * tw) * fMerge;
            float phase = lu * 6f, shake = still ? 0f : 0.014f * S * Mathf.Min(1f, fx);
            for (int i = 0; i < 4; i++) {
                Vector3 knuck = Kn(i, ggu), base0 = wp + lat * (FingerX[i] * 0.25f * S);
                Vector3 start = base0 - (knuck - wp).normalized * (0.22f * S);
                TubeBegin();
                for (int s = 0; s <= (lod3 ? 3 : 5); s++) {
                    float u = s / (lod3 ? 3f : 5f);
                    TubeAdd(Vector3.Lerp(start, knuck, u) + back * (0.05f * S * Mathf.Sin(u * Mathf.PI)), S * (u < 0.25f ? Mathf.Lerp(0.05f, 0.16f, u * 4f) : Mathf.Lerp(0.16f, 0.122f, (u - 0.25f) / 0.75f)));
                }
                Tube(false, 0.75f, t);
            }
            Vector3 thumbRoot = Vector3.Lerp(wp + fwO * (0.4f * S) - lat * (0.46f * S), palm + Dir(GrabThumb) * Mathf.Min(Ro(GrabThumb) * 0.6f, 0.4f * S), ggu);
            TubeBegin();
            for (int i = 0; i <= 4; i++) { float u = i / 4f; TubeAdd(Vector3.Lerp(wp - lat * 0.04f * S, thumbRoot, u), S * Mathf.Lerp(0.07f, 0.14f, Mathf.Sqrt(u))); }
            Tube(false, 0.6f, t);
            for (int i = 0; i < 4; i++) {
                // Finger 3 closes first (0..0.5) and finger 0 last (0.39..0.98).
                float sk = Smooth(Mathf.InverseLerp(0f + 0.13f * (3 - i), 0.5f + 0.16f * (3 - i), gu * 1.02f));
                float wv = (1f - sk) * Mathf.Sin((phase + i * 0.27f) * Mathf.PI * 2f);
                // With GrabTilt 52 and GrabSpread 25, the fan runs from 14.5° for finger 0 to
                // 89.5° for finger 3; jn nudges it on each jolt.
                float deg = GrabTilt + (i - 1.5f) * GrabSpread + 1.5f * jn;
                float ro = Ro(deg); Vector3 dir2 = Dir(deg), root = Kn(i, ggu);
                float oa = (OpenA[i] * 1.2f + 5f * wv) * Mathf.Deg2Rad;
                Vector3 od = fwO * Mathf.Cos(oa) + lat * Mathf.Sin(oa);
                float len = FingerL[i] * GrabLen * S;
                Vector3 o1 = root + od * (0.43f * len) + back * (0.05f + 0.05f * wv) * S;
                Vector3 o2 = o1 + (od - back * (0.35f + 0.25f * wv)).normalized * (0.33f * len);
                Vector3 o3 = o2 + (od - back * (0.85f + 0.4f * wv)).normalized * (0.24f * len);
                // Tip reach as a share of the outline: GrabTip with no tightening, down to
                // GrabPress at full, minus 4% on each jolt.
                float tipK = Mathf.Lerp(GrabTip, GrabPress, Mathf.Clamp01(tw)) - 0.04f * jn;
                Vector3 jit = dir2 * (shake * Mathf.Sin(t * 31f + i * 1.7f + h.seed)), rise = U * ((1.5f - i) * 0.1f * S);
                // g1 sits just outside the outline and slightly behind. g2 and g3 lie inward and
                // are raised per finger, then pushed forward onto the front (Fz, or at least
                // 55–60% of front) plus the finger radius.
                Vector3 g1 = T + dir2 * (ro + fr * 1.5f) + B * (backR * 0.25f);
                Vector3 g2 = T + dir2 * (ro * 0.86f) + rise * 0.5f;
                Vector3 g3 = T + dir2 * (ro * tipK) + rise;
                g2 += -B * (Mathf.Max(Fz(g2), front * 0.55f) + fr * 0.9f) + jit * 0.5f;
                g3 += -B * (Mathf.Max(Fz(g3), front * 0.6f) + fr * (0.85f - 0.25f * jn)) + jit;
                // The points are already world positions, so map is false and the radii are not
                // rescaled.
                Finger3(root, Vector3.Lerp(o1, g1, sk), Vector3.Lerp(o2, g2, sk), Vector3.Lerp(o3, g3, sk), fr, false, t, true);
            }
            // The thumb repeats the finger build at GrabThumb, closing later and stopping a little
            // further out.
            float fth = Smooth(Mathf.InverseLerp(0.35f, 1f, gu)), tdeg = GrabThumb - 1.5f * jn, tro = Ro(tdeg);
            Vector3 tdir = Dir(tdeg), td = fwO * 0.55f - lat * 0.83f;
            Vector3 t1 = thumbRoot + td * (0.32f * S);
            Vector3 t2 = t1 + (td + fwO * 0.4f - back * 0.3f).normalized * (0.27f * S);
            Vector3 t3 = t2 + (td + fwO * 0.6f - back * 0.6f).normalized * (0.2f * S);
            Vector3 tjit = tdir * (shake * Mathf.Sin(t * 29f + h.seed));
            float tk = Mathf.Lerp(GrabTip + 0.08f, GrabPress + 0.06f, Mathf.Clamp01(tw));
            Vector3 h1 = T + tdir * (tro + fr * 1.5f) + B * (backR * 0.2f), h2 = T + tdir * (tro * 0.88f), h3 = T + tdir * (tro * tk);
            h2 += -B * (Mathf.Max(Fz(h2), front * 0.55f) + fr * 0.9f) + tjit * 0.5f;
            h3 += -B * (Mathf.Max(Fz(h3), front * 0.6f) + fr * 0.9f) + tjit;
            Finger3(thumbRoot, Vector3.Lerp(t1, h1, fth), Vector3.Lerp(t2, h2, fth), Vector3.Lerp(t3, h3, fth), fr * 1.18f, false, t, true);
        }

        /// <summary>
        /// Marks the burst and, with whip, throws shards and builds the trail to home. The count
        /// grows with size and power, falls to 40% as victims rise from 12 to 36, and is capped at
        /// 90: a non-boss of rBody 0.5 gives 30, and a boss of rBody 2 gives 83.
        /// </summary>
        void Burst(Victim w, float power, Vector3 home, bool whip) {
            float now = Time.time;
            w.burst = now; w.shards.Clear(); w.whip = null;
            if (!whip) return;
            float s2 = Mathf.Clamp(Mathf.Sqrt(w.rBody / 0.5f), 0.9f, 2.4f);
            for (int count = Mathf.Min(90, Mathf.RoundToInt((w.boss ? 46 : 30) * power * Mathf.Clamp(s2, 1f, 1.8f) * Mathf.Lerp(1f, 0.4f, Mathf.InverseLerp(12f, 36f, victims.Count)))), i = 0; i < count; i++) {
                float az = w.camAz + UnityEngine.Random.Range(-2.2f, 2.2f);
                float amt = w.height * UnityEngine.Random.Range(0.25f, 1f);
                Vector3 p = MapOn(w, az, amt), d = new Vector3(Mathf.Cos(az), 0f, Mathf.Sin(az));
                w.shards.Add(new Shard { p = p, v = (d * UnityEngine.Random.Range(2.5f, 7.5f) + Vector3.up * UnityEngine.Random.Range(0.5f, 5f) + UnityEngine.Random.insideUnitSphere * 1.5f) * s2 * power,
                    size = UnityEngine.Random.Range(0.06f, 0.15f) * s2 * (UnityEngine.Random.value < 0.15f ? 1.6f : 1f), life = UnityEngine.Random.Range(0.3f, BurstSeconds), born = now });
            }
            var tend = owner ? ShadowTendril.For(owner) : null;
            // Uses ShadowTendril's path for this body when LinkPath finds one, raised by
            // GroundLift.
            if (tend && tend.LinkPath(w.b, pathTmp)) {
                w.whip = pathTmp.ToArray();
                for (int i = 0; i < w.whip.Length; i++) w.whip[i] += Vector3.up * GroundLift;
                return;
            }
            // Otherwise a straight line, one point per 0.6 (4 to 44 segments; 10 units gives 17),
            // each dropped onto the world from 2.5 above.
            Vector3 from = w.ground, dv = home - from; int m = Mathf.Clamp(Mathf.CeilToInt(dv.magnitude / 0.6f), 4, 44);
            w.whip = new Vector3[m + 1]; int mask = LayerIndex.world.mask;
            for (int i = 0; i <= m; i++) { Vector3 p = Vector3.Lerp(from, home, i / (float)m);
                w.whip[i] = (Physics.Raycast(p + Vector3.up * 2.5f, Vector3.down, out var h, 9f, mask, QueryTriggerInteraction.Ignore) ? h.point : p) + Vector3.up * GroundLift; }
        }
        /// <summary>
        /// Draws an optional 0.1 s star at the neck, then the shards, then the whip, which is
        /// consumed from the victim end toward home over WhipSeconds.
        /// </summary>
        void DrawBurst(Victim w, float t, Camera cam) {
            float age = t - w.burst;
            Vector3 fc = cam ? cam.transform.forward : Vector3.forward;
            if (age < 0.1f && SnapStar) {
                Vector3 neck = MapOn(w, w.camAz, w.height * NeckAt), cr = cam ? cam.transform.right : Vector3.right, cu = cam ? cam.transform.up : Vector3.up;
                float rk = Mathf.Clamp(Mathf.Sqrt(w.rBody) * 1.5f, 0.7f, 3.5f), lt = Mathf.Sin(age / 0.1f * Mathf.PI);
                for (int k = 0; k < 11; k++) {
                    float ang = k * Mathf.PI * 2f / 11f + w.seed + 0.3f * Mathf.Sin(k * 3.3f);
                    float len = rk * (0.7f + 1.0f * Mathf.Abs(Mathf.Sin(k * 5.1f + w.seed))) * (0.4f + 0.6f * lt);
                    Vector3 d = cr * Mathf.Cos(ang) + cu * Mathf.Sin(ang), perp = (cr * -Mathf.Sin(ang) + cu * Mathf.Cos(ang)) * (0.035f * rk);
                    int i0 = im.Black(neck + d * rk * 0.2f - perp, 1f), i1 = im.Black(neck + d * rk * 0.2f + perp, 1f), tip = im.Black(neck + d * len, 1f);
                    im.Tri(true, i0, i1, tip);
                }
            }
            DrawShards(w, t, fc);
            if (w.whip != null && age < WhipSeconds) {
                // The head eases along with power 1.25: halfway through WhipSeconds it has reached
                // 0.42 × (n + 1) points, and sections before it are gone.
                int n = w.whip.Length - 1; float head = Mathf.Pow(age / WhipSeconds, 1.25f) * (n + 1);
                int prev = -1;
                for (int i = Mathf.Max(0, Mathf.FloorToInt(head)); i <= n; i++) {
                    Vector3 p = w.whip[i], tang = w.whip[Mathf.Min(i + 1, n)] - w.whip[Mathf.Max(i - 1, 0)]; tang.y = 0f;
                    if (tang.sqrMagnitude < 1e-6f) continue; tang.Normalize();
                    Vector3 rt = Vector3.Cross(Vector3.up, tang);
                    // Sections fade in over 3.5 points behind the head; wig wobbles the two half
                    // widths in opposite directions.
                    float fade = Mathf.Clamp01((i - head + 0.6f) / 3.5f), wig = ShadowTendril.Wobble * Mathf.Sin(i * 1.5f + t * 5.5f + w.seed);
                    float rx = WhipHalf * Mathf.Sqrt(fade) * (1f + wig), rz = WhipHalf * Mathf.Sqrt(fade) * (1f - wig);
                    int j = im.Section(p, rt, rx, rz, Rim * 0.8f, RimAlpha * fade, 1f);
                    if (prev >= 0) im.Link(prev, j); prev = j;
                }
            }
        }

        /// <summary>
        /// Shards leave the neck band (NeckAt −0.12 to +0.28) toward the camera side. rk, clamped
        /// to 0.8..6, scales their size, and its square root scales their speed.
        /// </summary>
        void Spurt(Victim w, int n, float speed, float size) {
            float now = Time.time, rk = Mathf.Clamp(w.rBody / 0.5f, 0.8f, 6f);
            for (int i = 0; i < n; i++) {
                float az = w.camAz + UnityEngine.Random.Range(-1.5f, 1.5f),
                    amt = w.height * UnityEngine.Random.Range(NeckAt - 0.12f, NeckAt + 0.28f);
                Vector3 p = MapOn(w, az, amt), d = new Vector3(Mathf.Cos(az), 0f, Mathf.Sin(az));
                w.shards.Add(new Shard { p = p, v = (d * UnityEngine.Random.Range(0.5f, 1f) + Vector3.up * UnityEngine.Random.Range(0.1f, 0.7f)) * speed * Mathf.Sqrt(rk), size = UnityEngine.Random.Range(0.6f, 1f) * size * rk, life = UnityEngine.Random.Range(0.25f, 0.42f), born = now });
            }
        }
        /// <summary>
        /// Drops expired shards, then draws each as four linked sections along its velocity: a thin
        /// tail, a thick middle, and a thin head.
        /// </summary>
        void DrawShards(Victim w, float t, Vector3 cf) {
            w.shards.RemoveAll(s => t - s.born >= s.life);
            foreach (var s in w.shards) {
                float age = t - s.born; if (age >= s.life) continue;
                float k = age / s.life;
                // Gravity is 14: after 0.2 s a shard has fallen 0.28 below its straight path.
                Vector3 vel = s.v + Vector3.down * (14f * age), pos = s.p + s.v * age + Vector3.down * (7f * age * age);
                float sp = vel.magnitude; if (sp < 0.01f) continue;
                Vector3 tg = vel / sp, rt = Vector3.Cross(tg, cf); float rl = rt.magnitude; if (rl < 1e-4f) continue; rt /= rl;
                float rp = s.size * 0.46f * (1f - k * k), L = s.size * (3f + sp * 0.15f) * (1f - 0.6f * k);
                float fr = Rim * 0.5f, rimA = RimAlpha * 0.7f;
                int a = im.Section(pos - tg * L, rt, rp * 0.04f, rp * 0.04f, fr, 0f, 1f),
                    b = im.Section(pos - tg * L * 0.5f, rt, rp * 0.7f, rp * 0.7f, fr, rimA, 1f),
                    c = im.Section(pos - tg * L * 0.16f, rt, rp, rp, fr, rimA, 1f),
                    d = im.Section(pos, rt, rp * 0.06f, rp * 0.06f, fr, 0f, 1f);
                im.Link(a, b); im.Link(b, c); im.Link(c, d);
            }
        }
        /// <summary>
        /// Restores the model base only if this view moved it.
        /// </summary>
        void Unlift(Victim w) { if (w.lifted && w.modelBase) w.modelBase.localPosition = w.modelBase0; w.lifted = false; w.lift = 0f; }
        /// <summary>
        /// Moves lift toward target at 0.5 per second going up and 1.6 going down, applied along
        /// world up in the parent's space; reaching zero restores the rest position.
        /// </summary>
        void Lift(Victim w, float target) {
            if (!w.modelBase) { w.lift = 0f; return; }
            w.lift = Mathf.MoveTowards(w.lift, target, (target > w.lift ? 0.5f : 1.6f) * Time.deltaTime);
            if (w.lift > 0f) {
                Vector3 up = w.modelBase.parent ? w.modelBase.parent.InverseTransformDirection(Vector3.up) : Vector3.up;
                w.modelBase.localPosition = w.modelBase0 + up * w.lift;
                w.lifted = true;
            } else if (w.lifted) Unlift(w);
        }
        readonly System.Collections.Generic.List<Victim> victims = new System.Collections.Generic.List<Victim>();
        float exitAt = -1f;
        static readonly System.Collections.Generic.List<Vector3> pathTmp = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Hands melt over MeltSeconds, then the pool fades over PoolSeconds and spreads by
        /// PoolGrow; the victim is dropped at their sum.
        /// </summary>
        public static float MeltSeconds = 0.62f, PoolSeconds = 0.38f, PoolGrow = 0.3f;
        /// <summary>
        /// Only the first call counts.
        /// </summary>
        void Melt(Victim w, float from) { if (w.melt >= 0f) return; w.melt = Time.time; w.meltFrom = Mathf.Clamp01(from); }
        static float MeltIn(float m, float a, float b) => Smooth(Mathf.InverseLerp(a, b, m));
        /// <summary>
        /// As fM grows, the climb collapses over 0.3..1, the grip loses up to 66% by 0.44, and
        /// tightening is gone by 0.16 with jolts stopped; finger length and spread shrink too.
        /// Nothing changes while fM is below zero.
        /// </summary>
        void MeltPose(ref float climb, ref float gripRaw, ref float q, ref float jolt) {
            if (fM < 0f) return;
            climb *= 1f - MeltIn(fM, 0.3f, 1f);
            gripRaw *= 1f - 0.66f * MeltIn(fM, 0f, 0.44f);
            q *= 1f - MeltIn(fM, 0f, 0.16f); jolt = 0f;
            fTipK = 1f - MeltIn(fM, 0.08f, 0.52f);
            fMerge = 1f - 0.72f * MeltIn(fM, 0.36f, 0.74f);
        }
        /// <summary>
        /// Hands shrink up to 62% between fM 0.34 and 0.97.
        /// </summary>
        float MeltSize => fM >= 0f ? 1f - 0.62f * MeltIn(fM, 0.34f, 0.97f) : 1f;
        /// <summary>
        /// Tube widths halve between fM 0.2 and 0.75, then fall to zero between 0.8 and 1.
        /// </summary>
        float MeltWide => fM >= 0f ? (1f - 0.5f * MeltIn(fM, 0.2f, 0.75f)) * (1f - MeltIn(fM, 0.8f, 1f)) : 1f;
        /// <summary>
        /// A drip starts at a seed-set point between 6% and 18% of the melt and lengthens with u².
        /// After u 0.6 it detaches from the finger. It never exceeds the height above ground and is
        /// skipped below 0.03.
        /// </summary>
        void Drip(Vector3 p, float seed, float size, float groundY) {
            if (fM < 0.06f || lod3) return;
            float u = Mathf.InverseLerp(0.06f + 0.12f * Mathf.Repeat(seed, 1f), 0.85f, fM);
            if (u <= 0f || u >= 1f) return;
            float len = size * Mathf.Lerp(0.08f, 0.95f, u * u), top = u < 0.6f ? 0f : Mathf.InverseLerp(0.6f, 1f, u);
            len = Mathf.Min(len, Mathf.Max(0f, p.y - groundY)); if (len < 0.03f) return;
            TubeBegin();
            for (int s = 0; s <= 6; s++) { float v = s / 6f, dd = Mathf.Lerp(top, 1f, v) * len;
                TubeAdd(p + Vector3.down * dd + camR * (0.02f * size * Mathf.Sin(v * 4f + seed * 9f)),
                    size * Mathf.Lerp(0.045f, 0.02f, u) * (v < 0.75f ? Mathf.Lerp(1f - top, 0.55f, v / 0.75f) : Mathf.Lerp(0.95f, 0.05f, (v - 0.75f) * 4f))); }
            Tube(false, 0.5f, Time.time);
        }
        /// <summary>
        /// Ground pool of 40 outline points. It grows in over 0.1 s, swells while the hands melt,
        /// then spreads by PoolGrow and fades over PoolSeconds.
        /// </summary>
        void MeltPool(Victim w, float t) {
            float age = t - w.melt, a = age / MeltSeconds, pool = Mathf.Clamp01((age - MeltSeconds) / PoolSeconds), lift = Smooth(Mathf.Clamp01(age / 0.1f));
            if (pool >= 1f) return;
            float r = Mathf.Clamp(Mathf.Max(w.groundR * 0.78f, w.rBody * 1.05f), 0.5f, 4f) * lift
                * (1f + 0.1f * Mathf.Sin(Mathf.Clamp01((a - 0.7f) / 0.4f) * 3.1416f) + PoolGrow * Smooth(pool));
            float o = 1f - Smooth(pool), front = 1f - 0.75f * pool;
            // Forward is swapped for right when the normal lies close to forward.
            Vector3 n = w.gn, bt = Vector3.Cross(n, Vector3.forward); if (bt.sqrMagnitude < 0.01f) bt = Vector3.Cross(n, Vector3.right);
            bt.Normalize(); Vector3 tg = Vector3.Cross(n, bt), c = w.ground + n * GroundLift;
            int mid = im.Black(c, o * front), first = im.v.Count;
            for (int i = 0; i < 40; i++) {
                // |sin(3.5 az)| makes seven lobes round the circle. Raising it to the eighth power
                // sharpens them, and the lobes recede as the melt goes on.
                float az = i * Mathf.PI * 2f / 40f, lobe = Mathf.Abs(Mathf.Sin(az * 3.5f + w.seed)); lobe *= lobe; lobe *= lobe;
                float rr = r * (0.92f + 0.34f * lobe * lobe * (1f - Smooth(a)) + 0.05f * Mathf.Sin(az * 3f + t * 2.4f + w.seed) + 0.03f * Mathf.Sin(az * 7f - t * 3.1f + w.seed)
                    + 0.05f * pool * Mathf.Sin(az * 5f + w.seed * 2f));
                Vector3 d = bt * Mathf.Cos(az) + tg * Mathf.Sin(az);
                im.Black(c + d * Mathf.Max(0f, rr * (1f - 0.25f * pool) - Rim), o * front);
                im.Indigo(c + d * rr, RimAlpha * o * (1f - pool));
                im.Indigo(c + d * (rr + Rim * (1f + 2f * pool)), 0f);
            }
            for (int i = 0; i < 40; i++) { int s = first + i * 3, sN = first + (i + 1) % 40 * 3;
                im.Tri(true, mid, s, sN); im.Tri(false, s, s + 1, sN); im.Tri(false, sN, s + 1, sN + 1);
                im.Tri(false, s + 1, s + 2, sN + 1); im.Tri(false, sN + 1, s + 2, sN + 2); }
        }
        /// <summary>
        /// Each frame, works out the squeeze, syncs links, samples, detects losses, draws melting
        /// or live hands, throws spurts, lifts bodies, and writes the mesh.
        /// </summary>
        void LateUpdate() {
            if (!owner) { Destroy(gameObject); return; }
            float t = Time.time;
            // An Exit with no Claim within 0.1 s fades the gesture and starts the retreat.
            if (exitAt >= 0f && t - exitAt > 0.1f) { exitAt = -1f; EndGesture(0.18f); StartRetreat(); }
            // With nothing to draw, clears the mesh once and hides the renderer.
            if (phase == Phase.Idle && victims.Count == 0) { if (mr.enabled) { mesh.Clear(); mr.enabled = false; } return; }
            var perfStart = ChokePerf.Begin();
            im.Clear();
            if (!mat) { mat = new Material(InkMesh.Mat); mat.renderQueue = 3040; }
            mr.sharedMaterial = mat;
            float s = 0f, clench = 0f;
            bool still = false;
            // Hush clenches to 0.22 over 0.08 s and stops all motion. Retreat eases from
            // retreatFrom down to 0, then switches to Idle.
            if (phase == Phase.Hold) s = squeeze;
            else if (phase == Phase.Hush) { s = 1f; clench = 0.22f * Smooth((t - phaseAt) / 0.08f); still = true; }
            else if (phase == Phase.Retreat) {
                float u = (t - phaseAt) / Mathf.Max(0.05f, RetreatSeconds);
                s = retreatFrom * (1f - Smooth(u));
                if (u >= 1f) phase = Phase.Idle;
            }
            // No new victims are added while retreating.
            if (phase == Phase.Hold || phase == Phase.Hush) Sync();
            var cam = Fx.Cam();
            const float rate = 3f;
            // Walking backward keeps indices valid across RemoveAt.
            for (int i = victims.Count - 1; i >= 0; i--) {
                var w = victims[i];
                var b = w.b;
                bool live = b, alive = live && b.healthComponent && b.healthComponent.alive;
                // Resets melt state, so one victim's melt cannot leak into the next.
                fM = -1f; wideK = 1f; fTipK = 1f; fMerge = 1f;
                // A destroyed body melts if it was visibly gripped (last squeeze above 0.08);
                // otherwise it is dropped at once.
                if (w.melt < 0f && w.burst < 0f && !b) {
                    if (w.lastS > 0.08f) Melt(w, w.lastS);
                    else { victims.RemoveAt(i); continue; }
                }
                if (live && alive && w.burst < 0f && w.melt < 0f && t >= w.nextSample) Sample(w, false);
                if (live && alive) w.basePos = b.transform.position + w.baseOff;
                // A victim is lost when it dies, or when Hold no longer links it. Its fade starts
                // from lastS, and it melts if lastS was above 0.02.
                if (w.melt < 0f && w.burst < 0f && w.gone < 0f && (!alive || phase == Phase.Hold && !w.linked)) {
                    w.gone = t; w.goneFrom = w.lastS;
                    if (w.lastS > 0.02f) Melt(w, w.lastS);
                }
                if (w.melt >= 0f) {
                    float age = t - w.melt;
                    // After 1 s by default, the model is restored and the victim dropped.
                    if (age > MeltSeconds + PoolSeconds) { Unlift(w); victims.RemoveAt(i); continue; }
                    // A burst victim first clenches for ClenchSeconds, with clench rising from
                    // 0.22 to 0.72; f then runs the melt over the remaining time, at least 0.1 s.
                    float grip = w.burst >= 0f ? ClenchSeconds : 0f, f = Mathf.Clamp01((age - grip) / Mathf.Max(0.1f, MeltSeconds - grip));
                    if (Enabled) MeltPool(w, t);
                    if (Enabled && f < 1f && age < grip) foreach (var hh in w.hands) DrawHand(w, hh, w.meltFrom, t, 0.22f + 0.5f * (age / grip), true);
                    if (Enabled && f < 1f && age >= grip) {
                        fM = f; wideK = MeltWide;
                        foreach (var hh in w.hands) DrawHand(w, hh, w.meltFrom, t, 0f, false);
                        fM = -1f; wideK = 1f; fTipK = 1f; fMerge = 1f;
                    }
                    // Snap effects are drawn only here, while the whip is still running.
                    if (w.burst >= 0f && t - w.burst < WhipSeconds) DrawBurst(w, t, cam);
                    Lift(w, 0f);
                    continue;
                }
                // A lost victim fades from goneFrom to zero over RetreatSeconds.
                float S = w.gone >= 0f ? w.goneFrom * (1f - Smooth((t - w.gone) / Mathf.Max(0.05f, RetreatSeconds))) : s;
                w.lastS = S;
                // An empty, unheld victim is lowered and dropped once its lift reaches zero.
                if (S <= 0.0005f && (phase == Phase.Idle || w.gone >= 0f)) { Lift(w, 0f); if (w.lift <= 0f) victims.RemoveAt(i); continue; }
                // Eases toward the camera's azimuth the short way round; at rate 3 and 60 frames
                // per second, about 4.9% of the gap closes each frame.
                if (cam) { float azt = Mathf.Atan2(cam.transform.position.z - w.basePos.z, cam.transform.position.x - w.basePos.x);
                    w.camAz += Mathf.DeltaAngle(w.camAz * Mathf.Rad2Deg, azt * Mathf.Rad2Deg) * Mathf.Deg2Rad * (1f - Mathf.Exp(-Time.deltaTime * rate)); }
                if (Enabled && S > 0f) foreach (var hh in w.hands) DrawHand(w, hh, S, t, clench, still);
                {
                    // step is 0 below GripEnd - 0.03, then 1..3 over thirds of the tightening
                    // band; with GripEnd 0.6, S = 0.8 gives 2. Each new step during Hold throws
                    // one larger spurt.
                    int step = S < GripEnd - 0.03f ? 0 : 1 + Mathf.Min(2, (int)(Mathf.InverseLerp(GripEnd, 1f, S) * 3f));
                    if (step > w.step && phase == Phase.Hold && w.gone < 0f && Enabled) Spurt(w, 4 + step, 2.2f + 0.8f * step, 0.10f + 0.02f * step);
                    w.step = step;
                }
                if (w.shards.Count > 0) DrawShards(w, t, cam ? cam.transform.forward : Vector3.forward);
                // Grounded, living non-bosses rise to min(LiftMax, 13% of height), eased in over
                // squeeze 0.5..1 and 35% higher at the full Hush clench. A height of 2 gives 0.26,
                // or 0.351 in Hush.
                Lift(w, !w.boss && !w.air && alive ? Mathf.Min(LiftMax, 0.13f * w.height) * Smooth(Mathf.InverseLerp(0.5f, 1.0f, S)) * (1f + 0.35f * (clench / 0.22f)) : 0f);
            }
            im.Apply(mesh);
            // Shows the renderer only when this frame emitted vertices.
            mr.enabled = im.v.Count > 0;
            ChokePerf.End(perfStart, victims.Count, im.v.Count);
        }
    }
}
