using UnityEngine;
using System.Collections.Generic;
using EngineSimulation.Physics.Calculators;

public class PetrolECU : IECU, IEngineControl
{
    private readonly EngineConfig config;

    // --- Air-density model ---
    // ρ_air = ρ_STP · (MAP/P_baro) · (T_std/T_IAT). The MAP reference is ambient pressure (baroKPa).
    private const float airDensitySTP_kg_m3 = 1.225f;
    private const float stdTempK = 288.15f;      // 15 °C
    private const float stdPressureKPa = 101.325f; // 1 atm (informational; baroKPa is the live ref)
    private readonly Curve1D warmupEnrichmentCurve;
    private readonly Curve1D iatCorrectionCurve;
    
    // Last engine state snapshot
    private EngineState _lastEngineState;

    // Cold idle target
    private readonly ColdIdleTarget coldIdleTarget;
    public float lambdaTarget { get; private set; }
    public float afrTarget { get; private set; }
    public float sparkDegBTDC { get; private set; }
    public float fuelRate_gps { get; private set; }
    public float air_mass_flow_kps { get; private set; }
    public float reqFuel_ms { get; private set; }
    public float throttleCmd { get; private set; }
    
    // Closed-loop fuel control
    public bool fuelPressureSufficient { get; private set; } = true;
    public bool closedLoopEnabled { get; set; } = true;
    public ClosedLoopStatus closedLoopStatus { get; private set; } = ClosedLoopStatus.DisabledByPlayer;
    public float lambdaActualLast { get; private set; } = 1.0f;
    public float shortTermFuelTrim { get; private set; }
    public string GetLoadAxisLabel()
    {
        if (config?.veTable != null && config.veTable.IsValid())
            return config.veTable.GetYAxisLabel();
        return "MAP (kPa)";
    }
    
    public float fuelPressure_bar { get; private set; }
    public float warmupEnrichment { get; private set; } = 1.0f;
    public float totalEnrichmentMultiplier { get; private set; } = 1.0f;
    
    // Air density & IAT status properties
    public float airDensityCorrection { get; private set; } = 1.0f;
    public float currentIAT_C { get; private set; } = 20f;
    public float injectorDutyCycle { get; private set; } = 0f;
    public bool injectorMaxedOut { get; private set; } = false;
    public bool clearFloodActive { get; private set; }
    
    // Enrichment modules (ordered by priority)
    private readonly List<IEnrichmentModule> enrichmentModules = new List<IEnrichmentModule>();
    
    // Wall film compensation
    private readonly WallFilmCompensation wallFilm = new WallFilmCompensation();
    public WallFilmCompensation WallFilm => wallFilm;
    public IReadOnlyList<IEnrichmentModule> EnrichmentModules => enrichmentModules;

    public PetrolECU(EngineConfig engineConfig)
    {
        config = engineConfig;
        
        // Initialize warmup enrichment curve
        warmupEnrichmentCurve = Curve1D.CreateWarmupEnrichment();
        // Initialize IAT correction curve
        iatCorrectionCurve = Curve1D.CreateIATCorrection();
        
        // Initialize enrichment modules (priority order: crank > after-start > cold > accel)
        enrichmentModules.Add(new CrankEnrichment(engineConfig.crankingRPM));
        enrichmentModules.Add(new AfterStartEnrichment());
        enrichmentModules.Add(new ColdEnrichment(engineConfig.coldEnrichmentAt40BelowC));
        enrichmentModules.Add(new AccelerationEnrichment());

        // Initialize cold idle target
        coldIdleTarget = new ColdIdleTarget();
    }

