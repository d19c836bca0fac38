// Stand-in for the Unity engine API (not Unity's code): a particle system that holds its module
// settings and counts the particles it emits (alive until their lifetime has passed).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }

    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Module data, shared by the module structs handed out.
        float _duration = 5f, _simulationSpeed = 1f;
        bool _loop = true, _playOnAwake = true;
        MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _gravityModifier = 0f, _startDelay = 0f;
        MinMaxGradient _startColor = new Color(1f, 1f, 1f, 1f);
        ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        int _maxParticles = 1000;
        bool _emissionEnabled = true;
        MinMaxCurve _rateOverTime = 10f, _rateOverDistance = 0f;
        bool _shapeEnabled = true;
        ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        Vector3 _shapeRotation, _shapePosition, _shapeScale = new Vector3(1f, 1f, 1f);
        float _shapeAngle = 25f, _shapeRadius = 1f;

        bool _playing, _paused, _emitting;
        readonly List<float> _deaths = new List<float>();

        /// <summary>Particles emitted since creation (stand-in counter).</summary>
        public int emittedTotal { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public bool isPlaying => _playing && !_paused;
        public bool isPaused => _paused;
        public bool isStopped => !_playing && !_paused && particleCount == 0;
        public bool isEmitting => _emitting && !_paused;
        public float time { get; set; }

        /// <summary>Live particles: emitted ones whose lifetime has not yet passed.</summary>
        public int particleCount
        {
            get
            {
                float now = Time.time;
                _deaths.RemoveAll(d => d <= now);
                return _deaths.Count;
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            _playing = true;
            _paused = false;
            _emitting = true;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _playing = false;
            _paused = false;
            _emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _deaths.Clear();
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren) => _paused = true;

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) => _deaths.Clear();

        public void Emit(int count) => Emit(default(EmitParams), count, false);

        public void Emit(EmitParams emitParams, int count) => Emit(emitParams, count, true);

        void Emit(EmitParams p, int count, bool withParams)
        {
            float now = Time.time;
            float life = withParams && p.startLifetimeSet ? p.startLifetime : _startLifetime.constantMax;
            int room = _maxParticles - particleCount;
            int n = System.Math.Min(count, System.Math.Max(0, room));
            for (int i = 0; i < n; i++) _deaths.Add(now + life);
            emittedTotal += n;
        }

        public struct EmitParams
        {
            float _startLifetime;
            internal bool startLifetimeSet;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }

            public float startLifetime
            {
                get => _startLifetime;
                set
                {
                    _startLifetime = value;
                    startLifetimeSet = true;
                }
            }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set { constantMin = value; constantMax = value; } }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constant;
                constantMax = constant;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
            }

            public float Evaluate(float time) => mode == ParticleSystemCurveMode.Curve && curve != null
                ? curve.Evaluate(time) * curveMultiplier : constantMax;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set { colorMin = value; colorMax = value; } }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public float duration { get => _ps._duration; set => _ps._duration = value; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public float simulationSpeed { get => _ps._simulationSpeed; set => _ps._simulationSpeed = value; }
            public MinMaxCurve startDelay { get => _ps._startDelay; set => _ps._startDelay = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = System.Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
            public float rateOverTimeMultiplier
            {
                get => _ps._rateOverTime.constantMax;
                set { var c = _ps._rateOverTime; c.constantMax = value; _ps._rateOverTime = c; }
            }
            public MinMaxCurve rateOverDistance { get => _ps._rateOverDistance; set => _ps._rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._shapeEnabled; set => _ps._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }
            public Vector3 rotation { get => _ps._shapeRotation; set => _ps._shapeRotation = value; }
            public Vector3 position { get => _ps._shapePosition; set => _ps._shapePosition = value; }
            public Vector3 scale { get => _ps._shapeScale; set => _ps._shapeScale = value; }
            public float angle { get => _ps._shapeAngle; set => _ps._shapeAngle = value; }
            public float radius { get => _ps._shapeRadius; set => _ps._shapeRadius = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
