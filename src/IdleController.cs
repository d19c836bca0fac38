using UnityEngine;

/// <summary>
/// Idle controller: open-loop throttle base plus PID correction with auto-gains,
/// decel dashpot, and DFCO fuel cut. Auto-gains scale against a reference
/// total inertia of 0.375 kg m2.
/// </summary>
public class IdleController
{
    // Reference total inertia for auto-gain scaling.
    public const float REF_TOTAL_INERTIA_KGM2 = 0.375f;

    private const float IDLE_ENTRY_THRESHOLD = 0.05f;       // throttle < 5% = idle region
    private const float IDLE_EXIT_RPM_OFFSET = 1500f;       // only correct below idleTarget + 1500 RPM
    private const float DASHPOT_DECAY_RATE = 2.0f;
    private const float ANTI_STALL_IDLE_FRACTION = 0.7f;    // below this fraction of idleTarget, more air
    private const float IDLE_BLEND_RANGE = 0.1f;            // blend air injection at idle threshold
    private const float OVERRUN_CUT_RPM_OFFSET = 400f;
    private const float DFCO_RESUME_RPM_OFFSET = 100f;
    private const float DFCO_RESUME_LEAD_S = 0.4f;
    private const float RPM_RATE_TAU_S = 0.08f;             // RPM rate of change filter
    private const float D_TERM_CLAMP = 0.08f;
    // Coast-down hold: while coasting down from above the idle region, the
    // correction stays at its last value until RPM enters the capture window
    // or, when free-revving, crawls past the stall guard.
    private const float IDLE_CAPTURE_WINDOW_RPM = 150f;
    private const float COAST_MIN_FALL_RPM_S = 100f;        // crawl floor
    private const float COAST_STALL_HOLD_S = 1.0f;          // sustained crawl releases the hold

    private readonly EngineConfig config;

    // Internal state
    private float idleIntegral;
    private float idleAirflowCorrection;
    private float idleAirflowBase = 0.05f;
    private float dashpotAirflow;
    private float antiStallAirflow;
    private float finalThrottleCmd;
    private float lastDriverDemand;
    private bool dfcoActive;
    private bool dfcoArmed;
    private float dfcoTimer;
    private bool coastDown;
    private float coastStallTimer;

    // RPM rate of change (for derivative)
    private float prevRpm;
    private float rpmRate;
    private bool hasPrevRpm;

    public bool DfcoActive => dfcoActive;
    public bool DfcoColdInhibited { get; private set; }
    public bool DfcoPending => !dfcoActive && dfcoTimer > 0f;
    public float DfcoCountdown_s => Mathf.Max(0f, config.dfcoDelay_s - dfcoTimer);
    public bool CoastDownHold { get; private set; }
    public float AirflowBase => config.idleClosedLoopEnabled ? idleAirflowBase : config.idleOpenLoopAirflow;
    public float Correction => idleAirflowCorrection;
    public float RpmRate => rpmRate;
    public float DashpotAirflow => dashpotAirflow;
    public float AntiStallAirflow => antiStallAirflow;
    public float FinalThrottleCmd => finalThrottleCmd;

    public IdleController(EngineConfig config)
    {
        this.config = config;
    }

    /// <summary>
    /// Formula-scaled PID gains from displacement and total inertia relative
    /// to the reference.
    /// </summary>
    public static void ComputeAutoGains(EngineConfig cfg, out float kp, out float ki, out float kd)
    {
        float sizeFactor = cfg.referenceDisplacementL / Mathf.Max(0.5f, cfg.displacementL);
        // Gains scale linearly with inertia and inversely with displacement, which is floored at
        // 0.5 L. At reference displacement and inertia 0.75, combined = 2, giving kp 0.0016.
        float inertiaFactor = cfg.TotalInertia / REF_TOTAL_INERTIA_KGM2;
        float combined = sizeFactor * inertiaFactor;
        kp = 0.0008f * combined;
        ki = 0.0002f * combined;
        kd = 0.00003f * combined;
    }

    /// <summary>Snap internal state to a fresh start with no idle fight.</summary>
    public void Reset()
    {
        idleIntegral = 0f; idleAirflowCorrection = 0f;
        dashpotAirflow = 0f; antiStallAirflow = 0f;
        dfcoActive = false; dfcoArmed = false; dfcoTimer = 0f;
        coastDown = false; coastStallTimer = 0f; CoastDownHold = false;
        rpmRate = 0f; hasPrevRpm = false;
    }

