using UnityEngine;

public partial class EngineSoundSynthV4 : MonoBehaviour
{
    /// <summary>
    /// Damped sine rung by strikes: a rotating phasor that loses a fixed share of its length each
    /// sample. Its output starts at zero on a strike, so a ping never clicks. Allocation-free.
    /// </summary>
    private sealed class Resonator
    {
        private float _c, _s, _r;
        private float _re, _im;

        /// <summary>Sets the ring frequency (clamped to 10 Hz – 0.45·sr) and the 1/e decay time.</summary>
        public void Tune(float freqHz, float decaySec, int sr)
        {
            float w = 2f * Mathf.PI * Mathf.Clamp(freqHz, 10f, sr * 0.45f) / sr;
            _c = Mathf.Cos(w);
            _s = Mathf.Sin(w);
            _r = Mathf.Exp(-1f / (sr * decaySec));
        }

        /// <summary>Adds a strike; a strike during a ring adds to it, so peaks stay near the summed amplitudes.</summary>
        public void Strike(float amp) { _re += amp; }

        public float Process()
        {
            float re = (_re * _c - _im * _s) * _r;
            _im = (_re * _s + _im * _c) * _r;
            _re = re;
            // Flushes the tail to exact zero so a finished ring costs no denormal arithmetic.
            if (Mathf.Abs(_re) + Mathf.Abs(_im) < 1e-7f) { _re = 0f; _im = 0f; }
            return _im;
        }
    }

    /// <summary>
    /// True when target lies in the half-open interval (from, to] of the 0–720° cycle, split round
    /// the wrap when to is less than from — the same test the cylinders and the intake use.
    /// </summary>
    private static bool CrossedAngle(float from, float to, float target)
    {
        return to < from ? (target > from || target <= to) : (target > from && target <= to);
    }

    /// <summary>
    /// Crank-locked mechanical noise: valve seat ticks, piston slap and rod knock after firing TDC,
    /// injector ticks and diesel clatter from the event table, over a continuous bed of piston
    /// friction, timing-drive whine and accessory whine. Output is mono at about unit scale.
    /// </summary>
    private sealed class MechanicalEventLayer
    {
        /// <summary>Crank sprocket teeth: the timing-drive whine sits at teeth × rpm/60.</summary>
        private const float TIMING_TEETH = 21f;
        /// <summary>Alternator ripple order: pulley ratio 2.8 × 36 stator ripples per turn.</summary>
        private const float ALTERNATOR_ORDER = 2.8f * 36f;

        private readonly int _sr;
        private readonly EngineSoundSynthV4.AR1NoiseSource _burstNoise;
        private readonly EngineSoundSynthV4.AR1NoiseSource _bedNoise;
        private readonly EngineSoundSynthV4.AR1NoiseSource _beltNoise;
        private readonly EngineSoundSynthV4.BiQuadFilter _injectorBPF = new EngineSoundSynthV4.BiQuadFilter();
        private readonly EngineSoundSynthV4.BiQuadFilter _clatterBPF = new EngineSoundSynthV4.BiQuadFilter();
        private readonly EngineSoundSynthV4.BiQuadFilter _frictionBPF = new EngineSoundSynthV4.BiQuadFilter();
        private readonly EngineSoundSynthV4.BiQuadFilter _beltLP = new EngineSoundSynthV4.BiQuadFilter();
        private readonly Resonator _valveSeat = new Resonator();
        private readonly Resonator _valveLash = new Resonator();
        private readonly Resonator _slapBody = new Resonator();
        private readonly Resonator _slapThump = new Resonator();
        private readonly Resonator _rodKnock = new Resonator();
        private readonly float _injectorDecay;
        private readonly float _clatterDecay;
        private uint _rng = 0x2545F491u;

        private float _injectorEnv, _clatterEnv;
        private float _lastFrictionHz = -1f;
        private float _timingPhase, _alternatorPhase;

