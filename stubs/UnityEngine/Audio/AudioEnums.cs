// Stand-in for the Unity engine API (not Unity's code): audio enums.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic }

    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public enum AudioReverbPreset { Off, User = 27 }
}
