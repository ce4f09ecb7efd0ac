/*
 * Shows one marketplace listing: seller avatar, weapon-and-skin title, market-formatted price and
 * an action button labeled Buy or Cancel. SetupSaleRequest stores the offer and the caller's
 * callbacks, refreshes the UI, then rebinds the action and inspect buttons. The action button
 * passes the same offer either to the buy callback or, for the player's own listing, to the cancel
 * callback. The seller avatar loads in a coroutine through UnifiedImageCache. loadedAvatarUrl
 * remembers the last requested URL, so a repeated setup skips the reload and a late download can
 * tell whether it is still wanted.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Collections;
using System;
using TallaFen.TS.Items;
using TallaFen.TS.Gameplay;
using TallaFen.TS.UI;

namespace TallaFen.TS.Trading
{
    public class SaleRequest : MonoBehaviour
    {
        [Header("References")]
        public Image sellerIconImage;
        public Text itemNameText;
        public Text priceText;
        public Button actionButton; // Покупка товара или отмена своего лота
        public Text actionButtonText;
        public Button inspectButton; // Кнопка для осмотра товара

        /// <summary>
        /// Null until SetupSaleRequest runs; until then UpdateUI does nothing and ListingId reports
        /// 0.
        /// </summary>
        private SellerOffer currentOffer;
        private Action<SellerOffer> onBuyClickedCallback;
        private Action<SellerOffer> onCancelClickedCallback;
        /// <summary>
        /// Chooses both the button label and which callback a click calls.
        /// </summary>
        private bool isOwnListing = false;
        /// <summary>
        /// URL of the last avatar load that was started, or null when the offer has no avatar.
        /// </summary>
        private string loadedAvatarUrl;

        public int ListingId => currentOffer != null ? currentOffer.listingId : 0;

        /// <summary>
        /// isOwn switches the button to cancel mode. If onCancelClicked is left null, pressing
        /// Cancel does nothing.
        /// </summary>
        public void SetupSaleRequest(SellerOffer offer, Action<SellerOffer> onBuyClicked, bool isOwn = false, Action<SellerOffer> onCancelClicked = null)
        {
            currentOffer = offer;
            onBuyClickedCallback = onBuyClicked;
            onCancelClickedCallback = onCancelClicked;
            isOwnListing = isOwn;
            UpdateUI();
            
            if (actionButton != null)
            {
                // Listeners are cleared first so that a reused row fires its callback once and
                // only for the current offer.
                actionButton.onClick.RemoveAllListeners();
                actionButton.onClick.AddListener(OnActionButtonClicked);
            }
            
            if (inspectButton != null)
            {
                inspectButton.onClick.RemoveAllListeners();
                inspectButton.onClick.AddListener(OnInspectButtonClicked);
            }
        }

        private void UpdateUI()
        {
            if (currentOffer == null)
                return;

            if (sellerIconImage != null)
            {
                if (!string.IsNullOrEmpty(currentOffer.sellerAvatarUrl))
                {
                    // The same URL as the last setup starts no new download, whether the earlier
                    // one has finished or not.
                    if (loadedAvatarUrl != currentOffer.sellerAvatarUrl)
                    {
                        loadedAvatarUrl = currentOffer.sellerAvatarUrl;
                        StartCoroutine(LoadSellerAvatar(currentOffer.sellerAvatarUrl));
                    }
                }
                else
                {
                    // Forgetting the URL makes any later avatar load again and makes an earlier
                    // download still in flight discard its result.
                    loadedAvatarUrl = null;
                    sellerIconImage.sprite = null;
                }
            }

            if (itemNameText != null)
            {
                // 📝 Вычисляем название из Item ID
                // Format: WeaponName "SkinName"
                Skin skin = null;
                // The id is checked at both ends before it is used as an index into the skins
                // array.
                if (Inventory.instance != null && Inventory.instance.skins != null && 
                    currentOffer.itemId >= 0 && currentOffer.itemId < Inventory.instance.skins.Length)
                {
                    skin = Inventory.instance.skins[currentOffer.itemId];
                }

                // When no local skin is found, the server-supplied itemDisplayName is shown, or
                // Unknown Item if it is null.
                if (skin != null)
                {
                    string weaponName = "Unknown";
                    if (GameManager.instance != null && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
                    {
                        weaponName = GameManager.instance.AllGameWeapons[skin.weapoID].WeaponName;
                    }
                    
                    itemNameText.text = weaponName + " \"" + skin.name + "\"";
                }
                else
                {
                    // Фоллбек на значение от сервера если не найдено локально
                    itemNameText.text = currentOffer.itemDisplayName ?? "Unknown Item";
                }
            }

            if (priceText != null)
            {
                priceText.text = GoldMoney.FormatMarket(currentOffer.price);
            }

            if (actionButtonText != null)
            {
                // The labels are Russian source strings passed through GameLocalization.Translate.
                actionButtonText.text = isOwnListing ? GameLocalization.Translate("Отменить") : GameLocalization.Translate("Купить");
            }
        }





        private IEnumerator LoadSellerAvatar(string url)
        {
            if (string.IsNullOrEmpty(url))
                yield break;
            
            // The avatar_ prefix is passed to both the cache lookup and the download.
            if (UnifiedImageCache.TryGetSprite(url, out Sprite cachedSprite, "avatar_"))
            {
                if (sellerIconImage != null)
                {
                    sellerIconImage.sprite = cachedSprite;
                    Debug.Log($"[SaleRequest] ✅ Аватар загружен из кеша: {url}");
                }
                yield break;
            }
            
            Texture2D tex = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", (t) => tex = t);
            
            // loadedAvatarUrl == url drops a download that finished after the row was set up with
            // a different URL, so a reused row keeps the newer seller's image.
            if (tex != null && sellerIconImage != null && loadedAvatarUrl == url)
            {
                sellerIconImage.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.one * 0.5f);
            }
        }

        private void OnActionButtonClicked()
        {
            // In both branches the callback receives the stored offer unchanged.
            if (isOwnListing)
            {
                Debug.Log($"[SaleRequest] Отмена выставления товара (ID={currentOffer.listingId})");
                onCancelClickedCallback?.Invoke(currentOffer);
            }
            else
            {
                onBuyClickedCallback?.Invoke(currentOffer);
            }
        }

        private void OnInspectButtonClicked()
        {
            if (currentOffer == null)
                return;
            
            // The inspect view is opened with the item id only; price and listing are not passed
            // to it.
            Debug.Log($"[SaleRequest] 🔍 Осмотреть товар: {currentOffer.itemDisplayName} (Item ID: {currentOffer.itemId}, Price: {currentOffer.price})");

            // Используем новую систему Inspect!
            TallaFen.TS.UI.InspectController.ShowSkin(currentOffer.itemId);
            
            Debug.Log($"[SaleRequest] ✅ Запущен осмотр товара ID={currentOffer.itemId}");
        }
    }

    /// <summary>
    /// Serializable plain data for one listing row; SaleRequest reads only some of these fields.
    /// </summary>
    [Serializable]
    public class SellerOffer
    {
        public int listingId;
        public int sellerId;
        public string sellerAvatarUrl;
        public int itemId;
        public string itemDisplayName;
        public int price;
        public int quantity;
        public string collectionName;
        public string collectionIconUrl;
        public long listingTime;
    }
}
