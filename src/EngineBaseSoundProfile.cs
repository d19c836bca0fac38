/*
 * Holds the base values of an engine sound character as a Unity-serializable data class with
 * public fields and no methods, so Unity stores it inline wherever a field of this type is
 * declared. Header attributes group the fields into character sections, then into the snapshot
 * sections that schemaVersion gates. Field initializers give a newly created instance its
 * defaults, and loaded data replaces them. The Range attributes only bound the Inspector sliders,
 * so values assigned from script or present in serialized data are not clamped to them.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Base sound character of an engine archetype. The cylinder head, camshaft and
/// crank profiles add their offsets on top of these values.
/// </summary>
[Serializable]
public class EngineBaseSoundProfile
{
    /// <summary>
    /// Profile schema stamp. 0/1 = a profile authored before the full-snapshot sections
    /// existed; those sections are ignored at runtime so old assets keep sounding
    /// as they did before. 2 = a full snapshot — every synth parameter on this asset
    /// is authoritative. Write-paths set 2 automatically.
    /// </summary>
    public const int CURRENT_SCHEMA = 2;

    /// <summary>
    /// This field has no initializer, so a new instance reads 0, the legacy stamp. So does
    /// serialized data saved before the field existed. It stays 0 until a write-path sets it to
    /// CURRENT_SCHEMA.
    /// </summary>
    [Header("Profile Schema")]
    [Tooltip("0/1 = legacy profile authored before the full-snapshot sections existed. Those sections are IGNORED at runtime so old assets keep sounding exactly as before.\n2 = full snapshot — every synth parameter on this asset is authoritative.\nThe 'Write Sound to Components' buttons set this to 2 automatically.")]
    public int schemaVersion;

    [Header("Idle Character")]
    [Tooltip("Inverse of rpmFluctuation — smooth engines have less idle lope")]
    [UnityEngine.Range(0f, 1f)] public float baseSmoothness = 0.8f;
    [Tooltip("Cylinder-to-cylinder power variation")]
    [UnityEngine.Range(0f, 0.3f)] public float cylinderImbalance = 0.1f;
    [Tooltip("Per-cycle random variation")]
    [UnityEngine.Range(0f, 0.5f)] public float cycleVariation = 0.2f;

    [Tooltip("Crank speed-recovery inertia (×) — heavy flywheel = slow deep lope swings, light = quick nervous ripple")]
    [UnityEngine.Range(0.3f, 3f)] public float idleCrankInertia = 1f;
    [Tooltip("Idle pulse discreteness — separates exhaust events into distinct 'chuffs' at idle")]
    [UnityEngine.Range(0f, 1f)] public float idlePulseSharpness = 0.5f;
    [Tooltip("Extra mechanical presence at idle (valvetrain/injector clatter dominance)")]
    [UnityEngine.Range(0f, 1.5f)] public float idleMechEmphasis = 0.6f;
    [Tooltip("Engine balance shake at idle (I4 2nd-order buzz, crossplane V8 half-order rumble; archetype sets the order)")]
    [UnityEngine.Range(0f, 1.5f)] public float engineShakeLevel = 0.8f;

    [Header("Combustion Character")]
    [Tooltip("Combustion pulse rise speed")]
    [UnityEngine.Range(0f, 1f)] public float pulseAttack = 0.7f;
    [Tooltip("Combustion pulse burn length")]
    [UnityEngine.Range(0.5f, 2f)] public float pulseDuration = 1f;
    [Tooltip("Load response sensitivity")]
    [UnityEngine.Range(0f, 2f)] public float loadSensitivity = 1f;
    [Tooltip("Adds punch to each pulse")]
    [UnityEngine.Range(0f, 1f)] public float pulseHardness = 0.5f;

    [Header("Exhaust Character")]
    [Tooltip("Exhaust pipe length in metres — sets fundamental resonance pitch")]
    [UnityEngine.Range(0.2f, 1.2f)] public float headerLength_m = 0.6f;
    [Tooltip("0 = true duals, 1 = merged collectors")]
    [UnityEngine.Range(0f, 1f)] public float exhaustMerge = 0.3f;
    [Tooltip("Waveguide source-end reflection (resonance intensity)")]
    [UnityEngine.Range(0f, 1f)] public float exhaustResonance = 0.4f;
    [Tooltip("Muffler HF cutoff (0=straight pipe, 1=fully muffled)")]
    [UnityEngine.Range(0f, 1f)] public float mufflerDamping = 0.5f;
    [Tooltip("Exhaust saturation drive")]
    [UnityEngine.Range(0f, 3f)] public float distortionDrive = 0.8f;
    [Tooltip("Even/odd harmonic balance from asymmetric saturation")]
    [UnityEngine.Range(0f, 1f)] public float distortionAsymmetry = 0.6f;
    [Tooltip("Exhaust gas temperature — shifts resonance pitch")]
    [UnityEngine.Range(0f, 1f)] public float exhaustTempNorm = 0.8f;
    [Tooltip("Exhaust volume level")]
    [UnityEngine.Range(0f, 2f)] public float exhaustLevel = 1f;
    [Tooltip("High-RPM exhaust gain boost")]
    [UnityEngine.Range(0f, 1.5f)] public float exhaustRPMBoost = 0.3f;
    [Tooltip("Outlet turbulence (Jones 1978): flow-gated fuzz on pulse edges + steady WOT roar")]
    [UnityEngine.Range(0f, 1f)] public float outletTurbulence = 0.35f;
    [Tooltip("Muffler packing flow hiss at high mean flow (0 for straight pipes)")]
    [UnityEngine.Range(0f, 1f)] public float mufflerFlowNoise = 0.3f;

    [Header("Harmonic Generator")]
    [Tooltip("Harmonic content level")]
    [UnityEngine.Range(0f, 2f)] public float harmonicLevel = 0.4f;
    [Tooltip("Harmonic pitch jitter")]
    [UnityEngine.Range(0f, 0.2f)] public float harmonicJitter = 0.08f;
    [Tooltip("How much harmonics fade at idle/low load")]
    [UnityEngine.Range(0f, 1f)] public float harmonicIdleFade = 0.5f;
    [Tooltip("Flattens harmonic rolloff so top-end orders survive — muffled commuter (low) vs bright screamer (high)")]
    [UnityEngine.Range(0f, 1f)] public float harmonicBrightness = 0.5f;

    [Tooltip("Level of the crank-locked top-end harmonic band — the dense upper series the formants bloom on. This is what lets an engine SING at high RPM instead of droning.")]
    [UnityEngine.Range(0f, 1.5f)] public float topEndLevel = 0.5f;
    [Tooltip("How far up that series reaches on cam at WOT (low = stock airbox + muffler, high = ITBs + straight pipe)")]
    [UnityEngine.Range(0f, 1f)] public float topEndReach = 0.6f;

    [Header("Voice / Formants — the 'singing'")]
    [Tooltip("Level of the formant voice bus (fixed resonances the harmonics sweep through). THIS is what makes the engine sing.")]
    [UnityEngine.Range(0f, 2f)] public float formantLevel = 0.8f;
    [Tooltip("Shifts all voice formant frequencies (×). >1 raspier/brighter, <1 deeper")]
    [UnityEngine.Range(0.5f, 2f)] public float formantBrightness = 1.0f;
    [Tooltip("Scales formant Q — higher = more vocal/peaky howl")]
    [UnityEngine.Range(0.5f, 2f)] public float formantResonance = 1.0f;
    [Tooltip("Dry signal kept alongside the resonated voice (lower = more vowelly)")]
    [UnityEngine.Range(0f, 1f)] public float formantDryMix = 0.7f;
    [Tooltip("How much combustion pulse train feeds the voice bus")]
    [UnityEngine.Range(0f, 2f)] public float voicePulseDrive = 1.0f;

    [Header("Mechanical Noise")]
    [Tooltip("Base mechanical noise floor")]
    [UnityEngine.Range(0f, 1f)] public float mechanicalNoise = 0.3f;
    [Tooltip("Mechanical noise mix level")]
    [UnityEngine.Range(0f, 2f)] public float mechanicalLevel = 0.3f;
    [Tooltip("Extra mechanical noise under load")]
    [UnityEngine.Range(0f, 1.5f)] public float mechLoadBoost = 0.4f;
    [Tooltip("Valvetrain noise level")]
    [UnityEngine.Range(0f, 1f)] public float valvetrainNoise = 0.4f;
    [Tooltip("Piston-slap thump level (force-modulated LF knock, louder under load)")]
    [UnityEngine.Range(0f, 1f)] public float pistonSlapLevel = 0.5f;
    [Tooltip("Timing chain/belt mesh whine level")]
    [UnityEngine.Range(0f, 1f)] public float timingDriveLevel = 0.3f;
    [Tooltip("Accessory bed level (alternator order whine + belt/pump glue)")]
    [UnityEngine.Range(0f, 1f)] public float accessoryLevel = 0.25f;
    [Tooltip("Sliding-friction noise bed (∝ piston side force × speed)")]
    [UnityEngine.Range(0f, 1f)] public float frictionBedLevel = 0.4f;

    [Tooltip("Tonal induction voice — pitched formant color on the pulse bus (raise for ITB/short-runner engines, 0 for plenum commuters)")]
    [UnityEngine.Range(0f, 1f)] [FormerlySerializedAs("intakeITBHowl")] public float intakeVoiceAmount = 0f;
    [Tooltip("Valve-overlap reversion gargle — spit-back chuff bursts at low RPM / low load with big cam overlap")]
    [UnityEngine.Range(0f, 1f)] [FormerlySerializedAs("intakeOverlapGrit")] public float intakeReversionAmount = 0f;
    [Header("Diesel / Fuel Type")]
    [Tooltip("Diesel combustion character (0=petrol, 1=full diesel clatter)")]
    [UnityEngine.Range(0f, 1f)] public float dieselCharacter = 0f;

    [Header("Perspective (snapshot)")]
    [Tooltip("Cabin (inside-the-car) blend")]
    [UnityEngine.Range(0f, 1f)] public float cabinMix = 0f;

    [Tooltip("Custom impulse response, used when Space = CustomIR")]
    public AudioClip customReverbIR;

    [Header("Intake Character")]
    [Tooltip("Broadband airflow turbulence")]
    [UnityEngine.Range(0f, 1f)] public float intakeNoise = 0.3f;
    [Tooltip("Valve suction pulse strength")]
    [UnityEngine.Range(0f, 1f)] public float intakePulseAmount = 0.55f;
    [Tooltip("Helmholtz resonance intensity")]
    [UnityEngine.Range(0f, 1f)] public float intakeHelmholtz = 0.45f;
    [Tooltip("Helmholtz resonant frequency in Hz")]
    [UnityEngine.Range(100f, 800f)] public float intakeResonanceHz = 380f;
    [Tooltip("Throttle blade shear hiss")]
    [UnityEngine.Range(0f, 1f)] public float throttleShearAmount = 0.35f;
    [Tooltip("WOT induction roar")]
    [UnityEngine.Range(0f, 1f)] public float intakeRushAmount = 0.25f;
    [Tooltip("Intake mix level")]
    [UnityEngine.Range(0f, 2f)] public float intakeLevel = 0.25f;
    [Tooltip("WOT intake gain boost")]
    [UnityEngine.Range(0f, 1.5f)] public float intakeWOTBoost = 0.5f;

    [Tooltip("Acoustic openness: 0 = sealed airbox, ~0.5 = open cone filter, 1 = ITB/velocity stacks")]
    [UnityEngine.Range(0f, 1f)] public float intakeOpenness = 0.25f;
    [Tooltip("Runner column resonance (quarter-wave partials) — the tone that 'changes gear' with RPM")]
    [UnityEngine.Range(0f, 1f)] public float intakeRunnerAmount = 0.35f;
    [Tooltip("Runner quarter-wave fundamental in Hz (auto-derived from runner length when a manifold is fitted)")]
    [UnityEngine.Range(80f, 900f)] public float intakeRunnerHz = 270f;
    [Tooltip("Airbox cavity resonance level — the low 'woof' of a boxed intake")]
    [UnityEngine.Range(0f, 1f)] public float intakeAirboxAmount = 0.25f;
    [Tooltip("Airbox resonance frequency in Hz (big box = low)")]
    [UnityEngine.Range(30f, 200f)] public float intakeAirboxHz = 90f;
    [Tooltip("How strongly the intake tract acoustically opens with manifold pressure (0 = constant level, 1 = near-silent closed / full roar at WOT)")]
    [UnityEngine.Range(0f, 1f)] public float intakeMapTracking = 0.7f;

    [Header("Transient System")]
    [Tooltip("Throttle blip transient amount")]
    [UnityEngine.Range(0f, 1f)] public float blipAmount = 0.4f;

    [Header("Exhaust Afterfire")]
    [Tooltip("How much of an in-pipe combustion actually radiates out of the system")]
    [UnityEngine.Range(0f, 2f)] public float afterfireAudibility = 1f;
    [Tooltip("How readily unburnt mixture lights in the pipe (hot short race systems +)")]
    [UnityEngine.Range(0f, 2f)] public float afterfireIgnition = 1f;
    [Tooltip("Positive-phase length / low-frequency weight of a bang (big cans +)")]
    [UnityEngine.Range(0f, 1f)] public float afterfireBoom = 0.5f;
    [Tooltip("Rise sharpness / HF snap of a bang (short primaries, open outlet +)")]
    [UnityEngine.Range(0f, 1f)] public float afterfireCrack = 0.5f;
    [Tooltip("Injector tick level")]
    [UnityEngine.Range(0f, 1f)] public float injectionTickLevel = 0.4f;

    [Header("Mix / Perspective")]
    [Tooltip("Exhaust vs engine-bay dominance")]
    [UnityEngine.Range(0f, 1f)] public float exhaustMix = 0.5f;
    [Tooltip("Stereo width feel (V engines wider than inline)")]
    [UnityEngine.Range(0f, 1f)] public float stereoWidth = 0.8f;
    [Tooltip("Inter-bank delay in ms (V engines have physical offset)")]
    [UnityEngine.Range(0f, 5f)] public float stereoDelayMs = 3f;

    [Header("Output")]
    [Tooltip("Master volume for this engine character")]
    [UnityEngine.Range(0f, 2f)] public float masterVolume = 0.7f;

    [Header("Idle RPM (snapshot)")]
    [Tooltip("Fallback/reference idle speed used for the lope fade and when physics RPM is 0")]
    [UnityEngine.Range(500f, 1200f)] public float idleRpm = 750f;

    [Header("Cam Lope (snapshot)")]
    [Tooltip("Idle chop amount. A fitted camshaft overrides this — it is the camless fallback and the value the write-back mirrors onto the cam profile.")]
    [UnityEngine.Range(0f, 1f)] public float lopeAmount = 0.25f;
    [Tooltip("Lope character: 0 = rhythmic chop, 1 = wandering surge. A fitted camshaft overrides this.")]
    [UnityEngine.Range(0f, 1f)] public float lopeWander = 0.5f;
    [Tooltip("RPM above idle at which the lope fades out")]
    [UnityEngine.Range(800f, 4000f)] public float lopeFadeRpm = 2200f;

    [Header("Afterfire (snapshot)")]
    [Tooltip("Master enable for the exhaust afterfire reactor (pops, crackle, bangs)")]
    public bool enableAfterfire = true;

    [Header("Auto-Detect Overrides (snapshot)")]
    [Tooltip("Drive dieselCharacter from the engine's fuel type each frame")]
    public bool autoDetectFuelType = true;
    [Tooltip("Drive exhaustTempNorm from EGT each frame")]
    public bool autoDetectExhaustTemp = true;
    [Tooltip("Listener distance in metres")]
    [UnityEngine.Range(0.5f, 20f)] public float listenerDistance = 2f;

    [Header("Coast-Down / Motoring (snapshot)")]
    [Tooltip("Enable the no-combustion pumping/compression note")]
    public bool enableMotoring = true;
    [Tooltip("Level of the motoring pump pulses through the exhaust")]
    [UnityEngine.Range(0f, 2f)] public float motoringLevel = 0.7f;
    [Tooltip("How much of the motoring puff bleeds into the intake")]
    [UnityEngine.Range(0f, 1f)] public float motoringIntakeMix = 0.4f;
    [Tooltip("Low-frequency compression thump/clunk level")]
    [UnityEngine.Range(0f, 2f)] public float motoringThumpLevel = 0.6f;
    [Tooltip("Combustion → motoring crossfade time in seconds")]
    [UnityEngine.Range(0.02f, 0.6f)] public float motoringCrossfadeSec = 0.12f;

    [Header("Module Enables (snapshot)")]
    public bool enableHarmonics = true;
    public bool enableMechanical = true;
    public bool enableIntake = true;
    public bool enableTurboAcoustics = true;

    [Header("Turbo Acoustics (snapshot — synth side)")]
    [Tooltip("Flow-scaled induction whoosh under boost")]
    [UnityEngine.Range(0f, 1f)] public float turboWhooshLevel = 0.4f;
    [Tooltip("Compressor surge 'stututu' chuff train level")]
    [UnityEngine.Range(0f, 1f)] public float surgeFlutterLevel = 0.7f;
    [Tooltip("Wastegate voice level")]
    [UnityEngine.Range(0f, 1f)] public float wastegateLevel = 0.5f;
    [Tooltip("Harmonic partials in the compressor whine stack")]
    [UnityEngine.Range(2, 6)] public int turboWhineHarmonics = 4;

    [Header("Space / Reverb (snapshot)")]
    [Tooltip("Acoustic space for the convolution reverb")]
    public EngineSoundSynthV4.ReverbSpace reverbSpace = EngineSoundSynthV4.ReverbSpace.Garage;
    [Tooltip("Convolution reverb wet level")]
    [UnityEngine.Range(0f, 1f)] public float reverbAmount = 0.5f;

    [Header("Mastering (snapshot)")]
    [Tooltip("Enable the program leveler")]
    public bool enableLeveler = true;
    [Tooltip("Target RMS the leveler rides toward")]
    [UnityEngine.Range(0.05f, 0.35f)] public float levelerTargetRMS = 0.16f;
    [Tooltip("0 = unity gain (off), 1 = full correction toward the target")]
    [UnityEngine.Range(0f, 1f)] public float levelerStrength = 0.5f;
    [Tooltip("How much the leveler relaxes at idle so it doesn't iron out the lope")]
    [UnityEngine.Range(0f, 1f)] public float levelerIdleRelax = 0.6f;
}
