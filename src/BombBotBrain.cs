/*
 * Drives bomb-mode bots on the master client. TryTick is the per-bot entry point and routes by
 * server phase: warmup roaming, freeze-time buying, or the active-round task evaluators for the
 * red and blue teams. Each team tick builds an objective task, then a combat task that reads the
 * objective, then a navigation task that reads both, and passes all three to
 * BotTaskBrain.MergeTasks to fill the move intent. Per-bot state lives in static dictionaries
 * keyed by BotPlayerId: goal caches, repath timers, stuck counters, plant timers and purchase
 * flags. The phase, plant and carrier callbacks and ResetBrain clear that state. The shopping half
 * reserves money for grenades and armor, picks weapons by role profile, charges and refunds bot
 * money, and publishes the loadout as player custom properties.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

/// <summary>
/// Bomb-mode bot tasks, run on the master client: buying, planting, defusing, combat and navigation.
/// </summary>
public static class BombBotBrain
{
    /// <summary>
    /// Returns the bot's plan for this round. It is computed once through
    /// BotNavVariety.RoundPlanIndex and then reused until _roundPlan is cleared, either for all
    /// bots by AssignRoundPlansForActiveRound or for one bot by ResetBrain. The slot argument only
    /// matters on the first call for a bot in a round.
    /// </summary>
    static int GetRoundPlan(int botPlayerId, int slot)
    {
        int plan;
        if (_roundPlan.TryGetValue(botPlayerId, out plan))
            return plan;
        plan = BotNavVariety.RoundPlanIndex(botPlayerId, slot);
        _roundPlan[botPlayerId] = plan;
        return plan;
    }

    /// <summary>
    /// Role is the bot's rank within its own team: the count of lower slots whose team matches.
    /// Example: slots 0 and 2 red, slot 1 blue gives the slot-2 bot role 1 and the slot-0 bot role
    /// 0. Slots count whether or not their bots are alive, and a null bot gets role 0.
    /// </summary>
    static int GetTeamRole(ClientBotController bot)
    {
        if (bot == null)
            return 0;
        int slot = BotNavSync.SlotFromBotId(bot.BotPlayerId);
        int role = 0;
        for (int s = 0; s < slot; s++)
        {
            if (BotNavSync.GetTeamForSlot(s) == bot.BotTeam)
                role++;
        }
        return role;
    }

    /// <summary>
    /// Runs its body at most once per ServerRound value; a missing BombManager counts as round 0.
    /// On a new round it drops every round-scoped goal cache, then computes the plan for each
    /// active bot so all plans are fixed at round start rather than on first use.
    /// </summary>
    static void AssignRoundPlansForActiveRound()
    {
        int round = BombManager.Instance != null ? BombManager.Instance.ServerRound : 0;
        // Repeated "active" notifications within the same round stop here, so plans and cached
        // goals survive them.
        if (round == _lastPlanRound)
            return;
        _lastPlanRound = round;
        _roundPlan.Clear();
        _rushGoals.Clear();
        _altGoalIndex.Clear();
        _carrierPlantGoals.Clear();
        _carrierPlantSites.Clear();
        _carrierGoalRefreshAt.Clear();
        BotTaskBrain.InvalidateSquadCache();

        ClientBotController[] bots = GetBotControllersCached();
        for (int i = 0; i < bots.Length; i++)
        {
            ClientBotController bot = bots[i];
            if (bot == null)
                continue;
            int slot = BotNavSync.SlotFromBotId(bot.BotPlayerId);
            GetRoundPlan(bot.BotPlayerId, slot);
        }
    }

    /// <summary>
    /// The buy flag is per bot and stays set until ClearBuyState or ResetBrain. TryAutoBuy and
    /// TickWarmup skip purchasing while it is true.
    /// </summary>
    public static void MarkBought(int botPlayerId) { _boughtThisWindow[botPlayerId] = true; }
    public static void ClearBuyState() { _boughtThisWindow.Clear(); }

    /// <summary>
    /// Throttles bot list lookups: the array from BotNavSync is reused for 0.4 s, so bots that join
    /// or leave can be missed or stay listed for up to that long; callers skip null entries. Never
    /// returns null.
    /// </summary>
    static ClientBotController[] GetBotControllersCached()
    {
        float now = Time.time;
        if (_botCtrlCache == null || now - _botCtrlCacheAt >= 0.4f)
        {
            _botCtrlCache = BotNavSync.GetActiveBotControllers();
            _botCtrlCacheAt = now;
        }
        return _botCtrlCache ?? Array.Empty<ClientBotController>();
    }

    public static ClientBotController[] GetBotControllersCachedPublic() { return GetBotControllersCached(); }

    /// <summary>
    /// Master-only reaction to a defuse starting on a planted bomb. It records a rally cue at the
    /// defuse position that lasts DefuseRallyDurationSeconds and chooses up to two living red bots
    /// within 24 m (576 = 24²) as responders. Only those two get a goal from TryGetDefuseCueGoal.
    /// </summary>
    public static void OnDefuseStarted(string actorUid, Vector3 worldPos)
    {
        if (!MultiplayerNetwork.isMasterClient)
            return;
        if (BombManager.Instance == null || GameManager.instance == null || !GameManager.instance.IsBombPlanted)
            return;
        // A zero position from the caller falls back to the last planted position; if that is zero
        // too, no cue is set.
        if (worldPos.sqrMagnitude < 0.01f)
            worldPos = BombManager.Instance.LastPlantedWorldPos;
        if (worldPos.sqrMagnitude < 0.01f)
            return;

        _defuseCuePosition = worldPos;
        _defuseCueActorUid = actorUid;
        _defuseCueExpiresAt = Time.time + DefuseRallyDurationSeconds;
        _defuseResponderOne = int.MinValue;
        _defuseResponderTwo = int.MinValue;

        // Both thresholds start at the 24 m limit, so the first in-range bot fills slot one and
        // later bots replace a holder only when strictly closer. Trace for bots at 10 m, 5 m, 8 m:
        // after 10 m, one=10; after 5 m, one=5 and two=10; after 8 m, two=8.
        float bestSq = 576f;
        float secondSq = bestSq;
        ClientBotController[] bots = GetBotControllersCached();
        for (int i = 0; i < bots.Length; i++)
        {
            ClientBotController bot = bots[i];
            if (bot == null || bot.BotTeam != MultiplayerTeams.Team.red)
                continue;
            PlayerStats stats = bot.GetComponent<PlayerStats>();
            if (stats == null || !stats.isAlive || stats.PlayerHealth <= 0)
                continue;
            float distSq = (bot.transform.position - worldPos).sqrMagnitude;
            if (distSq > 576f)
                continue;
            if (distSq < bestSq)
            {
                // Moving the old best into second place before overwriting keeps the two nearest
                // bots, not the nearest and the last seen.
                secondSq = bestSq;
                _defuseResponderTwo = _defuseResponderOne;
                bestSq = distSq;
                _defuseResponderOne = bot.BotPlayerId;
            }
            else if (distSq < secondSq)
            {
                secondSq = distSq;
                _defuseResponderTwo = bot.BotPlayerId;
            }
        }
    }

    /// <summary>
    /// Does nothing when no responder was chosen. Otherwise it only shortens the cue to at most 4 s
    /// from now, because Mathf.Min never extends it, so responders still head to the spot briefly.
    /// When both actor ids are set and differ, the cue is left alone, so a cancel by a different
    /// actor does not cut it.
    /// </summary>
    public static void OnDefuseCancelled(string actorUid)
    {
        if (!MultiplayerNetwork.isMasterClient || _defuseResponderOne == int.MinValue)
            return;
        if (!string.IsNullOrEmpty(actorUid) && !string.IsNullOrEmpty(_defuseCueActorUid)
            && !string.Equals(actorUid, _defuseCueActorUid, StringComparison.Ordinal))
            return;
        _defuseCueExpiresAt = Mathf.Min(_defuseCueExpiresAt, Time.time + 4f);
    }

    /// <summary>
    /// A zero expiry makes TryGetDefuseCueGoal fail at once. int.MinValue marks "no responder", and
    /// no BotPlayerId is expected to equal it.
    /// </summary>
    static void ClearDefuseCue()
    {
        _defuseCuePosition = Vector3.zero;
        _defuseCueExpiresAt = 0f;
        _defuseCueActorUid = null;
        _defuseResponderOne = int.MinValue;
        _defuseResponderTwo = int.MinValue;
    }

    /// <summary>
    /// Succeeds only for one of the two chosen responders, only while the cue has not expired, and
    /// never for a zero position.
    /// </summary>
    static bool TryGetDefuseCueGoal(ClientBotController bot, out Vector3 goal)
    {
        goal = Vector3.zero;
        if (bot == null || Time.time >= _defuseCueExpiresAt)
            return false;
        if (bot.BotPlayerId != _defuseResponderOne && bot.BotPlayerId != _defuseResponderTwo)
            return false;
        goal = _defuseCuePosition;
        return goal.sqrMagnitude > 0.01f;
    }

    /// <summary>
    /// Every phase change drops the squad cache and the defuse cue. Entering active, freeze or
    /// round_start also clears patrol progress and stuck counters and refreshes routes and the
    /// bomb-zone cache. Active and freeze also hand out plant zones, and only active fixes round
    /// plans. Waiting drops plant zone assignments.
    /// </summary>
    public static void OnBmPhaseChanged(string phase)
    {
        BotTaskBrain.InvalidateSquadCache();
        ClearDefuseCue();
        if (string.Equals(phase, "active", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "freeze", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "round_start", StringComparison.OrdinalIgnoreCase))
        {
            _carrierPlantGoals.Clear();
            _carrierPlantSites.Clear();
            _carrierGoalRefreshAt.Clear();
            _moveStuckTicks.Clear();
            _altGoalIndex.Clear();
            BotPatrolRoute.ClearAllProgress();
            BmBotNavRoute.Refresh();
            BombManager.InvalidateBombZoneCache();
            if (string.Equals(phase, "active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "freeze", StringComparison.OrdinalIgnoreCase))
            {
                BmBotNavRoute.AssignPlantZonesForBots();
                if (string.Equals(phase, "active", StringComparison.OrdinalIgnoreCase))
                    AssignRoundPlansForActiveRound();
            }
        }

        if (string.Equals(phase, "waiting", StringComparison.OrdinalIgnoreCase))
            BmBotNavRoute.ClearPlantZoneAssignments();
    }

    /// <summary>
    /// Goal caches are cleared wherever this runs, but the inventory fix-up runs only on the
    /// master. There it finds the bot whose user id matches the last planter and strips its bomb
    /// weapon through FinishBotBombPlant. If the planter is a human, no bot matches and nothing
    /// more happens.
    /// </summary>
    public static void OnBombPlanted()
    {
        _repathAt.Clear();
        _rushGoals.Clear();
        _altGoalIndex.Clear();
        _carrierPlantGoals.Clear();
        _carrierPlantSites.Clear();
        _carrierGoalRefreshAt.Clear();
        BotTaskBrain.InvalidateSquadCache();
        ClearDefuseCue();

        if (!MultiplayerNetwork.isMasterClient)
            return;

        string planterUserId = BombManager.Instance?.LastPlanterUserId;
        if (string.IsNullOrEmpty(planterUserId))
            return;

        ClientBotController[] bots = GetBotControllersCached();
        for (int i = 0; i < bots.Length; i++)
        {
            ClientBotController bot = bots[i];
            if (bot == null || BombBotSync.GetBotUserId(bot.BotPlayerId) != planterUserId)
                continue;
            FinishBotBombPlant(bot);
            // At most one bot is treated as the planter.
            break;
        }
    }

    /// <summary>
    /// Any carrier change drops carrier plant goals, every rush goal and every repath timer. As a
    /// result, the next RefreshCachedMoveGoal call re-picks immediately instead of waiting out the
    /// interval.
    /// </summary>
    public static void OnBombCarrierChanged()
    {
        _carrierPlantGoals.Clear();
        _carrierPlantSites.Clear();
        _carrierGoalRefreshAt.Clear();
        _rushGoals.Clear();
        _repathAt.Clear();
        BotTaskBrain.InvalidateSquadCache();
    }

    /// <summary>
    /// A stored zero vector counts as no goal, so zero is never a usable cached goal.
    /// </summary>
    static bool TryGetCachedMoveGoal(int botPlayerId, out Vector3 goal)
    {
        return _rushGoals.TryGetValue(botPlayerId, out goal) && goal.sqrMagnitude > 0.01f;
    }

    /// <summary>
    /// Returns the time since this bot's last timed action, used to advance plant and defuse holds.
    /// When the entry is missing it returns only the frame's deltaTime; later calls are clamped to
    /// 0..0.25 s, so a long gap between ticks adds at most a quarter second. Callers remove the
    /// entry when the bot walks away, so a resumed hold does not count the time spent away.
    /// </summary>
    static float GetBotActionDelta(int botPlayerId)
    {
        float now = Time.time;
        float last;
        if (!_lastActionAt.TryGetValue(botPlayerId, out last))
        {
            _lastActionAt[botPlayerId] = now;
            return Time.deltaTime;
        }
        _lastActionAt[botPlayerId] = now;
        return Mathf.Clamp(now - last, 0f, 0.25f);
    }

    /// <summary>
    /// When a goal is cached and its repath time is still ahead, pickGoal is skipped and the cached
    /// goal stands. Otherwise the next repath time is set NavRepathIntervalSeconds ahead and
    /// pickGoal runs; the picker lambdas write _rushGoals themselves. If the pick fails, an earlier
    /// cached goal is still accepted. With nothing cached, the picker runs on every call.
    /// </summary>
    static bool RefreshCachedMoveGoal(ClientBotController bot, int slot, Func<bool> pickGoal)
    {
        if (bot == null || pickGoal == null)
            return false;
        int id = bot.BotPlayerId;
        float now = Time.time;
        float due;
        if (TryGetCachedMoveGoal(id, out Vector3 _)
            && _repathAt.TryGetValue(id, out due) && now < due)
            return true;

        _repathAt[id] = now + NavRepathIntervalSeconds;
        if (pickGoal())
            return true;
        return TryGetCachedMoveGoal(id, out Vector3 cached);
    }

    /// <summary>
    /// 0 means the bot is on its primary goal; positive values index the alternate-goal ladder in
    /// TryBuildAlternateGoal.
    /// </summary>
    public static int GetAltGoalIndex(int botPlayerId)
    {
        int alt;
        return _altGoalIndex.TryGetValue(botPlayerId, out alt) ? alt : 0;
    }

    /// <summary>Bot cannot reach its goal: advance the spawn route or move on to the next alternate goal.</summary>
    public static void NotifyBotStuck(ClientBotController bot)
    {
        if (bot == null)
            return;
        int id = bot.BotPlayerId;
        float now = Time.time;
        float last;
        // Allows at most one stuck notification per bot per second, so TrackMovement and WalkNav
        // reporting in the same stretch do not skip several alternates at once.
        if (_stuckNotifyAt.TryGetValue(id, out last) && now - last < 1f)
            return;
        _stuckNotifyAt[id] = now;
        // Removing the repath timer forces the next RefreshCachedMoveGoal call to re-pick.
        _repathAt.Remove(id);
        int slot = BotNavSync.SlotFromBotId(id);
        // Near its own spawn, the bot is pushed along its patrol route and returned to primary
        // goals. Elsewhere it moves one rung up the alternate ladder and its plant destination is
        // discarded. Both branches drop the held alternate goal and zero the stuck counter.
        if (BmBotNavRoute.IsNearOwnSpawn(bot.transform.position, bot.BotTeam, slot))
        {
            _altGoalIndex.Remove(id);
            _stuckAltGoals.Remove(id);
            BotPatrolRoute.ForceAdvanceAndGetNext(bot.BotTeam, id, slot, bot.transform.position, out _);
            _moveStuckTicks[id] = 0;
        }
        else
        {
            int alt;
            // Starts at 1 on the first stuck report away from spawn; WalkNav then searches the
            // ladder from this index.
            _altGoalIndex[id] = _altGoalIndex.TryGetValue(id, out alt) ? alt + 1 : 1;
            _stuckAltGoals.Remove(id);
            _moveStuckTicks[id] = 0;
            BmBotNavRoute.InvalidatePlantDestination(id);
        }
        bot.ForceNavRepath(true);
    }

    /// <summary>
    /// Accepts a goal that is within about 1.22 m horizontally (1.5 = 1.22²), or whose flat
    /// direction is within roughly 87° of the bot's facing (dot above 0.05). A bot with no
    /// horizontal facing accepts any goal. Heights are zeroed on both vectors before comparing.
    /// </summary>
    static bool IsGoalReasonablyAhead(ClientBotController bot, Vector3 goal)
    {
        Vector3 toGoal = goal - bot.transform.position;
        toGoal.y = 0f;
        if (toGoal.sqrMagnitude < ApproachInterimStickMetersSq)
            return true;
        Vector3 fwd = bot.transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f)
            return true;
        return Vector3.Dot(fwd.normalized, toGoal.normalized) > ApproachGoalForwardDotMin;
    }

    /// <summary>
    /// Samples each bot's position at most once per MoveSampleWindowSeconds. A sample within 0.12 m
    /// of the previous one (0.0144 = 0.12²) adds a stuck tick, and any larger move resets the
    /// count. At 3 ticks, roughly 1.35 s of standing still, it calls NotifyBotStuck, which zeroes
    /// the counter unless it was rate-limited. A bot's first sample only records its position.
    /// </summary>
    static void TrackMovement(ClientBotController bot)
    {
        if (bot == null)
            return;
        int id = bot.BotPlayerId;
        Vector3 pos = bot.transform.position;
        float now = Time.time;
        float window;
        if (_moveSampleAt.TryGetValue(id, out window) && now - window < MoveSampleWindowSeconds)
            return;

        Vector3 lastPos;
        if (_moveSamplePos.TryGetValue(id, out lastPos))
        {
            if ((pos - lastPos).sqrMagnitude < MoveStuckDistanceMetersSq)
            {
                int ticks;
                int next = _moveStuckTicks.TryGetValue(id, out ticks) ? ticks + 1 : 1;
                _moveStuckTicks[id] = next;
                if (next >= MoveStuckTicksBeforeRepath)
                    NotifyBotStuck(bot);
            }
            else
                _moveStuckTicks[id] = 0;
        }

        _moveSamplePos[id] = pos;
        _moveSampleAt[id] = now;
    }

    /// <summary>
    /// Public entry for other task code; goes through the same routing, alternate-goal and stuck
    /// handling as the internal callers.
    /// </summary>
    public static bool TryWalkNavPublic(ClientBotController bot, int slot, Vector3 rawGoal, float speed,
        out ClientBotController.BotMoveIntent intent)
    {
        return WalkNav(bot, slot, rawGoal, speed, "bm-task", out intent);
    }

    /// <summary>
    /// Builds the goal for one rung of the alternate ladder; altIndex 0 or less never yields a
    /// goal. Near its own spawn the rung is ignored, and the bot gets its next patrol route point
    /// or, failing that, the spawn exit waypoint.
    /// </summary>
    static bool TryBuildAlternateGoal(ClientBotController bot, int slot, int altIndex, out Vector3 goal)
    {
        goal = Vector3.zero;
        if (bot == null || altIndex <= 0)
            return false;

        if (BmBotNavRoute.IsNearOwnSpawn(bot.transform.position, bot.BotTeam, slot))
        {
            if (BotPatrolRoute.ForceAdvanceAndGetNext(
                    bot.BotTeam, bot.BotPlayerId, slot, bot.transform.position, out goal))
                return true;
            if (BmBotNavRoute.TryGetSpawnExitWaypointForBot(
                    bot.BotTeam, bot.BotPlayerId, slot, bot.transform.position, out goal))
                return true;
            return false;
        }

        // 0 = primary round goal (skip list)
        int step = (altIndex - 1) % 6 + 1;
        // Rungs repeat in cycles of six: altIndex 1..6 map to steps 1..6, 7 maps back to 1, and 12
        // maps to 6. Step 6 falls through to the default bomb-site goal. Red bots retry random
        // plant goals on several steps, while blue bots get patrol points, the nearest plant site
        // or spawn-related points.
        switch (step)
        {
            case 1:
                if (bot.BotTeam == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetRandomPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                    return true;
                break;
            case 2:
                if (bot.BotTeam == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetRandomPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                    return true;
                if (bot.BotTeam == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot, out goal))
                    return true;
                break;
            case 3:
                if (TryBombSiteGoal(bot, slot, out goal))
                    return true;
                break;
            case 4:
                if (bot.BotTeam == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetRandomPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                    return true;
                if (bot.BotTeam == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetNearestPlantSite(bot.transform.position, out goal, out _))
                    return true;
                if (bot.BotTeam == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot, out goal))
                    return true;
                break;
            case 5:
                if (BmBotNavRoute.TryGetSpawnExitWaypointForBot(
                        bot.BotTeam, bot.BotPlayerId, slot, bot.transform.position, out goal))
                    return true;
                if (BmBotNavRoute.TryGetEnemySpawnPoint(bot.BotTeam, slot, out goal))
                    return true;
                break;
            default:
                if (TryBombSiteGoal(bot, slot, out goal))
                    return true;
                break;
        }

        return false;
    }

    /// <summary>
    /// Used when the full path to the goal does not resolve: the bot walks to the furthest point
    /// the nav path reaches toward it. Endpoints closer than about 0.77 m (0.6 = 0.77²) are
    /// rejected, since walking there would not move the bot and would hide that it is stuck.
    /// </summary>
    static bool TryWalkPartialPathGoal(ClientBotController bot, int slot, Vector3 goal, float speed,
        out ClientBotController.BotMoveIntent intent)
    {
        intent = default;
        if (bot == null)
            return false;
        if (!bot.TryGetNavPathEndpoint(goal, out Vector3 partial) || partial.sqrMagnitude < 0.01f)
            return false;
        if ((partial - bot.transform.position).sqrMagnitude < 0.6f)
            return false;
        if (!bot.TryResolveNavMoveGoal(partial, slot, out Vector3 nav))
            return false;
        intent = ClientBotController.BotMoveIntent.Walk(nav, speed);
        return true;
    }

    /// <summary>
    /// Fallback objective goal shared by many callers. When a bomb is planted at a known position
    /// (current bomb position, else last planted position), blue bots head to an approach point and
    /// red bots to a cover point. Either team then tries a reachable point snapped near the bomb.
    /// With no planted bomb, red gets a random plant goal and blue a patrol point.
    /// </summary>
    static bool TryBombSiteGoal(ClientBotController bot, int slot, out Vector3 goal)
    {
        goal = Vector3.zero;
        if (bot == null)
            return false;

        BombManager bm = BombManager.Instance;
        if (GameManager.instance != null && GameManager.instance.IsBombPlanted && bm != null)
        {
            Vector3 bombPos = bm.GetBombPositionOrZero();
            if (bombPos.sqrMagnitude < 0.01f)
                bombPos = bm.LastPlantedWorldPos;
            if (bombPos.sqrMagnitude > 0.01f)
            {
                if (bot.BotTeam == MultiplayerTeams.Team.blue)
                {
                    if (BmBotNavRoute.TryGetBombApproachPoint(bombPos, bot.BotPlayerId, slot, out goal))
                        return true;
                }
                else if (BmBotNavRoute.TryGetBombCoverPoint(bombPos, bot.BotPlayerId, slot, out goal))
                    return true;

                if (BmBotNavRoute.TrySnapReachable(bot.transform.position, bombPos, out goal))
                    return true;
            }
        }

        if (bot.BotTeam == MultiplayerTeams.Team.red)
        {
            if (BmBotNavRoute.TryGetRandomPlantGoalForBot(bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                return true;
            return false;
        }

        if (BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot, out goal))
            return true;

        return false;
    }

    /// <summary>
    /// Turns a raw goal into a walk intent, escalating as resolution fails. It tries, in order: a
    /// held alternate goal, the routed primary goal, a partial path toward it, up to MaxAltSteps
    /// alternate rungs, a stuck report plus the spawn exit, and finally Hold. Returns false only
    /// for a null bot, so any other caller always receives an intent.
    /// </summary>
    static bool WalkNav(ClientBotController bot, int slot, Vector3 rawGoal, float speed, string label,
        out ClientBotController.BotMoveIntent intent)
    {
        intent = default;
        if (bot == null)
            return false;

        int id = bot.BotPlayerId;
        // Negative stored indices are treated as 0.
        int alt = _altGoalIndex.TryGetValue(id, out int stored) ? Mathf.Max(0, stored) : 0;

        // Hold current stuck alternate path until arrived (no flip-flop every 350ms). Real stuck re-evaluates.
        if (alt > 0 && _stuckAltGoals.TryGetValue(id, out Vector3 stuckGoal))
        {
            Vector3 toStuck = stuckGoal - bot.transform.position;
            toStuck.y = 0f;
            // Arrival is measured on the flat plane within 1.5 m (2.25 = 1.5²). On arrival the
            // detour ends, and this same call falls through to the primary goal.
            if (toStuck.sqrMagnitude <= ArrivedXzMetersSq)
            {
                _altGoalIndex.Remove(id);
                _stuckAltGoals.Remove(id);
                alt = 0;
            }
            else if (bot.TryResolveNavMoveGoal(stuckGoal, slot, out Vector3 stuckNav))
            {
                intent = ClientBotController.BotMoveIntent.Walk(stuckNav, speed);
                return true;
            }
            else
                _stuckAltGoals.Remove(id);
        }

        Vector3 goal = rawGoal;
        // Routing may replace the goal with a BmBotNavRoute waypoint, so the primary and partial
        // attempts below use the routed point, not rawGoal.
        BmBotNavRoute.ApplyRoutedGoal(
            bot.transform.position, bot.BotTeam, bot.BotPlayerId, slot, ref goal);

        // The primary goal and its partial path are tried only when no alternate is active. Once a
        // detour index is set, the bot stays on the ladder until it arrives or the index is
        // cleared.
        if (alt == 0 && bot.TryResolveNavMoveGoal(goal, slot, out Vector3 primary))
        {
            intent = ClientBotController.BotMoveIntent.Walk(primary, speed);
            return true;
        }

        if (alt == 0 && TryWalkPartialPathGoal(bot, slot, goal, speed, out intent))
            return true;

        // Try planned alternates.
        alt = Mathf.Max(1, alt);
        bool shouldSkipRound = (_moveStuckTicks.TryGetValue(id, out int ticks) ? ticks : 0) > 0 || alt > 0;

        // Walks MaxAltSteps steps of the alternate ladder from the current index and keeps the first
        // goal that resolves on the nav mesh. The index and routed goal are stored so the next
        // call holds this goal instead of re-picking.
        for (int nextAlt = alt; nextAlt < alt + MaxAltSteps; nextAlt++)
        {
            if (!TryBuildAlternateGoal(bot, slot, nextAlt, out Vector3 altGoal))
                continue;
            if (!shouldSkipRound && !BmBotNavRoute.IsNearOwnSpawn(bot.transform.position, bot.BotTeam, slot) && !IsGoalReasonablyAhead(bot, altGoal))
                continue;
            Vector3 routedAlt = altGoal;
            BmBotNavRoute.ApplyRoutedGoal(
                bot.transform.position, bot.BotTeam, bot.BotPlayerId, slot, ref routedAlt);
            if (!bot.TryResolveNavMoveGoal(routedAlt, slot, out Vector3 nav))
                continue;

            _altGoalIndex[id] = nextAlt;
            _stuckAltGoals[id] = routedAlt;
            intent = ClientBotController.BotMoveIntent.Walk(nav, speed);
            return true;
        }

        // Reached when no rung resolved. This advances the ladder or the spawn route, subject to
        // the 1 s limit, so the next call starts from a different rung.
        NotifyBotStuck(bot);

        if (BmBotNavRoute.TryGetSpawnExitWaypointForBot(
                bot.BotTeam, bot.BotPlayerId, slot, bot.transform.position, out Vector3 fallback)
            && bot.TryResolveNavMoveGoal(fallback, slot, out Vector3 fallbackNav))
        {
            intent = ClientBotController.BotMoveIntent.Walk(fallbackNav, speed);
            return true;
        }

        // Hold still reports success, so callers do not fall back any further.
        intent = ClientBotController.BotMoveIntent.Hold();
        return true;
    }

    /// <summary>
    /// Master clears registration if the bot died mid-task (must run while bot is still alive for cancel).
    /// </summary>
    public static void OnBotDied(ClientBotController bot)
    {
        if (bot == null)
            return;
        BotTaskBrain.InvalidateSquadCache();
        BombManager bm = BombManager.Instance;
        bm?.CancelBotDefuse(bot.BotPlayerId, BombBotSync.GetBotUserId(bot.BotPlayerId));
    }

    /// <summary>
    /// Forgets everything stored for one bot across all per-bot dictionaries and its patrol
    /// progress, then cancels its defuse if one is active. A new per-bot dictionary needs a
    /// matching removal here, otherwise its values carry over to whatever bot later uses the same
    /// id.
    /// </summary>
    public static void ResetBrain(ClientBotController bot)
    {
        if (bot == null)
            return;
        int id = bot.BotPlayerId;
        _repathAt.Remove(id);
        _plantHold.Remove(id);
        _defuseHold.Remove(id);
        _rushGoals.Remove(id);
        _stuckAltGoals.Remove(id);
        _boughtThisWindow.Remove(id);
        _moveSamplePos.Remove(id);
        _moveSampleAt.Remove(id);
        _moveStuckTicks.Remove(id);
        _altGoalIndex.Remove(id);
        _stuckNotifyAt.Remove(id);
        _roundPlan.Remove(id);
        _carrierPlantGoals.Remove(id);
        _carrierPlantSites.Remove(id);
        _carrierGoalRefreshAt.Remove(id);
        _lastAutoBuyAt.Remove(id);
        _lastActionAt.Remove(id);
        _nextLootScanAt.Remove(id);
        BotPatrolRoute.ClearBotProgress(id);
        BotTaskBrain.InvalidateSquadCache();

        if (BombManager.Instance != null && BombManager.Instance.IsBotDefuseActive(id))
            BombManager.Instance.CancelBotDefuse(id, BombBotSync.GetBotUserId(id));
    }

    /// <summary>
    /// Applies the bot side of a plant. It clears the carrier flag, removes the bomb weapon if the
    /// game defines one (id ≥ 0) and the bot holds it, then lets the weapon manager choose what to
    /// equip next. The carrier flag is cleared even when the weapon manager or GameManager is
    /// missing.
    /// </summary>
    static void FinishBotBombPlant(ClientBotController bot)
    {
        if (bot == null)
            return;
        PlayerMovementController pmc = bot.Movement;
        PlayerWeaponManager wm = bot.WeaponManager;
        GameManager gm = GameManager.instance;
        if (pmc != null)
            pmc.hasBomb = false;
        if (wm == null || gm == null)
            return;
        int bombId = gm.BombWeaponID;
        if (bombId >= 0 && wm.HasWeapon(bombId))
            wm.RemoveWeapon(bombId);
        wm.EquipBestWeaponAfterBombPlant();
    }

    /// <summary>
    /// Picks this round's navigation goal. Red bots first try plant goals: the team plant goal when
    /// the round strategy index is below 7, then a random plant goal, then the team goal again.
    /// Blue bots use their round plan and team role, falling back to TryBombSiteGoal. A last
    /// TryBombSiteGoal call catches any plan that found nothing.
    /// </summary>
    static bool TryPickRoundGoal(ClientBotController bot, int slot, MultiplayerTeams.Team team, out Vector3 goal)
    {
        goal = Vector3.zero;
        if (bot == null)
            return false;

        if (team == MultiplayerTeams.Team.red)
        {
            if (BotNavVariety.RoundStrategyIndex(team) < 7
                && BmBotNavRoute.TryGetTeamPlantGoalForBot(bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                return true;
            if (BmBotNavRoute.TryGetRandomPlantGoalForBot(
                    bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                return true;
            if (BmBotNavRoute.TryGetTeamPlantGoalForBot(bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                return true;
        }

        int plan = GetRoundPlan(bot.BotPlayerId, slot);

        if (team == MultiplayerTeams.Team.blue)
        {
            // Only the blue bot with role 0, the lowest slot on its team, gets the special goals
            // for plans 6 and 7; all others go to patrol points.
            int role = GetTeamRole(bot);
            if (role == 0 && plan == 6 && BmBotNavRoute.TryGetNearestPlantSite(bot.transform.position, out goal, out _))
                return true;
            if (role == 0 && plan == 7 && BmBotNavRoute.TryGetEnemySpawnPoint(team, slot, out goal))
                return true;
            // Maps plan to patrol offset: plan 0 → 0, 1 → 2, 3 → 1, 4 → 3, any other → 0. The
            // offset is added to the slot passed to the patrol point lookup.
            int patrolOffset = plan == 0 ? 0 : plan == 1 ? 2 : plan == 3 ? 1 : plan == 4 ? 3 : 0;
            if (BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot + patrolOffset, out goal))
                return true;
            return TryBombSiteGoal(bot, slot, out goal);
        }

        switch (plan)
        {
            case 0:
                if (team == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetRandomPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                    return true;
                if (team == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot, out goal))
                    return true;
                break;
            case 1:
                if (team == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetRandomPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                    return true;
                if (team == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot + 2, out goal))
                    return true;
                break;
            case 2:
                if (team == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetRandomPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                    return true;
                if (team == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetNearestPlantSite(bot.transform.position, out goal, out _))
                    return true;
                break;
            case 3:
                if (team == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetPlantStandPointForBot(bot.BotPlayerId, slot, out goal))
                    return true;
                if (team == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot + 1, out goal))
                    return true;
                break;
            case 4:
                if (team == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetTeamPlantGoalForBot(bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                    return true;
                if (team == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot + 3, out goal))
                    return true;
                break;
            case 5:
                if (team == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetTeamPlantGoalForBot(bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                    return true;
                if (team == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetSpawnExitWaypointForBot(team, bot.BotPlayerId, slot, out goal))
                    return true;
                break;
            case 6:
                if (team == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetPlantStandPointForBot(bot.BotPlayerId, slot, out goal))
                    return true;
                if (team == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetNearestPlantSite(bot.transform.position, out goal, out _))
                    return true;
                break;
            case 7:
                if (team == MultiplayerTeams.Team.red
                    && BmBotNavRoute.TryGetRandomPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out goal, out _))
                    return true;
                if (team == MultiplayerTeams.Team.blue
                    && BmBotNavRoute.TryGetEnemySpawnPoint(team, slot, out goal))
                    return true;
                break;
            default:
                if (TryBombSiteGoal(bot, slot, out goal))
                    return true;
                break;
        }

        return TryBombSiteGoal(bot, slot, out goal);
    }

    /// <summary>
    /// Runs the weapon-upgrade pickup check at most once every 0.75 s per bot, on unscaled time so
    /// its pace ignores timeScale. The next scan time is set before the manager checks, so a
    /// missing weapon manager also waits the full interval. Returns false when throttled, otherwise
    /// the pickup manager's result.
    /// </summary>
    static bool TryBotPickupLoot(ClientBotController bot, string botUserId)
    {
        if (bot == null || string.IsNullOrEmpty(botUserId))
            return false;

        float now = Time.unscaledTime;
        float nextScan;
        if (_nextLootScanAt.TryGetValue(bot.BotPlayerId, out nextScan) && now < nextScan)
            return false;
        _nextLootScanAt[bot.BotPlayerId] = now + 0.75f;

        PlayerWeaponManager wm = bot.WeaponManager;
        if (wm == null || WeaponDropManager.Instance == null)
            return false;

        return WeaponDropManager.Instance.TryBotPickupBetterWeapon(
            wm, bot.transform.position, botUserId);
    }

    /// <summary>
    /// Returns false whenever this class does not drive the bot: on a non-master client, in another
    /// game mode, or in a phase other than warmup-like, freeze or active. The caller can then use
    /// other behaviour. Warmup-like phases roam and fight, freeze only buys and holds, and active
    /// runs the team task evaluators.
    /// </summary>
    public static bool TryTick(ClientBotController bot, out ClientBotController.BotMoveIntent intent)
    {
        intent = default;
        if (bot == null || !MultiplayerNetwork.isMasterClient)
            return false;

        GameManager gm = GameManager.instance;
        BombManager bm = BombManager.Instance;
        if (gm == null || bm == null || !gm.IsBombGameModeActive())
            return false;

        // A null phase becomes empty, which matches none of the phase names and ends in return
        // false below.
        string phase = bm.ServerPhase ?? "";
        int slot = BotNavSync.SlotFromBotId(bot.BotPlayerId);
        string botUserId = BombBotSync.GetBotUserId(bot.BotPlayerId);

        if (IsWarmupLike(phase))
            return TickWarmup(bot, slot, out intent);

        if (string.Equals(phase, "freeze", StringComparison.OrdinalIgnoreCase))
        {
            MultiplayerPlayer _;
            // Buying during freeze needs the bot's player record, an open buy window, no primary
            // yet and purchase permission. The bot holds position either way.
            if (TryGetBotPlayer(bot, out _) && BombBotSync.IsBotBuyWindowOpen() && !HasCombatLoadout(bot)
                && BombBotSync.CanBotPurchaseNow(bot))
                TryAutoBuy(bot);

            intent = ClientBotController.BotMoveIntent.Hold();
            return true;
        }

        if (!string.Equals(phase, "active", StringComparison.OrdinalIgnoreCase))
            return false;

        // Movement sampling runs only in the active phase, so standing still during freeze never
        // counts as being stuck.
        TrackMovement(bot);

        // A bot without a primary retries the purchase every AutoBuyRetryIntervalSeconds while
        // buying is allowed. The bought-window flag checked inside TryAutoBuy still prevents a
        // second purchase.
        if (BombBotSync.CanBotPurchaseNow(bot) && !HasCombatLoadout(bot))
        {
            float now = Time.time;
            float lastBuy;
            if (!_lastAutoBuyAt.TryGetValue(bot.BotPlayerId, out lastBuy)
                || now - lastBuy >= AutoBuyRetryIntervalSeconds)
            {
                _lastAutoBuyAt[bot.BotPlayerId] = now;
                TryAutoBuy(bot);
            }
        }

        TryBotPickupLoot(bot, botUserId);

        if (bot.BotTeam == MultiplayerTeams.Team.red)
            return TickTerroristTasks(bot, bm, slot, botUserId, out intent);

        if (bot.BotTeam == MultiplayerTeams.Team.blue)
            return TickCounterTerroristTasks(bot, bm, slot, botUserId, out intent);

        return false;
    }

    /// <summary>
    /// Goal picker for when other logic produced nothing. Red walks to a random plant goal; blue
    /// walks to the bomb approach point when a bomb is planted, or else to a patrol point. With no
    /// goal found it still returns true with Hold; only a null bot gives false.
    /// </summary>
    public static bool TryFallbackMoveIntent(ClientBotController bot, out ClientBotController.BotMoveIntent intent)
    {
        intent = default;
        if (bot == null)
            return false;

        int slot = BotNavSync.SlotFromBotId(bot.BotPlayerId);
        if (bot.BotTeam == MultiplayerTeams.Team.red)
        {
            if (BmBotNavRoute.TryGetRandomPlantGoalForBot(
                    bot.transform.position, bot.BotPlayerId, slot, out Vector3 plant, out _))
                return WalkNav(bot, slot, plant, PlantWalkSpeed, "bm-fallback-plant", out intent);
        }
        else if (bot.BotTeam == MultiplayerTeams.Team.blue)
        {
            BombManager bm = BombManager.Instance;
            if (GameManager.instance != null && GameManager.instance.IsBombPlanted && bm != null)
            {
                Vector3 bombPos = bm.GetBombPositionOrZero();
                if (bombPos.sqrMagnitude < 0.01f)
                    bombPos = bm.LastPlantedWorldPos;
                if (bombPos.sqrMagnitude > 0.01f
                    && BmBotNavRoute.TryGetBombApproachPoint(bombPos, bot.BotPlayerId, slot, out Vector3 approach))
                    return WalkNav(bot, slot, approach, 1.3f, "bm-fallback-defuse", out intent);
            }

            if (BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot, out Vector3 patrol))
                return WalkNav(bot, slot, patrol, 2f, "bm-fallback-defend", out intent);
        }

        intent = ClientBotController.BotMoveIntent.Hold();
        return true;
    }

    /// <summary>
    /// Warmup tick. Money is set to WarmupMoney on every tick, and a purchase is attempted until
    /// the bought-window flag is set. Navigation and combat outputs are merged with an inactive
    /// third task.
    /// </summary>
    static bool TickWarmup(ClientBotController bot, int slot, out ClientBotController.BotMoveIntent intent)
    {
        intent = default;
        string botUserId = BombBotSync.GetBotUserId(bot.BotPlayerId);
        if (TryGetBotPlayer(bot, out MultiplayerPlayer bppWarm) && GameManager.instance != null)
        {
            BombBotSync.SetBotMoney(bppWarm, GameManager.instance.WarmupMoney);
            if (!_boughtThisWindow.TryGetValue(bot.BotPlayerId, out bool boughtWarm) || !boughtWarm)
                TryAutoBuy(bot);
        }

        TryBotPickupLoot(bot, botUserId);

        BotTaskBrain.TaskOutput navTask = EvaluateWarmupNavigation(bot, slot);
        BotTaskBrain.TaskOutput combatTask = EvaluateWarmupCombat(bot);

        return BotTaskBrain.MergeTasks(navTask, combatTask, BotTaskBrain.TaskOutput.Inactive, out intent);
    }

    /// <summary>
    /// Re-picks the warmup rush goal at most once per NavRepathIntervalSeconds and reuses the last
    /// goal in _rushGoals between picks. If every pick fails, the previous goal stays. Only when no
    /// goal was ever stored does it fall back to TryBombSiteGoal.
    /// </summary>
    static BotTaskBrain.TaskOutput EvaluateWarmupNavigation(ClientBotController bot, int slot)
    {
        float now = Time.time;
        float due;
        if (!_repathAt.TryGetValue(bot.BotPlayerId, out due) || now >= due)
        {
            _repathAt[bot.BotPlayerId] = now + NavRepathIntervalSeconds;
            Vector3 pickedGoal;
            if (TryPickRoundGoal(bot, slot, bot.BotTeam, out pickedGoal))
                _rushGoals[bot.BotPlayerId] = pickedGoal;
            else if (bot.BotTeam == MultiplayerTeams.Team.red
                     && BmBotNavRoute.TryGetRandomPlantGoalForBot(
                            bot.transform.position, bot.BotPlayerId, slot,
                            out Vector3 plantPick, out _))
                _rushGoals[bot.BotPlayerId] = plantPick;
            else if (bot.BotTeam == MultiplayerTeams.Team.blue
                     && BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot, out Vector3 patrolPick))
                _rushGoals[bot.BotPlayerId] = patrolPick;
        }

        if (_rushGoals.TryGetValue(bot.BotPlayerId, out Vector3 rushGoal))
            return BotTaskBrain.BuildWalkTask(bot, slot, rushGoal,
                1.1f, 45, false);

        if (TryBombSiteGoal(bot, slot, out Vector3 fallbackGoal))
            return BotTaskBrain.BuildWalkTask(bot, slot, fallbackGoal,
                1.4f, 45, false);

        return BotTaskBrain.TaskOutput.Inactive;
    }

    /// <summary>
    /// Without a rush goal, the bot fights any acquired target. With one, it fights only when the
    /// enemy is within 8 m and nearer than 0.42 × the distance to the goal. Example: a goal 10 m
    /// away gives 4.2 m, so an enemy at 6 m is ignored. A goal 30 m away gives 12.6 m, but the 8 m
    /// cap applies.
    /// </summary>
    static BotTaskBrain.TaskOutput EvaluateWarmupCombat(ClientBotController bot)
    {
        Transform enemy = bot.AcquireChaseTarget();
        if (enemy == null)
            return BotTaskBrain.TaskOutput.Inactive;

        Vector3 rushGoal;
        if (!_rushGoals.TryGetValue(bot.BotPlayerId, out rushGoal))
            return BotTaskBrain.BuildCombatTask(bot, enemy,
                20, WarmupEngageRange);

        float distToEnemy = Vector3.Distance(bot.transform.position, enemy.position);
        float distToGoal = Vector3.Distance(bot.transform.position, rushGoal);
        if (distToEnemy <= WarmupCombatYieldToRushDistance
            && distToEnemy < distToGoal * WarmupCombatYieldDistanceRatio)
            return BotTaskBrain.BuildCombatTask(bot, enemy,
                20, WarmupEngageRange);

        return BotTaskBrain.TaskOutput.Inactive;
    }

    /// <summary>
    /// Order matters: combat reads the objective output to decide whether it may fight, and
    /// navigation stays inactive whenever either earlier task is active.
    /// </summary>
    static bool TickTerroristTasks(ClientBotController bot, BombManager bm, int slot, string botUserId,
        out ClientBotController.BotMoveIntent intent)
    {
        BotTaskBrain.TaskOutput objectiveTask = EvaluateTObjective(bot, bm, slot, botUserId);
        BotTaskBrain.TaskOutput combatTask = EvaluateTCombat(bot, bm, objectiveTask);
        BotTaskBrain.TaskOutput navTask = EvaluateTNavigation(bot, slot, objectiveTask, combatTask);

        return BotTaskBrain.MergeTasks(objectiveTask, combatTask, navTask, out intent);
    }

    /// <summary>
    /// Red objective priorities, first match wins: recover a dropped bomb, escort the carrier, then
    /// handle a planted bomb (defuse cue, blast escape, cover, rally or approach), and finally, as
    /// carrier, plant on site or rush toward a plant point.
    /// </summary>
    static BotTaskBrain.TaskOutput EvaluateTObjective(ClientBotController bot, BombManager bm, int slot,
        string botUserId)
    {
        PlayerMovementController pmc = bot.Movement;
        PlayerWeaponManager wm = bot.WeaponManager;
        if (pmc == null)
            return BotTaskBrain.TaskOutput.Inactive;

        // Recovery already produces a finished move intent (walk, combat or pickup hold), so it is
        // wrapped with FromIntent rather than built as a walk task.
        if (TryTickDroppedBombRecoveryIntent(bot, bm, slot, botUserId, pmc, wm, out ClientBotController.BotMoveIntent recoveryIntent))
            return BotTaskBrain.TaskOutput.FromIntent(recoveryIntent, 0, false, false);

        Vector3 escortGoal;
        if (!pmc.hasBomb && TryGetCarrierEscortGoal(bot, out escortGoal))
        {
            return BotTaskBrain.BuildWalkTask(bot, slot, escortGoal,
            CarrierEscortSpeed, 20, false);
        }

        if (GameManager.instance.IsBombPlanted)
        {
            Vector3 bombPos = bm.GetBombPositionOrZero();
            if (bombPos.sqrMagnitude < 0.01f)
                bombPos = bm.LastPlantedWorldPos;
            if (bombPos.sqrMagnitude > 0.01f)
            {
                Vector3 defuseCue;
                if (bot.BotTeam == MultiplayerTeams.Team.red && TryGetDefuseCueGoal(bot, out defuseCue))
                    return BotTaskBrain.BuildWalkTask(bot, slot, defuseCue,
                        DefuseRallySpeed, 45, false);

                BombExplosionDamageProfile profile = bm.GetBombExplosionProfileOrNull();
                // Escape geometry: the lethal radius is the profile's max damage radius plus 2 m,
                // or 16 m without a profile, and the trigger ring is 5 m wider. Example: a 10 m
                // damage radius gives 12 m lethal and 17 m trigger. The bot runs when 10 s or less
                // remain and it is inside 17 m.
                float lethalRadius = profile != null
                    ? profile.GetMaxDamageRadius() + BombEmergencySafeRadiusMargin
                    : DefaultBombEmergencyRadius;
                float escapeActivation = lethalRadius + BombEmergencyActivationMargin;
                Vector3 escape;
                if (bot.BotTeam == MultiplayerTeams.Team.red
                    && bm.GetBombSecondsLeft() <= BombEmergencyMinSecondsLeft
                    && escapeActivation > 0f
                    && (bot.transform.position - bombPos).sqrMagnitude < escapeActivation * escapeActivation
                    && TryGetBombEscapeGoal(bot, slot, bombPos, lethalRadius, out escape))
                    return BotTaskBrain.BuildWalkTask(bot, slot, escape,
                        BombEmergencySpeed, 0, true);

                // Cover point, rally point and the bomb position itself are tried in that order.
                // The last one needs no lookup, so a known bomb position always yields a red
                // objective here.
                Vector3 cover;
                if (BmBotNavRoute.TryGetBombCoverPoint(bombPos, bot.BotPlayerId, slot, out cover))
                    return BotTaskBrain.BuildWalkTask(bot, slot, cover,
                        BombDefensePositionSpeed, 0, false);

                Vector3 defendRally;
                if (BmBotNavRoute.TryGetPlantedSiteRallyPoint(bombPos, slot, false, out defendRally))
                    return BotTaskBrain.BuildWalkTask(bot, slot, defendRally,
                        BombDefenseHoldSpeed, 0, false);

                return BotTaskBrain.BuildWalkTask(bot, slot, bombPos,
                    BombDefenseApproachSpeed, 0, false);
            }
        }

        if (pmc.hasBomb && !GameManager.instance.IsBombPlanted)
        {
            // The bot counts as on site when either the player-based or the position-based check
            // passes.
            bool inSite = bm.IsInPlantSite(pmc) || bm.IsInBombSite(bot.transform.position);
            if (inSite)
            {
                float holdElapsed;
                // Plant progress accumulates per bot across ticks. At BotPlantHoldSeconds (3.2 s)
                // the plant request is sent and the counter restarts, so a rejected request is
                // retried only after another full hold. With 0.1 s ticks that is about 32 ticks.
                holdElapsed = _plantHold.TryGetValue(bot.BotPlayerId, out float pv) ? pv : 0f;
                holdElapsed += GetBotActionDelta(bot.BotPlayerId);
                _plantHold[bot.BotPlayerId] = holdElapsed;
                // The bomb is equipped on every tick of the hold, and given first if it is missing
                // from the inventory.
                EquipBombWeapon(wm, bm);
                if (holdElapsed >= BotPlantHoldSeconds)
                {
                    _plantHold[bot.BotPlayerId] = 0f;
                    float yaw = bot.transform.eulerAngles.y;
                    bm.MasterHandlePlantRequest(
                        bot.transform.position, bot.BotPlayerId, botUserId, yaw);
                }

                return BotTaskBrain.BuildHoldTask(0, true, true);
            }
            else
            {
                // Leaving the site resets plant progress and the action timer, so coming back
                // starts a fresh 3.2 s hold.
                _plantHold[bot.BotPlayerId] = 0f;
                _lastActionAt.Remove(bot.BotPlayerId);
                // The carrier's plant goal passes through the repath cache, and
                // TryGetCarrierPlantGoal applies its own refresh timer on top.
                RefreshCachedMoveGoal(bot, slot, () =>
                {
                    if (TryGetCarrierPlantGoal(bot, out Vector3 g, out _))
                    {
                        _rushGoals[bot.BotPlayerId] = g;
                        return true;
                    }
                    return false;
                });

                Vector3 plantGoal;
                if (TryGetCachedMoveGoal(bot.BotPlayerId, out plantGoal))
                    return BotTaskBrain.BuildWalkTask(bot, slot, plantGoal,
                        CarrierRushSpeed, 0, true);
            }
        }

        return BotTaskBrain.TaskOutput.Inactive;
    }

    /// <summary>
    /// Searches eight directions around the line from the bomb to the bot (0°, ±35°, ±70°, ±110°,
    /// 180°), each placed safeRadius + 3 m from the bomb. Each sample is snapped to a reachable nav
    /// point, and the point outside safeRadius that lies nearest the bot wins. Returns false if
    /// none qualifies.
    /// </summary>
    static bool TryGetBombEscapeGoal(ClientBotController bot, int slot, Vector3 bombPos, float safeRadius,
        out Vector3 goal)
    {
        goal = Vector3.zero;
        Vector3 away = bot.transform.position - bombPos;
        away.y = 0f;
        // A bot standing on the bomb has no away direction, so a slot-based yaw (slot × 137.5°) is
        // used instead: slot 1 heads at 137.5° and slot 2 at 275°.
        if (away.sqrMagnitude < 0.01f)
            away = Quaternion.Euler(0f, slot * 137.5f, 0f) * Vector3.forward;
        away.Normalize();

        float desired = safeRadius + BombEmergencyDesiredMargin;
        // A non-positive safe radius stores -1, which fails the >= 0 test below and turns off the
        // outside-radius check.
        float requiredSafeRadiusSq = safeRadius > 0f ? safeRadius * safeRadius : -1f;
        float bestDistSq = float.MaxValue;
        for (int i = 0; i < BombEscapeYawOffsets.Length; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, BombEscapeYawOffsets[i], 0f) * away;
            Vector3 sample = bombPos + dir * desired;
            if (!BmBotNavRoute.TrySnapReachable(bot.transform.position, sample, out Vector3 snapped))
                continue;
            if (requiredSafeRadiusSq >= 0f && (snapped - bombPos).sqrMagnitude < requiredSafeRadiusSq)
                continue;
            float distSq = (bot.transform.position - snapped).sqrMagnitude;
            if (distSq >= bestDistSq)
                continue;

            bestDistSq = distSq;
            goal = snapped;
        }

        return bestDistSq < float.MaxValue;
    }

    /// <summary>
    /// Red combat decision. While the objective blocks combat, only enemies within 5.5 m (30.25 =
    /// 5.5²) are fought. After a plant, the bot fights only enemies within 14 m of itself (196) who
    /// are also within 16 m of the bomb (256). Before a plant, a bot whose HasBombObjective is true
    /// starts no combat here, and other bots follow ShouldTEngageWhileRushing.
    /// </summary>
    static BotTaskBrain.TaskOutput EvaluateTCombat(ClientBotController bot, BombManager bm, BotTaskBrain.TaskOutput objective)
    {
        if (objective.active && objective.blocksCombat)
        {
            Transform eng = bot.AcquireChaseTarget();
            if (eng != null
                && (bot.transform.position - eng.position).sqrMagnitude <= 30.25f)
                return BotTaskBrain.BuildCombatTask(
                    bot, eng, 2, 5.5f);

            return BotTaskBrain.TaskOutput.Inactive;
        }

        Transform enemy = bot.AcquireChaseTarget();
        if (enemy == null)
            return BotTaskBrain.TaskOutput.Inactive;

        if (GameManager.instance.IsBombPlanted)
        {
            Vector3 bombPos = bm.GetBombPositionOrZero();
            if (bombPos.sqrMagnitude < 0.01f)
                bombPos = bm.LastPlantedWorldPos;
            if (bombPos.sqrMagnitude > 0.01f
                && (bot.transform.position - enemy.position).sqrMagnitude <= 196f
                && (enemy.position - bombPos).sqrMagnitude <= 256f)
                return BotTaskBrain.BuildCombatTask(bot, enemy,
                    20, TEngageRange);

            return BotTaskBrain.TaskOutput.Inactive;
        }

        if (bot.HasBombObjective())
            return BotTaskBrain.TaskOutput.Inactive;
        if (!ShouldTEngageWhileRushing(bot, enemy))
            return BotTaskBrain.TaskOutput.Inactive;

        return BotTaskBrain.BuildCombatTask(bot, enemy,
            45, EngageRange(bot));
    }

    /// <summary>
    /// Red navigation when neither objective nor combat claimed the tick. A bot without the bomb,
    /// before a plant, goes for a dropped bomb, rushes a plant goal from spawn, or, under round
    /// strategy 7, is sent on an early rush if it has role 0 and no target. The carrier walks to
    /// its team plant goal, falling back to a bomb-site goal.
    /// </summary>
    static BotTaskBrain.TaskOutput EvaluateTNavigation(ClientBotController bot, int slot,
        BotTaskBrain.TaskOutput objective, BotTaskBrain.TaskOutput combat)
    {
        if (objective.active || combat.active)
            return BotTaskBrain.TaskOutput.Inactive;

        PlayerMovementController pmc = bot.Movement;
        if (pmc == null)
            return BotTaskBrain.TaskOutput.Inactive;

        BombManager bm = BombManager.Instance;
        if (!GameManager.instance.IsBombPlanted && !pmc.hasBomb)
        {
            Vector3 dropPos;
            string bombDropId;
            if (bm != null && TryGetDroppedBombPosition(bot, bm, out dropPos, out bombDropId))
            {
                bot.SetBotTacticalStance(false, false);
                Vector3 recoveryGoal;
                if (BmBotNavRoute.TrySnapReachable(bot.transform.position, dropPos, out recoveryGoal))
                    return BotTaskBrain.BuildWalkTask(bot, slot, recoveryGoal,
                        1.5f, 0, false);
                return BotTaskBrain.BuildWalkTask(bot, slot, dropPos,
                    1.45f, 0, false);
            }

            Transform chaseEnemy = bot.AcquireChaseTarget();
            // The spawn check names the red team directly because this evaluator runs only from
            // the red tick.
            if (BmBotNavRoute.IsNearOwnSpawn(bot.transform.position, MultiplayerTeams.Team.red, slot))
            {
                Vector3 rushGoal;
                char _;
                if (BmBotNavRoute.TryGetRandomPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out rushGoal, out _)
                    || BmBotNavRoute.TryGetTeamPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out rushGoal, out _))
                {
                    return BotTaskBrain.BuildWalkTask(bot, slot, rushGoal,
                        TeamPlantRushSpeed, 20, false);
                }
            }
            else
            {
                Vector3 earlyRush;
                if (BotNavVariety.RoundStrategyIndex(MultiplayerTeams.Team.red) == 7
                    && GetTeamRole(bot) == 0 && chaseEnemy == null && !bot.IsCamping()
                    && BmBotNavRoute.TryGetRandomPlantGoalForBot(
                        bot.transform.position, bot.BotPlayerId, slot, out earlyRush, out _))
                {
                    // The early rush stops applying within 2.2 m of its goal (4.84 = 2.2²),
                    // leaving the later navigation steps to take over.
                    if ((bot.transform.position - earlyRush).sqrMagnitude
                        > 4.84f)
                    {
                        return BotTaskBrain.BuildWalkTask(bot, slot, earlyRush,
                            EarlyRushSpeed, 45, false);
                    }
                }
            }
        }

        if (!pmc.hasBomb)
            return EvaluateTNavigationWithoutBomb(bot, slot);

        Vector3 teamGoal;
        char plantSite;
        if (BmBotNavRoute.TryGetTeamPlantGoalForBot(
                bot.transform.position, bot.BotPlayerId, slot, out teamGoal, out plantSite))
            return BotTaskBrain.BuildWalkTask(bot, slot, teamGoal,
                1.6f, 70, false);

        Vector3 siteGoal;
        if (TryBombSiteGoal(bot, slot, out siteGoal))
            return BotTaskBrain.BuildWalkTask(bot, slot, siteGoal,
                1.4f, 70, false);

        return BotTaskBrain.TaskOutput.Inactive;
    }

    /// <summary>
    /// Navigation for a red bot without the bomb: dropped-bomb recovery, a spawn rush to a plant
    /// goal, the round goal through the repath cache, pursuit of an aggro target, then a bomb-site
    /// goal.
    /// </summary>
    static BotTaskBrain.TaskOutput EvaluateTNavigationWithoutBomb(ClientBotController bot, int slot)
    {
        BombManager bm = BombManager.Instance;
        Vector3 dropPos;
        string bombDropId;
        if (bm != null && TryGetDroppedBombPosition(bot, bm, out dropPos, out bombDropId))
        {
            bot.SetBotTacticalStance(false, false);
            Vector3 recoveryGoal;
            if (BmBotNavRoute.TrySnapReachable(bot.transform.position, dropPos, out recoveryGoal))
                return BotTaskBrain.BuildWalkTask(bot, slot, recoveryGoal,
                    1.5f, 0, false);
            return BotTaskBrain.BuildWalkTask(bot, slot, dropPos,
                1.45f, 0, false);
        }

        if (BmBotNavRoute.IsNearOwnSpawn(bot.transform.position, MultiplayerTeams.Team.red, slot))
        {
            Vector3 rushGoal;
            char _;
            if (BmBotNavRoute.TryGetRandomPlantGoalForBot(
                    bot.transform.position, bot.BotPlayerId, slot, out rushGoal, out _)
                || BmBotNavRoute.TryGetTeamPlantGoalForBot(
                    bot.transform.position, bot.BotPlayerId, slot, out rushGoal, out _))
            {
                return BotTaskBrain.BuildWalkTask(bot, slot, rushGoal,
                    TeamPlantRushSpeed, 45, false);
            }
        }

        RefreshCachedMoveGoal(bot, slot, () =>
        {
            Vector3 g;
            if (TryPickRoundGoal(bot, slot, MultiplayerTeams.Team.red, out g))
            {
                _rushGoals[bot.BotPlayerId] = g;
                return true;
            }
            return false;
        });

        Vector3 rushCached;
        if (TryGetCachedMoveGoal(bot.BotPlayerId, out rushCached))
        {
            // Speed depends on slot: slots 0, 1, 2 walk at 1.2, 1.35 and 1.5, and the pattern
            // repeats every three slots.
            float speed = 1.2f + (slot % 3) * 0.15f;
            return BotTaskBrain.BuildWalkTask(bot, slot, rushCached,
                speed, 45, false);
        }

        Vector3 chaseGoal;
        if (bot.TryGetAggroPursuitGoal(out chaseGoal))
            return BotTaskBrain.BuildWalkTask(bot, slot, chaseGoal,
                1.35f, 45, false);

        Vector3 siteGoal;
        if (TryBombSiteGoal(bot, slot, out siteGoal))
            return BotTaskBrain.BuildWalkTask(bot, slot, siteGoal,
                1.4f, 45, false);

        return BotTaskBrain.TaskOutput.Inactive;
    }

    /// <summary>
    /// Same three-stage order as the red tick: objective, then combat that reads the objective,
    /// then navigation that reads both.
    /// </summary>
    static bool TickCounterTerroristTasks(ClientBotController bot, BombManager bm, int slot, string botUserId,
        out ClientBotController.BotMoveIntent intent)
    {
        BotTaskBrain.TaskOutput objectiveTask = EvaluateCtObjective(bot, bm, slot, botUserId);
        BotTaskBrain.TaskOutput combatTask = EvaluateCtCombat(bot, bm, slot, objectiveTask);
        BotTaskBrain.TaskOutput navTask = EvaluateCtNavigation(bot, slot, objectiveTask, combatTask);

        return BotTaskBrain.MergeTasks(objectiveTask, combatTask, navTask, out intent);
    }

    /// <summary>
    /// A blue objective exists only after a plant and with a known bomb position in the squad
    /// snapshot. The squad's chosen defuser walks to an approach point and, within 2.8 m of the
    /// bomb, starts or continues the defuse while holding still. Other blue bots take cover points
    /// from TryGetBombCoverPoint.
    /// </summary>
    static BotTaskBrain.TaskOutput EvaluateCtObjective(ClientBotController bot, BombManager bm, int slot,
        string botUserId)
    {
        if (!GameManager.instance.IsBombPlanted)
            return BotTaskBrain.TaskOutput.Inactive;

        BotTaskBrain.SquadSnapshot snap = BotTaskBrain.GetBombSquadSnapshot(bm);
        if (snap.bombCore.sqrMagnitude < 0.01f)
            return BotTaskBrain.TaskOutput.Inactive;

        if (snap.defuserBotId == bot.BotPlayerId)
        {
            if (Vector3.Distance(bot.transform.position, snap.bombCore) <= 2.8f)
            {
                // The hold advances by the clamped action delta only while TryBeginBotDefuse
                // accepts. If it refuses, the bot falls through to walking to the approach point.
                if (bm.TryBeginBotDefuse(bot.BotPlayerId, bot.transform.position, botUserId))
                {
                    float actionDelta = GetBotActionDelta(bot.BotPlayerId);
                    bm.TickBotDefuseHold(
                        bot.BotPlayerId, bot.transform.position, botUserId, actionDelta, out _);
                    return BotTaskBrain.BuildHoldTask(0, true, true);
                }
            }
            else if (bm.IsBotDefuseActive(bot.BotPlayerId))
                bm.CancelBotDefuse(bot.BotPlayerId, botUserId);

            // Clearing the action timer means a later defuse measures its first hold tick from
            // deltaTime, not from the time spent walking. A defuse left active after the bot
            // drifted past 2.8 m was cancelled just above.
            _lastActionAt.Remove(bot.BotPlayerId);
            Vector3 rally = snap.bombCore;
            BmBotNavRoute.TryGetBombApproachPoint(
                snap.bombCore, bot.BotPlayerId, slot, bot.transform.position, out rally);
            return BotTaskBrain.BuildWalkTask(bot, slot, rally,
                CounterDefuserRallySpeed, 0, true);
        }

        Vector3 coverGoal;
        if (BmBotNavRoute.TryGetBombCoverPoint(snap.bombCore, bot.BotPlayerId, slot, out coverGoal))
            return BotTaskBrain.BuildWalkTask(bot, slot, coverGoal,
                CounterCoverSpeed, 20, false);

        return BotTaskBrain.TaskOutput.Inactive;
    }

    /// <summary>
    /// Blue combat. The defuser fights only while its objective blocks combat and the enemy is
    /// within 7 m. Before a plant, other bots fight within 14 m. After a plant they fight close to
    /// the bomb with a 16 m range, and otherwise engage any acquired enemy at EngageRange.
    /// </summary>
    static BotTaskBrain.TaskOutput EvaluateCtCombat(ClientBotController bot, BombManager bm, int slot,
        BotTaskBrain.TaskOutput objective)
    {
        BotTaskBrain.SquadSnapshot snap = BotTaskBrain.GetBombSquadSnapshot(bm);
        Transform enemy = bot.AcquireChaseTarget();
        if (enemy == null)
            return BotTaskBrain.TaskOutput.Inactive;

        if (snap.defuserBotId == bot.BotPlayerId)
        {
            if (objective.active && objective.blocksCombat)
            {
                if (Vector3.Distance(bot.transform.position, enemy.position) <= 7f)
                    return BotTaskBrain.BuildCombatTask(bot, enemy,
                        3, 7f);
            }

            return BotTaskBrain.TaskOutput.Inactive;
        }

        if (!GameManager.instance.IsBombPlanted)
        {
            // Before a plant, combat starts only for enemies within 14 m (196 = 14²); farther
            // enemies leave the tick to navigation.
            if ((bot.transform.position - enemy.position).sqrMagnitude <= 196f)
                return BotTaskBrain.BuildCombatTask(bot, enemy,
                    20, 14f);

            return BotTaskBrain.TaskOutput.Inactive;
        }

        if (snap.bombCore.sqrMagnitude > 0.01f)
        {
            // Example: an enemy 12 m from the bot and 18 m from the bomb gets the narrower 16 m
            // task. An enemy 25 m from the bomb falls through to the general EngageRange task.
            float distBot = Vector3.Distance(bot.transform.position, enemy.position);
            float distEnemyBomb = Vector3.Distance(enemy.position, snap.bombCore);
            if (distBot <= 16f && distEnemyBomb <= 20f)
                return BotTaskBrain.BuildCombatTask(bot, enemy,
                    20, 16f);
        }

        return BotTaskBrain.BuildCombatTask(bot, enemy,
            45, EngageRange(bot));
    }

    /// <summary>
    /// Blue navigation when objective and combat are idle. Before a plant: the cached round goal
    /// re-picked through RefreshCachedMoveGoal, then aggro pursuit, then a patrol point, then hold.
    /// After a plant, bots reaching this point walk to their patrol post or hold.
    /// </summary>
    static BotTaskBrain.TaskOutput EvaluateCtNavigation(ClientBotController bot, int slot,
        BotTaskBrain.TaskOutput objective, BotTaskBrain.TaskOutput combat)
    {
        if (objective.active || combat.active)
            return BotTaskBrain.TaskOutput.Inactive;

        if (!GameManager.instance.IsBombPlanted)
        {
            RefreshCachedMoveGoal(bot, slot, () =>
            {
                Vector3 g;
                if (TryPickRoundGoal(bot, slot, MultiplayerTeams.Team.blue, out g))
                {
                    _rushGoals[bot.BotPlayerId] = g;
                    return true;
                }
                return false;
            });

            Vector3 cached;
            // Speed depends on slot: 1.3, 1.42, 1.54 and 1.66 for slots 0 to 3, repeating every
            // four slots.
            if (TryGetCachedMoveGoal(bot.BotPlayerId, out cached))
                return BotTaskBrain.BuildWalkTask(bot, slot, cached,
                    1.3f + (slot % 4) * 0.12f,
                    45, false);

            Vector3 chaseGoal;
            if (bot.TryGetAggroPursuitGoal(out chaseGoal))
                return BotTaskBrain.BuildWalkTask(bot, slot, chaseGoal,
                    1.35f, 45, false);

            Vector3 patrol;
            if (BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot, out patrol))
                return BotTaskBrain.BuildWalkTask(bot, slot, patrol,
                    CounterRoundDefendSpeed, 45, false);

            return BotTaskBrain.BuildHoldTask(
                70, false, true);
        }

        Vector3 post;
        if (BmBotNavRoute.TryGetPatrolPointForBot(bot.BotPlayerId, slot, out post))
            return BotTaskBrain.BuildWalkTask(bot, slot, post,
                CounterPostBombSpeed, 70, false);

        return BotTaskBrain.BuildHoldTask(
            70, false, true);
    }

    /// <summary>
    /// Returns a fixed 78 whatever bot is passed in.
    /// </summary>
    static float EngageRange(ClientBotController bot)
    {
        return 78f;
    }

    /// <summary>
    /// Carrier plant destination with its own 0.35 s refresh; between refreshes the cached goal and
    /// site letter are returned. On refresh, the nearest plant site is looked up and the first of
    /// the 8 stand points inside that site replaces the raw site point. The stored goal is replaced
    /// only when the site letter changes or nothing is stored, so within one site the goal stays
    /// fixed.
    /// </summary>
    static bool TryGetCarrierPlantGoal(ClientBotController carrier, out Vector3 goal, out char siteLetter)
    {
        goal = Vector3.zero;
        siteLetter = 'A';
        if (carrier == null)
            return false;

        int carrierId = carrier.BotPlayerId;
        float now = Time.time;
        float refreshDue;
        if (_carrierPlantGoals.TryGetValue(carrierId, out goal)
            && _carrierGoalRefreshAt.TryGetValue(carrierId, out refreshDue)
            && now < refreshDue
            && _carrierPlantSites.TryGetValue(carrierId, out siteLetter))
            return true;

        Vector3 rawPlant;
        char rawSite;
        if (!BmBotNavRoute.TryGetNearestPlantSite(carrier.transform.position, out rawPlant, out rawSite))
        {
            // With no plant site found, the next refresh is still scheduled and any previously
            // stored goal is returned.
            _carrierGoalRefreshAt[carrierId] = now + CarrierPlantGoalRefreshInterval;
            return _carrierPlantGoals.TryGetValue(carrierId, out goal)
                && _carrierPlantSites.TryGetValue(carrierId, out siteLetter);
        }

        Vector3 stand = rawPlant;
        char site = rawSite;
        // Stand points are scanned in index order; if none lies in the site, the raw plant point
        // is used.
        for (int i = 0; i < PlantStandPointCount; i++)
        {
            Vector3 candidate;
            if (BmBotNavRoute.TryGetPlantStandPoint(i, out candidate)
                && BmBotNavRoute.GetSiteLetterAt(candidate) == site)
            {
                stand = candidate;
                break;
            }
        }

        char prevSite;
        if (!_carrierPlantSites.TryGetValue(carrierId, out prevSite) || prevSite != site
            || !_carrierPlantGoals.ContainsKey(carrierId))
            _carrierPlantGoals[carrierId] = stand;
        _carrierPlantSites[carrierId] = site;
        _carrierGoalRefreshAt[carrierId] = now + CarrierPlantGoalRefreshInterval;

        goal = _carrierPlantGoals[carrierId];
        siteLetter = site;
        return true;
    }

    /// <summary>
    /// Chooses one red bot to walk toward the carrier's plant goal. Live red roles are gathered,
    /// and the escort is the bot ranked directly after the carrier, wrapping around. Example with
    /// live roles 0, 1, 2 and carrier role 0: role 1 gives (1 − 0 + 3) % 3 = 1 and escorts, role 2
    /// gives 2 and does not. With carrier role 2, role 0 gives (0 − 2 + 3) % 3 = 1 and escorts.
    /// </summary>
    static bool TryGetCarrierEscortGoal(ClientBotController bot, out Vector3 goal)
    {
        goal = Vector3.zero;
        ClientBotController[] bots = GetBotControllersCached();
        ClientBotController carrier = null;
        int liveCount = 0;

        for (int i = 0; i < bots.Length; i++)
        {
            ClientBotController other = bots[i];
            if (other == null || other.BotTeam != MultiplayerTeams.Team.red)
                continue;

            PlayerStats otherStats = other.GetComponent<PlayerStats>();
            if (otherStats == null || !otherStats.isAlive || otherStats.PlayerHealth <= 0)
                continue;

            // _liveRedRoles is a shared 32-entry buffer. Roles past its size are not stored but
            // are still counted, and the count check below then turns escorting off.
            if (liveCount < _liveRedRoles.Length)
                _liveRedRoles[liveCount] = GetTeamRole(other);
            liveCount++;

            if (other.Movement != null && other.Movement.hasBomb)
                carrier = other;
        }

        // No escort without a carrier, for the carrier itself, or with fewer than two living red
        // bots. If several bots carry the bomb, the last one in the array counts.
        if (carrier == null || carrier == bot || liveCount < 2)
            return false;
        if (liveCount > _liveRedRoles.Length)
            return false;

        int carrierRole = GetTeamRole(carrier);
        int myRole = GetTeamRole(bot);
        int lowerRoles = 0;
        int equalRolesBefore = 0;
        for (int i = 0; i < liveCount; i++)
        {
            int otherRole = _liveRedRoles[i];
            if (otherRole < carrierRole)
                lowerRoles++;
            if (otherRole < myRole)
                equalRolesBefore++;
        }

        if ((equalRolesBefore - lowerRoles + liveCount) % liveCount != 1)
            return false;

        char site;
        return TryGetCarrierPlantGoal(carrier, out goal, out site);
    }

    static bool TryTickDroppedBombRecoveryIntent(ClientBotController bot, BombManager bm,
        int slot, string botUserId, PlayerMovementController pmc, PlayerWeaponManager wm,
        out ClientBotController.BotMoveIntent intent)
    {
        intent = default;
        if (TryTickDroppedBombRecovery(bot, bm, slot, botUserId, pmc, wm, out intent))
            return true;

        return false;
    }

    /// <summary>
    /// Locates a bomb nobody carries, and only before a plant. It tries, in order: the nearest drop
    /// pickup within BombRecoverySearchRange (120 m), the bomb position when CarrierActorId is -1,
    /// and the last planted position when gmBombDropped reports a carrier id with no carrier user.
    /// Only the first source sets bombDropId.
    /// </summary>
    static bool TryGetDroppedBombPosition(ClientBotController bot, BombManager bm, out Vector3 dropPos, out string bombDropId)
    {
        bombDropId = null;
        dropPos = Vector3.zero;
        if (bot == null || bm == null || GameManager.instance == null || GameManager.instance.IsBombPlanted)
            return false;

        if (WeaponDropManager.Instance != null
            && WeaponDropManager.Instance.TryFindNearestBombDrop(
                bot.transform.position, BombRecoverySearchRange, out bombDropId, out dropPos))
            return true;

        if (bm.CarrierActorId == -1)
        {
            dropPos = bm.GetBombPositionOrZero();
            if (dropPos.sqrMagnitude < 0.01f)
                dropPos = bm.LastPlantedWorldPos;
            return dropPos.sqrMagnitude > 0.01f;
        }

        if (!gmBombDropped(bm))
            return false;

        dropPos = bm.LastPlantedWorldPos;
        if (dropPos.sqrMagnitude < 0.01f)
            dropPos = bm.GetBombPositionOrZero();
        return dropPos.sqrMagnitude > 0.01f;
    }

    /// <summary>
    /// Drives a red bot without the bomb toward a loose one. Within BombRecoveryPickupRadius (3.2
    /// m) it requests the pickup, becomes carrier, puts the bomb in its inventory and resets plant
    /// state. An enemy within 5.5 m takes precedence over walking. Otherwise it walks via WalkNav
    /// to a snapped reachable point, or to the raw drop position.
    /// </summary>
    static bool TryTickDroppedBombRecovery(ClientBotController bot, BombManager bm,
        int slot, string botUserId, PlayerMovementController pmc, PlayerWeaponManager wm,
        out ClientBotController.BotMoveIntent intent)
    {
        intent = default;
        if (bot == null || bm == null || pmc == null || pmc.hasBomb)
            return false;

        Vector3 dropPos;
        string bombDropId;
        if (!TryGetDroppedBombPosition(bot, bm, out dropPos, out bombDropId))
            return false;

        if (Vector3.Distance(bot.transform.position, dropPos) <= BombRecoveryPickupRadius)
        {
            bm.MasterHandlePickupRequest(bot.BotPlayerId, botUserId);
            // Clears every bot's carrier goals and rush goals so escorts and plant goals are
            // rebuilt around the new carrier.
            OnBombCarrierChanged();
            pmc.hasBomb = true;
            EnsureBombInInventory(wm, pmc, bm);
            // Drop pickups are cleared only when the bomb came from a drop record, and
            // RemoveAllBombDrops is called rather than removing only the found drop.
            if (!string.IsNullOrEmpty(bombDropId))
                WeaponDropManager.Instance?.RemoveAllBombDrops();
            _plantHold[bot.BotPlayerId] = 0f;
            _rushGoals.Remove(bot.BotPlayerId);
            BmBotNavRoute.InvalidatePlantDestination(bot.BotPlayerId);
            intent = ClientBotController.BotMoveIntent.Hold();
            return true;
        }

        Transform conflictEnemy = bot.AcquireChaseTarget();
        if (conflictEnemy != null
            && (bot.transform.position - conflictEnemy.position).sqrMagnitude <= 30.25f)
        {
            intent = ClientBotController.BotMoveIntent.Combat(conflictEnemy);
            return true;
        }

        Vector3 recoveryGoal;
        if (BmBotNavRoute.TrySnapReachable(bot.transform.position, dropPos, out recoveryGoal))
            return WalkNav(bot, slot, recoveryGoal, 1.55f, "bm-bomb-recover", out intent);

        return WalkNav(bot, slot, dropPos, 1.5f, "bm-bomb-recover", out intent);
    }

    /// <summary>
    /// Engagement rule for red bots before a plant. With no bot reporting HasBombObjective, the bot
    /// always engages. Otherwise it engages within 12 m, or when the enemy is closer than 90% of
    /// the bot's distance to the carrier. Example: carrier 20 m away, so an enemy at 17 m is
    /// engaged (17 &lt; 18) and one at 19 m is not. With a planted bomb it returns true.
    /// </summary>
    static bool ShouldTEngageWhileRushing(ClientBotController bot, Transform enemy)
    {
        if (GameManager.instance.IsBombPlanted)
            return true;
        if (enemy == null)
            return false;

        ClientBotController[] bots = GetBotControllersCached();
        ClientBotController carrier = null;
        for (int i = 0; i < bots.Length; i++)
        {
            ClientBotController other = bots[i];
            if (other == null || other.BotTeam != MultiplayerTeams.Team.red)
                continue;
            if (other.HasBombObjective())
            {
                carrier = other;
                break;
            }
        }

        if (carrier == null)
            return true;

        float distBot = Vector3.Distance(bot.transform.position, enemy.position);
        float distCarrier = Vector3.Distance(bot.transform.position, carrier.transform.position);
        // Engage when close or much nearer than the carrier.
        if (distBot <= 12f)
            return true;
        return distBot < distCarrier * 0.9f;
    }

    /// <summary>
    /// Treats the bomb as dropped when a carrier actor is recorded but no carrier user id is set,
    /// the bomb is not planted, and a last position exists. A carrier id of -1 returns true, but
    /// TryGetDroppedBombPosition handles that case before calling here.
    /// </summary>
    static bool gmBombDropped(BombManager bm)
    {
        if (bm.CarrierActorId != -1)
        {
            return string.IsNullOrEmpty(bm.CarrierUserId)
                && !GameManager.instance.IsBombPlanted
                && bm.LastPlantedWorldPos.sqrMagnitude > 0.01f;
        }

        return true;
    }

    /// <summary>
    /// Gives the bomb weapon only when the bot is flagged as carrier, the game defines a bomb
    /// weapon (id ≥ 0), and the bot does not already own it.
    /// </summary>
    static void EnsureBombInInventory(PlayerWeaponManager wm, PlayerMovementController pmc, BombManager bm)
    {
        if (wm == null || pmc == null || !pmc.hasBomb || GameManager.instance == null)
            return;

        int bombId = GameManager.instance.BombWeaponID;
        if (bombId >= 0 && !wm.HasWeapon(bombId))
            wm.GiveWeapon(bombId, true);
    }

    /// <summary>
    /// Unlike EnsureBombInInventory, this does not check the carrier flag; it gives and equips the
    /// bomb weapon whenever called.
    /// </summary>
    static void EquipBombWeapon(PlayerWeaponManager wm, BombManager bm)
    {
        if (wm == null || GameManager.instance == null)
            return;

        int bombId = GameManager.instance.BombWeaponID;
        if (bombId < 0)
            return;
        if (!wm.HasWeapon(bombId))
            wm.GiveWeapon(bombId, true);
        wm.EquipWeaponByID(bombId);
    }


    /// <summary>
    /// These phases are routed to TickWarmup and make TryAutoBuy refill warmup money and skip
    /// charging.
    /// </summary>
    static bool IsWarmupLike(string phase)
    {
        return string.Equals(phase, "warmup", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "waiting", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "warmup_countdown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks up the bot's player record in the network player table by BotPlayerId; false for a
    /// null bot or a missing or null entry.
    /// </summary>
    static bool TryGetBotPlayer(ClientBotController bot, out MultiplayerPlayer pp)
    {
        pp = null;
        return bot != null
            && MultiplayerNetwork.allPlayers.TryGetValue(bot.BotPlayerId, out pp)
            && pp != null;
    }

    /// <summary>
    /// Bot purchase. Round 1: pistol only. Other rounds and warmup: full kit (one primary + pistol + loadout grenades).
    /// </summary>
    public static void TryAutoBuy(ClientBotController bot)
    {
        MultiplayerPlayer bpp;
        if (bot == null || !TryGetBotPlayer(bot, out bpp))
            return;

        if (!BombBotSync.CanBotPurchaseNow(bot))
            return;
        if (_boughtThisWindow.TryGetValue(bot.BotPlayerId, out bool boughtWindow) && boughtWindow)
            return;

        GameManager gm = GameManager.instance;
        PlayerWeaponManager wm = bot.WeaponManager;
        PlayerStats stats = bot.GetComponent<PlayerStats>();
        if (gm == null || wm == null)
            return;

        bool warmupLike = IsWarmupLike(BombManager.Instance?.ServerPhase ?? "");
        int slot = BotNavSync.SlotFromBotId(bot.BotPlayerId);
        // Spreads buying over frames: a bot buys only when the low two bits of the frame count
        // match those of its slot. Example: slot 5 (binary 101) buys on frames 1, 5, 9 and so on.
        // Other calls return before the bought flag is set, so callers retry.
        if ((Time.frameCount & 3) != (slot & 3))
            return;
        // The warmup balance is refilled first. Below, warmup purchases cost nothing because
        // TryBuyBotWeapon, the armor purchase and the grenade purchase all skip charging when
        // warmupLike is true.
        if (warmupLike)
            BombBotSync.SetBotMoney(bpp, gm.WarmupMoney);

        // A free default pistol is given before any spending, so the pistol picks below only
        // consider pistols pricier than the one owned.
        EnsureBotDefaultPistol(bot, gm, wm);

        int money = BombBotSync.GetBotMoney(bpp);
        int role = GetTeamRole(bot);

        if (!warmupLike && BombManager.Instance != null && BombManager.Instance.ServerRound == 1)
        {
            BuyPistolRoundLoadout(bot, bpp, gm, wm, stats, slot, role);
        }
        else
        {
            // Reserve full grenade kit before spending on primary/armor — stops rifle-only buys in later rounds.
            int plannedGrenadeReserve = GetPlannedGrenadeReserve(gm, wm, bot, slot, role);
            // Example: 3000 money, missing grenades costing 700 in total, armor below 100 → 3000 −
            // 700 − 650 = 1650 is left for the primary.
            if (stats != null && stats.PlayerArmor < 100)
                plannedGrenadeReserve += ArmorCost;
            int spendMoney = Math.Max(0, money - plannedGrenadeReserve);

            int primaryPick = PickBotPrimaryId(gm, spendMoney, bot, role, wm);
            if (primaryPick >= 0)
            {
                // Buys when the bot has no primary, or when the candidate costs more than the best
                // primary it owns.
                if (!HasPrimaryWeapon(wm) || ShouldUpgradePrimary(gm, wm, primaryPick))
                    TryBuyBotWeapon(bot, bpp, gm, wm, primaryPick, warmupLike);
            }

            money = BombBotSync.GetBotMoney(bpp);
            if (stats != null && stats.PlayerArmor < 100 && money >= ArmorCost)
            {
                // Armor is free in warmup; otherwise it is set only after TrySpendBotMoney
                // succeeds. The value is set to ArmorValue rather than added.
                if (warmupLike || BombBotSync.TrySpendBotMoney(bpp, ArmorCost))
                    stats.PlayerArmor = ArmorValue;
            }

            TryBuyBotGrenades(bot, bpp, gm, wm, warmupLike, slot, role);
        }

        // The best primary is equipped only when no weapon action is running; otherwise the bot is
        // just asked to have a ranged weapon out.
        if (!bot.IsBotWeaponActionInProgress && HasPrimaryWeapon(wm))
            ForceEquipBestPrimary(wm);
        else
            bot.EnsureRangedWeaponEquipped();
        // The flag is set even when nothing was affordable, so no further purchase happens until
        // it is cleared.
        MarkBought(bot.BotPlayerId);
        PublishBotShopLoadout(bot, bpp);
    }

    /// <summary>
    /// Round-one buying: a pistol within money minus the grenade reserve, a fallback pistol if the
    /// bot still has none, armor only for role % 4 == 3, then grenades. The fallback uses
    /// GetWeaponIDByClass when no upgrade is affordable and still goes through a charged
    /// TryBuyBotWeapon.
    /// </summary>
    static void BuyPistolRoundLoadout(ClientBotController bot, MultiplayerPlayer player, GameManager gm,
        PlayerWeaponManager wm, PlayerStats stats, int slot, int role)
    {
        GrenadeKind[] pistolGrenades = GetBombGrenadeProfile(role);
        int plannedGrenadeReserve = GetGrenadeReserve(gm, wm, pistolGrenades, bot.BotTeam);

        int money = BombBotSync.GetBotMoney(player);
        int pistolPick = PickBotPistolId(gm, Math.Max(0, money - plannedGrenadeReserve), slot, role, wm, bot.BotTeam);
        if (pistolPick >= 0)
            TryBuyBotWeapon(bot, player, gm, wm, pistolPick, false);

        money = BombBotSync.GetBotMoney(player);
        if (!wm.HasWeapon(WeaponClass.Pistol))
        {
            int reservedSpend = Math.Max(0, money - plannedGrenadeReserve);
            int pick = PickBotPistolId(gm, reservedSpend, slot, role, wm, bot.BotTeam);
            if (pick < 0)
                pick = gm.GetWeaponIDByClass(WeaponClass.Pistol);
            if (pick >= 0)
                TryBuyBotWeapon(bot, player, gm, wm, pick, false);
        }

        money = BombBotSync.GetBotMoney(player);
        if (role % 4 == 3 && stats != null && stats.PlayerArmor < 100 && money >= ArmorCost
            && BombBotSync.TrySpendBotMoney(player, ArmorCost))
            stats.PlayerArmor = ArmorValue;

        TryBuyBotGrenades(bot, player, gm, wm, false, slot, role);
    }

    /// <summary>
    /// Yaw offsets tried by TryGetBombEscapeGoal: straight away from the bomb first, widening to
    /// both sides, and running back across the bomb last.
    /// </summary>
    static readonly float[] BombEscapeYawOffsets = { 0f, 35f, -35f, 70f, -70f, 110f, -110f, 180f };

    /// <summary>
    /// Tuning constants. Squared distances are in m²: 1.5 ≈ 1.22 m, 0.0144 = 0.12 m, 2.25 = 1.5 m.
    /// Durations are seconds on Time.time. Speeds pass unchanged to BuildWalkTask and WalkNav.
    /// </summary>
    const int PlantStandPointCount = 8;
    const float DefuseRallyDurationSeconds = 8f;
    const float NavRepathIntervalSeconds = 0.35f;
    const float ApproachInterimStickMetersSq = 1.5f;
    const float ApproachGoalForwardDotMin = 0.05f;
    const float MoveSampleWindowSeconds = 0.45f;
    const float MoveStuckDistanceMetersSq = 0.0144f;
    const int MoveStuckTicksBeforeRepath = 3;
    const float ArrivedXzMetersSq = 2.25f;
    const int MaxAltSteps = 6;
    const float AutoBuyRetryIntervalSeconds = 1.8f;
    const float PlantWalkSpeed = 1.4f;
    const float WarmupEngageRange = 14f;
    const float WarmupCombatYieldToRushDistance = 8f;
    const float WarmupCombatYieldDistanceRatio = 0.42f;
    const float CarrierEscortSpeed = 1.45f;
    const float DefuseRallySpeed = 2f;
    const float BombEmergencySafeRadiusMargin = 2f;
    const float DefaultBombEmergencyRadius = 16f;
    const float BombEmergencyActivationMargin = 5f;
    const float BombEmergencyMinSecondsLeft = 10f;
    const float BombEmergencySpeed = 3.5f;
    const float BombEmergencyDesiredMargin = 3f;
    const float BombDefensePositionSpeed = 2.1f;
    const float BombDefenseHoldSpeed = 1.45f;
    const float BombDefenseApproachSpeed = 1.4f;
    const float BotPlantHoldSeconds = 3.2f;
    const float CarrierRushSpeed = 1.1f;
    const float TEngageRange = 14f;
    const float TeamPlantRushSpeed = 1.45f;
    const float EarlyRushSpeed = 1.15f;
    const float CounterDefuserRallySpeed = 1.1f;
    const float CounterCoverSpeed = 1.8f;
    const float CounterRoundDefendSpeed = 1.4f;
    const float CounterPostBombSpeed = 2f;
    const float CarrierPlantGoalRefreshInterval = 0.35f;
    const float BombRecoverySearchRange = 120f;
    const float BombRecoveryPickupRadius = 3.2f;
    /// <summary>
    /// Armor price in bot money, and the value armor is set to when bought.
    /// </summary>
    const int ArmorCost = 650;
    const int ArmorValue = 100;

    /// <summary>Buys the role profile's missing grenades within the bot's budget.</summary>
    static void TryBuyBotGrenades(ClientBotController bot, MultiplayerPlayer player, GameManager gm,
        PlayerWeaponManager wm, bool warmupLike, int slot, int role)
    {
        if (bot == null || player == null || gm?.AllGameWeapons == null || wm == null)
            return;

        List<PlayerWeapon> owned = wm.GetOwnedGrenadeWeapons();
        GrenadeKind[] profile = GetBombGrenadeProfile(role);
        int money = BombBotSync.GetBotMoney(player);
        // In warmup the budget is unlimited and nothing is charged; otherwise it starts at the
        // current balance and shrinks by each paid price.
        int budget = warmupLike ? int.MaxValue : money;

        for (int p = 0; p < profile.Length; p++)
        {
            GrenadeKind want = profile[p];
            bool hasWant = false;
            for (int i = 0; i < owned.Count; i++)
            {
                if (GrenadeUtil.GetKind(owned[i]) == want)
                {
                    hasWant = true;
                    break;
                }
            }

            if (hasWant)
                continue;

            // For each missing kind, the cheapest allowed, unowned grenade of that kind is chosen;
            // on equal prices the lowest id is kept.
            int bestId = -1;
            int bestPrice = int.MaxValue;
            for (int id = 0; id < gm.AllGameWeapons.Length; id++)
            {
                Weapon w = gm.AllGameWeapons[id];
                if (w == null || !gm.IsWeaponAllowedForTeam(id, bot.BotTeam) || !GrenadeUtil.IsGrenadeWeapon(w))
                    continue;
                if (GrenadeUtil.GetKind(w) != want)
                    continue;
                if (wm.HasWeapon(id))
                    continue;
                int price = gm.GetBombModeWeaponPrice(id);
                if (price >= bestPrice)
                    continue;
                bestId = id;
                bestPrice = price;
            }

            if (bestId < 0)
                continue;
            // An over-budget kind is skipped, but cheaper kinds later in the profile can still be
            // bought.
            if (!warmupLike && bestPrice > budget)
                continue;
            if (!warmupLike && bestPrice > 0 && !BombBotSync.TrySpendBotMoney(player, bestPrice))
                continue;

            // Success is judged by ownership afterwards. The owned list is then refreshed so later
            // kinds see the new grenade.
            wm.GiveGrenade(bestId, true);
            if (!wm.HasWeapon(bestId))
                continue;

            if (bestPrice > 0)
                budget -= bestPrice;
            owned = wm.GetOwnedGrenadeWeapons();
        }
    }

    /// <summary>
    /// Grenade sets by role % 4: 0 → HE, flash, smoke; 1 → flash; 2 → HE, flash; 3 → smoke. A new
    /// array is returned on each call.
    /// </summary>
    static GrenadeKind[] GetBombGrenadeProfile(int role)
    {
        switch (role % 4)
        {
            case 0:
                return new[] { GrenadeKind.HE, GrenadeKind.Flash, GrenadeKind.Smoke };
            case 1:
                return new[] { GrenadeKind.Flash };
            case 2:
                return new[] { GrenadeKind.HE, GrenadeKind.Flash };
            default:
                return new[] { GrenadeKind.Smoke };
        }
    }

    /// <summary>
    /// Free grenade kit on the master. A seeded roll from bot id, slot and team picks one of three
    /// pairs or, on roll 3, a single grenade chosen by a second seeded roll. For each kind not
    /// already owned, the first allowed, unowned grenade of that kind with a first-person prefab is
    /// given in id order. The result is then published to the player's properties.
    /// </summary>
    public static void GiveTdmBotGrenadeLoadout(ClientBotController bot)
    {
        if (!MultiplayerNetwork.isMasterClient || bot == null)
            return;

        GameManager gm = GameManager.instance;
        PlayerWeaponManager wm = bot.WeaponManager;
        if (gm?.AllGameWeapons == null || wm == null)
            return;

        int slot = BotNavSync.SlotFromBotId(bot.BotPlayerId);
        int loadoutRoll = BotNavVariety.SeededPick(
            BotNavVariety.BotSeed(bot.BotPlayerId, slot, 337 + (byte)bot.BotTeam), 4);
        GrenadeKind[] loadout;
        switch (loadoutRoll)
        {
            case 0:
                loadout = new[] { GrenadeKind.HE, GrenadeKind.Flash };
                break;
            case 1:
                loadout = new[] { GrenadeKind.Flash, GrenadeKind.Smoke };
                break;
            case 2:
                loadout = new[] { GrenadeKind.HE, GrenadeKind.Smoke };
                break;
            default:
                GrenadeKind[] singleChoices =
                {
                    GrenadeKind.HE,
                    GrenadeKind.Flash,
                    GrenadeKind.Smoke
                };
                int singleRoll = BotNavVariety.SeededPick(
                    BotNavVariety.BotSeed(bot.BotPlayerId, slot, 349 + (byte)bot.BotTeam), singleChoices.Length);
                loadout = new[] { singleChoices[singleRoll] };
                break;
        }

        for (int g = 0; g < loadout.Length; g++)
        {
            bool alreadyHas = false;
            List<PlayerWeapon> owned = wm.GetOwnedGrenadeWeapons();
            for (int o = 0; o < owned.Count; o++)
            {
                if (GrenadeUtil.GetKind(owned[o]) == loadout[g])
                {
                    alreadyHas = true;
                    break;
                }
            }

            if (alreadyHas)
                continue;

            for (int i = 0; i < gm.AllGameWeapons.Length; i++)
            {
                Weapon w = gm.AllGameWeapons[i];
                if (w == null || !gm.IsWeaponAllowedForTeam(i, bot.BotTeam) || w.FirstPersonPrefab == null
                    || !GrenadeUtil.IsGrenadeWeapon(w) || GrenadeUtil.GetKind(w) != loadout[g])
                    continue;
                if (wm.HasWeapon(i))
                    continue;
                wm.GiveGrenade(i, true);
                break;
            }
        }

        PublishBotGrenadeLoadout(bot);
    }

    /// <summary>
    /// Publishes the bot's owned grenade weapon ids, sorted, under the shopGrenades custom
    /// property; the array is empty when the bot has no weapon manager.
    /// </summary>
    public static void PublishBotGrenadeLoadout(ClientBotController bot)
    {
        MultiplayerPlayer bpp;
        if (!MultiplayerNetwork.isMasterClient || !TryGetBotPlayer(bot, out bpp))
            return;

        PlayerWeaponManager wm = bot.WeaponManager;
        List<int> grenadeIds = new List<int>();
        if (wm != null)
        {
            List<PlayerWeapon> grenades = wm.GetOwnedGrenadeWeapons();
            for (int i = 0; i < grenades.Count; i++)
            {
                PlayerWeapon w = grenades[i];
                if (w != null)
                    grenadeIds.Add(w.WeaponID);
            }
        }

        grenadeIds.Sort();
        bpp.SetCustomProperties(new Hashtable
        {
            ["shopGrenades"] = grenadeIds.ToArray()
        });
    }

    /// <summary>
    /// Picks a pistol upgrade among allowed, unowned pistols that cost more than the priciest
    /// pistol already owned and no more than money. Candidates are sorted by price, then id, and
    /// one is chosen by a seeded pick from slot and role, so the result is not always the cheapest
    /// or the dearest. Returns -1 when none qualifies.
    /// </summary>
    static int PickBotPistolId(GameManager gm, int money, int slot, int role, PlayerWeaponManager wm, MultiplayerTeams.Team team)
    {
        if (gm?.AllGameWeapons == null)
            return -1;

        // Starts at -1 so that, with no pistol owned, free (price 0) pistols still qualify.
        int currentPrice = -1;
        if (wm?.PlayerInventory != null)
        {
            for (int i = 0; i < wm.PlayerInventory.Count; i++)
            {
                PlayerWeapon owned = wm.PlayerInventory[i] != null
                    ? wm.PlayerInventory[i].GetComponent<PlayerWeapon>() : null;
                if (owned != null && owned.WeaponType1 == WeaponClass.Pistol)
                    currentPrice = Mathf.Max(currentPrice, gm.GetBombModeWeaponPrice(owned.WeaponID));
            }
        }

        List<ValueTuple<int, int>> candidates = new List<ValueTuple<int, int>>();
        for (int i = 0; i < gm.AllGameWeapons.Length; i++)
        {
            if (!gm.IsWeaponAllowedForTeam(i, team))
                continue;
            Weapon w = gm.AllGameWeapons[i];
            if (w == null || w.WeaponType != WeaponClass.Pistol)
                continue;
            if (wm != null && wm.HasWeapon(i))
                continue;
            int price = gm.GetBombModeWeaponPrice(i);
            if (price > money || price <= currentPrice)
                continue;
            candidates.Add(new ValueTuple<int, int>(i, price));
        }

        if (candidates.Count == 0)
            return -1;
        candidates.Sort((a, b) =>
        {
            int priceCmp = a.Item2.CompareTo(b.Item2);
            return priceCmp != 0 ? priceCmp : a.Item1.CompareTo(b.Item1);
        });
        int pick = BotNavVariety.SeededPick(BotNavVariety.BotSeed(slot, role, 811), candidates.Count);
        return candidates[pick].Item1;
    }

    /// <summary>
    /// Primary choice by role: profile role % 4 orders the weapon classes. Classes are tried in
    /// that order, and the first class with any affordable, allowed, unowned weapon wins. Within
    /// it, the most expensive weapon is taken, with equal prices decided by a seeded coin flip per
    /// weapon id. Returns -1 when nothing in any class fits the money.
    /// </summary>
    static int PickBotPrimaryId(GameManager gm, int money, ClientBotController bot, int role,
        PlayerWeaponManager wm)
    {
        if (gm == null || gm.AllGameWeapons == null)
            return -1;

        int slot = bot != null ? BotNavSync.SlotFromBotId(bot.BotPlayerId) : 0;
        WeaponClass[][] profiles =
        {
            new[] { WeaponClass.Rifle, WeaponClass.SubMachine, WeaponClass.Shotgun, WeaponClass.LightMachine, WeaponClass.Sniper },
            new[] { WeaponClass.SubMachine, WeaponClass.Rifle, WeaponClass.Shotgun, WeaponClass.LightMachine, WeaponClass.Sniper },
            new[] { WeaponClass.Rifle, WeaponClass.Shotgun, WeaponClass.SubMachine, WeaponClass.LightMachine, WeaponClass.Sniper },
            new[] { WeaponClass.SubMachine, WeaponClass.Rifle, WeaponClass.LightMachine, WeaponClass.Shotgun, WeaponClass.Sniper },
        };

        WeaponClass[] profile = profiles[role % profiles.Length];
        int seed = BotNavVariety.BotSeed(bot != null ? bot.BotPlayerId : 0, slot, 857);
        for (int group = 0; group < profile.Length; group++)
        {
            int pick = -1;
            int pickPrice = -1;
            for (int i = 0; i < gm.AllGameWeapons.Length; i++)
            {
                if (!gm.IsWeaponAllowedForTeam(i, bot != null ? bot.BotTeam : MultiplayerTeams.Team.none))
                    continue;
                Weapon w = gm.AllGameWeapons[i];
                if (w == null || w.WeaponType != profile[group])
                    continue;
                if (wm != null && wm.HasWeapon(i))
                    continue;
                int price = gm.GetBombModeWeaponPrice(i);
                if (price > money || price < pickPrice)
                    continue;
                // The first affordable weapon in a class is always taken, because pickPrice starts
                // at -1.
                if (price > pickPrice || (pick >= 0 && BotNavVariety.SeededPick(seed + i, 2) == 1))
                {
                    pick = i;
                    pickPrice = price;
                }
            }

            if (pick >= 0)
                return pick;
        }

        return -1;
    }

    /// <summary>
    /// True when the candidate costs more than every owned primary. With no primary owned,
    /// currentPrice stays int.MinValue and any candidate counts as an upgrade. Out-of-range ids
    /// give false.
    /// </summary>
    static bool ShouldUpgradePrimary(GameManager gm, PlayerWeaponManager wm, int candidateId)
    {
        if (gm == null || wm?.PlayerInventory == null || gm.AllGameWeapons == null
            || candidateId < 0 || candidateId >= gm.AllGameWeapons.Length)
            return false;

        int candidatePrice = gm.GetBombModeWeaponPrice(candidateId);
        int currentPrice = int.MinValue;
        for (int i = 0; i < wm.PlayerInventory.Count; i++)
        {
            PlayerWeapon owned = wm.PlayerInventory[i] != null
                ? wm.PlayerInventory[i].GetComponent<PlayerWeapon>() : null;
            if (owned == null || !IsPrimaryClass(owned.WeaponType1))
                continue;
            currentPrice = Mathf.Max(currentPrice, gm.GetBombModeWeaponPrice(owned.WeaponID));
        }

        return candidatePrice > currentPrice;
    }

    static int GetPlannedGrenadeReserve(GameManager gm, PlayerWeaponManager wm, ClientBotController bot,
        int slot, int role)
    {
        if (gm == null || wm == null || bot == null)
            return 0;

        GrenadeKind[] profile = GetBombGrenadeProfile(role);
        return GetGrenadeReserve(gm, wm, profile, bot.BotTeam);
    }

    /// <summary>
    /// Sums, for each kind not already owned, the price of the cheapest allowed, unowned grenade of
    /// that kind. Kinds with no such weapon add nothing, and negative prices count as 0. Example:
    /// missing HE at 300 and flash at 200 gives 500.
    /// </summary>
    static int GetGrenadeReserve(GameManager gm, PlayerWeaponManager wm, GrenadeKind[] kinds,
        MultiplayerTeams.Team team)
    {
        if (gm?.AllGameWeapons == null || kinds == null)
            return 0;

        int reserve = 0;
        List<PlayerWeapon> owned = wm != null ? wm.GetOwnedGrenadeWeapons() : null;
        for (int k = 0; k < kinds.Length; k++)
        {
            bool alreadyHas = false;
            if (owned != null)
            {
                for (int i = 0; i < owned.Count; i++)
                {
                    if (GrenadeUtil.GetKind(owned[i]) == kinds[k])
                    {
                        alreadyHas = true;
                        break;
                    }
                }
            }

            if (alreadyHas)
                continue;

            int cheapest = int.MaxValue;
            for (int i = 0; i < gm.AllGameWeapons.Length; i++)
            {
                Weapon w = gm.AllGameWeapons[i];
                if (w == null || !gm.IsWeaponAllowedForTeam(i, team) || !GrenadeUtil.IsGrenadeWeapon(w)
                    || GrenadeUtil.GetKind(w) != kinds[k])
                    continue;
                if (wm != null && wm.HasWeapon(i))
                    continue;
                cheapest = Mathf.Min(cheapest, gm.GetBombModeWeaponPrice(i));
            }

            if (cheapest != int.MaxValue)
                reserve += Mathf.Max(0, cheapest);
        }

        return reserve;
    }

    /// <summary>
    /// Equips the most expensive primary in the inventory, skipping the switch when it is already
    /// current. On equal prices the first one found is kept; without GameManager every price is 0,
    /// so the first primary wins.
    /// </summary>
    static void ForceEquipBestPrimary(PlayerWeaponManager wm)
    {
        if (wm?.PlayerInventory == null)
            return;

        int bestId = -1;
        int bestPrice = -1;
        GameManager gm = GameManager.instance;
        for (int i = 0; i < wm.PlayerInventory.Count; i++)
        {
            PlayerWeapon pw = wm.PlayerInventory[i]?.GetComponent<PlayerWeapon>();
            if (pw == null || !IsPrimaryClass(pw.WeaponType1))
                continue;
            int price = gm != null ? gm.GetBombModeWeaponPrice(pw.WeaponID) : 0;
            if (price > bestPrice || bestId < 0)
            {
                bestPrice = price;
                bestId = pw.WeaponID;
            }
        }

        PlayerWeapon cur = wm.CurrentWeapon != null
            ? wm.CurrentWeapon.GetComponent<PlayerWeapon>() : null;
        if (bestId >= 0 && cur?.WeaponID != bestId)
            wm.EquipWeaponByID(bestId);
    }

    /// <summary>
    /// Full purchase transaction. After validation, money is charged unless in warmup or for a free
    /// weapon, the weapons it replaces are dropped (see DropReplacedBotShopWeapons), and the weapon
    /// is given. If dropping or giving fails, the charge is refunded. Returns true only when the
    /// weapon ends up owned.
    /// </summary>
    static bool TryBuyBotWeapon(ClientBotController bot, MultiplayerPlayer bpp, GameManager gm,
        PlayerWeaponManager wm, int weaponId, bool warmupLike)
    {
        if (bot == null || bpp == null || gm == null || wm == null || weaponId < 0)
            return false;
        if (wm.HasWeapon(weaponId))
            return false;
        if (!gm.IsWeaponAllowedForTeam(weaponId, bot.BotTeam))
            return false;
        if (gm.AllGameWeapons == null || weaponId >= gm.AllGameWeapons.Length
            || gm.AllGameWeapons[weaponId] == null
            || gm.AllGameWeapons[weaponId].FirstPersonPrefab == null
            || gm.AllGameWeapons[weaponId].FirstPersonPrefab.GetComponent<PlayerWeapon>() == null
            || (gm.NotAllowedWeapons != null && gm.NotAllowedWeapons.Contains(weaponId)))
        {
            Debug.LogError("[BombBot] Не удалось купить оружие " + weaponId + ": отсутствует корректный FirstPersonPrefab или оружие запрещено.");
            return false;
        }

        int price = gm.GetBombModeWeaponPrice(weaponId);
        if (!warmupLike)
        {
            if (price > 0 && BombBotSync.GetBotMoney(bpp) < price)
                return false;
            if (price > 0 && !BombBotSync.TrySpendBotMoney(bpp, price))
                return false;
        }

        WeaponClass weaponClass = gm.AllGameWeapons[weaponId].WeaponType;
        // Бот держит по одному оружию классов "главный" (rifle/sniper/shotgun/submachine) и
        // пистолет, поэтому классовая замена покрывает и exchange, и выброс прежнего стволa.
        if (!DropReplacedBotShopWeapons(bot, wm, weaponClass, weaponId))
        {
            if (!warmupLike && price > 0)
                BombBotSync.AddBotMoney(bpp, price);
            return false;
        }

        wm.GiveWeaponFull(weaponId);
        if (!wm.HasWeapon(weaponId))
        {
            if (!warmupLike && price > 0)
                BombBotSync.AddBotMoney(bpp, price);
            Debug.LogError("[BombBot] Покупка оружия " + weaponId + " не выдала его в инвентарь; деньги возвращены.");
            return false;
        }

        // The new weapon is equipped only for primary or pistol classes, and never while a weapon
        // action is in progress.
        if (!bot.IsBotWeaponActionInProgress
            && (IsPrimaryClass(weaponClass) || weaponClass == WeaponClass.Pistol))
            wm.EquipWeaponByID(weaponId);

        return true;
    }

    /// <summary>
    /// For a bot without a pistol, gives the standard team pistol for free.
    /// </summary>
    static void EnsureBotDefaultPistol(ClientBotController bot, GameManager gm, PlayerWeaponManager wm)
    {
        if (bot == null || gm == null || wm == null || wm.HasWeapon(WeaponClass.Pistol))
            return;

        int pistolId = gm.GetWeaponIDByClass(WeaponClass.Pistol);
        // When the class default is not allowed for the bot's team, the team-specific equivalent
        // is resolved before validation.
        if (pistolId >= 0 && !gm.IsWeaponAllowedForTeam(pistolId, bot.BotTeam))
            pistolId = gm.ResolveTeamWeaponId(pistolId, WeaponClass.Pistol, bot.BotTeam);

        if (pistolId < 0
            || !gm.IsWeaponAllowedForTeam(pistolId, bot.BotTeam)
            || gm.AllGameWeapons == null
            || pistolId >= gm.AllGameWeapons.Length
            || gm.AllGameWeapons[pistolId]?.FirstPersonPrefab == null
            || gm.AllGameWeapons[pistolId].FirstPersonPrefab.GetComponent<PlayerWeapon>() == null)
        {
            Debug.LogError("[BombBot] Не найден разрешённый стандартный пистолет для команды " + bot.BotTeam + ".");
            return;
        }

        wm.GiveWeaponFull(pistolId);
        if (!wm.HasWeapon(pistolId))
            Debug.LogError("[BombBot] Не удалось выдать стандартный пистолет " + pistolId + ".");
    }

    /// <summary>
    /// Выкидывает все купленное в магазин оружие класса <paramref name="purchasedClass"/>,
    /// кроме только что выданного <paramref name="purchasedWeaponId"/> (транзакционно для покупки).
    /// </summary>
    static bool DropReplacedBotShopWeapons(ClientBotController bot, PlayerWeaponManager wm,
        WeaponClass purchasedClass, int purchasedWeaponId)
    {
        if (bot == null || wm?.PlayerInventory == null)
            return false;

        // Бот хранит по одному оружию классов "главный" (rifle/sniper/shotgun/submachine) и
        // пистолет, поэтому при классовой замене магазинное оружие нужно выкинуть, иначе
        // остается двойной комплект и необходимость менять временные патроны/рестокать.
        List<PlayerWeapon> ownedPrimaries = new List<PlayerWeapon>();
        for (int i = 0; i < wm.PlayerInventory.Count; i++)
        {
            GameObject entry = wm.PlayerInventory[i];
            if (entry == null)
                continue;
            PlayerWeapon pw = entry.GetComponent<PlayerWeapon>();
            if (pw == null || pw.WeaponID == purchasedWeaponId)
                continue;
            bool replace;
            // Buying a primary-class weapon replaces owned weapons of any primary class; buying
            // any other class replaces only weapons of exactly that class. The newly bought id is
            // never included.
            if (IsPrimaryClass(purchasedClass))
                replace = IsPrimaryClass(pw.WeaponType1);
            else
                replace = pw.WeaponType1 == purchasedClass;
            if (replace)
                ownedPrimaries.Add(pw);
        }

        // Returns false at the first drop that cannot be sent, which makes TryBuyBotWeapon refund
        // the purchase.
        for (int i = 0; i < ownedPrimaries.Count; i++)
        {
            PlayerWeapon pw = ownedPrimaries[i];
            if (pw == null)
                continue;
            WeaponDropManager manager = WeaponDropManager.Instance;
            PlayerMovementController pmc = bot.Movement;
            if (manager == null || pmc == null
                || !manager.SendDropPayload(pw.WeaponID, pw.WeaponType1, pw.Ammoleft, pw.Clips,
                    pw.CurrentWeaponSkinID, pmc, BombBotSync.GetBotUserId(bot.BotPlayerId)))
            {
                Debug.LogWarning("[BombBot] Не удалось выбросить заменяемое оружие " + pw.WeaponID + "; покупка отменена.");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Publishes shopPrimary, shopPistol and shopGrenades custom properties. The first primary and
    /// first pistol in inventory order are reported, and a missing one is published as null.
    /// </summary>
    public static void PublishBotShopLoadout(ClientBotController bot, MultiplayerPlayer bpp)
    {
        if (!MultiplayerNetwork.isMasterClient || bot == null || bpp == null)
            return;

        PlayerWeaponManager wm = bot.WeaponManager;
        if (wm == null)
            return;

        int primaryId = -1;
        int pistolId = -1;
        if (wm.PlayerInventory != null)
        {
            for (int i = 0; i < wm.PlayerInventory.Count; i++)
            {
                GameObject go = wm.PlayerInventory[i];
                PlayerWeapon pw = go != null ? go.GetComponent<PlayerWeapon>() : null;
                if (pw == null)
                    continue;
                if (primaryId < 0 && IsPrimaryClass(pw.WeaponType1))
                    primaryId = pw.WeaponID;
                if (pistolId < 0 && pw.WeaponType1 == WeaponClass.Pistol)
                    pistolId = pw.WeaponID;
            }
        }

        Hashtable ht = new Hashtable();
        ht["shopPrimary"] = primaryId >= 0 ? (object)primaryId : null;
        ht["shopPistol"] = pistolId >= 0 ? (object)pistolId : null;
        ht["shopGrenades"] = GetBotGrenadeWeaponIds(wm);
        bpp.SetCustomProperties(ht);
    }

    static int[] GetBotGrenadeWeaponIds(PlayerWeaponManager wm)
    {
        List<int> ids = new List<int>();
        if (wm != null)
        {
            List<PlayerWeapon> grenades = wm.GetOwnedGrenadeWeapons();
            for (int i = 0; i < grenades.Count; i++)
            {
                PlayerWeapon w = grenades[i];
                if (w != null)
                    ids.Add(w.WeaponID);
            }
        }

        ids.Sort();
        return ids.ToArray();
    }

    /// <summary>
    /// Owning any primary counts as a combat loadout; pistols and grenades do not.
    /// </summary>
    static bool HasCombatLoadout(ClientBotController bot)
    {
        PlayerWeaponManager wm = bot != null ? bot.WeaponManager : null;
        if (wm == null)
            return false;
        return HasPrimaryWeapon(wm);
    }

    /// <summary>
    /// Primary classes are rifle, sniper, shotgun, submachine and light machine; pistol is kept
    /// separate.
    /// </summary>
    static bool IsPrimaryClass(WeaponClass c)
    {
        return c == WeaponClass.Rifle || c == WeaponClass.Sniper || c == WeaponClass.Shotgun
            || c == WeaponClass.SubMachine || c == WeaponClass.LightMachine;
    }

    static bool HasPrimaryWeapon(PlayerWeaponManager wm)
    {
        if (wm?.PlayerInventory == null)
            return false;
        for (int i = 0; i < wm.PlayerInventory.Count; i++)
        {
            PlayerWeapon pw = wm.PlayerInventory[i]?.GetComponent<PlayerWeapon>();
            if (pw != null && IsPrimaryClass(pw.WeaponType1))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Per-bot state below is keyed by BotPlayerId and cleared together in ResetBrain. This one
    /// holds the time at which a cached move goal may be re-picked.
    /// </summary>
    static readonly Dictionary<int, float> _repathAt = new Dictionary<int, float>();
    /// <summary>
    /// Seconds of plant hold accumulated while the carrier stands on a site.
    /// </summary>
    static readonly Dictionary<int, float> _plantHold = new Dictionary<int, float>();
    static readonly Dictionary<int, float> _defuseHold = new Dictionary<int, float>();
    /// <summary>
    /// Cached navigation goal per bot, written by the goal pickers and read through
    /// TryGetCachedMoveGoal.
    /// </summary>
    static readonly Dictionary<int, Vector3> _rushGoals = new Dictionary<int, Vector3>();
    /// <summary>
    /// Routed alternate goal that WalkNav keeps walking to until arrival.
    /// </summary>
    static readonly Dictionary<int, Vector3> _stuckAltGoals = new Dictionary<int, Vector3>();
    static readonly Dictionary<int, bool> _boughtThisWindow = new Dictionary<int, bool>();
    /// <summary>
    /// Last sampled position used by TrackMovement.
    /// </summary>
    static readonly Dictionary<int, Vector3> _moveSamplePos = new Dictionary<int, Vector3>();
    static readonly Dictionary<int, float> _moveSampleAt = new Dictionary<int, float>();
    /// <summary>
    /// Consecutive stationary samples; NotifyBotStuck fires at MoveStuckTicksBeforeRepath.
    /// </summary>
    static readonly Dictionary<int, int> _moveStuckTicks = new Dictionary<int, int>();
    static readonly Dictionary<int, int> _altGoalIndex = new Dictionary<int, int>();
    /// <summary>
    /// Time of the last accepted stuck notification, for the 1 s limit.
    /// </summary>
    static readonly Dictionary<int, float> _stuckNotifyAt = new Dictionary<int, float>();
    static readonly Dictionary<int, int> _roundPlan = new Dictionary<int, int>();      // per-round strategy (sticky until next round)
    /// <summary>
    /// Carrier plant goal, its site letter and its next refresh time, maintained by
    /// TryGetCarrierPlantGoal.
    /// </summary>
    static readonly Dictionary<int, Vector3> _carrierPlantGoals = new Dictionary<int, Vector3>();
    static readonly Dictionary<int, char> _carrierPlantSites = new Dictionary<int, char>();
    static readonly Dictionary<int, float> _carrierGoalRefreshAt = new Dictionary<int, float>();
    /// <summary>
    /// Scratch buffer refilled on every TryGetCarrierEscortGoal call; it caps the live red bots
    /// that can be ranked at 32.
    /// </summary>
    static readonly int[] _liveRedRoles = new int[32];
    static readonly Dictionary<int, float> _lastAutoBuyAt = new Dictionary<int, float>();
    static readonly Dictionary<int, float> _lastActionAt = new Dictionary<int, float>();
    static readonly Dictionary<int, float> _nextLootScanAt = new Dictionary<int, float>();
    /// <summary>
    /// Round for which plans were last assigned; -1 ensures the first round seen triggers
    /// assignment.
    /// </summary>
    static int _lastPlanRound = -1;
    /// <summary>
    /// Defuse cue state set by OnDefuseStarted and read by TryGetDefuseCueGoal.
    /// </summary>
    static int _defuseResponderOne = int.MinValue;
    static int _defuseResponderTwo = int.MinValue;
    static Vector3 _defuseCuePosition;
    static float _defuseCueExpiresAt;
    static string _defuseCueActorUid;
    /// <summary>
    /// Bot controller array reused for 0.4 s, and the time it was last fetched.
    /// </summary>
    static ClientBotController[] _botCtrlCache;
    static float _botCtrlCacheAt;
}
