/*
 * Holds one piston set's data as editable inspector fields: geometry, compression contribution,
 * material, ring pack, per-piston weight, RPM limit and heat resistance, with the inspector ranges
 * bounding each value. The only value it derives is the total weight of a full set, so other code
 * that needs it must pass in the cylinder count.
 */
using System;
using UnityEngine;

/// <summary>
/// The menu entry lets designers create piston assets from the editor's Create menu.
/// </summary>
[CreateAssetMenu(fileName = "New Pistons", menuName = "Engine Simulation/Components/Pistons", order = 3)]
[Serializable]
public class Pistons : EngineComponent
{
    // === ENUMS ===
    public enum PistonMaterial
    {
        CastAluminum,    // OEM - softer, lighter
        ForgedAluminum,  // Performance - stronger, heavier
        Hypereutectic,   // Ultra-performance - silicon-rich
        Steel            // Industrial - very strong, very heavy
    }

    public enum RingPackType
    {
        Standard,        // OEM compression + oil control
        LowTension,      // Low-friction performance
        LowFriction,     // Minimal drag
        TotalSeal        // Maximum sealing
    }

    // === PISTON GEOMETRY ===

    [Header("Piston Geometry")]
    [Tooltip("Compression height from pin center to crown in millimeters")]
    [Range(20f, 40f)]
    public float compressionHeight_mm = 30f;

    [Tooltip("Wrist pin diameter in millimeters")]
    [Range(15f, 28f)]
    public float pinDiameter_mm = 20f;

    /// <summary>
    /// Zero means a flat-top piston.
    /// </summary>
    [Tooltip("Dish/dome volume in cubic centimeters (positive = dish, negative = dome)")]
    [Range(-15f, 15f)]
    public float dishVolume_cc = 0f;

    [Header("Compression")]
    [Tooltip("Compression ratio contribution (added to base)")]
    [Range(-2f, 3f)]
    public float compressionRatioContribution = 1f;

    [Header("Material")]
    [Tooltip("Piston material")]
    public PistonMaterial material;

    [Header("Weight")]
    [Tooltip("Weight per piston in grams")]
    [Range(200f, 800f)]
    public float weightPerPiston_g = 340f;

    [Tooltip("Ring pack type")]
    public RingPackType ringPackType = RingPackType.LowTension;

    [Header("Performance Limits")]
    [Tooltip("Maximum safe RPM for these pistons")]
    [Range(5000f, 12000f)]
    public float maxRPM = 7500f;

    [Tooltip("Heat resistance factor (higher = better for boost/high CR)")]
    [Range(0.5f, 2f)]
    public float heatResistance = 1f;

    // === CALCULATIONS ===

    /// <summary>
    /// Get total weight for all pistons
    /// </summary>
    public float GetTotalWeight_kg(int cylinderCount)
    {
        // Divides by 1000 to turn grams into kilograms, then scales by the number of pistons: 340
        // g × 4 cylinders = 0.34 kg × 4 = 1.36 kg. The count is not checked, so zero gives 0 and a
        // negative count gives a negative weight.
        return (weightPerPiston_g / 1000f) * cylinderCount;
    }
}
