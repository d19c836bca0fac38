using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "New Exhaust Header", menuName = "Engine Simulation/Components/Exhaust Header", order = 9)]
[Serializable]
public class ExhaustHeader : EngineComponent
{
    [Header("Turbocharging")]
    [Tooltip("Is this a turbo header/manifold with a turbine mounting flange? " +
             "Turbochargers only appear in the Setup forced-induction dropdown when a turbo header is fitted.")]
    public bool isTurboHeader = false;

    [Tooltip("Factory-fitted forced induction that is auto-loaded when the player fits this header. " +
             "Turbo headers: assign the turbo it ships with. N/A headers: assign the None (N/A) component " +
             "so switching back removes the turbo. Leave null to keep whatever is currently fitted.")]
    public ForcedInduction standardForcedInduction;

    /// <summary>Can this header fit the currently-fitted forced induction? Switching headers away from a
    /// compatible turbo removes it (set standardForcedInduction on the replacement header to auto-fit one).</summary>
    public bool SupportsForcedInduction(ForcedInduction fi)
    {
        // No forced induction fitted = always compatible (your spare turbo must never block a header swap)
        if (fi == null || !fi.HasTurbo()) return true;
        // From here on a turbo is fitted, so only a turbo header can keep it.
        if (!isTurboHeader) return false; // N/A header with a turbo fitted

        // Turbo header: empty list = any turbo, otherwise the explicit whitelist
        return compatibleForcedInduction == null ||
               compatibleForcedInduction.Count == 0 ||
               compatibleForcedInduction.Contains(fi);
    }

    // === ENUMS ===
    public enum CollectorType
    {
        MergedCollector,   // Tri-Y 180deg (paired 180 apart) - torque focused
        SteppedMerge,      // 4-2-1 stepped - balanced
        TriY,              // True Tri-Y (three-way first merge)
        LogStyle           // Log-style (common street header)
    }

    public enum SilencerType
    {
        StraightPipe,      // No silencer - brutal combustion pops, max bang
        Resonator,         // Straight-through resonator section - tuned drone, loud
        Sport,             // Aggressive aftermarket silencer - moderate damping
        Stock              // Stock catalytic cans/silencers - quietest, muffled overpressure rumble
    }

    public enum HeaderMaterial
    {
        CastIron,          // Heavy, durable, heat retention
        MildSteel,         // Cheap, corrosion prone
        StainlessSteel,    // Common race/street header
        Inconel,           // Heat-resistant performance alloy
        Titanium           // Lightweight premium alloy
    }

    // === HEADER GEOMETRY ===

    [Header("Primary Tubes")]
    [Tooltip("Primary tube length in millimeters")]
    [Range(300f, 1200f)]
    public float primaryLength_mm = 700f;

    [Tooltip("Primary tube diameter in millimeters")]
    [Range(30f, 60f)]
    public float primaryDiameter_mm = 38f;

    [Header("Collector")]
    [Tooltip("Collector merge type")]
    public CollectorType collectorType = CollectorType.SteppedMerge;

    [Tooltip("Collector outlet diameter in millimeters")]
    [Range(50f, 100f)]
    public float collectorDiameter_mm = 63f;

    /// <summary>
    /// This is only a stored spec. None of the formulas in this class read it.
    /// </summary>
    [Tooltip("Number of primaries merging into each first-stage collector (e.g. 2 for paired merge, 3 for TriY)")]
    [Range(1, 6)]
    public int primariesPerCollector = 2;

    [Header("Flow Characteristics")]
    [Tooltip("Back pressure at peak flow in kPa")]
    [Range(1f, 15f)]
    public float backPressure_kPa = 4f;

    [Header("Aftertreatment / Silencing")]
    [Tooltip("Catalytic converter fitted. A hot cat quietly oxidises small amounts of " +
             "unburnt fuel (which is why stock cars don't pop) but a big slug of misfired " +
             "charge overwhelms it and lights violently.")]
    public bool hasCatalyst = true;

