/*
 * Builds and configures the engine synthesiser's audio setup: the looping 3D AudioSource, the
 * crankshaft, cylinder, exhaust, intake and other layer objects, cam-timed mechanical event
 * tables, formant presets and a convolution reverb impulse. Awake creates the clip, captures the
 * config signature and calls Init, which creates every layer and then runs the Configure* helpers.
 * Those helpers need _cylinders, _intake, _exhaust and _formantBank to exist first. When an
 * engineManager is present, Awake subscribes ApplyComponentSoundProfiles to its component-change
 * event and OnDestroy removes it. TransitionParams is a coroutine that eases the tunable fields
 * from a stored snapshot to their current values.
 */
using System;
using System.Collections;
using UnityEngine;

public partial class EngineSoundSynthV4 : MonoBehaviour
{
    /// <summary>
    /// Coroutine that eases every listed synth field from `from` to the values the fields hold when
    /// it starts running. Those current values become the target, so the new values must already be
    /// written before it begins. It advances once per frame by Time.deltaTime. When duration is
    /// zero or negative the loop never runs and the fields snap straight to the target.
    /// </summary>
    private IEnumerator TransitionParams(SynthParamSnapshot from, float duration)
    {
        // Reads the destination before any field is overwritten. Each Lerp below writes into the
        // same fields this snapshot was read from.
        SynthParamSnapshot to = CaptureCurrentParams();
        float elapsed = 0f;

        while (elapsed < duration)
        {
            // The first frame already adds a delta, so the first applied t is above zero rather
            // than exactly `from`.
            elapsed += Time.deltaTime;
            // Clamping keeps t at 1 on the frame that overshoots duration, so no field passes its
            // target.
            float t = Mathf.Clamp01(elapsed / duration);
            // Smoothstep easing starts and ends with zero slope. For example, a raw t of 0.25
            // gives 0.0625 * 2.5 = 0.15625, and 0.5 stays 0.5.
            t = t * t * (3f - 2f * t);

            rpmFluctuation      = Mathf.Lerp(from.rpmFluctuation,      to.rpmFluctuation,      t);
            cylinderImbalance   = Mathf.Lerp(from.cylinderImbalance,   to.cylinderImbalance,   t);
            cycleVariation      = Mathf.Lerp(from.cycleVariation,      to.cycleVariation,      t);
            idleCrankInertia    = Mathf.Lerp(from.idleCrankInertia,    to.idleCrankInertia,    t);
            idlePulseSharpness  = Mathf.Lerp(from.idlePulseSharpness,  to.idlePulseSharpness,  t);
            idleMechEmphasis    = Mathf.Lerp(from.idleMechEmphasis,    to.idleMechEmphasis,    t);
            engineShakeLevel    = Mathf.Lerp(from.engineShakeLevel,    to.engineShakeLevel,    t);
            levelerIdleRelax    = Mathf.Lerp(from.levelerIdleRelax,    to.levelerIdleRelax,    t);
            lopeAmount          = Mathf.Lerp(from.lopeAmount,          to.lopeAmount,          t);
            lopeWander          = Mathf.Lerp(from.lopeWander,          to.lopeWander,          t);
            lopeFadeRpm         = Mathf.Lerp(from.lopeFadeRpm,         to.lopeFadeRpm,         t);
            pulseAttack         = Mathf.Lerp(from.pulseAttack,         to.pulseAttack,         t);
            pulseDuration       = Mathf.Lerp(from.pulseDuration,       to.pulseDuration,       t);
            pulseHardness       = Mathf.Lerp(from.pulseHardness,       to.pulseHardness,       t);
            loadSensitivity     = Mathf.Lerp(from.loadSensitivity,     to.loadSensitivity,     t);
            headerLength_m      = Mathf.Lerp(from.headerLength_m,      to.headerLength_m,      t);
            exhaustMerge        = Mathf.Lerp(from.exhaustMerge,        to.exhaustMerge,        t);
            exhaustResonance    = Mathf.Lerp(from.exhaustResonance,    to.exhaustResonance,    t);
            mufflerDamping      = Mathf.Lerp(from.mufflerDamping,      to.mufflerDamping,      t);
            distortionDrive     = Mathf.Lerp(from.distortionDrive,     to.distortionDrive,     t);
            distortionAsymmetry = Mathf.Lerp(from.distortionAsymmetry, to.distortionAsymmetry, t);
            exhaustTempNorm     = Mathf.Lerp(from.exhaustTempNorm,     to.exhaustTempNorm,     t);
            exhaustLevel        = Mathf.Lerp(from.exhaustLevel,        to.exhaustLevel,        t);
            exhaustRPMBoost     = Mathf.Lerp(from.exhaustRPMBoost,     to.exhaustRPMBoost,     t);
            outletTurbulence    = Mathf.Lerp(from.outletTurbulence,    to.outletTurbulence,    t);
            mufflerFlowNoise    = Mathf.Lerp(from.mufflerFlowNoise,    to.mufflerFlowNoise,    t);
            harmonicLevel       = Mathf.Lerp(from.harmonicLevel,       to.harmonicLevel,       t);
            harmonicJitter      = Mathf.Lerp(from.harmonicJitter,      to.harmonicJitter,      t);
            harmonicIdleFade    = Mathf.Lerp(from.harmonicIdleFade,    to.harmonicIdleFade,    t);
            mechanicalNoise     = Mathf.Lerp(from.mechanicalNoise,     to.mechanicalNoise,     t);
            mechanicalLevel     = Mathf.Lerp(from.mechanicalLevel,     to.mechanicalLevel,     t);
            mechLoadBoost       = Mathf.Lerp(from.mechLoadBoost,       to.mechLoadBoost,       t);
            valvetrainNoise     = Mathf.Lerp(from.valvetrainNoise,     to.valvetrainNoise,     t);
            pistonSlapLevel     = Mathf.Lerp(from.pistonSlapLevel,     to.pistonSlapLevel,     t);
            timingDriveLevel    = Mathf.Lerp(from.timingDriveLevel,    to.timingDriveLevel,    t);
            accessoryLevel      = Mathf.Lerp(from.accessoryLevel,      to.accessoryLevel,      t);
            frictionBedLevel    = Mathf.Lerp(from.frictionBedLevel,    to.frictionBedLevel,    t);
            intakeNoise         = Mathf.Lerp(from.intakeNoise,         to.intakeNoise,         t);
            intakePulseAmount   = Mathf.Lerp(from.intakePulseAmount,   to.intakePulseAmount,   t);
            intakeHelmholtz     = Mathf.Lerp(from.intakeHelmholtz,     to.intakeHelmholtz,     t);
            intakeResonanceHz   = Mathf.Lerp(from.intakeResonanceHz,   to.intakeResonanceHz,   t);
            throttleShearAmount = Mathf.Lerp(from.throttleShearAmount, to.throttleShearAmount, t);
            intakeRushAmount    = Mathf.Lerp(from.intakeRushAmount,    to.intakeRushAmount,    t);
            intakeLevel         = Mathf.Lerp(from.intakeLevel,         to.intakeLevel,         t);
            intakeWOTBoost      = Mathf.Lerp(from.intakeWOTBoost,      to.intakeWOTBoost,      t);
            intakeVoiceAmount     = Mathf.Lerp(from.intakeVoiceAmount,     to.intakeVoiceAmount,     t);
            intakeReversionAmount = Mathf.Lerp(from.intakeReversionAmount, to.intakeReversionAmount, t);
            intakeOpenness        = Mathf.Lerp(from.intakeOpenness,        to.intakeOpenness,        t);
            intakeRunnerAmount   = Mathf.Lerp(from.intakeRunnerAmount,   to.intakeRunnerAmount,   t);
            intakeRunnerHz       = Mathf.Lerp(from.intakeRunnerHz,       to.intakeRunnerHz,       t);
            intakeAirboxAmount   = Mathf.Lerp(from.intakeAirboxAmount,   to.intakeAirboxAmount,   t);
            intakeAirboxHz       = Mathf.Lerp(from.intakeAirboxHz,       to.intakeAirboxHz,       t);
            intakeMapTracking    = Mathf.Lerp(from.intakeMapTracking,    to.intakeMapTracking,    t);
            blipAmount          = Mathf.Lerp(from.blipAmount,          to.blipAmount,          t);
            afterfireAudibility = Mathf.Lerp(from.afterfireAudibility, to.afterfireAudibility, t);
            afterfireIgnition   = Mathf.Lerp(from.afterfireIgnition,   to.afterfireIgnition,   t);
            afterfireBoom       = Mathf.Lerp(from.afterfireBoom,       to.afterfireBoom,       t);
            afterfireCrack      = Mathf.Lerp(from.afterfireCrack,      to.afterfireCrack,      t);
            dieselCharacter     = Mathf.Lerp(from.dieselCharacter,     to.dieselCharacter,     t);
            injectionTickLevel  = Mathf.Lerp(from.injectionTickLevel,  to.injectionTickLevel,  t);
            exhaustMix          = Mathf.Lerp(from.exhaustMix,          to.exhaustMix,          t);
            stereoWidth         = Mathf.Lerp(from.stereoWidth,         to.stereoWidth,         t);
            stereoDelayMs       = Mathf.Lerp(from.stereoDelayMs,       to.stereoDelayMs,       t);
            masterVolume        = Mathf.Lerp(from.masterVolume,        to.masterVolume,        t);
            turboWhineLevel     = Mathf.Lerp(from.turboWhineLevel,     to.turboWhineLevel,     t);
            bovLevel            = Mathf.Lerp(from.bovLevel,            to.bovLevel,            t);

            // Waits one frame so the change spreads over rendered frames instead of finishing in a
            // single call.
            yield return null;
        }

        // Writes the exact target values after the loop. This covers the case where duration is
        // zero or negative and the loop body never ran.
        rpmFluctuation      = to.rpmFluctuation;
        cylinderImbalance   = to.cylinderImbalance;
        cycleVariation      = to.cycleVariation;
        idleCrankInertia    = to.idleCrankInertia;
        idlePulseSharpness  = to.idlePulseSharpness;
        idleMechEmphasis    = to.idleMechEmphasis;
        engineShakeLevel    = to.engineShakeLevel;
        levelerIdleRelax    = to.levelerIdleRelax;
        lopeAmount          = to.lopeAmount;
        lopeWander          = to.lopeWander;
        lopeFadeRpm         = to.lopeFadeRpm;
        pulseAttack         = to.pulseAttack;
        pulseDuration       = to.pulseDuration;
        pulseHardness       = to.pulseHardness;
        loadSensitivity     = to.loadSensitivity;
        headerLength_m      = to.headerLength_m;
        exhaustMerge        = to.exhaustMerge;
        exhaustResonance    = to.exhaustResonance;
        mufflerDamping      = to.mufflerDamping;
        distortionDrive     = to.distortionDrive;
        distortionAsymmetry = to.distortionAsymmetry;
        exhaustTempNorm     = to.exhaustTempNorm;
        exhaustLevel        = to.exhaustLevel;
        exhaustRPMBoost     = to.exhaustRPMBoost;
        outletTurbulence    = to.outletTurbulence;
        mufflerFlowNoise    = to.mufflerFlowNoise;
        harmonicLevel       = to.harmonicLevel;
        harmonicJitter      = to.harmonicJitter;
        harmonicIdleFade    = to.harmonicIdleFade;
        mechanicalNoise     = to.mechanicalNoise;
        mechanicalLevel     = to.mechanicalLevel;
        mechLoadBoost       = to.mechLoadBoost;
        valvetrainNoise     = to.valvetrainNoise;
        pistonSlapLevel     = to.pistonSlapLevel;
        timingDriveLevel    = to.timingDriveLevel;
        accessoryLevel      = to.accessoryLevel;
        frictionBedLevel    = to.frictionBedLevel;
        intakeNoise         = to.intakeNoise;
        intakePulseAmount   = to.intakePulseAmount;
        intakeHelmholtz     = to.intakeHelmholtz;
        intakeResonanceHz   = to.intakeResonanceHz;
        throttleShearAmount = to.throttleShearAmount;
        intakeRushAmount    = to.intakeRushAmount;
        intakeLevel         = to.intakeLevel;
        intakeWOTBoost      = to.intakeWOTBoost;
        intakeVoiceAmount     = to.intakeVoiceAmount;
        intakeReversionAmount = to.intakeReversionAmount;
        intakeOpenness        = to.intakeOpenness;
        intakeRunnerAmount   = to.intakeRunnerAmount;
        intakeRunnerHz       = to.intakeRunnerHz;
        intakeAirboxAmount   = to.intakeAirboxAmount;
        intakeAirboxHz       = to.intakeAirboxHz;
        intakeMapTracking    = to.intakeMapTracking;
        blipAmount          = to.blipAmount;
        afterfireAudibility = to.afterfireAudibility;
        afterfireIgnition   = to.afterfireIgnition;
        afterfireBoom       = to.afterfireBoom;
        afterfireCrack      = to.afterfireCrack;
        dieselCharacter     = to.dieselCharacter;
        injectionTickLevel  = to.injectionTickLevel;
        exhaustMix          = to.exhaustMix;
        stereoWidth         = to.stereoWidth;
        stereoDelayMs       = to.stereoDelayMs;
        masterVolume        = to.masterVolume;
        turboWhineLevel     = to.turboWhineLevel;
        bovLevel            = to.bovLevel;

        // Clears the stored coroutine handle so the component no longer treats a transition as
        // running.
        _profileTransition = null;
    }

