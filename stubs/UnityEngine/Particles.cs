// Stand-in for Unity's particle system: its modules hold the settings the plug-in gives them (as
// Unity's module structs write through to their system); nothing is simulated or drawn. Adding a
// particle system also adds its renderer, as Unity does.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public partial struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time;
        public float value;
    }

    public partial class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys { get; set; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public partial struct GradientColorKey
    {
        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }

        public Color color;
        public float time;
    }

    public partial struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }

        public float alpha;
        public float time;
    }

    public partial class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public partial class ParticleSystem : Component
    {
        private readonly Settings _settings = new Settings();

        public bool isEmitting { get; private set; } = true;
        public MainModule main => new MainModule(_settings);
        public EmissionModule emission => new EmissionModule(_settings);
        public ShapeModule shape => new ShapeModule(_settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_settings);

        internal override void Attach(GameObject owner)
        {
            base.Attach(owner);
            if (owner.GetComponent<ParticleSystemRenderer>() == null)
            {
                owner.AddComponent<ParticleSystemRenderer>();
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isEmitting = false;

        internal sealed class Settings
        {
            internal float duration = 5f, gravityModifier, radius = 1f, angle = 25f;
            internal bool loop = true, playOnAwake = true, emissionEnabled = true, colorEnabled, sizeEnabled;
            internal int maxParticles = 1000;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal ParticleSystemStopAction stopAction;
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal MinMaxCurve startLifetime, startSize, startSpeed, rateOverTime, rateOverDistance, size;
            internal MinMaxGradient startColor, color;
            internal Vector3 rotation;
            internal Burst[] bursts = new Burst[0];
        }

        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this(constant, constant)
            {
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = colorMin = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                color = max;
                colorMin = min;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = colorMin = Color.white;
                this.gradient = gradient;
            }

            public Color color;
            public Color colorMin;
            public Gradient gradient;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public partial struct Burst
        {
            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }

            public float time;
            public short count;
        }

        public partial struct MainModule
        {
            private readonly Settings _s;
            internal MainModule(Settings s) => _s = s;
            public float duration { get => _s.duration; set => _s.duration = value; }
            public bool loop { get => _s.loop; set => _s.loop = value; }
            public bool playOnAwake { get => _s.playOnAwake; set => _s.playOnAwake = value; }
            public int maxParticles { get => _s.maxParticles; set => _s.maxParticles = value; }
            public MinMaxCurve gravityModifier { get => _s.gravityModifier; set => _s.gravityModifier = value.constantMax; }
            public MinMaxCurve startLifetime { get => _s.startLifetime; set => _s.startLifetime = value; }
            public MinMaxCurve startSize { get => _s.startSize; set => _s.startSize = value; }
            public MinMaxCurve startSpeed { get => _s.startSpeed; set => _s.startSpeed = value; }
            public MinMaxGradient startColor { get => _s.startColor; set => _s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.simulationSpace; set => _s.simulationSpace = value; }
            public ParticleSystemStopAction stopAction { get => _s.stopAction; set => _s.stopAction = value; }
        }

        public partial struct EmissionModule
        {
            private readonly Settings _s;
            internal EmissionModule(Settings s) => _s = s;
            public bool enabled { get => _s.emissionEnabled; set => _s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _s.rateOverTime; set => _s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => _s.rateOverDistance; set => _s.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => _s.bursts = bursts;
        }

        public partial struct ShapeModule
        {
            private readonly Settings _s;
            internal ShapeModule(Settings s) => _s = s;
            public ParticleSystemShapeType shapeType { get => _s.shapeType; set => _s.shapeType = value; }
            public float radius { get => _s.radius; set => _s.radius = value; }
            public float angle { get => _s.angle; set => _s.angle = value; }
            public Vector3 rotation { get => _s.rotation; set => _s.rotation = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly Settings _s;
            internal ColorOverLifetimeModule(Settings s) => _s = s;
            public bool enabled { get => _s.colorEnabled; set => _s.colorEnabled = value; }
            public MinMaxGradient color { get => _s.color; set => _s.color = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly Settings _s;
            internal SizeOverLifetimeModule(Settings s) => _s = s;
            public bool enabled { get => _s.sizeEnabled; set => _s.sizeEnabled = value; }
            public MinMaxCurve size { get => _s.size; set => _s.size = value; }
        }
    }
}
