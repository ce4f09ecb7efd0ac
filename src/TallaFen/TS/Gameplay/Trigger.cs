using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// A scene interactable whose triggered state is synced to everyone (GameManager.SyncInteractableState).
    /// </summary>
    public class Trigger : MonoBehaviour
    {
        public bool Triggered;
    }
}
