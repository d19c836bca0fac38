/*
 * Advances a turbocharger one step per Update call and returns compressor outlet pressure in kPa,
 * or the given barometric pressure unchanged when there is no turbo. Each step first decides
 * venting: a latched blow-off valve when a BOV type is set, otherwise a surge train that fires
 * once per throttle lift and fades out. It then sets wastegate opening from outlet pressure,
 * balances turbine power against compressor load, friction and vent drag to integrate shaft speed,
 * and moves outlet pressure toward a target that rises with the square of shaft speed, or toward
 * atmosphere while venting. The getters read state left by the last Update, and Reset restores the
 * start values.
 */
using UnityEngine;

/// <summary>
/// Turbine-coupled turbo model: exhaust flow → turbine (AR map width) → shaft speed → compressor.
/// On a throttle lift either a latched BOV or a self-decaying surge train vents the charge
/// and drags the shaft down.
/// </summary>
public class TurboSimulation
{
    private readonly ForcedInduction forcedInduction;

    /// <summary>
    /// Starts at the 50 rad/s floor, about 477 RPM, which the clamp in Update also keeps as a
    /// minimum.
    /// </summary>
    private float shaftSpeed_rads = MIN_SHAFT_SPEED_RADS;
    private float outletPressure_bar = atmosphericPressure_bar;
    private float wastegateOpenFraction;

    private bool bovOpen;
    private float ventStartGauge_bar;
    private bool surgeActive;
    /// <summary>
    /// Limits surge to one train per throttle lift; it is re-armed only once throttle rises above
    /// 0.3.
    /// </summary>
    private bool surgeArmed = true;
    private float surgeEnergy;
    private float surgeIntensity;

    /// <summary>
    /// This fixed value is used for start and reset pressure, pressure-ratio normalisation and the
    /// boost and vent getters, while Update otherwise measures against atmBar derived from the
    /// barometric input.
    /// </summary>
    private const float atmosphericPressure_bar = 1.013f;
    private const float MIN_SHAFT_SPEED_RADS = 50f;

    private const float BEARING_FRICTION_COEFF = 1.5e-6f;
    private const float CHURN_FRICTION_COEFF = 4.0e-5f;
    /// <summary>
    /// Churn drag is at full strength with zero exhaust flow and disappears at 0.004 kg/s or more.
    /// </summary>
    private const float CHURN_FLOW_NORM_KPS = 0.004f;

    private const float CP_AIR = 1005f;
    private const float GAMMA_EXP = 0.2857f;
    /// <summary>
    /// Besides smoothing outlet pressure, this constant also scales turbineAR in the velocity-ratio
    /// term.
    /// </summary>
    private const float CHARGE_PIPE_TAU_S = 0.08f;

    /// <summary>
    /// A lift is throttle below 0.2 with more than 0.12 bar gauge; release needs throttle above
    /// 0.3, so the band between them holds the current state.
    /// </summary>
    private const float BOV_THROTTLE_MAX = 0.2f;
    private const float BOV_MIN_GAUGE_BAR = 0.12f;
    private const float BOV_VENT_TAU_S = 0.22f;
    private const float SURGE_VENT_TAU_S = 0.2f;

    private const float BOV_DRAG_COEFF = 2.0e-5f;
    private const float SURGE_DRAG_COEFF = 8.0e-5f;

    private const float SURGE_RISE_TAU_S = 0.05f;
    private const float SURGE_FALL_TAU_S = 0.35f;
    private const float SURGE_MIN_CAP_GAUGE_BAR = 0.05f;
    private const float SURGE_TRAIN_TAU_S = 0.6f;

    public TurboSimulation(ForcedInduction fi)
    {
        forcedInduction = fi;
    }

