/*
 * Turns the engine's component data into the synth's tuning fields, then rebuilds or reconfigures
 * the sound layers to match. ApplyComponentSoundProfiles snapshots the current parameters and runs
 * the profile chain. The base profile assigns absolute values; the crank, cam, head, exhaust,
 * intake and forced-induction steps then add offsets clamped to fixed ranges, and user trims go
 * last. A cylinder-configuration signature decides whether Init must rebuild the graph before the
 * layers are reconfigured. The snapshot and 0.3 s are then handed to the TransitionParams
 * coroutine.
 */
using UnityEngine;
using UnityEngine.Serialization;
using System;

[RequireComponent(typeof(AudioSource))]
public partial class EngineSoundSynthV4 : MonoBehaviour
{
    [Header("References")]
    public EngineController engine;
    /// <summary>
    /// Source of every component profile; while null, both ApplyComponentSoundProfiles and
    /// ApplyProfileChain return without touching any field.
    /// </summary>
    public EngineManager engineManager;
    
    [Header("== ENGINE CONFIGURATION ==")]
    public EngineConfiguration engineConfig = EngineConfiguration.V8_Crossplane;
    
    [Header("Custom Firing Order")]
    public float[] customFiringIntervals;
    /// <summary>
    /// One bank index per cylinder; AssignBanks writes 0 or 1, alternating for V and flat layouts.
    /// </summary>
    public int[] customCylinderBanks;

    [Header("Limiter misfire")]
    [Range(0f,1f)] public float leanMisfireLevel = 0.85f;
    [Range(0f,1f)] public float richMisfireLevel = 0.3f;

    [Tooltip("Editor audition: which zone to inject a test slug into — 0 = header, 1 = cat/mid-pipe, 2 = silencer.")]
    [Range(0, 2)] public int testAfterfireZone = 2;
    [Tooltip("Editor audition: tick to inject a 40 mg fuel + 140 mg O2 slug with a flame front into the chosen zone, then it auto-resets.")]
    public bool testAfterfire = false;

    // True when the applied turbo is an external wastegated turbo.
    private bool _turboExtWastegate = false;
    /// <summary>
    /// Set true only after ApplyForcedInductionProfile has filled the turbo pitch and blow-off
    /// fields, and false whenever no boosted forced induction is present.
    /// </summary>
    private bool _turboCfgValid = false;
    
    [Header("== DIESEL / PETROL ==")] 
    [Range(0f, 1f)] public float dieselCharacter = 0f;

    /// <summary>
    /// FormerlySerializedAs lets Unity load values saved under the previous field name, so renaming
    /// does not reset existing assets.
    /// </summary>
    [FormerlySerializedAs("intakeITBHowl")]
    [Tooltip("Tonal induction voice — pitched formant color on the pulse bus. Raise for ITB/short-runner scream, 0 for commuters.")]
    [Range(0f, 1f)] public float intakeVoiceAmount = 0f;

    [FormerlySerializedAs("intakeOverlapGrit")]
    [Tooltip("Valve-overlap reversion gargle — spit-back chuff bursts at low RPM / low load with big cam overlap.")]
    [Range(0f, 1f)] public float intakeReversionAmount = 0f;
    [Range(0f, 1f)] public float cabinMix = 0f;
    
    [Header("== DEBUG ==")] 
    public float dbgTargetRPM;
    public float dbgInstantRPM;
    public float dbgCrankAngle;
    public int dbgLastFiredCylinder;
    public float dbgFiringsPerSecond;
    [Range(0f,1f)] public float meterRMS;

    public bool showDebugGUI = false;
    
    private AudioSource _src;
    private int _sr;
    private int _channels;

    [Tooltip("Custom impulse response AudioClip (mono or stereo, DecompressOnLoad). Used when Space = CustomIR.")]
    public AudioClip customReverbIR;
    /// <summary>
    /// Marked volatile, so reads and writes of the reference are not cached or reordered across
    /// threads.
    /// </summary>
    private volatile ConvolutionReverb _reverb;
    private AudioClip _builtIR;
    
    private float _levelerEnv;

    private float _targetRpm;
    private float _motorGain;
    private float _burnGain;
    
    private float _prevThrottleForRoc;
    private float _throttleRocSmooth;
    private float _blipEnv;
    private float _prevBlipRoc;

    private float _idleGate;
    private float _lopeDrive;
    private float _effImbalance;
    private float _effCycleVar;
    /// <summary>
    /// Holds userTrims.Hash() from the latest profile apply, or 0 when there are no trims.
    /// </summary>
    private float _lastTrimHash;
    private float _camOverlapNorm;
    
