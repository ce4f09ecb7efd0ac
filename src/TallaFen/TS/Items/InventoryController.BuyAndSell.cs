/*
 * Runs the marketplace buy and sell flows for the inventory controller and keeps the inventory and
 * market UI in step with them. A funds check goes over the game transport and is matched to its
 * reply by request id. Availability checks, purchases, cancellations and new listings go through
 * HTTP requests built by CreateMarketApiRequest. After each, the code reloads the inventory, the
 * seller offers or the market lists. OnWsMarketChanged applies server market_changed pushes to the
 * open trade dialog, the trade log, the pop-up notifications and the cached seller lists. Every
 * coroutine starts through StartInventoryCoroutine, so it still runs when this object is inactive.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Rendering;
using TMPro;
using TallaFen.TS.Trading;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using TallaFen.TS.Accounts;


namespace TallaFen.TS.Items {
public partial class InventoryController : MonoBehaviour
{
    /// <summary>
    /// Reports through the callback as (hasEnough, currentAmount, error). The error is null only
    /// when the server answered with status "success", and then hasEnough false means not enough
    /// funds rather than a failed check. Every path invokes the callback exactly once before the
    /// coroutine ends.
    /// </summary>
    private IEnumerator CheckFundsViaWebSocketCoroutine(int requiredAmount, string currency, System.Action<bool, int, string> callback)
    {
        UdpGameTransport testServer = Menu.Instance.testServer;
        // The request cannot be sent without a transport that is ready, so the check fails at once
        // instead of waiting for the timeouts below.
        if (testServer == null || !testServer.IsReadyToSend)
        {
            callback?.Invoke(false, 0, "WebSocket not ready");
            yield break;
        }
        
        // Получаем userId
        var profileManager = ProfileManager.instance;
        // A missing profile manager gives 0, which the next check rejects together with negative
        // ids.
        int userId = profileManager != null ? profileManager.userId : 0;
        
        if (userId <= 0) 
        {
            callback?.Invoke(false, 0, "Invalid user id");
            yield break;
        }
        
        // The user id and the current tick count together make the id unique per request, for
        // example "market_42_638400000000000000", so two checks running at once do not take each
        // other's replies.
        string requestId = $"market_{userId}_{System.DateTime.UtcNow.Ticks}";
        
        // These locals are captured by the reply handler and the send callback below. The
        // coroutine then polls them once per frame instead of blocking.
        JObject responsePayload = null;
        bool responseArrived = false;
        bool sendCompleted = false;
        bool sendSuccess = false;
        
        // Паттерн A: сопоставление ответа по requestId — позволяет параллельные проверки
        pendingMarketFundsChecks[requestId] = (JObject payload) =>
        {
            // The handler only stores the payload and raises the flag. All parsing happens in the
            // coroutine after the wait loop.
            responsePayload = payload;
            responseArrived = true;
        };
        
        // Формируем WebSocket запрос
        JObject checkRequest = new JObject
        {
            ["type"] = "market_check_funds",
            ["userId"] = userId,
            ["currency"] = currency,
            ["amount"] = requiredAmount,
            ["requestId"] = requestId
        };
        // The session token is added to the message before it is sent.
        SessionManager.AddTokenToJObject(checkRequest);
        
        // The send callback reports only whether the message went out, not the server's answer.
        // The answer comes through the pending handler.
        testServer.SendServerMessage(checkRequest, (bool success) =>
        {
            sendSuccess = success;
            sendCompleted = true;
        });
        
        // Ждём отправки (timeout 1.5s)
        float sendStart = Time.time;
        // Waits one frame at a time for up to 1.5 seconds of Time.time. That is scaled time, so a
        // changed timeScale stretches or shrinks the wait.
        while (!sendCompleted && (Time.time - sendStart < 1.5f))
        {
            yield return null;
        }
        
        // A timed-out send and a failed send are treated the same way. The pending entry is
        // removed so that a late reply finds no handler for this request.
        if (!sendCompleted || !sendSuccess)
        {
            pendingMarketFundsChecks.Remove(requestId);
            callback?.Invoke(false, 0, "Failed to send funds check");
            yield break;
        }
        
        // Ждём ответ (timeout 5s)
        float waitStart = Time.time;
        // Waits for the reply for up to 5 seconds of scaled game time, measured from the moment
        // the send completed.
        while (!responseArrived && (Time.time - waitStart < 5f))
        {
            yield return null;
        }
        
        if (!responseArrived)
        {
            // The handler is removed on timeout for the same reason as after a failed send.
            pendingMarketFundsChecks.Remove(requestId);
            callback?.Invoke(false, 0, "Funds check timeout");
            yield break;
        }
        
        // Обработка ответа
        string status = responsePayload?["status"]?.ToString();
        
        // A missing payload or a missing status also counts as failure. The server's message is
        // passed on when present, otherwise a default text.
        if (status != "success")
        {
            string message = responsePayload?["message"]?.ToString() ?? "Funds check failed";
            callback?.Invoke(false, 0, message);
            yield break;
        }
        
        // Парсим результат
        bool hasEnough = responsePayload["hasEnough"]?.Value<bool>() == true;
        int currentAmount = responsePayload["currentAmount"]?.Value<int>() ?? 0;
        
        callback?.Invoke(hasEnough, currentAmount, null);
    }
    
    /// Проверка доступности лота перед покупкой
    private IEnumerator CheckListingAvailabilityAndBuy(SellerOffer offer)
    {
        Debug.Log($"[Marketplace] 🔍 Проверяем доступность выставления ID={offer.listingId}");

        // Posts the listing id to the availability endpoint. The purchase starts only if the reply
        // parses, has status "success" and has isAvailable set. The confirmation dialog closes on
        // every outcome, whether the item is bought, unavailable or the network fails.
        string url = checkListingAvailabilityUrl;
        string method = "POST";
        JObject payload = new JObject { ["listing_id"] = offer.listingId };
        // The using block disposes the request once the response has been handled.
        using (UnityWebRequest www = CreateMarketApiRequest(url, method, payload))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string responseText = www.downloadHandler.text;
                Debug.Log($"[Marketplace] Ответ проверки доступности: {responseText}");

                CheckListingResponse response = null;
                bool parseSuccess = false;
                try
                {
                    // A parse exception is caught and leaves parseSuccess false, which sends the
                    // flow to the unavailable branch.
                    response = JsonUtility.FromJson<CheckListingResponse>(responseText);
                    parseSuccess = true;
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[Marketplace] Ошибка при парсинге ответа проверки доступности: {ex.Message}");
                    parseSuccess = false;
                }

                if (parseSuccess && response != null && response.status == "success" && response.isAvailable)
                {
                    Debug.Log("[Marketplace] ✅ Товар доступен! Делаем покупку...");
                    ClosePurchaseConfirmationDialog();
                    // The dialog is closed before the purchase starts. This coroutine waits for
                    // the buy coroutine, so it finishes only after the purchase flow does.
                    yield return StartInventoryCoroutine(BuyMarketplaceItemCoroutine(offer));
                }
                else
                {
                    Debug.LogWarning("[Marketplace] ❌ Товар недоступен (уже куплен/отменен)!");
                    Debug.Log($"[Marketplace] Сообщение: {response?.message ?? "Unknown error"}");
                    ClosePurchaseConfirmationDialog();
                    Debug.LogWarning($"[Marketplace] ⚠️ {response?.message ?? "Этот товар уже куплен или отменен"}");
                    
                }
            }
            else
            {
                Debug.LogError($"[Marketplace] ❌ Ошибка сети при проверке доступности: {www.error}");
                
                // A network failure only logs and closes the dialog. Nothing is retried.
                ClosePurchaseConfirmationDialog();
            }
        }
    }

    /// Покупка товара на маркетплейсе
    private IEnumerator BuyMarketplaceItemCoroutine(SellerOffer offer)
    {
        // Buys exactly one unit of the listing. On success it reloads the inventory from the
        // server first, then redraws the inventory and restarts the market list load. If the trade
        // dialog is open, it also updates the sale rows and appends a trade log entry.
        string url = buyMarketplaceItemUrl;
        string method = "POST";
        JObject payload = new JObject { ["listing_id"] = offer.listingId, ["quantity"] = 1 };
        using (UnityWebRequest www = CreateMarketApiRequest(url, method, payload))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string responseText = www.downloadHandler.text;
                // Drops a leading byte-order mark so the JSON text starts at its first brace
                // before JsonUtility parses it.
                if (!string.IsNullOrEmpty(responseText) && responseText[0] == '\uFEFF')
                {
                    responseText = responseText.Substring(1);
                }
                
                BuyMarketplaceResponse response = null;
                try
                {
                    // If parsing throws, response stays null. Only the error above is logged, and
                    // neither result branch runs.
                    response = JsonUtility.FromJson<BuyMarketplaceResponse>(responseText);
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[Marketplace] Ошибка парсинга ответа: {ex.Message}");
                }

                if (response != null && response.status == "success")
                {
                    Debug.Log($"[Marketplace] ✅ Товар успешно куплен: {offer.itemDisplayName}");
                    
                    // Обновляем инвентарь игрока с сервера
                    if (Inventory.instance != null)
                    {
                        // force reloads even if data is cached, and clearFirst false keeps the
                        // current entries while loading. The display update below waits for this
                        // load, so it shows the bought skin.
                        yield return StartInventoryCoroutine(Inventory.instance.LoadInventoryFromServerCoroutine_Public(force: true, clearFirst: false));
                    }

                    UpdateInventoryDisplay();
                    // The market list reload is not awaited. It runs alongside the dialog updates
                    // below.
                    StartInventoryCoroutine(LoadAndDisplayMarketplaceItems(true));

                    if (currentTradeDialogItem != null && marketplaceTradeDialog != null && marketplaceTradeDialog.activeSelf)
                    {
                        // The bought listing is removed from the local sale rows before the offer
                        // metadata is refreshed from the server.
                        RemoveSaleRequestByListingId(offer.listingId);
                        yield return StartInventoryCoroutine(RefreshSellerOffersMetaOnly(currentTradeDialogItem));
                        // Each server field is used when it is set and falls back otherwise. For
                        // example, listing_id 0 falls back to offer.listingId, and total_price 0
                        // falls back to offer.price. The buyer nick falls back to the local
                        // nickname, then to "Player". A null buyer avatar becomes an empty string.
                        int tradeListingId = response.listing_id > 0 ? response.listing_id : offer.listingId;
                        string buyerNick = !string.IsNullOrEmpty(response.buyer_nickname) ? response.buyer_nickname : (ProfileManager.instance != null ? ProfileManager.instance.GetNickname() : "Player");
                        string buyerAvatar = response.buyer_avatar_url ?? string.Empty;
                        string sellerNick = !string.IsNullOrEmpty(response.seller_nickname) ? response.seller_nickname : "Unknown";
                        string sellerAvatar = !string.IsNullOrEmpty(response.seller_avatar_url) ? response.seller_avatar_url : offer.sellerAvatarUrl;
                        int tradePrice = response.total_price > 0 ? response.total_price : offer.price;
                        AppendTradeLogBuyEntry(tradeListingId, buyerNick, buyerAvatar, sellerNick, sellerAvatar, tradePrice);
                    }
                    
                    // Обновляем счётчик новых скинов после покупки (новый скин попал в инвентарь)
                    UpdateNewSkinsNotification();
                }
                else if (response != null)
                {
                    Debug.LogError($"[Marketplace] ❌ Ошибка покупки: {response.message}");
                }
            }
            else
            {
                // Fallback-логи на случай отсутствия ResponseHeaders
                string httpVersion = $"HTTP/1.1 {www.responseCode}";
                // The error body also has its byte-order mark stripped, so the logged server text
                // reads cleanly.
                string responseText = www.downloadHandler.text;
                if (!string.IsNullOrEmpty(responseText) && responseText[0] == '\uFEFF')
                {
                    responseText = responseText.Substring(1);
                }
                
                Debug.LogError($"[Marketplace] ❌ Ошибка веб-запроса: {httpVersion} {www.error}");
                
                if (!string.IsNullOrEmpty(responseText))
                {
                    Debug.LogError($"[Marketplace] ❌ Ответ сервера: {responseText}");
                }
            }
        }
    }
    
    // Управление экраном ожидания
    private void ShowWaitOverlay()
    {

        // Shows the wait overlay through PlayerStatusManager. If that instance is absent, nothing
        // happens.
        if (PlayerStatusManager.Instance != null)
        {
            PlayerStatusManager.Instance.ShowWaitOverlay();
        }
    }
    
    /// <summary>
    /// Mirrors ShowWaitOverlay and is likewise a no-op without a PlayerStatusManager.
    /// </summary>
    private void HideWaitOverlay()
    {

        if (PlayerStatusManager.Instance != null)
        {
            PlayerStatusManager.Instance.HideWaitOverlay();
        }
    }

    /// <summary>
    /// Shows a pop-up for a completed trade, but only to the local buyer or seller. It builds the
    /// text from the local skin and weapon tables. A seller also gets a currency reload.
    /// </summary>
    private void TryShowMarketplaceNotificationFromTradeLog(JObject tradeLog, int listingId)
    {
        Menu menu = Menu.Instance;
        // Returns quietly when notifications are off, no view is assigned or the trade log is
        // missing.
        if (!menu.NotificationsEnabled || marketplaceNotificationView == null || tradeLog == null)
        {
            return;
        }

        ProfileManager profileManager = ProfileManager.instance;
        int localUserId = profileManager != null ? profileManager.userId : 0;
        if (localUserId <= 0)
        {
            return;
        }

        int buyerId = tradeLog["buyerId"]?.Value<int>() ?? 0;
        int sellerId = tradeLog["sellerId"]?.Value<int>() ?? 0;
        // A user who is both buyer and seller is treated as the seller in the text chosen below.
        bool isBuyer = buyerId == localUserId;
        bool isSeller = sellerId == localUserId;

        if (!isBuyer && !isSeller)
        {
            return;
        }

        // Suppresses a repeat for the same listing within 2 seconds of unscaled time. Listing ids
        // of 0 or less are never suppressed.
        if (listingId > 0 && listingId == lastMarketplaceNotificationListingId
            && Time.unscaledTime - lastMarketplaceNotificationTime < 2f)
        {
            return;
        }

        // A missing itemId becomes -1 before normalizing. An index outside the skins array leaves
        // skinData null and the names "Unknown".
        int itemId = NormalizeClientMarketItemId(tradeLog["itemId"]?.Value<int>() ?? -1);
        int price = tradeLog["price"]?.Value<int>() ?? 0;
        // When the log has no sellerPayout, the payout is computed from the price with
        // GoldMoney.CalcSellerPayoutCents.
        int sellerPayout = tradeLog["sellerPayout"]?.Value<int>() ?? GoldMoney.CalcSellerPayoutCents(price);

        Skin skinData = null;
        if (Inventory.instance != null && Inventory.instance.skins != null && itemId >= 0 && itemId < Inventory.instance.skins.Length)
        {
            skinData = Inventory.instance.skins[itemId];
        }

        string weaponName = "Unknown";
        // The weapon name is looked up only if weapoID is a valid index into AllGameWeapons.
        if (skinData != null && GameManager.instance != null && skinData.weapoID >= 0 && skinData.weapoID < GameManager.instance.AllGameWeapons.Length)
        {
            weaponName = GameManager.instance.AllGameWeapons[skinData.weapoID].WeaponName;
        }

        string skinName = skinData != null ? skinData.name : "Unknown";
        // Produces text like Weapon "Skin", with quotes around the skin name.
        string displayName = weaponName + " \"" + skinName + "\"";
        Color rarityColor = skinData != null ? GetRarityColor(skinData.rarity) : Color.white;
        Sprite skinIcon = skinData != null ? skinData.icon : null;

        string title;
        string valueText;

        // The buyer sees the full price as a minus amount. The seller sees the payout as a plus
        // amount under the buyer's nick, or under "Игрок" if the nick is missing.
        if (!isSeller)
        {
            title = "Вы купили";
            valueText = "-" + GoldMoney.FormatMarket(price) + " G";
        }
        else
        {
            string buyerName = tradeLog["buyerNickname"]?.ToString();
            if (string.IsNullOrEmpty(buyerName))
            {
                buyerName = "Игрок";
            }

            title = buyerName + " купил";
            valueText = "+" + GoldMoney.FormatMarket(sellerPayout) + " G";
        }

        // The listing and the time are recorded before the view is shown, so the dedupe check
        // above applies to the next event.
        lastMarketplaceNotificationListingId = listingId;
        lastMarketplaceNotificationTime = Time.unscaledTime;
        marketplaceNotificationView.Show(displayName, rarityColor, title, valueText, skinIcon);

        if (isSeller)
        {
            // Only the seller's balance changes from this sale, so only the seller reloads
            // currency from the server.
            StartInventoryCoroutine(RefreshSellerBalanceAfterSale());
        }
    }

    private IEnumerator RefreshSellerBalanceAfterSale()
    {
        // Does nothing without an inventory. Otherwise it waits until the currency load finishes.
        if (Inventory.instance == null)
        {
            yield break;
        }

        yield return StartInventoryCoroutine(Inventory.instance.LoadCurrencyFromServer());
    }

    // Обработка нажатия на кнопку отмены выставления
    private void OnSellerOfferCancelClicked(SellerOffer offer)
    {
        // A null offer is logged and ignored, so no request is sent.
        if (offer == null)
        {
            Debug.LogError("[Marketplace] Попытка отменить null предложение!");
            return;
        }

        Debug.Log($"[Marketplace] ❌ Отмена выставления товара (ID={offer.listingId})");
        // The seller id passed on is the local profile's userId.
        StartInventoryCoroutine(CancelMarketListingCoroutine(offer.listingId, ProfileManager.instance.userId));
    }

    // Отмена выставления товара на маркетплейсе
    private IEnumerator CancelMarketListingCoroutine(int listingId, int sellerId)
    {
        // Posts the cancellation. On success it puts the skin back into the local inventory, marks
        // it new and redraws the inventory. When the trade dialog item is set, it then reloads the
        // seller offers.
        string url = cancelListingUrl;
        string method = "POST";
        JObject payload = new JObject { ["listing_id"] = listingId };
        using (UnityWebRequest www = CreateMarketApiRequest(url, method, payload))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string responseText = www.downloadHandler.text;
                // Strips a leading byte-order mark, the same way the purchase handler does.
                if (!string.IsNullOrEmpty(responseText) && responseText[0] == '\uFEFF')
                {
                    responseText = responseText.Substring(1);
                }
                
                MarketResponse response = null;
                try
                {
                    response = JsonUtility.FromJson<MarketResponse>(responseText);
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[Marketplace] Ошибка парсинга ответа: {ex.Message}");
                }

                if (response != null && response.status == "success")
                {
                    Debug.Log("[Marketplace] ✅ Выставление успешно отменено!");
                    
                    // Пытаемся получить уникальный instance_id из ответа
                    int cancelledInstanceId = -1;
                    try
                    {
                        // Парсим JSON для поиска поля instance_id
                        var regex = System.Text.RegularExpressions.Regex.Match(responseText, @"""instance_id""\s*:\s*(\d+)");
                        if (regex.Success)
                        {
                            cancelledInstanceId = int.Parse(regex.Groups[1].Value);
                            Debug.Log($"[Marketplace] 🔍 Извлечен instance_id: {cancelledInstanceId}");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogWarning($"[Marketplace] Не удалось получить instance_id: {ex.Message}");
                    }
                    
                    // Возвращаем скин обратно в инвентарь игрока
                    if (cancelledInstanceId > 0 && currentTradeDialogItem != null)
                    {
                        Debug.Log($"[Marketplace] 🔄 Восстанавливаем скин (instance_id={cancelledInstanceId}) в инвентаре...");
                        
                        // Находим оригинальный скин в Inventory
                        Skin originalSkin = null;
                        if (Inventory.instance != null && Inventory.instance.skins != null)
                        {
                            int itemId = currentTradeDialogItem.itemId;
                            if (itemId >= 0 && itemId < Inventory.instance.skins.Length)
                            {
                                originalSkin = Inventory.instance.skins[itemId];
                            }
                        }

                        // The copy takes every listed field from the template skin and sets
                        // instanceId to the cancelled id.
                        if (originalSkin != null)
                        {
                            // Создаём копию скина с instance_id и добавляем обратно
                            Skin restoredSkin = new Skin
                            {
                                icon = originalSkin.icon,
                                name = originalSkin.name,
                                weapoID = originalSkin.weapoID,
                                skinTexture = originalSkin.skinTexture,
                                normalMap = originalSkin.normalMap,
                                metallicGlossMap = originalSkin.metallicGlossMap,
                                occlusionMap = originalSkin.occlusionMap,
                                autoGeneratePbrMaps = originalSkin.autoGeneratePbrMaps,
                                normalStrength = originalSkin.normalStrength,
                                metallic = originalSkin.metallic,
                                smoothness = originalSkin.smoothness,
                                occlusionStrength = originalSkin.occlusionStrength,
                                worldPrefab = originalSkin.worldPrefab,
                                rarity = originalSkin.rarity,
                                collectionName = originalSkin.collectionName,
                                collectionIcon = originalSkin.collectionIcon,
                                changeModel = originalSkin.changeModel,
                                customModelPrefab = originalSkin.customModelPrefab,
                                canBeSold = originalSkin.canBeSold,
                                id = originalSkin.id,
                                instanceId = cancelledInstanceId // Восстанавливаем оригинальный instance_id
                            };
                            
                            // Creates the dictionary if needed so the insert below cannot fail on
                            // null.
                            if (Inventory.instance.skinsInInventory == null)
                            {
                                Inventory.instance.skinsInInventory = new Dictionary<int, Skin>();
                            }
                            
                            // The indexer overwrites an existing entry with the same instance id
                            // instead of throwing.
                            Inventory.instance.skinsInInventory[cancelledInstanceId] = restoredSkin;
                            
                            Debug.Log($"[Marketplace] ✅ Скин восстановлен в инвентаре!");
                            
                            // ✅ ПОМЕЧАЕМ СКИН КАК НОВЫЙ (возвращён из маркета, фиолетовый оверлей)
                            Inventory.instance.SetNewSkinFlag(cancelledInstanceId);
                            Debug.Log($"[Marketplace] 🆕 Скин помечен как NEW при отмене продажи (instance_id={cancelledInstanceId})");
                            
                            // Обновляем вид инвентаря сразу
                            UpdateInventoryDisplay();
                            Debug.Log($"[Marketplace] 🎨 UI инвентаря обновлён!");
                        }
                        else
                        {
                            Debug.LogWarning($"[Marketplace] ⚠️ Не найден оригинальный скин для восстановления (item_id={currentTradeDialogItem.itemId})");
                        }
                    }
                    
                    // Перезагружаем список товаров продавца
                    if (currentTradeDialogItem != null)
                    {
                        // Waits for a full reset of the seller offers, so the cancelled row
                        // disappears.
                        yield return StartInventoryCoroutine(LoadAndDisplaySellerOffers(currentTradeDialogItem, reset: true));
                    }
                }
                else if (response != null)
                {
                    Debug.LogError($"[Marketplace] ❌ Ошибка отмены: {response.message}");
                }
            }
            else
            {
                Debug.LogError($"[Marketplace] ❌ Ошибка веб-запроса: {www.error}");
            }
        }
    }
    
    // Создание нового предложения на продажу
    public IEnumerator CreateMarketListing(int player_id, int instance_id, string item_name, int price_per_unit, string rarity = "")
    {
        // Only instance_id and price_per_unit go to the server. player_id, item_name and rarity
        // appear only in this log line.
        Debug.Log($"[MARKET] === Создание лота === player:{player_id}, instance_id:{instance_id}, name:{item_name}, price:{price_per_unit}, rarity:{rarity}");

        string url = createListingUrl;
        string method = "POST";
        JObject payload = new JObject { ["instance_id"] = instance_id, ["price_per_unit"] = price_per_unit };
        using (UnityWebRequest www = CreateMarketApiRequest(url, method, payload))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string responseText = www.downloadHandler.text;
                Debug.Log($"[MARKET] Ответ сервера: {responseText}");

                // Unlike the other handlers, this reply has no byte-order mark stripping and no
                // try/catch around parsing.
                CreateListingResponse response = JsonUtility.FromJson<CreateListingResponse>(responseText);

                if (response != null && response.status == "success")
                {
                    Debug.Log($"[MARKET] ✅ Предложение создано! ID: {response.listing_id}");
                    
                    // Удаляем скин из инвентаря игрока
                    if (Inventory.instance != null && Inventory.instance.skinsInInventory.ContainsKey(instance_id))
                    {
                        // An equipped skin is unequipped first. There is a 0.2 second wait between
                        // that and removing it from the dictionary.
                        if (Inventory.instance.IsCurrentEquippedSkin(instance_id))
                        {
                            Debug.Log("[MARKET] 🚫 Скин был применён, снимаем его");
                            Inventory.instance.RemoveEquippedSkinById(instance_id);
                            yield return new WaitForSeconds(0.2f);
                        }
                        // Removal is local only. The server has already taken the item into the
                        // listing.
                        Inventory.instance.skinsInInventory.Remove(instance_id);
                        Debug.Log($"[MARKET] 🗑️ Скин #{instance_id} удалён из инвентаря игрока");
                        UpdateInventoryDisplay();
                    }
                    
                    // Перезагружаем список товаров
                    Debug.Log("[MARKET] 🔄 Перезагружаем список товаров");
                    // The market list reloads with a reset. The open dialog's seller offers reload
                    // only after that load finishes.
                    yield return StartInventoryCoroutine(LoadAndDisplayMarketplaceItems(reset: true));

                    if (currentTradeDialogItem != null && marketplaceTradeDialog != null && marketplaceTradeDialog.activeSelf)
                    {
                        yield return StartInventoryCoroutine(LoadAndDisplaySellerOffers(currentTradeDialogItem, reset: true));
                    }
                }
                else
                {
                    // A null response here prints an empty message.
                    Debug.LogError($"[MARKET] ❌ Ошибка создания: {response?.message}");
                }
            }
            else
            {
                // The raw body and the HTTP code are logged with the error for diagnosis.
                string rawResponse = www.downloadHandler.text;
                Debug.LogError($"[MARKET] ❌ Ошибка сервера: {www.error}");
                Debug.LogError($"[MARKET] HTTP {www.responseCode}: {rawResponse}");
            }
        }
    }
    
    // Загружает новые скины и обновляет UI инвентаря
    public System.Collections.IEnumerator LoadNewSkinsAndUpdateUI()
    {
        // Fetches the active inventory again after the 0.5 second wait, because it may have
        // changed or gone away during the wait.
        var inventory = Inventory.GetActive();
        if (inventory == null) yield break;
        
        yield return new WaitForSeconds(0.5f); // Ждём инициализации
        
        inventory = Inventory.GetActive();
        if (inventory == null) yield break;
        
        Debug.Log("[Menu] 🔄 Загружаем новые скины...");
        // The new-skin flags are loaded before any inventory load or UI update, so the counter
        // below uses them.
        yield return StartInventoryCoroutine(inventory.LoadNewSkinsFlags());
        
        // Если skinsInInventory ещё пуст, загружаем инвентарь
        if (inventory.skinsInInventory.Count == 0)
        {
            // The server load happens only when both the cached skins and the cached cases are
            // empty.
            if (inventory.casesInInventory == null || inventory.casesInInventory.Count == 0)
            {
                Debug.Log("[Menu] 📥 Инвентарь пуст в кеше, загружаем с сервера...");
                yield return StartInventoryCoroutine(inventory.LoadInventoryFromServerCoroutine_Public(force: true, clearFirst: false));
            }
        }

        Debug.Log("[Menu] ✅ Обновляю UI инвентаря и счётчика новых скинов...");
        // The inventory is redrawn and then the new-item counter is refreshed, whether or not a
        // load took place.
        UpdateInventoryDisplay();
        UpdateNewSkinsNotification();
    }

    // Обновление счётчика новых скинов в главном меню
    public void UpdateNewSkinsNotification()
    {
        // Counts the true flags in both the skin and the case dictionaries; for example, 3 new
        // skins and 2 new cases give 5.
        Inventory inventory = Inventory.GetActive();
        if (inventory == null) return;

        int count = 0;
        foreach (var kvp in inventory.newSkinsFlags)
        {
            if (kvp.Value) count++;
        }
        foreach (var kvp in inventory.newCasesFlags)
        {
            if (kvp.Value) count++;
        }

        Menu menu = Menu.Instance;
        // Returns without touching the UI if the count has not changed. When the menu or its text
        // is missing, the cached count is not updated, so a later call still writes the UI.
        if (menu == null || menu.newSkinsNotificationText == null || lastDisplayedNewSkinsCount == count) return;
        lastDisplayedNewSkinsCount = count;

        if (count > 0)
        {
            menu.newSkinsNotificationText.gameObject.SetActive(true);
            // Values above 999 show as "999+"; for example, 1200 displays "999+".
            menu.newSkinsNotificationText.text = count > 999 ? "999+" : count.ToString();

        }
        else
        {
            menu.newSkinsNotificationText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Handles a market_changed push. Missing ids default to -1 and a missing kind to an empty
    /// string. Both values are then used to update the open dialog, the pop-ups and the cached
    /// seller lists.
    /// </summary>
    public void OnWsMarketChanged(JObject data)
    {
        int rawItemId = data["itemId"]?.Value<int>() ?? -1;
        int itemId = NormalizeClientMarketItemId(rawItemId);
        string kind = data["kind"]?.ToString() ?? string.Empty;
        int listingId = data["listingId"]?.Value<int>() ?? -1;
        JObject tradeLog = data["tradeLog"] as JObject;
        // The trade log TTL defaults to 4000 ms and never goes below 1 second; for example, 250 ms
        // gives 1 second and 4000 ms gives 4 seconds.
        int ttlMs = data["tradeLogTtlMs"]?.Value<int>() ?? 4000;
        tradeLogTtlSeconds = Mathf.Max(1f, ttlMs / 1000f);

        Debug.Log($"[Marketplace] 📣 market_changed kind={kind} itemId={itemId} listingId={listingId}");

        // The dialog counts as open only if it is active and has a current item.
        bool dialogOpen = marketplaceTradeDialog != null
            && marketplaceTradeDialog.activeSelf
            && currentTradeDialogItem != null;

        // Если сервер не прислал itemId (rawItemId < 0), обновляем открытое окно всегда
        bool forceWindowUpdate = rawItemId < 0
            || currentTradeDialogItem == null
            || currentTradeDialogItem.itemId == itemId;

        // Лог сделок в открытом окне
        if (tradeLog != null && dialogOpen && forceWindowUpdate)
        {
            // Trade log lines are appended only in the open dialog. The event either carries no
            // itemId or its normalized itemId matches the dialog's item.
            AppendTradeLogFromWs(tradeLog);
        }

        // Общее окно с сообщениями только для участников сделки
        if (kind == "buy" && tradeLog != null)
        {
            // Only buys raise pop-ups. The called method further limits them to the trade's own
            // participants.
            TryShowMarketplaceNotificationFromTradeLog(tradeLog, listingId);
        }

        if (dialogOpen && forceWindowUpdate)
        {
            // For buys and cancellations, the listing row is removed locally when its id is
            // positive. Offer metadata is then refreshed from the server.
            if (kind == "buy" || kind == "cancel_listing")
            {
                if (listingId > 0)
                {
                    RemoveSaleRequestByListingId(listingId);
                }
                StartInventoryCoroutine(RefreshSellerOffersMetaOnly(currentTradeDialogItem));
            }
            else if (kind == "create_listing" && tradeLog != null)
            {
                // A new listing adds a row from the trade log only when a log came with the event.
                AppendSaleRequestFromTradeLog(tradeLog);
                StartInventoryCoroutine(RefreshSellerOffersMetaOnly(currentTradeDialogItem));
            }
        }

        // Обновляем кэш продавцов ТОЛЬКО для конкретного предмета, который изменился (новый TTL)
        if (marketplaceTab != null && marketplaceTab.activeSelf && currentMarketplaceTabIndex == 0)
        {
            // Runs only while the marketplace tab is showing tab index 0. A known itemId refreshes
            // the sellers of that item alone.
            if (rawItemId >= 0)
            {
                // Если точный itemId известен, обновляем ТОЛЬКО его (не загружаем всех!)
                int updatedItemId = itemId;
                foreach (var item in displayedTradeItems)
                {
                    if (item != null && item.ItemData != null && item.ItemData.itemId == updatedItemId)
                    {
                        // Each displayed tile with a matching itemId starts its own seller load.
                        StartInventoryCoroutine(LoadAndCacheSellersForItem(updatedItemId, item));
                    }
                }
            }
            else
            {
                // Если WS прислал itemId=-1 (обновление покупки без привязки к предмету),
                // тогда корректно перезагружаем всех продавцов для обновления списка
                if (displayedTradeItems.Count > 0)
                {
                    // Without an itemId the affected item is unknown, so every displayed item's
                    // sellers are reloaded, and only if any are displayed.
                    StartInventoryCoroutine(LoadAndCacheSellersForAllItems());
                }
            }
        }
    }

    // Корутины запускаются на меню, если объект инвентаря неактивен
    private MonoBehaviour CoroutineHost
    {
        // Unity cannot start a coroutine on an inactive object. In that case the Menu hosts it
        // instead, and this object is the fallback only when no Menu exists.
        get
        {
            if (isActiveAndEnabled && gameObject.activeInHierarchy)
            {
                return this;
            }
            if (Menu.Instance == null)
            {
                return this;
            }
            return Menu.Instance;
        }
    }

    private Coroutine StartInventoryCoroutine(IEnumerator routine)
    {
        // Coroutines started here belong to the host returned above. A Menu-hosted one keeps
        // running when this object is deactivated.
        return CoroutineHost.StartCoroutine(routine);
    }

    public void SetContentVisible(bool visible)
    {
        // Does nothing when no canvas group is assigned.
        if (contentCanvasGroup == null)
        {
            return;
        }

        // Hides the content through alpha and blocks input and raycasts. The object itself stays
        // active, so its coroutines keep running.
        contentCanvasGroup.alpha = visible ? 1f : 0f;
        contentCanvasGroup.interactable = visible;
        contentCanvasGroup.blocksRaycasts = visible;
    }

    public void OnPanelHidden()
    {
        SetContentVisible(false);
    }

    public void OnPanelShown()
    {
        // Localizes the panel and the tab labels before showing it. The inventory is redrawn only
        // if it was marked dirty, and then the scroll is reset to the top.
        GameLocalization.ApplyTo(gameObject);
        LocalizeTabLabels();
        SetContentVisible(true);
        if (inventoryDisplayDirty)
        {
            UpdateInventoryDisplay();
        }
        ScrollCurrentInventorySectionToTopDelayed();
    }

    private void LocalizeTabLabels()
    {
        // Each tab label is passed with its current text, or null when the label is missing.
        GameLocalization.SetLocalizedText(inventoryTabText, inventoryTabText != null ? inventoryTabText.text : null);
        GameLocalization.SetLocalizedText(shopTabText, shopTabText != null ? shopTabText.text : null);
        GameLocalization.SetLocalizedText(marketplaceTabText, marketplaceTabText != null ? marketplaceTabText.text : null);
        GameLocalization.SetLocalizedText(tradesTabText, tradesTabText != null ? tradesTabText.text : null);
        GameLocalization.SetLocalizedText(openRequestsTabText, openRequestsTabText != null ? openRequestsTabText.text : null);
        // The closed-requests label is found once, including inactive children, and kept for later
        // calls.
        if (closedRequestsTabText == null && closedRequestsTab != null)
        {
            closedRequestsTabText = closedRequestsTab.GetComponentInChildren<Text>(true);
        }
        GameLocalization.SetLocalizedText(closedRequestsTabText, closedRequestsTabText != null ? closedRequestsTabText.text : null);
    }
}
}
