using UnityEngine;
using System;

/// <summary>
/// Multi-node thermal simulation for engine temperature management.
/// Implements 6 thermal nodes: Head, Block, Exhaust, Coolant, Oil, Clutch.
/// </summary>
public class ThermalManager : MonoBehaviour
{
    // =================================================================
    // CONFIGURATION
    // =================================================================
    
    [Header("Configuration")]
    [Tooltip("Thermal profile containing node properties and heat transfer coefficients")]
    public EngineThermalProfile thermalProfile;
    
    [Tooltip("Reference to the engine controller for heat generation data")]
    public EngineController engineController;
    
    [Tooltip("Enable detailed debug logging")]
    public bool debugMode = false;
    
    [Header("Simulation Settings")]
    [Tooltip("Thermal simulation tick rate (Hz). 10 = 10 times per second")]
    [Range(1f, 30f)]
    public float tickRate = 10f;
    
    [Header("Runtime State (Read Only)")]
    [SerializeField] private float _headTemp_C;
    [SerializeField] private float _blockTemp_C;
    [SerializeField] private float _exhaustTemp_C;
    [SerializeField] private float _coolantTemp_C;
    [SerializeField] private float _oilTemp_C;
    [SerializeField] private float _clutchTemp_C;
    [SerializeField] private bool _fanActive;
    [SerializeField] private bool _thermostatOpen;
    [SerializeField] private float _currentTimeScalar; // for inspector visibility
    
    // =================================================================
    // THERMAL NODES
    // =================================================================
    
    /// <summary>Cylinder head node (combustion heat, exhaust port area).</summary>
    public ThermalNode HeadNode { get; private set; }
    
    /// <summary>Engine block node (cylinder walls, water jacket).</summary>
    public ThermalNode BlockNode { get; private set; }
    
    /// <summary>Exhaust manifold node (headers, manifold runners).</summary>
    public ThermalNode ExhaustNode { get; private set; }
    
    /// <summary>Coolant loop node (water jacket fluid).</summary>
    public ThermalNode CoolantNode { get; private set; }
    
    /// <summary>Oil sump node (engine lubricant).</summary>
    public ThermalNode OilNode { get; private set; }
    
    /// <summary>Clutch/Flywheel node (friction surface heat).</summary>
    public ThermalNode ClutchNode { get; private set; }
    
    // =================================================================
    // TEMPERATURE READOUTS
    // =================================================================
    
    /// <summary>Cylinder head temperature in Celsius.</summary>
    public float HeadTemp_C => HeadNode?.CurrentTemp_C ?? 0f;
    
    /// <summary>Engine block temperature in Celsius.</summary>
    public float BlockTemp_C => BlockNode?.CurrentTemp_C ?? 0f;
    
    /// <summary>Exhaust manifold temperature in Celsius.</summary>
    public float ExhaustTemp_C => ExhaustNode?.CurrentTemp_C ?? 0f;
    
    /// <summary>Coolant temperature in Celsius.</summary>
    public float CoolantTemp_C => CoolantNode?.CurrentTemp_C ?? 0f;
    
    /// <summary>Oil sump temperature in Celsius.</summary>
    public float OilTemp_C => OilNode?.CurrentTemp_C ?? 0f;
    
    /// <summary>Clutch/flywheel temperature in Celsius.</summary>
    public float ClutchTemp_C => ClutchNode?.CurrentTemp_C ?? 0f;
    
    // =================================================================
    // FAN CONTROL
    // =================================================================
    
    /// <summary>Whether the cooling fan(s) are currently active.</summary>
    public bool FanActive { get; private set; } = false;
    
    /// <summary>Fan control mode: true = auto (temperature-controlled), false = manual.</summary>
    public bool FanAutoMode { get; private set; } = true;
    
    /// <summary>Manual fan state (only used when FanAutoMode is false).</summary>
    public bool ManualFanOn { get; private set; } = false;
    
    /// <summary>Temperature at which fan activates in auto mode.</summary>
    public float FanOnTemp => thermalProfile != null ? thermalProfile.fanOnTemp_C : 95f;
    
    /// <summary>Temperature at which fan deactivates in auto mode (hysteresis).</summary>
    public float FanOffTemp => thermalProfile != null ? thermalProfile.fanOffTemp_C : 88f;
    
    // =================================================================
    // THERMOSTAT CONTROL
    // =================================================================
    
    /// <summary>Whether the thermostat is full-open (radiator coolant flowing to cooler).</summary>
    public bool ThermostatOpen { get; private set; } = false;
    
