/*
 * Runs a developer panel over the live engine simulation. The Ctrl+Alt+Shift+B chord builds a
 * DevModeWindow on first use and adds it to the UIDocument root; after that, the chord only shows
 * or hides it. Each frame, the capture engine is ticked with game time whether or not the panel is
 * shown. While the panel is visible, the capture status is refreshed; while it is also expanded,
 * the inspector rows and button states are refreshed at about 10 Hz. Each fill button first backs
 * up the tune and records which engine base it belongs to, then writes tables through AutoTuner,
 * resets petrol adaptations and refreshes the UI grids. Revert restores that backup only while the
 * same engine base is loaded.
 */
using UnityEngine;
using UnityEngine.UIElements;
using EngineSimulation.Physics.Calculators;

/// <summary>
/// Developer-mode window.
/// Press Ctrl+Alt+Shift+B to toggle it.
/// Provides: truth inspector (state vs ground truth color-coded),
/// physics-optimal auto-tune buttons that fill the live tables, and a live
/// capture-to-TSV dumper.
/// </summary>
public class DevModeController : MonoBehaviour
{
    /// <summary>
    /// engineController and uiDocument are required, because ToggleWindow returns early without
    /// them. uiController is optional, and every call to it is null-conditional.
    /// </summary>
    [Header("References")]
    [SerializeField] private EngineController engineController;
    [SerializeField] private EngineUIController uiController;
    [SerializeField] private UIDocument uiDocument;

    /// <summary>
    /// These values are copied into the DebugCaptureEngine once, in Start. After that, only the
    /// sample rate can change, through the window's slider.
    /// </summary>
    [Header("Capture Settings")]
    [Tooltip("Samples per second (10 = one sample every 0.1s)")]
    [Range(0.5f, 30f)] public float samplesPerSecond = 10f;
    [Tooltip("Output file base name (timestamp + .tsv appended, written to project root)")]
    public string outputFileBaseName = "EngineDebugLog";
    public bool includeHeaderLegend = true;
    public bool includeSummaryStats = true;

    /// <summary>
    /// Null until the chord is first pressed; Update uses the null check to skip all UI work before
    /// that.
    /// </summary>
    private DevModeWindow    window;
    /// <summary>
    /// Created in Start rather than with the window, so captures can tick even if the panel is
    /// never opened.
    /// </summary>
    private DebugCaptureEngine capture;

    // Last auto-tune backup so the "Revert" button can undo a fill.
    private TunePayload lastBackup;
    /// <summary>
    /// The engine base that was current when lastBackup was taken. It is compared by reference so a
    /// backup is never applied to a different engine.
    /// </summary>
    private EngineBase  lastBackupBase;

    // Inspector refresh rate (10 Hz — calibration values, not animation)
    private const float INSPECTOR_HZ = 10f;
    /// <summary>
    /// Seconds since the last inspector refresh. It is reset to zero rather than reduced by the
    /// period, so any overshoot is dropped and the real rate runs slightly under 10 Hz.
    /// </summary>
    private float inspectorAccum;

    // V4 synth lookup for the afterfire debug rows
    private EngineSoundSynthV4 soundSynth;

    /// <summary>
    /// A missing reference only produces a warning; the component stays enabled and the capture
    /// engine is still constructed.
    /// </summary>
    private void Start()
    {
        if (engineController == null)
            Debug.LogWarning("[DevMode] EngineController not assigned — dev mode disabled.");
        if (uiDocument == null)
            Debug.LogWarning("[DevMode] UIDocument not assigned — dev mode disabled.");
        if (uiController == null)
            Debug.LogWarning("[DevMode] EngineUIController not assigned — tuning grids won't refresh after auto-tune.");

        // Copies the inspector capture settings into the capture engine, which also receives the
        // engine controller.
        capture = new DebugCaptureEngine(engineController)
        {
            samplesPerSecond     = samplesPerSecond,
            outputFileBaseName   = outputFileBaseName,
            includeHeaderLegend  = includeHeaderLegend,
            includeSummaryStats  = includeSummaryStats
        };
    }

