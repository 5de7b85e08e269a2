// A plain stand-in for Unity (UnityEngine): particle systems as settable data; nothing is simulated.
// Each module is held by its system, so what is set through a module stays on the system (and is
// copied by Instantiate).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Cone = 4, Box = 5, MeshRenderer = 13 }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, Mesh = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public List<Keyframe> m_keys = new List<Keyframe>();
        public int AddKey(float time, float value)
        {
            int i = m_keys.FindIndex(k => k.time > time);
            if (i < 0) i = m_keys.Count;
            m_keys.Insert(i, new Keyframe(time, value));
            return i;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f;
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // What the xxxMultiplier properties of a module read and scale.
            internal float Multiplier => mode == ParticleSystemCurveMode.Curve || mode == ParticleSystemCurveMode.TwoCurves ? curveMultiplier : constantMax;
            internal MinMaxCurve Scaled(float to)
            {
                var c = this;
                if (mode == ParticleSystemCurveMode.Curve || mode == ParticleSystemCurveMode.TwoCurves) c.curveMultiplier = to;
                else { if (constantMax != 0) c.constantMin *= to / constantMax; c.constantMax = to; }
                return c;
            }
        }
        public struct MinMaxGradient
        {
            public Gradient gradient;
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
        }
        public struct Burst { }

        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public float startLifetimeMultiplier { get => startLifetime.Multiplier; set => startLifetime = startLifetime.Scaled(value); }
            public float startSpeedMultiplier { get => startSpeed.Multiplier; set => startSpeed = startSpeed.Scaled(value); }
            public float startSizeMultiplier { get => startSize.Multiplier; set => startSize = startSize.Scaled(value); }
            public float gravityModifierMultiplier { get => gravityModifier.Multiplier; set => gravityModifier = gravityModifier.Scaled(value); }
        }
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] m_bursts = new Burst[0];
            public int burstCount => m_bursts.Length;
            public void SetBursts(Burst[] bursts) => m_bursts = (Burst[])bursts.Clone();
        }
        public class ShapeModule
        {
            public bool enabled = true, alignToDirection;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public MeshRenderer meshRenderer;
            public ParticleSystemMeshShapeType meshShapeType;
            public Vector3 position, rotation, scale = Vector3.one;
            public float radius = 1f, randomDirectionAmount, sphericalDirectionAmount;
        }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class NoiseModule { public bool enabled; public MinMaxCurve strength = 1f; public float frequency = 0.5f; }
        public class VelocityOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        public class ForceOverLifetimeModule { public bool enabled; }
        public class InheritVelocityModule { public bool enabled; }
        public class TextureSheetAnimationModule { public bool enabled; }
        public class SubEmittersModule { public bool enabled; public int subEmittersCount; }

        [SerializeField] MainModule m_main = new MainModule();
        [SerializeField] EmissionModule m_emission = new EmissionModule();
        [SerializeField] ShapeModule m_shape = new ShapeModule();
        [SerializeField] ColorOverLifetimeModule m_colorOverLifetime = new ColorOverLifetimeModule();
        [SerializeField] SizeOverLifetimeModule m_sizeOverLifetime = new SizeOverLifetimeModule();
        [SerializeField] NoiseModule m_noise = new NoiseModule();
        [SerializeField] VelocityOverLifetimeModule m_velocityOverLifetime = new VelocityOverLifetimeModule();
        [SerializeField] ForceOverLifetimeModule m_forceOverLifetime = new ForceOverLifetimeModule();
        [SerializeField] InheritVelocityModule m_inheritVelocity = new InheritVelocityModule();
        [SerializeField] TextureSheetAnimationModule m_textureSheetAnimation = new TextureSheetAnimationModule();
        [SerializeField] SubEmittersModule m_subEmitters = new SubEmittersModule();
        public MainModule main => m_main;
        public EmissionModule emission => m_emission;
        public ShapeModule shape => m_shape;
        public ColorOverLifetimeModule colorOverLifetime => m_colorOverLifetime;
        public SizeOverLifetimeModule sizeOverLifetime => m_sizeOverLifetime;
        public NoiseModule noise => m_noise;
        public VelocityOverLifetimeModule velocityOverLifetime => m_velocityOverLifetime;
        public ForceOverLifetimeModule forceOverLifetime => m_forceOverLifetime;
        public InheritVelocityModule inheritVelocity => m_inheritVelocity;
        public TextureSheetAnimationModule textureSheetAnimation => m_textureSheetAnimation;
        public SubEmittersModule subEmitters => m_subEmitters;

        public void Play() { }
        public void Play(bool withChildren) { }
        public void Stop() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { }
        public void Clear(bool withChildren) { }
    }
}
