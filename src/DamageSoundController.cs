using System;
using UnityEngine;

/// <summary>
/// Tunable synthesis parameters for engine damage sounds. This is deliberately
/// data, not code: synthesized industrial sounds are usually broken by two or
/// three wrong constants, and those are fastest to find with a slider.
/// Everything here shapes how big / cinematic the breakage sounds.
/// </summary>
[Serializable]
public class DamageSoundSettings
{
    [Header("Explosion Bang")]

    [Tooltip("Clip length. The long low rumble tail is most of the 'size'")]
    [Range(1f, 5f)]
    public float bangDuration = 3.0f;

    [Tooltip("Sub-bass layer (chest punch). 35-50 Hz typical")]
    [Range(25f, 80f)]
    public float bangSubFrequency = 42f;

    [Tooltip("Body resonance layer — the 'boom' pitch")]
    [Range(50f, 200f)]
    public float bangBoomFrequency = 90f;

    [Tooltip("Low-end decay rate (1/s). Smaller = longer rumble")]
    [Range(0.5f, 6f)]
    public float bangLowDecay = 2.2f;

    [Tooltip("Mid/high noise content. More = snappier but smaller-sounding")]
    [Range(0f, 1f)]
    public float bangBrightness = 0.3f;

    [Tooltip("Burning-debris crackle density in the tail")]
    [Range(0f, 1f)]
    public float bangCrackle = 0.5f;

    [Tooltip("Saturation drive — weight and aggression")]
    [Range(1f, 8f)]
    public float bangDrive = 3.5f;

    [Header("Seizure Screech")]

    [Tooltip("Center frequency of the metal squeal")]
    [Range(400f, 3000f)]
    public float screechFrequency = 1400f;

    [Tooltip("0 = pure tonal squeal, 1 = broadband grinding")]
    [Range(0f, 1f)]
    public float screechNoiseMix = 0.65f;

    [Header("Debris Clatter")]

    [Tooltip("Clip length — how long debris keeps landing")]
    [Range(0.5f, 2.5f)]
    public float clatterDuration = 1.1f;

    [Tooltip("Number of debris impacts")]
    [Range(5, 40)]
    public int clatterDensity = 18;

    [Tooltip("Lowest impact pitch (bigger chunks)")]
    [Range(150f, 1500f)]
    public float clatterFrequencyMin = 350f;

    [Tooltip("Highest impact pitch (small shrapnel). High values = coins/glass")]
    [Range(500f, 4000f)]
    public float clatterFrequencyMax = 1400f;

    [Tooltip("How long each impact rings. High = coin-like ping, low = dead thud")]
    [Range(0f, 1f)]
    public float clatterRing = 0.45f;

    [Tooltip("Tonal ring vs noisy thud per impact. 1 = ringing metal, 0 = dull clunks")]
    [Range(0f, 1f)]
    public float clatterMetallic = 0.6f;

    [Tooltip("Weight of the heavy low floor bounces")]
    [Range(0f, 1f)]
    public float clatterBounceWeight = 1f;

    [Header("Impacts")]

    [Tooltip("Clunk fundamental — lower = heavier machinery")]
    [Range(30f, 120f)]
    public float clunkFrequency = 48f;

    [Header("Mix")]

    [Range(0f, 2f)] public float bangGain = 1f;
    [Range(0f, 2f)] public float clatterGain = 1f;
    [Range(0f, 2f)] public float screechGain = 1f;
    [Range(0f, 2f)] public float clunkGain = 1f;

    [Header("Playback")]

    [Tooltip("Random pitch variation, biased DOWNWARD — upward shifts sound toy-like")]
    [Range(0f, 0.3f)]
    public float pitchVariance = 0.06f;
}

/// <summary>
/// Synthesized damage sounds for the engine: an explosion bang, a debris
/// clatter, a low clunk, and a sustained metallic screech, all generated
/// procedurally (engine-noise style — no audio assets required).
/// </summary>
public class DamageSoundController
{
    private AudioSource _bangSource;
    private AudioSource _impactSource;  // clatter + clunk
    private AudioSource _screechSource; // sustained screech

    private AudioClip _bang;
    private AudioClip _clatter;
    private AudioClip _screech;
    private AudioClip _clunk;

    private DamageSoundSettings _settings;