        public MechanicalEventLayer(int sr)
        {
            _sr = sr;
            _burstNoise = new EngineSoundSynthV4.AR1NoiseSource(4099, 0f);
            _bedNoise = new EngineSoundSynthV4.AR1NoiseSource(4111, 0.2f);
            _beltNoise = new EngineSoundSynthV4.AR1NoiseSource(4127, 0.6f);
            _injectorBPF.SetBandpass(7200f, 3f, sr);
            _clatterBPF.SetBandpass(1900f, 2.5f, sr);
            _beltLP.SetLowpass(280f, 0.7f, sr);
            _valveSeat.Tune(3400f, 0.0007f, sr);
            _valveLash.Tune(5600f, 0.0012f, sr);
            _slapBody.Tune(950f, 0.004f, sr);
            _slapThump.Tune(260f, 0.007f, sr);
            _rodKnock.Tune(420f, 0.012f, sr);
            // Per-sample decays for the noise bursts: 0.4 ms injector click, 2.5 ms diesel clatter.
            _injectorDecay = Mathf.Exp(-1f / (sr * 0.0004f));
            _clatterDecay = Mathf.Exp(-1f / (sr * 0.0025f));
        }

        public float Generate(float crankAngle, float lastAngle, float instantRpm, in MechModelParams mech)
        {
            float rpm = Mathf.Max(0f, instantRpm);
            MechEventTable table = mech.events;
            if (table != null && rpm > 30f)
            {
                for (int i = 0; i < table.angles.Length; i++)
                {
                    if (CrossedAngle(lastAngle, crankAngle, table.angles[i]))
                    {
                        Trigger(table.kinds[i], table.gains[i], in mech);
                    }
                }
            }

            float white = _burstNoise.Next();
            float events = _valveSeat.Process() + _valveLash.Process()
                         + _slapBody.Process() + _slapThump.Process() + _rodKnock.Process();
            // Noise bursts pass a band-pass, whose 0 dB peak leaves white noise about 0.1 RMS; the
            // gain brings a full-scale tick back to about unit peak.
            events += _injectorBPF.Process(white * _injectorEnv) * 4f;
            events += _clatterBPF.Process(white * _clatterEnv) * 3f;
            _injectorEnv = _injectorEnv > 1e-5f ? _injectorEnv * _injectorDecay : 0f;
            _clatterEnv = _clatterEnv > 1e-5f ? _clatterEnv * _clatterDecay : 0f;

            // Friction bed: band-passed noise that tracks mean piston speed; the filter is redesigned
            // only when the centre moves by more than 20 Hz.
            float centre = mech.frictionCenterHz;
            if (Mathf.Abs(centre - _lastFrictionHz) > 20f)
            {
                _frictionBPF.SetBandpass(centre, 1.2f, _sr);
                _lastFrictionHz = centre;
            }
            float bed = _frictionBPF.Process(_bedNoise.Next()) * 1.5f * mech.frictionLevel * mech.frictionNorm;

            float revNorm = Mathf.Clamp01(rpm / 7000f);
            float tonal = 0f;
            float timingHz = TIMING_TEETH * rpm / 60f;
            if (timingHz < _sr * 0.45f)
            {
                _timingPhase = Mathf.Repeat(_timingPhase + timingHz / _sr, 1f);
                float mesh = Mathf.Sin(2f * Mathf.PI * _timingPhase) + 0.3f * Mathf.Sin(4f * Mathf.PI * _timingPhase);
                tonal += mesh * (1f + 0.25f * white) * mech.timingLevel * 0.12f * (0.4f + 0.6f * revNorm);
            }
            float alternatorHz = ALTERNATOR_ORDER * rpm / 60f;
            if (alternatorHz < _sr * 0.45f)
            {
                _alternatorPhase = Mathf.Repeat(_alternatorPhase + alternatorHz / _sr, 1f);
                tonal += Mathf.Sin(2f * Mathf.PI * _alternatorPhase) * mech.accessoryLevel * 0.05f;
            }
            tonal += _beltLP.Process(_beltNoise.Next()) * mech.accessoryLevel * 0.3f * (0.5f + 0.5f * revNorm);

            float sum = (events + bed + tonal) * mech.mechBase * 1.5f;
            // Soft limit keeps stacked events within ±1 (the rational tanh overshoots by up to 0.6%).
            return Mathf.Clamp(PolynomialTanh.Tanh(sum), -1f, 1f);
        }

