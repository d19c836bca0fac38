// Stand-in for the Unity engine API (not Unity's code): an AudioClip holding real float samples.
using System;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioClipLoadType loadType { get; set; } = AudioClipLoadType.DecompressOnLoad;

        /// <summary>Interleaved sample data (stand-in access for the mixer).</summary>
        internal float[] Data => _data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var c = new AudioClip();
            c.name = name;
            c.samples = lengthSamples;
            c.channels = channels;
            c.frequency = frequency;
            c._data = new float[(long)lengthSamples * channels];
            return c;
        }

        /// <summary>Writes interleaved samples starting at sample frame offsetSamples, wrapping at the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int n = Math.Min(data.Length, _data.Length);
            int start = (int)(((long)offsetSamples * channels) % _data.Length);
            if (start < 0) start += _data.Length;
            for (int i = 0; i < n; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples starting at sample frame offsetSamples, wrapping at the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int n = Math.Min(data.Length, _data.Length);
            int start = (int)(((long)offsetSamples * channels) % _data.Length);
            if (start < 0) start += _data.Length;
            for (int i = 0; i < n; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
    }
}