    private void Update()
    {
        // Chord: Control + Alt + Shift + B
        bool ctrl  = Input.GetKey(KeyCode.LeftControl)  || Input.GetKey(KeyCode.RightControl);
        // Only B uses GetKeyDown, so holding the modifiers and pressing B toggles once per press
        // rather than every frame.
        bool alt   = Input.GetKey(KeyCode.LeftAlt)      || Input.GetKey(KeyCode.RightAlt);
        bool shift = Input.GetKey(KeyCode.LeftShift)    || Input.GetKey(KeyCode.RightShift);
        if (ctrl && alt && shift && Input.GetKeyDown(KeyCode.B))
            ToggleWindow();

        // Capture tick runs regardless of window visibility — editor-grade dumps
        // shouldn't depend on whether the player has the panel open
        capture?.Tick(Time.time);

        // Nothing below runs until the window exists and is displayed.
        if (window == null || window.style.display == DisplayStyle.None) return;

        UpdateCaptureSection();

        // A collapsed window still updates its capture status line above, but skips the costlier
        // inspector refresh.
        if (window.Collapsed) return;

        inspectorAccum += Time.deltaTime;
        // At 60 fps (about 0.0167 s per frame), the accumulator crosses 0.1 s roughly every sixth
        // frame.
        if (inspectorAccum >= 1f / INSPECTOR_HZ)
        {
            inspectorAccum = 0f;
            RefreshInspector();
            RefreshAutoTuneButtons();
        }
    }

    /// <summary>
    /// Stops and saves an active capture when the component is disabled, so its samples are written
    /// instead of lost.
    /// </summary>
    private void OnDisable()
    {
        // Ensure captures finalize cleanly if scene unloads mid-capture
        if (capture != null && capture.IsCapturing)
            capture.StopCaptureAndSave();
    }

    private void ToggleWindow()
    {
        // Without both required references, the chord does nothing.
        if (engineController == null || uiDocument == null) return;

        if (window == null)
        {
            BuildWindow();
            Debug.Log("[DevMode] Developer mode opened");
        }
        else
        {
            // The second press hides the window by setting display to None; it is not destroyed,
            // so its rows and handlers persist.
            bool hidden = window.style.display == DisplayStyle.None;
            window.style.display = hidden ? DisplayStyle.Flex : DisplayStyle.None;
            // Re-shown windows are raised above other root elements that may have been added
            // since.
            if (hidden) window.BringToFront();
        }
    }

    /// <summary>
    /// Runs once per controller. The close button only hides the window, so the event handlers
    /// registered here are never registered twice.
    /// </summary>
    private void BuildWindow()
    {
        window = new DevModeWindow();
        window.OnCloseRequested += () =>
            window.style.display = DisplayStyle.None;

        BuildInspectorRows();

        // Auto-tune buttons
        window.fillVeBtn.clicked += () => RunFill("VE", AutoTuner.FillVE);
        window.fillLambdaBtn.clicked += () => RunFill("Lambda", AutoTuner.FillLambda);
        window.fillSparkBtn.clicked += () => RunFill("Spark", AutoTuner.FillSpark);
        window.fillEnrichBtn.clicked += RunFillEnrichment;
        window.fillAllBtn.clicked += RunFillAll;
        window.revertBtn.clicked += RevertTune;
        window.nudgeBtn.clicked += NudgeVE;

        // The knock margin is read from this slider at the moment a fill runs; the callback here
        // only updates its label.
        window.knockMarginSlider.RegisterValueChangedCallback(evt =>
            window.knockMarginValueLabel.text = $"{evt.newValue:F1}°");

        // Seeds the slider from the capture engine, so the window opens showing the rate set in
        // the inspector.
        window.rateSlider.value = capture.samplesPerSecond;
        window.rateValueLabel.text = $"{capture.samplesPerSecond:F1}/s";
        window.rateSlider.RegisterValueChangedCallback(evt =>
        {
            capture.samplesPerSecond = evt.newValue;
            window.rateValueLabel.text = $"{evt.newValue:F1}/s";
        });
        window.captureBtn.clicked += ToggleCapture;

        // Add to uiDocument root and bring to front
        uiDocument.rootVisualElement.Add(window);
        // Raised after being added, so it draws over the existing UI on the same document.
        window.BringToFront();
    }

