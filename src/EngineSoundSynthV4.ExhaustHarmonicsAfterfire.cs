/*
 * Builds the exhaust, harmonic and afterfire layers of the engine synth. DualExhaustSystem splits
 * cylinders into two banks, feeds each bank to its own ExhaustNetwork, and blends the two outputs
 * to stereo. HarmonicGenerator sums 24 sine partials at multiples of the engine-cycle rate and can
 * add a filtered ramp layer locked to crank angle. AfterfireReactor keeps fuel, oxygen and
 * temperature for three ZoneSet zones. Its Tick runs once per 64-sample block and moves gas
 * downstream; when an ignition fires it starts an AfterfireVoice, which is then read each sample
 * through Render.
 */
using UnityEngine;

public partial class EngineSoundSynthV4 : MonoBehaviour
{
    private partial class ExhaustNetwork
    {
        /// <summary>
        /// Pure data record with public fields and no methods; the sec-prefixed fields, kJ2 and
        /// a2Arr sit beside their first-stage counterparts and twoStage is stored with them.
        /// </summary>
        private sealed class RunnerSet
        {
            public int[] cylSlot;
            public float[][] down;
            public float[][] up;
            public int[] pos;
            public float[] lossLp;
            public float lossAlpha;
            public int bufLen;
            public float kJ1;
            public float makeup;
            public int[][] groups;
            public bool twoStage;
            public float[][] secDown;
            public float[][] secUp;
            public int[] secPos;
            public float[] secLossLp;
            public float secLossAlpha;
            public float kJ2;
            public float[] aArr;
            public float[] pJArr;
            public float[] a2Arr;
        }
    }

    /// <summary>
    /// Owns two independent exhaust networks and forwards every setting to both, so left and right
    /// stay matched except where a call scales one side on purpose.
    /// </summary>
    private class DualExhaustSystem
    {
        private readonly EngineSoundSynthV4.ExhaustNetwork _left;
        private readonly EngineSoundSynthV4.ExhaustNetwork _right;

        /// <summary>
        /// The right side gets an 8% longer pipe and a different seed argument, so the two networks
        /// never run with identical settings.
        /// </summary>
        public DualExhaustSystem(int sr, float pipeLen, float egtC)
        {
            _left = new EngineSoundSynthV4.ExhaustNetwork(sr, pipeLen, egtC, 4421);
            _right = new EngineSoundSynthV4.ExhaustNetwork(sr, pipeLen * 1.08f, egtC, 9137);
        }

        /// <summary>
        /// A bank value of exactly 1 sends a cylinder index to the right network, and any other
        /// value sends it to the left. For example, banks {0,1,0,1} gives left {0,2} and right
        /// {1,3}. A null banks array leaves both networks unconfigured.
        /// </summary>
        public void Configure(int[] banks, float[] firingAngles, ExhaustHeader header)
        {
            if (banks == null) return;
            int n = banks.Length;
            int rightCount = 0;
            for (int i = 0; i < n; i++) if (banks[i] == 1) rightCount++;
            int[] leftSlots = new int[n - rightCount];
            // With no bank-1 cylinders the right network is configured with a null slot array
            // rather than an empty one.
            int[] rightSlots = rightCount > 0 ? new int[rightCount] : null;
            int l = 0, r = 0;
            for (int i = 0; i < n; i++)
            {
                if (banks[i] == 1) rightSlots[r++] = i;
                else leftSlots[l++] = i;
            }
            _left.Configure(leftSlots, firingAngles, header);
            _right.Configure(rightSlots, firingAngles, header);
        }

        public void ResetAfterfire()
        {
            _left.Afterfire.Reset();
            _right.Afterfire.Reset();
        }

        public void RequestAfterfireTest(int zone)
        {
            _left.Afterfire.RequestTestSlug(zone);
            _right.Afterfire.RequestTestSlug(zone);
        }

        public EngineSoundSynthV4.AfterfireReactor LeftAfterfire { get { return _left.Afterfire; } }
        public EngineSoundSynthV4.AfterfireReactor RightAfterfire { get { return _right.Afterfire; } }

        /// <summary>
        /// The 1.08 length ratio repeats the one used in the constructor, so both places must
        /// change together to keep the two pipes in proportion.
        /// </summary>
        public void SetPipeParams(float pipeLen, float egtC)
        {
            _left.pipe.SetPipeParams(pipeLen, egtC);
            _right.pipe.SetPipeParams(pipeLen * 1.08f, egtC);
            _left.SetTemperature(egtC);
            _right.SetTemperature(egtC);
        }

        public void SetFlow(float flowNorm, float turbGain, float hissGain)
        {
            _left.pipe.SetFlow(flowNorm, turbGain, hissGain);
            _right.pipe.SetFlow(flowNorm, turbGain, hissGain);
        }

        public void SetDistortion(float posGain, float negGain)
        {
            _left.pipe.posGain = posGain;
            _left.pipe.negGain = negGain;
            _right.pipe.posGain = posGain;
            _right.pipe.negGain = negGain;
        }

        public void SetMufflerDamping(float damping)
        {
            _left.pipe.SetMufflerDamping(damping);
            _right.pipe.SetMufflerDamping(damping);
        }

        /// <summary>
        /// The source reflection on both pipes is the clamped resonance scaled to at most 0.75. The
        /// unscaled value still goes to each network's own SetResonance.
        /// </summary>
        public void SetResonance(float resonance)
        {
            float r = Mathf.Clamp01(resonance) * 0.75f;
            _left.pipe.srcReflectAmount = r;
            _right.pipe.srcReflectAmount = r;
            _left.SetResonance(resonance);
            _right.SetResonance(resonance);
        }

        public void SetTurboBoost(float boostBar)
        {
            _left.pipe.SetTurboBoost(boostBar);
            _right.pipe.SetTurboBoost(boostBar);
        }

