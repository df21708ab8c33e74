using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod
{
    // The start of a throw: where it goes, which beat of the round it is, and the pose.
    public sealed partial class KunaiThrow
    {
        public override void OnEnter()
        {
            base.OnEnter();
            duration = BaseDuration / Mathf.Max(0.1f, attackSpeedStat);
            release = duration * ReleaseFrac;
            StartAimMode(duration + 1f);
            CharVisual v = CharVisual.Find(characterBody);

            CharacterBody victim;
            if (isAuthority)
            {
                aimPoint = Aim(GetAimRay(), out victim);
                WallRun wall = GetComponent<WallRun>();
                // A throw from a wall run is a ground throw: he stands on the wall.
                air = characterMotor && !characterMotor.isGrounded && !(wall && wall.ViewRunning);
                // The next beat of the round while its window is open, else the round starts over.
                KeyValuePair<int, float> last;
                step = chain.TryGetValue(characterBody, out last) && Time.time <= last.Value ? (last.Key + 1) & 0xff : 0;
                if (chain.Count > 32)
                {
                    List<CharacterBody> dead = new List<CharacterBody>();
                    foreach (CharacterBody b in chain.Keys) if (!b) dead.Add(b);
                    foreach (CharacterBody b in dead) chain.Remove(b);
                }
                // The window closes the clip's own window after this throw's state ends.
                ThrowClip c = Clip(v);
                chain[characterBody] = new KeyValuePair<int, float>(step, Time.time + duration + Mathf.Max(0f, c.end - c.hit) / 30f);
                tagged = BombGuess.Throwing(characterBody, victim);
                Lines.Grunt(characterBody, "Atk" + (step % 3 + 1));
            }
            else if (NetworkServer.active)
            {
                // The server counts the throw too; what the thrower decided for the tag stands.
                Ray r = GetAimRay();
                if ((aimPoint - r.origin).sqrMagnitude > 0.01f) r.direction = (aimPoint - r.origin).normalized;
                Aim(r, out victim);
                BombGuess.Throwing(characterBody, victim);
            }

            if (v)
            {
                held = HeldKunai.Show(Hand(v), release + 0.2f, tagged);
                ThrowClip c = Clip(v);
                float atk = Mathf.Max(0.1f, attackSpeedStat);
                float tail = c.tail > c.end ? (c.tail - c.end) / 30f / atk : 0f;
                // The key pose lands on the release; in the air the legs follow the throw too.
                gest = new Gesture
                {
                    clip = c.clip, startF = c.start, hitF = c.hit, hitFrac = ReleaseFrac, endF = c.end,
                    tailF = c.tail, tailSeconds = tail, playSeconds = duration, duration = duration + tail + 0.04f,
                    fadeIn = 0.04f, fadeOut = 0.12f, airLegs = air, legsUntil = air ? duration : 0f
                };
                v.PlayGesture(gest, 0.06f);
            }
            Combat.Trace?.Invoke("M1_ENTER step=" + step + " air=" + air + " tagged=" + tagged + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
        }

        // Throwing hand of this beat's clip.
        private Transform Hand(CharVisual v)
        {
            return Clip(v).left ? v.HandL : v.HandR;
        }

        // This beat's clip: the ground or air table, the row of the rig family, the step around it.
        private ThrowClip Clip(CharVisual v)
        {
            ThrowClip[][] table = air ? Air : Ground;
            ThrowClip[] row = table[v && v.Genin && table.Length > 1 ? 1 : 0];
            return row[step % row.Length];
        }

        // What the aim ray meets first within the kunai's range, or the far point on it. An
        // enemy hurtbox in the way is the victim.
        private Vector3 Aim(Ray r, out CharacterBody victim)
        {
            victim = null;
            float range = Tuning.M1Range.Value, best = range;
            Vector3 point = r.GetPoint(range);
            foreach (RaycastHit h in Physics.RaycastAll(r, range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                Collider c = h.collider;
                if (!c || h.distance >= best) continue;
                HurtBox hb = c.GetComponent<HurtBox>();
                // His own hurtboxes and triggers that are not hurtboxes are looked through.
                if (hb ? hb.healthComponent == healthComponent : c.isTrigger || (LayerIndex.world.mask & (1 << c.gameObject.layer)) == 0) continue;
                best = h.distance;
                point = h.point;
                victim = hb && hb.healthComponent && Combat.Target(hb, characterBody) ? hb.healthComponent.body : null;
            }
            return point;
        }
    }
}