    /// <summary>
    /// Each key registered here must match the key passed to SetTruthValue in the refresh methods.
    /// Groups and rows appear in the order they are added.
    /// </summary>
    private void BuildInspectorRows()
    {
        window.AddTruthGroup("OPERATING POINT");
        window.AddTruthRow("op.rpm", "RPM / MAP");
        window.AddTruthRow("op.load", "Load / Throttle");
        window.AddTruthRow("op.temp", "IAT / ECT");
        window.AddTruthRow("op.state", "State");

        window.AddTruthGroup("VE / AIRFLOW");
        window.AddTruthRow("ve.cmp", "VE table vs truth");
        window.AddTruthRow("ve.err", "VE error");
        window.AddTruthRow("ve.air", "Air ECU vs physics");

        window.AddTruthGroup("LAMBDA / FUEL");
        window.AddTruthRow("l.tgt", "Target vs optimal");
        window.AddTruthRow("l.act", "Actual (sensor)");
        window.AddTruthRow("l.stft", "Fuel trim (STFT)");
        window.AddTruthRow("l.cl", "Closed loop");
        window.AddTruthRow("l.enr", "Enrichment ×");
        window.AddTruthRow("l.dfco", "DFCO");

        window.AddTruthGroup("SPARK / KNOCK");
        window.AddTruthRow("s.cmd", "Commanded vs MBT");
        window.AddTruthRow("s.lim", "Knock limit / margin");
        window.AddTruthRow("s.ret", "Knock retard");
        window.AddTruthRow("s.idx", "Knock raw / detected");

        window.AddTruthGroup("COMBUSTION");
        window.AddTruthRow("c.hlt", "Health");
        window.AddTruthRow("c.msf", "Misfire lean / rich");

        window.AddTruthGroup("REV LIMITER");
        window.AddTruthRow("rl.cfg", "Limit / band / cut");
        window.AddTruthRow("rl.cut", "Cutting");
        window.AddTruthRow("rl.duty", "Demand vs measured");
        window.AddTruthRow("rl.ep", "Last episode");

        // Afterfire
        window.AddTruthGroup("AFTERFIRE");
        window.AddTruthRow("af.hc", "Unburnt HC / free O2");
        window.AddTruthRow("af.cyc", "Dump / lateBurn / litHC");
        window.AddTruthRow("af.egt", "Gas / wall / flow");
        window.AddTruthRow("af.z0", "Z0 header");
        window.AddTruthRow("af.z1", "Z1 cat / mid-pipe");
        window.AddTruthRow("af.z2", "Z2 silencer");
        window.AddTruthRow("af.ign", "Ignitions/s / last E");

        // Torque reconciliation
        window.AddTruthGroup("TORQUE");
        window.AddTruthRow("t.ind", "Indicated");
        window.AddTruthRow("t.loss", "Losses F/P/A/V");
        window.AddTruthRow("t.out", "Gross / Net");
        window.AddTruthRow("t.pwr", "Power (gross)");
    }

