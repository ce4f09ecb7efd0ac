using UnityEngine;

namespace TallaFen.TS.Player
{
    /// <summary>
    /// Marks a hitbox collider of a player's body; a shot that hits it deals the weapon's damage
    /// times DamageMultiplier (e.g. head above 1, limbs below).
    /// </summary>
    public class PlayerBodyPartMultiplier : MonoBehaviour
    {
        public float DamageMultiplier = 1f;
    }
}
