using System;
using UnityEngine;

[CreateAssetMenu(fileName = "New Flywheel", menuName = "Engine Simulation/Components/Flywheel", order = 8)]
[Serializable]
public class Flywheel : EngineComponent
{
    // === ENUMS ===
    public enum FlywheelType
    {
        Street,          // Heavy stock
        Sport,           // Lightweight aftermarket
        Race,            // Ultra lightweight
        Lightweight      // Lightened OEM piece
    }

    // === FLYWHEEL SPECIFICATIONS ===

    [Header("Flywheel Specifications")]
    [Tooltip("Flywheel rotational inertia in kg⋅m²")]
    [Range(0.01f, 0.60f)]
    public float inertia_kgm2 = 0.08f;

    [Tooltip("Flywheel weight in kilograms")]
    [Range(3f, 25f)]
    public float weight_kg = 8f;

    [Tooltip("Flywheel diameter in millimeters")]
    [Range(180f, 350f)]
    public float diameter_mm = 240f;

    [Header("Performance Characteristics")]
    [Tooltip("Flywheel type affects behavior")]
    public FlywheelType flywheelType = FlywheelType.Sport;

    [Tooltip("Maximum safe RPM for this flywheel")]
    [Range(5000f, 10000f)]
    public float maxRPM = 8000f;

    [Tooltip("Smoothness factor (higher = smoother idle, slower response)")]
    [Range(0.5f, 2f)]
    public float smoothnessFactor = 1f;

    [Header("Durability")]
    [Tooltip("Heat capacity (affects thermal stress from clutch)")]
    [Range(0.5f, 2f)]
    public float heatCapacity = 1f;

    // === CALCULATIONS ===

    /// <summary>
    /// Get total moment of inertia
    /// </summary>
    public float GetMomentOfInertia()
    {
        // Only the tuned inertia value is returned. Weight and diameter do not feed into it.
        return inertia_kgm2;
    }

    /// <summary>
    /// Check if flywheel is a performance part
    /// </summary>
    public bool IsPerformanceFlywheel()
    {
        // Sport does not count as a performance flywheel here. Only Race and Lightweight do.
        return flywheelType == FlywheelType.Race || flywheelType == FlywheelType.Lightweight;
    }

    /// <summary>
    /// Get idle quality based on smoothness factor
    /// </summary>
    public float GetIdleQuality()
    {
        // Over the 0.5–2 range this maps to 0.25–1. The clamp caps anything at 2 or above at 1.
        return Mathf.Clamp01(smoothnessFactor * 0.5f);
    }
}