        private void Trigger(byte kind, float gain, in MechModelParams mech)
        {
            // Each event gets an independent ±20% strength so repeated ticks never sound looped.
            float jitter = 0.8f + 0.4f * NextRand01();
            float load = mech.load;
            switch (kind)
            {
                case 0:
                    // Valve seat impact; head wear (lash) adds a brighter, louder clack.
                    float lash = mech.valveLash;
                    _valveSeat.Strike(gain * mech.valveLevel * (1f + 1.5f * lash) * jitter);
                    _valveLash.Strike(gain * mech.valveLevel * lash * 1.5f * jitter);
                    break;
                case 1:
                    // Just after firing TDC: piston slap, louder with load and bottom-end wear.
                    float slap = gain * mech.slapLevel * mech.slapNorm * (1f + mech.wear) * jitter;
                    _slapBody.Strike(slap * 0.6f);
                    _slapThump.Strike(slap * 0.5f);
                    if (mech.rodKnock > 0.001f)
                    {
                        _rodKnock.Strike(gain * Mathf.Clamp01(mech.rodKnock) * (0.6f + 0.4f * load) * jitter);
                    }
                    if (mech.dieselCharacter > 0.01f)
                    {
                        _clatterEnv = Mathf.Max(_clatterEnv,
                            gain * Mathf.Clamp01(mech.dieselCharacter) * (0.5f + 0.5f * load) * jitter);
                    }
                    break;
                case 2:
                    // Injector tick, heavier for diesel pump-line injectors.
                    _injectorEnv = Mathf.Max(_injectorEnv, gain * mech.injectorLevel
                        * (0.25f + 0.75f * mech.injNorm)
                        * (1f + Mathf.Clamp01(mech.dieselCharacter)) * jitter);
                    break;
            }
        }

        private float NextRand01()
        {
            _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5;
            return (float)(_rng & 0x00FFFFFF) * (1f / 16777215f);
        }
    }

    /// <summary>
    /// Spark knock: at each cylinder's peak-pressure crossing a knocking charge rings the
    /// combustion chamber's cavity modes, a short metallic ping of about 1.5 ms. Rings more often
    /// and harder as the knock index rises; silent at zero.
    /// </summary>
    private sealed class DetonationLayer
    {
        /// <summary>Degrees after firing TDC where the end gas autoignites (peak pressure).</summary>
        private const float KNOCK_DELAY_DEG = 12f;
        /// <summary>Speed of sound in the hot burnt charge, m/s.</summary>
        private const float GAS_SOUND_SPEED = 950f;

        private readonly int _sr;
        private readonly float[] _knockAngles;
        private readonly Resonator _mode1 = new Resonator();
        private readonly Resonator _mode2 = new Resonator();
        private uint _rng = 0x6D2B79F5u;

        public DetonationLayer(int sr, float[] firingAngles)
        {
            _sr = sr;
            _knockAngles = new float[firingAngles.Length];
            for (int i = 0; i < firingAngles.Length; i++)
            {
                _knockAngles[i] = Mathf.Repeat(firingAngles[i] + KNOCK_DELAY_DEG, 720f);
            }
        }

        public float Generate(float crankAngle, float lastAngle, float knockIndex, float bore_mm)
        {
            if (knockIndex > 0.01f)
            {
                // Chance of a knocking cycle: 0.09 at index 0.05, 0.67 at 1, 0.89 at 4.
                float chance = knockIndex / (knockIndex + 0.5f);
                for (int i = 0; i < _knockAngles.Length; i++)
                {
                    if (CrossedAngle(lastAngle, crankAngle, _knockAngles[i]) && NextRand01() < chance)
                    {
                        Strike(Mathf.Min(0.6f, 0.12f + 0.12f * knockIndex) * (0.6f + 0.4f * NextRand01()), bore_mm);
                    }
                }
            }
            return Mathf.Clamp(_mode1.Process() + 0.6f * _mode2.Process(), -1f, 1f);
        }