    private CrankshaftSimulation _crank;
    private CylinderBank _cylinders;
    private DualExhaustSystem _exhaust;
    private HarmonicGenerator _harmonics;
    private FormantBank _formantBank;
    private TurboLayer _turboLayer;
    private MechanicalEventLayer _mechanical;
    private DetonationLayer _detonation;
    private MotoringLayer _motoring;
    private IntakeLayer _intake;
    private OutputStage _outputL, _outputR;
    private MechEventTable _mechEventTable;
    private float[] _cylPulseBuf;
    private float[] _parcelFuel;
    private float[] _parcelO2;
    private float[] _parcelFlame;
    
    private float[] _stereoDelayBuf;
    private int _stereoDelayPos;
    
    private int _rightBankCount;
    private float _boostBar;
    
    /// <summary>
    /// Last configuration signature seen by ReInitIfConfigChanged; the array copies come from
    /// Clone, so later edits to the live arrays still register as a change.
    /// </summary>
    private EngineConfiguration _prevEngineConfig;
    private float[] _prevFiringIntervals;
    private int[] _prevCylinderBanks;
    /// <summary>
    /// Handle to the running transition, kept so a new apply can stop it before starting another.
    /// </summary>
    private Coroutine _profileTransition;
    
    private float _dbgExhaustRMS;
    private float _dbgHarmonicRMS;
    private float _dbgMechRMS;
    private float _dbgIntakeRMS;
    private float _dbgTurboRMS;
    private float _dbgAfterfireRMS;
    
    private int _firingCount;
    private float _firingTimer;

    /// <summary>
    /// Copies the current tuning values into a snapshot that becomes the starting point of the
    /// transition. Fields not listed here, such as the formant and top-end settings, are not part
    /// of the snapshot.
    /// </summary>
    private SynthParamSnapshot CaptureCurrentParams()
    {
        return new SynthParamSnapshot {
            rpmFluctuation = this.rpmFluctuation, cylinderImbalance = this.cylinderImbalance, cycleVariation = this.cycleVariation,
            idleCrankInertia = this.idleCrankInertia, idlePulseSharpness = this.idlePulseSharpness, idleMechEmphasis = this.idleMechEmphasis,
            engineShakeLevel = this.engineShakeLevel,
            levelerIdleRelax = this.levelerIdleRelax,
            lopeAmount = this.lopeAmount, lopeWander = this.lopeWander, lopeFadeRpm = this.lopeFadeRpm,
            pulseAttack = this.pulseAttack, pulseDuration = this.pulseDuration, pulseHardness = this.pulseHardness, loadSensitivity = this.loadSensitivity,
            headerLength_m = this.headerLength_m, exhaustMerge = this.exhaustMerge, exhaustResonance = this.exhaustResonance,
            mufflerDamping = this.mufflerDamping, distortionDrive = this.distortionDrive, distortionAsymmetry = this.distortionAsymmetry,
            exhaustTempNorm = this.exhaustTempNorm, exhaustLevel = this.exhaustLevel, exhaustRPMBoost = this.exhaustRPMBoost,
            outletTurbulence = this.outletTurbulence, mufflerFlowNoise = this.mufflerFlowNoise,
            harmonicLevel = this.harmonicLevel, harmonicJitter = this.harmonicJitter, harmonicIdleFade = this.harmonicIdleFade,
            mechanicalNoise = this.mechanicalNoise, mechanicalLevel = this.mechanicalLevel, mechLoadBoost = this.mechLoadBoost,
            valvetrainNoise = this.valvetrainNoise, pistonSlapLevel = this.pistonSlapLevel, timingDriveLevel = this.timingDriveLevel, accessoryLevel = this.accessoryLevel, frictionBedLevel = this.frictionBedLevel,
            intakeNoise = this.intakeNoise, intakePulseAmount = this.intakePulseAmount, intakeHelmholtz = this.intakeHelmholtz, intakeResonanceHz = this.intakeResonanceHz,
            throttleShearAmount = this.throttleShearAmount, intakeRushAmount = this.intakeRushAmount,
            intakeLevel = this.intakeLevel, intakeWOTBoost = this.intakeWOTBoost, intakeVoiceAmount = this.intakeVoiceAmount, intakeReversionAmount = this.intakeReversionAmount,
            intakeOpenness = this.intakeOpenness, intakeRunnerAmount = this.intakeRunnerAmount, intakeRunnerHz = this.intakeRunnerHz,
            intakeAirboxAmount = this.intakeAirboxAmount, intakeAirboxHz = this.intakeAirboxHz, intakeMapTracking = this.intakeMapTracking,
            blipAmount = this.blipAmount,
            afterfireAudibility = this.afterfireAudibility,
            afterfireIgnition = this.afterfireIgnition,
            afterfireBoom = this.afterfireBoom, afterfireCrack = this.afterfireCrack,
            dieselCharacter = this.dieselCharacter,
            injectionTickLevel = this.injectionTickLevel,
            exhaustMix = this.exhaustMix,
            stereoWidth = this.stereoWidth, stereoDelayMs = this.stereoDelayMs,
            masterVolume = this.masterVolume,
            turboWhineLevel = this.turboWhineLevel, bovLevel = this.bovLevel, turboBladeCount = this.turboBladeCount,
        };
    }
    
