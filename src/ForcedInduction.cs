using System;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Serialization;

[CreateAssetMenuAttribute(fileName = "New Forced Induction", menuName = "Engine Simulation/Components/Forced Induction", order = 10)]
[Serializable]
public class ForcedInduction : EngineComponent
{
    // === ENUMS ===
    public enum ForcedInductionType
    {
        None,            // Naturally aspirated
        Turbocharger,
        Supercharger,
        TwinTurbo,
        Twincharged
    }

    public enum SuperchargerType
    {
        Roots,           // Positive displacement roots blower
        TwinScrew,       // Positive displacement twin screw
        Centrifugal      // Centrifugal supercharger
    }

    /// <summary>
    /// Blow-off valve type. Each produces a distinct sound and behaviour on throttle lift-off.
    /// Stock turbocharged engines ship with a Recirculating BOV (or electronically controlled
    /// equivalent); missing/leaking BOVs are a classic cause of compressor surge and wastegate
    /// inefficiency, especially on haltech/standalone tuned engines.
    /// </summary>
    public enum BOVType
    {
        /// <summary>No BOV — compressor surges flutter audibly on lift-off</summary>
        None,

        /// <summary>Recirculating BOV — dumps charge back into the intake pre-throttle.
        /// Quieter muffled psh; maintains turbo spool and drivability (no resume-boost lag).</summary>
        Recirculating,

        /// <summary>Atmospheric (vented) BOV — valve dumps directly to atmosphere.
        /// Loud bright PSSSH; trades spool and smooth drivability for brute noise.</summary>
        Atmospheric
    }

    // === TURBO/SUPERCHARGER CHARACTERISTICS ===

    [Header("Type")]
    [Tooltip("Forced induction type (None for N/A engines)")]
    public ForcedInductionType forcedInductionType = ForcedInductionType.None;

    [Tooltip("Has external wastegate (vs internal)")]
    public bool hasExternalWastegate = false;

    [Header("Boost Targets")]
    [Tooltip("Maximum boost pressure in bar (absolute, 2.0 = 1 bar gauge)")]
    [Range(1f, 4f)]
    public float maxBoost_bar = 1.0f;

    /// <summary>
    /// Evaluate clamps outside the keyed range, so idle below 1000 RPM gives 0 and anything above
    /// 6000 RPM gives 1.
    /// </summary>
    [Tooltip("Boost build curve: Y-axis is boost multiplier (0-1), X-axis is RPM")]
    public AnimationCurve boostCurve_vs_RPM = AnimationCurve.EaseInOut(1000f, 0f, 6000f, 1f); // No boost at idle, full boost at 6000+ RPM

    [Header("Turbocharger Properties")]
    [Tooltip("Turbo rotor inertia in kg*m^2 (affects spool time)")]
    [Range(0.00001f, 0.001f)]
    public float turboInertia_kgm2 = 0.0001f;

    [Tooltip("Compressor efficiency (affects charge temperature)")]
    [Range(0.5f, 0.85f)]
    public float compressorEfficiency = 0.70f;

    [Tooltip("Turbine efficiency (affects exhaust flow)")]
    [Range(0.5f, 0.85f)]
    public float turbineEfficiency = 0.65f;

    [Tooltip("Turbine A/R ratio (smaller = faster spool, less top end)")]
    [Range(0.3f, 1.2f)]
    public float turbineAR = 0.63f;

    [Header("Wastegate")]
    [Tooltip("Wastegate spring pressure in bar (boost limiting starts here)")]
    [Range(0.5f, 3f)]
    public float wastegateSpring_bar = 1.5f;

    [Header("Blow-Off Valve")]
    [Tooltip("Valve between compressor and throttle. None = compressor surge flutter on lift-off (stututu), " +
             "Recirculating = quiet muffled psh, Atmospheric = loud bright PSSSH")]
    public BOVType bovType = BOVType.Recirculating;

    [Header("Supercharger Properties")]
    [Tooltip("Supercharger type (if supercharged)")]
    public SuperchargerType superchargerType;

    [Tooltip("Supercharger drive ratio (pulley ratio to crank)")]
    [Range(1f, 4f)]
    public float driveRatio = 2.5f;

    [Tooltip("Supercharger displacement in liters")]
    [Range(0.5f, 4f)]
    public float displacement_L = 1.5f;

    [Header("Intercooler")]
    [Tooltip("Has intercooler")]
    public bool hasIntercooler = true;