        private void Strike(float amp, float bore_mm)
        {
            // First circumferential cavity mode f1 = 1.841·c/(π·B): about 6.5 kHz at 86 mm. Each
            // event is detuned by up to ±3% as the charge temperature varies.
            float bore_m = bore_mm * 0.001f;
            float f1 = 1.841f * GAS_SOUND_SPEED / (Mathf.PI * bore_m) * (0.97f + 0.06f * NextRand01());
            _mode1.Tune(f1, 0.0015f, _sr);
            _mode2.Tune(f1 * 1.66f, 0.001f, _sr);
            _mode1.Strike(amp);
            _mode2.Strike(amp);
        }

        private float NextRand01()
        {
            _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5;
            return (float)(_rng & 0x00FFFFFF) * (1f / 16777215f);
        }
    }

    /// <summary>
    /// The engine spun without combustion: air pumped out at each exhaust opening (outPuff, a
    /// unipolar pressure pulse like a cylinder's) and the compression thump at each TDC (outThump),
    /// which stands out more as the rpm falls.
    /// </summary>
    private sealed class MotoringLayer
    {
        /// <summary>Exhaust valve opening, degrees after firing TDC (50° before BDC).</summary>
        private const float EVO_DEG = 130f;
        /// <summary>Crank degrees over which one pumped puff plays out.</summary>
        private const float PUFF_DEG = 200f;

        private readonly int _nCyl;
        private readonly float[] _tdcAngles;
        private readonly float[] _evoAngles;
        private readonly float[] _puffDeg;
        private readonly EngineSoundSynthV4.AR1NoiseSource _texture;
        private readonly EngineSoundSynthV4.BiQuadFilter _textureLP = new EngineSoundSynthV4.BiQuadFilter();
        private readonly Resonator _thump = new Resonator();
        private readonly Resonator _clunk = new Resonator();

        public MotoringLayer(int sr, float[] firingAngles)
        {
            _nCyl = firingAngles.Length;
            _tdcAngles = new float[_nCyl];
            _evoAngles = new float[_nCyl];
            _puffDeg = new float[_nCyl];
            for (int i = 0; i < _nCyl; i++)
            {
                _tdcAngles[i] = Mathf.Repeat(firingAngles[i], 720f);
                _evoAngles[i] = Mathf.Repeat(firingAngles[i] + EVO_DEG, 720f);
                _puffDeg[i] = -1f;
            }
            _texture = new EngineSoundSynthV4.AR1NoiseSource(7019, 0.5f);
            _textureLP.SetLowpass(900f, 0.7f, sr);
            _thump.Tune(65f, 0.04f, sr);
            _clunk.Tune(210f, 0.01f, sr);
        }

