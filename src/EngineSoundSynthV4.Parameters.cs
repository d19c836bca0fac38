/*
 * Holds the synth's Inspector tuning fields, the state the audio path reads each sample, and small
 * self-contained DSP helpers. Engine telemetry arrives as an EngineAcousticState snapshot: a
 * writer builds one and publishes it by replacing the volatile _acousticState reference, and audio
 * code reads whole snapshots. CrankshaftSimulation turns per-firing quality values into crank
 * angle and instantaneous RPM. Set it up with SetTargetRpm, SetKickScale and SetInertiaTau, call
 * DepositFiring at each firing, and call Step once per output sample. AR1NoiseSource and
 * PolynomialTanh are stateless-API building blocks: seeded correlated noise and a cheap saturator
 * with asymmetric and gain-compensated variants. Cylinder fixes each cylinder's power and timing
 * spread from index-seeded random draws at construction.
 */
using UnityEngine;
using System;
using System.Runtime.CompilerServices;

public partial class EngineSoundSynthV4 : MonoBehaviour
{
    // =================================================================
    // INSPECTOR PARAMETERS
    // =================================================================

    [Header("== COMPONENT AUTO-APPLY ==")]
    [Tooltip("When true, component sound profiles override Inspector values on component change")]
    public bool useComponentProfiles = true;

    /// <summary>
    /// The trims object is created inline, so a freshly added component never holds a null
    /// reference here.
    /// </summary>
    [Header("== USER TRIMS (survive profiles & part swaps) ==")]
    [Tooltip("Persistent tuning offsets applied AFTER the component sound profiles every time " +
             "they are (re)applied — these sliders always work: they survive Play-mode entry and " +
             "component swaps. 0 = neutral. Edits during Play re-apply live.")]
    public SynthUserTrims userTrims = new SynthUserTrims();

    [Header("== IDLE CHARACTER ==")]
    [Range(500f, 1200f)] public float idleRpm = 750f;
    [Tooltip("RPM variation from torque pulses (the 'lope')")]
    [Range(0f, 1f)] public float rpmFluctuation = 0.5f;
    [Tooltip("Cylinder-to-cylinder power variation")]
    [Range(0f, 0.3f)] public float cylinderImbalance = 0.10f;
    [Tooltip("Per-cycle random variation")]
    [Range(0f, 0.5f)] public float cycleVariation = 0.2f;
    [Tooltip("Crank speed-recovery inertia (×). Heavy flywheel = slower, deeper lope swings; light race flywheel = quick nervous ripple.")]
    [Range(0.3f, 3f)] public float idleCrankInertia = 1.0f;
    [Tooltip("Idle pulse discreteness — separates exhaust events into distinct 'chuffs' at idle (big for I4s, blends away on I6+). Fades out above idle.")]
    [Range(0f, 1f)] public float idlePulseSharpness = 0.5f;
    [Tooltip("Extra mechanical presence at idle — real idles are dominated by valvetrain/injector clatter. Fades out above idle.")]
    [Range(0f, 1.5f)] public float idleMechEmphasis = 0.6f;
    [Tooltip("Engine balance shake at idle — crank-locked rocking (I4 2nd-order buzz, crossplane V8 half-order rumble, I6 nearly none). Fades out above idle.")]
    [Range(0f, 1.5f)] public float engineShakeLevel = 0.8f;

    [Header("== CAM LOPE (idle chop) ==")]
    [Tooltip("Cam choppiness — overlap-driven idle lope. 0 = smooth commuter, 1 = race lope. Strong at idle/low load, fades as RPM and throttle rise (overlap starts helping). Auto-set from the camshaft component when component profiles are used.")]
    [Range(0f, 1f)] public float lopeAmount = 0.25f;
    [Tooltip("Lope character: 0 = regular rhythmic chop (fixed cylinder pattern), 1 = wandering surge.")]
    [Range(0f, 1f)] public float lopeWander = 0.5f;
    [Tooltip("RPM above idle at which the lope has fully faded out.")]
    [Range(800f, 4000f)] public float lopeFadeRpm = 2200f;

    [Header("== COMBUSTION CHARACTER ==")]
    [Range(0f, 1f)] public float pulseAttack = 0.7f;
    [Range(0.5f, 2f)] public float pulseDuration = 1.0f;
    [Range(0f, 2f)] public float loadSensitivity = 1f;
    [Tooltip("Adds punch to each pulse")]
    [Range(0f, 1f)] public float pulseHardness = 0.5f;

