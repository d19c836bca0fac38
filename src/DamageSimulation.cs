using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns per-component wear for the ten keys in ComponentKeys. It turns engine, thermal and
/// drivetrain readings into fatigue and stress each fixed tick, then derives effects, symptoms and
/// fluid levels that are pushed back to physics, thermal and visuals.
/// </summary>
public class DamageSimulation : MonoBehaviour
{
    // ===== INSPECTOR FIELDS =====
    [Header("References")]
    [Tooltip("Engine controller reference")]
    public EngineController engineController;
    [Tooltip("Engine manager reference")]
    public EngineManager engineManager;
    [Tooltip("Thermal manager reference")]
    public ThermalManager thermalManager;
    [Tooltip("Damage visual manager reference")]
    public DamageVisualManager damageVisualManager;

    [Header("Time Scaling")]
    [Tooltip("Build-level wear time compression. 1 = real time. " +
             "Multiplied by the player's Engine Wear Rate setting; " +
             "deliberately NOT tied to warm-up speed.")]
    [Range(0.1f, 100f)]
    public float damageTimeScalar = 1f;

    [Header("Base Wear Rates")]
    [Tooltip("Global multiplier for all fatigue accumulation (tune for gameplay pacing)")]
    [Range(0.01f, 10f)]
    public float fatigueRateMultiplier = 1.0f;
    [Tooltip("Global multiplier for all stress peak accumulation")]
    [Range(0.01f, 10f)]
    public float stressRateMultiplier = 1.0f;

    [Header("Runtime State (Read Only)")]
    [SerializeField] private bool _engineSeized;
    [SerializeField] private bool _limpMode;
    [SerializeField] private int _failedComponents;

    [Header("Symptom Tuning")]
    [Tooltip("Unmetered air area at a fully failed intake gasket, m². The default is roughly twice the idle throttle area: a clearly lean, hunting idle that still does not stall.")]
    public float intakeLeakMaxArea_m2 = 15e-6f;
    [Tooltip("Coolant lost per second at a full gasket breach under load (fraction of capacity). 0.004 ≈ 190 s from full to empty at WOT.")]
    public float coolantLossRate = 0.004f;
    [Tooltip("Oil burnt per second at full ring blow-by at redline (fraction of capacity).")]
    public float oilBurnRate = 0.0015f;
    [Tooltip("RPM ceiling imposed by limp mode.")]
    public float limpRevCap = 3000f;

    // ===== PROPERTIES =====
    /// <summary>Per-component damage state, keyed by component name.</summary>
    public Dictionary<string, ComponentDamageState> states { get; private set; } = new Dictionary<string, ComponentDamageState>();
    private float tickInterval = 0.1f; // Damage calculations decoupled from physics frame-rate
    private float timeSinceLastTick;
    public bool engineSeized { get; private set; } = false;
    public bool limpMode { get; private set; } = false;
    [SerializeField, Range(0f, 1f)] private float _coolantLevel = 1f;
    [SerializeField, Range(0f, 1f)] private float _oilLevel = 1f;
    public float coolantLevel { get; private set; } = 1f;
    public float oilLevel { get; private set; } = 1f;

    private Dictionary<string, float> healthDict = new Dictionary<string, float>();

    // Keys the UI requests by name
    public static readonly string[] ComponentKeys = { "block", "head", "crankshaft", "pistons", "intake", "exhaust", "radiator", "gearbox", "clutch", "starter" };

    // Cached effects
    private DamageEffects cachedEffects;
    private DamageSymptoms cachedSymptoms = DamageSymptoms.None;
    private ExhaustEmissionState cachedExhaust;

    // Seizure ramp: sudden failure events ease into their terminal state over a fixed window
    private float seizureFrictionRamp;   // added friction term, grows during the ramp
    private float seizureRampDuration;   // seconds for the transition; 0 = no active ramp
    private float seizureRampTimer;

    // Gearbox damage tracking
    private int lastGearForDamage = 0;

    // Overspeed + wear normalisation references
    private const float PISTON_SPEED_SAFE_MPS   = 22f;  // race alloys are good to ~30 m/s
    private const float PISTON_SPEED_LETHAL_MPS = 32f;
    private float _meanPistonSpeed_mps;                // recomputed each tick
    private float _redlineRPM = 7000f;                 // refreshed each tick from config

    // ===== WEAR MODEL =====
    // Baseline fatigue is normalised to a reference mean piston speed; at that speed
    // and full load the fatigue rate is WEAR_RATE_AT_REF per second.
    private const float WEAR_REF_PISTON_SPEED_MPS = 20f;
    private const float WEAR_REBUILD_HOURS       = 150f;
    /// <summary>
    /// Equals 0.7 / (150 h × 3600 s). At the reference piston speed and full load, fatigue reaches
    /// 0.7 after 150 h, before component stress multipliers and the global multipliers are applied.
    /// </summary>
    private const float WEAR_RATE_AT_REF         = 1.2962963e-06f;  // 0.7 / (WEAR_REBUILD_HOURS × 3600)
    /// <summary>
    /// Minimum load used in baseline wear, so idle and overrun still wear the engine.
    /// </summary>
    private const float INERTIA_LOAD_FLOOR       = 0.15f;

    // Fluid and thermal damage constants
    private const float COLD_OIL_FULL_C    = 0f;     // oil temperature at or below which cold wear is at its maximum
    private const float COLD_OIL_WARM_C    = 60f;    // oil temperature at which cold wear ends
    private const float COLD_OIL_MAX_EXTRA = 4f;     // maximum extra wear beyond baseline when cold (ramped 0 C → 60 C)
    private const float HEAT_CYCLE_COLD_C  = 50f;    // coolant temperature (°C) below which an engine start counts as a cold heat cycle
    private const float HEAT_CYCLE_INTAKE_FATIGUE = 0.0004f; // flat fatigue added to the intake gasket per cold start
    private const float HEAT_CYCLE_HEAD_FATIGUE   = 0.0002f;

    // Engine gearbox protections
    private const float GEARBOX_REF_INPUT_RPM = 6000f; // reference input speed for fatigue normalisation

    // Runtime tracking
    private bool _wasEngineRunning = false; // for engine start detection (init false so first tick detects change)

    // ===== LIFECYCLE =====
    void Start()
    {
        GameSettings.Load();

        // Auto-discover references if not wired up in the Inspector.
        AutoDiscoverReferences();
        Initialize();
    }

    /// <summary>
    /// Fills in any reference left unassigned in the Inspector, from this
    /// GameObject, the engine controller, or the scene.
    /// </summary>
    private void AutoDiscoverReferences()
    {
        // The controller is found first because the manager and the thermal manager are read from
        // it before falling back to a scene search.
        if (engineController == null)
        {
            engineController = GetComponent<EngineController>();
            if (engineController == null)
                engineController = Object.FindFirstObjectByType<EngineController>();
        }

        if (engineManager == null)
            engineManager = engineController?.engineManager ??
                            Object.FindFirstObjectByType<EngineManager>();

        if (thermalManager == null)
            thermalManager = engineController?.thermalManager ??
                             Object.FindFirstObjectByType<ThermalManager>();

        if (damageVisualManager == null)
            damageVisualManager = Object.FindFirstObjectByType<DamageVisualManager>();
    }

