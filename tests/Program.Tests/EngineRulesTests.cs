using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules the engine's jobs rest on: EnginePhysics (stall, limiter, damage symptoms, wall
/// film) on the FreeTune scene's own engine config, the enrichment modules' curves, Curve1D, and
/// the tune's round trip through TuneCodec and TuneSaveLoadManager.
/// </summary>
public class EngineRulesTests
{
    private const float Dt = 1f / 60f;

    private static EngineController Engine => Object.FindFirstObjectByType<EngineController>();

    /// <summary>The FreeTune scene, for its engine config and ECU (nothing is run).</summary>
    private static Game FreeTune()
    {
        var game = new Game();
        game.Do("click MAIN MENU", "click btn-0");
        return game;
    }

    /// <summary>A bare EnginePhysics on a config, fed as EngineController feeds it (warm, no drivetrain).</summary>
    private sealed class Bench
    {
        public readonly EngineConfig Cfg;
        public readonly EnginePhysics P;
        public float Ect = 90f;

        public Bench(EngineConfig cfg)
        {
            Cfg = cfg;
            P = new EnginePhysics(cfg);
        }

        /// <summary>Fuel for lambda 0.9 on the real air, as a perfect ECU would meter it.</summary>
        public float Fuel => P.realAirMassFlow_kps * 1000f / (Cfg.stoichAFR * 0.9f);

        public void Step(float throttle, bool ignition, bool cranking, float fuel_gps, bool fuelCut = false)
        {
            P.Step(throttle, ignition, cranking, true, fuel_gps, Dt, null, null, 0f, 0, 12.6f, 15f,
                null, Ect, fuelCut, false, 20f);
        }

        /// <summary>Key on and fuelled for the seconds given; the fuel cut follows the limiter in Fuel mode.</summary>
        public void Run(float throttle, float seconds, bool cranking = false)
        {
            for (int i = 0; i < Mathf.RoundToInt(seconds / Dt); i++)
            {
                bool cut = P.RevLimiterActive && Cfg.revLimiterCutMode == LimiterCutMode.Fuel;
                Step(throttle, true, cranking, cut ? 0f : Fuel, cut);
            }
        }

        /// <summary>Cranked for a second, then left idling on a little throttle.</summary>
        public void Start()
        {
            Run(0.05f, 1f, cranking: true);
            Run(0.05f, 1f);
            Assert.True(P.EngineCaught, $"not caught at {P.rpm} rpm");
        }
    }

    // ---------------- EnginePhysics ----------------

    [Fact]
    public void NoCombustionBelowTheThresholdSoTheEngineStalls()
    {
        using var game = FreeTune();
        var bench = new Bench(Engine.ecu.GetConfig());
        EnginePhysics p = bench.P;
        float threshold = p.MinCombustionRPM;

        // From rest the starter turns it, but nothing fires below 60 % of the threshold.
        for (int i = 0; i < 120 && p.rpm < 0.6f * threshold; i++)
        {
            bench.Step(0.05f, true, true, 1f);
            if (p.rpm < 0.6f * threshold) Assert.Equal(0f, p.T_indicated);
        }

        bench.Start();
        // Without fuel the speed falls; the engine is lost below 85 % of the threshold.
        for (int i = 0; i < 600 && p.EngineCaught; i++) bench.Step(0.05f, true, false, 0f);
        Assert.InRange(p.rpm, 0.7f * threshold, 0.85f * threshold);

        // Fuel returns too late: no torque, the crank runs down to rest.
        for (int i = 0; i < 600 && p.rpm > 0.6f * threshold; i++) bench.Step(0.05f, true, false, 0f);
        for (int i = 0; i < 180; i++)
        {
            bench.Step(0.05f, true, false, 1f);
            Assert.Equal(0f, p.T_indicated);
        }
        Assert.Equal(0f, p.rpm);
        Assert.False(p.EngineCaught);
    }

    [Fact]
    public void TheHardLimiterCutsAtTheLimitAndReleasesBelowItsHysteresis()
    {
        using var game = FreeTune();
        EngineConfig cfg = Engine.ecu.GetConfig();
        cfg.revLimiterRPM = 3000f;
        cfg.revLimiterSoftBandRPM = 0f;
        cfg.revLimiterCutMode = LimiterCutMode.Fuel;
        var bench = new Bench(cfg);
        EnginePhysics p = bench.P;
        bench.Start();

        float peak = 0f;
        bool cut = false;
        for (int i = 0; i < 120; i++)
        {
            // Each step decides its cut from the speed it starts at.
            float before = p.rpm;
            bench.Run(1f, Dt);
            peak = Mathf.Max(peak, p.rpm);
            cut |= p.RevLimiterActive;
            if (before >= 3000f) Assert.Equal(1f, p.RevLimiterCutFraction);
        }
        Assert.True(cut);
        Assert.InRange(peak, 3000f, 3150f);
        Assert.True(p.LimiterEpisodeCount > 0);
        Assert.InRange(p.LimiterLastPeakRPM, 3000f, 3150f);
        // Released only below limit − max(100, 3 %): 2900 rpm.
        Assert.InRange(p.LimiterLastReleaseRPM, 2700f, 2900f);

        // Throttle closed: the episode ends and its figures stay.
        bench.Run(0f, 1f);
        Assert.Equal(0f, p.RevLimiterCutFraction);
        Assert.Equal(0f, p.LimiterEngagedTime_s);
        Assert.False(p.RevLimiterActive);
    }