    [Header("== WAVEGUIDE EXHAUST ==")]
    [Range(0.2f, 1.2f)] public float headerLength_m = 0.6f;
    [Tooltip("0 = true duals, 1 = merged collectors")]
    [Range(0f, 1f)] public float exhaustMerge = 0.3f;
    [Tooltip("Controls waveguide source-end reflection (resonance intensity)")]
    [Range(0f, 1f)] public float exhaustResonance = 0.4f;
    [Range(0f, 1f)] public float mufflerDamping = 0.50f;       // Controls end reflectance
    [Range(0f, 3f)] public float distortionDrive = 0.8f;
    [Range(0f, 1f)] public float distortionAsymmetry = 0.6f;

    [Tooltip("Fallback exhaust temperature (0-1 ≈ 100-600°C) when no ThermalManager drives the real EGT")]
    [Range(0f, 1f)] public float exhaustTempNorm = 0.8f;
    [Tooltip("Outlet turbulence (Jones 1978): pink noise gated by pulse envelope (fuzzy edges) + steady flow² WOT roar")]
    [Range(0f, 1f)] public float outletTurbulence = 0.35f;
    [Tooltip("Muffler packing flow hiss at high mean flow (scaled by mufflerDamping — straight pipes don't hiss)")]
    [Range(0f, 1f)] public float mufflerFlowNoise = 0.30f;

    [Header("== HARMONIC GENERATOR ==")]
    [Range(0f, 0.2f)] public float harmonicJitter = 0.08f;
    [Tooltip("Flattens the harmonic rolloff so top-end orders survive. Low = muffled commuter, high = bright screamer.")]
    [Range(0f, 1f)] public float harmonicBrightness = 0.5f;
    [Tooltip("Level of the crank-locked TOP-END band — the dense upper harmonic series that lets the engine sing. The sine stack alone stops at 12 crank orders (~1.4 kHz at 7000 rpm), well below the voice formants.")]
    [Range(0f, 1.5f)] public float topEndLevel = 0.5f;
    [Tooltip("How far up that series reaches once the engine is on cam at WOT. Low = airbox and a stock muffler, high = ITBs and a straight-through system.")]
    [Range(0f, 1f)] public float topEndReach = 0.6f;

    [Header("== VOICE / FORMANTS ==")]
    [Tooltip("Level of the formant 'voice' bus — fixed resonances the harmonics sweep through. THIS is what makes the engine sing. 0 = old flat sound.")]
    [Range(0f, 2f)] public float formantLevel = 0.8f;
    [Tooltip("Shifts all voice formant frequencies up/down (×). >1 brighter/raspier, <1 deeper/woolier.")]
    [Range(0.5f, 2f)] public float formantBrightness = 1.0f;
    [Tooltip("Scales formant Q (resonance sharpness). Higher = more vocal/peaky howl, lower = broader.")]
    [Range(0.5f, 2f)] public float formantResonance = 1.0f;
    [Tooltip("Dry signal kept alongside the resonated voice (1 = parallel emphasis, lower = more 'vowelly').")]
    [Range(0f, 1f)] public float formantDryMix = 0.7f;
    [Tooltip("How much of the combustion pulse train feeds the voice bus (vs the harmonic stack).")]
    [Range(0f, 2f)] public float voicePulseDrive = 1.0f;

    [Header("== TRANSIENT SYSTEM ==")]
    [Range(0f, 1f)] public float blipAmount = 0.4f;

    [Header("== EXHAUST AFTERFIRE ==")]
    [Tooltip("Master enable for the exhaust afterfire reactor. Off = unburnt fuel simply passes through the pipe and nothing ever lights.")]
    public bool enableAfterfire = true;
    [Tooltip("How much of an in-pipe combustion radiates out of the system. This is a property of the hardware, not the tune — the reactor decides IF something lights, this decides how loud you hear it.")]
    [Range(0f, 2f)] public float afterfireAudibility = 1f;
    [Tooltip("How readily mixture lights in the pipe. Scales every ignition source (carried flame, flame holding, hot-wall auto-ignition).")]
    [Range(0f, 2f)] public float afterfireIgnition = 1f;
    [Tooltip("Positive-phase length / low-frequency weight of a bang. Big cans boom, straight pipes snap.")]
    [Range(0f, 1f)] public float afterfireBoom = 0.5f;
    [Tooltip("Rise sharpness / HF snap of a bang. Short primaries and an open outlet crack.")]
    [Range(0f, 1f)] public float afterfireCrack = 0.5f;

