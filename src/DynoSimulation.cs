using UnityEngine;

/// <summary>
/// Eddy current dynamometer simulation with Manual, RPMHold and Ramp load control.
/// All modes are causal (no input reading, purely state-based).
/// </summary>
public class DynoSimulation
{
    // --- Legacy enum (kept for backward compatibility) ---

    public enum LoadMode { InertiaOnly, FixedTorque, SpeedBased, PowerBased }

    // --- New control modes ---

    public enum DynoControlMode
    {
        /// <summary>
        /// Excitation is kept only in Manual mode; the other two modes overwrite it every Update.
        /// </summary>
        Manual,     // User sets excitation directly (float 0-1)
        RPMHold,    // PID controller holds target RPM by adjusting excitation
        Ramp        // Ramps RPM up at constant rate while holding load
    }

    // --- Eddy Current Brake Parameters ---
    public float couplingCoefficient = 10f;       // k parameter (quadratic rule)
    public float hysteresisCoefficient = 1200f;   // k_hyst (constant friction Nm)
    public float fieldSaturation = 1f;            // B_sat max torque scale (non-linear)
    public float saturationKnee = 0.2f;           // B_knee excitation where saturation curves in
    public float maxTorque_Nm = 2000f;
    public float dynoInertia_kgm2 = 80f;

    // --- Shaft Limits ---
    public float maxRPM = 12000f;

    // --- Parasitic Losses ---
    public float bearingFriction_Nm = 2f;       // Constant bearing friction
    public float viscousDamping_Nms = 0.08f;    // Viscous friction coefficient

    // --- Road Load Simulation ---
    public bool roadLoadEnabled = true;
    public float vehicleMass_kg = 1200f;        // Vehicle mass
    public float wheelRadius_m = 0.3f;          // Effective wheel radius
    public float rollingResistanceCoeff = 0.012f; // Tire rolling resistance (Crr)
    public float dragArea_m2 = 0.65f;           // Frontal drag area A*Cd

    // --- Thermal Model ---
    public float thermalMass_JperC = 15000f;    // Brake + cooling mass
    public float coolingCoefficient_WperC = 80f; // Convective cooling
    public float brakeTemp_C { get; private set; } = 25f;
    public float ambientTemp_C = 25f;
    public float maxTemp_C = 600f;              // Thermal derating starts here
    public float derateStartTemp_C = 400f;      // Reduced braking capability

    // --- Output State (read by Dyno Console UI) ---
    public float dynoRPM { get; private set; }
    public float dynoAngularVelocity { get; private set; }
    public float measuredTorque_Nm { get; private set; }
    public float measuredPower_HP { get; private set; }
    public float measuredPower_kW { get; private set; }

    /// <summary>Torque delivered into the dyno drum by the gearbox output.</summary>
    public float drumTorque_Nm { get; private set; }

    public float dampingTorque_Nm { get; private set; }
    public float brakeLoadAtEngine_Nm { get; private set; }
    public float brakeTorque_Nm { get; private set; }
    public float roadLoadTorque_Nm { get; private set; }
    public float excitation { get; private set; }
    public float angularAcceleration { get; private set; }

    // --- Authoritative Control Mode ---
    public DynoControlMode controlMode { get; private set; } = DynoControlMode.Manual;

    // --- Ramp Mode State ---
    public float rampTargetRPM { get; private set; } = 0f;
    public float rampRate_RPMperSec { get; private set; } = 500f;

    // --- RPM Hold Mode State ---
    public float targetRPM { get; private set; } = 3000f;

    // --- Safety ---
    public bool emergencyBrakeCut { get; private set; }

    // --- PID State (only active in RPMHold or Ramp mode) ---
    public float pid_Kp = 0.005f;
    public float pid_Ki = 0.003f;
    public float pid_Kd = 0.002f;
    private float pidIntegral;
    private float pidLastError;
    public bool rampActive { get; private set; }

