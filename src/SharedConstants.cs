using UnityEngine;

/// <summary>How the rev limiter cuts combustion.</summary>
public enum LimiterCutMode { Fuel = 0, Spark = 1 }

/// <summary>Axis pair used across the unified UI and engine contract.</summary>
public enum LoadAxisKind { MAP = 0, TPS = 1 }

/// <summary>
/// Centralized SI↔imperial unit conversions for the Unifier.
/// Pure factors — no rounding.
/// </summary>
public static class UnitConstants
{
    // Pressure
    public const float KPA_PER_BAR  = 100f;
    public const float KPA_PER_PSI  = 6.894757f;     // 1 psi = 6.894757 kPa
    /// <summary>
    /// Gauge pressure subtracts this from absolute kPa, so 201.325 kPa absolute shows as 100 kPa of
    /// boost.
    /// </summary>
    public const float STD_ATM_KPA  = 101.325f;      // boost gauge offset

    // Torque / power
    public const float NM_PER_LBFT = 1.3558179f;
    public const float W_PER_HP    = 745.6999f;
    /// <summary>
    /// Equals W_PER_HP divided by 1000; keep both constants in step if either changes.
    /// </summary>
    public const float KW_PER_HP   = 0.7456999f;   // mechanical horsepower
    /// <summary>
    /// PS is smaller than mechanical hp, so 100 kW is about 136 PS but about 134 hp.
    /// </summary>
    public const float KW_PER_PS   = 0.7354987f;   // metric horsepower (PS / DIN hp / CV)

    // Mass / fuel
    public const float GRAMS_PER_LB     = 453.59238f;
    /// <summary>
    /// Multiply a cc figure by the reciprocal of this to get US gallons.
    /// </summary>
    public const float CC_PER_US_GALLON = 3785.4119f; // 3.78541178 L/gal × 1000 cc/L

    // Displacement / geometry
    public const float CUBIC_INCH_PER_LITRE = 61.023743f; // 1 / 0.016387064 in³/L
    public const float MM_PER_INCH          = 25.4f;

    // Inertia (kg·m²)
    // 1 lb·ft² = 0.04214011 kg·m².
    public const float KGM2_PER_LBFT2 = 0.04214011f;

    // Stoichiometric AFR references.
    public const float STOICH_AFR_PETROL = 14.7f;
    /// <summary>
    /// Lambda 1.0 is 14.7 AFR on petrol but 14.5 on diesel, so conversion depends on fuel type.
    /// </summary>
    public const float STOICH_AFR_DIESEL = 14.5f;
}
