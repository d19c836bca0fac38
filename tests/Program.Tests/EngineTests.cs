using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>
/// The engine simulation's jobs in play's FreeTune scene, driven by the typed keys and clicks:
/// start, throttle, rev limiter, gears, dyno, warm-up and fan, wear, and the working tune.
/// </summary>
public class EngineTests
{
    /// <summary>
    /// FREE TUNE from the menu. The engine sound is switched off: it only reads the engine, and
    /// synthesising it costs about half a second per simulated second.
    /// </summary>
    private static Game FreeTune(string dataPath = null)
    {
        var game = new Game(dataPath);
        game.Do("click MAIN MENU", "click btn-0");
        UnityEngine.Object.FindFirstObjectByType<EngineSoundSynthV4>().gameObject.SetActive(false);
        return game;
    }

    private static EngineController Engine => UnityEngine.Object.FindFirstObjectByType<EngineController>();

    /// <summary>Key on, starter held until it catches, released.</summary>
    private static void Start(Game game) => game.Do("key E tap", "key R down", "wait 1.5", "key R up");

    /// <summary>The text of a label or button from the dump.</summary>
    private static string Text(Game game, string name)
    {
        var m = Regex.Match(game.Do("dump " + name), "#" + Regex.Escape(name) + "(?: \\.[^ ]+)* \"([^\"]*)\"");
        Assert.True(m.Success, name + " not in the dump");
        return m.Groups[1].Value;
    }

    private static float Number(Game game, string name) =>
        float.Parse(Regex.Match(Text(game, name), "-?[0-9]+(\\.[0-9]+)?").Value, CultureInfo.InvariantCulture);

    /// <summary>Shift with the clutch held: "LeftShift" or "LeftControl", count times.</summary>
    private static void Shift(Game game, string key, int count)
    {
        game.Do("key Space down", "frames 1");
        for (int i = 0; i < count; i++) game.Do($"key {key} tap");
        game.Do("key Space up", "frames 1");
    }

    [Fact]
    public void IgnitionAndStarterCatchAndSettleNearTheIdleTarget()
    {
        using var game = FreeTune();
        game.Do("key E tap");
        Assert.True(Engine.ignitionOn);
        // The key primes the fuel pump once, then the rail holds its pressure.
        game.Do("wait 2.5");
        Assert.Equal(FuelPressureSimulation.FuelPumpState.HoldingPressure, Engine.GetFuelPumpState());
        game.Do("key R down", "frames 6");
        Assert.Equal("CRANKING", Text(game, "engine-state-label"));
        game.Do("wait 1.5", "key R up", "wait 2.5");

        Assert.Equal("RUNNING", Text(game, "engine-state-label"));
        Assert.True(Engine.physics.EngineCaught);
        float target = Engine.CurrentIdleTarget;
        Assert.InRange(Number(game, "rpm-digital-text"), target - 150f, target + 150f);
    }

    [Fact]
    public void CrankingWithoutIgnitionDoesNotTurnTheEngine()
    {
        using var game = FreeTune();
        game.Do("key R down", "wait 1");
        Assert.Equal("0", Text(game, "rpm-digital-text"));
        Assert.Equal("IGNITION OFF", Text(game, "engine-state-label"));
    }

    [Fact]
    public void ThrottleKeysRaiseAndLowerTheRevs()
    {
        using var game = FreeTune();
        Start(game);
        game.Do("wait 1");
        float idle = Engine.physics.rpm;

        game.Do("key W down", "wait 0.5", "key W up");
        Assert.InRange(Number(game, "throttle-percent"), 20f, 30f);
        game.Do("wait 0.5");
        Assert.True(Engine.physics.rpm > idle + 1500f, $"rpm {Engine.physics.rpm} from idle {idle}");

        game.Do("key S down", "wait 1", "key S up");
        Assert.Equal("TPS: 0%", Text(game, "throttle-percent"));
        game.Do("wait 1.5");
        Assert.True(Engine.physics.rpm < idle + 400f, $"rpm {Engine.physics.rpm} from idle {idle}");
        Assert.True(Engine.physics.EngineCaught);
    }

