/*
 * Drives two tab bars of the menu and the friend search flow built on them. Settings and friends
 * tab clicks restyle their bar, pick a slide direction by comparing the stored tab index with the
 * clicked tab's index, record the new index, and pass the outgoing and incoming panels to a
 * transition helper. SlideAnimationUniversal moves panels one screen width sideways and holds
 * isAnimating for the length of the slide, which is the flag the settings handlers check before
 * acting. A friend search posts a numeric ID, asks PlayerStatusManager for that user's status,
 * waits briefly, then builds one result row whose avatar and mini-profile background load in their
 * own coroutines. Adding a friend is guarded by a sent set and an in-flight set, goes over the
 * WebSocket when it is ready, and otherwise falls back to an authenticated HTTP POST.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Accounts;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Закрывает панель выбора карты, когда пользователь переходит на вкладку «Друзья».
        /// </summary>
        private void CloseLobbyMapSelectPanel()
        {
            // The activeSelf check means a panel that is already hidden is left alone, and the
            // null check covers an unassigned reference.
            if (lobbyPanelSelectMap != null && lobbyPanelSelectMap.activeSelf)
            {
                lobbyPanelSelectMap.SetActive(false);
            }
        }

        /// <summary>
        /// Slides toPanel in from one side while fromPanel leaves toward the other. With slideRight
        /// true, the incoming panel starts at -screenWidth and the outgoing one ends at
        /// +screenWidth; with false, the sides swap. fromPanel may be null, and then only the
        /// incoming panel moves. deferIncomingRaycasts keeps the incoming panel unclickable until
        /// the slide ends. Both exit paths reset currentAnimationCoroutine to null.
        /// </summary>
        private System.Collections.IEnumerator SlideAnimationUniversal(GameObject fromPanel, GameObject toPanel, bool slideRight, bool deferIncomingRaycasts = false)
        {
            // Set first so that settings tab clicks made during the slide return early.
            isAnimating = true;

            // The mask clips the parts of both panels that are outside the viewport during the
            // move, and it is turned off again when the slide ends.
            if (panelsMaskRect2D != null)
                panelsMaskRect2D.enabled = true;

            RectTransform fromRect = fromPanel != null ? fromPanel.GetComponent<RectTransform>() : null;
            RectTransform toRect = toPanel.GetComponent<RectTransform>();

            // This early exit has to clear isAnimating and the coroutine reference too; otherwise
            // every later settings tab click would be ignored.
            if (toRect == null)
            {
                isAnimating = false;
                currentAnimationCoroutine = null;
                yield break;
            }

            // The travel distance is the screen width. On a 1920-pixel-wide screen, the incoming
            // panel starts at x = -1920 or x = 1920.
            float screenWidth = Screen.width;
            float duration = tabAnimationDuration;
            float elapsed = 0f;

            // The incoming panel always comes to rest at x = 0 and keeps its current y.
            Vector2 toEndPos = new Vector2(0f, toRect.anchoredPosition.y);
            Vector2 fromStartPos = fromRect != null ? fromRect.anchoredPosition : Vector2.zero;

            // HLG/скейлинг: якорь исходящей панели может быть вне «полэкранного» диапазона — иначе lerp
            // тянет её мимо маски, и пока анимация идёт, панель не видна (выглядит пустой на 1–2 кадра).
            if (fromRect != null && Mathf.Abs(fromStartPos.x) > screenWidth * 0.5f)
            {
                // Example: at 1920 width, the half-screen limit is 960, so an outgoing panel
                // anchored at x = 1200 starts its slide from 0 instead.
                fromStartPos.x = 0f;
            }

            // The panel is placed off-screen before SetActive so that it never shows for a frame
            // at its resting position.
            toRect.anchoredPosition = new Vector2(slideRight ? -screenWidth : screenWidth, toEndPos.y);
            toPanel.SetActive(true);

            // The CanvasGroup returned by EnsureCanvasGroup is what toggles whether this panel
            // receives clicks.
            CanvasGroup toCanvasGroup = EnsureCanvasGroup(toPanel);
            toCanvasGroup.blocksRaycasts = !deferIncomingRaycasts;

            // The outgoing panel stops taking clicks as soon as the slide starts, not when it is
            // hidden.
            CanvasGroup fromCanvasGroup = fromPanel != null ? EnsureCanvasGroup(fromPanel) : null;
            if (fromCanvasGroup != null)
                fromCanvasGroup.blocksRaycasts = false;

            // Unscaled delta time lets the slide run even when Time.timeScale is 0. SmoothStep
            // eases both ends. With a 0.3 s duration, after 0.075 s t is 0.25 and easedT is
            // 0.15625, and at 0.15 s both values are 0.5.
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                float easedT = Mathf.SmoothStep(0f, 1f, t);

                if (toRect != null)
                {
                    Vector2 toStartPos = new Vector2(slideRight ? -screenWidth : screenWidth, toEndPos.y);
                    toRect.anchoredPosition = Vector2.Lerp(toStartPos, toEndPos, easedT);
                }

                if (fromRect != null && fromPanel != null)
                {
                    Vector2 fromEndPos = new Vector2(slideRight ? screenWidth : -screenWidth, fromStartPos.y);
                    fromRect.anchoredPosition = Vector2.Lerp(fromStartPos, fromEndPos, easedT);
                }

                yield return null;
            }

            // If duration is zero or negative the loop never runs, and this snap puts the panel
            // straight at its end position.
            if (toRect != null)
                toRect.anchoredPosition = toEndPos;

            if (fromRect != null && fromPanel != null)
            {
                // The outgoing panel's x is reset to 0 before it is hidden, so it is centred, not
                // off-screen, the next time it is activated.
                Vector2 fromEnd = fromRect.anchoredPosition;
                fromEnd.x = 0f;
                fromRect.anchoredPosition = fromEnd;
                fromPanel.SetActive(false);
                // Clicks are restored on the now-hidden panel so that it works when it is shown
                // again.
                if (fromCanvasGroup != null)
                    fromCanvasGroup.blocksRaycasts = true;
            }

            // The incoming panel becomes clickable here whatever deferIncomingRaycasts was.
            toCanvasGroup.blocksRaycasts = true;

            // Do NOT overwrite currentPanel if toPanel is a settings sub-panel (gameSettings, etc.)
            // These are internal panels of SettingsController, not top-level navigation panels.
            // Overwriting currentPanel would corrupt the nav stack and cause SyncNavigationPanelState
            // to get confused about which panel is "the settings panel".
            if (IsTopLevelPlayNavigationPanel(toPanel))
                currentPanel = toPanel;
            isAnimating = false;

            if (panelsMaskRect2D != null)
                panelsMaskRect2D.enabled = false;

            currentAnimationCoroutine = null;
            // Runs after the flags are cleared so that no button stays selected from the click
            // that started the slide.
            ClearUiPointerState();
        }

        /// <summary>
        /// Clearing the EventSystem selection drops any selected UI element. When no EventSystem
        /// exists, nothing happens.
        /// </summary>
        private static void ClearUiPointerState()
        {
            if (UnityEngine.EventSystems.EventSystem.current == null)
                return;

            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        }

        private void OnGameSettingsTabClicked()
        {
            // Clicks that arrive while a slide is running are dropped, so the tab index cannot
            // change in the middle of an animation.
            if (isAnimating) return;

                PlayerStatusManager.PlayUIClickSound();

            SetSettingsTabBarAlphaAndText(gameSettingsTabImage, gameSettingsTabText);

            // slideRight is true when leaving a tab with a higher index. Going from audio (3) to
            // game (0), game slides in from the left.
            bool slideRight = currentSettingsTabIndex > 0;
            // GetCurrentSettingsTabPanel must read the old index, which is why the index is only
            // updated on the next line.
            AnimateSettingsTabTransition(GetCurrentSettingsTabPanel(), gameSettingsPanel, slideRight);
            currentSettingsTabIndex = 0;
            SyncNavigationPanelState(settingsController);
        }

        private void OnVideoSettingsTabClicked()
        {
            if (isAnimating) return;

                PlayerStatusManager.PlayUIClickSound();

            SetSettingsTabBarAlphaAndText(videoSettingsTabImage, videoSettingsTabText);

            // From game (0) this gives false, so video enters from the right. From controls (2) or
            // audio (3) it gives true.
            bool slideRight = currentSettingsTabIndex > 1;
            AnimateSettingsTabTransition(GetCurrentSettingsTabPanel(), videoSettingsPanel, slideRight);
            currentSettingsTabIndex = 1;
            SyncNavigationPanelState(settingsController);
        }

        private void OnControlsSettingsTabClicked()
        {
            if (isAnimating) return;

                PlayerStatusManager.PlayUIClickSound();

            SetSettingsTabBarAlphaAndText(controlsSettingsTabImage, controlsSettingsTabText);

            // Only audio (3) is higher, so only a move from audio slides right.
            bool slideRight = currentSettingsTabIndex > 2;
            AnimateSettingsTabTransition(GetCurrentSettingsTabPanel(), controlsSettingsPanel, slideRight);
            currentSettingsTabIndex = 2;
            SyncNavigationPanelState(settingsController);
        }

        private void OnAudioSettingsTabClicked()
        {
            if (isAnimating) return;

                PlayerStatusManager.PlayUIClickSound();

            SetSettingsTabBarAlphaAndText(audioSettingsTabImage, audioSettingsTabText);

            // No settings tab index is above 3, so audio always enters from the right.
            bool slideRight = currentSettingsTabIndex > 3;
            AnimateSettingsTabTransition(GetCurrentSettingsTabPanel(), audioSettingsPanel, slideRight);
            currentSettingsTabIndex = 3;
            SyncNavigationPanelState(settingsController);
        }

        /// <summary>
        /// Maps the stored index to its panel. Any value outside 0–3 gives null, meaning there is
        /// no outgoing panel.
        /// </summary>
        private GameObject GetCurrentSettingsTabPanel()
        {
            switch (currentSettingsTabIndex)
            {
                case 0: return gameSettingsPanel;
                case 1: return videoSettingsPanel;
                case 2: return controlsSettingsPanel;
                case 3: return audioSettingsPanel;
                default: return null;
            }
        }

        /// <summary>
        /// Every tab's label is refreshed through GameLocalization and every tab is dimmed before
        /// the chosen one is highlighted. The active image alpha is 60/255 (about 0.24) and the
        /// inactive alpha is 120/255 (about 0.47). Active text is white and inactive text is grey
        /// 0.68. Either argument may be null, and then that part of the highlight is skipped.
        /// </summary>
        private void SetSettingsTabBarAlphaAndText(Image activeImage, Text activeText)
        {
            GameLocalization.SetLocalizedText(gameSettingsTabText, gameSettingsTabText != null ? gameSettingsTabText.text : null);
            GameLocalization.SetLocalizedText(videoSettingsTabText, videoSettingsTabText != null ? videoSettingsTabText.text : null);
            GameLocalization.SetLocalizedText(controlsSettingsTabText, controlsSettingsTabText != null ? controlsSettingsTabText.text : null);
            GameLocalization.SetLocalizedText(audioSettingsTabText, audioSettingsTabText != null ? audioSettingsTabText.text : null);
            const float inactiveAlpha = 120f / 255f;
            const float activeAlpha = 60f / 255f;
            Color inactiveTextColor = new Color(0.68f, 0.68f, 0.68f);
            Color activeTextColor = Color.white;

            if (gameSettingsTabImage != null) SetImageAlpha(gameSettingsTabImage, inactiveAlpha);
            if (videoSettingsTabImage != null) SetImageAlpha(videoSettingsTabImage, inactiveAlpha);
            if (controlsSettingsTabImage != null) SetImageAlpha(controlsSettingsTabImage, inactiveAlpha);
            if (audioSettingsTabImage != null) SetImageAlpha(audioSettingsTabImage, inactiveAlpha);

            if (gameSettingsTabText != null) gameSettingsTabText.color = inactiveTextColor;
            if (videoSettingsTabText != null) videoSettingsTabText.color = inactiveTextColor;
            if (controlsSettingsTabText != null) controlsSettingsTabText.color = inactiveTextColor;
            if (audioSettingsTabText != null) audioSettingsTabText.color = inactiveTextColor;

            if (activeImage != null) SetImageAlpha(activeImage, activeAlpha);
            if (activeText != null) activeText.color = activeTextColor;
        }

        private void AnimateSettingsTabTransition(GameObject fromPanel, GameObject toPanel, bool slideRight)
        {
            // The incoming panel is localized before it slides into view, and its clicks stay off
            // until the slide finishes.
            GameLocalization.ApplyTo(toPanel);
            AnimatePanelTransition(fromPanel, toPanel, slideRight, deferIncomingRaycasts: true);
        }

        /// <summary>
        /// Returns the tab index for a given settings panel: 0=game,1=video,2=controls,3=audio,-1=unknown.
        /// </summary>
        private int GetSettingsTabPanelIndex(GameObject panel)
        {
            if (panel == gameSettingsPanel) return 0;
            if (panel == videoSettingsPanel) return 1;
            if (panel == controlsSettingsPanel) return 2;
            if (panel == audioSettingsPanel) return 3;
            return -1;
        }

        private void OnFriendsTabClicked()
        {
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.PlayUIClickSound();
            }

            CloseLobbyMapSelectPanel();
            SetFriendsTabBarAlphaAndText(friendsTabImage, friendsTabText);

            // From the friends tab itself (0) this is false. From any tab with a higher index it
            // is true, so the friends list enters from the left.
            bool slideRight = currentFriendsTabIndex > 0;
            AnimateFriendsTabTransition(GetCurrentFriendsTabPanel(), friendsTabController, slideRight);
            // The index is updated after the outgoing panel has been looked up from the old index.
            currentFriendsTabIndex = 0;

            // Whatever the transition does, the sub-panel visibility is then set directly: the
            // other three are hidden and the friends panel is shown, skipping any that are
            // unassigned.
            if (findFriendsTabController != null) findFriendsTabController.SetActive(false);
            if (requestsTabController != null) requestsTabController.SetActive(false);
            if (blockedTabController != null) blockedTabController.SetActive(false);

            if (friendsTabController != null) friendsTabController.SetActive(true);

            // Re-open the slide panel in case it became hidden (e.g., after leaving a match).
            friendsPanelController?.ScrollFriendsListToTop();
            friendsPanelController?.EnsureFriendsPanelOpen();

            Debug.Log("[Menu] 📋 Friends Tab activated (index 0)");
        }

        private void OnFindFriendsTabClicked()
        {
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.PlayUIClickSound();
            }

            SetFriendsTabBarAlphaAndText(findFriendsTabImage, findFriendsTabText);

            // From friends (0) this is false. From requests or blocked, which have indexes above
            // 1, it is true.
            bool slideRight = currentFriendsTabIndex > 1;
            AnimateFriendsTabTransition(GetCurrentFriendsTabPanel(), findFriendsTabController, slideRight);
            currentFriendsTabIndex = 1;

            // The same direct visibility reset is done here, this time leaving only the
            // find-friends panel active.
            if (friendsTabController != null) friendsTabController.SetActive(false);
            if (requestsTabController != null) requestsTabController.SetActive(false);
            if (blockedTabController != null) blockedTabController.SetActive(false);

            if (findFriendsTabController != null) findFriendsTabController.SetActive(true);

            Debug.Log("[Menu] 🔍 Find Friends Tab activated (index 1)");
        }

        private void OnFindFriendSearchClicked()
        {
            if (findFriendSearchInputField == null)
            {
                Debug.LogError("[Menu] findFriendSearchInputField is null!");
                return;
            }

            // Only numeric IDs are searched. " 42 " is trimmed and parses to 42. A nickname such
            // as "abc", or a number outside the int range, fails TryParse and only logs an error.
            string searchText = findFriendSearchInputField.text.Trim();
            if (string.IsNullOrEmpty(searchText))
            {
                Debug.LogWarning("[Menu] Search field is empty!");
                return;
            }

            // Пробуем распарсить как ID пользователя (число)
            if (int.TryParse(searchText, out int userId))
            {
                Debug.Log($"[Menu] 🔍 Searching for friend with ID: {userId}");
                StartCoroutine(SearchFriendByIdCoroutine(userId));
            }
            else
            {
                Debug.LogError("[Menu] Invalid user ID format!");
            }
        }

        private IEnumerator SearchFriendByIdCoroutine(int userId)
        {
            // Without the list container there is nowhere to put results, so the request is never
            // sent.
            if (findFriendsListContent == null)
            {
                Debug.LogError("[Menu] findFriendsListContent is null!");
                yield break;
            }

            // Clear previous search results
            foreach (Transform child in findFriendsListContent)
            {
                // Old rows are removed before the request, so at most one result row is left from
                // each search.
                Destroy(child.gameObject);
            }

            WWWForm form = new WWWForm();
            // The ID is sent as a form field in a POST body, not in the query string.
            form.AddField("userId", userId);

            UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Post(
                "https://game-backend.example/TS/search_user.php",
                form
            );

            yield return www.SendWebRequest();

            if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                string responseText = www.downloadHandler.text;

                // Try to parse as UserProfile
                Accounts.UserProfile userProfile = null;
                try
                {
                    // If JsonUtility throws, userProfile stays null and neither branch below runs,
                    // so the list simply stays empty.
                    userProfile = JsonUtility.FromJson<Accounts.UserProfile>(responseText);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Menu] Error parsing response: {ex.Message}");
                }

                // A profile counts as found only when it parsed and its error field is empty.
                if (userProfile != null && string.IsNullOrEmpty(userProfile.error))
                {
                    Debug.Log($"[Menu] ✅ User found: {userProfile.nickname}");
                    // A non-numeric id makes int.Parse throw, which ends the coroutine before a
                    // row is shown.
                    int foundUserId = int.Parse(userProfile.id);

                    // Запрашиваем статус напрямую по userId (до добавления в друзья)
                    if (PlayerStatusManager.Instance != null)
                    {
                        // Запрашиваем статус напрямую по userId
                        PlayerStatusManager.Instance.RequestFriendsStatusUpdate(new System.Collections.Generic.List<int> { foundUserId });

                        // Ждём обновления статуса (не блокируем поток)
                        yield return new WaitForSeconds(0.5f);
                    }

                    DisplayFoundFriend(userProfile);
                }
                else if (userProfile != null)
                {
                    Debug.LogError($"[Menu] User not found or error: {userProfile.error}");
                }
            }
            else
            {
                Debug.LogError($"[Menu] Search error: {www.error}");
            }
        }

        /// <summary>
        /// Builds the single search-result row. It takes the friendship flag from IsFriendAlready
        /// and the status label and colour from PlayerStatusManager, falling back to the default
        /// label and grey when there is no manager. It then wires the profile and add-friend
        /// callbacks and starts the image loads.
        /// </summary>
        private void DisplayFoundFriend(Accounts.UserProfile userProfile)
        {
            if (findFriendRowViewPrefab == null)
            {
                Debug.LogError("[Menu] findFriendRowViewPrefab is null!");
                return;
            }

            // The id is parsed again here because DisplayFoundFriend only receives the profile
            // object.
            int currentUserId = int.Parse(userProfile.id);
            bool isAlreadyFriend = IsFriendAlready(currentUserId);

            // Instantiate the prefab
            GameObject friendRowGO = Instantiate(findFriendRowViewPrefab, findFriendsListContent);
            FindFriendRowView friendRowView = friendRowGO.GetComponent<FindFriendRowView>();
            if (friendRowView != null)
            {
                // Получаем статус игрока из PlayerStatusManager
                string clanStatus = "Не в игре";
                Color avatarColor = Color.gray;
                if (PlayerStatusManager.Instance != null)
                {
                    string status = PlayerStatusManager.Instance.GetPlayerStatus(currentUserId);
                    clanStatus = PlayerStatusManager.Instance.GetRussianStatus(status);
                    avatarColor = PlayerStatusManager.Instance.GetStatusColor(status);
                }

                friendRowView.SetupFriendData(
                    currentUserId,
                    userProfile.nickname,
                    null, // Avatar will be loaded separately
                    clanStatus,
                    null,
                    isAlreadyFriend,
                    "Добавить в друзья",
                    userProfile.is_media == 1,
                    userProfile.media_channel_url ?? ""
                );

                // Применяю цвет статуса к аватарке
                friendRowView.SetAvatarStatusColor(avatarColor);

                // The second callback routes the row's main button through AddFriendRequest, which
                // is where repeat clicks are filtered.
                friendRowView.SetCallbacks(
                    (int id) => ShowFriendProfile(id, userProfile.nickname),
                    (int id) => AddFriendRequest(id),
                    null // Outgoing requests have no accept/reject
                );

                if (!string.IsNullOrEmpty(userProfile.profile_image))
                {
                    // On a cache hit, the avatar is applied in the same frame and the layout is
                    // rebuilt at once. On a miss, or if the row has no avatar image, a download is
                    // started with avatar version 0.
                    if (UnifiedImageCache.TryGetAvatar(currentUserId, 0, userProfile.profile_image, out Texture2D cachedAvatar)
                        && friendRowView.avatarImage != null)
                    {
                        friendRowView.avatarImage.texture = cachedAvatar;
                        RectTransform rowRect = friendRowView.avatarImage.GetComponent<RectTransform>();
                        if (rowRect != null)
                            LayoutRebuilder.ForceRebuildLayoutImmediate(rowRect);
                        Canvas.ForceUpdateCanvases();
                    }
                    else
                    {
                        StartCoroutine(LoadAvatarForFriendRow(userProfile.profile_image, friendRowView, currentUserId, 0));
                    }
                }

                // Load mini profile background
                if (!string.IsNullOrEmpty(userProfile.id) && friendRowView.backgroundImage != null)
                {
                    // The background is loaded in two steps: a settings lookup and then the image
                    // download. Both run as coroutines, so the row appears before they finish.
                    StartCoroutine(LoadMiniProfileBackgroundForFriendRow(int.Parse(userProfile.id), friendRowView));
                }

                Debug.Log($"[Menu] ✅ Friend row displayed: {userProfile.nickname}");
            }
            else
            {
                Debug.LogError("[Menu] FindFriendRowView component not found on prefab!");
            }
        }

        /// <summary>
        /// A positive userId uses the per-user avatar cache keyed by ID and version. Any other
        /// value downloads the plain URL under the "avatar_" prefix. The texture arrives through
        /// the callback, and a null result leaves the current image unchanged.
        /// </summary>
        private IEnumerator LoadAvatarForFriendRow(string avatarUrl, FindFriendRowView rowView, int userId = 0, int avatarVersion = 0)
        {
            if (string.IsNullOrEmpty(avatarUrl) || rowView == null || rowView.avatarImage == null)
                yield break;

            Texture2D texture = null;
            if (userId > 0)
            {
                yield return UnifiedImageCache.DownloadAvatarCoroutine(
                    userId,
                    avatarVersion,
                    avatarUrl,
                    tex => texture = tex);
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(
                    avatarUrl,
                    "avatar_",
                    tex => texture = tex);
            }

            if (texture == null)
                yield break;

            // The row has to be re-checked because it may have been destroyed while the download
            // ran; Unity's overloaded equality then reports it as null.
            rowView.avatarImage.texture = texture;

            // ForceRebuildLayoutImmediate заставляет RawImage немедленно обновить размеры
            // по новой текстуре. Без этого RawImage сохраняет старые размеры до следующего кадра.
            RectTransform rowRect = rowView.avatarImage.GetComponent<RectTransform>();
            if (rowRect != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(rowRect);
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// A custom background is applied only when the response status is "success", fonMINIOn is
        /// "1" and the URL is non-empty. In every other case, including a parse exception or a
        /// failed request, the row is put back to its default background.
        /// </summary>
        private IEnumerator LoadMiniProfileBackgroundForFriendRow(int userId, FindFriendRowView rowView)
        {
            string url = $"https://game-backend.example/TS/loading_minifon_clan_player.php?user_id={userId}";
            UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Get(url);

            yield return www.SendWebRequest();

            if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                try
                {
                    Clan.MiniProfileResponse response = JsonUtility.FromJson<Clan.MiniProfileResponse>(www.downloadHandler.text);

                    if (response.status == "success" && response.fonMINIOn == "1" && !string.IsNullOrEmpty(response.fonMINI_url))
                    {
                        StartCoroutine(LoadBackgroundImageForFriendRow(response.fonMINI_url, rowView));
                    }
                    else
                    {
                        // Restore default values from Inspector
                        if (rowView.backgroundImage != null)
                            rowView.RestoreDefaultMiniProfileBackground();
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Menu] Error parsing mini profile response: {ex.Message}");
                    // Restore default values from Inspector
                    if (rowView.backgroundImage != null)
                        rowView.RestoreDefaultMiniProfileBackground();
                }
            }
            else
            {
                Debug.LogError($"[Menu] Failed to load mini profile background: {www.error}");
                // Restore default values from Inspector
                if (rowView.backgroundImage != null)
                    rowView.RestoreDefaultMiniProfileBackground();
            }
        }

        private IEnumerator LoadBackgroundImageForFriendRow(string backgroundUrl, FindFriendRowView rowView)
        {
            if (string.IsNullOrEmpty(backgroundUrl) || rowView == null || rowView.backgroundImage == null)
                yield break;

            // A cache hit returns before any download, but it still wraps the texture in a new
            // Sprite and applies the same 120/255 alpha as the download path.
            if (UnifiedImageCache.TryGetTexture(backgroundUrl, out Texture2D cachedBg, "mini_profile_bg_"))
            {
                // The sprite covers the whole texture with a centred pivot. Only alpha is changed
                // on the colour, so the Inspector tint's RGB is kept.
                Sprite cachedSprite = Sprite.Create(cachedBg, new Rect(0, 0, cachedBg.width, cachedBg.height), new Vector2(0.5f, 0.5f));
                rowView.backgroundImage.sprite = cachedSprite;
                Color color = rowView.backgroundImage.color;
                color.a = 120f / 255f;
                rowView.backgroundImage.color = color;
                yield break;
            }

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(
                backgroundUrl,
                "mini_profile_bg_",
                tex => texture = tex);

            // The row is re-checked after the download because a new search may have destroyed it
            // in the meantime.
            if (texture != null && rowView != null && rowView.backgroundImage != null)
            {
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                rowView.backgroundImage.sprite = sprite;

                // Set alpha channel to 120/255 (background overlay)
                Color color = rowView.backgroundImage.color;
                color.a = 120f / 255f;
                rowView.backgroundImage.color = color;

                Debug.Log($"[Menu] ✅ Background loaded: {rowView.gameObject.name}");
            }
        }

        /// <summary>
        /// Does a linear scan of the friends list from ResolveFriendsComponent. It returns false
        /// when the component cannot be found.
        /// </summary>
        private bool IsFriendAlready(int friendId)
        {
            FriendsController friendsController = ResolveFriendsComponent();
            if (friendsController != null)
            {
                var currentFriends = friendsController.GetCurrentFriends();
                foreach (var friend in currentFriends)
                {
                    if (friend != null && friend.id == friendId)
                        return true;
                }
            }
            return false;
        }

        private JObject BuildFriendWsMessage(string type, int friendId, string status = null)
        {
            // The sender ID comes from the ProfileManager instance when one exists, and from
            // SessionManager.UserId otherwise.
            int senderId = ProfileManager.instance?.userId ?? SessionManager.UserId;
            JObject wsMsg = new JObject
            {
                ["type"] = type,
                ["friendId"] = friendId,
                ["userId"] = senderId
            };
            // The session token is added to every message. A "status" key is added only when a
            // non-empty status is passed. Example: ("friend_send_request", 42) gives type,
            // friendId 42 and the sender's userId, plus the token fields.
            SessionManager.AddTokenToJObject(wsMsg);
            if (!string.IsNullOrEmpty(status))
                wsMsg["status"] = status;
            return wsMsg;
        }

        /// <summary>
        /// Rate limiting: только одна попытка на пользователя, пока сервер не подтвердит (friend_request_sent)
        /// или не вернёт ошибку (friend_error) / не произойдёт отправка по HTTP (fallback).
        /// </summary>
        private void AddFriendRequest(int friendId)
        {
            // _sentFriendRequestUserIds holds requests known to have gone through. They stay
            // blocked until ClearFriendRequestPending removes them.
            if (_sentFriendRequestUserIds.Contains(friendId))
            {
                Debug.LogWarning($"[Menu] Заявка пользователю {friendId} уже отправлена");
                return;
            }

            // The Add call doubles as the check: a false result means a request to this ID is
            // already in flight.
            if (!_friendRequestInFlight.Add(friendId))
            {
                Debug.LogWarning($"[Menu] Заявка пользователю {friendId} уже отправляется");
                return;
            }

            Debug.Log($"[Menu] 🤝 Sending friend request to user {friendId}");
            // The row's button is locked before the coroutine starts, so a second click cannot
            // reach the send path.
            LockFindFriendRowAction(friendId, true);
            StartCoroutine(AddFriendCoroutine(friendId));
        }

        /// <summary>
        /// Only the first row whose UserId matches is changed. If no row matches, or the list is
        /// missing, nothing happens. A null buttonText is passed through to SetPrimaryActionLocked.
        /// </summary>
        private void LockFindFriendRowAction(int userId, bool locked, string buttonText = null)
        {
            if (findFriendsListContent == null)
            {
                return;
            }

            foreach (Transform child in findFriendsListContent)
            {
                FindFriendRowView rowView = child.GetComponent<FindFriendRowView>();
                if (rowView != null && rowView.UserId == userId)
                {
                    rowView.SetPrimaryActionLocked(locked, buttonText);
                    return;
                }
            }
        }

        /// <summary>
        /// Moves the ID from in-flight to sent and relabels its row. From then on AddFriendRequest
        /// rejects that ID.
        /// </summary>
        private void MarkFriendRequestSent(int userId)
        {
            _friendRequestInFlight.Remove(userId);
            _sentFriendRequestUserIds.Add(userId);
            LockFindFriendRowAction(userId, true, "Заявка отправлена");
        }

        /// <summary>
        /// Removes the ID from both sets and unlocks its row, so the user can send the request
        /// again.
        /// </summary>
        private void ClearFriendRequestPending(int userId)
        {
            _friendRequestInFlight.Remove(userId);
            _sentFriendRequestUserIds.Remove(userId);
            LockFindFriendRowAction(userId, false);
        }

        private IEnumerator AddFriendCoroutine(int userId)
        {
            // The user ID falls back to 0 when there is no ProfileManager instance, and 0 is
            // treated as not logged in.
            int currentUserId = Accounts.ProfileManager.instance?.userId ?? 0;

            if (currentUserId == 0)
            {
                Debug.LogError("[Menu] Current user ID not set!");
                yield break;
            }

            if (userId == currentUserId)
            {
                Debug.LogWarning("[Menu] Cannot add yourself as a friend!");
                yield break;
            }

            // ПРИОРИТЕТ 1: WebSocket (быстро, без HTTP ответа — сервер шлёт friend_request_sent).
            // Не делаем optimistic update — ждём friend_request_sent / friend_error.
            if (testServer != null && testServer.IsReadyToSend)
            {
                // Only a failed send clears the pending state here. A successful send leaves the
                // ID in flight and the row locked, and this coroutine never marks it as sent.
                JObject wsMsg = BuildFriendWsMessage("friend_send_request", userId);
                testServer.SendServerMessage(wsMsg, (success) =>
                {
                    if (!success)
                    {
                        Debug.LogError($"[Menu] ❌ WS send failed for friend request to {userId}");
                        ClearFriendRequestPending(userId);
                    }
                });
                Debug.Log($"[Menu] 📤 Friend request queued via WS to {userId} (waiting for server ack)");
                yield break;
            }

            // ПРИОРИТЕТ 2: HTTP POST fallback (когда WebSocket недоступен).
            // _friendRequestInFlight уже выставлен в AddFriendRequest — снимаем до await, иначе второй
            // клик по строке поиска (или снова тот же ID) заблокируется.
            _friendRequestInFlight.Remove(userId);
            // The row is unlocked together with the in-flight entry, so the button can be pressed
            // again during the HTTP wait. A repeat press that gets through AddFriendRequest's two
            // set checks starts another request.
            LockFindFriendRowAction(userId, false);

            JObject requestData = new JObject
            {
                ["friendId"] = userId
            };
            string jsonData = requestData.ToString();
            // The body is the serialized JObject, for example {"friendId": 42}. The request
            // carries authentication built by SessionManager for the current user.
            UnityEngine.Networking.UnityWebRequest www = SessionManager.CreateAuthenticatedApiRequest(
                "https://vps.game-backend.example:8888/api/friends/requests",
                "POST",
                currentUserId,
                jsonData);
            yield return www.SendWebRequest();

            if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                string responseText = www.downloadHandler.text;
                try
                {
                    Accounts.ServerResponse response = JsonUtility.FromJson<Accounts.ServerResponse>(responseText);
                    // A non-empty success field marks the request as sent and reloads the outgoing
                    // list. If instead the error field is set, the row is unlocked for a retry. A
                    // parse exception is only logged.
                    if (!string.IsNullOrEmpty(response.success))
                    {
                        Debug.Log($"[Menu] ✅ Friend request sent successfully: {response.success}");
                        MarkFriendRequestSent(userId);
                        StartCoroutine(LoadAndDisplayOutgoingRequests());
                        yield break;
                    }

                    if (!string.IsNullOrEmpty(response.error))
                    {
                        Debug.LogWarning($"[Menu] ⚠️ Error: {response.error}");
                        ClearFriendRequestPending(userId);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Menu] Error parsing response: {ex.Message}");
                }
            }
            else
            {
                Debug.LogError($"[Menu] Request failed: {www.error}");
                // A transport failure clears the pending state, so the ID can be tried again.
                ClearFriendRequestPending(userId);
            }
        }
    }
}
