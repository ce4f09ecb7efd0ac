// Stand-in of the Unity engine: the audio filter components AudioReverbFilter and
// AudioLowPassFilter. They filter nothing; their settings are held.
namespace UnityEngine
{
    public enum AudioReverbPreset
    {
        Off = 0,
        Generic = 1,
        PaddedCell = 2,
        Room = 3,
        Bathroom = 4,
        Livingroom = 5,
        Stoneroom = 6,
        Auditorium = 7,
        Concerthall = 8,
        Cave = 9,
        Arena = 10,
        Hangar = 11,
        CarpetedHallway = 12,
        Hallway = 13,
        StoneCorridor = 14,
        Alley = 15,
        Forest = 16,
        City = 17,
        Mountains = 18,
        Quarry = 19,
        Plain = 20,
        ParkingLot = 21,
        SewerPipe = 22,
        Underwater = 23,
        Drugged = 24,
        Dizzy = 25,
        Psychotic = 26,
        User = 27
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;

        public float dryLevel { get; set; }

        public float room { get; set; } = -1000f;

        public float roomHF { get; set; } = -100f;

        public float decayTime { get; set; } = 1.49f;

        public float reflectionsLevel { get; set; } = -2602f;

        public float reverbLevel { get; set; } = 200f;

        public float diffusion { get; set; } = 100f;

        public float density { get; set; } = 100f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;

        public float lowpassResonanceQ { get; set; } = 1f;
    }
}
