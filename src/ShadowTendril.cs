using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace ShikamaruMod
{
    // Client-side ink cable for one possession: the trunk from the caster's feet, its forks
    // toward extra targets, and the blobs and links drawn for every caught body.
    public sealed class ShadowTendril : MonoBehaviour
    {
        /// <summary>
        /// Besides point spacing, this is also the distance at which InkPath.SetHead turns the
        /// moving head into a committed point, and the sample spacing of the curve Ribbon draws
        /// from the feet to the join.
        /// </summary>
        public static float Step = 0.45f;        // target point spacing in metres
        public static float HalfWidth = 0.18f;   // cable half-width in metres
        /// <summary>
        /// Duration over which a caught body's link blends from its captured shape (View.morph)
        /// into its own draped line; Drape, DrapeRoute and DrawView all measure against it from
        /// View.morphAt.
        /// </summary>
        public static float MorphSeconds = 0.38f;
        /// <summary>
        /// Number of evenly spaced samples Store writes into View.morph; MorphAt interpolates
        /// between neighbours, so it must be at least 2.
        /// </summary>
        const int MorphN = 25;
        /// <summary>
        /// Sample count of the ground strip that Ground raycasts and DrawView draws along a dashing
        /// body's direction.
        /// </summary>
        const int StripN = 9;
        /// <summary>
        /// Scratch polyline that the capture methods fill and Store resamples; being static it is
        /// overwritten by the next capture of any instance.
        /// </summary>
        static readonly List<Vector3> cap = new List<Vector3>();
        /// <summary>
        /// Once this many forks are live, AddFork ends the first live one in list order before
        /// adding another.
        /// </summary>
        public static int ForkCap = 36;
        public static float ForkWidth = 0.62f; // fraction of the cable half-width
        /// <summary>
        /// Peak sway, in degrees, applied to a hunting fork's wanted heading; FixedUpdate scales it
        /// down as the gap closes.
        /// </summary>
        public static float ForkSnake = 24f;
        /// <summary>
        /// A fork that has not touched its target within this many seconds of birth is ended.
        /// </summary>
        public static float ForkSeconds = 3f;
        public static float FootWidth = 0.36f;
        public static float Rim = 0.06f;
        public static float RimAlpha = 0.7f;
        public static float Lift = 0.06f;         // vertices sit just off the surface
        public static float Wobble = 0.18f;
        public static float Slither = 0.09f;
        public static float PointLen = 0.55f;
        /// <summary>
        /// Retract time shared by the trunk fade, fork fades and fork removal; Draw also keeps
        /// redrawing this long after endAt.
        /// </summary>
        public static float RetractSeconds = 0.22f;
        public static float ClimbHeight = 1.5f;
        public static float WebHalf = 0.12f;
        public static float WebStep = 0.7f;
        public static float BlobScale = 1f;
        public static float SnapSeconds = 0.22f;
        public static float PulseSeconds = 0.4f;
        public static float DropMax = 9f;
        public static float StepUp = 2.3f;
        public static float LedgeDrop = 0.7f;

        /// <summary>
        /// The possession this cable belongs to; set once in For and checked in Update, where its
        /// loss destroys the component.
        /// </summary>
        Possession owner;
        /// <summary>
        /// Remaining is restored to Max by Refresh and overwritten by commit packets; Ribbon clamps
        /// it at 90 into reachShown to narrow the tip.
        /// </summary>
        public float Max, Remaining;
        public Vector3 Goal;
        public Vector3 GoalN = Vector3.up;
        public float HeadSpeed, HeadStepAt;
        /// <summary>
        /// Displayed reach that drives the reach taper; it drops to a lower reach at once but
        /// climbs back at TaperRate metres per second.
        /// </summary>
        float reachShown = 99f;
        public static float TipTaper = 7f, TipShare = 0.45f;
        public static float ReachTaper = 10f, TaperMin = 0.1f;
        public static float TaperRate = 45f;
        /// <summary>
        /// The committed trunk chain; Walk records movement and path.Take adopts it, turning
        /// corners and Step-long moves into points.
        /// </summary>
        public readonly InkPath path = new InkPath();
        public readonly SurfaceWalker Walk = new SurfaceWalker();
        bool live;
        /// <summary>
        /// endAt and pulseAt start at -9 so neither the retract window nor the pulse wave is active
        /// before the first End or Refresh.
        /// </summary>
        float beganAt, shown, endAt = -9f, pulseAt = -9f;
        /// <summary>
        /// Farthest trunk arc captured by End; while the trail is not live and this is 0 or more,
        /// Ribbon draws only from here to the tip.
        /// </summary>
        float keepArc = -1f;
        Mesh mesh;
        MeshRenderer mr;
        readonly InkMesh im = new InkMesh();
        /// <summary>
        /// World layer mask, written by every For call and used for all ground and wall raycasts
        /// here, including the static InkPath.Make.
        /// </summary>
        static int W;
        /// <summary>
        /// Static, so the Possession.Locked handler is attached once for all instances; the handler
        /// uses For to reach or create the right tendril.
        /// </summary>
        static bool hooked;
        public Action<CharacterBody> ForkLock;
        public static Action<ShadowTendril> Probe;
        WallRun wall;
        float webNext;
        /// <summary>
        /// rootG is the ground anchor Draw recomputes in UpdateRoot; wallN is the wall normal while
        /// wall-running; feet is the drawn foot position.
        /// </summary>
        Vector3 feet, rootG, wallN;
        /// <summary>
        /// First point of the last ribbon built by Add; FirstDrawn falls back to the root when no
        /// ribbon was built.
        /// </summary>
        Vector3? first;
        bool onWall, rootSet, fromWall;
        /// <summary>
        /// stepY is the smoothed root height offset, join the trail arc where the feet curve meets
        /// the chain, behind the 0..1 amount the camera sits behind the wall, feetK the 0..1 fade
        /// of the foot blob and stem.
        /// </summary>
        float stepY, join, lastFeetY, behind, feetK;
        CharVisual vis, footVis;
        Transform lfoot, rfoot;
        /// <summary>
        /// Vertex count around each blob; Draw lowers it as the number of views grows.
        /// </summary>
        int BlobSeg = 64;

        /// <summary>
        /// One tendril per possession; For replaces an entry whose component has been destroyed.
        /// </summary>
        static readonly Dictionary<Possession, ShadowTendril> map = new Dictionary<Possession, ShadowTendril>();

        List<Pt> pts => path.pts;
        Pt headPt { get => path.head; set => path.head = value; }
        Vector3 lastDir { get => path.lastDir; set => path.lastDir = value; }
        public int Count => pts.Count;
        public Vector3 Point(int i) => pts[i].p;
        public Vector3 PointN(int i) => pts[i].n;
        public Vector3 Head => headPt.p;
        public Vector3 HeadN => headPt.n;
        public bool Live => live;

        /// <summary>
        /// Width factor between TaperMin and 1 for a point fromTip metres behind the tip, taking
        /// the smaller of a tip taper over at most TipTaper (or TipShare of the length, at least
        /// 0.6 m) and a reach taper that closes as reachShown falls toward 0.
        /// </summary>
        float Taper(float fromTip, float total)
        {
            float k = 1f;
            if (TipTaper > 0f)
            {
                float len = Mathf.Max(0.6f, Mathf.Min(TipTaper, total * TipShare));
                float u = Mathf.Clamp01(fromTip / len);
                // Worked case: TipTaper 7, total 10 gives len 4.5; fromTip 2.25 gives u 0.5 and k
                // 0.5*(1.6-0.3) = 0.65, so the result is Lerp(0.1, 1, 0.65) = 0.685. The curve
                // reaches 1 at u = 1 with zero slope.
                k = u * (1.6f - 0.6f * u);
            }
            if (ReachTaper > 0f)
            {
                // With reachShown at 99 this term is 1 everywhere; only when the shown reach is
                // under ReachTaper metres does it narrow the last metres, reaching TaperMin at the
                // tip when the reach is 0.
                float u = Mathf.Clamp01((reachShown + fromTip) / ReachTaper);
                k = Mathf.Min(k, u * (1.35f - 0.35f * u));
            }
            return Mathf.Lerp(TaperMin, 1f, k);
        }

        public static ShadowTendril For(Possession p)
        {
            // The second test uses Unity's object truth check, so an entry whose component was
            // destroyed falls through and a fresh one is built.
            if (map.TryGetValue(p, out ShadowTendril a) && a) return a;
            var go = new GameObject("ShikamaruTendril");
            a = go.AddComponent<ShadowTendril>();
            a.owner = p;
            map[p] = a;
            a.mesh = new Mesh();
            // MarkDynamic because the mesh is rebuilt every drawn frame by im.Apply.
            a.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = a.mesh;
            a.mr = go.AddComponent<MeshRenderer>();
            a.mr.sharedMaterial = InkMesh.Mat;
            a.mr.shadowCastingMode = ShadowCastingMode.Off;
            a.mr.receiveShadows = false;
            // Refreshed on every call, so the static mask is set before any raycast that an
            // instance made here can run.
            W = LayerIndex.world.mask;
            SurfaceWalker.Init();
            if (!hooked)
            {
                hooked = true;
                // Any lock on any possession creates that possession's tendril on demand and
                // forwards the body and the fresh flag to OnLocked.
                Possession.Locked += (po, v, fresh) =>
                {
                    if (po && v) For(po).OnLocked(v, fresh);
                };
            }
            return a;
        }

        /// <summary>
        /// Restarts the chain at the ground below foot; views, forks' targets and root state are
        /// left as they are, while forks are cleared.
        /// </summary>
        public void Begin(Vector3 foot, float max)
        {
            pts.Clear();
            Vector3 fwd = owner && owner.body ? owner.body.transform.forward : Vector3.forward;
            fwd.y = 0f;
            // lastDir must be set before the first Commit, which derives the first point's side
            // from it.
            lastDir = fwd.normalized;
            Commit(GroundBelow(foot));
            headPt = pts[0];
            // The walker starts on the committed ground point so the first Advance extends from
            // it.
            Walk.Reset(headPt.p);
            forks.Clear();
            Max = Remaining = max;
            live = true;
            beganAt = Time.time;
            shown = 0f;
            join = 0f;
            // When the trail starts during a wall run, Draw reveals stem and trunk progressively
            // at 45 m/s from beganAt.
            fromWall = wall && wall.ViewRunning;
            webNext = 0f;
            // Starting reachShown at max keeps the reach taper from pinching the new trunk's tip.
            reachShown = max;
        }

        public void Refresh()
        {
            Remaining = Max;
            // pulseAt starts the travelling width bump Ribbon draws for PulseSeconds.
            pulseAt = Time.time;
        }

        /// <summary>End the trail. Caught views take their figure from the trail before it retracts.</summary>
        public void End()
        {
            // A second End does nothing. For each present caught body, End decides where its link
            // should come from once the trunk retracts: along a fork that reached it, or along the
            // drawn trunk up to the nearest arc.
            if (!live) return;
            live = false;
            endAt = Time.time;
            webNext = 0f;
            keepArc = -1f;
            // Captures need a drawn chain and a living owner; without them the forks are also left
            // unretracted here.
            if (pts.Count < 2 || !owner) return;
            foreach (View bv in viewList)
                if (bv.gone < 0 && bv.b)
                {
                    // ja is the trunk arc nearest the blob and dn its distance; a body with no
                    // link line is skipped when dn exceeds 1.2 radii plus 1 m, e.g. radius 1 and
                    // dn 2.5 against 2.2.
                    Vector3 jn; float ja = ArcNear(bv.c, out jn); float dn = (bv.c - jn).magnitude;
                    if (!bv.edge && dn > bv.r * 1.2f + 1f) continue;
                    Fork jf = ForkOn(bv.b);
                    // keepArc grows to the farthest captured arc so the retracting Ribbon keeps
                    // the trunk from there onward; trunk captures happen only for bodies without a
                    // link or linked to the trail itself.
                    if (jf != null) { keepArc = Mathf.Max(keepArc, jf.arc); CaptureFork(bv, jf); }
                    else if (!bv.edge || bv.kind == 1)
                    { keepArc = Mathf.Max(keepArc, ja); Capture(bv, ja); Route(bv, ja, null); }
                }
            // Live forks that reached a body with a view are dropped outright, since that body's
            // capture now carries their shape.
            forks.RemoveAll(x => x.hit && x.endAt < 0 && x.target && views.ContainsKey(x.target));
            // Every other still-live fork starts its retract now.
            foreach (Fork f in forks) if (f.endAt < 0) f.endAt = Time.time;
        }

        /// <summary>
        /// Builds the polyline a fork-caught body's link morphs from: an optional prefix back from
        /// a parent body along the parent's fork, the drawn trunk between from and the fork's arc,
        /// then the fork itself out to the body.
        /// </summary>
        void CaptureFork(View w, Fork f, float from = -1e6f, View via = null)
        {
            w.capArc = f.arc; w.capFork = f; w.captured = true;
            cap.Clear();
            // When linking through another body, the path starts at that body and walks its fork
            // backward toward the trunk.
            if (via != null && via.capFork != null)
            {
                ForkLine(via.capFork);
                cap.Add(via.c);
                for (int i = fp.Count - 1; i >= 0; i--) cap.Add(fp[i]);
            }
            int start = cap.Count;
            // With the default from of -1e6 the range covers the whole drawn trunk from its start
            // to the fork's attachment arc.
            float a = Mathf.Min(from, f.arc), b = Mathf.Max(from, f.arc);
            for (int i = 0; i < drawnPath.Count; i++) if (drawnArc[i] >= a && drawnArc[i] <= b) cap.Add(drawnPath[i]);
            // Reversing only the trunk part keeps it running from the from arc toward the fork,
            // after any parent prefix.
            if (from > f.arc) cap.Reverse(start, cap.Count - start);
            // If no drawn point fell in range, the root is the start so the morph still begins at
            // the caster.
            if (cap.Count == 0 && from < -1e5f) cap.Add(rootG);
            ForkLine(f);
            foreach (Vector3 q in fp) cap.Add(q);
            cap.Add(w.c);
            // Captured at fork width, so DrawView morphs from a thinner line than a trunk capture.
            Store(w, HalfWidth * ForkWidth);
            Route(w, f.arc, f);
        }

        /// <summary>
        /// Sets the route a link may follow along the trunk up to arc s, plus the fork or head; the
        /// route is only kept when some point carries a recorded surface normal.
        /// </summary>
        void Route(View w, float s, Fork f)
        {
            void add(Pt q)
            { w.route.Add(q.p); w.routeN.Add(q.n == Vector3.zero ? (q.off.sqrMagnitude > 1e-6f ? q.off.normalized : Vector3.up) : q.n); }
            w.route = w.routeN = null;
            bool rough = false;
            foreach (Pt q in pts) if (q.d <= s && q.n != Vector3.zero) rough = true;
            if (f != null) foreach (Pt q in f.path.pts) if (q.n != Vector3.zero) rough = true;
            // w.route stays null in that case, which sends Drape down its straight bowed line.
            if (!rough) return; // on a flat floor the drape is enough: no route needed
            w.route = new List<Vector3>(); w.routeN = new List<Vector3>();
            foreach (Pt q in pts) if (q.d <= s) add(q);
            if (f != null) foreach (Pt q in f.path.pts) add(q);
            else if (s >= Total - 0.05f) add(headPt);
        }

        /// <summary>
        /// Rebuilds a view's link along its stored route: a ground-snapped run from anchor A to the
        /// route point nearest A, the route up to the point nearest the body, a ground-snapped run
        /// to the body, then lineU as arc fractions.
        /// </summary>
        void DrapeRoute(View v, Vector3 A)
        {
            void take(Vector3 p, Vector3 o)
            {
                // Points within 5 cm of the last kept point are dropped, so joins between runs and
                // route do not double up.
                if (v.line.Count > 0 && (p - v.line[v.line.Count - 1]).sqrMagnitude < 0.05f * 0.05f) return;
                v.line.Add(p); v.lineN.Add(o);
            }
            void Run(Vector3 a, Vector3 b, bool first)
            {
                // Run samples ceil(length / lodStep) points, 1 to 60, and never emits b itself;
                // first decides whether a is emitted. Example: 2.1 m with lodStep 0.7 gives 3
                // segments and samples at 0, 0.7 and 1.4 m.
                for (int n = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / lodStep), 1, 60), i = first ? 0 : 1; i < n; i++)
                {
                    Vector3 x = Vector3.Lerp(a, b, (float)i / n);
                    // Interior samples drop to the ground found within 9 m below a point 2.5 m up;
                    // the start keeps its position.
                    if (i > 0 && Physics.Raycast(x + Vector3.up * 2.5f, Vector3.down, out RaycastHit h, 9f, W, QueryTriggerInteraction.Ignore))
                        x = h.point;
                    take(x, Vector3.up);
                }
            }
            v.line.Clear(); v.lineU.Clear(); v.lineN.Clear();
            var plan = v.route; int skip = 0, i0 = plan.Count - 1;
            float best = 1e9f, lnd = 1e9f;
            for (int i = 0; i < plan.Count; i++)
            {
                float q = (plan[i] - A).sqrMagnitude; if (q < best) { best = q; skip = i; }
                // skip is the route index nearest the anchor; i0 the index nearest the body, where
                // the non-strict test lets a later tie win.
                q = (plan[i] - v.c).sqrMagnitude; if (q <= lnd) { lnd = q; i0 = i; }
            }
            // If the body's nearest route point comes before the anchor's, the route would run
            // backward, so it is discarded and Drape draws the straight line instead.
            if (i0 < skip) { v.route = null; Drape(v, A); return; }
            Run(A, plan[skip], true);
            for (int i = skip; i <= i0; i++) take(plan[i], v.routeN[i]);
            Run(plan[i0], v.c, false);
            take(v.c, Vector3.up);
            // lineU is each point's share of the total length, 0 at the anchor and 1 at the body;
            // lines under 1 cm get 0 throughout.
            float total = 0f; for (int i = 1; i < v.line.Count; i++) total += (v.line[i] - v.line[i - 1]).magnitude;
            float acc = 0f;
            for (int i = 0; i < v.line.Count; i++)
            {
                if (i > 0) acc += (v.line[i] - v.line[i - 1]).magnitude;
                v.lineU.Add(total > 0.01f ? acc / total : 0f);
            }
            // Past MorphSeconds the captured shape is no longer needed, so later draws skip the
            // morph width blend.
            if (Time.time - v.morphAt > MorphSeconds) v.hasMorph = false;
        }

        /// <summary>Nearest point on the committed chain, and its arc.</summary>
        float ArcNear(Vector3 p, out Vector3 on)
        {
            // Projects p onto every segment, the last one running to the head, and keeps the
            // closest; starting from the head with arc Total means a p nearest the head returns
            // the full length. Example: a segment from arc 2 at (0,0,0) to (1,0,0) and p at
            // (0.5,0,1) gives t 0.5 and arc 2.5.
            on = headPt.p; float arc = Total, best = (p - on).sqrMagnitude;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 a = pts[i].p, ab = (i + 1 < pts.Count ? pts[i + 1].p : headPt.p) - a;
                float l2 = ab.sqrMagnitude;
                float t = l2 > 1e-5f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2) : 0f;
                Vector3 q = a + ab * t; float d = (p - q).sqrMagnitude;
                if (d < best) { best = d; on = q; arc = pts[i].d + Mathf.Sqrt(l2) * t; }
            }
            return arc;
        }

        /// <summary>
        /// A trunk capture from the very start of the drawn trunk up to arc s.
        /// </summary>
        void Capture(View w, float s) { w.capArc = s; w.captured = true; CaptureRange(w, -1e6f, s); }

        void CaptureLine(View w, Vector3 A)
        {
            cap.Clear();
            // A link line of fewer than two points leaves cap empty and the view's previous morph
            // untouched.
            if (w.line.Count > 1) cap.AddRange(w.line); else return;
            Store(w, WebHalf);
        }

        /// <summary>
        /// Captures the drawn trunk between arcs s0 and s1 in that direction, then either the
        /// view's own link line or just its centre, at full trunk width.
        /// </summary>
        void CaptureRange(View w, float s0, float s1, bool own = true)
        {
            cap.Clear(); float a = Mathf.Min(s0, s1), b = Mathf.Max(s0, s1);
            for (int i = 0; i < drawnPath.Count; i++) if (drawnArc[i] >= a && drawnArc[i] <= b) cap.Add(drawnPath[i]);
            // When s0 lies beyond s1 the points are reversed so the capture still starts at s0.
            if (s0 > s1) cap.Reverse();
            if (cap.Count == 0) cap.Add(rootG);
            // own is false when the capture already runs from a parent's arc to this view, so its
            // old line is not appended.
            if (own && w.edge && w.line.Count > 1) cap.AddRange(w.line);
            else cap.Add(w.c);
            Store(w, HalfWidth);
        }

        /// <summary>
        /// Resamples cap into MorphN points spaced evenly by length and stamps the morph start
        /// time, width and taper data on the view. Example: a 4.8 m capture with MorphN 25 places a
        /// sample every 0.2 m.
        /// </summary>
        void Store(View w, float width)
        {
            float total = 0; for (int i = 1; i < cap.Count; i++) total += (cap[i] - cap[i - 1]).magnitude;
            // The early return leaves hasMorph and the previous morph as they were.
            if (total < 0.2f) return; // too short to morph
            int j = 1; float seen = 0;
            for (int i = 0; i < MorphN; i++)
            {
                float d = total * i / (MorphN - 1);
                // j walks forward to the segment containing distance d; it stops at the last
                // segment, so rounding past the end clamps to the final point.
                while (j < cap.Count - 1 && seen + (cap[j] - cap[j - 1]).magnitude < d) { seen += (cap[j] - cap[j - 1]).magnitude; j++; }
                float seg = (cap[j] - cap[j - 1]).magnitude;
                w.morph[i] = seg > 1e-4f ? Vector3.Lerp(cap[j - 1], cap[j], Mathf.Clamp01((d - seen) / seg)) : cap[j];
            }
            w.morphA = w.morph[0]; w.morphB = w.morph[MorphN - 1];
            w.morphAt = Time.time; w.morphW = width; w.hasMorph = true;
            // Only full-width trunk captures with a known arc keep a tip distance, so DrawView can
            // keep the trunk's taper while morphing; -1 turns that taper off.
            w.morphTip = width == HalfWidth && w.capArc >= 0 ? Mathf.Max(0f, Total - w.capArc) : -1f;
            w.morphLen = total; w.morphTotal = Total;
        }

        static Vector3 MorphAt(View w, float u)
        {
            // Maps u in 0..1 to the sample grid. Example: u 0.5 gives 12 exactly, so morph[12]; u
            // 1 gives a of 23 with fraction 1, so morph[24].
            float i = Mathf.Clamp01(u) * (MorphN - 1);
            int a = Mathf.Min((int)i, MorphN - 2);
            return Vector3.Lerp(w.morph[a], w.morph[a + 1], i - a);
        }

        void Commit(Vector3 p, Vector3 n = default) => path.Commit(p, n);

        /// <summary>
        /// drawnPath and drawnArc mirror the last live Ribbon with the lift removed and each
        /// point's trail arc, so captures reproduce what was on screen.
        /// </summary>
        readonly List<Vector3> drawnPath = new List<Vector3>();
        readonly List<float> drawnArc = new List<float>();

        /// <summary>
        /// Arc length from the first point to the head, which is not committed.
        /// </summary>
        public float Total => headPt.d;

        /// <summary>Walk the chain forward by dist. Returns the distance actually walked.</summary>
        public float Advance(ref Vector3 dir, float dist, Vector3 goal, bool force)
        {
            // Without Begin there is no chain to extend, so nothing moves; otherwise the walker
            // moves and the chain adopts everything it recorded.
            if (pts.Count == 0) return 0f;
            float moved = Walk.Advance(ref dir, dist, goal, force);
            path.Take(Walk);
            return moved;
        }

        /// <summary>
        /// Largest attachment arc among live forks, or 0 when none is live.
        /// </summary>
        public float ForkArc { get { float a = 0; foreach (Fork f in forks) if (f.endAt < 0 && f.arc > a) a = f.arc; return a; } }
        public int ForkCount => forks.Count;

        readonly List<Fork> forks = new List<Fork>();

        /// <summary>
        /// One branch walking from an arc on the trunk toward a target body with its own walker and
        /// chain.
        /// </summary>
        public sealed class Fork
        {
            public CharacterBody target;
            public readonly SurfaceWalker walk = new SurfaceWalker();
            public readonly InkPath path = new InkPath();
            public Vector3 heading;
            public float endAt = -1f; // -1 while alive
            /// <summary>
            /// range is a walking budget: past it Advance is forced and past twice it the fork
            /// ends; wide scales the drawn width; spent counts metres walked.
            /// </summary>
            public float born, hitAt = -1f, range, wide, spent;
            public float Total => path.head.d;
            /// <summary>
            /// Phase offset for sway, heading skew and wobble, derived from the fork count at
            /// creation.
            /// </summary>
            public float seed;
            public float arc;      // attachment arc on the trail
            public bool hit;       // a body has been reached
        }

        /// <summary>
        /// True while a live fork aims at b, whether or not it has reached it yet.
        /// </summary>
        public bool ForkHunts(CharacterBody b)
        {
            foreach (Fork f in forks) if (f.target == b && f.endAt < 0) return true;
            return false;
        }

        /// <summary>
        /// Head of the first fork aimed at b, live or retracting; the trunk head when there is
        /// none.
        /// </summary>
        public Vector3 ForkHead(CharacterBody b)
        {
            foreach (Fork f in forks) if (f.target == b) return f.path.head.p;
            return Head;
        }

        /// <summary>
        /// The live fork that has already touched b, or null.
        /// </summary>
        Fork ForkOn(CharacterBody b)
        {
            foreach (Fork f in forks) if (f.target == b && f.hit && f.endAt < 0) return f;
            return null;
        }

        /// Branch from a point on this chain toward a second body.
        public void AddFork(Vector3 at, CharacterBody target, float range, float wide)
        {
            // Counts live forks and ends the first live one when ForkCap is reached, then starts a
            // new fork at the nearest trunk arc heading toward the target's feet.
            int life = 0;
            foreach (Fork f in forks) if (f.endAt < 0) life++;
            if (life >= ForkCap)
                foreach (Fork f in forks) if (f.endAt < 0) { f.endAt = Time.time; break; }
            var nf = new Fork { target = target, born = Time.time, range = range, wide = wide,
                                  seed = (forks.Count * 2.399f) % 6.28f };
            nf.arc = ArcNear(at, out _);
            Vector3 want = target ? target.footPosition - at : Vector3.forward; want.y = 0;
            want = want.sqrMagnitude > 0.01f ? want.normalized : Vector3.forward;
            // The start heading is the flat direction to the target turned about up by up to 35
            // degrees either way, chosen by the seed.
            nf.heading = Quaternion.Euler(0f, Mathf.Sin(nf.seed * 3f) * 35f, 0f) * want;
            nf.path.lastDir = nf.heading;
            nf.path.Commit(at, Vector3.zero);
            // The head equals the single committed point, so the fork's Total starts at 0.
            nf.path.head = nf.path.pts[0];
            nf.walk.Reset(at);
            // When the trunk head is on a surface steep enough to crawl and the fork starts within
            // 1 m of it, the fork starts on the same surface with its heading projected onto it.
            if (path.head.n.sqrMagnitude > 0.1f && path.head.n.y < SurfaceWalker.CrawlBelow)
            {
                Vector3 o = at - path.head.p;
                if (o.sqrMagnitude < 1f) { nf.walk.n = Walk.n; nf.heading = Vector3.ProjectOnPlane(want, Walk.n).normalized; }
            }
            forks.Add(nf);
        }

        void FixedUpdate()
        {
            // Iterates backward because retracted forks are removed in place. Order per fork:
            // retracting forks wait out RetractSeconds plus 0.05 s, then forks end when the trail
            // stops or the target dies, reached forks wait, and hunting forks try to touch, time
            // out or step forward.
            for (int qi = forks.Count - 1; qi >= 0; qi--)
            {
                Fork f = forks[qi];
                if (f.endAt >= 0)
                {
                    if (Time.time - f.endAt > RetractSeconds + 0.05f) forks.RemoveAt(qi);
                    continue;
                }
                if (!live) { f.endAt = Time.time; continue; }
                if (!f.target || !f.target.healthComponent || !f.target.healthComponent.alive)
                { f.endAt = Time.time; continue; }

                // already means the owner holds a link to the target, found through owner.Find.
                bool already = owner.Find(f.target) != null;
                if (f.hit)
                {
                    // A reached fork whose target never became linked ends one second after
                    // touching it.
                    if (!already && Time.time - f.hitAt > 1f) f.endAt = Time.time;
                    continue;
                }
                ShadowNode fn;
                // Without a shadow node for the target there is nothing to steer toward, so the
                // fork ends.
                if (!ShadowEnvironment.NodeOf(f.target, out fn)) { f.endAt = Time.time; continue; }
                if (fn.Touches(f.path.head.p, PossessionStance.TouchReach, f.walk.Crawl ? PossessionStance.WallTouch : 4f))
                { f.hit = true; f.hitAt = Time.time; if (owner.Owner && !already) ForkLock?.Invoke(f.target); }
                else if (Time.time - f.born > ForkSeconds || f.spent > f.range * 2) f.endAt = Time.time;
                else
                {
                    // Asks the walker for the wanted direction toward the target's foot; gap comes
                    // back as an out value and limits both sway and step length below.
                    Vector3 want = f.walk.Want(fn.foot, Vector3.up, f.heading, out float gap);
                    Vector3 nU = f.walk.Crawl ? f.walk.n : Vector3.up;
                    // While crawling, the heading is kept in the surface plane, falling back to
                    // want if it collapses.
                    if (f.walk.Crawl) { f.heading -= nU * Vector3.Dot(f.heading, nU); f.heading = f.heading.sqrMagnitude > 1e-4f ? f.heading.normalized : want; }
                    // Sway shrinks with the gap: at gap 2 the amplitude is ForkSnake * 0.5, 12
                    // degrees by default, and it is gone at gap 0.
                    want = Quaternion.AngleAxis(ForkSnake * Mathf.Sin(f.spent * 1.5f + f.seed) * Mathf.Clamp01(gap / 4f), nU) * want;
                    float err = Vector3.SignedAngle(f.heading, want, nU);
                    // Within 2.5 the fork may turn fully in one step; farther out it turns at most
                    // 620 degrees per second, 12.4 degrees at a 0.02 s fixed step.
                    float mx = gap < 2.5f ? 360f : 620f * Time.fixedDeltaTime;
                    f.heading = Quaternion.AngleAxis(Mathf.Clamp(err, -mx, mx), nU) * f.heading;
                    // On the ground the heading stays horizontal.
                    if (!f.walk.Crawl) f.heading.y = 0;
                    f.heading.Normalize();
                    // The step is the tuned speed per fixed step but no more than the gap (at
                    // least 0.05), so the fork does not overshoot the foot; past its range the
                    // walker is forced.
                    float moved = f.walk.Advance(ref f.heading, Mathf.Min(Tuning.TendrilSpeed.Value * Time.fixedDeltaTime, Mathf.Max(gap, 0.05f)), fn.foot, f.spent > f.range);
                    f.path.Take(f.walk);
                    // At least 0.02 m counts per step, so a stuck fork still uses up its budget
                    // and ends.
                    f.spent += Mathf.Max(moved, 0.02f);
                }
            }
        }

        /// <summary>
        /// Output of ForkLine: points, matching side vectors and cumulative distance, shared by all
        /// instances.
        /// </summary>
        static readonly List<Vector3> fp = new List<Vector3>(), fs = new List<Vector3>();
        static readonly List<float> fd = new List<float>();

        /// The fork's own route, world-space; a fork that has caught its body ends at the body's blob.
        void ForkLine(Fork f)
        {
            // Builds the fork's drawn route from its chain points plus their surface offsets. For
            // a fork that reached a body with a grounded view, trailing points within about 1.18 m
            // of the blob are dropped and a bridge to the blob centre is appended instead of the
            // head.
            fp.Clear(); fs.Clear(); fd.Clear();
            InkPath q = f.path;
            float acc = 0f;
            void Append(Vector3 s, Vector3 side)
            {
                if (fp.Count > 0)
                {
                    float dl = (s - fp[fp.Count - 1]).magnitude;
                    // Points closer than 2 cm to the last are skipped, and acc only grows on
                    // accepted points, so fd stays the length of what is in fp.
                    if (dl < 0.02f) return;
                    acc += dl;
                }
                fp.Add(s); fs.Add(side); fd.Add(acc);
            }
            Vector3 aim = Vector3.zero;
            bool anch = f.hit && f.target && views.TryGetValue(f.target, out View fv) && fv.@set;
            if (anch) aim = views[f.target].c;
            int stop = q.pts.Count;
            // stop stays above 2, so at least two chain points are kept.
            if (anch) while (stop > 2 && (q.pts[stop - 1].p - aim).sqrMagnitude < 1.4f) stop--;
            for (int i = 0; i < stop; i++) Append(q.pts[i].p + q.pts[i].off, q.pts[i].side);
            if (!anch) Append(q.head.p + q.head.off, q.head.side);
            if (anch && fp.Count > 0)
            {
                Vector3 s = fp[fp.Count - 1], e = aim, dv = e - s; float dd = dv.magnitude;
                if (dd > 0.1f)
                {
                    Vector3 fl = new Vector3(dv.x, 0, dv.z);
                    Vector3 sd = fl.sqrMagnitude > 1e-2f ? Vector3.Cross(Vector3.up, fl.normalized) : fs[fs.Count - 1];
                    // The bridge is cut into ceil(length/0.6) pieces, 1 to 40; e.g. 2 m gives 4
                    // samples, the last being the blob centre.
                    for (int k = Mathf.Clamp(Mathf.CeilToInt(dd / 0.6f), 1, 40), n = 1; n <= k; n++)
                    {
                        Vector3 m = Vector3.Lerp(s, e, (float)n / k);
                        // Samples are lifted onto the ground only when the bridge is not steep,
                        // its rise under 60% of its length.
                        if (Mathf.Abs(dv.y) < dd * 0.6f && Physics.Raycast(m + Vector3.up * 1.6f, Vector3.down, out RaycastHit jh, 4f, W, QueryTriggerInteraction.Ignore))
                            m = jh.point + jh.normal * Lift;
                        Append(m, sd);
                    }
                }
            }
        }

        void DrawFork(Fork f, float t)
        {
            // Retracting forks fade over RetractSeconds and stop drawing at 0.
            float fade = f.endAt < 0 ? 1 : 1 - Mathf.Clamp01((t - f.endAt) / RetractSeconds);
            if (fade <= 0) return;
            ForkLine(f);
            int n = fp.Count; if (n < 2) return;
            // Three smoothing passes pull each interior point halfway toward its neighbours' mean,
            // skipping points whose next segment is steep so wall corners stay sharp; before holds
            // the unsmoothed previous point.
            for (int p = 0; p < 3; p++)
            {
                Vector3 before = fp[0];
                for (int i = 1; i < n - 1; i++)
                {
                    Vector3 b = fp[i];
                    if (Mathf.Abs(Vector3.Dot((fp[i + 1] - b).normalized, Vector3.up)) < 0.5f)
                        fp[i] = b * 0.5f + (before + fp[i + 1]) * 0.25f;
                    before = b;
                }
            }
            // Squaring the fade speeds the retract: halfway through, fade 0.5 leaves a quarter of
            // the length drawn.
            float total = fd[n - 1], arcDrawn = total * fade * fade;
            // The end narrows over at most 3.2 m, or 55% of the fork's length when shorter.
            float tHalf = HalfWidth * ForkWidth * f.wide, taper = Mathf.Min(3.2f, total * 0.55f);
            int prev = -1;
            for (int i = 0; i < n; i++)
            {
                float s = fd[i]; if (s > arcDrawn) break;
                Vector3 side = fs[i];
                if (i > 0 && i < n - 1) { side = fs[i - 1] + fs[i] + fs[i + 1]; side = side.sqrMagnitude > 1e-4f ? side.normalized : fs[i]; }
                float s01 = Mathf.Clamp01((arcDrawn - s) / Mathf.Max(0.2f, taper));
                // A live fork that reached its body keeps at least 70% width to its end; others
                // narrow to 4% toward the point.
                float r = tHalf * (f.hit && f.endAt < 0
                    ? Mathf.Lerp(0.7f, 1f, s01)
                    : Mathf.Lerp(0.04f, 1f, s01 * (1.6f - 0.6f * s01)));
                float mod = 1f + Wobble * Mathf.Sin(s * 2.7f - t * 5.5f + f.seed);
                Vector3 c = fp[i] + side * (Slither * 0.7f * Mathf.Sin(s * 1.6f - t * 4f + f.seed) * Mathf.Clamp01(s / 1.5f) * Mathf.Clamp01((arcDrawn - s) / 1f));
                // Wobble trades width between the two sides while keeping their sum at twice r.
                int sec = im.Section(c, side, r * mod, r * (2 - mod), Rim, RimAlpha, 1f);
                if (prev >= 0) im.Link(prev, sec);
                prev = sec;
            }
            // Pointed end while the fork is still hunting or retracting
            if ((!f.hit || f.endAt >= 0) && prev >= 0)
            {
                Vector3 aim = fp[n - 1] - fp[n - 2];
                // The extra point 0.3 m past the end is added only while fade is still full.
                if (fade >= 1f && aim.sqrMagnitude > 1e-6f)
                {
                    int tip = im.Section(fp[n - 1] + aim.normalized * 0.3f, fs[n - 1], 0f, 0f, 0.004f, RimAlpha * 0.3f, 1f);
                    im.Link(prev, tip);
                }
            }
        }

        /// Centroid and radius of the committed trail, sampled.
        public Vector3 Centre(out float radius)
        {
            // Centre is the midpoint of the first point and the head, not an average; radius is
            // the farthest of every third point and the head from it. Needs at least one committed
            // point.
            Vector3 a = pts[0].p, b = headPt.p, o = (a + b) * 0.5f; radius = 0;
            for (int i = 0; i < pts.Count; i += 3) radius = Mathf.Max(radius, (pts[i].p - o).magnitude);
            radius = Mathf.Max(radius, (b - o).magnitude);
            return o;
        }

        /// <summary>
        /// True if any point after the first touches the node; points recorded on steep surfaces
        /// use the wall touch distance, others 4.
        /// </summary>
        public bool Covers(ShadowNode n, float reach)
        {
            for (int i = 1; i < pts.Count; i++)
                if (n.Touches(pts[i].p, reach, pts[i].n != Vector3.zero && pts[i].n.y < SurfaceWalker.CrawlBelow ? PossessionStance.WallTouch : 4f)) return true;
            return false;
        }

        /// <summary>
        /// Applies a network packet: kind 0 starts, 1 appends points, 4 cuts back, 3 adds forks,
        /// and any other kind ends the trail with a retract.
        /// </summary>
        public static void Receive(Possession p, TendrilPacket k)
        {
            ShadowTendril sc = For(p);
            if (k.kind == 0) // start
            {
                if (k.points.Length == 0) return;
                // Remote starts always use a 50 m budget.
                sc.Begin(k.points[0], 50f);
            }
            else if (k.kind == 1) // commit
            {
                if (sc.pts.Count == 0 || k.points.Length == 0) return;
                sc.Remaining = k.left;
                // All but the last packet point are committed; the last becomes the uncommitted
                // head, so later packets continue from it.
                for (int i = 0; i < k.points.Length - 1; i++) sc.Commit(k.points[i], k.normals[i]);
                Pt prev = sc.pts[sc.pts.Count - 1]; int last = k.points.Length - 1;
                sc.headPt = sc.path.Make(k.points[last], prev.p, prev.d, k.normals[last]);
                // The walker takes the head's normal, or up when the packet sent none.
                sc.Walk.n = k.normals[last] == Vector3.zero ? Vector3.up : k.normals[last];
            }
            else if (k.kind == 4) // cut
            {
                if (sc.pts.Count == 0) return;
                sc.path.Cut(k.reach);
                // Moving the walker to the cut head lets later local advances resume from the
                // shortened end.
                sc.Walk.p = sc.Head;
            }
            else if (k.kind == 3) // fork
            {
                if (sc.pts.Count == 0 || k.points.Length == 0 || k.ids == null) return;
                foreach (NetworkInstanceId id in k.ids)
                {
                    // The body is resolved through the server's or the client's object table; ids
                    // that resolve to no body are skipped.
                    var go = NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
                    CharacterBody b = go ? go.GetComponent<CharacterBody>() : null;
                    if (b) sc.AddFork(k.points[0], b, k.reach, k.wide);
                }
                Combat.Trace?.Invoke($"M2_FORK_SEEN n={k.ids.Length} alive={sc.ForkCount}");
            }
            else sc.End(); // the trail is gone — retract, don't blink out
        }

        // ---------- ground walking ----------

        Vector3 GroundBelow(Vector3 p)
        {
            // Raycasts down up to 80 m from p lifted by 1 m, or pushed 0.45 m off the wall and 0.3
            // m up while wall-running; p itself is returned on a miss.
            EnsureWall();
            Vector3 off = wall && wall.ViewRunning ? wall.ViewNormal * 0.45f + Vector3.up * 0.3f : Vector3.up;
            return Physics.Raycast(p + off, Vector3.down, out var h, 80, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.point : p;
        }

        void EnsureWall()
        {
            // Looks the component up only until it is found.
            if (!wall && owner && owner.body) wall = owner.body.GetComponent<WallRun>();
        }

        // ---------- views of caught bodies ----------

        void OnLocked(CharacterBody v, bool fresh)
        {
            // A new body gets a view; a fresh lock on a known body restarts its snap animation and
            // cancels its removal. Both pulse the trunk and blob and set webNext to 0 so links are
            // rebuilt on the next draw.
            if (!views.TryGetValue(v, out View w))
            {
                w = NewView(v);
                w.born = Time.time;
            }
            else if (fresh)
            {
                w.born = Time.time;
                w.gone = -1f;
            }
            w.pulse = Time.time;
            pulseAt = Time.time;
            webNext = 0f;
        }

        View NewView(CharacterBody v)
        {
            // born five seconds back keeps the snap animation from playing for views found through
            // links; OnLocked resets it when a lock happens. The seed is the low 10 bits of the
            // instance id times 0.37, so 0 to about 378.
            var w = new View { b = v, born = Time.time - 5f, seed = (v.GetInstanceID() & 1023) * 0.37f };
            views[v] = w;
            viewList.Add(w);
            Ground(w);
            return w;
        }

        void Ground(View w)
        {
            // Follows the body's shadow node; a body without one keeps its last values.
            if (!w.b || !ShadowEnvironment.NodeOf(w.b, out ShadowNode node)) return;
            float dt = Time.deltaTime;
            // The first call snaps (k 1); afterwards radius and normal ease at rate 10, e.g. k
            // about 0.148 at a 16 ms frame.
            float k = w.@set ? 1f - Mathf.Exp(-dt * 10f) : 1f;
            w.c = node.foot;
            // Radius is capped at 4.5 m before BlobScale.
            w.r += (Mathf.Min(node.footRadius, 4.5f) * BlobScale - w.r) * k;
            w.air = node.airborne;
            w.n = Vector3.Slerp(w.n, node.normal, k);
            w.@set = true;
            w.dir = node.dir;
            w.half = Mathf.Min(node.footRadius, 2.2f);
            // While the node flags a dash, the strip length grows toward its length at 40 m/s;
            // otherwise it resets to 0.
            w.len = node.flash ? Mathf.MoveTowards(w.len, node.length, 40f * dt) : 0f;
            if (w.len > 0.2f)
                for (int i = 0; i < StripN; i++)
                {
                    Vector3 s = node.foot + node.dir * (w.len * i / (StripN - 1));
                    // Strip samples drop to ground found within 7 m below a point 2.5 m up along
                    // the dash.
                    w.strip[i] = Physics.Raycast(s + Vector3.up * 2.5f, Vector3.down, out RaycastHit h, 7f, W, QueryTriggerInteraction.Ignore) ? h.point : s;
                }
        }

        void UpdateViews()
        {
            // Every view starts unlinked each frame; only the owner's current links re-mark them
            // and cancel their gone time.
            foreach (View v in viewList) v.linked = false;
            foreach (Possession.Link l in owner.Links)
                if (l.victim)
                {
                    if (!views.TryGetValue(l.victim, out View v)) v = NewView(l.victim);
                    v.linked = true;
                    v.gone = -1f;
                }
            for (int i = viewList.Count - 1; i >= 0; i--)
            {
                View v = viewList[i];
                // A view that lost its link starts a 0.25 s removal and forces a relink.
                if (!v.linked && v.gone < 0f) { v.gone = Time.time; webNext = 0f; }
                // Reads as: gone for over 0.25 s, or the body destroyed while still present; the
                // second case removes it immediately.
                if (v.gone >= 0f && Time.time - v.gone > 0.25f || !v.b && v.gone < 0f)
                {
                    viewList.RemoveAt(i);
                    webNext = 0f;
                    // A destroyed body cannot serve as a key, so Prune sweeps all entries with
                    // dead keys instead.
                    if (v.b) views.Remove(v.b);
                    else Prune();
                }
                else Ground(v);
            }
            // The web is rebuilt every 0.1 s, or at once after webNext is reset to 0.
            if (Time.time >= webNext)
            {
                webNext = Time.time + 0.1f;
                Web();
            }
        }

        void Prune()
        {
            stale.Clear();
            // Keys are gathered first because the dictionary cannot be changed while enumerated.
            foreach (KeyValuePair<CharacterBody, View> kv in views) if (!kv.Key) stale.Add(kv.Key);
            foreach (CharacterBody b in stale) views.Remove(b);
        }

        bool PathUp => live;

        // Each caught body links to the nearest of: the caster's root, the live trail, or an already linked body.
        void Web()
        {
            // capFork is kept only in the first 0.05 s after End, so that Web can still route
            // children through their parent's fork; otherwise it is cleared each pass.
            if (live || Time.time - endAt > 0.05f)
                foreach (View v in viewList) v.capFork = null;
            todo.Clear();
            done.Clear();
            if (!owner.body) return;
            // Departing views lose their link flag and are left out of the search.
            foreach (View v in viewList)
                if (v.gone < 0f && v.b) todo.Add(v);
                else v.edge = false;
            // Greedy build: each round places the single view whose best anchor is closest among
            // all pending views, so bodies only attach to bodies already placed.
            while (todo.Count > 0)
            {
                View bv = null, bp = null;
                int bk = -1;
                float bd = float.MaxValue, bestReal = 0f;
                foreach (View v in todo)
                {
                    void Try(int kind, View p, Vector3 at)
                    {
                        float real = (v.c - at).magnitude;
                        // Keeping the current anchor costs only 0.6 of its distance, so links do
                        // not flip between near-equal choices.
                        float score = v.edge && v.kind == kind && v.parent == p ? real * 0.6f : real;
                        if (score < bd) { bd = score; bestReal = real; bv = v; bk = kind; bp = p; }
                    }
                    Try(0, null, rootG);
                    if (PathUp && pts.Count > 1) Try(1, null, OnPath(v.c));
                    // Once the trail has ended, views with a route only attach to the root or the
                    // trail.
                    if (v.route == null || live)
                        foreach (View g in done) Try(2, g, g.c);
                }
                todo.Remove(bv);
                done.Add(bv);
                // A line is only drawn when the anchor lies outside the blob: beyond 0.85 of the
                // radius for a new link, 0.6 for an existing one. Example: radius 1 and distance
                // 0.9 makes a new link.
                bool edge = bestReal > bv.r * (bv.edge ? 0.6f : 0.85f);
                // Only a changed link refreshes its morph source below.
                if (edge && (!bv.edge || bv.kind != bk || bv.parent != bp))
                {
                    bool had = bv.captured;
                    if (had && bv.capFork != null)
                    {
                        // A view captured along a fork and now hung from another body re-captures
                        // through that body's fork.
                        if (bk == 2 && bp != null) CaptureFork(bv, bv.capFork, Mathf.Max(0f, bp.capArc), bp);
                    }
                    else if (had && bk == 2 && bp != null && bp.capArc >= 0f) CaptureRange(bv, bp.capArc, bv.capArc, false);
                    if (!had && bv.edge) CaptureLine(bv, rootG);
                    else if (!had && live && pts.Count > 1) bv.hasMorph = false;
                    // Backdating edgeBorn by one second skips DrawView's 0.1 s growth when the
                    // link is already morphing from a captured shape.
                    bv.edgeBorn = bv.hasMorph && (had || bv.edge) ? Time.time - 1f : Time.time;
                }
                // captured only marks the pass right after a capture and is cleared here.
                bv.captured = false;
                bv.edge = edge;
                bv.kind = bk;
                bv.parent = bp;
            }
        }

        /// Nearest point on the trail past the root join.
        public Vector3 OnPath(Vector3 p)
        {
            // Same projection as ArcNear but ignoring segments that start more than 0.5 m before
            // the join, so trail links do not attach behind where the feet curve meets the chain.
            Vector3 on = headPt.p;
            float best = (p - on).sqrMagnitude;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 a = pts[i].p, ab = (i + 1 < pts.Count ? pts[i + 1].p : headPt.p) - a;
                if (pts[i].d < join - 0.5f) continue;
                float l2 = ab.sqrMagnitude;
                float t = l2 > 1e-5f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2) : 0f;
                Vector3 q = a + ab * t; float d = (p - q).sqrMagnitude;
                if (d < best) { best = d; on = q; }
            }
            return on;
        }

        void Drape(View v, Vector3 A)
        {
            // Rebuilds a view's link from anchor A to its centre.
            v.lineN.Clear();
            // Only root links use the stored route, and only after the trail ended.
            if (v.route != null && v.kind == 0 && !live) { DrapeRoute(v, A); return; }
            v.line.Clear();
            v.lineU.Clear();
            Vector3 dv = v.c - A;
            float len = dv.magnitude;
            // An anchor within 5 cm of the centre leaves the line empty.
            if (len < 0.05f) return;
            float step = lodStep;
            int n = Mathf.Clamp(Mathf.CeilToInt(len / step), 2, 60);
            // Samples are lodStep apart but spread wider once more than 60 would be needed.
            // Example: 10 m with lodStep 0.7 gives n 15 and gap 0.7.
            float gap = len > 60f * step ? len / 60f : step;
            Vector3 flat = new Vector3(dv.x, 0f, dv.z).normalized;
            // The line bows sideways by up to 1.4 m (10% of its length), to a side fixed by the
            // view's seed.
            Vector3 bow = Vector3.Cross(Vector3.up, flat) * Mathf.Min(1.4f, len * 0.1f) * (Mathf.Sin(v.seed * 7f) > 0f ? 1f : -1f);
            // The blend eases from the captured shape to the plain line over MorphSeconds.
            float blend = v.hasMorph ? Mathf.SmoothStep(0f, 1f, (Time.time - v.morphAt) / MorphSeconds) : 1f;
            if (blend >= 1f) v.hasMorph = false;
            if (v.hasMorph)
            {
                n = Mathf.Max(n, 24);
                for (int i = 0; i <= n; i++)
                {
                    float u = (float)i / n;
                    Vector3 l = Vector3.Lerp(A, v.c, u) + bow * Mathf.Sin(u * Mathf.PI);
                    if (i > 0 && i < n && Physics.Raycast(l + Vector3.up * 2.5f, Vector3.down, out RaycastHit h, 9f, W, QueryTriggerInteraction.Ignore))
                        l = h.point;
                    // The morph is shifted so its ends follow A and the centre as they move, by a
                    // weight falling linearly from start to end.
                    Vector3 m = MorphAt(v, u) + (1f - u) * (A - v.morphA) + u * (v.c - v.morphB);
                    v.line.Add(Vector3.Lerp(m, l, blend));
                    v.lineU.Add(u);
                }
                return;
            }
            // Runs from i = n (u 0, the anchor) to i = 0 (u 1, the body). Example: 2 m with gap
            // 0.7 gives n 3 and u of 0, 0.3, 0.65, 1.
            for (int i = n; i >= 0; i--)
            {
                float u = i == n ? 0f : Mathf.Max(0f, 1f - i * gap / len);
                // The sample next to the anchor is skipped when it would sit within 2% of it.
                if (i == n - 1 && u < 0.02f) continue;
                Vector3 q = Vector3.Lerp(A, v.c, u) + bow * Mathf.Sin(u * Mathf.PI);
                // The two end points are not snapped to the ground.
                v.line.Add(i == n || i == 0 ? q
                    : Physics.Raycast(q + Vector3.up * 2.5f, Vector3.down, out RaycastHit h, 9f, W, QueryTriggerInteraction.Ignore) ? h.point : q);
                v.lineU.Add(u);
            }
        }

        /// The drawn link chain from a caught body back to the caster's root.
        public bool LinkPath(CharacterBody b, List<Vector3> o)
        {
            // Walks from the body up its parents, at most 24 links, adding each line reversed so
            // the result runs body to root. Reaching a root link returns true; hitting a trail
            // link or a body without a line returns true only if something was already added.
            o.Clear();
            if (!b || !views.TryGetValue(b, out View v)) return false;
            for (int i = 0; i < 24 && v != null; v = v.parent, i++)
            {
                if (!v.edge || v.line.Count < 2 || v.kind == 1) return i > 0 && o.Count > 1;
                for (int j = v.line.Count - 1; j >= 0; j--) o.Add(v.line[j]);
                if (v.kind == 0) return true;
            }
            return false;
        }

        /// A point on a body's link, back metres from the body.
        public bool LinkPoint(CharacterBody b, float back, out Vector3 p)
        {
            // Walks back metres from the body end of its line, interpolating inside the segment
            // that contains the distance; a shorter line yields its start and still returns true.
            p = Vector3.zero;
            if (!b || !views.TryGetValue(b, out View v) || !v.edge || v.line.Count < 2) return false;
            int i = v.line.Count - 1;
            p = v.line[i];
            for (; i > 0 && back > 0f; i--)
            {
                Vector3 q = v.line[i - 1];
                float d = (q - p).magnitude;
                if (d >= back)
                {
                    p = Vector3.Lerp(p, q, back / Mathf.Max(d, 0.001f));
                    return true;
                }
                back -= d;
                p = q;
            }
            return true;
        }

        public Vector3 Root => rootG;

        // ---------- drawing ----------

        // Where the root is: the ground under the caster's visible feet, or down the wall while wall-running.
        void UpdateRoot()
        {
            // Reads the caster's drawn feet and raycasts up to 90 m down to find the root, smooths
            // height jumps, then on walls builds the stem down the wall and pulls the root toward
            // its foot.
            CharacterBody ob = owner.body;
            if (!ob) return;
            EnsureWall();
            if (!vis) vis = CharVisual.Find(ob);
            // Foot bones are looked up again when the visual changes or the left foot bone is
            // inactive.
            if (vis && (footVis != vis || (lfoot && !lfoot.gameObject.activeInHierarchy)))
                { footVis = vis; lfoot = rfoot = null; }
            onWall = wall && wall.ViewRunning;
            // The presentation transform of the visual wins over the body's foot position plus
            // drawn offset.
            feet = vis && vis.Presentation ? vis.Presentation.position : ob.footPosition + ShadowEnvironment.DrawnOffset(ob);
            Vector3 castFrom;
            if (onWall)
            {
                wallN = wall.ViewNormal;
                Vector3 h = new Vector3(wallN.x, 0, wallN.z); h = h.sqrMagnitude > 0.01f ? h.normalized : wallN;
                // On a wall the ray starts 0.4 m out along the wall's horizontal normal instead of
                // 0.7 m above the feet.
                castFrom = feet + h * 0.4f;
            }
            else castFrom = feet + Vector3.up * 0.7f;

            Vector3 r;
            if (Physics.Raycast(castFrom, Vector3.down, out RaycastHit rf, 90, W, QueryTriggerInteraction.Ignore)) r = rf.point;
            else
            {
                r = feet;
                // On a miss the root keeps the feet, but off the wall it holds the previous root
                // height.
                if (rootSet && !onWall) r.y = rootG.y;
            }
            if (rootSet)
            {
                // Eases sudden floor steps under the feet instead of snapping the root to them.
                // The root height is compared with where it was (rootG.y - stepY). If it jumped by
                // more than the feet moved this frame plus 0.35 m, the jump is absorbed into
                // stepY. Example: the feet stand still and the ground raycast rises 0.5 m onto a
                // ledge, so rootJump = 0.5 > 0.35, stepY becomes -0.5 and the root stays put. Jumps of
                // 60 m or more still snap.
                float rootJump = r.y - (rootG.y - stepY);
                float allowed = Mathf.Abs(feet.y - lastFeetY) + 0.35f;
                if (Mathf.Abs(rootJump) > allowed && Mathf.Abs(rootJump) < 60) stepY -= rootJump;
                // The absorbed offset decays exponentially, by about 0.79 per frame at 60 fps, so
                // the root slides to the new floor instead of jumping.
                stepY *= Mathf.Exp(-Time.deltaTime * 14f);
                if (Mathf.Abs(stepY) < 0.01f) stepY = 0;
            }
            else stepY = 0;
            lastFeetY = feet.y;
            r.y += stepY;
            // Off the wall, a positive offset never lifts the root above the feet.
            if (!onWall && r.y > feet.y + 0.05f && stepY > 0) r.y = feet.y;
            rootG = r; rootSet = true;

            stem.Clear(); stemN.Clear();
            if (!onWall) return;
            Vector3 woff = new Vector3(wallN.x, 0, wallN.z); woff = woff.sqrMagnitude > 0.01f ? woff.normalized : wallN;
            float y = feet.y; int steps = 0; Vector3 cn = feet;
            stem.Add(feet); stemN.Add(wallN);
            // Walks down the wall in 0.5 m steps, at most 90, until the next step would come
            // within 0.15 m of the root.
            while (y - 0.5f > rootG.y + 0.15f && steps++ < 90)
            {
                y -= 0.5f;
                Vector3 s = new Vector3(cn.x, y, cn.z) + woff * 0.7f;
                // Each step casts 2 m back at the wall from 0.7 m out; a miss keeps the point 0.1
                // m off the wall with the wall's outward direction as normal.
                if (Physics.Raycast(s, -woff, out RaycastHit wr, 2f, W, QueryTriggerInteraction.Ignore))
                { s = wr.point; stemN.Add(wr.normal); } else { s -= woff * 0.6f; stemN.Add(woff); }
                stem.Add(s); cn = s;
            }
            // The root moves halfway toward the bottom of the stem horizontally, keeping its
            // height.
            rootG = new Vector3(Mathf.Lerp(cn.x, rootG.x, 0.5f), rootG.y, Mathf.Lerp(cn.z, rootG.z, 0.5f));
            stem.Add(rootG);
            stemN.Add((woff + Vector3.up).normalized);
        }

        readonly List<Vector3> stem = new List<Vector3>(), stemN = new List<Vector3>();

        void DrawStem(float t, float k, float reveal)
        {
            // k is feetK; below 0.01 nothing is drawn.
            if (k <= 0.01f) return;
            if (onWall)
            {
                // On a wall, draws the stem ribbon up to reveal metres, widening from 0.8 of
                // FootWidth to 1.9 WebHalf over 1.2 m and ramping up from 6% over the first 0.8 m.
                int prev = -1; float u = 0, wide = WebHalf * 1.9f;
                for (int i = 0; i < stem.Count; i++)
                {
                    if (i > 0) u += (stem[i] - stem[i - 1]).magnitude;
                    if (u > reveal) break;
                    Vector3 seg = i + 1 < stem.Count ? stem[i + 1] - stem[i] : stem[i] - stem[i - 1];
                    Vector3 side = Vector3.Cross(stemN[i], seg.normalized); side = side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.right;
                    // When the camera is behind the wall, behind widens the start and thins the
                    // whole stem by up to 55%.
                    float r = Mathf.Lerp(FootWidth * 0.8f, wide, Mathf.Clamp01(u / 1.2f + behind)) * Mathf.Lerp(0.06f, 1f, Mathf.SmoothStep(0f, 1f, u / 0.8f)) * k * (1f - 0.55f * behind);
                    float mod = 1f + Wobble * Mathf.Sin(u * 2.3f - t * 6f);
                    int sec = im.Section(stem[i] + stemN[i] * Lift + side * (Slither * Mathf.Sin(u * 1.4f - t * 4f) * Mathf.Clamp01(u)), side, r * mod, r * (2 - mod), Rim, RimAlpha, 1f);
                    if (prev >= 0) im.Link(prev, sec);
                    prev = sec;
                }
                return;
            }
            float fy = feet.y - rootG.y;
            // Off the wall a strand is drawn only when the feet are at least 0.3 m above the root
            // and a camera exists.
            Camera fc = Fx.Cam(); if (fy < 0.3f || !fc) return;
            Vector3 across = Vector3.Cross(Vector3.up, fc.transform.forward);
            across = across.sqrMagnitude > 1e-4f ? across.normalized : Vector3.right;
            int last = -1;
            // The strand fades in over the next 0.4 m of height, e.g. 0.5 at 0.5 m.
            float e = Mathf.Clamp01((fy - 0.3f) / 0.4f) * k;
            if (vis)
            {
                if (!lfoot || !rfoot) { lfoot = vis.Bone("l foot"); rfoot = vis.Bone("r foot"); }
            }
            // The strand ends at the lower foot bone, or three quarters of the way from feet to
            // core when bones are missing.
            Vector3 link = lfoot && rfoot
                ? (lfoot.position.y < rfoot.position.y ? lfoot.position : rfoot.position)
                : Vector3.Lerp(feet, owner.body.corePosition, 0.75f);
            if (link.y - rootG.y < 0.15f) return;
            for (int i = 0; i <= 8; i++)
            {
                float u = i / 8f;
                float r = Mathf.Lerp(0.085f, 0.03f, u) * e;
                Vector3 c = Vector3.Lerp(rootG, link, u) + across * (0.05f * Mathf.Sin(u * 8f - t * 6f) * Mathf.Sin(u * Mathf.PI));
                int sec = im.Section(c, across, r, r, Rim * 0.6f, RimAlpha * 0.8f, 1f);
                if (last >= 0) im.Link(last, sec);
                last = sec;
            }
        }

        void Start()
        {
            // Draw is called through LateDraw rather than Update; OnDestroy removes it.
            LateDraw.Add(this, Draw);
        }

        void Update()
        {
            if (!owner)
            {
                // The possession is gone, so its map entry and this object go with it.
                map.Remove(owner);
                Destroy(gameObject);
            }
        }

        void OnDestroy()
        {
            LateDraw.Remove(this);
            // The mesh was created in For and belongs to this component.
            if (mesh) Destroy(mesh);
        }

        void Draw()
        {
            // Without an owner body nothing can be rooted, so the renderer is hidden.
            if (!owner || !owner.body)
            {
                if (mr) mr.enabled = false;
                return;
            }
            float t = Time.time;
            // Nothing to show: no live trail, links, views, fading feet or retract in progress.
            // Clearing rootSet makes the next root snap instead of easing.
            if (!(live || owner.Links.Count > 0 || viewList.Count > 0 || feetK > 0f || t - endAt < RetractSeconds))
            {
                if (mr.enabled) { mesh.Clear(); mr.enabled = false; }
                rootSet = false;
                return;
            }
            long perf = ShadowPerf.Begin();
            im.Clear();
            mr.sharedMaterial = InkMesh.Mat;
            // Order matters: the root feeds the web and the trunk, and the web fixes each view's
            // anchor before the views are drawn.
            UpdateRoot();
            UpdateViews();
            int nv = viewList.Count;
            // Detail drops with many views: above 30, 26 blob segments and 1.6 m link steps; above
            // 15, 36 and 1.2 m.
            BlobSeg = nv > 30 ? 26 : nv > 15 ? 36 : 64;
            lodStep = nv > 30 ? 1.6f : nv > 15 ? 1.2f : WebStep;
            float fade = live ? 1f : 1f - Mathf.Clamp01((t - endAt) / RetractSeconds);
            bool trail = pts.Count > 0 && fade > 0f;
            // The foot blob and stem fade in at 9 per second while live, 6 otherwise.
            feetK = Mathf.MoveTowards(feetK, trail || owner.Count > 0 ? 1f : 0f, Time.deltaTime * (live ? 9f : 6f));
            float stemLen = 0f;
            for (int i = 1; i < stem.Count; i++) stemLen += (stem[i] - stem[i - 1]).magnitude;
            // During a wall start the cable is revealed at 45 m/s; Ribbon receives what is left
            // after the stem.
            float reveal = live && fromWall ? (t - beganAt) * 45f : 1e6f;
            if (!onWall) fromWall = false;
            if (feetK > 0.01f)
            {
                Vector3 n = onWall ? wallN : Vector3.up;
                Camera cam = Fx.Cam();
                // behind moves toward 1 while the camera is on the far side of the wall plane from
                // the feet.
                behind = Mathf.MoveTowards(behind, onWall && cam && Vector3.Dot(cam.transform.position - feet, wallN) < 0f ? 1f : 0f, Time.deltaTime * 8f);
                if (behind < 1f) Blob((onWall ? feet : rootG) + n * Lift, n, 0.6f * feetK * (1f - behind), t, 3.1f, 1f, 1f, 0f);
                DrawStem(t, feetK, reveal);
            }
            if (trail)
            {
                float total = Total;
                // The owner and ended trails show the full length; remote live trails chase it at
                // 18 m/s or 12 times the gap, whichever is faster.
                if (owner.Owner || !live) shown = total;
                else shown = Mathf.MoveTowards(shown, total, Mathf.Max(18f, (total - shown) * 12f) * Time.deltaTime);
                Ribbon(t, live, fade, reveal - stemLen);
                foreach (Fork f in forks) DrawFork(f, t);
                if (live && owner.Owner && owner.body.isPlayerControlled)
                {
                    // The goal ring lies on steep goal surfaces, otherwise flat.
                    Vector3 gn = GoalN.y < SurfaceWalker.CrawlBelow ? GoalN : Vector3.up;
                    Ring(Goal + gn * Lift, gn, 0.34f, 0.05f, 0.55f);
                }
            }
            foreach (View v in viewList)
                if (v.gone < 0f || v.b)
                {
                    // A link hangs from its parent body, the nearest trail point past the join, or
                    // the root.
                    if (v.edge) Drape(v, v.kind == 2 && v.parent != null ? v.parent.c : v.kind == 1 && pts.Count > 1 ? OnPath(v.c) : rootG);
                    DrawView(v, t);
                }
            im.Apply(mesh);
            mr.enabled = im.v.Count > 0;
            Probe?.Invoke(this);
            // Timing is only recorded for frames that produced vertices.
            if (im.v.Count > 0) ShadowPerf.End(perf, 0);
        }

        public Vector3 DrawnFeet => feet;
        /// <summary>Where the drawn trail begins.</summary>
        public Vector3 FirstDrawn => first ?? rootG;
        public float JoinArc => join;

        void Add(Vector3 p, Vector3 side, ref float acc, float phase)
        {
            // acc keeps the cumulative drawn length; the first point is also remembered for
            // FirstDrawn.
            if (rc.Count > 0) acc += (p - rc[rc.Count - 1]).magnitude;
            else first = p;
            rc.Add(p); rs.Add(side); rd.Add(acc); rp.Add(phase);
        }

        Vector3 PathAt(float s, out Vector3 side, out Vector3 off)
        {
            // Interpolates position and surface offset along the chain and its head at arc s,
            // taking the side of the later point; arcs past the head clamp to it.
            for (int i = 1; i <= pts.Count; i++)
            {
                Pt b = i < pts.Count ? pts[i] : headPt, a = pts[i - 1];
                if (b.d >= s || i == pts.Count)
                {
                    float seg = b.d - a.d;
                    float u = seg > 1e-4f ? Mathf.Clamp01((s - a.d) / seg) : 1f;
                    side = b.side;
                    off = Vector3.Lerp(a.off, b.off, u);
                    return Vector3.Lerp(a.p, b.p, u);
                }
            }
            side = Vector3.right;
            off = Vector3.up * Lift;
            return pts[0].p;
        }

        // The trunk: a curve from the caster's feet to where it joins the trail, then the trail to its shown length.
        void Ribbon(float t, bool fingers, float fade, float reveal)
        {
            // Builds the trunk: a curve from the feet to the join, then chain points up to the
            // shown length, trims to the fade and reveal, then emits sections and a pointed tip.
            rc.Clear(); rs.Clear(); rd.Clear(); rp.Clear(); first = null;
            float total = Total, acc = 0f, bestArc = join, bestD = 2.89f;
            // Searches 3 m ahead of the current join in 0.25 m steps for the chain point nearest
            // the root, with height counted at half; bestD 2.89 limits candidates to 1.7 m.
            for (float s = join; s <= Mathf.Min(join + 3f, total - 0.6f); s += 0.25f)
            {
                Vector3 dv = PathAt(s, out _, out _) - rootG;
                dv.y *= 0.5f;
                if (dv.sqrMagnitude < bestD) { bestD = dv.sqrMagnitude; bestArc = s; }
            }
            // join eases toward that arc at 24 m/s and always stays 5 cm short of the tip.
            join = Mathf.MoveTowards(join, bestArc, 24f * Time.deltaTime);
            join = Mathf.Min(join, Mathf.Max(0f, total - 0.05f));
            bool kept = !live && keepArc >= 0f;
            Vector3 jp = PathAt(join, out Vector3 jSide, out Vector3 jOff);
            Vector3 ahead = PathAt(Mathf.Min(join + 0.8f, total), out _, out _) - jp;
            ahead.y = 0f;
            Vector3 fromRoot = jp - rootG;
            Vector3 flat = new Vector3(fromRoot.x, 0f, fromRoot.z);
            float gap = flat.magnitude;
            ahead = ahead.sqrMagnitude > 0.01f ? ahead.normalized : gap > 0.05f ? flat / gap : lastDir;
            Vector3 lift = Vector3.up * Lift;
            Vector3 start = onWall ? rootG : new Vector3(feet.x, rootG.y, feet.z);
            if (kept)
            {
                // After an end with captures, nothing is drawn once keepArc reaches the tip.
                if (keepArc >= total - 0.1f) return;
                jp = PathAt(keepArc, out jSide, out jOff);
                Add(jp + jOff, jSide, ref acc, keepArc);
            }
            else if (gap > 0.12f)
            {
                // A quadratic curve from the start to the join, its control point set back along
                // the trail's heading by up to 3 m, so the cable leaves the feet and meets the
                // chain tangentially.
                Vector3 ctrl = jp - ahead * Mathf.Min(gap * 0.45f, 3f);
                int steps = Mathf.Clamp(Mathf.CeilToInt(gap / Step), 1, 120);
                float step = gap > 120f * Step ? gap / 120f : Step;
                for (int i = steps; i >= 1; i--)
                {
                    // u runs from 0 up to just below 1; the join point is added afterward.
                    // Example: gap 1.35 and Step 0.45 give 3 steps at u 0, 1/3, 2/3.
                    float u = i == steps ? 0f : 1f - i * step / gap;
                    if (i == steps - 1 && u < 0.1f * step / gap) continue;
                    Vector3 q = (1f - u) * (1f - u) * start + 2f * u * (1f - u) * ctrl + u * u * jp;
                    Vector3 tan = 2f * (1f - u) * (ctrl - start) + 2f * u * (jp - ctrl);
                    tan.y = 0f;
                    tan = tan.sqrMagnitude > 1e-4f ? tan.normalized : ahead;
                    // All but the feet point drop onto ground found within 8 m.
                    if (i != steps)
                        q = Physics.Raycast(q + Vector3.up * 2.2f, Vector3.down, out RaycastHit h, 8f, W, QueryTriggerInteraction.Ignore) ? h.point : q;
                    // Phase counts back from join by the curve distance, so wobble flows
                    // continuously into the chain.
                    Add(q + lift, Vector3.Cross(Vector3.up, tan), ref acc, join - (gap - (i == steps ? 0f : gap - i * step)));
                }
            }
            else Add(start + lift, jSide, ref acc, join);
            if (!kept) Add(jp + jOff, jSide, ref acc, join);

            float from = kept ? keepArc : join, upTo = Mathf.Min(shown, total);
            for (int i = 1; i < pts.Count; i++)
            {
                // Chain points within 2 cm past the start of this part are skipped to avoid a
                // doubled point at the join.
                if (pts[i].d <= from + 0.02f) continue;
                if (pts[i].d >= upTo) break;
                Add(pts[i].p + pts[i].off, pts[i].side, ref acc, pts[i].d);
            }
            if (upTo > from + 0.02f)
            {
                Vector3 tip = PathAt(upTo, out Vector3 tSide, out Vector3 tOff) + tOff;
                if ((tip - rc[rc.Count - 1]).sqrMagnitude > 1e-4f) Add(tip, tSide, ref acc, upTo);
            }

            // drawn is the visible length: full times fade squared, no more than the reveal; the
            // last kept segment is cut to end exactly there.
            float full = acc, drawn = Mathf.Min(full * fade * fade, Mathf.Max(0f, reveal));
            if (drawn < full - 0.001f)
            {
                int i = rc.Count - 1;
                while (i > 0 && rd[i - 1] >= drawn) i--;
                if (i < 1) return;
                float seg = rd[i] - rd[i - 1];
                float u = seg > 1e-4f ? (drawn - rd[i - 1]) / seg : 0f;
                rc[i] = Vector3.Lerp(rc[i - 1], rc[i], u);
                rp[i] = Mathf.Lerp(rp[i - 1], rp[i], u);
                rd[i] = drawn;
                int extra = rc.Count - 1 - i;
                if (extra > 0)
                {
                    rc.RemoveRange(i + 1, extra);
                    rs.RemoveRange(i + 1, extra);
                    rd.RemoveRange(i + 1, extra);
                    rp.RemoveRange(i + 1, extra);
                }
            }
            // Only live frames update drawnPath, so after End captures and the kept trunk use the
            // last live shape.
            if (live)
            {
                drawnPath.Clear();
                drawnArc.Clear();
                for (int i = 0; i < rc.Count; i++)
                {
                    drawnPath.Add(rc[i] - Vector3.up * Lift);
                    drawnArc.Add(rp[i]);
                }
            }
            int n = rc.Count;
            if (n < 2) return;
            // The owner's own head leads by its measured speed since the last step.
            if (fingers && owner.Owner && HeadSpeed > 0.5f && drawn >= full - 0.001f)
            {
                float lead = Mathf.Min(HeadSpeed * Mathf.Clamp(t - HeadStepAt, 0f, 0.034f), 0.9f);
                Vector3 last = rc[n - 1] - rc[n - 2];
                float ll = last.magnitude;
                if (ll > 0.001f)
                {
                    rc[n - 1] += last / ll * lead;
                    rd[n - 1] += lead;
                    rp[n - 1] += lead;
                }
            }
            float len = rd[n - 1], since = t - pulseAt;
            int prev = -1;
            float reach = Remaining > 90f ? 90f : Remaining;
            reachShown = reach < reachShown ? reach : Mathf.MoveTowards(reachShown, reach, TaperRate * Time.deltaTime);
            // Above 40 m the shown reach jumps straight to the real one or 40, whichever is more.
            if (reachShown > 40f) reachShown = Mathf.Max(reach, 40f);
            for (int i = 0; i < n; i++)
            {
                float s = rd[i], ph = rp[i];
                Vector3 side = rs[i];
                if (i > 0 && i < n - 1) { side = rs[i - 1] + rs[i] + rs[i + 1]; side = side.sqrMagnitude > 1e-4f ? side.normalized : rs[i]; }
                // Width grows from FootWidth at the feet to HalfWidth by 5 m, then the taper
                // narrows the tip.
                float r = Mathf.Lerp(FootWidth, HalfWidth, Mathf.SmoothStep(0f, 1f, s / 5f)) * Taper(len - s, len);
                if (since < PulseSeconds)
                {
                    // The pulse is a bump of up to 0.09 m that travels from feet to tip over
                    // PulseSeconds.
                    float x = s / Mathf.Max(1f, len) - since / PulseSeconds;
                    r += 0.09f * Mathf.Exp(-x * x * 60f);
                }
                float mod = 1f + Wobble * Mathf.Sin(ph * 2.7f - t * 5.5f);
                // Slither fades in over the first 2 m and out over the last metre.
                Vector3 c = rc[i] + side * (Slither * Mathf.Sin(ph * 1.4f - t * 4f) * Mathf.Clamp01(s / 2f) * Mathf.Clamp01((len - s) / 1f));
                int sec = im.Section(c, side, r * mod, r * (2f - mod), Rim, RimAlpha, 1f);
                if (prev >= 0) im.Link(prev, sec);
                prev = sec;
            }
            Vector3 dir = rc[n - 1] - rc[n - 2];
            float dl = dir.magnitude;
            if (dl < 1e-4f) return;
            dir /= dl;
            Vector3 tipSide = rs[n - 1];
            // Three sections form a point beyond the tip, PointLen long, shorter for trunks under
            // 2 m.
            float tipHalf = HalfWidth * Taper(0f, len), point = PointLen * Mathf.Clamp01(len / 2f);
            for (int i = 1; i <= 3; i++)
            {
                float u = i / 3f;
                float r = tipHalf * (1f - u) * (1f - 0.3f * u);
                int sec = im.Section(rc[n - 1] + dir * (point * u), tipSide, r, r, Rim * (1f - u) + 0.004f, RimAlpha * (1f - 0.7f * u), 1f);
                if (prev >= 0) im.Link(prev, sec);
                prev = sec;
            }
        }

        // ---------- the blob ----------

        void Blob(Vector3 c, Vector3 n, float r, float t, float seed, float coreA, float rimBoost, float snap)
        {
            // Draws a centre vertex and BlobSeg rings of three vertices each: opaque core edge,
            // indigo rim, transparent outer edge, joined by a core fan and two rim bands.
            if (r < 0.03f) return;
            Vector3 ax = Vector3.Cross(n, Vector3.forward);
            if (ax.sqrMagnitude < 0.01f) ax = Vector3.Cross(n, Vector3.right);
            ax.Normalize();
            Vector3 ay = Vector3.Cross(n, ax);
            int centre = im.Black(c, coreA);
            int first = im.v.Count;
            float rim = Rim * rimBoost;
            // Small blobs get fewer, sharper lobes: under 1.1 m 3.5 lobes with spike raised to the
            // 8th power; bigger ones up to 10.5 lobes to the 4th.
            float lobes = r < 1.1f ? 3.5f : r < 2f ? 6.5f : 10.5f;
            // Lobes shrink for large blobs, e.g. radius 3 gives damp 1/1.7.
            float damp = 1f / (1f + 0.35f * Mathf.Max(0f, r - 1f));
            for (int i = 0; i < BlobSeg; i++)
            {
                float ang = i * Mathf.PI * 2f / BlobSeg;
                float spike = Mathf.Abs(Mathf.Sin(ang * lobes + seed));
                spike *= spike;
                spike *= spike;
                if (lobes < 4f) spike *= spike;
                // snap strengthens the bumps up to 3.2 times during a lock.
                float bump = damp * spike * (0.2f + 0.12f * Mathf.Sin(t * 5f + Mathf.Floor((ang * lobes + seed) / Mathf.PI) * 1.3f)) * (1f + snap * 2.2f);
                float rad = r * (0.88f + 0.07f * Mathf.Sin(ang * 3f + t * 2.6f + seed) + 0.05f * Mathf.Sin(ang * 7f - t * 3.4f + seed * 2f) + bump);
                Vector3 o = ax * Mathf.Cos(ang) + ay * Mathf.Sin(ang);
                im.Black(c + o * Mathf.Max(0f, rad - rim * 0.8f), coreA);
                im.Indigo(c + o * rad, Mathf.Min(1f, RimAlpha * (1f + snap)));
                im.Indigo(c + o * (rad + rim), 0f);
            }
            for (int i = 0; i < BlobSeg; i++)
            {
                // Each segment's vertices sit at first + 3i; the modulo closes the ring back to
                // segment 0.
                int q = first + i * 3;
                int s = first + (i + 1) % BlobSeg * 3;
                im.Tri(true, centre, q, s);
                im.Tri(false, q, q + 1, s);
                im.Tri(false, s, q + 1, s + 1);
                im.Tri(false, q + 1, q + 2, s + 1);
                im.Tri(false, s + 1, q + 2, s + 2);
            }
        }

        void Ring(Vector3 c, Vector3 n, float r, float hw, float a)
        {
            Vector3 ax = Vector3.Cross(n, Vector3.forward);
            if (ax.sqrMagnitude < 0.01f) ax = Vector3.Cross(n, Vector3.right);
            ax.Normalize();
            Vector3 ay = Vector3.Cross(n, ax);
            int prev = -1;
            // 21 sections, the last repeating the first angle so the ring closes.
            for (int i = 0; i <= 20; i++)
            {
                float ang = i * Mathf.PI * 2f / 20f;
                Vector3 o = ax * Mathf.Cos(ang) + ay * Mathf.Sin(ang);
                int sec = im.LineSection(c + o * r, o, hw, a);
                if (prev >= 0) im.LineLink(prev, sec);
                prev = sec;
            }
        }

        void DrawView(View w, float t)
        {
            // Draws one caught body: its link, dash strip, blob, lock spikes, climbing strands and
            // a strand up to it when it is off the ground.
            float age = t - w.born, edgeAge = t - w.edgeBorn;
            float snap = Mathf.Clamp01(1f - age / SnapSeconds);
            float gone = w.gone >= 0f ? Mathf.Clamp01((t - w.gone) / 0.22f) : 0f;
            // Size swells during the snap and shrinks to 0 as the view leaves. Example: age 0.04
            // gives snap about 0.82 and size about 1.37.
            float size = (1f + 0.55f * snap * snap) * (1f - gone * gone) * Mathf.Clamp01(age / 0.04f + 0.5f);
            Vector3 centre = w.c + w.n * Lift;
            float since = t - w.pulse;
            float wave = since < PulseSeconds ? Mathf.Sin(Mathf.Clamp01(since / PulseSeconds) * Mathf.PI) : 0f;
            // The link to this body's parent
            if (w.edge && w.line.Count > 1 && gone < 1f && (!live || ForkOn(w.b) == null))
            {
                int n = w.line.Count, prev = -1;
                // The link grows from its anchor over 0.1 s, measured from the later of lock and
                // link time.
                float grown = Mathf.Clamp01(Mathf.Min(age, edgeAge) / 0.1f);
                for (int i = 0; i < n; i++)
                {
                    float u = w.lineU[i];
                    float dist = (1f - u) * (w.c - w.line[0]).magnitude;
                    if (u > grown) break;
                    Vector3 q = w.line[i];
                    Vector3 fwd = w.line[Mathf.Min(i + 1, n - 1)] - w.line[Mathf.Max(i - 1, 0)];
                    Vector3 nrm = i < w.lineN.Count ? w.lineN[i] : Vector3.up;
                    // On flat ground the forward direction is kept horizontal so the sides stay
                    // level.
                    if (nrm.y > 0.98f) fwd.y = 0f;
                    fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
                    Vector3 side = Vector3.Cross(nrm, fwd);
                    side = side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.right;
                    // Ends are 1.5 WebHalf wide and the middle 0.8 WebHalf.
                    float r = WebHalf * (1.5f - 0.7f * Mathf.Sin(u * Mathf.PI)) * (1f - gone);
                    if (w.hasMorph)
                        r = Mathf.Lerp(w.morphW * (1f - gone) * (w.morphTip >= 0f ? Taper(w.morphTip + (1f - u) * w.morphLen, w.morphTotal) : 1f), r, Mathf.Clamp01((t - w.morphAt) / MorphSeconds));
                    if (since < PulseSeconds)
                    {
                        float x = u - since / PulseSeconds;
                        r += 0.1f * Mathf.Exp(-x * x * 50f);
                    }
                    float mod = 1f + Wobble * Mathf.Sin(dist * 2.7f + t * 5.5f + w.seed);
                    int sec = im.Section(q + nrm * Lift + side * (Slither * 0.8f * Mathf.Sin(dist * 1.6f + t * 3.5f + w.seed) * Mathf.Sin(u * Mathf.PI)), side, r * mod, r * (2f - mod), Rim, RimAlpha * (1f + wave * 0.25f), 1f);
                    if (prev >= 0) im.Link(prev, sec);
                    prev = sec;
                }
            }
            // Ground strip along the body's dash
            if (w.len > 0.2f && gone < 1f)
            {
                Vector3 side = Vector3.Cross(Vector3.up, w.dir);
                int prev = -1;
                for (int i = 0; i < StripN; i++)
                {
                    float u = i / (float)(StripN - 1);
                    float r = w.half * (1f - 0.55f * u) * size * (i == StripN - 1 ? 0.12f : 1f);
                    float mod = 1f + 0.1f * Mathf.Sin(i * 2.1f - t * 4f + w.seed);
                    int sec = im.Section(w.strip[i] + Vector3.up * Lift, side, r * mod, r * (2f - mod), Rim, RimAlpha * (1f + wave * 0.25f), 1f);
                    if (prev >= 0) im.Link(prev, sec);
                    prev = sec;
                }
            }
            // A dashing body's blob is limited to 1.1 of the strip's half width.
            Blob(centre, w.n, (w.len > 0.2f ? Mathf.Min(w.r, w.half * 1.1f) : w.r) * size, t, w.seed, 1f, 1f + snap * 1.5f + wave * 0.6f, snap);
            // Lock-on spikes
            if (snap > 0f)
            {
                Vector3 ax = Vector3.Cross(w.n, Vector3.forward);
                if (ax.sqrMagnitude < 0.01f) ax = Vector3.Cross(w.n, Vector3.right);
                ax.Normalize();
                Vector3 ay = Vector3.Cross(w.n, ax);
                // Spikes peak at 2.6 radii halfway through the snap.
                float reach = w.r * (1.1f + 1.5f * Mathf.Sin(Mathf.Clamp01(age / SnapSeconds) * Mathf.PI));
                for (int i = 0; i < 9; i++)
                {
                    float ang = i * Mathf.PI * 2f / 9f + w.seed;
                    float len = reach * (0.7f + 0.3f * Mathf.Sin(i * 5.1f + w.seed));
                    Vector3 o = ax * Mathf.Cos(ang) + ay * Mathf.Sin(ang);
                    Vector3 wd = Vector3.Cross(w.n, o) * (0.09f * w.r + 0.03f);
                    int p0 = im.Black(centre + o * w.r * 0.6f - wd, 1f);
                    int p1 = im.Black(centre + o * w.r * 0.6f + wd, 1f);
                    int tip = im.Black(centre + o * len, 1f);
                    im.Tri(true, p0, p1, tip);
                }
            }
            Camera cam = Fx.Cam();
            // Tendrils climbing the body
            if (!w.air && w.b && cam && gone < 1f && ClimbHeight > 0f)
            {
                Vector3 ax = Vector3.Cross(w.n, Vector3.forward);
                if (ax.sqrMagnitude < 0.01f) ax = Vector3.Cross(w.n, Vector3.right);
                ax.Normalize();
                Vector3 ay = Vector3.Cross(w.n, ax);
                Vector3 view = cam.transform.forward;
                // Strands climb 85% of the way to the core, between 0.5 m and ClimbHeight scaled
                // for big blobs, growing in over 0.14 s.
                float height = Mathf.Clamp((w.b.corePosition.y - centre.y) * 0.85f, 0.5f, ClimbHeight * Mathf.Max(1f, w.r * 0.6f)) * Mathf.Clamp01(age / 0.14f) * (1f + 0.45f * snap) * (1f - gone);
                // Four strands with more than 15 views, six otherwise, spaced 60 degrees apart.
                for (int i = 0; i < (viewList.Count > 15 ? 4 : 6); i++)
                {
                    float ang = i * Mathf.PI / 3f + w.seed;
                    float h = height * (0.6f + 0.4f * Mathf.Abs(Mathf.Sin(i * 3.7f + w.seed))) * (0.88f + 0.12f * Mathf.Sin(t * 4.3f + i * 2.1f));
                    Vector3 o = ax * Mathf.Cos(ang) + ay * Mathf.Sin(ang);
                    Vector3 root = centre + o * w.r * 0.62f;
                    Vector3 side = Vector3.Cross(Vector3.up, view);
                    side = side.sqrMagnitude > 1e-4f ? side.normalized : ax;
                    int prev = -1;
                    for (int j = 0; j <= 4; j++)
                    {
                        float u = j / 4f;
                        Vector3 p = root + Vector3.up * (h * u) - o * (w.r * 0.34f * u * u) + side * (0.05f * Mathf.Sin(u * 5f + t * 5.5f + i));
                        float r = Mathf.Lerp(0.12f, 0.015f, u) * Mathf.Max(1f, w.r * 0.7f);
                        int sec = im.Section(p, side, r, r, Rim * 0.6f, RimAlpha * 0.7f, 1f);
                        if (prev >= 0) im.Link(prev, sec);
                        prev = sec;
                    }
                }
            }
            // A strand up to a body that is off the ground
            float above = w.b ? w.b.footPosition.y + ShadowEnvironment.DrawnOffset(w.b).y - centre.y : 0f;
            if (w.b && gone < 1f && (w.air || above > 0.25f))
            {
                Vector3 toCore = w.b.corePosition + ShadowEnvironment.DrawnOffset(w.b) - centre;
                float dist = toCore.magnitude;
                if (cam && dist > 0.5f)
                {
                    Vector3 side = Vector3.Cross(toCore / dist, cam.transform.forward);
                    side = side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.right;
                    int prev = -1;
                    for (int i = 0; i <= 6; i++)
                    {
                        float u = i / 6f;
                        // When grounded, the strand fades in between 0.25 and 0.55 m above the
                        // blob.
                        float r = Mathf.Lerp(0.07f, 0.03f, u) * (1f - gone) * Mathf.Clamp01(w.air ? 1f : (above - 0.25f) / 0.3f);
                        int sec = im.Section(centre + toCore * u + side * (0.06f * Mathf.Sin(u * 9f - t * 6f + w.seed) * Mathf.Sin(u * Mathf.PI)), side, r, r, Rim * 0.6f, RimAlpha * 0.8f, 1f);
                        if (prev >= 0) im.Link(prev, sec);
                        prev = sec;
                    }
                }
            }
        }

        // ---------- views of caught bodies ----------

        internal sealed class View
        {
            /// <summary>
            /// The caught body; a destroyed body makes UpdateViews remove the view.
            /// </summary>
            public CharacterBody b;
            /// <summary>
            /// c is the blob centre at the body's shadow foot, n the smoothed surface normal.
            /// </summary>
            public Vector3 c, n = Vector3.up;
            public float r = 1f, born, edgeBorn, seed;
            /// <summary>
            /// gone is -1 while present, else the time removal began.
            /// </summary>
            public float gone = -1f, pulse = -9f;
            /// <summary>
            /// set becomes true after the first Ground, which makes later Ground calls ease instead
            /// of snap.
            /// </summary>
            public bool air, edge, linked, @set;
            public float len, half;   // ground strip
            public Vector3 dir;
            public readonly Vector3[] strip = new Vector3[StripN];
            public int kind;          // 0 root, 1 trail, 2 another body
            public View parent;
            /// <summary>
            /// Captured shape resampled by Store; morphA and morphB are its ends, used to shift it
            /// onto the current anchor and centre.
            /// </summary>
            public readonly Vector3[] morph = new Vector3[MorphN];
            public Vector3 morphA, morphB;
            public float morphW, morphLen, morphTotal;
            public float morphAt = -9f, morphTip = -1f;
            public bool hasMorph, captured;
            /// <summary>
            /// Trunk arc the capture was taken at, -1 when none.
            /// </summary>
            public float capArc = -1f;
            public Fork capFork;
            /// <summary>
            /// null when the link should just drape; otherwise trunk points and normals it can
            /// follow.
            /// </summary>
            public List<Vector3> route, routeN;
            /// <summary>
            /// The drawn link from anchor to body, with lineU as each point's length fraction;
            /// lineN can be shorter, and DrawView uses up for missing normals.
            /// </summary>
            public readonly List<Vector3> line = new List<Vector3>();
            public readonly List<float> lineU = new List<float>();
            public readonly List<Vector3> lineN = new List<Vector3>();
        }

        readonly Dictionary<CharacterBody, View> views = new Dictionary<CharacterBody, View>();
        /// <summary>
        /// Same views as the dictionary in a stable order; removal happens through this list.
        /// </summary>
        readonly List<View> viewList = new List<View>();
        /// <summary>
        /// Link sampling step chosen by Draw from the view count.
        /// </summary>
        float lodStep = WebStep;
        static readonly List<CharacterBody> stale = new List<CharacterBody>();
        static readonly List<View> todo = new List<View>(), done = new List<View>();
        /// <summary>
        /// Ribbon scratch: point, side, cumulative drawn distance and trail-arc phase, kept as
        /// parallel lists.
        /// </summary>
        static readonly List<Vector3> rc = new List<Vector3>(), rs = new List<Vector3>();
        static readonly List<float> rd = new List<float>(), rp = new List<float>();

        /// <summary>
        /// p is the point, side its lateral direction, off the lift along the surface normal, n the
        /// recorded normal (zero when none), d the arc length from the first point.
        /// </summary>
        public struct Pt
        {
            public Vector3 p, side, off, n;
            public float d;
        }

        // A committed chain of points plus its moving head.
        public sealed class InkPath
        {
            /// <summary>
            /// Committed points; head is a separate, uncommitted point whose d continues the arc,
            /// so Total is head.d.
            /// </summary>
            public readonly List<Pt> pts = new List<Pt>();
            public Pt head;
            public Vector3 lastDir = Vector3.forward;

            public Pt Make(Vector3 p, Vector3 prev, float prevD, Vector3 sn)
            {
                // Builds the next point from the previous one and an optional surface normal sn.
                Vector3 step = p - prev;
                Vector3 flat = new Vector3(step.x, 0f, step.z);
                float fl = flat.magnitude;
                // Steep means more than 0.3 m of rise and over 2.5 times the horizontal move.
                // Example: (0.1, 0.5, 0) is steep; lastDir is only updated on non-steep moves over
                // 2 cm.
                bool steep = Mathf.Abs(step.y) > 0.3f && Mathf.Abs(step.y) > 2.5f * fl;
                if (fl > 0.02f && !steep) lastDir = flat / fl;
                if (sn != Vector3.zero && step.sqrMagnitude > 1e-6f)
                {
                    Vector3 side = Vector3.Cross(sn, step.normalized);
                    // A side parallel to the step falls back to the previous point's side.
                    side = side.sqrMagnitude > 0.02f ? side.normalized : pts.Count > 0 ? pts[pts.Count - 1].side : Vector3.right;
                    return new Pt { p = p, side = side, off = sn * Lift, n = sn, d = prevD + step.magnitude };
                }
                Vector3 up = Vector3.up;
                // Without a normal, steep steps lean the surface up back against the climb, and
                // flat ones take the ground normal found within 0.6 m below.
                if (steep) up = ((step.y > 0f ? -lastDir : lastDir) + Vector3.up * 0.5f).normalized;
                else if (Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out RaycastHit h, 0.9f, W, QueryTriggerInteraction.Ignore))
                    up = h.normal;
                Vector3 s = Vector3.Cross(Vector3.up, lastDir);
                // The side stays perpendicular to lastDir but is flattened onto the surface.
                s -= up * Vector3.Dot(s, up);
                s = s.sqrMagnitude > 1e-4f ? s.normalized : Vector3.Cross(Vector3.up, lastDir);
                return new Pt { p = p, side = s, off = up * Lift, n = sn, d = prevD + step.magnitude };
            }

            public void Commit(Vector3 p, Vector3 n)
            {
                if (pts.Count == 0)
                {
                    // The first point has arc 0 and a side across lastDir.
                    pts.Add(new Pt { p = p, side = Vector3.Cross(Vector3.up, lastDir), off = Vector3.up * Lift, n = n, d = 0f });
                    return;
                }
                Pt last = pts[pts.Count - 1];
                pts.Add(Make(p, last.p, last.d, n));
            }

            public void SetHead(Vector3 p, Vector3 n)
            {
                // Needs at least one committed point. Once the head is Step or more from the last
                // point it is committed and the head rests on it.
                Pt last = pts[pts.Count - 1];
                if ((p - last.p).sqrMagnitude >= Step * Step)
                {
                    Commit(p, n);
                    head = pts[pts.Count - 1];
                    return;
                }
                head = Make(p, last.p, last.d, n);
            }

            public Vector3 At(float s)
            {
                // Position at arc s, clamped to the head.
                for (int i = 1; i <= pts.Count; i++)
                {
                    Pt b = i < pts.Count ? pts[i] : head, a = pts[i - 1];
                    if (b.d >= s || i == pts.Count)
                    {
                        float seg = b.d - a.d;
                        float u = seg > 1e-4f ? Mathf.Clamp01((s - a.d) / seg) : 1f;
                        return Vector3.Lerp(a.p, b.p, u);
                    }
                }
                return pts[0].p;
            }

            /// Distance from p to the nearest point within the last metres of the chain.
            public float Near(Vector3 p, float lastMetres)
            {
                // Scans back from the newest point and stops at the first one more than lastMetres
                // behind the head; returns 1e9 when no point qualifies.
                float best = 1e9f;
                for (int i = pts.Count - 1; i >= 0; i--)
                {
                    if (head.d - pts[i].d > lastMetres) break;
                    float d = (pts[i].p - p).magnitude;
                    if (d < best) best = d;
                }
                return best;
            }

            public Vector3 Tangent()
            {
                // Direction from the newest point more than 0.2 m behind the head, or lastDir when
                // none is that far.
                Vector3 h = head.p;
                for (int i = pts.Count - 1; i >= 0; i--)
                {
                    Vector3 d = h - pts[i].p;
                    if (d.sqrMagnitude > 0.04f) return d.normalized;
                }
                return lastDir;
            }

            /// Shorten the chain to the given arc length.
            public void Cut(float arc)
            {
                // Keeps points with arc up to arc and puts the head on the segment that crosses
                // it; within 2% of that segment the head snaps onto the last kept point. Example:
                // points at 3 and 3.45, arc 3.2 gives u about 0.44 and head arc 3.2.
                if (pts.Count < 2 && head.d <= arc) return;
                int i = pts.Count - 1;
                while (i > 0 && pts[i].d > arc) i--;
                // The head keeps the next point's side and normal; only position, offset and arc
                // are interpolated.
                Pt next = i + 1 < pts.Count ? pts[i + 1] : head;
                if (i + 1 < pts.Count) pts.RemoveRange(i + 1, pts.Count - i - 1);
                Pt a = pts[i];
                float seg = next.d - a.d;
                float u = seg > 1e-4f ? Mathf.Clamp01((arc - a.d) / seg) : 0f;
                if (u < 0.02f)
                {
                    head = a;
                    return;
                }
                next.p = Vector3.Lerp(a.p, next.p, u);
                next.off = Vector3.Lerp(a.off, next.off, u);
                next.d = a.d + seg * u;
                head = next;
            }

            /// Adopt everything the walker recorded: corners are committed, the rest moves the head.
            public void Take(SurfaceWalker w)
            {
                // Corners become committed points unless within 4 cm of the last one, and the head
                // then rests on the last point; every other track entry moves the head through
                // SetHead.
                foreach (SurfaceWalker.Out o in w.track)
                {
                    if (o.corner)
                    {
                        Pt last = pts[pts.Count - 1];
                        if ((o.p - last.p).sqrMagnitude > 0.0016f) Commit(o.p, o.n);
                        head = pts[pts.Count - 1];
                    }
                    else SetHead(o.p, o.n);
                }
            }
        }
    }
}
