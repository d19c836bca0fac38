using UnityEngine;

/// <summary>
/// Engine configuration and calibration asset.
/// </summary>
[CreateAssetMenu(fileName = "NewEngineConfig", menuName = "Engine Simulation/Engine Config", order = 1)]
public class EngineConfig : ScriptableObject
{
    [Header("General")]
    public string engineName = "4-Cylinder Petrol";
    public int cylinders = 4;
    public float displacementL = 2.0f;
    public float bore_mm = 86f;
    public float compressionRatio = 9.0f;

    /// <summary>MECHANICAL limit: the lowest maxRPM of the fitted parts. Derived, never player-set. Damage,
    /// fatigue and stroke building all key off this — do NOT redefine it as a player limit or over-rev
    /// damage would move with the rev-limiter setting and could never be avoided.</summary>
    [Tooltip("MECHANICAL limit — the lowest maxRPM of the fitted parts. Derived, not player-set. Damage and fatigue key off this, so raising the rev limiter can never make over-rev damage go away.")]
    public float redlineRPM = 7000f;

    /// <summary>PLAYER SET-POINT: where fuel is cut. Default equals redlineRPM so a stock car behaves
    /// exactly as before; lowering it is a detune, raising it above the mechanical limit is a bomb.</summary>
    [Tooltip("Player-set fuel-cut RPM, 0-20000. Independent of redlineRPM: setting it above the mechanical limit is allowed, and will float the valves and destroy the engine.")]
    public float revLimiterRPM = 7000f;

    /// <summary>Where the soft cut starts. Real ECUs retard ignition progressively under 200-1500 RPM so
    /// the engine feathers up to the limit instead of slamming into it; 0 restores the old hard cut.</summary>
    [Tooltip("Soft limiter band, 0-1500 RPM. The cut ramps in from zero at (revLimiterRPM - band) to full at revLimiterRPM, so the engine feathers up to the limit instead of slamming into it. 0 = hard cut.")]
    public float revLimiterSoftBandRPM;

    /// <summary>How the player-set limiter cuts. Displayed always; ignored below revLimiterRPM.</summary>
    [Tooltip("Fuel cut: injectors off, clean and quiet. Spark cut: fuel keeps flowing unburnt into the exhaust — harsher, and it bangs.")]
    public LimiterCutMode revLimiterCutMode;

    /// <summary>
    /// Read as seconds; only the 0-3 s range in the tooltip bounds it, and nothing here enforces
    /// that.
    /// </summary>
    [Tooltip("Overrun fuel-cut delay, 0-3 s. The ECU keeps injecting this long after lift-off before cutting fuel. Longer = more unburnt mixture reaches a hot exhaust on every lift, so burble/pops IF the exhaust lets them out. OEM is about 0.5-1.5 s.")]
    public float dfcoDelay_s = 0.6f;

    /// <summary>
    /// At or above this temperature overrun cut is allowed; 0 disables the inhibit.
    /// </summary>
    [Tooltip("Overrun fuel cut is INHIBITED below this coolant temperature, 0-90 C. Cutting fuel on a cold engine empties a port film that refills slowly, so the re-light after a rev-down arrives late and the engine can drop straight through idle. Every OEM strategy blocks DFCO until the engine is warm for exactly this reason. 0 = never inhibit.")]
    public float dfcoMinECT_C = 55f;
    
    /// <summary>
    /// Warm base target only; the closed-loop target is additionally floored at
    /// MinimumStableIdleRPM.
    /// </summary>
    [Tooltip("Base (warm) idle target RPM, 0-10000. Cold idle offset curve is added on top.")]
    public float idleTargetRPM = 850f;
    [Header("Idle Control")]
    [Tooltip("Closed loop: PID holds target RPM. Open loop: fixed base airflow (idle screw).")]
    public bool idleClosedLoopEnabled = true;
    /// <summary>
    /// Gains are throttle fractions per unit of RPM error. Example: 100 RPM low with Kp 0.0008 adds
    /// 0.08 throttle from P alone.
    /// </summary>
    [Tooltip("Idle P gain (throttle fraction per RPM of error). Auto-seeded per build.")]
    public float idleKp = 0.0008f;
    [Tooltip("Idle I gain (throttle fraction per RPM·s of error).")]
    public float idleKi = 0.0002f;
    [Tooltip("Idle D gain (throttle fraction per RPM/s of fall rate). Catches falling RPM.")]
    public float idleKd = 0.00003f;
    [Tooltip("Integral output clamp (throttle fraction).")]
    public float idleIntegralClamp = 0.15f;
    [Tooltip("Open-loop fixed idle airflow (throttle fraction, the 'idle screw').")]
    [Range(0f, 0.3f)]
    public float idleOpenLoopAirflow = 0.06f;
    [Tooltip("Emergency air below 70% of idle target. Disable to expose raw open-loop behavior.")]
    public bool idleAntiStallEnabled = true;

