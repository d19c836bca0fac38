using UnityEngine;
using System;

/// <summary>
/// Master manager component that orchestrates all engine components
/// Builds EngineConfig from attached components at runtime
/// Provides validation and calculated engine characteristics
/// </summary>
public class EngineManager : MonoBehaviour
{
    // ================================================================
    // EVENTS
    // ================================================================

    /// <summary>
    /// Fires after RebuildConfiguration completes successfully.
    /// </summary>
    public event System.Action OnComponentsChanged;

    // ================================================================
    // COMPONENT REFERENCES
    // ================================================================

    [Header("Engine Components")]
    public EngineBase engineBase;
    public Crankshaft crankshaft;
    public Pistons pistons;
    public ConnectingRods connectingRods;
    public CylinderHead cylinderHead;
    public Camshaft camshaft;
    public IntakeManifold intakeManifold;
    public ExhaustHeader exhaustHeader;
    public FuelInjector fuelInjector;
    
    [Header("Forced Induction (Optional)")]
    [Tooltip("Leave null for naturally aspirated engines")]
    public ForcedInduction forcedInduction;

    [Header("Drivetrain Components")]
    public Flywheel flywheel;
    public Clutch clutch;
    public Gearbox gearbox;

    [Header("Auxiliary Components")]
    [Tooltip("Leave null to use defaults")]
    public EngineMounts engineMounts;
    public Battery battery;

    // ================================================================
    // CONFIGURATION BUILDER
    // ================================================================

    [Header("Runtime Configuration")]
    [Tooltip("Runtime engine configuration built from components")]
    public EngineConfig runtimeConfig;

    [Header("References")]
    [Tooltip("Reference to the engine controller")]
    public EngineController engineController;

    [Header("Additional Configuration")]
    [Tooltip("Flywheel inertia fallback if no flywheel component assigned")]
    [Range(0.01f, 0.6f)]
    public float flywheelInertia_kgm2 = 0.08f;

    [Tooltip("Clutch inertia fallback if no clutch component assigned")]
    [Range(0.005f, 0.05f)]
    public float clutchInertia_kgm2 = 0.015f;

    [Tooltip("Minimum manifold vacuum in kPa")]
    [Range(20f, 50f)]
    public float minManifoldPressure_kPa = 25f;

    // ================================================================
    // LIFECYCLE
    // ================================================================

    // Track which base the per-engine seeded one-shot defaults were applied for.
    // When the player swaps the base, these no longer match, and the next rebuild
    // re-seeds from the incoming base and writes back to config. Otherwise any edit
    // the tuner makes to a seeded value would be overwritten on subsequent rebuilds.
    // Redline, displacement, compression etc. are still authored fresh every
    // rebuild — only the tuner-editable values are one-shot.
    private EngineBase _idleSeededForBase;
    private EngineBase _revLimiterSeededForBase;
    // Mirror of the above for ECU lookup tables — without this, swapping the
    // engine base wouldn't regenerate VE/Lambda/Spark tables in EnsureECUTables
    // (since the runtime boost/load axis check would still match).
    private EngineBase _tablesBuiltForBase;
    
    void Awake()
    {
        // Create new runtime config if not assigned
        if (runtimeConfig == null)
        {
            runtimeConfig = ScriptableObject.CreateInstance<EngineConfig>();
        }
        
        // Build configuration from components
        RebuildConfiguration();
    }
    
