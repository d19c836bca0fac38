/*
 * Defines four serializable offset sets that layer onto EngineBaseSoundProfile. The cylinder head,
 * camshaft and crank sections supply per-part offsets, and SynthUserTrims adds per-user offsets on
 * top of base plus those. Every offset defaults to 0, so a fresh section leaves the base
 * untouched. The camshaft's lopeAmount and lopeWander are the exception: they hold absolute
 * values. Only SynthUserTrims has a method, Hash, which folds its fields into one float.
 */
using System;
using UnityEngine;

/// <summary>
/// Subclass head section — offsets on mechanical and valvetrain noise.
/// </summary>
[Serializable]
public class CylinderHeadSoundProfile
{
    [Tooltip("OFFSET on head mechanical noise floor")]
    [Range(-0.5f, 0.5f)] public float mechanicalNoise = 0f;
    [Tooltip("OFFSET on under-load mechanical noise boost")]
    [Range(-0.75f, 0.75f)] public float mechLoadBoost = 0f;
    [Tooltip("OFFSET on valvetrain noise (valve count / DOHC vs OHV). Composes with the cam's valvetrain offset — both add to base.")]
    [Range(-0.5f, 0.5f)] public float valvetrainNoise = 0f;
}

/// <summary>
/// Subclass camshaft section — character-only aggregate (no RPM/flow/valve-timing fields).
/// </summary>
[Serializable]
public class CamshaftSoundProfile
{
    [Tooltip("OFFSET on combustion pulse rise speed (cam profile sharpness)")]
    [Range(-0.5f, 0.5f)] public float pulseAttack = 0f;
    [Tooltip("OFFSET on combustion pulse burn length")]
    [Range(-0.7f, 0.7f)] public float pulseDuration = 0f;
    [Tooltip("OFFSET on pulse punch — aggressive cams = harder pulses")]
    [Range(-0.5f, 0.5f)] public float pulseHardness = 0f;
    [Tooltip("OFFSET on load response sensitivity")]
    [Range(-1f, 1f)] public float loadSensitivity = 0f;
    [Tooltip("OFFSET on valvetrain noise (DOHC/race cam = +). Composes with the head's valvetrain offset.")]
    [Range(-0.5f, 0.5f)] public float valvetrainNoise = 0f;
    [Tooltip("OFFSET on how much harmonics fade at idle (big cams = + harmonics at idle)")]
    [Range(-0.5f, 0.5f)] public float harmonicIdleFade = 0f;
    [Tooltip("OFFSET on idle pulse discreteness (big cams = choppier, more separated idle chuffs)")]
    [Range(-0.5f, 0.5f)] public float idlePulseSharpness = 0f;
    [Tooltip("OFFSET on cylinder-to-cylinder power variation (aggressive cams = +)")]
    [Range(-0.25f, 0.25f)] public float cylinderImbalance = 0f;
    [Tooltip("OFFSET on per-cycle random variation (cam overlap → idle instability)")]
    [Range(-0.4f, 0.4f)] public float cycleVariation = 0f;
    [Tooltip("Cam choppiness / idle lope — overlap-driven torque irregularity. 0 = smooth commuter, 1 = aggressive race lope. Left at the default (0.25) it is auto-derived from the camshaft's real valve overlap, duration and aggressiveness; set any other value to override.")]
    [Range(0f, 1f)] public float lopeAmount = 0.25f;
    [Tooltip("Lope character: 0 = regular rhythmic chop (fixed cylinder-to-cylinder pattern, locked to crank rotation), 1 = wandering/surging lope (slow random breathing).")]
    [Range(0f, 1f)] public float lopeWander = 0.5f;
    [Tooltip("Take lopeAmount verbatim instead of auto-deriving it from valve geometry. Set automatically by the sound write-back so a tuned lope round-trips exactly, including a lope that happens to land on the 0.25 'auto' sentinel.")]
    public bool overrideLope = false;
}