    [Tooltip("Intercooler efficiency (0-1, affects charge temp reduction)")]
    [Range(0.5f, 0.95f)]
    public float intercoolerEfficiency = 0.7f;

    [Header("Sound")]
    [Tooltip("Turbo spool sound volume")]
    [Range(0f, 1f)]
    public float turboSpoolVolume = 0.6f;

    [Tooltip("Blow-off valve tsssh volume — absolute level, does NOT scale with turboSpoolVolume")]
    [Range(0f, 1f)]
    public float blowoffVolume = 0.5f;

    [Tooltip("Supercharger whine volume")]
    [Range(0f, 1f)]
    public float superchargerWhineVolume = 0.4f;

    [Tooltip("Number of compressor blades (affects whine frequency)")]
    [Range(2, 20)]
    public int turboBladeCount = 10;

    [Tooltip("Artist override on the physically derived compressor-whine pitch range (1 = physical mapping)")]
    [Range(0.5f, 2f)]
    public float whinePitchScale = 1f;

    [Header("Visual")]
    [Tooltip("Charge/boost pipes for this setup — compressor to intercooler, intercooler to throttle body, " +
             "and so on. Each prefab needs a FlexiblePipe component bound to two PipeSocket IDs. " +
             "Spawned and destroyed with the forced-induction selection.")]
    public List<GameObject> boostPipePrefabs = new List<GameObject>();

    // === CALCULATIONS ===

    /// <summary>
    /// Check if this component has forced induction (suitable for boosted applications)
    /// </summary>
    public bool IsBoosted()
    {
        // Supercharger and Twincharged count as boosted but only the turbo types make HasTurbo
        // true. ExhaustHeader uses HasTurbo, so a supercharger never needs a turbo header.
        return forcedInductionType != ForcedInductionType.None;
    }

    /// <summary>
    /// Check if this has a turbocharger (single, twin-turbo or twincharged)
    /// </summary>
    public bool HasTurbo()
    {
        return forcedInductionType == ForcedInductionType.Turbocharger ||
               forcedInductionType == ForcedInductionType.TwinTurbo ||
               forcedInductionType == ForcedInductionType.Twincharged;
    }

    /// <summary>
    /// Check if this has a supercharger
    /// </summary>
    public bool HasSupercharger()
    {
        return forcedInductionType == ForcedInductionType.Supercharger ||
               forcedInductionType == ForcedInductionType.Twincharged;
    }

    /// <summary>
    /// Get boost multiplier at a given RPM
    /// </summary>
    public float GetBoostMultiplier(float rpm)
    {
        // N/A setups return 0 whatever the curve holds.
        if (!IsBoosted())
            return 0f;

        // Boost build curve
        return boostCurve_vs_RPM.Evaluate(rpm);
    }

    /// <summary>
    /// Get charge air temperature after compression and intercooling
    /// </summary>
    public float GetChargeTemperature(float ambientTemp_C, float currentBoost_bar)
    {
        // Boost is absolute bar, so anything at or below 1.013 (sea-level atmosphere) means no
        // compression heat.
        if (!IsBoosted() || currentBoost_bar <= 1.013f)
            return ambientTemp_C;

        // T2 = T1 * (P2/P1)^((gamma-1)/gamma) with gamma = 1.4
        float t1_K = ambientTemp_C + 273.15f;
        float pressureRatio = currentBoost_bar / 1.013f; // vs atmospheric

        float gamma = 1.4f;
        float exponent = (gamma - 1f) / gamma;
        // Example: 25 °C at 2.0 bar gives a pressure ratio of 1.974, and 298.15·1.974^0.2857 ≈
        // 362.1 K, a rise of 63.9 K.
        float t2_K = t1_K * Mathf.Pow(pressureRatio, exponent);

        // Account for compressor efficiency
        float heatRise = (t2_K - t1_K) / Mathf.Max(0.5f, compressorEfficiency);
        float t2_C = ambientTemp_C + heatRise;

        // Intercooler reduces temperature
        if (hasIntercooler)
        {
            // The intercooler removes its efficiency fraction of the rise above ambient, so the
            // charge never drops below ambient. For example, 91.3·0.7 ≈ 63.9 is removed, leaving
            // about 52.4 °C.
            float tempDrop = (t2_C - ambientTemp_C) * intercoolerEfficiency;
            t2_C -= tempDrop;
        }

        return t2_C;
    }
}