    /// <summary>Wires up AudioSources on the engine and builds the clips.
    /// Call once during engine setup.</summary>
    public void Init(GameObject host, DamageSoundSettings settings)
    {
        // A null settings object falls back to the defaults, so the later reads of _settings never
        // need a null check.
        _settings = settings ?? new DamageSoundSettings();

        // Three separate sources let a sustained screech run while one-shots play; clatter and
        // clunk share one source, so setting pitch for one also changes any of the other still
        // playing.
        _bangSource = host.AddComponent<AudioSource>();
        _impactSource = host.AddComponent<AudioSource>();
        _screechSource = host.AddComponent<AudioSource>();

        foreach (AudioSource s in new[] { _bangSource, _impactSource, _screechSource })
        {
            s.playOnAwake = false;
            s.spatialBlend = 0f; // 2D: sounds fill the bay, no panning with camera
            s.dopplerLevel = 0f;
        }

        Rebuild();
    }

    /// <summary>Regenerates all clips from the current settings. Also stops
    /// any playing screech, since the old clip is about to be destroyed.</summary>
    public void Rebuild()
    {
        // Stop before destroying the clip so the source never keeps playing a clip that has been
        // freed.
        StopScreech();

        DestroyClip(ref _bang);
        DestroyClip(ref _clatter);
        DestroyClip(ref _screech);
        DestroyClip(ref _clunk);

        // Clips are built at the output rate so playback needs no resampling; the rate is read
        // here, so call Rebuild again if the output rate changes.
        int sr = AudioSettings.outputSampleRate;
        _bang = BuildBang(sr);
        _clatter = BuildClatter(sr);
        _screech = BuildScreech(sr);
        _clunk = BuildClunk(sr);
    }

    private static void DestroyClip(ref AudioClip clip)
    {
        if (clip != null)
        {
            UnityEngine.Object.Destroy(clip);
        }
        clip = null;
    }

    private float _screechEndTime = -1f;
    private float _screechBaseVolume;
    private const float ScreechFade = 0.35f;

    /// <summary>Called every frame while the sound is ringing out. Fades the
    /// screech in its last seconds and stops it exactly when the cue ends.</summary>
    public void Tick()
    {
        // A negative end time means no timed screech is active, so Tick does nothing.
        if (_screechEndTime < 0f) return;

        float remaining = _screechEndTime - Time.time;
        if (remaining <= 0f)
        {
            _screechSource.Stop();
            _screechEndTime = -1f;
        }
        else if (remaining < ScreechFade)
        {
            // Linear ramp over the last 0.35 s, e.g. 0.175 s left gives half of the base volume;
            // outputVolume is applied here as well, so a changed master volume takes effect during
            // the fade.
            _screechSource.volume = _screechBaseVolume * (remaining / ScreechFade) * outputVolume;
        }
    }

    /// <summary>Random pitch in [1 - variance, 1 + variance*0.35]: biased
    /// downward, since +10% reads metal-squeak small but -6..10% reads bigger.</summary>
    private float RandomPitch()
    {
        float v = _settings.pitchVariance;
        // The upward range reuses ScreechFade (0.35) as its ratio, so with variance 0.06 the pitch
        // spans about 0.94 to 1.021; changing the screech fade length also changes this bias.
        return 1f - UnityEngine.Random.Range(0f, v) + UnityEngine.Random.Range(0f, v * ScreechFade);
    }

    public void PlayBang(float volume)
    {
        _bangSource.pitch = RandomPitch();
        _bangSource.PlayOneShot(_bang, Mathf.Clamp01(volume * _settings.bangGain) * outputVolume);
    }

    public void PlayClatter(float volume)
    {
        _impactSource.pitch = RandomPitch();
        _impactSource.PlayOneShot(_clatter, Mathf.Clamp01(volume * _settings.clatterGain) * outputVolume);
    }

    public void PlayClunk(float volume)
    {
        _impactSource.pitch = RandomPitch();
        _impactSource.PlayOneShot(_clunk, Mathf.Clamp01(volume * _settings.clunkGain) * outputVolume);
    }

    public void StartScreech(float volume, float duration)
    {
        _screechBaseVolume = Mathf.Clamp01(volume * _settings.screechGain);
        _screechSource.clip = _screech;
        _screechSource.loop = false;
        _screechSource.volume = _screechBaseVolume * outputVolume;
        _screechSource.pitch = RandomPitch();
        _screechSource.Play();
        // Tick must run every frame for this end time to take effect; the clip itself is 3.4 s, so
        // a duration longer than that ends in silence before the stop.
        _screechEndTime = Time.time + duration;
    }

    public void StopScreech()
    {
        if (_screechSource != null)
        {
            _screechSource.Stop();
        }
        _screechEndTime = -1f;
    }

    // ------------------------------------------------------------------
    // Clip generation (built once at startup; per-sample synthesis is
    // affordable then and would be a GC/CPU disaster at crash time)
    // ------------------------------------------------------------------