    /// <summary>
    /// Eddy current braking: a speed-proportional eddy term plus a constant
    /// hysteresis term, both scaling with the square of the saturated field.
    /// Output is capped at maxTorque_Nm and derated when the brake runs hot.
    /// </summary>
    private float CalculateEddyCurrentBrakeTorque()
    {
        // Below 0.1% excitation the brake is off, and this also skips thermal derating.
        if (excitation < 0.001f) return 0f;

        // Calculate non-linear field torque generation ( asymptotic curve )
        float currentFieldTorque = fieldSaturation * (excitation / (excitation + saturationKnee));

        // Calculate power/force generation (quadratic relationship with magnetic field)
        float fieldForceSquared = currentFieldTorque * currentFieldTorque;

        // Sink torque linearly scales with engine/drum angular velocity
        float eddyTorque = couplingCoefficient * fieldForceSquared * dynoAngularVelocity;

        // Hysteresis friction remains constant regardless of speed
        float hysteresisTorque = hysteresisCoefficient * fieldForceSquared;

        // Total generated load
        float totalLoad = eddyTorque + hysteresisTorque;

        // Thermal derating
        float derateFactor = 1f;
        if (brakeTemp_C > derateStartTemp_C)
        {
            // Linear derate from 400 °C to 600 °C: 500 °C gives half capacity, and at 600 °C or
            // above the capacity is zero.
            derateFactor = 1f - Mathf.Clamp01((brakeTemp_C - derateStartTemp_C) / (maxTemp_C - derateStartTemp_C));
        }

        // The cap applies before derating, so a hot brake never reaches maxTorque_Nm.
        return Mathf.Min(totalLoad, maxTorque_Nm) * derateFactor;
    }

    /// <summary>
    /// Frictional damping — gradually brings the dyno to a stop when clutch is open.
    /// Only active when the dyno is MOVING (above 0.01 rad/s).
    /// Represents bearing friction + residual air coupling.
    /// </summary>
    private float CalculateDampingTorque()
    {
        // Only applies when dyno is physically rotating
        if (dynoAngularVelocity < 0.01f) return 0f;

        // Bearing friction (constant when moving)
        float bearingFriction = bearingFriction_Nm;

        // Viscous damping (proportional to speed — molecular friction)
        float viscousDamping = viscousDamping_Nms * dynoAngularVelocity;

        return bearingFriction + viscousDamping;
    }

    /// <summary>
    /// Road load simulation: aerodynamic drag + rolling resistance.
    /// Only applies when road load is enabled and the drum is turning.
    /// Creates a natural speed/torque envelope matching the car's drag curve.
    /// </summary>
    private float CalculateRoadLoadTorque()
    {
        if (!roadLoadEnabled || dynoAngularVelocity < 0.01f) return 0f;

        // Convert dyno angular velocity to vehicle speed (m/s at wheel)
        float wheelLinearSpeed = dynoAngularVelocity * wheelRadius_m;

        // Rolling resistance: F_roll = Crr × m × g, faded in over the first 1 m/s
        // On a dyno, there's no gradient, so cos(θ) = 1
        float rollingForce = rollingResistanceCoeff * vehicleMass_kg * 9.81f * Mathf.Clamp01(wheelLinearSpeed);

        // Aerodynamic drag: F_drag = ½ × ρ × A × Cd × v²
        float dragForce = 0.5f * airDensity_kgm3 * dragArea_m2 * wheelLinearSpeed * wheelLinearSpeed;

        // Total road load force → convert back to drum torque
        float roadForce = rollingForce + dragForce;
        // At 30 m/s with the defaults, drag is about 351 N, so the total is roughly 492 N, or
        // about 148 Nm at the drum.
        return roadForce * wheelRadius_m;
    }

    // --- Road Load Parameters ---
    public float airDensity_kgm3 = 1.2f;         // Air density at sea level

    public void SetRoadLoadEnabled(bool enabled)
    {
        roadLoadEnabled = enabled;
        if (!enabled) roadLoadTorque_Nm = 0f;
    }

     
    /// <summary>
    /// Update thermal model: brake heats up from dissipation, cools from convection.
    /// </summary>
    private void UpdateThermalModel(float dt)
    {
        // Heat generated = brake torque × angular velocity (mechanical power → heat)
        float heatGenerated_W = brakeTorque_Nm * dynoAngularVelocity;

        // Heat dissipated by convection: h × A × ΔT
        float heatDissipated_W = coolingCoefficient_WperC * (brakeTemp_C - ambientTemp_C);

        // Net heat: accumulate (delta temp = Q × dt / thermal_mass)
        float netHeat_W = heatGenerated_W - heatDissipated_W;
        // With the default 15000 J/°C, a 150 kW brake input raises the temperature by about 10 °C
        // per second before cooling.
        float deltaTemp = (netHeat_W / thermalMass_JperC) * dt;

        brakeTemp_C += deltaTemp;
        // Clamped to ambient so the convection term cannot cool the brake below its surroundings.
        brakeTemp_C = Mathf.Max(brakeTemp_C, ambientTemp_C);
    }