    /// <summary>
    /// Update closed-loop fuel control based on measured lambda.
    /// Called from EngineSim after lambda is computed.
    /// </summary>
    public void UpdateClosedLoop(float actualLambda, float dt)
    {
        // Stored before any gating so the last measured lambda can be read even while the loop is
        // held or disabled.
        lambdaActualLast = actualLambda;
        
        // Determine if we should be in closed-loop
        bool wideOpenThrottle = throttleCmd >= 0.8f;
        // Readings at or below 0.5, or at or above 2.0, are treated as sensor faults; trim is
        // frozen rather than chasing them.
        bool lambdaInvalid = actualLambda <= 0.5f || actualLambda >= 2.0f;
        // The 0.01 deadband stops a multiplier a hair above 1 from holding the loop off
        // indefinitely.
        bool enrichmentEngaged = totalEnrichmentMultiplier > 1f + CL_ENRICH_EPS;
        // TPS rate is scaled by 100 so it can be compared with the kPa/s threshold; a TPS rate of
        // 0.2/s counts as 20 kPa/s and trips the 10 kPa/s limit. Because this takes the Max of
        // signed rates, a fast falling rate never wins over a small positive one.
        bool transient = Mathf.Abs(Mathf.Max(_lastEngineState.loadRate,
            Mathf.Max(_lastEngineState.mapRateOfChange, _lastEngineState.tpsRate * CL_TPS_TO_KPA_EQUIV))) > CL_STEADY_ROC_KPA_PER_S;

        // Any disqualifying condition re-arms the re-entry hold; otherwise it counts down.
        if (wideOpenThrottle || lambdaInvalid || enrichmentEngaged || transient)
        {
            // The hold is re-armed to 0.9 s on every disqualifying frame, so Active resumes only
            // after 0.9 s of continuous steady running.
            _clHold_s = CL_REENTRY_HOLD_S;
            // When several causes hold at once, Transient outranks Enrichment as the reported
            // reason. WOT or an invalid lambda leaves the previous hold reason unchanged.
            if (transient)
            {
                _clHoldStatus = ClosedLoopStatus.Transient;
            }
            else if (enrichmentEngaged)
            {
                _clHoldStatus = ClosedLoopStatus.Enrichment;
            }
        }
        else
        {
            _clHold_s = Mathf.Max(0f, _clHold_s - dt);
        }
        
        // The order of these checks sets which reason is reported when several apply; player
        // disable outranks everything and the hold reason comes last.
        if (!closedLoopEnabled)
        {
            closedLoopStatus = ClosedLoopStatus.DisabledByPlayer;
        }
        else if (_lastEngineState.ectCelsius <= config.closedLoopMinECT_C)
        {
            closedLoopStatus = ClosedLoopStatus.WarmingUp;
        }
        else if (wideOpenThrottle)
        {
            closedLoopStatus = ClosedLoopStatus.WOTEnrichment;
        }
        else if (!fuelPressureSufficient)
        {
            closedLoopStatus = ClosedLoopStatus.FuelPressureLow;
        }
        else if (lambdaInvalid)
        {
            closedLoopStatus = ClosedLoopStatus.LambdaInvalid;
        }
        else if (_clHold_s > 0f)
        {
            // Reports why the loop is still waiting, rather than Active, until the re-entry hold
            // has counted down.
            closedLoopStatus = _clHoldStatus;
        }
        else
        {
            closedLoopStatus = ClosedLoopStatus.Active;
        }
        
        closedLoopActive = closedLoopStatus == ClosedLoopStatus.Active;
        
        // Update trim (short-term only)
        if (closedLoopActive)
        {
            // A positive error means lean, so the trim grows and adds fuel through the 1 + trim
            // factor in UpdateInputs.
            float lambdaError = actualLambda - lambdaTarget;
            const float trimGain = 0.4f;  // filtered-loop gain
            // Integrates at 0.4 per second per unit of error: a steady 0.05 lean error adds 0.02
            // of trim each second.
            shortTermFuelTrim += lambdaError * trimGain * dt;
            // Limits trim to ±25 % fuel so a bad lambda reading cannot run the mixture away.
            shortTermFuelTrim = Mathf.Clamp(shortTermFuelTrim, -0.25f, 0.25f);
        }
    }

    /// <summary>
    /// Resets fuel trim adaptations (for debugging or calibration reset).
    /// </summary>
    public void ResetAdaptations()
    {
        // Clears knock retard and both timers together so no stale dwell or hold carries past the
        // reset.
        shortTermFuelTrim = 0f;
        knockRetard_deg = 0f;
        _knockDwell_s = 0f;
        _clHold_s = 0f;
    }

    // --- Knock control ---
    public float KnockIndex => detectedKnockIndex;
    public float RawKnockIndex => rawKnockIndex;   // pre-filter index (smooth; no detection noise)
    public float KnockRetard => knockRetard_deg;
    public int KnockCount => knockCount;

