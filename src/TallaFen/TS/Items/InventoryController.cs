using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Notifications;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using UnityEngine.Networking;
using TallaFen.TS.Trading;
using TallaFen.TS.TradeHttp;
using Debug = UnityEngine.Debug;

namespace TallaFen.TS.Items
{
    public partial class InventoryController : UnityEngine.MonoBehaviour
    {
        [Tooltip("CanvasGroup on inventory UI: alpha 0 + blocksRaycasts off when panel closed")]
        public CanvasGroup contentCanvasGroup;
        public GameObject inventoryRoot;
        public GameObject inventoryTabController;
        public GameObject inventoryTab;
        public GameObject shopTab;
        public GameObject marketplaceTab;
        public Button inventoryItemButton;
        public Button shopItemButton;
        public Button marketplaceItemButton;
        public Image inventoryTabImage;
        public Image shopTabImage;
        public Image marketplaceTabImage;
        public Text inventoryTabText;
        public Text shopTabText;
        public Text marketplaceTabText;
        public Transform inventoryItemsContent;
        public GameObject inventoryItemPrefab;
        public GameObject inventoryItemPopupMenuPrefab;
        public Text inventoryCountText;
        public Canvas inventoryPopupCanvas;
        public Image inventoryPopupBlocker;
        public Transform marketplaceItemsContent;
        public GameObject tradeItemViewPrefab;
        public Text marketplaceCountText;

        // 🏪 НОВАЯ СИСТЕМА МАРКЕТПЛЕЙСА - 3 ТАБА (Trades, OpenRequests, ClosedRequests)
        public GameObject tradesTab;
        public GameObject openRequestsTab;
        public GameObject closedRequestsTab;
        public Button tradesTabButton;
        public Button openRequestsTabButton;
        public Button closedRequestsTabButton;
        public Image tradesTabImage;
        public Image openRequestsTabImage;
        public Image closedRequestsTabImage;
        public Text tradesTabText;
        public Text openRequestsTabText;
        public Text closedRequestsTabText;
        public Transform openRequestsItemsContent;
        public Transform closedRequestsItemsContent;
        public GameObject closedRequestItemPrefab;

        // 🔄 ПЕРЕКЛЮЧАТЕЛЬ ТИПА ЗАЯВОК (Горизонтальные кнопки-сегменты)
        public Button saleRequestsButton;         // Кнопка "🏪 Заявки на продажу"
        public Button purchaseRequestsButton;     // Кнопка "🛍️ Заявки на покупку"
        private int currentMarketplaceTabIndex = 0;  // 0=🛒Торговля, 1=📋Выставления, 2=📊История
        private int currentHistoryMode = 0;          // 0=Продажи, 1=Покупки

        public MarketplaceNotificationView marketplaceNotificationView;

        // Маркетплейс торговля
        public GameObject marketplaceTradeDialog;
        public Image tradeDialogWeaponIcon;
        public Image tradeDialogColorPanel;
        public Text tradeDialogItemNameText;
        public Text tradeDialogSkinNameText;       // Название скина (например "RailGun Apex")
        public Text tradeDialogOffersCountText;    // Количество предложений (например "3/10 предложений")
        public Image tradeDialogCollectionIconImage;  // 🆕 Иконка коллекции
        public Text tradeDialogCollectionNameText;    // 🆕 Название коллекции (например "AWP Python Collection")
        public Button tradeDialogInspectButton;       // 🆕 Кнопка осмотра (открывает ссылку на коллекцию)
        public Toggle onlyMyOffersToggle;             // 🔍 Toggle: показать только мои ставки по продаже

        private Trading.TradeItemData currentTradeDialogItem;

        public Transform saleRequestsContainer;  // In tradeDialog - список заявок на продажу
        public GameObject saleRequestPrefab;     // Префаб элемента заявки

        public Transform tradeLogsContainer;     // In tradeDialog - трейд-логи с чужими игроками
        public GameObject tradeLogPrefab;        // Префаб логной записи
        public GameObject tradeLogsEmptyPrefab;  // "Пустое состояние" — ресурс: Resources/UI/TradeLogsEmpty.prefab (GameObject)
        public Button tradeDialogCloseButton;    // Кнопка закрытия диалога
        private GameObject tradeLogsEmptyInstance;
        private const int MaxTradeLogs = 12;
        private const float DefaultTradeLogTtlSeconds = 4f;
        private Coroutine tradeLogsEmptyIdleCoroutine;
        private RectTransform tradeLogLayoutSource;

