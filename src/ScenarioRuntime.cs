using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

/// <summary>
/// Drives one scenario: places the player in it, shows the overlay, evaluates the
/// current step's goals every frame, fails on damage or a bad call, and advances.
///
/// Disables itself on wake unless ScenarioSession.Active, so free play never runs
/// any of this.
/// </summary>
public class ScenarioRuntime : MonoBehaviour
{
    [Header("References (auto-discovered if left empty)")]
    [SerializeField] private EngineController    engineController;
    [SerializeField] private EngineManager       engineManager;
    [SerializeField] private TuneManager         tuneManager;
    [SerializeField] private EngineUIController  uiController;
    [SerializeField] private SetupPageController setupPage;

    [Header("Timing")]
    [Tooltip("Delay between a goal latching and auto-advance firing.")]
    [SerializeField] private float autoAdvanceDelay = 1.2f;
    [Tooltip("Give up on auto-start after this long and let the player do it.")]
    [SerializeField] private float autoStartTimeout = 8f;

    public const string MenuSceneName     = "MainMenu";
    public const string FreeTuneSceneName = "FreeTune";

    // ─── State ─────────────────────────────────────────────────────
    private ScenarioDefinition      _def;
    private ScenarioContext         _ctx;
    private ScenarioOverlay         _overlay;
    private readonly ScenarioGoalEvaluator _eval = new ScenarioGoalEvaluator();

    /// <summary>True once ApplyScenario() has run for the first time.</summary>
    private bool _applied = false;
    private bool _completed = false;

    /// <summary>Index into def.steps.</summary>
    private int _stepIndex = 0;
    private float _timeOnStep = 0f;
    private float _goalMetTimer = 0f;
    private bool _goalMet = false;
    private bool _failed = false;

    // Player settings that scenarios override, restored on exit.
    private float _savedWarmupScale, _savedDamageScale;
    private bool _settingsSaved = false;

    // Auto-start state
    private enum AutoStart { NotRequested, Priming, Cranking, Settling, Done }
    private AutoStart _autoStart = AutoStart.NotRequested;
    private float _autoStartTimer = 0f;

    private void Awake()
    {
        if (engineController == null) engineController = FindFirstObjectByType<EngineController>();
        if (engineManager    == null) engineManager    = FindFirstObjectByType<EngineManager>();
        if (tuneManager      == null) tuneManager      = FindFirstObjectByType<TuneManager>();
        if (uiController     == null) uiController     = FindFirstObjectByType<EngineUIController>();
        if (setupPage        == null) setupPage        = FindFirstObjectByType<SetupPageController>();

        // References are found before this check, but free play turns the component off and
        // nothing else here runs.
        if (!ScenarioSession.Active) { enabled = false; return; }

        _def = ScenarioSession.Resolve();
        // An unusable definition ends the session so later scenes don't think a scenario is still
        // active.
        if (_def == null || !_def.IsValid) { ScenarioSession.End(); enabled = false; return; }

        _ctx = new ScenarioContext
        {
            engine = engineController,
            engineManager = engineManager,
            tuneManager = tuneManager,
            ui = uiController,
            setupPage = setupPage
        };

        // A remembered step index is clamped into range in case it outlives a change to the step
        // list.
        _stepIndex = Mathf.Clamp(ScenarioSession.PendingStepIndex, 0, _def.steps.Count - 1);

        // Progress saves go to the tuner's main working file, so a scenario left
        // running must not write them — that would clobber their real tune.
        if (tuneManager != null) tuneManager.SuppressWorkingTuneSave = true;

        _savedWarmupScale = GameSettings.WarmupTimeScale;
        _savedDamageScale = GameSettings.DamageTimeScale;
        // Saved before any scenario setup can change these settings; RestorePlayerSettings relies
        // on this flag to restore them only once.
        _settingsSaved = true;
    }

    private void OnDisable()
    {
        // Disabling restores settings even on a scene load that bypasses ExitScenario.
        RestorePlayerSettings();
        if (_overlay != null) { _overlay.RemoveFromHierarchy(); _overlay = null; }
    }

    private void Update()
    {
        if (_def == null || _ctx == null || !_ctx.IsValid) return;

        EnsureOverlay();
        if (_overlay != null) _overlay.Tick();

        if (!_applied)
        {
            // The startup tune loads on its own schedule. Wait for it rather than
            // racing it and losing.
            if (tuneManager != null && !tuneManager.StartupDefaultApplied) return;

            ApplyScenario();
            // resetProgress clears any completion flag left set from before.
            GoToStep(_stepIndex, resetProgress: true);
            _applied = true;
            return;
        }

        float dt = Time.deltaTime;
        TickAutoStart(dt);
        TickStep(dt);
    }