    /// <summary>
    /// Rebuilds EngineConfig from all attached components
    /// Call this after changing components
    /// </summary>
    public void RebuildConfiguration()
    {
        // Every required part must be assigned and compatible before any derived value is read,
        // because the calculations below dereference crankshaft, pistons, rods, head, manifold and
        // injector without null checks.
        if (!ValidateComponents())
        {
            Debug.LogError("EngineManager: Cannot build configuration - components are invalid!");
            // On failure the previous runtimeConfig contents stay in place untouched and
            // OnComponentsChanged does not fire, so listeners keep seeing the last valid build.
            return;
        }
        
        // Calculate derived values
        float displacement = CalculateDisplacement();
        float compressionRatio = CalculateCompressionRatio();
        float redline = CalculateRedline();
        
        // Build configuration
        runtimeConfig.engineName = engineBase.componentName;
        runtimeConfig.cylinders = engineBase.cylinders;
        runtimeConfig.displacementL = displacement;
        runtimeConfig.compressionRatio = compressionRatio;
        runtimeConfig.redlineRPM = redline;
        // Rev limiter is a tuner-editable one-shot — seeded from redline once per
        // base. Without this guard, every settings change (forced induction, fuel
        // type, etc.) would silently overwrite a player's tuned limiter back
        // to base-spec.
        if (_revLimiterSeededForBase != engineBase)
        {
            // The limiter is seeded before EnsureECUTables runs, because the RPM axis is built
            // from revLimiterRPM; on the first build after a base swap the axis therefore spans
            // the new redline, not the old limiter.
            runtimeConfig.revLimiterRPM = redline;
            _revLimiterSeededForBase = engineBase;
        }
        runtimeConfig.stoichAFR = engineBase.stoichAFR;
        runtimeConfig.fuelLHV_JperKg = engineBase.fuelLHV_J_kg;
        runtimeConfig.fuelDensity_kgPerL = engineBase.fuelDensity_kg_L;
        runtimeConfig.fuelOctaneRating = engineBase.recommendedOctane;
        runtimeConfig.bore_mm = engineBase.bore_mm;
        runtimeConfig.sparkTimingOffset_deg = engineBase.sparkTimingOffset_deg;

        // Component inertias from assigned components
        runtimeConfig.crankshaftInertia_kgm2 = crankshaft.inertia_kgm2;
        runtimeConfig.flywheelInertia_kgm2 = flywheel != null ? flywheel.inertia_kgm2 : flywheelInertia_kgm2;
        runtimeConfig.clutchInertia_kgm2 = clutch != null ? clutch.inertia_kgm2 : clutchInertia_kgm2;
        runtimeConfig.gearboxInertia_kgm2 = gearbox != null ? gearbox.inertia_kgm2 : 0.022f;

        // Accessory inertia is derived from engine size — a larger engine
        // has more driven mass (alternator, AC, pumps). Scaled relative to
        // a 1.8L reference engine.
        float scaleDisp_L = displacement / 1.8f;
        // Example: a 2.7 L engine gives scaleDisp_L = 1.5, so accessory inertia is 0.045 kg·m² and
        // pumping loss is 0.225 Nm per kPa.
        runtimeConfig.accessoryInertia_kgm2 = 0.03f * scaleDisp_L;

        // Per-engine one-shot defaults. Seed on first build after a base
        // change, then leave alone so tuner edits in the inspector survive
        // subsequent component rebuilds.
        if (_idleSeededForBase != engineBase)
        {
            // Idle target is written before ComputeAutoGains is called, since the gains are
            // derived from the config passed in and would otherwise be computed against the
            // previous base's idle target.
            runtimeConfig.idleTargetRPM = engineBase.idleTargetRPM;

            // Closed-loop idle PID — seed gains, integrator clamp, and open-loop
            // pre-load. See IdleController.ComputeAutoGains for the derivation.
            IdleController.ComputeAutoGains(runtimeConfig,
                out float idleKp, out float idleKi, out float idleKd);
            runtimeConfig.idleKp = idleKp;
            runtimeConfig.idleKi = idleKi;
            runtimeConfig.idleKd = idleKd;
            runtimeConfig.idleIntegralClamp = 0.15f;
            runtimeConfig.idleOpenLoopAirflow = 0.06f;
            runtimeConfig.idleClosedLoopEnabled = true;
            runtimeConfig.idleAntiStallEnabled = true;

            _idleSeededForBase = engineBase;
        }

        runtimeConfig.frictionNm_vs_RPM = engineBase.baseFrictionCurve;
        runtimeConfig.accessoryLoadNm_vs_RPM = engineBase.baseAccessoryLoadCurve;
        runtimeConfig.referenceDisplacementL = 1.8f;
        runtimeConfig.pumpingLossNmPerKPa = 0.15f * scaleDisp_L;
        // Damping scales linearly with main bearings relative to five: a 7-bearing block gives
        // 0.007, a 4-bearing block 0.004.
        runtimeConfig.viscousDamping = 0.005f * (engineBase.mainBearingCount / 5f);
        
        runtimeConfig.manifoldVolume_L = intakeManifold.plenumVolume_liters;
        // Only petrol engines get a throttle plate; any other fuel type is modelled without one.
        runtimeConfig.hasThrottlePlate = (engineBase.fuelType == EngineBase.FuelType.Petrol);
        runtimeConfig.minManifoldPressureKPa = minManifoldPressure_kPa;
        runtimeConfig.baroKPa = 101.3f; // Sea level
        runtimeConfig.iatCelsius = 20f;
        runtimeConfig.ectCelsius = 90f;
        
        runtimeConfig.injectorFlow_ccPerMin = fuelInjector.flowRate_ccMin;
        runtimeConfig.injectorDeadTime_ms = fuelInjector.minimumPulseWidth_ms;
        // Converts kg/h to g/s: multiply by 1000 g/kg and divide by 3600 s/h, so 36 kg/h becomes
        // 10 g/s.
        runtimeConfig.injectorMaxFuel_gps = fuelInjector.GetMaxFuelFlow_kghr(engineBase.fuelDensity_kg_L) * 1000f / 3600f;
        
        runtimeConfig.starterTorqueNm = engineBase.starterTorqueNm;
        runtimeConfig.crankingRPM = 500f;
        runtimeConfig.crankingFuelMultiplier = (engineBase.fuelType == EngineBase.FuelType.Diesel) ? 1.5f : 3.0f;
        runtimeConfig.coldEnrichmentAt40BelowC = engineBase.coldEnrichmentAt40BelowC;
        runtimeConfig.closedLoopMinECT_C = engineBase.closedLoopMinECT_C;
        
        if (runtimeConfig.combustionEfficiency_vs_Lambda == null)
        {
            // The combustion curve is only created when missing, so a curve that has already been
            // assigned or edited survives rebuilds.
            runtimeConfig.combustionEfficiency_vs_Lambda = CreateDefaultCombustionCurve();
        }
        
        // Set component references in config for calculator lookups
        runtimeConfig.cylinderHead = cylinderHead;
        runtimeConfig.camshaft = camshaft;
        runtimeConfig.intakeManifold = intakeManifold;
        runtimeConfig.exhaustHeader = exhaustHeader;
        runtimeConfig.fuelInjector = fuelInjector;
        runtimeConfig.forcedInduction = forcedInduction;
        
        // ECU lookup tables — generic global baseline by default (16×16 VE +
        // lambda + spark). RefreshTableAxes() also calls here to regenerate
        // against the current axes. The boost target table is handled
        // separately in EnsureECUTables.
        EnsureECUTables();

        // Log configuration
        string boostInfo = forcedInduction != null && forcedInduction.IsBoosted() 
            ? $"Yes ({forcedInduction.forcedInductionType}, {forcedInduction.maxBoost_bar:F1} bar)" 
            : "No (N/A)";
        
        Debug.Log($"Engine Configuration Rebuilt:\n" +
                 $"  Name: {runtimeConfig.engineName}\n" +
                 $"  Displacement: {displacement:F3}L ({displacement * 1000f:F0}cc)\n" +
                 $"  Compression Ratio: {compressionRatio:F1}:1\n" +
                 $"  Redline: {redline:F0} RPM\n" +
                 $"  Fuel Type: {engineBase.fuelType}\n" +
                 $"  Forced Induction: {boostInfo}");

        OnComponentsChanged?.Invoke();
    }