    private void Awake()
    {
        // Configures the attached AudioSource as a looping, fully 3D source. Logarithmic rolloff
        // runs from 5 to 500 units.
        _src = GetComponent<AudioSource>();
        _src.playOnAwake  = true;
        _src.loop         = true;
        _src.spatialBlend = 1f;
        _src.rolloffMode  = AudioRolloffMode.Logarithmic;
        _src.minDistance  = 5f;
        _src.maxDistance  = 500f;

        // Any AudioReverbFilter on the object is turned off, and its preset is set to Off as well.
        // Reverb is handled by the ConvolutionReverb built in RebuildReverb.
        AudioReverbFilter oldReverbFilter = GetComponent<AudioReverbFilter>();
        if (oldReverbFilter != null)
        {
            oldReverbFilter.reverbPreset = AudioReverbPreset.Off;
            oldReverbFilter.enabled = false;
        }

        _sr       = AudioSettings.outputSampleRate;
        _channels = 2; // Forcing stereo for correct panning and spatial blend
        // The clip length is a quarter second of frames at the output rate. At 48000 Hz that is
        // 12000 frames per channel.
        int bufferLen = _sr / 4; // 0.25s buffer for responsive RPM modulation
        AudioClip clip = AudioClip.Create("EngineV6", bufferLen, _channels, _sr, false);
        // Fills the clip with zeros so the looping source starts silent. The array holds bufferLen
        // * 2 interleaved samples.
        clip.SetData(new float[bufferLen * _channels], 0);
        _src.clip = clip;

        // The config signature is captured before Init builds the models from the current
        // configuration.
        CaptureConfigSignature();
        Init();

        if (engineManager != null)
        {
            // Subscribes for later component changes, then applies the profiles once immediately
            // so the starting sound matches the current components. OnDestroy removes the
            // subscription.
            engineManager.OnComponentsChanged += ApplyComponentSoundProfiles;
            ApplyComponentSoundProfiles();
        }
    }

