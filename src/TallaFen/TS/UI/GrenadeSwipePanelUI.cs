/*
 * Stores an Image set in the Unity Inspector and offers it to other code as read-only.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class GrenadeSwipePanelUI : MonoBehaviour
    {
        [SerializeField] private Image currentGrenadeIcon;

        public Image CurrentGrenadeIcon => currentGrenadeIcon;
    }
}
