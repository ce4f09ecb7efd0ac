/*
 * Manages the small player cards shown in the red and blue preview strips: which players get a
 * card, the avatar each card shows, and whether it shows HP or a dead sprite. It also sends the
 * local team choice and tears the object down on destroy, and holds CanvasGroup helpers for the
 * combat and spectator HUD. All card state lives in playerPreviewCards, keyed by player ID.
 * loadingPreviewAvatarPlayerIds keeps more than one avatar load from running per ID. Refreshes are
 * deferred through _refreshPending until OnPlayerListSynced sets _playerListSynced. Avatar
 * coroutines apply a result only if the dictionary still holds the same card instance they started
 * with.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Notifications;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.Networking;
using static TallaFen.TS.Gameplay.TDM;
using static TallaFen.TS.Multiplayer.MultiplayerTeams;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>Тот же spawnAvatar на карточке выбора спавна, если L_: в roomProperties ещё не было, но профиль уже подтянули.</summary>
        private void EnsurePreviewCardAvatarLoaded(MultiplayerPlayer player, PlayerPreviewCard card)
        {
            if (player == null || card == null) return;
            string key = GetPreviewAvatarLoadKey(player);
            // The key names the avatar the card should end up with. If the card already shows that
            // key, repeated calls from refreshes and respawns skip any reload.
            if (card.HasCustomAvatarLoaded(key)) return;

            // A sprite that is already cached is applied at once, without touching the network or
            // the loading set.
            Sprite cached = TryGetCachedPreviewAvatar(player);
            if (cached != null)
            {
                card.SetAvatarSprite(cached, key);
                return;
            }

            // When no load is expected, the card gets the default sprite under the fixed key
            // "default" instead of keeping whatever it showed before.
            if (!PreviewAvatarWillLoad(player))
            {
                if (!card.HasCustomAvatarLoaded(key) && DefaultPlayerAvatarSprite != null)
                    card.SetAvatarSprite(DefaultPlayerAvatarSprite, "default");
                return;
            }

            // HashSet.Add returns false if the ID is already present, so a second call for the
            // same player returns here while a load is running. The ID is removed again by the
            // load coroutines, or below when neither source is usable.
            if (!loadingPreviewAvatarPlayerIds.Add(player.ID)) return;

            string url = GetAvatarUrlFromPhotonPlayer(player);
            int uid = GetUserIdFromPhotonPlayer(player);
            // A direct http(s) URL from the player's data takes priority. The user ID lookup is
            // used only when no such URL exists.
            if (!string.IsNullOrEmpty(url) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                StartCoroutine(LoadAvatarForPreviewCard(player, url, card, key));
                return;
            }

            // A positive user ID means the image URL is fetched from the server first, and then
            // the picture itself.
            if (uid > 0)
            {
                StartCoroutine(FetchPreviewAvatarByUserId(uid, player.ID, card));
                return;
            }

            // Neither a URL nor a user ID is available, so the slot is released and a later call
            // can try again once the data arrives.
            loadingPreviewAvatarPlayerIds.Remove(player.ID);
        }

        /// <summary>
        /// Тот же источник аватара, что и TDM.SetupPlayerSpawnCard: member=0, POST userId.
        /// Не вызывать parseLobbyAvatarUrl сразу — там есть шаг с прямым URL, который даёт чужую картинку.
        /// </summary>
        private IEnumerator FetchPreviewAvatarByUserId(int userId, int photonPlayerId, PlayerPreviewCard card)
        {
            // The loading slot must be released on every early exit here. Otherwise
            // EnsurePreviewCardAvatarLoaded would refuse all later attempts for this player.
            if (card == null)
            {
                loadingPreviewAvatarPlayerIds.Remove(photonPlayerId);
                yield break;
            }
            // The user ID is sent as a POST form field. The reply is parsed as JSON into
            // PlayerProfileResponse.
            WWWForm form = new WWWForm();
            form.AddField("userId", userId.ToString());
            using (UnityWebRequest www = UnityWebRequest.Post("https://game-api.example/TS/get_avatar_map.php", form))
            {
                yield return www.SendWebRequest();
                // On a network failure, the card currently registered for this player ID gets the
                // default sprite with a null key.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    loadingPreviewAvatarPlayerIds.Remove(photonPlayerId);
                    if (DefaultPlayerAvatarSprite != null && playerPreviewCards.TryGetValue(photonPlayerId, out PlayerPreviewCard cf))
                        cf.SetAvatarSprite(DefaultPlayerAvatarSprite, null);
                    yield break;
                }

                // Escaped slashes "\/" in the body are turned into plain "/" before parsing, so
                // the URL field comes out as a plain address.
                string clean = www.downloadHandler.text.Replace("\\/", "/");
                PlayerProfileResponse response = JsonUtility.FromJson<PlayerProfileResponse>(clean);
                // A missing image, or one that is not an http(s) address, is handled like a failed
                // request: release the slot and show the default sprite.
                if (response == null || string.IsNullOrEmpty(response.profile_image) || !response.profile_image.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    loadingPreviewAvatarPlayerIds.Remove(photonPlayerId);
                    if (DefaultPlayerAvatarSprite != null && playerPreviewCards.TryGetValue(photonPlayerId, out PlayerPreviewCard cn))
                        cn.SetAvatarSprite(DefaultPlayerAvatarSprite, null);
                    yield break;
                }

                // During the request the card may have been removed or recreated, for example
                // after a team change. The result is dropped unless the dictionary still holds
                // this exact card.
                if (!playerPreviewCards.TryGetValue(photonPlayerId, out PlayerPreviewCard cur) || cur != card)
                {
                    loadingPreviewAvatarPlayerIds.Remove(photonPlayerId);
                    yield break;
                }

                // The player may have left by now and p can be null. LoadAvatarForPreviewCard then
                // takes the ID from the card, and the user ID and version from this reply.
                MultiplayerPlayer p = FindPhotonPlayerById(photonPlayerId);
                string key = !string.IsNullOrEmpty(response.profile_image) ? response.profile_image : $"uid:{userId}";
                // Yielding the nested enumerator runs the image load inside this coroutine. That
                // load releases the loading slot when it finishes.
                yield return LoadAvatarForPreviewCard(p, response.profile_image, card, key, userId, response.avatar_version);
            }
        }

        /// <summary>
        /// Для предпросмотра: тот же ключ в карточке, что и для headless — иначе каждый HP-кадр
        /// перезагружает картинку с сервера (SetAvatarSprite не учитывал сходство).
        /// </summary>
        private IEnumerator LoadAvatarForPreviewCard(MultiplayerPlayer player, string avatarUrl, PlayerPreviewCard cardScript, string avatarKey = null, int userIdOverride = 0, int avatarVersionOverride = -1)
        {
            if (string.IsNullOrEmpty(avatarUrl) || cardScript == null) yield break;

            // With a null player, the card's own player ID is used, so the loading set and the
            // dictionary lookups below still use the same key.
            int playerId = player != null ? player.ID : cardScript.GetPlayerId();

            Texture2D tex = null;
            // Overrides win only when set: userIdOverride > 0 and avatarVersionOverride >= 0.
            // Called from FetchPreviewAvatarByUserId with user 42 and version 3, it downloads for
            // (42, 3, url). Called with the defaults 0 and -1, it reads both values from the
            // player.
            int uid = userIdOverride > 0 ? userIdOverride : GetUserIdFromPhotonPlayer(player);
            int ver = avatarVersionOverride >= 0 ? avatarVersionOverride : GetAvatarVersionFromPhotonPlayer(player);
            // With a user ID the avatar cache is used, which takes user ID and version. Without
            // one, the plain URL cache with the "avatar_" prefix is used.
            if (uid > 0)
                yield return UnifiedImageCache.DownloadAvatarCoroutine(uid, ver, avatarUrl, t => tex = t);
            else
                yield return UnifiedImageCache.DownloadUrlCoroutine(avatarUrl, "avatar_", t => tex = t);

            // The slot is released whatever the outcome, so a failed load can be retried by a
            // later EnsurePreviewCardAvatarLoaded call.
            loadingPreviewAvatarPlayerIds.Remove(playerId);

            // Download failed: the default sprite is applied only if this card is still the
            // registered one for the player.
            if (tex == null)
            {
                if (DefaultPlayerAvatarSprite != null && playerPreviewCards.TryGetValue(playerId, out PlayerPreviewCard cf) && cf == cardScript)
                    cardScript.SetAvatarSprite(DefaultPlayerAvatarSprite, null);
                yield break;
            }

            // The card may have been replaced while the download ran. In that case nothing is
            // applied.
            if (!playerPreviewCards.TryGetValue(playerId, out PlayerPreviewCard cur) || cur != cardScript)
                yield break;

            // The sprite is read back from the same cache, with the same arguments as the
            // download. If that lookup fails, the default sprite is used.
            Sprite sprite;
            if (!(uid > 0
                    ? UnifiedImageCache.TryGetAvatarSprite(uid, ver, avatarUrl, out sprite)
                    : UnifiedImageCache.TryGetSprite(avatarUrl, out sprite, "avatar_")))
                sprite = DefaultPlayerAvatarSprite;

            // The stored key is the explicit avatarKey, or else the URL.
            // EnsurePreviewCardAvatarLoaded compares against this key through
            // HasCustomAvatarLoaded to skip reloads.
            string keyApply = !string.IsNullOrEmpty(avatarKey) ? avatarKey : avatarUrl;
            cardScript.SetAvatarSprite(sprite, keyApply);
        }

        /// <summary>
        /// Возвращает аватар для карточки предпросмотра.
        /// </summary>
        private Sprite GetPlayerAvatarSprite(MultiplayerPlayer player)
        {
            // Delegates to GetPreviewAvatarForCard.
            return GetPreviewAvatarForCard(player);
        }

        /// <summary>
        /// Обновить HP карточки игрока
        /// </summary>
        public void UpdatePlayerHPCard(int playerId, int currentHP, int maxHP)
        {
            // An unknown ID triggers a full refresh, which may create the card, and then a single
            // retry. Players outside the first five of their team, or a refresh deferred before
            // sync, still end in a return.
            if (!playerPreviewCards.TryGetValue(playerId, out PlayerPreviewCard card))
            {
                RefreshAllPlayerPreviewCards();
                if (!playerPreviewCards.TryGetValue(playerId, out card))
                    return;
            }

            // Only teammate cards show HP. Opponent cards ignore HP updates.
            if (!card.IsTeammate())
                return;

            card.UpdateHP(currentHP, maxHP);
        }

        /// <summary>
        /// Жив ли игрок и текущее HP — для превью выбора спавна.
        /// </summary>
        private static bool TryGetPreviewPlayerLifeState(MultiplayerPlayer player, out bool isAlive, out int currentHp, out int maxHp)
        {
            // Defaults are alive with 100/100. A false return tells the caller there is no
            // reliable state and the card should be left as is.
            isAlive = true;
            currentHp = 100;
            maxHp = 100;
            if (player == null)
                return false;

            // PlayerStats is looked up first on the player's TagObject. Only if that fails are all
            // PlayerStats in the scene scanned for a matching owner ID, which is the costlier
            // path.
            PlayerStats stats = null;
            if (player.TagObject is GameObject tagged && tagged != null)
                stats = tagged.GetComponent<PlayerStats>();

            if (stats == null)
            {
                foreach (PlayerStats ps in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
                {
                    if (ps == null || ps.PlayerPhotonView == null || ps.PlayerPhotonView.owner == null)
                        continue;
                    if (ps.PlayerPhotonView.owner.ID == player.ID)
                    {
                        stats = ps;
                        break;
                    }
                }
            }

            // With no PlayerStats in the scene, the "bmAlive" custom property is used. It can be a
            // bool or a string that bool.TryParse accepts. HP is then made up: "False" gives dead
            // with 0/100, and true gives 100/100.
            if (stats == null)
            {
                if (player.CustomProperties != null && player.CustomProperties.ContainsKey("bmAlive"))
                {
                    // Any exception while reading or parsing the property is swallowed, and the
                    // bomb-mode check below is tried next.
                    try
                    {
                        object ba = player.CustomProperties["bmAlive"];
                        if (ba is bool btv)
                        {
                            isAlive = btv;
                            currentHp = btv ? 100 : 0;
                            maxHp = 100;
                            return true;
                        }

                        if (ba != null && bool.TryParse(ba.ToString(), out bool bta))
                        {
                            isAlive = bta;
                            currentHp = isAlive ? 100 : 0;
                            maxHp = 100;
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                // In bomb mode during the "active" server phase (compared case-insensitively), a
                // player on a team with no PlayerStats object is shown as dead with 0/100.
                if (GameManager.instance != null &&
                    GameManager.instance.IsBombGameModeActive() &&
                    BombManager.Instance != null &&
                    string.Equals(BombManager.Instance.ServerPhase, "active", StringComparison.OrdinalIgnoreCase))
                {
                    Team evTeam = player.GetTeam();
                    if (evTeam != Team.none)
                    {
                        isAlive = false;
                        currentHp = 0;
                        maxHp = 100;
                        return true;
                    }
                }

                // No source gave a state, so the caller leaves the card unchanged.
                return false;
            }

            // Max HP is fixed at 100. Alive needs both the isAlive flag and HP above 0, so a stats
            // object flagged alive with 0 HP still counts as dead.
            currentHp = stats.PlayerHealth;
            maxHp = 100;
            isAlive = stats.isAlive && stats.PlayerHealth > 0;
            return true;
        }

        private void SyncPreviewCardLifeState(MultiplayerPlayer player, PlayerPreviewCard card)
        {
            if (player == null || card == null)
                return;

            // Without a known state, the card keeps whatever sprite and HP it had.
            if (!TryGetPreviewPlayerLifeState(player, out bool isAlive, out int currentHp, out int maxHp))
                return;

            // A dead player gets the dead sprite, set only once, and the method returns so no HP
            // is written over it.
            if (!isAlive)
            {
                if (!card.IsShowingDeadSprite())
                    card.ShowDeadSprite(DeadPlayerSprite);
                return;
            }

            // A player back alive has the avatar restored before HP is updated. As in
            // UpdatePlayerHPCard, HP goes only to teammates.
            if (card.IsShowingDeadSprite())
                card.RestoreAvatar();

            if (card.IsTeammate())
                card.UpdateHP(currentHp, maxHp);
        }

        public void OnPlayerDiedPreview(int playerId)
        {
            // If no card exists yet but the player is known and on a team, a card is created on
            // the spot so the death can still be shown. The next full refresh removes it again if
            // the player is outside the first five of the team.
            if (!playerPreviewCards.TryGetValue(playerId, out PlayerPreviewCard card) &&
                MultiplayerNetwork.allPlayers.TryGetValue(playerId, out MultiplayerPlayer p) && p != null)
            {
                Team t = p.GetTeam();
                if (t != Team.none)
                    CreatePlayerPreviewCard(p, t);
                playerPreviewCards.TryGetValue(playerId, out card);
            }

            if (card == null)
                return;
            // The dead sprite is set directly, without the life-state lookup used by
            // SyncPreviewCardLifeState.
            card.ShowDeadSprite(DeadPlayerSprite);
        }

        public void OnPlayerRespawnedPreview(int playerId)
        {
            // A respawn for a player without a card does nothing. Cards are created only by
            // refresh or by a death.
            if (!playerPreviewCards.TryGetValue(playerId, out PlayerPreviewCard card))
                return;

            // The avatar is restored first. Then a missing avatar is loaded and HP and life state
            // are reapplied from current data.
            card.RestoreAvatar();

            // If the player cannot be found, the card falls back to full 100/100 HP.
            MultiplayerPlayer p = FindPhotonPlayerById(playerId);
            if (p != null)
            {
                EnsurePreviewCardAvatarLoaded(p, card);
                SyncPreviewCardLifeState(p, card);
            }
            else
                card.UpdateHP(100, 100);
        }

        private IEnumerator RefreshPreviewCardsDelayed(float delay)
        {
            // WaitForSeconds uses scaled time, so a paused time scale delays this refresh.
            yield return new WaitForSeconds(delay);
            RefreshAllPlayerPreviewCards();
        }

        /// <summary>
        /// Порядок в полоске карточек: те же кандидаты, что и обновление каждый кадр —
        /// GetPlayers() + allPlayers (боты часто попадают в allPlayers, но не в playerList).
        /// </summary>
        private static List<MultiplayerPlayer> CollectScoreboardTeam(Team team)
        {
            // Room players, bots included, come first in their list order. Players found only in
            // PlayersPerTeam are added after them, and the seen set drops duplicates. Room [A(1),
            // bot(-2)] with table [A, C(3)] gives [A, bot, C].
            var list = new List<MultiplayerPlayer>();
            var seen = new HashSet<int>();
            foreach (MultiplayerPlayer p in CollectRoomPlayersIncludingBots())
            {
                if (p == null || p.GetTeam() != team || seen.Contains(p.ID))
                    continue;
                seen.Add(p.ID);
                list.Add(p);
            }

            if (PlayersPerTeam != null && PlayersPerTeam.TryGetValue(team, out List<MultiplayerPlayer> fromTable))
            {
                for (int i = 0; i < fromTable.Count; i++)
                {
                    MultiplayerPlayer p = fromTable[i];
                    if (p == null || seen.Contains(p.ID))
                        continue;
                    seen.Add(p.ID);
                    list.Add(p);
                }
            }

            return list;
        }

        /// <summary>
        /// Совпадает с <see cref="CollectScoreboardTeam"/>: локальный бот в offline часто только в allPlayers.
        /// </summary>
        public static List<MultiplayerPlayer> CollectRoomPlayersIncludingBots()
        {
            var list = new List<MultiplayerPlayer>();
            var seen = new HashSet<int>();
            // Entries with a non-negative ID are always taken from playerList. Negative IDs are
            // taken only if BotNavSync.ShouldIncludeBotInRoomList accepts them.
            foreach (MultiplayerPlayer p in MultiplayerNetwork.playerList)
            {
                if (p == null)
                    continue;
                if (p.ID >= 0 || BotNavSync.ShouldIncludeBotInRoomList(p))
                {
                    seen.Add(p.ID);
                    list.Add(p);
                }
            }

            // The second pass over allPlayers adds only negative-ID entries not seen yet that
            // carry an "isBot" property and pass the same filter. Entries with a non-negative ID
            // that appear only in allPlayers are never added.
            foreach (var kv in MultiplayerNetwork.allPlayers)
            {
                if (kv.Key >= 0 || seen.Contains(kv.Key) || kv.Value == null)
                    continue;
                if (kv.Value.CustomProperties == null || !kv.Value.CustomProperties.ContainsKey("isBot"))
                    continue;
                if (!BotNavSync.ShouldIncludeBotInRoomList(kv.Value))
                    continue;
                seen.Add(kv.Key);
                list.Add(kv.Value);
            }

            return list;
        }
        
        /// <summary>
        /// Показать карточки игроков до старта раунда.
        /// Только первые 5 игроков каждой команды (красная и синяя).
        /// Список: GetPlayers() (Photon-реплика; в оффлайне боты часто только в allPlayers). Свежесть — HP по Photon.
        /// </summary>
        public void RefreshAllPlayerPreviewCards()
        {
            // Before the list is synced, the request is only remembered. OnPlayerListSynced
            // replays it.
            if (!_playerListSynced)
            {
                _refreshPending = true;
                return;
            }

            // Outside a room the existing cards are left untouched rather than cleared.
            if (!MultiplayerNetwork.inRoom)
                return;

            MultiplayerPlayer[] allPlayers = CollectRoomPlayersIncludingBots().ToArray();
            List<MultiplayerPlayer> redAll = new List<MultiplayerPlayer>();
            List<MultiplayerPlayer> blueAll = new List<MultiplayerPlayer>();
            // Players are split by team. Anyone on neither red nor blue gets no card.
            for (int i = 0; i < allPlayers.Length; i++)
            {
                MultiplayerPlayer p = allPlayers[i];
                if (p == null)
                    continue;
                if (p.GetTeam() == Team.red)
                    redAll.Add(p);
                else if (p.GetTeam() == Team.blue)
                    blueAll.Add(p);
            }

            // Sorting with CompareScoreboardPlayers makes the "first five" match the scoreboard
            // order.
            redAll.Sort(CompareScoreboardPlayers);
            blueAll.Sort(CompareScoreboardPlayers);

            // The target set holds up to five IDs per team. With 7 red and 3 blue players it holds
            // 5 + 3 = 8 IDs.
            HashSet<int> targetPreviewIds = new HashSet<int>();
            const int maxPreviewCardsPerTeam = 5;
            for (int i = 0; i < redAll.Count && i < maxPreviewCardsPerTeam; i++)
                targetPreviewIds.Add(redAll[i].ID);
            for (int i = 0; i < blueAll.Count && i < maxPreviewCardsPerTeam; i++)
                targetPreviewIds.Add(blueAll[i].ID);

            // IDs are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            List<int> toRemove = new List<int>();
            foreach (KeyValuePair<int, PlayerPreviewCard> kv in playerPreviewCards)
            {
                if (!targetPreviewIds.Contains(kv.Key))
                    toRemove.Add(kv.Key);
            }

            foreach (int removeId in toRemove)
                RemovePlayerPreviewCard(removeId);

            for (int i = 0; i < allPlayers.Length; i++)
            {
                MultiplayerPlayer player = allPlayers[i];
                Team team = player.GetTeam();
                if (team == Team.none)
                    continue;

                // Только первые 5 игроков каждой команды — остальные без превью-карточек
                if (!targetPreviewIds.Contains(player.ID))
                    continue;

                // A new card is synced at once, so a player who is already dead does not show a
                // live avatar until the next update.
                if (!playerPreviewCards.ContainsKey(player.ID))
                {
                    CreatePlayerPreviewCard(player, team);
                    if (playerPreviewCards.TryGetValue(player.ID, out PlayerPreviewCard _prevCreated))
                        SyncPreviewCardLifeState(player, _prevCreated);
                }
                else
                {
                    PlayerPreviewCard existingCard = playerPreviewCards[player.ID];
                    // A player who changed team has the card recreated, so it moves to the other
                    // team's strip.
                    if (existingCard != null && existingCard.GetTeam() != team)
                    {
                        RemovePlayerPreviewCard(player.ID);
                        CreatePlayerPreviewCard(player, team);
                    }
                    else
                    {
                        // Обновляем статус «товарищ» — хост мог назначить команду
                        existingCard.UpdateTeammateStatus();
                        SyncPreviewCardLifeState(player, existingCard);
                    }
                }
            }
            // Reordering runs last, once every target card exists.
            ReorderPreviewCardsByTeam(redAll, blueAll);
        }

        /// <summary>Переставляет карточки в полосках по порядку превью, чтобы топ‑5 красной/синей шли слева направо.</summary>
        private void ReorderPreviewCardsByTeam(List<MultiplayerPlayer> redSorted, List<MultiplayerPlayer> blueSorted)
        {
            // Each SetSiblingIndex(j) moves a card to slot j under its own parent, so after the
            // loop the first n cards follow the sorted order. The limit of 5 here has to match
            // maxPreviewCardsPerTeam in RefreshAllPlayerPreviewCards.
            if (redSorted != null)
            {
                int n = Mathf.Min(5, redSorted.Count);
                for (int j = 0; j < n; j++)
                {
                    if (playerPreviewCards.TryGetValue(redSorted[j].ID, out PlayerPreviewCard card) && card != null)
                    {
                        card.transform.SetSiblingIndex(j);
                    }
                }
            }
            if (blueSorted != null)
            {
                int n = Mathf.Min(5, blueSorted.Count);
                for (int j = 0; j < n; j++)
                {
                    if (playerPreviewCards.TryGetValue(blueSorted[j].ID, out PlayerPreviewCard card) && card != null)
                    {
                        card.transform.SetSiblingIndex(j);
                    }
                }
            }
        }
        
        /// <summary>
        /// Вызывается из MultiplayerNetwork когда список игроков синхронизирован с сервера
        /// </summary>
        public void OnPlayerListSynced()
        {
            // The flag is set first so the refresh calls below are not deferred again.
            _playerListSynced = true;
            // Bots beyond the target count are pruned, and teams are rebuilt, before any cards are
            // built from the player list.
            if (BotNavSync.IsBotsEnabledInRoom())
                BotNavSync.PruneStaleBotPlayers(BotNavSync.GetTargetBotCount());
            MultiplayerTeams.UpdateTeams();

            // Если спавн меню открыто — немедленно обновляем карточки (с актуальными userId)
            if (TDMSpawnMenu != null && TDMSpawnMenu.activeInHierarchy)
            {
                Debug.Log("[InGameUI] 🔄 Спавн меню открыто — обновляю карточки с новыми userId...");
                // The open spawn menu is rebuilt right away because user IDs may only now be
                // known.
                UpdatePlayerSpawnCards();
            }

            // Refresh now, then once more if a refresh had been requested before the sync.
            RefreshAllPlayerPreviewCards();

            // Если был запрошен отложенный Refresh (в DM/TDM когда список ещё не готов)
            if (_refreshPending)
            {
                _refreshPending = false;
                Debug.Log("[InGameUI] 🔄 Выполняю отложенный RefreshAllPlayerPreviewCards...");
                RefreshAllPlayerPreviewCards();
            }
        }
        
        /// <summary>
        /// Отправка выбора команды на сервер.
        /// </summary>
        public void SendTeamSelection(string team)
        {
            try
            {
                if (MultiplayerNetwork.player != null)
                {
                    // Only "red" and "blue" (case-insensitive) map to a team. Any other string
                    // becomes Team.none, which is still set on the local player.
                    Team cand = Team.none;
                    if (string.Equals(team, "red", StringComparison.OrdinalIgnoreCase))
                        cand = Team.red;
                    else if (string.Equals(team, "blue", StringComparison.OrdinalIgnoreCase))
                        cand = Team.blue;

                    MultiplayerNetwork.player.SetTeam(cand);
                    
                    // A real team updates GameManager, stops auto-assignment and closes both spawn
                    // menus.
                    if (cand != Team.none && GameManager.instance != null)
                    {    
                        GameManager.instance.HasTeam = true;
                        GameManager.instance.CurrentTeam = cand;
                        StopAutoAssign();
                        
                        // Закрываем меню выбора команды после автоопределения
                        if (TDMSpawnMenu != null)
                        {
                            TDMSpawnMenu.SetActive(false);
                        }
                        if (DMSpawnMenu != null)
                        {
                            DMSpawnMenu.SetActive(false);
                        }
                    }

                    // Only the master client tells the bot system that a human picked a team.
                    if (cand != Team.none && MultiplayerNetwork.isMasterClient && BotNavSync.IsBotsEnabledInRoom())
                        BotNavSync.OnHumanTeamChosen();

                    // In bomb mode, a dead local player who changes team is spectating, so the
                    // spectator UI is told about the change.
                    if (GameManager.instance != null && GameManager.instance.IsBombGameModeActive() && !GameManager.instance.IsAlive)
                        BombModeUIController.Resolve()?.OnLocalTeamChangedWhileSpectating();
                }
                else
                {
                    Debug.LogWarning("[SendTeamSelection] ⚠️ MultiplayerNetwork.player is NULL!");
                }
                
                // The server message is sent even when the string did not map to a team, carrying
                // the raw string. The timestamp is local time in the "o" round-trip format, and
                // the send result is ignored.
                var opClient = PlayerStatusManager.Instance != null ? PlayerStatusManager.Instance.gameServerClient : null;
                if (opClient != null)
                {
                    var command = new JObject
                    {
                        ["type"] = "gn_select_team",
                        ["team"] = team,
                        ["timestamp"] = DateTime.Now.ToString("o")
                    };
                    
                    opClient.SendServerMessage(command, (success) => { });
                }
                else
                {
                    Debug.LogWarning("[SendTeamSelection] ⚠️  gameServerClient недоступен!");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[SendTeamSelection] ❌ Ошибка при отправке команды: {e.Message}");
            }
        }
        
        /// <summary>
        /// Публичный метод для удаления карточки игрока из TDM Preview
        /// </summary>
        public void RemovePlayerPreviewCard(int playerId)
        {
            if (!playerPreviewCards.TryGetValue(playerId, out PlayerPreviewCard cardScript))
                return;

            // Destroy takes effect only at the end of the frame, so the card is deactivated first
            // to hide it at once.
            if (cardScript != null && cardScript.gameObject != null)
            {
                cardScript.gameObject.SetActive(false);
                Destroy(cardScript.gameObject);
            }
            // Removing the ID from the loading set too means a load still running for it finds no
            // card and applies nothing.
            playerPreviewCards.Remove(playerId);
            loadingPreviewAvatarPlayerIds.Remove(playerId);
        }
        
        /// <summary>
        /// Удалить все карточки игроков определённой команды
        /// </summary>
        public void ClearTeamPreviewCards(Team team)
        {
            // Keys are gathered during enumeration and removed afterwards, because the Dictionary
            // cannot be changed while it is being enumerated.
            List<int> keysToRemove = new List<int>();
            
            foreach (var kvp in playerPreviewCards)
            {
                if (kvp.Value.GetTeam() == team)
                {
                    if (kvp.Value.gameObject != null)
                    {
                        Destroy(kvp.Value.gameObject);
                    }
                    keysToRemove.Add(kvp.Key);
                }
            }
            
            foreach (int key in keysToRemove)
            {
                playerPreviewCards.Remove(key);
            }
        }
        
        /// <summary>
        /// Полное удаление всех карточек
        /// </summary>
        public void ClearAllPlayerPreviewCards()
        {
            // Each card object is destroyed first, and then the whole dictionary is emptied.
            foreach (var kvp in playerPreviewCards)
            {
                if (kvp.Value != null && kvp.Value.gameObject != null)
                {
                    Destroy(kvp.Value.gameObject);
                }
            }
            
            playerPreviewCards.Clear();
        }
        
        private void OnDestroy()
        {
            // Static events keep a reference to this object. Unsubscribing stops callbacks from
            // arriving after it is destroyed.
            ChatUnreadStore.OnChanged -= RefreshPauseMessageUnread;
            if (pauseMenuBindings != null)
            {
                UnbindPauseSidebarButton(pauseMenuBindings.MainPauseButton, ShowPauseMainPanel);
                UnbindPauseSidebarButton(pauseMenuBindings.ReturnToGameButton, ResumeGameFromButton);
                UnbindPauseSidebarButton(pauseMenuBindings.ProfileButton, OpenPauseProfile);
                UnbindPauseSidebarButton(pauseMenuBindings.SettingsButton, OpenPauseSettings);
                UnbindPauseSidebarButton(pauseMenuBindings.MessagesButton, OpenPauseMessages);
            }
            
            // The shared instance is cleared only if it still points here, so a newer InGameUI is
            // not unset.
            if (instance == this)
            {
                instance = null;
            }

            // The blur request is reset before the blur is turned off, so nothing turns it back on
            // from the stale flag.
            gameplayBackgroundBlurRequested = false;
            SetPauseBlurEnabled(false);
            HidePauseBannerAd();
            
            MultiplayerNetwork.OnEventCall -= OnPhotonEvent;
            ClearAllPlayerPreviewCards();
            
            // Cached lookups are reset so they are searched again if this state is reused.
            cachedTDMInstance = null;
            tdmInstanceSearched = false;
            cachedCamera = null;
        }

        private CanvasGroup GetOrAddPlayerHudCanvasGroup()
        {
            if (PlayerHUDPanel == null)
                return null;
            // The CanvasGroup is fetched or added once and then cached for later calls.
            if (_playerHudCombatCanvasGroup == null)
            {
                _playerHudCombatCanvasGroup = PlayerHUDPanel.GetComponent<CanvasGroup>();
                if (_playerHudCombatCanvasGroup == null)
                    _playerHudCombatCanvasGroup = PlayerHUDPanel.AddComponent<CanvasGroup>();
            }

            return _playerHudCombatCanvasGroup;
        }

        /// <summary>
        /// Выбор спавна и общая пауза (ресурсы, меню): показ/скрытие PLAYER_HUD и TIMER_SCORE_BOARD.
        /// </summary>
        public void SetCombatHudVisibleForOverlay(bool visible)
        {
            if (PlayerHUDPanel != null)
                PlayerHUDPanel.SetActive(visible);

            if (TimerScorePanel != null)
                SetTimerScorePanelVisible(visible);

            // Control availability is recomputed after the HUD visibility changes.
            ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
        }

        public void SetGameplayBackgroundBlur(bool enabled)
        {
            // On mobile the request is ignored entirely, and the stored flag is left unchanged.
            if (Application.isMobilePlatform)
                return;
            gameplayBackgroundBlurRequested = enabled;
            RefreshPauseBlurEffect();
        }

        private bool IsRadarHudDescendant(GameObject go)
        {
            // Transform.IsChildOf is also true for the object itself, so RadarView is excluded
            // explicitly and only its descendants count.
            return go != null && RadarView != null && go != RadarView && go.transform.IsChildOf(RadarView.transform);
        }

        private static void SetHudElementSpectatorVisible(GameObject go, bool visible)
        {
            if (go == null)
                return;
            // Showing may activate the object. Hiding never deactivates it and only sets alpha to
            // 0. In both states the element takes no input or raycasts.
            if (visible && !go.activeSelf)
                go.SetActive(true);
            var cg = go.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = go.AddComponent<CanvasGroup>();
            cg.alpha = visible ? 1f : 0f;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }

        private static void BackupHudCg(GameObject go, Dictionary<GameObject, SpectatorHudCgState> backup)
        {
            // The first backup of an object wins. Later calls do not overwrite it, so the
            // pre-spectator state survives repeated toggles. An object without a CanvasGroup is
            // recorded as alpha 1, not interactable, not blocking raycasts.
            if (go == null || backup.ContainsKey(go))
                return;
            var cg = go.GetComponent<CanvasGroup>();
            backup[go] = new SpectatorHudCgState
            {
                alpha = cg != null ? cg.alpha : 1f,
                interactable = cg != null && cg.interactable,
                blocksRaycasts = cg != null && cg.blocksRaycasts
            };
        }

        private static bool IsSpectatorHudAllowed(GameObject go, HashSet<GameObject> allowed)
        {
            if (go == null || allowed == null)
                return false;
            // An object counts as allowed if it is in the set, lies under an allowed object, or is
            // a parent of one, so the parents of allowed elements stay visible.
            if (allowed.Contains(go))
                return true;
            foreach (GameObject a in allowed)
            {
                if (a == null)
                    continue;
                if (go.transform.IsChildOf(a.transform) && go != a)
                    return true;
                if (a.transform.IsChildOf(go.transform) && go != a)
                    return true;
            }

            return false;
        }

        private static void CollectHudDescendants(GameObject root, HashSet<GameObject> into)
        {
            if (root == null || into == null)
                return;
            // Depth-first recursion adds the root and every descendant, inactive children
            // included, because Transform.GetChild lists them too.
            into.Add(root);
            for (int i = 0; i < root.transform.childCount; i++)
                CollectHudDescendants(root.transform.GetChild(i).gameObject, into);
        }
    }
}