    [Tooltip("Silencer after the collector. Sets the silencer volume (how much unburnt " +
             "mixture can accumulate before it lights = boom size), how much of an in-pipe " +
             "combustion actually radiates out, and how confined the blast is.")]
    public SilencerType silencerType = SilencerType.Stock;

    [Header("Material")]
    [Tooltip("Header material")]
    public HeaderMaterial material = HeaderMaterial.StainlessSteel;

    [Header("Physical Properties")]
    [Tooltip("Header weight in kilograms")]
    [Range(3f, 20f)]
    public float headerWeight_kg = 7f;

    /// <summary>
    /// This list is read only by SupportsForcedInduction, and only once isTurboHeader is true. A
    /// null list and an empty list both accept any turbo.
    /// </summary>
    [Tooltip("Explicit compatible turbochargers. Empty = any turbo fits (if this is a turbo header).")]
    public List<ForcedInduction> compatibleForcedInduction = new List<ForcedInduction>();

    [Header("Sound Profile")]
    public ExhaustSoundProfile soundProfile = new ExhaustSoundProfile();

    [Header("Visual")]
    public GameObject visualPrefab;

    // === CALCULATIONS ===

    /// <summary>
    /// Get primary tube internal volume in cubic centimetres
    /// </summary>
    public float GetPrimaryVolume_cc()
    {
        // Millimetre inputs give mm³, and dividing by 1000 gives cc. For example, a 38 mm by 700
        // mm primary is π·19²·700/1000 ≈ 794 cc.
        float radius_mm = (primaryDiameter_mm / 2f);
        return Mathf.PI * radius_mm * radius_mm * primaryLength_mm / 1000f;
    }

    /// <summary>
    /// Get approximate total header volume (primaries + collectors + flanges) in litres
    /// for a bank of the given cylinder count. Used as the shared exhaust-runner volume
    /// for Helmholtz tuning. Minimum of 0.2 L represents the collector/flange region with no primaries.
    /// </summary>
    public float GetHeaderVolume_L(int cylindersPerBank)
    {
        // A count of zero or a negative count is treated as one cylinder.
        int n = Mathf.Max(1, cylindersPerBank);
        float primaryR = primaryDiameter_mm * 0.0005f;  // diameter → radius in metres
        float collectorR = collectorDiameter_mm * 0.0005f; // diameter → radius in metres
        float lengthM = primaryLength_mm / 1000f;
        // The primary volume scales with the cylinder count, but the 300 mm collector term is
        // counted once per bank.
        float primaryVol = n * Mathf.PI * primaryR * primaryR * lengthM; // m³
        float collectorVol = Mathf.PI * collectorR * collectorR * 0.3f;   // m³ (approx 300mm collector)
        // Example with 4 cylinders, 38 mm by 700 mm primaries and a 63 mm collector: 3.18 L + 0.94
        // L ≈ 4.1 L. The result is always kept between 0.2 and 12 L.
        return Mathf.Clamp((primaryVol + collectorVol) * 1000f, 0.2f, 12f); // convert to litres, clamp plausible range
    }
    
    /// <summary>
    /// How much aftertreatment volume the silencer adds after the collector.
    /// 
    /// Unburnt mixture that passes through the cylinder / combustion chain (valve overlap + backfire
    /// slugs — see EngineSimulation) spools through the header and accumulates in this tail before
    /// igniting, exactly like real afterfire: the freer the exhaust (cat off + straight-through can)
    /// the bigger the slug that can build up, and the LARGER the eventual blast. A stock cat + long
    /// spirals is the opposite — small volume, the cat oxidises anything that gets through
    /// (FiringModel.TryCatalystOxidation), and the cans spread the blast zone so it sounds muted.
    /// 
    /// These are aftertreatment boom volumes — separate from the few-cc of combustion chamber where
    /// valve-overlap pops are actually fired, which is added on top in
    /// CombustionChamber.EffectiveBoomZoneVolume.
    /// </summary>
    public float GetSilencerVolume_L()
    {
        // Freer silencers return smaller volumes here but higher values from
        // GetSilencerTransmission. Keep the two tables consistent when adding a type.
        switch (silencerType)
        {
            case SilencerType.StraightPipe: return 0.8f;   // cat + can removed — straight open pipe
            case SilencerType.Resonator:    return 3f;     // straight-through resonator section
            case SilencerType.Sport:        return 8f;     // aggressive aftermarket silencer
            // Stock and any unlisted enum value fall through to the largest volume.
            default:                        return 15f;    // stock cans — largest volume, quietest
        }
    }