    public float KnockSensitivity   // 0.5 – 2.0, 1.0 = stock
    {
        get => knockSensitivity;
        // Out-of-range values are clamped to 0.5–2.0 rather than rejected.
        set => knockSensitivity = Mathf.Clamp(value, 0.5f, 2.0f);
    }
    private float knockSensitivity = 1.0f;

    public float KnockCutoffRPM     // above this RPM, sensor filters out knock
    {
        get => knockCutoffRPM;
        // A cutoff of 0 disables the cutoff, as the check in UpdateKnockControl requires it to be
        // above 0.
        set => knockCutoffRPM = Mathf.Max(0f, value);
    }
    public bool KnockSensorActive { get; private set; } = true;
    public float SignalNoiseLevel { get; private set; }           // 0 – 1, drives CL hunting
    public float systemVoltage_V { get; private set; } = 12.6f;

    /// <summary>
    /// Added back to the stored spark in UpdateKnockControl because UpdateInputs has already
    /// subtracted it.
    /// </summary>
    private float knockRetard_deg;   // retard applied by THIS ECU (0 ..+knockMaxRetard_deg)
    private float rawKnockIndex;
    private float detectedKnockIndex;
    private int knockCount;
    private float knockCutoffRPM;
    private float _noiseSmoothed;
    private float _knockDwell_s;

    // --- Closed-loop steady-state invariant ---
    // Post-transient hold before re-entering Active: WOT exit / enrichment / transient.
    private float _clHold_s;
    private ClosedLoopStatus _clHoldStatus = ClosedLoopStatus.Transient;

    // Knock retard recovery: fast enough to track cruise knock onset.
    private const float KNOCK_RECOVERY_BASE_DEG_PER_S = 0.5f;  // baseline at 3000 rpm
    private const float KNOCK_RECOVERY_REF_RPM = 3000f;
    private const float KNOCK_RECOVERY_MIN_DEG_PER_S = 0.5f;
    private const float KNOCK_RECOVERY_MAX_DEG_PER_S = 1.5f;
    private const float KNOCK_RECOVERY_DWELL_S = 0.5f;         // below-threshold dwell before recovery

    /// <summary>
    /// A re-entry hold is one 0.9 s window after the last disqualifying frame, not one per
    /// condition.
    /// </summary>
    private const float CL_REENTRY_HOLD_S = 0.9f;              // ~0.9 s hold per restored condition
    private const float CL_ENRICH_EPS = 0.01f;                 // enrichment "engaged" deadband
    private const float CL_STEADY_ROC_KPA_PER_S = 10f;         // steady-state |ROC| threshold (kPA/s combined with TPS-converted)
    private const float CL_TPS_TO_KPA_EQUIV = 100f;            // 1.0 TPS rate ≈ 100 MAP kPa/s

    public float LastMapROC => _lastEngineState.mapRateOfChange;

    /// <summary>
    /// Effective MAP-equivalent rate the acceleration-enrichment module actually saw this frame
    /// (i.e. after its per-sensor setting), as opposed to LastMapROC which is always the true MAP ROC.
    /// </summary>
    public float LastAccelEnrichROC
    {
        get
        {
            for (int i = 0; i < enrichmentModules.Count; i++)
            {
                if (enrichmentModules[i] is AccelerationEnrichment accel)
                    return accel.LastEffectiveROC;
            }
            // Falls back to the true MAP rate when no acceleration module is in the list.
            return _lastEngineState.mapRateOfChange;
        }
    }

    public bool closedLoopActive { get; private set; }

