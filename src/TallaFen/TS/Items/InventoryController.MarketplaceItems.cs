/*
 * Refreshes the player's inventory from the server and redraws the bottom inventory grid. It also
 * builds the marketplace list: it pages through a market API, merges in sellable skins from the
 * local skin table and fetches offer metadata for each row. The rows on screen live in
 * displayedTradeItems. Paging state (offset, has-more, loading) and the scroll-hook flag decide
 * when the next page is requested. A reset load clears the list, fetches the first page and passes
 * it to AppendMarketplaceItems. Scrolling near the bottom then requests later pages. An optional
 * refresh loop, tracked in marketplaceRefreshCoroutine, re-fetches seller data on a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using TallaFen.TS.UI;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Trading;
using TallaFen.TS.Accounts;

namespace TallaFen.TS.Items
{
    public partial class InventoryController : MonoBehaviour
    {
        // ============ CORE METHOD ============

        /// <summary>Полная загрузка инвентаря с сервера: скины, экипировка, валюта; затем обновление UI</summary>
        public IEnumerator RefreshInventoryUIRealTimeCoroutine()
        {
            // Without the inventory singleton nothing is loaded and the UI is left untouched. Each
            // later step is yielded, so the server loads run one after another.
            if (Inventory.instance == null) yield break;
            // ============ СТЕП 1: ЗАГРУЗКА ИНВЕНТАРЯ С СЕРВЕРА ============
            yield return StartInventoryCoroutine(Inventory.instance.LoadInventoryFromServerCoroutine_Public(true, false));
            // ============ СТЕП 2: ЗАГРУЗКА ЭКИПИРОВАННЫХ СКИНОВ ============
            yield return StartInventoryCoroutine(Inventory.instance.LoadEquippedSkinsFromServer_Coroutine());
            // ============ СТЕП 3: ЗАГРУЗКА ВАЛЮТЫ С СЕРВЕРА ============
            Debug.Log("[Menu] 📥 Загружаем валюту с сервера...");
            // Currency is loaded after the skins and equipment steps have been yielded.
            yield return StartInventoryCoroutine(Inventory.instance.LoadCurrencyFromServer());
            // ============ СТЕП 4: ОБНОВЛЕНИЕ UI ============
            Debug.Log("[Menu] ✨ Обновляю UI инвентаря...");
            // The grid and counter are redrawn only after all three loads, so they reflect the
            // freshly loaded lists.
            UpdateInventoryDisplay();
            UpdateNewSkinsNotification();
            Debug.Log("[Menu] ✅ REAL-TIME инвентарь обновлен!");
        }

        // ============ INVENTORY DISPLAY METHODS ============

        /// <summary>Обновление нижней панели: скины и кейсы из локальных списков инвентаря (без отдельных запросов к серверу)</summary>
        public void UpdateInventoryDisplay()
        {
            // If the content parent, the template prefab or the inventory is missing, nothing is
            // updated, not even the counter.
            if (inventoryItemsContent == null || inventoryItemPrefab == null || Inventory.instance == null) return;
            // The list is marked stale before any early exit. The flag is cleared only where the
            // list is actually rebuilt or found empty, so a hidden or other-tab inventory stays
            // marked stale.
            inventoryDisplayDirty = true;
            bool hasSkins = Inventory.instance.skinsInInventory.Count > 0;
            // A null case list counts as no cases. The skin dictionary is read without a null
            // check.
            bool hasCases = Inventory.instance.casesInInventory != null && Inventory.instance.casesInInventory.Count > 0;
            int totalCount = Inventory.instance.skinsInInventory.Count + (Inventory.instance.casesInInventory != null ? Inventory.instance.casesInInventory.Count : 0);
            // The counter is refreshed even when the list itself is not redrawn.
            if (inventoryCountText != null) inventoryCountText.text = totalCount.ToString();
            // Список перерисовывается только при открытом инвентаре на первой вкладке
            if ((inventoryRoot != null && !inventoryRoot.activeInHierarchy) || (contentCanvasGroup != null && contentCanvasGroup.alpha <= 0.001f) || currentInventoryTabIndex != 0)
            {
                // When the inventory root is inactive, the canvas group is effectively transparent
                // (alpha at most 0.001) or a tab other than 0 is selected, only the new-skins
                // badge is refreshed and the grid is left stale.
                UpdateNewSkinsNotification();
                return;
            }
            // Removes previously spawned cells but keeps the template, which may itself sit under
            // the content parent.
            foreach (Transform child in inventoryItemsContent)
            {
                if (child.gameObject != inventoryItemPrefab) Destroy(child.gameObject);
            }
            // The template stays inactive so it never shows as an empty cell; clones are activated
            // individually.
            if (inventoryItemPrefab.activeSelf) inventoryItemPrefab.SetActive(false);
            // An empty inventory ends with a cleared grid and the stale flag reset.
            if (!hasSkins && !hasCases) { inventoryDisplayDirty = false; return; }
            // Each clone needs an InventoryItemUI. If the template lacks it, the method returns
            // with the grid cleared and the flag still set.
            if (inventoryItemPrefab.GetComponent<InventoryItemUI>() == null) { Debug.LogError("[INVENTORY] ItemPrefab должен иметь компонент InventoryItemUI с привязанными компонентами!"); return; }
            // Tuple fields in sort order: display priority, rarity rank, a descending key and the
            // position used as the final tie-break.
            var inventoryItems = new List<(int sortPriority, int sortRarity, int sortKey, int cellIndexAsc, bool isCase, Skin skin, Case caseData)>();
            foreach (var kvp in Inventory.instance.skinsInInventory)
            {
                int instanceId = kvp.Key;
                Skin skin = kvp.Value;
                int sortPriority = Inventory.instance.GetInventoryDisplaySortPriority(false, instanceId);
                // For skins, both the descending key and the tie-break are the dictionary key,
                // which is the instance id.
                inventoryItems.Add((sortPriority, RarityColors.SortRank(skin.rarity), instanceId, instanceId, false, skin, null));
            }
            if (hasCases)
            {
                for (int i = 0; i < Inventory.instance.casesInInventory.Count; i++)
                {
                    Case caseData = Inventory.instance.casesInInventory[i];
                    int sortPriority = Inventory.instance.GetInventoryDisplaySortPriority(true, caseData.instanceId);
                    // For cases, the key is the instance id when positive and the case id
                    // otherwise. The tie-break is the case's position in the list.
                    inventoryItems.Add((sortPriority, RarityColors.SortRank(caseData.rarity), caseData.instanceId > 0 ? caseData.instanceId : caseData.id, i, true, null, caseData));
                }
            }
            // Sorts by priority ascending, then rarity rank ascending, then key descending, then
            // position ascending. Example: two skins with equal priority and rarity and ids 12 and
            // 7 appear as 12 first, then 7.
            var sortedItems = inventoryItems
                .OrderBy(x => x.sortPriority)
                .ThenBy(x => x.sortRarity)
                .ThenByDescending(x => x.sortKey)
                .ThenBy(x => x.cellIndexAsc)
                .ToList();
            foreach (var item in sortedItems)
            {
                // Each cell is a clone of the template under the content parent. It is activated
                // explicitly because the template was deactivated above.
                GameObject itemObj = Instantiate(inventoryItemPrefab, inventoryItemsContent);
                itemObj.SetActive(true);
                InventoryItemUI itemUI = itemObj.GetComponent<InventoryItemUI>();
                if (itemUI == null) { Debug.LogError("[INVENTORY] Копия ItemPrefab не имеет компонента InventoryItemUI!"); continue; }
                if (!item.isCase)
                {
                    // For skins, sortKey still holds the instance id, which is passed to the cell
                    // as its identifier.
                    int skinInstanceId = item.sortKey;
                    Skin skin = item.skin;
                    itemUI.Initialize(skinInstanceId, this, skin, InventoryItemUI.ItemType.Skin);
                    if (itemUI.ItemIcon != null && skin.icon != null) itemUI.ItemIcon.sprite = skin.icon;
                    if (itemUI.BlackOut != null)
                    {
                        Color rarityColor = GetRarityColor(skin.rarity);
                        itemUI.BlackOut.color = rarityColor;
                    }
                    if (itemUI.Skin_Name != null)
                    {
                        string weaponName = "Unknown";
                        // The weapon name stays "Unknown" when the GameManager is absent or
                        // weapoID is not below the weapon count.
                        if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
                            weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                        // Label format is the weapon name followed by the skin name in quotes,
                        // e.g. Rifle "Storm".
                        itemUI.Skin_Name.text = $"{weaponName} \"{skin.name}\"";
                    }
                }
                else
                {
                    // Holds the case's instance id when positive, otherwise its case id; it is not
                    // the list position.
                    int cellIndex = item.sortKey;
                    Case caseData = item.caseData;
                    itemUI.Initialize(cellIndex, this, caseData, InventoryItemUI.ItemType.Case);
                    if (itemUI.ItemIcon != null && caseData.icon != null) itemUI.ItemIcon.sprite = caseData.icon;
                    if (itemUI.BlackOut != null)
                    {
                        Color rarityColor = GetRarityColor(caseData.rarity);
                        itemUI.BlackOut.color = rarityColor;
                    }
                    // Cases use their own display name rather than the weapon-plus-skin format.
                    if (itemUI.Skin_Name != null) itemUI.Skin_Name.text = caseData.DisplayName;
                }
            }
            // Reached only after a full rebuild; the counter is written again with the same total.
            inventoryDisplayDirty = false;
            if (inventoryCountText != null) inventoryCountText.text = totalCount.ToString();
        }

        /// <summary>
        /// GetComponentInParent also checks the content object itself, so a ScrollRect on either
        /// the content or an ancestor is found. Null content yields null.
        /// </summary>
        private ScrollRect ResolveScrollRect(Transform content)
        {
            if (content == null) return null;
            return content.GetComponentInParent<ScrollRect>();
        }

        /// <summary>Показать начало списка (верх колонки) — актуально для горизонтального скролла.</summary>
        public void ScrollContentToTop(Transform content)
        {
            var scrollRect = ResolveScrollRect(content);
            if (scrollRect == null) return;
            // Stopping inertia first keeps a moving list from drifting away from the position set
            // next.
            scrollRect.StopMovement();
            // A vertical normalized position of 1 is the top; a horizontal position of 0 is the
            // left edge, i.e. the start of the list.
            if (scrollRect.vertical) scrollRect.verticalNormalizedPosition = 1f;
            if (scrollRect.horizontal) scrollRect.horizontalNormalizedPosition = 0f;
        }

        /// <summary>После Grid + ContentSizeFitter: layout и прокрутка к началу в следующем кадре.</summary>
        private void ScrollSectionToTopDelayed(Transform content)
        {
            if (content == null) return;
            // The scroll is deferred to a coroutine so it happens after the layout rebuild
            // described above.
            StartInventoryCoroutine(ScrollToTopNextFrame(content));
        }

        private IEnumerator ScrollToTopNextFrame(Transform content)
        {
            // Waits one frame so grid and size-fitter components have resized the content.
            // ForceUpdateCanvases then applies any pending layout before the position is set.
            yield return null;
            Canvas.ForceUpdateCanvases();
            ScrollContentToTop(content);
        }

        private void ScrollMarketplaceSectionToTopDelayed()
        {
            // Maps the marketplace tab index to its list content; any unknown index falls back to
            // the main marketplace list.
            Transform target = currentMarketplaceTabIndex switch
            {
                0 => marketplaceItemsContent,
                1 => openRequestsItemsContent,
                2 => closedRequestsItemsContent,
                _ => marketplaceItemsContent
            };
            ScrollSectionToTopDelayed(target);
        }

        /// <summary>
        /// The ref flag becomes true once a listener is added, so repeat calls with the same flag
        /// add nothing. If no ScrollRect is found, the flag stays false and a later call can hook
        /// again.
        /// </summary>
        private void HookScrollNearBottom(Transform content, ref bool hooked, System.Action onNearBottom)
        {
            ScrollRect scrollRect = ResolveScrollRect(content);
            if (scrollRect == null || hooked || onNearBottom == null) return;
            scrollRect.onValueChanged.AddListener(_ =>
            {
                // Fires on every scroll change while the view is in the bottom 8% (normalized
                // position at most 0.08). The callback can therefore run many times, and callers
                // must guard against repeat loads.
                if (scrollRect.vertical && scrollRect.verticalNormalizedPosition <= 0.08f)
                    onNearBottom();
            });
            hooked = true;
        }

        private void HookScrollNearTop(Transform content, ref bool hooked, System.Action onNearTop)
        {
            ScrollRect scrollRect = ResolveScrollRect(content);
            if (scrollRect == null || hooked || onNearTop == null) return;
            scrollRect.onValueChanged.AddListener(_ =>
            {
                // Mirror of the bottom hook: fires on each change while the view is in the top 8%
                // (position at least 0.92) of a vertical list.
                if (scrollRect.vertical && scrollRect.verticalNormalizedPosition >= 0.92f)
                    onNearTop();
            });
            hooked = true;
        }

        private void ResetMarketplacePagination()
        {
            // Restarts paging from the first record and assumes more pages exist until a short
            // page arrives.
            marketplaceFetchOffset = 0;
            marketplaceFetchHasMore = true;
            marketplaceFetchLoading = false;
            // Clearing the hook flag lets the next load call HookScrollNearBottom again.
            marketplaceScrollHooked = false;
        }

        private IEnumerator LoadAndDisplayMarketplaceItems(bool reset = true)
        {
            // Loading requires the list UI, a profile with a positive user id, no load already in
            // progress and, for next-page calls, more pages remaining.
            if (marketplaceItemsContent == null || tradeItemViewPrefab == null) yield break;
            if (ProfileManager.instance == null || ProfileManager.instance.userId <= 0) yield break;
            if (marketplaceFetchLoading) yield break;
            if (!reset && !marketplaceFetchHasMore) yield break;

            // Set before any yield so scroll callbacks fired during the request cannot start a
            // second fetch.
            marketplaceFetchLoading = true;
            if (reset)
            {
                ResetMarketplacePagination();
                // The reset call clears the loading flag, so it is raised again right away.
                marketplaceFetchLoading = true;
                foreach (Transform child in marketplaceItemsContent)
                {
                    if (child.gameObject != tradeItemViewPrefab) Destroy(child.gameObject);
                }
                tradeItemViewPrefab.SetActive(false);
                displayedTradeItems.Clear();
            }

            // Example with a page size of 20: the first request sends offset=0&limit=20, and a
            // full reply moves the offset to 20 for the next one.
            string url = $"{loadMarketplaceItemsUrl}?offset={marketplaceFetchOffset}&limit={ListPageSize}";
            using (var www = CreateMarketApiRequest(url))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    string jsonResponse = www.downloadHandler.text;
                    // Character 65279 is the Unicode byte order mark (U+FEFF). It is stripped so
                    // JsonUtility sees the opening brace first.
                    if (!string.IsNullOrEmpty(jsonResponse) && jsonResponse[0] == 65279) jsonResponse = jsonResponse.Substring(1);
                    try
                    {
                        MarketplaceResponse response = JsonUtility.FromJson<MarketplaceResponse>(jsonResponse);
                        if (response != null && response.status == "success")
                        {
                            TradeItemData[] pageItems = response.items ?? Array.Empty<TradeItemData>();
                            // Only a full page implies more data. A reply of 7 items at page size
                            // 20 ends paging, and an exactly full last page costs one extra empty
                            // request.
                            marketplaceFetchHasMore = pageItems.Length >= ListPageSize;
                            marketplaceFetchOffset += pageItems.Length;
                            // Only the reset load counts as the first page, which is what lets
                            // inventory skins and the empty fallback be added.
                            AppendMarketplaceItems(pageItems, isFirstPage: reset);
                            reset = false;
                        }
                        else if (reset) DisplayMarketplaceItems(Array.Empty<TradeItemData>());
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[Marketplace] Ошибка парсинга JSON: {e.Message}");
                        // Parse or network failures leave the offset and has-more flag unchanged,
                        // so a later scroll retries the same page.
                        if (reset) DisplayEmptyMarketplace();
                    }
                }
                else if (reset) DisplayEmptyMarketplace();
            }

            // Cleared whatever the outcome, so a failed request does not block further loads.
            marketplaceFetchLoading = false;
            // The callback requests the next page only when idle and more data is expected.
            HookScrollNearBottom(marketplaceItemsContent, ref marketplaceScrollHooked, () =>
            {
                if (!marketplaceFetchLoading && marketplaceFetchHasMore)
                    StartInventoryCoroutine(LoadAndDisplayMarketplaceItems(reset: false));
            });
        }

        private void AppendMarketplaceItems(TradeItemData[] items, bool isFirstPage)
        {
            // An empty page matters only as a first page with nothing shown. In that case sellable
            // inventory skins are tried, and the empty placeholder appears only if they add
            // nothing either.
            if (items == null || items.Length == 0)
            {
                if (isFirstPage && displayedTradeItems.Count == 0)
                {
                    if (Inventory.instance != null) AddInventorySellableSkinsToMarketplace();
                    if (displayedTradeItems.Count == 0) DisplayEmptyMarketplace();
                }
                return;
            }

            // Duplicates are checked against everything already on screen, including earlier pages
            // and inventory skins keyed by table index.
            var existingIds = new HashSet<int>(displayedTradeItems.Select(t => t.ItemData.itemId));
            foreach (var item in items)
            {
                // HashSet.Add returns false for an id already present, so null entries, negative
                // ids and repeats are all skipped here.
                if (item == null || item.itemId < 0 || !existingIds.Add(item.itemId)) continue;
                NormalizeMarketplaceItemData(item);
                GameObject itemObj = Instantiate(tradeItemViewPrefab, marketplaceItemsContent);
                itemObj.SetActive(true);
                TradeItemView tradeItemView = itemObj.GetComponent<TradeItemView>();
                if (tradeItemView != null)
                {
                    tradeItemView.SetupTradeItem(item, OpenMarketplaceTradeDialog);
                    displayedTradeItems.Add(tradeItemView);
                    // Each new row starts its own seller-metadata request as soon as it is
                    // created.
                    StartInventoryCoroutine(LoadAndCacheSellersForItem(item.itemId, tradeItemView));
                }
            }

            // On the first page, sellable skins are appended after the market rows unless their
            // table index is already shown.
            if (isFirstPage && Inventory.instance != null)
                AddInventorySellableSkinsToMarketplace();

            if (marketplaceCountText != null)
                marketplaceCountText.text = GameLocalization.Translate($"Товаров: {displayedTradeItems.Count}");
            if (displayedTradeItems.Count == 0)
                DisplayEmptyMarketplace();
            else
                StartInventoryCoroutine(LoadAndCacheSellersForAllItems());
        }

        private void NormalizeMarketplaceItemData(TradeItemData item)
        {
            // Client data is applied only when itemId is a valid index into the local skin table.
            // For example, itemId 5 reads skins[5].
            if (Inventory.instance == null || Inventory.instance.skins == null || item.itemId < 0 || item.itemId >= Inventory.instance.skins.Length)
                return;

            Skin skin = Inventory.instance.skins[item.itemId];
            if (skin == null) return;

            item.itemColor = GetRarityColor(skin.rarity);
            // The collection name and icon from the server are kept unless the local skin provides
            // its own. The colour is always taken from the local rarity.
            item.collectionName = string.IsNullOrEmpty(skin.collectionName) ? item.collectionName : skin.collectionName;
            item.collectionIcon = skin.collectionIcon != null ? skin.collectionIcon : item.collectionIcon;
            if (skin.icon != null) item.weaponIcon = skin.icon;

            if (GameManager.instance != null && GameManager.instance.AllGameWeapons != null &&
                skin.weapoID >= 0 && skin.weapoID < GameManager.instance.AllGameWeapons.Length &&
                GameManager.instance.AllGameWeapons[skin.weapoID] != null)
            {
                string weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                // With a known weapon, the name is rebuilt as weapon plus quoted skin name.
                // Otherwise the server name is kept, or replaced by the bare skin name when it is
                // empty.
                item.itemName = $"{weaponName} \"{skin.name}\"";
            }
            else if (string.IsNullOrEmpty(item.itemName))
            {
                item.itemName = skin.name;
            }
        }

        /// <summary>
        /// Отображение товаров маркетплейса
        /// ✅ Предметы с рынка (без фантомов и дублей)
        /// ✅ ПРОВЕРКА ИНВЕНТАРЯ: sellable скины из инвентаря игрока
        /// </summary>
        private void DisplayMarketplaceItems(TradeItemData[] items)
        {
            // This path redraws the whole list from one array and does not touch the paging
            // fields.
            if (marketplaceItemsContent == null || tradeItemViewPrefab == null) return;

            // Очищаем предыдущий список
            foreach (Transform child in marketplaceItemsContent)
            {
                if (child.gameObject != tradeItemViewPrefab)
                    Destroy(child.gameObject);
            }
            tradeItemViewPrefab.SetActive(false);
            displayedTradeItems.Clear();

            // ✅ ШАГИ 1-3: Показываем предметы с рынка
            if (items != null && items.Length > 0)
            {
                Debug.Log($"[Marketplace] Добавляем {items.Length} товаров с рынка");
                // Duplicate checks cover only this array, unlike the paged path, which also checks
                // rows already displayed.
                var processedIds = new HashSet<int>(); // ✅ Защита от дублей
                foreach (var item in items)
                {
                    if (item != null)
                    {
                        // ✅ Пропускаем фантомные товары (itemId = -1) - они получаются при ошибке парсинга JSON
                        if (item.itemId < 0)
                        {
                            Debug.LogWarning($"[Marketplace] ⚠️ Пропускаем фантомный товар: {item.itemName} (ID={item.itemId})");
                            continue;
                        }
                        
                        // ✅ Защита от дублей: пропускаем товары с уже обработанными ID
                        if (!processedIds.Add(item.itemId))
                        {
                            continue;
                        }

                        // ✅ Нормализация данных с клиента при отображении
                        if (Inventory.instance != null && Inventory.instance.skins != null &&
                            item.itemId >= 0 && item.itemId < Inventory.instance.skins.Length)
                        {
                            Skin skin = Inventory.instance.skins[item.itemId];
                            if (skin != null)
                            {
                                item.itemColor = GetRarityColor(skin.rarity);
                                item.collectionName = string.IsNullOrEmpty(skin.collectionName) ? item.collectionName : skin.collectionName;
                                item.collectionIcon = skin.collectionIcon != null ? skin.collectionIcon : item.collectionIcon;
                                if (skin.icon != null) item.weaponIcon = skin.icon;

                                // ✅ Устанавливаем правильное имя как для заглушек (оружие "название скина")
                                if (GameManager.instance != null && GameManager.instance.AllGameWeapons != null &&
                                    skin.weapoID >= 0 && skin.weapoID < GameManager.instance.AllGameWeapons.Length &&
                                    GameManager.instance.AllGameWeapons[skin.weapoID] != null)
                                {
                                    string weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                                    item.itemName = $"{weaponName} \"{skin.name}\"";
                                }
                                else if (string.IsNullOrEmpty(item.itemName))
                                {
                                    item.itemName = skin.name;
                                }
                            }
                        }

                        GameObject itemObj = Instantiate(tradeItemViewPrefab, marketplaceItemsContent);
                        itemObj.SetActive(true);
                        TradeItemView tradeItemView = itemObj.GetComponent<TradeItemView>();
                        if (tradeItemView != null)
                        {
                            // Unlike the paged path, no per-row seller request starts here; the
                            // single bulk request below covers them.
                            tradeItemView.SetupTradeItem(item, OpenMarketplaceTradeDialog);
                            displayedTradeItems.Add(tradeItemView);
                        }
                    }
                }
            }

            // ✅ ШАГ 4: Показываем sellable скины из инвентаря
            if (Inventory.instance != null)
            {
                Debug.Log($"[Marketplace] Добавляем sellable скины из инвентаря");
                // Adds sellable skins whose table index is not already shown, so the list can fill
                // even when the market array is empty.
                AddInventorySellableSkinsToMarketplace();
            }

            // ✅ Обновляем счётчик товаров
            if (marketplaceCountText != null)
                marketplaceCountText.text = GameLocalization.Translate($"Товаров: {displayedTradeItems.Count}");

            // ✅ Если рынок пуст (и рынок и инвентарь), показываем сообщение
            if (displayedTradeItems.Count == 0)
            {
                Debug.LogWarning($"[Marketplace] ⚠️ Рынок пуст и нет скинов для продажи");
                // The empty placeholder is shown only when neither market rows nor inventory skins
                // were added.
                DisplayEmptyMarketplace();
            }
            else
            {
                Debug.Log($"[Marketplace] ✅ Отображено {displayedTradeItems.Count} товаров");
                // Загружаем информацию о продавцах для всех предметов
                StartInventoryCoroutine(LoadAndCacheSellersForAllItems());
            }
        }

        /// <summary>
        /// Запускает загрузку информации о продавцах для всех отображённых предметов
        /// </summary>
        private IEnumerator LoadAndCacheSellersForAllItems()
        {
            // Starts one request per row without waiting for any of them and then yields a single
            // frame. Callers that yield this coroutine therefore resume before the responses
            // arrive.
            Debug.Log($"[Marketplace] 📦 Загружаем информацию о продавцах для {displayedTradeItems.Count} товаров");

            // Загружаем информацию о продавцах для каждого предмета
            // ✅ Используем отдельную корутину, которая обновляет TradeItemView асинхронно
            foreach (var tradeItem in displayedTradeItems)
            {
                // Destroyed views compare equal to null in Unity and are skipped.
                if (tradeItem != null && tradeItem.ItemData != null)
                {
                    // Пропускаем фантомные товары с itemId = -1 (они показывают пустой список)
                    if (tradeItem.ItemData.itemId < 0)
                    {
                        tradeItem.SetSellerCount(0);
                        continue;
                    }
                    StartInventoryCoroutine(LoadAndCacheSellersForItem(tradeItem.ItemData.itemId, tradeItem));
                }
            }
            yield return null;
        }

        // Автоматическое обновление информации о продавцах (только 1 цена на товар)
        private void StartMarketplaceRefresh()
        {
            // Only one refresh loop runs at a time; its handle in the field is what
            // StopMarketplaceRefresh uses to stop it.
            if (marketplaceRefreshCoroutine != null)
            {
                Debug.Log($"[Marketplace] ⚠️ Обновление уже запущено, пропускаем");
                return;
            }

            Debug.Log($"[Marketplace] 🔄 Запускаем автоматическое обновление каждые {marketplaceRefreshInterval} сек");
            marketplaceRefreshCoroutine = StartInventoryCoroutine(MarketplaceRefreshLoop());
        }

        private IEnumerator MarketplaceRefreshLoop()
        {
            while (true)
            {
                // Connection readiness is read before each wait. With an interval of 10, a ready
                // connection waits 20 seconds and skips the re-fetch below, while a not-ready one
                // waits 10 and re-fetches.
                bool wsOk = Menu.Instance.testServer != null && Menu.Instance.testServer.IsReadyToSend;
                yield return new WaitForSeconds(wsOk ? marketplaceRefreshInterval * 2f : marketplaceRefreshInterval);

                // Проверяем, что вкладка маркетплейса еще активна
                if (marketplaceTab == null || !marketplaceTab.activeSelf)
                {
                    // The loop ends once the marketplace tab object is missing or itself inactive.
                    break;
                }

                if (!wsOk)
                {
                    if (displayedTradeItems.Count == 0)
                    {
                        // With no rows left to refresh, the loop ends instead of idling.
                        break;
                    }
                    yield return StartInventoryCoroutine(LoadAndCacheSellersForAllItems());
                }
            }

            // Clearing the handle when the loop ends on its own lets StartMarketplaceRefresh
            // launch a new one later.
            marketplaceRefreshCoroutine = null;
        }

        /// <summary>Остановка фона (при закрытии инвентаря / ухода с вкладки).</summary>
        public void StopMarketplaceRefresh()
        {
            if (marketplaceRefreshCoroutine != null)
            {
                Debug.Log($"[Marketplace] ⏹️ Останавливаем автоматическое обновление");
                // The loop is stopped on CoroutineHost and the handle cleared, so a later start is
                // not skipped.
                CoroutineHost.StopCoroutine(marketplaceRefreshCoroutine);
                marketplaceRefreshCoroutine = null;
            }
        }

        /// <summary>
        /// Загружает информацию о продавцах для одного предмета
        /// Используется для автоматического обновления списка продавцов
        /// Запрашивает только метаданные о предложениях (meta_only)
        /// </summary>
        private IEnumerator LoadAndCacheSellersForItem(int itemId, TradeItemView tradeView)
        {
            // Пропускаем фантомные товары с itemId = -1
            if (itemId < 0)
            {
                if (tradeView != null)
                {
                    tradeView.SetSellerCount(0); // Показываем пустой список
                }
                yield break;
            }
            
            // ✅ Запрашиваем только метаданные о продавцах
            string url = $"{loadSellerOffersUrl}?item_id={itemId}&meta_only=1";
            using (var request = CreateMarketApiRequest(url))
            {
                yield return request.SendWebRequest();
                // Both a successful transfer and HTTP 200 are required; anything else only logs a
                // warning and leaves the row unchanged.
                if (request.result == UnityWebRequest.Result.Success && request.responseCode == 200)
                {
                    string responseText = request.downloadHandler.text;
                    SellerOffersResponse response = null;
                    try
                    {
                        response = JsonUtility.FromJson<SellerOffersResponse>(responseText);
                    }
                    catch (Exception)
                    {
                        // An unparsable reply ends silently, and the row keeps its current count
                        // and price.
                        yield break;
                    }

                    if (response != null && response.status == "success")
                    {
                        // ✅ Для предмета с itemId = 0 берём цвет редкости первого скина
                        if (tradeView != null && tradeView.ItemData != null && tradeView.ItemData.itemId == 0 &&
                            Inventory.instance != null && Inventory.instance.skins != null && Inventory.instance.skins.Length > 0 &&
                            Inventory.instance.skins[0] != null)
                        {
                            // The row for item 0 is recoloured from the rarity of the first skin
                            // in the table and redrawn with SetupTradeItem.
                            tradeView.ItemData.itemColor = GetRarityColor(Inventory.instance.skins[0].rarity);
                            tradeView.SetupTradeItem(tradeView.ItemData, OpenMarketplaceTradeDialog);
                        }
                        // ✅ Отображаем общее количество предложений (не только количество продавцов)
                        if (tradeView != null)
                        {
                            // The row shows the total number of offers as returned by
                            // GetOffersTotalCount, not the number of distinct sellers.
                            int totalCount = GetOffersTotalCount(response);
                            tradeView.SetSellerCount(totalCount);

                            // ✅ Обновляем цену в TradeItemView если получена из ответа
                            if (response.minPrice > 0)
                            {
                                // A positive minimum price replaces the shown price, and no offers
                                // shows 0. With offers but a minimum price of 0 or less, the price
                                // is left as it was.
                                tradeView.UpdatePrice(response.minPrice);
                            }
                            else if (totalCount == 0)
                            {
                                // ✅ Без предложений показываем цену 0
                                tradeView.UpdatePrice(0);
                            }
                        }
                    }
                }
                else
                {
                    // On failure the response body, or an empty string if there is none, is logged
                    // with the status code for diagnosis.
                    var errorBody = request.downloadHandler?.text ?? string.Empty;
                    Debug.LogWarning($"[Marketplace] ⚠️ Не удалось загрузить информацию о продавцах для ID={itemId} (HTTP {request.responseCode}): {errorBody}");
                }
            }
        }

        private IEnumerator DownloadAndCacheAvatarImage(string imageUrl, int sellerUserId = 0)
        {
            // An empty URL does nothing.
            if (string.IsNullOrEmpty(imageUrl)) yield break;
            // With a positive seller id, the cache is keyed by that id (with 0 as the second key)
            // and the URL. Otherwise it is keyed by URL under the "avatar_" prefix.
            if (sellerUserId > 0)
            {
                // ✅ Если файл уже есть на диске — выходим сразу
                if (UnifiedImageCache.ExistsAvatarOnDisk(sellerUserId, 0, imageUrl)) yield break;
                // The result callback discards the image, so this only fills the disk cache; an
                // existing file skips the download entirely.
                yield return UnifiedImageCache.DownloadAvatarCoroutine(sellerUserId, 0, imageUrl, _ => { });
            }
            else
            {
                if (UnifiedImageCache.ExistsOnDisk(imageUrl, "avatar_")) yield break;
                yield return UnifiedImageCache.DownloadUrlCoroutine(imageUrl, "avatar_", _ => { });
            }
        }

        private void AddInventorySellableSkinsToMarketplace()
        {
            // Needs the local skin table; this reads the whole table, not the player's owned
            // items.
            if (Inventory.instance == null || Inventory.instance.skins == null) return;

            // Собираем itemId всех товаров которые УЖЕ отображены на маркетплейсе
            var displayedIds = new HashSet<int>();
            // Ids already shown are collected once before the loop. The loop visits each table
            // index once, so it cannot add the same skin twice.
            foreach (var tradeView in displayedTradeItems)
            {
                displayedIds.Add(tradeView.ItemData.itemId);
            }

            // Перебираем все скины в таблице skins
            // 🆕 Используем индекс в таблице skins
            for (int i = 0; i < Inventory.instance.skins.Length; i++)
            {
                Skin skin = Inventory.instance.skins[i];
                
                if (skin != null && skin.canBeSold)
                {
                    // The table index is the marketplace id for these rows. Normalization and
                    // seller requests look skins up by that same index.
                    int skinId = i;  // 🆕 Используем индекс таблицы, не skin.id
                    
                    // ✅ Проверяем, не отображен ли этот скин УЖЕ
                    if (displayedIds.Contains(skinId))
                    {
                        Debug.Log($"[Marketplace] ⏭️ Скин '{skin.name}' (ID={skinId}) уже выставлен, пропускаем");
                        continue;
                    }

                    // A skin that ConvertSkinToTradeItemData turns into null is skipped without a
                    // row.
                    TradeItemData itemData = ConvertSkinToTradeItemData(skin, skinId);
                    if (itemData != null)
                    {
                        Debug.Log($"[Marketplace] ➕ Добавляем sellable скин '{skin.name}' (ID={skinId})");
                        GameObject itemObj = Instantiate(tradeItemViewPrefab, marketplaceItemsContent);
                        itemObj.SetActive(true);
                        TradeItemView tradeItemView = itemObj.GetComponent<TradeItemView>();
                        if (tradeItemView != null)
                        {
                            // Inventory rows get the same trade-dialog callback as market rows,
                            // and their count and price come later from the bulk seller requests.
                            tradeItemView.SetupTradeItem(itemData, OpenMarketplaceTradeDialog);
                            displayedTradeItems.Add(tradeItemView);
                        }
                    }
                }
            }
        }
    }
}
