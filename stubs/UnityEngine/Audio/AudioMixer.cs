// Stand-in for the Unity engine API (not Unity's code): the mixer group, present so the namespace
// the game imports exists.

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