        public void Process(float crankAngle, float lastAngle, float degPerSample, float instantRpm,
                            float compression, out float outPuff, out float outThump)
        {
            float rpm = Mathf.Max(0f, instantRpm);
            float comp = Mathf.Clamp(compression, 0f, 2.5f);
            // The thump grows as the engine slows: full below about 200 rpm, a third at 2000.
            float slowGain = 0.3f + 0.7f * Mathf.Clamp01(1f - rpm / 2000f);
            float puffAmp = 0.35f * Mathf.Sqrt(comp) * (0.5f + 0.5f * Mathf.Clamp01(rpm / 2500f));
            float puff = 0f;
            for (int i = 0; i < _nCyl; i++)
            {
                if (CrossedAngle(lastAngle, crankAngle, _tdcAngles[i]))
                {
                    _thump.Strike(0.45f * comp * slowGain);
                    _clunk.Strike(0.2f * comp * slowGain);
                }
                if (CrossedAngle(lastAngle, crankAngle, _evoAngles[i]))
                {
                    _puffDeg[i] = 0f;
                }
                float d = _puffDeg[i];
                if (d < 0f)
                {
                    continue;
                }
                // Quick rise over the first tenth, then an exponential fall to about 5%.
                float u = d / PUFF_DEG;
                puff += u < 0.1f ? u * 10f : Mathf.Exp(-3.3f * (u - 0.1f));
                d += Mathf.Max(degPerSample, 0f);
                _puffDeg[i] = d >= PUFF_DEG ? -1f : d;
            }
            float texture = 1f + 0.6f * _textureLP.Process(_texture.Next());
            outPuff = Mathf.Clamp(puff * puffAmp * texture, -1f, 1f);
            outThump = Mathf.Clamp(PolynomialTanh.Tanh(_thump.Process() + _clunk.Process()), -1f, 1f);
        }
    }

    private partial class TurboLayer
    {
        private float _fMinHz = 450f, _fMaxHz = 11000f;
        private int _bovMode = 1;
        private int _nHarm = 4;
        private float _surgeHz = 10f;
        /// <summary>Xorshift state for NextRand01; any non-zero seed.</summary>
        private uint _rng = 0x9E3779B9u;

        public TurboLayer(int sr)
        {
            _sr = sr;
            // One-pole per-sample coefficients exp(-1/(sr·τ)).
            _shaftSmoothCoeff = Mathf.Exp(-1f / (sr * 0.08f));
            _ampSmoothCoeff = Mathf.Exp(-1f / (sr * 0.05f));
            _bovAttackDecay = Mathf.Exp(-1f / (sr * 0.06f));
            _bovSustAtkCoeff = Mathf.Exp(-1f / (sr * 0.01f));
            _bovSustRelCoeff = Mathf.Exp(-1f / (sr * 0.12f));
            _chuffDecayCoeff = Mathf.Exp(-1f / (sr * 0.025f));
            _chuffAtkCoeff = Mathf.Exp(-1f / (sr * 0.002f));
            _surgeVentDecay = Mathf.Exp(-1f / (sr * 0.35f));
            _ventAtkCoeff = Mathf.Exp(-1f / (sr * 0.01f));

            _flowNoise = new EngineSoundSynthV4.AR1NoiseSource(5003, 0.2f);
            _bovNoise = new EngineSoundSynthV4.AR1NoiseSource(5011, 0.1f);
            _chuffNoise = new EngineSoundSynthV4.AR1NoiseSource(5021, 0.3f);
            _wgNoise = new EngineSoundSynthV4.AR1NoiseSource(5039, 0.2f);

            _flowFilter = new EngineSoundSynthV4.BiQuadFilter();
            _flowFilter.SetBandpass(2400f, 0.8f, sr);
            _bovFilter = new EngineSoundSynthV4.BiQuadFilter();
            _bovBodyFilter = new EngineSoundSynthV4.BiQuadFilter();
            _chuffFilter = new EngineSoundSynthV4.BiQuadFilter();
            _chuffFilter.SetLowpass(450f, 0.8f, sr);
            _chuffHissFilter = new EngineSoundSynthV4.BiQuadFilter();
            _chuffHissFilter.SetBandpass(3500f, 1f, sr);
            _chuffBodyFilter = new EngineSoundSynthV4.BiQuadFilter();
            _chuffBodyFilter.SetBandpass(130f, 2f, sr);
            _wgFilterExt = new EngineSoundSynthV4.BiQuadFilter();
            _wgFilterExt.SetBandpass(1800f, 2.5f, sr);
            _wgFilterInt = new EngineSoundSynthV4.BiQuadFilter();
            _wgFilterInt.SetBandpass(5000f, 1f, sr);

            // Synth defaults; Configure is only called again when a boosted part is fitted.
            Configure(_fMinHz, _fMaxHz, _bovMode, false);
        }