    /// <summary>
    /// Does nothing unless useComponentProfiles is set and engineManager exists. Init runs before
    /// the layer configuration, so the Configure calls act on the rebuilt graph.
    /// </summary>
    public void ApplyComponentSoundProfiles()
    {
        if (!useComponentProfiles || engineManager == null) return;
        
        // Taken before the chain overwrites the fields, so the transition starts from the values
        // that were in effect.
        var oldProfile = CaptureCurrentParams();
        ApplyProfileChain();
        _lastTrimHash = userTrims != null ? userTrims.Hash() : 0f;
        ReInitIfConfigChanged();
        // Falls back to four cylinders when the cylinder bank is not built; the null-conditional
        // call skips the call entirely when the harmonic layer is missing.
        _harmonics?.SetFiringOrder(_cylinders != null ? _cylinders.Count : 4, harmonicBrightness);
        ConfigureVoiceFormants();
        ConfigureMechanicalEvents();
        ConfigureIntakeEvents();
        ConfigureExhaustNetwork();
        
        // Stopping the previous coroutine keeps two transitions from writing the same fields at
        // once.
        if (_profileTransition != null)
            StopCoroutine(_profileTransition);
        _profileTransition = StartCoroutine(TransitionParams(oldProfile, 0.3f));
    }

    /// <summary>
    /// Order matters. The base profile must come first because every later step adds to its values,
    /// and trims go last so they sit on top of all component offsets.
    /// </summary>
    public void ApplyProfileChain()
    {
        if (engineManager == null) return;
        ApplyEngineBaseProfile(engineManager.engineBase);
        ApplyCrankProfile(engineManager.crankshaft);
        ApplyCamProfile(engineManager.camshaft);
        ApplyHeadProfile(engineManager.cylinderHead);
        ApplyExhaustProfile(engineManager.exhaustHeader);
        ApplyIntakeProfile(engineManager.intakeManifold);
        ApplyForcedInductionProfile(engineManager.forcedInduction);
        ApplyUserTrims();
    }

