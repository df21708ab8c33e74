// Stand-in for Unity's legacy animation (Animation, AnimationClip, AnimationState) and the
// Animator. Legacy clips really pose transforms: a clip keeps float curves bound to
// "path" + Transform property (localPosition/localRotation/localScale .x/.y/.z/.w), SampleAnimation
// evaluates them onto the hierarchy, and Animation advances its playing states each Update
// (wrap modes, cross-fade weights) and blends them onto the bones. The Animator is a data holder:
// it has no controller layers, and keeps the state each layer was told to play.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimationCullingType { AlwaysAnimate = 0 }

    public sealed class AnimationClip : Object
    {
        // One track per bound path: curves for position xyz, rotation xyzw, scale xyz (null if unbound).
        [Serializable]
        internal sealed class Track
        {
            public string path;
            public AnimationCurve[] c = new AnimationCurve[10];
        }

        [SerializeField] List<Track> m_Tracks = new List<Track>();
        public bool legacy;
        public float frameRate = 60f;
        public WrapMode wrapMode;

        /// <summary>The last key time over all curves.</summary>
        public float length
        {
            get
            {
                float l = 0f;
                foreach (Track t in m_Tracks)
                {
                    foreach (AnimationCurve c in t.c) { if (c != null && c.length > 0) { l = Mathf.Max(l, c.keys[c.length - 1].time); } }
                }
                return l;
            }
        }
        static int Channel(string prop)
        {
            switch (prop)
            {
                case "localPosition.x":return 0;
                case "localPosition.y":return 1;
                case "localPosition.z":return 2;
                case "localRotation.x":return 3;
                case "localRotation.y":return 4;
                case "localRotation.z":return 5;
                case "localRotation.w":return 6;
                case "localScale.x":return 7;
                case "localScale.y":return 8;
                case "localScale.z":return 9;
                default: return -1;
            }
        }

        /// <summary>Binds a curve to a Transform property under a path; a null curve removes it.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            int ch = Channel(propertyName);
            if (type != typeof(Transform) || ch < 0) { throw new NotSupportedException("AnimationClip.SetCurve: only Transform local position/rotation/scale, not " + type?.Name + "." + propertyName); }
            Track t = m_Tracks.Find(x => x.path == relativePath);
            if (t == null) { m_Tracks.Add(t = new Track { path = relativePath ?? "" }); }
            t.c[ch] = curve;
        }

        /// <summary>
        /// Flips quaternion signs so each rotation key lies on the same side as the one before;
        /// tracks that need a flip are resampled at the union of their rotation key times.
        /// </summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (Track t in m_Tracks)
            {
                if (t.c[3] == null || t.c[4] == null || t.c[5] == null || t.c[6] == null) { continue; }
                var times = new SortedSet<float>();
                for (int k = 3; k < 7; k++) { foreach (Keyframe key in t.c[k].keys) { times.Add(key.time); } }
                var ts = new List<float>(times);
                var qs = new Quaternion[ts.Count];
                bool flipped = false;
                for (int i = 0; i < ts.Count; i++)
                {
                    qs[i] = new Quaternion(t.c[3].Evaluate(ts[i]), t.c[4].Evaluate(ts[i]), t.c[5].Evaluate(ts[i]), t.c[6].Evaluate(ts[i]));
                    if (i > 0 && Dot4(qs[i], qs[i - 1]) < 0f) { qs[i] = Scale(qs[i], -1f); flipped = true; }
                }
                if (!flipped) { continue; }
                for (int k = 0; k < 4; k++)
                {
                    var keys = new Keyframe[ts.Count];
                    for (int i = 0; i < ts.Count; i++) { keys[i] = new Keyframe(ts[i], k == 0 ? qs[i].x : k == 1 ? qs[i].y : k == 2 ? qs[i].z : qs[i].w); }
                    for (int i = 0; i < keys.Length; i++)
                    {
                        keys[i].inTangent = i > 0 ? (keys[i].value - keys[i - 1].value) / Mathf.Max(1e-4f, keys[i].time - keys[i - 1].time) : 0f;
                        keys[i].outTangent = i + 1 < keys.Length ? (keys[i + 1].value - keys[i].value) / Mathf.Max(1e-4f, keys[i + 1].time - keys[i].time) : 0f;
                    }
                    t.c[3 + k] = new AnimationCurve(keys);
                }
            }
        }

        // Rotations handled as plain 4-vectors (sign flips, weighted sums).
        internal static float Dot4(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        internal static Quaternion Scale(Quaternion a, float k) => new Quaternion(a.x * k, a.y * k, a.z * k, a.w * k);

        /// <summary>Poses the hierarchy under <paramref name="go"/> at <paramref name="time"/> seconds.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            var pose = new Pose();
            pose.Add(this, go.transform, time, 1f);
            pose.Apply();
        }

        /// <summary>Weighted accumulation of sampled channels per transform, then applied.</summary>
        internal sealed class Pose
        {
            sealed class Acc
            {
                public Vector3 p, s; public Quaternion q = new Quaternion(0f, 0f, 0f, 0f);
                public float wp, wq, ws;
                public bool hp, hq, hs;
            }
            readonly Dictionary<Transform, Acc> acc = new Dictionary<Transform, Acc>();

            public void Add(AnimationClip clip, Transform root, float time, float weight)
            {
                foreach (Track t in clip.m_Tracks)
                {
                    Transform tr = string.IsNullOrEmpty(t.path) ? root : root.Find(t.path);
                    if (!tr) { continue; }
                    if (!acc.TryGetValue(tr, out Acc a)) { acc[tr] = a = new Acc(); }
                    AnimationCurve[] c = t.c;
                    if (c[0] != null || c[1] != null || c[2] != null)
                    {
                        Vector3 cur = tr.localPosition;
                        a.p += new Vector3(Ev(c[0], time, cur.x), Ev(c[1], time, cur.y), Ev(c[2], time, cur.z)) * weight;
                        a.wp += weight; a.hp = true;
                    }
                    if (c[3] != null || c[4] != null || c[5] != null || c[6] != null)
                    {
                        Quaternion cur = tr.localRotation;
                        var q = new Quaternion(Ev(c[3], time, cur.x), Ev(c[4], time, cur.y), Ev(c[5], time, cur.z), Ev(c[6], time, cur.w));
                        if (a.hq && Dot4(a.q, q) < 0f) { q = Scale(q, -1f); }
                        a.q = new Quaternion(a.q.x + q.x * weight, a.q.y + q.y * weight, a.q.z + q.z * weight, a.q.w + q.w * weight);
                        a.wq += weight; a.hq = true;
                    }
                    if (c[7] != null || c[8] != null || c[9] != null)
                    {
                        Vector3 cur = tr.localScale;
                        a.s += new Vector3(Ev(c[7], time, cur.x), Ev(c[8], time, cur.y), Ev(c[9], time, cur.z)) * weight;
                        a.ws += weight; a.hs = true;
                    }
                }
            }

            static float Ev(AnimationCurve c, float t, float fallback) => c != null && c.length > 0 ? c.Evaluate(t) : fallback;

            public void Apply()
            {
                foreach (var e in acc)
                {
                    Acc a = e.Value;
                    if (a.hp && a.wp > 0f) { e.Key.localPosition = a.p / a.wp; }
                    if (a.hq && Dot4(a.q, a.q) > 1e-12f)
                    {
                        e.Key.localRotation = Scale(a.q, 1f / Mathf.Sqrt(Dot4(a.q, a.q)));
                    }
                    if (a.hs && a.ws > 0f) { e.Key.localScale = a.s / a.ws; }
                }
            }
        }
    }

    /// <summary>One clip's playback in an Animation: time, speed, wrap, weight, enabled.</summary>
    public sealed class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public float time;
        public float speed = 1f;
        public float weight;
        public bool enabled;
        public WrapMode wrapMode;
        internal float fadeTarget, fadeRate;          // weight moves toward fadeTarget at fadeRate per second

        public float length => clip ? clip.length : 0f;

        /// <summary>Clip time after the wrap mode (loop, ping-pong or clamp).</summary>
        internal float WrappedTime
        {
            get
            {
                float l = length;
                if (l <= 0f) { return 0f; }
                switch (wrapMode)
                {
                    case WrapMode.Loop: return Mathf.Repeat(time, l);
                    case WrapMode.PingPong: return l - Mathf.Abs(Mathf.Repeat(time, 2f * l) - l);
                    default: return Mathf.Clamp(time, 0f, l);
                }
            }
        }

        public static implicit operator bool(AnimationState s) => s != null;
    }

    public sealed class Animation : Behaviour
    {
        [SerializeField] List<AnimationClip> m_Clips = new List<AnimationClip>();
        [SerializeField] List<string> m_Names = new List<string>();
        public AnimationCullingType cullingType;
        [NonSerialized] List<AnimationState> states;

        List<AnimationState> States
        {
            get
            {
                if (states == null)
                {
                    // Built lazily so a clone (whose clip lists were copied) gets its own states.
                    states = new List<AnimationState>();
                    for (int i = 0; i < m_Clips.Count; i++) { states.Add(NewState(m_Clips[i], m_Names[i])); }
                }
                return states;
            }
        }

        AnimationState NewState(AnimationClip c, string n)
            => new AnimationState { clip = c, name = n, wrapMode = c.wrapMode };

        public void AddClip(AnimationClip c, string newName)
        {
            int i = m_Names.IndexOf(newName);
            if (i >= 0) { m_Clips[i] = c; States[i] = NewState(c, newName); return; }
            m_Clips.Add(c); m_Names.Add(newName);
            if (states != null) { states.Add(NewState(c, newName)); }
        }

        public AnimationClip GetClip(string n) { int i = m_Names.IndexOf(n); return i >= 0 ? m_Clips[i] : null; }
        public AnimationState this[string n] { get { int i = m_Names.IndexOf(n); return i >= 0 ? States[i] : null; } }

        public bool IsPlaying(string n) { AnimationState s = this[n]; return s != null && s.enabled; }

        /// <summary>Fades the named state in and the others out over fadeLength seconds.</summary>
        public void CrossFade(string n, float fadeLength = 0.3f)
        {
            AnimationState t = this[n];
            if (t == null) { return; }
            float rate = fadeLength > 0f ? 1f / fadeLength : float.PositiveInfinity;
            foreach (AnimationState s in States)
            {
                if (s == t || !s.enabled) { continue; }
                s.fadeTarget = 0f; s.fadeRate = rate;
            }
            if (!t.enabled) { t.enabled = true; t.weight = 0f; }
            t.fadeTarget = 1f; t.fadeRate = rate;
        }

        public void Stop() { foreach (AnimationState s in States) { Halt(s); } }
        static void Halt(AnimationState s) { s.enabled = false; s.weight = 0f; s.time = 0f; s.fadeRate = 0f; }

        /// <summary>Poses the bones from the enabled states now, without advancing time.</summary>
        public void Sample()
        {
            var pose = new AnimationClip.Pose();
            bool any = false;
            foreach (AnimationState s in States)
            {
                if (!s.enabled || s.weight <= 0f || !s.clip) { continue; }
                pose.Add(s.clip, transform, s.WrappedTime, s.weight);
                any = true;
            }
            if (any) { pose.Apply(); }
        }

        /// <summary>Advances time and fades, stops finished Once clips, then poses the bones.</summary>
        void Update()
        {
            float dt = Time.deltaTime;
            foreach (AnimationState s in States)
            {
                if (!s.enabled) { continue; }
                s.time += dt * s.speed;
                if (s.fadeRate > 0f)
                {
                    s.weight = Mathf.MoveTowards(s.weight, s.fadeTarget, s.fadeRate * dt);
                    if (s.weight == s.fadeTarget) { s.fadeRate = 0f; if (s.weight <= 0f) { Halt(s); continue; } }
                }
                bool once = s.wrapMode == WrapMode.Once || s.wrapMode == WrapMode.Default;
                if (once && s.length > 0f && s.time >= s.length) { Sample(); Halt(s); }
            }
            Sample();
        }

        public override string ToString()
        {
            var on = States.FindAll(s => s.enabled).ConvertAll(s => s.name + "@" + s.time.ToString("0.00") + "s w" + s.weight.ToString("0.00"));
            return "Animation clips=" + m_Clips.Count + " playing=[" + string.Join(", ", on) + "]";
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    /// <summary>An animator's layout (none is ever built here, so an Animator has no layers).</summary>
    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController m_Controller;
        public float speed = 1f;
        [NonSerialized] readonly Dictionary<int, string> names = new Dictionary<int, string>();
        [NonSerialized] readonly Dictionary<int, string> playing = new Dictionary<int, string>();   // layer -> state

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }

        /// <summary>Unity's name hash (CRC-32 of the UTF-8 bytes).</summary>
        public static int StringToHash(string s)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) { crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1; }
            }
            return (int)~crc;
        }

        int Hash(string n) { int h = StringToHash(n); names[h] = n; return h; }

        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        // Parameter values are not kept; their names are, for naming states played by hash.
        public void SetFloat(string n, float v) => Hash(n);
        public void SetBool(string n, bool v) => Hash(n);
        public int GetLayerIndex(string layerName) => -1;
        public bool HasState(int layer, int stateID) => false;

        public void CrossFadeInFixedTime(string stateName, float duration, int layer = -1, float fixedTime = 0f) => CrossFadeAt(Hash(stateName), layer);
        public void CrossFadeInFixedTime(int stateHash, float duration, int layer = -1, float fixedTime = 0f) => CrossFadeAt(stateHash, layer);

        /// <summary>Records the state on its layer (-1: layer 0); nothing plays.</summary>
        void CrossFadeAt(int hash, int layer)
        {
            if (layer < 0) layer = 0;
            playing[layer] = names.TryGetValue(hash, out string k) ? k : "#" + hash;
        }

        public override string ToString() => "Animator speed=" + speed + " 0=" + (playing.TryGetValue(0, out string p) ? p : null);
    }

}