    [Header("== TURBO ACOUSTICS ==")]
    [Range(0f, 1f)] public float turboWhineLevel = 0.5f;
    [Tooltip("Blow-off tsssh level — ABSOLUTE (independent of turboWhineLevel, applied on its own bus)")]
    [Range(0f, 1f)] public float bovLevel = 0.6f;
    /// <summary>
    /// An int field with [Range] gets an integer slider, so blade count steps in whole blades from
    /// 2 to 20.
    /// </summary>
    [Range(2, 20)] public int turboBladeCount = 10;
    [Tooltip("Flow-scaled induction whoosh under boost")]
    [Range(0f, 1f)] public float turboWhooshLevel = 0.4f;
    [Tooltip("Compressor surge 'stututu' chuff train (turbos without a BOV) — ABSOLUTE level, independent of turboWhineLevel")]
    [Range(0f, 1f)] public float surgeFlutterLevel = 0.7f;
    [Tooltip("Wastegate voice: external gate = raspy scream, internal = faint hiss")]
    [Range(0f, 1f)] public float wastegateLevel = 0.5f;
    [Tooltip("Harmonic partials in the compressor whine stack")]
    [Range(2, 6)] public int turboWhineHarmonics = 4;
    /// <summary>
    /// These three are private and not marked for serialization, so Unity neither shows nor saves
    /// them. They keep these defaults unless code in the class assigns them.
    /// </summary>
    private float _turboFMinHz = 450f;
    private float _turboFMaxHz = 11000f;
    private int _turboBovMode = 1;
    [Range(0f, 1f)] public float injectionTickLevel = 0.4f;

    [Header("== AUTO-DETECT OVERRIDES ==")]
    public bool autoDetectFuelType = true;
    public bool autoDetectExhaustTemp = true;

    [Header("== MECHANICAL NOISE ==")]
    [Tooltip("Overall mechanical layer drive (scales every mechanical source)")]
    [Range(0f, 1f)] public float mechanicalNoise = 0.3f;
    [Tooltip("Valvetrain seat-impact ticks (crank-locked to the equipped cam's IVC/EVC angles)")]
    [Range(0f, 1f)] public float valvetrainNoise = 0.4f;
    [Tooltip("Piston-slap thump — force-modulated (P_cyl × rod angle). THE 'louder under load' mechanical cue.")]
    [Range(0f, 1f)] public float pistonSlapLevel = 0.50f;
    [Tooltip("Timing chain/belt mesh whine (tonal, fundamental = teeth × rpm/60)")]
    [Range(0f, 1f)] public float timingDriveLevel = 0.30f;
    [Tooltip("Accessory bed: alternator order whine + faint belt/water-pump glue noise")]
    [Range(0f, 1f)] public float accessoryLevel = 0.25f;
    [Tooltip("Sliding-friction noise bed (amplitude ∝ piston side force × speed, BPF tracks piston speed)")]
    [Range(0f, 1f)] public float frictionBedLevel = 0.40f;

    [Header("== INTAKE ==")]
    [Tooltip("Broadband airflow turbulence (the base whoosh)")]
    [Range(0f, 1f)] public float intakeNoise = 0.3f;
    [Tooltip("Valve suction pulse strength — the rhythmic 'breathing / chuffing' character")]
    [Range(0f, 1f)] public float intakePulseAmount = 0.55f;
    [Tooltip("Helmholtz resonance strength — the 'intake honk/scream' that builds at certain RPMs")]
    [Range(0f, 1f)] public float intakeHelmholtz = 0.45f;
    [Tooltip("Helmholtz resonant frequency in Hz. Short runners = higher (500-800 Hz). Long runners = lower (200-400 Hz).")]
    [Range(100f, 800f)] public float intakeResonanceHz = 380f;
    [Tooltip("Throttle blade shear hiss — peaks at partial throttle (~25-50% opening), zero at WOT")]
    [Range(0f, 1f)] public float throttleShearAmount = 0.35f;
    [Tooltip("Low-frequency induction roar at WOT — the deep 'whoosh' under high load")]
    [Range(0f, 1f)] public float intakeRushAmount = 0.25f;
    [Tooltip("Acoustic openness: 0 = sealed airbox (muffled, smeared pulses), ~0.5 = open cone filter, 1 = ITB/velocity stacks (sharp per-cylinder chuffs, bright).")]
    [Range(0f, 1f)] public float intakeOpenness = 0.25f;
    [Tooltip("Runner column resonance (quarter-wave partials of the intake runners) — the tone that 'changes gear' as RPM harmonics sweep through it.")]
    [Range(0f, 1f)] public float intakeRunnerAmount = 0.35f;
    [Tooltip("Runner quarter-wave fundamental in Hz. Auto-derived from runner length on part apply (~272 Hz for 300 mm runners).")]
    [Range(80f, 900f)] public float intakeRunnerHz = 270f;
    [Tooltip("Airbox cavity resonance level — the low 'woof' of a boxed intake; fades out as openness rises.")]
    [Range(0f, 1f)] public float intakeAirboxAmount = 0.25f;
    [Tooltip("Airbox resonance frequency in Hz (big box = low).")]
    [Range(30f, 200f)] public float intakeAirboxHz = 90f;
    [Tooltip("How strongly the intake tract acoustically opens with manifold pressure: 0 = constant level, 1 = near-silent at closed throttle, full roar at WOT/boost.")]
    [Range(0f, 1f)] public float intakeMapTracking = 0.7f;

