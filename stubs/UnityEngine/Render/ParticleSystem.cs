// Stand-in for the Unity engine API (not Unity's code): a particle system that holds its module
// settings and counts the particles it emits (alive until their lifetime has passed).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Tracks particles only as a list of death times on Time.time: Emit adds one per particle
    /// while room under maxParticles remains, particleCount drops the expired ones, and Clear or a
    /// clearing Stop empties the list; the module structs read and write fields of the owning
    /// system.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }

    public enum ParticleSystemCurveMode { Constant = 0 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Module data, shared by the module structs handed out.
        MinMaxCurve _startLifetime = 5f, _gravityModifier = 0f;
        ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        int _maxParticles = 1000;
        bool _emissionEnabled = true;
        MinMaxCurve _rateOverTime = 10f;
        bool _shapeEnabled = true;
        Vector3 _shapeRotation;

        readonly List<float> _deaths = new List<float>();

        /// <summary>Particles emitted since creation (stand-in counter).</summary>
        public int emittedTotal { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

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

        /// <summary>
        /// Empty here: unlike Unity, playing starts no emission over time, so rateOverTime has no
        /// effect and particles appear only through Emit.
        /// </summary>
        public void Play(bool withChildren) { }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _deaths.Clear();
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) => _deaths.Clear();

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
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constant;
                constantMax = constant;
                curveMultiplier = 1f;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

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
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._shapeEnabled; set => _ps._shapeEnabled = value; }
            public Vector3 rotation { get => _ps._shapeRotation; set => _ps._shapeRotation = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}