        /// <summary>
        /// Both networks read the same perCyl and parcel arrays; each one picks out its own
        /// cylinders through the slots set in Configure.
        /// </summary>
        public void ProcessStereo(float[] perCyl,
                                  float leftExtra,
                                  float rightExtra,
                                  float merge,
                                  in EngineSoundSynthV4.AfterfireParams ap,
                                  float[] parcelFuel, float[] parcelO2, float[] parcelFlame,
                                  out float outL, out float outR)
        {
            float l = _left.Process(perCyl, leftExtra, in ap, parcelFuel, parcelO2, parcelFlame);
            float r = _right.Process(perCyl, rightExtra, in ap, parcelFuel, parcelO2, parcelFlame);

            // Above 0.9 the output snaps to full mono and below 0.1 to full separation, so the
            // blend below only runs for merge between 0.1 and 0.9.
            if (merge > 0.9f)
            {
                float mono = (l + r) * 0.5f;
                outL = mono;
                outR = mono;
                return;
            }
            if (merge < 0.1f)
            {
                outL = l;
                outR = r;
                return;
            }

            // Each side is pulled toward the mid signal by merge. For example, l=1, r=0 and
            // merge=0.5 give mid 0.5, outL 0.75 and outR 0.25.
            float midMS = (l + r) * 0.5f;
            outL = Mathf.Lerp(l, midMS, merge);
            outR = Mathf.Lerp(r, midMS, merge);
        }
    }

    /// <summary>
    /// Additive generator whose partial orders are counted per engine cycle; the amplitude table it
    /// uses is rebuilt by SetFiringOrder and followed sample by sample through a 10 ms smoother.
    /// </summary>
    private class HarmonicGenerator
    {
        private const int OscCount = 24;
        private float[] _phases;
        private float[] _ampTable;

        private float[] _freqJitter;
        private float[] _ampJitter;

        private float[] _smoothAmp;
        private float[] _orders;

        private EngineSoundSynthV4.AR1NoiseSource[] _perOscFreqNoise;
        private EngineSoundSynthV4.AR1NoiseSource[] _perOscAmpNoise;

        private int _blockCounter = 0;
        private float _step;
        private int _sr;
        private bool _uneven;
        private const float INTER_ORDER_FLOOR = 0.22f;

        private float _ampSmoothCoeff;

        /// <summary>
        /// Half the highest partial order: with even firing (step 1) this is 12, and with uneven
        /// firing (step 0.5) it is 6.
        /// </summary>
        public float TopSineOrder => OscCount * _step * 0.5f;
        private float _dominantOrder = 4f;

        private float _tiltA;
        private float _tiltB;
        private float _topHpState;

        public HarmonicGenerator(int sampleRate, bool unevenFiring)
        {
            _sr = sampleRate;
            _uneven = unevenFiring;
            _step = unevenFiring ? 0.5f : 1f;
            _phases = new float[OscCount];
            _smoothAmp = new float[OscCount];
            _orders = new float[OscCount];

            // One-pole coefficient with a 10 ms time constant; at 48 kHz it is exp(-1/480), about
            // 0.9979.
            _ampSmoothCoeff = Mathf.Exp(-1f / (sampleRate * 0.01f));

            _ampTable = BuildDefaultAmpTable();

            _freqJitter = new float[OscCount];
            _ampJitter = new float[OscCount];

            _perOscFreqNoise = new EngineSoundSynthV4.AR1NoiseSource[OscCount];
            _perOscAmpNoise = new EngineSoundSynthV4.AR1NoiseSource[OscCount];
            for (int i = 0; i < OscCount; i++)
            {
                _orders[i] = (i + 1) * _step;
                _smoothAmp[i] = _ampTable[i];
                _perOscFreqNoise[i] = new EngineSoundSynthV4.AR1NoiseSource(31337 + i * 7, rho: 0.3f);
                _perOscAmpNoise[i] = new EngineSoundSynthV4.AR1NoiseSource(98765 + i * 13, rho: 0.5f);
            }
        }

        /// <summary>
        /// Falls off as order^-0.9 and is normalised by the first entry, which is the largest
        /// because the table only decreases. With step 0.5 the first order is 0.5, whose raw value
        /// of about 1.87 becomes 1.
        /// </summary>
        private float[] BuildDefaultAmpTable()
        {
            float[] table = new float[OscCount];
            for (int i = 0; i < OscCount; i++)
            {
                float order = (i + 1) * _step;
                table[i] = 1f / Mathf.Pow(order, 0.9f);
            }
            float max = table[0];
            for (int i = 0; i < OscCount; i++)
                table[i] /= max;
            return table;
        }