    private void RefreshInspector()
    {
        var physics   = engineController.physics;
        var ecu       = engineController.ecu;
        var cfg       = ecu?.GetConfig();
        // Without physics, an ECU or its config there is nothing to compare, so every row keeps
        // its last value.
        if (physics == null || ecu == null || cfg == null) return;

        var thermal = engineController.thermalManager;
        // Without a thermal manager, IAT falls back to the config value and ECT to a fixed 90 °C.
        var iatC = thermal != null ? thermal.GetIAT_C() : cfg.iatCelsius;
        var ectC = thermal != null ? thermal.CoolantTemp_C : 90f;
        var petrol = ecu as PetrolECU;

        // Operating point
        float load = Mathf.Clamp01(physics.mapKPa / cfg.baroKPa);
        window.SetTruthValue("op.rpm", $"{physics.rpm:F0} rpm / {physics.mapKPa:F1} kPa");
        window.SetTruthValue("op.load", $"{load*100f:F0}% / {ecu.throttleCmd*100f:F0}%");
        window.SetTruthValue("op.temp", $"{iatC:F0}°C / {ectC:F0}°C");
        // Priority runs combustion, then cranking. Ignition on below 50 rpm is shown as STALLED;
        // everything else is OFF.
        string state = engineController.combustionEnabled ? "RUNNING"
                     : engineController.cranking           ? "CRANKING"
                     : engineController.ignitionOn && physics.rpm < 50f ? "STALLED" : "OFF";
        window.SetTruthValue("op.state", state,
            state == "RUNNING" ? DevSeverity.Ok : state == "STALLED" ? DevSeverity.Bad : DevSeverity.Neutral);

        // Below 400 rpm or without combustion, most rows are shown as Neutral, so cranking and
        // spin-down aren't flagged as errors.
        bool running = engineController.combustionEnabled && physics.rpm > 400f;

        // VE table vs truth
        float veTruth_percent = VECalculator.Calculate(cfg, physics.rpm, physics.mapKPa);
        // A missing or invalid VE table falls back to the truth value, which makes the error read
        // 0.
        float veTable_percent = cfg.veTable != null && cfg.veTable.IsValid()
            ? cfg.veTable.Sample(physics.rpm, physics.mapKPa) : veTruth_percent;
        // Relative error, guarded against truth of 1% or less. For example, table 82 against truth
        // 80 gives +2.5%, which is Ok; under 8% is Warn and beyond that is Bad.
        float veErr = veTruth_percent > 1f
            ? (veTable_percent - veTruth_percent) / veTruth_percent * 100f : 0f;
        window.SetTruthValue("ve.cmp", $"{veTable_percent:F1}% vs {veTruth_percent:F1}%");
        window.SetTruthValue("ve.err", $"{veErr:+0.0;-0.0}%",
            !running ? DevSeverity.Neutral
            : Mathf.Abs(veErr) < 3f  ? DevSeverity.Ok
            : Mathf.Abs(veErr) < 8f  ? DevSeverity.Warn
            : DevSeverity.Bad);

        window.SetTruthValue("ve.air", $"{ecu.air_mass_flow_kps * 1000f:F2} vs {physics.realAirMassFlow_kps * 1000f:F2} g/s");

        // Lambda
        float lamOpt = CombustionCalculator.OptimalLambda(cfg, physics.rpm, load);
        // Absolute lambda gap. For example, a 0.90 target against an optimum of 0.86 gives 0.04,
        // which falls in the Warn band of 0.03 to 0.08.
        float lamErr = Mathf.Abs(ecu.lambdaTarget - lamOpt);
        window.SetTruthValue("l.tgt", $"{ecu.lambdaTarget:F3} vs {lamOpt:F3}",
            !running ? DevSeverity.Neutral : lamErr < 0.03f ? DevSeverity.Ok : lamErr < 0.08f ? DevSeverity.Warn : DevSeverity.Bad);
        window.SetTruthValue("l.act", $"{physics.actualLambda:F3} ({physics.sensorLambda:F3})");
        float stftPct = ecu.shortTermFuelTrim * 100f;
        // Trim severity only applies in closed loop; in open loop the trim value is shown as
        // Neutral.
        window.SetTruthValue("l.stft", $"{stftPct:+0.0;-0.0}%",
            !ecu.closedLoopActive ? DevSeverity.Neutral
            : Mathf.Abs(stftPct) < 5f ? DevSeverity.Ok : Mathf.Abs(stftPct) < 12f ? DevSeverity.Warn : DevSeverity.Bad);
        // Petrol ECUs report their detailed closed-loop status; other ECUs only show Active or
        // Open loop.
        string cl = petrol != null ? petrol.closedLoopStatus.ToString()
                                   : (ecu.closedLoopActive ? "Active" : "Open loop");
        window.SetTruthValue("l.cl", cl, ecu.closedLoopActive ? DevSeverity.Ok : DevSeverity.Neutral);
        window.SetTruthValue("l.enr", $"{ecu.totalEnrichmentMultiplier:F3}",
            ecu.totalEnrichmentMultiplier > 1.05f ? DevSeverity.Warn : DevSeverity.Neutral);

        // DFCO — the countdown before the cut shows as pending while still fuelling
        var idleCtl = engineController.IdleControl;
        bool dfcoPend = idleCtl != null && idleCtl.DfcoPending;
        // Active cut is Warn, a pending countdown is Ok and off is Neutral.
        window.SetTruthValue("l.dfco", engineController.isDFCOActive
            ? "ACTIVE (fuel cut)"
            : dfcoPend ? $"pending {idleCtl.DfcoCountdown_s:F2}s (still fuelling)" : "off",
            engineController.isDFCOActive ? DevSeverity.Warn
                : dfcoPend ? DevSeverity.Ok : DevSeverity.Neutral);

        // Spark / knock
        if (petrol != null)
        {
            // MBT uses the physics residual fraction, and the knock limit uses the measured lambda
            // and temperatures, so both follow the live operating point.
            float mbtAdvance = CombustionCalculator.MBT(cfg, physics.rpm, load, physics.ResidualFraction);
            float limitNow   = KnockCalculator.CalculateLimit(
                cfg.compressionRatio, cfg.fuelOctaneRating, physics.mapKPa, cfg.baroKPa,
                physics.actualLambda, ectC, iatC, physics.rpm, cfg.bore_mm);
            // A positive margin means spark is below the knock limit. For example, a limit of 30°
            // with 27° commanded gives +3°, which is Warn; above 4° is Ok.
            float margin = limitNow - ecu.sparkDegBTDC;
            window.SetTruthValue("s.cmd", $"{ecu.sparkDegBTDC:F1}° vs {mbtAdvance:F1}°");
            window.SetTruthValue("s.lim", $"{limitNow:F1}° / {margin:+0.0;-0.0}°",
                !running ? DevSeverity.Neutral : margin > 4f ? DevSeverity.Ok : margin > 1f ? DevSeverity.Warn : DevSeverity.Bad);
            window.SetTruthValue("s.ret", $"{petrol.KnockRetard:F1}°",
                petrol.KnockRetard > 0.5f ? DevSeverity.Warn : DevSeverity.Neutral);
            window.SetTruthValue("s.idx", $"{petrol.RawKnockIndex:F2} / {petrol.KnockIndex:F2}",
                petrol.RawKnockIndex > 1f ? DevSeverity.Bad : petrol.RawKnockIndex > 0.3f ? DevSeverity.Warn : DevSeverity.Neutral);
        }
        else
        {
            // Any ECU that is not a PetrolECU gets these diesel labels.
            window.SetTruthValue("s.cmd", "n/a (diesel)");
            window.SetTruthValue("s.lim", "n/a");
            window.SetTruthValue("s.ret", "n/a");
            window.SetTruthValue("s.idx", "n/a");
        }

        // Combustion
        window.SetTruthValue("c.hlt", $"{physics.CombustionHealth:F2}",
            !running ? DevSeverity.Neutral
            : physics.CombustionHealth > 0.9f ? DevSeverity.Ok : physics.CombustionHealth > 0.6f ? DevSeverity.Warn : DevSeverity.Bad);
        // Severity follows the worse of the two values: above 0.3 is Bad and above 0.1 is Warn.
        float lean = physics.LeanMisfireSeverity, rich = physics.RichMisfireSeverity;
        window.SetTruthValue("c.msf", $"{lean:F2} / {rich:F2}",
            Mathf.Max(lean, rich) > 0.3f ? DevSeverity.Bad : Mathf.Max(lean, rich) > 0.1f ? DevSeverity.Warn : DevSeverity.Neutral);

        // Rev limiter — config truth + live telemetry
        bool softBand  = cfg.revLimiterSoftBandRPM >= 100f;
        string cutName = cfg.revLimiterCutMode == LimiterCutMode.Fuel ? "FUEL" : "SPARK";
        window.SetTruthValue("rl.cfg", $"{cfg.revLimiterRPM:F0} / {(softBand ? $"{cfg.revLimiterSoftBandRPM:F0} soft" : "hard")} / {cutName}");
        // Compares the commanded cut fraction with the measured cut duty. A gap under 0.25 is Ok;
        // with no cut commanded, the row is Neutral.
        float cutNow  = physics.RevLimiterCutFraction;
        float measuredDuty = physics.LimiterCutDuty;
        window.SetTruthValue("rl.cut", cutNow > 0f
                ? $"{cutName} — {physics.LimiterEngagedTime_s*1000f:F0}ms, min {physics.LimiterMinRPM:F0} rpm"
                : "off",
            cutNow > 0f ? DevSeverity.Warn : DevSeverity.Neutral);
        window.SetTruthValue("rl.duty", $"{cutNow:F2} vs {measuredDuty:F2}",
            cutNow <= 0f ? DevSeverity.Neutral
            : Mathf.Abs(measuredDuty - cutNow) < 0.25f ? DevSeverity.Ok : DevSeverity.Bad);
        // Shows the most recent completed limiter episode, or "none yet" while the count is zero.
        window.SetTruthValue("rl.ep", physics.LimiterEpisodeCount > 0
                ? $"#{physics.LimiterEpisodeCount}: {physics.LimiterLastDuration_s*1000f:F0}ms, " +
                  $"{physics.LimiterLastPeakRPM:F0}→{physics.LimiterLastReleaseRPM:F0} rpm, " +
                  $"duty {physics.LimiterLastDuty:F2}"
                : "none yet");

        // Torque reconciliation: a labeled physical breakdown
        window.SetTruthValue("t.ind", $"{physics.T_indicated:F1} Nm");
        window.SetTruthValue("t.loss",
            $"{physics.T_fric:F1} / {physics.T_pump:F1} / {physics.T_accessory:F1} / {physics.T_viscous:F1} Nm");
        window.SetTruthValue("t.out",
            $"{physics.T_engine_gross:F1} / {physics.T_net:F1} Nm");
        window.SetTruthValue("t.pwr", $"{physics.P_engine_gross_HP:F1} HP");

        // Afterfire: exhaust energy + per-zone truth
        UpdateAfterfireRows(physics);
    }

