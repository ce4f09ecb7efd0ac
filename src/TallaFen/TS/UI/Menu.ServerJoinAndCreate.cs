/*
 * Joins a listed game room and drives the server browser and server-creation panels.
 * JoinServerRoomCoroutine waits for the game connection, leaves any other room, prepares the
 * loading UI from the room's custom properties, then sends the join and resends it until the
 * server confirms or 22 s pass. While its panel is hidden, the browser's refresh coroutine still
 * rebuilds loadedServers with the named public rooms sorted first, and the random-join button
 * reads that list. The create panel has three tabs tracked by currentServerCreateTabIndex, and its
 * map and mode buttons are found by object name and rebound each time the panel or map tab is
 * shown.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine, so each wait spreads over frames without blocking the menu. It ends
        /// in one of four ways: it shows an error because there is no connection, it finds the
        /// player already in this room and starts the map load, JoinRoom returns false, or the wait
        /// for the join ack runs out.
        /// </summary>
        private IEnumerator JoinServerRoomCoroutine(RoomInfo room)
        {
            // The wait overlay covers only the connection and leave phases. It is hidden again
            // when the connection fails, or before any join request is sent.
            PlayerStatusManager.Instance?.ShowWaitOverlay();
            PlayerStatusManager.Instance?.EnsureSessionServicesReady();
            BindSharedWebSocketHandlers();

            // connectWait counts WaitForSeconds steps of 0.25 s in scaled time. With
            // promoWsTimeoutSeconds = 5 the loop polls at most 20 times, about 5 s, before giving
            // up.
            float connectWait = 0f;
            while ((!MultiplayerNetwork.connected || gameServer == null || !gameServer.IsReadyToSend) && connectWait < promoWsTimeoutSeconds)
            {
                connectWait += 0.25f;
                yield return new WaitForSeconds(0.25f);
                // Session setup and handler binding are repeated on each tick, so a step that
                // could not complete on an earlier tick gets another try once the connection
                // changes.
                PlayerStatusManager.Instance?.EnsureSessionServicesReady();
                BindSharedWebSocketHandlers();
            }

            // Only the connection flag decides failure here. If the loop ended because the timeout
            // ran out while gameServer was still not ready to send, but the network reports
            // connected, the join still goes ahead.
            if (!MultiplayerNetwork.connected)
            {
                Debug.LogError("[Servers] Игровой сервер не подключён");
                PlayerStatusManager.Instance?.HideWaitOverlay();
                ShowOperationError("Сервер", "Игровой сервер не подключён. Подождите и попробуйте снова.");
                yield break;
            }

            Debug.Log("[Servers] 🎮 Присоединяемся к: " + room.Name);

            // Any matchmaking search state is cleared, so a running search doesn't compete with
            // the explicit room join.
            if (isSearching)
            {
                ClearMatchmakingSearchingStateForTransition();
            }

            // Leaving is needed only when the player is in a room with a different name. The wait
            // counts unscaled frame time and gives up after 8 s. Execution then goes on even if
            // inRoom is still true, and the name check below sends such a case on to a normal join
            // attempt.
            if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null && MultiplayerNetwork.room.Name != room.Name)
            {
                Debug.Log("[Servers] Выход из [" + MultiplayerNetwork.room.Name + "] перед входом в [" + room.Name + "]");
                MultiplayerNetwork.LeaveRoom();
                float leaveWait = 0f;
                while (MultiplayerNetwork.inRoom && leaveWait < 8f)
                {
                    leaveWait += Time.unscaledDeltaTime;
                    yield return null;
                }
            }

            PlayerStatusManager.Instance?.HideWaitOverlay();

            // When the player is already in the requested room, no join request is sent. The UI is
            // prepared and the map load is triggered, unless GameManager reports that one is
            // already in progress, so the scene is not loaded twice.
            if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null && MultiplayerNetwork.room.Name == room.Name)
            {
                Debug.Log("[Servers] Уже в комнате [" + room.Name + "] — продолжаем загрузку");
                PrepareJoinServerRoomUi(room, out string alrMapName);
                GameManager.instance?.SetRequestedRoomName(room.Name);
                if (GameManager.instance != null && !GameManager.instance.IsMapSceneLoadInProgress())
                {
                    GameManager.instance.TriggerJoinedRoomLoadFromLobby();
                }

                yield break;
            }

            // The join UI is set up before the request is sent, so the loading screen is already
            // showing during the ack wait. SetRequestedRoomName records which room the load is
            // for.
            PrepareJoinServerRoomUi(room, out string mapName);
            GameManager.instance?.SetRequestedRoomName(room.Name);
            Debug.Log($"[Servers] JoinRoom send → {room.Name} connected={MultiplayerNetwork.connected} ready={gameServer?.IsReadyToSend}");
            // A false result means the request could not be sent at all. The pending attempt is
            // cancelled right away instead of waiting for an ack.
            if (!MultiplayerNetwork.JoinRoom(room.Name))
            {
                Debug.LogError("[Servers] JoinRoom вернул false");
                GameManager.instance?.CancelRoomJoinAttempt();
                ShowOperationError("Сервер", "Не удалось отправить запрос на вход в комнату.");
                yield break;
            }

            // The loop waits up to 22 s of unscaled time for inRoom, sends a keep-alive when
            // needed on every frame, and checks every 8 s whether to resend. For example, resend
            // checks fall at about 8 s and 16 s, so at most two resends happen before the timeout.
            float joinAckWait = 0f;
            float lastJoinRetryAt = 0f;
            // Recovery flags from an earlier attempt are cleared first, so a stale already-in-room
            // report can't stall this attempt on the leave-ack branch.
            MultiplayerHandler.ClearJoinRecoveryState();
            while (!MultiplayerNetwork.inRoom && joinAckWait < 22f)
            {
                joinAckWait += Time.unscaledDeltaTime;
                PlayerStatusManager.Instance?.SendGameKeepAliveIfNeeded();
                // lastJoinRetryAt is updated before the branch. If the server said the player is
                // already in the room and the leave is not yet acknowledged, that resend slot is
                // skipped, and the next check comes a full 8 s later.
                if (joinAckWait - lastJoinRetryAt >= 8f)
                {
                    lastJoinRetryAt = joinAckWait;
                    if (MultiplayerHandler.JoinFailedAlreadyInRoomOnServer)
                    {
                        if (!MultiplayerHandler.JoinRecoveryLeaveAcknowledged)
                        {
                            yield return null;
                            continue;
                        }

                        Debug.LogWarning("[Servers] Leave подтверждён — повторный join → " + room.Name);
                        // The 1.2 s real-time pause is not added to joinAckWait, because the next
                        // iteration adds only one frame's unscaledDeltaTime. The wall-clock wait
                        // can therefore run past 22 s.
                        yield return new WaitForSecondsRealtime(1.2f);
                        MultiplayerHandler.ClearJoinRecoveryState();
                    }
                    else
                    {
                        Debug.LogWarning($"[Servers] JoinRoom retry (нет ack {joinAckWait:F1}s) → {room.Name}");
                    }

                    MultiplayerNetwork.JoinRoom(room.Name);
                }

                yield return null;
            }

            // A timeout cancels the pending join, undoes the join UI prepared above and shows an error.
            if (!MultiplayerNetwork.inRoom)
            {
                Debug.LogError($"[Servers] Нет gn_joined_room за {22f}s — room={room.Name}");
                GameManager.instance?.CancelRoomJoinAttempt();
                if (GameManager.instance != null)
                {
                    GameManager.instance.Ingame = false;
                    if (GameManager.instance.LoadingScreenPanel != null)
                    {
                        GameManager.instance.LoadingScreenPanel.SetActive(false);
                    }
                }
                ShowOperationError("Сервер", "Сервер не подтвердил вход в комнату. Попробуйте снова.");
            }
        }

        /// <summary>
        /// Returns true only when map settings resolve from the room properties. GameManager then
        /// gets the map's background and scene images; otherwise only the plain loading panel is
        /// shown. Whenever GameManager and room exist, Ingame becomes true on both paths. For
        /// example, properties with "map" set to some name but no resolvable settings give mapName
        /// equal to that name and a false result.
        /// </summary>
        private bool PrepareJoinServerRoomUi(RoomInfo room, out string mapName)
        {
            // "default" is the fallback when neither resolved settings nor a non-empty "map"
            // property supply a name, and it is also what callers get on the early false return.
            mapName = "default";
            if (GameManager.instance == null || room == null)
            {
                return false;
            }

            // A missing "gm" property falls back to "DM", so ApplyGameTypeFromCode always receives
            // a code.
            string gameMode = room.CustomProperties != null && room.CustomProperties.ContainsKey("gm")
                ? room.CustomProperties["gm"].ToString()
                : "DM";
            int mapIndex = GetRoomMapIndexFromProps(room.CustomProperties);
            string mapNameFromProps = room.CustomProperties != null && room.CustomProperties.ContainsKey("map")
                ? room.CustomProperties["map"].ToString()
                : null;

            MapSettings resolvedMap = null;
            // Resolved MapSettings take priority over the raw "map" string, because only resolved
            // settings carry the images that BeginJoinRoomUi needs.
            if (GameManager.TryResolveMapSettingsFromRoomProps(room.CustomProperties, out resolvedMap) && resolvedMap != null)
            {
                mapName = resolvedMap.MapName;
            }
            else if (!string.IsNullOrEmpty(mapNameFromProps))
            {
                mapName = mapNameFromProps;
            }

            // The game type is applied before either UI path, so it is already set when the
            // loading UI starts.
            GameManager.instance.ApplyGameTypeFromCode(gameMode);

            Debug.Log($"[Servers] PrepareJoinServerRoomUi room={room.Name} map='{mapName}' mid={mapIndex} gm={gameMode} resolved={resolvedMap?.MapName ?? "null"}");

            if (resolvedMap != null)
            {
                GameManager.instance.BeginJoinRoomUi(resolvedMap, mapName, resolvedMap.BackgroundImage, resolvedMap.SceneImage);
                GameManager.instance.Ingame = true;
                return true;
            }

            if (GameManager.instance.LoadingScreenPanel != null)
            {
                GameManager.instance.LoadingScreenPanel.SetActive(true);
            }

            GameManager.instance.Ingame = true;
            return false;
        }

        private void OnServersListCloseButtonClicked()
        {
            CloseServersPanelWithAnimation();
        }

        /// <summary>
        /// Unlike JoinServerRoomCoroutine, this join neither waits for the connection, prepares UI
        /// nor resends. It returns with only a warning when the network is not connected and ready.
        /// An empty publicPrisonTdmRoomName falls back to "tdm_public_prison".
        /// </summary>
        public void JoinPublicPrisonTdmRoom()
        {
            string roomName = string.IsNullOrEmpty(publicPrisonTdmRoomName) ? "tdm_public_prison" : publicPrisonTdmRoomName;
            if (!MultiplayerNetwork.connectedAndReady)
            {
                Debug.LogWarning("[Menu] JoinPublicPrisonTdmRoom: игровой сервер ещё не готов");
                return;
            }

            Debug.Log($"[Menu] Вход в публичную TDM Prison: {roomName}");
            GameManager.instance?.SetRequestedRoomName(roomName);
            MultiplayerNetwork.JoinRoom(roomName);
        }

        /// <summary>
        /// Works like the prison variant, but with publicTdmRoomName and the fallback
        /// "tdm_public_1".
        /// </summary>
        public void JoinPublicTdmRoom()
        {
            string roomName = string.IsNullOrEmpty(publicTdmRoomName) ? "tdm_public_1" : publicTdmRoomName;

            if (!MultiplayerNetwork.connectedAndReady)
            {
                Debug.LogWarning($"[Menu] JoinPublicTdmRoom: игровой сервер ещё не готов (MultiplayerNetwork.connectedAndReady=false)");
                return;
            }

            Debug.Log($"[Menu] Вход в публичную TDM: {roomName}");
            GameManager.instance?.SetRequestedRoomName(roomName);
            MultiplayerNetwork.JoinRoom(roomName);
        }

        /// <summary>
        /// Uses loadedServers, which the refresh coroutine keeps current even while the list panel
        /// is hidden. The public TDM room is preferred when its exact name is present; otherwise a
        /// room is picked at random.
        /// </summary>
        private void OnJoinRandomServerButtonClicked()
        {
            if (loadedServers == null || loadedServers.Count == 0)
            {
                Debug.LogWarning("[Servers] ⚠️ Нет доступных серверов для подключения!");
                return;
            }

            string targetRoomName = string.IsNullOrEmpty(publicTdmRoomName) ? "tdm_public_1" : publicTdmRoomName;
            RoomInfo targetRoom = null;
            foreach (var room in loadedServers)
            {
                if (room != null && room.Name == targetRoomName)
                {
                    targetRoom = room;
                    break;
                }
            }

            if (targetRoom == null)
            {
                // Random.Range with int arguments excludes the upper bound, so the index runs from
                // 0 to Count - 1. With 5 rooms, for example, indices 0 to 4 are possible.
                int randomIndex = UnityEngine.Random.Range(0, loadedServers.Count);
                targetRoom = loadedServers[randomIndex];
            }

            Debug.Log($"[Servers] 🎲 Подключаемся к серверу: {targetRoom.Name}" + (targetRoom.Name == targetRoomName ? " (публичная TDM приоритет)" : ""));
            OnJoinServerClicked(targetRoom);
            CloseServersPanelWithAnimation();
        }

        private void OnCreateServerFromListButtonClicked()
        {
            Debug.Log("[Servers] 🎮 Переходим к созданию сервера из списка");
            CloseServersPanelWithAnimation();
            // The create panel opens 0.4 s of scaled time later, after the close transition
            // started above has had time to run.
            StartCoroutine(OpenCreateServerPanelAfterDelay(0.4f));
        }

        private IEnumerator OpenCreateServerPanelAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            ShowCreateServerPanel();
        }

        private void OnServerCreateCloseButtonClicked()
        {
            // Acts only while the create panel is visible. Vector3.zero marks "position not yet
            // captured", so the canvas's original anchored position is recorded once, before its
            // first slide.
            if (serverPanelCreateController != null && serverPanelCreateController.activeSelf)
            {
                if (gameModesCanvas != null && originalGameModesCanvasPosition == Vector3.zero)
                {
                    RectTransform gmRect = gameModesCanvas.GetComponent<RectTransform>();
                    if (gmRect != null)
                    {
                        originalGameModesCanvasPosition = gmRect.anchoredPosition;
                    }
                }
                
                if (gameModesCanvas != null)
                {
                    AnimatePanelTransition(serverPanelCreateController, gameModesCanvas, true, false);
                }
            }
        }
        
        /// <summary>
        /// The three tab handlers share one pattern. They ignore clicks during an animation, read
        /// the outgoing panel before updating currentServerCreateTabIndex, and then force the panel
        /// visibility directly. slideRight is true when the target index is lower than the current
        /// one. For example, going from tab 2 to tab 0 gives 2 &gt; 0, which is true.
        /// </summary>
        private void OnMapModeTabClicked()
        {
            if (isAnimating) {
                return;
            }

            SetServerCreateTabBarAlphaAndText(mapModeTabImage, mapModeTabText);
            bool slideRight = currentServerCreateTabIndex > 0;
            AnimateServerCreateTabTransition(GetCurrentServerCreateTabPanel(), mapControllerRoom, slideRight);
            currentServerCreateTabIndex = 0;

            if (settingsControllerRoom != null)
            {
                settingsControllerRoom.SetActive(false);
            }
            if (privateSettingsControllerRoom != null)
            {
                privateSettingsControllerRoom.SetActive(false);
            }
            if (mapControllerRoom != null)
            {
                mapControllerRoom.SetActive(true);
            }
            DisplayMapsAndGameModes();
        }

        private void OnMainSettingsTabClicked()
        {
            if (isAnimating) {
                return;
            }

            SetServerCreateTabBarAlphaAndText(mainSettingsTabImage, mainSettingsTabText);
            // For example, going from tab 0 gives false and going from tab 2 gives true. Clicking
            // while already on tab 1 passes the same panel as both ends of the transition.
            bool slideRight = currentServerCreateTabIndex > 1;
            AnimateServerCreateTabTransition(GetCurrentServerCreateTabPanel(), settingsControllerRoom, slideRight);
            currentServerCreateTabIndex = 1;

            if (mapControllerRoom != null)
            {
                mapControllerRoom.SetActive(false);
            }
            if (privateSettingsControllerRoom != null)
            {
                privateSettingsControllerRoom.SetActive(false);
            }
            if (settingsControllerRoom != null)
            {
                settingsControllerRoom.SetActive(true);
            }
            UpdateServerCreateSettingsDisplay();
        }

        private void OnPrivateSettingsTabClicked()
        {
            if (isAnimating) {
                return;
            }

            SetServerCreateTabBarAlphaAndText(privateSettingsTabImage, privateSettingsTabText);
            // currentServerCreateTabIndex is only ever set to 0, 1 or 2 here, so this comparison
            // is false and the private tab always enters with slideRight false.
            bool slideRight = currentServerCreateTabIndex > 2;
            AnimateServerCreateTabTransition(GetCurrentServerCreateTabPanel(), privateSettingsControllerRoom, slideRight);
            currentServerCreateTabIndex = 2;

            if (mapControllerRoom != null)
            {
                mapControllerRoom.SetActive(false);
            }
            if (settingsControllerRoom != null)
            {
                settingsControllerRoom.SetActive(false);
            }
            if (privateSettingsControllerRoom != null)
            {
                privateSettingsControllerRoom.SetActive(true);
            }
        }
        
        /// <summary>
        /// Both a map and a mode must be chosen before moving on. The isAnimating check here only
        /// skips the log, since OnMainSettingsTabClicked repeats it.
        /// </summary>
        private void OnMapCardNextClicked()
        {
            if (selectedMapForCreation == null)
            {
                Debug.LogWarning("[Menu] ⚠️ Карта не выбрана! Выберите карту перед переходом.");
                return;
            }
            
            if (selectedGameTypeForCreation == null)
            {
                Debug.LogWarning("[Menu] ⚠️ Режим не выбран! Выберите режим перед переходом.");
                return;
            }

            if (isAnimating) {
                return;
            }
            
            Debug.Log($"[Menu] ➡️ Переходим к SettingsControllerRoom. Карта: {selectedMapForCreation.MapName}, Режим: {selectedGameTypeForCreation.GameTypeFullName}");
            OnMainSettingsTabClicked();
        }

        /// <summary>
        /// Any index outside 0 to 2 returns null, which is then passed as the outgoing panel to the
        /// transition.
        /// </summary>
        private GameObject GetCurrentServerCreateTabPanel()
        {
            switch (currentServerCreateTabIndex)
            {
                case 0:
                    return mapControllerRoom;
                case 1:
                    return settingsControllerRoom;
                case 2:
                    return privateSettingsControllerRoom;
            }

            return null;
        }

        private void SetServerCreateTabBarAlphaAndText(Image activeImage, Text activeText)
        {
            // 0.4705882 equals 120/255, and the active alpha below is 60/255, about 0.235. The
            // selected tab image is therefore drawn with lower alpha than the others, while its
            // text turns white.
            float inactiveAlpha = 0.4705882f;
            Color inactiveTextColor = new Color(0.68f, 0.68f, 0.68f, 1f);

            // Every tab is reset to the inactive look first. Only the active image and text passed
            // in are then raised, so exactly one tab looks selected even when called with nulls.
            if (mapModeTabImage != null)
            {
                SetImageAlpha(mapModeTabImage, inactiveAlpha);
            }
            if (mainSettingsTabImage != null)
            {
                SetImageAlpha(mainSettingsTabImage, inactiveAlpha);
            }
            if (privateSettingsTabImage != null)
            {
                SetImageAlpha(privateSettingsTabImage, inactiveAlpha);
            }

            if (mapModeTabText != null)
            {
                mapModeTabText.color = inactiveTextColor;
            }
            if (mainSettingsTabText != null)
            {
                mainSettingsTabText.color = inactiveTextColor;
            }
            if (privateSettingsTabText != null)
            {
                privateSettingsTabText.color = inactiveTextColor;
            }

            if (activeImage != null)
            {
                float activeAlpha = 60f / 255f;
                SetImageAlpha(activeImage, activeAlpha);
            }

            if (activeText != null)
            {
                activeText.color = Color.white;
            }
        }

        /// <summary>
        /// Tab switches always pass false as the last argument of AnimatePanelTransition, unlike
        /// nothing else here, since every call in this file passes false too.
        /// </summary>
        private void AnimateServerCreateTabTransition(GameObject fromPanel, GameObject toPanel, bool slideRight)
        {
            AnimatePanelTransition(fromPanel, toPanel, slideRight, false);
        }

        /// <summary>
        /// Only the game type is required here; the map is not checked. The selection is synced to
        /// GameManager first, so both branches see it.
        /// </summary>
        private void OnCreateServerConfirmClicked()
        {
            if (selectedGameTypeForCreation == null)
            {
                Debug.LogWarning("[Menu] Режим не выбран! Выберите режим перед подтверждением.");
                return;
            }

            SyncSelectedMapAndModeToGameManager();
            
            // A non-empty currentLobbyId means the panel was opened to pick a map and mode for an
            // existing lobby. The panel then just closes back to the lobby view, and no server is
            // created.
            if (!string.IsNullOrEmpty(currentLobbyId))
            {
                Debug.Log("🎮 Карта и режим выбраны для лобби. Закрываем панель выбора...");
                
                if (serverPanelCreateController != null)
                {
                    serverPanelCreateController.SetActive(false);
                }
                
                if (createServerButton != null)
                {
                    createServerButton.gameObject.SetActive(true);
                }
                
                if (lobbyController != null)
                {
                    lobbyController.SetActive(true);
                }
                
                return;
            }

            if (isSearching)
            {
                ClearMatchmakingSearchingStateForTransition();
            }
            OnCreateServerButtonClicked();
        }

        /// <summary>
        /// Returns early while a transition is animating, so repeated clicks can't start
        /// overlapping slides.
        /// </summary>
        public void ShowServersList()
        {
            if (serversPanelList == null)
            {
                Debug.LogError("[Servers] ❌ serversPanelList не назначена!");
                return;
            }
            
            if (isAnimating)
            {
                Debug.Log("[Servers] ⏳ Анимация уже выполняется...");
                return;
            }

            if (gameModesCanvas != null && originalGameModesCanvasPosition == Vector3.zero)
            {
                RectTransform gmRect = gameModesCanvas.GetComponent<RectTransform>();
                if (gmRect != null)
                {
                    originalGameModesCanvasPosition = gmRect.anchoredPosition;
                }
            }

            // Object.Destroy takes effect at the end of the frame. The old rows are therefore
            // still in the hierarchy when DisplayServersList runs below, while serverRowCache is
            // already empty.
            if (serversListContent != null)
            {
                foreach (Transform child in serversListContent)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
            serverRowCache.Clear();

            AnimatePanelTransition(gameModesCanvas, serversPanelList, false, false);
            // The list is scrolled to the top only on this first display. The periodic refreshes
            // pass false.
            DisplayServersList(scrollToTop: true);

            // Any earlier refresh loop is stopped first, so only one refresh coroutine runs at a
            // time.
            if (serversRefreshCoroutine != null)
            {
                StopCoroutine(serversRefreshCoroutine);
            }

            serversRefreshCoroutine = StartCoroutine(RefreshServersListPeriodically());
        }

        /// <summary>
        /// Loops until stopped or until this component is disabled or destroyed. Closing the panel
        /// does not stop it, so while the panel is hidden it keeps rebuilding loadedServers for the
        /// random-join button.
        /// </summary>
        private IEnumerator RefreshServersListPeriodically()
        {
            while (true)
            {
                if (serversPanelList != null && serversPanelList.activeSelf)
                {
                    DisplayServersList(scrollToTop: false);
                }
                else
                {
                    CacheAvailableServersFromPhoton();
                }
                
                yield return new WaitForSeconds(serversListRefreshInterval);
            }
        }

        /// <summary>
        /// Keeps only rooms that both helper checks accept, then sorts them by PublicRoomSortRank.
        /// List.Sort is not stable, so rooms of equal rank may not keep the order GetRoomList
        /// returned.
        /// </summary>
        private void CacheAvailableServersFromPhoton()
        {
            RoomInfo[] rooms = MultiplayerNetwork.GetRoomList();
            List<RoomInfo> available = new List<RoomInfo>();

            foreach (var room in rooms)
            {
                if (IsRoomVisibleInServerList(room) && IsRoomJoinableForHumans(room))
                {
                    available.Add(room);
                }
            }

            // The same fallback names as the join methods are used, so the ranking matches the
            // rooms those methods target.
            string pub = string.IsNullOrEmpty(publicTdmRoomName) ? "tdm_public_1" : publicTdmRoomName;
            string pubPrison = string.IsNullOrEmpty(publicPrisonTdmRoomName) ? "tdm_public_prison" : publicPrisonTdmRoomName;
            available.Sort((first, second) =>
            {
                int ra = PublicRoomSortRank(first, pub, pubPrison);
                int rb = PublicRoomSortRank(second, pub, pubPrison);
                if (ra != rb)
                {
                    return ra.CompareTo(rb);
                }

                return 0;
            });
            loadedServers = available;
        }

        /// <summary>
        /// Ranks a room 0 when it matches pubRust, 1 for pubPrison and 2 for any other, so after
        /// sorting the two named rooms come first. A null room gets 99 and sorts last.
        /// </summary>
        private static int PublicRoomSortRank(RoomInfo room, string pubRust, string pubPrison)
        {
            if (room == null)
            {
                return 99;
            }

            if (room.Name == pubRust)
            {
                return 0;
            }

            if (room.Name == pubPrison)
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Clears the rows and their cache the same way ShowServersList does, then slides back to
        /// the game modes canvas. The refresh coroutine keeps running.
        /// </summary>
        private void CloseServersPanelWithAnimation()
        {
            if (isAnimating)
            {
                Debug.Log("[Servers] ⏳ Уже анимируется...");
                return;
            }

            if (serversListContent != null)
            {
                foreach (Transform child in serversListContent)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
            serverRowCache.Clear();

            AnimatePanelTransition(serversPanelList, gameModesCanvas, true, false);
        }

        
        private void OnBrowseServersButtonClicked()
        {
            Debug.Log("[Servers] 🖱️ Открываем список доступных серверов");
            ShowServersList();
        }
        
        /// <summary>
        /// Always reopens on the map tab (index 0) with the other two tabs hidden, and rebinds the
        /// map and mode buttons. Without a game modes canvas there is nothing to slide from, so the
        /// panel is simply activated.
        /// </summary>
        public void ShowCreateServerPanel()
        {
            if (serverPanelCreateController == null)
            {
                return;
            }

            if (gameModesCanvas != null && originalGameModesCanvasPosition == Vector3.zero)
            {
                RectTransform gmRect = gameModesCanvas.GetComponent<RectTransform>();
                if (gmRect != null)
                {
                    originalGameModesCanvasPosition = gmRect.anchoredPosition;
                }
            }

            if (gameModesCanvas != null)
            {
                AnimatePanelTransition(gameModesCanvas, serverPanelCreateController, false, false);
            }
            else
            {
                serverPanelCreateController.SetActive(true);
            }

            if (mapControllerRoom != null)
            {
                mapControllerRoom.SetActive(true);
            }

            if (settingsControllerRoom != null)
            {
                settingsControllerRoom.SetActive(false);
            }
            if (privateSettingsControllerRoom != null)
            {
                privateSettingsControllerRoom.SetActive(false);
            }

            currentServerCreateTabIndex = 0;
            SetServerCreateTabBarAlphaAndText(mapModeTabImage, mapModeTabText);
            DisplayMapsAndGameModes();
        }
        
        /// <summary>
        /// Collects every descendant of the map panel once into a name-keyed lookup. Buttons are
        /// then matched by name, so renaming a button object in the scene breaks its binding, with
        /// only a warning logged.
        /// </summary>
        public void DisplayMapsAndGameModes()
        {
            if (GameManager.instance == null)
            {
                Debug.LogError("[Menu] GameManager не инициализирован!");
                return;
            }
            
            // When mapControllerRoom is unassigned, the parent of mapsListContent is searched
            // instead.
            Transform searchRoot = mapControllerRoom != null ? mapControllerRoom.transform : mapsListContent?.parent;
            if (searchRoot == null)
            {
                Debug.LogError("[Menu] Не удалось определить точку поиска для кнопок!");
                return;
            }

            var lookup = new Dictionary<string, Transform>(System.StringComparer.Ordinal);
            CacheHierarchyChildren(searchRoot, lookup);
            // gameModeCreateButtons is rebuilt with only the mode buttons found in this pass.
            // ApplyGameModeButtonSelection uses it to decide which buttons to dim.
            gameModeCreateButtons.Clear();

            if (GameManager.instance.MapList.Length > 0)
            {
                foreach (var map in GameManager.instance.MapList)
                {
                    // The button name is built from the map name: a map named "Old Town", for
                    // example, maps to an object named "OLD_TOWN_CREATE".
                    string mapButtonName = map.MapName.ToUpper().Replace(" ", "_") + "_CREATE";
                    lookup.TryGetValue(mapButtonName, out Transform mapRoot);
                    
                    if (mapRoot != null)
                    {
                        Button btn = mapRoot.GetComponent<Button>();
                        if (btn != null)
                        {
                            // The same buttons are rebound each time the create panel or map tab
                            // opens. Clearing first keeps handlers from stacking.
                            // RemoveAllListeners removes only listeners added from code, not
                            // persistent ones set in the inspector.
                            btn.onClick.RemoveAllListeners();
                            MapSettings capturedMap = map;
                            btn.onClick.AddListener(() => {
                                selectedMapForCreation = capturedMap;
                                OnMapSelected(capturedMap, null);
                                UnityEngine.Debug.Log($"[Menu] Выбрана карта для создания сервера: {capturedMap.MapName}");
                            });
                            Debug.Log($"[Menu] ✓ Найдена и привязана кнопка карты: {mapButtonName}");
                        }
                        else
                        {
                            Debug.LogWarning($"[Menu] Transform {mapButtonName} найден, но нет компонента Button!");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"[Menu] Кнопка карты не найдена: {mapButtonName}");
                    }
                }
            }
            
            if (GameManager.instance.GameTypeList.Length > 0)
            {
                foreach (var gameType in GameManager.instance.GameTypeList)
                {
                    // Game types with an empty buttonName have no create button and are skipped.
                    if (!string.IsNullOrEmpty(gameType.buttonName))
                    {
                        string gameTypeButtonName = gameType.buttonName + "_CREATE";
                        lookup.TryGetValue(gameTypeButtonName, out Transform gameTypeRoot);
                        
                        if (gameTypeRoot != null)
                        {
                            gameModeCreateButtons[gameTypeButtonName] = gameTypeRoot;
                            Button btn = gameTypeRoot.GetComponent<Button>();
                            if (btn != null)
                            {
                                btn.onClick.RemoveAllListeners();
                                GameType capturedGameType = gameType;
                                btn.onClick.AddListener(() => {
                                    selectedGameTypeForCreation = capturedGameType;
                                    OnGameTypeSelected(capturedGameType);
                                    UnityEngine.Debug.Log($"[Menu] Выбран режим для создания сервера: {capturedGameType.GameTypeFullName}");
                                });
                                Debug.Log($"[Menu] ✓ Найдена и привязана кнопка режима: {gameTypeButtonName}");
                            }
                            else
                            {
                                Debug.LogWarning($"[Menu] Transform {gameTypeButtonName} найден, но нет компонента Button!");
                            }
                        }
                        else
                        {
                            Debug.LogWarning($"[Menu] Кнопка режима не найдена: {gameTypeButtonName}");
                        }
                    }
                }
            }

            // Reapplies the highlight after rebinding, so a mode chosen before the panel was
            // reopened still shows as selected.
            ApplyGameModeButtonSelection(selectedGameTypeForCreation);

            if (selectedGameModeText != null)
            {
                // The label is empty when no mode is selected. Otherwise the formatted full name
                // goes through localization.
                selectedGameModeText.text = GameLocalization.Translate(
                    selectedGameTypeForCreation != null ? UiTextUtil.Format(selectedGameTypeForCreation.GameTypeFullName) : string.Empty);
            }
        }

        private void ApplyGameModeButtonSelection(GameType selectedGameType)
        {
            // A null result matches no key in the comparison below, so when no mode is selected
            // every button is dimmed.
            string selectedButtonName = (selectedGameType != null && !string.IsNullOrEmpty(selectedGameType.buttonName))
                ? selectedGameType.buttonName + "_CREATE"
                : null;

            // Color32 converts to Color by dividing by 255, so 173 becomes about 0.678, close to
            // the 0.68 grey of the inactive tab text.
            Color inactiveTitleColor = new Color32(173, 173, 173, 255);

            foreach (var kvp in gameModeCreateButtons)
            {
                Transform buttonRoot = kvp.Value;
                if (buttonRoot == null)
                {
                    continue;
                }

                bool isSelectedMode = string.Equals(kvp.Key, selectedButtonName, System.StringComparison.Ordinal);

                CanvasGroup cg = buttonRoot.GetComponent<CanvasGroup>();
                if (cg == null)
                {
                    // A CanvasGroup is added when missing, so that alpha can dim the whole button
                    // at once. The added component stays on the object for later calls.
                    cg = buttonRoot.gameObject.AddComponent<CanvasGroup>();
                }

                cg.alpha = isSelectedMode ? 1f : 0.5f;

                // The title is found at the fixed child path "BgTitle/Title". Buttons without that
                // path still get their alpha change, but their title color stays unchanged.
                Text title = buttonRoot.Find("BgTitle/Title")?.GetComponent<Text>();
                if (title != null)
                {
                    title.color = isSelectedMode ? Color.white : inactiveTitleColor;
                }
            }
        }

        /// <summary>
        /// Recursive, and the root itself is not added. Each level's direct children are registered
        /// before any of them is descended into, and ContainsKey keeps the first object registered
        /// for a name. For example, a child "X" directly under the root wins over a deeper "X"
        /// nested under an earlier sibling.
        /// </summary>
        private static void CacheHierarchyChildren(Transform parent, Dictionary<string, Transform> lookup)
        {
            if (parent == null)
            {
                return;
            }

            foreach (Transform child in parent)
            {
                if (!lookup.ContainsKey(child.name))
                {
                    lookup.Add(child.name, child);
                }
            }

            foreach (Transform child in parent)
            {
                CacheHierarchyChildren(child, lookup);
            }
        }
    }
}