        /// <summary>
        /// Sets the whine pitch range (Hz, at idle shaft to full shaft), the blow-off valve kind
        /// (0 none, 1 recirculating, 2 atmospheric) and the wastegate kind.
        /// </summary>
        public void Configure(float fMinHz, float fMaxHz, int bovMode, bool externalWastegate)
        {
            _fMinHz = Mathf.Max(20f, fMinHz);
            _fMaxHz = Mathf.Max(_fMinHz, fMaxHz);
            _bovMode = Mathf.Clamp(bovMode, 0, 2);
            _externalWastegate = externalWastegate;
            if (_bovMode == 2)
            {
                // Atmospheric: the charge dumps to air, a loud bright PSSSH.
                _bovFilter.SetBandpass(3200f, 0.7f, _sr);
                _bovBodyFilter.SetBandpass(900f, 1.5f, _sr);
            }
            else
            {
                // Recirculating: the dump returns to the intake, a muffled psh.
                _bovFilter.SetBandpass(1100f, 0.9f, _sr);
                _bovBodyFilter.SetLowpass(350f, 0.8f, _sr);
            }
        }

        /// <summary>
        /// Main thread, once per frame: a rising edge of venting arms one blow-off burst, scaled
        /// by the boost the lift started from; the audio thread picks it up in PrepareBlock.
        /// </summary>
        public void UpdateState(bool venting, float ventStartGauge_bar)
        {
            if (venting && !_wasVenting)
            {
                _pendingVentAmt = Mathf.Clamp01(ventStartGauge_bar / FULL_VOICE_GAUGE_BAR);
                _pendingBovFire = true;
            }
            _wasVenting = venting;
        }

        /// <summary>Audio thread, once per buffer: takes the block's targets from the snapshot.</summary>
        public void PrepareBlock(EngineAcousticState s, float bovLevel, float whooshLevel,
                                 float flutterLevel, float wgLevel, int whineHarmonics)
        {
            _bovLevel = bovLevel;
            _whooshLevel = whooshLevel;
            _flutterLevel = flutterLevel;
            _wgLevel = wgLevel;
            _nHarm = Mathf.Clamp(whineHarmonics, 2, 6);

            float shaft = Mathf.Clamp01(s.turboShaftNorm);
            float boost = Mathf.Clamp01(s.boost_bar);
            _shaftTarget = shaft;
            _whineAmpTarget = Mathf.Pow(shaft, 1.6f) * (0.3f + 0.3f * boost);
            _whooshGain = boost * shaft * (0.3f + 0.7f * Mathf.Clamp01(s.flowNorm)) * (0.3f + 0.7f * Mathf.Clamp01(s.throttle));
            _wgTarget = Mathf.Clamp01(s.turboWGFrac) * shaft * (0.3f + 0.7f * Mathf.Clamp01(s.flowNorm));

            if (_pendingBovFire)
            {
                _pendingBovFire = false;
                if (_bovMode != 0)
                {
                    _bovDumpNorm = _pendingVentAmt;
                    _bovAttackEnv = Mathf.Max(_bovAttackEnv, _bovDumpNorm);
                    _bovBodyGain = _bovMode == 2 ? 0.6f : 1f;
                }
            }
            // The sustained hiss follows the venting progress (1 at the lift, 0 when drained).
            _bovSustainTarget = _bovMode != 0 ? Mathf.Clamp01(s.turboVentNorm) * _bovDumpNorm : 0f;

            _surge = Mathf.Clamp01(s.turboSurge);
            if (_surge > 0.02f && _prevSurgeBlock <= 0.02f)
            {
                // Start of a surge train: one dump of hiss, then the chuffs.
                _surgeVentEnv = 1f;
                _surgePhase01 = 0.999f;
            }
            _prevSurgeBlock = _surge;
            _surgeHz = Mathf.Clamp(s.turboSurgeHz, 2f, 40f);
        }

