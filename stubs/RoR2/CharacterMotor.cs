// Stand-in for the game's RoR2.CharacterMotor: each fixed step PreMove (through the
// On.RoR2.CharacterMotor.PreMove hook chain) turns velocity toward moveDirection * moveSpeed and
// adds gravity; then the kinematic motor moves the capsule through the stand-in physics.
using System;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    [RequireComponent(typeof(KinematicCharacterMotor))]
    public class CharacterMotor : BaseCharacterController
    {
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool isFlying;
        public bool disableAirControlUntilCollision;

        [NonSerialized] public Vector3 velocity;
        [NonSerialized] public Vector3 rootMotion;
        [NonSerialized] public Vector3 moveDirection;
        [NonSerialized] public int jumpCount;

        [NonSerialized] private CharacterBody body;

        public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;
        public bool hasEffectiveAuthority => ActorUtil.HasEffectiveAuthority(gameObject);
        public float walkSpeed => body ? body.moveSpeed : 7f;
        public float acceleration => body ? body.acceleration : 80f;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (!Motor) Motor = GetComponent<KinematicCharacterMotor>();
            if (!Motor) Motor = gameObject.AddComponent<KinematicCharacterMotor>();
            Motor.CharacterController = this;
            if (!Motor.Capsule) Motor.Capsule = GetComponent<CapsuleCollider>();
            // The stage's geometry is on the world layer; characters pass through each other.
            Motor.CollidableLayers = LayerIndex.world.mask;
        }

        private void FixedUpdate()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!Motor) return;
            float dt = Time.fixedDeltaTime;
            if (hasEffectiveAuthority) PreMove(dt);
            bool wasGrounded = isGrounded;
            Vector3 move = velocity;
            if (rootMotion != Vector3.zero && dt > 0f) { move += rootMotion / dt; rootMotion = Vector3.zero; }
            Vector3 after = Motor.Simulate(move, dt);
            velocity = after - (move - velocity);
            // Landing gives the jumps back.
            if (isGrounded && !wasGrounded)
            {
                jumpCount = 0;
                disableAirControlUntilCollision = false;
            }
        }

        // Runs the hook chain; the last link is the motor's own acceleration and gravity.
        public void PreMove(float deltaTime) => On.RoR2.CharacterMotor.RunPreMove(this, deltaTime, OrigPreMove);

        private static void OrigPreMove(CharacterMotor self, float deltaTime) => self.PreMoveBody(deltaTime);

        private void PreMoveBody(float deltaTime)
        {
            float speed = walkSpeed;
            float accel = acceleration;
            bool grounded = isGrounded;
            if (!grounded && !isFlying) accel *= disableAirControlUntilCollision ? 0f : airControl;
            Vector3 target = moveDirection * speed;
            if (isFlying)
            {
                velocity = Vector3.MoveTowards(velocity, target, accel * deltaTime);
                return;
            }
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 flatTarget = new Vector3(target.x, 0f, target.z);
            flat = Vector3.MoveTowards(flat, flatTarget, accel * deltaTime);
            float y = velocity.y;
            if (!grounded) y += Physics.gravity.y * deltaTime;
            velocity = new Vector3(flat.x, y, flat.z);
        }

        // Knock-back: a force over mass; a strong upward part ungrounds.
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            Vector3 dv = force / mass;
            if (isGrounded && !alwaysApply && dv.y < 0f) dv.y = 0f;
            if (dv.y > 0f && Motor) Motor.ForceUnground();
            velocity += dv;
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        // A wall hit gives air control back.
        internal void OnMovementHit() { disableAirControlUntilCollision = false; }
    }
}
