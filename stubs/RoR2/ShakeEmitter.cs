// Stand-in for the game's camera shake: a ShakeEmitter is a timed wave around a point; the
// camera rig sums every emitter's shake at its own position.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    [System.Serializable]
    public struct Wave
    {
        public float amplitude;
        public float frequency;

        public float Evaluate(float t) => amplitude * Mathf.Sin(t * frequency * 2f * Mathf.PI);
    }

    public class ShakeEmitter : MonoBehaviour
    {
        static readonly List<ShakeEmitter> instances = new List<ShakeEmitter>();

        public bool shakeOnStart = true;
        public Wave wave;
        public float duration;
        public float radius;
        public bool amplitudeTimeDecay = true;

        [System.NonSerialized] float stopwatch = float.PositiveInfinity;
        [System.NonSerialized] Vector3 axis;
        [System.NonSerialized] float halfPeriodTimer;

        void OnEnable() { instances.Add(this); }

        void Start() { if (shakeOnStart) StartShake(); }
        void OnDisable() { instances.Remove(this); }

        public void StartShake()
        {
            stopwatch = 0f;
            halfPeriodTimer = 0f;
            axis = RandomAxis();
        }

        void Update()
        {
            stopwatch += Time.deltaTime;
            // A fresh direction each half period, as a shake changes its axis.
            halfPeriodTimer += Time.deltaTime;
            if (wave.frequency > 0f && halfPeriodTimer >= 0.5f / wave.frequency)
            {
                halfPeriodTimer = 0f;
                axis = RandomAxis();
            }
        }

        static Vector3 RandomAxis()
        {
            float z = Random.Range(-1f, 1f), a = Random.Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
            return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
        }

        public bool isShaking => stopwatch < duration;

        /// <summary>This emitter's shake at a point: the wave, fading with distance and (optionally) with time.</summary>
        public Vector3 CurrentShakeAt(Vector3 point)
        {
            if (!isShaking) return Vector3.zero;
            float r = radius;
            float d = Vector3.Distance(point, transform.position);
            if (d > r) return Vector3.zero;
            float falloff = r > 0f ? 1f - d / r : 1f;
            float decay = amplitudeTimeDecay && duration > 0f ? 1f - stopwatch / duration : 1f;
            return axis * (wave.Evaluate(stopwatch) * falloff * decay);
        }

        public static Vector3 ComputeTotalShakeAtPoint(Vector3 position)
        {
            Vector3 sum = Vector3.zero;
            foreach (ShakeEmitter e in instances) if (e) sum += e.CurrentShakeAt(position);
            return sum;
        }

        /// <summary>A shake at a point that removes itself once it ends.</summary>
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            ShakeEmitter e = go.AddComponent<ShakeEmitter>();
            e.wave = wave;
            e.duration = duration;
            e.radius = radius;
            e.amplitudeTimeDecay = amplitudeTimeDecay;
            e.StartShake();
            go.AddComponent<DestroyOnTimer>().duration = duration;
            return e;
        }
    }
}
