using UnityEngine;
using System;

public partial class EngineSoundSynthV4 : MonoBehaviour
{
    private partial class Cylinder
    {
        /// <summary>
        /// Per-cylinder per-sample state pass.
        /// </summary>
        public float Process(
            float crankAngle,
            float lastCrankAngle,
            float degPerSample,           // crank-relative degrees this sample
            float load, float attack,
            float duration, float hardness, float loadSens, float rpm,
            CrankshaftSimulation crank,   // to deposit back-torque
            in PulseModelParams pm,       // pressure model params
            float[] parcelFuel, float[] parcelO2, float[] parcelFlame, // this exhaust's air-fuel parcels
            out bool justFired)
        {
            // Returns the smoothed pulse. justFired is set only when a charge starts an event,
            // never on a misfire.
            justFired = false;
            float basePulse = 0f;
            // One add or subtract is enough only while firingAngle lies in [0, 720) and
            // timingOffset stays within ±1.5°, as set after each firing.
            float effAngle = firingAngle + timingOffset;
            if (effAngle < 0f) effAngle += 720f;
            if (effAngle >= 720f) effAngle -= 720f;

            // Because of the !isBurning test, a crossing that arrives while this cylinder's
            // previous event is still running is dropped, not queued. At most one crossing is
            // counted per sample.
            if (DidCrossAngle(lastCrankAngle, crankAngle, effAngle) && !isBurning)
            {
                // Lope factor — grows as the engine sags below its target RPM.
                float rpmGap = Mathf.Clamp01((crank.GetTargetRpm() - crank.GetInstantRpm()) / 60f);
                // idleStr: how strongly idle behaviour modulates the power draw.
                float idleStr = pm.lopeDrive * Mathf.Clamp01(0.35f + 0.65f * rpmGap);
                // imbalanceSeed: fixed per-cylinder imbalance offset.
                // cycleVar: fresh per-firing jitter.
                // A strong lope draw occasionally also weakens this charge sharply.
                {
                    float cycleRnd = (float)audioRng.NextDouble() - 0.5f;
                    // Example: idleStr 0.5 takes 0.225 off the charge before any jitter. The rare
                    // weakening below multiplies by 0.25–0.60 and happens with probability
                    // idleStr·wanderMix/2.
                    float cand = 1f
                               + imbalanceSeed * pm.imbalance
                               + cycleRnd      * pm.cycleVar
                               - idleStr * idleStr * 0.9f;
                    if ((float)audioRng.NextDouble() < idleStr * pm.wanderMix * 0.5f)
                        cand *= 0.25f + (float)audioRng.NextDouble() * 0.35f;
                    // The 0.03 floor keeps a weakened charge from reaching zero torque; 1.4 caps a
                    // strong one.
                    powerFactor = Mathf.Clamp(cand, 0.03f, 1.4f);
                }

                // Intermittent misfire: the charge does not light — no
                // combustion, no torque. Only drawn while the engine is
                // actually burning fuel.

                // Afterfire: this charge leaves its fuel and oxygen in the pipe.
                // A misfire, an unfuelled event or a dump draw passes the whole
                // charge through unburnt; a lit charge leaves only its unburnt
                // remainder plus a late-burn flame.
                bool misfire = pm.fuelBurning && pm.misfireProb > 0f
                                && (float)audioRng.NextDouble() < pm.misfireProb;
                // The same bound guards parcelO2 and parcelFlame, so they must be at least as long
                // as parcelFuel. Draws from audioRng are taken conditionally through
                // short-circuits, so adding or reordering a draw shifts every later value.
                if (pm.afterfireCapable && parcelFuel != null && index < parcelFuel.Length)
                {
                    // The dump draw is taken only when the charge is neither a misfire nor
                    // unfuelled, because of the || short-circuit.
                    float cf, co2, cb;
                    // No mix / dead engine / misfire → just dumps its air.
                    if (misfire || !pm.fuelBurning || (float)audioRng.NextDouble() < pm.dumpProb)
                    {
                        // 0.232 is the oxygen mass fraction of air, so co2 is the charge's oxygen
                        // in mg.
                        cf = pm.chargeFuel_mg; co2 = pm.chargeAir_mg * 0.232f; cb = 0f;
                    }
                    else
                    {
                        cf  = pm.chargeFuel_mg * pm.litUnburntFrac * powerFactor;
                        co2 = pm.chargeAir_mg * 0.232f * pm.litO2Frac;
                        cb  = pm.lateBurn * powerFactor;
                    }
                    // Fuel and oxygen accumulate across firings until something else drains the
                    // parcels. Flame takes the maximum instead, so overlapping charges never stack
                    // flame above the strongest one.
                    parcelFuel[index]  += cf;
                    parcelO2[index]    += co2;
                    parcelFlame[index]  = Mathf.Max(parcelFlame[index], cb);
                }

                if (misfire)
                {
                    // A misfire still reports to the crank with zero torque and leaves justFired
                    // false.
                    crank.DepositFiring(0f);
                }
                else
                {
                    StartEvent(pm, attack, duration, hardness, loadSens);
                    justFired  = true;
                    // Unfuelled events report only a fraction of their torque.
                    crank.DepositFiring(powerFactor
                                        * (pm.fuelBurning ? 1f : 0.15f));
                }
                // New offset for this cylinder's next firing, uniform in ±1.5°.
                timingOffset = ((float)audioRng.NextDouble() - 0.5f) * 3f;
            }

            if (isBurning)
            {
                // evEventDeg is at least 42° (the 60° clamp times the 0.7 idle shortening, and
                // Mathf.Lerp clamps its t), so this never divides by zero. Example: 0.75° per
                // sample over a 240° event gives 320 samples.
                burnProgress += degPerSample / evEventDeg;
                if (burnProgress >= 1f)
                {
                    isBurning     = false;
                    // On the finishing sample basePulse stays 0, so the output falls away through
                    // the smoothing below.
                    burnProgress  = 1f;
                }
                else
                {
                    basePulse = GeneratePulse(burnProgress);
                }
            }

            // One-pole smoothing that takes 80% of the new value. After a burn ends the output
            // shrinks by 0.2 per sample, e.g. 1 → 0.2 → 0.04.
            lastPulse = lastPulse * 0.2f + basePulse * 0.8f;
            return lastPulse;
        }