        /// <summary>
        /// Overwrites the amplitude table in place; the smoothed amplitudes then glide to the new
        /// values instead of jumping. Dominant orders below 1 are raised to 1.
        /// </summary>
        public void SetFiringOrder(float dominantOrder, float brightness)
        {
            dominantOrder = Mathf.Max(1f, dominantOrder);
            _dominantOrder = dominantOrder;

            // Brightness 0 gives the steepest rolloff (order^-1.1) and brightness 1 the flattest
            // (order^-0.65).
            float decay = Mathf.Lerp(1.1f, 0.65f, Mathf.Clamp01(brightness));

            for (int i = 0; i < OscCount; i++)
            {
                float order = (i + 1) * _step;
                float mechNorm = order / dominantOrder;

                float baseAmp = 1.0f / Mathf.Pow(order, decay);

                // Adds Gaussian bumps centred on the first four multiples of the dominant order,
                // each a quarter of the dominant order wide, with peak height 1.4/h. With dominant
                // 4, order 4 gets a boost of about 2.4 and order 5 about 1.5.
                float harmonicBoost = 1f;
                for (int h = 1; h <= 4; h++)
                {
                    float harmonicOrder = h * dominantOrder;
                    float dist = (order - harmonicOrder) / (dominantOrder * 0.25f);
                    harmonicBoost += (1.4f / h) * Mathf.Exp(-dist * dist);
                }

                // Even firing only. dist is the distance in orders to the nearest multiple of the
                // dominant order, and partials a full step or more away fall to the 0.22 floor.
                // With dominant 4 and step 1, order 5 is 1 away and gets 0.22, while order 8 keeps
                // 1.
                float gateFrac = 1f;
                if (!_uneven)
                {
                    float nearestInt = Mathf.Round(mechNorm);
                    float dist = Mathf.Abs(mechNorm - nearestInt) * dominantOrder;
                    gateFrac = Mathf.Lerp(1f, INTER_ORDER_FLOOR, Mathf.Clamp01(dist / (_step * 0.999f)));
                }

                // Partials below the dominant order are scaled linearly from 0.25 toward 1; for
                // example, order 2 under dominant 4 gets 0.625.
                float subMechRolloff = (order < dominantOrder)
                    ? Mathf.Lerp(0.25f, 1f, order / dominantOrder)
                    : 1f;

                _ampTable[i] = baseAmp * harmonicBoost * subMechRolloff * gateFrac;
            }

            // Renormalises so the loudest partial is 1; an all-but-silent table is left unscaled
            // instead of being divided by a near-zero peak.
            float max = 0f;
            for (int i = 0; i < OscCount; i++)
                max = Mathf.Max(max, _ampTable[i]);
            if (max > 0.0001f)
                for (int i = 0; i < OscCount; i++)
                    _ampTable[i] /= max;
        }

        /// <summary>
        /// Draws one new value from each oscillator's noise source. The frequency offset is 0.2%
        /// and the amplitude offset 8% of the noise value per unit of jitterAmount.
        /// </summary>
        private void UpdateJitter(float jitterAmount)
        {
            for (int i = 0; i < OscCount; i++)
            {
                _freqJitter[i] = _perOscFreqNoise[i].Next() * jitterAmount * 0.002f;
                _ampJitter[i] = _perOscAmpNoise[i].Next() * jitterAmount * 0.08f;
            }
        }

        /// <summary>
        /// Produces one sample per call; rpm and load are read fresh on every call.
        /// </summary>
        public float Process(float rpm, float jitterAmount, float load)
        {
            // One engine cycle spans two crank revolutions, so the cycle rate is rpm/120. At 3000
            // rpm that is 25 Hz, and order 4 sits at 100 Hz.
            float baseFreqHz = rpm / 120f;

            float sum = 0f;

            // Jitter stays fixed for 256 calls and then steps, so it stays zero until the 256th
            // call after construction.
            if (++_blockCounter >= 256)
            {
                UpdateJitter(jitterAmount);
                _blockCounter = 0;
            }

            float loadScale = 0.55f + load * 0.45f;

            for (int i = 0; i < OscCount; i++)
            {
                float order = _orders[i];

                float freq = baseFreqHz * order * (1f + _freqJitter[i]);
                float phaseInc = 2f * Mathf.PI * freq / _sr;
                _phases[i] += phaseInc;
                // A single subtraction keeps the phase in range only while each step stays below
                // 2π.
                if (_phases[i] > 2f * Mathf.PI) _phases[i] -= 2f * Mathf.PI;

                // Amplitude jitter is scaled by the partial's own table value, so quiet partials
                // wander less in absolute terms.
                float amp = _ampTable[i] * (1f + _ampJitter[i] * _ampTable[i]);

                // Orders up to 4 take the full load scaling, which fades out linearly to none at
                // order 12. For example, order 8 at zero load is multiplied by lerp(1, 0.55, 0.5)
                // = 0.775.
                float topRampT = Mathf.Clamp01(1f - (order - 4f) / 8f);
                amp *= Mathf.Lerp(1f, loadScale, topRampT);

                _smoothAmp[i] = _ampSmoothCoeff * _smoothAmp[i]
                              + (1f - _ampSmoothCoeff) * amp;

                sum += Mathf.Sin(_phases[i]) * _smoothAmp[i];
            }

            // Dividing by √24 (about 4.9) sets a fixed gain for the sum of the partials.
            return sum / Mathf.Sqrt(OscCount);
        }

        /// <summary>
        /// Makes a band-passed ramp at the dominant order, with crankAngle and degPerSample in
        /// degrees over a 720° cycle. Its filter states persist across calls and freeze whenever
        /// the early return is taken.
        /// </summary>
        public float ProcessTopEnd(float crankAngle, float degPerSample,
                                   float rpm, float load, float level, float reach)
        {
            // Below level 0.0001 or 80 rpm the method returns silence without touching any filter
            // state.
            if (level <= 0.0001f || rpm < 80f) return 0f;

            // t is the fractional position within one period of the dominant order; dt is the
            // phase step per sample, clamped so the PolyBlep correction window never passes 0.45
            // of a period.
            float domOrder = _dominantOrder / 720f;
            float t = crankAngle * domOrder;
            t -= Mathf.Floor(t);
            float dt = Mathf.Clamp(degPerSample * domOrder, 1e-6f, 0.45f);

            // tri rises linearly from -1 to 1 and drops back each period; subtracting PolyBlep
            // smooths that drop to reduce aliasing.
            float tri = 2f * t - 1f;
            tri -= PolyBlep(t, dt);

            float rpmGate = Mathf.Clamp01(rpm / 7500f);
            float excite = Mathf.Clamp01(0.2f + 0.8f * load) * (0.3f + 0.7f * rpmGate);
            // Two cascaded one-pole lowpasses whose shared cutoff moves from 700 Hz to 9 kHz with
            // reach times excite, capped at 0.45 of the sample rate.
            float hzA = Mathf.Lerp(700f, 9000f, Mathf.Clamp01(reach) * excite);
            float aA = 1f - Mathf.Exp(-2f * Mathf.PI * Mathf.Min(hzA, _sr * 0.45f) / _sr);
            _tiltA += (tri - _tiltA) * aA;
            _tiltB += (_tiltA - _tiltB) * aA;

            // The tracking lowpass state is subtracted from the signal, which makes a highpass at
            // rpm/60 times TopSineOrder. For example, 6000 rpm with even firing gives 100 × 12 =
            // 1200 Hz, clamped to between 150 Hz and 0.4 of the sample rate.
            float eff = Mathf.Clamp(rpm / 60f * TopSineOrder, 150f, _sr * 0.40f);
            float aL = 1f - Mathf.Exp(-2f * Mathf.PI * eff / _sr);
            _topHpState += (_tiltB - _topHpState) * aL;

            // The layer is silent up to 1200 rpm and reaches full level at 3200 rpm.
            float topGate = Mathf.Clamp01((rpm - 1200f) / 2000f);
            return (_tiltB - _topHpState) * level * topGate * 3f;
        }