    private void Init()
    {
        // Per-sample decay factor for a 0.7 s time constant. At 48000 Hz this is exp(-1/33600),
        // about 0.99997 per sample.
        _blipDecayCoef = Mathf.Exp(-1f / (_sr * 0.7f));
        _blipEnv       = 0f;
        _prevBlipRoc   = 0f;

        // ---- Mechanical models ---------------------------
        _crank = new CrankshaftSimulation(_sr);
        // The crank target starts at idleRpm.
        _crank.SetTargetRpm(idleRpm);

        _cylinders = new CylinderBank(engineConfig, customFiringIntervals, customCylinderBanks, cylinderImbalance);
        // Kick strength per cylinder event is the fluctuation spread over the cylinder count. For
        // example, rpmFluctuation 0.5 with 8 cylinders gives 0.5 * 400 / 8 = 25. Max(1, …) keeps a
        // zero count from dividing by zero.
        _crank.SetKickScale(rpmFluctuation * 400f / Mathf.Max(1, _cylinders.Count));
        // Inertia time constant is 0.350 scaled by idleCrankInertia.
        _crank.SetInertiaTau(0.350f * idleCrankInertia);
        _rightBankCount = _cylinders.RightBankCount;
        // Per-cylinder working buffers are sized from the cylinder bank just built, so they must
        // be reallocated whenever the bank changes.
        _cylPulseBuf = new float[_cylinders.Count];
        _parcelFuel  = new float[_cylinders.Count];
        _parcelO2    = new float[_cylinders.Count];
        _parcelFlame = new float[_cylinders.Count];

        // The second argument maps exhaustTempNorm, clamped to 0..1, onto 100..600. For example,
        // 0.5 gives 100 + 250 = 350.
        _exhaust = new DualExhaustSystem(_sr, headerLength_m,
            100f + 500f * Mathf.Clamp01(exhaustTempNorm));
        _harmonics = new HarmonicGenerator(_sr, _cylinders.IsUnevenFiring());
        // The harmonic generator is told whether firing is uneven and gets the cylinder count for
        // its firing order.
        _harmonics.SetFiringOrder(_cylinders.Count, harmonicBrightness);

        _formantBank      = new FormantBank(_sr, 6);
        _turboLayer       = new TurboLayer(_sr);
        // Turbo settings are applied only when a valid turbo configuration has been recorded.
        // Otherwise the layer keeps its defaults.
        if (_turboCfgValid)
        {
            _turboLayer.Configure(
                _turboFMinHz, _turboFMaxHz, _turboBovMode, _turboExtWastegate);
        }
        _mechanical       = new MechanicalEventLayer(_sr);
        // Detonation, motoring and intake layers all take the same firing-angle array from the
        // cylinder bank.
        _detonation       = new DetonationLayer(_sr, _cylinders.GetFiringAngles());
        _motoring         = new MotoringLayer(_sr, _cylinders.GetFiringAngles());
        _intake           = new IntakeLayer(_sr, _cylinders.GetFiringAngles());
        _outputL          = new OutputStage(_sr);
        _outputR          = new OutputStage(_sr);

        // These three run after every layer object exists, because each returns early when the
        // objects it needs are null.
        ConfigureMechanicalEvents();
        ConfigureIntakeEvents();
        ConfigureExhaustNetwork();

        // Stereo delay line holds 5 ms plus one sample. At 48000 Hz that is 240 + 1 = 241 samples.
        int delaySamples = (int)(0.005f * _sr) + 1;
        _stereoDelayBuf  = new float[delaySamples];
        _stereoDelayPos  = 0;

        // Reset derived event counters
        _firingCount = 0;
        _firingTimer = 0f;

        // Positive and negative waveshaper gains. With distortionDrive 0.5 and distortionAsymmetry
        // 0.25, _posGain = 2 and _negGain = 2 * 0.75 = 1.5. An asymmetry of 1 gives a negative
        // gain of 0.
        _posGain = 1f + distortionDrive * 2f;
        _negGain = _posGain * (1f - distortionAsymmetry);

        // Voice formants are configured last, because they need both _formantBank and _intake.
        ConfigureVoiceFormants();

        // The reverb is built only when none exists, so calling Init again keeps the current
        // reverb.
        if (_reverb == null) RebuildReverb();
    }

