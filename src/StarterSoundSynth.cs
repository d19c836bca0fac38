using UnityEngine;

/// <summary>
/// The starter motor's sound while the engine cranks: a pinion clunk as it engages, armature
/// whine and pinion/ring-gear mesh whose pitch follows the motor speed (engine rpm × pinion
/// ratio), brush hiss, and the labouring "rurr-rurr" of each compression stroke. When the engine
/// catches and outruns the pinion the motor free-spins higher; when the key is released it spins
/// down. Silent (exact zeros) otherwise, and with the key off. Reads EngineController.cranking
/// and ignitionOn, found by type.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class StarterSoundSynth : MonoBehaviour
{
    /// <summary>Ring gear teeth over pinion teeth: motor rpm per engine rpm while engaged.</summary>
    private const float PINION_RATIO = 12f;
    private const float PINION_TEETH = 10f;
    private const float ARMATURE_SLOTS = 12f;
    /// <summary>Unloaded motor speed at full voltage, rpm.</summary>
    private const float FREE_RPM = 6000f;
    /// <summary>Fallback for EngineConfig.crankingRPM, where the starter disengages.</summary>
    private const float DEFAULT_DISENGAGE_RPM = 500f;

    /// <summary>Output level; GameSettings.Apply sets 0.55 × master × starter volume.</summary>
    [Range(0f, 2f)] public float outputVolume = 0.55f;

    private AudioSource _src;
    private int _sr;
    private AudioClip _keepAlive;
    private EngineController _engine;

    // Written by Update (main thread), read by OnAudioFilterRead.
    private volatile bool _cranking;
    private float _engineRpm;
    private float _voltFactor = 1f;
    private float _disengageRpm = DEFAULT_DISENGAGE_RPM;
    private int _cylinders = 4;

    // Audio-thread state.
    private bool _wasCranking;
    private float _motorRpm, _envelope, _engaged;
    private float _armPhase, _meshPhase, _compPhase;
    private float _clunkEnv;
    private float _clunkPhase;
    private uint _rng = 0x1B873593u;
    private float _brushLp1, _brushLp2, _meshNoise;
    private float _dcX1, _dcY1;

    private void Awake()
    {
        _src = GetComponent<AudioSource>();
        _src.playOnAwake = true;
        _src.loop = true;
        _src.spatialBlend = 0f;
        _sr = AudioSettings.outputSampleRate;
        if (_src.clip == null)
        {
            int n = Mathf.Max(_sr / 4, 1024);
            _keepAlive = AudioClip.Create("StarterSynth", n, 2, _sr, false);
            _keepAlive.SetData(new float[n * 2], 0);
            _src.clip = _keepAlive;
        }
    }

    private void OnEnable()
    {
        if (_src != null && !_src.isPlaying) _src.Play();
    }

    private void OnDisable()
    {
        if (_src != null) _src.Stop();
    }

    private void Update()
    {
        // The engine may be built after this object, so a missing one is looked for again.
        if (_engine == null)
        {
            _engine = FindFirstObjectByType<EngineController>();
        }
        if (_engine == null)
        {
            _cranking = false;
            return;
        }

        EnginePhysics phys = _engine.physics;
        _engineRpm = phys != null ? Mathf.Max(0f, phys.rpm) : 0f;
        // A sagging battery slows the motor: full speed at 12.6 V, about half at 8 V.
        _voltFactor = Mathf.Clamp(_engine.GetVoltage_V() / 12.6f, 0.3f, 1.1f);
        EngineConfig cfg = _engine.engineManager != null ? _engine.engineManager.runtimeConfig : null;
        if (cfg != null)
        {
            _cylinders = Mathf.Max(1, cfg.cylinders);
            _disengageRpm = cfg.crankingRPM > 0f ? cfg.crankingRPM : DEFAULT_DISENGAGE_RPM;
        }
        _cranking = _engine.cranking && _engine.ignitionOn;
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (data == null || data.Length == 0) return;
        bool cranking = _cranking;
        if (!cranking && _envelope < 0.0005f && _clunkEnv < 0.0005f)
        {
            _wasCranking = false;
            _motorRpm = 0f;
            System.Array.Clear(data, 0, data.Length);
            return;
        }

        float sr = _sr;
        // Key turned: the solenoid throws the pinion in with a clunk; key released: a lighter clack.
        if (cranking != _wasCranking)
        {
            _clunkEnv = cranking ? 1f : 0.45f;
            _clunkPhase = 0f;
            _wasCranking = cranking;
        }

        float engineRpm = _engineRpm;
        bool engaged = cranking && engineRpm < _disengageRpm;
        float targetRpm = !cranking ? 0f
                        : engaged ? engineRpm * PINION_RATIO
                        : FREE_RPM * _voltFactor;
        // The motor winds up in about 50 ms and coasts down in about 0.3 s.
        float rpmCoef = 1f - Mathf.Exp(-1f / (sr * (cranking ? 0.05f : 0.3f)));
        float envCoef = 1f - Mathf.Exp(-1f / (sr * (cranking ? 0.02f : 0.1f)));
        float engageCoef = 1f - Mathf.Exp(-1f / (sr * 0.03f));
        float clunkDecay = Mathf.Exp(-1f / (sr * 0.04f));
        float compHz = engineRpm / 60f * _cylinders * 0.5f;
        float halfSr = sr * 0.45f;

        for (int i = 0; i < data.Length; i += channels)
        {
            _envelope += ((cranking ? 1f : 0f) - _envelope) * envCoef;
            _engaged += ((engaged ? 1f : 0f) - _engaged) * engageCoef;

            // Each compression stroke loads the motor: it slows and labours, then frees up.
            _compPhase += compHz / sr;
            if (_compPhase >= 1f) _compPhase -= 1f;
            float comp = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * _compPhase);
            comp = comp * comp * comp * _engaged;
            _motorRpm += (targetRpm * (1f - 0.12f * comp) - _motorRpm) * rpmCoef;

            float rotHz = _motorRpm / 60f;
            float speedNorm = Mathf.Clamp01(_motorRpm / FREE_RPM);
            float white = NextWhite();

            float armHz = Mathf.Min(rotHz * ARMATURE_SLOTS, halfSr);
            _armPhase += armHz / sr;
            if (_armPhase >= 1f) _armPhase -= 1f;
            float arm = Mathf.Sin(2f * Mathf.PI * _armPhase) + 0.35f * Mathf.Sin(4f * Mathf.PI * _armPhase)
                      + 0.15f * Mathf.Sin(6f * Mathf.PI * _armPhase);

            // Gear mesh: a buzzy, slightly rough tone at the tooth rate, only with the pinion in.
            float meshHz = Mathf.Min(rotHz * PINION_TEETH, halfSr);
            _meshPhase += meshHz / sr;
            if (_meshPhase >= 1f) _meshPhase -= 1f;
            _meshNoise += (white - _meshNoise) * 0.05f;
            float meshWave = Mathf.Clamp(Mathf.Sin(2f * Mathf.PI * _meshPhase) * 2.5f, -1f, 1f);
            float mesh = meshWave * (1f + 2f * _meshNoise) * _engaged;

            // Brush hiss: white noise through two one-pole low-passes, high part kept.
            _brushLp1 += (white - _brushLp1) * 0.5f;
            _brushLp2 += (_brushLp1 - _brushLp2) * 0.08f;
            float brush = _brushLp1 - _brushLp2;

            float labour = 0.75f + 0.5f * comp;
            float s = (arm * 0.35f + mesh * 0.3f + brush * 0.5f) * (0.25f + 0.75f * speedNorm) * labour * _envelope;

            if (_clunkEnv > 0.0005f)
            {
                _clunkPhase += 95f / sr;
                if (_clunkPhase >= 1f) _clunkPhase -= 1f;
                s += (Mathf.Sin(2f * Mathf.PI * _clunkPhase) * 0.8f + white * 0.3f * _clunkEnv) * _clunkEnv;
                _clunkEnv *= clunkDecay;
            }

            s *= outputVolume;
            // DC blocker, then a hard bound.
            float y = s - _dcX1 + 0.995f * _dcY1;
            _dcX1 = s;
            _dcY1 = y;
            y = Mathf.Clamp(y, -1f, 1f);
            for (int c = 0; c < channels; c++) data[i + c] = y;
        }
    }

    /// <summary>Seeded xorshift white noise in [-1, 1]; allocation-free on the audio thread.</summary>
    private float NextWhite()
    {
        _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5;
        return (_rng & 0x00FFFFFF) * (2f / 16777215f) - 1f;
    }
}