    /// <summary>
    /// Intake airflow through the engine (g/s). Set externally each tick.
    /// Drives IAT soak in GetIAT_C.
    /// </summary>
    public float IntakeAirFlow_gps { get; set; } = 0f;
    private const float IAT_SOAK_HALF_FLOW_GPS = 40f;

    // =================================================================
    // OVERHEAT THRESHOLDS
    // =================================================================
    
    private const float OVERHEAT_TEMP_C = 120f;      // Start limiting power above this
    private const float CRITICAL_TEMP_C = 130f;      // Engine damage risk above this
    
    // =================================================================
    // EVENTS
    // =================================================================
    
    /// <summary>Fired each thermal tick with updated temperatures.</summary>
    public event Action OnThermalTick;
    
    /// <summary>Fired when any node exceeds overheat threshold.</summary>
    public event Action<float> OnOverheat;
    
    /// <summary>Fired when fan state changes.</summary>
    public event Action<bool> OnFanStateChanged;
    
    // =================================================================
    // PRIVATE FIELDS
    // =================================================================
    
    private float tickInterval;
    private float timeSinceLastTick;
    private float pendingClutchSlipHeat_J;
    
    // =================================================================
    // ENGINE DAMAGE INPUTS
    // =================================================================
    
    /// <summary>Multiplier on radiator cooling effectiveness. 1 = healthy; &lt;1 = clogged/damaged RAD.</summary>
    public float radiatorEfficiencyMultiplier { get; set; } = 1f;

    /// <summary>Fraction of nominal coolant remaining (0..1). Low coolant = system can't move as much heat.</summary>
    public float coolantLevel { get; set; } = 1f;

    /// <summary>Fraction of nominal oil remaining (0..1). Multiplies the oil-side block heat transfer so a low-oil engine can't shed heat there.</summary>
    public float oilLevel { get; set; } = 1f;

    /// <summary>
    /// Additional combustion heat entering the coolant node in watts (head gasket leak).
    /// Zeroed on ResetDamageInputs.
    /// </summary>
    public float gasketHeatToCoolant_W { get; set; } = 0f;

    // =================================================================
    // EFFECTIVE TIME SCALAR
    // =================================================================

    /// <summary>
    /// Combined time scalar = profile scalar x global warmup setting.
    /// </summary>
    public float EffectiveTimeScalar
    {
        get
        {
            float profileScalar = thermalProfile != null ? thermalProfile.timeScalar : 1f;
            // The profile scalar and the global setting multiply. For example, a profile at 2 and
            // a setting at 3 make warm-up run 6 times faster, and a 0 in either one freezes all
            // heating and cooling.
            return profileScalar * GameSettings.WarmupTimeScale;
        }
    }
    
    // =================================================================
    // UNITY LIFECYCLE
    // =================================================================
    
    private void Awake()
    {
        ValidateReferences();
    }
    
    private void Start()
    {
        // Settings are loaded before InitializeNodes because the startup log reads
        // EffectiveTimeScalar, which depends on GameSettings.WarmupTimeScale.
        GameSettings.Load();
        InitializeNodes();
        
        // Calculate tick interval
        tickInterval = 1f / tickRate;
        // tickInterval is set only here, so changing tickRate in the inspector at runtime has no
        // effect until Start runs again.
        timeSinceLastTick = 0f;
    }
    
    private void Update()
    {
        // Time.deltaTime is scaled game time, so pausing with timeScale 0 also freezes the thermal
        // model.
        timeSinceLastTick += Time.deltaTime;
        
        // Run thermal calculations at fixed tick rate
        while (timeSinceLastTick >= tickInterval)
        {
            // Each step uses the fixed tickInterval rather than the frame delta, so results do not
            // depend on frame rate. A long frame runs several ticks in a row; for example, a 0.35
            // s hitch at 10 Hz runs 3 ticks and carries 0.05 s over.
            ThermalTick(tickInterval);
            // Subtracting instead of zeroing keeps the leftover fraction, so over time the tick
            // count matches elapsed time.
            timeSinceLastTick -= tickInterval;
        }
        
        // Update inspector readouts
        UpdateInspectorValues();
    }
    
    // =================================================================
    // INITIALIZATION
    // =================================================================
    
    private void ValidateReferences()
    {
        if (thermalProfile == null)
        {
            Debug.LogError("ThermalManager: EngineThermalProfile is not assigned!");
        }
        
        if (engineController == null)
        {
            engineController = FindFirstObjectByType<EngineController>();
            if (engineController == null)
            {
                Debug.LogWarning("ThermalManager: EngineController not found. Heat generation will be estimated.");
            }
        }
    }
    