    private void ConfigureMechanicalEvents()
    {
        // Builds the table of valve and other mechanical events, six per cylinder, on a 720-degree
        // cycle. Default valve timings are used when no camshaft is available.
        if (_cylinders == null) return;
        float exOpen  =  50f;  // BBDC
        float exClose =  10f;  // ATDC
        float inOpen  =  10f;  // BTDC
        float inClose =  50f;  // ABDC
        Camshaft cam = engineManager != null ? engineManager.camshaft : null;
        if (cam != null)
        {
            exOpen  = cam.exhaustOpenPoint_degBBDC;
            exClose = cam.exhaustClosePoint_degATDC;
            inOpen  = cam.intakeOpenPoint_degBTDC;
            inClose = cam.intakeClosePoint_degABDC;
        }
        // Normalised valve overlap from intake-open plus exhaust-close, clamped to 0..1. With the
        // defaults, (10 + 10 - 18) / 52 ≈ 0.038. An overlap of 70 degrees or more gives 1.
        _camOverlapNorm = Mathf.Clamp01((inOpen + exClose - 18f) / 52f);

        float[] P = _cylinders.GetFiringAngles();
        int N = P.Length;
        float[] angles = new float[N * 6];
        float[] gains  = new float[N * 6];
        byte[] kinds   = new byte[N * 6];
        int w = 0;

        // Local helper that wraps an angle into 0..720 and appends it. It captures w, so the write
        // index moves forward across all calls, and the arrays must hold exactly N * 6 entries.
        void Add(float ang, float gain, byte kind)
        {
            // C# % keeps the sign of the dividend, so negative angles need the extra +720. For
            // example, 970 becomes 250 and -30 becomes 690.
            ang %= 720f; if (ang < 0f) ang += 720f;
            angles[w] = ang; gains[w] = gain; kinds[w] = kind; w++;
        }
        for (int k = 0; k < N; k++)
        {
            float p = P[k];
            // For a cylinder firing at 0 with default timing, the events land at 370 (exhaust
            // close), 590 (intake close), 130 (exhaust open) and 350 (intake open). The kind 1 and
            // kind 2 events land at 15 and 330. Only the two closing events carry the heavier
            // gains.
            Add(p + 360f + exClose, 1.00f, 0); // EC valve close
            Add(p + 540f + inClose, 0.80f, 0); // IC valve close
            Add(p + 180f - exOpen,  0.35f, 0); // EO valve open
            Add(p + 360f - inOpen,  0.30f, 0); // IO valve open
            Add(p +  15f,           1.00f, 1);
            Add(p + 330f,           1.00f, 2);
        }
        _mechEventTable = new MechEventTable(angles, gains, kinds);
    }