    [Fact]
    public void TheSoftLimiterRampsItsCutAcrossTheBand()
    {
        using var game = FreeTune();
        EngineConfig cfg = Engine.ecu.GetConfig();
        cfg.revLimiterRPM = 3000f;
        cfg.revLimiterSoftBandRPM = 500f;
        cfg.revLimiterCutMode = LimiterCutMode.Spark;
        var bench = new Bench(cfg);
        EnginePhysics p = bench.P;
        bench.Start();
        bench.Run(1f, 2f);
        float before = p.rpm;
        bench.Run(1f, Dt);

        // It feathers inside the band: the demand follows the speed, the measured duty the demand.
        Assert.InRange(before, 2500f, 3000f);
        Assert.Equal(Mathf.InverseLerp(2500f, 3000f, before), p.RevLimiterCutFraction, 4);
        Assert.InRange(p.LimiterCutDuty, p.RevLimiterCutFraction - 0.3f, p.RevLimiterCutFraction + 0.3f);
        // A spark cut leaves the cut charges' fuel unburnt in the exhaust.
        Assert.True(p.UnburntFuelRate_gps > 0.1f * p.CylinderFuelRate_gps);
    }

    [Fact]
    public void DamageSymptomsCapTheRevsAndStopASeizedCrank()
    {
        using var game = FreeTune();
        var bench = new Bench(Engine.ecu.GetConfig());
        EnginePhysics p = bench.P;
        bench.Start();

        DamageSymptoms limp = DamageSymptoms.None;
        limp.limpRevCap = 2000f;
        p.SetDamageSymptoms(limp);
        bench.Run(1f, 2f);
        Assert.InRange(p.rpm, 1700f, 2100f);

        DamageSymptoms seized = DamageSymptoms.None;
        seized.seized = true;
        p.SetDamageSymptoms(seized);
        bench.Run(1f, Dt);
        Assert.Equal(0f, p.rpm);
        Assert.False(p.EngineCaught);
        Assert.Equal(0f, p.T_indicated);
    }

    [Fact]
    public void TheWallFilmBuildsToFuelTimesFractionTimesTauAndEvaporates()
    {
        using var game = FreeTune();
        var bench = new Bench(Engine.ecu.GetConfig());
        EnginePhysics p = bench.P;
        const float fuel = 2f;

        // Starter turning a charge far too rich to fire: injected fuel wets the port.
        for (int i = 0; i < 120; i++) bench.Step(0.05f, true, true, fuel);
        float x = EnginePhysics.EffectiveFilmFraction(EnginePhysics.FilmFractionAt(bench.Ect),
            EnginePhysics.CrankPuddleAt(bench.Ect), p.rpm);
        float tau = EnginePhysics.FilmTauAt(bench.Ect);
        float full = fuel * x * tau;
        Assert.InRange(p.FuelFilmMass_g, 0.95f * full, 1.02f * full);
        Assert.InRange(p.CylinderFuelRate_gps, 0.97f * fuel, 1.01f * fuel);

        // Injection stops: the film evaporates with its time constant.
        int frames = Mathf.RoundToInt(tau / Dt);
        for (int i = 0; i < frames; i++) bench.Step(0.05f, true, true, 0f);
        Assert.InRange(p.FuelFilmMass_g / full, 0.33f, 0.41f);
        for (int i = 0; i < 6 * frames; i++) bench.Step(0.05f, true, true, 0f);
        Assert.True(p.FuelFilmMass_g < 0.01f * full);
    }

    // ---------------- Enrichment modules ----------------

    private static EngineState State(float ect, bool caught, bool cranking = false, float rpm = 900f) =>
        new EngineState { ectCelsius = ect, engineCaught = caught, cranking = cranking, rpm = rpm };

