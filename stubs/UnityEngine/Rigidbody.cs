// Stand-in for Unity's UnityEngine.Rigidbody, Joint/CharacterJoint and SoftJointLimit, plus the
// simple simulation Physics.Simulate runs after each fixed step:
// gravity and drag integration, position projection of joints onto their connected bodies,
// push-out from static colliders (a ragdoll falls and rests on the ground), and the trigger
// messages OnTriggerEnter/Stay/Exit for trigger colliders overlapping others.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Rigidbody() { Physics.Register(this); }

        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public float maxAngularVelocity = 7f;
        public bool isKinematic;

        Vector3 v, w;

        public Vector3 velocity { get => v; set => v = value; }

        // ---- simulation state for one step ----
        internal Vector3 pos, prev;
        internal Quaternion rot;
        internal bool sim, contact;
        internal Vector3 contactN;
        internal readonly List<(Collider c, Vector3 lp, Quaternion lr)> parts = new List<(Collider, Vector3, Quaternion)>();
        internal float InvMass => sim ? 1f / Mathf.Max(mass, 1e-4f) : 0f;
        internal Shape PartShape(int i) { var p = parts[i]; return p.c.Shape(pos + rot * p.lp, rot * p.lr); }

        internal void Integrate(float dt)
        {
            // Gravity is added to every simulated body on every step, with no per-body switch like
            // Unity's Rigidbody.useGravity.
            v += Physics.gravity * dt;
            v *= 1f / (1f + drag * dt);
            w *= 1f / (1f + angularDrag * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            pos += v * dt;
            float a = w.magnitude;
            if (a > 1e-6f) rot = Quaternion.AngleAxis(a * dt * Mathf.Rad2Deg, w / a) * rot;
        }

        internal void Finish(float dt)
        {
            v = (pos - prev) / dt;
            if (!contact) return;
            // no motion into the surface, friction along it, spin damped; slow bodies come to rest
            float vn = Vector3.Dot(v, contactN);
            if (vn < 0f) v -= contactN * vn;
            Vector3 vt = v - contactN * Vector3.Dot(v, contactN);
            v -= vt * 0.2f;
            w *= 0.8f;
            if (v.sqrMagnitude < 0.0025f) v = Vector3.zero;
            if (w.sqrMagnitude < 0.0025f) w = Vector3.zero;
        }
    }

    [Serializable]
    public struct SoftJointLimit
    {
        public float limit;
    }

    /// <summary>Keeps its body's origin on the connected body's anchor (limits are kept as data).</summary>
    public class Joint : Component
    {
        public Joint() { Physics.Register(this); }

        public Rigidbody connectedBody;
        public Vector3 connectedAnchor;
        internal bool configured;
    }

    public class CharacterJoint : Joint
    {
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit;
        /// <summary>
        /// Nothing here reads this flag, and Project always pulls the body onto the anchor. In
        /// Unity, projection is an extra correction used only when this is true.
        /// </summary>
        public bool enableProjection;
    }

    public static partial class Physics
    {
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly List<Joint> joints = new List<Joint>();
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static bool hooked;

        internal static void Register(Rigidbody rb) { Hook(); bodies.Add(rb); }
        internal static void Register(Joint j) { Hook(); joints.Add(j); }

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Host.AfterFixed += () => { if (Time.deltaTime > 0f) Simulate(Time.fixedDeltaTime); };
        }

        /// <summary>One physics step: rigidbodies, then trigger messages.</summary>
        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            StepBodies(step);
            Triggers();
        }

        static void StepBodies(float dt)
        {
            bodies.RemoveAll(b => !b);
            joints.RemoveAll(j => !j);
            var live = new List<Rigidbody>();
            foreach (var b in bodies)
            {
                b.sim = !b.isKinematic && b.gameObject.activeInHierarchy;
                if (b.sim) live.Add(b);
            }
            if (live.Count == 0) return;

            // static colliders: not triggers, on no simulated body
            var statics = new List<(Collider c, Shape s, Bounds bd)>();
            var cols = Colliders();
            foreach (var c in cols)
            {
                if (!Live(c) || c.isTrigger) continue;
                var rb = c.attachedRigidbody;
                if (rb && rb.sim) continue;
                Shape s = c.Shape();
                statics.Add((c, s, s.Bounds));
            }
            foreach (var b in live)
            {
                Transform t = b.transform;
                b.pos = b.prev = t.position; b.rot = t.rotation; b.contact = false;
                b.parts.Clear();
                Quaternion inv = Quaternion.Inverse(b.rot);
                foreach (var c in b.GetComponentsInChildren<Collider>())
                    if (Live(c) && !c.isTrigger && c.attachedRigidbody == b)
                        b.parts.Add((c, inv * (c.transform.position - b.pos), inv * c.transform.rotation));
            }
            foreach (var j in joints)
            {
                var a = j.GetComponent<Rigidbody>();
                // The connected anchor is set once from the pose at the first step, replacing any
                // value assigned before. Unity does this only while autoConfigureConnectedAnchor
                // is on.
                if (!a || !j.connectedBody || j.configured) continue;
                Transform cb = j.connectedBody.transform;
                Vector3 wa = a.transform.position;
                j.connectedAnchor = Div(Quaternion.Inverse(cb.rotation) * (wa - cb.position), cb.lossyScale);
                j.configured = true;
            }
            foreach (var b in live) b.Integrate(dt);
            foreach (var b in bodies)
                if (!b.sim && b.gameObject) { b.pos = b.transform.position; b.rot = b.transform.rotation; }

            for (int it = 0; it < 4; it++)
            {
                foreach (var j in joints) Project(j);
                foreach (var b in live)
                    for (int i = 0; i < b.parts.Count; i++)
                    {
                        Collider c = b.parts[i].c;
                        Shape s = b.PartShape(i);
                        Bounds bd = s.Bounds;
                        // Simulated bodies are pushed only out of static colliders, never out of
                        // each other, whereas in Unity two rigidbodies collide.
                        foreach (var st in statics)
                        {
                            if (!st.bd.Intersects(bd) || !Pair(c, st.c)) continue;
                            if (!Shape.Penetration(s, st.s, out Vector3 dir, out float d)) continue;
                            b.pos += dir * d;
                            b.contact = true; b.contactN = dir;
                            s = b.PartShape(i); bd = s.Bounds;
                        }
                    }
            }
            foreach (var b in live) b.Finish(dt);

            // write poses parents first, so moving a parent body does not displace a child body
            live.Sort((x, y) => Depth(x.transform).CompareTo(Depth(y.transform)));
            foreach (var b in live) { b.transform.position = b.pos; b.transform.rotation = b.rot; }
        }

        static int Depth(Transform t) { int d = 0; for (; t.parent; t = t.parent) d++; return d; }

        static Vector3 Div(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        // moves the joint's body and its connected body (by inverse mass) so the body's origin meets the anchor
        static void Project(Joint j)
        {
            var a = j.GetComponent<Rigidbody>();
            if (!a || !a.gameObject.activeInHierarchy) return;
            var b = j.connectedBody;
            // The body's own origin stands for the joint's anchor point; there is no local anchor
            // offset as on Unity's Joint.
            Vector3 wa = a.pos;
            Vector3 wb = b ? b.pos + b.rot * Vector3.Scale(b.transform.lossyScale, j.connectedAnchor) : j.connectedAnchor;
            float ia = a.InvMass, ib = b ? b.InvMass : 0f;
            if (ia + ib <= 0f) return;
            Vector3 delta = wb - wa;
            a.pos += delta * (ia / (ia + ib));
            if (b) b.pos -= delta * (ib / (ia + ib));
        }

        static void Triggers()
        {
            var live = Colliders().FindAll(Live);
            int n = live.Count;
            var shapes = new Shape[n]; var bds = new Bounds[n]; var rbs = new Rigidbody[n];
            bool any = false;
            for (int i = 0; i < n; i++) { shapes[i] = live[i].Shape(); bds[i] = shapes[i].Bounds; rbs[i] = live[i].attachedRigidbody; any |= live[i].isTrigger; }
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; any && i < n; i++)
            {
                Collider t = live[i];
                if (!t.isTrigger) continue;
                for (int k = 0; k < n; k++)
                {
                    Collider o = live[k];
                    if (k == i || (o.isTrigger && k < i) || o.gameObject == t.gameObject) continue;
                    // Neither side needs a Rigidbody here, while Unity sends trigger messages only
                    // when at least one of the two colliders has one.
                    if ((rbs[i] && rbs[i] == rbs[k]) || !Pair(t, o) || !bds[i].Intersects(bds[k])) continue;
                    if (Shape.Overlap(shapes[i], shapes[k])) now.Add((t, o));
                }
            }
            var sends = new List<(Collider, Collider, string)>();
            foreach (var p in now) sends.Add((p.Item1, p.Item2, touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter"));
            // as in Unity, no exit when one side was destroyed or disabled
            foreach (var p in touching) if (!now.Contains(p) && Live(p.Item1) && Live(p.Item2)) sends.Add((p.Item1, p.Item2, "OnTriggerExit"));
            touching = now;
            foreach (var (a, b, name) in sends) { Send(a, b, name); Send(b, a, name); }
        }

        // the message goes to the collider's GameObject and to its rigidbody's GameObject
        static void Send(Collider self, Collider other, string name)
        {
            if (!self || !self.gameObject) return;
            Deliver(self.gameObject, name, other);
            var rb = self.attachedRigidbody;
            if (rb && rb.gameObject != self.gameObject) Deliver(rb.gameObject, name, other);
        }

        static void Deliver(GameObject go, string name, Collider other)
        {
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (!mb) continue;
                MethodInfo m = Message(mb.GetType(), name);
                if (m == null) continue;
                try { m.Invoke(mb, m.GetParameters().Length == 1 ? new object[] { other } : null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                foreach (var c in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ps = c.GetParameters();
                    if (c.Name == name && (ps.Length == 0 || (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(typeof(Collider))))) { m = c; break; }
                }
            messages[(type, name)] = m;
            return m;
        }
    }
}