    private void ConfigureIntakeEvents()
    {
        // Passes the firing angles and intake valve timing to the intake layer. It uses the
        // camshaft values when present and falls back to 10 and 50 degrees otherwise.
        if (_cylinders == null || _intake == null) return;
        float inOpen  = 10f;
        float inClose = 50f;
        Camshaft cam = engineManager != null ? engineManager.camshaft : null;
        if (cam != null)
        {
            inOpen  = cam.intakeOpenPoint_degBTDC;
            inClose = cam.intakeClosePoint_degABDC;
        }
        _intake.ConfigureEvents(_cylinders.GetFiringAngles(), inOpen, inClose);
    }

    private void ConfigureExhaustNetwork()
    {
        if (_exhaust == null || _cylinders == null) return;
        // The exhaust network is laid out from cylinder banks and firing angles. The header
        // argument is null when there is no engineManager.
        _exhaust.Configure(_cylinders.GetBanks(), _cylinders.GetFiringAngles(),
                           engineManager != null ? engineManager.exhaustHeader : null);
    }

    private void RebuildReverb()
    {
        // The space and clip this reverb was built from are recorded first, so they are stored
        // even when the result below is null.
        _builtSpace = reverbSpace;
        _builtIR    = customReverbIR;

        // Off, or an unknown sample rate, leaves no reverb object.
        if (reverbSpace == ReverbSpace.Off || _sr <= 0) { _reverb = null; return; }

        float[] l, r;
        if (reverbSpace == ReverbSpace.CustomIR)
        {
            // A custom impulse is used only when its clip is DecompressOnLoad, because GetData
            // needs decoded samples. The warning is logged only when a clip is assigned but has
            // the wrong load type.
            if (customReverbIR == null ||
                customReverbIR.loadType != AudioClipLoadType.DecompressOnLoad)
            {
                if (customReverbIR != null)
                    Debug.LogWarning("[EngineSoundSynth] Custom reverb IR must use Load Type = Decompress On Load to be readable.");
                _reverb = null;
                return;
            }
            LoadCustomIR(customReverbIR, _sr, out l, out r);
        }
        else
        {
            SynthesizeIR(reverbSpace, _sr, out l, out r);
        }
        _reverb = new ConvolutionReverb(l, r, _sr);
    }

