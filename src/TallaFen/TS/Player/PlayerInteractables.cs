using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;

namespace TallaFen.TS.Player
{
    /// <summary>
    /// Lets the local player use a scene Trigger it looks at (E key, within reach); the triggered
    /// state goes to everyone through GameManager.SyncInteractableState.
    /// </summary>
    public class PlayerInteractables : MonoBehaviour
    {
        public float InteractDistance = 2.5f;

        PlayerMovementController _movement;

        void Awake()
        {
            _movement = GetComponent<PlayerMovementController>();
        }

        void Update()
        {
            PlayerInputManager input = PlayerInputManager.instance;
            if (_movement == null || _movement.PlayerCamera == null || input == null || input.FreezePlayerControls
                || _movement.PlayerPhotonView == null || !_movement.PlayerPhotonView.isMine || !PlayerInputManager.PcKeyDown(KeyCode.E))
                return;
            if (!Physics.Raycast(_movement.PlayerCamera.position, _movement.PlayerCamera.forward, out RaycastHit hit, InteractDistance))
                return;
            Trigger trigger = hit.collider.GetComponentInParent<Trigger>();
            GameManager gm = GameManager.instance;
            if (trigger != null && !trigger.Triggered && gm != null && gm.GameManagerPhotonView != null)
                gm.GameManagerPhotonView.RPC("SyncInteractableState", NetworkTargets.AllBuffered, trigger.name, true);
        }
    }
}