    /// <summary>
    /// Afterfire debug rows: exhaust gas energy, wall temperature, and the
    /// per-zone truth from the V4 synth's afterfire model.
    /// </summary>
    private void UpdateAfterfireRows(EnginePhysics physics)
    {
        // HC/O2 — shown unconditionally (truth from physics combustion math)
        window.SetTruthValue("af.hc",
            $"{physics.UnburntFuelRate_gps:F3} g/s HC · {physics.ExhaustO2Rate_gps:F2} g/s O2",
            physics.UnburntFuelRate_gps > 0.01f ? DevSeverity.Warn : DevSeverity.Neutral);
        window.SetTruthValue("af.cyc",
            $"dump {physics.MisfireDumpFraction:F2} · late {physics.LateBurnFraction:F2} · " +
            $"litHC {physics.LitUnburntFraction:F2}",
            DevSeverity.Neutral);

        // The synth is looked up lazily and the result cached. If none is found, the search
        // repeats on every refresh until one appears.
        if (soundSynth == null)
            soundSynth = UnityEngine.Object.FindFirstObjectByType<EngineSoundSynthV4>();

        // Without a synth, only the gas temperature is shown and the zone rows are blanked.
        if (soundSynth == null)
        {
            window.SetTruthValue("af.egt", $"{physics.ExhaustGasTemp_C:F0} °C gas (no synth)");
            window.SetTruthValue("af.z0", "-"); window.SetTruthValue("af.z1", "-");
            window.SetTruthValue("af.z2", "-"); window.SetTruthValue("af.ign", "-");
            return;
        }

        var thermal = engineController.thermalManager;
        // Without a thermal manager, wall temperature reads 0 °C.
        float wallC = thermal != null ? thermal.ExhaustTemp_C : 0f;
        // Exhaust volume flow: air mass flow at ~1.2 g/L, scaled by gas temperature over 293 K
        float volFlow = physics.realAirMassFlow_kps * 1000f / 1.2f
                      * ((physics.ExhaustGasTemp_C + 273f) / 293f);
        window.SetTruthValue("af.egt",
            $"{physics.ExhaustGasTemp_C:F0} / {wallC:F0} °C · {volFlow:F0} L/s",
            wallC > 350f ? DevSeverity.Ok : DevSeverity.Neutral);

        // Index 0 fills each row, and index 1 is appended by BankText only when its data is valid,
        // so single-bank engines show one reading.
        var d = soundSynth.GetAfterfireDebug(0);
        var b = soundSynth.GetAfterfireDebug(1);
        window.SetTruthValue("af.z0", ZoneText(d.fuel0_mg, d.o2_0_mg, d.temp0_C, d.flame0, d.valid)
                                      + BankText(b.valid, b.fuel0_mg, b.o2_0_mg, b.temp0_C, b.flame0));
        window.SetTruthValue("af.z1", ZoneText(d.fuel1_mg, d.o2_1_mg, d.temp1_C, d.flame1, d.valid)
                                      + BankText(b.valid, b.fuel1_mg, b.o2_1_mg, b.temp1_C, b.flame1));
        window.SetTruthValue("af.z2", ZoneText(d.fuel2_mg, d.o2_2_mg, d.temp2_C, d.flame2, d.valid)
                                      + BankText(b.valid, b.fuel2_mg, b.o2_2_mg, b.temp2_C, b.flame2));

        // The ignition rate sums both banks, and the energy shows the larger last value of the
        // two.
        float ignRate = d.ignitionsPerSec + b.ignitionsPerSec;
        window.SetTruthValue("af.ign",
            $"{ignRate:F1} /s · last {Mathf.Max(d.lastEnergy_mg, b.lastEnergy_mg):F1} mg",
            ignRate > 0.5f ? DevSeverity.Warn : DevSeverity.Neutral);
    }