    [Header("== STEREO ==")]
    [Range(0f, 1f)] public float stereoWidth = 0.8f;
    [Range(0f, 5f)] public float stereoDelayMs = 3f;

    [Header("== MODULE MIX LEVELS ==")]
    [Range(0f, 2f)] public float exhaustLevel = 1.0f;
    [Range(0f, 2f)] public float harmonicLevel = 0.4f;
    [Range(0f, 2f)] public float mechanicalLevel = 0.3f;
    [Range(0f, 2f)] public float intakeLevel = 0.25f;
    [Tooltip("Detonation (spark knock) ping level. Own bus — NOT scaled by the mechanical sliders, so knock stays audible however quiet the valvetrain is tuned.")]
    [Range(0f, 2f)] public float knockPingLevel = 0.5f;

    [Header("== RPM / LOAD DYNAMICS ==")]
    [Tooltip("Extra exhaust level at high RPM (1.0 = +100% gain at redline)")]
    [Range(0f, 1.5f)] public float exhaustRPMBoost = 0.3f;
    [Tooltip("Extra mechanical noise under load (1.0 = +100% gain at full load)")]
    [Range(0f, 1.5f)] public float mechLoadBoost = 0.4f;
    [Tooltip("How much harmonics fade at idle/low load (1.0 = fully silent at zero load)")]
    [Range(0f, 1f)] public float harmonicIdleFade = 0.25f;
    [Tooltip("Extra intake noise at WOT (1.0 = +100% gain at full throttle)")]
    [Range(0f, 1.5f)] public float intakeWOTBoost = 0.5f;
    [Header("== PERSPECTIVE ==")]
    [Range(0f, 1f)] public float exhaustMix = 0.5f;
    [Range(0.5f, 20f)] public float listenerDistance = 2f;

    [Header("== COAST-DOWN / MOTORING ==")]
    [Tooltip("Mechanical pumping/compression sound produced when the engine spins WITHOUT combustion (ignition cut, key-off coast-down, or engine-braking in gear). The combustion note vanishes; what remains is air pumped through the cylinders + compression 'chuffs'.")]
    public bool enableMotoring = true;
    [Tooltip("Overall level of the motoring pump pulses fed through the exhaust pipe.")]
    [Range(0f, 2f)] public float motoringLevel = 0.7f;
    [Tooltip("How much of the motoring puff bleeds into the intake (pumped-air whoosh).")]
    [Range(0f, 1f)] public float motoringIntakeMix = 0.4f;
    [Tooltip("Low-frequency compression 'thump/clunk' that becomes individually audible as the engine slows to a stop. Higher on big-bore / high-compression / diesel engines.")]
    [Range(0f, 2f)] public float motoringThumpLevel = 0.6f;
    [Tooltip("Seconds for the combustion note to fade into the motoring note when ignition is cut (and back). Real combustion ceases within a revolution or two.")]
    [Range(0.02f, 0.6f)] public float motoringCrossfadeSec = 0.12f;

    [Header("== MODULE ENABLES ==")]
    public bool enableHarmonics = true;
    public bool enableMechanical = true;
    public bool enableIntake = true;
    public bool enableTurboAcoustics = true;

    [Header("== OUTPUT ==")]
    [Range(0f, 2f)] public float masterVolume = 0.7f;

