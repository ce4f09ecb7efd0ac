/*
 * Fills one reward card with a name, an x-prefixed quantity and an icon, and can also take the
 * name and quantity colours from a RewardData. References not set in the inspector are looked up
 * once among the children (the first Image, then the first and second Text), either in Awake or on
 * the first SetRewardData call, whichever comes first. The single-field setters do not run that
 * lookup.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Карточка награды в UI
    /// </summary>
    public class RewardItemUI : MonoBehaviour
    {
        [SerializeField] private Image itemIcon;
        [SerializeField] private Text itemNameText;
        [SerializeField] private Text quantityText;

        /// <summary>
        /// Set after the first lookup, so later calls never search again, even if a reference is
        /// still null.
        /// </summary>
        private bool refsCached;

        private void Awake()
        {
            CacheReferences();
        }

        private void CacheReferences()
        {
            if (refsCached)
            {
                return;
            }

            if (itemIcon == null)
            {
                // The search includes inactive children and this object, so the card's own Image
                // wins if it has one.
                itemIcon = GetComponentInChildren<Image>(true);
            }

            if (itemNameText == null || quantityText == null)
            {
                // Hierarchy order decides the roles: the first Text becomes the name and the
                // second the quantity; with only one Text, only the name is found.
                Text[] texts = GetComponentsInChildren<Text>(true);
                if (itemNameText == null && texts.Length > 0)
                {
                    itemNameText = texts[0];
                }
                if (quantityText == null && texts.Length > 1)
                {
                    quantityText = texts[1];
                }
            }

            refsCached = true;
        }

        /// <summary>
        /// Установить данные награды
        /// </summary>
        public void SetRewardData(string name, int quantity, Sprite icon)
        {
            CacheReferences();

            // A null icon keeps the current sprite here, while SetIcon assigns null as given.
            if (itemIcon != null && icon != null)
            {
                itemIcon.sprite = icon;
            }

            if (itemNameText != null)
            {
                itemNameText.text = name;
            }

            if (quantityText != null)
            {
                quantityText.text = $"x{quantity}";
            }
        }

        /// <summary>
        /// Установить данные награды из RewardData
        /// </summary>
        public void SetRewardData(RewardData rewardData)
        {
            if (rewardData == null)
            {
                Debug.LogError("[RewardItemUI] ❌ RewardData is null!");
                return;
            }

            // Colours are applied after this call, which has already resolved the text references.
            SetRewardData(rewardData.rewardName, rewardData.quantity, rewardData.icon);

            if (itemNameText != null)
            {
                itemNameText.color = rewardData.nameColor;
            }

            if (quantityText != null)
            {
                quantityText.color = rewardData.quantityColor;
            }
        }

        /// <summary>
        /// Установить иконку
        /// </summary>
        public void SetIcon(Sprite icon)
        {
            // SetIcon, SetName and SetQuantity skip CacheReferences, so before Awake or the first
            // SetRewardData they only see inspector-assigned fields.
            if (itemIcon != null)
            {
                itemIcon.sprite = icon;
            }
        }

        /// <summary>
        /// Установить название
        /// </summary>
        public void SetName(string name)
        {
            if (itemNameText != null)
            {
                itemNameText.text = name;
            }
        }

        /// <summary>
        /// Установить количество
        /// </summary>
        public void SetQuantity(int quantity)
        {
            if (quantityText != null)
            {
                quantityText.text = $"x{quantity}";
            }
        }
    }
}
