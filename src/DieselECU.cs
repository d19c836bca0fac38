using UnityEngine;
using System.Collections.Generic;
using EngineSimulation.Physics.Calculators;

/// <summary>
/// Engine computer for a diesel base (compression ignition, no throttle plate).
/// Air is measured with the same speed-density formula as PetrolECU; the pedal (throttle command)
/// is the load: it sets the lean lambda target (LambdaCalculator.CalculateDiesel, 2.5 at no load
/// to 1.2 at full load) and so the fuel quantity. No spark, no oxygen-sensor trim, no
/// enrichment modules: the warm-up curve scales fuel on a cold engine, and the config's cranking
/// multiplier adds starting fuel below cranking speed.
/// </summary>
public class DieselECU : IECU, IEngineControl
{
    private readonly EngineConfig config;

    // Same air-density model as PetrolECU: ρ = ρ_STP · (MAP/baro) · (T_std/T_IAT).
    private const float airDensitySTP_kg_m3 = 1.225f;
    private const float stdTempK = 288.15f;
    private const float TPS_PERCENT = 100f;

    private readonly Curve1D warmupEnrichmentCurve;
    private readonly ColdIdleTarget coldIdleTarget;
    private readonly List<IEnrichmentModule> enrichmentModules = new List<IEnrichmentModule>();

    private float _lastMapKPa = -1f;

    public float lambdaTarget { get; private set; }
    public float afrTarget { get; private set; }
    /// <summary>
    /// No spark: start of combustion, scheduled at the MBT point for the conditions, so the
    /// physics sees ideally phased combustion.
    /// </summary>
    public float sparkDegBTDC { get; private set; }
    public float fuelRate_gps { get; private set; }
    public float air_mass_flow_kps { get; private set; }
    public float reqFuel_ms { get; private set; }
    public float throttleCmd { get; private set; }
    public float fuelPressure_bar { get; private set; }
    public bool fuelPressureSufficient { get; private set; } = true;
    /// <summary>Always 0: a diesel runs lean without an oxygen-sensor loop.</summary>
    public float shortTermFuelTrim => 0f;
    public bool closedLoopActive => false;
    /// <summary>Kept for the UI switch; it has no effect on a diesel.</summary>
    public bool closedLoopEnabled { get; set; }
    public ClosedLoopStatus closedLoopStatus => ClosedLoopStatus.NotApplicable;
    public float lambdaActualLast { get; private set; } = 1.0f;
    public float totalEnrichmentMultiplier { get; private set; } = 1.0f;

    /// <summary>Warm-up fuel multiplier at the current coolant temperature.</summary>
    public float warmupEnrichment { get; private set; } = 1.0f;

    public float LastMapROC { get; private set; }
    /// <summary>No acceleration-enrichment module: the same as LastMapROC.</summary>
    public float LastAccelEnrichROC => LastMapROC;

    public DieselECU(EngineConfig engineConfig)
    {
        config = engineConfig;
        warmupEnrichmentCurve = Curve1D.CreateWarmupEnrichment();
        coldIdleTarget = new ColdIdleTarget();
    }