        // ---- Event lifecycle ------------------------------------------------
        // These snapshot the per-event constants from PulseModelParams so
        // GeneratePulse only reads this cylinder's own state.

        private void StartEvent(in PulseModelParams pm, float attack, float duration,
                                float hardness, float loadSens)
        {
            isBurning    = true;
            burnProgress = 0f;
            evHardness   = hardness;

            // Cycle-to-cycle variation: tiny amplitude jitter. Keeps the
            // spectrum from being perfectly periodic without going full
            // noise. Magnitude is small so an idling V8 still sounds like
            // an idling V8 and not a fan.
            const float AMP_VAR = 0.08f;
            // ampVar lies in [0.96, 1.04).
            float ampVar       = 1f + ((float)audioRng.NextDouble() - 0.5f) * AMP_VAR;

            // Load scales the pulse amplitude through the loadSens exponent.
            // fuelBurning selects the combustion blowdown level; an unlit
            // charge uses the pumping level instead.
            float biasedBlowdown = (pm.fuelBurning ? pm.blowdownNorm : pm.pumpNorm)
                                 * ampVar;
            // The 1e-3 floor keeps Pow off a zero or negative base. A negative loadSens is treated
            // as 0, giving loadScale 1. Example: blowdown 0.5 with loadSens 2 gives 0.25.
            float loadScale      = Mathf.Pow(Mathf.Max(biasedBlowdown, 1e-3f),
                                             Mathf.Max(loadSens, 0f));
            evBlowAmp = loadScale * powerFactor;
            // Displacement push, softer for an unlit charge.
            evDispAmp = (pm.fuelBurning ? 0.35f : 0.18f)
                      * pm.dispPushNorm * powerFactor;
            burnAmplitude = evBlowAmp;

            // Event total in crank degrees, scaled by the duration parameter.
            evEventDeg  = Mathf.Clamp(pm.eventDeg * duration, 60f, 480f);
            evBlowFrac  = pm.blowFrac;

            // Rise time shortens with sharper choke and earlier-attack;
            // hardness shapes the attack shape but not rise time directly.
            evRiseFrac  = Mathf.Lerp(0.10f, 0.018f, pm.chokeFactor)
                        * (1f - attack * 0.5f);

            // Decay constant: 3 (open) rising with valve lift and choke.
            evDecayK = 3f + 3f * pm.liftFactor + 2f * pm.chokeFactor;

            // Idle sharpness: pull the decay constant up and shorten the whole
            // event so the exhaust note lands as a quick crackle rather than a
            // long warm burble.
            float idleSharp = pm.idleSharpness * pm.idleGate;
            evDecayK  += idleSharp * 4f;
            // This runs after the clamp, so a fully sharpened event can drop to 42°, and its decay
            // constant gains up to 4.
            evEventDeg *= Mathf.Lerp(1f, 0.7f, idleSharp);
        }

        /// <summary>
        /// Asymmetric envelope. Attack uses a power curve; release is
        /// exponential, with `hardness` blending the two shapes. Plus a
        /// displacement wave that fades in over the later part of the event.
        ///
        /// Pure function of per-event constants — never writes shared
        /// state.
        /// </summary>
        private float GeneratePulse(float progress)
        {
            // Main blowdown envelope -------------------------------------
            float blowdown;
            if (progress < evRiseFrac)
            {
                float u = progress / Mathf.Max(evRiseFrac, 1e-4f);
                // hardness=1 → linear, hardness=0 → quadratic
                blowdown = Mathf.Lerp(u, u * u, 1f - evHardness);
            }
            else
            {
                // decayT is measured against the blowdown span, not the whole event, so it passes
                // 1 after evBlowFrac and the exponential keeps falling. The 0.01 floor covers
                // evBlowFrac at or below evRiseFrac. Example: decayK 3 at decayT 1 gives about
                // 0.05.
                float decayT = (progress - evRiseFrac) / Mathf.Max(evBlowFrac - evRiseFrac, 0.01f);
                blowdown = Mathf.Exp(-evDecayK * decayT);
                // Extra spike for hard events. Hardness 1 adds 1.0 at the start of decay, falling
                // to about 0.018 at decayT 0.2, where it is cut off.
                if (evHardness > 0.5f && decayT < 0.2f)
                    blowdown += (evHardness - 0.5f) * 2f * Mathf.Exp(-20f * decayT);
            }

            // Displacement wave: zero until 70% of the blowdown fraction,
            // then a half-sine over the rest of the event.
            float dispWave = 0f;
            // Example: evBlowFrac 0.4 starts the wave at progress 0.28; it peaks at 0.64 and
            // returns to 0 at 1.
            float dispStart = evBlowFrac * 0.7f;
            if (progress > dispStart)
            {
                dispWave = Mathf.Sin((progress - dispStart)
                                     / Mathf.Max(1f - dispStart, 0.01f)
                                     * Mathf.PI);
            }

            return evBlowAmp * blowdown + evDispAmp * dispWave;
        }

        private bool DidCrossAngle(float from, float to, float target)
        {
            // Normalise all to [0, 720)
            while (from   < 0)   from   += 720;
            while (from   >= 720) from   -= 720;
            while (to     < 0)   to     += 720;
            while (to     >= 720) to    -= 720;
            while (target < 0)   target += 720;
            while (target >= 720) target -= 720;

            // When the angle wrapped past 720 during this sample (e.g. 719.5 → 0.3), the crossed
            // span is split into (from, 720) and [0, to]. The span is open at from and closed at
            // to, so a target exactly on to fires now and not again next sample; from == to never
            // fires.
            if (to < from)
                return (target > from) || (target <= to);
            return (target > from) && (target <= to);
        }
    }