        /// <summary>
        /// Two-sided polynomial correction: on either side of the wrap it runs from the edge value
        /// down to 0 across one dt; away from the wrap it is 0.
        /// </summary>
        private static float PolyBlep(float t, float dt)
        {
            if (t < dt)
            {
                float x = t / dt;
                return x + x - x * x - 1f;
            }
            if (t > 1f - dt)
            {
                float x = (t - 1f) / dt;
                return x * x + x + x + 1f;
            }
            return 0f;
        }
    }

    /// <summary>
    /// Per-bank description of three exhaust zones, read by AfterfireReactor and indexed by
    /// Z_HEADER, Z_CAT and Z_SILENCER.
    /// </summary>
    private sealed class ZoneSet
    {
        public const int ZONES = 3;
        public const int Z_HEADER = 0;
        public const int Z_CAT = 1;
        public const int Z_SILENCER = 2;

        public readonly bool hasCatalyst;

        public readonly float[] volume_L = new float[ZONES];
        public readonly float[] wallScale = new float[ZONES];

        public readonly float[] kTpos_ms = new float[ZONES];

        public readonly float catCapacity_mgps;

        public readonly float confinement;

        public readonly float transmission;

        public ZoneSet(ExhaustHeader header, int cylindersPerBank)
        {
            // A null header gives the defaults: a 2 L header, a catalyst present, a 15 L silencer,
            // transmission 0.22 and 4 kPa back pressure.
            float headerVol = header != null ? header.GetHeaderVolume_L(cylindersPerBank) : 2.0f;
            bool hasCat = header == null || header.hasCatalyst;
            bool turboHeader = header != null && header.isTurboHeader;
            hasCatalyst = hasCat;
            volume_L[Z_HEADER] = headerVol;
            // The catalyst zone is 2.5 L with a catalyst or 1 L without, plus 0.5 L for a turbo
            // header.
            volume_L[Z_CAT] = (hasCat ? 2.5f : 1.0f) + (turboHeader ? 0.5f : 0f);
            volume_L[Z_SILENCER] = header != null ? header.GetSilencerVolume_L() : 15f;

            wallScale[Z_HEADER] = 1.00f;
            wallScale[Z_CAT] = 1.00f;
            wallScale[Z_SILENCER] = 0.60f;

            kTpos_ms[Z_HEADER] = 1.6f;
            kTpos_ms[Z_CAT] = 2.2f;
            kTpos_ms[Z_SILENCER] = 3.5f;

            catCapacity_mgps = hasCat ? 10f : 0f;

            transmission = header != null ? header.GetSilencerTransmission() : 0.22f;

            float bp = header != null ? header.backPressure_kPa : 4f;
            // Confinement rises from 0.3 toward 1 as back pressure approaches 12 kPa; for example,
            // 4 kPa gives about 0.53. A log-style collector adds 0.2 before the final clamp.
            float c = 0.3f + 0.7f * Mathf.Clamp01(bp / 12f);
            if (header != null && header.collectorType == ExhaustHeader.CollectorType.LogStyle)
                c += 0.2f;
            confinement = Mathf.Clamp01(c);
        }
    }

    /// <summary>
    /// A single afterfire bang: a tonal pressure pulse plus a decaying band-passed noise burst, run
    /// one sample per Render call until both have died away.
    /// </summary>
    private class AfterfireVoice
    {
        private readonly int _sr;
        private readonly EngineSoundSynthV4.AR1NoiseSource _noise;
        private readonly EngineSoundSynthV4.BiQuadFilter _bp = new EngineSoundSynthV4.BiQuadFilter();

        private bool _active;
        private long _startAge;
        private int _zone;
        private int _delay;

        private float _amp;
        private float _rise;
        private float _riseCoef;

        private float _t;
        private float _dt;

        private float _decay;
        private float _decayCoef;

        private float _noiseEnv;
        private float _noiseDecay;

        public bool Active => _active;
        public long StartAge => _startAge;
        public int Zone => _zone;

        public AfterfireVoice(int sr, int seed)
        {
            _sr = sr;
            _noise = new EngineSoundSynthV4.AR1NoiseSource(seed, 0.35f);
        }

        /// <summary>
        /// Resets all playback state, so a voice that is still sounding can be reused at once.
        /// Times are given in seconds.
        /// </summary>
        public void Trigger(int zone, float amp, float tpos_s, float alpha,
                            float trise_s, float noiseGain, float noiseHz,
                            int startDelay, long age)
        {
            _active = true;
            _startAge = age;
            _zone = zone;
            _delay = startDelay < 0 ? 0 : startDelay;
            _amp = amp;

            // The positive phase lasts npos samples, with at least 2. For example, 5 ms at 48 kHz
            // gives 240 samples and dt = 1/240.
            float npos = Mathf.Max(2f, _sr * tpos_s);
            _dt = 1f / npos;
            _t = 0f;

            _rise = 0f;
            _riseCoef = 1f - Mathf.Exp(-1f / Mathf.Max(1f, _sr * trise_s));

            // The pulse (1 - t)·exp(-alpha·t) has the Friedlander form: it is positive while t <
            // 1, swings negative after that, and decays toward zero.
            _decay = 1f;
            _decayCoef = Mathf.Exp(-alpha * _dt);

            _bp.SetBandpass(Mathf.Clamp(noiseHz, 120f, 6000f), 0.9f, _sr);
            _noiseEnv = noiseGain;
            // The noise envelope decays with a time constant three times the positive-phase
            // length.
            _noiseDecay = Mathf.Exp(-1f / Mathf.Max(1f, _sr * 3f * tpos_s));
        }

