using UnityEngine;
using EngineSimulation.Physics.Calculators;

/// <summary>
/// The engine itself, stepped once a frame by EngineController: air through the throttle into the
/// manifold and the cylinders, fuel through the port wall film, combustion, torque and losses, crank
/// speed with the starter, flywheel and drivetrain, the rev limiter, misfire and the exhaust streams.
/// The calculators in EngineSimulation.Physics.Calculators are the engine's truth: the cylinders
/// breathe VECalculator's VE through the same speed-density formula as PetrolECU, so a VE table
/// equal to the calculator reads as zero air error.
/// Units: rpm, kPa absolute, kg/s for air, g/s for fuel, Nm with positive driving the crank, °C.
/// A fresh instance is an engine at rest: 0 rpm, manifold at baro, dry ports, no limiter history.
/// </summary>
public class EnginePhysics
{
    // Integration: the frame is split so the manifold and crank see steps of at most 4 ms.
    private const float MAX_SUBSTEP_S = 0.004f;
    private const int MAX_SUBSTEPS = 40;

    // Air: the same speed-density constants as PetrolECU.
    private const float AIR_DENSITY_STP = 1.225f;
    private const float STD_TEMP_K = 288.15f;
    private const float R_AIR = 287.05f;
    private const float O2_MASS_FRACTION = 0.232f;
    /// <summary>Effective full-open throttle area per litre of displacement (m²/L): about a 45 mm bore for 1.8 L.</summary>
    private const float THROTTLE_AREA_PER_L = 0.9e-3f;
    /// <summary>Critical pressure ratio and choked flow function for air (γ = 1.4).</summary>
    private const float CRITICAL_PR = 0.528f;
    private const float CHOKED_PSI = 0.6847f;

    // Combustion.
    private const float BASE_MIN_COMBUSTION_RPM = 180f;
    private const float FALLBACK_CRANKING_RPM = 500f;
    /// <summary>Heat lost at light load and low speed, as a share of the thermal efficiency.</summary>
    private const float PART_LOAD_HEAT_LOSS = 0.30f;
    /// <summary>Compression-stroke loss of an unfired cylinder, Nm per litre at baro MAP.</summary>
    private const float MOTORING_LOSS_NM_PER_L = 6f;
    private const float SPARK_FULL_V = 8f;
    private const float SPARK_NONE_V = 6f;
    private const float CAUGHT_HOLD_S = 0.1f;

    // Filters.
    private const float HEALTH_DROP_TAU_S = 0.05f;
    private const float HEALTH_RECOVER_TAU_S = 1.2f;
    private const float MISFIRE_RATE_TAU_S = 1.0f;
    private const float LIMITER_DUTY_TAU_S = 0.2f;
    private const float O2_SENSOR_TAU_S = 0.1f;
    private const float EGT_TAU_S = 0.25f;
    private const float MAX_REPORTED_LAMBDA = 10f;
    private const float HP_PER_KW = 1.34102f;

    // True port wall-film behaviour vs coolant temperature (the ECU's default curves match it).
    private static readonly float[] FilmTemps = { -40f, -10f, 10f, 30f, 50f, 70f, 90f, 110f };
    private static readonly float[] FilmFractions = { 0.50f, 0.48f, 0.44f, 0.40f, 0.36f, 0.32f, 0.30f, 0.30f };
    private static readonly float[] FilmTaus = { 1.50f, 1.40f, 1.10f, 0.85f, 0.60f, 0.40f, 0.25f, 0.25f };
    private static readonly float[] CrankPuddles = { 0.60f, 0.60f, 0.45f, 0.30f, 0.18f, 0.08f, 0f, 0f };

    // Relative combustion efficiency vs lambda (peak at 0.9), used when the config has no curve.
    private static readonly float[] LambdaKeys = { 0.5f, 0.7f, 0.8f, 0.9f, 1.0f, 1.1f, 1.2f, 1.3f, 1.5f };
    private static readonly float[] LambdaEfficiencies = { 0.15f, 0.6f, 0.88f, 1.0f, 0.93f, 0.78f, 0.55f, 0.25f, 0.03f };

    private const int LAMBDA_HISTORY = 64;

    private readonly EngineConfig _config;
    private readonly System.Random _random = new System.Random(1234);
    private DamageSymptoms _symptoms = DamageSymptoms.None;

    private float _omega;
    private float _filmMass_g;
    private float _caughtTimer;
    private float _clock;

    // Rev limiter.
    private bool _hardLimiterLatched;
    private float _limiterAccumulator;
    private bool _inLimiterEpisode;
    private float _episodeCutTime_s;
    private float _episodePeakRPM;
    private float _episodeEntryRPM;

    // O2 sensor transport delay line.
    private readonly float[] _lambdaTimes = new float[LAMBDA_HISTORY];
    private readonly float[] _lambdaValues = new float[LAMBDA_HISTORY];
    private int _lambdaHead;
    private int _lambdaCount;