    // ─── Overlay ───────────────────────────────────────────────────

    private void EnsureOverlay()
    {
        if (_overlay != null) return;
        if (uiController == null) return;
        VisualElement root = uiController.UIRoot;
        if (root == null) return;

        _overlay = new ScenarioOverlay();
        _overlay.Bind(root);
        _overlay.OnNext += HandleNext;
        _overlay.OnPrev += HandlePrev;
        _overlay.OnReset += HandleReset;
        _overlay.OnExit += HandleExit;
        root.Add(_overlay);
        _overlay.BringToFront();
        // The overlay may be built later than GoToStep, so it is filled in here as soon as it
        // exists.
        RefreshOverlayStep();
    }

    private void RefreshOverlayStep()
    {
        if (_overlay == null || _def == null) return;
        ScenarioCatalog cat = ScenarioSession.Catalog;
        // A scenario missing from the catalog gives -1, shown as index 0.
        int scenarioIndex = cat != null ? cat.IndexOf(_def.scenarioId) : 0;
        int scenarioCount = cat != null ? cat.Count : 1;
        _overlay.SetStep(_def.displayName, Mathf.Max(0, scenarioIndex), scenarioCount,
                         _stepIndex, _def.steps.Count, CurrentStep);
    }

    // ─── Setup ─────────────────────────────────────────────────────

    private void ApplyScenario()
    {
        ApplyTuneFile();

        // ResetToSafeState rather than a bare shutdown, so a scenario does not
        // inherit what the previous one did to the engine.
        engineController.ResetToSafeState();
        engineController.driverDemand = 0f;
        engineController.SetCranking(false);
        engineController.SetClutch(false);

        // Keep the throttle slider in step with the zeroed driver demand.
        if (uiController != null) uiController.SyncThrottleSlider();
        // Damage is reset and then initialized again so every component starts at full health.
        if (_ctx.Damage != null) { _ctx.Damage.Reset(); _ctx.Damage.Initialize(); }
        if (_ctx.Thermal != null) _ctx.Thermal.ResetToAmbient();
        if (_ctx.Dyno != null) _ctx.Dyno.Reset();
        if (_ctx.Drive != null && _ctx.Drive.clutch != null) _ctx.Drive.clutch.Reset();
        if (_ctx.Petrol != null) _ctx.Petrol.ResetAdaptations();

        // Setup runs AFTER the tune load and the engine reset, so it wins on any
        // conflict — and a conflict is a scenario authoring error anyway.
        if (_def.setup != null)
            for (int i = 0; i < _def.setup.Count; i++)
                ScenarioStateApplier.Apply(_ctx, _def.setup[i]);

        // Grids are refreshed after setup so the UI shows the values setup applied, not the loaded
        // tune's.
        if (uiController != null) { uiController.RefreshTuningGrids(); uiController.HidePages(); }

        // Clears the baseline too, so a RESET makes the next pull the new power baseline.
        _eval.ResetAll();
        _autoStart = _def.autoStartEngine ? AutoStart.Priming : AutoStart.NotRequested;
        _autoStartTimer = 0f;
    }

    /// <summary>
    /// Parses the scenario's embedded tune file and hands it to the TuneManager
    /// as a full build.
    /// </summary>
    private void ApplyTuneFile()
    {
        if (_def.tuneFile == null || tuneManager == null) return;
        TuneFile tf = null;
        try { tf = JsonUtility.FromJson<TuneFile>(_def.tuneFile.text); }
        catch (Exception e)
        {
            Debug.LogWarning("[Scenario] Could not parse tune '" + _def.tuneFile.name + "': " + e.Message);
            return;
        }
        if (tf == null) { Debug.LogWarning("[Scenario] Tune '" + _def.tuneFile.name + "' parsed to null — skipping."); return; }
        // A failed load is only logged; the scenario still runs on whatever tune is loaded.
        TuneManager.LoadResult r = tuneManager.ApplyLoadedFile(tf, TuneManager.LoadMode.FullBuild);
        if (r != null && !r.success)
            Debug.LogWarning("[Scenario] Tune load failed: " + r.error);
    }

