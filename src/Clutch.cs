using UnityEngine;

/// <summary>
/// Clutch ScriptableObject defining PHYSICS/DRIVE behavior for torque transmission.
/// Defines torque capacity, friction characteristics, and basic rotating inertia.
/// PHYSICS/DRIVE COMPONENT - Defines transmission behavior, durability, and limits.
/// </summary>
[CreateAssetMenu(fileName = "New Clutch", menuName = "Engine Simulation/Components/Clutch", order = 9)]
public class Clutch : EngineComponent
{
    [Header("Clutch Type")]
    [Tooltip("Clutch construction type")]
    public ClutchType clutchType;
    
    public enum ClutchType
    {
        SingleDryDisc,      // Single dry disc
        TwinDisc,           // Twin disc
        Ceramic,            // Ceramic
        TorqueConverter     // Torque converter
    }
    
    [Header("Clutch Specifications")]
    [Tooltip("Clutch disc and pressure plate rotational inertia in kg⋅m²")]
    [Range(0.01f, 0.1f)]
    public float inertia_kgm2 = 0.018f;
    
    /// <summary>
    /// Inspector floor is 250 Nm, so no clutch asset can be authored below that capacity.
    /// </summary>
    [Tooltip("Maximum torque capacity before slipping (Nm). OEM: 350–800, Performance: 800–1200, Race/Drag: 1200–2000")]
    [Range(250f, 2000f)]
    public float maxTorque_Nm = 350f;
    
    [Tooltip("Clutch disc diameter in millimeters. Small: 200–230, Normal: 230–260, Performance: 260–300, Race/Drag: 300–350")]
    [Range(180f, 350f)]
    public float diameter_mm = 240f;
    
    [Header("Friction Characteristics")]
    [Tooltip("Static friction coefficient (fully engaged). Organic/OEM: 0.30–0.38, Performance street: 0.40–0.50, Ceramic/Sintered race: 0.50–0.65")]
    [Range(0.3f, 0.65f)]
    public float staticFriction_mu = 0.35f;
    
    /// <summary>
    /// Nothing enforces dynamic below static; the two ranges overlap between 0.30 and 0.55.
    /// </summary>
    [Tooltip("Dynamic friction coefficient (slipping). Keep slightly below static for realistic behavior. Organic: 0.25–0.33, Race: 0.40–0.55")]
    [Range(0.25f, 0.55f)]
    public float dynamicFriction_mu = 0.28f;
    
    [Tooltip("Clamp force from pressure plate springs (Newtons). OEM: 6k–12k, Performance: 12k–20k, Race/Drag: 20k–35k")]
    [Range(3000f, 35000f)]
    public float clampForce_N = 4500f;
    
    [Tooltip("Effective friction radius in meters. Small cars: 0.07–0.09, Performance: 0.09–0.11, Large/Race: 0.11–0.14")]
    [Range(0.07f, 0.14f)]
    public float effectiveRadius_m = 0.08f;
    
    [Tooltip("Engagement curve - 0=disengaged, 1=fully engaged")]
    public AnimationCurve engagementCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    
    [Header("Durability")]
    [Tooltip("Heat tolerance factor (higher = better for high-performance use)")]
    [Range(0.5f, 3.0f)]
    public float heatTolerance = 1.0f;
    
    [Tooltip("Wear rate multiplier (lower = longer lifespan)")]
    [Range(0.5f, 2.0f)]
    public float wearRate = 1.0f;
    
    /// <summary>Get moment of inertia (used directly in calculations)</summary>
    public float GetMomentOfInertia()
    {
        return inertia_kgm2;
    }
    
    /// <summary>Calculate maximum friction torque based on clamp force and mu coefficients</summary>
    public float CalculateMaxFrictionTorque()
    {
        // Capacity is mu times clamp force times radius. With the defaults, 0.35 × 4500 N × 0.08 m
        // = 126 Nm, well under the 350 Nm default of maxTorque_Nm, which this method does not read
        // or clamp against.
        return staticFriction_mu * clampForce_N * effectiveRadius_m;
    }
    
    /// <summary>Get engagement factor based on clutch pedal position (0=disengaged, 1=engaged).</summary>
    public float GetEngagementFactor(float clutchPosition)
    {
        // The argument is taken as 1 = coupled, so it is flipped before evaluating the curve.
        // Passing a pedal-side value here would invert engagement.
        float pedalPosition = 1f - clutchPosition;  // Invert: engine-side (1=coupled) to pedal-side (1=disengaged)
        return engagementCurve.Evaluate(pedalPosition);
    }
    
    /// <summary>Check if performance clutch type</summary>
    public bool IsPerformanceClutch()
    {
        // TorqueConverter and SingleDryDisc both count as non-performance here.
        return clutchType == ClutchType.TwinDisc || clutchType == ClutchType.Ceramic;
    }
    
    /// <summary>Check if torque converter</summary>
    public bool IsTorqueConverter()
    {
        return clutchType == ClutchType.TorqueConverter;
    }
}
