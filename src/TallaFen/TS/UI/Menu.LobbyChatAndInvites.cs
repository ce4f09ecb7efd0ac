/*
 * Drives the lobby screen of the menu: it binds game-mode buttons to fill a map list, rebuilds
 * member cards, runs lobby chat and tracks invites sent and received. Mode buttons call
 * OnGameTypeLobbySelected, which rebuilds the map cards. Listeners on those cards write the chosen
 * map into shared fields that UpdateLobbyUI later shows in its labels. Invite cards created by
 * OnLobbyInviteSent are kept in invitedPlayersUI; UpdateLobbyUI skips them when it clears the
 * member list, and CancelLobbyInviteForPlayer removes them. Incoming chat payloads pass through
 * OnLobbyChatMessageReceived into AddLobbyChatMessage, which shares the displayed-message list and
 * its size cap with system messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Wires each game type's lobby button to a click handler that stores the mode and rebuilds
        /// the map list. It returns before any lookup when GameManager is missing or has no game
        /// types. Types without a buttonName are skipped with a warning. A type whose button cannot
        /// be found only logs an error, so the remaining types are still bound.
        /// </summary>
        void AttachGameTypeLobbyButtons(Transform searchRoot)
        {
            if (GameManager.instance == null || GameManager.instance.GameTypeList.Length == 0)
            {
                Debug.LogError("[Lobby] ❌ GameManager или GameTypeList не инициализированы!");
                return;
            }

            Debug.Log($"[Lobby] 🔍 Ищу кнопки режимов (всего режимов: {GameManager.instance.GameTypeList.Length})");

            // Поиск кнопок среди дочерних объектов панели лобби.
            var allButtons = lobbyPanelSelectMap.GetComponentsInChildren<Button>(true);
            Debug.Log($"[Lobby] 🔍 Найдено кнопок всего на Canvas: {allButtons.Length}");

            // Показать все доступные кнопки
            Debug.Log("[Lobby] 📋 Все доступные кнопки на Panel:");
            foreach (var btn in allButtons)
            {
                Debug.Log($"  - {btn.gameObject.name}");
            }

            foreach (var gameType in GameManager.instance.GameTypeList)
            {
                if (string.IsNullOrEmpty(gameType.buttonName))
                {
                    Debug.LogWarning($"[Lobby] ⚠️ Режим {gameType.GameTypeFullName} не имеет buttonName!");
                    continue;
                }

                // Ищем кнопку с суффиксом "_Lobby" (различаем от Play панели)
                string buttonNameWithSuffix = gameType.buttonName + "_Lobby";
                Debug.Log($"[Lobby] 🔎 Ищу режим {gameType.GameTypeFullName}: buttonName='{gameType.buttonName}' → ищу кнопку '{buttonNameWithSuffix}'");

                Button typeButton = null;
                // The first exact name match wins; if several buttons share the name, the later
                // ones stay unbound.
                foreach (var btn in allButtons)
                {
                    if (btn.gameObject.name == buttonNameWithSuffix)
                    {
                        typeButton = btn;
                        Debug.Log($"[Lobby] ✅ Найдена точная кнопка: {buttonNameWithSuffix}");
                        break;
                    }
                }

                // Запасной вариант: поиск по иерархии searchRoot
                if (typeButton == null && searchRoot != null)
                {
                    Transform found = searchRoot.Find(buttonNameWithSuffix);
                    if (found != null)
                    {
                        typeButton = found.GetComponent<Button>();
                        Debug.Log($"[Lobby] ✅ Найдена по иерархии: {buttonNameWithSuffix}");
                    }
                }

                // Runtime listeners are cleared before the new one is added. Calling this method
                // again therefore replaces the handler instead of stacking a second one that would
                // rebuild the map list twice per click.
                if (typeButton != null)
                {
                    // Удалить старые listeners
                    typeButton.onClick.RemoveAllListeners();

                    // ВАЖНО: Захватить gameType в локальную переменную для closure!
                    var capturedGameType = gameType;

                    // Добавить новый listener для лобби
                    typeButton.onClick.AddListener(() =>
                    {
                        // Сохранить выбранный режим
                        selectedLobbyGameMode = capturedGameType.GameTypeFullName;
                        selectedLobbyGameModeLoadName = capturedGameType.GameTypeLoadName;
                        OnGameTypeLobbySelected(capturedGameType);
                        Debug.Log($"[Lobby] ✅ Выбран режим: {capturedGameType.GameTypeFullName}");
                    });

                    Debug.Log($"[Lobby] ✓ Кнопка привязана успешно: {buttonNameWithSuffix} → {gameType.GameTypeFullName}");
                }
                else
                {
                    Debug.LogError($"[Lobby] ❌ Кнопка НЕ НАЙДЕНА для режима {gameType.GameTypeFullName} (ищу: {buttonNameWithSuffix})");
                }
            }
        }
        /// <summary>
        /// Makes gameType the lobby's current mode, updates its label and replaces every card in
        /// lobbyMapsListContent with one card per valid index in availableMapIndices. A missing
        /// list container or an unloadable prefab ends the method after the mode is stored. In the
        /// first case the map list is left as it was; in the second it is left emptied.
        /// </summary>
        void OnGameTypeLobbySelected(GameType gameType)
        {
            Debug.Log($"[Lobby] Выбран режим: {gameType.GameTypeFullName}");

            // Сохранить выбранный режим
            selectedLobbyGameMode = gameType.GameTypeFullName;
            selectedLobbyGameModeLoadName = gameType.GameTypeLoadName;

            // Обновить текст в Panel
            if (lobbySelectedModeText != null)
            {
                lobbySelectedModeText.text = gameType.GameTypeFullName;
            }
            else
            {
                Debug.LogWarning("[Lobby] ⚠️ lobbySelectedModeText не назначен!");
            }

            // ОЧИСТИТЬ ВСЕ КАРТЫ ИЗ ПРЕДЫДУЩЕГО РЕЖИМА!
            if (lobbyMapsListContent == null)
            {
                Debug.LogError($"[Lobby] ❌ lobbyMapsListContent не назначен в Inspector!");
                return;
            }

            // Destroy is deferred to the end of the frame, so the old cards still exist while the
            // new ones are added below. The previous selection toggle held in
            // currentSelectedLobbyMapToggle will afterwards compare equal to null through Unity's
            // overloaded equality.
            foreach (Transform child in lobbyMapsListContent)
                Destroy(child.gameObject);

            Debug.Log($"[Lobby] Загружаю карты для режима: {gameType.GameTypeFullName} (доступных: {gameType.availableMapIndices.Length})");

            // Загружаем префаб ОДИН раз и кэшируем
            if (cachedMapCardPrefab == null)
            {
                cachedMapCardPrefab = Resources.Load<GameObject>(mapCardPrefabPath);
                if (cachedMapCardPrefab == null)
                {
                    Debug.LogError($"[Lobby] ❌ Не удалось загрузить префаб карты: {mapCardPrefabPath}");
                    return;
                }
                Debug.Log($"[Lobby] ✓ Префаб карты загружен");
            }

            // Заполнить карты доступными для выбранного режима
            if (GameManager.instance != null && gameType.availableMapIndices.Length > 0)
            {
                int loadedCount = 0;
                foreach (int mapIndex in gameType.availableMapIndices)
                {
                    // Out-of-range indices are skipped without a log. With a MapList of length 3
                    // and indices {0, 5, 2}, two cards are built and the summary below reads 2/3.
                    if (mapIndex >= 0 && mapIndex < GameManager.instance.MapList.Length)
                    {
                        var map = GameManager.instance.MapList[mapIndex];
                        GameObject mapCard = Instantiate(cachedMapCardPrefab, lobbyMapsListContent);
                        loadedCount++;

                        MapSelectionCardView view = mapCard.GetComponent<MapSelectionCardView>();
                        // A card made from a prefab without the view component gets one added.
                        // ResolveMissingReferences runs for every card before its logo, name,
                        // button and toggle are read.
                        if (view == null)
                        {
                            view = mapCard.AddComponent<MapSelectionCardView>();
                        }
                        view.ResolveMissingReferences();

                        var logoImg = view.LogoImage;
                        if (logoImg != null && map.MapLoadImage != null)
                            logoImg.sprite = map.MapLoadImage;

                        var nameText = view.MapNameText;
                        if (nameText != null)
                            nameText.text = map.MapName;

                        // ── Настройка: Кнопка выбора ──
                        var selectBtn = view.SelectButton;
                        var selectedImage = view.SelectedToggle;

                        // Every card starts unselected, even the card for the map already named in
                        // selectedLobbyMapName.
                        if (selectedImage != null)
                            selectedImage.gameObject.SetActive(false);

                        if (selectBtn != null)
                        {
                            // Each card's listener captures its own map and its own toggle image,
                            // so a click acts on the card that was pressed.
                            var capturedMap = map;
                            selectBtn.onClick.AddListener(() =>
                            {
                                selectedLobbyMapName = capturedMap.MapName;

                                // Only one toggle is visible at a time: the previously shown one
                                // is hidden, and this card's is shown and remembered as the new
                                // current one.
                                if (currentSelectedLobbyMapToggle != null)
                                    currentSelectedLobbyMapToggle.gameObject.SetActive(false);

                                if (selectedImage != null)
                                    selectedImage.gameObject.SetActive(true);

                                currentSelectedLobbyMapToggle = selectedImage;

                                if (lobbySelectedMapText != null)
                                    lobbySelectedMapText.text = capturedMap.MapName;

                                Debug.Log($"[Lobby] ✓ Выбрана карта: {capturedMap.MapName}");
                            });

                            Debug.Log($"[Lobby] ✓ Карта загружена: {map.MapName}");
                        }
                        else
                        {
                            Debug.LogError($"[Lobby] ❌ Button 'btn_select_map' не найден для карты {map.MapName}");
                        }
                    }
                }
                // loadedCount counts every card created, including cards whose select button was
                // missing.
                Debug.Log($"[Lobby] Загружено карт: {loadedCount}/{gameType.availableMapIndices.Length}");
            }
            else
            {
                Debug.LogWarning($"[Lobby] ⚠️ GameManager или availableMapIndices пуст!");
            }
        }

        /// <summary>
        /// Reports whether cardObject is one of the invite cards tracked in invitedPlayersUI by
        /// scanning its values one by one; null gives false.
        /// </summary>
        bool IsInvitedLobbyMemberCard(GameObject cardObject)
        {
            if (cardObject == null) return false;
            foreach (var kvp in invitedPlayersUI)
            {
                if (kvp.Value == cardObject)
                    return true;
            }
            return false;
        }

        /// <summary>Отменить отправленное приглашение в лобби (только лидер).</summary>
        public void CancelLobbyInviteForPlayer(int targetUserId)
        {
            // Does nothing unless this client leads a lobby with an id, the target id is positive
            // and a server connection exists.
            if (!isLobbyLeader || string.IsNullOrEmpty(currentLobbyId) || targetUserId <= 0 || testServer == null)
                return;

            // The chat notice and the card removal happen only inside the callback and only on
            // success, so a failed cancel leaves the invite card in place.
            testServer.CancelLobbyInvites(currentLobbyId, new List<int> { targetUserId }, (bool cancelSuccess) =>
            {
                if (!cancelSuccess)
                {
                    Debug.LogError($"[LobbyInvite] ❌ Не удалось отменить приглашение для {targetUserId}");
                    return;
                }

                string leaderNick = ProfileManager.instance?.GetNickname() ?? "Лидер";
                // The name comes from lobbyMemberNames when present and non-empty, otherwise a
                // placeholder such as Player_42 for id 42.
                string targetNick = lobbyMemberNames.TryGetValue(targetUserId, out var tn) && !string.IsNullOrEmpty(tn)
                    ? tn
                    : $"Player_{targetUserId}";
                AddLobbyChatSystemMessage($"🚫 {leaderNick} отменил приглашение для {targetNick}");

                // Removing the entry makes IsInvitedLobbyMemberCard and the alpha choice in
                // UpdateLobbyUI stop treating this player as invited. The entry is removed even if
                // its card object was already destroyed.
                if (invitedPlayersUI.TryGetValue(targetUserId, out var cardGo))
                {
                    invitedPlayersUI.Remove(targetUserId);
                    if (cardGo != null)
                        Destroy(cardGo);
                }

                Debug.Log($"[LobbyInvite] ✅ Приглашение отменено для {targetUserId}");
            });
        }

        /// <summary>
        /// Rebuilds the lobby view from current state: the type label, one member card per id in
        /// lobbyMembers, the mode and map labels, button visibility and a status request. Invite
        /// cards survive the clear, so afterwards the list holds the rebuilt member cards plus any
        /// pending invite cards.
        /// </summary>
        void UpdateLobbyUI()
        {
            if (lobbyTypeText != null)
            {
                // Any type other than friends or private, including null, is shown as public.
                string typeDisplay = currentLobbyType switch
                {
                    "friends" => "👥 Для друзей",
                    "private" => "🔒 Приватное",
                    _ => "🌍 Публичное"
                };
                lobbyTypeText.text = typeDisplay;
            }

            if (lobbyMembersContent != null)
            {
                // Children are copied into a list first, so destruction runs over a fixed set
                // rather than over the live child enumeration.
                var cardsSnapshot = new List<Transform>();
                foreach (Transform child in lobbyMembersContent)
                    cardsSnapshot.Add(child);

                for (int i = 0; i < cardsSnapshot.Count; i++)
                {
                    if (cardsSnapshot[i] == null) continue;
                    // Invite cards are kept because invitedPlayersUI is their only record.
                    // Destroying them here would leave entries pointing at destroyed objects.
                    if (IsInvitedLobbyMemberCard(cardsSnapshot[i].gameObject)) continue;
                    Destroy(cardsSnapshot[i].gameObject);
                }
            }

            Debug.Log($"📊 [UPDATE LOBBY UI] Starting to build member UI. Total members: {lobbyMembers.Count}");
            Debug.Log($"📊 [UPDATE LOBBY UI] lobbyMemberNames dictionary content: {string.Join(", ", lobbyMemberNames.Select(kvp => $"{kvp.Key}:{kvp.Value}"))}");

            // Order in lobbyMembers matters: the member at index 0 is shown as leader, and every
            // other member as a regular one.
            for (int i = 0; i < lobbyMembers.Count; i++)
            {
                int memberId = lobbyMembers[i];

                if (lobbyMemberPrefab != null && lobbyMembersContent != null)
                {
                    GameObject memberObj = Instantiate(lobbyMemberPrefab, lobbyMembersContent);
                    LobbyMember lobbyMemberScript = memberObj.GetComponent<LobbyMember>();

                    if (lobbyMemberScript != null)
                    {
                        // Ids absent from lobbyMemberNames are shown as Unknown.
                        string nickname = lobbyMemberNames.ContainsKey(memberId) ? lobbyMemberNames[memberId] : "Unknown";
                        bool isLeader = (i == 0);
                        
                        Debug.Log($"🎭 [BUILD UI] Member {i}: ID={memberId}, nickname from dict='{nickname}', isLeader={isLeader}, dictHasKey={lobbyMemberNames.ContainsKey(memberId)}");
                        Debug.Log($"🎭 [BUILD UI] Calling Initialize({memberId}, '{nickname}', '', null, {isLeader})");
                        
                        // Если игрок приглашен УЖЕ сейчас - alpha=0.5. Иначе alpha=1 (уже в лобби)
                        bool isInvited = invitedPlayersUI.ContainsKey(memberId);
                        // A member who is also listed in invitedPlayersUI gets a half-transparent
                        // card flagged as invited; everyone else gets full opacity.
                        float cardAlpha = isInvited ? 0.5f : 1f;
                        lobbyMemberScript.Initialize(memberId, nickname, "", null, isLeader, cardAlpha, isInvited);
                        
                        Debug.Log($"🎭 [BUILD UI] Initialize completed for member {memberId}");
                    }
                    else
                    {
                        Debug.LogError($"❌ [BUILD UI] LobbyMember script not found on prefab for member {memberId}");
                    }
                }
                else
                {
                    Debug.LogError($"❌ [BUILD UI] lobbyMemberPrefab or lobbyMembersContent is NULL!");
                }
            }

            // Подписи режима и карты
            string gameModeDisplay = ResolveLobbyGameModeDisplayName(selectedLobbyGameMode);
            // An empty map selection shows a not-selected marker rather than a blank label. The
            // play-options labels and the lobby panel labels both get the same mode and map text.
            string mapNameDisplay = string.IsNullOrEmpty(selectedLobbyMapName) ? "❌ Не выбрана" : selectedLobbyMapName;
            if (playOptionsGameModeText != null)
                playOptionsGameModeText.text = gameModeDisplay;
            if (playOptionsMapText != null)
                playOptionsMapText.text = mapNameDisplay;

            if (lobbySelectedModeText != null)
                lobbySelectedModeText.text = gameModeDisplay;
            if (lobbySelectedMapText != null)
                lobbySelectedMapText.text = mapNameDisplay;

            if (playButton_Lobby != null)
            {
                // Only the leader sees the play button, while the play-options button is always
                // shown.
                playButton_Lobby.gameObject.SetActive(isLobbyLeader);
            }
            if (playOptionsButton_Lobby != null)
            {
                // Кнопка показывается всегда, независимо от isLobbyLeader.
                playOptionsButton_Lobby.gameObject.SetActive(true);
            }

            // Запрашиваем статусы для всех участников лобби (не только друзей, чтобы все видели offline статусы)
            if (PlayerStatusManager.Instance != null && lobbyMembers.Count > 0)
            {
                // Without a profile the current id is 0, so the filter only drops non-positive ids
                // and the request covers every positive member id. With a profile it also excludes
                // this player. Nothing is requested when no other member remains.
                int currentUserId = ProfileManager.instance?.userId ?? 0;
                var userIdsToCheck = lobbyMembers.Where(id => id > 0 && id != currentUserId).ToList();
                if (userIdsToCheck.Count > 0)
                {
                    PlayerStatusManager.Instance.RequestFriendsStatusUpdate(userIdsToCheck);
                }
            }

            Debug.Log($"📊 Лобби UI обновлено: {lobbyMembers.Count} участников, Лидер: {isLobbyLeader}, Режим: {gameModeDisplay}, Карта: {mapNameDisplay}");
        }

        /// <summary>
        /// Sends the trimmed input as a lobby chat message. This method does not add the message to
        /// the chat view itself.
        /// </summary>
        void OnLobbyChatSendClicked()
        {
            // _lobbyChatSending blocks a second send while one is in flight, for example from a
            // double click. The callback clears it on both success and failure.
            if (_lobbyChatSending)
                return;

            if (lobbyChatInputField == null || lobbyChatMessagesContent == null)
            {
                Debug.LogWarning("⚠️ Чат не инициализирован");
                return;
            }

            // Trimming means input made only of spaces becomes empty and is rejected.
            string message = lobbyChatInputField.text.Trim();
            if (string.IsNullOrEmpty(message))
            {
                Debug.Log("📝 Сообщение пусто");
                return;
            }

            // The sender name comes from SessionManager but falls back to Unknown whenever
            // ProfileManager is missing, even if a session name exists.
            string playerName = ProfileManager.instance != null ? (SessionManager.PlayerName ?? "Unknown") : "Unknown";

            // Синхронизация в лобби
            if (testServer != null)
            {
                _lobbyChatSending = true;
                testServer.SendLobbyMessage(message, playerName, (success) =>
                {
                    _lobbyChatSending = false;
                    if (success)
                    {
                        // The input is cleared only after the server confirms, so a failed send
                        // keeps the text for another try.
                        lobbyChatInputField.text = "";
                        Debug.Log($"✅ Сообщение отправлено: {message}");
                    }
                    else
                    {
                        Debug.LogError("❌ Ошибка отправки сообщения");
                    }
                });
            }
            else
            {
                Debug.LogError("❌ UdpGameTransport не инициализирован");
            }
        }

        /// <summary>
        /// Appends one player message unless the same user, timestamp and text were seen recently.
        /// It then drops the oldest message once the count passes MAX_CHAT_MESSAGES and scrolls to
        /// the bottom.
        /// </summary>
        public void AddLobbyChatMessage(int userId, string nickname, string messageText, string timestamp)
        {
            if (lobbyChatMessagesContent == null || lobbyChatMessagePrefab == null)
            {
                Debug.LogWarning("⚠️ Чат не готов для добавления сообщения");
                return;
            }

            // For example, user 7 sending hi at timestamp T gives the key 7|T|hi. Add returning
            // false means that key is already stored, so a repeat delivery of the payload is
            // dropped.
            string dedupeKey = $"{userId}|{timestamp}|{messageText}";
            if (!_recentLobbyChatKeys.Add(dedupeKey))
                return;
            // Once more than 100 keys are stored the whole set is emptied, including the key just
            // added, so duplicates are only caught within that window.
            if (_recentLobbyChatKeys.Count > 100)
                _recentLobbyChatKeys.Clear();

            // Создать сообщение
            GameObject messageObj = Instantiate(lobbyChatMessagePrefab, lobbyChatMessagesContent);

            // Text_chat_mesage — Text на корне префаба (не у ребёнка тени)
            var messageText_component = messageObj.GetComponent<Text>();
            // The Text on the prefab root is preferred, and a child Text is used only when the
            // root has none. A prefab with neither is still added to the list, without text.
            if (messageText_component == null)
                messageText_component = messageObj.GetComponentInChildren<Text>();
            if (messageText_component != null)
            {
                // The nickname is shown in bold through rich-text tags.
                messageText_component.text = $"<b>{nickname}:</b> {messageText}";
                Debug.Log($"💬 Сообщение в чате: {nickname}: {messageText}");
            }

            displayedChatMessages.Add(messageObj);

            // Удаляем старые сообщения если их слишком много
            if (displayedChatMessages.Count > MAX_CHAT_MESSAGES)
            {
                // One oldest message is removed per add, so the list stays at MAX_CHAT_MESSAGES as
                // long as it started within it. System and player messages share this cap.
                GameObject oldMsg = displayedChatMessages[0];
                displayedChatMessages.RemoveAt(0);
                Destroy(oldMsg);
            }

            // Прокрутить вниз
            if (lobbyChatScrollRect != null)
            {
                // Canvas layout is forced to update first so the new message's height counts
                // before the scroll position is set to 0, which is the bottom.
                Canvas.ForceUpdateCanvases();
                lobbyChatScrollRect.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// Adds a gold-colored line prefixed with the local time as HH:mm:ss. Unlike player
        /// messages, it has no duplicate check.
        /// </summary>
        public void AddLobbyChatSystemMessage(string messageText)
        {
            if (lobbyChatMessagesContent == null || lobbyChatMessagePrefab == null)
            {
                Debug.LogWarning("⚠️ Чат не готов для добавления системного сообщения");
                return;
            }

            GameObject messageObj = Instantiate(lobbyChatMessagePrefab, lobbyChatMessagesContent);
            var messageText_component = messageObj.GetComponent<Text>();
            if (messageText_component == null)
                messageText_component = messageObj.GetComponentInChildren<Text>();
            if (messageText_component != null)
            {
                var timestamp = DateTime.Now.ToString("HH:mm:ss");
                messageText_component.text = $"<color=#FFD700>[{timestamp}] {messageText}</color>";
                Debug.Log($"🎫 СИСТЕМНОЕ СООБЩЕНИЕ: {messageText}");
            }

            displayedChatMessages.Add(messageObj);

            // Удаляем старые сообщения если их слишком много
            if (displayedChatMessages.Count > MAX_CHAT_MESSAGES)
            {
                GameObject oldMsg = displayedChatMessages[0];
                displayedChatMessages.RemoveAt(0);
                Destroy(oldMsg);
            }

            // Прокрутить вниз
            if (lobbyChatScrollRect != null)
            {
                Canvas.ForceUpdateCanvases();
                lobbyChatScrollRect.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// Destroys every shown message and also empties the duplicate keys, so a message received
        /// earlier can be shown again.
        /// </summary>
        public void ClearLobbyChat()
        {
            foreach (GameObject msg in displayedChatMessages)
            {
                Destroy(msg);
            }
            displayedChatMessages.Clear();
            _recentLobbyChatKeys.Clear();
            Debug.Log("🗑️ Чат лобби очищен");
        }

        /// <summary>
        /// Turns a chat payload into a displayed message, and ignores payloads with an empty text.
        /// When the sender id is known, the nickname in lobbyMemberNames wins over the one in the
        /// payload. Any exception is logged and the message is dropped.
        /// </summary>
        void OnLobbyChatMessageReceived(JObject data)
        {
            try
            {
                if (data == null)
                {
                    Debug.LogWarning("⚠️ Получено пустое сообщение чата");
                    return;
                }

                // If reading userId as an int gives 0 while the token exists, its text is parsed
                // as a fallback. An id that stays 0 skips the roster lookup.
                int userId = data["userId"]?.Value<int>() ?? 0;
                if (userId == 0 && data["userId"] != null && int.TryParse(data["userId"].ToString(), out int parsedUserId))
                    userId = parsedUserId;

                string nickname = data["nickname"]?.ToString() ?? "Unknown";
                if (userId > 0 && lobbyMemberNames.TryGetValue(userId, out string roster) && !string.IsNullOrEmpty(roster))
                    nickname = roster;
                string messageText = data["message"]?.ToString() ?? "";
                // A missing timestamp becomes the local time in round-trip format, which also
                // gives a different duplicate key on each delivery.
                string timestamp = data["timestamp"]?.ToString() ?? DateTime.Now.ToString("o");

                if (!string.IsNullOrEmpty(messageText))
                {
                    AddLobbyChatMessage(userId, nickname, messageText, timestamp);
                }
                else
                {
                    Debug.LogWarning("⚠️ Текст сообщения пуст");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"❌ Ошибка обработки сообщения чата: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores the sender and lobby of an incoming invite in the current-invite fields, then
        /// passes the nickname and avatar URL to ShowLobbyInviteDialog. Only one invite is held:
        /// each call overwrites the fields, so with several invites the last one processed is the
        /// one stored.
        /// </summary>
        void OnLobbyInviteReceived(JObject data)
        {
            try
            {
                Debug.Log($"📝 [LobbyInvite] Raw data: {data}");
                
                // Missing fields fall back to 0, Unknown or empty strings.
                int fromUserId = data["fromUserId"]?.Value<int>() ?? 0;
                string nickname = data["fromNickname"]?.ToString() ?? "Unknown";
                string avatarUrl = data["fromAvatarUrl"]?.ToString() ?? "";
                string lobbyId = data["lobbyId"]?.ToString() ?? "";

                // Сохранить информацию о приглашении
                currentInviteLobbyId = lobbyId;
                currentInviteFromUserId = fromUserId;
                currentInviteFromNickname = nickname;

                // Показать диалог приглашения
                ShowLobbyInviteDialog(nickname, avatarUrl);

                Debug.Log($"🎫 [LobbyInvite] Получено приглашение в лобби от {nickname}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"❌ [LobbyInvite] Ошибка обработки приглашения: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Replays each entry of an invites array through OnLobbyInviteReceived, in array order. A
        /// missing or non-array field does nothing.
        /// </summary>
        void OnPendingLobbyInvitesReceived(JObject data)
        {
            try
            {
                var invites = data["invites"];
                if (invites != null && invites.Type == JTokenType.Array)
                {
                    foreach (var invite in invites)
                    {
                        // An element that is not a JSON object fails the cast and ends the loop
                        // through the catch below, so later invites in the array are not
                        // processed.
                        OnLobbyInviteReceived((JObject)invite);
                    }
                    Debug.Log($"🎫 Обработаны ожидающие приглашения: {((JArray)invites).Count} шт");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"❌ Ошибка обработки ожидающих приглашений: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles confirmation that this client sent an invite by adding a half-transparent
        /// invited card for the target to the member list. A target id of 0 is ignored, and so is a
        /// target that already has a card, so repeated confirmations for the same player create
        /// only one card.
        /// </summary>
        void OnLobbyInviteSent(JObject data)
        {
            try
            {
                Debug.Log($"📤 [LobbyInvite] OnLobbyInviteSent called with data: {data}");
                
                int targetUserId = data["targetUserId"]?.Value<int>() ?? 0;
                string targetNickname = data["targetNickname"]?.ToString() ?? "";
                // An empty nickname becomes a placeholder such as Player 12 for id 12.
                if (string.IsNullOrEmpty(targetNickname))
                    targetNickname = $"Player {targetUserId}";
                string targetAvatarUrl = data["targetAvatarUrl"]?.ToString() ?? "";
                bool isOnline = false;
                // isOnline defaults to false when it is absent or JSON null, and it is only
                // logged.
                if (data["isOnline"] != null && data["isOnline"].Type != JTokenType.Null)
                    isOnline = data["isOnline"].Value<bool>();

                Debug.Log($"📤 [LobbyInvite] Target user: {targetUserId}, nickname: {targetNickname}, Online: {isOnline}");

                if (targetUserId == 0)
                {
                    Debug.LogError($"❌ [LobbyInvite] Invalid targetUserId in OnLobbyInviteSent!");
                    return;
                }

                // If card already exists, skip
                if (invitedPlayersUI.ContainsKey(targetUserId))
                {
                    Debug.Log($"📤 [LobbyInvite] Card already exists for user {targetUserId}, skipping");
                    return;
                }

                Debug.Log($"📤 [LobbyInvite] Creating invited player card for {targetNickname} (ID:{targetUserId}) with 50% alpha on sender's screen");

                // Create card for invited player on sender's screen with lower alpha
                if (lobbyMembersContent != null && lobbyMemberPrefab != null)
                {
                    Debug.Log($"✅ [LobbyInvite] Containers ready, creating card...");
                    GameObject invitedPlayerObj = Instantiate(lobbyMemberPrefab, lobbyMembersContent);
                    LobbyMember lobbyMemberScript = invitedPlayerObj.GetComponent<LobbyMember>();

                    if (lobbyMemberScript != null)
                    {
                        // Initialize with low alpha as an invited card
                        Debug.Log($"📤 [LobbyInvite] Initialize with nickname: '{targetNickname}'");
                        lobbyMemberScript.Initialize(targetUserId, targetNickname, "", null, false, 0.5f, true);

                        // Load avatar asynchronously
                        if (!string.IsNullOrEmpty(targetAvatarUrl))
                        {
                            Debug.Log($"📤 [LobbyInvite] Loading avatar for {targetNickname}: {targetAvatarUrl}");
                            // The avatar loads in a coroutine on this Menu, so the card first
                            // appears without it.
                            StartCoroutine(LoadInvitedPlayerAvatarCoroutine(targetUserId, targetAvatarUrl, lobbyMemberScript));
                        }
                        else
                        {
                            Debug.Log($"📤 [LobbyInvite] No avatar URL provided for {targetNickname}");
                        }

                        // Store in invited UI so it doesn't disappear on next lobby update
                        invitedPlayersUI[targetUserId] = invitedPlayerObj;
                        lobbyMemberNames[targetUserId] = targetNickname;

                        Debug.Log($"✅ [LobbyInvite] Successfully created invited player card for {targetNickname} (ID:{targetUserId}, alpha=0.5)");
                    }
                    else
                    {
                        Debug.LogError($"❌ [LobbyInvite] LobbyMember script not found!");
                        // When the root has no LobbyMember, a child one is used and registered the
                        // same way. With none at all, the card stays in the list untracked, so the
                        // next UpdateLobbyUI destroys it.
                        var fallbackMember = invitedPlayerObj.GetComponentInChildren<LobbyMember>();
                        if (fallbackMember != null)
                        {
                            fallbackMember.Initialize(targetUserId, targetNickname, "", null, false, 0.5f, false);
                            invitedPlayersUI[targetUserId] = invitedPlayerObj;
                            lobbyMemberNames[targetUserId] = targetNickname;
                            if (!string.IsNullOrEmpty(targetAvatarUrl))
                            {
                                StartCoroutine(LoadInvitedPlayerAvatarCoroutine(targetUserId, targetAvatarUrl, fallbackMember));
                            }
                        }
                    }
                }
                else
                {
                    Debug.LogError($"❌ [LobbyInvite] Cannot create card - containers not ready!");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"❌ [LobbyInvite] Error in OnLobbyInviteSent: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
