/*
 * Creates a player-hosted room from the menu's current selections and keeps the server browser
 * list in step with the network room list. Creating a room syncs map, mode and bot choices into
 * GameManager and shows a loading screen. A coroutine then waits briefly, builds the custom room
 * properties and asks MultiplayerNetwork to create the room. Showing the browser fetches rooms,
 * filters them by visibility and free human slots, sorts them by public-room rank and stores the
 * result in loadedServers. It then updates on-screen rows cached by room name in serverRowCache,
 * animating added and removed rows and keeping the scroll position while rows are reordered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ExitGames.Client.Photon;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        #region Server Browser - Enhanced
        /// <summary>
        /// The order of steps matters here. Map and mode are synced first, then any matchmaking
        /// search is cleared and the status is set. The name and in-game flags come next, then the
        /// loading screen, then the bot flags and the committed map. The coroutine that creates the
        /// room is started last.
        /// </summary>
        private void OnCreateServerButtonClicked()
        {
            SyncSelectedMapAndModeToGameManager();

            // ✅ ОСТАНАВЛИВАЕМ ПОИСК матча если он идет!
            if (isSearching)
            {
                // Leaves the matchmaking searching state before room creation starts, so the two
                // flows are not active at the same time.
                ClearMatchmakingSearchingStateForTransition();
            }

            // ✅ УСТАНАВЛИВАЕМ СТАТУС: В ЛОББИ (создал свою комнату)
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.Instance.SetStatus("online");
            }

            // Имя сервера никогда не должно быть пустым
            string serverName = serverNameInputField != null
                ? serverNameInputField.text.Trim() 
                : "Room_" + UnityEngine.Random.Range(1000, 9999);
                
            // Double-check in case of whitespace
            if (string.IsNullOrEmpty(serverName))
            {
                // If the field exists, its trimmed text is used, and blank or whitespace-only
                // input ends up here. Unity's integer Random.Range excludes the upper bound, so
                // generated names run from Room_1000 to Room_9998.
                serverName = "Room_" + UnityEngine.Random.Range(1000, 9999);
            }
            
            // ✅ УСТАНАВЛИВАЕМ GAME NAME ДЛЯ СОЗДАЮЩЕГО ИГРОКА
            if (GameManager.instance != null)
            {
                // Both values are set on GameManager before the room exists, so anything reading
                // them during the loading screen already sees the new name and the in-game state.
                GameManager.instance.GameName = serverName;
                GameManager.instance.Ingame = true;
            }
            
            // Показываем экран загрузки
            if (GameManager.instance != null && GameManager.instance.CurrentMap != null)
            {
                var map = GameManager.instance.CurrentMap;
                // A map-specific loading screen is preferred when a current map is known. Without
                // one, only the generic loading panel is switched on.
                GameManager.instance.BeginJoinRoomUi(map, map.MapName, map.BackgroundImage, map.SceneImage);
            }
            else if (GameManager.instance != null && GameManager.instance.LoadingScreenPanel != null)
            {
                GameManager.instance.LoadingScreenPanel.SetActive(true);
            }

            // Синхронизируем переключатель ботов к GameManager до OnJoinedRoom (роль MASTER при первом входе).
            SnapTdmBotsToGameManager();

            // Фиксируем выбранную карту в GameManager перед созданием комнаты
            CommitPendingRoomMapForCreate();

            // The room itself is created in the coroutine after a short delay, not in this click
            // handler.
            StartCoroutine(CreateServerCoroutine(serverName));
        }

        /// <summary>
        /// Copies the add-bots toggle into GameManager. A missing or unchecked toggle gives bots
        /// off and a count of 0. A checked toggle reads the count field, clamped to 1–12 with a
        /// default of 3. This runs on the create click, on every toggle change and again inside
        /// CreateServerCoroutine after its delay.
        /// </summary>
        private void SnapTdmBotsToGameManager()
        {
            if (GameManager.instance == null)
                return;
            bool on = addBotsToggle != null && addBotsToggle.isOn;
            GameManager.instance.TdmCreateBotsEnabled = on;
            GameManager.instance.TdmCreateBotCount = on
                ? ResolveBotCountFromInput(botCountInputField)
                : 0;
        }

        /// <summary>
        /// The count field is editable only while bots are on. Switching bots on with an empty
        /// field fills in "3", so the count parsed next is never blank.
        /// </summary>
        private void OnAddBotsToggleChanged(bool isOn)
        {
            if (botCountInputField != null)
            {
                botCountInputField.interactable = isOn;
                if (isOn && string.IsNullOrWhiteSpace(botCountInputField.text))
                    botCountInputField.text = "3";
            }
            SnapTdmBotsToGameManager();
        }

        /// <summary>
        /// Parses the bot count and falls back to defaultCount for null, blank or non-numeric text.
        /// Worked examples: " 5 " becomes 5, "20" becomes 12, "0" and "-4" become 1, and "abc"
        /// becomes 3.
        /// </summary>
        private static int ResolveBotCountFromInput(InputField field, int defaultCount = 3)
        {
            if (field == null || string.IsNullOrWhiteSpace(field.text))
                return defaultCount;
            if (!int.TryParse(field.text.Trim(), out int parsed))
                return defaultCount;
            // Clamps the parsed value to the range 1–12 whatever number was typed.
            return Mathf.Max(1, Mathf.Min(12, parsed));
        }

        /// <summary>
        /// Writes the "bots" and "bot_count" keys through the indexer, so existing values are
        /// overwritten. SG and Stalker force bots off. TDM, BM, BMNO and BombMode, compared
        /// case-insensitively, take their values from the menu's toggle or from GameManager. Every
        /// other mode, including a null gameType, also ends with bots false and count 0.
        /// </summary>
        private static void ApplyTdmBotRoomProperties(ExitGames.Client.Photon.Hashtable props, string gameType)
        {
            if (props == null)
                return;
            bool botsOn = false;
            int botCount = 0;
            bool isTdmLike = string.Equals(gameType, "TDM", StringComparison.OrdinalIgnoreCase)
                || string.Equals(gameType, "BM", StringComparison.OrdinalIgnoreCase)
                || string.Equals(gameType, "BMNO", StringComparison.OrdinalIgnoreCase)
                || string.Equals(gameType, "BombMode", StringComparison.OrdinalIgnoreCase);
            // These modes return early with bots disabled, even when the toggle is checked.
            if (string.Equals(gameType, "SG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(gameType, "Stalker", StringComparison.OrdinalIgnoreCase))
            {
                props["bots"] = false;
                props["bot_count"] = 0;
                return;
            }
            if (isTdmLike)
            {
                GameManager gm = GameManager.instance;
                // The toggle on the Instance menu takes precedence over GameManager. If the toggle
                // exists but is off, bots stay off even when GameManager.TdmCreateBotsEnabled is
                // true.
                if (Instance != null && Instance.addBotsToggle != null)
                {
                    botsOn = Instance.addBotsToggle.isOn;
                    if (botsOn)
                        botCount = ResolveBotCountFromInput(Instance.botCountInputField);
                }
                else if (gm != null && gm.TdmCreateBotsEnabled)
                {
                    botsOn = true;
                    // GameManager values are used only when no toggle is reachable. A stored count
                    // of 0 or less becomes 3, and 15 becomes 12.
                    botCount = Mathf.Max(1, Mathf.Min(12, gm.TdmCreateBotCount > 0 ? gm.TdmCreateBotCount : 3));
                }
            }
            props["bots"] = botsOn;
            // bot_count is forced to 0 whenever bots are off, so lobby readers see a count only
            // when bots are enabled.
            props["bot_count"] = botsOn ? botCount : 0;
        }

        /// <summary>
        /// Adds serverBots = true only when the settings load, ShouldUseTestServer() returns true
        /// and the mode is TDM or BM. BMNO and BombMode are not included here. In every other case
        /// the key is simply not written.
        /// </summary>
        private static void ApplyTestServerAuthoritativeProperties(ExitGames.Client.Photon.Hashtable props, string gameType)
        {
            if (props == null)
                return;
            // The settings are loaded from Resources on every call, not cached in this class.
            MultiplayerSettings settings = MultiplayerSettings.LoadFromResources();
            if (settings == null || settings.ShouldUseTestServer() != true)
                return;
            if (!(string.Equals(gameType, "TDM", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(gameType, "BM", StringComparison.OrdinalIgnoreCase)))
                return;
            props["serverBots"] = true;
        }

        /// <summary>
        /// Builds the room options and creates the room under serverName. Property keys added with
        /// Add must not repeat. The two helper calls use the indexer instead, so they may set keys
        /// already present.
        /// </summary>
        private System.Collections.IEnumerator CreateServerCoroutine(string serverName)
        {
            // SnapTdmBotsToGameManager is called again after the wait so GameManager holds the
            // toggle state as it is at creation time, not at click time.
            yield return new WaitForSeconds(0.5f); // Ждем инициализации сети и сцены
            
            // Обеспечиваем актуальность флажка TDM-ботов ДО OnJoinedRoom (MASTER при первом входе).
            SnapTdmBotsToGameManager();
            
            // Создаем комнату с настройками
            var roomOptions = new RoomOptions();
            
            // Добавляем информацию о создателе и настройках
            roomOptions.CustomRoomProperties = new ExitGames.Client.Photon.Hashtable();
            
            // ✅ ДОБАВЛЯЕМ ИНФОРМАЦИЮ О ВЫБРАННОЙ КАРТЕ
            string mapName = GameManager.instance?.CurrentMap?.MapName ?? "";
            // Without a current map, mapName is empty and the "map" key is skipped. Without a game
            // type, the mode defaults to "dm".
            string gameType = GameManager.instance?.CurrentGameType?.GameTypeLoadName ?? "dm";

            // Индекс карты в списке карт
            int mapIndex = ResolveRoomMapListIndex();

            // "map" is written only for a non-empty name. "mapIndex" and "mid" are always written,
            // and both carry the same index.
            if (!string.IsNullOrEmpty(mapName))
            {
                roomOptions.CustomRoomProperties.Add("map", mapName);
            }
            // GetRoomMapIndexFromProps reads mapIndex first and falls back to mid, so either key
            // alone is enough for readers.
            roomOptions.CustomRoomProperties.Add("mapIndex", mapIndex);
            roomOptions.CustomRoomProperties.Add("mid", mapIndex);
            
            roomOptions.CustomRoomProperties.Add("gm", gameType);
            // The limit is stored in seconds. The default of 10 minutes becomes 600, and a limit
            // of 15 becomes 900.
            roomOptions.CustomRoomProperties.Add("tl", (GameManager.instance?.GameTimeLimit ?? 10) * 60); // Convert minutes to seconds
            // The score limit defaults to 30 and the vehicle cap to 2 when GameManager is absent.
            roomOptions.CustomRoomProperties.Add("sl", GameManager.instance?.GameScoreLimit ?? 30);
            roomOptions.CustomRoomProperties.Add("maxveh", GameManager.instance?.MaxVehicles ?? 2);
            // Applied after "gm" has been decided, so both bot helpers see the same mode string
            // that goes into the room.
            ApplyTdmBotRoomProperties(roomOptions.CustomRoomProperties, gameType);
            ApplyTestServerAuthoritativeProperties(roomOptions.CustomRoomProperties, gameType);

            // Свойства, видимые в лобби
            roomOptions.CustomRoomPropertiesForLobby = new string[] { "map", "gm", "mid", "mapIndex", "tl", "sl", "bots", "serverBots", "bot_count" };

            // ✅ ЛИМИТ ИГРОКОВ: Устанавливаем на основе выбранной карты (ручной выбор создателя)
            roomOptions.MaxPlayers = GameManager.instance?.MaxPlayers ?? 20;
            
            // The creator nickname falls back to "Unknown" and the creator id to "0" when no
            // ProfileManager instance exists.
            roomOptions.CustomRoomProperties.Add("creator_nick", ProfileManager.instance?.GetNickname() ?? "Unknown");
            roomOptions.CustomRoomProperties.Add("creator_id", ProfileManager.instance?.userId.ToString() ?? "0");
            
            // ✅ ЗАПИСЫВАЕМ ИМЯ КОМНАТЫ В ФЛАГ ДЛЯ СОЗДАНИЯ
            GameManager.instance?.SetRequestedRoomName(serverName);

            // The room name passed here is the trimmed or generated serverName, the same value
            // recorded by SetRequestedRoomName. No lobby argument is given.
            MultiplayerNetwork.CreateRoom(serverName, roomOptions, null);
        }

        /// <summary>
        /// Prefers the "humanCount" room property, parsed from its string form, so that bots are
        /// not counted. It falls back to PlayerCount when properties are missing or the value is
        /// not an integer.
        /// </summary>
        private static int GetLobbyHumanCount(RoomInfo room)
        {
            if (room == null) return 0;
            if (room.CustomProperties == null) return room.PlayerCount;
            object raw = room.CustomProperties["humanCount"];
            if (raw != null && int.TryParse(raw.ToString(), out int h))
                return h;
            return room.PlayerCount;
        }

        /// <summary>
        /// Prefers "humanPlayerCap" with a floor of 1, so a stored "0" becomes 1. It falls back to
        /// MaxPlayers when the value is absent or unparsable.
        /// </summary>
        private static int GetLobbyHumanCap(RoomInfo room)
        {
            if (room == null) return 0;
            if (room.CustomProperties == null) return room.MaxPlayers;
            object raw = room.CustomProperties["humanPlayerCap"];
            if (raw != null && int.TryParse(raw.ToString(), out int cap))
                return Mathf.Max(1, cap);
            return room.MaxPlayers;
        }

        /// <summary>
        /// TDM-комната может быть «полной» по PlayerCount (люди + боты), но для
        /// list/join считаем только human ≥ cap.
        /// </summary>
        private static bool IsRoomJoinableForHumans(RoomInfo room)
        {
            // Worked example: a room with a cap of 10 and a humanCount of 9 is joinable even if
            // PlayerCount is 16 because of bots. A closed room is never joinable.
            if (room == null || !room.IsOpen) return false;
            return GetLobbyHumanCount(room) < GetLobbyHumanCap(room);
        }

        /// <summary>
        /// Hides closed rooms and rooms whose names start with "match_". Rooms starting with
        /// "lobby_" are hidden only when lobbyType is "friends" or "private", so a missing
        /// lobbyType leaves them visible. Every other open room is shown. The prefix checks are
        /// ordinal, so they are case-sensitive.
        /// </summary>
        private static bool IsRoomVisibleInServerList(RoomInfo room)
        {
            if (room == null)
                return false;
            if (!room.IsOpen)
                return false;

            if (room.Name.StartsWith("match_", StringComparison.Ordinal))
                return false;

            if (room.Name.StartsWith("lobby_", StringComparison.Ordinal))
            {
                string lt = "";
                if (room.CustomProperties != null && room.CustomProperties.ContainsKey("lobbyType"))
                    lt = room.CustomProperties["lobbyType"]?.ToString() ?? "";
                return lt != "friends" && lt != "private";
            }

            return true;
        }
        

        /// <summary>
        /// Обновляет список доступных серверов
        /// </summary>
        /// <param name="scrollToTop">Прокрутить ли список на верх после обновления (полезно при первой загрузке)</param>
        public void DisplayServersList(bool scrollToTop = false)
        {
            // Without the content parent or the row prefab, nothing is built and the cached rows
            // and loadedServers are left as they were.
            if (serversListContent == null || serverListItemPrefab == null)
            {
                Debug.LogWarning("[Menu] ServersListContent или ServerListItemPrefab не назначены!");
                return;
            }
            
            // A room must pass both the visibility filter and the human-slot check to be listed.
            RoomInfo[] rooms = MultiplayerNetwork.GetRoomList();
            var validServers = new List<RoomInfo>();
            
            foreach (var room in rooms)
            {
                if (IsRoomVisibleInServerList(room) && IsRoomJoinableForHumans(room))
                    validServers.Add(room);
            }
            
            // Empty configured names fall back to these defaults before they are passed to
            // PublicRoomSortRank.
            string pub = string.IsNullOrEmpty(publicTdmRoomName) ? "tdm_public_1" : publicTdmRoomName;
            string pubPrison = string.IsNullOrEmpty(publicPrisonTdmRoomName) ? "tdm_public_prison" : publicPrisonTdmRoomName;
            // Первыми — публичные TDM всегда в списке; затем остальные комнаты стабильным порядком.
            validServers.Sort((a, b) =>
            {
                // Rooms are ordered by ascending rank. Rooms with equal rank compare as 0, so this
                // comparator puts no order among them.
                int ra = PublicRoomSortRank(a, pub, pubPrison);
                int rb = PublicRoomSortRank(b, pub, pubPrison);
                if (ra != rb)
                    return ra.CompareTo(rb);
                return 0;
            });
            
            // loadedServers holds the same filtered and sorted list that the rows are built from.
            loadedServers = validServers;
            
            // Обновляем счетчик серверов
            if (serversCountText != null)
            {
                // Both the empty message and the count message go through
                // GameLocalization.Translate.
                if (validServers.Count == 0)
                    serversCountText.text = GameLocalization.Translate("❌ Серверов не найдено");
                else
                    serversCountText.text = GameLocalization.Translate($"📊 Доступных серверов: {validServers.Count}");
            }
            
            // Обновляем кнопки по наличию серверов
            UpdateServerListButtonsState(validServers.Count);
            
            // Отображаем каждый сервер с анимацией появления
            // ✅ ОПТИМИЗИРОВАННОЕ ОБНОВЛЕНИЕ СПИСКА СЕРВЕРОВ ✅
            UpdateServerListOptimized(validServers);
            
            // Прокручиваем список на верх если запрошено
            if (scrollToTop)
            {
                // Scrolling happens after the rows are updated, so the top position applies to the
                // new content.
                ScrollServersListToTop();
            }
        }
        
        /// <summary>
        /// ✅ Обновляет состояние кнопок списка серверов в зависимости от количества доступных серверов
        /// </summary>
        private void UpdateServerListButtonsState(int serverCount)
        {
            // Random join is enabled only when at least one listed server exists. Creating a
            // server does not depend on the count.
            if (joinRandomServerButton != null)
            {
                joinRandomServerButton.interactable = serverCount > 0;
            }
            
            if (createServerFromListButton != null)
            {
                createServerFromListButton.interactable = true; // Всегда можно создать свой сервер
            }
        }
        
        /// <summary>
        /// ✅ ОПТИМИЗИРОВАННОЕ ОБНОВЛЕНИЕ СПИСКА СЕРВЕРОВ
        /// Удаляет исчезнувшие серверы, добавляет новые, обновляет существующие
        /// </summary>
        private void UpdateServerListOptimized(List<RoomInfo> validServers)
        {
            // Rows are keyed by room name. An empty cache means this is the first build, or that
            // every row was removed, so any children left under the content are destroyed before
            // new rows are added.
            if (serverRowCache.Count == 0)
            {
                Debug.Log("[Servers] 🔄 Первая загрузка списка - полностью очищаем контент");
                foreach (Transform child in serversListContent)
                {
                    Destroy(child.gameObject);
                }
            }
            
            var currentRoomNames = new HashSet<string>();
            foreach (var room in validServers)
            {
                currentRoomNames.Add(room.Name);
            }
            
            // Names to drop are collected first, because the dictionary cannot be changed while
            // its Keys are being enumerated.
            var serversToRemove = new List<string>();
            foreach (var cachedServerName in serverRowCache.Keys)
            {
                if (!currentRoomNames.Contains(cachedServerName))
                {
                    serversToRemove.Add(cachedServerName);
                }
            }
            
            foreach (var serverToRemove in serversToRemove)
            {
                GameObject itemGO = serverRowCache[serverToRemove];
                Debug.Log($"[Servers] 🗑️ Удаляем сервер: {serverToRemove}");
                
                // The row fades out before it is destroyed. Its cache entry is removed right away,
                // so a room that reappears during the 0.25 s fade gets a fresh row while the old
                // one is still fading.
                StartCoroutine(AnimateServerItemRemove(itemGO, () =>
                {
                    // Сохраняем позицию скролла до перестройки
                    ScrollRect scrollRect = serversListContent != null ? serversListContent.GetComponentInParent<ScrollRect>() : null;
                    // The scroll offset is saved before the destroy and layout rebuild and
                    // restored afterwards, so the list does not jump when a row disappears.
                    float savedNormalizedY = scrollRect != null ? scrollRect.verticalNormalizedPosition : 1f;
                    Vector2 savedAnchoredPos = (scrollRect != null && scrollRect.content != null) ? scrollRect.content.anchoredPosition : Vector2.zero;
                    
                    Destroy(itemGO);
                    
                    var rectRemove = serversListContent as RectTransform;
                    if (rectRemove != null)
                    {
                        LayoutRebuilder.ForceRebuildLayoutImmediate(rectRemove);
                    }
                    
                    // Восстанавливаем позицию скролла (перестройка layout может сдвинуть её)
                    if (scrollRect != null)
                    {
                        Canvas.ForceUpdateCanvases();
                        if (scrollRect.content != null)
                        {
                            scrollRect.content.anchoredPosition = savedAnchoredPos;
                        }
                        scrollRect.verticalNormalizedPosition = savedNormalizedY;
                        scrollRect.velocity = Vector2.zero; // Сбрасываем инерцию
                    }
                }));
                
                serverRowCache.Remove(serverToRemove);
            }
            
            int newServersCount = 0;
            foreach (var room in validServers)
            {
                // Existing rows are only given the new PlayerCount. Their name, map and creator
                // text are not refreshed here.
                if (serverRowCache.ContainsKey(room.Name))
                {
                    ServerRow serverRow = serverRowCache[room.Name].GetComponent<ServerRow>();
                    if (serverRow != null)
                    {
                        serverRow.UpdatePlayerCount(room.PlayerCount);
                    }
                }
                else
                {
                    // Instantiate appends the row as the last child. SyncServerRowSiblingOrder
                    // later moves it to its sorted position.
                    GameObject itemGO = Instantiate(serverListItemPrefab, serversListContent);
                    serverRowCache[room.Name] = itemGO;
                    
                    CanvasGroup canvasGroup = itemGO.GetComponent<CanvasGroup>();
                    if (canvasGroup == null)
                    {
                        canvasGroup = itemGO.AddComponent<CanvasGroup>();
                    }
                    canvasGroup.alpha = 0;
                    
                    // Appearances are staggered by 0.08 s per new row in this pass, so the third
                    // new row waits 0.16 s before it starts fading in.
                    StartCoroutine(AnimateServerItemAppear(itemGO, canvasGroup, newServersCount * 0.08f));
                    
                    ServerRow serverRow = itemGO.GetComponent<ServerRow>();
                    if (serverRow != null)
                    {
                        // Rows with a ServerRow component join through RequestJoinServerRoom.
                        // Prefabs without one are filled by SetupServerListItem using child names.
                        serverRow.Initialize(room, (roomToJoin) => {
                            RequestJoinServerRoom(roomToJoin);
                        });
                    }
                    else
                    {
                        SetupServerListItem(itemGO, room);
                    }
                    
                    Debug.Log($"[Servers] ✨ Добавлен новый сервер: {room.Name}");
                    newServersCount++;
                }
            }

            // Runs after every add, update and removal in this pass, so the child order matches
            // validServers.
            SyncServerRowSiblingOrder(validServers);
        }

        /// <summary>
        /// Instantiate добавляет строку в конец списка.
        /// После сортировки по TDM-приоритету порядок дочерних элементов иначе разошёлся бы со списком.
        /// </summary>
        private void SyncServerRowSiblingOrder(List<RoomInfo> validServers)
        {
            // Moves each cached row to the sibling index of its room in validServers. Worked
            // example: if the sorted list is A, B and a new row A was appended after B, A moves to
            // index 0 and B shifts to 1.
            if (serversListContent == null)
                return;

            bool anySibling = false;
            for (int i = 0; i < validServers.Count; i++)
            {
                if (!serverRowCache.TryGetValue(validServers[i].Name, out GameObject go) || go == null)
                    continue;
                if (go.transform.GetSiblingIndex() != i)
                {
                    go.transform.SetSiblingIndex(i);
                    anySibling = true;
                }
            }

            bool needLayout = anySibling;
            // A rebuild is also forced when the child count differs from the list, which includes
            // rows still fading out before they are destroyed.
            if (serversListContent.childCount != validServers.Count)
                needLayout = true;
            if (!needLayout)
                return;

            // The same save-and-restore of the scroll offset as in the removal path, so reordering
            // does not move the visible part of the list.
            ScrollRect scrollRect = serversListContent.GetComponentInParent<ScrollRect>();
            float saveNy = scrollRect != null ? scrollRect.verticalNormalizedPosition : 1f;
            Vector2 saveAp = Vector2.zero;
            if (scrollRect != null && scrollRect.content != null)
                saveAp = scrollRect.content.anchoredPosition;

            RectTransform rt = serversListContent as RectTransform;
            if (rt != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);

            if (scrollRect != null)
            {
                Canvas.ForceUpdateCanvases();
                if (scrollRect.content != null)
                    scrollRect.content.anchoredPosition = saveAp;
                scrollRect.verticalNormalizedPosition = saveNy;
                scrollRect.velocity = Vector2.zero;
            }
        }
        
        /// <summary>
        /// Анимация появления элемента сервера
        /// </summary>
        private IEnumerator AnimateServerItemAppear(GameObject item, CanvasGroup canvasGroup, float delay)
        {
            // The row waits its stagger delay, then fades from 0 to 1 and scales from 0.85 to 1
            // over 0.35 s of unscaled time, so it still animates when timeScale is 0. SmoothStep
            // eases the start and the end of the motion.
            yield return new WaitForSeconds(delay);
            
            float animDuration = 0.35f;
            float t = 0;
            
            // Начинаем с уменьшенного масштаба для эффекта "выскакивания"
            RectTransform itemRect = item.GetComponent<RectTransform>();
            if (itemRect != null)
            {
                itemRect.localScale = new Vector3(0.85f, 0.85f, 1f);
            }
            
            while (t < animDuration)
            {
                t += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(t / animDuration);
                // Плавная кривая для более естественной анимации
                float smoothProgress = Mathf.SmoothStep(0, 1, progress);
                
                // Fade in
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = Mathf.Lerp(0, 1, smoothProgress);
                }
                
                // Scale up
                if (itemRect != null)
                {
                    float scale = Mathf.Lerp(0.85f, 1f, smoothProgress);
                    itemRect.localScale = new Vector3(scale, scale, 1f);
                }
                
                yield return null;
            }
            
            // Убеждаемся что анимация завершена
            if (canvasGroup != null)
            {
                // Exact final values are set after the loop because the last frame's step may stop
                // just short of 1.
                canvasGroup.alpha = 1f;
            }
            
            if (itemRect != null)
            {
                itemRect.localScale = Vector3.one;
            }
        }
        
        /// <summary>
        /// Анимация удаления элемента сервера
        /// </summary>
        private IEnumerator AnimateServerItemRemove(GameObject item, System.Action onComplete)
        {
            // The reverse of the appear animation: 0.25 s of unscaled fade to 0 and scale to 0.85.
            // onComplete is invoked only after the loop ends, and that is where the caller
            // destroys the row.
            float animDuration = 0.25f;
            float t = 0;
            
            RectTransform itemRect = item.GetComponent<RectTransform>();
            CanvasGroup canvasGroup = item.GetComponent<CanvasGroup>();
            
            while (t < animDuration)
            {
                t += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(t / animDuration);
                // Плавная кривая для анимации исчезновения
                float smoothProgress = Mathf.SmoothStep(0, 1, progress);
                
                // Fade out
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = Mathf.Lerp(1, 0, smoothProgress);
                }
                
                // Scale down
                if (itemRect != null)
                {
                    float scale = Mathf.Lerp(1, 0.85f, smoothProgress);
                    itemRect.localScale = new Vector3(scale, scale, 1f);
                }
                
                yield return null;
            }
            
            onComplete?.Invoke();
        }
        
        /// <summary>
        /// Прокручивает список серверов на верх
        /// </summary>
        private void ScrollServersListToTop()
        {
            if (serversListContent == null) return;
            
            // Находим родительский ScrollRect
            ScrollRect scrollRect = serversListContent.GetComponentInParent<ScrollRect>();
            if (scrollRect != null)
            {
                // Устанавливаем позицию на верх (1 = верх, 0 = низ для vertical scroll)
                scrollRect.normalizedPosition = new Vector2(0, 1);
                Debug.Log("[Servers] 📜 Прокручиваем на вверх");
            }
        }
        
        /// <summary>
        /// Индекс карты из свойств комнаты (mapIndex, затем mid).
        /// </summary>
        private static int GetRoomMapIndexFromProps(ExitGames.Client.Photon.Hashtable props)
        {
            // Returns -1 for null properties. When GameManager exists, the reading is left
            // entirely to GameManager.ReadMapIndexFromRoomProps. Otherwise mapIndex is read first,
            // then mid is read if mapIndex does not yield a value of 0 or more.
            if (props == null)
                return -1;
            if (GameManager.instance != null)
                return GameManager.ReadMapIndexFromRoomProps(props);

            int mi = TryParseRoomPropInt(props.ContainsKey("mapIndex") ? props["mapIndex"] : null);
            if (mi < 0 && props.ContainsKey("mid"))
                mi = TryParseRoomPropInt(props["mid"]);
            return mi;
        }

        /// <summary>
        /// ✅ Имя карты в строке сервера: по индексу, затем по свойству map, иначе Unknown.
        /// </summary>
        private static string ResolveMapNameForServerList(RoomInfo room)
        {
            // The name is chosen in this order: the map list entry for a valid index, then the
            // trimmed "map" property, then GameManager's own resolution. After that comes
            // "Unknown" when there is no index, or a "Карта N" label for an index with no name.
            // For example, index 4 with no matching name gives "Карта 4".
            if (room?.CustomProperties == null)
                return "Unknown";

            int idx = GetRoomMapIndexFromProps(room.CustomProperties);

            if (idx >= 0 && GameManager.TryGetMapListEntry(idx, out string nameFromIndex, out _)
                && !string.IsNullOrEmpty(nameFromIndex))
                return nameFromIndex;

            string nameProp = room.CustomProperties.ContainsKey("map")
                ? room.CustomProperties["map"]?.ToString()?.Trim()
                : null;
            if (!string.IsNullOrEmpty(nameProp))
                return nameProp;

            if (GameManager.TryResolveMapFromRoomProps(room.CustomProperties, out int _, out string fallbackName)
                && !string.IsNullOrEmpty(fallbackName))
                return fallbackName;

            if (idx < 0)
                return "Unknown";

            return $"Карта {idx}";
        }

        /// <summary>Индекс карты для обложки в строке сервера.</summary>
        private static int ResolveMapIndexForServerList(RoomInfo room)
        {
            if (room?.CustomProperties == null)
                return -1;
            return GetRoomMapIndexFromProps(room.CustomProperties);
        }

        private static int TryParseRoomPropInt(object value)
        {
            // Boxed numeric values are converted directly. long, double and float are truncated by
            // the cast, so 2.9 becomes 2. Other values are parsed from their string form. Anything
            // unparsable, and null, returns -1, which callers treat as no index.
            if (value is int i) return i;
            if (value is byte b) return b;
            if (value is short s) return s;
            if (value is long l) return (int)l;
            if (value is double d) return (int)d;
            if (value is float f) return (int)f;
            if (value != null && int.TryParse(value.ToString(), out int parsedValue))
                return parsedValue;
            return -1;
        }
        
        /// <summary>
        /// Настраивает элемент списка серверов
        /// </summary>
        private void SetupServerListItem(GameObject itemGO, RoomInfo room)
        {
            // Получаем свойства комнаты
            string creatorNick = room.CustomProperties.ContainsKey("creator_nick") 
                ? room.CustomProperties["creator_nick"].ToString() 
                : "Unknown";
            // The creator and mode fall back to "Unknown" and "dm". An empty avatar URL means no
            // download is started.
            string creatorAvatarUrl = room.CustomProperties.ContainsKey("creator_avatar")
                ? room.CustomProperties["creator_avatar"].ToString()
                : "";
            string mapName = ResolveMapNameForServerList(room);
            string gameType = room.CustomProperties.ContainsKey("gm")
                ? room.CustomProperties["gm"].ToString()
                : "dm";

            // Child objects are found by these exact names. Any label that is missing in the
            // prefab is skipped rather than treated as an error.
            Text serverNameText = itemGO.transform.Find("ServerName")?.GetComponent<Text>();
            Text creatorText = itemGO.transform.Find("CreatorName")?.GetComponent<Text>();
            Image creatorAvatar = itemGO.transform.Find("CreatorAvatar")?.GetComponent<Image>();
            Text playersText = itemGO.transform.Find("PlayersCount")?.GetComponent<Text>();
            Text mapText = itemGO.transform.Find("MapName")?.GetComponent<Text>();
            Button joinButton = itemGO.GetComponent<Button>();
            
            if (serverNameText != null)
                serverNameText.text = room.Name;
            
            if (creatorText != null)
                creatorText.text = GameLocalization.Translate($"Создатель: {creatorNick}");
            
            // This text uses PlayerCount and MaxPlayers, which include bots, not the human counts
            // used for filtering.
            if (playersText != null)
                playersText.text = $"{room.PlayerCount}/{room.MaxPlayers}";
                
            if (mapText != null) {
                // The mode's display name comes from GameManager when it exists. Otherwise the raw
                // "gm" value is shown.
                string gameTypeDisplay = GameManager.instance != null ? GameManager.instance.GetDisplayNameForGameType(gameType) : gameType;
                mapText.text = gameTypeDisplay + " · " + mapName;
            }
            
            // Как отдельное поле, если в префабе есть и MapName, и GameTypeAndMap — не перезаписываем MapName на "Режим : карта".
            var gameMapLabel = itemGO.transform.Find("GameTypeAndMap")?.GetComponent<Text>();
            if (gameMapLabel != null) {
                string gameTypeDisplay = GameManager.instance != null ? GameManager.instance.GetDisplayNameForGameType(gameType) : gameType;
                gameMapLabel.text = gameTypeDisplay + " : " + mapName;
            }
            
            // Загружаем аватар создателя
            if (creatorAvatar != null && !string.IsNullOrEmpty(creatorAvatarUrl))
            {
                // The avatar loads asynchronously, so the row first appears without it.
                StartCoroutine(LoadAvatarForServerItem(creatorAvatarUrl, creatorAvatar));
            }

            if (joinButton != null)
            {
                // The listener captures this RoomInfo, so the join uses the room as it was when
                // the row was set up.
                joinButton.onClick.AddListener(() => OnJoinServerClicked(room));
            }
        }
        
        /// <summary>
        /// Загружает аватар для элемента списка серверов
        /// </summary>
        private IEnumerator LoadAvatarForServerItem(string avatarUrl, Image targetImage)
        {
            // Waits for UnifiedImageCache to deliver the texture, with an "avatar_" prefix.
            // targetImage is checked again afterwards because the row may have been destroyed
            // during the download. The sprite covers the whole texture with a centred pivot.
            if (string.IsNullOrEmpty(avatarUrl) || targetImage == null)
                yield break;
            
            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(avatarUrl, "avatar_", (tex) => texture = tex);
            
            if (texture != null && targetImage != null)
            {
                targetImage.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
        }
        
        /// <summary>
        /// Обработчик нажатия на сервер из списка
        /// </summary>
        private void OnJoinServerClicked(RoomInfo room)
        {
            // Uses the same join path as ServerRow rows, so both kinds of row behave the same.
            RequestJoinServerRoom(room);
        }

        /// <summary>
        /// Used by ServerRow UI; starts joining the server room.
        /// </summary>
        public void RequestJoinServerRoom(TallaFen.TS.Multiplayer.RoomInfo room)
        {
            // A null room is ignored. The join itself runs in JoinServerRoomCoroutine.
            if (room == null)
                return;

            StartCoroutine(JoinServerRoomCoroutine(room));
        }
        #endregion
    }
}
