using UnityEngine;

/// <summary>
/// Categories of physical state a FailureDescriptor's transition can mutate.
/// </summary>
public enum StateOpKind
{
    // Thermal — cold/warm-start transitions.
    ThermalCold = 0,
    /// <summary>
    /// The numeric values are explicit, so reordering entries keeps any stored values valid.
    /// </summary>
    ThermalWarm = 1,

    // Coolant node temperature.
    NodeTemp = 2,

    // Component health.
    ComponentHealth = 3,

    // Force-fail a health channel.
    ForceFailure = 4,

    // Reservoir levels.
    CoolantLevel = 5,
    OilLevel = 6,

    // Gear / dyno state.
    Gear = 7,
    DynoMode = 8,

    /// <summary>
    /// Gear, DynoMode and DynoExcitation all change drivetrain or dyno state rather than engine
    /// health.
    /// </summary>
    DynoExcitation = 9,

    // Time-scaled warmup.
    TimeScaleWarmup = 10,

    // Time-scaled damage.
    TimeScaleDamage = 11,
}

/// <summary>
/// Surface regions of the engine: ports and junction seams.
/// </summary>
public enum SurfaceRegion : byte
{
    // Engine surfaces.
    Side = 0,
    Top = 1,
    Bottom = 2,

    // Engine junction zones.
    SeamToBlock = 3,
    SeamToHead = 4,
    SeamToIntake = 5,
    SeamToExhaust = 6,
    SeamToGearbox = 7,

    /// <summary>
    /// Count is not a region; it holds the number of real regions, suitable for sizing per-region
    /// arrays.
    /// </summary>
    Count = 8,
}
