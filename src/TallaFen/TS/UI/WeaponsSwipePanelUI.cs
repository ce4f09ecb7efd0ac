/*
 * Exposes the swipe panel's current-weapon icon and rarity-color image as read-only properties.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class WeaponsSwipePanelUI : MonoBehaviour
    {
        [SerializeField] private Image currentWeaponIcon;
        [SerializeField] private Image currentWeaponRarityColor;

        public Image CurrentWeaponIcon => currentWeaponIcon;
        public Image CurrentWeaponRarityColor => currentWeaponRarityColor;
    }
}