    /// <summary>
    /// Create and initialize all thermal nodes with profile parameters.
    /// </summary>
    private void InitializeNodes()
    {
        if (thermalProfile == null)
        {
            Debug.LogError("ThermalManager: Cannot initialize nodes without a thermal profile!");
            return;
        }
        
        float ambientTemp = thermalProfile.ambientTemp_C;
        
        // Create nodes with profile properties
        HeadNode = new ThermalNode("Head", thermalProfile.GetHeadProperties(), ambientTemp)
        {
            MaxTemp_C = 300f
        };
        
        BlockNode = new ThermalNode("Block", thermalProfile.GetBlockProperties(), ambientTemp)
        {
            MaxTemp_C = 200f  // Iron block limit
        };
        
        ExhaustNode = new ThermalNode("Exhaust", thermalProfile.GetExhaustProperties(), ambientTemp)
        {
            MaxTemp_C = 900f  // Exhaust can get very hot
        };
        
        CoolantNode = new ThermalNode("Coolant", thermalProfile.GetCoolantProperties(), ambientTemp)
        {
            MaxTemp_C = 150f,  // Under pressure, can exceed boiling point
            MinTemp_C = -40f
        };
        
        OilNode = new ThermalNode("Oil", thermalProfile.GetOilProperties(), ambientTemp)
        {
            MaxTemp_C = 180f  // Oil breakdown temperature
        };
        
        ClutchNode = new ThermalNode("Clutch", thermalProfile.GetClutchProperties(), ambientTemp)
        {
            MaxTemp_C = 400f  // Can get hot under repeated launches
        };
        
        Debug.Log($"ThermalManager: Initialized 6 thermal nodes at {ambientTemp}°C (timeScalar={EffectiveTimeScalar}x)");
    }
    
    // =================================================================
    // THERMAL SIMULATION
    // =================================================================
    
    /// <summary>
    /// Main thermal tick - called at fixed rate to update all thermal nodes.
    /// Implements stepwise heat transfer simulation with timeScalar modulation.
    /// </summary>
    private void ThermalTick(float dt)
    {
        if (thermalProfile == null) return;
        
        // Apply time scalar for accelerated/decelerated warmup simulation
        float scaledDt = dt * EffectiveTimeScalar;
        // This value is kept only for the inspector; the simulation uses the scaledDt computed
        // above.
        _currentTimeScalar = EffectiveTimeScalar;
        
        // Step 1: Reset per-tick heat accumulators
        HeadNode?.BeginTick();
        // All accumulators must be cleared before any heat is added, because transfers write into
        // both the source and the target node.
        BlockNode?.BeginTick();
        ExhaustNode?.BeginTick();
        CoolantNode?.BeginTick();
        OilNode?.BeginTick();
        ClutchNode?.BeginTick();
        // Clutch slip heat gathered since the last tick goes in after the accumulators are cleared.
        ClutchNode?.AddEnergy(pendingClutchSlipHeat_J);
        pendingClutchSlipHeat_J = 0f;
        
        // Step 2: Calculate heat generation BEFORE transfers (heat added to current temps)
        ApplyHeatGeneration(scaledDt);
        // Heat generation and transfers all read the temperatures from the start of the tick,
        // since nothing is integrated until EndTick. This makes the order of steps 2 to 4 matter
        // only for the fan and thermostat state.
        ApplyOilHeatGeneration(scaledDt);
        
        // Step 3: Update thermostat and fan state BEFORE transfers that depend on them
        UpdateThermostatAndFan();
        
        // Step 4: Apply heat transfers (Newton's law of cooling)
        ApplyHeatTransfers(scaledDt);
        
        // Step 5: Integrate accumulated heat into temperatures
        HeadNode?.EndTick();
        // Every node integrates after all transfers have been posted, so each transfer is an equal
        // and opposite change and energy between nodes is conserved, apart from the limit clamps.
        BlockNode?.EndTick();
        ExhaustNode?.EndTick();
        CoolantNode?.EndTick();
        OilNode?.EndTick();
        ClutchNode?.EndTick();
        
        // Step 6: Check thresholds and fire events
        CheckOverheat();
        
        // Notify subscribers
        OnThermalTick?.Invoke();
        
        if (debugMode)
        {
            Debug.Log($"[Thermal] Head:{HeadTemp_C:F1}°C Block:{BlockTemp_C:F1}°C " +
                      $"Coolant:{CoolantTemp_C:F1}°C Oil:{OilTemp_C:F1}°C Clutch:{ClutchTemp_C:F1}°C (x{EffectiveTimeScalar})");
        }
    }
    
