/*
 * Holds serialisable per-vehicle intake sound adjustments for the Unity inspector. Most fields are
 * signed offsets that default to zero, leaving the base intake sound unchanged. The two Hz
 * overrides instead treat 0 as derive automatically. FormerlySerializedAs lets Unity load values
 * saved under the older field names into their renamed fields.
 */
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public class IntakeSoundProfile
{
    [Tooltip("OFFSET on broadband airflow turbulence")]
    [Range(-0.5f, 0.5f)] public float intakeNoise;
    [Tooltip("OFFSET on valve suction pulse strength")]
    [Range(-0.5f, 0.5f)] public float intakePulseAmount;
    [Tooltip("OFFSET on Helmholtz resonance intensity")]
    [Range(-0.5f, 0.5f)] public float intakeHelmholtz;
    /// <summary>
    /// Zero, the default, selects the geometry-derived frequency, so a real override must be above
    /// 0 Hz.
    /// </summary>
    [Tooltip("ABSOLUTE override for the Helmholtz resonant frequency (Hz). 0 = auto-derive from runner/plenum geometry. Set by the sound write-back so a hand-tuned intake pitch round-trips.")]
    [Range(0f, 800f)] public float intakeResonanceHzOverride;
    [Tooltip("OFFSET on throttle blade shear hiss")]
    [Range(-0.5f, 0.5f)] public float throttleShearAmount;
    [Tooltip("OFFSET on WOT induction roar")]
    [Range(-0.5f, 0.5f)] public float intakeRushAmount;
    [Tooltip("OFFSET on intake mix level")]
    [Range(-1f, 1f)] public float intakeLevel;
    [Tooltip("OFFSET on WOT intake gain boost")]
    [Range(-0.75f, 0.75f)] public float intakeWOTBoost;
    /// <summary>
    /// Assets saved with the intakeITBHowl name load into this field. Its range reaches +1 but only
    /// -0.5 below.
    /// </summary>
    [FormerlySerializedAs("intakeITBHowl")]
    [Tooltip("OFFSET on the tonal induction voice — pitched formant color on the pulse bus. Raise for ITB / short-runner engines (4A-GE), lower toward plenum/single-throttle commuters.")]
    [Range(-0.5f, 1f)] public float intakeVoiceAmount;
    [FormerlySerializedAs("intakeOverlapGrit")]
    [Tooltip("OFFSET on valve-overlap reversion gargle — spit-back chuffs at low RPM / low load. Pairs with aggressive cams + ITBs.")]
    [Range(-0.5f, 1f)] public float intakeReversionAmount;
    [Tooltip("OFFSET on acoustic openness (sealed airbox → cone filter → ITB/velocity stacks)")]
    [Range(-0.5f, 0.5f)] public float intakeOpenness;
    [Tooltip("OFFSET on runner column resonance level")]
    [Range(-0.5f, 0.5f)] public float intakeRunnerAmount;
    /// <summary>
    /// Like the Helmholtz override, 0 means auto-derive, and any positive value replaces the
    /// derived quarter-wave pitch.
    /// </summary>
    [Tooltip("ABSOLUTE override for the runner quarter-wave fundamental (Hz). 0 = auto-derive from runner length/diameter. Set by the sound write-back so a hand-tuned runner pitch round-trips.")]
    [Range(0f, 900f)] public float intakeRunnerHzOverride;
    [Tooltip("OFFSET on airbox cavity resonance level")]
    [Range(-0.5f, 0.5f)] public float intakeAirboxAmount;
    /// <summary>
    /// Unlike the normalised offsets, this one is in hertz and shifts the airbox frequency by up to
    /// ±100 Hz.
    /// </summary>
    [Tooltip("OFFSET on airbox resonance frequency (Hz)")]
    [Range(-100f, 100f)] public float intakeAirboxHz;
    [Tooltip("OFFSET on how strongly the tract opens with manifold pressure")]
    [Range(-0.75f, 0.75f)] public float intakeMapTracking;
}
