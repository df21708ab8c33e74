/*
 * Combat helpers: target filtering, overlap queries that gather hurtboxes, and damage dealing,
 * plus the choke's camera reaction and a timing meter. Every gather (Capsule, Around, Box, Cone,
 * Front) goes through Target and shares one static 512-collider buffer, so each result must be
 * read before the next query. Deal is the single damage path and works on the server only. Blast
 * deals every hit at once, while BlastSpread hands its gathered list to a SpreadDealer that deals
 * PerStep hits per fixed frame and then destroys itself. Tracing is opt-in: while Trace is null,
 * ChokePerf, ChokeCam and Deal skip all their logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod {
    /// <summary>
    /// Begin returns 0 while tracing is off, so End then returns at once. Otherwise End adds up the
    /// cost of each frame and keeps the peak victim and vertex counts, reporting once per second of
    /// unscaled time.
    /// </summary>
    public static class ChokePerf {
        public static long Begin() { return Combat.Trace != null ? Stopwatch.GetTimestamp() : 0; }
        public static void End(long t0, int victimCount, int vertCount) {
            if (t0 == 0 || Combat.Trace == null) return;
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            sum += ms;
            if (ms > worst) worst = ms;
            frames++;
            if (victimCount > victims) victims = victimCount;
            if (vertCount > verts) verts = vertCount;
            // The first window only resets, because next starts at 0. A window with no victims is
            // dropped silently. Example: 50 frames totalling 10 ms print view=0.200ms.
            if (Time.unscaledTime >= next) {
                if (frames > 0 && next > 0 && victims > 0) Combat.Trace("CHOKE_PERF frames=" + frames + " view=" + (sum / frames).ToString("0.000") + "ms worstFrame=" + worst.ToString("0.00") + "ms victims=" + victims + " verts=" + verts);
                sum = worst = 0; victims = frames = verts = 0; next = Time.unscaledTime + 1f;
            }
        }
        private static double sum, worst;
        private static int frames, victims, verts;
        private static float next;
    }

    // The choke's camera reaction: an after-update hook on CameraTargetParams.Update that eases
    // the squeeze in and out, pulls the boom in, narrows the FOV and adds a light shake.
    public static class ChokeCam {
        /// <summary>
        /// At full squeeze, Fov degrees come off the field of view and the boom is shortened by the
        /// Pull fraction (0.07 = 7%). Shake is the rumble amplitude, and Kick is the amplitude of
        /// the release jolt.
        /// </summary>
        public static float Fov = 5f, Pull = 0.07f, Shake = 0.05f, ShakeFreq = 11f, Kick = 0.4f;
        /// <summary>
        /// Rates of the exponential easing toward the target; release (OutRate) is faster than
        /// build-up.
        /// </summary>
        public static float InRate = 6f, OutRate = 11f;
        static float traceNext;
        static bool hooked, active;
        static CameraTargetParams ctp;
        static CharacterBody body;
        static float k, target;
        static ShakeEmitter shaker;

        public static void Begin(CharacterBody b) {
            // Only the local, authoritative player's camera reacts; other calls do nothing.
            if (!b || !b.hasEffectiveAuthority || !b.isPlayerControlled) return;
            var p = b.GetComponent<CameraTargetParams>();
            if (!p) return;
            if (!hooked) {
                hooked = true;
                // Installed once and never removed. It runs after the game has computed its own
                // camera values, so the changes apply on top of them, and only for the tracked
                // params.
                On.RoR2.CameraTargetParams.Update += (orig, self) => { orig(self); if (ctp && self == ctp) After(); };
            }
            // The target restarts at 0 until Set is called, but k is kept, so a choke begun while
            // the last one is still easing out continues from the current level.
            body = b; ctp = p; target = 0f; active = true;
            KillShaker();
            // Parented to the body so it follows it. It starts at zero amplitude for up to 30 s,
            // and Set scales it.
            var go = new GameObject("ShikamaruChokeShake");
            go.transform.SetParent(b.transform, false);
            shaker = go.AddComponent<ShakeEmitter>();
            shaker.shakeOnStart = true;
            shaker.amplitudeTimeDecay = false;
            shaker.duration = 30f;
            shaker.radius = 80f;
            shaker.wave = new Wave { amplitude = 0f, frequency = ShakeFreq };
        }
        public static void Set(float squeeze) {
            target = Mathf.Clamp01(squeeze);
            // Amplitude grows with the square of the squeeze: 0.5 gives 0.05 × 0.25 = 0.0125.
            if (shaker) shaker.wave = new Wave { amplitude = Shake * target * target, frequency = ShakeFreq };
        }
        public static void Still() { if (shaker) shaker.wave = new Wave { amplitude = 0f, frequency = ShakeFreq }; }
        public static void End(bool snap) {
            target = 0f; active = false;
            KillShaker();
            // With snap, a separate 0.22 s jolt is added at the body's core.
            if (snap && body) ShakeEmitter.CreateSimpleShakeEmitter(body.corePosition, new Wave { amplitude = Kick, frequency = 13f }, 0.22f, 80f, true);
        }
        static void KillShaker() { if (shaker) UnityEngine.Object.Destroy(shaker.gameObject); shaker = null; }
        static void After() {
            // Frame-rate independent easing: at 60 fps with InRate 6, each frame closes 1 − e^−0.1
            // ≈ 9.5% of the gap.
            k = Mathf.Lerp(k, target, 1f - Mathf.Exp(-Time.deltaTime * (target > k ? InRate : OutRate)));
            // Once the choke has ended and the level has settled, the params are dropped so the
            // hook stops working on them.
            if (!active && k < 0.002f) { k = 0f; ctp = null; return; }
            // e = k^1.5, so the effect starts slower than the squeeze: k 0.5 gives about 0.354.
            float e = k * Mathf.Sqrt(k);
            // A ref, so the edits are written straight into the params' stored struct.
            ref var cam = ref ctp.currentCameraParamsData;
            cam.idealLocalCameraPos.value *= 1f - Pull * e;      // pull the boom in
            var rig = TacticalCamera.Rig(body);
            float baseFov = rig ? rig.baseFov : 60f;
            // The FOV may be only partly blended (alpha below 1), so it is first resolved against
            // the rig's base (60 without a rig), and alpha is then forced to 1. Example: base 60,
            // value 90, alpha 0.5 gives 75, and full squeeze makes it 70.
            float fov = Mathf.Lerp(baseFov, cam.fov.value, cam.fov.alpha);
            cam.fov.value = fov - Fov * e;
            cam.fov.alpha = 1f;
            // Throttled to two lines a second.
            if (Combat.Trace != null && Time.unscaledTime >= traceNext) {
                traceNext = Time.unscaledTime + 0.5f;
                Combat.Trace("CHOKE_CAM lean=" + e.ToString("0.00") + " fov=" + cam.fov.value.ToString("0.0")
                    + " (from " + fov.ToString("0.0") + ") boom=" + cam.idealLocalCameraPos.value.magnitude.ToString("0.00")
                    + " shake=" + (rig && rig.sceneCam ? ShakeEmitter.ComputeTotalShakeAtPoint(rig.sceneCam.transform.position).magnitude.ToString("0.000") : "?"));
            }
        }
    }

    public static class Combat {
        // One place that says "this thing may be hurt": a living combatant on a hostile team,
        // passing the friendly-fire rules.
        public static bool Target(HurtBox hurt, CharacterBody attacker) {
            if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive) return false;
            if (!attacker || !attacker.teamComponent) return false;
            if (hurt.healthComponent == attacker.healthComponent) return false;
            var victim = hurt.healthComponent.body;
            // The victim's team comes from its body, or from the hurtbox when there is no body.
            // The next line also rejects a hurtbox tagged with the attacker's team, so both must
            // differ.
            TeamIndex vt = victim && victim.teamComponent ? victim.teamComponent.teamIndex : hurt.teamIndex;
            if (vt == attacker.teamComponent.teamIndex) return false;
            if (hurt.teamIndex == attacker.teamComponent.teamIndex) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(hurt.healthComponent, attacker.teamComponent.teamIndex);
        }

        // The same test for a body rather than a hurtbox; the team comes from the body's team component.
        public static bool TargetBody(CharacterBody victim, CharacterBody attacker) {
            if (!victim || !attacker || victim == attacker) return false;
            if (!victim.healthComponent || !victim.healthComponent.alive) return false;
            if (!attacker.teamComponent) return false;
            // A body with no team component counts as None, which is hostile unless the attacker
            // is also None.
            TeamIndex vt = victim.teamComponent ? victim.teamComponent.teamIndex : TeamIndex.None;
            if (vt == attacker.teamComponent.teamIndex) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(victim.healthComponent, attacker.teamComponent.teamIndex);
        }

        // Sight check against the map geometry only (world layer).
        public static bool Visible(Vector3 a, Vector3 b) {
            // Triggers are ignored, and characters never block sight.
            return !Physics.Linecast(a, b, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        // Where to draw the line: the hitbox's surface point nearest the origin.
        public static Vector3 Point(HurtBox h, Vector3 from) {
            var col = h ? h.collider : null;
            // With no collider, the hurtbox's position is used; with no hurtbox at all, the origin
            // itself.
            if (!col) return h ? h.transform.position : from;
            return col.ClosestPoint(from);
        }

        // Capsule overlap over the entity hurtboxes. Adds each new target to `into` (one per
        // health component), skipping `exclude`; returns how many were added.
        public static int Capsule(CharacterBody attacker, Vector3 a, Vector3 b, float radius, List<HurtBox> into, HashSet<HealthComponent> exclude) {
            // Overlaps beyond the 512-slot buffer are dropped.
            int n = Physics.OverlapCapsuleNonAlloc(a, b, radius, buffer, RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            int added = 0;
            for (int i = 0; i < n; i++) {
                var h = buffer[i].GetComponent<HurtBox>();
                // exclude is dereferenced, so it must not be null.
                if (!Target(h, attacker) || exclude.Contains(h.healthComponent)) continue;
                bool dup = false;
                // Also dedupes against entries already in into from earlier calls.
                foreach (var e in into) if (e.healthComponent == h.healthComponent) { dup = true; break; }
                if (dup) continue;
                into.Add(h); added++;
            }
            return added;
        }

        // Every living enemy body in a sphere, deduped by health component, nearest-first.
        public static List<HurtBox> Around(CharacterBody attacker, Vector3 origin, float radius, bool sight = true) {
            var best = new Dictionary<HealthComponent, HurtBox>();
            int n = Physics.OverlapSphereNonAlloc(origin, radius, buffer, RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++) {
                var h = buffer[i].GetComponent<HurtBox>();
                if (!Target(h, attacker)) continue;
                var p = buffer[i].ClosestPoint(origin);
                // Points within 0.5 m of the origin skip the sight test.
                if (sight && (p - origin).sqrMagnitude > 0.25f && !Visible(origin, p)) continue;
                HurtBox cur;
                // For one health component, the hurtbox with the nearest point is kept; on a tie
                // the first one stays.
                if (best.TryGetValue(h.healthComponent, out cur) && (Point(h, origin) - origin).sqrMagnitude >= (Point(cur, origin) - origin).sqrMagnitude) continue;
                best[h.healthComponent] = h;
            }
            var list = new List<HurtBox>(best.Values);
            list.Sort((x, y) => (Point(x, origin) - origin).sqrMagnitude.CompareTo((Point(y, origin) - origin).sqrMagnitude));
            return list;
        }

        public static bool Deal(CharacterBody attacker, HurtBox hurt, Vector3 position, float coefficient, float proc, bool crit, Vector3 force, DamageType type = DamageType.Generic, GameObject inflictor = null, DamageColorIndex color = DamageColorIndex.Default, DamageSource damageSource = DamageSource.NoneSpecified) {
            // Clients always get false; Target is checked again so callers can't skip it.
            if (!NetworkServer.active || !Target(hurt, attacker)) return false;
            var di = new DamageInfo {
                attacker = attacker.gameObject,
                inflictor = inflictor ? inflictor : attacker.gameObject,
                damage = attacker.damage * coefficient,
                crit = crit,
                position = position,
                force = force,
                procCoefficient = proc,
                inflictedHurtbox = hurt,
                damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, damageSource),
                damageColorIndex = color
            };
            var hc = hurt.healthComponent;
            // Read only so the trace can report the health lost.
            float before = hc.combinedHealth;
            hc.TakeDamage(di);
            // On-hit effects only for hits the server accepted.
            if (!di.rejected) {
                GlobalEventManager.instance?.OnHitEnemy(di, hc.gameObject);
                GlobalEventManager.instance?.OnHitAll(di, hc.gameObject);
            }
            if (Trace != null)
                Trace("DAMAGE source=" + Source + " slot=" + damageSource
                    + " victim=" + (hc.body ? hc.body.name : hc.name)
                    + " team=" + (hc.body && hc.body.teamComponent ? hc.body.teamComponent.teamIndex.ToString() : "?")
                    + " coef=" + coefficient.ToString("0.00") + " loss=" + (before - hc.combinedHealth).ToString("0.0")
                    + " rejected=" + di.rejected);
            // True means the hit was accepted, not that health was lost.
            return !di.rejected;
        }
        /// <summary>
        /// A global label used only by the trace; each SpreadDealer sets it before every hit.
        /// </summary>
        public static string Source = "";
        public static Action<string> Trace;

        static readonly Collider[] buffer = new Collider[512];
        /// <summary>
        /// Static, so it applies to every SpreadDealer at once.
        /// </summary>
        public static int PerStep = 6;  // hits resolved per fixed frame

        public sealed class SpreadDealer : MonoBehaviour {
            public CharacterBody attacker;
            public Vector3 center;
            public float coef, proc, force, upward;
            public DamageType type;
            public bool crit;
            public string source;
            public DamageSource damageSource;
            public readonly List<HurtBox> targets = new List<HurtBox>();
            void FixedUpdate() {
                int done = 0;
                while (targets.Count > 0 && done < PerStep) {
                    // Taken from the front, so hits land nearest-first, in the order Around sorted
                    // them.
                    var h = targets[0]; targets.RemoveAt(0);
                    // Dead or missing targets don't use up one of the frame's slots.
                    if (!h || !h.healthComponent || !h.healthComponent.alive || !attacker) continue;
                    done++;
                    var p = Point(h, center);
                    Vector3 dir = (p - center);
                    dir.y = 0f;
                    // The push is horizontal plus lift; example: dir (1, 0, 0) with upward 0.35
                    // normalizes to about (0.944, 0.330, 0), times force.
                    dir = dir.sqrMagnitude < 0.01f ? Vector3.up : dir.normalized;
                    Source = source;
                    Deal(attacker, h, p, coef, proc, crit, (dir + Vector3.up * upward).normalized * force, type, null, DamageColorIndex.Default, damageSource);
                }
                // Destroys itself when the list is empty or the attacker is gone; in the second
                // case the remaining targets are dropped.
                if (targets.Count == 0 || !attacker) Destroy(gameObject);
            }
        }

        // Blast: every target in the sphere is hit once, pushed outward with some lift.
        // `once` skips health components already hit. Returns how many hits landed.
        public static int Blast(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force, DamageType type = DamageType.Generic, HashSet<HealthComponent> once = null, GameObject inflictor = null, float upward = 0.35f, DamageSource damageSource = DamageSource.NoneSpecified, bool sight = true) {
            if (!NetworkServer.active || !attacker) return 0;
            // One crit roll decides the whole blast.
            bool crit = attacker.RollCrit();
            int n = 0;
            foreach (var h in Around(attacker, center, radius, sight)) {
                // A health component is recorded in once even if Deal then rejects the hit.
                if (once != null && !once.Add(h.healthComponent)) continue;
                Vector3 p = Point(h, center);
                Vector3 dir = (p - center);
                dir.y = 0f;
                dir = dir.sqrMagnitude < 0.01f ? Vector3.up : dir.normalized;
                if (Deal(attacker, h, p, coefficient, proc, crit, (dir + Vector3.up * upward).normalized * force, type, inflictor, DamageColorIndex.Default, damageSource)) n++;
            }
            return n;
        }

        // The same blast, but the hits are dealt a few per fixed frame by a SpreadDealer.
        // The targets are gathered now; returns how many were found.
        public static int BlastSpread(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force, DamageType type = DamageType.Generic, float upward = 0.35f, string source = null, DamageSource damageSource = DamageSource.NoneSpecified) {
            if (!NetworkServer.active || !attacker) return 0;
            var targets = Around(attacker, center, radius);
            if (targets.Count == 0) return 0;
            var d = new GameObject("ShikamaruBlastSpread").AddComponent<SpreadDealer>();
            // With no source given, this takes Source as it stands at the time of the call.
            d.attacker = attacker; d.center = center; d.coef = coefficient; d.proc = proc; d.force = force; d.type = type; d.upward = upward; d.crit = attacker.RollCrit(); d.source = source ?? Source; d.damageSource = damageSource;
            d.targets.AddRange(targets);
            return targets.Count;
        }

        // The nearest hit along the ray: a valid target hurtbox or any other surface, skipping
        // other hurtboxes and the owner's own colliders. `true` = something was hit; `best` is it.
        static readonly RaycastHit[] rayHits = new RaycastHit[32];
        public static bool AimHit(Ray ray, CharacterBody owner, float range, out RaycastHit best, bool entities = true) {
            best = default;
            float near = float.MaxValue;
            int mask = RoR2.LayerIndex.world.mask | (entities ? RoR2.LayerIndex.entityPrecise.mask : 0);
            // The returned hits aren't sorted, so the loop keeps the nearest itself; only the
            // first 32 hits are seen.
            int n = Physics.RaycastNonAlloc(ray, rayHits, range, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                var h = rayHits[i];
                if (h.distance >= near || !h.collider) continue;
                var hurt = h.collider.GetComponent<HurtBox>();
                if (hurt) {
                    // Hurtboxes that aren't valid targets, such as allies or the owner, are passed
                    // through and never block.
                    if (!Target(hurt, owner)) continue;
                } else {
                    if (owner && h.collider.transform.IsChildOf(owner.gameObject.transform)) continue; // your own body blocks nothing
                }
                best = h;
                near = h.distance;
            }
            return near < float.MaxValue;
        }

        /// <summary>
        /// Clears into first and fills it with one hurtbox per health component; returns how many.
        /// </summary>
        public static int Box(CharacterBody attacker, Vector3 center, Vector3 half, Quaternion rot, Dictionary<HealthComponent, HurtBox> into) {
            into.Clear();
            int n = Physics.OverlapBoxNonAlloc(center, half, buffer, rot, RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++) {
                var h = buffer[i].GetComponent<HurtBox>();
                if (!Target(h, attacker)) continue;
                // The bullseye wins: where several hurtboxes share one health component,
                // a later non-bullseye hurtbox must not replace the one already kept.
                if (into.ContainsKey(h.healthComponent) && !h.isBullseye) continue;
                into[h.healthComponent] = h;
            }
            return into.Count;
        }

        // Every target in the facing cone; targets closer than 2.5 m count whatever the angle.
        public static List<HurtBox> Cone(CharacterBody attacker, Vector3 origin, Vector3 dir, float range, float halfAngle, bool sight = false) {
            var list = new List<HurtBox>();
            dir = dir.normalized;
            // Example: a 45° half-angle gives cos ≈ 0.707.
            float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            foreach (var h in Around(attacker, origin, range, sight)) {
                // Within the cone by the nearest point, not the center.
                Vector3 p = Point(h, origin) - origin;
                float m = p.magnitude;
                // The 0.01 floor prevents a division by zero at very close range.
                if (m >= 2.5f && Vector3.Dot(p / Mathf.Max(0.01f, m), dir) < cos) continue;
                list.Add(h);
            }
            return list;
        }

        // Every target in a flat forward cone whose nearest point lies within the height band
        // [minUp, maxUp] above the origin and within range; targets closer than 2 m count whatever the angle.
        public static List<HurtBox> Front(CharacterBody attacker, Vector3 origin, Vector3 fwd, float range, float halfAngle, float minUp, float maxUp) {
            // The overlap sphere sits at the band's middle and reaches the range with the full band height.
            var list = new List<HurtBox>();
            fwd.y = 0f;
            fwd = fwd.normalized;
            float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            var z = (minUp + maxUp) * 0.5f;
            // Example: range 10 and band 0..4 give √(100 + 4) ≈ 10.2.
            float reach = Mathf.Sqrt(range * range + (maxUp - minUp) * (maxUp - minUp) * 0.25f);
            foreach (var h in Around(attacker, origin + Vector3.up * z, reach, false)) {
                // Measured from the origin, not from the raised sphere center.
                Vector3 p = Point(h, origin) - origin;
                float up = p.y;
                p.y = 0f;
                float dist = p.magnitude;
                if (up < minUp || up > maxUp) continue;
                if (dist > range) continue;
                if (dist >= 2f && Vector3.Dot(p / Mathf.Max(0.01f, dist), fwd) < cos) continue;
                list.Add(h);
            }
            return list;
        }

        // Floor under a point: cast straight down from 3 m above it; the point itself if nothing is hit.
        public static Vector3 Ground(Vector3 p, float down = 60f) {
            RaycastHit hit;
            // The cast starts 3 m up, so with the default 60 it reaches 57 m below p.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out hit, down, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point : p;
        }

        // Floor under a point, cast from 1.5 m above it; false (and the point itself) if nothing is hit.
        public static bool TryGround(Vector3 p, float down, out Vector3 g) {
            RaycastHit hit;
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out hit, down, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                { g = hit.point; return true; }
            g = p; return false;
        }
        // "Heavy": a champion, a boss, or a body of at least 700 mass.
        public static bool IsHeavy(CharacterBody b) {
            // The 700 threshold applies to either the motor's mass or the rigidbody's mass.
            return b && (b.isChampion || b.isBoss
                || (b.characterMotor && b.characterMotor.mass >= 700f) || (b.rigidbody && b.rigidbody.mass >= 700f));
        }
        // The body's mass from its motor or rigidbody; 100 if it has neither.
        public static float Mass(CharacterBody b) { return b.characterMotor ? b.characterMotor.mass : (b.rigidbody ? b.rigidbody.mass : 100f); }
    }
}
