/*
 * Keeps the main menu's friend, profile and lobby UI in step with scene objects and server
 * replies. The Ensure methods copy popup, prefab and profile-button references from
 * FriendsController and ProfileManager into Menu fields that are still null, and
 * RewireProfileUiButtons runs them before attaching click handlers. The friend-request helpers
 * add, update and remove FindFriendRowView rows under findFriendsListContent and
 * requestsListContent, keyed by user id. The lobby methods send create and join requests through
 * testServer and turn JSON replies into shared state: currentLobbyId, leader id and flag,
 * lobbyMembers, lobbyMemberNames, the selected mode and map, and the PlayerStatusManager status
 * string, which is "lobby|" plus the id while in a lobby and "online" after leaving.
 */
using TallaFen.TS.Profile;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FriendRequest = TallaFen.TS.Accounts.FriendRequest;
using TallaFen.TS.Multiplayer;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine.SceneManagement;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
    // ===== ФУНКЦИИ ДЛЯ СИСТЕМЫ ЛОББИ =====

        /// <summary>
        /// Просит FriendsController навешать сцена попапа на кнопки карточек.
        /// Нужно, когда Menu живёт в бутстрапе, а FriendsPanel (и canvasFriend/FriendPopupCard) добавляется
        /// подгрузкой — карточки друзей после завершения загрузки дергают TryResolvePopupPrefab в FriendsController.
        /// </summary>
        public void EnsureFriendPopupBindingsFromSceneIfNeeded()
        {
            // If no FriendsController can be resolved, the method returns and every field keeps
            // its current value.
            FriendsController fc = ResolveFriendsComponent();
            if (fc == null) return;

            // Each reference is copied only when Menu's own field is null, so a reference Menu
            // already holds is never replaced by the controller's.
            if (friendPopupMenuPrefab == null)
                friendPopupMenuPrefab = fc.friendPopupMenuPrefab;
            if (friendPopupCanvas == null)
                friendPopupCanvas = fc.popupCanvas;
            if (friendPopupBlocker == null)
                friendPopupBlocker = fc.popupBlocker;
            if (friendCardPrefab == null)
                friendCardPrefab = fc.friendCardPrefab;
        }

        /// <summary>
        /// Runs the scene lookup first, then returns true only when both the prefab and the canvas
        /// are non-null; the blocker is handed out as it is and may be null even when the result is
        /// true.
        /// </summary>
        public bool TryGetFriendPopupBindings(out FriendPopupMenu prefab, out Canvas canvas, out Image blocker)
        {
            EnsureFriendPopupBindingsFromSceneIfNeeded();
            prefab = friendPopupMenuPrefab;
            canvas = friendPopupCanvas;
            blocker = friendPopupBlocker;
            return prefab != null && canvas != null;
        }

        /// <summary>
        /// Находит менеджер профиля в главном меню и подтягивает из него кнопки профиля.
        /// </summary>
        public void EnsureProfileManagerBindingsFromSceneIfNeeded()
        {
            // Does nothing in any active scene not named "MainMenu", so the profile fields are
            // left untouched there.
            if (SceneManager.GetActiveScene().name != "MainMenu")
                return;

            // Two-step lookup: the static Resolve first, then a search of this object's children
            // with inactive objects included (the true argument).
            if (profileManager == null)
                profileManager = TallaFen.TS.Accounts.ProfileManager.Resolve();
            if (profileManager == null)
                profileManager = GetComponentInChildren<TallaFen.TS.Accounts.ProfileManager>(true);

            // These two rebind calls run on every invocation, even when profileManager was already
            // set; the null-conditional skips the first when no manager was found, while the
            // friends panel is still handed whatever value profileManager has, null included.
            profileManager?.RebindSceneUi();
            friendsPanelController?.RebindProfileManager(profileManager);

            // The logout button comes only from the profile manager; the avatar button falls back
            // to profileController.selectAvatarButton when the manager has none.
            if (logoutButton == null && profileManager != null)
                logoutButton = profileManager.logoutButton;
            if (profileSelectAvatarButton == null && profileManager != null)
                profileSelectAvatarButton = profileManager.selectImageButton;
            if (profileSelectAvatarButton == null && profileController != null)
                profileSelectAvatarButton = profileController.selectAvatarButton;
        }

        /// <summary>
        /// Заново навешивает обработчики на кнопки выхода и выбора аватарки.
        /// </summary>
        public void RewireProfileUiButtons()
        {
            // The bindings must be pulled in before wiring, otherwise a Menu that lives outside
            // MainMenu would find its button fields still null and skip them.
            EnsureProfileManagerBindingsFromSceneIfNeeded();
            EnsureProfileMediaBadgeBindings();

            if (logoutButton != null)
            {
                // Clearing the listeners before adding one keeps repeated rewires from stacking
                // handlers, so one click runs OnLogoutButtonClicked once.
                logoutButton.onClick.RemoveAllListeners();
                logoutButton.onClick.AddListener(OnLogoutButtonClicked);
            }

            // The manager is resolved again here rather than read from profileManager, so the
            // avatar button and the write-back below target whichever instance Resolve returns at
            // this moment.
            TallaFen.TS.Accounts.ProfileManager pm = TallaFen.TS.Accounts.ProfileManager.Resolve();
            if (profileSelectAvatarButton != null && pm != null)
            {
                profileSelectAvatarButton.onClick.RemoveAllListeners();
                profileSelectAvatarButton.onClick.AddListener(pm.OpenFileBrowser);
            }

            if (pm != null)
            {
                // Pushes Menu's buttons back into the manager so both sides point at the same
                // objects before WireUiListeners lets the manager attach its own handlers.
                if (logoutButton != null && pm.logoutButton != logoutButton)
                    pm.logoutButton = logoutButton;
                if (profileSelectAvatarButton != null && pm.selectImageButton != profileSelectAvatarButton)
                    pm.selectImageButton = profileSelectAvatarButton;
                pm.WireUiListeners();
            }
        }

        private void OnLogoutButtonClicked()
        {
            // When a ProfileManager exists, the whole logout is delegated to it and nothing below
            // runs.
            TallaFen.TS.Accounts.ProfileManager pm = TallaFen.TS.Accounts.ProfileManager.Resolve();
            if (pm != null)
            {
                pm.LogoutUserFix();
                return;
            }

            // Fallback logout: local account data and the session are cleared first, then the
            // ShowLogin flag is set to 1 and saved before the reload, so it is already written
            // when the game reloads to the loading scene.
            AccountSessionReset.ClearAllLocalUserData();
            SessionManager.ClearSession();
            PlayerPrefs.SetInt("ShowLogin", 1);
            PlayerPrefs.Save();
            GameRestarter.ReloadToLoadingAfterLogout();
        }

        /// <summary>
        /// Очищает локальное состояние аккаунта (заявки, поиск друзей, профиль друга).
        /// </summary>
        public void ClearAccountLocalState()
        {
            // Empties the realtime, in-flight and sent-request id sets so a later account starts
            // with no pending friend operations.
            _pendingRealtimeFriends.Clear();
            _friendRequestInFlight.Clear();
            _sentFriendRequestUserIds.Clear();
            ClearRequestsList();

            if (findFriendsListContent != null)
            {
                // Destroy is deferred to the end of the frame in Unity, so iterating the children
                // while destroying them does not skip any.
                foreach (Transform child in findFriendsListContent)
                {
                    Destroy(child.gameObject);
                }
            }

            if (profileController != null)
                profileController.ClearFriendView();

            // The badge is hidden and the counter shown as 0 regardless of what the server last
            // reported.
            SetProfileMediaBadgeVisible(false);
            UpdateNewRequestsCounter(0);
        }

        private void UpdateFindFriendRowFriendship(int userId, bool isFriend)
        {
            // A missing list or a non-positive id makes the whole call a no-op, including the
            // requests list below.
            if (findFriendsListContent == null || userId <= 0)
                return;

            // Every row with this id in the search results gets the new state; several matching
            // rows are all updated.
            foreach (Transform child in findFriendsListContent)
            {
                FindFriendRowView row = child.GetComponent<FindFriendRowView>();
                if (row != null && row.UserId == userId)
                    row.SetFriendshipState(isFriend);
            }

            if (requestsListContent != null)
            {
                foreach (Transform child in requestsListContent)
                {
                    FindFriendRowView row = child.GetComponent<FindFriendRowView>();
                    // In the requests list a matching row is removed only when the user became a
                    // friend; with isFriend false the request rows stay.
                    if (row != null && row.UserId == userId && isFriend)
                        Destroy(child.gameObject);
                }
            }
        }

        private void AppendIncomingFriendRequestRow(FriendsRealtimeBridge.FriendRequestEvent evt)
        {
            // Needs the list, the row prefab and a positive sender id; otherwise the event is
            // dropped without a row.
            if (requestsListContent == null || findFriendRowViewPrefab == null || evt.FromUserId <= 0)
                return;

            // A row for the same sender already in the list ends the call, so a repeated realtime
            // event does not add a second row.
            foreach (Transform child in requestsListContent)
            {
                FindFriendRowView existing = child.GetComponent<FindFriendRowView>();
                if (existing != null && existing.UserId == evt.FromUserId)
                    return;
            }

            // An empty nickname is replaced by the id, e.g. FromUserId 42 with no nickname becomes
            // "Player_42".
            var request = new FriendRequest
            {
                id = evt.FromUserId,
                nickname = string.IsNullOrEmpty(evt.Nickname) ? $"Player_{evt.FromUserId}" : evt.Nickname,
                profile_image = evt.AvatarUrl,
                avatar_version = evt.AvatarVersion
            };

            GameObject requestObj = Instantiate(findFriendRowViewPrefab, requestsListContent);
            // Moving the new row to the first sibling puts the newest incoming request at the top
            // of the list.
            requestObj.transform.SetAsFirstSibling();
            FindFriendRowView view = requestObj.GetComponent<FindFriendRowView>();
            if (view == null)
                return;

            // Without a PlayerStatusManager the row shows "Оффлайн" in gray; otherwise the raw
            // status for this id is turned into the display text and the avatar status color.
            string statusText = "Оффлайн";
            Color statusColor = Color.gray;
            if (PlayerStatusManager.Instance != null)
            {
                string rawStatus = PlayerStatusManager.Instance.GetPlayerStatus(request.id);
                statusText = PlayerStatusManager.Instance.GetRussianStatus(rawStatus, 0);
                statusColor = PlayerStatusManager.Instance.GetStatusColor(rawStatus);
            }

            // The row is filled with the id, the nickname, the status text and the action label
            // "Добавить в друзья".
            view.SetupFriendData(
                request.id,
                request.nickname,
                null,
                statusText,
                null,
                false,
                "Добавить в друзья",
                false,
                ""
            );
            view.SetAvatarStatusColor(statusColor);

            // Avatar loading only happens when a URL is present. A cache hit keyed by id, version
            // and URL is assigned at once; a miss, or a row without an avatarImage, starts the
            // download coroutine instead.
            if (!string.IsNullOrEmpty(request.profile_image))
            {
                if (UnifiedImageCache.TryGetAvatar(request.id, request.avatar_version, request.profile_image, out Texture2D cachedAvatar) &&
                    view.avatarImage != null)
                {
                    view.avatarImage.texture = cachedAvatar;
                }
                else
                {
                    StartCoroutine(LoadAvatarForFriendRow(request.profile_image, view, request.id, request.avatar_version));
                }
            }

            // The mini-profile background is requested for every row, whether or not an avatar URL
            // was given.
            StartCoroutine(LoadMiniProfileBackgroundForFriendRow(request.id, view));

            // The nickname is captured in the closure, so opening the profile shows the name this
            // row was built with; the action button routes to HandleRequestAction and the third
            // callback is left null.
            view.SetCallbacks(
                (id) => ShowFriendProfile(id, request.nickname),
                (id) => HandleRequestAction(id),
                null
            );
        }

        private void RemoveIncomingRequestFromUi(int userId)
        {
            // Only the first row with this id is destroyed; the break stops the search there.
            if (requestsListContent != null)
            {
                foreach (Transform child in requestsListContent)
                {
                    FindFriendRowView row = child.GetComponent<FindFriendRowView>();
                    if (row != null && row.UserId == userId)
                    {
                        Destroy(child.gameObject);
                        break;
                    }
                }
            }

            // The local counter drops by one even when no row matched, clamped at zero: a count of
            // 0 stays 0, a count of 3 becomes 2.
            _localIncomingRequestsCount = Mathf.Max(0, _localIncomingRequestsCount - 1);
            UpdateNewRequestsCounter(_localIncomingRequestsCount);
        }

        private bool TryGetIncomingRequestInfo(int userId, out string nickname, out string avatarUrl)
        {
            // Both outputs start as empty strings, so callers get "" when the method returns
            // false.
            nickname = "";
            avatarUrl = "";

            if (requestsListContent == null || userId <= 0)
                return false;

            // The nickname is read from the first matching row's name label; avatarUrl keeps its
            // empty default on every path.
            foreach (Transform child in requestsListContent)
            {
                FindFriendRowView row = child.GetComponent<FindFriendRowView>();
                if (row == null || row.UserId != userId)
                    continue;

                // A row without a name label yields a generated name, e.g. "Player_7" for id 7.
                nickname = row.nameText != null ? row.nameText.text : $"Player_{userId}";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Открывает диалог выбора типа лобби
        /// </summary>
        private void OnCreateLobbyClicked()
        {
            // Only opens the type picker; nothing is sent to the server here, and nothing happens
            // if the dialog is not assigned.
            if (lobbyTypeSelectDialog != null)
            {
                lobbyTypeSelectDialog.SetActive(true);
                Debug.Log("🎮 Диалог выбора типа лобби открыт");
            }
        }

        /// <summary>
        /// Создаёт лобби выбранного типа (public/private). Наш менеджер пишет код
        /// в response-обработчик `create_lobby_response` (см. OnLobbyCreated).
        /// </summary>
        private void CreateLobbyType(string lobbyType)
        {
            // currentLobbyType is stored before the request, and the dialog is closed whether or
            // not testServer exists.
            currentLobbyType = lobbyType;
            Debug.Log($"🎮 [CREATE_LOBBY] Создаю лобби (тип={lobbyType})");

            if (lobbyTypeSelectDialog != null) lobbyTypeSelectDialog.SetActive(false);

            if (testServer != null)
            {
                // The callback only logs the outcome; this method changes no lobby state besides
                // currentLobbyType.
                testServer.CreateLobby(lobbyType, "", "", (bool success, string message) => {
                    if (success)
                        Debug.Log("✅ [CREATE_LOBBY] Лобби успешно создано!");
                    else
                        Debug.LogError("❌ [CREATE_LOBBY] Ошибка: " + message);
                });
            }
        }

        /// <summary>
        /// Обработчик ответа на создание лобби
        /// </summary>
        private void OnLobbyCreated(JObject data)
        {
            try
            {
                // Only a "success" status is acted on; any other status is ignored silently, and a
                // malformed reply that throws is caught and logged below.
                if (data["status"]?.ToString() == "success")
                {
                    currentLobbyId = data["lobbyId"]?.ToString();
                    isLobbyLeader = true; // Текущий игрок - лидер лобби
                    // With no ProfileManager instance the local id is 0, so the leader id becomes
                    // 0 and the creator is not added to lobbyMembers.
                    int localUserId = TallaFen.TS.Accounts.ProfileManager.instance?.userId ?? 0;
                    currentLobbyLeaderId = localUserId;

                    // Инициализируем список участников
                    lobbyMembers.Clear();
                    // The selected mode, map, map toggle and match-transition flag are reset so a
                    // new lobby starts with nothing chosen.
                    selectedLobbyGameMode = "";
                    selectedLobbyMapName = "";
                    currentSelectedLobbyMapToggle = null;
                    isMatchTransitionStarted = false;

                    // Если ID игрока известен, добавляем текущего игрока
                    if (localUserId > 0)
                    {
                        lobbyMembers.Add(localUserId);
                        // The creator's name falls back to "Unknown" when the profile manager
                        // returns no nickname.
                        lobbyMemberNames[localUserId] = TallaFen.TS.Accounts.ProfileManager.instance?.GetNickname() ?? "Unknown";
                    }

                    // ===== ОЧИСТКА ЧАТА ЛОББИ В САМОМ НАЧАЛЕ =====
                    if (lobbyChatMessagesContent != null)
                    {
                        foreach (Transform child in lobbyChatMessagesContent)
                        {
                            Destroy(child.gameObject);
                        }
                        Debug.Log("🧹 Чат лобби очищен при создании лобби " + currentLobbyId);
                    }

                    // Очищаем поле ввода чата
                    if (lobbyChatInputField != null)
                    {
                        lobbyChatInputField.text = "";
                    }
                    // ===== КОНЕЦ ОЧИСТКИ ЧАТА =====

                    // Закрываем диалог выбора типа лобби если открыт
                    if (lobbyTypeSelectDialog != null && lobbyTypeSelectDialog.activeSelf)
                    {
                        lobbyTypeSelectDialog.SetActive(false);
                    }

                    // Показываем окно лобби
                    ShowLobbyPanel();
                    UpdateLobbyUI();

                    // Устанавливаем статус lobby|{id} для создателя лобби
                    if (PlayerStatusManager.Instance != null && !string.IsNullOrEmpty(currentLobbyId))
                    {
                        // The status string is "lobby|" plus the id, e.g. lobby id "abc" gives
                        // "lobby|abc"; it is set only when an id came back.
                        PlayerStatusManager.Instance.SetStatus("lobby|" + currentLobbyId);
                        Debug.Log($"🔔 Статус установлен: лобби|{currentLobbyId}");
                    }

                    Debug.Log("✅ Лобби создано с ID: " + currentLobbyId);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("❌ Ошибка создания лобби: " + ex.Message);
            }
        }

        private void OnLobbyJoinError(JObject data)
        {
            // Missing fields fall back to an empty code and a generic message.
            string errorCode = data["code"]?.ToString() ?? "";
            string errorText = data["message"]?.ToString() ?? "Не удалось присоединиться к лобби";
            Debug.LogWarning($"[Lobby] Ошибка входа: {errorCode} — {errorText}");

            if (NoticeManager.Resolve() != null)
            {
                // The extra hint line is filled in only for the code "private_no_invite"; without
                // a NoticeManager the error is only logged as a warning.
                NoticeManager.Resolve().FastError(
                    "Лобби недоступно",
                    new NoticeManager.Args.ArgsButton { but_txt = "Понятно", type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Agree },
                    errorText,
                    errorCode == "private_no_invite" ? "Нужно приглашение от лидера лобби." : ""
                );
            }
        }

        private void OnLobbyDisbanded(JObject data)
        {
            string disbandedLobbyId = data["lobbyId"]?.ToString() ?? "";

            // A disband for another lobby is ignored, e.g. current "A" and event "B" returns at
            // once; when currentLobbyId is null or empty, any disband event is accepted.
            if (!string.IsNullOrEmpty(currentLobbyId) && currentLobbyId != disbandedLobbyId)
            {
                return;
            }

            Debug.Log($"[Lobby] Лобби расформировано: {disbandedLobbyId}");
            // State is reset before the panel is hidden, and the create button is turned back on
            // last.
            ResetLocalLobbyState();
            HideLobbyPanel();

            if (createLobbyButton != null)
                createLobbyButton.gameObject.SetActive(true);
        }

        private void ResetLocalLobbyState()
        {
            // Status goes back to "online" first, then every lobby field returns to its empty
            // value; currentLobbyId becomes "", which the checks in this file treat like null
            // through IsNullOrEmpty.
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.Instance.SetStatus("online");

            currentLobbyId = "";
            currentLobbyLeaderId = 0;
            isLobbyLeader = false;
            isMatchTransitionStarted = false;
            lobbyMembers.Clear();
            lobbyMemberNames.Clear();
            // Only the dictionary of invited cards is emptied here.
            invitedPlayersUI.Clear();
            selectedLobbyGameMode = "";
            selectedLobbyMapName = "";
            currentSelectedLobbyMapToggle = null;
        }

        /// <summary>
        /// Присоединиться к лобби другу в строке поиска (как после нажатия «Играть» на приглашении).
        /// </summary>
        public void TryJoinFriendLobby(string lobbyId)
        {
            // Needs a lobby id and a server connection; otherwise nothing is sent.
            if (string.IsNullOrEmpty(lobbyId) || testServer == null) return;

            // hadInvite is true only when the pending invite is for this exact lobby, e.g. invite
            // "L1" and request "L1".
            bool hadInvite = !string.IsNullOrEmpty(currentInviteLobbyId) && currentInviteLobbyId == lobbyId;

            // Whether already in a lobby, in the same one or in none, the request sent is the same
            // JoinLobby(lobbyId, "", null, hadInvite).
            if (!string.IsNullOrEmpty(currentLobbyId))
            {
                if (currentLobbyId == lobbyId)
                    testServer.JoinLobby(lobbyId, "", null, hadInvite);
                else
                    testServer.JoinLobby(lobbyId, "", null, hadInvite);
            }
            else
            {
                testServer.JoinLobby(lobbyId, "", null, hadInvite);
            }
        }

        /// <summary>
        /// Обработчик ответа на присоединение к лобби
        /// </summary>
        private void OnLobbyJoined(JObject data)
        {
            try
            {
                if (data["status"]?.ToString() == "success")
                {
                    // The lobby id is recorded before the match check, so it is set even when the
                    // join goes straight into a running match.
                    currentLobbyId = data["lobbyId"]?.ToString();

                    // Лобби продолжается после старта матча — сразу в боевую сцену
                    if (data["matchInProgress"]?.Value<bool>() == true)
                    {
                        string matchMode = data["gameMode"]?.ToString() ?? "";
                        string matchMap = data["map"]?.ToString() ?? "";
                        Debug.Log($"[Lobby] Матч уже идёт — входим в комнату: {matchMode} / {matchMap}");
                        isMatchTransitionStarted = false;
                        StartLobbyMatchTransition(matchMode, matchMap);
                        return;
                    }

                    // The joiner starts as non-leader; the real value is worked out from leaderId
                    // near the end of the member handling.
                    isLobbyLeader = false;

                    // Показываем окно лобби
                    ShowLobbyPanel();
                    UpdateLobbyUI();

                    // Выключаем кнопку создания лобби когда мы в лобби
                    if (createLobbyButton != null)
                    {
                        createLobbyButton.gameObject.SetActive(false);
                        Debug.Log("🔴 CreateLobbyButton выключена при присоединении");
                    }

                    // ===== ОЧИСТКА ЧАТА ЛОББИ В САМОМ НАЧАЛЕ =====
                    if (lobbyChatMessagesContent != null)
                    {
                        foreach (Transform child in lobbyChatMessagesContent)
                        {
                            Destroy(child.gameObject);
                        }
                        Debug.Log("🧹 Чат лобби очищен при входе в лобби " + currentLobbyId);
                    }

                    // Очищаем поле ввода чата
                    if (lobbyChatInputField != null)
                    {
                        lobbyChatInputField.text = "";
                    }
                    // ===== КОНЕЦ ОЧИСТКИ ЧАТА =====

                    // Сохраняем информацию о лобби
                    JToken lobbyInfo = data["lobby"];
                    // Mode and map are copied into the three selection fields and both label
                    // pairs; an empty map is shown as "не выбран", and a missing leaderId gives 0.
                    if (lobbyInfo != null)
                    {
                        currentLobbyLeaderId = lobbyInfo["leaderId"]?.Value<int>() ?? 0;
                        string joinedLobbyMode = lobbyInfo["gameMode"]?.ToString() ?? "";
                        string joinedLobbyMap = lobbyInfo["map"]?.ToString() ?? "";
                        selectedLobbyGameMode = joinedLobbyMode;
                        selectedLobbyMapName = joinedLobbyMap;
                        selectedLobbyGameModeLoadName = joinedLobbyMode;
                        string joinedLobbyModeText = ResolveLobbyGameModeDisplayName(joinedLobbyMode);
                        string joinedLobbyMapText = string.IsNullOrEmpty(joinedLobbyMap) ? "не выбран" : joinedLobbyMap;

                        if (playOptionsGameModeText != null)
                            playOptionsGameModeText.text = joinedLobbyModeText;
                        if (playOptionsMapText != null)
                            playOptionsMapText.text = joinedLobbyMapText;

                        if (lobbySelectedModeText != null)
                            lobbySelectedModeText.text = joinedLobbyModeText;
                        if (lobbySelectedMapText != null)
                            lobbySelectedMapText.text = joinedLobbyMapText;
                    }

                    // Устанавливаем статус lobby|{id} перед обновлением UI
                    if (PlayerStatusManager.Instance != null && !string.IsNullOrEmpty(currentLobbyId))
                    {
                        PlayerStatusManager.Instance.SetStatus("lobby|" + currentLobbyId);
                        Debug.Log($"🔔 Статус установлен: лобби|{currentLobbyId}");
                    }

                    // Получаем информацию о текущих участниках лобби
                    if (lobbyInfo != null)
                    {
                        // A lobby without a type is treated as "public"; both member collections
                        // are rebuilt from this reply alone.
                        currentLobbyType = lobbyInfo["type"]?.ToString() ?? "public";
                        lobbyMembers.Clear();
                        lobbyMemberNames.Clear();

                        // Сначала сохраняем никнеймы из ответа сервера (из membersInfo)
                        JToken membersInfo = data["membersInfo"];
                        // membersInfo keys are user ids as strings; a value may be an object with
                        // "nickname" or a plain string, e.g. {"17":{"nickname":"Ann"}} and
                        // {"17":"Ann"} both store 17 = "Ann". Keys that are not integers are
                        // skipped.
                        if (membersInfo != null && membersInfo.Type == JTokenType.Object)
                        {
                            foreach (JProperty prop in membersInfo.Children<JProperty>())
                            {
                                if (int.TryParse(prop.Name, out int memberId))
                                {
                                    string nickname = (prop.Value as JObject)?["nickname"]?.ToString() ?? prop.Value.ToString();
                                    lobbyMemberNames[memberId] = nickname;
                                    Debug.Log($"📝 [ONLOBBYJOIN] Saved nickname from server: {memberId} = '{nickname}'");
                                }
                            }
                        }

                        // Теперь добавляем участников
                        JToken members = lobbyInfo["members"];
                        // Each array entry is parsed from its text, and non-numeric entries are
                        // skipped; a member with no stored name gets the local nickname if it is
                        // this user, otherwise "Unknown".
                        if (members != null && members.Type == JTokenType.Array)
                        {
                            foreach (JToken member in members)
                            {
                                if (int.TryParse(member.ToString(), out int memberId))
                                {
                                    lobbyMembers.Add(memberId);

                                    // Если никнейм не был сохранён из membersInfo, попробуем сохранить минимальную информацию
                                    if (!lobbyMemberNames.ContainsKey(memberId))
                                    {
                                        int currentUserId = TallaFen.TS.Accounts.ProfileManager.instance?.userId ?? 0;
                                        if (memberId == currentUserId)
                                        {
                                            // Если это мы - получаем свой никнейм локально
                                            string nickname = TallaFen.TS.Accounts.ProfileManager.instance?.GetNickname() ?? "Unknown";
                                            lobbyMemberNames[memberId] = nickname;
                                            Debug.Log($"📝 [ONLOBBYJOIN] Saved MY nickname (fallback): {memberId} = '{nickname}'");
                                        }
                                        else
                                        {
                                            // Для других участников - устанавливаем дефолтное значение
                                            lobbyMemberNames[memberId] = "Unknown";
                                            Debug.Log($"📝 [ONLOBBYJOIN] No nickname for member {memberId}, using fallback 'Unknown'");
                                        }
                                    }
                                }
                            }
                        }

                        // Загружаем приглашённых участников (с полупрозрачным UI)
                        Debug.Log($"📤 [LobbyInvite] Checking for invitedInfo in join_lobby_response");
                        // Invited players get semi-transparent cards rather than lobbyMembers
                        // entries.
                        JToken invitedInfo = data["invitedInfo"];
                        if (invitedInfo != null && invitedInfo.Type == JTokenType.Object)
                        {
                            Debug.Log($"📤 [LobbyInvite] Found invitedInfo! Processing invited players...");
                            foreach (JProperty prop in invitedInfo.Children<JProperty>())
                            {
                                // Each invited value is cast to JObject; a value of another JSON
                                // type throws, which the outer catch logs, and the rest of the
                                // handler, leader check included, is skipped.
                                JObject invitedData = (JObject)prop.Value;
                                // Missing fields give id 0, a name such as "Player 0" (with a
                                // space, unlike the "Player_" names elsewhere) and an empty avatar
                                // URL.
                                int invitedUserId = invitedData["userId"]?.Value<int>() ?? 0;
                                string invitedNickname = invitedData["nickname"]?.ToString() ?? $"Player {invitedUserId}";
                                string invitedAvatarUrl = invitedData["avatarUrl"]?.ToString() ?? "";

                                Debug.Log($"📤 [LobbyInvite] Creating card for invited user: {invitedNickname} (ID:{invitedUserId})");

                                if (lobbyMembersContent != null && lobbyMemberPrefab != null)
                                {
                                    GameObject lobbyMemberObj = Instantiate(lobbyMemberPrefab, lobbyMembersContent);
                                    LobbyMember lobbyMemberScript = lobbyMemberObj.GetComponent<LobbyMember>();

                                    if (lobbyMemberScript != null)
                                    {
                                        lobbyMemberScript.Initialize(invitedUserId, invitedNickname, invitedAvatarUrl, null, false, 0.5f, true);
                                        // Cards are keyed by user id, so a second entry with the
                                        // same id replaces the dictionary reference to the first
                                        // card; the name also goes into lobbyMemberNames.
                                        invitedPlayersUI[invitedUserId] = lobbyMemberObj;
                                        lobbyMemberNames[invitedUserId] = invitedNickname;

                                        // The avatar coroutine starts only when a URL was sent;
                                        // otherwise the card keeps whatever Initialize shows.
                                        if (!string.IsNullOrEmpty(invitedAvatarUrl))
                                        {
                                            StartCoroutine(LoadInvitedPlayerAvatarCoroutine(invitedUserId, invitedAvatarUrl, lobbyMemberScript));
                                        }

                                        Debug.Log($"✅ [LobbyInvite] Created invited card for {invitedNickname} with alpha=0.5f");
                                    }
                                }
                            }
                        }
                        else
                        {
                            Debug.Log($"📤 [LobbyInvite] No invitedInfo found or it's not an object");
                        }

                        // Leadership is decided by comparing leaderId with the local id, e.g.
                        // leaderId 5 and local id 5 makes this client the leader; UpdateLobbyUI
                        // then runs a second time with the members filled in.
                        isLobbyLeader = (currentLobbyLeaderId == (TallaFen.TS.Accounts.ProfileManager.instance?.userId ?? 0));
                        UpdateLobbyUI();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("❌ Ошибка при присоединении к лобби: " + ex.Message);
            }
        }

        /// <summary>
        /// Обработчик выхода из лобби
        /// </summary>
        private void OnLobbyLeft(JObject data)
        {
            // The nickname falls back to "Unknown" when no profile manager is available.
            string nickname = TallaFen.TS.Accounts.ProfileManager.instance?.GetNickname() ?? "Unknown";
            AddLobbyChatSystemMessage("❌ " + nickname + " вышел из лобби");

            // ===== ОЧИСТКА ЧАТА ЛОББИ =====
            if (lobbyChatMessagesContent != null)
            {
                foreach (Transform child in lobbyChatMessagesContent)
                {
                    Destroy(child.gameObject);
                }
                // The shown-message set and the recent chat keys are emptied only when the chat
                // content object exists.
                displayedChatMessages.Clear();
                _recentLobbyChatKeys.Clear();
                Debug.Log("🧹 Чат лобби очищен при выходе");
            }
            // ===== КОНЕЦ ОЧИСТКИ ЧАТА =====

            // Устанавливаем статус обратно на online
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.Instance.SetStatus("online");
                Debug.Log("🔔 Статус установлен: online");
            }

            // currentLobbyId becomes null here rather than ""; unlike ResetLocalLobbyState, this
            // leaves invitedPlayersUI and the selected mode and map as they are.
            currentLobbyId = null;
            currentLobbyLeaderId = 0;
            isLobbyLeader = false;
            isMatchTransitionStarted = false;
            lobbyMembers.Clear();
            lobbyMemberNames.Clear();

            // Включаем кнопку создания лобби когда мы вышли
            if (createLobbyButton != null)
            {
                createLobbyButton.gameObject.SetActive(true);
                Debug.Log("✅ Кнопка создания лобби активирована");
            }

            Debug.Log("✅ Вышли из лобби");
            // The panel is hidden last, after the state and the create button are restored.
            HideLobbyPanel();
        }
    }
}
