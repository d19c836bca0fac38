// Stand-in for the Unity engine API (not Unity's code): mixer assets that hold exposed parameters.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _params = new Dictionary<string, float>();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool SetFloat(string name, float value)
        {
            _params[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => _params.TryGetValue(name, out value);

        public bool ClearFloat(string name) => _params.Remove(name);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
