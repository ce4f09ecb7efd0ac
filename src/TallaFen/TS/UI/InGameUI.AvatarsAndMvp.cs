/*
 * Reads avatar, user id, clan tag and bot status from a networked player's custom properties, and
 * drives the MVP and end-of-match panels of the in-game UI. The static lookup helpers feed
 * LoadAvatarToUIImage. When a player is local, they fall back from property values to the stored
 * session or profile. Match end runs ShowMVPPanel, then FadeInMVPPanel, which after six real-time
 * seconds calls ShowEndGamePanel; _matchEndFlowActive marks that flow as started, so a second
 * ShowMVPPanel is ignored. Round MVP panels share the same view and the mvpPanelCoroutine field,
 * so starting one panel stops whichever panel coroutine was running.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Gameplay;
using UnityEngine.Networking;
using System.Collections.Generic;
using TallaFen.TS.Accounts;
using TallaFen.TS.Profile;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>
        /// Stores a sprite in the local avatar cache and also hands it to UnifiedImageCache's
        /// memory cache; a null sprite is not cached anywhere.
        /// </summary>
        private void CacheAvatarToMemory(string url, Sprite sprite)
        {
            // Returning here keeps null entries out of both caches, so later lookups never get a
            // null sprite from this path.
            if (sprite == null) return;

            // Ограничиваем размер кеша
            if (spawnCardAvatarCache.Count >= MAX_MEMORY_CACHE_SIZE)
            {
                // Удаляем первый элемент (FIFO)
                string firstKey = null;
                // Takes the first key the cache enumerates and then stops; when the cache is full,
                // that one entry is evicted to make room for the new one.
                foreach (var key in spawnCardAvatarCache.Keys)
                {
                    firstKey = key;
                    break;
                }
                if (firstKey != null)
                    spawnCardAvatarCache.Remove(firstKey);
            }

            // Indexer assignment overwrites an existing entry for the same URL instead of throwing
            // on a duplicate key.
            spawnCardAvatarCache[url] = sprite;
            UnifiedImageCache.CacheToMemory(url, sprite);
        }

        /// <summary>
        /// Decides bot status by checking in this order: negative ID, match with the local player,
        /// bot-prefixed userId, positive numeric userId, then the isBot flag. For example, a player
        /// whose userId is "42" counts as human even if isBot is true, because the numeric check
        /// returns first.
        /// </summary>
        public static bool IsBotPhotonPlayer(MultiplayerPlayer player)
        {
            if (player == null) return false;
            // A negative network ID is treated as a bot without reading any properties.
            if (player.ID < 0) return true;
            // The local player is never treated as a bot, whatever its properties say.
            if (MultiplayerNetwork.player != null && player.ID == MultiplayerNetwork.player.ID)
                return false;
            var keys = player.CustomProperties;
            if (keys != null)
            {
                if (keys.TryGetValue("userId", out object uidObj) && uidObj != null)
                {
                    string uidStr = uidObj.ToString();
                    if (uidStr.StartsWith("__cli_bot_", System.StringComparison.Ordinal) ||
                        uidStr.StartsWith("__srv_bot_", System.StringComparison.Ordinal))
                        return true;
                    // A positive integer user id marks a real account and ends the check before
                    // isBot is read; a userId of "0" or a non-number falls through to the flag.
                    if (int.TryParse(uidStr, out int uidInt) && uidInt > 0)
                        return false;
                }
                if (keys.TryGetValue("isBot", out object botObj) && botObj != null)
                {
                    // The flag may arrive as a real bool or as text; as text, only "True", "true"
                    // or "1" count as true.
                    if (botObj is bool b)
                        return b;
                    string bs = botObj.ToString();
                    return bs == "True" || bs == "true" || bs == "1";
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string for missing properties and for bots, so callers show the default
        /// avatar for them.
        /// </summary>
        public static string GetAvatarUrlFromPhotonPlayer(MultiplayerPlayer player)
        {
            if (player?.CustomProperties == null) return "";
            if (IsBotPhotonPlayer(player)) return "";
            // The "avatarUrl" key is tried before "avatar"; the first non-null value wins, even if
            // its text is empty.
            if (player.CustomProperties.TryGetValue("avatarUrl", out var url1) && url1 != null)
                return url1.ToString();
            if (player.CustomProperties.TryGetValue("avatar", out var url2) && url2 != null)
                return url2.ToString();
            // With no URL in properties, the local player (or one whose ID equals the resolved
            // session user id) uses the profile image URL stored in the session.
            if (player.IsLocal || player.ID == SessionManager.ResolveUserId())
                return SessionManager.GetStoredString("ProfileImageUrl", "");
            return "";
        }

        /// <summary>
        /// Returns 0 for null players, bots and any player whose id can't be found, so callers
        /// treat 0 as "no account".
        /// </summary>
        public static int GetUserIdFromPhotonPlayer(MultiplayerPlayer player)
        {
            if (player == null || IsBotPhotonPlayer(player)) return 0;
            if (player.CustomProperties != null && player.CustomProperties.ContainsKey("userId"))
            {
                // Convert.ToInt32 accepts ints and numeric strings; a value that fails to convert
                // is swallowed and the next source is tried. A converted 0 or negative value is
                // returned as is.
                try { return System.Convert.ToInt32(player.CustomProperties["userId"]); }
                catch { }
            }
            // Second source: the player's UserId string, taken only when it parses to a positive
            // number.
            if (int.TryParse(player.UserId, out int parsed) && parsed > 0)
                return parsed;
            if (player.IsLocal && SessionManager.ResolveUserId() > 0)
                return SessionManager.ResolveUserId();
            return 0;
        }

        /// <summary>
        /// Updates profile cards for one player in both team scoreboards, since the caller need not
        /// know which team the player is on.
        /// </summary>
        public void RefreshScoreboardPlayerProfile(int playerId)
        {
            RefreshScoreboardPlayerProfileInContainer(TDMScoreBoard_CT_Container, playerId);
            RefreshScoreboardPlayerProfileInContainer(TDMScoreBoard_T_Container, playerId);
        }

        static void RefreshScoreboardPlayerProfileInContainer(Transform container, int playerId)
        {
            if (container == null) return;
            // The loop starts at child index 1, so child 0 of each container is never checked as a
            // card.
            for (int i = 1; i < container.childCount; i++)
            {
                var card = container.GetChild(i).GetComponent<EndGamePlayerCard>();
                // Children without an EndGamePlayerCard are skipped; every card bound to this
                // player id is refreshed, not only the first.
                if (card != null && card.IsBoundToPhotonPlayer(playerId))
                    card.RefreshProfileFromBinding();
            }
        }

        /// <summary>
        /// Returns a trimmed clan tag, or an empty string for bots, blanks and the fixed
        /// placeholder tag compared below.
        /// </summary>
        public static string GetClanTagFromPhotonPlayer(MultiplayerPlayer player)
        {
            if (player?.CustomProperties == null) return "";
            if (IsBotPhotonPlayer(player)) return "";
            if (player.CustomProperties.TryGetValue("clanTag", out var val) && val != null)
            {
                string tag = val.ToString().Trim();
                // The placeholder comparison ignores case, so any casing of it counts as having no
                // clan.
                if (!string.IsNullOrEmpty(tag) && !tag.Equals("Без клана", System.StringComparison.OrdinalIgnoreCase))
                    return tag;
            }
            // Only the local player falls back to the cached profile, because ProfileManager is
            // asked about its own userId.
            if (player.IsLocal && ProfileManager.instance != null)
            {
                var profile = ProfileManager.instance.GetPlayerProfile(ProfileManager.instance.userId);
                if (profile != null && !string.IsNullOrEmpty(profile.clan_tag))
                    return profile.clan_tag.Trim();
            }
            return "";
        }

        /// <summary>
        /// Reads the avatar version under the snake_case key first, then the camelCase key. A value
        /// that fails conversion falls through to the next key, and 0 is the default. Unlike the
        /// other lookups, bots are not filtered out here.
        /// </summary>
        public static int GetAvatarVersionFromPhotonPlayer(MultiplayerPlayer player)
        {
            if (player?.CustomProperties == null) return 0;
            if (player.CustomProperties.ContainsKey("avatar_version"))
            {
                try { return System.Convert.ToInt32(player.CustomProperties["avatar_version"]); }
                catch { }
            }
            if (player.CustomProperties.ContainsKey("avatarVersion"))
            {
                try { return System.Convert.ToInt32(player.CustomProperties["avatarVersion"]); }
                catch { }
            }
            return 0;
        }

        private MultiplayerPlayer FindPhotonPlayerById(int photonPlayerId)
        {
            // With no connection there is no player list to search, so null is returned at once.
            if (!MultiplayerNetwork.connected) return null;
            foreach (var p in MultiplayerNetwork.playerList)
            {
                if (p != null && p.ID == photonPlayerId)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Sets an Image to a player's avatar, using cached sprites when possible and downloading
        /// otherwise. Overrides take effect only when set: a non-empty URL, a user id above 0, and
        /// a version of 0 or more (the default -1 means "read from the player").
        /// </summary>
        public IEnumerator LoadAvatarToUIImage(
            Image target,
            MultiplayerPlayer player,
            string avatarUrlOverride = null,
            int userIdOverride = 0,
            int avatarVersionOverride = -1)
        {
            if (target == null) yield break;
            string url = !string.IsNullOrEmpty(avatarUrlOverride)
                ? avatarUrlOverride
                : GetAvatarUrlFromPhotonPlayer(player);
            int userId = userIdOverride > 0
                ? userIdOverride
                : GetUserIdFromPhotonPlayer(player);
            int avatarVer = avatarVersionOverride >= 0
                ? avatarVersionOverride
                : GetAvatarVersionFromPhotonPlayer(player);

            // No URL means nothing to load, so the default avatar is shown immediately.
            if (string.IsNullOrEmpty(url))
            {
                target.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
                target.preserveAspect = true;
                yield break;
            }

            // Cache lookup by user id, version and URL needs a real account id; with userId 0 this
            // step is skipped and the URL-only download below is used.
            if (userId > 0 && UnifiedImageCache.TryGetAvatarSprite(userId, avatarVer, url, out Sprite quick))
            {
                target.sprite = quick;
                target.preserveAspect = true;
                yield break;
            }

            Texture2D tex = null;
            if (userId > 0)
            {
                // Account avatars go through the version-aware download, so a new avatar_version
                // can replace a stale cached image.
                yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVer, url, t => tex = t);
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", t => tex = t);
            }

            // The Image may have been destroyed while the download was pending; Unity's null check
            // catches that before the sprite is set.
            if (target == null) yield break;

            // The downloaded texture only signals success; the sprite itself is read back from the
            // cache that the download filled.
            target.sprite = tex != null
                ? GetCachedAvatarSprite(userId, avatarVer, url)
                : UnifiedImageCache.GetDefaultAvatarSprite();
            target.preserveAspect = true;
        }

        /// <summary>
        /// Looks up a sprite in three steps: versioned account cache, then URL cache with the
        /// "avatar_" prefix, then the default avatar, so the result is never left empty by these
        /// lookups.
        /// </summary>
        static Sprite GetCachedAvatarSprite(int userId, int avatarVersion, string url)
        {
            if (userId > 0 && UnifiedImageCache.TryGetAvatarSprite(userId, avatarVersion, url, out Sprite avatarSprite))
                return avatarSprite;
            if (UnifiedImageCache.TryGetSprite(url, out Sprite urlSprite, "avatar_"))
                return urlSprite;
            return UnifiedImageCache.GetDefaultAvatarSprite();
        }

        public bool IsMvpPanelActive => MvpPanelView != null && MvpPanelView.IsVisible;

        /// <summary>
        /// Both flags are required: activeInHierarchy covers inactive parents and activeSelf covers
        /// the panel's own toggle.
        /// </summary>
        bool IsEndGamePanelActive => EndGamePanel != null
            && EndGamePanel.activeInHierarchy && EndGamePanel.activeSelf;

        public bool IsEndGamePanelVisible() => IsEndGamePanelActive;

        /// <summary>Timer/счёт HUD только во время игры, не под MVP/результатами.</summary>
        public bool CanShowTimerScoreHolder()
        {
            // The timer and score HUD may show only while neither the MVP panel nor the results
            // panel is up.
            return !IsMvpPanelActive && !IsEndGamePanelActive;
        }

        public void SetTimerScoreHolderVisible(bool visible)
        {
            // ResolvePlayerHUDPanel may return null; then the visibility change is silently
            // skipped.
            ResolvePlayerHUDPanel()?.SetTimerScoreHolderVisible(visible);
        }

        public void SetTimerHolderVisible(bool visible)
        {
            ResolvePlayerHUDPanel()?.SetTimerHolderVisible(visible);
        }

        public void SetTimerScorePanelVisible(bool visible)
        {
            ResolvePlayerHUDPanel()?.SetTimerScorePanelVisible(visible);
        }

        public void SetTimerScoreHolderCanvasGroup(float alpha, bool interactable, bool blocksRaycasts)
        {
            ResolvePlayerHUDPanel()?.SetTimerScoreHolderCanvasGroup(alpha, interactable, blocksRaycasts);
        }

        /// <summary>
        /// Re-hides the match HUD while the MVP or results panel is active. The activeSelf checks
        /// avoid redundant calls when the element is already hidden. Both blocks can run in one
        /// call if both panels are active.
        /// </summary>
        void EnforceMatchEndUiHudSuppression()
        {
            if (IsMvpPanelActive)
            {
                if (TimerScoreHolder != null && TimerScoreHolder.activeSelf)
                    SetTimerScoreHolderVisible(false);
                if (TimerHolder != null && TimerHolder.activeSelf)
                    SetTimerHolderVisible(false);
                if (TimerScorePanel != null && TimerScorePanel.activeSelf)
                    SetTimerScorePanelVisible(false);
                BombModeUIController.Resolve()?.SuppressMatchOverlayHud();
            }

            if (IsEndGamePanelActive)
            {
                // On the results screen the health HUD object is deactivated directly here, in
                // addition to the timer elements also hidden under MVP.
                if (PlayerHUDPanel != null && PlayerHUDPanel.activeSelf)
                    PlayerHUDPanel.SetActive(false);
                if (TimerScoreHolder != null && TimerScoreHolder.activeSelf)
                    SetTimerScoreHolderVisible(false);
                if (TimerHolder != null && TimerHolder.activeSelf)
                    SetTimerHolderVisible(false);
                if (TimerScorePanel != null && TimerScorePanel.activeSelf)
                    SetTimerScorePanelVisible(false);
                BombModeUIController.Resolve()?.SuppressMatchOverlayHud();
            }
        }

        /// <summary>Меню/загрузка карты/результаты — HUD здоровья не показывать.</summary>
        bool ShouldHidePlayerHudPanel()
        {
            if (IsEndGamePanelActive)
                return true;
            if (GameManager.instance != null && GameManager.instance.IsMapLoadingScreenActive())
                return true;
            if (IsSpawnMenuVisible())
                return true;
            if (IsAwaitingFirstSpawnAfterTeamPick())
                return true;
            return false;
        }

        /// <summary>
        /// Hides the health HUD only when it is active and one of the pre-combat or results
        /// conditions holds; it never shows the HUD.
        /// </summary>
        void EnforcePreCombatHudSuppression()
        {
            if (!ShouldHidePlayerHudPanel())
                return;
            if (PlayerHUDPanel != null && PlayerHUDPanel.activeSelf)
                SetPlayerHudVisible(false);
        }

        public bool IsMatchEndPresentationBeforeResults()
        {
            // True from the moment match-end flow starts until the results panel becomes active,
            // which covers the MVP stage.
            return _matchEndFlowActive && !IsEndGamePanelActive;
        }

        /// <summary>
        /// Match-end MVP entry point. It runs only once per match end, marks the flow as active,
        /// and starts FadeInMVPPanel, which then shows the results panel.
        /// </summary>
        public void ShowMVPPanel(MultiplayerTeams.Team winnerTeam, string mvpNickname, int mvpKills, int mvpUserId = 0)
        {
            // The guard comes before any stop or start, so a second match-end call leaves the
            // running MVP presentation untouched.
            if (_matchEndFlowActive)
            {
                Debug.Log("[MVP] ShowMVPPanel skipped — match end flow already active");
                return;
            }

            // Without an MVP panel, the flow is still marked active and the results panel is shown
            // at once, so match end is never skipped.
            if (MVPPanel == null)
            {
                Debug.LogError("[MVP] MVPPanel не назначен в инспекторе! Пробуем EndGamePanel напрямую.");
                _matchEndFlowActive = true;
                ShowEndGamePanel();
                return;
            }

            _matchEndFlowActive = true;

            if (mvpPanelCoroutine != null)
            {
                StopCoroutine(mvpPanelCoroutine);
                Debug.Log("[MVP] ⚠️ Остановлена старая FadeInMVPPanel()");
            }

            // The winner is set and read back, and the team read back is used. If that read
            // returns spectators, the team passed in is used instead, so the header shows a team
            // whenever a non-spectator was given.
            SetWinnerTeam(winnerTeam);
            var mvpScoreWinner = GetWinnerTeam();
            if (mvpScoreWinner == MultiplayerTeams.Team.spectators)
                mvpScoreWinner = winnerTeam;
            Debug.Log($"[MVP] ShowMVPPanel: scoreWinner={mvpScoreWinner}, mvp={mvpNickname}, kills={mvpKills}");
            HideTeamVictoryObjects();
            PlayVictorySoundForTeam(mvpScoreWinner);

            ApplyMvpTeamColor(mvpScoreWinner);

            if (MVPWinnerTeamText != null)
            {
                string teamName = mvpScoreWinner == MultiplayerTeams.Team.blue ? "СПЕЦНАЗ"
                    : mvpScoreWinner == MultiplayerTeams.Team.red ? "ТЕРРОРИСТЫ" : "МАТЧ";
                // Spectators get a neutral match-over header instead of a team victory line.
                MVPWinnerTeamText.text = mvpScoreWinner == MultiplayerTeams.Team.spectators
                    ? "МАТЧ ОКОНЧЕН"
                    : $"{teamName} ПОБЕДИЛИ!";
            }

            if (MVPPlayerText != null)
            {
                MVPPlayerText.text = GameLocalization.Translate($"MVP: {mvpNickname}\n" + "за наибольшее количество убийств");
            }

            // Dropped-weapon presentation stays suppressed from here until HideRoundMVPPanel or
            // the round fade-out lifts it.
            WeaponDropManager.Instance?.SetDropsPresentationSuppressed(true);
            BeginMvpAvatarLoad(mvpUserId, mvpNickname);

            BombModeUIController.Resolve()?.OnRoundMvpPanelShown();

            mvpPanelCoroutine = FadeInMVPPanel();
            StartCoroutine(mvpPanelCoroutine);
        }

        /// <summary>
        /// Shows a per-round MVP panel with a countdown. Unlike ShowMVPPanel, it does not check or
        /// set the match-end flag, so it can run every round.
        /// </summary>
        public void ShowRoundMVPPanel(MultiplayerTeams.Team winnerTeam, string mvpNickname, string mvpSubtitle,
            float displaySec = 5f, int mvpUserId = 0)
        {
            // Any earlier panel coroutine, round or match-end, is stopped first, so two panel
            // timers never fade the same view.
            if (mvpPanelCoroutine != null)
                StopCoroutine(mvpPanelCoroutine);

            if (MVPPanel == null)
            {
                Debug.LogError("[MVP] MVPPanel не назначен в инспекторе!");
                return;
            }

            BombModeUIController.Resolve()?.OnRoundMvpPanelShown();

            PlayVictorySoundForTeam(winnerTeam);

            ApplyMvpTeamColor(winnerTeam);

            if (MVPWinnerTeamText != null)
            {
                // Every team other than blue, spectators included, gets the red-team name here.
                string teamName = winnerTeam == MultiplayerTeams.Team.blue ? "СПЕЦНАЗ" : "ТЕРРОРИСТЫ";
                MVPWinnerTeamText.text = GameLocalization.Translate($"{teamName} ПОБЕДИЛИ!");
            }

            if (MVPPlayerText != null)
            {
                // When the nickname is empty or is just a team name, only the subtitle is shown;
                // otherwise the MVP line goes above it. The result is kept so the countdown can
                // append seconds to it.
                if (string.IsNullOrEmpty(mvpNickname) || mvpNickname == "СПЕЦНАЗ" || mvpNickname == "ТЕРРОРИСТЫ")
                    _mvpRoundHeaderBase = mvpSubtitle;
                else
                    _mvpRoundHeaderBase = $"MVP: {mvpNickname}\n{mvpSubtitle}";
                MVPPlayerText.text = _mvpRoundHeaderBase;
            }

            BeginMvpAvatarLoad(mvpUserId, mvpNickname);

            // The display time is raised to at least one second; for example, 0.4 becomes 1.
            mvpPanelCoroutine = FadeInMVPPanelRound(Mathf.Max(1f, displaySec));
            StartCoroutine(mvpPanelCoroutine);
        }

        /// <summary>
        /// Cancels the round panel at once, stopping both the fade timer and any pending avatar
        /// load so neither can write to the hidden view later.
        /// </summary>
        public void HideRoundMVPPanel()
        {
            if (mvpPanelCoroutine != null)
            {
                StopCoroutine(mvpPanelCoroutine);
                mvpPanelCoroutine = null;
            }
            if (_mvpAvatarCoroutine != null)
            {
                StopCoroutine(_mvpAvatarCoroutine);
                _mvpAvatarCoroutine = null;
            }
            if (MvpPanelView != null)
            {
                MvpPanelView.CanvasGroup.alpha = 0f;
                MvpPanelView.SetVisible(false);
            }
            WeaponDropManager.Instance?.SetDropsPresentationSuppressed(false);
            BombModeUIController.Resolve()?.OnRoundMvpPanelHidden();
        }

        void ApplyMvpTeamColor(MultiplayerTeams.Team winnerTeam)
        {
            // Any team other than blue gets the red color.
            Color teamColor = winnerTeam == MultiplayerTeams.Team.blue ? MvpTeamBlue : MvpTeamRed;
            MvpPanelView?.ApplyTeamColor(teamColor, MvpPanelImageAlpha);
        }

        /// <summary>
        /// Shows the default avatar at once and starts loading the real one. It resets the sprite
        /// first so an avatar from an earlier MVP never shows for the new one. If no user id is
        /// given, it looks one up by nickname; if none is found, the default stays.
        /// </summary>
        void BeginMvpAvatarLoad(int mvpUserId, string mvpNickname)
        {
            if (MVPPlayerAvatarImage == null)
                return;

            // A previous load is stopped so it cannot overwrite the new MVP's avatar when it
            // finishes late.
            if (_mvpAvatarCoroutine != null)
            {
                StopCoroutine(_mvpAvatarCoroutine);
                _mvpAvatarCoroutine = null;
            }

            MVPPlayerAvatarImage.gameObject.SetActive(true);
            MVPPlayerAvatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
            MVPPlayerAvatarImage.enabled = true;

            int avatarUserId = mvpUserId > 0 ? mvpUserId : ResolveUserIdByNickname(mvpNickname);
            if (avatarUserId > 0)
                _mvpAvatarCoroutine = StartCoroutine(LoadMvpAvatarCoroutine(avatarUserId));
        }

        /// <summary>
        /// Returns the userId of the first player with this exact nickname that has a userId
        /// property. Players with the name but no property are skipped. An int is returned
        /// directly; other values are parsed from text.
        /// </summary>
        static int ResolveUserIdByNickname(string nickname)
        {
            if (string.IsNullOrEmpty(nickname) || MultiplayerNetwork.playerList == null)
                return 0;
            for (int i = 0; i < MultiplayerNetwork.playerList.Length; i++)
            {
                var p = MultiplayerNetwork.playerList[i];
                if (p == null || p.NickName != nickname)
                    continue;
                if (p.CustomProperties != null && p.CustomProperties.ContainsKey("userId"))
                {
                    object v = p.CustomProperties["userId"];
                    if (v is int vi) return vi;
                    if (v != null && int.TryParse(v.ToString(), out int vo)) return vo;
                }
            }
            return 0;
        }

        /// <summary>
        /// Blue plays the CT victory clip and every other team plays the terrorists clip; a missing
        /// clip or audio source plays nothing.
        /// </summary>
        private void PlayVictorySoundForTeam(MultiplayerTeams.Team winnerTeam)
        {
            if (GameManager.instance == null) return;

            AudioClip victoryClip = winnerTeam == MultiplayerTeams.Team.blue
                ? GameManager.instance.ctVictorySound
                : GameManager.instance.terroristsVictorySound;

            if (victoryClip == null || victoryAudioSource == null) return;

            // Stopping first restarts playback from the start if a victory clip is already
            // playing.
            victoryAudioSource.Stop();
            victoryAudioSource.clip = victoryClip;
            victoryAudioSource.volume = 1f;
            victoryAudioSource.Play();
        }

        /// <summary>
        /// Finds the MVP's profile image URL and applies the sprite. For the local profile user,
        /// the stored session URL is used; otherwise the server is asked by userId. It ends quietly
        /// with the default avatar kept if no URL can be found.
        /// </summary>
        private IEnumerator LoadMvpAvatarCoroutine(int userId)
        {
            if (MVPPlayerAvatarImage == null)
            {
                yield break;
            }

            string profileImageUrl = null;

            if (ProfileManager.instance != null && ProfileManager.instance.userId == userId)
            {
                string storedAvatarUrl = SessionManager.GetStoredString("ProfileImageUrl", "");
                if (!string.IsNullOrEmpty(storedAvatarUrl))
                {
                    profileImageUrl = storedAvatarUrl;
                }
            }

            if (string.IsNullOrEmpty(profileImageUrl))
            {
                WWWForm form = new WWWForm();
                form.AddField("userId", userId);

                // The endpoint is the configured server URL with trailing slashes removed plus the
                // script name, so a server URL with or without a final slash gives the same
                // address; a fixed base is used when ProfileManager is absent.
                string getAvatarUrl = (ProfileManager.instance != null ? ProfileManager.instance.serverUrl : "https://tallafen.example/TS/").TrimEnd('/') + "/get_avatar_map.php";

                // The using block disposes the request once the response has been read, on both
                // success and failure.
                using (UnityWebRequest www = UnityWebRequest.Post(getAvatarUrl, form))
                {
                    yield return www.SendWebRequest();

                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        try
                        {
                            // A malformed JSON body is caught and logged, leaving the URL empty so
                            // the coroutine ends below.
                            PlayerProfileResponse response = JsonUtility.FromJson<PlayerProfileResponse>(www.downloadHandler.text);
                            if (response != null && !string.IsNullOrEmpty(response.profile_image))
                            {
                                profileImageUrl = response.profile_image;
                            }
                        }
                        catch (System.Exception e)
                        {
                            Debug.LogWarning($"[MVP] Avatar JSON: {e.Message}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"[MVP] Avatar API: {www.error}");
                    }
                }
            }

            if (string.IsNullOrEmpty(profileImageUrl))
                yield break;

            // A sprite already cached under the "avatar_" prefix is applied without a new
            // download.
            if (UnifiedImageCache.TryGetSprite(profileImageUrl, out Sprite cachedSprite, "avatar_") && cachedSprite != null)
            {
                if (MVPPlayerAvatarImage != null)
                    MVPPlayerAvatarImage.sprite = cachedSprite;
                // Clearing the handle on every finish path stops BeginMvpAvatarLoad and
                // HideRoundMVPPanel from stopping an already finished coroutine.
                _mvpAvatarCoroutine = null;
                yield break;
            }

            // The download is keyed by the user id as text; the callback checks again for the
            // Image and a non-null sprite, since either can be gone by then.
            yield return MessageItem.LoadAvatarCached(profileImageUrl, userId.ToString(), (sprite) =>
            {
                if (MVPPlayerAvatarImage != null && sprite != null)
                    MVPPlayerAvatarImage.sprite = sprite;
            });
            _mvpAvatarCoroutine = null;
        }

        /// <summary>
        /// Shows the round panel at full opacity, then counts down whole seconds in the header.
        /// After that it fades out over 0.2 s, hides the panel, and lifts the drop suppression.
        /// </summary>
        private IEnumerator FadeInMVPPanelRound(float displaySec)
        {
            MvpPanelView.SetVisible(true);
            var canvasGroup = MvpPanelView.CanvasGroup;
            canvasGroup.alpha = 1f;

            // If ShowRoundMVPPanel had no text component to set a header on, the current text is
            // reused as the countdown base.
            if (string.IsNullOrEmpty(_mvpRoundHeaderBase) && MVPPlayerText != null)
                _mvpRoundHeaderBase = MVPPlayerText.text;

            // The count is rounded up, so 2.3 seconds shows 3, 2, 1 and lasts three real seconds;
            // at least one tick always runs.
            int totalSec = Mathf.Max(1, Mathf.CeilToInt(displaySec));
            for (int sec = totalSec; sec > 0; sec--)
            {
                if (MVPPlayerText != null)
                    MVPPlayerText.text = GameLocalization.Translate($"{_mvpRoundHeaderBase}\n{sec} с");
                // Real-time waits keep the countdown running even when Time.timeScale is 0 or
                // slowed.
                yield return new WaitForSecondsRealtime(1f);
            }

            float fadeOutDuration = 0.2f;
            float elapsed = 0f;
            while (elapsed < fadeOutDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                // Elapsed time is unscaled for the same reason; Lerp clamps the fraction, so once
                // elapsed reaches 0.2 the alpha is 0.
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / fadeOutDuration);
                yield return null;
            }
            canvasGroup.alpha = 0f;
            MvpPanelView.SetVisible(false);
            // Clearing the handle marks the round panel as done, so a later Show or Hide call has
            // nothing to stop.
            mvpPanelCoroutine = null;
            WeaponDropManager.Instance?.SetDropsPresentationSuppressed(false);
            BombModeUIController.Resolve()?.OnRoundMvpPanelHidden();
        }

        /// <summary>
        /// Match-end MVP stage. It shows the panel at full opacity at once, with no fade-in, hides
        /// the timers, plays the flyby music, then waits six real-time seconds. It then fades the
        /// panel out over 0.2 s and calls ShowEndGamePanel.
        /// </summary>
        private IEnumerator FadeInMVPPanel()
        {
            MvpPanelView.SetVisible(true);

            if (TimerScoreHolder != null)
                SetTimerScoreHolderVisible(false);
            if (TimerHolder != null)
                SetTimerHolderVisible(false);
            if (TimerScorePanel != null)
                SetTimerScorePanelVisible(false);
            BombModeUIController.Resolve()?.OnRoundMvpPanelShown();

            var canvasGroup = MvpPanelView.CanvasGroup;

            canvasGroup.alpha = 1f;
            Debug.Log("[MVP] ✅ MVP панель МГНОВЕННО видима");

            if (GameManager.instance != null && GameManager.instance.flybyMusicClip != null)
            {
                // Music uses its own audio source, separate from the victory sound, so both can
                // play together; loop is off so the track plays once.
                mvpAudioSource.Stop();
                mvpAudioSource.clip = GameManager.instance.flybyMusicClip;
                mvpAudioSource.loop = false;
                mvpAudioSource.volume = 1f;
                mvpAudioSource.Play();
                Debug.Log($"[MVP] ✅ Музыка пролётки запущена: {GameManager.instance.flybyMusicClip.name}");
            }
            else if (GameManager.instance == null)
            {
                Debug.LogError("[MVP] ❌ GameManager.instance = NULL!");
            }
            else if (GameManager.instance.flybyMusicClip == null)
            {
                Debug.LogError("[MVP] ❌ flybyMusicClip = NULL! Установите музыку в Inspector!");
            }

            // This six-second real-time wait sets how long the MVP stage lasts before results; it
            // is not affected by timeScale.
            yield return new WaitForSecondsRealtime(6f);

            Debug.Log("[MVP] Исчезаю MVP панель, показываю EndGamePanel");
            float fadeOutDurationEnd = 0.2f;
            float elapsed = 0f;

            while (elapsed < fadeOutDurationEnd)
            {
                elapsed += Time.unscaledDeltaTime;
                float alpha = Mathf.Lerp(1f, 0f, elapsed / fadeOutDurationEnd);
                canvasGroup.alpha = alpha;
                yield return null;
            }

            canvasGroup.alpha = 0f;
            MvpPanelView.SetVisible(false);

            ShowEndGamePanel();
        }

        /// <summary>
        /// Shows the results panel and marks match-end flow as active, so a direct call, without
        /// the MVP stage, also blocks a later ShowMVPPanel.
        /// </summary>
        public void ShowEndGamePanel()
        {
            Debug.Log("[EndGame] ShowEndGamePanel() called");
            if (EndGamePanel == null)
            {
                Debug.LogError("[EndGame] EndGamePanel не назначен в инспекторе!");
                return;
            }

            if (!_matchEndFlowActive)
                _matchEndFlowActive = true;

            SetPlayerHudVisible(false);
            if (TimerScoreHolder != null)
                SetTimerScoreHolderVisible(false);
            if (TimerHolder != null)
                SetTimerHolderVisible(false);
            if (TimerScorePanel != null)
                SetTimerScorePanelVisible(false);
            BombModeUIController.Resolve()?.SuppressMatchScoreHud();

            ApplyCanvasLayerStack(false);

            var panelGroup = EndGamePanel.GetComponent<CanvasGroup>();
            // The panel counts as already shown when it is active and either has no CanvasGroup or
            // is at least 95% opaque; for example, alpha 0.97 is ready, 0.5 is not.
            bool panelAlreadyReady = EndGamePanel.activeInHierarchy && (panelGroup == null || panelGroup.alpha >= 0.95f);
            if (!panelAlreadyReady)
                endGameResultsPanel?.PrepareForMatchEndDisplay();
            // A panel that is already shown is only snapped to fully opaque and interactive and
            // reinitialized, skipping preparation and the fade.
            if (panelAlreadyReady)
            {
                if (panelGroup != null)
                {
                    panelGroup.alpha = 1f;
                    panelGroup.blocksRaycasts = true;
                    panelGroup.interactable = true;
                }
                endGameResultsPanel?.Initialize();
                Debug.Log("[EndGame] ShowEndGamePanel — панель уже видима, только Initialize");
                return;
            }

            // A running fade is stopped before a new one starts, so two fades never drive the
            // panel at once.
            if (_fadeInEndGameCoroutine != null)
                StopCoroutine(_fadeInEndGameCoroutine);
            _fadeInEndGameCoroutine = StartCoroutine(FadeInEndGamePanel());
        }

    }
}
