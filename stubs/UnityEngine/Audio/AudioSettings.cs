// Stand-in for the Unity engine API (not Unity's code): fixed 48 kHz stereo output.
namespace UnityEngine
{
    public sealed class AudioSettings
    {
        public const int SampleRate = 48000;

        public static int outputSampleRate => SampleRate;
    }
}
