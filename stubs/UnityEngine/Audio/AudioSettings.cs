// Stand-in for the Unity engine API (not Unity's code): fixed 48 kHz stereo output.
namespace UnityEngine
{
    public sealed class AudioSettings
    {
        public const int SampleRate = 48000;

        public static int outputSampleRate => SampleRate;
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;

        /// <summary>Seconds of audio mixed so far (advanced by AudioRuntime.MixFrame).</summary>
        public static double dspTime => AudioRuntime.MixedFrames / (double)SampleRate;

        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            bufferLength = 1024;
            numBuffers = 4;
        }
    }
}