    /// <summary>
    /// Maps rotor inertia linearly from 190,000 RPM at 1e-5 kg·m² down to 90,000 RPM at 1e-3 or
    /// more; the 1e-4 fallback gives s ≈ 0.091 and about 180,900 RPM.
    /// </summary>
    private float MaxShaftSpeed_rads()
    {
        float s = Mathf.InverseLerp(1e-5f, 0.001f,
            forcedInduction != null ? forcedInduction.turboInertia_kgm2 : 1e-4f);
        float maxRpm = Mathf.Lerp(190000f, 90000f, s);
        return maxRpm * Mathf.PI * 2f / 60f;
    }

    public float Update(float rpm, float exhaustFlow_kps, float wastegateDuty,
                        float throttle01, float baroKPa, float dt)
    {
        if (forcedInduction == null || !forcedInduction.HasTurbo())
            return baroKPa;

        // 101.3 kPa maps to exactly 1.0 bar here, not to the 1.013 constant.
        float atmBar = baroKPa / 101.3f;
        // Both floors keep the ceiling and wastegate spring at least 0.05 bar above atmosphere,
        // and the spring never exceeds the ceiling.
        float boostCeiling_bar = Mathf.Max(forcedInduction.maxBoost_bar, atmBar + 0.05f);
        float wastegateCalibratedBar = Mathf.Clamp(forcedInduction.wastegateSpring_bar,
                                                    atmBar + 0.05f, boostCeiling_bar);

        // Uses the outlet pressure from the previous step, since it is updated only at the end of
        // this method.
        float dischargeGauge = outletPressure_bar - atmBar;
        bool chargeLifted = throttle01 < BOV_THROTTLE_MAX
                            && dischargeGauge > BOV_MIN_GAUGE_BAR;

        if (forcedInduction.bovType != default(ForcedInduction.BOVType))
        {
            // The starting gauge is captured only on the edge where the valve opens, so
            // GetVentNorm measures against the pressure at the moment of lift.
            if (chargeLifted && !bovOpen)
                ventStartGauge_bar = dischargeGauge;
            if (chargeLifted) bovOpen = true;
            else if (throttle01 > BOV_THROTTLE_MAX + 0.1f) bovOpen = false;
        }
        else
        {
            // Surge model.
            float shaftNorm = shaftSpeed_rads / MaxShaftSpeed_rads();
            // Example: ceiling 2.0 bar, atmBar 1.0, shaftNorm 0.5 gives PR ≈ 1.974 and Ps_inlet ≈
            // 0.25 × 0.974 ≈ 0.24.
            float PR = boostCeiling_bar / atmosphericPressure_bar;
            float Ps_inlet = atmBar * shaftNorm * shaftNorm * (PR - 1f);

            if (chargeLifted && !surgeActive && surgeArmed)
            {
                surgeActive = true;
                surgeArmed = false;
                surgeEnergy = 1f;
                ventStartGauge_bar = dischargeGauge;
            }
            if (throttle01 > BOV_THROTTLE_MAX + 0.1f)
            {
                surgeActive = false;
                surgeArmed = true;
            }
            else if (surgeActive && (Ps_inlet < SURGE_MIN_CAP_GAUGE_BAR
                                     || surgeEnergy < SURGE_MIN_CAP_GAUGE_BAR))
            {
                // The train also ends once surgeEnergy, which decays with a 0.6 s time constant,
                // drops below 0.05, about 1.8 s after it starts.
                surgeActive = false;
            }

            surgeEnergy *= Mathf.Exp(-dt / SURGE_TRAIN_TAU_S);

            float capGauge = Mathf.Max(0.3f, boostCeiling_bar - atmosphericPressure_bar);
            float surgeTarget = surgeActive
                ? Mathf.Clamp01(Ps_inlet / capGauge) * surgeEnergy
                : 0f;
            // Exponential smoothing with 1 − exp(−dt/τ) keeps the response frame-rate independent;
            // intensity rises fast (0.05 s) and falls slowly (0.35 s).
            float tau = surgeTarget > surgeIntensity ? SURGE_RISE_TAU_S : SURGE_FALL_TAU_S;
            surgeIntensity = Mathf.Lerp(surgeIntensity, surgeTarget, 1f - Mathf.Exp(-dt / tau));
        }

        bool bovVenting = bovOpen && dischargeGauge > 0.02f;
        bool surgeVenting = surgeIntensity > 0.02f;

        // Wastegate opens as outlet pressure exceeds the duty-blended target.
        float wastegateTarget_bar = wastegateCalibratedBar
            + Mathf.Clamp01(wastegateDuty) * (boostCeiling_bar - wastegateCalibratedBar);
        // The wastegate goes from shut to fully open over 0.15 bar above target: target 1.5 bar
        // and outlet 1.575 bar give 0.5.
        wastegateOpenFraction = Mathf.Clamp01((outletPressure_bar - wastegateTarget_bar) / 0.15f);

        // Turbine map (velocity-ratio × AR here instead of A/R).
        float VR = 0.06f + CHARGE_PIPE_TAU_S * forcedInduction.turbineAR;
        float turbineFlow_kps =
            exhaustFlow_kps * (1f - 0.85f * wastegateOpenFraction);
        float U_over_C = turbineFlow_kps / VR;
        float sqrtTerm = 1f + U_over_C * U_over_C;
        // Engine RPM scales turbine work from 600 at 0 RPM to 1150 at 6500 RPM or above.
        float rpmSpool = Mathf.Lerp(600f, 1150f, Mathf.Clamp01(rpm / 6500f));
        float specificWork = 1150f * rpmSpool
            * (1f - Mathf.Pow(1f / sqrtTerm, GAMMA_EXP));

        float turbinePowerW = turbineFlow_kps * specificWork
            * forcedInduction.turbineEfficiency;

        // Compressor load from the current pressure ratio.
        float PR_comp = Mathf.Max(outletPressure_bar / atmBar, 1.0f);
        float ambientTempK = 293f;
        // The compressor load uses the full exhaust flow, not the wastegated turbine flow, and the
        // efficiency is floored at 0.5.
        float compressorPowerW = exhaustFlow_kps * CP_AIR * ambientTempK
            * (Mathf.Pow(PR_comp, GAMMA_EXP) - 1f)
            / Mathf.Max(0.5f, forcedInduction.compressorEfficiency);

        float bearingTorqueNm = BEARING_FRICTION_COEFF * shaftSpeed_rads * shaftSpeed_rads;
        float churnFrac = Mathf.Clamp01(exhaustFlow_kps / CHURN_FLOW_NORM_KPS);
        float churnTorqueNm = (1f - churnFrac) * CHURN_FRICTION_COEFF
            * shaftSpeed_rads * shaftSpeed_rads;

        // A venting BOV takes precedence; surge drag applies only without it and scales with surge
        // intensity.
        float ventDragTorqueNm = 0f;
        if (bovVenting)
            ventDragTorqueNm = BOV_DRAG_COEFF * shaftSpeed_rads * shaftSpeed_rads;
        else if (surgeVenting)
            ventDragTorqueNm = SURGE_DRAG_COEFF * surgeIntensity
                * shaftSpeed_rads * shaftSpeed_rads;

        // The speed floor in the divisor keeps the division finite at low shaft speed.
        float netTorqueNm = (turbinePowerW - compressorPowerW
            - bearingTorqueNm - churnTorqueNm - ventDragTorqueNm)
            / Mathf.Max(shaftSpeed_rads, MIN_SHAFT_SPEED_RADS);

        shaftSpeed_rads += netTorqueNm / Mathf.Max(forcedInduction.turboInertia_kgm2, 1e-5f) * dt;
        shaftSpeed_rads = Mathf.Clamp(shaftSpeed_rads, MIN_SHAFT_SPEED_RADS,
                                       MaxShaftSpeed_rads() * 1.05f);

        // Outlet pressure target rises with the square of the normalised shaft speed.
        float omegaNorm = shaftSpeed_rads / MaxShaftSpeed_rads();
        float PR_limit = boostCeiling_bar / atmosphericPressure_bar;
        float PR_limited = 1f + omegaNorm * omegaNorm * (PR_limit - 1f);
        // Example: omegaNorm 0.5, ceiling 2.0 bar, atmBar 1.0 gives PR_limited ≈ 1.244 and a
        // target of about 1.24 bar.
        float outletTarget_bar = atmBar * PR_limited;

        // Keyed on the latches rather than the venting flags, so pressure keeps decaying toward
        // atmosphere for as long as the BOV or surge stays latched.
        if (bovOpen || surgeActive)
        {
            // Venting decays the outlet pressure toward atmosphere.
            float tauVent = bovOpen ? BOV_VENT_TAU_S : SURGE_VENT_TAU_S;
            outletPressure_bar = Mathf.Lerp(outletPressure_bar, atmBar,
                1f - Mathf.Exp(-dt / tauVent));
        }
        else
        {
            outletPressure_bar = Mathf.Lerp(outletPressure_bar, outletTarget_bar,
                1f - Mathf.Exp(-dt / CHARGE_PIPE_TAU_S));
        }
        outletPressure_bar = Mathf.Clamp(outletPressure_bar, atmBar, boostCeiling_bar);
        return outletPressure_bar * 101.3f;
    }