    [Fact]
    public void CrankAndColdEnrichmentFollowTheirCurvesWhileTheyApply()
    {
        var crank = new CrankEnrichment(500f);
        Assert.True(crank.IsActive(State(20f, false, true, 200f)));
        Assert.Equal(2.1f, crank.GetMultiplier(State(20f, false, true, 200f)), 4);
        Assert.Equal(2.35f, crank.GetMultiplier(State(10f, false, true, 200f)), 4);
        Assert.Equal(4.0f, crank.GetMultiplier(State(-60f, false, true, 200f)), 4);
        Assert.Equal(1.25f, crank.GetMultiplier(State(130f, false, true, 200f)), 4);
        Assert.False(crank.IsActive(State(20f, true, false, 900f)));
        Assert.False(crank.IsActive(State(20f, false, true, 0f)));

        // Cold: linear from its seed at -40 °C to 1.0 at +60 °C, applied once running.
        var cold = new ColdEnrichment(2f);
        Assert.Equal(2f, cold.GetMultiplier(State(-40f, true)), 4);
        Assert.Equal(1.5f, cold.GetMultiplier(State(10f, true)), 4);
        Assert.True(cold.IsActive(State(10f, true)));
        Assert.False(cold.IsActive(State(10f, false, true, 200f)));
        Assert.False(cold.IsActive(State(60f, true)));
        Assert.Equal(1f, cold.GetMultiplier(State(100f, true)), 4);
    }

    [Fact]
    public void AfterStartEnrichmentDecaysFromTheStart()
    {
        var ase = new AfterStartEnrichment();
        Assert.False(ase.IsActive(State(20f, true)));
        Assert.Equal(1f, ase.GetMultiplier(State(20f, true)));

        ase.OnEngineStarted(State(20f, true));
        Assert.Equal(1.2f, ase.GetMultiplier(State(20f, true)), 4);
        ase.Tick(5f, State(20f, true));
        Assert.Equal(5f, ase.TimeSinceStart, 4);
        Assert.Equal(1f + 0.2f * 0.65f, ase.GetMultiplier(State(20f, true)), 4);
        // Warm, the curve gives nothing extra.
        Assert.False(ase.IsActive(State(100f, true)));

        ase.Tick(55f, State(20f, true));
        Assert.False(ase.IsActive(State(20f, true)));
        ase.OnEngineStarted(State(20f, true));
        ase.OnEngineStopped();
        Assert.Equal(1f, ase.GetMultiplier(State(20f, true)));
    }

    [Fact]
    public void AccelerationEnrichmentPulsesWithTheLoadRateAndFades()
    {
        var ae = new AccelerationEnrichment();
        EngineState rising = State(80f, true);
        rising.mapRateOfChange = 100f;
        ae.Tick(Dt, rising);
        Assert.Equal(100f, ae.LastEffectiveROC);
        Assert.True(ae.IsActive(rising));
        Assert.Equal(1.15f, ae.GetMultiplier(rising), 4);

        // The pulse lasts 0.25 s at 100 kPa/s and fades linearly.
        EngineState steady = State(80f, true);
        ae.Tick(0.125f, steady);
        Assert.Equal(1.075f, ae.GetMultiplier(steady), 4);
        Assert.Equal(0.5f, ae.PulseProgress, 4);
        ae.Tick(0.125f, steady);
        Assert.False(ae.IsActive(steady));
        Assert.Equal(1f, ae.GetMultiplier(steady));

        // A throttle opening counts as 100 kPa/s per unit per second; a cold engine scales it up.
        var cold = new AccelerationEnrichment();
        EngineState tip = State(20f, true);
        tip.tpsRate = 1f;
        cold.Tick(Dt, tip);
        Assert.Equal(100f, cold.LastEffectiveROC, 4);
        Assert.Equal(1.6f, cold.LastECTScale, 4);
        Assert.Equal(1f + 0.15f * 1.6f, cold.GetMultiplier(tip), 4);
        // Not while cranking.
        var cranking = new AccelerationEnrichment();
        EngineState crank = State(80f, false, true, 200f);
        crank.mapRateOfChange = 400f;
        cranking.Tick(Dt, crank);
        Assert.Equal(1f, cranking.GetMultiplier(crank));
    }

    // ---------------- Curve1D ----------------

    [Fact]
    public void Curve1DInterpolatesAndHoldsItsEndValuesBeyondItsEnds()
    {
        var c = new Curve1D(new[] { 0f, 10f, 20f }, new[] { 1f, 3f, 2f });
        Assert.True(c.IsValid());
        Assert.Equal(1f, c.Evaluate(-5f));
        Assert.Equal(1f, c.Evaluate(0f));
        Assert.Equal(2f, c.Evaluate(5f));
        Assert.Equal(3f, c.Evaluate(10f));
        Assert.Equal(2.5f, c.Evaluate(15f));
        Assert.Equal(2f, c.Evaluate(20f));
        Assert.Equal(2f, c.Evaluate(1000f));

        Assert.False(new Curve1D(new[] { 0f, 1f, 2f }, new[] { 1f, 2f }).IsValid());
        var single = new Curve1D(new[] { 5f }, new[] { 7f });
        Assert.False(single.IsValid());
        Assert.Equal(7f, single.Evaluate(-100f));
        Assert.Equal(1f, new Curve1D().Evaluate(3f));

        Curve1D warmup = Curve1D.CreateWarmupEnrichment();
        Assert.Equal(2f, warmup.Evaluate(-60f));
        Assert.Equal(1.25f, warmup.Evaluate(10f), 4);
        Assert.Equal(1f, warmup.Evaluate(150f));
        Assert.Equal("Coolant Temp (°C)", warmup.GetInputLabel());
    }

