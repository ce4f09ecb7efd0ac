/*
 * Decides each tick where a team-deathmatch bot should walk and whether to fight, writing its
 * memory back into a caller-owned TdmContext passed by reference. TryTick evaluates an objective
 * walk, a combat task and a navigation walk, then BotTaskBrain.MergeTasks combines them into one
 * move intent. Navigation returns inactive whenever combat is active. Static per-bot dictionaries
 * throttle stuck reactions and count alternate goals.
 */
using UnityEngine;

public static class TdmBotBrain
{

    /// <summary>
    /// Per-bot state the caller keeps across ticks; the evaluators update aggro time, last
    /// sighting, line-of-sight flag, patrol point and the return objective in place.
    /// </summary>
    public struct TdmContext
    {
        public ClientBotController bot;
        public Transform chaseTarget;
        public Transform allyFollow;
        public Vector3 patrolPoint;
        public Vector3? returnObjective;
        public Vector3 lastSeenEnemyPos;
        public float aggroUntil;
        public float reloadRetreatUntil;
        public float spawnWarmupUntil;
        public bool engageHasLos;
    }

    /// <summary>
    /// Reacts to a stuck bot at most once per second per bot id: forces its patrol route to the
    /// next point, raises its alternate goal count (the first call sets 1) and forces a repath.
    /// </summary>
    public static void NotifyBotStuck(ClientBotController bot)
    {
        if (bot == null) return;

        int botId = bot.BotPlayerId;
        float now = Time.time;
        if (_stuckNotifyAt.TryGetValue(botId, out float prev) && now - prev < 1.0f)
            return;

        _stuckNotifyAt[botId] = now;
        int slot = BotNavSync.SlotFromBotId(botId);
        BotPatrolRoute.ForceAdvanceAndGetNext(bot.BotTeam, botId, slot, bot.transform.position, out _);
        _altGoalIndex[botId] = _altGoalIndex.TryGetValue(botId, out int alt) ? alt + 1 : 1;
        bot.ForceNavRepath(true);
    }

    public static bool TryTick(ref TdmContext ctx, out ClientBotController.BotMoveIntent intent)
    {
        intent = default;
        if (ctx.bot == null) return false;

        // Combat is evaluated before navigation because navigation is suppressed whenever the
        // combat task is active.
        BotTaskBrain.TaskOutput objective = EvaluateObjective(ref ctx);
        BotTaskBrain.TaskOutput combat = EvaluateCombat(ref ctx);
        BotTaskBrain.TaskOutput nav = EvaluateNavigation(ref ctx, combat);
        return BotTaskBrain.MergeTasks(objective, combat, nav, out intent);
    }

    private static BotTaskBrain.TaskOutput EvaluateObjective(ref TdmContext ctx)
    {
        if (ctx.returnObjective.HasValue)
        {
            // The return objective is followed only while the direct path to it is clear; once
            // blocked it is cleared from the context.
            if (!ctx.bot.IsDirectPathClearPublic(ctx.bot.transform.position, ctx.returnObjective.Value, 0.45f))
                ctx.returnObjective = null;
            else
            {
                int slot = BotNavSync.SlotFromBotId(ctx.bot.BotPlayerId);
                return BotTaskBrain.BuildWalkTask(ctx.bot, slot, ctx.returnObjective.Value, 1.8f, 20, false);
            }
        }
        return BotTaskBrain.TaskOutput.Inactive;
    }

    private static BotTaskBrain.TaskOutput EvaluateCombat(ref TdmContext ctx)
    {
        // During a reload retreat with a target, combat stays inactive, leaving movement to
        // navigation.
        if (Time.time < ctx.reloadRetreatUntil && ctx.chaseTarget != null)
            return BotTaskBrain.TaskOutput.Inactive;

        if (ctx.chaseTarget != null && ctx.bot.IsLiveTransformPublic(ctx.chaseTarget))
        {
            Vector3 toEnemy = ctx.chaseTarget.position - ctx.bot.transform.position;
            bool seesEnemy = ctx.bot.BotSeesTargetPublic(ctx.bot.GetEyePositionPublic(), ctx.chaseTarget);
            // Each sighting refreshes the last known position and extends aggro to 15 seconds from
            // now.
            if (seesEnemy)
            {
                ctx.lastSeenEnemyPos = ctx.chaseTarget.position;
                ctx.aggroUntil = Time.time + 15f;
                ctx.engageHasLos = true;
            }
            // Combat needs both sight and range: the squared distance must be at most 6084, i.e.
            // 78 units.
            if (seesEnemy && toEnemy.sqrMagnitude <= 78f * 78f)
                return BotTaskBrain.BuildCombatTask(ctx.bot, ctx.chaseTarget, 20, 78f);
        }
        return BotTaskBrain.TaskOutput.Inactive;
    }

