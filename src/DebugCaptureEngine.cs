using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Captures engine simulation data to a TSV file for offline analysis and LLM review.
/// Focus on numerical values with comprehensive realism assessment guidelines.
/// </summary>
public class DebugCaptureEngine
{
    // --- Configuration ---
    public float samplesPerSecond = 10f; // Sampling at 10Hz for good temporal resolution
    public string outputFileBaseName = "EngineDebugLog";
    public bool includeHeaderLegend = true;
    public bool includeSummaryStats = true;

    // --- References ---
    private readonly EngineController engineController;

    // --- State variables ---
    public bool IsCapturing { get; private set; } = false;
    public int SampleCount { get; private set; } = 0;
    public string LastStatus { get; private set; } = "IDLE";
    public string LastSavedPath { get; private set; } = null;

    // Timing
    private float captureStartTime = 0f;
    /// <summary>
    /// The rate is floored at 0.1 samples/sec, so the interval never exceeds 10 s and a rate of
    /// zero or below cannot divide by zero. At the default 10 samples/sec the interval is 0.1 s.
    /// </summary>
    private float SampleInterval => 1f / Mathf.Max(samplesPerSecond, 0.1f);
    private float lastCaptureTime = 0f;

    // Output data
    private readonly List<string> capturedLines = new List<string>();

    // Statistics tracking
    private float minRPM = float.MaxValue, maxRPM = float.MinValue;
    private float minMAP = float.MaxValue, maxMAP = float.MinValue;
    private float minPower = float.MaxValue, maxPower = float.MinValue;
    private float minTorque = float.MaxValue, maxTorque = float.MinValue;
    private float minLambda = float.MaxValue, maxLambda = float.MinValue;
    private float maxCoolantTemp = float.MinValue, maxOilTemp = float.MinValue;
    private float maxExhaustTemp = float.MinValue, maxClutchTemp = float.MinValue;
    private float maxBrakeTemp = float.MinValue;
    private float maxFriction = float.MinValue, maxPumping = float.MinValue;
    private float maxDynoTorque = float.MinValue, maxDynoPower = float.MinValue;
    private int flagCount = 0;
    private float totalFuelTrim = 0f;

    // Tuning-depth summary (answers "what did I leave on the table?" in one grep)
    private readonly List<float> recentIdleRPMs = new List<float>(); // Ring buffer for idle stability
    private float totalAbsVEErr = 0f;   // |VE_table - VE_physics| error, averaged while running
    private float maxAbsVEErr = 0f;
    private int veErrSamples = 0;
    private float minSparkMargin = float.MaxValue; // K_LIM - SPARK. Should stay >0
    private int knockOverLimitSamples = 0;         // Spark above the REAL limit (hidden truth)
    private float peakMisfireSeverity = 0f;
    private int misfireSamples = 0;

    // Rev limiter episode log (the limiter's behaviour is invisible without this —
    // the per-sample LIM_CUT/LIM_MIN columns only say what it is doing RIGHT NOW)
    private readonly List<LimiterEpisode> limiterEpisodes = new List<LimiterEpisode>();
    private int lastLimiterEpisodeCount = 0;
    private int missedLimiterEpisodes = 0; // Completed inside one frame; reported, not silently dropped
    private const int MAX_LIMITER_EPISODES = 400;

    // Component health at capture start, so the summary can say how much wear
    // the capture ITSELF caused
    private readonly float[] startHealth = new float[DamageSimulation.ComponentKeys.Length];

    // Realism flag categories
    public bool flagUnrealisticMAP = true;
    public bool flagUnrealisticPower = true;
    public bool flagThermalAnomalies = true;
    public bool flagDrivetrainIssues = true;

    public DebugCaptureEngine(EngineController engineController)
    {
        this.engineController = engineController;
    }

    /// <summary>
    /// Format numbers with InvariantCulture (always uses '.' as decimal separator).
    /// </summary>
    private static CultureInfo PushInvariantCulture()
    {
        // Save current culture and set to invariant to ensure '.' for decimals in TSV
        var previous = CultureInfo.CurrentCulture;
        // This changes the current thread's culture. string.Format and interpolation with F
        // formats then write '.' decimals whatever the user's locale, so a comma-decimal locale
        // cannot inject extra separators into the TSV. Every caller must restore the returned
        // culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        return previous;
    }

    /// <summary>
    /// Call timing update from external physics/telemetry tick.
    /// </summary>
    public void Tick(float time)
    {
        // Ticks do nothing when not capturing or when there is no controller, so they can be
        // called unconditionally from the update loop.
        if (!IsCapturing || engineController == null)
            return;

        float elapsedTime = time - captureStartTime;

        // Episodes are drained on every tick, before the sample-rate gate, so limiter episodes are
        // resolved at tick rate rather than at the slower sample rate.
        DrainLimiterEpisodes(elapsedTime);

        if (elapsedTime - lastCaptureTime >= SampleInterval)
        {
            // This stores the actual elapsed time rather than adding the interval, so frame jitter
            // is never caught up. With 0.016 s ticks and a 0.1 s interval, samples land near
            // 0.112, 0.224, 0.336 and so on, and the real rate ends up slightly below
            // samplesPerSecond.
            lastCaptureTime = elapsedTime;

            // Capture with invariant culture for TSV compatibility
            var prev = PushInvariantCulture();
            try
            {
                CaptureFrame(elapsedTime);
            }
            finally
            {
                // The culture is restored in finally, so an exception inside CaptureFrame cannot
                // leave the whole thread on the invariant culture.
                CultureInfo.CurrentCulture = prev;
            }

            // The count goes up even when CaptureFrame returned early without adding a line, for
            // example when physics, ECU or config was null. SampleCount can therefore exceed the
            // number of data rows.
            SampleCount++;
        }
    }

    /// <summary>
    /// Begin capturing data. Cannot be called while already capturing.
    /// </summary>
    public void StartCapture()
    {
        // A repeated start is ignored, leaving the running capture and its statistics untouched.
        if (IsCapturing)
            return;

        IsCapturing = true;
        // Lines are cleared only here, so data from the previous capture stays in memory after
        // saving.
        capturedLines.Clear();
        captureStartTime = Time.time;
        lastCaptureTime = 0f;
        flagCount = 0;
        SampleCount = 0;
        totalFuelTrim = 0f;
        totalAbsVEErr = 0f;
        maxAbsVEErr = 0f;
        veErrSamples = 0;
        minSparkMargin = float.MaxValue;
        knockOverLimitSamples = 0;
        peakMisfireSeverity = 0f;
        misfireSamples = 0;
        recentIdleRPMs.Clear();
        limiterEpisodes.Clear();
        missedLimiterEpisodes = 0;
        // The baseline is the physics counter at start, so episodes that finished before capture
        // began are never drained into this log. With no physics it falls back to 0.
        lastLimiterEpisodeCount = engineController.physics?.LimiterEpisodeCount ?? 0;

        // startHealth is indexed like DamageSimulation.ComponentKeys. Without damage simulation
        // every component starts at 1, which matches what CaptureFrame writes for the H_* columns.
        for (int i = 0; i < startHealth.Length; i++)
            startHealth[i] = engineController.damage != null ? engineController.damage.GetHealth(DamageSimulation.ComponentKeys[i]) : 1f;

        // Reset stats
        minRPM = float.MaxValue;
        maxRPM = float.MinValue;
        minMAP = float.MaxValue;
        maxMAP = float.MinValue;
        minPower = float.MaxValue;
        maxPower = float.MinValue;
        minTorque = float.MaxValue;
        maxTorque = float.MinValue;
        minLambda = float.MaxValue;
        maxLambda = float.MinValue;
        maxCoolantTemp = float.MinValue;
        maxOilTemp = float.MinValue;
        maxExhaustTemp = float.MinValue;
        maxClutchTemp = float.MinValue;
        maxBrakeTemp = float.MinValue;
        maxFriction = float.MinValue;
        maxPumping = float.MinValue;
        maxDynoTorque = float.MinValue;
        maxDynoPower = float.MinValue;

        // Capture header legend with invariant culture
        var prev = PushInvariantCulture();
        try
        {
            if (includeHeaderLegend)
                WriteHeaderLegend();

            // Always capture column headers
            capturedLines.Add(GetColumnHeaders());
        }
        finally
        {
            CultureInfo.CurrentCulture = prev;
        }

        LastStatus = "CAPTURING";
        Debug.Log($"[DebugCapture] Started capture at {samplesPerSecond:F1} samples/sec");
    }

