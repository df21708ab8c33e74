/*
 * On the server, checks a living body every quarter second for shadow and adds or removes the
 * Shade buff, which InShade and ReachMultiplier read.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod
{
    /// <summary>
    /// Grants the shade buff while the body stands in shadow, with a short
    /// hysteresis so it does not flicker at the edge.
    /// </summary>
    public sealed class ShadowPassive : MonoBehaviour
    {
        private CharacterBody body;
        private float next;
        private int good;

        public bool InShade => body && body.HasBuff(ShikaBuffs.Shade);

        /// <summary>
        /// With ShadeReach at 0.25, reach is 1.25 in shade and 1 elsewhere.
        /// </summary>
        public float ReachMultiplier => InShade ? 1f + Tuning.ShadeReach.Value : 1f;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || Time.fixedTime < next || !body || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }

            next = Time.fixedTime + 0.25f;
            bool shaded = ShadowEnvironment.InShadow(body);
            // good is clamped to 0 through 2 and the buff is on from 1. One shaded sample turns it
            // on, but from a full count it takes two unshaded samples, about half a second, to
            // turn it off.
            good = shaded ? Mathf.Min(good + 1, 2) : Mathf.Max(good - 1, 0);
            bool has = body.HasBuff(ShikaBuffs.Shade);
            if (good >= 1 && !has)
            {
                body.AddBuff(ShikaBuffs.Shade);
                return;
            }

            if (good == 0 && has)
            {
                body.RemoveBuff(ShikaBuffs.Shade);
            }
        }
    }
}
