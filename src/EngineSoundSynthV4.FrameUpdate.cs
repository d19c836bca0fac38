using UnityEngine;
using System;

public partial class EngineSoundSynthV4 : MonoBehaviour
{
	void Update() {
		if (engine == null || engineManager == null) return;
		// Space / reverb: plug in the custom IR only when one is assigned; otherwise a
		// synthesized space is auto-generated. Rebuilds only when the selection changes.
		if (reverbSpace != _builtSpace ||
			(reverbSpace == ReverbSpace.CustomIR && customReverbIR != _builtIR)) {
			RebuildReverb();
		}

        var phys = engine.physics;
        var ecu = engine.ecu;
        var cfg = engineManager.runtimeConfig;

        if (phys == null || ecu == null || cfg == null) return;

        // Re-apply the user trim stack whenever its values change (e.g. dragging a trim slider
        // during Play). No-op while a profile transition coroutine owns the parameters, and
        // never runs outside Play (Update doesn't tick in edit mode).
        if (useComponentProfiles && userTrims != null && _profileTransition == null &&
            !Mathf.Approximately(userTrims.Hash(), _lastTrimHash))
        {
            ApplyComponentSoundProfiles();
        }

        _targetRpm = phys.rpm > 0f ? phys.rpm : idleRpm;

        // ==================== NATURAL MISFIRES ====================
        float load = Mathf.Clamp01(phys.mapKPa / (cfg.baroKPa > 0f ? cfg.baroKPa : 101.3f));
        float throttle = Mathf.Clamp01(ecu.throttleCmd);
        
        // Floor on dt so the rate below cannot divide by zero on a zero-length frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        // Only opening counts, so closing the throttle never produces a negative rate. The 0.2
        // scale maps a full open over 0.2 s to a rate of 1.
        float rawRoc = Mathf.Max(0f, (throttle - _prevThrottleForRoc) / dt) * 0.2f;
        _prevThrottleForRoc = throttle;
        
        float decayCoef = Mathf.Exp(-dt / 0.25f); 
        // Peak-hold with exponential decay: a sudden throttle stab sets the value at once, then it
        // decays with a 0.25 s time constant. For example, a 0.5 throttle jump in one 16 ms frame
        // gives 0.5/0.016*0.2 ≈ 6.25, which is capped at 1.5.
        _throttleRocSmooth = Mathf.Min(Mathf.Max(rawRoc, _throttleRocSmooth * decayCoef), 1.5f);

        leanMisfireLevel = Mathf.Clamp01(phys.LeanMisfireSeverity);
        richMisfireLevel = Mathf.Clamp01(phys.RichMisfireSeverity);

        // ==================== INSTANT RPM FOR LOPE ====================
        if (_crank != null) _crank.SetTargetRpm(_targetRpm);
        // The guard above lets _crank be null, but this call does not check it; the crank is
        // expected to exist whenever Update gets this far.
        float instantRpm = _crank.GetInstantRpm();
        
        // ==================== CAM LOPE (IDLE CHOP) ====================
        float idleGate = Mathf.Clamp01(1f - (instantRpm - idleRpm) / Mathf.Max(200f, lopeFadeRpm));
        // fadeLoad: overlap chop is a low-load phenomenon — falls off as the throttle opens.
        float fadeLoad = 1f - Mathf.Clamp01((load - 0.25f) / 0.5f);
        float lopeDrive = lopeAmount * idleGate * fadeLoad;   // effective lope 0..1

        // Stores the combined gate rather than the bare rpm gate, so the audio side gets the same
        // fade that lopeDrive carries.
        _idleGate = idleGate * fadeLoad;   // pairs with lopeDrive in the snapshot
        _lopeDrive = lopeDrive;

        _effImbalance = cylinderImbalance + lopeDrive * (1f - lopeWander) * 0.35f;
        _effCycleVar  = cycleVariation    + lopeDrive * 0.15f;

        float totalRpmFluct = (rpmFluctuation * Mathf.Lerp(0.3f, 1f, idleGate))
                            + (lopeDrive * 0.4f)
                            + (leanMisfireLevel * 0.5f)
                            + (richMisfireLevel * 0.4f);

        int cylCount = _cylinders != null ? Mathf.Max(1, _cylinders.Count) : 4;
        // The kick is divided by cylinder count so the total crank disturbance per revolution
        // stays roughly constant as cylinders are added. A fluctuation of 1.0 on 4 cylinders gives
        // 100.
        if (_crank != null) _crank.SetKickScale(Mathf.Clamp(totalRpmFluct, 0f, 1.5f) * 400f / cylCount);
        if (_crank != null) _crank.SetInertiaTau(0.35f * idleCrankInertia);

        // AUTO-DETECT FUEL TYPE FROM ENGINEMANAGER
        if (autoDetectFuelType && engineManager != null) {
            bool diesel = (engineManager.GetFuelType() == EngineBase.FuelType.Diesel);
            dieselCharacter = diesel ? 1f : 0f;
        }

        // ==================== WAVEGUIDE & EXHAUST ==================
        float comp = cfg.compressionRatio > 0f ? cfg.compressionRatio : 9.0f;
        int cyls = _cylinders != null ? Mathf.Max(1, _cylinders.Count) : 4;
        float displacementPerCyl = (cfg.displacementL > 0f ? cfg.displacementL : 2.0f) / cyls;
        
        // The reference is 9:1 compression and 0.5 L per cylinder, each factor giving 1.0 at that
        // point. A diesel adds up to 50% more, and the product is clamped to 0.5–2.5.
        float mechLoad = Mathf.Clamp(comp / 9.0f, 0.6f, 2.2f);
        float mechCyl  = Mathf.Clamp(displacementPerCyl / 0.5f, 0.6f, 2f);
        float peakPressureScale = Mathf.Clamp(mechLoad * mechCyl * (1f + 0.5f * dieselCharacter), 0.5f, 2.5f);
        
        if (autoDetectExhaustTemp) {
            if (engine.thermalManager != null) {
                // Normalize real EGT (100°C to 600°C range) into 0-1
                exhaustTempNorm = Mathf.Clamp01((engine.thermalManager.ExhaustTemp_C - 100f) / 500f);
            } else {
                // Fallback estimation if ThermalManager is missing
                exhaustTempNorm = Mathf.Clamp01(_targetRpm / (idleRpm + 5000f));
            }
        }

        // Uses the real EGT when it is available; otherwise the 0–1 setting maps back onto the
        // same 100–600 °C range used above.
        float exhaustTempC = (engine.thermalManager != null) ? engine.thermalManager.ExhaustTemp_C : (100f + 500f * Mathf.Clamp01(exhaustTempNorm));
        
        if (_exhaust != null) {
			// Exhaust leak: a cracked/blown header gasket flutters the reflection nodes and
			// lets the pipe hiss — read once per frame and fed to the pipe + flow shaping.
			float exhaustLeakSev = engine.damage != null ? Mathf.Clamp01(engine.damage.GetSymptoms().exhaustLeak) : 0f;

			_exhaust.SetPipeParams(headerLength_m, exhaustTempC);
			_exhaust.SetMufflerDamping(mufflerDamping * (1f - 0.6f * exhaustLeakSev));
            _exhaust.SetResonance(exhaustResonance);
            _exhaustResonance = exhaustResonance;
            _posGain = 1f + distortionDrive * 2f;
            _negGain = _posGain * (1f - distortionAsymmetry);
            _exhaust.SetDistortion(_posGain, _negGain);
            // _boostBar is read here before the turbo block below refreshes it, so the pipe gets
            // last frame's boost, one frame behind.
            _exhaust.SetTurboBoost(_boostBar);
            
            float throttlePos = Mathf.Clamp01(phys.mapKPa / (cfg.baroKPa > 0f ? cfg.baroKPa : 101.3f));
            float rpm01 = Mathf.Clamp01(phys.rpm / (cfg.redlineRPM > 1000f ? cfg.redlineRPM : 7000f));
            _exhaust.SetFlow(rpm01 * throttlePos, outletTurbulence + 1.5f * exhaustLeakSev, mufflerFlowNoise + exhaustLeakSev);
        }
        
        // --- TURBO ACOUSTICS ---
        if (enableTurboAcoustics && engine.turbo != null) {
            _boostBar = engine.turbo.GetCurrentBoost_bar();
            if (_turboLayer != null) _turboLayer.UpdateState(engine.turbo.IsVenting(), engine.turbo.GetVentStartGauge_bar());
        } else {
            _boostBar = 0f;
        }

        // --- AFTERFIRE TEST TRIGGER (editor audition; the model owns the transient) ---
        if (testAfterfire) {
            // Cleared before the request so the inspector flag fires only once per click.
            testAfterfire = false;
            if (_exhaust != null) _exhaust.RequestAfterfireTest(testAfterfireZone);
        }
        // Publish the frame snapshot for the audio thread — after every phys value
        // above is final for this frame, so the synth never reads a half-updated
        // state.
        PublishAcousticState(phys, ecu, cfg, peakPressureScale);

        _firingTimer += Time.deltaTime;
        // The counter is reset every second, so dbgFiringsPerSecond holds the count over the last
        // full second.
        if (_firingTimer >= 1f) { dbgFiringsPerSecond = _firingCount; _firingCount = 0; _firingTimer = 0f; }
    }