        // Создание продажи контроллера
        public GameObject createSaleController;
        public Image createSaleWeaponIcon;
        public Image createSaleColorPanel;
        public Text createSaleItemNameText;
        public InputField createSalePriceInputField;        // ✅ Для ввода цены продажи (InputField)
        public InputField createSaleNetPriceInputField;     // ✅ Для ввода чистой цены (net_rate)
        public Button createSaleConfirmButton;              // ✅ Кнопка подтверждения продажи
        public Button createSaleCancelButton;               // ✅ Кнопка отмены
        private Skin currentSkinForSale;                    // 🆕 Скин для продажи
        private bool syncingCreateSalePriceFields;          // ✅ Защита от рекурсии между полями цены

        // ✅ Система уведомлений об истории маркеплейса
        private float lastMarketplaceNotificationTime = 0f;

        // 💱 Диалог покупки валюты через Market Hash (открывается из меню «+» в крестике)
        public GameObject goldCurrencyDialog;
        public Button goldCurrencyCloseButton;
        /// <summary>Торговля → «Кейсы»: одна строка с 3 иконками из SkinCase.caseCrateSprite.</summary>
        public Transform caseShopContainer;
        public GameObject caseShopItemPrefab;

        // ✅ ФАЗА 4: Создание покупки по лоту продажи
        public GameObject createPurchaseBySaleController;
        public Image purchaseColorPanel;
        public Image purchasePreviewImage;
        public Text purchaseNameText;
        public Text purchaseTotalAmountText;
        public Text purchaseNotEnoughFundsText;
        public Button purchaseOrderButton;
        public Button purchaseCloseButton;
        private SellerOffer pendingPurchaseOffer;  // Выбранный лот для покупки

        // 🆕 Константы для оптимизации
        private const float marketFundsCheckTimeoutSeconds = 5f; // Timeout для проверки баланса
        private Coroutine marketplaceRefreshCoroutine;  // Для периодического обновления маркеплейса

        #region 📋 Пагинация списков маркетплейса (порциями)
        private const int ListPageSize = 10;
        private int marketplaceFetchOffset;
        private bool marketplaceFetchLoading;
        private bool marketplaceScrollHooked;
        private int sellerOffersFetchOffset;
        private bool sellerOffersFetchLoading;
        private bool sellerOffersScrollHooked;
        private int sellerOffersTotalCount;
        private int sellerOffersMinPrice;
        private int salesHistoryFetchOffset;
        private bool salesHistoryFetchLoading;
        private bool salesHistoryScrollHooked;
        private int purchaseHistoryFetchOffset;
        private bool purchaseHistoryFetchLoading;
        private bool purchaseHistoryScrollHooked;
        private int openRequestsFetchOffset;
        private bool openRequestsFetchLoading;
        private bool openRequestsScrollHooked;
        #endregion

        /// <summary>Индекс активной вкладки инвентаря: 0 — инвентарь, 1 — магазин, 2 — маркетплейс.</summary>
        private int currentInventoryTabIndex;

        #region 🎯 Основные методы

        // Безопасное создание UnityWebRequest с таймаутом
        private UnityWebRequest CreateMarketApiRequest(string url, string method = "GET", JObject payload = null)
        {
            var request = SessionManager.CreateAuthenticatedApiRequest(
                url,
                method,
                SessionManager.ResolveUserId(),
                payload?.ToString(Formatting.None));
            request.timeout = 10;
            return request;
        }

        /// <summary>Панель базового таба (0..2) для текущего состояния; иначе null.</summary>
        private GameObject GetCurrentInventoryTabPanel()
        {
            switch (currentInventoryTabIndex)
            {
                case 0: return inventoryTab;
                case 1: return shopTab;
                case 2: return marketplaceTab;
                default: return null;
            }
        }

        // ✅ ОБНОВЛЕНО: События переключения таб

        public void OnInventoryTabClicked()
        {
            PlayerStatusManager.PlayUIClickSound();
            if (UI.Menu.Instance.IsUiAnimating) return;

            // Останавливаем обновления маркета при переключении вкладки
            StopMarketplaceRefresh();

            SetInventoryTabBarAlphaAndText(inventoryTabImage, inventoryTabText);

            // Определяем направление скольжения: переходим ли вправо или влево
            // 0 = Инвентарь, 1 = Магазин, 2 = Маркетплейс
            bool shouldSlideRight = currentInventoryTabIndex > 0; // Если сейчас на более высокой вкладке - едем вправо

            AnimateInventoryTabTransition(GetCurrentInventoryTabPanel(), inventoryTab, shouldSlideRight);

            currentInventoryTabIndex = 0;

            UpdateInventoryDisplay();
            ScrollSectionToTopDelayed(inventoryItemsContent);
        }