    private AudioClip BuildBang(int sr)
    {
        DamageSoundSettings st = _settings;
        float duration = st.bangDuration;
        int n = (int)(sr * duration);
        float[] data = new float[n];
        // Fixed seeds keep every rebuild sounding the same for a given set of settings, so a
        // slider change is heard in isolation.
        System.Random rng = new System.Random(12345);

        // Burning-debris cinders: random micro-crack transients scattered
        // over the first half of the clip.
        int crackCount = Mathf.RoundToInt(24 * st.bangCrackle);
        float[] crackTime = new float[crackCount];
        float[] crackFreq = new float[crackCount];
        float[] crackAmp = new float[crackCount];
        float[] crackDecay = new float[crackCount];
        for (int i = 0; i < crackCount; i++)
        {
            // Cinders start no earlier than 0.12 s, after the initial blast, and spread over half
            // the clip length.
            crackTime[i] = 0.12f + (float)rng.NextDouble() * duration * 0.5f;
            crackFreq[i] = 250f + (float)rng.NextDouble() * 500f;
            crackAmp[i] = 0.25f + (float)rng.NextDouble() * 0.5f;
            crackDecay[i] = 60f + (float)rng.NextDouble() * 60f;
        }

        float subPhase = 0f, boomPhase = 0f, lpBody = 0f, lpHigh = 0f;
        // One-pole lowpass at 300 Hz for the crackle noise
        float crackAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * 300f / sr);

        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sr;
            // Sub sweep: starts slightly higher, settles
            float subF = st.bangSubFrequency * (1f + 2.2f * Mathf.Exp(-14f * t));
            // The phase is accumulated rather than computed from t, so the sweeping frequency
            // stays continuous without clicks.
            subPhase += 2f * Mathf.PI * subF / sr;
            float low = Mathf.Sin(subPhase) * Mathf.Exp(-st.bangLowDecay * t) * 1.5f;
            // second sub octave-ish partial for thump body
            boomPhase += 2f * Mathf.PI * st.bangBoomFrequency / sr;
            low += Mathf.Sin(boomPhase) * Mathf.Exp(-(st.bangLowDecay + 1.8f) * t) * 0.7f;

