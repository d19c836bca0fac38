/*
 * Synthesises a dyno drum sound sample by sample inside Unity's audio filter callback. Update runs
 * on the main thread, reads drum speed, excitation, brake torque and measured power from the
 * engine's drivetrain dyno, and stores them as normalised targets. OnAudioFilterRead glides
 * per-sample smoothed copies toward those targets, sums the tonal and noise layers, applies the
 * gate envelope and master gain, and writes one value to every channel of each frame. Awake must
 * run first, because it sets the sample rate, channel count, random source and BiQuad filters that
 * the callback uses. One AR(1) noise state is shared by the pitch drift and the amplitude flutter.
 */
using UnityEngine;

// ============================================================================
// DynoSoundSynth.cs — a continuously-synthesised DYNO ROLLER sound (pitch-tracks
// drum RPM, fades with load).
//
// THE IDEA: drum RPM shaft speed + DynoSimulation.excitation load → the quiet roller-
// whine a real bench-dyno gives instead of an inaudible ~20 c/s hum.
//
// Signal chain: drive → blade whine → resonant body modes (two BiQuad bandpasses,
// parallel + wet/dry) → gear-train whine → bearing ring → windage → drum rumble →
// load drone → stator EM buzz → envelope → master volume → DC blocker → soft-knee
// saturator.
//
// Drift LFO         : ~0.5 c/s sinusoid plus AR(1) noise modulating carrier frequency
using System;