    public void UpdateKnockControl(float rpm, float map_kPa, float ect_C, float iat_C, float actualLambda, bool combusting, float dt)
    {
        // No combustion (cranking) → no detonation possible.
        if (!combusting)
        {
            // Existing retard is kept, not recovered, while there is no combustion.
            rawKnockIndex = 0f;
            detectedKnockIndex = 0f;
            return;
        }

        // Below 1200 rpm knock is not evaluated; retard still decays and the sensor reads active
        // with zero noise.
        if (rpm < 1200f)
        {
            RecoverKnockRetard(rpm, dt);
            rawKnockIndex = 0f;
            detectedKnockIndex = 0f;
            _noiseSmoothed = 0f;
            SignalNoiseLevel = 0f;
            KnockSensorActive = true;
            return;
        }

        // Knock is evaluated at the un-retarded spark (scheduled spark + current retard).
        float retardedSpark = sparkDegBTDC + knockRetard_deg;
        rawKnockIndex = EngineSimulation.Physics.Calculators.KnockCalculator.Calculate(
            retardedSpark, config.compressionRatio, config.fuelOctaneRating, map_kPa,
            config.baroKPa, actualLambda, ect_C, iat_C, rpm, config.bore_mm);

        // Above the cutoff RPM the sensor filters out sub-threshold knock.
        if (knockCutoffRPM > 0f && rpm > knockCutoffRPM)
        {
            // Above the cutoff, retard neither grows nor recovers; it stays wherever it was.
            KnockSensorActive = false;
            detectedKnockIndex = 0f;
            SignalNoiseLevel = 1f;
            return;
        }
        KnockSensorActive = true;

        // Detected = (raw + noise) × sensitivity; RAW KnockIndex unchanged.
        float tNoise = Mathf.Clamp01((rpm - 4000f) / (7000f - 4000f));
        SignalNoiseLevel = tNoise;
        float noiseAmp = tNoise * 0.3f * knockSensitivity;
        float noise = UnityEngine.Random.Range(0f, noiseAmp);
        // A lerp factor of dt × 10 low-passes the random noise, with a time constant of roughly
        // 0.1 s.
        _noiseSmoothed = Mathf.Lerp(_noiseSmoothed, noise, dt * 10f);
        detectedKnockIndex = rawKnockIndex * knockSensitivity + _noiseSmoothed;

        // The 0.3 threshold acts on the detected index, so a higher sensitivity or rpm noise can
        // trigger retard without any raw knock.
        if (detectedKnockIndex > 0.3f)
        {
            // Heavier exposure → more retard (3-12 deg/s).
            float retardRate = Mathf.Lerp(3f, 12f, Mathf.Clamp01(detectedKnockIndex));
            // Retard rate is scaled by dt: at index 0.5 it is 7.5 °/s, or 0.15° in a 0.02 s step.
            knockRetard_deg += retardRate * dt;
            // Retard is capped at 15°.
            knockRetard_deg = Mathf.Min(knockRetard_deg, 15f);
            // Every knocking frame restarts the 0.5 s dwell, so recovery only begins after 0.5 s
            // without knock.
            _knockDwell_s = KNOCK_RECOVERY_DWELL_S;
            knockCount++;
        }
        else
        {
            RecoverKnockRetard(rpm, dt);
        }
    }

    // Per-frame dwell + RPM-scaled return.
    private void RecoverKnockRetard(float rpm, float dt)
    {
        if (knockRetard_deg <= 0f) return;
        // The dwell consumes a whole frame even if it expires partway through, so recovery starts
        // on the following frame.
        if (_knockDwell_s > 0f)
        {
            _knockDwell_s -= dt;
            return;
        }
        // Recovery rate is proportional to rpm but bounded: 3000 rpm gives 0.5 °/s and 6000 rpm
        // gives 1.0 °/s. Since the base equals the minimum, anything below 3000 rpm stays at 0.5
        // °/s.
        float recoveryRate = Mathf.Clamp(KNOCK_RECOVERY_BASE_DEG_PER_S * (rpm / KNOCK_RECOVERY_REF_RPM),
            KNOCK_RECOVERY_MIN_DEG_PER_S, KNOCK_RECOVERY_MAX_DEG_PER_S);
        knockRetard_deg = Mathf.Max(0f, knockRetard_deg - recoveryRate * dt);
    }
    
