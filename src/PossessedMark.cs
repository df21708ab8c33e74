/*
 * Keeps a body under the control of one or more Possession holders. Add attaches this component,
 * adds the Possessed buff and pushes the body's "Body" state machine into ShadowHeld, retrying
 * every 0.2 s from FixedUpdate. Each server FixedUpdate, Mirror turns the first holder's mirrored
 * velocity and jump serial into a horizontal velocity. A CharacterMotor.PreMove hook writes that
 * velocity onto the motor after the original PreMove runs. ShadowHeld runs inside the held body:
 * it clears input and drift every fixed tick, forces the idle machines to Idle and drives walk
 * animation from measured displacement. Removing the last holder ends the mark, drops the buff and
 * returns the machine to its main state.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace ShikamaruMod {
    // Marks a possessed body, keeps it in the held state and mirrors the owner's movement and jumps.
    public sealed class PossessedMark : MonoBehaviour {
        /// <summary>
        /// Static, so the PreMove hook is installed once for all marks and is never removed.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// Lets the static hook find the mark for the motor it is moving. Add registers entries and
        /// OnDestroy removes them.
        /// </summary>
        private static readonly Dictionary<CharacterMotor, PossessedMark> motors = new Dictionary<CharacterMotor, PossessedMark>();
        /// <summary>
        /// Only holders[0] drives mirroring; the rest only keep the body possessed.
        /// </summary>
        private readonly List<Possession> holders = new List<Possession>();
        private CharacterMotor motor;
        /// <summary>
        /// Horizontal velocity the hook forces while Held. Mirror resets it to zero every call, so
        /// a skipped tick stops the body.
        /// </summary>
        private Vector3 mirror;
        private float riseUntil;
        /// <summary>
        /// Last jump serial already acted on; a jump fires only when the owner's serial differs.
        /// </summary>
        private int seenJump = -1;
        private Possession seenBy;
        private CharacterBody body;
        private EntityStateMachine machine;
        /// <summary>
        /// Fixed time of the next Hold retry. Zero makes FixedUpdate retry at once.
        /// </summary>
        private float nextTry;
        private bool buffed;
        public Vector3 FlyVelocity { get; private set; }
        /// <summary>
        /// True for 1.4 s after a mirrored jump, which lets ShadowHeld.Stop keep upward speed.
        /// </summary>
        public bool Rising { get { return Time.time < riseUntil; } }
        private bool Held { get { return machine && machine.state is ShadowHeld; } }
        /// <summary>
        /// Ledge probe tuning: the drop depth that still counts as floor, and extra look-ahead
        /// distance.
        /// </summary>
        public static float EdgeDrop = 10f;
        public static float EdgeAhead = 0.35f;

        private static void Hook() {
            if (hooked) return; hooked = true;
            // orig runs first, so this overwrites its horizontal result and keeps y for gravity
            // and jumps. It acts only on the server and only while the machine is in ShadowHeld.
            On.RoR2.CharacterMotor.PreMove += (orig, self, dt) => {
                orig(self, dt);
                PossessedMark m;
                if (motors.Count > 0 && NetworkServer.active && motors.TryGetValue(self, out m) && m && m.Held)
                    self.velocity = new Vector3(m.mirror.x, self.velocity.y, m.mirror.z);
            };
        }

        /// <summary>
        /// Recomputes mirror and FlyVelocity from holders[0]. Bosses and bodies not held get zero
        /// motion.
        /// </summary>
        private void Mirror() {
            mirror = FlyVelocity = Vector3.zero;
            Possession owner = holders.Count > 0 ? holders[0] : null;
            if (!owner || !Held || Possession.IsBoss(body)) return;
            // A new owner adopts its current serial, so a jump made before taking over is not
            // replayed.
            if (owner != seenBy) { seenBy = owner; seenJump = owner.MirrorJumpSerial; }
            // While the owner's mirroring is paused, jumps are marked as consumed so they do not
            // fire on resume.
            if (owner.MirrorHeld) { seenJump = owner.MirrorJumpSerial; return; }
            Vector3 v3 = owner.MirrorVelocity;
            Vector3 v = new Vector3(v3.x, 0f, v3.z);
            // Rotates the owner's move from the owner's facing to the possessed body's facing, so
            // "forward" stays forward for each.
            if (Possession.MirrorFacing && body.characterDirection && owner.body.characterDirection)
                v = Quaternion.FromToRotation(owner.body.characterDirection.forward, body.characterDirection.forward) * v;
            // Bodies without a CharacterMotor get the full 3D velocity, including y, which
            // ShadowHeld.Stop applies to rigidbody motors.
            if (!motor) { FlyVelocity = new Vector3(v.x, v3.y, v.z); return; }
            if (v != Vector3.zero) {
                Vector3 d = v.normalized;
                // Ledge probe. With a grounded body of radius 0.5 moving at (6,0,0), the ray
                // starts 0.5+0.35+0.6=1.45 m ahead and 1.2 m up, then casts 11.2 m down. If it
                // hits no world geometry, the step is cancelled. Airborne bodies cast 9 m further.
                if (!Physics.Raycast(body.footPosition + d * (Mathf.Max(0.4f, body.radius) + EdgeAhead + v.magnitude * 0.1f) + Vector3.up * 1.2f, Vector3.down,
                        EdgeDrop + 1.2f + (motor.isGrounded ? 0f : 9f), LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) v = Vector3.zero;
            }
            mirror = v;
            // ForceUnground stops ground snapping from cancelling the jump. The owner's MirrorJump
            // becomes the vertical speed.
            if (owner.MirrorJumpSerial != seenJump) {
                seenJump = owner.MirrorJumpSerial;
                if (motor.Motor) motor.Motor.ForceUnground(0.1f);
                motor.velocity = new Vector3(motor.velocity.x, owner.MirrorJump, motor.velocity.z);
                riseUntil = Time.time + 1.4f;
            }
        }

        /// <summary>
        /// False for a null body and for a leftover mark with no holders.
        /// </summary>
        public static bool IsPossessed(CharacterBody b) {
            PossessedMark m = b ? b.GetComponent<PossessedMark>() : null;
            return m && m.holders.Count > 0;
        }
        /// <summary>
        /// Reuses an existing mark. Only the first motor seen is registered, and duplicate holders
        /// are ignored. Clearing nextTry and calling Hold applies the state at once.
        /// </summary>
        public static void Add(CharacterBody v, Possession p) {
            PossessedMark m = v.GetComponent<PossessedMark>() ?? v.gameObject.AddComponent<PossessedMark>();
            m.body = v;
            if (!m.motor) { m.motor = v.characterMotor; if (m.motor) { Hook(); motors[m.motor] = m; } }
            if (!m.holders.Contains(p)) m.holders.Add(p);
            m.Buff(true);
            m.nextTry = 0f;
            m.Hold();
        }
        /// <summary>
        /// The mark ends only when its last holder is removed.
        /// </summary>
        public static void Remove(CharacterBody v, Possession p) {
            PossessedMark m = v ? v.GetComponent<PossessedMark>() : null;
            if (!m) return;
            m.holders.Remove(p);
            if (m.holders.Count == 0) m.End();
        }

        /// <summary>
        /// The buffed flag keeps the buff applied at most once per mark. Removal also checks
        /// HasBuff in case something else already stripped it.
        /// </summary>
        private void Buff(bool on) {
            if (!NetworkServer.active || !body || on == buffed) return;
            buffed = on;
            if (on) body.AddBuff(ShikaBuffs.Possessed);
            else if (body.HasBuff(ShikaBuffs.Possessed)) body.RemoveBuff(ShikaBuffs.Possessed);
        }
        private void Hold() {
            // Hold bails out before setting nextTry, so a failed precondition is checked again on
            // the very next tick.
            if (!NetworkServer.active || !body || Possession.IsBoss(body) || !body.hasEffectiveAuthority || !body.healthComponent || !body.healthComponent.alive) return;
            nextTry = Time.fixedTime + 0.2f;
            if (!machine) {
                // Prefers the machine SetStateOnHurt targets, then falls back to the machine named
                // "Body".
                SetStateOnHurt s = GetComponent<SetStateOnHurt>();
                machine = s ? s.targetStateMachine : null;
                if (!machine) machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            }
            if (!machine || machine.state is ShadowHeld) return;
            string n = machine.state != null ? machine.state.GetType().Name : "";
            // Death states are skipped, found by type or by a type name containing "Death", along
            // with frozen and teleporter-spawn states. Death interrupt priority then overrides
            // almost any other state.
            if (machine.state is EntityStates.GenericCharacterDeath || n.Contains("Death")) return;
            if (machine.state is EntityStates.FrozenState || machine.state is EntityStates.SpawnTeleporterState) return;
            machine.SetInterruptState(new ShadowHeld(), InterruptPriority.Death);
        }
        private void FixedUpdate() {
            if (!NetworkServer.active) return;
            // Destroyed Possession objects compare false in Unity and are pruned here.
            holders.RemoveAll(h => !h);
            if (holders.Count == 0) { End(); return; }
            // Periodic re-entry puts the body back in ShadowHeld if another state replaced it.
            if (Time.fixedTime >= nextTry) Hold();
            Mirror();
        }
        /// <summary>
        /// Returns to main only if ShadowHeld is still active, the body lives and no other state is
        /// queued. Destroy then runs OnDestroy.
        /// </summary>
        private void End() {
            Buff(false);
            if (machine && machine.state is ShadowHeld && body && body.healthComponent && body.healthComponent.alive && !machine.HasPendingState())
                machine.SetNextStateToMain();
            Destroy(this);
        }
        /// <summary>
        /// The object cast compares raw references, so the entry is still removed when the Unity
        /// motor is already destroyed.
        /// </summary>
        private void OnDestroy() { Buff(false); if ((object)motor != null) motors.Remove(motor); }
    }

    // Body-state hold: idle machines are forced to Idle, the model animation is calmed,
    // and walking animation follows the body's measured ground speed.
    public sealed class ShadowHeld : BaseState {
        /// <summary>
        /// Tried in order; the first state the Body layer has is used.
        /// </summary>
        private static readonly string[] IdleNames = { "Idle", "IdleLoop", "Idle1" };
        private static readonly string[] GestureLayers = { "Gesture, Override", "Gesture, Additive", "Gesture", "Gesture, Additive, Shiver" };
        /// <summary>
        /// HeldSpeed is the animator speed while standing. EaseRate is the maximum change in
        /// animator speed per second.
        /// </summary>
        public static float HeldSpeed = 0.2f, EaseRate = 5f;
        /// <summary>
        /// Machines from SetStateOnHurt that FixedUpdate keeps forcing into Idle.
        /// </summary>
        private EntityStateMachine[] idle;
        private Animator anim;
        private PossessedMark mark;
        private float speed;       // captured local ground speed
        private float animSpeed = 1f;
        private float yaw;
        private Vector3 lastAt;
        private bool primed;
        /// <summary>
        /// Stays -1 until the first Update scans parameters. Bit 1 marks isMoving, 2 walkSpeed, 4
        /// forwardSpeed, 8 rightSpeed.
        /// </summary>
        private int paramBits = -1;  // RoR2 walkspeed tree params
        private int pWalk, pForward, pRight;

        public override void OnEnter() {
            base.OnEnter();
            SetStateOnHurt sh = GetComponent<SetStateOnHurt>();
            idle = sh ? sh.idleStateMachine : null;
            anim = GetModelAnimator();
            // Saves the animator speed so OnExit can restore it.
            if (anim) { animSpeed = anim.speed; Calm(); }
            Stop(true);
        }

        // Cross-fade the Body layer to Idle (0.22s); fall back to IdleLoop/Idle1.
        // Gesture layers fade to their BufferEmpty states.
        private void Calm() {
            int bodyLayer = anim.GetLayerIndex("Body");
            if (bodyLayer >= 0)
                foreach (string nm in IdleNames) {
                    int h = Animator.StringToHash(nm);
                    if (anim.HasState(bodyLayer, h)) { anim.CrossFadeInFixedTime(h, 0.22f, bodyLayer); break; }
                }
            int empty = Animator.StringToHash("BufferEmpty");
            foreach (string lname in GestureLayers) {
                int l = anim.GetLayerIndex(lname);
                if (l >= 0 && anim.HasState(l, empty)) anim.CrossFadeInFixedTime(empty, 0.18f, l);
            }
        }


        /// <summary>
        /// On enter, horizontal speed is zeroed. Later calls keep it, since the PreMove hook
        /// supplies it.
        /// </summary>
        private void Stop(bool enter = false) {
            if (!mark) mark = GetComponent<PossessedMark>();
            bool rise = !enter && mark && mark.Rising;
            if (characterMotor) {
                // Keep vertical speed while rising from a mirrored jump; otherwise no upward drift.
                float y = characterMotor.velocity.y;
                // Without a rise, a grounded body gets y=0 and an airborne one only falls: y=+3
                // becomes 0, y=-5 stays -5.
                characterMotor.velocity = new Vector3(enter ? 0f : characterMotor.velocity.x,
                    rise ? y : (characterMotor.isGrounded ? 0f : Mathf.Min(0f, y)), enter ? 0f : characterMotor.velocity.z);
                characterMotor.rootMotion = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }
            // Only rigidbody movers use FlyVelocity; it is zero on enter or without a mark.
            Vector3 move = (!enter && mark) ? mark.FlyVelocity : Vector3.zero;
            if (rigidbodyMotor) rigidbodyMotor.moveVector = move;
            if (rigidbody && !rigidbody.isKinematic && !characterMotor) rigidbody.velocity = move;
            // Clears input so AI or player steering adds no movement.
            if (inputBank) inputBank.moveVector = Vector3.zero;
        }


        public override void Update() {
            base.Update();
            float dt = Time.deltaTime;
            if (dt <= 0f || !anim) return;

            Vector3 at = transform.position;
            // Parameter discovery runs once, and lastAt is seeded so the first speed sample is
            // zero.
            if (!primed) {
                primed = true;
                lastAt = at;
                paramBits = 0;
                foreach (AnimatorControllerParameter p in anim.parameters) {
                    if (p.name == "isMoving" && p.type == AnimatorControllerParameterType.Bool) paramBits |= 1;
                    else if (p.type == AnimatorControllerParameterType.Float)
                        switch (p.name) {
                            case "walkSpeed": paramBits |= 2; break;
                            case "forwardSpeed": paramBits |= 4; break;
                            case "rightSpeed": paramBits |= 8; break;
                        }
                }
            }
            // Moving 0.1 m in a 0.02 s frame gives 5 m/s.
            Vector3 raw = (at - lastAt) / dt;
            lastAt = at;
            raw.y = 0f;
            float rawM = raw.magnitude;
            if (rawM > 40f) rawM = 0f;                       // portal/warp jump, don't sprint-animate
            // Exponential smoothing at rate 9. At 60 fps each frame closes about 14% of the gap.
            speed = Mathf.Lerp(speed, rawM, 1f - Mathf.Exp(-dt * 9f));
            bool moving = speed > 0.7f;
            if ((paramBits & 1) != 0) anim.SetBool("isMoving", moving);
            if ((paramBits & 2) != 0) anim.SetFloat("walkSpeed", speed);
            // 12 is bits 4|8: either directional parameter is present.
            if ((paramBits & 12) != 0) {
                Vector3 fwd = characterDirection ? characterDirection.forward : transform.forward;
                Vector3 dir = speed > 0.1f && rawM > 0.01f ? raw / rawM : Vector3.zero;
                // Directional values reach full strength at 3 m/s.
                if ((paramBits & 4) != 0) anim.SetFloat("forwardSpeed", Vector3.Dot(dir, fwd) * Mathf.Clamp01(speed / 3f));
                if ((paramBits & 8) != 0) anim.SetFloat("rightSpeed", Vector3.Dot(dir, Vector3.Cross(Vector3.up, fwd)) * Mathf.Clamp01(speed / 3f));
            }
            // While moving with isMoving present, speed 5 and moveSpeed 7 give 5/7≈0.71, clamped
            // to 0.55–1.3. Otherwise it eases toward HeldSpeed.
            anim.speed = Mathf.MoveTowards(anim.speed,
                moving && (paramBits & 1) != 0 ? Mathf.Clamp(speed / Mathf.Max(3f, characterBody.moveSpeed), 0.55f, 1.3f) : HeldSpeed,
                EaseRate * dt);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // Only the authority drives movement and state changes.
            if (!isAuthority) return;
            Stop();
            if (idle != null && healthComponent && healthComponent.alive)
                foreach (EntityStateMachine m in idle)
                    if (m && m != outer && !(m.state is EntityStates.Idle)) m.SetNextState(new EntityStates.Idle());
            if (!healthComponent || !healthComponent.alive) return;
            // Leaves by itself once no holder remains, unless another state is already queued.
            if (!PossessedMark.IsPossessed(characterBody) && !outer.HasPendingState()) outer.SetNextStateToMain();
        }

        public override void OnExit() {
            if (anim) {
                // A near-zero saved speed, captured while the animator was paused, would freeze
                // it, so 1 is used instead.
                anim.speed = animSpeed > 0.05f ? animSpeed : 1f;
                // reset isMoving
                if ((paramBits & 1) != 0 && paramBits > 0) anim.SetBool("isMoving", false);
            }
            base.OnExit();
        }
        /// <summary>
        /// Only Death-priority interrupts can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
