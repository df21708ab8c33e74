using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace ShikamaruMod
{
    // Runs on walls. Pushing into a steep surface sticks him to it; the move input then
    // steers him over the face at WallSpeed: into the wall is up, sideways is along, away is
    // down, but never steeper down than WallMinimumAngle, and an input that points mostly away
    // lets go. A jump on the wall is the wall's: it pushes off instead of the normal jump.
    // The owner drives it; every other peer reads the same View* state, which it infers from
    // the replicated movement and the wall it finds beside the body.
    public sealed class WallRun : MonoBehaviour
    {
        private const float Reach = 0.45f;       // how far past the body's radius a wall is found
        private const float Facing = 0.5f;       // input into the wall needed to attach (cos 60°)
        private const float Gap = 0.05f;         // the body rides this far off the face
        private const float PushOff = 10f;       // m/s away from the wall on a jump
        private const float PushUp = 0.8f;       // share of jumpPower straight up on a jump
        private const float LetGo = -45f;        // an input steeper down than this leaves the wall
        private const float Relock = 0.3f;       // seconds before a wall can take him again

        // The PreMove hook finds the runner of a motor through this map.
        private static bool hooked;
        private static readonly Dictionary<CharacterMotor, WallRun> motors = new Dictionary<CharacterMotor, WallRun>();

        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest input;
        private EntityStateMachine machine;
        private bool attached, standing, jumpWas;
        private Vector3 drive;
        private float pushedAt = -9f, lockUntil;

        public bool ViewRunning { get; private set; }
        public bool ViewStanding { get; private set; }
        public Vector3 ViewNormal { get; private set; } = Vector3.back;
        public Vector3 ViewContact { get; private set; }
        public Vector3 ViewTravel { get; private set; } = Vector3.up;

        /// <summary>
        /// Jump or utility pressed this tick, as the owner's input bank reports it. Casts that a
        /// jump or a flip ends read it on the authority.
        /// </summary>
        public bool CancelPressed { get { return input && (input.jump.justPressed || input.skill3.justPressed); } }

        /// <summary>
        /// The jump is the wall's while he is on it, and on the tick it pushed him off, so the
        /// main state never adds a normal jump to the push.
        /// </summary>
        public bool OwnsJump() { return attached || Time.fixedTime - pushedAt < 0.05f; }

        /// <summary>
        /// Drops the wall at once, with no push: whatever moves him next (a flip) sets the
        /// velocity itself. The wall cannot take him back for Relock seconds.
        /// </summary>
        public void DetachForTeleport()
        {
            if (attached) Detach("teleport");
            lockUntil = Time.fixedTime + Relock;
        }

        public static void Install()
        {
            if (hooked) return; hooked = true;
            // After the original PreMove (acceleration, gravity) the velocity of a motor on a wall
            // is replaced by the wall's, so gravity never pulls him off.
            On.RoR2.CharacterMotor.PreMove += (orig, self, dt) =>
            {
                orig(self, dt);
                WallRun w;
                if (motors.Count > 0 && motors.TryGetValue(self, out w) && w && w.attached)
                    self.velocity = w.drive;
            };
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
        }

        private void OnEnable() { if (motor) motors[motor] = this; }

        private void OnDisable()
        {
            if (motor && motors.TryGetValue(motor, out WallRun w) && w == this) motors.Remove(motor);
            attached = false;
            ViewRunning = ViewStanding = false;
        }

        private bool Owner { get { return motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority; } }

        // Steep as the surface walker has it, ceilings left out.
        private static bool Steep(Vector3 n) { return n.y < SurfaceWalker.CrawlBelow && n.y > -SurfaceWalker.CrawlBelow; }

        private static bool Probe(Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
        {
            return Physics.Raycast(from, dir, out hit, dist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && Steep(hit.normal);
        }

        // Up the face: world up laid onto the wall plane.
        private static Vector3 WallUp(Vector3 n)
        {
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, n);
            return up.sqrMagnitude > 1e-4f ? up.normalized : Vector3.up;
        }

        private void FixedUpdate()
        {
            if (!body) return;
            if (!Owner) { Infer(); return; }
            bool jumpDown = input && input.jump.down;
            bool jumpEdge = jumpDown && !jumpWas;
            jumpWas = jumpDown;
            if (!motor || !body.healthComponent || !body.healthComponent.alive) { if (attached) Detach("dead"); return; }
            if (!attached) { TryAttach(); return; }
            Run(jumpEdge);
        }

        private void TryAttach()
        {
            if (Time.fixedTime < lockUntil || !input || !Free()) return;
            Vector3 mv = input.moveVector; mv.y = 0f;
            if (mv.sqrMagnitude < 0.25f) return;
            Vector3 dir = mv.normalized;
            if (!Probe(body.corePosition, dir, body.radius + Reach, out RaycastHit hit)) return;
            Vector3 flatN = new Vector3(hit.normal.x, 0f, hit.normal.z);
            // Only a run into the face takes the wall, not one that glances along it.
            if (flatN.sqrMagnitude < 1e-4f || Vector3.Dot(dir, -flatN.normalized) < Facing) return;
            attached = true;
            standing = false;
            ViewNormal = hit.normal;
            ViewContact = hit.point;
            ViewTravel = WallUp(hit.normal);
            // The wall counts as ground for jumps: landing on it gives them back.
            motor.jumpCount = 0;
            if (motor.Motor) motor.Motor.ForceUnground(0.1f);
            Combat.Trace?.Invoke("WALL_ON n=" + hit.normal.ToString("F2") + " at=" + hit.point.ToString("F1"));
            Run(false);
        }

        // Only the main state runs walls; flips, stuns and deaths keep the body to themselves.
        private bool Free()
        {
            if (!machine) machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            return !machine || machine.state is GenericCharacterMain;
        }

        private void Run(bool jumpEdge)
        {
            if (!Free()) { Detach("state"); return; }
            Vector3 n = ViewNormal, core = body.corePosition;
            // Follow the face beside the body, at the core or, near the top, at the feet; a curving
            // wall turns its normal with it.
            float reach = body.radius + Reach + 0.35f;
            if (!Probe(core, -n, reach, out RaycastHit hit) && !Probe(body.footPosition + Vector3.up * 0.2f, -n, reach, out hit))
            {
                // Past the top while climbing: a step over the edge, so he lands on top.
                Vector3 inward = new Vector3(-n.x, 0f, -n.z);
                if (ViewRunning && !standing && Vector3.Dot(ViewTravel, Vector3.up) > 0.3f && inward.sqrMagnitude > 1e-4f)
                    motor.velocity = Vector3.up * 3f + inward.normalized * 4f;
                Detach("edge");
                return;
            }
            n = hit.normal;
            if (jumpEdge) { Push(n); return; }

            Vector3 mv = input ? input.moveVector : Vector3.zero; mv.y = 0f;
            Vector3 travel = ViewTravel;
            standing = mv.sqrMagnitude < 0.01f;
            if (!standing)
            {
                // Turning world up onto the normal turns a heading into the wall into one up it.
                travel = Vector3.ProjectOnPlane(Quaternion.FromToRotation(Vector3.up, n) * mv.normalized, n);
                if (travel.sqrMagnitude < 1e-4f) travel = WallUp(n);
                travel.Normalize();
                Vector3 up = WallUp(n), side = Vector3.Cross(n, up).normalized;
                float a = Vector3.Dot(travel, up), s = Vector3.Dot(travel, side);
                float angle = Mathf.Atan2(a, Mathf.Abs(s)) * Mathf.Rad2Deg;
                if (angle < LetGo) { Detach("away"); return; }
                // Never steeper down than the tuned angle: the slope is held, the side kept.
                float least = Tuning.WallMinimumAngle.Value;
                if (angle < least)
                {
                    float r = least * Mathf.Deg2Rad;
                    travel = side * (Mathf.Sign(s == 0f ? 1f : s) * Mathf.Cos(r)) + up * Mathf.Sin(r);
                }
            }
            // Standing or moving along the floor beside a wall is walking, not wall running.
            if ((standing || Vector3.Dot(travel, Vector3.up) < 0.2f) && OnFloor()) { Detach("floor"); return; }
            // Pulled back to Gap off the face, never pushed into it.
            float off = Vector3.Dot(core - hit.point, n) - body.radius - Gap;
            drive = (standing ? Vector3.zero : travel * Speed()) - n * Mathf.Clamp(off * 10f, -3f, 6f);
            motor.velocity = drive;
            if (motor.Motor) motor.Motor.ForceUnground(0.1f);
            ViewRunning = true;
            ViewStanding = standing;
            ViewNormal = n;
            ViewContact = hit.point;
            ViewTravel = travel;
        }

        // Feet on walkable ground. The motor is kept ungrounded on the wall, so it cannot tell.
        private bool OnFloor()
        {
            return Physics.Raycast(body.footPosition + Vector3.up * 0.1f, Vector3.down, out RaycastHit h, 0.3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && h.normal.y >= SurfaceWalker.CrawlBelow;
        }

        // WallSpeed at base move speed, scaled with the body's move speed.
        private float Speed()
        {
            float k = body.baseMoveSpeed > 0f ? body.moveSpeed / body.baseMoveSpeed : 1f;
            return Tuning.WallSpeed.Value * Mathf.Max(0f, k);
        }

        private void Push(Vector3 n)
        {
            Vector3 away = new Vector3(n.x, 0f, n.z);
            away = away.sqrMagnitude > 1e-4f ? away.normalized : n;
            Detach("jump");
            pushedAt = Time.fixedTime;
            if (motor.Motor) motor.Motor.ForceUnground(0.1f);
            motor.velocity = away * PushOff + Vector3.up * (body.jumpPower * PushUp);
            // The push is the first jump; the air jumps stay.
            motor.jumpCount = 1;
        }

        private void Detach(string why)
        {
            attached = standing = false;
            ViewRunning = ViewStanding = false;
            lockUntil = Mathf.Max(lockUntil, Time.fixedTime + Relock);
            Combat.Trace?.Invoke("WALL_OFF " + why);
        }

        // Not the owner: the body is on a wall when it is off the ground, not falling, and a steep
        // face lies beside it, where it last was or the way it moves.
        private void Infer()
        {
            ShikamaruRemoteMotion m = ShikamaruRemoteMotion.For(body);
            Vector3 v = m ? m.Velocity : Vector3.zero;
            Vector3 look = ViewRunning ? -ViewNormal : new Vector3(v.x, 0f, v.z);
            RaycastHit hit = default;
            bool on = m && !m.Grounded && v.y > -3f && look.sqrMagnitude > 0.01f
                && Probe(body.corePosition, look.normalized, body.radius + Reach + 0.35f, out hit);
            if (!on) { ViewRunning = ViewStanding = false; return; }
            Vector3 along = Vector3.ProjectOnPlane(v, hit.normal);
            ViewRunning = true;
            ViewNormal = hit.normal;
            ViewContact = hit.point;
            ViewStanding = along.sqrMagnitude < 0.25f;
            if (!ViewStanding) ViewTravel = along.normalized;
            else if (Mathf.Abs(Vector3.Dot(ViewTravel, hit.normal)) > 0.5f) ViewTravel = WallUp(hit.normal);
        }
    }
}
