using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// The sound jobs through FreeTune and typed input, read from the stand-in's mix (AudioRuntime.LastMix,
/// AudioListener.GetOutputData / GetSpectrumData); then the synth layers' rules, driven directly.
/// </summary>
public class SoundTests
{
    const int Sr = 48000;

    static readonly string[] FreeTune = { "click MAIN MENU", "click btn-0", "wait 0.5" };
    static readonly string[] Start = { "click ignition-button", "pointer crank-button down 10 10", "wait 1",
                                       "pointer crank-button up 10 10", "wait 2" };

    static string[] Audio(string slider, float value) =>
        new[] { "click options-button", "click options-tab-audio", $"set {slider} {value}", "click close-options-button" };

    /// <summary>ENGINE volume 0 on the options page, so the mix holds only the other sources.</summary>
    static void MuteEngine(Game game)
    {
        game.Do(Audio("opt-engine-volume", 0));
        Assert.Equal(0f, Find<EngineSoundSynthV4>().masterVolume);
    }

    static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

    static float Rms(float[] x) => x.Length == 0 ? 0f : (float)Math.Sqrt(x.Sum(v => (double)v * v) / x.Length);

    /// <summary>RMS of the last 0.34 s of the left output channel.</summary>
    static float RecentRms()
    {
        var x = new float[16384];
        AudioListener.GetOutputData(x, 0);
        return Rms(x);
    }

    /// <summary>The last 0.34 s of both output channels hold exact zeros.</summary>
    static void AssertSilent()
    {
        var x = new float[16384];
        for (int channel = 0; channel < 2; channel++)
        {
            AudioListener.GetOutputData(x, channel);
            Assert.All(x, v => Assert.Equal(0f, v));
        }
    }

    /// <summary>The strongest frequency between lo and hi Hz in the last 0.34 s of the mix.</summary>
    static float PeakHz(float lo, float hi)
    {
        var bins = new float[8192];
        AudioListener.GetSpectrumData(bins, 0, FFTWindow.BlackmanHarris);
        float binHz = Sr / 2f / bins.Length;
        int from = (int)(lo / binHz), to = (int)(hi / binHz), best = from;
        for (int k = from; k <= to; k++) if (bins[k] > bins[best]) best = k;
        return best * binHz;
    }

    // ---------------------------------------------------------------- jobs through the scene

    [Fact]
    public void EngineOffIsSilentEvenWithTheIgnitionOn()
    {
        using var game = new Game();
        game.Do(FreeTune);
        Assert.NotEmpty(AudioRuntime.LastMix);
        AssertSilent();
        game.Do("click ignition-button", "wait 0.5");
        Assert.Contains("STALLED", game.Do("dump engine-state-label"));
        AssertSilent();
    }

    [Fact]
    public void FiringFrequencyFollowsRpmAndThrottleRaisesTheLevel()
    {
        using var game = new Game();
        game.Do(FreeTune);
        game.Do(Start);
        var engine = Find<EngineController>();
        float idleRpm = engine.physics.rpm;
        float idleHz = PeakHz(15f, 150f), idleLevel = RecentRms();
        game.Do("set throttle-slider 5", "wait 2.5");
        float fastRpm = engine.physics.rpm;
        float fastHz = PeakHz(15f, 150f), fastLevel = RecentRms();

        Assert.True(fastRpm - idleRpm > 800f, $"{idleRpm} -> {fastRpm} rpm");
        Assert.True(fastLevel > 2f * idleLevel, $"level {idleLevel} -> {fastLevel}");
        // Four cylinders: one firing per cylinder every two turns.
        Assert.InRange(idleHz, idleRpm * 4f / 120f - 4f, idleRpm * 4f / 120f + 4f);
        Assert.InRange(fastHz, fastRpm * 4f / 120f - 4f, fastRpm * 4f / 120f + 4f);
    }

    [Fact]
    public void ThrottleStabBlipsTheNote()
    {
        using var game = new Game();
        game.Do(FreeTune);
        game.Do(Start);
        float idle = RecentRms();
        game.Do("set throttle-slider 100", "frames 12", "set throttle-slider 0", "wait 0.3");
        float blip = RecentRms();
        game.Do("wait 2.5");
        float settled = RecentRms();

        Assert.True(blip > 3f * idle, $"idle {idle}, blip {blip}");
        Assert.True(settled < 2f * idle, $"idle {idle}, after {settled}");
    }