    // ─── Auto-start ────────────────────────────────────────────────
    // Drives the ordinary ignition-then-crank path, so the car arrives by the same
    // route the player would take and the first goal is judged on a running engine.
    private void TickAutoStart(float dt)
    {
        if (_autoStart == AutoStart.NotRequested || _autoStart == AutoStart.Done) return;
        _autoStartTimer += dt;
        EnginePhysics p = _ctx.Physics;

        switch (_autoStart)
        {
            case AutoStart.Priming:
                // Ignition is asserted every frame of priming; cranking begins after just over a
                // second.
                engineController.SetIgnition(true);
                SetAutoStartStatus();
                if (_autoStartTimer > 1.0f)
                {
                    engineController.SetCranking(true);
                    _autoStart = AutoStart.Cranking; _autoStartTimer = 0f;
                }
                break;

            case AutoStart.Cranking:
                SetAutoStartStatus();
                if (p != null && p.EngineCaught)
                {
                    engineController.SetCranking(false);
                    _autoStart = AutoStart.Settling; _autoStartTimer = 0f;
                }
                else if (_autoStartTimer > autoStartTimeout)
                {
                    engineController.SetCranking(false);
                    _autoStart = AutoStart.Done;
                    if (_overlay != null) _overlay.ClearStatus();
                    Debug.LogWarning("[Scenario] Auto-start timed out — leaving the engine to the player.");
                }
                break;

            case AutoStart.Settling:
                // Let idle wobble flatten out before the stability clock starts —
                // otherwise a step that needs RPM steady for N seconds can fail on the
                // engine's own noise.
                if (_autoStartTimer > 1.5f)
                {
                    _autoStart = AutoStart.Done;
                    if (_overlay != null) _overlay.ClearStatus();
                    // The step clock restarts so hint delay and time limits count from a running
                    // engine.
                    _timeOnStep = 0f;
                }
                break;
        }
    }

    private void SetAutoStartStatus()
    {
        if (_overlay != null) _overlay.SetStatus("STARTING ENGINE…", false);
    }

    private bool AutoStartBusy =>
        _autoStart == AutoStart.Priming || _autoStart == AutoStart.Cranking || _autoStart == AutoStart.Settling;

    // ─── Step evaluation ───────────────────────────────────────────

    private ScenarioStep CurrentStep =>
        (_def != null && _stepIndex >= 0 && _stepIndex < _def.steps.Count) ? _def.steps[_stepIndex] : null;

    private void TickStep(float dt)
    {
        // Goals and failures are not judged while auto-start is driving the controls.
        if (_completed || AutoStartBusy) return;
        ScenarioStep step = CurrentStep;
        if (step == null) return;

        _timeOnStep += dt;

        bool met = _eval.Evaluate(step, _ctx, dt);

        if (met && !_goalMet)
        {
            _goalMet = true;
            _goalMetTimer = 0f;
            // Success clears a failure banner, so a step can recover after failing.
            _failed = false;
            if (_overlay != null)
            {
                _overlay.SetGoalMet(true);
                _overlay.SetStatus(BuildSuccessLine(step), false);
            }
        }
        else if (!met && _goalMet)
        {
            // The condition broke after it briefly held. Re-arm rather than leaving
            // a green banner up.
            _goalMet = false;
            if (_overlay != null) { _overlay.SetGoalMet(false); _overlay.ClearStatus(); }
        }

        if (_goalMet)
        {
            _goalMetTimer += dt;
            // With autoAdvance off, the step stays met until the player presses NEXT.
            if (step.autoAdvance && _goalMetTimer >= autoAdvanceDelay) Advance();
            return;
        }

        // Failure is only judged while you have NOT succeeded. Evaluated after the
        // goal so a step that passes on the same frame wins.
        if (!_failed && _eval.CheckFailure(step, _ctx, _timeOnStep))
        {
            _failed = true;
            if (_overlay != null) _overlay.SetStatus(BuildFailureLine(step), true);
        }

        // A shown failure suppresses the hint; failure is latched until the step changes.
        if (!_failed && !string.IsNullOrEmpty(step.hint) && _timeOnStep >= step.hintDelay && _overlay != null)
            _overlay.SetHint(step.hint);
    }

    private string BuildSuccessLine(ScenarioStep step)
    {
        if (_eval.BestPeakHpThisStep > 1f)
            return "DONE — peak " + DisplayUnits.Format(UnitQuantity.Power, _eval.BestPeakHpThisStep * 0.7457f, UnitFormat.Coarse) + ".";
        return step.autoAdvance ? "DONE" : "DONE — hit NEXT.";
    }

    private static string BuildFailureLine(ScenarioStep step)
    {
        if (step.failure != null && !string.IsNullOrEmpty(step.failure.message)) return step.failure.message;
        if (step.failure == null) return "That did not go well. Hit RESET.";
        switch (step.failure.kind)
        {
            case FailureKind.Stalled:          return "It stalled. Hit RESET and try again.";
            case FailureKind.Seized:           return "You seized it. Hit RESET — that is what it is for.";
            case FailureKind.ComponentFailed:  return "You broke the " + step.failure.key + ". Hit RESET.";
            case FailureKind.TimeExceeded:     return "Stuck? Try the hint, or hit RESET.";
            default:                           return "That did not go well. Hit RESET.";
        }
    }

