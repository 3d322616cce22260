// Stand-in for Unity's ParticleSystem: the modules keep their settings as data on the system; Play/Stop/Emit are plain state (no simulation).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum ParticleSystemSimulationSpace { World = 1 }
public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2}
public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, MeshRenderer = 13, SkinnedMeshRenderer = 14 }
public enum ParticleSystemRenderMode { Billboard = 0 }
public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
public enum ParticleSystemCurveMode { Curve = 1, TwoConstants = 3 }
public enum ParticleSystemTrailMode { PerParticle = 0 }
public enum ParticleSystemNoiseQuality { Low = 0, High = 2 }

[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component
{
    internal MainModule m_Main = new();
    internal EmissionModule m_Emission = new();
    internal ShapeModule m_Shape = new();
    internal ColorOverLifetimeModule m_Col = new();
    internal SizeOverLifetimeModule m_Size = new();
    internal RotationOverLifetimeModule m_Rot = new();
    internal NoiseModule m_Noise = new();
    internal TrailModule m_Trails = new();
    internal LightsModule m_Lights = new();
    [NonSerialized] private bool m_Playing, m_Emitting;
    [NonSerialized] private float m_Time;
    [NonSerialized] private readonly List<Particle> m_Particles = new();

    public MainModule main => m_Main;
    public EmissionModule emission => m_Emission;
    public ShapeModule shape => m_Shape;
    public ColorOverLifetimeModule colorOverLifetime => m_Col;
    public SizeOverLifetimeModule sizeOverLifetime => m_Size;
    public RotationOverLifetimeModule rotationOverLifetime => m_Rot;
    public NoiseModule noise => m_Noise;
    public TrailModule trails => m_Trails;
    public LightsModule lights => m_Lights;

    public bool isPlaying => m_Playing;
    // The particles given by Emit or SetParticles (not simulated).
    public int particleCount => m_Particles.Count;

    internal override void InternalEnable() { if (m_Main.playOnAwake) PlaySelf(); }
    internal override void InternalDisable() { m_Playing = m_Emitting = false; m_Particles.Clear(); }

    private ParticleSystem[] Systems(bool withChildren) => withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    public void Play() => Play(true);
    public void Play(bool withChildren) { foreach (var ps in Systems(withChildren)) ps.PlaySelf(); }
    private void PlaySelf()
    {
        if (m_Playing && m_Emitting) return;
        m_Playing = m_Emitting = true;
        m_Time = 0f;
    }

    public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
    {
        foreach (var ps in Systems(withChildren))
        {
            ps.m_Emitting = false;
            if (stopBehavior != ParticleSystemStopBehavior.StopEmittingAndClear) continue;
            ps.m_Particles.Clear();
            if (ps.m_Playing) ps.Stopped();
        }
    }

    /// <summary>
    /// Unlike Unity, which places emitted particles by the shape module and gives them start speed
    /// and rotation, this stub puts every particle at the system's world position (in World space)
    /// or at the origin, with no velocity.
    /// </summary>
    public void Emit(int count)
    {
        for (int i = 0; i < count && m_Particles.Count < m_Main.maxParticles; i++)
        {
            // Evaluating with lerpFactor 1 always takes the upper end, so a TwoConstants lifetime
            // of (2, 4) always gives 4 here, where Unity picks a random value in the range;
            // startSize and startColor below follow the same rule.
            float life = m_Main.startLifetime.Evaluate(0f, 1f);
            m_Particles.Add(new Particle
            {
                position = m_Main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                startLifetime = life, remainingLifetime = life,
                startSize = m_Main.startSize.Evaluate(0f, 1f), startColor = m_Main.startColor.Evaluate(0f, 1f)
            });
        }
    }

    public int GetParticles(Particle[] particles)
    {
        int n = Math.Min(particles.Length, m_Particles.Count);
        m_Particles.CopyTo(0, particles, 0, n);
        return n;
    }
    public void SetParticles(Particle[] particles, int size)
    {
        m_Particles.Clear();
        for (int i = 0; i < Math.Min(size, particles.Length); i++) m_Particles.Add(particles[i]);
    }

    // A system that does not loop stops once its duration and its particles' lifetime have passed.
    internal override void EngineTick()
    {
        // Particles never age here, and remainingLifetime stays as it was set, unlike Unity. A
        // looping system returns at once, so after Stop with StopEmitting it stays isPlaying and
        // its stopAction never runs. In Unity it stops once its particles have died.
        if (!m_Playing || m_Main.loop) return;
        m_Time += Time.deltaTime;
        if (m_Time >= m_Main.duration) m_Emitting = false;
        if (m_Time >= m_Main.duration + m_Main.startLifetime.constantMax) { m_Particles.Clear(); Stopped(); }
    }

    private void Stopped()
    {
        m_Playing = m_Emitting = false;
        if (m_Main.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
        else if (m_Main.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
    }

    public struct MinMaxCurve
    {
        private ParticleSystemCurveMode m_Mode;
        private float m_Multiplier, m_Min, m_Max;
        private AnimationCurve m_Curve;

        public MinMaxCurve(float constant) { m_Max = constant; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) { m_Mode = ParticleSystemCurveMode.Curve; m_Multiplier = multiplier; m_Curve = curve; }
        public MinMaxCurve(float min, float max) { m_Mode = ParticleSystemCurveMode.TwoConstants; m_Min = min; m_Max = max; }
        public float constantMax { get => m_Max; set => m_Max = value; }
        public float Evaluate(float time, float lerpFactor) => m_Mode switch
        {
            ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(m_Min, m_Max, lerpFactor),
            ParticleSystemCurveMode.Curve => (m_Curve?.Evaluate(time) ?? 0f) * m_Multiplier,
            _ => m_Max
        };
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    public struct MinMaxGradient
    {
        public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMax = color; }
        public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
        public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
        public MinMaxGradient(Gradient min, Gradient max) { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

        public ParticleSystemGradientMode mode { get; set; }
        public Gradient gradientMax { get; set; }
        public Gradient gradientMin { get; set; }
        public Color colorMax { get; set; }
        public Color colorMin { get; set; }
        public Color color { get => colorMax; set => colorMax = value; }
        public Gradient gradient { get => gradientMax; set => gradientMax = value; }
        public Color Evaluate(float time, float lerpFactor) => mode switch
        {
            ParticleSystemGradientMode.Color => colorMax,
            ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
            ParticleSystemGradientMode.Gradient => gradientMax?.Evaluate(time) ?? Color.white,
            ParticleSystemGradientMode.TwoGradients => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
            _ => gradientMax?.Evaluate(lerpFactor) ?? Color.white
        };
        public static implicit operator MinMaxGradient(Color color) => new(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
    }

    public struct Burst
    {
        public Burst(float _time, short _count) { time = _time; count = _count; }
        public float time { get; set; }
        public MinMaxCurve count { get; set; }
    }

    public struct Particle
    {
        public Vector3 position { get; set; }
        public float remainingLifetime { get; set; }
        public float startLifetime { get; set; }
        public Color32 startColor { get; set; }
        public float startSize { get; set; }
    }

    public sealed class MainModule
    {
        public float duration { get; set; } = 5f;
        public bool loop { get; set; } = true;
        public MinMaxCurve startLifetime { get; set; } = 5f;
        public MinMaxCurve startSpeed { get; set; } = 5f;
        public MinMaxCurve startSize { get; set; } = 1f;
        public MinMaxCurve startRotation { get; set; }
        public MinMaxGradient startColor { get; set; } = Color.white;
        public MinMaxCurve gravityModifier { get; set; }
        public ParticleSystemSimulationSpace simulationSpace { get; set; }
        public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
        public bool playOnAwake { get; set; } = true;
        public int maxParticles { get; set; } = 1000;
        public ParticleSystemStopAction stopAction { get; set; }
    }

    public sealed class EmissionModule
    {
        /// <summary>
        /// The stub never emits on its own: rateOverTime and these bursts are only stored, while
        /// Unity emits from them as the system plays.
        /// </summary>
        internal Burst[] m_Bursts = new Burst[0];
        public MinMaxCurve rateOverTime { get; set; } = 10f;
        public void SetBursts(Burst[] bursts) => m_Bursts = (Burst[])bursts.Clone();
    }

    public sealed class ShapeModule
    {
        public bool enabled { get; set; } = true;
        public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
        public float radius { get; set; } = 1f;
        public Vector3 position { get; set; }
        public Vector3 scale { get; set; } = Vector3.one;
        public MeshRenderer meshRenderer { get; set; }
        public SkinnedMeshRenderer skinnedMeshRenderer { get; set; }
    }

    public sealed class ColorOverLifetimeModule
    {
        public bool enabled { get; set; }
        public MinMaxGradient color { get; set; } = Color.white;
    }

    public sealed class SizeOverLifetimeModule
    {
        public bool enabled { get; set; }
        public MinMaxCurve size { get; set; } = 1f;
    }

    public sealed class RotationOverLifetimeModule
    {
        public bool enabled { get; set; }
        public MinMaxCurve z { get; set; } = 45f * Mathf.Deg2Rad;
    }

    public sealed class NoiseModule
    {
        public bool enabled { get; set; }
        public MinMaxCurve strength { get; set; } = 1f;
        public float frequency { get; set; } = 0.5f;
        public MinMaxCurve scrollSpeed { get; set; }
        public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
    }

    public sealed class TrailModule
    {
        public bool enabled { get; set; }
        public ParticleSystemTrailMode mode { get; set; }
        public MinMaxCurve lifetime { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.2f;
        public bool dieWithParticles { get; set; } = true;
        public bool inheritParticleColor { get; set; } = true;
        public MinMaxCurve widthOverTrail { get; set; } = 1f;
    }

    public sealed class LightsModule
    {
        public bool enabled { get; set; }
        public float ratio { get; set; }
        public Light light { get; set; }
        public bool useParticleColor { get; set; } = true;
        public bool sizeAffectsRange { get; set; } = true;
        public bool alphaAffectsIntensity { get; set; } = true;
        public float rangeMultiplier { get; set; } = 1f;
        public float intensityMultiplier { get; set; } = 1f;
        public int maxLights { get; set; } = 20;
    }
}

public sealed class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; }
    public Material trailMaterial { get; set; }
}
