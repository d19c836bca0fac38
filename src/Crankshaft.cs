/*
 * Holds the data for a crankshaft as an asset that is created from the editor menu. It covers
 * rotating inertia, mass, journal sizes, counterweight balance, material, a balance-shaft flag, a
 * sound profile, and RPM and stress limits. It declares no methods, so its values only take effect
 * through code that reads these public fields.
 */
using UnityEngine;

/// <summary>
/// Crankshaft ScriptableObject defining PHYSICS/RECIPROCATING behavior.
/// Defines rotational inertia, weight, balance, and bearing geometry.
/// PHYSICS/RECIPROCATING COMPONENT - Defines inner crankshaft physics.
/// </summary>
[CreateAssetMenu(fileName = "New Crankshaft", menuName = "Engine Simulation/Components/Crankshaft", order = 2)]
public class Crankshaft : EngineComponent
{
    /// <summary>
    /// The Range attribute only limits the inspector slider, to between 0.03 and 0.2 kg·m². A value
    /// assigned from script is stored without any clamping.
    /// </summary>
    [Header("Crankshaft Specifications")]
    [Tooltip("Crankshaft rotational inertia in kg*m^2")]
    [Range(0.03f, 0.2f)]
    public float inertia_kgm2 = 0.095f;
    
    [Tooltip("Crankshaft weight in kilograms")]
    [Range(10f, 30f)]
    public float weight_kg = 14.0f;
    
    [Header("Bearing Specifications")]
    [Tooltip("Main bearing journal diameter in millimeters")]
    [Range(40f, 80f)]
    public float mainBearingDiameter_mm = 50f;
    
    [Tooltip("Rod bearing journal diameter in millimeters")]
    [Range(35f, 60f)]
    public float rodBearingDiameter_mm = 42f;
    
    [Tooltip("Counterweight design quality (0=basic, 1=fully balanced)")]
    [Range(0f, 1f)]
    public float balanceQuality = 0.85f;
    
    [Header("Material")]
    [Tooltip("Crankshaft material")]
    public CrankMaterial material = CrankMaterial.ForgedSteel;
    
    public enum CrankMaterial { CastIron, ForgedSteel, Billet, BilletLightweight }
    
    [Header("Balance")]
    [Tooltip("Has internal balance shaft for smoother operation")]
    public bool hasBalanceShaft = false;
    
    /// <summary>
    /// The profile is created inline, so a newly made asset already has a non-null sound profile.
    /// </summary>
    [Header("Sound Profile")]
    public CrankSoundProfile soundProfile = new CrankSoundProfile();
    
    [Header("Performance Limits")]
    [Tooltip("Maximum safe RPM for this crankshaft")]
    [Range(5000f, 12000f)]
    public float maxRPM = 7500f;
    
    /// <summary>
    /// The tooltip says lower means stronger. That runs opposite to strengthFactor on
    /// ConnectingRods, where higher means stronger.
    /// </summary>
    [Tooltip("Stress limit factor (lower = stronger)")]
    [Range(0.5f, 2.0f)]
    public float stressLimitFactor = 1.0f;
}
