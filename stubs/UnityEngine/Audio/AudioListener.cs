// Stand-in for the Unity engine API (not Unity's code): the listener, master volume and the
// analysis of the last mixed frame (kept by AudioRuntime).
using System;

namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        static float _volume = 1f;

        /// <summary>Master volume of the mix, 0..1.</summary>
        public static float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public static bool pause { get; set; }

        internal static void ResetStatics()
        {
            _volume = 1f;
            pause = false;
        }

        /// <summary>The last samples.Length output samples of one channel (newest last).</summary>
        public static void GetOutputData(float[] samples, int channel)
        {
            if (samples == null) return;
            AudioRuntime.CopyHistory(samples, channel);
        }

        /// <summary>Magnitude spectrum (samples.Length bins from 0 to Nyquist) of the last 2*N output
        /// samples of a channel, windowed.</summary>
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            if (samples == null) return;
            int n = samples.Length;
            if (n < 64 || n > 8192 || (n & (n - 1)) != 0)
                throw new ArgumentException("Length of samples array must be a power of two between 64 and 8192");
            int size = n * 2;
            var re = new double[size];
            var im = new double[size];
            var hist = new float[size];
            AudioRuntime.CopyHistory(hist, channel);
            for (int i = 0; i < size; i++) re[i] = hist[i] * Window(window, i, size);
            Fft(re, im);
            for (int k = 0; k < n; k++)
                samples[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / size);
        }

        static double Window(FFTWindow w, int i, int n)
        {
            double x = 2.0 * Math.PI * i / (n - 1);
            switch (w)
            {
                case FFTWindow.Triangle: return 1.0 - Math.Abs((i - (n - 1) / 2.0) / ((n - 1) / 2.0));
                case FFTWindow.Hamming: return 0.54 - 0.46 * Math.Cos(x);
                case FFTWindow.Hanning: return 0.5 - 0.5 * Math.Cos(x);
                case FFTWindow.Blackman: return 0.42 - 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2 * x);
                case FFTWindow.BlackmanHarris:
                    return 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
                default: return 1.0;
            }
        }

        /// <summary>In-place radix-2 FFT.</summary>
        static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = -2.0 * Math.PI / len;
                double wr = Math.Cos(ang), wi = Math.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1.0, ci = 0.0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int a = i + k, b = a + len / 2;
                        double tr = re[b] * cr - im[b] * ci;
                        double ti = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - tr; im[b] = im[a] - ti;
                        re[a] += tr; im[a] += ti;
                        double ncr = cr * wr - ci * wi;
                        ci = cr * wi + ci * wr;
                        cr = ncr;
                    }
                }
            }
        }
    }
}