    // ---- Core state ----
    /// <summary>Crank speed (rev/min), never negative.</summary>
    public float rpm { get; private set; }
    /// <summary>Manifold absolute pressure (kPa), the plenum state the MAP sensor reads.</summary>
    public float mapKPa { get; private set; }
    /// <summary>True air into the cylinders (kg/s): PetrolECU's speed-density formula with the true VE.</summary>
    public float realAirMassFlow_kps { get; private set; }
    /// <summary>Real air over the fuel entering the cylinders, in lambda (1 = stoichiometric), capped at 10; held through a limiter fuel cut.</summary>
    public float actualLambda { get; private set; } = 1f;
    /// <summary>What the O2 sensor reports: actualLambda after transport delay and first-order lag.</summary>
    public float sensorLambda { get; private set; } = 1f;
    /// <summary>Engine firing on its own above cranking speed (false while merely cranking or stalled).</summary>
    public bool EngineCaught { get; private set; }
    /// <summary>Lowest speed combustion can sustain; a big-overlap cam raises it.</summary>
    public float MinCombustionRPM { get; private set; }
    /// <summary>Spark-plug wetting 0..1; above about 0.5 the plugs stop firing (flooded).</summary>
    public float PlugWetness { get; private set; }
    /// <summary>True port wall-film mass (g).</summary>
    public float FuelFilmMass_g => _filmMass_g;
    /// <summary>Fuel actually entering the cylinders after film deposit and release (g/s).</summary>
    public float CylinderFuelRate_gps { get; private set; }
    /// <summary>Rotating assembly inertia (kg·m²), config.TotalInertia.</summary>
    public float totalInertia { get; private set; }
    /// <summary>Total effective inertia felt by the engine, with the reflected drivetrain (kg·m²).</summary>
    public float effectiveInertia { get; private set; }
    /// <summary>Smoothed fraction of fuelled firing events that misfire (0..1).</summary>
    public float MisfireRate { get; private set; }

    // ---- Torque and power (Nm; positive drives the crank; frame averages) ----
    /// <summary>Combustion torque before any loss (0 when not firing).</summary>
    public float T_indicated { get; private set; }
    /// <summary>Friction (with cold oil, wear and the compression loss of unfired cylinders), ≥ 0.</summary>
    public float T_fric { get; private set; }
    /// <summary>Pumping loss from manifold vacuum (and exhaust restriction), ≥ 0.</summary>
    public float T_pump { get; private set; }
    /// <summary>Accessory drive load (and a supercharger's drive), ≥ 0.</summary>
    public float T_accessory { get; private set; }
    /// <summary>Viscous damping, proportional to crank speed.</summary>
    public float T_viscous { get; private set; }
    /// <summary>Dyno brake (or slipping clutch) torque reflected at the engine.</summary>
    public float T_dyno_brake { get; private set; }
    /// <summary>What the crank delivers: Ti − Tf − Tp − Ta − Tv.</summary>
    public float T_engine_gross { get; private set; }
    /// <summary>Net torque on the crank: gross + starter − brake; drives angular acceleration.</summary>
    public float T_net { get; private set; }
    /// <summary>Gross crank power (kW).</summary>
    public float P_engine_gross_kW { get; private set; }
    /// <summary>Gross crank power (HP).</summary>
    public float P_engine_gross_HP { get; private set; }

    // ---- Combustion quality and exhaust ----
    /// <summary>1 = clean; craters on misfire and recovers over about 1.2 s.</summary>
    public float CombustionHealth { get; private set; } = 1f;
    /// <summary>Lean / dilution misfire severity 0..1 of the fuelled charges.</summary>
    public float LeanMisfireSeverity { get; private set; }
    /// <summary>Over-rich misfire severity 0..1 of the fuelled charges.</summary>
    public float RichMisfireSeverity { get; private set; }
    /// <summary>Burnt residual gas in the charge, from VECalculator.ResidualGasFraction.</summary>
    public float ResidualFraction { get; private set; }
    /// <summary>Share of the flame still burning at exhaust valve opening (retard, residual, overrun).</summary>
    public float LateBurnFraction { get; private set; }
    /// <summary>Share of fuelled charges passing unburnt because of misfire (not the limiter's spark cut).</summary>
    public float MisfireDumpFraction { get; private set; }
    /// <summary>Share of the unburnt-fuel stream leaving the cylinder already alight.</summary>
    public float LitUnburntFraction { get; private set; }
    /// <summary>Share of the free-oxygen stream leaving the cylinder with a flame in it.</summary>
    public float LitO2Fraction { get; private set; }
    /// <summary>Unburnt fuel leaving the cylinders (g/s).</summary>
    public float UnburntFuelRate_gps { get; private set; }
    /// <summary>Free oxygen leaving the cylinders (g/s).</summary>
    public float ExhaustO2Rate_gps { get; private set; }
    /// <summary>Fast gas-side exhaust temperature at the port (°C), not the manifold metal.</summary>
    public float ExhaustGasTemp_C { get; private set; }

    // ---- Rev limiter ----
    /// <summary>Cut demand 0..1: hard steps to 1 at the limit, soft ramps across the band.</summary>
    public float RevLimiterCutFraction { get; private set; }
    /// <summary>This step's cut decision, dithered so its duty tracks the demand.</summary>
    public bool RevLimiterActive { get; private set; }
    /// <summary>Measured share of steps actually cut over about 0.2 s.</summary>
    public float LimiterCutDuty { get; private set; }
    /// <summary>Duration of the current episode (0 when not cutting).</summary>
    public float LimiterEngagedTime_s { get; private set; }
    /// <summary>Lowest rpm so far in the current episode (0 when not cutting).</summary>
    public float LimiterMinRPM { get; private set; }
    /// <summary>Completed episodes; increments when a cut releases.</summary>
    public int LimiterEpisodeCount { get; private set; }
    public float LimiterLastDuration_s { get; private set; }
    public float LimiterLastEntryRPM { get; private set; }
    public float LimiterLastPeakRPM { get; private set; }
    public float LimiterLastMinRPM { get; private set; }
    public float LimiterLastReleaseRPM { get; private set; }
    public float LimiterLastDuty { get; private set; }