    // ================================================================
    // DERIVED VALUE CALCULATIONS
    // ================================================================
    
    private float CalculateDisplacement()
    {
        float boreM = engineBase.bore_mm / 1000f;
        float strokeM = engineBase.stroke_mm / 1000f;
        // Swept volume is π/4 × bore² × stroke × cylinders. Example: 86 mm bore, 86 mm stroke, 4
        // cylinders gives about 0.001998 m³, returned as about 2.0 L.
        float displacementM3 = (Mathf.PI / 4f) * boreM * boreM * strokeM * engineBase.cylinders;
        return displacementM3 * 1000f; // Convert to liters
    }
    
    private float CalculateCompressionRatio()
    {
        // The summed ratio is held within 6:1 to 22:1, so extreme contributions from pistons or
        // head cannot leave that range.
        float crMin = 6f;
        float crMax = 22f;
        
        return Mathf.Clamp(
            engineBase.baseCompressionRatio + 
            pistons.compressionRatioContribution + 
            cylinderHead.compressionRatioContribution,
            crMin, crMax);
    }
    
    private float CalculateRedline()
    {
        // Redline is the lowest RPM limit among the base and the rotating parts; for example,
        // limits of 8000, 7500, 9000, 7200 and 8500 give 7200.
        return Mathf.Min(
            engineBase.maxRPM,
            crankshaft.maxRPM,
            pistons.maxRPM,
            connectingRods.maxRPM,
            cylinderHead.maxRPM);
    }
    
