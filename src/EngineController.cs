using UnityEngine;

/// <summary>
/// Central engine controller that wires together all subsystems
/// Manages assets, initializes ECUs, handles simulation, and exposes state
/// </summary>
public class EngineController : MonoBehaviour
{
    [Header("Component System")]
    [Tooltip("Reference to the Engine Manager that builds configuration from components")]
    public EngineManager engineManager;

    [Header("Thermal System")]
    [Tooltip("Reference to the Thermal Manager for dynamic temperature data")]
    public ThermalManager thermalManager;

    [Header("Damage System")]
    [Tooltip("Reference to the Damage Simulation (auto-discovered if not set)")]
    public DamageSimulation damage;

    // Runtime configuration built from components
    private EngineConfig config;

    // ECU (either Petrol or Diesel)
    public IECU ecu { get; private set; }
    
    // Physics
    public EnginePhysics physics { get; private set; }
    
    // Turbo system (if engine is turbocharged)
    public TurboSimulation turbo { get; private set; }
    public BoostController boostController { get; private set; }
    
    // Drivetrain
    public DrivetrainPhysics drivetrain { get; private set; }
    
    // Fuel System
    public FuelPressureSimulation fuelPressure { get; private set; }
    
    // Electrical System
    public BatterySimulation battery { get; private set; }
    
    // Controller states
    public bool ignitionOn { get; private set; }
    public bool cranking { get; private set; }
    public bool combustionEnabled { get; private set; }

    public bool isDFCOActive => idle != null && idle.DfcoActive;
    public float DeliveredFuelRate_gps { get; private set; }
    public bool isCombustionCutActive => isDFCOActive || IsOverboostCut() || (physics != null && physics.RevLimiterActive);

    // Demand calculated from inputs (touch or keyboard) - NOT the actual throttle command
    public float driverDemand { get; set; }

    public float clutchPosition { get; private set; }
    public int currentGear { get; private set; }

    public const int maxGears = 6;

    // Input states
    private bool keyboardClutch = false;  // Track keyboard clutch state separately
    private bool uiClutch = false;        // Track UI clutch state

    private bool wasCombusting = false;
    private bool wasCaught = false;

    // Cranking state management
    private bool uiCranking = false;
    private bool keyboardCranking = false;
    
    // Cold idle target management
    private ColdIdleTarget coldIdleTarget;

    private const int ROC_SAMPLES = 128;

    private float mapRateOfChange = 0f;  // kPa per second
    private float tpsRate = 0f;          // Demand units per second
    private float loadRate = 0f;         // Percent per second

    // Range used when computing accel-enrichment rates: how far back in time the
    // buffered samples may reach, and the longer window used for load rate.
    private const float ROC_WINDOW_S = 0.1f;
    private const float LOAD_WINDOW_S = 0.25f;

    // Circular history of per-frame samples for RoC estimation.
    // Rates are computed against a sample a fixed time back, so the derivative
    // does not depend on the frame rate.
    private readonly float[] rocTime = new float[ROC_SAMPLES];
    private readonly float[] rocMap  = new float[ROC_SAMPLES];
    private readonly float[] rocTps  = new float[ROC_SAMPLES];
    private readonly float[] rocLoad = new float[ROC_SAMPLES];
    private int rocHead = 0;    // index of most recent sample
    private int rocCount = 0;   // number of valid samples
    private float rocClock = 0f;

    private float timeSinceStart = 0f;
    
    /// <summary>
    /// The idle controller - manages mixture, ignition, and airflow for idle.
    /// </summary>
    private IdleController idle;

    /// <summary>
    /// Throttle flow curve (feel only)
    /// </summary>
    private AnimationCurve throttleFlowCurve;
    
    private EngineBase _tunedForBase;

    // RPM above which combustion starts
    private float startRPM => physics == null ? 200f : physics.MinCombustionRPM * 1.1f;

    // RPM below which a running engine stalls
    private float stallRPM => physics == null ? 150f : physics.MinCombustionRPM * 0.85f;