    /// <summary>
    /// Assigns absolute values; a null engine base leaves every field as it was and skips the
    /// configuration detection too.
    /// </summary>
    private void ApplyEngineBaseProfile(EngineBase eb)
    {
        if (eb == null) return;
        engineConfig = DetectEngineConfig(eb.cylinders, eb.cylinderLayout, eb.vAngle_deg);
        // For any detected layout other than these four, a firing-angle table with one entry per
        // cylinder forces Custom. An inline four with four angles, for example, leaves
        // Inline4_Standard and uses the supplied intervals and banks.
        if (engineConfig != EngineConfiguration.V8_Crossplane && engineConfig != EngineConfiguration.V8_Flatplane &&
            engineConfig != EngineConfiguration.V6_90 && engineConfig != EngineConfiguration.Inline6_Standard &&
            eb.firingAngles != null && eb.firingAngles.Length == eb.cylinders)
        {
            engineConfig = EngineConfiguration.Custom;
            customFiringIntervals = ConvertAnglesToIntervals(eb.firingAngles);
            customCylinderBanks = AssignBanks(eb.cylinders, eb.cylinderLayout);
        }
        EngineBaseSoundProfile p = eb.soundProfile;
        // Smoothness is inverted into fluctuation: a baseSmoothness of 0.8 gives an rpmFluctuation
        // of 0.2.
        rpmFluctuation = 1f - p.baseSmoothness;
        cylinderImbalance = p.cylinderImbalance; cycleVariation = p.cycleVariation;
        idleCrankInertia = p.idleCrankInertia; idlePulseSharpness = p.idlePulseSharpness; idleMechEmphasis = p.idleMechEmphasis; engineShakeLevel = p.engineShakeLevel;
        pulseAttack = p.pulseAttack; pulseDuration = p.pulseDuration; loadSensitivity = p.loadSensitivity;
        pulseHardness = p.pulseHardness;
        headerLength_m = p.headerLength_m; exhaustMerge = p.exhaustMerge; exhaustResonance = p.exhaustResonance;
        mufflerDamping = p.mufflerDamping; distortionDrive = p.distortionDrive; distortionAsymmetry = p.distortionAsymmetry;
        exhaustTempNorm = p.exhaustTempNorm; exhaustLevel = p.exhaustLevel; exhaustRPMBoost = p.exhaustRPMBoost;
        outletTurbulence = p.outletTurbulence; mufflerFlowNoise = p.mufflerFlowNoise;
        harmonicLevel = p.harmonicLevel; harmonicJitter = p.harmonicJitter; harmonicIdleFade = p.harmonicIdleFade; harmonicBrightness = p.harmonicBrightness;
        topEndLevel = p.topEndLevel; topEndReach = p.topEndReach;
        formantLevel = p.formantLevel; formantBrightness = p.formantBrightness; formantResonance = p.formantResonance; formantDryMix = p.formantDryMix; voicePulseDrive = p.voicePulseDrive;
        mechanicalNoise = p.mechanicalNoise; mechanicalLevel = p.mechanicalLevel; mechLoadBoost = p.mechLoadBoost;
        valvetrainNoise = p.valvetrainNoise; pistonSlapLevel = p.pistonSlapLevel; timingDriveLevel = p.timingDriveLevel; accessoryLevel = p.accessoryLevel; frictionBedLevel = p.frictionBedLevel;
        intakeNoise = p.intakeNoise; intakePulseAmount = p.intakePulseAmount; intakeHelmholtz = p.intakeHelmholtz; intakeResonanceHz = p.intakeResonanceHz;
        throttleShearAmount = p.throttleShearAmount; intakeRushAmount = p.intakeRushAmount;
        intakeLevel = p.intakeLevel; intakeWOTBoost = p.intakeWOTBoost; intakeVoiceAmount = p.intakeVoiceAmount; intakeReversionAmount = p.intakeReversionAmount;
        intakeOpenness = p.intakeOpenness; intakeRunnerAmount = p.intakeRunnerAmount; intakeRunnerHz = p.intakeRunnerHz;
        intakeAirboxAmount = p.intakeAirboxAmount; intakeAirboxHz = p.intakeAirboxHz; intakeMapTracking = p.intakeMapTracking;
        blipAmount = p.blipAmount;
        afterfireAudibility = p.afterfireAudibility; afterfireIgnition = p.afterfireIgnition;
        afterfireBoom = p.afterfireBoom; afterfireCrack = p.afterfireCrack;
        dieselCharacter = p.dieselCharacter;
        injectionTickLevel = p.injectionTickLevel;
        exhaustMix = p.exhaustMix;
        stereoWidth = p.stereoWidth; stereoDelayMs = p.stereoDelayMs;
        masterVolume = p.masterVolume;
        // Profiles with a schema version below 2 stop here, so idle RPM, lope, turbo, motoring,
        // reverb and leveler fields keep their current values.
        if (p.schemaVersion < 2) return;
        idleRpm = p.idleRpm;
        lopeAmount = p.lopeAmount; lopeWander = p.lopeWander; lopeFadeRpm = p.lopeFadeRpm;
        enableAfterfire = p.enableAfterfire;
        turboWhooshLevel = p.turboWhooshLevel; surgeFlutterLevel = p.surgeFlutterLevel; wastegateLevel = p.wastegateLevel; turboWhineHarmonics = p.turboWhineHarmonics;
        autoDetectFuelType = p.autoDetectFuelType; autoDetectExhaustTemp = p.autoDetectExhaustTemp;
        cabinMix = p.cabinMix; listenerDistance = p.listenerDistance;
        enableMotoring = p.enableMotoring; motoringLevel = p.motoringLevel; motoringIntakeMix = p.motoringIntakeMix;
        motoringThumpLevel = p.motoringThumpLevel; motoringCrossfadeSec = p.motoringCrossfadeSec;
        enableHarmonics = p.enableHarmonics; enableMechanical = p.enableMechanical; enableIntake = p.enableIntake;
        enableTurboAcoustics = p.enableTurboAcoustics;
        reverbSpace = p.reverbSpace; customReverbIR = p.customReverbIR; reverbAmount = p.reverbAmount;
        enableLeveler = p.enableLeveler; levelerTargetRMS = p.levelerTargetRMS; levelerStrength = p.levelerStrength; levelerIdleRelax = p.levelerIdleRelax;
    }
    