    public float Calculate(float dt, float rpm, float driverDemand, bool combustionEnabled,
        bool engineCaught, bool cranking, float idleTarget, float ectC,
        bool drivelineCoupled = false)
    {
        // --- RPM rate of change (filtered) ---
        if (dt > 0f)
        {
            // The first sample after a Reset gives a rate of zero, not a spike from a stale
            // prevRpm.
            float rawRate = hasPrevRpm ? (rpm - prevRpm) / dt : 0f;
            // Exponential smoothing that does not depend on dt. At dt 0.01 and tau 0.08, alpha is
            // about 0.118.
            float alpha = 1f - Mathf.Exp(-dt / RPM_RATE_TAU_S);
            rpmRate = Mathf.Lerp(rpmRate, rawRate, alpha);
            prevRpm = rpm;
            hasPrevRpm = true;
        }

        // --- Cranking: no idle control ---
        if (!combustionEnabled || !engineCaught)
        {
            idleIntegral = 0f; idleAirflowCorrection = 0f;
            dashpotAirflow = 0f; antiStallAirflow = 0f;
            dfcoActive = false; dfcoArmed = false; dfcoTimer = 0f;
            coastDown = false; coastStallTimer = 0f; CoastDownHold = false;

            // Only add a small fixed cranking airflow beyond the base.
            float ambientIdleLocal = config.idleClosedLoopEnabled ? idleAirflowBase : config.idleOpenLoopAirflow;
            // The cranking air is the base plus 0.05, held within 0.06 to 0.20. With no cranking
            // and no combustion, only the driver demand passes through.
            float crankExtra = cranking ? Mathf.Clamp(ambientIdleLocal + IDLE_ENTRY_THRESHOLD, 0.06f, 0.20f) : 0f;

            finalThrottleCmd = Mathf.Max(driverDemand, crankExtra);
            lastDriverDemand = driverDemand;
            return finalThrottleCmd;
        }

        // --- DFCO check (BEFORE coast-down: fuel-off coasting is overrun, not
        // throttle-driven coast-down, and must not be flagged CoastDownHold) ---
        if (driverDemand > IDLE_ENTRY_THRESHOLD)
            dfcoArmed = true;

        float cutThreshold = idleTarget + OVERRUN_CUT_RPM_OFFSET;
        float resumeThreshold = idleTarget + DFCO_RESUME_RPM_OFFSET;

        bool coldInhibited = ectC < config.dfcoMinECT_C;
        DfcoColdInhibited = coldInhibited;
        // Overrun needs exactly zero pedal, RPM above idle plus 400, a pedal press since the last
        // resume, and a warm engine.
        bool overrunCondition = driverDemand == 0f && rpm > cutThreshold && dfcoArmed && !coldInhibited;

        if (overrunCondition && !dfcoActive)
        {
            dfcoTimer += dt;
            if (dfcoTimer >= config.dfcoDelay_s)
            {
                dfcoActive = true;
                dfcoTimer = 0f;
            }
        }
        else if (!overrunCondition)
        {
            // Any break in the overrun condition restarts the delay, so only an uninterrupted
            // dfcoDelay_s arms the cut.
            dfcoTimer = 0f;
        }

        if (dfcoActive)
        {
            // Lead-by-projected-rate resume
            if (driverDemand > 0f || coldInhibited || rpm < resumeThreshold
                || rpm + rpmRate * DFCO_RESUME_LEAD_S < resumeThreshold)
            {
                // Clearing dfcoArmed means another cut needs a fresh pedal press above 5%.
                dfcoActive = false; dfcoArmed = false; dfcoTimer = 0f;
            }
        }

        // --- Driver demand (DFCO silences it for idle control purposes) ---
        float effectiveDemand = dfcoActive ? 0f : driverDemand;

        // --- Coast-down hold gate ---
        if (effectiveDemand >= IDLE_ENTRY_THRESHOLD)
        {
            coastDown = true;
            coastStallTimer = 0f;
        }
        else if (coastDown)
        {
            if (rpm <= idleTarget + IDLE_CAPTURE_WINDOW_RPM)
            {
                coastDown = false;  // entered the correctable window under own power
            }
            else if (!drivelineCoupled)
            {
                // Free-revving release: sustained crawl below the stall guard
                coastStallTimer = rpmRate > -COAST_MIN_FALL_RPM_S
                    ? coastStallTimer + dt : 0f;
                if (coastStallTimer > COAST_STALL_HOLD_S)
                    coastDown = false;  // below stall guard: recover the engine
            }
        }

        // --- Coast-down pass-through ---
        bool coastDownActive = coastDown && effectiveDemand < IDLE_ENTRY_THRESHOLD;
        CoastDownHold = coastDownActive;

        float entryThreshold = idleTarget + IDLE_EXIT_RPM_OFFSET;
        bool inIdleRegion = effectiveDemand < IDLE_ENTRY_THRESHOLD && rpm < entryThreshold;

        // --- PID and air control ---
        bool cl = config.idleClosedLoopEnabled;
        float ambientIdle = cl ? idleAirflowBase : config.idleOpenLoopAirflow;

        if (dfcoActive)
        {
            // Air is held at its integrated value during the cut, so the correction is already in
            // place when fuel resumes.
            idleAirflowCorrection = cl ? idleIntegral : 0f;
        }
        else if (!cl)
        {
            // This is a first-order decay at about 2/s, which assumes small dt. A dt above 0.5 s
            // would flip the sign.
            idleIntegral *= 1.0f - dt * 2.0f;
            idleAirflowCorrection = 0f;
        }
        else if (coastDownActive)
        {
            // Hold last correction through the coast-down
            idleAirflowCorrection = idleIntegral;
        }
        else if (inIdleRegion)
        {
            float error = idleTarget - rpm;
            float proportional = error * config.idleKp;
            // The upper integral bound grows with the idle target; the lower bound stays at the
            // configured clamp.
            float dynamicClamp = Mathf.Max(config.idleIntegralClamp, idleTarget * 0.00005f);
            idleIntegral += error * config.idleKi * dt;
            idleIntegral = Mathf.Clamp(idleIntegral, -config.idleIntegralClamp, dynamicClamp);

            float derivative = Mathf.Clamp(-rpmRate * config.idleKd, -D_TERM_CLAMP, D_TERM_CLAMP);

            float dynamicMaxClamp = Mathf.Max(0.15f, idleTarget * 0.00005f);
            idleAirflowCorrection = proportional + idleIntegral + derivative;
            idleAirflowCorrection = Mathf.Clamp(idleAirflowCorrection, -0.15f, dynamicMaxClamp);

            // Set-point adaptation: base settles toward the plateau the
            // integrator holds. Upper cap 0.6.
            if (Mathf.Abs(error) < 50f && Mathf.Abs(proportional) < 0.01f)
            {
                float settled = ambientIdle + idleAirflowCorrection;
                // The base ceiling rises with the idle target above 1500 rpm. At target 3500 it is
                // 0.15 + 2000*0.00005 = 0.25.
                float baseMax = Mathf.Clamp(0.15f + (idleTarget - IDLE_EXIT_RPM_OFFSET) * 0.00005f, 0.15f, 0.6f);
                idleAirflowBase = Mathf.Lerp(idleAirflowBase, settled, dt * IDLE_BLEND_RANGE);
                idleAirflowBase = Mathf.Clamp(idleAirflowBase, 0.02f, baseMax);
            }
        }
        else if (effectiveDemand < 0.1f)
        {
            // Blend zone
            float blendFactor = 1f - (effectiveDemand - IDLE_ENTRY_THRESHOLD) / IDLE_ENTRY_THRESHOLD;
            blendFactor = Mathf.Clamp01(blendFactor);
            idleIntegral *= 1.0f - dt * 2.0f * (1f - blendFactor);
            idleAirflowCorrection *= blendFactor;

            // Below idle target and the PID has decayed: inject air proportional
            // to the RPM deficit so deceleration doesn't kill the engine.
            if (rpm < idleTarget)
            {
                float decelAssist = (idleTarget - rpm) * config.idleKp * blendFactor;
                idleAirflowCorrection = Mathf.Max(idleAirflowCorrection, decelAssist);
            }
        }
        else
        {
            idleIntegral *= 1.0f - dt * 2f;
            idleAirflowCorrection *= 1.0f - dt * 5f;
        }

        // --- Dashpot ---
        if (driverDemand < lastDriverDemand - IDLE_ENTRY_THRESHOLD)
            dashpotAirflow = Mathf.Max(dashpotAirflow, lastDriverDemand * 0.3f);
        dashpotAirflow = Mathf.Max(0f, dashpotAirflow - DASHPOT_DECAY_RATE * dt);

        // --- Anti-stall ---
        if (config.idleAntiStallEnabled)
        {
            float stallThreshold = idleTarget * ANTI_STALL_IDLE_FRACTION;
            if (rpm < stallThreshold && combustionEnabled)
            {
                // Air rises linearly with the shortfall below 70% of the target, reaching 0.15 at
                // zero rpm.
                float deficit = (stallThreshold - rpm) / stallThreshold;
                antiStallAirflow = deficit * 0.15f;
            }
            else
            {
                antiStallAirflow *= 1.0f - dt * 10f;
            }
        }
        else
        {
            antiStallAirflow = 0f;
        }

        // --- Final command ---
        float pidAirflow = ambientIdle + idleAirflowCorrection;

        // The pedal fills the remaining range above the idle air, so full demand reaches 1 no
        // matter what the idle air is.
        float idleBlendFactor = effectiveDemand * (1f - pidAirflow);

        finalThrottleCmd = pidAirflow + idleBlendFactor + dashpotAirflow + antiStallAirflow;
        finalThrottleCmd = Mathf.Clamp01(finalThrottleCmd);

        lastDriverDemand = driverDemand;
        return finalThrottleCmd;
    }

    public string GetStatusString()
    {
        return $"Mode: {(config.idleClosedLoopEnabled ? "CLOSED LOOP" : "OPEN LOOP")}\n" +
               $"Idle Base: {AirflowBase:F3}\n" +
               $"Idle Correction: {idleAirflowCorrection:F3}\n" +
               $"Dashpot: {dashpotAirflow:F3}\n" +
               $"Anti-Stall: {antiStallAirflow:F3}\n" +
               $"RPM Rate: {rpmRate:F0}/s\n" +
               $"DFCO: {(dfcoActive ? "ACTIVE" : (DfcoPending ? $"pending {DfcoCountdown_s:F2}s" : (DfcoColdInhibited ? "cold-inhibited" : "off")))}\n" +
               $"Coast-down hold: {(CoastDownHold ? "ON" : "off")}\n" +
               $"Final Cmd: {finalThrottleCmd:F3}";
    }
}
