using UnityEngine;

/// <summary>
/// Everything a goal or a state op can see and touch.
///
/// Extending the game with a new subsystem means adding a field or a property HERE,
/// so the evaluators never have to find objects in the scene themselves.
/// </summary>
public class ScenarioContext
{
    public EngineController engine;
    public EngineManager engineManager;
    public TuneManager tuneManager;
    public EngineUIController ui;
    public SetupPageController setupPage;

    // Convenience views. These are null while the engine or engine manager is missing.

    public EnginePhysics Physics => engine != null ? engine.physics : null;
    public IECU Ecu => engine != null ? engine.ecu : null;
    /// <summary>
    /// Null when the ECU is not a PetrolECU, even while Ecu is non-null.
    /// </summary>
    public PetrolECU Petrol => engine != null ? engine.ecu as PetrolECU : null;
    public DrivetrainPhysics Drive => engine != null ? engine.drivetrain : null;
    /// <summary>
    /// Null whenever the drivetrain is missing, as well as when the engine is.
    /// </summary>
    public DynoSimulation Dyno => engine != null && engine.drivetrain != null ? engine.drivetrain.dyno : null;
    public DamageSimulation Damage => engine != null ? engine.damage : null;
    public ThermalManager Thermal => engine != null ? engine.thermalManager : null;
    public EngineConfig Config => engineManager != null ? engineManager.runtimeConfig : null;

    /// <summary>The rev limiter RPM, falling back to redline when no limiter is set.</summary>
    public float RevLimitRPM
    {
        get
        {
            EngineConfig c = Config;
            // With no config this falls back to a fixed 7000 RPM.
            if (c == null) return 7000f;
            // A limiter at or below 500 RPM counts as unset. Example: limiter 0, redline 6500
            // gives 6500.
            return c.revLimiterRPM > 500f ? c.revLimiterRPM : c.redlineRPM;
        }
    }

    /// <summary>True when the engine should be running but is not.</summary>
    public bool Stalled
    {
        get
        {
            EnginePhysics p = Physics;
            // Cranking is excluded so the low RPM during a start attempt does not read as a stall.
            return engine != null && engine.ignitionOn && !engine.cranking && p != null && p.rpm < 50f;
        }
    }

    public bool Seized => Damage != null && Damage.engineSeized;

    /// <summary>
    /// Only the engine and the engine manager are required; the UI, TuneManager and setup page may
    /// be null.
    /// </summary>
    public bool IsValid => engine != null && engineManager != null;
}
