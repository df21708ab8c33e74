// Stand-in for the game's camera parameters: CharacterCameraParams(Data) with blendable values,
// and CameraTargetParams on a body, which blends the base parameters with timed overrides and
// eases the recoil each frame (Update runs On.RoR2.CameraTargetParams.Update's hook chain).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>A value with a weight: alpha 1 sets the value fully, alpha 0 leaves what is below.</summary>
    [Serializable]
    public struct BlendableFloat
    {
        public float value;
        public float alpha;

        public BlendableFloat(float value, float alpha = 1f) { this.value = value; this.alpha = alpha; }
        public static implicit operator BlendableFloat(float v) => new BlendableFloat(v);

        /// <summary>Lays src over dest with weight t (alpha compositing).</summary>
        public static void Blend(in BlendableFloat src, ref BlendableFloat dest, float t)
        {
            float a = Mathf.Clamp01(src.alpha * t);
            if (a <= 0f) return;
            float na = dest.alpha + (1f - dest.alpha) * a;
            dest.value = na > 0f ? (dest.value * dest.alpha * (1f - a) + src.value * a) / na : src.value;
            dest.alpha = na;
        }
    }

    [Serializable]
    public struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;

        public BlendableVector3(Vector3 value, float alpha = 1f) { this.value = value; this.alpha = alpha; }
        public static implicit operator BlendableVector3(Vector3 v) => new BlendableVector3(v);

        public static void Blend(in BlendableVector3 src, ref BlendableVector3 dest, float t)
        {
            float a = Mathf.Clamp01(src.alpha * t);
            if (a <= 0f) return;
            float na = dest.alpha + (1f - dest.alpha) * a;
            dest.value = na > 0f ? (dest.value * (dest.alpha * (1f - a)) + src.value * a) / na : src.value;
            dest.alpha = na;
        }
    }

    [Serializable]
    public struct CharacterCameraParamsData
    {
        public BlendableFloat minPitch;
        public BlendableFloat maxPitch;
        public BlendableFloat wallCushion;
        public BlendableFloat pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;

        /// <summary>A survivor's usual camera: 10 m behind a pivot 1.1 m up; no FOV of its own (alpha 0).</summary>
        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData
        {
            minPitch = -70f,
            maxPitch = 70f,
            wallCushion = 0.1f,
            pivotVerticalOffset = 1.1f,
            idealLocalCameraPos = new Vector3(0f, 0f, -10f),
            fov = new BlendableFloat(60f, 0f),
        };

        public static void Blend(in CharacterCameraParamsData src, ref CharacterCameraParamsData dest, float t)
        {
            BlendableFloat.Blend(src.minPitch, ref dest.minPitch, t);
            BlendableFloat.Blend(src.maxPitch, ref dest.maxPitch, t);
            BlendableFloat.Blend(src.wallCushion, ref dest.wallCushion, t);
            BlendableFloat.Blend(src.pivotVerticalOffset, ref dest.pivotVerticalOffset, t);
            BlendableVector3.Blend(src.idealLocalCameraPos, ref dest.idealLocalCameraPos, t);
            BlendableFloat.Blend(src.fov, ref dest.fov, t);
        }
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        public struct CameraParamsOverrideHandle
        {
            internal Override target;
        }

        internal sealed class Override
        {
            public CameraParamsOverrideRequest request;
            public float weight;          // 0..1, how much of the override is in
            public float rate;            // weight per second, negative while leaving
            public long order;
        }

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;

        [NonSerialized] public CharacterCameraParamsData currentCameraParamsData = CharacterCameraParamsData.basic;
        [NonSerialized] public Vector2 recoil;
        [NonSerialized] public Vector2 targetRecoil;
        [NonSerialized] public Vector2 recoilVelocity;
        [NonSerialized] public Vector2 targetRecoilVelocity;

        [NonSerialized] readonly List<Override> overrides = new List<Override>();
        static long orderCounter;

        public int overrideCount => overrides.Count;

        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var o = new Override { request = request, order = ++orderCounter };
            if (transitionDuration > 0f) o.rate = 1f / transitionDuration;
            else o.weight = 1f;
            overrides.Add(o);
            return new CameraParamsOverrideHandle { target = o };
        }

        /// <summary>Fades the override out over transitionDuration, then drops it.</summary>
        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            Override o = handle.target;
            if (o == null || !overrides.Contains(o)) return default;
            if (transitionDuration <= 0f) overrides.Remove(o);
            else o.rate = -1f / transitionDuration;
            return default;
        }

        void Awake()
        {
            currentCameraParamsData = cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;
        }

        void Update()
        {
            global::On.RoR2.CameraTargetParams.RunUpdate(this, self => self.UpdateBody());
        }

        void UpdateBody()
        {
            float dt = Time.deltaTime;
            // Recoil springs back: the target eases to rest and the recoil follows the target.
            targetRecoil = SmoothDamp(targetRecoil, Vector2.zero, ref targetRecoilVelocity, 0.4f, dt);
            recoil = SmoothDamp(recoil, targetRecoil, ref recoilVelocity, 0.1f, dt);

            CharacterCameraParamsData data = cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;
            // Lower priority first, so higher priority lies on top; ties in the order added.
            overrides.Sort((a, b) => a.request.priority != b.request.priority ? a.request.priority.CompareTo(b.request.priority) : a.order.CompareTo(b.order));
            for (int i = 0; i < overrides.Count; i++)
            {
                Override o = overrides[i];
                o.weight = Mathf.Clamp01(o.weight + o.rate * dt);
                if (o.rate < 0f && o.weight <= 0f)
                {
                    overrides.RemoveAt(i--);
                    continue;
                }
                CharacterCameraParamsData.Blend(o.request.cameraParamsData, ref data, Mathf.SmoothStep(0f, 1f, o.weight));
            }
            currentCameraParamsData = data;
        }

        // Critically damped approach toward target taking about smoothTime.
        internal static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float dt)
        {
            // Uses the same formula as Unity's Mathf.SmoothDamp, but has no maxSpeed limit and
            // takes dt as an argument, where Unity's version defaults it to Time.deltaTime.
            smoothTime = Mathf.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * dt;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target;
            float temp = (velocity + omega * change) * dt;
            velocity = (velocity - omega * temp) * exp;
            float result = target + (change + temp) * exp;
            if ((target - current > 0f) == (result > target))
            {
                result = target;
                velocity = dt > 0f ? (result - target) / dt : 0f;
            }
            return result;
        }

        static Vector2 SmoothDamp(Vector2 current, Vector2 target, ref Vector2 velocity, float smoothTime, float dt)
        {
            float vx = velocity.x, vy = velocity.y;
            var r = new Vector2(SmoothDamp(current.x, target.x, ref vx, smoothTime, dt), SmoothDamp(current.y, target.y, ref vy, smoothTime, dt));
            velocity = new Vector2(vx, vy);
            return r;
        }
    }
}
