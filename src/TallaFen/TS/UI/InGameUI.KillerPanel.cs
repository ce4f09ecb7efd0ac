/*
 * Partial InGameUI logic for the death and spawn screens: it shows and hides the killer panel and
 * death portrait, switches the radar into spectator mode, keeps killfeed entries visible outside
 * the HUD and filters out repeated killfeed signatures. It also builds team spawn cards, runs the
 * automatic team pick countdown and loads profile data and avatars over HTTP. Most panel calls go
 * through ResolvePlayerHUDPanel, which finds and caches the HUD once, and through
 * ResolveKillerPanel, which reads the killer panel from that HUD. The avatar coroutines share two
 * collections so that a URL is downloaded once while other images wait for its result.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>
        /// Set by BeginKillerPresentation; in this file only HideKillerPanelImmediate clears it.
        /// HideKillerPanelOnly leaves it set.
        /// </summary>
        public bool IsKillerPresentationPending => _killerPresentationPending;

        public void BeginKillerPresentation() => _killerPresentationPending = true;

        /// <summary>
        /// Does nothing when no HUD panel can be found; ResolvePlayerHUDPanel logs that case once.
        /// </summary>
        public void SetSpectatorRadarTarget(PlayerStats target) =>
            ResolvePlayerHUDPanel()?.SetSpectatorRadarTarget(target);

        /// <summary>
        /// A request to show the radar is silently turned into a hide when there is no live
        /// spectator target, when the player HUD should be hidden, or when the stalker radar is
        /// suppressed. The caller cannot force it visible.
        /// </summary>
        public void SetSpectatorRadarVisible(bool visible)
        {
            if (visible)
            {
                if (!HasLiveSpectatorRadarTarget || ShouldHidePlayerHudPanel() || IsStalkerRadarSuppressed())
                    visible = false;
            }

            // Fetched after the request is settled so that both the show path and the hide path
            // use the same manager. A null manager still lets the layout change and the hide steps
            // run.
            RadarManager radarManager = GetRadarManagerCached();
            if (visible)
            {
                // The spectator layout is applied before the radar is touched. The manager is then
                // marked as having a dead local player, any open full map is closed, and only then
                // is the radar UI switched on and woken.
                ApplySpectatorHudLayout(true);
                if (radarManager != null)
                {
                    radarManager.SetLocalPlayerDead(true);
                    radarManager.CloseFullMapMode();
                    SetRadarUiActive(radarManager, true);
                    radarManager.WakeAfterHudShown();
                }

                return;
            }

            // On hide, the full map is closed first so it cannot stay open after the radar UI
            // turns off. The spectator layout is not reverted here.
            if (radarManager != null)
            {
                radarManager.CloseFullMapMode();
                SetRadarUiActive(radarManager, false);
            }

            // The radar view and full map image are hidden even when no manager exists, so a
            // missing manager cannot leave them on screen.
            SetHudElementSpectatorVisible(RadarView, false);
            if (FullMapRawImage != null)
                SetGameObjectActiveIfChanged(FullMapRawImage.gameObject, false);
        }

        /// <summary>
        /// A missing panel is logged and the call ends. If the HUD is missing as well,
        /// ResolvePlayerHUDPanel may log its own error too. All arguments go to KillerPanelUI.Show
        /// unchanged, including autoHideSeconds, which defaults to 3.
        /// </summary>
        public void ShowKillerPanelFull(string killerNickname, int killerId, string avatarUrl, string killerClan, int damageToKiller, int damageFromKiller, string fonMiniUrl = "", int fonMiniOn = 0, int killerWeaponId = -1, string killerWeaponName = "", int killerWeaponSkinId = -1, MultiplayerPlayer killerPlayer = null, float autoHideSeconds = 3f)
        {
            KillerPanelUI killerPanelUI = ResolveKillerPanel();
            if (killerPanelUI == null)
            {
                UnityEngine.Debug.LogError("[InGameUI] Компонент KillerPanelUI не назначен и не найден на HUD.");
                return;
            }
            killerPanelUI.Show(killerNickname, killerId, avatarUrl, killerClan, damageToKiller, damageFromKiller, fonMiniUrl, fonMiniOn, killerWeaponId, killerWeaponName, killerWeaponSkinId, killerPlayer, autoHideSeconds);
        }

        public void UpdatePlayerVitalsUI(int health, int maxHealth, int armor, int maxArmor)
        {
            ResolvePlayerHUDPanel()?.UpdateVitals(health, maxHealth, armor, maxArmor);
        }

        /// <summary>
        /// Falls back to white when no HUD panel exists, so callers always get a usable colour.
        /// </summary>
        public Color PlayerHealthTextColor => ResolvePlayerHUDPanel()?.HealthTextColor ?? Color.white;

        /// <summary>
        /// The panel is read from the HUD and is not cached here. SetCoroutineHost(this) runs on
        /// every successful resolve, so the panel already has this component before any of the
        /// forwarding calls below reach it.
        /// </summary>
        private KillerPanelUI ResolveKillerPanel()
        {
            PlayerHUDPanelUI hud = ResolvePlayerHUDPanel();
            KillerPanelUI panel = hud?.KillerPanelUI;
            if (panel != null)
                panel.SetCoroutineHost(this);
            return panel;
        }

        /// <summary>
        /// The search includes inactive objects, so a HUD that starts disabled is still found.
        /// While nothing is found, each call searches the scene again, but the error is logged only
        /// the first time because playerHUDPanelMissingLogged stays true afterwards.
        /// </summary>
        private PlayerHUDPanelUI ResolvePlayerHUDPanel()
        {
            if (playerHUDPanelUI == null)
                playerHUDPanelUI = FindFirstObjectByType<PlayerHUDPanelUI>(FindObjectsInactive.Include);

            if (playerHUDPanelUI == null && !playerHUDPanelMissingLogged)
            {
                UnityEngine.Debug.LogError("[InGameUI] Компонент PlayerHUDPanelUI не назначен и не найден на HUD.");
                playerHUDPanelMissingLogged = true;
            }

            return playerHUDPanelUI;
        }

        public void HideKillerPanelOnly()
        {
            ResolveKillerPanel()?.HidePanelOnly();
        }

        /// <summary>
        /// Clears the pending presentation flag even when no panel exists, so a missing panel
        /// cannot leave it stuck at true.
        /// </summary>
        public void HideKillerPanelImmediate()
        {
            ResolveKillerPanel()?.HideImmediate();
            _killerPresentationPending = false;
        }

        /// <summary>
        /// Only killerId reaches the panel. With no panel the call returns quietly, with no log of
        /// its own.
        /// </summary>
        public void OnPlayerKilled(int killerId, int damageDealt, int damageReceived)
        {
            KillerPanelUI panel = ResolveKillerPanel();
            if (panel == null)
                return;

            panel.OnPlayerKilled(killerId);
        }

        /// <summary>Простая обёртка для запуска показа killer-панели без дополнительных параметров.</summary>
        public void ShowKillerPanel(string killerNickname, int killerId, string avatarUrl)
        {
            // The placeholder values match the optional defaults of ShowKillerPanelFull: empty
            // strings, zero damage, -1 for weapon and skin ids, no player and a 3 second auto
            // hide.
            ShowKillerPanelFull(killerNickname, killerId, avatarUrl,
                                string.Empty, 0, 0,
                                string.Empty, 0, -1,
                                string.Empty, -1, null, 3f);
        }

        /// <summary>Показать портрет при смерти игрока.</summary>
        public void ShowKillerDeathPortrait(Texture2D portrait)
        {
            // Ownership of the portrait texture passes into this method. When there is no panel to
            // take it, the texture is destroyed here so it does not stay alive in memory.
            KillerPanelUI panel = ResolveKillerPanel();
            if (panel == null)
            {
                if (portrait != null) Destroy(portrait);
                UnityEngine.Debug.LogError("[InGameUI] Компонент KillerPanelUI не назначен и не найден на HUD.");
                return;
            }
            panel.ShowDeathPortrait(portrait);
        }

        /// <summary>Сразу убрать портрет смерти.</summary>
        public void HideKillerDeathPortraitImmediate()
        {
            ResolveKillerPanel()?.HideDeathPortraitImmediate();
        }

        #region Killfeed

        /// <summary>
        /// The Conditional attribute removes every call to this method, along with the building of
        /// its argument, from builds that do not define UNITY_EDITOR.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private static void LogDuplicateKillfeedSkipped(string signature)
        {
            UnityEngine.Debug.Log($"[KILLFEED] ⏭️ Duplicate skipped: {signature}");
        }

        /// <summary>
        /// Runs once per component, guarded by _killfeedEntryTemplatePrepared. A template that
        /// lives in a loaded scene, where scene.IsValid() is true, is moved under this transform.
        /// Every template is then deactivated so it never appears as a live entry. As a result,
        /// copies made from it start inactive.
        /// </summary>
        private void PrepareKillfeedEntryPrefabTemplate()
        {
            if (KillfeedEntryPrefab == null || _killfeedEntryTemplatePrepared)
                return;

            _killfeedEntryTemplatePrepared = true;
            if (KillfeedEntryPrefab.scene.IsValid())
                KillfeedEntryPrefab.transform.SetParent(base.transform, false);
            KillfeedEntryPrefab.SetActive(false);
        }

        private GameObject InstantiateKillfeedEntryObject()
        {
            // Instantiates under KillfeedContainer with worldPositionStays false, so the copy
            // takes its layout from the container rather than keeping the template's world
            // position.
            GameObject go = UnityEngine.Object.Instantiate(KillfeedEntryPrefab, KillfeedContainer, false);
            KillfeedEntry entry = go.GetComponent<KillfeedEntry>();
            // The entry script may sit on the root or on a child. The true argument lets
            // GetComponentInChildren find it on inactive children, which every fresh copy has.
            if (entry == null)
                entry = go.GetComponentInChildren<KillfeedEntry>(true);

            // The chain is activated from the entry upward, so the entry, the copy's root and any
            // inactive container above it all end up active in the hierarchy.
            if (entry != null)
            {
                entry.EnsureRunnable();
                ForceActivateTransformChain(entry.transform);
            }
            else
            {
                go.SetActive(true);
                ForceActivateTransformChain(go.transform);
            }

            return go;
        }

        /// <summary>
        /// The host is created lazily, once. It is anchored and pivoted at the top-left corner of
        /// its parent with zero size, so it acts as a fixed point for the container. It attaches to
        /// the in-game root canvas when one is assigned and to this transform otherwise.
        /// </summary>
        private void EnsureKillfeedPinnedHost()
        {
            if (_killfeedPinnedHost != null)
                return;

            Transform parent = ingameRootCanvas != null
                ? ingameRootCanvas.transform
                : base.transform;

            var go = new GameObject("KillfeedPinnedHost", typeof(RectTransform));
            _killfeedPinnedHost = go.GetComponent<RectTransform>();
            _killfeedPinnedHost.SetParent(parent, false);
            _killfeedPinnedHost.anchorMin = new UnityEngine.Vector2(0f, 1f);
            _killfeedPinnedHost.anchorMax = new UnityEngine.Vector2(0f, 1f);
            _killfeedPinnedHost.pivot = new UnityEngine.Vector2(0f, 0.5f);
            _killfeedPinnedHost.anchoredPosition = UnityEngine.Vector2.zero;
            _killfeedPinnedHost.sizeDelta = UnityEngine.Vector2.zero;
            _killfeedPinnedHost.localScale = UnityEngine.Vector3.one;
        }

        /// <summary>
        /// Переносим контейнер в фиксированный хост под InGameUICanvas — виден даже если родной HUD скрыт.
        /// </summary>
        private void EnsureKillfeedHostOutsideHud()
        {
            // The pinned host is created before the type check, so a container that is not a
            // RectTransform still causes the host to exist but is left where it is.
            if (KillfeedContainer == null)
                return;

            EnsureKillfeedPinnedHost();

            RectTransform containerRect = KillfeedContainer as RectTransform;
            if (containerRect == null)
                return;

            // The container is moved when it sits anywhere under the HUD panel or when its parent
            // is not the host. Once it sits directly under the host, later calls only reactivate
            // it.
            bool insideHud = PlayerHUDPanel != null && KillfeedContainer.IsChildOf(PlayerHUDPanel.transform);
            if (insideHud || containerRect.parent != _killfeedPinnedHost)
            {
                // worldPositionStays is true, so the container keeps its on-screen position after
                // the move. SetAsLastSibling places it last among the host's children, so it draws
                // after its siblings.
                containerRect.SetParent(_killfeedPinnedHost, true);
                containerRect.SetAsLastSibling();
                if (insideHud)
                    UnityEngine.Debug.Log("[KILLFEED] KillfeedContainer вынесен из PlayerHUDPanel — виден при скрытом HUD");
            }

            // Runs on every call, even when nothing was moved, so a container hidden elsewhere is
            // turned back on.
            KillfeedContainer.gameObject.SetActive(true);
        }

        // Каждый родитель должен быть активен ДО того как дочерний объект получит Awake.
        // Исходный префаб статически выключен — Unity пропускает его Awake/OnEnable.
        private static void ForceActivateTransformChain(UnityEngine.Transform leaf)
        {
            // Walks from the leaf up to the scene root and activates only objects whose own flag
            // is off. Awake and OnEnable run once every ancestor is active. For example, with an
            // inactive container above an inactive entry, both are switched on.
            if (leaf == null) return;
            for (UnityEngine.Transform t = leaf; t != null; t = t.parent)
                if (!t.gameObject.activeSelf)
                    t.gameObject.SetActive(true);
        }

        /// <summary>
        /// Returns true when the same non-empty signature was recorded within its window. A null or
        /// empty signature is never treated as a duplicate and is not recorded.
        /// </summary>
        private bool TrySkipDuplicateKillfeed(string signature)
        {
            if (string.IsNullOrEmpty(signature))
                return false;

            float now = UnityEngine.Time.time;
            // Expired entries are pruned first. The walk runs backward so that RemoveAt does not
            // shift entries that have not been visited yet. Signatures starting with "event:" use
            // the event window and all others use the general window.
            for (int i = _recentKillfeedOrder.Count - 1; i >= 0; i--)
            {
                (string sig, float time) = _recentKillfeedOrder[i];
                float window = sig.StartsWith("event:", System.StringComparison.Ordinal)
                    ? KillfeedEventDuplicateWindowSeconds
                    : KillfeedDuplicateWindowSeconds;
                // Example with a 2 second window: a signature recorded at 10.0 and seen again at
                // 11.5 is still inside the window and is skipped. Seen at 12.5, it is pruned and
                // then recorded again as new.
                if (now - time > window)
                {
                    _recentKillfeedSignatures.Remove(sig);
                    _recentKillfeedOrder.RemoveAt(i);
                }
            }

            // The set answers the lookup, and the list keeps the time each signature was recorded
            // for pruning. Both are changed together, so every signature in the set has exactly
            // one timed entry in the list.
            if (_recentKillfeedSignatures.Contains(signature))
                return true;

            _recentKillfeedSignatures.Add(signature);
            _recentKillfeedOrder.Add((signature, now));
            return false;
        }

        #endregion Killfeed

        /// <summary>
        /// Each guard logs and returns before anything is created. A team key missing from
        /// PlayersPerTeam counts as having no players.
        /// </summary>
        private void CreateTeamCards(MultiplayerTeams.Team team, Transform container, GameObject templateOriginal)
        {
            if (container == null)
            {
                UnityEngine.Debug.LogError($"[CreateTeamCards] Container for team {team} is NULL!");
                return;
            }

            if (templateOriginal == null)
            {
                UnityEngine.Debug.LogError($"[CreateTeamCards] Template original for team {team} is NULL!");
                return;
            }

            if (!MultiplayerTeams.PlayersPerTeam.ContainsKey(team))
            {
                UnityEngine.Debug.LogWarning($"[CreateTeamCards] No players in {team} team");
                return;
            }

            // The template is switched on for the loop so that copies start active and
            // GetComponentsInChildren, which skips inactive objects by default, finds their Text
            // and Image components. The template's original state is restored at the end.
            bool wasTemplateActive = templateOriginal.activeSelf;
            templateOriginal.SetActive(true);

            // Iterates over a copy of the team list, so changes to the shared team table while
            // cards are built cannot break the loop.
            List<MultiplayerPlayer> teamPlayers = new List<MultiplayerPlayer>(MultiplayerTeams.PlayersPerTeam[team]);

            foreach (MultiplayerPlayer player in teamPlayers)
            {
                // Players with negative ids are bots and get a card only when BotNavSync includes
                // them in the room list.
                if (player.ID < 0 && !BotNavSync.ShouldIncludeBotInRoomList(player))
                    continue;

                // userId may arrive as an int, a long (cast to int) or any value whose text parses
                // as an int. For example, "42" gives 42, while "abc" or a missing key leaves -1.
                int playerUserId = -1;

                if (player.CustomProperties.ContainsKey("userId"))
                {
                    object userIdObj = player.CustomProperties["userId"];
                    if (userIdObj is int userIdInt)
                    {
                        playerUserId = userIdInt;
                    }
                    else if (userIdObj is long userIdLong)
                    {
                        playerUserId = (int)userIdLong;
                    }
                    else if (!int.TryParse(userIdObj?.ToString(), out playerUserId))
                    {
                        playerUserId = -1;
                    }
                }

                GetClanTagFromPhotonPlayer(player);

                GameObject cardCopy = Instantiate(templateOriginal, container);
                cardCopy.name = $"PlayerCard_{player.NickName}_{playerUserId}";

                cardCopy.SetActive(true);

                Text[] allTexts = cardCopy.GetComponentsInChildren<Text>();
                Image[] allImages = cardCopy.GetComponentsInChildren<Image>();

                // Card fields are matched by their order in the template hierarchy: the first Text
                // is the clan tag, the second is the nickname and the last Image is the avatar.
                // Reordering the template's children changes which field gets which value.
                Text clanTagText = allTexts.Length > 0 ? allTexts[0] : null;
                Text nicknameText = allTexts.Length > 1 ? allTexts[1] : null;
                Image avatarImage = allImages.Length > 0 ? allImages[allImages.Length - 1] : null;

                if (nicknameText != null)
                {
                    nicknameText.text = player.NickName ?? "Unknown";
                }

                if (clanTagText != null)
                {
                    // A placeholder text is shown until GetPlayerProfileForSpawnCard replaces it
                    // with the clan tag or an error.
                    clanTagText.text = GameLocalization.Translate("Загрузка...");
                }

                // Server bots get a fixed bot label and the default avatar with no network
                // request. Real players with a usable id and an avatar slot load their profile
                // asynchronously. Anything else is only logged and keeps the placeholder.
                if (IsServerBotSpawnCardPlayer(player, playerUserId))
                {
                    if (clanTagText != null)
                        clanTagText.text = GameLocalization.Translate("[БОТ]");

                    if (avatarImage != null)
                        avatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
                }
                else if (playerUserId >= 0 && avatarImage != null)
                {
                    StartCoroutine(GetPlayerProfileForSpawnCard(playerUserId, clanTagText, avatarImage));
                }
                else
                {
                    UnityEngine.Debug.LogWarning($"[CreateTeamCards] Cannot load profile: userId={playerUserId}, avatarImage={avatarImage != null}");
                }
            }

            if (!wasTemplateActive)
            {
                templateOriginal.SetActive(false);
            }
        }

        /// <summary>
        /// Flow: hide the sliders, wait TIME_BEFORE_AUTO_ASSIGN seconds, and stop if a team was
        /// already picked or the spawn menu no longer applies. Otherwise run a 3 second countdown
        /// on both sliders and then join a random team.
        /// </summary>
        private IEnumerator HandleAutoAssignLogic()
        {
            UnityEngine.Debug.Log("=== HandleAutoAssignLogic Started ===");
            HideTeamPickCountdownSliders();

            yield return new WaitForSeconds(TIME_BEFORE_AUTO_ASSIGN);

            UnityEngine.Debug.Log($"[AutoAssign] {TIME_BEFORE_AUTO_ASSIGN}s passed, HasTeam = {GameManager.instance.HasTeam}");

            if (_spawnTeamPickLocked || GameManager.instance.HasTeam)
            {
                UnityEngine.Debug.Log("[AutoAssign] Player already picked team, exiting");
                HideTeamPickCountdownSliders();
                yield break;
            }

            if (!GameManager.ShouldShowTeamSpawnMenu())
            {
                HideTeamPickCountdownSliders();
                yield break;
            }

            // autoAssignStarted is set only when the countdown actually starts, not when the
            // coroutine is launched.
            autoAssignStarted = true;
            ShowTeamPickCountdownSliders();

            float elapsedTime = 0f;
            float duration = 3f;

            while (elapsedTime < duration)
            {
                elapsedTime += UnityEngine.Time.deltaTime;

                // The slider value falls from 1 toward 0 over the duration. For example, at 0.75
                // seconds elapsed the value is 1 - 0.25 = 0.75.
                float progress = 1f - (elapsedTime / duration);

                if (RedTeamSlider != null) RedTeamSlider.value = progress;
                if (BlueTeamSlider != null) BlueTeamSlider.value = progress;

                yield return null;
            }

            // The conditions are checked again because the player may have picked a team, or the
            // menu may have closed, during the countdown. Random.Range with int bounds excludes
            // the upper bound, so the result is 0 (red) or 1 (blue).
            if (!_spawnTeamPickLocked && GameManager.instance.CanSpawn && GameManager.ShouldShowTeamSpawnMenu())
            {
                int randomTeam = UnityEngine.Random.Range(0, 2);
                UnityEngine.Debug.Log("Auto-assigning to random team: " + (randomTeam == 0 ? "red" : "blue"));

                if (randomTeam == 0)
                {
                    JoinRedTeam();
                }
                else
                {
                    JoinBlueTeam();
                }
            }
        }

        /// <summary>
        /// Shows only the first player of the team in a single template. A missing team or an empty
        /// player list clears the nickname, the clan tag and the avatar sprite.
        /// </summary>
        private void UpdateTeamSpawnDisplay(MultiplayerTeams.Team team, PlayerSpawnTemplate template)
        {
            if (template == null)
            {
                UnityEngine.Debug.LogWarning($"Template for team {team} is not assigned!");
                return;
            }

            if (!MultiplayerTeams.PlayersPerTeam.ContainsKey(team))
            {
                if (template.playerNickText != null) template.playerNickText.text = "";
                if (template.playerClanTagText != null) template.playerClanTagText.text = "";
                if (template.playerAvatarImage != null) template.playerAvatarImage.sprite = null;
                return;
            }

            List<MultiplayerPlayer> teamPlayers = new List<MultiplayerPlayer>(MultiplayerTeams.PlayersPerTeam[team]);

            if (teamPlayers.Count == 0)
            {
                if (template.playerNickText != null) template.playerNickText.text = "";
                if (template.playerClanTagText != null) template.playerClanTagText.text = "";
                if (template.playerAvatarImage != null) template.playerAvatarImage.sprite = null;
                return;
            }

            MultiplayerPlayer player = teamPlayers[0];

            if (template.playerNickText != null)
            {
                template.playerNickText.text = player.NickName ?? "Unknown";
            }

            // When the player carries an avatar URL, it is loaded directly with version -1.
            string avatarUrl = GetAvatarUrlFromPhotonPlayer(player);
            if (!string.IsNullOrEmpty(avatarUrl) && template.playerAvatarImage != null)
            {
                StartCoroutine(LoadAvatarToUIImage(template.playerAvatarImage, player, avatarUrl, 0, -1));
            }

            // With a userId and no avatar URL, the profile request fills both the clan tag and the
            // avatar. With a URL but an empty clan tag, the request is made with a null image so
            // that it fills only the tag. Without a userId, the clan tag gets the translated
            // fallback text and the avatar is cleared.
            if (player.CustomProperties.ContainsKey("userId"))
            {
                int userId = System.Convert.ToInt32(player.CustomProperties["userId"]);

                if (string.IsNullOrEmpty(avatarUrl))
                {
                    StartCoroutine(GetPlayerProfileForSpawnCard(userId, template.playerClanTagText, template.playerAvatarImage));
                }
                else if (template.playerClanTagText != null && string.IsNullOrEmpty(template.playerClanTagText.text))
                {
                    StartCoroutine(GetPlayerProfileForSpawnCard(userId, template.playerClanTagText, null));
                }
            }
            else
            {
                if (template.playerClanTagText != null) template.playerClanTagText.text = GameLocalization.Translate("Без клана");
                if (template.playerAvatarImage != null) template.playerAvatarImage.sprite = null;
            }
        }

        /// <summary>
        /// loadAvatar records at the start whether an avatar should be filled, so that a destroyed
        /// image can be told apart from one that was never requested. The coroutine ends at once
        /// when there is neither an image nor a clan text to fill.
        /// </summary>
        private IEnumerator GetPlayerProfileForSpawnCard(int userId, Text clanTagText, Image avatarImage)
        {
            // Проверяем что avatarImage всё ещё существует
            bool loadAvatar = avatarImage != null;
            if ((!loadAvatar && clanTagText == null) || (loadAvatar && avatarImage.gameObject == null))
            {
                UnityEngine.Debug.LogError($"[GetPlayerProfileForSpawnCard] avatarImage is null for userId={userId}!");
                yield break;
            }

            WWWForm form = new WWWForm();
            form.AddField("userId", userId);

            // The request sends userId as a form field. Its response is parsed as a
            // PlayerProfileResponse.
            using (UnityWebRequest www = UnityWebRequest.Post("https://tacticalsquad.example/TS/get_avatar_map.php", form))
            {
                yield return www.SendWebRequest();

                // Проверяем(после корутины)
                if (loadAvatar && (avatarImage == null || avatarImage.gameObject == null))
                {
                    UnityEngine.Debug.LogWarning($"[GetPlayerProfileForSpawnCard] avatarImage destroyed while loading userId={userId}");
                    yield break;
                }

                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        string jsonText = www.downloadHandler.text;
                        // Escaped forward slashes are replaced with plain slashes before the text
                        // is parsed.
                        string cleanedJson = jsonText.Replace("\\/", "/");

                        PlayerProfileResponse profile = JsonUtility.FromJson<PlayerProfileResponse>(cleanedJson);

                        if (profile != null)
                        {
                            // Only profile_image values that begin with "http" start an avatar
                            // load. The profile's avatar_version is passed along with the userId.
                            if (!string.IsNullOrEmpty(profile.profile_image) && profile.profile_image.StartsWith("http", System.StringComparison.Ordinal))
                            {
                                if (avatarImage != null && avatarImage.gameObject != null)
                                {
                                    int avatarVersion = profile.avatar_version;
                                    StartCoroutine(LoadAvatarToUIImage(avatarImage, null, profile.profile_image, userId, avatarVersion));
                                }
                            }
                            else
                            {
                                UnityEngine.Debug.LogWarning($"[GetPlayerProfileForSpawnCard] No valid avatar URL for userId={userId}");
                            }

                            if (clanTagText != null && clanTagText.gameObject != null)
                            {
                                // An empty clan tag shows the fallback text. Otherwise the tag is
                                // wrapped in brackets, so "ABC" becomes "[ABC]".
                                clanTagText.text = string.IsNullOrEmpty(profile.clan_tag)
                                    ? "Без клана"
                                    : $"[{profile.clan_tag}]";
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogError($"[GetPlayerProfileForSpawnCard] Failed to parse profile JSON for userId={userId}");
                            if (clanTagText != null && clanTagText.gameObject != null)
                            {
                                clanTagText.text = "Error";
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        UnityEngine.Debug.LogError($"[GetPlayerProfileForSpawnCard] Exception for userId={userId}: {e.Message}");
                        if (clanTagText != null && clanTagText.gameObject != null)
                        {
                            clanTagText.text = "Error";
                        }
                    }
                }
                else
                {
                    // A failed request shows translated error text, while parse failures above
                    // show the plain "Error" text.
                    UnityEngine.Debug.LogError($"[GetPlayerProfileForSpawnCard] HTTP Error for userId={userId}: {www.error}");
                    if (clanTagText != null && clanTagText.gameObject != null)
                    {
                        clanTagText.text = GameLocalization.Translate("⚠️ Ошибка");
                    }
                }
            }
        }

        /// <summary>
        /// Sets targetImage from the avatar cache or from a download. loadingUrls holds the URLs
        /// currently being downloaded, and pendingImageUpdates holds the images waiting on each of
        /// those URLs, so each URL is fetched once.
        /// </summary>
        private IEnumerator LoadImageForSpawnCard(string url, Image targetImage)
        {
            if (string.IsNullOrEmpty(url))
            {
                UnityEngine.Debug.LogError("[LoadImageForSpawnCard] ❌ URL is NULL or EMPTY!");
                yield break;
            }

            if (targetImage == null)
            {
                yield break;
            }

            if (targetImage.gameObject == null)
            {
                yield break;
            }

            // On a cache hit, the sprite is set and the coroutine waits one frame before forcing a
            // canvas update and marking the image and its layout for rebuild.
            if (TryLoadCachedAvatar(url, out Sprite cached))
            {
                if (targetImage != null && targetImage.gameObject != null)
                {
                    targetImage.sprite = cached;
                    targetImage.preserveAspect = true;
                    targetImage.color = Color.white;

                    yield return null;
                    Canvas.ForceUpdateCanvases();
                    targetImage.SetAllDirty();

                    if (targetImage.rectTransform != null)
                    {
                        LayoutRebuilder.MarkLayoutForRebuild(targetImage.rectTransform);
                    }
                }

                yield break;
            }

            // Only http and https URLs are downloaded. Any other non-empty URL that is not cached
            // is ignored without a log.
            if (!url.StartsWith("http://", System.StringComparison.Ordinal) && !url.StartsWith("https://", System.StringComparison.Ordinal))
            {
                yield break;
            }

            // Another coroutine is already downloading this URL. The image is registered as
            // waiting and the cache is polled once the owner finishes, for at most 10 seconds.
            if (loadingUrls.Contains(url))
            {
                if (!pendingImageUpdates.ContainsKey(url))
                {
                    pendingImageUpdates[url] = new List<Image>();
                }
                pendingImageUpdates[url].Add(targetImage);


                float timeout = 0f;
                float maxWait = 10f;
                while (loadingUrls.Contains(url) && timeout < maxWait)
                {
                    timeout += UnityEngine.Time.deltaTime;
                    yield return null;
                }

                // After a timeout, the URL is removed from loadingUrls and the code falls through
                // to start its own download. If the owner finished in time, the image is filled
                // from the cache when a sprite is there.
                if (timeout >= maxWait)
                {
                    if (loadingUrls.Contains(url))
                    {
                        loadingUrls.Remove(url);
                    }
                }
                else
                {
                    if (TryLoadCachedAvatar(url, out cached) && targetImage != null && targetImage.gameObject != null)
                    {
                        targetImage.sprite = cached;
                        targetImage.preserveAspect = true;
                        targetImage.color = Color.white;
                        yield return null;
                        Canvas.ForceUpdateCanvases();
                        targetImage.SetAllDirty();
                    }
                    yield break;
                }
            }

            if (loadingUrls.Contains(url))
            {
                yield break;
            }

            // From here this coroutine owns the download of the URL until the request completes.
            loadingUrls.Add(url);

            using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url, false))
            {
                www.timeout = 15;

                yield return www.SendWebRequest();

                // The URL leaves loadingUrls as soon as the request ends, whatever the result, so
                // polling waiters stop before the result is handled.
                loadingUrls.Remove(url);

                // When the caller's own image is gone, waiting images receive a sprite only if one
                // is already cached for the URL. The waiting list is dropped either way.
                if (targetImage == null || targetImage.gameObject == null)
                {
                    if (pendingImageUpdates.ContainsKey(url) && TryLoadCachedAvatar(url, out cached))
                    {
                        foreach (var pending in pendingImageUpdates[url])
                        {
                            if (pending != null && pending.gameObject != null)
                            {
                                pending.sprite = cached;
                                pending.preserveAspect = true;
                                pending.color = Color.white;
                            }
                        }
                    }
                    if (pendingImageUpdates.ContainsKey(url))
                        pendingImageUpdates.Remove(url);
                    yield break;
                }

                if (www.result == UnityWebRequest.Result.Success)
                {
                    Texture2D texture = null;
                    try
                    {
                        texture = DownloadHandlerTexture.GetContent(www);
                        if (texture == null)
                        {
                            yield break;
                        }
                    }
                    catch (System.Exception)
                    {
                        if (pendingImageUpdates.ContainsKey(url))
                            pendingImageUpdates.Remove(url);
                        yield break;
                    }

                    Sprite sprite;
                    try
                    {
                        // The sprite covers the whole texture with a centred pivot at 100 pixels
                        // per unit. It is stored in the memory cache and the texture in the disk
                        // cache before any image is updated.
                        sprite = Sprite.Create(texture,
                            new Rect(0, 0, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f), 100.0f);

                        if (sprite == null)
                        {
                            yield break;
                        }
                        CacheAvatarToMemory(url, sprite);
                        CacheAvatarToDisk(url, texture);
                    }
                    catch (System.Exception)
                    {
                        if (pendingImageUpdates.ContainsKey(url))
                            pendingImageUpdates.Remove(url);
                        yield break;
                    }

                    if (targetImage == null || targetImage.gameObject == null)
                    {
                        if (pendingImageUpdates.ContainsKey(url))
                            pendingImageUpdates.Remove(url);
                        yield break;
                    }

                    targetImage.sprite = sprite;
                    targetImage.preserveAspect = true;

                    targetImage.color = Color.white;

                    yield return null;

                    Canvas.ForceUpdateCanvases();
                    targetImage.SetAllDirty();

                    if (targetImage.rectTransform != null)
                    {
                        LayoutRebuilder.MarkLayoutForRebuild(targetImage.rectTransform);
                    }

                    // Waiting images get the same sprite, and their list is removed so later calls
                    // start with a fresh one.
                    if (pendingImageUpdates.ContainsKey(url))
                    {
                        foreach (var pending in pendingImageUpdates[url])
                        {
                            if (pending != null && pending.gameObject != null)
                            {
                                pending.sprite = sprite;
                                pending.preserveAspect = true;
                                pending.color = Color.white;
                            }
                        }
                        pendingImageUpdates.Remove(url);
                    }
                }
                else
                {
                    // On a failed request the waiting list is dropped and the waiting images keep
                    // whatever they showed before.
                    if (pendingImageUpdates.ContainsKey(url))
                    {
                        pendingImageUpdates.Remove(url);
                    }
                }
            }
        }

        /// <summary>
        /// Null or empty URLs and null images are ignored. Otherwise the avatar loads with a zero
        /// user id and version -1, as in UpdateTeamSpawnDisplay.
        /// </summary>
        public void LoadAvatarForScoreboard(string url, Image targetImage, MultiplayerPlayer player = null)
        {
            if (string.IsNullOrEmpty(url) || targetImage == null)
                return;

            StartCoroutine(LoadAvatarToUIImage(targetImage, player, url, 0, -1));
        }
    }
}