    [Header("== SPACE / REVERB (Phase 6) ==")]
    [Tooltip("Acoustic space — convolution reverb with a synthesized (or custom) impulse response. Replaces the old parametric Unity reverb filter (a measured-style IR beats a tweaked algorithm).")]
    public ReverbSpace reverbSpace = ReverbSpace.Garage;
    [Tooltip("Wet level of the convolution reverb.")]
    [Range(0f, 1f)] public float reverbAmount = 0.5f;
    /// <summary>
    /// Seeded with the raw value -1 instead of a named member, so it does not match the Garage
    /// default of reverbSpace at start. A comparison between the two therefore reports a change on
    /// the first check.
    /// </summary>
    ReverbSpace _builtSpace = (ReverbSpace)(-1);

    [Header("== MASTERING (Phase 6) ==")]
    [Tooltip("Program leveler: a slow gain ride keeping the engine inside a consistent loudness window across regimes (idle stays present, WOT doesn't squash). The soft clipper acts as the limiter.")]
    public bool enableLeveler = true;
    [Tooltip("Target RMS the leveler rides toward.")]
    [Range(0.05f, 0.35f)] public float levelerTargetRMS = 0.16f;
    [Tooltip("0 = unity gain (off), 1 = full correction toward the target.")]
    [Range(0f, 1f)] public float levelerStrength = 0.5f;
    [Tooltip("How much the leveler relaxes at idle so it doesn't iron out the 1–5 Hz lope amplitude swings.")]
    [Range(0f, 1f)] public float levelerIdleRelax = 0.6f;
    /// <summary>
    /// Starts at unity, so output passes at its unaltered level until the leveler first updates
    /// this gain.
    /// </summary>
    float _levelerGain = 1f;

    // =================================================================
    // RUNTIME — Audio thread state
    // =================================================================

    float _blipDecayCoef = 0.99997f;

    // =================================================================
    // ENGINE ACOUSTIC STATE
    // =================================================================

    /// <summary>
    /// Snapshot of the engine values the audio path reads, handed over as a whole through a
    /// volatile reference swap so a reader always sees one consistent snapshot.
    /// </summary>
    volatile EngineAcousticState _acousticState = new EngineAcousticState();

    /// <summary>
    /// Fields are public and mutable. The one-consistent-snapshot guarantee therefore holds only if
    /// a writer fills a fresh instance and then assigns it to _acousticState. Editing fields of the
    /// instance already published lets a reader mix old and new values. The field is created with
    /// an instance up front, so readers never see null before the first publish.
    /// </summary>
    sealed class EngineAcousticState
    {
        // --- Telemetry fields ---
        public float rpm;
        /// <summary>
        /// Telemetry fields have no initializers. A default-constructed snapshot reports zero rpm,
        /// load and throttle, and every flag false, including engineSpinning and combustionActive,
        /// until a writer fills them in.
        /// </summary>
        public float load;
        public float pEVO_kPa;
        public float sparkAdvance_deg;
        public float fuelRate_gps;
        public bool dfcoActive;
        public bool combustionActive;
        public bool cranking;
        public bool engineSpinning;
        public float boost_bar;
        public float turboShaftNorm;
        public float turboVentNorm;
        public float turboSurge;
        public float turboSurgeHz;
        public float turboWGFrac;
        public float knockIndex;
        public float knockBore_mm;
        public float leanMisfire;
        public float throttle;
        public float throttleROC;
        public float clutchSlip;
        public float gearRatio;
        public float mechWear;
        public float valveLash;
        public bool seized;
        public float rodKnock;
        public float exhaustLeak;
        public bool fuelBurning;
        public float blowdownNorm;
        public float chokeFactor;
        public float dispPushNorm;
        public float pumpNorm;
        public float misfireProb;
        public float pistonSlapNorm;
        public float frictionBedNorm;
        public float injectorTickNorm;
        public float boreWear;
        /// <summary>
        /// A reference on a default snapshot is null. Publishing a snapshot passes this table by
        /// reference, so successive snapshots can share the same arrays.
        /// </summary>
        public MechEventTable mechEvents;

        // --- Further fields the acoustic writers read ---
        public float flowNorm;
        public float chargeFuel_mg;
        public float chargeAir_mg;
        public float dumpProb;
        public float litUnburntFrac;
        public float lateBurn;
        public float exhVolFlow_Lps;
        public bool fuelInjecting;
        public bool afterfireCapable;
        public float camOverlapNorm;

