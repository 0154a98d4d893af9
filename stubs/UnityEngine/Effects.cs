// Stand-in for Unity's lights, line and particle renderers, the scene's render settings
// and the graphics device: state holders that draw nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public static class RenderSettings
    {
        public static bool fog = true;
        public static Color fogColor = Color.gray;
        public static float fogDensity = 0.01f;
        public static Color ambientLight = Color.gray;
        public static Rendering.AmbientMode ambientMode = Rendering.AmbientMode.Skybox;
        public static Material skybox;
    }

    public static class SystemInfo
    {
        // A player's machine; Null is what a headless (batch mode) process reports.
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices;
        public int positionCount { get => m_positions.Length; set => System.Array.Resize(ref m_positions, value); }
        /// <summary>
        /// This replaces the whole array, so positionCount becomes the array's length; Unity keeps
        /// positionCount and copies into the existing positions.
        /// </summary>
        public void SetPositions(Vector3[] positions) => m_positions = (Vector3[])positions.Clone();
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5 }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    // The settings of an emitter; a new one plays at once, as in Unity. The modules are views of it.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        public struct Burst
        {
            public float time, repeatInterval;
            public short minCount, maxCount;
            public int cycleCount;
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval)
            { time = _time; minCount = _minCount; maxCount = _maxCount; cycleCount = _cycleCount; repeatInterval = _repeatInterval; }
        }

        public class MainModule
        {
            public bool loop = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white);
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }

        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set => rateOverTime.constant = value; }
            public void SetBursts(Burst[] value) => bursts = (Burst[])value.Clone();
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Sphere;
            public float radius = 1f;
            public Vector3 scale = Vector3.one;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z;
        }

        public class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality;
            public LayerMask collidesWith = -1;
            public MinMaxCurve bounce, dampen = 0f, lifetimeLoss;
        }

        private bool m_playing = true;
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public bool isPlaying => m_playing;

        public void Play() => m_playing = true;
        /// <summary>
        /// Both arguments are ignored here; Unity also stops the child systems when withChildren is
        /// true and clears live particles under StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => m_playing = false;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
}