    /// <summary>
    /// Builds the cylinders for one layout and sums their pulses into left and right bank outputs.
    /// </summary>
    private class CylinderBank
    {
        private Cylinder[] cylinders;
        private int cylinderCount;
        private float[] firingIntervals;
        private string firingPattern;

        public int RightBankCount { get; private set; }

        public CylinderBank(EngineConfiguration config, float[] customIntervals, int[] customBanks, float imbalance)
        {
            Build(config, customIntervals, customBanks, imbalance);
        }

        public void Process(float crankAngle, float lastAngle, float degPerSample,
                            float load, float attack, float duration, float hardness,
                            float loadSens, float rpm,
                            CrankshaftSimulation crank,
                            in PulseModelParams pm,
                            float[] perCylOut,
                            float[] parcelFuel, float[] parcelO2, float[] parcelFlame,
                            out float leftPulse, out float rightPulse,
                            out int lastFired)
        {
            leftPulse  = 0f;
            rightPulse = 0f;
            lastFired  = -1;
            int leftCount  = 0;
            int rightCount = 0;

            for (int i = 0; i < cylinderCount; i++)
            {
                float p = cylinders[i].Process(crankAngle, lastAngle, degPerSample,
                                               load, attack, duration, hardness,
                                               loadSens, rpm, crank, in pm,
                                               parcelFuel, parcelO2, parcelFlame,
                                               out bool fired);
                if (fired) lastFired = i;
                if (perCylOut != null && i < perCylOut.Length) perCylOut[i] = p;

                // Any bank value other than 0 counts as right here.
                if (cylinders[i].bankIndex == 0) { leftPulse  += p; leftCount++; }
                else                             { rightPulse += p; rightCount++; }
            }

            // Dividing by the square root treats the pulses as uncorrelated, so four cylinders on
            // a bank are scaled by 1/2.
            if (leftCount  > 0) leftPulse  /= Mathf.Sqrt(Mathf.Max(1, leftCount));
            if (rightCount > 0) rightPulse /= Mathf.Sqrt(Mathf.Max(1, rightCount));
        }

        public int Count => cylinderCount;
        public string GetPattern() => firingPattern;
        public float[] GetIntervals() => firingIntervals;

        public float[] GetFiringAngles()
        {
            // With no cylinders built, these getters return four-cylinder fallbacks rather than
            // null.
            if (cylinders == null) return new[] { 0f, 180f, 360f, 540f };
            var angles = new float[cylinderCount];
            for (int i = 0; i < cylinderCount; i++) angles[i] = cylinders[i].firingAngle;
            return angles;
        }

        /// <summary>
        /// Per-cylinder exhaust-bank assignment (0 = Left, 1 = Right).
        /// </summary>
        public int[] GetBanks()
        {
            if (cylinders == null) return new int[4];
            var banks = new int[cylinderCount];
            for (int i = 0; i < cylinderCount; i++) banks[i] = cylinders[i].bankIndex;
            return banks;
        }

        public bool IsUnevenFiring()
        {
            if (firingIntervals == null || firingIntervals.Length < 2) return false;
            float first = firingIntervals[0];
            foreach (float interval in firingIntervals)
            {
                // Uses a 1° tolerance: 315/405 is uneven, and four 180s are even.
                if (Mathf.Abs(interval - first) > 1f) return true;
            }
            return false;
        }

        private void Build(EngineConfiguration config, float[] customIntervals, int[] customBanks, float imbalance)
        {
            // A configuration with no case leaves cylinders null and cylinderCount 0, so Process
            // loops zero times and the getters use their fallbacks.
            switch (config)
            {
                case EngineConfiguration.Inline4_Standard:
                    // Angles are listed by cylinder index; sorted by angle this fires 1-3-4-2.
                    CreateCylinders(4, new[] { 0f, 540f, 180f, 360f }, new int[4], imbalance);
                    firingIntervals = new[] { 180f, 180f, 180f, 180f };
                    firingPattern = "I4: 180°-180°-180°-180° (even)";
                    break;
                case EngineConfiguration.Inline6_Standard:
                    // Sorted by angle this fires 1-5-3-6-2-4.
                    CreateCylinders(6, new[] { 0f, 480f, 240f, 600f, 120f, 360f },
                        new int[6], imbalance);
                    firingIntervals = new[] { 120f, 120f, 120f, 120f, 120f, 120f };
                    firingPattern = "I6: 120°-120°-120°-120°-120°-120° (perfect)";
                    break;
                case EngineConfiguration.V8_Crossplane:
                    // Uneven cross-plane intervals accumulated into firing
                    // angles, banks alternating. They total one 720° cycle.
                    float[] crossOffsets = { 72f, 120f, 24f, 144f, 72f, 120f, 24f, 144f };
                    int[] crossBanks = { 0, 1, 0, 1, 0, 1, 0, 1 };
                    float[] crossAngles = new float[8];
                    float cpos = 0f;
                    for (int k = 0; k < 8; k++)
                    {
                        // Each angle is the running sum of the offsets before it, wrapped into [0,
                        // 720).
                        crossAngles[k] = cpos % 720f;
                        cpos += crossOffsets[k];
                    }
                    CreateCylinders(8, crossAngles, crossBanks, imbalance);
                    // firingIntervals holds this same array instance, not a copy, and GetIntervals
                    // hands it out.
                    firingIntervals = crossOffsets;
                    firingPattern = "V8 Cross: 72°-120°-24°-144° (BURBLE)";
                    break;

                // ---- V8 FLATPLANE: classic V8, alternating banks at 90° ----
                case EngineConfiguration.V8_Flatplane:
                    CreateCylinders(8, new[] { 0f, 90f, 180f, 270f, 360f, 450f, 540f, 630f },
                        new[] { 0, 1, 0, 1, 0, 1, 0, 1 }, imbalance);
                    firingIntervals = new[] { 90f, 90f, 90f, 90f, 90f, 90f, 90f, 90f };
                    firingPattern = "V8 Flat: 90°-90°-90°-90° (even scream)";
                    break;

                case EngineConfiguration.V6_90:
                    CreateCylinders(6, new[] { 0f, 150f, 240f, 390f, 480f, 630f },
                        new[] { 0, 1, 0, 1, 0, 1 }, imbalance);
                    firingIntervals = new[] { 150f, 90f, 150f, 90f, 150f, 90f };
                    firingPattern = "V6 90°: 150°-90°-150°-90° (unique)";
                    break;

                // ---- FLAT4 / BOXER: Subaru EJ25, VW, Honda ----
                // 180° spacing with the banks alternating.
                case EngineConfiguration.Flat4_Boxer:
                    CreateCylinders(4, new[] { 0f, 180f, 360f, 540f },
                        new[] { 0, 1, 0, 1 }, imbalance);
                    firingIntervals = new[] { 180f, 180f, 180f, 180f };
                    firingPattern = "Flat4: 180° even but bank-split (rumble from headers)";
                    break;

                // ---- V-TWIN 90°: Ducati Panigale V2, Harley-style ----
                // 90°-V with 315° firing interval. Side A pulses 315°, side B pulses 405° (315 + 90).
                case EngineConfiguration.V2_90:
                    // Cylinder 0 fires again at 720°, which is 405° after cylinder 1 at 315°.
                    CreateCylinders(2, new[] { 0f, 315f }, new[] { 0, 1 }, imbalance);
                    firingIntervals = new[] { 315f, 405f };
                    firingPattern = "V-Twin: 315°-405° (potato-potato)";
                    break;

                case EngineConfiguration.Custom:
                    if (customIntervals != null && customIntervals.Length > 0)
                    {
                        int n = customIntervals.Length;
                        // Custom tables are still a crank schedule. Accumulate it
                        // into firing angles.
                        float[] angles = new float[n];
                        float pos = 0f;
                        for (int i = 0; i < n; i++) { angles[i] = pos % 720f; pos += customIntervals[i]; }
                        // A null customBanks puts every cylinder on the left bank. A non-null one
                        // must hold at least n entries, or CreateCylinders indexes past its end.
                        CreateCylinders(n, angles, customBanks ?? new int[n], imbalance);
                        // The caller's array is kept as is, not copied.
                        firingIntervals = customIntervals;
                        firingPattern = "Custom";
                    }
                    else
                    {
                        CreateCylinders(4, new[] { 0f, 180f, 360f, 540f }, new int[4], imbalance);
                        firingIntervals = new[] { 180f, 180f, 180f, 180f };
                        firingPattern = "Custom (fallback I4)";
                    }
                    break;
            }
        }