        /// <summary>
        /// Per sample. Returns the compressor whine; second carries blow-off, surge flutter,
        /// wastegate and whoosh at their own absolute levels.
        /// </summary>
        public float Process(out float second)
        {
            _smoothShaft = _shaftSmoothCoeff * _smoothShaft + (1f - _shaftSmoothCoeff) * _shaftTarget;
            _whineAmp = _ampSmoothCoeff * _whineAmp + (1f - _ampSmoothCoeff) * _whineAmpTarget;

            float whine = 0f;
            if (_whineAmp > 1e-5f)
            {
                _driftPhase = Mathf.Repeat(_driftPhase + 0.37f / _sr, 1f);
                float freq = Mathf.Lerp(_fMinHz, _fMaxHz, _smoothShaft)
                           * (1f + 0.003f * Mathf.Sin(2f * Mathf.PI * _driftPhase));
                _whinePhase01 = Mathf.Repeat(_whinePhase01 + freq / _sr, 1f);
                _whinePhase01B = Mathf.Repeat(_whinePhase01B + freq * 1.004f / _sr, 1f);
                float sum = 0f, norm = 0f, partial = 1f;
                for (int h = 1; h <= _nHarm; h++)
                {
                    if (freq * h > _sr * 0.45f) break;
                    sum += (Mathf.Sin(2f * Mathf.PI * Mathf.Repeat(_whinePhase01 * h, 1f))
                          + 0.5f * Mathf.Sin(2f * Mathf.PI * Mathf.Repeat(_whinePhase01B * h, 1f))) * partial;
                    norm += 1.5f * partial;
                    partial *= 0.45f;
                }
                whine = norm > 0f ? sum / norm * _whineAmp : 0f;
            }

            // Whoosh: flow noise under boost.
            float whoosh = _flowFilter.Process(_flowNoise.Next()) * 2f * _whooshGain * _whooshLevel;

            // Blow-off: an opening burst plus a hiss that follows the draining charge.
            _bovAttackEnv = _bovAttackEnv > 1e-5f ? _bovAttackEnv * _bovAttackDecay : 0f;
            float sustCoef = _bovSustainTarget > _bovSustain ? _bovSustAtkCoeff : _bovSustRelCoeff;
            _bovSustain = sustCoef * _bovSustain + (1f - sustCoef) * _bovSustainTarget;
            float bovNoise = _bovNoise.Next();
            float bov = (_bovFilter.Process(bovNoise) + _bovBodyFilter.Process(bovNoise) * _bovBodyGain)
                      * 2.5f * (_bovAttackEnv + 0.7f * _bovSustain) * _bovLevel;

            // Surge flutter: a chuff each surge cycle while the compressor stalls and recovers.
            if (_surge > 0.02f)
            {
                _surgePhase01 += _surgeHz / _sr;
                if (_surgePhase01 >= 1f)
                {
                    _surgePhase01 -= 1f;
                    _chuffEnv = Mathf.Max(_chuffEnv, _surge);
                }
            }
            _chuffSm = _chuffAtkCoeff * _chuffSm + (1f - _chuffAtkCoeff) * _chuffEnv;
            _chuffEnv = _chuffEnv > 1e-5f ? _chuffEnv * _chuffDecayCoeff : 0f;
            _surgeVentSm = _ventAtkCoeff * _surgeVentSm + (1f - _ventAtkCoeff) * _surgeVentEnv * _surge;
            _surgeVentEnv = _surgeVentEnv > 1e-5f ? _surgeVentEnv * _surgeVentDecay : 0f;
            float chuffNoise = _chuffNoise.Next();
            float hiss = _chuffHissFilter.Process(chuffNoise);
            float flutter = ((_chuffFilter.Process(chuffNoise) * 0.8f + _chuffBodyFilter.Process(chuffNoise) * 3f + hiss * 0.4f) * _chuffSm
                          + hiss * 1.5f * _surgeVentSm) * 2f * _flutterLevel;

            // Wastegate: an external gate screams raspily, an internal one barely hisses.
            _smoothWG = _ampSmoothCoeff * _smoothWG + (1f - _ampSmoothCoeff) * _wgTarget;
            float wg = 0f;
            if (_smoothWG > 1e-4f)
            {
                float wgNoise = _wgNoise.Next();
                wg = _externalWastegate
                    ? _wgFilterExt.Process(wgNoise) * (0.6f + 0.8f * NextRand01()) * 3f
                    : _wgFilterInt.Process(wgNoise) * 0.8f;
                wg *= _smoothWG * _wgLevel;
            }

            second = Mathf.Clamp(PolynomialTanh.Tanh(whoosh + bov + flutter + wg), -1f, 1f);
            return whine;
        }
    }