        // --- Derived values published alongside each snapshot ---
        public float idleGate;
        public float lopeDrive;
        public float effImbalance;
        public float effCycleVar;
        /// <summary>
        /// 101.3 kPa is one standard atmosphere. With mapKPa equal to baroKPa, a fresh snapshot
        /// reads as neither vacuum nor boost.
        /// </summary>
        public float mapKPa = 101.3f;
        public float baroKPa = 101.3f;
        /// <summary>
        /// Lambda 1 is the stoichiometric air-fuel ratio, so the default snapshot describes an
        /// exactly stoichiometric mixture.
        /// </summary>
        public float lambda = 1f;
        /// <summary>
        /// The 20 °C defaults here and on the two exhaust temperatures below put a fresh snapshot
        /// at room temperature rather than at 0 °C.
        /// </summary>
        public float egt_C = 20f;
        public float motoringCompression = 1f;
        public float pulseEventDeg = 210f;
        public float blowFrac = 0.3f;
        public float liftFactor = 1f;
        public float frictionCenterHz = 800f;
        public float litO2Frac = 1f;
        public float exhGasTemp_C = 20f;
        public float exhWallTemp_C = 20f;
    }

    /// <summary>
    /// Mechanical events flattened to three parallel primitive arrays.
    /// </summary>
    sealed class MechEventTable
    {
        /// <summary>
        /// Index i across angles, gains and kinds describes one event, so the three arrays must
        /// have equal length. readonly fixes only the array references; elements can still be
        /// written.
        /// </summary>
        public readonly float[] angles;
        public readonly float[] gains;
        public readonly byte[] kinds;

        /// <summary>
        /// Stores the caller's arrays directly, with no copy and no length check. A caller must
        /// pass matching lengths and stop writing to the arrays once the table is published.
        /// </summary>
        public MechEventTable(float[] a, float[] g, byte[] k)
        {
            angles = a;
            gains = g;
            kinds = k;
        }
    }

    // --- Engine state (audio thread) ---
    float _shakeOrder = 2f;     // Crank-locked rocking order (per crank revolution)
    float _shakeDepth = 1f;
    /// <summary>
    /// The asymmetric drive pair starts at 1.8 and 0.72, a 2.5:1 ratio between the positive and
    /// negative halves. See AsymTanh for what that pair does to a ±0.5 input.
    /// </summary>
    float _posGain = 1.8f;
    float _negGain = 0.72f;
    /// <summary>
    /// Starts at the same 0.4 as the public exhaustResonance default.
    /// </summary>
    float _exhaustResonance = 0.4f;

    // =================================================================
    // PURE-MATH CHARACTER HELPERS
    // =================================================================

    /// <summary>
    /// Seeded noise source: a one-pole (AR1) smoothed white source. Each instance owns its own
    /// System.Random, so sources with different seeds are independent. Allocation-free per sample.
    /// </summary>
    class AR1NoiseSource
    {
        readonly System.Random _rng;
        float _y;
        readonly float _rho;
        readonly float _scale;
        /// <summary>
        /// rho sets how strongly each output carries over the previous one. It is clamped to [0,
        /// 0.99], so the recursion always decays. Scaling the white input by sqrt(1 − rho²) keeps
        /// the output variance equal to the input's. At the default rho 0.4, scale = sqrt(0.84) ≈
        /// 0.917.
        /// </summary>
        public AR1NoiseSource(int seed, float rho = 0.4f)
        {
            // A fixed seed makes the sequence repeat identically on every run, and distinct seeds
            // give separate streams.
            _rng = new System.Random(seed);
            _rho = Mathf.Clamp(rho, 0f, 0.99f);
            _scale = Mathf.Sqrt(1f - _rho * _rho);
        }
        public float Next()
        {
            // NextDouble is in [0, 1), so white lies in [-1, 1).
            float white = (float)_rng.NextDouble() * 2f - 1f;
            // One-pole recursion: y = rho·y_prev + scale·white. With rho 0.4, a previous y of 0.5
            // and white 0 gives 0.2.
            _y = _rho * _y + _scale * white;
            return _y;
        }
        /// <summary>Next() remapped from [-1,1] to [0,1] — for the unipolar noise channels.</summary>
        public float NextPositive()
        {
            // Uses the same draw mapping and updates the same _y as Next. Interleaved Next and
            // NextPositive calls on one instance therefore continue a single filtered sequence
            // rather than two.
            float white = (float)_rng.NextDouble();
            _y = _rho * _y + _scale * (white * 2f - 1f);
            // Shifts and halves the bipolar state: y = 0 maps to 0.5, and y = −0.4 maps to 0.3.
            return (_y + 1f) * 0.5f;
        }
    }

