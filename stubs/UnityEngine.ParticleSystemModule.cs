// Stand-in for the Unity engine's particle system module (UnityEngine): the system keeps every module setting (the
// module structs write through to it) and counts its live particles; motion and drawing are not simulated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy }
    public enum ParticleSystemShapeType { Box, Circle }
    public enum ParticleSystemNoiseQuality { Low }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, VerticalBillboard }
    public enum ParticleSystemSortMode { None }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            /// <summary>
            /// A MinMaxCurve built from a curve samples as 0 in this stub, because Sample reads
            /// only the two constants, while Unity evaluates the curve scaled by the multiplier. A
            /// curve start lifetime here makes particles that die at birth and are never counted.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constantMin { get; }
            public float constantMax { get; }
            public float curveMultiplier { get; }
            public AnimationCurve curve { get; }
            // The value at u in 0..1 between the two constants (lifetimes and rates are given as constants).
            internal float Sample(float u) => constantMin + (constantMax - constantMin) * u;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this(color, color) { }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public Color colorMin { get; }
            public Color colorMax { get; }
            public Gradient gradient { get; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
            // Unset (null), the particle takes the system's start lifetime.
            internal float? lifetime;
            public float startLifetime { get => lifetime ?? 0f; set => lifetime = value; }
        }

        // The modules are views on the system: their properties are references to its settings below.
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) => this.s = s;
            public ref bool loop => ref s.loop;
            public ref bool playOnAwake => ref s.playOnAwake;
            public ref int maxParticles => ref s.maxParticles;
            public ref ParticleSystemSimulationSpace simulationSpace => ref s.simulationSpace;
            public ref ParticleSystemScalingMode scalingMode => ref s.scalingMode;
            public ref MinMaxCurve startLifetime => ref s.startLifetime;
            public ref MinMaxCurve startSpeed => ref s.startSpeed;
            public ref MinMaxCurve startSize => ref s.startSize;
            public ref bool startSize3D => ref s.startSize3D;
            public ref MinMaxCurve startRotation => ref s.startRotation;
            public ref MinMaxGradient startColor => ref s.startColor;
            public ref MinMaxCurve gravityModifier => ref s.gravityModifier;
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) => this.s = s;
            public ref bool enabled => ref s.emissionOn;
            public ref MinMaxCurve rateOverTime => ref s.rateOverTime;
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) => this.s = s;
            public ref bool enabled => ref s.shapeOn;
            public ref ParticleSystemShapeType shapeType => ref s.shapeType;
            public ref Vector3 scale => ref s.shapeScale;
            public ref Vector3 rotation => ref s.shapeRotation;
            public ref float radius => ref s.shapeRadius;
            public ref float radiusThickness => ref s.shapeThickness;
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) => this.s = s;
            public ref bool enabled => ref s.velocityOn;
            public ref ParticleSystemSimulationSpace space => ref s.velocitySpace;
            public ref MinMaxCurve x => ref s.velocityX;
            public ref MinMaxCurve y => ref s.velocityY;
            public ref MinMaxCurve z => ref s.velocityZ;
            public ref MinMaxCurve orbitalX => ref s.orbitalX;
            public ref MinMaxCurve orbitalY => ref s.orbitalY;
            public ref MinMaxCurve orbitalZ => ref s.orbitalZ;
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) => this.s = s;
            public ref bool enabled => ref s.limitOn;
            public ref MinMaxCurve limit => ref s.limit;
            public ref float dampen => ref s.dampen;
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) => this.s = s;
            public ref bool enabled => ref s.noiseOn;
            public ref MinMaxCurve strength => ref s.noiseStrength;
            public ref float frequency => ref s.noiseFrequency;
            public ref MinMaxCurve scrollSpeed => ref s.noiseScroll;
            public ref ParticleSystemNoiseQuality quality => ref s.noiseQuality;
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) => this.s = s;
            public ref bool enabled => ref s.colorOn;
            public ref MinMaxGradient color => ref s.color;
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) => this.s = s;
            public ref bool enabled => ref s.sizeOn;
            public ref MinMaxCurve size => ref s.size;
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem s) => this.s = s;
            public ref bool enabled => ref s.rotationOn;
            public ref MinMaxCurve z => ref s.rotationZ;
        }

        // Settings, with Unity's defaults where they differ from zero.
        bool loop = true, playOnAwake = true, startSize3D, emissionOn = true, shapeOn = true, velocityOn, limitOn, noiseOn, colorOn, sizeOn, rotationOn;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace simulationSpace, velocitySpace;
        ParticleSystemScalingMode scalingMode;
        ParticleSystemShapeType shapeType;
        ParticleSystemNoiseQuality noiseQuality;
        MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, gravityModifier, rateOverTime = 10f,
            velocityX, velocityY, velocityZ, orbitalX, orbitalY, orbitalZ, limit = 1f, noiseStrength = 1f, noiseScroll, size = 1f,
            rotationZ = Mathf.PI / 4f;
        MinMaxGradient startColor = Color.white, color = Color.white;
        Vector3 shapeScale = Vector3.one, shapeRotation;
        float shapeRadius = 1f, shapeThickness = 1f, dampen, noiseFrequency = 0.5f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        // Live particles, kept as the Time.time each one dies; brought up to date whenever they are looked at.
        static readonly System.Random Rng = new System.Random(1);
        readonly List<float> deaths = new List<float>();
        bool emitting;
        float last = Time.time, carry;

        // Unity adds the renderer with the system and starts it playing when playOnAwake is set.
        void Awake()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            emitting = playOnAwake;
        }

        void Born(float at, float now, float? lifetime = null)
        {
            var death = at + (lifetime ?? startLifetime.Sample((float)Rng.NextDouble()));
            if (death > now && deaths.Count < maxParticles) deaths.Add(death);
        }

        // Drops the particles that have died, then adds those the emission rate made since the last look.
        void Advance()
        {
            float now = Time.time, dt = now - last;
            deaths.RemoveAll(d => d <= now);
            if (dt > 0f)
            {
                float rate = emitting && emissionOn ? Mathf.Max(0f, rateOverTime.Sample(0.5f)) : 0f, total = carry + rate * dt;
                int n = (int)total;
                for (int k = 1; k <= n; k++) Born(last + (k - carry) / rate, now);
                carry = total - n;
                last = now;
            }
            if (deaths.Count > maxParticles) deaths.RemoveRange(maxParticles, deaths.Count - maxParticles);
        }

        public int particleCount { get { Advance(); return deaths.Count; } }
        public bool isPlaying => emitting || particleCount > 0;

        public void Emit(int count) => Emit(default, count);

        public void Emit(EmitParams emitParams, int count)
        {
            Advance();
            for (int i = 0; i < count; i++) Born(Time.time, Time.time, emitParams.lifetime);
        }
        /// <summary>
        /// Play takes no withChildren argument here and starts only this system, while Unity's Play
        /// also plays the child systems by default.
        /// </summary>
        public void Play() { Advance(); emitting = true; }
        /// <summary>
        /// Clear empties only this system here, while Unity's Clear takes withChildren (default
        /// true) and also clears the child systems.
        /// </summary>
        public void Clear() => deaths.Clear();

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            Advance();
            emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
            if (withChildren) foreach (var child in GetComponentsInChildren<ParticleSystem>()) if (child != this) child.Stop(false, stopBehavior);
        }
    }
}