        private void OnShopTabClicked()
        {
            PlayerStatusManager.PlayUIClickSound();

            if (UI.Menu.Instance.IsUiAnimating) return;

            // Останавливаем обновления маркета при переключении вкладки
            StopMarketplaceRefresh();

            SetInventoryTabBarAlphaAndText(shopTabImage, shopTabText);

            // Определяем направление скольжения: переходим ли вправо или влево
            bool shouldSlideRight = currentInventoryTabIndex > 1; // Если сейчас на более высокой вкладке - едем вправо

            AnimateInventoryTabTransition(GetCurrentInventoryTabPanel(), shopTab, shouldSlideRight);

            currentInventoryTabIndex = 1;

            // Скролл магазина к началу — секция «Кейсы» с подписью и таймауты (как у других секций)
            ScrollSectionToTopDelayed(caseShopContainer);
        }



        private void OnMarketplaceTabClicked()
        {
            PlayerStatusManager.PlayUIClickSound();

            if (UI.Menu.Instance.IsUiAnimating) return;

            SetInventoryTabBarAlphaAndText(marketplaceTabImage, marketplaceTabText);

            // Определяем направление скольжения: переходим ли вправо или влево
            bool shouldSlideRight = currentInventoryTabIndex > 2; // Если сейчас на более высокой вкладке - едем вправо

            AnimateInventoryTabTransition(GetCurrentInventoryTabPanel(), marketplaceTab, shouldSlideRight);

            currentInventoryTabIndex = 2;

            // 🆕 ИСПРАВЛЕНИЕ: Загружаем КАЖДЫЙ раз при клике (не только первый раз)
            StartInventoryCoroutine(LoadAndDisplayMarketplaceItems(true));

            // Запускаем периодическое обновление маркета
            StartMarketplaceRefresh();
            ScrollMarketplaceSectionToTopDelayed();
        }

        private void OnMarketplaceSubTabClicked(int tabIndex)
        {
            // Защита от быстрого переключения во время анимации
            if (UI.Menu.Instance.IsUiAnimating)
            {
                return;
            }

            LocalizeTabLabels();

            int oldTabIndex = currentMarketplaceTabIndex;
            currentMarketplaceTabIndex = tabIndex;

            SetMarketplaceSubTabVisuals(tabIndex);

            GameObject fromTab = GetCurrentMarketplaceTab(oldTabIndex);
            GameObject toTab = GetCurrentMarketplaceTab(tabIndex);
            GameLocalization.ApplyTo(toTab);

            bool shouldSlideRight = oldTabIndex > tabIndex;
            UI.Menu.Instance.AnimatePanelTransitionPublic(fromTab, toTab, shouldSlideRight);

            switch (tabIndex)
            {
                case 0:
                    RefreshTradeLogsEmptyStates();
                    break;
                case 1:
                    StartInventoryCoroutine(LoadAndDisplayPlayerOpenRequests());
                    break;
                case 2:
                    if (currentHistoryMode == 0)
                        StartInventoryCoroutine(LoadAndDisplaySalesHistory());
                    else
                        StartInventoryCoroutine(LoadAndDisplayPurchaseHistory());
                    break;
            }

            Debug.Log($"[Menu] 📑 Переключён таб маркетплейса на индекс {tabIndex}");

            ScrollMarketplaceSectionToTopDelayed();
        }

        private GameObject GetCurrentMarketplaceTab(int tabIndex)
        {
            switch (tabIndex)
            {
                case 0: return tradesTab;
                case 1: return openRequestsTab;
                case 2: return closedRequestsTab;
                default: return tradesTab;
            }
        }

        private void OnHistoryModeChanged(int mode)
        {
            currentHistoryMode = mode;

            GameLocalization.ApplyTo(closedRequestsTab);

            SetHistoryModeVisuals(mode);

            if (mode == 0)
                StartInventoryCoroutine(LoadAndDisplaySalesHistory());
            else
                StartInventoryCoroutine(LoadAndDisplayPurchaseHistory());

            Debug.Log($"[Menu] 📊 Переключён режим истории на: {(mode == 0 ? "Продажи" : "Покупки")}");
            ScrollSectionToTopDelayed(closedRequestsItemsContent);
        }

