using UnityEngine;

/// <summary>
/// Camshaft ScriptableObject defining valve timing and lift.
/// Duration and lift shape the VE curve (peak-VE rpm, port flow); the open/close points give the
/// valve overlap, which sets residual gas, idle stability and the cam's sound.
/// PHYSICS/BREATHING COMPONENT - Defines when and how far the valves open.
/// </summary>
[CreateAssetMenu(fileName = "New Camshaft", menuName = "Engine Simulation/Components/Camshaft", order = 6)]
public class Camshaft : EngineComponent
{
    [Header("Duration")]
    [Tooltip("Intake valve open duration in crank degrees (stock ~240, race 290+)")]
    [Range(180f, 330f)]
    public float intakeDuration_deg = 240f;

    [Tooltip("Exhaust valve open duration in crank degrees")]
    [Range(180f, 330f)]
    public float exhaustDuration_deg = 240f;

    [Header("Lift")]
    [Tooltip("Intake valve lift in millimeters")]
    [Range(6f, 16f)]
    public float intakeLift_mm = 9f;

    [Tooltip("Exhaust valve lift in millimeters")]
    [Range(6f, 16f)]
    public float exhaustLift_mm = 8.5f;

    /// <summary>
    /// Rocker/follower ratio applied on top of the lobe lift (1 = direct acting).
    /// </summary>
    [Tooltip("Lift multiplier from rocker ratio (1 = direct acting)")]
    [Range(0.8f, 1.8f)]
    public float liftMultiplier = 1f;

    /// <summary>
    /// 0 is a mild commuter profile, 1 a race profile: widens the VE band, lowers the combustion
    /// efficiency slightly and makes the idle lope.
    /// </summary>
    [Tooltip("Profile aggressiveness (0 = mild, 1 = race)")]
    [Range(0f, 1f)]
    public float aggressiveness = 0.2f;

    [Header("Valve Timing (at 0.050\" lift)")]
    [Tooltip("Intake valve opens, degrees before TDC")]
    [Range(-20f, 60f)]
    public float intakeOpenPoint_degBTDC = 10f;

    [Tooltip("Intake valve closes, degrees after BDC")]
    [Range(20f, 90f)]
    public float intakeClosePoint_degABDC = 50f;

    [Tooltip("Exhaust valve opens, degrees before BDC")]
    [Range(20f, 90f)]
    public float exhaustOpenPoint_degBBDC = 50f;

    [Tooltip("Exhaust valve closes, degrees after TDC")]
    [Range(-20f, 60f)]
    public float exhaustClosePoint_degATDC = 10f;

    [Header("Sound Profile")]
    public CamshaftSoundProfile soundProfile = new CamshaftSoundProfile();

    /// <summary>
    /// Valve overlap in crank degrees: intake opening before TDC plus exhaust closing after TDC,
    /// the window in which both valves are open. Stock timing 10/10 gives 20 degrees.
    /// </summary>
    public float GetValveOverlap_deg()
    {
        return Mathf.Max(0f, intakeOpenPoint_degBTDC + exhaustClosePoint_degATDC);
    }
}