    /// <summary>
    /// Apply heat generation from engine combustion to appropriate nodes.
    /// Simplified: heat proportional to engine load/RPM.
    /// </summary>
    private void ApplyHeatGeneration(float dt)
    {
        if (!IsEngineRunning()) return;
        
        // Calculate current engine power output (kW)
        // Using simplified torque × RPM relationship
        float enginePower_kW = GetEnginePower_kW();
        
        // Base idle heat (thermal losses while running), split 40/35/25 over head/block/exhaust
        float baseHeat_W = thermalProfile.baseIdleHeat_W;
        // The three shares add up to 100% of baseIdleHeat_W. For example, 2000 W gives 800 W to
        // the head, 700 W to the block and 500 W to the exhaust.
        float headIdleHeat_W = baseHeat_W * 0.40f;
        float blockIdleHeat_W = baseHeat_W * 0.35f;
        float exhaustIdleHeat_W = baseHeat_W * 0.25f;
        
        // Load-dependent heat from combustion
        float headLoadHeat_W = enginePower_kW * thermalProfile.headHeatGeneration_WperKW;
        float blockLoadHeat_W = enginePower_kW * thermalProfile.blockHeatGeneration_WperKW;
        float exhaustLoadHeat_W = enginePower_kW * thermalProfile.exhaustHeatGeneration_WperKW;
        
        // Apply heat to nodes
        HeadNode?.AddHeatRate(headIdleHeat_W + headLoadHeat_W, dt);
        BlockNode?.AddHeatRate(blockIdleHeat_W + blockLoadHeat_W, dt);
        ExhaustNode?.AddHeatRate(exhaustIdleHeat_W + exhaustLoadHeat_W, dt);
        
        // Head-gasket breach: extra combustion heat goes straight into the coolant.
        if (gasketHeatToCoolant_W > 0f)
        {
            // This heat is added only while the engine is running, because ApplyHeatGeneration
            // returns early when the engine is off.
            CoolantNode?.AddHeatRate(gasketHeatToCoolant_W, dt);
        }
        
        if (debugMode)
        {
            // This total is rebuilt only for the log and does not include the gasket heat.
            float totalHeat_W = baseHeat_W + enginePower_kW * (thermalProfile.headHeatGeneration_WperKW + thermalProfile.blockHeatGeneration_WperKW + thermalProfile.exhaustHeatGeneration_WperKW);
            Debug.Log($"[Thermal] Heat Gen: Base={baseHeat_W:F0}W Power={enginePower_kW:F1}kW Total={totalHeat_W:F0}W");
        }
    }
    
    /// <summary>
    /// Apply oil-sump heat generation from a base term, an RPM² term and a load term.
    /// </summary>
    private void ApplyOilHeatGeneration(float dt)
    {
        if (!IsEngineRunning()) return;
        
        float rpm = GetEngineRPM();
        float enginePower_kW = GetEnginePower_kW();
        
        float baseHeat_W = thermalProfile.oilBaseHeat_W;
        // The RPM is scaled to thousands before squaring, so oilHeatPerRPM2 is in watts per
        // (kRPM)². For example, 3000 rpm gives 9 times the coefficient.
        float rpmTerm_W = (rpm / 1000f) * (rpm / 1000f) * thermalProfile.oilHeatPerRPM2;
        float loadHeat_W = enginePower_kW * thermalProfile.oilHeatPerKW;
        
        float totalOilHeat_W = baseHeat_W + rpmTerm_W + loadHeat_W;
        OilNode?.AddHeatRate(totalOilHeat_W, dt);
        
        if (debugMode)
        {
            Debug.Log($"[Thermal] Oil Heat: Base={baseHeat_W:F0}W RPM²={rpmTerm_W:F0}W Load={loadHeat_W:F0}W Total={totalOilHeat_W:F0}W");
        }
    }
    
    /// <summary>
    /// Check if engine is running (not off or stalling).
    /// </summary>
    private bool IsEngineRunning()
    {
        if (engineController?.physics == null) return false;
        // The 100 rpm cutoff matches the one in GetEnginePower_kW, so an engine turning below it
        // adds neither idle heat nor oil heat.
        return engineController.physics.rpm > 100f;  // Above stall condition
    }
    
