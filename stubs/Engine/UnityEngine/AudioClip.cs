// Stand-in of the Unity engine: AudioClip, a sound asset: a name and a length (samples,
// channels, frequency). It carries no sound: GetData gives silence.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal AudioClip()
            : this("", 0, 1, 44100)
        {
        }

        internal AudioClip(string name, int samples, int channels, int frequency)
        {
            this.name = name;
            this.samples = Math.Max(0, samples);
            this.channels = Math.Max(1, channels);
            this.frequency = Math.Max(1, frequency);
        }

        public int samples { get; }

        public int channels { get; }

        public int frequency { get; }

        public float length => (float)samples / frequency;

        /// <summary>Fills the array with silence.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null)
            {
                return false;
            }
            Array.Clear(data, 0, data.Length);
            return true;
        }
    }
}