    /// <summary>
    /// Reset/restore all state. Called on Start().
    /// Populates the states dictionary keyed by component string names.
    /// </summary>
    public void Initialize()
    {
        states.Clear();
        healthDict.Clear();

        engineSeized = false;
        limpMode = false;
        seizureFrictionRamp = 0f;
        seizureRampTimer = 0f;
        cachedEffects = DamageEffects.Default;
        cachedSymptoms = DamageSymptoms.None;
        cachedExhaust = default;
        coolantLevel = 1f;
        oilLevel = 1f;
        _wasEngineRunning = false;

        // With no manager, the states dictionary stays empty, so DamageTick skips all wear and
        // only updates the UI and emissions.
        if (engineManager == null) return; // Cannot init without source data

        // The component asset (if any) supplies the display name and stress multiplier for each key.
        AddState("block", engineManager.engineBase);
        AddState("head", engineManager.cylinderHead);
        AddState("crankshaft", engineManager.crankshaft);
        AddState("pistons", engineManager.pistons);
        AddState("intake", engineManager.intakeManifold);
        AddState("exhaust", engineManager.exhaustHeader);
        AddState("radiator", null);
        AddState("gearbox", engineManager.gearbox);
        AddState("clutch", engineManager.clutch);
        AddState("starter", null);
    }

    /// <summary>
    /// Add a keyed damage state. The component's name and stress multiplier
    /// are taken from its asset when present, otherwise the key and 1.
    /// </summary>
    private void AddState(string key, EngineComponent so)
    {
        // With no asset the key is used as the display name and the stress multiplier is 1. The
        // radiator and starter always take this path.
        string name = so != null ? so.componentName : key;
        float sm = so != null ? so.stressMultiplier : 1f;
        states[key] = new ComponentDamageState(key, name, sm);
        healthDict[key] = 1f;
    }

    // ===== TICK EVERY PHYSICS FRAME =====
    public void DamageTick(float dt)
    {
        if (states.Count > 0)
        {
            timeSinceLastTick += dt;

            // Fixed-step accumulator: wear always advances in 0.1 s steps whatever the frame rate.
            // A long frame runs several steps, and the remainder carries to the next call.
            while (timeSinceLastTick >= tickInterval)
            {
                // Each step's dt is real tickInterval times the combined wear scalar. With
                // damageTimeScalar 10 and a setting of 1, one 0.1 s step applies 1 s of wear.
                float tickDt = tickInterval * GetTimeScalar();

                // Order matters. Stress is applied first, then fluids drain on the new health,
                // then failures are resolved, so a part that crosses failure this step gets its
                // consequences in the same step.
                ApplyStressSources(tickDt);
                TickFluids(tickDt);
                CheckFailures();
                timeSinceLastTick -= tickInterval;
            }

            // Seizure ramp is per-frame: a sub-tick dt would under-advance the ramp if
            // folded into the fixed-step loop above.
            UpdateSeizureRamp(dt);

            // Effects and symptoms are recomputed every call, not per step. Symptoms read the limp
            // and seized flags from the effects just built, so effects must come first.
            cachedEffects = CalculateEffects();
            cachedSymptoms = CalculateSymptoms(cachedEffects);
            PushExternalMultipliers(cachedEffects);

            // Serialized debug view.
            _engineSeized = engineSeized;
            _limpMode = limpMode;
            _failedComponents = CountFailed();
            _coolantLevel = coolantLevel;
            _oilLevel = oilLevel;
        }

        // Runs even with no states, so emissions and UI still update when Initialize had no
        // EngineManager to work from.
        ExhaustEmissionModel.Compute(engineController, engineManager, thermalManager,
            cachedSymptoms, ref cachedExhaust);
        UpdateUI();
    }

    private float GetTimeScalar()
    {
        // Clamped at 0, so a negative product stops wear instead of reversing it.
        return Mathf.Max(0f, damageTimeScalar * GameSettings.DamageTimeScale);
    }

    // ===== STRESS SOURCES =====
    private void ApplyStressSources(float dt)
    {
        if (engineController == null || engineController.physics == null) return;

        var physics = engineController.physics;
        float rpm = physics.rpm;
        float torque = physics.T_indicated;
        float lambda = physics.actualLambda;
        float mapKPa = physics.mapKPa;
        float blockTemp = thermalManager?.BlockTemp_C ?? 90f;
        float headTemp = thermalManager?.HeadTemp_C ?? 90f;
        float oilTemp = thermalManager?.OilTemp_C  ?? 90f;
        float coolantTemp = thermalManager?.CoolantTemp_C ?? 90f;
        float exhaustTemp = thermalManager?.ExhaustTemp_C ?? 400f;

        // Redline from config or default. Kept as a member: RPM wear factor and fluid drain use it.
        _redlineRPM = engineManager?.runtimeConfig?.redlineRPM ?? 7000f;

        // --- Speed-normalized wear context (computed once per tick) ---
        _meanPistonSpeed_mps = MeanPistonSpeed(rpm);

        // --- Overboost threshold from the boost calibration ---
        float loadRatio = Mathf.Clamp(mapKPa / 101.3f, 0f, 3f);
        EngineConfig config = engineManager?.runtimeConfig;
        // For a boosted engine, overboost starts at 92% of the calibrated maximum boost converted
        // to kPa, but never below 130 kPa. A 2.0 bar calibration gives 186.4 kPa, while 1.0 bar
        // gives 93.2 and is raised to 130. An unboosted engine uses a fixed 200 kPa.
        float overboostThreshold_kPa = config != null && config.IsBoosted
            ? Mathf.Max(config.MaxBoost_bar * 101.3f * 0.92f, 130f)
            : 200f;

        // --- Combustion guard: gate combustion-behaviour stress/fatigue sources.
        bool engineRunning = engineController.combustionEnabled && rpm > 200f;

        // True cut == user cut only, NOT the start/rev-limit cut (which pulses
        // off momentarily during a normal start and would mask damage wear).
        bool combustionActive = engineRunning && !engineController.isCombustionCutActive;

        // Diesel is inferred from the absence of a throttle plate. A missing config leaves this
        // false, so the engine is treated as petrol.
        bool isDiesel = engineManager?.runtimeConfig?.hasThrottlePlate == false;

        // --- Heat-cycle detection on engine start ---
        if (engineRunning && !_wasEngineRunning && coolantTemp < HEAT_CYCLE_COLD_C)
        {
            ApplyHeatCycle();
        }
        // Must be updated before the early return below, otherwise the next start edge would be
        // missed.
        _wasEngineRunning = engineRunning;

        // Engine off: nothing to stress (static), and combustion stress is null anyway.
        if (!engineRunning) return;

        // Derive knock index from ECU when not diesel (one-tick-delayed read is
        // acceptable).
        float knockIndex = 0f;
        // Knock is read only from a PetrolECU. Any other ECU leaves the index at 0, which disables
        // all knock stress.
        if (!isDiesel)
        {
            var petrolECU = engineController.ecu as PetrolECU;
            if (petrolECU != null)
                knockIndex = petrolECU.RawKnockIndex;
        }

        // --- Block ---
        ApplyBlockStress(dt, rpm, loadRatio, blockTemp, oilTemp, knockIndex, combustionActive, isDiesel);

        // --- Head ---
        ApplyHeadStress(dt, rpm, loadRatio, headTemp, coolantTemp, knockIndex, mapKPa, overboostThreshold_kPa, combustionActive, isDiesel);

        // --- Crankshaft ---
        ApplyCrankshaftStress(dt, rpm, loadRatio, oilTemp, _redlineRPM, combustionActive);

        // --- Pistons ---
        ApplyPistonStress(dt, rpm, loadRatio, blockTemp, oilTemp, knockIndex, _redlineRPM,
                            mapKPa, overboostThreshold_kPa, combustionActive, isDiesel);

        // --- Intake manifold ---
        ApplyIntakeStress(dt, rpm, lambda, mapKPa, overboostThreshold_kPa, combustionActive);

        // --- Exhaust header ---
        ApplyExhaustStress(dt, rpm, exhaustTemp, lambda, mapKPa, overboostThreshold_kPa, combustionActive, isDiesel);

        // --- Radiator ---
        ApplyRadiatorStress(dt, coolantTemp);

        // --- Gearbox ---
        ApplyGearboxStress(dt, rpm, torque);

        // --- Clutch ---
        ApplyClutchStress(dt);

        // --- Starter ---
        ApplyStarterStress(dt, rpm);
    }