    /// <summary>
    /// Fraction of an aftertreatment ignition's energy that actually reaches the cylinder-side
    /// charge — even though the area and gas volume are the full boom zone. Final-stage aborption:
    /// STRAIGHT PIPE expands freely to atmosphere, so the cylinder feed-forward path is
    /// unobstructed (most of the boom reaches the cylinder); stock cans are a MUTE — multiple
    /// expansion chambers, turbulence vanes and absorptive packing dissipate the blast before it
    /// gets back up the collector into the cylinder. This is the mechanical answer to "stock
    /// silencers quieten the BOOM, not just the BANG": properly muffled mild pops are inaudible.
    /// </summary>
    public float GetSilencerTransmission()
    {
        switch (silencerType)
        {
            case SilencerType.StraightPipe: return 1.0f;   // unobstructed open pipe: boom reaches the engine
            case SilencerType.Resonator:    return 0.75f;  // straight-through resonator: mostly transmissive
            case SilencerType.Sport:        return 0.5f;   // moderate damping
            // Stock and any unlisted enum value get the strongest damping.
            default:                        return 0.22f;  // stock cans: stout muffler
        }
    }

    /// <summary>
    /// Get tuning RPM (approximate peak torque RPM from fundamental tuning)
    /// Based on simple quarter-wave formula
    ///RPM ≈ (Cross-section to tube length ratio × speed of sound) / (2 × pipe length)
    /// </summary>
    public float GetTuningRPM(int cylinderCount)
    {
        // Simplified approximation - actual calculation is complex
        float pipeLength_cm = primaryLength_mm / 10f;
        // The cylinderCount argument is not used. For example, 700 mm gives 70 cm, so 250000/70 ≈
        // 3571 RPM. A zero length would divide by zero, but the Range keeps the length at 300 mm
        // or more.
        float tuningRPM = 250000f / pipeLength_cm; // Rough approximation
        return tuningRPM;
    }
    
    /// <summary>
    /// Get scavening effectiveness multiplier (further improvement of volumetric efficiency)
    /// </summary>
    public float GetScavengingMultiplier()
    {
        // Different collector types offer different scavenging benefits
        float collectorMultiplier;
        switch (collectorType)
        {
            case CollectorType.TriY:
                collectorMultiplier = 1.05f; // True Tri-Y balances scavenging with torque
                break;
            case CollectorType.MergedCollector:
                collectorMultiplier = 1.02f; // Paired merge 180 apart
                break;
            case CollectorType.SteppedMerge:
                collectorMultiplier = 1.0f; // Baseline (4-2-1)
                break;
            case CollectorType.LogStyle:
                collectorMultiplier = 0.92f; // Log-style trades scavenging for cost/packaging
                break;
            default:
                collectorMultiplier = 1.0f;
                break;
        }
        
        // Additional info: back pressure affects scavenging
        // Lower backpressure = better scavenging
        float backPressureMultiplier = Mathf.Lerp(1.05f, 0.90f, backPressure_kPa / 15f);
        
        // The two factors multiply. For example, LogStyle at 15 kPa gives 0.92·0.90 ≈ 0.83.
        return collectorMultiplier * backPressureMultiplier;
    }
}