    /// <summary>
    /// Rational tanh approximation: (x(27+x²))/(27+9x²), clamped to ±1 for |x| > 4.
    /// </summary>
    static class PolynomialTanh
    {
        /// <summary>
        /// Odd rational fit to tanh. At x = 1 it gives 28/36 ≈ 0.778 (true tanh ≈ 0.762). At x = 3
        /// it gives 108/108 = 1 exactly.
        /// </summary>
        public static float Tanh(float x)
        {
            // Beyond ±4 the output is pinned to ±1, so very large drive costs no division.
            if (x > 4f) return 1f;
            if (x < -4f) return -1f;
            float x2 = x * x;
            float num = x * (27f + x2);
            float den = 27f + 9f * x2;
            return num / den;
        }

        /// <summary>Asymmetric drive: positive half gets posGain, negative half negGain.</summary>
        public static float AsymTanh(float x, float posGain, float negGain)
        {
            // Zero takes the positive branch and still returns 0. With gains 1.8/0.72, x = 0.5
            // gives Tanh(0.9) ≈ 0.730, while x = −0.5 gives Tanh(−0.36) ≈ −0.347. Equal input
            // swings come out lopsided.
            return x >= 0f ? Tanh(x * posGain) : Tanh(x * negGain);
        }

        /// <summary>
        /// Gain-compensated AsymTanh: divides each half by its own drive so small signals pass at
        /// unit level while the asymmetry is preserved. Gains at or below 0.001 pass the input through.
        /// </summary>
        public static float NormAsymTanh(float x, float posGain, float negGain)
        {
            // Dividing by the gain keeps the small-signal slope at 1. With posGain 1.8, x = 0.1
            // gives Tanh(0.18)/1.8 ≈ 0.099. Large positive inputs level off near 1/posGain, so x =
            // 2 gives about 0.56. A gain at or below 0.001 would make the division blow up, so the
            // input passes through unchanged instead.
            if (x >= 0f)
                return posGain > 0.001f ? Tanh(x * posGain) / posGain : x;
            return negGain > 0.001f ? Tanh(x * negGain) / negGain : x;
        }
    }

    // Crank angle and instantaneous-RPM model driven by firing events
    class CrankshaftSimulation
    {
        public double crankAngle;        // 0-720 degrees (two rotations for 4-stroke cycle)
        /// <summary>
        /// Floored at 100 by SetTargetRpm. Both the offset clamp in Step and the governor pull are
        /// measured against this value.
        /// </summary>
        float targetRpm;
        float instantRpm;                // Actual RPM with soft deviation from target
        float rpmOffset;                 // Accumulated offset from firings, decays back to target
        /// <summary>
        /// Step divides by this value, so the constructor must receive a positive sample rate.
        /// </summary>
        int sampleRate;
        float pendingKick;               // RPM kick deposited by firing events, metered out over the power stroke
        /// <summary>
        /// Zero until SetKickScale is called. Until then DepositFiring still updates the quality
        /// mean but adds no kick.
        /// </summary>
        float kickScale;

        /// <summary>
        /// Time constant in seconds. Together with inertiaTau it sets how fast rpmOffset returns to
        /// zero.
        /// </summary>
        const float GOVERNOR_TAU = 1.5f;
        const float POWER_STROKE_DEG = 110f;  // Rotation over which one firing's kick is delivered

        // Firing-quality follower state
        float qMean = 1f;                // Slow mean combustion quality
        /// <summary>
        /// Seconds. SetInertiaTau clamps new values into [0.05, 3].
        /// </summary>
        float inertiaTau = 0.35f;        // Crank speed-recovery time constant

        /// <summary>
        /// Starts at angle 0 and 750 rpm for both the target and the instantaneous speed, with no
        /// offset and no pending kick, so the first Step runs steadily at 750.
        /// </summary>
        public CrankshaftSimulation(int sr)
        {
            sampleRate = sr;
            crankAngle = 0;
            targetRpm = 750;
            instantRpm = 750;
        }

        public void SetTargetRpm(float rpm) { targetRpm = Mathf.Max(rpm, 100f); }

        public void SetKickScale(float rpmPerUnitDeviation) { kickScale = rpmPerUnitDeviation; }

        public void SetInertiaTau(float tau) { inertiaTau = Mathf.Clamp(tau, 0.05f, 3f); }