    /// <summary>
    /// Returns 0 when there is no block asset or the stroke is not positive. All speed-based wear
    /// and overspeed stress then vanish.
    /// </summary>
    private float MeanPistonSpeed(float rpm)
    {
        float stroke_mm = engineManager?.engineBase != null ? engineManager.engineBase.stroke_mm : 0f;
        if (stroke_mm <= 0f) return 0f;
        // V_mean = 2 × stroke_m × rpm / 60
        return 2f * (stroke_mm / 1000f) * (rpm / 60f);
    }

    /// <summary>
    /// Returns 0 up to 22 m/s, 1 at 32 m/s, and keeps growing past 32 because there is no clamp. At
    /// 27 m/s t = 0.5, so severity is 0.25.
    /// </summary>
    private float OverSpeedSeverity()
    {
        if (_meanPistonSpeed_mps <= PISTON_SPEED_SAFE_MPS) return 0f;
        // Quadratic from 0 at safe to 1 at lethal.
        float t = (_meanPistonSpeed_mps - PISTON_SPEED_SAFE_MPS)
                / (PISTON_SPEED_LETHAL_MPS - PISTON_SPEED_SAFE_MPS);
        return t * t;
    }

    // --- RPM wear factor for knock/sealing stress scaling ---
    private float RPMWearFactor(float rpm)
    {
        // Fraction of redline, clamped to 0..1.
        return Mathf.Clamp01(rpm / Mathf.Max(_redlineRPM, 1000f));
    }

    /// <summary>
    /// Returns (pistonSpeed / 20)² × load. At 20 m/s and full atmospheric load this is 1. At 10 m/s
    /// off-throttle it is 0.25 × 0.15 = 0.0375. Boost can raise the load term to 3.
    /// </summary>
    private float BaselineWearIntensity(float loadRatio, bool combustionActive)
    {
        // Squared speed ratio: the event rate rises with every rev, superlinearly.
        float speedRatio = _meanPistonSpeed_mps / WEAR_REF_PISTON_SPEED_MPS;
        // Engine loaded on the firing stroke (throttle over idle,
        // boost, load) tracks real wear; off-throttle there is little force,
        // but never zero: ring flutter, reciprocating inertia, and oil starvation
        // damage an engine even at idle/engine brake. 0.15 floor below.
        float loadTerm = combustionActive
            ? Mathf.Max(loadRatio, INERTIA_LOAD_FLOOR)
            : INERTIA_LOAD_FLOOR;
        // The speed term is squared, so doubling the revs gives four times the baseline wear at
        // the same load.
        return speedRatio * speedRatio * loadTerm;
    }

    /// <summary>
    /// InverseLerp is reversed (warm to cold), so the factor is 5 at or below 0 °C, 3 at 30 °C, and
    /// 1 from 60 °C up.
    /// </summary>
    private static float ColdOilWearFactor(float oilTemp)
    {
        // 1 + COLD_OIL_MAX_EXTRA at oil <= COLD_OIL_FULL_C, eases to 1.0 by COLD_OIL_WARM_C.
        return 1f + COLD_OIL_MAX_EXTRA
                    * Mathf.InverseLerp(COLD_OIL_WARM_C, COLD_OIL_FULL_C, oilTemp);
    }

    // --- Heat-cycle initial damage on engine start ---
    private void ApplyHeatCycle()
    {
        // A one-off amount per start. It is scaled by the time scalar and fatigue multiplier but
        // not by dt, so it does not depend on how long the tick is.
        float scalar = GetTimeScalar() * fatigueRateMultiplier;
        states["intake"].AddFatigue(HEAT_CYCLE_INTAKE_FATIGUE * scalar);
        states["head"].AddFatigue(HEAT_CYCLE_HEAD_FATIGUE * scalar);
    }

    // --- Per-component stress application ---

    private void ApplyBlockStress(float dt, float rpm, float loadRatio, float blockTemp, float oilTemp,
                                    float knockIndex, bool combustionActive, bool isDiesel)
    {
        ComponentDamageState state = states["block"];

        // Block overheating
        if (blockTemp > 110f)
        {
            // Heat concentration in block — accumulates fatigue slowly
            float heatOverage = (blockTemp - 110f) / 50f;  // 0 at 110°C, 1 at 160°C
            // Linear above 110 °C with no upper clamp, so temperatures past 160 °C give more than
            // 1.
            state.AddFatigue(heatOverage * 0.001f * fatigueRateMultiplier * dt);
        }

        // Speed-normalized wear, amplified by cold oil.
        float wearIntensity = BaselineWearIntensity(loadRatio, combustionActive)
                              * ColdOilWearFactor(oilTemp);

        // Fatigue from block work (cylinder-wall loading, crank windage).
        state.AddFatigue(wearIntensity * WEAR_RATE_AT_REF * 0.6f * fatigueRateMultiplier * dt);

        // Knock-based stress
        if (combustionActive && !isDiesel && knockIndex > 0.5f)
        {
            // Only the part above 0.5 counts, scaled by load. Knock 0.8 at load 1 gives 0.3, and
            // at load 2 (boost) gives 0.6.
            float knockSeverity = (knockIndex - 0.5f) * loadRatio;
            state.AddStressPeak(knockSeverity * 0.005f * stressRateMultiplier * dt);
        }
    }