    // <summary>
    // Build one frame's EngineAcousticState snapshot from the engine's current (Update-written)
    // state. Everything here is O(1) and consumed by the synth on the AUDIO thread — no Unity API
    // is read past this point, and the previous frame's snapshot is never mutated.
    // </summary>
    private void PublishAcousticState(EnginePhysics phys, IECU ecu, EngineConfig cfg, float motoringCompression)
    {
        var a = new EngineAcousticState();
        float baroKPa = cfg.baroKPa > 0f ? cfg.baroKPa : 101.3f;
        float mapKPa = phys.mapKPa;
        float rpm = phys.rpm;
        float throttle = Mathf.Clamp01(ecu.throttleCmd);
        // The compression ratio is clamped to 6–18 so the Pow(…, 1.3) below stays bounded. A 9.5
        // ratio gives about 18.7.
        float compressionR = Mathf.Clamp(cfg.compressionRatio > 0f ? cfg.compressionRatio : 9.5f, 6f, 18f);

        a.rpm = rpm;
        a.mapKPa = mapKPa;
        a.baroKPa = baroKPa;
        a.throttle = throttle;
        a.throttleROC = Mathf.Clamp01(_throttleRocSmooth);
        a.camOverlapNorm = _camOverlapNorm;
        a.sparkAdvance_deg = ecu.sparkDegBTDC;
        a.lambda = phys.actualLambda;
        a.fuelRate_gps = ecu.fuelRate_gps;
        a.boost_bar = _boostBar;
        a.leanMisfire = Mathf.Clamp01(phys.LeanMisfireSeverity);

        if (engine.turbo != null)
        {
            a.turboShaftNorm = engine.turbo.GetShaftSpeedNorm();
            a.turboVentNorm = engine.turbo.GetVentNorm();
            a.turboSurge = engine.turbo.GetSurgeIntensity();
            a.turboSurgeHz = engine.turbo.GetSurgeRateHz();
            a.turboWGFrac = engine.turbo.GetWastegateOpenFraction();
        }

        a.motoringCompression = motoringCompression;

        bool seized = engine.damage != null && engine.damage.engineSeized;
        a.seized = seized;
        // A seized engine cannot spin the turbo audibly, so shaft speed is forced to 0 even when
        // the turbo reports otherwise.
        if (seized) a.turboShaftNorm = 0f;
        a.engineSpinning = !seized && (rpm > 50f || engine.cranking && engine.ignitionOn);
        a.combustionActive = !seized && engine.ignitionOn && (rpm > 50f || engine.cranking);
        a.cranking = engine.cranking && !seized;
        a.dfcoActive = engine.isDFCOActive;

        a.egt_C = engine.thermalManager != null ? engine.thermalManager.ExhaustTemp_C
                                                : Mathf.Lerp(150f, 750f, Mathf.Clamp01(rpm / 7000f));

        if (ecu is PetrolECU petrolEcu)
        {
            a.knockIndex = petrolEcu.RawKnockIndex;
            a.knockBore_mm = cfg != null && cfg.bore_mm > 0f ? cfg.bore_mm : 86f;
        }
        else
        {
            a.knockIndex = 0f;
        }

        if (engine.drivetrain != null)
        {
            a.clutchSlip = engine.drivetrain.GetClutchState() == ClutchSimulation.ClutchState.Slipping ? 1f : 0f;
            a.gearRatio = engine.drivetrain.GetCurrentGearRatio(engine.currentGear);
        }

        // ---- Damage-driven mechanical layer ----
        if (engine.damage != null)
        {
            float bottomEnd = Mathf.Min(engine.damage.GetHealth("pistons"),
                Mathf.Min(engine.damage.GetHealth("crankshaft"), engine.damage.GetHealth("block")));
            a.mechWear = 1f - Mathf.Clamp01(bottomEnd);
            a.valveLash = 1f - Mathf.Clamp01(engine.damage.GetHealth("head"));

            DamageSymptoms symptoms = engine.damage.GetSymptoms();
            a.rodKnock = symptoms.rodKnock;
            a.exhaustLeak = symptoms.exhaustLeak;
        }
        else
        {
            a.rodKnock = 0f;
            a.exhaustLeak = 0f;
        }

        // ---- Engine load relative to a reference torque ----
        float eta = EngineSimulation.Physics.Calculators.CombustionCalculator.ThermalEfficiency(cfg);
        float pManifold = baroKPa + Mathf.Max(0f, _boostBar) * 100f;
        float rho_m = 1.225f * (pManifold / 101.325f);
        // This is the air mass in one revolution's worth of cylinder filling (half the
        // displacement for a four-stroke) at 95% VE, converted to fuel mass at stoichiometric AFR.
        // The AFR is floored at 5 to avoid a blow-up.
        float fuelPerRev_kg = (cfg.displacementL / 1000f) * 0.5f * rho_m * 0.95f / Mathf.Max(cfg.stoichAFR, 5f);
        float torqueRef = fuelPerRev_kg * cfg.fuelLHV_JperKg * eta * (1f / (2f * Mathf.PI));
        // A reference of 1 N·m or less, such as a zero displacement, yields a load of 0 instead of
        // a huge ratio.
        a.load = torqueRef > 1f ? Mathf.Clamp(phys.T_indicated / torqueRef, 0f, 1.5f) : 0f;

        a.fuelBurning = a.combustionActive && !a.dfcoActive && phys.T_indicated > 0.5f;

        float motor = 0.3f;
        if (a.fuelBurning)
        {
            float mafShaping = Mathf.Clamp01(mapKPa / baroKPa);
            float loadCoupling;
            float timingShape = 1f;
            if (cfg.hasThrottlePlate)
            {
                float optLambda = EngineSimulation.Physics.Calculators.CombustionCalculator.OptimalLambda(cfg, rpm, mafShaping);
                // The lambda error is normalised to 0.35, so coupling falls to 0 once lambda is
                // 0.35 away from optimum.
                float lambdaErr = Mathf.Abs(phys.actualLambda - optLambda) / 0.35f;
                loadCoupling = Mathf.Clamp01(1f - lambdaErr * lambdaErr);
                float mbt = EngineSimulation.Physics.Calculators.CombustionCalculator.MBT(cfg, rpm, mafShaping, phys.ResidualFraction);
                float retardErr = mbt - ecu.sparkDegBTDC;
                // Retarded timing, with spark behind MBT, leaves more pressure at exhaust valve
                // opening, so it is boosted by up to 1.75×. Advance reduces it by up to 0.85×.
                timingShape = retardErr >= 0f
                    ? 1f + Mathf.Min(retardErr, 25f) * 0.03f
                    : 1f - Mathf.Min(-retardErr, 15f) * 0.01f;
            }
            else
            {
                loadCoupling = Mathf.Clamp01(0.4f + 0.6f * a.load);
            }

            loadCoupling *= (1f - 0.8f * a.leanMisfire);
            motor += 0.7f * loadCoupling * timingShape;
        }

        float vacuumAtten = Mathf.Pow(compressionR, 1.3f);
        // With no fuel burning, motor stays at 0.3, leaving only the compression pressure.
        a.pEVO_kPa = mapKPa * vacuumAtten * motor;

        float redline = cfg.redlineRPM > 1000f ? cfg.redlineRPM : 7000f;
        float velocity01 = Mathf.Clamp01(rpm / redline);
        float pDropped = baroKPa * (1.05f + 0.25f * velocity01 * velocity01);
        float pAtClosure = baroKPa * vacuumAtten;
        // 0 means the pulse is at the dropped back pressure and 1 means full closure pressure. The
        // denominator is floored at 1 kPa, and the result may overshoot to 1.5.
        a.blowdownNorm = Mathf.Clamp((a.pEVO_kPa - pDropped) / Mathf.Max(pAtClosure - pDropped, 1f), 0f, 1.5f);

        float girthContrast = Mathf.Max(mapKPa * 5f * motor, pDropped) / pDropped;
        a.chokeFactor = Mathf.Clamp01((girthContrast - 1.2f) / 3.3f);

        a.dispPushNorm = Mathf.Clamp01(mapKPa / baroKPa);

        a.pumpNorm = Mathf.Clamp01((baroKPa - mapKPa) / baroKPa * (compressionR / 9.5f)) * 0.6f;

        a.misfireProb = a.fuelBurning ? Mathf.Clamp01(a.leanMisfire * a.leanMisfire * 0.7f) : 0f;

        Camshaft cam = cfg.camshaft;
        if (cam != null)
        {
            a.pulseEventDeg = Mathf.Clamp(cam.exhaustDuration_deg, 180f, 320f) * 0.9f;
            a.liftFactor = Mathf.Clamp(cam.exhaustLift_mm * cam.liftMultiplier / 8.5f, 0.7f, 1.6f);
            a.blowFrac = Mathf.Lerp(0.34f, 0.24f,
                Mathf.InverseLerp(180f, 320f, cam.exhaustDuration_deg));
        }

        float crankThrow = engineManager != null && engineManager.engineBase != null
            ? engineManager.engineBase.stroke_mm : 86f;
        float rodMm = engineManager != null && engineManager.connectingRods != null
            ? engineManager.connectingRods.length_mm : 140f;

        float pBurned = motor * Mathf.Clamp01(mapKPa / baroKPa);
        // The crank radius over rod length is normalised by 0.307, which is the 43/140 ratio of
        // the 86 mm stroke and 140 mm rod defaults, so the default geometry gives 1.
        float rodCrankRatio = (crankThrow * 0.5f) / Mathf.Max(rodMm, 60f) / 0.307f;
        float boreDeviation = (cfg.bore_mm > 0f ? cfg.bore_mm : 86f) / 86f;
        boreDeviation *= boreDeviation;
        a.boreWear = engine.damage != null ? 1f - Mathf.Clamp01(engine.damage.GetHealth("pistons")) : 0f;
        a.pistonSlapNorm = Mathf.Clamp(pBurned * rodCrankRatio * boreDeviation * (1f + 2f * a.boreWear), 0f, 2f);

        // 516000 equals 6000 rpm × 86 mm, so the default stroke at 6000 rpm reaches 1.0, mean
        // piston speed being in rpm·mm.
        float rpm01Friction = Mathf.Clamp(rpm * crankThrow / 516000f, 0f, 1.5f);
        a.frictionBedNorm = Mathf.Clamp(a.pistonSlapNorm * rpm01Friction, 0f, 1.5f);
        a.frictionCenterHz = Mathf.Lerp(500f, 2600f, Mathf.Clamp01(rpm01Friction));

        float nominalFuel_gps = 2.5f * Mathf.Max(cfg.displacementL, 0.5f);
        a.injectorTickNorm = Mathf.Clamp01(ecu.fuelRate_gps / nominalFuel_gps);
		// The simulator's own mechanical events.
		a.mechEvents = _mechEventTable;
		// Combustion flow: intake/exhaust rushing air (0..1).
		a.flowNorm = Mathf.Clamp01(rpm / redline) * Mathf.Clamp01(mapKPa / baroKPa);
		// Afterfire sim-gating: only a throttle body has a real under-run charge.
		a.afterfireCapable = cfg.hasThrottlePlate;
		// Per-cylinder charge composition for the excess-fuel score.
		float cylFiringsPerSec = rpm * cfg.cylinders / 120f;
		// Below one firing per second the per-charge masses are left at their defaults to avoid
		// dividing by near zero.
		if (cylFiringsPerSec >= 1f) {
			a.chargeFuel_mg = phys.CylinderFuelRate_gps * 1000f / cylFiringsPerSec;
			a.chargeAir_mg = phys.realAirMassFlow_kps * 1000000f / cylFiringsPerSec;
		}
		// Flat-cut rev limiter: the cut-cycle fraction counts as wasted firings too.
		float revCut = cfg.revLimiterCutMode == LimiterCutMode.Spark ? phys.RevLimiterCutFraction : 0f;
		a.dumpProb = Mathf.Clamp01(phys.MisfireDumpFraction + revCut);
		a.litUnburntFrac = Mathf.Clamp01(phys.LitUnburntFraction);
		a.litO2Frac = Mathf.Clamp01(phys.LitO2Fraction);
		a.lateBurn = Mathf.Clamp01(phys.LateBurnFraction);
		a.fuelInjecting = phys.CylinderFuelRate_gps > 0.01f;
		a.exhGasTemp_C = phys.ExhaustGasTemp_C;
		// Exhaust wall temperature: prefer the real EGT sensor; fall back to the
		// exhaustTempNorm setting when no thermal manager drives the simulation.
		a.exhWallTemp_C = engine.thermalManager != null ? engine.thermalManager.ExhaustTemp_C
		                                                : 100f + 500f * Mathf.Clamp01(exhaustTempNorm);
		// Volume flow at exhaust-gas temperature (same mass, hot gas → more room).
		a.exhVolFlow_Lps = phys.realAirMassFlow_kps * 1000f / 1.2f * ((a.exhGasTemp_C + 273f) / 293f);

		// Idle composites for the shared core engine.
		a.idleGate = _idleGate;
		a.lopeDrive = _lopeDrive;
		a.effImbalance = _effImbalance;
		a.effCycleVar = _effCycleVar;

		// Single reference publish — the audio thread sees this snapshot fully built.
		_acousticState = a;
    }

