using System;
using UnityEngine;

[CreateAssetMenu(fileName = "New Fuel Injector", menuName = "Engine Simulation/Components/Fuel Injector", order = 8)]
[Serializable]
public class FuelInjector : EngineComponent
{
    // === ENUMS ===
    public enum InjectionPosition
    {
        Port,            // Fuel injector in intake port (most common for NA)
        DirectLowPressure,  // Low pressure direct injection (older systems)
        DirectHighPressure, // High pressure direct injection (modern)
        Throttle         // Throttle body injection (legacy)
    }

    // === INJECTOR SPECIFICATIONS ===

    [Header("Injector Specifications")]
    [Tooltip("Injector flow rate in cc/min at rated pressure")]
    [Range(80f, 2000f)]
    public float flowRate_ccMin = 240f;

    [Tooltip("Number of injectors (typically equals cylinder count for port injection)")]
    [Range(1, 12)]
    public int numberOfInjectors = 4;

    [Tooltip("Injection position/type")]
    public InjectionPosition injectionPosition = InjectionPosition.Port;

    [Header("Spray Pattern")]
    [Tooltip("Spray cone angle in degrees")]
    [Range(10f, 60f)]
    public float sprayAngle_deg = 15f;

    [Tooltip("Number of spray holes")]
    [Range(1, 12)]
    public int numberOfHoles = 4;

    [Header("Electrical")]
    [Tooltip("Injector impedance in ohms (high = 12-16, low = 2-5)")]
    [Range(1f, 20f)]
    public float impedance_ohms = 14.5f;

    [Tooltip("Is this a high-impedance (saturated) injector?")]
    public bool isHighImpedance = true;

    [Header("Operating Parameters")]
    [Tooltip("Target fuel rail pressure in bar")]
    [Range(2f, 200f)]
    public float targetPressure_bar = 3.5f;

    [Tooltip("Minimum pulse width in milliseconds (dead time)")]
    [Range(0.5f, 2f)]
    public float minimumPulseWidth_ms = 1f;

    [Tooltip("Maximum duty cycle (0-1, typically 0.85 max for reliability)")]
    [Range(0.7f, 0.95f)]
    public float maxDutyCycle = 0.85f;

    // === CALCULATIONS ===

    /// <summary>
    /// Total flow capacity in cc/min across all injectors
    /// </summary>
    public float GetTotalFlowCapacity_ccMin()
    {
        // Raw flow before any duty-cycle limit is applied. For example, 240·4 = 960 cc/min.
        return flowRate_ccMin * numberOfInjectors;
    }

    /// <summary>
    /// Maximum fuel flow in kg/hr
    /// </summary>
    public float GetMaxFuelFlow_kghr(float fuelDensity_kg_L = 0.74f)
    {
        // cc/min·60/1000 gives L/h, which is then turned into kg/h and derated by the duty cap.
        // For example, 240·4·60/1000 = 57.6 L/h, ·0.74 ·0.85 ≈ 36.2 kg/h.
        return (flowRate_ccMin * numberOfInjectors * 60f) / 1000f * fuelDensity_kg_L * maxDutyCycle;
    }

    /// <summary>
    /// Check if injector can support target power level
    /// </summary>
    public bool CanSupportPower(float targetHP, float bsfc = 0.25f)
    {
        // BSFC = fuel mass / power output (lower is better)
        // Need: fuel flow capacity > power * BSFC
        float requiredFuel_kghr = targetHP * 0.7457f * bsfc; // Convert HP to kW
        // bsfc is in kg per kWh. For example, 200 hp ·0.7457 ·0.25 ≈ 37.3 kg/h is needed, which
        // the default 36.2 kg/h cannot supply.
        return GetMaxFuelFlow_kghr() >= requiredFuel_kghr;
    }
}
