/*
 * Drives server-side bots in the bomb game mode from the master client: it reacts to room join,
 * master switch, phase changes and round respawn requests by syncing bot teams, respawning or
 * spawning bots, setting money, bomb flags and buy state. Bots are addressed by negative player
 * ids (slot 0 is -101, slot 1 is -102), and their money and alive state live in player custom
 * properties "bmMoney" and "bmAlive". Respawning and the elimination watchdog run as coroutines on
 * GameManager.instance, guarded by the static flags and timestamps below so that repeated triggers
 * do not start overlapping work. Almost every public entry point first checks that this client is
 * master and that bomb bots are active, so non-master clients do nothing here.
 */
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using Team = TallaFen.TS.Multiplayer.MultiplayerTeams.Team;

/// <summary>
/// Every bot loop in this class maps a slot to a player id as -101 - slot, and bot user ids as
/// "__cli_bot_{slot}", so these two conventions must stay in step with BotNavSync.
/// </summary>
public static class BombBotSync
{
    /// <summary>
    /// True while an EliminationWatchdogLoop coroutine is considered running; it prevents a second
    /// loop from being started and is cleared when the loop exits or when the phase moves to
    /// round_end, freeze or waiting.
    /// </summary>
    private static bool _elimWatchdogRunning;
    /// <summary>
    /// Unscaled time before which elimination checks are skipped; each check pushes it 2.5 seconds
    /// ahead, and RequestEliminationCheckSoon resets it to zero to force an immediate check.
    /// </summary>
    private static float _nextElimSyncAt;
    /// <summary>
    /// Unscaled time before which RespawnAllBots is ignored; set 0.45 seconds ahead when a respawn
    /// routine starts.
    /// </summary>
    private static float _nextRespawnAllAt;
    /// <summary>
    /// True while RespawnAllBotsRoutine is iterating slots, so a second full respawn cannot
    /// interleave with the first.
    /// </summary>
    private static bool _respawnRunning;

    /// <summary>
    /// Bots are treated as active only when a GameManager exists, bomb mode is on and the room
    /// allows bots; a missing GameManager makes every guarded entry point return early.
    /// </summary>
    public static bool IsBombBotsActive()
    {
        GameManager gm = GameManager.instance;
        return gm != null && gm.IsBombGameModeActive() && BotNavSync.IsBotsEnabledInRoom();
    }

    /// <summary>
    /// Called on the master after joining a room. If the current bomb round forbids respawning,
    /// bots are reconciled in place instead of being spawned fresh.
    /// </summary>
    public static void OnJoinedRoomMaster()
    {
        if (!MultiplayerNetwork.isMasterClient || !IsBombBotsActive())
            return;

        // Teams are synced first so the spawn and reconcile steps below place each slot on its
        // current team.
        BotNavSync.SyncAllBotTeams();
        if (BotNavSync.ShouldBlockBotRespawnDuringBmRound())
        {
            BotNavSync.ReconcileBotsMidRoundWithoutRespawn();
            return;
        }
        // After the immediate spawn attempt, a retry coroutine is started on GameManager to cover
        // bots that could not be spawned yet.
        BotNavSync.EnsureBotsSpawned();
        if (GameManager.instance != null)
            GameManager.instance.StartCoroutine(BotNavSync.RetryEnsureBots(6, 2f));
    }

    /// <summary>
    /// When this client becomes master it takes over bot state: teams, bomb flags, brain carrier
    /// state and a bomb carrier are re-established, and the elimination watchdog restarts only if a
    /// round is live.
    /// </summary>
    public static void OnMasterClientSwitched()
    {
        if (!MultiplayerNetwork.isMasterClient || !IsBombBotsActive())
            return;
        BotNavSync.SyncAllBotTeams();
        ReapplyAllBotBombFlags();
        BombBotBrain.OnBombCarrierChanged();
        EnsureCarrierOnLiveRedBot();
        if (string.Equals(BombManager.Instance?.ServerPhase, "active", System.StringComparison.OrdinalIgnoreCase))
            EnsureEliminationWatchdog();
    }

    /// <summary>
    /// Main phase handler. phaseChanged is computed against the last phase this class saw, so most
    /// steps run once per transition even if the same phase is reported again. A negative
    /// matchMoney means no value was supplied; a non-empty winnerSide pays round rewards.
    /// </summary>
    public static void OnPhaseChanged(
        string phase,
        string prevPhase,
        bool roundStart,
        int matchMoney,
        string winnerSide)
    {
        if (!MultiplayerNetwork.isMasterClient || !IsBombBotsActive())
            return;

        BmBotNavRoute.Refresh();
        BombBotBrain.OnBmPhaseChanged(phase ?? "");
        bool phaseChanged = !string.Equals(_lastPhase, phase, System.StringComparison.OrdinalIgnoreCase);
        // A null phase is stored as an empty string, so the next call compares against "" rather
        // than null.
        _lastPhase = phase ?? "";

        // Entering freeze, round_start or active clears the GameManager list of bots already
        // reported dead, so deaths in the new round are reported again.
        if (phaseChanged && (string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "round_start", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "active", System.StringComparison.OrdinalIgnoreCase)))
        {
            GameManager.ClearReportedDeadBots();
        }