    public void UpdateInputs(
        float rpm,
        float mapKPa,
        float iatC,
        float ectC,
        float newThrottleCmd,
        float fuelPressure,
        float targetFuelPressure,
        float voltage_V,
        float dt)
    {
        throttleCmd = newThrottleCmd;
        currentIAT_C = iatC;
        fuelPressure_bar = fuelPressure;
        systemVoltage_V = voltage_V;
        const float minPressureRatio = 0.7f;  // 70% of target
        // Rail pressure below 70 % of target marks fuel pressure as insufficient; this only
        // changes the closed-loop status, not the fuel amount.
        fuelPressureSufficient = fuelPressure >= targetFuelPressure * minPressureRatio;
        
        // Share the (map, rpm) lookup axis between lambda / spark / VE. If the axis is TPS
        // (a table tagged LoadAxisKind.TPS), convert the load to a TPS percentage instead of MAP kPa.
        float LoadFor(LookupTable2D table, float map) =>
            table.yAxisConfig.loadKind == LoadAxisKind.TPS ? newThrottleCmd * CL_TPS_TO_KPA_EQUIV : map;

        // 1) Lambda target: table if present, else fall back to the calculator.
        if (config.lambdaTable != null && config.lambdaTable.IsValid())
            lambdaTarget = config.lambdaTable.Sample(rpm, LoadFor(config.lambdaTable, mapKPa));
        else
            lambdaTarget = LambdaCalculator.Calculate(config.cylinderHead, rpm, newThrottleCmd, ectC, mapKPa, config.baroKPa);

        // 2) Spark: table if present, else fall back.
        if (config.sparkTable != null && config.sparkTable.IsValid())
            sparkDegBTDC = config.sparkTable.Sample(rpm, LoadFor(config.sparkTable, mapKPa));
        else
            sparkDegBTDC = SparkCalculator.Calculate(
                config.compressionRatio, config.cylinderHead, rpm, mapKPa, ectC, config.fuelOctaneRating);

        // 2b) Spark timing offset applied after table lookup.
        sparkDegBTDC = sparkDegBTDC + config.sparkTimingOffset_deg;

        // 2c) Knock control: retard with a 5 deg BTDC floor.
        sparkDegBTDC = Mathf.Max(5f, sparkDegBTDC - knockRetard_deg);

        // 3) AFR target = lambda × stoich AFR.
        afrTarget = lambdaTarget * config.stoichAFR;

        // 4) Air density from manifold pressure and intake temperature.
        float iatKelvin = iatC + 273.15f;
        // Pressure is referenced to live barometric pressure, not to stdPressureKPa. At 50 kPa
        // MAP, 100 kPa baro and 30 °C this gives 0.5 × 288.15/303.15 ≈ 0.475.
        float pressureRatio = mapKPa / config.baroKPa;
        float etaDensityK = stdTempK / iatKelvin;  // <1 hotter, >1 cooler
        float densityFactor = pressureRatio * etaDensityK;

        // The return value is discarded; the IAT curve has no effect on fueling here.
        iatCorrectionCurve.Evaluate(iatC);
        
        // --- Physical air density model ---
        // ρ_air = ρ_STP · (MAP/P_baro) · (T_std/T_IAT).
        airDensityCorrection = etaDensityK;
        float rho_kg_m3 = airDensitySTP_kg_m3 * densityFactor;

        // Displacement (L → m³) per crank rev for a 4-stroke, then density-corrected.
        float cylVolume_m3 = config.displacementL / 1000f / 2f;
        float cylAirMass_kg = cylVolume_m3 * rho_kg_m3;

        // Volumetric efficiency: VE table if present, else the VE calculator.
        float etaV;
        if (config.veTable != null && config.veTable.IsValid())
            etaV = config.veTable.Sample(rpm, LoadFor(config.veTable, mapKPa));
        else
            etaV = VECalculator.Calculate(config, rpm, mapKPa);
        // VE is taken as a percentage, so 85 becomes 0.85.
        float airMass_kPerRev = cylAirMass_kg * (etaV / 100f);

        // Convert to kg/s.
        float revPerS = rpm / 60f;
        air_mass_flow_kps = airMass_kPerRev * revPerS;

        // Fuel is derived from air mass / target AFR; short-term trim applied on top.
        float fuelMass = 0f;
        // A zero or negative AFR target leaves fuel at zero rather than dividing by it.
        if (afrTarget > 0f)
        {
            // The × 1000 turns the air-flow figure into fuel g/s. With 0.02 air at AFR 14.7, this
            // gives 1.36.
            fuelMass = (air_mass_flow_kps / afrTarget) * 1000f;
        }
        // Trim is applied before enrichment, so enrichment scales the trimmed fuel.
        fuelMass *= 1f + shortTermFuelTrim;

        // --- Multiplier stack — enrichment modules, wall film ---
        warmupEnrichment = warmupEnrichmentCurve.Evaluate(ectC);

        // Apply enrichment module stack
        totalEnrichmentMultiplier = 1f;  // Start fresh

        // 5) Sensor-derived multipliers flow only through the enrichment modules.
        for (int i = 0; i < enrichmentModules.Count; i++)
        {
            var module = enrichmentModules[i];

            // Modules read the state from the last TickEnrichment call, so TickEnrichment must run
            // before UpdateInputs to avoid using the previous frame's state.
            if (module.IsActive(_lastEngineState))
            {
                float multiplier = module.GetMultiplier(_lastEngineState);
                totalEnrichmentMultiplier *= multiplier;
            }
        }

        // 6) The warmup curve value is exposed for diagnostics only; it does not scale fuel demand.

        // Apply wall film compensation (multiplicative correction)
        fuelRate_gps = fuelMass * totalEnrichmentMultiplier;  // gps
        float beforeWallFilm = fuelRate_gps;
        fuelRate_gps = wallFilm.Compensate(
            beforeWallFilm,
            rpm,
            ectC,
            air_mass_flow_kps * 1000f,  // kg/s → g/s
            config.stoichAFR,
            // Active only once the engine has caught and is no longer cranking.
            _lastEngineState.engineCaught && !_lastEngineState.cranking);
        // The wall-film factor is folded into the exposed multiplier so it reconciles with actual fuel.
        totalEnrichmentMultiplier *= wallFilm.LastMultiplier;

        // Clear-flood: cranking with driver demand above 75% near cranking RPM.
        clearFloodActive = _lastEngineState.cranking &&
                           _lastEngineState.driverDemand > 0.75f &&
                           rpm < config.crankingRPM + 100f;
        if (clearFloodActive)
        {
            const float primingPW = 0.05f;  // minimal fuel during clear flood
            // Clear flood cuts fuel to 5 %, applied before the rail-pressure and injector limits.
            fuelRate_gps *= primingPW;
        }

        // Fuel rate × rail pressure (Bernoulli): flow scales with the square root of the
        // ratio of actual to target rail pressure, capped at 1.
        float pRatio = targetFuelPressure > 0f ? fuelPressure / targetFuelPressure : 0f;
        // Flow follows the square root of the pressure ratio: half the target pressure gives about
        // 0.707 of the flow. The Clamp01 means overpressure never adds fuel.
        float pFactor = Mathf.Sqrt(Mathf.Clamp01(pRatio));
        // Below 20 % of target there is a hard cut to zero, not a gradual taper.
        if (pRatio < 0.2f) pFactor = 0f;  // below 20% of target rail no fuel is delivered

        fuelRate_gps *= pFactor;

        // Hard injector cap.
        if (config.injectorMaxFuel_gps > 0.001f)
        {
            // Duty here is requested fuel over maximum fuel and can exceed 1 before the cap is
            // applied.
            injectorDutyCycle = fuelRate_gps / config.injectorMaxFuel_gps;
            injectorMaxedOut = injectorDutyCycle >= 1f;
            if (injectorMaxedOut) fuelRate_gps = config.injectorMaxFuel_gps;
        }
        else
        {
            injectorDutyCycle = 0f;
            injectorMaxedOut = false;
        }

        // 8) Convert to injector pulse width.
        if (rpm > 0)
        {
            // Each cylinder fires once every two revolutions; four cylinders at 3000 rpm give 50 ×
            // 4 / 2 = 100 events per second.
            float cylRevPerS = revPerS * config.cylinders / 2f;
            if (cylRevPerS > 0)
            {
                float gPerCylPerEvenRevolution = fuelRate_gps / cylRevPerS;    // g/s/cyl
                // Injector flow is reduced by pFactor as well, so at low rail pressure the pulse
                // width gets longer rather than the fuel getting smaller. When pFactor is 0 this
                // falls to zero and reqFuel_ms is set to 0.
                float injFlow_gps = config.injectorFlow_ccPerMin * (config.fuelDensity_kgPerL / 1000f) * 1000f / 60f * pFactor;  // cc/min → g/s
                if (injFlow_gps > 1e-3f)
                {
                    float computedPulseWidth_ms = (gPerCylPerEvenRevolution / injFlow_gps) * 1000f;

                    // Dead-time corrections: low rail pressure lengthens opening (1/√ratio, [1,5]),
                    // low supply voltage too (14 V reference, 14/V clamped to [1,2]).
                    float kPressure = Mathf.Clamp(pRatio > 0.1f ? 1f / Mathf.Sqrt(pRatio) : 5f, 1f, 5f);
                    // Voltage is floored at 8 V, so the voltage factor cannot exceed 1.75 before
                    // its clamp.
                    float kSupply = Mathf.Clamp(14f / Mathf.Max(voltage_V, 8f), 1f, 2f);
                    reqFuel_ms = computedPulseWidth_ms + config.injectorDeadTime_ms * (kPressure * kSupply);
                }
                else
                {
                    reqFuel_ms = 0f;
                }
            }
            else
            {
                reqFuel_ms = 0f;
            }
        }
        else
        {
            reqFuel_ms = 0f;
        }
    }