        /// <summary>
        /// Returns 0 while inactive or still counting down the start delay; no envelope advances
        /// during the delay.
        /// </summary>
        public float Render()
        {
            if (!_active) return 0f;
            if (_delay > 0) { _delay--; return 0f; }

            _rise += (1f - _rise) * _riseCoef;
            // b is read before t and decay step forward, so the first sample after the delay
            // carries the full envelope, limited only by the rise.
            float b = (1f - _t) * _decay;
            _t += _dt;
            _decay *= _decayCoef;

            float tonal = _amp * _rise * b;

            float noise = 0f;
            if (_noiseEnv > 1e-5f)
            {
                noise = _bp.Process(_noise.Next()) * _noiseEnv;
                _noiseEnv *= _noiseDecay;
            }

            // The voice ends once t passes 3.5 positive-phase lengths and the noise has faded. For
            // example, with npos 240 it runs at least 840 samples.
            if (_t > 3.5f && _noiseEnv <= 1e-4f) _active = false;

            return tonal + noise;
        }

        /// <summary>
        /// Only stops the voice; Trigger sets up every field again on the next use.
        /// </summary>
        public void Reset()
        {
            _active = false;
            _noiseEnv = 0f;
            _t = 10f;
        }
    }

    /// <summary>
    /// Tracks fuel (_F), oxygen (_O), gas temperature (_Tg), flame and carried flame for the three
    /// zones on a 64-sample tick, turns ignitions into up to six pooled voices, and publishes the
    /// dbg fields for inspection.
    /// </summary>
    private class AfterfireReactor
    {
        public const int TICK_SAMPLES = 64;

        private const float E_MIN_MG = 0.8f;
        private const float E_REF_MG = 20f;
        private const float STOICH_O2 = 3.4f;
        private const float DT_PER_MG = 25f;
        private const float WALL_TAU_S = 0.8f;
        private const float FLAME_TAU_S = 0.4f;
        private const float CARRY_TAU_S = 0.025f;
        private const float RATE_CAP = 200f;
        private const float MIN_FLOW_LPS = 3f;

        private readonly int _sr;
        private readonly System.Random _rng;
        private readonly EngineSoundSynthV4.AfterfireVoice[] _voices;

        /// <summary>
        /// At 48 kHz one tick is about 1.33 ms. Carried flame then decays by about 5% per tick, and
        /// flame by much less. Wall coupling is a linear relaxation step of dt/0.8 per tick.
        /// </summary>
        private readonly float _dtTick;
        private readonly float _flameDecay;
        private readonly float _carryDecay;
        private readonly float _wallCoup;

        private long _sampleClock;
        private int _tickPhase;

        public float dbgF0, dbgF1, dbgF2;
        public float dbgO0, dbgO1, dbgO2;
        public float dbgT0, dbgT1, dbgT2;
        public float dbgFlame0, dbgFlame1, dbgFlame2;
        public float dbgIgnitionsPerSec;
        public float dbgLastEnergy_mg;
        public float dbgRMS;

        private float _rmsPower;

        private readonly float[] _F = new float[ZoneSet.ZONES];
        private readonly float[] _O = new float[ZoneSet.ZONES];
        private readonly float[] _Tg = new float[ZoneSet.ZONES];
        private readonly float[] _flame = new float[ZoneSet.ZONES];
        private readonly float[] _carried = new float[ZoneSet.ZONES];

        /// <summary>
        /// volatile so a request written on another thread is seen by Tick. The value -1 means no
        /// request is pending.
        /// </summary>
        private volatile int _pendingTestZone = -1;

        public AfterfireReactor(int sr, int seed)
        {
            _sr = sr;
            _rng = new System.Random(seed);
            _dtTick = (float)TICK_SAMPLES / sr;

            _voices = new EngineSoundSynthV4.AfterfireVoice[6];
            for (int i = 0; i < _voices.Length; i++)
                _voices[i] = new EngineSoundSynthV4.AfterfireVoice(sr, seed * 13 + i * 271 + 7);

            _flameDecay = Mathf.Exp(-_dtTick / FLAME_TAU_S);
            _carryDecay = Mathf.Exp(-_dtTick / CARRY_TAU_S);
            _wallCoup = _dtTick / WALL_TAU_S;

            // Gas temperatures start at E_REF_MG (20), and Reset restores the same value.
            for (int z = 0; z < ZoneSet.ZONES; z++) _Tg[z] = E_REF_MG;
        }

        public void RequestTestSlug(int zone) => _pendingTestZone = Mathf.Clamp(zone, 0, 2);

        public void Reset()
        {
            for (int z = 0; z < ZoneSet.ZONES; z++)
            {
                _F[z] = 0f; _O[z] = 0f; _Tg[z] = E_REF_MG;
                _flame[z] = 0f; _carried[z] = 0f;
            }
            for (int i = 0; i < _voices.Length; i++) _voices[i].Reset();
            dbgIgnitionsPerSec = 0f;
        }