    public EnginePhysics(EngineConfig config)
    {
        _config = config;
        mapKPa = config != null ? config.baroKPa : 101.3f;
        totalInertia = config != null ? config.TotalInertia : 0.2f;
        effectiveInertia = totalInertia;
        MinCombustionRPM = BASE_MIN_COMBUSTION_RPM;
        if (config != null && config.camshaft != null)
        {
            // Overlap beyond a stock 20° purges the charge at low speed: 1.5 rpm per degree.
            MinCombustionRPM += Mathf.Max(0f, config.camshaft.GetValveOverlap_deg() - 20f) * 1.5f;
        }
        float ambient = config != null ? config.iatCelsius : 20f;
        ExhaustGasTemp_C = ambient;
    }

    /// <summary>Damage symptoms for the following steps (misfire, leaks, limp cap, seizure).</summary>
    public void SetDamageSymptoms(DamageSymptoms symptoms)
    {
        _symptoms = symptoms;
    }

    // ================================================================
    // Shared truth (also read by the ECU's film model and the AutoTuner)
    // ================================================================

    /// <summary>True share of injected fuel that lands on the port wall, vs coolant temperature.</summary>
    public static float FilmFractionAt(float ectC) => Interpolate(FilmTemps, FilmFractions, ectC);

    /// <summary>True evaporation time constant of the wall film (s), vs coolant temperature.</summary>
    public static float FilmTauAt(float ectC) => Interpolate(FilmTemps, FilmTaus, ectC);

    /// <summary>Extra puddling at cranking air speed (0..1), vs coolant temperature.</summary>
    public static float CrankPuddleAt(float ectC) => Interpolate(FilmTemps, CrankPuddles, ectC);

    /// <summary>
    /// Lambda of the delivered charge that fires best at cranking speed: the best burning lambda
    /// (0.9) times the share of fuel a cold port and slow air actually vaporise. Warm ≈ 0.9.
    /// </summary>
    public static float CrankIdealLambda(float ectC) => 0.9f * VaporFraction(ectC, 0f);

    /// <summary>
    /// Wall-hit fraction at this speed: blends X toward the crank puddle while the air is slow
    /// (full below 300 rpm, gone by 700 rpm).
    /// </summary>
    public static float EffectiveFilmFraction(float fraction, float crankPuddle, float rpm)
    {
        return fraction + (1f - fraction) * crankPuddle * CrankWeight(rpm);
    }

    /// <summary>Most film (g/s) the running air stream can carry off the wall: 1.5 stoichiometric charges.</summary>
    public static float FilmCarryCapacity_gps(float airFlow_gps, float stoichAFR)
    {
        return 1.5f * Mathf.Max(0f, airFlow_gps) / Mathf.Max(stoichAFR, 1f);
    }

    // ================================================================
    // Step
    // ================================================================

