/*
 * Runs the in-game HUD for this partial MonoBehaviour. Start wires the chat, shop, grenade, aim
 * and weapon buttons, hides the panels and overlays, and sets canvas sort orders. Update then runs
 * once per frame. It throttles the scoreboard, preview-card and chat refreshes, sets the cursor
 * lock for PC or mobile, and smooths the bomb-damage HUD. It also shows the scoreboard while its
 * key is held and applies the HUD suppression rules. ApplyCanvasLayerStack keeps the draw order
 * consistent: HUD at the base, then scoreboard and end-game panels, then controls and chat, with
 * pause on top.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using System.Collections;
using ExitGames.Client.Photon;
using System.Linq;
using HashTable = ExitGames.Client.Photon.Hashtable;
using UnityEngine.EventSystems;
using Newtonsoft.Json;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;


namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {

        /// <summary>
        /// Unity calls Start once, so every listener below is added exactly once per component.
        /// Sort orders are applied before any panel is toggled, and the panels start hidden until
        /// other code shows them.
        /// </summary>
        private void Start()
        {
            // In bridge mode the controls scene is loaded first, and the legacy grenade and aim
            // buttons are hidden further down instead of being wired.
            if (useControlsSceneBridge)
                ControlsSceneUIBridge.EnsureControlsSceneLoaded();

            ApplyCanvasLayerStack();
            ApplyFpsDisplayPreference();
            InitializePlayerPreviewCards();
            if (PlayerHUDPanel != null) PlayerHUDPanel.SetActive(false);
            if (DMSpawnMenu != null) DMSpawnMenu.SetActive(false);
            if (EndGamePanel != null) EndGamePanel.SetActive(false);
            if (ChangeWeaponRoll != null) ChangeWeaponRoll.SetActive(false);
            InitializeWeaponWheelUI();
            if (CTVictoryText != null) CTVictoryText.gameObject.SetActive(false);
            if (TVictoryText != null) TVictoryText.gameObject.SetActive(false);
            HideTeamVictoryObjects();

            // === ИНИЦИАЛИЗАЦИЯ КНОПОК ЧАТА ===
            if (OpenChatButton != null)
                OpenChatButton.onClick.AddListener(OpenChat);

            // The send button routes to the same SendChatMessage used by the chat key handling.
            if (SendChatButton != null)
                SendChatButton.onClick.AddListener(SendChatMessage);

            if (endMatchButton != null)
                endMatchButton.onClick.AddListener(OnEndMatchButtonClicked);


            // Инициализация кнопки закрытия чата
            if (CloseChatButton != null)
                CloseChatButton.onClick.AddListener(CloseChatPanel);

            // Инициализация кнопок каналов
            if (ChatGlobalButton != null)
                ChatGlobalButton.onClick.AddListener(() => SwitchChatChannel(ChatChannel.Global));

            // The channel listeners are anonymous lambdas, so RemoveListener cannot detach them
            // later; only RemoveAllListeners would.
            if (ChatTeamButton != null)
                ChatTeamButton.onClick.AddListener(() => SwitchChatChannel(ChatChannel.Team));
            
            // Инициализируем состояние кнопок
            UpdateChatChannelButtons();

            // Without the bridge, this component owns the grenade and aim buttons. With the
            // bridge, the else branch hides both.
            if (!useControlsSceneBridge)
            {
                if (GrenadeButton != null)
            {
                // Grenades show only when the game type's load name is exactly "TDM". A missing
                // GameManager or game type leaves the button hidden with no listener attached.
                bool showGrenades = TallaFen.TS.Gameplay.GameManager.instance != null &&
                                    TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType != null &&
                                    TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType.GameTypeLoadName == "TDM";
                GrenadeButton.gameObject.SetActive(showGrenades);
                if (showGrenades)
                    GrenadeButton.onClick.AddListener(OnGrenadeButtonClicked);
            }

            if (AimButton != null)
            {
                // An existing EventTrigger is reused and entries are appended, so triggers set up
                // in the scene keep their own entries.
                EventTrigger trigger = AimButton.gameObject.GetComponent<EventTrigger>();
                if (trigger == null)
                    trigger = AimButton.gameObject.AddComponent<EventTrigger>();
                // PointerDown and PointerUp are used instead of onClick, so aim is held for as
                // long as the finger or mouse stays down.
                EventTrigger.Entry entryDown = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                entryDown.callback.AddListener((data) => { OnAimButtonDown(); });
                trigger.triggers.Add(entryDown);
                // After the lines above, the component exists, so this lookup returns the same
                // trigger and the Up entry sits next to the Down entry.
                EventTrigger trigger2 = AimButton.gameObject.GetComponent<EventTrigger>();
                EventTrigger.Entry entryUp = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
                entryUp.callback.AddListener((data) => { OnAimButtonUp(); });
                trigger2.triggers.Add(entryUp);
            }
            }
            else
            {
                if (GrenadeButton != null)
                    GrenadeButton.gameObject.SetActive(false);
                if (AimButton != null)
                    AimButton.gameObject.SetActive(false);
            }

            // Магазин — в обоих режимах, чтобы панель магазина была кликабельна на ПК
            if (ShopOpenButton != null)
            {
                ShopOpenButton.onClick.AddListener(OnShopOpenButtonClicked);
            }

            // Weapon pickup button on mobile (full-screen)
            if (WeaponPickupButton != null)
            {
                // The pickup button starts invisible, ignores raycasts, is non-interactable and
                // inactive. Code that reveals it must restore the CanvasGroup values as well as
                // activating it.
                var cg = WeaponPickupButton.GetComponent<CanvasGroup>();
                if (cg == null) cg = WeaponPickupButton.gameObject.AddComponent<CanvasGroup>();
                cg.alpha = 0f;
                cg.blocksRaycasts = false;
                cg.interactable = false;
                WeaponPickupButton.gameObject.SetActive(false);
                WeaponPickupButton.onClick.AddListener(() =>
                {
                    // With no WeaponDropManager instance, the null-conditional call makes a tap do
                    // nothing.
                    WeaponDropManager.Instance?.TryPickupNearestMobile();
                });
            }
            if (WeaponPickupIcon != null)
                WeaponPickupIcon.enabled = false;

            if (WeaponDropButton != null)
            {
                WeaponDropButton.onClick.AddListener(() =>
                {
                    WeaponDropManager.RequestDropCurrentEquippedMobile();
                });
                var cg = WeaponDropButton.GetComponent<CanvasGroup>();
                if (cg == null) cg = WeaponDropButton.gameObject.AddComponent<CanvasGroup>();
                // Only alpha is set here, to 1 on mobile or with testMobileUI and to 0 otherwise.
                // Interactable and raycast blocking keep whatever values the CanvasGroup already
                // had.
                cg.alpha = (Application.isMobilePlatform || PlayerInputManager.instance.testMobileUI) ? 1f : 0f;
            }

            SetupMobileDefuseButton();

            // PC mode takes priority even on a mobile device. If neither condition holds,
            // SetMobileButtonsActive is not called and the buttons keep their scene state.
            if (PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode())
            {
                SetMobileButtonsActive(false);
            }
            else if (Application.isMobilePlatform || PlayerInputManager.instance.testMobileUI)
            {
                SetMobileButtonsActive(true);
            }
            // Скрываем флэшку в начале И делаем её доступной для скриптов
            if (GrenadeHitImage != null)
            {
                Color c = GrenadeHitImage.color;
                c.a = 0f; // Начальная прозрачность 0
                GrenadeHitImage.color = c;

                // The flash image stays active at alpha 0, so a flash only needs to raise its
                // alpha.
                GrenadeHitImage.gameObject.SetActive(true);   // ← Объект должен быть ЗДЕСЬ активным
            }

            // The flash-blind overlay is prepared in its hidden state, matching the transparent
            // start of the grenade flash image.
            if (FlashBlindBlendImage != null)
                EnsureFlashBlindOverlayReady(hidden: true);

            // The freeze overlay never catches clicks. Setting alpha 0 through the setter also
            // deactivates its GameObject.
            if (New2027SantaFreezeOverlay != null)
            {
                New2027SantaFreezeOverlay.raycastTarget = false;
                SetNew2027SantaFreezeOverlayAlpha(0f);
            }
            
            // Обновляем видимость кнопок в зависимости от текущего оружия
            UpdateGrenadeHudVisibility();
            
            // Инициализация хитмаркера
            InitializeHitmarker();
            // Logs the radar and balloon image sizes at startup for diagnostics only; nothing
            // reads these values.
            RadarManager startupRadar = GetRadarManagerCached();
            if (startupRadar != null)
            {
                RectTransform rsRadar = startupRadar.RadarImage != null
                    ? startupRadar.RadarImage.rectTransform : null;
                RectTransform rsBallon = startupRadar.ThisBallonImage != null
                    ? startupRadar.ThisBallonImage.rectTransform : null;
                Debug.Log("[RadarSize] InGameUI.Start RadarImage=" +
                    (rsRadar != null ? rsRadar.name : "null") +
                    " sizeDelta=" + (rsRadar != null ? rsRadar.sizeDelta.ToString() : "-") +
                    " rect=" + (rsRadar != null ? rsRadar.rect.size.ToString() : "-") +
                    " Ballon sizeDelta=" + (rsBallon != null ? rsBallon.sizeDelta.ToString() : "-") +
                    " rect=" + (rsBallon != null ? rsBallon.rect.size.ToString() : "-"));
            }
        }
        /// <summary>
        /// Clamps alpha to 0..1 and ties activation to visibility. For example, 1.4 becomes 1 and
        /// stays active, while -0.2 becomes 0 and the object is deactivated. SetActive runs only
        /// when the state actually changes.
        /// </summary>
        public void SetNew2027SantaFreezeOverlayAlpha(float alpha)
        {
            if (New2027SantaFreezeOverlay == null) return;
            alpha = Mathf.Clamp01(alpha);

            Color c = New2027SantaFreezeOverlay.color;
            c.a = alpha;
            New2027SantaFreezeOverlay.color = c;

            bool shouldBeActive = alpha > 0f;
            if (New2027SantaFreezeOverlay.gameObject.activeSelf != shouldBeActive)
                New2027SantaFreezeOverlay.gameObject.SetActive(shouldBeActive);
        }
        /// <summary>
        /// The on-me hitmarker starts inactive and fully transparent. Missing references are logged
        /// as errors but do not stop the rest of Start.
        /// </summary>
        private void InitializeHitmarker()
        {
            if (HitMarkerOnMe != null)
            {
                HitMarkerOnMe.gameObject.SetActive(false);
                Color c = HitMarkerOnMe.color;
                c.a = 0f;
                HitMarkerOnMe.color = c;
            }
            else
            {
                Debug.LogError("[HitMarker] ❌ HitMarkerOnMe НЕ НАЗНАЧЕН!");
            }
            
            if (CenterHitMarker == null)
            {
                Debug.LogError("[HitMarker] ❌ CenterHitMarker НЕ НАЗНАЧЕН!");
            }
            
            // Clearing the coroutine handle means the first hitmarker does not try to stop a
            // coroutine that does not exist.
            currentHitmarkerCoroutine = null;
        }

        /// <summary>Сбрасывает HUD урона бомбы в момент реального взрыва.</summary>
        public void OnBombExplosionHudPulse(Vector3 bombCenter)
        {
            // Records when and where the explosion happened, then zeroes the smoothed values. The
            // Lerp in UpdateBombExplosionDamageHud therefore climbs again from 0 instead of
            // continuing from the pre-explosion prediction.
            _bombDamageHudLastExplosionTime = Time.time;
            _bombDamageHudCenter = bombCenter;
            _bombDamageHudCurrentValue = 0f;
            _bombDamageHudCurrentAlpha = 0f;
            if (BombDamageRemainingSlider != null)
                BombDamageRemainingSlider.value = 0f;
            if (BombDamageFlashImage != null)
            {
                Color flashIdle = BombDamageFlashImage.color;
                flashIdle.a = 0f;
                BombDamageFlashImage.color = flashIdle;
            }
        }

        /// <summary>
        /// Runs every frame from Update. It predicts the share of HP the local player would keep if
        /// the planted bomb exploded now, and shows it as a slider plus a pulsing danger flash.
        /// </summary>
        private void UpdateBombExplosionDamageHud()
        {
            // Both GameManager's flag and BombManager must report a planted bomb. If either
            // disagrees, the HUD is reset to empty and transparent.
            if (GameManager.instance == null || !GameManager.instance.IsBombPlanted ||
                BombManager.Instance == null || !BombManager.Instance.IsBombPlanted())
            {
                _bombDamageHudCurrentValue = 0f;
                _bombDamageHudCurrentAlpha = 0f;
                if (BombDamageRemainingSlider != null)
                    BombDamageRemainingSlider.value = 0f;
                if (BombDamageFlashImage != null)
                {
                    Color idle = BombDamageFlashImage.color;
                    idle.a = 0f;
                    BombDamageFlashImage.color = idle;
                }

                return;
            }

            float targetRemaining = 0f;
            float targetDanger = 0f;

            // The prediction is made only for the player object whose PhotonView is local. Any
            // other case targets 1 remaining and 0 danger, meaning full slider and no flash.
            GameObject localPlayer = GameManager.instance != null ? GameManager.instance.GetLocalPlayer() : null;
            PlayerStats localStats = localPlayer != null ? localPlayer.GetComponent<PlayerStats>() : null;
            BombManager bombManager = BombManager.Instance;

            if (localStats != null && bombManager != null &&
                localStats.PlayerPhotonView != null && localStats.PlayerPhotonView.isMine)
            {
                // The profile is searched in children, inactive ones included, and then on the
                // manager itself.
                BombExplosionDamageProfile profile = bombManager.GetComponentInChildren<BombExplosionDamageProfile>(true);
                if (profile == null)
                    profile = bombManager.GetComponent<BombExplosionDamageProfile>();

                // Vector3.zero is treated as "no position", so the center falls back to the
                // profile origin and then to the manager's transform. A bomb lying exactly at the
                // world origin also takes these fallbacks.
                Vector3 bombCenter = bombManager.GetBombPositionOrZero();
                if (bombCenter == Vector3.zero && profile != null)
                    bombCenter = profile.GetExplosionOrigin(profile.transform);
                if (bombCenter == Vector3.zero && bombManager != null)
                    bombCenter = bombManager.transform.position;

                if (profile != null)
                {
                    // Straight-line distance from the local player to the bomb center is converted
                    // by the profile into a remaining-HP ratio and a danger ratio, each clamped to
                    // 0..1.
                    float dist = Vector3.Distance(localStats.transform.position, bombCenter);
                    float predictedRemaining = profile.GetRemainingHpRatioAtDistance(dist);
                    float danger = profile.GetDangerRatioAtDistance(dist);
                    targetRemaining = Mathf.Clamp01(predictedRemaining);
                    targetDanger = Mathf.Clamp01(danger);
                }
                else
                {
                    targetRemaining = 1f;
                    targetDanger = 0f;
                }
            }
            else
            {
                targetRemaining = 1f;
                targetDanger = 0f;
            }

            // This is frame-rate-dependent smoothing. At 60 fps the step is about 0.1 for the
            // value and 0.2 for the alpha, so a value at 0 with a target of 0.5 reaches 0.05 after
            // one frame. Lerp clamps t, so at deltaTime ≥ 1/6 s the value jumps straight to the
            // target.
            _bombDamageHudCurrentValue = Mathf.Lerp(_bombDamageHudCurrentValue, targetRemaining, Time.deltaTime * 6f);
            _bombDamageHudCurrentAlpha = Mathf.Lerp(_bombDamageHudCurrentAlpha, targetDanger, Time.deltaTime * 12f);

            if (BombDamageRemainingSlider != null)
            {
                BombDamageRemainingSlider.value = Mathf.Clamp01(_bombDamageHudCurrentValue);
                // Values under 0.01 snap the slider to 0, so a tiny leftover does not show as a
                // sliver.
                if (_bombDamageHudCurrentValue < 0.01f)
                    BombDamageRemainingSlider.value = 0f;
            }

            if (BombDamageFlashImage != null)
            {
                Color c = BombDamageFlashImage.color;
                // Triangle wave from 0 to 1 and back, with a period of 3 seconds: 1.5 s rising and
                // 1.5 s falling.
                float pulse = Mathf.PingPong(Time.time * 0.6666667f, 1f);
                // Taking the max with the raw target makes the flash respond at once when danger
                // rises, while the smoothed value only softens the fall.
                float danger = Mathf.Clamp01(Mathf.Max(_bombDamageHudCurrentAlpha, targetDanger));
                // Danger at or below 0.02 hides the flash. Otherwise danger sets a floor and the
                // pulse rides above it: at danger 0.4 alpha swings between 0.3 and 0.8, and at
                // danger 1 between 0.75 and 0.8.
                float alpha = danger <= 0.02f
                    ? 0f
                    : Mathf.Clamp01(Mathf.Max(pulse * 0.8f, danger * 0.75f));
                c.a = alpha;
                BombDamageFlashImage.color = c;
            }
        }

        /// <summary>
        /// Per-frame order: input handlers, throttled refreshes, cursor state, HUD updates, full
        /// map, scoreboard hold, and finally the suppression and visibility passes.
        /// </summary>
        private void Update()
        {
            // Legacy buttons are re-hidden every frame in bridge mode, so anything that re-enables
            // them is undone by the next frame.
            if (useControlsSceneBridge)
                ForceHideLegacyHudButtonsForControlsScene();

            // During the MVP or match-end presentation, most refreshes pause. mvpSpectatorMode
            // still lets the combat HUD update while the MVP panel is blocking respawn.
            bool endGameSequenceActive = IsMvpPanelActive || IsMatchEndPresentationBeforeResults();
            bool mvpSpectatorMode = IsMvpPanelActive &&
                BombManager.Instance != null &&
                BombManager.Instance.IsMvpBlockingRespawn;
            bool hidePlayerHud = ShouldHidePlayerHudPanel();

            // Local scoreboard stats sync every 2 s of unscaled time. Pings are refreshed only
            // while the scoreboard is actually shown.
            if (!endGameSequenceActive && MultiplayerNetwork.inRoom &&
                Time.unscaledTime >= _nextScoreboardStatsSyncTime)
            {
                _nextScoreboardStatsSyncTime = Time.unscaledTime + 2f;
                ScoreboardPlayerStats.SyncLocalPlayerStats();
                if (TDMScoreBoard_Remake != null && TDMScoreBoard_Remake.activeInHierarchy)
                    RefreshTDMScoreboardPingsOnly();
            }

            // ========== ОБРАБОТКА КЛАВИШ ==========
            ChatActionHandler();
            // Chat keys are handled before the pause toggle, and both run even during the end-game
            // sequence.
            PauseMenuToggle();

            if (!endGameSequenceActive)
                UpdateFPS();

            // Preview cards refresh every 0.5 s of scaled time, and only after the player list has
            // been synced.
            if (!endGameSequenceActive && _playerListSynced && MultiplayerNetwork.inRoom &&
                Time.time - lastPreviewCardsRefreshTime >= 0.5f)
            {
                lastPreviewCardsRefreshTime = Time.time;
                RefreshAllPlayerPreviewCards();
            }

            if (!endGameSequenceActive && Time.time - lastChatRowsRefreshTime >= 0.5f)
            {
                lastChatRowsRefreshTime = Time.time;
                RefreshChatRowsRealtime();
            }

            // Animated RGB chat gets its own cadence in unscaled time, so it keeps animating even
            // when timeScale changes.
            if (!endGameSequenceActive && DevModAppearance.RoomHasAnimatedRgb() &&
                Time.unscaledTime - lastRgbChatRefreshTime >= CHAT_RGB_REFRESH_INTERVAL)
            {
                lastRgbChatRefreshTime = Time.unscaledTime;
                RefreshChatRowsRealtime();
                TickAnimatedRgbChatMessages();
            }

            // === ЛОГИКА КУРСОРА (PC vs MOBILE) ===
            bool isPC = PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode();

            // Проверяем, открыта ли какая-либо UI панель
            bool isEndGameOpen = EndGamePanel != null && EndGamePanel.activeInHierarchy;
            // On PC, killer presentation, death, mid-round spectating or the spawn menu all count
            // as an open map, which frees the cursor.
            bool mapOpen = false;
            if (isPC && !isEndGameOpen)
            {
                KillerPanelUI kp = ResolveKillerPanel();
                mapOpen = _killerPresentationPending
                    || (kp != null && kp.IsVisible)
                    || IsLocalPlayerActuallyDead() || IsBmMidRoundSpectator()
                    || IsSpawnMenuVisible();
            }

            RadarManager mapRadar = isPC ? GetRadarManagerCached() : null;
            bool fullMapActive = mapRadar != null && mapRadar.IsFullMapMode;
            // When this is true the cursor is shown and unlocked, and any single condition is
            // enough. Otherwise, on PC, the cursor is hidden and locked for aiming.
            bool pauseLocksCursor = !PlayerInputManager.IsInPlayableGame()
                || isEndGameOpen || Paused || fullMapActive || IsChatInputOpen
                || (ShopMenu.instance != null && ShopMenu.instance.IsShopOpenForInput()) || mapOpen
                || DevModMenu.IsMenuOpen;

            if (isPC)
            {
                if (pauseLocksCursor)
                {
                    Cursor.visible = true;
                    Cursor.lockState = CursorLockMode.None;
                }
                else
                {
                    Cursor.visible = false;
                    Cursor.lockState = CursorLockMode.Locked;
                }
            }
            else if (Application.isMobilePlatform || (PlayerInputManager.instance != null && PlayerInputManager.instance.testMobileUI))
            {
                // Mobile, test mode and the remaining fallback all get the same result: cursor
                // visible and confined to the window.
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.Confined;
            }
            else
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.Confined;
            }

            // The bomb HUD and weapon HUD update even during end-game sequences.
            UpdateBombExplosionDamageHud();

            UpdateWeaponHUD();
            // Combat HUD updates are skipped during the end-game sequence unless in MVP spectator
            // mode, and whenever the player HUD should be hidden.
            if ((!endGameSequenceActive || mvpSpectatorMode) && !hidePlayerHud)
            {
                UpdateAimButtonState();
                // A dead player gets no wheel or grenade input; the death handler keeps combat UI
                // hidden instead.
                if (!IsLocalPlayerActuallyDead())
                {
                    HandleWeaponWheelInput();
                    HandleGrenadeWheelInput();
                    HandleGrenadeHotkeys();
                    UpdateGrenadeHudVisibility();
                    UpdateGrenadeHudIcon();
                }
                else
                    EnforceDeathCombatUiHidden();
                UpdateHitmarkerDirection();
                UpdateSpawnProtectionHud();
            }
            // The full-map toggle runs every frame regardless of HUD state, and checks its own
            // conditions internally.
            HandleFullMapToggle();

            // --- ЛОГИКА TAB (СКОРБОРД) ---
            bool scoreboardKeyPressed = false;
            
            // Для ПК используем одну кнопку
            if (!Application.isMobilePlatform && !PlayerInputManager.instance.IsUsingPCMode())
            {
                // Standalone builds not in PC mode still read Tab.
                scoreboardKeyPressed = PlayerInputManager.PcKeyHeld(KeyCode.Tab);
            }
            else if (PlayerInputManager.instance.IsUsingPCMode())
            {
                // PC mode reads Tab even on a mobile platform. Only the remaining case, mobile
                // without PC mode, uses the Scoreboard input flag.
                scoreboardKeyPressed = PlayerInputManager.PcKeyHeld(KeyCode.Tab);
            }
            else
            {
                scoreboardKeyPressed = PlayerInputManager.instance != null && PlayerInputManager.instance.Scoreboard;
            }

            // The TDM lookup runs on the first frame, then retries every 60 frames while nothing
            // has been found, instead of searching every frame.
            if (!tdmInstanceSearched || (cachedTDMInstance == null && Time.frameCount % 60 == 0))
            {
                cachedTDMInstance = FindAnyObjectByType<TallaFen.TS.Gameplay.TDM>();
                tdmInstanceSearched = true;
            }

            // The scoreboard is hold-to-show and both states are sent every frame.
            // ToggleScoreboardUI ignores repeats, but TDM Show and HideScoreBoard are called on
            // every frame.
            if (scoreboardKeyPressed)
            {
                ToggleScoreboardUI(true);
                if (cachedTDMInstance != null) cachedTDMInstance.ShowScoreBoard();
            }
            else
            {
                ToggleScoreboardUI(false);
                if (cachedTDMInstance != null) cachedTDMInstance.HideScoreBoard();
            }

            // ОБРАБОТКА АВТОСКРЫТИЯ ЧАТА
            ChatSimpleMessagesAutoHide();
            // These visibility and suppression passes run after all the HUD updates above within
            // the frame.
            UpdateBombModeRoundTimerHolderVisibility();
            SyncStalkerRadarVisibility();
            EnforceMatchEndUiHudSuppression();
            EnforcePreCombatHudSuppression();

            if (PlayerHUDPanel != null)
            {
                // Simple chat messages stay visible while the HUD is active, and also while the
                // player is dead or spectating mid-round.
                bool shouldShow = PlayerHUDPanel.activeInHierarchy || IsLocalPlayerActuallyDead() || IsBmMidRoundSpectator();
                SyncMatchChatSimpleVisibility(shouldShow);
            }
        }

        /// <summary>
        /// Hold M — fullscreen team map. Middle mouse (PC) — team ping.
        /// </summary>
        private void HandleFullMapToggle()
        {
            // The full map and team pings exist only in PC mode.
            if (PlayerInputManager.instance == null || !PlayerInputManager.instance.IsUsingPCMode())
                return;

            // A dead player may still open the map while spectating a live radar target.
            bool respectateRadarTarget = HasLiveSpectatorRadarTarget;
            bool canOpenMap = (!IsLocalPlayerActuallyDead() || respectateRadarTarget)
                && !IsStalkerRadarSuppressed()
                && !DevModMenu.IsMenuOpen
                && !PlayerInputManager.instance.FreezePlayerControls
                && GameManager.instance != null && GameManager.instance.CurrentGameType != null
                && (GameManager.instance.IsAlive || respectateRadarTarget)
                && !GameManager.instance.IsMapLoadingScreenActive()
                && !GameManager.instance.MatchEnded
                && !Paused
                && !IsChatInputOpen
                && (ShopMenu.instance == null || !ShopMenu.instance.IsShopOpenForInput());

            RadarManager radar = GetRadarManagerCached();
            if (radar != null)
            {
                // Full-map mode is set every frame from the current M hold, so releasing M or any
                // blocking condition closes the map.
                radar.SetFullMapMode(canOpenMap && PlayerInputManager.PcKeyHeld(KeyCode.M));

                // Mouse button 2 is the middle button, and pings are allowed only while the map
                // could be opened.
                if (canOpenMap && PlayerInputManager.PcMouseButtonDown(2))
                    radar.TryPlaceTeamPingInFront();
            }
        }

        /// <summary>
        /// Ignored while pinned to the end-game panel or when the state is unchanged. Showing
        /// rebuilds the board only if it was inactive or marked dirty.
        /// </summary>
        public void ToggleScoreboardUI(bool show)
        {
            if (_scoreboardPinnedToEndGame)
                return;
            if (show == isScoreboardVisible)
                return;

            isScoreboardVisible = show;

            if (show)
            {
                if (TDMScoreBoard_Remake != null)
                {
                    bool wasHidden = !TDMScoreBoard_Remake.activeSelf;
                    TDMScoreBoard_Remake.SetActive(true);
                    EnsureTDMScoreboardAboveControls();
                    EnsureScoreboardCanvasVisible();
                    if (wasHidden || _scoreboardDirty)
                    {
                        _scoreboardDirty = false;
                        UpdateTDMScoreBoardRemake();
                    }
                }
            }
            else
            {
                if (TDMScoreBoard_Remake != null)
                    TDMScoreBoard_Remake.SetActive(false);
            }

            // The bridge is notified on every real change of visibility.
            ControlsSceneUIBridge.Instance?.RefreshControlsForScoreboard(show);
        }

        /// <summary>
        /// Keeps the scoreboard fully opaque, but lets clicks pass through it.
        /// </summary>
        private void EnsureScoreboardCanvasVisible()
        {
            if (TDMScoreBoard_Remake == null) return;
            var cg = TDMScoreBoard_Remake.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = TDMScoreBoard_Remake.AddComponent<CanvasGroup>();
            cg.alpha = 1f;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }

        /// <summary>
        /// Pinning shows the board but leaves isScoreboardVisible false, so
        /// ToggleScoreboardUI(false) returns early afterwards. After unpinning, the object stays
        /// active until a show-then-hide cycle.
        /// </summary>
        public void SetScoreboardPinnedToEndGame(bool pinned)
        {
            _scoreboardPinnedToEndGame = pinned;
            if (pinned && TDMScoreBoard_Remake != null)
            {
                isScoreboardVisible = false;
                TDMScoreBoard_Remake.SetActive(true);
            }
            ApplyCanvasLayerStack();
        }

        /// <summary>
        /// Fills only references that are still null, taking each Canvas from the panel's own
        /// GameObject.
        /// </summary>
        private void ResolveCanvasLayerReferences()
        {
            if (ingameRootCanvas == null)
                ingameRootCanvas = GetComponent<Canvas>();
            if (chatPanelCanvas == null && ChatInputPanel != null)
                chatPanelCanvas = ChatInputPanel.GetComponent<Canvas>();
            if (scoreboardRemakeCanvas == null && TDMScoreBoard_Remake != null)
                scoreboardRemakeCanvas = TDMScoreBoard_Remake.GetComponent<Canvas>();
            if (endGamePanelCanvas == null && EndGamePanel != null)
                endGamePanelCanvas = EndGamePanel.GetComponent<Canvas>();
        }

        /// <summary>
        /// Публичный метод для обновления порядка отрисовки всех панелей InGame
        /// </summary>
        public void ApplyCanvasLayerStack(bool chatOnTop = false)
        {
            // References are resolved first, so panels assigned after Start still get their sort
            // orders.
            ResolveCanvasLayerReferences();

            // HUD root - base layer
            if (ingameRootCanvas != null)
                ingameRootCanvas.sortingOrder = hudBaseSortOrder;

            // In-game menus above HUD, below controls/chat
            ApplyPanelSortOrder(TDMScoreBoard_Remake, scoreboardRemakeCanvas, scoreboardSortOrder);
            // The end-game panel uses the same helper as the scoreboard, with its own order value.
            ApplyPanelSortOrder(EndGamePanel, endGamePanelCanvas, endGameSortOrder);

            // Controls не ниже самого верхнего канваса главного меню
            int controlsOrder = controlsSortOrder;
            // Controls sit at least 10 above the main menu's top canvas. For example,
            // controlsSortOrder 50 with a menu top of 70 gives 80.
            if (Menu.Instance != null)
                controlsOrder = Mathf.Max(controlsOrder, Menu.Instance.GetHighestCanvasSortOrder() + 10);

            // Chat input наверху, когда открыт
            int chatOrder = (chatOnTop || IsChatInputOpen)
                ? controlsOrder + 20
                : chatSortOrder;
            // An open chat input goes 20 above controls, so 100 in the example above. When closed,
            // it falls back to chatSortOrder.
            ApplyPanelSortOrder(ChatInputPanel, chatPanelCanvas, chatOrder);

            // Pause menu - highest in-game overlay
            if (PauseMenuPanel != null)
                ApplyPanelSortOrder(PauseMenuPanel, null, pauseSortOrder);

            // The stage fade recalculates its order after the panels have been reordered.
            StalkerStageTransitionFade.Instance?.RefreshSortOrder();

            // The bridge receives the computed controls order, not the raw serialized value.
            if (useControlsSceneBridge && ControlsSceneUIBridge.Instance != null)
                ControlsSceneUIBridge.Instance.ApplySortOrderFromHud(controlsOrder);

            // The menu is hidden for gameplay where needed, and the scoreboard is re-raised above
            // controls after all the other orders have been set.
            Menu.Instance?.EnforceHiddenForGameplayIfNeeded();
            EnsureTDMScoreboardAboveControls();
        }
    }
}
