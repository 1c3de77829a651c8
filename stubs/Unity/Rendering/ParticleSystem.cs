// Stand-in for Unity's ParticleSystem and ParticleSystemRenderer (UnityEngine): plain, the modules keep
// their settings and nothing is simulated or drawn; only the play state is kept, in scaled time (a
// stopped system counts as playing until its longest particle lifetime has passed, as live particles would).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public sealed class ParticleSystem : Component
    {
        private bool _playing, _emitting;
        private float _startedAt, _lingerUntil = float.NegativeInfinity;

        public ParticleSystem()
        {
            main = new MainModule();
            emission = new EmissionModule();
            shape = new ShapeModule();
            colorOverLifetime = new ColorOverLifetimeModule();
            sizeOverLifetime = new SizeOverLifetimeModule();
        }

        public MainModule main { get; }
        public EmissionModule emission { get; }
        public ShapeModule shape { get; }
        public ColorOverLifetimeModule colorOverLifetime { get; }
        public SizeOverLifetimeModule sizeOverLifetime { get; }

        public bool isPlaying
        {
            get
            {
                if (_playing && !main.loop && Time.time > _startedAt + main.duration) Finish(true);
                return _playing || Time.time < _lingerUntil;
            }
        }

        public bool isEmitting => isPlaying && _emitting;

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (!ps._playing) ps._startedAt = Time.time;
                ps._playing = ps._emitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren)) ps.Finish(stopBehavior == ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>Emits nothing visible; a stopped system's emitted particles keep it "playing" for their lifetime.</summary>
        public void Emit(int count)
        {
            if (count > 0 && !_playing) _lingerUntil = Mathf.Max(_lingerUntil, Time.time + main.startLifetime.Max);
        }

        /// <summary>
        /// Unity applies the EmitParams, such as startColor, to the emitted particles. This stub
        /// ignores them and treats the call as Emit(count).
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);

        private void Finish(bool letParticlesLive)
        {
            if (_playing && letParticlesLive) _lingerUntil = Time.time + main.startLifetime.Max;
            if (!letParticlesLive) _lingerUntil = float.NegativeInfinity;
            _playing = _emitting = false;
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        internal override void OnAttached()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (main.playOnAwake && gameObject.activeInHierarchy) Play(false);
        }

        public sealed class MainModule
        {
            internal MainModule() { }

            public bool playOnAwake { get; set; } = true;
            public bool loop { get; set; } = true;
            public float duration { get; set; } = 5f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; } = 0f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
        }

        public sealed class EmissionModule
        {
            internal EmissionModule() { }

            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public sealed class ShapeModule
        {
            internal ShapeModule() { }

            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float angle { get; set; } = 25f;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public Vector3 rotation { get; set; }
        }

        public sealed class ColorOverLifetimeModule
        {
            internal ColorOverLifetimeModule() { }

            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public sealed class SizeOverLifetimeModule
        {
            internal SizeOverLifetimeModule() { }

            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                this = default;
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                this = default;
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                this = default;
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            /// <summary>The largest value the curve gives (the multiplier for a curve of unit range).</summary>
            internal float Max => mode == ParticleSystemCurveMode.Constant ? constantMax
                : mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Max(constantMin, constantMax)
                : curveMultiplier;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                this = default;
                mode = ParticleSystemGradientMode.Color;
                colorMin = colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
