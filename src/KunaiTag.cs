using UnityEngine;

namespace ShikamaruMod
{
    // The thrown kunai's tag, as a ribbon: a chain of nodes hung from the
    // blade's back end, each following the node ahead of it at a fixed link
    // length.
    [DefaultExecutionOrder(31500)]
    public sealed class KunaiTag : MonoBehaviour
    {
        public static float Len = 0.86f;     // tag length, scaled by k
        public static float Wide = 0.26f;    // ... and its width
        public static float Wave = 0.2f;     // lateral wander, per unit of length
        public static float Freq = 26f;      // wave frequency, rad/s

        public static float FlyLift = 0.34f;  // 0 = trails straight back, 1 = stands up
        public static float FlyGrow = 1.1f;   // length multiplier while flying
        private const int N = 12;

        private float k = 1f;          // everything that must scale with the target goes through this
        private Transform kunai;
        private Mesh mesh;
        private float t0;
        public bool still;             // the kunai has stopped: no flight, full length
        private float stuckAt = -1f;
        public float shrink = 1f;      // scales the tag's length
        private bool dropped;
        public static KunaiTag Make(Transform kunai, float k)
        {
            var g = new GameObject("ShikamaruKunaiTag");
            var t = g.AddComponent<KunaiTag>();
            t.kunai = kunai;
            t.k = k;
            t.t0 = Time.time;
            t.mesh = new Mesh { name = "ShikamaruKunaiTag" };
            t.mesh.MarkDynamic();

            // Each node has two vertices, left at i*2 and right at i*2+1. V runs from 1 at the
            // root to 0 at the tip.
            var uv = new Vector2[N * 2];
            var tri = new System.Collections.Generic.List<int>();
            for (int i = 0; i < N; i++)
            {
                uv[i * 2] = new Vector2(0f, 1f - i / (float)(N - 1));
                uv[i * 2 + 1] = new Vector2(1f, 1f - i / (float)(N - 1));
                // Each link between node i-1 and node i is a quad made of two triangles. With N =
                // 12 that gives 11 quads and 66 indices.
                if (i > 0) tri.AddRange(new[] { i * 2 - 2, i * 2, i * 2 - 1, i * 2 - 1, i * 2, i * 2 + 1 });
            }
            // The vertices go in before the triangles, since Unity rejects indices beyond the
            // current vertex count.
            t.mesh.vertices = t.v;
            t.mesh.uv = uv;
            t.mesh.triangles = tri.ToArray();
            g.AddComponent<MeshFilter>().sharedMesh = t.mesh;
            var r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = PaperBombFx.TagMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return t;
        }
        /// <summary>
        /// The check lets a second call on an already destroyed tag do nothing.
        /// </summary>
        public void Drop() { if (this) Destroy(gameObject); }
        public void Stuck() { stuckAt = Time.time; }   // the kunai has struck
        private void OnDestroy() { if (mesh) Destroy(mesh); }

        private readonly Vector3[] v = new Vector3[N * 2];
        private readonly Vector3[] pt = new Vector3[N];