    /// <summary>
    /// Returns a dash when the bank's afterfire data isn't valid.
    /// </summary>
    private static string ZoneText(float f, float o2, float t, float flame, bool valid)
        => valid ? $"{f:F1} mg · {o2:F0} O2 · {t:F0} °C · fl {flame:F2}" : "-";

    /// <summary>Bank-2 line appended to the af.z rows on multi-bank engines.</summary>
    private static string BankText(bool valid, float f, float o2, float t, float flame)
        => valid ? $"  |  {f:F1} mg · {o2:F0} O2 · {t:F0} °C · fl {flame:F2}" : "";

    /// <summary>
    /// Lambda, spark and nudge need a PetrolECU, while VE, enrichment and fill-all need only a
    /// config. States update on the 10 Hz tick, not instantly.
    /// </summary>
    private void RefreshAutoTuneButtons()
    {
        var ecu = engineController.ecu;
        var cfg = ecu?.GetConfig();
        bool petrol = ecu is PetrolECU;
        window.fillLambdaBtn.SetEnabled(petrol);
        window.fillSparkBtn.SetEnabled(petrol);
        window.fillAllBtn.SetEnabled(cfg != null);   // VE + enrichment apply to any propulsion
        window.fillVeBtn.SetEnabled(cfg != null);
        window.fillEnrichBtn.SetEnabled(cfg != null);
        // Nudging needs a closed-loop trim to read from.
        window.nudgeBtn.SetEnabled(petrol && ecu.closedLoopActive);

        // Discard stale backup if the engine base changed since the fill
        if (lastBackup != null)
        {
            // If the engine base has been swapped since the fill, the backup no longer matches the
            // loaded tables and is dropped.
            var currentBase = engineController.engineManager?.engineBase;
            if (currentBase != lastBackupBase)
            {
                lastBackup = null;
                lastBackupBase = null;
                window.revertBtn.SetEnabled(false);
                window.autoTuneStatus.text = "Backup discarded (engine base changed).";
            }
        }
    }

