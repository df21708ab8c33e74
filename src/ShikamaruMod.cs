/*
 * Decides whether a world point lies in shade by casting rays against world geometry along a sun
 * direction, and caches each answer per quantized cell for a short time. Refresh chooses that sun
 * once per scene: the render sun or the brightest directional light, or a fixed virtual direction.
 * It clears the point cache whenever the choice changes, and Install resets the caches on scene
 * change and stage start. NodeOf builds a per-body shadow shape from hurtbox colliders projected
 * along the sun and eases it toward each new result; registered zones and low lights override the
 * ray tests. Also here are a network packet for tendrils, a skill that spends all stock on use,
 * and a timer that reports per-frame costs once a second.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod
{
    public static class ShadowEnvironment
    {
        /// <summary>
        /// Keeps Install from attaching the scene and stage handlers more than once.
        /// </summary>
        static bool hooked = false;
        /// <summary>
        /// Rays counted in the window that began at rayWindow; Count copies the total into
        /// RaysThisSecond when the window rolls over.
        /// </summary>
        static int rayCount = 0;
        static float rayWindow;
        /// <summary>
        /// Scratch extents filled by Put during Cast and read by NodeOf right after: a is along the
        /// flattened sun direction, l is across it. They are shared statics, so they must be read
        /// before the next Cast.
        /// </summary>
        static float aMin, aMax, lMin, lMax;

        public static void Install()
        {
            if (hooked) return;
            hooked = true;
            // A new scene sets sunScene to -1, which makes the next Refresh treat the sun as
            // changed, empties both caches, and drops every zone and low light through
            // Sweep(true).
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (from, to) =>
            {
                sunScene = -1;
                cache.Clear();
                fracCache.Clear();
                Sweep(true);
            };
            // A stage start resets the sun and the caches but keeps zones and low lights.
            Stage.onStageStartGlobal += stage =>
            {
                sunScene = -1;
                cache.Clear();
                fracCache.Clear();
            };
        }

        static void Count()
        {
            // Once more than a second has passed, the finished window's count is published and a
            // new window starts at the current time.
            if (UnityEngine.Time.time - rayWindow > 1f)
            {
                RaysThisSecond = rayCount;
                rayCount = 0;
                rayWindow = UnityEngine.Time.time;
            }
            rayCount++;
        }

        static bool Ray(Vector3 from, Vector3 dir, float len)
        {
            Count();
            return UnityEngine.Physics.Raycast(from, dir, len, LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore);
        }

        // Quantized so a body that moved a few centimetres still reads the same cell.
        static long Key(Vector3 p)
        {
            // Each axis becomes a cell index offset by 100000 and packed into its own 20-bit
            // field. With CacheCell 0.75, the point (1.5, 0, -0.75) gives x=100002, y=100000,
            // z=99999.
            long x = UnityEngine.Mathf.RoundToInt(p.x / CacheCell) + 100000;
            long y = UnityEngine.Mathf.RoundToInt(p.y / CacheCell) + 100000;
            long z = UnityEngine.Mathf.RoundToInt(p.z / CacheCell) + 100000;
            return (x << 40) | (y << 20) | z;
        }

        /// <summary>
        /// How long a cached cell answer stays valid in At.
        /// </summary>
        public static float CacheSeconds = 0.5f;
        public static float CacheCell = 0.75f;

        /// <summary>
        /// Zones are checked before the cache and never stored in it. Refresh runs next because it
        /// may clear the cache. A miss fills the cache, which is emptied whole once it passes 6000
        /// entries.
        /// </summary>
        public static ShadeKind At(Vector3 p)
        {
            foreach (var z in Zones) if (z.Contains(p)) return ShadeKind.Zone;

            Refresh();
            long k = Key(p);
            Cell c;
            if (cache.TryGetValue(k, out c) && UnityEngine.Time.time - c.at < CacheSeconds) return c.kind;
            if (cache.Count > 6000) cache.Clear();
            ShadeKind kind = Raw(p);
            cache[k] = new Cell { kind = kind, at = UnityEngine.Time.time };
            return kind;
        }

        // The uncached test.
        public static ShadeKind Raw(Vector3 p)
        {
            Refresh();
            // The rays start a quarter metre up so that a point taken from a ground hit does not
            // begin on the surface itself.
            Vector3 a = p + UnityEngine.Vector3.up * 0.25f;
            // With the virtual sun, a roof within CeilingHeight counts as ambient shade before the
            // sun ray is tried. With a real light, only a blocked sun ray gives Sun shade.
            if (SunIsVirtual)
            {
                if (Ray(a, UnityEngine.Vector3.up, CeilingHeight)) return ShadeKind.Ambient;
                if (Ray(a, -sun, RayLength)) return ShadeKind.Sun;
                return ShadeKind.None;
            }
            if (Ray(a, -sun, RayLength)) return ShadeKind.Sun;
            // Without a real sun hit, ambient shade needs a roof within LowCeiling and at least
            // three of the four tilted rays blocked. The count starts at 1 for the upward ray, so
            // 4 means three tilted hits.
            if (!Ray(a, UnityEngine.Vector3.up, LowCeiling)) return ShadeKind.None;
            int blocked = 1;
            for (int i = 0; i < 4; i++) if (Ray(a, Tilt[i], LowCeiling * 1.3f)) blocked++;
            return blocked >= 4 ? ShadeKind.Ambient : ShadeKind.None;
        }

        // How covered it is, 0..1: the share of sixteen ground samples on two rings that lie in shade.
        public static float ShadeFraction(Vector3 p, float radius = 11f)
        {
            // The key scales p by 0.25, so one fraction cell spans four point cells (3 m with the
            // defaults). Results live for one second, and the cache is emptied once it passes 400
            // entries.
            long k = Key(p * 0.25f);
            Frac cached;
            if (fracCache.TryGetValue(k, out cached) && UnityEngine.Time.time - cached.at < 1f) return cached.f;
            if (fracCache.Count > 400) fracCache.Clear();
            int total = 0;
            int shadowed = 0;
            for (int ring = 0; ring < 2; ring++)
                for (int i = 0; i < 8; i++)
                {
                    // Ring 0 has eight samples at 45° steps and 0.45 of the radius (4.95 m by
                    // default); ring 1 is turned 22.5° and sits at the full radius.
                    float a = ((float)i + ring * 0.5f) * Mathf.PI * 0.25f;
                    float rad = radius * (ring == 0 ? 0.45f : 1f);
                    Vector3 q = p + new Vector3(Mathf.Cos(a) * rad, 2.5f, Mathf.Sin(a) * rad);
                    Count();
                    RaycastHit h;
                    // Each sample drops from 2.5 m above p through 9 m. Samples that find no
                    // ground are left out of total; if none find ground the fraction is 0.
                    if (UnityEngine.Physics.Raycast(q, UnityEngine.Vector3.down, out h, 9f, LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore))
                    {
                        total++;
                        bool inside = false;
                        // A ground hit inside a zone counts toward total but never toward
                        // shadowed. With 12 hits and 3 shaded ones the result is 0.25.
                        foreach (var z in Zones) if (z.Contains(h.point)) { inside = true; break; }
                        if (!inside && At(h.point) != ShadeKind.None) shadowed++;
                    }
                }
            float f = total == 0 ? 0f : (float)shadowed / total;
            fracCache[k] = new Frac { f = f, at = UnityEngine.Time.time };
            return f;
        }

        public static bool InShadow(Vector3 p) => At(p) != ShadeKind.None;

        /// <summary>
        /// Uses the ground within 3 m below the feet when there is any, otherwise the foot position
        /// itself.
        /// </summary>
        public static bool InShadow(CharacterBody b)
        {
            if (!b) return false;
            Vector3 g;
            return At(GroundUnder(b.footPosition, 3f, out g) ? g : b.footPosition) != ShadeKind.None;
        }

        /// <summary>
        /// The ray starts 0.6 m above p and is 0.6 m longer than down, so it reaches exactly down
        /// metres below p. On a miss g is p and the result is false.
        /// </summary>
        public static bool GroundUnder(Vector3 p, float down, out Vector3 g)
        {
            Count();
            RaycastHit h;
            if (UnityEngine.Physics.Raycast(p + UnityEngine.Vector3.up * 0.6f, UnityEngine.Vector3.down, out h, down + 0.6f, LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                g = h.point;
                return true;
            }
            g = p;
            return false;
        }

        // Two marks connected: both lie in shade and either one zone holds both, or at most one
        // sample along the way between them is lit.
        public static bool Shared(Vector3 a, Vector3 b, float maxDistance = 14f)
        {
            Vector3 d = b - a;
            // Pairs farther apart than maxDistance, or more than 7 m apart in height, are rejected
            // before any ray is cast.
            if (d.sqrMagnitude > maxDistance * maxDistance || Mathf.Abs(d.y) > 7f) return false;
            if (!InShadow(a) || !InShadow(b)) return false;
            foreach (var z in Zones) if (z.Contains(a) && z.Contains(b)) return true;
            // span sets the interior samples, i = 1 to span-1. Marks 9 m apart give ceil(6) = 6,
            // so five samples are checked; the clamp allows at most seven.
            int span = Mathf.Clamp(Mathf.CeilToInt(d.magnitude / 1.5f), 1, 8);
            int lit = 0;
            for (int i = 1; i < span; i++)
            {
                Vector3 m = Vector3.Lerp(a, b, (float)i / span);
                Vector3 g;
                // Each sample is snapped to ground found from 2.6 m above it down to 5 m below it,
                // or is kept as it is.
                if (GroundUnder(m + Vector3.up * 2f, 7f, out g)) m = g;
                // lit is only incremented for lit samples, and the second one ends the test.
                if (!InShadow(m) && ++lit > 1) return false;
            }
            return true;
        }

        // How far the drawn model sits from the simulated body, capped at 1.5m.
        public static UnityEngine.Vector3 DrawnOffset(RoR2.CharacterBody b)
        {
            var ml = b ? b.modelLocator : null;
            // The result is zero without a model locator or when the model is its own parent.
            if (!ml || !ml.modelTransform || !ml.modelParentTransform
                || ml.modelTransform == ml.modelParentTransform) return UnityEngine.Vector3.zero;
            return UnityEngine.Vector3.ClampMagnitude(ml.modelTransform.position - ml.modelParentTransform.position, 1.5f);
        }

        // Projects one sphere along the sun onto the ground and widens the footprint to hold it.
        static void Put(Vector3 p, float r, Vector3 o, Vector3 d, Vector3 s, float gy)
        {
            // The radius is shrunk by 10%.
            r *= 0.9f;
            // down is the distance along the sun from the point's height to ground height gy.
            // Clamping -sun.y at 0.15 bounds it for a low sun.
            float down = Mathf.Max(0f, p.y - gy) / Mathf.Max(0.15f, -sun.y);
            Vector3 v = p + sun * down - o;
            float c = Vector3.Dot(v, d);
            // The footprint stretches along d by r divided by the sun's steepness. For sun.y =
            // -0.5 and r = 1, r becomes 0.9 and a is 1.8, while across it stays 0.9.
            float a = r / Mathf.Max(0.25f, -sun.y);
            if (c - a < aMin) aMin = c - a;
            if (c + a > aMax) aMax = c + a;
            float l = Vector3.Dot(v, s);
            if (l - r < lMin) lMin = l - r;
            if (l + r > lMax) lMax = l + r;
        }

        /// <summary>
        /// Resets the extents, then approximates each enabled, active hurtbox collider with spheres
        /// for Put. A sphere is scaled by its largest axis. A capsule becomes two spheres at its
        /// end caps. A box gives eight radius-zero points at 0.84 of its half-size. Any other
        /// collider uses its bounds centre with the smaller horizontal extent.
        /// </summary>
        static void Cast(CharacterBody b, Vector3 drawn, Vector3 o, Vector3 d, Vector3 s, float gy)
        {
            aMin = lMin = 1e9f; aMax = lMax = -1e9f;
            int got = 0;
            var g = b.hurtBoxGroup;
            if (g && g.hurtBoxes != null) foreach (var hb in g.hurtBoxes)
            {
                Collider c = hb ? hb.collider : null;
                if (!c || !c.enabled || !hb.gameObject.activeInHierarchy) continue;
                got++;
                Transform t = c.transform;
                Vector3 sc = t.lossyScale;
                float sx = Mathf.Abs(sc.x), sy = Mathf.Abs(sc.y), sz = Mathf.Abs(sc.z);
                SphereCollider sph = c as SphereCollider;
                if (sph != null) { Put(t.TransformPoint(sph.center), sph.radius * Mathf.Max(sx, Mathf.Max(sy, sz)), o, d, s, gy); continue; }
                CapsuleCollider cap = c as CapsuleCollider;
                if (cap != null)
                {
                    float cs = cap.direction == 0 ? sx : cap.direction == 1 ? sy : sz;
                    float wide = cap.direction == 0 ? Mathf.Max(sy, sz) : cap.direction == 1 ? Mathf.Max(sx, sz) : Mathf.Max(sx, sy);
                    float r = cap.radius * wide;
                    // e is half the scaled height less the radius, never negative, so a squat
                    // capsule collapses to one repeated sphere.
                    float e = Mathf.Max(0f, cap.height * 0.5f * cs - r);
                    Vector3 axis = t.TransformDirection(cap.direction == 0 ? Vector3.right : cap.direction == 1 ? Vector3.up : Vector3.forward);
                    Vector3 cc = t.TransformPoint(cap.center);
                    Put(cc + axis * e, r, o, d, s, gy); Put(cc - axis * e, r, o, d, s, gy);
                    continue;
                }
                BoxCollider box = c as BoxCollider;
                if (box != null)
                {
                    Vector3 corner = box.size * 0.42f;
                    for (int i = 0; i < 8; i++) Put(t.TransformPoint(box.center + new Vector3((i & 1) == 0 ? corner.x : -corner.x, (i & 2) == 0 ? corner.y : -corner.y, (i & 4) == 0 ? corner.z : -corner.z)), 0f, o, d, s, gy);
                    continue;
                }
                Bounds bd = c.bounds; Put(bd.center, Mathf.Min(bd.extents.x, bd.extents.z), o, d, s, gy);
            }
            // A body with no usable hurtbox falls back to two spheres, at its core and one radius
            // above its feet, moved by the drawn offset.
            if (got == 0)
            {
                float r = Mathf.Max(b.radius, 0.4f);
                Put(b.corePosition + drawn, r, o, d, s, gy);
                Put(b.footPosition + drawn + UnityEngine.Vector3.up * r, r, o, d, s, gy);
            }
        }

        public static int RaysThisSecond { get; private set; } = 0;

        public static float CeilingHeight = 35f;
        public static float RayLength = 160f;

        /// <summary>
        /// Fixed fallback direction, pointing mostly down and slightly along +x and +z.
        /// </summary>
        public static readonly Vector3 VirtualSun = new Vector3(0.35f, -0.9f, 0.25f).normalized;
        public static bool SunIsVirtual { get; private set; } = true;
        public static string SunName { get; private set; } = "(none)";
        static Vector3 sun = VirtualSun;
        /// <summary>
        /// Identity of the scene the sun was chosen for; -1 forces the next Refresh to count as a
        /// change.
        /// </summary>
        static int sunScene = -1;
        static float sunCheckedAt = -99f;

        /// <summary>
        /// A light whose direction is more than this many degrees from straight down is replaced by
        /// VirtualSun (78° means dir.y must be below about -0.208).
        /// </summary>
        public static float MaxSunTilt = 78f;

        static void Refresh()
        {
            // The scene identity combines the build index times 397 with the scene name's hash. An
            // unchanged identity is rechecked at most every 5 seconds.
            int s = UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex * 397 ^ UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.GetHashCode();
            if (s == sunScene && UnityEngine.Time.time - sunCheckedAt < 5f) return;
            bool changed = s != sunScene;
            sunScene = s;
            sunCheckedAt = UnityEngine.Time.time;
            Light pick = null;
            float pickI = 0.05f;
            var rs = UnityEngine.RenderSettings.sun;
            // Prefers the render sun when it is an active directional light brighter than 0.05.
            // Otherwise it takes the brightest such directional light that renders the world
            // layer, where a culling mask of 0 also counts.
            if (rs && rs.isActiveAndEnabled && rs.type == UnityEngine.LightType.Directional && rs.intensity > 0.05f) pick = rs;
            else foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
                    if (l && l.type == UnityEngine.LightType.Directional && l.isActiveAndEnabled && l.intensity > pickI
                        && (l.cullingMask == 0 || (l.cullingMask & (1 << LayerIndex.world.intVal)) != 0)) { pickI = l.intensity; pick = l; }
            Vector3 dir = pick ? pick.transform.forward : VirtualSun;
            bool virt = !pick;
            if (pick && dir.y > -UnityEngine.Mathf.Cos(MaxSunTilt * UnityEngine.Mathf.Deg2Rad)) { dir = VirtualSun; virt = true; }
            // Only a new scene, a flip of the virtual flag, or a direction change of more than
            // about 0.01 updates the sun, clears the point cache and logs. fracCache is not
            // cleared here.
            if (changed || virt != SunIsVirtual || (dir - sun).sqrMagnitude > 0.0001f)
            {
                sun = dir.normalized;
                SunIsVirtual = virt;
                SunName = pick ? pick.name : "(none)";
                cache.Clear();
                Plugin.Log.LogInfo("SHIKAMARU_SUN scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name
                    + " light=" + SunName + " virtual=" + virt + " dir=" + sun.ToString("F2"));
            }
        }

        public static Vector3 SunDirection { get { Refresh(); return sun; } }
        public static readonly List<ShadowZone> Zones = new List<ShadowZone>();
        public static readonly List<ShadowLowLight> LowLights = new List<ShadowLowLight>();
        static readonly Dictionary<long, Cell> cache = new Dictionary<long, Cell>();
        public static float LowCeiling = 20f;

        /// <summary>
        /// Four rays leaning about 35° from vertical toward +x, -x, +z and -z.
        /// </summary>
        static readonly Vector3[] Tilt = {
            new Vector3( 0.574f, 0.819f,  0f), new Vector3(-0.574f, 0.819f,  0f),
            new Vector3( 0f,     0.819f,  0.574f), new Vector3(0f, 0.819f, -0.574f) };
        static readonly Dictionary<long, Frac> fracCache = new Dictionary<long, Frac>();

        // The last answer per body, so the shape can ease toward a new one.
        sealed class Shape { public float aMin, aMax, lMin, lMax, at = -99f; public RoR2.CharacterBody b; }
        struct Cell { public ShadeKind kind; public float at; }
        struct Frac { public float f; public float at; }
        /// <summary>
        /// Last eased shape per body; deadShapes is reused scratch for pruning destroyed bodies.
        /// </summary>
        static readonly Dictionary<RoR2.CharacterBody, Shape> shapes = new Dictionary<RoR2.CharacterBody, Shape>();
        static readonly List<RoR2.CharacterBody> deadShapes = new List<RoR2.CharacterBody>();

        // Longest shape along the sun.
        public static float ShadowMax = 14f;
        // How hard the shape follows the bodies, per second.
        public static float ShapeRate = 30f;

        /// <summary>
        /// Default list for NodesNear; it is cleared on each call, so a caller must not keep it
        /// across calls.
        /// </summary>
        static readonly List<ShadowNode> scratch = new List<ShadowNode>();
        public static float NodeMin = 0.9f;
        public static float NodePad = 0.35f;
        public static float AirNodeScale = 1.6f;
        public static float AirNodeMin = 1.8f;
        public static float NodeRange = 70f;
        public static float TouchPad = 0.3f;
        public static float AirTouchPad = 0.8f;

        /// <summary>
        /// Returns false for a missing or dead body, or when no ground lies within 80 m below the
        /// core. Otherwise it fills the node's foot disc, the eased shadow capsule and any
        /// low-light override.
        /// </summary>
        public static bool NodeOf(CharacterBody b, out ShadowNode node)
        {
            node = default(ShadowNode);
            if (!b || !b.healthComponent || !b.healthComponent.alive) return false;
            Refresh();
            Vector3 drawn = DrawnOffset(b);
            Vector3 feet = b.footPosition + drawn;
            Vector3 core = b.corePosition + drawn;
            float body = Mathf.Max(b.radius, 0.4f);
            bool hurt = b.hurtBoxGroup && b.mainHurtBox && b.mainHurtBox.collider;
            // Body size is the radius (at least 0.4), widened to the main hurtbox's larger
            // horizontal half-extent capped at 6.
            if (hurt) { Vector3 he = b.mainHurtBox.collider.bounds.extents; body = Mathf.Max(body, Mathf.Min(Mathf.Max(he.x, he.z), 6f)); }
            bool grounded = b.characterMotor && b.characterMotor.isGrounded;
            // shaded means a real sun reaches the core unobstructed, so the body casts its own
            // shadow; with the virtual sun it stays false.
            bool shaded = !SunIsVirtual && !Ray(core, -sun, RayLength);
            bool airborne = false;
            Vector3 up = UnityEngine.Vector3.up;
            // Sun direction flattened onto the ground; a sun pointing straight down falls back to
            // forward.
            Vector3 dir = new Vector3(sun.x, 0f, sun.z);
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : UnityEngine.Vector3.forward;
            RaycastHit h;
            Vector3 pad;
            Count();
            // Grounded bodies look for ground within 2 m below the feet. Otherwise the ray runs
            // from the core down 80 m, and the body is airborne when it is more than 2 m plus its
            // size above that ground.
            if (grounded && UnityEngine.Physics.Raycast(feet + UnityEngine.Vector3.up * 0.6f, UnityEngine.Vector3.down, out h, 2.6f, LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore))
            { pad = h.point; up = h.normal; }
            else if (UnityEngine.Physics.Raycast(core, UnityEngine.Vector3.down, out h, 80f, LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore))
            { pad = h.point; up = h.normal; airborne = core.y - pad.y > 2f + body; }
            else return false;
            Vector3 basePad = pad;
            // A floating body has no motor or is flying. Its shadow is moved to where the sun ray
            // from its core meets the world, and it casts none if that ray hits nothing.
            bool floating = airborne && (!b.characterMotor || b.isFlying);
            if (floating && shaded)
            {
                Count();
                if (UnityEngine.Physics.Raycast(core, sun, out h, 120f, LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore))
                { pad = h.point; up = h.normal; }
                else shaded = false;
            }
            node.body = b;
            node.airborne = airborne;
            node.normal = up;
            node.foot = floating ? pad : basePad;
            node.footRadius = floating ? UnityEngine.Mathf.Max(AirNodeMin, body * AirNodeScale)
                                       : UnityEngine.Mathf.Max(NodeMin, body + NodePad);
            node.pad = floating ? AirTouchPad : TouchPad;

            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float max = Mathf.Max(NodeMin, body + 0.1f);
            // Without a cast shadow the shape is a square of half-size max around pad. With one,
            // Cast gives extents relative to pad, and the along extent is capped at ShadowMax.
            float castAMin = -max, castAMax = max, castLMin = -max, castLMax = max;
            if (shaded) { Cast(b, drawn, pad, dir, side, pad.y); castAMin = aMin; castAMax = Mathf.Min(aMax, aMin + ShadowMax); castLMin = lMin; castLMax = lMax; }

            ShadowEnvironment.Shape st;
            if (!shapes.TryGetValue(b, out st))
            {
                // Past 80 entries, entries whose body has been destroyed are removed before the
                // new one is added.
                if (shapes.Count > 80)
                {
                    deadShapes.Clear();
                    foreach (var k in shapes.Keys) if (!k) deadShapes.Add(k);
                    foreach (var k in deadShapes) shapes.Remove(k);
                }
                shapes[b] = st = new ShadowEnvironment.Shape { b = b };
            }
            float t = UnityEngine.Time.time - st.at;
            // A new body or a gap over 0.6 s snaps to the new shape. Otherwise the shape eases by
            // 1 - exp(-t·ShapeRate): at 60 fps with rate 30, ease is about 0.39. A second call in
            // the same instant changes nothing.
            if (t > 0.6f)
            {
                st.aMin = castAMin; st.aMax = castAMax;
                st.lMin = castLMin; st.lMax = castLMax;
            }
            else if (t > 0f)
            {
                float ease = 1f - Mathf.Exp(-t * ShapeRate);
                st.aMin += (castAMin - st.aMin) * ease; st.aMax += (castAMax - st.aMax) * ease;
                st.lMin += (castLMin - st.lMin) * ease; st.lMax += (castLMax - st.lMax) * ease;
            }
            st.at = UnityEngine.Time.time;
            float fat = Mathf.Max(0.3f, (st.lMax - st.lMin) * 0.5f), along = st.aMax - st.aMin;
            // A short shape blends its radius toward half its length. Width 2 (fat 1) and along 1
            // give fit 0.75 and length 0; along 5 gives fit 1 and length 3.
            float fit = along < fat * 2f ? (fat + along * 0.5f) * 0.5f : fat;
            node.length = Mathf.Max(0f, along - fit * 2f);
            node.radius = fit;
            node.dir = dir;
            // With a positive length the centre sits one radius in from the near end; otherwise it
            // sits at the middle. The lateral offset is the middle of the across extent.
            Vector3 c = pad + dir * (node.length > 0f ? st.aMin + fit : (st.aMin + st.aMax) * 0.5f)
                            + side * ((st.lMin + st.lMax) * 0.5f);
            // The centre's height is put on the ground plane through pad with normal up; up.y is
            // clamped at 0.35 to bound steep slopes.
            c.y = pad.y - (up.x * (c.x - pad.x) + up.z * (c.z - pad.z)) / Mathf.Max(0.35f, up.y);
            node.center = c;

            // The first active, owned low light whose horizontal range covers basePad replaces the
            // node with a flash at basePad. It points away from the light, uses the light's
            // stretch as its length, and its radius is at least the grounded foot radius.
            foreach (var l in LowLights)
            {
                if (!l.active || !l.owner) continue;
                Vector3 lo = basePad - l.position; lo.y = 0f;
                if (lo.sqrMagnitude > l.range * l.range) continue;
                node.flash = true;
                node.center = node.foot = basePad;
                node.dir = lo.sqrMagnitude > 0.04f ? lo.normalized : UnityEngine.Vector3.forward;
                node.length = l.stretch;
                node.radius = Mathf.Max(Mathf.Max(NodeMin, body + NodePad), l.width);
                node.pad = 0f;
                break;
            }
            return true;
        }

        /// <summary>
        /// Bodies are first filtered by possession rules and a flat distance from the core within
        /// range plus 12 m. Each survivor is then built and kept only if its node's own Distance is
        /// within range. The list returned is into if given, otherwise the shared scratch.
        /// </summary>
        public static List<ShadowNode> NodesNear(CharacterBody owner, Vector3 p, float range, List<ShadowNode> into = null)
        {
            List<ShadowNode> list = into ?? scratch;
            list.Clear();
            float r2 = (range + 12f) * (range + 12f);
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!Possession.CanPossess(owner, b)) continue;
                Vector3 d = b.corePosition - p; d.y = 0f;
                if (d.sqrMagnitude > r2) continue;
                ShadowNode n;
                if (!NodeOf(b, out n)) continue;
                if (n.Distance(p) > range) continue;
                list.Add(n);
            }
            return list;
        }

        public static ShadowZone AddZone(UnityEngine.Component owner, UnityEngine.Vector3 center, float radius)
        {
            var z = new ShadowZone { owner = owner, center = center, radius = radius };
            Zones.Add(z);
            return z;
        }

        public static void RemoveZone(ShadowZone z)
        {
            // The zone is marked inactive as well as removed, so holders of the object can see it
            // is gone.
            if (z == null) return;
            z.active = false;
            Zones.Remove(z);
        }

        public static ShadowLowLight AddLowLight(UnityEngine.Component owner, UnityEngine.Vector3 p,
            float range, float stretch, float width)
        {
            var l = new ShadowLowLight { owner = owner, position = p, range = range, stretch = stretch, width = width };
            LowLights.Add(l);
            return l;
        }
        public static void RemoveLowLight(ShadowLowLight l)
        {
            if (l == null) return;
            l.active = false;
            LowLights.Remove(l);
        }
        public static void Sweep(bool all)
        {
            // With all false, only inactive or ownerless entries are dropped.
            Zones.RemoveAll(z => all || !z.active || !z.owner);
            LowLights.RemoveAll(z => all || !z.active || !z.owner);
        }
    }

    /// <summary>
    /// Layout is kind, then for kind 1 the time left, a point count byte, and each point with, for
    /// kind 1, three normal bytes. Kind 4 adds reach; kind 3 adds reach, width, an id count byte
    /// and the ids. Read follows the same order.
    /// </summary>
    public struct TendrilPacket
    {
        public byte kind;
        public float left;
        public float reach;
        public float wide;
        public Vector3[] points;
        public Vector3[] normals; // kind 1: one per point, 1/127 each
        public UnityEngine.Networking.NetworkInstanceId[] ids;

        /// <summary>
        /// Maps -1..1 to -127..127, clamping first.
        /// </summary>
        static sbyte NormalByte(float x) { return (sbyte)Mathf.RoundToInt(Mathf.Clamp(x, -1f, 1f) * 127f); }

        public void Write(NetworkWriter w)
        {
            w.Write(kind);
            // left is sent in fifths, truncated to a byte: 3.3 becomes 16 and reads back as 3.2,
            // and the largest value is 51.
            if (kind == 1) w.Write((byte)Mathf.Clamp(left * 5f, 0f, 255f));
            int n = points == null ? 0 : points.Length;
            w.Write((byte)n);
            for (int i = 0; i < n; i++)
            {
                w.Write(points[i]);
                if (kind == 1)
                {
                    Vector3 nv = normals != null && i < normals.Length ? normals[i] : Vector3.zero;
                    w.Write(NormalByte(nv.x)); w.Write(NormalByte(nv.y)); w.Write(NormalByte(nv.z));
                }
            }
            if (kind == 4) w.Write(reach);
            if (kind == 3) { w.Write(reach); w.Write(wide); w.Write((byte)(ids == null ? 0 : ids.Length)); if (ids != null) foreach (var id in ids) w.Write(id); }
        }

        public static TendrilPacket Read(NetworkReader r)
        {
            TendrilPacket p = new TendrilPacket();
            p.kind = r.ReadByte();
            if (p.kind == 1) p.left = r.ReadByte() / 5f;
            int n = r.ReadByte();
            p.points = new Vector3[n];
            p.normals = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                p.points[i] = r.ReadVector3();
                // Raw bytes are normalized back to a unit vector; a normal (0,1,0) travels as
                // (0,127,0). A vector whose squared length is at most 1, such as all zeros, reads
                // as zero.
                if (p.kind == 1) { Vector3 nv = new Vector3(r.ReadSByte(), r.ReadSByte(), r.ReadSByte()); p.normals[i] = nv.sqrMagnitude > 1f ? nv.normalized : Vector3.zero; }
            }
            if (p.kind == 4) p.reach = r.ReadSingle();
            if (p.kind == 3) { p.reach = r.ReadSingle(); p.wide = r.ReadSingle(); int m = r.ReadByte(); p.ids = new UnityEngine.Networking.NetworkInstanceId[m]; for (int i = 0; i < m; i++) p.ids[i] = r.ReadNetworkId(); }
            return p;
        }
    }

    /// <summary>
    /// Using the skill empties every remaining stock, and a recharge restores maxStock, or 1 when
    /// there is no slot.
    /// </summary>
    public sealed class PossessionSkillDef : RoR2.Skills.SkillDef {
        public override void OnExecute(RoR2.GenericSkill slot) {
            base.OnExecute(slot);
            if (slot.stock > 0) slot.stock = 0;
        }
        public override int GetRechargeStock(RoR2.GenericSkill slot) {
            return UnityEngine.Mathf.Max(1, slot ? slot.maxStock : 1);
        }
    }

    /// <summary>
    /// Accumulates timings for three kinds of work and reports the per-frame averages and the worst
    /// frame once a second; it does nothing while Combat.Trace is null.
    /// </summary>
    public static class ShadowPerf
    {
        static readonly System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
        static double view, board, steer, worst;
        static int frames, lastFrame;
        static float next;
        static double frameSum;

        public static long Begin()
        {
            // A zero start marks an untimed section, so End ignores it.
            return Combat.Trace != null ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
        }

        public static void End(long t0, int kind)
        {
            if (t0 == 0L || Combat.Trace == null) return;
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Kind 0 is view, 1 is board, and anything else is steer.
            if (kind == 0) view += ms; else if (kind == 1) board += ms; else steer += ms;
            // The worst frame is checked when the next frame's first sample arrives, so the latest
            // frame's total is not yet included.
            if (UnityEngine.Time.frameCount != lastFrame)
            {
                if (frameSum > worst) worst = frameSum;
                frameSum = 0; lastFrame = UnityEngine.Time.frameCount; frames++;
            }
            frameSum += ms;
            if (UnityEngine.Time.unscaledTime < next) return;
            // next starts at 0, so the first call only schedules the first report instead of
            // printing a partial second.
            if (frames > 0 && next > 0f)
                Combat.Trace("M2_PERF frames=" + frames
                    + " view=" + (view / frames).ToString("0.000") + "ms"
                    + " board=" + (board / frames).ToString("0.000") + "ms"
                    + " steer=" + (steer / frames).ToString("0.000") + "ms"
                    + " perFrame=" + ((view + board + steer) / frames).ToString("0.000") + "ms"
                    + " worstFrame=" + worst.ToString("0.00") + "ms"
                    + " rays/s=" + ShadowEnvironment.RaysThisSecond);
            view = board = steer = worst = 0; frames = 0;
            next = UnityEngine.Time.unscaledTime + 1f;
        }
    }
}
