using System;
using UnityEngine;

[CreateAssetMenu(fileName = "New Gearbox", menuName = "Engine Simulation/Components/Gearbox", order = 10)]
[Serializable]
public class Gearbox : EngineComponent
{
    // === ENUMS ===
    public enum GearboxType
    {
        Manual5Speed,
        Manual6Speed,
        Sequential,      // Motorcycle/racing style
        Automatic
    }

    public enum SynchroType
    {
        None,            // Crash everything (sport bike)
        Standard,        // OEM synchromesh
        Racing           // Dog rings (faster shifts)
    }

    // === GEARBOX SPECIFICATIONS ===

    [Tooltip("Gearbox type and configuration")]
    public GearboxType gearboxType;

    [Header("Gearbox Specifications")]
    [Tooltip("Gearbox internal components rotational inertia in kg⋅m²")]
    [Range(0.015f, 0.040f)]
    public float inertia_kgm2 = 0.022f;

    [Header("Gear Ratios")]
    [Tooltip("Forward gear ratios (1st, 2nd, 3rd, etc.)")]
    public float[] gearRatios = new float[] { 3.538f, 2.060f, 1.404f, 1.030f, 0.837f };

    [Tooltip("Reverse gear ratio")]
    [Range(2f, 4f)]
    public float reverseRatio = 3.25f;

    [Tooltip("Final drive ratio (differential)")]
    [Range(3f, 5.5f)]
    public float finalDrive = 4.1f;

    [Header("Performance Characteristics")]
    [Tooltip("Mechanical efficiency (power loss through gears)")]
    [Range(0.93f, 0.98f)]
    public float efficiency = 0.97f;

    [Tooltip("Maximum torque capacity before damage (Nm)")]
    [Range(300f, 800f)]
    public float maxTorque_Nm = 400f;

    [Tooltip("Shift time in milliseconds (for sequential/auto boxes)")]
    [Range(50f, 500f)]
    public float shiftTime_ms = 150f;

    [Tooltip("Synchromesh type (affects shift quality)")]
    public SynchroType synchroType = SynchroType.Standard;

    [Header("Durability")]
    [Tooltip("Oil viscosity affects efficiency and heat")]
    [Range(0.5f, 2f)]
    public float oilViscosity = 1f;
    
    [Header("Visual")]
    public GameObject visualPrefab;

    // === CALCULATIONS ===

    /// <summary>
    /// Get gear ratio for a given gear number
    /// 0 = Neutral, 1+ = Forward gears, -1 = Reverse
    /// </summary>
    public float GetRatio(int gear)
    {
        // Neutral returns 1, not 0, so GetTotalRatio(0) equals finalDrive. Callers use
        // GetEfficiency(0) = 0 to cut the drive.
        if (gear == 0) // Neutral
            return 1f; // No mechanical advantage
        
        if (gear == -1) // Reverse
            return reverseRatio;
        
        // Gears are 1-based, so gear 1 reads gearRatios[0].
        int gearIndex = gear - 1;
        if (gearIndex >= 0 && gearIndex < gearRatios.Length)
            return gearRatios[gearIndex];
        
        // Out-of-range gears, and gears below -1, warn and fall back to the neutral ratio instead
        // of throwing. A null gearRatios array would throw here, unlike in GetGearCount.
        Debug.LogWarning($"Gearbox: Invalid gear {gear}, returning neutral ratio");
        return 1f;
    }

    /// <summary>
    /// Get gear efficiency for a given gear
    /// </summary>
    public float GetEfficiency(int gear)
    {
        // Zero efficiency in neutral means no torque is passed, even though GetRatio still returns
        // 1.
        if (gear == 0) // Neutral has no loss (disengaged)
            return 0f;
        
        if (gear == -1) // Reverse has slight efficiency loss
            return efficiency * 0.95f;
        
        return efficiency; // All forward gears same efficiency
    }

    /// <summary>
    /// Get total ratio (gearbox + final drive)
    /// This is the final multiplier from engine to wheels
    /// </summary>
    public float GetTotalRatio(int gear)
    {
        // Example with the defaults: 1st gear is 3.538·4.1 ≈ 14.5 and 5th is 0.837·4.1 ≈ 3.43.
        return GetRatio(gear) * finalDrive;
    }

    /// <summary>
    /// Get moment of inertia
    /// </summary>
    public float GetMomentOfInertia()
    {
        return inertia_kgm2;
    }

    /// <summary>
    /// Check if this is a manual gearbox
    /// </summary>
    public bool IsManual()
    {
        // Sequential counts as manual.
        return gearboxType == GearboxType.Manual5Speed ||
               gearboxType == GearboxType.Manual6Speed ||
               gearboxType == GearboxType.Sequential;
    }

    /// <summary>
    /// Check if this is an automatic gearbox
    /// </summary>
    public bool IsAutomatic()
    {
        return gearboxType == GearboxType.Automatic;
    }

    /// <summary>
    /// Get number of gears
    /// </summary>
    public int GetGearCount()
    {
        // A null array counts as zero forward gears, so only N and R are valid.
        return gearRatios == null ? 0 : gearRatios.Length;
    }

    /// <summary>
    /// Get gear symbol/name for display
    /// </summary>
    public string GetGearName(int gear)
    {
        if (gear == -1)
            return "R";
        if (gear == 0)
            return "N";
        return gear.ToString();
    }

    /// <summary>
    /// Validate gear number is in range
    /// </summary>
    public bool IsValidGear(int gear)
    {
        if (gear == 0 || gear == -1)
            return true; // Neutral and reverse always valid
        // Valid forward gears run from 1 to the array length, matching GetRatio's index check.
        return gear > 0 && gear <= GetGearCount();
    }
}