    // Read an AudioClip's samples, resample to the working rate, split to L/R
    // and normalize to the shared energy target.
    private static void LoadCustomIR(AudioClip clip, int sr, out float[] irL, out float[] irR)
    {
        // Treats a reported channel count of zero as mono. Only the first two channels are read. A
        // mono clip is copied to both sides.
        int chs = Mathf.Max(1, clip.channels);
        int n   = clip.samples;
        var data = new float[n * chs];
        clip.GetData(data, 0);

        float[] l = new float[n], r = new float[n];
        for (int i = 0; i < n; i++)
        {
            l[i] = data[i * chs];
            r[i] = chs > 1 ? data[i * chs + 1] : data[i * chs];
        }

        if (clip.frequency != sr && clip.frequency > 0)
        {
            // The new length is computed in long so n * sr cannot overflow int. For example, 44100
            // frames at 44100 Hz resampled to 48000 Hz gives 48000 frames.
            int m = Mathf.Max(1, (int)((long)n * sr / clip.frequency));
            float[] l2 = new float[m], r2 = new float[m];
            // Source step per output sample. For 44100 to 48000 it is 0.91875, and each output is
            // a linear blend of the two nearest source frames.
            float ratio = (float)clip.frequency / sr;
            for (int i = 0; i < m; i++)
            {
                float s = i * ratio;
                // Both indices are clamped to the last frame, so the final output samples repeat
                // the end of the clip instead of reading past it.
                int s0 = Mathf.Min((int)s, n - 1);
                int s1 = Mathf.Min(s0 + 1, n - 1);
                float f = s - s0;
                l2[i] = l[s0] + (l[s1] - l[s0]) * f;
                r2[i] = r[s0] + (r[s1] - r[s0]) * f;
            }
            l = l2; r = r2;
        }

        // cap tail length, normalize
        const float MAX_IR_SEC = 1.6f;
        // The impulse is cut to at most 1.6 s, which is 76800 samples at 48000 Hz. Shorter
        // impulses keep their full length.
        int len = Mathf.Min(l.Length, (int)(MAX_IR_SEC * sr));
        irL = new float[len]; irR = new float[len];
        Array.Copy(l, irL, len);
        Array.Copy(r, irR, len);
        NormalizeIR(irL, irR, 0.8f);
    }

    private static void NormalizeIR(float[] l, float[] r, float targetEnergy)
    {
        // Despite its name, peak accumulates total squared energy across both channels and then
        // averages the two. Scaling sets that average to targetEnergy.
        double peak = 0;
        for (int i = 0; i < l.Length; i++) peak += (double)l[i] * l[i] + (double)r[i] * r[i];
        peak *= 0.5;
        // Near-silent impulses are left unscaled so the square root cannot divide by zero.
        if (peak < 1e-9) return;
        // For example, a measured energy of 0.2 with a target of 0.8 gives a gain of sqrt(4) = 2.
        // Both arrays are assumed to have the same length as l.
        float norm = (float)Math.Sqrt(targetEnergy / peak);
        for (int i = 0; i < l.Length; i++) { l[i] *= norm; r[i] *= norm; }
    }

    private static void SynthesizeIR(ReverbSpace space, int sr, out float[] irL, out float[] irR)
    {
        float dur, decay, hfFromHz, hfToHz, wetMix, energy;
        float[] earlyMs, earlyAmp;

        // Each space sets tail length, decay time constant, the low-pass sweep, the tail level,
        // the final energy and the early-reflection pattern. Every value not named here uses the
        // default long-tail set.
        switch (space)
        {
            case ReverbSpace.Garage:
                dur = 0.55f; decay = 0.110f; hfFromHz = 5500f; hfToHz = 1300f;
                wetMix = 1.0f; energy = 0.9f;
                earlyMs  = new float[]{ 5f,   9f, 13f, 19f, 27f };
                earlyAmp = new float[]{ 0.80f, 0.65f, 0.55f, 0.40f, 0.30f };
                break;
            case ReverbSpace.Outdoor:
                dur = 0.9f; decay = 0.160f; hfFromHz = 3000f; hfToHz = 800f;
                wetMix = 0.3f; energy = 0.35f;
                earlyMs  = new float[]{  6f,  85f, 140f };
                earlyAmp = new float[]{  0.5f, 0.35f, 0.2f };
                break;
            default: // long tail
                dur = 1.4f; decay = 0.300f; hfFromHz = 3800f; hfToHz = 650f;
                wetMix = 1.0f; energy = 1.1f;
                earlyMs  = new float[]{ 11f, 23f, 37f, 53f, 71f };
                earlyAmp = new float[]{ 0.7f, 0.6f, 0.5f, 0.4f, 0.3f };
                break;
        }

        int len = (int)(dur * sr);
        irL = new float[len]; irR = new float[len];
        // Fixed seeds make the synthesized impulse identical on every rebuild, and the two
        // channels use different noise.
        var rngL = new System.Random(81234);
        var rngR = new System.Random(43219);

        // Decaying noise, LP-filtered through the tail with a cutoff that falls
        // over the decay (highs damp first) — one-pole per sample.
        float lpL = 0f, lpR = 0f;
        // The first 2 ms stays zero as a pre-delay, which is 96 samples at 48000 Hz.
        int preStart = (int)(0.002f * sr);
        for (int i = preStart; i < len; i++)
        {
            float t = (float)i / sr;
            // Exponential tail envelope. For Garage at t = 0.11 s it is e^-1, about 0.37, times
            // wetMix.
            float env = Mathf.Exp(-t / decay) * wetMix;
            float cutoff = Mathf.Lerp(hfFromHz, hfToHz, Mathf.Clamp01(t / dur));
            // One-pole coefficient for the current cutoff. At 5500 Hz and 48000 Hz, a = 1 -
            // exp(-0.72) ≈ 0.51. Smaller cutoffs later in the tail smooth the noise more.
            float a = 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / sr);
            float nL = ((float)rngL.NextDouble() * 2f - 1f) * env;
            float nR = ((float)rngR.NextDouble() * 2f - 1f) * env;
            lpL += (nL - lpL) * a;
            lpR += (nR - lpR) * a;
            irL[i] = lpL;
            irR[i] = lpR;
        }

