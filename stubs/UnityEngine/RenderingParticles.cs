// Stand-in for the Unity engine: particle systems (their module settings and play state; no particles are simulated).
namespace UnityEngine;

public enum ParticleSystemSimulationSpace { Local }
public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
public enum ParticleSystemShapeType { Cone = 4, Box = 5 }
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemRenderMode { Billboard }

/// <summary>Draws a particle system; its settings only.</summary>
public class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; }
}

/// <summary>An emitter: the settings of its modules and whether it is playing, paused or stopped.
/// The module structs are views that read and write the system's own fields, as in Unity.</summary>
[RequireComponent(typeof(ParticleSystemRenderer))]
public class ParticleSystem : Component
{
    enum State { Stopped, Playing, Paused }
    State m_state = State.Playing; // play on awake

    float m_duration = 5f, m_gravity;
    bool m_loop = true, m_prewarm;
    MinMaxCurve m_lifetime = 5f, m_speed = 5f, m_size = 1f, m_rotation = 0f, m_rate = 10f, m_rotZ = 0f, m_sizeOver = 1f;
    MinMaxGradient m_color = Color.white, m_colorOver = Color.white;
    ParticleSystemSimulationSpace m_space;
    ParticleSystemScalingMode m_scaling = ParticleSystemScalingMode.Local;
    int m_max = 1000;
    bool m_collision, m_rotOn, m_sizeOn, m_colorOn;
    ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
    Vector3 m_shapeScale = Vector3.one;

    public bool isPlaying => m_state == State.Playing;
    public bool isPaused => m_state == State.Paused;

    public void Play(bool withChildren = true) => Each(withChildren, p => p.m_state = State.Playing);
    public void Pause(bool withChildren = true) => Each(withChildren, p => { if (p.m_state == State.Playing) p.m_state = State.Paused; });
    /// <summary>
    /// stopBehavior is ignored here, and both choices just set the stopped state. In Unity,
    /// StopEmitting lets live particles run out and StopEmittingAndClear removes them at once. With
    /// no particles simulated, the two end the same.
    /// </summary>
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        => Each(withChildren, p => p.m_state = State.Stopped);

    void Each(bool withChildren, System.Action<ParticleSystem> act)
    {
        if (!withChildren) { act(this); return; }
        foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) act(p);
    }

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public ShapeModule shape => new(this);
    public CollisionModule collision => new(this);
    public RotationOverLifetimeModule rotationOverLifetime => new(this);
    public SizeOverLifetimeModule sizeOverLifetime => new(this);
    public ColorOverLifetimeModule colorOverLifetime => new(this);

    public struct MainModule
    {
        readonly ParticleSystem s;
        internal MainModule(ParticleSystem s) => this.s = s;
        public float duration { get => s.m_duration; set => s.m_duration = value; }
        public bool loop { get => s.m_loop; set => s.m_loop = value; }
        public bool prewarm { get => s.m_prewarm; set => s.m_prewarm = value; }
        public MinMaxCurve startLifetime { get => s.m_lifetime; set => s.m_lifetime = value; }
        public MinMaxCurve startSpeed { get => s.m_speed; set => s.m_speed = value; }
        public MinMaxCurve startSize { get => s.m_size; set => s.m_size = value; }
        public MinMaxCurve startRotation { get => s.m_rotation; set => s.m_rotation = value; }
        public MinMaxGradient startColor { get => s.m_color; set => s.m_color = value; }
        public float gravityModifier { get => s.m_gravity; set => s.m_gravity = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.m_space; set => s.m_space = value; }
        public ParticleSystemScalingMode scalingMode { get => s.m_scaling; set => s.m_scaling = value; }
        public int maxParticles { get => s.m_max; set => s.m_max = value; }
    }

    public struct EmissionModule
    {
        readonly ParticleSystem s;
        internal EmissionModule(ParticleSystem s) => this.s = s;
        public MinMaxCurve rateOverTime { get => s.m_rate; set => s.m_rate = value; }
    }

    public struct ShapeModule
    {
        readonly ParticleSystem s;
        internal ShapeModule(ParticleSystem s) => this.s = s;
        public ParticleSystemShapeType shapeType { get => s.m_shapeType; set => s.m_shapeType = value; }
        public Vector3 scale { get => s.m_shapeScale; set => s.m_shapeScale = value; }
    }

    public struct CollisionModule
    {
        readonly ParticleSystem s;
        internal CollisionModule(ParticleSystem s) => this.s = s;
        public bool enabled { get => s.m_collision; set => s.m_collision = value; }
    }

    public struct RotationOverLifetimeModule
    {
        readonly ParticleSystem s;
        internal RotationOverLifetimeModule(ParticleSystem s) => this.s = s;
        public bool enabled { get => s.m_rotOn; set => s.m_rotOn = value; }
        public MinMaxCurve z { get => s.m_rotZ; set => s.m_rotZ = value; }
    }

    public struct SizeOverLifetimeModule
    {
        readonly ParticleSystem s;
        internal SizeOverLifetimeModule(ParticleSystem s) => this.s = s;
        public bool enabled { get => s.m_sizeOn; set => s.m_sizeOn = value; }
        public MinMaxCurve size { get => s.m_sizeOver; set => s.m_sizeOver = value; }
    }

    public struct ColorOverLifetimeModule
    {
        readonly ParticleSystem s;
        internal ColorOverLifetimeModule(ParticleSystem s) => this.s = s;
        public bool enabled { get => s.m_colorOn; set => s.m_colorOn = value; }
        public MinMaxGradient color { get => s.m_colorOver; set => s.m_colorOver = value; }
    }

    /// <summary>A constant, a random range, or a curve times a multiplier.</summary>
    public struct MinMaxCurve
    {
        public float constantMin, constantMax, curveMultiplier;
        public AnimationCurve curve;

        public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
        public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    /// <summary>A colour, a random pick between two colours, or a gradient.</summary>
    public struct MinMaxGradient
    {
        public Color colorMin, colorMax;
        public Gradient gradient;

        public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
        public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
        public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
        public static implicit operator MinMaxGradient(Color color) => new(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
    }
}
