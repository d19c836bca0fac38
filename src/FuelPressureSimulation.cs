/*
 * Simulates fuel rail pressure for a petrol or diesel engine, using settings copied once from an
 * EngineBase at construction. Each Update first advances the pump state machine from the ignition,
 * cranking and running flags. It then turns supply voltage into a 0–1 pump efficiency and passes
 * it to the petrol or the diesel pressure model, chosen by the fuel type read in the constructor.
 * The diesel path adds a lift pump whose pressure gates the high-pressure build. The getters
 * expose pressure, pump state and prime timing, and Reset returns all state fields to their
 * engine-off values.
 */
using UnityEngine;

public class FuelPressureSimulation
{
    // Common
    private readonly float targetPressure_bar;
    private readonly float maxDisplayPressure_bar;
    private readonly float minimumStartPressure_bar;
    private readonly float primeTime_s;
    private readonly float buildRate_barPerSec;
    private readonly float decayRate_barPerSec;
    private readonly float pumpCapacity_ccPerMin;
    private readonly bool isDiesel;

    private float currentPressure_bar;
    private float primeTimer_s;
    /// <summary>
    /// Set only when a prime countdown finishes, and cleared only when ignition goes off or on
    /// Reset, so with ignition held on the pump primes at most once.
    /// </summary>
    private bool primeCompleted;
    private FuelPumpState pumpState;
    private float liftPumpPressure_bar;
    private const float DIESEL_LIFT_PUMP_TARGET = 5.0f;
    private const float DIESEL_LIFT_PUMP_BUILD_RATE = 10.0f;
    private float currentVoltage_V = 12.6f;

    public enum FuelPumpState
    {
        Off,
        Priming,
        Running,
        HoldingPressure
    }

    public FuelPressureSimulation(EngineBase engineBase)
    {
        targetPressure_bar = engineBase.targetFuelPressure_bar;
        maxDisplayPressure_bar = engineBase.maxFuelPressureDisplay_bar;
        minimumStartPressure_bar = engineBase.minimumStartPressure_bar;
        primeTime_s = engineBase.fuelPumpPrimeTime_s;
        buildRate_barPerSec = engineBase.fuelPressureBuildRate_barPerSec;
        decayRate_barPerSec = engineBase.fuelPressureDecayRate_barPerSec;
        pumpCapacity_ccPerMin = engineBase.fuelPumpCapacity_ccPerMin;
        isDiesel = engineBase.fuelType == EngineBase.FuelType.Diesel;

        currentPressure_bar = 0f;
        primeTimer_s = 0f;
        pumpState = FuelPumpState.Off;
        liftPumpPressure_bar = 0f;
    }

    /// <summary>
    /// Update fuel pressure state
    /// </summary>
    public void Update(bool ignitionOn, bool cranking, bool engineRunning, float rpm, float fuelDemand_ccPerMin, float voltage_V, float dt)
    {
        currentVoltage_V = voltage_V;

        UpdatePumpState(ignitionOn, cranking, engineRunning, dt);

        // Maps 8–14 V linearly onto 0–1 with clamping; for example 11 V gives (11 − 8) / 6 = 0.5,
        // and 8 V or less stops the petrol path from building pressure.
        float voltageFactor = Mathf.Clamp01((voltage_V - 8f) / (14f - 8f));

        if (isDiesel)
            UpdateDieselPressure(cranking, engineRunning, rpm, fuelDemand_ccPerMin, voltageFactor, dt);
        else
            UpdatePetrolPressure(cranking, engineRunning, fuelDemand_ccPerMin, voltageFactor, dt);
    }