        private void SetHistoryModeVisuals(int activeMode)
        {
            if (saleRequestsButton != null)
            {
                var saleImage = saleRequestsButton.GetComponent<Image>();
                if (saleImage != null)
                    SetImageAlpha(saleImage, activeMode == 0 ? 60f / 255f : 120f / 255f);
            }
            if (purchaseRequestsButton != null)
            {
                var purchaseImage = purchaseRequestsButton.GetComponent<Image>();
                if (purchaseImage != null)
                    SetImageAlpha(purchaseImage, activeMode == 1 ? 60f / 255f : 120f / 255f);
            }

            Transform saleChild = saleRequestsButton?.transform;
            if (saleChild != null)
            {
                Text txt = saleChild.GetComponentInChildren<Text>();
                if (txt != null)
                {
                    GameLocalization.SetLocalizedText(txt, txt.text);
                    txt.color = activeMode == 0 ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
                }
            }
            Transform purchaseChild = purchaseRequestsButton?.transform;
            if (purchaseChild != null)
            {
                Text txt = purchaseChild.GetComponentInChildren<Text>();
                if (txt != null)
                {
                    GameLocalization.SetLocalizedText(txt, txt.text);
                    txt.color = activeMode == 1 ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
                }
            }
        }

        private void SetMarketplaceSubTabVisuals(int activeTabIndex)
        {
            LocalizeTabLabels();
            // Сброс всех
            if (tradesTabImage != null) SetImageAlpha(tradesTabImage, 120f / 255f);
            if (openRequestsTabImage != null) SetImageAlpha(openRequestsTabImage, 120f / 255f);
            if (closedRequestsTabImage != null) SetImageAlpha(closedRequestsTabImage, 120f / 255f);

            if (tradesTabText != null) tradesTabText.color = new Color(0.5f, 0.5f, 0.5f, 1f);
            if (openRequestsTabText != null) openRequestsTabText.color = new Color(0.5f, 0.5f, 0.5f, 1f);
            if (closedRequestsTabText != null) closedRequestsTabText.color = new Color(0.5f, 0.5f, 0.5f, 1f);

            // Подсветка активного
            Image activeImage = activeTabIndex == 0 ? tradesTabImage :
                               (activeTabIndex == 1 ? openRequestsTabImage :
                               (activeTabIndex == 2 ? closedRequestsTabImage : tradesTabImage));

            Text activeText = activeTabIndex == 0 ? tradesTabText :
                             (activeTabIndex == 1 ? openRequestsTabText :
                             (activeTabIndex == 2 ? closedRequestsTabText : tradesTabText));

            if (activeImage != null)
                SetImageAlpha(activeImage, 60f / 255f);
            if (activeText != null)
                activeText.color = Color.white;
        }

        private void SetButtonActive(Button button, bool active)
        {
            if (button != null)
            {
                var colors = button.colors;
                colors.normalColor = active ? Color.white : new Color(0.7f, 0.7f, 0.7f);
                button.colors = colors;
            }
        }

