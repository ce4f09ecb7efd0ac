/*
 * Handles the accept and reject step of matchmaking and turns a server match-start message into a
 * Photon room join. A start payload is deduplicated, closes the confirmation UI, and becomes room
 * options that GameManager queues as a join. If Photon is not yet on the master server, the
 * payload is parked in pendingMatchJoinData. WaitForPhotonMatchJoin (polling up to 20 seconds) and
 * OnConnectedToMaster then race to queue it, and whichever succeeds clears the shared fields.
 * OnJoinedRoom and OnCreateRoomFailed finish or recover the join. The file also binds UI click
 * sounds and forwards stat queries to profileController, with zero fallbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Clan;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Profile;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Sets hasAcceptedMatch before the request is sent, and the callback only logs. The flag
        /// stays true even when sending fails, and it is set locally even if gameServer is null.
        /// </summary>
        public void AcceptMatch()
        {
            if (string.IsNullOrEmpty(currentMatchId))
            {
                Debug.LogError("[Matchmaking] ❌ Match ID пуст!");
                return;
            }

            Debug.Log("[Matchmaking] ✅ Принимаем матч (match_id=" + currentMatchId + ")");
            hasAcceptedMatch = true;

            if (gameServer != null)
            {
                gameServer.AcceptMatch(currentMatchId, (success) =>
                {
                    if (success)
                    {
                        Debug.Log("[Matchmaking] ✅ Подтверждение матча отправлено через Game Server");
                    }
                    else
                    {
                        Debug.LogError("[Matchmaking] ❌ Ошибка отправки подтверждения");
                    }
                });
            }
        }

        /// <summary>
        /// Unlike AcceptMatch, this restores audio and calls StopMatchmaking whether or not
        /// gameServer is set and whatever the callback reports. A failed rejection is not logged.
        /// </summary>
        public void RejectMatch()
        {
            if (string.IsNullOrEmpty(currentMatchId))
            {
                Debug.LogError("[Matchmaking] ❌ Match ID пуст!");
                return;
            }

            Debug.Log("[Matchmaking] ❌ Отклоняем матч (match_id=" + currentMatchId + ")");
            hasAcceptedMatch = false;
            RestoreAudio();

            if (gameServer != null)
            {
                gameServer.RejectMatch(currentMatchId, (success) =>
                {
                    if (success)
                    {
                        Debug.Log("[Matchmaking] ❌ Матч отклонён через Game Server");
                    }
                });
            }

            StopMatchmaking();
        }

        /// <summary>
        /// Обновляет статус противника (второго игрока) в UI подтверждения матча.
        /// Меняет цвет его аватара на жёлтый (playerAcceptedColor) когда он принимает.
        /// status: "waiting" или "both_accepted" — противник принял.
        /// </summary>
        private void UpdateOpponentAcceptStatus(string status)
        {
            if (playersStatusContainer == null)
                return;

            Transform statusesParent = playersStatusContainer != null ? playersStatusContainer : (playersController != null ? playersController.transform : null);
            
            // Индекс 1 = второй игрок (противник), индекс 0 = первый игрок (мы)
            if (statusesParent == null || statusesParent.childCount < 2)
                return;

            // Only the cell at child index 1 is touched. The local player's cell at index 0 is
            // never recolored here.
            Transform opponentCell = statusesParent.GetChild(1);
            if (opponentCell == null) return;

            Image avatarFrame = opponentCell.GetComponent<Image>();
            Text statusText = opponentCell.GetComponentInChildren<Text>();

            // Both statuses count as the opponent having accepted. Any other status leaves the
            // cell as it is, and nothing here resets the color back.
            if (status == "waiting" || status == "both_accepted")
            {
                if (avatarFrame != null) avatarFrame.color = playerAcceptedColor; 
                if (statusText  != null) statusText.text = GameLocalization.Translate("Противник\n✓ Принял");
                Debug.Log("[Matchmaking] 🎮 Противник принял матч! Обновили цвет на FFC200");
            }
        }
        
        /// <summary>
        /// The payload's casual flag overrides isCasualMatchmakingFlow only when present, otherwise
        /// the previous value is kept. Casual starts are stored in pendingCasualMatchStartData and
        /// handed to TryBeginCasualMatchStartJoin. Non-casual starts go straight to
        /// DoMatchStartJoinWS.
        /// </summary>
        private void OnMatchStartJoinWS(JObject data)
        {
            if (data == null) return;
            bool lateJoin = data["lateJoin"]?.Value<bool>() ?? false;
            isCasualMatchmakingFlow = data["casual"]?.Value<bool>() ?? isCasualMatchmakingFlow;

            if (isCasualMatchmakingFlow)
            {
                // Вход откладывается: сохраняем данные старта и показываем переходную панель,
                // если окно подтверждения уже закрыто.
                pendingCasualMatchStartData = data;

                // The transition panel is shown only when the confirmation window is missing or
                // already hidden, so an open confirmation dialog is not covered.
                if (matchConfirmationPanel == null || !matchConfirmationPanel.activeSelf)
                    ShowCasualMatchTransitionPanel(data);

                TryBeginCasualMatchStartJoin();
            }
            else
            {
                DoMatchStartJoinWS(data);
            }
        }

        private void DoMatchStartJoinWS(JObject data)
        {
            // The room name is taken from matchId, then roomName, then the stored currentMatchId.
            // A start with none of these is dropped.
            string roomName = data["matchId"]?.ToString() ?? data["roomName"]?.ToString() ?? currentMatchId;
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogError("[Matchmaking] ❌ Сервер не передал имя MM-комнаты.");
                return;
            }

            // These defaults are used here only for logging. TryQueueMatchmakingRoomJoin reads
            // timeLimit and scoreLimit again with the same defaults.
            int playerCount = data["playerCount"]?.Value<int>() ?? 0;
            int maxPlayers = data["maxPlayers"]?.Value<int>() ?? 10;
            int timeLimit = data["timeLimit"]?.Value<int>() ?? 600;
            int scoreLimit = data["scoreLimit"]?.Value<int>() ?? 999;
            Debug.Log(string.Format("[Matchmaking] 🎮 MM старт ({0}/{1}) room={2} tl={3} sl={4}", playerCount, maxPlayers, roomName, timeLimit, scoreLimit));

            // Защита от дубля старта матча для той же комнаты
            if (!string.IsNullOrEmpty(roomName))
            {
                bool sameRoom = string.Equals(_mmJoinDedupRoomName, roomName, StringComparison.OrdinalIgnoreCase);
                // A repeat start is ignored within 8.5 seconds of unscaled time, matching names
                // case-insensitively. Example: a start for "ABC" at t=100 is followed by "abc" at
                // t=105 (5 < 8.5), which is ignored. Another at t=110 passes and restarts the
                // window. The timestamp is saved before the checks below, so a start they reject
                // still refreshes the window.
                bool recent = (Time.unscaledTime - _mmJoinDedupAt) < 8.5f;
                if (sameRoom && recent)
                {
                    Debug.LogWarning("[Matchmaking] ⚠ Дубликат MM старт для room=" + roomName + " — игнорируем");
                    return;
                }
                _mmJoinDedupRoomName = roomName;
                _mmJoinDedupAt = Time.unscaledTime;
            }

            // Guards against a second start arriving after Photon already placed us in the same
            // room.
            if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null &&
                string.Equals(MultiplayerNetwork.room.Name, roomName, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning("[Matchmaking] ✅ Уже в Photon комнате [" + roomName + "] — повторный старт игнорируем");
                return;
            }

            // Guards against a start arriving while GameManager is still moving into this same
            // room.
            if (GameManager.instance != null && GameManager.instance.IsRoomJoinTransitionActive() &&
                string.Equals(currentMatchRoomName, roomName, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning("[Matchmaking] ⏳ Join transition уже идёт для [" + roomName + "] — игнорируем дубль");
                return;
            }

            // Комната матча уже назначена: сбрасываем состояние поиска и применяем сессию сервера.
            ClearMatchmakingSearchingStateForTransition();
            // Search state is cleared before the server session is applied, so the search
            // coroutine and animator cannot keep running into the match.
            ApplyMatchmakingSessionFromServer(data);

            // Закрываем UI окна матчмейкинга
            if (confirmController != null) confirmController.SetActive(false);
            if (playersController != null) playersController.SetActive(false);
            if (matchConfirmationPanel != null)
            {
                matchConfirmationPanel.SetActive(false);
                // Audio is restored only when the confirmation panel exists, since that panel is
                // what the accept flow muted behind.
                RestoreAudio(); // Возвращаем звук до загрузки сцены
            }

            // Показываем UI входа в комнату с данными текущей карты.
            if (GameManager.instance != null && GameManager.instance.CurrentMap != null)
            {
                // With a current map, GameManager gets the map, its name and both images for the
                // join screen. Otherwise the fallback below starts the transition, mutes ambient
                // sound and shows only the loading panel.
                GameManager.instance.BeginJoinRoomUi(
                    GameManager.instance.CurrentMap,
                    GameManager.instance.CurrentMap.MapName,
                    GameManager.instance.CurrentMap.BackgroundImage,
                    GameManager.instance.CurrentMap.SceneImage);
                Debug.Log("[Matchmaking] 📺 BeginJoinRoomUi (музыка + mute), сцену грузит OnJoinedRoom");
            }
            else if (GameManager.instance != null && GameManager.instance.LoadingScreenPanel != null)
            {
                GameManager.instance.BeginRoomJoinTransition();
                GameManager.instance.MuteAmbientForRoomJoin();
                GameManager.instance.LoadingScreenPanel.SetActive(true);
                Debug.Log("[Matchmaking] 📺 Показываем панель загрузки (fallback без музыки)");
            }

            string requestedName = roomName;
            currentMatchRoomName = requestedName;
            // Here a missing casual flag defaults to true, unlike OnMatchStartJoinWS, which keeps
            // the previous value. So only an explicit casual:false registers activeMatchRoom and
            // shows the reconnect controller.
            isCasualMatchmakingFlow = data["casual"]?.Value<bool>() ?? true;
            // Регистрируем активную комнату матча только для не-casual матчей.
            if (PlayerStatusManager.Instance != null && !isCasualMatchmakingFlow)
                PlayerStatusManager.Instance.activeMatchRoom = requestedName;

            // Показываем кнопку переподключения
            if (!isCasualMatchmakingFlow)
                ShowReconnectController();

            if (GameManager.instance == null)
            {
                Debug.LogError("[Matchmaking] ❌ GameManager не инициализирован!");
                return;
            }

            Debug.Log("[Matchmaking] 🎮 Подключаемся к комнате сервера: " + requestedName);

            // Queuing succeeds only when Photon is connected and on the master server. Otherwise
            // the payload is parked, and a polling coroutine is started only if none is already
            // stored.
            if (TryQueueMatchmakingRoomJoin(data))
                return;

            Debug.LogWarning(string.Format("[Matchmaking] ⏳ Photon не готов (state={0}), ожидаем готовности...", MultiplayerNetwork.connectionStateDetailed));
            pendingMatchJoinData = data;

            if (pendingPhotonMatchJoinCoroutine == null)
                pendingPhotonMatchJoinCoroutine = StartCoroutine(WaitForPhotonMatchJoin(data));
        }

        /// <summary>Создаём/входим в комнату только после готовности Photon.</summary>
        private bool TryQueueMatchmakingRoomJoin(JObject data)
        {
            // Returns false with no side effects when the payload or GameManager is missing, or
            // when Photon is not connected to the master server. Callers keep retrying in that
            // case.
            if (data == null || GameManager.instance == null || !MultiplayerNetwork.connected || MultiplayerNetwork.Server != ServerConnection.MasterServer)
                return false;

            string roomName = data["matchId"]?.ToString() ?? data["roomName"]?.ToString() ?? currentMatchId;
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogError("[Matchmaking] ❌ Сервер не передал имя MM-комнаты.");
                return false;
            }

            int timeLimit = data["timeLimit"]?.Value<int>() ?? 600;
            int scoreLimit = data["scoreLimit"]?.Value<int>() ?? 999;
            // The game mode prefers the payload's gameType, then the current game type, then "dm".
            // The map name uses the opposite order, preferring the current map over the payload's
            // mapName.
            string gameMode = data["gameType"]?.ToString() ?? GameManager.instance.CurrentGameType?.GameTypeLoadName ?? "dm";
            string mapName = GameManager.instance.CurrentMap?.MapName ?? data["mapName"]?.ToString() ?? "default";
            int mapIndex = ResolveRoomMapListIndex();

            // MaxPlayers is fixed at 10 whatever the payload's maxPlayers says. Both TTLs are in
            // milliseconds, so an empty room and a disconnected player slot are each kept for 5
            // minutes. Only the six listed keys are visible in the lobby; the rest are readable
            // only inside the room.
            RoomOptions mmOpts = new RoomOptions
            {
                CustomRoomProperties = new ExitGames.Client.Photon.Hashtable(),
                CustomRoomPropertiesForLobby = new string[] { "map", "mapIndex", "mid", "gm", "tl", "sl" },
                MaxPlayers = 10,
                EmptyRoomTtl = 300000,
                PlayerTtl = 300000
            };
            if (!string.IsNullOrEmpty(mapName)) mmOpts.CustomRoomProperties.Add("map", mapName);
            mmOpts.CustomRoomProperties.Add("mapIndex", mapIndex);
            // The resolved map list index is stored under both "mapIndex" and "mid".
            mmOpts.CustomRoomProperties.Add("mid", mapIndex);
            mmOpts.CustomRoomProperties.Add("gm", gameMode);
            mmOpts.CustomRoomProperties.Add("tl", timeLimit);
            mmOpts.CustomRoomProperties.Add("sl", scoreLimit);
            mmOpts.CustomRoomProperties.Add("maxveh", GameManager.instance.MaxVehicles);
            mmOpts.CustomRoomProperties.Add("match_id", roomName);
            bool mmCasual = data["casual"]?.Value<bool>() ?? isCasualMatchmakingFlow;
            // mm_casual and mm_competitive are always written as opposites of the same flag.
            mmOpts.CustomRoomProperties.Add("mm_casual", mmCasual);
            mmOpts.CustomRoomProperties.Add("mm_competitive", !mmCasual);
            mmOpts.CustomRoomProperties.Add("creator_id", ProfileManager.instance.userId.ToString());
            mmOpts.CustomRoomProperties.Add("bots", false);
            mmOpts.CustomRoomProperties.Add("bot_count", 0);
            // Bots are switched off for matchmaking rooms, and the actual create-or-join is left
            // to GameManager's queue.
            GameManager.instance.QueueMatchmakingRoomJoin(roomName, mmOpts);
            return true;
        }

        /// <summary>Ожидает готовности Photon до 20 секунд и ставит вход в очередь; по истечении времени вход отменяется.</summary>
        private IEnumerator WaitForPhotonMatchJoin(JObject data)
        {
            // Time is accumulated from unscaled delta, so a paused or slowed timeScale does not
            // stretch the 20-second limit. The loop also ends as soon as pendingMatchJoinData no
            // longer refers to this payload.
            float timeout = 0f;
            while (pendingMatchJoinData == data && timeout < 20f)
            {
                if (TryQueueMatchmakingRoomJoin(data))
                {
                    pendingMatchJoinData = null;
                    pendingPhotonMatchJoinCoroutine = null;
                    yield break;
                }
                timeout += Time.unscaledDeltaTime;
                yield return null;
            }

            // Another path replaced or cleared the pending payload, such as OnConnectedToMaster
            // queuing it or a newer start. This coroutine then exits without an error.
            if (pendingMatchJoinData != data)
            {
                pendingPhotonMatchJoinCoroutine = null;
                yield break;
            }

            // Timeout path: clears the shared fields, cancels GameManager's join attempt and shows
            // an error to the player.
            pendingMatchJoinData = null;
            pendingPhotonMatchJoinCoroutine = null;

            Debug.LogError(string.Format("[Matchmaking] ❌ Photon не стал готов за 20 секунд (state={0}); вход в {1} отменён.", MultiplayerNetwork.connectionStateDetailed, data["matchId"]));
            GameManager.instance?.CancelRoomJoinAttempt();
            ShowOperationError("Подключение", "Не удалось подключиться к игровому серверу. Попробуйте ещё раз.");
        }

        public void OnConnectedToMaster()
        {
            // Retries the parked join when Photon reports the master connection. On success it
            // also stops the polling coroutine so it cannot queue the same join again. On failure
            // the coroutine keeps polling.
            if (pendingMatchJoinData != null)
            {
                Debug.Log("[Matchmaking] 🔄 Photon готов — выполняем отложенный join...");
                if (TryQueueMatchmakingRoomJoin(pendingMatchJoinData))
                {
                    pendingMatchJoinData = null;
                    if (pendingPhotonMatchJoinCoroutine != null)
                    {
                        StopCoroutine(pendingPhotonMatchJoinCoroutine);
                        pendingPhotonMatchJoinCoroutine = null;
                    }
                }
            }
        }

        public void OnJoinedRoom()
        {
            string roomName = MultiplayerNetwork.room.Name;
            Debug.Log("[Matchmaking] ✅ Присоединились к Photon комнате: " + roomName);

            // Сброс UI поиска идемпотентен и безопасно вызывается повторно.
            ClearMatchmakingSearchingStateForTransition();

            // Меняем статус игрока на "Онлайн" на сервере
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.Instance.SetStatus("online");
            }

            // Отправляем room:join на тестовый сервер, если он назначен.
            if (testServer != null)
            {
                // Формируем данные о комнате для отправки на сервер
                {
                // The player id falls back to "0" without a profile. The match key prefers
                // currentMatchId over the Photon room name.
                string playerID = ProfileManager.instance != null ? ProfileManager.instance.userId.ToString() : "0";
                // room:join отправляем на тестовый UDP-сервер.
                string matchKey = !string.IsNullOrEmpty(currentMatchId) ? currentMatchId : roomName;
                
                // Собираем параметры игры (карта, режим)
                int imapId = ResolveRoomMapListIndex();
                string gmode = GameManager.instance?.CurrentGameType?.GameTypeLoadName ?? "";
                
                testServer.SendPhotonRoomJoin(roomName, matchKey, playerID, imapId, gmode, isCasualMatchmakingFlow);
                }
            }
        }

        /// <summary>
        /// The failure is ignored without logging in three cases: a join transition is active,
        /// Photon is already in a room, or a map scene is loading. In each case the match continues
        /// by another path.
        /// </summary>
        public void OnCreateRoomFailed(object[] codeAndMessage)
        {
            // Join transition уже активен — не сбрасываем matchmaking, чтобы удержать матч.
            if (GameManager.instance != null && GameManager.instance.IsRoomJoinTransitionActive())
            {
                return;
            }
            // Photon уже в комнате — ошибку создания игнорируем.
            if (MultiplayerNetwork.inRoom)
            {
                return;
            }

            if (GameManager.instance != null && GameManager.instance.IsMapSceneLoadInProgress())
            {
                return;
            }

            // The Photon failure arrives as a two-element array: the code at index 0 and the
            // message at index 1.
            int code = (int)codeAndMessage[0];
            string message = (string)codeAndMessage[1];
            Debug.LogError(string.Format("[Matchmaking] ❌ Ошибка создания комнаты: {0} - {1}", code, message));

            // Code 32766 or a message containing "exists" (case-insensitive) is treated as the
            // room already being there. The client then joins it instead of aborting.
            bool alreadyExists = (code == 32766) || (!string.IsNullOrEmpty(message) && message.IndexOf("exists", StringComparison.OrdinalIgnoreCase) >= 0);
            // The name to join is taken from currentMatchRoomName, then GameManager's
            // RequestedRoomName, then its GameName.
            string requestedName = !string.IsNullOrEmpty(currentMatchRoomName)
                ? currentMatchRoomName
                : GameManager.instance != null ? GameManager.instance.RequestedRoomName : null;
            if (string.IsNullOrEmpty(requestedName) && GameManager.instance != null)
                requestedName = GameManager.instance.GameName;
            if (alreadyExists && !string.IsNullOrEmpty(requestedName))
            {
                Debug.Log("[Matchmaking] 🔄 Комната уже существует, пробуем JoinRoom: " + requestedName);
                MultiplayerNetwork.JoinRoom(requestedName);
                return;
            }

            // Другая ошибка: скрываем экран загрузки и останавливаем матчмейкинг.
            if (GameManager.instance != null && GameManager.instance.LoadingScreenPanel != null)
                GameManager.instance.LoadingScreenPanel.SetActive(false);

            StopMatchmaking();
        }
        
        #region Actions
        
        /// <summary>
        /// Turns the search off in one place: clears isSearching, stops the search coroutine, hides
        /// the elapsed-time text, resets the play button animation and syncs the indicator.
        /// </summary>
        private void ClearMatchmakingSearchingStateForTransition()
        {
            isSearching = false;
            if (searchCoroutine != null)
            {
                StopCoroutine(searchCoroutine);
                searchCoroutine = null;
            }

            if (passTimeText != null) passTimeText.gameObject.SetActive(false);

            // Reset the play button animator's IsSearching flag if it has one.
            Animator playButtonAnim = GetPlayButtonAnimator();
            if (playButtonAnim != null)
            {
                // The parameter list is checked first, so SetBool runs only on controllers that
                // define an IsSearching bool.
                bool hasSearchingParam = false;
                if (playButtonAnim.parameters != null)
                {
                    foreach (AnimatorControllerParameter p in playButtonAnim.parameters)
                    {
                        if (p.name == "IsSearching" && p.type == AnimatorControllerParameterType.Bool)
                        {
                            hasSearchingParam = true;
                            break;
                        }
                    }
                }
                if (hasSearchingParam)
                    playButtonAnim.SetBool("IsSearching", false);
            }

            SyncMatchmakingIndicator();
        }

        private void SyncMatchmakingIndicator()
        {
            // SetActive is called only when the indicator's state differs from isSearching, so
            // repeated syncs do nothing.
            if (matchmakingSearchingIndicator != null && matchmakingSearchingIndicator.activeSelf != isSearching)
                matchmakingSearchingIndicator.SetActive(isSearching);
        }

        private void BindUiButtonSounds()
        {
            // Both local helpers skip null buttons, so unassigned references do not throw. Each
            // call adds new listeners, so binding twice plays the sound twice.
            void click(Button b)
            {
                if (b == null) return;
                b.onClick.AddListener(() => PlayerStatusManager.PlayUIClickSound());
            }
            void back(Button b)
            {
                if (b == null) return;
                b.onClick.AddListener(() => PlayerStatusManager.PlayUIBackClickSound());
            }

            click(sidebarBindings != null ? sidebarBindings.MainControllerButton : null);
            click(sidebarBindings != null ? sidebarBindings.ProfileControllerButton : null);
            click(sidebarBindings != null ? sidebarBindings.InventoryControllerButton : null);
            click(sidebarBindings != null ? sidebarBindings.ClanControllerButton : null);
            click(sidebarBindings != null ? sidebarBindings.FriendsControllerButton : null);
            click(sidebarBindings != null ? sidebarBindings.SettingsControllerButton : null);
            click(messagesButton);

            back(gameModesCloseButton);
            back(serversListCloseButton);
            back(serverCreateCloseButton);
            // Called before inventoryPanelController is read for the trade, purchase and sale
            // buttons below.
            EnsureInventoryController();
            back(inventoryPanelController != null ? inventoryPanelController.tradeDialogCloseButton : null);
            back(rewardsCloseButton);
            back(closeLobbyTypeDialogButton);
            back(leaveLobbyButton);
            back(lobbyMapCloseButton);
            back(lobbyInviteCloseButton);
            back(chatBackToListButton);
            // The clan close button is bound only when clanPanelController exists, since its field
            // is read directly.
            if (clanPanelController != null) back(clanPanelController.profileCloseButton);
            back(inventoryPanelController != null ? inventoryPanelController.purchaseCloseButton : null);
            back(inventoryPanelController != null ? inventoryPanelController.createSaleCancelButton : null);
            back(disconnectMatchButton);
        }
        
        /// <summary>
        /// Passes every value unchanged to profileController, including the -1 headshot accuracy
        /// default. Without a controller the call does nothing.
        /// </summary>
        public void UpdatePlayerStats(int killsCount, int deathsCount, int shots, int hits, int assistsCount = 0, int headshotKillsCount = 0, float headshotAccuracyPercent = -1f)
        {
            profileController?.UpdatePlayerStats(killsCount, deathsCount, shots, hits, assistsCount, headshotKillsCount, headshotAccuracyPercent);
        }

        public System.Collections.IEnumerator LoadPlayerStats()
        {
            // Without a controller the enumerator ends at once, so a caller yielding on it
            // continues immediately.
            if (profileController != null) yield return profileController.LoadPlayerStats();
        }

        /// <summary>
        /// Like the other stat getters below, this returns zero when profileController is missing
        /// instead of throwing.
        /// </summary>
        public int GetKills()
        {
            if (profileController != null) return profileController.GetKills();
            return 0;
        }

        public int GetDeaths()
        {
            if (profileController != null) return profileController.GetDeaths();
            return 0;
        }

        public float GetKDRatio()
        {
            if (profileController != null) return profileController.GetKDRatio();
            return 0f;
        }

        public int GetTotalShots()
        {
            if (profileController != null) return profileController.GetTotalShots();
            return 0;
        }

        public int GetTotalHits()
        {
            if (profileController != null) return profileController.GetTotalHits();
            return 0;
        }

        public float GetAccuracy()
        {
            if (profileController != null) return profileController.GetAccuracy();
            return 0f;
        }

        /// <summary>Если в payload есть вложенное поле data и оно объект — возвращаем его, иначе исходный объект.</summary>
        private static JObject UnwrapWsPayload(JObject data)
        {
            // Example: {"data":{"x":1}} returns {"x":1}. {"data":"text"} or a payload without
            // "data" returns the original object. A null input gives null.
            if (data == null) return null;
            JToken inner = data["data"];
            if (inner != null && inner.Type == JTokenType.Object)
                return inner as JObject;
            return data;
        }
        #endregion
    }
}