        /// <summary>
        /// Call once each time AdvanceTick returns true. The steps run in order: parcel intake,
        /// test slug, flow transfer, temperature mixing, flame carry and decay, catalyst
        /// conversion, ignition.
        /// </summary>
        public void Tick(EngineSoundSynthV4.ZoneSet zs, in EngineSoundSynthV4.AfterfireParams ap,
                         int[] cylSlots,
                         float[] parcelFuel, float[] parcelO2, float[] parcelFlame)
        {
            if (zs == null) return;

            // Each listed cylinder parcel is added to the header zone and then zeroed, so it is
            // counted only once. Only parcelFuel's length is checked, so parcelO2 and parcelFlame
            // must be at least as long.
            if (cylSlots != null && parcelFuel != null)
            {
                for (int k = 0; k < cylSlots.Length; k++)
                {
                    int s = cylSlots[k];
                    if (s < 0 || s >= parcelFuel.Length) continue;
                    _F[ZoneSet.Z_HEADER] += parcelFuel[s];
                    _O[ZoneSet.Z_HEADER] += parcelO2[s];
                    if (parcelFlame[s] > _carried[ZoneSet.Z_HEADER]) _carried[ZoneSet.Z_HEADER] = parcelFlame[s];
                    parcelFuel[s] = 0f; parcelO2[s] = 0f; parcelFlame[s] = 0f;
                }
            }

            // A test slug adds 40 mg of fuel and 140 mg of O2, which gives lambda = 3.4·40/140 ≈
            // 0.97, inside the ignition window, and it sets carried flame to 1.
            int test = _pendingTestZone;
            if (test >= 0)
            {
                _pendingTestZone = -1;
                _F[test] += 40f; _O[test] += 140f;
                _carried[test] = 1f;
            }

            // Each zone passes on the fraction of its volume swept per tick, capped at 1. Flow is
            // floored at 3 L/s and volume at 0.05 L. For example, 30 L/s at 48 kHz moves 0.04 L
            // per tick, so a 2 L header has f0 = 0.02.
            float qv = Mathf.Max(ap.volFlow_Lps, MIN_FLOW_LPS);
            float f0 = Mathf.Min(1f, qv * _dtTick / Mathf.Max(zs.volume_L[ZoneSet.Z_HEADER],  0.05f));
            float f1 = Mathf.Min(1f, qv * _dtTick / Mathf.Max(zs.volume_L[ZoneSet.Z_CAT],     0.05f));
            float f2 = Mathf.Min(1f, qv * _dtTick / Mathf.Max(zs.volume_L[ZoneSet.Z_SILENCER], 0.05f));

            // All exports are taken from the same pre-transfer contents before any zone changes.
            // What leaves the silencer (xF2, xO2) leaves the model.
            float xF0 = _F[ZoneSet.Z_HEADER] * f0, xO0 = _O[ZoneSet.Z_HEADER] * f0;
            float xF1 = _F[ZoneSet.Z_CAT]    * f1, xO1 = _O[ZoneSet.Z_CAT]    * f1;
            float xF2 = _F[ZoneSet.Z_SILENCER]* f2, xO2 = _O[ZoneSet.Z_SILENCER]* f2;

            // The upstream temperatures are captured first, so each downstream zone mixes with its
            // neighbour's temperature from before this tick.
            float tIn0 = _Tg[ZoneSet.Z_HEADER];
            float tIn1 = _Tg[ZoneSet.Z_CAT];

            _F[ZoneSet.Z_HEADER] -= xF0; _O[ZoneSet.Z_HEADER] -= xO0;
            _F[ZoneSet.Z_CAT]    += xF0 - xF1; _O[ZoneSet.Z_CAT]    += xO0 - xO1;
            _F[ZoneSet.Z_SILENCER]+= xF1 - xF2; _O[ZoneSet.Z_SILENCER]+= xO1 - xO2;

            float wT0 = ap.wallTemp_C * zs.wallScale[ZoneSet.Z_HEADER];
            float wT1 = ap.wallTemp_C * zs.wallScale[ZoneSet.Z_CAT];
            float wT2 = ap.wallTemp_C * zs.wallScale[ZoneSet.Z_SILENCER];
            _Tg[ZoneSet.Z_HEADER] += (ap.gasTemp_C - _Tg[ZoneSet.Z_HEADER]) * f0 + (wT0 - _Tg[ZoneSet.Z_HEADER]) * _wallCoup;
            _Tg[ZoneSet.Z_CAT]    += (tIn0         - _Tg[ZoneSet.Z_CAT])      * f1 + (wT1 - _Tg[ZoneSet.Z_CAT])    * _wallCoup;
            _Tg[ZoneSet.Z_SILENCER]+= (tIn1        - _Tg[ZoneSet.Z_SILENCER]) * f2 + (wT2 - _Tg[ZoneSet.Z_SILENCER])* _wallCoup;

            // Carried flame moves downstream as 70% of the upstream value times the flow fraction,
            // and only if that is higher than what is already there.
            float pass0to1 = _carried[ZoneSet.Z_HEADER] * f0 * 0.7f;
            float pass1to2 = _carried[ZoneSet.Z_CAT] * f1 * 0.7f;
            if (pass0to1 > _carried[ZoneSet.Z_CAT]) _carried[ZoneSet.Z_CAT] = pass0to1;
            if (pass1to2 > _carried[ZoneSet.Z_SILENCER]) _carried[ZoneSet.Z_SILENCER] = pass1to2;

            for (int z = 0; z < ZoneSet.ZONES; z++)
            {
                _carried[z] *= _carryDecay;
                _flame[z] *= _flameDecay;
            }

            // Catalyst activity depends on the zone's wall temperature, not its gas temperature.
            // It starts at 250 °C and is full at 450 °C, because RATE_CAP sets the 200-degree
            // span. For example, a 350 °C wall gives activity 0.5.
            if (zs.hasCatalyst)
            {
                float tCat = wT1;
                // Conversion is limited by fuel, by oxygen/3.4 and by capacity times activity
                // times dt. The reaction heats the gas by 25 degrees per mg divided by the zone
                // volume.
                if (tCat > 250f && _F[ZoneSet.Z_CAT] > 0f && _O[ZoneSet.Z_CAT] > 0f)
                {
                    float act = Mathf.Clamp01((tCat - 250f) / RATE_CAP);
                    float conv = Mathf.Min(Mathf.Min(_F[ZoneSet.Z_CAT], _O[ZoneSet.Z_CAT] / STOICH_O2),
                                           zs.catCapacity_mgps * act * _dtTick);
                    if (conv > 0f)
                    {
                        _F[ZoneSet.Z_CAT] -= conv;
                        _O[ZoneSet.Z_CAT] -= STOICH_O2 * conv;
                        _Tg[ZoneSet.Z_CAT] += DT_PER_MG * conv / Mathf.Max(zs.volume_L[ZoneSet.Z_CAT], 0.05f);
                    }
                }
            }

            int fired = 0;
            for (int z = 0; z < ZoneSet.ZONES; z++)
            {
                float fuel = _F[z];
                float oxy  = _O[z];
                if (fuel <= 1e-4f || oxy <= 1e-4f) continue;

                float conj = Mathf.Min(fuel, oxy / STOICH_O2);
                // lambda here is 3.4·fuel/oxygen, so values above 1 mean fuel-rich and values
                // below 1 mean oxygen-rich.
                float lambda = (STOICH_O2 * fuel) / Mathf.Max(oxy, 1e-4f);
                // Ignition is possible for lambda between 0.35 and 3.5 and fully open between 0.60
                // and 2.2.
                float window = SmoothStep01(0.35f, 0.60f, lambda)
                             * (1f - SmoothStep01(2.2f, 3.5f, lambda));
                if (window <= 1e-4f) continue;

                float wallT = ap.wallTemp_C * zs.wallScale[z];
                if (z == ZoneSet.Z_CAT && zs.hasCatalyst && wallT > 250f) wallT += 150f;
                // A hot catalyst adds 150 °C to its wall temperature. The thermal term
                // exp((average of gas and wall − 620)/80) is capped at 20; for example, an average
                // of 700 gives about 2.7.
                float arrh = Mathf.Clamp(Mathf.Exp((0.5f * _Tg[z] + 0.5f * wallT - 620f) / 80f), 0f, E_REF_MG);

                // Rate in events per second combines carried flame, live flame and the thermal
                // term, grows with the burnable mass, and is capped at 200.
                float rate = ap.ignitionGain * window
                           * (14f * _carried[z] + 8f * _flame[z] + arrh)
                           * (1f + conj / E_REF_MG);
                if (rate <= 0f) continue;
                if (rate > RATE_CAP) rate = RATE_CAP;

                // Charges under 0.8 mg burn away quietly at the current rate and never trigger a
                // bang.
                if (conj < E_MIN_MG)
                {
                    float mass = Mathf.Min(conj, rate * conj * _dtTick);
                    _F[z] -= mass;
                    _O[z] -= STOICH_O2 * mass;
                    continue;
                }
                // Fires with Poisson probability 1 − exp(−rate·dt). At the 200/s cap and a 1.33 ms
                // tick this is about 0.23.
                float pFire = 1f - Mathf.Exp(-rate * _dtTick);
                if (_rng.NextDouble() >= pFire) continue;

                // Each bang burns a random 60–90% of the burnable mass. It lights this zone fully
                // and primes the next zone's flame to at least 0.6 and carried flame to at least
                // 0.8.
                float E = conj * (0.6f + 0.3f * (float)_rng.NextDouble());
                _F[z] -= E;
                _O[z] -= STOICH_O2 * E;
                _Tg[z] += DT_PER_MG * E / Mathf.Max(zs.volume_L[z], 0.05f);
                _flame[z] = 1f;
                if (z + 1 < ZoneSet.ZONES)
                {
                    if (_flame[z + 1] < 0.6f) _flame[z + 1] = 0.6f;
                    if (_carried[z + 1] < 0.8f) _carried[z + 1] = 0.8f;
                }

                FireBang(zs, in ap, z, E);
                fired++;
                dbgLastEnergy_mg = E;
            }

            // The ignition rate is smoothed over ticks with a factor of 0.004, so single ticks
            // barely move it.
            float ps = fired / _dtTick;
            dbgIgnitionsPerSec += (ps - dbgIgnitionsPerSec) * 0.004f;

            dbgF0 = _F[0]; dbgF1 = _F[1]; dbgF2 = _F[2];
            dbgO0 = _O[0]; dbgO1 = _O[1]; dbgO2 = _O[2];
            dbgT0 = _Tg[0]; dbgT1 = _Tg[1]; dbgT2 = _Tg[2];
            dbgFlame0 = _flame[0]; dbgFlame1 = _flame[1]; dbgFlame2 = _flame[2];
        }