    /// <summary>
    /// Adds an offset and clamps the sum, for example 0.25 plus 0.1 in the range 0 to 0.3 gives
    /// 0.3.
    /// </summary>
    private static float AddClamp(float baseValue, float offset, float min, float max)
    {
        return Mathf.Clamp(baseValue + offset, min, max);
    }
    /// <summary>
    /// Each trim is an additive offset clamped to that field's own range; a null trims object
    /// changes nothing.
    /// </summary>
    private void ApplyUserTrims()
    {
        if (userTrims == null) return;
        var t = userTrims;
        rpmFluctuation = AddClamp(rpmFluctuation, t.rpmFluctuation, 0f, 1f);
        cylinderImbalance = AddClamp(cylinderImbalance, t.cylinderImbalance, 0f, 0.3f);
        cycleVariation = AddClamp(cycleVariation, t.cycleVariation, 0f, 0.5f);
        idleCrankInertia = AddClamp(idleCrankInertia, t.idleCrankInertia, 0.3f, 3f);
        idlePulseSharpness = AddClamp(idlePulseSharpness, t.idlePulseSharpness, 0f, 1f);
        idleMechEmphasis = AddClamp(idleMechEmphasis, t.idleMechEmphasis, 0f, 1.5f);
        engineShakeLevel = AddClamp(engineShakeLevel, t.engineShakeLevel, 0f, 1.5f);
        lopeAmount = AddClamp(lopeAmount, t.lopeAmount, 0f, 1f);
        lopeWander = AddClamp(lopeWander, t.lopeWander, 0f, 1f);
        lopeFadeRpm = AddClamp(lopeFadeRpm, t.lopeFadeRpm, 800f, 4000f);
        harmonicIdleFade = AddClamp(harmonicIdleFade, t.harmonicIdleFade, 0f, 1f);
        mechanicalLevel = AddClamp(mechanicalLevel, t.mechanicalLevel, 0f, 2f);
        harmonicLevel = AddClamp(harmonicLevel, t.harmonicLevel, 0f, 2f);
    }

    private void ApplyCrankProfile(Crankshaft crank)
    {
        if (crank == null) return;
        CrankSoundProfile p = crank.soundProfile;
        // Lerp clamps balanceQuality to the range 0 to 1. Poor balance (0) adds 0.06 of jitter and
        // 0.15 of fluctuation, and perfect balance (1) subtracts 0.04 and 0.1; at 0.5 the offsets
        // are 0.01 and 0.025.
        float balanceJitter = Mathf.Lerp(0.06f, -0.04f, crank.balanceQuality);
        float balanceFluct = Mathf.Lerp(0.15f, -0.1f, crank.balanceQuality);
        harmonicJitter = AddClamp(harmonicJitter, balanceJitter + p.harmonicJitter, 0f, 0.2f);
        rpmFluctuation = AddClamp(rpmFluctuation, balanceFluct + p.rpmFluctuation, 0f, 1f);
    }

    private void ApplyCamProfile(Camshaft cam)
    {
        if (cam == null) return;
        CamshaftSoundProfile p = cam.soundProfile;
        // Maps valve overlap from 18 to 70 degrees onto 0 to 1, so 44 degrees gives 0.5; intake
        // duration maps from 220 to 310 degrees the same way.
        float overlapNorm = Mathf.Clamp01((cam.GetValveOverlap_deg() - 18f) / 52f);
        float intakeDurNorm = Mathf.Clamp01((cam.intakeDuration_deg - 220f) / 90f);
        // Takes the largest of the three cues. With an overlap of 0.5, a 260-degree duration
        // (0.444 × 0.6 = 0.27) and an aggressiveness of 0.3, the computed lope is 0.5.
        float computedLope = Mathf.Clamp01(Mathf.Max(new float[] { overlapNorm, 0.6f * intakeDurNorm, cam.aggressiveness }));
        // An override flag uses the profile's lope as given. Without it, a stored value of 0.25 is
        // replaced by the computed lope, and any other value is used unchanged.
        lopeAmount = p.overrideLope ? p.lopeAmount :
            (Mathf.Approximately(p.lopeAmount, 0.25f) ? computedLope : p.lopeAmount);
        // Assigned outright rather than offset, so lope wander from the base profile is discarded
        // whenever a cam is present.
        lopeWander = p.lopeWander;
        cylinderImbalance = AddClamp(cylinderImbalance, p.cylinderImbalance, 0f, 0.3f);
        cycleVariation = AddClamp(cycleVariation, p.cycleVariation, 0f, 0.5f);
        pulseAttack = AddClamp(pulseAttack, p.pulseAttack, 0f, 1f);
        pulseDuration = AddClamp(pulseDuration, p.pulseDuration, 0.5f, 2f);
        pulseHardness = AddClamp(pulseHardness, p.pulseHardness, 0f, 1f);
        loadSensitivity = AddClamp(loadSensitivity, p.loadSensitivity, 0f, 2f);
        valvetrainNoise = AddClamp(valvetrainNoise, p.valvetrainNoise, 0f, 1f);
        harmonicIdleFade = AddClamp(harmonicIdleFade, p.harmonicIdleFade, 0f, 1f);
        idlePulseSharpness = AddClamp(idlePulseSharpness, p.idlePulseSharpness, 0f, 1f);
    }

