/*
 * Provides the signal-processing pieces and parameter bundles that EngineSoundSynthV4 uses around
 * its engine models. Biquad filters, a DC blocker and a formant bank are the primitives;
 * OutputStage and IntakeLayer chain them per sample, and ConvolutionReverb adds a block-based
 * stereo convolution. IntakeLayer expects ConfigureEvents to set the valve angles, PrepareBlock to
 * retune filters and set gains once per block, and then Generate once per sample, which reads the
 * state those calls left behind. The structs carry per-block values into the models.
 */
using UnityEngine;
using System;
public partial class EngineSoundSynthV4 : MonoBehaviour
{
    public enum EngineConfiguration
    {
        [Tooltip("180-180-180-180° even firing")]
        Inline4_Standard,
        [Tooltip("120-120-120-120-120-120° perfect balance")]
        Inline6_Standard,
        [Tooltip("90-180-90-180° THE classic American V8 burble")]
        V8_Crossplane,
        [Tooltip("90-90-90-90° even firing, Ferrari scream")]
        V8_Flatplane,
        [Tooltip("Uneven firing intervals")]
        V6_90,
        [Tooltip("Boxer rumble from unequal headers")]
        Flat4_Boxer,
        [Tooltip("Big twin 315-405° intervals")]
        V2_90,
        [Tooltip("Use customFiringIntervals array")]
        Custom
    }

    /// <summary>
    /// Holds three values of each afterfire quantity side by side, with units in the field names,
    /// plus a validity flag and event rate.
    /// </summary>
    public struct AfterfireDebug
    {
        public bool valid;
        public float fuel0_mg, fuel1_mg, fuel2_mg;
        public float o2_0_mg, o2_1_mg, o2_2_mg;
        public float temp0_C, temp1_C, temp2_C;
        public float flame0, flame1, flame2;
        public float ignitionsPerSec;
        public float lastEnergy_mg;
    }
    private class OutputStage
    {
        private BiQuadFilter distLpf, presence, cabinLpf;
        private DCBlocker dc;
        private float lastDist;
        private int sr;
        public OutputStage(int sampleRate) { sr = sampleRate; distLpf = new BiQuadFilter(); presence = new BiQuadFilter(); cabinLpf = new BiQuadFilter(); dc = new DCBlocker(); distLpf.SetLowpass(10000, 0.7f, sr); presence.SetPeaking(2500, 1.0f, 1.5f, sr); cabinLpf.SetLowpass(800, 0.7f, sr); }
        /// <summary>
        /// The distance lowpass is retuned only when distance moves more than 0.1 from the last
        /// tuned value. Its cutoff runs from 10000 Hz at distance 0 to 2500 Hz at 15 and beyond, so
        /// 7.5 gives 6250 Hz. The cabin path filters the raw input, not the distance-filtered
        /// signal. Level is 2/distance clamped to 0.08–1.25: distance 1 gives 1.25, 4 gives 0.5 and
        /// 25 gives 0.08.
        /// </summary>
        public float Process(float input, float distance, float cabin) { if (Mathf.Abs(distance - lastDist) > 0.1f) { lastDist = distance; float cutoff = Mathf.Lerp(10000, 2500, Mathf.Clamp01(distance / 15.0f)); distLpf.SetLowpass(cutoff, 0.7f, sr); } float x = distLpf.Process(input); x = presence.Process(x); if (cabin > 0.01f) { float cabinSample = cabinLpf.Process(input); x = Mathf.Lerp(x, cabinSample, cabin); } x *= Mathf.Clamp(2.0f / Mathf.Max(distance, 0.5f), 0.08f, 1.25f); return dc.Process(x); }
    }
    
