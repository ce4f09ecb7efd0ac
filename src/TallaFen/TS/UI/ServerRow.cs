/*
 * Renders one room entry in a server list and routes a click on it to a join request. Start fills
 * any unassigned text, image and button references by child name and hooks the button. Initialize
 * then copies a room's name, mode, map, player count, limits, score and avatars into those
 * widgets, and UpdatePlayerCount later rewrites only the players line and the button state. Room
 * details come from string keys in the room's custom properties, with fallback text when a key is
 * missing, and the room given to Initialize is kept for the click handler and later updates.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using Random = UnityEngine.Random;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Элемент строки в списке серверов (ServerRow) из иерархии ServerList
    /// </summary>
    public class ServerRow : MonoBehaviour
    {
        /// <summary>
        /// References may be set in the Inspector. Start fills the unset ones from children named
        /// RoomName, GameTypeAndMap, PlayersAndScore and MapAvatar, or from the Button on this
        /// object; creatorAvatarImage gets no such fallback.
        /// </summary>
        [Header("UI References")]
        public Text roomNameText;
        public Text gameTypeAndMapText;
        public Text playersAndScoreText;
        public Image mapAvatarImage;
        public Image creatorAvatarImage;
        public Button joinButton;

        /// <summary>
        /// Room snapshot from the last Initialize. It is null until then, which makes the click
        /// handler and UpdatePlayerCount do nothing.
        /// </summary>
        private TallaFen.TS.Multiplayer.RoomInfo currentRoom;
        private Action<TallaFen.TS.Multiplayer.RoomInfo> onJoinCallback;
        /// <summary>
        /// Handle of the running rainbow title loop, kept so a later Initialize can stop it before
        /// starting another.
        /// </summary>
        private Coroutine roomNameFxCoroutine;
        private string baseRoomDisplayName;

        /// <summary>
        /// Runs once, before the row's first frame, so the click listener is added once per row. An
        /// Initialize call made before Start sees only Inspector-assigned references.
        /// </summary>
        private void Start()
        {
            if (roomNameText == null)
            {
                roomNameText = transform.Find("RoomName")?.GetComponent<Text>();
            }

            if (gameTypeAndMapText == null)
            {
                gameTypeAndMapText = transform.Find("GameTypeAndMap")?.GetComponent<Text>();
            }

            if (playersAndScoreText == null)
            {
                playersAndScoreText = transform.Find("PlayersAndScore")?.GetComponent<Text>();
            }

            if (mapAvatarImage == null)
            {
                mapAvatarImage = transform.Find("MapAvatar")?.GetComponent<Image>();
            }

            if (joinButton == null)
            {
                joinButton = GetComponent<Button>();
            }

            if (joinButton != null)
            {
                joinButton.onClick.AddListener(OnJoinButtonClicked);
            }
        }

        /// <summary>
        /// Инициализирует элемент ServerRow данными комнаты Photon
        /// </summary>
        public void Initialize(TallaFen.TS.Multiplayer.RoomInfo room, Action<TallaFen.TS.Multiplayer.RoomInfo> joinCallback = null)
        {
            currentRoom = room;
            onJoinCallback = joinCallback;

            // A reused row must stop the previous title animation, or it would keep overwriting
            // roomNameText with the old name.
            if (roomNameFxCoroutine != null)
            {
                StopCoroutine(roomNameFxCoroutine);
                roomNameFxCoroutine = null;
            }

            baseRoomDisplayName = GetDisplayRoomName(room);
            bool useRainbowFx = ShouldUseRainbowFx(room);

            if (roomNameText != null)
            {
                if (useRainbowFx)
                {
                    roomNameFxCoroutine = StartCoroutine(AnimateRainbowRoomName(baseRoomDisplayName));
                }
                else
                {
                    roomNameText.text = baseRoomDisplayName;
                }
            }

            // Missing keys fall back to "Unknown Map" and the "DM" mode code; the map name also
            // drives the avatar lookup below.
            string mapName = room.CustomProperties.ContainsKey("map") ? room.CustomProperties["map"].ToString() : "Unknown Map";
            string gameMode = room.CustomProperties.ContainsKey("gm") ? room.CustomProperties["gm"].ToString() : "DM";

            // Получаем display name из GameManager
            string gameTypeName = GameManager.instance != null ? GameManager.instance.GetDisplayNameForGameType(gameMode) : GetGameTypeName(gameMode);

            if (gameTypeAndMapText != null)
            {
                gameTypeAndMapText.text = $"{gameTypeName} : {mapName}";
            }

            // Формат: "игроки|лимиты"
            string scoreDisplay = GetScoreDisplay(room);
            if (playersAndScoreText != null)
            {
                playersAndScoreText.text = BuildPlayersAndLimitsText(room.PlayerCount, room, scoreDisplay);
            }

            // Загружаем аватарку карты из GameManager
            if (mapAvatarImage != null)
            {
                LoadMapAvatar(mapName);
            }

            // Загружаем аватарку создателя из Photon custom properties
            if (creatorAvatarImage != null)
            {
                LoadCreatorAvatar(room);
            }

            // Enable/disable join button based on room availability
            if (joinButton != null)
            {
                // Joining stays enabled only while a slot is free and the room is open: 8 of 8
                // players, or a closed room, disables it.
                joinButton.interactable = room.PlayerCount < room.MaxPlayers && room.IsOpen;
            }
        }

        /// <summary>
        /// Prefers the displayName key, then display_name, then the room's own name. A key that is
        /// present but holds a null value also falls back to the room name.
        /// </summary>
        private string GetDisplayRoomName(TallaFen.TS.Multiplayer.RoomInfo room)
        {
            if (room.CustomProperties.ContainsKey("displayName"))
            {
                return room.CustomProperties["displayName"]?.ToString() ?? room.Name;
            }
            if (room.CustomProperties.ContainsKey("display_name"))
            {
                return room.CustomProperties["display_name"]?.ToString() ?? room.Name;
            }
            return room.Name;
        }

        /// <summary>
        /// An explicit fxRainbow value decides on its own, so "FX_Arena" with fxRainbow "false"
        /// stays plain. Without that key, a name starting with FX_ in any letter case turns the
        /// effect on.
        /// </summary>
        private bool ShouldUseRainbowFx(TallaFen.TS.Multiplayer.RoomInfo room)
        {
            if (room.CustomProperties.ContainsKey("fxRainbow"))
            {
                string v = room.CustomProperties["fxRainbow"]?.ToString() ?? string.Empty;
                // Accepts "true" in any case, or "1". Anything else, including "yes" or a null
                // value, gives false.
                return v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1";
            }
            return room.Name.StartsWith("FX_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs until stopped, rebuilding the title every 0.08 s of real time so it keeps animating
        /// while the time scale is paused or slowed.
        /// </summary>
        private IEnumerator AnimateRainbowRoomName(string title)
        {
            string[] glyphs = new string[] { "龍", "刃", "影", "雷", "炎", "魂", "神", "零", "幻", "凰" };
            int frame = 0;

            while (true)
            {
                var sb = new System.Text.StringBuilder(256);
                for (int i = 0; i < title.Length; i++)
                {
                    // Hue depends on unscaled time and on the character index. At time 0,
                    // character 0 gets hue 0 and character 5 gets 0.3; about 17 characters span
                    // the full wheel, and the whole pattern shifts through one cycle roughly every
                    // 1.1 s.
                    string hex = ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(Mathf.Repeat((Time.unscaledTime * 0.9f) + (i * 0.06f), 1f), 0.95f, 1f));
                    sb.Append("<color=#").Append(hex).Append(">").Append(title[i]).Append("</color>");
                }

                // Two glyph-list entries trail the title, three positions apart and advancing by
                // one each frame: frame 0 shows entries 0 and 3, and frame 8 shows entries 8 and
                // 1.
                string extraA = glyphs[frame % glyphs.Length] + glyphs[(frame + 3) % glyphs.Length];
                roomNameText.text = $"{sb}  <color=#FFFFFF>{extraA}</color>";
                frame++;
                yield return new WaitForSecondsRealtime(0.08f);
            }
        }

        /// <summary>
        /// Limits come from the tl and sl keys. A value that fails to parse is left at 0 by
        /// TryParse and shows as ∞, the same as an explicit 0 or negative limit, while a missing
        /// key shows "?".
        /// </summary>
        private string BuildPlayersAndLimitsText(int playerCount, TallaFen.TS.Multiplayer.RoomInfo room, string scoreDisplay)
        {
            bool hasTimeLimit = room.CustomProperties.ContainsKey("tl");
            bool hasScoreLimit = room.CustomProperties.ContainsKey("sl");

            int tl = 0;
            int sl = 0;
            if (hasTimeLimit)
            {
                int.TryParse(room.CustomProperties["tl"]?.ToString(), out tl);
            }
            if (hasScoreLimit)
            {
                int.TryParse(room.CustomProperties["sl"]?.ToString(), out sl);
            }

            string timeText = hasTimeLimit ? (tl <= 0 ? "∞" : tl.ToString()) : "?";

            string scoreLimitText = hasScoreLimit ? (sl <= 0 ? "∞" : sl.ToString()) : "?";
            // A live score from GetScoreDisplay, when there is one, replaces the score limit in
            // the same slot.
            string scoreText = string.IsNullOrEmpty(scoreDisplay) ? scoreLimitText : scoreDisplay;

            // Example: 3 players in an 8-slot room with tl "10", no sl key and score "2-1" gives
            // "3/8 Игроки  |  Вр: 10  |  Очк: 2-1".
            return $"{playerCount}/{room.MaxPlayers} Игроки  |  Вр: {timeText}  |  Очк: {scoreText}";
        }

        /// <summary>
        /// Получает отображение счета для комнаты
        /// </summary>
        private string GetScoreDisplay(TallaFen.TS.Multiplayer.RoomInfo room)
        {
            // Team scores need both keys and are cast straight to int, so they must be stored as
            // boxed ints; red 5 and blue 3 give "5-3". An empty result lets the score limit show
            // instead.
            if (room.CustomProperties.ContainsKey("red_score") && room.CustomProperties.ContainsKey("blue_score"))
            {
                int redScore = (int)room.CustomProperties["red_score"];
                int blueScore = (int)room.CustomProperties["blue_score"];
                return $"{redScore}-{blueScore}";
            }
            else if (room.CustomProperties.ContainsKey("score"))
            {
                return room.CustomProperties["score"].ToString();
            }
            return "";
        }

        /// <summary>
        /// Получает читаемое название игрового режима
        /// </summary>
        private string GetGameTypeName(string gameTypeCode)
        {
            // Used only when GameManager.instance is absent. Known codes get full names, and any
            // other code is upper-cased, so "ctf" becomes "CTF".
            switch (gameTypeCode)
            {
                case "DM": return "Deathmatch";
                case "TDM": return "Team Deathmatch";
                case "BM": return "Bomb Mode";
                case "BMNO": return "Bomb No Plant";
                default: return gameTypeCode.ToUpper();
            }
        }

        /// <summary>
        /// Загружает аватарку карты из GameManager
        /// </summary>
        private void LoadMapAvatar(string mapName)
        {
            // Scans MapList for an exact, case-sensitive name match and prefers MapLoadImage, then
            // BackgroundImage. A match with neither image keeps the scan going. Ending the loop
            // without a sprite only tints the image gray and leaves whatever sprite it already
            // had.
            if (mapAvatarImage == null || GameManager.instance == null)
                return;

            // Ищем карту в списке карт GameManager
            foreach (MapSettings mapSettings in GameManager.instance.MapList)
            {
                if (mapSettings.MapName == mapName)
                {
                    // Используем MapLoadImage для аватарки в списке серверов
                    if (mapSettings.MapLoadImage != null)
                    {
                        mapAvatarImage.sprite = mapSettings.MapLoadImage;
                        mapAvatarImage.color = Color.white;
                        return;
                    }
                    else if (mapSettings.BackgroundImage != null)
                    {
                        // Fallback на BackgroundImage
                        mapAvatarImage.sprite = mapSettings.BackgroundImage;
                        mapAvatarImage.color = Color.white;
                        return;
                    }
                }
            }
            
            Debug.LogWarning($"[ServerRow] 🖼️ Не найдена аватарка для карты: {mapName}");
            mapAvatarImage.color = Color.gray;
        }

        /// <summary>
        /// Загружает аватарку создателя из Photon custom properties
        /// </summary>
        private void LoadCreatorAvatar(TallaFen.TS.Multiplayer.RoomInfo room)
        {
            if (creatorAvatarImage == null)
                return;

            // Проверяем есть ли аватарка создателя в custom properties
            if (room.CustomProperties.ContainsKey("creator_avatar"))
            {
                string avatarUrl = room.CustomProperties["creator_avatar"].ToString();
                if (!string.IsNullOrEmpty(avatarUrl))
                {
                    // Загружаем аватарку по URL
                    StartCoroutine(LoadAvatarFromUrl(avatarUrl, creatorAvatarImage));
                    Debug.Log($"[ServerRow] 👤 Загружаем аватарку создателя: {avatarUrl}");
                    return;
                }
            }

            // Если аватарка не найдена, используем дефолтную
            SetDefaultCreatorAvatar();
        }

        /// <summary>
        /// Устанавливает дефолтную аватарку создателя
        /// </summary>
        private void SetDefaultCreatorAvatar()
        {
            if (creatorAvatarImage != null)
            {
                // Only the tint changes; the current sprite stays in place.
                creatorAvatarImage.color = Color.gray;
                Debug.Log($"[ServerRow] 👤 Используется дефолтный аватар создателя");
            }
        }

        /// <summary>
        /// Загружает аватарку по URL через UnifiedImageCache
        /// </summary>
        private IEnumerator LoadAvatarFromUrl(string url, Image targetImage)
        {
            if (string.IsNullOrEmpty(url) || targetImage == null)
                yield break;

            Texture2D texture = null;
            // The shared cache hands the texture back through the callback. It stays null when
            // nothing was loaded, which leads to the default tint below.
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", tex => texture = tex);

            if (texture != null)
            {
                targetImage.sprite = Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    Vector2.one * 0.5f
                );
                targetImage.color = Color.white;
            }
            else
            {
                SetDefaultCreatorAvatar();
            }
        }

        /// <summary>
        /// Обработчик нажатия кнопки Join
        /// </summary>
        private void OnJoinButtonClicked()
        {
            // Refreshes the button from the stored room snapshot, then passes the room to
            // Menu.Instance if present, otherwise to the callback given to Initialize. Only with
            // neither does it join directly by room name.
            if (currentRoom != null)
            {
                Debug.Log($"[ServerRow] 🎮 Присоединяемся к комнате: {currentRoom.Name}");
                
                // Обновляем состояние кнопки в зависимости от заполненности комнаты
                if (joinButton != null)
                {
                    joinButton.interactable = currentRoom.PlayerCount < currentRoom.MaxPlayers && currentRoom.IsOpen;
                }

                // Делегируем подключение в Menu.
                if (Menu.Instance != null)
                {
                    Menu.Instance.RequestJoinServerRoom(currentRoom);
                }
                else if (onJoinCallback != null)
                {
                    onJoinCallback.Invoke(currentRoom);
                }
                else
                {
                    // Fallback только если мы вообще не в меню и у нас нет callback.
                    MultiplayerNetwork.JoinRoom(currentRoom.Name);
                }
            }
        }

        /// <summary>
        /// Обновляет ServerRow с новыми данными игроков
        /// </summary>
        public void UpdatePlayerCount(int newPlayerCount)
        {
            // The new count drives the text and the button but is not written back into
            // currentRoom, so a later click re-evaluates the button from the snapshot's own
            // PlayerCount.
            if (currentRoom != null)
            {
                // Обновляем только данные о количестве игроков и счете
                string scoreDisplay = GetScoreDisplay(currentRoom);
                if (playersAndScoreText != null)
                {
                    playersAndScoreText.text = BuildPlayersAndLimitsText(newPlayerCount, currentRoom, scoreDisplay);
                }
                
                // Обновляем состояние кнопки в зависимости от заполненности
                if (joinButton != null)
                {
                    joinButton.interactable = newPlayerCount < currentRoom.MaxPlayers && currentRoom.IsOpen;
                }
            }
        }

        /// <summary>
        /// Получает информацию о комнате для этого элемента
        /// </summary>
        public TallaFen.TS.Multiplayer.RoomInfo GetRoomInfo()
        {
            return currentRoom;
        }
    }
}
