/*
 * When the character dies, this death state finds its visual, has the death line spoken and hands
 * the visual plus a launch velocity to Ragdoll.Spawn; the stock death animation is replaced by an
 * empty override. Spawn first looks up all eleven bones in its table and gives up, changing
 * nothing, if any is missing. It then detaches the presentation, stops its animation and builds
 * the physics pieces in table order, so each joint's parent rigidbody already exists. Corpses go
 * into one static queue shared by every spawn, so a fifth corpse destroys the oldest before its
 * timer runs out.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace ShikamaruMod {
    // Death state: plays the death line and turns the character's visual into a physics ragdoll.
    public sealed class ShikamaruDeath : GenericCharacterDeath {
        public override void OnEnter() {
            base.OnEnter();
            var v = CharVisual.Find(base.characterBody);
            Lines.Say(base.characterBody, "Death", 4, 0f, 1f);
            if (v) {
                // The launch velocity comes from ShikamaruRemoteMotion when For returns an object,
                // otherwise zero. Any exception is caught and logged, so a failed ragdoll never
                // breaks the death state.
                try { Ragdoll.Spawn(v, ShikamaruRemoteMotion.For(base.characterBody) ? ShikamaruRemoteMotion.For(base.characterBody).Velocity : Vector3.zero); }
                catch (System.Exception e) { Plugin.Log.LogWarning("SHIKAMARU_RAGDOLL " + e); }
            }
            else Plugin.Log.LogWarning("SHIKAMARU_RAGDOLL no visual");
        }
        /// <summary>
        /// Left empty so no death animation is played; the ragdoll takes its place.
        /// </summary>
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
    }

    // Ragdoll from the visual's bones: a rigidbody, capsule collider and character joint per bone,
    // the presentation detached and destroyed after 14 s; at most four corpses are kept.
    public static class Ragdoll {
        /// <summary>
        /// Each row is a bone and then its parent; an empty parent marks the root, which gets no
        /// joint. Parents must come before their children, because the joint setup reads the
        /// parent's rigidbody from the dictionary filled earlier in the same loop.
        /// </summary>
        static readonly string[][] parts = {
            new[] { "pelvis", "" }, new[] { "spine1", "pelvis" }, new[] { "head", "spine1" },
            new[] { "l upperarm", "spine1" }, new[] { "l forearm", "l upperarm" },
            new[] { "r upperarm", "spine1" }, new[] { "r forearm", "r upperarm" },
            new[] { "l thigh", "pelvis" }, new[] { "l calf", "l thigh" },
            new[] { "r thigh", "pelvis" }, new[] { "r calf", "r thigh" },
        };

        public static void Spawn(CharVisual v, Vector3 velocity) {
            var bones = new System.Collections.Generic.Dictionary<string, Transform>();
            // The lookup runs to the end before anything is changed, so a missing bone leaves the
            // visual as it was.
            foreach (var part in parts) {
                var b = v.Bone(part[0]);
                if (!b) { Plugin.Log.LogWarning("SHIKAMARU_RAGDOLL missing bone " + part[0]); return; }
                bones[part[0]] = b;
            }
            var pres = v.Presentation;
            // Keeps the world pose but stops the pieces following the character's transform.
            pres.SetParent(null, true);
            if (v.Anim) v.Anim.Stop();   // the animation must not fight the physics pieces
            v.Dying = true;
            v.enabled = false;
            var rbs = new System.Collections.Generic.Dictionary<string, Rigidbody>();
            foreach (var part in parts) {
                var bone = bones[part[0]];
                bone.gameObject.layer = LayerIndex.debris.intVal;
                var rb = bone.gameObject.AddComponent<Rigidbody>();
                // The torso bones weigh 8 and the head and limbs 3.
                rb.mass = part[0] == "pelvis" || part[0] == "spine1" ? 8f : 3f;
                rb.drag = 0.2f;
                rb.angularDrag = 0.8f;
                // Example: a velocity of (10, 0, 0) gives each piece (6, 1.5, 0).
                rb.velocity = velocity * 0.6f + Vector3.up * 1.5f;   // the fall carries part of the body's own velocity
                Transform child = null;
                // The first child that has children of its own, or whose name contains hand or
                // foot, marks the bone's far end; its local offset gives the capsule's length and
                // direction.
                foreach (Transform t in bone) if (t.childCount > 0 || t.name.Contains("hand") || t.name.Contains("foot")) { child = t; break; }
                var cap = bone.gameObject.AddComponent<CapsuleCollider>();
                float len = child ? child.localPosition.magnitude : 0.18f;
                // The radius is divided by the bone's world scale so it comes out in world meters.
                // Example: at scale 0.5, 0.06 / 0.5 = 0.12 local units. The 0.01 floor prevents a
                // division by zero.
                float sc = Mathf.Max(0.01f, bone.lossyScale.x);
                cap.radius = (part[0] == "pelvis" || part[0] == "spine1" ? 0.13f : part[0] == "head" ? 0.11f : 0.06f) / sc;
                // A capsule can't be shorter than its two end caps, so the height is at least the
                // diameter.
                cap.height = Mathf.Max(cap.radius * 2f, len);
                var dir = child ? child.localPosition.normalized : Vector3.up;
                // Picks the axis (0 = x, 1 = y, 2 = z) with the largest component; (0.2, 0.9, 0.1)
                // gives 1.
                cap.direction = Mathf.Abs(dir.x) > Mathf.Abs(dir.y) ? (Mathf.Abs(dir.x) > Mathf.Abs(dir.z) ? 0 : 2) : (Mathf.Abs(dir.y) > Mathf.Abs(dir.z) ? 1 : 2);
                // Centered halfway toward the child, so the capsule spans from the joint to the
                // child.
                cap.center = dir * len * 0.5f;
                rbs[part[0]] = rb;
                if (part[1] != "") {
                    var j = bone.gameObject.AddComponent<CharacterJoint>();
                    j.connectedBody = rbs[part[1]];
                    j.enableProjection = true;
                    // The limits are structs, so each is copied, changed and assigned back: twist
                    // ±30°, swing 45°.
                    var twist = j.lowTwistLimit; twist.limit = -30f; j.lowTwistLimit = twist;
                    var high = j.highTwistLimit; high.limit = 30f; j.highTwistLimit = high;
                    var swing = j.swing1Limit; swing.limit = 45f; j.swing1Limit = swing;
                }
            }
            foreach (var c in pres.GetComponentsInChildren<Collider>())   // the corpse ignores every character body
                foreach (var b in CharacterBody.readOnlyInstancesList)
                    if (b) foreach (var o in b.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(c, o);
            // Once the queue holds more than four corpses, the oldest are destroyed; ones already
            // gone by their timer are just dequeued.
            corpses.Enqueue(pres.gameObject);
            while (corpses.Count > 4) { var old = corpses.Dequeue(); if (old) Object.Destroy(old); }
            Object.Destroy(pres.gameObject, 14f);
            Plugin.Log.LogInfo("SHIKAMARU_RAGDOLL spawned");
        }
        static readonly System.Collections.Generic.Queue<GameObject> corpses = new System.Collections.Generic.Queue<GameObject>();
    }
}