    /// <summary>
    /// Advances the engine by dt. Argument order as EngineController calls it: throttle plate 0..1,
    /// key on (spark), starter engaged, the controller's combustion gate, delivered fuel (g/s, after
    /// cuts), dt (s), compressor outlet kPa (null = NA), drivetrain (may be null), clutch pedal
    /// (1 = depressed), gear (-1 R, 0 N), battery volts, commanded spark (° BTDC), damage effects
    /// (null = healthy), coolant °C, fuel cut active, clear-flood active, intake charge °C.
    /// </summary>
    public void Step(
        float throttle,
        bool ignitionOn,
        bool cranking,
        bool combustionEnabled,
        float deliveredFuelRate_gps,
        float dt,
        float? turboBoost_kPa,
        DrivetrainPhysics drivetrain,
        float clutchPosition,
        int currentGear,
        float voltage,
        float sparkAdvance_degBTDC,
        DamageEffects? damageEffects,
        float ectC,
        bool fuelCutActive,
        bool clearFloodActive,
        float iatC)
    {
        EngineConfig cfg = _config;
        if (cfg == null || dt <= 0f) return;
        _clock += dt;

        DamageEffects fx = damageEffects ?? DamageEffects.Default;
        bool seized = fx.engineSeized || _symptoms.seized;
        bool diesel = !cfg.hasThrottlePlate;
        float baro = Mathf.Max(cfg.baroKPa, 1f);
        float stoich = Mathf.Max(cfg.stoichAFR, 1f);
        float dispL = Mathf.Max(cfg.displacementL, 0.05f);
        float dispScale = dispL / Mathf.Max(cfg.referenceDisplacementL, 0.1f);
        float redline = cfg.redlineRPM > 1000f ? cfg.redlineRPM : 7000f;
        float crankingRPM = cfg.crankingRPM > 1f ? cfg.crankingRPM : FALLBACK_CRANKING_RPM;
        float iatK = Mathf.Max(iatC + 273.15f, 200f);
        float etaThermal = CombustionCalculator.ThermalEfficiency(cfg);
        float fuelIn = Mathf.Max(0f, deliveredFuelRate_gps);
        totalInertia = cfg.TotalInertia;

        // Upstream of the throttle: the compressor outlet, a supercharger, or the atmosphere.
        float upstream = turboBoost_kPa ?? baro;
        float superchargerBoost = 0f;
        if (!turboBoost_kPa.HasValue && cfg.forcedInduction != null
            && cfg.forcedInduction.HasSupercharger() && !cfg.forcedInduction.HasTurbo())
        {
            // A belt-driven blower: boost follows crank speed, bypassed at part throttle.
            superchargerBoost = cfg.forcedInduction.maxBoost_bar * 100f
                * cfg.forcedInduction.GetBoostMultiplier(rpm) * Mathf.Clamp01(throttle);
            upstream = baro + superchargerBoost;
        }

        // Throttle plate, idle bypass and any damage leak into the plenum.
        float throttleOpen = Mathf.Clamp01(throttle);
        float bypass = Mathf.Clamp01(cfg.idleAirMin);
        float effectiveOpening = throttleOpen + bypass * (1f - throttleOpen);
        float throttleArea = THROTTLE_AREA_PER_L * dispL
            * (1f - Mathf.Cos(effectiveOpening * Mathf.PI * 0.5f))
            * Mathf.Clamp01(fx.intakeRestriction);
        float leakArea = Mathf.Max(0f, _symptoms.intakeLeakArea_m2);
        float plenumK = R_AIR * iatK / (Mathf.Max(cfg.manifoldVolume_L, 0.5f) / 1000f) / 1000f; // kPa per kg

        // Rev limiter decision for this step (from the speed it starts at).
        bool sparkCutMode = cfg.revLimiterCutMode == LimiterCutMode.Spark;
        bool fuelWasCut = RevLimiterActive && fuelCutActive;
        RevLimiterCutFraction = LimiterDemand(cfg);
        if (RevLimiterCutFraction <= 0f)
        {
            _limiterAccumulator = 0f;
            RevLimiterActive = false;
        }
        else
        {
            _limiterAccumulator += RevLimiterCutFraction;
            RevLimiterActive = _limiterAccumulator >= 0.5f;
            if (RevLimiterActive) _limiterAccumulator -= 1f;
        }
        float sparkCut = sparkCutMode && RevLimiterActive ? 1f : 0f;

        // Random draw for damage misfires this frame (rough running, not a steady loss).
        float symptomMisfire = _symptoms.misfireProbability > 0f
            ? Mathf.Clamp01(_symptoms.misfireProbability * (0.4f + 1.2f * (float)_random.NextDouble()))
            : 0f;
        float sparkEnergy = diesel ? 1f : Mathf.Clamp01((voltage - SPARK_NONE_V) / (SPARK_FULL_V - SPARK_NONE_V));
        float starterScale = cfg.starterTorqueNm * Mathf.Clamp01((voltage - 6f) / 6f) * Mathf.Clamp01(fx.starterEfficiency);

        int steps = Mathf.Clamp(Mathf.CeilToInt(dt / MAX_SUBSTEP_S), 1, MAX_SUBSTEPS);
        float h = dt / steps;

        // Frame sums (averaged at the end).
        float sumTi = 0f, sumTf = 0f, sumTp = 0f, sumTa = 0f, sumTv = 0f, sumTb = 0f, sumTnet = 0f;
        float sumAir = 0f, sumCylFuel = 0f, sumUnburnt = 0f, sumO2 = 0f, sumLitHC = 0f, sumLitO2 = 0f;
        float sumFired = 0f, sumLate = 0f, sumLean = 0f, sumRich = 0f, sumDump = 0f, sumPresence = 0f;
        float sumEgtTarget = 0f;
        float inertia = totalInertia;

        for (int i = 0; i < steps; i++)
        {
            // ---- Air: manifold filling and cylinder breathing ----
            float ve = VECalculator.Calculate(cfg, rpm, mapKPa);
            // kg/s of cylinder air per kPa of MAP: 1.225·(1/baro)·(288.15/T)·(Vd/2)·VE·rev/s.
            float airPerKPa = AIR_DENSITY_STP / baro * (STD_TEMP_K / iatK)
                * (dispL / 1000f / 2f) * (ve / 100f) * (rpm / 60f);
            if (diesel)
            {
                mapKPa = upstream;
            }
            else
            {
                mapKPa = SolveManifold(mapKPa, h, plenumK, airPerKPa, throttleArea, upstream, leakArea, baro, iatK);
            }
            float air_kps = airPerKPa * mapKPa;
            float air_gps = air_kps * 1000f;
            float load = Mathf.Clamp01(mapKPa / baro);
            float rpmRatio = Mathf.Clamp01(rpm / redline);
            float residual = VECalculator.ResidualGasFraction(cfg.camshaft, cfg.exhaustHeader, rpm, mapKPa, cfg.compressionRatio, cfg.baroKPa);

            // ---- Fuel: port wall film ----
            float cylFuel = StepFilm(fuelIn, air_gps, stoich, ectC, cranking, dispL, h);

            // ---- Mixture quality ----
            float vapor = diesel ? 1f : VaporFraction(ectC, rpm);
            float lambdaActual = cylFuel > 1e-6f ? air_gps / (cylFuel * stoich) : MAX_REPORTED_LAMBDA;
            float lambdaBurn = Mathf.Min(lambdaActual / Mathf.Max(vapor, 0.05f), 50f);
            float presence = air_gps > 1e-4f ? Mathf.Clamp01(cylFuel * stoich / (0.1f * air_gps)) : 0f;

            float qLean = diesel ? 1f : 1f - 0.62f * Mathf.InverseLerp(1.1f, 1.7f, lambdaBurn);
            float qRich = 1f - 0.62f * Mathf.InverseLerp(0.65f, 0.35f, lambdaBurn);
            float leanSeverity = CombustionCalculator.MisfireIntensity((1f - residual) * qLean, load, rpmRatio);
            float richSeverity = CombustionCalculator.MisfireIntensity(qRich, load, rpmRatio);
            float mixtureMisfire = Mathf.Max(leanSeverity, richSeverity);

            // ---- Firing: gates, then the share of charges that light ----
            float gate = (ignitionOn && combustionEnabled && !seized) ? 1f : 0f;
            float rpmGate = Mathf.InverseLerp(0.6f * MinCombustionRPM, MinCombustionRPM, rpm);
            float flooded = 1f - Mathf.InverseLerp(0.45f, 0.85f, PlugWetness);
            float lightShare = gate * rpmGate * sparkEnergy * flooded * (1f - mixtureMisfire) * (1f - symptomMisfire);
            float fired = lightShare * (1f - sparkCut);
            // Charges expected to fire: fuelled, key on, not deliberately cut (DFCO, overboost, limiter).
            float expected = fuelCutActive ? 0f : presence * gate;

            // ---- Indicated torque ----
            float oxidised_gps = fired * Mathf.Min(cylFuel * vapor, air_gps / stoich);
            float mixtureEff = MixtureEfficiency(cfg, lambdaBurn, CombustionCalculator.OptimalLambda(cfg, rpm, load), diesel);
            float mbt = CombustionCalculator.MBT(cfg, rpm, load, residual);
            float sparkError = sparkAdvance_degBTDC - mbt;
            float sparkEff = diesel ? 1f : Mathf.Clamp(1f - (sparkError < 0f ? 0.0004f : 0.0006f) * sparkError * sparkError, 0.2f, 1f);
            float knock = diesel ? 0f : KnockCalculator.Calculate(sparkAdvance_degBTDC, cfg.compressionRatio, cfg.fuelOctaneRating,
                mapKPa, baro, lambdaActual, ectC, iatC, rpm, cfg.bore_mm);
            float knockEff = 1f - 0.04f * Mathf.Min(knock, 5f);
            float heatEff = 1f - PART_LOAD_HEAT_LOSS * (1f - load) * (1f - 0.5f * rpmRatio);
            // Energy on the air basis: a stoichiometric charge of the trapped air, scaled by how well this mixture burns.
            float power_W = fired * air_gps / stoich / 1000f * cfg.fuelLHV_JperKg * etaThermal
                * mixtureEff * sparkEff * knockEff * heatEff * Mathf.Clamp01(fx.compressionIntegrity);
            float tIndicated = power_W / Mathf.Max(_omega, 5f);

            // ---- Losses ----
            float coldOil = 1f + 0.6f * Mathf.Pow(Mathf.InverseLerp(90f, -30f, ectC), 1.5f);
            float friction = CurveOr(cfg.frictionNm_vs_RPM, rpm, 5f, 45f) * dispScale * coldOil
                * Mathf.Max(fx.frictionMultiplier, 0f) * (1f + 0.5f * _symptoms.bearingWear);
            if (cfg.useAdvancedFriction)
            {
                float over = Mathf.Max(0f, rpm - 3000f) / 1000f;
                friction += 0.2f * dispScale * over * over;
            }
            friction += MOTORING_LOSS_NM_PER_L * dispL * Mathf.Clamp(mapKPa / baro, 0f, 2f) * (1f - fired);
            float pumping = cfg.pumpingLossNmPerKPa * Mathf.Max(0f, baro - mapKPa)
                + cfg.pumpingLossNmPerKPa * (1f - Mathf.Clamp01(fx.exhaustRestriction)) * 40f * rpmRatio * rpmRatio;
            float accessory = CurveOr(cfg.accessoryLoadNm_vs_RPM, rpm, 2f, 8f) * dispScale;
            if (superchargerBoost > 0f) accessory += superchargerBoost * cfg.forcedInduction.displacement_L * 0.08f;
            float viscous = cfg.viscousDamping * _omega * Mathf.Max(fx.viscosityMultiplier, 0f);
            float gross = tIndicated - friction - pumping - accessory - viscous;

            // ---- Starter: torque falls to zero at the disengage speed ----
            float starter = 0f;
            if (cranking && ignitionOn && !seized && rpm < crankingRPM)
            {
                float fall = 1f - rpm / crankingRPM;
                starter = starterScale * fall * fall;
            }

            // ---- Drivetrain ----
            float brake = 0f;
            inertia = totalInertia;
            if (drivetrain != null)
            {
                drivetrain.Step(gross, gross, rpm, _omega, totalInertia, clutchPosition, currentGear, h);
                brake = drivetrain.GetBrakeLoadTorque();
                inertia = drivetrain.GetTotalInertia(totalInertia, cfg.flywheelInertia_kgm2, rpm, clutchPosition, currentGear);
            }
            float net = gross + starter - brake;

            // ---- Crank ----
            _omega = seized ? 0f : Mathf.Max(0f, _omega + net / Mathf.Max(inertia, 0.01f) * h);
            rpm = _omega * 60f / (2f * Mathf.PI);

            // ---- Exhaust streams ----
            float unburnt = Mathf.Max(0f, cylFuel - oxidised_gps);
            float freeO2Air = Mathf.Max(0f, air_gps - oxidised_gps * stoich);
            float retard = mbt - sparkAdvance_degBTDC;
            float late = fired > 0f
                ? Mathf.Clamp01(Mathf.Clamp01((retard - 8f) / 30f) + Mathf.Clamp01((residual - 0.25f) * 1.5f)
                    + (1f - Mathf.Clamp01(load / 0.3f)) * 0.3f)
                : 0f;
            float firedHC = Mathf.Max(0f, fired * cylFuel - oxidised_gps);
            float firedO2Air = Mathf.Max(0f, fired * air_gps - oxidised_gps * stoich);

            float egtFired = 300f + 420f * Mathf.Pow(load, 0.8f) + 180f * rpmRatio + 300f * late
                + 200f * Mathf.Clamp01((lambdaActual - 1f) / 0.4f) - 250f * Mathf.Clamp01((1f - lambdaActual) / 0.3f);
            float egtMotoring = iatC + (rpm > 1f ? 60f + 40f * rpmRatio : 0f);
            sumEgtTarget += Mathf.Lerp(egtMotoring, egtFired, fired);

            // ---- Plug wetting: unburnt fuel at cranking speed wets, firing and air dry ----
            float wetIn = unburnt * (1f - fired) * CrankWeight(rpm)
                * Mathf.Lerp(1f, 0.3f, Mathf.InverseLerp(0f, 80f, ectC)) / (3f * dispL);
            float dryRate = 0.8f * fired + (clearFloodActive ? 0.4f : 0f) + 0.02f + 0.05f * Mathf.InverseLerp(20f, 90f, ectC);
            PlugWetness = Mathf.Clamp01(PlugWetness + wetIn * h - PlugWetness * dryRate * h);

            sumTi += tIndicated; sumTf += friction; sumTp += pumping; sumTa += accessory; sumTv += viscous;
            sumTb += brake; sumTnet += net;
            sumAir += air_gps; sumCylFuel += cylFuel; sumUnburnt += unburnt; sumO2 += O2_MASS_FRACTION * freeO2Air;
            sumLitHC += late * firedHC; sumLitO2 += late * O2_MASS_FRACTION * firedO2Air;
            sumFired += fired; sumLate += late * fired;
            sumLean += leanSeverity * expected; sumRich += richSeverity * expected;
            sumDump += (1f - lightShare) * expected; sumPresence += expected;
        }

        float inv = 1f / steps;
        if (_omega <= 0f)
        {
            // A crank at rest: static friction balances whatever tried to turn it.
            sumTf = sumTp = sumTa = sumTv = sumTnet = 0f;
        }
        T_indicated = sumTi * inv;
        T_fric = sumTf * inv;
        T_pump = sumTp * inv;
        T_accessory = sumTa * inv;
        T_viscous = sumTv * inv;
        T_dyno_brake = sumTb * inv;
        T_engine_gross = T_indicated - T_fric - T_pump - T_accessory - T_viscous;
        T_net = sumTnet * inv;
        effectiveInertia = inertia;
        P_engine_gross_kW = T_engine_gross * _omega / 1000f;
        P_engine_gross_HP = P_engine_gross_kW * HP_PER_KW;

        float airAvg = sumAir * inv;
        CylinderFuelRate_gps = sumCylFuel * inv;
        UnburntFuelRate_gps = sumUnburnt * inv;
        ExhaustO2Rate_gps = sumO2 * inv;
        LitUnburntFraction = sumUnburnt > 1e-6f ? Mathf.Clamp01(sumLitHC / sumUnburnt) : 0f;
        LitO2Fraction = sumO2 > 1e-6f ? Mathf.Clamp01(sumLitO2 / sumO2) : 0f;
        float firedAvg = sumFired * inv;
        LateBurnFraction = sumFired > 1e-6f ? sumLate / sumFired : 0f;
        LeanMisfireSeverity = Mathf.Clamp01(sumLean * inv);
        RichMisfireSeverity = Mathf.Clamp01(sumRich * inv);
        MisfireDumpFraction = Mathf.Clamp01(sumDump * inv);
        float presenceAvg = sumPresence * inv;

        // Reported air: the ECU formula at the end-of-step speed and MAP, so a perfect VE table reads zero error.
        realAirMassFlow_kps = AIR_DENSITY_STP * (mapKPa / baro) * (STD_TEMP_K / iatK)
            * (dispL / 1000f / 2f) * (VECalculator.Calculate(cfg, rpm, mapKPa) / 100f) * (rpm / 60f);
        ResidualFraction = VECalculator.ResidualGasFraction(cfg.camshaft, cfg.exhaustHeader, rpm, mapKPa, cfg.compressionRatio, cfg.baroKPa);

        UpdateLambda(airAvg, stoich, fuelWasCut, dt);
        UpdateQuality(presenceAvg, dt);
        ExhaustGasTemp_C += (sumEgtTarget * inv - ExhaustGasTemp_C) * (1f - Mathf.Exp(-dt / (rpm > 1f ? EGT_TAU_S : 20f)));
        UpdateCaught(ignitionOn, seized, firedAvg, crankingRPM, dt);
        UpdateLimiterBookkeeping(sparkCutMode ? RevLimiterActive : fuelWasCut, dt);
    }

