using UnityEngine;

/// <summary>
/// Connects clutch, gearbox and dyno each step; the three component fields must be set before Step,
/// GetTotalInertia or Reset is called.
/// </summary>
public class DrivetrainPhysics
{
    public ClutchSimulation clutch;
    public GearboxSimulation gearbox;
    public DynoSimulation dyno;

    /// <summary>Gear index passed in the last Step call.</summary>
    private int lastKnownGear;

    /// <summary>
    /// Calculate total engine-side inertia.
    /// Reflected gearbox + dyno inertia is added only when a gear is selected,
    /// the clutch is not fully open and the clutch is locked.
    /// </summary>
    public float GetTotalInertia(float engineInertia, float flywheelInertia, float engineRPM, float clutchPosition, int currentGear)
    {
        float total = engineInertia; // Base engine + flywheel

        // Fully open: no gearbox reflected inertia
        if (clutchPosition > 0.95f) return total;

        // Neutral: no gear reflected
        if (currentGear == 0) return total;

        // Only apply reflected gearbox inertia when the clutch is locked.
        if (clutch.currentState != ClutchSimulation.ClutchState.Locked) return total;

        // Dyno inertia is reflected through the gear, so it loads the engine only while the clutch
        // is locked in gear.
        float reflected = gearbox.CalculateReflectedInertia(dyno.dynoInertia_kgm2, currentGear);
        total += reflected;

        return total;
    }

    public float Step(float engineTorque, float engineGrossTorque, float engineRPM, float engineAngularVelocity, float engineInertia, float clutchPosition, int currentGear, float dt)
    {
        // Stored so that GetBrakeLoadTorque, which takes no gear argument, can tell when neutral
        // is selected.
        lastKnownGear = currentGear;

        // The clutch's output side speed is derived from the dyno drum through the gear ratio, not
        // tracked on its own.
        float inputRPM = gearbox.CalculateInputRPM(dyno.dynoRPM, currentGear);

        // Inertia-weighted blend of engine torque and dyno brake load as seen at the clutch
        float clutchInputTorque = engineGrossTorque;
        if (currentGear != 0)
        {
            float reflectedInertia = gearbox.CalculateReflectedInertia(dyno.dynoInertia_kgm2, currentGear);
            float brakeLoad = dyno.brakeLoadAtEngine_Nm;
            float combinedInertia = engineInertia + reflectedInertia;
            if (combinedInertia > 0.0001f)
            {
                // Inertia-weighted average: a heavy reflected side makes the clutch see mostly
                // engine torque, a light one mostly the brake load. Example: engine 0.2, reflected
                // 0.8, engine torque 200, brake 100 gives (160+20)/1.0 = 180 Nm.
                clutchInputTorque = (reflectedInertia * engineGrossTorque + engineInertia * brakeLoad) / combinedInertia;
            }
        }

        float clutchOutputTorque = clutch.CalculateTransferredTorque(clutchInputTorque, clutchPosition, engineRPM, inputRPM, dt);
        gearbox.UpdateInputShaft(clutchOutputTorque, currentGear, dyno.dynoRPM, dt);

        // Gearbox output torque multiplied by ratio (0 if neutral/clutch open)
        float gearboxOutputTorque = gearbox.CalculateOutputTorque(clutchOutputTorque, currentGear);
        // Ideal drive torque from the gross engine torque, ignoring clutch slip; the dyno uses it
        // for power readings.
        float diffTorque = currentGear != 0 ? gearbox.CalculateOutputTorque(engineGrossTorque, currentGear) : 0f;
        bool clutchLocked = clutch.currentState == ClutchSimulation.ClutchState.Locked;
        // The clutch counts as engaged below 20% pedal position
        bool clutchEngaged = clutchPosition < 0.2f;
        // Neutral passes a ratio of 0, which makes the dyno skip both its locked path and its
        // power measurement.
        float curGearRatio = currentGear == 0 ? 0f : gearbox.GetCurrentRatio(currentGear);

        // Dyno computes actual RPM, damping, brake load
        return dyno.Update(gearboxOutputTorque, diffTorque, engineRPM, engineAngularVelocity, engineInertia, curGearRatio, clutchLocked, clutchEngaged, dt);
    }

    public ClutchSimulation.ClutchState GetClutchState() => clutch.currentState;
    public float GetCurrentGearRatio(int gear) => gearbox.GetCurrentRatio(gear);
    public float GetDynoRPM() => dyno.dynoRPM;
    public float GetMeasuredPowerHP() => dyno.measuredPower_HP;
    public float GetMeasuredTorqueNm() => dyno.measuredTorque_Nm;

    /// <summary>
    /// Returns brakeLoadAtEngine_Nm only when the dyno is firmly connected.
    /// 
    /// CRITICAL: Returns 0 when in neutral (currentGear == 0), because the gearbox
    /// is entirely disconnected from the engine. Without this check, stale brake
    /// load from the last gear would phantom-transmit through the drivetrain,
    /// breaking clutch detection and RPM synchronization.
    /// </summary>
    public float GetBrakeLoadTorque()
    {
        // Neutral disables the drivetrain entirely — no phantom brake load
        if (lastKnownGear == 0) return 0f;

        // While slipping, the engine feels the clutch's own transferred torque rather than the
        // dyno load.
        if (clutch.currentState == ClutchSimulation.ClutchState.Open) return 0f;
        if (clutch.currentState == ClutchSimulation.ClutchState.Slipping)
            return clutch.lastTransferredTorque;
        return dyno.brakeLoadAtEngine_Nm;
    }

    /// <summary>
    /// Set dyno control mode. This is the primary control path for dyno testing.
    /// Manual = fixed excitation %, RPMHold = PID to keep RPM constant,
    /// Ramp = PID ramping up at rampRate.
    /// </summary>
    public void SetDynoMode(DynoSimulation.DynoControlMode mode)
        => dyno?.SetControlMode(mode);

    /// <summary>
    /// Set dyno excitation level. In Manual mode: fixed magnetic strength (0-1).
    /// </summary>
    public void SetDynoExcitation(float excitation)
        => dyno?.SetExcitation(excitation);

    /// <summary>Set target RPM for RPMHold or Ramp mode.</summary>
    public void SetDynoTargetRPM(float rpm)
        => dyno?.SetTargetRPM(rpm);

    /// <summary>Set ramp rate in RPM/second.</summary>
    public void SetDynoRampRate(float rpmPerSec)
        => dyno?.SetRampRate(rpmPerSec);

    /// <summary>Enable/disable road load simulation.</summary>
    public void SetDynoRoadLoad(bool enabled)
        => dyno?.SetRoadLoadEnabled(enabled);

    /// <summary>Emergency brake cut: immediate load release.</summary>
    public void SetDynoEmergencyCut(bool active)
        => dyno?.SetEmergencyCut(active);

    // --- Legacy compatibility ---

    [System.Obsolete("Use SetDynoMode + SetDynoExcitation instead")]
    public void SetDynoLoad(DynoSimulation.LoadMode mode, float setting)
        => dyno?.SetLoad(mode, setting);

    public void UpdateClutchTemperature(float ambientTemp_C, float dt)
    {
        clutch?.UpdateTemperature(ambientTemp_C, dt);
    }

    /// <summary>
    /// The clutch resets wear and temperature too, so a reset also clears accumulated damage.
    /// </summary>
    public void Reset()
    {
        clutch.Reset();
        gearbox.Reset();
        dyno.Reset();
    }
}