    // ================================================================
    // VALIDATION
    // ================================================================
    
    private bool ValidateComponents()
    {
        if (engineBase == null)
        {
            Debug.LogError("EngineManager: Engine Base is not assigned!");
            return false;
        }
        
        if (crankshaft == null || !crankshaft.IsCompatibleWith(engineBase))
        {
            Debug.LogError("EngineManager: Crankshaft is not assigned or incompatible!");
            return false;
        }

        if (pistons == null || !pistons.IsCompatibleWith(engineBase))
        {
            Debug.LogError("EngineManager: Pistons are not assigned or incompatible!");
            return false;
        }

        if (connectingRods == null || !connectingRods.IsCompatibleWith(engineBase))
        {
            Debug.LogError("EngineManager: Connecting Rods are not assigned or incompatible!");
            return false;
        }

        if (cylinderHead == null || !cylinderHead.IsCompatibleWith(engineBase))
        {
            Debug.LogError("EngineManager: Cylinder Head is not assigned or incompatible!");
            return false;
        }
        
        if (camshaft == null || !camshaft.IsCompatibleWith(engineBase))
        {
            Debug.LogError("EngineManager: Camshaft is not assigned or incompatible!");
            return false;
        }
        
        if (intakeManifold == null || !intakeManifold.IsCompatibleWith(engineBase))
        {
            Debug.LogError("EngineManager: Intake Manifold is not assigned or incompatible!");
            return false;
        }
        
        if (exhaustHeader == null || !exhaustHeader.IsCompatibleWith(engineBase))
        {
            Debug.LogError("EngineManager: Exhaust Header is not assigned or incompatible!");
            return false;
        }
        
        if (fuelInjector == null || !fuelInjector.IsCompatibleWith(engineBase))
        {
            Debug.LogError("EngineManager: Fuel Injector is not assigned or incompatible!");
            return false;
        }

        // Optional forced induction — only validate if present
        if (forcedInduction != null && !forcedInduction.IsCompatibleWith(engineBase))
            Debug.LogWarning("EngineManager: Forced Induction is incompatible with engine base!");

        // Forced induction needs an exhaust header that supports it. If the
        // assigned header doesn't, remove the forced induction so the
        // configuration reflects what can actually be run.
        if (forcedInduction != null && exhaustHeader != null
            && !exhaustHeader.SupportsForcedInduction(forcedInduction))
        {
            Debug.LogWarning($"EngineManager: '{forcedInduction.componentName}' requires a compatible turbo header — '{exhaustHeader.componentName}' does not support it. Removing forced induction.");
            // Clearing the field here is a side effect of validation: the manager's own slot is
            // emptied, so a later GetSlot(ForcedInduction) returns null and the rebuild continues
            // as naturally aspirated rather than failing.
            forcedInduction = null;
        }

        // Optional components - only validate if present
        if (engineMounts != null && !engineMounts.IsCompatibleWith(engineBase))
            Debug.LogWarning("EngineManager: Engine Mounts are incompatible with engine base!");
            
        if (flywheel != null && !flywheel.IsCompatibleWith(engineBase))
            Debug.LogWarning("EngineManager: Flywheel is incompatible with engine base!");
            
        if (clutch != null && !clutch.IsCompatibleWith(engineBase))
            Debug.LogWarning("EngineManager: Clutch is incompatible with engine base!");
            
        if (gearbox != null && !gearbox.IsCompatibleWith(engineBase))
            Debug.LogWarning("EngineManager: Gearbox is incompatible with engine base!");
        
        return true;
    }