    /// <summary>
    /// Tick enrichment modules with current engine state.
    /// Called every FixedUpdate from EngineSim._UpdateECU().
    /// </summary>
    public void TickEnrichment(float deltaTime, EngineState state)
    {
        // Mirror the wall film module's enabled flag into the engine state.
        state.wallFilmCompensated = wallFilm.Enabled;

        // This snapshot is what UpdateClosedLoop, the enrichment IsActive checks and wall film
        // read on the next UpdateInputs call.
        _lastEngineState = state;

        // Update all enrichment modules in priority order
        for (int i = 0; i < enrichmentModules.Count; i++)
        {
            enrichmentModules[i].Tick(deltaTime, state);
        }
    }

    /// <summary>
    /// Folds this frame's injected fuel (g/s) into the wall film. Called by
    /// EngineSim after the effective fuel rate is known.
    /// </summary>
    public void CommitDeliveredFuel(float delivered_gps, float rpm, float dt)
        => wallFilm.Commit(delivered_gps, rpm, dt);
    
    /// <summary>
    /// Notify enrichment modules that engine started.
    /// </summary>
    public void NotifyEngineStarted(EngineState state)
    {
        for (int i = 0; i < enrichmentModules.Count; i++)
        {
            enrichmentModules[i].OnEngineStarted(state);
        }
    }
    