        /// <summary>
        /// Registers one firing's combustion quality. The kick is the quality's deviation from
        /// the slow mean, scaled by the kick scale.
        /// </summary>
        public void DepositFiring(float q)
        {
            // The mean is updated before the deviation is taken, so each kick measures 88% of the
            // raw deviation from the old mean. Example: qMean 1 and q 0.5 move qMean to 0.94, and
            // the kick is (0.5 − 0.94)·kickScale = −0.44·kickScale. A steady q of 1 produces no
            // kick.
            qMean += (q - qMean) * 0.12f;
            pendingKick += (q - qMean) * kickScale;
        }

        public float Step()
        {
            // angleStep uses the RPM from the previous sample; the angle actually advanced is
            // recomputed below with the updated RPM.
            float dt = 1f / sampleRate;
            float angleStep = instantRpm * 6f / sampleRate;       // 6 deg/s per RPM
            // Each sample moves the fraction angleStep/110 of the remaining kick into rpmOffset.
            // At 750 rpm and 48 kHz that is 0.09375° per sample, about 0.00085 of the kick. After
            // 110° of rotation (about 1173 samples) roughly 63% has been delivered and the rest
            // tails off geometrically. Min caps the fraction at 1 when one sample spans more than
            // 110°.
            float meter = pendingKick * Mathf.Min(1f, angleStep / POWER_STROKE_DEG);
            pendingKick -= meter;
            rpmOffset += meter;
            // Speed recovery: inertia time constant plus the governor pull back to target.
            rpmOffset -= rpmOffset * dt * (1f / inertiaTau + 1f / GOVERNOR_TAU);
            // Limits the deviation to ±15% of target, which is ±112.5 rpm at 750. Without it,
            // large kicks could drive the speed far from target.
            rpmOffset = Mathf.Clamp(rpmOffset, -targetRpm * 0.15f, targetRpm * 0.15f);
            // The 50 rpm floor keeps the crank always turning forward, even at the 100 rpm minimum
            // target with a full negative offset.
            instantRpm = Mathf.Max(targetRpm + rpmOffset, 50f);
            float angleAdvance = instantRpm * 6f / sampleRate;
            crankAngle += angleAdvance;
            while (crankAngle >= 720) crankAngle -= 720;
            return angleAdvance;                                   // Degrees of crank advance this sample
        }

        /// <summary>
        /// The double angle is narrowed to float for callers, after wrapping into [0, 720).
        /// </summary>
        public float GetAngle() { return (float)crankAngle; }
        public float GetInstantRpm() { return instantRpm; }
        public float GetTargetRpm() { return targetRpm; }
        public float GetRpmOffset() { return rpmOffset; }

    }

    partial class Cylinder
    {
        public int index, bankIndex;
        public float firingAngle, powerFactor, timingOffset;
        public float burnProgress, burnAmplitude;
        public bool isBurning;
        float lastPulse;
        System.Random rng;
        System.Random audioRng;
        // Per-event latched amplitudes
        float evBlowAmp, evDispAmp;
        // Per-event latched combustion waveshape
        float evRiseFrac;
        float evBlowFrac;
        float evDecayK;
        float evEventDeg;   // Latched event crank angle (0..720)
        float evHardness;
        float imbalanceSeed;   // persistent ±1 random draw, assigned once at construction
        public Cylinder(int idx, int bank, float fireAngle, float imbalance)
        {
            index = idx; bankIndex = bank; firingAngle = fireAngle;
            // Seeds depend only on the cylinder index. A given cylinder therefore gets the same
            // imbalance and timing offset every run, and different indices get different values.
            rng = new System.Random(idx * 7919 + 54321);
            // A second generator for audio-time draws. Using it leaves the construction stream in
            // rng untouched, and the reverse also holds.
            audioRng = new System.Random(idx * 31337 + 1009);
            // First draw from rng, mapped into [-1, 1). Kept so the spread is fixed per cylinder
            // rather than redrawn.
            imbalanceSeed = ((float)rng.NextDouble() - 0.5f) * 2f;
            // Example: with imbalance 0.10 and a seed of 0.5, powerFactor = 1.05. With imbalance 0
            // every cylinder gets exactly 1.
            powerFactor = 1f + imbalanceSeed * imbalance;
            // Second draw from the same rng, so it depends on the index as well and lies in [-1,
            // 1).
            timingOffset = ((float)(rng.NextDouble()) - 0.5f) * 2f;
            burnProgress = 1f; // Start completed (no burn in progress)
        }
    }
}
