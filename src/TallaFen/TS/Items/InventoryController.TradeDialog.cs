/*
 * Runs the marketplace item dialog inside the inventory screen: it opens the dialog in place of
 * the marketplace tab, fills its header from inventory skin data, loads seller offers page by page
 * from the market API, and renders them as SaleRequest rows. It also runs the create-sale price
 * form and prepares the trade-log templates. currentTradeDialogItem is set on open and read by
 * offer display, paging and inspect. currentSkinForSale decides whether closing returns to the
 * inventory tab or the marketplace tab, and both are cleared on close. A generation counter makes
 * only the newest offers request write to the UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Accounts;
using TallaFen.TS.UI;
using TallaFen.TS.Trading;

namespace TallaFen.TS.Items
{
    public partial class InventoryController : MonoBehaviour
    {
        /// <summary>
        /// Bumped on every reset fetch and on a negative item id. Each fetch captures the value
        /// before sending and drops its response if the value has changed by the time the request
        /// completes.
        /// </summary>
        private int sellerOffersFetchGeneration;

        #region Private Methods

        /// <summary>
        /// Конвертирует данные Skin в формат TradeItemData.
        /// Функция помогает преобразовать скин из инвентаря в формат товара для маркетплейса.
        /// </summary>
        private TallaFen.TS.Trading.TradeItemData ConvertSkinToTradeItemData(Skin skin, int skinId = -1)
        {
            if (skin == null) return null;

            // A non-negative skinId overrides the skin's own id, so callers can pass an inventory
            // instance id. The default of -1 falls back to skin.id.
            int itemId = (skinId >= 0) ? skinId : skin.id;
            string rarityText = skin.rarity.ToString();
            // Produces name "name rarity" with the second part in quotes. For example a skin named
            // Frost with rarity Rare becomes: Frost "Frost Rare". PopulateTradeHeaderDialog strips
            // the trailing word back off when it parses this format.
            string displayName = $"{skin.name} \"{skin.name} {rarityText}\"";

            // The price starts at 0 and is filled in later from the offers' minimum price in
            // DisplaySellerOffers. The seller is the current player, or 0 when no profile manager
            // exists.
            return new TallaFen.TS.Trading.TradeItemData
            {
                itemId = itemId,
                itemName = displayName,
                weaponIcon = skin.icon,
                itemColor = GetRarityColor(skin.rarity),
                quantity = 1,
                price = 0,
                sellerId = ProfileManager.instance != null ? ProfileManager.instance.userId : 0,
                collectionIcon = skin.collectionIcon,
                collectionName = skin.collectionName ?? "Unknown Collection"
            };
        }

        /// <summary>
        /// Отображает пустую страницу рынка, когда нет товаров.
        /// Функция создает панель с сообщением, что рынок пуст.
        /// </summary>
        private void DisplayEmptyMarketplace()
        {
            if (marketplaceItemsContent == null)
                return;

            // Destroy is deferred to the end of the frame in Unity, so removing children while
            // iterating the transform does not disturb the loop. The template object is skipped
            // because it can live inside the content as a child.
            foreach (Transform child in marketplaceItemsContent)
            {
                if (child.gameObject != tradeItemViewPrefab)
                    Destroy(child.gameObject);
            }

            // The template is only hidden, never destroyed, so it stays available for building
            // item rows later.
            if (tradeItemViewPrefab != null && tradeItemViewPrefab.activeSelf)
                tradeItemViewPrefab.SetActive(false);

            displayedTradeItems.Clear();

            if (marketplaceCountText != null)
                marketplaceCountText.text = TallaFen.TS.UI.GameLocalization.Translate("Товаров: 0");

            // The placeholder is added after the old rows are cleared. It therefore stays the only
            // visible child until the next full rebuild removes it.
            if (TallaFen.TS.UI.Menu.Instance.emptyViewPrefab != null)
            {
                var emptyViewSkinView = Instantiate(TallaFen.TS.UI.Menu.Instance.emptyViewPrefab, marketplaceItemsContent);
                var label = emptyViewSkinView.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.text = TallaFen.TS.UI.GameLocalization.Translate(
                        "НА РЫНКЕ НЕТ ТОВАРОВ\nУ ВАС НЕТУ СКИНОВ К ПРОДАЖЕ");
                }
                Debug.Log("[Marketplace] Скины к продаже не найдены - отображен EmptyView");
            }

            Debug.LogWarning("[Marketplace] ⚠️ Рынок пуст");
        }

        /// <summary>
        /// Открывает диалог покупки товара.
        /// </summary>
        private void OpenMarketplaceTradeDialog(TallaFen.TS.Trading.TradeItemData item)
        {
            if (item == null)
            {
                Debug.LogError("[Marketplace] Попытка открыть диалог null товара!");
                return;
            }

            // Stored before any tab switching, because DisplaySellerOffers and the scroll-paging
            // callback read this field rather than the argument.
            currentTradeDialogItem = item;

            Debug.Log($"[Menu] 🛒 Открываем диалог товара: {item.itemName} (ID={item.itemId})");

            // Index 2 is the marketplace tab. The animated switch only happens when the inventory
            // panel is visible and another tab is showing. The slide direction depends on whether
            // the current tab sits after index 2.
            if (Menu.Instance.inventoryPanel != null && Menu.Instance.inventoryPanel.activeSelf && currentInventoryTabIndex != 2)
            {
                SetInventoryTabBarAlphaAndText(marketplaceTabImage, marketplaceTabText);

                bool slideRight = currentInventoryTabIndex > 2;
                AnimateInventoryTabTransition(GetCurrentInventoryTabPanel(), marketplaceTab, slideRight);

                currentInventoryTabIndex = 2;
            }

            // The dialog belongs to sub-tab 0, so any other marketplace sub-tab is switched away
            // first.
            if (currentMarketplaceTabIndex != 0)
            {
                Debug.Log("[Menu] 📑 Переключаемся на TradesTab маркетплейса");
                OnMarketplaceSubTabClicked(0);
            }

            // The dialog takes the place of the tab content and tab bar.
            // CloseMarketplaceTradeDialog re-enables them.
            if (marketplaceTab != null)
                marketplaceTab.SetActive(false);

            if (inventoryTabController != null)
                inventoryTabController.SetActive(false);

            if (marketplaceTradeDialog != null)
            {
                // Activated before the coroutines start, so the header widgets and the offers list
                // exist in an active hierarchy. The slide-in also reads the dialog's resting
                // position at that point.
                marketplaceTradeDialog.SetActive(true);

                PopulateTradeHeaderDialog(item);
                ResetTradeDialogLogs();
                StartInventoryCoroutine(LoadAndDisplaySellerOffers(item));
                StartInventoryCoroutine(AnimateTradeDialogOpenReliable(marketplaceTradeDialog));
            }
        }

        /// <summary>
        /// Закрывает наш диалог покупки товара.
        /// </summary>
        public void CloseMarketplaceTradeDialog()
        {
            if (marketplaceTradeDialog != null)
            {
                // The close animation deactivates the dialog only when it finishes, so the cleanup
                // below runs while the dialog is still fading out.
                StartInventoryCoroutine(AnimateTradeDialogClose(marketplaceTradeDialog));
            }

            if (saleRequestsContainer != null)
            {
                // Re-enabled in case it was hidden, so the next open finds the container active
                // before its children are destroyed and rebuilt.
                saleRequestsContainer.gameObject.SetActive(true);

                foreach (Transform child in saleRequestsContainer)
                {
                    Destroy(child.gameObject);
                }
            }
            displayedSaleRequests.Clear();
            ClearTradeLogs();

            if (createSaleController != null)
            {
                createSaleController.SetActive(false);
            }

            // A set currentSkinForSale means the dialog was opened from the sell flow, so the user
            // goes back to the inventory tab, index 0. Otherwise they return to the marketplace
            // list.
            if (currentSkinForSale != null)
            {
                Debug.Log("[Marketplace] Возвращаемся на InventoryTab (была продажа)");

                if (currentInventoryTabIndex != 0)
                {
                    SetInventoryTabBarAlphaAndText(inventoryTabImage, inventoryTabText);

                    // Inside this branch the index is non-zero, so any positive tab slides right
                    // towards the inventory tab.
                    bool slideRight = currentInventoryTabIndex > 0;
                    AnimateInventoryTabTransition(GetCurrentInventoryTabPanel(), inventoryTab, slideRight);

                    currentInventoryTabIndex = 0;
                }

                if (inventoryTab != null)
                    inventoryTab.SetActive(true);
            }
            else
            {
                Debug.Log("[Marketplace] Возвращаемся на MarketplaceTab (была покупка)");

                if (marketplaceTab != null)
                    marketplaceTab.SetActive(true);

                if (inventoryTab != null)
                    inventoryTab.SetActive(false);
            }

            if (inventoryTabController != null)
                inventoryTabController.SetActive(true);

            // Cleared after the branch above reads currentSkinForSale. The value -1 restores the
            // state in which OnCreateSaleConfirmClicked falls back to the skin's own id.
            currentTradeDialogItem = null;
            currentSkinForSale = null;
            currentSkinForSaleInstanceId = -1;

            Debug.Log("[Marketplace] Диалог товара закрыт");
        }

        /// <summary>
        /// Анимация открытия диалога товара с анимацией появления.
        /// Диалог выезжает с правой стороны и останавливается в нужной позиции.
        /// Надежная версия, не зависит от настроек диалога.
        /// </summary>
        private IEnumerator AnimateTradeDialogOpenReliable(GameObject dialog)
        {
            if (dialog == null)
                yield break;

            RectTransform rectTransform = dialog.GetComponent<RectTransform>();
            if (rectTransform == null)
                yield break;

            // Resets the scale and alpha that AnimateTradeDialogClose leaves at 0.8 and 0. Without
            // this, reopening would slide in a shrunken, invisible dialog.
            rectTransform.localScale = Vector3.one;
            CanvasGroup canvasGroup = dialog.GetComponent<CanvasGroup>();
            if (canvasGroup != null)
                canvasGroup.alpha = 1f;

            // The current anchored position is taken as the resting place. The dialog must
            // therefore be at its resting spot when this coroutine starts, or it will settle
            // wherever it was.
            Vector2 targetPosition = rectTransform.anchoredPosition;

            // Starts one parent-width to the right, fully off screen. The parent must have a
            // RectTransform for this cast to succeed.
            float screenWidth = ((RectTransform)dialog.transform.parent).rect.width;
            rectTransform.anchoredPosition = new Vector2(screenWidth, targetPosition.y);

            float duration = 0.35f;
            float elapsed = 0;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                // Cubic ease-out: fast at first, slowing near the end. At half the 0.35 s
                // duration, progress 0.5 gives 1 - 0.5³ = 0.875 of the distance covered. The clamp
                // keeps the last frame from overshooting.
                float easeProgress = 1 - Mathf.Pow(1 - progress, 3);
                float currentX = Mathf.Lerp(screenWidth, targetPosition.x, easeProgress);
                rectTransform.anchoredPosition = new Vector2(currentX, targetPosition.y);
                yield return null;
            }

            // Snaps to the exact target, since the final frame's interpolation can stop a fraction
            // short.
            rectTransform.anchoredPosition = targetPosition;
        }

        /// <summary>
        /// Анимация открытия диалога товара с анимацией появления.
        /// </summary>
        private IEnumerator AnimateTradeDialogOpen(GameObject dialog)
        {
            if (dialog == null)
                yield break;

            RectTransform rectTransform = dialog.GetComponent<RectTransform>();
            CanvasGroup canvasGroup = dialog.GetComponent<CanvasGroup>();

            // A CanvasGroup is added on demand because the fade needs one to set alpha.
            if (canvasGroup == null)
            {
                canvasGroup = dialog.AddComponent<CanvasGroup>();
            }

            rectTransform.localScale = new Vector3(0.7f, 0.7f, 1f);
            canvasGroup.alpha = 0f;

            float duration = 0.3f;
            float elapsed = 0;

            Debug.Log("[Menu] ✨ Запускаем анимацию открытия диалога");

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Progress is not clamped, so the last frame can exceed 1. For example 1.1 gives
                // an ease of 1.001. Mathf.Lerp clamps its t to the range 0 to 1, and the values
                // are snapped to exact ones after the loop.
                float progress = elapsed / duration;
                float easeProgress = 1 - Mathf.Pow(1 - progress, 3);

                float currentScale = Mathf.Lerp(0.7f, 1f, easeProgress);
                rectTransform.localScale = new Vector3(currentScale, currentScale, 1f);
                canvasGroup.alpha = Mathf.Lerp(0f, 1f, easeProgress);

                yield return null;
            }

            rectTransform.localScale = Vector3.one;
            canvasGroup.alpha = 1f;

            Debug.Log("[Menu] ✨ Анимация открытия диалога завершена");
        }

        /// <summary>
        /// Анимация закрытия диалога товара с уменьшением и затуханием.
        /// </summary>
        private IEnumerator AnimateTradeDialogClose(GameObject dialog)
        {
            if (dialog == null)
                yield break;

            RectTransform rectTransform = dialog.GetComponent<RectTransform>();
            CanvasGroup canvasGroup = dialog.GetComponent<CanvasGroup>();

            // Without a CanvasGroup there is nothing to fade, so the dialog is hidden at once.
            if (canvasGroup == null)
            {
                dialog.SetActive(false);
                yield break;
            }

            float duration = 0.3f;
            float elapsed = 0;

            Debug.Log("[Menu] ✨ Запускаем анимацию закрытия диалога");

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float progress = elapsed / duration;
                // Cubic ease-in, the reverse of opening: slow start, fast finish. At progress 0.5
                // the ease is 0.125, giving scale 0.975 and alpha 0.875.
                float easeProgress = Mathf.Pow(progress, 3);

                float currentScale = Mathf.Lerp(1f, 0.8f, easeProgress);
                rectTransform.localScale = new Vector3(currentScale, currentScale, 1f);
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, easeProgress);

                yield return null;
            }

            // The shrunken scale and zero alpha are left in place. The reliable open animation
            // resets them on the next open.
            dialog.SetActive(false);

            Debug.Log("[Menu] ✨ Анимация закрытия диалога завершена");
        }

        private void SetupCreateSalePriceFieldListeners()
        {
            if (createSalePriceInputField != null)
            {
                // Removing before adding keeps repeated setup calls from stacking duplicate
                // handlers on the same field.
                createSalePriceInputField.onValueChanged.RemoveListener(OnCreateSaleGrossPriceChanged);
                createSalePriceInputField.onValueChanged.AddListener(OnCreateSaleGrossPriceChanged);
            }

            if (createSaleNetPriceInputField != null)
            {
                createSaleNetPriceInputField.onValueChanged.RemoveListener(OnCreateSaleNetPriceChanged);
                createSaleNetPriceInputField.onValueChanged.AddListener(OnCreateSaleNetPriceChanged);
            }
        }

        private void ClearCreateSalePriceFields()
        {
            // Raised so that blanking one field does not make the change handlers recompute the
            // other.
            syncingCreateSalePriceFields = true;
            if (createSalePriceInputField != null)
            {
                createSalePriceInputField.text = "";
            }
            if (createSaleNetPriceInputField != null)
            {
                createSaleNetPriceInputField.text = "";
            }
            syncingCreateSalePriceFields = false;
        }

        private void OnCreateSaleGrossPriceChanged(string value)
        {
            // The flag breaks the feedback loop. Writing the net field below fires that field's
            // onValueChanged, which would otherwise write the gross field back, and so on.
            if (syncingCreateSalePriceFields || createSaleNetPriceInputField == null)
            {
                return;
            }

            syncingCreateSalePriceFields = true;
            if (GoldMoney.TryParseLoose(value, out int gross))
            {
                // Mirrors the gross price into the seller's payout using GoldMoney's payout
                // calculation. Text that does not parse blanks the other field, so the two never
                // show mismatched values.
                createSaleNetPriceInputField.text = GoldMoney.Format(GoldMoney.CalcSellerPayoutCents(gross));
            }
            else
            {
                createSaleNetPriceInputField.text = "";
            }
            syncingCreateSalePriceFields = false;
        }

        private void OnCreateSaleNetPriceChanged(string value)
        {
            if (syncingCreateSalePriceFields || createSalePriceInputField == null)
            {
                return;
            }

            syncingCreateSalePriceFields = true;
            if (GoldMoney.TryParseLoose(value, out int net))
            {
                // The inverse of the gross handler: works out the gross listing price that yields
                // the typed net payout.
                createSalePriceInputField.text = GoldMoney.Format(GoldMoney.CalcGrossFromNetCents(net));
            }
            else
            {
                createSalePriceInputField.text = "";
            }
            syncingCreateSalePriceFields = false;
        }

        private bool TryResolveCreateSaleGrossPrice(out int priceCents)
        {
            priceCents = 0;

            // The gross field takes priority whenever it parses to cents, and no minimum is
            // applied on this path. The net field is consulted only when the gross text does not
            // parse or the field is missing.
            if (createSalePriceInputField != null
                && GoldMoney.TryParseToCents(createSalePriceInputField.text.Trim(), out priceCents))
            {
                return true;
            }

            // On the net path, both the typed net and the derived gross must be at least 3 cents.
            // Otherwise the method returns false, just as it does when both fields are empty.
            if (createSaleNetPriceInputField != null
                && GoldMoney.TryParseLoose(createSaleNetPriceInputField.text.Trim(), out int netCents)
                && netCents >= 3)
            {
                priceCents = GoldMoney.CalcGrossFromNetCents(netCents);
                return priceCents >= 3;
            }

            return false;
        }

        private void OnCreateSaleConfirmClicked()
        {
            if (currentSkinForSale == null)
            {
                Debug.LogError("[Menu] ❌ currentSkinForSale is null!");
                return;
            }

            if (createSalePriceInputField == null && createSaleNetPriceInputField == null)
            {
                Debug.LogError("[Menu] ❌ createSale price input fields not assigned!");
                return;
            }

            if (!TryResolveCreateSaleGrossPrice(out int priceCents))
            {
                Debug.LogWarning("[Menu] ⚠️ Введена некорректная цена (мин. 0.03 G)!");
                return;
            }
            Debug.Log($"[Menu] 💰 Выставляем скин '{currentSkinForSale.name}' по цене {GoldMoney.Format(priceCents)} G");

            // A missing profile manager or a non-positive user id aborts the listing before any
            // request is made.
            int sellerId = ProfileManager.instance?.userId ?? 0;
            if (sellerId <= 0)
            {
                Debug.LogError("[Menu] ❌ Не удалось получить ID игрока!");
                return;
            }

            string skinName = currentSkinForSale.name ?? "Unknown Skin";
            string skinRarity = currentSkinForSale.rarity.ToString();
            // Prefers the inventory instance id set by the sell flow. -1 means none was recorded,
            // and the skin's catalogue id is used instead.
            int skinInstanceId = (currentSkinForSaleInstanceId >= 0)
                ? currentSkinForSaleInstanceId
                : currentSkinForSale.id;

            // Started and left to run; this method does not wait for the listing result. It closes
            // the form and clears the prices immediately.
            StartInventoryCoroutine(CreateMarketListing(
                sellerId,
                skinInstanceId,
                skinName,
                priceCents,
                skinRarity));

            // Only the create-sale form is hidden. currentSkinForSale stays set, so closing the
            // trade dialog later still returns to the inventory tab.
            if (createSaleController != null)
            {
                createSaleController.SetActive(false);
            }

            ClearCreateSalePriceFields();

            Debug.Log("[Menu] ✅ Скин выставлен на маркет, диалог остаётся открытым");
        }

        /// <summary>
        /// Заполняет header окна покупки (шапка диалога со скином).
        /// </summary>
        private void PopulateTradeHeaderDialog(TallaFen.TS.Trading.TradeItemData item)
        {
            if (item == null)
                return;

            if (tradeDialogWeaponIcon != null && item.weaponIcon != null)
            {
                tradeDialogWeaponIcon.sprite = item.weaponIcon;
            }

            // itemId doubles as an index into Inventory.instance.skins. An id outside the array
            // leaves skin null, and the header then falls back to the data carried in the item.
            Skin skin = null;
            if (Inventory.instance != null && Inventory.instance.skins != null
                && item.itemId >= 0 && item.itemId < Inventory.instance.skins.Length)
            {
                skin = Inventory.instance.skins[item.itemId];
            }

            if (tradeDialogColorPanel != null)
            {
                tradeDialogColorPanel.color = skin != null
                    ? RarityColors.For(skin.rarity)
                    : item.itemColor;
            }

            if (tradeDialogItemNameText != null)
            {
                if (skin != null)
                {
                    string weaponName = "Unknown";
                    // weapoID is only checked against the upper bound of AllGameWeapons. When it
                    // is out of range or no GameManager exists, the weapon name shows as
                    // "Unknown".
                    if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
                    {
                        weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                    }
                    tradeDialogItemNameText.text = $"{weaponName} \"{skin.name}\"";
                }
                else
                {
                    tradeDialogItemNameText.text = item.itemName;
                }
            }

            if (tradeDialogSkinNameText != null)
            {
                if (skin != null)
                {
                    string weaponName = "Unknown";
                    if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
                    {
                        weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                    }
                    tradeDialogSkinNameText.text = $"{weaponName} \"{skin.name}\"";
                }
                else if (item.itemName.Contains("\""))
                {
                    string[] parts = item.itemName.Split('"');
                    if (parts.Length >= 2)
                    {
                        string weaponPart = parts[0].Trim();
                        string skinPart = parts[1].Trim();
                        string skinNameOnly = skinPart;
                        int lastSpace = skinPart.LastIndexOf(' ');
                        // A skin part with no space, or one whose only space comes first, is kept
                        // whole, since there is no trailing rarity word to remove.
                        if (lastSpace > 0)
                        {
                            skinNameOnly = skinPart.Substring(0, lastSpace);
                        }
                        tradeDialogSkinNameText.text = $"{weaponPart} \"{skinNameOnly}\"";
                    }
                    else
                    {
                        tradeDialogSkinNameText.text = item.itemName;
                    }
                }
                else
                {
                    tradeDialogSkinNameText.text = item.itemName;
                }
            }

            if (tradeDialogCollectionIconImage != null && item.collectionIcon != null)
            {
                tradeDialogCollectionIconImage.sprite = item.collectionIcon;
            }

            if (tradeDialogCollectionNameText != null)
            {
                tradeDialogCollectionNameText.text = item.collectionName ?? "Unknown Collection";
            }

            if (tradeDialogInspectButton != null)
            {
                // All earlier listeners are cleared so that a click inspects only the item this
                // header was filled for. The lambda captures that item.
                tradeDialogInspectButton.onClick.RemoveAllListeners();
                tradeDialogInspectButton.onClick.AddListener(() => OnTradeDialogInspectClicked(item));
            }
        }

        /// <summary>
        /// Обработчик кнопки осмотра в диалоге товара.
        /// Открывает детальный вид скина в окне Inspect.
        /// </summary>
        private void OnTradeDialogInspectClicked(TallaFen.TS.Trading.TradeItemData item)
        {
            if (item == null)
                return;

            // The resolved name is used only for the log line. ShowSkin always receives the raw
            // itemId, whether or not a skin was found.
            string displayName = item.itemName;

            if (Inventory.instance != null && Inventory.instance.skins != null
                && item.itemId >= 0 && item.itemId < Inventory.instance.skins.Length)
            {
                Skin skin = Inventory.instance.skins[item.itemId];
                if (skin != null)
                {
                    string weaponName = "Unknown";
                    if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
                    {
                        weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                    }
                    displayName = $"{weaponName} \"{skin.name}\"";
                }
            }

            Debug.Log($"[Marketplace] 🔍 Осмотреть товар из диалога: {displayName}");

            TallaFen.TS.UI.InspectController.ShowSkin(item.itemId);

            Debug.Log($"[Marketplace] ✅ Запущен осмотр товара ID={item.itemId}");
        }

        /// <summary>
        /// Постранично загружает и отображает предложения продавцов для конкретного товара.
        /// </summary>
        private IEnumerator LoadAndDisplaySellerOffers(TallaFen.TS.Trading.TradeItemData item, bool reset = true)
        {
            if (item == null)
            {
                yield break;
            }

            // A negative id cannot be looked up. Bumping the generation discards any fetch still
            // in flight, and an empty list is shown instead.
            if (item.itemId < 0)
            {
                sellerOffersFetchGeneration++;
                DisplaySellerOffers(new TallaFen.TS.Trading.SellerOffer[0], totalCount: 0, minPrice: 0, resetList: true);
                yield break;
            }

            // Only one page fetch runs at a time. A page call made while a fetch is in flight is
            // dropped, not queued; a reset starts anew and the older result is discarded.
            if (sellerOffersFetchLoading && !reset)
            {
                yield break;
            }

            // Paging calls stop once the server has signalled the last page. A reset ignores this
            // check and starts again from offset 0.
            if (!reset && !sellerOffersFetchHasMore)
            {
                yield break;
            }

            sellerOffersFetchLoading = true;
            if (reset)
            {
                sellerOffersFetchGeneration++;
                sellerOffersFetchOffset = 0;
                sellerOffersFetchHasMore = true;
                sellerOffersPaged.Clear();
                // Clearing the hooked flag lets HookScrollNearBottom attach its scroll callback
                // again for the new list.
                sellerOffersScrollHooked = false;
            }

            int fetchGeneration = sellerOffersFetchGeneration;
            // Pages are addressed by offset and limit. For item 42, the first request uses
            // offset=0. The next one uses the number of offers received so far, capped per page by
            // ListPageSize.
            string url = $"{loadSellerOffersUrl}?item_id={item.itemId}&offset={sellerOffersFetchOffset}&limit={ListPageSize}";

            using (UnityWebRequest www = CreateMarketApiRequest(url, "GET", null))
            {
                yield return www.SendWebRequest();

                // A newer reset or a negative-id call has taken over. This run leaves the loading
                // flag alone, because the newer run set it and will clear it itself.
                if (fetchGeneration != sellerOffersFetchGeneration)
                {
                    yield break;
                }

                if (www.result == UnityWebRequest.Result.Success)
                {
                    string json = www.downloadHandler.text;
                    // A leading byte-order mark is removed because JsonUtility would reject the
                    // text otherwise.
                    if (!string.IsNullOrEmpty(json) && json[0] == '\uFEFF')
                    {
                        json = json.Substring(1);
                    }

                    TallaFen.TS.UI.SellerOffersResponse response = null;
                    try
                    {
                        response = JsonUtility.FromJson<TallaFen.TS.UI.SellerOffersResponse>(json);
                    }
                    catch
                    {
                        // Unparseable JSON releases the loading flag but exits before the scroll
                        // hook is attached, so nothing further is shown for this page.
                        sellerOffersFetchLoading = false;
                        yield break;
                    }

                    if (response != null && response.status == "success" && response.offers != null)
                    {
                        // More pages are assumed when the server says so or when a full page
                        // arrived. A short page relies on the server's flag alone.
                        sellerOffersFetchHasMore = response.hasMore
                            || response.offers.Length >= ListPageSize;
                        sellerOffersFetchOffset += response.offers.Length;

                        if (reset)
                        {
                            // The total is taken only from the first page, so later pages cannot
                            // change the header count. The minimum price is refreshed with every
                            // page.
                            sellerOffersTotalCount = GetOffersTotalCount(response);
                        }
                        sellerOffersMinPrice = response.minPrice;
                        sellerOffersPaged.AddRange(response.offers);

                        DisplaySellerOffers(
                            response.offers,
                            sellerOffersTotalCount,
                            response.minPrice,
                            resetList: reset
                        );
                        reset = false;
                    }
                    else if (reset)
                    {
                        DisplaySellerOffers(new TallaFen.TS.Trading.SellerOffer[0], 0, 0, resetList: true);
                    }
                }
                else if (reset)
                {
                    DisplaySellerOffers(new TallaFen.TS.Trading.SellerOffer[0], 0, 0, resetList: true);
                }
            }

            sellerOffersFetchLoading = false;

            HookScrollNearBottom(
                saleRequestsContainer,
                ref sellerOffersScrollHooked,
                () =>
                {
                    // The callback reads currentTradeDialogItem, not the captured item. Once the
                    // dialog closes and that field is null, scrolling no longer fetches pages.
                    if (!sellerOffersFetchLoading
                        && sellerOffersFetchHasMore
                        && currentTradeDialogItem != null)
                    {
                        StartInventoryCoroutine(LoadAndDisplaySellerOffers(currentTradeDialogItem, reset: false));
                    }
                });
        }

        private static int GetOffersTotalCount(TallaFen.TS.UI.SellerOffersResponse response)
        {
            if (response == null)
            {
                return 0;
            }

            // A positive totalCount wins. Otherwise the response's count is used, so totalCount 0
            // with count 7 gives 7.
            return response.totalCount > 0 ? response.totalCount : response.count;
        }

        /// <summary>
        /// Отображает предложения продавцов в диалоге покупки.
        /// Показывает сколько продавцов выставили товар и их цены.
        /// Минимальная цена обновляется в центральном UI (tradeDialogPrice).
        /// </summary>
        private void DisplaySellerOffers(TallaFen.TS.Trading.SellerOffer[] offers, int totalCount = 0, int minPrice = 0, bool resetList = true)
        {
            if (saleRequestsContainer == null || saleRequestPrefab == null)
            {
                Debug.LogError("[Marketplace] ❌ saleRequestsContainer или saleRequestPrefab не назначены!");
                return;
            }
            if (currentTradeDialogItem != null)
            {
                // Keeps the marketplace list row for the same item in step with the dialog's
                // seller count and minimum price.
                var tradeView = displayedTradeItems.Find(t => t.ItemData.itemId == currentTradeDialogItem.itemId);
                if (tradeView != null)
                {
                    tradeView.SetSellerCount(totalCount);
                    // A positive minimum becomes the item's shown price. With no offers at all,
                    // the price drops to 0, meaning not on sale. A zero minimum alongside a
                    // non-zero total leaves the price unchanged.
                    if (minPrice > 0)
                    {
                        tradeView.UpdatePrice(minPrice);
                        currentTradeDialogItem.price = minPrice;
                        UpdateTradeDialogPrice();
                        Debug.Log($"[Marketplace] 💰 Минимальная цена товара: {minPrice} золота");
                    }
                    else if (totalCount == 0)
                    {
                        tradeView.UpdatePrice(0);
                        currentTradeDialogItem.price = 0;
                        UpdateTradeDialogPrice();
                        Debug.Log($"[Marketplace] ⚠️ Товар НЕ В ПРОДАЖЕ - нет активных предложений");
                    }

                    Debug.Log($"[Marketplace] 📊 Обновлён счётчик продавцов: {totalCount} продавцов");
                }
            }

            if (tradeDialogOffersCountText != null)
            {
                if (totalCount == 0)
                {
                    tradeDialogOffersCountText.text = TallaFen.TS.UI.GameLocalization.Translate("НЕТ ПРЕДЛОЖЕНИЙ");
                }
                else
                {
                    // The count is formatted into the text before translation, so the lookup key
                    // includes the number itself.
                    tradeDialogOffersCountText.text = TallaFen.TS.UI.GameLocalization.Translate($"{totalCount} ПРЕДЛОЖЕНИЙ");
                }
            }

            Debug.Log($"[Marketplace] 📦 Всего предложений: {totalCount}");

            // Only a reset clears the rows. Later pages append beneath the existing ones, so
            // displayedSaleRequests grows across pages and the final log reports the running
            // total.
            if (resetList)
            {
                foreach (Transform child in saleRequestsContainer)
                {
                    Destroy(child.gameObject);
                }
                displayedSaleRequests.Clear();
            }

            // The empty placeholder appears only on a reset. An empty later page simply adds
            // nothing.
            if ((offers == null || offers.Length == 0) && resetList)
            {
                Debug.LogWarning("[Marketplace] ⚠️ Нет предложений от продавцов - показываем EmptyView");

                if (TallaFen.TS.UI.Menu.Instance.emptyViewPrefab != null)
                {
                    var emptyViewSkinView = Instantiate(TallaFen.TS.UI.Menu.Instance.emptyViewPrefab, saleRequestsContainer);
                    var label = emptyViewSkinView.GetComponentInChildren<Text>();
                    if (label != null)
                    {
                        label.text = TallaFen.TS.UI.GameLocalization.Translate(
                            "НЕТ ПРЕДЛОЖЕНИЙ\nОЖИДАЮЩИХ АКТИВНЫЕ ПРЕДЛОЖЕНИЯ");
                    }
                }

                return;
            }

            foreach (var offer in offers)
            {
                var saleRequestObj = Instantiate(saleRequestPrefab, saleRequestsContainer);
                var saleRequest = saleRequestObj.GetComponent<TallaFen.TS.Trading.SaleRequest>();

                if (saleRequest != null)
                {
                    // Offers from the current player are flagged so the row can offer cancel
                    // instead of buy.
                    bool isOwnSeller = offer.sellerId == ProfileManager.instance.userId;

                    saleRequest.SetupSaleRequest(offer, OnSellerOfferBuyClicked, isOwnSeller, OnSellerOfferCancelClicked);
                    displayedSaleRequests.Add(saleRequest);
                }
            }

            Debug.Log($"[Marketplace] ✅ Отображено {displayedSaleRequests.Count} продавцов");
        }

        private void ResetTradeDialogLogs()
        {
            // Negative infinity records that no log activity has happened yet for this dialog
            // session.
            lastTradeLogActivityTime = float.NegativeInfinity;
            CancelTradeLogsEmptyIdleSchedule();
            ClearTradeLogs();
            EnsureTradeLogsEmptyVisible();
        }

        private void PrepareTradeLogUiTemplates()
        {
            // The layout source is cached before the templates are re-parented, so
            // ApplyTradeLogContainerLayout can copy the prefab's RectTransform settings.
            CacheTradeLogLayoutSource();
            PrepareTradeLogTemplate(tradeLogPrefab, tradeLogsContainer);
            PrepareTradeLogTemplate(tradeLogsEmptyPrefab, tradeLogsContainer);
        }

        private void CacheTradeLogLayoutSource()
        {
            // Cached once. The first non-null RectTransform found on tradeLogPrefab is kept for
            // the rest of the component's life.
            if (tradeLogLayoutSource != null)
            {
                return;
            }

            if (tradeLogPrefab != null)
            {
                tradeLogLayoutSource = tradeLogPrefab.GetComponent<RectTransform>();
            }
        }

        private void ApplyTradeLogContainerLayout(RectTransform target)
        {
            if (target == null)
            {
                return;
            }

            // Clears any scale or rotation inherited from the parent, so entries render at their
            // natural size.
            target.localScale = Vector3.one;
            target.localRotation = Quaternion.identity;

            // Anchors, pivot and size are copied from the cached log prefab when available.
            // Otherwise a container with a VerticalLayoutGroup gets a top-stretched layout.
            if (tradeLogLayoutSource != null)
            {
                target.anchorMin = tradeLogLayoutSource.anchorMin;
                target.anchorMax = tradeLogLayoutSource.anchorMax;
                target.pivot = tradeLogLayoutSource.pivot;
                target.sizeDelta = tradeLogLayoutSource.sizeDelta;
            }
            else if (tradeLogsContainer != null
                     && tradeLogsContainer.GetComponent<VerticalLayoutGroup>() != null)
            {
                target.anchorMin = new Vector2(0f, 1f);
                target.anchorMax = new Vector2(1f, 1f);
                target.pivot = new Vector2(0.5f, 1f);
                // A collapsed height below 1 unit is replaced with 48, so the entry stays visible
                // inside the layout group.
                if (target.sizeDelta.y < 1f)
                {
                    target.sizeDelta = new Vector2(0f, 48f);
                }
            }

            target.anchoredPosition = Vector2.zero;
            // Setting localPosition after anchoredPosition also zeroes the z offset.
            target.localPosition = Vector3.zero;
        }

        private void PrepareTradeLogTemplate(GameObject template, Transform container)
        {
            // scene.IsValid() is false for prefab assets, which belong to no scene. Only templates
            // already placed in the scene are moved, and asset prefabs are left untouched.
            if (template == null || !template.scene.IsValid())
            {
                return;
            }

            if (container != null)
            {
                if (!template.transform.IsChildOf(container))
                {
                    // Passing false keeps the template's local layout values rather than its world
                    // position when it moves under the container.
                    template.transform.SetParent(container, false);
                }
                template.transform.SetAsLastSibling();
            }

            // Kept inactive at the end of the container, so the template never shows up as a log
            // entry.
            template.SetActive(false);
        }

        #endregion
    }
}
