using UnityEngine;

/// <summary>
/// Couples engine and gearbox through a friction clutch with three states; slipping produces heat
/// and wear, and wear in turn lowers the friction capacity.
/// </summary>
public class ClutchSimulation
{
    private Clutch clutch;
    private float ambientTemperature_C;
    private ThermalManager thermalManager;

    // Per-clutch internal temperature state (used when no ThermalManager is assigned)
    private float internalTemperature_C;

    public enum ClutchState { Open, Slipping, Locked }
    public ClutchState currentState { get; private set; }
    public float wear { get; private set; }
    public float lastTransferredTorque { get; private set; }

    /// <summary>
    /// Reads the ThermalManager value when one is set, so the internal temperature goes stale while
    /// a manager is assigned.
    /// </summary>
    public float temperature_C
    {
        get
        {
            if (thermalManager != null)
            {
                return thermalManager.ClutchTemp_C;
            }
            return internalTemperature_C;
        }
    }

    // Track the sign of engineRPM - gearboxRPM across frames for bite-through detection
    private float _prevSignedDeltaRPM;

    public ClutchSimulation(Clutch clutchComponent, float ambientTemp_C = 20f)
    {
        clutch = clutchComponent;
        ambientTemperature_C = ambientTemp_C;
        internalTemperature_C = ambientTemp_C;
    }

    /// <summary>
    /// Assign ThermalManager. When set, clutch temperature is taken from the
    /// centralized thermal manager instead of the per-clutch internal simulation.
    /// </summary>
    public void SetThermalManager(ThermalManager manager)
    {
        thermalManager = manager;
    }

    public float CalculateTransferredTorque(float engineTorque, float clutchPosition, float engineRPM, float gearboxRPM, float dt)
    {
        // Above 95% pedal the clutch transmits nothing; clearing the previous delta keeps the next
        // engagement from reading as a bite-through.
        if (clutchPosition > 0.95f)
        {
            currentState = ClutchState.Open;
            lastTransferredTorque = 0f;
            _prevSignedDeltaRPM = 0f;
            return 0f;
        }

        float signedDeltaRPM = engineRPM - gearboxRPM;
        float deltaRPM = Mathf.Abs(signedDeltaRPM);

        // Detect bite-through (bite point): sign of delta RPM flips near engagement
        bool isBiting = (_prevSignedDeltaRPM != 0f) &&
                        !Mathf.Approximately(Mathf.Sign(signedDeltaRPM), Mathf.Sign(_prevSignedDeltaRPM));

        _prevSignedDeltaRPM = signedDeltaRPM;

        float engagementFactor = clutch.GetEngagementFactor(clutchPosition);
        float maxFriction = CalculateMaxFriction(engagementFactor, deltaRPM);

        // Wear reduces friction coupling
        float wearFrictionPenalty = 1f - wear * 0.5f;
        // Wear is clamped to 0..1, so capacity falls to at most half: wear 0.4 gives a factor of
        // 0.8.
        maxFriction *= wearFrictionPenalty;

        bool alreadyLocked = currentState == ClutchState.Locked;
        float driftingThreshold = 10f; // RPM drift within this is considered "drifting"

        // LOCK CONDITIONS (in priority order):
        //  1. Clutch fully engaged (position < 0.05) AND either
        //     (a) RPM drift is small (< 10 RPM) -- speeds are converged
        //     (b) Bite-through near engagement -- prevents permanent lingering slip
        //     (c) Already locked -- maintain lock until clutch opens
        if (clutchPosition < 0.05f && (deltaRPM < driftingThreshold || isBiting || alreadyLocked))
        {
            // Locks only while the input torque fits under the friction capacity; otherwise it
            // slips at full capacity with the engine torque's sign.
            if (Mathf.Abs(engineTorque) < maxFriction)
            {
                currentState = ClutchState.Locked;
                lastTransferredTorque = engineTorque;
                return engineTorque; // Hard lock
            }

            currentState = ClutchState.Slipping;
            float lockedBreakTorque = Mathf.Sign(engineTorque) * maxFriction;
            lastTransferredTorque = lockedBreakTorque;
            ApplyHeatAndWear(deltaRPM, lockedBreakTorque, dt);
            return lockedBreakTorque;
        }

        // Partially engaged but not locked - SLIP torque regardless of engine/gearbox relationship
        currentState = ClutchState.Slipping;
        float slippingTorque = maxFriction;

        // In slip the torque sign follows which side spins faster, so the clutch always pulls the
        // two speeds together; equal speeds give zero.
        if (engineRPM > gearboxRPM)
        {
            slippingTorque = Mathf.Abs(slippingTorque);
        }
        else if (gearboxRPM > engineRPM)
        {
            slippingTorque = -Mathf.Abs(slippingTorque);
        }
        else
        {
            slippingTorque = 0f;
        }

        lastTransferredTorque = slippingTorque;
        ApplyHeatAndWear(deltaRPM, slippingTorque, dt);
        return slippingTorque;
    }