    private void UpdatePumpState(bool ignitionOn, bool cranking, bool engineRunning, float dt)
    {
        FuelPumpState oldState = pumpState;

        // Branch order matters: ignition off overrides everything, then cranking or running forces
        // Running, and only an idle ignition-on state can start or continue priming.
        if (!ignitionOn)
        {
            // Residual pressure above 0.1 bar keeps the HoldingPressure state, so the state
            // reports stored pressure rather than Off.
            if (currentPressure_bar > 0.1f)
                pumpState = FuelPumpState.HoldingPressure;
            else
                pumpState = FuelPumpState.Off;

            primeTimer_s = 0f;
            primeCompleted = false;
        }
        else if (cranking || engineRunning)
        {
            pumpState = FuelPumpState.Running;
            primeTimer_s = 0f;
        }
        else if (!primeCompleted && (pumpState == FuelPumpState.Off || pumpState == FuelPumpState.HoldingPressure))
        {
            // Entered from Off or HoldingPressure with the full prime time loaded; the next branch
            // counts it down on later calls.
            pumpState = FuelPumpState.Priming;
            primeTimer_s = this.primeTime_s;
        }
        else if (pumpState == FuelPumpState.Priming)
        {
            primeTimer_s -= dt;
            if (primeTimer_s <= 0f)
            {
                pumpState = FuelPumpState.HoldingPressure;
                primeCompleted = true;
            }
        }

        if (pumpState != oldState)
        {
            Debug.Log($"Fuel pump state: {oldState} -> {pumpState}");
        }
    }

    private void UpdatePetrolPressure(bool cranking, bool engineRunning, float fuelDemand_ccPerMin, float pumpEfficiency, float dt)
    {
        if (pumpState == FuelPumpState.Priming || pumpState == FuelPumpState.Running)
        {
            float effectiveBuildRate = buildRate_barPerSec * pumpEfficiency;
            float effectivePumpCapacity = pumpCapacity_ccPerMin * pumpEfficiency;

            // The deficit is the spare pump fraction: a capacity of 1000 cc/min against a demand
            // of 250 gives 0.75, which scales the build rate. Demand above capacity makes it
            // negative, and a capacity at or below 1 cc/min with any demand over 1 forces −1.
            float pressureDeficit = effectivePumpCapacity > 1f ? 1f - (fuelDemand_ccPerMin / effectivePumpCapacity) :
                                        (fuelDemand_ccPerMin > 1f ? -1f : 0f);

            if (pressureDeficit < 0f)
            {
                // Overdemand drains pressure at up to half the target per second: a demand of 1500
                // against a capacity of 1000 gives −0.5, so pressure falls by 0.25 × target each
                // second.
                float decayMagnitude = Mathf.Min(-pressureDeficit, 1f);
                currentPressure_bar -= decayMagnitude * targetPressure_bar * 0.5f * dt;
            }
            else if (currentPressure_bar < targetPressure_bar)
            {
                currentPressure_bar += effectiveBuildRate * pressureDeficit * dt;
                currentPressure_bar = Mathf.Min(currentPressure_bar, targetPressure_bar);
            }
            else
            {
                // At or above target, pressure eases back toward it with a factor of ten times dt
                // per call instead of being snapped to it.
                currentPressure_bar = Mathf.Lerp(currentPressure_bar, targetPressure_bar, dt * 10f);
            }

            // Allows at most a 5% overshoot above target in the pumping states.
            currentPressure_bar = Mathf.Min(currentPressure_bar, targetPressure_bar * 1.05f);
        }
        else if (pumpState == FuelPumpState.HoldingPressure)
        {
            currentPressure_bar -= decayRate_barPerSec * dt;
        }
        else // Off
        {
            currentPressure_bar -= decayRate_barPerSec * dt;
        }

        currentPressure_bar = Mathf.Max(0f, currentPressure_bar);
    }