    // ─── Navigation ────────────────────────────────────────────────

    private void GoToStep(int index, bool resetProgress = false)
    {
        if (_def == null || _def.steps.Count == 0) return;
        _stepIndex  = Mathf.Clamp(index, 0, _def.steps.Count - 1);
        _timeOnStep = 0f;
        _goalMet    = false;
        _goalMetTimer = 0f;
        _failed     = false;
        _eval.BeginStep(CurrentStep);
        // Stored in the session so a scene reload resumes on this step.
        ScenarioSession.RememberStep(_stepIndex);
        RefreshOverlayStep();
        if (resetProgress) _completed = false;
    }

    private void Advance()
    {
        // Advancing from the last step completes instead of clamping back onto it.
        if (_stepIndex >= _def.steps.Count - 1) { CompleteScenario(); return; }
        GoToStep(_stepIndex + 1);
    }

    private void CompleteScenario()
    {
        _completed = true;
        ScenarioSession.MarkComplete(_def.scenarioId);
        // Completion is recorded even when no overlay exists to show it.
        if (_overlay == null) return;

        ScenarioDefinition next = NextScenario();
        _overlay.SetGoalMet(true);
        _overlay.SetStatus(next != null
            ? "SCENARIO COMPLETE — up next: \"" + next.displayName + "\"."
            : "SCENARIO COMPLETE — that was the last one.", false);
        _overlay.ShowPrimaryAction(next != null ? "NEXT SCENARIO" : "BACK TO MENU");

        // In demo mode, finishing the last scenario presents the hand-off panel
        // rather than leaving the player on a dead end.
        if (next == null && DemoMode.IsActive) ShowDemoSupport();
    }

    /// <summary>
    /// End-of-demo hand-off panel, shown over the scenario UI. Its action lands the
    /// player in the free tune scene.
    /// </summary>
    private void ShowDemoSupport()
    {
        DemoSupportPanel.Show(uiController != null ? uiController.UIRoot : null,
            () => ExitScenario(FreeTuneSceneName));
    }

    private ScenarioDefinition NextScenario()
    {
        ScenarioCatalog cat = ScenarioSession.Catalog;
        if (cat == null) return null;
        int i = cat.IndexOf(_def.scenarioId);
        if (i < 0 || i + 1 >= cat.Count) return null;
        return cat.Get(i + 1);
    }

    // ─── Overlay callbacks ─────────────────────────────────────────

    private void HandleNext()
    {
        if (_completed)
        {
            ScenarioDefinition next = NextScenario();
            if (next != null)
            {
                // A fresh session and a scene reload rather than mutating this one,
                // because a scenario carries a ScenarioContext wired to a live scene.
                ScenarioSession.Begin(next, 0);
                // Reloading the active scene makes Awake pick up the new session from step 0.
                SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
            }
            else HandleExit();
            return;
        }
        Advance();
    }

    private void HandlePrev()
    {
        _completed = false;
        // GoToStep clamps, so PREV on the first step stays on it and restarts it.
        GoToStep(_stepIndex - 1);
    }

    private void HandleReset()
    {
        // RESET returns to the nearest checkpoint, not to the true start of the
        // scenario — a player who has re-run eight steps to reach step nine wants to
        // land back at nine.
        int checkpoint = NearestCheckpointAtOrBefore(_stepIndex);
        ApplyScenario();
        GoToStep(checkpoint, resetProgress: true);
    }

    private int NearestCheckpointAtOrBefore(int index)
    {
        // Step 0 is never checked; it is the fallback whether or not it is marked.
        for (int i = Mathf.Min(index, _def.steps.Count - 1); i > 0; i--)
            if (_def.steps[i].isCheckpoint) return i;
        return 0;
    }

    private void HandleExit()
    {
        // In demo mode, leaving after the last scenario shows the hand-off panel
        // instead of returning to the main menu.
        if (DemoMode.IsActive && _completed && NextScenario() == null)
        {
            ShowDemoSupport();
            return;
        }
        ExitScenario(MenuSceneName);
    }

    private void ExitScenario(string scene)
    {
        ScenarioSession.End();
        RestorePlayerSettings();
        // Saves are re-enabled only on a deliberate exit; a reload within scenarios keeps them
        // off.
        if (tuneManager != null) tuneManager.SuppressWorkingTuneSave = false;
        // The session ends before loading so the next scene's runtime disables itself.
        SceneManager.LoadScene(scene);
    }

    private void RestorePlayerSettings()
    {
        if (!_settingsSaved) return;
        GameSettings.WarmupTimeScale = _savedWarmupScale;
        GameSettings.DamageTimeScale = _savedDamageScale;
        _settingsSaved = false;
    }
}
