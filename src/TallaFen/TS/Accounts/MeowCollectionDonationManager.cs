/*
 * Runs a three-tier paid skin collection panel. It shows each tier's skins, price and purchase
 * state, sends payment requests over the donation connection, reacts to server payment and
 * progress messages, and renders a rotatable 3D preview of the selected tier's first skin into a
 * RawImage. Purchase progress is one per-user count in PlayerPrefs: tier i counts as bought when
 * the count exceeds i, and can be bought only once tier i-1 is bought. SelectTier and the server
 * handlers all lead into UpdateCardsVisuals and UpdateSelectedTierUi, and the latter also rebuilds
 * the preview model. A purchase sets isPaymentProcessing and pendingTierIndex, which stay set
 * until a payment success, failure or error message arrives or the connection wait times out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.Accounts
{
    /// <summary>
    /// Expects exactly three tiers. The component keeps running while panelRoot is hidden, so
    /// per-frame work and event handlers check panelRoot's active state themselves.
    /// </summary>
    public class MeowCollectionDonationManager : MonoBehaviour
    {
        /// <summary>
        /// Yaw limit in degrees either side of the drag start. The two multipliers scale
        /// previewDragSensitivity per axis, so at the default sensitivity one pixel of horizontal
        /// movement turns 0.35 × 0.85 ≈ 0.30 degrees and one pixel of vertical movement tilts 0.175
        /// degrees.
        /// </summary>
        private const float PreviewMaxYaw = 180f;
        private const float PreviewHorizontalSensitivityMultiplier = 0.85f;
        private const float PreviewVerticalSensitivityMultiplier = 0.5f;
        /// <summary>
        /// Widgets for one card. Any of them may be left unassigned, since every use checks for
        /// null.
        /// </summary>
        [Serializable]
        public class TierCardUI
        {
            public Button selectButton;
            public Image arrowBackground;
            public Image lockImage;
        }

        /// <summary>
        /// Inspector data for one tier. skinName and rarityText are only fallbacks, shown when the
        /// skins in skinTemplateIndices can't be resolved from the active inventory. A
        /// priceInRubles or bonusGold at or below zero is replaced by a default at Start.
        /// </summary>
        [Serializable]
        public class MeowTierData
        {
            public string tierName;
            public string skinName;
            public string rarityText;
            public int priceInRubles;
            public int bonusGold;

            /// <summary>
            /// Indices into the active Inventory's skins array. Out-of-range or null entries are
            /// skipped for the text, and only the first index drives the 3D preview.
            /// </summary>
            public int[] skinTemplateIndices;

            public TierCardUI cardUi;
        }

        /// <summary>
        /// Forced back to exactly three entries at Start. The order of this array is the unlock
        /// order, and each index plus one forms that tier's server order type.
        /// </summary>
        public MeowTierData[] tiers = new MeowTierData[3];

        public Text skinNameText;
        public Text rarityText;
        public Text priceText;
        public Button purchaseButton;
        public Text purchaseButtonText;
        public Button backButton;
        public Button openRootPanelButton;
        public GameObject panelRoot;
        public RawImage skinPreviewImage;
        /// <summary>
        /// Degrees per second of idle spin about world up. The spin pauses while the user drags or
        /// while the model eases back to rest.
        /// </summary>
        public float previewRotationSpeed = 35f;
        [SerializeField, Min(0f)]
        private float previewDragSensitivity = 0.35f;
        [SerializeField, Min(0.01f)]
        private float previewReturnDuration = 0.35f;
        [Min(0.1f)]
        public float previewBaseDistance = 2.05f;

        /// <summary>
        /// Entry i is shown once PurchasedTierCount reaches i + 1. The array length is not tied to
        /// tiers.
        /// </summary>
        public GameObject[] purchasedTierPanels = new GameObject[3];
        public GameObject[] promoProgressObjects = new GameObject[3];

        public Sprite lockAvailableSprite;
        public Sprite lockUnavailableSprite;

        /// <summary>
        /// Alpha values on a 0 to 255 scale, divided by 255 when applied. The default 102 gives
        /// about 0.4 opacity on the selected card's arrow.
        /// </summary>
        public int activeArrowAlpha = 102;
        public int inactiveArrowAlpha = 0;

        public bool testModeInEditor = false;

        /// <summary>
        /// Button labels. The waiting text takes the genitive name of the previous tier from
        /// GetPreviousTierNameInGenitive.
        /// </summary>
        private const string DefaultPurchaseButtonText = "Купить набор";
        private const string PurchasedButtonText = "Куплено";
        private const string WaitingButtonTextFormat = "Доступно после {0} набора";

        /// <summary>
        /// Index of the tier whose details are shown. SelectTier only accepts in-range values.
        /// </summary>
        private int selectedTierIndex = 0;
        /// <summary>
        /// True from the start of a payment until a success, failure or error message, or the
        /// connection timeout, clears it. While true the purchase button is disabled and new clicks
        /// are ignored.
        /// </summary>
        private bool isPaymentProcessing = false;
        /// <summary>
        /// Tier whose payment is in flight, or -1. A payment_error without an orderType only resets
        /// state while this is set.
        /// </summary>
        private int pendingTierIndex = -1;

        /// <summary>
        /// Joined with SessionManager.UserId, so each account has its own progress entry; user 42,
        /// for example, reads meow_collection_max_tier_42.
        /// </summary>
        private string prefsKeyPrefix = "meow_collection_max_tier_";
        /// <summary>
        /// Collection identifier sent with both server requests.
        /// </summary>
        private const string CollectionKey = "meow_collection";
        /// <summary>
        /// Stops a second progress request from starting while an earlier one is still waiting for
        /// the connection.
        /// </summary>
        private bool progressRequestInFlight;

        /// <summary>
        /// Prices in rubles from the collection config, keyed by order type such as
        /// meow_collection_tier_2. They take precedence over the inspector prices.
        /// </summary>
        private readonly Dictionary<string, int> serverCollectionPrices = new Dictionary<string, int>();
        private GameObject previewRoot;
        private Camera previewCamera;
        private RenderTexture previewRenderTexture;
        private GameObject currentPreviewModel;
        /// <summary>
        /// Finger id of the touch driving the current drag, or -1 when no touch is tracked.
        /// </summary>
        private int activePreviewTouchId = -1;
        private ReflectionProbe previewReflectionProbe;
        private bool subscribedToGameTypeChanges;
        private bool isDraggingPreview;
        private Vector2 previousPreviewPointer;
        /// <summary>
        /// Drag state. Yaw and pitch are offsets in degrees from previewDragStartRotation. The
        /// return fields hold the offsets at release plus a progress value from 0 to 1, used to
        /// ease those offsets back to zero.
        /// </summary>
        private Quaternion previewDragStartRotation;
        private float previewYaw;
        private float previewPitch;
        private float previewReturnYaw;
        private float previewReturnPitch;
        private float previewReturnProgress;
        private bool returningPreviewToRest;

        /// <summary>
        /// Number of tiers bought, counted from the first: a value of 2 means tiers 0 and 1 are
        /// bought and tier 2 can be bought. Reads default to 0, writes below 0 are stored as 0,
        /// each write saves PlayerPrefs at once, and the key follows the current user id on every
        /// access.
        /// </summary>
        private int PurchasedTierCount
        {
            get
            {
                return PlayerPrefs.GetInt(GetTierProgressPrefsKey(), 0);
            }
            set
            {
                PlayerPrefs.SetInt(GetTierProgressPrefsKey(), Mathf.Max(0, value));
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Unity calls OnEnable before Start, so on the first enable SelectTier and the progress
        /// request first run before the defaults exist and before the preview renderer is built.
        /// Start repeats both once the tier config and buttons are ready. The in-flight flag skips
        /// the second request only while the first is still waiting for the connection.
        /// </summary>
        void Start()
        {
            // Must run before HookTierButtons, so the buttons attach to the final tiers array.
            EnsureDefaultTierConfig();
            HookTierButtons();

            if (purchaseButton != null)
                purchaseButton.onClick.AddListener(OnPurchaseClicked);

            if (backButton != null)
                backButton.onClick.AddListener(OnBackPressed);

            if (openRootPanelButton != null)
                openRootPanelButton.onClick.AddListener(OpenRootPanel);

            // Built before SelectTier so the first preview has its render target; otherwise
            // RefreshSkinPreview builds it on demand.
            InitializePreviewRenderer();
            SelectTier(0);
            RequestCollectionProgressFromServer();
        }

        /// <summary>
        /// Every time the object is enabled, the view resets to the first tier and progress is
        /// fetched again from the server.
        /// </summary>
        void OnEnable()
        {
            SubscribeToGameTypeChanges();
            SelectTier(0);
            RequestCollectionProgressFromServer();
        }

        /// <summary>
        /// Unsubscribes so that a disabled manager isn't refreshed by game type changes.
        /// </summary>
        void OnDisable()
        {
            UnsubscribeFromGameTypeChanges();
        }

        /// <summary>
        /// The subscribed flag stops repeated enables from adding the handler twice. If
        /// GameManager.instance doesn't exist yet, nothing is subscribed until the next OnEnable.
        /// </summary>
        private void SubscribeToGameTypeChanges()
        {
            if (subscribedToGameTypeChanges || GameManager.instance == null)
                return;

            GameManager.instance.CurrentGameTypeChanged += OnGameTypeChanged;
            subscribedToGameTypeChanges = true;
        }

        /// <summary>
        /// Uses the same flag as SubscribeToGameTypeChanges, so only a handler this component added
        /// is removed.
        /// </summary>
        private void UnsubscribeFromGameTypeChanges()
        {
            if (!subscribedToGameTypeChanges || GameManager.instance == null)
                return;

            GameManager.instance.CurrentGameTypeChanged -= OnGameTypeChanged;
            subscribedToGameTypeChanges = false;
        }

        /// <summary>
        /// Refreshes the selected tier's text, button and preview on any game type change, but only
        /// while the panel is visible or no panelRoot is set. A hidden panel catches up through the
        /// SelectTier call made when it opens.
        /// </summary>
        private void OnGameTypeChanged(GameType _)
        {
            if (panelRoot != null && !panelRoot.activeInHierarchy)
                return;

            UpdateSelectedTierUi();
        }

        /// <summary>
        /// Runs every frame even while the panel is hidden, which is why both blocks check
        /// panelRoot first.
        /// </summary>
        void Update()
        {
            if (currentPreviewModel != null && (panelRoot == null || panelRoot.activeInHierarchy))
            {
                // Input is handled before the return easing, so a press in this frame cancels a
                // running return before it advances.
                HandlePreviewRotation();
                UpdatePreviewRotationReturn();

                // The idle spin runs only when neither a drag nor the easing is active. The easing
                // therefore ends exactly at the drag start rotation, and the spin continues from
                // there.
                if (!isDraggingPreview && !returningPreviewToRest)
                {
                    currentPreviewModel.transform.Rotate(
                        Vector3.up,
                        previewRotationSpeed * Time.deltaTime,
                        Space.World);
                }
            }

            // The back input closes the panel only while it is shown. With no panelRoot assigned,
            // every back press still calls OnBackPressed and plays the click sound.
            if (PlayerInputManager.BackPressedThisFrame)
            {
                if (panelRoot == null || panelRoot.activeInHierarchy)
                    OnBackPressed();
            }
        }

        /// <summary>
        /// Replaces a null or wrongly sized tiers array with three empty entries, so data in an
        /// array of another size is dropped. Defaults fill only blank fields. Afterwards a
        /// second-tier price of 350 becomes 250 and a third-tier price of 550 becomes 350; every
        /// other inspector price stays as set.
        /// </summary>
        private void EnsureDefaultTierConfig()
        {
            if (tiers == null || tiers.Length != 3)
                tiers = new MeowTierData[3];

            EnsureTierDefaults(0, "Первый", 150, 100);
            EnsureTierDefaults(1, "Второй", 250, 250);
            EnsureTierDefaults(2, "Третий", 350, 700);

            if (tiers[1] != null && tiers[1].priceInRubles == 350)
                tiers[1].priceInRubles = 250;

            if (tiers[2] != null && tiers[2].priceInRubles == 550)
                tiers[2].priceInRubles = 350;
        }

        /// <summary>
        /// Fills only blank fields: an empty name, a price or bonus at or below zero, or a missing
        /// or empty skin list. Indices 0, 1 and 2 get skin template indices 4, 5 and 6; any other
        /// index gets no skin list.
        /// </summary>
        private void EnsureTierDefaults(int index, string name, int price, int bonusGoldAmount)
        {
            if (tiers[index] == null)
                tiers[index] = new MeowTierData();

            if (string.IsNullOrEmpty(tiers[index].tierName))
                tiers[index].tierName = name;

            // Применяем дефолты только если значения не заполнены
            if (tiers[index].priceInRubles <= 0)
                tiers[index].priceInRubles = price;

            if (tiers[index].bonusGold <= 0)
                tiers[index].bonusGold = bonusGoldAmount;

            if (tiers[index].skinTemplateIndices == null || tiers[index].skinTemplateIndices.Length == 0)
            {
                if (index == 0) tiers[index].skinTemplateIndices = new int[] { 4 };
                if (index == 1) tiers[index].skinTemplateIndices = new int[] { 5 };
                if (index == 2) tiers[index].skinTemplateIndices = new int[] { 6 };
            }
        }

        /// <summary>
        /// capturedIndex gives each listener its own copy of the loop value. A for loop shares one
        /// i across iterations, so capturing i directly would make every button pass the value left
        /// after the loop ends.
        /// </summary>
        private void HookTierButtons()
        {
            for (int i = 0; i < tiers.Length; i++)
            {
                int capturedIndex = i;

                if (tiers[i] != null && tiers[i].cardUi != null && tiers[i].cardUi.selectButton != null)
                {
                    tiers[i].cardUi.selectButton.onClick.AddListener(() =>
                    {
                        SelectTier(capturedIndex);
                    });
                }
            }
        }

        /// <summary>
        /// Out-of-range indices are ignored and the selection stays as it was. The cards are
        /// refreshed before the details, and the details refresh also rebuilds the preview model.
        /// </summary>
        public void SelectTier(int tierIndex)
        {
            if (tiers == null || tierIndex < 0 || tierIndex >= tiers.Length)
                return;

            selectedTierIndex = tierIndex;
            UpdateCardsVisuals();
            UpdateSelectedTierUi();
        }

        /// <summary>
        /// Apart from the selection arrows, it refreshes the purchase panels and lock sprites,
        /// which depend only on PurchasedTierCount. That is why it is called again after every
        /// progress change.
        /// </summary>
        private void UpdateCardsVisuals()
        {
            UpdatePurchasedPanels();

            for (int i = 0; i < tiers.Length; i++)
            {
                TierCardUI ui = tiers[i]?.cardUi;
                if (ui == null)
                    continue;

                if (ui.arrowBackground != null)
                {
                    Color c = ui.arrowBackground.color;
                    // Only the alpha changes; the arrow keeps its inspector RGB color.
                    c.a = (i == selectedTierIndex ? activeArrowAlpha : inactiveArrowAlpha) / 255f;
                    ui.arrowBackground.color = c;
                }

                if (ui.lockImage != null)
                {
                    // A lock shows the available sprite for tier 0 and for any tier whose
                    // predecessor is bought, including tiers that are already bought themselves.
                    bool available = IsTierAvailable(i);
                    ui.lockImage.sprite = available ? lockAvailableSprite : lockUnavailableSprite;
                }
            }
        }

        /// <summary>
        /// Expects selectedTierIndex to be inside tiers, which SelectTier ensures. The button state
        /// is decided in order of priority: bought, then locked, then buyable. A buyable tier's
        /// button is disabled only while a payment is processing.
        /// </summary>
        private void UpdateSelectedTierUi()
        {
            MeowTierData tier = tiers[selectedTierIndex];
            if (tier == null)
                return;

            string fetchedSkinNames, fetchedRarityNames;
            // The skin and rarity text come from the inventory when possible. Otherwise they fall
            // back to the tier's inspector strings, or to a dash.
            GetAutoSkinDataText(tier, out fetchedSkinNames, out fetchedRarityNames);

            if (skinNameText != null) skinNameText.text = UiTextUtil.Format(fetchedSkinNames);
            if (rarityText != null)
            {
                rarityText.text = UiTextUtil.Format(fetchedRarityNames);
                // The color follows the rarity text computed above, not an enum value read
                // directly from a skin.
                rarityText.color = GetRarityColorByEnglishName(fetchedRarityNames);
            }
            
            // Shows the server price when one was received for this tier's order type, and the
            // inspector price otherwise, never below 1.
            if (priceText != null) priceText.text = $"{GetEffectivePrice(tier)} ₽";

            string buttonText = DefaultPurchaseButtonText;
            bool buttonInteractable = !isPaymentProcessing;
            if (IsTierPurchased(selectedTierIndex))
            {
                buttonText = PurchasedButtonText;
                buttonInteractable = false;
            }
            else if (!IsTierAvailable(selectedTierIndex))
            {
                // Passes the current index unchanged. For index 1 this gives the genitive form for
                // the first tier, which is the tier that unlocks it.
                string previousTierName = GetPreviousTierNameInGenitive(selectedTierIndex);
                buttonText = string.Format(WaitingButtonTextFormat, previousTierName);
                buttonInteractable = false;
            }

            if (purchaseButtonText != null) purchaseButtonText.text = buttonText;
            if (purchaseButton != null) purchaseButton.interactable = buttonInteractable;

            // Runs on every details refresh, including refreshes caused by server messages and
            // game type changes. Each time a new model is created, the drag state is reset.
            RefreshSkinPreview(tier);
        }

        /// <summary>
        /// Tiers are bought in order, so a single count is enough; with a count of 1 only index 0
        /// is bought.
        /// </summary>
        private bool IsTierPurchased(int tierIndex)
        {
            return PurchasedTierCount > tierIndex;
        }

        /// <summary>
        /// Index 0, and any negative index, is always available.
        /// </summary>
        private bool IsTierAvailable(int tierIndex)
        {
            if (tierIndex <= 0)
                return true;

            return IsTierPurchased(tierIndex - 1);
        }

        /// <summary>
        /// Re-checks the same conditions that disable the button, so a call that comes while the
        /// button state is out of date does nothing. The tier index is passed in now, so changing
        /// the selection during a payment doesn't change which tier is paid for.
        /// </summary>
        private void OnPurchaseClicked()
        {
            Debug.Log($"[MeowCollectionDonationManager] Buy clicked. tier={selectedTierIndex + 1}");
            if (isPaymentProcessing)
                return;
            if (!IsTierAvailable(selectedTierIndex) || IsTierPurchased(selectedTierIndex))
                return;
            StartCoroutine(CreatePaymentForSelectedTierCoroutine(selectedTierIndex));
        }

        /// <summary>
        /// Marks the tier as pending and refreshes the UI before waiting, so the button is disabled
        /// during the wait. It then polls the donation connection every 0.5 seconds for up to 5
        /// seconds, ten waits in all. The connection is read again on each pass because the
        /// PlayerStatusManager instance or its client may only appear later.
        /// </summary>
        private IEnumerator CreatePaymentForSelectedTierCoroutine(int tierIndex)
        {
            if (tierIndex < 0 || tierIndex >= tiers.Length)
                yield break;

            MeowTierData tier = tiers[tierIndex];
            if (tier == null)
                yield break;

            UdpGameTransport connection = PlayerStatusManager.Instance != null
                ? PlayerStatusManager.Instance.donationServerClient
                : null;

            isPaymentProcessing = true;
            pendingTierIndex = tierIndex;
            UpdateSelectedTierUi();

            float waitTimeout = 5f;
            while ((connection == null || !connection.IsReadyToSend) && waitTimeout > 0f)
            {
                yield return new WaitForSeconds(0.5f);
                waitTimeout -= 0.5f;
                connection = PlayerStatusManager.Instance != null
                    ? PlayerStatusManager.Instance.donationServerClient
                    : null;
            }

            // On timeout the pending state is cleared so that the user can try again.
            if (connection == null || !connection.IsReadyToSend)
            {
                Debug.LogError("[MeowCollectionDonationManager] donation connection not ready");
                isPaymentProcessing = false;
                pendingTierIndex = -1;
                UpdateSelectedTierUi();
                yield break;
            }

            // The order type carries the one-based tier number; index 1 becomes
            // meow_collection_tier_2. Payment replies are matched back to a tier through this
            // value.
            string orderType = GetOrderTypeForTier(tierIndex);
            // The amount sent is the same effective price the UI shows.
            int effectivePrice = GetEffectivePrice(tier);
            Debug.Log($"[MeowCollectionDonationManager] Creating payment orderType={orderType}, amount={effectivePrice}");

            JObject paymentMessage = new JObject
            {
                { "type", "create_payment" },
                { "amount", effectivePrice },
                { "orderType", orderType },
                { "paymentMethod", "any" },
                { "description", $"Meow Collection: {tier.tierName}" }
            };

            // Processing stays set after sending and is cleared only by a later payment message
            // handled in HandlePaymentMessage. The callback only logs a failed send.
            connection.SendServerMessage(paymentMessage, (bool success) =>
            {
                if (!success)
                {
                    Debug.LogError("[MeowCollectionDonationManager] payment request send failed");
                }
            });
        }

        /// <summary>
        /// Skipped when the object is inactive, since Unity can't start coroutines on an inactive
        /// GameObject, and while an earlier request is still waiting.
        /// </summary>
        private void RequestCollectionProgressFromServer()
        {
            if (!gameObject.activeInHierarchy || progressRequestInFlight)
                return;

            StartCoroutine(RequestCollectionProgressCoroutine());
        }

        /// <summary>
        /// Uses the same 5-second wait in 0.5-second steps as the payment coroutine. If the
        /// connection never becomes ready, nothing is sent and the flag is cleared, so a later call
        /// can try again.
        /// </summary>
        private IEnumerator RequestCollectionProgressCoroutine()
        {
            progressRequestInFlight = true;

            UdpGameTransport connection = PlayerStatusManager.Instance != null
                ? PlayerStatusManager.Instance.donationServerClient
                : null;

            float waitTimeout = 5f;
            while ((connection == null || !connection.IsReadyToSend) && waitTimeout > 0f)
            {
                yield return new WaitForSeconds(0.5f);
                waitTimeout -= 0.5f;
                connection = PlayerStatusManager.Instance != null
                    ? PlayerStatusManager.Instance.donationServerClient
                    : null;
            }

            if (connection != null && connection.IsReadyToSend)
            {
                // Config and progress are requested back to back, and both send callbacks ignore
                // the result. HandlePaymentMessage handles the collection_config_response and
                // collection_progress_response types, whichever comes first.
                connection.SendServerMessage(new JObject
                {
                    { "type", "get_collection_config" },
                    { "collectionKey", CollectionKey }
                }, _ => { });
                connection.SendServerMessage(new JObject
                {
                    { "type", "get_collection_progress" },
                    { "collectionKey", CollectionKey }
                }, _ => { });
            }

            progressRequestInFlight = false;
        }

        /// <summary>
        /// Sorts server messages by their type field, ignoring messages that have none. Collection
        /// replies are handled first; payment replies then need an orderType that parses to a tier
        /// index.
        /// </summary>
        public void HandlePaymentMessage(Dictionary<string, object> messageData)
        {
            if (messageData == null || !messageData.ContainsKey("type"))
                return;

            // A null type value becomes a null string and matches no branch.
            string messageType = messageData["type"]?.ToString();

            if (messageType == "collection_config_response")
            {
                ApplyCollectionConfigMessage(messageData);
                return;
            }

            if (messageType == "collection_progress_response")
            {
                // Progress only ever grows on this side. A reply with maxTier 1 while the stored
                // count is 2 keeps 2. A missing status counts as an error and changes nothing, and
                // so does a maxTier that isn't an integer.
                string cStatus = messageData.ContainsKey("status") ? messageData["status"]?.ToString() : "error";
                if (cStatus == "success" && messageData.ContainsKey("maxTier"))
                {
                    int mt;
                    if (int.TryParse(messageData["maxTier"]?.ToString(), out mt))
                    {
                        PurchasedTierCount = Mathf.Max(PurchasedTierCount, mt);
                        UpdateCardsVisuals();
                        UpdateSelectedTierUi();
                    }
                }
                return;
            }

            string orderType = messageData.ContainsKey("orderType") ? messageData["orderType"]?.ToString() : string.Empty;

            // A payment_error without an orderType can't be tied to a tier, so it is treated as
            // the failure of whatever payment is pending. Without a pending payment it falls
            // through and is dropped by the parse below.
            if (messageType == "payment_error" &&
                string.IsNullOrEmpty(orderType) &&
                pendingTierIndex >= 0)
            {
                string err = messageData.ContainsKey("error") ? messageData["error"]?.ToString() : "unknown";
                Debug.LogWarning($"[MeowCollectionDonationManager] payment_error without orderType: {err}");
                isPaymentProcessing = false;
                pendingTierIndex = -1;
                UpdateCardsVisuals();
                UpdateSelectedTierUi();
                return;
            }

            // Order types without the meow_collection_tier_ prefix give -1 and are ignored, so
            // replies about other products leave this panel's state untouched.
            int tierIndex = ParseTierIndexFromOrderType(orderType);
            if (tierIndex < 0)
                return;

            // Only opens the confirmation URL, and does nothing when the URL is missing or empty.
            // Processing stays set while the user pays.
            if (messageType == "payment_created")
            {
                string confirmationUrl = messageData.ContainsKey("confirmationUrl") ? messageData["confirmationUrl"]?.ToString() : string.Empty;
                if (!string.IsNullOrEmpty(confirmationUrl))
                {
                    Debug.Log($"[MeowCollectionDonationManager] Opening payment URL: {confirmationUrl}");
                    Application.OpenURL(confirmationUrl);
                }
                return;
            }

            // Handled in a coroutine because it waits for the inventory and currency reloads
            // before clearing processing.
            if (messageType == "payment_success")
            {
                Debug.Log($"[MeowCollectionDonationManager] payment_success orderType={orderType}");
                StartCoroutine(HandleSuccessfulPurchaseCoroutine(tierIndex));
                return;
            }

            // Clears the pending state and re-enables the button; purchase progress is left
            // unchanged.
            if (messageType == "payment_failed" || messageType == "payment_error")
            {
                Debug.LogWarning($"[MeowCollectionDonationManager] payment failed type={messageType} orderType={orderType}");
                isPaymentProcessing = false;
                pendingTierIndex = -1;
                UpdateCardsVisuals();
                UpdateSelectedTierUi();
            }
        }

        /// <summary>
        /// Raises the stored count to at least tierIndex + 1; success for index 2 with a stored
        /// count of 1 stores 3. Processing stays set until the reloads finish, which keeps the
        /// button disabled meanwhile. The rewards panel is shown only when the tier's bonusGold is
        /// positive.
        /// </summary>
        private IEnumerator HandleSuccessfulPurchaseCoroutine(int tierIndex)
        {
            if (tierIndex < 0 || tierIndex >= tiers.Length)
                yield break;

            MeowTierData tier = tiers[tierIndex];
            if (tier == null)
                yield break;

            if (!IsTierPurchased(tierIndex))
            {
                int updatedMaxTier = Mathf.Max(PurchasedTierCount, tierIndex + 1);
                PurchasedTierCount = updatedMaxTier;
            }

            // Обновляем инвентарь и баланс с сервера, чтобы подтягивались скины и монетки
            Inventory inv = Inventory.GetActive();
            if (inv != null)
            {
                yield return inv.LoadInventoryFromServerCoroutine_Public(false, false);
                yield return inv.LoadCurrencyFromServer();
            }

            if (Menu.Instance != null && tier.bonusGold > 0)
            {
                Menu.Instance.ShowRewardsPanel(0, tier.bonusGold);
            }

            // Also asks the server for its progress, which can only raise the local count further.
            RequestCollectionProgressFromServer();

            isPaymentProcessing = false;
            pendingTierIndex = -1;
            UpdateCardsVisuals();
            UpdateSelectedTierUi();
        }

        private void ApplyCollectionConfigMessage(Dictionary<string, object> messageData)
        {
            if (messageData == null || !messageData.ContainsKey("products")) return;
            // Products come as a Dictionary<string, object> or as the JSON text the message
            // routers flatten them to. Prices that are zero, negative or
            // unparseable are skipped. Entries are never removed, so a received price stays until
            // the component is destroyed.
            var products = messageData["products"] as Dictionary<string, object>
                ?? JsonConvert.DeserializeObject<Dictionary<string, object>>(messageData["products"] as string ?? "");
            // Product keys are expected to be order types such as meow_collection_tier_1, because
            // GetEffectivePrice looks prices up by that key. Other keys are stored but never read.
            if (products != null)
            {
                foreach (var pair in products)
                {
                    // Product values may be plain dictionaries or Json.NET JObjects, depending on
                    // how the message was deserialized. Any other value is skipped.
                    var productData = pair.Value as Dictionary<string, object> ?? (pair.Value as JObject)?.ToObject<Dictionary<string, object>>();
                    if (productData != null && productData.ContainsKey("priceRubles"))
                    {
                        int p = 0;
                        int.TryParse(productData["priceRubles"]?.ToString(), out p);
                        if (p > 0) serverCollectionPrices[pair.Key] = p;
                    }
                }
                // The UI is refreshed whenever the products parse, even when no price changed.
                UpdateCardsVisuals();
                UpdateSelectedTierUi();
            }
        }

        /// <summary>
        /// Maps 1, 2 and 3 to Russian genitive ordinals and any other number to the number plus a
        /// genitive suffix, so 4 gives 4-го. The current index already equals the one-based number
        /// of the previous tier, so no adjustment is made.
        /// </summary>
        private string GetPreviousTierNameInGenitive(int currentTierIndex)
        {
            int displayTier = currentTierIndex; 

            if (displayTier == 1) return "первого";
            if (displayTier == 2) return "второго";
            if (displayTier == 3) return "третьего";
            
            return $"{displayTier}-го";
        }

        /// <summary>
        /// Finds the tier in tiers by reference to build its order type; a tier object not in the
        /// array skips the server lookup. For example, a server price of 199 for
        /// meow_collection_tier_1 makes tier 0 show 199 whatever its inspector price is. Without a
        /// server price, a non-positive inspector price shows as 1.
        /// </summary>
        private int GetEffectivePrice(MeowTierData tier)
        {
            if (tier == null) return 0;
            int tierIndex = System.Array.IndexOf(tiers, tier);
            if (tierIndex >= 0)
            {
                string orderType = GetOrderTypeForTier(tierIndex);
                int serverPrice;
                if (!string.IsNullOrEmpty(orderType) && serverCollectionPrices.TryGetValue(orderType, out serverPrice) && serverPrice > 0)
                {
                    return Mathf.Max(1, serverPrice);
                }
            }
            return Mathf.Max(1, tier.priceInRubles);
        }

        /// <summary>
        /// Builds comma-separated lists without duplicates, in skinTemplateIndices order. Each skin
        /// appears as its weapon name followed by the skin name in quotes. A weapon id outside
        /// AllGameWeapons falls back to Weapon and the id, such as Weapon 7. If no index resolves
        /// to a skin, the inspector strings are kept, or a dash when they are empty.
        /// </summary>
        private void GetAutoSkinDataText(MeowTierData tier, out string weaponAndSkinNames, out string rarityNames)
        {
            weaponAndSkinNames = tier.skinName;
            rarityNames = tier.rarityText;

            Inventory inv = Inventory.GetActive();
            if (inv == null || inv.skins == null || tier.skinTemplateIndices == null || tier.skinTemplateIndices.Length == 0)
            {
                if (string.IsNullOrEmpty(weaponAndSkinNames)) weaponAndSkinNames = "-";
                if (string.IsNullOrEmpty(rarityNames)) rarityNames = "-";
                return;
            }

            List<string> uniqueWeaponSkinNames = new List<string>();
            List<string> uniqueRarityNames = new List<string>();

            foreach (int idx in tier.skinTemplateIndices)
            {
                if (idx < 0 || idx >= inv.skins.Length) continue;
                Skin s = inv.skins[idx];
                if (s == null) continue;

                string wName = $"Weapon {s.weapoID}";
                if (GameManager.instance != null && GameManager.instance.AllGameWeapons != null && s.weapoID >= 0 && s.weapoID < GameManager.instance.AllGameWeapons.Length)
                {
                    wName = GameManager.instance.AllGameWeapons[s.weapoID].WeaponName;
                }

                string currentCombo = wName + " \"" + s.name + "\"";
                if (!string.IsNullOrEmpty(currentCombo) && !uniqueWeaponSkinNames.Contains(currentCombo))
                {
                    uniqueWeaponSkinNames.Add(currentCombo);
                }

                string currentRarity = GetRarityEnglish(s.rarity);
                if (!uniqueRarityNames.Contains(currentRarity))
                {
                    uniqueRarityNames.Add(currentRarity);
                }
            }

            if (uniqueWeaponSkinNames.Count > 0)
                weaponAndSkinNames = string.Join(", ", uniqueWeaponSkinNames.ToArray());
            else if (string.IsNullOrEmpty(weaponAndSkinNames))
                weaponAndSkinNames = "-";

            if (uniqueRarityNames.Count > 0)
                rarityNames = string.Join(", ", uniqueRarityNames.ToArray());
            else if (string.IsNullOrEmpty(rarityNames))
                rarityNames = "-";
        }

        /// <summary>
        /// Known rarities map to fixed English names that match the enum member names; any other
        /// value uses the enum's own name.
        /// </summary>
        private string GetRarityEnglish(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Common: return "Common";
                case Rarity.Advanced: return "Advanced";
                case Rarity.Rare: return "Rare";
                case Rarity.Epic: return "Epic";
                case Rarity.Arkane: return "Arkane";
                case Rarity.Legendary: return "Legendary";
                default: return rarity.ToString();
            }
        }

        /// <summary>
        /// Accepts the Arcane spelling as well as the enum names, ignoring case. Text that matches
        /// neither, such as the dash fallback, is shown in white.
        /// </summary>
        private Color GetRarityColorByEnglishName(string rarityName)
        {
            if (string.Equals(rarityName, "Arcane", StringComparison.OrdinalIgnoreCase))
                return RarityColors.Arkane;

            Rarity parsed;
            if (Enum.TryParse(rarityName, true, out parsed))
                return RarityColors.For(parsed);

            return Color.white;
        }

        /// <summary>
        /// Only hides panelRoot. The preview objects and any pending payment stay as they are.
        /// </summary>
        private void OnBackPressed()
        {
            PlayerStatusManager.PlayUIBackClickSound();
            if (panelRoot != null)
                panelRoot.SetActive(false);
        }

        /// <summary>
        /// Resets to the first tier and fetches progress again on every opening. If this
        /// component's object is still inactive afterwards, the activeInHierarchy check skips the
        /// progress request.
        /// </summary>
        public void OpenRootPanel()
        {
            if (panelRoot != null)
                panelRoot.SetActive(true);

            SelectTier(0);
            RequestCollectionProgressFromServer();
        }

        /// <summary>
        /// OpenRootPanel first selects the first tier, then the requested one is selected. An
        /// out-of-range index leaves the first tier selected.
        /// </summary>
        public void OpenFromDeepLink(int tierIndex = 0)
        {
            OpenRootPanel();
            if (tierIndex >= 0 && tiers != null && tierIndex < tiers.Length)
                SelectTier(tierIndex);
        }

        /// <summary>
        /// Includes inactive objects, so the manager is found while its panel is hidden.
        /// </summary>
        public static MeowCollectionDonationManager FindInScene()
        {
            return FindFirstObjectByType<MeowCollectionDonationManager>(FindObjectsInactive.Include);
        }

        /// <summary>
        /// Matches the render texture to the RawImage's aspect ratio, with a fixed height of 1024
        /// and a width clamped to between 256 and 2048. A 400 by 300 slot gives 1365 by 1024, while
        /// a slot not yet laid out keeps 1024 square. The texture is recreated only when its size
        /// changes; the root, camera and probe are created once and reused on later calls.
        /// </summary>
        private void InitializePreviewRenderer()
        {
            if (skinPreviewImage == null)
                return;

            int targetWidth = 1024;
            int targetHeight = 1024;

            // Keep render texture aspect ratio close to UI preview slot to avoid stretched model.
            Rect previewRect = skinPreviewImage.rectTransform.rect;
            if (previewRect.width > 1f && previewRect.height > 1f)
            {
                float previewAspect = previewRect.width / previewRect.height;
                targetHeight = 1024;
                targetWidth = Mathf.Clamp(Mathf.RoundToInt(targetHeight * previewAspect), 256, 2048);
            }

            if (previewRenderTexture == null ||
                previewRenderTexture.width != targetWidth ||
                previewRenderTexture.height != targetHeight)
            {
                if (previewRenderTexture != null)
                {
                    previewRenderTexture.Release();
                    Destroy(previewRenderTexture);
                }

                // Has a 24-bit depth buffer. The camera clears to transparent black, so only the
                // model shows over the UI.
                previewRenderTexture = new RenderTexture(targetWidth, targetHeight, 24, RenderTextureFormat.ARGB32);
                previewRenderTexture.name = "MeowPreviewRT";
            }

            if (previewRoot == null)
            {
                previewRoot = new GameObject("MeowPreviewRoot");
                // The stage sits at the world origin, and the layout code treats the root's
                // position as the stage center.
                previewRoot.transform.position = Vector3.zero;
            }

            if (previewCamera == null)
            {
                GameObject cameraObject = new GameObject("MeowPreviewCamera");
                cameraObject.transform.SetParent(previewRoot.transform, false);
                cameraObject.transform.localPosition = new Vector3(0f, 0f, -previewBaseDistance);
                cameraObject.transform.localRotation = Quaternion.identity;

                previewCamera = cameraObject.AddComponent<Camera>();
                previewCamera.clearFlags = CameraClearFlags.SolidColor;
                previewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                previewCamera.nearClipPlane = 0.01f;
                previewCamera.farClipPlane = 20f;
                previewCamera.fieldOfView = 22f;
                previewCamera.targetTexture = previewRenderTexture;
            }
            else
            {
                previewCamera.targetTexture = previewRenderTexture;
            }

            if (previewReflectionProbe == null)
            {
                GameObject probeObject = new GameObject("MeowPreviewReflectionProbe");
                probeObject.transform.SetParent(previewRoot.transform, false);
                probeObject.transform.localPosition = Vector3.zero;
                previewReflectionProbe = probeObject.AddComponent<ReflectionProbe>();
                previewReflectionProbe.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
                // Refreshed only by the RenderProbe calls in RefreshSkinPreview, not every frame.
                previewReflectionProbe.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
                previewReflectionProbe.timeSlicingMode = UnityEngine.Rendering.ReflectionProbeTimeSlicingMode.NoTimeSlicing;
                previewReflectionProbe.resolution = 128;
                previewReflectionProbe.size = new Vector3(4f, 4f, 4f);
                previewReflectionProbe.intensity = 1f;
            }

            // Reassigned on every call because the texture may have just been replaced.
            skinPreviewImage.texture = previewRenderTexture;
            skinPreviewImage.uvRect = new Rect(0f, 0f, 1f, 1f);
        }

        /// <summary>
        /// Only the first skin template of the tier is previewed. Once the skin resolves, the old
        /// model is destroyed. A new one is then instantiated, activated, skinned, centered and
        /// cleared of drag offsets, in that order.
        /// </summary>
        private void RefreshSkinPreview(MeowTierData tier)
        {
            if (skinPreviewImage == null || tier == null || tier.skinTemplateIndices == null || tier.skinTemplateIndices.Length == 0)
                return;

            int templateSkinIndex = tier.skinTemplateIndices[0];
            Inventory inv = Inventory.GetActive();
            if (inv == null || inv.skins == null || templateSkinIndex < 0 || templateSkinIndex >= inv.skins.Length)
                return;

            Skin templateSkin = inv.skins[templateSkinIndex];
            if (templateSkin == null)
                return;

            if (currentPreviewModel != null)
            {
                Destroy(currentPreviewModel);
                currentPreviewModel = null;
            }

            if (previewRoot == null || previewCamera == null)
                InitializePreviewRenderer();

            // The probe renders after the old model is gone and before the new one exists, so the
            // model itself is not in its capture.
            if (previewReflectionProbe != null)
            {
                previewReflectionProbe.transform.position = previewRoot != null ? previewRoot.transform.position : Vector3.zero;
                previewReflectionProbe.RenderProbe();
            }

            GameObject modelPrefab = ResolvePreviewPrefab(templateSkin);
            if (modelPrefab == null || previewRoot == null)
                return;

            currentPreviewModel = Instantiate(modelPrefab, previewRoot.transform);
            currentPreviewModel.transform.localPosition = Vector3.zero;
            currentPreviewModel.transform.localRotation = Quaternion.identity;
            currentPreviewModel.transform.localScale = Vector3.one;
            // Activation happens before the bounds are measured, because TryGetPreviewBounds skips
            // disabled renderers.
            EnablePreviewWeaponHierarchy(currentPreviewModel);

            ApplySkinTexture(currentPreviewModel, templateSkin);
            FitPreviewModelToCamera(currentPreviewModel);
            ResetPreviewRotationState();
        }

        /// <summary>
        /// Order of preference: a replacement model when the skin changes the model, then the
        /// skin's world prefab, then the weapon's third-person prefab, then its first-person
        /// prefab. It returns null when none exists, and then no model is shown.
        /// </summary>
        private GameObject ResolvePreviewPrefab(Skin skin)
        {
            if (skin == null)
                return null;

            // Prefer world visual similar to owned skins shown in world, otherwise fall back to weapon prefab.
            if (skin.changeModel && skin.customModelPrefab != null)
                return skin.customModelPrefab;

            if (skin.worldPrefab != null)
                return skin.worldPrefab;

            if (GameManager.instance != null && GameManager.instance.AllGameWeapons != null &&
                skin.weapoID >= 0 && skin.weapoID < GameManager.instance.AllGameWeapons.Length)
            {
                Weapon weapon = GameManager.instance.AllGameWeapons[skin.weapoID];
                if (weapon != null)
                {
                    if (weapon.ThirdPersonPrefab != null)
                        return weapon.ThirdPersonPrefab;
                    if (weapon.FirstPersonPrefab != null)
                        return weapon.FirstPersonPrefab;
                }
            }

            return null;
        }

        /// <summary>
        /// Turns on every child object and renderer, including parts left inactive in the prefab,
        /// so the whole weapon appears in the preview.
        /// </summary>
        private static void EnablePreviewWeaponHierarchy(GameObject root)
        {
            if (root == null)
                return;

            root.SetActive(true);

            Transform[] allTransforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allTransforms.Length; i++)
            {
                if (allTransforms[i] != null && allTransforms[i].gameObject != root)
                    allTransforms[i].gameObject.SetActive(true);
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                    renderers[i].enabled = true;
            }
        }

        private void ApplySkinTexture(GameObject model, Skin skin)
        {
            if (model == null || skin == null)
                return;

            // Use the same shared visual logic as owned skins in Inventory/PlayerWeapon.
            WeaponSkinVisual.ApplySkin(model, skin);
        }

        /// <summary>
        /// Moves the model so that the center of its bounds lands on the stage center, then places
        /// the camera at the fixed base distance in front of it. Model size changes the probe box,
        /// not the camera. A model without measurable bounds stays where it was placed.
        /// </summary>
        private void FitPreviewModelToCamera(GameObject model)
        {
            if (model == null || previewCamera == null || previewRoot == null)
                return;

            Bounds bounds;
            if (!TryGetPreviewBounds(model, out bounds))
                return;

            // Align model pivot to preview stage center.
            Vector3 stageCenter = previewRoot.transform.position;
            Vector3 currentCenter = bounds.center;
            Vector3 delta = stageCenter - currentCenter;
            model.transform.position += delta;

            // Keep the same fixed camera distance for all items, including very tall melee weapons.
            // This preserves weapon scale and image proportion across the full collection.
            Camera cameraRef = previewCamera;
            cameraRef.transform.position = stageCenter + new Vector3(0f, 0f, -previewBaseDistance);
            cameraRef.transform.LookAt(stageCenter);

            // Keep depth range stable; it is driven by fixed camera distance now.
            cameraRef.nearClipPlane = 0.01f;
            cameraRef.farClipPlane = 20f;

            if (previewReflectionProbe != null)
            {
                previewReflectionProbe.transform.position = stageCenter;
                // The probe box is four times the bounds radius, with a floor of 2. Extents of
                // 0.5, 0.2 and 0.1 give a radius of about 0.55 and a box of about 2.2.
                float probeRadius = Mathf.Max(0.01f, bounds.extents.magnitude);
                float probeExtent = Mathf.Max(2f, probeRadius * 4f);
                previewReflectionProbe.size = new Vector3(probeExtent, probeExtent, probeExtent);
            }
        }

        /// <summary>
        /// Clears the drag and return state but not the model's rotation, which a freshly created
        /// model already has at identity.
        /// </summary>
        private void ResetPreviewRotationState()
        {
            isDraggingPreview = false;
            activePreviewTouchId = -1;
            previewYaw = 0f;
            previewPitch = 0f;
            returningPreviewToRest = false;
        }

        /// <summary>
        /// Mobile platforms use touches only and other platforms the left mouse button only. A drag
        /// starts only over the preview image, then keeps following the same touch or button even
        /// after the pointer leaves the image.
        /// </summary>
        private void HandlePreviewRotation()
        {
            if (currentPreviewModel == null || skinPreviewImage == null)
                return;

            if (Application.isMobilePlatform)
            {
                for (int i = 0; i < InputSystemCompat.touchCount; i++)
                {
                    InputSystemCompat.TouchInput touch = InputSystemCompat.GetTouch(i);

                    // A new touch over the preview takes over the drag from any earlier touch and
                    // restarts it from the current rotation.
                    if (touch.phase == TouchPhase.Began && IsPointerOverPreview(touch.position))
                    {
                        activePreviewTouchId = touch.fingerId;
                        isDraggingPreview = true;
                        returningPreviewToRest = false;
                        previewDragStartRotation = currentPreviewModel.transform.rotation;
                        previewYaw = 0f;
                        previewPitch = 0f;
                    }

                    if (touch.fingerId == activePreviewTouchId && touch.phase == TouchPhase.Moved)
                        ApplyPreviewDrag(touch.deltaPosition);

                    if (touch.fingerId == activePreviewTouchId &&
                        (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled))
                    {
                        EndPreviewDrag();
                    }
                }

                return;
            }

            if (InputSystemCompat.GetMouseButtonDown(0) && IsPointerOverPreview(InputSystemCompat.mousePosition))
            {
                isDraggingPreview = true;
                returningPreviewToRest = false;
                previewDragStartRotation = currentPreviewModel.transform.rotation;
                previewYaw = 0f;
                previewPitch = 0f;
                // The mouse path keeps its own previous position to get a per-frame delta, while
                // touches supply deltaPosition directly.
                previousPreviewPointer = InputSystemCompat.mousePosition;
            }
            else if (InputSystemCompat.GetMouseButtonUp(0) && isDraggingPreview)
            {
                EndPreviewDrag();
            }

            if (isDraggingPreview && InputSystemCompat.GetMouseButton(0))
            {
                Vector2 currentPointer = InputSystemCompat.mousePosition;
                Vector2 delta = currentPointer - previousPreviewPointer;
                ApplyPreviewDrag(delta);
                previousPreviewPointer = currentPointer;
            }
        }

        /// <summary>
        /// At the default sensitivity, a 10-pixel drag to the right changes yaw by -2.975 degrees,
        /// and 10 pixels up adds 1.75 degrees of pitch. The totals are clamped, so any motion past
        /// a limit is lost rather than stored.
        /// </summary>
        private void ApplyPreviewDrag(Vector2 delta)
        {
            // Horizontal: limited to ±180°, Vertical: limited to small slope (±45°)
            previewYaw = Mathf.Clamp(
                previewYaw - delta.x * previewDragSensitivity * PreviewHorizontalSensitivityMultiplier,
                -PreviewMaxYaw,
                PreviewMaxYaw);
            previewPitch = Mathf.Clamp(
                previewPitch + delta.y * previewDragSensitivity * PreviewVerticalSensitivityMultiplier,
                -45f,
                45f);
            ApplyPreviewRotation();
        }

        /// <summary>
        /// Rebuilds the rotation each time from the drag start rotation and the current offsets, so
        /// error can't accumulate across frames. Yaw turns about world up, and pitch uses the
        /// direction from the camera to the stage center as its axis.
        /// </summary>
        private void ApplyPreviewRotation()
        {
            if (currentPreviewModel == null || previewCamera == null)
                return;

            // Rotate model relative to camera's horizontal orbit axis.
            Quaternion yawRotation = Quaternion.AngleAxis(previewYaw, Vector3.up) * previewDragStartRotation;
            Vector3 orbitAxis = (previewRoot.transform.position - previewCamera.transform.position).normalized;
            Quaternion pitchRotation = Quaternion.AngleAxis(previewPitch, orbitAxis);
            currentPreviewModel.transform.rotation = yawRotation * pitchRotation;
        }

        /// <summary>
        /// Keeps the offsets at release as the starting point for the easing.
        /// </summary>
        private void EndPreviewDrag()
        {
            isDraggingPreview = false;
            activePreviewTouchId = -1;
            previewReturnYaw = previewYaw;
            previewReturnPitch = previewPitch;
            previewReturnProgress = 0f;
            returningPreviewToRest = true;
        }

        /// <summary>
        /// Uses unscaled time, so the return still finishes while the game's time scale is zero.
        /// With the default 0.35-second duration, progress rises by about 0.048 per frame at 60
        /// frames per second, about 21 frames in all. Smoothstep maps a progress of 0.25 to about
        /// 0.16 and 0.5 to 0.5.
        /// </summary>
        private void UpdatePreviewRotationReturn()
        {
            if (!returningPreviewToRest || currentPreviewModel == null)
                return;

            previewReturnProgress = Mathf.MoveTowards(
                previewReturnProgress,
                1f,
                Time.unscaledDeltaTime / previewReturnDuration);

            // Smoothstep gives a faster start and smooth finish without the long slow tail.
            float easedProgress = previewReturnProgress * previewReturnProgress
                                * (3f - 2f * previewReturnProgress);
            previewYaw = Mathf.Lerp(previewReturnYaw, 0f, easedProgress);
            previewPitch = Mathf.Lerp(previewReturnPitch, 0f, easedProgress);
            ApplyPreviewRotation();

            // The last step snaps exactly to the drag start rotation, and the idle spin resumes
            // from there.
            if (previewReturnProgress >= 1f)
            {
                previewYaw = 0f;
                previewPitch = 0f;
                currentPreviewModel.transform.rotation = previewDragStartRotation;
                returningPreviewToRest = false;
            }
        }

        /// <summary>
        /// A screen-space overlay canvas needs a null camera for the hit test, while other render
        /// modes use the canvas camera. An inactive or disabled image never counts as hit.
        /// </summary>
        private bool IsPointerOverPreview(Vector2 screenPosition)
        {
            if (skinPreviewImage == null || !skinPreviewImage.isActiveAndEnabled)
                return false;

            Canvas canvas = skinPreviewImage.canvas;
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;

            return RectTransformUtility.RectangleContainsScreenPoint(
                skinPreviewImage.rectTransform,
                screenPosition,
                eventCamera);
        }

        /// <summary>
        /// Leaves out disabled renderers and particle, trail and line renderers. A renderer with a
        /// half extent above 10 on any axis is kept out of the main box but still goes into a
        /// fallback box. The fallback is used only when every remaining renderer is that large. For
        /// example, a part with extents 0.3, 12 and 0.1 is left out, while a part with extents of
        /// 0.4 is kept.
        /// </summary>
        private bool TryGetPreviewBounds(GameObject model, out Bounds result)
        {
            result = new Bounds();
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0)
                return false;

            bool hasResult = false;
            Bounds combined = new Bounds();
            Bounds combinedAll = new Bounds();
            bool hasCombinedAll = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled)
                    continue;

                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
                    continue;

                Bounds rendererBounds = renderer.bounds;
                float size = Mathf.Max(rendererBounds.extents.x, Mathf.Max(rendererBounds.extents.y, rendererBounds.extents.z));

                if (!hasCombinedAll)
                {
                    combinedAll = rendererBounds;
                    hasCombinedAll = true;
                }
                else
                {
                    combinedAll.Encapsulate(rendererBounds);
                }

                // Ignore unrelated large accessories far from gun and keep bounds on weapon silhouette.
                if (size > 10f)
                    continue;

                if (!hasResult)
                {
                    combined = rendererBounds;
                    hasResult = true;
                }
                else
                {
                    combined.Encapsulate(rendererBounds);
                }
            }

            if (hasResult)
            {
                result = combined;
                return true;
            }

            if (hasCombinedAll)
            {
                result = combinedAll;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Destroys the preview objects this component created. They are scene objects outside its
        /// hierarchy, so they would otherwise outlive it. The render texture is released before it
        /// is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (currentPreviewModel != null)
                Destroy(currentPreviewModel);

            if (previewCamera != null)
                Destroy(previewCamera.gameObject);

            if (previewReflectionProbe != null)
                Destroy(previewReflectionProbe.gameObject);

            if (previewRoot != null)
                Destroy(previewRoot);

            if (previewRenderTexture != null)
            {
                previewRenderTexture.Release();
                Destroy(previewRenderTexture);
            }
        }

        /// <summary>
        /// Panel or promo object i shows when the purchased count is at least i + 1, so a count of
        /// 2 shows the first two of each.
        /// </summary>
        private void UpdatePurchasedPanels()
        {
            int maxTier = PurchasedTierCount;

            if (purchasedTierPanels != null)
            {
                for (int i = 0; i < purchasedTierPanels.Length; i++)
                {
                    if (purchasedTierPanels[i] != null)
                        purchasedTierPanels[i].SetActive(maxTier >= (i + 1));
                }
            }

            if (promoProgressObjects != null)
            {
                for (int i = 0; i < promoProgressObjects.Length; i++)
                {
                    if (promoProgressObjects[i] != null)
                        promoProgressObjects[i].SetActive(maxTier >= (i + 1));
                }
            }
        }

        /// <summary>
        /// Reads SessionManager.UserId on each call, so when the user id changes, the progress read
        /// switches with it.
        /// </summary>
        private string GetTierProgressPrefsKey()
        {
            int userId = SessionManager.UserId;
            return $"{prefsKeyPrefix}{userId}";
        }

        /// <summary>
        /// The order type is one-based; index 0 becomes meow_collection_tier_1.
        /// </summary>
        private static string GetOrderTypeForTier(int tierIndex)
        {
            return $"meow_collection_tier_{tierIndex + 1}";
        }

        /// <summary>
        /// Inverse of GetOrderTypeForTier: meow_collection_tier_3 gives 2. A missing prefix or a
        /// non-numeric suffix gives -1. The result is not checked against the length of tiers here.
        /// </summary>
        private static int ParseTierIndexFromOrderType(string orderType)
        {
            if (string.IsNullOrEmpty(orderType) || !orderType.StartsWith("meow_collection_tier_", StringComparison.Ordinal))
                return -1;

            int tier1;
            if (!int.TryParse(orderType.Substring("meow_collection_tier_".Length), out tier1))
                return -1;

            return tier1 - 1;
        }
    }
}
