// Stand-in for Unity's UnityEngine.ParticleSystem and ParticleSystemRenderer. The modules are
// data (structs writing through to their system, as in Unity). Emitted particles are kept in a
// list and simulated up to Time.time whenever the system is read or emits (position += velocity *
// dt, gravity, drag and speed limit, lifetime, size over life). Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMax = constant; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>Value at normalised time t; lerp picks between the two constants/curves.</summary>
            public float Evaluate(float t, float lerp = 0.5f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Curve: return curve != null ? curve.Evaluate(t) * curveMultiplier : curveMultiplier;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerp);
                    default: return constant;
                }
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public Color Evaluate(float t, float lerp = 0.5f)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Gradient: return gradient != null ? gradient.Evaluate(t) : new Color(1f, 1f, 1f, 1f);
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerp);
                    default: return color;
                }
            }
        }

        public struct Particle
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime, remainingLifetime, rotation, angularVelocity;
            public Color32 startColor;
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasLifetime, hasColor, hasRotation, hasAngular;
            Vector3 m_Position, m_Velocity; float m_Size, m_Life, m_Rotation, m_Angular; Color32 m_Color;
            public Vector3 position { get => m_Position; set { m_Position = value; hasPosition = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; hasVelocity = true; } }
            public float startSize { get => m_Size; set { m_Size = value; hasSize = true; } }
            public float startLifetime { get => m_Life; set { m_Life = value; hasLifetime = true; } }
            public Color32 startColor { get => m_Color; set { m_Color = value; hasColor = true; } }
            public float rotation { get => m_Rotation; set { m_Rotation = value; hasRotation = true; } }
            public float angularVelocity { get => m_Angular; set { m_Angular = value; hasAngular = true; } }
        }

        // ---- module data (serialised so clones keep it) ----
        [SerializeField] bool m_Loop = true, m_PlayOnAwake = true;
        [SerializeField] int m_MaxParticles = 1000;
        [SerializeField] MinMaxCurve m_Gravity = 0f, m_StartLifetime = 5f, m_StartSize = 1f;
        [SerializeField] MinMaxGradient m_StartColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] ParticleSystemSimulationSpace m_Space;
        [SerializeField] bool m_EmissionOn = true;
        [SerializeField] bool m_ShapeOn = true;
        [SerializeField] bool m_LimitOn, m_DragBySize = true;
        [SerializeField] MinMaxCurve m_Limit = 1f, m_Drag = 0f;
        [SerializeField] bool m_SizeOn;
        [SerializeField] MinMaxCurve m_SizeCurve = 1f;
        [SerializeField] bool m_ColorOn;
        [SerializeField] MinMaxGradient m_ColorGradient = new Color(1f, 1f, 1f, 1f);

        // ---- runtime ----
        [NonSerialized] readonly List<Particle> particles = new List<Particle>();
        [NonSerialized] bool playing, started;
        [NonSerialized] float simTime = float.NaN;

        public struct MainModule
        {
            internal ParticleSystem s;
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public MinMaxCurve gravityModifier { get => s.m_Gravity; set => s.m_Gravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_EmissionOn; set => s.m_EmissionOn = value; }
        }
        public struct ShapeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_ShapeOn; set => s.m_ShapeOn = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_LimitOn; set => s.m_LimitOn = value; }
            public MinMaxCurve limit { get => s.m_Limit; set => s.m_Limit = value; }
            public MinMaxCurve drag { get => s.m_Drag; set => s.m_Drag = value; }
            public bool multiplyDragByParticleSize { get => s.m_DragBySize; set => s.m_DragBySize = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_SizeOn; set => s.m_SizeOn = value; }
            public MinMaxCurve size { get => s.m_SizeCurve; set => s.m_SizeCurve = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_ColorOn; set => s.m_ColorOn = value; }
            public MinMaxGradient color { get => s.m_ColorGradient; set => s.m_ColorGradient = value; }
        }

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };

        /// <summary>
        /// playing is never set back to false in this class, so a finished non-looping system still
        /// reports playing, while Unity reports false once it has stopped and its particles are
        /// gone.
        /// </summary>
        public bool isPlaying { get { Advance(); return playing; } }
        public int particleCount { get { Advance(); return particles.Count; } }

        /// <summary>
        /// withChildren is ignored and child systems are not started, unlike Unity, where Play
        /// starts them too by default.
        /// </summary>
        public void Play(bool withChildren = true) { Advance(); playing = started = true; }

        /// <summary>Emits count particles; fields not set in the params take the main module's start values (still, upright).</summary>
        public void Emit(EmitParams e, int count)
        {
            Advance();
            for (int i = 0; i < count; i++)
            {
                if (particles.Count >= m_MaxParticles) { return; }
                // Unset fields differ from Unity here: velocity is zero and position is the
                // system's origin, with neither start speed nor the shape module applied, and
                // rotation is 0 rather than the main module's start rotation.
                var p = new Particle
                {
                    position = e.hasPosition ? e.position : (m_Space == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero),
                    startSize = e.hasSize ? e.startSize : m_StartSize.Evaluate(0f, Random.value),
                    startLifetime = e.hasLifetime ? e.startLifetime : m_StartLifetime.Evaluate(0f, Random.value),
                    startColor = e.hasColor ? e.startColor : (Color32)m_StartColor.Evaluate(0f, Random.value),
                    rotation = e.hasRotation ? e.rotation : 0f,
                    angularVelocity = e.hasAngular ? e.angularVelocity : 0f,
                };
                p.velocity = e.hasVelocity ? e.velocity : Vector3.zero;
                p.remainingLifetime = p.startLifetime;
                particles.Add(p);
            }
        }

        float SizeNow(Particle p)
        {
            float age = p.startLifetime > 0f ? 1f - p.remainingLifetime / p.startLifetime : 1f;
            return m_SizeOn ? p.startSize * m_SizeCurve.Evaluate(age, 0.5f) : p.startSize;
        }

        // Brings the simulation up to Time.time (lazily, so no per-frame hook is needed).
        void Advance()
        {
            float now = Time.time;
            if (float.IsNaN(simTime) || now < simTime) { simTime = now; return; }
            float dt = now - simTime;
            simTime = now;
            // The very first read only sets the clock, so a playOnAwake system reports playing
            // from the second read on, whereas Unity starts it when the component awakes.
            if (!started && m_PlayOnAwake) { started = playing = true; }
            if (dt > 0f) { Step(dt); }
        }

        void Step(float total)
        {
            while (total > 1e-6f)
            {
                float dt = Math.Min(total, 1f / 60f);
                total -= dt;
                // Gravity here, like limit and drag below, takes the midpoint of two constants for
                // every particle, where Unity picks a random value between them for each particle.
                Vector3 g = Physics.gravity * m_Gravity.Evaluate(0f, 0.5f);
                for (int i = particles.Count - 1; i >= 0; i--)
                {
                    Particle p = particles[i];
                    p.remainingLifetime -= dt;
                    if (p.remainingLifetime <= 0f) { particles.RemoveAt(i); continue; }
                    float age = p.startLifetime > 0f ? 1f - p.remainingLifetime / p.startLifetime : 1f;
                    p.velocity += g * dt;
                    if (m_LimitOn)
                    {
                        float drag = m_Drag.Evaluate(age, 0.5f) * (m_DragBySize ? SizeNow(p) : 1f);
                        p.velocity *= Mathf.Max(0f, 1f - drag * dt);
                        float lim = m_Limit.Evaluate(age, 0.5f);
                        if (p.velocity.magnitude > lim) { p.velocity = p.velocity.normalized * lim; }
                    }
                    p.position += p.velocity * dt;
                    p.rotation += p.angularVelocity * dt;
                    particles[i] = p;
                }
            }
        }

        public override string ToString() => "ParticleSystem " + (isPlaying ? "playing" : "stopped") + " particles=" + particleCount + "/" + m_MaxParticles;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
    }
}
