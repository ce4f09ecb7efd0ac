// Stand-in of the Unity engine: AudioSource. Sounds nothing. It holds its clip and settings;
// Play makes it playing, and a clip that does not loop ends after its length of game time
// (scaled by the pitch). PlayOneShot and PlayClipAtPoint play nothing. Enabling a source with
// playOnAwake and a clip plays it; disabling it stops it.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public class AudioSource : Behaviour, IEngineCallbacks
    {
        private AudioClip currentClip;
        private bool playing;
        private float playStartTime;
        private float volumeValue = 1f;

        public AudioClip clip
        {
            get { return currentClip; }
            set
            {
                if (!ReferenceEquals(currentClip, value))
                {
                    playing = false;
                }
                currentClip = value;
            }
        }

        public float volume
        {
            get { return volumeValue; }
            set { volumeValue = Mathf.Clamp01(value); }
        }

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public int priority { get; set; } = 128;

        public float panStereo { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public bool ignoreListenerVolume { get; set; }

        public bool ignoreListenerPause { get; set; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>True from Play until Stop, or until a clip that does not loop has run its length.</summary>
        public bool isPlaying
        {
            get
            {
                if (!playing)
                {
                    return false;
                }
                if (IsNull(currentClip))
                {
                    playing = false;
                    return false;
                }
                if (!loop && Mathf.Abs(pitch) > 0f && (Time.time - playStartTime) * Mathf.Abs(pitch) >= currentClip.length)
                {
                    playing = false;
                }
                return playing;
            }
        }

        /// <summary>Playback position in seconds: game time since Play, scaled by the pitch.</summary>
        public float time
        {
            get { return isPlaying ? (Time.time - playStartTime) * Mathf.Abs(pitch) % currentClip.length : 0f; }
            set { playStartTime = Time.time - value / Mathf.Max(Mathf.Abs(pitch), 0.0001f); }
        }

        public void Play()
        {
            if (IsNull(currentClip) || !isActiveAndEnabled)
            {
                return;
            }
            playing = true;
            playStartTime = Time.time;
        }

        public void Stop()
        {
            playing = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
        }

        void IEngineCallbacks.OnEnabledByEngine()
        {
            if (playOnAwake)
            {
                Play();
            }
        }

        void IEngineCallbacks.OnDisabledByEngine()
        {
            playing = false;
        }
    }
}
