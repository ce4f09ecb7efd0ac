// Stand-in of the Unity engine: AudioListener. Hears nothing; the global volume and pause are held.
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
        private static float globalVolume = 1f;

        public static float volume
        {
            get { return globalVolume; }
            set { globalVolume = Mathf.Clamp01(value); }
        }

        public static bool pause { get; set; }
    }
}