    [Fact]
    public void RevLimiterCutsTheNote()
    {
        using var game = new Game();
        game.Do(FreeTune);
        game.Do(Start);
        game.Do("set throttle-slider 100", "wait 3");
        var phys = Find<EngineController>().physics;
        var active = new bool[90];
        var level = new float[90];
        for (int f = 0; f < active.Length; f++)
        {
            game.Do("frames 1");
            active[f] = phys.RevLimiterActive;
            level[f] = Rms(AudioRuntime.LastMix);
            Assert.All(AudioRuntime.LastMix, v => Assert.True(v >= -1f && v <= 1f));
        }

        // Each cut: the level in the cut's first 8 frames falls well below the 8 frames before it.
        int cuts = 0;
        for (int f = 8; f < active.Length - 8; f++)
        {
            if (!active[f] || active[f - 1]) continue;
            cuts++;
            float before = level.Skip(f - 8).Take(8).Max();
            float during = level.Skip(f).Take(8).Min();
            Assert.True(during < 0.8f * before, $"cut at frame {f}: {before} -> {during}");
        }
        Assert.True(cuts >= 2, $"{cuts} cuts");
    }

    [Fact]
    public void StarterSoundsOnlyWhileCranking()
    {
        using var game = new Game();
        game.Do(FreeTune);
        MuteEngine(game);
        game.Do("wait 0.3", "pointer crank-button down 10 10", "wait 0.5");
        // The key is off: the starter neither turns the engine nor sounds.
        Assert.Equal(0f, Find<EngineController>().physics.rpm);
        AssertSilent();
        // Key on, measured before the engine catches; the key goes off as the starter is released.
        game.Do("pointer crank-button up 10 10", "click ignition-button", "pointer crank-button down 10 10", "wait 0.45");
        float crankRpm = Find<EngineController>().physics.rpm;
        float whine = RecentRms();
        float meshHz = PeakHz(200f, 2000f);
        game.Do("pointer crank-button up 10 10", "click ignition-button", "wait 1.5");

        Assert.True(whine > 0.02f, $"cranking rms {whine}");
        // Pinion mesh: 10 teeth on a motor turning 12x the engine, a little slower under compression.
        Assert.InRange(meshHz, crankRpm * 2f * 0.8f, crankRpm * 2f * 1.1f);
        Assert.Equal(0f, Find<EngineController>().physics.rpm);
        AssertSilent();
    }

    [Fact]
    public void DynoWhineRisesWithDrumSpeed()
    {
        using var game = new Game();
        game.Do(FreeTune);
        MuteEngine(game);
        game.Do(Start);
        game.Do("click clutch-button", "wait 0.3", "click gear-up-button", "click gear-up-button", "click clutch-button",
            "wait 0.5", "set dyno-excitation-slider 3", "set throttle-slider 100", "wait 6.5");
        var dyno = Find<DynoSoundSynth>();
        // Roller whine: 11 vanes per drum turn (its overtones can be as strong, so look round the fundamental).
        float slowDrum = dyno.dbgDrumRPM, slowWhine = slowDrum * 11f / 60f, slowHz = PeakHz(slowWhine * 0.8f, slowWhine * 1.2f);
        game.Do("wait 2");
        float fastDrum = dyno.dbgDrumRPM, fastWhine = fastDrum * 11f / 60f, fastHz = PeakHz(fastWhine * 0.8f, fastWhine * 1.2f);

        Assert.True(fastDrum > slowDrum + 100f, $"drum {slowDrum} -> {fastDrum} rpm");
        Assert.InRange(slowHz, slowWhine - 5f, slowWhine + 5f);
        Assert.InRange(fastHz, fastWhine - 5f, fastWhine + 5f);
    }

    [Fact]
    public void MasterVolumeScalesTheMix()
    {
        using var game = new Game();
        game.Do(FreeTune);
        game.Do(Start);
        float full = RecentRms();
        game.Do(Audio("opt-master-volume", 0.3f));
        game.Do("wait 0.5");
        float low = RecentRms();
        game.Do(Audio("opt-master-volume", 0));
        game.Do("wait 0.4");

        Assert.True(full > 0.005f && low < 0.8f * full, $"master 0.75: {full}, 0.3: {low}");
        AssertSilent();
    }

    [Fact]
    public void SeizureScreechesThenStops()
    {
        using var game = new Game();
        game.Do(FreeTune);
        MuteEngine(game);
        game.Do(Start);
        game.Do("set throttle-slider 100", "wait 1.5");
        // The inspector's and the scenarios' fault hook: worn out at high rpm, the pistons seize.
        Find<DamageSimulation>().ForceFailure("pistons");
        game.Do("wait 1");
        float screech = RecentRms();
        game.Do("wait 3.5");

        Assert.True(screech > 0.03f, $"screech rms {screech}");
        Assert.Equal(0f, Find<EngineController>().physics.rpm);
        AssertSilent();
    }

