/*
 * Renders the engine sound in Unity's audio callback, one sample frame at a time, and draws a
 * debug overlay. Each block first reads the acoustic state once and builds parameter structs for
 * the cylinder, afterfire, mechanical and intake models. It then steps the crank per frame and
 * feeds each angle and rpm to the sources. The sources are exhaust, motoring, harmonics,
 * mechanical, knock, intake and turbo; they are mixed, filtered, reverberated, levelled and
 * clipped. The callback writes per-module RMS sums and the debug fields, and OnGUI reads them back
 * to display.
 */
using UnityEngine;

public partial class EngineSoundSynthV4 : MonoBehaviour
{
    void OnAudioFilterRead(float[] data, int channels)
    {
        // Without the crank or the cylinder set nothing can be rendered, so the callback returns
        // without writing the buffer or updating meterRMS.
        if (data == null || _crank == null || _cylinders == null)
        {
            return;
        }

        // The state is read into a local once, so every per-block value below comes from this
        // single read.
        EngineAcousticState state = _acousticState;
        // MAP over barometric pressure, with 101.3 kPa used when baro is not positive; MAP 40 over
        // baro 100 gives 0.4, and boost above baro clamps to 1.
        float pressureNorm = Mathf.Clamp01(state.mapKPa / (state.baroKPa > 0f ? state.baroKPa : 101.3f));
        float throttle = state.throttle;

        if (!state.engineSpinning)
        {
            // Engine off: reset afterfire and blip state
            _exhaust?.ResetAfterfire();
            // Zeroing the blip envelope here means a restart does not begin with a leftover intake
            // blip.
            _blipEnv = 0f;

            // Off-engine turbo acoustics: while the shaft still spins, keep rendering the
            // turbo layer so its tail decays instead of cutting off with the ignition.
            if (enableTurboAcoustics && _turboLayer != null && state.turboShaftNorm > 0.02f)
            {
                // Only the turbo layer is rendered while the engine is stopped; the gate of 0.02
                // on shaft speed lets the tail run until the shaft has nearly stopped.
                _turboLayer.PrepareBlock(state, bovLevel, turboWhooshLevel, surgeFlutterLevel,
                    wastegateLevel, turboWhineHarmonics);
                // The off-engine path uses half the master volume and skips the rpm scaling,
                // leveler and soft clip of the running path.
                float outGain = masterVolume * 0.5f;
                float rmsSumOff = 0f;
                for (int i = 0; i < data.Length; i += channels)
                {
                    // The air-noise output is added unscaled; only the whine is multiplied by
                    // turboWhineLevel, as in the running mix.
                    float turbo = _turboLayer.Process(out float turboOffAirNoise) * turboWhineLevel + turboOffAirNoise;
                    float outL = Mathf.Clamp(_outputL.Process(turbo, listenerDistance, cabinMix) * outGain, -1f, 1f);
                    float outR = Mathf.Clamp(_outputR.Process(turbo, listenerDistance, cabinMix) * outGain, -1f, 1f);
                    // With more than two channels only the first two of each frame are written;
                    // mono output gets the average of left and right.
                    if (channels >= 2)
                    {
                        data[i] = outL;
                        data[i + 1] = outR;
                    }
                    else
                    {
                        data[i] = (outL + outR) * 0.5f;
                    }
                    float outMono = (outL + outR) * 0.5f;
                    rmsSumOff += outMono * outMono;
                }
                // The meter divides by frames, not samples, so a stereo buffer of 1024 floats
                // averages over 512 frames.
                meterRMS = Mathf.Sqrt(rmsSumOff / (data.Length / channels));
                return;
            }

            // With no turbo tail the block is silenced and the meter reads zero.
            System.Array.Clear(data, 0, data.Length);
            meterRMS = 0f;
            return;
        }

        bool combustionActive = state.combustionActive;

        // Motoring: while the engine spins without combustion and is not cranking, the
        // motoring layer is crossfaded in through _motorGain instead of a hard switch.
        float motorTarget = (enableMotoring && !combustionActive && !state.cranking) ? 1f : 0f;
        // One-pole smoothing coefficient with time constant motoringCrossfadeSec: 0.1 s at 48 kHz
        // gives about 1/4800 per sample, reaching about 63% of a step in 0.1 s. The same
        // coefficient also drives _burnGain below.
        float motoringCoef = 1f - Mathf.Exp(-1f / (Mathf.Max(0.001f, motoringCrossfadeSec) * _sr));
        float compression = state.motoringCompression;

        // Cylinder parameters
        PulseModelParams pulse;
        // These fields are filled per block from the snapshot and the inspector settings, and the
        // struct is handed to every per-sample cylinder call.
        pulse.fuelBurning = state.fuelBurning;
        pulse.blowdownNorm = state.blowdownNorm;
        pulse.chokeFactor = state.chokeFactor;
        pulse.dispPushNorm = state.dispPushNorm;
        pulse.pumpNorm = state.pumpNorm;
        pulse.misfireProb = state.misfireProb;
        pulse.eventDeg = state.pulseEventDeg;
        pulse.blowFrac = state.blowFrac;
        pulse.liftFactor = state.liftFactor;
        pulse.imbalance = state.effImbalance;
        pulse.cycleVar = state.effCycleVar;
        pulse.wanderMix = lopeWander;
        pulse.lopeDrive = state.lopeDrive;
        pulse.idleGate = state.idleGate;
        pulse.idleSharpness = idlePulseSharpness;
        // Afterfire pulses need both the state's capability and the inspector switch.
        pulse.afterfireCapable = state.afterfireCapable && enableAfterfire;
        pulse.chargeFuel_mg = state.chargeFuel_mg;
        pulse.chargeAir_mg = state.chargeAir_mg;
        pulse.dumpProb = state.dumpProb;
        pulse.litUnburntFrac = state.litUnburntFrac;
        pulse.litO2Frac = state.litO2Frac;
        pulse.lateBurn = state.lateBurn;

        // Afterfire parameters
        AfterfireParams afterfireParams;
        afterfireParams.enabled = enableAfterfire;
        // Here capability and the enable switch stay separate fields, unlike
        // pulse.afterfireCapable above.
        afterfireParams.capable = state.afterfireCapable;
        afterfireParams.audibility = afterfireAudibility;
        afterfireParams.ignitionGain = afterfireIgnition;
        // boomScale spans 0.5 to 1.5 while crackScale spans 0 to 1.
        afterfireParams.boomScale = 0.5f + Mathf.Clamp01(afterfireBoom);
        afterfireParams.crackScale = Mathf.Clamp01(afterfireCrack);
        afterfireParams.gasTemp_C = state.exhGasTemp_C;
        afterfireParams.wallTemp_C = state.exhWallTemp_C;
        afterfireParams.volFlow_Lps = state.exhVolFlow_Lps;

        // Mechanical noise parameters
        MechModelParams mech;
        mech.events = state.mechEvents;
        mech.mechBase = mechanicalNoise;
        mech.valveLevel = valvetrainNoise;
        mech.slapLevel = pistonSlapLevel;
        mech.frictionLevel = frictionBedLevel;
        mech.timingLevel = timingDriveLevel;
        mech.accessoryLevel = accessoryLevel;
        mech.injectorLevel = injectionTickLevel;
        mech.slapNorm = state.pistonSlapNorm;
        mech.frictionNorm = state.frictionBedNorm;
        mech.frictionCenterHz = state.frictionCenterHz;
        mech.injNorm = state.injectorTickNorm;
        mech.valveLash = state.valveLash;
        mech.wear = state.mechWear;
        mech.dieselCharacter = dieselCharacter;
        // The mechanical model gets the same clamped MAP ratio that drives the cylinder pulses.
        mech.load = pressureNorm;
        mech.rodKnock = state.rodKnock;

        // One shared buffer: the cylinder model fills it each frame, or it is zeroed without
        // combustion, and the exhaust reads it in the same frame.
        float[] cylinderPulses = _cylPulseBuf;

        // Intake parameters
        IntakeModelParams intake = default;
        intake.noise = intakeNoise;
        intake.pulseAmount = intakePulseAmount;
        intake.helmholtzAmount = intakeHelmholtz;
        intake.resonanceHz = intakeResonanceHz;
        intake.shearAmount = throttleShearAmount;
        intake.rushAmount = intakeRushAmount;
        intake.voiceAmount = intakeVoiceAmount;
        intake.reversionAmount = intakeReversionAmount;
        intake.openness = intakeOpenness;
        intake.runnerAmount = intakeRunnerAmount;
        intake.runnerHz = intakeRunnerHz;
        intake.airboxAmount = intakeAirboxAmount;
        intake.airboxHz = intakeAirboxHz;
        intake.mapTracking = intakeMapTracking;
        intake.blipAmount = blipAmount;
        intake.cylinders = _cylinders.Count;
        // Unlike pressureNorm, mapRatio is left unclamped and guards the divisor with Max(1,
        // baro). MAP 30 and baro 100 give a ratio of 0.3 and vacuumNorm of 0.7; under boost,
        // vacuumNorm clamps to 0.
        intake.mapRatio = state.mapKPa / Mathf.Max(1f, state.baroKPa);
        intake.vacuumNorm = 1f - Mathf.Clamp01(intake.mapRatio);
        intake.flowNorm = state.flowNorm;
        intake.tipIn = state.throttleROC;
        intake.overlapNorm = state.camOverlapNorm;
        intake.throttle = throttle;

        if (enableIntake && _intake != null)
        {
            // The same intake struct is passed by `in` here and to every Generate call in the
            // loop, so the per-block preparation and the per-sample work see identical values.
            _intake.PrepareBlock(in intake);
        }

        // Reverb parameters
        ConvolutionReverb reverb = _reverb;
        float reverbWet = Mathf.Clamp01(reverbAmount);
        // Below a wet level of 0.001 the reverb is neither fed nor mixed, so its internal state
        // does not advance during those blocks.
        bool reverbActive = reverb != null && reverbWet > 0.001f;

        // Turbo acoustics: prepared once per block, processed per sample below
        bool turboActive = enableTurboAcoustics && _turboLayer != null;
        if (turboActive)
        {
            _turboLayer.PrepareBlock(state, bovLevel, turboWhooshLevel, surgeFlutterLevel,
                wastegateLevel, turboWhineHarmonics);
        }

        // Knock is suppressed for diesel character; values are constant for the block
        float knockIndexBlk = (dieselCharacter < 0.5f) ? state.knockIndex : 0f;
        float knockBoreBlk = state.knockBore_mm;
        float knockLevelBlk = knockPingLevel;

        // Taken before the first Step, so the first frame's (lastAngle, currentAngle) pair spans
        // exactly one crank step.
        float lastAngle = _crank.GetAngle();
        float rmsSum = 0f;
        // numSamples counts frames, not floats; the per-module RMS values divide by it.
        int numSamples = data.Length / channels;

        // Per-module RMS accumulators
        float exhaustSum = 0f;
        float harmonicSum = 0f;
        float mechSum = 0f;
        float intakeSum = 0f;
        float turboSum = 0f;

        // Per-sample loop
        for (int i = 0; i < data.Length; i += channels)
        {
            // Step is called once per frame before the angle and rpm are read. Every source then
            // sees the post-step angle, with lastAngle holding the previous frame's angle for edge
            // detection.
            float crankDelta = _crank.Step();
            float currentAngle = _crank.GetAngle();
            float instantRpm = _crank.GetInstantRpm();

            // Per-cylinder processing
            float exhL = 0f;
            float exhR = 0f;
            int firedCyl = -1;

            if (combustionActive)
            {
                _cylinders.Process(currentAngle, lastAngle, crankDelta, pressureNorm, pulseAttack, pulseDuration,
                    pulseHardness, loadSensitivity, instantRpm, _crank, pulse, cylinderPulses,
                    _parcelFuel, _parcelO2, _parcelFlame, out exhL, out exhR, out firedCyl);
                // A negative firedCyl means no cylinder fired in this frame; only actual firings
                // are counted.
                if (firedCyl >= 0)
                {
                    _firingCount++;
                    dbgLastFiredCylinder = firedCyl;
                }
            }
            else if (cylinderPulses != null)
            {
                // No combustion: clear the pulse buffer
                for (int k = 0; k < cylinderPulses.Length; k++)
                {
                    // Zeroing keeps stale pulses from the last combusting frame out of the exhaust
                    // while the engine motors or coasts.
                    cylinderPulses[k] = 0f;
                }
            }

            // Motoring crossfade envelope (smooths both directions, never hard-switches)
            _motorGain += (motorTarget - _motorGain) * motoringCoef;

            // Motoring layer (skipped while its gain is negligible)
            float motorPuff = 0f;
            float motorThump = 0f;
            // Below a gain of 0.0003 the motoring model is not run at all, so its internal state
            // pauses until the crossfade brings it back.
            if (_motoring != null && _motorGain > 0.0003f)
            {
                _motoring.Process(currentAngle, lastAngle, crankDelta, instantRpm, compression,
                    out motorPuff, out motorThump);
                motorPuff *= _motorGain;
                motorThump *= _motorGain;
            }

            // Throttle blip: a sharp throttle rise retriggers the envelope, which then decays
            if (state.throttleROC > 0.35f && _prevBlipRoc < 0.1f)
            {
                // Retriggers only on a rising edge: ROC above 0.35 while the previous value was
                // below 0.1. Because throttleROC is constant for the block, _prevBlipRoc matches
                // it after the first frame, so a trigger can only occur on a block's first frame.
                _blipEnv = 1f;
            }

            _prevBlipRoc = state.throttleROC;
            // The envelope keeps decaying even without combustion; it is only hidden from the
            // intake then.
            _blipEnv *= _blipDecayCoef;
            float blipEnv = combustionActive ? _blipEnv : 0f;

            // Motoring signal fed into the exhaust
            float motorExhL = motorPuff * motoringLevel;
            float motorExhR = motorPuff * motoringLevel;

            // Exhaust pipe processing
            _exhaust.ProcessStereo(cylinderPulses, motorExhL, motorExhR, exhaustMerge, afterfireParams,
                _parcelFuel, _parcelO2, _parcelFlame, out float exhSigL, out float exhSigR);

            // Synthetic stereo delay when there is no right bank
            if (_rightBankCount == 0 && stereoDelayMs > 0.01f)
            {
                // Delay in samples: 12 ms at 48 kHz gives 576. The clamp keeps at least one sample
                // of delay and stays inside the ring buffer.
                int delaySamples = (int)(stereoDelayMs * 0.001f * _sr);
                delaySamples = Mathf.Clamp(delaySamples, 1, _stereoDelayBuf.Length - 1);
                _stereoDelayBuf[_stereoDelayPos] = exhSigL;
                // Adding the buffer length before the modulo keeps the read index non-negative
                // when the write position is below the delay.
                int readPos = (_stereoDelayPos - delaySamples + _stereoDelayBuf.Length) % _stereoDelayBuf.Length;
                exhSigR = _stereoDelayBuf[readPos];
                _stereoDelayPos = (_stereoDelayPos + 1) % _stereoDelayBuf.Length;
            }

            // Exhaust RMS is measured after the synthetic delay and before exhaustLevelDyn is
            // applied.
            float exhSig = (exhSigL + exhSigR) * 0.5f;
            exhaustSum += exhSig * exhSig;

            // Fuel-burn gate: combustion tone sources fade with fuel burning
            _burnGain += ((state.fuelBurning ? 1f : 0f) - _burnGain) * motoringCoef;

            // Harmonic noise and top-end content
            float harmonic = 0f;
            float topEnd = 0f;
            // Harmonics and top end are multiplied by _burnGain. That gain follows fuelBurning
            // with the motoring time constant, so these sources fade instead of cutting out under
            // fuel cut.
            if (combustionActive && enableHarmonics && _harmonics != null)
            {
                harmonic = _harmonics.Process(instantRpm, harmonicJitter, pressureNorm) * _burnGain;
                topEnd = _harmonics.ProcessTopEnd(currentAngle, crankDelta, instantRpm, pressureNorm,
                    topEndLevel, topEndReach) * _burnGain;
            }

            harmonicSum += harmonic * harmonic;

            // Mechanical noise
            float mechOut = 0f;
            if (enableMechanical && _mechanical != null)
            {
                mechOut = _mechanical.Generate(currentAngle, lastAngle, instantRpm, mech);
            }

            // Knock / detonation
            float detonation = 0f;
            if (combustionActive && _detonation != null)
            {
                detonation = _detonation.Generate(currentAngle, lastAngle, knockIndexBlk, knockBoreBlk) *
                    _burnGain * knockLevelBlk;
            }

            // Detonation is counted in the mechanical RMS because both are summed before squaring.
            mechSum += (mechOut + detonation) * (mechOut + detonation);

            // Intake noise
            float intakeSound = 0f;
            if (enableIntake && _intake != null)
            {
                intakeSound = _intake.Generate(currentAngle, lastAngle, instantRpm,
                    blipEnv, in intake);
            }

            intakeSum += intakeSound * intakeSound;

            // Turbo acoustics layer
            float turboWhine = 0f;
            float turboAirNoise = 0f;
            if (turboActive)
            {
                turboWhine = _turboLayer.Process(out turboAirNoise);
            }

            // The turbo RMS combines whine and air noise before turboWhineLevel is applied.
            turboSum += (turboWhine + turboAirNoise) * (turboWhine + turboAirNoise);

            // Motoring intake voice and thump
            float motoringIntakeSound = motorPuff * motoringIntakeMix * intakeLevel + motorThump * motoringThumpLevel;
            // The raw motoring puff, not the mixed motoring intake sound, is added to the intake
            // RMS.
            intakeSum += motorPuff * motorPuff;

            // Load- and rpm-shaped levels
            float revNorm = Mathf.Clamp01(instantRpm / 7000f);
            // The exhaust level rises linearly with rpm up to 7000; a boost of 0.5 at 3500 rpm
            // gives 1.25 times exhaustLevel.
            float exhaustLevelDyn = exhaustLevel * (1f + exhaustRPMBoost * revNorm);
            // Harmonics fade at low load: with fade 0.5 and pressureNorm 0.3, the level is 1 - 0.5
            // × 0.7 = 0.65 times harmonicLevel.
            float harmonicLevelEff = harmonicLevel * (1f - harmonicIdleFade * Mathf.Clamp01(1f - pressureNorm));
            float mechLevelEff = mechanicalLevel * (1f + mechLoadBoost * pressureNorm + idleMechEmphasis * state.idleGate);
            float intakeLevelEff = intakeLevel * (1f + intakeWOTBoost * throttle);

            // Engine shake at idle: modulates mechanical and intake noise and adds a low rumble
            float shakeDepthScaled = engineShakeLevel * _shakeDepth * state.idleGate;
            float shake = 0f;
            // Shake exists only as idleGate is active, and is skipped below a scaled depth of
            // 0.001.
            if (shakeDepthScaled > 0.001f)
            {
                // _shakeOrder cycles per crank degree cycle: order 2 gives two sine periods per
                // 360 degrees of crank angle.
                float shakeWave = Mathf.Sin(currentAngle * _shakeOrder * Mathf.Deg2Rad);
                float shakeAmp = 1f + shakeWave * shakeDepthScaled * 0.25f;
                mechOut *= shakeAmp;
                intakeSound *= shakeAmp;
                // Mechanical and intake noise swing by a quarter of the depth, and a small sine of
                // the same phase is added as low rumble.
                shake = shakeWave * shakeDepthScaled * 0.035f;
            }

            // Voice excitation: fired exhaust pulses + harmonic voice + top end
            float voiceExc = (exhL + exhR) * 0.5f * voicePulseDrive + harmonic * harmonicLevelEff + topEnd;

            // Formant bank shapes the voice excitation
            float runPressure = _formantBank != null ? _formantBank.Process(voiceExc) : voiceExc;

            // Full mix: exhaust plus every other source
            float sharedMix = runPressure * formantLevel + mechOut * mechLevelEff + intakeSound * intakeLevelEff +
                              turboWhine * turboWhineLevel + turboAirNoise + motoringIntakeSound + detonation + shake;
            // Both channels share every non-exhaust source, so stereo difference comes only from
            // the two exhaust signals.
            float fullL = exhSigL * exhaustLevelDyn + sharedMix;
            float fullR = exhSigR * exhaustLevelDyn + sharedMix;

            // Reduced-exhaust mix, blended with the full mix by exhaustMix
            float formantQuiet = runPressure * formantLevel * 0.55f;
            // In the reduced mix most sources use fixed weights instead of their inspector levels,
            // while the turbo keeps turboWhineLevel.
            float turboMix = turboWhine * turboWhineLevel + turboAirNoise;
            float quietL = mechOut * 0.5f + intakeSound * 0.4f + exhSigL * 0.2f + formantQuiet +
                           motoringIntakeSound + turboMix + detonation;
            float quietR = mechOut * 0.5f + intakeSound * 0.4f + exhSigR * 0.2f + formantQuiet +
                           motoringIntakeSound + turboMix + detonation;
            // Mathf.Lerp clamps exhaustMix to 0..1, so 0 selects the reduced mix and 1 the full
            // mix.
            float coreL = Mathf.Lerp(quietL, fullL, exhaustMix);
            float coreR = Mathf.Lerp(quietR, fullR, exhaustMix);

            // Body resonance filters
            float outL = _outputL.Process(coreL, listenerDistance, cabinMix);
            // Left and right have separate output filters, so each keeps its own state.
            float outR = _outputR.Process(coreR, listenerDistance, cabinMix);

            // Reverb: fed with the mono engine mix, added equally to both outputs
            if (reverbActive)
            {
                // The reverb is fed the pre-filter core mix, not the filtered outputs.
                reverb.Process((coreL + coreR) * 0.5f, out float revL, out float revR);
                outL += revL * reverbWet;
                outR += revR * reverbWet;
            }

            // Stereo width control: 0 = mono (blend to center), 1 = fully separated
            float monoMix = (outL + outR) * 0.5f;
            // Lerp clamps stereoWidth, so values outside 0..1 act as 0 or 1.
            outL = Mathf.Lerp(monoMix, outL, stereoWidth);
            outR = Mathf.Lerp(monoMix, outR, stereoWidth);

            // Master volume with per-sample RPM scaling
            float masterScale = masterVolume * (0.5f + 0.5f * Mathf.Sqrt(Mathf.Clamp01(instantRpm / 7000f)));
            // The master gain runs from half volume at 0 rpm to full volume at 7000 rpm on a
            // square-root curve; at 1750 rpm it is 0.5 + 0.5 × 0.5 = 0.75.
            outL *= masterScale;
            outR *= masterScale;

            // Master leveler: tracks output RMS and nudges gain toward the target level
            if (enableLeveler)
            {
                float levelInMono = (outL + outR) * 0.5f;
                // The mean-square envelope moves 0.00012 of the way per sample, a time constant of
                // about 8300 samples.
                _levelerEnv += (levelInMono * levelInMono - _levelerEnv) * 0.00012f;
                float rmsLvl = Mathf.Sqrt(_levelerEnv + 1e-9f);
                // For a target of 0.1 at an RMS of 0.05 this gives 2. The 0.01 floor and the
                // 0.5..2 clamp keep silence from driving the gain up without limit.
                float targetGain = levelerTargetRMS / Mathf.Max(rmsLvl, 0.01f);
                targetGain = Mathf.Clamp(targetGain, 0.5f, 2f);

                // Leveler strength is relaxed at idle
                float levelerEffective = levelerStrength * (1f - levelerIdleRelax * state.idleGate);
                // Strength scales the deviation from unity: a target of 2 at strength 0.5 becomes
                // 1.5, and strength 0 disables correction.
                targetGain = 1f + (targetGain - 1f) * levelerEffective;

                // Gain reduction moves about thirteen times faster than gain increase, so peaks
                // are pulled down quickly and quiet passages recover slowly.
                float levelerCoef = targetGain < _levelerGain ? 0.002f : 0.00015f;
                _levelerGain += (targetGain - _levelerGain) * levelerCoef;
                outL *= _levelerGain;
                outR *= _levelerGain;
            }

            // Output clipping (soft)
            outL = SoftClip(outL, 0.6f);
            // The soft clip starts at 0.6; the hard clamp below only catches what it leaves above
            // 1 in magnitude.
            outR = SoftClip(outR, 0.6f);

            // Hard clamp for safety
            outL = Mathf.Clamp(outL, -1f, 1f);
            outR = Mathf.Clamp(outR, -1f, 1f);

            // Write to output buffer
            if (channels >= 2)
            {
                data[i] = outL;
                data[i + 1] = outR;
            }
            else
            {
                data[i] = (outL + outR) * 0.5f;
            }

            // Accumulate meter RMS using actual output
            float outMono = (outL + outR) * 0.5f;
            // The meter uses the written output, after leveler and clipping, averaged to mono.
            rmsSum += outMono * outMono;
            // The angle is saved only after every source has used it, so the next frame's edge
            // checks span exactly one step.
            lastAngle = currentAngle;
        }

        // Update debug info
        dbgTargetRPM = _crank.GetTargetRpm();
        dbgInstantRPM = _crank.GetInstantRpm();
        dbgCrankAngle = _crank.GetAngle();

        // Final meter RMS
        meterRMS = Mathf.Sqrt(rmsSum / numSamples);

        // Finalize per-module RMS accumulators
        float invS = 1.0f / numSamples;
        // Each module RMS is the square root of its per-frame sum divided by the frame count.
        _dbgExhaustRMS = Mathf.Sqrt(exhaustSum * invS);
        _dbgHarmonicRMS = Mathf.Sqrt(harmonicSum * invS);
        _dbgMechRMS = Mathf.Sqrt(mechSum * invS);
        _dbgIntakeRMS = Mathf.Sqrt(intakeSum * invS);
        _dbgTurboRMS = Mathf.Sqrt(turboSum * invS);
        // Afterfire RMS is the sum of the two banks' values, not a combined RMS.
        _dbgAfterfireRMS = _exhaust != null
            ? _exhaust.LeftAfterfire.dbgRMS + _exhaust.RightAfterfire.dbgRMS
            : 0f;
    }

