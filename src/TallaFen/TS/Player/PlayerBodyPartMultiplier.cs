using UnityEngine;

namespace TallaFen.TS.Player
{
    public class PlayerBodyPartMultiplier : MonoBehaviour
    {
    }
}
