/*
 * Builds the in-game scoreboard cards and runs the match chat. For the scoreboard, a template card
 * is cloned into a team container for each player and filled from Photon custom properties, with
 * MultiplayerPlayer getters as a fallback. Players are ordered by score, then score stamp, then
 * ID. Reset methods zero player stats and set _scoreboardDirty so the next show rebuilds the
 * board. For chat, PC keys open, send and close the input panel, and sends go out as NetworkView
 * RPCs for the active channel. Every incoming line passes through AddChatMessageInternal, which
 * writes the visible rows, keeps the capped chatHistory list and forwards global lines to a
 * registered end-game panel.
 */
using System.Collections.Generic;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.Gameplay;
using TallaFen.TS.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using ExitGames.Client.Photon;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Главный контроллер UI внутриигрового пользовательского интерфейса
    /// Управляет чатом, меню паузы, статистикой и отображением сообщений
    /// </summary>
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>
        /// Спавнить карточку игрока в таблице очков (клонирование)
        /// </summary>
        private void SpawnPlayerCardInScoreboard(MultiplayerPlayer player, MultiplayerTeams.Team team, GameObject originalCard)
        {
            // Выбираем контейнер в зависимости от команды
            Transform targetContainer = team == MultiplayerTeams.Team.blue ? TDMScoreBoard_CT_Container : TDMScoreBoard_T_Container;
            
            // A missing team container only logs a warning, and no card is created for this
            // player.
            if(targetContainer == null)
            {
                Debug.LogWarning($"[InGameUI] Контейнер для команды {team} не привязан!");
                return;
            }
            
            // originalCard is the template, and the clone copies its whole hierarchy into the
            // target container.
            if(originalCard == null)
            {
                Debug.LogWarning($"[InGameUI] Оригинальная карточка для команды {team} равна null!");
                return;
            }
            
            Debug.Log($"[InGameUI] 🎴 Клонирую карточку {originalCard.name} для {player.NickName}");
            
            // Клонируем карточку
            GameObject playerCard = Instantiate(originalCard, targetContainer);
            // The name is built from the nickname, so a null NickName gives the name "Card_".
            playerCard.name = $"Card_{player.NickName}";
            // The clone is activated explicitly, so an inactive template still gives a visible
            // card.
            playerCard.SetActive(true);
            
            Debug.Log($"[InGameUI] ✓ Карточка клонирована и активирована: {playerCard.name}");
            
            // Конфигурируем карточку игрока (установка данных)
            EndGamePlayerCard cardScript = playerCard.GetComponent<EndGamePlayerCard>();
            if(cardScript != null)
            {
                // Получаем данные из Photon Player
                string nick = player.NickName ?? "Unknown";
                // These defaults are passed to SetupCard when a custom property is missing or
                // CustomProperties is null.
                string clanName = "";
                string avatarUrl = "";
                int kills = 0;
                int deaths = 0;
                int assists = 0;
                int userId = 0;
                
                // Получаем кастомные свойства из Photon Player
                if(player.CustomProperties != null)
                {
                    // Дополняем или переопределяем данные из Photon свойств
                    if(player.CustomProperties.ContainsKey("kills"))
                    {
                        // The stored value is converted to text and then parsed, so any value
                        // whose text is an integer is accepted. A value that fails to parse leaves
                        // the count at 0.
                        if(int.TryParse(player.CustomProperties["kills"].ToString(), out int killsValue))
                            kills = killsValue;
                    }
                    
                    if(player.CustomProperties.ContainsKey("deaths"))
                    {
                        if(int.TryParse(player.CustomProperties["deaths"].ToString(), out int deathsValue))
                            deaths = deathsValue;
                    }
                    if(player.CustomProperties.ContainsKey("assists"))
                    {
                        if(int.TryParse(player.CustomProperties["assists"].ToString(), out int assistsValue))
                            assists = assistsValue;
                    }

                    // Clan tag, avatar URL and user ID are read only when CustomProperties is
                    // non-null, otherwise they stay empty or 0.
                    clanName = GetClanTagFromPhotonPlayer(player);
                    avatarUrl = GetAvatarUrlFromPhotonPlayer(player);
                    userId = GetUserIdFromPhotonPlayer(player);
                }
                
                // Использовать данные из MultiplayerPlayer если Photon свойства пусты
                if(kills == 0 && player.GetKills() > 0)
                    kills = player.GetKills();
                // The getter fallback replaces a count only when the property gave 0. For example,
                // a "deaths" property of 0 with GetDeaths() returning 4 shows 4, while a property
                // of 2 shows 2 whatever the getter returns.
                if(deaths == 0 && player.GetDeaths() > 0)
                    deaths = player.GetDeaths();
                if (assists == 0 && player.GetAssists() > 0)
                    assists = player.GetAssists();

                // Устанавливаем данные в карточку
                cardScript.SetupCard(
                    nickname: nick,
                    clanTag: clanName,
                    avatarUrl: avatarUrl,
                    userId: userId,
                    kills: kills,
                    deaths: deaths,
                    assists: assists,
                    team: team
                );
                // Binding the player lets RefreshScoreboardContainerPings update this card later
                // through RefreshScoreboardExtrasFromBinding without rebuilding it.
                cardScript.BindPhotonPlayer(player);
                cardScript.ApplyScoreboardExtras(player);

                // The avatar coroutine starts only for a positive user ID, and it runs on this
                // component rather than on the card.
                if (userId > 0)
                    StartCoroutine(AvatarFlow(userId, cardScript, player));

                // Дополнительно загружаем аватар если он есть
                Image avatarImage = cardScript.GetAvatarImage();
                // The URL-based load is separate from AvatarFlow, so a card with both a user ID
                // and a URL starts both loads.
                if(!string.IsNullOrEmpty(avatarUrl) && avatarImage != null && instance != null)
                {
                    instance.LoadAvatarForScoreboard(avatarUrl, avatarImage, player);
                }
            }
            else
            {
                // The clone stays in the container without data when the component is missing.
                Debug.LogWarning($"[InGameUI] ❌ Карточка игрока не содержит компонент EndGamePlayerCard! Объект: {playerCard.name}");
            }
        }

        // Сортировка таблицы: по очкам, затем по метке времени очков, затем по ID игрока.
        private static List<MultiplayerPlayer> SortScoreboardPlayers(IEnumerable<MultiplayerPlayer> players)
        {
            // A null sequence gives an empty list, and null entries are dropped before sorting.
            List<MultiplayerPlayer> list = new List<MultiplayerPlayer>();
            if (players == null)
                return list;
            foreach (MultiplayerPlayer player in players)
            {
                if (player != null)
                    list.Add(player);
            }
            // List.Sort is not stable, but the final ID comparison breaks ties, so the order is
            // fixed as long as IDs differ.
            list.Sort(CompareScoreboardPlayers);
            return list;
        }

        /// <summary>
        /// Orders nulls last and puts higher scores first. For example, with scoreA 10 and scoreB
        /// 8, scoreB.CompareTo(scoreA) is -1, so a comes first.
        /// </summary>
        private static int CompareScoreboardPlayers(MultiplayerPlayer a, MultiplayerPlayer b)
        {
            if (a == null && b == null)
                return 0;
            if (a == null)
                return 1;
            if (b == null)
                return -1;

            int scoreA = ScoreboardPlayerStats.GetScoreByRules(a);
            int scoreB = ScoreboardPlayerStats.GetScoreByRules(b);
            if (scoreA != scoreB)
                return scoreB.CompareTo(scoreA);

            double stampA = ScoreboardPlayerStats.GetScoreStamp(a);
            double stampB = ScoreboardPlayerStats.GetScoreStamp(b);
            // Both stamps are cast to float and compared with Mathf.Approximately, so stamps that
            // are nearly equal count as a tie and fall through to the ID check. Otherwise the
            // larger stamp comes first.
            if (!Mathf.Approximately((float)stampA, (float)stampB))
                return stampB.CompareTo(stampA);

            // Arguments are reversed, so the higher ID comes first. For example, IDs 3 and 7 put
            // player 7 above player 3.
            return b.ID.CompareTo(a.ID);
        }

        /// <summary>Только пинг в уже созданных карточках — без ClearScoreboard и без полного перестроения списка.</summary>
        public void RefreshTDMScoreboardPingsOnly()
        {
            RefreshScoreboardContainerPings(TDMScoreBoard_CT_Container);
            RefreshScoreboardContainerPings(TDMScoreBoard_T_Container);
        }

        private static void RefreshScoreboardContainerPings(Transform container)
        {
            if (container == null)
                return;
            // The loop starts at index 1, so the first child of each container is never refreshed.
            // Children without EndGamePlayerCard are skipped by the null-conditional call.
            for (int i = 1; i < container.childCount; i++)
            {
                EndGamePlayerCard card = container.GetChild(i).GetComponent<EndGamePlayerCard>();
                card?.RefreshScoreboardExtrasFromBinding();
            }
        }

        /// <summary>Пометить таблицу как изменившуюся (чтобы при показе перерисовать).</summary>
        public void MarkScoreboardDirty()
        {
            // ShowTDMScoreBoardRemake reads and clears this flag to decide whether to rebuild
            // while the board is already visible.
            _scoreboardDirty = true;
        }

        /// <summary>Сброс статистики матча в режиме бомбы (вызывается при старте нового матча).</summary>
        public void ResetBombMatchScoreboard()
        {
            // Stats are zeroed for every non-null player in the network list, not only for the
            // local player.
            MultiplayerPlayer[] players = MultiplayerNetwork.playerList;
            if (players == null) return;
            foreach (MultiplayerPlayer p in players)
            {
                if (p == null) continue;
                p.SetKills(0);
                p.SetDeaths(0);
                p.SetScore(0);
                // Sets the listed properties to 0, including the bomb-mode counters bmPlants and
                // mvpCount, which the 2027 reset below leaves alone.
                p.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    { "assists", 0 },
                    { "bmPlants", 0 },
                    { "mvpCount", 0 },
                    { "scoreStamp", 0 },
                    { "scoreLv", 0 }
                });
            }
            // The board is rebuilt at once only if it exists. Otherwise the dirty flag makes the
            // next show rebuild it.
            _scoreboardDirty = true;
            if (TDMScoreBoard_Remake != null)
                UpdateTDMScoreBoardRemake();
        }

        /// <summary>
        /// Показать таблицу очков (доска со счетом) в режиме TDM 
        /// TDM-таблица (При первом показе происходит обновление).
        /// </summary>
        public void ShowTDMScoreBoardRemake()
        {
            if (TDMScoreBoard_Remake != null)
            {
                // showing is true only when the board was hidden before this call. Calling show
                // again on a visible, clean board skips the rebuild.
                bool showing = !TDMScoreBoard_Remake.activeSelf;
                TDMScoreBoard_Remake.SetActive(true);
                // Layering is applied after activation so the board draws above the on-screen
                // controls.
                EnsureTDMScoreboardAboveControls();
                if (showing || _scoreboardDirty)
                {
                    _scoreboardDirty = false;
                    UpdateTDMScoreBoardRemake();
                }

                // Tells the controls bridge that the scoreboard is open so it can adjust the
                // controls. HideTDMScoreBoardRemake sends the matching close call.
                ControlsSceneUIBridge.Instance?.RefreshControlsForScoreboard(scoreboardOpen: true);
            }
        }

        /// <summary>
        /// Обнулить MultiplayerPlayer и вложенный PlayerStats (счёт 2027 на следующий раунд).
        /// </summary>
        public void ResetNew2027MatchScoreboard()
        {
            // The local player's object comes from TagObject. If TagObject is not a GameObject,
            // the cast gives null and the nested PlayerStats reset is skipped.
            GameObject localPlayerObject = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
            if(localPlayerObject != null)
            {
                var statsNestedReset = localPlayerObject.GetComponent<PlayerStats>();
                if(statsNestedReset != null)
                    statsNestedReset.ResetNew2027MatchStats();
            }
            MultiplayerPlayer[] playersScoreReset = MultiplayerNetwork.playerList;
            if (playersScoreReset == null) return;
            foreach (MultiplayerPlayer p in playersScoreReset)
            {
                if (p == null) continue;
                p.SetKills(0);
                p.SetDeaths(0);
                p.SetScore(0);
                // Only assists, scoreStamp and scoreLv are overwritten here. Here scoreStamp is
                // written as a double, while the bomb reset writes it as an int.
                p.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    { "assists", 0 },
                    { "scoreStamp", 0.0 },
                    { "scoreLv", 0 }
                });
            }

            _scoreboardDirty = true;
            MarkScoreboardDirty();
            if (TDMScoreBoard_Remake != null)
                UpdateTDMScoreBoardRemake();
        }

        /// <summary>Скрыть таблицу очков (TDM-ремейк).</summary>
        public void HideTDMScoreBoardRemake()
        {
            // While the board is pinned to the end-game screen, hide requests are ignored
            // entirely, and the controls bridge is not told to close either.
            if (_scoreboardPinnedToEndGame)
                return;
            if (TDMScoreBoard_Remake != null)
                TDMScoreBoard_Remake.SetActive(false);
            ControlsSceneUIBridge.Instance?.RefreshControlsForScoreboard(scoreboardOpen: false);
        }

        #region Методы чата
        /// <summary>
        /// Обработка действий чата на ПК: T — открыть, Enter — отправить, «Назад» — закрыть.
        /// </summary>
        void ChatActionHandler()
        {
            // Keyboard chat handling runs only in PC mode and does nothing until
            // PlayerInputManager exists.
            if (PlayerInputManager.instance == null || !PlayerInputManager.instance.IsUsingPCMode())
                return;

            // Открыть панель чата (T)
            if (PlayerInputManager.PcKeyDown(KeyCode.T) && ChatInputPanel != null && !ChatInputPanel.activeSelf)
            {
                // T opens the input only when the panel exists and is currently closed.
                OpenChatInput();
            }
            // Отправить сообщение (Enter)
            bool chatSend = PlayerInputManager.PcKeyDown(KeyCode.Return);
            // Enter acts only while typing and with the panel open. Empty text just closes the
            // panel. Whitespace-only text gets past this length check, but DispatchChatMessage
            // trims it to empty and sends nothing, and the panel still closes.
            if (chatSend && WasTyping && ChatInputField != null && ChatInputPanel.activeSelf)
            {
                if (ChatInputField.text.Length < 1)
                {
                    CloseChatPanel();
                    return;
                }
                DispatchChatMessage(ChatInputField.text);
                CloseChatPanel();
            }
            // The back action closes the panel without sending, and CloseChatPanel clears the
            // typed text.
            bool chatCancel = PlayerInputManager.BackPressedThisFrame;
            if (chatCancel && WasTyping && ChatInputPanel != null && ChatInputPanel.activeSelf)
            {
                CloseChatPanel();
            }
        }

        /// <summary>
        /// Close the chat panel.
        /// </summary>
        void CloseChatPanel()
        {
            // Undoes what OpenChatInput set: it unfreezes controls, restores mobile buttons when
            // the local player is combat-ready, hides the cursor and relocks it unless a pause or
            // spawn menu needs it.
            PlayerStatusManager.Instance?.PlayUiClick(false);
            HideChatPanelAnimated();
            if (ChatInputField != null)
            {
                ChatInputField.text = "";
            }
            WasTyping = false;
            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.FreezePlayerControls = false;
            }
            if ((Application.isMobilePlatform || (PlayerInputManager.instance != null && PlayerInputManager.instance.testMobileUI)) && IsLocalPlayerCombatReady())
            {
                SetMobileButtonsActive(true);
            }
            Cursor.visible = false;
            if (!Paused && !DMSpawnMenu.activeInHierarchy && !TDMSpawnMenu.activeInHierarchy)
            {
                GameManager.instance.SetCursorLock(true);
            }
            // Pause input is ignored until the key is released and for 0.15 s of unscaled time,
            // which is unaffected by timeScale. This keeps the press that closed the chat from
            // also reaching pause handling.
            ignorePauseInputUntilRelease = true;
            pauseInputBlockedUntilTime = Time.unscaledTime + 0.15f;
            // The canvas layer stack and the controls bridge are returned to their chat-closed
            // state last.
            ApplyCanvasLayerStack(false);
            ControlsSceneUIBridge.Instance?.RefreshControlsForChat(chatOpen: false);
        }

        /// <summary>
        /// Sets the typing state and freezes or unfreezes player controls. Toggle true unlocks the
        /// cursor and focuses ChatInputfield, and false relocks the cursor and clears the field. It
        /// does not show or hide any panel.
        /// </summary>
        public void EnableChatInputfield(bool Toggle)
        {
            WasTyping = Toggle;
            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.FreezePlayerControls = Toggle;
            }

            // Unlike OpenChatInput and CloseChatPanel, this path null-checks both spawn menus
            // before reading their state.
            bool isSpawnMenuOpen = (DMSpawnMenu != null && DMSpawnMenu.activeInHierarchy)
                || (TDMSpawnMenu != null && TDMSpawnMenu.activeInHierarchy);

            // The cursor lock is left alone while paused or while a spawn menu is open, since
            // those screens need a free cursor.
            if (!Paused && !isSpawnMenuOpen && GameManager.instance != null)
            {
                GameManager.instance.SetCursorLock(!Toggle);
            }

            // With no input field, the typing flag, control freeze and cursor changes still apply,
            // and only the field update is skipped.
            if (ChatInputfield == null)
            {
                return;
            }

            if (Toggle)
            {
                ChatInputfield.ActivateInputField();
            }
            else
            {
                ChatInputfield.text = "";
            }
        }

        /// <summary>
        /// Открыть панель ввода чата и активировать поле ввода
        /// </summary>
        public void OpenChatInput()
        {
            // Nothing happens without ChatInputPanel. Otherwise the text is cleared and focused,
            // both history views are refreshed, typing is marked and player controls are frozen.
            if (ChatInputPanel != null)
            {
                PlayerStatusManager.Instance?.PlayUiClick(false);
                ReinforceDeathHudChatVisible();
                ShowChatPanelAnimated();
                if (ChatInputField != null)
                {
                    ChatInputField.text = "";
                    ChatInputField.ActivateInputField();
                }
                // The history views are rebuilt every time the panel opens, so the open panel
                // reflects chatHistory at that moment.
                UpdateFullChatHistory();
                RefreshChatRowsRealtime();
                WasTyping = true;
                ApplyCanvasLayerStack(true);
                ControlsSceneUIBridge.Instance?.RefreshControlsForChat(chatOpen: true);
                ControlsSceneUIBridge.Instance?.RefreshControlsInputBlock();
                if (PlayerInputManager.instance != null)
                {
                    PlayerInputManager.instance.FreezePlayerControls = true;
                }
                // Mobile buttons are hidden only when the local player is combat-ready, mirroring
                // the restore in CloseChatPanel.
                if ((Application.isMobilePlatform || (PlayerInputManager.instance != null && PlayerInputManager.instance.testMobileUI)) && IsLocalPlayerCombatReady())
                {
                    SetMobileButtonsActive(false);
                }
                // The cursor is shown, but it stays locked while paused or while a spawn menu is
                // open, the same rule CloseChatPanel uses for relocking.
                Cursor.visible = true;
                if (!Paused && !DMSpawnMenu.activeInHierarchy && !TDMSpawnMenu.activeInHierarchy)
                {
                    GameManager.instance.SetCursorLock(false);
                }
            }
        }

        /// <summary>
        /// Отправить сообщение из поля ввода чата.
        /// </summary>
        public void SendChatMessage()
        {
            // Unlike the Enter path, whitespace-only text returns here without closing the panel.
            if (ChatInputField == null || string.IsNullOrWhiteSpace(ChatInputField.text))
                return;
            string inputMessage = ChatInputField.text.Trim();
            if (inputMessage.Length == 0)
                return;
            DispatchChatMessage(inputMessage);
            ChatInputField.text = "";
            CloseChatPanel();
        }

        /// <summary>
        /// Отправить сообщение по сети в активный канал чата (командный или общий).
        /// </summary>
        private void DispatchChatMessage(string rawMessage)
        {
            // The message is trimmed again, so a null or blank message, a missing GameManager or a
            // missing NetworkView sends nothing.
            string msg = rawMessage?.Trim();
            if (string.IsNullOrEmpty(msg) || GameManager.instance == null)
                return;
            NetworkView netView = GameManager.instance.gameObject.GetComponent<NetworkView>();
            if (netView == null || MultiplayerNetwork.player == null)
                return;

            // The team channel sends the sender's ID through the server with AllViaServer. The
            // global channel sends the player object to all targets.
            if (activeChatChannel == ChatChannel.Team)
            {
                netView.RPC("AddTeamChatMessageToTeam", NetworkTargets.AllViaServer, msg, MultiplayerNetwork.player.ID);
            }
            else
            {
                netView.RPC("AddChatMessage", NetworkTargets.All, msg, MultiplayerNetwork.player);
            }
        }

        /// <summary>
        /// Добавить сообщение в глобальный чат
        /// </summary>
        public void AddChatMessage(string message,
            string nick = null,
            string team = null,
            MultiplayerPlayer sender = null)
        {
            // Without both nick and team, the message gets no player prefix and is shown exactly
            // as given.
            AddChatMessageInternal(ChatChannel.Global, message, nick, team, addToHistory: true, sender: sender);
        }

        /// <summary>Панель конца матча подписывается на глобальный чат и хранит строки синхронно с лентой.</summary>
        public void RegisterEndGameChatListener(EndGameResultsPanel panel)
        {
            // Only one listener is held, so registering a second panel replaces the first.
            _endGameChatListener = panel;
        }

        public void UnregisterEndGameChatListener(EndGameResultsPanel panel)
        {
            // The listener is cleared only if the caller is the one registered, so a late
            // unregister from an older panel keeps a newer registration.
            if (_endGameChatListener == panel)
                _endGameChatListener = null;
        }

        /// <summary>
        /// Filters by channel only, so system lines added with addToHistory false are included. The
        /// result holds at most the 100 entries kept in chatHistory.
        /// </summary>
        public List<string> GetGlobalChatHistoryLines()
        {
            var lines = new List<string>();
            foreach (ChatMessage m in chatHistory)
            {
                if (m.channel == ChatChannel.Global && !string.IsNullOrEmpty(m.text))
                    lines.Add(m.text);
            }
            return lines;
        }

        private void OnEndMatchButtonClicked()
        {
            if (!MultiplayerNetwork.inRoom)
                return;
            // A client that is not the master only gets a local system line, and no end request is
            // sent.
            if (!MultiplayerNetwork.isMasterClient)
            {
                Debug.LogWarning("[InGameUI] Завершить матч может только мастер-клиент Photon.");
                AddSystemChatMessage("<color=#ADADAD>Завершить матч может только хост.</color>");
                return;
            }
            if (GameManager.instance == null || GameManager.instance.GameManagerPhotonView == null)
                return;

            // The force-end payload is sent to the game server first, and whether that send
            // succeeded chooses the end reason text passed to every client.
            bool vpsSent = GameManager.instance.SendGameServerPayload(
                new JObject { ["type"] = "gn_force_end_game" });

            // MatchActive is cleared locally before the EndGame RPC is broadcast.
            GameManager.instance.MatchActive = false;
            GameManager.instance.GameManagerPhotonView.RPC("EndGame", NetworkTargets.All,
                vpsSent ? "Ended by host (server)" : "Ended by host");

            Debug.Log($"[InGameUI] End match requested (vps={vpsSent})");
        }

        /// <summary>Системное сообщение комнаты в глобальный чат (без ника).</summary>
        public void AddDevModRoomChatMessage(string richText, string nick = null)
        {
            // The rich text is shown as given with no player prefix. Unlike AddSystemChatMessage,
            // it is also added to the full history panel.
            AddChatMessageInternal(ChatChannel.Global, richText, null, null, addToHistory: true, sender: null);
        }

        /// <summary>Системная строка в глобальный чат (подключение, выход, смена команды).</summary>
        public void AddSystemChatMessage(string richText)
        {
            // System lines still go into chatHistory and the simple panel, but they get no
            // full-history row and have includeInFullHistory set to false.
            if (string.IsNullOrEmpty(richText))
                return;
            AddChatMessageInternal(ChatChannel.Global, richText, null, null, addToHistory: false, sender: null);
        }

        public void OnRemotePlayerJoined(int playerId, string nick)
        {
            if (playerId <= 0 || string.IsNullOrEmpty(nick))
                return;
            if (MultiplayerNetwork.player != null && MultiplayerNetwork.player.ID == playerId)
                return;
            // HashSet.Add returns false for an ID already announced, so each player is announced
            // once until OnRemotePlayerLeft removes the ID.
            if (!_announcedJoinPlayers.Add(playerId))
                return;

            // The ID is already marked as announced at this point, so a join hidden by the
            // debounce is not announced later either.
            if (ShouldSuppressJoinLeaveChat(playerId, isJoin: true))
                return;

            AddSystemChatMessage("<color=#FFFFFF>" + nick + "</color> <color=#ADADAD>подключился к матчу</color>");

            // The bomb-mode controller is told a teammate is available for every announced join,
            // whatever the team.
            var bm = BombModeUIController.Resolve();
            bm?.OnSpectatorTeammateAvailable(playerId);
        }

        public void OnPlayerTeamAssigned(int playerId, string nick, MultiplayerTeams.Team team)
        {
            if (playerId <= 0 || string.IsNullOrEmpty(nick))
                return;
            // Only red and blue assignments are announced. Other team values are ignored without
            // marking the player.
            if (team != MultiplayerTeams.Team.red && team != MultiplayerTeams.Team.blue)
                return;
            if (!_announcedTeamPlayers.Add(playerId))
                return;

            // Red maps to the terrorist label with orange, and blue maps to the special forces
            // label with light blue.
            string teamName = team == MultiplayerTeams.Team.red ? "террористам" : "спецназу";
            string teamColor = team == MultiplayerTeams.Team.red ? "#F5A556" : "#92B8FF";
            AddSystemChatMessage("<color=#FFFFFF>" + nick + "</color> <color=#ADADAD>присоединился к</color> <color=" + teamColor + ">" + teamName + "</color>");

            // Only players on the local player's team are offered to bomb-mode spectating.
            if (MultiplayerNetwork.player != null && MultiplayerNetwork.player.GetTeam() == team)
            {
                var bm = BombModeUIController.Resolve();
                bm?.OnSpectatorTeammateAvailable(playerId);
            }
        }

        public void OnRemotePlayerLeft(int playerId, string nick, MultiplayerTeams.Team team)
        {
            if (playerId <= 0 || string.IsNullOrEmpty(nick))
                return;
            // Both sets are cleared before the debounce check, so a player who rejoins is
            // announced again even if this leave message is suppressed.
            _announcedJoinPlayers.Remove(playerId);
            _announcedTeamPlayers.Remove(playerId);

            // Joins and leaves share one timestamp per player, so a leave within
            // JoinLeaveChatDebounceSec of a shown join is not announced.
            if (ShouldSuppressJoinLeaveChat(playerId, isJoin: false))
                return;

            // A player who left while on red or blue gets a "left team" line. Any other team gets
            // a "left the match" line.
            if (team == MultiplayerTeams.Team.red || team == MultiplayerTeams.Team.blue)
            {
                string teamName = team == MultiplayerTeams.Team.red ? "террористов" : "спецназа";
                string teamColor = team == MultiplayerTeams.Team.red ? "#F5A556" : "#92B8FF";
                AddSystemChatMessage("<color=#FFFFFF>" + nick + "</color> <color=#ADADAD>покинул команду</color> <color=" + teamColor + ">" + teamName + "</color>");
                return;
            }

            AddSystemChatMessage("<color=#FFFFFF>" + nick + "</color> <color=#ADADAD>вышел из матча</color>");
        }

        /// <summary>
        /// The timestamp is updated only when an event is not suppressed, so the window counts from
        /// the last shown event. With window D, events at 0, 0.6D and 1.2D show the first and
        /// third.
        /// </summary>
        private bool ShouldSuppressJoinLeaveChat(int playerId, bool isJoin)
        {
            float now = Time.unscaledTime;
            if (_joinLeaveChatLastAt.TryGetValue(playerId, out float lastAt) && now - lastAt < JoinLeaveChatDebounceSec)
                return true;
            _joinLeaveChatLastAt[playerId] = now;
            return false;
        }

        public void AddTeamChatMessage(string message,
            string nick = null,
            string team = null,
            MultiplayerPlayer sender = null)
        {
            AddChatMessageInternal(ChatChannel.Team, message, nick, team, addToHistory: true, sender: sender);
        }

        private static string FormatPlayerChatLine(MultiplayerPlayer sender, string nick, string team, string message)
        {
            // With a sender, the nick is formatted from the player and can be animated. Otherwise
            // the plain nick and team text are used, and the message is always wrapped in a white
            // color tag.
            string prefix = sender != null
                ? DevModAppearance.FormatMatchChatNickOnly(sender, team)
                : DevModAppearance.FormatChatNickPlain(nick, team);
            return prefix + ": <color=#FFFFFF>" + message + "</color>";
        }

        /// <summary>Пересобирает строки чата игроков с анимированным RGB-ником.</summary>
        private void TickAnimatedRgbChatMessages()
        {
            // Rebuilds each prefixed message whose sender is still found and has an animated RGB
            // nick. It rewrites the stored text and the full-history row, and leaves the raw
            // fields alone.
            if (chatHistory == null || chatHistory.Count == 0)
                return;

            for (int i = 0; i < chatHistory.Count; i++)
            {
                ChatMessage chatMessage = chatHistory[i];
                if (!chatMessage.hasPlayerPrefix || chatMessage.senderActorId <= 0)
                    continue;

                MultiplayerPlayer sender = DevModAppearance.FindPlayerByActorId(chatMessage.senderActorId);
                if (!DevModAppearance.PlayerHasAnimatedRgb(sender))
                    continue;

                string newLine = FormatPlayerChatLine(sender, chatMessage.rawNick, chatMessage.rawTeam, chatMessage.rawMessage);
                chatMessage.text = newLine;

                if (chatMessage.uiObjectFull != null)
                {
                    Text t = chatMessage.uiObjectFull.GetComponent<Text>();
                    if (t != null)
                        t.text = newLine;
                }
            }

            // Simple rows are refreshed only while the simple panel is visible and has rows.
            if (ChatPanelSimple == null || !ChatPanelSimple.activeInHierarchy || chatSimpleObjects.Count == 0)
                return;

            // Each simple row is matched to the oldest history entry that refers to that row, which
            // is the entry that created it.
            for (int j = 0; j < chatSimpleObjects.Count; j++)
            {
                int histIndex = chatHistory.FindIndex(m => m.uiObjectSimple != null && m.uiObjectSimple == chatSimpleObjects[j]);
                if (histIndex < 0 || histIndex >= chatHistory.Count)
                    continue;

                ChatMessage chatMessage = chatHistory[histIndex];
                if (!chatMessage.hasPlayerPrefix)
                    continue;

                // Here a sender who is no longer found still gets the row reformatted with the
                // plain nick, while the history loop above skips such entries.
                MultiplayerPlayer sender = chatMessage.senderActorId > 0
                    ? DevModAppearance.FindPlayerByActorId(chatMessage.senderActorId)
                    : null;
                if (sender != null && !DevModAppearance.PlayerHasAnimatedRgb(sender))
                    continue;

                GameObject simpleObj = chatSimpleObjects[j];
                if (simpleObj == null)
                    continue;

                Text simpleText = simpleObj.GetComponent<Text>();
                if (simpleText == null)
                    continue;

                string newLine = FormatPlayerChatLine(sender, chatMessage.rawNick, chatMessage.rawTeam, chatMessage.rawMessage);
                // The leading newline depends on the row's current position, so after the oldest
                // row is trimmed, the new first row loses its newline.
                simpleText.text = j > 0 ? "\n" + newLine : newLine;
            }
        }

        /// <summary>Добавляет строку чата в простую панель и в историю сообщений.</summary>
        private void AddChatMessageInternal(
            ChatChannel channel,
            string message,
            string nick,
            string team,
            bool addToHistory = true,
            MultiplayerPlayer sender = null)
        {
            // Time.time is scaled game time, so the stored message time follows timeScale.
            float currentTime = Time.time;
            string line;
            // A prefix needs a non-empty nick and a non-null team. An empty team string still
            // counts as present.
            bool hasPrefix = !string.IsNullOrEmpty(nick) && team != null;
            if (hasPrefix)
                line = FormatPlayerChatLine(sender, nick, team, message);
            else
                line = message;

            // Rows are created only for the active channel. Messages on the other channel go into
            // chatHistory with no UI row.
            bool isActiveChannel = activeChatChannel == channel;

            if (isActiveChannel && ChatPanelSimple != null && ChatEntryPrefab != null)
            {
                // Every row except the first starts with a newline.
                bool appendNewLine = chatSimpleObjects.Count > 0;
                GameObject chatEntry = Instantiate(ChatEntryPrefab, ChatPanelSimple.transform);
                Text simpleText = chatEntry.GetComponent<Text>();
                if (simpleText == null)
                {
                    simpleText = chatEntry.AddComponent<Text>();
                }
                simpleText.supportRichText = true;
                simpleText.text = appendNewLine ? "\n" + line : line;
                simpleText.fontSize = 50;
                simpleText.color = Color.white;
                simpleText.horizontalOverflow = HorizontalWrapMode.Wrap;
                simpleText.verticalOverflow = VerticalWrapMode.Overflow;

                chatSimpleObjects.Add(chatEntry);

                // The oldest simple rows are destroyed until at most maxSimpleMessages remain.
                // This list is capped separately from chatHistory.
                while (chatSimpleObjects.Count > maxSimpleMessages)
                {
                    Destroy(chatSimpleObjects[0]);
                    chatSimpleObjects.RemoveAt(0);
                }
                // The chat is shown again on the death or spectator HUD whenever a new row arrives
                // there.
                if (IsLocalPlayerActuallyDead() || IsBmMidRoundSpectator())
                    ReinforceDeathHudChatVisible();
            }

            GameObject historyChatEntry = null;
            // Full-history rows use the simple prefab when no history prefab is assigned.
            GameObject historyPrefab = ChatHistoryEntryPrefab != null ? ChatHistoryEntryPrefab : ChatEntryPrefab;
            // A full-history row needs addToHistory, the active channel and a history container,
            // so system lines and inactive-channel lines get none.
            if (addToHistory && isActiveChannel && ChatHistoryContent != null && historyPrefab != null)
            {
                historyChatEntry = Instantiate(historyPrefab, ChatHistoryContent);
                Text historyText = historyChatEntry.GetComponent<Text>();
                if (historyText == null)
                {
                    historyText = historyChatEntry.AddComponent<Text>();
                }
                historyText.supportRichText = true;
                historyText.text = line;
                historyText.fontSize = 50;
                historyText.color = Color.white;
                historyText.horizontalOverflow = HorizontalWrapMode.Wrap;
                historyText.verticalOverflow = VerticalWrapMode.Overflow;
            }

            // uiObjectSimple records the newest simple row. When no row was created for this
            // message, that is an earlier message's row, which is why rows are matched to the
            // oldest entry when animating.
            chatHistory.Add(new ChatMessage
            {
                text = line,
                time = currentTime,
                channel = channel,
                includeInFullHistory = addToHistory,
                uiObjectSimple = chatSimpleObjects.Count > 0 ? chatSimpleObjects[chatSimpleObjects.Count - 1] : null,
                uiObjectFull = historyChatEntry,
                senderActorId = sender != null ? sender.ID : -1,
                rawMessage = message,
                rawNick = nick,
                rawTeam = team,
                hasPlayerPrefix = hasPrefix
            });

            // The end-game listener gets every global line, including system lines and lines that
            // arrive while the team channel is active.
            if (channel == ChatChannel.Global && _endGameChatListener != null)
                _endGameChatListener.AppendChatLine(line);

            // chatHistory keeps at most 100 entries. When the 101st arrives, entry 0 is removed
            // and its full-history row destroyed, while its simple row is left to that list's own
            // cap.
            while (chatHistory.Count > 100)
            {
                ChatMessage oldMessage = chatHistory[0];
                if (oldMessage.uiObjectFull != null)
                {
                    Destroy(oldMessage.uiObjectFull);
                }
                chatHistory.RemoveAt(0);
            }
        }
        #endregion
    }
}