    // ================================================================
    // Pieces of the step
    // ================================================================

    /// <summary>
    /// Implicit manifold step: solves MAP' = MAP + h·k·(inflow(MAP') − airPerKPa·MAP') by bisection,
    /// stable at any speed and plenum size. Inflow is the throttle (from upstream) plus the leak (from baro).
    /// </summary>
    private static float SolveManifold(float map, float h, float k, float airPerKPa, float throttleArea,
        float upstream, float leakArea, float baro, float tempK)
    {
        float lo = 0.5f;
        float hi = Mathf.Max(Mathf.Max(upstream, baro), map) + 1f;
        for (int it = 0; it < 28; it++)
        {
            float mid = 0.5f * (lo + hi);
            float inflow = OrificeFlow(throttleArea, upstream, mid, tempK) + OrificeFlow(leakArea, baro, mid, tempK);
            float residual = mid - map - h * k * (inflow - airPerKPa * mid);
            if (residual > 0f) hi = mid; else lo = mid;
        }
        return 0.5f * (lo + hi);
    }

    /// <summary>Compressible flow (kg/s) through an effective area from pUp to pDown; negative when reversed.</summary>
    private static float OrificeFlow(float area_m2, float pUp_kPa, float pDown_kPa, float tempK)
    {
        if (area_m2 <= 0f || Mathf.Approximately(pUp_kPa, pDown_kPa)) return 0f;
        float sign = 1f;
        if (pDown_kPa > pUp_kPa)
        {
            float t = pUp_kPa; pUp_kPa = pDown_kPa; pDown_kPa = t;
            sign = -1f;
        }
        float pr = Mathf.Max(pDown_kPa, 0f) / pUp_kPa;
        float psi = pr <= CRITICAL_PR
            ? CHOKED_PSI
            : Mathf.Sqrt(Mathf.Max(0f, 7f * (Mathf.Pow(pr, 1.4286f) - Mathf.Pow(pr, 1.7143f))));
        return sign * area_m2 * pUp_kPa * 1000f / Mathf.Sqrt(R_AIR * tempK) * psi;
    }