    /// <summary>
    /// Get current engine RPM for oil heat calculation.
    /// </summary>
    private float GetEngineRPM()
    {
        if (engineController?.physics == null) return 0f;
        return engineController.physics.rpm;
    }
    
    /// <summary>
    /// Get current engine power output in kW.
    /// Simplified calculation - full torque curve integration would be more accurate.
    /// </summary>
    private float GetEnginePower_kW()
    {
        if (engineController?.physics == null) return 0f;
        
        float rpm = engineController.physics.rpm;
        // Indicated torque is used here, not brake torque, so friction losses are still counted as
        // heat.
        float torque_Nm = engineController.physics.T_indicated;
        
        // Zero or negative torque, such as during engine braking, produces no load heat; only the
        // idle terms still apply.
        if (rpm < 100f || torque_Nm <= 0f) return 0f;
        
        // Power = Torque × Angular velocity
        // ω = RPM × 2π / 60
        // kW = Nm × rad/s / 1000
        float power_W = torque_Nm * rpm * Mathf.PI * 2f / 60f;
        float power_kW = power_W / 1000f;
        
        return Mathf.Max(0f, power_kW);
    }
    
    /// <summary>
    /// Update thermostat and fan states based on temperatures.
    /// Implements hysteresis (dead bands) to prevent oscillation.
    /// </summary>
    private void UpdateThermostatAndFan()
    {
        if (thermalProfile == null) return;
        
        // Thermostat control (opens at thermostatOpenTemp_C, closes 5°C below it)
        if (!ThermostatOpen && CoolantTemp_C >= thermalProfile.thermostatOpenTemp_C)
        {
            // The thermostat only switches between open and closed, with no partial opening. It
            // opens at the set temperature and closes only after coolant falls 5 °C below it; for
            // example, with 90 °C it opens at 90 and closes below 85.
            ThermostatOpen = true;
            if (debugMode) Debug.Log("[Thermal] Thermostat OPENED");
        }
        else if (ThermostatOpen && CoolantTemp_C < thermalProfile.thermostatOpenTemp_C - 5f)
        {
            ThermostatOpen = false;
            if (debugMode) Debug.Log("[Thermal] Thermostat CLOSED");
        }
        
        // Fan control
        bool wasFanActive = FanActive;
        
        // Auto mode uses the hysteresis band between fanOnTemp_C and fanOffTemp_C. If the profile
        // sets fanOff at or above fanOn, the fan can toggle on every tick.
        if (FanAutoMode)
        {
            // Auto mode - temperature controlled
            if (!FanActive && CoolantTemp_C >= thermalProfile.fanOnTemp_C)
            {
                FanActive = true;
                if (debugMode) Debug.Log("[Thermal] Cooling fan ON (auto)");
            }
            else if (FanActive && CoolantTemp_C <= thermalProfile.fanOffTemp_C)
            {
                FanActive = false;
                if (debugMode) Debug.Log("[Thermal] Cooling fan OFF (auto)");
            }
        }
        else
        {
            // In manual mode the state follows ManualFanOn directly, and the change event still
            // fires below.
            FanActive = ManualFanOn;
        }
        
        // Fire fan state change event
        if (FanActive != wasFanActive)
        {
            // The event fires only on an actual change, not on every tick.
            OnFanStateChanged?.Invoke(FanActive);
        }
    }
    