    private void ApplyHeadStress(float dt, float rpm, float loadRatio, float headTemp, float coolantTemp,
                                   float knockIndex, float mapKPa, float overboostThreshold_kPa,
                                   bool combustionActive, bool isDiesel)
    {
        ComponentDamageState state = states["head"];

        // Thermal load: exposure time at temperature matters more than peak
        if (headTemp > 125f)
        {
            float heatOverage = (headTemp - 125f) / 75f;  // 0 at 125°C, 1 at 200°C
            state.AddFatigue(heatOverage * 0.0008f * fatigueRateMultiplier * dt);
        }

        // Coolant overtemp: the head takes the thermal shock
        if (coolantTemp > 130f)
        {
            float overheat = (coolantTemp - 130f) / 20f;
            // Zero at 130 °C and 1 at 150 °C coolant. This adds stress rather than fatigue.
            state.AddStressPeak(overheat * 0.01f * stressRateMultiplier * dt);
        }

        // Knock: combustion chamber is the origin
        if (combustionActive && !isDiesel && knockIndex > 0.5f)
        {
            float knockSeverity = (knockIndex - 0.5f) * loadRatio;
            state.AddStressPeak(knockSeverity * 0.004f * stressRateMultiplier * dt);
        }

        // Overboost: MAP above threshold
        if (mapKPa > overboostThreshold_kPa)
        {
            // Each 50 kPa over the threshold adds 1 to the severity. With a 186 kPa threshold, 236
            // kPa gives 1.
            float overP = (mapKPa - overboostThreshold_kPa) / 50f;
            state.AddStressPeak(overP * 0.003f * stressRateMultiplier * dt);
        }

        // Valvetrain RPM limit from the head's calibration
        float maxRPM = engineManager?.cylinderHead != null ? engineManager.cylinderHead.maxRPM : 0f;
        // A head asset with no maxRPM set (0) disables valvetrain overspeed stress.
        if (maxRPM > 0f && rpm > maxRPM)
        {
            // Quadratic in 800 rpm steps. 400 rpm over gives 0.25, and 1600 over gives 4.
            float overspeed = (rpm - maxRPM) / 800f;
            state.AddStressPeak(overspeed * overspeed * 0.05f * stressRateMultiplier * dt);
        }
    }

    private void ApplyCrankshaftStress(float dt, float rpm, float loadRatio, float oilTemp, float redline,
                                         bool combustionActive)
    {
        ComponentDamageState state = states["crankshaft"];

        // Oil starvation multiplies the crank bearing wear:
        // 1 + 4*(1 - oilLevel) -> max 5x at oilLevel 0.
        float starvationMultiplier = 1f + 4f * (1f - oilLevel);

        // Speed-normalized, load-amplified wear plus the cold-oil factor.
        float wearIntensity = BaselineWearIntensity(loadRatio, combustionActive)
                              * ColdOilWearFactor(oilTemp);
        // The crank takes the full reference rate. The pistons take 0.9 and the block 0.6.
        state.AddFatigue(wearIntensity * WEAR_RATE_AT_REF
                         * fatigueRateMultiplier * starvationMultiplier * dt);

        // Hot oil: a thin bearing oil film substantially shortens life.
        if (oilTemp > 150f)
        {
            float hotOverage = (oilTemp - 150f) / 30f; // 0 at 150 °C, 1 at 180 °C
            state.AddFatigue(hotOverage * 0.001f * fatigueRateMultiplier * dt);
        }

        // RPM-based fatigue cycling (peak RPM events above redline build crank stress)
        if (rpm > redline * 1.05f)
        {
            // Starts at 105% of redline and reaches 1 at 125%. With a 7000 redline that is 7350
            // rpm for 0 and 8750 rpm for 1.
            float overstrain = (rpm - redline * 1.05f) / (redline * 0.2f);
            state.AddStressPeak(overstrain * 0.02f * stressRateMultiplier * dt);
        }

        // Overspeed severity by mean piston speed (quadratic ramp)
        float overSpeed = OverSpeedSeverity();
        if (overSpeed > 0f)
            state.AddStressPeak(overSpeed * 0.06f * stressRateMultiplier * dt);
    }

    private void ApplyPistonStress(float dt, float rpm, float loadRatio, float blockTemp, float oilTemp,
                                     float knockIndex, float redline, float mapKPa, float overboostThreshold_kPa,
                                     bool combustionActive, bool isDiesel)
    {
        ComponentDamageState state = states["pistons"];

        // Speed-normalized, load-driven wear plus the cold-oil factor.
        float wearIntensity = BaselineWearIntensity(loadRatio, combustionActive)
                              * ColdOilWearFactor(oilTemp);
        state.AddFatigue(wearIntensity * WEAR_RATE_AT_REF * 0.9f * fatigueRateMultiplier * dt);

        // Block thermal load feeding the pistons (ring groove annealing)
        if (blockTemp > 120f)
        {
            float tempOverage = (blockTemp - 120f) / 40f;
            state.AddFatigue(tempOverage * 0.0005f * fatigueRateMultiplier * dt);
        }

        // Detonation focuses on the piston crown
        if (combustionActive && !isDiesel && knockIndex > 0.5f)
        {
            // The piston crown takes the largest knock factor of the three knock sinks.
            float knockSeverity = (knockIndex - 0.5f) * loadRatio;
            state.AddStressPeak(knockSeverity * 0.01f * stressRateMultiplier * dt);
        }

        // Overboost load events on the piston skirt/crown (stress,
        // not a fatigue load term: it is a single loading event, not a routine one)
        if (combustionActive && mapKPa > overboostThreshold_kPa)
        {
            float overP = (mapKPa - overboostThreshold_kPa) / 50f;
            state.AddStressPeak(overP * 0.002f * stressRateMultiplier * dt);
        }

        // RPM-based peak loading (overspeed events push piston past limits)
        if (rpm > redline * 1.05f)
        {
            float overstrain = (rpm - redline * 1.05f) / (redline * 0.2f);
            state.AddStressPeak(overstrain * 0.015f * stressRateMultiplier * dt);
        }

        // Overspeed severity: rises with mean piston speed past the safe limit.
        float overSpeed = OverSpeedSeverity();
        if (overSpeed > 0f)
            state.AddStressPeak(overSpeed * 0.04f * stressRateMultiplier * dt);
    }

    private void ApplyIntakeStress(float dt, float rpm, float lambda, float mapKPa, float overboostThreshold_kPa,
                                     bool combustionActive)
    {
        ComponentDamageState state = states["intake"];

        // Very rich mixtures at high RPM stress the intake gasket
        if (combustionActive && lambda < 0.75f && rpm > 3000f)
        {
            // Fires only when lambda is below 0.75 above 3000 rpm, scaled by the fraction of
            // redline. At lambda 0.65 and 3500 of 7000 rpm this gives 0.05.
            float richSeverity = (0.75f - lambda) * RPMWearFactor(rpm);
            state.AddStressPeak(richSeverity * 0.01f * stressRateMultiplier * dt);
        }

        // Overboost loads intake manifold gasket
        if (mapKPa > overboostThreshold_kPa)
        {
            float overboost = (mapKPa - overboostThreshold_kPa) / 50f;
            state.AddStressPeak(overboost * 0.002f * stressRateMultiplier * dt);
        }
    }