    /// <summary>
    /// Port wall film: dF/dt = Q·X_eff − min(F/τ, carry) (carry only while running); fuel into the
    /// cylinders = Q·(1 − X_eff) + release, also during a fuel cut. Below 50 rpm no air moves: the
    /// spray lands on the closed valve and the film slowly evaporates (8τ). Returns cylinder fuel (g/s).
    /// </summary>
    private float StepFilm(float fuelIn, float air_gps, float stoich, float ectC, bool cranking, float dispL, float h)
    {
        float x = Mathf.Clamp(EffectiveFilmFraction(Mathf.Clamp(FilmFractionAt(ectC), 0f, 0.95f),
            Mathf.Clamp01(CrankPuddleAt(ectC)), rpm), 0f, 0.95f);
        float tau = Mathf.Max(0.02f, FilmTauAt(ectC));
        float cylFuel;
        if (rpm > 50f)
        {
            float release = _filmMass_g / tau;
            if (EngineCaught && !cranking) release = Mathf.Min(release, FilmCarryCapacity_gps(air_gps, stoich));
            release = Mathf.Min(release, _filmMass_g / h + fuelIn * x);
            _filmMass_g = Mathf.Max(0f, _filmMass_g + (fuelIn * x - release) * h);
            cylFuel = fuelIn * (1f - x) + release;
        }
        else
        {
            // No air moving: the spray lands on the closed valve and the film only slowly evaporates.
            _filmMass_g = _filmMass_g * Mathf.Exp(-h / (tau * 8f)) + fuelIn * h;
            cylFuel = 0f;
        }
        // A port can only hold so much; the excess runs into the cylinder as liquid.
        float maxFilm = 2f * dispL;
        if (_filmMass_g > maxFilm)
        {
            if (rpm > 50f) cylFuel += (_filmMass_g - maxFilm) / h;
            _filmMass_g = maxFilm;
        }
        return cylFuel;
    }

