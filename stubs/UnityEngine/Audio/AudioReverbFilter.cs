// Stand-in for the Unity engine API (not Unity's code): a reverb filter that only holds its settings.
namespace UnityEngine
{
    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
    }
}