    private static BotTaskBrain.TaskOutput EvaluateNavigation(ref TdmContext ctx, BotTaskBrain.TaskOutput combat)
    {
        if (combat.active)
            return BotTaskBrain.TaskOutput.Inactive;

        int slot = BotNavSync.SlotFromBotId(ctx.bot.BotPlayerId);
        Vector3 goal;
        float stopDist;
        Vector3 wp = ctx.bot.transform.position;

        // Branches run in priority order: spawn warm-up patrol point, live target, recent aggro,
        // ally following, then patrol route.
        if (Time.time < ctx.spawnWarmupUntil)
        {
            goal = ctx.patrolPoint;
            stopDist = 1.4f;
        }
        else if (ctx.chaseTarget != null && ctx.bot.IsLiveTransformPublic(ctx.chaseTarget))
        {
            Vector3 toEnemy = ctx.chaseTarget.position - wp;
            bool seesEnemy = ctx.bot.BotSeesTargetPublic(ctx.bot.GetEyePositionPublic(), ctx.chaseTarget);
            if (seesEnemy)
            {
                ctx.lastSeenEnemyPos = ctx.chaseTarget.position;
                ctx.aggroUntil = Time.time + 15f;
                ctx.engageHasLos = true;
            }
            float engageMaxAggro = 137.7f;
            // With an ally to follow and the enemy beyond 137.7 units, the bot stays with the ally
            // instead of chasing.
            if (ctx.allyFollow != null && toEnemy.sqrMagnitude > engageMaxAggro * engageMaxAggro)
            {
                goal = ctx.bot.ComputeAllyFollowGoalPublic(ctx.allyFollow, out stopDist);
            }
            else
            {
                // An unseen target is chased to the last sighting, whatever value the context
                // already holds.
                goal = seesEnemy
                    ? ctx.chaseTarget.position
                    : ctx.lastSeenEnemyPos;
                stopDist = 2.2f;
            }
        }
        else if (Time.time < ctx.aggroUntil)
        {
            goal = ctx.lastSeenEnemyPos;
            stopDist = 2.2f;
        }
        else if (ctx.allyFollow != null)
        {
            goal = ctx.bot.ComputeAllyFollowGoalPublic(ctx.allyFollow, out stopDist);
        }
        else
        {
            // A route point within 0.1 units of the origin (squared length 0.01 or less) is
            // treated as missing.
            if (BotPatrolRoute.TryGetNextPoint(ctx.bot.BotTeam, ctx.bot.BotPlayerId, slot, wp, out Vector3 route) && route.sqrMagnitude > 0.01f)
            {
                ctx.patrolPoint = route;
            }
            else if (BmBotNavRoute.IsNearOwnSpawn(wp, ctx.bot.BotTeam, slot, 16f))
            {
                Vector3 enemySpawn;
                Vector3 exitWp;
                if (BmBotNavRoute.TryGetEnemySpawnPoint(ctx.bot.BotTeam, slot, out enemySpawn)
                    && BmBotNavRoute.TryGetSpawnExitWaypointForBot(ctx.bot.BotTeam, ctx.bot.BotPlayerId, slot, wp, enemySpawn, out exitWp))
                {
                    ctx.patrolPoint = exitWp;
                }
            }
            goal = ctx.patrolPoint;
            stopDist = 1.2f;
        }

        return BotTaskBrain.BuildWalkTask(ctx.bot, slot, goal, stopDist, 45, false);
    }

    /// <summary>
    /// Keyed by bot id; entries are added or overwritten but never removed in this class.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> _stuckNotifyAt =
        new System.Collections.Generic.Dictionary<int, float>();
    /// <summary>
    /// Count of stuck events per bot id, starting at 1.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, int> _altGoalIndex =
        new System.Collections.Generic.Dictionary<int, int>();

    public static float RepathIntervalSec
    {
        get { return 0.2f; }
    }

}
