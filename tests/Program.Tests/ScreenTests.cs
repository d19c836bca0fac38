/*
 * Drives the FreeTune screen through typed commands and compares what its elements show with the
 * EngineController, dyno, thermal and ECU state behind them. The shared helpers read only the
 * first line of a "dump <name>": Line takes it, Text pulls the shown text or value out of it, and
 * HasClass checks it for a class token. FreeTune, Engine, StartEngine and these readers are
 * internal static so other cases can use them.
 */
using System;
using System.Globalization;
using Xunit;

/// <summary>
/// The FreeTune screen driven through play's scenes and typed input: the readouts, the bottom
/// bar, the dyno controls, the fan, the tabs, the setup page and the rev limiter and DFCO
/// fields of the ignition page.
/// </summary>
public class ScreenTests
{
    /// <summary>A fresh game taken from the menu into FreeTune (the demo welcome dismissed).</summary>
    internal static Game FreeTune()
    {
        var game = new Game();
        // MAIN MENU dismisses the welcome, btn-0 opens FreeTune, and 0.1 s lets the scene come up.
        game.Do("click MAIN MENU", "click btn-0", "wait 0.1");
        return game;
    }

    /// <summary>
    /// Looked up on each access rather than kept, so it returns whatever controller the current
    /// scene holds, including one built anew.
    /// </summary>
    internal static EngineController Engine => UnityEngine.Object.FindFirstObjectByType<EngineController>();

    /// <summary>Ignition on, crank held until the engine catches, crank released.</summary>
    internal static void StartEngine(Game game) =>
        game.Do("click ignition-button", "pointer crank-button down 5 5", "wait 1", "pointer crank-button up 5 5", "wait 0.2");

    /// <summary>The first dumped line of an element: type, name, classes, then text or value.</summary>
    internal static string Line(Game game, string name)
    {
        // Cuts at the first newline and drops a trailing carriage return. A dump with no newline,
        // such as an empty one, comes back whole.
        string dump = game.Do("dump " + name);
        int end = dump.IndexOf('\n');
        return end < 0 ? dump : dump.Substring(0, end).TrimEnd('\r');
    }

    /// <summary>The quoted text (or bare value) an element shows.</summary>
    internal static string Text(Game game, string name)
    {
        // Quoted text wins: 'Label #rpm-digital-text "0"' gives 0. Without quotes the last
        // space-separated token is taken, so 'Slider #volume-slider 0.3' gives 0.3.
        string line = Line(game, name);
        int open = line.IndexOf('"');
        if (open >= 0) return line.Substring(open + 1, line.LastIndexOf('"') - open - 1);
        return line.Substring(line.LastIndexOf(' ') + 1);
    }

    /// <summary>
    /// Splits the line on spaces and looks for the exact ".cls" token, so a class that merely
    /// starts with the same letters does not match.
    /// </summary>
    internal static bool HasClass(Game game, string name, string cls) =>
        Array.IndexOf(Line(game, name).Split(' '), "." + cls) >= 0;

    [Fact]
    public void ReadoutsFollowTheRunningEngine()
    {
        using var game = FreeTune();
        Assert.Equal("0", Text(game, "rpm-digital-text"));
        // Kept so the reading can be shown to change once the engine runs.
        string offVoltage = Text(game, "value-voltage-text");

        StartEngine(game);
        game.Do("set throttle-slider 20", "wait 0.5");

        var engine = Engine;
        Assert.Equal("RUNNING", Text(game, "engine-state-label"));
        Assert.True(engine.physics.rpm > 500f);
        // Each readout must match the engine's own value in the same format: rpm with no decimals,
        // temperature and lambda through DisplayUnits, timing with a degree sign, voltage to one
        // decimal.
        Assert.Equal(engine.physics.rpm.ToString("F0"), Text(game, "rpm-digital-text"));
        Assert.Equal(DisplayUnits.Format(UnitQuantity.Temperature, engine.thermalManager.CoolantTemp_C), Text(game, "temp-coolant-value"));
        Assert.Equal(DisplayUnits.Format(UnitQuantity.Mixture, engine.physics.sensorLambda, UnitFormat.NoSymbol), Text(game, "lambda-actual-display"));
        Assert.Equal($"{engine.ecu.sparkDegBTDC:F0}°", Text(game, "value-timing-text"));
        Assert.Equal($"{engine.GetVoltage_V():F1}V", Text(game, "value-voltage-text"));
        Assert.NotEqual(offVoltage, Text(game, "value-voltage-text"));
        Assert.Equal("N", Text(game, "gear-indicator"));
    }

