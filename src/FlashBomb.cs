/*
 * Throws a small grey sphere in an arc from `from` to a landing point, then after `Fuse` seconds
 * turns it into a flash that lasts `Tuning.FlashSeconds`. `Begin` finds the landing point and
 * builds the sphere. `Tick` first moves the sphere along its arc. The first tick at or past `Fuse`
 * does the pop once: it registers a low light with `ShadowEnvironment`, adds a point `Light`, a
 * camera-facing core and four rays, and passes the light to `StretchedShadows`. Later ticks only
 * animate and fade that flash. `End` removes the low light and destroys the sphere's material.
 */
using RoR2;
using UnityEngine;
namespace ShikamaruMod {
// A tossed bomb that pops into a short-lived light which stretches nearby shadows.
public sealed class FlashBomb : ShadowTool {
  /// <summary>
  /// `Fuse` is the flight time in seconds. `StretchedShadows` reads `StripAlpha` as the peak
  /// opacity of its strips.
  /// </summary>
  public static float Fuse = 0.42f, TossDistance = 8f, StripAlpha = 0.62f;
  protected override float Life => Fuse + Tuning.FlashSeconds.Value;
  ShadowLowLight light;
  Transform ball;
  readonly Transform[] ray = new Transform[4];
  readonly Renderer[] rr = new Renderer[4];
  Vector3 land;
  bool popped;
  Light li;
  Transform core;
  MaterialPropertyBlock mpb;
  Renderer cr;
  Material mat;
  float nextSpark;
  protected override void Begin() {
    var target = from + dir * TossDistance;
    // If world geometry blocks the toss, the target moves 0.6 back along `dir` from the hit point,
    // so the bomb lands in front of the surface and not inside it.
    if (Physics.Linecast(from, target + Vector3.up, out var h, LayerIndex.world.mask,
        QueryTriggerInteraction.UseGlobal)) target = h.point - dir * 0.6f;
    // Probes for ground from 3 units above the target and rests the bomb 0.35 above it. If no
    // ground is found, the raw target is used.
    land = ShadowEnvironment.GroundUnder(target + Vector3.up * 3f, 25f, out var g)
      ? g + Vector3.up * 0.35f : target;
    ball = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
    // `CreatePrimitive` adds a collider, which is removed so the visual sphere has no physics.
    Object.Destroy(ball.GetComponent<Collider>());
    ball.SetParent(transform, false);
    ball.localScale = Vector3.one * 0.22f;
    // This material belongs to this bomb alone and is destroyed in `End`.
    mat = new Material(Rigs.Mat(""));
    mat.color = new Color(0.2f, 0.2f, 0.22f);
    ball.GetComponent<Renderer>().sharedMaterial = mat;
    transform.position = from;
  }
  protected override void Tick() {
    float t = Age;
    if (t < Fuse) {
      float u = t / Fuse;
      // The sine bump is zero at both ends, so the arc starts exactly at `from` and ends at
      // `land`. At u = 0.5 it is the midpoint raised 2.2 units.
      transform.position = Vector3.Lerp(from, land, u)
        + Vector3.up * Mathf.Sin(u * Mathf.PI) * 2.2f;
      ball.Rotate(0f, 0f, 900f * Time.deltaTime);
      ShikaFx.Glint(transform.position, 1);
      return;
    }
    transform.position = land;
    // `popped` makes this setup run only once. Every later tick skips straight to the animation.
    if (!popped) {
      popped = true;
      Snd.Sfx("FlashPop", gameObject);
      light = ShadowEnvironment.AddLowLight(
        this, land, Tuning.FlashRange.Value, Tuning.FlashStretch.Value,
        Tuning.FlashWidth.Value);
      ball.gameObject.SetActive(false);
      var lo = new GameObject("flash");
      lo.transform.SetParent(transform, false);
      lo.transform.localPosition = Vector3.up * 0.5f;
      li = lo.AddComponent<Light>();
      li.type = LightType.Point;
      li.range = Tuning.FlashRange.Value;
      li.color = new Color(1f, 0.97f, 0.9f);
      li.shadows = LightShadows.None;
      core = Fx.Quad(transform, ShikaFx.Flash, "core").transform;
      cr = core.GetComponent<Renderer>();
      for (int i = 0; i < ray.Length; i++) {
        ray[i] = Fx.Quad(transform, ShikaFx.Spike, "ray").transform;
        rr[i] = ray[i].GetComponent<Renderer>();
      }
      // One property block is shared by the core and every ray. Its colour is set again before
      // each `SetPropertyBlock`.
      mpb = new MaterialPropertyBlock();
      ShikaFx.Quad(ShikaFx.FlashSoft, land + Vector3.up * 1.1f, 3.2f, 0.14f,
                   0f, 1.3f, 0f, null, 1.8f);
      for (int i = 0; i < 4; i++)
        ShikaFx.Quad(ShikaFx.Spike, land + Vector3.up * 0.6f, 9f, 0.16f,
                     i * 45f + 11f, 1.3f, 0f, new Vector2(1f, 0.05f), 1.6f);
      ShikaFx.Glint(land + Vector3.up * 0.4f, 26);
      StretchedShadows.Show(this, light);
      Combat.Trace?.Invoke("FLASH_POP at=" + land.ToString("F1"));
    }
    float a = t - Fuse;
    // `fade` stays 1 until the last 0.7 s of `Life`, then falls linearly. With 0.35 s left it is
    // 0.5.
    float fade = Mathf.Clamp01((Life - t) / 0.7f);
    // Example: 0.25 s after the pop, decay = e^-2 ≈ 0.135.
    float decay = Mathf.Exp(-a * 8f);
    float flk = 0.82f + 0.18f * Mathf.PerlinNoise(Time.time * 27f, 3f);
    // At the moment of the pop the intensity is 8.4 times fade and flicker. It then settles toward
    // 2.4.
    li.intensity = (2.4f + 6f * Mathf.Exp(-a * 9f)) * fade * flk;
    var cam = Fx.Cam();
    var rot = cam ? cam.transform.rotation : Quaternion.identity;
    var o = land + Vector3.up * 0.35f;
    core.SetPositionAndRotation(o, rot);
    core.localScale = Vector3.one * (0.85f + 3.2f * decay) * fade * flk;
    mpb.SetColor("_TintColor", new Color(1f, 0.98f, 0.92f, fade));
    cr.SetPropertyBlock(mpb);
    for (int i = 0; i < ray.Length; i++) {
      float pu = Mathf.PerlinNoise(Time.time * 19f, i * 7.7f);
      // The four rays sit at 0°, 45°, 90° and 135° with about ±2° of jitter. The odd-numbered rays
      // are 0.62 times as long, which gives alternating long and short spikes.
      float len = (2.2f + 1.6f * pu + 5f * decay) * fade * (i % 2 == 0 ? 1f : 0.62f);
      ray[i].SetPositionAndRotation(o, rot * Quaternion.Euler(0f, 0f,
        i * 45f + 4f * (pu - 0.5f)));
      ray[i].localScale = new Vector3(len, 0.2f + 0.35f * decay, 1f);
      mpb.SetColor("_TintColor",
        new Color(1f, 0.93f, 0.74f, (0.55f + 0.35f * pu) * fade));
      rr[i].SetPropertyBlock(mpb);
    }
    // Adds a spark at most every 0.05 s, and only while `fade` is above 0.3.
    if (Time.time >= nextSpark && fade > 0.3f) {
      nextSpark = Time.time + 0.05f;
      ShikaFx.Glint(o, 1);
    }
  }
  protected override void End() {
    ShadowEnvironment.RemoveLowLight(light); light = null;
    if (mat) Object.Destroy(mat);
  }
}
}
