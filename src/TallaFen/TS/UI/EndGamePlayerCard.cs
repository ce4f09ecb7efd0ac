/*
 * Renders one player's row on the end-of-match scoreboard. SetupCard fills the fixed fields and
 * stores the user id and avatar URL, while BindPhotonPlayer and ApplyScoreboardExtras tie the card
 * to a network player and fill kills, deaths, ping, money, assists, score, MVP stars and a status
 * icon. While the card is enabled, a real-time loop re-resolves the bound player every second and
 * refreshes those fields; if no player can be found, only the ping is written. Avatar loading runs
 * as a separate coroutine keyed by user id or URL, and it drops results whose id or URL no longer
 * match the card. OnDisable stops both coroutines, and OnEnable restarts them.
 */
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Accounts;
using TallaFen.TS.Multiplayer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Карточка игрока в экране завершения матча.
    /// Отображает ник, аватар, статистику, пинг, деньги, очки и MVP-звёзды.
    /// </summary>
    public class EndGamePlayerCard : MonoBehaviour
    {
        /// <summary>
        /// These colors tint the status icon sprite. Unity multiplies an Image's color with its
        /// sprite, so white leaves the death sprite unchanged.
        /// </summary>
        private static readonly Color DeathStatusColor = Color.white;
        private static readonly Color BombStatusColor = new Color(1f, 0.753f, 0.361f);
        private static readonly Color DefuseKitStatusColor = new Color(0.573f, 0.722f, 1f);

        public Text nicknameText;
        public Image avatarImage;
        public Text killsText;
        public Text deathsText;
        [Tooltip("Количество ассистов (помощь: 30+ HP по жертве, добил союзник).")]
        public Text assistsText;
        public Text pingText;
        public Text moneyText;
        public Text scoreText;

        [Tooltip("Контейнер звёзд MVP. Первый дочерний — шаблон MvpImage (будет скрыт).")]
        public Transform mvpItems;

        [Tooltip("Image для иконки статуса: смерть / бомба / щипцы.")]
        public Image statusIconImage;
        public Sprite deathStatusSprite;
        public Sprite bombStatusSprite;
        public Sprite defuseKitStatusSprite;

        /// <summary>
        /// Holds the first Image child of mvpItems, kept hidden and cloned once per star. It stays
        /// null when the container has no child with an Image.
        /// </summary>
        private Image _mvpStarTemplate;
        private int _userId;
        /// <summary>
        /// A value of -1 means no network player is bound, and ResolveBoundPhotonPlayer then skips
        /// the id lookups.
        /// </summary>
        private int _photonPlayerId = -1;
        private string _avatarUrl;
        /// <summary>
        /// Holds the key of the avatar now shown ("u" plus the user id, or the URL), so a repeated
        /// request for it is skipped.
        /// </summary>
        private string _loadedAvatarKey = "";
        /// <summary>
        /// Holds the key of the download in flight. It is cleared when that download ends or is
        /// cancelled.
        /// </summary>
        private string _loadingAvatarKey = "";
        private MultiplayerTeams.Team _team;
        private Coroutine _pingRefreshCoroutine;
        private Coroutine _avatarLoadCoroutine;
        private const float PingRefreshInterval = 1f;

        public int BoundUserId => _userId;

        private void Awake()
        {
            // Hiding the template early keeps it from showing as a star before the first refresh.
            CacheMvpStarTemplate();
        }

        private void OnEnable()
        {
            // Fills the fields at once instead of waiting for the loop's first tick.
            RefreshScoreboardExtrasFromBinding();
            // Stops any earlier loop so that re-enabling never leaves two loops running.
            if (_pingRefreshCoroutine != null)
                StopCoroutine(_pingRefreshCoroutine);
            _pingRefreshCoroutine = StartCoroutine(PingRefreshLoop());
            // TryStartAvatarLoad returns early while the card is inactive, so a load asked for
            // while disabled, or cancelled by OnDisable, starts here.
            TryStartAvatarLoad();
        }

        private void OnDisable()
        {
            if (_pingRefreshCoroutine != null)
            {
                StopCoroutine(_pingRefreshCoroutine);
                _pingRefreshCoroutine = null;
            }

            if (_avatarLoadCoroutine != null)
            {
                StopCoroutine(_avatarLoadCoroutine);
                _avatarLoadCoroutine = null;
                // Clears the loading key so that it matches the state of no download in flight.
                _loadingAvatarKey = "";
            }
        }

        private IEnumerator PingRefreshLoop()
        {
            // One wait object is reused for every tick. Real-time waiting is not affected by
            // Time.timeScale.
            var wait = new WaitForSecondsRealtime(PingRefreshInterval);
            // The loop ends only when StopCoroutine is called or the object is deactivated.
            while (true)
            {
                RefreshScoreboardExtrasFromBinding();
                yield return wait;
            }
        }

        private void CacheMvpStarTemplate()
        {
            if (mvpItems == null || mvpItems.childCount == 0)
                return;

            // Takes the first child that has an Image as the template and skips children without
            // one. RefreshMvpStars later destroys every other child.
            for (int i = 0; i < mvpItems.childCount; i++)
            {
                var child = mvpItems.GetChild(i);
                var image = child.GetComponent<Image>();
                if (image == null)
                    continue;

                _mvpStarTemplate = image;
                _mvpStarTemplate.gameObject.SetActive(false);
                return;
            }
        }

        /// <summary>
        /// Инициализация карточки игрока.
        /// </summary>
        public void SetupCard(
            string nickname,
            string clanTag,
            string avatarUrl,
            int userId,
            int kills,
            int deaths,
            MultiplayerTeams.Team team)
        {
            // This shorter overload passes 0 for assists.
            SetupCard(nickname, clanTag, avatarUrl, userId, kills, deaths, 0, team);
        }

        public void SetupCard(
            string nickname,
            string clanTag,
            string avatarUrl,
            int userId,
            int kills,
            int deaths,
            int assists,
            MultiplayerTeams.Team team)
        {
            _userId = userId;
            _avatarUrl = avatarUrl;
            _team = team;

            // If the parent hierarchy is active, this can run OnEnable straight away. That starts
            // the ping loop and may start an avatar load before the fields below are filled.
            gameObject.SetActive(true);

            if (nicknameText != null)
            {
                nicknameText.gameObject.SetActive(true);
                // Rich text must be on for the color tag around the clan to render.
                nicknameText.supportRichText = true;
                nicknameText.text = FormatNicknameWithClan(nickname, clanTag);
            }

            if (killsText != null)
            {
                killsText.gameObject.SetActive(true);
                killsText.text = kills.ToString();
            }

            if (deathsText != null)
            {
                deathsText.gameObject.SetActive(true);
                deathsText.text = deaths.ToString();
            }

            if (assistsText != null)
            {
                assistsText.gameObject.SetActive(true);
                assistsText.text = assists.ToString();
            }

            // The _userId and _avatarUrl set above make up the load key, so a new user or URL
            // starts a new download.
            TryStartAvatarLoad();
        }

        /// <summary>Обновляет клан и ник и отображает в формате <color=#ADADAD>[КЛАН]</color> ник (как на табличке в матче).</summary>
        public void RefreshClanAndNickname(string nickname, string clanTag)
        {
            if (nicknameText != null)
                nicknameText.text = FormatNicknameWithClan(nickname, clanTag);
        }

        private static string FormatNicknameWithClan(string nickname, string clanTag)
        {
            // A null or blank nickname becomes "Unknown", and surrounding spaces are trimmed, so "
            // Ghost " becomes "Ghost".
            string nick = string.IsNullOrWhiteSpace(nickname) ? "Unknown" : nickname.Trim();
            string clan = NormalizeClanTag(clanTag);
            // For example, nickname "Ghost" with clan "[ABC]" gives "<color=#ADADAD>[ABC]</color>
            // Ghost". An empty clan gives just "Ghost".
            if (!string.IsNullOrEmpty(clan))
                return $"<color=#ADADAD>[{clan}]</color> {nick}";
            return nick;
        }

        /// <summary>Убирает техническую заглушку без клана и лишние скобки.</summary>
        private static string NormalizeClanTag(string clanTag)
        {
            if (string.IsNullOrWhiteSpace(clanTag))
                return "";
            string tag = clanTag.Trim();
            // The no-clan placeholder and "Error" are matched without regard to case, and anything
            // starting with the warning sign also counts as no clan.
            if (tag.Equals("Без клана", System.StringComparison.OrdinalIgnoreCase) ||
                tag.Equals("Error", System.StringComparison.OrdinalIgnoreCase) ||
                tag.StartsWith("⚠", System.StringComparison.Ordinal))
                return "";
            // Strips one pair of outer brackets so that "[ABC]" is not shown as "[[ABC]]". "[ A ]"
            // becomes "A", and "[]" becomes empty, so no tag is shown.
            if (tag.Length >= 2 && tag[0] == '[' && tag[tag.Length - 1] == ']')
                tag = tag.Substring(1, tag.Length - 2).Trim();
            return tag;
        }

        public void BindPhotonPlayer(MultiplayerPlayer player)
        {
            // A null player leaves the current binding unchanged.
            if (player != null)
                _photonPlayerId = player.ID;
        }

        public bool IsBoundToPhotonPlayer(int playerId) => _photonPlayerId == playerId;

        public void RefreshProfileFromBinding()
        {
            var player = ResolveBoundPhotonPlayer();
            if (player == null)
                return;

            // Only positive ids and non-empty URLs replace the stored values. Missing properties
            // keep what SetupCard set.
            int userId = InGameUI.GetUserIdFromPhotonPlayer(player);
            if (userId > 0)
                _userId = userId;

            string avatar = InGameUI.GetAvatarUrlFromPhotonPlayer(player);
            if (!string.IsNullOrEmpty(avatar))
                _avatarUrl = avatar;

            RefreshClanAndNickname(player.NickName, InGameUI.GetClanTagFromPhotonPlayer(player));
            // If the id or URL changed above, the key changes and the old download is replaced.
            TryStartAvatarLoad();
        }

        public void RefreshScoreboardExtrasFromBinding()
        {
            var player = ResolveBoundPhotonPlayer();
            if (player != null)
            {
                // A resolved player gets the full refresh: stats, money, score, MVP stars and
                // status icon.
                ApplyScoreboardExtras(player);
                return;
            }

            // With no network player found, the local user's ping can still come from local
            // measurements.
            if (pingText != null && IsLocalBoundUser())
            {
                ScoreboardPlayerStats.SyncLocalPlayerStats();
                pingText.text = ScoreboardPlayerStats.FormatPingDisplay(ScoreboardPlayerStats.GetLocalPingMs());
                return;
            }

            // Otherwise the ping shows the formatted zero value, and the other fields keep their
            // last values.
            if (pingText != null)
                pingText.text = ScoreboardPlayerStats.FormatPingDisplay(0);
        }

        private bool IsLocalBoundUser()
        {
            // A user id of zero or less means no account is bound, so the card is never treated as
            // the local user.
            if (_userId <= 0)
                return false;
            if (ProfileManager.instance != null && ProfileManager.instance.userId == _userId)
                return true;
            // Falls back to the session's user id when the profile manager is missing or holds a
            // different id.
            return SessionManager.UserId > 0 && SessionManager.UserId == _userId;
        }

        private MultiplayerPlayer ResolveBoundPhotonPlayer()
        {
            // Lookups run in this order: the bound id in allPlayers, then by actor id, then the
            // "userId" property across playerList, and finally the local player. The first
            // non-null match wins.
            if (_photonPlayerId != -1)
            {
                if (MultiplayerNetwork.allPlayers != null &&
                    MultiplayerNetwork.allPlayers.TryGetValue(_photonPlayerId, out var byId) &&
                    byId != null)
                    return byId;

                var byActor = ScoreboardPlayerStats.FindPhotonPlayerByActorId(_photonPlayerId);
                if (byActor != null)
                    return byActor;
            }

            if (_userId > 0 && MultiplayerNetwork.inRoom && MultiplayerNetwork.playerList != null)
            {
                foreach (var candidate in MultiplayerNetwork.playerList)
                {
                    if (candidate == null)
                        continue;
                    if (TryGetIntProperty(candidate, "userId", out int candidateUserId) && candidateUserId == _userId)
                        return candidate;
                }
            }

            // The last check compares the local player's own "userId" property with the bound id.
            if (MultiplayerNetwork.inRoom && MultiplayerNetwork.player != null &&
                TryGetIntProperty(MultiplayerNetwork.player, "userId", out int localUserId) &&
                localUserId > 0 && localUserId == _userId)
                return MultiplayerNetwork.player;

            return null;
        }

        private static bool TryGetIntProperty(MultiplayerPlayer player, string key, out int value)
        {
            // The output value is 0 on every path that returns false.
            value = 0;
            if (player?.CustomProperties == null || !player.CustomProperties.ContainsKey(key))
                return false;
            try
            {
                // Convert.ToInt32 accepts numeric types and numeric strings. Values it cannot
                // convert, or that overflow, throw and are reported as false.
                value = System.Convert.ToInt32(player.CustomProperties[key]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Обновляет только динамические поля (kills, deaths, ping, money, score, mvp)
        /// без полного пересоздания карточки.
        /// </summary>
        public void ApplyScoreboardExtras(MultiplayerPlayer player)
        {
            if (player == null) return;
            // Binding here lets later timer refreshes resolve this same player.
            BindPhotonPlayer(player);

            if (killsText != null)
                killsText.text = player.GetKills().ToString();

            if (deathsText != null)
                deathsText.text = player.GetDeaths().ToString();

            if (pingText != null)
            {
                // Bots show a translated label in place of a ping.
                if (InGameUI.IsBotPhotonPlayer(player))
                    pingText.text = GameLocalization.Translate("БОТ");
                else
                {
                    int ping = ScoreboardPlayerStats.GetPing(player);
                    // For the local player, a ping of zero or less is replaced with the locally
                    // measured value.
                    if (ping <= 0 && player.IsLocal)
                        ping = ScoreboardPlayerStats.GetLocalPingMs();
                    pingText.text = ScoreboardPlayerStats.FormatPingDisplay(ping);
                }
            }

            if (moneyText != null)
            {
                // The local player is passed as the viewer. A null result blanks the field rather
                // than showing "$0".
                int? money = ScoreboardPlayerStats.GetMoneyForScoreboard(player, MultiplayerNetwork.player);
                if (money.HasValue)
                    moneyText.text = string.Format("${0}", money.Value);
                else
                    moneyText.text = "";
            }

            if (assistsText != null)
            {
                int assists = ScoreboardPlayerStats.GetAssists(player);
                assistsText.text = assists.ToString();
            }

            if (scoreText != null)
            {
                int score = ScoreboardPlayerStats.GetScoreByRules(player);
                scoreText.text = score.ToString();
            }

            // The match MVP always gets at least one star: 0 round MVPs becomes 1 star, and 3
            // stays 3.
            int mvpCount = ScoreboardPlayerStats.GetMvpCount(player);
            if (InGameUI.instance != null && InGameUI.instance.IsEndGameMatchMvpPlayer(_userId))
                mvpCount = Mathf.Max(mvpCount, 1);

            RefreshMvpStars(mvpCount);
            RefreshStatusIcon(player);
        }

        public void RefreshStatusIconFromBinding()
        {
            RefreshStatusIcon(ResolveBoundPhotonPlayer());
        }

        private static bool IsStatusIconModeActive()
        {
            // Status icons appear only in bomb mode or TDM. Without a GameManager, none are shown.
            if (Gameplay.GameManager.instance == null)
                return false;
            if (Gameplay.GameManager.instance.IsBombGameModeActive())
                return true;
            return Gameplay.GameManager.instance.IsTdmGameMode();
        }

        private void RefreshStatusIcon(MultiplayerPlayer player)
        {
            if (statusIconImage == null)
                return;

            if (player == null || !IsStatusIconModeActive())
            {
                statusIconImage.gameObject.SetActive(false);
                return;
            }

            bool isDead = !IsPlayerAlive(player);
            var playerTeam = player.GetTeam();
            var localPlayer = MultiplayerNetwork.player;
            // This is false when the local player has no team, so the bomb icon below is then
            // hidden.
            bool isLocalTeammate = localPlayer != null &&
                                   localPlayer.GetTeam() != MultiplayerTeams.Team.none &&
                                   localPlayer.GetTeam() == playerTeam;

            // The death icon applies in both modes and to either team.
            if (isDead)
            {
                ShowStatusIcon(deathStatusSprite, DeathStatusColor);
                return;
            }

            // In TDM, living players show no icon.
            if (!Gameplay.GameManager.instance.IsBombGameModeActive())
            {
                statusIconImage.gameObject.SetActive(false);
                return;
            }

            var bombManager = Gameplay.BombManager.Instance;
            // The bomb icon needs all of these: the bomb is not yet planted, the player is on red,
            // the player carries the bomb, and the viewer is on the player's team. Viewers from
            // other teams see no carrier icon.
            if (bombManager != null &&
                !Gameplay.GameManager.instance.IsBombPlanted &&
                playerTeam == MultiplayerTeams.Team.red &&
                bombManager.IsBomberPlayer(player) &&
                isLocalTeammate)
            {
                ShowStatusIcon(bombStatusSprite, BombStatusColor);
                return;
            }

            // Any living blue player shows the defuse-kit icon, whatever the viewer's team.
            if (playerTeam == MultiplayerTeams.Team.blue)
            {
                ShowStatusIcon(defuseKitStatusSprite, DefuseKitStatusColor);
                return;
            }

            statusIconImage.gameObject.SetActive(false);
        }

        private void ShowStatusIcon(Sprite sprite, Color color)
        {
            if (statusIconImage == null)
                return;

            // A missing sprite hides the icon instead of showing an empty image.
            if (sprite == null)
            {
                statusIconImage.gameObject.SetActive(false);
                return;
            }

            statusIconImage.sprite = sprite;
            statusIconImage.color = color;
            statusIconImage.gameObject.SetActive(true);
        }

        private static bool IsPlayerAlive(MultiplayerPlayer player)
        {
            if (player == null)
                return false;

            // Checks run in this order: the "bmAlive" property, then the PlayerStats on TagObject,
            // then a scene scan matched by owner id, then bots count as dead, and otherwise the
            // player counts as alive.
            if (player.CustomProperties != null && player.CustomProperties.ContainsKey("bmAlive"))
            {
                try
                {
                    object aliveValue = player.CustomProperties["bmAlive"];
                    if (aliveValue is bool alive)
                        return alive;
                    // String values such as "True" or "false" are parsed. Other values fall
                    // through to the next checks.
                    if (aliveValue != null && bool.TryParse(aliveValue.ToString(), out bool parsedAlive))
                        return parsedAlive;
                }
                catch { }
            }

            // The second null check uses Unity's overloaded comparison, which also rejects
            // destroyed objects.
            if (player.TagObject is GameObject playerObject && playerObject != null)
            {
                var stats = playerObject.GetComponent<Player.PlayerStats>();
                if (stats != null)
                    return stats.isAlive && stats.PlayerHealth > 0;
            }

            // This scans the whole scene and can run on every one-second refresh when the earlier
            // checks fail.
            foreach (var stats in Object.FindObjectsByType<Player.PlayerStats>(FindObjectsSortMode.None))
            {
                if (stats == null || stats.PlayerPhotonView == null || stats.PlayerPhotonView.owner == null)
                    continue;

                if (stats.PlayerPhotonView.owner.ID == player.ID)
                    return stats.isAlive && stats.PlayerHealth > 0;
            }

            // Боты без PlayerStats считаем мёртвыми
            if (InGameUI.IsBotPhotonPlayer(player))
                return false;

            // Human players with no stats found are taken to be alive.
            return true;
        }

        public void ApplyMatchMvpHighlight()
        {
            // Replaces any current stars with exactly one.
            RefreshMvpStars(1);
        }

        /// <summary>
        /// Динамически добавляет/убирает звёзды MVP в контейнере mvpItems.
        /// </summary>
        private void RefreshMvpStars(int mvpCount)
        {
            if (mvpItems == null)
                return;

            // Tries again to cache the template, in case mvpItems had no Image child when Awake
            // ran.
            if (_mvpStarTemplate == null)
                CacheMvpStarTemplate();

            // Убираем предыдущие созданные звёзды (кроме шаблона)
            for (int i = mvpItems.childCount - 1; i >= 0; i--)
            {
                // Every child except the template is removed, including stars from earlier
                // refreshes. Destroy is deferred to the end of the frame.
                var child = mvpItems.GetChild(i);
                if (_mvpStarTemplate != null && child == _mvpStarTemplate.transform)
                    continue;
                Object.Destroy(child.gameObject);
            }

            // Without a template, the container is just cleared.
            if (_mvpStarTemplate == null || mvpCount <= 0)
                return;

            for (int i = 0; i < mvpCount; i++)
            {
                // Clones are parented to mvpItems and switched on, since the template is inactive.
                // A count of 3 gives three visible clones next to the hidden template.
                var star = Object.Instantiate(_mvpStarTemplate, mvpItems);
                star.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Возвращает Image аватара для внешнего управления.
        /// </summary>
        public Image GetAvatarImage()
        {
            if (avatarImage == null)
            {
                // The Image found here is stored in avatarImage, so later calls and avatar loads
                // use it.
                avatarImage = GetComponent<Image>();
                if (avatarImage == null)
                    avatarImage = GetComponentInChildren<Image>();
            }
            return avatarImage;
        }

        private void TryStartAvatarLoad()
        {
            // A coroutine cannot start on an inactive object, so OnEnable calls this again later.
            if (!isActiveAndEnabled || avatarImage == null || string.IsNullOrEmpty(_avatarUrl))
                return;

            // The key prefers the user id: id 42 gives "u42", while id 0 uses the URL itself. With
            // a positive id, a new URL for the same user does not trigger a reload once a sprite
            // is shown.
            string key = _userId > 0 ? $"u{_userId}" : _avatarUrl;
            if (_loadedAvatarKey == key && avatarImage.sprite != null)
                return;
            // A download for the same key is left to finish.
            if (_avatarLoadCoroutine != null && _loadingAvatarKey == key)
                return;

            if (_avatarLoadCoroutine != null)
                StopCoroutine(_avatarLoadCoroutine);

            _loadingAvatarKey = key;
            _avatarLoadCoroutine = StartCoroutine(LoadAvatarFallback(_avatarUrl, _userId, key));
        }

        private IEnumerator LoadAvatarFallback(string url, int userId, string key)
        {
            if (avatarImage == null || string.IsNullOrEmpty(url))
                yield break;

            Texture2D texture = null;

            if (userId > 0)
            {
                // The callback stores the downloaded texture. If it never gives one, texture stays
                // null and nothing is applied.
                yield return UnifiedImageCache.DownloadAvatarCoroutine(
                    userId,
                    0,
                    url,
                    t => texture = t);
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(
                    url,
                    "avatar_",
                    t => texture = t);
            }

            // The sprite is applied only if the card still holds the same user and URL, so results
            // that arrive after rebinding are dropped.
            if (texture != null && avatarImage != null && _userId == userId && _avatarUrl == url)
            {
                // The sprite covers the full texture, with its pivot at the center.
                avatarImage.sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
                _loadedAvatarKey = key;
            }

            // A failed download leaves _loadedAvatarKey unchanged, so a later call tries again.
            _avatarLoadCoroutine = null;
            _loadingAvatarKey = "";
        }
    }
}
