// Stand-in for the game's RoR2.InputBankTest and CharacterDirection: the body's buttons, walk and
// aim (written by the player controller or the AI), and the turning of the body toward its walk.
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        // One button: down now, and down on the previous push.
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            internal int frame;
            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
                frame = Time.frameCount;
            }

            // After a frame in which nobody pushed it, the button holds its state (no edge).
            internal void Settle() { if (frame != Time.frameCount) wasDown = down; }
        }

        public ButtonState skill1, skill2, skill3, skill4;
        public ButtonState jump;
        [System.NonSerialized] public Vector3 moveVector;

        private Vector3 _aimDirection = Vector3.forward;
        [System.NonSerialized] private CharacterBody body;

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set => _aimDirection = value.sqrMagnitude > 0f ? value.normalized : _aimDirection;
        }

        public Vector3 aimOrigin
        {
            get
            {
                if (!body) body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        // Aims at a world point.
        public void AimAt(Vector3 point)
        {
            Vector3 d = point - aimOrigin;
            if (d.sqrMagnitude > 1e-6f) aimDirection = d;
        }

        // Sets every skill button for this step (slots 1-4); used by drivers.
        public void PushSkills(bool s1, bool s2, bool s3, bool s4)
        {
            skill1.PushState(s1);
            skill2.PushState(s2);
            skill3.PushState(s3);
            skill4.PushState(s4);
        }

        // A push made before a frame is seen by that frame's fixed step, then settles; a push made
        // during a fixed step (the AI) stays visible to the next one.
        private void LateUpdate()
        {
            skill1.Settle(); skill2.Settle(); skill3.Settle(); skill4.Settle();
            jump.Settle();
        }
    }

    // Turns the body (or its model) toward moveVector at turnSpeed degrees a second.
    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public float turnSpeed = 720f;
        [System.NonSerialized] public Vector3 moveVector;
        [System.NonSerialized] private float yaw;
        [System.NonSerialized] private bool started;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        private void Start()
        {
            Transform t = targetTransform ? targetTransform : transform;
            Vector3 f = t.forward;
            f.y = 0f;
            if (f.sqrMagnitude > 1e-6f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            started = true;
        }

        private void Apply()
        {
            Transform t = targetTransform ? targetTransform : transform;
            t.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        private void FixedUpdate()
        {
            if (!started) return;
            Vector3 v = moveVector;
            v.y = 0f;
            if (v.sqrMagnitude > 1e-6f)
            {
                float target = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
                yaw = Mathf.MoveTowardsAngle(yaw, target, turnSpeed * Time.fixedDeltaTime);
            }
            Apply();
        }
    }
}