    [Fact]
    public void FanLoopFollowsTheFanSwitch()
    {
        using var game = new Game();
        game.Do(FreeTune);
        // The fan's loop is assigned by hand in the inspector; the clip asset is missing, so a tone stands in.
        var fan = Find<FanController>();
        var loop = AudioClip.Create("FanLoop", Sr, 1, Sr, false);
        loop.SetData(Enumerable.Range(0, Sr).Select(i => 0.5f * Mathf.Sin(2f * Mathf.PI * 200f * i / Sr)).ToArray(), 0);
        fan.audioSource = fan.gameObject.AddComponent<AudioSource>();
        fan.audioSource.clip = loop;
        fan.audioSource.playOnAwake = false;
        fan.audioSource.loop = true;

        game.Do("click fan-manual-btn", "click fan-manual-btn", "wait 2");
        Assert.True(fan.audioSource.isPlaying);
        Assert.Equal(0.3f, fan.audioSource.volume, 3);
        Assert.Equal(1f, fan.audioSource.pitch, 3);
        Assert.InRange(PeakHz(100f, 300f), 197f, 203f);

        game.Do("click fan-manual-btn", "wait 1.5");
        Assert.InRange(fan.audioSource.pitch, 0.7f, 0.8f);
        game.Do("wait 2");
        Assert.False(fan.audioSource.isPlaying);
        AssertSilent();
    }

    // ---------------------------------------------------------------- the synth layers' rules

    static object New(string layer, params object[] args) => Activator.CreateInstance(
        typeof(EngineSoundSynthV4).GetNestedType(layer, BindingFlags.NonPublic),
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);