    [Fact]
    public void RevLimiterHoldsTheLimitCuttingFuelOrSpark()
    {
        using var game = FreeTune();
        Start(game);
        game.Do("key W down", "wait 2.5");
        float limit = Engine.ecu.GetConfig().revLimiterRPM;

        // Fuel cut (the default): no fuel reaches the engine on cut frames.
        bool fuelCutSeen = false;
        for (int i = 0; i < 60; i++)
        {
            bool cutting = Engine.physics.RevLimiterActive;
            game.Do("frames 1");
            Assert.InRange(Engine.physics.rpm, limit - 500f, limit + 100f);
            if (cutting) { Assert.Equal(0f, Engine.DeliveredFuelRate_gps); fuelCutSeen = true; }
        }
        Assert.True(fuelCutSeen);

        // Spark cut, chosen on the ignition page: the fuel keeps flowing while the spark is cut.
        game.Do("click ignition-table-button", "click rev-limiter-cut-mode-btn");
        Assert.Equal("SPARK", Text(game, "rev-limiter-cut-mode-btn"));
        int episodes = Engine.physics.LimiterEpisodeCount;
        for (int i = 0; i < 60; i++)
        {
            game.Do("frames 1");
            Assert.InRange(Engine.physics.rpm, limit - 500f, limit + 100f);
            Assert.True(Engine.DeliveredFuelRate_gps > 0f);
        }
        Assert.True(Engine.physics.LimiterEpisodeCount > episodes);
    }

    [Fact]
    public void TheFuelCutLimiterDoesNotWearTheExhaustAsLeanRunning()
    {
        using var game = FreeTune();
        game.Do("click options-button", "set opt-damage-rate 100", "click close-options-button");
        Start(game);
        game.Do("key W down", "wait 6");
        Assert.True(Engine.damage.GetHealth("exhaust") > 0.999f, $"exhaust {Engine.damage.GetHealth("exhaust")}");
    }

    [Fact]
    public void ClutchAndShiftKeysChangeGear()
    {
        using var game = FreeTune();
        game.Do("key LeftShift tap");
        Assert.Equal("N", Text(game, "gear-indicator"));

        game.Do("key Space down", "frames 1");
        Assert.Equal("100%", Text(game, "clutch-percent"));
        game.Do("key LeftShift tap", "key LeftShift tap");
        Assert.Equal("2", Text(game, "gear-indicator"));
        game.Do("key LeftControl tap");
        Assert.Equal("1", Text(game, "gear-indicator"));
        game.Do("key Space up", "frames 1");
        Assert.Equal("0%", Text(game, "clutch-percent"));
        Assert.Equal(1, Engine.currentGear);

        // Taking off in 1st slips the clutch, and the slip heats it.
        game.Do("key Space down");
        Start(game);
        game.Do("set throttle-slider 40", "wait 1", "key Space up", "wait 3");
        Assert.True(Engine.drivetrain.clutch.temperature_C > 40f, $"clutch {Engine.drivetrain.clutch.temperature_C} °C");
    }

    [Fact]
    public void DynoModesLoadTheEngineAndMeasureTorqueAndPower()
    {
        using var game = FreeTune();
        Start(game);
        Shift(game, "LeftShift", 2);
        game.Do("key W down", "wait 2", "key W up");
        DynoSimulation dyno = Engine.drivetrain.dyno;

        // RPM hold at 4500 rpm: the brake holds full throttle there, and the clutch its full torque.
        game.Do("click dyno-mode-rpm");
        for (int i = 0; i < 15; i++) game.Do("click dyno-rpm-up");
        game.Do("wait 4");
        Assert.Equal("HOLD 4500 RPM", Text(game, "dyno-mode-status"));
        Assert.InRange(Engine.physics.rpm, 4300f, 4700f);
        Assert.True(Engine.physics.T_dyno_brake > 50f);
        Assert.InRange(dyno.measuredTorque_Nm, 80f, 250f);
        Assert.True(dyno.measuredPower_kW > 20f);
        Assert.Matches("PWR:[1-9][0-9]*.*TQ:[1-9][0-9]*", Text(game, "dyno-stats-label"));

        // Manual: the excitation slider sets the brake's load.
        game.Do("click dyno-mode-manual", "set dyno-excitation-slider 40", "wait 0.5");
        Assert.Equal("MANUAL 40%", Text(game, "dyno-mode-status"));
        Assert.True(dyno.brakeTorque_Nm > 300f, $"brake {dyno.brakeTorque_Nm} Nm");

        // Ramp: from the current speed upward at 500 rpm/s.
        game.Do("click dyno-mode-ramp", "click dyno-ramp-start");
        float from = dyno.rampTargetRPM;
        game.Do("wait 1");
        Assert.StartsWith("RAMP ", Text(game, "dyno-mode-status"));
        Assert.InRange(dyno.rampTargetRPM - from, 450f, 550f);
        Assert.True(dyno.measuredPower_kW > 20f);
    }

    [Fact]
    public void TheTurboKitBoostsPastItsSpringAtFullThrottle()
    {
        using var game = FreeTune();
        game.Do("click setup-button", "set exhaust-dropdown Turbo Header", "set forcedinduction-dropdown Turbo Kit");
        Start(game);
        game.Do("key W down", "wait 4");
        Assert.True(Engine.physics.mapKPa > 155f, $"MAP {Engine.physics.mapKPa} kPa");
    }

