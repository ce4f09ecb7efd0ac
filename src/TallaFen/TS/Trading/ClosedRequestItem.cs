/*
 * Fills one row of a trade-history list with a completed sale or a completed purchase. Each
 * Populate method first clears the partner name and avatar. It then fills the icon, rarity color,
 * weapon-and-skin title, date and signed price at once from the Inventory and GameManager
 * singletons. Last, it passes the partner id to a Display method that starts a coroutine. That
 * coroutine requests the user record from the server and writes the nickname; if a profile image
 * is given, it starts a second coroutine that fills the avatar from UnifiedImageCache or a
 * download. So the partner name and avatar appear later than the rest of the row.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.Networking;
using TallaFen.TS.Items;
using TallaFen.TS.Gameplay;

namespace TallaFen.TS.Trading
{
    public class ClosedRequestItem : MonoBehaviour
    {
        [Header("UI Элементы")]
        public Image previewImage;   // IMG_Skin_Model
        /// <summary>
        /// Tinted only when the skin is found in Inventory.instance.skins; otherwise it keeps
        /// whatever color it already had.
        /// </summary>
        public Image colorPanel;     // GoldSample (цвет редкости)
        public Text nameText;        // Skin_Name
        /// <summary>
        /// Written as day.month.year hours:minutes from bought_at, or as Unknown date when parsing
        /// fails.
        /// </summary>
        public Text dateText;        // Skin_Date (дата и время покупки/продажи)
        /// <summary>
        /// A sale shows the seller payout with a leading +, and a purchase shows the price paid
        /// with a leading -.
        /// </summary>
        public Text priceText;       // Сумма сделки
        /// <summary>
        /// ResetPartnerUI makes it fully transparent. Setting a sprite makes it opaque again, and a
        /// failed download leaves it as an opaque gray block with no sprite.
        /// </summary>
        public Image partnerAvatar;  // Аватар партнера (покупатель или продавец)
        public Text partnerName;     // Имя партнера (покупатель или продавец)

        /// <summary>
        /// Base endpoint for user lookups. LoadAndDisplayUserInfo appends ?user_id=&lt;id&gt; and
        /// reads the reply as JSON shaped like UserInfoResponse.
        /// </summary>
        private string getUserInfoUrl = "https://game-server.example/TS/get_user_info.php";

        /// <summary>
        /// Заполняет UI элемент данными из истории продаж
        /// </summary>
        public void PopulateSaleData(SalesHistoryItem saleItem)
        {
            // A null record leaves the row as it was, without even the partner reset below.
            if (saleItem == null)
            {
                Debug.LogError("[ClosedRequestItem] ❌ SalesHistoryItem is null!");
                return;
            }

            // Сброс партнерского UI для нового товара
            ResetPartnerUI();

            // 🎨 Отображаем превью скина
            if (Inventory.instance != null && saleItem.item_id < Inventory.instance.skins.Length)
            {
                // item_id is used directly as an index into the local skins array, so server item
                // ids must match array positions.
                Skin skin = Inventory.instance.skins[saleItem.item_id];
                
                if (previewImage != null && skin != null && skin.icon != null)
                {
                    previewImage.sprite = skin.icon;
                }

                // 🎨 Устанавливаем цвет по редкости
                if (colorPanel != null && skin != null)
                {
                    colorPanel.color = GetRarityColor(skin.rarity);
                }

                // 📝 Устанавливаем название в формате: WeaponName "SkinName"
                if (nameText != null && skin != null)
                {
                    // Falls back to Unknown when GameManager is missing or weapoID is past the end
                    // of AllGameWeapons. For example, weapon Rifle with skin Ember gives Rifle
                    // "Ember", and an out-of-range weapon gives Unknown "Ember".
                    string weaponName = "Unknown";
                    if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
                    {
                        weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                    }
                    
                    nameText.text = weaponName + " \"" + skin.name + "\"";
                }
            }

            // 📅 Дата (покупки/продажи)
            if (dateText != null)
            {
                try
                {
                    // DateTime.Parse uses the current culture and throws on null or unrecognized
                    // text; the catch turns every such failure into Unknown date.
                    System.DateTime dt = System.DateTime.Parse(saleItem.bought_at);
                    dateText.text = dt.ToString("dd.MM.yyyy HH:mm");
                }
                catch
                {
                    dateText.text = "Unknown date";
                }
            }

            // 💰 Цена продавца. Для новых закрытых лотов используем уже сохранённый
            // seller_payout; старые записи считаем по текущей установленной комиссии.
            if (priceText != null)
            {
                // A stored seller_payout of zero or less counts as absent and is recomputed from
                // price_per_unit by GoldMoney.CalcSellerPayoutCents; any positive stored value is
                // shown as is.
                int payout = saleItem.seller_payout > 0
                    ? saleItem.seller_payout
                    : GoldMoney.CalcSellerPayoutCents(saleItem.price_per_unit);
                priceText.text = "+" + GoldMoney.Format(payout) + " G";
            }

            // 👤 Загружаем информацию о покупателе
            Debug.Log($"[ClosedRequestItem] 📋 PopulateSaleData: item_id={saleItem.item_id}, buyer_id={saleItem.buyer_id}");
            // Starts the asynchronous buyer lookup, so the name and avatar fill in after this
            // method has returned.
            DisplayBuyerInfo(saleItem.buyer_id);

            Debug.Log($"[ClosedRequestItem] ✅ Заполнены данные продажи: {saleItem.item_id}, Покупатель ID: {saleItem.buyer_id}");
        }

        /// <summary>
        /// Заполняет UI элемент данными из истории покупок
        /// </summary>
        public void PopulatePurchaseData(PurchaseHistoryItem purchaseItem)
        {
            // Works like PopulateSaleData; only the signed price and the partner role differ.
            if (purchaseItem == null)
            {
                Debug.LogError("[ClosedRequestItem] ❌ PurchaseHistoryItem is null!");
                return;
            }

            // Сброс партнерского UI для нового товара
            ResetPartnerUI();

            // 🎨 Отображаем превью скина
            if (Inventory.instance != null && purchaseItem.item_id < Inventory.instance.skins.Length)
            {
                Skin skin = Inventory.instance.skins[purchaseItem.item_id];
                
                if (previewImage != null && skin != null && skin.icon != null)
                {
                    previewImage.sprite = skin.icon;
                }

                // 🎨 Устанавливаем цвет по редкости
                if (colorPanel != null && skin != null)
                {
                    colorPanel.color = GetRarityColor(skin.rarity);
                }

                // 📝 Устанавливаем название в формате: WeaponName "SkinName"
                if (nameText != null && skin != null)
                {
                    string weaponName = "Unknown";
                    if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
                    {
                        weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                    }
                    
                    nameText.text = weaponName + " \"" + skin.name + "\"";
                }
            }

            // 📅 Дата (покупки/продажи)
            if (dateText != null)
            {
                try
                {
                    System.DateTime dt = System.DateTime.Parse(purchaseItem.bought_at);
                    dateText.text = dt.ToString("dd.MM.yyyy HH:mm");
                }
                catch
                {
                    dateText.text = "Unknown date";
                }
            }

            // 💰 Цена ("Старый прайс") с префиксом "-"
            if (priceText != null)
            {
                // A purchase shows the full price_per_unit with no commission step, unlike a sale,
                // which shows the payout.
                priceText.text = "-" + GoldMoney.Format(purchaseItem.price_per_unit) + " G";
            }

            // 👤 Загружаем информацию о продавце
            Debug.Log($"[ClosedRequestItem] 📋 PopulatePurchaseData: item_id={purchaseItem.item_id}, seller_id={purchaseItem.seller_id}");
            // For a purchase, the partner shown is the seller.
            DisplaySellerInfo(purchaseItem.seller_id);

            Debug.Log($"[ClosedRequestItem] ✅ Заполнены данные покупки: {purchaseItem.item_id}, Продавец ID: {purchaseItem.seller_id}");
        }

        /// <summary>
        /// Отображает информацию о покупателе
        /// </summary>
        private void DisplayBuyerInfo(int buyerId)
        {
            // An id of zero or less sends no request. The name becomes Unknown Buyer, and the
            // avatar stays hidden from the reset.
            if (buyerId <= 0)
            {
                Debug.LogWarning($"[ClosedRequestItem] ⚠️ DisplayBuyerInfo: некорректный buyerId={buyerId}");
                if (partnerName != null)
                {
                    partnerName.text = "Unknown Buyer";
                }
                return;
            }

            Debug.Log($"[ClosedRequestItem] 👤 DisplayBuyerInfo: loading info for buyerId={buyerId}");
            // Загружаем информацию о покупателе по ID
            StartCoroutine(LoadAndDisplayUserInfo(buyerId, true));
        }

        /// <summary>
        /// Отображает информацию о продавце
        /// </summary>
        private void DisplaySellerInfo(int sellerId)
        {
            // Same guard as DisplayBuyerInfo, with the label Unknown Seller.
            if (sellerId <= 0)
            {
                Debug.LogWarning($"[ClosedRequestItem] ⚠️ DisplaySellerInfo: некорректный sellerId={sellerId}");
                if (partnerName != null)
                {
                    partnerName.text = "Unknown Seller";
                }
                return;
            }

            Debug.Log($"[ClosedRequestItem] 👤 DisplaySellerInfo: loading info for sellerId={sellerId}");
            // Загружаем информацию о продавце по ID
            StartCoroutine(LoadAndDisplayUserInfo(sellerId, false));
        }

        /// <summary>
        /// Загружает информацию о пользователе с сервера и отображает её
        /// </summary>
        private IEnumerator LoadAndDisplayUserInfo(int userId, bool isBuyer)
        {
            // userId is an int, so the query string needs no escaping.
            string url = $"{getUserInfoUrl}?user_id={userId}";
            Debug.Log($"[ClosedRequestItem] 🔄 Загрузка информации пользователя: userId={userId}, URL={url}");
            
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                // Suspends until the request completes. If the GameObject is disabled or
                // destroyed, Unity stops the coroutine here and the partner fields keep their
                // reset state.
                yield return www.SendWebRequest();

                // Connection, HTTP and data-processing failures all go to the else branch, which
                // shows Player #id.
                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        string response = www.downloadHandler.text;
                        Debug.Log($"[ClosedRequestItem] 📨 Получен ответ: {response}");

                        // 🧹 Очищаем BOM, если есть
                        if (!string.IsNullOrEmpty(response) && response[0] == '\uFEFF')
                        {
                            response = response.Substring(1);
                        }

                        // Парсим JSON ответ
                        UserInfoResponse userInfoResponse = JsonUtility.FromJson<UserInfoResponse>(response);
                        
                        // Only status exactly equal to success, with a user object, counts as
                        // valid; anything else shows Player #id.
                        if (userInfoResponse != null && userInfoResponse.status == "success" && userInfoResponse.user != null)
                        {
                            Debug.Log($"[ClosedRequestItem] ✅ Информация пользователя получена: nickname={userInfoResponse.user.nickname}, image={userInfoResponse.user.profile_image}");

                            // ✅ Устанавливаем имя
                            if (partnerName != null)
                            {
                                // A null nickname falls back to Player #id, while an empty string
                                // is shown empty. For example, user 17 with no nickname shows
                                // Player #17.
                                partnerName.text = userInfoResponse.user.nickname ?? $"Player #{userId}";
                                Debug.Log($"[ClosedRequestItem] ✅ Установлен ник: {partnerName.text}");
                            }

                            // ✅ Загружаем аватар если он есть, передавая avatar_version.
                            if (!string.IsNullOrEmpty(userInfoResponse.user.profile_image))
                            {
                                Debug.Log($"[ClosedRequestItem] 🖼️ Начинаю загрузку аватара: {userInfoResponse.user.profile_image} (версия {userInfoResponse.user.avatar_version})");
                                // Starts a second coroutine on this same object, so the avatar
                                // arrives after the name has been set.
                                StartCoroutine(LoadUserAvatar(userId, userInfoResponse.user.profile_image, userInfoResponse.user.avatar_version));
                            }
                            else
                            {
                                // The avatar then stays transparent from ResetPartnerUI.
                                Debug.LogWarning($"[ClosedRequestItem] ⚠️ profile_image пуста для пользователя {userId}");
                            }
                        }
                        else
                        {
                            Debug.LogWarning($"[ClosedRequestItem] ⚠️ Некорректный ответ сервера: status={userInfoResponse?.status}, user={userInfoResponse?.user}");
                            // Показываем ID как резерв
                            if (partnerName != null)
                            {
                                partnerName.text = $"Player #{userId}";
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Malformed JSON thrown by JsonUtility lands here and shows the Player #id
                        // fallback.
                        Debug.LogError($"[ClosedRequestItem] ❌ Ошибка парсинга информации пользователя: {e.Message}");
                        if (partnerName != null)
                        {
                            partnerName.text = $"Player #{userId}";
                        }
                    }
                }
                else
                {
                    // responseCode is 0 when no HTTP response was received at all, for example on
                    // a connection failure.
                    Debug.LogWarning($"[ClosedRequestItem] ⚠️ Ошибка загрузки информации пользователя (код {www.responseCode}): {www.error}");
                    // Показываем ID как резерв
                    if (partnerName != null)
                    {
                        partnerName.text = $"Player #{userId}";
                    }
                }
            }
        }

        /// <summary>
        /// Сбрасывает установки оформления партнера (аватар и ник)
        /// </summary>
        private void ResetPartnerUI()
        {
            // Runs at the start of each Populate so that a reused row never shows the previous
            // partner while the new lookup is pending.
            if (partnerName != null)
            {
                partnerName.text = "";
            }
            
            if (partnerAvatar != null)
            {
                partnerAvatar.sprite = null;
                Color c = partnerAvatar.color;
                c.a = 0f; // Скрываем аватар пока не загрузится новый
                partnerAvatar.color = c;
            }
        }

        /// <summary>
        /// Загружает аватар пользователя по URL
        /// </summary>
        private IEnumerator LoadUserAvatar(int partnerUserId, string profileImageUrl, int avatarVersion = 0)
        {
            // Leaves the avatar unchanged, still transparent from the reset, if the Image is
            // unassigned or there is no URL.
            if (partnerAvatar == null || string.IsNullOrEmpty(profileImageUrl))
            {
                Debug.LogWarning($"[ClosedRequestItem] ⚠️ LoadUserAvatar: partnerAvatar={partnerAvatar}, url={profileImageUrl}");
                yield break;
            }

            // 🔍 Шаг 1: Сначала пытаемся взять аватар из кеша.
            if (UnifiedImageCache.TryGetAvatarSprite(partnerUserId, avatarVersion, profileImageUrl, out Sprite cachedSprite))
            {
                // A cache hit is applied in the same frame and restores the full opacity that
                // ResetPartnerUI removed.
                partnerAvatar.sprite = cachedSprite;
                Color c = partnerAvatar.color;
                c.a = 1f;
                partnerAvatar.color = c;
                yield break;
            }

            // 📥 Шаг 2: Загружаем с сервера через кеш аватаров.
            Texture2D tex = null;
            // The callback stores the texture in tex. After the yield, tex stays null if nothing
            // usable came back.
            yield return UnifiedImageCache.DownloadAvatarCoroutine(partnerUserId, avatarVersion,
                profileImageUrl, (t) => tex = t);

            // On failure the Image becomes opaque mid-gray with no sprite, so a plain gray block
            // replaces the hidden avatar.
            if (tex != null)
            {
                // Each download makes a new Sprite covering the whole texture with a centered
                // pivot.
                Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                partnerAvatar.sprite = sprite;
                Color c = partnerAvatar.color;
                c.a = 1f;
                partnerAvatar.color = c;
            }
            else if (partnerAvatar != null)
            {
                // Если аватар не загружен, ставим серый фоллбек
                partnerAvatar.color = new Color(0.5f, 0.5f, 0.5f);
            }
        }

        /// <summary>
        /// Определяет цвет по редкости
        /// </summary>
        private Color GetRarityColor(Rarity rarity)
        {
            // Delegates to RarityColors.For.
            return RarityColors.For(rarity);
        }
    }
}
