    /*
     * Drives the end-of-match results panel and victory text, the aim button, the flash-grenade
     * white overlay, the public Controls_ entry points, and swipe or hold input on the current
     * weapon icon. The end-game fade ends by unfreezing controls, unlocking the cursor and showing
     * the winner's text. Weapon-icon input goes through HandleWeaponWheelInput, which checks its
     * gates and then sends each frame to the touch or the mouse handler. Both handlers share one
     * press state: isSwipeActive, wheelMenuOpened, grenadeWheelMode, swipeStartPos, swipePressTime
     * and, for touch, currentTouchId. On release, the press becomes a wheel slot through
     * GetWeaponSlotFromSwipe, or a reload or inspect through HandleCurrentWeaponAction.
     */
    using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TallaFen.TS;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>
        /// Shows the end-game panel, hides the timer and score HUD pieces that are assigned, and
        /// starts loading the results data. It then fades the panel in over 0.3 seconds of scaled
        /// Time.deltaTime. _fadeInEndGameCoroutine is cleared on both exit paths, so a null field
        /// means no fade is running.
        /// </summary>
        IEnumerator FadeInEndGamePanel() {
            Debug.Log("[EndGame] FadeInEndGamePanel() coroutine started");
            EndGamePanel.SetActive(true);
            SetPlayerHudVisible(false);
            if (TimerScoreHolder != null)
                SetTimerScoreHolderVisible(false);
            if (TimerHolder != null)
                SetTimerHolderVisible(false);
            if (TimerScorePanel != null)
                SetTimerScorePanelVisible(false);
            // Resolve can return null, and the null-conditional call then skips hiding the
            // bomb-mode score HUD.
            var bmm = BombModeUIController.Resolve();
            bmm?.SuppressMatchScoreHud();
            Debug.Log("[EndGame] EndGamePanel.SetActive(true) called");
            
            // Loading Workflow: Initialize panel data
            Debug.Log("[EndGame] 🚀 Начинаю загрузку данных игроков...");
            // Initialize runs before the fade starts, so player data loads while the panel is
            // still becoming visible.
            if (endGameResultsPanel != null)
            {
                endGameResultsPanel.Initialize();
            }
            else
            {
                Debug.LogError("[EndGame] endGameResultsPanel не назначен в инспекторе!");
            }
            
            // A CanvasGroup is added if missing so the fade has an alpha to drive. blocksRaycasts
            // and interactable are set true at once, so the panel's buttons take input even while
            // it is still transparent.
            CanvasGroup canvasGroup = EndGamePanel.GetComponent<CanvasGroup>();
            if (canvasGroup == null) {
                canvasGroup = EndGamePanel.AddComponent<CanvasGroup>();
            }
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
            canvasGroup.alpha = 0f;

            float duration = 0.3f;
            float elapsed = 0f;
            
            while (elapsed < duration) {
                // If something deactivates the panel mid-fade, the coroutine stops at once. It
                // then skips the control unfreeze, the cursor unlock and the victory text below.
                if (!EndGamePanel.activeInHierarchy) {
                    Debug.LogWarning("[EndGame] FadeInEndGamePanel прерван — EndGamePanel выключили");
                    _fadeInEndGameCoroutine = null;
                    yield break;
                }
                elapsed += Time.deltaTime;
                // Lerp clamps its t. With 0.1-second frames, alpha goes 0.33, 0.67, 1.0, and an
                // overshoot on the last frame still gives 1.
                canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsed / duration);
                yield return null;
            }
            
            // Forces exactly 1, since the loop's final frame is computed from an elapsed value
            // that may not land on the duration.
            canvasGroup.alpha = 1f;
            Debug.Log("[EndGame] ✅ Панель результатов полностью видима");
            _fadeInEndGameCoroutine = null;
            
            // Разблокируем управление и курсор на финальном экране
            if (PlayerInputManager.instance != null)
            {
                // This runs only after an uninterrupted fade, so controls stay frozen while the
                // panel is still appearing.
                PlayerInputManager.instance.FreezePlayerControls = false;
            }
            if (GameManager.instance != null)
            {
                GameManager.instance.SetCursorLock(false);
            }
            
            // Play victory text animation after panel is visible
            MultiplayerTeams.Team localWinner = GetWinnerTeam();
            // Team.none means no winner, so neither the team victory objects nor the text are
            // shown. ShowVictoryText calls ApplyTeamVictoryObjects itself as well.
            if (localWinner != MultiplayerTeams.Team.none) {
                ApplyTeamVictoryObjects(localWinner);
                ShowVictoryText(localWinner);
            }
        }
        
        /// <summary>
        /// Only stores the team in the winnerTeam field and logs it.
        /// </summary>
        public void SetWinnerTeam(MultiplayerTeams.Team team) {
            winnerTeam = team;
            Debug.Log($"[EndGame] Winner team set to: {team}");
        }
        
        /// <summary>
        /// Blue maps to CTVictoryText and red to TVictoryText. Any other team, or a missing text
        /// reference, only logs an error and starts no animation. The parameter hides the
        /// winnerTeam field inside this method.
        /// </summary>
        public void ShowVictoryText(MultiplayerTeams.Team winnerTeam) {
            Debug.Log($"[Victory] ShowVictoryText called for team: {winnerTeam}");
            ApplyTeamVictoryObjects(winnerTeam);
            if (winnerTeam == MultiplayerTeams.Team.blue && CTVictoryText != null) {
                Debug.Log($"[Victory] Showing BLUE team victory text: ПОЗИЦИИ УДЕРЖАНЫ ✓");
                StartCoroutine(AnimateVictoryText(CTVictoryText));
            } 
            else if (winnerTeam == MultiplayerTeams.Team.red && TVictoryText != null) {
                Debug.Log($"[Victory] Showing RED team victory text: ЦЕЛЬ ДОСТИГНУТА ✓");
                StartCoroutine(AnimateVictoryText(TVictoryText));
            }
            else {
                Debug.LogError($"[Victory] Victory text not found or invalid team! winnerTeam={winnerTeam}, CTVictoryText={CTVictoryText}, TVictoryText={TVictoryText}");
            }
        }
        
        /// <summary>
        /// Runs for one second of scaled time. Alpha rises linearly from 0 to 1, while scale
        /// follows 0.7 + 0.3 × sin(πt): it starts at 0.7, peaks at 1.0 halfway and falls back
        /// toward 0.7. The final lines then snap it to 1.
        /// </summary>
        IEnumerator AnimateVictoryText(Text victoryText) {
            Debug.Log($"[Victory] AnimateVictoryText started for: {victoryText.name}");
            
            // Активируем GameObject
            victoryText.gameObject.SetActive(true);
            Debug.Log($"[Victory] Activated GameObject: {victoryText.gameObject.name}");
            
            // Получаем CanvasGroup и RectTransform
            CanvasGroup canvasGroup = victoryText.GetComponent<CanvasGroup>();
            if (canvasGroup == null) {
                canvasGroup = victoryText.gameObject.AddComponent<CanvasGroup>();
                Debug.Log($"[Victory] Added CanvasGroup");
            }
            
            // Text is a UI graphic, so a RectTransform is normally already present. The
            // AddComponent branch only covers the case where GetComponent finds none.
            RectTransform rectTransform = victoryText.GetComponent<RectTransform>();
            if (rectTransform == null) {
                rectTransform = victoryText.gameObject.AddComponent<RectTransform>();
                Debug.Log($"[Victory] Added RectTransform");
            }
            
            // Устанавливаем начальные значения
            canvasGroup.alpha = 0f;
            // The 0.5 scale is seen only until the first loop frame, which sets the scale to about
            // 0.7.
            Vector3 originalScale = Vector3.one * 0.5f;
            rectTransform.localScale = originalScale;
            
            Debug.Log($"[Victory] Initial values set - alpha: 0, scale: {originalScale}");
            
            // Анимация
            float duration = 1f;
            float elapsed = 0f;
            
            while (elapsed < duration) {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                
                canvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
                // Worked values: at t = 0.25 the scale is 0.7 + 0.3 × 0.707 ≈ 0.91. At t = 0.5 it
                // is 1.0, and at t = 1 it is 0.7 again.
                float scaleAmount = Mathf.Sin(t * Mathf.PI) * 0.3f + 0.7f;
                rectTransform.localScale = Vector3.one * scaleAmount;
                
                yield return null;
            }
            
            // Финальное состояние
            canvasGroup.alpha = 1f;
            // The scale jumps from about 0.7 to 1 on this frame, because the sine curve ends where
            // it began.
            rectTransform.localScale = Vector3.one;
            
            Debug.Log($"[Victory] Victory text animation complete");
        }
        
        /// <summary>
        /// Aim is set true only when the current weapon can aim. Pressing with a non-aiming weapon
        /// leaves the Aim flag untouched.
        /// </summary>
        private void OnAimButtonDown()
        {
            if (PlayerInputManager.instance == null)
            {
                return;
            }
            
            if (PlayerInputManager.instance.CanCurrentWeaponAim())
            {
                PlayerInputManager.instance.Aim = true;
            }
        }
        
        /// <summary>
        /// Release always clears Aim, whatever the weapon, so switching weapons mid-hold cannot
        /// leave aim stuck on.
        /// </summary>
        private void OnAimButtonUp()
        {
            if (PlayerInputManager.instance == null)
            {
                return;
            }
            PlayerInputManager.instance.Aim = false;
        }
        
        /// <summary>
        /// With the controls scene bridge active, the legacy button is hidden and disabled on every
        /// call. Otherwise its visibility follows CanCurrentWeaponAim. The activeSelf comparison
        /// avoids calling SetActive when nothing changed.
        /// </summary>
        private void UpdateAimButtonState()
        {
            if (useControlsSceneBridge)
            {
                DisableLegacyAimButton();
                return;
            }
            if (AimButton == null || PlayerInputManager.instance == null)
            {
                return;
            }
            
            bool shouldBeActive = PlayerInputManager.instance.CanCurrentWeaponAim();
            if (AimButton.gameObject.activeSelf != shouldBeActive)
            {
                AimButton.gameObject.SetActive(shouldBeActive);
            }
        }

        /// <summary>
        /// Besides deactivating the legacy button, this zeroes its CanvasGroup alpha, turns off
        /// raycast blocking and interactivity, and disables its FixedButton. The button then stays
        /// invisible and inert even if something reactivates the GameObject. Each property is
        /// written only when it differs from the target value.
        /// </summary>
        private void DisableLegacyAimButton()
        {
            if (AimButton == null)
            {
                return;
            }

            if (AimButton.gameObject.activeSelf)
            {
                AimButton.gameObject.SetActive(false);
            }
            // The CanvasGroup and FixedButton are looked up again only when the AimButton
            // reference changes, so repeated calls avoid GetComponent. A reassigned button gets a
            // fresh cache.
            if (cachedLegacyAimButton != AimButton)
            {
                cachedLegacyAimButton = AimButton;
                cachedLegacyAimCanvasGroup = AimButton.GetComponent<CanvasGroup>();
                if (cachedLegacyAimCanvasGroup == null)
                {
                    cachedLegacyAimCanvasGroup = AimButton.gameObject.AddComponent<CanvasGroup>();
                }
                // FixedButton may be absent, so it is null-checked before being disabled below.
                cachedLegacyAimFixedButton = AimButton.GetComponent<FixedButton>();
            }
            if (AimButton.interactable)
            {
                AimButton.interactable = false;
            }
            if (cachedLegacyAimCanvasGroup.alpha != 0f)
            {
                cachedLegacyAimCanvasGroup.alpha = 0f;
            }
            if (cachedLegacyAimCanvasGroup.blocksRaycasts)
            {
                cachedLegacyAimCanvasGroup.blocksRaycasts = false;
            }
            if (cachedLegacyAimCanvasGroup.interactable)
            {
                cachedLegacyAimCanvasGroup.interactable = false;
            }
            if (cachedLegacyAimFixedButton != null && cachedLegacyAimFixedButton.enabled)
            {
                cachedLegacyAimFixedButton.enabled = false;
            }
        }

        /// <summary>
        /// The three reticle methods delegate to the panel from ResolvePlayerHUDPanel. Without a
        /// panel, show and hide do nothing and IsAimingReticleActive returns false.
        /// </summary>
        public void ShowAimingReticle()
        {
            var panel = ResolvePlayerHUDPanel();
            if (panel != null)
            {
                panel.ShowAimingReticle();
            }
        }

        public void HideAimingReticle()
        {
            var panel = ResolvePlayerHUDPanel();
            if (panel != null)
            {
                panel.HideAimingReticle();
            }
        }
        
        public bool IsAimingReticleActive()
        {
            var panel = ResolvePlayerHUDPanel();
            return panel != null && panel.IsAimingReticleActive();
        }
        
        /// <summary>
        /// Получить кэшированную ссылку на PlayerStats локального игрока
        /// </summary>
        private PlayerStats GetCachedLocalPlayerStats()
        {
            // Обновляем кэш раз в 0.5 секунды
            if (Time.time - lastLocalPlayerStatsCacheTime >= 0.5f || cachedLocalPlayerStats == null)
            {
                // Reached when 0.5 seconds have passed since the last lookup or the cache is null.
                // For example, a lookup at t = 10.0 is reused at 10.3 and redone at 10.5. Because
                // a null cache always forces a lookup, a missing local player is searched for on
                // every call.
                lastLocalPlayerStatsCacheTime = Time.time;
                
                // The local player's TagObject is expected to be its GameObject. If it is absent
                // or another type, the cache is cleared and null is returned.
                if (MultiplayerNetwork.player?.TagObject == null)
                {
                    cachedLocalPlayerStats = null;
                    return null;
                }
                
                GameObject localPlayerObj = MultiplayerNetwork.player.TagObject as GameObject;
                if (localPlayerObj == null)
                {
                    cachedLocalPlayerStats = null;
                    return null;
                }
                
                // GetComponent can yield null here, and the next call will then retry at once
                // because the cache is null.
                cachedLocalPlayerStats = localPlayerObj.GetComponent<PlayerStats>();
            }
            
            return cachedLocalPlayerStats;
        }


        #region Grenade Switch System

        /// <summary>Тап по текущей гранате — показать только оружейное колесо.</summary>
        private void OnGrenadeButtonClicked() {
            // Both the private tap handler and Controls_GrenadeQuickTap end in
            // OnGrenadeIconQuickTap, so the legacy button and the controls bridge behave the same.
            OnGrenadeIconQuickTap();
        }

        public void Controls_GrenadeQuickTap()
        {
            OnGrenadeButtonClicked();
        }

        /// <summary>
        /// Полноэкранный белый blend от гранаты Flash (Unscaled).
        /// </summary>
        private void EnsureFlashBlindOverlayReady(bool hidden)
        {
            // Activates the overlay and turns off raycasting on both the Image and its
            // CanvasGroup, so the full-screen white layer never swallows touches. RGB is always
            // forced to white, but alpha is reset to 0 only when hidden is true.
            if (FlashBlindBlendImage == null)
                return;
            if (!FlashBlindBlendImage.gameObject.activeSelf)
                FlashBlindBlendImage.gameObject.SetActive(true);
            FlashBlindBlendImage.raycastTarget = false;
            CanvasGroup cg = FlashBlindBlendImage.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = FlashBlindBlendImage.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;
            Color c = FlashBlindBlendImage.color;
            c.r = 1f;
            c.g = 1f;
            c.b = 1f;
            if (hidden)
                c.a = 0f;
            FlashBlindBlendImage.color = c;
        }

        /// <summary>Ослепление только если атакующий не dev-god (Str-19).</summary>
        public void ShowFlashBlindEffect(float peakAlpha, float duration, int attackerAdminLevel = 0)
        {
            // The DevModMenu check runs first, so when it returns false no overlay change or
            // coroutine happens at all.
            if (!DevModMenu.CanDevHazardAffectLocal(attackerAdminLevel))
                return;
            if (FlashBlindBlendImage == null)
                return;
            // Peak alpha is at least 0.88, otherwise the input times 1.12, capped at 1. For
            // example, 0.5 gives 0.88, 0.85 gives 0.952, and 0.95 gives 1.064, clamped to 1.
            peakAlpha = Mathf.Clamp01(Mathf.Max(0.88f, peakAlpha * 1.12f));
            // Duration is clamped between LONG_PRESS_DURATION and 8 seconds, so a request of 12
            // seconds runs for 8.
            duration = Mathf.Min(8f, Mathf.Max(LONG_PRESS_DURATION, duration));
            EnsureFlashBlindOverlayReady(true);
            // Moving the overlay to the last sibling makes it draw over every other child of its
            // parent.
            FlashBlindBlendImage.transform.SetAsLastSibling();
            // Any running flash is stopped first, so a new flash replaces the old fade instead of
            // two coroutines writing alpha at once.
            if (_flashBlindRoutine != null)
                StopCoroutine(_flashBlindRoutine);
            _flashBlindRoutine = StartCoroutine(FlashBlindFadeRoutine(peakAlpha, duration));
        }

        /// <summary>
        /// Holds the overlay at full peak alpha for one frame, then fades it with unscaled time, so
        /// pausing or a zero timeScale does not freeze the whiteout.
        /// </summary>
        private IEnumerator FlashBlindFadeRoutine(float peakAlpha, float duration)
        {
            EnsureFlashBlindOverlayReady(true);
            FlashBlindBlendImage.transform.SetAsLastSibling();
            Color o = FlashBlindBlendImage.color;
            o.r = o.g = o.b = 1f;
            o.a = peakAlpha;
            FlashBlindBlendImage.color = o;
            yield return null;
            // Keeps the fade at least 0.15 seconds long, so a very small duration still produces a
            // visible fade.
            float fadeOut = Mathf.Max(0.15f, duration);
            float t = 0f;
            while (t < fadeOut)
            {
                t += Time.unscaledDeltaTime;
                // The 0.65 exponent makes alpha drop quickly at first and linger toward the end.
                // At a quarter of the fade, u ≈ 0.59. At half, u ≈ 0.36.
                float u = 1f - Mathf.Pow(t / fadeOut, 0.65f);
                Color c = FlashBlindBlendImage.color;
                c.a = peakAlpha * u;
                FlashBlindBlendImage.color = c;
                yield return null;
            }
            // Alpha is set to exactly 0 after the loop, whatever the last frame's step computed.
            Color f = FlashBlindBlendImage.color;
            f.a = 0f;
            FlashBlindBlendImage.color = f;
            // Clearing the handle tells ShowFlashBlindEffect that no flash routine is running.
            _flashBlindRoutine = null;
        }

        #endregion

        #region Shop Button System

        /// <summary>
        /// Opens the shop through its singleton. With no instance in the scene, it only logs a
        /// warning.
        /// </summary>
        private void OnShopOpenButtonClicked()
        {
            if (ShopMenu.instance != null)
            {
                ShopMenu.instance.OpenShop();
            }
            else
            {
                Debug.LogWarning("[InGameUI] ShopMenu.instance не найден!");
            }
        }

        /// <summary>
        /// This and the other Controls_ methods are public entry points for the controls bridge.
        /// Each one sends its call to the same handler the legacy HUD uses.
        /// </summary>
        public void Controls_OpenShop()
        {
            OnShopOpenButtonClicked();
        }

        public void Controls_OpenChat()
        {
            OpenChatInput();
        }

        public void Controls_CloseChat()
        {
            CloseChatPanel();
        }

        public void Controls_SendChat()
        {
            SendChatMessage();
        }

        public void Controls_SelectGlobalChat()
        {
            SwitchChatChannel(ChatChannel.Global);
        }

        public void Controls_SelectTeamChat()
        {
            SwitchChatChannel(ChatChannel.Team);
        }

        public void Controls_PickupNearest()
        {
            // The null-conditional makes a pickup request a no-op when no WeaponDropManager
            // instance exists.
            WeaponDropManager.Instance?.TryPickupNearestMobile();
        }

        public void Controls_DropCurrent()
        {
            WeaponDropManager.RequestDropCurrentEquippedMobile();
        }

        public void Controls_InspectOrReload()
        {
            HandleCurrentWeaponAction();
        }

        public void Controls_TogglePause()
        {
            TogglePauseFromButton();
        }

        /// <summary>
        /// Sets the input manager's scoreboard flag, the UI scoreboard and the TDM scoreboard
        /// together. The TDM lookup is redone whenever the cached instance is null, so in a scene
        /// without TDM, FindAnyObjectByType runs on every call.
        /// </summary>
        public void Controls_SetScoreboardVisible(bool visible)
        {
            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.Scoreboard = visible;
            }
            if (!tdmInstanceSearched || cachedTDMInstance == null)
            {
                cachedTDMInstance = FindAnyObjectByType<TDM>();
                tdmInstanceSearched = true;
            }
            ToggleScoreboardUI(visible);
            if (cachedTDMInstance != null)
            {
                if (visible) cachedTDMInstance.ShowScoreBoard();
                else cachedTDMInstance.HideScoreBoard();
            }
        }

        /// <summary>
        /// Only sets Jump to true. This method never sets it back to false.
        /// </summary>
        public void Controls_Jump()
        {
            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.Jump = true;
            }
        }

        public void Controls_AimDown()
        {
            OnAimButtonDown();
        }

        public void Controls_AimUp()
        {
            OnAimButtonUp();
        }

        /// <summary>
        /// Loads the scene at build index 0 after leaving the network room.
        /// </summary>
        public void OnLeftRoom()
        {
            Debug.Log("[CONNECTION] ✅ OnLeftRoom: Успешно вышли из комнаты!");
            // Возвращаемся в главное меню
            Debug.Log("[CONNECTION] 📂 Загружаю главное меню");
            UnityEngine.SceneManagement.SceneManager.LoadScene(0);
        }

        #endregion
        #region Weapon Wheel System

        /// <summary>
        /// Initialize weapon wheel UI on awake
        /// </summary>
        private void InitializeWeaponWheelUI()
        {
            // Hides every slot's selection indicator, so no slot looks highlighted before the
            // first hover. Slots without an indicator are skipped.
            if (weaponWheelSlots == null || weaponWheelSlots.Length == 0)
            {
                return;
            }

            // Hide all weapon slot indicators initially
            for (int i = 0; i < weaponWheelSlots.Length; i++)
            {
                if (weaponWheelSlots[i].selectedIndicator != null)
                {
                    weaponWheelSlots[i].selectedIndicator.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Handle weapon wheel input - both mobile (touch) and PC (mouse swipe)
        /// </summary>
        private void HandleWeaponWheelInput()
        {
            // The gates run in order: spectator HUD, open dev menu, frozen controls, active
            // grenade swipe or dead player, missing icon or wheel. Any one of them skips this
            // frame's input.
            if (IsSpectatorHudActive) return;
            if (DevModMenu.IsMenuOpen) return;
            if (PlayerInputManager.instance != null && PlayerInputManager.instance.FreezePlayerControls) return;
            if (isGrenadeSwipeActive || IsLocalPlayerDead()) return; // Don't handle weapon swipe if grenade swipe is active
            if (CurrentWeaponIcon == null || ChangeWeaponRoll == null) return;

            // Детектим платформу И наличие касаний (для мобильных устройств)
            if (Application.isMobilePlatform || InputSystemCompat.touchCount > 0)
            {
                HandleWeaponWheelTouchInput();
            }
            else
            {
                HandleWeaponWheelMouseInput();
            }
        }

        /// <summary>
        /// Handle mobile touch input for weapon wheel
        /// </summary>
        private void HandleWeaponWheelTouchInput()
        {
            // Если нет касаний, сбрасываем
            if (InputSystemCompat.touchCount == 0)
            {
                // With no touches left, an active swipe is abandoned without selecting anything.
                // The HUD touch block is released, and all wheel state is reset.
                if (isSwipeActive)
                {
                    EndWeaponHudTouchBlock(currentTouchId);
                    isSwipeActive = false;
                    wheelMenuOpened = false;
                    grenadeWheelMode = false;
                    if (ChangeWeaponRoll.activeSelf)
                    {
                        ChangeWeaponRoll.SetActive(false);
                    }
                    currentTouchId = -1;
                }
                return;
            }

            // Отслеживаем касание, которое началось на иконке
            InputSystemCompat.TouchInput? activeTouch = null;

            // A currentTouchId of 0 or more means a finger is being tracked, and -1 means none.
            // The mouse path uses -1 for its HUD block id.
            if (currentTouchId >= 0)
            {
                // Ищем отслеживаемое касание
                for (int i = 0; i < InputSystemCompat.touchCount; i++)
                {
                    if (InputSystemCompat.GetTouch(i).fingerId == currentTouchId)
                    {
                        activeTouch = InputSystemCompat.GetTouch(i);
                        break;
                    }
                }

                // Если отслеживаемого касания больше нет
                if (!activeTouch.HasValue)
                {
                    EndWeaponHudTouchBlock(currentTouchId);
                    isSwipeActive = false;
                    wheelMenuOpened = false;
                    if (ChangeWeaponRoll.activeSelf)
                    {
                        ChangeWeaponRoll.SetActive(false);
                    }
                    currentTouchId = -1;
                    return;
                }
            }
            else
            {
                // Ищем новое касание на иконке
                for (int i = 0; i < InputSystemCompat.touchCount; i++)
                {
                    InputSystemCompat.TouchInput touch = InputSystemCompat.GetTouch(i);
                    // Only a finger in its Began phase can start tracking. The first one inside
                    // the icon's rect wins, and other fingers are ignored until it lifts.
                    if (touch.phase == UnityEngine.TouchPhase.Began)
                    {
                        // Проверяем что касание начинается на иконке оружия
                        Vector2 localPoint;
                        // A null camera is what RectTransformUtility expects for a Screen Space -
                        // Overlay canvas.
                        RectTransformUtility.ScreenPointToLocalPointInRectangle(
                            CurrentWeaponIcon.rectTransform, touch.position, null, out localPoint);

                        if (CurrentWeaponIcon.rectTransform.rect.Contains(localPoint))
                        {
                            activeTouch = touch;
                            currentTouchId = touch.fingerId;
                            BeginWeaponHudTouchBlock(currentTouchId);
                            break;
                        }
                    }
                }
            }

            // Если нет активного касания - выходим
            if (!activeTouch.HasValue) return;

            InputSystemCompat.TouchInput touch2 = activeTouch.Value;

            // Touch Began - запоминаем стартовую позицию и время
            if (touch2.phase == UnityEngine.TouchPhase.Began)
            {
                // A finger found this frame is still in Began, so this block records its start
                // position and time on the same frame. It also clears any grenade-swipe state.
                swipeStartPos = touch2.position;
                swipePressTime = Time.time; // Запоминаем время начала (для обнаружения зажима)
                isSwipeActive = true;
                wheelMenuOpened = false;
                isGrenadeSwipeActive = false;
                grenadeWheelMenuOpened = false;
                grenadeWheelMode = false;
                Debug.Log($"[WeaponWheel] 📌 Касание начато на иконке оружия (fingerId={currentTouchId})");
            }

            if (isSwipeActive)
            {
                // Touch Moved or Stationary - обработка движения
                if (touch2.phase == UnityEngine.TouchPhase.Moved || touch2.phase == UnityEngine.TouchPhase.Stationary)
                {
                    float touchPressDuration = Time.time - swipePressTime;
                    Vector2 swipeDelta = touch2.position - swipeStartPos;
                    float distance = swipeDelta.magnitude;
                    
                    // Открываем меню ТОЛЬКО если:
                    // 1. Прошло >0.4 секунды (чтобы отличить клик от зажима)
                    // 2. Еще не открыто
                    // 3. И свайп не очень быстрый (<50px)
                    // Это обеспечивает плавный переход: сначала свайп (~50px), потом меню при задержке
                    
                    if (!wheelMenuOpened && distance >= MIN_SWIPE_DISTANCE)
                    {
                        // Быстрый свайп - пропускаем открытие меню, готовим к переключению
                        Debug.Log($"[WeaponWheel] ⚡ Быстрый свайп обнаружен ({distance:F0}px), переключение сразу!");
                    }
                    else if (touchPressDuration >= LONG_PRESS_DURATION && !wheelMenuOpened)
                    {
                        grenadeWheelMode = false;
                        ChangeWeaponRoll.SetActive(true);
                        UpdateWeaponWheelDisplay();
                        StartCoroutine(AnimateWheelAppear());
                        wheelMenuOpened = true;
                        Debug.Log($"[WeaponWheel] 🎯 Зажим обнаружен (>0.4s), меню открыто");
                    }

                    // Обновляем подсветку слота при движении если меню открыто ИЛИ если есть значительный свайп
                    if (wheelMenuOpened || distance >= 25f)
                    {
                        int hoveredSlot = GetWeaponSlotFromSwipe(swipeDelta);
                        UpdateWeaponWheelHover(hoveredSlot);
                    }
                }
            }

            // Touch Ended или Canceled - выполняем переключение
            if (touch2.phase == UnityEngine.TouchPhase.Ended || touch2.phase == UnityEngine.TouchPhase.Canceled)
            {
                if (isSwipeActive)
                {
                    Vector2 swipeDelta = touch2.position - swipeStartPos;
                    float distance = swipeDelta.magnitude;
                    float touchDuration = Time.time - swipePressTime;
                    Debug.Log($"[WeaponWheel] 🔚 Касание завершено: distance={distance:F0}px, time={touchDuration:F2}s, menuOpened={wheelMenuOpened}");

                    // Свайп - переключаем оружие
                    if (distance >= MIN_SWIPE_DISTANCE)
                    {
                        int selectedSlot = GetWeaponSlotFromSwipe(swipeDelta);
                        if (selectedSlot >= 0)
                        {
                            Debug.Log($"[WeaponWheel] ✅ Переключение на слот {selectedSlot}");
                            SelectWeaponFromWheel(selectedSlot);
                        }
                    }
                    // Короткий тап без свайпа - действие с оружием
                    else if (distance < MIN_SWIPE_DISTANCE && touchDuration < LONG_PRESS_DURATION)
                    {
                        Debug.Log($"[WeaponWheel] 👆 Простой клик, действие с оружием");
                        HandleCurrentWeaponAction();
                    }
                    // Зажим без движения - ничего не делаем (меню закроется)
                    else if (wheelMenuOpened && distance < MIN_SWIPE_DISTANCE)
                    {
                        Debug.Log($"[WeaponWheel] 🔒 Зажим без свайпа, меню только закрывается");
                    }

                    // Скрываем колесо
                    if (ChangeWeaponRoll.activeSelf)
                    {
                        ChangeWeaponRoll.SetActive(false);
                    }
                    // Cleanup always runs after a tracked release: the HUD touch block for this
                    // finger is ended and the tracked id returns to -1, so a new touch can be
                    // picked up.
                    EndWeaponHudTouchBlock(currentTouchId);
                    isSwipeActive = false;
                    wheelMenuOpened = false;
                    grenadeWheelMode = false;
                    swipePressTime = 0f;
                    currentTouchId = -1; // Reset tracked touch ID
                }
            }
        }

        /// <summary>
        /// Handle PC mouse input for weapon wheel
        /// </summary>
        private void HandleWeaponWheelMouseInput()
        {
            // Начало свайпа на иконке оружия
            if (PlayerInputManager.PcMouseButtonDown(0))
            {
                Vector2 localPoint;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    CurrentWeaponIcon.rectTransform, (Vector2)PlayerInputManager.PcMousePosition, null, out localPoint);

                if (CurrentWeaponIcon.rectTransform.rect.Contains(localPoint))
                {
                    BeginWeaponHudTouchBlock(-1);
                    swipeStartPos = (Vector2)PlayerInputManager.PcMousePosition;
                    swipePressTime = Time.time;
                    isSwipeActive = true;
                    wheelMenuOpened = false;
                    isGrenadeSwipeActive = false;
                    grenadeWheelMenuOpened = false;
                    grenadeWheelMode = false;
                }
            }

            // Track swipe progress and show wheel UI during swipe
            if (isSwipeActive && !wheelMenuOpened)
            {
                float swipeDuration = Time.time - swipePressTime;
                // Holding LONG_PRESS_DURATION without releasing opens the wheel. The activeSelf
                // check keeps it from being reopened while visible.
                if (swipeDuration >= LONG_PRESS_DURATION && !ChangeWeaponRoll.activeSelf)
                {
                    grenadeWheelMode = false;
                    ChangeWeaponRoll.SetActive(true);
                    UpdateWeaponWheelDisplay();
                    StartCoroutine(AnimateWheelAppear());
                    wheelMenuOpened = true;
                }
            }

            // Update weapon selection direction during swipe
            if (isSwipeActive && wheelMenuOpened && ChangeWeaponRoll.activeSelf)
            {
                Vector2 swipeDelta = (Vector2)PlayerInputManager.PcMousePosition - swipeStartPos;
                int hoveredSlot = GetWeaponSlotFromSwipe(swipeDelta);
                UpdateWeaponWheelHover(hoveredSlot);
            }

            // End swipe and check for weapon selection
            if (PlayerInputManager.PcMouseButtonUp(0) && isSwipeActive)
            {
                Vector2 swipeDelta = (Vector2)PlayerInputManager.PcMousePosition - swipeStartPos;
                float distance = swipeDelta.magnitude;

                // If swipe menu is open, user performed swipe - select weapon
                if (wheelMenuOpened && distance >= MIN_SWIPE_DISTANCE && ChangeWeaponRoll.activeSelf)
                {
                    int selectedSlot = GetWeaponSlotFromSwipe(swipeDelta);
                    if (selectedSlot >= 0)
                    {
                        SelectWeaponFromWheel(selectedSlot);
                    }
                }
                // If swipe was far but menu was NOT opened - still allow weapon selection
                else if (!wheelMenuOpened && distance >= MIN_SWIPE_DISTANCE)
                {
                    int selectedSlot = GetWeaponSlotFromSwipe(swipeDelta);
                    if (selectedSlot >= 0)
                    {
                        SelectWeaponFromWheel(selectedSlot);
                    }
                }
                // If tap less than threshold WITHOUT menu - perform action
                else if (!wheelMenuOpened && distance < MIN_SWIPE_DISTANCE)
                {
                    HandleCurrentWeaponAction();
                }

                // Hide menu after interaction
                if (ChangeWeaponRoll.activeSelf)
                {
                    ChangeWeaponRoll.SetActive(false);
                }
                EndWeaponHudTouchBlock(-1);
                isSwipeActive = false;
                wheelMenuOpened = false;
                grenadeWheelMode = false;
                swipePressTime = 0f;
            }
        }

        /// <summary>
        /// Handle tap/click on weapon icon - perform inspect or reload action
        /// </summary>
        private void HandleCurrentWeaponAction()
        {
            // Returns early when there is no weapon manager, no equipped weapon or no PlayerWeapon
            // on it.
            if (PlayerWeaponManager.instance == null || PlayerWeaponManager.instance.CurrentWeapon == null)
            {
                return;
            }

            var currentWeapon = PlayerWeaponManager.instance.CurrentWeapon.GetComponent<TallaFen.TS.Player.PlayerWeapon>();
            if (currentWeapon == null) return;

            // Check if current item is grenade - if so, tap equips firearm instead
            if (GrenadeUtil.IsGrenadeWeapon(currentWeapon))
            {
                if (PlayerWeaponManager.instance != null)
                {
                    PlayerWeaponManager.instance.EquipLastFirearmWeapon();
                }
                return;
            }

            if (currentWeapon.WeaponType1 == TallaFen.TS.Gameplay.WeaponClass.Melee)
            {
                // Ножи всегда инспектируются
                PlayerWeaponManager.instance.InspectWeapon();
                return;
            }
            
            // Если магазин полный - инспектируем
            if (currentWeapon.Ammoleft == currentWeapon.ClipSize)
            {
                PlayerWeaponManager.instance.InspectWeapon();
                return;
            }

            // Иначе перезаряжаем
            PlayerWeaponManager.instance.ReloadWeapon();
        }

        /// <summary>
        /// Determine weapon slot from swipe direction (nearest vector match)
        /// 0=Up (Primary), 1=Left (Pistol), 2=Down (Melee), 3=Right (Grenades)
        /// </summary>
        private int GetWeaponSlotFromSwipe(Vector2 swipeDelta)
        {
            // Определяем какая ось преобладает для выбора слота
            float absX = Mathf.Abs(swipeDelta.x);
            
            // Если вертикальный свайп сильнее - выбираем Primary или Melee
            if (Mathf.Abs(swipeDelta.y) > absX)
            {
                return swipeDelta.y > 0f ? 0 : 2;  // Up=0 (Primary), Down=2 (Melee)
            }

            // Иначе горизонтальный свайп - Pistol или Grenade
            if (swipeDelta.x < 0f) return 1;  // Left (Pistol)
            return 3;  // Right (Grenade)
        }

        /// <summary>
        /// Update visual hover state for weapon wheel slots
        /// </summary>
        private void UpdateWeaponWheelHover(int hoveredSlot)
        {
            if (weaponWheelSlots == null || weaponWheelSlots.Length == 0)
            {
                return;
            }

            // Only the indicator whose index equals hoveredSlot is turned on. Passing -1 or an
            // index past the array turns every indicator off.
            for (int i = 0; i < weaponWheelSlots.Length; i++)
            {
                if (weaponWheelSlots[i].selectedIndicator != null)
                {
                    weaponWheelSlots[i].selectedIndicator.gameObject.SetActive(i == hoveredSlot);
                }
            }
        }

        /// <summary>
        /// Returns the first inventory item whose PlayerWeapon has the requested class, skipping
        /// null entries. It returns null when the manager, the inventory or a match is missing.
        /// </summary>
        private static PlayerWeapon FindWeaponInInventoryByClass(PlayerWeaponManager pwm, WeaponClass wClass)
        {
            if (pwm == null || pwm.PlayerInventory == null) return null;
            foreach (GameObject item in pwm.PlayerInventory)
            {
                if (item == null) continue;
                var w = item.GetComponent<PlayerWeapon>();
                if (w != null && w.WeaponType1 == wClass) return w;
            }
            return null;
        }


        #endregion
    }
}
