/*
 * Exercises guided scenarios in two ways. The first half drives them like a player: Picked goes
 * through the menu and picker, commands click the overlay, and Overlay reads the overlay's text
 * back out of a dump. The second half builds ScenarioGoalEvaluator, ScenarioStep and
 * ScenarioContext by hand against a loaded FreeTune scene, feeding time deltas either directly or
 * frame by frame through Run. Evaluator state (hold timers, the pull recorder, the baseline)
 * carries over between Evaluate calls until BeginStep is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// Guided scenarios: the catalog in the picker, the runtime stepping through goals, failures and
/// RESET, setup ops, completion and the demo's end panel; then the goal evaluator's rules.
/// </summary>
public class ScenarioTests
{
    /// <summary>
    /// Makes a Game only when none is passed, so a case can reuse a game it has already steered. It
    /// then goes main menu, scenario picker, the named entry, and waits half a second for the
    /// scenario's scene to come up.
    /// </summary>
    private static Game Picked(string name, Game game = null)
    {
        game ??= new Game();
        game.Do("click MAIN MENU", "click SCENARIOS", "click " + name, "wait 0.5");
        return game;
    }

    /// <summary>The scenario overlay's part of a full dump.</summary>
    private static string Overlay(Game game)
    {
        // Keeps everything from the first "ScenarioOverlay" onward, compared ordinally. With no
        // overlay it returns an empty string, so Contains checks fail and DoesNotContain checks
        // pass.
        string dump = game.Do("dump");
        int at = dump.IndexOf("ScenarioOverlay", StringComparison.Ordinal);
        return at < 0 ? "" : dump.Substring(at);
    }

    /// <summary>
    /// Ignition on, a half-second pause, then the crank held for 1.2 s before release. These
    /// timings differ from ScreenTests.StartEngine.
    /// </summary>
    private static void StartEngine(Game game) =>
        game.Do("click ignition-button", "wait 0.5", "pointer crank-button down 5 5", "wait 1.2", "pointer crank-button up 5 5");

    // ─── Jobs ───────────────────────────────────────────────────────

    [Fact]
    public void PickingAScenarioShowsItsFirstStep()
    {
        // The header pairs the scenario's place in the catalog with its name. FIRST PULL later
        // shows 2/2.
        using var game = Picked("FIRST START");
        string overlay = Overlay(game);
        Assert.Contains("\"1/2  ·  FIRST START\"", overlay);
        Assert.Contains("\"STEP 1 / 4\"", overlay);
        Assert.Contains("Button \"GOT IT\"", overlay);
    }

    [Fact]
    public void FirstStartStepsPassOnTheirGoals()
    {
        using var game = Picked("FIRST START");
        // Each step is passed by its own action: GOT IT for step 1, ignition for step 2, a
        // two-second crank for step 3, and five seconds of running for step 4, after which the
        // completion names the next scenario.
        game.Do("click GOT IT");
        Assert.Contains("\"STEP 2 / 4\"", Overlay(game));
        game.Do("click ignition-button", "wait 1.5");
        Assert.Contains("\"STEP 3 / 4\"", Overlay(game));
        game.Do("pointer crank-button down 5 5", "wait 2", "pointer crank-button up 5 5", "wait 1");
        Assert.Contains("\"STEP 4 / 4\"", Overlay(game));
        game.Do("wait 5");
        Assert.Contains("SCENARIO COMPLETE — up next: \"FIRST PULL\".", Overlay(game));
    }

    [Fact]
    public void NextSkipsPrevGoesBackAndTheHintShowsAfterItsDelay()
    {
        using var game = Picked("FIRST START");
        // Skipping to step 2 and waiting 14 s is too early for its hint, but 15.5 s in total shows
        // it, so the hint delay lies between the two.
        game.Do("click ScenarioOverlay/NEXT", "wait 14");
        Assert.Contains("\"STEP 2 / 4\"", Overlay(game));
        Assert.DoesNotContain("Click IGNITION at the bottom.", Overlay(game));
        game.Do("wait 1.5");
        Assert.Contains("\"Click IGNITION at the bottom.\"", Overlay(game));

        // Leaving step 2 and coming back hides the hint again, which means its delay restarts each
        // time the step is entered.
        game.Do("click ScenarioOverlay/NEXT", "click ScenarioOverlay/PREV");
        string overlay = Overlay(game);
        Assert.Contains("\"STEP 2 / 4\"", overlay);
        Assert.DoesNotContain("Click IGNITION", overlay);
        // On step 1 there is nothing earlier, so PREV is disabled.
        game.Do("click ScenarioOverlay/PREV");
        Assert.Contains("Button .unity-disabled \"PREV\"", Overlay(game));
    }

    [Fact]
    public void StallingOnTheIdleStepFailsAndResetGoesBackToTurnTheKey()
    {
        using var game = Picked("FIRST START");
        // Three NEXT clicks land on step 4 with the engine not yet started.
        game.Do("click ScenarioOverlay/NEXT", "click ScenarioOverlay/NEXT", "click ScenarioOverlay/NEXT");
        StartEngine(game);
        // Switching the key off and on again leaves the ignition on with the engine stopped, which
        // the step reports as a stall.
        game.Do("click ignition-button", "wait 1", "click ignition-button", "wait 0.2");
        string overlay = Overlay(game);
        Assert.Contains("\"STEP 4 / 4\"", overlay);
        Assert.Contains("\"It stalled. Hit RESET and try again.\"", overlay);

        // RESET goes back to step 2 with the ignition off, so turning it on meets that step's goal
        // at once.
        game.Do("click ScenarioOverlay/RESET", "wait 0.2");
        Assert.Contains("\"STEP 2 / 4\"", Overlay(game));
        Assert.False(UnityEngine.Object.FindFirstObjectByType<EngineController>().ignitionOn);
        game.Do("click ignition-button", "wait 0.2");
        Assert.Contains("\"DONE\"", Overlay(game));
    }

    [Fact]
    public void SetupOpsApplyAtStartAndTheTimeScalesAreRestoredOnExit()
    {
        using var game = new Game();
        // In FreeTune the options page sets the warmup speed to 2, then the exit page returns to
        // the menu.
        game.Do("click MAIN MENU", "click FREE TUNE", "click options-button", "set opt-warmup-speed 2",
            "click close-options-button", "click utility-button-4", "click exit-to-menu-button", "wait 0.2");
        Assert.Equal(2f, GameSettings.WarmupTimeScale);

        // FIRST START's setup makes the engine cold, and the coolant readout shows 20°C.
        Picked("FIRST START", game);
        Assert.Contains("\"20°C\"", game.Do("dump temp-coolant-value"));
        // FIRST PULL's setup instead warms the engine past 85°C, puts the dyno in Manual, keeps
        // the pistons at full health and sets the warmup scale to 5.
        game.Do("click ScenarioOverlay/EXIT", "click SCENARIOS", "click FIRST PULL", "wait 0.5");
        var engine = UnityEngine.Object.FindFirstObjectByType<EngineController>();
        Assert.True(engine.thermalManager.GetECT_C() > 85f);
        Assert.Equal(DynoSimulation.DynoControlMode.Manual, engine.drivetrain.dyno.controlMode);
        Assert.Equal(1f, engine.damage.GetHealth("pistons"));
        Assert.Equal(5f, GameSettings.WarmupTimeScale);

        // Exiting lands on the main menu and brings back the player's own warmup scale of 2.
        game.Do("click ScenarioOverlay/EXIT", "wait 0.2");
        Assert.Contains("#btn-0 \"FREE TUNE\"", game.Do("dump"));
        Assert.Equal(2f, GameSettings.WarmupTimeScale);
    }

    [Fact]
    public void CompletingMarksItDoneAndNextScenarioStartsTheSecond()
    {
        using var game = Picked("FIRST START");
        // Four NEXT clicks pass every step, and completion is stored under the scenario's done key
        // in PlayerPrefs.json.
        for (int i = 0; i < 4; i++) game.Do("click ScenarioOverlay/NEXT");
        Assert.Contains("Button \"NEXT SCENARIO\"", Overlay(game));
        Assert.Contains("\"scenario_done_s1_first_start\": 1", File.ReadAllText(Path.Combine(game.DataPath, "PlayerPrefs.json")));

        // NEXT SCENARIO starts FIRST PULL at step 1 of its six.
        game.Do("click NEXT SCENARIO", "wait 0.5");
        Assert.Contains("\"2/2  ·  FIRST PULL\"", Overlay(game));
        Assert.Contains("\"STEP 1 / 6\"", Overlay(game));

        // The restarted run skips the welcome, because the first run already went through the main
        // menu, so SCENARIOS can be clicked at once. Only FIRST START is listed as complete.
        using var second = game.Restart();
        string picker = second.Do("click SCENARIOS", "dump");
        Assert.Matches("\"FIRST START\"\\s*\\n\\s*Label \"COMPLETE\"", picker);
        Assert.DoesNotMatch("\"FIRST PULL\"\\s*\\n\\s*Label \"COMPLETE\"", picker);
    }

    [Fact]
    public void CheckMixtureHoldsAsTheThermostatSwingsAtIdle()
    {
        using var game = Picked("FIRST PULL");
        // Four seconds let FIRST PULL's setup settle, then five NEXT clicks reach the sixth step,
        // CHECK MIXTURE.
        game.Do("wait 4");
        for (int i = 0; i < 5; i++) game.Do("click ScenarioOverlay/NEXT");
        // The low end of the thermostat's swing at idle.
        UnityEngine.Object.FindFirstObjectByType<ThermalManager>().CoolantNode.SetTemperature(77f);
        // After three seconds at 77°C the goal still holds and shows DONE.
        game.Do("wait 3");
        Assert.Contains("\"CHECK MIXTURE\"", Overlay(game));
        Assert.Contains("\"DONE — hit NEXT.\"", Overlay(game));
    }

    [Fact]
    public void TheEndOfTheLastScenarioShowsTheSupportPanelWhoseXGoesToFreeTune()
    {
        using var game = Picked("FIRST PULL");
        game.Do("wait 4");
        // Six NEXT clicks finish the last scenario, so the end text and the support panel appear
        // in place of an up-next line.
        for (int i = 0; i < 6; i++) game.Do("click ScenarioOverlay/NEXT");
        string dump = game.Do("dump");
        Assert.Contains("SCENARIO COMPLETE — that was the last one.", dump);
        Assert.Contains("DemoSupportPanel", dump);
        Assert.Contains("\"SUPPORT ON ", dump);

        // The panel's X leaves for the FreeTune screen with the overlay and panel gone and the
        // session ended.
        dump = game.Do("click DemoSupportPanel/X", "wait 0.5", "dump");
        Assert.Contains("#UI-container", dump);
        Assert.DoesNotContain("ScenarioOverlay", dump);
        Assert.DoesNotContain("DemoSupportPanel", dump);
        Assert.False(ScenarioSession.Active);
    }

    [Fact]
    public void TheSpotlightRingFramesTheStepsAnchor()
    {
        using var game = Picked("FIRST START");
        // GOT IT moves to the step anchored on the ignition button, and two frames let layout give
        // both elements their bounds.
        game.Do("click GOT IT", "frames 2");
        var root = UnityEngine.Object.FindFirstObjectByType<EngineUIController>().UIRoot;
        var overlay = root.Q<ScenarioOverlay>();
        Rect anchor = root.Q("ignition-button").worldBound;
        var shown = new List<VisualElement>();
        overlay.Query<VisualElement>().ForEach(shown.Add);
        Rect ring = shown[2].worldBound;   // the overlay, its veil, then the first ring
        // The size check makes sure the anchor has been laid out; with a collapsed rect the edge
        // checks would prove little. The ring must sit 4 px outside the anchor on the left and the
        // bottom, compared to one decimal place.
        Assert.True(anchor.width > 1f && anchor.height > 1f);
        Assert.Equal(anchor.xMin - 4f, ring.xMin, 1);
        Assert.Equal(anchor.yMax + 4f, ring.yMax, 1);
    }

    // ─── Rules ──────────────────────────────────────────────────────

    private static ScenarioContext FreeTune(Game game)
    {
        // The half-second wait lets the FreeTune scene load before the three scene objects are
        // looked up for the context.
        game.Do("click MAIN MENU", "click FREE TUNE", "wait 0.5");
        return new ScenarioContext
        {
            engine = UnityEngine.Object.FindFirstObjectByType<EngineController>(),
            engineManager = UnityEngine.Object.FindFirstObjectByType<EngineManager>(),
            ui = UnityEngine.Object.FindFirstObjectByType<EngineUIController>(),
        };
    }

    /// <summary>
    /// A one-goal step, where a is the goal's threshold and hold its required hold in seconds.
    /// </summary>
    private static ScenarioStep Step(GoalKind kind, float a = 0f, float hold = 0f) =>
        new ScenarioStep { goals = new List<ScenarioGoal> { new ScenarioGoal { kind = kind, a = a, holdSeconds = hold } } };

    /// <summary>Runs frames, evaluating the step on each, and returns the last answer.</summary>
    private static bool Run(Game game, ScenarioGoalEvaluator eval, ScenarioStep step, ScenarioContext ctx, float seconds)
    {
        // Each pass runs one frame and feeds that frame's deltaTime to Evaluate. The 0.001 margin
        // keeps float drift in t from adding one frame past the span asked for. Only the last
        // frame's answer is returned, so a goal met earlier but not at the end gives false.
        bool met = false;
        for (float t = 0f; t < seconds - 0.001f; t += Player.FrameTime)
        {
            game.Do("frames 1");
            met = eval.Evaluate(step, ctx, Time.deltaTime);
        }
        return met;
    }

    [Fact]
    public void AHeldGoalNeedsAnUnbrokenHold()
    {
        using var game = new Game();
        var ctx = FreeTune(game);
        var eval = new ScenarioGoalEvaluator();
        // A throttle of at least 20% must hold for 0.5 s, and a demand of 0.3 is 30%.
        var step = Step(GoalKind.ThrottleAtLeast, a: 20f, hold: 0.5f);
        eval.BeginStep(step);
        ctx.engine.driverDemand = 0.3f;
        Assert.False(eval.Evaluate(step, ctx, 0.4f));
        ctx.engine.driverDemand = 0.1f;
        // Dropping to 10% breaks the hold. The next 0.4 s is therefore still short, where an
        // unbroken count would have reached 0.8; a further 0.2 s makes 0.6, which passes.
        Assert.False(eval.Evaluate(step, ctx, 0.1f));
        ctx.engine.driverDemand = 0.3f;
        Assert.False(eval.Evaluate(step, ctx, 0.4f));
        Assert.True(eval.Evaluate(step, ctx, 0.2f));

        // Without a hold the goal is judged on the instant; every goal of a step must hold at once.
        step.goals.Add(new ScenarioGoal { kind = GoalKind.IgnitionOn });
        // BeginStep clears the hold. The throttle goal accrues its second while the ignition goal
        // is unmet, so once the ignition is on, a zero delta passes both.
        eval.BeginStep(step);
        Assert.False(eval.Evaluate(step, ctx, 1f));
        ctx.engine.SetIgnition(true);
        Assert.True(eval.Evaluate(step, ctx, 0f));
        // A step with no goals is never met.
        Assert.False(eval.Evaluate(new ScenarioStep(), ctx, 1f));
    }

    [Fact]
    public void RpmStableNeedsAFullWindowOfARunningEngine()
    {
        using var game = new Game();
        var ctx = FreeTune(game);
        var eval = new ScenarioGoalEvaluator();
        var step = Step(GoalKind.RpmStable, a: 60f, hold: 1f);
        eval.BeginStep(step);
        // With the engine off, no window of 1.5 s counts as stable.
        Assert.False(Run(game, eval, step, ctx, 1.5f));

        StartEngine(game);
        game.Do("wait 1.5");
        // After starting, a fresh BeginStep needs a full second of samples. 0.8 s falls short, and
        // the next 0.4 s completes the window because the evaluator keeps its samples across Run
        // calls.
        eval.BeginStep(step);
        Assert.False(Run(game, eval, step, ctx, 0.8f));
        Assert.True(Run(game, eval, step, ctx, 0.4f));
    }

    [Fact]
    public void APullStartsPastHalfThrottleAndCompletesNearTheLimiter()
    {
        using var game = new Game();
        var ctx = FreeTune(game);
        var eval = new ScenarioGoalEvaluator();
        var step = Step(GoalKind.DynoPullComplete);
        eval.BeginStep(step);
        StartEngine(game);
        Run(game, eval, step, ctx, 1f);

        // At 45% demand no pull begins recording, while full throttle starts one within 0.2 s.
        ctx.engine.driverDemand = 0.45f;
        Run(game, eval, step, ctx, 1f);
        Assert.False(eval.Pull.IsRecording);

        ctx.engine.driverDemand = 1f;
        Run(game, eval, step, ctx, 0.2f);
        Assert.True(eval.Pull.IsRecording);
        bool met = false;
        // Runs one frame at a time for up to 600 frames and stops at the first met answer.
        for (int i = 0; i < 600 && !met; i++) met = Run(game, eval, step, ctx, Player.FrameTime);
        Assert.True(met);
        // The pull completes only once rpm reaches 97% of the rev limit. Its peak becomes the
        // baseline, and PeakPowerAtLeast passes at exactly that peak but not one horsepower above
        // it.
        Assert.True(ctx.Physics.rpm >= 0.97f * ctx.RevLimitRPM);
        Assert.Equal(1, eval.Pull.CompletedCount);
        Assert.True(eval.Pull.LastPeakHP > 1f);
        Assert.Equal(eval.Pull.LastPeakHP, eval.BaselinePeakHp);
        Assert.True(eval.Evaluate(Step(GoalKind.PeakPowerAtLeast, a: eval.Pull.LastPeakHP), ctx, 0f));
        Assert.False(eval.Evaluate(Step(GoalKind.PeakPowerAtLeast, a: eval.Pull.LastPeakHP + 1f), ctx, 0f));

        // A pull finished before the step began does not count for it.
        eval.BeginStep(step);
        Assert.False(eval.Evaluate(step, ctx, 0f));
    }

    [Fact]
    public void FailuresAreJudgedOnlyWhileTheGoalIsUnmet()
    {
        // A one-step scenario whose ignition goal does not advance on its own and whose time
        // failure is set to 1 s. It is added to the catalog and begun before the game loads
        // FreeTune directly.
        var def = ScriptableObject.CreateInstance<ScenarioDefinition>();
        def.scenarioId = "test_key_on";
        def.displayName = "KEY ON";
        def.steps.Add(new ScenarioStep
        {
            title = "KEY ON",
            autoAdvance = false,
            goals = new List<ScenarioGoal> { new ScenarioGoal { kind = GoalKind.IgnitionOn } },
            failure = new ScenarioFailure { kind = FailureKind.TimeExceeded, seconds = 1f },
        });
        using var game = new Game();
        ScenarioSession.Catalog.scenarios.Add(def);
        ScenarioSession.Begin(def);
        // With the ignition on for six seconds, the goal is met and no time failure shows, even
        // well past the limit.
        game.Do("click MAIN MENU", "scene FreeTune", "wait 0.5", "click ignition-button", "wait 6");
        Assert.Contains("\"DONE — hit NEXT.\"", Overlay(game));
        Assert.DoesNotContain("Stuck?", Overlay(game));

        // Switching the ignition off makes the goal unmet, and since the elapsed time is already
        // past the limit, the failure shows within 0.1 s.
        game.Do("click ignition-button", "wait 0.1");
        Assert.Contains("\"Stuck? Try the hint, or hit RESET.\"", Overlay(game));
    }

    [Fact]
    public void EachFailureKindHasItsCondition()
    {
        using var game = new Game();
        var ctx = FreeTune(game);
        var eval = new ScenarioGoalEvaluator();
        // Builds a step holding only a failure, with 120 s as the default time.
        ScenarioStep On(FailureKind kind, string key = null, float seconds = 120f) =>
            new ScenarioStep { failure = new ScenarioFailure { kind = kind, key = key, seconds = seconds } };

        // None never fails, even at 1000 s. A stall needs the ignition on with the engine not
        // turning, and cranking clears it.
        Assert.False(eval.CheckFailure(On(FailureKind.None), ctx, 1000f));
        Assert.False(eval.CheckFailure(On(FailureKind.Stalled), ctx, 0f));
        ctx.engine.SetIgnition(true);
        Assert.True(eval.CheckFailure(On(FailureKind.Stalled), ctx, 0f));
        ctx.engine.SetCranking(true);
        Assert.False(eval.CheckFailure(On(FailureKind.Stalled), ctx, 0f));

        // With seconds set to 1, an elapsed 4.9 does not fail but 5 does.
        Assert.False(eval.CheckFailure(On(FailureKind.TimeExceeded, seconds: 1f), ctx, 4.9f));
        Assert.True(eval.CheckFailure(On(FailureKind.TimeExceeded, seconds: 1f), ctx, 5f));

        // Healthy pistons and an unknown part name both give false. Pistons at zero health fail,
        // yet that alone does not count as seized.
        Assert.False(eval.CheckFailure(On(FailureKind.ComponentFailed, "pistons"), ctx, 0f));
        Assert.False(eval.CheckFailure(On(FailureKind.ComponentFailed, "no-such-part"), ctx, 0f));
        ctx.Damage.SetComponentHealth("pistons", 0f);
        Assert.True(eval.CheckFailure(On(FailureKind.ComponentFailed, "pistons"), ctx, 0f));
        Assert.False(eval.CheckFailure(On(FailureKind.Seized), ctx, 0f));
    }

    [Fact]
    public void EachSetupOpHasItsEffect()
    {
        using var game = new Game();
        var ctx = FreeTune(game);
        // Applies a single setup op to the FreeTune context.
        void Op(StateOpKind kind, float value = 0f, string key = null) =>
            ScenarioStateApplier.Apply(ctx, new ScenarioStateOp { kind = kind, key = key, value = value });

        // Warm sets the coolant to the profile's operating target, cold brings it under 30°C, and
        // NodeTemp sets the node named by the key, here OIL, to 130°C.
        Op(StateOpKind.ThermalWarm);
        Assert.Equal(ctx.Thermal.thermalProfile.targetOperatingTemp_C, ctx.Thermal.GetECT_C(), 1);
        Op(StateOpKind.ThermalCold);
        Assert.True(ctx.Thermal.GetECT_C() < 30f);
        Op(StateOpKind.NodeTemp, 130f, "OIL");
        Assert.Equal(130f, ctx.Thermal.OilNode.CurrentTemp_C, 1);

        // Health ops set a named part directly, ForceFailure takes it to about zero, and the level
        // ops set coolant and oil as fractions.
        Op(StateOpKind.ComponentHealth, 0.4f, "head");
        Assert.Equal(0.4f, ctx.Damage.GetHealth("head"), 3);
        Op(StateOpKind.ForceFailure, key: "radiator");
        Assert.True(ctx.Damage.GetHealth("radiator") <= 0.001f);
        Op(StateOpKind.CoolantLevel, 0.5f);
        Op(StateOpKind.OilLevel, 0.25f);
        Assert.Equal(0.5f, ctx.Damage.coolantLevel, 3);
        Assert.Equal(0.25f, ctx.Damage.oilLevel, 3);

        // A gear value of 2.4 becomes gear 2.
        Op(StateOpKind.Gear, 2.4f);
        Assert.Equal(2, ctx.engine.currentGear);
        // DynoMode 1 selects RPM hold and 2 selects ramp, while 7 falls back to Manual. Excitation
        // 1.5 is capped at 1.
        Op(StateOpKind.DynoMode, 1f);
        Assert.Equal(DynoSimulation.DynoControlMode.RPMHold, ctx.Dyno.controlMode);
        Op(StateOpKind.DynoMode, 2f);
        Assert.Equal(DynoSimulation.DynoControlMode.Ramp, ctx.Dyno.controlMode);
        Op(StateOpKind.DynoMode, 7f);
        Assert.Equal(DynoSimulation.DynoControlMode.Manual, ctx.Dyno.controlMode);
        Op(StateOpKind.DynoExcitation, 1.5f);
        Assert.Equal(1f, ctx.Dyno.excitation);

        // The warmup scale is capped at 10. The damage scale accepts 50 and raises 0 to 0.1.
        Op(StateOpKind.TimeScaleWarmup, 50f);
        Assert.Equal(10f, GameSettings.WarmupTimeScale);
        Op(StateOpKind.TimeScaleDamage, 50f);
        Assert.Equal(50f, GameSettings.DamageTimeScale);
        Op(StateOpKind.TimeScaleDamage, 0f);
        Assert.Equal(0.1f, GameSettings.DamageTimeScale);
    }
}
