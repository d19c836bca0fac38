using UnityEngine;

/// <summary>
/// Boost control system for forced-induction engines.
/// Implements target boost (3D map), wastegate control (PI-style), and overboost fuel cutoff.
/// v2.0
/// </summary>
public class BoostController
{
    private readonly ForcedInduction forcedInduction;
    private readonly EngineConfig config;
    
    // PI controller state
    private float integral = 0f;
    private float wastegateDuty = 0f;
    
    // Fuel cutoff state
    private bool overboostCut = false;
    
    // PI gains (tuned for boost stability)
    private const float KP = 0.02f;
    private const float KI = 0.05f;
    
    public BoostController(ForcedInduction fi, EngineConfig engineConfig)
    {
        forcedInduction = fi;
        config = engineConfig;
    }

    /// <summary>
    /// Spring floor in absolute kPa — the lowest legal boost setting.
    /// </summary>
    public float SpringFloorKPa =>
        Mathf.Max(forcedInduction.wastegateSpring_bar, 1.1f) * 101.3f;

    /// <summary>
    /// Effective boost ceiling in absolute kPa. Never below the spring floor
    /// (a consistency guard that the clamp invariants below rely on).
    /// </summary>
    public float CeilingKPa =>
        Mathf.Max(forcedInduction.maxBoost_bar * 101.3f, SpringFloorKPa);

    /// <summary>
    /// Current wastegate duty cycle (0-1). 1.0 = fully open.
    /// </summary>
    public float WastegateDuty => wastegateDuty;

    /// <summary>
    /// Overboost fuel cutoff state.
    /// </summary>
    public bool OverboostCutActive => overboostCut;

    /// <summary>
    /// Compute target MAP from boost target table + user trim.
    /// Trim is clamped: cannot drop below the spring floor or cross the ceiling.
    /// </summary>
    public float GetTargetMAP(float rpm, float throttle01)
    {
        float target;
        if (config.boostTargetTable != null && config.boostTargetTable.IsValid())
        {
            // The throttle axis is in percent, so 0–1 input is clamped and scaled to 0–100.
            target = config.boostTargetTable.Sample(rpm, Mathf.Clamp01(throttle01) * 100f);
        }
        else
        {
            target = SpringFloorKPa; // inert target
        }
        // Trim is added after the table lookup, and the result is clamped to the floor and
        // ceiling.
        return Mathf.Clamp(target + config.boostTrim_kPa, SpringFloorKPa, CeilingKPa);
    }

    /// <summary>
    /// PI controller adjusting wastegate duty to hit target boost.
    /// Anti-windup: integral only accumulates once MAP is more than 5 kPa above ambient.
    /// Returns new wastegate duty (0-1).
    /// </summary>
    public float UpdateWastegateDuty(float targetMAP_kPa, float actualMAP_kPa, float dt)
    {
        // Inert target == no FI authority. Checked BEFORE computing the error.
        if (targetMAP_kPa <= SpringFloorKPa + 0.5f)
        {
            integral = 0f;
            wastegateDuty = 0f;
            return wastegateDuty;
        }

        // Positive error means boost is below target, which here raises wastegate duty.
        float error = targetMAP_kPa - actualMAP_kPa;

        // Anti-windup: halt integral growth while boost is near atmospheric
        // (5 kPa deadband above ambient — don't wind up while spooling from rest)
        if (actualMAP_kPa > config.baroKPa + 5f)
        {
            // Integral accumulates but is clamped to [0, 1] duty
            integral += error * KI * dt;
            // The integral alone is held to 0–1, so it never goes negative.
            integral = Mathf.Clamp(integral, 0f, 1f);
        }

        // KP 0.02 means 50 kPa of error alone gives full duty.
        wastegateDuty = Mathf.Clamp01(KP * error + integral);
        return wastegateDuty;
    }

