/*
 * Drives the full-screen battle pass panel: it reads level, star and gold-pass state from a
 * BattlePassPreviewPanelUI source, lays out one page of level items, and shows a 3D preview of a
 * chosen reward, rendered to a texture, that the player can drag to rotate. Open resolves and
 * refreshes the source, picks the page holding the current level, fades the panel in and previews
 * the next level divisible by 5. Server pushes arrive through RefreshPassState, ApplyServerCatalog
 * and ApplyServerQuestState; the last two keep deep copies so the tasks tab can be configured once
 * both exist. Purchases go from the purchase button to a Gold Pass panel or a level-package
 * dialog, then to PlayerStatusManager, and their outcome returns as messages to
 * HandleDonationMessage, which tracks one pending payment id and reports each step in a modal
 * built in code. Back input unwinds nested layers one at a time, and Close fades out before
 * FinishClose hands control back to Menu.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Sits on the panel root. Awake wires the buttons once, and Start hides the object unless Open
    /// already ran, so the panel can stay active in the scene at load time.
    /// </summary>
    public sealed class BattlePassPanelController : MonoBehaviour
    {
        /// <summary>
        /// Layer reserved for the reward preview. The pivot and model are put on it, and the
        /// preview camera and both preview lights are masked to it, so scene objects never appear
        /// in the render texture and the preview lights touch nothing else.
        /// </summary>
        private const int PreviewLayer = 31;
        /// <summary>
        /// Stars needed per level and the length of the star strip. The same constant is also the
        /// 10-level package size and the minimum number of remaining levels needed for the Gold
        /// Pass + purchase.
        /// </summary>
        private const int StarsPerLevel = 10;
        /// <summary>
        /// Distance along -Z from the model's bounds centre to the preview camera, applied in
        /// PositionPreviewCamera.
        /// </summary>
        private const float PreviewCameraDistance = 2.05f;
        /// <summary>
        /// Clamp limits in degrees for the drag offsets, yaw within ±180 and pitch within ±45; both
        /// ease back to 0 after a drag.
        /// </summary>
        private const float MaxPreviewYaw = 180f;
        private const float MaxPreviewPitch = 45f;
        /// <summary>
        /// Multipliers from the smoothed pointer delta to degrees: yaw decreases by x times 0.8 and
        /// pitch increases by y times 0.5.
        /// </summary>
        private const float PreviewHorizontalSensitivity = 0.8f;
        private const float PreviewVerticalSensitivity = 0.5f;
        /// <summary>
        /// Mouse pixel movement is scaled by this before smoothing, e.g. a 50-pixel horizontal move
        /// feeds 10 into SmoothDamp.
        /// </summary>
        private const float PreviewMouseRotationScale = 0.2f;
        /// <summary>
        /// Touch deltaPosition is scaled by this on mobile, e.g. an 80-pixel swipe in one frame
        /// becomes 8.
        /// </summary>
        private const float PreviewMobileSensitivityMultiplier = 0.1f;
        /// <summary>
        /// Smoothing rate; ApplyPreviewRotationDelta uses 1 / 10 = 0.1 s as the SmoothDamp time.
        /// </summary>
        private const float PreviewLookSmoothing = 10f;
        /// <summary>
        /// Cap on the magnitude of one scaled touch delta: a 200-pixel swipe becomes 20 after
        /// scaling and is clamped to 12.
        /// </summary>
        private const float PreviewMaxMobileDelta = 12f;

        [SerializeField] private Button backButton;
        [SerializeField] private Button previewBackButton;
        [SerializeField] private GameObject levelsPage;
        [SerializeField] private GameObject rewardPreviewPage;
        [SerializeField] private Button purchaseButton;
        [SerializeField] private Text purchaseButtonText;
        [SerializeField] private Image goldPassIconLock;
        [SerializeField] private LevelCurrencyDialog levelCurrencyDialog;
        [SerializeField] private GameObject goldPassPurchasePanel;
        [SerializeField] private Button closeGoldPassPurchaseButton;
        [SerializeField] private Button goldPassPurchaseButton;
        [SerializeField] private Button goldPassPlusPurchaseButton;
        [SerializeField] private Text goldPassPurchaseButtonText;
        [SerializeField] private Text goldPassPlusPurchaseButtonText;
        [SerializeField] private Text currentLevelText;
        [SerializeField] private Text starsProgressText;
        /// <summary>
        /// Coloured left to right by RefreshProgressDisplay; segment i is amber when i is below the
        /// earned star count.
        /// </summary>
        [SerializeField] private Image[] starSegments = new Image[10];
        [SerializeField] private Transform levelsContent;
        [SerializeField] private GameObject levelItemPrefab;
        [SerializeField] private Button previousPageButton;
        [SerializeField] private Button nextPageButton;
        [SerializeField] private Text pageIndicator;
        /// <summary>
        /// 1-based page index. Every place that sets it clamps it to the range 1 to GetPageCount().
        /// </summary>
        private int selectedPage = 1;
        /// <summary>
        /// Handle of the running ScrollToCurrentLevel or ScrollToPageStart coroutine. Each caller
        /// stops the previous one first, so only one scroll is applied.
        /// </summary>
        private Coroutine scrollToCurrentLevelCoroutine;
        [SerializeField] private GameObject mainPage;
        [SerializeField] private GameObject tasksPage;
        [SerializeField] private Button progressTabButton;
        [SerializeField] private Button tasksTabButton;
        [SerializeField] private Image progressTabImage;
        [SerializeField] private Image tasksTabImage;
        /// <summary>
        /// Resolved from tasksPage in InitializeTaskTabs and left null when the inspector setup is
        /// incomplete; every use checks it.
        /// </summary>
        private BattlePassTasksPanelUI tasksPanel;
        /// <summary>
        /// True while the tasks page is shown; HandleBack switches back to the progress tab before
        /// it ever closes the panel.
        /// </summary>
        private bool tasksTabActive;
        [SerializeField] private RawImage weaponPreviewImage;
        [SerializeField] private Image rewardIconImage;
        [SerializeField] private Image collectionIconImage;
        [SerializeField] private Image rarityColorImage;
        [SerializeField] private Text rarityText;
        [SerializeField] private Text rewardNameText;
        [SerializeField] private Text collectionNameText;
        [SerializeField] private Transform skinChoicesContent;
        [SerializeField] private GameObject casePreviewModelPrefab;
        [SerializeField] private GameObject goldPreviewModelPrefab;
        [SerializeField] private GameObject rublePreviewModelPrefab;
        [SerializeField] private Vector3 casePreviewRotation;
        [SerializeField] private Vector3 goldPreviewRotation;
        [SerializeField] private Vector3 rublePreviewRotation = new Vector3(0f, 180f, 0f);
        /// <summary>
        /// Seconds taken to ease yaw and pitch back to 0 after a drag ends.
        /// </summary>
        [SerializeField, Min(0.01f)] private float rotationReturnDuration = 0.35f;
        /// <summary>
        /// Seconds taken by the entry turn from previewEntryStartRotation to previewRestRotation
        /// when a model spawns.
        /// </summary>
        [SerializeField, Min(0.01f)] private float previewEnterDuration = 1f;
        /// <summary>
        /// Skins listed for the current skin reward, deduplicated by id and sorted rarest first by
        /// ResolveRewardSkins.
        /// </summary>
        private readonly System.Collections.Generic.List<Skin> previewSkins = new System.Collections.Generic.List<Skin>();
        private Camera previewCamera;
        private Light previewLight;
        private Light previewFillLight;
        private RenderTexture previewTexture;
        private Transform previewPivot;
        private GameObject previewModel;
        private MeshRenderer[] previewMeshRenderers;
        /// <summary>
        /// World position of the model's bounds centre; the pivot, camera and lights are all placed
        /// relative to it.
        /// </summary>
        private Vector3 previewModelCenter;
        /// <summary>
        /// Pose the pivot takes at zero yaw and pitch: 90 degrees about Y for weapon skins,
        /// identity for case and currency models.
        /// </summary>
        private Quaternion previewRestRotation;
        private Quaternion previewEntryStartRotation;
        private float previewYaw;
        private float previewPitch;
        /// <summary>
        /// SmoothDamp state for the drag delta. Both are zeroed at drag start and end so no motion
        /// carries over between drags.
        /// </summary>
        private Vector2 smoothedPreviewLookDelta;
        private Vector2 previewLookDeltaVelocity;
        /// <summary>
        /// Yaw and pitch captured when a return begins, then interpolated toward 0 by
        /// UpdateRotationReturn.
        /// </summary>
        private float returnStartYaw;
        private float returnStartPitch;
        private bool returningToRest;
        private float returnProgress;
        /// <summary>
        /// While true, Update skips drag input until the entry turn has finished.
        /// </summary>
        private bool enteringInspectPose;
        private float inspectPoseStartTime;
        /// <summary>
        /// Set only when EnsurePreviewCamera created the camera, so DestroyPreviewCamera never
        /// destroys a camera this panel did not make.
        /// </summary>
        private bool ownsPreviewCamera;
        /// <summary>
        /// Gates the per-frame preview work in Update; cleared when the levels page, the tasks tab
        /// or Close takes over.
        /// </summary>
        private bool rewardPageOpen;
        /// <summary>
        /// -1 means no finger owns the drag; otherwise it holds the fingerId of the touch that
        /// began over the preview.
        /// </summary>
        private int activeTouchId = -1;
        /// <summary>
        /// True for case and currency models, which have no skin; it switches the pitch axis used
        /// in ApplyPreviewRotation.
        /// </summary>
        private bool rotatingRewardModel;
        /// <summary>
        /// Set by Open so that Start does not hide a panel that was opened before its first frame.
        /// </summary>
        private bool openRequested;
        /// <summary>
        /// Duration and relative start scale for the Gold Pass panel pop: the panel grows from 0.94
        /// of its cached open scale to full scale.
        /// </summary>
        [SerializeField, Min(0.01f)] private float goldPassPurchasePanelAnimationDuration = 0.22f;
        [SerializeField] private float goldPassPurchasePanelStartScale = 0.94f;
        /// <summary>
        /// Seconds for the whole-panel fade; a value of 0 makes FadePanel snap straight to its
        /// target.
        /// </summary>
        [SerializeField, Min(0f)] private float fadeDuration = 0.25f;
        private bool isDraggingModel;
        /// <summary>
        /// Card scale captured when the modal is built. Open and close animations scale relative to
        /// it, and closing shrinks the card to 96% of it.
        /// </summary>
        private Vector3 purchaseModalCardOpenScale = Vector3.one;
        private Vector3 lastPointerPosition;
        // Earned stars are amber; remaining stars stay grey.
        // 254,195,90 -> 0xFEC35A ;  173,173,173 -> 0xADADAD
        private static readonly Color EarnedStarColor = new Color32(254, 195, 90, 255);
        private static readonly Color UnearnedStarColor = new Color32(173, 173, 173, 255);
        /// <summary>
        /// Colours for the purchase modal and the fallback purchase button, both built in code.
        /// </summary>
        private static readonly Color PurchaseBackdropColor = new Color(0.025f, 0.035f, 0.065f, 0.88f);
        private static readonly Color PurchasePanelColor = new Color32(27, 32, 50, 255);
        private static readonly Color PurchaseButtonColor = new Color32(53, 67, 96, 255);
        private static readonly Color PurchaseAccentColor = new Color32(245, 188, 99, 255);
        private static readonly Color PurchaseButtonHoverColor = new Color32(75, 91, 120, 255);
        private static readonly Color PurchaseButtonPressedColor = new Color32(39, 51, 75, 255);

        /// <summary>
        /// Source of level, star and gold-pass state. Open or RefreshPassState may replace it, and
        /// several methods search the scene again when it is null.
        /// </summary>
        private BattlePassPreviewPanelUI progressSource;
        /// <summary>
        /// Deep copy of the last server catalog. It supplies totalPages, maxLevel and pricing; each
        /// reader uses a default when it is null.
        /// </summary>
        private JObject battlePassCatalog;
        /// <summary>
        /// Deep copy of the last quest states, together with the gold-pass flag that came with
        /// them, replayed when the catalog or the tasks panel becomes available later.
        /// </summary>
        private JArray latestServerQuestStates;
        private bool latestQuestStateHasGoldPass;
        /// <summary>
        /// Separates "no quest state yet" from an empty one. Only when it is true is
        /// latestQuestStateHasGoldPass preferred over progressSource.GoldPassUnlocked.
        /// </summary>
        private bool hasServerQuestState;
        private CanvasGroup panelCanvasGroup;
        private Coroutine fadeCoroutine;
        /// <summary>
        /// Makes Initialize run only once, even though both Awake and Open call it.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Modal built lazily by CreatePurchaseModal on first use and reused afterwards; its Card
        /// child holds Title, Message and Actions.
        /// </summary>
        private GameObject purchaseModal;
        private Text purchaseModalMessage;
        private CanvasGroup purchaseModalCanvasGroup;
        private RectTransform purchaseModalCardRect;
        private RectTransform purchaseModalActionsRect;
        private Coroutine purchaseModalAnimation;
        /// <summary>
        /// Filled once by CacheGoldPassPurchasePanelAnimation. goldPassPurchasePanelOpenScale is
        /// the panel's scale at that moment and is the target of every opening animation.
        /// </summary>
        private CanvasGroup goldPassPurchasePanelCanvasGroup;
        private RectTransform goldPassPurchasePanelRect;
        private Vector3 goldPassPurchasePanelOpenScale = Vector3.one;
        private Coroutine goldPassPurchasePanelAnimation;
        private bool goldPassPurchasePanelAnimationCached;
        /// <summary>
        /// The background snapshot below is taken only once, on the first call to
        /// SetPurchasePanelBackgroundVisible.
        /// </summary>
        private bool purchasePanelBackgroundCached;
        /// <summary>
        /// Canvas groups of branches that do not contain the Gold Pass panel, each with its
        /// original alpha and flags, restored when the background is shown again.
        /// </summary>
        private readonly System.Collections.Generic.List<PurchasePanelCanvasGroupState> purchasePanelCanvasGroups =
            new System.Collections.Generic.List<PurchasePanelCanvasGroupState>();
        /// <summary>
        /// Graphics on the Gold Pass panel's ancestors with their original colours. Hiding zeroes
        /// their alpha directly, because fading a canvas group on an ancestor would also hide the
        /// panel.
        /// </summary>
        private readonly System.Collections.Generic.List<PurchasePanelGraphicState> purchasePanelPathGraphics =
            new System.Collections.Generic.List<PurchasePanelGraphicState>();
        /// <summary>
        /// Snapshot of one canvas group's alpha, interactable and blocksRaycasts values, so hiding
        /// can zero them and showing can restore them exactly.
        /// </summary>
        private sealed class PurchasePanelCanvasGroupState
        {
            public CanvasGroup canvasGroup;
            public float alpha;
            public bool interactable;
            public bool blocksRaycasts;
        }

        /// <summary>
        /// Snapshot of one Graphic's colour, alpha included.
        /// </summary>
        private sealed class PurchasePanelGraphicState
        {
            public Graphic graphic;
            public Color color;
        }
        /// <summary>
        /// Id of the payment whose outcome is awaited, or null when there is none. While it is set,
        /// cancellation messages about any other id are ignored.
        /// </summary>
        private string pendingBattlePassPaymentId;
        /// <summary>
        /// Blocks a second cancellation request until the current one fails to send or a server
        /// reply arrives.
        /// </summary>
        private bool paymentCancellationInProgress;

        /// <summary>
        /// Forwards BattlePassTasksPanelUI's shared quest item template.
        /// </summary>
        public static GameObject SharedQuestItemTemplate => BattlePassTasksPanelUI.SharedQuestItemTemplate;

        private void Awake()
        {
            // Runs setup on first activation. Open calls the same method, so a panel that was
            // never activated is set up as well.
            Initialize();
        }

        private void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            // FadePanel animates this group's alpha; one is added when the panel has none.
            panelCanvasGroup = GetComponent<CanvasGroup>();
            if (panelCanvasGroup == null)
            {
                panelCanvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
            // Looked up early so InitializeTaskTabs can hand the source to the tasks panel; Open
            // later replaces it with the source it is given.
            progressSource = FindFirstObjectByType<BattlePassPreviewPanelUI>(FindObjectsInactive.Include);

            if (backButton != null)
            {
                backButton.onClick.AddListener(Close);
            }

            if (previewBackButton != null)
            {
                previewBackButton.onClick.AddListener(ShowLevelsPage);
            }


            if (previousPageButton != null)
            {
                previousPageButton.onClick.AddListener(ShowPreviousPage);
            }

            if (nextPageButton != null)
            {
                nextPageButton.onClick.AddListener(ShowNextPage);
            }

            // Builds a fallback purchase button under levelsPage when none is assigned, so the
            // listener below has a target whenever levelsPage exists.
            EnsurePurchaseButton();
            if (purchaseButton != null)
            {
                purchaseButton.onClick.AddListener(HandlePurchaseButtonClicked);
            }

            if (closeGoldPassPurchaseButton != null)
            {
                closeGoldPassPurchaseButton.onClick.AddListener(CloseGoldPassPurchasePanel);
            }

            if (goldPassPurchaseButton != null)
            {
                goldPassPurchaseButton.onClick.AddListener(HandleGoldPassPurchaseSelected);
            }

            if (goldPassPlusPurchaseButton != null)
            {
                goldPassPlusPurchaseButton.onClick.AddListener(HandleGoldPassPlusPurchaseSelected);
            }

            // Starts hidden whatever its scene state; ShowGoldPassPurchasePanel is the only method
            // that activates it.
            if (goldPassPurchasePanel != null && goldPassPurchasePanel.activeSelf)
            {
                goldPassPurchasePanel.SetActive(false);
            }
            // Captures the panel's scale now, before any animation has changed it.
            CacheGoldPassPurchasePanelAnimation();

            // Runs last because the tab setup hands over the progressSource resolved above.
            InitializeTaskTabs();
        }

        private void Start()
        {
            // Start runs after Awake on the first frame the object is active; a panel left active
            // in the scene hides itself here unless Open has already run.
            if (!openRequested && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Removes every listener that Initialize and InitializeTaskTabs added, frees the preview
        /// objects and render texture, and restores any background canvas groups it hid.
        /// </summary>
        private void OnDestroy()
        {
            if (backButton != null)
            {
                backButton.onClick.RemoveListener(Close);
            }

            if (previewBackButton != null)
            {
                previewBackButton.onClick.RemoveListener(ShowLevelsPage);
            }


            if (previousPageButton != null)
            {
                previousPageButton.onClick.RemoveListener(ShowPreviousPage);
            }

            if (nextPageButton != null)
            {
                nextPageButton.onClick.RemoveListener(ShowNextPage);
            }

            if (purchaseButton != null)
            {
                purchaseButton.onClick.RemoveListener(HandlePurchaseButtonClicked);
            }

            if (closeGoldPassPurchaseButton != null)
            {
                closeGoldPassPurchaseButton.onClick.RemoveListener(CloseGoldPassPurchasePanel);
            }

            if (goldPassPurchaseButton != null)
            {
                goldPassPurchaseButton.onClick.RemoveListener(HandleGoldPassPurchaseSelected);
            }

            if (goldPassPlusPurchaseButton != null)
            {
                goldPassPlusPurchaseButton.onClick.RemoveListener(HandleGoldPassPlusPurchaseSelected);
            }

            if (progressTabButton != null)
            {
                progressTabButton.onClick.RemoveListener(ShowProgressTab);
            }

            if (tasksTabButton != null)
            {
                tasksTabButton.onClick.RemoveListener(ShowTasksTab);
            }

            ClearPreviewModel();
            DestroyPreviewCamera();
            ReleasePreviewTexture();
            // Puts background canvas groups and ancestor colours back in case the object is
            // destroyed while the Gold Pass panel is hiding them.
            RestorePurchasePanelBackground();
            if (goldPassPurchasePanelAnimation != null)
            {
                StopCoroutine(goldPassPurchasePanelAnimation);
            }
            if (purchaseModalAnimation != null)
            {
                StopCoroutine(purchaseModalAnimation);
            }

            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
            }
        }

        private void Update()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            // Read once so both branches see the same frame's input.
            bool backRequested = PlayerInputManager.BackPressedThisFrame;
            // The Gold Pass panel closes on back even when a Menu exists. Every other layer is
            // handled through HandleBack only when no Menu instance exists; with a Menu present,
            // only the Gold Pass panel reacts to back in this Update.
            if (backRequested && goldPassPurchasePanel != null && goldPassPurchasePanel.activeSelf)
            {
                CloseGoldPassPurchasePanel();
            }
            else if (Menu.Instance == null && backRequested)
            {
                HandleBack();
            }

            // Preview rotation runs only while a reward page is open and a model has spawned.
            if (!rewardPageOpen || previewModel == null)
            {
                return;
            }

            // The entry turn owns the pivot rotation until it finishes; drag input and the return
            // to rest start only after that.
            UpdateInspectPose();
            if (enteringInspectPose)
            {
                return;
            }

            // Releasing a drag can begin a return, which UpdateRotationReturn then advances in the
            // same frame.
            HandleModelRotation();
            UpdateRotationReturn();
        }

        public void Open()
        {
            // Convenience overload that searches the scene, inactive objects included, for the
            // source.
            BattlePassPreviewPanelUI source = FindFirstObjectByType<BattlePassPreviewPanelUI>(FindObjectsInactive.Include);
            Open(source);
        }

        public void Open(BattlePassPreviewPanelUI source)
        {
            // Set before the object activates so that Start does not hide it straight away.
            openRequested = true;
            // Re-enables the component in case it was disabled, so Update and the coroutines below
            // can run.
            if (!enabled)
            {
                enabled = true;
            }
            // Covers an object that has never been active, on which Awake has not run yet.
            Initialize();
            progressSource = source;
            if (progressSource == null)
            {
                Debug.LogError("[BattlePassPanel] BattlePassPreviewPanelUI was not provided; cannot open pass.", this);
                return;
            }

            // Rewards must exist before the page index, the level items and the milestone preview
            // read progressSource.Levels.
            progressSource.EnsureRewardsReady();
            progressSource.Refresh();
            RefreshPurchaseButton();
            // Jumps to the page that holds the current level, e.g. level 73 with 50 levels per
            // page opens page 2.
            selectedPage = GetPageForLevel(progressSource.CurrentLevel);
            EnsurePageNavigation();
            RefreshPageNavigation();
            if (Menu.Instance != null)
            {
                Menu.Instance.PrepareBattlePassOpen(this);
            }
            // Only a panel that was hidden starts transparent; reopening during a fade-out
            // continues from the current alpha.
            if (!gameObject.activeSelf && panelCanvasGroup != null)
            {
                panelCanvasGroup.alpha = 0f;
            }

            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
            }
            // Fades in with closeWhenDone false, so the panel stays interactive for the whole
            // fade.
            fadeCoroutine = StartCoroutine(FadePanel(1f, false));
            ApplyBattlePassLocalization();
            // Each open resets the view to the progress tab with the levels page showing.
            rewardPageOpen = false;
            tasksTabActive = false;
            SetPageVisible(mainPage, true);
            SetPageVisible(tasksPage, false);
            if (tasksPanel != null)
            {
                tasksPanel.SetVisible(false);
            }
            UpdateTaskTabVisuals();
            SetVisible(levelsPage, true);
            // Both pages stay visible; OpenNextSkinMilestonePreview below fills the preview page.
            SetVisible(rewardPreviewPage, true);
            RefreshProgressDisplay();
            RefreshLevelItems();
            if (scrollToCurrentLevelCoroutine != null)
            {
                StopCoroutine(scrollToCurrentLevelCoroutine);
            }
            // The scroll waits a frame so the items just created exist and have been laid out.
            scrollToCurrentLevelCoroutine = StartCoroutine(ScrollToCurrentLevel());
            OpenNextSkinMilestonePreview();
            // Local state is shown first, and the server refresh follows.
            progressSource.RefreshFromServer();
        }

        /// <summary>
        /// Centres the current level's item in the horizontal scroll view. It waits one frame so
        /// that items removed by ClearContent are gone and new ones are laid out, finds the item by
        /// the name RefreshLevelItems gave it, and converts the item's centre into a normalised
        /// scroll position.
        /// </summary>
        private System.Collections.IEnumerator ScrollToCurrentLevel()
        {
            yield return null;
            // Cleared before any early exit so a later caller never stops a coroutine that has
            // already finished.
            scrollToCurrentLevelCoroutine = null;

            if (levelsContent == null || progressSource == null)
            {
                yield break;
            }

            ScrollRect scrollRect = levelsContent.GetComponentInParent<ScrollRect>();
            RectTransform contentRect = levelsContent as RectTransform;
            RectTransform viewportRect = scrollRect != null ? scrollRect.viewport : null;
            // Only a horizontal ScrollRect with a viewport is handled; any other layout is left as
            // it is.
            if (scrollRect == null || !scrollRect.horizontal || contentRect == null || viewportRect == null)
            {
                yield break;
            }

            // Forces layout so rect widths and item positions are current before they are
            // measured.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);

            int localLevel = GetLocalLevel(progressSource.CurrentLevel);
            // The name must match the pattern RefreshLevelItems assigns; changing one without the
            // other makes this lookup fail.
            Transform targetItem = levelsContent.Find(
                string.Format("BattlePassPage{0}_Level_{1}", selectedPage, localLevel));
            if (targetItem == null)
            {
                Debug.LogWarning(
                    string.Format("[BattlePassPanel] Current level {0} is not present on page {1}.",
                        localLevel,
                        selectedPage),
                    this);
                yield break;
            }

            RectTransform targetRect = targetItem as RectTransform;
            if (targetRect == null)
            {
                yield break;
            }

            // Scrollable width, e.g. content 3000 wide inside a 1000-wide viewport gives 2000.
            // Zero or less means everything fits, so the view is pinned to the start.
            float maxScroll = contentRect.rect.width - viewportRect.rect.width;
            if (maxScroll <= 0f)
            {
                scrollRect.horizontalNormalizedPosition = 0f;
                yield break;
            }

            // Item centre in content-local coordinates, whatever pivot the item has.
            Vector3 targetCenter = contentRect.InverseTransformPoint(
                targetRect.TransformPoint(targetRect.rect.center));
            // Offset that puts the item in the middle of the viewport: with the content's left
            // edge at 0, an item centred at 1500 gives 1500 - 500 = 1000, and 1000 / 2000 = 0.5.
            // Items near either end clamp to 0 or 1.
            float contentX = targetCenter.x - viewportRect.rect.width * 0.5f - contentRect.rect.xMin;
            scrollRect.horizontalNormalizedPosition = Mathf.Clamp01(contentX / maxScroll);
        }

        /// <summary>
        /// Previews the reward of the milestone (a level divisible by 5) at or after the next
        /// level, and falls back to the closest milestone when none lies ahead. E.g. next level 7
        /// with milestones 5, 10 and 15 picks 10; next level 48 with milestones only up to 45 picks
        /// 45. Nothing is previewed once the next level is past the pass total.
        /// </summary>
        private void OpenNextSkinMilestonePreview()
        {
            if (progressSource == null)
            {
                Debug.LogError("[BattlePassPanel] Cannot preview next milestone without BattlePassPreviewPanelUI.", this);
                return;
            }

            var levels = progressSource.Levels;
            BattlePassLevelDefinition nextMilestone = null;
            BattlePassLevelDefinition nearestMilestone = null;
            // Compared against the level numbers in progressSource.Levels, which RefreshLevelItems
            // treats as per-page numbers.
            int nextGlobalLevel = GetLocalLevel(progressSource.NextLevel);
            // A NextLevel beyond TotalPassLevels means the pass is complete, so no preview opens.
            if (progressSource.NextLevel > progressSource.TotalPassLevels)
            {
                return;
            }

            for (int index = 0; index < levels.Count; index++)
            {
                BattlePassLevelDefinition level = levels[index];
                if (level == null || level.level % 5 != 0)
                {
                    continue;
                }

                // Ties keep the earlier entry because the comparison is strict.
                if (nearestMilestone == null ||
                    Mathf.Abs(level.level - nextGlobalLevel) <
                    Mathf.Abs(nearestMilestone.level - nextGlobalLevel))
                {
                    nearestMilestone = level;
                }

                if (level.level >= nextGlobalLevel &&
                    (nextMilestone == null || level.level < nextMilestone.level))
                {
                    nextMilestone = level;
                }
            }

            if (nextMilestone == null)
            {
                nextMilestone = nearestMilestone;
            }
            if (nextMilestone == null)
            {
                Debug.LogWarning("[BattlePassPanel] No upcoming level divisible by 5 is configured for the automatic preview.", this);
                return;
            }

            // The free track is used only on the first page without Gold Pass; later pages and
            // Gold Pass owners see the gold reward for the selected page.
            BattlePassTrack track = selectedPage <= 1 && !progressSource.GoldPassUnlocked
                ? BattlePassTrack.Free
                : BattlePassTrack.Gold;
            BattlePassRewardDefinition reward = track == BattlePassTrack.Gold
                ? nextMilestone.GetGoldRewardForPage(selectedPage)
                : nextMilestone.freeReward;
            if (reward == null)
            {
                Debug.LogError(string.Format("[BattlePassPanel] Level {0} has no {1} reward to preview.",
                    nextMilestone.level, track), this);
                return;
            }

            OpenRewardPreview(track, reward);
        }

        /// <summary>
        /// Shows the page-local level number and the star count toward the next level, e.g. 4
        /// earned stars reads "4/10" and colours segments 0 to 3 amber.
        /// </summary>
        public void RefreshProgressDisplay()
        {
            if (progressSource == null)
            {
                progressSource = FindFirstObjectByType<BattlePassPreviewPanelUI>(FindObjectsInactive.Include);
            }

            if (progressSource == null)
            {
                Debug.LogError("[BattlePassPanel] BattlePassPreviewPanelUI was not found; cannot display star progress.", this);
                return;
            }

            int earnedStars = progressSource.EarnedStars;

            if (currentLevelText != null)
            {
                // Page-local number, so global level 73 with 50 levels per page shows 23.
                currentLevelText.text = GetLocalLevel(progressSource.CurrentLevel).ToString();
                currentLevelText.color = Color.white;
            }

            if (starsProgressText != null)
            {
                starsProgressText.text = string.Format("{0}/{1}", earnedStars, StarsPerLevel);
            }

            if (starSegments == null)
            {
                return;
            }

            // Segments at or beyond the earned count stay grey, so 0 stars leaves the whole strip
            // grey; a count above the array length colours every segment.
            for (int i = 0; i < starSegments.Length; i++)
            {
                if (starSegments[i] != null)
                {
                    starSegments[i].color = i < earnedStars
                        ? EarnedStarColor
                        : UnearnedStarColor;
                }
            }
        }

        /// <summary>
        /// Adopts a refreshed source and derives the page again from the current level, so a
        /// level-up that crosses a page boundary moves the view to the new page. Level items and
        /// scrolling are rebuilt only while the panel is shown, because Unity cannot start a
        /// coroutine on an inactive object.
        /// </summary>
        public void RefreshPassState(BattlePassPreviewPanelUI source)
        {
            if (source == null)
            {
                Debug.LogError("[BattlePassPanel] Cannot refresh pass state: preview source is null.", this);
                return;
            }

            progressSource = source;
            progressSource.EnsureRewardsReady();
            int nextPage = GetPageForLevel(progressSource.CurrentLevel);
            if (nextPage != selectedPage)
            {
                selectedPage = nextPage;
            }
            RefreshPageNavigation();
            RefreshProgressDisplay();
            RefreshPurchaseButton();
            if (gameObject.activeInHierarchy)
            {
                RefreshLevelItems();
                if (scrollToCurrentLevelCoroutine != null)
                {
                    StopCoroutine(scrollToCurrentLevelCoroutine);
                }
                scrollToCurrentLevelCoroutine = StartCoroutine(ScrollToCurrentLevel());
            }
        }

        /// <summary>
        /// Passes quest states straight to the tasks panel without keeping them; the two-argument
        /// overload also stores them for replay.
        /// </summary>
        public void ApplyServerQuestState(JArray quests)
        {
            if (tasksPanel == null)
            {
                return;
            }

            tasksPanel.ApplyServerState(quests);
        }

        /// <summary>
        /// Stores a deep copy so a later catalog or tasks setup replays the same state, even if the
        /// caller changes its array afterwards. The tasks panel is configured only once a catalog
        /// exists, because ConfigureFromServer takes the catalog.
        /// </summary>
        public void ApplyServerQuestState(JArray quests, bool hasGoldPass)
        {
            latestServerQuestStates = quests != null
                ? (JArray)quests.DeepClone()
                : null;
            latestQuestStateHasGoldPass = hasGoldPass;
            // A null array clears the stored state, after which the gold-pass flag comes from
            // progressSource again.
            hasServerQuestState = quests != null;

            if (tasksPanel == null || battlePassCatalog == null)
            {
                return;
            }

            tasksPanel.ConfigureFromServer(battlePassCatalog, hasGoldPass);
            tasksPanel.ApplyServerState(quests);
        }

        /// <summary>
        /// Keeps a deep copy of the catalog, which sets the page count, the levels-per-page
        /// fallback, the maximum level and the prices, and then updates every view that depends on
        /// it.
        /// </summary>
        public void ApplyServerCatalog(JObject catalog)
        {
            if (catalog == null)
            {
                Debug.LogError("[BattlePassPanel] Cannot apply an empty server catalog.", this);
                return;
            }

            battlePassCatalog = (JObject)catalog.DeepClone();
            RefreshPurchaseButton();
            if (tasksPanel != null)
            {
                // The quest state's gold flag is used once quest state has arrived; until then the
                // progress source decides.
                bool hasGoldPass = hasServerQuestState
                    ? latestQuestStateHasGoldPass
                    : progressSource != null && progressSource.GoldPassUnlocked;
                tasksPanel.ConfigureFromServer(battlePassCatalog, hasGoldPass);
                if (hasServerQuestState)
                {
                    // Applied again after ConfigureFromServer so the states follow the new
                    // configuration.
                    tasksPanel.ApplyServerState(latestServerQuestStates);
                }
            }

            // Level items depend on the page count and the rewards, so they are rebuilt while the
            // panel is visible.
            if (gameObject.activeInHierarchy && progressSource != null)
            {
                RefreshLevelItems();
            }
        }

        /// <summary>
        /// Handles only payment messages whose orderType is battle_pass, in any letter case, and
        /// ignores null data. Each message type updates the pending payment id and the cancellation
        /// flag, then replaces the modal's contents with the outcome.
        /// </summary>
        public void HandleDonationMessage(string messageType, JObject data)
        {
            if (data == null || !string.Equals(data["orderType"]?.ToString(), "battle_pass", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (messageType == "payment_created")
            {
                // A newly created payment replaces any earlier pending id and allows cancellation
                // again.
                pendingBattlePassPaymentId = data["paymentId"]?.ToString();
                paymentCancellationInProgress = false;
                string confirmationUrl = data["confirmationUrl"]?.ToString();
                // Without a confirmation link there is nothing to open; the text of an already
                // built modal is changed and no new modal opens.
                if (string.IsNullOrWhiteSpace(confirmationUrl))
                {
                    Debug.LogError("[BattlePass] Payment was created without a YooKassa confirmation URL.", this);
                    SetPurchaseModalMessage("Платёж создан, но сервер не прислал ссылку на оплату.");
                    return;
                }

                // resumed marks a reused earlier payment link, as the message shown says. The
                // requested id defaults to the actual one, so a missing field never reports a
                // product mismatch.
                bool resumed = data["resumed"] != null && data["resumed"].Value<bool>();
                string actualProductId = data["battlePassProductId"]?.ToString() ?? string.Empty;
                string requestedProductId = data["requestedBattlePassProductId"]?.ToString() ?? actualProductId;
                string detail = resumed
                    ? $"Открыта прежняя ссылка оплаты: {GetBattlePassProductName(actualProductId)}."
                    : "Открыта страница YooKassa. Пропуск или уровни появятся после подтверждения оплаты.";
                if (resumed && !string.Equals(actualProductId, requestedProductId, StringComparison.Ordinal))
                {
                    detail += "\n\nВ этой ссылке товар «" + GetBattlePassProductName(actualProductId) +
                                           "», а не выбранный сейчас. После отмены старого платежа можно будет создать новый.";
                }

                // Opens the payment page in the system browser, then shows a modal whose cancel
                // action is enabled only when the message carried a payment id.
                Application.OpenURL(confirmationUrl);
                ShowPurchaseModal("Оплата Battle Pass",
                    detail,
                    ("Отменить платёж", CancelPendingBattlePassPayment,
                        !string.IsNullOrWhiteSpace(pendingBattlePassPaymentId)),
                    ("Закрыть", HidePurchaseModal, true));
            }
            else if (messageType == "payment_cancelled")
            {
                string paymentId = data["paymentId"]?.ToString();
                // While a pending id exists, messages about any other payment are dropped; with no
                // pending id, any cancellation message is accepted.
                if (!string.IsNullOrWhiteSpace(pendingBattlePassPaymentId) &&
                    !string.Equals(paymentId, pendingBattlePassPaymentId, StringComparison.Ordinal))
                {
                    return;
                }

                pendingBattlePassPaymentId = null;
                paymentCancellationInProgress = false;
                ShowPurchaseModal("Платёж отменён",
                    data["message"]?.ToString() ?? "Теперь можно выбрать и купить другой товар.",
                    ("Закрыть", HidePurchaseModal, true));
            }
            else if (messageType == "payment_cancel_error")
            {
                string paymentId = data["paymentId"]?.ToString();
                if (!string.IsNullOrWhiteSpace(pendingBattlePassPaymentId) &&
                    !string.Equals(paymentId, pendingBattlePassPaymentId, StringComparison.Ordinal))
                {
                    return;
                }

                // The pending id is kept so the retry action cancels the same payment again.
                paymentCancellationInProgress = false;
                ShowPurchaseModal("Не удалось отменить платёж",
                    data["error"]?.ToString() ?? "Проверь соединение и попробуй ещё раз.",
                    ("Повторить отмену", CancelPendingBattlePassPayment,
                        !string.IsNullOrWhiteSpace(pendingBattlePassPaymentId)),
                    ("Закрыть", HidePurchaseModal, true));
            }
            else if (messageType == "payment_success")
            {
                // Success clears the pending payment and asks the source to reload pass state,
                // which drives the lock icon and the purchase label.
                pendingBattlePassPaymentId = null;
                paymentCancellationInProgress = false;
                if (progressSource != null)
                {
                    progressSource.RefreshFromServer();
                }

                ShowPurchaseModal("Покупка подтверждена",
                    data["message"]?.ToString() ?? "Состояние боевого пропуска обновляется.",
                    ("Закрыть", HidePurchaseModal, true));
            }
            else if (messageType == "payment_error" || messageType == "payment_failed")
            {
                // payment_failed ends the pending payment; payment_error leaves it pending so it
                // can still be cancelled.
                if (messageType == "payment_failed")
                {
                    pendingBattlePassPaymentId = null;
                    paymentCancellationInProgress = false;
                }
                // Uses the error field first, then message, then a generic text.
                string error = data["error"]?.ToString() ?? data["message"]?.ToString() ?? "Платёж не выполнен.";
                ShowPurchaseModal("Покупка не завершена",
                    error,
                    ("Закрыть", HidePurchaseModal, true));
            }
        }

        /// <summary>
        /// Requests cancellation of the pending payment; repeated presses do nothing while a
        /// request is in flight. The callback only reports whether the request was sent, and the
        /// outcome arrives later as payment_cancelled or payment_cancel_error.
        /// </summary>
        private void CancelPendingBattlePassPayment()
        {
            if (paymentCancellationInProgress || string.IsNullOrWhiteSpace(pendingBattlePassPaymentId))
            {
                return;
            }

            PlayerStatusManager manager = PlayerStatusManager.Instance;
            if (manager == null)
            {
                Debug.LogError("[BattlePass] PlayerStatusManager is unavailable; payment cancellation was not requested.", this);
                SetPurchaseModalMessage("Не удалось подключиться к серверу платежей.");
                return;
            }

            // Set before sending so a second click during the request is rejected by the guard
            // above.
            paymentCancellationInProgress = true;
            // Captured so the request carries this id even if a later message replaces the field.
            string paymentId = pendingBattlePassPaymentId;
            // The first action is a disabled placeholder: its label shows progress and it has no
            // click handler.
            ShowPurchaseModal("Отмена платежа",
                "Отправляем запрос на отмену платежа.",
                ("Отменяем…", HidePurchaseModal, false),
                ("Закрыть", HidePurchaseModal, true));
            manager.CancelBattlePassPayment(paymentId, wasSent =>
            {
                // When the send fails, the guard is released and a retry action is offered as long
                // as an id is still pending.
                if (!wasSent)
                {
                    paymentCancellationInProgress = false;
                    ShowPurchaseModal(
                        "Не удалось отменить платёж",
                        "Запрос не отправлен. Проверь подключение и попробуй ещё раз.",
                        ("Повторить отмену", CancelPendingBattlePassPayment,
                            !string.IsNullOrWhiteSpace(pendingBattlePassPaymentId)),
                        ("Закрыть", HidePurchaseModal, true));
                }
            });
        }

        /// <summary>
        /// Display names for the product ids that RequestProductPurchase sends; unknown or empty
        /// ids get a generic pass name.
        /// </summary>
        private static string GetBattlePassProductName(string productId)
        {
            switch (productId)
            {
                case "gold":
                    return "Gold Pass";
                case "gold_plus_10":
                    return "Gold Pass + 10 уровней";
                case "levels_1":
                    return "1 уровень";
                case "levels_5":
                    return "5 уровней";
                case "levels_10":
                    return "10 уровней";
                case "levels_25":
                    return "25 уровней";
                default:
                    return "Боевой пропуск";
            }
        }

        /// <summary>
        /// Starts the fade-out, after which FinishClose deactivates the object. Does nothing when
        /// the panel is already hidden.
        /// </summary>
        public void Close()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            PlayerStatusManager.PlayUIBackClickSound();
            // The modal and the preview are cleared before the fade so nothing animates or stays
            // interactive while the panel fades out.
            HidePurchaseModal();
            rewardPageOpen = false;
            ClearPreviewModel();
            SetVisible(rewardPreviewPage, false);
            SetVisible(levelsPage, true);
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
            }
            // Replaces any fade in progress; the new fade starts from the current alpha.
            fadeCoroutine = StartCoroutine(FadePanel(0f, true));
        }

        /// <summary>
        /// Fades the panel's CanvasGroup to targetAlpha on unscaled time, so it also runs while the
        /// game is paused. Input is blocked for the whole of a fade-out and stays enabled during a
        /// fade-in; a fade-out ends in FinishClose.
        /// </summary>
        private System.Collections.IEnumerator FadePanel(float targetAlpha, bool closeWhenDone)
        {
            if (panelCanvasGroup == null)
            {
                panelCanvasGroup = GetComponent<CanvasGroup>();
            }
            // Without a CanvasGroup a close still completes at once, so the menu is still
            // restored.
            if (panelCanvasGroup == null)
            {
                Debug.LogError("[BattlePassPanel] CanvasGroup is unavailable for alpha transition.", this);
                if (closeWhenDone)
                {
                    FinishClose();
                }
                yield break;
            }

            panelCanvasGroup.interactable = !closeWhenDone;
            panelCanvasGroup.blocksRaycasts = !closeWhenDone;
            float startAlpha = panelCanvasGroup.alpha;
            float elapsed = 0f;

            // E.g. 0.25 s at 60 fps takes about 15 frames; with fadeDuration 0 the loop is skipped
            // and the alpha snaps.
            while (elapsed < fadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                // On the last frame elapsed / fadeDuration can pass 1; Mathf.Lerp clamps it, and
                // the exact target is set after the loop.
                panelCanvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / fadeDuration);
                yield return null;
            }

            panelCanvasGroup.alpha = targetAlpha;
            if (closeWhenDone)
            {
                FinishClose();
            }
            else
            {
                panelCanvasGroup.interactable = true;
                panelCanvasGroup.blocksRaycasts = true;
                fadeCoroutine = null;
            }
        }

        /// <summary>
        /// Resets every overlay and coroutine so the next Open starts clean: the Gold Pass panel is
        /// hidden with its background restored, the modal is hidden and made transparent, scrolling
        /// stops, and panel input is enabled again for the next fade-in. The object is deactivated
        /// before Menu is asked to restore itself.
        /// </summary>
        private void FinishClose()
        {
            if (goldPassPurchasePanelAnimation != null)
            {
                StopCoroutine(goldPassPurchasePanelAnimation);
                goldPassPurchasePanelAnimation = null;
            }
            if (goldPassPurchasePanel != null)
            {
                goldPassPurchasePanel.SetActive(false);
            }
            SetPurchasePanelBackgroundVisible(true);
            if (purchaseModalAnimation != null)
            {
                StopCoroutine(purchaseModalAnimation);
                purchaseModalAnimation = null;
            }
            if (purchaseModal != null)
            {
                purchaseModal.SetActive(false);
                if (purchaseModalCanvasGroup != null)
                {
                    purchaseModalCanvasGroup.alpha = 0f;
                    purchaseModalCanvasGroup.interactable = false;
                    purchaseModalCanvasGroup.blocksRaycasts = false;
                }
            }
            if (scrollToCurrentLevelCoroutine != null)
            {
                StopCoroutine(scrollToCurrentLevelCoroutine);
                scrollToCurrentLevelCoroutine = null;
            }
            if (panelCanvasGroup != null)
            {
                // Re-enabled here because the fade-out turned them off and the next fade-in starts
                // from this same group.
                panelCanvasGroup.interactable = true;
                panelCanvasGroup.blocksRaycasts = true;
            }

            gameObject.SetActive(false);
            fadeCoroutine = null;
            if (Menu.Instance != null)
            {
                Menu.Instance.RestoreAfterBattlePassClosed(this);
            }
        }

        /// <summary>
        /// Unwinds one layer per back press, innermost first: the level dialog, the Gold Pass
        /// panel, the purchase modal, the tasks tab, and finally the whole panel.
        /// </summary>
        public void HandleBack()
        {
            if (levelCurrencyDialog != null && levelCurrencyDialog.IsOpen)
            {
                PlayerStatusManager.PlayUIBackClickSound();
                levelCurrencyDialog.Close();
                return;
            }

            if (goldPassPurchasePanel != null && goldPassPurchasePanel.activeSelf)
            {
                CloseGoldPassPurchasePanel();
                return;
            }

            if (purchaseModal != null && purchaseModal.activeSelf)
            {
                HidePurchaseModal();
                return;
            }

            if (tasksTabActive)
            {
                ShowProgressTab();
                return;
            }

            Close();
        }

        private void ShowPreviousPage()
        {
            ChangeSelectedPage(-1);
        }

        private void ShowNextPage()
        {
            ChangeSelectedPage(1);
        }

        /// <summary>
        /// Moves by delta within 1 to the page count. At either end the clamp leaves the page
        /// unchanged, and no click sound, rebuild or scroll happens. A changed page scrolls to its
        /// start rather than to the current level.
        /// </summary>
        private void ChangeSelectedPage(int delta)
        {
            int pageCount = GetPageCount();
            int previousPage = selectedPage;
            selectedPage = Mathf.Clamp(selectedPage + delta, 1, pageCount);
            if (selectedPage == previousPage)
            {
                return;
            }

            PlayerStatusManager.PlayUIClickSound();
            RefreshPageNavigation();
            RefreshLevelItems();
            if (scrollToCurrentLevelCoroutine != null)
            {
                StopCoroutine(scrollToCurrentLevelCoroutine);
            }
            scrollToCurrentLevelCoroutine = StartCoroutine(ScrollToPageStart());
        }

        private int GetPageCount()
        {
            // totalPages from the catalog, taken as 1 when the catalog or the field is missing,
            // and never below 1.
            return Mathf.Max(1, battlePassCatalog?["totalPages"]?.Value<int?>() ?? 1);
        }

        private int GetLevelsPerPage()
        {
            // The loaded level list sets the page size; without a source the catalog's maxLevel is
            // used, then 50.
            return Mathf.Max(1, progressSource != null
                ? progressSource.Levels.Count
                : battlePassCatalog?["maxLevel"]?.Value<int?>() ?? 50);
        }

        private int GetPageForLevel(int globalLevel)
        {
            int levelsPerPage = GetLevelsPerPage();
            // Maps a 1-based global level to its page, e.g. level 73 with 50 per page gives (73 -
            // 1) / 50 + 1 = 2. Levels below 1 count as 1, and levels past the last page land on
            // the last page.
            return Mathf.Clamp((Mathf.Max(1, globalLevel) - 1) / levelsPerPage + 1,
                1,
                GetPageCount());
        }

        private int GetLocalLevel(int globalLevel)
        {
            int levelsPerPage = GetLevelsPerPage();
            // Position within the page, e.g. 73 with 50 per page gives 72 % 50 + 1 = 23; level 50
            // gives 50 and level 51 gives 1.
            return (Mathf.Max(1, globalLevel) - 1) % levelsPerPage + 1;
        }

        /// <summary>
        /// Only logs a warning; the panel still opens without page buttons.
        /// </summary>
        private void EnsurePageNavigation()
        {
            if (previousPageButton == null || nextPageButton == null)
            {
                Debug.LogWarning("[BattlePassPanel] Create Previous Page and Next Page buttons in the scene and assign them in the Inspector.", this);
            }
        }

        private void RefreshPageNavigation()
        {
            int pageCount = GetPageCount();
            if (pageIndicator != null)
            {
                // The format string goes through localisation, with the page and the total as its
                // arguments.
                GameLocalization.SetLocalizedTextFormat(pageIndicator, "Страница {0} / {1}", selectedPage, pageCount);
            }
            if (previousPageButton != null)
            {
                // Buttons are disabled on the first and last page, matching the clamp in
                // ChangeSelectedPage.
                previousPageButton.interactable = selectedPage > 1;
            }
            if (nextPageButton != null)
            {
                nextPageButton.interactable = selectedPage < pageCount;
            }
        }

        /// <summary>
        /// Scrolls the level list to its left edge one frame after a page change, once the new
        /// items are laid out.
        /// </summary>
        private System.Collections.IEnumerator ScrollToPageStart()
        {
            yield return null;
            if (levelsContent == null)
            {
                yield break;
            }
            ScrollRect scrollRect = levelsContent.GetComponentInParent<ScrollRect>();
            if (scrollRect == null)
            {
                yield break;
            }
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(levelsContent as RectTransform);
            scrollRect.horizontalNormalizedPosition = 0f;
            scrollToCurrentLevelCoroutine = null;
        }

        /// <summary>
        /// Entry point for an outside back handler: it returns false while the panel is hidden so
        /// the caller can handle back itself; otherwise HandleBack consumes the press.
        /// </summary>
        public bool TryHandleBackButton()
        {
            if (!gameObject.activeInHierarchy)
            {
                return false;
            }

            HandleBack();
            return true;
        }

        /// <summary>
        /// Rebuilds the level items for the selected page. Each entry in progressSource.Levels
        /// becomes one item whose global level is the page offset plus its level number, e.g. on
        /// page 2 with 50 levels, entry level 3 becomes 53. Items are bound with the current level,
        /// the page and the gold-pass flag, and clicking one opens its reward preview.
        /// </summary>
        private void RefreshLevelItems()
        {
            if (levelsContent == null || levelItemPrefab == null)
            {
                return;
            }

            // Old items are removed with Destroy at the end of the frame; the prefab itself is
            // only deactivated if it sits inside the content.
            ClearContent(levelsContent, levelItemPrefab);

            if (progressSource == null)
            {
                progressSource = FindFirstObjectByType<BattlePassPreviewPanelUI>(FindObjectsInactive.Include);
            }

            if (progressSource == null)
            {
                Debug.LogError("[BattlePassPanel] BattlePassPreviewPanelUI was not found; cannot load pass levels.", this);
                return;
            }

            progressSource.EnsureRewardsReady();

            var levels = progressSource.Levels;
            // The page size is the list length here, the same value GetLevelsPerPage returns when
            // a source exists, so page and local-level maths agree.
            int levelsPerPage = Mathf.Max(1, levels.Count);
            int pageBase = (selectedPage - 1) * levelsPerPage;
            bool goldPassUnlocked = progressSource.GoldPassUnlocked;

            for (int i = 0; i < levels.Count; i++)
            {
                BattlePassLevelDefinition levelData = levels[i];
                if (levelData == null)
                {
                    continue;
                }

                GameObject item = Instantiate(levelItemPrefab, levelsContent);
                // ScrollToCurrentLevel finds the current item by exactly this name.
                item.name = string.Format("BattlePassPage{0}_Level_{1}", selectedPage, levelData.level);
                BattlePassItemUI itemUi = item.GetComponent<BattlePassItemUI>();
                if (itemUi == null)
                {
                    Debug.LogError($"[BattlePassPanel] Prefab '{levelItemPrefab.name}' has no BattlePassItemUI component.", levelItemPrefab);
                    // Broken instances are removed so no unbound items stay in the list.
                    Destroy(item);
                    continue;
                }

                int globalLevel = pageBase + levelData.level;
                itemUi.Bind(levelData,
                    globalLevel,
                    progressSource.CurrentLevel,
                    selectedPage,
                    goldPassUnlocked,
                    OpenRewardPreview);
            }
        }

        /// <summary>
        /// Validates the tab setup, hands the tasks panel the progress source, replays any catalog
        /// and quest state that arrived earlier, wires the tab buttons and starts on the progress
        /// tab. If a page, a tab button or the tasks component is missing, it logs and returns with
        /// tasksPanel left null and the tabs unwired.
        /// </summary>
        private void InitializeTaskTabs()
        {
            if (mainPage == null || tasksPage == null || mainPage == tasksPage)
            {
                Debug.LogError("[BattlePassPanel] Assign separate Main Page and Tasks Page objects in the Inspector.", this);
                return;
            }

            if (progressTabButton == null || tasksTabButton == null)
            {
                Debug.LogError("[BattlePassPanel] Assign both Progress Tab Button and Tasks Tab Button in the Inspector.", this);
                return;
            }

            tasksPanel = tasksPage.GetComponent<BattlePassTasksPanelUI>();
            if (tasksPanel == null)
            {
                Debug.LogError("[BattlePassPanel] Tasks Page must have a BattlePassTasksPanelUI component.", tasksPage);
                return;
            }

            // Only logged; the tasks panel is still initialised, with a null source.
            if (progressSource == null)
            {
                Debug.LogError("[BattlePassPanel] BattlePassPreviewPanelUI was not found; quest rewards cannot add stars.", this);
            }

            tasksPanel.Initialize(progressSource);
            if (battlePassCatalog != null)
            {
                bool hasGoldPass = hasServerQuestState
                    ? latestQuestStateHasGoldPass
                    : progressSource != null && progressSource.GoldPassUnlocked;
                tasksPanel.ConfigureFromServer(battlePassCatalog, hasGoldPass);
                if (hasServerQuestState)
                {
                    tasksPanel.ApplyServerState(latestServerQuestStates);
                }
            }

            progressTabButton.onClick.AddListener(ShowProgressTab);
            tasksTabButton.onClick.AddListener(ShowTasksTab);
            if (progressTabImage == null || tasksTabImage == null)
            {
                Debug.LogError("[BattlePassPanel] Assign both Progress Tab Image and Tasks Tab Image in the Inspector.", this);
            }

            SetPageVisible(mainPage, true);
            tasksPanel.SetVisible(false);
            UpdateTaskTabVisuals();
        }

        /// <summary>
        /// Switches to quests and frees the whole preview: the model, render texture, camera and
        /// lights are destroyed, and EnsurePreviewCamera rebuilds them the next time a model
        /// spawns. It also asks the source for fresh server state.
        /// </summary>
        private void ShowTasksTab()
        {
            if (tasksPanel == null)
            {
                Debug.LogError("[BattlePassPanel] Cannot open tasks: the tasks page is unavailable.", this);
                return;
            }

            PlayerStatusManager.PlayUIClickSound();
            tasksTabActive = true;
            rewardPageOpen = false;
            ClearPreviewModel();
            ReleasePreviewTexture();
            DestroyPreviewCamera();
            SetRawImageVisible(weaponPreviewImage, false);
            SetPageVisible(mainPage, false);
            GameLocalization.ApplyTo(tasksPage);
            tasksPanel.SetVisible(true);
            UpdateTaskTabVisuals();
            if (progressSource != null)
            {
                progressSource.RefreshFromServer();
            }
        }

        /// <summary>
        /// Returns to the progress view, rebuilds the level items and reopens the milestone
        /// preview. ShowLevelsPage, which also plays the back sound, hides the preview page first,
        /// and the page comes back only if OpenNextSkinMilestonePreview finds a reward.
        /// </summary>
        private void ShowProgressTab()
        {
            tasksTabActive = false;
            if (tasksPanel != null)
            {
                tasksPanel.SetVisible(false);
            }

            GameLocalization.ApplyTo(mainPage);
            SetPageVisible(mainPage, true);
            UpdateTaskTabVisuals();
            RefreshLevelItems();
            ShowLevelsPage();
            OpenNextSkinMilestonePreview();
        }

        /// <summary>
        /// Unlike SetVisible, it always calls SetActive, even when the state already matches.
        /// </summary>
        private static void SetPageVisible(GameObject page, bool visible)
        {
            if (page != null)
            {
                page.SetActive(visible);
            }
        }

        private void UpdateTaskTabVisuals()
        {
            ApplyBattlePassLocalization();
            SetTabTextColor(progressTabButton, !tasksTabActive);
            SetTabTextColor(tasksTabButton, tasksTabActive);
            SetTabImageAlpha(progressTabImage, !tasksTabActive);
            SetTabImageAlpha(tasksTabImage, tasksTabActive);
        }

        /// <summary>
        /// Acts only for English: it localises both pages again and overwrites the tab labels with
        /// English text. For any other language the scene labels are left as they are.
        /// </summary>
        private void ApplyBattlePassLocalization()
        {
            if (GameLocalization.CurrentLanguage != GameLocalization.Language.English)
            {
                return;
            }

            GameLocalization.ApplyTo(mainPage);
            GameLocalization.ApplyTo(tasksPage);
            SetTabLabel(progressTabButton, "Progress");
            SetTabLabel(tasksTabButton, "★ Tasks");
        }

        private static void SetTabLabel(Button tabButton, string label)
        {
            if (tabButton == null)
            {
                return;
            }

            Text label_text = tabButton.GetComponentInChildren<Text>(true);
            if (label_text != null)
            {
                label_text.text = label;
            }
        }

        /// <summary>
        /// The selected tab's image gets alpha 60/255 and the other 120/255; RGB is kept.
        /// </summary>
        private static void SetTabImageAlpha(Image image, bool selected)
        {
            if (image == null)
            {
                return;
            }

            Color color = image.color;
            color.a = (selected ? 60f : 120f) / 255f;
            image.color = color;
        }

        private static void SetTabTextColor(Button tabButton, bool selected)
        {
            if (tabButton == null)
            {
                return;
            }

            Text label = tabButton.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.color = selected ? Color.white : new Color32(173, 173, 173, 255);
            }
        }

        /// <summary>
        /// Fills the preview page for one reward: icon, rarity colour and text, and name, followed
        /// by a body that depends on the type. Cases get a list of the cases they can give plus a
        /// case model; gold and rubles get a currency model; skins and collections get a skin list
        /// with the first, rarest skin selected and shown as a weapon model. Any other type shows
        /// only the header. Level items call this when clicked.
        /// </summary>
        private void OpenRewardPreview(BattlePassTrack track, BattlePassRewardDefinition reward)
        {
            if (reward == null)
            {
                return;
            }

            rewardPageOpen = true;
            SetVisible(levelsPage, true);
            SetVisible(rewardPreviewPage, true);

            // The case item template is looked up once here and kept by ClearContent if it lives
            // inside skinChoicesContent.
            GameObject caseItemPrefab = ResolveCaseSkinItemPrefab();
            ClearContent(skinChoicesContent, caseItemPrefab);
            previewSkins.Clear();
            ClearPreviewModel();

            if (rewardIconImage != null)
            {
                rewardIconImage.sprite = reward.icon;
                rewardIconImage.enabled = rewardIconImage.sprite != null;
            }

            if (collectionIconImage != null)
            {
                collectionIconImage.sprite = null;
                collectionIconImage.enabled = false;
            }

            // Rarity comes from the reward itself unless one of its skin definitions supplies a
            // representative skin.
            Color rarityColor = RarityColors.For(reward.rarity);
            SkinDefinition representativeSkin = GetRepresentativeSkin(reward);
            if (representativeSkin != null && representativeSkin.skin != null)
            {
                rarityColor = RarityColors.For(representativeSkin.skin.rarity);
            }
            if (rarityColorImage != null)
            {
                rarityColorImage.color = rarityColor;
            }

            if (rarityText != null)
            {
                rarityText.text = representativeSkin != null && representativeSkin.skin != null
                    ? representativeSkin.skin.rarity.ToString()
                    : reward.rarity.ToString();
                rarityText.color = rarityColor;
            }

            if (rewardNameText != null)
            {
                rewardNameText.text = GetRewardDisplayName(reward);
            }

            if (collectionNameText != null)
            {
                collectionNameText.text = string.Empty;
            }

            SetRawImageVisible(weaponPreviewImage, false);

            if (reward.type == BattlePassRewardType.Case)
            {
                BuildCaseChoices(reward);
                // The last argument is the largest size each model may keep after scaling: 0.46
                // for cases, 0.38 for gold and 0.34 for rubles.
                SpawnRewardPreviewModel(
                    reward,
                    casePreviewModelPrefab,
                    "case",
                    casePreviewRotation,
                    0.46f);
            }
            else if (reward.type == BattlePassRewardType.Gold ||
                     reward.type == BattlePassRewardType.Rubles)
            {
                GameObject currencyPrefab = reward.type == BattlePassRewardType.Gold
                    ? goldPreviewModelPrefab
                    : rublePreviewModelPrefab;
                SpawnRewardPreviewModel(
                    reward,
                    currencyPrefab,
                    reward.type == BattlePassRewardType.Gold ? "gold" : "ruble",
                    reward.type == BattlePassRewardType.Gold
                        ? goldPreviewRotation
                        : rublePreviewRotation,
                    reward.type == BattlePassRewardType.Gold ? 0.38f : 0.34f);
            }
            else if (reward.type == BattlePassRewardType.Skin ||
                     reward.type == BattlePassRewardType.SkinCollection)
            {
                ResolveRewardSkins(reward);
                BuildSkinChoices();
                if (previewSkins.Count > 0)
                {
                    // previewSkins is sorted rarest first, so the top entry is the one shown.
                    SelectSkin(previewSkins[0]);
                }
                else
                {
                    Debug.LogWarning(
                        $"[BattlePassPanel] Reward '{reward.itemName}' has no valid skin templates configured.",
                        this);
                }
            }
        }

        /// <summary>
        /// Picks the definition with the highest rarity rank; ties keep the first one, and null or
        /// skinless entries are skipped. Returns null when no entry qualifies.
        /// </summary>
        private static SkinDefinition GetRepresentativeSkin(BattlePassRewardDefinition reward)
        {
            if (reward == null || reward.skinDefinitions == null)
            {
                return null;
            }

            SkinDefinition best = null;
            for (int index = 0; index < reward.skinDefinitions.Length; index++)
            {
                SkinDefinition candidate = reward.skinDefinitions[index];
                if (candidate == null || candidate.skin == null)
                {
                    continue;
                }

                if (best == null ||
                    RarityColors.SortRank(candidate.skin.rarity) >
                    RarityColors.SortRank(best.skin.rarity))
                {
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Collects the skins a reward can show into previewSkins. Clones of the skin definitions,
        /// carrying their configured ids, are added first. Ids then come from the template list,
        /// the definitions and, when no id was found at all, every inventory skin in the named
        /// collection, and are looked up in the inventory. Duplicate ids are dropped, so a
        /// definition clone wins over an inventory skin with the same id, and the result is sorted
        /// by rarity rank, highest first, then by id.
        /// </summary>
        private void ResolveRewardSkins(BattlePassRewardDefinition reward)
        {
            // The active inventory is tried first, then the static instance. When both are null,
            // only the definition clones are shown.
            Inventory inventory = Inventory.GetActive() ?? Inventory.instance;
            var selectedIds = new System.Collections.Generic.HashSet<int>();

            if (reward.skinDefinitions != null)
            {
                for (int index = 0; index < reward.skinDefinitions.Length; index++)
                {
                    SkinDefinition definition = reward.skinDefinitions[index];
                    if (definition == null || definition.skin == null)
                    {
                        continue;
                    }

                    definition.SyncWeaponId();
                    Skin previewSkin = definition.skin.CloneObject();
                    previewSkin.id = definition.skinId;
                    AddPreviewSkin(previewSkin);
                    selectedIds.Add(definition.skinId);
                }
            }

            if (reward.skinTemplateIds != null)
            {
                for (int index = 0; index < reward.skinTemplateIds.Length; index++)
                {
                    selectedIds.Add(reward.skinTemplateIds[index]);
                }
            }

            if (reward.skinDefinitions != null)
            {
                for (int index = 0; index < reward.skinDefinitions.Length; index++)
                {
                    SkinDefinition definition = reward.skinDefinitions[index];
                    if (definition != null)
                    {
                        selectedIds.Add(definition.skinId);
                    }
                }
            }

            if (reward.type == BattlePassRewardType.Case && inventory != null && inventory.cases != null)
            {
                var caseIds = new System.Collections.Generic.HashSet<int>();
                if (reward.caseTemplateId >= 0)
                {
                    caseIds.Add(reward.caseTemplateId);
                }
                if (reward.caseTemplateIds != null)
                {
                    for (int index = 0; index < reward.caseTemplateIds.Length; index++)
                    {
                        caseIds.Add(reward.caseTemplateIds[index]);
                    }
                }

                for (int caseIndex = 0; caseIndex < inventory.cases.Length; caseIndex++)
                {
                    Case caseData = inventory.cases[caseIndex];
                    if (caseData == null || !caseIds.Contains(caseData.id) || caseData.skins == null)
                    {
                        continue;
                    }

                    for (int skinIndex = 0; skinIndex < caseData.skins.Length; skinIndex++)
                    {
                        if (caseData.skins[skinIndex] != null)
                        {
                            selectedIds.Add(caseData.skins[skinIndex].skinID);
                        }
                    }
                }
            }

            string collectionName = reward.skinCollectionName;
            // The collection lookup is a last resort, used only when no id came from any list. It
            // matches names ignoring case, and the skin's array index becomes its id.
            if (inventory != null && inventory.skins != null &&
                selectedIds.Count == 0 &&
                !string.IsNullOrWhiteSpace(collectionName))
            {
                for (int index = 0; index < inventory.skins.Length; index++)
                {
                    Skin skin = inventory.skins[index];
                    if (skin != null && string.Equals(skin.collectionName, collectionName, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIds.Add(index);
                    }
                }
            }

            foreach (int skinId in selectedIds)
            {
                if (inventory == null)
                {
                    break;
                }

                if (inventory.skins == null)
                {
                    break;
                }

                // Ids outside the inventory array are logged and skipped.
                if (skinId < 0 || skinId >= inventory.skins.Length)
                {
                    Debug.LogWarning($"[BattlePassPanel] Ignoring invalid skin template ID {skinId}.", this);
                    continue;
                }

                Skin skin = inventory.skins[skinId];
                if (skin != null)
                {
                    AddPreviewSkin(skin);
                }
            }

            // Highest rarity rank first, then ascending id, e.g. two skins of equal rank with ids
            // 12 and 4 appear as 4, 12.
            previewSkins.Sort((left, right) =>
            {
                int rarityResult = RarityColors.SortRank(right.rarity)
                    .CompareTo(RarityColors.SortRank(left.rarity));
                return rarityResult != 0
                    ? rarityResult
                    : left.id.CompareTo(right.id);
            });

            // Adds a skin unless one with the same id is already listed; a linear scan in which
            // earlier additions win.
            void AddPreviewSkin(Skin skin)
            {
                if (skin == null)
                {
                    return;
                }

                for (int index = 0; index < previewSkins.Count; index++)
                {
                    if (previewSkins[index].id == skin.id)
                    {
                        return;
                    }
                }

                previewSkins.Add(skin);
            }
        }

        /// <summary>
        /// Lists every inventory case whose id is among the reward's case ids, using the shared
        /// case item template; clicking one shows that case's details through SelectCaseById. A
        /// missing inventory or template is logged and leaves the list empty.
        /// </summary>
        private void BuildCaseChoices(BattlePassRewardDefinition reward)
        {
            if (skinChoicesContent == null || reward == null)
            {
                return;
            }

            Inventory inventory = Inventory.GetActive() ?? Inventory.instance;
            if (inventory == null || inventory.cases == null)
            {
                Debug.LogError("[BattlePassPanel] Cannot show random case options: Inventory cases are unavailable.", this);
                return;
            }

            var caseIds = new System.Collections.Generic.HashSet<int>();
            // A caseTemplateId below 0 means no single case id; the array adds further ids, and
            // the set drops repeats.
            if (reward.caseTemplateId >= 0)
            {
                caseIds.Add(reward.caseTemplateId);
            }
            if (reward.caseTemplateIds != null)
            {
                for (int index = 0; index < reward.caseTemplateIds.Length; index++)
                {
                    caseIds.Add(reward.caseTemplateIds[index]);
                }
            }

            int choiceCount = 0;
            GameObject caseItemPrefab = ResolveCaseSkinItemPrefab();
            if (caseItemPrefab == null)
            {
                Debug.LogError("[BattlePassPanel] Could not find the existing CaseSkinItemUI template for case options.", this);
                return;
            }

            if (caseItemPrefab.GetComponent<CaseSkinItemUI>() == null)
            {
                Debug.LogError(
                    $"[BattlePassPanel] Case item prefab '{caseItemPrefab.name}' has no CaseSkinItemUI component.",
                    caseItemPrefab);
                return;
            }

            for (int index = 0; index < inventory.cases.Length; index++)
            {
                Case caseData = inventory.cases[index];
                if (caseData == null || !caseIds.Contains(caseData.id))
                {
                    continue;
                }

                CreateCaseChoice(caseData, caseItemPrefab);
                choiceCount++;
            }

            if (choiceCount == 0)
            {
                Debug.LogWarning("[BattlePassPanel] Random case reward has no valid case options to display.", this);
            }
        }

        /// <summary>
        /// Shows the first inventory case with the given id in the header: name, icon, and rarity
        /// colour and text, with the collection fields cleared. The 3D model is not changed.
        /// </summary>
        private void SelectCaseById(int caseId)
        {
            Inventory inventory = Inventory.GetActive() ?? Inventory.instance;
            if (inventory == null || inventory.cases == null)
            {
                Debug.LogError("[BattlePassPanel] Cannot select a case: inventory cases are unavailable.", this);
                return;
            }

            for (int index = 0; index < inventory.cases.Length; index++)
            {
                Case caseData = inventory.cases[index];
                if (caseData == null || caseData.id != caseId)
                {
                    continue;
                }

                if (rewardNameText != null)
                {
                    rewardNameText.text = caseData.DisplayName;
                }

                if (rewardIconImage != null)
                {
                    rewardIconImage.sprite = caseData.icon;
                    rewardIconImage.enabled = caseData.icon != null;
                }

                Color rarityColor = RarityColors.For(caseData.rarity);
                if (rarityColorImage != null)
                {
                    rarityColorImage.color = rarityColor;
                }

                if (rarityText != null)
                {
                    rarityText.text = caseData.rarity.ToString();
                    rarityText.color = rarityColor;
                }

                if (collectionIconImage != null)
                {
                    collectionIconImage.sprite = null;
                    collectionIconImage.enabled = false;
                }

                if (collectionNameText != null)
                {
                    collectionNameText.text = string.Empty;
                }

                return;
            }

            Debug.LogError($"[BattlePassPanel] Case template ID {caseId} was not found in inventory.", this);
        }

        /// <summary>
        /// Instantiates one case entry named after the case id and binds it so a click calls
        /// SelectCaseById with that id.
        /// </summary>
        private void CreateCaseChoice(Case caseData, GameObject caseSkinItemPrefab)
        {
            GameObject item = Instantiate(caseSkinItemPrefab, skinChoicesContent);
            item.name = $"BattlePassCase_{caseData.id}";
            CaseSkinItemUI ui = item.GetComponent<CaseSkinItemUI>();
            if (ui == null)
            {
                Debug.LogError(
                    $"[BattlePassPanel] Case item prefab '{caseSkinItemPrefab.name}' has no CaseSkinItemUI component.",
                    caseSkinItemPrefab);
                Destroy(item);
                return;
            }

            ui.SetCaseData(caseData, caseData.id, SelectCaseById);
        }

        /// <summary>
        /// Spawns a non-skin reward model with a size cap and a fixed rotation, and hides the
        /// preview image when the prefab is missing or has no visible mesh.
        /// </summary>
        private void SpawnRewardPreviewModel(
            BattlePassRewardDefinition reward,
            GameObject modelPrefab,
            string modelLabel,
            Vector3 previewRotation,
            float maximumModelDimension)
        {
            if (modelPrefab == null)
            {
                Debug.LogError(
                    $"[BattlePassPanel] Assign the {modelLabel} FBX asset to its Reward Preview Models field in the Inspector.",
                    this);
                return;
            }

            if (!SpawnPreviewModel(
                    modelPrefab,
                    $"BattlePassReward_{reward.type}_{reward.itemName}",
                    null,
                    maximumModelDimension,
                    previewRotation))
            {
                SetRawImageVisible(weaponPreviewImage, false);
            }
        }

        /// <summary>
        /// Creates one entry for each previewSkins item, in list order; a click calls
        /// SelectSkinById with the skin's id.
        /// </summary>
        private void BuildSkinChoices()
        {
            if (skinChoicesContent == null)
            {
                return;
            }

            GameObject caseItemPrefab = ResolveCaseSkinItemPrefab();
            if (caseItemPrefab == null)
            {
                Debug.LogError("[BattlePassPanel] Could not find the existing CaseSkinItemUI template in GoldPurchaseManager.", this);
                return;
            }

            for (int index = 0; index < previewSkins.Count; index++)
            {
                Skin skin = previewSkins[index];
                int templateId = skin.id;
                GameObject item = Instantiate(caseItemPrefab, skinChoicesContent);
                item.name = $"BattlePassSkin_{templateId}";
                CaseSkinItemUI ui = item.GetComponent<CaseSkinItemUI>();
                if (ui == null)
                {
                    Debug.LogError($"[BattlePassPanel] Skin item prefab '{caseItemPrefab.name}' has no CaseSkinItemUI component.", caseItemPrefab);
                    Destroy(item);
                    continue;
                }

                ui.SetSkinData(skin, templateId, SelectSkinById);
            }
        }

        /// <summary>
        /// Borrows the item template from the scene's GoldPurchaseManager: its assigned prefab
        /// first, then any CaseSkinItemUI already under its skin list, then one under its open-case
        /// dialog. The last two are scene objects, so Instantiate copies a live item. Returns null
        /// when nothing is found.
        /// </summary>
        private static GameObject ResolveCaseSkinItemPrefab()
        {
            GoldPurchaseManager purchaseManager = FindFirstObjectByType<GoldPurchaseManager>(FindObjectsInactive.Include);
            if (purchaseManager == null)
            {
                return null;
            }

            if (purchaseManager.caseSkinItemPrefab != null)
            {
                return purchaseManager.caseSkinItemPrefab;
            }

            if (purchaseManager.caseSkinsListSetIncludeLayout != null)
            {
                CaseSkinItemUI existing =
                    purchaseManager.caseSkinsListSetIncludeLayout.GetComponentInChildren<CaseSkinItemUI>(true);
                if (existing != null)
                {
                    return existing.gameObject;
                }
            }

            if (purchaseManager.openCaseDialog != null)
            {
                CaseSkinItemUI existing = purchaseManager.openCaseDialog.GetComponentInChildren<CaseSkinItemUI>(true);
                if (existing != null)
                {
                    return existing.gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks the id up among previewSkins first; otherwise it treats the id as an index into
        /// Inventory.instance.skins. Out-of-range ids are logged and ignored.
        /// </summary>
        private void SelectSkinById(int skinTemplateId)
        {
            for (int index = 0; index < previewSkins.Count; index++)
            {
                Skin skin = previewSkins[index];
                if (skin != null && skin.id == skinTemplateId)
                {
                    SelectSkin(skin);
                    return;
                }
            }

            Inventory inventory = Inventory.instance;
            if (inventory == null || inventory.skins == null ||
                skinTemplateId < 0 || skinTemplateId >= inventory.skins.Length)
            {
                Debug.LogError($"[BattlePassPanel] Invalid skin template ID {skinTemplateId}.", this);
                return;
            }

            SelectSkin(inventory.skins[skinTemplateId]);
        }

        /// <summary>
        /// Updates the header for one skin and spawns its weapon model. The name reads as the
        /// weapon name followed by the quoted skin name, e.g. Rifle "Ember", and uses "Unknown"
        /// when the weapon index is out of range.
        /// </summary>
        private void SelectSkin(Skin skin)
        {
            if (skin == null)
            {
                return;
            }

            if (rewardNameText != null)
            {
                string weaponName = "Unknown";
                Weapon[] allWeapons = GameManager.instance != null
                    ? GameManager.instance.AllGameWeapons
                    : null;
                if (allWeapons != null &&
                    skin.weapoID >= 0 &&
                    skin.weapoID < allWeapons.Length &&
                    allWeapons[skin.weapoID] != null)
                {
                    weaponName = allWeapons[skin.weapoID].WeaponName;
                }

                rewardNameText.text = weaponName + " \"" + skin.name + "\"";
            }

            Color rarityColor = RarityColors.For(skin.rarity);
            if (rarityColorImage != null)
            {
                rarityColorImage.color = rarityColor;
            }

            if (rarityText != null)
            {
                rarityText.text = skin.rarity.ToString();
                rarityText.color = rarityColor;
            }

            if (collectionNameText != null)
            {
                collectionNameText.text = skin.collectionName ?? string.Empty;
            }

            if (collectionIconImage != null)
            {
                collectionIconImage.sprite = skin.collectionIcon;
                collectionIconImage.enabled = skin.collectionIcon != null;
            }

            if (rewardIconImage != null)
            {
                rewardIconImage.sprite = skin.icon;
                rewardIconImage.enabled = skin.icon != null;
            }

            if (!SpawnPreviewModel(skin))
            {
                SetRawImageVisible(weaponPreviewImage, false);
            }
        }

        /// <summary>
        /// Resolves the skin's weapon and spawns its third-person prefab, or the first-person one
        /// when there is no third-person prefab. Logs and returns false when the weapon or the
        /// prefab is missing.
        /// </summary>
        private bool SpawnPreviewModel(Skin skin)
        {
            if (skin == null ||
                GameManager.instance?.AllGameWeapons == null ||
                skin.weapoID < 0 ||
                skin.weapoID >= GameManager.instance.AllGameWeapons.Length)
            {
                Debug.LogError("[BattlePassPanel] Cannot preview skin: weapon definition is unavailable.", this);
                return false;
            }

            Weapon weapon = GameManager.instance.AllGameWeapons[skin.weapoID];
            if (weapon == null)
            {
                Debug.LogError($"[BattlePassPanel] Weapon definition {skin.weapoID} is null.", this);
                return false;
            }

            GameObject modelPrefab = weapon.ThirdPersonPrefab != null
                ? weapon.ThirdPersonPrefab
                : weapon.FirstPersonPrefab;
            if (modelPrefab == null)
            {
                Debug.LogError($"[BattlePassPanel] Weapon '{weapon.WeaponName}' has no preview model prefab.", this);
                return false;
            }

            return SpawnPreviewModel(modelPrefab, $"BattlePassSkin_{skin.id}", skin);
        }

        /// <summary>
        /// Used for skins: no size cap and no extra rotation.
        /// </summary>
        private bool SpawnPreviewModel(GameObject modelPrefab, string instanceName, Skin skin)
        {
            return SpawnPreviewModel(modelPrefab, instanceName, skin, 0f, Vector3.zero);
        }

        /// <summary>
        /// Builds the preview scene. Any previous model is destroyed, then a fresh pivot is created
        /// on the preview layer with the model as its child; effects are switched off and the skin
        /// applied, followed by bounds, optional downscaling, centring, lights and the entry turn.
        /// Returns false, leaving nothing behind, when no enabled and active MeshRenderer provides
        /// bounds.
        /// </summary>
        private bool SpawnPreviewModel(
            GameObject modelPrefab,
            string instanceName,
            Skin skin,
            float maximumModelDimension = 0f,
            Vector3 localRotation = default)
        {
            ClearPreviewModel();
            EnsurePreviewCamera();

            GameObject pivotObject = new GameObject("BattlePassRewardPreviewPivot");
            previewPivot = pivotObject.transform;
            previewPivot.gameObject.layer = PreviewLayer;

            previewModel = Instantiate(modelPrefab, previewPivot);
            previewModel.name = instanceName;
            previewModel.transform.localRotation = Quaternion.Euler(localRotation);
            // Every child gets the preview layer so the preview camera and lights see the whole
            // model.
            SetLayerRecursively(previewModel, PreviewLayer);
            // Particles, trails, lines, animators, audio sources and lights in the prefab are
            // turned off, so the render shows a still model that adds no sound or light to the
            // scene.
            StripPreviewEffects(previewModel);

            if (skin != null && skin.skinTexture != null)
            {
                WeaponSkinVisual.ApplySkin(previewModel, skin);
            }

            // Only MeshRenderers count, so SkinnedMeshRenderers or sprite renderers add nothing to
            // the bounds.
            previewMeshRenderers = previewModel.GetComponentsInChildren<MeshRenderer>(true);
            bool haveBounds = false;
            Bounds modelBounds = new Bounds();
            foreach (MeshRenderer meshRenderer in previewMeshRenderers)
            {
                if (meshRenderer == null || !meshRenderer.enabled || !meshRenderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!haveBounds)
                {
                    modelBounds = meshRenderer.bounds;
                    haveBounds = true;
                }
                else
                {
                    modelBounds.Encapsulate(meshRenderer.bounds);
                }
            }

            if (!haveBounds)
            {
                Debug.LogError($"[BattlePassPanel] Preview model '{modelPrefab.name}' contains no active MeshRenderers.", modelPrefab);
                ClearPreviewModel();
                return false;
            }

            // A cap of 0 leaves the size as it is. Otherwise the bounds diagonal, never smaller
            // than the largest side, sets the factor: a 1.2 x 0.3 x 0.1 model has a diagonal of
            // about 1.24, so a 0.46 cap gives about 0.37. Models already within the cap are never
            // scaled up.
            if (maximumModelDimension > 0f)
            {
                float largestDimension = Mathf.Max(
                    modelBounds.size.x,
                    modelBounds.size.y,
                    modelBounds.size.z);
                float diagonalDimension = modelBounds.extents.magnitude * 2f;
                float scale = maximumModelDimension /
                              Mathf.Max(largestDimension, diagonalDimension);

                scale = Mathf.Min(scale, 1f);
                if (scale < 1f)
                {
                    previewModel.transform.localScale *= scale;

                    // Bounds are measured again after scaling because the centre moves with the
                    // scale.
                    haveBounds = false;
                    foreach (MeshRenderer meshRenderer in previewMeshRenderers)
                    {
                        if (meshRenderer == null || !meshRenderer.enabled || !meshRenderer.gameObject.activeInHierarchy)
                        {
                            continue;
                        }

                        if (!haveBounds)
                        {
                            modelBounds = meshRenderer.bounds;
                            haveBounds = true;
                        }
                        else
                        {
                            modelBounds.Encapsulate(meshRenderer.bounds);
                        }
                    }
                }
            }

            // The pivot still sits at the world origin with no rotation, so shifting the model by
            // minus the centre puts its visual centre on the pivot. Moving the pivot back to the
            // centre restores the model's world position, and the pivot now turns the model about
            // its middle.
            previewModelCenter = modelBounds.center;
            previewModel.transform.position -= previewModelCenter;
            previewPivot.position = previewModelCenter;
            previewYaw = 0f;
            previewPitch = 0f;
            smoothedPreviewLookDelta = Vector2.zero;
            previewLookDeltaVelocity = Vector2.zero;
            // Weapon skins rest at 90 degrees about Y and start from identity; other rewards rest
            // at identity and start from -18 degrees, so each makes a short turn into place.
            previewRestRotation = skin != null
                ? Quaternion.Euler(0f, 90f, 0f)
                : Quaternion.identity;
            rotatingRewardModel = skin == null;
            previewEntryStartRotation = skin != null
                ? Quaternion.identity
                : Quaternion.Euler(0f, -18f, 0f);
            previewPivot.rotation = previewEntryStartRotation;
            returningToRest = false;
            enteringInspectPose = true;
            inspectPoseStartTime = Time.unscaledTime;
            PositionPreviewCamera();

            if (previewLight != null)
            {
                // Directional lights shade by rotation alone; the offset from the centre, scaled
                // by the model size with a 0.5 minimum, only sets the direction. The key light
                // shines from above, left and in front; the fill comes from the right and behind,
                // at lower intensity.
                float lightDistance = Mathf.Max(modelBounds.extents.magnitude, 0.5f);
                previewLight.transform.position = previewModelCenter +
                    new Vector3(-lightDistance, lightDistance * 1.5f, -lightDistance * 2f);
                previewLight.transform.rotation = Quaternion.LookRotation(
                    previewModelCenter - previewLight.transform.position);
            }
            if (previewFillLight != null)
            {
                float fillDistance = Mathf.Max(modelBounds.extents.magnitude, 0.5f);
                previewFillLight.transform.position = previewModelCenter +
                    new Vector3(fillDistance, fillDistance * 0.5f, fillDistance * 2f);
                previewFillLight.transform.rotation = Quaternion.LookRotation(
                    previewModelCenter - previewFillLight.transform.position);
            }

            SetRawImageVisible(weaponPreviewImage, true);
            return true;
        }

        /// <summary>
        /// Places the camera 2.05 units in front of the model centre along -Z, looking at it. The
        /// camera never moves during a drag; only the pivot turns.
        /// </summary>
        private void PositionPreviewCamera()
        {
            if (previewCamera == null || previewPivot == null)
            {
                return;
            }

            previewCamera.transform.position = previewModelCenter +
                new Vector3(0f, 0f, -PreviewCameraDistance);
            previewCamera.transform.LookAt(previewModelCenter);
        }

        /// <summary>
        /// Creates on demand the camera, the render texture and the two lights that make up the
        /// preview, all parented to this panel, and applies the camera settings again on every
        /// call. The camera clears to transparent black and renders only the preview layer into a
        /// 1024 x 512 texture with 24-bit depth and 2x MSAA, shown through weaponPreviewImage.
        /// </summary>
        private void EnsurePreviewCamera()
        {
            if (previewCamera == null)
            {
                GameObject cameraObject = new GameObject("BattlePassPreviewCamera");
                cameraObject.transform.SetParent(transform, false);
                previewCamera = cameraObject.AddComponent<Camera>();
                ownsPreviewCamera = true;
            }

            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            previewCamera.fieldOfView = PreviewMaxMobileDelta;
            previewCamera.nearClipPlane = 0.01f;
            previewCamera.farClipPlane = 100f;
            previewCamera.cullingMask = 1 << PreviewLayer;
            previewCamera.enabled = true;

            if (previewTexture == null)
            {
                previewTexture = new RenderTexture(1024, 512, 24, RenderTextureFormat.ARGB32)
                {
                    name = "BattlePassPreviewRenderTexture",
                    antiAliasing = 2
                };
                previewTexture.Create();
            }

            previewCamera.targetTexture = previewTexture;
            // The aspect follows the texture, 1024 / 512 = 2, so the image is not stretched when
            // the RawImage has the same ratio.
            previewCamera.aspect = (float)previewTexture.width / previewTexture.height;
            if (weaponPreviewImage != null)
            {
                weaponPreviewImage.texture = previewTexture;
            }

            if (previewLight == null)
            {
                previewLight = CreatePreviewLight(
                    "BattlePassPreviewKeyLight",
                    new Color(1f, 0.94f, 0.84f),
                    1.35f);
            }

            if (previewFillLight == null)
            {
                previewFillLight = CreatePreviewLight(
                    "BattlePassPreviewFillLight",
                    new Color(0.72f, 0.82f, 1f),
                    0.65f);
            }
        }

        /// <summary>
        /// Builds a directional light limited to the preview layer with shadows off, so it lights
        /// only the preview model.
        /// </summary>
        private Light CreatePreviewLight(string lightName, Color color, float intensity)
        {
            GameObject lightObject = new GameObject(lightName);
            lightObject.transform.SetParent(transform, false);
            Light previewLight = lightObject.AddComponent<Light>();
            previewLight.type = LightType.Directional;
            previewLight.color = color;
            previewLight.intensity = intensity;
            previewLight.cullingMask = 1 << PreviewLayer;
            previewLight.shadows = LightShadows.None;
            return previewLight;
        }

        /// <summary>
        /// Turns drag input into rotation deltas. On mobile, only the finger whose touch began over
        /// the preview drives rotation; it is tracked by fingerId and released on end or cancel.
        /// Elsewhere, a left-button press over the preview starts a drag, each frame's mouse
        /// movement is scaled and applied, and release starts the return to rest.
        /// </summary>
        private void HandleModelRotation()
        {
            if (Application.isMobilePlatform)
            {
                for (int index = 0; index < InputSystemCompat.touchCount; index++)
                {
                    InputSystemCompat.TouchInput touch = InputSystemCompat.GetTouch(index);
                    if (touch.phase == UnityEngine.TouchPhase.Began &&
                        IsPointerOverPreview(touch.position))
                    {
                        // A new touch over the preview takes over from any earlier one and stops a
                        // return in progress.
                        activeTouchId = touch.fingerId;
                        returningToRest = false;
                        smoothedPreviewLookDelta = Vector2.zero;
                        previewLookDeltaVelocity = Vector2.zero;
                    }

                    if (touch.fingerId != activeTouchId)
                    {
                        continue;
                    }

                    if (touch.phase == UnityEngine.TouchPhase.Moved)
                    {
                        Vector2 mobileDelta = (Vector2)touch.deltaPosition *
                            PreviewMobileSensitivityMultiplier;
                        ApplyPreviewRotationDelta(
                            Vector2.ClampMagnitude(mobileDelta, PreviewMaxMobileDelta));
                    }

                    if (touch.phase == UnityEngine.TouchPhase.Ended ||
                        touch.phase == UnityEngine.TouchPhase.Canceled)
                    {
                        activeTouchId = -1;
                        EndPreviewRotationDrag();
                    }
                }
                return;
            }

            if (InputSystemCompat.GetMouseButtonDown(0))
            {
                // Presses outside the preview never start a drag, so clicks elsewhere in the UI do
                // not rotate the model.
                isDraggingModel = IsPointerOverPreview(InputSystemCompat.mousePosition);
                if (isDraggingModel)
                {
                    returningToRest = false;
                    lastPointerPosition = InputSystemCompat.mousePosition;
                    smoothedPreviewLookDelta = Vector2.zero;
                    previewLookDeltaVelocity = Vector2.zero;
                }
            }
            else if (InputSystemCompat.GetMouseButtonUp(0))
            {
                if (isDraggingModel)
                {
                    EndPreviewRotationDrag();
                }
                isDraggingModel = false;
            }

            if (!isDraggingModel || !InputSystemCompat.GetMouseButton(0))
            {
                return;
            }

            Vector3 currentPointer = InputSystemCompat.mousePosition;
            Vector2 pointerDelta = (Vector2)(currentPointer - lastPointerPosition) *
                PreviewMouseRotationScale;
            ApplyPreviewRotationDelta(pointerDelta);
            lastPointerPosition = currentPointer;
        }

        /// <summary>
        /// Smooths the raw delta with SmoothDamp over 0.1 s, then turns it into yaw and pitch:
        /// dragging right lowers yaw and dragging up raises pitch, clamped to ±180 and ±45 degrees.
        /// </summary>
        private void ApplyPreviewRotationDelta(Vector2 rawDelta)
        {
            if (previewPivot == null || previewCamera == null)
            {
                return;
            }

            float smoothTime = 1f / Mathf.Max(1f, PreviewLookSmoothing);
            smoothedPreviewLookDelta = Vector2.SmoothDamp(
                smoothedPreviewLookDelta,
                rawDelta,
                ref previewLookDeltaVelocity,
                smoothTime);

            previewYaw = Mathf.Clamp(
                previewYaw - smoothedPreviewLookDelta.x * PreviewHorizontalSensitivity,
                -MaxPreviewYaw,
                MaxPreviewYaw);
            previewPitch = Mathf.Clamp(
                previewPitch + smoothedPreviewLookDelta.y * PreviewVerticalSensitivity,
                -MaxPreviewPitch,
                MaxPreviewPitch);
            ApplyPreviewRotation();
        }

        /// <summary>
        /// Ends any drag and resets the smoothing so the next drag starts from rest, then begins
        /// easing back to the rest pose.
        /// </summary>
        private void EndPreviewRotationDrag()
        {
            activeTouchId = -1;
            isDraggingModel = false;
            smoothedPreviewLookDelta = Vector2.zero;
            previewLookDeltaVelocity = Vector2.zero;
            BeginRotationReturn();
        }

        /// <summary>
        /// Builds the pivot rotation as yaw about world up applied on top of the rest pose. For
        /// reward models, pitch then tilts around the camera's right axis in world space; for
        /// skins, pitch is composed on the right, about the camera-to-model direction in the
        /// pivot's own yawed frame.
        /// </summary>
        private void ApplyPreviewRotation()
        {
            if (previewPivot == null || previewCamera == null)
            {
                return;
            }

            Quaternion desiredRotation = Quaternion.AngleAxis(previewYaw, Vector3.up) *
                                         previewRestRotation;
            if (rotatingRewardModel)
            {
                previewPivot.rotation = Quaternion.AngleAxis(previewPitch, previewCamera.transform.right) *
                                        desiredRotation;
                return;
            }

            Vector3 toModel = (previewModelCenter - previewCamera.transform.position).normalized;
            previewPivot.rotation = desiredRotation *
                                    Quaternion.AngleAxis(previewPitch, toModel);
        }

        /// <summary>
        /// Runs the entry turn on unscaled time with a smoothstep ease, e.g. halfway through gives
        /// 0.5 and a quarter of the way gives 0.15625, and snaps exactly to rest when done.
        /// </summary>
        private void UpdateInspectPose()
        {
            if (!enteringInspectPose || previewPivot == null)
            {
                return;
            }

            float normalized = Mathf.Clamp01(
                (Time.unscaledTime - inspectPoseStartTime) / previewEnterDuration);
            float eased = normalized * normalized * (3f - 2f * normalized);
            previewPivot.rotation = Quaternion.Slerp(
                previewEntryStartRotation,
                previewRestRotation,
                eased);

            if (normalized >= 1f)
            {
                previewPivot.rotation = previewRestRotation;
                enteringInspectPose = false;
            }
        }

        /// <summary>
        /// Records the current yaw and pitch and starts easing them back to 0.
        /// </summary>
        private void BeginRotationReturn()
        {
            if (previewPivot == null)
            {
                return;
            }

            returnProgress = 0f;
            returnStartYaw = previewYaw;
            returnStartPitch = previewPitch;
            returningToRest = true;
        }

        /// <summary>
        /// Advances progress by unscaled time over rotationReturnDuration (0.35 s at 60 fps takes
        /// about 21 frames), eases it with smoothstep and interpolates yaw and pitch toward 0. At
        /// the end the pivot is set exactly to the rest pose.
        /// </summary>
        private void UpdateRotationReturn()
        {
            if (!returningToRest || previewPivot == null)
            {
                return;
            }

            returnProgress = Mathf.MoveTowards(
                returnProgress,
                1f,
                Time.unscaledDeltaTime / rotationReturnDuration);
            float eased = returnProgress * returnProgress * (3f - 2f * returnProgress);
            previewYaw = Mathf.Lerp(returnStartYaw, 0f, eased);
            previewPitch = Mathf.Lerp(returnStartPitch, 0f, eased);
            ApplyPreviewRotation();

            if (returnProgress >= 1f)
            {
                previewYaw = 0f;
                previewPitch = 0f;
                previewPivot.rotation = previewRestRotation;
                returningToRest = false;
            }
        }

        /// <summary>
        /// Hit-tests a screen point against the preview image. Overlay canvases need a null camera;
        /// other render modes use the canvas's world camera. A missing or inactive image never
        /// reports a hit.
        /// </summary>
        private bool IsPointerOverPreview(Vector2 screenPosition)
        {
            if (weaponPreviewImage == null || !weaponPreviewImage.isActiveAndEnabled)
            {
                return false;
            }

            Canvas canvas = weaponPreviewImage.canvas;
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            return RectTransformUtility.RectangleContainsScreenPoint(
                weaponPreviewImage.rectTransform,
                screenPosition,
                eventCamera);
        }

        /// <summary>
        /// Back target of the preview page: plays the back sound, destroys the model and hides the
        /// preview page. The camera, lights and texture stay allocated for the next preview.
        /// </summary>
        private void ShowLevelsPage()
        {
            PlayerStatusManager.PlayUIBackClickSound();
            rewardPageOpen = false;
            ClearPreviewModel();
            SetRawImageVisible(weaponPreviewImage, false);
            SetVisible(rewardPreviewPage, false);
            SetVisible(levelsPage, true);
        }

        /// <summary>
        /// Destroys the model and its pivot and stops the entry and return animations, keeping the
        /// camera, lights and texture. The fields are nulled at once, while Destroy removes the
        /// objects at the end of the frame.
        /// </summary>
        private void ClearPreviewModel()
        {
            if (previewModel != null)
            {
                Destroy(previewModel);
            }

            previewModel = null;

            if (previewPivot != null)
            {
                Destroy(previewPivot.gameObject);
            }

            previewPivot = null;
            previewMeshRenderers = null;
            returningToRest = false;
            enteringInspectPose = false;
        }

        /// <summary>
        /// Destroys the camera only if this panel created it; the two preview lights are always
        /// destroyed.
        /// </summary>
        private void DestroyPreviewCamera()
        {
            if (previewCamera != null && ownsPreviewCamera)
            {
                Destroy(previewCamera.gameObject);
            }

            previewCamera = null;
            ownsPreviewCamera = false;

            if (previewLight != null)
            {
                Destroy(previewLight.gameObject);
            }

            previewLight = null;

            if (previewFillLight != null)
            {
                Destroy(previewFillLight.gameObject);
            }

            previewFillLight = null;
        }

        /// <summary>
        /// Detaches the texture from the camera and the image before releasing and destroying it,
        /// so neither keeps rendering to or showing a released texture.
        /// </summary>
        private void ReleasePreviewTexture()
        {
            if (previewCamera != null && previewCamera.targetTexture == previewTexture)
            {
                previewCamera.targetTexture = null;
            }

            if (weaponPreviewImage != null && weaponPreviewImage.texture == previewTexture)
            {
                weaponPreviewImage.texture = null;
            }

            if (previewTexture == null)
            {
                return;
            }

            previewTexture.Release();
            Destroy(previewTexture);
            previewTexture = null;
        }

        /// <summary>
        /// Currency rewards show their formatted amount; every other reward shows its item name, or
        /// an empty string when the name is unset.
        /// </summary>
        private static string GetRewardDisplayName(BattlePassRewardDefinition reward)
        {
            if (reward == null)
            {
                return string.Empty;
            }

            if (reward.type == BattlePassRewardType.Gold ||
                reward.type == BattlePassRewardType.Rubles)
            {
                return BattlePassItemUI.FormatCurrencyAmount(reward.type, reward.amount);
            }

            return reward.itemName ?? string.Empty;
        }

        /// <summary>
        /// Removes every child except the template, walking backwards; a template that lives inside
        /// the content is only deactivated so it can still be instantiated.
        /// </summary>
        private static void ClearContent(Transform content, GameObject template)
        {
            if (content == null)
            {
                return;
            }

            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Transform child = content.GetChild(i);
                if (template != null && child.gameObject == template)
                {
                    child.gameObject.SetActive(false);
                    continue;
                }

                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Changes activation only when the current state differs.
        /// </summary>
        private static void SetVisible(GameObject target, bool visible)
        {
            if (target != null && target.activeSelf != visible)
            {
                target.SetActive(visible);
            }
        }

        private static void SetRawImageVisible(RawImage image, bool visible)
        {
            if (image != null && image.gameObject.activeSelf != visible)
            {
                image.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Recurses through the whole model hierarchy.
        /// </summary>
        private static void SetLayerRecursively(GameObject target, int layer)
        {
            target.layer = layer;
            for (int i = 0; i < target.transform.childCount; i++)
            {
                SetLayerRecursively(target.transform.GetChild(i).gameObject, layer);
            }
        }

        private static void StripPreviewEffects(GameObject root)
        {
            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.gameObject.SetActive(false);
            }

            foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.enabled = false;
            }

            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                line.enabled = false;
            }

            foreach (Animator animator in root.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
            }

            foreach (AudioSource audioSource in root.GetComponentsInChildren<AudioSource>(true))
            {
                audioSource.enabled = false;
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
        }

        /// <summary>
        /// Builds a purchase button in code when none is assigned: a 230 x 58 accent-coloured
        /// button anchored to the top-right corner of levelsPage, 24 units in from each edge, with
        /// a bold black label filling it. When a button is assigned without a label, the label is
        /// searched for among its children.
        /// </summary>
        private void EnsurePurchaseButton()
        {
            if (purchaseButton == null && levelsPage != null)
            {
                GameObject purchaseObject = new GameObject(
                    "BattlePassPurchaseButton",
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(Button));
                purchaseObject.transform.SetParent(levelsPage.transform, false);

                RectTransform rect = purchaseObject.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.one;
                rect.anchorMax = Vector2.one;
                rect.pivot = Vector2.one;
                rect.sizeDelta = new Vector2(230f, 58f);
                rect.anchoredPosition = new Vector2(-24f, -24f);

                Image image = purchaseObject.GetComponent<Image>();
                image.color = PurchaseAccentColor;

                purchaseButton = purchaseObject.GetComponent<Button>();
                purchaseButton.targetGraphic = image;
                purchaseButtonText = CreatePurchaseText(
                    rect,
                    "Label",
                    string.Empty,
                    19,
                    FontStyle.Bold,
                    Vector2.zero,
                    Vector2.one,
                    Vector2.zero,
                    Vector2.zero);
                purchaseButtonText.color = Color.black;
            }
            else if (purchaseButtonText == null && purchaseButton != null)
            {
                purchaseButtonText = purchaseButton.GetComponentInChildren<Text>(true);
            }
        }

        /// <summary>
        /// Shows the gold-pass lock icon only while Gold Pass is locked, and switches the label
        /// between buying levels and buying Gold Pass. Nothing changes when there is no progress
        /// source.
        /// </summary>
        private void RefreshPurchaseButton()
        {
            if (purchaseButtonText == null && purchaseButton != null)
            {
                purchaseButtonText = purchaseButton.GetComponentInChildren<Text>(true);
            }

            if (progressSource != null)
            {
                SetVisible(goldPassIconLock != null ? goldPassIconLock.gameObject : null,
                    !progressSource.GoldPassUnlocked);
            }

            if (purchaseButtonText != null && progressSource != null)
            {
                GameLocalization.SetLocalizedText(
                    purchaseButtonText,
                    progressSource.GoldPassUnlocked ? "Получить уровни" : "Получить Gold Pass");
            }
        }

        /// <summary>
        /// Gold Pass owners are offered level packages; everyone else gets the Gold Pass panel.
        /// </summary>
        private void HandlePurchaseButtonClicked()
        {
            PlayerStatusManager.PlayUIClickSound();

            if (progressSource == null)
            {
                Debug.LogError("[BattlePassPanel] Cannot open purchase options without pass state.", this);
                return;
            }

            if (progressSource.GoldPassUnlocked)
            {
                ShowLevelPurchaseOptions();
            }
            else
            {
                ShowGoldPassPurchasePanel();
            }
        }

        /// <summary>
        /// Opens the Gold Pass choice panel after checking its buttons. The labels are localised,
        /// the Gold Pass + button is enabled only when at least 10 levels remain, any modal is
        /// hidden, the panel is drawn last among its siblings, the rest of the background is
        /// hidden, and the pop-in animation starts.
        /// </summary>
        private void ShowGoldPassPurchasePanel()
        {
            if (goldPassPurchasePanel == null)
            {
                Debug.LogError("[BattlePassPanel] Assign the Gold Pass Purchase Panel in the Inspector.", this);
                return;
            }

            if (goldPassPurchaseButton == null ||
                goldPassPlusPurchaseButton == null ||
                closeGoldPassPurchaseButton == null)
            {
                Debug.LogError("[BattlePassPanel] Assign the close, Gold Pass, and Gold Pass +10 buttons for the purchase panel.", this);
                return;
            }

            if (goldPassPurchaseButtonText == null)
            {
                goldPassPurchaseButtonText = goldPassPurchaseButton.GetComponentInChildren<Text>(true);
            }

            if (goldPassPlusPurchaseButtonText == null)
            {
                goldPassPlusPurchaseButtonText = goldPassPlusPurchaseButton.GetComponentInChildren<Text>(true);
            }

            if (goldPassPurchaseButtonText != null)
            {
                GameLocalization.SetLocalizedText(goldPassPurchaseButtonText, "Получить Gold Pass");
            }

            if (goldPassPlusPurchaseButtonText != null)
            {
                GameLocalization.SetLocalizedText(goldPassPlusPurchaseButtonText, "Получить Gold Pass +");
            }

            goldPassPlusPurchaseButton.interactable = RemainingLevels >= StarsPerLevel;
            HidePurchaseModal();
            CacheGoldPassPurchasePanelAnimation();
            if (goldPassPurchasePanelAnimation != null)
            {
                StopCoroutine(goldPassPurchasePanelAnimation);
                goldPassPurchasePanelAnimation = null;
            }
            goldPassPurchasePanel.SetActive(true);
            goldPassPurchasePanel.transform.SetAsLastSibling();
            SetPurchasePanelBackgroundVisible(false);
            goldPassPurchasePanelAnimation = StartCoroutine(AnimateGoldPassPurchasePanel(true));
        }

        private void HandleGoldPassPurchaseSelected()
        {
            PlayerStatusManager.PlayUIClickSound();
            CloseGoldPassPurchasePanel();
            RequestGoldPassPurchase();
        }

        /// <summary>
        /// Checks the remaining levels again at click time, because the state may have changed
        /// since the panel opened.
        /// </summary>
        private void HandleGoldPassPlusPurchaseSelected()
        {
            PlayerStatusManager.PlayUIClickSound();
            if (RemainingLevels < StarsPerLevel)
            {
                goldPassPlusPurchaseButton.interactable = false;
                return;
            }

            CloseGoldPassPurchasePanel();
            RequestGoldPassAndLevelsPurchase();
        }

        /// <summary>
        /// Animates the panel out; when it is already hidden, only the background is restored.
        /// </summary>
        private void CloseGoldPassPurchasePanel()
        {
            if (goldPassPurchasePanel == null || !goldPassPurchasePanel.activeSelf)
            {
                SetPurchasePanelBackgroundVisible(true);
                return;
            }

            CacheGoldPassPurchasePanelAnimation();
            if (goldPassPurchasePanelAnimation != null)
            {
                StopCoroutine(goldPassPurchasePanelAnimation);
                goldPassPurchasePanelAnimation = null;
            }
            goldPassPurchasePanelAnimation = StartCoroutine(AnimateGoldPassPurchasePanel(false));
        }

        /// <summary>
        /// Captures the panel's RectTransform, its CanvasGroup (adding one if needed) and its open
        /// scale, once. If the RectTransform is missing, the cached flag stays false and the next
        /// call tries again.
        /// </summary>
        private void CacheGoldPassPurchasePanelAnimation()
        {
            if (goldPassPurchasePanel == null || goldPassPurchasePanelAnimationCached)
            {
                return;
            }

            goldPassPurchasePanelRect = goldPassPurchasePanel.transform as RectTransform;
            if (goldPassPurchasePanelRect == null)
            {
                Debug.LogError("[BattlePassPanel] Gold Pass Purchase Panel must have a RectTransform.", this);
                return;
            }

            goldPassPurchasePanelCanvasGroup = goldPassPurchasePanel.GetComponent<CanvasGroup>();
            if (goldPassPurchasePanelCanvasGroup == null)
            {
                goldPassPurchasePanelCanvasGroup = goldPassPurchasePanel.AddComponent<CanvasGroup>();
            }

            goldPassPurchasePanelOpenScale = goldPassPurchasePanelRect.localScale;
            goldPassPurchasePanelAnimationCached = true;
        }

        /// <summary>
        /// Opening fades in from 0 and grows from 0.94 of the open scale with a cubic ease-out
        /// (0.875 at halfway). Closing fades from the current alpha and shrinks to 0.94 with
        /// smoothstep, then deactivates the panel and restores the background. Without a rect or a
        /// canvas group, the panel is switched at once.
        /// </summary>
        private System.Collections.IEnumerator AnimateGoldPassPurchasePanel(bool opening)
        {
            if (goldPassPurchasePanelRect == null || goldPassPurchasePanelCanvasGroup == null)
            {
                goldPassPurchasePanel.SetActive(opening);
                if (!opening)
                {
                    SetPurchasePanelBackgroundVisible(true);
                }
                goldPassPurchasePanelAnimation = null;
                yield break;
            }

            float duration = Mathf.Max(0.01f, goldPassPurchasePanelAnimationDuration);
            float startAlpha = opening ? 0f : goldPassPurchasePanelCanvasGroup.alpha;
            float endAlpha = opening ? 1f : 0f;
            Vector3 startScale = opening
                ? goldPassPurchasePanelOpenScale * goldPassPurchasePanelStartScale
                : goldPassPurchasePanelRect.localScale;
            Vector3 endScale = opening
                ? goldPassPurchasePanelOpenScale
                : goldPassPurchasePanelOpenScale * goldPassPurchasePanelStartScale;

            goldPassPurchasePanelCanvasGroup.alpha = startAlpha;
            // Input is enabled at once when opening and removed at once when closing, so a closing
            // panel ignores clicks.
            goldPassPurchasePanelCanvasGroup.interactable = opening;
            goldPassPurchasePanelCanvasGroup.blocksRaycasts = opening;
            goldPassPurchasePanelRect.localScale = startScale;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float normalized = Mathf.Clamp01(elapsed / duration);
                float eased = opening
                    ? 1f - Mathf.Pow(1f - normalized, 3f)
                    : normalized * normalized * (3f - 2f * normalized);

                goldPassPurchasePanelCanvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, eased);
                goldPassPurchasePanelRect.localScale = Vector3.Lerp(startScale, endScale, eased);
                yield return null;
            }

            goldPassPurchasePanelCanvasGroup.alpha = endAlpha;
            goldPassPurchasePanelRect.localScale = endScale;
            if (opening)
            {
                goldPassPurchasePanelCanvasGroup.interactable = true;
                goldPassPurchasePanelCanvasGroup.blocksRaycasts = true;
            }
            else
            {
                goldPassPurchasePanel.SetActive(false);
                SetPurchasePanelBackgroundVisible(true);
            }
            goldPassPurchasePanelAnimation = null;
        }

        /// <summary>
        /// Hides or restores everything under this panel except the Gold Pass panel: unrelated
        /// branches through their canvas groups, and the panel's ancestors through their graphic
        /// alpha. Restoring writes back the values captured at the first call, so later changes to
        /// those groups or colours are overwritten; children added after that first call are not
        /// affected.
        /// </summary>
        private void SetPurchasePanelBackgroundVisible(bool visible)
        {
            if (goldPassPurchasePanel == null)
            {
                return;
            }

            if (!purchasePanelBackgroundCached)
            {
                CachePurchasePanelBackground();
            }

            for (int index = 0; index < purchasePanelCanvasGroups.Count; index++)
            {
                PurchasePanelCanvasGroupState state = purchasePanelCanvasGroups[index];
                if (state.canvasGroup == null)
                {
                    continue;
                }

                state.canvasGroup.alpha = visible ? state.alpha : 0f;
                state.canvasGroup.interactable = visible && state.interactable;
                state.canvasGroup.blocksRaycasts = visible && state.blocksRaycasts;
            }

            for (int index = 0; index < purchasePanelPathGraphics.Count; index++)
            {
                PurchasePanelGraphicState state = purchasePanelPathGraphics[index];
                if (state.graphic == null)
                {
                    continue;
                }

                Color color = state.color;
                if (!visible)
                {
                    color.a = 0f;
                }
                state.graphic.color = color;
            }
        }

        /// <summary>
        /// Walks this object's direct children once, sorting them into branches that contain the
        /// Gold Pass panel and branches that do not.
        /// </summary>
        private void CachePurchasePanelBackground()
        {
            purchasePanelBackgroundCached = true;
            Transform panelTransform = goldPassPurchasePanel.transform;
            for (int index = 0; index < transform.childCount; index++)
            {
                CachePurchasePanelBranch(transform.GetChild(index), panelTransform);
            }
        }

        /// <summary>
        /// The panel itself is left alone, and an ancestor of the panel is recursed into. Any other
        /// branch gets a CanvasGroup, added permanently if missing, whose current state is
        /// recorded.
        /// </summary>
        private void CachePurchasePanelBranch(Transform branch, Transform panelTransform)
        {
            if (branch == panelTransform)
            {
                return;
            }

            // The panel and its ancestors are decorative path ornaments. Their
            // own components must be hidden too; otherwise an ancestor Image or
            // vector path can still cover the Level Progress area.
            if (panelTransform.IsChildOf(branch))
            {
                Graphic[] graphics = branch.GetComponents<Graphic>();
                for (int index = 0; index < graphics.Length; index++)
                {
                    Graphic graphic = graphics[index];
                    if (graphic != null)
                    {
                        purchasePanelPathGraphics.Add(new PurchasePanelGraphicState
                        {
                            graphic = graphic,
                            color = graphic.color
                        });
                    }
                }

                for (int index = 0; index < branch.childCount; index++)
                {
                    CachePurchasePanelBranch(branch.GetChild(index), panelTransform);
                }
                return;
            }

            CanvasGroup canvasGroup = branch.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = branch.gameObject.AddComponent<CanvasGroup>();
            }

            purchasePanelCanvasGroups.Add(new PurchasePanelCanvasGroupState
            {
                canvasGroup = canvasGroup,
                alpha = canvasGroup.alpha,
                interactable = canvasGroup.interactable,
                blocksRaycasts = canvasGroup.blocksRaycasts
            });
        }

        private void RestorePurchasePanelBackground()
        {
            SetPurchasePanelBackgroundVisible(true);
        }

        /// <summary>
        /// Offers packages of 1, 5, 10 and 25 levels. When the level currency dialog is assigned it
        /// is opened with the remaining level count, the price of each package and the single-level
        /// price, and the chosen package goes to RequestLevelPurchase.
        /// </summary>
        private void ShowLevelPurchaseOptions()
        {
            int remaining = RemainingLevels;
            if (levelCurrencyDialog != null)
            {
                int[] packages = { 1, 5, StarsPerLevel, 25 };
                int[] prices = new int[packages.Length];
                for (int index = 0; index < packages.Length; index++)
                {
                    prices[index] = GetLevelPackagePrice(packages[index]);
                }
                levelCurrencyDialog.Open(
                    remaining,
                    packages,
                    prices,
                    GetLevelPackagePrice(1),
                    false,
                    0,
                    RequestLevelPurchase);
                return;
            }

            // Keep a minimal fallback so purchasing options are never unavailable.
            Debug.LogWarning("[BattlePassPanel] LevelCurrencyDialog is not assigned; using the fallback purchase modal.",
                this);

            // Packages larger than the remaining count are disabled, e.g. 7 remaining enables only
            // 1 and 5; the first entry is the emphasised one.
            ShowPurchaseModal(
                "Получить уровни",
                $"Осталось уровней до максимума: {remaining}. Пакеты, которые не помещаются, отключены.",
                (GetLevelPackageLabel(1), () => RequestLevelPurchase(1), remaining >= 1),
                (GetLevelPackageLabel(5), () => RequestLevelPurchase(5), remaining >= 5),
                (GetLevelPackageLabel(StarsPerLevel), () => RequestLevelPurchase(StarsPerLevel), remaining >= StarsPerLevel),
                (GetLevelPackageLabel(25), () => RequestLevelPurchase(25), remaining >= 25),
                ("Отмена", HidePurchaseModal, true));
        }

        private void RequestGoldPassPurchase()
        {
            RequestProductPurchase("gold");
        }

        private void RequestGoldPassAndLevelsPurchase()
        {
            RequestProductPurchase("gold_plus_10");
        }

        /// <summary>
        /// The product id is built from the count, e.g. 5 becomes levels_5, matching the ids in
        /// GetBattlePassProductName.
        /// </summary>
        private void RequestLevelPurchase(int amount)
        {
            RequestProductPurchase($"levels_{amount}");
        }

        /// <summary>
        /// The purchase goes to the server as a real payment, not a YooKassa test one (editorYooKassaTest is
        /// false). When the request is sent the modal is hidden; confirmation, the payment link and
        /// errors all arrive later in HandleDonationMessage.
        /// </summary>
        private void RequestProductPurchase(string productId)
        {
            if (progressSource == null)
            {
                Debug.LogError("[BattlePassPanel] Cannot purchase without Battle Pass state.", this);
                return;
            }

            PlayerStatusManager manager = PlayerStatusManager.Instance;
            if (manager == null)
            {
                Debug.LogError("[BattlePassPanel] PlayerStatusManager is unavailable; payment was not requested.", this);
                ShowPurchaseModal(
                    "Покупка не выполнена",
                    "Не удалось подключиться к серверу платежей.",
                    ("Закрыть", HidePurchaseModal, true));
                return;
            }

            bool editorYooKassaTest = false;
            // The callback only reports whether the request was sent; an unsent request shows an
            // error modal.
            manager.CreateBattlePassPayment(productId, editorYooKassaTest, sent =>
            {
                if (sent)
                {
                    // The primary feedback is the opened payment URL. Error
                    // responses arrive asynchronously and use this same panel.
                    HidePurchaseModal();
                    return;
                }

                ShowPurchaseModal(
                    "Покупка не выполнена",
                    "Не удалось отправить запрос на оплату. Повторите попытку позже.",
                    ("Закрыть", HidePurchaseModal, true));
            });
        }

        /// <summary>
        /// The pass-wide maximum is maxLevel (50 by default) times the page count, minus the
        /// current level, never below 0: e.g. 50 x 2 pages = 100, and level 73 leaves 27.
        /// </summary>
        private int RemainingLevels
        {
            get
            {
                int maxLevel = (battlePassCatalog?["maxLevel"]?.Value<int?>() ?? 50) * GetPageCount() ;
                int level = progressSource != null ? progressSource.CurrentLevel : 1;
                return Mathf.Max(0, maxLevel - level);
            }
        }

        /// <summary>
        /// Reads pricing[key] from the catalog as an int, using fallback when the catalog, the
        /// pricing object or the key is missing.
        /// </summary>
        private int GetPrice(string key, int fallback)
        {
            return battlePassCatalog?["pricing"]?[key]?.Value<int?>() ?? fallback;
        }

        /// <summary>
        /// Label holding the level count and its price, e.g. 5 levels priced at 199 show both
        /// numbers followed by the ruble sign.
        /// </summary>
        private string GetLevelPackageLabel(int levels)
        {
            int price = GetLevelPackagePrice(levels);
            return $"Получить {levels} уровней — {price} ₽";
        }

        /// <summary>
        /// Takes priceRubles from the first catalog package whose levels field matches. A missing,
        /// zero or negative price falls back to a built-in table for 1, 5, 10 and 25 levels, and
        /// any other count costs 0.
        /// </summary>
        private int GetLevelPackagePrice(int levels)
        {
            int price = 0;
            JArray packages = battlePassCatalog?["pricing"]?["levelPackages"] as JArray;
            if (packages != null)
            {
                foreach (JObject package in packages)
                {
                    if (package["levels"]?.Value<int>() == levels)
                    {
                        price = package["priceRubles"]?.Value<int>() ?? 0;
                        break;
                    }
                }
            }

            if (price <= 0)
            {
                price = levels == 1 ? 49 :
                        levels == 5 ? 199 :
                        levels == StarsPerLevel ? 349 :
                        levels == 25 ? 799 : 0;
            }

            return price;
        }

        /// <summary>
        /// Shows the shared modal with a title, a message and a column of actions, building the
        /// modal on first use. Old buttons are destroyed and new ones created; the first action is
        /// emphasised and unavailable ones are disabled. A hidden modal starts transparent at 96%
        /// scale, while a visible one animates from its current state.
        /// </summary>
        private void ShowPurchaseModal(string title, string message, params (string label, System.Action action, bool available)[] actions)
        {
            if (purchaseModal == null)
            {
                CreatePurchaseModal();
            }

            // Relies on the layout from CreatePurchaseModal: the card is child 0 and holds
            // children named Title and Message.
            Transform card = purchaseModal.transform.GetChild(0);
            GameLocalization.SetLocalizedText(card.Find("Title").GetComponent<Text>(), title);
            purchaseModalMessage = card.Find("Message").GetComponent<Text>();
            GameLocalization.SetLocalizedText(purchaseModalMessage, message);
            // Sized before the buttons are added, from the message length and the action count.
            UpdatePurchaseModalLayout(message, actions != null ? actions.Length : 0);

            for (int index = purchaseModalActionsRect.childCount - 1; index >= 0; index--)
            {
                Destroy(purchaseModalActionsRect.GetChild(index).gameObject);
            }

            if (actions != null)
            {
                for (int index = 0; index < actions.Length; index++)
                {
                    CreatePurchaseButton(
                        purchaseModalActionsRect,
                        actions[index].label,
                        actions[index].action,
                        index == 0,
                        actions[index].available);
                }
            }

            if (purchaseModalAnimation != null)
            {
                StopCoroutine(purchaseModalAnimation);
                purchaseModalAnimation = null;
            }

            if (!purchaseModal.activeSelf)
            {
                purchaseModalCanvasGroup.alpha = 0f;
                purchaseModalCardRect.localScale = purchaseModalCardOpenScale * 0.96f;
                purchaseModal.SetActive(true);
            }

            purchaseModalCanvasGroup.interactable = true;
            purchaseModalCanvasGroup.blocksRaycasts = true;
            // Drawn last so it covers the rest of the panel, the Gold Pass panel included.
            purchaseModal.transform.SetAsLastSibling();
            purchaseModalAnimation = StartCoroutine(AnimatePurchaseModal(true));
        }

        /// <summary>
        /// Sizes the card from the message length and the action count. Actions take 54 per button
        /// plus 10 between buttons; the message takes 24 per estimated 55-character line, between 1
        /// and 4 lines and at least 76 tall. E.g. 2 actions and a 120-character message give
        /// actions 118, message 76 and a 520 x 328 card.
        /// </summary>
        private void UpdatePurchaseModalLayout(string message, int actionCount)
        {
            actionCount = Mathf.Max(1, actionCount);
            float actionsHeight = actionCount * 54f + (actionCount - 1) * 10f;
            int estimatedLineCapacity = Mathf.Clamp(Mathf.CeilToInt((message?.Length ?? 0) / 55f), 1, 4);
            float messageHeight = Mathf.Max(76f, estimatedLineCapacity * 24f);
            purchaseModalCardRect.sizeDelta = new Vector2(520f, 210f + (messageHeight - 76f) + actionsHeight);
            purchaseModalActionsRect.sizeDelta = new Vector2(472f, actionsHeight);
            purchaseModalMessage.rectTransform.sizeDelta = new Vector2(-48f, messageHeight);
        }

        /// <summary>
        /// Builds the modal hierarchy under this panel: a full-screen backdrop with a CanvasGroup,
        /// and a centred Card with shadow and outline holding a top accent strip, Title, a close
        /// button, Message and a vertical Actions layout. It stays inactive and transparent until
        /// ShowPurchaseModal runs.
        /// </summary>
        private void CreatePurchaseModal()
        {
            purchaseModal = new GameObject(
                "BattlePassPurchaseModal",
                typeof(RectTransform),
                typeof(Image),
                typeof(CanvasGroup));
            purchaseModal.transform.SetParent(transform, false);
            purchaseModalCanvasGroup = purchaseModal.GetComponent<CanvasGroup>();
            purchaseModalCanvasGroup.alpha = 0f;

            RectTransform rootRect = purchaseModal.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            Image backdrop = purchaseModal.GetComponent<Image>();
            backdrop.color = PurchaseBackdropColor;
            // The backdrop catches clicks so nothing behind the modal can be pressed.
            backdrop.raycastTarget = true;

            GameObject card = new GameObject(
                "Card",
                typeof(RectTransform),
                typeof(Image),
                typeof(Shadow),
                typeof(Outline));
            card.transform.SetParent(purchaseModal.transform, false);
            purchaseModalCardRect = card.GetComponent<RectTransform>();
            purchaseModalCardRect.anchorMin = new Vector2(0.5f, 0.5f);
            purchaseModalCardRect.anchorMax = new Vector2(0.5f, 0.5f);
            purchaseModalCardRect.pivot = new Vector2(0.5f, 0.5f);
            purchaseModalCardRect.sizeDelta = new Vector2(520f, 400f);
            purchaseModalCardOpenScale = purchaseModalCardRect.localScale;

            Image cardImage = card.GetComponent<Image>();
            cardImage.color = PurchasePanelColor;
            cardImage.raycastTarget = true;
            Shadow shadow = card.GetComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.55f);
            shadow.effectDistance = new Vector2(0f, -10f);
            Outline outline = card.GetComponent<Outline>();
            outline.effectColor = new Color(PurchaseAccentColor.r, PurchaseAccentColor.g, PurchaseAccentColor.b, 0.38f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);

            GameObject accent = new GameObject("Accent", typeof(RectTransform), typeof(Image));
            accent.transform.SetParent(card.transform, false);
            RectTransform accentRect = accent.GetComponent<RectTransform>();
            accentRect.anchorMin = new Vector2(0f, 1f);
            accentRect.anchorMax = new Vector2(1f, 1f);
            accentRect.pivot = new Vector2(0.5f, 1f);
            accentRect.anchoredPosition = Vector2.zero;
            // Stretched across the top of the card, 1 unit in from each side and 4 units tall.
            accentRect.sizeDelta = new Vector2(-2f, 4f);
            accent.GetComponent<Image>().color = PurchaseAccentColor;

            Text title = CreatePurchaseText(
                purchaseModalCardRect,
                "Title",
                string.Empty,
                25,
                FontStyle.Bold,
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(0f, -34f),
                new Vector2(-88f, 42f));
            title.color = PurchaseAccentColor;
            title.alignment = TextAnchor.MiddleCenter;

            GameObject close = new GameObject(
                "Close",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));
            close.transform.SetParent(purchaseModalCardRect, false);
            RectTransform closeRect = close.GetComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(1f, 1f);
            closeRect.anchoredPosition = new Vector2(-14f, -14f);
            closeRect.sizeDelta = new Vector2(36f, 36f);
            Image closeImage = close.GetComponent<Image>();
            closeImage.color = new Color32(42, 52, 73, 255);
            Button closeButton = close.GetComponent<Button>();
            closeButton.targetGraphic = closeImage;
            closeButton.transition = Selectable.Transition.ColorTint;
            closeButton.colors = ColorBlock.defaultColorBlock;
            closeButton.onClick.AddListener(() => { PlayerStatusManager.PlayUIClickSound(); HidePurchaseModal(); });
            Text closeText = CreatePurchaseText(closeRect, "Label", "X", 25, FontStyle.Normal, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            closeText.color = new Color32(224, 229, 239, 255);

            Text message = CreatePurchaseText(
                purchaseModalCardRect,
                "Message",
                string.Empty,
                16,
                FontStyle.Normal,
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(0f, -83f),
                new Vector2(-48f, 76f));
            message.color = new Color32(209, 215, 226, 255);
            message.alignment = TextAnchor.UpperCenter;
            message.horizontalOverflow = HorizontalWrapMode.Wrap;

            GameObject actions = new GameObject("Actions", typeof(RectTransform), typeof(VerticalLayoutGroup));
            actions.transform.SetParent(purchaseModalCardRect, false);
            purchaseModalActionsRect = actions.GetComponent<RectTransform>();
            purchaseModalActionsRect.anchorMin = new Vector2(0.5f, 0f);
            purchaseModalActionsRect.anchorMax = new Vector2(0.5f, 0f);
            purchaseModalActionsRect.pivot = new Vector2(0.5f, 0f);
            // Initial size only; UpdatePurchaseModalLayout sets it again before each use.
            purchaseModalActionsRect.sizeDelta = new Vector2(472f, 164f);
            purchaseModalActionsRect.anchoredPosition = new Vector2(0f, 24f);
            VerticalLayoutGroup layout = actions.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.padding = new RectOffset(0, 0, 0, 0);
            // The layout sets each button's width, and its height from
            // LayoutElement.preferredHeight (54), without stretching the height.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            purchaseModal.SetActive(false);
        }

        /// <summary>
        /// Adds one modal button. An unavailable button is non-interactable, gets no click listener
        /// and shows a 40% white label; an available one plays the click sound before running its
        /// action. The emphasised button uses the accent colour with a black label.
        /// </summary>
        private void CreatePurchaseButton(Transform parent, string label, System.Action action, bool emphasized, bool available)
        {
            GameObject button = new GameObject(
                label,
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(LayoutElement),
                typeof(Shadow));
            button.transform.SetParent(parent, false);
            Image image = button.GetComponent<Image>();
            image.color = emphasized ? PurchaseAccentColor : PurchaseButtonColor;
            image.raycastTarget = true;
            Button buttonComponent = button.GetComponent<Button>();
            buttonComponent.targetGraphic = image;
            buttonComponent.interactable = available;
            buttonComponent.transition = Selectable.Transition.ColorTint;
            buttonComponent.colors = new ColorBlock
            {
                normalColor = image.color,
                highlightedColor = emphasized ? new Color32(255, 216, 138, 255) : PurchaseButtonHoverColor,
                pressedColor = emphasized ? new Color32(217, 156, 67, 255) : PurchaseButtonPressedColor,
                selectedColor = image.color,
                disabledColor = new Color32(74, 78, 88, 255),
                colorMultiplier = 1f,
                fadeDuration = 0.12f
            };
            if (available)
            {
                buttonComponent.onClick.AddListener(() => { PlayerStatusManager.PlayUIClickSound(); action(); });
            }

            LayoutElement layout = button.GetComponent<LayoutElement>();
            layout.preferredHeight = 54f;
            Shadow shadow = button.GetComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.22f);
            shadow.effectDistance = new Vector2(0f, -2f);
            Text text = CreatePurchaseText(button.GetComponent<RectTransform>(), "Label", label, 18, FontStyle.Bold, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            text.color = !available ? new Color(1f, 1f, 1f, 0.4f) :
                emphasized ? Color.black : Color.white;
        }

        /// <summary>
        /// Creates a Text child using the built-in legacy runtime font, with the given anchors and
        /// size, centred and wrapping, and passes its content through localisation. With anchors
        /// from 0 to 1 and a size of 0 it fills its parent. It ignores raycasts, so it never blocks
        /// the button beneath it.
        /// </summary>
        private Text CreatePurchaseText(
            RectTransform parent,
            string objectName,
            string content,
            int fontSize,
            FontStyle fontStyle,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Vector2 anchoredPosition,
            Vector2 size)
        {
            GameObject textObject = new GameObject(objectName, typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(parent, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;

            Text uiText = textObject.GetComponent<Text>();
            uiText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            uiText.fontSize = fontSize;
            uiText.fontStyle = fontStyle;
            uiText.alignment = TextAnchor.MiddleCenter;
            uiText.color = Color.white;
            GameLocalization.SetLocalizedText(uiText, content);
            uiText.horizontalOverflow = HorizontalWrapMode.Wrap;
            uiText.verticalOverflow = VerticalWrapMode.Overflow;
            uiText.raycastTarget = false;
            return uiText;
        }

        /// <summary>
        /// Changes only the message of an existing modal and fits the layout again to the current
        /// button count; does nothing before the modal has been built.
        /// </summary>
        private void SetPurchaseModalMessage(string message)
        {
            if (purchaseModalMessage != null)
            {
                GameLocalization.SetLocalizedText(purchaseModalMessage, message);
                UpdatePurchaseModalLayout(message, purchaseModalActionsRect.childCount);
            }
        }

        /// <summary>
        /// Blocks input at once, then fades out and deactivates. Does nothing when the modal does
        /// not exist or is already hidden.
        /// </summary>
        private void HidePurchaseModal()
        {
            if (purchaseModal == null || !purchaseModal.activeSelf)
            {
                return;
            }

            if (purchaseModalAnimation != null)
            {
                StopCoroutine(purchaseModalAnimation);
                purchaseModalAnimation = null;
            }

            purchaseModalCanvasGroup.interactable = false;
            purchaseModalCanvasGroup.blocksRaycasts = false;
            purchaseModalAnimation = StartCoroutine(AnimatePurchaseModal(false));
        }

        /// <summary>
        /// Animates over 0.16 s of unscaled time from the current alpha and scale. Opening uses a
        /// cubic ease-out to full alpha and the open scale; closing uses a quadratic ease-in to
        /// alpha 0 and 96% scale, then deactivates the modal.
        /// </summary>
        private System.Collections.IEnumerator AnimatePurchaseModal(bool opening)
        {
            if (purchaseModalCanvasGroup == null || purchaseModalCardRect == null)
            {
                purchaseModal.SetActive(opening);
                purchaseModalAnimation = null;
                yield break;
            }

            float duration = 0.16f;
            float startAlpha = purchaseModalCanvasGroup.alpha;
            float endAlpha = opening ? 1f : 0f;
            Vector3 startScale = purchaseModalCardRect.localScale;
            Vector3 endScale = opening
                ? purchaseModalCardOpenScale
                : purchaseModalCardOpenScale * 0.96f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float normalized = Mathf.Clamp01(elapsed / duration);
                float eased = opening
                    ? 1f - Mathf.Pow(1f - normalized, 3f)
                    : normalized * normalized;
                purchaseModalCanvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, eased);
                purchaseModalCardRect.localScale = Vector3.Lerp(startScale, endScale, eased);
                yield return null;
            }

            purchaseModalCanvasGroup.alpha = endAlpha;
            purchaseModalCardRect.localScale = endScale;
            if (!opening)
            {
                purchaseModal.SetActive(false);
            }
            purchaseModalAnimation = null;
        }
    }
}
