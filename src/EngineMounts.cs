using UnityEngine;

/// <summary>
/// Engine mounts ScriptableObject defining PHYSICS/ACCESSORY behavior.
/// Defines rotation, stiffness, isolation, damping, and engagement.
/// PHYSICS/ACCESSORY COMPONENT - Defines chassis coupling and vibration.
/// </summary>
[CreateAssetMenu(fileName = "New Engine Mounts", menuName = "Engine Simulation/Components/Engine Mounts", order = 11)]
public class EngineMounts : EngineComponent
{
    [Header("Mount Type")]
    [Tooltip("Mount construction type")]
    public MountType mountType;
    
    public enum MountType
    {
        Rubber,                     // Rubber mounts
        Polyurethane,               // Polyurethane mounts
        SolidAluminum,              // Solid aluminum
        Hydraulic,                  // Hydraulic mounts
        Active                      // Active electronic control
    }
    
    [Header("Visual")]
    public GameObject visualPrefab;

    [Header("Mount Properties")]
    [Tooltip("Mount stiffness in N/mm (higher = stiffer, less movement)")]
    [Range(50f, 500f)]
    public float mountStiffness_N_mm = 120f;
    
    [Tooltip("Damping coefficient (0-1, higher = less oscillation)")]
    [Range(0.3f, 1.0f)]
    public float dampingCoefficient = 0.8f;
    
    /// <summary>
    /// Scales the stiffness in GetRotationAngle; more mounts give less twist for the same torque.
    /// </summary>
    [Tooltip("Number of engine mounts")]
    [Range(2, 4)]
    public int numberOfMounts = 3;
    
    [Header("Characteristics")]
    [Tooltip("Maximum rotation angle in degrees (visual limit)")]
    [Range(1f, 10f)]
    public float maxRotation_deg = 3f;
    
    [Tooltip("Natural frequency in Hz (affects vibration isolation)")]
    [Range(5f, 30f)]
    public float naturalFrequency_Hz = 12f;
    
    /// <summary>Calculate rotation angle based on torque input</summary>
    public float GetRotationAngle(float torque_Nm)
    {
        // Spring angle = torque / (stiffness * number of mounts)
        float engineWidth_m = 0.3f; // Approximate engine width
        // This mixes N/mm with meters and divides by 1000, so the result is a small angle.
        // Example: 200 Nm / 0.3 m / (120 × 3) / 1000 ≈ 0.00185; atan2 with 0.3 gives ≈ 0.0062 rad
        // ≈ 0.35°.
        float rotation_rad = Mathf.Atan2(torque_Nm / engineWidth_m / (mountStiffness_N_mm * numberOfMounts) / 1000f, engineWidth_m);
        // Symmetric clamp, so negative torque twists the other way up to the same limit.
        return Mathf.Clamp(rotation_rad * Mathf.Rad2Deg, -maxRotation_deg, maxRotation_deg);
    }
    
    /// <summary>Get vibration isolation factor at given RPM</summary>
    public float GetVibrationIsolation(float rpm, int cylinders)
    {
        // Engine firing frequency
        float firingFreq_Hz = (rpm / 60f) * cylinders / 2f;
        
        // Vibration occurs when firing frequency approaches natural frequency
        float frequencyRatio = firingFreq_Hz / naturalFrequency_Hz;
        
        // Isolation improves as frequency ratio increases (above 1.414)
        if (frequencyRatio < 1.414f)
            return 0f; // No isolation at low frequencies
        
        // Higher ratio = better isolation
        return Mathf.Clamp01(1f - (1f / (frequencyRatio * frequencyRatio)));
    }
}
