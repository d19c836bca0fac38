/*
 * Holds serialisable per-vehicle exhaust sound adjustments, shown as sliders in the Unity
 * inspector. Nearly every field is a signed offset that defaults to zero, so a new profile leaves
 * the base exhaust sound unchanged. The one exception is exhaustMergeOverride, an absolute value
 * whose default of -1 selects automatic derivation. The Range attributes only bound the inspector
 * sliders; values set from code are not clamped here.
 */
using UnityEngine;

[System.Serializable]
public class ExhaustSoundProfile
{
    [Tooltip("OFFSET on exhaust volume — race exhaust +, restrictive stock -")]
    [Range(-1f, 1f)] public float exhaustLevel;
    [Tooltip("OFFSET on exhaust vs engine-bay dominance — race +")]
    [Range(-0.5f, 0.5f)] public float exhaustMix;
    [Tooltip("OFFSET on exhaust gas temperature (shifts resonance pitch). Race +")]
    [Range(-0.5f, 0.5f)] public float exhaustTempNorm;
    [Tooltip("OFFSET on pipe standing wave intensity — polished stainless race headers ring more")]
    [Range(-0.5f, 0.5f)] public float exhaustResonance;
    [Tooltip("OFFSET on muffler HF cutoff (+ = more muffled, - = straighter pipe)")]
    [Range(-0.5f, 0.5f)] public float mufflerDamping;
    /// <summary>
    /// This offset has the widest span in the profile, ±1.5, compared with at most ±1 for the other
    /// fields.
    /// </summary>
    [Tooltip("OFFSET on exhaust saturation drive — turbulence and backpressure distortion")]
    [Range(-1.5f, 1.5f)] public float distortionDrive;
    [Tooltip("OFFSET on even/odd harmonic balance from asymmetric saturation")]
    [Range(-0.5f, 0.5f)] public float distortionAsymmetry;
    [Tooltip("OFFSET on high-RPM exhaust gain boost — tuned race headers resonate harder at top-end")]
    [Range(-0.75f, 0.75f)] public float exhaustRPMBoost;
    [Tooltip("OFFSET on outlet turbulence (flow-gated fuzz on pulse edges + steady WOT roar)")]
    [Range(-0.5f, 0.5f)] public float outletTurbulence;
    [Tooltip("OFFSET on muffler packing flow hiss (negative for straight pipes)")]
    [Range(-0.5f, 0.5f)] public float mufflerFlowNoise;

    /// <summary>
    /// The voice, transient and afterfire groups below follow the same rule: zero means no change
    /// from the base sound.
    /// </summary>
    [Header("Voice / Formants (offsets)")]
    [Tooltip("OFFSET on formant 'voice' bus level — the engine's singing resonance")]
    [Range(-1f, 1f)] public float formantLevel;
    [Tooltip("OFFSET on formant brightness (shifts all voice formant frequencies)")]
    [Range(-0.75f, 0.75f)] public float formantBrightness;
    [Tooltip("OFFSET on formant Q / resonance sharpness")]
    [Range(-0.75f, 0.75f)] public float formantResonance;
    [Tooltip("OFFSET on dry signal mix kept alongside the resonated voice")]
    [Range(-0.5f, 0.5f)] public float formantDryMix;
    [Tooltip("OFFSET on how much combustion pulse feeds the voice bus")]
    [Range(-1f, 1f)] public float voicePulseDrive;
    [Tooltip("OFFSET on the top-end harmonic band level — a straight-through system lets the upper series out, a stock silencer eats it")]
    [Range(-1f, 1f)] public float topEndLevel;
    [Tooltip("OFFSET on how far up the top-end series reaches")]
    [Range(-0.75f, 0.75f)] public float topEndReach;

    [Header("Transient (offsets)")]
    [Tooltip("OFFSET on throttle blip transient amount")]
    [Range(-0.5f, 0.5f)] public float blipAmount;

    [Header("Afterfire (offsets)")]
    [Tooltip("OFFSET on how much in-pipe combustion radiates out — decat/straight +, long stock -")]
    [Range(-1f, 1f)] public float afterfireAudibility;
    [Tooltip("OFFSET on how readily mixture lights in the pipe — hot short race system +")]
    [Range(-1f, 1f)] public float afterfireIgnition;
    [Tooltip("OFFSET on positive-phase length / LF weight — big cans +")]
    [Range(-0.5f, 0.5f)] public float afterfireBoom;
    [Tooltip("OFFSET on rise sharpness / HF snap — short primaries, open outlet +")]
    [Range(-0.5f, 0.5f)] public float afterfireCrack;
    /// <summary>
    /// Any negative value, including the default -1, means derive from collectorType; 0..1 is used
    /// as given. Zero therefore means true duals, not automatic.
    /// </summary>
    [Tooltip("ABSOLUTE override for exhaust merge (0 = true duals, 1 = merged collectors). Negative = auto-derive from collectorType. Set by the sound write-back so a hand-tuned merge round-trips.")]
    [Range(-1f, 1f)] public float exhaustMergeOverride = -1f;
}
