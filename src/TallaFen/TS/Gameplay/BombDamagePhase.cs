using System;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// One ring of the bomb blast: players within maxRadius take damage and are pushed by knockbackForce.
    /// </summary>
    [Serializable]
    public struct BombDamagePhase
    {
        public float maxRadius;
        public int damage;
        public float knockbackForce;
    }
}