    /// <summary>
    /// Loads default component set from an EngineBase's defaultComponents field.
    /// Returns true if any components were loaded.
    /// </summary>
    public bool LoadDefaultComponents(EngineBase fromBase)
    {
        // Returns false without touching any slot when there is no base or no default set; slots
        // whose default is null keep their current part.
        if (fromBase == null || fromBase.defaultComponents == null)
            return false;

        var defaults = fromBase.defaultComponents;
        bool loaded = false;

        if (defaults.crankshaft != null) { crankshaft = defaults.crankshaft; loaded = true; }
        if (defaults.pistons != null) { pistons = defaults.pistons; loaded = true; }
        if (defaults.connectingRods != null) { connectingRods = defaults.connectingRods; loaded = true; }
        if (defaults.cylinderHead != null) { cylinderHead = defaults.cylinderHead; loaded = true; }
        if (defaults.camshaft != null) { camshaft = defaults.camshaft; loaded = true; }
        if (defaults.intakeManifold != null) { intakeManifold = defaults.intakeManifold; loaded = true; }
        if (defaults.exhaustHeader != null) { exhaustHeader = defaults.exhaustHeader; loaded = true; }
        if (defaults.fuelInjector != null) { fuelInjector = defaults.fuelInjector; loaded = true; }
        if (defaults.flywheel != null) { flywheel = defaults.flywheel; loaded = true; }
        if (defaults.clutch != null) { clutch = defaults.clutch; loaded = true; }
        if (defaults.gearbox != null) { gearbox = defaults.gearbox; loaded = true; }
        // Forced induction is always replaced by the new base's default (which
        // may be null), so a previous engine's turbo doesn't carry over.
        forcedInduction = defaults.forcedInduction;
        if (defaults.engineMounts != null) { engineMounts = defaults.engineMounts; loaded = true; }
        if (defaults.battery != null) { battery = defaults.battery; loaded = true; }

        if (loaded)
            Debug.Log($"[EngineManager] Loaded default components from '{fromBase.componentName}'");

        return loaded;
    }
    
    // ================================================================
    // COMPONENT ASSIGNMENT
    // ================================================================
    
    /// <summary>
    /// Assigns a new component and rebuilds configuration
    /// </summary>
    public void SetComponent(EngineComponent newComponent)
    {
        if (newComponent is EngineBase)
            engineBase = newComponent as EngineBase;
        else if (newComponent is Crankshaft)
            crankshaft = newComponent as Crankshaft;
        else if (newComponent is Pistons)
            pistons = newComponent as Pistons;
        else if (newComponent is ConnectingRods)
            connectingRods = newComponent as ConnectingRods;
        else if (newComponent is CylinderHead)
            cylinderHead = newComponent as CylinderHead;
        else if (newComponent is Camshaft)
            camshaft = newComponent as Camshaft;
        else if (newComponent is IntakeManifold)
            intakeManifold = newComponent as IntakeManifold;
        else if (newComponent is ExhaustHeader)
            exhaustHeader = newComponent as ExhaustHeader;
        else if (newComponent is FuelInjector)
            fuelInjector = newComponent as FuelInjector;
        else if (newComponent is ForcedInduction)
            forcedInduction = newComponent as ForcedInduction;
        else if (newComponent is EngineMounts)
            engineMounts = newComponent as EngineMounts;
        else if (newComponent is Flywheel)
            flywheel = newComponent as Flywheel;
        else if (newComponent is Clutch)
            clutch = newComponent as Clutch;
        else if (newComponent is Gearbox)
            gearbox = newComponent as Gearbox;
        else if (newComponent is Battery)
            battery = newComponent as Battery;
            
        // Every call rebuilds, including when the component matches no type above; a null argument
        // is ignored by the type tests and only causes a rebuild.
        RebuildConfiguration();
    }

    /// <summary>
    /// Generic slot access by enum. Returns the currently assigned component (null if none).
    /// </summary>
    public EngineComponent GetSlot(ComponentSlot slot)
    {
        switch (slot)
        {
            case ComponentSlot.EngineBase:      return engineBase;
            case ComponentSlot.Crankshaft:      return crankshaft;
            case ComponentSlot.Pistons:         return pistons;
            case ComponentSlot.ConnectingRods:  return connectingRods;
            case ComponentSlot.CylinderHead:    return cylinderHead;
            case ComponentSlot.Camshaft:        return camshaft;
            case ComponentSlot.IntakeManifold:  return intakeManifold;
            case ComponentSlot.ExhaustHeader:   return exhaustHeader;
            case ComponentSlot.FuelInjector:    return fuelInjector;
            case ComponentSlot.ForcedInduction: return forcedInduction;
            case ComponentSlot.Flywheel:        return flywheel;
            case ComponentSlot.Clutch:          return clutch;
            case ComponentSlot.Gearbox:         return gearbox;
            case ComponentSlot.EngineMounts:    return engineMounts;
            case ComponentSlot.Battery:         return battery;
            default: return null;
        }
    }