    /// <summary>
    /// Passes values below thresh unchanged and compresses the excess with Tanh. At thresh 0.6, x
    /// of 0.9 leaves 0.3, so the output is 0.6 + Tanh(0.6) × 0.4, about 0.81 if Tanh is near the
    /// true tanh. The curve is continuous at thresh because Tanh(0) is zero.
    /// </summary>
    private float SoftClip(float x, float thresh)
    {
        if (Mathf.Abs(x) < thresh)
        {
            return x;
        }

        float sign = Mathf.Sign(x);
        float abs = Mathf.Abs(x) - thresh;
        return sign * (thresh + PolynomialTanh.Tanh(abs * 2f) * (1f - thresh));
    }

    #region Editor and debug UI

    /// <summary>
    /// Unity calls this when inspector values change; the engine is only re-initialised during play
    /// mode.
    /// </summary>
    void OnValidate()
    {
        if (Application.isPlaying)
            Init();
    }


    void OnGUI()
    {
        if (!showDebugGUI || _cylinders == null) return;

        // Calculate expected firings per second
        float rpmRev = _crank.GetTargetRpm() / 60f;
        // The formula assumes each cylinder fires once every two revolutions: 3000 rpm with eight
        // cylinders gives 50 × 4 = 200 firings per second.
        float expectedFirings = rpmRev * (_cylinders.Count / 2f);

        // Turbo readout is shown as inactive when the engine has no turbo
        bool noTurbo = engine == null || engine.turbo == null;

        GUILayout.BeginArea(new Rect(10, 10, 520, 380));
        GUI.color = Color.white;
        GUIStyle rtStyle = new GUIStyle(GUI.skin.label) { richText = true };

        GUILayout.Label($"<b>Engine:</b> {engineConfig}", rtStyle);
        GUILayout.Label("<b>Pattern:</b> " + _cylinders.GetPattern(), rtStyle);
        GUILayout.Space(4);

        GUILayout.Label($"Target RPM: {dbgTargetRPM:F0} | Instant: {dbgInstantRPM:F0} (offset: {_crank.GetRpmOffset():F1})");
        EngineAcousticState acousticState = _acousticState;
        GUILayout.Label($"Crank Angle: {dbgCrankAngle:F1}° | Load: {acousticState.load:F2} (MAP {acousticState.mapKPa:F0} kPa) | Throttle: {acousticState.throttle:F2}");

        // Burning takes precedence over DFCO; any other state is shown as pumping.
        string evoState = acousticState.fuelBurning ? "BURN" : (acousticState.dfcoActive ? "DFCO" : "PUMP");
        GUILayout.Label($"pEVO: {acousticState.pEVO_kPa:F0} kPa | blowdown: {acousticState.blowdownNorm:F2} | choke: {acousticState.chokeFactor:F2} | {evoState}");
        GUILayout.Label($"Last Fired: Cylinder {dbgLastFiredCylinder + 1}");
        GUILayout.Space(4);

        // The readout turns green when the measured firing rate is within 15% of the expected
        // rate.
        GUI.color = Mathf.Abs(dbgFiringsPerSecond - expectedFirings) < expectedFirings * 0.15f
            ? Color.green
            : Color.red;
        GUILayout.Label($"Firings/sec: {dbgFiringsPerSecond} (expected: {expectedFirings:F0})");
        GUI.color = Color.white;
        GUILayout.Space(4);

        // Per-module RMS debug
        GUILayout.Label("<b>== Per-Module RMS ==</b>", rtStyle);
        GUILayout.Label($"EXHAUST  RMS: {_dbgExhaustRMS:F4}  [level: {exhaustLevel:F2}]");
        GUILayout.Label($"HARMONIC RMS: {_dbgHarmonicRMS:F4}  [level: {harmonicLevel:F2}]");
        GUILayout.Label($"MECH     RMS: {_dbgMechRMS:F4}  [level: {mechanicalLevel:F2}]");
        GUILayout.Label($"INTAKE   RMS: {_dbgIntakeRMS:F4}  [level: {intakeLevel:F2}]");
        GUILayout.Label($"AFTERFIRE RMS: {_dbgAfterfireRMS:F4}  [ign/s: {(_exhaust?.LeftAfterfire.dbgIgnitionsPerSec ?? 0f):F1}]");
        // The turbo line is greyed when there is no engine or no turbo on it, though its RMS is
        // still shown.
        GUI.color = noTurbo ? Color.grey : Color.white;
        GUILayout.Label($"TURBO    RMS: {_dbgTurboRMS:F4}  [whine: {turboWhineLevel:F2}]  {(noTurbo ? "(NO TURBO — inactive)" : "")}");
        GUI.color = Color.white;
        GUILayout.Space(4);

        GUILayout.Label($"Diesel character: {dieselCharacter:F2} | Exhaust temp: {exhaustTempNorm:F2}");
        GUILayout.Label($"Stereo: {stereoWidth:F2} width | Stereo delay: {stereoDelayMs:F1}ms | RightBank: {_rightBankCount}");
        GUILayout.Label($"Master RMS: {meterRMS:F4}  (target: 0.05-0.30)");

        GUILayout.EndArea();
    }

    #endregion
}
