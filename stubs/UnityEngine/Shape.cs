// Stand-in for Unity's physics engine internals (no public Unity type): the world-space shape of a
// collider and the plain geometry the queries, the rigidbody step and the triggers run on.
// Two kinds: "round" (segment a-b swept by radius r; a sphere when a == b) and oriented box.
namespace UnityEngine
{
    internal struct Shape
    {
        public bool box;
        public Vector3 a, b; public float r;        // round
        public Vector3 c, x, y, z, h;               // box: centre, unit axes, half extents

        public static Shape Round(Vector3 a, Vector3 b, float r) { return new Shape { a = a, b = b, r = r }; }

        public static Shape Box(Vector3 c, Quaternion q, Vector3 h)
        {
            return new Shape { box = true, c = c, x = q * Vector3.right, y = q * Vector3.up, z = q * Vector3.forward, h = h };
        }

        public Bounds Bounds
        {
            get
            {
                if (!box) { var bd = new Bounds(a, Vector3.one * (2f * r)); bd.Encapsulate(new Bounds(b, Vector3.one * (2f * r))); return bd; }
                var e = new Vector3(Ext(x.x, y.x, z.x), Ext(x.y, y.y, z.y), Ext(x.z, y.z, z.z));
                return new Bounds(c, e * 2f);
            }
        }

        float Ext(float i, float j, float k) { return Mathf.Abs(i) * h.x + Mathf.Abs(j) * h.y + Mathf.Abs(k) * h.z; }

        public static Vector3 OnSeg(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        Vector3 Local(Vector3 p) { Vector3 o = p - c; return new Vector3(Vector3.Dot(o, x), Vector3.Dot(o, y), Vector3.Dot(o, z)); }
        Vector3 World(Vector3 l) { return c + x * l.x + y * l.y + z * l.z; }

        /// <summary>Nearest point of the solid to p (p itself when inside).</summary>
        public Vector3 Closest(Vector3 p)
        {
            if (!box)
            {
                Vector3 q = OnSeg(a, b, p), d = p - q; float m = d.magnitude;
                return m <= r ? p : q + d * (r / m);
            }
            Vector3 l = Local(p);
            return World(new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }

        /// <summary>Signed distance from p to the surface (negative inside), n = outward normal there.</summary>
        public float Dist(Vector3 p, out Vector3 n)
        {
            if (!box)
            {
                Vector3 d = p - OnSeg(a, b, p); float m = d.magnitude;
                n = m > 1e-6f ? d / m : Vector3.up;
                return m - r;
            }
            Vector3 l = Local(p);
            float ex = Mathf.Abs(l.x) - h.x, ey = Mathf.Abs(l.y) - h.y, ez = Mathf.Abs(l.z) - h.z;
            if (ex <= 0f && ey <= 0f && ez <= 0f)
            {
                // inside: out through the nearest face
                if (ex >= ey && ex >= ez) { n = l.x >= 0f ? x : -x; return ex; }
                if (ey >= ez) { n = l.y >= 0f ? y : -y; return ey; }
                n = l.z >= 0f ? z : -z; return ez;
            }
            Vector3 dd = p - Closest(p); float mm = dd.magnitude;
            n = mm > 1e-6f ? dd / mm : Vector3.up;
            return mm;
        }

        public float Dist(Vector3 p) { return Dist(p, out _); }

        /// <summary>The point of segment p-q where this shape is nearest (signed distance convex along it).</summary>
        public float SegMin(Vector3 p, Vector3 q, out Vector3 at)
        {
            if ((q - p).sqrMagnitude < 1e-10f) { at = p; return Dist(p); }
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Dist(p + (q - p) * m1) <= Dist(p + (q - p) * m2)) hi = m2; else lo = m1;
            }
            at = p + (q - p) * ((lo + hi) * 0.5f);
            float d = Dist(at), d0 = Dist(p), d1 = Dist(q);
            if (d0 < d) { at = p; d = d0; }
            if (d1 < d) { at = q; d = d1; }
            return d;
        }

        /// <summary>Do the two solids overlap (touching counts)?</summary>
        public static bool Overlap(Shape s, Shape t)
        {
            if (s.box && t.box) return Sat(s, t, out _, out _);
            if (s.box) { var k = s; s = t; t = k; }
            return t.SegMin(s.a, s.b, out _) <= s.r;
        }

        /// <summary>How far and along which direction s must move to leave t (false when apart).</summary>
        public static bool Penetration(Shape s, Shape t, out Vector3 dir, out float dist)
        {
            dir = Vector3.zero; dist = 0f;
            if (s.box && t.box) return Sat(s, t, out dir, out dist) && dist > 0f;
            if (s.box)
            {
                if (!Penetration(t, s, out dir, out dist)) return false;
                dir = -dir; return true;
            }
            t.SegMin(s.a, s.b, out Vector3 at);
            float d = t.Dist(at, out Vector3 n);
            if (d >= s.r) return false;
            dir = n; dist = s.r - d;
            return true;
        }

        static bool Sat(Shape s, Shape t, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = float.MaxValue;
            Vector3[] sa = { s.x, s.y, s.z }, ta = { t.x, t.y, t.z };
            Vector3 d = t.c - s.c;
            for (int i = 0; i < 15; i++)
            {
                Vector3 L = i < 3 ? sa[i] : i < 6 ? ta[i - 3] : Vector3.Cross(sa[(i - 6) / 3], ta[(i - 6) % 3]);
                float lm = L.magnitude;
                if (lm < 1e-5f) continue;
                L /= lm;
                float rs = s.Proj(L), rt = t.Proj(L), dl = Vector3.Dot(d, L);
                float o = rs + rt - Mathf.Abs(dl);
                if (o < 0f) return false;
                if (o < depth) { depth = o; dir = dl > 0f ? -L : L; }
            }
            return true;
        }