    private void ApplyExhaustStress(float dt, float rpm, float exhaustTemp, float lambda, float mapKPa, float overboostThreshold_kPa,
                                     bool combustionActive, bool isDiesel)
    {
        ComponentDamageState state = states["exhaust"];

        // Exhaust runs extremely hot: gasket leak fatigue from thermal cycling
        if (exhaustTemp > 800f)
        {
            float heatOverage = (exhaustTemp - 800f) / 100f;
            state.AddFatigue(heatOverage * 0.001f * fatigueRateMultiplier * dt);
        }

        // Very lean mixtures at high RPM: hot exhaust wears the gasket
        if (combustionActive && !isDiesel && lambda > 1.3f && rpm > 3000f)
        {
            // Petrol only. Lambda 1.5 at full redline gives 0.2.
            float leanSeverity = (lambda - 1.3f) * RPMWearFactor(rpm);
            state.AddStressPeak(leanSeverity * 0.005f * stressRateMultiplier * dt);
        }

        // Overboost: exhaust gasket loading at boost peaks
        if (mapKPa > overboostThreshold_kPa)
        {
            float overboost = (mapKPa - overboostThreshold_kPa) / 50f;
            state.AddStressPeak(overboost * 0.002f * stressRateMultiplier * dt);
        }
    }

    private void ApplyRadiatorStress(float dt, float coolantTemp)
    {
        ComponentDamageState state = states["radiator"];

        // Radiator degrades under sustained high coolant temps
        if (coolantTemp > 105f)
        {
            // Fatigue starts at 105 °C coolant, and stress is added as well from 125 °C. At 140 °C
            // both terms are 1.
            float heatOverage = (coolantTemp - 105f) / 35f;
            state.AddFatigue(heatOverage * 0.0003f * fatigueRateMultiplier * dt);
        }
        if (coolantTemp > 125f)
        {
            float hugeOverage = (coolantTemp - 125f) / 15f;
            state.AddStressPeak(hugeOverage * 0.005f * stressRateMultiplier * dt);
        }
    }

    private void ApplyGearboxStress(float dt, float rpm, float torque)
    {
        ComponentDamageState state = states["gearbox"];
        if (engineController.drivetrain?.gearbox == null) return;

        int currentGearNumber = engineController.currentGear;
        // Neutral returns before lastGearForDamage is updated. A shift through neutral, such as 4
        // → N → 2, is therefore still compared against gear 4.
        if (currentGearNumber == 0) return;  // neutral: gearbox at rest

        // Transmitted-power fatigue: cubic in the torque passed through the clutch
        // (relative to the gearbox rating), linear in input shaft speed.
        // Magnitude only; the torque sign is ignored.
        float gearboxCap_Nm = engineManager.gearbox?.maxTorque_Nm ?? 400f;
        ClutchSimulation clutchRef = engineController.drivetrain.clutch;
        if (clutchRef != null && gearboxCap_Nm > 0f)
        {
            float slipTorqueRatio = Mathf.Abs(clutchRef.lastTransferredTorque) / gearboxCap_Nm;
            float inputShaftSpeed = Mathf.Abs(engineController.drivetrain.gearbox.GetInputShaftRPM());
            float inputShaftRatio = inputShaftSpeed / GEARBOX_REF_INPUT_RPM;
            // Cubic in transmitted torque over the rating, and linear in input speed over 6000
            // rpm. Half the rated torque at 3000 rpm gives 0.125 × 0.5 = 0.0625 of the reference
            // rate.
            float slipPowerIntensity = slipTorqueRatio * slipTorqueRatio * slipTorqueRatio * inputShaftRatio;
            state.AddFatigue(slipPowerIntensity * WEAR_RATE_AT_REF
                             * fatigueRateMultiplier * dt);
        }

        // High transient shock loads
        if (Mathf.Abs(torque) > gearboxCap_Nm)
        {
            float overload = (Mathf.Abs(torque) - gearboxCap_Nm) / gearboxCap_Nm;
            state.AddStressPeak(overload * 0.01f * stressRateMultiplier * dt);
        }

        // Downshifts above 5000 RPM cause shock spikes
        if (currentGearNumber != lastGearForDamage)
        {
            // Only true downshifts into a forward gear count. Upshifts and moves into reverse or
            // below gear 1 only update the tracked gear.
            if (currentGearNumber < lastGearForDamage && currentGearNumber >= 1)
            {
                if (rpm > 5000f)
                {
                    // At 6000 rpm a two-gear drop gives 0.5 × 2 = 1 before scaling.
                    float spikeSeverity = (rpm - 5000f) / 2000f;
                    int gearDrop = Mathf.Max(lastGearForDamage - currentGearNumber, 0);
                    float spikeDamage = spikeSeverity * gearDrop;
                    // Not multiplied by dt, because it is a single event per gear change and not a
                    // rate.
                    state.AddStressPeak(spikeDamage * 0.02f * stressRateMultiplier);
                }
            }
            lastGearForDamage = currentGearNumber;
        }
    }

    private void ApplyClutchStress(float dt)
    {
        ComponentDamageState state = states["clutch"];
        var clutch = engineController.drivetrain?.clutch;
        if (clutch == null) return;

        // Any selected gear counts as engaged. Slip wear is applied only while the clutch reports
        // Slipping.
        bool clutchEngaged = engineController.currentGear != 0;
        bool clutchSlipping = clutch.currentState == ClutchSimulation.ClutchState.Slipping;

        if (!clutchEngaged || !clutchSlipping) return;

        // Slip-power heat in disc/spring fatigue
        float slipPower_W = Mathf.Abs(clutch.lastTransferredTorque) *
                            Mathf.Abs(engineController.physics.rpm - engineController.drivetrain.gearbox.GetInputShaftRPM()) * 2f * Mathf.PI / 60f;
        if (slipPower_W > 8000f)
        {
            float powerSeverity = (slipPower_W - 8000f) / 10000f;
            state.AddFatigue(powerSeverity * 0.002f * fatigueRateMultiplier * dt);
        }

        // Extreme clutch thermal load
        float clutchTemp = clutch.temperature_C;
        if (clutchTemp > 350f)
        {
            float tempOverage = (clutchTemp - 350f) / 100f;
            state.AddFatigue(tempOverage * 0.001f * fatigueRateMultiplier * dt);
        }

        // High-velocity launch stress on pressure plate springs
        float rpmDelta = Mathf.Abs(engineController.physics.rpm - engineController.drivetrain.gearbox.GetInputShaftRPM());
        // Launch shock needs both a slip above 2000 rpm and the pedal input below 0.3. At 3500 rpm
        // of slip the scale is 0.5.
        if (rpmDelta > 2000f && engineController.clutchPosition < 0.3f)
        {
            float shockScale = (rpmDelta - 2000f) / 3000f;
            state.AddStressPeak(shockScale * 0.01f * stressRateMultiplier * dt);
        }
    }