    /// <summary>
    /// PID controller: adjusts excitation to hold target RPM.
    /// Error = Actual RPM - Target RPM
    /// Positive error (too fast) → increase excitation → more braking
    /// Negative error (too slow) → decrease excitation → less braking
    /// </summary>
    private float RunPID(float currentRPM, float targetRPM_pid, float dt)
    {
        float error = currentRPM - targetRPM_pid;

        // Proportional
        float P = pid_Kp * error;

        // Integral (accumulate)
        pidIntegral += error * dt;
        // Anti-windup limits the integral term to ±0.3 of excitation with the default Ki.
        pidIntegral = Mathf.Clamp(pidIntegral, -100f, 100f); // Anti-windup
        float I = pid_Ki * pidIntegral;

        // Derivative (rate of change of error)
        float D = 0f;
        if (dt > 0.0001f)
        {
            // The derivative works on error rather than the measurement, so a change of target
            // produces a spike; ResetPID clears the last error on mode changes.
            D = pid_Kd * (error - pidLastError) / dt;
        }

        pidLastError = error;

        // The output is absolute excitation, not a delta; negative sums clamp to 0, which means no
        // braking.
        return Mathf.Clamp01(P + I + D);
    }

    /// <summary>Reset PID state to prevent windup when starting a new run</summary>
    private void ResetPID()
    {
        pidIntegral = 0f;
        pidLastError = 0f;
    }

    /// <summary>Set which control mode the dyno operates in</summary>
    public void SetControlMode(DynoControlMode mode)
    {
        controlMode = mode;
        // Every mode change clears the PID state so an old integral does not carry into the new
        // mode.
        ResetPID();

        // Also reset ramp state when switching to ramp
        if (mode == DynoControlMode.Ramp)
        {
            rampActive = false;
            rampTargetRPM = 0f;
        }

        Debug.Log($"[Dyno] Control mode: {mode}");
    }

    /// <summary>
    /// Set dyno load excitation directly.
    /// Only applies in Manual mode and while no emergency cut is active (0-1).
    /// This is the PRIMARY control: no load detection, no input signals.
    /// </summary>
    public void SetExcitation(float value)
    {
        // Calls outside Manual mode, or during a cut, are dropped silently rather than queued.
        if (controlMode == DynoControlMode.Manual && !emergencyBrakeCut)
        {
            excitation = Mathf.Clamp01(value);
        }
    }

    /// <summary>Set the target RPM for RPMHold and Ramp modes</summary>
    public void SetTargetRPM(float rpm)
    {
        // Applies only to RPMHold; Ramp follows rampTargetRPM instead.
        targetRPM = Mathf.Clamp(rpm, 0f, maxRPM);
    }

    /// <summary>Set ramp rate in RPM/second (50 to 5000 RPM/s)</summary>
    public void SetRampRate(float rpmPerSec)
    {
        rampRate_RPMperSec = Mathf.Clamp(rpmPerSec, 50f, 5000f);
    }

    /// <summary>Start ramp from current RPM to maxRPM at rampRate</summary>
    public void StartRamp(float startRPM)
    {
        // The ramp advances only in Ramp mode, and SetControlMode(Ramp) clears rampActive again,
        // so set the mode first and then call this.
        rampTargetRPM = startRPM;
        rampActive = true;
        ResetPID();
        Debug.Log($"[Dyno] Ramp started from {startRPM:F0} RPM at {rampRate_RPMperSec:F0} RPM/s");
    }

    //  Stop ramp 
    public void StopRamp()
    {
        rampActive = false;
        Debug.Log($"[Dyno] Ramp stopped");
    }

    /// <summary>Emergency brake cut: immediate load release</summary>
    public void SetEmergencyCut(bool active)
    {
        emergencyBrakeCut = active;
        if (active)
        {
            // Clearing excitation once is not enough; UpdateControlMode keeps forcing it to zero
            // every frame while the cut is active.
            excitation = 0f;
            ResetPID();
            if (rampActive) rampActive = false;
            Debug.Log($"[Dyno] EMERGENCY BRAKE CUT - excitation zeroed");
        }
        else
        {
            Debug.Log($"[Dyno] Emergency cut released");
        }
    }
    