    /// <summary>
    /// Lowest idle the manifold physics can actually hold given this engine's valve timing.
    /// Derived, not player-set: a big-cam engine cannot idle low without stalling, because at
    /// near-zero RPM the overlap sucks exhaust back into the cylinder and purges the charge.
    /// The closed-loop controller clamps its target to this floor so it stops demanding an
    /// impossible idle and hunting for a throttle position that does not exist.
    /// </summary>
    public float MinimumStableIdleRPM
    {
        get
        {
            // With no camshaft fitted, the overlap rule cannot be evaluated and the lowest floor
            // of 700 RPM is used.
            if (camshaft == null) return 700f;
            // Overlap above 20 degrees raises the floor by 7.5 RPM per degree, clamped to
            // 700-1600. Example: 40 deg gives 800 + 20*7.5 = 950 RPM; 20 deg or less gives 800;
            // 130 deg or more reaches the 1600 cap.
            float overlap = camshaft.GetValveOverlap_deg();
            // Stock cam (~20 deg overlap) -> ~800 RPM floor. Each extra degree floors higher.
            return Mathf.Clamp(800f + Mathf.Max(0f, overlap - 20f) * 7.5f, 700f, 1600f);
        }
    }

    [Header("Environment")]
    [Tooltip("Standard atmospheric pressure at sea level (kPa)")]
    public float baroKPa = 101.3f;
    [Tooltip("Intake air temperature (C)")]
    public float iatCelsius = 20f;
    [Tooltip("Engine coolant temperature (C) - for future use with warmup")]
    public float ectCelsius = 90f;
    
    [Header("Rotating Components - Inertia")]
    [Tooltip("Crankshaft, rods, pistons - the core rotating assembly (kg*m^2)")]
    [Range(0.02f, 0.3f)]
    public float crankshaftInertia_kgm2 = 0.08f;
    [Tooltip("Flywheel inertia (kg*m^2)")]
    [Range(0.01f, 0.6f)]
    public float flywheelInertia_kgm2 = 0.25f;
    [Tooltip("Clutch disc inertia when engaged (kg*m^2)")]
    [Range(0.005f, 0.05f)]
    public float clutchInertia_kgm2 = 0.015f;
    [Tooltip("Gearbox internal components inertia (kg*m^2)")]
    [Range(0.01f, 0.1f)]
    public float gearboxInertia_kgm2 = 0.022f;
    [Tooltip("Accessory drive inertia - alternator, water pump, etc. (kg*m^2)")]
    [Range(0.01f, 0.1f)]
    public float accessoryInertia_kgm2 = 0.03f;
    
    [Header("Losses & Friction")]
    [Tooltip("Base friction torque vs RPM - includes all internal engine friction")]
    public AnimationCurve frictionNm_vs_RPM;
    [Tooltip("Accessory load torque vs RPM")]
    public AnimationCurve accessoryLoadNm_vs_RPM;
    /// <summary>
    /// Friction and accessory curves are authored for this displacement; losses are scaled relative
    /// to it, so changing it changes every loss even if the curves stay the same.
    /// </summary>
    [Tooltip("Displacement the friction/accessory curves were designed for (liters). Used to scale losses for different engine sizes.")]
    public float referenceDisplacementL = 1.8f;
    [Tooltip("Pumping loss torque per kPa of vacuum (Nm/kPa)")]
    public float pumpingLossNmPerKPa = 0.15f;
    [Tooltip("Additional viscous damping coefficient (Nm*s/rad)")]
    [Range(0.001f, 0.02f)]
    public float viscousDamping = 0.005f;
    
    [Header("Engine Response Tuning")]
    [Tooltip("Enable enhanced friction modeling (quadratic losses at high RPM)")]
    public bool useAdvancedFriction = true;
    
    [Header("Fuel System")]
    [Tooltip("Stoichiometric Air-Fuel Ratio")]
    public float stoichAFR = 14.7f;
    [Tooltip("Lower Heating Value of fuel (Joules per kg)")]
    public float fuelLHV_JperKg = 44000000f;
    [Tooltip("Fuel density (kg per Liter)")]
    public float fuelDensity_kgPerL = 0.74f;
    [Tooltip("Fuel octane rating (RON) — affects knock resistance")]
    public float fuelOctaneRating = 91f;
    
    [Tooltip("Injector flow rate (cubic centimeters per minute)")]
    public float injectorFlow_ccPerMin = 315f;
    /// <summary>
    /// 0 until filled in from the FuelInjector component; consumers should treat it as a derived
    /// value rather than a tuning input.
    /// </summary>
    [Tooltip("Maximum deliverable fuel (g/s) at max duty cycle — physical injector ceiling. When demand exceeds this the mixture goes lean (high-RPM/load starvation). Precomputed by EngineManager from the FuelInjector component.")]
    public float injectorMaxFuel_gps = 0f;
    [Tooltip("Time delay for injector to open (milliseconds)")]
    public float injectorDeadTime_ms = 1.1f;
    
