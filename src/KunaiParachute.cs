/*
 * Launches a kunai that flies up to an apex, opens a cloth canopy there, and drifts down under it
 * while casting a shadow zone on the ground. `KunaiParachute.Position` is a pure function of age
 * that both `Begin` and `Tick` use. After the apex, each tick raycasts down from a point shifted
 * along the sun direction. It then moves one `ShadowEnvironment` zone there and calls
 * `ZoneLook.Place` to drape a disc mesh over the ground. `ChuteMesh` builds the canopy and its
 * cords from one shared grid topology, and `Flutter` reshapes the vertices each frame. `End`
 * removes the zone and the disc object.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace ShikamaruMod {
// Rises to an apex, then drifts down under a canopy whose shadow forms a zone
// on the ground below.
public sealed class KunaiParachute : ShadowTool {
  public static float RiseTime = 0.55f, Height = 16f, Forward = 8f,
                      DropSpeed = 1.7f, Sway = 0.35f;
  ShadowZone zone;
  public Vector3 Position(float age) {
    // The ease-out 1-(1-u)² puts the kunai three quarters of the way up at u = 0.5, so it slows as
    // it nears the apex.
    if (age < RiseTime) { float u = age / RiseTime;
      return Vector3.Lerp(from, apex, 1f - (1f-u)*(1f-u)); }
    float a = age - RiseTime;
    // The drop is capped at Height-2 below the apex. At a = 0 the sway term is (0, 0, 0), because
    // sin 0 = 0 and cos 0 - 1 = 0, so the descent starts exactly at the apex.
    return apex + Vector3.down * Mathf.Min(DropSpeed*a, Height - 2f)
      + dir * (a * 0.5f)
      + new Vector3(Mathf.Sin(a*1.1f), 0f, Mathf.Cos(a*0.9f) - 1f) * Sway;
  }
  protected override float Life => RiseTime + Tuning.ChuteSeconds.Value;
  float openAt = -1f;
  Transform kunai, canopy;
  Vector3 apex;
  protected override void Begin() {
    float rise = Height;
    // If a ceiling is within reach, the rise stops 1.5 below it, but never lower than 5. Example:
    // a ceiling 10 up gives rise 8.5 and a forward offset of min(8, 2.55) = 2.55.
    if (Physics.Raycast(from, Vector3.up, out var r, Height + 2f,
                        LayerIndex.world.mask, QueryTriggerInteraction.UseGlobal))
      rise = Mathf.Max(5f, r.distance - 1.5f);
    apex = from + Vector3.up * rise + dir * Mathf.Min(Forward, rise * 0.3f);
    // If the straight path to the apex is blocked, the apex moves 1.5 back from the hit, toward
    // `from`.
    if (Physics.Linecast(from, apex, out var h, LayerIndex.world.mask,
                         QueryTriggerInteraction.UseGlobal))
      apex = h.point - (apex - from).normalized * 1.5f;
    var km = ShikaFx.Kunai(out var kmat);
    kunai = new GameObject("kunai").transform;
    kunai.SetParent(transform, false);
    kunai.gameObject.AddComponent<MeshFilter>().sharedMesh = km;
    kunai.gameObject.AddComponent<MeshRenderer>().sharedMaterial = kmat;
    kunai.localScale = Vector3.one * 3f;
    canopy = ChuteMesh.Build(transform);
    canopy.gameObject.SetActive(false);
    Place();
  }
  void Place() { transform.position = Position(Age); }
  Renderer ground;
  Transform groundT;
  MaterialPropertyBlock mpb;
  protected override void Tick() {
    float a = Age;
    var p = Position(a);
    transform.position = p;
    transform.rotation = Quaternion.identity;
    bool pastApex = a >= RiseTime;
    // The kunai grows from the held size to 3 over the last 55% of the rise. At 72.5% of
    // `RiseTime` the blend is SmoothStep(0.5) = 0.5.
    kunai.localScale = Vector3.one
      * Mathf.Lerp(HeldKunai.Scale, 3f,
          Mathf.SmoothStep(0f, 1f,
            Mathf.Clamp01((a / RiseTime - 0.45f) / 0.55f)));
    // Before the apex the kunai points along its flight path and spins at 900°/s. Afterwards it
    // hangs point-down with a wobble of up to 7°.
    kunai.rotation = pastApex
      ? Quaternion.LookRotation(Vector3.down)
          * Quaternion.Euler(Mathf.Sin(a*2.2f)*7f, 0f, Mathf.Cos(a*1.8f)*7f)
      : Quaternion.LookRotation((apex - from).normalized)
          * Quaternion.Euler(0f, 0f, a * 900f);
    // `openAt` starts at -1 and works as a one-shot latch. The canopy opens, with its sound and
    // trace, on the first tick past the apex.
    if (pastApex && openAt < 0f) {
      openAt = Time.time;
      canopy.gameObject.SetActive(true);
      Snd.Sfx("ChuteOpen", gameObject);
      Combat.Trace?.Invoke("CHUTE_OPEN y=" + p.y.ToString("0.0"));
    }
    if (pastApex) {
      float inflate = Mathf.Clamp01((Time.time - openAt) / 0.22f);  // silk snaps taut
      float vanish = Mathf.Clamp01((Life - a) / 0.5f);
      // The width is a cubic ease-out with a small sine overshoot. At inflate = 0.5 it is 0.875 ×
      // 1.12 ≈ 0.98. `vanish` shrinks it over the last 0.5 s.
      float width = (1f - Mathf.Pow(1f - inflate, 3f))
        * (1f + 0.12f * Mathf.Sin(inflate * Mathf.PI)) * vanish;
      canopy.localScale = new Vector3(width,
        Mathf.Lerp(0.35f, 1f, inflate) * vanish, width);
      canopy.localPosition = Vector3.up * ChuteMesh.Cord;
      ChuteMesh.Flutter(canopy, a);
      canopy.rotation = Quaternion.Euler(
        Mathf.Sin(a * 1.3f) * 5f, a * 14f, Mathf.Cos(a * 1.05f) * 5f);
      // The canopy's shadow zone lands offset along the sun direction.
      var sun = ShadowEnvironment.SunDirection;
      // The offset grows 0.22 per unit of height above the launch point, up to 6. At 10 units up
      // it is 2.2.
      var lean = new Vector3(sun.x, 0f, sun.z)
                 * Mathf.Min(6f, (p.y - from.y) * 0.22f);
      if (Physics.Raycast(p + lean, Vector3.down, out var gh, 90f,
                          LayerIndex.world.mask, QueryTriggerInteraction.UseGlobal)) {
        // The radius reaches full size once inflate ≥ 0.83, and it starts shrinking once vanish <
        // 0.67. If the raycast misses, the zone keeps its last centre and radius.
        float r = Tuning.ChuteRadius.Value
                  * Mathf.Clamp01(inflate * 1.2f) * Mathf.Clamp01(vanish * 1.5f);
        if (zone == null) zone = ShadowEnvironment.AddZone(this, gh.point, r);
        zone.center = gh.point; zone.radius = r;
        ZoneLook.Place(ref groundT, transform, gh.point, gh.normal, r);
      }
    }
  }
  protected override void End() {
    ShadowEnvironment.RemoveZone(zone); zone = null;
    // `ZoneLook.Place` creates the disc object without a parent, so it has to be destroyed here
    // explicitly.
    if (groundT) Object.Destroy(groundT.gameObject);
  }
}
/// <summary>
/// A disc mesh of one centre vertex plus 5 rings of 28 vertices (141 in all), which `Drape` fits
/// over the ground around a centre.
/// </summary>
public sealed class ZoneLook : MonoBehaviour {
  const int Rings = 5, Segs = 28;
  Mesh mesh;
  Vector3[] v;
  float next;
  Vector3 lastC;
  float lastR;
  /// <summary>
  /// Creates the disc object on first use and stores it in `t`, so the caller's reference is reused
  /// on later calls.
  /// </summary>
  public static void Place(ref Transform t, Transform parent,
                           Vector3 c, Vector3 n, float r) {
    if (!t) { var o = new GameObject("ShikamaruZoneLook");
      t = o.transform; o.AddComponent<ZoneLook>().Init(); }
    t.GetComponent<ZoneLook>().Drape(c, r);
  }
  void Init() {
    mesh = new Mesh();
    mesh.MarkDynamic();
    v = new Vector3[1 + Rings*Segs];
    var uv = new Vector2[v.Length];
    var t = new List<int>();
    uv[0] = new(0.5f, 0.5f);
    for (int i = 0; i < Rings; i++)
      for (int j = 0; j < Segs; j++) {
        // The UV rings are spaced evenly, and the outer ring reaches the edge of the texture at
        // radius 0.5.
        float a = j * Mathf.PI * 2f / Segs, rr = (i + 1f) / Rings * 0.5f;
        uv[1 + i*Segs + j] = new(0.5f + Mathf.Cos(a)*rr,
          0.5f + Mathf.Sin(a)*rr);
      }
    for (int j = 0; j < Segs; j++) {
      int k = (j + 1) % Segs;
      // For each segment this emits one triangle of the centre fan, then two triangles for each
      // quad between neighbouring rings. `k` wraps the last segment back to 0.
      t.AddRange(new[] { 0, 1 + k, 1 + j });
      for (int i = 1; i < Rings; i++) {
        int a0 = 1 + (i-1)*Segs + j, a1 = 1 + (i-1)*Segs + k,
            b0 = 1 + i*Segs + j, b1 = 1 + i*Segs + k;
        t.AddRange(new[] { a0, a1, b0, a1, b1, b0 });
      }
    }
    mesh.vertices = v; mesh.uv = uv; mesh.triangles = t.ToArray();
    gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
    var mr = gameObject.AddComponent<MeshRenderer>();
    mr.sharedMaterial = ShikaFx.Zone;
    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    mr.receiveShadows = false;
  }
  void OnDestroy() { if (mesh) Object.Destroy(mesh); }
  public void Drape(Vector3 c, float r) {
    // Static landings would otherwise be rebuilt with an identical mesh on
    // every frame.
    if (Time.time < next &&
        (c - lastC).sqrMagnitude < 0.02f && Mathf.Abs(r - lastR) < 0.05f)
      return;
    next = Time.time + 0.06f; lastC = c; lastR = r;
    // Vertices are written in world space, so the transform stays at the origin.
    transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
    v[0] = OnGround(c);
    for (int i = 0; i < Rings; i++)
      for (int j = 0; j < Segs; j++) {
        float a = j * Mathf.PI * 2f / Segs, rr = (i + 1f) / Rings * r;
        var p = OnGround(c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr);
        var inner = i > 0 ? v[1 + (i-1)*Segs + j] : v[0];
        // If a vertex is more than 1.2 higher or lower than its inner neighbour, it takes the
        // neighbour's height, so the disc does not drop down ledges or climb walls.
        if (Mathf.Abs(p.y - inner.y) > 1.2f) p.y = inner.y;
        v[1 + i*Segs + j] = p;
      }
    mesh.vertices = v; mesh.RecalculateBounds();
  }
  /// <summary>
  /// Probes from 3 above to 5 below the point and lifts the hit 0.06 along the normal so the disc
  /// sits just above the ground. On a miss it keeps the input point lifted 0.06.
  /// </summary>
  static Vector3 OnGround(Vector3 p) =>
    Physics.Raycast(p + Vector3.up*3f, Vector3.down, out var h, 8f,
                    LayerIndex.world.mask, QueryTriggerInteraction.UseGlobal)
      ? h.point + h.normal * 0.06f
      : p + Vector3.up * 0.06f;
}
/// <summary>
/// Builds a canopy from a 15×15 grid spanning ±2.25 and four cords joining its corners to a hub
/// below.
/// </summary>
public static class ChuteMesh {
  public const float Cord = 1.75f;
  const int N = 15;            // 225 vertices
  const float Half = 2.25f;
  const float Crown = 0.95f;   // centre height
  const float Pull = 0.95f;    // corner droop toward the cords
  /// <summary>
  /// Holds each canopy's own vertex buffers and meshes, and destroys the meshes together with the
  /// canopy.
  /// </summary>
  public sealed class ClothState : MonoBehaviour {
    public readonly Vector3[] v = new Vector3[N * N];
    public readonly Vector3[] cv = new Vector3[4 * 8];
    public Mesh mesh, cords;
    void OnDestroy() {
      if (mesh) Object.Destroy(mesh);
      if (cords) Object.Destroy(cords);
    }
  }
  static Material cloth, cordMat;
  static int[] tri;
  static Vector2[] uv;
  /// <summary>
  /// The triangles, UVs and both materials are built once and shared by every canopy. A null `tri`
  /// is the marker that this has not happened yet.
  /// </summary>
  static void Ensure() {
    if (tri != null) return;
    uv = new Vector2[N * N];
    var t = new List<int>();
    for (int z = 0; z < N; z++)
      for (int x = 0; x < N; x++) {
        uv[z * N + x] = new(x / (float)(N-1), z / (float)(N-1));
        if (x < N - 1 && z < N - 1) {
          int a = z * N + x;
          // Two triangles per grid cell: 14×14 cells make 392 triangles.
          t.AddRange(new[] { a, a + N, a + 1, a + 1, a + N, a + N + 1 });
        }
      }
    tri = t.ToArray();
    cloth = new Material(Rigs.Mat("chute.png"));
    cloth.color = Color.white;
    if (cloth.HasProperty("_SpecularStrength"))
      cloth.SetFloat("_SpecularStrength", 0.02f);
    cordMat = new Material(Rigs.Mat(""));
    cordMat.color = new Color(0.22f, 0.19f, 0.14f);
  }
  public static Transform Build(Transform parent) {
    Ensure();
    var root = new GameObject("canopy").transform;
    root.SetParent(parent, false);
    var me = new Mesh { name = "ShikamaruCloth" };
    me.MarkDynamic();
    root.gameObject.AddComponent<MeshFilter>().sharedMesh = me;
    root.gameObject.AddComponent<MeshRenderer>().sharedMaterial = cloth;
    var cordObj = new GameObject("cords").transform;
    cordObj.SetParent(root, false);
    var cords = new Mesh { name = "ShikamaruCords" };
    cords.MarkDynamic();
    cordObj.gameObject.AddComponent<MeshFilter>().sharedMesh = cords;
    var cordRenderer = cordObj.gameObject.AddComponent<MeshRenderer>();
    cordRenderer.sharedMaterial = cordMat;
    cordRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    var d = root.gameObject.AddComponent<ClothState>();
    d.mesh = me;
    d.cords = cords;
    // `Shape` already fills the triangles when the mesh has none, so the later assignment only
    // sets the same array again.
    Shape(d, 0f);
    me.triangles = tri;
    return root;
  }
  public static void Flutter(Transform t, float age) {
    var d = t.GetComponent<ClothState>();
    if (d) Shape(d, age);
  }
  static void Shape(ClothState d, float t) {
    for (int z = 0; z < N; z++)
      for (int x = 0; x < N; x++) {
        // `nx` and `nz` run from -1 to 1. `bridge` is 1 only at the corners, and `peak` is 1 along
        // the edges.
        float nx = x / (float)(N-1) * 2f - 1f, nz = z / (float)(N-1) * 2f - 1f;
        float ax = Mathf.Abs(nx), az = Mathf.Abs(nz);
        float bridge = ax * az, peak = Mathf.Max(ax, az);
        float r2 = nx * nx + nz * nz;
        // The centre sits at height 0.95. At a corner the crown term is 0.95 × 0.16 ≈ 0.15, and
        // the droop of 0.95 pulls it down to about -0.8, toward the cords.
        float y = Crown * (1f - r2 * 0.42f)
                  - Pull * Mathf.Pow(bridge, 2.2f)
                  + 0.16f * peak * (1f - bridge)
                    * Mathf.Cos((ax > az ? nz : nx) * 2.2f);
        y += 0.10f * bridge * Mathf.Sin(
          (nx * Mathf.Sign(nz) - nz * Mathf.Sign(nx)) * 9f);
        // These are the only terms that depend on time, so they alone make the cloth flutter. Most
        // of the motion is at the edges, through the `peak²` weight.
        y += 0.075f * peak * peak * Mathf.Sin(
               t * 6.5f + nx * 3.1f + nz * 2.3f)
             + 0.03f * Mathf.Sin(t * 3.4f + nx * 5f - nz * 4f);
       float span = Half * (1f - 0.16f * bridge - 0.05f * (1f - peak));
        d.v[z * N + x] = new Vector3(nx*span, y, nz*span);
      }
    d.mesh.vertices = d.v;
    if (d.mesh.uv.Length != d.v.Length) d.mesh.uv = uv;
    if (d.mesh.triangles.Length == 0) d.mesh.triangles = tri;
    d.mesh.RecalculateNormals();
    d.mesh.RecalculateBounds();
    // The four corner vertices are the grid indices 0, 14, 210 and 224.
    var corners = new[] { 0, N - 1, N * (N-1), N * N - 1 };
    var hub = new Vector3(0f, -1.37f, 0f);
    for (int c = 0; c < 4; c++) {
      var a = d.v[corners[c]];
      var dir = (hub - a).normalized;
      var side = Vector3.Cross(dir, Vector3.up).normalized * 0.03f;
      var up = Vector3.Cross(dir, side).normalized * 0.03f;
      int o = c * 8;
      // Each cord is two crossed quads of 4 vertices each. The quads are 0.06 wide at the canopy
      // and taper to 0.036 at the hub.
      d.cv[o+0] = a - side; d.cv[o+1] = a + side;
      d.cv[o+2] = hub - side * 0.6f; d.cv[o+3] = hub + side * 0.6f;
      d.cv[o+4] = a - up; d.cv[o+5] = a + up;
      d.cv[o+6] = hub - up * 0.6f; d.cv[o+7] = hub + up * 0.6f;
    }
    d.cords.vertices = d.cv;
    if (d.cords.triangles.Length == 0) {
      // 8 quads × 2 triangles × 3 indices make 48 indices. Quad q uses vertices 4q to 4q+3.
      var ct = new int[8 * 3 * 2];
      for (int q = 0; q < 8; q++) {
        int b = q*4, o = q*6;
        ct[o+0] = b; ct[o+1] = b+1; ct[o+2] = b+2;
        ct[o+3] = b+1; ct[o+4] = b+3; ct[o+5] = b+2;
      }
      d.cords.triangles = ct;
    }
    d.cords.RecalculateNormals();
    d.cords.RecalculateBounds();
  }
}
}