    [Fact]
    public void CoolantWarmsAndTheFanSwitchesAtItsThreshold()
    {
        using var game = FreeTune();
        game.Do("click options-button", "set opt-warmup-speed 20", "click close-options-button");
        Start(game);
        float ambient = Engine.thermalManager.GetECT_C();
        game.Do("wait 3");
        Assert.True(Engine.thermalManager.GetECT_C() > ambient + 2f);

        // At operating temperature (90 °C) the fan waits for 95 °C; lowered to 80 °C it runs.
        game.Do("click options-button", "click opt-set-operating-temp", "click close-options-button");
        Assert.Equal("OFF", Text(game, "fan-status-label"));
        for (int i = 0; i < 15; i++) game.Do("click fan-threshold-down");
        Assert.Equal("80°C", Text(game, "fan-threshold-value"));
        game.Do("frames 6");
        Assert.True(Engine.thermalManager.FanActive);
        Assert.Equal("ON", Text(game, "fan-status-label"));

        // Back at 95 °C it stops again below its 88 °C off point.
        for (int i = 0; i < 15; i++) game.Do("click fan-threshold-up");
        game.Do("frames 6");
        Assert.True(Engine.thermalManager.GetECT_C() < 88f);
        Assert.Equal("OFF", Text(game, "fan-status-label"));
    }

    [Fact]
    public void OverRevvingWearsPartsAndTheSymptomsReachThePhysics()
    {
        using var game = FreeTune();
        game.Do("click options-button", "set opt-damage-rate 3", "click close-options-button",
            "click ignition-table-button", "set rev-limiter-field 9000");
        Start(game);
        DamageSimulation damage = Engine.damage;

        game.Do("key W down", "wait 2.5", "key W up", "key S down", "wait 2", "key S up", "wait 3");
        Assert.True(damage.GetHealth("head") < 0.9f);
        Assert.True(damage.GetHealth("crankshaft") < 0.95f);
        // A leaking head gasket misfires: back at idle the engine's own misfire rate shows it
        // (a sound engine idles here at about 0.05).
        Assert.True(damage.GetSymptoms().misfireProbability > 0.05f);
        Assert.True(Engine.physics.MisfireRate > 0.15f, $"misfire rate {Engine.physics.MisfireRate}");
        Assert.True(Engine.physics.CombustionHealth < 0.8f);
    }

    [Fact]
    public void RunningWithoutCoolantOverheatsAndWearsTheHead()
    {
        using var game = FreeTune();
        game.Do("click options-button", "set opt-damage-rate 3", "set opt-warmup-speed 20",
            "click opt-set-operating-temp", "click close-options-button");
        Start(game);
        // The coolant drained, as a scenario's CoolantLevel step does it.
        Engine.damage.SetFluidLevels(0f, 1f);

        game.Do("key W down", "wait 8");
        Assert.True(Engine.thermalManager.HeadTemp_C > 130f, $"head {Engine.thermalManager.HeadTemp_C} °C");
        Assert.True(Engine.damage.GetHealth("head") < 0.99f, $"head health {Engine.damage.GetHealth("head")}");
    }

    [Fact]
    public void TheDefaultTuneIsAppliedAtStartAndTheWorkingTuneSavedOnQuit()
    {
        using var game = FreeTune();
        Start(game);
        game.Do("wait 0.5");
        // The stock block's default tune fills the VE table from the physics: the ECU's air
        // matches the real air.
        var tunes = UnityEngine.Object.FindFirstObjectByType<TuneManager>();
        Assert.True(tunes.StartupDefaultApplied);
        float ecuAir = ((PetrolECU)Engine.ecu).air_mass_flow_kps;
        Assert.InRange(ecuAir / Engine.physics.realAirMassFlow_kps, 0.97f, 1.03f);

        game.Do("click ignition-table-button", "set rev-limiter-field 6500",
            "click utility-button-4", "click exit-to-desktop-button");
        Assert.True(Player.QuitRequested);
        string saved = TuneSaveLoadManager.PathForName(TuneManager.WorkingTuneName);
        Assert.StartsWith(game.DataPath, saved);
        TuneFile file = TuneSaveLoadManager.Load(saved, out bool tooNew, out string error);
        Assert.Null(error);
        Assert.True(file.tune.TryGetScalar(TuneCodec.S_REV_LIMITER_RPM, out float limit));
        Assert.Equal(6500f, limit);

        // The next run starts from the stock default again; the quicksave stays on disk.
        using var again = FreeTune(game.DataPath);
        again.Do("frames 2");
        Assert.Equal(7000f, Engine.ecu.GetConfig().revLimiterRPM);
        Assert.True(File.Exists(saved));
    }
}