/// <summary>
/// Subclass crank section — inertia/firing-order-derived modifiers layered on top of base.
/// </summary>
[Serializable]
public class CrankSoundProfile
{
    [Tooltip("OFFSET on RPM fluctuation (added on top of base AND the physical balance estimate). + = more idle wobble.")]
    [Range(-0.5f, 0.5f)] public float rpmFluctuation = 0f;
    [Tooltip("OFFSET on harmonic jitter (added on top of base AND the physical balance estimate). + = rougher.")]
    [Range(-0.15f, 0.15f)] public float harmonicJitter = 0f;
}

/// <summary>
/// Per-user personality offsets layered on top of base + subclass modifiers.
/// All fields default to neutral (0 = no change).
/// </summary>
[Serializable]
public class SynthUserTrims
{
    [Header("Idle Character")]
    [Tooltip("OFFSET on RPM fluctuation (crank speed wobble from torque pulses)")]
    [Range(-1f, 1f)] public float rpmFluctuation = 0f;
    [Tooltip("OFFSET on cylinder-to-cylinder power variation")]
    [Range(-0.3f, 0.3f)] public float cylinderImbalance = 0f;
    [Tooltip("OFFSET on per-cycle random variation")]
    [Range(-0.5f, 0.5f)] public float cycleVariation = 0f;
    [Tooltip("OFFSET on crank inertia multiplier (slower/deeper vs quicker lope swings)")]
    [Range(-2f, 2f)] public float idleCrankInertia = 0f;
    [Tooltip("OFFSET on idle pulse discreteness")]
    [Range(-1f, 1f)] public float idlePulseSharpness = 0f;
    [Tooltip("OFFSET on idle mechanical emphasis")]
    [Range(-1.5f, 1.5f)] public float idleMechEmphasis = 0f;
    [Tooltip("OFFSET on engine balance shake at idle")]
    [Range(-1.5f, 1.5f)] public float engineShakeLevel = 0f;

    [Header("Cam Lope")]
    [Tooltip("OFFSET on cam lope amount")]
    [Range(-1f, 1f)] public float lopeAmount = 0f;
    [Tooltip("OFFSET on lope character (rhythmic chop vs wandering surge)")]
    [Range(-1f, 1f)] public float lopeWander = 0f;
    [Tooltip("OFFSET on the RPM above idle at which the lope fades out")]
    [Range(-2000f, 2000f)] public float lopeFadeRpm = 0f;

    [Header("Levels")]
    [Tooltip("OFFSET on how much harmonics fade at idle")]
    [Range(-1f, 1f)] public float harmonicIdleFade = 0f;
    [Tooltip("OFFSET on mechanical layer mix level")]
    [Range(-2f, 2f)] public float mechanicalLevel = 0f;
    [Tooltip("OFFSET on harmonic stack mix level")]
    [Range(-2f, 2f)] public float harmonicLevel = 0f;

    /// <summary>
    /// Returns a weighted sum of all thirteen fields, each with its own coefficient, so a change to
    /// one trim normally changes the result; all-zero trims give 0. lopeFadeRpm gets 0.00107
    /// because its range is about 1000 times wider: 2000 × 0.00107 ≈ 2.14, close to a unit change
    /// in rpmFluctuation (1.01). Distinct weights still let two different trim sets sum to the same
    /// value.
    /// </summary>
    public float Hash()
    {
        return rpmFluctuation * 1.01f + cylinderImbalance * 2.03f + cycleVariation * 3.07f
             + idleCrankInertia * 4.13f + idlePulseSharpness * 5.21f + idleMechEmphasis * 6.31f + engineShakeLevel * 7.43f
             + lopeAmount * 8.53f + lopeWander * 9.61f + lopeFadeRpm * 0.00107f + harmonicIdleFade * 10.71f + mechanicalLevel * 11.83f
             + harmonicLevel * 12.91f;
    }
}
