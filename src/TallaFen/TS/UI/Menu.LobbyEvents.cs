/*
 * Handles server lobby events and lobby button clicks for the partial Menu class. It keeps the
 * shared fields in step with server payloads: lobbyMembers, lobbyMemberNames, invitedPlayersUI,
 * the leader id, and the selected mode and map. After each change it redraws through
 * UpdateLobbyUI. The join, leave, leader and status handlers each parse a JObject inside try/catch
 * and only log failures. A match starts from the leader's Play click, which sends start_match. Its
 * success callback, or a match_starting broadcast on other clients, calls
 * StartLobbyMatchTransition. That method runs only once under the isMatchTransitionStarted guard,
 * then sets up GameManager and joins or creates a Photon room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Обработчик: участник присоединился к лобби
        /// Обновляет список участников и UI
        /// </summary>
        private void OnLobbyMemberJoined(JObject data)
        {
            // Applies a join payload in a fixed order: the pending-invite card first, then
            // nicknames, then the member list. Mode, map and the UI redraw happen only when the
            // payload carries a "members" array; without it only the caches change. Any exception
            // ends the handler with a log entry, and whatever was already updated stays in place.
            try
            {
                // A missing "userId" gives 0, which the single-nickname branch below skips; the
                // fallback nickname for ID 7 would be "Player_7".
                var userId = data["userId"]?.Value<int>() ?? 0;
                var nickname = data["nickname"]?.ToString() ?? $"Player_{userId}";

                Debug.Log($"📝 [NICKNAME DEBUG] Received member joined: ID={userId}, Nickname='{nickname}'");

                // ✅ If this player was invited/pending, update their card to 100% alpha
                if (invitedPlayersUI.ContainsKey(userId))
                {
                    // The invited card already sits in the lobby layout, so it is kept and only
                    // made fully opaque. Removing the key afterwards means a later leave event no
                    // longer treats this user as pending and will not destroy the card.
                    var memberGO = invitedPlayersUI[userId];
                    var lm = memberGO.GetComponent<LobbyMember>();
                    if (lm != null)
                    {
                        lm.SetAlpha(1f); // 100% opacity for confirmed member
                        Debug.Log($"✅ [LobbyInvite] Set alpha=100% for invited player {nickname} (ID: {userId})");
                    }

                    // ✅ Remove from invited players tracking
                    invitedPlayersUI.Remove(userId);
                    Debug.Log($"🗑️ [LobbyInvite] Removed from invited players: {userId}");
                }

                // ✅ Handle "update all" flag - if membersInfo is present, update ALL members from it FIRST
                var membersInfo = data["membersInfo"];
                // When "membersInfo" is an object, its keys are user IDs as strings;
                // {"7":{"nickname":"Ann"}} stores 7 → "Ann". This branch replaces the single-user
                // write below, and cached names for IDs not listed keep their values.
                if (membersInfo != null && membersInfo.Type == JTokenType.Object)
                {
                    Debug.Log("🔄 [ONLOBBYMEMBERJOINED] Updating ALL nicknames from broadcast...");
                    foreach (var property in membersInfo.Children<JProperty>())
                    {
                        // Keys that are not integers are skipped instead of failing the whole
                        // update.
                        if (int.TryParse(property.Name, out int memberId))
                        {
                            var memberData = (JObject)property.Value;
                            var memberNickname = memberData["nickname"]?.ToString() ?? $"Player_{memberId}";
                            lobbyMemberNames[memberId] = memberNickname;
                            Debug.Log($"✅ [ONLOBBYMEMBERJOINED] Updated: {memberId} = '{memberNickname}'");
                        }
                    }
                }
                else
                {
                    // ✅ Update nickname for this specific userId ONLY if not updating all
                    if (userId > 0)
                    {
                        // Only positive IDs get here; the if/else only picks a log message, and
                        // the write below is the same either way.
                        if (lobbyMemberNames.ContainsKey(userId))
                        {
                            Debug.Log($"🔄 [ONLOBBYMEMBERJOINED] Updated nickname for {userId}: '{lobbyMemberNames[userId]}' → '{nickname}'");
                        }
                        else
                        {
                            Debug.Log($"➕ [ONLOBBYMEMBERJOINED] Added new nickname for {userId}: '{nickname}'");
                        }
                        lobbyMemberNames[userId] = nickname;
                        Debug.Log($"💾 [ONLOBBYMEMBERJOINED] Saved nickname for {userId}: '{nickname}'");
                    }
                }

                // Обновляем список участников
                var members = data["members"];
                // The list is rebuilt from scratch so it mirrors the server's member set exactly.
                // Entries are parsed from their text, so a JSON 7 and a string "7" both give 7,
                // while "x" is dropped.
                if (members != null && members.Type == JTokenType.Array)
                {
                    // Очищаем и заполняем список
                    lobbyMembers.Clear();
                    foreach (var memberId in members)
                    {
                        if (int.TryParse(memberId.ToString(), out int id))
                        {
                            lobbyMembers.Add(id);
                        }
                    }

                    Debug.Log("📊 [MEMBER LIST] Updated members: " + string.Join(", ", lobbyMembers));

                    // ✅ Обновляем игровой режим и карту из данных
                    var gameMode = data["gameMode"]?.ToString();
                    var map = data["map"]?.ToString();

                    // An empty or absent mode or map leaves the previous selection untouched here.
                    // Both selectedLobbyGameMode and the load-name field get the raw value, so
                    // ResolveLobbyGameModeLoadName later returns it from its cache branch.
                    if (!string.IsNullOrEmpty(gameMode))
                    {
                        selectedLobbyGameMode = gameMode;
                        selectedLobbyGameModeLoadName = gameMode;
                        if (playOptionsGameModeText != null)
                        {
                            playOptionsGameModeText.text = ResolveLobbyGameModeDisplayName(gameMode);
                        }
                    }

                    if (!string.IsNullOrEmpty(map))
                    {
                        selectedLobbyMapName = map;
                        if (playOptionsMapText != null)
                        {
                            playOptionsMapText.text = map;
                        }
                    }

                    Debug.Log($"🗺️ [MAP INFO] GameMode={gameMode}, Map={map}");

                    // ✅ Обновляем UI
                    // ✅ Debug: Show nicknames dict before UpdateLobbyUI
                    Debug.Log($"📊 [ONLOBBYMEMBERJOINED] lobbyMemberNames before UpdateLobbyUI: {string.Join(", ", lobbyMemberNames.Select(kvp => $"{kvp.Key}:{kvp.Value}"))}");
                    // The redraw runs after the member list, the names cache and the mode/map
                    // fields are final, so it sees the complete new state.
                    UpdateLobbyUI();

                    Debug.Log($"✅ Игрок '{nickname}' (ID:{userId}) присоединился. Всего: {lobbyMembers.Count}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"❌ Ошибка обновления участников: {e.Message}");
            }
        }

        /// <summary>
        /// Обработчик: участник вышел из лобби
        /// Обновляет список участников и UI
        /// </summary>
        private void OnLobbyMemberLeft(JObject data)
        {
            // Drops the leaver's nickname and any pending invite card, then rebuilds the member
            // list and redraws only when "members" is an array. With userId 0 or absent, both
            // cleanup steps are skipped.
            try
            {
                var userId = data["userId"]?.Value<int>() ?? 0;

                // 🔥 DELETE nickname from cache
                if (userId > 0 && lobbyMemberNames.ContainsKey(userId))
                {
                    Debug.Log($"🚪 [MEMBER LEFT] Removing nickname for user {userId}: '{lobbyMemberNames[userId]}'");
                    lobbyMemberNames.Remove(userId);
                }

                // ✅ Remove from pending UI if present
                if (userId > 0 && invitedPlayersUI.ContainsKey(userId))
                {
                    // The key is removed before the GameObject is destroyed, so the dictionary
                    // never holds a destroyed card; unlike a join, leaving removes the card from
                    // the layout.
                    var memberGO = invitedPlayersUI[userId];
                    invitedPlayersUI.Remove(userId);
                    UnityEngine.Object.Destroy(memberGO);
                    Debug.Log($"🗑️ [LobbyInvite] Removed invited player card for {userId}");
                }

                // Обновляем список участников
                var members = data["members"];
                if (members != null && members.Type == JTokenType.Array)
                {
                    // The list is replaced wholesale from the payload, the same way as on join, so
                    // the remaining members come only from the server's array.
                    lobbyMembers.Clear();
                    foreach (var memberId in members)
                    {
                        if (int.TryParse(memberId.ToString(), out int id))
                        {
                            lobbyMembers.Add(id);
                        }
                    }



                    Debug.Log($"📊 [MEMBER LEFT] Remaining members: " + string.Join(", ", lobbyMembers));
                    Debug.Log($"📊 [MEMBER LEFT] Remaining nicknames in dict: " + string.Join(", ", lobbyMemberNames.Select(kvp => $"{kvp.Key}:{kvp.Value}")));

                    // ✅ Обновляем UI
                    UpdateLobbyUI();

                    Debug.Log($"✅ Участник вышел. Осталось: {lobbyMembers.Count}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"❌ Ошибка при удалении участника: {e.Message}");
            }
        }

        /// <summary>
        /// Обработчик: новый лидер лобби
        /// Обновляет информацию о лидере и UI
        /// </summary>
        private void OnLobbyLeaderChanged(JObject data)
        {
            // Leadership is derived by comparing the new leader ID with the local profile's
            // userId. isLobbyLeader gates Play, play options and status uploads in this file, so
            // the redraw runs after both fields change.
            try
            {
                var newLeaderId = data["newLeaderId"]?.Value<int>() ?? 0;
                var currentUserId = ProfileManager.instance?.userId ?? 0;

                currentLobbyLeaderId = newLeaderId;
                isLobbyLeader = (newLeaderId == currentUserId);

                if (isLobbyLeader)
                {
                    Debug.Log("✅ Вы теперь лидер лобби!");
                }
                else
                {
                    Debug.Log("ℹ️ Новый лидер лобби назначен");
                }

                UpdateLobbyUI();
            }
            catch (Exception e)
            {
                Debug.LogError($"❌ Ошибка смены лидера: {e.Message}");
            }
        }

        /// <summary>
        /// Обработчик: лидер обновил статус лобби (режим + карта)
        /// Устанавливает выбранные параметры для всех участников лобби
        /// </summary>
        private void OnLobbyStatusUpdated(JObject data)
        {
            // Absent fields become empty strings and overwrite the selection here. A status
            // without a map therefore clears selectedLobbyMapName and shows the placeholder text.
            try
            {
                var gameMode = data["gameMode"]?.ToString() ?? "";
                var map = data["map"]?.ToString() ?? "";

                // Сохраняем выбранные параметры
                selectedLobbyGameMode = gameMode;
                selectedLobbyMapName = map;
                selectedLobbyGameModeLoadName = gameMode;

                // The display text maps a load name to its game type's full name; the raw value is
                // what gets stored.
                var gameModeDisplay = ResolveLobbyGameModeDisplayName(gameMode);
                var mapDisplay = string.IsNullOrEmpty(map) ? "не выбран" : map;

                // Обновляем UI
                if (playOptionsGameModeText != null)
                {
                    playOptionsGameModeText.text = gameModeDisplay;
                }

                if (playOptionsMapText != null)
                {
                    playOptionsMapText.text = mapDisplay;
                }

                UpdateLobbyUI();

                Debug.Log($"✅ Статус лобби обновлен: режим={gameMode}, карта={map}");
            }
            catch (Exception e)
            {
                Debug.LogError($"❌ Ошибка обновления статуса лобби: {e.Message}");
            }
        }

        /// <summary>
        /// Обработчик: список публичных лобби получен
        /// </summary>
        private void OnPublicLobbiesReceived(JObject data)
        {
            try
            {
                // Only the count is logged; this handler changes no field or UI.
                var lobbies = data["lobbies"];
                if (lobbies != null && lobbies.Type == JTokenType.Array)
                {
                    Debug.Log($"📋 Получено {lobbies.Count()} публичных лобби");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"❌ Ошибка получения лобби: {e.Message}");
            }
        }

        // ===== LOBBY MATCH START HANDLERS =====

        /// <summary>
        /// Handler: match_starting broadcast - start the match transition unless already started
        /// </summary>
        private void OnMatchStarting(JObject data)
        {
            // Non-leader clients start the match from this broadcast. On the leader, the
            // start_match success callback may already have called StartLobbyMatchTransition and
            // raised the flag, so the broadcast is skipped; the method repeats the same guard
            // itself.
            try
            {
                Debug.Log($"🎮 [BROADCAST] match_starting получен!");
                var gameMode = data["gameMode"]?.ToString() ?? "";
                var map = data["map"]?.ToString() ?? "";
                if (!isMatchTransitionStarted)
                {
                    Debug.Log($"🎮 [BROADCAST] Начинаем переход: режим={gameMode}, карта={map}");
                    StartLobbyMatchTransition(gameMode, map);
                }
                else
                {
                    Debug.Log($"🎮 [BROADCAST] Переход уже начат лидером, пропускаем");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"❌ Ошибка обработки match_starting: {e.Message}");
            }
        }

        /// <summary>
        /// Helper: Start lobby match transition and load game
        /// </summary>
        private void StartLobbyMatchTransition(string gameMode, string map)
        {
            // ✅ Guard: предотвращаем двойной запуск
            if (isMatchTransitionStarted)
            {
                Debug.LogWarning("⚠️ StartLobbyMatchTransition уже вызван, игнорируем дубликат");
                return;
            }
            // The flag is raised before any work, so a second caller returns at the guard above.
            // Every early return below lowers it again so that a later Play or broadcast can
            // retry.
            isMatchTransitionStarted = true;
            try
            {
                // The raw mode is turned into a load name first, so the checks and room properties
                // below all use the load name rather than a full name.
                var gmLoadName = ResolveLobbyGameModeLoadName(gameMode);
                Debug.Log($"🎮 StartLobbyMatchTransition: режим={gameMode} (load={gmLoadName}), карта={map}");

                // ✅ CHECK 1: Input validation
                if (string.IsNullOrEmpty(gmLoadName) || string.IsNullOrEmpty(map))
                {
                    Debug.LogError("❌ StartLobbyMatchTransition: режим или карта не выбраны!");
                    isMatchTransitionStarted = false;
                    return;
                }

                // ✅ CHECK 2: Ensure GameManager is properly initialized
                if (GameManager.instance == null)
                {
                    Debug.LogError("❌ GameManager не инициализирован!");
                    isMatchTransitionStarted = false;
                    return;
                }

                // ✅ CHECK 3: Find map and game mode
                MapSettings selectedMapSettings = null;
                // Maps are matched by exact MapName, null entries are skipped, and the first match
                // wins.
                foreach (var mapSetting in GameManager.instance.MapList)
                {
                    if (mapSetting != null && mapSetting.MapName == map)
                    {
                        selectedMapSettings = mapSetting;
                        break;
                    }
                }

                // A game type matches by either load or full name. If none matches,
                // CurrentGameType keeps its previous value, and the score/time lookup below then
                // finds no index.
                foreach (var gt in GameManager.instance.GameTypeList)
                {
                    if (gt.GameTypeLoadName == gmLoadName || gt.GameTypeFullName == gmLoadName)
                    {
                        GameManager.instance.CurrentGameType = gt;
                        break;
                    }
                }

                if (selectedMapSettings == null)
                {
                    Debug.LogError($"❌ Карта '{map}' не найдена в MapList!");
                    isMatchTransitionStarted = false;
                    return;
                }

                // The Photon connection is checked before any game state changes, so failing here
                // leaves Ingame and the lobby panel as they were.
                if (!MultiplayerNetwork.connected)
                {
                    Debug.LogError("❌ Game Server (Photon) не подключён — невозможно войти в комнату лобби!");
                    isMatchTransitionStarted = false;
                    return;
                }

                // ✅ CHECK 4: Set game state
                GameManager.instance.CurrentMap = selectedMapSettings;
                // Ingame is set and the lobby panel hidden before the room request; the
                // false-return branch below reverses both.
                GameManager.instance.Ingame = true;
                HideLobbyPanel();

                // ✅ Resolve mapIndex for sync
                int mapIndex = ResolveRoomMapListIndex();
                // ResolveRoomMapListIndex() is only the fallback value. A lookup by the
                // MapSettings object takes priority, then a lookup by map name.
                if (GameManager.TryResolveMapListIndex(selectedMapSettings, out var resolvedIndex))
                {
                    mapIndex = resolvedIndex;
                }
                else if (GameManager.TryResolveMapListIndexByName(map, out var byNameIdx))
                {
                    mapIndex = byNameIdx;
                }

                // The pending room map and the map/game type pair are set on GameManager before
                // JoinOrCreateRoom is called.
                GameManager.instance.SetPendingRoomMap(mapIndex, map);
                GameManager.instance.SetMapAndGameType(map, gmLoadName);

                GameManager.instance.BeginJoinRoomUi(
                    selectedMapSettings,
                    selectedMapSettings.MapName,
                    selectedMapSettings.BackgroundImage,
                    selectedMapSettings.SceneImage);

                // ✅ CHECK 5 + Photon Integration: Create/join Photon room for the lobby
                // Room name is the lobby ID with the "lobby_" prefix (added if missing)
                string roomNameForPhoton = currentLobbyId.StartsWith("lobby_", StringComparison.Ordinal) ? currentLobbyId : "lobby_" + currentLobbyId;
                // An empty member list falls back to 2, and Mathf.Max below also raises 1 to 2;
                // five members give MaxPlayers 5.
                var memberCount = lobbyMembers.Count > 0 ? lobbyMembers.Count : 2;

                // ✅ Prepare room options with map selection AND score/time metadata
                var roomOptions = new RoomOptions
                {
                    MaxPlayers = (byte)Mathf.Max(memberCount, 2),                    CustomRoomProperties = new ExitGames.Client.Photon.Hashtable()
                };
                // "mapIndex" and "mid" carry the same index value; "lobbyType" falls back to
                // "public" when currentLobbyType is null.
                roomOptions.CustomRoomProperties.Add("map", map);
                roomOptions.CustomRoomProperties.Add("mapIndex", mapIndex);
                roomOptions.CustomRoomProperties.Add("mid", mapIndex);
                roomOptions.CustomRoomProperties.Add("gm", gmLoadName);
                roomOptions.CustomRoomProperties.Add("lobbyType", currentLobbyType ?? "public");

                // ✅ Add score limit and time limit from selected game mode
                if (GameManager.instance.CurrentGameType != null)
                {
                    // The index into ScoreLimits and TimeLimits is the game type's position in
                    // GameTypeList, found with the same name match as above. An index of -1, or
                    // one past an array's end, skips that property.
                    var gameTypeIndex = System.Array.FindIndex(GameManager.instance.GameTypeList,
                        gt => (gt.GameTypeLoadName == gmLoadName || gt.GameTypeFullName == gmLoadName));

                    if (gameTypeIndex >= 0 && gameTypeIndex < GameManager.instance.ScoreLimits.Length)
                    {
                        int scoreLimit = GameManager.instance.ScoreLimits[gameTypeIndex];
                        roomOptions.CustomRoomProperties.Add("sl", scoreLimit);
                        Debug.Log($"🎮 Score Limit установлен: {scoreLimit}");
                    }

                    if (gameTypeIndex >= 0 && gameTypeIndex < GameManager.instance.TimeLimits.Length)
                    {
                        float timeLimitMinutes = GameManager.instance.TimeLimits[gameTypeIndex];
                        // Minutes become whole seconds: 2.5 minutes gives 150, and 0.755 minutes
                        // (45.3 s) rounds to 45.
                        int timeLimitSeconds = Mathf.RoundToInt(timeLimitMinutes * 60f);
                        roomOptions.CustomRoomProperties.Add("tl", timeLimitSeconds);
                        Debug.Log($"🎮 Time Limit установлен: {timeLimitMinutes} мин ({timeLimitSeconds} сек)");
                    }
                }

                // ✅ CRITICAL: Mark lobby rooms as NON-BOT rooms
                roomOptions.CustomRoomProperties.Add("bots", false);
                roomOptions.CustomRoomProperties.Add("bot_count", 0);

                // These keys are exposed in Photon's lobby room listings. "sl" and "tl" are listed
                // even when the lookup above did not add them.
                roomOptions.CustomRoomPropertiesForLobby = new[] { "map", "mapIndex", "mid", "gm", "sl", "tl", "lobbyType", "bots", "bot_count" };

                Debug.Log($"🎮 Подключаемся к Photon-комнате: {roomNameForPhoton} (карта: {map}, режим: {gmLoadName})");

                // ✅ Remember the requested room name
                GameManager.instance?.SetRequestedRoomName(roomNameForPhoton);

                // A false return lowers the flag, undoes the join UI and shows the lobby again, so
                // Play can start the transition again.
                if (!MultiplayerNetwork.JoinOrCreateRoom(roomNameForPhoton, roomOptions, null))
                {
                    Debug.LogError("❌ JoinOrCreateRoom вернул false");
                    isMatchTransitionStarted = false;
                    GameManager.instance.CancelRoomJoinAttempt();
                    GameManager.instance.Ingame = false;
                    ShowLobbyPanel();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"❌ Ошибка запуска матча: {e.Message}");
                // Any exception in the steps above ends here with the flag lowered, so Play or a
                // broadcast can try the transition again.
                isMatchTransitionStarted = false;
            }
        }

        /// <summary>
        /// Handles LEAVE LOBBY button click
        /// </summary>
        private void OnLeaveLobbyClicked_Lobby()
        {
            // Does nothing without testServer or a current lobby ID. Local lobby state is reset
            // only inside the success callback, so a failed leave keeps the panel and lists as
            // they were.
            if (testServer != null && !string.IsNullOrEmpty(currentLobbyId))
            {
                testServer.LeaveLobby((success) =>
                {
                    if (success)
                    {
                        // ✅ Cancel invites if leader is leaving with pending invites
                        if (currentLobbyLeaderId == (ProfileManager.instance?.userId ?? 0) && invitedPlayersUI.Count > 0)
                        {
                            Debug.Log($"[LobbyInvite] 🚫 Отменяю приглашения для {invitedPlayersUI.Count} игроков");
                            // The leader test compares currentLobbyLeaderId with the profile ID.
                            // The IDs are copied before invitedPlayersUI.Clear() runs right after
                            // the request is sent. The cancel callback only logs, so pending
                            // entries are dropped locally whether or not cancellation succeeds.
                            var userIds = new List<int>(invitedPlayersUI.Keys);
                            testServer.CancelLobbyInvites(currentLobbyId, userIds, (cancelSuccess) =>
                            {
                                if (cancelSuccess)
                                {
                                    Debug.Log("[LobbyInvite] ✅ Приглашения отменены");
                                }
                                else
                                {
                                    Debug.LogError("[LobbyInvite] ❌ Ошибка при отмене приглашений");
                                }
                            });
                            invitedPlayersUI.Clear();
                        }

                        // Clearing the lobby ID, leader fields, members, names and the selected
                        // map toggle returns the menu to its no-lobby state.
                        currentLobbyId = "";
                        isLobbyLeader = false;
                        currentLobbyLeaderId = 0;
                        lobbyMembers.Clear();
                        lobbyMemberNames.Clear();
                        currentSelectedLobbyMapToggle = null;

                        // ✅ АДАПТИРОВАНО ДЛЯ ClashTown UI структура
                        HideLobbyPanel();

                        // Показываем CREATE LOBBY кнопку снова
                        if (createLobbyButton != null)
                        {
                            // HideLobbyPanel leaves the create button alone, so it is re-enabled
                            // here; ShowLobbyPanel hides it again.
                            createLobbyButton.gameObject.SetActive(true);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Handles PLAY button click in lobby panel
        /// ✅ Если карта или режим не выбраны — открывает панель выбора
        /// ✅ Иначе отправляет start_match на сервер и после ответа запускает переход в матч
        /// 
        /// ✅ АДАПТИРОВАНО ДЛЯ ClashTown UI структура
        /// - Использует существующие системы: AttachGameTypeLobbyButtons
        /// </summary>
        private void OnPlayButtonClicked_Lobby()
        {
            // The checks run in order: leader only, then a chosen map and mode, then at least two
            // members. start_match is sent only when all of them pass.
            if (!isLobbyLeader)
            {
                Debug.LogWarning("⚠️ Только лидер может запустить матч");
                return;
            }

            if (string.IsNullOrEmpty(selectedLobbyMapName) || string.IsNullOrEmpty(selectedLobbyGameMode))
            {
                Debug.Log($"📋 Необходимо выбрать карту и режим. Открываем выбор...");
                // Открываем панель выбора карты (ClashTown UI)
                if (friendsTabController != null)
                {
                    // The map panel opens without a preselected game type, unlike the play-options
                    // button, so the leader has to choose both mode and map.
                    friendsTabController.SetActive(false);
                }
                if (lobbyPanelSelectMap != null)
                {
                    lobbyPanelSelectMap.SetActive(true);
                    // ✅ Ищем кнопки для модов и карт в правильном контейнере
                    if (GameManager.instance != null && GameManager.instance.GameTypeList.Length > 0)
                    {
                        // ✅ Находим контейнер с кнопками и добавляем компоненты для лобби
                        AttachGameTypeLobbyButtons(lobbyPanelSelectMap.transform);
                        Debug.Log("🎮 Открыта панель выбора карты и режима для лобби (БЕЗ дефолта)");
                    }
                }
                return;
            }

            // ✅ CHECK: Enough members
            if (lobbyMembers.Count < 2)
            {
                Debug.LogWarning($"⚠️ Недостаточно участников: {lobbyMembers.Count}/2");
                return;
            }

            // ✅ Lobby is selected - START THE MATCH
            // Broadcast match_starting will come from server
            isMatchTransitionStarted = false;
            Debug.Log($"🎮 Запускаю матч: режим={selectedLobbyGameMode}, карта={selectedLobbyMapName}, игроков={lobbyMembers.Count}");

            // The guard was lowered just above so that this success callback can enter
            // StartLobbyMatchTransition. The selected mode is converted to a load name when the
            // callback runs. A failure only logs and leaves the lobby unchanged.
            if (testServer != null)
            {
                testServer.StartMatch((success) =>
                {
                    if (success)
                    {
                        // Для лидера - начинаем переход после ответа сервера
                        Debug.Log($"🎮 [LEADER] start_match_response получен! Начинаем переход...");
                        StartLobbyMatchTransition(ResolveLobbyGameModeLoadName(selectedLobbyGameMode), selectedLobbyMapName);
                    }
                    else
                    {
                        Debug.LogError("❌ start_match вернул ошибку!");
                    }
                });
            }
        }

        /// <summary>
        /// Handles PLAY OPTIONS button (map selection) in lobby panel
        /// </summary>
        private void OnPlayOptionsButtonClicked_Lobby()
        {
            // Only the leader may change mode or map.
            if (!isLobbyLeader)
            {
                Debug.LogWarning("⚠️ Только лидер может менять карту и режим");
                return;
            }

            if (friendsTabController != null)
            {
                friendsTabController.SetActive(false);
            }
            if (lobbyPanelSelectMap != null)
            {
                lobbyPanelSelectMap.SetActive(true);
                // ✅ Ищем кнопки для модов и карт в правильном контейнере
                if (GameManager.instance != null && GameManager.instance.GameTypeList.Length > 0)
                {
                    // ✅ Находим контейнер с кнопками и добавляем компоненты для лобби
                    AttachGameTypeLobbyButtons(lobbyPanelSelectMap.transform);
                    // Opening the panel immediately selects the first GameTypeList entry, so the
                    // panel starts with a mode chosen.
                    OnGameTypeLobbySelected(GameManager.instance.GameTypeList[0]);
                }
                Debug.Log("📋 Открыто меню выбора карты и режима для лобби");
            }
        }
        /// <summary>
        /// ✅ Показывает панель лобби (lobbyController)
        /// </summary>
        private void ShowLobbyPanel()
        {
            // Brings the lobby back, for example after a failed room join. It also hides the
            // create-lobby button because a lobby is active.
            if (lobbyController != null)
            {
                lobbyController.SetActive(true);
                Debug.Log("🎮 Панель лобби показана");
            }

            // Скрыть кнопку создания лобби
            if (createLobbyButton != null)
            {
                createLobbyButton.gameObject.SetActive(false);
                Debug.Log("🔴 CreateLobbyButton выключена");
            }
        }

        /// <summary>
        /// ✅ Скрывает панель лобби (lobbyController)
        /// </summary>
        private void HideLobbyPanel()
        {
            // Only hides lobbyController; the create button and friends tab keep their state.
            if (lobbyController != null)
            {
                lobbyController.SetActive(false);
                Debug.Log("🎮 Панель лобби скрыта");
            }
        }
       
        /// <summary>
        /// Закрывает панель выбора карты
        /// </summary>
        private void OnLobbyMapCloseClicked()
        {
            // Closing goes through CloseLobbyMapSelectPanel and applies no selection, unlike the
            // confirm button.
            CloseLobbyMapSelectPanel();
            Debug.Log("❌ Панель выбора карты закрыта");
        }

        /// <summary>
        /// Возвращает, допустима ли карта для выбранного режима лобби.
        /// </summary>
        private bool IsMapValidForSelectedLobbyMode(string mapName, string modeLoadName)
        {
            // An empty mapName or a missing GameManager gives false straight away.
            if (string.IsNullOrEmpty(mapName) || GameManager.instance == null)
            {
                return false;
            }

            // An empty mode argument falls back to selectedLobbyGameMode.
            string mode = !string.IsNullOrEmpty(modeLoadName) ? modeLoadName : selectedLobbyGameMode;

            // The first game type whose load or full name matches decides the result. No matching
            // type, a null availableMapIndices, or no listed index naming this map all give false.
            foreach (var gt in GameManager.instance.GameTypeList)
            {
                if (gt == null)
                {
                    continue;
                }
                if (gt.GameTypeLoadName != mode && gt.GameTypeFullName != mode)
                {
                    continue;
                }

                // Карта должна входить в availableMapIndices выбранного режима
                if (gt.availableMapIndices == null)
                {
                    return false;
                }
                // With availableMapIndices {0, 2} and MapList[2].MapName equal to mapName, the
                // result is true; indices outside MapList are skipped.
                foreach (int idx in gt.availableMapIndices)
                {
                    if (idx >= 0 && idx < GameManager.instance.MapList.Length
                        && GameManager.instance.MapList[idx].MapName == mapName)
                    {
                        return true;
                    }
                }
                return false;
            }

            return false;
        }

        private string ResolveLobbyGameModeDisplayName(string rawMode)
        {
            // Empty input gives the placeholder text. An unknown mode, or a missing GameManager or
            // GameTypeList, comes back unchanged.
            if (string.IsNullOrEmpty(rawMode))
            {
                return "не выбран";
            }

            if (GameManager.instance == null || GameManager.instance.GameTypeList == null)
            {
                return rawMode;
            }

            foreach (var gt in GameManager.instance.GameTypeList)
            {
                if (gt == null)
                {
                    continue;
                }
                if (gt.GameTypeLoadName == rawMode || gt.GameTypeFullName == rawMode)
                {
                    return gt.GameTypeFullName;
                }
            }

            return rawMode;
        }

        private string ResolveLobbyGameModeLoadName(string rawMode)
        {
            // Empty input gives "". If rawMode equals either cached selection field and the
            // load-name cache is set, the cache is returned without a lookup. Otherwise
            // GameTypeList is searched by load or full name, and an unknown mode comes back
            // unchanged.
            if (string.IsNullOrEmpty(rawMode))
            {
                return "";
            }

            if (!string.IsNullOrEmpty(selectedLobbyGameModeLoadName) &&
                (selectedLobbyGameMode == rawMode || selectedLobbyGameModeLoadName == rawMode))
            {
                return selectedLobbyGameModeLoadName;
            }

            if (GameManager.instance == null || GameManager.instance.GameTypeList == null)
            {
                return rawMode;
            }

            foreach (var gt in GameManager.instance.GameTypeList)
            {
                if (gt == null)
                {
                    continue;
                }
                if (gt.GameTypeLoadName == rawMode || gt.GameTypeFullName == rawMode)
                {
                    return gt.GameTypeLoadName;
                }
            }

            return rawMode;
        }

        private void OnLobbyMapConfirmClicked()
        {
            // Both selections must be set, and the map must be listed for the mode. The mode check
            // passes the load-name cache, which falls back to selectedLobbyGameMode when empty.
            if (string.IsNullOrEmpty(selectedLobbyMapName) || string.IsNullOrEmpty(selectedLobbyGameMode))
            {
                Debug.LogWarning("⚠️ Выберите карту и режим перед подтверждением");
                return;
            }

            // ✅ Проверяем, что выбранная карта относится к выбранному режиму лобби.
            if (!IsMapValidForSelectedLobbyMode(selectedLobbyMapName, selectedLobbyGameModeLoadName))
            {
                Debug.LogWarning($"⚠️ Карта '{selectedLobbyMapName}' недоступна для режима '{selectedLobbyGameMode}'");
                return;
            }

            Debug.Log($"✅ Карта '{selectedLobbyMapName}' и режим '{selectedLobbyGameMode}' применены для лобби");

            // ✅ Отправляем на сервер (если лидер)
            if (testServer != null && isLobbyLeader)
            {
                // Only the leader uploads, preferring the load name. The callback only logs a
                // failure, so the local text and selection stay applied even when the server
                // rejects the update; non-leaders apply the choice locally only.
                var modeToSend = !string.IsNullOrEmpty(selectedLobbyGameModeLoadName)
                    ? selectedLobbyGameModeLoadName
                    : selectedLobbyGameMode;
                testServer.UpdateLobbyStatus(modeToSend, selectedLobbyMapName, (success) =>
                {
                    if (!success)
                    {
                        Debug.LogError("[Lobby] ❌ Не удалось отправить update_lobby_status на сервер");
                    }
                });
            }

            // ✅ Обновляем UI (Text компоненты) - ДО закрытия панели, чтобы пользователь видел результат
            if (playOptionsGameModeText != null)
            {
                // The mode text uses the display name, so a stored load name shows as its game
                // type's full name.
                playOptionsGameModeText.text = ResolveLobbyGameModeDisplayName(selectedLobbyGameMode);
            }
            if (playOptionsMapText != null)
            {
                playOptionsMapText.text = selectedLobbyMapName;
            }
            UpdateLobbyUI();

            // ✅ Закрываем панель выбора карты
            if (lobbyPanelSelectMap != null)
            {
                // Closing the map panel and reopening the friends tab reverses what the Play and
                // play-options buttons did when they opened it.
                lobbyPanelSelectMap.SetActive(false);
            }

            // ✅ Показываем панель друзей/лобби
            if (friendsTabController != null)
            {
                friendsTabController.SetActive(true);
            }
        }

    }
}
