using TallaFen.TS.Multiplayer;
using UnityEngine;

namespace TallaFen.TS.Player
{
    /// <summary>
    /// A networked projectile (rocket, launcher shell) in flight; its view removes it on every client.
    /// </summary>
    public class ProjectileBehaviour : MonoBehaviour
    {
        public NetworkView ProjectilePhotonView;

        void Awake()
        {
            if (ProjectilePhotonView == null)
                ProjectilePhotonView = GetComponent<NetworkView>();
        }
    }
}