    private void Awake()
    {
        // Get configuration from Engine Manager
        if (engineManager == null)
        {
            UnityEngine.Debug.LogError("EngineController: EngineManager reference is missing!");
            return;
        }

        // If config is null here, later constructors receive null. Awake only guards the missing
        // manager.
        config = engineManager.runtimeConfig;

        // Auto-discover Thermal Manager if not assigned
        if (thermalManager == null)
        {
            thermalManager = FindFirstObjectByType<ThermalManager>();
            if (thermalManager != null)
            {
                UnityEngine.Debug.Log("EngineController: Auto-discovered ThermalManager for dynamic temperature data");
            }
            else
            {
                UnityEngine.Debug.Log("EngineController: No ThermalManager found - using static temperature values from config");
            }
        }

        // Auto-discover DamageSimulation if not assigned
        if (damage == null)
        {
            damage = GetComponent<DamageSimulation>();
            if (damage == null)
                damage = FindFirstObjectByType<DamageSimulation>();
        }

        // Subscribe to component changes
        engineManager.OnComponentsChanged += OnComponentsChanged;

        // Initialize ECU based on engine type
        InitializeECU();
        // Awake does not build a drivetrain. It stays null until the first OnComponentsChanged,
        // and until then gears cannot change.
        _tunedForBase = engineManager.engineBase;

        // Initialize physics
        physics = new EnginePhysics(config);

        // Initialize fuel pressure simulation
        fuelPressure = new FuelPressureSimulation(engineManager.engineBase);
        UnityEngine.Debug.Log($"Fuel pressure simulation initialized (Target: {engineManager.engineBase.targetFuelPressure_bar} bar)");

        // Initialize battery simulation (if battery exists)
        if (engineManager.battery != null)
        {
            // The battery starts at 0.95, here and on rebuild.
            battery = new BatterySimulation(engineManager.battery, 0.95f);
            UnityEngine.Debug.Log($"Battery simulation initialized ({engineManager.battery.capacity_Ah}Ah, {engineManager.battery.coldCrankingAmps_A}CCA)");
        }
        else
        {
            UnityEngine.Debug.LogWarning("EngineController: No battery assigned - using default voltage (12.6V)");
        }

        // Initialize turbo system if engine is turbocharged
        if (engineManager.IsTurbocharged())
        {
            turbo = new TurboSimulation(engineManager.forcedInduction);
            boostController = new BoostController(engineManager.forcedInduction, config);
            UnityEngine.Debug.Log($"Turbo simulation initialized ({engineManager.forcedInduction.forcedInductionType}, max boost: {engineManager.forcedInduction.maxBoost_bar:F1} bar)");
        }

        // Throttle flow curve
        throttleFlowCurve = new AnimationCurve();
        throttleFlowCurve.AddKey(0.00f, 0.00f);
        throttleFlowCurve.AddKey(0.02f, 0.08f);
        throttleFlowCurve.AddKey(0.05f, 0.20f);
        throttleFlowCurve.AddKey(0.10f, 0.35f);
        throttleFlowCurve.AddKey(0.20f, 0.55f);
        throttleFlowCurve.AddKey(0.30f, 0.70f);
        throttleFlowCurve.AddKey(0.50f, 0.85f);
        throttleFlowCurve.AddKey(1.00f, 1.00f);
    }

    private void InitializeECU()
    {
        // Select ECU type based on fuel type
        if (engineManager.GetFuelType() == EngineBase.FuelType.Diesel)
        {
            // Initialize Diesel ECU
            ecu = new DieselECU(config);
            UnityEngine.Debug.Log("Diesel ECU initialized");
        }
        else
        {
            // Initialize Petrol ECU
            ecu = new PetrolECU(config);
            UnityEngine.Debug.Log("Petrol ECU initialized");
        }
        
        // Initialize idle controller (shared by both ECU types)
        idle = new IdleController(config);
        
        // Get cold idle target from ECU or use default
        if (ecu is IEngineControl engineControl)
        {
            coldIdleTarget = engineControl.GetColdIdleTarget();
        }
        else
        {
            // Fallback: create default ColdIdleTarget
            coldIdleTarget = new ColdIdleTarget();
        }
        
        // The runtime counter and the rate history are cleared whenever a new ECU is built, so
        // enrichment never sees data from the previous ECU.
        timeSinceStart = 0f;
        ResetROCTracking();
    }

    private void ResetROCTracking()
    {
        mapRateOfChange = 0f;
        tpsRate = 0f;
        loadRate = 0f;
        rocHead = 0;
        rocCount = 0;
        rocClock = 0f;
    }

    private void OnComponentsChanged()
    {
        UnityEngine.Debug.Log("EngineController: Components changed, reinitializing...");

        // Rebuild configuration
        config = engineManager.runtimeConfig;

        // If the engine type changed, reset the ecu to a blank slate for that engine
        // type. Preserve the tuning payload only when the base is unchanged so that
        // part-swap rebuilds (cams, flywheel, etc.) don't wipe tune.
        TunePayload savedTune = (_tunedForBase == engineManager.engineBase) ? CaptureTune() : null;
        InitializeECU();
        if (savedTune != null) ApplyTune(savedTune);
        // This records which engine base the current tune belongs to, for the next component
        // change.
        _tunedForBase = engineManager.engineBase;

        // Reinitialize physics
        physics = new EnginePhysics(config);

        // Reinit fuel pressure simulation
        fuelPressure = new FuelPressureSimulation(engineManager.engineBase);
        UnityEngine.Debug.Log($"Fuel pressure simulation reinitialized (Target: {engineManager.engineBase.targetFuelPressure_bar} bar)");

        // Reinit battery simulation (if battery exists)
        if (engineManager.battery != null)
        {
            battery = new BatterySimulation(engineManager.battery, 0.95f);
            UnityEngine.Debug.Log($"Battery simulation reinitialized ({engineManager.battery.capacity_Ah}Ah)");
        }
        else
        {
            // Clearing the battery makes every battery getter fall back to 12.6 V and its other
            // defaults.
            battery = null;
        }

        // Reinit turbo system if engine is turbocharged
        if (engineManager.IsTurbocharged())
        {
            turbo = new TurboSimulation(engineManager.forcedInduction);
            // The turbo is freshly constructed, and then Reset also runs.
            turbo.Reset();
            boostController = new BoostController(engineManager.forcedInduction, config);
            UnityEngine.Debug.Log($"Turbo simulation reinitialized ({engineManager.forcedInduction.forcedInductionType})");
        }
        else
        {
            turbo = null;
            boostController = null;
        }

        // Reinit drivetrain
        if (engineManager.flywheel != null && engineManager.clutch != null && engineManager.gearbox != null)
        {
            // The DrivetrainPhysics object is reused across rebuilds, but its clutch, gearbox and
            // dyno are always replaced. Clutch heat and dyno state therefore do not carry over.
            if (drivetrain == null)
            {
                drivetrain = new DrivetrainPhysics();
            }
            
            // Get ambient temperature from thermal profile (if available)
            float ambientTemp = GetAmbientTemperature();
            
            // Initialize clutch at ambient temperature, not just engine start temp
            // This ensures clutch starts at correct temp for environment
            drivetrain.clutch = new ClutchSimulation(engineManager.clutch, ambientTemp);
            drivetrain.clutch.SetThermalManager(thermalManager);
            
            drivetrain.gearbox = new GearboxSimulation(engineManager.gearbox);
            drivetrain.dyno = new DynoSimulation();
            drivetrain.dyno.ambientTemp_C = ambientTemp;
            drivetrain.dyno.ResetBrakeTemperature();
            drivetrain.dyno.SetControlMode(DynoSimulation.DynoControlMode.Manual);
            
            UnityEngine.Debug.Log($"Drivetrain initialized: Clutch + Gearbox + Dyno (Clutch start temp: {ambientTemp}°C)");
        }
        else
        {
            drivetrain = null;
            UnityEngine.Debug.Log("Drivetrain disabled - missing components");
        }

        // Reinitialize thermal system with new engine profile
        if (thermalManager != null && engineManager.engineBase.thermalProfile != null)
        {
            thermalManager.thermalProfile = engineManager.engineBase.thermalProfile;
            thermalManager.Reinitialize();
            UnityEngine.Debug.Log($"ThermalManager reinitialized with profile from {engineManager.engineBase.componentName}");
        }
        else
        {
            // No thermal profile - reset thermal data
            thermalManager?.ResetToAmbient();
        }

        // Reinitialize damage simulation
        if (damage != null)
        {
            damage.Reset();
            damage.Initialize();
        }

        // Reset runtime states
        ignitionOn = false;
        cranking = false;
        combustionEnabled = false;
        currentGear = 0;
        clutchPosition = 0f;

        // Reset idle controller on component change
        idle?.Reset();

        timeSinceStart = 0f;

        ResetROCTracking();
    }
    