    [Fact]
    public void WarmupCardReadsTheCoolantTemperatureOfTheGrids()
    {
        using var game = FreeTune();
        game.Do("click fuel-button", "wait 0.1");
        // The warmup card's current temperature must read the same as the cold-enrichment grid's
        // coolant readout.
        Assert.Equal(Text(game, "cold-enrich-ect"), Text(game, "warmup-current-temp"));
    }

    [Fact]
    public void BottomBarDrivesTheEngineAndTheLampsFollow()
    {
        using var game = FreeTune();
        Assert.Equal("IGNITION OFF", Text(game, "engine-state-label"));

        // Ignition on with the engine stopped lights all eight warning lamps.
        game.Do("click ignition-button");
        Assert.True(Engine.ignitionOn);
        Assert.True(HasClass(game, "ignition-button", "ignition-on"));
        for (int i = 1; i <= 8; i++) Assert.True(HasClass(game, "warning-icon-" + i, "warning-lit"));

        // After 0.2 s of cranking the label says CRANKING. A full second of cranking then starts
        // the engine and all eight lamps go out.
        game.Do("pointer crank-button down 5 5", "wait 0.2");
        Assert.True(Engine.cranking);
        Assert.Equal("CRANKING", Text(game, "engine-state-label"));
        game.Do("wait 0.8", "pointer crank-button up 5 5", "wait 0.2");
        Assert.False(Engine.cranking);
        Assert.Equal("RUNNING", Text(game, "engine-state-label"));
        for (int i = 1; i <= 8; i++) Assert.False(HasClass(game, "warning-icon-" + i, "warning-lit"));

        game.Do("click clutch-button");
        Assert.True(Engine.UiClutchLatched);
        Assert.True(HasClass(game, "clutch-button", "active"));
        // With the clutch latched, two shifts up and one down leave first gear.
        game.Do("click gear-up-button", "click gear-up-button", "click gear-down-button");
        Assert.Equal(1, Engine.currentGear);
        Assert.Equal("1", Text(game, "gear-indicator"));
        game.Do("click clutch-button");
        Assert.False(Engine.UiClutchLatched);

        // The slider's 40 becomes a demand of 0.4 and the label "TPS: 40%".
        game.Do("set throttle-slider 40");
        Assert.Equal(0.4f, Engine.driverDemand, 3);
        Assert.Equal("TPS: 40%", Text(game, "throttle-percent"));

        game.Do("click ignition-button", "wait 0.1");
        Assert.False(Engine.ignitionOn);
        Assert.False(HasClass(game, "ignition-button", "ignition-on"));
    }

    [Fact]
    public void CrankStopsWhenThePointerLeavesTheButton()
    {
        using var game = FreeTune();
        game.Do("click ignition-button", "pointer crank-button down 5 5", "wait 0.1");
        Assert.True(Engine.cranking);
        // Moving the pointer 300 above the button's corner leaves it, which stops the crank
        // without a pointer-up.
        game.Do("pointer crank-button move 5 -300", "wait 0.1");
        Assert.False(Engine.cranking);
    }