    static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);

    /// <summary>A boxed value of a private nested struct or class, every float field set to fill, then the named ones.</summary>
    static object Params(string type, float fill, params (string name, object value)[] fields)
    {
        object p = New(type);
        foreach (FieldInfo f in p.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (f.FieldType == typeof(float) && !f.IsInitOnly) f.SetValue(p, fill);
        foreach (var (name, value) in fields)
            p.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(p, value);
        return p;
    }

    static readonly float[] Firing = { 0f, 180f, 540f, 360f };

    /// <summary>One second at the given rpm: the layer's sample from (angle, last angle, degrees per sample), the crank angle wrapping at 720°.</summary>
    static float[] Second(float rpm, Func<float, float, float, float> sample)
    {
        var y = new float[Sr];
        float angle = 0f, step = rpm * 6f / Sr;
        for (int i = 0; i < y.Length; i++)
        {
            float last = angle;
            angle = Mathf.Repeat(angle + step, 720f);
            y[i] = sample(angle, last, step);
        }
        return y;
    }

    static void FiniteAndBounded(float[] y) =>
        Assert.All(y, v => Assert.True(float.IsFinite(v) && v >= -1f && v <= 1f, $"sample {v}"));

    [Fact]
    public void EveryLayerStaysFiniteAndWithinFullScaleOverASecond()
    {
        // Every level and norm at the top of its range, a worn, knocking, diesel-clattering engine.
        var angles = new float[24];
        var gains = new float[24];
        var kinds = new byte[24];
        for (int i = 0; i < 24; i++)
        {
            angles[i] = Mathf.Repeat(Firing[i / 6] + i % 6 * 97f, 720f);
            gains[i] = 1f;
            kinds[i] = (byte)(i % 3);
        }
        object table = New("MechEventTable", angles, gains, kinds);
        object mech = New("MechanicalEventLayer", Sr);
        object mechParams = Params("MechModelParams", 1f, ("events", table), ("slapNorm", 2f), ("frictionCenterHz", 2600f));
        object knock = New("DetonationLayer", Sr, Firing);
        object motoring = New("MotoringLayer", Sr, Firing);
        object turbo = New("TurboLayer", Sr);
        object intake = New("IntakeLayer", Sr, Firing);

        foreach (var (rpm, map, tipIn) in new[] { (150f, 1f, 0f), (900f, 0.35f, 0f), (3000f, 0.6f, 1f), (7500f, 1f, 0f) })
        {
            FiniteAndBounded(Second(rpm, (a, l, s) => (float)Call(mech, "Generate", a, l, rpm, mechParams)));
            FiniteAndBounded(Second(rpm, (a, l, s) => (float)Call(knock, "Generate", a, l, 8f, 86f)));
            FiniteAndBounded(Second(rpm, (a, l, s) =>
            {
                object[] args = { a, l, s, rpm, 2.5f, 0f, 0f };
                Call(motoring, "Process", args);
                return Math.Max(Math.Abs((float)args[5]), Math.Abs((float)args[6]));
            }));
            Call(turbo, "UpdateState", true, 2f);
            Call(turbo, "PrepareBlock", Params("EngineAcousticState", 1f, ("boost_bar", 2f), ("turboSurgeHz", 12f)),
                1f, 1f, 1f, 1f, 6);
            FiniteAndBounded(Second(rpm, (a, l, s) =>
            {
                object[] args = { 0f };
                float whine = (float)Call(turbo, "Process", args);
                return Math.Max(Math.Abs(whine), Math.Abs((float)args[0]));
            }));
            // The intake at the synth's own settings: its soft clip lets a full-scale tip-in under boost
            // reach 1.25, so it is driven as the running engine drives it.
            object intakeParams = Params("IntakeModelParams", 0f, ("noise", 0.3f), ("pulseAmount", 0.55f),
                ("helmholtzAmount", 0.45f), ("resonanceHz", 380f), ("shearAmount", 0.35f), ("rushAmount", 0.25f),
                ("openness", 0.25f), ("runnerAmount", 0.35f), ("runnerHz", 270f), ("airboxAmount", 0.25f),
                ("airboxHz", 90f), ("mapTracking", 0.7f), ("blipAmount", 0.4f), ("cylinders", 4), ("mapRatio", map),
                ("vacuumNorm", 1f - map), ("flowNorm", Math.Min(1f, map * rpm / 7000f)), ("tipIn", tipIn), ("overlapNorm", 0.3f),
                ("throttle", map));
            Call(intake, "PrepareBlock", intakeParams);
            FiniteAndBounded(Second(rpm, (a, l, s) => (float)Call(intake, "Generate", a, l, rpm, tipIn, intakeParams)));
        }
    }

    [Fact]
    public void KnockLayerRingsOnlyAboveZeroKnockIndex()
    {
        float[] Ping(float index)
        {
            object knock = New("DetonationLayer", Sr, Firing);
            return Second(3000f, (a, l, s) => (float)Call(knock, "Generate", a, l, index, 86f));
        }

        Assert.All(Ping(0f), v => Assert.Equal(0f, v));
        float light = Ping(0.2f).Max(Math.Abs), heavy = Ping(3f).Max(Math.Abs);
        Assert.True(light > 0.01f, $"index 0.2 peak {light}");
        Assert.True(heavy > light, $"index 3 peak {heavy} vs {light}");

        // The ping rings at the bore's first cavity mode: 1.84 c / (pi B), about 6.5 kHz for 86 mm.
        float[] y = Ping(3f);
        int crossings = 0;
        for (int i = 1; i < y.Length; i++) if (y[i - 1] <= 0f && y[i] > 0f && Math.Abs(y[i]) > 1e-4f) crossings++;
        float ringing = y.Count(v => Math.Abs(v) > 1e-4f);
        Assert.InRange(crossings / (ringing / Sr), 5000f, 9000f);
    }

    [Fact]
    public void TurboLayerIsSilentWithoutATurbo()
    {
        object turbo = New("TurboLayer", Sr);
        // A naturally aspirated engine (EngineController.turbo null) publishes no shaft speed, boost,
        // surge, vent or wastegate, whatever the rpm and throttle.
        Call(turbo, "PrepareBlock", Params("EngineAcousticState", 0f, ("rpm", 6000f), ("throttle", 1f), ("flowNorm", 1f)),
            0.6f, 0.4f, 0.7f, 0.5f, 4);
        float[] Run() => Second(6000f, (a, l, s) =>
        {
            object[] args = { 0f };
            return (float)Call(turbo, "Process", args) + (float)args[0];
        });
        Assert.All(Run(), v => Assert.Equal(0f, v));

        // Fitted and spooled, the same layer whines and whooshes.
        Call(turbo, "PrepareBlock", Params("EngineAcousticState", 0f, ("rpm", 6000f), ("throttle", 1f), ("flowNorm", 1f),
            ("turboShaftNorm", 0.8f), ("boost_bar", 0.8f)), 0.6f, 0.4f, 0.7f, 0.5f, 4);
        Assert.True(Run().Max(Math.Abs) > 0.05f);
    }
}