            // Mid/high noise burst: the 'bite'/impact of the initial blast
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            // One-pole lowpass whose cutoff FALLS from ~3 kHz (mostly noise)
            // to ~250 Hz (mostly the body below) as the sound ages.
            float cutoff = 250f + 2800f * Mathf.Exp(-9f * t);
            // The coefficient is recomputed each sample because the cutoff moves; a one-pole
            // filter with alpha = 1 - exp(-2πfc/sr).
            float alpha2 = 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / sr);
            lpBody += alpha2 * (noise - lpBody);
            float burst = lpBody * Mathf.Exp(-4.5f * t) * (0.5f + 2.2f * st.bangBrightness);

            // Crackle: low-passed noise rumbling under the body
            float crackIn = (float)(rng.NextDouble() * 2.0 - 1.0);
            lpHigh += crackAlpha * (crackIn - lpHigh);
            float crackle = lpHigh * Mathf.Exp(-1.4f * t) * 0.85f;

            // Ignition whoomp: short noise burst in the first 30 ms
            float ignition = t < 0.030f ? noise * (1f - t / 0.030f) * 1.3f : 0f;

            // Debris ticks: sparse ringing cinders in the tail
            float ticks = 0f;
            for (int k = 0; k < crackCount; k++)
            {
                float dt = t - crackTime[k];
                // Each cinder rings for at most 0.1 s, which bounds the inner loop work per
                // sample.
                if (dt < 0f || dt >= 0.1f) continue;
                ticks += Mathf.Sin(2f * Mathf.PI * crackFreq[k] * dt)
                         * Mathf.Exp(-crackDecay[k] * dt) * crackAmp[k];
            }

            float dry = low + burst + crackle + ignition + ticks * 0.5f;
            // Heavy saturation: adds high harmonics = weight and aggression.
            data[i] = (float)Math.Tanh(dry * st.bangDrive * 0.6f) * 0.9f;
        }

        AudioClip clip = AudioClip.Create("DamageBang", n, 1, sr, false);
        clip.SetData(data, 0);
        return clip;
    }

    private AudioClip BuildClatter(int sr)
    {
        DamageSoundSettings st = _settings;
        float duration = st.clatterDuration;
        int n = (int)(sr * duration);
        float[] data = new float[n];
        System.Random rng = new System.Random(54321);

        int count = st.clatterDensity;
        float[] hitTime = new float[count];
        float[] hitFreq = new float[count];
        float[] hitAmp = new float[count];
        float[] hitDecay = new float[count];
        // Min/Max ordering lets the two sliders cross without producing a negative frequency span.
        float freqLo = Mathf.Min(st.clatterFrequencyMin, st.clatterFrequencyMax);
        float freqHi = Mathf.Max(st.clatterFrequencyMin, st.clatterFrequencyMax);
        // Ring 0 gives decay 200/s (dead thud) and ring 1 gives 40/s (longer ping).
        float decayBase = Mathf.Lerp(200f, 40f, st.clatterRing);
        for (int i = 0; i < count; i++)
        {
            // Front-loaded density: many early hits (initial shrapnel burst),
            // tapering off late
            float r = (float)rng.NextDouble();
            // Squaring a uniform value crowds hits toward zero; the 0.25 s subtraction leaves room
            // for the last hits to ring before the clip ends.
            hitTime[i] = r * r * (duration - 0.25f);
            hitFreq[i] = freqLo + (float)rng.NextDouble() * (freqHi - freqLo);
            hitAmp[i] = 0.25f + (float)rng.NextDouble() * 0.45f;
            hitDecay[i] = decayBase * (0.8f + (float)rng.NextDouble() * 0.5f);
        }

        // Big heavy low-frequency floor bounces
        int bigCount = 3;
        float[] bigTime = new float[bigCount];
        float[] bigFreq = new float[bigCount];
        float[] bigAmp = new float[bigCount];
        float[] bigDecay = new float[bigCount];
        for (int i = 0; i < bigCount; i++)
        {
            bigTime[i] = 0.05f + (float)(rng.NextDouble() * 0.55);
            bigFreq[i] = 85f + (float)rng.NextDouble() * 45f;
            bigAmp[i] = (0.5f + (float)rng.NextDouble() * 0.3f) * st.clatterBounceWeight;
            bigDecay[i] = 18f + (float)rng.NextDouble() * 12f;
        }

        // Metallic 1 gives tone weight 1.0 and noise-tail weight 0.4; metallic 0 gives 0.25 and
        // 1.1.
        float hitToneMix = 0.25f + 0.75f * st.clatterMetallic;
        float hitNoiseTailMix = 1.1f - 0.7f * st.clatterMetallic;

        float noiseLp = 0f;
        float bpLow = 0f;
        float noiseCoef = 1f - Mathf.Exp(-2f * Mathf.PI * 1600f / sr);
        float matLow = 1f - Mathf.Exp(-2f * Mathf.PI * 250f / sr);

        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sr;

            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            noiseLp += noiseCoef * (noise - noiseLp);
            bpLow += matLow * (noise - bpLow);

            float hits = 0f;
            float hitTail = 0f;
            float bounceTail = 0f;
            for (int k = 0; k < count; k++)
            {
                float dt = t - hitTime[k];
                // Hits are cut after 0.2 s and bounces after 0.3 s; with decay of 40/s or more the
                // cut falls below audible level.
                if (dt < 0f || dt >= 0.2f) continue;
                float decay = Mathf.Exp(-hitDecay[k] * dt) * hitAmp[k];
                float f = hitFreq[k];
                hits += (Mathf.Sin(2f * Mathf.PI * f * dt)
                      + Mathf.Sin(2f * Mathf.PI * f * 1.83f * dt) * 0.6f
                      + Mathf.Sin(2f * Mathf.PI * f * 2.71f * dt) * 0.35f) * decay;
                // The envelope gates the shared noise stream so every hit gets a noisy attack
                // without needing its own generator.
                hitTail += Mathf.Exp(-140f * dt) * hitAmp[k];
            }

            float bounces = 0f;
            for (int k = 0; k < bigCount; k++)
            {
                float dt = t - bigTime[k];
                if (dt < 0f || dt >= 0.3f) continue;
                bounces += Mathf.Sin(2f * Mathf.PI * bigFreq[k] * dt)
                           * Mathf.Exp(-bigDecay[k] * dt) * bigAmp[k] * 0.6f;
                bounceTail += Mathf.Exp(-30f * dt) * bigAmp[k];
            }

            float dry = hits * 0.55f * hitToneMix
                      + noiseLp * hitTail * hitNoiseTailMix
                      + bounces
                      + bpLow * bounceTail * 1.2f;
            data[i] = (float)Math.Tanh(dry * 1.3f) * 0.85f;
        }

        AudioClip clip = AudioClip.Create("DamageClatter", n, 1, sr, false);
        clip.SetData(data, 0);
        return clip;
    }

    private AudioClip BuildScreech(int sr)
    {
        DamageSoundSettings st = _settings;
        float duration = 3.4f;
        int n = (int)(sr * duration);
        float[] data = new float[n];
        System.Random rng = new System.Random(98765);

        float f0 = st.screechFrequency;
        float phase1 = 0f, phase2 = 0f, phase3 = 0f;
        float noiseLp = 0f, noiseHp = 0f, gritLp = 0f;
        // Subtracting a lowpass at 0.55×f0 from one at 1.7×f0 leaves a noise band around the
        // squeal frequency.
        float harmAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * (f0 * 1.7f) / sr);
        float nAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * (f0 * 0.55f) / sr);
        float crackAlpha = 1f - Mathf.Exp(-2f * Mathf.PI * 300f / sr);

        float dipValue = 1f;
        int dipJump = 0; // samples until re-drawing the dip target

        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sr;
            float fadeIn = Mathf.Min(1f, t / ScreechFade);
            // The clip fades out over its last 0.4 s by itself, separately from the fade done in
            // Tick.
            float fadeOut = Mathf.Clamp01((duration - t) / 0.4f);

            // The gain level is redrawn every 1/18 to 1/32 s, between 0.4 and 1, giving an uneven
            // grinding texture.
            if ((--dipJump) <= 0)
            {
                dipValue = 0.4f + 0.6f * (float)rng.NextDouble();
                dipJump = (int)(sr / (18f + (float)rng.NextDouble() * 14f));
            }

            // Slow frequency wobble = catches (engine relighting under load)
            float wobble = 1f + 0.04f * Mathf.Sin(2f * Mathf.PI * 6.1f * t)
                              + 0.02f * Mathf.Sin(2f * Mathf.PI * 13.7f * t);

            // Three detuned tone partials: chorus grinding instead of a clean beep
            phase1 += 2f * Mathf.PI * f0 * wobble / sr;
            phase2 += 2f * Mathf.PI * (f0 * 1.012f) * wobble / sr;
            phase3 += 2f * Mathf.PI * (f0 * 1.5f) * wobble / sr;
            float tone = (Mathf.Sin(phase1) + Mathf.Sin(phase2)) * 0.5f
                       + Mathf.Sin(phase3) * 0.4f;

            // Grinding noise band
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            noiseLp += harmAlpha * (noise - noiseLp);
            noiseHp += nAlpha * (noise - noiseHp);
            float grind = (noiseLp - noiseHp) * 2.5f;

            // Low-passed grit, pulsing slowly under the whine
            gritLp += crackAlpha * (noise - gritLp);
            float gritMod = Mathf.Sin(2f * Mathf.PI * 8.7f * t);
            float grit = gritLp * (0.5f + 0.5f * gritMod * gritMod) * 1.2f;

            float mix = tone * (1f - st.screechNoiseMix) * 0.5f
                      + grind * st.screechNoiseMix * 1.3f
                      + grit * 0.5f;

            data[i] = (float)Math.Tanh(mix * 1.6f * dipValue) * fadeIn * fadeOut * 0.85f;
        }

        AudioClip clip = AudioClip.Create("DamageScreech", n, 1, sr, false);
        clip.SetData(data, 0);
        return clip;
    }

    private AudioClip BuildClunk(int sr)
    {
        DamageSoundSettings st = _settings;
        int n = (int)(sr * 0.5f);
        float[] data = new float[n];
        System.Random rng = new System.Random(24680);

        float phase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sr;
            // Downward pitch sweep: the classic 'clunk' comes from falling
            // an octave or more in the first 30-60 ms
            float f = st.clunkFrequency * (1f + 2.5f * Mathf.Exp(-20f * t));
            phase += 2f * Mathf.PI * f / sr;
            float body = Mathf.Sin(phase) * Mathf.Exp(-7f * t) * 1.4f;
            // Small metallic ring partial
            float ring = Mathf.Sin(2f * Mathf.PI * 178f * t) * Mathf.Exp(-38f * t) * 0.55f;
            // Initial contact noise
            float click = t < 0.01f
                ? (float)(rng.NextDouble() * 2.0 - 1.0) * Mathf.Exp(-350f * t) * 0.6f
                : 0f;
            float dry = body + ring + click;
            data[i] = (float)Math.Tanh(dry * 1.6f) * 0.85f;
        }

        AudioClip clip = AudioClip.Create("DamageClunk", n, 1, sr, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>Engine-level master volume (0..1); combined with per-sound
    /// gain at play time. Set from the host's audio setup.</summary>
    public float outputVolume = 1f;
}
