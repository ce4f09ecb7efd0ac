/*
 * Runs the menu's currency and case shop. Gold packages are bought with in-game rubles, or through
 * an external payment request sent over the donation server client when rubles fall short, and
 * ruble top-ups always go that external route. Shop cases are bought on the server, and owned
 * cases are opened on the server before an 80-card roulette slides to the returned skin. A
 * rewarded-ad button grants gold after a server claim. Start wires every button into coroutines
 * that raise a per-flow processing flag, wait on callbacks, then restore the UI, while
 * HandlePaymentMessage later settles external payments through the same flags and
 * pendingGoldAmount.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Items;
using TallaFen.TS.UI;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.Accounts
{
    /// <summary>
    /// Менеджер покупки голды и кейсов - основной скрипт для управления покупками и анимациями кейсов
    /// </summary>
    public class GoldPurchaseManager : MonoBehaviour
    {
        /// <summary>
        /// One gold package. priceInRubles is deducted on a local purchase and sent as the payment
        /// amount on an external one, and goldAmount is what the player receives.
        /// </summary>
        [System.Serializable]
        public class GoldPurchaseOption
        {
            public string name;
            public int priceInRubles;
            public int goldAmount;
        }

        /// <summary>
        /// Indexed by selectedPackageIndex, and Start maps button i to option i. When the Inspector
        /// leaves this null or empty, Awake fills in four defaults.
        /// </summary>
        public GoldPurchaseOption[] goldPurchaseOptions;
        /// <summary>
        /// Start adds listeners only when exactly four buttons are assigned; any other count leaves
        /// every package button unwired and logs a warning.
        /// </summary>
        public Button[] packageButtons;
        public Text purchaseAmountText;
        public Text packageNameText;
        /// <summary>
        /// Start sets both bounds of this slider to 1 and makes it non-interactive, and the preview
        /// texts always describe a single package.
        /// </summary>
        public Slider purchaseMultiplierSlider;
        public InputField multiplierInputField;
        public Text addGoldText;
        public Text spendRublesText;
        public GameObject confirmationPanel;
        public Button confirmButton;
        public Button cancelButton;
        public Button closeButton;
        public Text notEnoughFundsText;
        public Text processingStatusText;

        /// <summary>
        /// Ruble top-up dialog. Start hides it, OnOpenRublesDialog shows it, and it is hidden again
        /// when the top-up coroutine ends or the player cancels.
        /// </summary>
        public GameObject rublesYesDialog;
        public Slider rublesAmountSlider;
        public InputField rublesAmountInputField;
        public Text rublesAmountDisplayText;
        public Text realCurrencyDisplayText;
        public Button rublesConfirmButton;
        public Button rulesCancelButton;
        public Text rublesProcessingStatusText;

        public Button openRublesToDialog;
        public Button openGoldCurrencyDialogButton;

        /// <summary>
        /// Case preview and roulette dialog. When caseSkinsListSetIncludeLayout or
        /// caseSkinItemPrefab are not assigned, EnsureOpenCaseDialogReferences looks them up under
        /// this object at runtime.
        /// </summary>
        public GameObject openCaseDialog;
        public Image caseAvatarImage;
        public Text caseNameText;
        public LayoutGroup caseSkinsListSetIncludeLayout;
        public GameObject caseSkinItemPrefab;
        public Button openCaseButton;
        public Button closeCaseDialog;
        /// <summary>
        /// The roulette strip. Its RectTransform is the content that PlayCaseOpenAnimation slides,
        /// its parent must be a RectTransform that acts as the viewport, and its existing
        /// AnimatedSkinItemUI children become the first cards of the pool.
        /// </summary>
        public LayoutGroup animatedContainer;
        public GameObject animatedSkinItemPrefab;

        /// <summary>
        /// Purchase dialog for shop cases. The count slider and field keep the count between 1 and
        /// 20, and the confirm button is enabled only while the total cost is affordable.
        /// </summary>
        public GameObject buyCaseDialog;
        public Image buyDialogCaseImage;
        public Text buyDialogCaseNameText;
        public Image buyDialogCurrencyIcon;
        public Text buyDialogPriceText;
        public Text buyDialogCurrencyTypeText;
        public InputField buyDialogCountField;
        public Slider buyDialogCountSlider;
        public Text buyDialogTotalCostText;
        public Button buyDialogConfirmButton;
        public Button buyDialogCancelButton;
        public Text buyDialogNotEnoughFundsText;
        public Text buyDialogProcessingStatusText;

        [Tooltip("Google Play fallback ID блока «Реклама с вознаграждением» из РСЯ")]
        public string MenuRewardedAdBlockId = "<MENU_REWARDED_AD_BLOCK_ID>";
        public string RuStoreMenuRewardedAdBlockId = "<RUSTORE_MENU_REWARDED_AD_BLOCK_ID>";
        public Button watchRewardAdButton;
        public RectTransform rewardedAdSafeAreaRoot;
        public Text rewardedAdRemainingText;
        public Text rewardedAdResetText;

        /// <summary>
        /// Wrapped in rich-text color tags around the numbers in the ad limit and reset labels.
        /// </summary>
        private const string RewardedAdNumberColor = "#FFD700";

        /// <summary>
        /// Case last clicked in the shop grid. The popup actions, the buy preview and the purchase
        /// coroutine all read it, so a new click changes what a pending Buy will use.
        /// </summary>
        private Case currentShopCase = null;
        private bool isCasePurchaseProcessing = false;
        private int buyCaseCount = 1;

        public float caseOpenAnimationDuration = 3f;
        /// <summary>
        /// isCaseAnimationPlaying is true only while the strip is sliding.
        /// isCaseOpenRequestInFlight stays true from the click until the dialog closes or the
        /// server refuses. Together they reject repeated open clicks.
        /// </summary>
        private bool isCaseAnimationPlaying = false;
        private bool isCaseOpenRequestInFlight;
        /// <summary>
        /// Set when a skin from the case list is sent to the Inspect scene, and cleared by
        /// CloseCaseInspect and CloseAllDialogsForMenuRestore.
        /// </summary>
        public bool isInspectingFromCase = false;
        /// <summary>
        /// Parallel lists: entry i in each describes wheel card i. PrepareWheelCoroutine sets them
        /// to null first and rebuilds them on every open, so null afterwards means the wheel could
        /// not be built.
        /// </summary>
        private List<Skin> wheelSkins;
        private List<int> wheelSkinTemplateIDs;
        private Skin winSkin;
        private int winSkinTemplateID = -1;
        /// <summary>
        /// Index of the pinned server skin on the wheel, and the card at that index, which
        /// TryGetRouletteTargetPosition centers in the viewport.
        /// </summary>
        private int wheelWinIndex;
        private RectTransform winningWheelItem;
        /// <summary>
        /// Grows to at least 80 cards. The first entries are the container's original children
        /// captured by CacheRouletteTemplates, and the rest are clones of animatedSkinItemPrefab.
        /// Cards are reused across spins and never destroyed here.
        /// </summary>
        private readonly List<AnimatedSkinItemUI> rouletteItemPool = new List<AnimatedSkinItemUI>(80);
        /// <summary>
        /// One snapshot per original child card, used by RestoreRouletteTemplates to bring the
        /// strip back to its designed look before each preview.
        /// </summary>
        private readonly List<RouletteTemplateSnapshot> rouletteTemplateSnapshots = new List<RouletteTemplateSnapshot>(5);
        private bool rouletteTemplatesCached;
        /// <summary>
        /// Captured once, so each new dialog open resets the content to where it was before any
        /// spin moved it.
        /// </summary>
        private Vector2 rouletteContainerInitialPosition;
        private bool rouletteContainerPositionCached;

        /// <summary>
        /// State of one original card before spins overwrote it: its label, colors, avatar sprite
        /// and visibility, active flag, and rect position and size.
        /// </summary>
        private sealed class RouletteTemplateSnapshot
        {
            public AnimatedSkinItemUI item;
            public string skinNameText;
            public Color rarityColor;
            public Sprite avatarSprite;
            public Color avatarColor;
            public bool avatarEnabled;
            public bool wasActive;
            public Vector2 anchoredPosition;
            public Vector2 sizeDelta;
        }

        /// <summary>
        /// Guards the ruble top-up flow. selectedRublesAmount is kept within 100–20100 by the
        /// slider range and the input clamp, and the confirm handler checks that range again.
        /// </summary>
        private bool isRulesPurchaseProcessing = false;
        private int selectedRublesAmount = 100;
        private int selectedPackageIndex = 0;
        private int purchaseMultiplier = 1;
        private bool isPurchaseProcessing = false;
        /// <summary>
        /// Gold to credit once an external gold payment succeeds. It is set before the request is
        /// sent and reset to 0 by OnPaymentSuccess or OnPaymentFailed.
        /// </summary>
        private int pendingGoldAmount = 0;
        /// <summary>
        /// selectedCase is the case shown in the open dialog, which can differ from
        /// currentShopCase. selectedCaseOwned records ownership at the moment the dialog opened.
        /// </summary>
        private Case selectedCase;
        private bool selectedCaseOwned;

        /// <summary>
        /// True from the ad click until the reward claim returns. It blocks new clicks and stops
        /// ApplyRewardedAdUi from re-enabling the button during that time.
        /// </summary>
        private bool _rewardedAdInProgress;

        /// <summary>
        /// _rewardedAdStatus holds the last status received. _hasRewardedAdStatus says whether it
        /// came from a successful fetch or claim. When the preload flag is set, the refresh
        /// coroutine preloads an ad after a successful fetch.
        /// </summary>
        private YandexAdsManager.MenuRewardedAdStatus _rewardedAdStatus;
        private bool _hasRewardedAdStatus;
        private bool _preloadRewardedAdAfterStatusRefresh;
        /// <summary>
        /// Starting at -999 lets the first OnEnable pass the 60-second cooldown at once. The stored
        /// coroutine handle is non-null while a fetch runs, so only one status fetch runs at a
        /// time.
        /// </summary>
        private float _lastRewardedAdStatusRefreshTime = -999f;
        private Coroutine _rewardedAdStatusRefreshCoroutine;
        private const float RewardedAdStatusRefreshCooldownSec = 60f;

        /// <summary>
        /// Runs before Start, so InitializeFirstPackage always has options to preview even when
        /// none were configured.
        /// </summary>
        private void Awake()
        {
            if (goldPurchaseOptions == null || goldPurchaseOptions.Length == 0)
            {
                goldPurchaseOptions = new GoldPurchaseOption[]
                {
                    new GoldPurchaseOption { name = "100 голды", goldAmount = 100, priceInRubles = 125     },
                    new GoldPurchaseOption { name = "500 голды", goldAmount = 500, priceInRubles = 500     },
                    new GoldPurchaseOption { name = "1000 голды", goldAmount = 1000, priceInRubles = 890    },
                    new GoldPurchaseOption { name = "3000 голды", goldAmount = 3000, priceInRubles = 1990   }
                };
                Debug.Log("[GoldPurchaseManager] ✅ Инициализированы цены голды по умолчанию");
            }
        }

        private void Start()
        {
            // Each button passes its own index to OnPackageButtonClicked, which opens the
            // confirmation panel for that option.
            if (packageButtons != null && packageButtons.Length == 4)
            {
                for (int i = 0; i < packageButtons.Length; i++)
                {
                    // The for-loop variable is shared across iterations, so without this copy
                    // every lambda would read its final value of 4, fail the range check and do
                    // nothing.
                    int packageIndex = i;
                    packageButtons[i].onClick.AddListener(() => OnPackageButtonClicked(packageIndex));
                }
            }
            else
            {
                Debug.LogWarning("[GoldPurchaseManager] ❌ packageButtons не назначены или их меньше 4!");
            }

            // Pins the multiplier UI at 1; purchase totals come straight from the option's single
            // price and gold amount.
            if (purchaseMultiplierSlider != null)
            {
                purchaseMultiplierSlider.minValue = 1f;
                purchaseMultiplierSlider.maxValue = 1f;
                purchaseMultiplierSlider.value = 1f;
                purchaseMultiplierSlider.interactable = false;
            }

            if (multiplierInputField != null)
            {
                multiplierInputField.text = "1";
                multiplierInputField.interactable = false;
            }

            if (confirmationPanel != null)
            {
                confirmationPanel.SetActive(false);
            }

            if (confirmButton != null)
                confirmButton.onClick.AddListener(OnConfirmPurchase);

            if (cancelButton != null)
                cancelButton.onClick.AddListener(OnCancelPurchase);

            // With no button assigned, WireGoldCurrencyCloseButtonIfNeeded borrows one from the
            // InventoryController's gold dialog.
            if (closeButton != null)
                closeButton.onClick.AddListener(OnCloseButtonClicked);
            else
                WireGoldCurrencyCloseButtonIfNeeded();

            if (rublesYesDialog != null)
                rublesYesDialog.SetActive(false);

            if (rublesAmountSlider != null)
            {
                // Whole-number range of 100 to 20100 in-game rubles, the same bounds used by the
                // input clamp and the confirm check. Each slider change is cast to int and
                // mirrored into the input field.
                rublesAmountSlider.minValue = 100;
                rublesAmountSlider.maxValue = 20100;
                rublesAmountSlider.wholeNumbers = true;
                rublesAmountSlider.value = 100;
                rublesAmountSlider.onValueChanged.AddListener((value) => OnRublesAmountChanged((int)value));
            }

            if (rublesAmountInputField != null)
            {
                rublesAmountInputField.text = "100";
                // onEndEdit fires only when editing finishes, so partial typing does not move the
                // slider; text that does not parse is ignored.
                rublesAmountInputField.onEndEdit.AddListener((value) => OnRublesInputChanged(value));
            }

            if (rublesConfirmButton != null)
                rublesConfirmButton.onClick.AddListener(OnRublesConfirmPurchase);

            if (rulesCancelButton != null)
                rulesCancelButton.onClick.AddListener(OnRulesCancelPurchase);

            if (openRublesToDialog != null)
                openRublesToDialog.onClick.AddListener(OnOpenRublesDialog);

            if (openGoldCurrencyDialogButton != null)
                openGoldCurrencyDialogButton.onClick.AddListener(OnOpenGoldCurrencyDialog);

            if (openCaseDialog != null)
            {
                openCaseDialog.SetActive(false);
                // References are resolved right after hiding the dialog; the lookups include
                // inactive children, so they still work.
                EnsureOpenCaseDialogReferences();
            }

            if (openCaseButton != null)
                openCaseButton.onClick.AddListener(OnOpenCaseButtonClicked);

            if (closeCaseDialog != null)
                closeCaseDialog.onClick.AddListener(OnCloseCaseDialog);

            // Instantiate copies the active state, so clones made in PrepareWheelCoroutine start
            // hidden until they are filled and shown.
            if (animatedSkinItemPrefab != null)
                animatedSkinItemPrefab.SetActive(false);

            if (buyCaseDialog != null)
                buyCaseDialog.SetActive(false);

            if (buyDialogCountSlider != null)
            {
                // Range 1–20, matching the clamp in both count handlers.
                buyDialogCountSlider.minValue = 1;
                buyDialogCountSlider.maxValue = 20;
                buyDialogCountSlider.value = 1;
                buyDialogCountSlider.onValueChanged.AddListener((value) => OnBuyCaseCountChanged((int)value));
            }

            if (buyDialogCountField != null)
            {
                buyDialogCountField.text = "1";
                buyDialogCountField.onEndEdit.AddListener((value) => OnBuyCaseCountFieldChanged(value));
            }

            if (buyDialogConfirmButton != null)
                buyDialogConfirmButton.onClick.AddListener(OnBuyCaseConfirm);

            if (buyDialogCancelButton != null)
                buyDialogCancelButton.onClick.AddListener(OnBuyCaseCancel);

            // The shop grid is built from Inventory.instance.cases, and the gold preview then
            // reads Inventory.instance.rubles without a null check, so the inventory singleton
            // must exist by now.
            InitializeCaseShop();
            InitializeFirstPackage();

            if (watchRewardAdButton != null)
                watchRewardAdButton.onClick.AddListener(OnWatchRewardAdClicked);

            // Also applied in OnEnable, so the layout is set again whenever the menu comes back.
            ApplyRewardedAdSafeArea();
        }

        /// <summary>
        /// Acts only on mobile platforms. It uses the explicit root, or else the ad button's parent
        /// when that is a RectTransform, and does nothing if neither exists.
        /// </summary>
        private void ApplyRewardedAdSafeArea()
        {
            if (!Application.isMobilePlatform)
                return;

            RectTransform panel = rewardedAdSafeAreaRoot;
            if (panel == null && watchRewardAdButton != null)
                panel = watchRewardAdButton.transform.parent as RectTransform;

            if (panel != null)
                MobileSafeArea.Apply(panel, true, false, true);
        }

        /// <summary>
        /// Unity calls OnEnable before the first Start, so the first status fetch starts before the
        /// listeners are wired. Later enables fetch only after the 60-second cooldown.
        /// </summary>
        private void OnEnable()
        {
            ApplyRewardedAdSafeArea();
            if (Time.realtimeSinceStartup - _lastRewardedAdStatusRefreshTime >= RewardedAdStatusRefreshCooldownSec)
                RefreshRewardedAdStatus(force: false);
        }

        /// <summary>
        /// Resets to option 0 and refreshes the preview texts without opening the confirmation
        /// panel.
        /// </summary>
        private void InitializeFirstPackage()
        {
            selectedPackageIndex = 0;
            purchaseMultiplier = 1;
            if (purchaseMultiplierSlider != null)
            {
                purchaseMultiplierSlider.value = 1f;
            }
            if (multiplierInputField != null)
            {
                multiplierInputField.text = "1";
            }
            UpdatePurchasePreview();
        }

        /// <summary>
        /// Ignores indexes outside the options array. A valid click resets the multiplier, shows
        /// the confirmation panel and refreshes the preview for that package.
        /// </summary>
        private void OnPackageButtonClicked(int packageIndex)
        {
            if (packageIndex < 0 || packageIndex >= goldPurchaseOptions.Length)
                return;

            selectedPackageIndex = packageIndex;
            purchaseMultiplier = 1;
            if (purchaseMultiplierSlider != null)
                purchaseMultiplierSlider.value = 1f;
            if (multiplierInputField != null)
                multiplierInputField.text = "1";

            if (confirmationPanel != null)
                confirmationPanel.SetActive(true);

            UpdatePurchasePreview();
            Debug.Log("[GoldPurchaseManager] Выбран пакет: " + goldPurchaseOptions[packageIndex].name);
        }

        private void OnMultiplierChanged(int newMultiplier)
        {
            purchaseMultiplier = newMultiplier;
            if (multiplierInputField != null)
                multiplierInputField.text = newMultiplier.ToString();
            UpdatePurchasePreview();
        }

        /// <summary>
        /// Parses and clamps the text: "35" becomes 20 and "0" becomes 1. Text that does not parse
        /// leaves the multiplier unchanged, but the preview is still refreshed.
        /// </summary>
        private void OnMultiplierInputChanged(string value)
        {
            if (int.TryParse(value, out int newMultiplier))
            {
                newMultiplier = Mathf.Clamp(newMultiplier, 1, 20);
                purchaseMultiplier = newMultiplier;

                if (purchaseMultiplierSlider != null)
                    purchaseMultiplierSlider.value = newMultiplier;
            }
            UpdatePurchasePreview();
        }

        /// <summary>
        /// Shows the chosen option's name, gold and ruble price, and the shortfall when rubles are
        /// insufficient. Returns early for an index outside the options array.
        /// </summary>
        private void UpdatePurchasePreview()
        {
            if (selectedPackageIndex < 0 || selectedPackageIndex >= goldPurchaseOptions.Length)
                return;

            GoldPurchaseOption option = goldPurchaseOptions[selectedPackageIndex];
            int totalGold = option.goldAmount;
            int totalCost = option.priceInRubles;
            int playerRubles = Inventory.instance.rubles;
            bool hasEnoughFunds = playerRubles >= totalCost;

            if (packageNameText != null)
                packageNameText.text = option.name;

            if (purchaseAmountText != null)
                purchaseAmountText.text = $"Gold x1";

            if (addGoldText != null)
                addGoldText.text = totalGold.ToString();

            if (spendRublesText != null)
                spendRublesText.text = totalCost.ToString();

            if (notEnoughFundsText != null)
            {
                if (!hasEnoughFunds)
                {
                    // Example: a 500-ruble package with 320 rubles held gives a shortfall of 180
                    // in the warning.
                    int rubbonsNeeded = totalCost - playerRubles;
                    notEnoughFundsText.text = GameLocalization.Translate("Недостаточно рублей! Не хватает " + rubbonsNeeded + " ₽");
                    notEnoughFundsText.gameObject.SetActive(true);
                }
                else
                {
                    notEnoughFundsText.gameObject.SetActive(false);
                }
            }

            // Enabled whenever no purchase is running, even when funds are short, because a
            // shortfall switches the purchase to external payment instead of blocking it.
            if (confirmButton != null)
                confirmButton.interactable = !isPurchaseProcessing;

            Debug.Log($"[GoldPurchaseManager] Preview: {totalGold} золота (x{purchaseMultiplier}) за {totalCost} рублей. Достаточно средств: {hasEnoughFunds}");
        }

        /// <summary>
        /// The funds check at click time picks the branch: enough rubles means a local exchange,
        /// otherwise an external payment request. Repeat clicks during processing are ignored.
        /// </summary>
        private void OnConfirmPurchase()
        {
            if (isPurchaseProcessing)
                return;

            if (selectedPackageIndex < 0 || selectedPackageIndex >= goldPurchaseOptions.Length)
                return;

            GoldPurchaseOption selectedOption = goldPurchaseOptions[selectedPackageIndex];
            int goldAmount = selectedOption.goldAmount;
            int cost = selectedOption.priceInRubles;
            bool hasEnoughFunds = Inventory.instance.rubles >= cost;

            StartCoroutine(ProcessPurchaseCoroutine(goldAmount, cost, hasEnoughFunds));
        }

        /// <summary>
        /// Both branches end in the shared cleanup below, which closes the panel, resets to package
        /// 0 and re-enables confirm. isPurchaseProcessing blocks new confirms until that cleanup or
        /// a payment callback clears it.
        /// </summary>
        private IEnumerator ProcessPurchaseCoroutine(int goldAmount, int cost, bool hasEnoughFunds)
        {
            isPurchaseProcessing = true;

            if (confirmButton != null)
                confirmButton.interactable = false;

            if (processingStatusText != null)
                processingStatusText.text = GameLocalization.Translate("⏳ Обработка...");

            if (hasEnoughFunds)
            {
                Debug.Log($"[GoldPurchaseManager] 💳 Локальная покупка: +{goldAmount} золота, -{cost} рублей");

                // The balances change immediately; the following waits only keep the status text
                // on screen.
                Inventory.instance.SpendRubles(cost);
                Inventory.instance.AddMoney(goldAmount);

                yield return new WaitForSeconds(1.5f);

                if (processingStatusText != null)
                    processingStatusText.text = GameLocalization.Translate("✅ Успешно!");

                yield return new WaitForSeconds(2f);
            }
            else
            {
                Debug.Log($"[GoldPurchaseManager] 💳 Рублей не хватает ({Inventory.instance.rubles}/{cost}) - создаем внешнюю оплату");

                // Stored before sending, because OnPaymentSuccess credits this value and not the
                // amount field of the reply, which carries the ruble price.
                pendingGoldAmount = goldAmount;

                // For the default 3000-gold option the request carries amount 1990 (rubles to pay)
                // and goldAmount 3000, with orderType "gold" so the reply can be routed back here.
                JObject paymentRequest = new JObject
                {
                    ["type"]          = "create_payment",
                    ["amount"]        = cost,
                    ["goldAmount"]    = goldAmount,
                    ["orderType"]     = "gold",
                    ["paymentMethod"] = "any",
                    ["description"]   = $"Purchase {goldAmount} gold"
                };

                // The client is looked up again on every poll, because it may appear or become
                // ready later. The loop checks ten times at 0.5-second intervals, up to 5 seconds,
                // before giving up.
                var donationClient = PlayerStatusManager.Instance != null ? PlayerStatusManager.Instance.donationServerClient : null;

                float donationWait = 0f;
                while ((donationClient == null || !donationClient.IsReadyToSend) && donationWait < 5f)
                {
                    if (processingStatusText != null)
                        processingStatusText.text = GameLocalization.Translate("⏳ Подключение...");
                    yield return new WaitForSeconds(0.5f);
                    donationWait += 0.5f;
                    if (PlayerStatusManager.Instance != null)
                        donationClient = PlayerStatusManager.Instance.donationServerClient;
                }

                if (donationClient != null && donationClient.IsReadyToSend)
                {
                    // Fire-and-forget: the callback only logs a failure, and the coroutine moves
                    // on either way. The payment page is opened later, when a payment_created
                    // reply reaches HandlePaymentMessage.
                    donationClient.SendServerMessage(paymentRequest, (success) =>
                    {
                        if (!success)
                            Debug.LogError("[GoldPurchaseManager] ❌ Ошибка отправки запроса оплаты");
                    });

                    if (processingStatusText != null)
                        processingStatusText.text = GameLocalization.Translate("🌐 Открываем оплату...");

                    yield return new WaitForSeconds(1f);
                }
                else
                {
                    if (processingStatusText != null)
                        processingStatusText.text = GameLocalization.Translate("❌ Нет соединения");
                    Debug.LogError("[GoldPurchaseManager] donationServerClient или соединение не готовы");
                    yield return new WaitForSeconds(2f);
                }
            }

            // Runs after both branches. The processing flag is cleared here even when an external
            // payment is still pending, and a later success still credits pendingGoldAmount.
            if (confirmationPanel != null)
                confirmationPanel.SetActive(false);

            isPurchaseProcessing = false;

            if (processingStatusText != null)
                processingStatusText.text = "";

            selectedPackageIndex = 0;
            purchaseMultiplier = 1;

            if (purchaseMultiplierSlider != null)
                purchaseMultiplierSlider.value = 1f;

            if (multiplierInputField != null)
                multiplierInputField.text = "1";

            if (confirmButton != null)
                confirmButton.interactable = true;

            UpdatePurchasePreview();
        }

        /// <summary>
        /// Hides the panel and resets the selection to package 0.
        /// </summary>
        private void OnCancelPurchase()
        {
            if (confirmationPanel != null)
                confirmationPanel.SetActive(false);

            selectedPackageIndex = 0;
            purchaseMultiplier = 1;
        }

        /// <summary>
        /// Public entry points, so other UI can open these dialogs through the same handlers as
        /// this object's buttons.
        /// </summary>
        public void ShowRublesDialog()
        {
            OnOpenRublesDialog();
        }

        public void ShowGoldCurrencyDialog()
        {
            OnOpenGoldCurrencyDialog();
        }

        /// <summary>
        /// The gold dialog itself belongs to Menu; without Menu.Instance only an error is logged.
        /// </summary>
        private void OnOpenGoldCurrencyDialog()
        {
            PlayerStatusManager.PlayUIClickSound();
            if (Menu.Instance != null)
                Menu.Instance.OpenGoldPurchasePanel();
            else
                Debug.LogError("[GoldPurchaseManager] Menu.Instance не найден — не могу открыть GoldCurrencyDialog");
        }

        /// <summary>
        /// Always starts at 100. Setting the slider raises onValueChanged only when the value
        /// actually changes, so the preview is refreshed explicitly as well.
        /// </summary>
        private void OnOpenRublesDialog()
        {
            Debug.Log("[GoldPurchaseManager] 💳 Открытие диалога покупки рублей");

            selectedRublesAmount = 100;
            if (rublesAmountSlider != null)
                rublesAmountSlider.value = 100;
            if (rublesAmountInputField != null)
                rublesAmountInputField.text = "100";

            UpdateRublesPreview();

            if (rublesYesDialog != null)
                rublesYesDialog.SetActive(true);
        }

        private void OnRublesAmountChanged(int newAmount)
        {
            selectedRublesAmount = newAmount;
            if (rublesAmountInputField != null)
                rublesAmountInputField.text = newAmount.ToString();
            UpdateRublesPreview();

            Debug.Log($"[GoldPurchaseManager] Слайдер: выбрано {newAmount} рублей");
        }

        /// <summary>
        /// Clamps parsed input, so "50" becomes 100 and "30000" becomes 20100. Setting the slider
        /// then fires OnRublesAmountChanged, which writes the clamped number back into the field.
        /// Text that does not parse is ignored.
        /// </summary>
        private void OnRublesInputChanged(string value)
        {
            if (int.TryParse(value, out int amount))
            {
                amount = Mathf.Clamp(amount, 100, 20100);
                selectedRublesAmount = amount;
                if (rublesAmountSlider != null)
                    rublesAmountSlider.value = amount;
                UpdateRublesPreview();

                Debug.Log($"[GoldPurchaseManager] Input: выбрано {amount} рублей");
            }
        }

        /// <summary>
        /// In-game rubles map 1:1 to real rubles, so both labels show the same number, for example
        /// +500 ₽ and ~500 ₽.
        /// </summary>
        private void UpdateRublesPreview()
        {
            int purchaseAmount = selectedRublesAmount;
            int realPrice = selectedRublesAmount;

            if (rublesAmountDisplayText != null)
                rublesAmountDisplayText.text = $"+{purchaseAmount} ₽";

            if (realCurrencyDisplayText != null)
                realCurrencyDisplayText.text = GameLocalization.Translate($"~{realPrice} ₽ (реальных)");

            Debug.Log($"[GoldPurchaseManager] Preview Rubles: {purchaseAmount} игровых ₽ = {realPrice} реальных ₽");
        }

        /// <summary>
        /// Rejects a repeat while a top-up runs, and any amount outside 100–20100.
        /// </summary>
        private void OnRublesConfirmPurchase()
        {
            if (isRulesPurchaseProcessing)
                return;

            if (selectedRublesAmount < 100 || selectedRublesAmount > 20100)
            {
                Debug.LogWarning("[GoldPurchaseManager] ❌ Некорректное количество рублей");
                return;
            }

            StartCoroutine(ProcessRulesPurchaseCoroutine(selectedRublesAmount));
        }

        /// <summary>
        /// Follows the external branch of the gold flow, but the balance never changes here. Rubles
        /// are credited only when OnPaymentSuccess receives orderType "rubles" together with the
        /// amount from the server message.
        /// </summary>
        private IEnumerator ProcessRulesPurchaseCoroutine(int rublesAmount)
        {
            isRulesPurchaseProcessing = true;

            if (rublesConfirmButton != null)
                rublesConfirmButton.interactable = false;

            if (rublesProcessingStatusText != null)
                rublesProcessingStatusText.text = GameLocalization.Translate("⏳ Обработка...");

            Debug.Log($"[GoldPurchaseManager] 💳 Создаем платеж на покупку рублей: +{rublesAmount} ₽");

            // Unlike the gold request there is no goldAmount or paymentMethod; orderType "rubles"
            // routes the reply.
            JObject paymentRequest = new JObject
            {
                ["type"] = "create_payment",
                ["amount"] = rublesAmount,
                ["orderType"] = "rubles",
                ["description"] = $"Purchase {rublesAmount} rubles"
            };

            var donationClient = PlayerStatusManager.Instance != null ? PlayerStatusManager.Instance.donationServerClient : null;

            float donationWait = 0f;
            while ((donationClient == null || !donationClient.IsReadyToSend) && donationWait < 5f)
            {
                if (rublesProcessingStatusText != null)
                    rublesProcessingStatusText.text = GameLocalization.Translate("⏳ Подключение...");
                yield return new WaitForSeconds(0.5f);
                donationWait += 0.5f;
                if (PlayerStatusManager.Instance != null)
                    donationClient = PlayerStatusManager.Instance.donationServerClient;
            }

            if (donationClient != null && donationClient.IsReadyToSend)
            {
                donationClient.SendServerMessage(paymentRequest, (success) =>
                {
                    if (!success)
                        Debug.LogError("[GoldPurchaseManager] ❌ Ошибка отправки запроса оплаты рублей");
                });

                if (rublesProcessingStatusText != null)
                    rublesProcessingStatusText.text = GameLocalization.Translate("🌐 Открываем оплату...");

                yield return new WaitForSeconds(1f);
            }
            else
            {
                if (rublesProcessingStatusText != null)
                    rublesProcessingStatusText.text = GameLocalization.Translate("❌ Нет соединения");
                Debug.LogError("[GoldPurchaseManager] donationServerClient или соединение не готовы");
                yield return new WaitForSeconds(2f);
            }

            // The dialog closes whether the request was sent or the connection wait timed out.
            if (rublesYesDialog != null)
                rublesYesDialog.SetActive(false);

            isRulesPurchaseProcessing = false;

            if (rublesProcessingStatusText != null)
                rublesProcessingStatusText.text = "";

            if (rublesConfirmButton != null)
                rublesConfirmButton.interactable = true;

            Debug.Log($"[GoldPurchaseManager] 💳 Диалог рублей закрыт");
        }

        /// <summary>
        /// Hides the dialog and clears the status text; the processing flag and the selected amount
        /// are left as they are.
        /// </summary>
        private void OnRulesCancelPurchase()
        {
            if (rublesYesDialog != null)
                rublesYesDialog.SetActive(false);

            if (rublesProcessingStatusText != null)
                rublesProcessingStatusText.text = "";

            Debug.Log("[GoldPurchaseManager] Покупка рублей отменена");
        }

        /// <summary>
        /// Prefers the controller referenced by Menu. Otherwise it searches the scene, including
        /// inactive objects. Callers receive null when neither exists.
        /// </summary>
        private InventoryController GetInventoryController()
        {
            if (Menu.Instance != null && Menu.Instance.inventoryPanelController != null)
                return Menu.Instance.inventoryPanelController;
            return FindFirstObjectByType<InventoryController>(FindObjectsInactive.Include);
        }

        /// <summary>
        /// Both properties repeat the controller lookup on every access.
        /// </summary>
        private Transform CaseShopContainer
        {
            get { return GetInventoryController()?.caseShopContainer; }
        }

        private GameObject CaseShopItemPrefab
        {
            get { return GetInventoryController()?.caseShopItemPrefab; }
        }

        /// <summary>
        /// Takes the controller's explicit close button, or else the first child Button whose name
        /// contains "close", "back" or "exit" in any letter case; for example "BtnBack" matches.
        /// Returns early when no controller exists.
        /// </summary>
        public void WireGoldCurrencyCloseButtonIfNeeded()
        {
            InventoryController inv = GetInventoryController();
            if (inv == null)
                return;

            if (inv.goldCurrencyCloseButton != null)
                closeButton = inv.goldCurrencyCloseButton;
            else if (inv.goldCurrencyDialog != null)
            {
                Button[] buttons = inv.goldCurrencyDialog.GetComponentsInChildren<Button>(true);
                foreach (Button btn in buttons)
                {
                    string n = btn.name;
                    if (n.IndexOf("close", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("back", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.IndexOf("exit", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        closeButton = btn;
                        break;
                    }
                }
            }

            if (closeButton != null)
            {
                // Removing before adding keeps repeated calls from stacking duplicate click
                // handlers on the same button.
                closeButton.onClick.RemoveListener(OnCloseButtonClicked);
                closeButton.onClick.AddListener(OnCloseButtonClicked);
            }
        }

        /// <summary>
        /// Looks up the skin list layout by a name containing "SetInclude" or "Content", and falls
        /// back to the first LayoutGroup. When no prefab is assigned, an existing CaseSkinItemUI
        /// child of that list becomes the template.
        /// </summary>
        private void EnsureOpenCaseDialogReferences()
        {
            if (openCaseDialog == null)
                return;

            if (caseSkinsListSetIncludeLayout == null)
            {
                LayoutGroup[] layouts = openCaseDialog.GetComponentsInChildren<LayoutGroup>(true);
                foreach (LayoutGroup layout in layouts)
                {
                    if (layout.name.IndexOf("SetInclude", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        layout.name.IndexOf("Content", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        caseSkinsListSetIncludeLayout = layout;
                        break;
                    }
                }

                // The fallback can still be null when the dialog has no LayoutGroup at all;
                // PopulateCaseSkinsListUI then logs and stops.
                if (caseSkinsListSetIncludeLayout == null)
                    caseSkinsListSetIncludeLayout = openCaseDialog.GetComponentInChildren<LayoutGroup>(true);
            }

            if (caseSkinItemPrefab == null && caseSkinsListSetIncludeLayout != null)
            {
                CaseSkinItemUI template = caseSkinsListSetIncludeLayout.GetComponentInChildren<CaseSkinItemUI>(true);
                if (template != null)
                    caseSkinItemPrefab = template.gameObject;
            }
        }

        /// <summary>
        /// Hides every dialog owned here plus the controller's gold dialog, and clears the
        /// animation, inspect and selection state before the menu is shown again.
        /// </summary>
        public void CloseAllDialogsForMenuRestore()
        {
            if (openCaseDialog != null)
                openCaseDialog.SetActive(false);
            if (buyCaseDialog != null)
                buyCaseDialog.SetActive(false);
            if (confirmationPanel != null)
                confirmationPanel.SetActive(false);
            if (rublesYesDialog != null)
                rublesYesDialog.SetActive(false);

            InventoryController inv = GetInventoryController();
            if (inv != null)
                inv.CloseGoldCurrencyDialog();

            isCaseAnimationPlaying = false;
            isInspectingFromCase = false;
            selectedCase = null;
        }

        /// <summary>
        /// Closes the gold dialog through the controller's reference and resets the package
        /// selection.
        /// </summary>
        private void OnCloseButtonClicked()
        {
            Debug.Log("[GoldPurchaseManager] Close button clicked - closing Gold Currency Dialog");

            InventoryController inv = GetInventoryController();
            if (inv != null && inv.goldCurrencyDialog != null)
                inv.goldCurrencyDialog.SetActive(false);

            if (confirmationPanel != null)
                confirmationPanel.SetActive(false);

            selectedPackageIndex = 0;
            purchaseMultiplier = 1;
        }

        /// <summary>
        /// Order matters: the popup blocker is hidden, the case and its ownership are recorded, and
        /// the roulette strip is returned to its original cards (cached on the first call). Then
        /// the skins are sorted by rarity, the header is filled and the list is rebuilt before the
        /// dialog is shown.
        /// </summary>
        public void ShowOpenCaseDialog(Case caseData)
        {
            if (caseData == null)
            {
                Debug.LogError("[GoldPurchaseManager] ❌ Нет данных кейса");
                return;
            }

            InventoryController inv = GetInventoryController();
            if (inv != null && inv.inventoryPopupBlocker != null)
                inv.inventoryPopupBlocker.gameObject.SetActive(false);

            selectedCase = caseData;
            // Unowned cases open as a preview with the open button disabled.
            selectedCaseOwned = IsCaseOwned(caseData);
            EnsureOpenCaseDialogReferences();
            CacheRouletteTemplates();
            RestoreRouletteTemplates();

            if (selectedCase != null && selectedCase.skins != null)
                selectedCase.skins = Inventory.SortCaseSkinsByRarity(selectedCase);

            if (caseNameText != null)
                caseNameText.text = FormatCaseName(caseData);

            if (caseAvatarImage != null && caseData.icon != null)
                caseAvatarImage.sprite = caseData.icon;

            PopulateCaseSkinsListUI();

            if (openCaseDialog != null)
            {
                openCaseDialog.SetActive(true);
                if (openCaseButton != null)
                    openCaseButton.interactable = selectedCaseOwned;
                if (!selectedCaseOwned)
                    Debug.Log("[GoldPurchaseManager] Case preview opened without ownership; opening disabled");
                Debug.Log($"[GoldPurchaseManager] 📦 Диалог кейса '{caseData.DisplayName}' открыт");
            }
        }

        /// <summary>
        /// A case counts as owned only when an inventory entry has the same positive instanceId and
        /// the same id. Shop template cases with an instanceId of 0 or less never match.
        /// </summary>
        private bool IsCaseOwned(Case caseData)
        {
            if (caseData == null || Inventory.instance == null || Inventory.instance.casesInInventory == null)
                return false;

            foreach (Case ownedCase in Inventory.instance.casesInInventory)
            {
                if (ownedCase != null && ownedCase.instanceId > 0 && ownedCase.instanceId == caseData.instanceId && ownedCase.id == caseData.id)
                    return true;
            }

            return false;
        }

        private static string FormatCaseName(Case caseData)
        {
            return caseData.DisplayName;
        }

        /// <summary>
        /// Succeeds once. When the container has no AnimatedSkinItemUI children the flag stays
        /// false and the next call scans again. The container position is recorded only on the
        /// first scan.
        /// </summary>
        private void CacheRouletteTemplates()
        {
            if (rouletteTemplatesCached || animatedContainer == null)
            {
                return;
            }

            RectTransform container = animatedContainer.transform as RectTransform;
            if (!rouletteContainerPositionCached && container != null)
            {
                rouletteContainerInitialPosition = container.anchoredPosition;
                rouletteContainerPositionCached = true;
            }

            Transform containerTransform = animatedContainer.transform;
            for (int i = 0; i < containerTransform.childCount; i++)
            {
                AnimatedSkinItemUI item = containerTransform.GetChild(i).GetComponent<AnimatedSkinItemUI>();
                // The Contains check keeps a repeated scan from adding the same card twice.
                if (item == null || rouletteItemPool.Contains(item))
                {
                    continue;
                }

                rouletteItemPool.Add(item);
                rouletteTemplateSnapshots.Add(CaptureRouletteTemplate(item));
            }

            rouletteTemplatesCached = rouletteTemplateSnapshots.Count > 0;
            Debug.Log($"[GoldPurchaseManager] Cached {rouletteTemplateSnapshots.Count} original roulette card templates.");
        }

        /// <summary>
        /// Missing parts get neutral defaults: null text and sprite, white colors, disabled avatar,
        /// zero position and size.
        /// </summary>
        private static RouletteTemplateSnapshot CaptureRouletteTemplate(AnimatedSkinItemUI item)
        {
            RectTransform rect = item.transform as RectTransform;
            return new RouletteTemplateSnapshot
            {
                item = item,
                skinNameText = item.skinNameText != null ? item.skinNameText.text : null,
                rarityColor = item.rarityImage != null ? item.rarityImage.color : Color.white,
                avatarSprite = item.avatarImage != null ? item.avatarImage.sprite : null,
                avatarColor = item.avatarImage != null ? item.avatarImage.color : Color.white,
                avatarEnabled = item.avatarImage != null && item.avatarImage.enabled,
                wasActive = item.gameObject.activeSelf,
                anchoredPosition = rect != null ? rect.anchoredPosition : Vector2.zero,
                sizeDelta = rect != null ? rect.sizeDelta : Vector2.zero
            };
        }

        /// <summary>
        /// Resets the container position even when nothing was captured. It then hides every pooled
        /// card, puts each original card back as a child in its captured sibling order with its
        /// saved visuals and layout, and leaves cloned extras hidden.
        /// </summary>
        private void RestoreRouletteTemplates()
        {
            if (animatedContainer == null)
            {
                return;
            }

            RectTransform container = animatedContainer.transform as RectTransform;
            if (rouletteContainerPositionCached && container != null)
            {
                container.anchoredPosition = rouletteContainerInitialPosition;
            }

            if (rouletteTemplateSnapshots.Count == 0)
            {
                return;
            }

            Transform containerTransform = animatedContainer.transform;
            for (int i = 0; i < rouletteItemPool.Count; i++)
            {
                AnimatedSkinItemUI item = rouletteItemPool[i];
                if (item != null)
                {
                    item.gameObject.SetActive(false);
                }
            }

            for (int i = 0; i < rouletteTemplateSnapshots.Count; i++)
            {
                RouletteTemplateSnapshot snapshot = rouletteTemplateSnapshots[i];
                AnimatedSkinItemUI item = snapshot.item;
                if (item == null)
                {
                    continue;
                }

                item.transform.SetParent(containerTransform, false);
                item.transform.SetSiblingIndex(i);
                if (item.skinNameText != null && snapshot.skinNameText != null)
                {
                    item.skinNameText.text = snapshot.skinNameText;
                }
                if (item.rarityImage != null)
                {
                    item.rarityImage.color = snapshot.rarityColor;
                }
                if (item.avatarImage != null)
                {
                    item.avatarImage.sprite = snapshot.avatarSprite;
                    item.avatarImage.color = snapshot.avatarColor;
                    item.avatarImage.enabled = snapshot.avatarEnabled;
                }

                RectTransform rect = item.transform as RectTransform;
                if (rect != null)
                {
                    rect.anchoredPosition = snapshot.anchoredPosition;
                    rect.sizeDelta = snapshot.sizeDelta;
                }
                item.gameObject.SetActive(snapshot.wasActive);
            }

            // The canvas update and immediate rebuild give the restored cards valid positions
            // within the same frame.
            Canvas.ForceUpdateCanvases();
            if (animatedContainer.TryGetComponent<RectTransform>(out RectTransform layoutRect))
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRect);
            }
        }

        /// <summary>
        /// Clears the list and spawns one entry per case skin found in Inventory.instance.skins,
        /// each wired to OnCaseSkinClicked. It stops with an error when the case, layout or
        /// template is missing.
        /// </summary>
        private void PopulateCaseSkinsListUI()
        {
            EnsureOpenCaseDialogReferences();

            if (selectedCase == null)
            {
                Debug.LogError("[GoldPurchaseManager] ❌ selectedCase == null");
                return;
            }

            if (caseSkinsListSetIncludeLayout == null)
            {
                Debug.LogError("[GoldPurchaseManager] ❌ caseSkinsListSetIncludeLayout == null");
                return;
            }

            if (caseSkinItemPrefab == null)
            {
                Debug.LogError("[GoldPurchaseManager] ❌ caseSkinItemPrefab == null");
                return;
            }

            foreach (Transform child in caseSkinsListSetIncludeLayout.transform)
            {
                // The template may itself be a child of this list, so it is hidden rather than
                // destroyed.
                if (child.gameObject == caseSkinItemPrefab)
                {
                    child.gameObject.SetActive(false);
                    continue;
                }

                // Destroy takes effect at the end of the frame, so removing children while
                // iterating the transform does not skip any.
                Destroy(child.gameObject);
            }

            if (selectedCase.skins == null || selectedCase.skins.Length == 0)
            {
                Debug.LogWarning("[GoldPurchaseManager] ⚠️ selectedCase.skins пуст");
                return;
            }

            // The sorted array is written back to the case, so this list and the later wheel pool
            // read the same order.
            selectedCase.skins = Inventory.SortCaseSkinsByRarity(selectedCase);
            Debug.Log($"[GoldPurchaseManager] 🎯 Спавню {selectedCase.skins.Length} скинов в список кейса '{selectedCase.DisplayName}' по редкости");

            foreach (var chanceCaseItem in selectedCase.skins)
            {
                Skin skinData = null;
                // IDs at or beyond the skins array length are skipped with a warning instead of
                // spawning an empty entry.
                if (Inventory.instance.skins != null && chanceCaseItem.skinID < Inventory.instance.skins.Length)
                {
                    skinData = Inventory.instance.skins[chanceCaseItem.skinID];
                }

                if (skinData != null)
                {
                    GameObject itemObj = Instantiate(caseSkinItemPrefab, caseSkinsListSetIncludeLayout.transform);
                    itemObj.SetActive(true);

                    CaseSkinItemUI itemUI = itemObj.GetComponent<CaseSkinItemUI>();
                    if (itemUI != null)
                    {
                        itemUI.SetSkinData(skinData, chanceCaseItem.skinID, OnCaseSkinClicked);
                        Debug.Log($"[GoldPurchaseManager] ✅ Спавнен скин: {skinData.name} (templateID={chanceCaseItem.skinID})");
                    }
                }
                else
                {
                    Debug.LogWarning($"[GoldPurchaseManager] ⚠️ Скин #{chanceCaseItem.skinID} не найден в Inventory.instance.skins!");
                }
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(caseSkinsListSetIncludeLayout.GetComponent<RectTransform>());
            Debug.Log($"[GoldPurchaseManager] ✅ Список скинов кейса заполнен ({selectedCase.skins.Length} скинов)");
        }

        /// <summary>
        /// Sets the inspect flag before loading, so the Inspect scene's return path can tell the
        /// request came from a case.
        /// </summary>
        private void OnCaseSkinClicked(int skinID)
        {
            Debug.Log($"[GoldPurchaseManager] 👀 Скин #{skinID} выбран - загрузка Inspect");
            isInspectingFromCase = true;
            StartCoroutine(LoadInspectSceneCoroutine(skinID));
        }

        /// <summary>
        /// Loads the Inspect scene additively, so the menu stays loaded underneath and
        /// CloseCaseInspect can return to the dialog.
        /// </summary>
        private IEnumerator LoadInspectSceneCoroutine(int skinID)
        {
            SceneManager.LoadScene("Inspect", LoadSceneMode.Additive);

            // LoadScene finishes on a later frame; waiting four end-of-frame points lets the
            // scene's objects exist before InspectController is searched for.
            for (int i = 0; i < 4; i++)
                yield return new WaitForEndOfFrame();

            InspectController inspectController = FindFirstObjectByType<InspectController>();
            if (inspectController != null)
            {
                inspectController.SetupSkin(skinID, fromCase: true);
                Debug.Log($"[GoldPurchaseManager] ✅ Скин #{skinID} загружен для осмотра из кейса");
            }
            else
            {
                Debug.LogError("[GoldPurchaseManager] ❌ InspectController не найден!");
            }
        }

        /// <summary>
        /// Checks run in order: a case is selected, it is still owned, and nothing is running.
        /// Ownership is checked again here because the dialog may have stayed open since it was
        /// shown.
        /// </summary>
        private void OnOpenCaseButtonClicked()
        {
            if (selectedCase == null)
            {
                Debug.LogWarning("[GoldPurchaseManager] ❌ Кейс не выбран");
                return;
            }

            // Disabling the button as well keeps the refused state visible.
            if (!IsCaseOwned(selectedCase))
            {
                Debug.LogWarning("[GoldPurchaseManager] Opening denied: selected case is not owned");
                if (openCaseButton != null)
                    openCaseButton.interactable = false;
                return;
            }

            if (isCaseAnimationPlaying || isCaseOpenRequestInFlight)
                return;

            // Set before the coroutine starts, so a second click in the same frame is rejected.
            isCaseOpenRequestInFlight = true;
            StartCoroutine(OpenCaseFlowCoroutine());
        }

        /// <summary>
        /// The server picks the skin first, the local inventory is updated next, then the wheel is
        /// built around that result and animated. A server refusal restores the UI and the open
        /// button, and nothing else changes.
        /// </summary>
        private IEnumerator OpenCaseFlowCoroutine()
        {
            DisableCaseUIInteraction();

            if (openCaseButton != null)
                openCaseButton.interactable = false;

            int caseTemplateId = selectedCase.id;
            Inventory.OpenCaseServerResult serverResult = default;
            bool serverFinished = false;

            // The callback may run after the nested coroutine returns, so the loop below waits on
            // the flag.
            yield return Inventory.instance.OpenCaseOnServerCoroutine(caseTemplateId, selectedCase, (result) =>
            {
                serverResult = result;
                serverFinished = true;
            });

            // Spins one frame at a time until the server callback reports a result.
            while (!serverFinished)
                yield return null;

            if (!serverResult.success)
            {
                Debug.LogError("[GoldPurchaseManager] ❌ Сервер не открыл кейс: " + serverResult.message);
                isCaseOpenRequestInFlight = false;
                EnableCaseUIInteraction();
                if (openCaseButton != null)
                    openCaseButton.interactable = true;
                yield break;
            }

            // An out-of-range or negative template id leaves winSkin null; PrepareWheelCoroutine
            // then refuses to build the wheel.
            winSkinTemplateID = serverResult.skinTemplateId;
            winSkin = null;
            if (Inventory.instance.skins != null && winSkinTemplateID >= 0 && winSkinTemplateID < Inventory.instance.skins.Length)
            {
                winSkin = Inventory.instance.skins[winSkinTemplateID];
            }

            Debug.Log($"[GoldPurchaseManager] 🎲 Серверный дроп: templateID={winSkinTemplateID}, instanceID={serverResult.instanceId}");

            // Inventory changes only with a positive instance id and a valid template id. The case
            // is removed by its instanceId when positive, otherwise by its id, and the new skin is
            // flagged as new for the notification badge.
            if (serverResult.instanceId > 0 && serverResult.skinTemplateId >= 0 && selectedCase != null)
            {
                Inventory.instance.RemoveCaseLocalOnly(selectedCase.instanceId > 0 ? selectedCase.instanceId : selectedCase.id);
                Inventory.instance.AddSkinWithInstanceID(serverResult.skinTemplateId, serverResult.instanceId);
                Inventory.instance.SetNewSkinFlag(serverResult.instanceId);
            }

            // A failed preparation leaves wheelSkins null or empty. The dialog then closes without
            // animation, and the skin is already in the inventory.
            yield return StartCoroutine(PrepareWheelCoroutine(winSkinTemplateID));
            if (wheelSkins == null || wheelSkins.Count == 0)
            {
                FinishCaseOpenWithoutAnimation();
                yield break;
            }

            yield return StartCoroutine(PlayCaseOpenAnimation());
        }

        /// <summary>
        /// Builds the 80-card strip: it validates its inputs, makes a rarity-weighted pool from the
        /// case skins, draws random fillers, pins the server skin at index 70, tops the card pool
        /// up to 80 and lays out the cards. Every early exit leaves wheelSkins null.
        /// </summary>
        private IEnumerator PrepareWheelCoroutine(int forcedWinTemplateId)
        {
            Debug.Log($"[GoldPurchaseManager] 🎡 Подготовка рулетки для {selectedCase?.DisplayName}, winTemplateID={forcedWinTemplateId}");

            wheelSkins = null;
            wheelSkinTemplateIDs = null;

            if (animatedContainer == null
                || animatedSkinItemPrefab == null
                || Inventory.instance == null
                || Inventory.instance.skins == null
                || forcedWinTemplateId < 0
                || forcedWinTemplateId >= Inventory.instance.skins.Length
                || Inventory.instance.skins[forcedWinTemplateId] == null
                || selectedCase == null
                || selectedCase.skins == null
                || selectedCase.skins.Length == 0)
            {
                Debug.LogError("[GoldPurchaseManager] Cannot prepare roulette: missing container, case skins, or server-winning skin template.");
                yield break;
            }

            // The sorted skins are written back to the case before the pool is built.
            if (selectedCase.skins != null)
                selectedCase.skins = Inventory.SortCaseSkinsByRarity(selectedCase);
            CacheRouletteTemplates();
            // Aborts when there are no captured cards and the prefab cannot provide
            // AnimatedSkinItemUI clones.
            if (rouletteItemPool.Count == 0 && animatedSkinItemPrefab.GetComponent<AnimatedSkinItemUI>() == null)
            {
                Debug.LogError("[GoldPurchaseManager] Roulette card template is missing AnimatedSkinItemUI.");
                yield break;
            }

            // Each case skin is added as many times as its weight, so more common rarities appear
            // more often among the filler cards. The actual drop always comes from the server.
            List<(Skin skin, int templateID)> weightedPool = new List<(Skin skin, int templateID)>();
            foreach (var chanceItem in selectedCase.skins)
            {
                int skinTemplateID = chanceItem.skinID;
                if (skinTemplateID < 0 || skinTemplateID >= Inventory.instance.skins.Length)
                    continue;

                Skin skinData = Inventory.instance.skins[skinTemplateID];
                if (skinData == null)
                    continue;

                // Weight is max(1, round(chance/20)). Mathf.RoundToInt rounds halves to even:
                // Common 100→5, Advanced 80→4, Rare 60→3, Epic 30→round(1.5)=2, Arkane 20→1,
                // Legendary 10→round(0.5)=0→1, other 50→round(2.5)=2.
                int weight = Mathf.Max(1, Mathf.RoundToInt(GetChanceByRarity(skinData.rarity) / 20f));
                for (int i = 0; i < weight; i++)
                    weightedPool.Add((skinData, skinTemplateID));
            }

            // When the server skin is not among the case skins it is added once, so random fillers
            // can include it as well.
            Skin serverSkin = Inventory.instance.skins[forcedWinTemplateId];
            bool poolHasServerSkin = false;
            for (int i = 0; i < weightedPool.Count; i++)
            {
                if (weightedPool[i].templateID == forcedWinTemplateId)
                {
                    poolHasServerSkin = true;
                    break;
                }
            }

            if (!poolHasServerSkin)
                weightedPool.Add((serverSkin, forcedWinTemplateId));

            wheelSkins = new List<Skin>(80);
            wheelSkinTemplateIDs = new List<int>(80);
            winningWheelItem = null;
            // 80 random draws, with the draw at index 70 replaced by the server skin, which leaves
            // indexes 71–79 after the winner.
            for (int i = 0; i < 80; i++)
            {
                var pick = weightedPool[Random.Range(0, weightedPool.Count)];
                if (i == 70)
                    pick = (serverSkin, forcedWinTemplateId);

                wheelSkins.Add(pick.skin);
                wheelSkinTemplateIDs.Add(pick.templateID);
            }

            wheelWinIndex = 70;
            winSkinTemplateID = forcedWinTemplateId;
            winSkin = serverSkin;

            Transform container = animatedContainer.transform;
            // Tops the pool up to 80 cards, yielding after every eighth card to spread
            // instantiation across frames.
            while (rouletteItemPool.Count < 80)
            {
                GameObject instanceObj = Instantiate(animatedSkinItemPrefab, container, false);
                AnimatedSkinItemUI instanceUI = instanceObj.GetComponent<AnimatedSkinItemUI>();
                if (instanceUI == null)
                {
                    Destroy(instanceObj);
                    Debug.LogError("[GoldPurchaseManager] Animated roulette item is missing AnimatedSkinItemUI.");
                    yield break;
                }

                instanceUI.gameObject.SetActive(false);
                rouletteItemPool.Add(instanceUI);
                // Pool counts that are multiples of 8 hand control back for one frame.
                if (rouletteItemPool.Count % 8 == 0)
                    yield return null;
            }

            for (int i = 0; i < rouletteItemPool.Count; i++)
            {
                if (rouletteItemPool[i] != null)
                    rouletteItemPool[i].gameObject.SetActive(false);
            }

            // Cards past the wheel length stay hidden; this applies when the container had more
            // than 80 original children.
            for (int i = 0; i < rouletteItemPool.Count; i++)
            {
                AnimatedSkinItemUI item = rouletteItemPool[i];
                if (item == null)
                    continue;

                item.transform.SetParent(container, false);
                if (i < wheelSkins.Count)
                {
                    item.SetSkinData(wheelSkins[i]);
                    // The sibling order matches the wheelSkins order, so the card stored at
                    // wheelWinIndex sits at that layout position.
                    item.transform.SetSiblingIndex(i);
                    item.gameObject.SetActive(true);
                }
                else
                {
                    item.gameObject.SetActive(false);
                }

                if (i == wheelWinIndex)
                    winningWheelItem = item.transform as RectTransform;
                if ((i + 1) % 8 == 0)
                    yield return null;
            }

            // The layout is rebuilt now so the winning card's rect is final before
            // TryGetRouletteTargetPosition reads it.
            Canvas.ForceUpdateCanvases();
            if (animatedContainer.TryGetComponent<RectTransform>(out RectTransform containerRect))
                LayoutRebuilder.ForceRebuildLayoutImmediate(containerRect);

            Debug.Log($"[GoldPurchaseManager] 🎉 Server skin pinned at wheel index {wheelWinIndex} (templateID={winSkinTemplateID})");
        }

        /// <summary>
        /// Used whenever the wheel cannot be built or animated. The server result is already
        /// applied, so this only refreshes the menu, clears the flags, unlocks the UI and closes
        /// the dialog.
        /// </summary>
        private void FinishCaseOpenWithoutAnimation()
        {
            Menu.Instance?.UpdateInventoryDisplay();
            Menu.Instance?.UpdateNewSkinsNotification();

            isCaseAnimationPlaying = false;
            isCaseOpenRequestInFlight = false;
            EnableCaseUIInteraction();
            if (openCaseButton != null)
                openCaseButton.interactable = true;

            if (openCaseDialog != null)
                openCaseDialog.SetActive(false);
        }

        /// <summary>
        /// Values feed only the wheel weighting in PrepareWheelCoroutine; unlisted rarities get 50.
        /// </summary>
        private float GetChanceByRarity(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Common: return 100f;      
                case Rarity.Advanced: return 80f;    
                case Rarity.Rare: return 60f;        
                case Rarity.Epic: return 30f;        
                case Rarity.Arkane: return 20f;      
                case Rarity.Legendary: return 10f;    
                default: return 50f;
            }
        }

        /// <summary>
        /// Returns false when the content, the winning card or the viewport parent is missing.
        /// Otherwise it returns the anchoredPosition that puts a point within ±35% of the card's
        /// width at the viewport center; for a 200-wide card the offset falls in −70..70.
        /// </summary>
        private bool TryGetRouletteTargetPosition(RectTransform animatedRect, RectTransform winningItem, out Vector2 targetPosition)
        {
            targetPosition = default;
            RectTransform viewport = animatedRect != null ? animatedRect.parent as RectTransform : null;
            if (animatedRect == null || winningItem == null || viewport == null)
            {
                return false;
            }

            // Starting from the item center and applying the same local offset to both transforms
            // lets Unity's corner-aware RectTransform transform calculation supply translation,
            // rotation, scale, and skew. Aligning the item center with the viewport center then
            // preserves that exact local offset while the settled content remains centered.
            float randomOffsetX = Random.Range(-0.35f, 0.35f) * winningItem.rect.width;
            Vector3 itemWorldPoint = winningItem.TransformPoint(winningItem.rect.center + Vector2.right * randomOffsetX);
            Vector3 viewportWorldPoint = viewport.TransformPoint(viewport.rect.center);
            Vector3 itemLocalInViewport = viewport.InverseTransformPoint(itemWorldPoint);
            Vector3 centeringCorrection = viewport.InverseTransformPoint(viewportWorldPoint) - itemLocalInViewport;
            targetPosition = animatedRect.anchoredPosition + new Vector2(centeringCorrection.x, centeringCorrection.y);
            return true;
        }

        /// <summary>
        /// Locks the close button and every visible inspect button while a case opens.
        /// GetComponentsInChildren skips inactive objects here, so the hidden template is not
        /// touched.
        /// </summary>
        private void DisableCaseUIInteraction()
        {
            if (closeCaseDialog != null)
                closeCaseDialog.interactable = false;

            if (caseSkinsListSetIncludeLayout != null)
            {
                CaseSkinItemUI[] skinItems = caseSkinsListSetIncludeLayout.GetComponentsInChildren<CaseSkinItemUI>();
                foreach (var item in skinItems)
                {
                    if (item.inspectButton != null)
                        item.inspectButton.interactable = false;
                }
            }

            Debug.Log("[GoldPurchaseManager] 🚫 UI диалога кейса заблокирован");
        }

        private void EnableCaseUIInteraction()
        {
            if (closeCaseDialog != null)
                closeCaseDialog.interactable = true;

            if (caseSkinsListSetIncludeLayout != null)
            {
                CaseSkinItemUI[] skinItems = caseSkinsListSetIncludeLayout.GetComponentsInChildren<CaseSkinItemUI>();
                foreach (var item in skinItems)
                {
                    if (item.inspectButton != null)
                        item.inspectButton.interactable = true;
                }
            }

            Debug.Log("[GoldPurchaseManager] ✅ UI диалога кейса разблокирован");
        }

        /// <summary>
        /// Starts far to the right of the computed end and eases in to it, then holds 2 seconds,
        /// closes the dialog and refreshes the menu a frame later. Any missing piece finishes the
        /// open without animation.
        /// </summary>
        private IEnumerator PlayCaseOpenAnimation()
        {
            isCaseAnimationPlaying = true;
            Debug.Log($"[GoldPurchaseManager] 🎡 РАСКРУЧИВАЕМ РУЛЕТКУ! {selectedCase?.DisplayName}");

            if (animatedContainer == null)
            {
                Debug.LogError("[GoldPurchaseManager] ❌ animatedContainer == NULL!");
                FinishCaseOpenWithoutAnimation();
                yield break;
            }

            RectTransform animatedRectTransform = animatedContainer.GetComponent<RectTransform>();
            if (wheelSkins == null || wheelSkins.Count == 0
                || animatedRectTransform == null
                || !TryGetRouletteTargetPosition(animatedRectTransform, winningWheelItem, out Vector2 endPosition))
            {
                Debug.LogError("[GoldPurchaseManager] Cannot animate roulette: missing content or winning item.");
                FinishCaseOpenWithoutAnimation();
                yield break;
            }

            Debug.Log($"[GoldPurchaseManager] 🚀 НАЧАЛО ВРАЩЕНИЯ! wheelSkins={wheelSkins.Count}, winIndex={wheelWinIndex}");

            RectTransform viewport = animatedRectTransform.parent as RectTransform;
            if (viewport == null)
            {
                Debug.LogError("[GoldPurchaseManager] Roulette content has no RectTransform viewport parent.");
                FinishCaseOpenWithoutAnimation();
                yield break;
            }

            float spacing = 0f;
            HorizontalOrVerticalLayoutGroup horizontal = animatedContainer.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (horizontal != null) spacing = horizontal.spacing;

            // One card plus the layout spacing; for example a 150-wide card with 10 spacing gives
            // a stride of 160.
            float itemStride = (winningWheelItem.rect.width + spacing);
            // With an 800-wide viewport and a 160 stride the start lies max(3200, 4480) = 4480
            // units right of the end, so the strip always travels at least 28 cards.
            float rightOffscreenTravel = Mathf.Max(viewport.rect.width * 4f, itemStride * 28f);
            Vector2 startPosition = endPosition + Vector2.right * rightOffscreenTravel;

            // Keep the current local content rotation/scale while sliding the wheel from the right.
            animatedRectTransform.anchoredPosition = startPosition;

            float elapsedTime = 0f;
            const float animationDuration = 4.8f;
            // Counts unscaled time, so the 4.8-second slide keeps its length when Time.timeScale
            // changes.
            while (elapsedTime < animationDuration)
            {
                elapsedTime += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsedTime / animationDuration);
                // Quintic ease-out: at t = 0.5 the curve gives 1 − 0.5⁵ = 0.96875, so about 97% of
                // the distance is covered at half time and the rest is a slow settle.
                float smoothStep = 1f - Mathf.Pow(1f - t, 5f);
                animatedRectTransform.anchoredPosition = Vector2.LerpUnclamped(startPosition, endPosition, smoothStep);
                yield return null;
            }

            animatedRectTransform.anchoredPosition = endPosition;
            Debug.Log("[GoldPurchaseManager] ✨ РУЛЕТКА ОСТАНОВИЛАСЬ НА ЦЕНТРЕ ВЫИГРАВШЕЙ КАРТОЧКИ!");
            // Cleared before the 2-second hold, so TryHandleBackButton can close the dialog during
            // that pause.
            isCaseAnimationPlaying = false;

            yield return new WaitForSecondsRealtime(2f);

            // The inventory display is refreshed one frame after closing.
            OnCloseCaseDialog();

            yield return null;
            Menu.Instance?.UpdateInventoryDisplay();
            Menu.Instance?.UpdateNewSkinsNotification();
        }

        /// <summary>
        /// Shared by the close button, back handling and the end of the animation. It clears the
        /// in-flight flag and unlocks the UI before hiding the dialog, so the next open starts
        /// unlocked.
        /// </summary>
        private void OnCloseCaseDialog()
        {
            isCaseOpenRequestInFlight = false;
            EnableCaseUIInteraction();

            if (openCaseDialog != null)
                openCaseDialog.SetActive(false);

            if (openCaseButton != null)
                openCaseButton.interactable = true;
        }

        /// <summary>
        /// Unloads the additive Inspect scene and reopens the case dialog with a rebuilt skin list.
        /// </summary>
        public void CloseCaseInspect()
        {
            isInspectingFromCase = false;
            SceneManager.UnloadSceneAsync("Inspect");

            if (openCaseDialog != null)
            {
                openCaseDialog.SetActive(true);
                PopulateCaseSkinsListUI();
                Debug.Log("[GoldPurchaseManager] ✅ Возврат к диалогу кейса + скины перезагружены");
            }
        }

        private Color GetRarityColor(Rarity rarity)
        {
            return RarityColors.For(rarity);
        }

        // ==================== ЯНДЕКС КАССА ПОКУПКА ====================

        public void OnPaymentCreated(string paymentId, string confirmationUrl, string orderType)
        {
            // When the server supplies a confirmation URL, Application.OpenURL hands it to the
            // platform; no purchase state changes here.
            Debug.Log($"[GoldPurchaseManager] 🧾 Платеж создан: {paymentId} | тип: {orderType}");

            if (!string.IsNullOrEmpty(confirmationUrl))
            {
                Application.OpenURL(confirmationUrl);
                Debug.Log($"[GoldPurchaseManager] 🌐 Открыт URL оплаты: {confirmationUrl}");
            }
        }

        /// <summary>
        /// Gold orders credit pendingGoldAmount rather than the amount argument, while ruble orders
        /// credit amount directly. Either way both processing flags are cleared and both confirm
        /// buttons re-enabled.
        /// </summary>
        public void OnPaymentSuccess(string paymentId, int amount, string orderType)
        {
            Debug.Log($"[GoldPurchaseManager] ✅ Платеж успешен: {paymentId} | amount={amount} | orderType={orderType}");

            // A pendingGoldAmount of 0, for example after OnPaymentFailed reset it, shows only a
            // confirmation text and credits nothing.
            if (orderType == "gold")
            {
                if (pendingGoldAmount > 0)
                {
                    Inventory.instance.AddMoney(pendingGoldAmount);
                    if (processingStatusText != null)
                        processingStatusText.text = GameLocalization.Translate($"✅ +{pendingGoldAmount} золота");

                    if (Menu.Instance != null)
                        Menu.Instance.ShowRewardsPanel(0, pendingGoldAmount);

                    pendingGoldAmount = 0;
                }
                else
                {
                    if (processingStatusText != null)
                        processingStatusText.text = GameLocalization.Translate("✅ Оплата подтверждена");
                }
            }
            else if (orderType == "rubles")
            {
                // Shows the rewards panel with rubles first and gold second, the mirror of the
                // gold branch.
                Inventory.instance.AddRubles(amount);
                if (rublesProcessingStatusText != null)
                    rublesProcessingStatusText.text = GameLocalization.Translate($"✅ +{amount} рублей");

                if (Menu.Instance != null)
                    Menu.Instance.ShowRewardsPanel(amount, 0);
            }

            // Reached for any orderType, including values matching neither branch.
            isPurchaseProcessing = false;
            isRulesPurchaseProcessing = false;
            if (confirmButton != null)
                confirmButton.interactable = true;
            if (rublesConfirmButton != null)
                rublesConfirmButton.interactable = true;
        }

        /// <summary>
        /// Rebuilds the shop grid from Inventory.instance.cases. It destroys the old items, then
        /// spawns one item per non-null case and sets that case's id to its array index, so a
        /// template id equals its position. Exits early when the container, prefab or cases are
        /// missing.
        /// </summary>
        public void InitializeCaseShop()
        {
            if (CaseShopContainer == null || CaseShopItemPrefab == null)
            {
                Debug.LogError("[GoldPurchaseManager] CaseShop container or prefab is NULL! Назначьте в InventoryController → Case Shop.");
                return;
            }

            Inventory inv = Inventory.instance;
            if (inv == null || inv.cases == null || inv.cases.Length == 0)
            {
                Debug.LogWarning("[GoldPurchaseManager] No cases in inventory!");
                return;
            }

            foreach (Transform child in CaseShopContainer)
                Destroy(child.gameObject);

            for (int i = 0; i < inv.cases.Length; i++)
            {
                Case caze = inv.cases[i];
                if (caze != null)
                {
                    // Ids written here are what ResolveShopCaseId falls back to and what the
                    // server purchase receives.
                    caze.id = i;
                    GameObject itemObj = Instantiate(CaseShopItemPrefab, CaseShopContainer);
                    itemObj.name = $"Case_{i}_{caze.name}";

                    CaseShopItemUI ui = itemObj.GetComponent<CaseShopItemUI>();
                    if (ui == null)
                    {
                        Debug.LogError("[GoldPurchaseManager] CaseShopItemUI component is missing from the case shop item prefab.", itemObj);
                    }
                    else
                    {
                        ui.SetCaseData(caze);
                    }

                    Button button = itemObj.GetComponent<Button>();
                    if (button != null)
                    {
                        // Each listener holds the case of its own item.
                        Case capturedCase = caze;
                        button.onClick.AddListener(() => OnCaseShopItemClicked(capturedCase));
                    }

                    Debug.Log($"[GoldPurchaseManager] ✅ Spawned case: {caze.name} ({caze.price} {(caze._IsRubles ? "₽" : "⭐")})");
                }
            }
        }

        /// <summary>
        /// Finds the case by reference identity in Inventory.instance.cases, falls back to its
        /// stored id when absent, and returns 0 when the inventory or case is missing.
        /// </summary>
        private int ResolveShopCaseId(Case caze)
        {
            if (caze == null || Inventory.instance == null || Inventory.instance.cases == null)
                return 0;

            for (int i = 0; i < Inventory.instance.cases.Length; i++)
            {
                if (ReferenceEquals(Inventory.instance.cases[i], caze))
                    return i;
            }

            return caze.id;
        }

        /// <summary>
        /// Records the case and shows a popup with Inspect and Buy entries at the pointer. It stops
        /// with an error when the popup prefab, canvas or component is missing.
        /// </summary>
        private void OnCaseShopItemClicked(Case caze)
        {
            currentShopCase = caze;
            if (currentShopCase != null)
            {
                currentShopCase.id = ResolveShopCaseId(caze);
            }

            InventoryController inv = GetInventoryController();
            if (inv == null)
                return;

            if (inv.inventoryItemPopupMenuPrefab == null)
            {
                Debug.LogError("[GoldPurchaseManager] inventoryItemPopupMenuPrefab не назначен!");
                return;
            }

            Canvas popupCanvas = inv.inventoryPopupCanvas;
            if (popupCanvas == null)
            {
                Debug.LogError("[GoldPurchaseManager] inventoryPopupCanvas не найден!");
                return;
            }

            GameObject popupMenuObj = Instantiate(inv.inventoryItemPopupMenuPrefab, popupCanvas.transform);
            InventoryItemPopupMenu popupMenu = popupMenuObj.GetComponent<InventoryItemPopupMenu>();

            if (popupMenu == null)
            {
                Debug.LogError("[GoldPurchaseManager] InventoryItemPopupMenu компонент не найден в префабе!");
                Destroy(popupMenuObj);
                return;
            }

            // Both popup actions read currentShopCase when clicked, not the case captured here.
            popupMenu.SetMenuReference(Menu.Instance);
            popupMenu.AddButton("Осмотреть", () => OnCasePopupInspect());
            popupMenu.AddButton("Купить", () => OnCasePopupBuy());

            // The popup is positioned from the current pointer position relative to the popup
            // canvas.
            Vector2 mousePos = InputSystemCompat.pointerPosition;
            popupMenu.SetPosition(mousePos, inv.inventoryPopupCanvas.GetComponent<RectTransform>(), null);

            Debug.Log($"[GoldPurchaseManager] 📦 Case popup shown for: {caze.name}");
        }

        private void OnCasePopupInspect()
        {
            if (currentShopCase != null && Inventory.instance != null)
            {
                ShowOpenCaseDialog(currentShopCase);
            }
        }

        /// <summary>
        /// Resets the count to 1, fills the dialog from the chosen case and shows the currency
        /// type.
        /// </summary>
        private void OnCasePopupBuy()
        {
            if (currentShopCase == null) return;

            buyCaseCount = 1;
            if (buyCaseDialog != null)
                buyCaseDialog.SetActive(true);

            if (buyDialogCaseImage != null && currentShopCase.icon != null)
                buyDialogCaseImage.sprite = currentShopCase.icon;
            if (buyDialogCaseNameText != null)
                buyDialogCaseNameText.text = FormatCaseName(currentShopCase);
            if (buyDialogPriceText != null)
                buyDialogPriceText.text = currentShopCase.price.ToString();

            // Rubles are labeled in orange and gold in yellow.
            if (buyDialogCurrencyTypeText != null)
            {
                if (currentShopCase._IsRubles)
                {
                    buyDialogCurrencyTypeText.text = GameLocalization.Translate("₽ РУБЛИ");
                    buyDialogCurrencyTypeText.color = new Color(1f, 0.5f, 0f);
                }
                else
                {
                    buyDialogCurrencyTypeText.text = GameLocalization.Translate("⭐ ЗОЛОТО");
                    buyDialogCurrencyTypeText.color = new Color(1f, 1f, 0f);
                }
            }

            if (buyDialogCountSlider != null)
                buyDialogCountSlider.value = 1;
            if (buyDialogCountField != null)
                buyDialogCountField.text = "1";

            UpdateBuyCasePreview();
        }

        /// <summary>
        /// Both count handlers clamp to 1–20 and mirror the value into the other control; a field
        /// value that does not parse is ignored.
        /// </summary>
        private void OnBuyCaseCountChanged(int newCount)
        {
            buyCaseCount = Mathf.Clamp(newCount, 1, 20);
            if (buyDialogCountField != null)
                buyDialogCountField.text = buyCaseCount.ToString();
            UpdateBuyCasePreview();
        }

        private void OnBuyCaseCountFieldChanged(string value)
        {
            if (int.TryParse(value, out int newCount))
            {
                buyCaseCount = Mathf.Clamp(newCount, 1, 20);
                if (buyDialogCountSlider != null)
                    buyDialogCountSlider.value = buyCaseCount;
                UpdateBuyCasePreview();
            }
        }

        /// <summary>
        /// Total is price × count; a price of 150 with a count of 3 gives 450. It is compared with
        /// rubles or with gold (money) depending on the case currency, and confirm is disabled when
        /// funds are short.
        /// </summary>
        private void UpdateBuyCasePreview()
        {
            if (currentShopCase == null) return;

            int totalCost = currentShopCase.price * buyCaseCount;

            if (buyDialogCaseNameText != null)
                buyDialogCaseNameText.text = GameLocalization.Translate($"{FormatCaseName(currentShopCase)} x{buyCaseCount} шт");

            if (buyDialogTotalCostText != null)
                buyDialogTotalCostText.text = totalCost.ToString();

            bool hasEnough = false;
            if (Inventory.instance != null)
            {
                if (currentShopCase._IsRubles)
                    hasEnough = Inventory.instance.rubles >= totalCost;
                else
                    hasEnough = Inventory.instance.money >= totalCost;
            }

            if (buyDialogNotEnoughFundsText != null)
                buyDialogNotEnoughFundsText.gameObject.SetActive(!hasEnough);

            if (buyDialogConfirmButton != null)
                buyDialogConfirmButton.interactable = hasEnough;
        }

        /// <summary>
        /// Funds are checked again at click time, because balances may have changed since the
        /// preview.
        /// </summary>
        private void OnBuyCaseConfirm()
        {
            if (isCasePurchaseProcessing || currentShopCase == null) return;

            int totalCost = currentShopCase.price * buyCaseCount;
            bool hasEnough = false;

            if (Inventory.instance != null)
            {
                if (currentShopCase._IsRubles)
                    hasEnough = Inventory.instance.rubles >= totalCost;
                else
                    hasEnough = Inventory.instance.money >= totalCost;
            }

            if (!hasEnough)
            {
                Debug.LogWarning("[GoldPurchaseManager] Not enough funds!");
                return;
            }

            StartCoroutine(ProcessCasePurchaseCoroutine(buyCaseCount, totalCost, currentShopCase._IsRubles));
        }

        /// <summary>
        /// Hides the buy dialog at once and shows a wait overlay. The server performs the purchase,
        /// and the local balances and cases are then updated from its reply.
        /// </summary>
        private IEnumerator ProcessCasePurchaseCoroutine(int caseCount, int cost, bool isRubles)
        {
            isCasePurchaseProcessing = true;
            // The finally block below hides the overlay on every exit from the try, including the
            // early yield break on failure.
            PlayerStatusManager.Instance?.ShowWaitOverlay();

            if (buyCaseDialog != null)
                buyCaseDialog.SetActive(false);

            if (buyDialogConfirmButton != null)
                buyDialogConfirmButton.interactable = false;

            if (buyDialogProcessingStatusText != null)
                buyDialogProcessingStatusText.text = GameLocalization.Translate("⏳ Обработка...");

            try
            {
                if (Inventory.instance != null && currentShopCase != null)
                {
                    int caseId = ResolveShopCaseId(currentShopCase);
                    Inventory.BuyCaseServerResult serverResult = default;
                    bool serverFinished = false;

                    // The server receives the template id, count, unit price and currency; the
                    // callback may arrive after the nested coroutine returns, so the flag is
                    // awaited.
                    yield return Inventory.instance.BuyCaseOnServerCoroutine(caseId, caseCount, currentShopCase.price, isRubles, (result) =>
                    {
                        serverResult = result;
                        serverFinished = true;
                    });

                    while (!serverFinished)
                        yield return null;

                    if (!serverResult.success)
                    {
                        Debug.LogError("[GoldPurchaseManager] ❌ Серверная покупка кейса не удалась: " + serverResult.message);
                        if (buyDialogProcessingStatusText != null)
                            buyDialogProcessingStatusText.text = GameLocalization.Translate("❌ Ошибка покупки");
                        yield return new WaitForSeconds(1.5f);
                        if (buyDialogConfirmButton != null)
                            buyDialogConfirmButton.interactable = true;
                        isCasePurchaseProcessing = false;
                        yield break;
                    }

                    // Both balances are taken from the server's reply instead of being reduced
                    // locally.
                    Inventory.instance.SyncMoneyFromServer(serverResult.gold);
                    Inventory.instance.SyncRublesFromServer(serverResult.rubles);

                    // Cases are added with the server's instance ids when it supplies them;
                    // otherwise the requested count is added locally by template id.
                    if (serverResult.newInstanceIds != null && serverResult.newInstanceIds.Length > 0)
                    {
                        foreach (int instanceId in serverResult.newInstanceIds)
                        {
                            Inventory.instance.AddCaseWithInstanceId(caseId, instanceId);
                            Debug.Log($"[GoldPurchaseManager] 🎁 Кейс добавлен: {currentShopCase.DisplayName} (template={caseId}, instance={instanceId})");
                        }
                    }
                    else
                    {
                        // Without server ids, exactly caseCount copies are added.
                        for (int i = 0; i < caseCount; i++)
                        {
                            Inventory.instance.AddCase(caseId);
                            Debug.Log($"[GoldPurchaseManager] 🎁 Кейс добавлен локально: {currentShopCase.DisplayName} (id={caseId})");
                        }
                    }

                    if (Menu.Instance != null)
                    {
                        Menu.Instance.UpdateInventoryDisplay();
                        Menu.Instance.UpdateNewSkinsNotification();
                    }

                    if (buyDialogProcessingStatusText != null)
                        buyDialogProcessingStatusText.text = GameLocalization.Translate($"✅ Успешно!");

                    yield return new WaitForSeconds(1f);
                }
            }
            finally
            {
                // Runs whether the try finished normally or exited early.
                PlayerStatusManager.Instance?.HideWaitOverlay();
            }

            if (buyDialogProcessingStatusText != null)
                buyDialogProcessingStatusText.text = "";

            if (buyDialogConfirmButton != null)
                buyDialogConfirmButton.interactable = true;

            isCasePurchaseProcessing = false;
        }

        /// <summary>
        /// Back handling: an idle buy dialog is closed first, then an open case dialog whose strip
        /// is not sliding. Returns true when a dialog was closed.
        /// </summary>
        public bool TryHandleBackButton()
        {
            if (buyCaseDialog != null && buyCaseDialog.activeSelf && !isCasePurchaseProcessing)
            {
                OnBuyCaseCancel();
                return true;
            }

            if (openCaseDialog != null && openCaseDialog.activeSelf && !isCaseAnimationPlaying)
            {
                OnCloseCaseDialog();
                return true;
            }

            return false;
        }

        private void OnBuyCaseCancel()
        {
            if (buyCaseDialog != null)
                buyCaseDialog.SetActive(false);

            if (buyDialogProcessingStatusText != null)
                buyDialogProcessingStatusText.text = "";
        }

        /// <summary>
        /// Shows the refusal in both status texts, clears both processing flags and the pending
        /// gold, and re-enables both confirm buttons.
        /// </summary>
        public void OnPaymentFailed(string paymentId, string reason)
        {
            Debug.LogError($"[GoldPurchaseManager] ❌ Платеж отклонен: {paymentId} | reason={reason}");

            if (processingStatusText != null)
                processingStatusText.text = GameLocalization.Translate("❌ Оплата отклонена");

            if (rublesProcessingStatusText != null)
                rublesProcessingStatusText.text = GameLocalization.Translate("❌ Оплата отклонена");

            isPurchaseProcessing = false;
            isRulesPurchaseProcessing = false;
            pendingGoldAmount = 0;

            if (confirmButton != null)
                confirmButton.interactable = true;
            if (rublesConfirmButton != null)
                rublesConfirmButton.interactable = true;
        }

        /// <summary>
        /// Routes server payment messages by their "type". Missing keys become empty strings, so a
        /// message without a type does nothing. An empty orderType counts as this board's payment
        /// and is treated as gold.
        /// </summary>
        public void HandlePaymentMessage(Dictionary<string, object> messageData)
        {
            if (messageData == null)
                return;

            string messageType = messageData.ContainsKey("type") ? messageData["type"].ToString() : string.Empty;
            string orderType = messageData.ContainsKey("orderType") ? messageData["orderType"].ToString() : string.Empty;
            // Only gold, rubles or an empty orderType are handled; other order types fall through
            // the branches below.
            bool isBoardPayment = string.IsNullOrEmpty(orderType) || orderType == "gold" || orderType == "rubles";

            if (messageType == "payment_created" && isBoardPayment)
            {
                string paymentId = messageData.ContainsKey("paymentId") ? messageData["paymentId"].ToString() : string.Empty;
                string confirmationUrl = messageData.ContainsKey("confirmationUrl") ? messageData["confirmationUrl"].ToString() : string.Empty;
                // Example: payment_created with no orderType is handled as a gold order.
                string resolvedOrderType = string.IsNullOrEmpty(orderType) ? "gold" : orderType;
                OnPaymentCreated(paymentId, confirmationUrl, resolvedOrderType);
                return;
            }

            if (messageType == "payment_success" && isBoardPayment)
            {
                string paymentId = messageData.ContainsKey("paymentId") ? messageData["paymentId"].ToString() : string.Empty;
                int amount = 0;
                // A missing or non-numeric amount leaves 0; for gold orders it is unused anyway.
                if (messageData.ContainsKey("amount"))
                    int.TryParse(messageData["amount"].ToString(), out amount);
                string resolvedOrderType = string.IsNullOrEmpty(orderType) ? "gold" : orderType;
                OnPaymentSuccess(paymentId, amount, resolvedOrderType);
                return;
            }

            if (messageType == "payment_failed" && isBoardPayment)
            {
                string paymentId = messageData.ContainsKey("paymentId") ? messageData["paymentId"].ToString() : string.Empty;
                string reason = messageData.ContainsKey("reason") ? messageData["reason"].ToString() : "unknown";
                OnPaymentFailed(paymentId, reason);
                return;
            }

            // Errors fail a purchase only when the message concerns this board or a purchase flow
            // is running.
            if (messageType == "payment_error")
            {
                string error = messageData.ContainsKey("error") ? messageData["error"].ToString() : "Unknown error";
                if (error == "Invalid orderType")
                {
                    // Чужой тип заказа — не портим состояние
                }
                else if (isBoardPayment || isPurchaseProcessing || isRulesPurchaseProcessing)
                {
                    OnPaymentFailed(string.Empty, error);
                }
            }
        }

        /// <summary>
        /// Обновляет блок «осталось X/Y + сброс лимита» на кнопке с рекламой.
        /// force — игнорировать кулдаун.
        /// </summary>
        private void RefreshRewardedAdStatus(bool force = false)
        {
            // Skips the call while the cooldown runs, unless forced, and always skips it while a
            // fetch is already running.
            if (!force && Time.realtimeSinceStartup - _lastRewardedAdStatusRefreshTime < RewardedAdStatusRefreshCooldownSec)
                return;

            // A fetch is already running; its result will update the UI.
            if (_rewardedAdStatusRefreshCoroutine != null)
                return;

            _rewardedAdStatusRefreshCoroutine = StartCoroutine(RefreshRewardedAdStatusCoroutine());
        }

        /// <summary>
        /// Fetches the ad limit status and updates the labels and button. Failures clear the cached
        /// status, and the button stays clickable because no limit is known.
        /// </summary>
        private IEnumerator RefreshRewardedAdStatusCoroutine()
        {
            YandexAdsManager.MenuRewardedAdStatus status = default;
            bool finished = false;
            bool ok = false;
            string error = null;

            yield return YandexAdsManager.FetchMenuRewardedAdStatusCoroutine((success, data, err) =>
            {
                ok = success;
                status = data;
                error = err;
                finished = true;
            });

            while (!finished)
                yield return null;

            // The handle and timestamp are reset before the result is handled, so failures also
            // start the cooldown.
            _rewardedAdStatusRefreshCoroutine = null;
            _lastRewardedAdStatusRefreshTime = Time.realtimeSinceStartup;

            // On failure the labels are blanked through ApplyRewardedAdUi with no status.
            if (!ok)
            {
                _hasRewardedAdStatus = false;
                _preloadRewardedAdAfterStatusRefresh = false;
                ApplyRewardedAdUi(default, hasStatus: false);
                yield break;
            }

            _rewardedAdStatus = status;
            _hasRewardedAdStatus = true;
            ApplyRewardedAdUi(status, hasStatus: true);

            if (_preloadRewardedAdAfterStatusRefresh)
            {
                _preloadRewardedAdAfterStatusRefresh = false;
                PreloadRewardedAdIfAvailable();
            }
        }

        public void PrepareRewardedAdForMenu()
        {
        }

        /// <summary>
        /// Preloads only when the button is visible in the hierarchy and the known status does not
        /// show the limit reached.
        /// </summary>
        private void PreloadRewardedAdIfAvailable()
        {
            if (watchRewardAdButton == null || !watchRewardAdButton.gameObject.activeInHierarchy)
                return;

            if (_hasRewardedAdStatus && _rewardedAdStatus.Remaining <= 0)
                return;

            YandexAdsManager.PreloadMenuRewardedAd(YandexAdsManager.ResolveAdBlockId(MenuRewardedAdBlockId, RuStoreMenuRewardedAdBlockId));
        }

        /// <summary>
        /// The remaining-count label needs a status with a positive daily limit, and the reset
        /// label needs a reset time. The button is interactable without a status, or while ads
        /// remain, and is left alone during a running ad.
        /// </summary>
        private void ApplyRewardedAdUi(YandexAdsManager.MenuRewardedAdStatus status, bool hasStatus)
        {
            if (rewardedAdRemainingText != null)
            {
                if (!hasStatus || status.DailyLimit <= 0)
                {
                    rewardedAdRemainingText.text = string.Empty;
                }
                else
                {
                    // Remaining is clamped to at least 0 and the limit to at least 1, so Remaining
                    // −1 with DailyLimit 5 shows "0/5".
                    int remaining = Mathf.Max(0, status.Remaining);
                    int dailyLimit = Mathf.Max(1, status.DailyLimit);
                    rewardedAdRemainingText.text = GameLocalization.Translate(
                        $"осталось <color={RewardedAdNumberColor}>{remaining}</color>/<color={RewardedAdNumberColor}>{dailyLimit}</color> реклам");
                }
            }

            if (rewardedAdResetText != null)
            {
                if (!hasStatus || string.IsNullOrEmpty(status.ResetAtMsk))
                {
                    rewardedAdResetText.text = string.Empty;
                }
                else
                {
                    rewardedAdResetText.text = GameLocalization.Translate(
                        $"Сброс лимита: <color={RewardedAdNumberColor}>{status.ResetAtMsk}</color>");
                }
            }

            // Skipped while an ad runs, so a status update cannot re-enable the button mid-flow.
            if (watchRewardAdButton != null && !_rewardedAdInProgress)
            {
                watchRewardAdButton.interactable = !hasStatus || status.Remaining > 0;
            }
        }

        /// <summary>
        /// Ignores clicks while an ad runs, or when the known daily limit is exhausted. With the
        /// default status (DailyLimit 0) the click is always allowed.
        /// </summary>
        public void OnWatchRewardAdClicked()
        {
            if (_rewardedAdInProgress)
                return;

            // A positive limit with nothing remaining means the daily quota is used.
            if (_rewardedAdStatus.DailyLimit > 0 && _rewardedAdStatus.Remaining <= 0)
                return;

            PlayerStatusManager.PlayUIClickSound();
            StartCoroutine(WatchRewardAdCoroutine());
        }

        /// <summary>
        /// Shows the ad and, only after it reports success, claims the gold from the server. The
        /// claim reply carries the new status and the new gold balance.
        /// </summary>
        private IEnumerator WatchRewardAdCoroutine()
        {
            _rewardedAdInProgress = true;
            if (watchRewardAdButton != null)
                watchRewardAdButton.interactable = false;

            // Сначала показываем Яндекс-рекламу. Если ролик не досмотрен — награду не запрашиваем.
            bool adOk = false;
            string adError = null;
            bool adFinished = false;
            // This object is passed in so YandexAdsManager can use it while showing the ad; the
            // callback only records the outcome.
            YandexAdsManager.ShowMenuRewardedAd(YandexAdsManager.ResolveAdBlockId(MenuRewardedAdBlockId, RuStoreMenuRewardedAdBlockId), this, (ok, err) =>
            {
                adOk = ok;
                adError = err;
                adFinished = true;
            });
            // Waits up to 130 seconds of real time. If the callback never comes, adOk stays false
            // and the attempt counts as failed.
            float adWaitUntil = Time.realtimeSinceStartup + 130f;
            while (!adFinished && Time.realtimeSinceStartup < adWaitUntil)
                yield return null;

            // On failure the status is refreshed at once, bypassing the cooldown.
            if (!adOk)
            {
                if (!string.IsNullOrEmpty(adError))
                    Debug.LogWarning($"[RewardedAd] {adError}");
                _rewardedAdInProgress = false;
                RefreshRewardedAdStatus(force: true);
                yield break;
            }

            YandexAdsManager.MenuRewardedAdClaimResult claimResult = default;
            bool claimFinished = false;
            // The claim callback may arrive after the nested coroutine returns, so its flag is
            // awaited below.
            yield return YandexAdsManager.ClaimMenuRewardedGoldCoroutine((result) =>
            {
                claimResult = result;
                claimFinished = true;
            });

            while (!claimFinished)
                yield return null;

            // Cleared before the result is handled, so ApplyRewardedAdUi can set the button state
            // again.
            _rewardedAdInProgress = false;

            if (!claimResult.Ok)
            {
                if (!string.IsNullOrEmpty(claimResult.Error))
                    Debug.LogWarning($"[RewardedAd] Награда не выдана: {claimResult.Error}");

                // A failed claim still carries a status; it counts as known only when its daily
                // limit is positive, and _hasRewardedAdStatus keeps its previous value.
                _rewardedAdStatus = claimResult.Status;
                ApplyRewardedAdUi(_rewardedAdStatus, _rewardedAdStatus.DailyLimit > 0);
                yield break;
            }

            _rewardedAdStatus = claimResult.Status;
            _hasRewardedAdStatus = true;
            ApplyRewardedAdUi(_rewardedAdStatus, hasStatus: true);

            // Gold is set to the server's balance, while the rewards panel shows only the amount
            // added.
            if (Inventory.instance != null)
                Inventory.instance.SyncMoneyFromServer(claimResult.NewGold);

            if (Menu.Instance != null)
                Menu.Instance.ShowRewardsPanel(0, claimResult.AddedGold);

            // Loads the next ad in the background when one can still be shown.
            PreloadRewardedAdIfAvailable();
        }

    }
}
