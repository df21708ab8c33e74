using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShikamaruMod
{
    /// <summary>The floor grid that shows where shade lies. It appears while you stand in
    /// shadow (passive) or look at the world through Tactical Camera. Nearby lit regions get
    /// a thin outline over their own floor. With Tactical Camera on, the ground around you
    /// is also sampled on a grid, and the border between shade and light is traced as short
    /// white segments. The mesh is built around you and rebuilt from a cache. A rebuild
    /// happens when you cross a grid line or the cache changes, at most five times a
    /// second.</summary>
    public sealed class NodeBoard : MonoBehaviour
    {
        /// <summary>
        /// Extent / Cell sets the grid radius in cells: 30 / 1.5 = 20. The spiral is built from
        /// these on first use only, so later changes leave its size as it was.
        /// </summary>
        public static float Cell = 1.5f, Extent = 30f,
            LineHalf = 0.075f, Alpha = 0.55f, OutlineAlpha = 0.8f,
            PassiveAlpha = 0.5f, PassiveRange = 24f,
            HeldRange = 55f, Lift = 0.08f;
        /// <summary>
        /// Each new sample costs 3, so 160 buys 54 corner raycasts per frame. Crossings get
        /// whatever the corners leave.
        /// </summary>
        public static int Budget = 160;
        public static bool Enabled = true;

        private static NodeBoard inst;
        private readonly InkMesh im = new InkMesh();         // translucent fill + outline
        private readonly InkMesh lines = new InkMesh();
        private Mesh mesh;
        private MeshRenderer mr;
        private Material mat;
        private readonly Dictionary<long, Corner> corners = new Dictionary<long, Corner>();
        private readonly Dictionary<long, Vector3> crossing = new Dictionary<long, Vector3>();
        private Vector3 camPos;
        /// <summary>
        /// Half-width grows with camera distance: 14 m gives LineHalf, 28 m twice that. The factor
        /// stays within 0.8 to 2.6.
        /// </summary>
        private float Wd(Vector3 p) => LineHalf
            * Mathf.Clamp((p - camPos).magnitude / 14f, 0.8f, 2.6f);
        /// <summary>The cached corners and the traced segments (debug).</summary>
        public static int CornerCount => inst ? inst.corners.Count : 0;
        /// <summary>
        /// segs holds endpoint pairs.
        /// </summary>
        public static int SegmentCount => inst ? inst.segs.Count / 2 : 0;
        private int scan;
        private Vector2Int scanAt;
        private int level;
        /// <summary>
        /// Grid offsets inside the disc of radius Extent / Cell, nearest first. All instances share
        /// it and it is filled once.
        /// </summary>
        private static readonly List<Vector2Int> spiral = new List<Vector2Int>();
        private readonly List<Vector3> segs = new List<Vector3>();
        private bool dirty;
        private float nextOutline;
        // corner s: 1 covered, 0 light, -1 no ground under it
        private struct Corner { public float y; public sbyte s; }

        public static void Install()
        {
            if (inst) return;
            var go = new GameObject("ShikamaruNodeBoard");
            // It outlives scene loads, which is why the scene-change handler empties the caches.
            Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<NodeBoard>();
            inst.mesh = new Mesh();
            // Rebuilt on every drawn frame.
            inst.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = inst.mesh;
            inst.mr = go.AddComponent<MeshRenderer>();
            inst.mr.shadowCastingMode = ShadowCastingMode.Off;
            inst.mr.receiveShadows = false;
            LateDraw.Add(inst, inst.Draw);
            // Grid keys from an old scene mean nothing in the new one. Corners, crossings and
            // traced segments are dropped and the spiral walk restarts.
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (a, b) =>
            {
                if (!inst) return;
                inst.corners.Clear(); inst.crossing.Clear(); inst.segs.Clear(); inst.scan = 0;
            };
        }

        /// <summary>
        /// Packs a cell, its storey and an edge tag into one key: x + 100000 from bit 36, z +
        /// 100000 in bits 12 to 35, the storey's low 8 bits in bits 4 to 11, the tag in bits 0 to
        /// 3. e is 0 for a corner, 1 for its +x edge and 2 for its +z edge. Storeys 256 apart share
        /// keys, and storey -1 packs like 255.
        /// </summary>
        private static long Key(int x, int z, int l, int e = 0)
            => ((long)(x + 100000) << 36) | ((long)(z + 100000) << 12) | ((long)(l & 255) << 4) | e;

        private void Draw()
        {
            var lu = LocalUserManager.GetFirstLocalUser();
            var body = lu?.cachedBody;
            // Only the local user's own body of this character drives the board, and only while it
            // is alive.
            bool alive = Enabled && body && Plugin.Body != null && body.bodyIndex == BodyCatalog.FindBodyIndex(Plugin.Body)
                && body.healthComponent && body.healthComponent.alive;
            bool camOn = alive && TacticalCamera.IsOn(body);
            bool vision = alive && !camOn && body.HasBuff(ShikaBuffs.Shade);
            var origin = camOn || vision ? body : null;
            // mirror states: render around the first possessed actor while low lights exist
            bool shared = !origin && ShadowEnvironment.LowLights.Count > 0 && Possession.All.Count > 0;
            if (shared) origin = Possession.All[0].body;
            // Clears once when the board goes off. Later frames return without doing any work.
            if (!origin) { if (mr.enabled) { mesh.Clear(); mr.enabled = false; } return; }
            long perfM = ShadowPerf.Begin();
            // The material is a copy made on the first drawn frame, so its render queue leaves
            // InkMesh.Mat untouched.
            if (!mat)
            {
                mat = new Material(InkMesh.Mat);
                mat.renderQueue = 2987;
                mr.sharedMaterial = mat;
            }
            float time = Time.time;
            // The pulse factor runs from 0.56 to 1.0 about every 2 s. Peak alpha is 0.55 with the
            // camera and 0.275 in passive shade.
            float a = (camOn ? Alpha : PassiveAlpha * Alpha) * (0.78f + 0.22f * Mathf.Sin(time * 3.2f));
            im.Clear();
            var cam = Fx.Cam();
            // Without a camera, line widths are measured from 10 m above the origin.
            camPos = cam ? cam.transform.position : origin.corePosition + Vector3.up * 10f;
            // every lit pool's outline over its own floor
            foreach (var n in ShadowEnvironment.NodesNear(origin, origin.corePosition,
                         camOn ? HeldRange : shared ? 45f : PassiveRange))
            {
                // Shared mode outlines flash regions only.
                if (shared && !n.flash) continue;
                if (n.body && n.body.HasBuff(ShikaBuffs.Possessed)) continue;
                var c = n.center;
                Outline(n, n.normal, a);
                // the stick from the pool up to its airborne body
                if (n.airborne && cam && n.body)
                {
                    var d = n.body.corePosition - c;
                    float dist = d.magnitude;
                    // Under 1 m the stick is skipped, which also keeps d / dist away from zero.
                    if (dist > 1f)
                    {
                        var pd = Vector3.Cross(d / dist, cam.transform.forward).normalized; // always visible
                        // The stick fades from 0.7 of the alpha at the pool to 0.25 at the body.
                        int t0 = im.LineSection(c, pd, 0.035f, a * 0.7f), t1 = im.LineSection(c + d, pd, 0.035f, a * 0.25f);
                        im.LineLink(t0, t1);
                    }
                }
            }
            if (camOn)
            {
                foreach (var z in ShadowEnvironment.Zones)
                    if (z.active && z.owner)
                        Draped(z.center, z.radius, a * 0.6f, 40);
                Scan(body);                          // fills segs from the corner cache, then samples more corners
                // i + 1 guards against a trailing lone point.
                for (int i = 0; i + 1 < segs.Count; i += 2)
                {
                    var p = segs[i]; var q = segs[i + 1];
                    // Flattened so the ribbon's width stays horizontal.
                    var along = q - p; along.y = 0f;
                    var rt = Vector3.Cross(Vector3.up, along.normalized);
                    int i0 = im.LineSection(p, rt, Wd(p) * 0.8f, a * OutlineAlpha),
                        i1 = im.LineSection(q, rt, Wd(q) * 0.8f, a * OutlineAlpha);
                    im.LineLink(i0, i1);
                }
            }
            im.Apply(mesh);
            // An empty mesh switches the renderer off.
            mr.enabled = im.v.Count > 0;
            ShadowPerf.End(perfM, 1);
        }

        /// <summary>Where a ring point lands: the region's own plane extended, so a flat
        /// region's rim is level and a tilted one's rim runs along the slope.</summary>
        private static float Y(ShadowNode n, Vector3 q)
            => n.center.y - (n.normal.x * (q.x - n.center.x) + n.normal.z * (q.z - n.center.z))
                / Mathf.Max(0.35f, n.normal.y);

        /// <summary>A region's edge ring. A short region gets a plain circle. A long one gets
        /// a ring stretched along its direction. The far end of that ring drops to the floor
        /// under it, and the rest follows the region's own plane.</summary>
        private void Outline(ShadowNode n, Vector3 nrm, float a)
        {
            // A length up to 0.05 counts as round and gets a 28-segment circle lifted along the
            // normal.
            if (n.length <= 0.05f) { Circle(n.center + nrm * Lift, nrm, n.radius, a, 28); return; }
            var dir = n.dir;
            var rt = Vector3.Cross(Vector3.up, dir);
            var ce = n.center + dir * n.length;
            float yb = Y(n, ce);
            // The probe starts 3 m above the plane at the far end and reaches 4 m below it.
            if (Physics.Raycast(new Vector3(ce.x, yb + 3f, ce.z), Vector3.down, out var h, 7f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                yb = h.point.y;                                  // the drop's actual floor
            float dy = yb - Y(n, ce);
            int prev = -1;
            const int seg = 32;
            // seg + 1 points bring the ring back onto its first point.
            for (int k = 0; k <= seg; k++)
            {
                float th = k / (float)seg * Mathf.PI * 2f;
                // The sin >= 0 half is drawn around the far end and the rest around the centre.
                // The two links between the halves form the straight sides.
                bool down = Mathf.Sin(th) >= 0f;                 // rt is perpendicular to dir
                // Flash regions draw their near half at half radius.
                float rad = n.flash && !down ? n.radius * 0.5f : n.radius;
                var off = rt * Mathf.Cos(th) * rad + dir * Mathf.Sin(th) * rad;
                var p = n.center + (down ? dir * n.length : Vector3.zero) + off;
                // The drop to the real floor grows along dir, from 0 at the centre to dy at the
                // far end, clamped outside that span.
                p.y = Y(n, p) + dy * Mathf.Clamp01(Vector3.Dot(p - n.center, dir) / n.length) + Lift;
                int pi = im.LineSection(p, off.normalized, Wd(p), a);
                if (prev >= 0) im.LineLink(prev, pi);
                prev = pi;
            }
        }

        private void Circle(Vector3 c, Vector3 n, float r, float a, int seg)
        {
            var u = Vector3.Cross(n, Vector3.forward);
            // A normal within about 6° of forward gives a near-zero cross product, so right is
            // used instead.
            if (u.sqrMagnitude < 0.01f) u = Vector3.Cross(n, Vector3.right);
            u.Normalize();
            var v = Vector3.Cross(n, u);
            int prev = -1;
            for (int k = 0; k <= seg; k++)
            {
                float ang = k * Mathf.PI * 2f / seg;
                var dir = u * Mathf.Cos(ang) + v * Mathf.Sin(ang);
                // The whole ring uses one width, taken at its centre.
                int p = im.LineSection(c + dir * r, dir, Wd(c), a);
                if (prev >= 0) im.LineLink(prev, p);
                prev = p;
            }
        }

        /// <summary>A disc draped over the terrain (slip shade, Tactical camera only).</summary>
        private void Draped(Vector3 c, float r, float a, int seg)
        {
            int prev = -1;
            for (int k = 0; k <= seg; k++)
            {
                float ang = k * Mathf.PI * 2f / seg;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var p = c + dir * r;
                // Snaps to floor from 4 m above to 8 m below. A miss keeps the point at the
                // centre's height.
                if (Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out var h, 12f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    p = h.point;
                int pi = im.LineSection(p + Vector3.up * Lift, dir, Wd(p), a);
                if (prev >= 0) im.LineLink(prev, pi);
                prev = pi;
            }
        }

        /// <summary>
        /// Casts from 5 m above refY down 26 m, so floor between refY + 5 and refY - 21 counts. A
        /// miss returns false with y = refY and no shade. Any non-zero Raw value is shade.
        /// </summary>
        private bool Sample(Vector3 p, float refY, out float y, out bool shade)
        {
            y = refY; shade = false;
            // from the actor's OWN level: two-storey rooms keep an independent grid per storey
            if (!Physics.Raycast(new Vector3(p.x, refY + 5f, p.z), Vector3.down, out var h, 26f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            y = h.point.y;
            shade = ShadowEnvironment.Raw(h.point) != 0;
            return true;
        }

        /// <summary>The grid, read nearest-first. Each call samples a budget of unknown
        /// corners around your feet and caches them per storey. The outline is then rebuilt
        /// from the cache at most five times a second while something changed.</summary>
        private void Scan(CharacterBody who)
        {
            // Built on the first scan only. With the defaults r = 20, and the disc holds about
            // 1,260 offsets.
            if (spiral.Count == 0)
            {
                int r = Mathf.CeilToInt(Extent / Cell);
                for (int x = -r; x <= r; x++)
                    for (int z = -r; z <= r; z++)
                        if (x * x + z * z <= r * r) spiral.Add(new Vector2Int(x, z));
                // Nearest first, so the ground at the feet fills in before the rim.
                spiral.Sort((p, q) => p.sqrMagnitude.CompareTo(q.sqrMagnitude));
            }
            var p0 = who.footPosition;
            // Grid cell of the feet, by rounding: x = 2.2 gives cell 1 at Cell 1.5.
            var at = new Vector2Int(Mathf.RoundToInt(p0.x / Cell), Mathf.RoundToInt(p0.z / Cell));
            // Bands are 6 m tall: y 5.9 is storey 0 and y 6.1 is storey 1.
            int lv = Mathf.FloorToInt(p0.y / 6f);                // storeys: a ceiling above starts a new search
            if (at != scanAt || lv != level)
            {
                scanAt = at;
                level = lv;
                // A new cell restarts the walk. Cached corners are skipped, so only the uncovered
                // rim gets sampled.
                scan = 0;
                dirty = true;
                // The cap is checked only on a cell or storey change, and crossings are cleared
                // along with the corners.
                if (corners.Count > 12000) { corners.Clear(); crossing.Clear(); }
            }
            int budget = Budget;
            float refY = p0.y;
            while (scan < spiral.Count && budget > 0)
            {
                var c = spiral[scan++];
                long k = Key(at.x + c.x, at.y + c.y, lv);
                // A cache hit costs no budget, so one frame may walk the whole spiral on lookups
                // alone.
                if (corners.ContainsKey(k)) continue;
                var pos = new Vector3((at.x + c.x) * Cell, 0f, (at.y + c.y) * Cell);
                bool hit = Sample(pos, refY, out float y, out bool sh);
                corners[k] = new Corner { y = y, s = (sbyte)(!hit ? -1 : sh ? 1 : 0) };
                budget -= 3;
                dirty = true;
            }
            // Runs at most every 0.2 s. An incomplete build leaves dirty set, so it retries in the
            // next window.
            if (dirty && Time.time >= nextOutline)   // throttled
            {
                nextOutline = Time.time + 0.2f;
                // Crossings get only the budget left after corner sampling.
                dirty = !Build(at, lv, refY, ref budget);
            }
        }

        /// <summary>Outline from the cache. In each cell with both shade and light corners,
        /// the refined crossings on its changing edges are joined pairwise into segments.
        /// The call returns false while some crossing still waits for budget.</summary>
        private bool Build(Vector2Int at, int lv, float refY, ref int budget)
        {
            segs.Clear();
            int r = Mathf.CeilToInt(Extent / Cell);
            bool complete = true;
            var pts = new Vector3[4];
            var odd = new bool[4];
            // Covers cells whose low corner lies in the square. Cells touching corners outside the
            // sampled disc are skipped below.
            for (int x = -r; x < r; x++)
                for (int z = -r; z < r; z++)
                {
                    int x0 = at.x + x, z0 = at.y + z;
                    // Any missing or groundless corner drops the cell.
                    if (!corners.TryGetValue(Key(x0, z0, lv), out var c0) || !corners.TryGetValue(Key(x0 + 1, z0, lv), out var c1)
                        || !corners.TryGetValue(Key(x0 + 1, z0 + 1, lv), out var c2) || !corners.TryGetValue(Key(x0, z0 + 1, lv), out var c3)
                        || c0.s < 0 || c1.s < 0 || c2.s < 0 || c3.s < 0) continue;
                    // Bit i is set when corner i is shaded. Codes 0 and 15 are uniform cells.
                    int code = c0.s | (c1.s << 1) | (c2.s << 2) | (c3.s << 3);
                    if (code == 0 || code == 15) continue;
                    // a steep cell is a drop wall: no outline
                    if (Mathf.Max(Mathf.Max(c0.y, c1.y), Mathf.Max(c2.y, c3.y))
                        - Mathf.Min(Mathf.Min(c0.y, c1.y), Mathf.Min(c2.y, c3.y)) > 3.5f) continue;
                    var p00 = new Vector3(x0 * Cell, c0.y, z0 * Cell);
                    var p10 = new Vector3((x0 + 1) * Cell, c1.y, z0 * Cell);
                    var p11 = new Vector3((x0 + 1) * Cell, c2.y, (z0 + 1) * Cell);
                    var p01 = new Vector3(x0 * Cell, c3.y, (z0 + 1) * Cell);
                    // Edges in ring order are bottom, right, top and left. Top and left are walked
                    // from c3 and c0, so each edge's key names its low corner and neighbouring
                    // cells share one cached crossing.
                    odd[0] = c0.s != c1.s; odd[1] = c1.s != c2.s; odd[2] = c3.s != c2.s; odd[3] = c0.s != c3.s;
                    if (odd[0]) complete &= Cross(Key(x0, z0, lv, 1), p00, c0.s, p10, refY, ref budget, out pts[0]);
                    if (odd[1]) complete &= Cross(Key(x0 + 1, z0, lv, 2), p10, c1.s, p11, refY, ref budget, out pts[1]);
                    if (odd[2]) complete &= Cross(Key(x0, z0 + 1, lv, 1), p01, c3.s, p11, refY, ref budget, out pts[2]);
                    if (odd[3]) complete &= Cross(Key(x0, z0, lv, 2), p00, c0.s, p01, refY, ref budget, out pts[3]);
                    int firstIdx = -1;
                    // A ring of four corners changes state an even number of times, so 2 or 4
                    // edges are set. Codes 5 and 10 have four, joined bottom to right and top to
                    // left with no centre sample.
                    for (int i = 0; i < 4; i++)
                    {
                        if (!odd[i]) continue;
                        if (firstIdx < 0) { firstIdx = i; continue; }
                        segs.Add(pts[firstIdx] + Vector3.up * Lift);
                        segs.Add(pts[i] + Vector3.up * Lift);
                        firstIdx = -1;
                    }
                }
            return complete;
        }

        /// <summary>The shade/ground border refined 3 times between two corners, so the
        /// outline does not step along the cell edge. Without budget the midpoint stands in
        /// and the call returns false.</summary>
        private bool Cross(long key, Vector3 a, int sa, Vector3 b, float refY, ref int budget, out Vector3 p)
        {
            // A cached crossing costs nothing, even with no budget left.
            if (crossing.TryGetValue(key, out p)) return true;
            p = (a + b) * 0.5f;
            // The midpoint is not cached, so a later build refines it.
            if (budget <= 0) return false;
            var qa = a; var qb = b;
            bool wantShade = sa == 1;
            // Three halvings leave an eighth of the edge, 0.1875 m at Cell 1.5. qa stays on the
            // start corner's side.
            for (int i = 0; i < 3; i++)
            {
                var m = (qa + qb) * 0.5f;
                // A miss stops early, and the partly refined point is still cached.
                if (!Sample(m, refY, out float y, out bool s)) break;
                m.y = y;
                if (s == wantShade) qa = m; else qb = m;
                // Budget is checked only on entry, so one call may drive it down to -8.
                budget -= 3;
            }
            p = (qa + qb) * 0.5f;
            crossing[key] = p;       // refined forever — every later outline reuses it
            return true;
        }
    }
}