    private void ApplyStarterStress(float dt, float rpm)
    {
        ComponentDamageState state = states["starter"];

        // Continuous cranking stress
        if (engineController.cranking)
        {
            // Charged per second of cranking, independent of rpm.
            state.AddFatigue(0.0005f * fatigueRateMultiplier * dt);
            // Low battery voltage while cranking adds wear
            float bv = engineController.GetVoltage_V();
            if (bv < 9.0f)
            {
                // Zero at 9 V and 1 at 6 V. Lower voltages give more than 1.
                float sag = (9.0f - bv) / 3.0f;
                state.AddFatigue(sag * 0.001f * fatigueRateMultiplier * dt);
            }
        }

        // High RPM while the starter is still engaged
        if (engineController.cranking && rpm > 500f)
        {
            // Starter damage peaks during high-speed cranking at ignition
            float crankSeverity = (rpm - 500f) / 2000f;
            state.AddStressPeak(crankSeverity * 0.02f * stressRateMultiplier * dt);
        }
    }

    // ===== FAILURE CHECK =====
    private void CheckFailures()
    {
        // Without physics, failures stay pending, because the resolver needs rpm and inertia.
        if (engineController?.physics == null) return;

        float rpm = engineController.physics.rpm;
        float totalInertia = engineController.physics.totalInertia;
        float omega = rpm * 2f * Mathf.PI / 60f;
        // Rotating kinetic energy in joules for the debris visuals. 0.2 kg·m² at 6000 rpm (628
        // rad/s) gives about 39.5 kJ.
        float rotatingKE = 0.5f * totalInertia * omega * omega;

        foreach (var kvp in states)
        {
            var state = kvp.Value;
            // A failure is handled once. Setting a non-None mode keeps it from being resolved
            // again on later ticks.
            if (state.hasFailed && state.failureMode == FailureMode.None)
            {
                state.SetFailureMode(DamageFailureResolver.Resolve(state, rpm, totalInertia));

                Debug.LogWarning($"[Damage] {state.componentKey} FAILED! Mode: {state.failureMode} " +
                               $"(fatigue={state.fatigueIndex:F2}, stress={state.stressPeakIndex:F2})");

                // Propagate the failure to dependent components.
                var cascadeDamaged = DamageCascadeResolver.ApplyCascade(
                    state.componentKey, states);
                foreach (var dmg in cascadeDamaged)
                {
                    Debug.LogWarning($"[Damage] Cascade: {state.componentKey} → {dmg} " +
                                   $"(health now {states[dmg].health:F2})");
                }

                // Notify visuals, with rotating energy for debris
                damageVisualManager?.NotifyFailure(state.componentKey, state.failureMode, rotatingKE);

                // Apply failure consequences
                ApplyFailureConsequences(state);
            }
        }
    }

    private void ApplyFailureConsequences(ComponentDamageState s)
    {
        string key = s.componentKey;

        // Only the four core keys escalate to seizure or limp. Other keys fall through to the
        // gearbox check below.
        switch (s.failureMode)
        {
            case FailureMode.ShockExplosion:
                // An explosion of a core bottom-end part seizes the engine at once, with no ramp.
                if (key == "block" || key == "crankshaft" || key == "pistons")
                    engineSeized = true;
                break;

            case FailureMode.FatigueSeizure:
            case FailureMode.ShockSeizure:
                // Seizes irreversibly, but easing into it over a beat instead of
                // hard-cutting the engine in one frame. Shock is the quicker ramp.
                if (key == "block" || key == "crankshaft" || key == "pistons" || key == "head")
                {
                    // Starts the friction ramp in UpdateSeizureRamp. engineSeized is set only when
                    // the ramp completes.
                    seizureRampDuration = s.failureMode == FailureMode.ShockSeizure ? 1.5f : 3f;
                    seizureRampTimer = 0f;
                }
                break;

            case FailureMode.FatigueGradual:
                if (key == "block" || key == "crankshaft" || key == "pistons" || key == "head")
                    limpMode = true;
                break;
        }

        // Gearbox failure -> limp mode
        if (key == "gearbox" && s.hasFailed)
            limpMode = true;
    }

    /// <summary>
    /// Grows the added seizure friction over the ramp window, then engineSeized
    /// fires on the frame it completes — friction is already at its maximum by
    /// then, so the transition is continuous.
    /// </summary>
    private void UpdateSeizureRamp(float dt)
    {
        // A duration of 0 means no ramp is active. The ramp is set to 0 again on completion so it
        // runs once.
        if (seizureRampDuration <= 0f) return;

        seizureRampTimer += dt;
        float t = Mathf.Clamp01(seizureRampTimer / seizureRampDuration);
        // Ease-in: the friction builds slowly, then rises steeply toward lock-up.
        seizureFrictionRamp = t * t * 500f;

        if (t >= 1f)
        {
            engineSeized = true;
            seizureRampDuration = 0f;
        }
    }

    // ===== CALCULATE EFFECTS =====
    private DamageEffects CalculateEffects()
    {
        DamageEffects e = DamageEffects.Default;

        if (states.Count == 0) return e;

        float fBlock = GetFriction("block");
        float fCrank = GetFriction("crankshaft");
        float fPist = GetFriction("pistons");
        // Mean of the three bottom-end friction factors, so a single worn part raises friction by
        // only a third of its own factor.
        e.frictionMultiplier = (fBlock + fCrank + fPist) / 3f;

        // Low oil raises friction smoothly once the level drops below half.
        float oilStarvation = Mathf.InverseLerp(0.5f, 0f, oilLevel);
        e.frictionMultiplier *= 1f + 2f * oilStarvation * oilStarvation;

        // Seizure ramp: after a sudden failure, friction eases up to locked
        // instead of cutting off in a single frame.
        if (seizureFrictionRamp > 0f)
            e.frictionMultiplier += seizureFrictionRamp;

        float pHead = GetPerformance("head");
        float pPist = GetPerformance("pistons");
        float pBlock = GetPerformance("block");
        e.compressionIntegrity = (pHead + pPist + pBlock) / 3f;

        // Viscosity follows block friction alone.
        e.viscosityMultiplier = GetFriction("block");
        e.starterEfficiency = GetPerformance("starter");
        e.intakeRestriction = GetPerformance("intake");
        e.exhaustRestriction = GetPerformance("exhaust");
        e.coolingEfficiency = GetPerformance("radiator");
        e.gearboxEfficiency = GetPerformance("gearbox");

        e.engineSeized = engineSeized;
        e.limpMode = limpMode;

        return e;
    }

