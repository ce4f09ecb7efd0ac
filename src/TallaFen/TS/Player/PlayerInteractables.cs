using UnityEngine;

namespace TallaFen.TS.Player
{
    public class PlayerInteractables : MonoBehaviour
    {
    }
}