        // Early reflections — discrete pulses, asymmetric between channels.
        for (int k = 0; k < earlyMs.Length; k++)
        {
            int sL = (int)(earlyMs[k] * 0.001f * sr);
            // The right channel is shifted by 0.7 ms, later for even-indexed reflections and
            // earlier for odd ones. At 48000 Hz the first Garage reflection lands at 240 on the
            // left and 273 on the right.
            int sR = sL + (int)(0.0007f * sr) * (k % 2 == 0 ? 1 : -1);
            // Reflections falling inside the pre-delay or past the end of the impulse are dropped.
            if (sL >= preStart && sL < len) irL[sL] += earlyAmp[k];
            if (sR >= preStart && sR < len) irR[sR] += earlyAmp[k];
        }

        NormalizeIR(irL, irR, energy);
    }

    /// <summary>
    /// Returns newly allocated frequency, Q and gain arrays, so the caller can scale them in place.
    /// The three arrays within each case have equal lengths.
    /// </summary>
    private void GetVoiceFormantPreset(EngineConfiguration cfg,
        out float[] f, out float[] q, out float[] g)
    {
        switch (cfg)
        {
            case EngineConfiguration.Inline4_Standard:
                f = new[] { 480f, 1300f, 2600f, 4000f };
                q = new[] {   3f,    4f,    5f,    5.5f };
                g = new[] { 0.9f,  1.0f, 0.8f,  0.55f };
                break;
            case EngineConfiguration.Inline6_Standard:
                f = new[] { 350f, 900f, 2200f };
                q = new[] {   3f,  4f,   4.5f };
                g = new[] { 1.0f, 0.85f, 0.5f };
                break;
            case EngineConfiguration.V8_Flatplane:
                f = new[] { 600f, 1800f, 3500f };
                q = new[] {  2.5f,   3.5f,   4f };
                g = new[] {  0.9f,   1.0f,  0.7f };
                break;
            case EngineConfiguration.V8_Crossplane:
                f = new[] { 250f, 700f, 1600f };
                q = new[] { 2.5f,  3f,   3.5f };
                g = new[] { 1.0f, 0.8f,  0.45f };
                break;
            case EngineConfiguration.V6_90:
                f = new[] { 320f, 850f, 2000f };
                q = new[] {  2.8f,  3.5f,   4f };
                g = new[] {  1.0f, 0.85f, 0.55f };
                break;
            case EngineConfiguration.Flat4_Boxer:
                f = new[] { 300f, 780f, 1700f };
                q = new[] { 2.5f,  3f,   3.5f };
                g = new[] { 1.0f, 0.75f, 0.5f };
                break;
            case EngineConfiguration.V2_90:
                f = new[] { 180f, 520f, 1300f };
                q = new[] {   2f,  2.8f,  3.2f };
                g = new[] { 1.0f,  0.7f,  0.4f };
                break;
            default:
                // For configurations without a listed preset, engines with ten or more cylinders
                // get the higher four-band set. This branch needs engine, engineManager and
                // engineBase to all be non-null. Otherwise the lower three-band set is used.
                if (engine != null && engineManager != null && engineManager.engineBase != null &&
                    engineManager.engineBase.cylinders >= 10)
                {
                    f = new[] { 800f, 2000f, 3600f, 5000f };
                    q = new[] {  3f,   4f,   4.5f,  5f };
                    g = new[] { 0.9f,  1.0f, 0.8f,  0.55f };
                }
                else
                {
                    f = new[] { 400f, 1100f, 2400f };
                    q = new[] {   3f,   4f,   4.5f };
                    g = new[] { 1.0f, 0.8f,  0.5f };
                }
                break;
        }
    }

        /// <summary>
        /// Same pattern for the intake resonances, with fresh arrays on every call. Both V8 layouts
        /// share one set.
        /// </summary>
        private void GetIntakeFormantPreset(EngineConfiguration cfg,
            out float[] f, out float[] q, out float[] g)
    {
        float[] baseFreq;
        float[] baseQ;
        float[] baseGain;

        switch (cfg)
        {
            case EngineConfiguration.Inline4_Standard:
                baseFreq = new[] { 1300f, 2600f, 4000f };
                baseQ    = new[] {   4f,    4.5f, 5f };
                baseGain = new[] { 1.0f,   0.75f, 0.5f };
                break;
            case EngineConfiguration.Inline6_Standard:
                baseFreq = new[] { 900f, 2000f, 3400f };
                baseQ    = new[] { 3.5f, 4f, 4.5f };
                baseGain = new[] { 1.0f, 0.70f, 0.45f };
                break;
            case EngineConfiguration.V8_Crossplane:
            case EngineConfiguration.V8_Flatplane:
                baseFreq = new[] { 700f, 1600f, 3000f };
                baseQ    = new[] { 3f, 3.5f, 4f };
                baseGain = new[] { 1.0f, 0.70f, 0.45f };
                break;
            default:
                // This check requires only engineManager and engineBase, not engine, before
                // reading the cylinder count.
                if (engineManager != null && engineManager.engineBase != null &&
                    engineManager.engineBase.cylinders >= 10)
                {
                    baseFreq = new[] { 1200f, 2800f, 4500f };
                    baseQ    = new[] {   4f,   4.5f,   5f };
                    baseGain = new[] { 1.0f,   0.75f, 0.5f };
                }
                else
                {
                    baseFreq = new[] { 1100f, 2400f, 3800f };
                    baseQ    = new[] { 3.5f, 4f, 4.5f };
                    baseGain = new[] { 1.0f, 0.70f, 0.45f };
                }
                break;
        }

        f = baseFreq;
        q = baseQ;
        g = baseGain;
    }

    private void ConfigureVoiceFormants()
    {
        // Shake order and depth are set from the configuration before the formant bank null check,
        // so they are updated even when no bank exists.
        switch (engineConfig)
        {
            case EngineConfiguration.Inline4_Standard:
                _shakeOrder = 2f;
                _shakeDepth = 1.0f;
                break;
            case EngineConfiguration.Inline6_Standard:
                _shakeOrder = 2f;
                _shakeDepth = 0.1f;
                break;
            case EngineConfiguration.V8_Crossplane:
                _shakeOrder = 0.5f;
                _shakeDepth = 1.0f;
                break;
            case EngineConfiguration.V8_Flatplane:
                _shakeOrder = 2f;
                _shakeDepth = 0.8f;
                break;
            case EngineConfiguration.V6_90:
                _shakeOrder = 1.5f;
                _shakeDepth = 0.6f;
                break;
            case EngineConfiguration.Flat4_Boxer:
                _shakeOrder = 2f;
                _shakeDepth = 0.3f;
                break;
            case EngineConfiguration.V2_90:
                // An order of 0.5 gives one shake per two revolutions.
                _shakeOrder = 0.5f;    // 720 degree cycle -> one shake per 2 revs
                _shakeDepth = 1.2f;
                break;
            default:
                _shakeOrder = 2f;
                _shakeDepth = 0.5f;
                break;
        }

        if (_formantBank == null) return;

        float[] f, q, g;
        GetVoiceFormantPreset(engineConfig, out f, out q, out g);

        // Apply scaling
        for (int i = 0; i < f.Length; i++)
        {
            f[i] *= formantBrightness;
            q[i] *= formantResonance;
        }

        // The voice bands are mixed with formantDryMix of unfiltered signal.
        _formantBank.Configure(f, q, g, formantDryMix);

        if (_intake != null)
        {
            float[] iff, iq, ig;
            GetIntakeFormantPreset(engineConfig, out iff, out iq, out ig);

            // Apply scaling
            for (int i = 0; i < iff.Length; i++)
            {
                iff[i] *= formantBrightness;
                iq[i]  *= formantResonance;
            }

            // Intake formants get the same brightness and resonance scaling, with a fixed dry mix
            // of 0.2.
            _intake.ConfigureFormants(iff, iq, ig, 0.2f);
        }
    }

    private void OnEnable()
    {
        // The Unity object check skips the call when the AudioSource is missing or destroyed. Play
        // is called only when the source is not already playing.
        if (_src && !_src.isPlaying) _src.Play();
    }

    private void OnDisable()
    {
        if (_src) _src.Stop();
    }

    private void OnDestroy()
    {
        // Unsubscribes the handler added in Awake so the manager no longer calls into a destroyed
        // synth.
        if (engineManager != null)
            engineManager.OnComponentsChanged -= ApplyComponentSoundProfiles;
    }
}
