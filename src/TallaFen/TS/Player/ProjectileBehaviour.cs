using TallaFen.TS.Multiplayer;
using UnityEngine;

namespace TallaFen.TS.Player
{
    public class ProjectileBehaviour : MonoBehaviour
    {
        public NetworkView ProjectilePhotonView;
    }
}
