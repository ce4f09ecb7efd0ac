// Stand-in of the Unity engine: AudioMixerGroup, a group of an AudioMixer (held by reference).
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup()
        {
        }

        public AudioMixer audioMixer { get; internal set; }
    }
}
