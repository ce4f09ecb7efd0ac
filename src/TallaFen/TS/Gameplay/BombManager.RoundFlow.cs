/*
 * Runs the client side of the bomb-mode round cycle. Respawn events from the server are checked
 * against the current server phase and round; stale or repeated events are dropped, and events
 * that arrive while the round MVP panel is shown are held back. The MVP coroutine sets a blocking
 * flag and stores deferred respawn reasons. When it ends, it replays the stored reason through the
 * same respawn entry point, which clears planted bombs and round leftovers before the game manager
 * respawns everyone. Server timer and lobby snapshots drive the phase timer and the solo-lobby
 * check. Phase names decide movement locks and money, and cached bomb zones plus carrier state
 * decide who may plant or defuse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;

namespace TallaFen.TS.Gameplay
{
    public partial class BombManager : MonoBehaviour
    {
        /// <summary>
        /// Maps the server side codes "ct" and "t" to team display names. Any other value,
        /// including null, gives null.
        /// </summary>
        private static string RoundWinnerSideToDisplayName(string roundWinnerSide)
        {
            if (roundWinnerSide == "ct")
                return "СПЕЦНАЗ";
            if (roundWinnerSide == "t")
                return "ТЕРРОРИСТЫ";

            return null;
        }

        /// <summary>
        /// Only raises the blocking flag and starts no coroutine. If no MVP routine is running,
        /// OnRoundRespawnFromServer treats the flag as stale and clears it on the next event.
        /// </summary>
        private void BeginRoundMvpPause()
        {
            _mvpBlockingRespawn = true;
        }

        /// <summary>
        /// Stops the MVP coroutine before its epilogue runs, so a respawn reason it stored stays in
        /// _pendingRespawnReason and is not replayed here.
        /// </summary>
        private void DismissRoundMvpUi()
        {
            if (_mvpRoutine != null)
            {
                StopCoroutine(_mvpRoutine);
                _mvpRoutine = null;
            }
            // With the flag cleared, the next warmup or freeze respawn runs immediately instead of
            // being deferred.
            _mvpBlockingRespawn = false;
            InGameUI.instance?.HideRoundMVPPanel();
        }

        private void EndRoundMvpAndCleanup()
        {
            // Hides the MVP panel first, then removes bombs and leftover round objects.
            DismissRoundMvpUi();
            CleanupBattlefieldRound();
        }

        /// <summary>
        /// Returns true only when the local avatar exists, has PlayerStats with positive health,
        /// and is marked alive either in its stats or by the game manager. Used to zero the
        /// time-loss reward for a surviving terrorist.
        /// </summary>
        private static bool IsLocalPlayerAliveForLoadout()
        {
            // The avatar is read from the network player's TagObject. No player, or a tag that is
            // not a GameObject, gives false.
            GameObject localGo = MultiplayerNetwork.player?.TagObject as GameObject;
            if (localGo == null)
                return false;
            PlayerStats stats = localGo.GetComponent<PlayerStats>();
            return stats != null &&
                   stats.PlayerHealth > 0 &&
                   (stats.isAlive || (GameManager.instance != null && GameManager.instance.IsAlive));
        }

        /// <summary>Локальный игрок подключился в середине BM — после загрузки сцены UserJoin ещё не создал префаб, на фазе freeze сервер должен его заспавнить.</summary>
        private static bool LocalPlayerNeedsBmRespawn()
        {
            // Outside a room, without a game manager, or before a team is chosen, no respawn is
            // requested.
            if (GameManager.instance == null || !MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
                return false;
            if (!GameManager.instance.HasTeam)
                return false;

            GameObject localGo = MultiplayerNetwork.player.TagObject as GameObject;
            // A player who has a team but no avatar yet needs a spawn.
            if (localGo == null)
                return true;

            PlayerStats stats = localGo.GetComponent<PlayerStats>();
            // An avatar with no stats, flagged dead, or at zero health also needs a respawn.
            return stats == null
                   || !stats.isAlive
                   || stats.PlayerHealth <= 0;
        }

        /// <summary>Вызывается с PlayerHost при BombRespawn: camelCase на wire; уже свёрнутые reason — без нормализации.</summary>
        public void OnRoundRespawnFromServer(string reason, string eventPhase = null, int eventRound = 0)
        {
            // Normalizes the reason. "warmup" stays warmup, "round_start" and "freeze" both map to
            // the freeze phase, and anything else becomes null and is rejected below. Example:
            // "Round_Start" normalizes to "freeze", so it passes only while ServerPhase is freeze.
            string normalized = string.Equals(reason, "warmup", StringComparison.OrdinalIgnoreCase) ? "warmup"
                : (string.Equals(reason, "round_start", StringComparison.OrdinalIgnoreCase) || string.Equals(reason, "freeze", StringComparison.OrdinalIgnoreCase)) ? "freeze"
                : null;

            // Drops the event in four cases: the reason is unknown, the current server phase
            // differs from the normalized one, a supplied eventPhase differs, or both rounds are
            // positive and unequal. A zero eventRound or ServerRound skips the round check.
            if (normalized == null ||
                !string.Equals(ServerPhase, normalized, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(eventPhase) && !string.Equals(eventPhase, normalized, StringComparison.OrdinalIgnoreCase)) ||
                (eventRound > 0 && ServerRound > 0 && eventRound != ServerRound))
            {
                Debug.LogWarning($"[BM] ⏭️ Respawn устарел или не соответствует фазе: reason={reason} eventPhase={eventPhase} currentPhase={ServerPhase} eventRound={eventRound} currentRound={ServerRound}");
                return;
            }

            // A blocking flag left set with no MVP coroutine running, for example after
            // BeginRoundMvpPause alone, is treated as stale and cleared.
            if (_mvpBlockingRespawn && _mvpRoutine == null)
                _mvpBlockingRespawn = false;
            // While the MVP panel blocks, warmup and freeze respawns are stored for replay once
            // the panel closes. round_start is never deferred. Only the latest deferred reason is
            // kept.
            if (_mvpBlockingRespawn && !string.Equals(reason, "round_start", StringComparison.OrdinalIgnoreCase))
            {
                _pendingRespawnReason = reason;
                return;
            }

            // The key joins room name, current round and raw reason. The same key within 30
            // seconds of unscaled time is ignored. Example: "room:5:freeze" at t=100 and again at
            // t=120 is dropped; at t=131 it runs again.
            string dedupeKey = $"{MultiplayerNetwork.room?.Name}:{ServerRound}:{reason}";
            if (string.Equals(_lastRespawnEventKey, dedupeKey, StringComparison.Ordinal)
                && Time.unscaledTime - _lastRespawnEventAt < 30f)
            {
                Debug.Log($"[BM] ⏭️ Повторный respawn пропущен: room={MultiplayerNetwork.room?.Name} round={ServerRound} reason={reason}");
                return;
            }

            // Recorded only for events that passed the phase, MVP and duplicate checks, so
            // deferred events do not use up the key.
            _lastRespawnEventKey = dedupeKey;
            _lastRespawnEventAt = Time.unscaledTime;

            BotNavSync.DedupeBotObjects();
            // Clearing the stored reason here means a deferred reason is consumed once any respawn
            // actually runs.
            _pendingRespawnReason = null;
            bool isRoundStart = string.Equals(reason, "round_start", StringComparison.OrdinalIgnoreCase);
            bool isWarmup = string.Equals(reason, "warmup", StringComparison.OrdinalIgnoreCase);
            bool isFreeze = string.Equals(reason, "freeze", StringComparison.OrdinalIgnoreCase);
            // Diagnostic only: logs the loadout memory and the local inventory before anything is
            // destroyed.
            if (isWarmup || isFreeze)
            {
                var weaponManager = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
                Debug.Log($"[BM][loadout] respawn begin reason={reason} phase={ServerPhase} round={ServerRound} captured={_roundEndLoadoutCaptured} death={_nextSpawnIsDeathRespawn} minimal={_nextSpawnIsRoundStartMinimal} memory=[{DescribeLoadoutMemory()}] inventory=[{DescribeWeaponInventory(weaponManager)}]");
            }

            if (isRoundStart)
            {
                // On round 0 or 1, match start money is applied before the round is reset.
                if (ServerRound <= 1)
                    ApplyMatchStartMoney(-1);
                // Round start wipes the remembered loadouts, then clears bombs, carriers and the
                // local death presentation.
                ClearRoundStartLoadoutMemory();
                CleanupBattlefieldRound();
                ClearAllBombCarriers();
                ClearLocalDeathPresentationForMatchStart();
                // A player still waiting for a freeze spawn after a mid-round join is not
                // respawned here. No one is respawned while the map loading screen is active.
                if (!IsAwaitingFreezeSpawnAfterMidRoundJoin())
                {
                    if (GameManager.instance != null && !GameManager.instance.IsMapLoadingScreenActive())
                        GameManager.instance?.RespawnAllPlayers();
                }
                // Only the master client drives bot respawn. round_start returns after this, so
                // the warmup/freeze branch below never runs for it.
                if (MultiplayerNetwork.isMasterClient)
                    BombBotSync.OnRoundRespawn(reason);
                return;
            }

            // For warmup and freeze, a loadout snapshot is taken only when none was captured at
            // round end, so an earlier round-end snapshot is kept.
            if (isWarmup || isFreeze)
            {
                // Снимок до CleanupBattlefieldRound — при BombRespawn инвентарь ещё валиден.
                if (!_roundEndLoadoutCaptured)
                    CaptureLoadoutMemoryBeforeDestroy();
                CleanupBattlefieldRound();
                ClearLocalDeathPresentationForMatchStart();
                Debug.Log($"[BM][loadout] respawn dispatch reason={reason} round={ServerRound} death={_nextSpawnIsDeathRespawn} minimal={_nextSpawnIsRoundStartMinimal} memory=[{DescribeLoadoutMemory()}]");
                // Same loading-screen guard as the round-start branch.
                if (GameManager.instance != null && !GameManager.instance.IsMapLoadingScreenActive())
                    GameManager.instance?.RespawnAllPlayers();
            }

            // The master also respawns bots for warmup and freeze. Every other reason has already
            // returned above.
            if (MultiplayerNetwork.isMasterClient)
                BombBotSync.OnRoundRespawn(reason);
        }

        /// <summary>
        /// Shows the MVP panel for a clamped time, then clears the blocking flag and replays any
        /// respawn deferred meanwhile. If _mvpRoutine does not hold this routine,
        /// OnRoundRespawnFromServer treats the flag as stale.
        /// </summary>
        private IEnumerator ShowMvpCoroutine(string nick, string reason, string roundWinnerSide, int mvpUserId = 0)
        {
            _mvpBlockingRespawn = true;

            // Without a local avatar, the scene camera is switched on so the panel is shown over a
            // view.
            bool noLocalAvatar = (MultiplayerNetwork.player != null
                ? MultiplayerNetwork.player.TagObject as GameObject
                : null) == null;
            if (noLocalAvatar && GameManager.instance?.SceneCamera != null)
            {
                GameManager.instance.SceneCamera.SetActive(true);
            }

            // The badge defaults to red. "ct" picks blue; "t" and any other value keep red.
            MultiplayerTeams.Team badgeTeam = MultiplayerTeams.Team.red;
            if (roundWinnerSide == "ct")
                badgeTeam = MultiplayerTeams.Team.blue;
            else if (roundWinnerSide == "t")
                badgeTeam = MultiplayerTeams.Team.red;

            string reasonText = MvpReasonToSubtitle(reason);
            // Display time is clamped between BombZoneCacheSec and 9 seconds.
            float displaySec = Mathf.Clamp(mvpDisplaySec, BombZoneCacheSec, 9f);

            // Each client counts its own MVP wins. For other MVPs, the master client increments
            // the count only for players with negative IDs, which IsSoloBmLobby counts as bots.
            if (ScoreboardPlayerStats.IsLocalPlayerMvp(nick, mvpUserId))
                ScoreboardPlayerStats.IncrementLocalMvpCount();
            else if (MultiplayerNetwork.isMasterClient)
            {
                MultiplayerPlayer mvpPlayer = ScoreboardPlayerStats.ResolveMvpPlayer(nick, mvpUserId);
                if (mvpPlayer != null && mvpPlayer.ID < 0)
                    ScoreboardPlayerStats.IncrementMvpCount(mvpPlayer);
            }

            if (InGameUI.instance != null)
            {
                InGameUI.instance.ShowRoundMVPPanel(badgeTeam, nick, reasonText, displaySec, mvpUserId);
            }
            else
            {
                Debug.LogError("[BombManager] MVP: InGameUI.instance == null, MVPPanel не показан");
            }

            // WaitForSeconds uses scaled time, so a zero time scale holds the panel open.
            yield return new WaitForSeconds(displaySec);
            InGameUI.instance?.HideRoundMVPPanel();
            // Waits one more frame after hiding the panel before the blocking flag is cleared.
            yield return null;

            // With _mvpRoutine nulled, a later DismissRoundMvpUi skips StopCoroutine.
            _mvpBlockingRespawn = false;
            _mvpRoutine = null;

            // The scene camera is turned off again only when the local player is alive.
            if (GameManager.instance?.SceneCamera != null && GameManager.instance.IsAlive)
            {
                GameManager.instance.SceneCamera.SetActive(false);
            }

            // If nothing was deferred but the server is in freeze and the local player has no live
            // avatar, a freeze respawn is queued so that player still spawns.
            if (string.IsNullOrEmpty(_pendingRespawnReason)
                && string.Equals(ServerPhase, "freeze", StringComparison.OrdinalIgnoreCase)
                && LocalPlayerNeedsBmRespawn())
            {
                _pendingRespawnReason = "freeze";
            }

            // Replays through the normal entry point, so the phase, round and duplicate checks
            // apply again.
            TryProcessDeferredRespawnAfterMvp();
        }

        private void TryProcessDeferredRespawnAfterMvp()
        {
            // The stored reason is cleared before the call, so it is used at most once from here.
            // eventPhase and eventRound are not passed, so only the current-phase check applies to
            // the replay.
            if (string.IsNullOrEmpty(_pendingRespawnReason))
                return;

            string deferred = _pendingRespawnReason;
            _pendingRespawnReason = null;
            OnRoundRespawnFromServer(deferred);
        }

        /// <summary>
        /// Maps server win reasons to subtitles. Both elimination reasons and "kills" share one
        /// subtitle, and unknown or null reasons fall back to the most-kills subtitle.
        /// </summary>
        private static string MvpReasonToSubtitle(string reason)
        {
            if (reason == "explode") return "за подрыв бомбы";
            if (reason == "defuse") return "за разминирование";
            if (reason == "plant") return "за закладку бомбы";
            if (reason == "elimination_t" || reason == "elimination_ct") return "за уничтожение команды";
            if (reason == "time") return "время вышло — C4 не заложена";
            if (reason == "kills") return "за уничтожение команды";
            return "за наибольшее количество убийств";
        }

        private static string BuildMvpMessage(string nick, string reason)
        {
            // A missing nick gives an empty string. Otherwise the result is the title with the
            // nick, a newline, then the reason subtitle.
            if (string.IsNullOrEmpty(nick)) return "";
            return "Самый ценный игрок: " + nick + "\n" + MvpReasonToSubtitle(reason);
        }

        /// <summary>Удаляет все бомбы с поля и оставшиеся снаряды, чтобы в бомбомод можно было выйти без артефактов.</summary>
        public void CleanupBattlefieldRound()
        {
            // Clears leftover projectiles and bombs before the round warmup, then stops the beep
            // audio and resets its schedule.
            BattlefieldCleanup.ClearBeforeRoundWarmup();
            DestroyPlantedBombWorld();
            StopBeepAudio();
            // The beep countdown, step index and explosion timestamp go back to zero, so the next
            // plant starts from a clean schedule.
            _beepIntervalCountdown = 0f;
            _beepStepIndex = 0;
            _bombExplodeAtUtcMs = 0;
        }

        /// <summary>
        /// Destroys the tracked bomb first, then sweeps the scene for every other
        /// PlantedBombController, so bombs not referenced by _plantedBomb are removed too.
        /// </summary>
        private void DestroyPlantedBombWorld()
        {
            if (_plantedBomb != null)
            {
                // If the reference points at a protected object, only the reference is dropped, so
                // the manager or game objects are not destroyed.
                if (IsProtectedFromBombCleanup(_plantedBomb.gameObject))
                {
                    Debug.LogError("[BombManager] plantedBombPrefab указывает на защищённый объект (GameTypeHolder?) — пропуск Destroy.");
                    _plantedBomb = null;
                }
                else
                {
                    // OnReturnToPool runs before Destroy on each bomb.
                    _plantedBomb.OnReturnToPool();
                    Destroy(_plantedBomb.gameObject);
                    _plantedBomb = null;
                }
            }

            var planted = FindObjectsByType<PlantedBombController>(FindObjectsSortMode.None);
            foreach (var pb in planted)
            {
                // Destroyed Unity objects compare equal to null and are skipped, as are protected
                // objects.
                if (pb == null || IsProtectedFromBombCleanup(pb.gameObject))
                    continue;
                pb.OnReturnToPool();
                Destroy(pb.gameObject);
            }
        }

        private static bool IsProtectedFromBombCleanup(GameObject go)
        {
            // Null counts as protected so that callers skip it.
            if (go == null)
                return true;
            if (go.GetComponent<BombManager>() != null || go.GetComponent<BombModeGameLogic>() != null)
                return true;
            if (go.GetComponent<GameManager>() != null)
                return true;
            // Other protected objects carry BombManager, BombModeGameLogic or GameManager, or have
            // "GameTypeHolder" anywhere in their name, case ignored.
            return go.name.IndexOf("GameTypeHolder", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsInvalidPlantedBombPrefab(GameObject prefab)
        {
            // Unlike the cleanup check, null is not invalid here.
            if (prefab == null)
                return false;
            if (IsProtectedFromBombCleanup(prefab))
                return true;
            // A prefab is also invalid when it or any parent, inactive ones included, carries
            // BombManager or BombModeGameLogic.
            if (prefab.GetComponentInParent<BombManager>(true) != null
                || prefab.GetComponentInParent<BombModeGameLogic>(true) != null)
                return true;
            return false;
        }

        public void ApplyServerLobbyFields(int playersInRoom, bool matchReady)
        {
            // Once set, IsSoloBmLobby decides from ServerMatchReady alone instead of counting room
            // players.
            _hasServerLobbyFields = true;
            ServerPlayersInRoom = playersInRoom;
            ServerMatchReady = matchReady;
        }

        /// <summary>True, пока в комнате нет второго игрока — звуки и таймер бездействия не запускаются.</summary>
        public static bool IsSoloBmLobby()
        {
            // Server lobby fields win when present. Otherwise, at least one human with bots
            // present, or with bots enabled and a positive target count, is not solo. Failing
            // that, solo means at most one entry in playerList. Example: one human, no bots, bots
            // disabled, list length 1 gives true.
            if (Instance != null && Instance._hasServerLobbyFields)
                return !Instance.ServerMatchReady;
            if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null)
            {
                int humans = 0;
                int bots = 0;
                foreach (var kv in MultiplayerNetwork.room.Players)
                {
                    // Negative player keys are counted as bots.
                    if (kv.Key < 0)
                        bots++;
                    else
                        humans++;
                }
                if (humans >= 1 && bots > 0)
                    return false;
                if (BotNavSync.IsBotsEnabledInRoom() && humans >= 1
                    && BotNavSync.GetTargetBotCount() > 0)
                    return false;
            }
            return MultiplayerNetwork.inRoom
                   && MultiplayerNetwork.playerList != null
                   && MultiplayerNetwork.playerList.Length <= 1;
        }

        public void ApplyServerPhaseMsLeft(long msLeft, long phaseEndsAt, int playersInRoom = -1, bool matchReady = false)
        {
            // The phase end time is stored even when the timer is then hidden.
            PhaseEndsAtUtcMs = phaseEndsAt;
            // The default of -1 leaves the lobby fields untouched.
            if (playersInRoom >= 0)
                ApplyServerLobbyFields(playersInRoom, matchReady);

            // Соло в комнате без ботов: waiting/warmup без гостя — таймер фазы не показывается.
            if (IsSoloBmLobby()
                && (string.Equals(ServerPhase, "warmup", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ServerPhase, "waiting", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ServerPhase, "warmup_countdown", StringComparison.OrdinalIgnoreCase)))
            {
                // In a solo lobby during waiting, warmup or warmup_countdown, the snapshots are
                // cleared and the UI refreshes with no phase timer.
                ClearPhaseTimerSnapshots();
                SyncInterpolatedTimersToGameManager();
                BombModeUIController.Resolve()?.ForceRefreshPhaseTimer();
                return;
            }

            // Otherwise the remaining ms is stored and pushed to GameManager. The bomb-mode UI
            // refreshes its timer; failing that, InGameUI gets the seconds rounded up, e.g. 4.2 s
            // gives 5.
            ApplyPhaseMsLeftSnapshot(msLeft);
            SyncInterpolatedTimersToGameManager();
            BombModeUIController ui = BombModeUIController.Resolve();
            if (ui != null)
                ui.ForceRefreshPhaseTimer();
            else if (InGameUI.instance != null)
                InGameUI.instance.SetIngameTimer(Mathf.CeilToInt(GetPhaseSecondsLeft()));
        }

        /// <summary>
        /// Таймер ServerPhase для вошедших позже: snapshot отправлен до локального respawn.
        /// </summary>
        private void RefreshRoundTimeLeftFromServer(long phaseEndsAt)
        {
            // Runs only when no snapshot exists yet. A non-negative snapshot already received from
            // the server is kept.
            if (_phaseMsLeftSnapshot >= 0)
                return;
            if (GameManager.instance == null || phaseEndsAt <= 0)
                return;

            // Time left is the server end time minus the local UTC clock, floored at zero.
            // Example: phaseEndsAt 100000 and now 95500 give 4500 ms; a time past the end gives 0.
            // The result depends on the two clocks agreeing.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long roundTimeLeft = phaseEndsAt - nowMs;
            ApplyPhaseMsLeftSnapshot(roundTimeLeft > 0 ? roundTimeLeft : 0);
            SyncInterpolatedTimersToGameManager();
            BombModeUIController.Resolve()?.ForceRefreshPhaseTimer();
        }

        private void ApplyActivePhaseCarrier(string carrierUserId)
        {
            // Sets hasBomb on every networked mover. The local player while spectating and all
            // non-red players are cleared. A red player gets it only when their user id equals
            // carrierUserId.
            bool ownerMarkedCarrier = false;
            foreach (var nv in FindObjectsByType<NetworkView>(FindObjectsSortMode.None))
            {
                PlayerMovementController mover = nv.GetComponent<PlayerMovementController>();
                if (mover == null || nv.owner == null)
                    continue;

                if (nv.isMine && BombModeUIController.IsLocalPlayerSpectating())
                {
                    mover.hasBomb = false;
                    continue;
                }

                if (nv.owner.GetTeam() != MultiplayerTeams.Team.red)
                {
                    mover.hasBomb = false;
                    continue;
                }

                string actorUid = GetUserIdString(nv.owner);
                // Both ids must be non-null, so a null carrier clears every red player.
                mover.hasBomb = actorUid != null && carrierUserId != null && actorUid == carrierUserId;
                if (mover.hasBomb)
                {
                    ownerMarkedCarrier = true;
                }
            }

            if (!string.IsNullOrEmpty(carrierUserId))
            {
                // The carrier is stored by user id with actor -2, and the actor is then resolved
                // from that id. IsBomberInitialized treats -2 without a user id as unset.
                SetCarrierState(-2, carrierUserId);
                ResolveCarrierActorFromUserId();
            }
            else
            {
                SetCarrierState(-2, null);
            }

            // If no networked mover was marked, the master client gives the bomb to a terrorist as
            // a fallback. This happens only in the active phase with no bomb planted.
            if (MultiplayerNetwork.isMasterClient
                && GameManager.instance != null
                && !GameManager.instance.IsBombPlanted
                && string.Equals(ServerPhase, "active", StringComparison.OrdinalIgnoreCase)
                && !ownerMarkedCarrier)
            {
                GiveBombToDesignatedTerroristFallback();
            }

            // Finally, the local inventory is made to match the carrier state.
            EnsureLocalBombInInventoryIfCarrier();
        }

        public void SetPendingRoundWinner(string winnerSide)
        {
            // ApplyRoundMoneyReward clears this value once it has paid the reward.
            _pendingRoundWinnerSide = winnerSide;
        }

        private static void TryEndMatchOnScoreLimit(GameManager gm, int tScore, int ctScore)
        {
            // Acts only on a match that has not ended and has a photon view.
            if (gm == null || gm.MatchEnded || gm.GameManagerPhotonView == null)
                return;

            // A non-positive limit falls back to 13. T is checked first. Example: 13:12 with limit
            // 13 gives bm_win_t. Both match flags are set locally before the EndGame RPC goes to
            // all clients.
            int limit = Mathf.RoundToInt(gm.GameScoreLimit);
            if (limit <= 0)
                limit = 13;
            if (tScore < limit && ctScore < limit)
                return;

            string win = tScore >= limit ? "bm_win_t" : "bm_win_ct";
            Debug.Log($"[BombManager] Match over at {tScore}:{ctScore} (limit={limit}) → {win}");
            gm.MatchEnded = true;
            gm.MatchActive = false;
            gm.GameManagerPhotonView.RPC("EndGame", NetworkTargets.All, win);
        }

        private void ApplyRoundMoneyReward(string winnerSide, string winReason)
        {
            if (GameManager.instance == null || MultiplayerNetwork.player == null)
                return;
            // The local player counts as T only on the red team. Any other team is treated as CT
            // when the winner is compared.
            bool localIsT = MultiplayerNetwork.player.GetTeam() == MultiplayerTeams.Team.red;
            bool localWon = (winnerSide == "t" && localIsT) || (winnerSide == "ct" && !localIsT);
            // Живой T, проигравший раунд по времени, не получает награды за поражение.
            bool winRewardZeroed = !localWon && localIsT
                && winnerSide == "ct"
                && string.Equals(winReason, "time", StringComparison.OrdinalIgnoreCase)
                && IsLocalPlayerAliveForLoadout();
            // Example: an alive T losing to ct on time gets 0. A dead T in the same case gets
            // LoseReward, and a CT on a ct win gets WinReward. The reward is added to current
            // money.
            int reward = winRewardZeroed ? 0 : (localWon ? GameManager.instance.WinReward : GameManager.instance.LoseReward);
            GameManager.instance.PlayerMoney += reward;
            ScoreboardPlayerStats.SyncLocalPlayerStats();
            _pendingRoundWinnerSide = null;
            Debug.Log($"[BombManager] round money +{reward} (winner={winnerSide}, reason={winReason})");
        }

        private void ApplyPhaseMovementLock(bool freeze, string phase)
        {
            if (PlayerInputManager.instance == null)
                return;
            // The freeze argument is ORed with the server freeze flag, and the dev money top-up is
            // applied after.
            ApplyBombMovementLockFlags(phase, freeze || _serverFreezeFlag);
            ApplyDevInfiniteMatchMoneyDuringBuy();
        }

        private void EnforceBombPhaseMovementLock()
        {
            // Skipped in lobby phases and while the shop has input.
            if (IsBombLobbyPhase() || PlayerInputManager.instance == null)
                return;
            if (ShopMenu.instance != null && ShopMenu.instance.IsShopOpenForInput())
                return;

            // Flags are rewritten only when the wanted lock differs from the last applied value,
            // so per-frame calls leave input alone. The admin freeze flag is not part of this
            // comparison; ApplyBombMovementLockFlags adds it itself.
            bool actionLock = _wasHoldingPlant || IsDefuseLock;
            bool want = IsBombMovementLockedPhase(ServerPhase, _serverFreezeFlag) || actionLock;
            if (want != _lastMovementLockMove)
            {
                _lastMovementLockMove = want;
                ApplyBombMovementLockFlags(ServerPhase, _serverFreezeFlag);
            }
            ApplyDevInfiniteMatchMoneyDuringBuy();
        }

        /// <summary>Dev: каждый freeze — полный стартовый баланс, даже без MP-анонса dev_sync.</summary>
        private void ApplyDevInfiniteMatchMoneyDuringBuy()
        {
            // Active only with the dev menu option and only in freeze. Money is set to 16000, and
            // the equality check avoids a resync and shop refresh on every call.
            if (!DevModMenu.InfiniteMatchMoneyActive || GameManager.instance == null)
                return;
            if (!IsFreezeBuyPhase())
                return;
            if (GameManager.instance.PlayerMoney == 16000)
                return;
            GameManager.instance.PlayerMoney = 16000;
            ScoreboardPlayerStats.SyncLocalPlayerStats();
            ShopMenu.instance?.RefreshShopMoneyText();
        }

        private void ApplyBombMovementLockFlags(string phase, bool serverFreezeFlag)
        {
            bool actionLock = _wasHoldingPlant || IsDefuseLock;
            // The lock comes from a locked phase or the server freeze, planting or defusing, or
            // the admin freeze. The dev override below keeps only the planting/defusing lock.
            bool want = IsBombMovementLockedPhase(phase, serverFreezeFlag) || actionLock || _adminFreezeFlag;
            // Dev: при включённой ходьбе во freeze блокирует только закладка/разминирование.
            if (DevModAccess.IsVerified && DevModMenu.DevWalkDuringFreeze
                && DevModAccess.HasFeature("bm_mod"))
            {
                want = actionLock;
            }
            // Assumes PlayerInputManager.instance exists; both callers return early when it is
            // null.
            PlayerInputManager input = PlayerInputManager.instance;
            // Only movement is frozen; the full control freeze is always cleared.
            if (input.FreezeMovementOnly != want)
                input.FreezeMovementOnly = want;
            if (input.FreezePlayerControls)
                input.FreezePlayerControls = false;
        }

        /// <summary>
        /// Only waiting and warmup_countdown lock by name. Freeze and all other phases lock only
        /// through serverFreezeFlag.
        /// </summary>
        private static bool IsBombMovementLockedPhase(string phase, bool serverFreezeFlag)
        {
            return serverFreezeFlag
                   || string.Equals(phase, "waiting", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(phase, "warmup_countdown", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Закупка в раунде: фаза freeze.</summary>
        public static bool IsFreezeBuyPhase()
        {
            var bm = Instance;
            return bm != null && string.Equals(bm.ServerPhase, "freeze", StringComparison.OrdinalIgnoreCase);
        }

        public static bool ShouldLockPlayerMovement()
        {
            // Returns false without an instance, outside the bomb game type, or in a lobby phase.
            // Otherwise it applies the same phase rule plus the admin freeze, without the
            // planting/defusing lock.
            var bm = Instance;
            if (bm == null)
                return false;
            if (!IsActiveBombGameType())
                return false;
            if (bm.IsBombLobbyPhase())
                return false;
            return IsBombMovementLockedPhase(bm.ServerPhase, bm._serverFreezeFlag) || bm._adminFreezeFlag;
        }

        /// <summary>Тестовый режим — все террористы получают C4.</summary>
        public static bool PhaseGrantsBombToAllTerrorists(string phase)
        {
            // The phase argument is not consulted; the result depends only on the test flag.
            if (TestAllRedTerroristsCarryBomb) return true;
            return false;
        }

        public virtual void RefreshLocalBombCarrierStateAfterSpawn()
        {
            string loadName = GameManager.instance != null && GameManager.instance.CurrentGameType != null
                ? GameManager.instance.CurrentGameType.GameTypeLoadName : "?";
            // Runs only for the game types named BM, BMNO or BombMode.
            if (GameManager.instance == null || GameManager.instance.CurrentGameType == null)
                return;
            if (loadName != "BM" && loadName != "BMNO" && loadName != "BombMode")
                return;

            // In warmup or waiting, money is reset to WarmupMoney on every spawn. Otherwise an
            // empty or negative wallet is refilled with StartMoney, unless this is a mid-match
            // phase with the match ready, in which case zero stays zero.
            if (string.Equals(ServerPhase, "warmup", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ServerPhase, "waiting", StringComparison.OrdinalIgnoreCase))
            {
                GameManager.instance.PlayerMoney = GameManager.instance.WarmupMoney;
                ScoreboardPlayerStats.SyncLocalPlayerStats();
            }
            else if (!(IsMidMatchBombPhase(ServerPhase) && ServerMatchReady)
                     && GameManager.instance.PlayerMoney <= 0)
            {
                GameManager.instance.PlayerMoney = GameManager.instance.StartMoney;
                ScoreboardPlayerStats.SyncLocalPlayerStats();
            }

            // All local red players get C4 in test mode, or when the server phase is unknown and
            // the game manager is in warmup. Otherwise the normal TryTakeBomb path runs.
            if (PhaseGrantsBombToAllTerrorists(ServerPhase)
                || (string.IsNullOrEmpty(ServerPhase) && GameManager.instance.IsWarmup))
            {
                GrantBombToAllTerroristsLocally();
            }
            else
            {
                TryTakeBomb();
            }
            EnsureLocalBombInInventoryIfCarrier();
        }

        public bool IsBomberInitialized()
        {
            // Actor -2 with no user id means no carrier has been set.
            return CarrierActorId != -2 || !string.IsNullOrEmpty(CarrierUserId);
        }

        public bool IsBomberPlayer(MultiplayerPlayer player)
        {
            // Only red players can carry. The user id is preferred when set; the actor id is used
            // only when it is non-negative.
            if (player == null)
                return false;
            if (player.GetTeam() != MultiplayerTeams.Team.red)
                return false;
            if (!string.IsNullOrEmpty(CarrierUserId))
            {
                string uid = GetUserIdString(player);
                return uid != null && uid == CarrierUserId;
            }
            return CarrierActorId >= 0 && player.ID == CarrierActorId;
        }

        public bool IsBomberMe()
        {
            // False when there is no local network player.
            return MultiplayerNetwork.player != null && IsBomberPlayer(MultiplayerNetwork.player);
        }

        public bool IsInBombSite(Transform t)
        {
            // A null transform is never in a site.
            if (t == null) return false;
            return IsInBombSite(t.position);
        }

        /// <summary>A/B зона установки: <see cref="IsInBombSite(Vector3)"/> (BombZone)
        /// и флаги зон PlantZoneA/B у игрока.</summary>
        public virtual bool IsInPlantSite(PlayerMovementController mover)
        {
            // The mover's PlantZoneA/B flags are checked first, then the geometric bomb-zone test.
            if (mover != null)
            {
                if (mover.InPlantZoneA || mover.InPlantZoneB)
                    return true;
            }
            return mover != null && IsInBombSite(mover.transform.position);
        }

        public static void InvalidateBombZoneCache()
        {
            // Forces the next zone lookup to rescan the scene.
            _cachedBombZones = null;
            _cachedBombZonesAt = 0f;
        }

        private List<BombZone> GetCachedBombZones()
        {
            // Rescans when the cache is empty or older than BombZoneCacheSec in unscaled time. The
            // same list is reused and null entries are skipped.
            if (_cachedBombZones == null || Time.unscaledTime - _cachedBombZonesAt > BombZoneCacheSec)
            {
                BombZone[] found = FindObjectsByType<BombZone>(FindObjectsSortMode.None);
                if (_cachedBombZones == null)
                    _cachedBombZones = new List<BombZone>(found != null ? found.Length : 0);
                else
                    _cachedBombZones.Clear();

                if (found != null)
                {
                    for (int i = 0; i < found.Length; i++)
                    {
                        if (found[i] != null)
                            _cachedBombZones.Add(found[i]);
                    }
                }

                _cachedBombZonesAt = Time.unscaledTime;
            }

            return _cachedBombZones;
        }

        public bool IsInBombSite(Vector3 worldPosition)
        {
            List<BombZone> bombZones = GetCachedBombZones();
            for (int i = 0; i < bombZones.Count; i++)
            {
                BombZone zone = bombZones[i];
                // Zones destroyed since the last scan compare equal to null and are skipped.
                if (zone != null && zone.IsInZone(worldPosition))
                    return true;
            }
            return false;
        }

        public bool CanPlantBomb(PlayerMovementController mover)
        {
            // Requires a phase that allows planting, no bomb planted yet, and a mover carrying the
            // bomb. Reads GameManager.instance without a null check.
            if (mover == null)
                return false;
            if (!PhaseAllowsPlant() || GameManager.instance.IsBombPlanted)
                return false;
            if (!mover.hasBomb)
                return false;
            // Dev override for admin level 4 and above skips the site check.
            if (DevModAccess.IsVerified && DevModAccess.AdminLevel >= 4 && DevModMenu.DevBombAnywhere)
                return true;
            return IsInPlantSite(mover);
        }

        public bool CanDefuse(PlayerMovementController mover, float maxDistance)
        {
            if (mover == null)
                return false;
            // The defuser must be alive with positive health.
            PlayerStats stats = mover.GetComponent<PlayerStats>();
            if (stats == null || !stats.isAlive || stats.PlayerHealth <= 0)
                return false;
            if (!PhaseAllowsDefuse() || !GameManager.instance.IsBombPlanted)
                return false;
            // Checks the local network player's team, not the mover's; only blue may defuse.
            if (MultiplayerNetwork.player == null
                || MultiplayerNetwork.player.GetTeam() != MultiplayerTeams.Team.blue)
                return false;
            // A zero planted position is treated as no known bomb location.
            if (LastPlantedWorldPos == Vector3.zero)
                return false;
            // Compares squared distances. Example: maxDistance 2 allows a squared distance up to
            // 4.
            float distSqr = (LastPlantedWorldPos - mover.transform.position).sqrMagnitude;
            return distSqr <= maxDistance * maxDistance;
        }
    }
}
