// Stand-in for KinematicCharacterController's KinematicCharacterMotor and BaseCharacterController:
// moves a capsule through the stand-in physics with a velocity, sliding along what it hits, and
// reports ground (a hit whose normal is within MaxStableSlopeAngle of up).
using UnityEngine;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
    }

    // A controller that a motor moves (the game's CharacterMotor is one).
    public abstract class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor;
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public float MaxStableSlopeAngle = 55f;
        public float GroundDetectionExtraDistance = 0.5f;
        public int MaxMovementIterations = 4;
        public int CollidableLayers = ~0;
        public BaseCharacterController CharacterController;

        [System.NonSerialized] public CharacterGroundingReport GroundingStatus;
        [System.NonSerialized] public CharacterGroundingReport LastGroundingStatus;
        public Vector3 CharacterUp => transform.up.sqrMagnitude > 0f ? transform.up : Vector3.up;
        public Vector3 TransientPosition { get; private set; }

        [System.NonSerialized] private float mustUngroundTimer;

        private const float Skin = 0.02f;
        private static readonly RaycastHit[] hits = new RaycastHit[64];
        private static readonly Collider[] overlaps = new Collider[64];

        private void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            TransientPosition = transform.position;
        }

        // Stops ground snapping for a while (jumps, launches).
        public void ForceUnground(float time = 0.1f)
        {
            mustUngroundTimer = Mathf.Max(mustUngroundTimer, time);
            GroundingStatus.IsStableOnGround = false;
        }

        private bool IsStableOnNormal(Vector3 normal) => Vector3.Angle(CharacterUp, normal) <= MaxStableSlopeAngle;

        // The capsule's two sphere centres and radius at a position.
        private void Ends(Vector3 position, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 scale = transform.lossyScale;
            float height = Capsule ? Capsule.height * scale.y : 2f;
            r = Capsule ? Capsule.radius * Mathf.Max(scale.x, scale.z) : 0.5f;
            Vector3 center = position + transform.rotation * Vector3.Scale(Capsule ? Capsule.center : Vector3.zero, scale);
            float half = Mathf.Max(0f, height * 0.5f - r);
            a = center + CharacterUp * half;
            b = center - CharacterUp * half;
        }

        // Something this capsule should stop at: solid, not its own, not another character.
        private bool Solid(Collider c)
        {
            if (!c || !c.enabled || c.isTrigger) return false;
            if (c.transform == transform || c.transform.IsChildOf(transform)) return false;
            // Other characters never block here. The library's motor collides with them unless the
            // controller's IsColliderValidForCollisions rejects them.
            if (c.GetComponentInParent<KinematicCharacterMotor>()) return false;
            return true;
        }

        private bool Cast(Vector3 position, Vector3 dir, float dist, out RaycastHit best)
        {
            Ends(position, out Vector3 a, out Vector3 b, out float r);
            int n = Physics.CapsuleCastNonAlloc(a, b, r, dir, hits, dist, CollidableLayers, QueryTriggerInteraction.Ignore);
            best = default;
            float near = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (!Solid(hits[i].collider) || hits[i].distance >= near) continue;
                // A hit we are already moving away from does not block.
                if (hits[i].distance <= 0f && Vector3.Dot(hits[i].normal, dir) >= 0f) continue;
                best = hits[i];
                near = hits[i].distance;
            }
            return near < float.MaxValue;
        }

        // Pushes the capsule out of anything it overlaps.
        private Vector3 Depenetrate(Vector3 position)
        {
            if (!Capsule) return position;
            for (int pass = 0; pass < 3; pass++)
            {
                Ends(position, out Vector3 a, out Vector3 b, out float r);
                int n = Physics.OverlapCapsuleNonAlloc(a, b, r, overlaps, CollidableLayers, QueryTriggerInteraction.Ignore);
                bool moved = false;
                for (int i = 0; i < n; i++)
                {
                    Collider c = overlaps[i];
                    if (!Solid(c)) continue;
                    if (Physics.ComputePenetration(Capsule, position, transform.rotation, c, c.transform.position, c.transform.rotation, out Vector3 d, out float dist) && dist > 1e-5f)
                    {
                        position += d * (dist + 1e-3f);
                        moved = true;
                        if (IsStableOnNormal(d)) { GroundingStatus.IsStableOnGround = true; GroundingStatus.GroundNormal = d; }
                    }
                }
                if (!moved) break;
            }
            return position;
        }

        // One fixed step: moves by velocity*dt, sliding along hits; updates grounding. Returns the
        // velocity with the blocked parts removed.
        public Vector3 Simulate(Vector3 velocity, float dt)
        {
            LastGroundingStatus = GroundingStatus;
            bool wasStable = GroundingStatus.IsStableOnGround;
            GroundingStatus = default;
            if (mustUngroundTimer > 0f) mustUngroundTimer -= dt;
            Vector3 up = CharacterUp;
            Vector3 position = Depenetrate(transform.position);
            if (wasStable && mustUngroundTimer <= 0f && Vector3.Dot(velocity, up) <= 0f)
            {
                // On ground: the move follows the ground plane.
                Vector3 n = LastGroundingStatus.GroundNormal;
                if (n.sqrMagnitude > 0f) velocity = Vector3.ProjectOnPlane(velocity, n);
            }

            Vector3 remaining = velocity * dt;
            for (int i = 0; i < MaxMovementIterations && remaining.sqrMagnitude > 1e-10f; i++)
            {
                float dist = remaining.magnitude;
                Vector3 dir = remaining / dist;
                if (!Cast(position, dir, dist + Skin, out RaycastHit hit))
                {
                    position += remaining;
                    break;
                }
                float travel = Mathf.Max(0f, hit.distance - Skin);
                position += dir * Mathf.Min(travel, dist);
                Vector3 normal = hit.normal;
                if (IsStableOnNormal(normal))
                {
                    GroundingStatus.IsStableOnGround = mustUngroundTimer <= 0f;
                    GroundingStatus.GroundNormal = normal;
                }
                else
                {
                    // The library reports every hit, stable ground included, through the
                    // controller's OnMovementHit, with the collider, normal, point and a stability
                    // report. Here only unstable hits reach CharacterMotor.OnMovementHit, and with
                    // no arguments.
                    if (CharacterController is RoR2.CharacterMotor cm) cm.OnMovementHit();
                    // A wall does not lift: slide along it horizontally only when standing.
                    if (wasStable || GroundingStatus.IsStableOnGround) { normal = Vector3.ProjectOnPlane(normal, up); if (normal.sqrMagnitude > 1e-6f) normal.Normalize(); else normal = hit.normal; }
                }
                remaining = dir * Mathf.Max(0f, dist - travel);
                if (Vector3.Dot(remaining, normal) < 0f) remaining -= Vector3.Dot(remaining, normal) * normal;
                if (Vector3.Dot(velocity, normal) < 0f) velocity -= Vector3.Dot(velocity, normal) * normal;
            }

            // Ground probe: snap down onto ground when walking, find it when falling.
            if (mustUngroundTimer <= 0f && Vector3.Dot(velocity, up) <= 0.01f && !GroundingStatus.IsStableOnGround)
            {
                float probe = wasStable ? GroundDetectionExtraDistance : Skin * 2f;
                if (Cast(position, -up, probe + Skin, out RaycastHit g) && IsStableOnNormal(g.normal))
                {
                    position += -up * Mathf.Max(0f, g.distance - Skin);
                    GroundingStatus.IsStableOnGround = true;
                    GroundingStatus.GroundNormal = g.normal;
                }
            }
            if (GroundingStatus.IsStableOnGround && Vector3.Dot(velocity, up) < 0f) velocity -= Vector3.Dot(velocity, up) * up;

            transform.position = position;
            TransientPosition = position;
            return velocity;
        }
    }
}