    private void ApplyHeadProfile(CylinderHead head)
    {
        if (head == null) return;
        CylinderHeadSoundProfile p = head.soundProfile;
        mechanicalNoise = AddClamp(mechanicalNoise, p.mechanicalNoise, 0f, 1f);
        mechLoadBoost = AddClamp(mechLoadBoost, p.mechLoadBoost, 0f, 1.5f);
        valvetrainNoise = AddClamp(valvetrainNoise, p.valvetrainNoise, 0f, 1f);
    }

    private void ApplyExhaustProfile(ExhaustHeader header)
    {
        if (header == null) return;
        ExhaustSoundProfile p = header.soundProfile;
        // A negative override means the value comes from the collector type, and an unlisted type
        // falls back to 0.3. Either way exhaustMerge is replaced, not offset.
        exhaustMerge = p.exhaustMergeOverride >= 0f
            ? Mathf.Clamp01(p.exhaustMergeOverride)
            : (header.collectorType == ExhaustHeader.CollectorType.LogStyle ? 0f :
               header.collectorType == ExhaustHeader.CollectorType.SteppedMerge ? 0.3f :
               header.collectorType == ExhaustHeader.CollectorType.MergedCollector ? 0.7f :
               header.collectorType == ExhaustHeader.CollectorType.TriY ? 0.15f : 0.3f);
        exhaustLevel = AddClamp(exhaustLevel, p.exhaustLevel, 0f, 2f);
        exhaustMix = AddClamp(exhaustMix, p.exhaustMix, 0f, 1f);
        exhaustTempNorm = AddClamp(exhaustTempNorm, p.exhaustTempNorm, 0f, 1f);
        exhaustResonance = AddClamp(exhaustResonance, p.exhaustResonance, 0f, 1f);
        mufflerDamping = AddClamp(mufflerDamping, p.mufflerDamping, 0f, 1f);
        distortionDrive = AddClamp(distortionDrive, p.distortionDrive, 0f, 3f);
        distortionAsymmetry = AddClamp(distortionAsymmetry, p.distortionAsymmetry, 0f, 1f);
        exhaustRPMBoost = AddClamp(exhaustRPMBoost, p.exhaustRPMBoost, 0f, 1.5f);
        outletTurbulence = AddClamp(outletTurbulence, p.outletTurbulence, 0f, 1f);
        mufflerFlowNoise = AddClamp(mufflerFlowNoise, p.mufflerFlowNoise, 0f, 1f);
        formantLevel = AddClamp(formantLevel, p.formantLevel, 0f, 2f);
        formantBrightness = AddClamp(formantBrightness, p.formantBrightness, 0.5f, 2f);
        formantResonance = AddClamp(formantResonance, p.formantResonance, 0.5f, 2f);
        formantDryMix = AddClamp(formantDryMix, p.formantDryMix, 0f, 1f);
        voicePulseDrive = AddClamp(voicePulseDrive, p.voicePulseDrive, 0f, 2f);
        topEndLevel = AddClamp(topEndLevel, p.topEndLevel, 0f, 1.5f);
        topEndReach = AddClamp(topEndReach, p.topEndReach, 0f, 1f);
        blipAmount = AddClamp(blipAmount, p.blipAmount, 0f, 1f);
        afterfireAudibility = AddClamp(afterfireAudibility, p.afterfireAudibility, 0f, 2f);
        afterfireIgnition = AddClamp(afterfireIgnition, p.afterfireIgnition, 0f, 2f);
        afterfireBoom = AddClamp(afterfireBoom, p.afterfireBoom, 0f, 1f);
        afterfireCrack = AddClamp(afterfireCrack, p.afterfireCrack, 0f, 1f);
    }