    /// <summary>
    /// Stop capturing and write all data to a TSV file with LLM-friendly format.
    /// </summary>
    public string StopCaptureAndSave()
    {
        if (!IsCapturing)
            return null;

        // Capture is stopped before the summary is built, so a Tick arriving meanwhile cannot
        // append rows after the summary.
        IsCapturing = false;

        // Add summary stats before saving (use invariant culture)
        var prev = PushInvariantCulture();
        try
        {
            // With zero samples every min/max still holds its float.MaxValue or float.MinValue
            // sentinel, so the summary is skipped rather than printing those.
            if (includeSummaryStats && SampleCount > 0)
                WriteSummaryStats();
        }
        finally
        {
            CultureInfo.CurrentCulture = prev;
        }

        try
        {
            // The timestamp has a resolution of one second. Two saves within the same second with
            // the same base name produce the same path, and File.WriteAllLines replaces the
            // earlier file.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string fileName = $"{outputFileBaseName}_{timestamp}.tsv";
            // Application.dataPath is the 'Assets' folder inside project root; save to project root.
            string fullPath = Path.GetFullPath(Path.Combine(Application.dataPath, "..", fileName));

            File.WriteAllLines(fullPath, capturedLines);

            LastSavedPath = fullPath;
            LastStatus = $"SAVED ({SampleCount} samples)";
            Debug.Log($"[DebugCapture] Saved {SampleCount} samples to {fullPath}");
            return fullPath;
        }
        catch (Exception ex)
        {
            LastStatus = "ERROR: " + ex.Message;
            Debug.LogError($"[DebugCapture] Failed to write file: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Move completed limiter episodes from the physics layer into the capture log.
    /// Draining by the physics episode counter rather than remembering LIM_* state means
    /// a burst of back-to-back cuts between two samples is still counted as separate
    /// episodes in the header's EP column, and a burst too fast even for one Tick()
    /// is reported as "+N unlogged" against the next logged episode rather than vanishing.
    /// </summary>
    private void DrainLimiterEpisodes(float elapsedTime)
    {
        EnginePhysics physics = engineController.physics;
        EngineConfig config = engineController.ecu?.GetConfig();
        if (physics == null || config == null) return;

        int totalEpisodes = physics.LimiterEpisodeCount;
        if (totalEpisodes == lastLimiterEpisodeCount) return;

        int newEpisodes = totalEpisodes - lastLimiterEpisodeCount;
        // The baseline is advanced before any early return, so the same episodes are never drained
        // twice.
        lastLimiterEpisodeCount = totalEpisodes;

        // Snapshot holds only the one MOST RECENT episode — if more than one
        // completed in this gap, every stat for the earlier ones is lost. It is
        // still reported (EP counter above, "+N unlogged" below) rather than
        // silently under-counted.
        int missed = Mathf.Max(0, newEpisodes - 1);
        missedLimiterEpisodes += missed;

        // The missed total and the counter baseline are updated before this cap check. Once the
        // list is full, later episodes are no longer listed, but they still move the counter and
        // the missed total.
        if (limiterEpisodes.Count >= MAX_LIMITER_EPISODES) return;

        // Mode is read from the current config, not from the moment the episode ran. A cut type
        // changed mid-capture is therefore labelled with the new mode.
        limiterEpisodes.Add(new LimiterEpisode
        {
            time = elapsedTime,
            mode = config.revLimiterCutMode == LimiterCutMode.Fuel ? "FUEL" : "SPARK",
            duration = physics.LimiterLastDuration_s,
            entryRPM = physics.LimiterLastEntryRPM,
            peakRPM = physics.LimiterLastPeakRPM,
            minRPM = physics.LimiterLastMinRPM,
            releaseRPM = physics.LimiterLastReleaseRPM,
            duty = physics.LimiterLastDuty,
            missed = missed
        });
    }

    /// <summary>
    /// Write comprehensive header legend explaining all column meanings, units, and realism expectations.
    /// This helps LLMs understand what to analyse and what constitutes normal vs problematic values.
    /// </summary>
    private void WriteHeaderLegend()
    {
        capturedLines.Add("# ENGINE SIMULATION DEBUG LOG");
        capturedLines.Add($"# Captured: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        capturedLines.Add($"# Sample Rate: {samplesPerSecond:F1} samples/sec");
        capturedLines.Add("#");

        // Engine configuration snapshot
        WriteEngineConfigSnapshot();

        capturedLines.Add("#");
        capturedLines.Add("# COLUMN LEGEND (tab-separated):");
        capturedLines.Add("# --- TIME & STATE ---");
        capturedLines.Add("# T       = Time since capture start (seconds)");
        capturedLines.Add("# STATE   = Engine state: OFF|CRANKING|RUNNING|STALLED");
        capturedLines.Add("#");
        capturedLines.Add("# --- ENGINE CORE ---");
        capturedLines.Add("# RPM     = Engine crankshaft speed (rev/min)");
        capturedLines.Add("# THR     = Throttle command sent to engine (0.00-1.00)");
        capturedLines.Add("# DEMAND  = Driver throttle demand before idle control (0.00-1.00)");
        capturedLines.Add("# MAP     = Manifold Absolute Pressure (kPa) [20-101 NA, 20-250 turbo]");
        capturedLines.Add("# VE_PHY  = TRUE Volumetric Efficiency from physics calculator (%) [what the engine actually breathes]");
        capturedLines.Add("# VE_TBL  = VE sampled from the player's tune table (%) [what the ECU believes]");
        capturedLines.Add("# VE_ERR  = (VE_TBL - VE_PHY) / VE_PHY * 100 (%) [tune error; <3% good, >8% problem]");
        capturedLines.Add("# RESID   = Burnt residual gas trapped in the charge (%) [clearance back-expansion + overlap reversion]");
        capturedLines.Add("#           <25% normal - 28%+ combustion turns erratic - 40%+ is a lopey big-cam idle. Falls to ~0 at WOT.");
        capturedLines.Add("#");
        capturedLines.Add("# --- FUEL & AIR ---");
        capturedLines.Add("# L_TGT   = Lambda target from ECU tables (what the player tuned)");
        capturedLines.Add("# L_OPT   = TRUE optimal lambda for peak combustion quality at this point (hidden truth)");
        capturedLines.Add("# L_ACT   = Lambda actual from physics (real air / delivered fuel)");
        capturedLines.Add("# TRIM    = Short-term fuel trim (%) [+adds fuel/-removes, +-25% max]");
        capturedLines.Add("# CL      = Closed-loop fuel trim active (1=yes, 0=open-loop)");
        capturedLines.Add("# ENRICH  = Total enrichment multiplier (crank/afterstart/cold/accel modules combined)");
        capturedLines.Add("# DFCO    = Deceleration fuel cut-off active (1=fuel cut on overrun, explains lean/zero-fuel rows)");
        capturedLines.Add("# DFCO_P  = DFCO pending: lift-off seen, entry delay still running (1=still injecting into a closing throttle)");
        capturedLines.Add("# AIR_ECU = Air mass flow estimated by ECU from VE table (g/s)");
        capturedLines.Add("# AIR_PHY = TRUE air mass flow from physics (g/s) [AIR_ECU/AIR_PHY mismatch = VE table error]");
        capturedLines.Add("# FUEL    = Fuel injection rate (g/s) [0 during DFCO]");
        capturedLines.Add("# INJ_ms  = Injector pulse width (ms)");
        capturedLines.Add("# INJ_DC  = Injector duty cycle (0-1+; >=1 = injectors maxed, mixture leans out)");
        capturedLines.Add("# WFC     = Wall-film (x-tau) compensation: injected/desired fuel (1=steady, >1 wetting the port, <1 drying it; 0.000 = compensator OFF)");
        capturedLines.Add("# WF_ECU  = Port fuel film mass the ECU's x-tau model believes is on the walls (mg)");
        capturedLines.Add("# WF_PHY  = TRUE port fuel film mass from physics (mg) [WF_ECU tracking WF_PHY = film tables right]");
        capturedLines.Add("#");
        capturedLines.Add("# --- TORQUE BREAKDOWN (all in Nm) ---");
        capturedLines.Add("# Ti      = Indicated torque (from combustion, before any losses)");
        capturedLines.Add("# Tf      = Friction torque loss (RPM-dependent, oil viscosity affected)");
        capturedLines.Add("# Tp      = Pumping torque loss (vacuum-dependent, high at closed throttle)");
        capturedLines.Add("# Ta      = Accessory torque loss (alternator, water pump, etc.)");
        capturedLines.Add("# Tv      = Viscous damping torque (proportional to RPM)");
        capturedLines.Add("# Tbrk    = Dyno brake torque reflected at engine (through gear ratio)");
        capturedLines.Add("# Tgross  = Engine gross output (Ti - Tf - Tp - Ta - Tv) [what the crank delivers]");
        capturedLines.Add("# Tnet    = Net torque after everything (drives angular acceleration)");
        capturedLines.Add("#");
        capturedLines.Add("# --- POWER ---");
        capturedLines.Add("# HP_GRS  = Gross power at crankshaft (HP) [what a real dyno measures]");
        capturedLines.Add("# HP_DYN  = Dyno measured power (HP) [after drivetrain losses]");
        capturedLines.Add("#");
        capturedLines.Add("# --- IGNITION & KNOCK (petrol only, 0 for diesel) ---");
        capturedLines.Add("# SPARK   = Commanded spark advance (deg BTDC, after offset and knock retard)");
        capturedLines.Add("# MBT     = TRUE Maximum-Brake-Torque timing for this point (hidden truth; SPARK vs MBT = power left on table)");
        capturedLines.Add("# K_LIM   = TRUE knock limit at live conditions (deg BTDC; SPARK above this = detonation)");
        capturedLines.Add("# K_RET   = Knock retard currently applied by ECU (deg)");
        capturedLines.Add("# K_RAW   = Raw physical knock index (hidden truth; drives damage even if sensor misses it)");
        capturedLines.Add("# K_DET   = Detected knock index (raw x sensitivity + noise; what the ECU acts on)");
        capturedLines.Add("#");
        capturedLines.Add("# --- COMBUSTION QUALITY ---");
        capturedLines.Add("# CMB_HLT = Combustion health (1.0=clean, craters on misfire, recovers ~1.2s)");
        capturedLines.Add("# MISF    = Misfire severity 0-1 (max of lean/rich models; >0.1 = audible stumble)");
        capturedLines.Add("# HC_UNB  = Unburnt fuel leaving the cylinders (g/s) — the exhaust afterfire reactor's feedstock");
        capturedLines.Add("# EXH_O2  = Free oxygen leaving the cylinders (g/s) — without it nothing can light in the pipe");
        capturedLines.Add("# LATE_B  = Late-burn fraction 0-1 (flame still going at EVO; retarded/low-MAP overrun) = carried flame front");
        capturedLines.Add("# EGT_GAS = Fast gas-side exhaust temperature (C) [NOT the manifold metal temperature]");
        capturedLines.Add("#");
        capturedLines.Add("# --- REV LIMITER ---");
        capturedLines.Add("# LIM_CUT = What the limiter is doing RIGHT NOW: OFF | FUEL | SPARK");
        capturedLines.Add("#           (FUEL = injectors shut off; SPARK = fuel still flowing, combustion gated)");
        capturedLines.Add("# LIM_DMD = Cut DEMAND 0.00-1.00 — the fraction of firing events the limiter is asking");
        capturedLines.Add("#           to cut. Hard limiter steps 0->1 at the limit; soft limiter ramps across the band.");
        capturedLines.Add("# LIM_DTY = Cut DUTY 0.00-1.00 — the fraction actually cut (measured, ~0.2s window).");
        capturedLines.Add("#           LIM_DTY should track LIM_DMD. Persistently higher = something else is also");
        capturedLines.Add("#           killing combustion; persistently lower = the cut is not being applied.");
        capturedLines.Add("# LIM_T   = Seconds the CURRENT cut episode has lasted (0 = not cutting)");
        capturedLines.Add("# LIM_MIN = Lowest RPM reached so far in the current episode (0 = not cutting)");
        capturedLines.Add("# LIM_EP  = Completed-episode counter. Increments when a cut releases; the LIM_* summary");
        capturedLines.Add("#           table at the end of this file lists every episode with its full detail.");
        capturedLines.Add("# LIM_REL = RPM the LAST completed episode had fallen to when the cut released and");
        capturedLines.Add("#           combustion resumed (i.e. how far it dropped before fuel/spark came back).");
        capturedLines.Add("#");
        capturedLines.Add("# --- INERTIA & DYNAMICS ---");
        capturedLines.Add("# INERTIA = Total effective inertia felt by engine (kg*m2) [includes reflected drivetrain]");
        capturedLines.Add("# ANG_ACC = Angular acceleration (rad/s2) [positive=speeding up, negative=slowing]");
        capturedLines.Add("#");
        capturedLines.Add("# --- DRIVETRAIN ---");
        capturedLines.Add("# GR      = Current gear (0=N, -1=R, 1-6=forward)");
        capturedLines.Add("# RATIO   = Current gear ratio (0 in neutral)");
        capturedLines.Add("# CLU_POS = Clutch pedal position (0.00=fully engaged, 1.00=fully depressed)");
        capturedLines.Add("# CLU_ST  = Clutch state: OPEN|SLIP|LOCK");
        capturedLines.Add("# CLU_TQ  = Clutch transferred torque (Nm)");
        capturedLines.Add("# CLU_T   = Clutch disc temperature (C)");
        capturedLines.Add("#");
        capturedLines.Add("# --- DYNO ---");
        capturedLines.Add("# D_RPM   = Dyno drum RPM (engine RPM / gear ratio)");
        capturedLines.Add("# D_TQ    = Dyno measured torque (Nm)");
        capturedLines.Add("# D_HP    = Dyno measured power (HP)");
        capturedLines.Add("# D_MODE  = Dyno control mode: MANUAL|RPM_HOLD|RAMP");
        capturedLines.Add("# D_EXC   = Dyno brake excitation (0.00-1.00)");
        capturedLines.Add("# D_BRK   = Dyno brake torque at drum (Nm)");
        capturedLines.Add("# D_TEMP  = Dyno brake temperature (C) [derates above 400C]");
        capturedLines.Add("# D_TGT   = Dyno target RPM (RPMHold/Ramp mode, 0 otherwise)");
        capturedLines.Add("#");
        capturedLines.Add("# --- THERMAL ---");
        capturedLines.Add("# T_COOL  = Coolant temperature (C) [normal 80-95, warning >105, critical >120]");
        capturedLines.Add("# T_OIL   = Oil temperature (C) [normal 80-110, warning >130]");
        capturedLines.Add("# T_EXH   = Exhaust manifold temperature (C) [normal 300-700, danger >900]");
        capturedLines.Add("# T_HEAD  = Cylinder head temperature (C)");
        capturedLines.Add("# T_IAT   = Intake air temperature (C) [affects air density AND knock limit]");
        capturedLines.Add("# WARMUP  = Warmup enrichment factor (1.0=warm, >1.0=cold enrichment)");
        capturedLines.Add("# OIL_VF  = Oil viscosity factor (1.0=warm, >1.0=cold=more friction)");
        capturedLines.Add("# FAN     = Cooling fan active (1/0)");
        capturedLines.Add("#");
        capturedLines.Add("# --- TURBO (if equipped) ---");
        capturedLines.Add("# BOOST   = Boost pressure above atmospheric (bar) [0=NA or no boost]");
        capturedLines.Add("# T_SPD   = Turbo shaft speed (RPM) [0 if NA]");
        capturedLines.Add("#");
        capturedLines.Add("# --- ELECTRICAL ---");
        capturedLines.Add("# VOLTS   = System voltage (V) [normal 13.5-14.5 running, 12.6 off]");
        capturedLines.Add("# FP_BAR  = Fuel rail pressure (bar) [low pressure = lean]");
        capturedLines.Add("#");
        capturedLines.Add("# --- DAMAGE ---");
        capturedLines.Add("# DMG_FRC = Damage friction multiplier (1.0=healthy, >1.0=worn)");
        capturedLines.Add("# DMG_CMP = Damage compression integrity (1.0=healthy, <1.0=power loss)");
        capturedLines.Add("# DMG_GBX = Gearbox efficiency from damage (1.0=healthy, <1.0=power loss)");
        capturedLines.Add("# SEIZED  = Engine seized (1/0)");
        capturedLines.Add("# LIMP    = Limp mode active (1/0)");
        capturedLines.Add("# H_*     = Per-component health, 1.0000=new, 0=failed (BLK block, HED head, CRK crank,");
        capturedLines.Add("#           PST pistons, INT intake, EXH exhaust, RAD radiator, GBX gearbox, CLU clutch, STR starter)");
        capturedLines.Add("#           Normal-use wear is ~150 h to rebuild at redline WOT (1x), so clean running moves only");
        capturedLines.Add("#           the 4th decimal. Fast drops come from abuse. See the wear summary at the end.");
        capturedLines.Add("#");
        capturedLines.Add("# --- DIAGNOSTICS ---");
        capturedLines.Add("# FLAG    = Realism flags (OK or comma-separated issue codes)");
        capturedLines.Add("#");
        capturedLines.Add("# REALISM REFERENCE VALUES:");
        capturedLines.Add("# - Idle: RPM~850, MAP~30-40kPa, THR~0.02-0.05, Tgross~10-20Nm");
        capturedLines.Add("# - Part throttle cruise: MAP~50-70kPa, Lambda~1.0-1.05");
        capturedLines.Add("# - WOT: MAP~95-101kPa (NA), 150-250kPa (turbo), Lambda~0.85-0.90");
        capturedLines.Add("# - Expected power: ~80-120HP/L at peak (performance NA)");
        capturedLines.Add("# - Friction: ~5-15Nm at idle, ~20-40Nm at redline");
        capturedLines.Add("# - Pumping: ~5-15Nm at idle (high vacuum), ~0-2Nm at WOT");
        capturedLines.Add("# - Fuel trim: +-5% = well tuned, +-10% = acceptable, >+-15% = problem");
        capturedLines.Add("# - VE_ERR: <3% = well tuned, 3-8% = drifting, >8% = mistuned (trim will saturate)");
        capturedLines.Add("# - Spark: SPARK ~= min(MBT, K_LIM - margin) is optimal; SPARK > K_LIM = knocking");
        capturedLines.Add("# - Coolant: thermostat opens ~82C, fan kicks in ~95-100C");
        capturedLines.Add("# - Idle stability: RPM std deviation <20 = stable, >50 = hunting");
        capturedLines.Add("#");
    }

    /// <summary>
    /// The whole snapshot is skipped when there is no engine manager or config, so the legend can
    /// lack this block.
    /// </summary>
    private void WriteEngineConfigSnapshot()
    {
        var manager = engineController?.engineManager;
        var config = engineController?.ecu?.GetConfig();

        if (manager == null || config == null)
            return;

        capturedLines.Add("# === ENGINE CONFIGURATION ===");
        capturedLines.Add($"# Engine: {(manager.engineBase != null ? manager.engineBase.componentName : "N/A")}");
        capturedLines.Add($"# Fuel Type: {(manager.engineBase != null ? manager.engineBase.fuelType.ToString() : "N/A")}");
        capturedLines.Add($"# Displacement: {config.displacementL:F3}L ({config.displacementL * 1000:F0}cc)");
        capturedLines.Add($"# Cylinders: {config.cylinders}");
        capturedLines.Add($"# Bore x Stroke: {(manager.engineBase != null ? $"{manager.engineBase.bore_mm:F1}mm x {manager.engineBase.stroke_mm:F1}mm" : "N/A")}");
        capturedLines.Add($"# Compression Ratio: {config.compressionRatio:F1}:1");
        capturedLines.Add($"# Fuel Octane: {config.fuelOctaneRating:F0} RON");
        capturedLines.Add($"# Spark Timing Offset: {config.sparkTimingOffset_deg:F1} deg");
        capturedLines.Add($"# Mechanical Redline: {config.redlineRPM:F0} RPM (lowest part limit)");
        capturedLines.Add($"# Rev Limiter: {config.revLimiterRPM:F0} RPM (player set)" +
            (config.revLimiterRPM > config.redlineRPM ? "  *** OVER MECHANICAL LIMIT ***" : ""));
        capturedLines.Add($"# Limiter Cut Type: {config.revLimiterCutMode.ToString().ToUpperInvariant()}" +
            (config.revLimiterCutMode == LimiterCutMode.Fuel
                ? " (injectors off during cut)"
                : " (fuel keeps flowing, combustion gated — unburnt charge to exhaust)"));
        // The 100 RPM soft/hard threshold is repeated in WriteLimiterEpisodeLog. Both must stay
        // equal, or the config snapshot and the episode table will describe the limiter
        // differently.
        if (config.revLimiterSoftBandRPM >= 100f)
        {
            capturedLines.Add($"# Limiter Soft Band: {config.revLimiterSoftBandRPM:F0} RPM " +
                $"(cut ramps 0% at {config.revLimiterRPM - config.revLimiterSoftBandRPM:F0} RPM " +
                $"to 100% at {config.revLimiterRPM:F0} RPM)");
        }
        else
        {
            capturedLines.Add($"# Limiter Soft Band: {config.revLimiterSoftBandRPM:F0} RPM " +
                $"(< 100 = HARD cut; full cut above {config.revLimiterRPM:F0} RPM, " +
                $"releases below {config.revLimiterRPM - Mathf.Max(100f, config.revLimiterRPM * 0.03f):F0} RPM)");
        }

        if (manager.cylinderHead != null)
        {
            capturedLines.Add($"# Valve Float Onset: {manager.cylinderHead.maxRPM:F0} RPM");
        }
        if (manager.engineBase != null)
        {
            capturedLines.Add($"# Mean Piston Speed at limiter: " +
                $"{2f * (manager.engineBase.stroke_mm / 1000f) * (config.revLimiterRPM / 60f):F1} m/s " +
                "(<22 safe, >32 lethal)");
        }
        capturedLines.Add($"# Idle Target: {config.idleTargetRPM:F0} RPM");
        capturedLines.Add($"# Turbo: {(manager.IsTurbocharged() ? "YES" : "NO")}");

        // Component inertias for diagnosing dyno inertia issues
        if (manager.crankshaft != null)
            capturedLines.Add($"# Crank: {manager.crankshaft.componentName} (inertia: {manager.crankshaft.inertia_kgm2:F4} kg*m2)");
        if (manager.camshaft != null)
            capturedLines.Add($"# Cam: {manager.camshaft.componentName} (intake dur: {manager.camshaft.intakeDuration_deg:F0}deg, exhaust dur: {manager.camshaft.exhaustDuration_deg:F0}deg)");
        if (manager.cylinderHead != null)
            capturedLines.Add($"# Head: {manager.cylinderHead.componentName} (intake flow coeff: {manager.cylinderHead.intakePortFlowCoefficient:F2})");
        if (manager.intakeManifold != null)
            capturedLines.Add($"# Intake: {manager.intakeManifold.componentName} (runner L: {manager.intakeManifold.runnerLength_mm:F0}mm, D: {manager.intakeManifold.runnerDiameter_mm:F0}mm)");
        if (manager.exhaustHeader != null)
            capturedLines.Add($"# Exhaust: {manager.exhaustHeader.componentName} (primary L: {manager.exhaustHeader.primaryLength_mm:F0}mm)");
        if (manager.flywheel != null)
            capturedLines.Add($"# Flywheel: {manager.flywheel.componentName} (inertia: {manager.flywheel.inertia_kgm2:F4} kg*m2)");
        if (manager.gearbox != null)
        {
            var gb = manager.gearbox;
            capturedLines.Add($"# Gearbox: {gb.componentName} ({gb.gearRatios?.Length ?? 0} speeds, final drive: {gb.finalDrive:F3})");
            if (gb.gearRatios != null)
                capturedLines.Add($"#   Ratios: [{string.Join(", ", System.Linq.Enumerable.Select(gb.gearRatios, r => r.ToString("F3")))}]");
        }
        // TotalInertia comes from the config, not from the live effective inertia written in the
        // INERTIA column.
        capturedLines.Add($"# Total Base Inertia: {config.TotalInertia:F4} kg*m2");
        capturedLines.Add($"# Barometric Pressure: {config.baroKPa:F1} kPa");
    }

    private string GetColumnHeaders()
    {
        // This is the key TSV header row - all data columns
        return string.Join("\t", new string[]
        {
            "T",           // Time
            "STATE",       // Engine state
            "RPM",         // Engine speed
            "THR",         // Throttle command out
            "DEMAND",      // Driver demand before idle control
            "MAP",         // Manifold pressure
            "VE_PHY",      // Physics true VE (%)
            "VE_TBL",      // VE table value (%)
            "VE_ERR",      // VE table error (%)
            "RESID",       // Residual gas fraction (%)

            "L_TGT",       // Lambda target from ECU
            "L_OPT",       // True optimal lambda at this operating point
            "L_ACT",       // Lambda actual from physics
            "TRIM",        // Fuel trim %
            "CL",          // Closed-loop active
            "ENRICH",      // Total enrichment multiplier
            "DFCO",        // Deceleration fuel cut-off active
            "DFCO_P",      // DFCO pending: lift-off seen, entry delay still running
            "AIR_ECU",     // ECU air mass flow g/s
            "AIR_PHY",     // Physics air mass flow g/s
            "FUEL",        // Fuel mass rate g/s
            "INJ_ms",      // Injector pulse width
            "INJ_DC",      // Injector duty cycle
            "WFC",         // Wall-film compensation multiplier (injected/desired)
            "WF_ECU",      // ECU's predicted film mass (mg)
            "WF_PHY",      // True port fuel film mass (mg)

            "Ti",          // Indicated torque
            "Tf",          // Friction loss
            "Tp",          // Pumping loss
            "Ta",          // Accessory loss
            "Tv",          // Viscous loss
            "Tbrk",        // Dyno brake torque
            "Tgross",      // Engine gross torque
            "Tnet",        // Net torque to shaft

            "HP_GRS",      // Gross power HP
            "HP_DYN",      // Dyno power HP

            "SPARK",       // Spark timing
            "MBT",         // True MBT timing for this point
            "K_LIM",       // True knock limit at live conditions
            "K_RET",       // Knock retard
            "K_RAW",       // Raw physical knock index (hidden truth)
            "K_DET",       // Detected knock index (sensor + noise)

            "CMB_HLT",     // Combustion health
            "MISF",        // Misfire severity
            "HC_UNB",      // Unburnt fuel leaving the cylinders, g/s
            "EXH_O2",      // Free oxygen leaving the cylinders, g/s
            "LATE_B",      // Late-burn fraction 0-1
            "EGT_GAS",     // Fast gas-side exhaust temperature

            "LIM_CUT",     // What the rev limiter is doing now: OFF | FUEL | SPARK
            "LIM_DMD",     // Cut demand 0-1 (hard: 0/1 step; soft: ramp in the band)
            "LIM_DTY",     // Measured cut duty 0-1 (~0.2s rolling window)
            "LIM_T",       // Seconds the current cut episode has lasted
            "LIM_MIN",     // Lowest RPM reached so far in the current episode
            "LIM_EP",      // Completed limiter-episode counter
            "LIM_REL",     // RPM the last completed episode had fallen to at release

            "INERTIA",     // Effective inertia
            "ANG_ACC",     // Angular acceleration

            "GR",          // Current gear
            "RATIO",       // Gear ratio
            "CLU_POS",     // Clutch pedal position
            "CLU_ST",      // Clutch state
            "CLU_TQ",      // Clutch transferred torque
            "CLU_T",       // Clutch temperature

            "D_RPM",       // Dyno drum RPM
            "D_TQ",        // Dyno measured torque
            "D_HP",        // Dyno measured power
            "D_MODE",      // Dyno mode
            "D_EXC",       // Dyno excitation
            "D_BRK",       // Dyno brake torque
            "D_TEMP",      // Dyno brake temp
            "D_TGT",       // Dyno target RPM

            "T_COOL",      // Coolant temp
            "T_OIL",       // Oil temp
            "T_EXH",       // Exhaust temp
            "T_HEAD",      // Head temp
            "T_IAT",       // Intake air temp
            "WARMUP",      // Warmup enrichment
            "OIL_VF",      // Oil viscosity factor
            "FAN",         // Fan active

            "BOOST",       // Boost pressure
            "T_SPD",       // Turbo shaft speed

            "VOLTS",       // Voltage
            "FP_BAR",      // Fuel rail pressure

            "DMG_FRC",     // Damage friction multiplier
            "DMG_CMP",     // Damage compression integrity
            "DMG_GBX",     // Damage gearbox efficiency
            "SEIZED",      // Engine seized
            "LIMP",        // Limp mode
            // Per-component health (0=failed, 1=new). Single-capture wear should
            // sit at the 4th decimal - read the summary at the end for losses.
            string.Join("\t", HealthColumnTags),

            "FLAG"         // Realism flags
        });
    }

    private void CaptureFrame(float elapsedTime)
    {
        // Core physics state
        EnginePhysics physics = engineController.physics;
        IECU ecu = engineController.ecu;
        DrivetrainPhysics drivetrain = engineController.drivetrain;
        ThermalManager thermal = engineController.thermalManager;
        DamageSimulation damage = engineController.damage;
        EngineConfig config = ecu != null ? ecu.GetConfig() : null;
        PetrolECU pECU = ecu as PetrolECU;

        if (physics == null || ecu == null || config == null)
            return;

        // The checks run in order of precedence: combustion enabled outranks cranking, and STALLED
        // needs ignition on with RPM below 50. Anything else is OFF.
        string state = "OFF";
        if (engineController.combustionEnabled)
            state = "RUNNING";
        else if (engineController.cranking)
            state = "CRANKING";
        else if (engineController.ignitionOn && physics.rpm < 50f)
            state = "STALLED";

        // Get thermal data
        float coolant = 0f, oil = 0f, exhaust = 0f, head = 0f, iat = config.iatCelsius;
        float warmup = 1f, oilVF = 1f;

        // Coolant temperature fed to the knock model (90C when no thermal manager)
        float knockCoolantTemp = 90f;
        bool fanActive = false;
        if (thermal != null)
        {
            coolant = thermal.CoolantTemp_C;
            oil = thermal.OilTemp_C;
            exhaust = thermal.ExhaustTemp_C;
            head = thermal.HeadTemp_C;
            iat = thermal.GetIAT_C();
            knockCoolantTemp = thermal.CoolantTemp_C;
            warmup = thermal.GetWarmupEnrichment();
            oilVF = thermal.GetOilViscosityFactor();
            fanActive = thermal.FanActive;
        }

        // True physics volumetric efficiency (what the engine actually breathes)
        float physicsVE = EngineSimulation.Physics.Calculators.VECalculator.Calculate(config, physics.rpm, physics.mapKPa);

        // Residual burnt-gas fraction (clearance back-expansion + overlap reversion)
        float resid = physics.ResidualFraction;

        // What the ECU believes (sampled from the player's VE table)
        float tableVE = config.veTable != null && config.veTable.IsValid()
            ? config.veTable.Sample(physics.rpm, physics.mapKPa)
            : physicsVE;

        // Tune error: how wrong the table is relative to the real engine. Healthy tune < 3%
        float veErrorPct = physicsVE > 1f ? (tableVE - physicsVE) / physicsVE * 100f : 0f;

        // True (hidden) combustion physics at this exact operating point
        float manifoldNormalized = Mathf.Clamp01(physics.mapKPa / config.baroKPa);
        float optimalLambda = EngineSimulation.Physics.Calculators.CombustionCalculator.OptimalLambda(config, physics.rpm, manifoldNormalized);
        float mbt = EngineSimulation.Physics.Calculators.CombustionCalculator.MBT(config, physics.rpm, manifoldNormalized, resid);
        float knockLimit = EngineSimulation.Physics.Calculators.KnockCalculator.CalculateLimit(
            config.compressionRatio, config.fuelOctaneRating, physics.mapKPa, config.baroKPa,
            physics.actualLambda, knockCoolantTemp, iat,
            physics.rpm, config.bore_mm);

        // Ignition and knock (if petrol)
        float knockRetard = pECU != null ? pECU.KnockRetard : 0f;
        float rawKnock = pECU != null ? pECU.RawKnockIndex : 0f;
        float knockDetected = pECU != null ? pECU.KnockIndex : 0f;

        // Fuel
        float dutyCycle = pECU != null ? pECU.injectorDutyCycle : 0f;

        // Wall film (x-tau compensation): how much fuel the compensator adds, and
        // whether the ECU's film estimate is tracking the physics' actual film
        float wallFilmMult = (pECU != null && pECU.WallFilm.Enabled) ? pECU.WallFilm.LastMultiplier : 0f;
        float wallFilmEcu_mg = pECU != null ? pECU.WallFilm.FilmEstimate_g * 1000f : 0f;
        float wallFilmPhys_mg = physics.FuelFilmMass_g * 1000f;

        // Combustion health & misfire
        float misfire = Mathf.Max(physics.LeanMisfireSeverity, physics.RichMisfireSeverity);

        // Drivetrain
        string clutchState = "OPEN";
        float clutchTorque = 0f, clutchTemp = 0f;

        if (drivetrain?.clutch != null)
        {
            // Any clutch state not listed here is reported as LOCK.
            clutchState = drivetrain.clutch.currentState switch
            {
                ClutchSimulation.ClutchState.Locked => "LOCK",
                ClutchSimulation.ClutchState.Slipping => "SLIP",
                ClutchSimulation.ClutchState.Open => "OPEN",
                _ => "LOCK"
            };
            // Torque the clutch reports as transferred
            clutchTorque = drivetrain.clutch.lastTransferredTorque;
            clutchTemp = drivetrain.clutch.temperature_C;
        }

        // Dyno
        float dynoRPM = 0f, dynoTorque = 0f, dynoPower = 0f, brakeTorque = 0f, brakeTemp = 0f;
        string dynoMode = "N/A";
        float dynoExcitation = 0f, dynoTarget = 0f;

        if (drivetrain?.dyno != null)
        {
            var dyno = drivetrain.dyno;
            dynoRPM = dyno.dynoRPM;
            dynoTorque = dyno.measuredTorque_Nm;
            dynoPower = dyno.measuredPower_HP;
            dynoMode = dyno.controlMode == DynoSimulation.DynoControlMode.Manual
                ? "MANUAL"
                : (dyno.controlMode == DynoSimulation.DynoControlMode.RPMHold ? "RPM_HOLD" : "RAMP");
            dynoExcitation = dyno.excitation;
            // The brake torque here is at the drum. Tbrk is the same load reflected back to the
            // engine through the gear ratio.
            brakeTorque = dyno.brakeTorque_Nm;
            brakeTemp = dyno.brakeTemp_C;
            // The target is forced to 0 in manual mode, so a stale targetRPM from an earlier mode
            // does not appear in the row.
            dynoTarget = dyno.controlMode != DynoSimulation.DynoControlMode.Manual ? dyno.targetRPM : 0f;
        }

        // Gear ratio
        float gearRatio = 0f;
        if (drivetrain?.gearbox != null)
        {
            // The ratio is looked up from currentGear, and the RATIO legend says it is 0 in
            // neutral.
            gearRatio = drivetrain.gearbox.GetCurrentRatio(engineController.currentGear);
        }

        // Turbo
        float boostBar = 0f, turboSpeed = 0f;
        if (engineController.turbo != null)
        {
            boostBar = engineController.turbo.GetCurrentBoost_bar();
            turboSpeed = engineController.turbo.GetTurboSpeed_rpm();
        }

        // Electrical
        float voltage = engineController.GetVoltage_V();
        float fuelPressure = engineController.GetFuelPressure_bar();

        // Damage
        float dmgFriction = 1f, dmgCompression = 1f, dmgGearbox = 1f;
        bool isSeized = false, isLimp = false;

        if (damage != null)
        {
            DamageEffects de = damage.GetEffects();
            dmgFriction = de.frictionMultiplier;
            dmgCompression = de.compressionIntegrity;
            dmgGearbox = de.gearboxEfficiency;
            isSeized = damage.engineSeized;
            isLimp = damage.limpMode;
        }

        // Inertia and angular acceleration
        float inertia = physics.effectiveInertia;
        // The guard on near-zero inertia keeps a missing or zero inertia from producing an
        // infinite or NaN ANG_ACC.
        float angAcc = inertia > 0.001f ? physics.T_net / inertia : 0f;

        // Realism flag checking
        string flags = CheckRealism(physics, ecu, config, drivetrain, thermal);
        if (flags != "OK")
            flagCount++;

        // Idle stability tracking (for stall vs hunting diagnosis)
        if (ecu.throttleCmd < 0.08f && physics.rpm > 400f && physics.rpm < 1200f && engineController.combustionEnabled)
        {
            recentIdleRPMs.Add(physics.rpm);
            if (recentIdleRPMs.Count > 200)
                recentIdleRPMs.RemoveAt(0);
        }

        // Update stats trackers
        UpdateStats(physics, ecu, dynoTorque, dynoPower, coolant, oil, exhaust, clutchTemp, brakeTemp);

        // Tuning-depth tracking (only meaningful while the engine is actually running)
        if (engineController.combustionEnabled && physics.rpm > 500f)
        {
            totalAbsVEErr += Mathf.Abs(veErrorPct);
            maxAbsVEErr = Mathf.Max(maxAbsVEErr, Mathf.Abs(veErrorPct));
            veErrSamples++;
            // Spark margin is tracked only for a petrol ECU above 1200 RPM, so idle timing never
            // sets the minimum. A negative margin counts as a sample over the limit.
            if (pECU != null && physics.rpm > 1200f)
            {
                float spareMargin = knockLimit - ecu.sparkDegBTDC;
                minSparkMargin = Mathf.Min(minSparkMargin, spareMargin);
                if (spareMargin < 0f) knockOverLimitSamples++;
            }
            peakMisfireSeverity = Mathf.Max(peakMisfireSeverity, misfire);
            // The 0.1 severity threshold matches the audible-stumble level given in the MISF
            // legend line.
            if (misfire > 0.1f) misfireSamples++;
        }

        // Build TSV line
        var sb = new StringBuilder(640);

        // T, STATE, RPM, THR, DEMAND, MAP, VE_PHY, VE_TBL, VE_ERR, RESID
        // L_TGT, L_OPT, L_ACT, TRIM, CL, ENRICH, DFCO, DFCO_P, AIR_ECU, AIR_PHY, FUEL, INJ_ms, INJ_DC, WFC, WF_ECU, WF_PHY
        sb.Append(string.Format("{0:F2}\t{1}\t{2:F0}\t{3:F3}\t{4:F3}\t{5:F1}\t{6:F1}\t{7:F1}\t{8:F1}\t{9:F1}\t",
            elapsedTime, state, physics.rpm, ecu.throttleCmd, engineController.driverDemand, physics.mapKPa, physicsVE, tableVE, veErrorPct, resid * 100f));
        sb.Append(string.Format("{0:F3}\t{1:F3}\t{2:F3}\t{3:F1}\t{4}\t{5:F3}\t{6}\t{7}\t{8:F2}\t{9:F2}\t{10:F3}\t{11:F2}\t{12:F2}\t{13:F3}\t{14:F0}\t{15:F0}\t",
            ecu.lambdaTarget, optimalLambda, physics.actualLambda, ecu.shortTermFuelTrim * 100f, ecu.closedLoopActive ? 1 : 0, ecu.totalEnrichmentMultiplier,
            engineController.isDFCOActive ? 1 : 0,
            (engineController.IdleControl != null && engineController.IdleControl.DfcoPending) ? 1 : 0,
            ecu.air_mass_flow_kps * 1000f, physics.realAirMassFlow_kps * 1000f,
            engineController.DeliveredFuelRate_gps, ecu.reqFuel_ms, dutyCycle, wallFilmMult, wallFilmEcu_mg, wallFilmPhys_mg));

        // Ti, Tf, Tp, Ta, Tv, Tbrk, Tgross, Tnet
        sb.Append(string.Format("{0:F1}\t{1:F1}\t{2:F1}\t{3:F1}\t{4:F1}\t{5:F1}\t{6:F1}\t{7:F1}\t",
            physics.T_indicated, physics.T_fric, physics.T_pump, physics.T_accessory,
            physics.T_viscous, physics.T_dyno_brake, physics.T_engine_gross, physics.T_net));

        // HP_GRS, HP_DYN
        sb.Append(string.Format("{0:F1}\t{1:F1}\t",
            physics.P_engine_gross_HP, dynoPower));

        // SPARK, MBT, K_LIM, K_RET, K_RAW, K_DET, CMB_HLT, MISF
        sb.Append(string.Format("{0:F1}\t{1:F1}\t{2:F1}\t{3:F1}\t{4:F2}\t{5:F2}\t",
            ecu.sparkDegBTDC, mbt, knockLimit, knockRetard, rawKnock, knockDetected));
        sb.Append(string.Format("{0:F2}\t{1:F2}\t", physics.CombustionHealth, misfire)
            + string.Format("{0:F3}\t{1:F2}\t", physics.UnburntFuelRate_gps, physics.ExhaustO2Rate_gps)
            + string.Format("{0:F2}\t{1:F0}\t", physics.LateBurnFraction, physics.ExhaustGasTemp_C));

        // LIM_CUT, LIM_DMD, LIM_DTY, LIM_T, LIM_MIN, LIM_EP, LIM_REL
        string limMode = physics.RevLimiterCutFraction <= 0f
            ? "OFF"
            : (config.revLimiterCutMode == LimiterCutMode.Fuel ? "FUEL" : "SPARK");
        sb.Append(string.Format("{0}\t{1:F2}\t{2:F2}\t{3:F3}\t",
            limMode, physics.RevLimiterCutFraction, physics.LimiterCutDuty, physics.LimiterEngagedTime_s));
        sb.Append(string.Format("{0:F0}\t{1}\t{2:F0}\t",
            physics.LimiterMinRPM, physics.LimiterEpisodeCount, physics.LimiterLastReleaseRPM));

        // INERTIA, ANG_ACC
        sb.Append(string.Format("{0:F4}\t{1:F1}\t",
            inertia, angAcc));

        // GR, RATIO, CLU_POS, CLU_ST, CLU_TQ, CLU_T
        sb.Append(string.Format("{0}\t{1:F3}\t{2:F2}\t{3}\t{4:F1}\t{5:F0}\t",
            engineController.currentGear, gearRatio, engineController.clutchPosition, clutchState, clutchTorque, clutchTemp));

        // D_RPM, D_TQ, D_HP, D_MODE, D_EXC, D_BRK, D_TEMP, D_TGT
        sb.Append(string.Format("{0:F0}\t{1:F1}\t{2:F1}\t{3}\t{4:F2}\t{5:F1}\t{6:F0}\t{7:F0}\t",
            dynoRPM, dynoTorque, dynoPower, dynoMode, dynoExcitation, brakeTorque, brakeTemp, dynoTarget));

        // T_COOL, T_OIL, T_EXH, T_HEAD, T_IAT, WARMUP, OIL_VF, FAN
        sb.Append(string.Format("{0:F1}\t{1:F1}\t{2:F0}\t{3:F0}\t{4:F1}\t{5:F3}\t{6:F3}\t{7}\t",
            coolant, oil, exhaust, head, iat, warmup, oilVF, fanActive ? 1 : 0));

        // BOOST, T_SPD
        sb.Append(string.Format("{0:F3}\t{1:F0}\t",
            boostBar, turboSpeed));

        // VOLTS, FP_BAR
        sb.Append(string.Format("{0:F2}\t{1:F1}\t",
            voltage, fuelPressure));

        // DMG_FRC, DMG_CMP, DMG_GBX, SEIZED, LIMP
        sb.Append(string.Format("{0:F3}\t{1:F3}\t{2:F3}\t{3}\t{4}\t",
            dmgFriction, dmgCompression, dmgGearbox, isSeized ? 1 : 0, isLimp ? 1 : 0));

        // The health values are written in ComponentKeys order. HealthColumnTags must list the
        // same number of tags in the same order, or every column after them shifts against the
        // header.
        foreach (string key in DamageSimulation.ComponentKeys)
            sb.Append(string.Format("{0:F4}\t", damage != null ? damage.GetHealth(key) : 1f));

        // FLAG (last column, no trailing tab)
        sb.Append(flags);

        capturedLines.Add(sb.ToString());
    }

    /// <summary>
    /// Component health columns, in the same order as DamageSimulation.ComponentKeys.
    /// </summary>
    private static readonly string[] HealthColumnTags =
        { "H_BLK", "H_HED", "H_CRK", "H_PST", "H_INT", "H_EXH", "H_RAD", "H_GBX", "H_CLU", "H_STR" };

    /// <summary>
    /// One completed rev-limiter episode. Compare LIM_MIN (the lowest the
    /// per-sample column happened to show during the episode) with PEAK/MIN/
    /// RELEASE to see how much of the real behaviour the LIM_* columns missed.
    /// </summary>
    private struct LimiterEpisode
    {
        public float time;
        public string mode;
        public float duration;
        public float entryRPM;
        public float peakRPM;
        public float minRPM;
        public float releaseRPM;
        public float duty;       // Measured duty over the episode
        public int missed;       // Episodes that ended without a snapshot
    }

    /// <summary>
    /// Write comprehensive summary statistics to facilitate realism assessment.
    /// Helps the LLM quickly identify specific issues without analysing all samples.
    /// </summary>
    private void WriteSummaryStats()
    {
        EngineConfig config = engineController.ecu?.GetConfig();
        DamageSimulation damage = engineController.damage;

        capturedLines.Add("#");
        capturedLines.Add("# ============================================");
        capturedLines.Add("# === CAPTURE SUMMARY FOR LLM ANALYSIS ===");
        capturedLines.Add("# ============================================");
        capturedLines.Add($"# Total samples: {SampleCount}");
        // Duration is measured to the moment the capture is saved, so it can exceed the T of the
        // last data row by up to one sample interval.
        capturedLines.Add($"# Duration: {Time.time - captureStartTime:F1}s");
        capturedLines.Add("#");

        if (damage != null)
        {
            capturedLines.Add($"# --- COMPONENT WEAR DURING CAPTURE (wear rate {GameSettings.DamageTimeScale:0.#}x) ---");
            for (int i = 0; i < DamageSimulation.ComponentKeys.Length; i++)
            {
                string key = DamageSimulation.ComponentKeys[i];
                float now = damage.GetHealth(key);
                // Loss is given in percent of full health. For example, 1.0000 falling to 0.9995
                // prints "lost 0.050%".
                capturedLines.Add($"# {key,-11} {startHealth[i]:F4} -> {now:F4}  (lost {(startHealth[i] - now) * 100f:F3}%)");
            }
            capturedLines.Add("#");
        }

        capturedLines.Add($"# --- OPERATING RANGES ---");
        capturedLines.Add($"# RPM:        {minRPM:F0} - {maxRPM:F0}");
        capturedLines.Add($"# MAP:        {minMAP:F1} - {maxMAP:F1} kPa");
        capturedLines.Add($"# Lambda:     {minLambda:F3} - {maxLambda:F3}");
        capturedLines.Add($"# Net Torque: {minTorque:F1} - {maxTorque:F1} Nm");
        capturedLines.Add($"# Gross HP:   {minPower:F1} - {maxPower:F1}");
        capturedLines.Add($"# Dyno Torque:{maxDynoTorque:F1} Nm peak");
        capturedLines.Add($"# Dyno Power: {maxDynoPower:F1} HP peak");
        capturedLines.Add($"# Max Friction: {maxFriction:F1} Nm");
        capturedLines.Add($"# Max Pumping:  {maxPumping:F1} Nm");
        capturedLines.Add("#");

        capturedLines.Add($"# --- THERMAL PEAKS ---");
        capturedLines.Add($"# Coolant:  {maxCoolantTemp:F0}C");
        capturedLines.Add($"# Oil:      {maxOilTemp:F0}C");
        capturedLines.Add($"# Exhaust:  {maxExhaustTemp:F0}C");
        capturedLines.Add($"# Clutch:   {maxClutchTemp:F0}C");
        capturedLines.Add($"# DynoBrake:{maxBrakeTemp:F0}C");
        capturedLines.Add("#");

        // Average fuel trim
        float avgTrim = SampleCount > 0 ? (totalFuelTrim / SampleCount) * 100f : 0f;

        capturedLines.Add($"# --- TUNE QUALITY ---");
        capturedLines.Add($"# Avg Fuel Trim: {avgTrim:F1}%");
        float avgAbsVEErr = veErrSamples > 0 ? totalAbsVEErr / veErrSamples : 0f;
        capturedLines.Add($"# VE table error (|VE_ERR| while running): avg {avgAbsVEErr:F1}%, max {maxAbsVEErr:F1}%");
        // float.MaxValue means no petrol sample above 1200 RPM ever updated the margin, so the
        // margin lines are omitted.
        if (minSparkMargin < float.MaxValue)
        {
            capturedLines.Add($"# Min spark margin (K_LIM - SPARK): {minSparkMargin:F1} deg");
            capturedLines.Add($"# Samples above knock limit: {knockOverLimitSamples}");
        }
        capturedLines.Add($"# Misfire: peak severity {peakMisfireSeverity:F2}, samples with MISF>0.1: {misfireSamples}");
        capturedLines.Add("#");

        // Rev limiter episodes (a hard cut makes the engine bounce off the limit;
        // the soft band is supposed to let it sit there)
        WriteLimiterEpisodeLog(config);

        // Idle stability (stable idle vs "starving at idle" distinction)
        if (recentIdleRPMs.Count > 5)
        {
            // This is a population standard deviation (divide by N), computed only when more than
            // 5 idle samples exist. For example, samples 840, 850 and 860 give a mean of 850 and a
            // std dev of about 8.2.
            float mean = 0f;
            foreach (float r in recentIdleRPMs) mean += r;
            mean /= recentIdleRPMs.Count;
            float variance = 0f;
            foreach (float r in recentIdleRPMs)
                variance += (r - mean) * (r - mean);
            variance /= recentIdleRPMs.Count;
            float stdDev = Mathf.Sqrt(variance);
            capturedLines.Add($"# --- IDLE STABILITY ---");
            capturedLines.Add($"# Idle RPM samples: {recentIdleRPMs.Count}");
            capturedLines.Add($"# Idle RPM mean: {mean:F1}");
            // These thresholds of 20 and 50 RPM match the idle-stability reference line in the
            // header legend. Change both together.
            capturedLines.Add($"# Idle RPM std dev: {stdDev:F1} [{(stdDev < 20 ? "STABLE" : stdDev < 50 ? "MODERATE" : "UNSTABLE/HUNTING")}]");
            capturedLines.Add("#");
        }

        capturedLines.Add($"# Realism flags triggered: {flagCount}");
        capturedLines.Add("#");

        // Realism assessment summary
        capturedLines.Add("# === REALISM ASSESSMENT ===");
        if (config != null)
        {
            // Power check against ~100HP per litre
            float powerRatio = maxPower / Mathf.Max(config.displacementL * 100f, 1f);

            if (powerRatio < 0.5f)
                capturedLines.Add($"# ISSUE: Power LOW - {maxPower:F0}HP vs expected ~{config.displacementL * 100f:F0}HP for {config.displacementL:F1}L (ratio: {powerRatio:F2})");
            else if (powerRatio > 1.5f)
                capturedLines.Add($"# ISSUE: Power HIGH - {maxPower:F0}HP vs expected ~{config.displacementL * 100f:F0}HP for {config.displacementL:F1}L (ratio: {powerRatio:F2})");
            else
                capturedLines.Add($"# OK: Power {maxPower:F0}HP reasonable for {config.displacementL:F1}L (ratio: {powerRatio:F2})");

            // MAP check — a floor below 6 kPa is deeper than closed-throttle overrun can pull
            if (minMAP < 6f)
                capturedLines.Add($"# ISSUE: MAP dropped below 6kPa - deeper than closed-throttle overrun can pull");

            // The summary uses a fixed 105 kPa, while the per-sample MAP>BARO_NA flag uses 1.05 ×
            // baro.
            if (maxMAP > 105f && !engineController.engineManager.IsTurbocharged())
                capturedLines.Add($"# ISSUE: MAP exceeded atmospheric on NA engine");

            // Friction check
            if (maxFriction > 80f)
                capturedLines.Add($"# ISSUE: Friction peaked at {maxFriction:F0}Nm - check RPM^exponent scaling");

            // Pumping check
            if (maxPumping > 30f)
                capturedLines.Add($"# ISSUE: Pumping loss peaked at {maxPumping:F0}Nm - check vacuum model");

            // Friction share of gross torque
            if (maxTorque > 0f && maxFriction > 0f)
            {
                // This is friction over net torque plus friction. The two maxima are tracked
                // independently and can come from different samples. For example, 40 Nm friction
                // and 160 Nm net torque gives 40 / 200 = 0.20.
                float frictionRatio = maxFriction / (maxTorque + maxFriction);
                if (frictionRatio > 0.4f)
                    capturedLines.Add($"# ISSUE: Friction is {frictionRatio * 100f:F0}% of gross torque at peak - too high for street engine");
            }

            // Fuel trim
            if (Mathf.Abs(avgTrim) > 15f)
                capturedLines.Add($"# ISSUE: Average fuel trim {avgTrim:F1}% - VE table significantly wrong vs physics VE");
            else if (Mathf.Abs(avgTrim) > 8f)
                capturedLines.Add($"# NOTE: Average fuel trim {avgTrim:F1}% - moderate VE table/physics disagreement");

            // VE table error (tune quality) — trim can hide it by saturating, this cannot
            if (maxAbsVEErr > 8f)
                capturedLines.Add($"# ISSUE: VE table error peaked at {maxAbsVEErr:F1}% - re-tune VE (or run dev-mode auto-tune)");

            // Knock margin
            if (knockOverLimitSamples > 0)
                capturedLines.Add($"# ISSUE: Spark exceeded knock limit in {knockOverLimitSamples} samples - retard timing or raise octane");

            // Temperature checks
            if (maxCoolantTemp > 120f)
                capturedLines.Add($"# ISSUE: Coolant reached {maxCoolantTemp:F0}C - overheating");
            if (maxExhaustTemp > 900f)
                capturedLines.Add($"# ISSUE: Exhaust reached {maxExhaustTemp:F0}C - detonation risk");
        }

        // Damage status
        if (damage != null)
        {
            var de = damage.GetEffects();
            if (de.frictionMultiplier > 1.05f || de.compressionIntegrity < 0.95f || de.gearboxEfficiency < 0.95f)
            {
                capturedLines.Add("#");
                capturedLines.Add("# --- DAMAGE EFFECTS ACTIVE ---");
                if (de.frictionMultiplier > 1.05f)
                    capturedLines.Add($"# Friction multiplier: {de.frictionMultiplier:F2}x (worn bearings/rings)");
                if (de.compressionIntegrity < 0.95f)
                    capturedLines.Add($"# Compression integrity: {de.compressionIntegrity:F2} (blown gasket/worn rings)");
                if (de.gearboxEfficiency < 0.95f)
                    capturedLines.Add($"# Gearbox efficiency: {de.gearboxEfficiency:F2} (worn gears/synchros)");
                if (de.intakeRestriction < 0.95f)
                    capturedLines.Add($"# Intake restriction: {de.intakeRestriction:F2} (blocked filter/collapsed hose)");
                if (de.exhaustRestriction < 0.95f)
                    capturedLines.Add($"# Exhaust restriction: {de.exhaustRestriction:F2} (clogged cat/crushed pipe)");
                if (de.coolingEfficiency < 0.95f)
                    capturedLines.Add($"# Cooling efficiency: {de.coolingEfficiency:F2} (blocked radiator)");
            }
            if (damage.engineSeized)
                capturedLines.Add("# CRITICAL: ENGINE SEIZED");
            if (damage.limpMode)
                capturedLines.Add("# WARNING: LIMP MODE ACTIVE");
        }
    }

    private void WriteLimiterEpisodeLog(EngineConfig config)
    {
        capturedLines.Add("# --- REV LIMITER EPISODES ---");

        // Returning early here also keeps the mean calculations below from dividing by a count of
        // zero.
        if (limiterEpisodes.Count == 0)
        {
            capturedLines.Add("# No rev limiter cuts during this capture.");
            capturedLines.Add("#");
            return;
        }

        bool soft = config != null && config.revLimiterSoftBandRPM >= 100f;
        if (config != null)
        {
            capturedLines.Add($"# Limiter: {config.revLimiterRPM:F0} RPM, " +
                (soft ? $"SOFT band {config.revLimiterSoftBandRPM:F0} RPM" : "HARD cut") +
                $", {config.revLimiterCutMode.ToString().ToUpperInvariant()} cut");
        }
        capturedLines.Add($"# Episodes: {limiterEpisodes.Count}" +
            (missedLimiterEpisodes > 0
                ? $" logged, {missedLimiterEpisodes} more occurred but completed within a single frame of another"
                : ""));

        float totalTime = 0f;
        foreach (LimiterEpisode e in limiterEpisodes) totalTime += e.duration;
        // Divisions here are by a count that is known to be at least 1, because of the early
        // return above.
        float meanDuration = totalTime / limiterEpisodes.Count;
        float meanDrop = 0f;
        // The drop is measured from peak to release RPM. For example, a peak of 7080 released at
        // 6790 gives a drop of 290.
        foreach (LimiterEpisode e in limiterEpisodes) meanDrop += e.peakRPM - e.releaseRPM;
        meanDrop /= limiterEpisodes.Count;
        float meanDuty = 0f;
        foreach (LimiterEpisode e in limiterEpisodes) meanDuty += e.duty;
        meanDuty /= limiterEpisodes.Count;

        capturedLines.Add($"# Total time cutting: {totalTime:F2}s | " +
            $"mean episode {meanDuration * 1000f:F0}ms | " +
            $"mean RPM drop peak->release {meanDrop:F0} | " +
            $"mean measured duty {meanDuty * 100f:F0}%");

        if (soft)
        {
            capturedLines.Add("# EXPECT (soft): long episodes (>0.5s) held INSIDE the band with a " +
                "partial duty (0.2-0.8) and a small RPM drop. Short episodes at duty 1.00 with a " +
                "large drop mean the ramp is being skipped and it is behaving as a hard cut.");
        }
        else
        {
            capturedLines.Add("# EXPECT (hard): short episodes at duty 1.00, RPM dropping through " +
                "the recovery band before release, repeating as a bounce.");
        }

        capturedLines.Add("# EP\tT_REL\tMODE\tDUR_ms\tRPM_IN\tRPM_PEAK\tRPM_MIN\tRPM_REL\tDROP\tDUTY");
        for (int i = 0; i < limiterEpisodes.Count; i++)
        {
            LimiterEpisode e = limiterEpisodes[i];
            // Episodes are numbered from 1 in list order. That number is separate from the physics
            // LIM_EP counter, which also counts episodes that were missed or came before the
            // capture started.
            capturedLines.Add($"# {i + 1}\t{e.time:F2}\t{e.mode}\t" +
                $"{e.duration * 1000f:F0}\t" +
                $"{e.entryRPM:F0}\t{e.peakRPM:F0}\t{e.minRPM:F0}\t{e.releaseRPM:F0}\t" +
                $"{e.peakRPM - e.releaseRPM:F0}\t{e.duty:F2}" +
                (e.missed > 0 ? $"\t(+{e.missed} unlogged before this)" : ""));
        }

        // The list only reaches exactly the cap when the guard in DrainLimiterEpisodes refused at
        // least one later add, or when the last allowed add filled it.
        if (limiterEpisodes.Count == MAX_LIMITER_EPISODES)
        {
            capturedLines.Add($"# (episode log capped at {MAX_LIMITER_EPISODES}; later episodes not listed)");
        }

        capturedLines.Add("#");
    }

    /// <summary>
    /// Debug check for unrealistic engine behaviors. Returns comma-separated issue codes.
    /// </summary>
    private string CheckRealism(EnginePhysics physics, IECU ecu, EngineConfig config, DrivetrainPhysics drivetrain, ThermalManager thermal)
    {
        var issues = new List<string>();

        // Callers must pass a non-null ECU, physics and config. CaptureFrame returns before
        // calling this if any of them is null.
        float throttle = ecu.throttleCmd;
        float map = physics.mapKPa;
        float rpm = physics.rpm;
        float baro = config.baroKPa;
        bool turbo = engineController.engineManager.IsTurbocharged();

        bool cutActive = engineController.isCombustionCutActive;

        // MAP checks. Closed-throttle overrun legitimately pulls well below
        // atmospheric, so only an extreme vacuum is flagged.
        if (flagUnrealisticMAP)
        {
            if (throttle < 0.1f && rpm > 500 && map > 60f)
                issues.Add("MAP_HIGH_IDLE");
            // With a baro of 101.3 kPa, the NA WOT flag fires below 86.1 kPa.
            if (throttle > 0.9f && rpm > 3000f && !turbo && map < baro * 0.85f)
                issues.Add("MAP_LOW_WOT");
            // With a baro of 101.3 kPa, the NA over-pressure flag fires above 106.4 kPa.
            if (!turbo && map > baro * 1.05f)
                issues.Add("MAP>BARO_NA");
            // The 12 kPa per-sample flag and the 6 kPa summary floor are separate thresholds.
            if (map < 12f && rpm > 500f)
                issues.Add("MAP_EXTREME_VAC");
        }

        // Power checks
        if (flagUnrealisticPower)
        {
            float displacementL = config.displacementL;

            if (throttle > 0.9f && rpm > config.redlineRPM * 0.8f)
            {
                // Power bounds per litre near redline
                float expectedMin = displacementL * 60f; // Very conservative lower bound
                float expectedMax = displacementL * 150f; // Generous upper bound for performance engines
                float reportedPower = physics.P_engine_gross_HP;

                if (reportedPower < expectedMin * 0.5f && reportedPower > 5f)
                    issues.Add("PWR_LOW");
                if (reportedPower > expectedMax)
                    issues.Add("PWR_HIGH");
            }

            // Torque checks - only when actually making power
            if (throttle > 0.5f && physics.T_indicated < 0f && rpm > 500f)
                issues.Add("NEG_Ti");

            // FRIC_HIGH needs indicated torque above 10 Nm, so low-load samples where friction
            // naturally dominates are not flagged.
            if (throttle > 0.8f && rpm > 2000f && physics.T_fric > physics.T_indicated * 0.5f && physics.T_indicated > 10f)
                issues.Add("FRIC_HIGH");

            // Pumping at WOT should be near zero
            if (throttle > 0.9f && physics.T_pump > 5f)
                issues.Add("PUMP_WOT");

            // Negative gross torque at part throttle (skipped while combustion is cut)
            if (throttle > 0.3f && physics.T_engine_gross < -5f && rpm > 1000f && !cutActive)
                issues.Add("NEG_GROSS");
        }

        // Fuel/Air checks — only when combustion active (not during DFCO or any cut mode)
        float lambda = physics.actualLambda;
        // Lambda checks need fuel actually flowing (above 0.01 g/s) and no cut, so lean readings
        // during DFCO or a limiter cut are not flagged.
        if (rpm > 500f && ecu.fuelRate_gps > 0.01f && !cutActive)
        {
            if (lambda < 0.7f)
                issues.Add("VERY_RICH");
            else if (lambda < 0.8f && throttle < 0.5f)
                issues.Add("RICH_CRUISE");

            if (lambda > 1.5f && throttle > 0.3f)
                issues.Add("LEAN_LOAD");
            if (lambda > 1.3f && throttle > 0.8f)
                issues.Add("LEAN_WOT");
        }

        // Fuel trim saturation
        float stft = ecu.shortTermFuelTrim;
        if (ecu.closedLoopActive && Mathf.Abs(stft) > 0.2f)
        {
            // This produces codes like TRIM_RICH_23pct for a trim of +0.23. The code contains no
            // tab or comma, so it fits inside the comma-joined FLAG column.
            issues.Add($"TRIM_{(stft > 0 ? "RICH" : "LEAN")}_{Mathf.Abs(stft) * 100:F0}pct");
        }

        // Exhaust/thermal sanity
        if (flagThermalAnomalies && thermal != null)
        {
            // Thermal checks
            if (thermal.CoolantTemp_C > 120f)
                issues.Add("OVERHEAT_COOLANT");
            if (thermal.OilTemp_C > 140f)
                issues.Add("OVERHEAT_OIL");
            if (thermal.ExhaustTemp_C > 950f)
                issues.Add("EGT_CRITICAL");

            // Exhaust temp should be higher when combusting at load
            if (rpm > 1000f && throttle > 0.3f && thermal.ExhaustTemp_C < 50f)
                issues.Add("THERMAL_FROZEN");

            // Heat generation without combustion is unrealistic
            if (!engineController.combustionEnabled && thermal.CoolantTemp_C > 100f && !engineController.cranking)
                issues.Add("PHANTOM_HEAT");
        }

        // Drivetrain checks
        if (flagDrivetrainIssues && drivetrain != null)
        {
            // A slipping clutch is flagged only with the pedal almost released, a gear engaged and
            // gross torque under 200 Nm. Above 200 Nm, slip is treated as plausible.
            if (drivetrain.clutch != null && engineController.clutchPosition < 0.1f && engineController.currentGear != 0
                && drivetrain.clutch.currentState == ClutchSimulation.ClutchState.Slipping
                && physics.T_engine_gross < 200f)
                issues.Add("CLUTCH_SLIP_UNEXP");

            // RPM sync checks — only flag when clutch is locked
            if (drivetrain.clutch != null && drivetrain.dyno != null &&
                drivetrain.clutch.currentState == ClutchSimulation.ClutchState.Locked &&
                engineController.currentGear > 0)
            {
                // The gear ratio is floored at 0.01 so a zero ratio cannot divide by zero. For
                // example, 3000 RPM in a 3.0 gear gives 1000 RPM, and a dyno reading more than 50
                // RPM away from that is flagged.
                float wheelRPM = rpm / Mathf.Max(drivetrain.gearbox.GetCurrentRatio(engineController.currentGear), 0.01f);
                float dynoRPM = drivetrain.dyno.dynoRPM;
                if (Mathf.Abs(wheelRPM - dynoRPM) > 50f && rpm > 500f)
                    issues.Add("RPM_MISMATCH");
            }

            // Dyno brake overheat check — 400C is the derating threshold
            if (drivetrain.dyno != null && drivetrain.dyno.brakeTemp_C > 400f)
                issues.Add("BRAKE_DERATE");
        }

        // The string "OK" is the value CaptureFrame compares against when counting flagged
        // samples. Changing it here breaks flagCount.
        if (issues.Count == 0)
            return "OK";

        return string.Join(",", issues);
    }

    private void UpdateStats(EnginePhysics physics, IECU ecu, float dynoTorque, float dynoPower,
        float coolantT, float oilT, float exhaustT, float clutchT, float brakeT)
    {
        float rpm = physics.rpm;
        float map = physics.mapKPa;
        float power = physics.P_engine_gross_HP;
        float torque = physics.T_net;
        float lambda = physics.actualLambda;

        // The RPM range ignores samples at 0 RPM, so an engine that was off during part of the
        // capture does not pull the minimum to 0. All the other stats include every sample.
        if (rpm > 0)
        {
            minRPM = Mathf.Min(minRPM, rpm);
            maxRPM = Mathf.Max(maxRPM, rpm);
        }
        minMAP = Mathf.Min(minMAP, map);
        maxMAP = Mathf.Max(maxMAP, map);
        minPower = Mathf.Min(minPower, power);
        maxPower = Mathf.Max(maxPower, power);
        minTorque = Mathf.Min(minTorque, torque);
        maxTorque = Mathf.Max(maxTorque, torque);

        // Lambda outside 0.1..10 is excluded from the range so that no-fuel or zero-air samples
        // cannot dominate it.
        if (lambda > 0.1f && lambda < 10f)
        {
            minLambda = Mathf.Min(minLambda, lambda);
            maxLambda = Mathf.Max(maxLambda, lambda);
        }

        maxFriction = Mathf.Max(maxFriction, physics.T_fric);
        maxPumping = Mathf.Max(maxPumping, physics.T_pump);
        maxDynoTorque = Mathf.Max(maxDynoTorque, dynoTorque);
        maxDynoPower = Mathf.Max(maxDynoPower, dynoPower);

        maxCoolantTemp = Mathf.Max(maxCoolantTemp, coolantT);
        maxOilTemp = Mathf.Max(maxOilTemp, oilT);
        maxExhaustTemp = Mathf.Max(maxExhaustTemp, exhaustT);
        maxClutchTemp = Mathf.Max(maxClutchTemp, clutchT);
        maxBrakeTemp = Mathf.Max(maxBrakeTemp, brakeT);

        // The trim is stored as a fraction and converted to percent only in the summary.
        totalFuelTrim += ecu.shortTermFuelTrim;
    }
}