        /// <summary>
        /// Turns an ignition of E_mg in a zone into voice parameters and starts the free voice, or
        /// the oldest one if none is free.
        /// </summary>
        private void FireBang(EngineSoundSynthV4.ZoneSet zs, in EngineSoundSynthV4.AfterfireParams ap, int zone, float E_mg)
        {
            float V = Mathf.Max(zs.volume_L[zone], 0.05f);
            // p is the energy per unit volume. For example, 10 mg in a 2 L header gives p = 0.625.
            float p = E_mg / (V * 8f);
            float pNorm = Mathf.Clamp01(p);

            float varA = 0.85f + 0.30f * (float)_rng.NextDouble();
            float audGain = zs.transmission * ap.audibility * varA;

            // The amplitude saturates toward 2.5 times audGain as p grows; p = 0.625 gives about
            // 0.96 times audGain. Very quiet bangs are dropped without using a voice.
            float amp = 2.5f * p / (1f + p) * audGain;
            if (amp < 1e-4f) return;

            // Positive-phase time in ms grows with the cube root of the volume and with p, up to 3
            // times. For the header example this is 1.6 × 1.26 × 1.375 ≈ 2.8 ms before boomScale
            // and the random factor.
            float tpos = zs.kTpos_ms[zone] * Mathf.Pow(V, 1f / 3f)
                       * Mathf.Min(3.0f, 1f + 0.6f * p)
                       * ap.boomScale * varA;

            float alpha = Mathf.Lerp(1.6f, 0.9f, zs.confinement);

            // Stronger bangs rise faster, from 0.6 ms down to 0.15 ms, and crackScale 1 halves the
            // rise time. The noise band centre drops from 2200 Hz to 450 Hz as pNorm rises.
            float trise = Mathf.Lerp(0.6f, 0.15f, pNorm) * (1f - 0.5f * ap.crackScale) * varA;

            float noiseGain = Mathf.Sqrt(Mathf.Min(p, 4.0f)) * 0.35f * audGain;
            float bpHz = Mathf.Lerp(2200f, 450f, pNorm);

            // A random start offset within the tick spreads bangs across its 64 samples instead of
            // stacking them on the tick edge.
            int di = _rng.Next(0, TICK_SAMPLES);

            // The scan stops at the first inactive voice. If every voice is active, it picks the
            // smallest StartAge, which is the oldest voice.
            int idx = -1;
            long oldest = long.MaxValue;
            for (int i = 0; i < _voices.Length; i++)
            {
                if (!_voices[i].Active) { idx = i; break; }
                if (_voices[i].StartAge < oldest) { oldest = _voices[i].StartAge; idx = i; }
            }

            _voices[idx].Trigger(zone, amp, tpos * 1e-3f, alpha, trise * 1e-3f,
                                 noiseGain, bpHz, di, _sampleClock);
        }