    [Fact]
    public void DynoControlsSetTheDyno()
    {
        using var game = FreeTune();
        var dyno = Engine.drivetrain.dyno;

        game.Do("click dyno-mode-rpm");
        Assert.Equal(DynoSimulation.DynoControlMode.RPMHold, dyno.controlMode);
        Assert.True(HasClass(game, "dyno-mode-rpm", "dyno-mode-active"));
        // Two clicks up leave the target at 3200, shown on the label and held in the dyno.
        game.Do("click dyno-rpm-up", "click dyno-rpm-up");
        Assert.Equal("3200", Text(game, "dyno-target-rpm-value"));
        Assert.Equal(3200f, dyno.targetRPM);

        // One click up sets the ramp rate to 550. The start button toggles the ramp, and its label
        // switches between STOP and GO.
        game.Do("click dyno-mode-ramp", "click dyno-ramp-up");
        Assert.Equal(DynoSimulation.DynoControlMode.Ramp, dyno.controlMode);
        Assert.Equal(550f, dyno.rampRate_RPMperSec);
        game.Do("click dyno-ramp-start");
        Assert.True(dyno.rampActive);
        Assert.Equal("STOP", Text(game, "dyno-ramp-start"));
        game.Do("click dyno-ramp-start");
        Assert.False(dyno.rampActive);
        Assert.Equal("GO", Text(game, "dyno-ramp-start"));

        // The emergency stop shows CUT! while the road-load button starts as ROAD ON. Road load
        // turns off on its own click, and the reset button clears the cut.
        game.Do("click dyno-estop");
        Assert.True(dyno.emergencyBrakeCut);
        Assert.Equal("CUT!", Text(game, "dyno-estop"));
        Assert.Equal("ROAD ON", Text(game, "dyno-roadload"));
        game.Do("click dyno-roadload");
        Assert.False(dyno.roadLoadEnabled);
        Assert.Equal("ROAD OFF", Text(game, "dyno-roadload"));
        game.Do("click dyno-reset");
        Assert.False(dyno.emergencyBrakeCut);
        Assert.Equal("CUT", Text(game, "dyno-estop"));

        // In Manual the excitation slider's 40 becomes 0.4 and "40%".
        game.Do("click dyno-mode-manual", "set dyno-excitation-slider 40");
        Assert.Equal(DynoSimulation.DynoControlMode.Manual, dyno.controlMode);
        Assert.Equal(0.4f, dyno.excitation, 3);
        Assert.Equal("40%", Text(game, "dyno-excitation-percent"));

        // While hidden, the popover dumps as an empty string.
        game.Do("click dyno-data-toggle", "wait 0.1");
        Assert.Contains("#dyno-brake-torque", game.Do("dump dyno-data-popover"));
        game.Do("click dyno-data-toggle");
        Assert.Equal("", game.Do("dump dyno-data-popover"));
    }

    [Fact]
    public void DynoNetTorqueIsTheEngineLessTheBrakeAtTheCrank()
    {
        using var game = FreeTune();
        StartEngine(game);
        // RPM hold in first gear at 30% throttle, with the data popover open, run for six seconds.
        game.Do("click dyno-mode-rpm", "click clutch-button", "click gear-up-button", "click clutch-button",
            "set throttle-slider 30", "click dyno-data-toggle", "wait 6");
        float engine = Nm(Text(game, "dyno-engine-torque")), net = Nm(Text(game, "dyno-net-torque"));
        Assert.True(Nm(Text(game, "dyno-brake-torque")) > 5f * engine);   // at the drum, before the gear ratio
        Assert.InRange(net, -0.25f * engine, 0.25f * engine);             // near steady rpm
    }

    /// <summary>
    /// Parses the number before the first space of a readout, with the invariant culture.
    /// </summary>
    static float Nm(string text) => float.Parse(text.Split(' ')[0], CultureInfo.InvariantCulture);

    [Fact]
    public void DynoTargetAndRampRateStayInTheirBounds()
    {
        using var game = FreeTune();
        game.Do("click dyno-mode-rpm");
        // Thirty clicks down stop at 500 rpm, and ten ramp clicks down stop at 50.
        for (int i = 0; i < 30; i++) game.Do("click dyno-rpm-down");
        Assert.Equal("500", Text(game, "dyno-target-rpm-value"));
        game.Do("click dyno-mode-ramp");
        for (int i = 0; i < 10; i++) game.Do("click dyno-ramp-down");
        Assert.Equal("50", Text(game, "dyno-ramp-rate-value"));
        Assert.Equal(50f, Engine.drivetrain.dyno.rampRate_RPMperSec);
    }

