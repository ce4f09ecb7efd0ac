/*
 * Keeps the client's GameManager in step with server-sent match state and picks spawn transforms.
 * Timer values and mode snapshots that arrive while the map loading screen is up are held in the
 * pending fields `_pendingTimerUiAfterLoad`, `_pendingBombState` and `_pendingStalkerModeState`.
 * `SyncTimerUiAfterLoadingScreen`, `ApplyPendingBombModeStateIfAny` and
 * `ApplyPendingStalkerModeStateIfAny` replay them once the screen hides; the last of these also
 * consumes `_pendingBombModeState` and `_pendingGnBmState`. BM and Stalker snapshots are read
 * field by field with defaults, forwarded to BombManager or StalkerManager, and then reflected in
 * BombModeUIController. Spawn picking tries mode-specific sources first, then the map zone
 * registry, then team spawn arrays, and finally DeathMatch spawns. Subscribing to the game server
 * client ends with the master asking the server to start the game using limits taken from room
 * properties.
 */
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using System;
using System.Linq;
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : TallaFen.TS.Multiplayer.MultiplayerBehaviour
    {
        /// <summary>
        /// Tries three sources in order: the live BombManager.ServerPhase, then the "phase" of a BM
        /// snapshot still waiting to be applied, then the value cached by CacheKnownBmServerPhase.
        /// Returns "" rather than null when none of them knows a phase.
        /// </summary>
        public string GetKnownBmServerPhase()
        {
            var bm = BombManager.Instance;
            if (bm != null && !string.IsNullOrEmpty(bm.ServerPhase))
                return bm.ServerPhase;
            if (_pendingBombModeState != null)
            {
                // A deferred snapshot has not reached BombManager yet, so its phase is read
                // straight from the JSON.
                var p = SafeJsonString(_pendingBombModeState["phase"], "");
                if (!string.IsNullOrEmpty(p))
                    return p;
            }
            return _knownBmServerPhase ?? "";
        }

        /// <summary>
        /// Returns false when there is no instance or the mode is not bomb mode. Otherwise it is
        /// true only for "active" or "round_end", ignoring case, so "warmup" or an unknown "" phase
        /// gives false.
        /// </summary>
        public static bool IsKnownBmMidRoundCombatPhase()
        {
            if (instance == null || !instance.IsBombGameMode())
                return false;
            var p = instance.GetKnownBmServerPhase();
            return string.Equals(p, "active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, "round_end", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Запоминает последнюю известную фазу BM с сервера.</summary>
        private static void CacheKnownBmServerPhase(string phase)
        {
            // Empty phases are ignored, so a message without "phase" does not wipe the last known
            // value.
            if (instance != null && !string.IsNullOrEmpty(phase))
                instance._knownBmServerPhase = phase;
        }

        /// <summary>Активен ли экран загрузки карты.</summary>
        public bool IsMapLoadingScreenActive()
        {
            // Either of the two loading panels counts as the loading screen; a null panel counts
            // as hidden.
            return (LoadingScreenPanel != null && LoadingScreenPanel.activeInHierarchy)
                || (LoadingPanel != null && LoadingPanel.activeInHierarchy);
        }

        /// <summary>Карта загружена и экран загрузки скрыт — HP можно применять с сервера.</summary>
        public bool IsMapSessionReady()
        {
            // Both conditions must hold: a finished map load with a panel still visible is not
            // ready yet.
            return mapLoadingComplete && !IsMapLoadingScreenActive();
        }

        /// <summary>После скрытия LoadingScreenPanel — восстановить отрисовку и применить pending таймер.</summary>
        public void SyncTimerUiAfterLoadingScreen()
        {
            // A zero GameTimeLimit marks an untimed match; the pending value is dropped so no
            // stale countdown appears later.
            if (GameTimeLimit == 0f)
            {
                _pendingTimerUiAfterLoad = -1;
                GameTimeLeft = 0f;
                return;
            }

            // -1 is the "nothing pending" marker. Any value of 0 or more, including 0, is shown
            // once and then cleared.
            if (_pendingTimerUiAfterLoad >= 0)
            {
                GameTimeLeft = _pendingTimerUiAfterLoad;
                InGameUI.instance?.SetIngameTimer(_pendingTimerUiAfterLoad);
                _pendingTimerUiAfterLoad = -1;
                return;
            }

            // With nothing pending, the current time is redrawn so the UI is correct after
            // loading; zero or negative time is not pushed.
            if (InGameUI.instance != null && GameTimeLeft > 0f)
                InGameUI.instance.SetIngameTimer(Mathf.RoundToInt(GameTimeLeft));
        }

        /// <summary>
        /// Sets the match timer on room join. timeLeft and timeLimit are in seconds, and the room's
        /// "tl" property is used when the message lacks a positive limit.
        /// </summary>
        public void ApplyJoinRoomTimerFromServer(JObject msg)
        {
            if (msg == null)
                return;
            // Missing keys give 0; a timeLeft of 0 later falls back to the full limit.
            int serverTimeLeft = msg["timeLeft"]?.Value<int>() ?? 0;
            int limitSec = msg["timeLimit"]?.Value<int>() ?? 0;
            // The room property is only a fallback. A value that cannot be converted ends as 0,
            // which makes the match untimed below.
            if (limitSec <= 0 && MultiplayerNetwork.room?.CustomProperties != null
                && MultiplayerNetwork.room.CustomProperties.ContainsKey("tl"))
            {
                try
                {
                    limitSec = Convert.ToInt32(MultiplayerNetwork.room.CustomProperties["tl"]);
                }
                catch
                {
                    limitSec = 0;
                }
            }

            // No usable limit: the timer is cleared and any pending display is cancelled.
            if (limitSec <= 0)
            {
                GameTimeLimit = 0f;
                GameTimeLeft = 0f;
                _pendingTimerUiAfterLoad = -1;
                return;
            }

            // GameTimeLimit is kept in minutes while GameTimeLeft is in seconds. For example,
            // limitSec 600 with timeLeft 0 gives GameTimeLimit 10 and GameTimeLeft 600.
            GameTimeLimit = limitSec / 60f;
            GameTimeLeft = serverTimeLeft > 0 ? serverTimeLeft : limitSec;

            // While loading, only the rounded value is stored; SyncTimerUiAfterLoadingScreen shows
            // it when the panel hides.
            if (IsMapLoadingScreenActive())
            {
                _pendingTimerUiAfterLoad = Mathf.RoundToInt(GameTimeLeft);
                return;
            }

            InGameUI.instance?.SetIngameTimer(Mathf.RoundToInt(GameTimeLeft));
        }

        /// <summary>
        /// Per-tick update in seconds. It is ignored in untimed matches so a tick cannot revive a
        /// disabled timer.
        /// </summary>
        public void ApplyServerTimerTick(int timeLeft)
        {
            if (GameTimeLimit == 0f)
                return;

            GameTimeLeft = timeLeft;

            // During loading each tick overwrites the pending value, so only the latest one is
            // shown afterwards.
            if (IsMapLoadingScreenActive())
            {
                _pendingTimerUiAfterLoad = timeLeft;
                return;
            }

            InGameUI.instance?.SetIngameTimer(timeLeft);
        }

        /// <summary>
        /// Replays deferred snapshots in a fixed order: mode state, then the bomb snapshot on top
        /// of it, then gn state. Each field is cleared before it is applied, so an apply that fails
        /// is not retried. Then it flushes BombManager's queued events and tries a pending respawn.
        /// </summary>
        public void ApplyPendingBombModeStateIfAny()
        {
            if (_pendingBombModeState != null)
            {
                var msg = _pendingBombModeState;
                _pendingBombModeState = null;
                ApplyBombModeStateFromServerNow(msg);
            }

            if (_pendingBombState != null)
            {
                var state = _pendingBombState;
                _pendingBombState = null;
                ApplyBombStateFromServerNow(state);
            }

            if (_pendingGnBmState != null)
            {
                var data = _pendingGnBmState;
                _pendingGnBmState = null;
                ApplyGnBmStateNow(data, "gn_bm_state");
            }

            // When no BombManager exists in the scene, the flush is skipped.
            FindAnyObjectByType<BombManager>()?.FlushPendingBombServerEvents();
            TryApplyPendingBmRespawn();
        }

        /// <summary>BM: applies server bomb snapshot to BombManager (deferred while the loading screen is shown).</summary>
        public void ApplyBombStateFromServer(JObject bombState)
        {
            // A null snapshot is ignored.
            if (bombState == null)
                return;

            // Only the latest snapshot received during loading is kept; each one overwrites the
            // last.
            if (IsMapLoadingScreenActive())
            {
                _pendingBombState = bombState;
                return;
            }

            ApplyBombStateFromServerNow(bombState);
        }

        private void ApplyBombStateFromServerNow(JObject bombState)
        {
            // The mode is re-checked at apply time, so a deferred snapshot is dropped if the game
            // is no longer in bomb mode.
            if (bombState == null || !IsBombGameMode())
                return;

            var bm = FindAnyObjectByType<BombManager>();
            if (bm == null)
                return;

            bm.ApplyServerBombSnapshot(bombState);
        }

        /// <summary>
        /// Logs any exception from the core apply instead of letting it escape. A bad message then
        /// does not stop ApplyPendingBombModeStateIfAny from handling the remaining pending items.
        /// </summary>
        private void ApplyBombModeStateFromServerNow(JObject bm)
        {
            if (bm == null)
                return;

            try
            {
                ApplyBombModeStateFromServerNowCore(bm);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[GameManager] ApplyBombModeStateFromServerNow: {ex}");
                DeviceLogger.LogException(ex);
            }
        }

        private void ApplyBombModeStateFromServerNowCore(JObject bm)
        {
            // The room "gm" property is a second source, so state is still applied when
            // IsBombGameMode is false but the room says "BM", "BMNO" or "BombMode".
            string gm = null;
            if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null
                && MultiplayerNetwork.room.CustomProperties != null
                && MultiplayerNetwork.room.CustomProperties.ContainsKey("gm"))
            {
                gm = MultiplayerNetwork.room.CustomProperties["gm"]?.ToString();
            }

            bool isBombSurface = IsBombGameMode() || gm == "BM" || gm == "BMNO" || gm == "BombMode";

            if (!isBombSurface)
                return;

            EnsureGameTypeHolderActive();
            // Uses the current game type's load name when already in bomb mode. Otherwise it uses
            // "BMNO" for a BMNO room and "BM" for both "BM" and "BombMode".
            string loadName = IsBombGameMode() && CurrentGameType != null
                ? CurrentGameType.GameTypeLoadName
                : (gm == "BMNO" ? "BMNO" : "BM");
            SetBehavioursOnGameTypeHolder(loadName);

            var bmManager = FindAnyObjectByType<BombManager>();
            if (bmManager == null)
                return;

            // The manager is force-enabled so the state below is not ignored by a disabled
            // component.
            if (!bmManager.enabled)
                bmManager.enabled = true;

            // The defaults are chosen so a missing field differs from a real zero: msLeft,
            // playersInRoom and matchMoney default to -1, and phaseEndsAt defaults to 0.
            string phase    = SafeJsonString(bm["phase"], "");
            CacheKnownBmServerPhase(phase);
            long phaseEndsAt = SafeJsonLong(bm["phaseEndsAt"], 0);
            long msLeft      = SafeJsonLong(bm["msLeft"], -1);
            int  round       = SafeJsonInt(bm["round"], 0);
            int  tScore      = SafeJsonInt(bm["tScore"], 0);
            int  ctScore     = SafeJsonInt(bm["ctScore"], 0);
            string carrier   = SafeJsonString(bm["carrier"], null);
            bool freeze      = SafeJsonBool(bm["freeze"], false);
            bool adminFreeze = SafeJsonBool(bm["adminFreeze"], false);
            DevModMenu.SyncBmAdminFreezeFromServer(adminFreeze);
            int playersInRoom= SafeJsonInt(bm["playersInRoom"], -1);
            bool matchReady  = SafeJsonBool(bm["matchReady"], false);
            bool planted     = SafeJsonBool(bm["planted"], false);

            // Set for every snapshot that gets this far, whatever its phase.
            MatchActive = true;

            bool roundStart = SafeJsonBool(bm["roundStart"], false);
            int  matchMoney = SafeJsonInt(bm["matchMoney"], -1);

            string roundWinner = SafeJsonString(bm["roundWinner"], null);
            string mvpNick     = SafeJsonString(bm["mvpNick"], null);
            string mvpReason   = SafeJsonString(bm["mvpReason"], null);
            // "winReason" fills in when "mvpReason" is missing or empty.
            if (string.IsNullOrEmpty(mvpReason) && bm["winReason"] != null)
                mvpReason      = bm["winReason"].ToString();
            int mvpUserId      = 0;
            // Parsed from text so both numeric and string JSON values work; a failed parse leaves
            // 0.
            if (bm["mvpUserId"] != null)
                int.TryParse(bm["mvpUserId"].ToString(), out mvpUserId);

            bmManager.OnServerBmState(phase, phaseEndsAt, round, tScore, ctScore,
                carrier, freeze, roundWinner, mvpNick, mvpReason, mvpUserId,
                msLeft, playersInRoom, matchReady, roundStart, matchMoney, adminFreeze, planted);

            // A planted snapshot is also passed whole as a bomb snapshot so bomb placement is
            // restored with it.
            if (planted)
                bmManager.ApplyServerBombSnapshot(bm);

            // These three phases count as pre-match; any other phase counts as match play for the
            // UI switch below.
            bool mapInWarmup = string.Equals(phase, "warmup", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "waiting", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "warmup_countdown", StringComparison.OrdinalIgnoreCase);

            // IsWarmup is only cleared here, never set to true.
            if (!mapInWarmup)
                IsWarmup = false;

            var bmUi = BombModeUIController.Resolve();
            if (bmUi != null)
            {
                bmUi.ForceRefreshPhaseTimer();
                if (mapInWarmup)
                    bmUi.ForceShowWarmupUi();
                else
                    bmUi.HideWarmupUiForMatch();
            }
        }

        /// <summary>
        /// Stalker snapshots are deferred while loading, while outside a room, or until the scene
        /// is ready. The latest snapshot overwrites any earlier pending one.
        /// </summary>
        public void ApplyStalkerModeStateFromServer(JObject sg)
        {
            if (sg == null)
                return;

            if (IsMapLoadingScreenActive() || !MultiplayerNetwork.inRoom || !IsStalkerModeSceneReadyForServerState())
            {
                _pendingStalkerModeState = sg;
                return;
            }

            ApplyStalkerModeStateFromServerNow(sg);
        }

        /// <summary>Применяет отложенный snapshot Stalker и заново применяет визуальное состояние карты.</summary>
        public void ApplyPendingStalkerModeStateIfAny()
        {
            // After the deferred state is applied, the map visuals are reapplied so they match it.
            if (_pendingStalkerModeState == null)
                return;

            var msg = _pendingStalkerModeState;
            _pendingStalkerModeState = null;
            ApplyStalkerModeStateFromServerNow(msg);
            StalkerManager.Resolve()?.ReapplyMapVisualState();
        }

        /// <summary>Applies a Stalker snapshot to StalkerManager and the mode UI.</summary>
        private void ApplyStalkerModeStateFromServerNow(JObject sg)
        {
            if (sg == null)
                return;

            // Same room fallback as the BM path, but here "SG" is matched exactly and "Stalker"
            // ignoring case.
            string gm = null;
            if (MultiplayerNetwork.inRoom)
            {
                if (MultiplayerNetwork.room?.CustomProperties != null
                    && MultiplayerNetwork.room.CustomProperties.ContainsKey("gm"))
                    gm = MultiplayerNetwork.room.CustomProperties["gm"]?.ToString();
            }

            bool sgRoom = IsStalkerGameModeActive() || gm == "SG"
                          || string.Equals(gm, "Stalker", StringComparison.OrdinalIgnoreCase);
            if (!sgRoom)
                return;

            EnsureGameTypeHolderActive();
            SetBehavioursOnGameTypeHolder("SG");

            // If the manager cannot be resolved yet, the snapshot goes back to pending so
            // ApplyPendingStalkerModeStateIfAny can retry it.
            var stalker = StalkerManager.Resolve();
            if (stalker == null)
            {
                _pendingStalkerModeState = sg;
                return;
            }

            if (!stalker.enabled)
                stalker.enabled = true;

            string phase = SafeJsonString(sg["phase"], "");
            long phaseEnds = SafeJsonLong(sg["phaseEndsAt"], 0);
            long msLeft = SafeJsonLong(sg["msLeft"], -1);
            int doorStage = SafeJsonInt(sg["doorStage"], 0);
            int players = SafeJsonInt(sg["playersInRoom"], -1);
            bool ready = SafeJsonBool(sg["matchReady"], false);
            bool roundStart = SafeJsonBool(sg["roundStart"], false);
            bool resetStats = SafeJsonBool(sg["resetStats"], false);

            // Any phase containing "stage4", ignoring case, forces 50 expected tiles and Stage4,
            // ignoring tilesPerStage. Otherwise the count is tilesPerStage, default 20, with
            // Stage3. For example, phase "stage3_active" without tilesPerStage gives 20 and
            // Stage3.
            bool isStage4Phase = phase.IndexOf("stage4", StringComparison.OrdinalIgnoreCase) >= 0;
            int tilesPerStage = SafeJsonInt(sg["tilesPerStage"], isStage4Phase ? 50 : 20);
            StalkerTileRoundState.SetServerExpectedTileCount(
                isStage4Phase ? 50 : tilesPerStage,
                isStage4Phase ? StalkerTileStage.Stage4 : StalkerTileStage.Stage3);

            stalker.OnServerSgState(phase, phaseEnds, doorStage, msLeft, players, ready, roundStart, resetStats);
            // A late-join teleport is scheduled only when the server sends a non-empty value.
            string teleport = SafeJsonString(sg["lateJoinTeleport"], "");
            if (!string.IsNullOrEmpty(teleport))
                stalker.ScheduleLateJoinTeleport(teleport);
            Debug.Log($"[Stalker] ApplySgState phase={phase} door={doorStage} ready={ready}");

            int tileIdx = SafeJsonInt(sg["tileColorIndex"], -1);
            int safeIdx = SafeJsonInt(sg["safeTileIndex"], -1);
            // A tile round is forwarded when a color index is set, or when tileMode is exactly
            // "phantom". Index lists missing from the JSON go through ParseSgTileColors like the
            // rest.
            if (tileIdx >= 0 || SafeJsonString(sg["tileMode"], "") == "phantom")
            {
                int[] tileColors = ParseSgTileColors(sg["tileColors"]);
                // tilePhase falls back to the snapshot phase, and displaySec falls back to 9
                // seconds.
                string tilePhase = SafeJsonString(sg["tilePhase"], phase);
                bool phantomMode = string.Equals(SafeJsonString(sg["tileMode"], ""), "phantom", StringComparison.OrdinalIgnoreCase);
                float displaySec = sg["displaySec"] != null ? (float)sg["displaySec"] : 9f;
                stalker.OnServerSgTileRound(
                    tileIdx,
                    safeIdx,
                    displaySec,
                    tileColors,
                    tilePhase,
                    phantomMode,
                    ParseSgTileColors(sg["phantomTiles"]),
                    ParseSgTileColors(sg["revealedTiles"]),
                    ParseSgTileColors(sg["triggeredTiles"]),
                    false,
                    0f,
                    0f);
            }

            bool mapInWarmup = string.Equals(phase, "warmup", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(phase, "waiting", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(phase, "warmup_countdown", StringComparison.OrdinalIgnoreCase);

            // By this point sgRoom is true and stalker is non-null (earlier returns guarantee it),
            // so IsWarmup always comes from IsSgLobbyPhase. mapInWarmup only drives the UI below.
            IsWarmup = sgRoom && stalker != null ? stalker.IsSgLobbyPhase() : mapInWarmup;

            var sgUi = BombModeUIController.Resolve();
            if (sgUi != null)
            {
                // The UI object is activated before refreshing; in match phases the HUD panels and
                // phase timer are then synced from the manager.
                sgUi.gameObject.SetActive(true);
                sgUi.ForceRefreshPhaseTimer();
                if (mapInWarmup)
                    sgUi.ForceShowWarmupUi();
                else
                {
                    sgUi.HideWarmupUiForMatch();
                    sgUi.SyncSgHudPanelsPublic(stalker);
                    sgUi.SyncSgPhaseTimer(stalker);
                }
            }
        }

        /// <summary>
        /// Applies gn BM data to BombManager. Unlike the core BM apply, it does no room or mode
        /// check and no game-type holder setup. msgType "gn_bm_timer" with a known msLeft takes a
        /// shorter timer-only path.
        /// </summary>
        private void ApplyGnBmStateNow(JObject data, string msgType)
        {
            if (data == null)
                return;

            var bmManager = FindAnyObjectByType<BombManager>();
            if (bmManager == null)
                return;

            string phase      = SafeJsonString(data["phase"], "");
            CacheKnownBmServerPhase(phase);
            long phaseEndsAt  = SafeJsonLong(data["phaseEndsAt"], 0);
            long msLeft       = SafeJsonLong(data["msLeft"], -1);
            int round         = SafeJsonInt(data["round"], 0);
            int tScore        = SafeJsonInt(data["tScore"], 0);
            int ctScore       = SafeJsonInt(data["ctScore"], 0);
            string carrier    = SafeJsonString(data["carrier"], null);
            bool freeze       = SafeJsonBool(data["freeze"], false);
            bool adminFreeze  = SafeJsonBool(data["adminFreeze"], false);
            DevModMenu.SyncBmAdminFreezeFromServer(adminFreeze);
            string roundWinner = SafeJsonString(data["roundWinner"], null);
            string mvpNick    = SafeJsonString(data["mvpNick"], null);
            string mvpReason  = SafeJsonString(data["mvpReason"], null);
            if (string.IsNullOrEmpty(mvpReason) && data["winReason"] != null)
                mvpReason = data["winReason"].ToString();
            int mvpUserId = 0;
            if (data["mvpUserId"] != null)
                int.TryParse(data["mvpUserId"].ToString(), out mvpUserId);
            int playersInRoom = SafeJsonInt(data["playersInRoom"], -1);
            bool matchReady   = SafeJsonBool(data["matchReady"], false);

            // Timer messages update only the phase clock and player readiness and skip the round,
            // score and bomb fields below.
            if (msgType == "gn_bm_timer" && msLeft >= 0)
            {
                bmManager.OnServerBmTimer(phase, phaseEndsAt, msLeft, playersInRoom, matchReady);
                return;
            }

            bool roundStart   = SafeJsonBool(data["roundStart"], false);
            int matchMoney    = SafeJsonInt(data["matchMoney"], -1);
            bool planted      = SafeJsonBool(data["planted"], false);

            bmManager.OnServerBmState(phase, phaseEndsAt, round, tScore, ctScore,
                carrier, freeze, roundWinner, mvpNick, mvpReason, mvpUserId,
                msLeft, playersInRoom, matchReady, roundStart, matchMoney, adminFreeze, planted);

            // A planted snapshot is also applied as the bomb snapshot, as in the core BM path.
            if (data["planted"] != null && (bool)data["planted"])
                bmManager.ApplyServerBombSnapshot(data);
        }

        /// <summary>
        /// Запрашивает snapshot BM у сервера.
        /// </summary>
        public void RequestBombModeStateFromServer()
        {
            // Only in bomb mode; the reply is expected as a normal server message.
            if (!IsBombGameMode()) return;
            SendGameServerPayload(new JObject { ["type"] = "gn_request_game_state" });
        }

        /// <summary>
        /// Maps the two team values to the spawn keys "red" and "blue". Any other team gives
        /// "none", which TryPickSpawnTransform sends to the DeathMatch path.
        /// </summary>
        private static string TeamToSpawnKey(MultiplayerTeams.Team team)
        {
            if (team == MultiplayerTeams.Team.red)  return "red";
            if (team == MultiplayerTeams.Team.blue) return "blue";
            return "none";
        }

        /// <summary>Заново собрать зоны/кеш спавнов (смена карты).</summary>
        public void RefreshMapSpawnPoints()
        {
            // Zones must exist before the registry is invalidated and rebuilt. The nav route cache
            // is then dropped, and the warned-team set is cleared so missing-spawn warnings can
            // fire again for the new map.
            EnsureBmMapZones();
            BmMapZoneRegistry.Invalidate();
            BmMapZoneRegistry.Refresh();
            BmBotNavRoute.Invalidate();
            _warnedMissingSpawnTeam.Clear();

            if (!IsBombGameMode() && !Teambased)
            {
                // Смена карты: старые ссылки на DeathMatchSpawn тегов уничтожены — не оставлять мёртвый кеш.
                var deathSpawns = GameObject.FindGameObjectsWithTag("DeathMatchSpawn");
                // The array is replaced only when tagged spawns are found; an empty search keeps
                // the old array.
                if (deathSpawns != null && deathSpawns.Length > 0)
                    DeathMatchSpawns = deathSpawns;
            }
        }

        /// <summary>Копирует непустые массивы спавнов с других GameManager в сцене, если свои пусты.</summary>
        public void TryCopySpawnArraysFromSceneGameManagers()
        {
            // Inactive objects are included. Each empty array is filled from the first other
            // manager that has one, and later managers do not override it once filled.
            foreach (GameManager gm in FindObjectsByType<GameManager>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (gm == null || gm == this) continue;
                if (RedTeamSpawns == null || RedTeamSpawns.Length == 0)
                    if (gm.RedTeamSpawns != null && gm.RedTeamSpawns.Length > 0)
                        RedTeamSpawns = gm.RedTeamSpawns;
                if (BlueTeamSpawns == null || BlueTeamSpawns.Length == 0)
                    if (gm.BlueTeamSpawns != null && gm.BlueTeamSpawns.Length > 0)
                        BlueTeamSpawns = gm.BlueTeamSpawns;
                if (DeathMatchSpawns == null || DeathMatchSpawns.Length == 0)
                    if (gm.DeathMatchSpawns != null && gm.DeathMatchSpawns.Length > 0)
                        DeathMatchSpawns = gm.DeathMatchSpawns;
            }
        }

        /// <summary>
        /// Resolves a spawn position/rotation for the given team.
        /// DeathMatch: DeathMatchSpawn points.
        /// TDM/BM: бомб-зоны карты, fallback — массивы GameManager.
        /// </summary>
        public bool TryPickSpawnTransform(string team, out Vector3 position, out Quaternion rotation, int spawnSlot = -1)
        {
            // Picks a slot for zone lookup: an explicit slot is wrapped by
            // MaxPendingKillfeedEntries, else the absolute player ID, else a random slot. For
            // example, a bound of 8 turns slot 13 into 5.
            int ResolveSpawnSlot()
            {
                if (spawnSlot >= 0)
                    return spawnSlot % MaxPendingKillfeedEntries;
                if (MultiplayerNetwork.player != null)
                    return Mathf.Abs(MultiplayerNetwork.player.ID) % MaxPendingKillfeedEntries;
                return UnityEngine.Random.Range(0, MaxPendingKillfeedEntries);
            }
            position = Vector3.zero;
            rotation = Quaternion.identity;

            // Всегда обновляем pool перед резолвом.
            BmMapZoneRegistry.Refresh();

            // This branch ignores which of red or blue was asked for; on failure it falls through
            // to the generic paths.
            if (IsNew2027GameMode())
            {
                if (team == "red" || team == "blue")
                {
                    if (TryPickNew2027TeamSpawn(out position, out rotation))
                        return true;
                }
            }

            if (IsStalkerGameModeActive())
            {
                var stalker = StalkerManager.Resolve();
                if (stalker != null)
                {
                    // Stage 4 is checked before stage 3. The absolute player ID, or a random value
                    // without a player, is passed to the map controller unwrapped.
                    if (stalker.IsStage4Active() || stalker.IsStage4Prep())
                    {
                        var smc = StalkerMapController.Resolve();
                        if (smc != null)
                        {
                            int s4Id = MultiplayerNetwork.player != null
                                ? Mathf.Abs(MultiplayerNetwork.player.ID)
                                : UnityEngine.Random.Range(0, MaxPendingKillfeedEntries);
                            if (smc.TryGetStage4Spawn(s4Id, out position, out rotation))
                                return true;
                        }
                    }

                    if (stalker.IsStage3Active() || stalker.IsStage3Prep())
                    {
                        var smc = StalkerMapController.Resolve();
                        if (smc != null)
                        {
                            int s3Id = MultiplayerNetwork.player != null
                                ? Mathf.Abs(MultiplayerNetwork.player.ID)
                                : UnityEngine.Random.Range(0, MaxPendingKillfeedEntries);
                            if (smc.TryGetStage3Spawn(s3Id, out position, out rotation))
                                return true;
                        }
                    }
                }
            }

            // A null or empty team becomes "none"; other values are lower-cased so "Red" matches
            // "red".
            string normalized = string.IsNullOrEmpty(team) ? "none" : team.ToLowerInvariant();

            if (IsStalkerGameModeActive())
            {
                if (normalized == "red" || normalized == "blue")
                {
                    // In Stalker mode, team arrays are indexed by player ID modulo array length. A
                    // null entry falls through to the generic path.
                    var teamSpawns = normalized == "red" ? RedTeamSpawns : BlueTeamSpawns;
                    if (teamSpawns != null && teamSpawns.Length > 0)
                    {
                        int sgId = MultiplayerNetwork.player != null
                            ? Mathf.Abs(MultiplayerNetwork.player.ID) % teamSpawns.Length
                            : UnityEngine.Random.Range(0, teamSpawns.Length);
                        if (teamSpawns[sgId] != null)
                        {
                            position = teamSpawns[sgId].transform.position;
                            rotation = teamSpawns[sgId].transform.rotation;
                            return true;
                        }
                    }
                }
            }

            if (normalized == "red" || normalized == "blue")
            {
                int spawnId = ResolveSpawnSlot();
                // Zones are used in any team mode, or whenever the map has spawn or buy zones at
                // all.
                bool useZones = IsBombGameMode()
                    || IsTdmGameMode()
                    || Teambased
                    || BmMapZoneRegistry.MapHasSpawnZones()
                    || BmMapZoneRegistry.MapHasBuyZones();
                if (useZones && BmMapZoneRegistry.TryResolveTeamSpawn(normalized, spawnId, out position, out rotation))
                    return true;

                // This condition is equivalent to useZones, so zone lookup is retried once after
                // another Refresh.
                if (useZones || IsTdmGameMode() || IsBombGameMode() || Teambased)
                {
                    BmMapZoneRegistry.Refresh();
                    if (BmMapZoneRegistry.TryResolveTeamSpawn(normalized, spawnId, out position, out rotation))
                        return true;
                }

                // Fallback: массивы спавнов команд (при пустых — подтянуть с карты и других GameManager).
                var teamSpawns = normalized == "red" ? RedTeamSpawns : BlueTeamSpawns;
                // Empty arrays are filled from the map and then from other GameManagers before
                // giving up.
                if (teamSpawns == null || teamSpawns.Length == 0)
                {
                    TdmFlybySpawnBridge.HydrateGameManagerSpawnsIfEmpty(this);
                    TryCopySpawnArraysFromSceneGameManagers();
                    teamSpawns = normalized == "red" ? RedTeamSpawns : BlueTeamSpawns;
                }
                if (teamSpawns != null && teamSpawns.Length > 0)
                {
                    // This index uses the raw spawnSlot or a random value, not ResolveSpawnSlot,
                    // so the player ID plays no part here.
                    int spawnIndex = spawnSlot >= 0
                        ? (Mathf.Abs(spawnSlot) % teamSpawns.Length)
                        : UnityEngine.Random.Range(0, teamSpawns.Length);

                    if (teamSpawns[spawnIndex] != null)
                    {
                        position = teamSpawns[spawnIndex].transform.position;
                        rotation = teamSpawns[spawnIndex].transform.rotation;
                        return true;
                    }
                }

                // Warns only once per team key until RefreshMapSpawnPoints clears the set.
                if (_warnedMissingSpawnTeam.Add(normalized))
                    Debug.LogWarning("[SpawnPlayer] Нет точек спавна для team=" + team + " (gm=" + CurrentGameType?.GameTypeLoadName + ")");
                return false;
            }

            // Reached for "none" or any unrecognized team string. Empty DeathMatch spawns are
            // filled lazily from tagged objects.
            if (DeathMatchSpawns == null || DeathMatchSpawns.Length == 0)
            {
                var spawnObjects = GameObject.FindGameObjectsWithTag("DeathMatchSpawn");
                if (spawnObjects != null && spawnObjects.Length > 0)
                    DeathMatchSpawns = spawnObjects;
            }

            var spawns = DeathMatchSpawns;
            if (spawns == null || spawns.Length == 0)
            {
                Debug.LogWarning("[SpawnPlayer] Нет DeathMatchSpawn для team=" + team);
                return false;
            }

            // A null point at the chosen index fails with an error rather than trying another
            // point.
            int randomSpawn = spawnSlot >= 0
                ? (Mathf.Abs(spawnSlot) % spawns.Length)
                : UnityEngine.Random.Range(0, spawns.Length);
            if (spawns[randomSpawn] == null)
            {
                Debug.LogError($"[SpawnPlayer] Spawn point [{randomSpawn}] is null for team={team}");
                return false;
            }

            position = spawns[randomSpawn].transform.position;
            rotation = spawns[randomSpawn].transform.rotation;
            return true;
        }

        /// <summary>Спавн на карте: сначала массивы спавнов команд, иначе BM-зоны.</summary>
        private bool TryPickNew2027TeamSpawn(out Vector3 position, out Quaternion rotation)
        {
            // Chooses uniformly among all non-null red and blue points combined, and falls back to
            // zone spawns for a random side and then the other side.
            position = Vector3.zero;
            rotation = Quaternion.identity;

            // Both arrays are hydrated if either one is empty.
            if (RedTeamSpawns == null || RedTeamSpawns.Length == 0
                || BlueTeamSpawns == null || BlueTeamSpawns.Length == 0)
            {
                TdmFlybySpawnBridge.HydrateGameManagerSpawnsIfEmpty(this);
                TryCopySpawnArraysFromSceneGameManagers();
            }

            int redSpawnCount = RedTeamSpawns != null
                ? RedTeamSpawns.Count(spawn => spawn != null)
                : 0;
            int blueSpawnCount = BlueTeamSpawns != null
                ? BlueTeamSpawns.Count(spawn => spawn != null)
                : 0;
            int totalSpawnCount = redSpawnCount + blueSpawnCount;
            if (totalSpawnCount > 0)
            {
                // For example, with 3 red and 2 blue points, pick ranges over 0 to 4. Pick 4
                // selects blue with poolPick 1, which is the second non-null blue point.
                int pick = UnityEngine.Random.Range(0, totalSpawnCount);
                GameObject[] pool = pick < redSpawnCount ? RedTeamSpawns : BlueTeamSpawns;
                int poolPick = pick < redSpawnCount ? pick : pick - redSpawnCount;
                foreach (var obj in pool)
                {
                    if (obj == null)
                        continue;
                    // poolPick counts down only over non-null entries, matching how the counts
                    // were taken.
                    if (poolPick-- == 0)
                    {
                        position = obj.transform.position;
                        rotation = obj.transform.rotation;
                        return true;
                    }
                }
            }

            // The same spawn slot is tried for both sides.
            string side = UnityEngine.Random.value < 0.5f ? "red" : "blue";
            string otherSide = side == "red" ? "blue" : "red";
            int spawnId = UnityEngine.Random.Range(0, MaxPendingKillfeedEntries);
            if (BmMapZoneRegistry.TryResolveTeamSpawn(side, spawnId, out position, out rotation))
                return true;
            if (BmMapZoneRegistry.TryResolveTeamSpawn(otherSide, spawnId, out position, out rotation))
                return true;

            return false;
        }

        private void SubscribeGameServer()
        {
            var tr = _gameServer;
            if (tr == null)
            {
                Debug.LogWarning("[GameManager] gameServerClient недоступен — подписка отложена");
                return;
            }

            // Removing before adding keeps repeated subscriptions from attaching the handler
            // twice.
            tr.on_received -= OnGameServerMessage;
            tr.on_received += OnGameServerMessage;

            Debug.Log("[GameManager] ✅ Подписан на gameServerClient");
            // Subscription ends by requesting a game start, which only the master sends.
            RequestServerGameStart();
        }

        /// <summary>Мастер шлёт gn_start_game серверу.</summary>
        public void RequestServerGameStart()
        {
            // Only the master client in a room sends the request, and never in matchmaking rooms.
            if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient)
                return;
            if (InGameUI.IsMatchmakingRoom())
                return; // матчмейкинг: сервер сам запускает матч, клиент-мастер не шлёт gn_start_game.
            var tr = _gameServer;
            if (tr == null)
                return;

            // Reload duration + score from room so server can arm server-side timers for everyone
            int timeLimit  = (MultiplayerNetwork.room != null && MultiplayerNetwork.room.CustomProperties.ContainsKey("tl"))
                ? Convert.ToInt32(MultiplayerNetwork.room.CustomProperties["tl"]) : Mathf.RoundToInt(GameTimeLimit * 60f);
            int scoreLimit = (MultiplayerNetwork.room != null && MultiplayerNetwork.room.CustomProperties.ContainsKey("sl"))
                ? Convert.ToInt32(MultiplayerNetwork.room.CustomProperties["sl"]) : Mathf.RoundToInt(GameScoreLimit);

            // Seconds and the score limit go to the server, which uses them to arm timers for
            // every player.
            tr.SendServerMessage(new JObject
            {
                ["type"]       = "gn_start_game",
                ["timeLimit"]  = timeLimit,
                ["scoreLimit"] = scoreLimit
            }, null);
            Debug.Log($"[GameManager] 📡 gn_start_game отправлен (time={timeLimit}s, score={scoreLimit})");
        }
    }
}