    private void ApplyIntakeProfile(IntakeManifold intake)
    {
        if (intake == null) return;
        IntakeSoundProfile p = intake.soundProfile;
        // Converts the runner diameter in millimetres to a radius in metres: 50 mm gives 0.025 m,
        // for an area of about 0.001963 m².
        float r = intake.runnerDiameter_mm / 2f / 1000f;
        float runnerArea = Mathf.PI * r * r;
        float plenumV = intake.plenumVolume_liters / 1000f;
        float runnerLen = intake.runnerLength_mm / 1000f;
        // An override wins when it is positive. With a zero plenum volume or runner length, the
        // previous resonance is kept.
        if (p.intakeResonanceHzOverride > 0f)
            intakeResonanceHz = Mathf.Clamp(p.intakeResonanceHzOverride, 100f, 800f);
        else if (plenumV > 0f && runnerLen > 0f)
        {
            // For a 2-litre plenum and a 300 mm runner of 50 mm diameter: 0.001963 / (0.002 × 0.3)
            // = 3.27, whose square root is 1.809, giving 98.7 Hz, which the clamp raises to 100.
            float hz = 54.590145f * Mathf.Sqrt(runnerArea / (plenumV * runnerLen));
            intakeResonanceHz = Mathf.Clamp(hz, 100f, 800f);
        }

        if (p.intakeRunnerHzOverride > 0f)
            intakeRunnerHz = Mathf.Clamp(p.intakeRunnerHzOverride, 80f, 900f);
        else if (runnerLen > 0f)
            intakeRunnerHz = Mathf.Clamp(340f / (4f * (runnerLen + 0.6f * r)), 80f, 900f);

        intakeNoise = AddClamp(intakeNoise, p.intakeNoise, 0f, 1f);
        intakePulseAmount = AddClamp(intakePulseAmount, p.intakePulseAmount, 0f, 1f);
        intakeHelmholtz = AddClamp(intakeHelmholtz, p.intakeHelmholtz, 0f, 1f);
        throttleShearAmount = AddClamp(throttleShearAmount, p.throttleShearAmount, 0f, 1f);
        intakeRushAmount = AddClamp(intakeRushAmount, p.intakeRushAmount, 0f, 1f);
        intakeLevel = AddClamp(intakeLevel, p.intakeLevel, 0f, 2f);
        intakeWOTBoost = AddClamp(intakeWOTBoost, p.intakeWOTBoost, 0f, 1.5f);
        intakeVoiceAmount = AddClamp(intakeVoiceAmount, p.intakeVoiceAmount, 0f, 1f);
        intakeReversionAmount = AddClamp(intakeReversionAmount, p.intakeReversionAmount, 0f, 1f);
        intakeOpenness = AddClamp(intakeOpenness, p.intakeOpenness, 0f, 1f);
        intakeRunnerAmount = AddClamp(intakeRunnerAmount, p.intakeRunnerAmount, 0f, 1f);
        intakeAirboxAmount = AddClamp(intakeAirboxAmount, p.intakeAirboxAmount, 0f, 1f);
        intakeMapTracking = AddClamp(intakeMapTracking, p.intakeMapTracking, 0f, 1f);
        // Offset and clamped like the AddClamp calls above, but to a 30 to 200 Hz range.
        intakeAirboxHz = Mathf.Clamp(intakeAirboxHz + p.intakeAirboxHz, 30f, 200f);
    }

    private void ApplyForcedInductionProfile(ForcedInduction fi)
    {
        // No forced induction, or an unboosted one, marks the turbo configuration invalid and
        // leaves the whine and blow-off levels at their previous values.
        if (fi == null || !fi.IsBoosted()) { _turboCfgValid = false; return; }
        turboWhineLevel = fi.turboSpoolVolume;
        bovLevel = fi.blowoffVolume;
        turboBladeCount = fi.turboBladeCount;

        // Light, free compressors whine higher than heavy, damped ones.
        float inertiaLight = Mathf.InverseLerp(1e-5f, 1e-3f, fi.turboInertia_kgm2);
        // Ten blades give a scale of 1; twelve give about 1.095, raising both pitch bounds by
        // roughly 9.5 percent.
        float bladeScale = Mathf.Sqrt(fi.turboBladeCount / 10f);
        // An inertia at or below 1e-5 gives bounds of 500 and 13000 Hz, and one at or above 1e-3
        // gives 300 and 7000 Hz, before the pitch and blade scaling.
        _turboFMinHz = Mathf.Lerp(500f, 300f, inertiaLight) * fi.whinePitchScale * bladeScale;
        _turboFMaxHz = Mathf.Lerp(13000f, 7000f, inertiaLight) * fi.whinePitchScale * bladeScale;
        _turboBovMode = (int)fi.bovType;
        _turboExtWastegate = fi.hasExternalWastegate;
        _turboCfgValid = true;
        // The values are kept in fields even when the turbo layer is not built yet, and the
        // null-conditional call then skips Configure.
        _turboLayer?.Configure(_turboFMinHz, _turboFMaxHz, _turboBovMode, _turboExtWastegate);
    }