    /// <summary>
    /// Projects component health + fluid levels into the thin symptom set the
    /// engine layers read. All thresholds are centralized here; the model is
    /// stateless. With healthy components and full fluids every field
    /// stays at its neutral baseline.
    /// </summary>
    private DamageSymptoms CalculateSymptoms(in DamageEffects fx)
    {
        var sym = DamageSymptoms.None;

        float hHead = GetHealth("head");
        float hPist = GetHealth("pistons");
        float hCrank = GetHealth("crankshaft");
        float hIntake = GetHealth("intake");
        float hExhaust = GetHealth("exhaust");

        // Head gasket leak eases in below head health 0.6 and is full by 0.15;
        // a failed head is a full breach.
        sym.headGasketLeak = Pow15(Mathf.InverseLerp(0.6f, 0.15f, hHead));
        if (HasFailed("head")) sym.headGasketLeak = 1f;

        // Ring blow-by eases in below piston health 0.7 and is full by 0.1.
        sym.ringBlowBy = Pow15(Mathf.InverseLerp(0.7f, 0.1f, hPist));
        if (HasFailed("pistons")) sym.ringBlowBy = 1f;

        // Bearing wear starts below crank health 0.7 and is full at 0.
        sym.bearingWear = Mathf.InverseLerp(0.7f, 0f, hCrank);

        // Linear from health 0.6 down to 0.1, then capped at intakeLeakMaxArea_m2.
        sym.intakeLeakArea_m2 = Mathf.InverseLerp(0.6f, 0.1f, hIntake) * intakeLeakMaxArea_m2;
        sym.exhaustLeak = Mathf.InverseLerp(0.6f, 0.1f, hExhaust) * 0.6f;
        // A failed exhaust reads 0.8, above the 0.6 maximum reached by wear alone.
        if (HasFailed("exhaust")) sym.exhaustLeak = 0.8f;

        // Rod knock: heard only under load at working revs; silent at idle.
        float rpm = engineController?.physics != null ? engineController.physics.rpm : 0f;
        // Load above atmospheric does not make the knock louder. MAP is clamped to 0..1 here.
        float loadKnock = engineController?.physics != null
            ? Mathf.Clamp01(engineController.physics.mapKPa / 101.3f) : 0f;
        sym.rodKnock = sym.bearingWear * loadKnock
            * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(800f, 1500f, rpm));

        // Misfire probability from head gasket leak and ring blow-by, capped at 0.5.
        sym.misfireProbability = Mathf.Min(0.5f,
            0.25f * sym.headGasketLeak + 0.12f * sym.ringBlowBy);

        // Clutch heat comes from the clutch temperature reported by the thermal model.
        float clutchTemp = thermalManager != null ? thermalManager.ClutchTemp_C : 20f;
        // 0 at 250 °C and 1 at 400 °C. With no thermal manager the temperature is 20 °C, which
        // gives 0.
        sym.clutchOverheat = Mathf.InverseLerp(250f, 400f, clutchTemp);

        sym.coolantLevel = coolantLevel;
        sym.oilLevel = oilLevel;
        // A value of 0 means no rev cap.
        sym.limpRevCap = fx.limpMode ? limpRevCap : 0f;
        sym.seized = fx.engineSeized;