    /// <summary>
    /// Apply heat transfers between connected nodes using Newton's law of cooling.
    /// </summary>
    private void ApplyHeatTransfers(float dt)
    {
        if (thermalProfile == null) return;
        
        float ambientTemp = thermalProfile.ambientTemp_C;
        
        // Coolant wall coefficient falls off with coolant level: full above 70%, none below 20%.
        float coolantWallCoeff = UnityEngine.Mathf.SmoothStep(0f, 1f,
            UnityEngine.Mathf.InverseLerp(0.2f, 0.7f, coolantLevel));
        
        // Low oil level reduces the oil-side block heat transfer (0.4 when empty, 1.0 when full).
        float oilLevelFactor = UnityEngine.Mathf.Lerp(0.4f, 1f, UnityEngine.Mathf.Clamp01(oilLevel));
        
        // ---- Head → Coolant (main cooling path) ----
        HeadNode?.TransferTo(
            CoolantNode,
            thermalProfile.headToCoolant_Wm2C * coolantWallCoeff,
            dt
        );
        
        // ---- Block → Coolant (main cooling path) ----
        BlockNode?.TransferTo(
            CoolantNode,
            thermalProfile.blockToCoolant_Wm2C * coolantWallCoeff,
            dt
        );
        
        // ---- Block → Oil (lubrication cooling) ----
        BlockNode?.TransferTo(
            OilNode,
            thermalProfile.blockToOil_Wm2C * oilLevelFactor,
            dt
        );
        
        // ---- Block → Clutch (friction heat) ----
        BlockNode?.TransferTo(
            ClutchNode,
            thermalProfile.blockToClutch_Wm2C,
            dt,
            effectiveArea_m2: thermalProfile.clutchSurfaceArea_m2  // Clutch disc surface area
        );
        
        // ---- Coolant → Ambient (main radiator cooling) ----
        // Only apply if thermostat is open.
        // A leaking RAD or undersized/clogged radiator reduces the effective
        // heat-exchange rate via radiatorEfficiencyMultiplier (1 = healthy).
        if (ThermostatOpen)
        {
            // With the thermostat closed, coolant sheds no heat to the air at all. This lets it
            // warm up quickly, but it can only cool through the other nodes.
            float coolingCoefficient = thermalProfile.coolantToAir_Wm2C;
            coolingCoefficient *= radiatorEfficiencyMultiplier;
            // Low coolant level can't reject as much heat (less mass flow through the radiator).
            coolingCoefficient *= UnityEngine.Mathf.Lerp(0.3f, 1f, UnityEngine.Mathf.Clamp01(coolantLevel));
            if (FanActive)
            {
                coolingCoefficient *= thermalProfile.fanBoostMultiplier;
            }

            CoolantNode?.TransferToAmbient(
                ambientTemp,
                coolingCoefficient,
                dt,
                effectiveArea_m2: thermalProfile.radiatorSurfaceArea_m2
            );
        }
        
        // ---- Exhaust → Ambient (radiated heat) ----
        ExhaustNode?.TransferToAmbient(
            ambientTemp,
            thermalProfile.exhaustToAir_Wm2C,
            dt
        );
        
        // ---- Oil → Ambient (only when an oil cooler / sump surface is configured) ----
        if (thermalProfile.oilCoolerSurfaceArea_m2 > 0.01f)
        {
            OilNode?.TransferToAmbient(
                ambientTemp,
                thermalProfile.oilToAir_Wm2C,
                dt,
                effectiveArea_m2: thermalProfile.oilCoolerSurfaceArea_m2  // Oil cooler / sump surface area
            );
        }
        
        // ---- Clutch → Ambient (slow natural convection while idling) ----
        ClutchNode?.TransferToAmbient(
            ambientTemp,
            thermalProfile.clutchToAir_Wm2C,
            dt,
            effectiveArea_m2: thermalProfile.clutchSurfaceArea_m2
        );
    }
    
    /// <summary>
    /// Check overheat conditions and fire events.
    /// </summary>
    private void CheckOverheat()
    {
        // Only coolant, head and block count toward overheat. The exhaust, oil and clutch can run
        // past 120 °C without raising the event.
        float maxTemp = UnityEngine.Mathf.Max(
            CoolantTemp_C,
            HeadTemp_C,
            BlockTemp_C
        );
        
        if (maxTemp >= OVERHEAT_TEMP_C)
        {
            // The event and the warning repeat on every tick while the engine stays hot, not only
            // when it first crosses the threshold.
            OnOverheat?.Invoke(maxTemp);
            
            if (maxTemp >= CRITICAL_TEMP_C)
            {
                Debug.LogWarning($"[Thermal] CRITICAL OVERHEAT: {maxTemp:F1}°C - Engine damage imminent!");
            }
            else
            {
                Debug.LogWarning($"[Thermal] OVERHEAT WARNING: {maxTemp:F1}°C");
            }
        }
    }
    
    /// <summary>
    /// Update inspector readout values from nodes.
    /// </summary>
    private void UpdateInspectorValues()
    {
        _headTemp_C = HeadTemp_C;
        _blockTemp_C = BlockTemp_C;
        _exhaustTemp_C = ExhaustTemp_C;
        _coolantTemp_C = CoolantTemp_C;
        _oilTemp_C = OilTemp_C;
        _clutchTemp_C = ClutchTemp_C;
        _fanActive = FanActive;
        _thermostatOpen = ThermostatOpen;
    }
    
    // =================================================================
    // PUBLIC METHODS
    // =================================================================
    
    /// <summary>
    /// Reinitialize thermal nodes with current profile settings.
    /// </summary>
    public void Reinitialize()
    {
        InitializeNodes();
        // Damage inputs are cleared after the nodes are rebuilt, so the new nodes start from a
        // healthy engine. Fan and thermostat state are not reset here.
        ResetDamageInputs();
    }