     public float Update(float inputTorque_Nm, float grossInputTorque_Nm, float engineRPM, float engineAngularVelocity, float engineInertia, float gearRatio, bool clutchLocked, bool clutchEngaged, float dt)
    {
        drumTorque_Nm = inputTorque_Nm;
        // The incoming engine velocity is returned unchanged; the dyno never alters the engine
        // speed.
        // Update control mode (PID run, ramp etc.)
        UpdateControlMode(engineRPM, dt);

        // Calculate eddy current braking
        brakeTorque_Nm = CalculateEddyCurrentBrakeTorque();

        // Update thermal model
        UpdateThermalModel(dt);

        // DIRECTLY SET RPM BASED ON ENGINE DURING LOCKED CLUTCH
        if (clutchLocked && gearRatio > 0.001f)
        {
            float effectiveRatio = gearRatio;

            // When locked, the drum is kinematically slaved to the engine: 3000 RPM at a ratio of
            // 3 gives 1000 RPM. Damping and acceleration are not updated on this path.
            dynoRPM = engineRPM / effectiveRatio;
            dynoAngularVelocity = dynoRPM * 2f * Mathf.PI / 60f;

            // Road load torque at the dyno shaft level
            roadLoadTorque_Nm = CalculateRoadLoadTorque();

            // Total resistance at dyno shaft = eddy brake + road load
            float totalDynoResistance = brakeTorque_Nm + roadLoadTorque_Nm;

            // Resistance felt BACK at the engine is divided by the gear ratio
            brakeLoadAtEngine_Nm = totalDynoResistance / effectiveRatio;
        }
        else
        {
            // CLUTCH SLIP LOAD SYNCHRONIZATION (drag engine RPM down to synchronous level or pull dyno up)

            if (clutchEngaged && gearRatio > 0.001f)
            {
                roadLoadTorque_Nm = CalculateRoadLoadTorque();

                // Total resistance felt at the engine during the slip phase = brake + road
                float totalDynoResistance = brakeTorque_Nm + roadLoadTorque_Nm;
                // Brake load reflected to the engine: 600 Nm at the drum through a ratio of 3
                // gives 200 Nm.
                brakeLoadAtEngine_Nm = totalDynoResistance / gearRatio;

                dampingTorque_Nm = CalculateDampingTorque();
                float netTorque = inputTorque_Nm - brakeTorque_Nm - roadLoadTorque_Nm - dampingTorque_Nm;

                // Unlike the locked path, the drum integrates its own speed here, so
                // dynoInertia_kgm2 must be non-zero.
                angularAcceleration = netTorque / dynoInertia_kgm2;
                dynoAngularVelocity = dynoAngularVelocity + (angularAcceleration * dt);

                if (dynoAngularVelocity < 0f)
                {
                    dynoAngularVelocity = 0f;
                }

                dynoRPM = dynoAngularVelocity * 60f / (2f * Mathf.PI);
            }
            else
            {
                // With the clutch not engaged or in neutral the engine sees no brake load, but the
                // drum still coasts down against brake, road load and damping.
                brakeLoadAtEngine_Nm = 0f;
                roadLoadTorque_Nm = CalculateRoadLoadTorque();
                dampingTorque_Nm = CalculateDampingTorque();
                float netTorque = inputTorque_Nm - brakeTorque_Nm - roadLoadTorque_Nm - dampingTorque_Nm;

                angularAcceleration = netTorque / dynoInertia_kgm2;
                dynoAngularVelocity = dynoAngularVelocity + (angularAcceleration * dt);

                if (dynoAngularVelocity < 0f)
                {
                    dynoAngularVelocity = 0f;
                }

                dynoRPM = dynoAngularVelocity * 60f / (2f * Mathf.PI);
            }
        }

        // The clamp also catches the locked path, where dynoRPM comes straight from engine RPM.
        if (dynoRPM > maxRPM)
        {
            dynoRPM = maxRPM;
            dynoAngularVelocity = maxRPM * 2f * Mathf.PI / 60f;
        }

        if (engineAngularVelocity > 1f && gearRatio > 0.001f)
        {
            // Calculate power purely from the gross engine side (high-side inertia shaft measurement)
            // so that we report the actual dyno shaft power before the loss through the load system
            float wLowSideNet = engineAngularVelocity / gearRatio;
            // Power uses drum speed times gross torque, so it excludes clutch slip losses.
            // Example: 300 rad/s, ratio 3, 200 Nm gives 100 rad/s × 200 = 20 kW.
            measuredPower_kW = (grossInputTorque_Nm * wLowSideNet) / 1000f;
            measuredPower_HP = measuredPower_kW * 1.34102f; // kW to horsepower conversion factor
            // Dividing by engine speed turns this into engine-side torque, which is gross torque
            // divided by the ratio.
            measuredTorque_Nm = (measuredPower_kW * 1000f) / engineAngularVelocity;
        }
        else
        {
            measuredPower_kW = 0f;
            measuredPower_HP = 0f;
            measuredTorque_Nm = 0f;
        }

        return engineAngularVelocity;
    }