    /// <summary>
    /// actualLambda from the frame's air and cylinder fuel; the sensor sees it late and smoothed.
    /// A step whose fuel the limiter cut keeps the last fuelled value: between steps RevLimiterActive
    /// already gives the next step's cut (the controller cuts the fuel a step late), and what is read
    /// with it must be the burning mixture, not the cut step's air.
    /// </summary>
    private void UpdateLambda(float air_gps, float stoich, bool limiterFuelCut, float dt)
    {
        if (air_gps > 1e-3f && !limiterFuelCut)
        {
            actualLambda = CylinderFuelRate_gps > 1e-6f
                ? Mathf.Clamp(air_gps / (CylinderFuelRate_gps * stoich), 0.1f, MAX_REPORTED_LAMBDA)
                : MAX_REPORTED_LAMBDA;
        }

        _lambdaHead = (_lambdaHead + 1) % LAMBDA_HISTORY;
        _lambdaTimes[_lambdaHead] = _clock;
        _lambdaValues[_lambdaHead] = actualLambda;
        if (_lambdaCount < LAMBDA_HISTORY) _lambdaCount++;
        if (rpm < 1f) return; // no gas moving past the sensor

        // Transport delay: exhaust stroke plus pipe travel, longer at low speed.
        float delay = Mathf.Clamp(0.02f + 90f / Mathf.Max(rpm, 100f), 0.02f, 0.5f);
        float delayed = _lambdaValues[_lambdaHead];
        for (int k = 0; k < _lambdaCount; k++)
        {
            int idx = (_lambdaHead - k + LAMBDA_HISTORY) % LAMBDA_HISTORY;
            delayed = _lambdaValues[idx];
            if (_clock - _lambdaTimes[idx] >= delay) break;
        }
        sensorLambda += (delayed - sensorLambda) * (1f - Mathf.Exp(-dt / O2_SENSOR_TAU_S));
    }

    /// <summary>Combustion health (fast drop, slow recovery) and the smoothed misfire rate.</summary>
    private void UpdateQuality(float presenceAvg, float dt)
    {
        float misfireShare = presenceAvg > 0.05f ? Mathf.Clamp01(MisfireDumpFraction / presenceAvg) : 0f;
        float target = 1f - misfireShare;
        float tau = target < CombustionHealth ? HEALTH_DROP_TAU_S : HEALTH_RECOVER_TAU_S;
        CombustionHealth += (target - CombustionHealth) * (1f - Mathf.Exp(-dt / tau));

        float rateTarget = EngineCaught && presenceAvg > 0.5f ? misfireShare : 0f;
        MisfireRate += (rateTarget - MisfireRate) * (1f - Mathf.Exp(-dt / MISFIRE_RATE_TAU_S));
    }

    /// <summary>
    /// Caught once firing carries the crank past cranking speed for a moment; lost below the stall
    /// speed, with the key off, or when seized.
    /// </summary>
    private void UpdateCaught(bool ignitionOn, bool seized, float firedAvg, float crankingRPM, float dt)
    {
        if (!ignitionOn || seized || rpm < MinCombustionRPM * 0.85f)
        {
            EngineCaught = false;
            _caughtTimer = 0f;
            return;
        }
        if (EngineCaught) return;

        float catchRPM = Mathf.Max(2f * MinCombustionRPM, 0.7f * crankingRPM);
        bool pulling = firedAvg > 0.4f && rpm > catchRPM && T_indicated > T_fric + T_pump + T_accessory;
        _caughtTimer = pulling ? _caughtTimer + dt : 0f;
        if (_caughtTimer >= CAUGHT_HOLD_S) EngineCaught = true;
    }

