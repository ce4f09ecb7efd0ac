using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using TallaFen.TS.Gameplay;
using Newtonsoft.Json;

namespace TallaFen.TS.Trading
{
    /// <summary>
    /// Компонент для отображения элемента в списке трейдинга.
    /// Отвечает за отображение иконки, названия, количества и цены, а также за открытие диалога при нажатии.
    /// </summary>
    public class TradeItemView : MonoBehaviour
    {
        [Header("UI Components")]
        public Image weaponIconImage;
        public Image colorPanel;
        public Text itemNameText;
        public Text quantityText;
        public Text priceText;
        public Button buyButton;
        
        // Данные о торговом элементе
        [SerializeField]
        private TradeItemData itemData;
        
        // Колбэк для открытия диалога покупки
        private System.Action<TradeItemData> onTradeDialogOpenCallback;
        
        // Свойства для доступа к данным
        public TradeItemData ItemData => itemData;

        /// <summary>
        /// Removes the listeners added by SetupTradeItem or PopulateFromOpenRequest, so the button
        /// holds no handler of this view after it is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (buyButton != null)
            {
                buyButton.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// Настраивает элемент трейдинга данными.
        /// </summary>
        /// <param name="itemData">Данные о торговом элементе</param>
        /// <param name="onTradeDialogOpenCallback">Колбэк, вызываемый при нажатии кнопки покупки</param>
        public void SetupTradeItem(TradeItemData itemData, System.Action<TradeItemData> onTradeDialogOpenCallback)
        {
            // Both fields are stored before UpdateUI runs, because UpdateUI reads itemData and the
            // click handler reads the callback.
            this.itemData = itemData;
            this.onTradeDialogOpenCallback = onTradeDialogOpenCallback;
            
            if (buyButton != null)
            {
                buyButton.interactable = true; // Кнопка должна быть всегда кликабельна
                // Clearing first keeps a reused view from calling OnBuyButtonClicked once for
                // every earlier setup call.
                buyButton.onClick.RemoveAllListeners();
                buyButton.onClick.AddListener(OnBuyButtonClicked);
            }
            
            // Обновляем UI
            UpdateUI();
        }

        /// <summary>
        /// Обновляет UI компонента данными.
        /// </summary>
        private void UpdateUI()
        {
            // With null data every text and image keeps its previous content; only a warning is
            // logged.
            if (itemData == null)
            {
                Debug.LogWarning("[TradeItemView] itemData is null!");
                return;
            }

            // Устанавливаем иконку оружия
            if (weaponIconImage != null && itemData.weaponIcon != null)
            {
                weaponIconImage.sprite = itemData.weaponIcon;
            }

            // Устанавливаем цвет панели в цвет редкости;
            if (colorPanel != null)
            {
                Skin skin = null;
                // The colour comes from the skin's rarity only when itemId is a valid index into
                // Inventory.instance.skins. Otherwise the stored itemColor is used, e.g. itemId 5
                // with 3 skins.
                if (Inventory.instance != null && Inventory.instance.skins != null && itemData.itemId >= 0 && itemData.itemId < Inventory.instance.skins.Length)
                    skin = Inventory.instance.skins[itemData.itemId];
                colorPanel.color = skin != null ? RarityColors.For(skin.rarity) : itemData.itemColor;
            }



            // Устанавливаем название предмета в формате: Оружие "Скин"
            if (itemNameText != null)
            {
                // itemName is shown as it is when the skin cannot be resolved.
                string itemName = itemData.itemName;

                // Get skin data from Inventory
                Skin skin = null;
                if (Inventory.instance != null && Inventory.instance.skins != null &&
                    itemData.itemId >= 0 && itemData.itemId < Inventory.instance.skins.Length)
                {
                    skin = Inventory.instance.skins[itemData.itemId];
                }

                // Format as: Weapon "Skin"
                if (skin != null)
                {
                    // Get weapon name from GameManager.instance.AllGameWeapons
                    string weaponName = "Unknown";
                    // Without GameManager or with the weapon index out of range, the title reads
                    // Unknown "SkinName".
                    if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
                    {
                        weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                    }

                    // Example: weapon name AK and skin name Tiger give AK "Tiger".
                    itemName = weaponName + " \"" + skin.name + "\"";
                }
                
                itemNameText.text = itemName;
            }

            // Устанавливаем количество предметов
            if (quantityText != null)
            {
                // Placeholder until SetSellerCount or UpdateQuantity supplies the number.
                quantityText.text = "..."; // Будет обновлено после загрузки
            }

            // Устанавливаем цену
            if (priceText != null)
            {
                priceText.text = GoldMoney.FormatMarket(itemData.price);
            }

            if (buyButton != null)
            {
                buyButton.interactable = true;
            }
        }

        /// <summary>
        /// Устанавливает количество товаров.
        /// </summary>
        /// <param name="sellerCount">Количество товаров</param>
        public void SetSellerCount(int sellerCount)
        {
            if (quantityText != null)
            {
                // Only exactly zero shows the translated not-on-sale label. Any other value,
                // negative included, is printed as is.
                if (sellerCount == 0)
                {
                    quantityText.text = GameLocalization.Translate("НЕТ В ПРОДАЖЕ");
                }
                else
                {
                    quantityText.text = sellerCount.ToString();
                }
            }

            // Кнопка всегда кликабельна
            if (buyButton != null)
            {
                buyButton.interactable = true;
            }
        }

        /// <summary>
        /// Обновляет цену элемента (вызывается при обновлении лучшей цены).
        /// </summary>
        /// <param name="newPrice">Новая цена</param>
        public void UpdatePrice(int newPrice)
        {
            if (itemData != null)
            {
                // The stored price changes too, so a later click passes the new price to the
                // dialog.
                itemData.price = newPrice;
            }

            if (priceText != null)
            {
                priceText.text = GoldMoney.FormatMarket(newPrice);
            }
        }

        /// <summary>
        /// Обработчик нажатия кнопки покупки.
        /// </summary>
        private void OnBuyButtonClicked()
        {
            if (itemData == null)
            {
                Debug.LogError("[TradeItemView] Попытка открыть диалог товара без данных!");
                return;
            }
            
            // Вызываем колбэк для открытия диалога (всегда кликабельно)
            onTradeDialogOpenCallback?.Invoke(itemData);
        }

        /// <summary>
        /// Получает данные о торговом элементе.
        /// </summary>
        public TradeItemData GetItemData()
        {
            return itemData;
        }

        /// <summary>
        /// Обновляет состояние кнопки (кнопка всегда остаётся кликабельной).
        /// </summary>
        private void UpdateButtonState()
        {
            if (buyButton != null)
            {
                // Кнопка всегда кликабельна
                buyButton.interactable = true;
            }
        }

        /// <summary>
        /// Заполняет view данными заявки на покупку (OpenRequest).
        /// </summary>
        /// <param name="skin">Skin с информацией о предмете</param>
        /// <param name="listing">Заявка от игрока</param>
        /// <param name="onListingClicked">Callback при клике на заявку (для Sell, передает itemID и listingID)</param>
        public void PopulateFromOpenRequest(Skin skin, PlayerListing listing, System.Action<int, int> onListingClicked = null)
        {
            // If either argument is null, an error is logged and the view stays unchanged.
            if (skin == null || listing == null)
            {
                Debug.LogError("[TradeItemView] ❌ Skin or PlayerListing is null!");
                return;
            }
            
            // Активируем GameObject если выключен
            if (!gameObject.activeSelf)
            {
                // A deactivated view is shown again before it is filled.
                gameObject.SetActive(true);
            }
            
            // Иконка
            if (weaponIconImage != null && skin.icon != null)
            {
                weaponIconImage.sprite = skin.icon;
            }

            // Цвет панели по редкости — тем же мэппингом, что и в инвентаре;
            if (colorPanel != null)
            {
                colorPanel.color = GetRarityColor(skin.rarity);
            }

            // Имя предмета
            if (itemNameText != null)
            {
                string weaponName = "Unknown";
                if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
                {
                    weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                }
                
                itemNameText.text = weaponName + " \"" + skin.name + "\"";
            }

            if (quantityText != null)
            {
                // The quantity slot holds a label that marks this row as the player's own request.
                quantityText.text = GameLocalization.Translate("Мой запрос");
            }

            // Цена из заявки
            if (priceText != null)
            {
                priceText.text = GoldMoney.FormatMarket(listing.price_per_unit);
            }

            // Кнопка - если есть callback, то это Sell view
            if (buyButton != null)
            {
                // Any handler from an earlier SetupTradeItem is removed. Without onListingClicked
                // the button stays clickable but does nothing.
                buyButton.onClick.RemoveAllListeners();
                buyButton.interactable = true;
                
                if (onListingClicked != null)
                {
                    // The lambda reads listing.item_id and listing.id when it is clicked, not when
                    // it is added.
                    buyButton.onClick.AddListener(() => onListingClicked(listing.item_id, listing.id));
                }
            }
        }

        private Color GetRarityColor(Rarity rarity)
        {
            return RarityColors.For(rarity);
        }


        /// <summary>
        /// Обновляет количество предметов в TradeItemData.
        /// </summary>
        /// <param name="newQuantity">Новое количество</param>
        public void UpdateQuantity(int newQuantity)
        {
            // Without itemData neither the text nor the button is changed.
            if (itemData != null)
            {
                itemData.quantity = newQuantity;
                
                // Обновляем отображение
                if (quantityText != null)
                {
                    // Unlike SetSellerCount, zero is shown here as "0" rather than as the
                    // not-on-sale label.
                    quantityText.text = itemData.quantity.ToString();
                }
                
                // Обновляем состояние кнопки
                UpdateButtonState();
            }
        }
    }
}
