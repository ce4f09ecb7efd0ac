/*
 * Locates and caches the menu's child controllers and panels, attaches and detaches this menu's
 * handlers on the socket clients held by PlayerStatusManager, and runs per-frame work: Escape/back
 * routing, the connection status label and play-time tracking. The Ensure* methods fill a field
 * only when it is empty, so they can be called again and again and only do a lookup the first
 * time. OnEnable binds handlers and OnDisable unbinds them, unless the menu is only temporarily
 * hidden. OnDestroy does its cleanup only for the object stored in Instance. Play time starts
 * counting only after EnsureWebSocketSessionReady loads the saved total.
 */
using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Clan;
using TallaFen.TS.Controls;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Profile;

using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Waits up to 30 frames for GameManager.instance, then refreshes even if it is still null.
        /// It asks the server for the active match and refreshes a second time after
        /// ChatScrollLoadCooldownSec, so the reply to that query has had time to arrive before the
        /// second pass.
        /// </summary>
        private System.Collections.IEnumerator DeferredRefreshMatchControllers()
        {
            for (int i = 0; i < 30; i++)
            {
                if (GameManager.instance != null)
                    break;
                yield return null;
            }

            RefreshMatchControllersAfterMenuReturn();

            // Prefers gameServer and falls back to testServer. When both are null, no query is
            // sent and only the two refreshes run.
            var transportToQueryMatch = gameServer ?? testServer;
            if (transportToQueryMatch != null)
            {
                JObject matchQueryMessage = new JObject { ["type"] = "query_active_match" };
                transportToQueryMatch.SendServerMessage(matchQueryMessage, null);
            }
            yield return new WaitForSeconds(ChatScrollLoadCooldownSec);
            RefreshMatchControllersAfterMenuReturn();
        }

        /// <summary>
        /// Waits up to 60 frames for an active Inventory. Skins are loaded only when both the
        /// inventory and the controller exist. Yielding the inner enumerator makes this coroutine
        /// end only when the skin load ends.
        /// </summary>
        private System.Collections.IEnumerator RefreshInventoryWhenMainMenuReady()
        {
            for (int i = 0; i < 60; i++)
            {
                if (Inventory.GetActive() != null)
                    break;
                yield return null;
            }

            EnsureInventoryController();

            if (Inventory.GetActive() != null && inventoryPanelController != null)
                yield return inventoryPanelController.LoadNewSkinsAndUpdateUI();
        }

        /// <summary>
        /// Fills playerPanel, inventoryRoot and inventoryPanel only when they are null, so
        /// references set elsewhere are never overwritten. If the controller has no inventoryRoot,
        /// the controller's own GameObject becomes the root. Home positions are captured last,
        /// because they need the panels resolved above.
        /// </summary>
        private void WirePanelReferencesFromControllers()
        {
            EnsureProfileController();
            EnsureInventoryController();
            if (profileController != null && playerPanel == null)
                playerPanel = profileController.SlidePanelObject;

            if (inventoryPanelController != null)
            {
                if (inventoryPanelController.inventoryRoot != null)
                {
                    if (inventoryRoot == null)
                        inventoryRoot = inventoryPanelController.inventoryRoot;
                }
                else if (inventoryRoot == null)
                    inventoryRoot = inventoryPanelController.gameObject;

                if (inventoryPanel == null && inventoryRoot != null)
                    inventoryPanel = inventoryRoot;
            }

            CapturePanelHomePositions();
        }

        private void CapturePanelHomePositions()
        {
            CapturePanelHome(playerPanel, ref originalPlayerPanelAnchoredPos, ref playerPanelHomeCaptured);
            CapturePanelHome(inventoryPanel, ref originalInventoryPanelAnchoredPos, ref inventoryPanelHomeCaptured);
        }

        /// <summary>
        /// Records a panel's anchored position only once. After captured is set, later calls leave
        /// the stored home alone, even if the panel has since been slid. A missing panel or
        /// RectTransform leaves captured false, so a later call can try again.
        /// </summary>
        private static void CapturePanelHome(GameObject panel, ref Vector2 stored, ref bool captured)
        {
            if (captured || panel == null)
                return;
            var rt = panel.GetComponent<RectTransform>();
            if (rt == null)
                return;
            stored = rt.anchoredPosition;
            captured = true;
        }

        /// <summary>
        /// The two known panels return their first-captured home, capturing it lazily if needed.
        /// Any other panel returns its current anchored position. If both panel and playerPanel are
        /// null, the first branch matches (null == null); capture is skipped and the stored value
        /// is returned, which stays Vector2.zero if it was never captured.
        /// </summary>
        private Vector2 GetPanelHomePosition(GameObject panel)
        {
            if (panel == playerPanel)
            {
                CapturePanelHome(panel, ref originalPlayerPanelAnchoredPos, ref playerPanelHomeCaptured);
                return originalPlayerPanelAnchoredPos;
            }

            if (panel == inventoryPanel)
            {
                CapturePanelHome(panel, ref originalInventoryPanelAnchoredPos, ref inventoryPanelHomeCaptured);
                return originalInventoryPanelAnchoredPos;
            }

            if (panel == null)
                return Vector2.zero;

            var rt = panel.GetComponent<RectTransform>();
            return rt != null ? rt.anchoredPosition : Vector2.zero;
        }

        /// <summary>
        /// Rewires references first, so a playerPanel taken from the profile controller is used
        /// when available. Otherwise it falls back to the controller's own GameObject, or null if
        /// there is no controller.
        /// </summary>
        private GameObject ResolvePlayerPanelTarget()
        {
            WirePanelReferencesFromControllers();
            if (playerPanel != null)
                return playerPanel;
            if (profileController != null)
                return profileController.gameObject;
            return null;
        }

        private void ActivateProfileController()
        {
            EnsureProfileController();
            if (profileController != null && !profileController.gameObject.activeSelf)
                profileController.gameObject.SetActive(true);
        }

        /// <summary>
        /// A target counts as the player panel if it is playerPanel, the profile controller's
        /// GameObject, or its SlidePanelObject. HandleBackButton relies on this because
        /// currentPanel may hold any of the three.
        /// </summary>
        private bool IsPlayerPanelTarget(GameObject target)
        {
            if (target == null)
                return false;
            WirePanelReferencesFromControllers();
            if (playerPanel != null && target == playerPanel)
                return true;
            if (profileController != null && target == profileController.gameObject)
                return true;
            return profileController != null && target == profileController.SlidePanelObject;
        }

        /// <summary>
        /// Unlike the other Ensure methods, this one calls SetMenu again even when the controller
        /// is already cached. Lookup order is clanController's own component, then its children
        /// including inactive ones, then any ClanController under this menu.
        /// </summary>
        private void EnsureClanController()
        {
            if (clanPanelController != null)
            {
                clanPanelController.SetMenu(this);
                return;
            }

            if (clanController != null)
                clanPanelController = clanController.GetComponent<ClanController>() ?? clanController.GetComponentInChildren<ClanController>(true);

            if (clanPanelController == null)
                clanPanelController = GetComponentInChildren<ClanController>(true);

            clanPanelController?.SetMenu(this);
        }

        /// <summary>
        /// Searches inventoryRoot and its inactive children first, then anywhere under this menu.
        /// If nothing is found, the field stays null and the next call searches again.
        /// </summary>
        private void EnsureInventoryController()
        {
            if (inventoryPanelController != null)
                return;

            if (inventoryRoot != null)
                inventoryPanelController = inventoryRoot.GetComponent<InventoryController>() ?? inventoryRoot.GetComponentInChildren<InventoryController>(true);

            if (inventoryPanelController == null)
                inventoryPanelController = GetComponentInChildren<InventoryController>(true);
        }

        /// <summary>
        /// A missing pref key defaults to 1, so notifications are on for a fresh install. The
        /// listener is removed before it is added, so calling this again leaves exactly one
        /// subscription.
        /// </summary>
        private void InitNotificationsToggleIfNeeded()
        {
            notificationsEnabled = PlayerPrefs.GetInt(PrefKeyEnableNotifications, 1) == 1;
            if (enableNotificationsToggle != null)
            {
                enableNotificationsToggle.isOn = notificationsEnabled;
                enableNotificationsToggle.onValueChanged.RemoveListener(OnNotificationsToggleChanged);
                enableNotificationsToggle.onValueChanged.AddListener(OnNotificationsToggleChanged);
            }
        }

        /// <summary>
        /// Saves to PlayerPrefs right away, so the choice survives even if the app quits before its
        /// next automatic save.
        /// </summary>
        private void OnNotificationsToggleChanged(bool isOn)
        {
            notificationsEnabled = isOn;
            PlayerPrefs.SetInt(PrefKeyEnableNotifications, notificationsEnabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Same lookup order as the inventory: the playerPanel object and its inactive children
        /// first, then anywhere under this menu.
        /// </summary>
        private void EnsureProfileController()
        {
            if (profileController != null)
                return;
            if (playerPanel != null)
                profileController = playerPanel.GetComponent<ProfileController>() ?? playerPanel.GetComponentInChildren<ProfileController>(true);
            if (profileController == null)
                profileController = GetComponentInChildren<ProfileController>(true);
        }

        /// <summary>
        /// Links the menu and the profile controller in both directions, filling only empty slots
        /// on each side. The button falls back to a Button on the badge image's object.
        /// RemoveAllListeners clears runtime click listeners before adding one, so repeat calls
        /// don't stack handlers. The own-profile snapshot is applied only when no friend's profile
        /// is being shown, so a friend view is not overwritten.
        /// </summary>
        private void EnsureProfileMediaBadgeBindings()
        {
            EnsureProfileController();
            if (profileController == null)
                return;

            if (profileMediaBadgeImage == null)
                profileMediaBadgeImage = profileController.mediaBadgeImage;

            if (profileMediaBadgeButton == null)
                profileMediaBadgeButton = profileController.mediaBadgeButton;

            if (profileMediaBadgeButton == null && profileMediaBadgeImage != null)
                profileMediaBadgeButton = profileMediaBadgeImage.GetComponent<Button>();

            if (profileController.mediaBadgeImage == null)
                profileController.mediaBadgeImage = profileMediaBadgeImage;

            if (profileController.mediaBadgeButton == null)
                profileController.mediaBadgeButton = profileMediaBadgeButton;

            if (profileMediaBadgeButton != null)
            {
                profileMediaBadgeButton.onClick.RemoveAllListeners();
                profileMediaBadgeButton.onClick.AddListener(profileController.OnMediaBadgeClickedFromMenu);
            }

            if (!profileController.IsViewingFriend)
                profileController.ApplyOwnProfileSnapshot();
        }

        /// <summary>
        /// Hiding also sets interactable to false, so the button stays non-clickable even if
        /// something else reactivates its GameObject.
        /// </summary>
        public void SetProfileMediaBadgeVisible(bool visible)
        {
            if (profileMediaBadgeImage != null)
                profileMediaBadgeImage.gameObject.SetActive(visible);

            if (profileMediaBadgeButton != null)
            {
                profileMediaBadgeButton.interactable = visible;
                profileMediaBadgeButton.gameObject.SetActive(visible);
            }
        }

        void OnEnable()
        {
            BindSharedWebSocketHandlers();
            SubscribeFriendsRealtimeBridge();
            PlayerStatusManager.Instance?.EnsureSessionServicesReady();
        }

        /// <summary>
        /// While the menu UI is only temporarily hidden, the handlers stay attached so messages and
        /// ping updates keep arriving.
        /// </summary>
        void OnDisable()
        {
            if (_menuUiTemporarilyHidden)
                return;
            UnbindSharedWebSocketHandlers();
        }

        /// <summary>Подписка на общие WebSocket — без сброса: иначе пропадает ping и статус (вход из pause / смена панелей).</summary>
        private void BindSharedWebSocketHandlers()
        {
            // Without a manager, the cached clients and handlers are left unchanged.
            if (PlayerStatusManager.Instance == null)
                return;

            // The clients are read fresh on every call, because the manager can replace its
            // transport; RefreshWebSocketBindings exists for that case.
            testServer = PlayerStatusManager.Instance.webSocketClient;
            gameServer = PlayerStatusManager.Instance.gameServerClient;

            if (testServer != null)
            {
                // The bound flag guards the removal, so a rebind replaces the existing
                // subscription instead of adding a second one.
                if (_socialWsHandlerBound)
                    testServer.on_received -= OnWebSocketMessage;
                testServer.on_received += OnWebSocketMessage;
                _socialWsHandlerBound = true;
            }

            if (gameServer != null)
            {
                if (_gameWsHandlerBound)
                    gameServer.on_received -= OnGameServerWebSocketMessage;
                gameServer.on_received += OnGameServerWebSocketMessage;
                _gameWsHandlerBound = true;
            }

            // Removing a delegate that isn't subscribed does nothing in C#, so the -= then += pair
            // always leaves exactly one subscription.
            PlayerStatusManager.Instance.OnDisplayPingUpdated -= OnDisplayPingFromManager;
            PlayerStatusManager.Instance.OnDisplayPingUpdated += OnDisplayPingFromManager;
            // Shows the manager's current ping at once instead of waiting for the next update
            // event.
            RefreshPingUi(PlayerStatusManager.Instance.GetMenuDisplayPingMs());
        }

        /// <summary>После swap UdpGameTransport в PlayerStatusManager — перепривязать UI до OnEnable.</summary>
        public void RefreshWebSocketBindings()
        {
            BindSharedWebSocketHandlers();
        }

        /// <summary>
        /// UDP/TCP уже подключены из меню; если вход в MainMenu с прямой ссылкой на сцену или JWT-задержка — подождать шлюз, не открывать TestServer.
        /// </summary>
        private System.Collections.IEnumerator EnsureWebSocketSessionReady()
        {
            // Polls every 0.25 s for at most 20 s, which is about 80 attempts. Each pass rebinds
            // handlers in case the manager has just created or replaced its clients.
            PlayerStatusManager.EnsureExists();

            float timeout = 20f;
            while (timeout > 0f)
            {
                if (PlayerStatusManager.Instance != null)
                {
                    PlayerStatusManager.Instance.EnsureSessionServicesReady();
                    BindSharedWebSocketHandlers();
                    if (testServer != null && testServer.IsReadyToSend)
                    {
                        Debug.Log("[Menu] ✅ Используем WS из PlayerStatusManager (единое соединение)");

                        // ProfileManager's user id takes priority over SessionManager's. A
                        // non-positive id skips the load, so gameSessionStartTime stays unset and
                        // Update never counts play time.
                        int authUserId = ProfileManager.instance != null ? ProfileManager.instance.userId : SessionManager.UserId;
                        if (authUserId > 0)
                        {
                            // Setting gameSessionStartTime to a value above zero is what turns on
                            // the play-time block in Update. For example, a loadedTime of 7200
                            // logs 2.00h (7200s).
                            StartCoroutine(testServer.LoadGameTimeFromServerCoroutine((loadedTime) => {
                                previousGameTimeSavedSeconds = loadedTime;
                                Debug.Log($"[GameTime] Loaded previous session time: {loadedTime/3600f:F2}h ({loadedTime:F0}s)");
                                gameSessionStartTime = Time.time;
                                Debug.Log($"[GameTime] Session started at {gameSessionStartTime}");
                            }));
                        }
                        yield break;
                    }
                }
                timeout -= 0.25f;
                yield return new WaitForSeconds(0.25f);
            }

            // Reached only after the whole timeout passes without a ready client; play time is not
            // started in that case.
            Debug.LogWarning("[Menu] WS ещё подключается через PlayerStatusManager (фоновый реконнект)");
        }

        /// <summary>Снять подписки (выход в pause и т.п.); сам сокет остаётся у PlayerStatusManager.</summary>
        private void UnbindSharedWebSocketHandlers()
        {
            // Clearing the flags keeps the next BindSharedWebSocketHandlers from treating these
            // handlers as still attached.
            if (testServer != null && _socialWsHandlerBound)
            {
                testServer.on_received -= OnWebSocketMessage;
                _socialWsHandlerBound = false;
            }

            if (gameServer != null && _gameWsHandlerBound)
            {
                gameServer.on_received -= OnGameServerWebSocketMessage;
                _gameWsHandlerBound = false;
            }

            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.Instance.OnDisplayPingUpdated -= OnDisplayPingFromManager;

            UnsubscribeFriendsRealtimeBridge();
        }

        void OnDestroy()
        {
            // A duplicate or an already replaced menu exits here, so it does not unbind the live
            // menu's handlers or clear Instance.
            if (Instance != this) return; // Уже заменён или уничтожен дубликат
            SceneManager.sceneLoaded -= OnMenuSceneLoaded;
            Instance = null;

            // Cancel matchmaking if player leaves menu
            if (isSearching)
            {
                Debug.Log("[Matchmaking] 🚪 OnDestroy: Отменяем поиск...");
                CancelMatchmakingOnServer();
            }

            UnbindSharedWebSocketHandlers();
            // Dropping the cached prefab before UnloadUnusedAssets lets that asset be freed in the
            // same pass.
            cachedMapCardPrefab = null;
            Resources.UnloadUnusedAssets();
        }

        private void Update()
        {
            SyncMatchmakingIndicator();
            UpdateConnectionStatusText();

            // Handlers are tried in order, and the first one that consumes the press wins. The
            // early returns below leave Update for that frame, so the play-time block is skipped
            // too. Total time does not drift, because it is recomputed from Time.time, but
            // timeSinceLastTimeSend is not advanced on that frame.
            if (PlayerInputManager.BackPressedThisFrame)
            {
                if (InspectController.instance != null)
                {
                    Debug.Log("[Menu] Inspect scene is open - ignoring Escape key");
                    return;
                }

                InGameUI activeGameUi = InGameUI.GetActiveInstance();
                // While gameplay is paused and the pause overlay was not opened from gameplay, the
                // menu ignores back here.
                if (activeGameUi != null && activeGameUi.Paused && !_pauseOverlayFromGameplay)
                    return;

                if (CrosshairSettingsPanel.TryHandleEscape())
                    return;

                MobileUIButtonEditor editor = ResolveMobileUIButtonEditor();
                if (editor != null && editor.TryHandleBackButton())
                    return;

                HandleBackButton();
            }

            // Total equals the loaded total plus time since the session began. Example: 3600 s
            // saved and 1800 s elapsed give 5400 s, which is 1.5 hours. The UI is updated at most
            // every 0.25 s of unscaled time.
            if (gameSessionStartTime > 0)
            {
                float sessionElapsedSeconds = Time.time - gameSessionStartTime;
                totalGameTimeSeconds = previousGameTimeSavedSeconds + sessionElapsedSeconds;
                float gameTimeHours = totalGameTimeSeconds / 3600f;

                if (profileController != null && Time.unscaledTime >= nextGameTimeUiUpdateAt)
                {
                    nextGameTimeUiUpdateAt = Time.unscaledTime + 0.25f;
                    profileController.UpdateGameTimeHours(gameTimeHours);
                }

                // The send timer uses scaled deltaTime, so it stops while timeScale is 0. If
                // testServer is null, the timer keeps growing and a send happens on the first
                // frame a client is present. After a send the timer resets to 0 instead of
                // subtracting the interval.
                timeSinceLastTimeSend += Time.deltaTime;
                if (timeSinceLastTimeSend >= gameTimeSendInterval && testServer != null)
                {
                    timeSinceLastTimeSend = 0f;
                    testServer.SendGameTime(totalGameTimeSeconds);
                }
            }
        }

        /// <summary>
        /// Reports connected if either the game transport is ready to send or MultiplayerNetwork
        /// says it is connected and ready; otherwise connecting, then disconnected.
        /// </summary>
        private void UpdateConnectionStatusText()
        {
            if (ConnectionStatusText == null)
                return;

            // Falls back to the manager's client when this menu has not bound gameServer yet.
            UdpGameTransport rawActiveSocket = gameServer;
            if (rawActiveSocket == null && PlayerStatusManager.Instance != null)
                rawActiveSocket = PlayerStatusManager.Instance.gameServerClient;

            string statusLabel;
            Color statusColor;

            if ((rawActiveSocket != null && rawActiveSocket.IsReadyToSend) || MultiplayerNetwork.connectedAndReady)
            {
                statusLabel = "Подключено";
                statusColor = new Color(0.25f, 0.9f, 0.35f, 1f);
            }
            else if (MultiplayerNetwork.connecting)
            {
                statusLabel = "Подключение...";
                statusColor = new Color(1f, 0.78f, 0.2f, 1f);
            }
            else
            {
                statusLabel = "Отключено";
                statusColor = new Color(1f, 0.25f, 0.25f, 1f);
            }

            // The label and colour are cached, so the text component is written only when the
            // state actually changes, not on every frame.
            if (_lastConnectionStatusLabel == statusLabel && _lastConnectionStatusColor == statusColor)
                return;

            _lastConnectionStatusLabel = statusLabel;
            _lastConnectionStatusColor = statusColor;
            ConnectionStatusText.text = statusLabel;
            ConnectionStatusText.color = statusColor;
        }

        /// <summary>
        /// Handles one back press by trying a fixed order of checks, where each one that acts
        /// returns. Overlays and dialogs close first, then server, mode and lobby screens, then
        /// tabs go back to their first tab, and finally the panel moves to mainPanel. Moving a
        /// check up or down changes which layer a press closes.
        /// </summary>
        private void HandleBackButton()
        {
            Debug.Log("[BACK] HandleBackButton called. currentPanel = " + (currentPanel!=null?currentPanel.name:"null"));


            // Closes the write panel or an open private chat before any other check, but only
            // while the messages panel is active.
            if (messagesPanel != null && messagesPanel.activeSelf)
            {
                if (writeFriendPanel != null && writeFriendPanel.activeSelf)
                {
                    CloseWriteFriendPanel();
                    return;
                }

                if (currentChatTabIndex == 0 && privateChatUserId > 0 &&
                    chatConversationPanel != null && chatConversationPanel.activeSelf)
                {
                    ClosePrivateChatView();
                    return;
                }
            }

            // The first lookup ignores inactive objects; the battle pass lookup below includes
            // them.
            var ggm = UnityEngine.Object.FindFirstObjectByType<GoldPurchaseManager>();
            if (ggm != null && ggm.confirmationPanel != null && ggm.confirmationPanel.activeSelf)
            {
                Debug.Log("[BACK] ✋ GOLD PURCHASE CONFIRMATION ACTIVE - Closing WITHOUT NAVIGATION!");
                ggm.confirmationPanel.SetActive(false);
                return; // ЖЕЛЕЗНЫЙ выход - ИЗОЛИРУЕМ полный стек БЕЗ вызова RequestTransition!
            }

            BattlePassPanelController battlePass = UnityEngine.Object.FindFirstObjectByType<BattlePassPanelController>(FindObjectsInactive.Include);
            if (battlePass != null && battlePass.TryHandleBackButton())
                return;

            // ИНВЕНТАРЬ: Своя логика возврата

            EnsureInventoryController();
            if (inventoryPanelController != null && inventoryPanelController.TryHandleBackButton())
                return;

            var goldMgr = UnityEngine.Object.FindFirstObjectByType<GoldPurchaseManager>();
            if (goldMgr != null && goldMgr.TryHandleBackButton())
            {
                Debug.Log("[BACK] Closed case purchase/open dialog");
                return;
            }

            if (rewardsPanel != null && rewardsPanel.activeSelf)
            {
                Debug.Log("[BACK] 🎁 REWARDS PANEL ACTIVE - Closing WITHOUT NAVIGATION!");
                rewardsPanel.SetActive(false);
                return; // Остаемся на текущей панели
            }

            // Кастомизация ФОНА профиля
            if (profileBackgroundCustomizationController != null && profileBackgroundCustomizationController.TryHandleBackButton())
                return;

            // If clan profile is open, close it
            if (clanPanelController != null && clanPanelController.IsProfileOpen)
            {
                Debug.Log("[BACK] Closing Clan Profile");
                StartCoroutine(clanPanelController.CloseProfileIfOpen());
                return;
            }

            // If clan create panel is open, close it
            if (clanPanelController != null && clanPanelController.IsCreatePanelOpen)
            {
                Debug.Log("[BACK] Closing Clan Create Dialog");
                clanPanelController.HideCreatePanel();
                return;
            }
            if (serverPanelCreateController != null && serverPanelCreateController.activeSelf)
            {
                Debug.Log("[BACK] Closing Server Create Panel");
                if (gameModesCanvas != null)
                {
                    // Vector3.zero marks the position as not yet captured, so the canvas's current
                    // anchored position is stored before sliding back to it.
                    if (originalGameModesCanvasPosition == Vector3.zero)
                    {
                        RectTransform rect = gameModesCanvas.GetComponent<RectTransform>();
                        if (rect != null)
                        {
                            originalGameModesCanvasPosition = rect.anchoredPosition;
                        }
                    }
                    AnimatePanelTransition(serverPanelCreateController, gameModesCanvas, slideRight: true, deferIncomingRaycasts: false);
                }
                return;
            }

            // Если открыт canvas с серверами - закрываем с анимацией
            if (serversPanelList != null && serversPanelList.activeSelf)
            {
                Debug.Log("[BACK] 🎬 Закрываем панель серверов с анимацией");
                CloseServersPanelWithAnimation();
                return;
            }
            
            // Если открыт GameModesCanvas - возвращаемся на главную
            if (gameModesCanvas != null && gameModesCanvas.activeSelf)
            {
                Debug.Log("[BACK] 🎮 Закрываем GameModesCanvas, переходим на mainPanel");
                // Matchmaking is cancelled before leaving the modes screen, so a search doesn't
                // keep running after the player has left it.
                if (isSearching)
                {
                    Debug.Log("[BACK] 🔍 Поиск идет - отменяем...");
                    CancelMatchmakingOnServer();
                }
                if (mainPanel != null)
                {
                    AnimatePanelTransition(gameModesCanvas, mainPanel, slideRight: true, deferIncomingRaycasts: false);
                }
                return;
            }

            // If currently on the Main Panel, don't do anything
            if (currentPanel == mainPanel)
            {
                return;
            }

            Debug.Log($"[BACK] Current panel: {(currentPanel)?.name}, isAnimating: {isAnimating}");

            // The animation check comes after the overlay checks, so dialogs still close during a
            // slide, but panel-to-panel navigation waits until the slide ends.
            if (isAnimating) return; // Don't process back if animating

            // Check if the current panel is inventoryPanel (not just the tab)
            if (currentPanel == inventoryPanel)
            {
                // We're on the inventory panel - go back to main panel
                Debug.Log("[BACK] Already on Inventory tab -> Go to Main Panel");
                RequestTransition(mainPanel);
            }
            else if (currentPanel == clanController)
            {
                // Проверяем, не на главной ли вкладке клана
                if (currentTabIndex > 0)
                {
                    Debug.Log($"[BACK] Clan tab {currentTabIndex} -> Back to Clan tab (0)");
                    OnClanTabClicked(); // Возвращаемся на главную вкладку
                    return;
                }
                // Already on Clan main tab -> go back to Menu
                Debug.Log("[BACK] Already on Clan tab -> Go to Main Panel");
                RequestTransition(mainPanel);
            }
            else if (currentPanel == settingsController)
            {
                // Check if we're on a subsection tab
                if (currentSettingsTabIndex > 0)
                {
                    Debug.Log($"[BACK] Settings tab {currentSettingsTabIndex} -> Back to Game Settings tab (0)");
                    OnGameSettingsTabClicked(); // Switch to main Game tab
                    return;
                }
                if (ReturnToPauseMainPanelFromGameplay())
                {
                    return;
                }
                // Already on Game Settings tab -> go back to Menu
                Debug.Log("[BACK] Already on Game Settings tab -> Go to Main Panel");
                RequestTransition(mainPanel);
            }
            else if (lobbyPanelSelectMap != null && lobbyPanelSelectMap.activeSelf)
            {
                Debug.Log("[BACK] Closing lobby map/mode select panel");
                OnLobbyMapCloseClicked();
            }
            else if (currentPanel == friendsController ||
                      currentPanel == friendsTabController || 
                      currentPanel == findFriendsTabController || 
                      currentPanel == requestsTabController ||
                      currentPanel == blockedTabController)
            {
                // Check if we're on a subsection tab
                if (currentPanel != friendsTabController && currentFriendsTabIndex > 0)
                {
                    Debug.Log($"[BACK] Friends subsection tab {currentFriendsTabIndex} -> Back to Friends main tab (0)");
                    OnFriendsTabClicked(); // Switch to main Friends tab
                    return;
                }
                else if (currentPanel == friendsTabController && currentFriendsTabIndex == 0)
                {
                    // Already on Friends main tab -> go back to Menu
                    Debug.Log("[BACK] Already on Friends main tab -> Go to Main Panel");
                    RequestTransition(mainPanel);
                    return;
                }
                else
                {
                    // Other subsections - go back to Friends main tab
                    Debug.Log("[BACK] Friends other subsection -> Go to Friends main tab");
                    if (friendsTabButton != null)
                        friendsTabButton.onClick.Invoke();
                    return;
                }
            }
            else if (currentPanel == messagesPanel)
            {
                if (writeFriendPanel != null && writeFriendPanel.activeSelf)
                {
                    Debug.Log("[BACK] Closing Write Friend panel");
                    CloseWriteFriendPanel();
                    UpdateChatBackButtonVisibility();
                    return;
                }
                // An open conversation closes to the chat list. A private chat closes its view,
                // and clan or global tabs (1 or 2) switch to tab 0. The back button's visibility
                // is updated afterwards in either case.
                if (IsChatConversationOpen())
                {
                    if (currentChatTabIndex == 0 && privateChatUserId > 0)
                    {
                        Debug.Log("[BACK] Closing private chat -> chat list");
                        ClosePrivateChatView();
                    }
                    else if (currentChatTabIndex == 1 || currentChatTabIndex == 2)
                    {
                        Debug.Log("[BACK] Leaving clan/global chat -> LS list");
                        SwitchChatTab(0);
                    }
                    UpdateChatBackButtonVisibility();
                    return;
                }
                if (ReturnToPauseMainPanelFromGameplay())
                {
                    return;
                }
                Debug.Log("[BACK] On Messages panel (chat list) -> Go to Main Panel");
                RequestTransition(mainPanel);
            }
            else if (currentPanel == playerPanel || IsPlayerPanelTarget(currentPanel))
            {
                Debug.Log("[BACK] On Player panel -> Return to pause main panel");
                // The main panel is used only when no pause-menu return happens.
                if (!ReturnToPauseMainPanelFromGameplay())
                {
                    RequestTransition(mainPanel);
                }
            }
            else
            {
                // Unknown panel - go to main panel
                Debug.Log("[BACK] Unknown panel, going to Main Panel");
                RequestTransition(mainPanel);
            }
        }
    }
}
