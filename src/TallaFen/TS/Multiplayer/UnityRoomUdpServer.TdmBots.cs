/*
 * Runs the server-side bots of team deathmatch and bomb-mode rooms once per tick. TickTdmBots
 * walks every room that enables server bots and first calls EnsureServerBots. That call matches
 * the roster to the requested count and the team balance, then hands grenades out through
 * ConfigureServerBotGrenades, the quota helpers and BroadcastBotGrenadeLoadout. Each live bot then
 * steps through respawn, bomb-phase freeze, stall watchdogs, blindness, target choice, bomb
 * objectives, following, aiming, firing, grenades, crouching and navigation. Bot state lives on
 * each ServerBot and on room fields such as the Bm* phase values and the grenade slot masks. Each
 * bot's transform is broadcast at most every 0.05 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Holds the bot count last broadcast for each room. The weak table lets an entry go away
        /// with its Room, and StrongBox lets the stored int be changed in place without replacing
        /// the entry.
        /// </summary>
        private readonly ConditionalWeakTable<Room, StrongBox<int>> _sentBotCounts =
            new ConditionalWeakTable<Room, StrongBox<int>>();

        /// <summary>
        /// One tick for all rooms. CachePlayerPrefabNames runs before EnsureServerBots, which
        /// returns early while room.PlayerPrefabNames is empty. A bot's branches end in continue,
        /// so the first state that matches (idle, dead, frozen or blinded) decides all it does this
        /// tick.
        /// </summary>
        private void TickTdmBots()
        {
            foreach (Room room in _rooms.Values)
            {
                // Only rooms whose gm is TDM or BM and that set serverBots get bots.
                if (!IsTdmServerBotRoom(room))
                {
                    continue;
                }

                CachePlayerPrefabNames(room);
                EnsureServerBots(room);
                // In a non-bomb room all three phase flags are false. A bomb room is only "acting"
                // in the active phase, and not while an admin freeze holds or after the match has
                // ended.
                bool isBombMode = IsBombMode(room);
                bool bombServerAction = isBombMode &&
                    !room.BmAdminFreeze &&
                    !room.BmEnded &&
                    string.Equals(room.BmPhase, "active", StringComparison.OrdinalIgnoreCase);
                bool bombRoundEnd = isBombMode &&
                    string.Equals(room.BmPhase, "round_end", StringComparison.OrdinalIgnoreCase);
                bool bombFreeze = isBombMode &&
                    (string.Equals(room.BmPhase, "freeze", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(room.BmPhase, "warmup", StringComparison.OrdinalIgnoreCase));

                // A carrier is given out only when no one holds the bomb and it is neither lying
                // on the ground nor planted.
                if (bombServerAction && string.IsNullOrEmpty(room.BombCarrier) && !room.BombOnGround && !room.BombPlanted)
                {
                    AssignBombModeCarrier(room);
                }

                foreach (ServerBot bot in room.Bots.Values)
                {
                    // A bot with no spawned root object has nothing to move or broadcast.
                    if (bot.Root == null)
                    {
                        continue;
                    }

                    // With no active human and no active or freeze bomb phase, bots park at spawn.
                    // A TDM room reaches this branch only through HasActiveTdmPlayer. A dead bot's
                    // death view is still cleared once its timer expires, but it is not respawned
                    // here.
                    if (!bombServerAction && !bombFreeze && !HasActiveTdmPlayer(room))
                    {
                        if (bot.DeathViewId != 0 && Time.unscaledTime >= bot.RespawnAt)
                        {
                            DestroyServerBotDeathView(room, bot);
                        }

                        // ResetPath is called only when a path exists. Stopping the agent
                        // afterwards keeps it from drifting on velocity it still has.
                        if (bot.Agent != null && bot.Agent.isOnNavMesh && bot.Agent.hasPath)
                        {
                            bot.Agent.ResetPath();
                        }
                        if (bot.Agent != null && bot.Agent.isOnNavMesh)
                        {
                            bot.Agent.isStopped = true;
                        }

                        // Clearing the targets and aim timer means no stale engagement resumes
                        // once a human becomes active.
                        bot.TargetId = 0;
                        bot.FireTargetId = 0;
                        bot.AimReadyAt = 0f;
                        bot.HasDestination = false;
                        bot.IdleAtSpawn = true;
                        continue;
                    }

                    bot.IdleAtSpawn = false;

                    // A plant in progress is cancelled whenever the round is not active, so a
                    // later active phase starts its 3.2 second timer from zero.
                    if (!bombServerAction)
                    {
                        bot.BombPlanting = false;
                    }

                    if (bot.Agent != null && bot.Agent.isOnNavMesh)
                    {
                        bot.Agent.isStopped = false;
                    }

                    // A positive RespawnAt marks a dead bot. It takes no other action and gets no
                    // transform broadcast until its timer has run out.
                    if (bot.RespawnAt > 0f)
                    {
                        if (Time.unscaledTime >= bot.RespawnAt)
                        {
                            DestroyServerBotDeathView(room, bot);
                            // IsBombMode is checked again here rather than reusing the flags. A
                            // TDM bot always respawns, and a bomb-mode bot respawns only in freeze
                            // or warmup.
                            if (!IsBombMode(room) ||
                                string.Equals(room.BmPhase, "freeze", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(room.BmPhase, "warmup", StringComparison.OrdinalIgnoreCase))
                            {
                                RespawnServerBot(room, bot);
                            }
                            else
                            {
                                // Bots remain dead until the next round/warmup respawn.
                                bot.RespawnAt = float.PositiveInfinity;
                            }
                        }
                        // Dead bots skip all AI, including the transform broadcast at the end of
                        // the loop.
                        continue;
                    }

                    // Round end is left out on purpose, so bots still move and aim during
                    // round_end; firing and grenades are blocked further down. This branch covers
                    // freeze, warmup, admin freeze and ended matches.
                    if (isBombMode && !bombServerAction && !bombRoundEnd)
                    {
                        // Outside the active phase: stay put, no AI or shooting.
                        if (bot.Agent != null && bot.Agent.isOnNavMesh)
                        {
                            if (bot.Agent.hasPath)
                            {
                                bot.Agent.ResetPath();
                            }
                            bot.Agent.isStopped = true;
                        }

                        bot.TargetId = 0;
                        bot.FireTargetId = 0;
                        bot.AimReadyAt = 0f;
                        bot.HasDestination = false;
                        bot.BombObjectiveType = 0;
                        bot.HasBombObjective = false;
                        bot.NextBombObjectiveRefreshAt = 0f;
                        // The hitbox goes back to standing size so a crouch from the last round
                        // does not carry into the frozen phase.
                        bot.Crouching = false;
                        if (bot.Hitbox != null)
                        {
                            bot.Hitbox.enabled = true;
                            bot.Hitbox.height = bot.HitboxStandingHeight;
                            bot.Hitbox.center = bot.HitboxStandingCenter;
                        }

                        // A 0.05 second interval caps each bot at 20 transform broadcasts per
                        // second.
                        if (Time.time >= bot.NextSerializeAt)
                        {
                            bot.NextSerializeAt = Time.time + 0.05f;
                            BroadcastBotTransform(room, bot);
                        }
                        continue;
                    }

                    if (bot.Agent != null && bot.Agent.isOnNavMesh)
                    {
                        bot.Agent.isStopped = false;
                    }

                    // A path still pending 2.5 seconds after the destination was set counts as
                    // stuck. Setting NextDestinationAt to zero lets the navigation step below
                    // choose a new goal on this same tick.
                    if (bot.Agent != null && bot.Agent.isOnNavMesh &&
                        bot.Agent.pathPending &&
                        bot.DestinationSetAt > 0f &&
                        Time.time - bot.DestinationSetAt > 2.5f)
                    {
                        Debug.LogWarning(
                            "[UnityRoomServer] Resetting stalled path for bot '" + bot.Nickname +
                            "': destination=" + bot.Destination +
                            ", position=" + bot.Root.transform.position + ".");
                        bot.Agent.ResetPath();
                        bot.HasDestination = false;
                        bot.DestinationSetAt = 0f;
                        bot.NextDestinationAt = 0f;
                    }

                    // This progress watchdog runs only while the bot is more than 1 unit beyond
                    // its stopping distance. Moving at least 0.3 units (0.09 squared) resets the
                    // clock. For example, a bot that shifts only 0.2 units over 3 seconds is
                    // repathed.
                    if (bot.Agent != null && bot.Agent.isOnNavMesh && bot.HasDestination &&
                        !bot.Agent.pathPending && bot.Agent.remainingDistance > bot.Agent.stoppingDistance + 1f)
                    {
                        Vector3 position = bot.Agent.nextPosition;
                        if ((position - bot.LastProgressPosition).sqrMagnitude >= 0.09f)
                        {
                            bot.LastProgressPosition = position;
                            bot.LastProgressAt = Time.time;
                        }
                        else if (Time.time - bot.LastProgressAt >= 3f)
                        {
                            Debug.LogWarning(
                                "[UnityRoomServer] Repathing stalled bot '" + bot.Nickname +
                                "': destination=" + bot.Destination +
                                ", position=" + bot.Root.transform.position +
                                ", remaining=" + bot.Agent.remainingDistance.ToString("F1") + ".");
                            bot.Agent.ResetPath();
                            bot.HasDestination = false;
                            bot.DestinationSetAt = 0f;
                            // NextDestinationAt = Time.time makes the bot eligible for a new
                            // destination immediately instead of after the usual delay.
                            bot.NextDestinationAt = Time.time;
                            bot.LastProgressPosition = position;
                            bot.LastProgressAt = Time.time;
                        }
                    }

                    // While BlindUntil is in the future the bot stands still and drops its
                    // targets, but its transform is still broadcast so clients see it stop.
                    if (Time.time < bot.BlindUntil)
                    {
                        if (bot.Agent != null && bot.Agent.isOnNavMesh)
                        {
                            if (bot.Agent.hasPath)
                            {
                                bot.Agent.ResetPath();
                            }
                            bot.Agent.isStopped = true;
                        }

                        bot.TargetId = 0;
                        bot.FireTargetId = 0;
                        bot.AimReadyAt = 0f;
                        if (Time.time >= bot.NextSerializeAt)
                        {
                            bot.NextSerializeAt = Time.time + 0.05f;
                            BroadcastBotTransform(room, bot);
                        }
                        continue;
                    }

                    // Both a human and a bot enemy are looked up, and the human is dropped when
                    // the bot is closer. For example, an enemy bot 10 units away beats a human 12
                    // units away, so targetBot wins and target becomes null.
                    Player target = FindBotTarget(room, bot);
                    ServerBot targetBot = FindBotTargetBot(room, bot);
                    if (target != null && targetBot != null &&
                        (targetBot.Root.transform.position - bot.Root.transform.position).sqrMagnitude <
                        (target.Position - bot.Root.transform.position).sqrMagnitude)
                    {
                        target = null;
                    }

                    // In the active bomb phase an enemy more than 18 units away is ignored, so
                    // objectives win over distant fights. The distance is measured to whichever
                    // target survived the check above.
                    if (bombServerAction)
                    {
                        float enemyDistance =
                            target != null ? Vector3.Distance(bot.Root.transform.position, target.Position) :
                            targetBot != null ? Vector3.Distance(bot.Root.transform.position, targetBot.Root.transform.position) :
                            float.MaxValue;
                        if (enemyDistance > 18f)
                        {
                            target = null;
                            targetBot = null;
                        }
                    }

                    // chaseGoal is Vector3.zero when there is no enemy. rotationTarget is captured
                    // before any objective override, so a bot walking to an objective still turns
                    // toward a nearby enemy.
                    Vector3 chaseGoal = target != null
                        ? target.Position
                        : targetBot != null
                            ? targetBot.Root.transform.position
                            : Vector3.zero;
                    Vector3 rotationTarget = chaseGoal;
                    bool bombObjectiveActive = false;
                    Vector3 bombObjectiveGoal = Vector3.zero;
                    if (bombServerAction)
                    {
                        // 1: carrier heads to a plant site, 2: pick up the dropped bomb,
                        // 3: red escorts to a plant site, 4: defuse, 5: blue holds a tactical point.
                        int objectiveType = 0;
                        // Any team other than "red" is treated as the blue side. A red bot that
                        // does not carry the bomb after it is planted gets objective 0, which
                        // means no objective.
                        if (bot.Team == "red")
                        {
                            if (string.Equals(room.BombCarrier, bot.UserId, StringComparison.Ordinal))
                            {
                                objectiveType = 1;
                            }
                            else if (room.BombOnGround && string.IsNullOrEmpty(room.BombCarrier))
                            {
                                objectiveType = 2;
                            }
                            else if (!room.BombPlanted)
                            {
                                objectiveType = 3;
                            }
                        }
                        else if (room.BombPlanted)
                        {
                            objectiveType = 4;
                        }
                        else
                        {
                            objectiveType = 5;
                        }

                        // The objective is recomputed when its type changes or every 0.5 seconds.
                        // Type 0 matches no case, so it leaves HasBombObjective false.
                        if (objectiveType != bot.BombObjectiveType || Time.time >= bot.NextBombObjectiveRefreshAt)
                        {
                            bot.BombObjectiveType = objectiveType;
                            bot.HasBombObjective = false;
                            switch (objectiveType)
                            {
                                case 1:
                                case 3:
                                    // Plant goals for types 1 and 3 come from BmBotNavRoute using
                                    // the bot's position, id and slot. The site letter returned
                                    // alongside is discarded.
                                    bot.HasBombObjective = BmBotNavRoute.TryGetRandomPlantGoalForBot(
                                        bot.Root.transform.position, bot.PlayerId, bot.Slot,
                                        out bot.BombObjectivePosition, out char _);
                                    break;
                                case 2:
                                case 4:
                                    // The pickup and defuse goals follow the room's live bomb
                                    // position on each refresh.
                                    bot.BombObjectivePosition = room.BombPosition;
                                    bot.HasBombObjective = true;
                                    break;
                                case 5:
                                    bot.HasBombObjective = BmBotNavRoute.TryGetServerBlueTacticalPoint(
                                        bot.PlayerId, bot.Slot, GetServerBotTeamOrdinal(room, bot),
                                        out bot.BombObjectivePosition);
                                    break;
                            }
                            bot.NextBombObjectiveRefreshAt = Time.time + 0.5f;
                        }

                        bombObjectiveActive = bot.HasBombObjective;
                        bombObjectiveGoal = bot.BombObjectivePosition;
                        float objectiveSqrDistance = (bombObjectiveGoal - bot.Root.transform.position).sqrMagnitude;
                        // 6.25 is 2.5 units squared and 9 is 3 units squared. A carrier must stay
                        // within 2.5 units for 3.2 seconds of unscaled time to plant. Stepping out
                        // falls to the else branch, which resets BombPlanting and restarts the
                        // timer.
                        if (bombObjectiveActive && objectiveType == 1 && objectiveSqrDistance <= 6.25f)
                        {
                            if (!bot.BombPlanting)
                            {
                                bot.BombPlanting = true;
                                bot.BombPlantStartedAt = Time.unscaledTime;
                            }
                            else if (Time.unscaledTime - bot.BombPlantStartedAt >= 3.2f)
                            {
                                ServerBotPlantBomb(room, bot, bombObjectiveGoal);
                                bot.BombPlanting = false;
                            }
                        }
                        else if (bombObjectiveActive && objectiveType == 2 && objectiveSqrDistance <= 9f)
                        {
                            // Pickup and defuse are attempted on every tick the bot is within 3
                            // units of the bomb.
                            ServerBotPickBomb(room, bot);
                        }
                        else if (bombObjectiveActive && objectiveType == 4 && objectiveSqrDistance <= 9f)
                        {
                            ServerBotDefuseBomb(room, bot);
                        }
                        else
                        {
                            bot.BombPlanting = false;
                        }
                    }
                    else
                    {
                        bot.BombPlanting = false;
                    }

                    // An objective replaces the enemy as the movement goal, but not as the facing
                    // target.
                    if (bombObjectiveActive) chaseGoal = bombObjectiveGoal;

                    // With no enemy and no objective, follow a friendly human.
                    // A follower never shoots at the human it follows.
                    bool followingHuman = false;
                    // Following happens only outside the active bomb phase, which in practice
                    // means TDM or bomb round_end. The followed human is put into target so the
                    // facing, crouch and movement code below handle it. followingHuman keeps that
                    // code from firing on it.
                    if (!bombObjectiveActive && !bombServerAction && target == null && targetBot == null)
                    {
                        Player followTarget = FindBotFollowTarget(room, bot);
                        followingHuman = followTarget != null;
                        if (followingHuman)
                        {
                            target = followTarget;
                            chaseGoal = followTarget.Position;
                            rotationTarget = chaseGoal;
                        }
                    }

                    // Turning runs at the agent's angularSpeed in degrees per second, or 360 with
                    // no agent. toGoal must be longer than 0.1 units (0.01 squared) for
                    // LookRotation.
                    if (target != null || targetBot != null)
                    {
                        Vector3 toGoal = rotationTarget - bot.Root.transform.position;
                        toGoal.y = 0f;
                        // Face the engagement target even while standing
                        // crouched (LookRotation needs a non-degenerate
                        // vector) so clients render the bot aiming at the
                        // player instead of a stale heading.
                        if (toGoal.sqrMagnitude > 0.01f)
                        {
                            Quaternion desired = Quaternion.LookRotation(toGoal);
                            float turnSpeed = bot.Agent != null ? bot.Agent.angularSpeed : 360f;
                            bot.Root.transform.rotation = Quaternion.RotateTowards(
                                bot.Root.transform.rotation, desired, turnSpeed * Time.deltaTime);
                        }
                    }
                    else if (bot.Agent != null)
                    {
                        Vector3 velocity = bot.Agent.velocity;
                        if (velocity.sqrMagnitude > 0.04f)
                        {
                            velocity.y = 0f;
                            if (velocity.sqrMagnitude > 0.04f)
                            {
                                Quaternion desired = Quaternion.LookRotation(velocity);
                                bot.Root.transform.rotation = Quaternion.RotateTowards(
                                    bot.Root.transform.rotation, desired,
                                    bot.Agent.angularSpeed * Time.deltaTime);
                            }
                        }
                    }

                    // Followers never fire; during round end the aim state is kept.
                    if (!followingHuman && (target != null || targetBot != null))
                    {
                        // During round end TryFireServerBot is skipped, so FireTargetId and
                        // AimReadyAt stay as they were.
                        if (!bombRoundEnd)
                        {
                            TryFireServerBot(room, bot, target, targetBot);
                        }
                    }
                    else
                    {
                        // Clearing the fire target and aim time means the next engagement starts
                        // its aim from scratch.
                        bot.FireTargetId = 0;
                        bot.AimReadyAt = 0f;
                    }

                    // Grenades: never while following a human or during round end.
                    if (!followingHuman && !bombRoundEnd &&
                        bot.GrenadeLoadout.Count > 0)
                    {
                        // With no enemy in sight, FindBotGrenadeTarget may still give a victim.
                        // TryThrowServerBotGrenade is called even when both stay null.
                        Player grenadeVictim = target;
                        ServerBot grenadeBot = targetBot;
                        if (grenadeVictim == null && grenadeBot == null)
                        {
                            FindBotGrenadeTarget(
                                room, bot, out grenadeVictim, out grenadeBot);
                        }
                        TryThrowServerBotGrenade(
                            room, bot, grenadeVictim, grenadeBot);
                    }

                    // float.MaxValue as the no-target distance keeps the crouch range check false.
                    float distance = target != null
                        ? Vector3.Distance(bot.Root.transform.position, target.Position)
                        : targetBot != null
                            ? Vector3.Distance(bot.Root.transform.position, targetBot.Root.transform.position)
                            : float.MaxValue;
                    // The bot crouches while engaging an enemy, nearly still (under 0.5 units per
                    // second) and 2.5 to 16 units away. The crouch then holds for 1.25 seconds
                    // after these conditions end. Moving at 0.5 units per second or faster cancels
                    // it at once.
                    bool shouldCrouch = (target != null || targetBot != null) && !followingHuman &&
                                        bot.Agent != null && bot.Agent.isOnNavMesh &&
                                        bot.Agent.velocity.sqrMagnitude < 0.25f &&
                                        distance >= 2.5f &&
                                        distance <= 16f;
                    if (shouldCrouch)
                        bot.CrouchedUntil = Time.time + 1.25f;
                    if (bot.Agent != null && bot.Agent.velocity.sqrMagnitude >= 0.25f)
                        bot.CrouchedUntil = 0f;
                    bot.Crouching = shouldCrouch || Time.time < bot.CrouchedUntil;
                    if (bot.Hitbox != null)
                    {
                        // The crouched capsule is 70 % of standing height, but never shorter than
                        // its diameter plus 0.05. For example, height 2 and radius 0.5 give
                        // max(1.05, 1.4) = 1.4. The center then drops by 0.3, so the capsule's
                        // bottom stays in place.
                        float height = bot.Crouching
                            ? Mathf.Max(bot.HitboxStandingRadius * 2f + 0.05f, bot.HitboxStandingHeight * 0.7f)
                            : bot.HitboxStandingHeight;
                        bot.Hitbox.height = height;
                        bot.Hitbox.center = bot.HitboxStandingCenter +
                            Vector3.up * ((height - bot.HitboxStandingHeight) * 0.5f);
                    }

                    // TargetId takes either a human player's Id or a bot's PlayerId in the same
                    // field. Stopping distance is 1.25 for objectives, 4.5 for following and 2.5
                    // for combat.
                    if (bot.Agent != null && bot.Agent.isOnNavMesh &&
                        (bombObjectiveActive || target != null || targetBot != null))
                    {
                        bot.TargetId = target != null
                            ? target.Id
                            : targetBot != null
                                ? targetBot.PlayerId
                                : 0;
                        bot.Agent.stoppingDistance = bombObjectiveActive
                            ? 1.25f
                            : followingHuman ? 4.5f : 2.5f;
                        // Within stopping distance plus 0.5 the bot halts and waits at least 0.5
                        // seconds before choosing a new destination. This keeps it from jittering
                        // at the edge of the stop radius.
                        if (Vector3.Distance(bot.Root.transform.position, chaseGoal) <=
                            bot.Agent.stoppingDistance + 0.5f)
                        {
                            if (bot.Agent.hasPath && !bot.Agent.pathPending)
                            {
                                bot.Agent.ResetPath();
                            }

                            bot.HasDestination = false;
                            bot.DestinationSetAt = 0f;
                            bot.NextDestinationAt = Time.time + 0.5f;
                        }
                        else if (Time.time >= bot.NextDestinationAt)
                        {
                            // Enemy and follow goals pass through BmBotNavRoute.ApplyRoutedGoal,
                            // which may rewrite navGoal by ref. Objective goals are used as given.
                            Vector3 navGoal = chaseGoal;
                            if (!bombObjectiveActive)
                            {
                                BmBotNavRoute.ApplyRoutedGoal(
                                    bot.Root.transform.position,
                                    bot.Team == "red" ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue,
                                    bot.PlayerId, bot.Slot, ref navGoal);
                            }
                            // If the goal cannot be set, the bot drops its path and patrols
                            // instead, so it does not stand idle on an unreachable target.
                            if (!TrySetServerBotDestination(bot, navGoal))
                            {
                                if (bot.Agent.hasPath)
                                {
                                    bot.Agent.ResetPath();
                                }
                                bot.HasDestination = false;
                                TrySetServerBotPatrolDestination(bot);
                            }
                            // Destinations are re-issued at most every 0.5 seconds while the bot
                            // is chasing.
                            bot.NextDestinationAt = Time.time + 0.5f;
                        }
                    }
                    else if (bot.Agent != null && bot.Agent.isOnNavMesh)
                    {
                        // With no enemy or objective the bot patrols. A new point is chosen only
                        // when no path is pending and the current path is missing, not complete,
                        // or within stoppingDistance + 0.75 of its end.
                        bot.TargetId = 0;
                        // Pick a new patrol point only once the current path is
                        // finished, missing or incomplete.
                        if (Time.time >= bot.NextDestinationAt)
                        {
                            bool needsPatrol =
                                !bot.Agent.pathPending &&
                                (!bot.Agent.hasPath ||
                                 bot.Agent.pathStatus != NavMeshPathStatus.PathComplete ||
                                 bot.Agent.remainingDistance <= bot.Agent.stoppingDistance + 0.75f);
                            if (needsPatrol)
                            {
                                bot.HasDestination = false;
                                TrySetServerBotPatrolDestination(bot);
                            }
                            // Patrol checks run once a second, whether or not a new point was
                            // chosen.
                            bot.NextDestinationAt = Time.time + 1f;
                        }
                    }
                    else
                    {
                        // A bot without a usable agent still reports whom it is engaging, so aim
                        // and fire state stay consistent.
                        bot.TargetId = target != null ? target.Id : targetBot != null ? targetBot.PlayerId : 0;
                    }

                    // Each bot writes a movement diagnostic at most every 10 seconds of unscaled
                    // time. It logs only when the bot is off the NavMesh or moving under 0.1 units
                    // per second.
                    if (Time.unscaledTime >= bot.NextMovementLogAt)
                    {
                        bot.NextMovementLogAt = Time.unscaledTime + 10f;
                        if (bot.Agent == null || !bot.Agent.isOnNavMesh)
                        {
                            Debug.LogWarning(
                                "[UnityRoomServer] Bot '" + bot.Nickname +
                                "' cannot move: NavMeshAgent is not on a NavMesh at " +
                                bot.Root.transform.position + ".");
                        }
                        else if (bot.Agent.velocity.sqrMagnitude < 0.01f)
                        {
                            Debug.Log(
                                "[UnityRoomServer] Bot '" + bot.Nickname +
                                "' is stationary; target=" + bot.TargetId + ", path=" + bot.Agent.pathStatus +
                                ", hasPath=" + bot.Agent.hasPath + ", pending=" + bot.Agent.pathPending +
                                ", stopped=" + bot.Agent.isStopped + ", remaining=" +
                                bot.Agent.remainingDistance.ToString("F1") + ", destination=" +
                                bot.Destination + ", position=" + bot.Root.transform.position + ".");
                        }
                    }

                    if (Time.time >= bot.NextSerializeAt)
                    {
                        bot.NextSerializeAt = Time.time + 0.05f;
                        BroadcastBotTransform(room, bot);
                    }
                }
            }
        }

        /// <summary>
        /// The gm comparison ignores case, and a missing gm never matches. A missing serverBots
        /// property counts as false.
        /// </summary>
        private static bool IsTdmServerBotRoom(Room room)
        {
            return (string.Equals(room.Properties["gm"]?.Value<string>(), "TDM", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(room.Properties["gm"]?.Value<string>(), "BM", StringComparison.OrdinalIgnoreCase)) &&
                   (room.Properties["serverBots"]?.Value<bool>() ?? false);
        }

        /// <summary>
        /// Matches a room's bots to the wanted count and teams, then refreshes grenades. It waits,
        /// logging at most every 10 seconds, until a GameManager exists and player prefab names are
        /// cached.
        /// </summary>
        private void EnsureServerBots(Room room)
        {
            GameManager gameManager = GameManager.instance;
            if (gameManager == null || room.PlayerPrefabNames.Count == 0)
            {
                if (Time.unscaledTime >= _nextServerFrameLimitLogAt)
                {
                    _nextServerFrameLimitLogAt = Time.unscaledTime + 10f;
                    Debug.LogWarning("[UnityRoomServer] Waiting for TDM map GameManager and player prefabs before spawning bots.");
                }
                return;
            }

            bool tdm = string.Equals(room.Properties["gm"]?.Value<string>(), "TDM", StringComparison.OrdinalIgnoreCase) ||
                       IsBombMode(room);
            // bots defaults to enabled and bot_count to 3 when absent. Disabling bots makes the
            // count zero, so the loops below despawn every bot.
            bool botsEnabled = room.Properties["bots"]?.Value<bool>() ?? true;
            int configuredBots = botsEnabled ? (room.Properties["bot_count"]?.Value<int>() ?? 3) : 0;
            List<MultiplayerTeams.Team> desiredTeams = tdm ? BuildTdmBotTeamAssignments(room, configuredBots) : null;
            // For TDM and bomb rooms the count is the length of the team list, which is already
            // capped by free places. Other rooms clamp bot_count to 1..12.
            int expectedBots = desiredTeams != null
                ? desiredTeams.Count
                : botsEnabled ? Mathf.Clamp(room.Properties["bot_count"]?.Value<int>() ?? 3, 1, 12) : 0;
            // The effective count is broadcast only when it differs from the last one sent, so
            // clients see the capped number. The stored request is kept, so later ticks still
            // start from the original request.
            StrongBox<int> sentBots = _sentBotCounts.GetValue(
                room, r => new StrongBox<int>(r.Properties["bot_count"]?.Value<int>() ?? -1));
            if (sentBots.Value != expectedBots)
            {
                sentBots.Value = expectedBots;
                Broadcast(room, new JObject
                {
                    ["type"] = "gn_room_props_changed",
                    ["props"] = new JObject { ["bot_count"] = expectedBots }
                });
            }

            // A bot in a slot whose wanted team has changed is despawned. The fill loop below then
            // respawns that slot on the correct team in the same call.
            for (int slot = 0; desiredTeams != null && slot < expectedBots; slot++)
            {
                if (!room.Bots.TryGetValue(slot, out ServerBot bot))
                {
                    continue;
                }

                string desiredTeam = desiredTeams[slot] == MultiplayerTeams.Team.red ? "red" : "blue";
                if (bot.Team != desiredTeam)
                {
                    DespawnServerBot(room, slot);
                }
            }

            // Stale slots are collected first because despawning removes entries from room.Bots,
            // which cannot change while its Keys are being enumerated.
            var staleSlots = new List<int>();
            foreach (int slot in room.Bots.Keys)
            {
                if (slot >= expectedBots)
                {
                    staleSlots.Add(slot);
                }
            }
            foreach (int slot in staleSlots)
            {
                DespawnServerBot(room, slot);
            }

            // Every slot from 0 to expectedBots − 1 is filled. Slot numbers index desiredTeams, so
            // slot i gets team desiredTeams[i].
            for (int slot = 0; slot < expectedBots; slot++)
            {
                if (!room.Bots.ContainsKey(slot))
                {
                    MultiplayerTeams.Team botTeam = desiredTeams != null
                        ? desiredTeams[slot]
                        : ResolveServerBotTeam(room, slot);
                    SpawnServerBot(room, gameManager, slot, botTeam);
                }
            }

            // Grenades are configured after the roster changes, so the slot masks reflect the bots
            // that now exist.
            ConfigureServerBotGrenades(room, gameManager);
        }

        // Seed each bot's grenade loadout once per round, or when the red/blue
        // slot layout changes. Bots only carry grenades their team may use;
        // every bot's loadout is then broadcast to clients.
        private void ConfigureServerBotGrenades(Room room, GameManager gameManager, bool force = false)
        {
            // Without a GameManager or weapon list no grenade ids can be resolved, so loadouts are
            // left as they are.
            if (room == null || gameManager == null || gameManager.AllGameWeapons == null)
            {
                return;
            }

            // Builds one bitmask of occupied slots per team. Slots outside 0..30 are skipped so
            // the shift stays inside a non-negative int. For example, red bots in slots 0 and 2
            // give red = 5.
            int red = 0;
            int blue = 0;
            foreach (ServerBot bot in room.Bots.Values)
            {
                if (bot.Slot < 0 || bot.Slot >= 31)
                {
                    continue;
                }
                int mask = 1 << bot.Slot;
                if (string.Equals(bot.Team, "red", StringComparison.OrdinalIgnoreCase))
                {
                    red |= mask;
                }
                else if (string.Equals(bot.Team, "blue", StringComparison.OrdinalIgnoreCase))
                {
                    blue |= mask;
                }
            }
            // Loadouts are re-rolled only when forced, when BmRound changes, or when either mask
            // changes. Otherwise each bot keeps its grenades for the round.
            if (!force &&
                room.BotGrenadeQuotaRound == room.BmRound &&
                room.BotGrenadeRedSlots == red &&
                room.BotGrenadeBlueSlots == blue)
            {
                return;
            }

            room.BotGrenadeQuotaRound = room.BmRound;
            room.BotGrenadeRedSlots = red;
            room.BotGrenadeBlueSlots = blue;

            var redBots = new List<ServerBot>();
            var blueBots = new List<ServerBot>();
            foreach (ServerBot bot in room.Bots.Values)
            {
                if (string.Equals(bot.Team, "red", StringComparison.OrdinalIgnoreCase))
                {
                    redBots.Add(bot);
                }
                else if (string.Equals(bot.Team, "blue", StringComparison.OrdinalIgnoreCase))
                {
                    blueBots.Add(bot);
                }
            }
            // Sorting by slot makes the quota spread below land on the same slots for a given
            // roster. Only the weapon ids within each pool are random.
            redBots.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            blueBots.Sort((a, b) => a.Slot.CompareTo(b.Slot));

            AssignTeamBotGrenadeQuota(gameManager, redBots, MultiplayerTeams.Team.red);
            AssignTeamBotGrenadeQuota(gameManager, blueBots, MultiplayerTeams.Team.blue);

            // Red bots are broadcast first, then blue, one message per bot.
            foreach (ServerBot bot in redBots.Concat(blueBots))
            {
                BroadcastBotGrenadeLoadout(room, bot);
            }
        }

        // Quotas per five-bot team: 3 HE, 4 flash, 2 smoke; other team
        // sizes scale linearly. Weapon ids are indices into AllGameWeapons.
        private static void AssignTeamBotGrenadeQuota(
            GameManager gameManager,
            List<ServerBot> bots,
            MultiplayerTeams.Team team)
        {
            // Every bot is cleared first, so a kind with no usable weapon leaves the whole team
            // without it rather than with last round's grenade.
            foreach (ServerBot bot in bots)
            {
                bot.GrenadeLoadout.Clear();
            }
            if (bots.Count == 0)
            {
                return;
            }

            var candidates = new Dictionary<GrenadeKind, List<int>>();
            Weapon[] weapons = gameManager.AllGameWeapons;
            // Pools hold the indices in AllGameWeapons of grenades this team may use, grouped by
            // kind. A grenade whose kind is None is left out.
            for (int weaponId = 0; weaponId < weapons.Length; weaponId++)
            {
                Weapon weapon = weapons[weaponId];
                if (weapon == null || !GrenadeUtil.IsGrenadeWeapon(weapon))
                {
                    continue;
                }
                if (!gameManager.IsWeaponAllowedForTeam(weaponId, team))
                {
                    continue;
                }
                GrenadeKind kind = GrenadeUtil.GetKind(weapon);
                if (kind == GrenadeKind.None)
                {
                    continue;
                }
                if (!candidates.TryGetValue(kind, out List<int> ids))
                {
                    candidates[kind] = ids = new List<int>();
                }
                ids.Add(weaponId);
            }

            // The three kinds are handed out independently, so one bot may end up with several
            // kinds.
            AssignTeamGrenadeKind(bots, candidates, GrenadeKind.HE, 3);
            AssignTeamGrenadeKind(bots, candidates, GrenadeKind.Flash, 4);
            AssignTeamGrenadeKind(bots, candidates, GrenadeKind.Smoke, 2);
        }

        /// <summary>
        /// Scales the five-bot baseline to the team size and caps it at one grenade of this kind
        /// per bot. For example, flash (baseline 4) with 3 bots gives RoundToInt(2.4) = 2, and with
        /// 7 bots gives RoundToInt(5.6) = 6.
        /// </summary>
        private static void AssignTeamGrenadeKind(
            List<ServerBot> bots,
            Dictionary<GrenadeKind, List<int>> candidates,
            GrenadeKind kind,
            int baselineAtFiveBots)
        {
            if (!candidates.TryGetValue(kind, out List<int> pool) || pool.Count == 0)
            {
                return;
            }

            int quota = bots.Count == 5
                ? baselineAtFiveBots
                : Mathf.RoundToInt(baselineAtFiveBots * bots.Count / 5f);
            quota = Mathf.Clamp(quota, 0, bots.Count);
            // A quota of 0 skips the loop, so the division inside never divides by zero.
            for (int i = 0; i < quota; i++)
            {
                // Spreads grenades across the sorted team instead of piling them on the first
                // slots. For example, 5 bots with quota 3 gives indices 0, floor(5/3) = 1 and
                // floor(10/3) = 3.
                int slot = Mathf.FloorToInt((i * bots.Count) / (float)quota);
                // Random.Range with int arguments excludes the upper bound, so the index always
                // falls inside the pool.
                bots[slot].GrenadeLoadout[kind] = pool[UnityEngine.Random.Range(0, pool.Count)];
            }
        }

        private void BroadcastBotGrenadeLoadout(Room room, ServerBot bot)
        {
            // A kind the bot does not carry is sent as -1.
            int he = bot.GrenadeLoadout.TryGetValue(GrenadeKind.HE, out int heId) ? heId : -1;
            int flash = bot.GrenadeLoadout.TryGetValue(GrenadeKind.Flash, out int flashId) ? flashId : -1;
            int smoke = bot.GrenadeLoadout.TryGetValue(GrenadeKind.Smoke, out int smokeId) ? smokeId : -1;

            // The loadout is written into the bot's stored creation object in room.Objects, so
            // that object carries the grenade ids too.
            if (room.Objects.TryGetValue(bot.ViewId, out JObject created))
            {
                created["botGrenadeHeId"] = he;
                created["botGrenadeFlashId"] = flash;
                created["botGrenadeSmokeId"] = smoke;
            }

            // The instantiate message is re-broadcast only for a bot whose view exists, so clients
            // update its grenades.
            if (bot.ViewId != 0 && room.Objects.ContainsKey(bot.ViewId))
            {
                Broadcast(room, BuildBotInstantiateMessage(room, bot));
            }
        }

        /// <summary>
        /// Gives one team per bot slot, with humans and bots together capped at 10 and each side at
        /// 5. The weaker side is filled first, and ties alternate red on even counts. For example,
        /// 2 red and 1 blue humans asking for 5 bots give blue, blue, red, blue, red, which ends 4
        /// against 4.
        /// </summary>
        private static List<MultiplayerTeams.Team> BuildTdmBotTeamAssignments(Room room, int requestedBotCount)
        {
            int humanRed = 0;
            int humanBlue = 0;
            foreach (Player player in room.Players.Values)
            {
                if (player.Team == "red") humanRed++;
                else if (player.Team == "blue") humanBlue++;
            }

            // The cap counts every entry in room.Players, including players on neither team. A
            // negative request or a full room yields an empty list.
            int actualBots = Mathf.Min(Mathf.Max(0, requestedBotCount), Mathf.Max(0, 10 - room.Players.Count));
            List<MultiplayerTeams.Team> teams = new List<MultiplayerTeams.Team>(actualBots);
            int red = humanRed;
            int blue = humanBlue;
            // The loop also stops early once both sides hold 5, so it can return fewer teams than
            // actualBots.
            while (teams.Count < actualBots && (red < 5 || blue < 5))
            {
                bool takeRed =
                    red < 5 &&
                    (blue >= 5 ||
                     red < blue ||
                     (red == blue && teams.Count % 2 == 0));

                if (takeRed)
                {
                    teams.Add(MultiplayerTeams.Team.red);
                    red++;
                }
                else
                {
                    if (blue >= 5)
                    {
                        break;
                    }
                    teams.Add(MultiplayerTeams.Team.blue);
                    blue++;
                }
            }
            return teams;
        }
    }
}