        // Only the round-opening phases (freeze, round_start) reset the round's dead-bot list;
        // active keeps it so deaths during play are not forgotten.
        if (phaseChanged && (
            string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "round_start", System.StringComparison.OrdinalIgnoreCase)))
        {
            BotNavSync.ClearBmRoundDeadBots();
        }

        if (phaseChanged && (
            string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "round_start", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "active", System.StringComparison.OrdinalIgnoreCase)))
        {
            // The bot roster is pushed to the game server at each of these three transitions using
            // the current target bot count.
            BotNavSync.SyncBotRosterToGameServer(BotNavSync.GetTargetBotCount());
        }

        // When play goes live: start the elimination watchdog, refresh bomb flags from the new
        // phase, notify the brain, then make sure a live red bot carries the bomb if no human
        // does.
        if (phaseChanged && string.Equals(phase, "active", System.StringComparison.OrdinalIgnoreCase))
        {
            EnsureEliminationWatchdog();
            ReapplyAllBotBombFlags();
            BombBotBrain.OnBombCarrierChanged();
            EnsureCarrierOnLiveRedBot();
        }

        if (phaseChanged && (
            string.Equals(phase, "round_end", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase)))
        {
            // Clearing the flag here lets EnsureEliminationWatchdog start a fresh loop in the next
            // active phase.
            _elimWatchdogRunning = false;
        }

        // Respawn is decided only on a real phase change and then vetoed while the MVP screen
        // blocks respawning; the veto also suppresses the warmup fallback check below only through
        // shouldRespawnBots.
        bool shouldRespawnBots = phaseChanged
            && ShouldRespawnBotsOnPhase(phase, prevPhase, roundStart);
        if (shouldRespawnBots)
        {
            BombManager bm = BombManager.Instance;
            if (bm != null && bm.IsMvpBlockingRespawn)
                shouldRespawnBots = false;
        }

        BotNavSync.SyncAllBotTeams();

        bool isRoundEnd = string.Equals(phase, "round_end", System.StringComparison.OrdinalIgnoreCase);
        bool isActive = string.Equals(phase, "active", System.StringComparison.OrdinalIgnoreCase);
        // When no full respawn is planned, missing bots are topped up, except during round_end and
        // active, where spawning bots mid-round is avoided.
        if (!shouldRespawnBots && !isRoundEnd && !isActive)
            BotNavSync.EnsureBotsSpawned();
        // At round start every bot's money is set to matchMoney, or to StartMoney when matchMoney
        // is negative.
        if (roundStart)
            ApplyBotsMatchMoney(matchMoney);

        bool warmupToFreeze = phaseChanged
            && string.Equals(prevPhase, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(prevPhase, "warmup", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(prevPhase, "waiting", System.StringComparison.OrdinalIgnoreCase);
        // Entering freeze from a warmup-like phase resets bot money for the first real round.
        // Example: matchMoney -1 with StartMoney 800 gives each bot 800; with no GameManager the
        // fallback is also 800.
        if (phaseChanged && string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase) && warmupToFreeze)
        {
            int moneyForWarmup = matchMoney >= 0 ? matchMoney : (GameManager.instance?.StartMoney ?? 800);
            ApplyBotsMatchMoney(moneyForWarmup);
        }

        // Round rewards are added on the transition that carries a winner; see ApplyBotsRoundMoney
        // for how "t" and "ct" map to teams.
        if (phaseChanged && !string.IsNullOrEmpty(winnerSide))
            ApplyBotsRoundMoney(winnerSide);

        // Runs after the reward step so a bot still at zero after rewards is lifted to start money
        // before buying.
        if (phaseChanged && string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase))
            EnsureBotsHaveAtLeastStartMoney();

        // Freeze opens a fresh 25 second buy window, wipes previous buy state and shop properties,
        // then retries auto-buy periodically while the window stays open.
        if (phaseChanged && string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase))
        {
            BeginBotBuyWindow();
            BombBotBrain.ClearBuyState();
            ClearAllBotShopProps();
            if (GameManager.instance != null)
                GameManager.instance.StartCoroutine(RetryBotBuyDuringFreeze());
        }

        // A full respawn is preferred; otherwise, entering a warmup-like phase with no live bot in
        // any slot forces a fallback respawn.
        if (shouldRespawnBots)
            RespawnAllBots("phase:" + phase);
        else if (phaseChanged && IsWarmupLike(phase) && !HasAnyLiveBots())
            RespawnAllBots("phase:warmup-fallback");
        // Warmup-like phases also top up missing bots and give every active bot an auto-buy
        // attempt, since buying is always allowed there.
        if (phaseChanged && IsWarmupLike(phase))
            BotNavSync.EnsureBotsSpawned();
        if (phaseChanged && IsWarmupLike(phase))
            TryAutoBuyAllBotsWarmup();
    }

    /// <summary>
    /// Decides whether a phase change should respawn all bots. Example: phase "warmup" after
    /// prevPhase "waiting" returns true, while "warmup" after "warmup_countdown" returns false;
    /// "active" and "round_end" never return true unless roundStart is set.
    /// </summary>
    private static bool ShouldRespawnBotsOnPhase(string phase, string prevPhase, bool roundStart)
    {
        if (roundStart)
            return true;
        if (string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(phase, "warmup", System.StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(prevPhase)
                || string.Equals(prevPhase, "waiting", System.StringComparison.OrdinalIgnoreCase)))
            return true;
        return false;
    }

    /// <summary>
    /// External respawn request; only round_start, freeze and warmup reasons trigger a full
    /// respawn, and the reason is embedded in the source so RespawnAllBots can tell a round_start
    /// request apart.
    /// </summary>
    public static void OnRoundRespawn(string reason)
    {
        if (!MultiplayerNetwork.isMasterClient || !IsBombBotsActive())
            return;
        if (BombManager.Instance != null && BombManager.Instance.IsMvpBlockingRespawn)
            return;
        if (string.Equals(reason, "round_start", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "freeze", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "warmup", System.StringComparison.OrdinalIgnoreCase))
            RespawnAllBots("gn_bm_respawn:" + reason);
    }

    /// <summary>
    /// Checks slots 0 to target-1 only, so a live bot in a slot beyond the target count does not
    /// count. With a target of zero this returns false.
    /// </summary>
    private static bool HasAnyLiveBots()
    {
        int target = BotNavSync.GetTargetBotCount();
        for (int slot = 0; slot < target; slot++)
        {
            if (BotNavSync.HasLiveBotRoot(-101 - slot))
                return true;
        }
        return false;
    }

    private static bool IsWarmupLike(string phase) =>
        string.Equals(phase, "warmup", System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(phase, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The window is closed before the first freeze because _roundBuyWindowEnd starts at -1 and
    /// unscaled time is never negative.
    /// </summary>
    public static bool IsBotBuyWindowOpen() => Time.unscaledTime < _roundBuyWindowEnd;

    /// <summary>
    /// Buying rules: any warmup-like phase allows it regardless of the window; otherwise the window
    /// must be open, and then freeze allows it anywhere while active allows it only inside the
    /// bot's team buy zone. A null bot can still buy in warmup and freeze but not in active.
    /// </summary>
    public static bool CanBotPurchaseNow(ClientBotController bot)
    {
        string phase = BombManager.Instance?.ServerPhase ?? "";
        if (IsWarmupLike(phase))
            return true;
        if (!IsBotBuyWindowOpen())
            return false;
        if (string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(phase, "active", System.StringComparison.OrdinalIgnoreCase)
            && bot != null
            && BmBotNavRoute.IsInBuyZone(bot.transform.position, bot.BotTeam))
            return true;
        return false;
    }

    private static void BeginBotBuyWindow()
    {
        // The window length is 10 plus 15 seconds, 25 seconds of unscaled time from the freeze
        // transition.
        _roundBuyWindowEnd = Time.unscaledTime + 10f + 15f;
    }

    /// <summary>
    /// Sets both bot shop keys to null on each bot player in slots 0 to target-1, so the next buy
    /// starts without a remembered primary or pistol choice. One shared table is sent to every bot.
    /// </summary>
    private static void ClearAllBotShopProps()
    {
        if (!MultiplayerNetwork.isMasterClient)
            return;
        ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable
        {
            ["shopPrimary"] = null,
            ["shopPistol"] = null,
        };
        int target = BotNavSync.GetTargetBotCount();
        for (int slot = 0;slot < target;slot++)
        {
            int botId = -101 - slot;
            if (MultiplayerNetwork.allPlayers.TryGetValue(botId, out MultiplayerPlayer bot) && bot != null)
                bot.SetCustomProperties(props);
        }
    }

    /// <summary>
    /// Public entry for a full respawn. It is dropped while throttled or already running, while the
    /// MVP screen blocks respawn unless the source mentions "round_start", and always during active
    /// or round_end. A null source is always blocked by the MVP check, and the default empty source
    /// is blocked too.
    /// </summary>
    public static void RespawnAllBots(string source = "")
    {
        if (!MultiplayerNetwork.isMasterClient)
            return;
        if (Time.unscaledTime < _nextRespawnAllAt)
            return;
        if (_respawnRunning)
            return;
        BombManager bmRespawn = BombManager.Instance;
        if (bmRespawn != null
            && bmRespawn.IsMvpBlockingRespawn
            && (source == null || source.IndexOf("round_start", System.StringComparison.OrdinalIgnoreCase) < 0))
            return;
        if (BombManager.Instance != null
            && (string.Equals(BombManager.Instance.ServerPhase, "active", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(BombManager.Instance.ServerPhase, "round_end", System.StringComparison.OrdinalIgnoreCase)))
            return;
        GameManager gm = GameManager.instance;
        if (gm == null)
            return;
        gm.StartCoroutine(RespawnAllBotsRoutine(source));
    }

    /// <summary>
    /// Respawns each target slot in order, yielding between slots so that instantiation work is
    /// spread over frames. It then destroys bot objects in slots from target up to 11 and removes
    /// duplicate bot models, logging duplicate counts before and after.
    /// </summary>
    private static IEnumerator RespawnAllBotsRoutine(string source)
    {
        _respawnRunning = true;
        // The throttle is set when the routine starts, not when it ends, so a new request is
        // accepted 0.45 seconds after the start once _respawnRunning is false again.
        _nextRespawnAllAt = Time.unscaledTime + 0.45f;
        BotNavSync.ClearBmRoundDeadBots();
        int dupsAtStart = BotNavSync.GetDuplicateBotModelCount();
        BotNavSync.LogDup("RESPAWN_ALL START src=" + source + " dupes=" + dupsAtStart);
        // Pending single-bot respawns are cancelled so they cannot re-spawn a bot on top of this
        // full pass.
        BotNavSync.CancelAllScheduledRespawns();
        BotNavSync.SyncAllBotTeams();
        int target = BotNavSync.GetTargetBotCount();
        for (int slot = 0; slot < target; slot++)
        {
            int botId = -101 - slot;
            BotNavSync.EnsureBotSlotRegistered(slot);
            // A freshly instantiated bot waits 0.08 seconds of real time before the next slot; a
            // bot respawned in place by RPC, or a failed slot, waits one frame.
            if (RespawnBotSlot(slot, botId))
                yield return new WaitForSecondsRealtime(0.08f);
            else
                yield return null;
        }
        // Slots at or above the target count, up to slot 11, lose their objects, which trims bots
        // when the target count drops. Example: target 6 destroys ids -107 to -112.
        for (int slot = target; slot < 12; slot++)
            BotNavSync.DestroyBotObject(-101 - slot);
        BotNavSync.DedupeBotObjects();
        BotNavSync.LogDup("RESPAWN_ALL DONE src=" + source + " target=" + target + " dupes=" + BotNavSync.GetDuplicateBotModelCount());
        _respawnRunning = false;
    }

    /// <summary>
    /// Respawns one bot slot and returns true only when a new object was instantiated. An existing
    /// object that has PlayerStats, ClientBotController and NetworkView is moved by an RPC to all
    /// clients; otherwise any live root is destroyed and a new bot is created. It returns false
    /// when there is no GameManager, no player entry, no prefab, no spawn position, or the
    /// instantiation fails.
    /// </summary>
    private static bool RespawnBotSlot(int slot, int botPlayerId)
    {
        GameManager gm = GameManager.instance;
        if (gm == null)
            return false;
        Team team = BotNavSync.GetTeamForSlot(slot);
        string teamStr = team == Team.red ? "red" : "blue";
        if (!MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out MultiplayerPlayer bot) || bot == null)
            return false;

        bot.IsInactive = true;
        // Team and bot marker are written into the player's properties before spawning, so prefab
        // choice and later team lookups see the new team.
        bot.CustomProperties["team"] = (byte)team;
        bot.CustomProperties["isBot"] = true;
        GameObject prefab = BotNavSync.PickBotPrefab(gm, team, slot, 0);
        if (prefab == null)
            return false;
        if (!BotNavSync.TryResolveBotSpawnPos(gm, teamStr, slot, out Vector3 pos, out Quaternion rot))
            return false;

        string nick = BotNavSync.EnsureBotNickname(slot, bot.NickName);
        bot.NickName = nick;
        // This user id format is also rebuilt by GetBotUserId and EnsureCarrierOnLiveRedBot;
        // changing it here breaks carrier checks and elimination reports.
        string userId = $"__cli_bot_{slot}";

        GameObject existing = bot.TagObject as GameObject;
        PlayerStats ps = existing != null ? existing.GetComponent<PlayerStats>() : null;
        ClientBotController ctrl = existing != null ? existing.GetComponent<ClientBotController>() : null;
        bool canRpc = ps != null && ctrl != null;
        if (canRpc)
        {
            NetworkView nv = existing.GetComponent<NetworkView>();
            if (nv == null)
            {
                canRpc = false;
            }
            else
            {
                nv.RPC(
                    "RespawnBotForRoundRpc",
                    NetworkTargets.All,
                    pos,
                    rot,
                    (byte)team);
            }
        }

        if (!canRpc)
        {
            // Any live bot object is destroyed before instantiating, so two models do not exist
            // for one slot.
            if (BotNavSync.HasLiveBotRoot(botPlayerId))
                BotNavSync.DestroyBotObject(botPlayerId);
            existing = MultiplayerNetwork.InstantiateClientBot(
                prefab.name,
                pos,
                rot,
                botPlayerId,
                nick,
                userId,
                team,
                0);
            if (existing == null)
                return false;
            BotNavSync.FinalizeBotSpawnPosition(existing);
            ps = existing.GetComponent<PlayerStats>();
            ctrl = existing.GetComponent<ClientBotController>();
            if (ps != null)
            {
                // A new object is marked alive with its team directly, since it did not receive
                // the respawn RPC.
                ps.isAlive = true;
                ps.PlayerTeam = team;
            }
        }
        else
        {
            existing.transform.SetPositionAndRotation(pos, rot);
            BotNavSync.FinalizeBotSpawnPosition(existing);
            ps.PlayerTeam = team;
        }

        // Common tail for both paths: the controller is told its team and that it respawned, then
        // money, the bmAlive property, bomb flags and brain state are reset, and the bot may buy
        // at once if the current phase allows it.
        ctrl?.SyncTeam(team);
        ctrl?.NotifyRespawned();
        ApplyBotMoneyForPhase(bot, gm);
        SetBotAlive(bot, true);
        ApplyBotBombFlags(existing, bot);
        BombBotBrain.ResetBrain(ctrl);
        if (CanBotPurchaseNow(ctrl))
            BombBotBrain.TryAutoBuy(ctrl);
        // Success with the RPC path returns false, which makes the caller wait only one frame.
        return !canRpc;
    }

    /// <summary>
    /// Sets the movement component's hasBomb for one bot. Non-red bots never hold the bomb. Red
    /// bots get it in phases where all terrorists hold a bomb, or when the phase is empty during
    /// warmup; otherwise only the bot BombManager names as bomber gets it. Nothing changes if
    /// BombManager, the movement component or the player is missing.
    /// </summary>
    private static void ApplyBotBombFlags(GameObject botObj, MultiplayerPlayer botPlayer)
    {
        BombManager bm = BombManager.Instance;
        PlayerMovementController mov = botObj != null ? botObj.GetComponent<PlayerMovementController>() : null;
        if (bm == null || mov == null || botPlayer == null)
            return;
        if (botPlayer.GetTeam() != Team.red)
        {
            mov.hasBomb = false;
            return;
        }

        if (BombManager.PhaseGrantsBombToAllTerrorists(bm.ServerPhase)
            || (string.IsNullOrEmpty(bm.ServerPhase) && GameManager.instance != null && GameManager.instance.IsWarmup))
        {
            mov.hasBomb = true;
            return;
        }

        mov.hasBomb = bm.IsBomberPlayer(botPlayer);
    }

    /// <summary>
    /// Recomputes bomb flags for every bot player in slots 0 to target-1 that has a GameObject;
    /// slots without a player entry or object are skipped.
    /// </summary>
    private static void ReapplyAllBotBombFlags()
    {
        if (!MultiplayerNetwork.isMasterClient)
            return;
        int target = BotNavSync.GetTargetBotCount();
        for (int slot = 0;slot < target;slot++)
        {
            int botPlayerId = -101 - slot;
            if (!MultiplayerNetwork.allPlayers.TryGetValue(botPlayerId, out MultiplayerPlayer bot) || bot == null)
                continue;
            GameObject botObj = bot.TagObject as GameObject;
            if (botObj == null && BotNavSync.HasLiveBotRoot(botPlayerId))
                botObj = bot.TagObject as GameObject;
            if (botObj != null)
                ApplyBotBombFlags(botObj, bot);
        }
    }

    /// <summary>
    /// Makes sure that during an active, unplanted round some live red bot holds the bomb. A human
    /// carrier is left alone and only bot flags are refreshed; if a live red bot already has
    /// hasBomb set nothing happens; if no live red bot exists nothing happens.
    /// </summary>
    private static void EnsureCarrierOnLiveRedBot()
    {
        if (!MultiplayerNetwork.isMasterClient)
            return;
        BombManager bm = BombManager.Instance;
        if (bm == null || bm.IsBombPlanted())
            return;
        if (!string.Equals(bm.ServerPhase, "active", System.StringComparison.OrdinalIgnoreCase))
            return;

        string carrierUserId = bm.CarrierUserId;
        // The "__cli_bot_" prefix is how bot carriers are told apart from human carriers.
        if (!string.IsNullOrEmpty(carrierUserId) && !carrierUserId.StartsWith("__cli_bot_", System.StringComparison.Ordinal))
        {
            ReapplyAllBotBombFlags();
            return;
        }

        ClientBotController existingCarrier = null;
        bool sawLiveRedBot = false;
        int target = BotNavSync.GetTargetBotCount();
        for (int slot = 0;slot < target;slot++)
        {
            int botId = -101 - slot;
            if (!BotNavSync.HasLiveBotRoot(botId))
                continue;
            if (!MultiplayerNetwork.allPlayers.TryGetValue(botId, out MultiplayerPlayer bot) || bot == null)
                continue;
            if (bot.GetTeam() != Team.red)
                continue;
            sawLiveRedBot = true;
            GameObject obj = bot.TagObject as GameObject;
            ClientBotController ctrl = obj != null ? obj.GetComponent<ClientBotController>() : null;
            if (ctrl != null && ctrl.Movement != null && ctrl.Movement.hasBomb)
            {
                existingCarrier = ctrl;
                break;
            }
            // A bot BombManager lists as bomber but without hasBomb is noted, yet the check below
            // still requires hasBomb, so such a bot does not stop reassignment.
            if (existingCarrier == null && bm.IsBomberPlayer(bot))
                existingCarrier = ctrl;
        }

        if (existingCarrier != null && existingCarrier.Movement != null && existingCarrier.Movement.hasBomb)
            return;

        if (!sawLiveRedBot)
            return;

        // The bomb goes to the lowest-numbered live red bot slot through the master pickup
        // handler, then the brain is notified and that bot's flags are applied; only one pickup is
        // requested.
        for (int slot = 0;slot < target;slot++)
        {
            int botId = -101 - slot;
            if (!BotNavSync.HasLiveBotRoot(botId))
                continue;
            if (!MultiplayerNetwork.allPlayers.TryGetValue(botId, out MultiplayerPlayer bot) || bot == null)
                continue;
            if (bot.GetTeam() != Team.red)
                continue;
            string userId = $"__cli_bot_{slot}";
            bm.MasterHandlePickupRequest(botId, userId);
            BombBotBrain.OnBombCarrierChanged();
            GameObject obj = bot.TagObject as GameObject;
            if (obj != null)
                ApplyBotBombFlags(obj, bot);
            return;
        }
    }

    /// <summary>
    /// Sets money on every bot player, identified by a negative player id, to the server value or
    /// to StartMoney when the value is negative; null entries are ignored by SetBotMoney.
    /// </summary>
    private static void ApplyBotsMatchMoney(int matchMoneyFromServer)
    {
        GameManager gm = GameManager.instance;
        if (gm == null)
            return;
        int money = matchMoneyFromServer >= 0 ? matchMoneyFromServer : gm.StartMoney;
        foreach (KeyValuePair<int, MultiplayerPlayer> kv in MultiplayerNetwork.allPlayers)
        {
            if (kv.Key >= 0)
                continue;
            SetBotMoney(kv.Value, money);
        }
    }

    private static void EnsureBotsHaveAtLeastStartMoney()
    {
        GameManager gm = GameManager.instance;
        if (gm == null)
            return;
        // StartMoney is raised to at least 1, so only bots at zero (or with unreadable money) are
        // topped up, and a StartMoney of 0 still gives them 1.
        int startMoney = Mathf.Max(1, gm.StartMoney);
        foreach (KeyValuePair<int, MultiplayerPlayer> kv in MultiplayerNetwork.allPlayers)
        {
            if (kv.Key >= 0)
                continue;
            MultiplayerPlayer bot = kv.Value;
            if (bot == null)
                continue;
            if (GetBotMoney(bot) <= 0)
                SetBotMoney(bot, startMoney);
        }
    }

    /// <summary>
    /// Adds the win or loss reward to each bot. winnerSide "t" means the red team won and "ct"
    /// means the other team won; the comparison is exact, so any other value, including different
    /// case, pays every bot the loss reward. Example: a red bot with 1400 and winnerSide "t" ends
    /// with 1400 plus WinReward.
    /// </summary>
    private static void ApplyBotsRoundMoney(string winnerSide)
    {
        GameManager gm = GameManager.instance;
        if (gm == null || string.IsNullOrEmpty(winnerSide))
            return;
        foreach (KeyValuePair<int, MultiplayerPlayer> kv in MultiplayerNetwork.allPlayers)
        {
            if (kv.Key >= 0)
                continue;
            MultiplayerPlayer bot = kv.Value;
            if (bot == null)
                continue;
            bool isT = bot.GetTeam() == Team.red;
            bool win = (winnerSide == "t" && isT) || (winnerSide == "ct" && !isT);
            int money = GetBotMoney(bot) + (win ? gm.WinReward : gm.LoseReward);
            SetBotMoney(bot, money);
            ScoreboardPlayerStats.TouchScoreStampIfChanged(bot, null);
        }
    }

    /// <summary>
    /// Sets a just-respawned bot's money from the phase. Warmup and waiting give WarmupMoney; in
    /// other phases a bot holding at least WarmupMoney is reset to StartMoney, while a bot below it
    /// keeps its money. Example: WarmupMoney 16000, StartMoney 800, bot at 16000 in freeze becomes
    /// 800; a bot at 2300 stays at 2300.
    /// </summary>
    private static void ApplyBotMoneyForPhase(MultiplayerPlayer bot, GameManager gm)
    {
        if (bot == null || gm == null)
            return;
        BombManager bm = BombManager.Instance;
        string phase = bm != null ? bm.ServerPhase : "";
        if (string.Equals(phase, "warmup", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase))
        {
            SetBotMoney(bot, gm.WarmupMoney);
            return;
        }
        if (GetBotMoney(bot) >= gm.WarmupMoney)
            SetBotMoney(bot, gm.StartMoney);
    }

    /// <summary>
    /// Reads "bmMoney" as an int, returning 0 when the property is missing, negative or not
    /// convertible, so callers never see a negative balance.
    /// </summary>
    public static int GetBotMoney(MultiplayerPlayer bot)
    {
        if (bot?.CustomProperties == null || !bot.CustomProperties.ContainsKey("bmMoney"))
            return 0;
        try
        {
            return Mathf.Max(0, System.Convert.ToInt32(bot.CustomProperties["bmMoney"]));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Negative amounts are stored as 0; only the "bmMoney" key is sent.
    /// </summary>
    public static void SetBotMoney(MultiplayerPlayer bot, int money)
    {
        if (bot == null)
            return;
        money = Mathf.Max(0, money);
        bot.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["bmMoney"] = money });
    }

    /// <summary>
    /// A zero amount skips the property write entirely.
    /// </summary>
    public static void AddBotMoney(MultiplayerPlayer bot, int amount)
    {
        if (bot == null || amount == 0)
            return;
        SetBotMoney(bot, GetBotMoney(bot) + amount);
    }

    /// <summary>
    /// The "bmAlive" property written here is the first thing IsEnemyAliveForElimination consults.
    /// </summary>
    public static void SetBotAlive(MultiplayerPlayer bot, bool alive)
    {
        if (bot == null)
            return;
        bot.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["bmAlive"] = alive });
    }

    /// <summary>
    /// Returns true without charging for a null bot or a non-positive price. Example: 800 money and
    /// price 650 leaves 150 and returns true; price 900 returns false and leaves 800.
    /// </summary>
    public static bool TrySpendBotMoney(MultiplayerPlayer bot, int price)
    {
        if (bot == null || price <= 0)
            return true;
        int money = GetBotMoney(bot);
        if (money < price)
            return false;
        SetBotMoney(bot, money - price);
        return true;
    }

    /// <summary>
    /// Gives each active bot controller one auto-buy attempt; the brain decides what, if anything,
    /// to buy.
    /// </summary>
    public static void TryAutoBuyAllBots()
    {
        if (!MultiplayerNetwork.isMasterClient)
            return;
        foreach (ClientBotController ctrl in BotNavSync.GetActiveBotControllers())
        {
            if (ctrl == null)
                continue;
            BombBotBrain.TryAutoBuy(ctrl);
        }
    }

    /// <summary>
    /// Retries auto-buy up to 8 times at 1.5 second intervals, about 12 seconds, which fits inside
    /// the 25 second window; it stops early if the room, master role, bot mode or buy window ends.
    /// </summary>
    private static IEnumerator RetryBotBuyDuringFreeze()
    {
        for (int i = 0; i < 8; i++)
        {
            yield return new WaitForSecondsRealtime(1.5f);
            if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient || !IsBombBotsActive())
                yield break;
            if (!IsBotBuyWindowOpen())
                yield break;
            TryAutoBuyAllBots();
        }
    }

    /// <summary>
    /// Same auto-buy pass as TryAutoBuyAllBots, but it also requires a GameManager.
    /// </summary>
    private static void TryAutoBuyAllBotsWarmup()
    {
        if (!MultiplayerNetwork.isMasterClient || GameManager.instance == null)
            return;
        foreach (ClientBotController ctrl in BotNavSync.GetActiveBotControllers())
        {
            if (ctrl == null)
                continue;
            BombBotBrain.TryAutoBuy(ctrl);
        }
    }

    /// <summary>
    /// Rebuilds the bot user id from a player id. Example: -103 gives "__cli_bot_2" if
    /// SlotFromBotId reverses -101 - slot.
    /// </summary>
    public static string GetBotUserId(int botPlayerId) =>
        $"__cli_bot_{BotNavSync.SlotFromBotId(botPlayerId)}";

    /// <summary>
    /// Starts at most one watchdog loop while the flag is set; without a GameManager nothing starts
    /// and the flag stays false.
    /// </summary>
    private static void EnsureEliminationWatchdog()
    {
        if (_elimWatchdogRunning || GameManager.instance == null)
            return;
        _elimWatchdogRunning = true;
        GameManager.instance.StartCoroutine(EliminationWatchdogLoop());
    }

    /// <summary>
    /// Every 1.2 seconds of real time, checks for a wiped enemy team while the phase is active. It
    /// exits on round_end, freeze or waiting, or once this client leaves the room, stops being
    /// master or bot mode ends, then clears the running flag.
    /// </summary>
    private static IEnumerator EliminationWatchdogLoop()
    {
        while (MultiplayerNetwork.inRoom && MultiplayerNetwork.isMasterClient && IsBombBotsActive())
        {
            yield return new WaitForSecondsRealtime(1.2f);
            BombManager bm = BombManager.Instance;
            string phase = bm != null ? bm.ServerPhase : "";
            if (string.Equals(phase, "round_end", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase))
                break;
            if (string.Equals(phase, "active", System.StringComparison.OrdinalIgnoreCase))
                TrySyncEliminationIfEnemyTeamWiped();
        }
        _elimWatchdogRunning = false;
    }

    /// <summary>
    /// Bypasses the 2.5 second throttle for one immediate check; that check sets the throttle
    /// again.
    /// </summary>
    public static void RequestEliminationCheckSoon()
    {
        _nextElimSyncAt = 0f;
        TrySyncEliminationIfEnemyTeamWiped();
    }

    /// <summary>
    /// The enemy team is the opposite of the local player's team; if the local player has no team,
    /// nothing is checked. Inactive players are not counted. Only when at least one enemy counts
    /// and none is alive are dead bots reported one by one, followed by one elimination sync
    /// carrying their user ids and the enemy side. Example: three active blue enemies, all dead,
    /// two of them bots, gives two bot reports and one sync for "blue".
    /// </summary>
    private static void TrySyncEliminationIfEnemyTeamWiped()
    {
        if (Time.unscaledTime < _nextElimSyncAt || GameManager.instance == null)
            return;
        // The throttle is set before any other check, so an early return still delays the next
        // check by 2.5 seconds.
        _nextElimSyncAt = Time.unscaledTime + 2.5f;

        Team myTeam = Team.none;
        if (MultiplayerNetwork.player != null)
            myTeam = MultiplayerNetwork.player.GetTeam();
        if (myTeam == Team.none)
            return;
        Team enemyTeam = myTeam == Team.red ? Team.blue : Team.red;

        int totalEnemyCount = 0;
        int aliveEnemyCount = 0;
        List<string> botUserIds = new List<string>();
        foreach (KeyValuePair<int, MultiplayerPlayer> kv in MultiplayerNetwork.allPlayers)
        {
            MultiplayerPlayer pp = kv.Value;
            if (pp == null || pp.IsInactive || pp.GetTeam() != enemyTeam)
                continue;
            totalEnemyCount++;

            bool alive = IsEnemyAliveForElimination(pp);
            if (alive)
            {
                aliveEnemyCount++;
                continue;
            }

            if (kv.Key < 0)
            {
                // A bot's own "userId" property is preferred; when it is absent or empty the id is
                // rebuilt from the slot.
                string uid = pp.CustomProperties != null
                    && pp.CustomProperties.ContainsKey("userId")
                        ? pp.CustomProperties["userId"]?.ToString()
                        : null;
                if (string.IsNullOrEmpty(uid))
                    uid = GetBotUserId(kv.Key);
                if (!string.IsNullOrEmpty(uid))
                    botUserIds.Add(uid);
            }
        }

        // An empty enemy team is not treated as eliminated, and one living enemy cancels the
        // report.
        if (totalEnemyCount <= 0 || aliveEnemyCount > 0)
            return;

        // When the wiped team is red and the bomb is planted, no elimination is reported, since
        // the round still depends on the bomb.
        if (enemyTeam == Team.red
            && GameManager.instance != null
            && GameManager.instance.IsBombPlanted)
            return;

        for (int i = 0; i < botUserIds.Count; i++)
            GameManager.instance.ReportBotDeadToGameServer(botUserIds[i], null);

        string enemyStr = enemyTeam == Team.red ? "red" : "blue";
        GameManager.instance.ReportBmEliminationSyncToGameServer(botUserIds.ToArray(), enemyStr);
    }

    /// <summary>
    /// The "bmAlive" property wins when present and convertible; a conversion error falls through
    /// to the object's PlayerStats, where alive also requires health above zero. A player with
    /// neither counts as dead.
    /// </summary>
    private static bool IsEnemyAliveForElimination(MultiplayerPlayer pp)
    {
        if (pp == null)
            return false;
        if (pp.CustomProperties != null && pp.CustomProperties.ContainsKey("bmAlive"))
        {
            try
            {
                return System.Convert.ToBoolean(pp.CustomProperties["bmAlive"]);
            }
            catch
            {
            }
        }
        GameObject botObj = pp.TagObject as GameObject;
        if (botObj != null)
        {
            PlayerStats ps = botObj.GetComponent<PlayerStats>();
            if (ps != null)
                return ps.isAlive && ps.PlayerHealth > 0;
        }
        return false;
    }

    /// <summary>
    /// Last phase seen by OnPhaseChanged; starting empty means the first non-empty phase counts as
    /// a change.
    /// </summary>
    private static string _lastPhase = "";
    /// <summary>
    /// End of the bot buy window in unscaled time; -1 keeps the window closed until the first
    /// freeze.
    /// </summary>
    private static float _roundBuyWindowEnd = -1f;
}
