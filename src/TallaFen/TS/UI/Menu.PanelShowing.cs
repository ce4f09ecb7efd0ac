/*
 * Drives which menu panel is on screen and how it gets there. Coroutine slides move panels along X
 * using unscaled time. Pause-overlay panels fade in through a CanvasGroup. Show* entry points hide
 * other panels and activate one, and inventory and marketplace calls are forwarded to the
 * inventory controller. Clan membership fields and clan tab switching are also kept here. The
 * methods share state through isAnimating, panelsMaskRect2D, currentPanel, currentTabIndex, the
 * pause-fade fields and the clan fields; each slide ends by clearing isAnimating and disabling the
 * mask, and the clan tab handlers enable the mask before animating.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.InputSystem.UI;
using System;
using TallaFen.TS.Accounts;
using Newtonsoft.Json;
using TMPro;
using SimpleFileBrowser;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Items;

namespace TallaFen.TS.UI
{
public partial class Menu : MonoBehaviour
{
    #region Управление анимированными панелями (Religion, Developers, Information, Links)

    /// <summary>
    /// Profile and inventory controllers are activated before the slide so that profile content,
    /// with its wait overlay, loads while the shared TransitionTo animation runs; after the slide
    /// it resets the weapon stats scroll and does the common end-of-transition cleanup.
    /// </summary>
    private IEnumerator TransitionToWithProfileLoad(GameObject target, GameObject oldPanel)
    {
        ActivateProfileController();
        EnsureInventoryController();
        if (profileController != null)
        {
            profileController.SetContentVisible(true);
            // Started without yielding, so the load runs alongside the slide instead of holding
            // the animation back until the data arrives.
            StartCoroutine(profileController.RunPanelLoadAsync(showWaitOverlay: true));
        }

        // Waits for the slide to finish, so the cleanup below only runs once the new panel is in
        // place.
        yield return StartCoroutine(TransitionTo(target, oldPanel));

        profileController?.ResetWeaponStatsScrollToStart();
        // Same cleanup as every transition here: clear isAnimating and turn off the mask that
        // clipped the moving panels.
        isAnimating = false;
        if (panelsMaskRect2D != null)
        {
            panelsMaskRect2D.enabled = false;
        }

        ClearUiPointerState();
    }

    // Переход к специальной анимированной панели (Religion, Developers и т.д.)
    // Панель выезжает по X слева-направо
    private IEnumerator TransitionToSpecialPanel(GameObject animatedPanel, GameObject mainPanel, GameObject oldPanel)
    {
        // Делаем mainPanel видимым
        mainPanel.SetActive(true);
        if (animatedPanel != null)
        {
            animatedPanel.SetActive(true);
        }

        // Сбрасываем позицию mainPanel
        RectTransform mainRect = mainPanel.GetComponent<RectTransform>();
        if (mainRect != null)
        {
            Vector2 pos = mainRect.anchoredPosition;
            pos.x = 0;
            mainRect.anchoredPosition = pos;
        }

        // Сбрасываем позицию анимированной панели (выезжает слева - фиксированное начало)
        RectTransform animRect = animatedPanel.GetComponent<RectTransform>();
        if (animRect != null)
        {
            // The start position is always one screen width to the left, whatever x the panel had
            // before, so every open slides the full distance.
            animRect.anchoredPosition = new Vector2(-Screen.width, animRect.anchoredPosition.y);
        }

        Debug.Log("[TRANSITION SPECIAL] Starting animation for " + animatedPanel.name);

        // Анимируем анимированную панель - только по X
        float elapsed = 0f;
        // unscaledDeltaTime keeps the slide running while Time.timeScale is 0. Example:
        // transitionDuration 0.3 and frames of 0.1 s give progress 0.33, 0.67 and 1.0, which puts
        // x at -2/3, -1/3 and 0 of the screen width.
        while (elapsed < transitionDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            // Clamp01 stops the last frame from overshooting past x = 0 when elapsed passes the
            // duration.
            float progress = Mathf.Clamp01(elapsed / transitionDuration);

            // Анимация: анимированная панель выезжает по X слева-направо
            if (animRect != null)
            {
                Vector2 animPos = animRect.anchoredPosition;
                animPos.x = Mathf.Lerp(-Screen.width, 0f, progress);
                animRect.anchoredPosition = animPos;
            }

            yield return null;
        }

        // Точное завершение
        if (animRect != null)
        {
            // Sets x to 0 even when the loop never ran, for example when transitionDuration is 0
            // or negative.
            Vector2 animPos = animRect.anchoredPosition;
            animPos.x = 0f;
            animRect.anchoredPosition = animPos;
        }

        Debug.Log("[TRANSITION SPECIAL] Finished animation for " + animatedPanel.name);

        // The friends tab panel also needs the friends panel opened once it is in place.
        if (animatedPanel == friendsTabController)
        {
            friendsPanelController?.EnsureFriendsPanelOpen();
        }

        isAnimating = false;
        if (panelsMaskRect2D != null)
        {
            panelsMaskRect2D.enabled = false;
        }

        ClearUiPointerState();
    }

    // Переход к Settings - выезжает слева-направо
    private IEnumerator TransitionToSettingsPanel(GameObject animatedPanel, GameObject mainPanel, GameObject oldPanel)
    {
        // Делаем mainPanel видимым
        mainPanel.SetActive(true);

        // Сбрасываем позицию mainPanel
        RectTransform mainRect = mainPanel.GetComponent<RectTransform>();
        if (mainRect != null)
        {
            Vector2 pos = mainRect.anchoredPosition;
            pos.x = 0;
            mainRect.anchoredPosition = pos;
        }

        // Сбрасываем позицию Settings (выезжает слева - фиксированное начало)
        RectTransform animRect = animatedPanel.GetComponent<RectTransform>();
        // fromRect stays null when there is no old panel, so the outgoing slide and hide steps
        // below are skipped.
        RectTransform fromRect = oldPanel != null ? oldPanel.GetComponent<RectTransform>() : null;
        if (animRect != null)
        {
            animRect.anchoredPosition = new Vector2(-Screen.width, animRect.anchoredPosition.y);
        }

        Debug.Log("[TRANSITION SETTINGS] Starting animation for " + animatedPanel.name + " (LEFT TO RIGHT)");

        // Анимируем: Settings выезжает слева-направо, текущая панель уезжает вправо (если отличается от mainPanel)
        float elapsed = 0f;
        // Same timing as the special slide: the new panel moves from -Screen.width to 0 while the
        // old panel moves from 0 to Screen.width, both driven by one progress value.
        while (elapsed < transitionDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / transitionDuration);

            // Новая панель выезжает слева-направо
            if (animRect != null)
            {
                Vector2 animPos = animRect.anchoredPosition;
                animPos.x = Mathf.Lerp(-Screen.width, 0f, progress);
                animRect.anchoredPosition = animPos;
            }

            // Текущая панель уезжает вправо (БЕЗ S-curve), но только если это НЕ та же панель что и mainPanel
            if (fromRect != null && oldPanel != mainPanel)
            {
                Vector2 fromPos = fromRect.anchoredPosition;
                fromPos.x = Mathf.Lerp(0f, Screen.width, progress);
                fromRect.anchoredPosition = fromPos;
            }

            yield return null;
        }

        // Точное завершение
        if (animRect != null)
        {
            Vector2 animPos = animRect.anchoredPosition;
            animPos.x = 0f;
            animRect.anchoredPosition = animPos;
        }

        // The old panel is hidden and its x is reset to 0, so it appears in place the next time it
        // is activated directly.
        if (fromRect != null && oldPanel != null && oldPanel != mainPanel)
        {
            oldPanel.SetActive(false);
            Vector2 fromPos = fromRect.anchoredPosition;
            fromPos.x = 0f;
            fromRect.anchoredPosition = fromPos;
        }

        SnapPanelXZero(animatedPanel);
        Debug.Log("[TRANSITION SETTINGS] Finished animation for " + animatedPanel.name);


        isAnimating = false;
        if (panelsMaskRect2D != null)
        {
            panelsMaskRect2D.enabled = false;
        }

        // Navigation state follows settingsController when it is assigned, and falls back to
        // mainPanel otherwise.
        SyncNavigationPanelState(settingsController != null ? settingsController : mainPanel);
        ClearUiPointerState();
    }
    #endregion

    /// <summary>
    /// Returns the existing CanvasGroup or adds one, so repeated fades never stack extra
    /// components.
    /// </summary>
    private CanvasGroup EnsureCanvasGroup(GameObject go)
    {
        CanvasGroup canvasGroup = go.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = go.AddComponent<CanvasGroup>();
        }

        return canvasGroup;
    }

    /// <summary>
    /// Any earlier fade is finished first, which leaves that panel fully visible. The new panel
    /// then starts at alpha 0 with interaction and raycasts off, so it can't be clicked while half
    /// transparent. It is recorded as the fading panel before the routine starts.
    /// </summary>
    private void FadePauseOverlayPanelIn(GameObject panel)
    {
        if (panel == null)
        {
            Debug.LogError("[Menu] Cannot fade in a null pause overlay panel.", this);
            return;
        }

        StopPauseOverlayPanelFade();
        CanvasGroup canvasGroup = EnsureCanvasGroup(panel);
        canvasGroup.alpha = 0f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        pauseOverlayFadingPanel = panel;
        pauseOverlayPanelFadeCoroutine = StartCoroutine(FadePauseOverlayPanelInRoutine(panel, canvasGroup));
    }

    private IEnumerator FadePauseOverlayPanelInRoutine(GameObject panel, CanvasGroup canvasGroup)
    {
        // The 0.01 s floor avoids dividing by zero when tabAnimationDuration is 0 or negative.
        // With 0.2 s and frames of 0.05 s, alpha steps through 0.25, 0.5, 0.75 and 1.
        float duration = Mathf.Max(0.01f, tabAnimationDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            canvasGroup.alpha = Mathf.Clamp01(elapsed / duration);
            yield return null;
        }

        // Unity's null check is false once the panel has been destroyed, so the final visible and
        // interactive state is only applied to a live panel.
        if (panel != null)
        {
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }

        // Clearing both fields means a later StopPauseOverlayPanelFade has no finished fade left
        // to complete.
        pauseOverlayPanelFadeCoroutine = null;
        pauseOverlayFadingPanel = null;
    }

    /// <summary>
    /// Cancels a running fade and forces the panel that was fading to full alpha with input
    /// enabled, so an interrupted fade never leaves a panel transparent or unclickable.
    /// </summary>
    private void StopPauseOverlayPanelFade()
    {
        if (pauseOverlayPanelFadeCoroutine != null)
        {
            StopCoroutine(pauseOverlayPanelFadeCoroutine);
        }

        pauseOverlayPanelFadeCoroutine = null;
        if (pauseOverlayFadingPanel != null)
        {
            CanvasGroup canvasGroup = pauseOverlayFadingPanel.GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }
        }

        pauseOverlayFadingPanel = null;
    }

    #region Обратная совместимость

    public void ShowMainPanel()
    {
        if (mainPanel == null)
        {
            Debug.LogWarning("mainPanel не назначен в инспекторе!");
            return;
        }

        NavigateToMainPanel();
    }

    /// <summary>
    /// The other panels are hidden and any mobile button editor in the scene is closed. The
    /// controllers are then wired and activated before the target is resolved, because the resolved
    /// panel comes from them.
    /// </summary>
    public void ShowPlayerPanel()
    {
        Debug.Log("[Menu] ShowPlayerPanel вызван");
        HideAllPanels();
        UnityEngine.Object.FindFirstObjectByType<TallaFen.TS.Controls.MobileUIButtonEditor>()?.CloseEditorPanel();

        WirePanelReferencesFromControllers();
        ActivateProfileController();
        EnsureInventoryController();

        GameObject panelToShow = ResolvePlayerPanelTarget();

        if (panelToShow != null)
        {
            // The resolved object replaces the playerPanel field, so later code uses the panel
            // that was actually shown.
            playerPanel = panelToShow;
            panelToShow.SetActive(true);
            ResetPanelScrollPositions(panelToShow);
            currentPanel = panelToShow;

            if (profileController != null)
            {
                // Runs after activation and the scroll reset, so the profile controller reacts to
                // a visible panel.
                profileController.OnPanelShown();
            }
            else
            {
                Debug.LogWarning("[Menu] profileController не найден (PlayerPanel / inactive children)!");
            }
        }
        else
        {
            Debug.LogWarning("[Menu] playerPanel не найден — назначьте playerPanel/profileController в Menu или добавьте как дочерний объект.");
        }
    }

    public void ShowFriendProfile(int friendId, string friendNickname = "Unknown")
    {
        // The friend view is prepared before ShowPlayerPanel, so OnPanelShown already sees the
        // friend's id and nickname; the nickname defaults to "Unknown".
        EnsureProfileController();
        EnsureInventoryController();

        if (profileController != null)
        {
            profileController.PrepareFriendView(friendId, friendNickname);
        }

        ShowPlayerPanel();
    }

    public void ReturnToMyProfile()
    {
        if (profileController != null)
        {
            // Clears the friend state before showing the panel, so the shown profile is the
            // player's own.
            profileController.ClearFriendView();
        }

        ShowPlayerPanel();
    }

    public void DebugReloadFriendProfile()
    {
        profileController?.DebugReloadFriendProfile();
    }

    public void OnDeleteFriendButtonClicked(int friendId)
    {
        Debug.Log($"[Menu] 🗑️ Удаление друга ID: {friendId}");

        // The friend is removed from the local list before the server call, and a failed delete
        // does not put them back.
        NotifyFriendsListRemoved(friendId);

        // FriendsController handles the server call when it can be found; otherwise the fallback
        // coroutine below sends the request.
        FriendsController friendsController = ResolveFriendsComponent();
        if (friendsController != null)
        {
            StartCoroutine(friendsController.DeleteFriendOnServerCoroutine(friendId));
        }
        else
        {
            StartCoroutine(DeleteFriendFallbackCoroutine(friendId));
        }
    }

    private IEnumerator DeleteFriendFallbackCoroutine(int friendId)
    {
        // Uses the ProfileManager user id when that instance exists, else the session's id; a
        // value of 0 or less ends the coroutine without a request.
        int userId = ProfileManager.instance?.userId ?? SessionManager.UserId;
        if (userId <= 0)
            yield break;

        // friendId is URL-escaped into the query string and sent as an authenticated DELETE.
        string url = "https://api.game.example:8888/api/friends?friendId=" + UnityWebRequest.EscapeURL(friendId.ToString());

        UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(url, UnityWebRequest.kHttpVerbDELETE, userId);
        yield return www.SendWebRequest();

        // A failure is only logged.
        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError($"[Menu] ❌ Ошибка удаления друга {friendId}: {www.error}");
        }
    }

    #endregion

    #region Inventory — компонент MenuInventoryPanelController на PlayerPanel

    public void ShowInventoryPanel()
    {
        // Each inventory wrapper below ensures the controller first. When it is still missing,
        // void wrappers do nothing and coroutine wrappers end at once, so callers that yield on
        // them carry on.
        EnsureInventoryController();
        inventoryPanelController?.ShowInventoryPanel();
    }

    public void UpdateInventoryDisplay()
    {
        EnsureInventoryController();
        inventoryPanelController?.UpdateInventoryDisplay();
    }

    public void RefreshInventoryUIRealTime()
    {
        EnsureInventoryController();
        inventoryPanelController?.RefreshInventoryUIRealTime();
    }

    public IEnumerator RefreshInventoryUIRealTimeCoroutine()
    {
        EnsureInventoryController();
        if (inventoryPanelController == null)
        {
            yield break;
        }

        yield return inventoryPanelController.RefreshInventoryUIRealTimeCoroutine();
    }

    public void UpdateNewSkinsNotification()
    {
        EnsureInventoryController();
        inventoryPanelController?.UpdateNewSkinsNotification();
    }

    public void OpenMarketplaceSellFromInventoryPopup(Skin skinToSell, int instanceId)
    {
        EnsureInventoryController();
        inventoryPanelController?.OpenMarketplaceSellFromInventoryPopup(skinToSell, instanceId);
    }

    /// <summary>
    /// The empty filter and the 0 to 999999 price range are passed through unchanged to the
    /// controller.
    /// </summary>
    public IEnumerator LoadMarketplaceItems(string filter_item_name = "", int min_price = 0, int max_price = 999999)
    {
        EnsureInventoryController();
        if (inventoryPanelController == null)
        {
            yield break;
        }

        yield return inventoryPanelController.LoadMarketplaceItems(filter_item_name, min_price, max_price);
    }

    public IEnumerator BuyMarketplaceItem(int listing_id, int buyer_id, int quantity = 1)
    {
        EnsureInventoryController();
        if (inventoryPanelController == null)
        {
            yield break;
        }

        yield return inventoryPanelController.BuyMarketplaceItem(listing_id, buyer_id, quantity);
    }

    public IEnumerator CreateMarketListing(int player_id, int instance_id, string item_name, int price_per_unit, string rarity = "")
    {
        EnsureInventoryController();
        if (inventoryPanelController == null)
        {
            yield break;
        }

        yield return inventoryPanelController.CreateMarketListing(player_id, instance_id, item_name, price_per_unit, rarity);
    }

    public IEnumerator GetPlayerMarketListings(int player_id)
    {
        EnsureInventoryController();
        if (inventoryPanelController == null)
        {
            yield break;
        }

        yield return inventoryPanelController.GetPlayerMarketListings(player_id);
    }

    public IEnumerator CancelMarketListing(int listing_id, int seller_id)
    {
        EnsureInventoryController();
        if (inventoryPanelController == null)
        {
            yield break;
        }

        yield return inventoryPanelController.CancelMarketListing(listing_id, seller_id);
    }

    public void OpenGoldPurchasePanel()
    {
        EnsureInventoryController();
        inventoryPanelController?.OpenGoldPurchasePanel();
    }

    public void OpenMeowCollectionPanel(int tierIndex = 0)
    {
        // Panels are hidden before the manager lookup, so when the manager is missing the warning
        // is logged with every panel already hidden.
        HideAllPanels();
        UnityEngine.Object.FindFirstObjectByType<TallaFen.TS.Controls.MobileUIButtonEditor>()?.CloseEditorPanel();

        MeowCollectionDonationManager manager = MeowCollectionDonationManager.FindInScene();
        if (manager != null)
        {
            // tierIndex, 0 by default, is handed to the manager's deep-link entry.
            manager.OpenFromDeepLink(tierIndex);
        }
        else
        {
            Debug.LogWarning("[Menu] MeowCollectionDonationManager not found — cannot open promo panel");
        }
    }
    #endregion
    #region Friends — панель дружбы (компонент FriendsController)

    public void ShowFriendsPanel()
    {
        UnityEngine.Object.FindFirstObjectByType<TallaFen.TS.Controls.MobileUIButtonEditor>()?.CloseEditorPanel();

        // Pending realtime friend updates are applied before the transition, so the list shown
        // already includes them.
        FlushPendingRealtimeFriends();

        // Both objects are required: friendsController is the transition target and
        // friendsTabController is the panel checked at the end of the special slide.
        if (friendsController != null && friendsTabController != null)
        {
            ExecuteTransition(friendsController);
            friendsPanelController?.EnsureFriendsPanelOpen();
        }
        else
        {
            Debug.LogWarning("friendsController или friendsTabController не назначены в инспекторе!");
        }
    }
    #endregion
    #region Settings — панель настроек (компонент GameSettingsController)

    public void ShowSettingsPanel()
    {
        HideAllPanels();
        UnityEngine.Object.FindFirstObjectByType<TallaFen.TS.Controls.MobileUIButtonEditor>()?.CloseEditorPanel();

        // Order matters: activate the panel, reset to the game tab, localize, reset scrolls, then
        // initialize the crosshair panel. The crosshair component is looked up on this same
        // GameObject.
        if (settingsController != null)
        {
            settingsController.SetActive(true);
            ShowDefaultSettingsTab();
            GameLocalization.ApplyTo(settingsController);
            ResetPanelScrollPositions(settingsController);
            CrosshairSettingsPanel crosshairPanel = GetComponent<CrosshairSettingsPanel>();
            if (crosshairPanel == null)
            {
                Debug.LogWarning("[Menu] CrosshairSettingsPanel is not attached to Canvas_1.");
            }
            else
            {
                crosshairPanel.Initialize();
            }
            currentPanel = settingsController;
        }
        else
        {
            Debug.LogWarning("settingsController не назначен в инспекторе!");
        }
    }

    public void ShowSettingsPanelFromPause()
    {
        if (settingsController == null)
        {
            Debug.LogError("[Menu] Cannot open settings from pause: settingsController is not assigned.", this);
            return;
        }

        // Returns early when settings are already open as a pause overlay, so a repeated press
        // does not restart the fade.
        if (_pauseOverlayFromGameplay && settingsController.activeSelf)
        {
            return;
        }

        // PreparePauseOverlayFromGameplay can refuse, and then nothing is shown.
        if (!PreparePauseOverlayFromGameplay())
        {
            return;
        }

        ShowSettingsPanel();
        HideLanguageSettingForPause();
        ResetPanelScrollPositionsToTop(settingsController);
        // The fade comes last, after the panel content and scroll have been set, so the panel
        // appears from alpha 0 already in its final layout.
        FadePauseOverlayPanelIn(settingsController);
    }

    public void ShowProfilePanelFromPause()
    {
        EnsureProfileController();
        if (profileController == null)
        {
            Debug.LogError("[Menu] Cannot open profile from pause: ProfileController is unavailable.", this);
            return;
        }

        // Skips only when the player's own profile is already the overlay; while a friend is being
        // viewed it goes on, and ReturnToMyProfile switches back to the player's own profile.
        if (_pauseOverlayFromGameplay && IsPlayerPanelTarget(currentPanel) && !profileController.IsViewingFriend)
        {
            return;
        }

        if (!PreparePauseOverlayFromGameplay())
        {
            return;
        }

        ReturnToMyProfile();
        // The fade target is resolved again rather than read from playerPanel.
        FadePauseOverlayPanelIn(ResolvePlayerPanelTarget());
    }

    public void ShowMessagesPanel()
    {
        HideAllPanels();
        UnityEngine.Object.FindFirstObjectByType<TallaFen.TS.Controls.MobileUIButtonEditor>()?.CloseEditorPanel();

        if (messagesPanel != null)
        {
            messagesPanel.SetActive(true);
            ResetPanelScrollPositions(messagesPanel);
            currentPanel = messagesPanel;
        }
        else
        {
            Debug.LogWarning("messagesPanel не назначен в инспекторе!");
        }
    }

    public void ShowMessagesPanelFromPause()
    {
        if (messagesPanel == null)
        {
            Debug.LogError("[Menu] Cannot open messages from pause: messagesPanel is not assigned.", this);
            return;
        }

        if (_pauseOverlayFromGameplay && messagesPanel.activeSelf)
        {
            return;
        }

        if (!PreparePauseOverlayFromGameplay())
        {
            return;
        }

        ShowMessagesPanel();
        // The chat opens on its home view before the fade starts.
        OpenChatHomeFromTabbar();
        FadePauseOverlayPanelIn(messagesPanel);
    }

    /// <summary>
    /// Hides the video, controls and audio tabs and shows the game tab; index 0 and the tab bar
    /// highlight are set only when the game tab exists.
    /// </summary>
    private void ShowDefaultSettingsTab()
    {
        if (videoSettingsPanel != null)
            videoSettingsPanel.SetActive(false);
        if (controlsSettingsPanel != null)
            controlsSettingsPanel.SetActive(false);
        if (audioSettingsPanel != null)
            audioSettingsPanel.SetActive(false);

        if (gameSettingsPanel != null)
        {
            gameSettingsPanel.SetActive(true);
            GameLocalization.ApplyTo(gameSettingsPanel);
            SetSettingsTabBarAlphaAndText(gameSettingsTabImage, gameSettingsTabText);
            currentSettingsTabIndex = 0;
        }
    }
    #endregion

    public void OnJoinedClan(ClanData joinedClan)
    {
        StartCoroutine(DeleteAllApplicationsAndRefreshUI(joinedClan));
    }

    private IEnumerator DeleteAllApplicationsAndRefreshUI(ClanData joinedClan)
    {
        // The form carries only the player's user_id.
        string deleteAllUrl = "https://web.game.example/TS/delete_all_clan_applications.php";

        WWWForm form = new WWWForm();
        form.AddField("user_id", ProfileManager.instance.userId);

        UnityWebRequest www = UnityWebRequest.Post(deleteAllUrl, form);
        yield return www.SendWebRequest();

        // Runs after the request completes, whatever its result.
        UpdateClanUIAfterJoin(joinedClan);
    }

    private void UpdateClanUIAfterJoin(ClanData clan)
    {
        EnsureClanController();
        clanPanelController?.SetMembershipPanelsVisible(true);
        clanPanelController?.ApplyClanHeader(clan, true);
    }

    private IEnumerator LoadClanAvatar(string url, Image targetImage)
    {
        if (string.IsNullOrEmpty(url)) yield break;
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;

        Texture2D texture = null;
        yield return UnifiedImageCache.DownloadUrlCoroutine(url, "clan_avatar_", t => texture = t);
        // The sprite covers the whole texture with a centered pivot and is assigned only when both
        // the texture and the image exist.
        if (texture != null && targetImage != null)
            targetImage.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    public IEnumerator LoadAndDisplayClanMembers(string clanId)
    {
        if (string.IsNullOrEmpty(clanId))
        {
            Debug.LogError("[CLAN UI] clan_id отсутствует");
            yield break;
        }

        // CurrentClanId is set before the controller loads members. The coroutine ends at once and
        // does not wait for that load.
        CurrentClanId = clanId;
        EnsureClanController();
        clanPanelController?.LoadMembersForClan(clanId, true);
        yield break;
    }

    public void UpdateClanMembershipUI(bool isInClan, ClanData clan = null)
    {
        Debug.Log($"[CLAN UI] UpdateClanMembershipUI called: isInClan={isInClan}, clan={clan?.clan_name ?? "null"}");
        EnsureClanController();

        // Не дергаем scroll/layout панели clan while главное меню скрыто (MenuHideState / ClearClanDisplayData).
        bool applyClanUiMutations = !_menuHiddenForGameplay && clanPanelController != null && clanPanelController.isActiveAndEnabled;
        if (applyClanUiMutations)
        {
            clanPanelController.SetMembershipPanelsVisible(isInClan);
        }

        if (isInClan && clan != null)
        {
            Debug.Log("[CLAN UI] Player IS IN CLAN: " + clan.clan_name);
            // id is preferred, with clan_id as the fallback.
            CurrentClanId = clan.id ?? clan.clan_id;
            CurrentClanTag = clan.clan_tag ?? "";
            CurrentClanName = clan.clan_name ?? "";
            CurrentClanAvatarUrl = clan.avatar_url ?? "";
            if (!string.IsNullOrEmpty(clan.role))
            {
                // Role and type are only overwritten when the server sent values, so empty fields
                // keep the previous ones.
                SetUserClanRole(clan.role);
            }
            if (!string.IsNullOrEmpty(clan.type))
            {
                SetCurrentClanType(clan.type);
            }
            SetChatClanAvatarUrl(clan.avatar_url);
            if (applyClanUiMutations)
            {
                clanPanelController.ApplyClanHeader(clan, true);
            }
            UpsertClanInList(clan);
            if (applyClanUiMutations)
            {
                clanPanelController.RefreshApplicationCountBadge();
            }
            if (informationTabButton != null)
                informationTabButton.interactable = true;
        }
        else
        {
            Debug.Log("[CLAN UI] Player is NOT IN CLAN");
            // The backing fields are set directly here, and role and type reset to "member" and
            // "open".
            currentClanId = null;
            currentUserClanRole = "member";
            currentClanType = "open";
            CurrentClanTag = "";
            CurrentClanName = "";
            CurrentClanAvatarUrl = "";
            if (applyClanUiMutations)
            {
                clanPanelController.ClearClanDisplayData();
            }
            // Clearing the requests UI runs even when the other UI changes are skipped.
            clanPanelController?.ClearClanRequestsUi();
            if (informationTabButton != null)
                informationTabButton.interactable = false;
        }

        // The clan chat button follows currentClanId. When the player has left a clan while chat
        // tab 1 is open, the chat moves to tab 0.
        RefreshClanChatTabButtonState();
        if (!isInClan && currentChatTabIndex == 1)
            SwitchChatTab(0);
    }

    private void RefreshClanChatTabButtonState()
    {
        bool hasClan = !string.IsNullOrEmpty(currentClanId);
        if (clanChatItemTabButton != null)
        {
            clanChatItemTabButton.interactable = hasClan;
        }
    }

    public void OpenInClanPanelAndShowClan(ClanData clan)
    {
        UpdateClanUIAfterJoin(clan);
    }

    /// <summary>
    /// Localizes the incoming panel before the slide, so its text is already correct while it
    /// moves.
    /// </summary>
    private void AnimateTabTransition(GameObject fromPanel, GameObject toPanel, bool slideRight)
    {
        GameLocalization.ApplyTo(toPanel);
        AnimatePanelTransition(fromPanel, toPanel, slideRight, false);
    }

    /// <summary>
    /// Maps the four clan tab panels to indexes 0 to 3, matching the currentTabIndex values the
    /// click handlers set; any other object gives -1.
    /// </summary>
    private int GetTabPanelIndex(GameObject panel)
    {
        if (panel == clanTabController)            return 0;
        if (panel == clanInformationTabController) return 1;
        if (panel == clanFindClanTabController)    return 2;
        if (panel == clanRequestsTabController)    return 3;
        return -1;
    }

    private void OnClanTabClicked()
    {
        clanPanelController?.OnClanMainTabOpened();
        TallaFen.TS.Multiplayer.PlayerStatusManager.PlayUIClickSound();
        // The mask is enabled before the slide so that moving panels are clipped to the panel
        // area.
        if (panelsMaskRect2D != null) panelsMaskRect2D.enabled = true;

        Debug.Log("[CLAN UI] TabBar: ClanTab");
        SetTabBarAlphaAndText(clanTabImage, clanTabText);

        // Direction is taken from the tab being left: moving from the find tab (2) gives true,
        // while re-clicking the clan tab (0) gives false.
        bool movingRight = currentTabIndex > 0;
        if (clanTabController != null)
            AnimateTabTransition(GetCurrentTabPanel(), clanTabController, movingRight);
        // Updated after GetCurrentTabPanel has read the old tab, so the outgoing panel is the one
        // animated.
        currentTabIndex = 0;

        bool inClan = !string.IsNullOrEmpty(CurrentClanId);
        EnsureClanController();
        // Membership panels are shown only when CurrentClanId is set.
        clanPanelController?.SetMembershipPanelsVisible(inClan);

        if (clanInformationTabController != null)
            clanInformationTabController.SetActive(false);
        if (clanFindClanTabController != null)
            clanFindClanTabController.SetActive(false);
        if (clanRequestsTabController != null)
            clanRequestsTabController.SetActive(false);

        EnsureClanController();
        clanPanelController?.CloseProfileImmediate();
        // Applies the tab highlight again, this time only when both the image and the text exist.
        if (clanTabImage != null && clanTabText != null)
            SetTabBarAlphaAndText(clanTabImage, clanTabText);
    }

    private void OnFindClanTabClicked()
    {
        TallaFen.TS.Multiplayer.PlayerStatusManager.PlayUIClickSound();
        if (panelsMaskRect2D != null) panelsMaskRect2D.enabled = true;

        Debug.Log("[CLAN UI] TabBar: FindClanTab");
        SetTabBarAlphaAndText(findClanTabImage, findClanTabText);

        // Only the requests tab (index 3) lies to the right of find (2), so only that case slides
        // right.
        bool movingRight = currentTabIndex > 2;
        if (clanFindClanTabController != null)
            AnimateTabTransition(GetCurrentTabPanel(), clanFindClanTabController, movingRight);
        currentTabIndex = 2;

        if (clanTabController != null)
            clanTabController.SetActive(false);
        if (clanFindClanTabController != null)
            clanFindClanTabController.SetActive(true);

        // Поиск кланов / карточка — без настройки clan header: иначе после SetMembershipPanelsVisible первый ClanTab без layout rebuild
        clanPanelController?.HideCreatePanel();
        clanPanelController?.HideMembershipPanels();

        if (clanRequestsTabController != null)
            clanRequestsTabController.SetActive(false);
        EnsureClanController();
        clanPanelController?.CloseProfileImmediate();

        bool inClan = !string.IsNullOrEmpty(CurrentClanId);
        Debug.Log($"[CLAN UI] OnFindClanTabClicked: isInClan={inClan}, CurrentClanId={CurrentClanId ?? "null"}");
        // The information and requests buttons become usable only while the player is in a clan;
        // the controller's own requests button is preferred over this class's.
        if (informationTabButton != null)
        {
            informationTabButton.interactable = inClan;
            Debug.Log($"[CLAN UI] informationTabButton.interactable = {inClan}");
        }
        if (clanPanelController?.requestsTabButton != null)
        {
            clanPanelController.SetRequestsTabInteractable(inClan);
            Debug.Log($"[CLAN UI] ClanController.requestsTabButton.interactable = {inClan}");
        }
        else if (requestsTabButton != null)
        {
            requestsTabButton.interactable = inClan;
            Debug.Log($"[CLAN UI] requestsTabButton.interactable = {inClan}");
        }

        // Clans load once, lazily; the two flags stop a second load while one is running or after
        // it is done.
        if (!_clansLoaded && !_clansLoading)
            StartCoroutine(LoadClansAndDisplayFirstPage());
    }
}
}