    /// <summary>Resets the damage inputs so a fresh engine starts healthy.</summary>
    private void ResetDamageInputs()
    {
        radiatorEfficiencyMultiplier = 1f;
        coolantLevel = 1f;
        oilLevel = 1f;
        gasketHeatToCoolant_W = 0f;
    }
    
    /// <summary>
    /// Set fan to automatic temperature control mode.
    /// </summary>
    public void SetFanAutoMode(bool auto)
    {
        FanAutoMode = auto;
        if (debugMode) Debug.Log($"[Thermal] Fan mode: {(auto ? "AUTO" : "MANUAL")}");
    }
    
    /// <summary>
    /// Manually turn fan on or off (only effective in manual mode).
    /// </summary>
    public void SetManualFan(bool on)
    {
        ManualFanOn = on;
        if (debugMode) Debug.Log($"[Thermal] Manual fan: {(on ? "ON" : "OFF")}");
    }
    
    /// <summary>
    /// Set fan activation temperatures (for user configuration).
    /// </summary>
    public void SetFanOnTemp(float tempC)
    {
        if (thermalProfile == null) return;
        
        tempC = Mathf.Clamp(tempC, 80f, 110f);
        thermalProfile.fanOnTemp_C = tempC;
        // The 7 °C gap writes both thresholds into the shared profile asset, so it affects every
        // user of that profile. For example, 95 gives on at 95 and off at 88. Out-of-range input
        // is first clamped to 80–110 °C.
        thermalProfile.fanOffTemp_C = tempC - 7f;  // Maintain hysteresis
        
        if (debugMode) Debug.Log($"[Thermal] Fan threshold: ON={tempC:F0}°C OFF={tempC - 7f:F0}°C");
    }
    
    /// <summary>
    /// Reset all thermal nodes to ambient temperature (simulate cold start).
    /// </summary>
    public void ResetToAmbient()
    {
        if (thermalProfile == null) return;
        
        float ambientTemp = thermalProfile.ambientTemp_C;
        
        HeadNode?.SetTemperature(ambientTemp);
        BlockNode?.SetTemperature(ambientTemp);
        ExhaustNode?.SetTemperature(ambientTemp);
        CoolantNode?.SetTemperature(ambientTemp);
        OilNode?.SetTemperature(ambientTemp);
        ClutchNode?.SetTemperature(ambientTemp);
        
        // Because the state is set directly, OnFanStateChanged does not fire for this change.
        FanActive = false;
        ThermostatOpen = false;
        ResetDamageInputs();
        
        Debug.Log($"[Thermal] Reset all nodes to {ambientTemp}°C");
    }
    
    /// <summary>
    /// Set all nodes to operating temperature (simulate warmed-engine start).
    /// </summary>
    public void SetOperatingTemperature()
    {
        if (thermalProfile == null) return;
        
        float operatingTemp = thermalProfile.targetOperatingTemp_C;
        
        HeadNode?.SetTemperature(operatingTemp + 5f);
        BlockNode?.SetTemperature(operatingTemp);
        CoolantNode?.SetTemperature(operatingTemp);
        OilNode?.SetTemperature(operatingTemp + 10f);
        ExhaustNode?.SetTemperature(operatingTemp + 50f);
        ClutchNode?.SetTemperature(operatingTemp - 10f);
        
        // The thermostat is forced open so the radiator path is active on the very next tick,
        // without waiting for coolant to pass the opening temperature.
        ThermostatOpen = true;
        FanActive = false;
        
        Debug.Log($"[Thermal] Set to operating temperature: {operatingTemp}°C");
    }
    
    /// <summary>
    /// Get coolant temperature (ECT - Engine Coolant Temperature).
    /// Primary temperature for fan/thermostat control.
    /// </summary>
    public float GetECT_C() => CoolantTemp_C;
    