    /// <summary>Run the control mode logic before physics</summary>
    private void UpdateControlMode(float engineRPM, float dt)
    {
        // Emergency brake cut overrides everything
        if (emergencyBrakeCut)
        {
            excitation = 0f;
            return;
        }

        switch (controlMode)
        {
            case DynoControlMode.Manual:
                // excitation set directly by user via SetExcitation.
                // No override needed here.
                break;

            case DynoControlMode.RPMHold:
                // PID control: adjust excitation to keep RPM at target
                excitation = RunPID(engineRPM, targetRPM, dt);
                break;

            case DynoControlMode.Ramp:
                if (rampActive)
                {
                    // Advance ramp target RPM
                    rampTargetRPM += rampRate_RPMperSec * dt;

                    // If reached max RPM, stop ramp
                    if (rampTargetRPM > maxRPM)
                    {
                        rampTargetRPM = maxRPM;
                        rampActive = false;
                        Debug.Log($"[Dyno] Ramp reached max RPM");
                    }

                    // PID holds the ramped target
                    excitation = RunPID(engineRPM, rampTargetRPM, dt);
                }
                else
                {
                    excitation = 0f;
                }
                break;
        }
    }

    /// <summary>Set load mode and setting</summary>
    [System.Obsolete("Use SetControlMode + SetExcitation instead")]
    public void SetLoad(LoadMode mode, float setting)
    {
        if (mode == LoadMode.InertiaOnly)
        {
            SetControlMode(DynoControlMode.Manual);
            SetExcitation(0f);
        }
        else if (mode == LoadMode.FixedTorque)
        {
            SetControlMode(DynoControlMode.Manual);
            // Treats the torque setting as a linear share of maxTorque_Nm, although the real brake
            // torque is nonlinear in excitation.
            SetExcitation(Mathf.Clamp01(setting / maxTorque_Nm));
        }
        else
        {
            // Legacy modes - treat as user excitation
            SetControlMode(DynoControlMode.Manual);
            SetExcitation(Mathf.Clamp01(setting / maxTorque_Nm));
        }
    }

    // Legacy property accessors for backward compatibility
    public LoadMode loadMode
    {
        get => excitation < 0.001f ? LoadMode.InertiaOnly : LoadMode.FixedTorque;
        // The setter is empty, so assigning this property has no effect.
        set { }
    }

    public float loadSetting
    {
        get => excitation * maxTorque_Nm;
        set => SetExcitation(value / maxTorque_Nm);
    }

    public void ResetBrakeTemperature()
    {
        brakeTemp_C = ambientTemp_C;
    }

    /// <summary>Get clear control mode description for UI display</summary>
    public string GetControlModeDescription()
    {
        switch (controlMode)
        {
            case DynoControlMode.Manual:
                return $"MANUAL {excitation * 100f:F0}%";
            case DynoControlMode.RPMHold:
                return $"HOLD {targetRPM:F0} RPM";
            case DynoControlMode.Ramp:
                return rampActive ? $"RAMP {rampTargetRPM:F0}/{rampRate_RPMperSec:F0}" : $"RAMP READY {rampRate_RPMperSec:F0}/s";
            default:
                return "UNKNOWN";
        }
    }

    public void Reset()
    {
        // Unlike SetEmergencyCut, this also clears the cut; controlMode, targetRPM and ramp rate
        // are kept.
        dynoRPM = 0f;
        dynoAngularVelocity = 0f;
        measuredTorque_Nm = 0f;
        drumTorque_Nm = 0f;
        measuredPower_HP = 0f;
        measuredPower_kW = 0f;
        brakeTorque_Nm = 0f;
        roadLoadTorque_Nm = 0f;
        brakeTemp_C = ambientTemp_C;
        excitation = 0f;
        angularAcceleration = 0f;
        emergencyBrakeCut = false;
        rampActive = false;
        rampTargetRPM = 0f;
        ResetPID();
    }
}