        /// <summary>
        /// ✅ Загрузить письменные (открытые) выставления игрока из Inventoryup
        /// </summary>
        /// <param name="reset">true — первая порция (список очищается); false — подгрузка следующей страницы</param>
        private IEnumerator LoadAndDisplayPlayerOpenRequests(bool reset = true)
        {
            int requestUserId = SessionManager.ResolveUserId();
            int offset = reset ? 0 : openRequestsFetchOffset;
            string listingsUrl = $"{IsUrl.Http}://{MarketplaceApiConstants.BaseUrl}/api/listings/my?user_id={requestUserId}&status=active&limit={ListPageSize}&offset={offset}&_t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

            Debug.Log($"[Menu] 📋 Загружаем письменные выставления: {listingsUrl}");

            using (UnityWebRequest request = CreateMarketApiRequest(listingsUrl, "GET"))
            {
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        PlayerListingsResponse response = JsonConvert.DeserializeObject<PlayerListingsResponse>(request.downloadHandler.text);
                        DisplayOpenRequests(response.listings ?? Array.Empty<PlayerListing>(), resetList: reset);
                        openRequestsFetchOffset = offset + (response.listings?.Length ?? 0);
                        Debug.Log($"[Menu] ✅ Выставления получены OK, {response.listings?.Length ?? 0} записей");
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[Menu] ❌ Ошибка парсинга выставлений: {ex.Message}");
                    }
                }
                else
                {
                    Debug.LogError($"[Menu] ❌ Ошибка загрузки выставлений: {request.result}, {request.error}");
                }
            }
        }

        /// <summary>
        /// ✅ Отобразить письменные выставления
        /// </summary>
        /// <param name="resetList">false — дописать страницу в конец списка (без полного очищения)</param>
        private void DisplayOpenRequests(PlayerListing[] listings, bool resetList = true)
        {
            if (openRequestsItemsContent == null)
                return;

            if (resetList)
            {
                foreach (Transform child in openRequestsItemsContent)
                    Destroy(child.gameObject);
            }

            if (listings == null || listings.Length == 0)
            {
                if (resetList)
                    Debug.Log("[Menu] ℹ️ Нет активных выставлений");
                return;
            }

            int displayed = 0;
            foreach (var offer in listings)
            {
                if (offer.status?.ToLower() != "active")
                    continue;
                if (tradeItemViewPrefab == null)
                    continue;

                GameObject container = Instantiate(tradeItemViewPrefab, openRequestsItemsContent);

                var view = container.GetComponent<TradeItemView>();
                if (view != null && Inventory.instance != null && offer.item_id < Inventory.instance.skins.Length)
                {
                    Skin skin = Inventory.instance.skins[offer.item_id];
                    view.PopulateFromOpenRequest(skin, offer, OnOpenRequestItemClicked);
                    displayed++;
                }
            }

            Debug.Log($"[Menu] ✅ Загружены активные выставления: {displayed} из {listings.Length}");
        }

        /// <summary>
        /// ✅ Обработчик клика на выставление в таб "Заявки"
        /// </summary>
        private void OnOpenRequestItemClicked(int itemId, int listingId)
        {
            Debug.Log($"[Menu] 📌 Открываем диалог для выставления #{listingId} (item #{itemId})");

            // Переходим на таб "Торговля" (0)
            OnMarketplaceSubTabClicked(0);

            // Открываем тот же диалог что и при клике на торговлю
            StartInventoryCoroutine(DelayedOpenTradeDialog(itemId));
        }

        private IEnumerator DelayedOpenTradeDialog(int itemId)
        {
            yield return new WaitForSeconds(0.3f); // Дать время на переключение таба

            // ✅ ИСПОЛЬЗУЕМ displayedTradeItems вместо поиска по ID
            // (item_id != template ID, поэтому ищем по itemId property)
            foreach (TradeItemView view in displayedTradeItems)
            {
                if (view == null || view.ItemData == null)
                    continue;

                // ✅ IDEMPOTENT: ИЗМЕНЕНИЕ - view.ItemData.itemId вместо view.skin?.id
                if (view.ItemData.itemId == itemId)
                {
                    if (view.buyButton != null)
                    {
                        view.buyButton.onClick.Invoke();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// ✅ Загрузить историю продаж (продажи прошли)
        /// </summary>
        private IEnumerator LoadAndDisplaySalesHistory(bool reset = true)
        {
            int requestUserId = SessionManager.ResolveUserId();
            if (requestUserId == 0)
            {
#if UNITY_EDITOR
                // Запасной эффект: используем локальный username
                requestUserId = SessionManager.ResolveUserId();
#else
                Debug.LogWarning("[Menu] История продаж: нет SessionManager.user_id");
                yield break;
#endif

            }

            int offset = reset ? 0 : salesHistoryFetchOffset;
            string url = $"{IsUrl.Http}://{MarketplaceApiConstants.BaseUrl}/api/history/sales/{requestUserId}?limit={ListPageSize}&offset={offset}";
            Debug.Log($"[Menu] Запрос истории продаж: {url}");

            using (UnityWebRequest request = CreateMarketApiRequest(url, "GET"))
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                yield return request.SendWebRequest();
                sw.Stop();
                if (sw.ElapsedMilliseconds > 1000L)
                    Debug.LogWarning($"[Menu] Slow API: History Sales HTTP {sw.ElapsedMilliseconds}ms");

                if (request.result == UnityWebRequest.Result.Success)
                {
                    string text = request.downloadHandler?.text;
                    Debug.Log($"[Menu] История продаж (ответ): длина={(text?.Length ?? 0)} превью={(string.IsNullOrEmpty(text) ? "<пусто>" : (text.Length > 200 ? text.Substring(0, 200) + "..." : text))}");
                    if (string.IsNullOrEmpty(text) || text.Trim() == "[]")
                    {
                        if (!reset) salesHistoryFetchOffset = offset;  // reset offset even on empty
                        DisplaySalesHistory(new SalesHistoryItem[0], resetList: reset);
                        yield break;
                    }
                    try
                    {
                        // Сервер возвращает плоский массив без обёртки
                        SalesHistoryItem[] items = JsonConvert.DeserializeObject<SalesHistoryItem[]>(text);
                        DisplaySalesHistory(items, resetList: reset);
                        if (items != null && items.Length > 0)
                            salesHistoryFetchOffset = offset + items.Length;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[Menu] ❌ Ошибка парсинга истории продаж: {ex.Message}");
                        ErrorHandler.HandleError(ErrorType.SerializationError, "Failed to parse sales history", ex, null);
                    }
                }
                else
                {
                    string msg = GameLocalization.Translate("Не удалось загрузить историю продаж");
                    Debug.LogError($"[Menu] ❌ Ошибка загрузки истории продаж: {request.result}, {request.error}");
                    ErrorHandler.HandleError(ErrorType.NetworkError, msg,
                        new System.Exception($"{request.result}: {request.error}"),
                        new ErrorContext
                        {
                            Method = nameof(LoadAndDisplaySalesHistory),
                            Parameters = new Dictionary<string, string>
                            {
                                { "userId", $"0x{requestUserId:x8}" }
                            }
                        });
                }
            }
        }

        /// <summary>
        /// ✅ Отобразить историю продаж в tabs
        /// </summary>
        private void DisplaySalesHistory(SalesHistoryItem[] items, bool resetList = true)
        {
            if (closedRequestsItemsContent == null)
                return;

            // Очистить только при сбросе (вкладка/фильтр/первая загрузка)
            if (resetList)
            {
                foreach (Transform child in closedRequestsItemsContent)
                {
                    Destroy(child.gameObject);
                }
                displayedSalesHistory.Clear();
            }

            if (items == null || items.Length == 0)
            {
                return;  // No placeholder - just show empty list
            }

            // Отобразить элементы
            foreach (var item in items)
            {
                if (closedRequestItemPrefab == null)
                {
                    Debug.LogWarning("[Menu] ⚠️ closedRequestItemPrefab is NULL!");
                    continue;
                }

                GameObject itemObj = Instantiate(closedRequestItemPrefab, closedRequestsItemsContent);
                var itemView = itemObj.GetComponent<ClosedRequestItem>();
                if (itemView != null)
                {
                    itemView.PopulateSaleData(item);  // ✅ Заполняем данные продажи
                    displayedSalesHistory.Add(item);  // ✅ Добавить в список отображённых
                }
            }
        }

        /// <summary>
        /// ✅ Загрузить историю покупок (купленные скины)
        /// </summary>
        private IEnumerator LoadAndDisplayPurchaseHistory(bool reset = true)
        {
            int requestUserId = SessionManager.ResolveUserId();
            if (requestUserId == 0)
            {
#if UNITY_EDITOR
                requestUserId = SessionManager.ResolveUserId();
#else
                Debug.LogWarning("[Menu] История покупок: нет SessionManager.user_id");
                yield break;
#endif

            }

            int offset = reset ? 0 : purchaseHistoryFetchOffset;
            string url = $"{IsUrl.Http}://{MarketplaceApiConstants.BaseUrl}/api/history/purchases/{requestUserId}?limit={ListPageSize}&offset={offset}";
            Debug.Log($"[Menu] Запрос истории покупок: {url}");

            using (UnityWebRequest request = CreateMarketApiRequest(url, "GET"))
            {
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    string text = request.downloadHandler?.text;
                    Debug.Log($"[Menu] История покупок (ответ): длина={(text?.Length ?? 0)} превью={(string.IsNullOrEmpty(text) ? "<пусто>" : (text.Length > 200 ? text.Substring(0, 200) + "..." : text))}");
                    if (string.IsNullOrEmpty(text) || text.Trim() == "[]")
                    {
                        if (!reset) purchaseHistoryFetchOffset = offset;
                        DisplayPurchaseHistory(new PurchaseHistoryItem[0], resetList: reset);
                        yield break;
                    }
                    try
                    {
                        // Сервер возвращает плоский массив без обёртки
                        PurchaseHistoryItem[] items = JsonConvert.DeserializeObject<PurchaseHistoryItem[]>(text);
                        DisplayPurchaseHistory(items, resetList: reset);
                        if (items != null && items.Length > 0)
                            purchaseHistoryFetchOffset = offset + items.Length;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[Menu] ❌ Ошибка парсинга истории покупок: {ex.Message}");
                    }
                }
                else
                {
                    Debug.LogError($"[Menu] ❌ Ошибка загрузки истории покупок: {request.result}, {request.error}");
                }
            }
        }

        /// <summary>
        /// ✅ Отобразить историю покупок в tabs
        /// </summary>
        private void DisplayPurchaseHistory(PurchaseHistoryItem[] items, bool resetList = true)
        {
            if (closedRequestsItemsContent == null)
                return;

            if (resetList)
            {
                foreach (Transform child in closedRequestsItemsContent)
                    Destroy(child.gameObject);
            }

            // Обработка пустого massива
            if (items == null || items.Length == 0)
            {
                return;
            }

            // Отобразить элементы
            foreach (var item in items)
            {
                if (closedRequestItemPrefab == null)
                    continue;

                GameObject itemObj = Instantiate(closedRequestItemPrefab, closedRequestsItemsContent);
                var itemView = itemObj.GetComponent<ClosedRequestItem>();
                if (itemView != null)
                {
                    itemView.PopulatePurchaseData(item);
                }
            }

            Debug.Log($"[Menu] ✅ Загружена история покупок: {items.Length} сделок");
        }
        #endregion

        #region 🆕 NEW MARKETPLACE UI - OpenMarketplaceFromInventorySell & Related

        /// <summary>
        /// ✅ ОСНОВНОЙ метод для открытия маркетплейса 
        /// </summary>
        public void OpenMarketplaceSellFromInventoryPopup(Skin skinToSell, int instanceId)
        {
            OpenMarketplaceFromInventorySell(skinToSell, instanceId);
        }

        /// <summary>
        /// ✅ ОТКРЫТЬ МАРКЕТПЛЕЙС ДЛЯ ПРОДАЖИ СКИНА
        /// instanceId — уникальный Firestore doc UID экземпляра (для продажи ровно этой копии).
        /// </summary>
        public void OpenMarketplaceFromInventorySell(Skin skinToSell, int instanceId = -1)
        {
            if (skinToSell == null)
            {
                Debug.LogError("[Menu] ❌ Попытка продать null скин!");
                return;
            }

            Debug.Log($"[Menu] 💰 Открыт диалог продажи скина: {skinToSell.name} (instance={instanceId})");

            // ✅ Сохраняем пресет скина для отправки на сервер при создании лота
            currentSkinForSale = skinToSell;
            currentSkinForSaleInstanceId = instanceId;

            // ✅ IDEMPOTENT: МНОГОУРОВНЕВОЕ ОПРЕДЕЛЕНИЕ TEMPLATE ID ДЛЯ СКИНА
            int itemId = skinToSell.id;

            // Уровень 1: Поиск по instance id
            if (itemId < 0 && instanceId > 0 && Inventory.instance != null)
            {
                itemId = Inventory.instance.ResolveSkinTemplateId(instanceId);
            }

            // Уровень 2: Linear search by skin name (fallback)
            if (itemId < 0 && Inventory.instance != null && Inventory.instance.skins != null)
            {
                for (int i = 0; i < Inventory.instance.skins.Length; i++)
                {
                    if (Inventory.instance.skins[i] != null && Inventory.instance.skins[i].name == skinToSell.name)
                    {
                        itemId = i;
                        break;
                    }
                }
            }

            // Если не нашли НИ ОДНИМ из способов - ошибка
            if (itemId < 0)
            {
                Debug.LogError($"[Menu] ❌ Не могу найти template ID для скина {skinToSell.name}!");
                return;
            }

            // Конвертировать Skin в TradeItemData with resolved ID
            TradeItemData itemData = ConvertSkinToTradeItemData(skinToSell, itemId);
            if (itemData == null)
            {
                return;
            }

            // Сохраняем данные для диалога
            currentTradeDialogItem = itemData;

            // Открыть инвентарь, если закрыт
            if (UI.Menu.Instance.inventoryPanel != null && !UI.Menu.Instance.inventoryPanel.activeSelf)
            {
                UI.Menu.Instance.inventoryPanel.SetActive(true);
            }

            // Переключиться на таб маркетплейса
            if (UI.Menu.Instance.inventoryPanel != null && 
                UI.Menu.Instance.inventoryPanel.activeSelf && 
                currentInventoryTabIndex != 2)
            {
                SetInventoryTabBarAlphaAndText(marketplaceTabImage, marketplaceTabText);

                bool shouldSlideRight = currentInventoryTabIndex > 2;
                AnimateInventoryTabTransition(GetCurrentInventoryTabPanel(), marketplaceTab, shouldSlideRight);

                currentInventoryTabIndex = 2;
            }

            // Переключиться на таб "Торговля" (0)
            if (currentMarketplaceTabIndex != 0)
            {
                OnMarketplaceSubTabClicked(0);
            }

            // Hide marketplace tab content (keep it active for future visits)
            if (marketplaceTab != null)
            {
                marketplaceTab.SetActive(false);
            }
            
            // Hide inventory tab controller (keep it active for future visits)
            if (inventoryTabController != null)
            {
                inventoryTabController.SetActive(false);
            }
            
            // Show trade dialog
            if (marketplaceTradeDialog != null)
            {
                marketplaceTradeDialog.SetActive(true);

                // Clear previous skin items
                if (saleRequestsContainer != null)
                {
                    saleRequestsContainer.gameObject.SetActive(true);
                    foreach (Transform child in saleRequestsContainer)
                    {
                        Destroy(child.gameObject);
                    }
                    displayedSaleRequests.Clear();
                }

                // Заполняем верхнюю полоску диалога (иконка + название + счётчик)
                PopulateTradeHeaderDialog(itemData);

                // 📝 ИНИЦИАЛИЗАЦИЯ: Маркер начала сессии просмотра в логе диалога
                ResetTradeDialogLogs();

                // Загружаем заявки для этого скина
                StartInventoryCoroutine(LoadAndDisplaySellerOffers(itemData, true));

                // ✅ ПОКАЗЫВАЕМ панель создания лота
                if (createSaleController != null)
                {
                    createSaleController.SetActive(true);

                    // Заполняем панель информацией о скине
                    if (createSaleWeaponIcon != null && skinToSell.icon != null)
                    {
                        createSaleWeaponIcon.sprite = skinToSell.icon;
                    }

                    if (createSaleColorPanel != null)
                    {
                        Color rarityColor = GetRarityColor(skinToSell.rarity);
                        createSaleColorPanel.color = rarityColor;
                    }

                    if (createSaleItemNameText != null)
                    {
                        string weaponName = "Unknown";
                        if (GameManager.instance != null && skinToSell.weapoID < GameManager.instance.AllGameWeapons.Length)
                        {
                            weaponName = GameManager.instance.AllGameWeapons[skinToSell.weapoID].WeaponName;
                        }
                        createSaleItemNameText.text = weaponName + " \"" + skinToSell.name + "\"";
                    }

                    // Очистка полей и фокус (см. ClearCreateSalePriceFields)
                    ClearCreateSalePriceFields();
                    if (createSalePriceInputField != null)
                        createSalePriceInputField.ActivateInputField();
                }
            }

            Debug.Log($"[Menu] ✅ Диалог маркета открыт с информацией о скине И загруженными предложениями (ВИДИМЫЕ!)");
        }

        /// <summary>
        /// ✅ Populate CreateSaleController UI with skin information
        /// </summary>
        private void PopulateCreateSaleController(Skin skin)
        {
            if (skin == null)
                return;

            // Слот предпросмотра — иконка без пометки «экземпляр»
            if (createSaleWeaponIcon != null && skin.icon != null)
            {
                createSaleWeaponIcon.sprite = skin.icon;
            }

            // Цвет панели по редкости скина
            if (createSaleColorPanel != null)
            {
                Color rarityColor = GetRarityColor(skin.rarity);
                createSaleColorPanel.color = rarityColor;
            }

            // Имя предмета (скина)
            if (createSaleItemNameText != null)
            {
                createSaleItemNameText.text = skin.name ?? "";
            }

            // Поля цены
            ClearCreateSalePriceFields();
            if (createSalePriceInputField != null)
                createSalePriceInputField.ActivateInputField();
        }

        /// <summary>
        /// ✅ Get rarity color for UI
        /// </summary>
        private Color GetRarityColor(Rarity rarity)
        {
            return RarityColors.For(rarity);
        }

        /// <summary>
        /// Sets inventory tab bar alpha on images and white vs semi-white on labels (no scale).
        /// </summary>
        private void SetInventoryTabBarAlphaAndText(Image activeImage, Text activeText)
        {
            LocalizeTabLabels();

            if (inventoryTabImage != null) SetImageAlpha(inventoryTabImage, 120f / 255f);
            if (shopTabImage != null) SetImageAlpha(shopTabImage, 120f / 255f);
            if (marketplaceTabImage != null) SetImageAlpha(marketplaceTabImage, 120f / 255f);

            if (inventoryTabText != null) inventoryTabText.color = new Color(0.5f, 0.5f, 0.5f, 1f);
            if (shopTabText != null) shopTabText.color = new Color(0.5f, 0.5f, 0.5f, 1f);
            if (marketplaceTabText != null) marketplaceTabText.color = new Color(0.5f, 0.5f, 0.5f, 1f);

            if (activeImage != null)
                SetImageAlpha(activeImage, 60f / 255f);
            if (activeText != null)
                activeText.color = Color.white;
        }

        /// <summary>
        /// Переключение раздела инвентаря через анимацию панелей Menu.
        /// </summary>
        private void AnimateInventoryTabTransition(GameObject fromPanel, GameObject toPanel, bool slideRight)
        {
            GameLocalization.ApplyTo(toPanel);
            UI.Menu.Instance.AnimatePanelTransitionPublic(fromPanel, toPanel, slideRight);
        }

        #endregion
        #region 🔄 REAL-TIME Inventory Refresh

        /// <summary>
        /// ✅ Автоматическое обновление инвентаря когда начисляют новый скин по Firebase
        /// </summary>
        public void RefreshInventoryUIRealTime()
        {
            Debug.Log($"[Menu] 🔄 REAL-TIME Инвентарь обновляется...");
            StartInventoryCoroutine(RefreshInventoryUIRealTimeCoroutine());
        }

        #endregion
    }
}