    /// <summary>
    /// Generic slot assignment by enum. Type-checks the component matches the slot.
    /// </summary>
    public void AssignSlot(ComponentSlot slot, EngineComponent comp)
    {
        // No rebuild happens here; callers must call RebuildConfiguration themselves. A mismatched
        // type leaves required slots unchanged, while the three optional slots are set to null by
        // the as-cast.
        switch (slot)
        {
            case ComponentSlot.EngineBase:      if (comp is EngineBase b) engineBase = b; break;
            case ComponentSlot.Crankshaft:      if (comp is Crankshaft c) crankshaft = c; break;
            case ComponentSlot.Pistons:         if (comp is Pistons p) pistons = p; break;
            case ComponentSlot.ConnectingRods:  if (comp is ConnectingRods r) connectingRods = r; break;
            case ComponentSlot.CylinderHead:    if (comp is CylinderHead ch) cylinderHead = ch; break;
            case ComponentSlot.Camshaft:        if (comp is Camshaft cam) camshaft = cam; break;
            case ComponentSlot.IntakeManifold:  if (comp is IntakeManifold man) intakeManifold = man; break;
            case ComponentSlot.ExhaustHeader:   if (comp is ExhaustHeader eh) exhaustHeader = eh; break;
            case ComponentSlot.FuelInjector:    if (comp is FuelInjector inj) fuelInjector = inj; break;
            case ComponentSlot.ForcedInduction: forcedInduction = comp as ForcedInduction; break; // optional → null allowed
            case ComponentSlot.Flywheel:        if (comp is Flywheel fw) flywheel = fw; break;
            case ComponentSlot.Clutch:          if (comp is Clutch cl) clutch = cl; break;
            case ComponentSlot.Gearbox:         if (comp is Gearbox gr) gearbox = gr; break;
            case ComponentSlot.EngineMounts:    engineMounts = comp as EngineMounts; break; // optional
            case ComponentSlot.Battery:         battery = comp as Battery; break;            // optional
        }
    }
    
    // ================================================================
    // UTILITY METHODS
    // ================================================================
    
    /// <summary>
    /// Check if engine has forced induction
    /// </summary>
    public bool IsBoosted()
    {
        return forcedInduction != null && forcedInduction.IsBoosted();
    }
    
    /// <summary>
    /// Check if engine has turbo
    /// </summary>
    public bool IsTurbocharged()
    {
        return forcedInduction != null && forcedInduction.HasTurbo();
    }
    
    /// <summary>
    /// Get effective fuel type
    /// </summary>
    public EngineBase.FuelType GetFuelType()
    {
        if (engineBase != null)
            return engineBase.fuelType;
        return EngineBase.FuelType.Petrol;
    }
    
    /// <summary>
    /// Get compression ratio for stats display
    /// </summary>
    public float GetCompressionRatio()
    {
        // Falls back to calculation only without a config, which needs engineBase, pistons and
        // cylinderHead to be assigned.
        if (runtimeConfig != null)
            return runtimeConfig.compressionRatio;
        return CalculateCompressionRatio();
    }

    // ================================================================
    // ECU TABLE GENERATION
    // ================================================================

    /// <summary>
    /// Public entry for UI changes to refresh the ECU lookup-table axes when
    /// the load axis or rev limiter has changed. Uses the same code path as
    /// initial setup so the tuning baseline stays consistent.
    /// </summary>
    public void RefreshTableAxes()
    {
        // Skipped before Awake has created the config or while no base is assigned, since table
        // generation reads both.
        if (runtimeConfig == null || engineBase == null) return;
        EnsureECUTables();
    }

