using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The sound jobs through FreeTune and typed input, read from the stand-in's mix
/// (AudioListener.GetOutputData / GetSpectrumData).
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
        Assert.Equal(0f, Find<EngineSoundSynthV4>().GetComponent<AudioSource>().volume);
    }

    static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

    static float Rms(float[] x) => x.Length == 0 ? 0f : (float)Math.Sqrt(x.Sum(v => (double)v * v) / x.Length);

    /// <summary>The last n samples of the left output channel.</summary>
    static float[] Recent(int n)
    {
        var x = new float[n];
        AudioListener.GetOutputData(x, 0);
        return x;
    }

    /// <summary>RMS of the last 0.34 s of the left output channel.</summary>
    static float RecentRms() => Rms(Recent(16384));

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
            float[] frame = Recent(Sr / 60);
            level[f] = Rms(frame);
            Assert.All(frame, v => Assert.True(v >= -1f && v <= 1f));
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
        game.Do("wait 0.3", "pointer crank-button down 10 10", "wait 0.5");
        // The key is off: the starter neither turns the engine nor sounds, and the engine is not heard.
        Assert.Equal(0f, Find<EngineController>().physics.rpm);
        AssertSilent();
        game.Do("pointer crank-button up 10 10");
        MuteEngine(game);
        // Key on, measured before the engine catches; the key goes off as the starter is released.
        game.Do("click ignition-button", "pointer crank-button down 10 10", "wait 0.45");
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
    public void TurboWhinePitchFollowsTheShaftSpeedUnderBoost()
    {
        using var game = new Game();
        game.Do(FreeTune);
        game.Do("click setup-button", "set exhaust-dropdown Turbo Header", "set forcedinduction-dropdown Turbo Kit",
            "click close-setup-button");
        game.Do(Start);
        game.Do("set throttle-slider 100", "wait 4");
        var engine = Find<EngineController>();
        var fi = engine.engineManager.forcedInduction;
        // The synth's pitch: linear in shaft speed, 500..13000 Hz for the lightest rotor down to
        // 300..7000 Hz for the heaviest, times the pitch scale and the root of blades over 10.
        float heavy = Mathf.InverseLerp(1e-5f, 1e-3f, fi.turboInertia_kgm2);
        float whineHz = Mathf.Lerp(Mathf.Lerp(500f, 300f, heavy), Mathf.Lerp(13000f, 7000f, heavy),
            engine.turbo.GetShaftSpeedNorm()) * fi.whinePitchScale * Mathf.Sqrt(fi.turboBladeCount / 10f);
        float peakHz = PeakHz(4000f, 16000f);

        Assert.True(engine.turbo.GetCurrentBoost_bar() > 0.4f, $"boost {engine.turbo.GetCurrentBoost_bar()} bar");
        Assert.InRange(peakHz, whineHz * 0.98f, whineHz * 1.02f);
    }

    [Fact]
    public void SavedEngineVolumeHoldsOnTheNextStartAndAfterAPartSwap()
    {
        string data;
        using (var first = new Game())
        {
            data = first.DataPath;
            first.Do(FreeTune);
            MuteEngine(first);
            first.Do("click setup-button", "set exhaust-dropdown Turbo Header", "click close-setup-button", "wait 0.5");
            first.Do(Start);
            Assert.Contains("RUNNING", first.Do("dump engine-state-label"));
            AssertSilent();
        }
        using var game = new Game(data);
        game.Do("click btn-0", "wait 0.5");
        game.Do(Start);
        Assert.Contains("RUNNING", game.Do("dump engine-state-label"));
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
        // The scene's fan loop holds a blank placeholder clip: a tone is written into it to be heard.
        var fan = Find<FanController>();
        fan.audioSource.clip.SetData(Enumerable.Range(0, Sr).Select(i => 0.5f * Mathf.Sin(2f * Mathf.PI * 200f * i / Sr)).ToArray(), 0);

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
}