    /// <summary>
    /// Notify enrichment modules that engine stopped.
    /// </summary>
    public void NotifyEngineStopped()
    {
        for (int i = 0; i < enrichmentModules.Count; i++)
        {
            enrichmentModules[i].OnEngineStopped();
        }
    }
    
    // ===== IEngineControl interface methods =====
    
    public EngineConfig GetConfig()
    {
        return config;
    }
    
    public string GetFuelTypeLabel()
    {
        return "Petrol";
    }
    
    public bool UsesSparkIgnition()
    {
        return true;
    }
    
    public bool UsesThrottledAirflow()
    {
        return true;
    }
    
    public void GetLambdaRange(out float min, out float max)
    {
        min = 0.8f;
        max = 1.2f;
    }
    
    public void GetMAPRange(out float min, out float max)
    {
        if (config?.veTable != null && config.veTable.IsValid())
        {
            min = config.veTable.yAxisConfig.minValue;
            max = config.veTable.yAxisConfig.maxValue;
            return;
        }
        
        min = 20f;
        max = 101.3f;
    }
    
    public bool SupportsTurbo()
    {
        return config != null && config.IsBoosted;
    }
    
    /// <summary>
    /// Exposes underlying warmup enrichment curve for runtime inspection/debugging.
    /// </summary>
    public Curve1D GetWarmupEnrichmentCurve()
    {
        return warmupEnrichmentCurve;
    }
    
    public System.Collections.Generic.IReadOnlyList<IEnrichmentModule> GetEnrichmentModules()
    {
        return enrichmentModules;
    }
    
    public ColdIdleTarget GetColdIdleTarget()
    {
        return coldIdleTarget;
    }
    
    // ===== Tune serialization =====
    
    public TunePayload CaptureTune()
    {
        return TuneCodec.Capture(this, config);
    }
    
    public void ApplyTune(TunePayload payload)
    {
        TuneCodec.Apply(payload, this, config);
    }
    
    /// <summary>
    /// Exposes underlying IAT correction curve for runtime inspection/debugging.
    /// </summary>
    public Curve1D GetIATCorrectionCurve()
    {
        return iatCorrectionCurve;
    }

    public float GetAirDensityCorrection()
    {
        return airDensityCorrection;
    }

    // --- Hot-soak degradation ---
    public float GetHeatSoakPowerLoss()
    {
        // Reads 0 at 15 °C and goes negative when the intake is colder. At 40 °C it gives about 8
        // %.
        return (1f - airDensityCorrection) * 100f;
    }
}
