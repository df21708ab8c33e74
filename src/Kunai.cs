using System.Collections.Generic;
using EntityStates;
using HG;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace ShikamaruMod
{
    // Each throw is one M1 click. The animator clip is aligned to the *first*
    // throw after each exit, so every state plays its opening frame; a cancel
    // hands the window to the next state, which then aligns to its own
    // opening frame, so a chain plays each attack exactly as authored. A later
    // throw on the next beat must abort a longer clip, so Release always
    // works, and the fixed handoff times in Cancel are what carry the rhythm.
    public struct ThrowClip
    {
        public string clip;       // animation clip on the Stance layer
        public float start;       // clip time of the first throw of this attack
        public float hit;         // clip time of this throw
        public float end;         // window closes; past this, a hit retimes to land now
        public float tail;        // exit wind-down after the window
        public bool left;
        public ThrowClip(string c, float s, float h, float e, float t, bool l = false)
        {
            clip = c; start = s; hit = h; end = e; tail = t; left = l;
        }
    }

    public sealed partial class KunaiThrow : BaseSkillState
    {
        // kyuubi idle/walk; tail = clip time to resume after the throw fades
        public static ThrowClip[][] Ground = {
            // Left-Right-Left-Right, then back around from Left again; the
            // resume point is a frame where both hands are down.
            new[] {
                new ThrowClip("cmb00", 2.5f, 6f, 12.5f, 22f, false),
                new ThrowClip("cmb13", 3.5f, 8f, 14f, 26f, true),
                new ThrowClip("cmb14", 2.5f, 6f, 10f, 10f, false),
                new ThrowClip("cmb13", 3.5f, 8f, 14f, 26f, true),
            },
            new[] { new ThrowClip("cmb11", 1.5f, 5f, 11.5f, 20f, false), new ThrowClip("cmb10", 4f, 8f, 13.5f, 24f, true) },
        };
        public static ThrowClip[][] Air = {
            new[] { new ThrowClip("cma01", 2.5f, 6f, 8.5f, 22f, false), new ThrowClip("cma00", 2.5f, 6f, 8.5f, 22f, false) },
            new[] { new ThrowClip("itma0", 4f, 7f, 9f, 16f, false), new ThrowClip("cma03", 2.5f, 6f, 8.5f, 18f, true) },
        };
        public static float BaseDuration = 0.36f;
        public static float ReleaseFrac = 0.34f;

        // Consecutive clicks cycle: the same round reads as twin blades, not
        // one spiral the eye ends up in. The chain lives here, in one place,
        // so any way an attack starts, by combo, by chaining, or by a window
        // expiring between two fast clicks, advances the round correctly.
        private static readonly Dictionary<CharacterBody, KeyValuePair<int, float>> chain = new Dictionary<CharacterBody, KeyValuePair<int, float>>();

        public int step;
        public Vector3 aimPoint;
        public bool air;
        public bool tagged;          // this kunai carries the first-in-combo paper bomb

        private float duration;
        private float release;
        private bool thrown;
        private Gesture gest;
        private HeldKunai held;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Throws exactly once, on the first fixed tick at or past the release time. The flag
            // keeps later ticks and OnExit from throwing a second kunai.
            if (!thrown && fixedAge >= release) { thrown = true; Throw(); }
            // Only the authority ends the state. Other copies wait for the networked transition.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        // Palm end of the Te, or null if the rig is gone.
        private Transform VisualHand(CharVisual v) { return v ? Hand(v) : null; }

        private void Throw()
        {
            CharVisual v = CharVisual.Find(characterBody);
            // Without a visual rig or hand bone, the kunai spawns 0.4 m ahead of the body core.
            Vector3 from = v && Hand(v) ? Hand(v).position : characterBody.corePosition + characterDirection.forward * 0.4f;
            Vector3 feet = characterBody.corePosition;
            RaycastHit cut;
            // If world geometry lies between the feet and the hand, the spawn point moves to 0.1 m
            // short of the hit, on the feet side. This keeps the kunai from starting inside or
            // beyond a wall.
            if (Physics.Linecast(feet, from, out cut, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                from = cut.point - (from - feet).normalized * 0.1f;

            // The shown blade goes away before the real one launches, so the two never appear
            // together.
            if (held) held.Drop();
            KunaiFlight.Launch(characterBody, from, aimPoint, VisualHand(v), tagged);
            Snd.Sfx(KThrow.Next(), gameObject);
            Combat.Trace?.Invoke("M1_RELEASE rt=" + Time.realtimeSinceStartup.ToString("0.000"));
        }

        public override void OnExit()
        {
            // A state cut short after 60% of the release time still throws. One cut earlier throws
            // nothing.
            if (!thrown && fixedAge > release * 0.6f) { thrown = true; Throw(); }
            if (held) held.Drop();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Until the kunai leaves, only Skill priority or higher can interrupt. After that,
            // anything can.
            return thrown ? InterruptPriority.Any : InterruptPriority.Skill;
        }

        /// <summary>
        /// Step goes out as one byte, so values above 255 wrap. The write order here must match the
        /// read order in OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)step); w.Write(aimPoint); w.Write(air); w.Write(tagged); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); step = r.ReadByte(); aimPoint = r.ReadVector3(); air = r.ReadBoolean(); tagged = r.ReadBoolean(); }
    }

    // The blade shown between throws: a separate bone adds a roll the wrist
    // already carries, and kyuubi's own grip offset is what points the length
    // along the middle finger. So the parent is the hand — the same wrist the
    // wrapped-up thrown blade hangs from — and everything is measured with
    // that in mind, since this whole file retuned through its reflection.
    [DefaultExecutionOrder(31000)]
    public sealed class HeldKunai : MonoBehaviour
    {
        public static float Scale = 0.62f;      // world size, whatever the hand's own scale
        public static float Out = 0.07f;        // along the fingers, in the Te's own axis

        public static HeldKunai Show(Transform hand, float seconds, bool tagged = false)
        {
            if (!hand) return null;
            GameObject go = new GameObject("ShikamaruHeldKunai");
            HeldKunai k = go.AddComponent<HeldKunai>();
            k.hand = hand;
            k.until = Time.time + seconds;
            Mesh m = ShikaFx.Kunai(out Material mat);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.Off;

            go.transform.SetParent(hand, true);
            Vector3 s = hand.lossyScale;       // keep world size through whatever the rig's scale is
            // Dividing by the hand's lossy scale keeps the world size at Scale. With a hand at
            // 0.5, localScale is 1.24 and the world size 0.62. Only x is read, so this assumes
            // uniform scale. The 0.01 floor avoids dividing by zero.
            go.transform.localScale = Vector3.one * (Scale / Mathf.Max(0.01f, s.x));
            // Placed at once, so the first rendered frame already shows the blade on the hand.
            k.LateUpdate();

            if (tagged)
            {
                // The factor is the held size over the flight size, 0.62 / 1.15 ≈ 0.54.
                k.tag = KunaiTag.Make(go.transform, Scale / KunaiFlight.Scale);
                k.tag.still = true;
            }
            return k;
        }
        /// <summary>
        /// The check allows Drop on a blade that already destroyed itself.
        /// </summary>
        public void Drop() { if (this) Destroy(gameObject); }

        private Transform hand;
        private float until;
        private new KunaiTag tag;

        private void LateUpdate()
        {
            // The blade removes itself when the hand is gone or inactive, or when its time runs
            // out, so callers don't have to Drop it.
            if (!hand || !hand.gameObject.activeInHierarchy || Time.time > until) { Destroy(gameObject); return; }
            // The parent-to-hand bone vector serves as the finger line. hand.forward is the
            // fallback when there is no parent, and Vector3.forward when the vector has near-zero
            // length.
            Vector3 along = hand.parent ? hand.position - hand.parent.position : hand.forward;
            along = along.sqrMagnitude > 1e-6f ? along.normalized : Vector3.forward;
            transform.SetPositionAndRotation(hand.position + along * Out, Quaternion.LookRotation(along));
        }
    }

    // A thrown kunai: straight lines, metallic, real contact, sticks in what
    // it hits and burns on a timer. No hits are invented: a cast hits or not.
    [DefaultExecutionOrder(31000)]
    public sealed class KunaiFlight : MonoBehaviour
    {
        public static float Speed = 115f;      // m/s
        public static float Radius = 0.22f;
        public static float Scale = 1.15f;
        public static float StuckSeconds = 20f;
        public static float StuckFade = 0.6f;
        public static float HitSeconds = 0.5f;
        public static float FlightMax = 4f;
        public static int StuckMax = 40;
        private static readonly List<KunaiFlight> stuck = new List<KunaiFlight>();
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        public static void Launch(CharacterBody owner, Vector3 from, Vector3 to, Transform visHand = null, bool tagged = false)
        {
            GameObject go = new GameObject("ShikamaruKunai");
            KunaiFlight k = go.AddComponent<KunaiFlight>();
            k.owner = owner;
            k.visHand = visHand;
            k.prev = k.p = from;
            // A target within 0.5 m (squared 0.25) gives an unstable direction, so the owner's aim
            // direction is used instead.
            k.dir = (to - from).sqrMagnitude > 0.25f ? (to - from).normalized : (owner ? owner.inputBank.aimDirection : Vector3.forward);
            k.left = Tuning.M1Range.Value;
            k.server = NetworkServer.active;

            Mesh m = ShikaFx.Kunai(out Material mat);
            Transform v = new GameObject("mesh").transform;
            v.SetParent(go.transform, false);
            v.gameObject.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = v.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.Off;
            v.localScale = Vector3.one * Scale;
            k.mesh = v;
            k.born = Time.time;
            k.tagged = tagged;

            TrailRenderer tr = k.trail = go.AddComponent<TrailRenderer>();
            tr.time = 0.09f;
            tr.startWidth = 0.16f;
            tr.endWidth = 0f;
            tr.sharedMaterial = ShikaFx.Streak;
            tr.minVertexDistance = 0.2f;
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.textureMode = LineTextureMode.Stretch;
            go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(k.dir));
            if (tagged) k.tag = KunaiTag.Make(v, 1f);
        }

        private CharacterBody owner;
        private Vector3 p;
        private Vector3 prev;
        private Vector3 dir;
        private float left;
        private float born;
        private float stuckAt = -1f;
        private float scale0 = 1f;
        private float endAt = float.MaxValue;
        private bool server;
        private bool done;
        private bool world;
        private bool tagged;
        private new KunaiTag tag;
        private Transform mesh;
        private TrailRenderer trail;
        private Transform visHand;
        private Vector3 visOff;
        private bool visSet;
        private float visFrom;

        private void FixedUpdate()
        {
            if (done) return;
            // Hard ceiling even when nothing is hit and sphere casts never go
            // short: a looping kunai would otherwise wait forever. Once stuck,
            // the end time in LateUpdate takes over.
            if (Time.time - born > FlightMax) { Destroy(gameObject); return; }
            prev = p;
            // The step is clamped so total travel never exceeds the range budget. At 115 m/s and a
            // 0.02 s step, that is 2.3 m per tick.
            float step = Mathf.Min(left, Speed * Time.fixedDeltaTime);
            left -= step;
            // The cast starts 0.05 m back and reaches 0.05 m further, so a collider touching the
            // start point is still found.
            int n = Physics.SphereCastNonAlloc(p - dir * 0.05f, Radius, dir, hits, step + 0.05f,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            float best = float.MaxValue; HurtBox bestEnemy = null; Vector3 bestPoint = p;
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i].collider;
                if (!c) continue;
                HurtBox hb = c.GetComponent<HurtBox>();
                // A hurtbox counts only with a live owner that Combat.Target accepts. Any other
                // collider counts only if it is a non-trigger on the world layer.
                if (hb ? !owner || !Combat.Target(hb, owner)
                    : (c.isTrigger || (LayerIndex.world.mask & (1 << c.gameObject.layer)) == 0)) continue;
                // A world hit also needs a centreline ray. Otherwise the 0.22 m sphere grazing an
                // edge would stop the kunai.
                if (!hb && !Physics.Raycast(p, dir, step + 0.1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    continue;
                // The nearest valid hit wins. At distance 0 the cast began overlapping, so the
                // current position stands in for the point.
                if (hits[i].distance < best) { best = hits[i].distance; bestEnemy = hb; bestPoint = hits[i].distance > 0 ? hits[i].point : p; }
            }
            if (best < float.MaxValue)
            {
                p = bestPoint;
                Hit(bestEnemy);
            }
            else
            {
                p += dir * step;
                // Range ran out without a hit. The object is kept 0.1 s before it is destroyed.
                if (left <= 0) { done = true; Destroy(gameObject, 0.1f); }
            }
        }

        private void Hit(HurtBox hb)
        {
            done = true;
            stuckAt = Time.time;
            transform.position = p;
            ShikaFx.Impact(p, dir, hb);
            if (hb)
            {
                Snd.Sfx("KunaiHit", gameObject);
                // Only the server deals damage, and only while the owner exists. Effects, sound
                // and BombGuess run on every copy.
                if (server && owner)
                {
                    Combat.Source = "M1";
                    CharacterBody victim = hb.healthComponent.body;
                    // The paper-bomb count advances only when Deal reports that the damage landed.
                    if (Combat.Deal(owner, hb, p, Tuning.M1Damage.Value, Tuning.M1Proc.Value, owner.RollCrit(), dir * 250f) && victim)
                        PaperBombTag.KunaiHit(owner, victim);
                }
                BombGuess.Hit(owner, hb.healthComponent ? hb.healthComponent.body : null);
                if (tag) tag.Drop();         // the sheath goes in with the handle
                // Parented to the hurtbox so the kunai rides with the body until HitSeconds (0.5
                // s) ends it.
                transform.SetParent(hb.transform, true);
                Destroy(gameObject, HitSeconds);
                return;
            }
            Snd.Sfx("KunaiWall", gameObject);
            world = true;
            endAt = Time.time + StuckSeconds;
            if (tag) tag.Stuck();
            // Destroyed entries are pruned first so they don't count toward the cap.
            stuck.RemoveAll(k => !k);
            stuck.Add(this);

            // cap: the oldest of this caster's go first, together, then what
            // this hit just put over the line
            int mine = 0; KunaiFlight oldest = null;
            // The list is in stick order, so the first match is the oldest. Kunai already fading
            // are skipped, so each hit past 40 starts exactly one more fade.
            foreach (KunaiFlight k in stuck)
                if (k.owner == owner && k.endAt > Time.time + StuckFade)
                {
                    mine++;
                    if (!oldest) oldest = k;
                }
            if (mine > StuckMax && oldest) oldest.endAt = Time.time + StuckFade;
        }

        private void LateUpdate()
        {
            if (done)
            {
                if (!world) return;               // a hit one only waits out the body
                float rem = endAt - Time.time;    // on a shared clock, not its own
                if (rem <= 0) { Destroy(gameObject); return; }
                if (rem < StuckFade && mesh)
                {
                    // The mesh shrinks linearly through the last 0.6 s. At 0.3 s left, the scale
                    // is 1.15 × 0.5 = 0.575.
                    mesh.localScale = Vector3.one * (Scale * rem / StuckFade);
                    if (tag) tag.shrink = rem / StuckFade;
                }
                return;
            }
            // blend between the last two physics positions by how far into the
            // current fixed step this frame is, so it reads as smooth
            float a = Mathf.Clamp01((Time.time - Time.fixedTime) / Mathf.Max(0.0001f, Time.fixedDeltaTime));
            Vector3 vp = Vector3.Lerp(prev, p, a);
            // On the first frame the kunai records its offset from the visual hand, so it appears
            // to leave the hand. Offsets over 3 m are dropped.
            if (!visSet) { visSet = true; visFrom = left; if (visHand) { visOff = visHand.position - vp; if (visOff.sqrMagnitude > 3 * 3) visOff = Vector3.zero; } }
            // The hand offset fades over the first 16 m of flight. At 8 m, half of it remains.
            float k = Mathf.Clamp01(1f - (visFrom - left) / 16f);
            vp += visOff * k;
            // The kunai spins 1400 degrees per second about its flight axis.
            transform.SetPositionAndRotation(vp, Quaternion.LookRotation(dir) * Quaternion.Euler(0f, 0f, Time.time * 1400f));
        }
    }

    // The bomb guess is not tracking. The vanilla one waits until the hits
    // land to decide who is bombed, but the throw is not there afterwards: it
    // travels, hurts once when it arrives, and is gone. So the count is kept
    // to throws. Each kunai that leaves counts once, on the client and on the
    // server, and throws that have not hit yet are added in, so the guess and
    // the reception both see the one about to land.
    //
    // Two corrections to it, from play. An established mark sets the count
    // its own once it lands, and what was counted against the count for it
    // is cleared: left standing, it marks whoever matched it again, since
    // nothing marked resets it afterwards. One without a mark over it still
    // is, but only where the mark is not coming in the same burst.
    public static class BombGuess
    {
        private static readonly Dictionary<Key, Tally> map = new Dictionary<Key, Tally>();
        private struct Key { public CharacterBody o, v; }
        private sealed class Tally
        {
            public int hits;
            public float last;
            public readonly List<float> air = new List<float>();
            public float taggedAt = -9f;
        }
        private const float Flight = 0.75f;         // past this there is nothing hanging

        private static Tally Get(CharacterBody o, CharacterBody v)
        {
            Key k; k.o = o; k.v = v;
            Tally n;
            if (!map.TryGetValue(k, out n))
            {
                // Past 200 entries, pairs with a destroyed owner or victim are purged. Live pairs
                // are never removed.
                if (map.Count > 200)
                {
                    List<Key> dead = new List<Key>();
                    foreach (Key x in map.Keys) if (!x.o || !x.v) dead.Add(x);
                    foreach (Key x in dead) map.Remove(x);
                }
                map[k] = n = new Tally();
            }
            return n;
        }

        private static bool Bombed(CharacterBody o, CharacterBody v)
        {
            // The server reads the authoritative mark. A client reads the replicated buff.
            return NetworkServer.active ? PaperBombTag.Has(o, v) : v.HasBuff(ShikaBuffs.Bombed);
        }

        // One throw, one guess. Called once per kunai that leaves, from the
        // client that throws and the server that receives it.
        public static bool Throwing(CharacterBody o, CharacterBody v)
        {
            if (!o || !v || !v.healthComponent || !v.healthComponent.alive) return false;
            Tally n = Get(o, v);
            // Throws older than 0.75 s are forgotten, then this one is added, so air always
            // includes the current throw.
            n.air.RemoveAll(t => Time.time - t > Flight);
            n.air.Add(Time.time);
            if (Bombed(o, v)) return false;          // nothing counting against a thing marked
            int established = NetworkServer.active ? PaperBombTag.Count(o, v) : n.hits;
            // The tag fires on exact equality. With BombEvery 3, two landed hits plus this throw
            // give 3. Two landed hits plus two in the air give 4, so no tag. The 0.2 s gap stops
            // two tags in one burst.
            bool tag = established + n.air.Count == Tuning.BombEvery.Value && Time.time - n.taggedAt > 0.2f;
            if (tag) n.taggedAt = Time.time;
            Combat.Trace?.Invoke("KUNAI_TAG " + v.name + " hits=" + established + " air=" + n.air.Count + " tagged=" + tag);
            return tag;
        }

        public static void Hit(CharacterBody o, CharacterBody v)
        {
            if (!o || !v || !o.hasEffectiveAuthority && !NetworkServer.active) return;
            Tally n = Get(o, v);
            // Each landing retires the oldest throw still in the air.
            if (n.air.Count > 0) n.air.RemoveAt(0);
            if (Bombed(o, v)) { n.hits = 0; return; }
            // The count wraps at BombEvery, back to 0.
            if (++n.hits >= Tuning.BombEvery.Value) n.hits = 0;
        }
    }
}