    // Interface access for computers
    public IEngineControl EngineControl => ecu as IEngineControl;
    
    // Save/Load methods
    public TunePayload CaptureTune()
    {
        return (ecu as IEngineControl)?.CaptureTune();
    }
    
    public void ApplyTune(TunePayload payload)
    {
        (ecu as IEngineControl)?.ApplyTune(payload);
    }
    
    /// <summary>
    /// Reset all engine state to safe defaults after loading a save.
    /// Prevents issues from mismatched RPM, throttle, or combustion states.
    /// </summary>
    public void ResetToSafeState()
    {
        // Reset runtime control states
        ignitionOn = false;
        cranking = false;
        combustionEnabled = false;
        currentGear = 0;
        clutchPosition = 0f;

        // Reset idle controller on load transition
        idle?.Reset();

        timeSinceStart = 0f;

        ResetROCTracking();
        
        // Recreate physics from fresh config to clear stale RPM/throttle state
        if (config != null)
        {
            physics = new EnginePhysics(config);
        }
        
        // Reset turbo state
        turbo?.Reset();
        boostController?.Reset();
        
        // Notify ECU that engine stopped — clears runtime fuel state
        if (ecu is PetrolECU petrolECU)
        {
            petrolECU.NotifyEngineStopped();
        }
    }

