using System;
using UnityEngine;

[CreateAssetMenu(fileName = "New Intake Manifold", menuName = "Engine Simulation/Components/Intake Manifold", order = 7)]
[Serializable]
public class IntakeManifold : EngineComponent
{
    // === RUNNER GEOMETRY ===

    [Header("Runner Geometry")]
    [Tooltip("Intake runner length in millimeters (affects torque curve)")]
    [Range(100f, 600f)]
    public float runnerLength_mm = 300f;

    [Tooltip("Intake runner diameter in millimeters")]
    [Range(30f, 60f)]
    public float runnerDiameter_mm = 42f;

    [Header("Plenum")]
    [Tooltip("Intake plenum volume in liters")]
    [Range(1f, 12f)]
    public float plenumVolume_liters = 4.5f;

    [Header("Flow Characteristics")]
    [Tooltip("Flow smoothness (0=turbulent/restrictive, 1=smooth/efficient)")]
    [Range(0.7f, 1f)]
    public float flowSmoothness = 0.9f;

    [Header("Physical Properties")]
    [Tooltip("Manifold weight in kilograms")]
    [Range(2f, 15f)]
    public float manifoldWeight_kg = 4f;

    [Header("Sound Profile")]
    public IntakeSoundProfile soundProfile = new IntakeSoundProfile();

    [Header("Visual")]
    public GameObject visualPrefab;


    // === CALCULATIONS ===

    /// <summary>
    /// Get runner volume in cubic centimetres
    /// </summary>
    public float GetRunnerVolume_cc()
    {
        // Millimetre inputs give mm³, and dividing by 1000 gives cc. For example, 42 mm by 300 mm
        // is π·21²·300/1000 ≈ 416 cc.
        float radius_mm = (runnerDiameter_mm / 2f); 
        return Mathf.PI * radius_mm * radius_mm * runnerLength_mm / 1000f; 
    }

    /// <summary>
    /// Get tuning RPM (approximate peak torque RPM from fundamental tuning)
    /// Based on simple quarter-wave formula
    /// RPM ≈ (Aperture to length ratio × speed of sound) / (4 × pipe length)
    /// </summary>
    public float GetTuningRPM(int cylinderCount)
    {
        // Simplified approximation - actual calculation is complex
        float pipeLength_cm = runnerLength_mm / 10f;
        // The cylinderCount argument is not used. For example, 300 mm gives 30 cm, so 300000/30 =
        // 10000 RPM. The Range keeps the length at 100 mm or more, so this never divides by zero.
        float tuningRPM = (300000f) / pipeLength_cm; // Rough approximation
        return tuningRPM;
    }
}