    [Fact]
    public void LiveDynoGraphRecordsAPullOnARamp()
    {
        using var game = FreeTune();
        // The stats label holds rich-text markup; a zero peak means nothing has been recorded yet.
        Assert.Contains("MAX:</size><color=#6B9E77><size=14>0 kW", Text(game, "dyno-stats-label"));
        StartEngine(game);
        // A full-throttle ramp in first gear for two seconds records a pull, so the peak is no
        // longer zero and a peak-power dot appears.
        game.Do("click dyno-mode-ramp", "click clutch-button", "click gear-up-button", "set throttle-slider 100",
            "click clutch-button", "click dyno-ramp-start", "wait 2");

        string stats = Text(game, "dyno-stats-label");
        Assert.DoesNotContain("MAX:</size><color=#6B9E77><size=14>0 kW", stats);
        Assert.Contains("#peak-powerKW-dot", game.Do("dump dyno-graph-content"));

        // A recording goes on into the emptied pull, so the pull is ended first: only rising rpm is stored.
        game.Do("click dyno-ramp-start", "set throttle-slider 0", "wait 0.2", "click dyno-clear-button", "wait 0.2");
        // After the pull is stopped and the throttle closed, clearing brings the peak back to zero
        // and removes the dot.
        Assert.Contains("MAX:</size><color=#6B9E77><size=14>0 kW", Text(game, "dyno-stats-label"));
        Assert.DoesNotContain("#peak-powerKW-dot", game.Do("dump dyno-graph-content"));
    }

    [Fact]
    public void FanModesAndThreshold()
    {
        // Auto is the fan's starting mode.
        using var game = FreeTune();
        var thermal = Engine.thermalManager;
        Assert.True(HasClass(game, "fan-auto-btn", "fan-mode-active"));

        // The first MANUAL press only leaves auto mode, with the fan off; the next turns it on.
        game.Do("click fan-manual-btn", "wait 0.2");
        Assert.False(thermal.FanAutoMode);
        Assert.False(thermal.ManualFanOn);
        Assert.Equal("OFF", Text(game, "fan-status-label"));
        game.Do("click fan-manual-btn", "wait 0.2");
        Assert.True(thermal.ManualFanOn);
        Assert.Equal("ON", Text(game, "fan-status-label"));
        // A third MANUAL press turns the fan off again.
        game.Do("click fan-manual-btn", "wait 0.2");
        Assert.Equal("OFF", Text(game, "fan-status-label"));

        // Back in auto, the manual button is marked disabled.
        game.Do("click fan-auto-btn", "wait 0.2");
        Assert.True(thermal.FanAutoMode);
        Assert.True(HasClass(game, "fan-manual-btn", "fan-disabled"));

        // Up, up, down leaves 96°C. Twenty more clicks up stop at 110°C.
        game.Do("click fan-threshold-up", "click fan-threshold-up", "click fan-threshold-down");
        Assert.Equal(96f, thermal.FanOnTemp, 3);
        Assert.Equal("96°C", Text(game, "fan-threshold-value"));
        for (int i = 0; i < 20; i++) game.Do("click fan-threshold-up");
        Assert.Equal(110f, thermal.FanOnTemp, 3);
        Assert.Equal("110°C", Text(game, "fan-threshold-value"));
    }

    [Fact]
    public void TabsOpenAndCloseEachPage()
    {
        using var game = FreeTune();
        var tabs = new[]
        {
            ("setup-button", "setup-page", "close-setup-button"),
            ("fuel-button", "fuel-page", "close-fuel-button"),
            ("ignition-table-button", "ignition-table-page", "close-ign-button"),
            ("lambda-table-button", "lambda-table-page", "close-lambda-button"),
            ("boost-page-button", "boost-page", "close-boost-button"),
            ("options-button", "options-page", "close-options-button"),
            ("utility-button-reset", "reset-page", "close-reset-button"),
            ("utility-button-4", "exit-page", "close-exit-button"),
        };
        // Each tab opens its page as the first child of pages-overlay, the second dumped line
        // after the overlay itself. Its close button empties the overlay's dump.
        foreach (var (tab, page, close) in tabs)
        {
            game.Do("click " + tab);
            Assert.StartsWith("VisualElement #" + page, game.Do("dump pages-overlay").Split('\n')[1].Trim());
            game.Do("click " + close);
            Assert.Equal("", game.Do("dump pages-overlay"));
        }

        // Opening a second page replaces the first and moves the active mark to its tab.
        game.Do("click setup-button", "click fuel-button");
        Assert.Equal("", game.Do("dump setup-page"));
        Assert.True(HasClass(game, "fuel-button", "active"));
        Assert.False(HasClass(game, "setup-button", "active"));

        // Clicking the fuel-trim readout opens the lambda table page.
        game.Do("click close-fuel-button", "click value-fuel-trim");
        Assert.StartsWith("VisualElement #lambda-table-page", game.Do("dump pages-overlay").Split('\n')[1].Trim());
    }