    // ---------------- Tune round trip ----------------

    [Fact]
    public void TheTuneRoundTripsThroughTuneCodecAndClampsBadValues()
    {
        using var game = FreeTune();
        IEngineControl ec = Engine.EngineControl;
        EngineConfig cfg = Engine.ecu.GetConfig();
        Curve1D crank = ((PetrolECU)Engine.ecu).EnrichmentModules[0] is CrankEnrichment c ? c.DisplayCurve : null;
        float ve = cfg.veTable.GetCell(3, 4);
        float crankAt20 = crank.outputs[3];
        TunePayload saved = TuneCodec.Capture(ec, cfg);

        cfg.revLimiterRPM = 5000f;
        cfg.revLimiterCutMode = LimiterCutMode.Spark;
        cfg.veTable.SetCell(3, 4, 12f);
        crank.outputs[3] = 9f;
        TuneCodec.Apply(saved, ec, cfg);
        Assert.Equal(7000f, cfg.revLimiterRPM);
        Assert.Equal(LimiterCutMode.Fuel, cfg.revLimiterCutMode);
        Assert.Equal(ve, cfg.veTable.GetCell(3, 4));
        Assert.Equal(crankAt20, crank.outputs[3]);

        // Out of range is clamped, not finite is ignored, a broken curve is skipped.
        var bad = new TunePayload();
        bad.SetScalar(TuneCodec.S_REV_LIMITER_RPM, 50000f);
        bad.SetScalar(TuneCodec.S_OCTANE, float.NaN);
        bad.SetCurve(TuneCodec.K_CRANK, new Curve1D(new[] { 0f, 1f }, new[] { float.PositiveInfinity, 1f }));
        float octane = cfg.fuelOctaneRating;
        TuneCodec.Apply(bad, ec, cfg);
        Assert.Equal(20000f, cfg.revLimiterRPM);
        Assert.Equal(octane, cfg.fuelOctaneRating);
        Assert.Equal(crankAt20, crank.outputs[3]);
    }

    [Fact]
    public void TuneFilesSaveLoadAndRefuseANewerSchema()
    {
        using var game = FreeTune();
        IEngineControl ec = Engine.EngineControl;
        EngineConfig cfg = Engine.ecu.GetConfig();
        cfg.revLimiterRPM = 6400f;
        var file = new TuneFile { displayName = "Round Trip", tune = TuneCodec.Capture(ec, cfg) };

        string path = TuneSaveLoadManager.Save(file, false, out string error);
        Assert.Null(error);
        Assert.Equal(Path.Combine(game.DataPath, "Tunes", "Round Trip.tune.json"), path);
        Assert.Null(TuneSaveLoadManager.Save(file, false, out error));
        Assert.Equal("A tune with that name already exists.", error);

        cfg.revLimiterRPM = 5000f;
        TuneFile loaded = TuneSaveLoadManager.Load(path, out bool tooNew, out error);
        Assert.Null(error);
        Assert.False(tooNew);
        TuneCodec.Apply(loaded.tune, ec, cfg);
        Assert.Equal(6400f, cfg.revLimiterRPM);

        // A file from a newer game: listed and flagged, refused on load.
        string newer = Path.Combine(TuneSaveLoadManager.TunesDirectory, "Newer.tune.json");
        File.WriteAllText(newer, "{\"schemaVersion\": 2, \"displayName\": \"Newer\"}");
        Assert.Null(TuneSaveLoadManager.Load(newer, out tooNew, out error));
        Assert.True(tooNew);
        Assert.NotNull(error);
        TuneSaveLoadManager.TuneFileEntry listed = TuneSaveLoadManager.List().Find(e => e.fileName == "Newer");
        Assert.True(listed.schemaTooNew);

        // An empty file and a missing one are errors, not exceptions.
        string empty = Path.Combine(TuneSaveLoadManager.TunesDirectory, "Empty.tune.json");
        File.WriteAllText(empty, "");
        Assert.Null(TuneSaveLoadManager.Load(empty, out tooNew, out error));
        Assert.Equal("File is empty or unreadable.", error);
        Assert.True(TuneSaveLoadManager.List().Find(e => e.fileName == "Empty").corrupt);
        Assert.Null(TuneSaveLoadManager.Load(Path.Combine(game.DataPath, "nothing.tune.json"), out tooNew, out error));
        Assert.Equal("File not found.", error);
    }
}
