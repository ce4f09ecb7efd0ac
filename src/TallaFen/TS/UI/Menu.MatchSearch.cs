/*
 * Drives the matchmaking stages of the menu: rejoining a running match room, recovering from a
 * failed join, timing an active search, running the 20-second accept countdown, and creating a
 * two-player match room. State is shared through fields: isSearching, hasAcceptedMatch,
 * currentMatchRoomName, currentMatchId and the coroutine handles searchCoroutine,
 * matchConfirmationCoroutine and matchStartingBlinkCoroutine. SearchForMatch loops while
 * isSearching is true. OnMatchFound clears isSearching and starts MatchConfirmationCountdown,
 * which either restarts the search or returns to the main menu. The reconnect click tries a rejoin
 * first, and OnJoinRoomFailed either retries or resets the match state and sends abandon_match to
 * the server.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.SceneManagement;
using System.Collections;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using FMODUnity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>Reconnect: повторный вход в комнату текущего матча.</summary>
        private void OnReconnectMatchButtonClicked()
        {
            // These logs record the entry state (stored room name, in-room and connected flags) so
            // a failed reconnect can be traced, and they do not affect control flow.
            Debug.Log("[reconnect] 🔄 ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            Debug.Log("[reconnect] 🔄 OnReconnectMatchButtonClicked() STARTED");
            Debug.Log($"[reconnect] 🔄 currentMatchRoomName = {currentMatchRoomName}");
            Debug.Log($"[reconnect] 🔄 MultiplayerNetwork.inRoom = {MultiplayerNetwork.inRoom}");
            Debug.Log($"[reconnect] 🔄 MultiplayerNetwork.connected = {MultiplayerNetwork.connected}");
            
            // Try to restore room name if it's missing
            if (string.IsNullOrEmpty(currentMatchRoomName))
            {
                Debug.Log("[reconnect] 🔄 currentMatchRoomName is EMPTY, trying to restore...");
                
                // The name is recovered in a fixed order: first the room the network layer is in
                // now, then the active match room kept by PlayerStatusManager.
                if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null)
                {
                    // The recovered name is written back to the field, so the join calls below and
                    // the retry in OnJoinRoomFailed all use it.
                    currentMatchRoomName = MultiplayerNetwork.room.Name;
                    Debug.Log($"[reconnect] ✅ Restored from Photon: {currentMatchRoomName}");
                }
                else if (PlayerStatusManager.Instance != null && !string.IsNullOrEmpty(PlayerStatusManager.Instance.activeMatchRoom))
                {
                    currentMatchRoomName = PlayerStatusManager.Instance.activeMatchRoom;
                    Debug.Log($"[reconnect] ✅ Restored from PSM: {currentMatchRoomName}");
                }
                else
                {
                    Debug.LogError("[reconnect] ❌ FAILED to restore room name!");
                    Debug.Log($"[reconnect] ❌ PSM.Instance = {(PlayerStatusManager.Instance != null ? "exists" : "NULL")}");
                    Debug.Log($"[reconnect] ❌ PSM.activeMatchRoom = {(PlayerStatusManager.Instance != null ? PlayerStatusManager.Instance.activeMatchRoom : "N/A")}");
                    // This early return happens before the loading screen is shown, so a failed
                    // lookup leaves the UI unchanged and no join is attempted.
                    return;
                }
            }
            
            Debug.Log($"[reconnect] 🔄 Starting reconnect to room: {currentMatchRoomName}");
            
            // Show loading screen
            if (GameManager.instance != null && GameManager.instance.LoadingScreenPanel != null)
            {
                // The loading screen goes up before the join request. In this code it is turned
                // off again in OnJoinRoomFailed when no retry is issued.
                GameManager.instance.LoadingScreenPanel.SetActive(true);
                Debug.Log("[reconnect] ✅ LoadingScreenPanel activated");
            }
            else
            {
                Debug.LogWarning($"[reconnect] ⚠️ LoadingScreenPanel NOT found! GM={GameManager.instance != null}");
            }
            
            Debug.Log("[reconnect] 🔄 Attempting ReJoinRoom...");
            // ReJoinRoom is tried first, and its bool is read as whether the request went out. If
            // it returns false, the name is registered with GameManager and a plain JoinRoom is
            // sent. The JoinRoom result is only logged.
            bool rejoinCalled = MultiplayerNetwork.ReJoinRoom(currentMatchRoomName);
            if (!rejoinCalled)
            {
                Debug.Log("[reconnect] 🔄 ReJoinRoom returned false, trying JoinRoom...");
                GameManager.instance?.SetRequestedRoomName(currentMatchRoomName);
                bool joinCalled = MultiplayerNetwork.JoinRoom(currentMatchRoomName);
                Debug.Log($"[reconnect] 🔄 JoinRoom returned {joinCalled}");
            }
            else
            {
                Debug.Log("[reconnect] ✅ ReJoinRoom called successfully");
            }
            Debug.Log("[reconnect] 🔄 ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
        }
        
        /// <summary>
        /// Callback payload: element 0 is cast to int as the error code and element 1 is logged as
        /// the message, so the array needs at least two entries with an int first.
        /// </summary>
        private void OnJoinRoomFailed(object[] codeAndMsg)
        {
            int errorCode = (int)codeAndMsg[0];
            Debug.LogError($"[reconnect] ❌ OnJoinRoomFailed! Code: {errorCode}, Msg: {codeAndMsg[1]}");

            // 32765 = Game full: комната освободилась — повторить ReJoinRoom
            if (errorCode == 32765 && !string.IsNullOrEmpty(currentMatchRoomName))
            {
                Debug.Log("[reconnect] 🔄 Code 32765 (Game full) — retrying ReJoinRoom: " + currentMatchRoomName);
                // If the retry request is accepted, the method returns and keeps the loading
                // screen and match state. The next join result may arrive here again and retry
                // again.
                if (!MultiplayerNetwork.ReJoinRoom(currentMatchRoomName))
                {
                    Debug.LogError("[reconnect] ❌ ReJoinRoom FAILED");
                }
                else
                {
                    Debug.Log("[reconnect] ✅ ReJoinRoom called, waiting for result...");
                    return;
                }
            }

            // Any other code, or a retry that could not be sent, leads to a full reset: loading
            // screen off, match id and room name cleared, acceptance flag cleared, and the play
            // controller shown again.
            Debug.Log("[reconnect] ❌ Hiding loading screen and resetting state");
            if (GameManager.instance != null && GameManager.instance.LoadingScreenPanel != null)
            {
                GameManager.instance.LoadingScreenPanel.SetActive(false);
            }
            // Once currentMatchRoomName is cleared, a later reconnect click has to recover the
            // name from the network room or PlayerStatusManager, or it returns early.
            currentMatchId = "";
            currentMatchRoomName = "";
            hasAcceptedMatch = false;
            Debug.Log("[reconnect] ❌ Reset match state, showing play controller");
            ShowPlayController();

            // gameServer is used first and testServer is the fallback. If both are null, the
            // server is not told that the match was abandoned.
            UdpGameTransport ts = gameServer != null ? gameServer : testServer;
            if (ts != null)
            {
                Debug.Log("[reconnect] 📡 Sending abandon_match to server");
                ts.SendServerMessage(new JObject { ["type"] = "abandon_match" });
            }
        }
        
        /// <summary>
        /// This coroutine first asks the server to start matchmaking again with the current mode
        /// and the casual map pool, but only when the server, map and mode are all set. It then
        /// refreshes the elapsed-time label every half second until isSearching becomes false. The
        /// start callback only logs, so a failed start does not end the loop. Callers set
        /// isSearching and searchStartTime before starting it.
        /// </summary>
        private IEnumerator SearchForMatch()
        {
            if (gameServer != null && GameManager.instance != null && GameManager.instance.CurrentMap != null && GameManager.instance.CurrentGameType != null)
            {
                string gameMode = GameManager.instance.CurrentGameType.GameTypeLoadName;
                Newtonsoft.Json.Linq.JArray mapPool = BuildCasualMatchmakingMapPool();
                gameServer.StartMatchmaking(gameMode, mapPool, success =>
                {
                    if (success)
                        Debug.Log("[Matchmaking] ✅ Повторный поиск запущен через WebSocket");
                    else Debug.LogError("[Matchmaking] ❌ Ошибка повторного поиска");
                });
            }
            
            while (isSearching)
            {
                // Elapsed time is counted from searchStartTime. For example, 75.3 s gives minutes
                // 1 and seconds (int)15.3 = 15, shown as 1:15, and 9 s shows as 0:09 because of
                // the D2 padding.
                float elapsed = Time.time - searchStartTime;
                int minutes = (int)(elapsed / 60f);
                int seconds = (int)(elapsed % 60f);
                
                if (passTimeText != null && isSearching)
                {
                    passTimeText.text = $"{minutes}:{seconds:D2}";
                }
                
                // Because of the half-second wait, the label can lag by up to 0.5 s, and the loop
                // ends within 0.5 s after isSearching turns false.
                yield return new WaitForSeconds(0.5f);
            }
        }
        
        /// <summary>
        /// Moves from searching to confirming. It stops the search loop, resets acceptance, plays
        /// the confirmation sound, hides the timer and play options, fires the play button's Match
        /// animation, and opens the confirmation panel with ducked audio. It then restarts the
        /// accept countdown from 20. Without confirmController, the countdown never starts.
        /// </summary>
        private void OnMatchFound()
        {
            Debug.Log("[Matchmaking] ✅ Найден противник! Показываем панель подтверждения матча");
            
            // Clearing isSearching ends the SearchForMatch loop at its next check, within half a
            // second.
            isSearching = false;
            hasAcceptedMatch = false; // Сбросить флаг при нахождении матча
            
            // Воспроизводим аудиоклип и duck только при нахождении матча
            if (matchConfirmationSoundClip != null)
            {
                // The AudioSource on this object is reused. One is added the first time it is
                // needed, with playOnAwake off so it does not play on its own.
                AudioSource audioSource = GetComponent<AudioSource>();
                if (audioSource == null)
                {
                    audioSource = gameObject.AddComponent<AudioSource>();
                    audioSource.playOnAwake = false;
                }
                audioSource.ignoreListenerVolume = false;
                audioSource.PlayOneShot(matchConfirmationSoundClip);
                Debug.Log("[Matchmaking] 🔊 Воспроизводим звук подтверждения матча");
            }
            
            // Скрываем время поиска
            if (passTimeText != null)
            {
                passTimeText.gameObject.SetActive(false);
                passTimeText.text = "0:00";
            }

            // Скрываем кнопку опций режима матча (красная кнопка)
            if (playOptionsButton != null)
            {
                playOptionsButton.SetActive(false);
            }
            
            // Вместо смены текста кнопки воспроизводим анимацию "Match"
            Animator playButtonAnimator = GetPlayButtonAnimator();
            if (playButtonAnimator != null)
            {
                // Сбрасываем IsSearching если был установлен
                bool hasIsSearching = false;
                bool hasMatch = false;
                // The parameters are scanned before use because Unity logs a warning when a
                // missing parameter is set. IsSearching only counts as a Bool and Match only as a
                // Trigger.
                if (playButtonAnimator.parameters != null)
                {
                    foreach (AnimatorControllerParameter param in playButtonAnimator.parameters)
                    {
                        if (param.name == "IsSearching" && param.type == AnimatorControllerParameterType.Bool)
                            hasIsSearching = true;
                        if (param.name == "Match" && param.type == AnimatorControllerParameterType.Trigger)
                            hasMatch = true;
                    }
                }
                
                if (hasIsSearching)
                {
                    playButtonAnimator.SetBool("IsSearching", false);
                }
                
                // Воспроизводим триггер "Match" если он существует
                if (hasMatch)
                {
                    playButtonAnimator.SetTrigger("Match");
                    Debug.Log("[Matchmaking] 🎬 Воспроизводим анимацию 'Match' на кнопке Play");
                }
                else
                {
                    Debug.LogError("[Matchmaking] ❌ ОШИБКА: Параметр 'Match' НЕ НАЙДЕН в Animator Controller!");
                    Debug.Log("[Matchmaking] ⚠️ Добавьте параметр 'Match' (тип Trigger) в Animator Controller!");
                }
            }
            else
            {
                Debug.LogError("[Matchmaking] ❌ Не удается получить Animator для воспроизведения 'Match'!");
            }
            
            if (matchConfirmationPanel != null)
            {
                matchConfirmationPanel.SetActive(true);
                // Audio is ducked only when the panel exists. Every path in the countdown that
                // closes the panel calls RestoreAudio to undo it.
                DuckAudio();
                Debug.Log("[Matchmaking] ✅ matchConfirmationPanel активирован!");
            }
            
            if (confirmController != null)
            {
                confirmController.SetActive(true);
                Debug.Log("[Matchmaking] ✅ confirmController активирован!");
                
                if (matchInfoText != null && GameManager.instance != null)
                {
                    string mode = GameManager.instance.CurrentGameType != null ? GameManager.instance.CurrentGameType.GameTypeFullName : "Unknown";
                    string map = GameManager.instance.CurrentMap != null ? GameManager.instance.CurrentMap.MapName : "Unknown";
                    // The text is the mode full name, " : ", then the map name, with Unknown for a
                    // missing part; for example, no current map gives "<mode> : Unknown".
                    matchInfoText.text = mode + " : " + map;
                }
                UpdateConfirmMatchInfoTexts();
                
                // A leftover match-starting blink from an earlier round is stopped and its alpha
                // restored so the digits show. The label is set to 20 to match the countdown's
                // starting value.
                StopMatchStartingVisual();
                if (matchCountdownText != null)
                {
                    matchCountdownText.text = "20";
                }
                // Only one countdown runs at a time. An earlier one is stopped before the new
                // handle is stored, so a repeated OnMatchFound starts again from 20.
                if (matchConfirmationCoroutine != null)
                {
                    StopCoroutine(matchConfirmationCoroutine);
                }
                matchConfirmationCoroutine = StartCoroutine(MatchConfirmationCountdown());
            }
            else
            {
                Debug.LogError("[Matchmaking] ❌ confirmController НЕ ПРИВЯЗАН! Назначьте его в инспекторе!");
            }
        }
        
        /// <summary>
        /// Counts down from 20 in one-second steps and updates the label unless the match-starting
        /// visual has taken it over. When time runs out, the accept controls close and
        /// hasAcceptedMatch picks the branch. If the player accepted, the search restarts. If not,
        /// the statuses are shown, the panel fades out, and the menu returns to its idle state with
        /// searching off.
        /// </summary>
        private IEnumerator MatchConfirmationCountdown()
        {
            int timeLeft = 20;
            while (timeLeft > 0)
            {
                yield return new WaitForSeconds(1f);
                
                // isSearching is already false after OnMatchFound, so the exit really depends on
                // the panel. A confirmation panel that is destroyed or inactive ends the countdown
                // at the next tick, skipping the expiry handling.
                if (!isSearching)
                {
                    if (matchConfirmationPanel == null || !matchConfirmationPanel.activeSelf)
                    {
                        Debug.Log("[Matchmaking] ⚠️ Поиск был отменен во время countdown. Выходим из корутины.");
                        yield break;
                    }
                }
                
                // The decrement comes after each wait, so the label reads 19 one second after the
                // start and 0 after twenty seconds, when the loop ends.
                timeLeft--;
                if (matchCountdownText != null && !isMatchStartingVisualActive)
                {
                    matchCountdownText.text = timeLeft.ToString();
                }
            }
            
            Debug.Log("[Matchmaking] ⏰ Время подтверждения истекло");
            
            if (confirmController != null)
            {
                confirmController.SetActive(false);
            }
            
            // If the player had accepted, only the opponent failed to confirm. The panel is closed
            // with audio restored, and the UI returns to the searching layout: timer at 0:00, play
            // options showing the current mode and map, and the play button reading Cancel.
            if (hasAcceptedMatch)
            {
                Debug.Log("[Matchmaking] ♻️ Мы приняли, но противник нет. Возобновляем поиск после закрытия панели!");
                
                if (playersController != null)
                {
                    playersController.SetActive(false);
                }
                
                if (matchConfirmationPanel != null)
                {
                    matchConfirmationPanel.SetActive(false);
                    RestoreAudio();
                }
                
                if (gameModesCanvas != null)
                {
                    gameModesCanvas.SetActive(false);
                }
                if (mainPanel != null)
                {
                    mainPanel.SetActive(true);
                }
                
                if (passTimeText != null)
                {
                    passTimeText.gameObject.SetActive(true);
                    passTimeText.text = "0:00";
                }
                if (playOptionsButton != null)
                {
                    playOptionsButton.SetActive(true);
                    if (playOptionsGameModeText != null && GameManager.instance != null && GameManager.instance.CurrentGameType != null)
                        playOptionsGameModeText.text = GameManager.instance.CurrentGameType.GameTypeFullName;
                    if (playOptionsMapNameText != null && GameManager.instance != null && GameManager.instance.CurrentMap != null)
                        playOptionsMapNameText.text = GameManager.instance.CurrentMap.MapName;
                }
                if (playButtonText != null)
                {
                    playButtonText.text = GameLocalization.Translate("Отмена");
                }
                
                // isSearching and searchStartTime are set before SearchForMatch starts so that its
                // loop runs and the timer starts from 0:00. The old search coroutine is stopped
                // first so only one of them updates the label.
                isSearching = true;
                searchStartTime = Time.time;
                if (searchCoroutine != null)
                {
                    StopCoroutine(searchCoroutine);
                }
                searchCoroutine = StartCoroutine(SearchForMatch());
                
                hasAcceptedMatch = false;
                // The handle is cleared because this coroutine is the one that is ending.
                matchConfirmationCoroutine = null;
            }
            else
            {
                Debug.Log("[Matchmaking] ❌ Противник не принял матч. Матчмейкинг ДЛЯ НАС ЗАВЕРШЕН!");
                
                // Сразу показываем статусы игроков
                if (playersController != null)
                {
                    // In the not-accepted branch, the status row is rebuilt with the opponent
                    // marked as declined before the panel fades out.
                    playersController.SetActive(true);  // Включаем контроллер статусов
                    DisplayPlayerStatuses();
                }
                
                // The fade needs a CanvasGroup, so one is added when the panel has none. If there
                // is no panel at all, the hold and fade are skipped and the cleanup runs at once.
                CanvasGroup cg = matchConfirmationPanel != null ? matchConfirmationPanel.GetComponent<CanvasGroup>() : null;
                if (cg == null && matchConfirmationPanel != null)
                {
                    cg = matchConfirmationPanel.AddComponent<CanvasGroup>();
                }
                
                if (cg != null)
                {
                    // ЗАДЕРЖКА 2 секунды чтобы игрок видел результаты матча
                    Debug.Log("[Matchmaking] 🎮 Показываем статусы игроков 2 секунды перед выходом...");
                    // The results stay visible for 2 s and then fade over 0.5 s. In both phases,
                    // the same panel check as the countdown ends the coroutine early, and during
                    // the fade it also forces alpha to 0.
                    float elapsed = 0f;
                    float fadeDuration = 2f;
                    while (elapsed < fadeDuration)
                    {
                        elapsed += Time.deltaTime;
                        if (!isSearching)
                        {
                            if (matchConfirmationPanel == null || !matchConfirmationPanel.activeSelf)
                            {
                                yield break;
                            }
                        }
                        yield return null;
                    }
                    
                    // Быстрый fade-out (0.5 сек)
                    Debug.Log("[Matchmaking] 🎮 Скрываем панель подтверждения после задержки");
                    elapsed = 0f;
                    while (elapsed < 0.5f)
                    {
                        elapsed += Time.deltaTime;
                        if (!isSearching)
                        {
                            if (matchConfirmationPanel == null || !matchConfirmationPanel.activeSelf)
                            {
                                cg.alpha = 0f;
                                yield break;
                            }
                        }
                        // For example, 0.25 s into the fade gives Lerp(1, 0, 0.5) = 0.5. The
                        // explicit 0 after the loop sets the final value exactly, whatever the
                        // frame timing.
                        cg.alpha = Mathf.Lerp(1f, 0f, elapsed / 0.5f);
                        yield return null;
                    }
                    cg.alpha = 0f;
                }
                
                // ВАЖНО: ВСЕГДА закрываем панель подтверждения
                if (matchConfirmationPanel != null)
                {
                    matchConfirmationPanel.SetActive(false);
                    RestoreAudio();
                }
                
                // Теперь выходим к меню поиска
                
                if (playersController != null)
                {
                    playersController.SetActive(false);
                }
                
                if (confirmController != null)
                {
                    confirmController.SetActive(false);
                }

                // Скрываем кнопку опций режима матча
                if (playOptionsButton != null)
                {
                    playOptionsButton.SetActive(false);
                }
                
                if (mainPanel != null)
                {
                    mainPanel.SetActive(true);
                }
                if (gameModesCanvas != null)
                {
                    gameModesCanvas.SetActive(false);
                }
                if (playButtonText != null)
                {
                    playButtonText.text = GameLocalization.Translate("Играть");
                }
                
                if (passTimeText != null)
                {
                    passTimeText.gameObject.SetActive(false);
                    passTimeText.text = "0:00";
                }
                
                // This final reset turns searching off, clears acceptance, stops and drops the
                // search coroutine, and clears the countdown handle, so no matchmaking coroutine
                // stays referenced.
                isSearching = false;
                hasAcceptedMatch = false;
                
                if (searchCoroutine != null)
                {
                    StopCoroutine(searchCoroutine);
                    searchCoroutine = null;
                }
                
                matchConfirmationCoroutine = null;
            }
        }
        
        /// <summary>
        /// Only acts while the confirmation panel is active and the countdown text exists. Setting
        /// isMatchStartingVisualActive keeps the countdown from overwriting the label. Any earlier
        /// blink coroutine is stopped before a new one starts, so only one animates the text.
        /// </summary>
        private void StartMatchStartingVisual()
        {
            if (matchConfirmationPanel == null || !matchConfirmationPanel.activeSelf || matchCountdownText == null)
            {
                return;
            }
            isMatchStartingVisualActive = true;
            matchCountdownText.text = GameLocalization.Translate("МАТЧ НАЧИНАЕТСЯ");
            matchCountdownText.color = new Color(0.6784314f, 0.6784314f, 0.6784314f, 1f);
            if (matchStartingBlinkCoroutine != null)
            {
                StopCoroutine(matchStartingBlinkCoroutine);
            }
            matchStartingBlinkCoroutine = StartCoroutine(BlinkMatchStartingText());
        }

        /// <summary>
        /// Clears the flag, stops and forgets the blink coroutine, and sets the text alpha back to
        /// 1 while keeping its RGB, because the blink leaves alpha at an arbitrary value. The text
        /// and colour set by StartMatchStartingVisual are not reverted here.
        /// </summary>
        private void StopMatchStartingVisual()
        {
            isMatchStartingVisualActive = false;
            if (matchStartingBlinkCoroutine != null)
            {
                StopCoroutine(matchStartingBlinkCoroutine);
                matchStartingBlinkCoroutine = null;
            }
            if (matchCountdownText != null)
            {
                Color c = matchCountdownText.color;
                c.a = 1f;
                matchCountdownText.color = c;
            }
        }

        /// <summary>
        /// Runs every frame until the flag clears or the text is gone. It uses unscaled time, so it
        /// keeps animating when timeScale is 0.
        /// </summary>
        private IEnumerator BlinkMatchStartingText()
        {
            while (isMatchStartingVisualActive && matchCountdownText != null)
            {
                // PingPong of unscaled time × 1.6 goes 0→1→0 every 1.25 s, and the Lerp maps this
                // to an alpha of 0.05–1, so the text never fully vanishes. The dot count is
                // floor((t × 1.8) mod 4), cycling 0–3; for example, t = 2 s gives 3.6, so 3 dots.
                float blinkAlpha = Mathf.PingPong(Time.unscaledTime * 1.6f, 1f);
                int dotsCount = Mathf.FloorToInt((Time.unscaledTime * 1.8f) % 4f);
                matchCountdownText.text = GameLocalization.Translate("МАТЧ НАЧИНАЕТСЯ") + new string('.', dotsCount);
                Color c = matchCountdownText.color;
                c.a = Mathf.Lerp(0.05f, 1f, blinkAlpha);
                matchCountdownText.color = c;
                yield return null;
            }
        }
        
        /// <summary>
        /// Fades a panel's CanvasGroup from 1 to 0 over duration seconds, adding the group if it is
        /// missing, then sets alpha to 0 and deactivates the panel. The fade starts from 1 whatever
        /// the current alpha is. A duration of 0 or less skips the loop, so the panel is hidden at
        /// once.
        /// </summary>
        private IEnumerator FadeOutPanel(GameObject panel, float duration)
        {
            if (panel == null) yield break;
            
            CanvasGroup canvasGroup = panel.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = panel.AddComponent<CanvasGroup>();
            }
            
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / duration);
                yield return null;
            }

            canvasGroup.alpha = 0f;
            panel.SetActive(false);
        }
        
        /// <summary>
        /// Rebuilds the status row under playersStatusContainer, or under playersController's
        /// transform when that is unset. Existing children are removed, then two copies of the
        /// prefab are made: the local player tinted playerAcceptedColor and marked as accepted, and
        /// the opponent tinted playerPendingColor and marked as not accepted. The labels are fixed
        /// strings run through GameLocalization.
        /// </summary>
        private void DisplayPlayerStatuses()
        {
            Transform container = playersStatusContainer != null ? playersStatusContainer : (playersController != null ? playersController.transform : null);
            
            if (container == null)
            {
                Debug.LogError("[Matchmaking] ❌ playersStatusContainer или playersController не привязаны!");
                return;
            }
            
            foreach (Transform child in container)
            {
                // Destroy is deferred until the end of the frame, so removing children while
                // iterating the transform does not disturb the loop. The old children still exist
                // in this frame next to the new ones.
                Destroy(child.gameObject);
            }
            
            // Without a prefab, the container is cleared and left empty.
            if (confirmImagePrefab != null)
            {
                GameObject confirmIcon = Instantiate(confirmImagePrefab, container);
                Image iconImage = confirmIcon.GetComponent<Image>();
                if (iconImage != null)
                    iconImage.color = playerAcceptedColor;
                
                Text nameText = confirmIcon.GetComponentInChildren<Text>();
                if (nameText != null)
                    nameText.text = GameLocalization.Translate("Вы\n✓ Принял");
                
                GameObject opponentIcon = Instantiate(confirmImagePrefab, container);
                Image opponentIconImage = opponentIcon.GetComponent<Image>();
                if (opponentIconImage != null)
                    opponentIconImage.color = playerPendingColor;
                
                Text opponentText = opponentIcon.GetComponentInChildren<Text>();
                if (opponentText != null)
                    opponentText.text = GameLocalization.Translate("Противник\n✗ Не принял");
                
                Debug.Log("[Matchmaking] 🎮 Отображаем статусы: Мы - принял (FFC200), Противник - не принял (ADADAD)");
            }
        }
        
        /// <summary>
        /// Does nothing during the casual matchmaking flow. Otherwise it calls AcceptMatch, hides
        /// the accept controls, and shows the status row with the opponent marked as waiting.
        /// </summary>
        private void OnAcceptMatch()
        {
            if (isCasualMatchmakingFlow)
            {
                Debug.Log("[Matchmaking] OnAcceptMatch ignored (casual MM)");
                return;
            }
            Debug.Log("[Matchmaking] ✅ Игрок нажал кнопку принять матч");
            AcceptMatch();
            
            if (confirmController != null)
                confirmController.SetActive(false);
            
            if (playersController != null)
            {
                playersController.SetActive(true);
                UpdatePlayerStatusAfterAccept();
            }
        }
        
        /// <summary>
        /// Performs the same rebuild as DisplayPlayerStatuses, differing only in the opponent
        /// label, which shows waiting instead of declined. A layout change must be made in both
        /// methods.
        /// </summary>
        private void UpdatePlayerStatusAfterAccept()
        {
            Transform container = playersStatusContainer != null ? playersStatusContainer : (playersController != null ? playersController.transform : null);
            
            if (container == null)
            {
                Debug.LogError("[Matchmaking] ❌ playersStatusContainer или playersController не привязаны!");
                return;
            }

            foreach (Transform child in container)
            {
                Destroy(child.gameObject);
            }
            
            if (confirmImagePrefab != null)
            {
                GameObject confirmIcon = Instantiate(confirmImagePrefab, container);
                Image iconImage = confirmIcon.GetComponent<Image>();
                if (iconImage != null)
                    iconImage.color = playerAcceptedColor;
                
                Text nameText = confirmIcon.GetComponentInChildren<Text>();
                if (nameText != null)
                    nameText.text = GameLocalization.Translate("Вы\n✓ Принял");
                
                GameObject opponentIcon = Instantiate(confirmImagePrefab, container);
                Image opponentIconImage = opponentIcon.GetComponent<Image>();
                if (opponentIconImage != null)
                    opponentIconImage.color = playerPendingColor;
                
                Text opponentText = opponentIcon.GetComponentInChildren<Text>();
                if (opponentText != null)
                    opponentText.text = GameLocalization.Translate("Противник\n⏳ Ждём...");
                
                Debug.Log("[Matchmaking] 🎮 Обновляем статусы: Мы - принял (FFC200), Противник - ждём (ADADAD)");
            }
        }
        
        /// <summary>
        /// The room is named MATCH_ followed by the local clock's tick count. That name becomes
        /// GameManager's game name, the game is marked as in progress, and the loading screen is
        /// shown. The room itself is created by the coroutine.
        /// </summary>
        private void CreateMatchmakingRoom()
        {
            string roomName = "MATCH_" + DateTime.Now.Ticks.ToString();
            
            if (GameManager.instance != null)
            {
                GameManager.instance.GameName = roomName;
                GameManager.instance.Ingame = true;
            }
            
            if (GameManager.instance != null && GameManager.instance.LoadingScreenPanel != null)
            {
                GameManager.instance.LoadingScreenPanel.SetActive(true);
            }
            // This is called before the coroutine starts, so whatever it changes is in place when
            // the coroutine reads the current map and map index half a second later.
            CommitPendingRoomMapForCreate();
            StartCoroutine(CreateMatchmakingRoomCoroutine(roomName));
        }
        
        private IEnumerator CreateMatchmakingRoomCoroutine(string roomName)
        {
            yield return new WaitForSeconds(0.5f);
            
            // The room properties carry the map name (left out when empty), the map list index
            // under both mapIndex and mid, and the mode load name (default dm). They also carry
            // the time limit, score limit and vehicle cap, each with a fallback when GameManager
            // is missing, plus a matchmaking flag.
            RoomOptions options = new RoomOptions();
            options.CustomRoomProperties = new ExitGames.Client.Photon.Hashtable();
            
            string mapName = GameManager.instance?.CurrentMap?.MapName ?? "";
            string gameMode = GameManager.instance?.CurrentGameType?.GameTypeLoadName ?? "dm";
            int mapListIndex = ResolveRoomMapListIndex();
            
            if (!string.IsNullOrEmpty(mapName))
                options.CustomRoomProperties.Add("map", mapName);
            
            options.CustomRoomProperties.Add("mapIndex", mapListIndex);
            options.CustomRoomProperties.Add("mid", mapListIndex);
            
            options.CustomRoomProperties.Add("gm", gameMode);
            // The time limit is stored in seconds as minutes × 60, so the default of 10 gives 600.
            options.CustomRoomProperties.Add("tl", (GameManager.instance?.GameTimeLimit ?? 10f) * 60f);
            options.CustomRoomProperties.Add("sl", GameManager.instance?.GameScoreLimit ?? 30f);
            options.CustomRoomProperties.Add("maxveh", GameManager.instance?.MaxVehicles ?? 2);
            options.CustomRoomProperties.Add("matchmaking", true);
            
            // Only these six keys appear in the lobby listing; maxveh, matchmaking and the creator
            // fields stay room-only. MaxPlayers 2 limits the room to one pair.
            options.CustomRoomPropertiesForLobby = new string[] { "map", "mapIndex", "mid", "gm", "tl", "sl" };
            options.MaxPlayers = 2;
            
            options.CustomRoomProperties.Add("creator_nick", ProfileManager.instance?.GetNickname() ?? "Unknown");
            // creator_nick falls back to Unknown and creator_id to "0" when ProfileManager is
            // missing.
            options.CustomRoomProperties.Add("creator_id", ProfileManager.instance?.userId.ToString() ?? "0");
            
            // The requested name is registered with GameManager before CreateRoom, the same step
            // the reconnect path takes before its JoinRoom fallback.
            GameManager.instance?.SetRequestedRoomName(roomName);
            MultiplayerNetwork.CreateRoom(roomName, options, null);

            Debug.Log($"[Matchmaking] 🎮 Создана комната: {roomName} (Режим: {gameMode}, Карта: {mapName})");
        }
    }
}