    /// <summary>Records the measured lambda for display; there is no trim to update.</summary>
    public void UpdateClosedLoop(float actualLambda, float dt)
    {
        lambdaActualLast = actualLambda;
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
        fuelPressure_bar = fuelPressure;
        fuelPressureSufficient = fuelPressure >= targetFuelPressure * 0.7f;

        if (dt > 0f && _lastMapKPa >= 0f)
        {
            LastMapROC = (mapKPa - _lastMapKPa) / dt;
        }
        _lastMapKPa = mapKPa;

        float baro = config.baroKPa;
        float pedal = Mathf.Clamp01(newThrottleCmd);

        // 1) Lambda target: a TPS-axis table when the tune has one, otherwise the diesel curve
        //    with the pedal as the load (MAP says nothing about load on an unthrottled engine).
        if (config.lambdaTable != null && config.lambdaTable.IsValid()
            && config.lambdaTable.yAxisConfig.loadKind == LoadAxisKind.TPS)
        {
            lambdaTarget = Mathf.Max(1.0f, config.lambdaTable.Sample(rpm, pedal * TPS_PERCENT));
        }
        else
        {
            lambdaTarget = LambdaCalculator.CalculateDiesel(
                config.cylinderHead, rpm, pedal, ectC, pedal * baro, baro);
        }
        afrTarget = lambdaTarget * config.stoichAFR;

        // 2) Combustion phasing at MBT for the air charge actually in the cylinder.
        float residual = VECalculator.ResidualGasFraction(
            config.camshaft, config.exhaustHeader, rpm, mapKPa, config.compressionRatio, baro);
        sparkDegBTDC = CombustionCalculator.MBT(config, rpm, Mathf.Clamp01(mapKPa / baro), residual)
                     + config.sparkTimingOffset_deg;

        // 3) Air mass flow, speed-density, as PetrolECU.
        float etaDensityK = stdTempK / (iatC + 273.15f);
        float rho_kg_m3 = airDensitySTP_kg_m3 * (mapKPa / baro) * etaDensityK;
        float cylVolume_L = config.displacementL / 1000f / 2f;
        float etaV;
        if (config.veTable != null && config.veTable.IsValid())
        {
            float load = config.veTable.yAxisConfig.loadKind == LoadAxisKind.TPS ? pedal * TPS_PERCENT : mapKPa;
            etaV = config.veTable.Sample(rpm, load);
        }
        else
        {
            etaV = VECalculator.Calculate(config, rpm, mapKPa);
        }
        float revPerS = rpm / 60f;
        air_mass_flow_kps = cylVolume_L * rho_kg_m3 * (etaV / 100f) * revPerS;

        // 4) Fuel for the lambda target, with warm-up and starting fuel on top.
        float fuel = afrTarget > 0f ? air_mass_flow_kps / afrTarget * 1000f : 0f;
        warmupEnrichment = warmupEnrichmentCurve.Evaluate(ectC);
        bool starting = rpm > 0f && rpm < config.crankingRPM;
        totalEnrichmentMultiplier = Mathf.Max(0f, warmupEnrichment)
                                  * (starting ? config.crankingFuelMultiplier : 1f);
        fuelRate_gps = fuel * totalEnrichmentMultiplier;

        // 5) Rail pressure: flow follows the square root of the pressure ratio, nothing below 20 %.
        float pRatio = targetFuelPressure > 0f ? fuelPressure / targetFuelPressure : 0f;
        float pFactor = pRatio < 0.2f ? 0f : Mathf.Sqrt(Mathf.Clamp01(pRatio));
        fuelRate_gps *= pFactor;

        // 6) Injector capacity.
        if (config.injectorMaxFuel_gps > 0.001f && fuelRate_gps > config.injectorMaxFuel_gps)
        {
            fuelRate_gps = config.injectorMaxFuel_gps;
        }

        // 7) Injection duration per event.
        reqFuel_ms = 0f;
        float eventsPerS = revPerS * config.cylinders / 2f;
        float injFlow_gps = config.injectorFlow_ccPerMin * config.fuelDensity_kgPerL / 60f * pFactor;
        if (eventsPerS > 0f && injFlow_gps > 1e-3f)
        {
            // Dead time grows at low rail pressure and low supply voltage, as on PetrolECU.
            float kPressure = Mathf.Clamp(pRatio > 0.1f ? 1f / Mathf.Sqrt(pRatio) : 5f, 1f, 5f);
            float kSupply = Mathf.Clamp(14f / Mathf.Max(voltage_V, 8f), 1f, 2f);
            reqFuel_ms = fuelRate_gps / eventsPerS / injFlow_gps * 1000f
                       + config.injectorDeadTime_ms * (kPressure * kSupply);
        }
    }

    // ===== IEngineControl =====

    public EngineConfig GetConfig()
    {
        return config;
    }

    public string GetLoadAxisLabel()
    {
        if (config?.veTable != null && config.veTable.IsValid())
            return config.veTable.GetYAxisLabel();
        return EngineControlHelper.GetLoadAxisLabel(EngineControlType.Diesel);
    }

    public string GetFuelTypeLabel()
    {
        return EngineControlHelper.GetFuelTypeName(EngineControlType.Diesel);
    }

    public bool UsesSparkIgnition()
    {
        return false;
    }

    public bool UsesThrottledAirflow()
    {
        return false;
    }

    public void GetLambdaRange(out float min, out float max)
    {
        min = 1.1f;
        max = 3.0f;
    }

    public void GetMAPRange(out float min, out float max)
    {
        if (config?.veTable != null && config.veTable.IsValid())
        {
            min = config.veTable.yAxisConfig.minValue;
            max = config.veTable.yAxisConfig.maxValue;
            return;
        }
        AxisConfig axis = EngineControlHelper.GetLoadAxisConfig(EngineControlType.Diesel, SupportsTurbo());
        min = axis.minValue;
        max = axis.maxValue;
    }

    public bool SupportsTurbo()
    {
        return config != null && config.IsBoosted;
    }

    public Curve1D GetWarmupEnrichmentCurve()
    {
        return warmupEnrichmentCurve;
    }

    /// <summary>Empty: a diesel has no enrichment modules.</summary>
    public IReadOnlyList<IEnrichmentModule> GetEnrichmentModules()
    {
        return enrichmentModules;
    }

    public ColdIdleTarget GetColdIdleTarget()
    {
        return coldIdleTarget;
    }

    public TunePayload CaptureTune()
    {
        return TuneCodec.Capture(this, config);
    }

    public void ApplyTune(TunePayload payload)
    {
        TuneCodec.Apply(payload, this, config);
    }
}