    /// <summary>
    /// Called before each fill, so only the state before the most recent fill is kept. If
    /// CaptureTune returns null, Revert stays disabled.
    /// </summary>
    private void BackupTune()
    {
        lastBackup = engineController.CaptureTune();
        lastBackupBase = engineController.engineManager != null
            ? engineController.engineManager.engineBase : null;
        window.revertBtn.SetEnabled(lastBackup != null);
    }

    private void RunFillAll()
    {
        var ecu = engineController.ecu;
        var cfg = ecu?.GetConfig();
        if (cfg == null) return;

        // Options start from the config's defaults; only the knock margin is taken from the
        // slider.
        var opts = AutoTuner.Options.DefaultsFor(cfg);
        opts.knockMargin_deg = window.knockMarginSlider.value;

        // The backup must come before any table is written, or Revert would restore the filled
        // state.
        BackupTune();

        // VE is propulsion-agnostic truth; lambda/spark are petrol strategy and are
        // skipped on diesel ECUs
        bool petrol = ecu is PetrolECU;
        // Petrol runs the full multi-table fill; other ECUs fill VE only.
        if (petrol) AutoTuner.FillAll(cfg, opts);
        else        AutoTuner.FillVE(cfg, opts);

        // Enrichment curves
        AutoTuner.FillEnrichment(engineController.EngineControl, cfg);

        (ecu as PetrolECU)?.ResetAdaptations();
        // Trims are reset before the grids refresh, so adaptations learned against the old tables
        // aren't applied to the new ones.
        uiController?.RefreshTuningGrids();

        string what = petrol ? "all 3 tables + enrichment" : "VE + enrichment (diesel: lambda/spark skipped)";
        window.autoTuneStatus.text = "Optimized " + what + " · trims reset · backup held.";
        Debug.Log($"[DevMode] Auto-tune: {what} (knock margin {opts.knockMargin_deg:F1}°)");
    }