    [Header("Starter")]
    [Tooltip("Torque produced by the starter motor (Nm)")]
    public float starterTorqueNm = 100f;
    [Tooltip("RPM at which the starter disengages")]
    public float crankingRPM = 500f;
    
    [Header("Intake")]
    [Tooltip("Manifold plenum volume in liters")]
    [Range(1f, 10f)]
    public float manifoldVolume_L = 3f;
    [Tooltip("Does this engine have a throttle plate? (Petrol=true, Diesel=false)")]
    public bool hasThrottlePlate = true;
    /// <summary>
    /// Only bounds compressor-outlet pressure on boosted engines; manifold vacuum can still fall
    /// below it.
    /// </summary>
    [Tooltip("Sanity floor for compressor-outlet pressure on boosted engines (kPa). Manifold vacuum is not clamped by this.")]
    public float minManifoldPressureKPa = 25f;
    [Tooltip("Minimum air flow via idle air control valve/bypass")]
    [Range(0.01f, 0.2f)]
    public float idleAirMin = 0.04f;
    
    [Tooltip("Overboost protection: fuel cut when MAP exceeds target by this margin (kPa)")]
    public float overboostMargin_kPa = 25f;
    
    [Tooltip("Fuel multiplier applied during cranking")]
    [Range(1f, 5f)]
    public float crankingFuelMultiplier = 3.0f;

    /// <summary>
    /// Linear from this value at -40 °C to 1.0 at +60 °C. Example: with 2.5, 10 °C lies halfway and
    /// gives 1.75.
    /// </summary>
    [Tooltip("Cold (warm-up) enrichment multiplier at -40°C. Tapers linearly to 1.0 at +60°C.")]
    [Range(1f, 4f)]
    public float coldEnrichmentAt40BelowC = 2.5f;

    [Tooltip("Coolant temp (°C) above which closed-loop fuel trim is allowed to activate.")]
    [Range(40f, 90f)]
    public float closedLoopMinECT_C = 60f;
    
    [Header("ECU Lookup Tables")]
    [Tooltip("Volumetric Efficiency table (RPM vs MAP). Values in percent (0-120).")]
    public LookupTable2D veTable;
    [Tooltip("Lambda target table (RPM vs MAP). Values are lambda ratio (0.7-1.3).")]
    public LookupTable2D lambdaTable;
    [Tooltip("Spark timing table (RPM vs MAP). Values in degrees BTDC.")]
    public LookupTable2D sparkTable;

    /// <summary>
    /// Order matters: table or calculator value first, then this trim, then knock retard, so knock
    /// protection still acts on the trimmed timing.
    /// </summary>
    [Tooltip("Global spark timing trim in degrees. Negative = retard. Applied after table/calculator, before knock retard.")]
    public float sparkTimingOffset_deg = 0f;

    [Header("Boost Control")]
    [Tooltip("Boost target table (RPM vs Throttle %). Values are target MAP in kPa absolute. Null for N/A engines.")]
    public LookupTable2D boostTargetTable;
    [Tooltip("Player quick-trim offset applied to the whole boost target table (kPa)")]
    public float boostTrim_kPa = 0f;
    
    [Header("Component References")]
    [Tooltip("Cylinder head component for VE/combustion calculations")]
    public CylinderHead cylinderHead;
    [Tooltip("Camshaft component for valve timing calculations")]
    public Camshaft camshaft;
    [Tooltip("Intake manifold component for runner tuning effects")]
    public IntakeManifold intakeManifold;
    [Tooltip("Exhaust header component for scavenging calculations")]
    public ExhaustHeader exhaustHeader;
    [Tooltip("Fuel injector component for fuel delivery calculations")]
    public FuelInjector fuelInjector;
    [Tooltip("Forced induction component (null for N/A engines)")]
    public ForcedInduction forcedInduction;
    
    [Header("Combustion")]
    [Tooltip("Models how efficiently fuel is converted to torque based on Lambda")]
    public AnimationCurve combustionEfficiency_vs_Lambda;

    /// <summary>Total rotational inertia of the engine assembly.</summary>
    public float TotalInertia
    {
        get
        {
            // gearboxInertia_kgm2 is not part of this sum, so changing it has no effect on
            // TotalInertia.
            return crankshaftInertia_kgm2 + flywheelInertia_kgm2 + 
                   clutchInertia_kgm2 + accessoryInertia_kgm2;
        }
    }
    
    /// <summary>True when a forced-induction component is fitted and reports boost.</summary>
    public bool IsBoosted => forcedInduction != null && forcedInduction.IsBoosted();
    
    /// <summary>Maximum boost in bar.</summary>
    public float MaxBoost_bar => forcedInduction != null ? forcedInduction.maxBoost_bar : 1f;
}
