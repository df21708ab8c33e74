// Stand-in for Unity's UnityEngine.AnimationCurve, Keyframe, WrapMode and Gradient: curves evaluated
// with Hermite tangents (clamped outside the keys), gradients blended between colour and alpha keys.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set { m_Keys = new List<Keyframe>(value ?? Array.Empty<Keyframe>()); m_Keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        }

        public int length => m_Keys.Count;

        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            // Outside the first and last keys, this stub always holds the end values. Unity's
            // curves do that only under their default clamp wrap modes; they can also loop or
            // ping-pong past the ends.
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 1;
            while (m_Keys[i].time < time) i++;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;   // stepped
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f, h10 = s3 - 2f * s2 + s, h01 = -2f * s3 + 3f * s2, h11 = s3 - s2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>
        /// Keys are always blended linearly here. Unity's Gradient also has a Fixed mode, which
        /// steps from one key's colour to the next.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            var ck = m_ColorKeys;
            if (ck.Length > 0)
            {
                c = ck[ck.Length - 1].color;
                if (time <= ck[0].time) c = ck[0].color;
                else for (int i = 1; i < ck.Length; i++)
                    if (time <= ck[i].time) { c = Color.Lerp(ck[i - 1].color, ck[i].color, Mathf.InverseLerp(ck[i - 1].time, ck[i].time, time)); break; }
            }
            var ak = m_AlphaKeys;
            c.a = 1f;
            if (ak.Length > 0)
            {
                c.a = ak[ak.Length - 1].alpha;
                if (time <= ak[0].time) c.a = ak[0].alpha;
                else for (int i = 1; i < ak.Length; i++)
                    if (time <= ak[i].time) { c.a = Mathf.Lerp(ak[i - 1].alpha, ak[i].alpha, Mathf.InverseLerp(ak[i - 1].time, ak[i].time, time)); break; }
            }
            return c;
        }
    }
}