    /// <summary>
    /// Stereo uniformly partitioned overlap-save convolution with 1024-sample blocks, 2048-point
    /// FFTs and a frequency-domain delay line holding one input spectrum per impulse partition.
    /// </summary>
    private sealed class ConvolutionReverb
    {
        private readonly int B, N, P;
        private readonly float[][] hReL, hImL, hReR, hImR;
        private readonly int[] bitRev;
        private readonly float[] cosT, sinT;
        private readonly float[] inBuf;
        private readonly float[][] fdlRe, fdlIm;
        private readonly float[] xRe, xIm, accReL, accImL, accReR, accImR;
        private readonly float[] outL, outR;
        private int fill, outPos, fdlPos;
        public ConvolutionReverb(float[] irL, float[] irR, int sampleRate)
        {
            B = 1024; N = B * 2;
            // Impulse length is capped at 1.6 seconds. At 48000 Hz that is 76800 samples, giving P
            // = 75 partitions; impulse samples past P blocks are dropped.
            int L = Mathf.Clamp(Mathf.Max(irL.Length, irR.Length), 1, (int)(1.6f * sampleRate));
            P = Mathf.Max(1, (L + B - 1) / B);
            cosT = new float[N / 2]; sinT = new float[N / 2];
            for (int k = 0; k < N / 2; k++) { double a = 2.0 * Math.PI * k / N; cosT[k] = (float)Math.Cos(a); sinT[k] = (float)Math.Sin(a); }
            bitRev = new int[N]; int lg = 0; while ((1 << lg) < N) lg++;
            // Builds the 11-bit reversal table for N = 2048 that FFT uses to reorder its input.
            for (int i = 0; i < N; i++) { int r = 0; for (int b = 0; b < lg; b++) if ((i & (1 << b)) != 0) r |= 1 << (lg - 1 - b); bitRev[i] = r; }
            hReL = new float[P][]; hImL = new float[P][]; hReR = new float[P][]; hImR = new float[P][];
            for (int p = 0; p < P; p++)
            {
                hReL[p] = new float[N]; hImL[p] = new float[N]; hReR[p] = new float[N]; hImR[p] = new float[N];
                // Only the first half of each partition is filled. The zero second half makes the
                // circular product equal linear convolution over the kept output half.
                for (int i = 0; i < B; i++) { int idx = p * B + i; if (idx < irL.Length) hReL[p][i] = irL[idx]; if (idx < irR.Length) hReR[p][i] = irR[idx]; }
                FFT(hReL[p], hImL[p], false); FFT(hReR[p], hImR[p], false);
            }
            inBuf = new float[N]; fdlRe = new float[P][]; fdlIm = new float[P][];
            for (int p = 0; p < P; p++) { fdlRe[p] = new float[N]; fdlIm[p] = new float[N]; }
            xRe = new float[N]; xIm = new float[N]; accReL = new float[N]; accImL = new float[N]; accReR = new float[N]; accImR = new float[N];
            outL = new float[B]; outR = new float[B];
        }
        /// <summary>
        /// In-place iterative radix-2 FFT. The bit-reversal and twiddle tables were built for N =
        /// 2048, so every array passed in must have that length. Forward uses negative-sine
        /// twiddles; inverse flips the sign and scales by 1/N.
        /// </summary>
        private void FFT(float[] re, float[] im, bool inverse)
        {
            int N = re.Length;
            for (int i = 0; i < N; i++) { int j = bitRev[i]; if (j > i) { float t = re[i]; re[i] = re[j]; re[j] = t; t = im[i]; im[i] = im[j]; im[j] = t; } }
            for (int len = 2; len <= N; len <<= 1)
            {
                // stride steps through the shared twiddle table: stage length 2 uses only entry 0,
                // and the final stage of length N uses every entry.
                int half = len >> 1, stride = N / len;
                for (int i = 0; i < N; i += len)
                {
                    int tw = 0;
                    for (int k = 0; k < half; k++, tw += stride)
                    {
                        float wr = cosT[tw], wi = inverse ? sinT[tw] : -sinT[tw];
                        int a = i + k, b = a + half;
                        float tr = re[b] * wr - im[b] * wi, ti = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - tr; im[b] = im[a] - ti; re[a] += tr; im[a] += ti;
                    }
                }
            }
            if (inverse) { float inv = 1f / N; for (int i = 0; i < N; i++) { re[i] *= inv; im[i] *= inv; } }
        }
        /// <summary>
        /// Each input lands in the second half of inBuf, and the returned wet sample comes from the
        /// previous block's output. Wet output therefore lags input by one block, and the first
        /// 1024 outputs are zero.
        /// </summary>
        public void Process(float input, out float wetL, out float wetR)
        {
            inBuf[B + fill] = input;
            wetL = outL[outPos]; wetR = outR[outPos];
            fill++; outPos++;
            if (fill == B) { DoBlock(); fill = 0; outPos = 0; }
        }
        private void DoBlock()
        {
            // inBuf holds the previous block then the current block, the 2048-sample overlap-save
            // window.
            Array.Copy(inBuf, xRe, N); Array.Clear(xIm, 0, N);
            FFT(xRe, xIm, false);
            Array.Copy(xRe, fdlRe[fdlPos], N); Array.Copy(xIm, fdlIm[fdlPos], N);
            Array.Clear(accReL, 0, N); Array.Clear(accImL, 0, N); Array.Clear(accReR, 0, N); Array.Clear(accImR, 0, N);
            // Multiplies partition p by the input spectrum from p blocks ago and sums the complex
            // products into one spectrum per channel.
            for (int p = 0; p < P; p++)
            {
                // Wraps the ring index backwards; with P = 3 and fdlPos = 0, partition 1 reads
                // slot 2.
                int fi = fdlPos - p; if (fi < 0) fi += P;
                float[] fr = fdlRe[fi], fim = fdlIm[fi], hr = hReL[p], him = hImL[p], hr2 = hReR[p], him2 = hImR[p];
                for (int k = 0; k < N; k++)
                {
                    float ar = fr[k], ai = fim[k], br = hr[k], bi = him[k];
                    accReL[k] += ar * br - ai * bi; accImL[k] += ar * bi + ai * br;
                    br = hr2[k]; bi = him2[k];
                    accReR[k] += ar * br - ai * bi; accImR[k] += ar * bi + ai * br;
                }
            }
            fdlPos++; if (fdlPos >= P) fdlPos = 0;
            FFT(accReL, accImL, true); FFT(accReR, accImR, true);
            // Keeps only the second half after the inverse FFT; the first half holds circular
            // wrap-around.
            Array.Copy(accReL, B, outL, 0, B); Array.Copy(accReR, B, outR, 0, B);
            // Shifts the current block into the first half so the next window overlaps by one
            // block.
            Array.Copy(inBuf, B, inBuf, 0, B);
        }
    }
    public enum ReverbSpace
    {
        Off     = 0,
        Garage  = 1,
        Outdoor = 2,
        UndergroundLot = 3,
        CustomIR       = 4
    }
    private class BiQuadFilter
    {
        private float b0, b1, b2, a1, a2, z1, z2;
        /// <summary>
        /// Frequencies are clamped to 20 Hz up to 0.45 of the sample rate. Coefficients are divided
        /// through by a0, and the z1 and z2 state is left intact, so retuning mid-stream does not
        /// reset the filter.
        /// </summary>
        public void SetLowpass(float freq, float q, int sr) { freq = Mathf.Clamp(freq, 20f, sr * 0.45f); float w0 = 2f * Mathf.PI * freq / sr; float alpha = Mathf.Sin(w0) / (2f * q); float cos = Mathf.Cos(w0); float a0 = 1 + alpha; b0 = (1 - cos) / 2 / a0; b1 = (1 - cos) / a0; b2 = b0; a1 = -2 * cos / a0; a2 = (1 - alpha) / a0; }
        /// <summary>
        /// Bandpass with unity gain at the centre frequency, since b0 is alpha divided by a0.
        /// </summary>
        public void SetBandpass(float freq, float q, int sr) { freq = Mathf.Clamp(freq, 20f, sr * 0.45f); float w0 = 2f * Mathf.PI * freq / sr; float alpha = Mathf.Sin(w0) / (2f * q); float cos = Mathf.Cos(w0); float a0 = 1 + alpha; b0 = alpha / a0; b1 = 0; b2 = -alpha / a0; a1 = -2 * cos / a0; a2 = (1 - alpha) / a0; }
        /// <summary>
        /// A is 10 raised to gainDb/40, so the 1.5 dB presence boost gives A of about 1.19.
        /// </summary>
        public void SetPeaking(float freq, float q, float gainDb, int sr) { freq = Mathf.Clamp(freq, 20f, sr * 0.45f); float A = Mathf.Pow(10f, gainDb / 40f); float w0 = 2f * Mathf.PI * freq / sr; float alpha = Mathf.Sin(w0) / (2f * q); float cos = Mathf.Cos(w0); float a0 = 1 + alpha / A; b0 = (1 + alpha * A) / a0; b1 = (-2 * cos) / a0; b2 = (1 - alpha * A) / a0; a1 = (-2 * cos) / a0; a2 = (1 - alpha / A) / a0; }
        /// <summary>
        /// Transposed direct form II: z1 and z2 carry the partial sums into the next sample.
        /// </summary>
        public float Process(float input) { float output = b0 * input + z1; z1 = b1 * input - a1 * output + z2; z2 = b2 * input - a2 * output; return output; }
    }
    /// <summary>
    /// Sums parallel bandpass resonators, each with its own gain, on top of a scaled dry signal.
    /// </summary>
    private class FormantBank
    {
        private readonly BiQuadFilter[] _res;
        private readonly float[] _gains;
        private int  _count;
        private readonly int   _sr;
        private readonly int   _capacity;
        private float _dryMix = 1f;
        public FormantBank(int sr, int maxFormants = 6) { _sr = sr; _capacity = maxFormants; _res = new BiQuadFilter[maxFormants]; _gains = new float[maxFormants]; for (int i = 0; i < maxFormants; i++) _res[i] = new BiQuadFilter(); }
        /// <summary>
        /// A null frequency array disables the bank and resets dry mix to 1. Count is capped at the
        /// capacity. A missing Q defaults to 4 and a missing gain to 1.
        /// </summary>
        public void Configure(float[] freqs, float[] qs, float[] gains, float dryMix) { if (freqs == null) { _count = 0; _dryMix = 1f; return; } _count = Mathf.Min(freqs.Length, _capacity); for (int i = 0; i < _count; i++) { float q = (qs != null && i < qs.Length) ? qs[i] : 4f; _res[i].SetBandpass(freqs[i], q, _sr); _gains[i] = (gains != null && i < gains.Length) ? gains[i] : 1f; } _dryMix = dryMix; }
        public float Process(float input) { if (_count == 0) return input * _dryMix; float sum = 0f; for (int i = 0; i < _count; i++) sum += _res[i].Process(input) * _gains[i]; return input * _dryMix + sum; }
    }
    /// <summary>
    /// One-pole high-pass, y = x − previous x + 0.997·previous y. At 48 kHz its corner is about 23
    /// Hz. Double state keeps the pole from drifting.
    /// </summary>
    private class DCBlocker { private double x1, y1; private const double R = 0.997; public float Process(float input) { double output = input - x1 + R * y1; x1 = input; y1 = output; return (float)output; } }
    private struct IntakeModelParams
    {
        public float noise, pulseAmount, helmholtzAmount, resonanceHz, shearAmount, rushAmount;
        public float voiceAmount, reversionAmount, openness, runnerAmount, runnerHz, airboxAmount, airboxHz;
        public float mapTracking, blipAmount;
        public int cylinders;
        public float mapRatio, vacuumNorm, flowNorm, tipIn, overlapNorm, throttle;
    }
    private partial class IntakeLayer
    {
        public void ConfigureFormants(float[] freqs, float[] qs, float[] gains, float dryMix) { _voiceFormants?.Configure(freqs, qs, gains, dryMix); }
        /// <summary>
        /// Arrays whose length differs from the cylinder count are ignored, so the previous angles
        /// stay. Each opening angle is firing angle + 360 − ivoBTDC, wrapped into 0–720; firing at
        /// 0 with 20° opening gives 340. The event length is 180 + ivoBTDC + ivcABDC, so 20 and 50
        /// give 250°.
        /// </summary>
        public void ConfigureEvents(float[] fire, float ivoBTDC, float ivcABDC)
        {
            if (fire == null || fire.Length != _nCyl)
            {
                return;
            }
            float[] arr = new float[_nCyl];
            for (int i = 0; i < _nCyl; i++)
            {
                arr[i] = Mathf.Repeat(fire[i] + 360f - ivoBTDC, 720f);
            }
            _intakeEventDeg = 180f + ivoBTDC + ivcABDC;
            // The array reference is swapped last, and Generate copies it into a local before
            // reading it.
            _ivoAngles = arr;
        }
        /// <summary>
        /// True when target lies in the half-open range (from, to], with wrap-around when the angle
        /// passes 720; from 710 to 5 crosses 2 but not 710.
        /// </summary>
        private static bool Crossed(float from, float to, float target) { return to < from ? (target > from || target <= to) : (target > from && target <= to); }
        /// <summary>
        /// Filters are retuned only when their target frequency moves past a threshold, which
        /// avoids recomputing coefficients each block for tiny changes. Openness 0 gives a 500 Hz
        /// pulse lowpass and 1 gives 3500 Hz.
        /// </summary>
        public void PrepareBlock(in IntakeModelParams p)
        {
            float open = Mathf.Clamp01(p.openness);
            float map = Mathf.Clamp01(p.mapRatio);
            float boost = Mathf.Clamp(p.mapRatio, 0f, 1.6f);
            float pulseLpHz = Mathf.Lerp(500f, 3500f, Mathf.Pow(open, 0.7f));
            if (Mathf.Abs(pulseLpHz - _lastPulseLpHz) > 25f)
            {
                _pulseLP.SetLowpass(pulseLpHz, 0.7f, _sr);
                _lastPulseLpHz = pulseLpHz;
            }
            if (Mathf.Abs(p.runnerHz - _lastRunnerHz) > 2f)
            {
                _runner[0].SetBandpass(p.runnerHz, 8f, _sr);
                // Harmonic runner bands are enabled only below 0.4 of the sample rate. At 48 kHz a
                // 4000 Hz runner keeps its third harmonic at 12000 Hz but drops its fifth at 20000
                // Hz. These flags change only on a retune.
                _runner3On = p.runnerHz * 3f < _sr * 0.4f;
                if (_runner3On)
                {
                    _runner[1].SetBandpass(p.runnerHz * 3f, 7f, _sr);
                }
                _runner5On = p.runnerHz * 5f < _sr * 0.4f;
                if (_runner5On)
                {
                    _runner[2].SetBandpass(p.runnerHz * 5f, 6f, _sr);
                }
                _lastRunnerHz = p.runnerHz;
            }
            if (Mathf.Abs(p.resonanceHz - _lastHelmHz) > 4f)
            {
                _helmBPF.SetBandpass(p.resonanceHz, Mathf.Lerp(6.5f, 3f, open), _sr);
                _lastHelmHz = p.resonanceHz;
            }
            if (Mathf.Abs(p.airboxHz - _lastAirboxHz) > 2f)
            {
                _airboxBPF.SetBandpass(p.airboxHz, 4f, _sr);
                _lastAirboxHz = p.airboxHz;
            }
            float hissHz = Mathf.Lerp(1500f, 7000f, Mathf.Pow(Mathf.Clamp01(p.vacuumNorm), 0.6f));
            if (Mathf.Abs(hissHz - _lastHissHz) > 150f)
            {
                _hissBPF.SetBandpass(hissHz, 1.6f, _sr);
                _lastHissHz = hissHz;
            }
            _gPulse = p.pulseAmount * Mathf.Lerp(0.55f, 1.35f, open);
            _gRunner = p.runnerAmount * (0.45f + 0.55f * boost);
            _gHelm = p.helmholtzAmount * (1f - 0.55f * open);
            _gAirbox = p.airboxAmount * (1f - open) * (1f - open);
            _gRoar = p.rushAmount;
            _gAirflow = p.noise;
            _gHiss = p.shearAmount * Mathf.Lerp(0.35f, 1f, open);
            _gVoice = p.voiceAmount * Mathf.Lerp(0.4f, 1f, open) * Mathf.Pow(map, 1.5f);
            _gRev = p.reversionAmount;
            // With mapTracking 0 the radiated gain is 1. With mapTracking 1 it falls to 0.12 at
            // zero manifold pressure. A boost ratio of 1.6 multiplies it by 1.18.
            _radGainTarget = Mathf.Lerp(1f, Mathf.Lerp(0.12f, 1f, map), Mathf.Clamp01(p.mapTracking)) * (1f + 0.3f * Mathf.Max(0f, boost - 1f));
        }
        /// <summary>
        /// Called once per sample with the previous and current crank angle, so each cylinder's
        /// intake event fires once per crossing of its opening angle. Events fire only above 120
        /// rpm.
        /// </summary>
        public float Generate(float crankAngle, float lastAngle, float rpm, float blipEnv, in IntakeModelParams p)
        {
            float[] arr = _ivoAngles;
            if (rpm > 120f && arr != null)
            {
                for (int i = 0; i < _nCyl; i++)
                {
                    if (!Crossed(lastAngle, crankAngle, arr[i]))
                    {
                        continue;
                    }
                    float j = 1f + _ampJitter.Next() * 0.25f;
                    float gain = (0.35f + 0.65f * Mathf.Clamp(p.mapRatio, 0f, 1.6f)) * (1f + p.tipIn * 2f) * Mathf.Abs(j);
                    _chuffEnv[i] = Mathf.Max(_chuffEnv[i], gain);
                    // rpm·6 is degrees per second, so the result is in seconds. For 250° at 3000
                    // rpm the event lasts 13.9 ms; times 0.35 and times 1.1 at openness 0.5 gives
                    // about 5.3 ms, floored at 4 ms. The decay factor is shared by all cylinders
                    // and set by the latest trigger.
                    float capMs = _intakeEventDeg / (rpm * 6f) * 0.35f * Mathf.Lerp(1.4f, 0.8f, p.openness);
                    _envDecay = Mathf.Exp(-1f / (_sr * Mathf.Max(0.004f, capMs)));
                    // Reversion needs valve overlap and fades to zero at a MAP ratio of 1.2 or at
                    // 3520 rpm.
                    float revGate = p.overlapNorm * Mathf.Clamp01(1.2f - p.mapRatio) * Mathf.Clamp01(1.6f - rpm / 2200f);
                    if (revGate > 0.02f)
                    {
                        _revEnv = Mathf.Max(_revEnv, revGate * (0.6f + 0.4f * Mathf.Abs(j)));
                    }
                }
            }
            float puffSum = 0f;
            for (int i = 0; i < _nCyl; i++)
            {
                // Envelopes at or below 0.0005 are skipped, neither summed nor decayed further.
                if (!(_chuffEnv[i] <= 0.0005f))
                {
                    puffSum += _chuffEnv[i];
                    _chuffEnv[i] *= _envDecay;
                }
            }
            // Scales by 1.6/√cylinders, so eight cylinders give about 0.57, keeping the level
            // similar across cylinder counts.
            puffSum *= 1.6f / Mathf.Sqrt(_nCyl);
            float pulseSrc = _pulseLP.Process(_pulseNoise.Next() * puffSum);
            float revSum = 0f;
            if (_revEnv > 0.002f)
            {
                revSum = _revBPF.Process(_revNoise.Next()) * _revEnv;
                _revEnv *= 0.94f;
            }
            float driveSrc = pulseSrc + revSum * 0.5f;
            float runnerSum = _runner[0].Process(driveSrc);
            if (_runner3On)
            {
                runnerSum += _runner[1].Process(driveSrc) * 0.45f;
            }
            if (_runner5On)
            {
                runnerSum += _runner[2].Process(driveSrc) * 0.2f;
            }
            float helmholtz = _helmBPF.Process(driveSrc);
            float airbox = (_gAirbox > 0.002f) ? _airboxBPF.Process(driveSrc) : 0f;
            float voice = 0f;
            if (_gVoice > 0.003f && rpm > 120f)
            {
                // Produces cylinders/2 cycles per 720°, so a V8 gets one pulse every 180°. Raising
                // the raised cosine to the sixth power narrows each pulse, and subtracting 0.18
                // lowers its average. Voice fades in from 1000 to 4500 rpm.
                _itbPhase = Mathf.Repeat(crankAngle * (Mathf.Max(1f, p.cylinders * 0.5f) / 720f), 1f);
                float raw = 0.5f + 0.5f * Mathf.Cos(2f * Mathf.PI * (_itbPhase - 0.5f));
                float puff = Mathf.Pow(raw, 6f) - 0.18f;
                voice = _voiceFormants.Process(puff) * Mathf.Clamp01((rpm - 1000f) / 3500f);
            }
            float flow = Mathf.Clamp01(p.flowNorm * 1.5f);
            // flow²·(2 − flow) gives 1 at full flow and 0.375 at half flow.
            float rushSrc = (_gRoar > 0.005f) ? (_roarLP.Process(_roarNoise.Next()) * flow * flow * (2f - flow)) : 0f;
            float whiteSrc = _noiseTable[_noisePos];
            // The mask wraps the index over 4096 entries, so the noise table needs at least that
            // many.
            _noisePos = ((_noisePos + 1) & 4095);
            float airflowSrc = _airflowBPF.Process(whiteSrc) * flow;
            float vac = Mathf.Clamp01(p.vacuumNorm);
            // The first term grows as vacuum^1.5, scaled up to full by 1500 rpm. The second term
            // peaks at half throttle.
            float hissGate = vac * Mathf.Sqrt(vac) * Mathf.Clamp01(rpm / 1500f) + p.throttle * (1f - p.throttle) * vac * 1.2f;
            float hissSrc = (hissGate > 0.004f) ? (_hissBPF.Process(_hissNoise.Next()) * hissGate) : 0f;
            // One-pole smoothing with a time constant near 500 samples avoids zipper noise when
            // the gain target jumps.
            _radGainSm += (_radGainTarget - _radGainSm) * 0.002f;
            float mixed = (pulseSrc * _gPulse + runnerSum * _gRunner + helmholtz * _gHelm + airbox * _gAirbox
                         + rushSrc * _gRoar + airflowSrc * _gAirflow + voice * _gVoice + revSum * _gRev) * _radGainSm
                         + hissSrc * _gHiss;
            if (blipEnv > 0.001f)
            {
                // Reads the table 128 entries away from the airflow sample so the blip noise is a
                // different sample.
                mixed += _blipFilter.Process(_noiseTable[(_noisePos + 128) & 4095]) * blipEnv * p.blipAmount;
            }
            // Small-signal gain is about 0.8 × 1.25 = 1; larger mixes saturate softly.
            mixed = PolynomialTanh.Tanh(mixed * 0.8f) * 1.25f;
            // One-pole lowpass that weights the new sample by 0.8, taming the top octave.
            _last = _last * 0.2f + mixed * 0.8f;
            return _last;
        }
    }
    /// <summary>
    /// Collects the synth's tuning values into one value type, grouped by subsystem.
    /// </summary>
    private struct SynthParamSnapshot
    {
        public float rpmFluctuation, cylinderImbalance, cycleVariation, idleCrankInertia, idlePulseSharpness, idleMechEmphasis, engineShakeLevel;
        public float levelerIdleRelax, lopeAmount, lopeWander, lopeFadeRpm;
        public float pulseAttack, pulseDuration, pulseHardness, loadSensitivity;
        public float headerLength_m, exhaustMerge, exhaustResonance, mufflerDamping, distortionDrive, distortionAsymmetry;
        public float exhaustTempNorm, exhaustLevel, exhaustRPMBoost, outletTurbulence, mufflerFlowNoise;
        public float harmonicLevel, harmonicJitter, harmonicIdleFade;
        public float mechanicalNoise, mechanicalLevel, mechLoadBoost, valvetrainNoise, pistonSlapLevel, timingDriveLevel, accessoryLevel, frictionBedLevel;
        public float intakeNoise, intakePulseAmount, intakeHelmholtz, intakeResonanceHz, throttleShearAmount, intakeRushAmount, intakeLevel, intakeWOTBoost, intakeVoiceAmount, intakeReversionAmount, intakeOpenness, intakeRunnerAmount, intakeRunnerHz, intakeAirboxAmount, intakeAirboxHz, intakeMapTracking, blipAmount;
        public float afterfireAudibility, afterfireIgnition, afterfireBoom, afterfireCrack;
        public float dieselCharacter, injectionTickLevel;
        public float exhaustMix, stereoWidth, stereoDelayMs, masterVolume;
        public float turboWhineLevel, bovLevel;
        public int turboBladeCount;
    }
    /// <summary>
    /// Afterfire switches and scales, plus gas temperature, wall temperature and volume flow in the
    /// units named.
    /// </summary>
    private struct AfterfireParams
    {
        public bool enabled, capable;
        public float audibility, ignitionGain, boomScale, crackScale;
        public float gasTemp_C, wallTemp_C, volFlow_Lps;
    }
    /// <summary>
    /// Per-block exhaust pulse inputs, covering blowdown, misfire and lope, and unburnt charge for
    /// afterfire.
    /// </summary>
    private struct PulseModelParams
    {
        public bool fuelBurning;
        public float blowdownNorm, chokeFactor, dispPushNorm, pumpNorm, misfireProb, eventDeg;
        public float blowFrac, liftFactor, imbalance, cycleVar, wanderMix, lopeDrive, idleGate, idleSharpness;
        public bool afterfireCapable;
        public float chargeFuel_mg, chargeAir_mg, dumpProb, litUnburntFrac, litO2Frac, lateBurn;
    }
    /// <summary>
    /// Per-block mechanical noise inputs: an event table, level for each noise source, and load and
    /// wear conditions.
    /// </summary>
    private struct MechModelParams
    {
        public MechEventTable events;
        public float mechBase, valveLevel, slapLevel, frictionLevel, timingLevel, accessoryLevel, injectorLevel;
        public float slapNorm, frictionNorm, frictionCenterHz, injNorm, valveLash, wear, dieselCharacter, load;
        public float rodKnock;
    }
}
