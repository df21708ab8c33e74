using System;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

// Playback state for the rig: gestures and scripted action beats.
namespace ShikamaruMod {
    /// <summary>
    /// All timing reads Time.time, so started must be set from Time.time when the gesture begins.
    /// </summary>
    public sealed class Gesture {
        public string clip;
        public float startF, endF;
        public float duration;
        public float started;
        // Fade-in and fade-out seconds
        public float fadeIn = 0.06f, fadeOut = 0.12f;
        // Play only this many seconds of the clip; 0 = whole duration
        public float playSeconds;
        // After play (and hold): seconds to ease on to tailF (only when tailF > endF)
        public float tailSeconds;
        public float tailF = -1f;
        public bool fullBodyWhenStill = true;
        // After play: seconds spent easing the first 12% of the way to tailF
        public float holdSeconds;
        public float fadePow = 1f;
        public float legsFrom, legsUntil;
        public bool commit;
        public bool airLegs;
        public bool plant;
        public float steady;
        public Action<CharVisual, float> post;
        // Accessed through Age/Paused
        private float pausedDone;
        private float pauseFrom = -1f;
        private float pauseUntil = -1f;

        // Time frozen by the latest Pause, up to now (or the end of the pause)
        private float PauseNow {
            // Length of the most recent pause so far. Negative pauseFrom means no pause has ever
            // started.
            get {
                return pauseFrom < 0f
                    ? 0f : Mathf.Min(Time.time, pauseUntil) - pauseFrom;
            }
        }

        // Play time, stopping while Paused
        public float Age { get { return Time.time - started - pausedDone - PauseNow; } }

        /// <summary>
        /// A pause only ends when pauseUntil passes; it cannot be cancelled early.
        /// </summary>
        public bool Paused { get { return Time.time < pauseUntil; } }

        /// <summary>
        /// Calls made during a pause are ignored, and do not extend it.
        /// </summary>
        public void Pause(float s) {
            if (Paused) return;
            pausedDone += PauseNow;          // close any earlier pause
            pauseFrom = Time.time;
            pauseUntil = Time.time + s;
        }

        // Frame of the key pose; negative plays the range linearly
        public float hitF = -1f;
        // Fraction of the play time at which the key pose is reached
        public float hitFrac = 0.5f;
        // Power curve on the on-ramp: <1 reaches the key pose sooner
        public float preEase = 1f;

        public float Play { get { return playSeconds > 0f ? playSeconds : duration; } }

        public float Frame {
            get {
                float t = Age, play = Play;
                if (t > play && tailF > endF && holdSeconds > 0f && t <= play + holdSeconds) {
                    // Hold: ease the first 12% of the way toward tailF
                    float s = (t - play) / holdSeconds;
                    // s(2 − s) eases out over the hold. With endF 10 and tailF 20 this ends at
                    // 11.2.
                    return endF + (tailF - endF) * 0.12f * s * (2f - s);
                }
                // The tail starts where the hold stopped, so the two blend without a jump.
                if (t > play && tailF > endF && tailSeconds > 0f)
                    return Mathf.Lerp(holdSeconds > 0f ? endF + (tailF - endF) * 0.12f : endF,
                                      tailF, Smooth01((t - play - holdSeconds) / tailSeconds));
                float x = Mathf.Clamp01(t / play);
                // With a key pose: Hermite curves on both sides of it, sharing one tangent
                // at the key pose.
                if (hitF < 0f || hitFrac <= 0f || hitFrac >= 1f)
                    return Mathf.Lerp(startF, endF, x);
                // With startF 0, hitF 12, endF 20 and hitFrac 0.5: din = 24, dout = 16, fm = 20.
                float din = (hitF - startF) / hitFrac;        // frames per fraction before the key pose
                float dout = (endF - hitF) / (1f - hitFrac);  // frames per fraction after it
                float fm = 0.5f * (din + dout);               // shared tangent at the key pose
                if (x < hitFrac) {
                    float s = preEase != 1f ? Mathf.Pow(x / hitFrac, preEase) : x / hitFrac;
                    // Tangents are scaled by the segment's fraction because s runs 0–1 within each
                    // segment. The 0.85 and 0.8 soften the outer ends.
                    return Hermite(startF, hitF, din * 0.85f * hitFrac, fm * hitFrac, s);
                }
                float v = (x - hitFrac) / (1f - hitFrac);
                return Hermite(hitF, endF, fm * (1f - hitFrac), dout * 0.8f * (1f - hitFrac), v);
            }
        }

        private static float Smooth01(float x) {
            // 35% smoothstep blended with 65% linear: ends at 0 and 1, and gives 0.5 at x = 0.5.
            x = Mathf.Clamp01(x); return x * x * (3f - 2f * x) * 0.35f + x * 0.65f;
        }

        // Cubic hermite on [0,1] in frames with frames-per-fraction tangents
        private static float Hermite(float p0, float p1, float m0, float m1, float s) {
            float s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * p0 + (s3 - 2f * s2 + s) * m0
                 + (-2f * s3 + 3f * s2) * p1 + (s3 - s2) * m1;
        }
    }

    // One scripted action: a clip range played once over its duration, with a yaw
    public sealed class ActionPlay {
        /// <summary>
        /// Plays a clip range once by lerp; the 0.01 floor keeps a zero duration from dividing by
        /// zero.
        /// </summary>
        public string clip;
        public float startF, endF, duration;
        public float started;
        public float yaw;
        public bool holdEnd;
        // Loop range and period for after the action has played
        public float loopA, loopB, loopPeriod;
        /// <summary>
        /// Counts from started with no pausing, unlike Gesture.Age.
        /// </summary>
        public float Age { get { return Time.time - started; } }
        public float Frame {
            get {
                return Mathf.Lerp(startF, endF,
                    Mathf.Clamp01(Age / Mathf.Max(0.01f, duration)));
            }
        }
    }
}