    private partial class IntakeLayer
    {
        private readonly int _sr;
        private readonly int _nCyl;
        private float[] _ivoAngles;
        private float _intakeEventDeg = 240f;
        private readonly FormantBank _voiceFormants;
        private readonly float[] _chuffEnv;
        private float _envDecay;
        private float _revEnv;
        private float _itbPhase;
        private float _last;
        private float _radGainSm;
        private float _radGainTarget, _gPulse, _gRunner, _gHelm, _gAirbox, _gRoar, _gAirflow, _gHiss, _gVoice, _gRev;
        // Negative so the first PrepareBlock designs every filter.
        private float _lastPulseLpHz = -1f, _lastRunnerHz = -1f, _lastHelmHz = -1f, _lastAirboxHz = -1f, _lastHissHz = -1f;
        private bool _runner3On, _runner5On;
        private readonly BiQuadFilter _pulseLP = new BiQuadFilter();
        private readonly BiQuadFilter _helmBPF = new BiQuadFilter();
        private readonly BiQuadFilter _airboxBPF = new BiQuadFilter();
        private readonly BiQuadFilter _hissBPF = new BiQuadFilter();
        private readonly BiQuadFilter[] _runner = { new BiQuadFilter(), new BiQuadFilter(), new BiQuadFilter() };
        private readonly BiQuadFilter _revBPF = new BiQuadFilter();
        private readonly BiQuadFilter _roarLP = new BiQuadFilter();
        private readonly BiQuadFilter _airflowBPF = new BiQuadFilter();
        private readonly BiQuadFilter _blipFilter = new BiQuadFilter();
        private readonly AR1NoiseSource _ampJitter = new AR1NoiseSource(6007, 0.3f);
        private readonly AR1NoiseSource _pulseNoise = new AR1NoiseSource(6011, 0.2f);
        private readonly AR1NoiseSource _revNoise = new AR1NoiseSource(6029, 0.3f);
        private readonly AR1NoiseSource _roarNoise = new AR1NoiseSource(6037, 0.5f);
        private readonly AR1NoiseSource _hissNoise = new AR1NoiseSource(6043, 0f);
        /// <summary>White noise in [-1, 1]; Generate masks its index with 4095.</summary>
        private readonly float[] _noiseTable = new float[4096];
        private int _noisePos;

        public IntakeLayer(int sr, float[] firingAngles)
        {
            _sr = sr;
            _nCyl = firingAngles.Length;
            _chuffEnv = new float[_nCyl];
            _envDecay = Mathf.Exp(-1f / (sr * 0.005f));
            _voiceFormants = new FormantBank(sr, 3);
            // Default valve events (IVO 10° BTDC, IVC 50° ABDC) until ConfigureEvents runs.
            ConfigureEvents(firingAngles, 10f, 50f);

            // These four are never redesigned per block.
            _revBPF.SetBandpass(550f, 2f, sr);
            _roarLP.SetLowpass(220f, 0.7f, sr);
            _airflowBPF.SetBandpass(1600f, 0.7f, sr);
            _blipFilter.SetBandpass(1800f, 1.2f, sr);

            System.Random rng = new System.Random(6053);
            for (int i = 0; i < _noiseTable.Length; i++)
            {
                _noiseTable[i] = (float)rng.NextDouble() * 2f - 1f;
            }
        }
    }
}