        private Vector3 ring;           // P0: the fixed attachment, at the blade's back end
        private Vector3 vel, last;
        private bool primed;
        private static float back = float.NaN; // blade's back end, in the kunai's own frame
        private void LateUpdate()
        {
            if (!kunai) { Destroy(gameObject); return; }
            // This is computed once from the shared kunai mesh and reused by every tag.
            if (float.IsNaN(back)) { back = ShikaFx.Kunai(out _).bounds.min.z; }
            // The floor keeps the velocity sample finite on a zero-length frame.
            float dt = Mathf.Max(1e-4f, Time.deltaTime);
            float now = Time.time;

            // the attachment is the blade's back end, derived from the transform
            Vector3 fwd = kunai.forward;                 // +z, the head
            // Back is measured in the kunai's own units, so it is scaled by the kunai's z scale.
            ring = kunai.position + fwd * (back * 0.86f * kunai.lossyScale.z);
            // On the first frame the measured sample is zero, so vel is seeded at 10 m/s and the
            // nodes start stacked 0.02 apart behind the ring.
            if (!primed) { primed = true; last = ring; vel = fwd * 10f; for (int i = 0; i < N; i++) pt[i] = ring - fwd * 0.02f * i; }
            // measure the head's motion since last frame
            Vector3 sample = (ring - last) / dt;
            last = ring;
            // This smoothing is frame-rate independent. At 60 fps each frame moves about 39% of
            // the way to the new sample.
            vel = Vector3.Lerp(vel, sample, 1f - Mathf.Exp(-dt * 30f));
            float spd = vel.magnitude;
            // flying only while the kunai is thrown
            float throwing = still ? 0f : 1f;
            // At 12.5 m/s, fly is 0.5.
            float fly = Mathf.Clamp01(spd / 25f) * throwing;   // full at 25 m/s

            // chain length: k * shrink, longer in flight
            float stretch = k * shrink * Mathf.Lerp(1f, FlyGrow, fly);
            // With k = 1, shrink = 1 and no flight, each link is 0.86 / 11 ≈ 0.078.
            float link = Len * stretch / (N - 1);
            // Presence starts at 0.35 and reaches full length about 0.039 s after launch.
            float presence = still ? 1f : Mathf.Clamp01((now - t0) / 0.06f + 0.35f); // grows in on launch

            // Below 1 m/s the velocity direction is unreliable, so the tag trails the blade's back
            // instead.
            Vector3 trail = spd > 1f ? -vel / spd : -fwd;
            Vector3 at = (Vector3.down + (-fwd) * 0.25f).normalized;   // hangs down, a little behind
            Vector3 dir = fly > 0.01f ? Vector3.Slerp(at, Vector3.Slerp(trail, Vector3.up, FlyLift), fly).normalized : at;
            // If dir is near vertical, its cross with up vanishes, so world right is used instead.
            Vector3 side = Vector3.Cross(dir, Vector3.up); side = side.sqrMagnitude > .01f ? side.normalized : Vector3.right;
            Vector3 flat = Vector3.Cross(side, dir).normalized;       // the wave's heave

            // Pull stays at 1 until the kunai sticks, then halves about every 0.32 s.
            float pull = stuckAt >= 0 ? Mathf.Exp(-(now - stuckAt) * 2.2f) : 1f;  // fades after it sticks
            pt[0] = ring;
            float tn = 1f - Mathf.Exp(-dt * (fly > 0.4f ? 60f : 9f));
            for (int i = 1; i < N; i++)
            {
                float s = i / (float)(N - 1);
                float freq = Freq * (fly > .3f ? 1f : .16f);
                // At rest the wave is 12% of full. Sticking adds a 90% burst that decays with
                // pull.
                float wave = Wave * k * s * (fly > .3f ? 1f : .12f + .9f * pull * (stuckAt >= 0 ? 1f : 0f));
                float ph = s * 7f - now * freq;
                Vector3 want = pt[i - 1] + (dir + flat * (Mathf.Cos(ph) * wave * 7f) * .22f + side * (Mathf.Sin(ph * .7f) * wave * .5f)).normalized * link * presence;
                pt[i] = fly > .4f ? want : Vector3.Lerp(pt[i], want, tn);   // fly instantly
                Vector3 seg = pt[i] - pt[i - 1]; float l = seg.magnitude;
                // Re-projecting here keeps every link exactly link * presence, whatever the lerp
                // above did.
                pt[i] = pt[i - 1] + (l > 1e-5f ? seg / l : dir) * link * presence;   // rigid: links never stretched
                // once it has stuck, the tag rests on the floor
                if (stuckAt >= 0 && Physics.Raycast(pt[i] + Vector3.up * .3f, Vector3.down, out var h, 0.34f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    pt[i].y = h.point.y + 0.04f;
            }
            var cam = Fx.Cam(); var toCam = cam ? cam.transform.position - ring : Vector3.up;
            for (int i = 0; i < N; i++)
            {
                // The end nodes use a one-sided difference.
                Vector3 tangent = pt[Mathf.Min(i + 1, N - 1)] - pt[Mathf.Max(i - 1, 0)];
                Vector3 normal = Vector3.Cross(tangent, toCam);
                normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : side;
                // The 0.35 amplitude times 57 gives a twist of about ±20 degrees.
                normal = Quaternion.AngleAxis((fly > .3f ? .35f * Mathf.Sin(i * .55f - now * 13f) : 0) * 57f, tangent) * normal; // the flick TWISTS it
                // narrow at the root
                float wid = Wide * stretch * .5f * (i == 0 ? .3f : 1f);
                v[i * 2] = pt[i] - normal * wid;
                v[i * 2 + 1] = pt[i] + normal * wid;
            }
            // The object stays where new GameObject put it, so world positions render as they are.
            mesh.vertices = v;       // the nodes sit in world space
            mesh.RecalculateNormals(); mesh.RecalculateBounds();   // its bounds must follow its points, or it gets culled
        }
    }
}