        return sym;
    }

    /// <summary>
    /// Gentler than a linear ramp early on, steepens toward total.
    /// t * sqrt(t) = t^1.5: 0 at t=0, 1 at t=1.
    /// </summary>
    private static float Pow15(float t)
    {
        // Guards the square root against negative input. 0.25 gives 0.125, and 0.64 gives 0.512.
        return t <= 0f ? 0f : t * Mathf.Sqrt(t);
    }

    private bool HasFailed(string key)
    {
        return states.TryGetValue(key, out var s) && s.hasFailed;
    }

    // ===== FLUID DRAIN =====
    private void TickFluids(float dt)
    {
        // Throttle-opening fraction: the loadRatio 0-3 clamp saturates at boost
        // and loses throttle identity, so drain normalises against atmospheric
        // (101.3 kPa) instead.
        float throttleOpen = 0f;
        float rpm = 0f;
        if (engineController?.physics != null)
        {
            // Normalised against atmospheric, clamped to 0..1, so boost counts the same as wide
            // open.
            throttleOpen = Mathf.Clamp01(engineController.physics.mapKPa / 101.3f);
            rpm = engineController.physics.rpm;
        }

        // Effective gasket leak: 0 at or above head health 0.6.
        float headGasketLeak = Pow15(Mathf.InverseLerp(0.6f, 0.15f, GetHealth("head")));
        if (HasFailed("head")) headGasketLeak = 1f; // breached gasket is full on

        float ringBlowBy = Pow15(Mathf.InverseLerp(0.7f, 0.1f, GetHealth("pistons")));
        if (HasFailed("pistons")) ringBlowBy = 1f;

        float redlineRPM = Mathf.Max(_redlineRPM, 1000f);

        // Coolant loss is a head-seal event, growing with load;
        // plus a small slow loss from a damaged radiator even at idle.
        coolantLevel -= coolantLossRate * headGasketLeak * (0.3f + throttleOpen) * dt;
        // A radiator below health 0.4 leaks up to 0.002 per second, with the engine running or
        // not.
        coolantLevel -= 0.002f * Mathf.InverseLerp(0.4f, 0f, GetHealth("radiator")) * dt;

        // Oil burn eases in below piston health 0.7, scaled by engine speed.
        // Plus a small loss from a badly worn block.
        oilLevel -= oilBurnRate * ringBlowBy * Mathf.Clamp01(rpm / redlineRPM) * dt;
        oilLevel -= 0.001f * Mathf.InverseLerp(0.4f, 0f, GetHealth("block")) * dt;

        // Levels never go below 0 or above 1.
        coolantLevel = Mathf.Clamp01(coolantLevel);
        oilLevel = Mathf.Clamp01(oilLevel);
    }

    private float GetFriction(string key)
    {
        return states.TryGetValue(key, out var s) ? s.frictionFactor : 1f;
    }

    private float GetPerformance(string key)
    {
        return states.TryGetValue(key, out var s) ? s.performanceFactor : 1f;
    }

    private void PushExternalMultipliers(DamageEffects fx)
    {
        // Each DamageTick call sets the gearbox efficiency directly from the gearbox performance
        // factor.
        if (engineController?.drivetrain?.gearbox != null)
            engineController.drivetrain.gearbox.externalEfficiencyMultiplier = fx.gearboxEfficiency;

        if (thermalManager != null)
        {
            thermalManager.radiatorEfficiencyMultiplier = fx.coolingEfficiency;
            // Fluid levels and radiator efficiency are pushed to the thermal model every call.
            thermalManager.coolantLevel = coolantLevel;
            thermalManager.oilLevel = oilLevel;

            // Blown gasket feeds combustion gas into the coolant jacket in
            // proportion to engine power (4% of gross power at a full breach).
            float powerW = engineController?.physics != null
                ? Mathf.Max(0f, engineController.physics.P_engine_gross_kW * 1000f) : 0f;
            // A full breach at 100 kW gross sends 4 kW into the coolant.
            thermalManager.gasketHeatToCoolant_W =
                cachedSymptoms.headGasketLeak * powerW * 0.04f;
        }
    }

    /// <summary>Read-only view of the current damage symptoms for engine layers.</summary>
    public DamageSymptoms GetSymptoms()
    {
        return cachedSymptoms;
    }

    /// <summary>Exhaust emission state from the last tick.</summary>
    public ExhaustEmissionState GetExhaustEmission()
    {
        return cachedExhaust;
    }

    public DamageEffects GetEffects()
    {
        return cachedEffects;
    }

    private void UpdateUI()
    {
        foreach (var kvp in states)
        {
            // Updates the shared dictionary returned by GetHealthValues in place.
            healthDict[kvp.Key] = kvp.Value.health;
            damageVisualManager?.UpdateComponentState(
                kvp.Key,
                kvp.Value.health,
                kvp.Value.fatigueIndex,
                kvp.Value.stressPeakIndex
            );
        }

        // Update fluid/leak visuals
        if (damageVisualManager != null)
        {
            damageVisualManager.SetSymptoms(cachedSymptoms);
            damageVisualManager.SetExhaustEmission(cachedExhaust);
        }
    }

    /// <summary>
    /// Returns the live dictionary, not a copy. Callers see later updates, and any change they make
    /// is written over on the next UpdateUI.
    /// </summary>
    public Dictionary<string, float> GetHealthValues()
    {
        return healthDict;
    }

    /// <summary>
    /// Unknown keys read as fully healthy (1).
    /// </summary>
    public float GetHealth(string key)
    {
        if (states.TryGetValue(key, out var s)) return s.health;
        return 1f;
    }

    public bool HasAnyInternalFailure()
    {
        // Only the four core keys count. Intake, exhaust, gearbox and the rest are ignored here.
        foreach (string key in new[] { "block", "head", "crankshaft", "pistons" })
        {
            if (states.TryGetValue(key, out var s) && s.hasFailed) return true;
        }
        return false;
    }

    private int CountFailed()
    {
        int count = 0;
        foreach (var s in states.Values)
        {
            if (s.hasFailed) count++;
        }
        return count;
    }

    /// <summary>Reset all components to pristine (new engine install)</summary>
    public void Reset()
    {
        // Keeps the existing keys and component assets and only clears each state. Use Initialize
        // to rebuild from the EngineManager.
        foreach (var s in states.Values)
        {
            s.Reset();
        }
        engineSeized = false;
        limpMode = false;
        // Clears the seizure ramp as well, so a seizure that is ramping does not complete after a
        // reset.
        seizureFrictionRamp = 0f;
        seizureRampDuration = 0f;
        seizureRampTimer = 0f;
        cachedEffects = DamageEffects.Default;
        cachedSymptoms = DamageSymptoms.None;
        cachedExhaust = default;
        coolantLevel = 1f;
        oilLevel = 1f;
        _wasEngineRunning = false;
        _coolantLevel = 1f;
        _oilLevel = 1f;

        // The keys are copied first because the dictionary cannot be written while it is being
        // enumerated.
        var keys = new List<string>(healthDict.Keys);
        foreach (var key in keys)
        {
            healthDict[key] = 1f;
        }

        damageVisualManager?.ResetAllVisuals();
        Debug.Log("[Damage] All components reset to pristine.");
    }

    /// <summary>
    /// Force a component's fatigue directly so its health reads as
    /// <paramref name="targetHealth"/>.
    /// </summary>
    public void SetComponentHealth(string key, float targetHealth)
    {
        if (states == null || !states.TryGetValue(key, out var s))
        {
            Debug.LogWarning($"[Damage] SetComponentHealth: no state for '{key}'. Has Initialize() run?");
            return;
        }
        // Fatigue is set to one minus the target health, clamped to 0..1. The failure itself is
        // resolved by the next CheckFailures call.
        s.SetFatigueDirectly(1f - Mathf.Clamp01(targetHealth));
        Debug.Log($"[Damage] {key} health forced to {s.health:F2}.");
    }

    /// <summary>Force a component all the way to failure (fatigue set to 1).</summary>
    public void ForceFailure(string key)
    {
        if (states == null || !states.TryGetValue(key, out var s))
        {
            Debug.LogWarning($"[Damage] ForceFailure: no state for '{key}'. Has Initialize() run?");
            return;
        }
        // Only the fatigue is set here. The failure mode and its consequences come on the next
        // fixed tick.
        s.SetFatigueDirectly(1f);
        Debug.Log($"[Damage] {key} forced to failure.");
    }

    /// <summary>Set fluid levels directly (clamped to 0..1).</summary>
    public void SetFluidLevels(float coolant, float oil)
    {
        // The debug menu items below set the levels without clamping. These values are clamped
        // here.
        coolantLevel = Mathf.Clamp01(coolant);
        oilLevel = Mathf.Clamp01(oil);
    }

    // ===== DEBUG CONTROLS =====
    // Fault-injection helpers. Right-click this component in the
    // Inspector to trigger any of these.

    private void DebugWear(string key, float targetHealth) { SetComponentHealth(key, targetHealth); }
    private void DebugFail(string key) { ForceFailure(key); }

    [ContextMenu("Debug/Wear head to 0.3")]       void DbgWearHead()     { DebugWear("head", 0.3f); }
    [ContextMenu("Debug/Wear pistons to 0.3")]    void DbgWearPistons()  { DebugWear("pistons", 0.3f); }
    [ContextMenu("Debug/Wear intake to 0.3")]     void DbgWearIntake()   { DebugWear("intake", 0.3f); }
    [ContextMenu("Debug/Wear exhaust to 0.3")]    void DbgWearExhaust()  { DebugWear("exhaust", 0.3f); }
    [ContextMenu("Debug/Wear crankshaft to 0.3")] void DbgWearCrank()    { DebugWear("crankshaft", 0.3f); }
    [ContextMenu("Debug/Wear block to 0.3")]      void DbgWearBlock()    { DebugWear("block", 0.3f); }
    [ContextMenu("Debug/Wear gearbox to 0.3")]    void DbgWearGearbox()  { DebugWear("gearbox", 0.3f); }

    [ContextMenu("Debug/Fail crankshaft now")]    void DbgFailCrank()    { DebugFail("crankshaft"); }
    [ContextMenu("Debug/Fail head now")]          void DbgFailHead()     { DebugFail("head"); }
    [ContextMenu("Debug/Fail pistons now")]       void DbgFailPistons()  { DebugFail("pistons"); }
    [ContextMenu("Debug/Fail exhaust now")]       void DbgFailExhaust()  { DebugFail("exhaust"); }
    [ContextMenu("Debug/Fail gearbox now (limp)")] void DbgFailGearbox() { DebugFail("gearbox"); }
    [ContextMenu("Debug/Fail starter now")]       void DbgFailStarter()  { DebugFail("starter"); }
    [ContextMenu("Debug/Fail radiator now")]      void DbgFailRadiator(){ DebugFail("radiator"); }

    [ContextMenu("Debug/Drain coolant to 20%")]   void DbgDrainCoolant() { coolantLevel = 0.2f; }
    [ContextMenu("Debug/Drain oil to 20%")]       void DbgDrainOil()     { oilLevel = 0.2f; }
    [ContextMenu("Debug/Reset all damage")]       void DbgReset()        { Reset(); }
}
