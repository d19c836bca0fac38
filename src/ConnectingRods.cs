using UnityEngine;

/// <summary>
/// Defines connecting rod geometry, weight, and material properties.
/// Used for PHYSICS and performance calculations.
/// PHYSICS/DRIVE COMPONENT - Defines reciprocating mass and inertia.
/// </summary>
[CreateAssetMenuAttribute(fileName = "New Connecting Rods", menuName = "Engine Simulation/Components/Connecting Rods", order = 4)]
public class ConnectingRods : EngineComponent
{
    [Header("Rod Geometry")]
    [Tooltip("Rod length (center to center) in millimeters")]
    [Range(100f, 200f)]
    public float length_mm = 128.3f;
    
    /// <summary>
    /// GetRodStrokeRatio does not read this field, so changing it alone has no effect there.
    /// </summary>
    [Tooltip("Center to center length in millimeters (same as length for most rods)")]
    [Range(100f, 200f)]
    public float centerToCenterLength_mm = 128.3f;
    
    [Tooltip("Big end width in millimeters")]
    [Range(15f, 30f)]
    public float bigEndWidth_mm = 18f;
    
    [Header("Weight")]
    [Tooltip("Weight per rod in grams")]
    [Range(300f, 800f)]
    public float weightPerRod_g = 470f;
    
    [Header("Material")]
    [Tooltip("Rod material")]
    public RodMaterial material = RodMaterial.ForgedSteel;
    
    public enum RodMaterial { CastIron, ForgedSteel, Aluminum, Titanium, H_Beam_Forged, I_Beam_Forged }
    
    [Header("Performance Limits")]
    [Tooltip("Maximum safe RPM for these connecting rods")]
    [Range(5000f, 15000f)]
    public float maxRPM = 8000f;
    
    [Tooltip("Material strength factor (higher = stronger)")]
    [Range(0.5f, 2.0f)]
    public float strengthFactor = 1.0f;
    
    /// <summary>Get total rod weight for engine (multiply by cylinder count)</summary>
    public float GetTotalWeight_kg(int cylinderCount)
    {
        // Grams are converted to kilograms before multiplying. Example: 470 g × 4 = 1.88 kg. A
        // cylinder count of zero gives 0.
        return (weightPerRod_g / 1000f) * cylinderCount;
    }
    
    /// <summary>Get rod to stroke ratio (important for engine balance)</summary>
    public float GetRodStrokeRatio(float stroke_mm)
    {
        // Reads length_mm, not centerToCenterLength_mm. A stroke of zero yields infinity. Example:
        // 128.3 / 85 ≈ 1.51.
        return length_mm / stroke_mm;
    }
}