    private void OnDestroy()
    {
        if (engineManager != null)
        {
            engineManager.OnComponentsChanged -= OnComponentsChanged;
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;

        // Handle inputs
        HandleInputs();

        // Decide if combustion is happening
        DecideCombustionEnabled();

        // Compute linear throttle for ECU and physics (NEVER shaped by throttle curve)
        float linear = CalculateRealisticThrottleCommand(dt);

        // Update electrical system first (needed for fuel pressure simulation)
        bool isDiesel = engineManager.GetFuelType() == EngineBase.FuelType.Diesel;
        // The battery updates before the fuel pump because pump pressure depends on this frame's
        // voltage.
        if (battery != null)
        {
            battery.Update(
                ignitionOn, 
                cranking, 
                combustionEnabled, 
                physics.rpm, 
                isDiesel,
                dt
            );
        }

        // Get current voltage (for fuel pump operation)
        // Use fallback if battery not initialized
        float currentVoltage = battery?.GetVoltage_V() ?? 12.6f;

        // Update fuel pressure simulation
        // Convert fuel consumption from g/s to cc/min
        float fuelFlow_ccPerMin = 0f;
        if (ecu.fuelRate_gps > 0.0f)
        {
            // g/s divided by kg/L gives cc/s, because kg/L equals g/cc.
            // The ×60 converts per second to per minute.
            fuelFlow_ccPerMin = (ecu.fuelRate_gps / config.fuelDensity_kgPerL) * 60.0f;
        }
        
        fuelPressure.Update(
            ignitionOn,
            cranking,
            combustionEnabled,
            physics.rpm,
            fuelFlow_ccPerMin,
            currentVoltage,
            dt
        );

        // Calculate turbo boost FIRST (needs throttle command and air flow)
        float? turboBoost_kPa = null;
        bool turboOverboostCut = false;
        if (turbo != null && boostController != null)
        {
            // Estimate total engine air flow from ECU air plus fuel mass
            float estimatedAirFlow = ecu.air_mass_flow_kps + ecu.fuelRate_gps / 1000f;
            
            // Calculate target MAP from boost controller
            float targetMAP_kPa = boostController.GetTargetMAP(physics.rpm, linear);
            
            // Update closed-loop wastegate duty
            float wastegateDuty = boostController.UpdateWastegateDuty(targetMAP_kPa, physics.mapKPa, dt);
            
            // Update turbo speed and calculate boost
            turboBoost_kPa = turbo.Update(physics.rpm, estimatedAirFlow, wastegateDuty, linear, config.baroKPa, dt);
            
            // Update overboost cut state
            turboOverboostCut = boostController.UpdateOverboostCut(physics.mapKPa, targetMAP_kPa);
        }
        
        // Read (already sensor-lagged) MAP from previous frame
        float mapForMixture = physics.mapKPa;

        // Feed intake air flow into thermal manager before reading temps
        if (thermalManager != null && physics != null)
        {
            thermalManager.IntakeAirFlow_gps = physics.realAirMassFlow_kps * 1000f;
        }

        float iatNow = thermalManager != null ? thermalManager.GetIAT_C() : config.iatCelsius;
        float ectNow = thermalManager != null ? thermalManager.GetECT_C() : config.ectCelsius;
        
        // Recompute IAT with boost compression heating
        if (turbo != null && engineManager.forcedInduction != null)
        {
            // The turbo boost is an absolute pressure. Dividing by 101.3 kPa gives a pressure
            // ratio to standard atmosphere. Example: 180 kPa / 101.3 ≈ 1.78. Naturally aspirated
            // or no-boost frames use baro instead.
            float baroAtm = (turboBoost_kPa ?? config.baroKPa) / 101.3f;
            iatNow = engineManager.forcedInduction.GetChargeTemperature(iatNow, baroAtm);
        }
        
        float currentModelPressure = fuelPressure.GetCurrentPressure_bar();
        float targetModelPressure = fuelPressure.GetTargetPressure_bar();

        // Track MAP / RoC across frame rates for correct acceleration enrichment.
        // Latest (already sensor-lagged) map is in mapForMixture; MAP rate uses that.
        if (dt > 0.0001f)
        {
            rocClock += dt;

            // Append one sample per frame
            rocHead = (rocHead + 1) % ROC_SAMPLES;
            rocTime[rocHead] = rocClock;
            rocMap[rocHead]  = mapForMixture;
            rocTps[rocHead]  = driverDemand;
            // Load is rpm times MAP, in rpm·kPa. Only its relative change is used below, so the
            // units cancel out.
            rocLoad[rocHead] = physics.rpm * mapForMixture;
            if (rocCount < ROC_SAMPLES) rocCount++;

            // Walk back to find the sample nearest ROC_WINDOW_S ago for MAP/TPS rate
            // and the sample nearest LOAD_WINDOW_S ago for load rate.
            int   mapRefIdx  = rocHead;
            float mapRefDt   = 0f;
            bool  mapRefSet  = false;
            int   loadRefIdx = rocHead;
            float loadRefDt  = 0f;

            // Walks newest to oldest. The MAP/TPS reference stops at the first sample at least 0.1
            // s old; the load reference keeps going until 0.25 s or the oldest sample. Example: at
            // 60 fps the MAP reference is 6 frames back (0.1 s) and the load reference is 15
            // frames back (0.25 s).
            for (int k = 1; k < rocCount; k++)
            {
                // Adding ROC_SAMPLES before the modulo keeps the index non-negative when rocHead -
                // k goes below zero.
                int idx  = (rocHead - k + ROC_SAMPLES) % ROC_SAMPLES;
                float ageNow = rocClock - rocTime[idx];

                if (!mapRefSet)
                {
                    mapRefIdx = idx;
                    mapRefDt  = ageNow;
                    if (ageNow >= ROC_WINDOW_S) mapRefSet = true;
                }

                loadRefIdx = idx;
                loadRefDt  = ageNow;
                if (ageNow >= LOAD_WINDOW_S) break;
            }

            // A span under 5 ms gives a noisy rate, so the previous rates are kept until enough
            // history exists. This always happens on the first frame after a reset, because
            // rocCount is 1 and the loop does not run.
            if (mapRefDt > 0.005f)
            {
                mapRateOfChange = (mapForMixture    - rocMap[mapRefIdx]) / mapRefDt;
                tpsRate         = (driverDemand     - rocTps[mapRefIdx]) / mapRefDt;
            }
            if (loadRefDt > 0.005f)
            {
                float loadNow = rocLoad[rocHead];
                // Load rate is relative: the change divided by current load, per second, as a
                // percentage. Example: load going from 1,000,000 to 1,200,000 over 0.25 s gives
                // (200,000/1,200,000)/0.25*100 ≈ 66.7 %/s. A load of 1 or less returns 0 to avoid
                // dividing by near zero.
                loadRate = loadNow > 1f
                    ? ((loadNow - rocLoad[loadRefIdx]) / loadNow) / loadRefDt * 100f
                    : 0f;
            }
        }

        // Track engine runtime (stable across frames, used by ECU enrichment)
        bool engineCaught = physics.EngineCaught;
        // On the frame the engine catches, the runtime counter restarts at zero and is then
        // advanced by dt below. The first frame therefore reports dt, not zero.
        if (engineCaught && !wasCaught)
        {
            // Engine just caught: reset runtime counter
            timeSinceStart = 0f;
        }

        if (engineCaught)
        {
            timeSinceStart += dt;
        }

        // Build a small snapshot the ECU uses to decide when to arm enrichment
        // (engine start transition) and for condition filters.
        var engineState = new EngineState
        {
            rpm              = physics.rpm,
            mapKPa           = mapForMixture,
            ectCelsius       = ectNow,
            iatCelsius       = iatNow,
            throttleCmd      = linear,
            driverDemand     = driverDemand,
            mapRateOfChange  = mapRateOfChange,
            tpsRate          = tpsRate,
            loadRate         = loadRate,
            lambdaActual     = physics.actualLambda,
            lambdaTarget     = ecu.lambdaTarget,
            combustionEnabled = combustionEnabled,
            cranking         = cranking,
            engineCaught     = engineCaught,
            timeSinceStart   = timeSinceStart,
        };

        // Notify the petrol ECU of engine start / stop for enrichment bookkeeping.
        // Runs on transitions only so it's cheap.
        if (engineCaught && !wasCaught)
        {
            if (ecu is PetrolECU petrolOnStart) petrolOnStart.NotifyEngineStarted(engineState);
        }
        else if (!engineCaught && wasCaught)
        {
            if (ecu is PetrolECU petrolOnStop) petrolOnStop.NotifyEngineStopped();
        }
        wasCaught = engineCaught;

        // Enrichment ticks after the start notification, so it sees the fresh start on the same
        // frame.
        if (ecu is PetrolECU petrolEnrichment)
            petrolEnrichment.TickEnrichment(dt, engineState);

        // Closed-loop lambda correction from the lambda sensor
        ecu.UpdateClosedLoop(physics.sensorLambda, dt);

        // Update ECU inputs
        ecu.UpdateInputs(
            physics.rpm,
            mapForMixture,
            iatNow,
            ectNow,
            linear,
            currentModelPressure,
            targetModelPressure,
            currentVoltage,
            dt
        );

        // Knock control (Petrol Only)
        bool combustionActiveForPhysics = combustionEnabled && !isCombustionCutActive;
        if (ecu is PetrolECU petrolECU)
        {
            petrolECU.UpdateKnockControl(physics.rpm, mapForMixture, ectNow, iatNow, physics.actualLambda, combustionActiveForPhysics, dt);
        }

        // Update damage simulation
        DamageEffects? damageEffects = null;
        if (damage != null)
        {
            damage.DamageTick(dt);
            damageEffects = damage.GetEffects();
            
            // Provide symptoms to physics for realistic rough operation
            physics.SetDamageSymptoms(damage.GetSymptoms());
        }

        // Step physics with final ECU throttle command and full simulation
        // Handle limp mode by capping throttle
        bool revLimiterCut = physics.RevLimiterActive
                          && config.revLimiterCutMode == LimiterCutMode.Fuel;
        // Limp mode caps the throttle at 50% and never raises it.
        float physicsThrottle = (damageEffects?.limpMode == true)
            ? Mathf.Min(ecu.throttleCmd, 0.5f)
            : ecu.throttleCmd;

        // Any of the three cuts zeroes the delivered fuel. The ECU's requested rate is left
        // untouched, so gauges can still show the commanded value.
        float deliveredFuelRate = (isDFCOActive || turboOverboostCut || revLimiterCut) ? 0f : ecu.fuelRate_gps;
        DeliveredFuelRate_gps = deliveredFuelRate;
        // The petrol ECU is told what was actually delivered, after cuts, not what it asked for.
        if (ecu is PetrolECU fuelCommitEcu)
            fuelCommitEcu.CommitDeliveredFuel(deliveredFuelRate, physics.rpm, dt);

        bool clearFloodActive = ecu is PetrolECU clearFloodEcu && clearFloodEcu.clearFloodActive;

        physics.Step(
            physicsThrottle,
            ignitionOn,  // Pass ignition state, not combustionEnabled!
            cranking,      // Pass cranking state to lift starter cutoff
            combustionEnabled,  // Pass combustion state for flywheel coupling
            deliveredFuelRate,
            dt,
            turboBoost_kPa,  // Pass calculated turbo boost
            drivetrain,   // Pass drivetrain system
            clutchPosition,  // Pass clutch engagement
            currentGear,     // Pass current gear
            currentVoltage,   // Pass current voltage
            ecu.sparkDegBTDC, // Predictive spark base
            damageEffects,   // Pass damage effects
            ectNow,  // Coolant temp for cold-friction model
            isDFCOActive || turboOverboostCut || revLimiterCut,  // Fuel cut active
            clearFloodActive,
            iatNow
        );

        // Update clutch friction heat
        if (drivetrain != null)
        {
            float ambientTemp = GetAmbientTemperature();
            drivetrain.UpdateClutchTemperature(ambientTemp, dt);
        }
    }
    
    private void HandleInputs()
    {
        // When free camera is active (WASD flight mode), suppress driver inputs
        // so that movement keys don't simultaneously drive the engine.
        bool cameraActive = FreeCameraController.IsActive;

        // Release any held driver controls the moment the camera becomes active
        if (cameraActive)
        {
            if (uiCranking) SetCranking(false);
            if (uiClutch)   SetClutch(false);
        }

        // Ignition toggle (E key)
        if (!cameraActive && Input.GetKeyDown(KeyCode.E))
        {
            ToggleIgnition();
        }

        // Cranking (R key) - proper assignment logic
        bool rDown = !cameraActive && Input.GetKey(KeyCode.R);
        // The keyboard and UI each hold their own flag. Cranking stops only when both have
        // released, so one source letting go never cancels the other.
        if (rDown && !keyboardCranking)
        {
            keyboardCranking = true;
            cranking = true;
            UnityEngine.Debug.Log("Keyboard cranking: ACTIVE");
        }
        else if (!rDown && keyboardCranking)
        {
            keyboardCranking = false;
            if (!uiCranking)  // Only turn off if UI isn't holding it
            {
                cranking = false;
                UnityEngine.Debug.Log("Keyboard cranking: INACTIVE");
            }
        }

        // Clutch (Space held)
        bool spaceDown = !cameraActive && Input.GetKey(KeyCode.Space);
        if (spaceDown && !keyboardClutch)
        {
            keyboardClutch = true;
            clutchPosition = 1.0f;
            UnityEngine.Debug.Log("Keyboard clutch: DEPRESSED");
        }
        else if (!spaceDown && keyboardClutch)
        {
            keyboardClutch = false;
            if (!uiClutch)  // Only release if UI isn't holding it down
            {
                clutchPosition = 0.0f;
                UnityEngine.Debug.Log("Keyboard clutch: RELEASED");
            }
        }

        // Gear shifting (Left Shift up, Left Ctrl down) - not while Alt is held or in free camera mode
        bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        if (!cameraActive && !altHeld && Input.GetKeyDown(KeyCode.LeftShift))
        {
            ShiftGearUp();
        }
        if (!cameraActive && !altHeld && Input.GetKeyDown(KeyCode.LeftControl))
        {
            ShiftGearDown();
        }
    }
    
    // Public methods for UI controls
    public void ToggleIgnition()
    {
        ignitionOn = !ignitionOn;
        UnityEngine.Debug.Log($"Ignition: {(ignitionOn ? "ON" : "OFF")}");
    }
    
    public void SetIgnition(bool state)
    {
        ignitionOn = state;
        UnityEngine.Debug.Log($"Ignition: {(ignitionOn ? "ON" : "OFF")}");
    }
    
    public void SetCranking(bool state)
    {
        uiCranking = state;
        // Only assign cranking if keyboard isn't manually cranking
        if (state)
        {
            cranking = true;
        }
        else if (!keyboardCranking)  // Only turn off if keyboard isn't holding it
        {
            cranking = false;
        }
        UnityEngine.Debug.Log($"UI Cranking: {(state ? "ACTIVE" : "INACTIVE")}");
    }
    
    public bool UiClutchLatched => uiClutch;

    public void SetClutch(bool depressed)
    {
        uiClutch = depressed;
        // Only update clutch position if keyboard isn't overriding it
        clutchPosition = depressed ? 1.0f : (keyboardClutch ? 1.0f : 0.0f);
        UnityEngine.Debug.Log($"UI Clutch: {(depressed ? "DEPRESSED" : "RELEASED")}");
    }
    
    public void ShiftGearUp()
    {
        if (drivetrain == null || drivetrain.gearbox == null) return;

        int gearCount = drivetrain.gearbox.GetGearCount();
        // Shifts need the clutch above 0.8. The window is [-1 reverse, 0 neutral, gearCount].
        if (currentGear < gearCount && clutchPosition > 0.8f)
        {
            currentGear++;
            UnityEngine.Debug.Log($"Shifted UP to gear {GetGearDisplayName()}");
        }
        else if (clutchPosition <= 0.8f)
        {
            UnityEngine.Debug.LogWarning("Cannot shift without clutch depressed!");
        }
    }

    public void ShiftGearDown()
    {
        if (drivetrain == null || drivetrain.gearbox == null) return;

        // Downshifts stop at -1, reverse. Shifting down from neutral selects reverse.
        if (currentGear > -1 && clutchPosition > 0.8f)
        {
            currentGear--;
            UnityEngine.Debug.Log($"Shifted DOWN to gear {GetGearDisplayName()}");
        }
        else if (clutchPosition <= 0.8f)
        {
            UnityEngine.Debug.LogWarning("Cannot shift without clutch depressed!");
        }
    }
    
    public void SetGear(int gear)
    {
        if (drivetrain == null || drivetrain.gearbox == null) return;

        // SetGear bounds against maxGears, not the gearbox's own gear count.
        if (gear >= -1 && gear <= maxGears && clutchPosition > 0.8f)
        {
            currentGear = gear;
            UnityEngine.Debug.Log($"Set gear to {GetGearDisplayName()}");
        }
        else if (clutchPosition <= 0.8f)
        {
            UnityEngine.Debug.LogWarning("Cannot change gear without clutch depressed!");
        }
    }

    public string GetGearDisplayName()
    {
        // Show "N" for neutral, "R" for reverse, number for forward
        return currentGear switch
        {
            -1 => "R",
            0 => "N",
            _ => currentGear.ToString()
        };
    }

    /// <summary>
    /// Set dyno control mode (Manual or MapThenHoldRPM).
    /// </summary>
    public void SetDynoMode(DynoSimulation.DynoControlMode mode)
    {
        if (drivetrain?.dyno == null) return;
        drivetrain.dyno.SetControlMode(mode);
    }

    /// <summary>
    /// Set dyno TQ/HP excitation (0-1). Used in Manual mode.
    /// </summary>
    public void SetDynoExcitation(float excitation)
    {
        if (drivetrain?.dyno == null) return;
        drivetrain.dyno.SetExcitation(excitation);
    }

    /// <summary>
    /// Set dyno target RPM for MapThenHoldRPM mode.
    /// </summary>
    public void SetDynoTargetRPM(float rpm)
    {
        if (drivetrain?.dyno == null) return;
        drivetrain.dyno.SetTargetRPM(rpm);
    }

    /// <summary>
    /// Effective maximum RPM of the dyno (8000 when no dyno is present).
    /// </summary>
    public float DynoMaxRPM => drivetrain?.dyno != null
        ? drivetrain.dyno.maxRPM
        : 8000f;

    /// <summary>
    /// Set dyno ramp rate (RPM/s). Used during auto ramp test.
    /// </summary>
    public void SetDynoRampRate(float rpmPerSec)
    {
        if (drivetrain?.dyno == null) return;
        drivetrain.dyno.SetRampRate(rpmPerSec);
    }

    /// <summary>
    /// Start the auto ramp test.
    /// </summary>
    public void StartDynoRamp()
    {
        if (drivetrain?.dyno == null) return;
        // The ramp starts from the current engine RPM.
        drivetrain.dyno.StartRamp(physics.rpm);
    }

    /// <summary>
    /// Stop the auto ramp test.
    /// </summary>
    public void StopDynoRamp()
    {
        if (drivetrain?.dyno == null) return;
        drivetrain.dyno.StopRamp();
    }

    /// <summary>
    /// Set emergency cut state for safety.
    /// </summary>
    public void SetDynoEmergencyCut(bool active)
    {
        if (drivetrain?.dyno == null) return;
        drivetrain.dyno.SetEmergencyCut(active);
    }

    /// <summary>
    /// Toggle dyno road-load mode. No effect if drivetrain not initialized.
    /// </summary>
    public void SetDynoRoadLoad(bool enabled)
    {
        drivetrain?.SetDynoRoadLoad(enabled);
    }

    /// <summary>
    /// Reset dyno to default state.
    /// </summary>
    public void ResetDyno()
    {
        if (drivetrain?.dyno == null) return;
        drivetrain.dyno.Reset();
    }

    /// <summary>
    /// Legacy method name. Use SetDynoMode + SetDynoExcitation instead.
    /// </summary>
    [System.Obsolete("Use SetDynoMode + SetDynoExcitation instead")]
    public void SetDynoLoad(float loadPercent)
    {
        if (drivetrain?.dyno == null) return;
        drivetrain.dyno.SetControlMode(DynoSimulation.DynoControlMode.Manual);
        // The load is clamped to 0–1, so values such as 0–100 saturate at 1.
        drivetrain.dyno.SetExcitation(Mathf.Clamp01(loadPercent));
    }

    /// <summary>
    /// Combustion starts above startRPM, or above 120 rpm while cranking. Once running, it
    /// continues until the RPM drops to stallRPM. The ignition being off always disables it.
    /// </summary>
    private void DecideCombustionEnabled()
    {
        // Store previous state
        wasCombusting = combustionEnabled;

        // Check RPM thresholds
        bool shouldStartCombustion = physics.rpm > startRPM ||
                                     (cranking && physics.rpm > 120f);
        bool shouldKeepCombustion = wasCombusting && physics.rpm > stallRPM;

        combustionEnabled = ignitionOn && (shouldStartCombustion || shouldKeepCombustion);
    }
    
    /// <summary>
    /// Get current idle target including cold idle offset
    /// CRITICAL: This is the SINGLE source of truth for idle target
    /// Used by ALL idle-related systems to ensure consistency
    /// Uses ECT from thermalManager for accurate warm-up tracking
    /// </summary>
    private float GetCurrentIdleTarget()
    {
        // Get current coolant temp from thermal system for cold idle calculation
        float currentEctC = thermalManager != null ? thermalManager.GetECT_C() : config.ectCelsius;
        
        // Calculate cold idle offset using detailed profile
        float coldIdleOffset = coldIdleTarget != null ? coldIdleTarget.GetOffsetRPM(currentEctC) : 0f;
        
        // Safety floor: idle target must never go below minimum stable idle RPM
        return Mathf.Max(config.idleTargetRPM + coldIdleOffset, config.MinimumStableIdleRPM);
    }
    
    /// <summary>
    /// Get cold idle target configuration (for external systems to query)
    /// </summary>
    public ColdIdleTarget GetColdIdleTarget()
    {
        return coldIdleTarget;
    }
    
    // Public read-only accessors for idle controller state (used by UI/computers)
    public float IdleAirflowBase => idle != null ? idle.AirflowBase : 0f;
    public float IdleAirflowCorrection => idle != null ? idle.Correction : 0f;
    public float CurrentIdleTarget => GetCurrentIdleTarget();
    public IdleController IdleControl => idle;  // Direct access to idle controller for UI
    
    /// <summary>
    /// Calculate throttle command through the idle controller.
    /// Idle and driving use the same controller.
    /// </summary>
    private float CalculateRealisticThrottleCommand(float dt)
    {
        // Get current coolant temp from thermal system for idle calculations
        float currentEctC = thermalManager != null ? thermalManager.GetECT_C() : config.ectCelsius;
        
        // Check if clutch is engaged (gear selected, clutch not depressed)
        bool clutchEngaged = drivetrain != null && 
                            currentGear != 0 && 
                            clutchPosition < 0.5f;
        
        // All driver input handling (idle + driving) lives inside the controller
        return idle.Calculate(
            dt,
            physics.rpm,
            driverDemand,
            combustionEnabled,
            physics.EngineCaught,
            cranking,
            GetCurrentIdleTarget(),
            currentEctC,
            clutchEngaged
        );
    }
    
    /// <summary>
    /// Apply the throttle flow curve (feel only)
    /// </summary>
    private float ApplyThrottleFlowCurve(float linearThrottle)
    {
        return throttleFlowCurve.Evaluate(linearThrottle);
    }
    
    /// <summary>
    /// Get current idle control status for UI display
    /// </summary>
    public string GetIdleControlStatus()
    {
        if (idle == null) return "Idle control not initialized";
        return idle.GetStatusString();
    }
    
    /// <summary>
    /// Get ambient temperature from thermal profile
    /// </summary>
    private float GetAmbientTemperature()
    {
        if (thermalManager?.thermalProfile != null)
        {
            return thermalManager.thermalProfile.ambientTemp_C;
        }
        
        return 20f; // Default ambient temp
    }
    
    // =====================================================
    // TURBO OUTPUTS
    // =====================================================
    
    /// <summary>
    /// Get the MAP target from boost controller (baro when naturally aspirated)
    /// </summary>
    public float GetBoostTargetKPa()
    {
        if (boostController == null)
            return config != null ? config.baroKPa : 101.3f;  // Naturally aspirated = baro
        
        // The target uses the ECU's throttle command, while Update uses the idle controller's
        // linear output. The two values can differ.
        return boostController.GetTargetMAP(physics.rpm, ecu != null ? ecu.throttleCmd : 0f);
    }
    
    /// <summary>
    /// Get wastegate duty cycle (0.0-1.0)
    /// </summary>
    public float GetWastegateDuty() => boostController?.WastegateDuty ?? 0f;
    
    /// <summary>
    /// Check if overboost cut is currently active
    /// </summary>
    public bool IsOverboostCut() => boostController?.OverboostCutActive ?? false;
    
    /// <summary>
    /// Get turbo shaft speed (rpm)
    /// </summary>
    public float GetTurboSpeedRPM()
    {
        return turbo?.GetTurboSpeed_rpm() ?? 0f;
    }
    
    /// <summary>
    /// Get charge air temperature (after turbo and intercooler) in °C
    /// </summary>
    public float GetChargeTempC()
    {
        float chargeAir = thermalManager != null ? thermalManager.GetIAT_C() : (config != null ? config.iatCelsius : 20f);
        
        if (turbo != null && engineManager.forcedInduction != null)
        {
            // Outlet pressure ratio vs atmospheric
            float boostPressureRatio = turbo.GetCompressorOutlet_kPa() / 101.3f;
            return engineManager.forcedInduction.GetChargeTemperature(chargeAir, boostPressureRatio);
        }
        
        return chargeAir;
    }
    
    /// <summary>
    /// Get compressor outlet pressure (pre-throttle) in kPa absolute
    /// </summary>
    public float GetCompressorOutletKPa()
    {
        return turbo?.GetCompressorOutlet_kPa() ?? (config != null ? config.baroKPa : 101.3f);
    }
    
    /// <summary>
    /// Check if BOV is currently venting
    /// </summary>
    public bool IsBOVVenting()
    {
        return turbo?.IsVenting() ?? false;
    }
    
    /// <summary>
    /// Get compressor surge intensity
    /// </summary>
    public float GetSurgeIntensity()
    {
        return turbo?.GetSurgeIntensity() ?? 0.0f;
    }
    
    // =====================================================
    // BATTERY OUTPUTS
    // =====================================================
    
    /// <summary>
    /// Get current battery voltage (V)
    /// Returns 12.6V nominal if battery not initialized
    /// </summary>
    public float GetVoltage_V() => battery?.GetVoltage_V() ?? 12.6f;
    
    /// <summary>
    /// Get battery state of charge (1 when no battery is initialized)
    /// </summary>
    public float GetBatterySOC() => battery?.GetSOC() ?? 1f;
    
    /// <summary>
    /// Check if voltage is sufficient for fuel pump and starter
    /// </summary>
    public bool IsVoltageSufficient() => battery?.IsVoltageSufficient() ?? true;
    
    /// <summary>
    /// Check if battery can support cranking
    /// </summary>
    public bool CanBatteryStart() => battery?.CanStart() ?? true;
    
    /// <summary>
    /// Check if battery is currently charging (alternator on)
    /// </summary>
    public bool IsBatteryCharging() => battery?.IsCharging() ?? false;
    
    /// <summary>
    /// Get total current draw from all sources (A)
    /// </summary>
    public float GetCurrentDraw_A() => battery?.GetCurrentDraw_A() ?? 0f;
    
    /// <summary>
    /// Get alternator output current (A)
    /// </summary>
    public float GetAlternatorOutput_A() => battery?.GetAlternatorOutput_A() ?? 0f;
    
    /// <summary>
    /// Get battery status string for UI display
    /// </summary>
    public string GetBatteryStatus() => battery?.GetStatusString() ?? "Battery not initialized";

    // =====================================================
    // FUEL SYSTEM OUTPUTS
    // =====================================================
    
    /// <summary>
    /// Get current fuel rail pressure (bar)
    /// </summary>
    public float GetFuelPressure_bar() => fuelPressure?.GetCurrentPressure_bar() ?? 0f;
    
    /// <summary>
    /// Get target fuel rail pressure (bar)
    /// </summary>
    public float GetTargetFuelPressure_bar() => fuelPressure?.GetTargetPressure_bar() ?? 0f;

    /// <summary>
    /// Ceiling for the fuel pressure display (10 bar when not initialized)
    /// </summary>
    public float GetMaxFuelPressureDisplay_bar() => fuelPressure?.GetMaxDisplayPressure_bar() ?? 10f;
    
    /// <summary>
    /// Check if fuel pressure is sufficient for combustion
    /// </summary>
    public bool IsFuelPressureSufficient() => fuelPressure?.HasSufficientPressure() ?? false;
    
    /// <summary>
    /// Get fuel pump state
    /// </summary>
    public FuelPressureSimulation.FuelPumpState GetFuelPumpState() => fuelPressure?.GetPumpState() ?? FuelPressureSimulation.FuelPumpState.Off;
    
    /// <summary>
    /// Get fuel pressure status string for UI display
    /// </summary>
    public string GetFuelPressureStatus() => fuelPressure?.GetStatusString() ?? "Fuel system not initialized";
}