/// <summary>
/// RequireComponent makes Unity add an AudioSource if one is missing, so the GetComponent call in
/// Awake finds one.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class DynoSoundSynth : MonoBehaviour
{
    /// <summary>
    /// Colored AR(AR_RHO) sample: AR_SCALE = sqrt(1 - rho^2) cancels the 1/(1-rho^2)
    /// recursion gain, so the output keeps the variance of the white input.
    /// </summary>
    private float AR1Next()
    {
        // With AR_RHO at 0.3, each sample keeps 30% of the previous state. The state is advanced
        // twice per output frame, once for drift and once for flutter.
        _arState = AR_RHO * _arState + AR_SCALE * White();
        return _arState;
    }
    [Header("References")]
    public EngineController engine;
    [Header("Debug (read-only)")]
    public float dbgDrumRPM, dbgExcitation, dbgWhineHz, dbgEnvelope;

    AudioSource _src;
    int _sr, _channels;
    /// <summary>
    /// Created only when the source has no clip of its own.
    /// </summary>
    AudioClip _keepAlive;
    /// <summary>
    /// Targets written by Update. Drum RPM is floored at 0, and the other three are clamped to
    /// 0..1.
    /// </summary>
    float _drumRPM, _excitation, _brakeTorqueNorm, _powerNorm;
    /// <summary>
    /// Smoothed copies of the targets, advanced only inside the audio callback.
    /// </summary>
    float _sDrumRPM, _sExcit, _sBrake, _sPower;
    /// <summary>
    /// Oscillator phases are kept in cycles (0..1) and wrapped by subtracting 1.
    /// </summary>
    float _whinePhase, _whinePhase2, _gearPhase, _shaftPhase, _dronePhase, _emPhase, _rumblePhase;
    float _driftPhase, _driftState, _envelope;
    BiQuad _body1, _body2, _bearingBP, _windageLP, _rumbleLP;
    System.Random _rng;
    float _arState;                       // AR1Next state
    const float AR_RHO = 0.3f;
    /// <summary>
    /// For rho 0.3 this gives about 0.954.
    /// </summary>
    readonly float AR_SCALE = Mathf.Sqrt(1f - AR_RHO * AR_RHO);
    /// <summary>
    /// Previous input and output of the DC blocker. With R = 0.995 at 48 kHz, the corner sits near
    /// 0.005 × 48000 / 2π ≈ 38 Hz.
    /// </summary>
    float _dcX1, _dcY1;
    const float DC_R = 0.995f;
    /// <summary>
    /// Full-scale RPM for speedNorm. It starts at 8000 and is replaced by the dyno's maxRPM only
    /// when that value is above 100.
    /// </summary>
    float _maxRPMRef = 8000f;

    /// <summary>
    /// Uniform noise in -1..1 from the seeded generator.
    /// </summary>
    float White() => (float)_rng.NextDouble() * 2f - 1f;

    void Awake()
    {
        _src = GetComponent<AudioSource>();
        _src.playOnAwake = true;
        _src.loop = true;
        _src.spatialBlend = 0f;
        _sr = AudioSettings.outputSampleRate;
        // With no clip assigned, the source gets a silent looping stereo clip whose samples the
        // filter callback overwrites. Its length is max(sr/4, 12000) frames, so at 44.1 kHz 11025
        // is raised to 12000.
        if (_src.clip == null) { _channels = 2; int n = Mathf.Max(_sr / 4, 12000);
            _keepAlive = AudioClip.Create("DynoSynthV3", n, _channels, _sr, false);
            _keepAlive.SetData(new float[n * _channels], 0); _src.clip = _keepAlive; }
        else { _channels = Mathf.Max(1, _src.clip.channels); }
        // A fixed seed makes the noise sequence the same on every run.
        _rng = new System.Random(0xDEAD);
        // The filters are configured here so they exist before the first callback, which
        // reconfigures all of them except the rumble low-pass.
        _body1 = new BiQuad(); _body1.SetBandpass(bodyResonance1Hz, bodyResonanceQ, _sr);
        _body2 = new BiQuad(); _body2.SetBandpass(bodyResonance2Hz, bodyResonanceQ, _sr);
        _bearingBP = new BiQuad(); _bearingBP.SetBandpass(bearingRingFreq, 4f, _sr);
        _windageLP = new BiQuad(); _windageLP.SetLowpass(windageCutoff, 0.7f, _sr);
        _rumbleLP = new BiQuad(); _rumbleLP.SetLowpass(120f, 0.7f, _sr);
    }

    void OnEnable() { if (_src && !_src.isPlaying) _src.Play(); }
    void OnDisable() { if (_src) _src.Stop(); }

    void Update()
    {
        if (!engine) return;
        var drive = engine.drivetrain;
        if (drive == null || drive.dyno == null) return;
        var dyno = drive.dyno;
        _drumRPM = Mathf.Max(0f, dyno.dynoRPM);
        _excitation = Mathf.Clamp01(dyno.excitation);
        // The brake share is 0 whenever maxTorque_Nm ≤ 0, so there is no division by zero. For
        // example, 200 of 400 N·m gives 0.5.
        _brakeTorqueNorm = dyno.maxTorque_Nm > 0f ? Mathf.Clamp01(dyno.brakeTorque_Nm / dyno.maxTorque_Nm) : 0f;
        // Power is normalised against 150 kW, so 75 kW gives 0.5 and anything above 150 kW
        // saturates at 1.
        _powerNorm = Mathf.Clamp01(dyno.measuredPower_kW / 150f);
        if (dyno.maxRPM > 100f) _maxRPMRef = dyno.maxRPM;
        dbgDrumRPM = _drumRPM; dbgExcitation = _excitation; dbgEnvelope = _envelope;
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        if (data == null || data.Length == 0) return;
        // The callback's own channel count is used for frame stepping, whatever Awake assumed.
        if (channels != _channels) _channels = channels;   // REAL callback layout
        float targetDrumRPM = _drumRPM;
        // Once the drum has stopped and both the envelope and the smoothed RPM have decayed, the
        // whole buffer is zeroed and all per-sample work is skipped.
        if (targetDrumRPM < 0.5f && _envelope < 0.0008f && _sDrumRPM < 0.5f) { System.Array.Clear(data, 0, data.Length); return; }

        // This is a one-pole coefficient per sample. At 48 kHz with rpmSmoothTime 0.07,
        // 1/(48000×0.07) ≈ 2.98e-4, so RPM reaches about 63% of a step in 0.07 s.
        float kPitch = 1f - Mathf.Exp(-1f / (_sr * Mathf.Max(0.005f, rpmSmoothTime)));
        float kLoad = 1f - Mathf.Exp(-1f / (_sr * Mathf.Max(0.01f, loadSmoothTime)));
        // The gate compares the raw target RPM, not the smoothed one, so release starts as soon as
        // Update reports a stop.
        float gateTarget = targetDrumRPM > minActivationRPM ? 1f : 0f;
        float attackCoefficient = Mathf.Exp(-1f / (_sr * attackTime));
        float releaseCoefficient = Mathf.Exp(-1f / (_sr * releaseTime));

        // Reconfigured on every callback so inspector edits are heard. Only coefficients change;
        // filter state carries over.
        _body1.SetBandpass(bodyResonance1Hz, bodyResonanceQ, _sr);
        _body2.SetBandpass(bodyResonance2Hz, bodyResonanceQ, _sr);
        _bearingBP.SetBandpass(bearingRingFreq, 4f, _sr);
        _windageLP.SetLowpass(windageCutoff, 0.7f, _sr);

        // Ceiling for every oscillator and partial: 0.45 of the sample rate, e.g. 21600 Hz at 48
        // kHz.
        float halfSr = _sr * 0.45f;
        for (int i = 0; i < data.Length; i += channels)
        {
            // The smoothing runs once per frame, not once per channel sample.
            _sDrumRPM += (targetDrumRPM - _sDrumRPM) * kPitch;
            _sExcit += (_excitation - _sExcit) * kLoad;
            _sBrake += (_brakeTorqueNorm - _sBrake) * kLoad;
            _sPower += (_powerNorm - _sPower) * kLoad;
            // Attack is used while below the gate target and release while above, giving an
            // asymmetric one-pole fade toward 0 or 1.
            float envelopeCoeff = _envelope < gateTarget ? attackCoefficient : releaseCoefficient;
            _envelope = envelopeCoeff * _envelope + (1f - envelopeCoeff) * gateTarget;
            // A near-silent envelope zeroes the frame and skips it, so the phases and filters
            // pause until the envelope rises past 0.0004.
            if (_envelope < 0.0004f) { for (int j = 0; j < channels; j++) data[i + j] = 0f; continue; }

            float speedNorm = Mathf.Clamp01(_sDrumRPM / _maxRPMRef);
            float loadNorm = Mathf.Max(_sExcit, _sBrake);
            // For example, a load of 0.6 and a power of 0.4 give 0.42 + 0.2 = 0.62.
            float whineDrive = Mathf.Clamp01(loadNorm * 0.7f + _sPower * 0.5f);

            float drumHz = _sDrumRPM / 60f;
            // The shaft phase turns once per drum revolution and drives the bearing-ring
            // modulation.
            _shaftPhase += drumHz / _sr; if (_shaftPhase >= 1f) _shaftPhase -= 1f;
            _driftPhase += 0.5f / _sr; if (_driftPhase >= 1f) _driftPhase -= 1f;
            // A slow sine plus coloured noise is smoothed with a per-sample factor of 0.0008,
            // roughly a 26 ms lag at 48 kHz.
            _driftState += (Mathf.Sin(_driftPhase * Mathf.PI * 2f) + AR1Next() * 0.2f - _driftState) * 0.0008f;
            float driftFactor = 1f + _driftState * 0.004f;   // ±0.4% pitch wander

            float signalSample = 0f;

            // Roller whine
            float whineFreq = Mathf.Max(whineMinFreq, drumHz * whineVanes) * driftFactor;
            // For example, 1200 RPM is 20 Hz × 11 vanes = 220 Hz, while 300 RPM gives 55 Hz, which
            // the 90 Hz floor raises to 90.
            whineFreq = Mathf.Clamp(whineFreq, 20f, halfSr);
            dbgWhineHz = whineFreq;
            _whinePhase += whineFreq / _sr; if (_whinePhase >= 1f) _whinePhase -= 1f;
            // A second voice 0.6% sharp beats against the first, about 1.3 Hz at 220 Hz.
            _whinePhase2 += whineFreq * 1.006f / _sr; if (_whinePhase2 >= 1f) _whinePhase2 -= 1f;
            // Load brightens the tone: a rolloff of 0.62 at load 0.5 becomes 0.69. The result is
            // held between AR_RHO (0.3) and 0.92.
            float rolloff = Mathf.Clamp(whineRolloff + loadNorm * 0.14f, AR_RHO, 0.92f);
            float blade1 = 0f, blade2 = 0f, bladeNorm = 1f, harmAmp = 0f;
            // Each harmonic is weighted by the rolloff raised to h-1, and the loop stops before
            // any partial passes the 0.45·sr ceiling.
            for (int h = 1; h <= whineHarmonics; h++) { if (whineFreq * h > halfSr) break;
                blade1 += Mathf.Sin(_whinePhase * h % 1f * 6.2831855f) * bladeNorm;
                blade2 += Mathf.Sin(_whinePhase2 * h % 1f * 6.2831855f) * bladeNorm;
                harmAmp += bladeNorm; bladeNorm *= rolloff; }
            // Dividing by the sum of the weights keeps each voice's peak within ±1 however many
            // harmonics are summed.
            if (harmAmp > 0f) { blade1 /= harmAmp; blade2 /= harmAmp; }
            // The detuned voice is mixed at AR_RHO, i.e. 0.3, against 0.7 for the main voice.
            float whineMix = blade1 * 0.7f + blade2 * AR_RHO;
            // The whine is never fully silent while gated on: at zero speed and zero load the
            // level is 0.25 × 0.55 ≈ 0.14, and at full speed and load it is 1.
            float whineSigma = (0.25f + 0.75f * Mathf.Pow(speedNorm, 0.7f)) * (0.55f + 0.45f * loadNorm);
            float whineOut = whineMix * whineLevel * whineSigma;
            // The two bandpasses run in parallel on the same input, and bodyResonanceAmount
            // crossfades between the dry whine and their sum.
            float whineB = _body1.Process(whineOut) + _body2.Process(whineOut);
            signalSample += whineOut * (1f - bodyResonanceAmount) + whineB * bodyResonanceAmount;

            // Gear-mesh whine
            float gearHz = drumHz * gearMeshVanes * driftFactor;
            // The gear phase advances only inside this branch, so it holds still while the gear
            // tone is gated off.
            if (gearHz < halfSr && speedNorm > 0.02f)
            {
                _gearPhase += gearHz / _sr; if (_gearPhase >= 1f) _gearPhase -= 1f;
                float gear = Mathf.Sin(_gearPhase * Mathf.PI * 2f);
                // The second harmonic at 0.35 is added only while it also stays under the ceiling.
                if (gearHz * 2f < halfSr) gear += 0.35f * Mathf.Sin(_gearPhase * Mathf.PI * 4f);
                float gearSigma = Mathf.Pow(speedNorm, 0.9f) * (0.6f + 0.4f * loadNorm);
                signalSample += gear * gearWhineLevel * gearSigma;
            }

            // Bearing ring
            if (speedNorm > 0.02f)
            {
                float ring = _bearingBP.Process(White());
                // Band-passed noise swells by ±12% once per drum revolution, and its level grows
                // with the square of speed.
                ring *= 1f + 0.12f * Mathf.Sin(_shaftPhase * Mathf.PI * 2f);
                signalSample += ring * bearingRingLevel * (speedNorm * speedNorm);
            }

            // Windage hiss
            if (speedNorm > 0.03f)
            {
                float windageNoise = _windageLP.Process(White());
                // Windage rises with the square of speed and gains up to 30% more with whineDrive.
                float windageSigma = speedNorm * speedNorm * (0.7f + AR_RHO * whineDrive);
                signalSample += windageNoise * windageLevel * windageSigma;
            }

            // Rumble
            _rumblePhase += drumHz / _sr; if (_rumblePhase >= 1f) _rumblePhase -= 1f;
            // Rumble is the drum's rotation frequency plus its second harmonic, blended with noise
            // below 120 Hz. It has no speed gate, so only the envelope silences it.
            float rumble = Mathf.Sin(_rumblePhase * Mathf.PI * 2f) * 0.5f + Mathf.Sin(_rumblePhase * Mathf.PI * 4f) * AR_RHO;
            float rumbleNoise = _rumbleLP.Process(White());
            float rumbleSample = rumble * 0.6f + rumbleNoise * 0.4f;
            // The floor of AR_RHO × 0.6 = 0.18 keeps some rumble audible even at very low speed.
            float rumbleSigma = (AR_RHO + 0.7f * speedNorm) * (0.6f + 0.4f * whineDrive);
            signalSample += rumbleSample * rumbleLevel * rumbleSigma;

            // Load Drone
            if (_sExcit > 0.02f)
            {
                // The drone runs at a fixed frequency and is present only while the smoothed
                // excitation exceeds 0.02.
                _dronePhase += loadDroneFreq / _sr; if (_dronePhase >= 1f) _dronePhase -= 1f;
                float droneWave = Mathf.Sin(_dronePhase * Mathf.PI * 2f);
                // A full-wave rectified sine, shifted to -1..1, adds content at twice the drone
                // frequency.
                float droneSquare = Mathf.Abs(droneWave) * 2f - 1f;
                float droneTone = droneWave * 0.6f + droneSquare * 0.4f;
                signalSample += droneTone * loadDroneLevel * _sExcit * (0.4f + 0.6f * speedNorm);
                if (emBuzzLevel > 0f)
                {
                    float emFreq = whineFreq * 2f;
                    if (emFreq < halfSr)
                    {
                        _emPhase += emFreq / _sr; if (_emPhase >= 1f) _emPhase -= 1f;
                        // Driving the sine 1.8× into a ±1 clip flattens its tops. The buzz follows
                        // the whine at twice its pitch and, being nested in the drone branch,
                        // shares its excitation gate.
                        float emBuzz = Mathf.Clamp(Mathf.Sin(_emPhase * Mathf.PI * 2f) * 1.8f, -1f, 1f);
                        signalSample += emBuzz * emBuzzLevel * _sExcit * Mathf.Sqrt(speedNorm);
                    }
                }
            }

            // The AR(1) noise adds about ±1% amplitude flutter on top of the gate envelope.
            signalSample *= _envelope * (1f + AR1Next() * 0.01f);
            signalSample *= outputVolume;

            // DC blocker + Soft-knee saturator
            float blockedDC = signalSample - _dcX1 + DC_R * _dcY1;
            _dcX1 = signalSample; _dcY1 = blockedDC; signalSample = blockedDC;
            // Above ±0.9, the excess is squeezed into the last 0.1 of range: 1.0 becomes about 0.9
            // + 0.1·tanh(0.5) ≈ 0.946.
            if (signalSample > 0.9f) signalSample = 0.9f + 0.1f * Tanh((signalSample - 0.9f) * 5f);
            else if (signalSample < -0.9f) signalSample = -0.9f + 0.1f * Tanh((signalSample + 0.9f) * 5f);
            // The final hard clip bounds what the knee can return.
            if (signalSample > 1f) signalSample = 1f; else if (signalSample < -1f) signalSample = -1f;
            // Every channel of the frame receives the same mono value.
            for (int j = 0; j < channels; j++) data[i + j] = signalSample;
        }
    }

    /// <summary>
    /// A rational tanh approximation, clamped to ±1 beyond |x| &gt; 4.
    /// </summary>
    static float Tanh(float x) { if (x > 4f) return 1f; if (x < -4f) return -1f; float x2 = x * x; return x * (27f + x2) / (27f + 9f * x2); }

    // ---------------- BiQuad (bandpass / lowpass) ----------------
    class BiQuad
    {
        /// <summary>
        /// b and a are normalised coefficients, and z1 and z2 are the transposed direct form II
        /// delay states.
        /// </summary>
        float b0, b1, b2, a1, a2, z1, z2;
        /// <summary>
        /// Bandpass with unity gain at the centre. Frequency is held to 20 Hz..0.45·sr and Q to
        /// 0.1..20 before the coefficients are computed.
        /// </summary>
        public void SetBandpass(float freq, float q, int sr)
        {
            freq = Mathf.Clamp(freq, 20f, sr * 0.45f); q = Mathf.Clamp(q, 0.1f, 20f);
            float w0 = 2f * Mathf.PI * freq / sr, cw = Mathf.Cos(w0), alpha = Mathf.Sin(w0) / (2f * q), a0 = 1f + alpha;
            b0 = alpha / a0; b1 = 0f; b2 = -alpha / a0; a1 = -2f * cw / a0; a2 = (1f - alpha) / a0;
        }
        /// <summary>
        /// Second-order low-pass with the same clamping. With Q 0.7 it has no resonant peak.
        /// </summary>
        public void SetLowpass(float freq, float q, int sr)
        {
            freq = Mathf.Clamp(freq, 20f, sr * 0.45f); q = Mathf.Clamp(q, 0.1f, 20f);
            float w0 = 2f * Mathf.PI * freq / sr, cw = Mathf.Cos(w0), alpha = Mathf.Sin(w0) / (2f * q), a0 = 1f + alpha;
            b0 = (1f - cw) / 2f / a0; b1 = (1f - cw) / a0; b2 = b0; a1 = -2f * cw / a0; a2 = (1f - alpha) / a0;
        }
        /// <summary>
        /// The tiny offset keeps the recursion off exact zero while the input is silent. Clamping
        /// the states to ±8 stops a retune mid-stream from running away.
        /// </summary>
        public float Process(float input) { input += 1e-12f; float output = b0 * input + z1; z1 = b1 * input - a1 * output + z2; z2 = b2 * input - a2 * output;
            z1 = Mathf.Clamp(z1, -8f, 8f); z2 = Mathf.Clamp(z2, -8f, 8f); return output; }
    }

    /// <summary>
    /// All fields below are read live by the audio callback, so inspector changes apply within one
    /// buffer.
    /// </summary>
    [Header("== EDDY / ROLLER WHINE (core) ==")]
    [Tooltip("Whine fundamental = drumRPM/60 × this 'vane count'. Sets the pitch band.")]
    [Range(4f, 24f)] public float whineVanes = 11f;
    [Tooltip("Minimum whine fundamental (Hz) so it stays present at low drum speed")]
    [Range(40f, 300f)] public float whineMinFreq = 90f;
    [Tooltip("Number of aligned harmonics (more = richer/brighter compressor tone)")]
    [Range(2, 12)] public int whineHarmonics = 8;
    [Tooltip("Harmonic rolloff (lower = purer, higher = brighter/denser)")]
    [Range(0.3f, 0.85f)] public float whineRolloff = 0.62f;
    [Tooltip("Core whine level")] [Range(0f, 1f)] public float whineLevel = 0.5f;

    [Header("== GEAR-TRAIN WHINE (blower sheen) ==")]
    [Tooltip("Gear mesh tone = drumRPM/60 × this. Lands the 1–5 kHz metallic whine.")]
    [Range(10f, 60f)] public float gearMeshVanes = 34f;
    [Tooltip("Gear whine level")] [Range(0f, 1f)] public float gearWhineLevel = 0.22f;

    [Header("== ROLLER / DRUM BODY ==")]
    [Tooltip("First body resonance the whine sweeps through (Hz)")]
    [Range(400f, 2000f)] public float bodyResonance1Hz = 850f;
    [Tooltip("Second body resonance (Hz)")]
    [Range(800f, 4000f)] public float bodyResonance2Hz = 1900f;
    [Tooltip("Body resonance Q (sharpness)")] [Range(1f, 8f)] public float bodyResonanceQ = 3.5f;
    [Tooltip("How much body resonance colors the tone (0=dry, 1=strong)")]
    [Range(0f, 0.8f)] public float bodyResonanceAmount = 0.32f;
    [Tooltip("Tonal bearing ring level (metallic 500 Hz–2 kHz)")]
    [Range(0f, 1f)] public float bearingRingLevel = 0.28f;
    [Tooltip("Bearing ring center frequency (Hz)")]
    [Range(500f, 3000f)] public float bearingRingFreq = 1300f;

    [Header("== BEARING HISS / WINDAGE ==")]
    [Tooltip("Broadband fan/windage noise level")] [Range(0f, 1f)] public float windageLevel = 0.4f;
    [Tooltip("Windage noise low-pass cutoff (Hz)")]
    [Range(800f, 6000f)] public float windageCutoff = 2600f;

    [Header("== LOW RUMBLE ==")]
    [Tooltip("Felt body rumble underneath (drum shaft orders)")] [Range(0f, 1f)] public float rumbleLevel = 0.35f;

    [Header("== MAGNETIC LOAD (pull only) ==")]
    [Tooltip("Dense undertone added by eddy-brake magnetic loading")]
    [Range(0f, 1f)] public float loadDroneLevel = 0.32f;
    [Tooltip("Load drone base frequency (Hz)")]
    [Range(30f, 160f)] public float loadDroneFreq = 55f;
    [Tooltip("Stator electromagnetic buzz level")]
    [Range(0f, 0.5f)] public float emBuzzLevel = 0.14f;

    [Header("== DYNAMICS ==")]
    [Tooltip("Pitch responsiveness — small = tight tracking of RPM sweeps")]
    [Range(0.01f, 0.3f)] public float rpmSmoothTime = 0.07f;
    [Tooltip("How quickly load changes shape the sound")]
    [Range(0.02f, 0.6f)] public float loadSmoothTime = 0.2f;

    [Header("== MASTER ==")]
    [Range(0f, 2f)] public float outputVolume = 0.24f;
    [Tooltip("Fade-in when the drum starts turning (s)")]
    [Range(0.02f, 1f)] public float attackTime = 0.15f;
    [Tooltip("Fade-out when the drum stops (s)")]
    [Range(0.1f, 3f)] public float releaseTime = 1.6f;
    [Tooltip("Minimum drum RPM to produce sound")]
    [Range(1f, 50f)] public float minActivationRPM = 4f;
}
