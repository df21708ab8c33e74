/*
 * Runs the backflip state shared by both tool throws. On entry it cancels a running weapon state,
 * leaves a wall run, picks a horizontal leap direction from aim and movement, and launches the
 * body, while the server grants brief invincibility. Each fixed step decays the backward speed. At
 * ThrowAt the server spawns the subclass's prefab aimed opposite the leap. The state ends after
 * Duration, or on landing after 0.42 s, and OnExit throws if that has not happened yet. ChuteFlip
 * and FlashFlip only choose the prefab, voice key and throw sound.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod
{
    /// <summary>The shared backflip: leap back away from your aim and throw a tool on the
    /// way.</summary>
    public abstract class ShikamaruBackflip : BaseSkillState
    {
        public static float Duration = 0.62f, ThrowAt = 0.10f, StartF = 1f, EndF = 23f,
            ClipTime = 0.6f, BackDecay = 2.6f;
        protected abstract GameObject Prefab { get; }
        protected abstract string VoiceKey { get; }
        protected abstract string ThrowSfx { get; }

        private Vector3 back;
        private bool thrown;
        private ActionPlay act;

        public override void OnEnter()
        {
            base.OnEnter();
            var wpn = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (wpn && isAuthority && !(wpn.state is EntityStates.Idle)) wpn.SetNextStateToMain();
            var wall = GetComponent<WallRun>();
            if (wall && isAuthority) wall.DetachForTeleport();   // a flip leaves the wall
            var mv = inputBank ? inputBank.moveVector : Vector3.zero;
            var face = characterDirection ? characterDirection.forward : transform.forward;
            face.y = 0f; face.Normalize();
            var aim = inputBank ? inputBank.aimDirection : face;     // held aim = which way he faces + away from
            aim.y = 0f; aim = aim.sqrMagnitude > 0.01f ? aim.normalized : face;
            back = -aim;
            // Example with aim (0,0,1): moving right, mv (1,0,0), gives (0.7,0,-0.8), which is
            // then normalized. Moving straight forward gives (0,0,-0.1), whose squared length 0.01
            // is under 0.05, so the plain -aim is used.
            if (mv.sqrMagnitude > 0.1f)                              // back(ward) biased by movement
            {
                back = -aim * 0.8f + mv.normalized * 0.7f;
                if (Vector3.Dot(back, aim) > 0f) back = Vector3.ProjectOnPlane(back, aim);
                back.y = 0f; back = back.sqrMagnitude > 0.05f ? back.normalized : -aim;
            }
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.ForceUnground(0.1f);
                // The launch velocity replaces the current one. ForceUnground lets the motor leave
                // the ground this step instead of snapping back to it.
                characterMotor.velocity = back * Tuning.FlipBack.Value + Vector3.up * Tuning.FlipUp.Value;
            }
            if (characterDirection) { characterDirection.forward = aim; characterDirection.moveVector = aim; }
            if (NetworkServer.active) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, Tuning.FlipIframes.Value);

            var v = CharVisual.Find(characterBody);
            if (v)
            {
                act = new ActionPlay { clip = "dsb0", startF = StartF, endF = EndF, duration = ClipTime };
                v.PlayAction(act);
            }
            Snd.Sfx("Flip", gameObject);
            Lines.Say(characterBody, Random.value < 0.5f ? "Flip" : VoiceKey, 1, 3f, 0.6f);
            Combat.Trace?.Invoke($"SHIFT_ENTER rt={Time.realtimeSinceStartup:0.000} authority={isAuthority}");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                var v = characterMotor.velocity;
                // Example: at fixedAge 0.3 the factor exp(-0.78) is about 0.46, so the horizontal
                // speed is about 0.41 of FlipBack. The floor of 2 keeps the leap moving once the
                // decayed speed falls below it.
                float backSpeed = Tuning.FlipBack.Value * Mathf.Exp(-BackDecay * fixedAge);
                // horizontal speed along the flip decays; the vertical speed is kept
                var hv = back * Mathf.Max(backSpeed * 0.9f, 2f);
                characterMotor.velocity = new Vector3(hv.x, v.y, hv.z);
                if (characterDirection) characterDirection.moveVector = -back;   // keep facing the aim
                // The 0.42 s wait keeps contact with the ground at takeoff from ending the flip at
                // once.
                if (fixedAge >= Duration || (fixedAge > 0.42f && characterMotor.isGrounded))
                    outer.SetNextStateToMain();
            }
            if (!thrown && fixedAge >= ThrowAt)
            {
                thrown = true;
                Snd.Sfx(ThrowSfx, gameObject);
                // The sound plays on every instance, but only the server spawns the tool. thrown
                // is set everywhere, so neither repeats.
                if (NetworkServer.active) ServerThrow();
            }
        }

        private void ServerThrow()
        {
            if (!Prefab) return;
            var v = CharVisual.Find(characterBody);
            var origin = v && v.HandR ? v.HandR.position : characterBody.corePosition;
            var go = Object.Instantiate(Prefab, origin, Quaternion.identity);
            // Setup must run before Spawn so the initial serialization carries owner, origin and
            // direction. The tool travels opposite the leap.
            go.GetComponent<ShadowTool>().Setup(characterBody, origin, -back);
            NetworkServer.Spawn(go);
        }

        public override void OnExit()
        {
            // Leaving before ThrowAt, for example through an interrupt, still throws once on the
            // server.
            if (!thrown) { thrown = true; if (NetworkServer.active) ServerThrow(); }
            var v = CharVisual.Find(characterBody);
            if (v && act != null)
            {
                v.EndAction(act);
                // Frames 24 to 37 continue the same clip past EndF 23 as a recovery gesture,
                // played only when grounded.
                if (v.Grounded)
                    v.PlayGesture(new Gesture { clip = "dsb0", startF = 24f, endF = 37f, playSeconds = 0.34f,
                        duration = 0.44f, fadeIn = 0.04f, fadeOut = 0.14f, commit = true }, 0.06f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>The backflip that throws the parachute.</summary>
    public sealed class ChuteFlip : ShikamaruBackflip
    {
        protected override GameObject Prefab => ShadowTools.ChutePrefab;
        protected override string VoiceKey => "Chute";
        protected override string ThrowSfx => "ChuteThrow";
    }

    /// <summary>The backflip that throws the flash bomb.</summary>
    public sealed class FlashFlip : ShikamaruBackflip
    {
        protected override GameObject Prefab => ShadowTools.FlashPrefab;
        protected override string VoiceKey => "Flash";
        protected override string ThrowSfx => "Throw";
    }
}
