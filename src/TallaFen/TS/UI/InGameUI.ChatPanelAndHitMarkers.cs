/*
 * Drives the in-game chat UI and the combat feedback overlays. Switching the chat channel updates
 * the button visuals, rebuilds the full history list and resyncs the per-player rows. Those rows
 * follow the network player list, and their avatars load through UnifiedImageCache. Two
 * collections keyed by cache key, pendingChatAvatarRows and loadingChatAvatarUrls, let one
 * download serve every row waiting on it. The damage-direction marker shares
 * hitmarkerSourcePosition and isHitmarkerTracking between ShowDamageIndicator, its animation
 * coroutine and UpdateHitmarkerDirection. The rest handles hit, kill and screen fades, spawn-menu
 * choice, team scores and control setup after a spawn.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine.Networking;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the full history from scratch. It destroys every child under
        /// ChatHistoryContent, then makes one entry for each chatHistory message that is in the
        /// active channel and flagged includeInFullHistory.
        /// </summary>
        private void UpdateFullChatHistory()
        {
            if (ChatHistoryContent == null) return;

            // Очищаем старые объекты
            foreach (Transform child in ChatHistoryContent)
            {
                // Destroy takes effect at the end of the frame, so the old children are only
                // queued for removal here and the loop over the transform is not disturbed.
                Destroy(child.gameObject);
            }

            // Falls back to the simple chat entry prefab when no dedicated history prefab is
            // assigned.
            GameObject sourcePrefab = ChatHistoryEntryPrefab != null ? ChatHistoryEntryPrefab : ChatEntryPrefab;

            // Заполняем только сообщения активного канала
            foreach (var message in chatHistory)
            {
                if (message.channel != activeChatChannel) continue;
                if (!message.includeInFullHistory) continue;

                GameObject newEntry = Instantiate(sourcePrefab, ChatHistoryContent);
                Text entryText = newEntry.GetComponent<Text>();
                // A prefab without a Text component gets one added, so the entry can still show
                // the message.
                if (entryText == null) entryText = newEntry.AddComponent<Text>();
                // Rich text is enabled so colour tags inside message.text render instead of
                // showing as raw markup.
                entryText.supportRichText = true;
                entryText.text = message.text;
                entryText.fontSize = 24;
                entryText.color = Color.white;
                entryText.horizontalOverflow = HorizontalWrapMode.Wrap;
                entryText.verticalOverflow = VerticalWrapMode.Overflow;
                // Stores the new object on the message, so other code can reach the full-history
                // object for that message.
                message.uiObjectFull = newEntry;
            }
        }


        private void SwitchChatChannel(ChatChannel channel)
        {
            // Returns early when the channel is already active, so repeated clicks neither replay
            // the click sound nor rebuild both lists.
            if (activeChatChannel == channel) return;

            // The channel is stored first because the three refresh calls below all read
            // activeChatChannel.
            activeChatChannel = channel;
            PlayerStatusManager.Instance?.PlayUiClick(false);
            UpdateChatChannelButtons();
            UpdateFullChatHistory();
            RefreshChatRowsRealtime();
        }


        private void UpdateChatChannelButtons()
        {
            // Only two states are drawn: any channel other than Global highlights the Team button.
            bool isGlobal = activeChatChannel == ChatChannel.Global;
            SetChatButtonVisual(ChatGlobalButtonImage, ChatGlobalButtonText, isGlobal);
            SetChatButtonVisual(ChatTeamButtonImage, ChatTeamButtonText, !isGlobal);
        }


        private void SetChatButtonVisual(Image buttonImage, Text buttonText, bool isSelected)
        {
            if (buttonImage != null)
            {
                var color = buttonImage.color;
                // Only alpha changes and RGB is kept. Selected is 100/255 (about 0.39) and
                // unselected is 170/255 (about 0.67).
                color.a = isSelected ? 100f / 255f : 170f / 255f;
                buttonImage.color = color;
            }

            if (buttonText != null)
            {
                buttonText.color = isSelected ? chatSelectedTextColor : chatUnselectedTextColor;
            }
        }


        private void ShowChatPanelAnimated()
        {
            if (ChatInputPanel == null) return;
            // The layer stack is applied and the panel activated before the fade, so the panel is
            // visible while its alpha rises. A show always starts from alpha 0.
            ApplyCanvasLayerStack(true);
            ChatInputPanel.SetActive(true);

            var canvasGroup = ChatInputPanel.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = ChatInputPanel.AddComponent<CanvasGroup>();
            }

            // Stops a running fade, such as a half-finished hide, so two coroutines do not fight
            // over alpha. Otherwise the hide's last step could deactivate the panel just after it
            // opened.
            if (chatPanelFadeCoroutine != null)
            {
                StopCoroutine(chatPanelFadeCoroutine);
            }
            chatPanelFadeCoroutine = StartCoroutine(FadeCanvasGroup(canvasGroup, 0f, 1f, chatFadeDuration, true));
        }


        private void HideChatPanelAnimated()
        {
            if (ChatInputPanel == null) return;

            var canvasGroup = ChatInputPanel.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = ChatInputPanel.AddComponent<CanvasGroup>();
            }

            if (chatPanelFadeCoroutine != null)
            {
                StopCoroutine(chatPanelFadeCoroutine);
            }
            // A hide fades from the current alpha, so interrupting a show does not jump.
            // keepActive false lets the fade switch the panel off once it reaches 0.
            chatPanelFadeCoroutine = StartCoroutine(FadeCanvasGroup(canvasGroup, canvasGroup.alpha, 0f, chatFadeDuration, false));
        }


        /// <summary>
        /// Lerps alpha over unscaled time, so the fade still runs when Time.timeScale is 0. The
        /// group is interactable during the fade and afterwards only if the target is visible.
        /// Fading out with keepActive false also deactivates the object, undoes the layer stack and
        /// asks the controls bridge to recompute its input block.
        /// </summary>
        private IEnumerator FadeCanvasGroup(CanvasGroup canvasGroup, float from, float to, float duration, bool keepActive)
        {
            if (canvasGroup == null) yield break;

            // The 0.01 s floor avoids dividing by zero when duration is 0 or negative.
            float safeDuration = Mathf.Max(0.01f, duration);
            canvasGroup.alpha = from;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;

            float t = 0f;
            while (t < safeDuration)
            {
                t += Time.unscaledDeltaTime;
                // On the last frame t/safeDuration can pass 1, but Mathf.Lerp clamps it, so alpha
                // never overshoots the target.
                canvasGroup.alpha = Mathf.Lerp(from, to, t / safeDuration);
                yield return null;
            }

            canvasGroup.alpha = to;
            // A threshold is used instead of an exact compare to 1, so a target of 1 counts as
            // visible.
            bool isVisible = to > 0.99f;
            canvasGroup.interactable = isVisible;
            canvasGroup.blocksRaycasts = isVisible;

            if (!isVisible && !keepActive)
            {
                canvasGroup.gameObject.SetActive(false);
                ApplyCanvasLayerStack(false);
                ControlsSceneUIBridge.Instance?.RefreshControlsInputBlock();
            }
        }


        // Локальные ряды чата обновляются в realtime без UI-сетевых RPC.
        private void RefreshChatRowsRealtime()
        {
            // Builds the visible player list and sorts it by nickname. It then reuses or creates
            // one ChatRowView per player ID in chatRowsById, refreshes its data and avatar, and
            // finally destroys rows whose IDs were not shown.
            if (ChatPlayersContent == null || ChatRowViewPrefab == null) return;

            List<MultiplayerPlayer> visiblePlayers = new List<MultiplayerPlayer>();
            MultiplayerPlayer localPlayer = MultiplayerNetwork.player;
            if (activeChatChannel == ChatChannel.Team)
            {
                // In the Team channel, a missing local player or one with Team.none leaves the
                // list empty, so every existing row is removed below.
                MultiplayerTeams.Team myTeam = localPlayer != null ? localPlayer.GetTeam() : MultiplayerTeams.Team.none;
                if (myTeam != MultiplayerTeams.Team.none)
                {
                    foreach (var player in MultiplayerNetwork.playerList)
                    {
                        if (player == null) continue;
                        if (player.GetTeam() == myTeam)
                        {
                            visiblePlayers.Add(player);
                        }
                    }
                }
            }
            else
            {
                // The Global channel lists every player who has a team; players with Team.none are
                // left out.
                foreach (var player in MultiplayerNetwork.playerList)
                {
                    if (player == null) continue;
                    if (player.GetTeam() != MultiplayerTeams.Team.none)
                    {
                        visiblePlayers.Add(player);
                    }
                }
            }

            // Sorts with a case-insensitive ordinal compare, so "alice" comes before "Bob". Only
            // new rows are appended in this order; reused rows keep their place in the hierarchy.
            visiblePlayers.Sort((a, b) => string.Compare(a.NickName, b.NickName, System.StringComparison.OrdinalIgnoreCase));

            HashSet<int> activePlayerIds = new HashSet<int>();
            foreach (var player in visiblePlayers)
            {
                int playerId = player.ID;
                activePlayerIds.Add(playerId);

                ChatRowView row;
                // A missing dictionary entry and a destroyed row (Unity null) both lead to a fresh
                // instance.
                if (!chatRowsById.TryGetValue(playerId, out row) || row == null)
                {
                    GameObject rowObject = Instantiate(ChatRowViewPrefab, ChatPlayersContent);
                    row = rowObject.GetComponent<ChatRowView>();
                    if (row == null)
                    {
                        // If the prefab lacks ChatRowView, the instance is removed and this player
                        // gets no row on this pass. The attempt repeats on the next refresh.
                        Debug.LogError("[InGameUI] ChatRowView component is missing on ChatRowViewPrefab");
                        Destroy(rowObject);
                        continue;
                    }
                    chatRowsById[playerId] = row;
                }

                DevModAppearance.ResolveChatNameColor(player, GetChatNameColor(player.GetTeam()));
                // The nickname colour is one hex value for red, another for blue and grey for any
                // other team.
                string colorHex = player.GetTeam() == MultiplayerTeams.Team.red ? "#FFAC5A" :
                                  player.GetTeam() == MultiplayerTeams.Team.blue ? "#92B8FF" : "#CCCCCC";
                string taggedNick = DevModAppearance.FormatNickRichText(player, player.NickName, colorHex);
                string idText = DevModAppearance.GetDisplayIdText(player);
                // The ID colour is null when DevModAppearance reports no custom colour for the
                // player.
                Color? idColor = DevModAppearance.TryGetIdColor(player, out Color idCol) ? (Color?)idCol : null;
                bool isMedia = IsMediaPhotonPlayer(player);
                // The row is refreshed on every pass, not only on creation, so team, nick and
                // media changes appear without recreating it.
                row.SetData(playerId, taggedNick, Color.white, idText, idColor, player,
                    colorHex, isMedia, GetMediaChannelUrl(player));
                TrySetChatRowAvatar(row, player);
            }

            // Stale IDs are collected first and removed after the loop, because a Dictionary
            // cannot be changed while it is being enumerated.
            List<int> staleIds = new List<int>();
            foreach (var pair in chatRowsById)
            {
                if (activePlayerIds.Contains(pair.Key)) continue;

                if (pair.Value != null)
                {
                    Destroy(pair.Value.gameObject);
                }
                staleIds.Add(pair.Key);
            }

            foreach (int staleId in staleIds)
            {
                chatRowsById.Remove(staleId);
            }
        }


        /// <summary>
        /// Reads "is_media" first and "isMedia" only if the first key is absent. A bool value is
        /// returned as is; otherwise only the strings "1" or "true" (any case) count as true, and a
        /// missing key gives false.
        /// </summary>
        private static bool IsMediaPhotonPlayer(MultiplayerPlayer player)
        {
            if (player == null || player.CustomProperties == null) return false;
            object raw = null;
            if (player.CustomProperties.ContainsKey("is_media"))
            {
                raw = player.CustomProperties["is_media"];
            }
            else if (player.CustomProperties.ContainsKey("isMedia"))
            {
                raw = player.CustomProperties["isMedia"];
            }
            if (raw is bool b) return b;
            return raw != null && (raw.ToString() == "1" || raw.ToString().Equals("true", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Uses the same two-key lookup order as IsMediaPhotonPlayer and always returns a string,
        /// empty when the key is absent or its value is null.
        /// </summary>
        private static string GetMediaChannelUrl(MultiplayerPlayer player)
        {
            if (player == null || player.CustomProperties == null) return "";
            if (player.CustomProperties.ContainsKey("media_channel_url"))
            {
                return player.CustomProperties["media_channel_url"]?.ToString() ?? "";
            }
            if (player.CustomProperties.ContainsKey("mediaChannelUrl"))
            {
                return player.CustomProperties["mediaChannelUrl"]?.ToString() ?? "";
            }
            return "";
        }


        private Color GetChatNameColor(MultiplayerTeams.Team team)
        {
            if (team == MultiplayerTeams.Team.red) return chatRedNameColor;
            if (team == MultiplayerTeams.Team.blue) return chatBlueNameColor;
            return chatNoneNameColor;
        }


        /// <summary>
        /// Tries sources in this order. With no URL it uses the default texture. Next comes the
        /// user-ID avatar cache when the ID is above 0, then the URL-keyed texture cache. Failing
        /// those, the row joins the waiting list and a download starts unless one is already
        /// running for the same key.
        /// </summary>
        private void TrySetChatRowAvatar(ChatRowView row, MultiplayerPlayer player)
        {
            if (row == null || player == null) return;

            string avatarUrl = GetAvatarUrlFromPhotonPlayer(player);
            int userId = GetUserIdFromPhotonPlayer(player);
            int avatarVer = GetAvatarVersionFromPhotonPlayer(player);
            // With a positive user ID, the key combines ID and avatar version, so a new version
            // gives a new key. Without one, the URL itself is the key.
            string chatCacheKey = userId > 0 ? UnifiedImageCache.GetAvatarCacheKey(userId, avatarVer, null) : avatarUrl;
            // The URL is set on the row before any texture is chosen, including the
            // default-texture case.
            row.SetAvatarUrl(avatarUrl);

            if (string.IsNullOrEmpty(avatarUrl))
            {
                row.SetAvatarTexture(UnifiedImageCache.GetDefaultAvatarTexture());
                return;
            }

            if (userId > 0 && UnifiedImageCache.TryGetAvatar(userId, avatarVer, avatarUrl, out Texture2D avatarTexture) && avatarTexture != null)
            {
                row.SetAvatarTexture(avatarTexture);
                return;
            }
            if (UnifiedImageCache.TryGetTexture(avatarUrl, out Texture2D cachedTexture, "avatar_") && cachedTexture != null)
            {
                row.SetAvatarTexture(cachedTexture);
                return;
            }

            if (!pendingChatAvatarRows.ContainsKey(chatCacheKey))
            {
                pendingChatAvatarRows[chatCacheKey] = new List<ChatRowView>();
            }
            // The Contains check stops a row being queued twice when refreshes repeat while a
            // download is in progress.
            if (!pendingChatAvatarRows[chatCacheKey].Contains(row))
            {
                pendingChatAvatarRows[chatCacheKey].Add(row);
            }

            // Only one coroutine runs per key; later requests for that key just add their row to
            // the pending list.
            if (!loadingChatAvatarUrls.Contains(chatCacheKey))
            {
                StartCoroutine(LoadChatAvatarTexture(avatarUrl, chatCacheKey, userId, avatarVer));
            }
        }


        /// <summary>
        /// Marks the key as loading and downloads through the ID-based or URL-based path. It then
        /// gives the result to every waiting row that still exists and clears both entries, so a
        /// later refresh can retry.
        /// </summary>
        private IEnumerator LoadChatAvatarTexture(string avatarUrl, string cacheKey, int userId, int avatarVer)
        {
            loadingChatAvatarUrls.Add(cacheKey);
            Texture2D texture = null;
            if (userId > 0)
            {
                yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVer, avatarUrl, t => { texture = t; });
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(avatarUrl, "avatar_", t => { texture = t; });
            }

            // Rows queued during the download are included, because they were added to this same
            // list object.
            if (pendingChatAvatarRows.TryGetValue(cacheKey, out var rows))
            {
                // A failed download still resolves waiting rows, using the default avatar, so no
                // row is left blank.
                Texture2D finalTexture = texture != null ? texture : UnifiedImageCache.GetDefaultAvatarTexture();
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i] != null)
                    {
                        rows[i].SetAvatarTexture(finalTexture);
                    }
                }
            }

            loadingChatAvatarUrls.Remove(cacheKey);
            pendingChatAvatarRows.Remove(cacheKey);
        }
		
		/// <summary>
		/// Destroys the simple overlay object of any message older than messageLifetime seconds of
		/// scaled Time.time. It nulls the reference so the object is not destroyed twice, and the
		/// message stays in chatHistory for the full list.
		/// </summary>
		private void ChatSimpleMessagesAutoHide()
		{
		    float now = Time.time;

		    // Проверяем все сообщения
		    for (int i = chatHistory.Count - 1; i >= 0; i--)
		    {
		        var message = chatHistory[i];

		        // Скрываем сообщения старше messageLifetime
		        if (message.uiObjectSimple != null && now - message.time > messageLifetime)
		        {
		            // Удаляем простой объект
		            Destroy(message.uiObjectSimple);
		            message.uiObjectSimple = null;
		        }
		    }

		    // Убираем null объекты из списка
		    chatSimpleObjects.RemoveAll(obj => obj == null);
		}

        public void DoHitMarker()
        {
            // The parameterless overload shows a plain hit with the default colour.
            DoHitMarker(false, false);
        }

        public void DoHitMarker(bool headshot, bool wallbang)
        {
            if (Hitmarker == null) return;

            // A headshot takes precedence when both flags are set.
            if (headshot)
            {
                Hitmarker.color = new Color(1.0f, 0.78f, 0.18f, 1f);
            }
            else if (wallbang)
            {
                Hitmarker.color = new Color(0.35f, 0.8f, 1.0f, 1f);
            }
            else
            {
                Hitmarker.color = _hitmarkerDefaultColor;
            }

            // Holds full alpha for 1 s, then lowers alpha by 0.05 every 0.05 s, about one more
            // second.
            StartCoroutine(ShowTimedImageFadeOut(Hitmarker, 1f, 0.05f));
        }

        public void DoKillHitMarker()
        {
            // Специальный красный маркер при добивании
            if (HitmarkerKill != null)
            {
                var color = HitmarkerKill.color;
                // Forces the kill marker to red at full alpha on every call, whatever colour was
                // set in the inspector.
                color.r = 1f; color.g = 0.15f; color.b = 0.15f; color.a = 1f;
                HitmarkerKill.color = color;
                // Activated because the fade only changes alpha; nothing here deactivates it
                // again.
                HitmarkerKill.gameObject.SetActive(true);
                StartCoroutine(ShowTimedImageFadeOut(HitmarkerKill, 1f, 0.05f));
            }
        }

        public void DoHitscreen(float TimeToShow)
        {
            // Uses the same 1 s hold and 0.05 stepping as the hit marker.
            StartCoroutine(ShowTimedImageFadeOut(Hitscreen, 1f, 0.05f));
        }

         public void LevelFadeIn()
        {
            // Holds 0.05 s, then steps alpha by 0.01. WaitForSeconds cannot end sooner than the
            // next frame, so about 100 steps take roughly 1.7 s at 60 fps.
            StartCoroutine(ShowTimedImageFadeOut(LevelFadeInImage, 0.05f, 0.01f));
        }

         public void ShowDamageIndicator(Vector3 damageSourcePosition)
        {
            // Проверяем ссылки
            if (HitMarkerOnMe == null || CenterHitMarker == null)
            {
                return;
            }

            // Останавливаем предыдущую анимацию если есть
            if (currentHitmarkerCoroutine != null)
            {
                StopCoroutine(currentHitmarkerCoroutine);
            }

            // Stores the source and turns tracking on before the animation starts, so
            // UpdateHitmarkerDirection can aim the marker from the first frame.
            hitmarkerSourcePosition = damageSourcePosition;
            isHitmarkerTracking = true;
            currentHitmarkerCoroutine = StartCoroutine(ShowHitmarkerAnimation());
        }
        
        /// <summary>
        /// Rotates CenterHitMarker toward the last damage source in the horizontal plane, at most
        /// once per HITMARKER_UPDATE_INTERVAL.
        /// </summary>
        private void UpdateHitmarkerDirection()
        {
            // Throttle: not every frame is needed for a smooth-enough marker turn.
            if (Time.time - lastHitmarkerUpdateTime < HITMARKER_UPDATE_INTERVAL) return;
            // The timestamp is updated before the tracking check, so the throttle runs even while
            // no marker is tracked.
            lastHitmarkerUpdateTime = Time.time;

            if (!isHitmarkerTracking || CenterHitMarker == null) return;

            // Camera.main is cached on first use, and again if the cached camera was destroyed.
            if (cachedCamera == null) cachedCamera = Camera.main;
            if (cachedCamera == null) return;

            Vector3 playerPosition = cachedCamera.transform.position;
            // Both vectors are flattened to the XZ plane and renormalized. A source straight above
            // or below flattens to zero, Atan2(0, 0) gives 0 and the marker points forward.
            Vector3 directionToEnemy = (hitmarkerSourcePosition - playerPosition).normalized;
            directionToEnemy.y = 0;
            directionToEnemy = directionToEnemy.normalized;

            Vector3 playerForward = cachedCamera.transform.forward;
            playerForward.y = 0;
            playerForward = playerForward.normalized;

            // Gives a signed angle from -180 to 180. A source directly to the right gives cross.y
            // = 1 and dot = 0, so 90°, and the -90° Z rotation turns the marker clockwise toward
            // the right.
            float angle = Mathf.Atan2(Vector3.Cross(playerForward, directionToEnemy).y,
                                    Vector3.Dot(playerForward, directionToEnemy)) * Mathf.Rad2Deg;

            CenterHitMarker.rotation = Quaternion.Euler(0, 0, -angle);
        }

       /// <summary>
       /// Shows HitMarkerOnMe at full alpha for 2 s of scaled time, then fades it over 1 s. It then
       /// stops tracking, hides the marker and clears the handle. If a new hit stops it first,
       /// these last steps are skipped, and the new call turns tracking back on.
       /// </summary>
       private IEnumerator ShowHitmarkerAnimation()
        {
            if (HitMarkerOnMe == null) yield break;

            HitMarkerOnMe.gameObject.SetActive(true);

            // Start fully visible
            Color color = HitMarkerOnMe.color;
            color.a = 1f;
            HitMarkerOnMe.color = color;

            // Keep fully visible for 2 seconds
            yield return new WaitForSeconds(2f);

            // Fade out over 1 second
            float fadeTime = 1f;
            float elapsed = 0f;

            while (elapsed < fadeTime)
            {
                // Uses scaled Time.deltaTime, unlike the chat fade, so this fade freezes while
                // timeScale is 0.
                elapsed += Time.deltaTime;
                color.a = Mathf.Lerp(1f, 0f, elapsed / fadeTime);
                HitMarkerOnMe.color = color;
                yield return null;
            }

            // Полностью скрываем после исчезновения
            isHitmarkerTracking = false;
            color.a = 0f;
            HitMarkerOnMe.color = color;
            HitMarkerOnMe.gameObject.SetActive(false);

            currentHitmarkerCoroutine = null;
        }

        /// <summary>
        /// Stepped fade-out: alpha starts at 1 and falls by TimeStep per wait until k drops below
        /// -TimeStep. Float rounding means the last alpha written is near zero rather than exactly
        /// zero. The image stays active.
        /// </summary>
        private IEnumerator ShowTimedImageFadeOut(Image FadeImage, float TimeBeforeStartFade, float TimeStep)
        {
            // Start fully visible
            Color imageColor = FadeImage.color;
            imageColor.a = 1f;
            FadeImage.color = imageColor;

            yield return new WaitForSeconds(TimeBeforeStartFade);

            for (float k = 1f; k >= -TimeStep; k -= TimeStep)
            {
                Color imageColorStep = FadeImage.color;
                imageColorStep.a = k;
                FadeImage.color = imageColorStep;
                yield return new WaitForSeconds(TimeStep);
            }
        }

        /// <summary>
        /// Mirror of the fade-out, from 0 up to 1. Accumulated float steps can end just below 1.
        /// </summary>
        private IEnumerator ShowTimedImageFadeInt(Image FadeImage, float TimeBeforeStartFade, float TimeStep)
        {
            Color imageColor = FadeImage.color;
            imageColor.a = 0f;
            FadeImage.color = imageColor;

            yield return new WaitForSeconds(TimeBeforeStartFade);

            for (float k = 0; k <= 1f; k += TimeStep)
            {
                Color imageColorStep = FadeImage.color;
                imageColorStep.a = k;
                FadeImage.color = imageColorStep;
                yield return new WaitForSeconds(TimeStep);
            }
        }

        /// <summary>
        /// Waits one frame, then picks a spawn menu. The new game mode hides both menus and raises
        /// ShowSpawnMenu, and competitive matchmaking rooms show neither. TDM-style types show the
        /// TDM menu and "DM" shows the DM menu; any other type leaves both unchanged.
        /// </summary>
        public IEnumerator ActivateUIWithDelay()
        {
            yield return null;

            if (instance != null && instance.PlayerHUDPanel != null)
            {
                if (GameManager.instance != null && GameManager.instance.IsNew2027GameMode())
                {
                    instance.TDMSpawnMenu?.SetActive(false);
                    instance.DMSpawnMenu?.SetActive(false);
                    EventManager.TriggerEvent("ShowSpawnMenu");
                    yield break;
                }

                if (IsCompetitiveMatchmakingRoom())
                {
                    yield break;
                }

                if (CurrentGameTypeUsesTdMSpawnMenu())
                {
                    instance.TDMSpawnMenu.SetActive(true);
                    instance.DMSpawnMenu.SetActive(false);
                }
                else if (GameManager.instance.CurrentGameType.GameTypeLoadName == "DM")
                {
                    instance.DMSpawnMenu.SetActive(true);
                    instance.TDMSpawnMenu.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Reads both team scores once and writes them to every assigned score text; null fields
        /// are skipped.
        /// </summary>
        public void RefreshTeamScoreHud()
        {
            int red = MultiplayerTeamsExtensions.GetTeamScore(MultiplayerTeams.Team.red);
            int blue = MultiplayerTeamsExtensions.GetTeamScore(MultiplayerTeams.Team.blue);
            if (RedTeamScoreText != null)
            {
                RedTeamScoreText.text = red.ToString();
            }
            if (BlueTeamScoreText != null)
            {
                BlueTeamScoreText.text = blue.ToString();
            }
            if (TDMScoreBoardTeamTText != null)
            {
                TDMScoreBoardTeamTText.text = red.ToString();
            }
            if (TDMScoreBoardTeamCTText != null)
            {
                TDMScoreBoardTeamCTText.text = blue.ToString();
            }
            if (TeamScoreTexts != null)
            {
                for (int i = 0; i < TeamScoreTexts.Length; i++)
                {
                    if (TeamScoreTexts[i] == null) continue;
                    Text textComponent = TeamScoreTexts[i].GetComponent<Text>();
                    if (textComponent == null) continue;
                    // A slot's team comes from its GameObject name: containing "blue" or "ct" in
                    // any case means blue, else red. "ScoreCT" shows blue and "ScoreT" shows red.
                    bool isBlueSlot = TeamScoreTexts[i].name.IndexOf("blue", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      TeamScoreTexts[i].name.IndexOf("ct", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    textComponent.text = isBlueSlot ? blue.ToString() : red.ToString();
                }
            }
        }




        /// <summary>
        /// Hides both spawn menus and shows the HUD unless the end-game panel is open. It then
        /// restores chat, leaves death mode, shows the timer if allowed, refreshes scores,
        /// reapplies controls and restores the combat HUD unless the radar is suppressed.
        /// </summary>
        public void OnPlayerSpawn()
        {
            TDMSpawnMenu.SetActive(false);
            DMSpawnMenu.SetActive(false);
            if (!IsEndGamePanelActive) PlayerHUDPanel.SetActive(true);

            SyncMatchChatSimpleVisibility(true);
            SetPlayerHudDeathMode(false);

            if (CanShowTimerScoreHolder()) SetTimerScoreHolderVisible(true);

            RefreshTeamScoreHud();
            ApplySharedCombatControlsAfterSpawn();
            if (!IsStalkerRadarSuppressed()) RestoreCombatHudAfterAlive();
        }

        public void ApplySharedCombatControlsAfterSpawn()
        {
            CanPause = true;

            // Pausing is re-enabled and the markers scene is ensured loaded before any control
            // layout is applied.
            if (MarkersSceneBridge.Instance != null) MarkersSceneBridge.Instance.EnsureMarkersSceneLoaded();

            // Controls come from one of two paths: the separate controls scene through its bridge,
            // or mobile buttons toggled directly.
            if (useControlsSceneBridge)
            {
                ControlsSceneUIBridge.EnsureControlsSceneLoaded("Controls");
                if (ControlsSceneUIBridge.Instance != null)
                {
                    ControlsSceneUIBridge.Instance.ApplySavedControlLayout();
                    if (Paused) ControlsSceneUIBridge.Instance.HideControlsForPause();
                    else ControlsSceneUIBridge.Instance.ResetControlsVisibilityGates();
                }
            }
            else
            {
                // Mobile buttons are shown only when the local player is combat ready and the game
                // is not paused.
                SetMobileButtonsActive(IsLocalPlayerCombatReady() && !Paused);
            }

            // A spawn while paused freezes controls, releases the joystick and zeroes input, so
            // held input cannot move the character behind the pause menu.
            if (Paused)
            {
                HideHudForPause();
                if (PlayerInputManager.instance != null)
                {
                    PlayerInputManager.instance.FreezePlayerControls = true;
                    PlayerInputManager.instance.inputMobile?.ReleaseJoystickAndLook();
                    PlayerInputManager.instance.InputX = 0f;
                    PlayerInputManager.instance.InputY = 0f;
                }
            }

            ApplyFpsDisplayPreference();
        }

        /// <summary>
        /// Posts the user ID to the profile endpoint and parses the JSON reply. It starts an image
        /// load for a non-empty profile image. The clan tag is shown in brackets, or as fixed text
        /// when empty; parse and network errors are only logged.
        /// </summary>
        private IEnumerator GetPlayerProfileByUserId(int userId, Image targetImage, Text clanTagText)
        {
            WWWForm form = new WWWForm();
            form.AddField("userId", userId);
            UnityWebRequest www = UnityWebRequest.Post("https://game.example/TS/get_avatar_map.php", form);
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    PlayerProfileResponse response = JsonUtility.FromJson<PlayerProfileResponse>(www.downloadHandler.text);
                    if (response != null)
                    {
                        if (targetImage != null && !string.IsNullOrEmpty(response.profile_image))
                        {
                            StartCoroutine(LoadImage(response.profile_image, targetImage));
                        }
                        if (clanTagText != null)
                        {
                            clanTagText.text = string.IsNullOrEmpty(response.clan_tag) ? "Без клана" : $"[{response.clan_tag}]";
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError("Error parsing profile response: " + ex.Message);
                }
            }
            else
            {
                Debug.LogError("Error loading profile: " + www.error);
            }
        }

        private IEnumerator LoadImage(string url, Image targetImage)
        {
            UnityWebRequest www = UnityWebRequestTexture.GetTexture(url);
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                Texture2D texture = ((DownloadHandlerTexture)www.downloadHandler).texture;
                // The sprite covers the whole texture with a centred pivot.
                targetImage.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            else
            {
                Debug.LogError("Ошибка загрузки изображения: " + www.error);
            }
        }

        public void OpenChat()
        {
            OpenChatInput();
            // WasTyping is set and controls are frozen after the input opens, so movement keys
            // typed into chat do not move the player.
            WasTyping = true;
            PlayerInputManager.instance.FreezePlayerControls = true;
            if (ChatInputField != null)
            {
                ChatInputField.ActivateInputField();
                ChatInputField.Select();
            }
        }

        // ------------------- Методы для кеширования аватара -------------------

        private string GetAvatarCachePath(string url)
        {
            // The file name is the cache prefix, then the URL's hash code, then the URL's image
            // extension.
            string extension = GetImageExtensionFromUrl(url);
            string fileName = SPAWN_CARD_CACHE_PREFIX + url.GetHashCode().ToString() + extension;
            return Path.Combine(Application.persistentDataPath, fileName);
        }

        private string GetImageExtensionFromUrl(string url)
        {
            // The query string is removed before reading the extension: "a/b.PNG?v=2" gives
            // ".png", and a path without one gives ".jpg".
            int queryIndex = url.IndexOf('?');
            string path = queryIndex >= 0 ? url.Substring(0, queryIndex) : url;
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return ".jpg";
            return ext.ToLower();
        }

        /// <summary>
        /// Returns whether the shared cache found a sprite under the "avatar_" prefix. On a hit it
        /// also copies a non-null sprite into spawnCardAvatarCache if the URL is not there yet.
        /// </summary>
        private bool TryLoadCachedAvatar(string url, out Sprite sprite)
        {
            if (UnifiedImageCache.TryGetSprite(url, out sprite, "avatar_"))
            {
                if (!spawnCardAvatarCache.ContainsKey(url) && sprite != null)
                {
                    spawnCardAvatarCache[url] = sprite;
                }
                return true;
            }

            return false;
        }

        private void CacheAvatarToDisk(string url, Texture2D texture)
        {
            // Uses the same "avatar_" prefix as the lookups above, so textures stored here are
            // found by TryLoadCachedAvatar and TrySetChatRowAvatar.
            UnifiedImageCache.CacheTexture(url, texture, "avatar_");
        }



    }
}