    /// <summary>
    /// Cut demand: hard (band &lt; 100) is 1 from the limit until the speed falls max(100, 3 %) below it;
    /// soft ramps 0 → 1 across the band. A limp-mode cap acts as a hard limit.
    /// </summary>
    private float LimiterDemand(EngineConfig cfg)
    {
        float limit = cfg.revLimiterRPM > 0f ? cfg.revLimiterRPM : float.MaxValue;
        float band = cfg.revLimiterSoftBandRPM;
        if (_symptoms.limpRevCap > 0f && _symptoms.limpRevCap < limit)
        {
            limit = _symptoms.limpRevCap;
            band = 0f;
        }
        if (limit == float.MaxValue) return 0f;

        if (band < 100f)
        {
            if (rpm >= limit) _hardLimiterLatched = true;
            else if (rpm < limit - Mathf.Max(100f, 0.03f * limit)) _hardLimiterLatched = false;
            return _hardLimiterLatched ? 1f : 0f;
        }
        _hardLimiterLatched = false;
        return rpm >= limit ? 1f : Mathf.InverseLerp(limit - band, limit, rpm);
    }

    /// <summary>Duty filter and the episode figures (an episode lasts while the demand is above zero).</summary>
    private void UpdateLimiterBookkeeping(bool cutThisStep, float dt)
    {
        float cut = cutThisStep ? 1f : 0f;
        LimiterCutDuty += (cut - LimiterCutDuty) * (1f - Mathf.Exp(-dt / LIMITER_DUTY_TAU_S));

        if (RevLimiterCutFraction > 0f)
        {
            if (!_inLimiterEpisode)
            {
                _inLimiterEpisode = true;
                LimiterEngagedTime_s = 0f;
                _episodeCutTime_s = 0f;
                _episodeEntryRPM = rpm;
                _episodePeakRPM = rpm;
                LimiterMinRPM = rpm;
            }
            LimiterEngagedTime_s += dt;
            _episodeCutTime_s += cut * dt;
            _episodePeakRPM = Mathf.Max(_episodePeakRPM, rpm);
            LimiterMinRPM = Mathf.Min(LimiterMinRPM, rpm);
        }
        else if (_inLimiterEpisode)
        {
            _inLimiterEpisode = false;
            LimiterLastDuration_s = LimiterEngagedTime_s;
            LimiterLastEntryRPM = _episodeEntryRPM;
            LimiterLastPeakRPM = _episodePeakRPM;
            LimiterLastMinRPM = Mathf.Min(LimiterMinRPM, rpm);
            LimiterLastReleaseRPM = rpm;
            LimiterLastDuty = LimiterEngagedTime_s > 0f ? _episodeCutTime_s / LimiterEngagedTime_s : 0f;
            LimiterEpisodeCount++;
            LimiterEngagedTime_s = 0f;
            LimiterMinRPM = 0f;
        }
    }

    // ================================================================
    // Helpers
    // ================================================================

    /// <summary>
    /// Share of the cylinder fuel that vaporises and burns: a cold engine needs about 2.3× fuel at
    /// -40 °C, none extra from +60 °C; at cranking speed a cold port loses up to a further 25 %.
    /// </summary>
    private static float VaporFraction(float ectC, float rpm)
    {
        float running = 1f / Mathf.Lerp(2.3f, 1f, Mathf.InverseLerp(-40f, 60f, ectC));
        float crankPenalty = Mathf.Lerp(0.75f, 1f, Mathf.InverseLerp(0f, 80f, ectC));
        return running * Mathf.Lerp(1f, crankPenalty, CrankWeight(rpm));
    }

    /// <summary>1 at cranking air speed (below 300 rpm), 0 from 700 rpm.</summary>
    private static float CrankWeight(float rpm) => Mathf.InverseLerp(700f, 300f, rpm);

    /// <summary>
    /// Torque of this mixture relative to a stoichiometric charge of the same air burnt at the optimum.
    /// The config's efficiency-vs-lambda curve (peak at 0.9) is read on a half-scale axis centred on
    /// CombustionCalculator.OptimalLambda, so the best torque sits at the optimum; lean of it the
    /// fuel runs short, and burning leaner may gain at most 12 % efficiency. A diesel burns all its
    /// fuel lean of stoichiometric.
    /// </summary>
    private static float MixtureEfficiency(EngineConfig cfg, float lambdaBurn, float lambdaOpt, bool diesel)
    {
        if (diesel && lambdaBurn >= 1f) return 1f / lambdaBurn;
        float ratio = diesel ? lambdaBurn : lambdaBurn / Mathf.Max(lambdaOpt, 0.5f);
        float x = 0.9f + 0.5f * (ratio - 1f);
        AnimationCurve curve = cfg.combustionEfficiency_vs_Lambda;
        float eff = curve != null && curve.length > 0
            ? curve.Evaluate(x)
            : Interpolate(LambdaKeys, LambdaEfficiencies, x);
        eff = Mathf.Clamp(eff, 0f, 1f);
        return ratio > 1f ? Mathf.Min(eff, 1.12f / ratio) : eff;
    }

    /// <summary>A config curve at x, or a straight line from y0 at 0 rpm to y8000 at 8000 rpm when it is missing.</summary>
    private static float CurveOr(AnimationCurve curve, float rpm, float y0, float y8000)
    {
        if (curve != null && curve.length > 0) return Mathf.Max(0f, curve.Evaluate(rpm));
        return Mathf.LerpUnclamped(y0, y8000, rpm / 8000f);
    }

    /// <summary>Piecewise-linear interpolation, clamped at both ends.</summary>
    private static float Interpolate(float[] xs, float[] ys, float x)
    {
        if (x <= xs[0]) return ys[0];
        int last = xs.Length - 1;
        if (x >= xs[last]) return ys[last];
        int i = 1;
        while (x > xs[i]) i++;
        return Mathf.Lerp(ys[i - 1], ys[i], (x - xs[i - 1]) / (xs[i] - xs[i - 1]));
    }
}