        private void CreateCylinders(int count, float[] angles, int[] banks, float imbalance)
        {
            cylinderCount = count;
            cylinders = new Cylinder[count];
            RightBankCount = 0;
            for (int i = 0; i < count; i++)
            {
                cylinders[i] = new Cylinder(i, banks[i], angles[i], imbalance);
                // Only entries equal to 1 are counted.
                if (banks[i] == 1) RightBankCount++;
            }
        }
    }

    /// <summary>
    /// One muffler chamber: a one-pole lowpass followed by a single delayed echo of its own
    /// filtered input.
    /// </summary>
    private class MufflerSection
    {
        private float[] _buf;
        private int _pos;
        private float _reflect;
        private float _lpState;   // 1st-order LP state (-6dB/oct)
        private float _lpAlpha;
        private float _baseLpAlpha;

        public MufflerSection(int delaySamples, float reflection, float lpAlpha)
        {
            // The read happens before the write at the same slot, so the echo is len samples old,
            // i.e. delaySamples + 1. At 48 kHz a 10 ms section has 481 slots.
            int len = Mathf.Max(delaySamples + 1, 2);
            _buf    = new float[len];
            _reflect = Mathf.Max(0f, reflection);
            _lpAlpha = lpAlpha;
            _baseLpAlpha = lpAlpha;
        }

        public float Process(float input)
        {
            // 1st-order LP (-6dB/oct) on the INPUT.
            _lpState += (input - _lpState) * _lpAlpha;

            float delayOut = _buf[_pos];
            _buf[_pos] = _lpState;
            _pos = (_pos + 1) % _buf.Length;

            // Short delay recirculation (comb) models weak chamber pressure buildup
            return _lpState + delayOut * _reflect * 0.05f;
        }

        public void SetReflection(float r)
        {
            _reflect = Mathf.Max(0f, r);
        }

        public void SetDamping(float damping)
        {
            // damping: 0 = loose/open muffler, 1 = maximum damping.
            _lpAlpha = _baseLpAlpha * Mathf.Lerp(1f, 0.15f, Mathf.Clamp01(damping));
        }
    }

    /// <summary>
    /// Two-way delay line between engine and tailpipe. The engine end reflects through an
    /// asymmetric saturator and the open end through an inverted lowpass. The outlet then runs
    /// through four mufflers, a turbo lowpass, output shaping and flow noise.
    /// </summary>
    private class WaveguideExhaustPipe
    {
        // Forward Delay Line: Engine Source -> Tailpipe End
        private float[] _fwdDelay;
        private int _fwdPos;

        // Backward Delay Line: Tailpipe End -> Engine Source
        private float[] _bwdDelay;
        private int _bwdPos;

        private int _maxDelaySamples;
        private float _openLpState;
        private float _srcLpState;

        // Slowly adaptive open-end filtering
        private float _openLpAlpha;
        private float _srcLpAlpha;

        // Source-end nonlinear reflection amplifier filter state
        private float _preNlLpState;
        private float _preNlLpAlpha;
        private float _freqSplitLpState;
        private float _envState;

        // Real-time smooth fractional delay tracking
        private float _currentDelay;
        private float _targetDelay;
        private bool _delayInitialized;
        private int _sr;
        private float _fwdAllpassState;
        private float _bwdAllpassState;

        // 4-Stage Muffler
        private MufflerSection[] _mufflers;

        private float _turboLpState;
        private float _turboLpAlpha;

        // Output conditioning state, per pipe.
        private float _prevOutlet;
        private float _outletEnv;

        // Nonlinear source reflection parameters
        public float posGain = 1.8f;
        public float negGain = 0.72f;
        public float srcReflectAmount = 0.5f;

