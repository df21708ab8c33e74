/*
 * Draws flat ink strips on the ground for bodies near a flash bomb's light. `Show` builds the
 * object, and `Start` registers `Draw` with `LateDraw`. Every 0.1 s, `Draw` rescans the bodies,
 * keeping one `Strip` per body and dropping the rest. Each draw then rebuilds a combined mesh
 * through `InkMesh`. Once the bomb or its light is gone, the strips fade for 0.25 s and the object
 * destroys itself.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
namespace ShikamaruMod {
// Ground-hugging shadow strips drawn for bodies lit by a flash bomb.
public sealed class StretchedShadows : MonoBehaviour {
  public static void Show(FlashBomb bomb, ShadowLowLight l) {
    var o = new GameObject("ShikamaruStretchedShadows");
    var s = o.AddComponent<StretchedShadows>();
    s.bomb = bomb;
    s.light = l;
    s.mesh = new Mesh { name = "ShikamaruStrips" };
    s.mesh.MarkDynamic();
    o.AddComponent<MeshFilter>().sharedMesh = s.mesh;
    var mr = o.AddComponent<MeshRenderer>();
    mr.sharedMaterial = InkMesh.Mat;
    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    mr.receiveShadows = false;
  }
  /// <summary>
  /// `N` is the number of sections per strip. `Max` is the largest number of bodies counted in one
  /// scan.
  /// </summary>
  const int N = 9, Max = 24;
  ShadowLowLight light;
  FlashBomb bomb;
  Mesh mesh;
  readonly InkMesh im = new InkMesh();
  sealed class Strip {
    public CharacterBody b;
    public readonly Vector3[] p = new Vector3[N];
    public Vector3 dir;
    public float next, born, half, len;
    public bool seen, ok;
  }
  readonly Dictionary<CharacterBody, Strip> map = new Dictionary<CharacterBody, Strip>();
  readonly List<CharacterBody> dead = new List<CharacterBody>();
  float nextScan, endAt = -1f;
  void OnDestroy() {
    LateDraw.Remove(this);
    if (mesh) Object.Destroy(mesh);
  }
  void Start() => LateDraw.Add(this, Draw);
  void Draw() {
    float t = Time.time;
    bool live = bomb && light != null && light.active;
    // `endAt` latches the first moment the light is no longer live, and it is never reset
    // afterwards.
    if (!live && endAt < 0f) endAt = t;
    // Example: 0.125 s after `endAt`, `end` is 0.5.
    float end = endAt < 0f ? 1f : 1f - Mathf.Clamp01((t - endAt) / 0.25f);
    if (end <= 0f) { Object.Destroy(gameObject); return; }
    if (live && t >= nextScan) {
      nextScan = t + 0.1f;
      foreach (var s in map.Values) s.seen = false;
      var src = bomb.Owner;
      int n = 0;
      foreach (var b in CharacterBody.readOnlyInstancesList) {
        if (n >= Max || !src || !Possession.CanPossess(src, b)) continue;
        // The range check uses horizontal distance only, because the height difference is zeroed
        // out.
        var to = b.corePosition - light.position; to.y = 0;
        if (to.sqrMagnitude > light.range * light.range) continue;
        n++;
        if (!map.TryGetValue(b, out var s))
          map[b] = s = new Strip { b = b, born = t };
        s.seen = true;
      }
      dead.Clear();
      // A strip is dropped if its body was destroyed or not seen in this scan. The keys are
      // collected first because a dictionary cannot be modified while it is enumerated.
      foreach (var kv in map)
        if (!kv.Key || !kv.Value.seen) dead.Add(kv.Key);
      foreach (var b in dead) map.Remove(b);
    }
    im.Clear();
    float flicker = 0.9f + 0.1f * Mathf.PerlinNoise(t * 21f, 1f);
    foreach (var s in map.Values) {
      if (!s.b) continue;
      if (live) {
        // Strips are resampled only while live. After that they keep their last points and fade in
        // place.
        s.ok = ShadowEnvironment.NodeOf(s.b, out var n) && n.flash;
        if (s.ok) { s.dir = n.dir; s.len = n.length;
          s.half = Mathf.Min(n.radius, 2.4f);
          for (int i = 0; i < N; i++) {
            var q = n.foot + n.dir * (s.len * i / (N-1f));
            s.p[i] = Physics.Raycast(q + Vector3.up*2.5f, Vector3.down, out var h, 7f,
                       LayerIndex.world.mask, QueryTriggerInteraction.UseGlobal)
              ? h.point : q;
          } }
      }
      if (!s.ok) continue;
      // The strip grows out from the foot over 0.16 s. At 0.08 s, grow is 0.5, so sections up to f
      // = 0.5 (five of nine) are drawn.
      float grow = Mathf.Clamp01((t - s.born) / 0.16f);
      var cross = Vector3.Cross(Vector3.up, s.dir);
      int prev = -1;
      for (int i = 0; i < N; i++) {
        float f = i / (N-1f);
        if (f > grow + 0.12f) break;
        // The width widens from half at the foot to full by f ≈ 0.63. The last section is narrowed
        // to 0.55.
        float rr = s.half * Mathf.Lerp(0.5f, 1.02f, Mathf.Min(1f, f * 1.6f))
                   * (i == N-1 ? 0.55f : 1f);
        // The opacity falls quadratically to 3% at the tip.
        float a = FlashBomb.StripAlpha * end * flicker * (1f - 0.97f*f*f);
        int v = im.Section(s.p[i] + Vector3.up*0.05f, cross, rr, rr, 0.22f, 0f, a);
        // Links each section to the previous one so the strip forms one continuous ribbon.
        if (prev >= 0) im.Link(prev, v);
        prev = v;
      }
    }
    im.Apply(mesh);
  }
}
}
