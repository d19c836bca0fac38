using UnityEngine;

/// <summary>
/// Cylinder head ScriptableObject defining PHYSICS/RECIPROCATING behavior.
/// Defines compression ratio contribution, valve sizes, port flow, and compression volume.
/// PHYSICS/RECIPROCATING COMPONENT - Defines top-end physics and combustion chamber.
/// </summary>
[CreateAssetMenu(fileName = "New Cylinder Head", menuName = "Engine Simulation/Components/Cylinder Head", order = 5)]
public class CylinderHead : EngineComponent
{
    [Header("Visual")]
    public GameObject visualPrefab;

    [Header("Head Type")]
    [Tooltip("Head design category")]
    public HeadType headType = HeadType.Street;
    
    public enum HeadType { Commuter, Street, Sport, Race }
    
    [Header("Combustion Chamber")]
    [Tooltip("Combustion chamber volume per cylinder in cubic centimeters")]
    [Range(30f, 80f)]
    public float chamberVolume_cc = 50f;
    
    /// <summary>
    /// May be negative down to −1, so this can lower the combined ratio as well as raise it.
    /// </summary>
    [Tooltip("Compression ratio contribution from chamber design")]
    [Range(-1f, 2f)]
    public float compressionRatioContribution = 0.5f;
    
    [Tooltip("Combustion efficiency (burn quality, 0.3-0.4 typical)")]
    [Range(0.25f, 0.45f)]
    public float combustionEfficiency = 0.37f;
    
    [Header("Valve Configuration")]
    [Tooltip("Number of valves per cylinder")]
    [Range(2, 5)]
    public int valvesPerCylinder = 4;
    
    [Tooltip("Intake valve diameter in millimeters")]
    [Range(25f, 50f)]
    public float intakeValveDiameter_mm = 33f;
    
    [Tooltip("Exhaust valve diameter in millimeters")]
    [Range(22f, 45f)]
    public float exhaustValveDiameter_mm = 28f;
    
    [Header("Port Flow")]
    [Tooltip("Intake port flow coefficient (0-1, typical street 0.55-0.70, race 0.75+)")]
    [Range(0.4f, 0.9f)]
    public float intakePortFlowCoefficient = 0.65f;
    
    [Tooltip("Exhaust port flow coefficient (0-1, typically 85-95% of intake)")]
    [Range(0.4f, 0.85f)]
    public float exhaustPortFlowCoefficient = 0.62f;
    
    [Header("Physical Properties")]
    [Tooltip("Head weight in kilograms")]
    [Range(10f, 40f)]
    public float headWeight_kg = 18f;

    [Header("Performance Limits")]
    [Tooltip("Maximum safe RPM for this head (valve float limit)")]
    [Range(5000f, 12000f)]
    public float maxRPM = 7200f;

    [Header("Sound Profile")]
    public CylinderHeadSoundProfile soundProfile = new CylinderHeadSoundProfile();

    /// <summary>Check if head is performance oriented</summary>
    public bool IsPerformanceHead()
    {
        return headType == HeadType.Sport || headType == HeadType.Race;
    }
    
    /// <summary>Calculate total intake valve count (accounting for 4-valve and 5-valve configurations)</summary>
    public int GetIntakeValveCount()
    {
        // 4-valve = 2 intake + 2 exhaust
        // 5-valve = 3 intake + 2 exhaust
        if (valvesPerCylinder == 3) return 2;  // Old 3-valve
        // An odd count with the extra valve on the intake side gives 3 intake + 2 exhaust. Plain
        // halving would give 2.
        if (valvesPerCylinder == 5) return 3;  // 5-valve
        // Integer division rounds down, so 2 valves give 1 intake and 4 give 2. Max(1, …) keeps at
        // least one intake for any lower count set outside the Inspector range.
        return Mathf.Max(1, valvesPerCylinder / 2);  // Standard 4-valve
    }
    
    /// <summary>Calculate total exhaust valve count</summary>
    public int GetExhaustValveCount()
    {
        // Everything that is not intake counts as exhaust, floored at 1. Example: 5 − 3 = 2, 3 − 2
        // = 1, 2 − 1 = 1.
        return Mathf.Max(1, valvesPerCylinder - GetIntakeValveCount());
    }
    
    /// <summary>Get flow area (affects torque due to intake efficiency)</summary>
    public float GetIntakeFlowArea_mm2()
    {
        // Circle area × valve count × flow coefficient. Defaults: π/4 × 33² ≈ 855.3 mm², × 2
        // valves × 0.65 ≈ 1112 mm².
        return Mathf.PI / 4f * intakeValveDiameter_mm * intakeValveDiameter_mm * GetIntakeValveCount() * intakePortFlowCoefficient;
    }
    
    /// <summary>Get exhaust flow area</summary>
    public float GetExhaustFlowArea_mm2()
    {
        // Defaults: π/4 × 28² ≈ 615.8 mm², × 2 valves × 0.62 ≈ 764 mm².
        return Mathf.PI / 4f * exhaustValveDiameter_mm * exhaustValveDiameter_mm * GetExhaustValveCount() * exhaustPortFlowCoefficient;
    }
}