    public float GetCurrentBoost_bar()
    {
        // Measured against the fixed 1.013 bar, not the barometric pressure last passed to Update.
        return Mathf.Max(0f, outletPressure_bar - atmosphericPressure_bar);
    }

    public float GetTurboSpeed_rpm() { return shaftSpeed_rads * 60f / (2f * Mathf.PI); }
    public float GetCompressorOutlet_kPa() { return outletPressure_bar * 101.3f; }

    public float GetWastegateOpenFraction() { return wastegateOpenFraction; }
    public bool IsWastegateActive() { return wastegateOpenFraction > 0.05f; }
    /// <summary>
    /// Only the blow-off valve counts here; surge venting is reported through GetSurgeIntensity.
    /// </summary>
    public bool IsVenting() { return bovOpen && outletPressure_bar - atmosphericPressure_bar > 0.02f; }

    public float GetVentNorm()
    {
        if (ventStartGauge_bar < 0.01f) return 0f;
        if (!IsVenting() && surgeIntensity <= 0.02f) return 0f;
        // Fraction of the lift-time gauge still present: a 0.8 bar start with 0.4 bar remaining
        // gives 0.5.
        return Mathf.Clamp01((outletPressure_bar - atmosphericPressure_bar) / ventStartGauge_bar);
    }