    /// <summary>
    /// Overboost fuel cutoff: when actual boost exceeds target + margin,
    /// fuel is cut. Hysteresis: released when boost drops more than 10 kPa
    /// below target.
    /// Returns true when fuel cutoff is active.
    /// </summary>
    public bool UpdateOverboostCut(float actualMAP_kPa, float targetMAP_kPa)
    {
        // Trigger at target + margin, but never later than 10 kPa above the boost ceiling.
        float triggerThreshold = Mathf.Min(targetMAP_kPa + config.overboostMargin_kPa, CeilingKPa + 10f);
        if (!overboostCut && actualMAP_kPa > triggerThreshold)
        {
            overboostCut = true;
        }
        else if (overboostCut && actualMAP_kPa < targetMAP_kPa - 10f)
        {
            overboostCut = false;
        }

        return overboostCut;
    }

    /// <summary>
    /// Adjust trim by delta kPa. Clamped so the trimmed table stays between
    /// the spring floor and the ceiling.
    /// </summary>
    public void AdjustTrim(float deltaKPa)
    {
        // Upper bound: the headroom of the highest breakpoint to the ceiling.
        // Lower bound: enough to bring the highest breakpoint back to the spring floor.
        // Trim remains a uniform shift across the whole map.
        float maxTarget = SpringFloorKPa;
        if (config.boostTargetTable != null && config.boostTargetTable.IsValid())
        {
            foreach (float v in config.boostTargetTable.values)
                maxTarget = Mathf.Max(maxTarget, v);
        }
        float maxHeadroom = Mathf.Max(0f, CeilingKPa - maxTarget);
        // Trim is limited by the highest cell only, so lower cells can still be pushed below the
        // floor; GetTargetMAP clamps those when sampled.
        float minHeadroom = SpringFloorKPa - maxTarget; // negative: snap back to floor
        // The result is written straight into the shared config, so every user of that config sees
        // the new trim.
        config.boostTrim_kPa = Mathf.Clamp(config.boostTrim_kPa + deltaKPa, minHeadroom, maxHeadroom);
    }

    /// <summary>
    /// Reset controller state (for new session or config change).
    /// </summary>
    public void Reset()
    {
        integral = 0f;
        wastegateDuty = 0f;
        overboostCut = false;
    }

    /// <summary>
    /// Create a default target table derived from ForcedInduction spec.
    ///   floor = Max(spring, 1.1) bar;
    ///   peak = Lerp(spring, boostCeiling, 0.6), scaled by the turbo's boost multiplier at each rpm;
    ///   throttle shape: 90 kPa up to 40% throttle, then linear to the rpm target at 100%.
    /// </summary>
    public static LookupTable2D CreateDefaultTargetTable(ForcedInduction fi, AxisConfig rpmAxis)
    {
        AxisConfig throttleAxis = new AxisConfig
        {
            label = "Throttle",
            units = "%",
            minValue = 0f,
            maxValue = 100f,
            loadKind = LoadAxisKind.TPS
        };

        // 16 breakpoints on each axis.
        float[] boostRpmBreaks = LookupTable2D.GenerateBreakpoints(rpmAxis.minValue, rpmAxis.maxValue, 16,
            50f);
        float[] boostThrottleBreaks = LookupTable2D.GenerateBreakpoints(throttleAxis.minValue, throttleAxis.maxValue, 16,
            1f);

        LookupTable2D table = new LookupTable2D(boostRpmBreaks, boostThrottleBreaks, rpmAxis, throttleAxis);

        // This recomputes the SpringFloorKPa and CeilingKPa formulas for a static context; keep
        // the two in step.
        float spring_kPa = Mathf.Max(fi.wastegateSpring_bar, 1.1f) * 101.3f;
        float boostCeiling_kPa = Mathf.Max(fi.maxBoost_bar * 101.3f, spring_kPa);
        // The default peak sits 60 % of the way from floor to ceiling, leaving headroom for trim.
        float defaultPeak_kPa = Mathf.Lerp(spring_kPa, boostCeiling_kPa, 0.6f);

        table.FillWithFunction((rpm, throttlePct) =>
        {
            float boostMult = Mathf.Clamp01(fi.GetBoostMultiplier(rpm));
            float rpmTarget_kPa = spring_kPa + (defaultPeak_kPa - spring_kPa) * boostMult;

            // Linear in throttle above 40%, whole-kPa cells.
            float throttleScale = Mathf.Clamp01((throttlePct - 40f) / 60f);
            return Mathf.Round(Mathf.Lerp(90f, rpmTarget_kPa, throttleScale));
        });

        return table;
    }
}
