/*
 * Shows health and armor as text and as sliders. SetValues compares each value against the last
 * one it displayed and writes only those that changed; the first call writes everything.
 * SetTeamColor tints both texts and both slider fill images, writing only colors that differ. The
 * fill images are looked up from each slider's fillRect and cached.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class PlayerVitalsUI : MonoBehaviour
    {
        [SerializeField] private Text healthText;
        [SerializeField] private Text armorText;
        [SerializeField] private Slider healthSlider;
        [SerializeField] private Slider armorSlider;

        private Image healthFillImage;
        private Image armorFillImage;
        /// <summary>
        /// Stays false until the first SetValues call, which forces every text and slider to be
        /// written once even when a value matches the zero defaults.
        /// </summary>
        private bool hasDisplayedValues;
        private int displayedHealth;
        private int displayedMaxHealth;
        private int displayedArmor;
        private int displayedMaxArmor;

        public Color HealthTextColor => healthText != null ? healthText.color : Color.white;

        private void Awake()
        {
            CacheFillImages();
        }

        public void SetValues(int health, int maxHealth, int armor, int maxArmor)
        {
            if (!hasDisplayedValues || displayedHealth != health)
            {
                if (healthText != null)
                {
                    healthText.text = health.ToString();
                }
                displayedHealth = health;
            }

            // The slider's maxValue is updated before its value, so a raised maximum is in place
            // before the new value is applied. Example: going from a maximum of 100 to 150 at
            // health 120 sets the maximum first, so 120 is not clamped to the old 100.
            if (!hasDisplayedValues || displayedMaxHealth != maxHealth)
            {
                if (healthSlider != null)
                {
                    healthSlider.maxValue = maxHealth;
                }
                displayedMaxHealth = maxHealth;
            }

            // The current value is checked against the slider itself rather than against the
            // cache.
            if (healthSlider != null && (!hasDisplayedValues || healthSlider.value != health))
            {
                healthSlider.value = health;
            }

            if (!hasDisplayedValues || displayedArmor != armor)
            {
                if (armorText != null)
                {
                    armorText.text = armor.ToString();
                }
                displayedArmor = armor;
            }

            // Armor follows the same order as health: text, then maximum, then slider value.
            if (!hasDisplayedValues || displayedMaxArmor != maxArmor)
            {
                if (armorSlider != null)
                {
                    armorSlider.maxValue = maxArmor;
                }
                displayedMaxArmor = maxArmor;
            }

            if (armorSlider != null && (!hasDisplayedValues || armorSlider.value != armor))
            {
                armorSlider.value = armor;
            }
            hasDisplayedValues = true;
        }

        public void SetTeamColor(Color color)
        {
            if (healthText != null && healthText.color != color)
            {
                healthText.color = color;
            }

            if (armorText != null && armorText.color != color)
            {
                armorText.color = color;
            }

            // The cache is refreshed here too, so team color works even if a fill image could not
            // be found at Awake.
            CacheFillImages();
            if (healthFillImage != null && healthFillImage.color != color)
            {
                healthFillImage.color = color;
            }

            if (armorFillImage != null && armorFillImage.color != color)
            {
                armorFillImage.color = color;
            }
        }

        /// <summary>
        /// Fills only caches that are still empty. A slider without a fillRect, or a fillRect
        /// without an Image, leaves its cache null, and tinting then skips that fill.
        /// </summary>
        private void CacheFillImages()
        {
            if (healthFillImage == null && healthSlider != null && healthSlider.fillRect != null)
            {
                healthFillImage = healthSlider.fillRect.GetComponent<Image>();
            }

            if (armorFillImage == null && armorSlider != null && armorSlider.fillRect != null)
            {
                armorFillImage = armorSlider.fillRect.GetComponent<Image>();
            }
        }
    }
}