        // Turbulence / Flow model render state (host-driven loop)
        private float _flowNorm;
        private float _turbGain;
        private float _hissGain;
        private float _damping;
        private readonly AR1NoiseSource _turbNoise;
        private readonly AR1NoiseSource _hissNoise;

        public WaveguideExhaustPipe(int sampleRate, float pipeLength_m, float egtC, int noiseSeed)
        {
            _sr = sampleRate;
            // Maximum one-way delay of ~9.06 ms, doubled for margin.
            _maxDelaySamples = (int)(0.009063444f * _sr * 2f) + 16;

            _fwdDelay = new float[_maxDelaySamples];
            _bwdDelay = new float[_maxDelaySamples];

            // Reflection filter frequency cutoffs (3dB corner frequency in Hz)
            float openFc = 3000f;       // Open end / lip reflection
            float srcFc = 10000f;       // Source reflection
            float preNlFc = 4000f;      // Pre-NL amp filter

            // One-pole coefficient for a corner fc: at 48 kHz, 3000 Hz gives about 0.325.
            _openLpAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * openFc / _sr);
            _srcLpAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * srcFc / _sr);
            _preNlLpAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * preNlFc / _sr);

            // An alpha of 1 passes the signal straight through.
            _turboLpAlpha = 1f; // Fully open by default
            _turbNoise = new AR1NoiseSource(noiseSeed, 0.8f);
            // Different seeds keep the two noise sources from producing the same sequence.
            _hissNoise = new AR1NoiseSource(noiseSeed * 7 + 31, 0.9f);

            // Initialize 4-stage muffler
            int[] mufDelays = new int[] {
                (int)(0.010f * sampleRate),
                (int)(0.015f * sampleRate),
                (int)(0.022f * sampleRate),
                (int)(0.031f * sampleRate)
            };
            float[] mufLpAlphas = new float[] {
                0.6f,
                0.7f,
                0.8f,
                0.9f
            };

            _mufflers = new MufflerSection[4];
            for (int i = 0; i < 4; i++)
            {
                // Reflections 0.9, 0.7, 0.5 and 0.3 must match baseReflects in SetMufflerDamping,
                // which rebuilds them from that table.
                _mufflers[i] = new MufflerSection(mufDelays[i], 0.9f - i * 0.2f, mufLpAlphas[i]);
            }

            SetPipeParams(pipeLength_m, egtC);
        }

        public void SetPipeParams(float pipeLength_m, float egtC)
        {
            // Example: 600 °C is 873 K, a speed of sound of about 592 m/s, so a 2 m pipe at 48 kHz
            // is about 162 samples.
            float tempK = Mathf.Clamp(egtC, -40f, 1100f) + 273f;
            float speedOfSound = 331f * Mathf.Sqrt(tempK / 273f);

            float delaySamples = (pipeLength_m / speedOfSound) * _sr;
            // Capping at half the buffer minus one keeps the integer read and its neighbour inside
            // the line.
            _targetDelay = Mathf.Clamp(delaySamples, 2f, _maxDelaySamples / 2f - 1f);

            if (!_delayInitialized)
            {
                _currentDelay = _targetDelay;
                _delayInitialized = true;
            }
            else
            {
                // Smoothly track temperature fluctuations
                _currentDelay = Mathf.Lerp(_currentDelay, _targetDelay, 0.08f);
            }

            // Tone adaptation: shorter pipe -> brighter open-end reflection
            float brightnessFc = Mathf.Lerp(6500f, 2600f, Mathf.Clamp01(pipeLength_m / 2.5f));
            // Hotter gas brightens the lip: 0 °C scales the corner by 0.85, 900 °C by 1.3. A pipe
            // of 2.5 m or longer starts from 2600 Hz.
            brightnessFc *= 0.85f + 0.0005f * Mathf.Clamp(egtC, 0f, 900f);
            _openLpAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * brightnessFc / _sr);
        }

        public void SetFlow(float flowNorm, float turbGain, float hissGain)
        {
            _flowNorm = Mathf.Clamp01(flowNorm);
            _turbGain = turbGain;
            _hissGain = hissGain;
        }

        public void SetMufflerDamping(float damping)
        {
            if (_mufflers == null) return;
            _damping = Mathf.Clamp01(damping);
            for (int i = 0; i < _mufflers.Length; i++)
            {
                _mufflers[i].SetDamping(damping);
            }
            float[] baseReflects = new float[] {
                0.9f,
                0.7f,
                0.5f,
                0.3f
            };
            for (int i = 0; i < _mufflers.Length; i++)
            {
                // Raw damping is used here. SetReflection floors the result at 0, so damping above
                // 1 removes the echoes.
                _mufflers[i].SetReflection(baseReflects[i] * (1f - damping));
            }
        }

        public void SetTurboBoost(float boostBar)
        {
            if (boostBar > 0.05f)
            {
                // Example: 1 bar or more gives a 2000 Hz corner. At or below 0.05 bar the filter
                // is bypassed.
                float turbFc = Mathf.Lerp(12000f, 2000f, Mathf.Clamp01(boostBar));
                _turboLpAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * turbFc / _sr);
            }
            else
            {
                _turboLpAlpha = 1f;
            }
        }

        // First-order allpass fractional delay read.
        private float ReadAllpass(float[] buf, int writePos, float delaySamples, int bufLen,
                                  ref float state)
        {
            int di = (int)delaySamples;
            float f = delaySamples - di;
            // f in [0, 1) gives c in (0, 1]; f 0.5 gives c = 1/3.
            float c = (1f - f) / (1f + f);
            // writePos is the next slot to be written, so this reads the sample written di steps
            // back.
            int posX = (writePos - di + bufLen) % bufLen;
            int posX1 = (posX - 1 + bufLen) % bufLen;
            float x = buf[posX];
            float x1 = buf[posX1];
            float y = c * x + x1 - c * state;
            state = y;
            return y;
        }

        public float Process(float input)
        {
            return Process(input, 0f);
        }

        // silencerIn: an extra signal added at the pipe outlet, ahead of the
        // mufflers; it never travels back to the source end.
        public float Process(float input, float silencerIn)
        {
            // engine end = source
            // 1. Read from the Backward Delay Line (coming from tailpipe end)
            //    through the fractional allpass read.
            float preNl = ReadAllpass(_bwdDelay, _bwdPos, _currentDelay, _maxDelaySamples,
                                  ref _bwdAllpassState);

            // 2. Pre-nonlinearity 1-pole LP Filter
            _preNlLpState += (preNl - _preNlLpState) * _preNlLpAlpha;
            float filteredPreNl = _preNlLpState;

            // 3. Adaptive Frequency Split Nonlinearity
            float absFil = Mathf.Abs(filteredPreNl);
            // A slow envelope moving 1% per sample, so the reflection gain follows level rather
            // than waveform.
            _envState += (absFil - _envState) * 0.01f; // Slowly updated envelope

            // Adaptive amplifier gain based on amplitude envelope
            float dynGain_pos = posGain * (1f + _envState * 0.5f);
            float dynGain_neg = negGain * (1f + _envState * 0.3f);

            // 1st-order crossover split
            _freqSplitLpState += (filteredPreNl - _freqSplitLpState) * 0.15f;
            float lowOsc = _freqSplitLpState;
            float highOsc = filteredPreNl - lowOsc;

            // Asymmetric normalized tanh reflection, high band at reduced gain.
            float rawReflect = (PolynomialTanh.NormAsymTanh(lowOsc,  dynGain_pos, dynGain_neg)
                              + PolynomialTanh.NormAsymTanh(highOsc, dynGain_pos * 0.3f, dynGain_neg * 0.3f))
                               * srcReflectAmount;

            // 4. Source Reflection LP filter
            _srcLpState += (rawReflect - _srcLpState) * _srcLpAlpha;
            float srcRef = _srcLpState;

            // Continuous feedback: new pipe signal is injected into the direct-reflected stream (waveguide summation)
            float fwdIn = input + srcRef;

            // Write forward member into Forward Delay Line
            _fwdDelay[_fwdPos] = fwdIn;
            _fwdPos = (_fwdPos + 1) % _maxDelaySamples;

            // 5. Read from Forward Delay Line (arriving at outlet = Tailpipe end)
            float outletIncident = ReadAllpass(_fwdDelay, _fwdPos, _currentDelay, _maxDelaySamples,
                                   ref _fwdAllpassState);

            // =================================================
            // Tailpipe end (outlet)
            // =================================================

            // 6. Tailpipe end outer-lip reflection inverted sign (-0.95)
            float outletRef = -outletIncident * 0.95f;
            _openLpState += (outletRef - _openLpState) * _openLpAlpha;
            float filteredOutletRef = _openLpState;

            // Write outlet reflection into Backward Delay Line (traveling back towards engine)
            _bwdDelay[_bwdPos] = filteredOutletRef;
            // This write follows the source-end read, so a wave needs the full round trip of two
            // delays to come back to the engine end.
            _bwdPos = (_bwdPos + 1) % _maxDelaySamples;

            // Radiated pressure continues past the outlet into the mufflers.
            float outSound = outletIncident + silencerIn;

            // Muffler chain applied sequentially to radiated pressure:
            // Muffler1 -> Muffler2 -> Muffler3 -> Muffler4 (Absorption Sound Out)
            for (int i = 0; i < 4; i++)
            {
                outSound = _mufflers[i].Process(outSound);
            }

            // Turbo lowpass filter
            _turboLpState += (outSound - _turboLpState) * _turboLpAlpha;
            outSound = _turboLpState;

            // Output conditioning: blend the level with its first difference
            // and track the rectified envelope.
            float dOut = outSound - _prevOutlet;
            _prevOutlet = outSound;
            const float outletRectify = 2.5f;
            // Output = 0.8·level + 2.5·first difference, which lifts high frequencies. A unit step
            // gives 3.3 on its first sample and 0.8 after.
            float nOut = outSound * 0.8f + dOut * outletRectify;
            float aOut = nOut >= 0f ? nOut : -nOut;
            _outletEnv += (aOut - _outletEnv) * 0.01f;

            // Post-muffler turbulence: broadband noise scaled by the outlet
            // envelope plus the mean flow, and an airy hiss scaled by flow
            // and muffler damping.
            float stirred = _turbNoise.Next() * (_outletEnv * 1.6f + _flowNorm * _flowNorm * 0.25f)
                            * _turbGain;
            // Hiss is present only while flow and damping are both nonzero, and it scales with
            // flow squared.
            float blown = _hissNoise.Next() * _flowNorm * _flowNorm * _damping * _hissGain * 0.3f;
            float outSoundWithFlow = nOut + stirred + blown;

            return outSoundWithFlow * 0.5f; // Limit amplitude
        }
    }

    private partial class ExhaustNetwork
    {
        private readonly int _sr;

        public readonly WaveguideExhaustPipe pipe;

        // Afterfire reactor fed by the cylinders' leftover fuel and oxygen.
        private readonly AfterfireReactor _afterfire;

        public AfterfireReactor Afterfire => _afterfire;

        // Runner/collector state; volatile so a Configure publish is visible
        // to the audio thread.
        private volatile RunnerSet _rs;

        // Afterfire zones for the current header.
        private volatile ZoneSet _zs;

        // Track whether we have cached the delay for the current temperature/distance
        private bool _tempInitialized;

        private float _runnerDelay = 24f;
        private float _secDelay = 20f;

        private float _runnerMeters = 0.7f;
        private float _secMeters = 0.4f;

        // Reflection at the valve end of each runner; set by SetResonance.
        private float _rValve = 0.65f;

        public ExhaustNetwork(int sr, float pipeLen, float egtC, int noiseSeed)
        {
            _sr = sr;
            pipe = new WaveguideExhaustPipe(sr, pipeLen, egtC, noiseSeed);
            _afterfire = new AfterfireReactor(sr, noiseSeed * 3 + 17);
        }

        public void SetResonance(float resonance)
        {
            _rValve = 0.45f + 0.3f * Mathf.Clamp01(resonance);
        }

        public void SetTemperature(float egtC)
        {
            float speedOfSound = 331f * Mathf.Sqrt((Mathf.Clamp(egtC, -40f, 1100f) + 273f) / 273f);
            // At 48 kHz the delay is capped at 360 samples, inside the 512-slot runner buffer from
            // Configure.
            float maxDelay = 0.0075f * _sr;
            float runnerTarget = Mathf.Clamp(_runnerMeters / speedOfSound * _sr, 2f, maxDelay);
            float secTarget = Mathf.Clamp(_secMeters / speedOfSound * _sr, 2f, maxDelay);

            if (!_tempInitialized)
            {
                _runnerDelay = runnerTarget;
                _secDelay = secTarget;
                _tempInitialized = true;
                return;
            }

            // Smoothly track temperature fluctuations
            _runnerDelay += (runnerTarget - _runnerDelay) * 0.08f;
            _secDelay += (secTarget - _secDelay) * 0.08f;
        }

        public void Configure(int[] cylIndices, float[] firingAngles, ExhaustHeader header)
        {
            _afterfire.Reset();
            if (cylIndices == null || cylIndices.Length == 0)
            {
                _rs = null;
                _zs = null;
                return;
            }

            _zs = new ZoneSet(header, cylIndices.Length);

            // Header geometry, with defaults when no header is assigned.
            float primaryLen_m    = 0.7f;
            float primaryDia_mm   = 38f;
            float collectorDia_mm = 63f;
            int perCollector      = 2;
            ExhaustHeader.CollectorType collector = ExhaustHeader.CollectorType.SteppedMerge;
            if (header != null)
            {
                primaryLen_m    = header.primaryLength_mm / 1000f;
                primaryDia_mm   = header.primaryDiameter_mm;
                collectorDia_mm = header.collectorDiameter_mm;
                perCollector    = Mathf.Max(1, header.primariesPerCollector);
                collector       = header.collectorType;
            }

            int count = cylIndices.Length;
            var rs = new RunnerSet();
            rs.cylSlot = (int[])cylIndices.Clone();

            // Runner and secondary lengths as fractions of the primary length.
            float runnerScale = 1f;
            float secScale = 0f;
            bool twoStage = false;
            switch (collector)
            {
                case ExhaustHeader.CollectorType.MergedCollector:
                    runnerScale = 1f;
                    break;
                case ExhaustHeader.CollectorType.SteppedMerge:
                    runnerScale = 0.62f;
                    secScale = 0.55f;
                    twoStage = true;
                    break;
                case ExhaustHeader.CollectorType.TriY:
                    runnerScale = 0.62f;
                    secScale = 0.4f;
                    twoStage = true;
                    break;
                case ExhaustHeader.CollectorType.LogStyle:
                    runnerScale = 0.18f;
                    break;
            }

            // A two-stage merge needs several equal groups; otherwise fall
            // back to a single junction.
            int groupSize = twoStage ? Mathf.Clamp(perCollector, 2, count) : count;
            // Example: 8 runners with 4 per collector give two groups of 4. 6 runners with 4 per
            // collector fall back to one junction, as does any perCollector at or above count.
            if (twoStage && (count <= groupSize || count % groupSize != 0))
            {
                twoStage = false;
                groupSize = count;
            }
            int groupCount = Mathf.Max(1, count / groupSize);

            _runnerMeters = Mathf.Clamp(primaryLen_m * runnerScale, 0.05f, 1.5f);
            _secMeters = Mathf.Clamp(primaryLen_m * Mathf.Max(secScale, 0.1f), 0.05f, 1.5f);
            // Clearing the flag makes the next SetTemperature snap to the new lengths instead of
            // gliding.
            _tempInitialized = false;
            rs.twoStage = twoStage;

            // Runner wall loss: longer runners and log manifolds are duller.
            float lossFc = Mathf.Lerp(9000f, 4000f, Mathf.Clamp01(_runnerMeters / 1.2f));
            if (collector == ExhaustHeader.CollectorType.LogStyle)
                lossFc *= 0.45f;
            rs.lossAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * lossFc / _sr);
            rs.secLossAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * lossFc * 0.85f / _sr);
            rs.bufLen = Mathf.NextPowerOfTwo((int)(0.008f * _sr) + 16);

            rs.down = new float[count][];
            rs.up = new float[count][];
            rs.pos = new int[count];
            rs.lossLp = new float[count];
            for (int r = 0; r < count; r++)
            {
                rs.down[r] = new float[rs.bufLen];
                rs.up[r] = new float[rs.bufLen];
            }
            rs.aArr = new float[count];
            rs.pJArr = new float[groupCount];
            rs.a2Arr = new float[groupCount];

            // Sort runners by firing angle, then deal them round-robin into
            // the groups so consecutive firings land in different groups.
            int[] order = new int[count];
            float[] sortAngles = new float[count];
            for (int r = 0; r < count; r++)
            {
                order[r] = r;
                float angle = (firingAngles != null && cylIndices[r] < firingAngles.Length)
                    ? firingAngles[cylIndices[r]]
                    : r * (720f / count);
                sortAngles[r] = Mathf.Repeat(angle, 720f);
            }
            Array.Sort(sortAngles, order);

            rs.groups = new int[groupCount][];
            for (int gi = 0; gi < groupCount; gi++)
            {
                rs.groups[gi] = new int[groupSize];
                for (int j = 0; j < groupSize; j++)
                    rs.groups[gi][j] = order[gi + j * groupCount];
            }

            if (twoStage)
            {
                rs.secDown = new float[groupCount][];
                rs.secUp = new float[groupCount][];
                rs.secPos = new int[groupCount];
                rs.secLossLp = new float[groupCount];
                for (int gi = 0; gi < groupCount; gi++)
                {
                    rs.secDown[gi] = new float[rs.bufLen];
                    rs.secUp[gi] = new float[rs.bufLen];
                }
            }

            // Junction transmission from the pipe cross-section ratios.
            float primaryArea = primaryDia_mm * primaryDia_mm;
            float collectorArea = collectorDia_mm * collectorDia_mm;
            if (collector == ExhaustHeader.CollectorType.LogStyle)
                collectorArea *= 0.6f;

            float totalGain;
            if (!twoStage)
            {
                // Example: four 38 mm primaries into a 63 mm collector give 2·1444/(4·1444+3969) ≈
                // 0.30, and a makeup of about 1.52.
                rs.kJ1 = 2f * primaryArea / (count * primaryArea + collectorArea);
                rs.kJ2 = 0f;
                totalGain = rs.kJ1;
            }
            else
            {
                // Secondary pipes are taken as 1.8 times the primary area.
                float secArea = primaryArea * 1.8f;
                rs.kJ1 = 2f * primaryArea / (groupSize * primaryArea + secArea);
                rs.kJ2 = 2f * secArea / (groupCount * secArea + collectorArea);
                totalGain = rs.kJ1 * rs.kJ2;
            }

            // Make-up gain so the collector output level stays comparable
            // across layouts.
            rs.makeup = Mathf.Clamp(0.9f / (Mathf.Max(totalGain, 0.01f) * Mathf.Sqrt(count)), 0.3f, 8f);
            // Published last, after every array is built, so the audio thread never sees a
            // half-filled set.
            _rs = rs;
        }

        public float Process(float[] perCyl, float extraIn, in AfterfireParams ap,
                             float[] parcelFuel, float[] parcelO2, float[] parcelFlame)
        {
            // Read once into a local so one sample always uses a single RunnerSet, even when
            // Configure publishes a new one mid-call.
            RunnerSet rs = _rs;
            float pipeIn = extraIn;
            float silencer = 0f;

            if (ap.enabled && ap.capable)
            {
                ZoneSet zs = _zs;
                // Tick runs only on samples where AdvanceTick returns true; Render runs every
                // sample.
                if (_afterfire.AdvanceTick())
                    _afterfire.Tick(zs, in ap, rs != null ? rs.cylSlot : null,
                                    parcelFuel, parcelO2, parcelFlame);
                pipeIn += _afterfire.Render(out silencer);
            }

            if (rs != null && perCyl != null)
            {
                int count = rs.cylSlot.Length;
                int mask = rs.bufLen - 1;
                int runnerDelay = (int)_runnerDelay;
                if (runnerDelay < 2) runnerDelay = 2;
                else if (runnerDelay > mask - 1) runnerDelay = mask - 1;

                // Waves arriving at the collector end of each runner, through
                // the runner loss filter.
                for (int r = 0; r < count; r++)
                {
                    // The & mask wraps negative indices because bufLen is a power of two. All
                    // reads come before this sample's writes, so every junction works on waves
                    // from runnerDelay samples ago.
                    float arriving = rs.down[r][(rs.pos[r] - runnerDelay) & mask];
                    rs.lossLp[r] += (arriving - rs.lossLp[r]) * rs.lossAlpha;
                    rs.aArr[r] = rs.lossLp[r];
                }

                // First junction: each group sums its incident waves; every
                // member gets the junction pressure minus its own wave back.
                int groupCount = rs.groups.Length;
                for (int gi = 0; gi < groupCount; gi++)
                {
                    int[] members = rs.groups[gi];
                    float sum = 0f;
                    for (int j = 0; j < members.Length; j++)
                        sum += rs.aArr[members[j]];
                    float pJ = rs.kJ1 * sum;
                    rs.pJArr[gi] = pJ;
                    for (int j = 0; j < members.Length; j++)
                    {
                        int r = members[j];
                        // Each runner gets the junction pressure minus its own incident wave, so
                        // it hears the other members of its group.
                        rs.up[r][rs.pos[r]] = pJ - rs.aArr[r];
                    }
                }

                float collectorOut;
                if (!rs.twoStage)
                {
                    collectorOut = rs.pJArr[0];
                }
                else
                {
                    int secDelay = (int)_secDelay;
                    if (secDelay < 2) secDelay = 2;
                    else if (secDelay > mask - 1) secDelay = mask - 1;

                    // Second junction over the secondary pipes.
                    float sum2 = 0f;
                    for (int gi = 0; gi < groupCount; gi++)
                    {
                        float arriving = rs.secDown[gi][(rs.secPos[gi] - secDelay) & mask];
                        rs.secLossLp[gi] += (arriving - rs.secLossLp[gi]) * rs.secLossAlpha;
                        rs.a2Arr[gi] = rs.secLossLp[gi];
                        sum2 += rs.a2Arr[gi];
                    }
                    float pJ2 = rs.kJ2 * sum2;
                    for (int gi = 0; gi < groupCount; gi++)
                    {
                        rs.secUp[gi][rs.secPos[gi]] = pJ2 - rs.a2Arr[gi];
                        float returning = rs.secUp[gi][(rs.secPos[gi] - secDelay) & mask];
                        // The group's first-junction pressure enters its secondary pipe, plus a
                        // quarter of the wave returning from the second junction.
                        rs.secDown[gi][rs.secPos[gi]] = rs.pJArr[gi] + returning * 0.25f;
                        rs.secPos[gi] = (rs.secPos[gi] + 1) & mask;
                    }
                    collectorOut = pJ2;
                }

                // Inject each cylinder's pulse plus the valve-end reflection.
                for (int r = 0; r < count; r++)
                {
                    float reflected = rs.up[r][(rs.pos[r] - runnerDelay) & mask];
                    int slot = rs.cylSlot[r];
                    // A slot past the end of perCyl injects silence.
                    float source = slot < perCyl.Length ? perCyl[slot] : 0f;
                    // _rValve runs from 0.45 to 0.75 with resonance.
                    rs.down[r][rs.pos[r]] = source + reflected * _rValve;
                    rs.pos[r] = (rs.pos[r] + 1) & mask;
                }

                pipeIn += collectorOut * rs.makeup;
            }

            return pipe.Process(pipeIn, silencer);
        }
    }
}