    /// <summary>
    /// Flame-front diagnostics for the exhaust reactors — editor/debug only.
    /// bank: 0 = left (driver), 1 = right.
    /// </summary>
    public AfterfireDebug GetAfterfireDebug(int bank) {
        var d = new AfterfireDebug();
        // Returns a snapshot with valid still false when no exhaust or reactor exists.
        if (_exhaust == null) return d;
        // Any bank value other than 1 selects the left reactor.
        AfterfireReactor r = bank == 1 ? _exhaust.RightAfterfire : _exhaust.LeftAfterfire;
        if (r == null) return d;
        d.valid = true;
        d.fuel0_mg = r.dbgF0;    d.fuel1_mg = r.dbgF1;    d.fuel2_mg = r.dbgF2;
        d.o2_0_mg = r.dbgO0;     d.o2_1_mg = r.dbgO1;     d.o2_2_mg = r.dbgO2;
        d.temp0_C = r.dbgT0;     d.temp1_C = r.dbgT1;     d.temp2_C = r.dbgT2;
        d.flame0 = r.dbgFlame0;  d.flame1 = r.dbgFlame1;  d.flame2 = r.dbgFlame2;
        d.ignitionsPerSec = r.dbgIgnitionsPerSec;
        d.lastEnergy_mg = r.dbgLastEnergy_mg;
        return d;
    }
}