    [Fact]
    public void ChoosingTheTurboRebuildsTheEngineAndTheStatsShowIt()
    {
        using var game = FreeTune();
        // Before any change, the boost page shows its disabled message and the stats read
        // naturally aspirated.
        var manager = UnityEngine.Object.FindFirstObjectByType<EngineManager>();
        game.Do("click boost-page-button");
        Assert.Contains("#boost-disabled-message", game.Do("dump boost-page"));
        game.Do("click setup-button");
        Assert.Contains("Induction: Naturally Aspirated", Text(game, "engine-stats-label"));

        // The stock header cannot mount a turbo: N/A is the only choice until a turbo header is fitted.
        game.Do("set forcedinduction-dropdown Turbo Kit");
        // The turbo choice is refused, so no forced induction is fitted.
        Assert.Null(manager.forcedInduction);

        game.Do("set exhaust-dropdown Turbo Header", "set forcedinduction-dropdown Turbo Kit");
        Assert.Equal("Turbo Kit", manager.forcedInduction.componentName);
        // maxBoost_bar is absolute: the stats show it as gauge, 1 bar less.
        Assert.Contains($"Induction: Turbocharger ({manager.forcedInduction.maxBoost_bar - 1f:F1} bar max)", Text(game, "engine-stats-label"));

        game.Do("click boost-page-button");
        string boostPage = game.Do("dump boost-page");
        // With a turbo fitted, the boost page shows its grid instead of the message.
        Assert.Contains("#boost-grid-element", boostPage);
        Assert.DoesNotContain("#boost-disabled-message", boostPage);

        // Back to the N/A header: the turbo comes off and the engine is rebuilt without it.
        game.Do("click setup-button", "set exhaust-dropdown Stock Header");
        // The dropdown falls back to "None (N/A)".
        Assert.Null(manager.forcedInduction);
        Assert.Equal("None (N/A)", Text(game, "forcedinduction-dropdown"));
        Assert.Contains("Induction: Naturally Aspirated", Text(game, "engine-stats-label"));
    }

    [Fact]
    public void RevLimiterAndDfcoFieldsChangeTheConfig()
    {
        using var game = FreeTune();
        // Read once, so the later checks show that the fields edit this same config object.
        var cfg = Engine.ecu.GetConfig();
        game.Do("click ignition-table-button", "wait 0.1");

        // The DFCO field is in milliseconds: 1000 becomes 1 s.
        game.Do("set rev-limiter-field 6500", "set rev-limiter-soft-band-field 200", "set dfco-delay-field 1000");
        Assert.Equal(6500f, cfg.revLimiterRPM);
        Assert.Equal(200f, cfg.revLimiterSoftBandRPM);
        Assert.Equal(1f, cfg.dfcoDelay_s, 4);
        // The cut-mode button switches between spark and fuel cut, and its label names the current
        // mode.
        var mode = cfg.revLimiterCutMode;
        game.Do("click rev-limiter-cut-mode-btn");
        Assert.NotEqual(mode, cfg.revLimiterCutMode);
        Assert.Equal(cfg.revLimiterCutMode == LimiterCutMode.Spark ? "SPARK" : "FUEL", Text(game, "rev-limiter-cut-mode-btn"));
    }

    [Fact]
    public void RevLimiterFieldsClampAndTheTableAxesFollowTheLimit()
    {
        using var game = FreeTune();
        var cfg = Engine.ecu.GetConfig();
        game.Do("click ignition-table-button", "wait 0.1");

        // Each field is clamped: 25000 rpm down to 20000, which the field then shows, the soft
        // band down to 1500, and 9000 ms down to 3 s.
        game.Do("set rev-limiter-field 25000", "set rev-limiter-soft-band-field 5000", "set dfco-delay-field 9000");
        Assert.Equal(20000f, cfg.revLimiterRPM);
        Assert.Equal("20000", Text(game, "rev-limiter-field"));
        Assert.Equal(1500f, cfg.revLimiterSoftBandRPM);
        Assert.Equal(3f, cfg.dfcoDelay_s, 4);

        // A 6000 rpm limit moves the VE grid's x-tick-15 to 6000, so the table's rpm axis follows
        // the limit.
        game.Do("set rev-limiter-field 6000", "click fuel-button", "wait 0.1");
        Assert.Equal("6000", Text(game, "ve-grid-element/x-tick-15"));
    }
}