        /// <summary>
        /// Advances the sample clock that stamps voice ages. Silencer-zone voices go out through
        /// silencerBang, while the return value holds only the header and catalyst voices.
        /// </summary>
        public float Render(out float silencerBang)
        {
            _sampleClock++;
            float tonal = 0f;
            silencerBang = 0f;
            for (int v = 0; v < _voices.Length; v++)
            {
                if (!_voices[v].Active) continue;
                float s = _voices[v].Render();
                if (_voices[v].Zone == ZoneSet.Z_SILENCER) silencerBang += s;
                else tonal += s;
            }
            float total = tonal + silencerBang;
            // The RMS follows both outputs together through a one-pole filter with a time constant
            // of about 1250 samples.
            _rmsPower += (total * total - _rmsPower) * 0.0008f;
            dbgRMS = Mathf.Sqrt(_rmsPower);
            return tonal;
        }

        /// <summary>
        /// Returns true on every 64th call and restarts the count, which gives the cadence for
        /// Tick.
        /// </summary>
        public bool AdvanceTick()
        {
            if (++_tickPhase >= TICK_SAMPLES) { _tickPhase = 0; return true; }
            return false;
        }

        /// <summary>
        /// Cubic smoothstep from 0 at a to 1 at b; the span is floored so equal bounds cannot
        /// divide by zero.
        /// </summary>
        private static float SmoothStep01(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / Mathf.Max(b - a, 1e-6f));
            return t * t * (3f - 2f * t);
        }
    }

    private partial class TurboLayer
    {
        private bool  _externalWastegate = false;
        private float _pendingVentAmt     = 0f;
        /// <summary>
        /// volatile, so a write from one thread is seen by reads on another without locking.
        /// </summary>
        private volatile bool   _pendingBovFire  = false;
        private bool  _wasVenting         = false;

        private float _shaftTarget, _whineAmpTarget, _whooshGain, _surge, _wgTarget;
        private float _bovLevel, _whooshLevel, _flutterLevel, _wgLevel;
        private float _whinePhase01, _whinePhase01B, _driftPhase;
        private float _smoothShaft, _whineAmp;
        private readonly float _shaftSmoothCoeff;
        private readonly float _ampSmoothCoeff;

        private EngineSoundSynthV4.AR1NoiseSource _flowNoise;
        private EngineSoundSynthV4.BiQuadFilter   _flowFilter;

        private const float FULL_VOICE_GAUGE_BAR = 1.0f;

        private EngineSoundSynthV4.AR1NoiseSource _bovNoise;
        private EngineSoundSynthV4.BiQuadFilter   _bovFilter;
        private EngineSoundSynthV4.BiQuadFilter   _bovBodyFilter;

        private float _bovAttackEnv;
        private readonly float _bovAttackDecay;

        private float _bovSustain;
        private float _bovSustainTarget;
        private readonly float _bovSustAtkCoeff;
        private readonly float _bovSustRelCoeff;

        private float _bovDumpNorm;
        private float _bovBodyGain;

        private EngineSoundSynthV4.AR1NoiseSource _chuffNoise;
        private EngineSoundSynthV4.BiQuadFilter   _chuffFilter;

        private EngineSoundSynthV4.BiQuadFilter _chuffHissFilter;
        private EngineSoundSynthV4.BiQuadFilter _chuffBodyFilter;
        private float _surgePhase01;

        private float _chuffEnv;
        private float _chuffSm;
        private readonly float _chuffDecayCoeff;
        private readonly float _chuffAtkCoeff;

        private float _surgeVentEnv;
        private float _surgeVentSm;
        private readonly float _surgeVentDecay;
        private readonly float _ventAtkCoeff;
        private float _prevSurgeBlock;

        private EngineSoundSynthV4.AR1NoiseSource _wgNoise;
        private EngineSoundSynthV4.BiQuadFilter   _wgFilterExt, _wgFilterInt;
        private float _smoothWG;

        private readonly int _sr;

        /// <summary>
        /// Advances the xorshift state with shifts 13, 17 and 5, then maps its low 24 bits onto 0
        /// to 1 inclusive.
        /// </summary>
        private float NextRand01()
        {
            _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5;
            return (float)(_rng & 0x00FFFFFF) * (1f / 16777215f);
        }
    }
}