    public float GetVentStartGauge_bar() { return ventStartGauge_bar; }

    public float GetSurgeIntensity()
    {
        return surgeIntensity > 0.02f ? surgeIntensity : 0f;
    }

    public float GetSurgeRateHz()
    {
        float spoolNorm = Mathf.InverseLerp(1e-5f, 0.001f,
            forcedInduction != null ? forcedInduction.turboInertia_kgm2 : 1e-4f);
        float shaftNorm = shaftSpeed_rads / MaxShaftSpeed_rads();
        // Example: 1e-4 kg·m² inertia (spoolNorm ≈ 0.091) at half shaft speed gives 28.4 × 0.675 ≈
        // 19 Hz.
        float tau = SURGE_FALL_TAU_S + 0.65f * shaftNorm;
        return Mathf.Lerp(30f, 12f, spoolNorm) * tau;
    }

    public float GetShaftSpeedNorm()
    {
        if (forcedInduction == null || !forcedInduction.HasTurbo()) return 0f;
        return Mathf.Clamp01(shaftSpeed_rads / MaxShaftSpeed_rads());
    }

    /// <summary>
    /// surgeArmed returns to true so the first lift after a reset can start a surge train.
    /// </summary>
    public void Reset()
    {
        outletPressure_bar = atmosphericPressure_bar;
        shaftSpeed_rads = MIN_SHAFT_SPEED_RADS;
        wastegateOpenFraction = 0f;
        bovOpen = false;
        ventStartGauge_bar = 0f;
        surgeActive = false;
        surgeArmed = true;
        surgeEnergy = 0f;
        surgeIntensity = 0f;
    }
}
