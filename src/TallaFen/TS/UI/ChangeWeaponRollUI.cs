/*
 * Groups the widgets of a weapon-wheel slot (container, weapon image, two ammo texts, selection
 * indicator) and exposes the component's serialized slot array through a getter-only property.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    [System.Serializable]
    public sealed class WeaponWheelSlotUI
    {
        public GameObject rollContainer;
        public Image weaponPrew;
        public Text weaponAmmo;
        public Text restAmmo;
        public Image selectedIndicator;
    }

    public sealed class ChangeWeaponRollUI : MonoBehaviour
    {
        public WeaponWheelSlotUI[] WeaponWheelSlots => weaponWheelSlots;

        /// <summary>
        /// Starts as an array of length four; a serialized array set in the Inspector replaces it.
        /// </summary>
        [SerializeField] private WeaponWheelSlotUI[] weaponWheelSlots = new WeaponWheelSlotUI[4];
    }
}
