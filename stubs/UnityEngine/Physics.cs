// Stand-in for Unity's UnityEngine.Physics, RaycastHit and QueryTriggerInteraction: queries over
// every live collider (rays, sphere/capsule sweeps, overlaps, checks, penetration), layer masks,
// ignore pairs and the layer collision matrix; Simulate (run after each fixed step) moves the
// rigidbodies and sends trigger messages (see Rigidbody.cs).
using System;
using System.Collections.Generic;
using QTI = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine
{
    /// <summary>
    /// Answers Unity-style physics queries by testing every registered collider in turn, with no
    /// broad phase. Use filters each collider: it must be live, in the layer mask and allowed by
    /// the trigger rule. Pair applies the ignore pairs and the layer matrix to contacts. Shape and
    /// Collider.Cast do the geometry.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal, m_Bary;
        internal float m_Distance;
        internal int m_Tri;             // triangle index + 1, so the default reads -1
        internal Collider m_Collider;

        public Vector3 point => m_Point;
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance => m_Distance;
        public Vector3 barycentricCoordinate => m_Bary;
        public int triangleIndex => m_Tri - 1;
        public Collider collider => m_Collider;
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        const float Inf = float.PositiveInfinity;
        const int D = DefaultRaycastLayers, A = AllLayers;
        const QTI G = QTI.UseGlobal;

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static readonly List<Collider> colliders = new List<Collider>();
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static readonly bool[] layerIgnored = new bool[32 * 32];

        internal static void Register(Collider c) { Hook(); colliders.Add(c); }

        static int pruned = -1;

        /// <summary>
        /// The registered colliders, destroyed ones dropped once a frame (callers still check each
        /// with Live/Use). Not to be held across anything that may add a collider.
        /// </summary>
        internal static List<Collider> Colliders()
        {
            if (pruned != Time.frameCount) { pruned = Time.frameCount; colliders.RemoveAll(c => !c); }
            return colliders;
        }

        /// <summary>Enabled collider on an active GameObject (rigidbody step, triggers).</summary>
        internal static bool Live(Collider c)
        {
            if (!c || !c.enabled || !c.Ready) return false;
            GameObject go = c.gameObject;
            return go && go.activeInHierarchy;
        }

        static bool Use(Collider c, int mask, QTI q)
        {
            if (!Live(c) || (mask & (1 << c.gameObject.layer)) == 0) return false;
            // UseGlobal is always treated as Collide here, while Unity follows
            // Physics.queriesHitTriggers, whose default is also to hit triggers.
            return !c.isTrigger || q == QTI.Collide || q == QTI.UseGlobal;
        }

        /// <summary>True when the two colliders may touch (ignore pairs and layer matrix).</summary>
        internal static bool Pair(Collider a, Collider b)
        {
            return !ignored.Contains((a, b)) && !layerIgnored[a.gameObject.layer * 32 + b.gameObject.layer];
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1 || !collider2) return;
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            layerIgnored[layer1 * 32 + layer2] = ignore;
            layerIgnored[layer2 * 32 + layer1] = ignore;
        }

        /// <summary>Colliders read their Transform on every query, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        // ---- rays ----

        static List<RaycastHit> Rays(Vector3 o, Vector3 d, float max, int mask, QTI q)
        {
            var list = new List<RaycastHit>();
            d = d.normalized;
            if (d == Vector3.zero) return list;
            foreach (var c in Colliders())
                if (Use(c, mask, q) && c.Cast(o, d, max, out RaycastHit h)) list.Add(h);
            // Hits are sorted nearest first, so RaycastAll and the NonAlloc forms return them in
            // distance order, and a short results array keeps the nearest; Unity gives these
            // arrays in no set order.
            list.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return list;
        }

        static bool First(List<RaycastHit> l, out RaycastHit hit)
        {
            hit = l.Count > 0 ? l[0] : default(RaycastHit);
            return l.Count > 0;
        }

        static int Fill(List<RaycastHit> l, RaycastHit[] results)
        {
            int n = Math.Min(l.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = l[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return Rays(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return First(Rays(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo); }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction); }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return Rays(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray(); }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction); }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return Fill(Rays(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results); }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction); }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = D, QTI queryTriggerInteraction = G)
        { return Linecast(start, end, out _, layerMask, queryTriggerInteraction); }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = D, QTI queryTriggerInteraction = G)
        { return Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction); }

        // ---- sweeps (sphere = capsule with equal ends) ----

        /// <summary>
        /// Sweeps the capsule p1-p2 of radius r along dir. Colliders it already overlaps are left out,
        /// except in the All/NonAlloc forms, which report them at distance 0 (point zero, normal -dir).
        /// The capsule is swept as spheres along its axis, spaced at most half a radius apart.
        /// </summary>
        static List<RaycastHit> Sweep(Vector3 p1, Vector3 p2, float r, Vector3 dir, float max, int mask, QTI q, bool all)
        {
            var list = new List<RaycastHit>();
            dir = dir.normalized;
            if (dir == Vector3.zero) return list;
            Shape query = Shape.Round(p1, p2, r);
            float len = (p2 - p1).magnitude;
            // A capsule 2 long with radius 0.5 gives ceil(2 / 0.25) + 1 = 9 spheres. The clamp
            // caps the count at 33, so long thin capsules are swept only approximately, unlike
            // Unity's exact capsule sweep.
            int n = len < 1e-5f ? 1 : Mathf.Clamp(Mathf.CeilToInt(len / Mathf.Max(r * 0.5f, 0.01f)) + 1, 2, 33);
            foreach (var c in Colliders())
            {
                if (!Use(c, mask, q)) continue;
                Shape s = c.Shape();
                if (Shape.Overlap(query, s))
                {
                    if (all) list.Add(new RaycastHit { m_Normal = -dir, m_Collider = c });
                    continue;
                }
                float best = Inf; Vector3 bn = Vector3.zero, bp = Vector3.zero;
                for (int i = 0; i < n; i++)
                {
                    Vector3 o = n == 1 ? p1 : Vector3.Lerp(p1, p2, i / (float)(n - 1));
                    if (s.Ray(o, dir, r, max, out float t, out Vector3 nr) && t < best) { best = t; bn = nr; bp = o + dir * t - nr * r; }
                }
                if (best <= max) list.Add(new RaycastHit { m_Point = bp, m_Normal = bn, m_Distance = best, m_Collider = c });
            }
            list.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return list;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return First(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo); }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return Fill(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results); }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = D, QTI queryTriggerInteraction = G)
        { return Fill(Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results); }

        // ---- overlaps ----

        static List<Collider> Overlaps(Shape query, int mask, QTI q)
        {
            var list = new List<Collider>();
            foreach (var c in Colliders())
                if (Use(c, mask, q) && Shape.Overlap(query, c.Shape())) list.Add(c);
            return list;
        }

        static int Fill(List<Collider> l, Collider[] results)
        {
            int n = Math.Min(l.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = l[i];
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = A, QTI queryTriggerInteraction = G)
        { return Fill(Overlaps(Shape.Round(position, position, radius), layerMask, queryTriggerInteraction), results); }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = A, QTI queryTriggerInteraction = G)
        { return Fill(Overlaps(Shape.Round(point0, point1, radius), layerMask, queryTriggerInteraction), results); }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = A, QTI queryTriggerInteraction = G)
        { return Fill(Overlaps(Shape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction), results); }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = D, QTI queryTriggerInteraction = G)
        { return Overlaps(Shape.Round(position, position, radius), layerMask, queryTriggerInteraction).Count > 0; }

        /// <summary>
        /// With each collider's transform placed at the given pose: the direction and distance that
        /// move colliderA out of colliderB. False when they do not overlap.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            return Shape.Penetration(colliderA.Shape(positionA, rotationA), colliderB.Shape(positionB, rotationB), out direction, out distance);
        }
    }
}