    /// <summary>
    /// V8s between 80 and 100 degrees count as crossplane and all other V8 angles as flatplane. Any
    /// V6 maps to V6_90 regardless of angle, and unlisted counts or layouts give Custom.
    /// </summary>
    private EngineConfiguration DetectEngineConfig(int cylinders, EngineBase.CylinderLayout layout, float vAngle)
    {
        switch (layout)
        {
            case EngineBase.CylinderLayout.Inline:
                if (cylinders == 4) return EngineConfiguration.Inline4_Standard;
                if (cylinders == 6) return EngineConfiguration.Inline6_Standard;
                return EngineConfiguration.Custom;

            case EngineBase.CylinderLayout.V:
                if (cylinders == 8)
                    return (vAngle >= 80f && vAngle <= 100f) ? EngineConfiguration.V8_Crossplane : EngineConfiguration.V8_Flatplane;
                if (cylinders == 6) return EngineConfiguration.V6_90;
                if (cylinders == 2) return EngineConfiguration.V2_90;
                return EngineConfiguration.Custom;

            case EngineBase.CylinderLayout.Flat:
                if (cylinders == 4) return EngineConfiguration.Flat4_Boxer;
                return EngineConfiguration.Custom;

            default:
                return EngineConfiguration.Custom;
        }
    }

    /// <summary>
    /// Sorts the angles, takes the gap to each next firing, and wraps the last gap around 720. For
    /// example, 0, 180, 360 and 540 give four gaps of 180. Fewer than two angles give a single
    /// 720-degree interval.
    /// </summary>
    private float[] ConvertAnglesToIntervals(float[] angles)
    {
        if (angles == null || angles.Length < 2)
            return new float[] { 720f };
        // Sorting a clone leaves the engine base's own angle array in its original order.
        float[] sorted = (float[])angles.Clone();
        Array.Sort(sorted);
        float[] intervals = new float[sorted.Length];
        for (int i = 0; i < sorted.Length - 1; i++)
            intervals[i] = sorted[i + 1] - sorted[i];
        intervals[sorted.Length - 1] = (720f - sorted[sorted.Length - 1]) + sorted[0];
        return intervals;
    }

    /// <summary>
    /// V and flat layouts alternate banks 0, 1, 0, 1 by cylinder index; every other layout puts all
    /// cylinders on bank 0.
    /// </summary>
    private int[] AssignBanks(int cylinders, EngineBase.CylinderLayout layout)
    {
        int[] banks = new int[cylinders];
        if (layout == EngineBase.CylinderLayout.V || layout == EngineBase.CylinderLayout.Flat)
            for (int i = 0; i < cylinders; i++) banks[i] = i % 2;
        return banks;
    }

    private void ReInitIfConfigChanged()
    {
        // Init runs only when the signature changed and _sr is positive. The new signature is
        // recorded either way, so a change seen while _sr is zero does not trigger Init on a later
        // call.
        if (!ConfigSignatureChanged())
            return;
        
        CaptureConfigSignature();
        if (_sr > 0)
            Init();
    }

    /// <summary>
    /// A non-Custom configuration is judged by the enum alone; Custom also compares the interval
    /// and bank arrays element by element.
    /// </summary>
    private bool ConfigSignatureChanged()
    {
        if (engineConfig != _prevEngineConfig)
            return true;
        
        if (engineConfig != EngineConfiguration.Custom)
            return false;
        
        return !SameValues(customFiringIntervals, _prevFiringIntervals) ||
               !SameValues(customCylinderBanks, _prevCylinderBanks);
    }

    private void CaptureConfigSignature()
    {
        _prevEngineConfig = engineConfig;
        _prevFiringIntervals = customFiringIntervals != null ? (float[])customFiringIntervals.Clone() : null;
        _prevCylinderBanks = customCylinderBanks != null ? (int[])customCylinderBanks.Clone() : null;
    }

    /// <summary>
    /// Two null arrays match and one null does not. Floats are compared with Mathf.Approximately,
    /// so tiny rounding differences do not count as a change.
    /// </summary>
    private static bool SameValues(float[] a, float[] b)
    {
        if (a == null || b == null)
            return a == b;
        if (a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
            if (!Mathf.Approximately(a[i], b[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Same null and length rules as the float version, but the bank indices must match exactly.
    /// </summary>
    private static bool SameValues(int[] a, int[] b)
    {
        if (a == null || b == null)
            return a == b;
        if (a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i])
                return false;
        return true;
    }
}
