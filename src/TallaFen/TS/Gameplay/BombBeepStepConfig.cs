using System;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Beep interval of the planted bomb once its time left is at or below timeLeftAtOrBelow.
    /// </summary>
    [Serializable]
    public class BombBeepStepConfig
    {
        public float timeLeftAtOrBelow;
        public float interval;
    }
}