    // EnsureECUTables drives ALL ECU table generation. It generates 16×16
    // VE + Lambda + Spark tables, or resamples existing ones when only the
    // axis ranges changed. Boost target owns its own check because it's
    // turbo only and separate from load-axis decisions.
    private void EnsureECUTables()
    {
        bool isTurbo = forcedInduction != null && forcedInduction.IsBoosted();
        AxisConfig loadAxis = SelectLoadAxis(isTurbo);
        // The RPM axis is derived from both the tuner's limiter and the redline, so a limiter edit
        // can change the axis range and cause the tables to be resampled.
        AxisConfig rpmAxis = AxisConfig.RPMForLimiter(runtimeConfig.revLimiterRPM, runtimeConfig.redlineRPM);

        // Per-base regeneration. Without this, swapping to a different engine
        // base with the same load axis would only resample the old tables
        // instead of replacing them.
        bool isFreshBase = _tablesBuiltForBase != engineBase;

        // VE / Lambda / Spark — generic global baseline, regenerated against the
        // current RPM/load axes when missing, invalid, or on a base swap.
        bool needsCoreRegen = (runtimeConfig.veTable == null || !runtimeConfig.veTable.IsValid() ||
                               runtimeConfig.lambdaTable == null || !runtimeConfig.lambdaTable.IsValid() ||
                               runtimeConfig.sparkTable == null || !runtimeConfig.sparkTable.IsValid());

        // A base swap regenerates even when the old tables are valid and their axes match, because
        // resampling would carry the previous engine's tune onto the new base.
        if (needsCoreRegen || isFreshBase)
        {
            GenerateBaselineTables(rpmAxis, loadAxis);
        }
        else if (runtimeConfig.veTable.yAxisConfig.loadKind != loadAxis.loadKind)
        {
            // Load-axis kind changed (NA ↔ Turbo) — generate fresh rather than
            // resample.
            GenerateBaselineTables(rpmAxis, loadAxis);
        }
        else if (!AxesMatch(runtimeConfig.veTable, rpmAxis, loadAxis))
        {
            // Axis range changed — resample preserves the existing table shape.
            runtimeConfig.veTable     = ResampleToAxes(runtimeConfig.veTable,     rpmAxis, loadAxis);
            runtimeConfig.lambdaTable = ResampleToAxes(runtimeConfig.lambdaTable, rpmAxis, loadAxis);
            runtimeConfig.sparkTable  = ResampleToAxes(runtimeConfig.sparkTable,  rpmAxis, loadAxis);
            Debug.Log($"ECU tables resampled to new axes (RPM {rpmAxis.minValue}-{rpmAxis.maxValue}, " +
                     $"load {loadAxis.minValue}-{loadAxis.maxValue} {loadAxis.units}) — tune preserved");
        }

        // Boost target + trim: regenerated on a fresh engine-base swap or when
        // missing/invalid, resampled on RPM range change, cleared without a turbo.
        if (forcedInduction != null && forcedInduction.HasTurbo() &&
            (isFreshBase || runtimeConfig.boostTargetTable == null || !runtimeConfig.boostTargetTable.IsValid()))
        {
            runtimeConfig.boostTargetTable = BoostController.CreateDefaultTargetTable(forcedInduction, rpmAxis);
            // A newly generated boost profile starts with zero trim so a trim tuned for the
            // previous table is not applied to the new one.
            runtimeConfig.boostTrim_kPa = 0f; // Fresh profile ⇒ no tuning carried
        }
        else if (forcedInduction != null && forcedInduction.HasTurbo() &&
                 !AxisRangeMatches(runtimeConfig.boostTargetTable.xAxisConfig, rpmAxis))
        {
            // RPM range drift — resample preserves shape.
            runtimeConfig.boostTargetTable = ResampleToAxes(runtimeConfig.boostTargetTable, rpmAxis, runtimeConfig.boostTargetTable.yAxisConfig);
        }
        else if (forcedInduction == null || !forcedInduction.HasTurbo())
        {
            // NA mode — clear any turbo state.
            runtimeConfig.boostTargetTable = null;
            runtimeConfig.boostTrim_kPa = 0f;
        }

        // Recorded after both the core-table and boost-table branches so a base swap triggers
        // regeneration of all of them in the same pass; setting it earlier would make the boost
        // block see a non-fresh base and keep the old engine's boost profile.
        _tablesBuiltForBase = engineBase;
    }

    /// <summary>
    /// Picks the load axis based on boost mode:
    ///   NA:    default naturally aspirated MAP axis
    ///   Turbo: MAP axis sized for the forced induction's maximum boost
    /// </summary>
    private AxisConfig SelectLoadAxis(bool isTurbo)
    {
        // Called with isTurbo true only after the null check in EnsureECUTables, so
        // forcedInduction is never null here.
        if (!isTurbo) return AxisConfig.DefaultMAP_NA();
        return AxisConfig.MAPForBoost(forcedInduction.maxBoost_bar);
    }

    private static bool AxesMatch(LookupTable2D table, AxisConfig xConfig, AxisConfig yConfig)
    {
        return AxisRangeMatches(table.xAxisConfig, xConfig) && AxisRangeMatches(table.yAxisConfig, yConfig);
    }

