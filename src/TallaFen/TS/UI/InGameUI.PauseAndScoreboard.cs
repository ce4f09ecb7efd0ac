/*
 * Runs the in-game pause menu, the pre-spawn team menus and the team scoreboard. Pause input goes
 * through PauseMenuToggle, which drops input while leaving a game, while chat, typing or the shop
 * has focus, during a short block window and while a press is still held. It then calls PauseGame,
 * ShowPauseMainPanel or ResumeGame, which switch the panels, blur, cursor mode, control freeze and
 * the mobile pause banner together. ShowSpawnMenu and the retrying ShowSpawnMenuDelayed coroutine
 * pick the TDM-style or DM menu from the game type's load name. The scoreboard is either rebuilt
 * from a template card in each team container, or only has the stats and MVP highlight on its
 * existing cards refreshed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Multiplayer;
using TMPro;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>
        /// Turns a back or pause press into a pause action. Each guard above the input read returns
        /// without touching wasPauseInputPressed or ignorePauseInputUntilRelease, so a press that
        /// arrives while a guard is active is still tracked correctly once the guard lifts.
        /// </summary>
        void PauseMenuToggle()
        {
            if (_leaveGameInProgress)
            {
                return;
            }

            if (PlayerInputManager.instance == null)
            {
                return;
            }

            // The button handlers set this to unscaledTime + 0.15, so an ESC press within 0.15 s
            // of a pause-panel button click is dropped. Unscaled time keeps the window the same
            // length whatever Time.timeScale is.
            if (Time.unscaledTime < pauseInputBlockedUntilTime)
            {
                return;
            }

            // && binds tighter than ||, so this reads as (chat panel exists and is open) or
            // WasTyping, and WasTyping alone is enough to block.
            if (ChatInputPanel != null && ChatInputPanel.activeSelf || WasTyping)
            {
                return;
            }

            if (ShopMenu.instance != null && ShopMenu.instance.IsShopOpenForInput())
            {
                return;
            }

            // Skips the frame in which the shop used the back press to close itself, so one press
            // does not close the shop and also open pause.
            if (ShopMenu.instance != null && ShopMenu.instance.WasClosedByBackThisFrame)
            {
                return;
            }

            // While Menu's own pause overlay is open from gameplay, that overlay handles back and
            // this toggle stays out of it.
            if (Paused && Menu.Instance != null && Menu.Instance.IsPauseOverlayFromGameplay)
            {
                return;
            }

            bool isBackPressed = PlayerInputManager.BackPressedThisFrame;

            // On mobile, or on desktop with testMobileUI set, the on-screen pause button counts
            // the same as a back press.
            if ((Application.isMobilePlatform || PlayerInputManager.instance.testMobileUI) &&
                PlayerInputManager.instance.inputMobile != null &&
                PlayerInputManager.instance.inputMobile.pause != null)
            {
                if (PlayerInputManager.instance.inputMobile.pause.Pressed)
                {
                    isBackPressed = true;
                }
            }

            // A frame with no press re-arms edge detection. It also clears the
            // ignore-until-release flag, which can only clear after the key has really been let
            // go.
            if (!isBackPressed)
            {
                wasPauseInputPressed = false;
                if (ignorePauseInputUntilRelease)
                {
                    ignorePauseInputUntilRelease = false;
                }
                return;
            }

            if (ignorePauseInputUntilRelease)
            {
                return;
            }

            // Edge detection: only the first frame of a held press acts. For example, if back is
            // held for three frames, frame one toggles pause and frames two and three return here.
            if (wasPauseInputPressed)
            {
                return;
            }

            wasPauseInputPressed = true;

            // While paused, back steps outward. A sub-panel in place of the main panel brings the
            // main panel back, and only a press with the main panel visible resumes the game.
            if (Paused)
            {
                GameObject mainPanel = pauseMenuBindings != null ? pauseMenuBindings.MainPanel : null;
                if (mainPanel != null && mainPanel.activeSelf)
                {
                    ResumeGame();
                }
                else
                {
                    ShowPauseMainPanel();
                }
            }
            else
            {
                PauseGame();
            }
        }
        
        /// <summary>
        /// Removes every pause visual (Menu overlay, sidebar hide requests, quest list, overlay
        /// panel state, banner, panel fade, blur), clears Paused, then restores the HUD, cursor and
        /// controls.
        /// </summary>
        public void ResumeGame()
        {
            Menu.Instance?.ClosePauseOverlayFromGameplay();
            pauseSidebarCustomizationHideRequests.Clear();
            pauseSidebarVisibleBeforeCustomization = false;
            _battlePassQuestList?.Hide();
            ClearPauseOverlayPanelState();

            HidePauseBannerAd();
            HidePauseMenuAnimated();
            SetPauseBlurEnabled(false);
            
            Paused = false;
            
            RestoreHudAfterPause();
            
            ApplyCombatHudVisibilityAfterPause();
            
            if (ServerInfoPanel != null)
            {
                ServerInfoPanel.SetActive(false);
            }

            // In PC mode the cursor is hidden and locked, through MouseLook when it exists and
            // directly otherwise. Every other mode keeps the cursor visible and confined to the
            // window.
            if (PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode())
            {
                if (MouseLook.instance != null)
                    MouseLook.instance.SetCursorLockState(true);
                else
                {
                    Cursor.visible = false;
                    Cursor.lockState = CursorLockMode.Locked;
                }
            }
            else
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.Confined;
            }

            // FreezePlayerControls is left as it is while in a vehicle. On foot it stays frozen if
            // BombManager still requires movement to be locked.
            if (!GameManager.instance.InVehicle && PlayerInputManager.instance != null)
            {
                if (BombManager.ShouldLockPlayerMovement())
                {
                    PlayerInputManager.instance.FreezePlayerControls = true;
                }
                else
                {
                    PlayerInputManager.instance.FreezePlayerControls = false;
                }
            }

            // Releases the mobile joystick and look input and zeroes both axes, so input held when
            // pause opened does not keep moving the player after resume.
            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.inputMobile?.ReleaseJoystickAndLook();

                PlayerInputManager.instance.InputX = 0f;
                PlayerInputManager.instance.InputY = 0f;
            }
        }

        /// <summary>
        /// Для кнопки внутри панели паузы: блокируем обработку ESC в <see cref="PauseMenuToggle"/> в тот же кадр,
        /// иначе Input.mousePresent и клик по кнопке могут дать два срабатывания (пауза открывается и закрывается).
        /// </summary>
        public void ResumeGameFromButton()
        {
            // Any press still held right now is ignored until released, and the 0.15 s window also
            // covers a separate ESC event in the same frame as the click.
            ignorePauseInputUntilRelease = true;
            pauseInputBlockedUntilTime = Time.unscaledTime + 0.15f;
            ResumeGame();
        }

        /// <summary>
        /// Для кнопки паузы: переключает паузу, блокируя обработку ESC в тот же кадр.
        /// </summary>
        public void TogglePauseFromButton()
        {
            // Same double-fire guard as ResumeGameFromButton, applied before either branch runs.
            ignorePauseInputUntilRelease = true;
            pauseInputBlockedUntilTime = Time.unscaledTime + 0.15f;
            if (Paused)
            {
                ResumeGame();
            }
            else
            {
                PauseGame();
            }
        }

        /// <summary>
        /// Paused is set first because ShowPauseMainPanel returns at once when not paused, and
        /// IsPauseMainPanelActive, which the banner depends on, also needs it.
        /// </summary>
        public void PauseGame()
        {

            Paused = true;

            // Clearing the customization hide requests and the saved sidebar flag makes each pause
            // start with a visible sidebar, whatever the previous session left behind.
            pauseSidebarCustomizationHideRequests.Clear();
            pauseSidebarVisibleBeforeCustomization = false;

            ClearPauseOverlayPanelState();
            
            Menu.Instance?.HideMenuSidebarForGameplayPause();
            _battlePassQuestList?.Hide();

            if (PauseMenuPanel != null)
            {
                // Moving the panel to the last sibling draws it above the other UI under the same
                // parent.
                PauseMenuPanel.transform.SetAsLastSibling();
            }
            
            ShowPauseMenuAnimated();
            SetPauseSidebarVisible(true);
            // The main panel is hidden first because ShowPauseMainPanel only syncs the banner when
            // the panel is already active. Hiding it forces a fresh fade-in from alpha 0 on every
            // pause.
            HidePauseMainPanelImmediately();
            ShowPauseMainPanel();
            
            // The HUD, mobile buttons and control overlays are hidden so they cannot take touches
            // behind the pause menu.
            HideHudForPause();
            SetMobileButtonsActive(false);
            ControlsSceneUIBridge.Instance?.HideControlsForPause();
            
            SetPauseBlurEnabled(true);
            
            if (ServerInfoPanel != null)
            {
                ServerInfoPanel.SetActive(true);
            }

            Cursor.visible = true;
            Cursor.lockState = PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode()
                ? CursorLockMode.None
                : CursorLockMode.Confined;
            
            // This mirrors ResumeGame's cleanup. Controls are frozen and the joystick and axes
            // zeroed so the character stops where it stood.
            PlayerInputManager.instance.FreezePlayerControls = true;
            PlayerInputManager.instance.inputMobile?.ReleaseJoystickAndLook();
            PlayerInputManager.instance.InputX = 0f;
            PlayerInputManager.instance.InputY = 0f;
            // Runs after the main panel has been activated, because ShowPauseBannerAd shows
            // nothing unless that panel is active in the hierarchy.
            ShowPauseBannerAd();
        }

        /// <summary>
        /// Shows the banner only if all of these hold: the ShowPauseBannerOnMobile flag is set, the
        /// device is mobile or testMobileUI is on, the pause main panel is visible, and the ads
        /// manager returns a non-empty block id from the two configured ids.
        /// </summary>
        private void ShowPauseBannerAd()
        {
            if (!ShowPauseBannerOnMobile)
                return;

            if (!Application.isMobilePlatform &&
                (PlayerInputManager.instance == null || !PlayerInputManager.instance.testMobileUI))
                return;

            if (!IsPauseMainPanelActive())
                return;

            string pauseBannerId = YandexAdsManager.ResolveAdBlockId(
                PauseBannerBlockId, RuStorePauseBannerBlockId);

            if (string.IsNullOrEmpty(pauseBannerId))
                return;

            YandexAdsManager.ShowPauseBanner(pauseBannerId, YandexMobileAds.Base.AdPosition.BottomCenter, null);
        }

        private void HidePauseBannerAd()
        {
            YandexAdsManager.HidePauseBanner();
        }

        /// <summary>
        /// Call this whenever the main panel's visibility may have changed. The banner is shown
        /// only alongside the main panel and is hidden for sub-panels.
        /// </summary>
        public void SyncPauseBannerWithMainPanel()
        {
            if (IsPauseMainPanelActive())
                ShowPauseBannerAd();
            else
                HidePauseBannerAd();
        }

        /// <summary>
        /// True only when the game is paused, the root pause panel is active in the hierarchy, and
        /// the bound main panel is active in the hierarchy too. A missing binding counts as not
        /// active.
        /// </summary>
        private bool IsPauseMainPanelActive()
        {
            if (!Paused || PauseMenuPanel == null || !PauseMenuPanel.activeInHierarchy)
                return false;

            GameObject mainPanel = pauseMenuBindings != null ? pauseMenuBindings.MainPanel : null;
            return mainPanel != null && mainPanel.activeInHierarchy;
        }
        
        /// <summary>
        /// Fades the root pause panel from 0 to 1. Any fade already running is stopped first, so a
        /// quick hide and show do not leave two coroutines writing alpha.
        /// </summary>
        void ShowPauseMenuAnimated()
        {
            if (PauseMenuPanel == null) return;
            
            PauseMenuPanel.SetActive(true);
            ApplyCanvasLayerStack(false);
            CanvasGroup canvasGroup = PauseMenuPanel.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = PauseMenuPanel.AddComponent<CanvasGroup>();
            }
            
            if (pausePanelFadeCoroutine != null)
            {
                StopCoroutine(pausePanelFadeCoroutine);
            }
            
            pausePanelFadeCoroutine = StartCoroutine(FadeCanvasGroup(canvasGroup, 0f, 1f, pauseFadeDuration, true));
        }

        /// <summary>
        /// Shows the pause main panel with a fade. If Menu reports that it handled the return to
        /// the main panel itself, nothing here runs.
        /// </summary>
        public void ShowPauseMainPanel()
        {
            if (!Paused)
            {
                return;
            }

            if (Menu.Instance != null && Menu.Instance.ReturnToPauseMainPanelFromGameplay())
            {
                return;
            }

            GameObject mainPanel = pauseMenuBindings != null ? pauseMenuBindings.MainPanel : null;
            if (mainPanel == null)
            {
                Debug.LogError("[InGameUI] PauseMenuMainPanel is not assigned.", this);
                return;
            }

            // The panel is already visible, so only the banner needs matching. This stops a
            // repeated call from restarting the fade.
            if (mainPanel.activeSelf)
            {
                SyncPauseBannerWithMainPanel();
                return;
            }

            SetPauseSidebarVisible(true);

            if (pauseMainPanelFadeCoroutine != null)
            {
                StopCoroutine(pauseMainPanelFadeCoroutine);
            }

            // The CanvasGroup is kept in a field because FadePauseMainPanelIn reads it from there
            // rather than taking it as a parameter.
            pauseMainPanelCanvasGroup = mainPanel.GetComponent<CanvasGroup>();
            if (pauseMainPanelCanvasGroup == null)
            {
                pauseMainPanelCanvasGroup = mainPanel.AddComponent<CanvasGroup>();
            }

            mainPanel.SetActive(true);
            pauseMainPanelFadeCoroutine = StartCoroutine(FadePauseMainPanelIn());
            SyncPauseBannerWithMainPanel();
        }

        /// <summary>
        /// Raises alpha linearly on unscaled time, so it still runs when the game is paused by
        /// timeScale. The panel cannot be clicked until the fade ends. For example, with
        /// pauseFadeDuration 0.2 and 0.05 s frames, alpha goes 0.25, 0.5, 0.75, 1.
        /// </summary>
        IEnumerator FadePauseMainPanelIn()
        {
            if (pauseMainPanelCanvasGroup == null)
            {
                Debug.LogError("[InGameUI] Pause main panel CanvasGroup is unavailable.", this);
                pauseMainPanelFadeCoroutine = null;
                yield break;
            }

            pauseMainPanelCanvasGroup.alpha = 0f;
            pauseMainPanelCanvasGroup.interactable = false;
            pauseMainPanelCanvasGroup.blocksRaycasts = false;

            // The 0.01 floor keeps a zero or negative duration from dividing by zero. The fade
            // then simply finishes within a frame.
            float fadeDuration = Mathf.Max(0.01f, pauseFadeDuration);
            float elapsed = 0f;

            while (elapsed < fadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                pauseMainPanelCanvasGroup.alpha = Mathf.Clamp01(elapsed / fadeDuration);
                yield return null;
            }

            pauseMainPanelCanvasGroup.alpha = 1f;
            pauseMainPanelCanvasGroup.interactable = true;
            pauseMainPanelCanvasGroup.blocksRaycasts = true;
            pauseMainPanelFadeCoroutine = null;
        }

        /// <summary>
        /// Stops any running main-panel fade, makes the panel transparent and non-interactive,
        /// deactivates it and hides the banner. The next ShowPauseMainPanel then starts again from
        /// alpha 0.
        /// </summary>
        private void HidePauseMainPanelImmediately()
        {
            if (pauseMainPanelFadeCoroutine != null)
            {
                StopCoroutine(pauseMainPanelFadeCoroutine);
                pauseMainPanelFadeCoroutine = null;
            }

            GameObject mainPanel = pauseMenuBindings != null ? pauseMenuBindings.MainPanel : null;
            if (mainPanel == null)
            {
                return;
            }

            if (pauseMainPanelCanvasGroup == null)
            {
                pauseMainPanelCanvasGroup = mainPanel.GetComponent<CanvasGroup>();
            }

            if (pauseMainPanelCanvasGroup != null)
            {
                pauseMainPanelCanvasGroup.alpha = 0f;
                pauseMainPanelCanvasGroup.interactable = false;
                pauseMainPanelCanvasGroup.blocksRaycasts = false;
            }

            mainPanel.SetActive(false);
            HidePauseBannerAd();
        }
        
        /// <summary>
        /// The fade starts from the current alpha, so hiding part-way through a fade-in fades down
        /// from where it stands instead of jumping to fully visible first.
        /// </summary>
        void HidePauseMenuAnimated()
        {
            HidePauseBannerAd();
            SetPauseBlurEnabled(false);
            
            if (PauseMenuPanel == null) return;
            
            CanvasGroup canvasGroup = PauseMenuPanel.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = PauseMenuPanel.AddComponent<CanvasGroup>();
            }
            
            if (pausePanelFadeCoroutine != null)
            {
                StopCoroutine(pausePanelFadeCoroutine);
            }
            
            pausePanelFadeCoroutine = StartCoroutine(FadeCanvasGroup(canvasGroup, canvasGroup.alpha, 0f, pauseFadeDuration, false));
            
        }

        /// <summary>TDM-style pre-spawn team menu (<see cref="TDMSpawnMenu"/>) is used by TDM, BM, BMNO and BombMode.</summary>
        public static bool CurrentGameTypeUsesTdMSpawnMenu()
        {
            if (GameManager.instance == null || GameManager.instance.CurrentGameType == null)
                return false;
            string load = GameManager.instance.CurrentGameType.GameTypeLoadName;
            return load == "TDM" || load == "BMNO" || load == "BM" || load == "BombMode";
        }

        /// <summary>
        /// Chooses the pre-spawn menu. The checks run in a set order: the special-mode event path,
        /// the Stalker skip, the match-end block, the team-menu gate and the competitive skip.
        /// After them, preview cards and team-pick state are reset and one menu is activated.
        /// </summary>
        public void ShowSpawnMenu()
        {
            Debug.Log(">>> ShowSpawnMenu called");

            // In this mode both menus are hidden and the "ShowSpawnMenu" event is raised for its
            // listeners instead of showing a menu.
            if (GameManager.instance != null && GameManager.instance.IsNew2027GameMode())
            {
                TDMSpawnMenu?.SetActive(false);
                DMSpawnMenu?.SetActive(false);
                EventManager.TriggerEvent("ShowSpawnMenu");
                Debug.Log(">>> New2027 — spawning automatically on the role's team");
                return;
            }

            // Stalker replaces DM with team-balance + class selection in SGModeController.
            // Skip the generic TDM/BM pre-spawn menu so broadcast team is not ignored.
            if (GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive())
            {
                if (TDMSpawnMenu != null)
                {
                    TDMSpawnMenu.SetActive(false);
                }

                if (DMSpawnMenu != null)
                {
                    DMSpawnMenu.SetActive(false);
                }

                Debug.Log(">>> SG — skipping team spawn menu");
                return;
            }

            // Once match-end UI blocks spawning, both spawn menus are suppressed through
            // SuppressSpawnMenusForMatchEnd rather than just left alone.
            if (GameManager.IsMatchEndUiBlockingSpawn())
            {
                SuppressSpawnMenusForMatchEnd();
                return;
            }

            if (!GameManager.ShouldShowTeamSpawnMenu())
            {
                if (TDMSpawnMenu != null)
                {
                    TDMSpawnMenu.SetActive(false);
                }
                return;
            }

            // Не вмешиваться в competitive flow
            if (IsCompetitiveMatchmakingRoom())
            {
                Debug.Log(">>> Competitive MM — skipping InGameUI.ShowSpawnMenu");
                return;
            }

            RefreshAllPlayerPreviewCards();
            
            if (ServerInfoPanel != null)
            {
                ServerInfoPanel.SetActive(false);
            }
            
            PrepareUiForTeamSelection();
            ResetSpawnTeamPickState();
            
            if (CurrentGameTypeUsesTdMSpawnMenu())
            {
                Debug.Log(">>> TDM-style spawn menu (TDM / BM / BMNO)");
                if (TDMSpawnMenu != null)
                {
                    TDMSpawnMenu.SetActive(true);
                }

                if (DMSpawnMenu != null)
                {
                    DMSpawnMenu.SetActive(false);
                }

                // TDM uses the TDM-style menu without the extra initialization. BM, BMNO and
                // BombMode run InitializeTDMSpawnMenu after it is shown.
                if (GameManager.instance.CurrentGameType.GameTypeLoadName != "TDM")
                {
                    InitializeTDMSpawnMenu();
                }
            }
            else if (GameManager.instance.CurrentGameType.GameTypeLoadName == "DM")
            {
                Debug.Log(">>> DM spawn menu detected");
                DMSpawnMenu.SetActive(true);
                TDMSpawnMenu.SetActive(false);
            }
        }
        
        /// <summary>
        /// Shows the spawn menu after a delay and re-checks every blocking condition after each
        /// wait, since the match state can change meanwhile. The handle is cleared in the part that
        /// runs at once inside StartCoroutine, before StartSpawnMenuDelayedCoroutine stores the new
        /// handle.
        /// </summary>
        IEnumerator ShowSpawnMenuDelayed()
        {
            _spawnMenuDelayedCoroutine = null;

            if (GameManager.IsMatchEndUiBlockingSpawn())
            {
                yield break;
            }

            if (GameManager.instance != null && GameManager.instance.IsNew2027GameMode())
            {
                TDMSpawnMenu?.SetActive(false);
                DMSpawnMenu?.SetActive(false);
                EventManager.TriggerEvent("ShowSpawnMenu");
                yield break;
            }

            if (IsCompetitiveMatchmakingRoom())
            {
                yield break;
            }

            // Mobile waits an extra 0.5 s before the first state check.
            if (Application.isMobilePlatform)
            {
                yield return new WaitForSeconds(0.5f);
            }

            if (GameManager.IsMatchEndUiBlockingSpawn())
            {
                yield break;
            }

            // A player who is already alive and on a team has spawned, so no menu is needed.
            if (GameManager.instance != null && GameManager.instance.IsAlive && GameManager.instance.HasTeam)
            {
                Debug.Log("[ShowSpawnMenuDelayed] ✅ Игрок уже спавнился - корутина не запускается");
                yield break;
            }

            if (PlayerHUDPanel != null)
            {
                PlayerHUDPanel.SetActive(false);
            }

            if (IsCompetitiveMatchmakingRoom())
            {
                Debug.Log("[ShowSpawnMenuDelayed] ❌ Competitive MM — спавн меню скрыто");
                if (TDMSpawnMenu != null)
                {
                    TDMSpawnMenu.SetActive(false);
                }
                if (DMSpawnMenu != null)
                {
                    DMSpawnMenu.SetActive(false);
                }
                yield break;
            }

            // Both menus are hidden during the wait so neither shows before the final checks.
            if (TDMSpawnMenu != null)
            {
                TDMSpawnMenu.SetActive(false);
            }
            if (DMSpawnMenu != null)
            {
                DMSpawnMenu.SetActive(false);
            }
            
            yield return new WaitForSeconds(WEAPON_HUD_UPDATE_INTERVAL);

            // После ожидания competitive MM мог включить spectator-HUD — финально проверяем.
            if (IsCompetitiveMatchmakingRoom())
            {
                Debug.Log("[ShowSpawnMenuDelayed] ❌ Competitive MM перед активацией — меню не показываем");
                yield break;
            }

            if (GameManager.IsMatchEndUiBlockingSpawn())
            {
                yield break;
            }

            if (GameManager.instance != null && GameManager.instance.IsAlive && GameManager.instance.HasTeam)
            {
                Debug.Log("[ShowSpawnMenuDelayed] Игрок уже жив перед активацией — меню не показываю");
                yield break;
            }

            // The chosen menu gets sorting order 100 so it draws above other canvases. The
            // TDM-style menu also has its CanvasGroup forced opaque and clickable, in case an
            // earlier fade left it hidden.
            if (GameManager.instance != null && GameManager.instance.CurrentGameType != null)
            {
                if (CurrentGameTypeUsesTdMSpawnMenu())
                {
                    if (TDMSpawnMenu != null)
                    {
                        TDMSpawnMenu.SetActive(true);
                        if (DMSpawnMenu != null)
                        {
                            DMSpawnMenu.SetActive(false);
                        }
                        
                        Canvas canvas = TDMSpawnMenu.GetComponent<Canvas>();
                        if (canvas != null)
                        {
                            canvas.sortingOrder = 100;
                        }
                        
                        CanvasGroup canvasGroup = TDMSpawnMenu.GetComponent<CanvasGroup>();
                        if (canvasGroup == null)
                        {
                            canvasGroup = TDMSpawnMenu.AddComponent<CanvasGroup>();
                        }
                        canvasGroup.alpha = 1f;
                        canvasGroup.interactable = true;
                        canvasGroup.blocksRaycasts = true;
                        
                        if (GameManager.instance.CurrentGameType.GameTypeLoadName != "TDM")
                        {
                            InitializeTDMSpawnMenu();
                        }
                    }
                }
                else if (GameManager.instance.CurrentGameType.GameTypeLoadName == "DM")
                {
                    if (DMSpawnMenu != null)
                    {
                        DMSpawnMenu.SetActive(true);
                        Canvas canvas = DMSpawnMenu.GetComponent<Canvas>();
                        if (canvas != null)
                        {
                            canvas.sortingOrder = 100;
                        }
                    }
                }
            }
            
            // After another 0.5 s the coroutine checks that a menu really became active. If none
            // did and neither the team-menu gate nor the match-end block stops it, it restarts
            // itself, and it keeps doing so until a menu activates or a gate closes.
            yield return new WaitForSeconds(0.5f);

            if (GameManager.instance != null && !GameManager.ShouldShowTeamSpawnMenu())
                yield break;

            bool tdmInactive = TDMSpawnMenu == null || !TDMSpawnMenu.activeSelf;
            bool dmInactive = DMSpawnMenu == null || !DMSpawnMenu.activeSelf;
            
            if (tdmInactive && dmInactive && !GameManager.IsMatchEndUiBlockingSpawn())
            {
                Debug.LogWarning("Spawn menu activation failed, retrying...");
                StartSpawnMenuDelayedCoroutine();
            }
        }

        /// <summary>
        /// Stops any running instance first, so at most one delayed spawn-menu coroutine is active
        /// through this entry point.
        /// </summary>
        private void StartSpawnMenuDelayedCoroutine()
        {
            if (GameManager.IsMatchEndUiBlockingSpawn())
            {
                return;
            }

            StopSpawnMenuDelayedCoroutine();
            _spawnMenuDelayedCoroutine = StartCoroutine(ShowSpawnMenuDelayed());
        }

        /// <summary>
        /// Rebuilds both team lists. Child 0 of each container is a template that is deactivated
        /// and kept, and all later children are destroyed and spawned again. The CT container and
        /// text show the blue team, and the T side shows the red team.
        /// </summary>
        public void UpdateTDMScoreBoardRemake()
        {
            if (TDMScoreBoard_Remake == null)
            {
                Debug.LogWarning("[InGameUI] ❌ TDMScoreBoard_Remake не привязана!");
                return;
            }

            if (TDMScoreBoard_CT_Container == null || TDMScoreBoard_T_Container == null)
            {
                Debug.LogWarning("[InGameUI] ❌ Контейнеры для команд не привязаны!");
                return;
            }

            // Team membership and local stats are refreshed before any card is built, so the cards
            // read current data.
            MultiplayerTeams.UpdateTeams();
            ScoreboardPlayerStats.SyncLocalPlayerStats();
        
            if (TDMScoreBoardRegionText != null)
            {
                TDMScoreBoardRegionText.text = GameLocalization.Translate("Россия");
            }
        
            if (TDMScoreBoardMapModeText != null)
            {
                // The label is "scene name | mode". It uses the game type's full name first, then
                // the display name looked up from its load name, then a fixed placeholder.
                string mapName = SceneManager.GetActiveScene().name;
                string modeName = "";
            
                if (GameManager.instance != null && GameManager.instance.CurrentGameType != null)
                {
                    modeName = GameManager.instance.CurrentGameType.GameTypeFullName;
                    if (string.IsNullOrEmpty(modeName))
                    {
                        modeName = GameManager.instance.GetDisplayNameForGameType(GameManager.instance.CurrentGameType.GameTypeLoadName);
                    }
                }
            
                if (string.IsNullOrEmpty(modeName)) modeName = "Режим";
                TDMScoreBoardMapModeText.text = mapName + " | " + modeName;
            }

            GameObject templateCT = TDMScoreBoard_CT_Container.childCount > 0 ? TDMScoreBoard_CT_Container.GetChild(0).gameObject : null;
            GameObject templateT = TDMScoreBoard_T_Container.childCount > 0 ? TDMScoreBoard_T_Container.GetChild(0).gameObject : null;

            // Without a template in both containers the method returns before clearing, so the old
            // cards stay as they were.
            if (templateCT == null || templateT == null)
            {
                return;
            }

            templateCT.SetActive(false);
            templateT.SetActive(false);

            // The loop runs backwards and stops at index 1, which keeps the template at index 0.
            // Unity's Destroy takes effect at the end of the frame, so these children still count
            // in childCount until then.
            for (int i = TDMScoreBoard_CT_Container.childCount - 1; i >= 1; i--)
            {
                Destroy(TDMScoreBoard_CT_Container.GetChild(i).gameObject);
            }
            for (int i = TDMScoreBoard_T_Container.childCount - 1; i >= 1; i--)
            {
                Destroy(TDMScoreBoard_T_Container.GetChild(i).gameObject);
            }
        
            int redScore = MultiplayerTeams.Team.red.GetTeamScore();
            int blueScore = MultiplayerTeams.Team.blue.GetTeamScore();
        
            if (TDMScoreBoardTeamCTText != null) TDMScoreBoardTeamCTText.text = blueScore.ToString();
            if (TDMScoreBoardTeamTText != null) TDMScoreBoardTeamTText.text = redScore.ToString();
        
            // Cards are spawned from the red template in the order that SortScoreboardPlayers
            // returns.
            List<MultiplayerPlayer> redPlayers = SortScoreboardPlayers(CollectScoreboardTeam(MultiplayerTeams.Team.red));
            for (int i = 0; i < redPlayers.Count; i++)
            {
                MultiplayerPlayer player = redPlayers[i];
                SpawnPlayerCardInScoreboard(player, MultiplayerTeams.Team.red, templateT);
            }
        
            List<MultiplayerPlayer> bluePlayers = SortScoreboardPlayers(CollectScoreboardTeam(MultiplayerTeams.Team.blue));
            for (int i = 0; i < bluePlayers.Count; i++)
            {
                MultiplayerPlayer player = bluePlayers[i];
                SpawnPlayerCardInScoreboard(player, MultiplayerTeams.Team.blue, templateCT);
            }

            // The MVP highlight runs after spawning because it reads the BoundUserId of the new
            // cards.
            ApplyEndGameMvpHighlightToScoreboard();
            EnsureTDMScoreboardAboveControls();
        }

        /// <summary>
        /// Обновляет K/D/G без пересборки карточек.
        /// </summary>
        public void RefreshTDMScoreboardStatsOnly()
        {
            if (TDMScoreBoard_Remake == null || !TDMScoreBoard_Remake.activeSelf)
            {
                return;
            }

            MultiplayerTeams.UpdateTeams();
            ScoreboardPlayerStats.SyncLocalPlayerStats();

            int redScore = MultiplayerTeams.Team.red.GetTeamScore();
            int blueScore = MultiplayerTeams.Team.blue.GetTeamScore();
            if (TDMScoreBoardTeamCTText != null)
            {
                TDMScoreBoardTeamCTText.text = blueScore.ToString();
            }

            if (TDMScoreBoardTeamTText != null)
            {
                TDMScoreBoardTeamTText.text = redScore.ToString();
            }

            RefreshScoreboardContainerStats(TDMScoreBoard_CT_Container);
            RefreshScoreboardContainerStats(TDMScoreBoard_T_Container);
            ApplyEndGameMvpHighlightToScoreboard();
        }

        /// <summary>
        /// Index 0 is the template and is skipped, as is any child without an EndGamePlayerCard.
        /// </summary>
        private static void RefreshScoreboardContainerStats(Transform container)
        {
            if (container == null)
            {
                return;
            }

            for (int i = 1; i < container.childCount; i++)
            {
                EndGamePlayerCard card = container.GetChild(i).GetComponent<EndGamePlayerCard>();
                card?.RefreshScoreboardExtrasFromBinding();
            }
        }
        
        /// <summary>
        /// An MVP id of zero or less means no MVP has been set, so no card is highlighted.
        /// </summary>
        private void ApplyEndGameMvpHighlightToScoreboard()
        {
            if (_endGameMvpUserId <= 0)
            {
                return;
            }

            HighlightMatchMvpInContainer(TDMScoreBoard_CT_Container);
            HighlightMatchMvpInContainer(TDMScoreBoard_T_Container);
        }

        /// <summary>
        /// Static, so it checks the instance singleton and reads the MVP from there. It highlights
        /// each non-template card whose bound user matches and leaves the other cards unchanged.
        /// </summary>
        private static void HighlightMatchMvpInContainer(Transform container)
        {
            if (container == null)
            {
                return;
            }

            for (int i = 1; i < container.childCount; i++)
            {
                EndGamePlayerCard card = container.GetChild(i).GetComponent<EndGamePlayerCard>();
                if (card != null && instance != null && instance.IsEndGameMatchMvpPlayer(card.BoundUserId))
                {
                    card.ApplyMatchMvpHighlight();
                }
            }
        }
    }
}