    /// <summary>
    /// Get intake air temperature (IAT).
    /// IAT is ambient plus a share of the head's heat soak, which shrinks as intake airflow rises.
    /// </summary>
    public float GetIAT_C()
    {
        if (thermalProfile == null) return 20f;
        
        float ambient = thermalProfile.ambientTemp_C;
        float headTemp = HeadTemp_C;

        // Soak-through factor: 1 at zero airflow, 0.5 at IAT_SOAK_HALF_FLOW_GPS, falling toward 0 with more flow.
        float halfFlow = IAT_SOAK_HALF_FLOW_GPS;
        // For example, with a 40 g/s half-flow, an airflow of 120 g/s gives 40/160 = 0.25.
        // Negative airflow is treated as 0 so the divisor stays positive.
        float soakThroughFactor = halfFlow / (halfFlow + Mathf.Max(0f, IntakeAirFlow_gps));
        // At most 26% of the head-to-ambient difference soaks into the intake. For example, with
        // the head at 100 °C, ambient at 20 °C and zero airflow, the soak is 80 × 0.26 = 20.8 °C.
        float rawSoak = (headTemp - ambient) * 0.26f * soakThroughFactor;

        // The clamp also covers a head colder than ambient, which makes the soak negative.
        return Mathf.Clamp(ambient + rawSoak, -40f, 80f);
    }
    
    /// <summary>
    /// Get warmup fuel enrichment multiplier based on coolant temp.
    /// Cold engine needs extra fuel for stable combustion.
    /// </summary>
    /// <returns>1.0 = no enrichment, higher = more fuel.</returns>
    public float GetWarmupEnrichment()
    {
        if (thermalProfile == null) return 1f;
        
        float targetTemp = thermalProfile.targetOperatingTemp_C;
        float ambientTemp = thermalProfile.ambientTemp_C;
        
        // At or above target there is no enrichment. Below ambient, InverseLerp clamps to 0, so
        // enrichment stays at the 1.4 maximum.
        if (CoolantTemp_C >= targetTemp) return 1f;
        
        // Linear enrichment from +40% at ambient to 0% at target
        float warmupProgress = Mathf.InverseLerp(ambientTemp, targetTemp, CoolantTemp_C);
        return Mathf.Lerp(1.4f, 1f, warmupProgress);
    }
    
    /// <summary>
    /// Get oil viscosity factor based on temperature.
    /// Cold oil has higher viscosity = more friction loss.
    /// </summary>
    /// <returns>1.0 = normal viscosity, higher = thicker oil.</returns>
    public float GetOilViscosityFactor()
    {
        if (thermalProfile == null) return 1f;
        
        float targetTemp = thermalProfile.targetOperatingTemp_C;
        float ambientTemp = thermalProfile.ambientTemp_C;
        
        if (OilTemp_C >= targetTemp) return 1f;
        
        // Up to 2x viscosity when cold
        float warmupProgress = Mathf.InverseLerp(ambientTemp, targetTemp, OilTemp_C);
        // For example, oil halfway between ambient and target gives a factor of 1.5.
        return Mathf.Lerp(2f, 1f, warmupProgress);
    }
    
    /// <summary>
    /// Get a diagnostic string of all node temperatures.
    /// </summary>
    public string GetStatusString()
    {
        return $"Head: {HeadTemp_C:F1}°C\n" +
               $"Block: {BlockTemp_C:F1}°C\n" +
               $"Coolant: {CoolantTemp_C:F1}°C\n" +
               $"Oil: {OilTemp_C:F1}°C\n" +
               $"Clutch: {ClutchTemp_C:F1}°C\n" +
               $"Exhaust: {ExhaustTemp_C:F1}°C\n" +
               $"Thermostat: {(ThermostatOpen ? "OPEN" : "CLOSED")}\n" +
               $"Fan: {(FanActive ? "ON" : "OFF")}";
    }
    
    /// <summary>
    /// Get the ambient temperature of the clutch disc (for heat transfer).
    /// </summary>
    public float GetClutchAmbientTemp_C()
    {
        float ambientTemp = thermalProfile?.ambientTemp_C ?? 20f;
        
        // Clutch heat transfer to surrounding air is slow (enclosed bell housing)
        // Effective temp is slightly higher than ambient under load
        float heatOffset = (BlockTemp_C - ambientTemp) * 0.3f; // Clutch sees some block radiant heat
        // This result is only for callers; the simulation itself uses the clutch node's transfers
        // and never reads it.
        return ambientTemp + Mathf.Max(0f, heatOffset);
    }
    
    /// <summary>
    /// Add clutch slip heat to the thermal manager's clutch node.
    /// </summary>
    /// <param name="heat_W">Heat input rate in watts from clutch friction</param>
    /// <param name="dt">Timestep in seconds</param>
    public void AddClutchSlipHeat(float heat_W, float dt)
    {
        // Outside callers pass real time, which is scaled here to match ThermalTick. This heat
        // is held until the next ThermalTick, which adds it after BeginTick.
        float scaledDt = dt * EffectiveTimeScalar;
        pendingClutchSlipHeat_J += heat_W * scaledDt;
    }
}