    private static bool AxisRangeMatches(AxisConfig a, AxisConfig b)
    {
        // Only the min and max are compared, with Approximately, so float noise from recomputed
        // limits does not force a resample.
        return Mathf.Approximately(a.minValue, b.minValue) && Mathf.Approximately(a.maxValue, b.maxValue);
    }

    private static LookupTable2D CreateEmptyTable(AxisConfig xConfig, AxisConfig yConfig)
    {
        // Both tables have 16 breakpoints per axis; the last argument differs between the RPM axis
        // (50) and the load axis (1).
        float[] rpmBP  = LookupTable2D.GenerateBreakpoints(xConfig.minValue, xConfig.maxValue, 16, 50f);
        float[] loadBP = LookupTable2D.GenerateBreakpoints(yConfig.minValue, yConfig.maxValue, 16, 1f);
        return new LookupTable2D(rpmBP, loadBP, xConfig, yConfig);
    }

    /// <summary>
    /// Generic global baseline for VE / Lambda / Spark, filled from the physics
    /// calculators over the given RPM/load axes.
    /// </summary>
    private void GenerateBaselineTables(AxisConfig xConfig, AxisConfig yConfig)
    {
        // VE table — generic baseline from the VE calculator.
        runtimeConfig.veTable = CreateEmptyTable(xConfig, yConfig);
        runtimeConfig.veTable.FillWithFunction((rpm, map) =>
            EngineSimulation.Physics.Calculators.VECalculator.CalculateGenericBaseline(rpm, map, runtimeConfig.baroKPa));

        // Lambda table
        runtimeConfig.lambdaTable = CreateEmptyTable(xConfig, yConfig);
        runtimeConfig.lambdaTable.FillWithFunction((rpm, map) =>
            EngineSimulation.Physics.Calculators.LambdaCalculator.Calculate(
                cylinderHead, rpm, map / 101.3f, 90f, map, 101.3f));

        // Spark table
        runtimeConfig.sparkTable = CreateEmptyTable(xConfig, yConfig);
        runtimeConfig.sparkTable.FillWithFunction((rpm, map) =>
            EngineSimulation.Physics.Calculators.SparkCalculator.Calculate(
                runtimeConfig.compressionRatio, cylinderHead, rpm, map, 90f, runtimeConfig.fuelOctaneRating));

        Debug.Log($"ECU tables reset to generic baseline: 16x16 VE/Lambda/Spark (MAP range: {yConfig.minValue}-{yConfig.maxValue} kPa)");
    }

    /// <summary>
    /// Re-evaluates an existing table's curve at new axis breakpoints. Preserves
    /// relative shape across axis range changes. If the source table is missing
    /// or invalid, the empty table is returned.
    /// </summary>
    private static LookupTable2D ResampleToAxes(LookupTable2D source, AxisConfig xConfig, AxisConfig yConfig)
    {
        LookupTable2D resampled = CreateEmptyTable(xConfig, yConfig);
        // With a missing or invalid source the result is the empty table from CreateEmptyTable
        // rather than null.
        if (source != null && source.IsValid())
            resampled.FillWithFunction((rpm, map) => source.Sample(rpm, map));
        return resampled;
    }

    private AnimationCurve CreateDefaultCombustionCurve()
    {
        AnimationCurve curve = new AnimationCurve();
        
        // Efficiency vs Lambda
        curve.AddKey(0.5f, 0.15f);  // Very rich - poor efficiency
        curve.AddKey(0.7f, 0.6f);   // Rich
        curve.AddKey(0.8f, 0.88f);  // Slightly rich
        // Peak efficiency sits slightly rich at lambda 0.9 rather than at stoich; both ends fall
        // off steeply, to 0.15 at 0.5 and 0.03 at 1.5.
        curve.AddKey(0.9f, 1.0f);   // Peak efficiency zone (rich side)
        curve.AddKey(1.0f, 0.93f);  // Stoich
        curve.AddKey(1.1f, 0.78f);  // Lean - efficiency drops
        curve.AddKey(1.2f, 0.55f);  // Very lean
        curve.AddKey(1.3f, 0.25f);  // Extremely lean - minimal combustion
        curve.AddKey(1.5f, 0.03f);  // Beyond flammable
        
        return curve;
    }
}