    /// <summary>
    /// Fills a single table with the given AutoTuner method. Only the button's enabled state stops
    /// the lambda or spark fills from running on a non-petrol ECU.
    /// </summary>
    private void RunFill(string what, System.Action<EngineConfig, AutoTuner.Options> fill)
    {
        var cfg = engineController.ecu?.GetConfig();
        if (cfg == null) return;

        var opts = AutoTuner.Options.DefaultsFor(cfg);
        opts.knockMargin_deg = window.knockMarginSlider.value;

        BackupTune();
        fill(cfg, opts);
        (engineController.ecu as PetrolECU)?.ResetAdaptations();
        uiController?.RefreshTuningGrids();

        window.autoTuneStatus.text = $"Filled {what} from physics truth · trims reset · backup held.";
        Debug.Log($"[DevMode] Auto-tune: filled {what} (knock margin {opts.knockMargin_deg:F1}°)");
    }

    private void RunFillEnrichment()
    {
        var cfg = engineController.ecu?.GetConfig();
        // Enrichment needs the engine control object as well as the config.
        if (cfg == null || engineController.EngineControl == null) return;

        BackupTune();
        AutoTuner.FillEnrichment(engineController.EngineControl, cfg);
        (engineController.ecu as PetrolECU)?.ResetAdaptations();
        uiController?.RefreshTuningGrids();

        window.autoTuneStatus.text = "Enrichment curves reset to physics-calibrated defaults · backup held.";
        Debug.Log("[DevMode] Auto-tune: enrichment curves reset to physics defaults");
    }

    /// <summary>
    /// Provides one level of undo. The backup is cleared after it is applied, so a second Revert
    /// does nothing until the next fill.
    /// </summary>
    private void RevertTune()
    {
        if (lastBackup == null) return;

        // Scope guard: backup must belong to the current engine base to avoid
        // cross-engine table leak
        var currentBase = engineController.engineManager?.engineBase;
        // Returns silently on a mismatch; RefreshAutoTuneButtons discards such a backup on its
        // next tick.
        if (currentBase != lastBackupBase) return;

        engineController.ApplyTune(lastBackup);
        lastBackup = null;
        lastBackupBase = null;
        window.revertBtn.SetEnabled(false);
        (engineController.ecu as PetrolECU)?.ResetAdaptations();
        uiController?.RefreshTuningGrids();
        window.autoTuneStatus.text = "Reverted calibration to pre-fill state.";
    }

    private void NudgeVE()
    {
        var physics = engineController.physics;
        var ecu = engineController.ecu;
        var cfg = ecu?.GetConfig();
        // The pattern match also binds petrol, and the nudge runs only in closed loop, where the
        // trim reflects a real fuelling error.
        if (physics == null || cfg == null || ecu is not PetrolECU petrol || !petrol.closedLoopActive) return;

        float trim = petrol.shortTermFuelTrim;
        // The trim is passed as a fraction, e.g. +0.06 for a 6% rich correction. It adjusts the VE
        // cells around the current rpm and MAP.
        AutoTuner.NudgeVEFromTrim(cfg, physics.rpm, physics.mapKPa, trim);
        // Resetting after the nudge keeps the same correction from being held in both the table
        // and the trim.
        petrol.ResetAdaptations();
        uiController?.RefreshTuningGrids();
        window.autoTuneStatus.text =
            $"Nudged VE cells at {physics.rpm:F0} rpm / {physics.mapKPa:F0} kPa by {trim*100f:+0.0;-0.0}% · trim reset.";
    }

    private void ToggleCapture()
    {
        if (capture == null) return;
        // The button's label and danger style follow the capture state, so it acts as a toggle.
        if (!capture.IsCapturing)
        {
            capture.StartCapture();
            window.captureBtn.text = "STOP CAPTURE";
            window.captureBtn.AddToClassList("dev-btn--danger");
            window.capturePath.text = "";
        }
        else
        {
            var path = capture.StopCaptureAndSave();
            window.captureBtn.text = "START CAPTURE";
            window.captureBtn.RemoveFromClassList("dev-btn--danger");
            // A null path from StopCaptureAndSave is shown as a write failure.
            window.capturePath.text = path ?? "Write failed — see console.";
        }
    }

    private void UpdateCaptureSection()
    {
        if (capture == null) return;
        window.captureStatus.text = capture.LastStatus;
        // The sample count is shown only while recording; the status line shows the capture
        // engine's last status.
        window.captureSamples.text = capture.IsCapturing ? $"{capture.SampleCount} samples" : "";
    }
}
