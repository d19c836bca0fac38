using UnityEngine;

/// <summary>
/// 12 V lead-acid starter battery ScriptableObject.
/// Capacity sets how fast the charge drains; cold cranking amps set the internal resistance and so
/// the voltage sag while the starter draws; the two voltage limits mark where the ECU browns out
/// and where the starter can no longer turn the engine.
/// AUXILIARY COMPONENT - Read by BatterySimulation.
/// </summary>
[CreateAssetMenu(fileName = "New Battery", menuName = "Engine Simulation/Components/Battery", order = 12)]
public class Battery : EngineComponent
{
    // Open-circuit voltage of a rested lead-acid battery: about 11.8 V flat, 12.7 V full.
    private const float OCV_EMPTY_V = 11.8f;
    private const float OCV_FULL_V = 12.7f;
    // CCA is rated at -18 °C down to 7.2 V from a nominal 12.6 V; a warm battery has about half
    // that resistance.
    private const float CCA_TEST_DROP_V = 12.6f - 7.2f;
    private const float WARM_RESISTANCE_FACTOR = 0.5f;

    [Header("Capacity")]
    [Tooltip("Capacity in ampere-hours")]
    [Range(20f, 120f)]
    public float capacity_Ah = 60f;

    [Tooltip("Cold cranking amps (current held at -18 °C above 7.2 V)")]
    [Range(200f, 1000f)]
    public float coldCrankingAmps_A = 500f;

    [Header("Voltage Limits")]
    [Tooltip("Below this terminal voltage the ECU and injectors brown out")]
    [Range(8f, 12f)]
    public float minimumVoltage_V = 10.5f;

    [Tooltip("Below this terminal voltage the starter cannot crank")]
    [Range(7f, 11f)]
    public float starterCutoffVoltage_V = 9.6f;

    /// <summary>
    /// Rest (open-circuit) voltage for a state of charge 0..1, linear from 11.8 V empty to 12.7 V
    /// full. Example: 0.95 gives 12.66 V.
    /// </summary>
    public float GetOCV(float soc)
    {
        return Mathf.Lerp(OCV_EMPTY_V, OCV_FULL_V, Mathf.Clamp01(soc));
    }

    /// <summary>
    /// Internal resistance at working temperature, from the CCA rating:
    /// (12.6 − 7.2 V) / CCA × 0.5. Example: 500 CCA gives 5.4 mΩ, so a 160 A starter draw sags
    /// the terminal by about 0.9 V.
    /// </summary>
    public float GetInternalResistance_Ohm()
    {
        return CCA_TEST_DROP_V / Mathf.Max(coldCrankingAmps_A, 50f) * WARM_RESISTANCE_FACTOR;
    }
}
