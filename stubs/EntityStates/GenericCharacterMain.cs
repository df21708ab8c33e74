// Stand-in for the game's EntityStates.GenericCharacterMain and GenericCharacterDeath: the main
// body state (input bank -> motor and direction, jumps, skill buttons) and the death state.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class GenericCharacterMain : BaseState
    {
        protected Vector3 moveVector;
        protected Vector3 aimDirection;
        protected bool jumpInputReceived;
        protected bool hasCharacterMotor;
        protected bool hasCharacterDirection;
        protected bool hasCharacterBody;
        protected bool hasInputBank;
        protected bool hasSkillLocator;

        public override void OnEnter()
        {
            base.OnEnter();
            hasCharacterMotor = characterMotor;
            hasCharacterDirection = characterDirection;
            hasCharacterBody = characterBody;
            hasInputBank = inputBank;
            hasSkillLocator = skillLocator;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        /// <summary>
        /// Unlike the game's state, this one reads no sprint input, so it never starts sprinting. A
        /// skill that cancels sprinting is the only thing in this state that changes isSprinting.
        /// </summary>
        protected virtual void GatherInputs()
        {
            if (!hasInputBank) return;
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived |= inputBank.jump.justPressed;
        }

        protected virtual void HandleMovements()
        {
            if (hasCharacterMotor) characterMotor.moveDirection = moveVector;
            if (hasCharacterDirection)
            {
                // Faces the aim while aiming, else the walk direction.
                if (hasCharacterBody && characterBody.aimTimer > 0f)
                {
                    Vector3 flat = aimDirection;
                    flat.y = 0f;
                    characterDirection.moveVector = flat.sqrMagnitude > 0f ? flat.normalized : moveVector;
                }
                else characterDirection.moveVector = moveVector;
            }
            ProcessJump();
        }

        public virtual void ProcessJump()
        {
            if (!jumpInputReceived) return;
            jumpInputReceived = false;
            if (!hasCharacterMotor || !hasCharacterBody) return;
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            ApplyJumpVelocity(characterMotor, characterBody, 1f, 1f);
            characterMotor.jumpCount++;
        }

        // Sets the jump's upward speed; the horizontal speed follows the walk input.
        public static void ApplyJumpVelocity(CharacterMotor motor, CharacterBody body, float horizontalBonus, float verticalBonus, bool vault = false)
        {
            Vector3 v = motor.moveDirection * body.moveSpeed * horizontalBonus;
            v.y = body.jumpPower * verticalBonus;
            if (motor.moveDirection.sqrMagnitude < 0.01f) { v.x = motor.velocity.x; v.z = motor.velocity.z; }
            motor.Motor.ForceUnground();
            motor.velocity = v;
        }

        // Presses the skills whose buttons are down (or just pressed, for key-press skills).
        protected virtual void PerformInputs()
        {
            if (!hasInputBank || !hasSkillLocator) return;
            HandleSkill(skillLocator.primary, ref inputBank.skill1);
            HandleSkill(skillLocator.secondary, ref inputBank.skill2);
            HandleSkill(skillLocator.utility, ref inputBank.skill3);
            HandleSkill(skillLocator.special, ref inputBank.skill4);
        }

        private void HandleSkill(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef || !button.down) return;
            if (skill.mustKeyPress && !button.justPressed) return;
            if (skill.ExecuteIfReady() && characterBody && skill.skillDef.cancelSprintingOnActivation) characterBody.isSprinting = false;
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        // The body stays this long before the server removes it.
        public static float bodyPreservationDuration = 4f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);
            }
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            PlayDeathAnimation();
        }

        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            PlayCrossfade("Body", "Death", crossfadeDuration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (NetworkServer.active && fixedAge >= bodyPreservationDuration) Object.Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
