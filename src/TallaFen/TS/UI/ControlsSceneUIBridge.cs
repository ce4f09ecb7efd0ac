/*
 * Keeps the on-screen touch controls of mobile play in step with game state. It loads the controls
 * scene additively and hands its buttons, joystick and look field to the mobile input object every
 * frame. Every 0.12 s of unscaled time it works out which controls are shown, dimmed or clickable.
 * That result comes from many singletons: the HUD, shop, game manager, radar, weapon drops and the
 * network player. Pause, menu and layout-editor flags gate the refresh, while a static instance
 * and a static loading guard coordinate scene loads. Scene layout defaults are captured once,
 * keyed by object name, so saved or scene layouts can be reapplied later.
 */
using System;
using System.Collections.Generic;
using TallaFen.TS.Controls;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// The negative order makes Unity run this component's event functions ahead of scripts left at
    /// the default order 0.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class ControlsSceneUIBridge : MonoBehaviour
    {
        /// <summary>
        /// The single live bridge. The first copy sets it in Awake, and it is cleared only when
        /// that copy is destroyed. Static helpers such as SetFixedButtonInteractable and the
        /// scene-load callback reach the controls through it.
        /// </summary>
        public static ControlsSceneUIBridge Instance { get; private set; }

        /// <summary>
        /// Static guard shared by every load path. It is set when an additive load is requested and
        /// cleared by the load's completed callback, on failure, and by UnloadIfLoaded. While it is
        /// true, further load requests return early.
        /// </summary>
        private static bool _isLoadingControlsScene;

        /// <summary>
        /// Primary scene name, tried first. The fallback name below is tried only when the primary
        /// load request returns false.
        /// </summary>
        [SerializeField] string controlsSceneName = "Controls";
        [SerializeField] bool autoLoadControlsScene = true;
        [SerializeField] string controlsSceneNameFallback = "Controls/Controls";
        /// <summary>
        /// Serialized controls. Any of them may be left unassigned, and the code paths here check
        /// each for null before use.
        /// </summary>
        [SerializeField] FixedButton fireButton;
        [SerializeField] FixedButton aimButton;
        [SerializeField] FixedButton pauseButton;
        [SerializeField] FixedButton jumpButton;
        [SerializeField] FixedButton crouchButton;
        [SerializeField] FixedButton scoreboardButton;
        [SerializeField] FixedButton radarFullMapButton;
        [SerializeField] FixedJoystick joystick;
        [SerializeField] FixedTouchField rotateField;
        [SerializeField] Button openChatButton;
        [SerializeField] Button pickupButton;
        [SerializeField] Image pickupWeaponIcon;
        [SerializeField] Button dropButton;
        [SerializeField] Button openShopButton;
        [SerializeField] FixedButton defuseButton;
        /// <summary>
        /// Root group whose alpha, raycast blocking and interactability hide, dim or show all
        /// controls together. RefreshControlsAvailability mainly sets its alpha, and
        /// RefreshControlsInputBlock sets the two input flags.
        /// </summary>
        [SerializeField] CanvasGroup controlsRootCanvasGroup;
        /// <summary>
        /// Rect that the whole joystick is kept inside on each LateUpdate. When it is null,
        /// clamping is off.
        /// </summary>
        [SerializeField] RectTransform joystickMoveZone;
        /// <summary>
        /// Alpha used when the controls are dimmed behind the scoreboard or open chat. In that
        /// state they also stop taking raycasts.
        /// </summary>
        [SerializeField] float scoreboardOverlayAlpha = 0.12f;
        /// <summary>
        /// Sort order returned by GetControlsCanvasSortOrder only when neither the HUD nor a
        /// controls canvas is found.
        /// </summary>
        [SerializeField] int controlsCanvasSortOrder = 5;

        /// <summary>
        /// Resolved lazily by EnsureControlsCanvasOnTop and then kept.
        /// </summary>
        private Canvas _controlsCanvas;
        private bool _lastRootVisible = true;
        /// <summary>
        /// Set from outside through SetDefuseButtonVisible. Each refresh combines it with the
        /// combat state.
        /// </summary>
        private bool _defuseVisible;
        /// <summary>
        /// True while the layout editor is active. In that mode every control is shown and enabled,
        /// the look field is blocked, and the look field is not pushed to the mobile input.
        /// </summary>
        private bool _editorMode;
        /// <summary>
        /// These are two independent hide gates. While either is set, RefreshControlsAvailability
        /// leaves the hidden state alone, so both must be cleared before the controls reappear.
        /// </summary>
        private bool _controlsHiddenForMenu;
        private bool _controlsHiddenForPause;
        /// <summary>
        /// Scene-authored position, size and image alpha for each control, keyed by GameObject
        /// name. Controls that share a name overwrite one another here.
        /// </summary>
        private readonly Dictionary<string, ControlLayoutSnapshot> _sceneLayoutDefaults = new Dictionary<string, ControlLayoutSnapshot>();
        private bool _sceneLayoutDefaultsCaptured;

        /// <summary>
        /// Last inputs seen by RefreshControlsInputBlock. When all of them match, it skips
        /// rewriting the root group's flags. The cached flag stays false until the first full pass.
        /// </summary>
        private bool _inputBlockCached;
        private bool _lastBlockControlsInput;
        private bool _lastDevModOpen;
        private bool _lastChatOpenForBlock;
        private bool _lastEndGameUiForBlock;
        private bool _lastShopOpenForBlock;
        private bool _lastHudVisibleForBlock;

        /// <summary>
        /// Unscaled time before which Update skips the throttled availability refresh. Every
        /// refresh pushes it forward, including refreshes called directly.
        /// </summary>
        private float _nextControlsRefreshAt;

        /// <summary>
        /// Radar lookup is retried at most once per second while none is found. A found manager is
        /// reused as long as it is non-null.
        /// </summary>
        private float _nextRadarSearchAt;
        private RadarManager _cachedRadarManager;

        private void Awake()
        {
            // A second bridge destroys its own GameObject and returns before touching Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // SetEditorMode returns at once when the flag already matches. On a fresh component
            // the flag is false, so this call changes nothing.
            SetEditorMode(false);
            // With auto-load on, Awake stops after requesting the load. OnEnable and the load's
            // completed callback apply the sort order instead.
            if (autoLoadControlsScene && !string.IsNullOrEmpty(controlsSceneName))
            {
                TryLoadControlsSceneAdditive();
                return;
            }

            if (Ui != null)
                ApplySortOrderFromHud(Ui.GetControlsSortOrder());
        }

        private void OnDestroy()
        {
            // Only the registered copy clears Instance, so a duplicate destroyed in Awake leaves
            // the first bridge in place.
            if (Instance == this)
                Instance = null;
        }

        private void OnEnable()
        {
            SetEditorMode(false);
            if (Ui != null)
                ApplySortOrderFromHud(Ui.GetControlsSortOrder());
            else
                EnsureControlsCanvasOnTop();
            // Bind removes the listener before adding it, so re-enabling does not stack duplicate
            // click handlers.
            Bind(openChatButton, OnOpenChatPressed);
            Bind(pickupButton, OnPickupPressed);
            Bind(dropButton, OnDropPressed);
            Bind(openShopButton, OnOpenShopPressed);
            // The saved layout is applied first, then an immediate availability pass runs, so the
            // controls do not wait for the 0.12 s throttle after enabling.
            ApplySavedControlLayout();
            RefreshControlsAvailability();
        }

        private void OnDisable()
        {
            Unbind(openChatButton, OnOpenChatPressed);
            Unbind(pickupButton, OnPickupPressed);
            Unbind(dropButton, OnDropPressed);
            Unbind(openShopButton, OnOpenShopPressed);
            // Held buttons, the joystick and look capture are all released, including pause, so no
            // input stays latched while the component is off.
            ForceReleaseCoreButtons();
            // The full-map hold is cancelled and full-map mode is turned off only in mobile touch
            // play, with a PlayerInputManager present and PC mode inactive.
            if (!IsMobileGameplayMode()
                || PlayerInputManager.instance == null
                || PlayerInputManager.instance.IsUsingPCMode())
                return;
            var rm = GetRadarManagerCached();
            rm?.CancelFullMapButtonInput();
            rm?.SetFullMapMode(false);
        }

        private void Update()
        {
            // Input references and the radar hold are synced every frame. The heavier refresh runs
            // at most every 0.12 s of unscaled time, so it keeps running while timeScale is 0. For
            // example, a refresh at t=5.00 sets the next one to 5.12.
            SyncControlsToInputMobile();
            SyncRadarFullMapHold();
            if (Time.unscaledTime < _nextControlsRefreshAt)
                return;
            _nextControlsRefreshAt = Time.unscaledTime + 0.12f;
            RefreshControlsAvailability();
        }

        private static void Bind(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
                return;
            // Removing before adding keeps repeated binding of the same handler from adding extra
            // copies.
            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        private static void Unbind(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
                return;
            button.onClick.RemoveListener(action);
        }

        private void SyncRadarFullMapHold()
        {
            // Outside mobile touch play, any pending full-map hold on an already cached radar is
            // cancelled without starting a new radar search.
            if (!IsMobileGameplayMode()
                || PlayerInputManager.instance == null
                || PlayerInputManager.instance.IsUsingPCMode())
            {
                _cachedRadarManager?.CancelFullMapButtonInput();
                return;
            }

            var rm = GetRadarManagerCached();
            if (rm == null)
                return;

            // A hold counts only if several things are true. The button's object must be active,
            // with no editor mode, hide gate, dev-mod menu, pause, chat input, open scoreboard or
            // open shop in effect, and CanUseFullMap must agree. The pressed state and this flag
            // go to the radar every frame.
            bool allowed = radarFullMapButton != null
                && radarFullMapButton.gameObject.activeInHierarchy
                && !_editorMode
                && !_controlsHiddenForMenu
                && !_controlsHiddenForPause
                && !DevModMenu.IsMenuOpen
                && CanUseFullMap()
                && (Ui == null || (!Ui.Paused
                    && !Ui.IsChatInputOpen
                    && (Ui.TDMScoreBoard_Remake == null || !Ui.TDMScoreBoard_Remake.activeInHierarchy)))
                && (ShopMenu.instance == null || !ShopMenu.instance.IsShopOpenForInput());

            rm.UpdateFullMapButtonInput(radarFullMapButton != null && radarFullMapButton.Pressed, allowed);
        }

        /// <summary>
        /// Shorthand for the HUD singleton. Every use null-checks it, and most paths have a
        /// fallback for when it is absent.
        /// </summary>
        private static InGameUI Ui => InGameUI.instance;

        /// <summary>
        /// Returns the cached radar. It searches through RadarManager.Resolve only when the cache
        /// is null and the retry window has passed. For example, a miss at t=10 blocks further
        /// searches until t=11, and null is returned meanwhile.
        /// </summary>
        private RadarManager GetRadarManagerCached()
        {
            if (_cachedRadarManager == null && Time.unscaledTime >= _nextRadarSearchAt)
            {
                _cachedRadarManager = RadarManager.Resolve();
                _nextRadarSearchAt = Time.unscaledTime + 1f;
            }

            return _cachedRadarManager;
        }

        /// <summary>
        /// Does nothing unless the player is combat-ready or dead in a match. In mobile touch play
        /// with chat open, the controls are dimmed and made unclickable. Otherwise an open
        /// scoreboard turns off raycasts and interaction, dimming only in the overlay cases; a
        /// closed one restores full alpha and input.
        /// </summary>
        public void RefreshControlsForScoreboard(bool scoreboardOpen)
        {
            if (controlsRootCanvasGroup == null)
                return;

            bool mobile = IsMobileGameplayMode();
            bool usingPc = PlayerInputManager.instance != null
                && PlayerInputManager.instance.IsUsingPCMode();
            bool combatReady = IsCombatHudReady();
            bool deadInMatch = IsDeadButInMatch();
            bool canScoreboardOverlay = mobile && !usingPc && combatReady;
            bool canDeadOverlay = mobile && !usingPc && deadInMatch;
            bool chatOpen = Ui != null && Ui.IsChatInputOpen;

            // Being dead in the match without being combat-ready still gets the dimmed overlay.
            // This case does not check for mobile or PC mode.
            bool endGameScoreboardOverlay = deadInMatch && !combatReady;

            if (!combatReady && !deadInMatch)
                return;

            if (chatOpen && (canScoreboardOverlay || canDeadOverlay))
            {
                SetCanvasGroupState(controlsRootCanvasGroup, scoreboardOverlayAlpha, false, false);
                return;
            }

            bool overlay = scoreboardOpen && (canScoreboardOverlay || canDeadOverlay || endGameScoreboardOverlay);
            SetCanvasGroupState(controlsRootCanvasGroup,
                overlay ? scoreboardOverlayAlpha : 1f,
                !scoreboardOpen,
                !scoreboardOpen);
        }

        /// <summary>
        /// Recomputes all control state. That pass reads the chat state from the HUD itself.
        /// </summary>
        public void RefreshControlsForChat(bool chatOpen)
        {
            RefreshControlsAvailability();
        }

        private void OnOpenChatPressed()
        {
            // Each click handler forwards to the HUD and does nothing when no HUD exists.
            Ui?.Controls_OpenChat();
        }

        private void OnPickupPressed()
        {
            Ui?.Controls_PickupNearest();
        }

        private void OnDropPressed()
        {
            Ui?.Controls_DropCurrent();
        }

        private void OnOpenShopPressed()
        {
            Ui?.Controls_OpenShop();
        }

        private void SyncControlsToInputMobile()
        {
            // The mobile input's control references are reassigned every frame, so it reads this
            // scene's controls even if it was given other references. Unassigned fields here leave
            // its existing references untouched.
            if (PlayerInputManager.instance == null || PlayerInputManager.instance.inputMobile == null)
                return;

            var input = PlayerInputManager.instance.inputMobile;
            if (fireButton != null)
                input.fire = fireButton;
            if (aimButton != null)
                input.aim = aimButton;
            if (pauseButton != null)
                input.pause = pauseButton;
            if (jumpButton != null)
                input.jump = jumpButton;
            if (crouchButton != null)
                input.down = crouchButton;
            if (scoreboardButton != null)
                input.scoreboardButton = scoreboardButton;
            if (joystick != null)
                input.joystick = joystick;
            // In editor mode the look-field reference is not pushed, so the input keeps whatever
            // it had before.
            if (rotateField != null && !_editorMode)
                input.rotate = rotateField;
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so the clamp sees any joystick position set
            // earlier in the frame.
            ClampJoystickToZone();
        }

        public void RefreshControlsAvailability()
        {
            // Pushing the throttle forward here means a direct call also delays the next refresh
            // driven by Update by 0.12 s.
            _nextControlsRefreshAt = Time.unscaledTime + 0.12f;

            // While the dev-mod menu is open or a hide gate is set, the current visibility is left
            // exactly as it is.
            if (DevModMenu.IsMenuOpen)
                return;

            if (_controlsHiddenForMenu || _controlsHiddenForPause)
                return;

            // Editor mode shows and enables every control except the look field, sets full root
            // alpha and input, and skips all game-state checks.
            if (_editorMode)
            {
                SetObjectVisible(fireButton, true);
                SetObjectVisible(aimButton, true);
                SetObjectVisible(pauseButton, true);
                SetObjectVisible(jumpButton, true);
                SetObjectVisible(crouchButton, true);
                SetObjectVisible(scoreboardButton, true);
                SetObjectVisible(radarFullMapButton, true);
                SetObjectVisible(joystick, true);
                SetObjectVisible(rotateField, false);
                SetObjectVisible(openChatButton, true);
                SetObjectVisible(pickupButton, true);
                SetObjectVisible(dropButton, true);
                SetObjectVisible(openShopButton, true);
                SetObjectVisible(defuseButton, true);
                SetFixedButtonInteractable(fireButton, true);
                SetFixedButtonInteractable(aimButton, true);
                SetFixedButtonInteractable(pauseButton, true);
                SetFixedButtonInteractable(jumpButton, true);
                SetFixedButtonInteractable(crouchButton, true);
                SetFixedButtonInteractable(scoreboardButton, true);
                SetFixedButtonInteractable(radarFullMapButton, true);
                SetFixedButtonInteractable(defuseButton, true);
                SetButtonInteractable(openChatButton, true);
                SetButtonInteractable(pickupButton, true);
                SetButtonInteractable(dropButton, true);
                SetButtonInteractable(openShopButton, true);
                if (controlsRootCanvasGroup != null)
                    SetCanvasGroupState(controlsRootCanvasGroup, 1f, true, true);
                return;
            }

            bool mobile = IsMobileGameplayMode();
            bool usingPc = PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode();
            bool paused = Ui != null && Ui.Paused;
            // Pausing cancels both combat-ready and dead-in-match, which hides the combat controls
            // and the dead-player controls under the pause state.
            bool combatReady = IsCombatHudReady() && !paused;
            bool spectatorDead = Ui != null && Ui.IsBmMidRoundSpectator();
            // The match-end presentation shown before the results panel is treated like being dead
            // in the match.
            bool matchEnd = Ui != null && Ui.IsMatchEndPresentationBeforeResults() && !Ui.IsEndGamePanelVisible();
            bool deadInMatch = (IsDeadButInMatch() || spectatorDead || matchEnd) && !paused;
            bool hasFullMapTarget = Ui != null && Ui.HasLiveSpectatorRadarTarget;

            // showCombat requires mobile touch play. showCombatOrDead and showDeadOnly do not
            // check the platform, so the pause and scoreboard buttons can also show in PC mode.
            bool showCombat = mobile && !usingPc && combatReady;
            bool deadMobile = mobile && !usingPc && deadInMatch;
            bool showCombatOrDead = combatReady || deadInMatch;
            bool showDeadOnly = deadInMatch && !combatReady;

            bool shopOpenForFullMap = ShopMenu.instance != null && ShopMenu.instance.IsShopOpenForInput();
            bool showFullMap = mobile && !usingPc && !shopOpenForFullMap
                && CanUseFullMap() && IsFullMapAvailable();

            // Used together with deadMobile to decide whether the controls root is visible at all.
            bool fullMapButtonVisible = showCombatOrDead || showFullMap;

            SetObjectVisible(fireButton, showCombat);
            // When the current weapon cannot aim, any aim toggle is reset and the aim button is
            // hidden, so aiming does not stay latched.
            bool showAimButton = PlayerInputManager.instance != null && PlayerInputManager.instance.CanCurrentWeaponAim();
            if (!showAimButton && PlayerInputManager.instance != null)
                PlayerInputManager.instance.ResetAimToggle();
            SetObjectVisible(aimButton, showCombat && showAimButton);
            SetObjectVisible(pauseButton, showCombatOrDead);
            SetObjectVisible(jumpButton, showCombat);
            SetObjectVisible(crouchButton, showCombat);
            SetObjectVisible(scoreboardButton, showCombat || showDeadOnly);
            SetObjectVisible(radarFullMapButton, showFullMap);
            SetObjectVisible(joystick, showCombat);
            SetObjectVisible(rotateField, showCombat);
            SetObjectVisible(openChatButton, showCombat || deadMobile || (usingPc && showDeadOnly));
            SetObjectVisible(dropButton, showCombat);
            bool showShop = showCombat && ShopMenu.instance != null && ShopMenu.instance.CanUseShopButton();
            SetObjectVisible(openShopButton, showShop);
            SetObjectVisible(defuseButton, showCombat && _defuseVisible);
            // Pickup shows only in combat when the nearest drop is available. The icon takes that
            // drop's sprite and is hidden when no sprite is returned.
            bool showPickup = showCombat && WeaponDropManager.Instance != null &&
                              WeaponDropManager.Instance.IsNearestPickupAvailable();
            SetObjectVisible(pickupButton, showPickup);
            if (pickupWeaponIcon != null)
            {
                if (showPickup && WeaponDropManager.Instance.TryGetNearestPickupIcon(out var pickupIcon) && pickupIcon != null)
                {
                    pickupWeaponIcon.sprite = pickupIcon;
                    pickupWeaponIcon.enabled = true;
                }
                else
                    pickupWeaponIcon.enabled = false;
            }

            // The drop button is set again here from ShouldShowDropButton, and this later call
            // decides its final visibility on each refresh.
            bool showDrop = showCombat && ShouldShowDropButton();
            SetObjectVisible(dropButton, showDrop);

            if (controlsRootCanvasGroup != null)
            {
                // Root alpha has four outcomes. It is 0 when neither the full-map case nor
                // dead-mobile applies, and dimmed and unclickable with chat open or behind the
                // scoreboard. Otherwise it is 1. In the 0 and 1 cases the raycast and interact
                // flags are kept and left to RefreshControlsInputBlock.
                bool boardOpen = Ui != null && Ui.TDMScoreBoard_Remake != null && Ui.TDMScoreBoard_Remake.activeInHierarchy;
                bool chatOpen = Ui != null && Ui.IsChatInputOpen;
                bool scoreboardMobileOverlay = boardOpen && (showCombat || deadMobile || showDeadOnly);
                if (!fullMapButtonVisible && !deadMobile)
                {
                    SetCanvasGroupState(controlsRootCanvasGroup, 0f, controlsRootCanvasGroup.blocksRaycasts, controlsRootCanvasGroup.interactable);
                }
                else if (chatOpen && (showCombat || deadMobile))
                {
                    SetCanvasGroupState(controlsRootCanvasGroup, scoreboardOverlayAlpha, false, false);
                }
                else if (scoreboardMobileOverlay)
                {
                    SetCanvasGroupState(controlsRootCanvasGroup, scoreboardOverlayAlpha, false, false);
                }
                else
                {
                    SetCanvasGroupState(controlsRootCanvasGroup, 1f, controlsRootCanvasGroup.blocksRaycasts, controlsRootCanvasGroup.interactable);
                }
            }

            // ApplySortOrderFromHud ends by refreshing the input block and the menu's hidden state
            // when a canvas is found. Without a HUD, the else branch does both directly.
            if (Ui != null)
                ApplySortOrderFromHud(Ui.GetControlsSortOrder());
            else
            {
                RefreshControlsInputBlock();
                Menu.Instance?.EnforceHiddenForGameplayIfNeeded();
            }

            if (_lastRootVisible != showCombat)
                _lastRootVisible = showCombat;

            // When the root is hidden, every held control including pause is released, and
            // per-button interactability is left unchanged.
            if (!fullMapButtonVisible && !deadMobile)
            {
                ForceReleaseCoreButtons();
                return;
            }

            // A dead player keeps pause and chat, and keeps the scoreboard when dead in the match.
            // The full-map button needs the player alive or a live spectator radar target.
            // Disabled buttons are drawn at 0.45 alpha by the setters.
            bool dead = IsLocalPlayerDead();
            SetFixedButtonInteractable(pauseButton, true);
            SetFixedButtonInteractable(fireButton, !dead);
            SetFixedButtonInteractable(aimButton, !dead && showAimButton);
            SetFixedButtonInteractable(jumpButton, !dead);
            SetFixedButtonInteractable(crouchButton, !dead);
            SetFixedButtonInteractable(scoreboardButton, !dead || deadInMatch);
            SetFixedButtonInteractable(radarFullMapButton, (!dead || hasFullMapTarget) && showFullMap);
            SetButtonInteractable(openChatButton, true);
            SetButtonInteractable(dropButton, !dead && showDrop);
            SetButtonInteractable(openShopButton, !dead && showShop);
            SetButtonInteractable(pickupButton, !dead && showPickup);
            SetFixedButtonInteractable(defuseButton, !dead && _defuseVisible);

            // The HUD's defuse-held flag is recomputed from the button's pressed state. It is
            // forced false when the player is dead or the defuse button is hidden.
            if (Ui != null)
                Ui.SetMobileDefuseHeld(!dead && _defuseVisible && defuseButton != null && defuseButton.Pressed);

            // A dead player's held combat controls are released. The scoreboard hold is kept when
            // dead in the match, and the full-map hold is kept with a live radar target.
            if (dead)
                ForceReleaseCoreButtonsExceptPause(deadInMatch, hasFullMapTarget);
        }

        /// <summary>
        /// An open shop or a visible end-game panel rules out combat. With a HUD, its own readiness
        /// check decides; without one, the game manager must report the player alive and on a team.
        /// </summary>
        private static bool IsCombatHudReady()
        {
            if (ShopMenu.instance != null && ShopMenu.instance.IsShopOpenForInput())
                return false;
            if (Ui != null)
            {
                if (Ui.IsEndGamePanelVisible())
                    return false;
                return Ui.IsLocalPlayerCombatReady();
            }
            if (TallaFen.TS.Gameplay.GameManager.instance == null)
                return false;
            return TallaFen.TS.Gameplay.GameManager.instance.IsAlive &&
                   TallaFen.TS.Gameplay.GameManager.instance.HasTeam;
        }

        /// <summary>
        /// Checks run in order: first HUD spectating, then the network player's root object. With
        /// no root, death is taken from the game manager as being on a team and not alive. With a
        /// root but no PlayerStats, the player counts as alive, and health at or below zero counts
        /// as dead even while isAlive is set.
        /// </summary>
        private static bool IsLocalPlayerDead()
        {
            if (Ui != null && Ui.IsBmMidRoundSpectator())
                return true;
            if (Multiplayer.MultiplayerNetwork.player == null)
                return false;
            var playerRoot = Multiplayer.MultiplayerNetwork.player.TagObject as GameObject;
            if (playerRoot == null)
                return TallaFen.TS.Gameplay.GameManager.instance != null
                    && TallaFen.TS.Gameplay.GameManager.instance.HasTeam
                    && !TallaFen.TS.Gameplay.GameManager.instance.IsAlive;

            var stats = playerRoot.GetComponent<TallaFen.TS.Player.PlayerStats>();
            if (stats == null)
                return false;
            return !stats.isAlive || stats.PlayerHealth <= 0;
        }

        /// <summary>
        /// Mid-round spectating returns true before any other check. Otherwise the map loading
        /// screen, having no team and the spawn menu all exclude the dead-in-match state.
        /// </summary>
        private static bool IsDeadButInMatch()
        {
            if (Ui != null && Ui.IsBmMidRoundSpectator())
                return true;
            if (!IsLocalPlayerDead())
                return false;
            if (TallaFen.TS.Gameplay.GameManager.instance == null)
                return false;
            if (TallaFen.TS.Gameplay.GameManager.instance.IsMapLoadingScreenActive())
                return false;
            if (!TallaFen.TS.Gameplay.GameManager.instance.HasTeam)
                return false;
            if (Ui != null && Ui.IsSpawnMenuVisible())
                return false;
            return true;
        }

        private bool IsFullMapAvailable()
        {
            // A current game type is required, IsStalkerGameModeActive must be false, and there
            // must be a radar with a full-map image. The radar lookup is subject to the 1 s retry
            // window.
            if (TallaFen.TS.Gameplay.GameManager.instance == null
                || TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType == null
                || (TallaFen.TS.Gameplay.GameManager.instance != null
                    && TallaFen.TS.Gameplay.GameManager.instance.IsStalkerGameModeActive()))
                return false;
            var radarManager = GetRadarManagerCached();
            return radarManager != null && radarManager.FullMapRawImage != null;
        }

        private bool CanUseFullMap()
        {
            bool spectatorLive = Ui != null && Ui.HasLiveSpectatorRadarTarget;
            // Requires a game type, the player alive or a live spectator radar target, no loading
            // screen, a match not ended, IsStalkerGameModeActive false, unfrozen controls and no
            // end-game panel. A missing PlayerInputManager or HUD does not block it.
            bool canUse = TallaFen.TS.Gameplay.GameManager.instance != null
                && TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType != null
                && (TallaFen.TS.Gameplay.GameManager.instance.IsAlive || spectatorLive)
                && !TallaFen.TS.Gameplay.GameManager.instance.IsMapLoadingScreenActive()
                && !TallaFen.TS.Gameplay.GameManager.instance.MatchEnded
                && !TallaFen.TS.Gameplay.GameManager.instance.IsStalkerGameModeActive()
                && (PlayerInputManager.instance == null
                    || !PlayerInputManager.instance.FreezePlayerControls)
                && (Ui == null || !Ui.IsEndGamePanelVisible());
            return canUse;
        }

        private static bool ShouldShowDropButton()
        {
            // Returns false with no game type, for the load name "TDM", or when drops cannot be
            // interacted with.
            if (TallaFen.TS.Gameplay.GameManager.instance == null ||
                TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType == null)
                return false;

            if (TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType.GameTypeLoadName == "TDM")
                return false;

            if (!WeaponDropManager.CanInteractWithDrops())
                return false;

            var weaponManager = PlayerWeaponManager.instance;
            if (weaponManager != null && weaponManager.CurrentWeapon != null)
            {
                var weapon = weaponManager.CurrentWeapon.GetComponent<TallaFen.TS.Player.PlayerWeapon>();
                if (weapon != null)
                {
                    // A current weapon of class None hides the button, while bombs and droppable
                    // classes show it. Any other case, such as having no PlayerWeapon component,
                    // falls through to the bomb-carrier check below.
                    if (weapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.None)
                        return false;
                    if (weapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.Bomb || weapon.IsBombWeaponForPlantMode())
                        return true;
                    if (WeaponDropManager.CanDropWeaponType(weapon.WeaponType1))
                        return true;
                }
            }

            var playerRoot = Multiplayer.MultiplayerNetwork.player != null
                ? Multiplayer.MultiplayerNetwork.player.TagObject as GameObject
                : null;
            var movement = playerRoot != null ? playerRoot.GetComponent<TallaFen.TS.Player.PlayerMovementController>() : null;

            // As a fallback, the button shows only when the player's movement controller reports
            // hasBomb and the network team is red.
            return movement != null
                   && movement.hasBomb
                   && Multiplayer.TeamExtensions.GetTeam(Multiplayer.MultiplayerNetwork.player) == Multiplayer.MultiplayerTeams.Team.red;
        }

        public void ReleaseRotateFieldCapture(int pointerId = -1)
        {
            if (rotateField == null)
                return;
            // A pointer id of -1 releases unconditionally. A non-negative id releases only if the
            // look field is tracking that pointer, so lifting one finger leaves another finger's
            // look drag alone.
            if (pointerId >= 0 && !rotateField.IsTrackingPointer(pointerId))
                return;
            rotateField.ForceReleaseLook();
        }

        private void ForceReleaseCoreButtonsExceptPause(bool keepScoreboardHold = false, bool keepRadarFullMapHold = false)
        {
            // Clears the aim toggle first, then releases the buttons, joystick and look capture.
            // The two flags keep an ongoing scoreboard or full-map hold.
            if (PlayerInputManager.instance != null)
                PlayerInputManager.instance.ResetAimToggle();
            fireButton?.ForceRelease();
            aimButton?.ForceRelease();
            jumpButton?.ForceRelease();
            crouchButton?.ForceRelease();
            if (!keepRadarFullMapHold)
                radarFullMapButton?.ForceRelease();
            if (!keepScoreboardHold)
                scoreboardButton?.ForceRelease();
            defuseButton?.ForceRelease();
            ReleaseJoystickInput();
        }

        private void ReleaseJoystickInput()
        {
            if (joystick != null)
                joystick.ResetInput();
            // Called with no pointer id, so any look capture is released.
            ReleaseRotateFieldCapture();
        }

        private void ForceReleaseCoreButtons()
        {
            // The same release with pause added. It is used when controls are hidden, disabled or
            // leaving editor mode.
            ForceReleaseCoreButtonsExceptPause();
            pauseButton?.ForceRelease();
        }

        private static void SetFixedButtonInteractable(FixedButton button, bool interactable)
        {
            if (button == null)
                return;

            // A CanvasGroup is added on first use. An enabled button gets alpha 1 with raycasts,
            // and a disabled one gets 0.45 without.
            var group = button.GetComponent<CanvasGroup>();
            if (group == null)
                group = button.gameObject.AddComponent<CanvasGroup>();

            float alpha = interactable ? 1f : 0.45f;
            // Returns early when the button is already in the target state, so the release below
            // runs only on the change to disabled.
            if (Mathf.Approximately(group.alpha, alpha) && group.blocksRaycasts == interactable)
                return;

            group.alpha = alpha;
            group.blocksRaycasts = interactable;

            if (!interactable)
            {
                button.ForceRelease();
                // Disabling the aim button also clears the aim toggle, so a toggled aim cannot
                // outlive its button.
                if (Instance != null && button == Instance.aimButton && PlayerInputManager.instance != null)
                    PlayerInputManager.instance.ResetAimToggle();
            }
        }

        private static void SetButtonInteractable(Button button, bool interactable)
        {
            if (button == null)
                return;

            // Works like the FixedButton version but also sets Button.interactable. It has no
            // release step.
            var group = button.GetComponent<CanvasGroup>();
            if (group == null)
                group = button.gameObject.AddComponent<CanvasGroup>();

            float alpha = interactable ? 1f : 0.45f;
            if (button.interactable == interactable
                && Mathf.Approximately(group.alpha, alpha)
                && group.blocksRaycasts == interactable)
                return;

            button.interactable = interactable;
            group.alpha = alpha;
            group.blocksRaycasts = interactable;
        }

        public static bool IsMobileGameplayMode()
        {
            // True in mobile mode, or when the test-mobile-UI flag is set and PC mode is inactive.
            // Without a PlayerInputManager, it falls back to the platform check.
            if (PlayerInputManager.instance != null)
                return PlayerInputManager.instance.IsUsingMobileMode() ||
                       (PlayerInputManager.instance.testMobileUI && !PlayerInputManager.instance.IsUsingPCMode());
            return Application.isMobilePlatform;
        }

        private void EnsureControlsCanvasOnTop()
        {
            // Only resolves and caches the canvas: the root group's own Canvas first, otherwise
            // the nearest parent Canvas. The sort order itself is set in ApplySortOrderFromHud.
            if (_controlsCanvas != null)
                return;

            if (controlsRootCanvasGroup != null)
                _controlsCanvas = controlsRootCanvasGroup.GetComponent<Canvas>();
            if (_controlsCanvas == null)
                _controlsCanvas = GetComponentInParent<Canvas>();
        }

        public void ApplySortOrderFromHud(int sortOrder)
        {
            EnsureControlsCanvasOnTop();
            if (_controlsCanvas == null)
                return;

            // The order is raised to at least 10 above the highest menu canvas. While full-map
            // mode is on, it is then capped at one below the full-map canvas. For example, HUD 5,
            // top menu 20 and full map 25 gives max(5,30)=30, then min(30,24)=24.
            if (Menu.Instance != null)
                sortOrder = Mathf.Max(sortOrder, Menu.Instance.GetHighestCanvasSortOrder() + 10);

            var rm = GetRadarManagerCached();
            if (rm != null && rm.IsFullMapMode)
            {
                rm.KeepFullMapAbove(_controlsCanvas);
                sortOrder = Mathf.Min(sortOrder, rm.GetFullMapCanvasSortOrder() - 1);
            }

            // A nested canvas uses its own sortingOrder only with overrideSorting on, so this is
            // enabled before the order is written.
            if (!_controlsCanvas.overrideSorting)
                _controlsCanvas.overrideSorting = true;
            if (_controlsCanvas.sortingOrder != sortOrder)
                _controlsCanvas.sortingOrder = sortOrder;
            RefreshControlsInputBlock();
            Menu.Instance?.EnforceHiddenForGameplayIfNeeded();
        }

        public void RefreshControlsInputBlock()
        {
            // The root takes raycasts and interaction only when it is visible (alpha above 0.01)
            // and no chat, end-game panel or open shop blocks input.
            bool chatOpen = Ui != null && Ui.IsChatInputOpen;
            bool endGameUi = Ui != null && Ui.IsEndGamePanelVisible();
            bool shopOpen = ShopMenu.instance != null && ShopMenu.instance.IsShopOpenForInput();
            bool devModOpen = DevModMenu.IsMenuOpen;
            bool blockControlsInput = chatOpen || endGameUi || shopOpen;
            bool hudVisible = controlsRootCanvasGroup != null && controlsRootCanvasGroup.alpha > 0.01f;

            // Nothing is written when every input matches the last call.
            if (_inputBlockCached
                && _lastDevModOpen == devModOpen
                && _lastChatOpenForBlock == chatOpen
                && _lastEndGameUiForBlock == endGameUi
                && _lastShopOpenForBlock == shopOpen
                && _lastBlockControlsInput == blockControlsInput
                && _lastHudVisibleForBlock == hudVisible)
                return;

            _inputBlockCached = true;
            _lastDevModOpen = devModOpen;
            _lastChatOpenForBlock = chatOpen;
            _lastEndGameUiForBlock = endGameUi;
            _lastShopOpenForBlock = shopOpen;
            _lastBlockControlsInput = blockControlsInput;
            _lastHudVisibleForBlock = hudVisible;

            // While the dev-mod menu is open, the new values are recorded but not applied. Closing
            // the menu then changes devModOpen, which forces a full pass.
            if (devModOpen)
                return;

            if (controlsRootCanvasGroup != null)
            {
                controlsRootCanvasGroup.blocksRaycasts = hudVisible && !blockControlsInput;
                controlsRootCanvasGroup.interactable = hudVisible && !blockControlsInput;
            }

            EnsureControlsCanvasOnTop();
            if (_controlsCanvas != null)
            {
                // On each full pass the raycaster is switched on, and blocking is done through the
                // root group.
                var raycaster = _controlsCanvas.GetComponent<GraphicRaycaster>();
                if (raycaster != null)
                    raycaster.enabled = true;
            }

            // Chat or the end-game UI also drops any active look drag.
            if ((chatOpen || endGameUi) && rotateField != null)
                rotateField.ForceReleaseLook();
        }

        public int GetControlsCanvasSortOrder()
        {
            // Uses the HUD value first, then the canvas's current order, then the serialized
            // default.
            if (Ui != null)
                return Ui.GetControlsSortOrder();
            EnsureControlsCanvasOnTop();
            return _controlsCanvas != null ? _controlsCanvas.sortingOrder : controlsCanvasSortOrder;
        }

        private static void SetObjectVisible(Component component, bool visible)
        {
            if (component == null || component.gameObject == null)
                return;

            // The object is activated or deactivated only on change.
            if (component.gameObject.activeSelf != visible)
                component.gameObject.SetActive(visible);

            // On show, a look field or fixed button is re-enabled and its Graphic becomes a
            // raycast target again.
            if (!visible)
                return;

            if (component is FixedTouchField field)
            {
                if (!field.enabled)
                    field.enabled = true;
                var graphic = field.GetComponent<Graphic>();
                if (graphic != null && graphic.raycastTarget == false)
                    graphic.raycastTarget = true;
            }
            else if (component is FixedButton button)
            {
                if (!button.enabled)
                    button.enabled = true;
                var graphic = button.GetComponent<Graphic>();
                if (graphic != null && graphic.raycastTarget == false)
                    graphic.raycastTarget = true;
            }
        }

        private static void SetCanvasGroupState(CanvasGroup group, float alpha, bool blocksRaycasts, bool interactable)
        {
            if (group == null)
                return;

            // Each property is written only when it differs, using an approximate float compare
            // for alpha.
            if (!Mathf.Approximately(group.alpha, alpha))
                group.alpha = alpha;
            if (group.blocksRaycasts != blocksRaycasts)
                group.blocksRaycasts = blocksRaycasts;
            if (group.interactable != interactable)
                group.interactable = interactable;
        }

        private void ClampJoystickToZone()
        {
            if (joystickMoveZone == null || joystick == null)
                return;

            RectTransform joyRect = joystick.GetComponent<RectTransform>();
            if (joyRect == null || joyRect.parent == null)
                return;

            RectTransform area = joyRect.parent as RectTransform;
            if (area == null)
                return;

            // Zone bounds are taken in the joystick parent's space and shrunk by half the
            // joystick's size, so the whole joystick stays inside. For example, a zone with x from
            // -300 to 100 and a joystick 200 wide gives centre limits of -200 to 0.
            Bounds zoneBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(area, joystickMoveZone);
            Vector2 joySize = joyRect.rect.size;
            float halfW = joySize.x * 0.5f;
            float halfH = joySize.y * 0.5f;

            float minX = zoneBounds.min.x + halfW;
            float maxX = zoneBounds.max.x - halfW;
            float minY = zoneBounds.min.y + halfH;
            float maxY = zoneBounds.max.y - halfH;

            Vector2 pos = joyRect.anchoredPosition;
            pos.x = Mathf.Clamp(pos.x, minX, maxX);
            pos.y = Mathf.Clamp(pos.y, minY, maxY);
            if (joyRect.anchoredPosition != pos)
                joyRect.anchoredPosition = pos;
        }

        public void SetDefuseButtonVisible(bool visible)
        {
            // Only stores the flag, and visibility updates on the next availability refresh.
            // Hiding also clears the HUD's defuse-held state at once.
            _defuseVisible = visible;
            if (!visible && Ui != null)
                Ui.SetMobileDefuseHeld(false);
        }

        /// <summary>
        /// Sets the HUD's held state directly. The next availability refresh recomputes it from the
        /// button.
        /// </summary>
        public static void SetDefusePressed(bool held)
        {
            if (Ui != null)
                Ui.SetMobileDefuseHeld(held);
        }

        public RectTransform GetPauseButtonRect()
        {
            if (pauseButton == null)
                return null;
            return pauseButton.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Compares by reference with the pause button's RectTransform.
        /// </summary>
        public bool IsPauseButton(RectTransform rt)
        {
            if (rt == null || pauseButton == null)
                return false;
            return rt == GetPauseButtonRect();
        }

        public List<RectTransform> GetMovableControlButtons()
        {
            // Collects the buttons' RectTransforms in a fixed order, skipping nulls, duplicates
            // and the pause button. The joystick and look field are not included.
            var list = new List<RectTransform>(12);
            void AddRect(Component c)
            {
                if (c == null)
                    return;
                var rt = c.GetComponent<RectTransform>();
                if (rt != null && !list.Contains(rt) && !IsPauseButton(rt))
                    list.Add(rt);
            }

            AddRect(fireButton);
            AddRect(aimButton);
            AddRect(jumpButton);
            AddRect(crouchButton);
            AddRect(scoreboardButton);
            AddRect(radarFullMapButton);
            AddRect(openChatButton);
            AddRect(pickupButton);
            AddRect(dropButton);
            AddRect(openShopButton);
            AddRect(defuseButton);
            return list;
        }

        public void CaptureSceneLayoutDefaultsIfNeeded()
        {
            // Runs once per component, and later calls return immediately. The defaults are
            // therefore whatever the layout was at the first call, which ApplySavedControlLayout
            // makes before applying saved positions.
            if (_sceneLayoutDefaultsCaptured)
                return;
            foreach (var rt in GetAllControlRectsForLayout())
            {
                // Controls with an empty name cannot be keyed and are skipped.
                if (rt == null || string.IsNullOrEmpty(rt.name))
                    continue;
                var snap = new ControlLayoutSnapshot
                {
                    anchoredPosition = rt.anchoredPosition,
                    sizeDelta = rt.sizeDelta,
                    alpha = 1f
                };
                // Alpha comes from an Image on the control, otherwise from the first Image in its
                // children including inactive ones. With no Image found, alpha 1 is kept.
                var graphic = rt.GetComponent<Image>();
                if (graphic == null)
                    graphic = rt.GetComponentInChildren<Image>(true);
                if (graphic != null)
                    snap.alpha = graphic.color.a;
                _sceneLayoutDefaults[rt.name] = snap;
            }
            _sceneLayoutDefaultsCaptured = true;
        }

        public bool TryGetSceneLayoutDefault(string buttonName, out ControlLayoutSnapshot snapshot)
        {
            // Captures the defaults first if needed. Returns false for any name that was not
            // captured.
            CaptureSceneLayoutDefaultsIfNeeded();
            return _sceneLayoutDefaults.TryGetValue(buttonName, out snapshot);
        }

        public void ApplySceneDefaultLayout()
        {
            // Restores position, size and image alpha for each control whose name was captured,
            // and skips the others.
            CaptureSceneLayoutDefaultsIfNeeded();
            foreach (var rt in GetAllControlRectsForLayout())
            {
                if (rt == null || !_sceneLayoutDefaults.TryGetValue(rt.name, out var snap))
                    continue;
                rt.anchoredPosition = snap.anchoredPosition;
                rt.sizeDelta = snap.sizeDelta;
                var graphic = rt.GetComponent<Image>();
                if (graphic == null)
                    graphic = rt.GetComponentInChildren<Image>(true);
                if (graphic != null)
                {
                    var c = graphic.color;
                    c.a = snap.alpha;
                    graphic.color = c;
                }
            }
        }

        public void ApplySavedControlLayout()
        {
            // Order matters here: defaults are captured before the positioner overwrites
            // positions, and touch defaults are ensured before the look field reads its saved
            // settings.
            CaptureSceneLayoutDefaultsIfNeeded();
            EnsureComfortableTouchDefaults();
            foreach (var rt in GetAllControlRectsForLayout())
                MobileUIButtonPositioner.ApplyLayoutTo(rt);
            if (rotateField != null)
                rotateField.ApplySavedSettings();
            TallaFen.TS.Player.MouseLook.ApplySensitivityFromPrefs();
        }

        public static void EnsureComfortableTouchDefaults()
        {
            // Writes the default touch settings when the smoothing key is missing or below 1. A
            // stored value of 1 or more leaves the saved settings untouched.
            if (!PlayerPrefs.HasKey("ControlsTouchLookSmoothing")
                || PlayerPrefs.GetFloat("ControlsTouchLookSmoothing") < 1f)
                FixedTouchField.SaveSettings(1.28f, 0.78f, 24f);
        }

        public void RefreshTouchLookSettings()
        {
            // Re-reads the saved look-field settings and the mouse-look sensitivity without
            // touching the layout.
            if (rotateField != null)
                rotateField.ApplySavedSettings();
            TallaFen.TS.Player.MouseLook.ApplySensitivityFromPrefs();
        }

        private List<RectTransform> GetAllControlRectsForLayout()
        {
            // Movable buttons plus the pause button, so layout capture and restore also cover
            // pause.
            var list = GetMovableControlButtons();
            var pause = GetPauseButtonRect();
            if (pause != null && !list.Contains(pause))
                list.Add(pause);
            return list;
        }

        public void SetEditorMode(bool enabled)
        {
            // Does nothing when the mode is unchanged. Entering blocks the look field; leaving
            // unblocks it and releases all held controls. Either way, visibility is recomputed at
            // once.
            if (_editorMode == enabled)
                return;
            _editorMode = enabled;
            SetRotateFieldEditorBlocked(enabled);
            if (!enabled)
                ForceReleaseCoreButtons();
            RefreshControlsAvailability();
        }

        private void HideAllCombatControlsVisual()
        {
            // Callers set their hide gate first, so the refresh that SetEditorMode may trigger
            // returns early. All controls including pause are then deactivated and the root
            // zeroed, and the gate keeps later refreshes from undoing this.
            SetEditorMode(false);
            ForceReleaseCoreButtons();
            SetObjectVisible(fireButton, false);
            SetObjectVisible(aimButton, false);
            SetObjectVisible(jumpButton, false);
            SetObjectVisible(crouchButton, false);
            SetObjectVisible(scoreboardButton, false);
            SetObjectVisible(radarFullMapButton, false);
            SetObjectVisible(joystick, false);
            SetObjectVisible(rotateField, false);
            SetObjectVisible(openChatButton, false);
            SetObjectVisible(pickupButton, false);
            SetObjectVisible(dropButton, false);
            SetObjectVisible(openShopButton, false);
            SetObjectVisible(defuseButton, false);
            SetObjectVisible(pauseButton, false);
            if (controlsRootCanvasGroup != null)
            {
                controlsRootCanvasGroup.alpha = 0f;
                controlsRootCanvasGroup.blocksRaycasts = false;
                controlsRootCanvasGroup.interactable = false;
            }
        }

        public void HideControlsForPause()
        {
            _controlsHiddenForPause = true;
            HideAllCombatControlsVisual();
        }

        public void ShowControlsAfterPauseResume()
        {
            _controlsHiddenForPause = false;
            // Controls come back only when the menu gate is also clear.
            if (!_controlsHiddenForMenu)
                RefreshControlsAvailability();
        }

        public void HideControlsForMenuSettings()
        {
            _controlsHiddenForMenu = true;
            HideAllCombatControlsVisual();
        }

        public void ShowControlsAfterMenuHide()
        {
            _controlsHiddenForMenu = false;
            // The refresh still returns early if the pause gate is set.
            RefreshControlsAvailability();
        }

        public void ResetControlsVisibilityGates()
        {
            // Clears both gates at once, then recomputes visibility.
            _controlsHiddenForMenu = false;
            _controlsHiddenForPause = false;
            RefreshControlsAvailability();
        }

        private void SetRotateFieldEditorBlocked(bool blocked)
        {
            if (rotateField == null)
                return;
            // Blocking releases any active look first, then disables the component and its
            // raycasts through a CanvasGroup added on first use. Unblocking reverses both.
            if (blocked)
                rotateField.ForceReleaseLook();
            rotateField.enabled = !blocked;
            var group = rotateField.GetComponent<CanvasGroup>();
            if (group == null)
                group = rotateField.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = !blocked;
            group.interactable = !blocked;
        }

        private void TryLoadControlsSceneAdditive()
        {
            // Skips when a load is pending or either name is already loaded. The fallback is tried
            // only when the primary request returns false.
            if (_isLoadingControlsScene)
                return;
            if (IsSceneLoadedByAnyKnownName(controlsSceneName, controlsSceneNameFallback))
                return;
            try
            {
                if (!TryLoadSceneAdditive(controlsSceneName))
                    TryLoadSceneAdditive(controlsSceneNameFallback);
            }
            catch (Exception e)
            {
                _isLoadingControlsScene = false;
                Debug.LogWarning($"[ControlsSceneUIBridge] cannot load scene '{controlsSceneName}': {e.Message}");
            }
        }

        public static void EnsureControlsSceneLoaded(string sceneName = "Controls")
        {
            // A static entry point. When the scene is already loaded, it reapplies the saved
            // layout on the instance instead of loading, and it uses a fixed fallback name rather
            // than the serialized one.
            if (string.IsNullOrEmpty(sceneName))
                return;
            if (_isLoadingControlsScene)
                return;
            if (IsSceneLoadedByAnyKnownName(sceneName, "Controls/Controls"))
            {
                if (Instance != null)
                    Instance.ApplySavedControlLayout();
                return;
            }
            try
            {
                if (!TryLoadSceneAdditive(sceneName))
                    TryLoadSceneAdditive("Controls/Controls");
            }
            catch (Exception e)
            {
                _isLoadingControlsScene = false;
                Debug.LogWarning($"[ControlsSceneUIBridge] ensure-load failed for '{sceneName}': {e.Message}");
            }
        }

        private static bool TryLoadSceneAdditive(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
                return false;
            try
            {
                // The guard is set before the async request and cleared on a null operation, an
                // exception or completion. A true result means the request was accepted, not that
                // loading finished.
                _isLoadingControlsScene = true;
                var loadOp = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(
                    sceneName,
                    UnityEngine.SceneManagement.LoadSceneMode.Additive);
                if (loadOp == null)
                {
                    _isLoadingControlsScene = false;
                    Debug.LogWarning($"[ControlsSceneUIBridge] load returned null for '{sceneName}'");
                    return false;
                }
                // On completion, the sort order and saved layout are applied to whatever Instance
                // is registered at that moment.
                loadOp.completed += _ =>
                {
                    _isLoadingControlsScene = false;
                    if (Instance != null)
                    {
                        if (Ui != null)
                            Instance.ApplySortOrderFromHud(Ui.GetControlsSortOrder());
                        else
                            Instance.ApplySortOrderFromHud(Instance.GetControlsCanvasSortOrder());
                        Instance.ApplySavedControlLayout();
                    }
                };
                Debug.Log($"[ControlsSceneUIBridge] ensure-load requested: {sceneName}");
                return true;
            }
            catch (Exception e)
            {
                _isLoadingControlsScene = false;
                Debug.LogWarning($"[ControlsSceneUIBridge] load failed for '{sceneName}': {e.Message}");
                return false;
            }
        }

        private static bool IsSceneLoadedByAnyKnownName(string primary, string fallback)
        {
            // Either name counts, and empty names are skipped.
            if (!string.IsNullOrEmpty(primary))
            {
                var sc = UnityEngine.SceneManagement.SceneManager.GetSceneByName(primary);
                if (sc.isLoaded)
                    return true;
            }
            if (!string.IsNullOrEmpty(fallback))
            {
                var sc = UnityEngine.SceneManagement.SceneManager.GetSceneByName(fallback);
                if (sc.isLoaded)
                    return true;
            }
            return false;
        }

        public static bool IsAnyControlsSceneLoaded()
        {
            return IsSceneLoadedByAnyKnownName("Controls", "Controls/Controls");
        }

        public static void UnloadIfLoaded(string primary = "Controls", string fallback = "Controls/Controls")
        {
            bool anyUnloaded = false;
            // Сбрасываем статический guard, чтобы повторный вход в комнату смог бы переподнять сцену.
            _isLoadingControlsScene = false;
            // The non-short-circuit | makes both unload attempts run even when the first one
            // succeeds.
            if (TryUnloadSceneByName(primary) | TryUnloadSceneByName(fallback))
                anyUnloaded = true;

            if (anyUnloaded)
                Debug.Log($"[fix_room] ControlsSceneUIBridge.UnloadIfLoaded: primary='{primary}'");
        }

        private static bool TryUnloadSceneByName(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
                return false;

            var scene = SceneManager.GetSceneByName(sceneName);
            // An async unload starts only for a valid, loaded scene. True means the unload was
            // requested.
            if (!scene.IsValid() || !scene.isLoaded)
                return false;

            SceneManager.UnloadSceneAsync(scene);
            return true;
        }

        /// <summary>
        /// Scene-authored layout of one control: its anchored position, size delta and image alpha.
        /// </summary>
        public struct ControlLayoutSnapshot
        {
            public Vector2 anchoredPosition;
            public Vector2 sizeDelta;
            public float alpha;
        }
    }
}
