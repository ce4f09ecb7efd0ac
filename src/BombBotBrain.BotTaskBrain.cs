/*
 * Wraps walk, combat and hold intents into prioritised TaskOutput values and lets MergeTasks pick
 * one intent from the objective, combat and navigation candidates. A squad snapshot in static
 * fields records whether the bomb is planted, where it is, and which blue bot should defuse it.
 * All callers share this snapshot, which is reused for 0.12 seconds of unscaled time.
 * InvalidateSquadCache forces the next GetBombSquadSnapshot call to recompute it.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

/// <summary>
/// Иерархия задач поведения бота:
/// Objective (бомба / патрул) → Combat → Navigation → Movement.
/// </summary>
public static class BotTaskBrain
{
    /// <summary>
    /// Last computed snapshot, returned unchanged while the cache is still fresh.
    /// </summary>
    private static SquadSnapshot _squad;
    /// <summary>
    /// Negative infinity makes the first call, and any call after InvalidateSquadCache, recompute.
    /// </summary>
    private static float _squadCacheAt = float.NegativeInfinity;

    /// <summary>
    /// A single task's proposal. The default value has active false, so Inactive means no proposal,
    /// and in MergeTasks a lower priority number wins.
    /// </summary>
    public struct TaskOutput
    {
        public bool active;
        public int priority;
        /// <summary>
        /// On an active objective, MergeTasks returns the objective intent and lets combat through
        /// only as self-defense.
        /// </summary>
        public bool blocksCombat;
        /// <summary>
        /// On a combat-blocking objective this also rules out the self-defense override.
        /// </summary>
        public bool blocksNavigation;
        public ClientBotController.BotMoveIntent intent;

        public static TaskOutput Inactive => default(TaskOutput);

        public static TaskOutput FromIntent(ClientBotController.BotMoveIntent intent, int priority,
            bool blocksCombat = false, bool blocksNavigation = false)
        {
            return new TaskOutput
            {
                active = true,
                priority = priority,
                blocksCombat = blocksCombat,
                blocksNavigation = blocksNavigation,
                intent = intent
            };
        }
    }

    public struct SquadSnapshot
    {
        /// <summary>
        /// Stays 0 when the bomb is not planted or has no position, and is int.MinValue when no bot
        /// qualified.
        /// </summary>
        public int defuserBotId;
        public Vector3 bombCore;
        public bool bombPlanted;
    }

    public static void InvalidateSquadCache()
    {
        _squadCacheAt = float.NegativeInfinity;
    }

    public static SquadSnapshot GetBombSquadSnapshot(BombManager bm)
    {
        // For example, calls at 10.00 and 10.10 share one result, and a call at 10.13 recomputes.
        if (Time.unscaledTime - _squadCacheAt < 0.12f)
            return _squad;

        _squadCacheAt = Time.unscaledTime;
        // Reset first so that every early return yields bombPlanted false or an empty core.
        _squad = default(SquadSnapshot);

        var gm = GameManager.instance;
        if (gm == null || bm == null || !gm.IsBombPlanted)
            return _squad;

        _squad.bombPlanted = true;
        _squad.bombCore = bm.GetBombPositionOrZero();
        // A position within 0.1 units of the origin counts as missing. If the fallback is also
        // missing, the snapshot returns with bombPlanted true and defuserBotId 0.
        if (_squad.bombCore.sqrMagnitude < 0.01f)
            _squad.bombCore = bm.LastPlantedWorldPos;
        if (_squad.bombCore.sqrMagnitude < 0.01f)
            return _squad;

        int bestId = int.MinValue;
        int activeDefuserId = bm.ActiveBotDefuserId;
        bool activeDefuserValid = false;
        float bestDistance = float.MaxValue;

        // Only living blue bots with a resolvable approach point count, and distance is measured
        // to that approach point, not to the bomb.
        foreach (ClientBotController bot in BombBotBrain.GetBotControllersCachedPublic())
        {
            if (bot == null || bot.BotTeam != MultiplayerTeams.Team.blue)
                continue;

            var stats = bot.GetComponent<PlayerStats>();
            if (stats == null || !stats.isAlive || stats.PlayerHealth <= 0)
                continue;

            int slot = BotNavSync.SlotFromBotId(bot.BotPlayerId);
            if (!BmBotNavRoute.TryGetBombApproachPoint(_squad.bombCore, bot.BotPlayerId, slot,
                    bot.transform.position, out Vector3 approach))
                continue;

            float distance = Vector3.Distance(bot.transform.position, approach);
            int botId = bot.BotPlayerId;
            if (botId == activeDefuserId)
                activeDefuserValid = true;

            // Ties go to the lower id, so the result does not depend on iteration order.
            if (distance < bestDistance || (Mathf.Approximately(distance, bestDistance) && botId < bestId))
            {
                bestDistance = distance;
                bestId = botId;
            }
        }

        // An assigned defuser that failed the filters has its defuse cancelled and is replaced by
        // the nearest bot. A valid assigned defuser keeps the job even when another bot is closer.
        if (activeDefuserId != int.MinValue && !activeDefuserValid)
            bm.CancelBotDefuse(activeDefuserId, BombBotSync.GetBotUserId(activeDefuserId));

        _squad.defuserBotId = activeDefuserValid ? activeDefuserId : bestId;
        return _squad;
    }

    /// <summary>
    /// Returns false only when all three inputs are inactive. Example: with objective 30 and combat
    /// 40, combat wins because 40 &lt;= 45. With combat at 50, navigation wins if it is active, and
    /// otherwise the objective.
    /// </summary>
    public static bool MergeTasks(TaskOutput objective, TaskOutput combat, TaskOutput navigation,
        out ClientBotController.BotMoveIntent intent)
    {
        intent = default(ClientBotController.BotMoveIntent);

        if (objective.active && objective.blocksCombat)
        {
            if (combat.active && !objective.blocksNavigation && IsSelfDefenseCombat(combat, objective))
            {
                intent = combat.intent;
                return true;
            }
            intent = objective.intent;
            return true;
        }

        // An objective at priority 20 or lower can only be overridden by a combat task with a
        // strictly lower number.
        if (objective.active && objective.priority <= 20)
        {
            if (combat.active && combat.priority < objective.priority)
            {
                intent = combat.intent;
                return true;
            }
            intent = objective.intent;
            return true;
        }

        // Combat may be up to 15 priority points worse than the objective and still win.
        if (combat.active && (!objective.active || combat.priority <= objective.priority + 15))
        {
            intent = combat.intent;
            return true;
        }

        if (navigation.active)
        {
            intent = navigation.intent;
            return true;
        }

        if (objective.active)
        {
            intent = objective.intent;
            return true;
        }

        if (combat.active)
        {
            intent = combat.intent;
            return true;
        }

        return false;
    }

    private static bool IsSelfDefenseCombat(TaskOutput combat, TaskOutput objective)
    {
        // Self-defense needs an engage target, and then applies when the objective halts movement
        // or combat priority is 5 or lower.
        if (!combat.active || combat.intent.engageTarget == null)
            return false;
        if (objective.intent.haltMovement)
            return true;
        return combat.priority <= 5;
    }

    /// <summary>
    /// In bomb mode the goal is routed through TryWalkNavPublic, and otherwise through the bot's
    /// own goal resolution. The task is inactive when no goal resolves, and walk tasks never block
    /// navigation.
    /// </summary>
    public static TaskOutput BuildWalkTask(ClientBotController bot, int slot, Vector3 goal, float speed,
        int priority, bool blocksCombat = false)
    {
        if (bot == null)
            return TaskOutput.Inactive;

        if (GameManager.instance != null && GameManager.instance.IsBombGameModeActive())
        {
            if (!BombBotBrain.TryWalkNavPublic(bot, slot, goal, speed, out ClientBotController.BotMoveIntent walk))
                return TaskOutput.Inactive;
            return TaskOutput.FromIntent(walk, priority, blocksCombat, false);
        }

        if (bot.TryResolveNavMoveGoal(goal, slot, out Vector3 resolved))
            return TaskOutput.FromIntent(ClientBotController.BotMoveIntent.Walk(resolved, speed), priority, blocksCombat, false);

        return TaskOutput.Inactive;
    }

    public static TaskOutput BuildCombatTask(ClientBotController bot, Transform enemy, int priority, float maxRange = 78f)
    {
        if (bot == null || enemy == null)
            return TaskOutput.Inactive;
        // A negative range disables the task. The comparison uses squared distances, so the
        // default range of 78 means 6084.
        if (maxRange < 0f || (enemy.position - bot.transform.position).sqrMagnitude > maxRange * maxRange)
            return TaskOutput.Inactive;
        return TaskOutput.FromIntent(ClientBotController.BotMoveIntent.Combat(enemy), priority, false, false);
    }

    /// <summary>
    /// With the defaults, a hold objective blocks navigation, so MergeTasks never lets combat
    /// override it.
    /// </summary>
    public static TaskOutput BuildHoldTask(int priority, bool blocksCombat = true, bool blocksNavigation = true)
    {
        return TaskOutput.FromIntent(ClientBotController.BotMoveIntent.Hold(), priority, blocksCombat, blocksNavigation);
    }
}
