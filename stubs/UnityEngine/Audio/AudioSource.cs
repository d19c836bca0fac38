// Stand-in for the Unity engine API (not Unity's code): an AudioSource whose voices the
// AudioRuntime mixer renders each frame (clip with pitch/loop/volume, one-shots, filters).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        internal sealed class Voice
        {
            public AudioClip clip;
            public double position;     // in clip sample frames
            public float volumeScale = 1f;
            public bool oneShot;
        }

        AudioClip _clip;
        bool _playing;
        bool _paused;
        internal readonly Voice main = new Voice();
        internal readonly List<Voice> oneShots = new List<Voice>();
        /// <summary>Set once Play/Stop/Pause was called or playOnAwake has been honoured.</summary>
        internal bool started;

        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (value == _clip) return;
                _clip = value;
                main.clip = value;
                main.position = 0;
            }
        }

        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public bool bypassEffects { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        float _volume = 1f;
        public float pitch { get => _pitch; set => _pitch = Mathf.Clamp(value, -3f, 3f); }
        float _pitch = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        /// <summary>True while the source plays (a source without a clip still plays its filters).</summary>
        public bool isPlaying => _playing && !_paused;

        public void Play()
        {
            started = true;
            main.clip = _clip;
            main.position = 0;
            _playing = true;
            _paused = false;
        }

        public void Stop()
        {
            started = true;
            _playing = false;
            _paused = false;
            main.position = 0;
            oneShots.Clear();
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            oneShots.Add(new Voice { clip = clip, volumeScale = volumeScale, oneShot = true });
        }

        /// <summary>Called by the mixer: ends the main voice when a non-looping clip has run out.</summary>
        internal void EndMainVoice() => _playing = false;

        internal bool paused => _paused;
        internal bool playing => _playing;
    }
}
