/*
 * Keeps the marketplace trade-log feed and the trade dialog's seller-offer list in step with
 * incoming trade-log JSON, and runs the purchase-confirmation flow. A trade-log event is parsed,
 * deduplicated by action and listing id, spawned as the newest entry at the top of the container,
 * and the list is trimmed to MaxTradeLogs. A placeholder object is shown only after the container
 * holds no entries and tradeLogTtlSeconds of unscaled time have passed since the last activity.
 * That timing uses a shared activity timestamp and a single tracked idle coroutine. Sale-request
 * rows and the sellerOffersPaged list are added to or pruned by listing id, with an empty view
 * swapped in when rows run out. A purchase goes from an offer's buy button through a local-balance
 * dialog to a server funds check, and only then to the listing check and buy.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Trading;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TallaFen.TS.Items {
    public partial class InventoryController : MonoBehaviour {
        /// <summary>
        /// True when the object is the same object that either prefab field refers to, so a
        /// template placed inside the container is never counted or destroyed. Null gives false.
        /// </summary>
        private bool IsTradeLogUiTemplate(GameObject go) {
            if (go == null) {
                return false;
            }

            return go == tradeLogPrefab || go == tradeLogsEmptyPrefab;
        }

        /// <summary>
        /// Resets the feed and sets the entry lifetime back to 4 seconds. The placeholder is only
        /// hidden, not destroyed, so EnsureTradeLogsEmptyVisible can reuse it later.
        /// </summary>
        private void ClearTradeLogs() {
            displayedTradeLogs.Clear();
            recentTradeLogKeys.Clear();
            tradeLogTtlSeconds = 4f;
            CancelTradeLogsEmptyIdleSchedule();
            ClearTradeLogContainer(tradeLogsContainer);
            SetTradeLogsEmptyActive(active: false);
        }

        /// <summary>
        /// Destroys only children that carry a TradeLogEntry and skips templates and the
        /// placeholder. Unity's Object.Destroy takes effect at the end of the frame, so destroyed
        /// entries still show up in CountTradeLogEntriesInContainer until then.
        /// </summary>
        private void ClearTradeLogContainer(Transform container) {
            if (container == null) {
                return;
            }

            for (int i = container.childCount - 1; i >= 0; i--) {
                GameObject gameObject = container.GetChild(i).gameObject;
                if (IsTradeLogUiTemplate(gameObject)) {
                    continue;
                }

                if (tradeLogsEmptyInstance != null && gameObject == tradeLogsEmptyInstance) {
                    continue;
                }

                if (gameObject.GetComponent<TradeLogEntry>() != null) {
                    Object.Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// Complements ClearTradeLogContainer: it removes every child that is not an entry, a
        /// template or the placeholder. This runs before the placeholder is shown, so the
        /// placeholder is the only non-entry object left visible.
        /// </summary>
        private void PurgeStrayTradeLogUiChildren() {
            if (tradeLogsContainer == null) {
                return;
            }

            for (int i = tradeLogsContainer.childCount - 1; i >= 0; i--) {
                GameObject gameObject = tradeLogsContainer.GetChild(i).gameObject;
                bool isArchiveEntry = gameObject.GetComponent<TradeLogEntry>() != null;
                if (isArchiveEntry) {
                    continue;
                }

                if (IsTradeLogUiTemplate(gameObject)) {
                    continue;
                }

                if (tradeLogsEmptyInstance != null && gameObject == tradeLogsEmptyInstance) {
                    continue;
                }

                Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Does nothing until the placeholder has been created for the first time.
        /// </summary>
        private void SetTradeLogsEmptyActive(bool active) {
            if (tradeLogsEmptyInstance != null) {
                tradeLogsEmptyInstance.SetActive(active);
            }
        }

        /// <summary>
        /// Needs both the container and the empty prefab. If any entry remains, it only hides the
        /// placeholder. Otherwise it clears stray children and shows the placeholder.
        /// </summary>
        private void EnsureTradeLogsEmptyVisible() {
            if (tradeLogsContainer == null || tradeLogsEmptyPrefab == null) {
                return;
            }

            int entryCount = CountTradeLogEntriesInContainer(tradeLogsContainer);
            if (entryCount > 0) {
                SetTradeLogsEmptyActive(active: false);
                return;
            }

            PurgeStrayTradeLogUiChildren();

            // The placeholder is created lazily on first need and gets the same container layout
            // that entries use.
            if (tradeLogsEmptyInstance == null) {
                tradeLogsEmptyInstance = Object.Instantiate(tradeLogsEmptyPrefab, tradeLogsContainer);
                ApplyTradeLogContainerLayout(tradeLogsEmptyInstance.GetComponent<RectTransform>());
                tradeLogsEmptyInstance.transform.SetAsLastSibling();
            }

            tradeLogsEmptyInstance.SetActive(value: true);
            // Moved to the last sibling on every show, because new entries are inserted as the
            // first sibling.
            tradeLogsEmptyInstance.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Counts children that carry a TradeLogEntry, leaving out templates and the placeholder. A
        /// null container counts as 0.
        /// </summary>
        private int CountTradeLogEntriesInContainer(Transform container) {
            if (container == null) {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < container.childCount; i++) {
                GameObject gameObject = container.GetChild(i).gameObject;
                if (IsTradeLogUiTemplate(gameObject)) {
                    continue;
                }

                if (tradeLogsEmptyInstance != null && gameObject == tradeLogsEmptyInstance) {
                    continue;
                }

                if (gameObject.GetComponent<TradeLogEntry>() != null) {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Chooses the placeholder state. It is hidden while entries exist and shown at once if the
        /// lifetime has already passed since the last activity; otherwise showing is deferred.
        /// Example: TTL 4, last activity at 10.0, now 12.5, so 2.5 &lt; 4 and the idle routine is
        /// scheduled.
        /// </summary>
        private void RefreshTradeLogsEmptyStates() {
            bool hasEntries = CountTradeLogEntriesInContainer(tradeLogsContainer) > 0;
            if (hasEntries) {
                SetTradeLogsEmptyActive(active: false);
                return;
            }

            bool alreadyIdleLongEnough = Time.unscaledTime - lastTradeLogActivityTime >= tradeLogTtlSeconds;
            if (alreadyIdleLongEnough) {
                EnsureTradeLogsEmptyVisible();
                return;
            }

            ScheduleTradeLogsEmptyWhenIdle();
        }

        /// <summary>
        /// Called on every spawn. It restarts the idle clock and cancels any pending placeholder
        /// show, so the placeholder cannot appear over a fresh entry.
        /// </summary>
        private void MarkTradeLogActivity() {
            lastTradeLogActivityTime = Time.unscaledTime;
            SetTradeLogsEmptyActive(active: false);
            CancelTradeLogsEmptyIdleSchedule();
        }

        /// <summary>
        /// Clearing the field matters because ScheduleTradeLogsEmptyWhenIdle and the routine itself
        /// use it to tell whether a show is pending.
        /// </summary>
        private void CancelTradeLogsEmptyIdleSchedule() {
            if (tradeLogsEmptyIdleCoroutine == null) {
                return;
            }

            CoroutineHost.StopCoroutine(tradeLogsEmptyIdleCoroutine);
            tradeLogsEmptyIdleCoroutine = null;
        }

        /// <summary>
        /// Only one idle routine is tracked at a time; any earlier one is stopped before the new
        /// one starts.
        /// </summary>
        private void ScheduleTradeLogsEmptyWhenIdle() {
            CancelTradeLogsEmptyIdleSchedule();
            tradeLogsEmptyIdleCoroutine = StartInventoryCoroutine(TradeLogsEmptyWhenIdleRoutine());
        }

        /// <summary>
        /// Polls every frame until no entries are counted, which also waits out entries destroyed
        /// earlier in the frame. It then waits out the rest of the lifetime in realtime and checks
        /// the count again before showing the placeholder. Example: TTL 4, last activity at 10.0,
        /// entries gone at 12.5, so it waits 1.5 s.
        /// </summary>
        private IEnumerator TradeLogsEmptyWhenIdleRoutine() {
            while (CountTradeLogEntriesInContainer(tradeLogsContainer) > 0) {
                yield return null;
            }

            float elapsedSinceActivity = Time.unscaledTime - lastTradeLogActivityTime;
            float secondsUntilIdle = tradeLogTtlSeconds - elapsedSinceActivity;
            // If the lifetime has already passed, there is no wait and the placeholder is shown in
            // the same step.
            if (secondsUntilIdle > 0f) {
                yield return new WaitForSecondsRealtime(secondsUntilIdle);
            }

            if (CountTradeLogEntriesInContainer(tradeLogsContainer) == 0) {
                EnsureTradeLogsEmptyVisible();
            }

            tradeLogsEmptyIdleCoroutine = null;
        }

        /// <summary>
        /// Registered as each entry's onExpired handler in SpawnTradeLogEntry. The list entry is
        /// dropped, and the idle routine waits until the container count reaches zero before
        /// showing the placeholder.
        /// </summary>
        private void OnTradeLogEntryExpired(TradeLogEntry entry) {
            displayedTradeLogs.Remove(entry);
            ScheduleTradeLogsEmptyWhenIdle();
        }

        /// <summary>
        /// Returns true for a repeat of the same action on the same listing while its key is held,
        /// e.g. a second buy event for listing 42 within TTL+1 seconds of the first. Listing ids of
        /// zero or below are never deduplicated.
        /// </summary>
        private bool ShouldSkipTradeLog(string action, int listingId) {
            if (listingId <= 0) {
                return false;
            }

            string key = $"{action}:{listingId}";
            if (recentTradeLogKeys.Contains(key)) {
                return true;
            }

            recentTradeLogKeys.Add(key);
            StartInventoryCoroutine(ExpireTradeLogKey(key));
            return false;
        }

        /// <summary>
        /// The key is held for the lifetime plus one second, using the lifetime read when the wait
        /// starts. WaitForSeconds counts scaled game time, so this wait stops while Time.timeScale
        /// is zero.
        /// </summary>
        private IEnumerator ExpireTradeLogKey(string key) {
            yield return new WaitForSeconds(tradeLogTtlSeconds + 1f);
            recentTradeLogKeys.Remove(key);
        }

        /// <summary>
        /// Returns null if the container or prefab is missing, or if the prefab has no
        /// TradeLogEntry. The newest entry becomes the first sibling and index 0 of
        /// displayedTradeLogs, so both stay ordered newest-first.
        /// </summary>
        private TradeLogEntry SpawnTradeLogEntry() {
            if (tradeLogsContainer == null || tradeLogPrefab == null) {
                return null;
            }

            // Activity is marked before instantiating so the placeholder is hidden and any pending
            // show is cancelled.
            MarkTradeLogActivity();

            GameObject entryObject = Object.Instantiate(tradeLogPrefab, tradeLogsContainer, false);
            entryObject.SetActive(value: true);

            TradeLogEntry entry = entryObject.GetComponent<TradeLogEntry>();
            if (entry == null) {
                Object.Destroy(entryObject);
                // MarkTradeLogActivity has cancelled any pending show, so one is scheduled again
                // to keep the placeholder logic running after a failed spawn.
                ScheduleTradeLogsEmptyWhenIdle();
                return null;
            }

            entry.ApplyContainerLayout(tradeLogLayoutSource);
            entryObject.transform.SetAsFirstSibling();

            RectTransform containerRect = tradeLogsContainer as RectTransform;
            if (containerRect != null) {
                // Rebuilding the layout immediately places the new entry correctly in this frame
                // instead of waiting for the next layout pass.
                LayoutRebuilder.ForceRebuildLayoutImmediate(containerRect);
            }

            displayedTradeLogs.Insert(0, entry);
            // Assignment replaces any handler the prefab's component already held.
            entry.onExpired = OnTradeLogEntryExpired;
            return entry;
        }

        /// <summary>
        /// The list is newest-first, so its last element is the oldest. Entries are removed from
        /// the end until the count is at most MaxTradeLogs; for example, with a maximum of 5 and 6
        /// entries, only index 5 is destroyed.
        /// </summary>
        private void TrimTradeLogList() {
            while (displayedTradeLogs.Count > MaxTradeLogs) {
                int lastIndex = displayedTradeLogs.Count - 1;
                TradeLogEntry oldest = displayedTradeLogs[lastIndex];
                displayedTradeLogs.RemoveAt(lastIndex);
                if (oldest != null) {
                    Object.Destroy(oldest.gameObject);
                }
            }
        }

        /// <summary>
        /// The duplicate check runs before spawning, so a skipped event neither marks activity nor
        /// hides the placeholder. tradeLogTtlSeconds is passed as the entry's lifetime, and the
        /// list is trimmed after setup.
        /// </summary>
        private void AppendTradeLogBuyEntry(int listingId, string buyerNickname, string buyerAvatarUrl,
            string sellerNickname, string sellerAvatarUrl, int priceCents) {
            if (ShouldSkipTradeLog("buy", listingId)) {
                return;
            }

            TradeLogEntry entry = SpawnTradeLogEntry();
            if (entry == null) {
                return;
            }

            entry.SetupBuy(buyerNickname, buyerAvatarUrl, sellerNickname, sellerAvatarUrl, priceCents,
                tradeLogTtlSeconds);
            TrimTradeLogList();
        }

        /// <summary>
        /// Same flow as the buy entry, with only seller details.
        /// </summary>
        private void AppendTradeLogCancelEntry(int listingId, string sellerNickname, string sellerAvatarUrl) {
            if (ShouldSkipTradeLog("cancel", listingId)) {
                return;
            }

            TradeLogEntry entry = SpawnTradeLogEntry();
            if (entry == null) {
                return;
            }

            entry.SetupCancel(sellerNickname, sellerAvatarUrl, tradeLogTtlSeconds);
            TrimTradeLogList();
        }

        /// <summary>
        /// Same flow as the buy entry, with seller details and a price.
        /// </summary>
        private void AppendTradeLogCreateEntry(int listingId, string sellerNickname, string sellerAvatarUrl,
            int priceCents) {
            if (ShouldSkipTradeLog("create", listingId)) {
                return;
            }

            TradeLogEntry entry = SpawnTradeLogEntry();
            if (entry == null) {
                return;
            }

            entry.SetupCreate(sellerNickname, sellerAvatarUrl, priceCents, tradeLogTtlSeconds);
            TrimTradeLogList();
        }

        /// <summary>
        /// Maps server item id 1 to 0 and leaves every other id unchanged; for example, 1 becomes 0
        /// and 7 stays 7.
        /// </summary>
        private static int NormalizeClientMarketItemId(int serverItemId) {
            return serverItemId == 1 ? 0 : serverItemId;
        }

        /// <summary>
        /// Missing fields get defaults: action becomes empty, listingId and price become 0,
        /// nicknames become "Unknown" and avatar URLs become empty. Any action other than buy,
        /// cancel or create is ignored. A present field that cannot convert to int throws from
        /// Value&lt;int&gt;.
        /// </summary>
        private void AppendTradeLogFromWs(JObject tradeLog) {
            if (tradeLog == null) {
                return;
            }

            string action = tradeLog["action"]?.ToString() ?? string.Empty;
            int listingId = tradeLog["listingId"] != null
                ? tradeLog["listingId"].Value<int>()
                : 0;

            if (action == "buy") {
                string buyerNickname = tradeLog["buyerNickname"]?.ToString() ?? "Unknown";
                string buyerAvatarUrl = tradeLog["buyerAvatarUrl"]?.ToString() ?? string.Empty;
                string sellerNickname = tradeLog["sellerNickname"]?.ToString() ?? "Unknown";
                string sellerAvatarUrl = tradeLog["sellerAvatarUrl"]?.ToString() ?? string.Empty;
                int price = tradeLog["price"] != null ? tradeLog["price"].Value<int>() : 0;
                AppendTradeLogBuyEntry(listingId, buyerNickname, buyerAvatarUrl, sellerNickname, sellerAvatarUrl,
                    price);
                return;
            }

            if (action == "cancel") {
                string sellerNickname = tradeLog["sellerNickname"]?.ToString() ?? "Unknown";
                string sellerAvatarUrl = tradeLog["sellerAvatarUrl"]?.ToString() ?? string.Empty;
                AppendTradeLogCancelEntry(listingId, sellerNickname, sellerAvatarUrl);
                return;
            }

            if (action == "create") {
                string sellerNickname = tradeLog["sellerNickname"]?.ToString() ?? "Unknown";
                string sellerAvatarUrl = tradeLog["sellerAvatarUrl"]?.ToString() ?? string.Empty;
                int price = tradeLog["price"] != null ? tradeLog["price"].Value<int>() : 0;
                AppendTradeLogCreateEntry(listingId, sellerNickname, sellerAvatarUrl, price);
            }
        }

        /// <summary>
        /// Ids of zero or below are ignored. At most one row and one paged offer are removed, each
        /// searched from the end. The empty view appears only when no rows remain and the total
        /// from the last meta update is zero; this method does not decrement that stored total.
        /// </summary>
        private void RemoveSaleRequestByListingId(int listingId) {
            if (listingId <= 0) {
                return;
            }

            for (int i = displayedSaleRequests.Count - 1; i >= 0; i--) {
                SaleRequest request = displayedSaleRequests[i];
                if (request == null || request.ListingId != listingId) {
                    continue;
                }

                displayedSaleRequests.RemoveAt(i);
                // The row's GameObject is destroyed, so nothing else should hold on to the removed
                // SaleRequest.
                Destroy(request.gameObject);
                break;
            }

            for (int i = sellerOffersPaged.Count - 1; i >= 0; i--) {
                if (sellerOffersPaged[i] != null && sellerOffersPaged[i].listingId == listingId) {
                    sellerOffersPaged.RemoveAt(i);
                    break;
                }
            }

            RemoveEmptyViewFromContainer(saleRequestsContainer);

            // Any old empty view was removed just above, so at most one remains after
            // ShowSellerOffersEmptyView.
            if (displayedSaleRequests.Count == 0 && sellerOffersTotalCount == 0) {
                ShowSellerOffersEmptyView();
            }
        }

        /// <summary>
        /// Runs only while a trade dialog item is open and the listing id is positive. A listing
        /// already shown as a row is skipped. The offer's itemId comes from the open dialog item,
        /// not from the log, and quantity is fixed at 1.
        /// </summary>
        private void AppendSaleRequestFromTradeLog(JObject tradeLog) {
            if (saleRequestsContainer == null || saleRequestPrefab == null || tradeLog == null ||
                currentTradeDialogItem == null) {
                return;
            }

            int listingId = tradeLog["listingId"] != null ? tradeLog["listingId"].Value<int>() : 0;
            if (listingId <= 0) {
                return;
            }

            foreach (SaleRequest existing in displayedSaleRequests) {
                if (existing != null && existing.ListingId == listingId) {
                    return;
                }
            }

            // The empty view is removed before the row is added, so the two are never shown
            // together.
            RemoveEmptyViewFromContainer(saleRequestsContainer);

            SellerOffer offer = new SellerOffer();
            offer.listingId = listingId;
            offer.sellerId = tradeLog["sellerId"] != null ? tradeLog["sellerId"].Value<int>() : 0;
            offer.sellerAvatarUrl = tradeLog["sellerAvatarUrl"]?.ToString() ?? string.Empty;
            offer.itemId = currentTradeDialogItem.itemId;
            offer.price = tradeLog["price"] != null ? tradeLog["price"].Value<int>() : 0;
            offer.quantity = 1;

            GameObject rowObject = Instantiate(saleRequestPrefab, saleRequestsContainer);
            SaleRequest row = rowObject.GetComponent<SaleRequest>();
            // If the prefab has no SaleRequest, the new object is destroyed and nothing is
            // recorded in either list.
            if (row == null) {
                Destroy(rowObject);
                return;
            }

            // Marks the row as the viewer's own when the seller id matches the profile's user id.
            bool isOwn = offer.sellerId == ProfileManager.instance.userId;
            row.SetupSaleRequest(offer, OnSellerOfferBuyClicked, isOwn, OnSellerOfferCancelClicked);
            displayedSaleRequests.Add(row);
            sellerOffersPaged.Add(offer);
        }

        /// <summary>
        /// Empty views are found by name prefix, because Unity names instances after their prefab
        /// plus a "(Clone)" suffix. Every child whose name starts with the prefab name is
        /// destroyed.
        /// </summary>
        private void RemoveEmptyViewFromContainer(Transform container) {
            if (container == null || UI.Menu.Instance.emptyViewPrefab == null) {
                return;
            }

            string emptyPrefabPrefix = UI.Menu.Instance.emptyViewPrefab.name;
            for (int i = container.childCount - 1; i >= 0; i--) {
                Transform child = container.GetChild(i);
                if (child == null || !child.name.StartsWith(emptyPrefabPrefix)) {
                    continue;
                }

                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Does nothing while any row exists. Any earlier empty view is removed first, so only one
        /// stays, and its first Text child gets the translated message.
        /// </summary>
        private void ShowSellerOffersEmptyView() {
            if (saleRequestsContainer == null || UI.Menu.Instance.emptyViewPrefab == null) {
                return;
            }

            if (displayedSaleRequests.Count > 0) {
                return;
            }

            RemoveEmptyViewFromContainer(saleRequestsContainer);

            GameObject emptyObject = Instantiate(UI.Menu.Instance.emptyViewPrefab, saleRequestsContainer);
            Text emptyLabel = emptyObject.GetComponentInChildren<Text>();
            if (emptyLabel != null) {
                emptyLabel.text = GameLocalization.Translate("НЕТ ПРЕДЛОЖЕНИЙ\nОЖИДАЮЩИХ АКТИВНЫЕ ПРЕДЛОЖЕНИЯ");
            }
        }

        /// <summary>
        /// Stores the server totals and updates the matching item tile and the dialog price. A
        /// positive minPrice becomes the price. Price is set to 0 only when there are no offers at
        /// all, so minPrice 0 with, say, 3 offers leaves the current price unchanged.
        /// </summary>
        private void UpdateSellerOffersMetaUI(int totalCount, int minPrice) {
            sellerOffersTotalCount = totalCount;
            sellerOffersMinPrice = minPrice;

            if (currentTradeDialogItem != null) {
                TradeItemView tradeItemView =
                    displayedTradeItems.Find(t => t.ItemData.itemId == currentTradeDialogItem.itemId);
                if (tradeItemView != null) {
                    tradeItemView.SetSellerCount(totalCount);

                    if (minPrice > 0) {
                        tradeItemView.UpdatePrice(minPrice);
                        currentTradeDialogItem.price = minPrice;
                        UpdateTradeDialogPrice();
                    }
                    else if (totalCount == 0) {
                        tradeItemView.UpdatePrice(0);
                        currentTradeDialogItem.price = 0;
                        UpdateTradeDialogPrice();
                    }
                }
            }

            if (tradeDialogOffersCountText != null) {
                // The header shows either the no-offers text or the count followed by the offers
                // label.
                tradeDialogOffersCountText.text = totalCount == 0
                    ? "НЕТ ПРЕДЛОЖЕНИЙ"
                    : $"{totalCount} ПРЕДЛОЖЕНИЙ";
            }
        }

        /// <summary>
        /// Asks for the first page with limit 1, only to read the totals. A network failure, a
        /// parse exception or a non-success status ends the routine silently without touching the
        /// UI.
        /// </summary>
        private IEnumerator RefreshSellerOffersMetaOnly(TradeItemData item) {
            if (item == null || item.itemId < 0) {
                yield break;
            }

            string legacyUrl = $"{loadSellerOffersUrl}?item_id={item.itemId}&offset=0&limit=1";
            using (UnityWebRequest www = CreateMarketApiRequest(legacyUrl, "GET", null)) {
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success) {
                    yield break;
                }

                string responseText = www.downloadHandler.text;
                // A leading U+FEFF byte order mark is stripped before JsonUtility parses the text.
                if (!string.IsNullOrEmpty(responseText) && responseText[0] == '\uFEFF') {
                    responseText = responseText.Substring(1);
                }

                SellerOffersResponse resp;
                try {
                    resp = JsonUtility.FromJson<SellerOffersResponse>(responseText);
                } catch {
                    yield break;
                }

                if (resp == null || resp.status != "success") {
                    yield break;
                }

                UpdateSellerOffersMetaUI(GetOffersTotalCount(resp), resp.minPrice);
                // The empty view is shown only when the server reports zero offers and no rows are
                // displayed locally.
                if (GetOffersTotalCount(resp) == 0 && displayedSaleRequests.Count == 0) {
                    ShowSellerOffersEmptyView();
                }
            }
        }

        /// <summary>
        /// Only logs the current dialog price; it changes no UI.
        /// </summary>
        private void UpdateTradeDialogPrice() {
            if (currentTradeDialogItem == null) {
                return;
            }

            if (currentTradeDialogItem.price > 0) {
                Debug.Log($"[Marketplace] 💰 Цена товара в диалоге: {currentTradeDialogItem.price} золота");
            }
            else {
                Debug.Log($"[Marketplace] ⚠️ Товар НЕ В ПРОДАЖЕ");
            }
        }

        /// <summary>
        /// The offer is stored in pendingPurchaseOffer because OnPurchaseConfirmed reads it from
        /// there when the dialog's order button is clicked.
        /// </summary>
        private void OnSellerOfferBuyClicked(SellerOffer offer) {
            if (offer == null) {
                Debug.LogError("[Marketplace] Попытка купить null предложение!");
                return;
            }

            Debug.Log(
                $"[Marketplace] 🛒 Открываем диалог подтверждения покупки {offer.itemDisplayName} (Цена: {offer.price})");
            pendingPurchaseOffer = offer;
            OpenPurchaseConfirmationDialog(offer);
        }

        /// <summary>
        /// The skin is looked up only when offer.itemId is a valid index into the inventory skins.
        /// Without a skin, the preview and rarity colour are left as they were and the name falls
        /// back to the offer's display name.
        /// </summary>
        private void OpenPurchaseConfirmationDialog(SellerOffer offer) {
            if (offer == null) {
                return;
            }

            Skin skin = null;
            if (Inventory.instance != null && Inventory.instance.skins != null && offer.itemId >= 0 &&
                offer.itemId < Inventory.instance.skins.Length) {
                skin = Inventory.instance.skins[offer.itemId];
            }

            if (purchasePreviewImage != null && skin != null) {
                purchasePreviewImage.sprite = skin.icon;
            }

            if (purchaseColorPanel != null && skin != null) {
                Color rarityColor = GetRarityColor(skin.rarity);
                purchaseColorPanel.color = rarityColor;
                Debug.Log($"[Marketplace] 🎨 Установлен градиент редкости: {skin.rarity}");
            }

            if (purchaseNameText != null && skin != null) {
                string weaponName = "Unknown";
                if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length) {
                    weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                }

                purchaseNameText.text = weaponName + " \"" + skin.name + "\"";
            }
            else if (purchaseNameText != null) {
                purchaseNameText.text = offer.itemDisplayName ?? "Unknown Item";
            }

            if (purchaseTotalAmountText != null) {
                purchaseTotalAmountText.text = GoldMoney.FormatMarket(offer.price);
            }

            Inventory inv = Inventory.instance;
            // This is a local check against the inventory balance, and it is false when there is
            // no inventory. It only sets the warning text and whether the button can be clicked;
            // the server check runs again after confirmation.
            bool hasEnough = inv != null && GoldMoney.HasEnoughGoldForMarket(inv.money, offer.price);
            if (purchaseNotEnoughFundsText != null) {
                if (hasEnough) {
                    purchaseNotEnoughFundsText.gameObject.SetActive(false);
                }
                else {
                    purchaseNotEnoughFundsText.gameObject.SetActive(true);
                    purchaseNotEnoughFundsText.text = GameLocalization.Translate("Недостаточно средств (Требуется: " +
                        GoldMoney.FormatMarket(offer.price) + ", У вас: " +
                        GoldMoney.FormatBalance(inv?.money ?? 0) + ")");
                    Debug.LogWarning(
                        $"[Marketplace] ❌ Недостаточно золота! Требуется: {offer.price} коп.");
                }
            }

            if (purchaseOrderButton != null) {
                purchaseOrderButton.interactable = hasEnough;
            }

            if (purchaseOrderButton != null) {
                // Listeners are cleared before each one is added, so opening the dialog again does
                // not stack handlers.
                purchaseOrderButton.onClick.RemoveAllListeners();
                purchaseOrderButton.onClick.AddListener(OnPurchaseConfirmed);
            }

            if (purchaseCloseButton != null) {
                purchaseCloseButton.onClick.RemoveAllListeners();
                purchaseCloseButton.onClick.AddListener(ClosePurchaseConfirmationDialog);
            }

            if (createPurchaseBySaleController != null) {
                createPurchaseBySaleController.SetActive(true);
                Debug.Log("[Marketplace] ✅ Диалог подтверждения покупки открыт");
            }
        }

        /// <summary>
        /// Clearing the pending offer means a later confirm click only logs an error.
        /// </summary>
        private void ClosePurchaseConfirmationDialog() {
            if (createPurchaseBySaleController != null) {
                createPurchaseBySaleController.SetActive(false);
            }

            pendingPurchaseOffer = null;
            Debug.Log("[Marketplace] Диалог подтверждения закрыт");
        }

        /// <summary>
        /// The coroutine receives the offer at the time of the click, so closing the dialog during
        /// the flow does not change which offer is bought.
        /// </summary>
        private void OnPurchaseConfirmed() {
            if (pendingPurchaseOffer == null) {
                Debug.LogError("[Marketplace] Попытка купить null предложение!");
                return;
            }

            StartInventoryCoroutine(ValidateFundsAndBuyFlow(pendingPurchaseOffer));
        }

        /// <summary>
        /// Shows the wait overlay, disables the order button and waits for a server funds check in
        /// gold. The callback only sets local flags. The button is re-enabled and the overlay
        /// hidden when the check does not report back, returns an error or reports too little.
        /// Otherwise the flow waits for the listing check and buy.
        /// </summary>
        private IEnumerator ValidateFundsAndBuyFlow(SellerOffer offer) {
            if (offer == null) {
                yield break;
            }

            ShowWaitOverlay();
            if (purchaseOrderButton != null) {
                purchaseOrderButton.interactable = false;
            }

            bool checkCompleted = false;
            bool hasEnoughFunds = false;
            int currentAmount = 0;
            string checkError = null;
            yield return StartInventoryCoroutine(CheckFundsViaWebSocketCoroutine(offer.price, "gold",
                (bool ok, int amount, string error) => {
                    hasEnoughFunds = ok;
                    currentAmount = amount;
                    checkError = error;
                    checkCompleted = true;
                }));

            // Reached when the check coroutine finished without calling the callback.
            if (!checkCompleted) {
                if (purchaseOrderButton != null) {
                    purchaseOrderButton.interactable = true;
                }

                HideWaitOverlay();
                yield break;
            }

            if (!string.IsNullOrEmpty(checkError)) {
                Debug.LogWarning("[Marketplace] ⚠️ Проверка баланса через WS не удалась: " + checkError);
                if (purchaseOrderButton != null) {
                    purchaseOrderButton.interactable = true;
                }

                HideWaitOverlay();
                yield break;
            }

            // The warning shows the balance reported by the server, not the local inventory
            // amount.
            if (!hasEnoughFunds) {
                if (purchaseNotEnoughFundsText != null) {
                    purchaseNotEnoughFundsText.gameObject.SetActive(true);
                    purchaseNotEnoughFundsText.text = GameLocalization.Translate("Недостаточно средств (Требуется: " +
                        GoldMoney.FormatMarket(offer.price) + ", У вас: " +
                        GoldMoney.FormatBalance(currentAmount) + ")");
                }

                Debug.LogWarning(
                    $"[Marketplace] ❌ Недостаточно золота по серверу: нужно {offer.price}, есть {currentAmount}");
                if (purchaseOrderButton != null) {
                    purchaseOrderButton.interactable = true;
                }

                HideWaitOverlay();
                yield break;
            }

            // On this path the order button is not re-enabled here; only the overlay is hidden
            // after the buy routine ends.
            yield return StartInventoryCoroutine(CheckListingAvailabilityAndBuy(offer));
            HideWaitOverlay();
        }
    }
}