    private void UpdateDieselPressure(bool cranking, bool engineRunning, float rpm,
                                       float fuelDemand_ccPerMin, float pumpEfficiency, float dt)
    {
        // Only Priming and Running count as an active lift pump for the rail decay below, although
        // every state except Off keeps building lift pressure.
        bool liftActive = pumpState == FuelPumpState.Priming || pumpState == FuelPumpState.Running;

        if (pumpState == FuelPumpState.Off)
        {
            liftPumpPressure_bar -= decayRate_barPerSec * dt;
            liftPumpPressure_bar = Mathf.Max(0f, liftPumpPressure_bar);
        }
        else
        {
            float liftBuildRate = DIESEL_LIFT_PUMP_BUILD_RATE * pumpEfficiency;
            // Lift pressure climbs at 10 bar/s scaled by efficiency and is capped at 5 bar.
            if (liftPumpPressure_bar < DIESEL_LIFT_PUMP_TARGET)
            {
                liftPumpPressure_bar += liftBuildRate * dt;
                liftPumpPressure_bar = Mathf.Min(liftPumpPressure_bar, DIESEL_LIFT_PUMP_TARGET);
            }
        }

        // The high-pressure rail builds only while Running with at least 4 bar of lift pressure;
        // Running below that leaves rail pressure unchanged for this step.
        if (pumpState == FuelPumpState.Running && liftPumpPressure_bar >= 4f)
        {
            // The build rate grows with rpm up to 1000 rpm and keeps 70% even at zero efficiency;
            // for example a build rate of 100 bar/s at 500 rpm and efficiency 1 gives 50 bar/s.
            float rpmFactor = Mathf.Clamp01(rpm / 1000f);
            float effectivePumpTarget = Mathf.Lerp(0.7f, 1.0f, pumpEfficiency);

            float highPressureRate = buildRate_barPerSec * rpmFactor * effectivePumpTarget;
            // Demand subtracts up to half the build rate at full pump capacity; at half capacity
            // with a build rate of 100 bar/s it takes 25, leaving a net gain of 25 bar/s in the
            // example above. Heavier demand can make the net change negative.
            float fuelDemand = (fuelDemand_ccPerMin / pumpCapacity_ccPerMin) * buildRate_barPerSec * 0.5f;

            if (currentPressure_bar < targetPressure_bar)
            {
                currentPressure_bar += (highPressureRate - fuelDemand) * dt;
            }
            else
            {
                currentPressure_bar = Mathf.Lerp(currentPressure_bar, targetPressure_bar, dt * 2f);
            }

            currentPressure_bar = Mathf.Min(currentPressure_bar, targetPressure_bar * 1.05f);
        }
        else if (!liftActive)
        {
            // Off and HoldingPressure bleed the rail five times faster than the configured decay
            // rate.
            float decayRate = decayRate_barPerSec * 5f;
            currentPressure_bar -= decayRate * dt;
        }
        else if (pumpState == FuelPumpState.Priming)
        {
            currentPressure_bar -= decayRate_barPerSec * dt;
        }

        currentPressure_bar = Mathf.Max(0f, currentPressure_bar);
    }

    public float GetCurrentPressure_bar() => currentPressure_bar;
    public float GetTargetPressure_bar() => targetPressure_bar;
    public float GetMaxDisplayPressure_bar() => maxDisplayPressure_bar;
    public float GetMinimumStartPressure_bar() => minimumStartPressure_bar;
    public bool HasSufficientPressure() => currentPressure_bar >= minimumStartPressure_bar;
    /// <summary>
    /// Returns 0 for a zero or negative target instead of dividing by it.
    /// </summary>
    public float GetPressureRatio() => targetPressure_bar > 0 ? currentPressure_bar / targetPressure_bar : 0f;
    public FuelPumpState GetPumpState() => pumpState;
    public float GetRemainingPrimeTime() => Mathf.Max(0f, primeTimer_s);
    public bool IsPumpActive() => pumpState == FuelPumpState.Priming || pumpState == FuelPumpState.Running;
    public float GetLiftPumpPressure_bar() => liftPumpPressure_bar;

    public void Reset()
    {
        currentPressure_bar = 0f;
        liftPumpPressure_bar = 0f;
        primeTimer_s = 0f;
        primeCompleted = false;
        pumpState = FuelPumpState.Off;
    }

    public string GetStatusString()
    {
        string baseStr = $"Fuel: {currentPressure_bar:F1}/{targetPressure_bar:F1} bar | Pump: {pumpState}";
        return isDiesel ? baseStr + $" | Lift: {liftPumpPressure_bar:F1} bar" : baseStr;
    }
}
