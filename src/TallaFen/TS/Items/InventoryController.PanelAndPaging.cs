/*
 * Holds the marketplace endpoint addresses and the paging and display state for the inventory
 * controller. It wires the inventory, shop and marketplace buttons once at start-up, and opens the
 * inventory panel either on the Inventory tab or on the Shop tab with the gold dialog. It handles
 * the Android Back button and runs the coroutines that call the marketplace API. Each request goes
 * through CreateMarketApiRequest, waits for the response, parses the JSON with JsonUtility and
 * passes the items on only when the status is "success". The methods share
 * currentInventoryTabIndex (0 inventory, 1 shop, 2 marketplace) and the per-list paging flags that
 * the LoadMore methods check before starting another fetch.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TallaFen.TS.Accounts;
using TallaFen.TS.UI;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Trading;
using TallaFen.TS.Items;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TMPro;
using System;

namespace TallaFen.TS.Items
{
    public partial class InventoryController : MonoBehaviour
    {
        // Кэшированные URL для API маркетплейса
        private string loadMarketplaceItemsUrl = "https://market.example:8888/api/market/load_marketplace_items";
        /// <summary>
        /// Each request method below reads one of these base addresses. LoadMarketplaceItems adds
        /// its query string to a local copy, so the stored value stays the same between calls.
        /// </summary>
        private string loadSellerOffersUrl     = "https://market.example:8888/api/market/load_seller_offers";
        private string buyMarketplaceItemUrl   = "https://market.example:8888/api/market/buy_marketplace_item";
        private string createListingUrl        = "https://market.example:8888/api/market/create_listing";
        private string getPlayerListingsUrl    = "https://market.example:8888/api/market/get_player_listings";
        private string cancelListingUrl        = "https://market.example:8888/api/market/cancel_listing";
        private string getPurchaseHistoryUrl   = "https://market.example:8888/api/market/get_purchase_history";
        private string getSalesHistoryUrl      = "https://market.example:8888/api/market/get_sales_history";

        // Добавляем список для хранения оригинальных позиций вкладок инвентаря
        private Vector3[] originalInventoryTabPositions = new Vector3[3];
        
        // Добавляем список для оригинальных позиций вкладок маркетплейса
        private Vector3[] originalMarketplaceTabPositions = new Vector3[3];
        
        // Кэшированные данные для отображения
        private List<TradeItemView> displayedTradeItems = new List<TradeItemView>();
        /// <summary>
        /// Lists of the items currently drawn, kept apart from the server responses that fill them.
        /// </summary>
        private List<SalesHistoryItem> displayedSalesHistory = new List<SalesHistoryItem>();
        private List<SaleRequest> displayedSaleRequests = new List<SaleRequest>();
        /// <summary>
        /// The field is readonly, but the list itself can still be changed. Only the list reference
        /// is fixed, so other members can clear and refill it in place.
        /// </summary>
        private readonly List<TradeLogEntry> displayedTradeLogs = new List<TradeLogEntry>();
        /// <summary>
        /// A HashSet keeps one entry per key, so adding a key that is already present does not
        /// create a second entry.
        /// </summary>
        private readonly HashSet<string> recentTradeLogKeys = new HashSet<string>();
        /// <summary>
        /// Default value of 4 seconds.
        /// </summary>
        private float tradeLogTtlSeconds = 4f;
        /// <summary>
        /// Starts at negative infinity, so any current time minus this value is positive infinity
        /// until the field is first assigned.
        /// </summary>
        private float lastTradeLogActivityTime = float.NegativeInfinity;
        private bool inventoryDisplayDirty = true;
        /// <summary>
        /// Starts at -1, which is below any real count (counts start at 0), so the first count
        /// compared against it always differs.
        /// </summary>
        private int lastDisplayedNewSkinsCount = -1;
        /// <summary>
        /// -1 means that no skin is selected, because real instance ids are compared against this
        /// sentinel.
        /// </summary>
        private int currentSkinForSaleInstanceId = -1; // InstanceId выбранного скина для продажи
        /// <summary>
        /// -1 means that no sale has been reported yet. A listing id equal to the stored one is the
        /// one already announced.
        /// </summary>
        private int lastMarketplaceNotificationListingId = -1; // Чтобы не сообщать об одной продаже дважды

        // URL для проверки наличия предмета
        private string checkListingAvailabilityUrl = "https://market.example:8888/api/market/check_listing_availability";

        // Доп. проверки баланса покупателя перед открытием финального диалога продажи в инвентаре
        private readonly Dictionary<string, Action<JObject>> pendingMarketFundsChecks = new Dictionary<string, Action<JObject>>();

        // Интервал автообновления рынка и оферт продавца (сек)
        private float marketplaceRefreshInterval = 8f;

        // Пагинация: load_marketplace_items и load_seller_offers
        private bool marketplaceFetchHasMore = true;
        /// <summary>
        /// Each paged list has a HasMore flag that starts true, so the first LoadMore call for that
        /// list is allowed to fetch. A response reporting no further pages clears the flag, and the
        /// matching LoadMore method then does nothing.
        /// </summary>
        private readonly List<SellerOffer> sellerOffersPaged = new List<SellerOffer>();
        private bool sellerOffersFetchHasMore = true;
        private readonly List<SalesHistoryItem> salesHistoryPaged = new List<SalesHistoryItem>();
        private bool salesHistoryFetchHasMore = true;
        private readonly List<PurchaseHistoryItem> purchaseHistoryPaged = new List<PurchaseHistoryItem>();
        private bool purchaseHistoryFetchHasMore = true;
        private readonly List<PlayerListing> openRequestsPaged = new List<PlayerListing>();
        private bool openRequestsFetchHasMore = true;
        
        // Функция для прокрутки текущей секции инвентаря к началу
        private void ScrollCurrentInventorySectionToTopDelayed()
        {
            // Picks the scroll target from the active top-level tab. An index outside 0 to 2
            // matches no case, so nothing scrolls.
            switch (currentInventoryTabIndex)
            {
                case 0: // Инвентарь (Inventory)
                    ScrollSectionToTopDelayed(inventoryItemsContent);
                    break;
                case 1: // Магазин кейсов (Case Shop)
                    ScrollSectionToTopDelayed(caseShopContainer);
                    break;
                case 2: // Торговая площадка (Marketplace/Trades)
                    // The marketplace tab has its own method instead of a single content
                    // container, because it holds several sub-sections.
                    ScrollMarketplaceSectionToTopDelayed();
                    break;
            }
        }

        // Метод для сброса позиций вкладок при закрытии меню инвентаря
        public void ResetInventoryTabPositions()
        {
            // Each tab is checked for null and for a RectTransform on its own. A missing tab is
            // skipped and the others are still reset.
            if (inventoryTab != null)
            {
                RectTransform inventoryTabRect = inventoryTab.GetComponent<RectTransform>();
                if (inventoryTabRect != null)
                {
                    // Only the x offset is set back to 0 and the current y is kept, which undoes
                    // any horizontal slide left over from a tab animation.
                    inventoryTabRect.anchoredPosition = new Vector2(0f, inventoryTabRect.anchoredPosition.y);
                }
            }
            
            if (shopTab != null)
            {
                RectTransform shopTabRect = shopTab.GetComponent<RectTransform>();
                if (shopTabRect != null)
                {
                    shopTabRect.anchoredPosition = new Vector2(0f, shopTabRect.anchoredPosition.y);
                }
            }
            
            if (marketplaceTab != null)
            {
                RectTransform marketplaceTabRect = marketplaceTab.GetComponent<RectTransform>();
                if (marketplaceTabRect != null)
                {
                    marketplaceTabRect.anchoredPosition = new Vector2(0f, marketplaceTabRect.anchoredPosition.y);
                }
            }
        }

        // Установка альфа-канала для изображения
        private void SetImageAlpha(Image image, float alpha)
        {
            // A null image is ignored, so callers can pass unassigned fields.
            if (image == null) return;
            
            // Color is a struct, so the value is changed on a copy and then assigned back. Setting
            // image.color.a directly would not compile.
            Color color = image.color;
            color.a = alpha;
            image.color = color;
        }
        
        /// <summary>Ответ на market_funds_check с тем же requestId — вызвать ожидающий обработчик.</summary>
        public void HandleMarketFundsCheckResponse(JObject actualData)
        {
            // A response with no requestId, or with an id that has no pending entry, is ignored.
            // The entry is removed before its callback runs, so a repeated response with the same
            // id finds nothing. The callback can also register a new check under the same id
            // without that check being removed here.
            string requestId = actualData["requestId"]?.ToString();
            if (!string.IsNullOrEmpty(requestId) && pendingMarketFundsChecks.TryGetValue(requestId, out var cb))
            {
                pendingMarketFundsChecks.Remove(requestId);
                cb?.Invoke(actualData);
            }
        }

        /// <summary>Скрыть диалог покупки золота.</summary>
        public void CloseGoldCurrencyDialog()
        {
            // Only an active dialog is switched off, so calling this while the dialog is already
            // hidden does nothing.
            if (goldCurrencyDialog != null && goldCurrencyDialog.activeSelf)
                goldCurrencyDialog.SetActive(false);
        }

        /// <summary>Закрыть диалог золота, диалог торговли и панель создания продажи.</summary>
        public void CloseAllDialogsForMenuRestore()
        {
            // Closes three separate pieces of UI, each guarded on its own against null.
            CloseGoldCurrencyDialog();
            if (marketplaceTradeDialog != null) marketplaceTradeDialog.SetActive(false);
            if (createPurchaseBySaleController != null) createPurchaseBySaleController.SetActive(false);
        }

        /// <summary>
        /// Android Back для инвентаря в порядке приоритета:
        ///   1. GoldPurchaseManager (через TryHandleBackButton)
        ///   2. Диалог валюты GoldPurchase (закрыт → вернуть панель инвентаря)
        ///   3. Диалог торговли маркетплейса
        ///   4. Открытая не-инвентарная вкладка → вкладка инвентаря
        /// Возвращает true, если событие обработано и нужно пропустить обычное «закрыть меню».
        /// </summary>
        public bool TryHandleBackButton()
        {
            // The scene is searched for a GoldPurchaseManager on each press. When the manager
            // consumes the event, none of the checks below run.
            if (UnityEngine.Object.FindFirstObjectByType<GoldPurchaseManager>() is GoldPurchaseManager gpm)
            {
                if (gpm.TryHandleBackButton())
                    return true;
            }

            if (goldCurrencyDialog != null && goldCurrencyDialog.activeSelf)
            {
                CloseGoldCurrencyDialog();
                // When the gold dialog was opened through the fallback in OpenGoldPurchasePanel,
                // the inventory panel may be hidden. For example, with the dialog open and
                // inventoryPanel inactive, this closes the dialog, turns the panel back on, makes
                // it the current panel and returns true.
                if (Menu.Instance != null && Menu.Instance.inventoryPanel != null && !Menu.Instance.inventoryPanel.activeSelf)
                {
                    Menu.Instance.inventoryPanel.SetActive(true);
                    Menu.Instance.SetCurrentPanel(Menu.Instance.inventoryPanel);
                }
                return true;
            }
            if (marketplaceTradeDialog != null && marketplaceTradeDialog.activeSelf)
            {
                CloseMarketplaceTradeDialog();
                return true;
            }
            // Applies only while the inventory panel is the current panel and the Shop tab (1) or
            // Marketplace tab (2) is open. The press then switches to the Inventory tab instead of
            // leaving the menu.
            if (Menu.Instance != null && Menu.Instance.CurrentPanel == Menu.Instance.inventoryPanel && currentInventoryTabIndex > 0)
            {
                OnInventoryTabClicked();
                return true;
            }
            // Returning false tells the caller that nothing here handled the press, so it can run
            // its own menu close.
            return false;
        }

        // Открывает инвентарь на вкладке инвентаря
        public void OpenFromMainMenuButton()
        {
            // An open trade dialog is hidden first, so the inventory never opens underneath a
            // leftover dialog.
            if (marketplaceTradeDialog != null && marketplaceTradeDialog.activeSelf)
            {
                marketplaceTradeDialog.SetActive(false);
            }

            if (inventoryRoot != null)
            {
                inventoryRoot.SetActive(true);

                if (Menu.Instance != null && Menu.Instance.inventoryPanel != null)
                {
                    Menu.Instance.inventoryPanel.SetActive(true);
                    Menu.Instance.SetCurrentPanel(Menu.Instance.inventoryPanel);
                }

                if (inventoryTabController != null)
                {
                    inventoryTabController.SetActive(true);
                    
                    // The shop and marketplace panels are switched off so that only the Inventory
                    // tab can be visible after the transition.
                    if (shopTab != null) shopTab.SetActive(false);
                    if (marketplaceTab != null) marketplaceTab.SetActive(false);

                    SetInventoryTabBarAlphaAndText(inventoryTabImage, inventoryTabText);

                    if (inventoryTab != null)
                    {
                        // Passes null as the previous tab because the other tabs have just been
                        // hidden. The index is set only when inventoryTab exists, so otherwise it
                        // keeps its old value.
                        AnimateInventoryTabTransition(null, inventoryTab, true);
                        currentInventoryTabIndex = 0;
                    }

                    // Refreshes the item grid and the new-skins badge only when the tab controller
                    // exists.
                    UpdateInventoryDisplay();
                    UpdateNewSkinsNotification();
                }
            }

            // Runs even when inventoryRoot is null, so the panel-shown logic always executes.
            OnPanelShown();
        }

        public void InitializeUi()
        {
            // AddListener adds to the existing handlers, so each call of this method adds another
            // handler to these buttons. Only goldCurrencyCloseButton is cleared before it is
            // wired.
            if (inventoryItemButton != null)
            {
                inventoryItemButton.onClick.AddListener(OnInventoryTabClicked);
            }

            if (shopItemButton != null)
            {
                shopItemButton.onClick.AddListener(OnShopTabClicked);
            }

            if (marketplaceItemButton != null)
            {
                marketplaceItemButton.onClick.AddListener(() => OnMarketplaceTabClicked());
            }

            if (tradesTabButton != null)
            {
                // The sub-tab numbers are 0 trades, 1 open requests and 2 closed requests, in the
                // same order as originalMarketplaceTabPositions.
                tradesTabButton.onClick.AddListener(() => OnMarketplaceSubTabClicked(0));
            }

            if (openRequestsTabButton != null)
            {
                openRequestsTabButton.onClick.AddListener(() => OnMarketplaceSubTabClicked(1));
            }

            if (closedRequestsTabButton != null)
            {
                closedRequestsTabButton.onClick.AddListener(() => OnMarketplaceSubTabClicked(2));
            }

            if (saleRequestsButton != null)
            {
                // History mode 0 means sales and 1 means purchases. LoadMoreSalesHistory and
                // LoadMorePurchaseHistory check these same values.
                saleRequestsButton.onClick.AddListener(() => OnHistoryModeChanged(0));
            }

            if (purchaseRequestsButton != null)
            {
                purchaseRequestsButton.onClick.AddListener(() => OnHistoryModeChanged(1));
            }

            // Сохраняем оригинальные позиции вкладок инвентаря
            if (originalInventoryTabPositions == null || originalInventoryTabPositions.Length != 3)
            {
                // The array is rebuilt if it is null or not exactly three slots long, so the
                // indexing below always stays in range.
                originalInventoryTabPositions = new Vector3[3];
            }

            // A slot is filled only while it still holds Vector3.zero, so a position recorded once
            // is kept on later calls. A tab whose world position really is (0,0,0) is recorded
            // again on every call. This uses the world transform.position, not the anchored
            // position that ResetInventoryTabPositions changes.
            if (originalInventoryTabPositions[0] == Vector3.zero && inventoryTab != null)
            {
                originalInventoryTabPositions[0] = inventoryTab.transform.position;
            }
            if (originalInventoryTabPositions[1] == Vector3.zero && shopTab != null)
            {
                originalInventoryTabPositions[1] = shopTab.transform.position;
            }
            if (originalInventoryTabPositions[2] == Vector3.zero && marketplaceTab != null)
            {
                originalInventoryTabPositions[2] = marketplaceTab.transform.position;
            }
            
            // Сохраняем оригинальные позиции для вкладок маркетплейса (tradesTab, openRequestsTab, closedRequestsTab)
            if (originalMarketplaceTabPositions == null || originalMarketplaceTabPositions.Length != 3)
            {
                originalMarketplaceTabPositions = new Vector3[3];
            }

            // Same capture rule as above for the three marketplace sub-tabs: slot 0 trades, 1 open
            // requests, 2 closed requests.
            if (originalMarketplaceTabPositions[0] == Vector3.zero && tradesTab != null)
            {
                originalMarketplaceTabPositions[0] = tradesTab.transform.position;
            }
            if (originalMarketplaceTabPositions[1] == Vector3.zero && openRequestsTab != null)
            {
                originalMarketplaceTabPositions[1] = openRequestsTab.transform.position;
            }
            if (originalMarketplaceTabPositions[2] == Vector3.zero && closedRequestsTab != null)
            {
                originalMarketplaceTabPositions[2] = closedRequestsTab.transform.position;
            }

            // Скрываем вкладки инвентаря в начале
            if (inventoryRoot != null)
            {
                // Everything starts hidden. OpenFromMainMenuButton and OpenGoldPurchasePanel later
                // turn on the root, the controller and exactly one tab.
                inventoryRoot.SetActive(false);
            }

            if (inventoryTabController != null)
            {
                inventoryTabController.SetActive(false);
            }

            if (inventoryTab != null)
            {
                inventoryTab.SetActive(false);
            }

            if (shopTab != null)
            {
                shopTab.SetActive(false);
            }

            if (marketplaceTab != null)
            {
                marketplaceTab.SetActive(false);
            }

            // Подписываемся на кнопки диалога
            if (tradeDialogCloseButton != null)
            {
                // The trade dialog's close button and the create-sale cancel button both end in
                // CloseMarketplaceTradeDialog.
                tradeDialogCloseButton.onClick.AddListener(CloseMarketplaceTradeDialog);
            }

            if (goldCurrencyCloseButton != null)
            {
                // Clearing first leaves exactly one CloseGoldCurrencyDialog handler from this
                // method, even after repeated initialisation. WireGoldCurrencyCloseButtonIfNeeded
                // below can still add its own handler.
                goldCurrencyCloseButton.onClick.RemoveAllListeners();
                goldCurrencyCloseButton.onClick.AddListener(CloseGoldCurrencyDialog);
            }

            if (createSaleConfirmButton != null)
            {
                createSaleConfirmButton.onClick.AddListener(OnCreateSaleConfirmClicked);
            }

            if (createSaleCancelButton != null)
            {
                createSaleCancelButton.onClick.AddListener(CloseMarketplaceTradeDialog);
            }

            // Подписываемся на ввод в поля цены (для динамического пересчета)
            SetupCreateSalePriceFieldListeners();

            // Закрываем диалог при инициализации
            if (marketplaceTradeDialog != null)
            {
                // The trade dialog starts closed, so only a later explicit call opens it.
                marketplaceTradeDialog.SetActive(false);
            }

            // The case shop is set up only when a GoldPurchaseManager exists in the scene. Without
            // one, both calls are skipped.
            GoldPurchaseManager gpm = UnityEngine.Object.FindFirstObjectByType<GoldPurchaseManager>();
            if (gpm != null)
            {
                gpm.InitializeCaseShop();
                gpm.WireGoldCurrencyCloseButtonIfNeeded();
            }
        }

        // Метод для вызова по кнопке Inventory в главном меню
        public void ShowInventoryPanel()
        {
            // Without a Menu instance nothing is shown and OnPanelShown is not called.
            if (Menu.Instance == null)
            {
                return;
            }

            // All panels are hidden before the inventory panel is shown, so only one panel stays
            // visible.
            Menu.Instance.HideAllPanelsPublic();

            // FindFirstObjectByType returns null when there is no editor in the scene, and the
            // conditional call then does nothing.
            UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>()?.CloseEditorPanel();

            if (Menu.Instance.inventoryPanel != null)
            {
                Menu.Instance.inventoryPanel.SetActive(true);
                Menu.Instance.SetCurrentPanel(Menu.Instance.inventoryPanel);
            }
            else
            {
                // With no inventory panel assigned, only a warning is logged. OnPanelShown still
                // runs below.
                Debug.LogWarning("inventoryPanel не назначен в инспекторе!");
            }
            
            // Вызываем OnPanelShown для обновления инвентаря
            OnPanelShown();
        }

        // Метод для открытия вкладки магазина с диалогом покупки золота
        public void OpenGoldPurchasePanel()
        {
            Debug.Log("[MENU] Opening Gold Purchase Panel — inventory + Shop tab + GoldCurrencyDialog");
            
            // Воспроизводим звук нажатия кнопки (один раз)
            PlayerStatusManager.PlayUIClickSound();
            
            // Проверяем глобальную блокировку анимаций UI
            if (Menu.Instance != null && Menu.Instance.IsUiAnimating) return;

            // Automatic marketplace refreshing is stopped, because the view is moving to the Shop
            // tab.
            StopMarketplaceRefresh();

            if (marketplaceTradeDialog != null && marketplaceTradeDialog.activeSelf)
            {
                marketplaceTradeDialog.SetActive(false);
            }
            
            if (Menu.Instance == null)
            {
                return;
            }

            Menu.Instance.HideAllPanelsPublic();

            UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>()?.CloseEditorPanel();

            // Fallback: without inventoryRoot or inventoryPanel, only the gold dialog is shown on
            // its own, and the ad is still prepared.
            if (inventoryRoot == null || Menu.Instance.inventoryPanel == null)
            {
                Debug.LogWarning("[MENU] inventoryRoot/inventoryPanel не назначены в инспекторе!");
                if (goldCurrencyDialog != null)
                {
                    goldCurrencyDialog.SetActive(true);
                    PrepareRewardedAdForMenu();
                }
                return;
            }

            inventoryRoot.SetActive(true);
            Menu.Instance.inventoryPanel.SetActive(true);
            Menu.Instance.SetCurrentPanel(Menu.Instance.inventoryPanel);

            if (inventoryTabController != null)
            {
                inventoryTabController.SetActive(true);
            }

            // The panel of the previous tab is looked up before the index changes. wasRightState
            // is true only when that panel exists and the index was above 1. For example, coming
            // from Marketplace (2) gives true, while coming from Inventory (0) or Shop (1) gives
            // false.
            GameObject previousTabObject = (currentInventoryTabIndex >= 0) ? GetCurrentInventoryTabPanel() : null;
            bool tabWasOpenBefore = previousTabObject != null;
            bool wasRightState = tabWasOpenBefore && currentInventoryTabIndex > 1;

            SetInventoryTabBarAlphaAndText(shopTabImage, shopTabText);

            AnimateInventoryTabTransition(previousTabObject, shopTab, wasRightState);
            // The index is set to the Shop tab after the transition starts, so
            // AnimateInventoryTabTransition receives the old tab and the new one.
            currentInventoryTabIndex = 1;

            if (goldCurrencyDialog != null)
            {
                goldCurrencyDialog.SetActive(true);
            }
            else
            {
                Debug.LogWarning("[MENU] goldCurrencyDialog не назначен в инспекторе!");
            }

            // The panel refresh and the ad preparation run even when goldCurrencyDialog is
            // missing.
            OnPanelShown();
            PrepareRewardedAdForMenu();
        }
        
         /// <summary>Rewarded-реклама для Gold main menu (предзагрузка при открытии диалога).</summary>
         private void PrepareRewardedAdForMenu()
         {
             // Hands the work to GoldPurchaseManager. If there is no manager in the scene, nothing
             // happens.
             if (UnityEngine.Object.FindFirstObjectByType<GoldPurchaseManager>() is GoldPurchaseManager gpm)
                 gpm.PrepareRewardedAdForMenu();
         }

        #region Marketplace API Methods

        // Метод для загрузки всех доступных товаров на маркетплейсе
        public IEnumerator LoadMarketplaceItems(string filter_item_name = "", int min_price = 0, int max_price = 999999)
        {
            // The query string is added only for values that differ from the defaults. For
            // example, "sword", 100 and the default maximum give "?item_name=sword&min_price=100".
            // A maximum of 999999 or more is never sent, and the item name is URL-escaped.
            string loadUrl = loadMarketplaceItemsUrl;
            
            if (!string.IsNullOrEmpty(filter_item_name))
            {
                loadUrl += "?item_name=" + UnityWebRequest.EscapeURL(filter_item_name);
            }
            
            if (min_price > 0)
            {
                loadUrl += (loadUrl.Contains("?") ? "&" : "?") + "min_price=" + min_price;
            }
            
            if (max_price < 999999)
            {
                loadUrl += (loadUrl.Contains("?") ? "&" : "?") + "max_price=" + max_price;
            }

            using (UnityWebRequest www = CreateMarketApiRequest(loadUrl, "GET", null))
            {
                // The coroutine pauses here until the request completes or fails.
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    // Only a parsed response whose status is "success" reaches
                    // DisplayMarketplaceItems. Any other status leaves the current display
                    // unchanged and logs nothing.
                    MarketplaceResponse response = JsonUtility.FromJson<MarketplaceResponse>(www.downloadHandler.text);
                    if (response != null && response.status == "success")
                    {
                        Debug.Log($"[MARKET] Загружено {response.items.Length} товаров");
                        DisplayMarketplaceItems(response.items);
                    }
                }
                else
                {
                    // Only transport or HTTP failures reach this branch.
                    Debug.LogError($"[MARKET] Ошибка загрузки товаров: {www.error}");
                }
            }
        }

        // Метод для покупки товара с маркетплейса
        public IEnumerator BuyMarketplaceItem(int listing_id, int buyer_id, int quantity = 1)
        {
            // Only listing_id and quantity go into the request body. The quantity defaults to 1.
            JObject form = new JObject
            {
                ["listing_id"] = listing_id,
                ["quantity"] = quantity
            };
            using (UnityWebRequest www = CreateMarketApiRequest(buyMarketplaceItemUrl, "POST", form))
            {
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    BuyMarketplaceResponse response = JsonUtility.FromJson<BuyMarketplaceResponse>(www.downloadHandler.text);
                    if (response != null && response.status == "success")
                    {
                        Debug.Log($"[MARKET] Покупка выполнена! Цена: {response.newGold}");
                        
                        // Обновляем инвентарь и валюту
                        if (Inventory.instance != null)
                        {
                            // The coroutine yields on the currency reload, so the MoneyManager
                            // text below is updated only after that yield resumes. The whole
                            // refresh is skipped when there is no Inventory instance.
                            yield return StartInventoryCoroutine(Inventory.instance.LoadCurrencyFromServer());
                            
                            MoneyManager moneyManager = UnityEngine.Object.FindFirstObjectByType<MoneyManager>();
                            if (moneyManager != null)
                            {
                                moneyManager.UpdateMoneyText();
                            }
                        }
                    }
                    else
                    {
                        // A response that does not parse leaves response as null, and the
                        // conditional access then logs an empty message.
                        Debug.LogError($"[MARKET] Ошибка покупки: {response?.message}");
                    }
                }
                else
                {
                    Debug.LogError($"[MARKET] Ошибка сервера: {www.error}");
                }
            }
        }

        // Метод для получения предложений текущего игрока (открытые запросы)
        public IEnumerator GetPlayerMarketListings(int player_id)
        {
            // Получаем предложения текущего игрока
            string playerListingsUrl = getPlayerListingsUrl;
            // The request carries no query parameters. CreateMarketApiRequest builds it from the
            // stored URL alone.
            using (UnityWebRequest www = CreateMarketApiRequest(playerListingsUrl, "GET", null))
            {
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    PlayerListingsResponse response = JsonUtility.FromJson<PlayerListingsResponse>(www.downloadHandler.text);
                    if (response != null && response.status == "success")
                    {
                        Debug.Log($"[MARKET] Получено {response.count} предложений игрока");
                        // Отображаем только предложения игрока (открытые запросы)
                        DisplayOpenRequests(response.listings, true);
                    }
                }
                else
                {
                    Debug.LogError($"[MARKET] Ошибка загрузки: {www.error}");
                }
            }
        }

        // Метод для отмены предложения
        public IEnumerator CancelMarketListing(int listing_id, int seller_id)
        {
            // Only listing_id is sent in the body.
            JObject form = new JObject
            {
                ["listing_id"] = listing_id
            };
            using (UnityWebRequest www = CreateMarketApiRequest(cancelListingUrl, "POST", form))
            {
                yield return www.SendWebRequest();

                // The result is only logged. No list is reloaded here, so the caller has to
                // refresh the open requests after a cancellation.
                if (www.result == UnityWebRequest.Result.Success)
                {
                    MarketResponse response = JsonUtility.FromJson<MarketResponse>(www.downloadHandler.text);
                    if (response != null && response.status == "success")
                    {
                        Debug.Log($"[MARKET] Предложение отменено");
                    }
                    else
                    {
                        Debug.LogError($"[MARKET] Ошибка отмены: {response?.message}");
                    }
                }
                else
                {
                    Debug.LogError($"[MARKET] Ошибка сервера: {www.error}");
                }
            }
        }
        
        #endregion
        
        // Response классы
        [System.Serializable]
        public class MarketResponse
        {
            /// <summary>
            /// JsonUtility fills public fields whose names match the JSON keys. Renaming a field
            /// stops that key from being read, and the field keeps its default value.
            /// </summary>
            public string status;
            public string message;
        }
        
        [System.Serializable]
        public class CreateListingResponse
        {
            public string status;
            public string message;
            /// <summary>
            /// Holds the id of the listing the server created. It stays 0 when the key is missing
            /// from the JSON.
            /// </summary>
            public int listing_id;
        }
        
        [System.Serializable]
        public class PlayerListingsResponse
        {
            public string status;
            public PlayerListing[] listings;
            public int count;
            /// <summary>
            /// hasMore carries the server's paging signal for the player's listings.
            /// </summary>
            public bool hasMore;
        }
        
        private void Awake()
        {
            // If no CanvasGroup is assigned, the one on the same GameObject is used. GetComponent
            // returns null when there is none.
            if (contentCanvasGroup == null)
            {
                contentCanvasGroup = GetComponent<CanvasGroup>();
            }
            // Builds the trade log templates in Awake, so they exist before any later method of
            // this component runs.
            PrepareTradeLogUiTemplates();
        }
        
        // Догрузка следующей страницы открытых запросов
        private void LoadMoreOpenRequests()
        {
            // Does nothing while a fetch is running or after the last page, so repeated calls (for
            // example, from scrolling) start at most one request. Passing false asks for the next
            // page rather than a reload.
            if (!openRequestsFetchLoading && openRequestsFetchHasMore)
                StartInventoryCoroutine(LoadAndDisplayPlayerOpenRequests(false));
        }
        
        // Догрузка следующей страницы истории продаж
        private void LoadMoreSalesHistory()
        {
            // Also requires sales mode (0), so a scroll reaching the end while purchases are shown
            // does not load sales pages.
            if (!salesHistoryFetchLoading && salesHistoryFetchHasMore && currentHistoryMode == 0)
                StartInventoryCoroutine(LoadAndDisplaySalesHistory(false));
        }
        
        // Догрузка следующей страницы истории покупок
        private void LoadMorePurchaseHistory()
        {
            // Mirrors the sales check for purchase mode (1), so each history list loads more pages
            // only while it is the one displayed.
            if (!purchaseHistoryFetchLoading && purchaseHistoryFetchHasMore && currentHistoryMode == 1)
                StartInventoryCoroutine(LoadAndDisplayPurchaseHistory(false));
        }
    }
}
