/*
 * A Unity component that holds the inspector-assigned UI elements for one weapon's statistics row
 * and exposes them read-only for other code to fill.
 */
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.Profile
{
    public sealed class WeaponStatisticRow : MonoBehaviour
    {
        [SerializeField] private Text weaponName;
        [SerializeField] private Image weaponImage;
        [SerializeField] private Text killsQuantity;
        [SerializeField] private Text accuracy;
        [SerializeField] private Text accuracyPercentage;

        public Text WeaponName => weaponName;
        public Image WeaponImage => weaponImage;
        public Text KillsQuantity => killsQuantity;
        public Text Accuracy => accuracy;
        public Text AccuracyPercentage => accuracyPercentage;

        /// <summary>
        /// Unity calls this every time the object becomes active, not just once, so the row is
        /// passed to GameLocalization again on each reactivation.
        /// </summary>
        private void OnEnable()
        {
            GameLocalization.ApplyTo(gameObject);
        }
    }
}
