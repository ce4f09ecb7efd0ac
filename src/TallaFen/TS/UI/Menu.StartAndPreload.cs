/*
 * Sets up the main menu once: it ensures the panel controllers exist, waits for the shared
 * WebSocket session, starts the account data preload, then attaches listeners to the sidebar,
 * clan, friends, settings, lobby, server-browser, server-creation, match and reward buttons.
 * Between these bindings it captures each panel's starting position, hides panels that should
 * start closed, and checks whether the player still belongs to a running match. Start is a
 * coroutine with one real wait. All wiring after that wait runs in a single frame, and game-mode
 * buttons are wired one frame later. The preload loads profile, friends, inventory and request
 * data in a fixed order, once per user id.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using TMPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Items;
using TallaFen.TS.Accounts;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.UI
{
public partial class Menu : MonoBehaviour
{
    /// <summary>
    /// Runs as a coroutine, so the wait for the WebSocket session does not block the frame. No
    /// listener added below exists until that wait completes, so sidebar and tab buttons do nothing
    /// from this class before then.
    /// </summary>
    private IEnumerator Start()
    {
        // The flag is set before the first yield, so any second entry into Start, even during the
        // WebSocket wait, exits at once instead of adding every listener a second time.
        if (hasInitialized)
            yield break;
        hasInitialized = true;
        
        // Panel references and the profile and inventory controllers are resolved first because
        // the WebSocket handlers and the preload below use them.
        WirePanelReferencesFromControllers();
        EnsureProfileController();
        EnsureInventoryController();
        InitNotificationsToggleIfNeeded();
        WireClanSearch();
        SyncMatchmakingIndicator();
        
        // Handlers are bound before the session wait so that messages arriving while the session
        // comes up already have a receiver.
        BindSharedWebSocketHandlers();
        // Everything from here to the final yield runs in one frame once the session coroutine
        // finishes, so no click can reach a handler before currentPanel and the other fields below
        // are set.
        yield return StartCoroutine(EnsureWebSocketSessionReady());

        // The preload starts only after the session wait. It runs as its own coroutine, so Start
        // does not wait for the account data.
        StartAccountDataPreloadIfNeeded();
        
        BindUiButtonSounds();
        
        // Each sidebar handler plays the click sound before checking isAnimating. A click during a
        // panel transition is therefore still heard, but it is otherwise ignored.
        sidebarBindings.MainControllerButton.onClick.AddListener(() =>
        {
            PlayerStatusManager.PlayUIClickSound();
            if (isAnimating) return;
            NavigateToMainPanel();
        });
        
        sidebarBindings.ProfileControllerButton.onClick.AddListener(() =>
        {
            PlayerStatusManager.PlayUIClickSound();
            if (isAnimating) return;

            // While a friend's profile is shown, the profile button returns to the player's own
            // profile instead of starting a transition. When profileController is null, it falls
            // through to the normal transition.
            if (profileController != null && profileController.IsViewingFriend)
                ReturnToMyProfile();
            else
                RequestTransition(ResolvePlayerPanelTarget());

            // Close UI Editor when opening a panel from sidebar
            var uiEditor = UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>();
            // The editor is looked up on every click rather than through the cached mobileUIEditor
            // field, so an editor created after Start is still found.
            uiEditor?.CloseEditorPanel();
        });
        
        sidebarBindings.InventoryControllerButton.onClick.AddListener(() =>
        {
            PlayerStatusManager.PlayUIClickSound();
            if (isAnimating) return;
            // All panels are hidden before the controller is checked. If the controller cannot be
            // found, the menu is left with every panel hidden and only a warning is logged.
            HideAllPanels();
            // References are wired again at click time because the inventory controller may not
            // have been found during Start.
            WirePanelReferencesFromControllers();
            EnsureInventoryController();
            if (inventoryPanelController == null)
            {
                Debug.LogWarning("[Menu] InventoryController не найден — назначьте inventoryRoot/inventoryPanelController в Menu или добавьте как дочерний объект.");
                return;
            }
            inventoryPanelController.OpenFromMainMenuButton();
            
            // Close UI Editor when opening a panel from sidebar
            var uiEditor = UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>();
            uiEditor?.CloseEditorPanel();
        });
        
        sidebarBindings.ClanControllerButton.onClick.AddListener(() =>
        {
            PlayerStatusManager.PlayUIClickSound();
            if (isAnimating) return;
            OnClanButtonClicked();
            var uiEditor = UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>();
            uiEditor?.CloseEditorPanel();
        });
        
        sidebarBindings.FriendsControllerButton.onClick.AddListener(() =>
        {
            PlayerStatusManager.PlayUIClickSound();
            if (isAnimating) return;
            RequestTransition(friendsController);
            var uiEditor = UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>();
            uiEditor?.CloseEditorPanel();
        });
        
        // The settings button gets OpenSettingsController directly, without the sound and
        // isAnimating wrapper used by the other sidebar buttons.
        sidebarBindings.SettingsControllerButton.onClick.AddListener(OpenSettingsController);

        messagesButton.onClick.AddListener(() =>
        {
            PlayerStatusManager.PlayUIClickSound();
            if (isAnimating) return;
            // Pressing messages while the messages panel is already current does nothing: no
            // transition, no editor close, and no reset to chat home.
            if (currentPanel == messagesPanel)
                return;
            RequestTransition(messagesPanel);
            var uiEditor = UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>();
            uiEditor?.CloseEditorPanel();
            // Chat home is opened after the transition request. Each click that switches to
            // messages therefore lands on chat home, not on a thread left open earlier.
            OpenChatHomeFromTabbar();
        });
        
        // Chat and the friends realtime bridge start only after the session wait, so they begin
        // with the WebSocket already connected.
        InitChatSystem();
        SubscribeFriendsRealtimeBridge();
        
        if (clanTabButton != null)
        {
            clanTabButton.onClick.AddListener(OnClanTabClicked);
        }
        
        if (findClanTabButton != null)
        {
            findClanTabButton.onClick.AddListener(OnFindClanTabClicked);
        }
        
        if (requestsTabButton != null)
        {
            // The clan requests tab gets no click listener here; it is only made interactable. Its
            // handler is attached later through WireRequestsTab on the clan controller.
            requestsTabButton.interactable = true;
        }
        
        if (informationTabButton != null)
        {
            informationTabButton.onClick.AddListener(OnInformationTabClicked);
        }
        
        if (gameSettingsTabButton != null)
        {
            gameSettingsTabButton.onClick.AddListener(OnGameSettingsTabClicked);
        }
        if (videoSettingsTabButton != null)
        {
            videoSettingsTabButton.onClick.AddListener(OnVideoSettingsTabClicked);
        }
        if (controlsSettingsTabButton != null)
        {
            controlsSettingsTabButton.onClick.AddListener(OnControlsSettingsTabClicked);
        }
        if (audioSettingsTabButton != null)
        {
            audioSettingsTabButton.onClick.AddListener(OnAudioSettingsTabClicked);
        }
        
        if (friendsTabButton != null)
        {
            friendsTabButton.onClick.AddListener(OnFriendsTabClicked);
        }
        if (findFriendsTabButton != null)
        {
            findFriendsTabButton.onClick.AddListener(OnFindFriendsTabClicked);
        }
        if (requestsTabButton_Friends != null)
        {
            requestsTabButton_Friends.onClick.AddListener(OnRequestsFriendsTabClicked);
        }
        if (blockedTabButton != null)
        {
            blockedTabButton.onClick.AddListener(OnBlockedFriendsTabClicked);
        }
        if (findFriendSearchButton != null)
        {
            findFriendSearchButton.onClick.AddListener(OnFindFriendSearchClicked);
        }
        
        if (newRequestsTabButton != null)
        {
            newRequestsTabButton.onClick.AddListener(OnNewRequestsTabClicked);
        }
        
        if (outgoingRequestsTabButton != null)
        {
            outgoingRequestsTabButton.onClick.AddListener(OnOutgoingRequestsTabClicked);
        }
        
        if (ignoredRequestsTabButton != null)
        {
            ignoredRequestsTabButton.onClick.AddListener(OnIgnoredRequestsTabClicked);
        }
        
        if (createLobbyButton != null)
        {
            createLobbyButton.onClick.AddListener(OnCreateLobbyClicked);
        }
        if (publicLobbyTypeButton != null)
        {
            // Each lobby-type button passes a fixed string: "public", "friends" or "private".
            // CreateLobbyType branches on that value.
            publicLobbyTypeButton.onClick.AddListener(() => CreateLobbyType("public"));
        }

        if (friendsLobbyTypeButton != null)
        {
            friendsLobbyTypeButton.onClick.AddListener(() => CreateLobbyType("friends"));
        }

        if (privateLobbyTypeButton != null)
        {
            privateLobbyTypeButton.onClick.AddListener(() => CreateLobbyType("private"));
        }

        if (closeLobbyTypeDialogButton != null)
        {
            closeLobbyTypeDialogButton.onClick.AddListener(() =>
            {
                if (lobbyTypeSelectDialog != null)
                {
                    lobbyTypeSelectDialog.SetActive(false);
                }
            });
        }
        
        if (leaveLobbyButton != null)
        {
            leaveLobbyButton.onClick.AddListener(OnLeaveLobbyClicked_Lobby);
        }
        if (playButton_Lobby != null)
        {
            playButton_Lobby.onClick.AddListener(OnPlayButtonClicked_Lobby);
        }

        if (playOptionsButton_Lobby != null)
        {
            playOptionsButton_Lobby.onClick.AddListener(OnPlayOptionsButtonClicked_Lobby);
        }

        if (lobbyMapCloseButton != null)
            lobbyMapCloseButton.onClick.AddListener(OnLobbyMapCloseClicked);
        if (lobbyMapConfirmButton != null)
            lobbyMapConfirmButton.onClick.AddListener(OnLobbyMapConfirmClicked);

        if (lobbyChatSendButton != null)
        {
            lobbyChatSendButton.onClick.AddListener(OnLobbyChatSendClicked);
        }
        // onEndEdit also fires when the field loses focus. The Return check means only pressing
        // Enter sends, while clicking away keeps the draft.
        if (lobbyChatInputField != null)
            lobbyChatInputField.onEndEdit.AddListener((string text) =>
            {
                if (PlayerInputManager.PcKeyDown(KeyCode.Return))
                    OnLobbyChatSendClicked();
            });

        if (lobbyInviteCloseButton != null)
        {
            lobbyInviteCloseButton.onClick.AddListener(() =>
            {
                if (lobbyInviteDialog != null)
                {
                    lobbyInviteDialog.SetActive(false);
                }
            });
        }
        if (lobbyInviteApplyButton != null)
        {
            lobbyInviteApplyButton.onClick.AddListener(OnLobbyInviteAccept);
        }
        if (lobbyInviteRejectButton != null)
        {
            lobbyInviteRejectButton.onClick.AddListener(OnLobbyInviteReject);
        }
        
        if (membersTabButton != null)
        {
            membersTabButton.onClick.AddListener(OnMembersTabClicked);
        }
        if (settingTabButton != null)
        {
            settingTabButton.onClick.AddListener(OnSettingTabClicked);
        }

        // Initialize inventory manager via controller
        EnsureInventoryController();
        // EnsureInventoryController runs again here so InitializeUi reaches the controller even if
        // the earlier lookup found nothing.
        inventoryPanelController?.InitializeUi();
        
        // Initialize clan panels (clan tabs are separate panels)
        if (clanTabController != null)
        {
            clanTabController.SetActive(false);
        }
        if (clanFindClanTabController != null)
        {
            clanFindClanTabController.SetActive(false);
        }
        EnsureClanController();
        // Clan sub-panels are deactivated before their positions are captured below.
        // transform.position is still readable on inactive objects.
        clanPanelController?.HidePanelsOnStartup();
        
        // Initialize audio settings
        InitializeAudioSettings();
        
        // Save original positions of clan tabs if needed
        if (originalTabPositions == null || originalTabPositions.Length != 4)
        {
            // Vector3.zero marks a slot as not yet captured. A non-null array of the wrong length
            // is replaced, which clears any saved values, while an array of the right length keeps
            // them. For example, a panel genuinely placed at the world origin is indistinguishable
            // from an unsaved slot.
            originalTabPositions = new Vector3[4];
        }
        // Slot order is fixed: 0 clan, 1 information, 2 find clan, 3 requests. The tab-switching
        // code indexes by these positions.
        if (originalTabPositions[0] == Vector3.zero && clanTabController != null)
        {
            originalTabPositions[0] = clanTabController.transform.position;
        }
        if (originalTabPositions[1] == Vector3.zero && clanInformationTabController != null)
        {
            originalTabPositions[1] = clanInformationTabController.transform.position;
        }
        if (originalTabPositions[2] == Vector3.zero && clanFindClanTabController != null)
        {
            originalTabPositions[2] = clanFindClanTabController.transform.position;
        }
        if (originalTabPositions[3] == Vector3.zero && clanRequestsTabController != null)
        {
            originalTabPositions[3] = clanRequestsTabController.transform.position;
        }
        
        // Save original positions for game settings panels if not already saved
        if (originalSettingsTabPositions[0] == Vector3.zero && gameSettingsPanel != null)
        {
            // Unlike originalTabPositions, the settings, friends and info arrays are indexed
            // without a null or length check. The settings and friends arrays must already hold
            // four elements, and the info array two.
            originalSettingsTabPositions[0] = gameSettingsPanel.transform.position;
        }
        if (originalSettingsTabPositions[1] == Vector3.zero && videoSettingsPanel != null)
        {
            originalSettingsTabPositions[1] = videoSettingsPanel.transform.position;
        }
        if (originalSettingsTabPositions[2] == Vector3.zero && controlsSettingsPanel != null)
        {
            originalSettingsTabPositions[2] = controlsSettingsPanel.transform.position;
        }
        if (originalSettingsTabPositions[3] == Vector3.zero && audioSettingsPanel != null)
        {
            originalSettingsTabPositions[3] = audioSettingsPanel.transform.position;
        }
        
        // Save original positions for friends panels if not already saved
        if (originalFriendsTabPositions[0] == Vector3.zero && friendsTabController != null)
        {
            originalFriendsTabPositions[0] = friendsTabController.transform.position;
        }
        if (originalFriendsTabPositions[1] == Vector3.zero && findFriendsTabController != null)
        {
            originalFriendsTabPositions[1] = findFriendsTabController.transform.position;
        }
        if (originalFriendsTabPositions[2] == Vector3.zero && requestsTabController != null)
        {
            originalFriendsTabPositions[2] = requestsTabController.transform.position;
        }
        if (originalFriendsTabPositions[3] == Vector3.zero && blockedTabController != null)
        {
            originalFriendsTabPositions[3] = blockedTabController.transform.position;
        }
        
        // Save original positions for clan info panels if not already saved
        if (originalInfoTabPositions[0] == Vector3.zero && membersTabController != null)
        {
            originalInfoTabPositions[0] = membersTabController.transform.position;
        }
        if (originalInfoTabPositions[1] == Vector3.zero && settingTabController != null)
        {
            originalInfoTabPositions[1] = settingTabController.transform.position;
        }
        
        // Save original positions for lobby canvas and menu
        if (originalGameModesCanvasPosition == Vector3.zero && gameModesCanvas != null)
        {
            // The game-modes canvas and main panel store anchoredPosition, a Vector2 widened with
            // z = 0, while the tab panels above store world-space transform.position. Each value
            // must be restored the same way it was read.
            RectTransform gameModesCanvasRect = gameModesCanvas.GetComponent<RectTransform>();
            if (gameModesCanvasRect != null)
            {
                originalGameModesCanvasPosition = gameModesCanvasRect.anchoredPosition;
            }
        }
        if (originalMainPanelPosition == Vector3.zero && mainPanel != null)
        {
            RectTransform mainPanelRect = mainPanel.GetComponent<RectTransform>();
            if (mainPanelRect != null)
            {
                originalMainPanelPosition = mainPanelRect.anchoredPosition;
            }
        }
        
        // Refresh clan data after panels are hidden
        StartCoroutine(InitClanPanels());
        
        // Initialize clan panel animations and controllers (new data/activity UI)
        EnsureClanController();
        // InitClanPanels was started just before without being awaited, so it runs alongside this
        // setup. The clan controller is ensured a second time before its UI and admin UI are
        // initialised.
        clanPanelController?.InitializeUi();
        clanPanelController?.InitializeAdminUi();
        
        // Wire up clan name tag click for admin rename
        clanPanelController?.WireClanNameTagClick(() =>
        {
            // The rename handler re-reads clanPanelController on each click, so a controller
            // replaced later is still used.
            clanPanelController?.CheckAdminRightsAndOpenRename();
        });

        // Wire up clan requests tab in inactive ClanRoot
        clanPanelController?.WireRequestsTab(() => OnRequestsTabClicked());
        
        if (playButton != null)
        {
            playButton.onClick.AddListener(OnPlayButtonClicked);
        }
        if (gameModesCloseButton != null)
        {
            gameModesCloseButton.onClick.AddListener(OnGameModesCloseButtonClicked);
        }
        if (createServerButton != null)
        {
            createServerButton.onClick.AddListener(ShowCreateServerPanel);
        }
        if (startMatchmakingButton != null)
        {
            startMatchmakingButton.onClick.AddListener(OnStartMatchmakingButtonClicked);
        }
        if (browseServersButton != null)
        {
            browseServersButton.onClick.AddListener(OnBrowseServersButtonClicked);
        }
        
        // Ensure Canvas_Game is hidden on Start (it will be shown when Play button is clicked)
        if (gameModesCanvas != null)
        {
            gameModesCanvas.SetActive(false);
        }
        
        // Ensure ServersPanelList is hidden on Start (it will be shown when Browse button is clicked)
        if (serversPanelList != null)
        {
            serversPanelList.SetActive(false);
        }
        
        // Setup ServersPanelList buttons
        if (serversListCloseButton != null)
        {
            serversListCloseButton.onClick.AddListener(OnServersListCloseButtonClicked);
        }
        
        if (joinRandomServerButton != null)
        {
            joinRandomServerButton.onClick.AddListener(OnJoinRandomServerButtonClicked);
        }
        
        if (createServerFromListButton != null)
        {
            createServerFromListButton.onClick.AddListener(OnCreateServerFromListButtonClicked);
        }
        
        // Start periodic refresh coroutine
        if (serversRefreshCoroutine == null)
        {
            // The coroutine handle is kept, and a new one starts only when none is stored, so the
            // periodic server refresh never runs twice from here.
            serversRefreshCoroutine = StartCoroutine(RefreshServersListPeriodically());
        }
        
        // Ensure ServerPanelCreateController is hidden on Start
        if (serverPanelCreateController != null)
        {
            serverPanelCreateController.SetActive(false);
        }
        
        // Setup ServerPanelCreateController buttons
        if (serverCreateCloseButton != null)
        {
            serverCreateCloseButton.onClick.AddListener(OnServerCreateCloseButtonClicked);
        }
        if (mapModeTabButton != null)
        {
            mapModeTabButton.onClick.AddListener(OnMapModeTabClicked);
        }
        if (mainSettingsTabButton != null)
        {
            mainSettingsTabButton.onClick.AddListener(OnMainSettingsTabClicked);
        }
        if (privateSettingsTabButton != null)
        {
            privateSettingsTabButton.onClick.AddListener(OnPrivateSettingsTabClicked);
            // The private-settings tab gets its listener but starts non-interactable, so clicks
            // are ignored until other code enables it.
            privateSettingsTabButton.interactable = false;
        }
        if (createServerConfirmButton != null)
        {
            createServerConfirmButton.onClick.AddListener(OnCreateServerConfirmClicked);
        }
        if (nextButtonMapControl != null)
        {
            nextButtonMapControl.onClick.AddListener(OnMapCardNextClicked);
        }
        if (serverNameInputField != null)
        {
            // The server-creation summary is refreshed on every keystroke in the name field, not
            // only when editing ends.
            serverNameInputField.onValueChanged.AddListener((string value) => { UpdateServerCreateSettingsDisplay(); });
        }
        // Temporarily disable botCountInputField if addBotsToggle is off (default is off)
        if (addBotsToggle != null)
        {
            // The handler is also called once with the toggle's current value, so the bot-count
            // field matches the toggle before any user change. Without a toggle, the bot-count
            // field is simply disabled.
            addBotsToggle.onValueChanged.AddListener(OnAddBotsToggleChanged);
            // Set initial state to match toggle state
            OnAddBotsToggleChanged(addBotsToggle.isOn);
        }
        else if (botCountInputField != null)
        {
            botCountInputField.interactable = false;
        }
        
        // Save original position if not already saved
        if (originalServerCreatePosition == Vector3.zero && serverPanelCreateController != null)
        {
            RectTransform serverCreateRect = serverPanelCreateController.GetComponent<RectTransform>();
            if (serverCreateRect != null)
            {
                originalServerCreatePosition = serverCreateRect.anchoredPosition;
            }
        }
        
        // Save original tab positions if not already saved
        if (originalServerCreateTabPositions == null || originalServerCreateTabPositions.Length != 3)
        {
            // The same zero-sentinel scheme as the clan tabs, with three slots: 0 map, 1 settings,
            // 2 private settings.
            originalServerCreateTabPositions = new Vector3[3];
        }
        if (originalServerCreateTabPositions[0] == Vector3.zero && mapControllerRoom != null)
        {
            originalServerCreateTabPositions[0] = mapControllerRoom.transform.position;
        }
        if (originalServerCreateTabPositions[1] == Vector3.zero && settingsControllerRoom != null)
        {
            originalServerCreateTabPositions[1] = settingsControllerRoom.transform.position;
        }
        if (originalServerCreateTabPositions[2] == Vector3.zero && privateSettingsControllerRoom != null)
        {
            originalServerCreateTabPositions[2] = privateSettingsControllerRoom.transform.position;
        }
        
        
        // Setup new MatchConfirmationUI buttons
        if (acceptMatchButton != null)
        {
            acceptMatchButton.onClick.AddListener(OnAcceptMatch);
        }
        
        // Setup disconnect button
        if (disconnectMatchButton != null)
        {
            disconnectMatchButton.onClick.AddListener(OnDisconnectMatchButtonClicked);
        }
        
        // Setup reconnect button (возвращает в активный матч)
        if (reconnectMatchButton != null)
        {
            reconnectMatchButton.onClick.AddListener(OnReconnectMatchButtonClicked);
        }
        
        // Проверка активного матча при запуске
        if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null)
        {
            // An active network room takes priority. Its name becomes currentMatchRoomName, and
            // the reconnect controller is shown without asking the server.
            currentMatchRoomName = MultiplayerNetwork.room.Name;
            ShowReconnectController();
            Debug.Log($"[Menu] 🔄 Игрок в активной комнате [{currentMatchRoomName}] — показываем ReconnectController");
        }
        else
        {
            // The second source is the room name kept by PlayerStatusManager. When the manager is
            // missing, the empty string sends control on to the server query, the same as having
            // no stored match.
            string activeMatchRoom = PlayerStatusManager.Instance != null ? PlayerStatusManager.Instance.activeMatchRoom : "";
            if (!string.IsNullOrEmpty(activeMatchRoom))
            {
                currentMatchRoomName = activeMatchRoom;
                ShowReconnectController();
                Debug.Log($"[Menu] 🔄 Активный матч из PSM [{activeMatchRoom}]");
            }
            else
            {
                // With no known match, the reconnect button stays hidden until the game server
                // reports one in reply to the query below.
                if (reconnectButtonController != null)
                    reconnectButtonController.SetActive(false);
                // Запрашиваем актуальное состояние у game сервера
                var gameTransport = gameServer ?? testServer;
                // gameServer is preferred, and testServer is used only when gameServer is null.
                // With neither present, no query is sent and the reconnect button stays hidden.
                if (gameTransport != null)
                {
                    var queryMsg = new JObject { ["type"] = "query_active_match" };
                    // The message carries only its type, "query_active_match", and is sent with a
                    // null second argument.
                    gameTransport.SendServerMessage(queryMsg, null);
                    Debug.Log("[Menu] 📡 Запрос query_active_match отправлен на game server");
                }
            }
        }
        
        // Hide match confirmation panel initially
        if (matchConfirmationPanel != null)
        {
            matchConfirmationPanel.SetActive(false);
        }

        // Setup rewards panel
        if (rewardsCloseButton != null)
        {
            rewardsCloseButton.onClick.AddListener(CloseRewardsPanel);
        }

        // Setup promo code panel
        if (promoCodeActivateButton != null)
        {
            promoCodeActivateButton.onClick.AddListener(OnPromoCodeActivateClicked);
        }

        // Initialize play button text
        if (playButtonText != null)
        {
            playButtonText.text = GameLocalization.Translate("Играть");
        }
        
        // Hide PassTimeText on startup (active only during matchmaking)
        if (passTimeText != null)
        {
            // The matchmaking timer starts hidden and reset to "0:00", so a stale count never
            // shows when the menu opens.
            passTimeText.gameObject.SetActive(false);
            passTimeText.text = "0:00";
        }

        // The editor reference is cached once here, while the button handlers above look it up
        // again on every click.
        mobileUIEditor = UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>();

        // Initialize tracking variables to match current state
        currentPanel = mainPanel;
        
        // Audio settings are initialised a second time, here followed by LoadAudioSettings, so the
        // loaded values are applied after initialisation.
        InitializeAudioSettings();
        LoadAudioSettings();
        
        // Game-mode buttons are wired one frame later, after objects activated or created during
        // this frame have run their own setup.
        yield return null;
        EnsureGameModeButtonsWired();
    }

    private void StartAccountDataPreloadIfNeeded()
    {
        // The session's user id is preferred, and the profile manager's id is used only when the
        // session gives zero or less. With neither source giving a positive id, no preload starts.
        int userId = SessionManager.ResolveUserId();
        if (userId <= 0 && ProfileManager.instance != null)
            userId = ProfileManager.instance.userId;

        // The preload runs once per user id. For example, after starting for id 42, a second call
        // with id 42 returns, but a call with id 57 starts a new preload without stopping the one
        // for 42.
        if (userId <= 0 || (accountDataPreloadStarted && accountDataPreloadUserId == userId))
            return;

        // The flag and id are set before the coroutine starts, so a repeat call in the same frame
        // already sees the preload as started.
        accountDataPreloadStarted = true;
        accountDataPreloadUserId = userId;
        // Start does not wait for this coroutine, so menu wiring continues while account data
        // loads.
        StartCoroutine(PreloadAccountData(userId));
    }

    private IEnumerator PreloadAccountData(int userId)
    {
        // The controllers are ensured again because this coroutine may start before, or separately
        // from, the ones resolved in Start.
        EnsureProfileController();
        EnsureInventoryController();
        // The profile prefetch is not yielded on, so it runs alongside the friends and inventory
        // loads that follow.
        profileController?.PrefetchOwnProfileData();

        var friends = ResolveFriendsComponent();
        // Each step below waits for the one before it, in this order: friends, inventory, new
        // skins, incoming requests, outgoing requests. A missing friends component skips only its
        // own step.
        if (friends != null)
            yield return StartCoroutine(friends.LoadFriendsList(false, false));

        // The active inventory is preferred over the static instance. When both are null, the
        // inventory and new-skins steps are skipped.
        var inv = Items.Inventory.GetActive() ?? Items.Inventory.instance;
        if (inv != null)
        {
            yield return StartCoroutine(inv.LoadInventoryFromServerCoroutine_Public(false, false));
            // New skins load only after the inventory load has finished, and only when the
            // inventory panel controller exists.
            if (inventoryPanelController != null)
                yield return StartCoroutine(inventoryPanelController.LoadNewSkinsAndUpdateUI());
        }

        // Incoming requests load before outgoing requests, and both load after the friends and
        // inventory steps.
        yield return StartCoroutine(LoadAndDisplayNewRequests());
        yield return StartCoroutine(LoadAndDisplayOutgoingRequests());

        // The log is written even when the friends or inventory steps were skipped, so it marks
        // the end of the sequence, not a full load.
        Debug.Log($"[Menu] Account data preloaded for userId={userId}");
    }
}
}