        float Proj(Vector3 L) { return h.x * Mathf.Abs(Vector3.Dot(x, L)) + h.y * Mathf.Abs(Vector3.Dot(y, L)) + h.z * Mathf.Abs(Vector3.Dot(z, L)); }

        /// <summary>
        /// Ray (unit d) against the solid grown by e (e > 0 = sphere sweep). A ray starting inside
        /// finds nothing, as in Unity. t = distance, n = surface normal at the hit.
        /// </summary>
        public bool Ray(Vector3 o, Vector3 d, float e, float max, out float t, out Vector3 n)
        {
            t = float.MaxValue; n = Vector3.zero;
            if (Dist(o) < e) return false;
            if (!box)
            {
                if (!RayRound(o, d, a, b, r + e, out t)) return false;
                Vector3 p = o + d * t; n = (p - OnSeg(a, b, p)).normalized;
            }
            else
            {
                Vector3 lo = Local(o), ld = new Vector3(Vector3.Dot(d, x), Vector3.Dot(d, y), Vector3.Dot(d, z));
                if (e <= 0f) { if (!Slab(lo, ld, h, out t)) return false; }
                else
                {
                    // Minkowski sum of box and sphere: three face-grown boxes and twelve edge capsules
                    float tt;
                    if (Slab(lo, ld, h + new Vector3(e, 0f, 0f), out tt) && tt < t) t = tt;
                    if (Slab(lo, ld, h + new Vector3(0f, e, 0f), out tt) && tt < t) t = tt;
                    if (Slab(lo, ld, h + new Vector3(0f, 0f, e), out tt) && tt < t) t = tt;
                    for (int i = 0; i < 12; i++)
                    {
                        int ax = i / 4; float s1 = (i & 1) == 0 ? 1f : -1f, s2 = (i & 2) == 0 ? 1f : -1f;
                        Vector3 p0 = ax == 0 ? new Vector3(-h.x, s1 * h.y, s2 * h.z) : ax == 1 ? new Vector3(s1 * h.x, -h.y, s2 * h.z) : new Vector3(s1 * h.x, s2 * h.y, -h.z);
                        Vector3 p1 = ax == 0 ? new Vector3(h.x, p0.y, p0.z) : ax == 1 ? new Vector3(p0.x, h.y, p0.z) : new Vector3(p0.x, p0.y, h.z);
                        if (RayRound(lo, ld, p0, p1, e, out tt) && tt < t) t = tt;
                    }
                    if (t == float.MaxValue) return false;
                }
                Vector3 p = o + d * t;
                Dist(p, out n);
            }
            return t <= max;
        }

        // ray vs axis box centred at the origin; entry distance >= 0
        static bool Slab(Vector3 o, Vector3 d, Vector3 h, out float t)
        {
            float t0 = 0f, t1 = float.MaxValue;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (Mathf.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                float u = (-hi - oi) / di, v = (hi - oi) / di;
                if (u > v) { float k = u; u = v; v = k; }
                if (u > t0) t0 = u;
                if (v < t1) t1 = v;
                if (t0 > t1) return false;
            }
            t = t0;
            return t1 > 0f;     // a ray leaving from the surface finds nothing
        }

        // ray vs capsule a-b radius R, origin assumed outside
        static bool RayRound(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R, out float t)
        {
            t = float.MaxValue;
            float tt;
            if (RaySphere(o, d, a, R, out tt)) t = tt;
            if (RaySphere(o, d, b, R, out tt) && tt < t) t = tt;
            Vector3 ab = b - a; float L = ab.magnitude;
            if (L > 1e-6f)
            {
                Vector3 u = ab / L, m = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float A = dp.sqrMagnitude, B = 2f * Vector3.Dot(mp, dp), C = mp.sqrMagnitude - R * R;
                float disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    tt = (-B - Mathf.Sqrt(disc)) / (2f * A);
                    float s = Vector3.Dot(m + d * tt, u);
                    if (tt >= 0f && s >= 0f && s <= L && tt < t) t = tt;
                }
            }
            return t < float.MaxValue;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - R * R;
            if (cc >= 0f && b >= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            return true;
        }

        /// <summary>Ray against triangles (two-sided), all in one space. i = triangle index, bary = weights.</summary>
        public static bool RayMesh(Vector3 o, Vector3 d, Vector3[] v, int[] tri, out float t, out int i, out Vector3 bary)
        {
            t = float.MaxValue; i = -1; bary = Vector3.zero;
            for (int k = 0; k + 2 < tri.Length; k += 3)
            {
                Vector3 p0 = v[tri[k]], e1 = v[tri[k + 1]] - p0, e2 = v[tri[k + 2]] - p0;
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Mathf.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 tv = o - p0;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float w = Vector3.Dot(d, qv) * inv;
                if (w < 0f || u + w > 1f) continue;
                float tt = Vector3.Dot(e2, qv) * inv;
                if (tt < 0f || tt >= t) continue;
                t = tt; i = k / 3; bary = new Vector3(1f - u - w, u, w);
            }
            return i >= 0;
        }
    }
}