    private float CalculateMaxFriction(float engagementFactor, float deltaRPM)
    {
        // Blends static to dynamic friction over the first 50 RPM of slip: 25 RPM gives the
        // midpoint of the two coefficients.
        float frictionCoefficient = Mathf.Lerp(clutch.staticFriction_mu, clutch.dynamicFriction_mu, Mathf.Clamp01(deltaRPM / 50f));
        return engagementFactor * frictionCoefficient * clutch.clampForce_N * clutch.effectiveRadius_m;
    }

    public void UpdateTemperature(float ambientTemp_C, float dt)
    {
        // When ThermalManager is assigned, temperature state is managed centrally.
        // We only update ambient temp reference for local calculations.
        if (thermalManager != null)
        {
            ambientTemperature_C = thermalManager.GetClutchAmbientTemp_C();
            return;
        }

        // Legacy standalone mode: simulate thermal dissipation per-clutch
        ambientTemperature_C = ambientTemp_C;

        // Exponential decay toward ambient at 15% of the difference per second, clamped so it
        // never undershoots ambient.
        float coolingRate = 0.15f;
        float cooling = (internalTemperature_C - ambientTemperature_C) * coolingRate * dt;
        internalTemperature_C -= cooling;
        internalTemperature_C = Mathf.Max(ambientTemperature_C, internalTemperature_C);
    }

    private void ApplyHeatAndWear(float deltaRPM, float torque, float dt)
    {
        // Below 1 RPM of slip there is no heating or wear at all.
        if (deltaRPM < 1f)
        {
            return;
        }

        // At 600 RPM of slip and 100 Nm: 62.8 rad/s × 100 Nm gives about 6.3 kW of friction power.
        float deltaAngularVelocity = deltaRPM * 2f * Mathf.PI / 60f;
        float frictionPower = Mathf.Abs(torque) * deltaAngularVelocity;

        if (thermalManager != null)
        {
            // Delegate heat to central ThermalManager
            thermalManager.AddClutchSlipHeat(frictionPower, dt);
        }
        else
        {
            // Standalone mode: per-clutch temperature
            float heatRate = frictionPower / 1000f / clutch.heatTolerance;
            internalTemperature_C += heatRate * dt;
        }

        float currentTemp = temperature_C;

        // Wear: friction power above thermal overload threshold accelerates wear
        // Above 350 °C, wear accelerates linearly with temperature (bond degradation)
        float tempAccelFactor = 1f + Mathf.Max(0f, (currentTemp - 350f) / 100f);
        // Only power above 8 kW wears the lining. At 18 kW for 1 s with wearRate 1 and temp ≤350
        // °C, wear rises by 10000/1.2e7 ≈ 0.00083.
        float wearIncrement = Mathf.Max(0f, frictionPower - 80f * 100f) * dt / (1.2e+7f) * clutch.wearRate * tempAccelFactor;
        wear = Mathf.Clamp01(wear + wearIncrement);
    }

    public float GetInertia()
    {
        return clutch.inertia_kgm2;
    }

    /// <summary>
    /// Temperature resets to the last ambient seen, not to the constructor value.
    /// </summary>
    public void Reset()
    {
        internalTemperature_C = ambientTemperature_C;
        wear = 0f;
        currentState = ClutchState.Open;
        _prevSignedDeltaRPM = 0f;
    }

    public float GetHealth()
    {
        return 1f - wear;
    }
}
