/*
 * Routes JSON messages pushed by the game server, keyed by a message-type string, into match
 * flags, end-of-match UI, scoreboard stats, map voting, bomb mode, stalker mode, weapon drops and
 * developer tools. Before the late-join flush has run, three snapshot messages are stored in
 * pending fields and not applied; every other message goes straight to the switch. Several
 * handlers write shared fields that other GameManager members read later: the _cachedMapVote*
 * group, _pendingGnBmState, the _pendingGnBmRespawn* group and _serverGameOverHandled. Bomb and
 * stalker handlers look up their scene manager on each message and drop the message when no
 * manager is found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Multiplayer;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Items;
using TallaFen.TS.UI;
using TallaFen.TS.Effects;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : MultiplayerBehaviour
    {
        /// <summary>
        /// msgType selects a case, and unknown types fall through the switch with no effect. data
        /// is the parsed payload. Only the timer-tick case checks data for null; every other case
        /// indexes it directly. Mode flags are computed once per message, before the switch.
        /// </summary>
        private void OnGameServerMessage(string msgType, JObject data)
        {
            // Before the late-join flush, game-started, score-update and equipped-weapons messages
            // are stored and not applied. Each new message overwrites its field, so only the
            // latest of each is kept. Any other message type still reaches the switch below in the
            // same call.
            if (!MultiplayerHandler.IsLateJoinFlushed)
            {
                if (msgType == "gn_game_started")
                {
                    _pendingJoinGameStarted = data;
                    return;
                }
                if (msgType == "gn_score_update")
                {
                    _pendingJoinScoreUpdate = data;
                    return;
                }
                if (msgType == "gn_equipped_weapons_snapshot")
                {
                    // If "weapons" is missing or is not an array, the pending snapshot becomes
                    // null rather than keeping an older value.
                    _pendingEquippedWeaponsSnapshot = data["weapons"] as JArray;
                    return;
                }
            }

            // An empty string stands in when no game type is set, so none of the mode comparisons
            // below can match.
            string gameType = CurrentGameType != null ? CurrentGameType.GameTypeLoadName : "";
            // Three load names count as bomb mode. gn_score_update repeats the same three-name
            // test further down.
            bool isBmMode = gameType == "BM" || gameType == "BMNO" || gameType == "BombMode";
            // Stalker mode is on if either the active-mode check passes or the load name is "SG".
            bool isStalkerMode = IsStalkerGameModeActive() || gameType == "SG";

            switch (msgType)
            {
                case "gn_timer_tick":
                    // A tick needs both a payload and a timeLeft field. The value drives the local
                    // match timer and is also passed to the multiplayer handler's join-tick note.
                    if (data != null && data["timeLeft"] != null)
                    {
                        int tickTimeLeft = (int)data["timeLeft"];
                        ApplyServerTimerTick(tickTimeLeft);
                        MultiplayerHandler.NoteJoinTimerTick(tickTimeLeft);
                    }
                    break;
                case "gn_game_started":
                    {
                        // Missing fields default to 0. scoreLimit is only logged here and is not
                        // stored.
                        int startTimeLeft = data["timeLeft"] != null ? (int)data["timeLeft"] : 0;
                        int startScoreLimit = data["scoreLimit"] != null ? (int)data["scoreLimit"] : 0;
                        Debug.Log($"[GameManager] 🟢 gn_game_started: timeLeft={startTimeLeft}, scoreLimit={startScoreLimit}");

                        // While the end-of-match UI blocks spawning, the whole start message is
                        // ignored. The game-over flag and the results panel are then not reset.
                        if (IsMatchEndUiBlockingSpawn())
                        {
                            Debug.Log("[GameManager] gn_game_started пропущен — матч завершён / панель итогов");
                            break;
                        }

                        // Clearing this flag lets the next gn_game_over count as the first again.
                        // That message then re-parses rewards and XP and, on the master client,
                        // re-sends EndGame.
                        _serverGameOverHandled = false;
                        InGameUI.instance?.ResetMatchEndFlow(false);
                        if (InGameUI.instance?.endGameResultsPanel != null)
                        {
                            InGameUI.instance.endGameResultsPanel.ResetForNewMatch();
                        }

                        // In bomb and stalker modes the timer, match flags and spawn permission
                        // are left alone here; their gn_bm_* and gn_sg_* handlers set MatchActive
                        // instead. The end-UI reset above still runs for every mode.
                        if (!isBmMode && !isStalkerMode)
                        {
                            GameTimeLeft = startTimeLeft;
                            MatchActive = true;
                            MatchEnded = false;
                            CanSpawn = true;

                            ApplyServerTimerTick(startTimeLeft);
                            // The team spawn menu is either opened through an event, or the TDM
                            // spawn menu object is hidden when it exists.
                            if (ShouldShowTeamSpawnMenu())
                            {
                                EventManager.TriggerEvent("ShowSpawnMenu");
                            }
                            else if (InGameUI.instance != null && InGameUI.instance.TDMSpawnMenu != null)
                            {
                                InGameUI.instance.TDMSpawnMenu.SetActive(false);
                            }
                        }
                    }
                    break;
                case "gn_room_migrate":
                    // Migration messages are ignored in matchmaking rooms.
                    if (InGameUI.IsMatchmakingRoom())
                    {
                        Debug.Log("[GameManager] gn_room_migrate пропущен — ММ комната");
                        break;
                    }

                    BeginRoomMigrateToNewSession(data);
                    break;
                case "gn_load_next_map":
                    if (InGameUI.IsMatchmakingRoom())
                    {
                        Debug.Log("[GameManager] gn_load_next_map пропущен — ММ комната");
                        break;
                    }

                    // A non-empty roomName means the message is handled exactly like
                    // gn_room_migrate. Only without it is a vote target resolved and the map
                    // loaded in place.
                    if (data["roomName"] != null && !string.IsNullOrEmpty(data["roomName"].ToString()))
                    {
                        BeginRoomMigrateToNewSession(data);
                        break;
                    }

                    string voteTargetName = data["map"]?.ToString();
                    // The index is tried in three steps: the explicit mapIndex (−1 when absent or
                    // unreadable), then ResolveMapIndexFromVoteEnd on the same payload, then
                    // TryResolveMapVoteTarget, which may replace both index and name. For example,
                    // {"map":"X"} with no mapIndex starts at −1 and goes through the vote-end
                    // resolver.
                    int voteTargetIndex = data["mapIndex"] != null
                        ? SafeJsonInt(data["mapIndex"], -1)
                        : -1;
                    if (voteTargetIndex < 0)
                    {
                        voteTargetIndex = ResolveMapIndexFromVoteEnd(data);
                    }

                    // If the target cannot be resolved, nothing is loaded and the message is
                    // dropped.
                    if (!TryResolveMapVoteTarget(voteTargetIndex, voteTargetName, out voteTargetIndex, out voteTargetName))
                        break;

                    LoadVotedMapAndRestart(voteTargetIndex, voteTargetName);
                    break;
                case "gn_killfeed":
                    {
                        // Each field has a default so a partial kill event still reaches the
                        // killfeed. Nicks and the weapon name become empty, the weapon id becomes
                        // −1, the photon ids become 0 and the flags become false. assistNick and
                        // killEventId stay null when absent.
                        string killerNick = data["killerNick"] != null ? data["killerNick"].ToString() : "";
                        string victimNick = data["victimNick"] != null ? data["victimNick"].ToString() : "";
                        int killerWeaponId = data["killerWeaponId"] != null ? (int)data["killerWeaponId"] : -1;
                        string weaponName = data["weaponName"] != null ? data["weaponName"].ToString() : "";
                        int killerPhotonId = data["killerPhotonId"] != null ? (int)data["killerPhotonId"] : 0;
                        int victimPhotonId = data["victimPhotonId"] != null ? (int)data["victimPhotonId"] : 0;
                        bool headshot = SafeJsonBool(data["headshot"], false);
                        bool wallbang = SafeJsonBool(data["wallbang"], false);
                        string assistNick = data["assistNick"] != null ? data["assistNick"].ToString() : null;
                        int assistPhotonId = SafeJsonInt(data["assistPhotonId"], 0);
                        string killEventId = data["killEventId"]?.ToString();
                        ShowKillfeedFromServer(
                            killerNick,
                            victimNick,
                            killerWeaponId,
                            killerPhotonId,
                            victimPhotonId,
                            headshot,
                            wallbang,
                            assistNick,
                            assistPhotonId,
                            weaponName,
                            killEventId);
                    }
                    break;
                case "dev_room_chat":
                    // Developer chat, friendly-fire, response, teleport and icon messages are
                    // handed to the dev menu unchanged. The friendly-fire case defaults to actor 0
                    // and disabled.
                    DevModMenu.HandleDevRoomChat(data);
                    break;
                case "dev_ff_status":
                    DevModMenu.ApplyFriendlyFireStatusFromServer(
                        SafeJsonInt(data["actorId"], 0),
                        SafeJsonBool(data["enabled"], false));
                    break;
                case "dev_skin_granted":
                case "dev_inventory_changed":
                    // Skin and inventory changes apply only when the message targets the local
                    // user; a missing targetUserId is read as 0.
                    if (SafeJsonInt(data["targetUserId"], 0) != SessionManager.ResolveUserId())
                        break;
                    // When the menu exists, only its real-time inventory refresh runs. Otherwise
                    // the active in-game inventory reloads from the server, and nothing happens
                    // when neither exists.
                    if (Menu.Instance != null)
                    {
                        StartCoroutine(Menu.Instance.RefreshInventoryUIRealTimeCoroutine());
                        break;
                    }

                    Inventory inventoryActive = Inventory.GetActive();
                    if (inventoryActive != null)
                        StartCoroutine(inventoryActive.LoadInventoryFromServerCoroutine_Public(true, false));
                    break;
                case "dev_currency_changed":
                    // The same target-user filter applies to currency. Only the active inventory's
                    // currency is reloaded.
                    if (SafeJsonInt(data["targetUserId"], 0) != SessionManager.ResolveUserId())
                        break;
                    Inventory currencyActive = Inventory.GetActive();
                    if (currencyActive != null)
                        StartCoroutine(currencyActive.LoadCurrencyFromServer());
                    break;
                case "dev_mod_response":
                    DevModMenu.HandleDevModResponse(data);
                    break;
                case "dev_teleport":
                    DevModMenu.HandleDevTeleport(data);
                    break;
                case "dev_killfeed_icon":
                    DevModMenu.HandleDevKillfeedIcon(data);
                    break;
                case "dev_force_kill":
                    // Missing fields default to killer 0, weapon 0, name "Weapon" and skin −1.
                    DevModMenuActions.HandleDevForceKill(
                        SafeJsonInt(data["killerUserId"], 0),
                        SafeJsonInt(data["weaponId"], 0),
                        SafeJsonString(data["weaponName"], "Weapon"),
                        SafeJsonInt(data["skinId"], -1));
                    break;
                case "dev_force_flash":
                    // Missing fields default to peak 0.95, duration 5.5 and admin level 0.
                    DevModMenuActions.HandleDevForceFlash(
                        SafeJsonFloat(data["peak"], 0.95f),
                        SafeJsonFloat(data["duration"], 5.5f),
                        SafeJsonInt(data["adminLevel"], 0));
                    break;
                case "dev_force_spawn":
                    DevModMenuActions.ForceSpawnSelf();
                    break;
                case "gn_score_update":
                    // When resetMatchStats is set, the bomb scoreboard is cleared first. The rows
                    // applied below then become the fresh values.
                    if (SafeJsonBool(data["resetMatchStats"], false))
                    {
                        InGameUI.instance?.ResetBombMatchScoreboard();
                    }
                    // This repeats the three-name bomb-mode test from isBmMode, with an explicit
                    // null check on the load name.
                    bool isBombMode = CurrentGameType != null &&
                        CurrentGameType.GameTypeLoadName != null &&
                        (CurrentGameType.GameTypeLoadName == "BM" || CurrentGameType.GameTypeLoadName == "BMNO" || CurrentGameType.GameTypeLoadName == "BombMode");

                    // Bot kill money is added only on the master client, so a single client adds
                    // it for each score update that carries killerId.
                    if (MultiplayerNetwork.isMasterClient && isBombMode && data["killerId"] != null)
                    {
                        int gKillerId = SafeJsonInt(data["killerId"], 0);
                        int gVictimId = SafeJsonInt(data["victimId"], 0);
                        // Bots have negative ids in allPlayers. The killer must be a bot, must not
                        // be the victim, and must be in the map. Example: killer −3 and victim 7
                        // gives bot −3 KillReward; killer −3 and victim −3 is skipped.
                        if (gKillerId < 0 && gKillerId != gVictimId && MultiplayerNetwork.allPlayers.TryGetValue(gKillerId, out MultiplayerPlayer gBotKill))
                        {
                            BombBotSync.AddBotMoney(gBotKill, KillReward);
                            ScoreboardPlayerStats.TouchScoreStampIfChanged(gBotKill);
                        }
                    }

                    // Синхронизация регалий из серверного скорборда (K/D/A + Score) — сервер считает консистентно
                    JArray sb = data["scoreboard"] as JArray;
                    if (sb != null)
                    {
                        foreach (var item in sb)
                        {
                            // Rows that are not objects are skipped. Missing kills, deaths,
                            // assists or score become 0. A row counts as human only when its
                            // userId parses to a positive number; anything else, including 0 or a
                            // negative value, goes to the bot branch.
                            if (item is not JObject row) continue;

                            int kills = SafeJsonInt(row["kills"], 0);
                            int deaths = SafeJsonInt(row["deaths"], 0);
                            int assists = SafeJsonInt(row["assists"], 0);
                            int score = SafeJsonInt(row["score"], 0);

                            // Приоритет — матчинг по userId, это стабильно даже если nickname
                            // в cache ещё не подгружен (например, телепорт, смена игрока).
                            if (TryParseScoreboardUserId(row, out int rowUserId) && rowUserId > 0)
                            {
                                // Players are searched in playerList order, and the first one
                                // whose userId custom property parses to the row's id receives the
                                // row.
                                bool matched = false;
                                foreach (var mp in MultiplayerNetwork.playerList)
                                {
                                    // Players without custom properties cannot be matched by
                                    // userId and are skipped.
                                    if (mp == null || mp.CustomProperties == null) continue;
                                    if (mp.CustomProperties.ContainsKey("userId") &&
                                        TryParseUserIdProperty(mp.CustomProperties["userId"], out int mpUserId) &&
                                        mpUserId == rowUserId)
                                    {
                                        // Kills, deaths and score are set directly, and assists
                                        // through a custom property. The score stamp is touched
                                        // only after all four are written.
                                        mp.SetKills(kills);
                                        mp.SetDeaths(deaths);
                                        mp.SetScore(score);
                                        mp.SetCustomProperties(new PhotonHashtable { { "assists", assists } });
                                        ScoreboardPlayerStats.TouchScoreStampIfChanged(mp);
                                        matched = true;
                                        break;
                                    }
                                }

                                // Фоллбек: по nickname (на случай если userId не подгружен)
                                if (!matched)
                                {
                                    // The nickname match ignores case. If two players' nicks
                                    // differ only by case, only the first one in playerList gets
                                    // the row. A row with no nickname updates nobody.
                                    string nickname = row["nickname"] != null ? row["nickname"].ToString() : null;
                                    if (!string.IsNullOrEmpty(nickname))
                                    {
                                        foreach (var mp in MultiplayerNetwork.playerList)
                                        {
                                            if (mp == null) continue;
                                            if (string.Equals(mp.NickName, nickname, StringComparison.OrdinalIgnoreCase))
                                            {
                                                mp.SetKills(kills);
                                                mp.SetDeaths(deaths);
                                                mp.SetScore(score);
                                                mp.SetCustomProperties(new PhotonHashtable { { "assists", assists } });
                                                ScoreboardPlayerStats.TouchScoreStampIfChanged(mp);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Боты — по botUserId или по id с префиксом ботов (фоллбек)
                                string botUserId = row["botUserId"] != null ? row["botUserId"].ToString() : null;
                                // botUserId takes precedence. Without it, an id starting with
                                // "__cli_bot_" is used as the bot user id, and any other id leaves
                                // the row unmatched.
                                if (string.IsNullOrEmpty(botUserId) && row["id"] != null)
                                {
                                    string idStr = row["id"].ToString();
                                    if (idStr.StartsWith("__cli_bot_", StringComparison.Ordinal))
                                        botUserId = idStr;
                                }
                                if (!string.IsNullOrEmpty(botUserId))
                                {
                                    // Only negative keys, which are bots, are searched. The userId
                                    // property is compared as a string, with case mattering, and
                                    // the first match wins.
                                    foreach (var kvp in MultiplayerNetwork.allPlayers)
                                    {
                                        if (kvp.Key >= 0) continue;
                                        if (kvp.Value == null || kvp.Value.CustomProperties == null) continue;
                                        if (!kvp.Value.CustomProperties.ContainsKey("userId")) continue;
                                        string myUserId = kvp.Value.CustomProperties["userId"]?.ToString();
                                        if (string.Equals(myUserId, botUserId, StringComparison.Ordinal))
                                        {
                                            kvp.Value.SetKills(kills);
                                            kvp.Value.SetDeaths(deaths);
                                            kvp.Value.SetScore(score);
                                            kvp.Value.SetCustomProperties(new PhotonHashtable { { "assists", assists } });
                                            ScoreboardPlayerStats.TouchScoreStampIfChanged(kvp.Value);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Team scores are applied after every player row. The scoreboard is then only
                    // marked dirty, not redrawn here.
                    ApplyTdmTeamScoresFromServer(data);
                    if (InGameUI.instance != null)
                    {
                        InGameUI.instance.MarkScoreboardDirty();
                    }
                    break;

                case "gn_game_over":
                    {
                        // A JSON null reason casts to a null string, and the EndGame calls below
                        // then fall back to "game_over".
                        string gameOverReason = data["reason"] != null ? (string)data["reason"] : "";
                        Debug.Log($"[GameManager] 🏁 gn_game_over: reason={gameOverReason}");

                        // A repeated game-over still re-applies the pending rewards and XP to the
                        // panel and re-sets the match flags. Parsing and the EndGame broadcast
                        // happen only for the first message after a reset.
                        bool firstGameOver = !_serverGameOverHandled;

                        if (firstGameOver)
                        {
                            _serverGameOverHandled = true;
                            _pendingMatchRewards.Clear();
                            _pendingMatchRewards.AddRange(ParseMatchRewards(data));
                            // XP counts as enabled unless xpEnabled is present as a boolean false.
                            // A missing field, a null or a string value all count as enabled; for
                            // example, "xpEnabled":"no" gives true.
                            _matchXpEnabled = data["xpEnabled"] == null || data["xpEnabled"].Type != JTokenType.Boolean ||
                                              data["xpEnabled"].Value<bool>();
                            _pendingLocalXpAward = ResolveLocalMatchXpAward(ParseMatchXpAwards(data));
                        }
                        ApplyPendingRewardsToEndGamePanel();
                        ApplyPendingXpToEndGamePanel();

                        MatchEnded = true;
                        MatchActive = false;
                        // Only the master client ends the game, by an RPC to all clients. Without
                        // a photon view it calls EndGame locally only, so other clients are not
                        // told from here.
                        if (firstGameOver && MultiplayerNetwork.isMasterClient)
                        {
                            if (GameManagerPhotonView != null)
                                GameManagerPhotonView.RPC("EndGame", NetworkTargets.All, gameOverReason ?? "game_over");
                            else
                            {
                                Debug.LogError("[GameManager] Невозможно показать итоги: GameManagerPhotonView не назначен");
                                EndGame(gameOverReason ?? "game_over");
                            }
                        }
                        break;
                    }

                case "gn_map_vote_start":
                    if (InGameUI.IsMatchmakingRoom())
                        break;
                    {
                        string[] voteNames = ParseMapVoteNamesArray(data);
                        int[] voteIndices = ParseMapVoteIndices(data);
                        if (voteIndices.Length == 0)
                            voteIndices = ParseMapVoteIndicesFromOptionsArray(data);
                        // In stalker mode the server's list is replaced by one option from
                        // ResolveStalkerMapVoteIndex, and its name is derived from that index.
                        if (IsStalkerGameModeActive())
                        {
                            int stalkerFallback = ResolveStalkerMapVoteIndex();
                            voteIndices = new[] { stalkerFallback };
                            voteNames = ResolveMapNamesFromIndices(voteIndices);
                        }
                        else if (voteNames == null || voteNames.Length != voteIndices.Length)
                        {
                            // When names are missing or their count differs from the indices,
                            // every name is re-derived from the indices. For example, 3 indices
                            // and 2 names give 3 regenerated names.
                            voteNames = ResolveMapNamesFromIndices(voteIndices);
                        }
                        // Names and indices are aligned by reference, so the arrays cached next
                        // may differ from the ones parsed above.
                        AlignMapVoteOptionsWithIndices(ref voteNames, ref voteIndices);
                        // secondsLeft defaults to 20, and each vote timestamp defaults to 0 when
                        // absent.
                        int mapVoteSeconds = data["secondsLeft"] != null ? (int)data["secondsLeft"] : 20;
                        _cachedMapVoteStartsAtMs = data["voteStartsAt"] != null
                            ? SafeJsonLong(data["voteStartsAt"], 0L)
                            : 0L;
                        _cachedMapVoteEndsAtMs = data["voteEndsAt"] != null
                            ? SafeJsonLong(data["voteEndsAt"], 0L)
                            : 0L;
                        // Every per-vote field is reset. Voting stays closed until an update sends
                        // votingOpen, and the winner, local vote and counts are cleared. The panel
                        // is refreshed from this cache last.
                        _cachedMapVoteVotingOpen = false;
                        _cachedMapVoteActive = true;
                        _cachedMapVoteWinner = null;
                        _cachedMapVoteWinnerIndex = -1;
                        _cachedMapVoteOptions = voteNames;
                        _cachedMapVoteIndices = voteIndices;
                        _cachedMapVoteCounts.Clear();
                        _cachedMapVoteSecondsLeft = mapVoteSeconds;
                        _cachedLocalMapVote = null;
                        _cachedLocalMapVoteIndex = -1;
                        _mapVoteUiStarted = false;
                        ApplyMapVoteStateToPanel();
                    }
                    break;

                case "gn_map_vote_update":
                    // Updates are ignored in matchmaking rooms. Both count collections are
                    // replaced whole on each update rather than merged.
                    if (InGameUI.IsMatchmakingRoom())
                        break;
                    _cachedMapVoteCountsByIndex = ParseMapVoteCountsByIndex(data);
                    _cachedMapVoteCounts = ParseMapVoteCounts(data);
                    // yourVoteIndex takes precedence over the yourVote name. Whichever one is
                    // written, the other cached local vote value is left unchanged.
                    if (data["yourVoteIndex"] != null)
                    {
                        _cachedLocalMapVoteIndex = SafeJsonInt(data["yourVoteIndex"], -1);
                    }
                    else if (data["yourVote"] != null)
                    {
                        _cachedLocalMapVote = data["yourVote"].ToString();
                    }
                    // Unreadable timestamps keep their previous value. An unreadable votingOpen
                    // becomes false, and secondsLeft is only overwritten when present.
                    if (data["voteStartsAt"] != null)
                        _cachedMapVoteStartsAtMs = SafeJsonLong(data["voteStartsAt"], _cachedMapVoteStartsAtMs);
                    if (data["voteEndsAt"] != null)
                        _cachedMapVoteEndsAtMs = SafeJsonLong(data["voteEndsAt"], _cachedMapVoteEndsAtMs);
                    if (data["votingOpen"] != null)
                        _cachedMapVoteVotingOpen = SafeJsonBool(data["votingOpen"], false);
                    if (data["secondsLeft"] != null)
                        _cachedMapVoteSecondsLeft = (int)data["secondsLeft"];
                    ApplyMapVoteStateToPanel();
                    break;

                case "gn_map_vote_end":
                    if (InGameUI.IsMatchmakingRoom())
                        break;
                    // Ending the vote marks the cache inactive before the winner is worked out.
                    _cachedMapVoteActive = false;
                    _mapVoteUiStarted = false;
                    _cachedMapVoteWinnerIndex = ResolveMapIndexFromVoteEnd(data);
                    // The winner name is taken from winnerMapName, then map, then an empty string.
                    _cachedMapVoteWinner = data["winnerMapName"]?.ToString()
                                           ?? data["map"]?.ToString()
                                           ?? "";

                    // When resolution fails, the raw index and name from the payload stay cached.
                    if (TryResolveMapVoteTarget(_cachedMapVoteWinnerIndex, _cachedMapVoteWinner, out int resolvedWinnerIndex, out string resolvedWinnerName))
                    {
                        _cachedMapVoteWinnerIndex = resolvedWinnerIndex;
                        _cachedMapVoteWinner = resolvedWinnerName;
                    }
                    // The winner is written to room properties under map, mapIndex and mid, but
                    // only inside a room and only for a non-negative index. The map key is left
                    // out when the name is empty; for example, index 4 with no name gives
                    // {mapIndex:4, mid:4}.
                    if (MultiplayerNetwork.room != null && _cachedMapVoteWinnerIndex >= 0)
                    {
                        PhotonHashtable votedProp = new PhotonHashtable();
                        if (!string.IsNullOrEmpty(_cachedMapVoteWinner))
                            votedProp["map"] = _cachedMapVoteWinner;
                        votedProp["mapIndex"] = _cachedMapVoteWinnerIndex;
                        votedProp["mid"] = _cachedMapVoteWinnerIndex;
                        MultiplayerNetwork.room.SetCustomProperties(votedProp);
                    }

                    EndGameResultsPanel panel = InGameUI.instance != null ? InGameUI.instance.endGameResultsPanel : null;
                    if (panel == null)
                        break;
                    // The results panel is told the winner even when the index stayed −1.
                    panel.OnMapVoteEnded(_cachedMapVoteWinnerIndex, _cachedMapVoteWinner);
                    break;

                case "gn_bomb_plant_hold_start":
                    {
                        // Each bomb message searches the scene for a BombManager on arrival, and
                        // the message is dropped when none exists.
                        BombManager pm1 = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                        if (pm1 == null) break;
                        var worldPos1 = data["worldPos"] as JObject;
                        if (worldPos1 == null) break;
                        // A hold-start needs a worldPos object. A missing coordinate becomes 0,
                        // and a missing "by" becomes null.
                        float wx1 = worldPos1["x"] != null ? (float)worldPos1["x"] : 0f;
                        float wy1 = worldPos1["y"] != null ? (float)worldPos1["y"] : 0f;
                        float wz1 = worldPos1["z"] != null ? (float)worldPos1["z"] : 0f;
                        string by1 = data["by"] != null ? data["by"].ToString() : null;
                        pm1.OnRemotePlantHoldStart(by1, new Vector3(wx1, wy1, wz1));
                    }
                    break;
                case "gn_bomb_plant_enter_beep":
                    {
                        BombManager pm2 = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                        if (pm2 == null) break;
                        // The enter beep follows the same rules as hold-start: it needs a worldPos
                        // object and defaults missing coordinates to 0.
                        var worldPos2 = data["worldPos"] as JObject;
                        if (worldPos2 == null) break;
                        float wx2 = worldPos2["x"] != null ? (float)worldPos2["x"] : 0f;
                        float wy2 = worldPos2["y"] != null ? (float)worldPos2["y"] : 0f;
                        float wz2 = worldPos2["z"] != null ? (float)worldPos2["z"] : 0f;
                        string by2 = data["by"] != null ? data["by"].ToString() : null;
                        pm2.OnRemotePlantEnterBeep(by2, new Vector3(wx2, wy2, wz2));
                    }
                    break;
                case "gn_bomb_defuse_start":
                    {
                        BombManager pmDefuse = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                        if (pmDefuse == null) break;
                        // Unlike plant hold, a missing worldPos is allowed here and gives the zero
                        // vector. The bot brain is told before the bomb manager.
                        Vector3 bombWorldPos = Vector3.zero;
                        if (data["worldPos"] is JObject dwp)
                        {
                            float wx = dwp["x"] != null ? (float)dwp["x"] : 0f;
                            float wy = dwp["y"] != null ? (float)dwp["y"] : 0f;
                            float wz = dwp["z"] != null ? (float)dwp["z"] : 0f;
                            bombWorldPos = new Vector3(wx, wy, wz);
                        }

                        string defuserFromJson = data["by"] != null ? data["by"].ToString() : null;
                        BombBotBrain.OnDefuseStarted(defuserFromJson, bombWorldPos);
                        pmDefuse.OnRemoteDefuseStart(defuserFromJson, bombWorldPos);
                    }
                    break;
                case "gn_bomb_defuse_cancel":
                    {
                        string defuserCancel = data["by"] != null ? data["by"].ToString() : null;
                        // The bot brain hears about the cancel even when no BombManager exists;
                        // the manager call is skipped when it is absent.
                        BombBotBrain.OnDefuseCancelled(defuserCancel);
                        UnityEngine.Object.FindAnyObjectByType<BombManager>()?.OnRemoteDefuseCancel(defuserCancel);
                    }
                    break;
                case "gn_bomb_planted":
                    {
                        BombManager pm3 = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                        // A planted bomb needs a parsed world position. explodeAt defaults to 0,
                        // detonationSec to −1 and plantYaw to 0.
                        if (pm3 == null || !TryParseGameServerWorldPos(data, out Vector3 pos3)) break;
                        long ex3 = data["explodeAt"] != null ? (long)data["explodeAt"] : 0L;
                        float detonationSec = data["detonationSec"] != null ? (float)data["detonationSec"] : -1f;
                        string planterId = null;
                        // The planter id is taken from by, then planterUserId, then planter, and
                        // stays null when none is present.
                        if (data["by"] != null)
                        {
                            planterId = data["by"].ToString();
                        }
                        else if (data["planterUserId"] != null)
                        {
                            planterId = data["planterUserId"].ToString();
                        }
                        else if (data["planter"] != null)
                        {
                            planterId = data["planter"].ToString();
                        }
                        float plantYaw = data["plantYaw"] != null ? (float)data["plantYaw"] : 0f;
                        pm3.OnServerBombPlanted(pos3, ex3, planterId, detonationSec, plantYaw);
                    }
                    break;
                case "gn_bomb_defused":
                    {
                        BombManager pm4 = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                        if (pm4 == null) break;
                        string definer4 = null;
                        // The defuser id is taken from by, then defuserUserId, and stays null
                        // otherwise.
                        if (data["by"] != null)
                        {
                            definer4 = data["by"].ToString();
                        }
                        else if (data["defuserUserId"] != null)
                        {
                            definer4 = data["defuserUserId"].ToString();
                        }
                        pm4.OnServerBombDefused(definer4);
                    }
                    break;
                case "gn_bomb_exploded":
                    {
                        BombManager pm5 = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                        if (pm5 == null) break;
                        // Explosion carries no payload fields; it only reaches the manager when
                        // one exists.
                        pm5.OnServerBombExploded();
                    }
                    break;
                case "gn_bomb_dropped":
                    {
                        BombManager pm6 = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                        // A drop needs a parsed position as well as a manager.
                        if (pm6 == null || !TryParseGameServerWorldPos(data, out Vector3 pos6)) break;
                        pm6.OnServerBombDropped(pos6);
                    }
                    break;
                case "gn_bomb_picked":
                    {
                        BombManager pm7 = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                        if (pm7 == null) break;
                        // The picker id is null when "by" is absent.
                        string by7 = data["by"] != null ? data["by"].ToString() : null;
                        pm7.OnServerBombPicked(by7);
                    }
                    break;
                case "gn_bomb_tick":
                    {
                        BombManager pm8 = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                        if (pm8 == null) break;
                        // msLeft defaults to 0 when absent.
                        long msLeft8 = data["msLeft"] != null ? (long)data["msLeft"] : 0L;
                        pm8.OnServerBombTick(msLeft8);
                    }
                    break;
                case "gn_bm_state":
                case "gn_bm_timer":
                    // State and timer messages share one path, filtered by
                    // ShouldApplyBmPhaseUpdate. In bomb mode MatchActive is set before the
                    // readiness check, so the match counts as active even while the payload waits.
                    if (!ShouldApplyBmPhaseUpdate(data))
                        break;
                    if (isBmMode)
                        MatchActive = true;
                    // During the loading screen, or before the bomb scene is ready, the payload is
                    // stored and replaces any earlier pending one. msgType is not stored with it.
                    if (IsMapLoadingScreenActive() || !IsBombModeSceneReadyForServerState())
                    {
                        _pendingGnBmState = data;
                    }
                    else
                    {
                        ApplyGnBmStateNow(data, msgType);
                    }
                    break;

                case "gn_game_state":
                    // A full game-state snapshot is used only in bomb mode with a BombManager
                    // present. The round state is applied first, then the bomb state, then the
                    // drops with no config.
                    if (!isBmMode || UnityEngine.Object.FindAnyObjectByType<BombManager>() == null) break;
                    {
                        JObject bmPayload = data["bm"] as JObject;
                        if (bmPayload != null)
                            ApplyBombModeStateFromServer(bmPayload);
                        JObject bombStatePayload = data["bombState"] as JObject;
                        if (bombStatePayload != null)
                            ApplyBombStateFromServer(bombStatePayload);
                        // The drop manager is created even when the snapshot carries no drops
                        // array.
                        EnsureWeaponDropManager();
                        JArray dropsPayload = data["drops"] as JArray;
                        if (dropsPayload != null)
                            WeaponDropManager.Instance?.OnServerDropsSnapshot(dropsPayload, null);
                    }
                    break;
                case "gn_bm_respawn":
                    if (!isBmMode)
                        break;
                    {
                        // A missing round becomes 0, and a missing phase stays null.
                        string bmRespawnReason = data["reason"] != null ? data["reason"].ToString() : "";
                        string bmRespawnRoomName = data["roomName"]?.ToString() ?? "";
                        string bmRespawnPhase = data["phase"]?.ToString();
                        int bmRespawnRound = SafeJsonInt(data["round"], 0);

                        // Inside a room, a respawn naming a different room (case ignored) is
                        // dropped. An empty roomName applies to any room.
                        if (MultiplayerNetwork.inRoom && !string.IsNullOrEmpty(bmRespawnRoomName)
                            && !string.Equals(MultiplayerNetwork.room?.Name, bmRespawnRoomName, StringComparison.OrdinalIgnoreCase))
                            break;

                        BombManager bmManager = UnityEngine.Object.FindAnyObjectByType<BombManager>();

                        // Фоллбэк: freeze до синка фазы с сервера — UI BM не должен тихо заблокировать спавн
                        bool syntheticFreezeBeforePhase =
                            string.Equals(bmRespawnReason, "freeze", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(bmRespawnPhase, "freeze", StringComparison.OrdinalIgnoreCase)
                            && bmManager != null
                            && string.Equals(bmManager.ServerPhase, "round_end", StringComparison.OrdinalIgnoreCase)
                            && bmRespawnRound > 0
                            && bmManager.ServerRound > 0
                            && bmRespawnRound == bmManager.ServerRound + 1;

                        if (syntheticFreezeBeforePhase)
                        {
                            // Example: the manager is at round 3 in round_end, and the message
                            // says reason freeze, phase freeze, round 4. It is then parked,
                            // waiting for state, with a 5-second unscaled-time deadline. Round 5
                            // or any other phase skips this path.
                            _pendingGnBmRespawnReason = bmRespawnReason;
                            _pendingGnBmRespawnRoomName = bmRespawnRoomName;
                            _pendingGnBmRespawnPhase = bmRespawnPhase;
                            _pendingGnBmRespawnRound = bmRespawnRound;
                            _pendingGnBmRespawnAwaitingState = true;
                            _pendingGnBmRespawnStateDeadline = Time.unscaledTime + 5f;
                            break;
                        }

                        // Readiness requires no loading screen, an applied game-type init and a
                        // bomb scene ready for server state. Being outside a room also causes the
                        // respawn to be stored.
                        bool bmSceneNotReady = IsMapLoadingScreenActive()
                                               || !_gameTypeInitApplied
                                               || !IsBombModeSceneReadyForServerState();

                        if (!MultiplayerNetwork.inRoom || bmSceneNotReady)
                        {
                            // The respawn is stored with the waiting-for-state flag off, which
                            // sets it apart from the synthetic-freeze case above. A later respawn
                            // overwrites it.
                            _pendingGnBmRespawnReason = bmRespawnReason;
                            _pendingGnBmRespawnRoomName = bmRespawnRoomName;
                            _pendingGnBmRespawnPhase = bmRespawnPhase;
                            _pendingGnBmRespawnRound = bmRespawnRound;
                            _pendingGnBmRespawnAwaitingState = false;
                            Debug.Log($"[GameManager] ⏳ BM respawn сохранён до готовности комнаты/карты: room={bmRespawnRoomName} reason={bmRespawnReason}");
                            break;
                        }

                        // With the room and scene ready and no synthetic freeze, the respawn is
                        // applied at once.
                        ApplyBmRespawn(bmRespawnReason, bmRespawnPhase, bmRespawnRound);
                    }
                    break;
                case "gn_sg_state":
                case "gn_sg_timer":
                    // Stalker state is ignored outside a room. MatchActive is set only when
                    // stalker mode is active, but the state is passed on to
                    // ApplyStalkerModeStateFromServer in every mode.
                    if (!MultiplayerNetwork.inRoom)
                        break;
                    if (isStalkerMode || IsStalkerGameModeActive())
                        MatchActive = true;
                    ApplyStalkerModeStateFromServer(data);
                    break;
                case "gn_sg_respawn":
                    if (!isStalkerMode && !IsStalkerGameModeActive())
                        break;
                    // Without a StalkerManager, every player is respawned directly and the reason
                    // is not used.
                    StalkerManager tRespawn = UnityEngine.Object.FindAnyObjectByType<StalkerManager>();
                    string respawnReason = data["reason"] != null ? data["reason"].ToString() : "";
                    if (tRespawn != null)
                        tRespawn.OnRoundRespawnFromServer(respawnReason);
                    else
                        RespawnAllPlayers();
                    break;
                case "gn_sg_tile_round":
                    if (!isStalkerMode && !IsStalkerGameModeActive())
                        break;
                    StalkerManager sm = UnityEngine.Object.FindAnyObjectByType<StalkerManager>();
                    if (sm == null)
                        break;
                    // Missing tile-round fields default to color −1, safe tile −1, display 9,
                    // active 1 and cycle 11. tilePhase falls back to the manager's current phase.
                    int turnColor = SafeJsonInt(data["colorIndex"], -1);
                    int safeTile = SafeJsonInt(data["safeTileIndex"], -1);
                    float displaySec = data["displaySec"] != null ? (float)data["displaySec"] : 9f;
                    float tileRoundActiveSec = data["activeSec"] != null ? (float)data["activeSec"] : 1f;
                    float tileCycleSec = data["roundCycleSec"] != null ? (float)data["roundCycleSec"] : 11f;
                    int[] tileColors = ParseSgTileColors(data["tileColors"]);
                    string tilePhase = SafeJsonString(data["tilePhase"], sm.ServerPhase);
                    bool phantomRound = string.Equals(SafeJsonString(data["tileMode"], ""), "phantom", StringComparison.OrdinalIgnoreCase);
                    int stage3TileCount = SafeJsonInt(data["stage3TileCount"], -1);
                    // A round is stage 4 when tileMode is "phantom" or tilePhase contains
                    // "stage4". Stage 4 expects 50 tiles; otherwise a positive stage3TileCount is
                    // used, else tilesPerStage, which defaults to 20. Example: phase "stage3",
                    // stage3TileCount 0 and tilesPerStage 25 give 25 tiles at Stage3.
                    bool stage4Round = phantomRound || tilePhase.IndexOf("stage4", StringComparison.OrdinalIgnoreCase) >= 0;
                    StalkerTileRoundState.SetServerExpectedTileCount(
                        stage4Round ? 50 : stage3TileCount > 0 ? stage3TileCount : SafeJsonInt(data["tilesPerStage"], 20),
                        stage4Round ? StalkerTileStage.Stage4 : StalkerTileStage.Stage3);
                    // The expected tile count is set before the manager receives the round.
                    // Phantom, revealed and triggered tile lists are parsed the same way as
                    // tileColors.
                    sm.OnServerSgTileRound(
                        turnColor,
                        safeTile,
                        displaySec,
                        tileColors,
                        tilePhase,
                        phantomRound,
                        ParseSgTileColors(data["phantomTiles"]),
                        ParseSgTileColors(data["revealedTiles"]),
                        ParseSgTileColors(data["triggeredTiles"]),
                        true,
                        tileCycleSec,
                        tileRoundActiveSec);
                    break;
                case "gn_sg_finish":
                    if (!isStalkerMode && !IsStalkerGameModeActive())
                        break;
                    // A finish is only logged; a missing userId is logged as empty and a missing
                    // place as 0.
                    string sgFinishUserId = data["userId"] != null ? data["userId"].ToString() : "";
                    int sgPlace = SafeJsonInt(data["place"], 0);
                    Debug.Log($"[Stalker] gn_sg_finish userId={sgFinishUserId} place={sgPlace}");
                    break;
                case "gn_weapon_dropped":
                    // Each weapon-drop message first makes sure the drop manager exists, then
                    // forwards only if an instance is present.
                    EnsureWeaponDropManager();
                    if (WeaponDropManager.Instance != null)
                        WeaponDropManager.Instance.OnServerWeaponDropped(data);
                    break;
                case "gn_weapon_drop_sync":
                    EnsureWeaponDropManager();
                    if (WeaponDropManager.Instance != null)
                        WeaponDropManager.Instance.OnServerDropPositionSync(data);
                    break;
                case "gn_weapon_picked":
                    EnsureWeaponDropManager();
                    if (WeaponDropManager.Instance != null)
                        WeaponDropManager.Instance.OnServerWeaponPicked(data);
                    break;
                case "gn_weapon_drops_cleared":
                    EnsureWeaponDropManager();
                    if (WeaponDropManager.Instance != null)
                    {
                        // A sent config is applied before clearing. While the bomb MVP display
                        // blocks respawn, clearing is handed to BombManager and not done here.
                        JObject clearConfig = data["config"] as JObject;
                        if (clearConfig != null)
                            WeaponDropManager.Instance.ApplyServerDropConfigPublic(clearConfig);
                        BombManager clearBomb = BombManager.Instance;
                        if (clearBomb != null && clearBomb.IsMvpBlockingRespawn)
                            clearBomb.DeferWeaponDropsClear();
                        else
                            WeaponDropManager.Instance.ClearAllDrops();
                    }
                    break;
                case "gn_weapon_drops_snapshot":
                    EnsureWeaponDropManager();
                    if (WeaponDropManager.Instance != null)
                    {
                        // A snapshot needs a drops array; the config may be missing and is passed
                        // as null.
                        JArray dropsSnapshot = data["drops"] as JArray;
                        if (dropsSnapshot != null)
                        {
                            JObject snapshotConfig = data["config"] as JObject;
                            WeaponDropManager.Instance.OnServerDropsSnapshot(dropsSnapshot, snapshotConfig);
                        }
                    }
                    break;

                case "gn_equipped_weapons_snapshot":
                {
                    // After the flush, equipped weapons are applied right away. Before it they are
                    // only stored, in the pre-switch check.
                    JArray eqWeapons = data["weapons"] as JArray;
                    if (eqWeapons != null)
                        ApplyEquippedWeaponsSnapshot(eqWeapons);
                    break;
                }
                case "gn_new2027_state":
                    // New2027 state and grenade detonations are forwarded whole, with no checks
                    // here.
                    New2027MadSantaMode.ApplyServerState(data);
                    break;
                case "gn_grenade_detonate":
                    GrenadeDetonationNet.HandleIncoming(data);
                    break;
            }
        }
    }
}
