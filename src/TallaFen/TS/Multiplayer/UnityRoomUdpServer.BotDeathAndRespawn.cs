/*
 * Server-side life cycle of room bots: deciding whether a bot's shot can reach its target,
 * throwing grenades, handling death, and respawning on a NavMesh point chosen by zone rules. Death
 * is marked by RespawnAt being greater than zero. The killing paths set it and keep the old view
 * id in DeathViewId, which addresses the death RPC and the later gn_destroy. RespawnServerBot
 * clears both and allocates a fresh ViewId. Navigation helpers record Destination and progress
 * fields on the bot, and ResolveServerBotTeam picks a side for a new bot from the room's current
 * head counts.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
/// Headless UDP server for Unity-to-Unity rooms.
/// It owns room/player state and forwards gameplay RPC packets between peers.
/// </summary>
public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
    /// <summary>
    /// Walks the shot ray in segments and returns true when the first collider that is not the
    /// shooter's is the target, or when nothing is hit within the remaining range. Each
    /// pass-through advances rayOrigin past the exit point and subtracts the distance covered. For
    /// example, range 30 with a penetrable hit whose exit is 10.3 m away leaves 30 - 10.32 = 19.68
    /// m for the next segment. Running the range down below 0.05 m after a pass-through returns
    /// false.
    /// </summary>
    private static bool CanServerBotShotReachTarget(Room room, ServerBot shooter, Player target, ServerBot targetBot, Vector3 origin, Vector3 direction, float range, out int penetratedWoodLayers, out bool headshot)
    {
        penetratedWoodLayers = 0;
        headshot = false;
        var shotTransforms = 0;
        var remainingRange = range;
        var rayOrigin = origin;
        while (remainingRange > 0.05f)
        {
            var hits = Physics.RaycastAll(rayOrigin, direction, remainingRange, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no guaranteed order, so they are sorted nearest-first
            // before the first valid blocker is chosen.
            Array.Sort(hits, delegate(RaycastHit left, RaycastHit right) { return left.distance.CompareTo(right.distance); });
            var hitIndex = -1;
            for (var hitIndex2 = 0; hitIndex2 < hits.Length; hitIndex2++)
            {
                var hitCollider = hits[hitIndex2].collider;
                if (hitCollider == null) continue;
                // Colliders on the shooter's own hierarchy are skipped so the ray can leave the
                // shooter's body.
                if (hitCollider.transform == shooter.Root.transform || hitCollider.transform.IsChildOf(shooter.Root.transform)) continue;
                hitIndex = hitIndex2;
                break;
            }
            if (hitIndex < 0) return true;
            var hit = hits[hitIndex];
            if (IsTargetCollider(hit.collider, target, targetBot))
            {
                // Players with a server controller are checked against it. Bots are checked
                // against the hit capsule, or else the first capsule found under the bot root.
                if (target != null && target.ServerController != null)
                    headshot = IsServerHeadshotHit(hit, target.ServerController);
                else if (targetBot != null)
                {
                var headshotReference = hit.collider as CapsuleCollider ?? targetBot.Root.GetComponentInChildren<CapsuleCollider>();
                headshot = IsServerHeadshotHit(hit, headshotReference);
                }
                return true;
            }
            var hitPlayer = FindServerPlayerHit(room, null, hit.collider);
            var hitBot = FindServerBotHit(room, hit.collider);
            // An actor counts as friendly when it is the shooter bot itself, or a player or bot on
            // the same non-empty team, compared case-insensitively. Friendly actors are shot
            // through rather than blocking the line.
            var friendlyActor = (hitPlayer != null && !string.IsNullOrEmpty(shooter.Team) && string.Equals(hitPlayer.Team, shooter.Team, StringComparison.OrdinalIgnoreCase)) ||
                (hitBot != null && (ReferenceEquals(hitBot, shooter) || (!string.IsNullOrEmpty(shooter.Team) && string.Equals(hitBot.Team, shooter.Team, StringComparison.OrdinalIgnoreCase))));
            if (friendlyActor)
            {
                var actorTransform = hitPlayer != null ? hitPlayer.ServerActor.transform : hitBot.Root.transform;
                shotTransforms++;
                // At most eight friendly bodies may be crossed. This also bounds the loop if exit
                // points keep landing inside actors.
                if (shotTransforms >= 8) return false;
                if (!TryGetServerActorExitPoint(actorTransform, hit, rayOrigin, direction, remainingRange, out var actorExitPoint)) return false;
                // The extra 0.02 m nudges the next ray beyond the exit surface so the same
                // collider is not hit again at distance zero.
                var traversedActorDistance = Vector3.Distance(rayOrigin, actorExitPoint) + 0.02f;
                remainingRange -= traversedActorDistance;
                rayOrigin = actorExitPoint + direction * 0.02f;
                continue;
            }
            // Any other hit blocks the shot unless its impact index is 1, fewer than two such
            // layers have been crossed, and an exit point exists within range.
            if (ResolveServerBulletImpactIndex(hit.collider) != 1 || penetratedWoodLayers >= 2 || !TryGetServerBulletExitPoint(hit, rayOrigin, direction, remainingRange, out var exitPoint))
            {
                LogBotShotBlocker(shooter, hit);
                return false;
            }
            var traversed = Vector3.Distance(rayOrigin, exitPoint) + 0.02f;
            remainingRange -= traversed;
            rayOrigin = exitPoint + direction * 0.02f;
            penetratedWoodLayers++;
        }
        return false;
    }

    /// <summary>
    /// Throws at most one grenade toward a player or bot target that is 4 to 12 m away. The
    /// distance is a full Vector3.Distance, so height difference counts.
    /// </summary>
    private void TryThrowServerBotGrenade(Room room, ServerBot bot, Player target, ServerBot targetBot)
    {
        if (bot == null || bot.Root == null || Time.time < bot.NextGrenadeAt || bot.GrenadeLoadout.Count == 0) return;
        var targetPosition = target != null ? target.Position : targetBot != null && targetBot.Root != null ? targetBot.Root.transform.position : Vector3.zero;
        if (target == null && (targetBot == null || targetBot.Root == null)) return;
        var horizontalDistance = Vector3.Distance(bot.Root.transform.position, targetPosition);
        if (horizontalDistance < 4f || horizontalDistance > 12f) return;
        // Even when a later check aborts the throw, the next attempt is delayed by half a second.
        // A successful throw pushes it to 8 seconds.
        bot.NextGrenadeAt = Time.time + 0.5f;
        // Preference is HE, then Flash. Otherwise the Smoke entry is looked up, because the
        // loadout is known to be non-empty.
        var grenadeKind = bot.GrenadeLoadout.ContainsKey(GrenadeKind.HE) ? GrenadeKind.HE : bot.GrenadeLoadout.ContainsKey(GrenadeKind.Flash) ? GrenadeKind.Flash : GrenadeKind.Smoke;
        var throwType = bot.GrenadeLoadout[grenadeKind];
        var throwStart = bot.Root.transform.position + Vector3.up * (bot.Crouching ? 0.95f : 1.4f);
        // Player targets are aimed at camera height plus the crouch offset when crouching, never
        // below 0.2 m. Bot targets are aimed at 0.65 m crouched or 1.1 m standing.
        var targetAim = targetPosition + Vector3.up * (target != null ? Mathf.Max(0.2f, target.ServerCameraHeight + (target.InputCrouch ? target.ServerCameraCrouchOffset : 0f)) : targetBot != null && targetBot.Crouching ? 0.65f : 1.1f);
        var throwSetup = GrenadeThrowPhysics.ComputeTowardPoint(throwStart, targetAim, bot.Root.transform, 2.2f);
        // Launch speeds below 1 or above 1500 units per second are rejected. Both bounds are
        // compared as squared magnitudes.
        if (throwSetup.velocity.sqrMagnitude < 1f || throwSetup.velocity.sqrMagnitude > 1500f * 1500f) return;
        var grenade = CreateServerGrenade(room, 0, bot.PlayerId, throwType, -1, grenadeKind, throwSetup.position, throwSetup.velocity);
        if (grenade == null) return;
        // The whole kind is removed, so each loadout entry gives a single throw.
        bot.GrenadeLoadout.Remove(grenadeKind);
        bot.NextGrenadeAt = Time.time + 8f;
        Debug.Log($"[UnityRoomServer] Bot '{bot.Nickname}' threw {grenadeKind} grenade {grenade.Id} toward player {(target != null ? target.Id : targetBot.PlayerId)}.");
    }

    /// <summary>
    /// Handles a kill with an attacker. A positive RespawnAt means the bot is already dead, which
    /// makes repeat calls a no-op.
    /// </summary>
    private void KillServerBot(Room room, ServerBot victim, int attackerPlayerId, int attackerWeaponId, string attackerWeaponName, bool headshot = false, bool wallbang = false)
    {
        if (victim == null || victim.RespawnAt > 0f) return;
        // A bot killed while defusing cancels the defuse, and clients are told through a bomb
        // message.
        if (room.BombDefuserPlayerId == victim.PlayerId && room.BombDefusingAt > 0f)
        {
            room.BombDefusingAt = 0f;
            room.BombDefuserPlayerId = 0;
            BroadcastBomb(room, new JObject { ["type"] = "gn_bomb_defuse_cancel", ["by"] = victim.UserId });
        }
        // The live view id is captured before the object entry is removed. It becomes DeathViewId
        // so the death RPC and the later destroy target the body clients already have.
        var weaponDropViewId = victim.ViewId;
        CreateServerBotDrop(room, victim);
        DropBombForBot(room, victim);
        // Disabling the hitbox stops later shots from registering on the corpse before respawn.
        if (victim.Hitbox != null) victim.Hitbox.enabled = false;
        room.Objects.Remove(weaponDropViewId);
        // Unscaled time is used, so the 3-second delay is unaffected by Time.timeScale.
        victim.RespawnAt = Time.unscaledTime + 3f;
        victim.DeathViewId = weaponDropViewId;
        victim.TargetId = 0;
        victim.HasDestination = false;
        victim.ServerDeaths++;
        if (victim.Agent != null && victim.Agent.isOnNavMesh) victim.Agent.ResetPath();
        // The assist is resolved before the broadcast so its id and nickname travel in the same
        // death RPC. Score updates are sent afterwards.
        var assistPlayerId = AwardServerBotAssist(room, victim, attackerPlayerId);
        BroadcastServerBotDeath(room, victim, attackerPlayerId, attackerWeaponId, attackerWeaponName, headshot, wallbang, assistPlayerId, GetServerPlayerNickname(room, assistPlayerId));
        BroadcastBotScore(room, victim);
        RegisterServerKill(room, attackerPlayerId, attackerWeaponId, attackerWeaponName);
        BroadcastServerTeamScore(room);
        Debug.Log($"[UnityRoomServer] Server bot '{victim.Nickname}' was killed by {attackerPlayerId}; assist={assistPlayerId}; respawning in 3 seconds.");
    }

    /// <summary>
    /// Spawns a weapon pickup only in bomb mode, and only for a real firearm. Unknown, grenade and
    /// bomb classes, and a negative weapon id, produce nothing.
    /// </summary>
    private void CreateServerBotDrop(Room room, ServerBot bot)
    {
        if (!IsBombMode(room) || bot == null || bot.WeaponId < 0 || bot.WeaponClass == WeaponClass.Unknown || bot.WeaponClass == WeaponClass.Grenade || bot.WeaponClass == WeaponClass.Bomb) return;
        var dropPosition = bot.Root != null ? bot.Root.transform.position : Vector3.zero;
        var spawnData = new JObject
        {
            ["weaponId"] = bot.WeaponId,
            ["weaponClass"] = bot.WeaponClass.ToString(),
            ["ammoLeft"] = bot.AmmoInClip,
            ["clips"] = bot.AmmoReserve,
            ["skinId"] = -1,
            ["worldRot"] = new JObject { ["x"] = 0f, ["y"] = 0f, ["z"] = 0f },
            ["initialVelocity"] = new JArray(0f, 0.15f, 0f)
        };
        // The id combines the bot's user id and the frame number. A second drop by the same bot in
        // the same frame would replace the first entry in WeaponDrops.
        var dropId = "bot_drop_" + bot.UserId + "_" + Time.frameCount.ToString();
        var drop = BuildWeaponDrop(dropId, bot.UserId, spawnData, dropPosition);
        if (drop == null) return;
        room.WeaponDrops[dropId] = drop;
        Broadcast(room, drop);
    }

    /// <summary>
    /// Applies when the bot has the bomb flag or is named as the room's carrier. A planted bomb is
    /// left alone.
    /// </summary>
    private void DropBombForBot(Room room, ServerBot bot)
    {
        if (!IsBombMode(room) || bot == null || (!bot.HasBomb && !string.Equals(room.BombCarrier, bot.UserId, StringComparison.Ordinal)) || room.BombPlanted) return;
        bot.HasBomb = false;
        room.BombCarrier = null;
        room.BombOnGround = true;
        // A missing root drops the bomb at the world origin.
        room.BombPosition = bot.Root != null ? bot.Root.transform.position : Vector3.zero;
        BroadcastBomb(room, new JObject
        {
            ["type"] = "gn_bomb_dropped",
            ["by"] = bot.UserId,
            ["worldPos"] = new JArray(room.BombPosition.x, room.BombPosition.y, room.BombPosition.z)
        });
    }

    private void BroadcastServerBotDeath(Room room, ServerBot bot, int attackerPlayerId, int attackerWeaponId, string attackerWeaponName, bool headshot = false, bool wallbang = false, int assistId = 0, string assistNickname = null)
    {
        // Clients read the params positionally: attacker id, weapon id, weapon name, headshot,
        // wallbang, assist nickname, assist id. Null names become "Weapon" and an empty string.
        Broadcast(room, new JObject
        {
            ["type"] = "gn_rpc",
            ["viewId"] = bot.DeathViewId,
            ["method"] = "SyncServerBotDeathRpc",
            ["target"] = "All",
            ["buffered"] = false,
            ["senderId"] = 0,
            ["params"] = new JArray
            {
                MultiplayerStream.SerializeValue(attackerPlayerId),
                MultiplayerStream.SerializeValue(attackerWeaponId),
                MultiplayerStream.SerializeValue(attackerWeaponName ?? "Weapon"),
                MultiplayerStream.SerializeValue(headshot),
                MultiplayerStream.SerializeValue(wallbang),
                MultiplayerStream.SerializeValue(assistNickname ?? string.Empty),
                MultiplayerStream.SerializeValue(assistId)
            }
        });
    }

    private void DestroyServerBotDeathView(Room room, ServerBot bot)
    {
        // Zero means no death view is pending. Clearing it before broadcasting makes a second call
        // send nothing.
        var viewId = bot.DeathViewId;
        if (viewId == 0) return;
        bot.DeathViewId = 0;
        Broadcast(room, new JObject
        {
            ["type"] = "gn_destroy",
            ["viewId"] = viewId,
            ["ownerId"] = bot.PlayerId,
            ["reason"] = "server_bot_killed"
        });
    }

    /// <summary>
    /// Handles a gn_destroy for a bot's live view, matched on both view id and owner id. Returns
    /// true for a matched bot even if it is already dead, and false when no bot matches.
    /// </summary>
    private bool HandleServerBotDestroy(Room room, JObject message)
    {
        var viewId = message["viewId"]?.Value<int>() ?? 0;
        var ownerId = message["ownerId"]?.Value<int>() ?? 0;
        foreach (var bot in room.Bots.Values)
        {
            if (bot.ViewId != viewId || bot.PlayerId != ownerId) continue;
            // Only a living bot is turned into a death here. The RPC names no attacker, with id 0
            // and weapon -1. This path records no assist, score or death count, and leaves the
            // hitbox as it is.
            if (bot.RespawnAt <= 0f)
            {
                CreateServerBotDrop(room, bot);
                DropBombForBot(room, bot);
                room.Objects.Remove(viewId);
                bot.RespawnAt = Time.unscaledTime + 3f;
                bot.DeathViewId = viewId;
                BroadcastServerBotDeath(room, bot, 0, -1, "Weapon");
                Debug.Log($"[UnityRoomServer] Server bot '{bot.Nickname}' died; respawning in 3 seconds.");
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true when the agent is already heading to, or computing, a path to a point within
    /// 2.5 m of the request. The value 6.25 is 2.5 squared. An existing path only counts while more
    /// than stoppingDistance + 0.75 m remains.
    /// </summary>
    private static bool TrySetServerBotDestination(ServerBot bot, Vector3 destination)
    {
        var agent = bot.Agent;
        if (agent == null || !agent.isOnNavMesh) return false;
        if (agent.hasPath && !agent.pathPending && agent.pathStatus != NavMeshPathStatus.PathInvalid && bot.HasDestination && (destination - bot.Destination).sqrMagnitude < 6.25f && agent.remainingDistance > agent.stoppingDistance + 0.75f) return true;
        if (agent.pathPending && bot.HasDestination && (destination - bot.Destination).sqrMagnitude < 6.25f) return true;
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        // The request is snapped to the nearest NavMesh point within 6 m. Only a complete path is
        // accepted, so partial routes never become destinations.
        if (!NavMesh.SamplePosition(destination, out var goalHit, 6f, filter)) return false;
        var path = new NavMeshPath();
        if (!agent.CalculatePath(goalHit.position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
        agent.isStopped = false;
        if (!agent.SetDestination(goalHit.position)) return false;
        bot.Destination = goalHit.position;
        bot.HasDestination = true;
        bot.DestinationSetAt = Time.time;
        // Progress position and time are reset together, so any stuck detection based on them
        // starts fresh from the new destination.
        bot.LastProgressPosition = agent.nextPosition;
        bot.LastProgressAt = Time.time;
        return true;
    }

    /// <summary>
    /// Places a dead bot back in the world, or schedules another try in one second when no spot is
    /// found.
    /// </summary>
    private void RespawnServerBot(Room room, ServerBot bot)
    {
        var gm = GameManager.instance;
        if (gm == null) { bot.RespawnAt = Time.unscaledTime + 1f; LogServerBotSpawnRetry(room, bot, "GameManager is unavailable"); return; }
        gm.EnsureMapZoneRegistry();
        var filter = bot.Agent != null ? new NavMeshQueryFilter { agentTypeID = bot.Agent.agentTypeID, areaMask = bot.Agent.areaMask } : CreateServerBotNavFilter();
        var hit = default(NavMeshHit);
        var rot = Quaternion.identity;
        // Spawn points are tried in order: a buy-zone spot on maps that define buy zones, then a
        // safe team spawn, then a point near a living teammate.
        var hasBuySpawn = BmMapZoneRegistry.MapHasBuyZones() && TryFindServerBotBuySpawn(room, bot.Team, bot.Slot, filter, out hit, out rot);
        var usingTeammateFallback = false;
        if (!hasBuySpawn)
        {
            // The safe-spawn path needs the registry to supply a rotation as well as
            // TryFindServerBotSpawn to find a clear point. Otherwise it falls through to the
            // teammate search.
            if (!BmMapZoneRegistry.TryGetSafeBotSpawn(bot.Team, bot.Slot, out _, out rot) || !TryFindServerBotSpawn(room, bot.Team, bot.Slot, filter, out hit, bot))
                hasBuySpawn = false;
            else hasBuySpawn = true;
        }
        if (!hasBuySpawn)
        {
            hasBuySpawn = TryFindServerBotTeammateSpawn(room, bot.Team, bot.Slot, filter, out hit, bot);
            usingTeammateFallback = hasBuySpawn;
        }
        if (!hasBuySpawn)
        {
            bot.RespawnAt = Time.unscaledTime + 1f;
            LogServerBotSpawnRetry(room, bot, "no safe team-zone or nearby teammate NavMesh point was available");
            return;
        }
        var newPoint = hit.position;
        // The transform is moved before Warp so the root is already in place. A failed Warp leaves
        // the bot dead and schedules a retry.
        bot.Root.transform.SetPositionAndRotation(newPoint, rot);
        if (bot.Agent != null && !bot.Agent.Warp(newPoint))
        {
            bot.RespawnAt = Time.unscaledTime + 1f;
            LogServerBotSpawnRetry(room, bot, $"NavMeshAgent.Warp failed at {newPoint}");
            return;
        }
        bot.TargetId = 0;
        bot.HasDestination = false;
        bot.Health = 100;
        // The bot is spawn-protected for 3 seconds of scaled time. Damage credit from the previous
        // life is cleared so later assists only count new damage.
        bot.SpawnProtectedUntil = Time.time + 3f;
        bot.ServerDamageByPlayers.Clear();
        bot.NextDestinationAt = 0f;
        bot.LastProgressPosition = bot.Agent != null ? bot.Agent.nextPosition : newPoint;
        bot.LastProgressAt = Time.time;
        bot.Crouching = false;
        bot.CrouchedUntil = 0f;
        // Restores the standing hitbox shape, since the bot may have died while crouched.
        if (bot.Hitbox != null)
        {
            bot.Hitbox.enabled = true;
            bot.Hitbox.height = bot.HitboxStandingHeight;
            bot.Hitbox.center = bot.HitboxStandingCenter;
        }
        bot.AmmoInClip = bot.WeaponClipSize;
        bot.AmmoReserve = bot.AmmoReserveOnSpawn;
        bot.PistolAmmoInClip = bot.PistolClipSize;
        bot.PistolAmmoReserve = bot.PistolAmmoReserveOnSpawn;
        bot.ReloadUntil = 0f;
        bot.ReloadAnimationActive = false;
        bot.NextFireAt = 0f;
        bot.NextGrenadeAt = 0f;
        bot.NextMovementLogAt = Time.unscaledTime + 10f;
        bot.NextSerializeAt = Time.unscaledTime + 0.1f;
        // RespawnAt back to zero marks the bot alive. DeathViewId is cleared here without a
        // gn_destroy being sent.
        bot.RespawnAt = 0f;
        bot.DeathViewId = 0;
        // A fresh view id gives clients a new object distinct from the old body.
        bot.ViewId = AllocateServerBotViewId();
        // Any team string other than "red" configures the blue weapon set.
        ConfigureServerBotWeapon(gm, room, bot, bot.Team == "red" ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue);
        var spawnMessage = BuildBotInstantiateMessage(room, bot);
        // The room keeps its own deep copy as the object record, separate from the message that is
        // broadcast.
        room.Objects[bot.ViewId] = (JObject)spawnMessage.DeepClone();
        Broadcast(room, spawnMessage);
        var fallback = usingTeammateFallback ? " using nearby teammate fallback" : "";
        Debug.Log($"[UnityRoomServer] Respawned TDM server bot '{bot.Nickname}' ({bot.Team}) at {newPoint} in '{room.Name}'{fallback}.");
    }

    /// <summary>
    /// Throttles the warning to once per 10 seconds per bot, while the retry itself still runs
    /// every second.
    /// </summary>
    private static void LogServerBotSpawnRetry(Room room, ServerBot bot, string reason)
    {
        if (bot == null || Time.unscaledTime < bot.NextSpawnDiagnosticAt) return;
        bot.NextSpawnDiagnosticAt = Time.unscaledTime + 10f;
        Debug.LogWarning($"[UnityRoomServer] Could not respawn server bot '{bot.Nickname}' ({bot.Team}, slot {bot.Slot}) in '{room?.Name}': {reason}; retrying in 1 second.");
    }

    /// <summary>Buy-zone spawn search for BM (only used on maps that define buy zones).</summary>
    private static bool TryFindServerBotBuySpawn(Room room, string team, int slot, NavMeshQueryFilter filter,
        out NavMeshHit bestHit, out Quaternion rotation)
    {
        bestHit = default;
        rotation = Quaternion.identity;
        // The enemy team is "blue" for red and "red" for anything else.
        var enemyTeamName = team == "red" ? "blue" : "red";
        if (!BmMapZoneRegistry.TryGetTeamBuySpawnForSlot(team, slot, out var basePoint, out var spawnRotation))
            return false;
        // There are up to 32 tries. The first uses the slot's base point, and later ones add a
        // random offset of 0.75 to 3 m. The sampled point must stay inside the own buy zone and
        // outside the enemy's buy and spawn zones.
        for (var attempt = 0; attempt < 32; attempt++)
        {
            var candidate = basePoint;
            if (attempt > 0)
            {
                var offset = UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(0.75f, 3f);
                candidate += new Vector3(offset.x, 0f, offset.y);
            }
            if (!BmMapZoneRegistry.TryClampToTeamBuyZone(team, slot, candidate, out var clamped)) continue;
            if (!NavMesh.SamplePosition(clamped, out var hit, 2.5f, filter)) continue;
            if (!BmMapZoneRegistry.IsWorldPointInTeamBuyZone(hit.position, team)) continue;
            if (BmMapZoneRegistry.IsWorldPointInTeamBuyZone(hit.position, enemyTeamName)) continue;
            if (BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(hit.position, enemyTeamName)) continue;
            var offsetFromTeammates = false;
            // Any living bot of either team within 3 m (9 is 3 squared) rejects the point. The bot
            // being respawned is skipped because its RespawnAt is still positive.
            foreach (var otherBot in room.Bots.Values)
                if (otherBot.Root != null && otherBot.Health > 0 && otherBot.RespawnAt <= 0f &&
                    (hit.position - otherBot.Root.transform.position).sqrMagnitude < 9f)
                {
                    offsetFromTeammates = true;
                    break;
                }
            if (offsetFromTeammates) continue;
            // Living players with a known position within 3 m also reject the point.
            foreach (var player in room.Players.Values)
                if (player.IsAlive && player.HasPosition &&
                    (hit.position - player.Position).sqrMagnitude < 9f)
                {
                    offsetFromTeammates = true;
                    break;
                }
            if (offsetFromTeammates) continue;
            bestHit = hit;
            rotation = spawnRotation;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Searches the team spawn zone around the registry's safe point. There are up to 32 tries;
    /// after the first, each adds a random offset of 1.5 to 6 m.
    /// </summary>
    private static bool TryFindServerBotSpawn(Room room, string team, int slot, NavMeshQueryFilter filter, out NavMeshHit bestHit, ServerBot excludedBot = null)
    {
        bestHit = default;
        if (!BmMapZoneRegistry.TryGetSafeBotSpawn(team, slot, out var basePoint, out _)) return false;
        var enemyTeamName = team == "red" ? "blue" : "red";
        var fallbackFound = false;
        var fallbackDistanceSq = -1f;
        var fallbackHit = default(NavMeshHit);
        for (var attempt = 0; attempt < 32; attempt++)
        {
            var candidate = basePoint;
            if (attempt > 0)
            {
                var offset = UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(1.5f, 6f);
                candidate += new Vector3(offset.x, 0f, offset.y);
            }
            if (!BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(candidate, team)) continue;
            if (!NavMesh.SamplePosition(candidate, out var hit, 2.5f, filter)) continue;
            if (!BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(hit.position, team)) continue;
            if (BmMapZoneRegistry.IsWorldPointInTeamSpawnZoneXZ(hit.position, enemyTeamName)) continue;
            var nearestActorDistanceSq = float.PositiveInfinity;
            foreach (var otherBot in room.Bots.Values)
            {
                // The excluded bot and dead or respawning bots are ignored when measuring
                // crowding.
                if (ReferenceEquals(otherBot, excludedBot) || otherBot.Root == null || otherBot.Health <= 0 || otherBot.RespawnAt > 0f) continue;
                nearestActorDistanceSq = Mathf.Min(nearestActorDistanceSq, (hit.position - otherBot.Root.transform.position).sqrMagnitude);
            }
            foreach (var player in room.Players.Values)
            {
                // Players whose position is more than 2 seconds old are ignored.
                if (!player.IsAlive || !player.HasPosition || Time.unscaledTime - player.PositionUpdatedAt > 2f) continue;
                nearestActorDistanceSq = Mathf.Min(nearestActorDistanceSq, (hit.position - player.Position).sqrMagnitude);
            }
            // A point at least 3 m from every counted actor wins at once. With no actors the
            // distance stays infinite, so the first valid point is taken.
            if (nearestActorDistanceSq >= 9f)
            {
                bestHit = hit;
                return true;
            }
            if (!fallbackFound || nearestActorDistanceSq > fallbackDistanceSq)
            {
                fallbackHit = hit;
                fallbackDistanceSq = nearestActorDistanceSq;
                fallbackFound = true;
            }
        }
        // Otherwise the candidate farthest from its nearest actor is used if that gap is at least
        // 1 m. For example, 2 m gives 4, which is accepted, while 0.8 m gives 0.64, which is
        // rejected.
        if (!fallbackFound || fallbackDistanceSq < 1f) return false;
        bestHit = fallbackHit;
        return true;
    }

    /// <summary>
    /// Used when the bot has no agent. It picks the agent type named "Humanoid", matched
    /// case-insensitively, or keeps id 0 if none is registered, and allows all areas.
    /// </summary>
    private static NavMeshQueryFilter CreateServerBotNavFilter()
    {
        var agentTypeId = 0;
        var settingsCount = NavMesh.GetSettingsCount();
        for (var index = 0; index < settingsCount; index++)
        {
            var settings = NavMesh.GetSettingsByIndex(index);
            var candidateId = settings.agentTypeID;
            if (string.Equals(NavMesh.GetSettingsNameFromID(candidateId), "Humanoid", StringComparison.OrdinalIgnoreCase))
            {
                agentTypeId = candidateId;
                break;
            }
        }
        return new NavMeshQueryFilter { agentTypeID = agentTypeId, areaMask = NavMesh.AllAreas };
    }

    /// <summary>
    /// Sets a patrol destination on the server-owned bot. A spawn-exit waypoint
    /// is tried near the own spawn, then the patrol route;
    /// random NavMesh sampling is the fallback for unauthored or failed routes.
    /// </summary>
    private static bool TrySetServerBotPatrolDestination(ServerBot bot)
    {
        var agent = bot.Agent;
        if (agent == null || !agent.isOnNavMesh) return false;
        var team = bot.Team == "red" ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
        var origin = agent.nextPosition;

        // The spawn-exit waypoint is only tried while the bot is within 16 m of its own spawn.
        if (BmBotNavRoute.IsNearOwnSpawn(origin, team, bot.Slot, 16f) &&
            BmBotNavRoute.TryGetSpawnExitWaypointForBot(team, bot.PlayerId, bot.Slot, origin, out var exitPoint) &&
            TrySetServerBotDestination(bot, exitPoint))
            return true;

        if (BotPatrolRoute.TryGetNextPoint(team, bot.PlayerId, bot.Slot, origin, out var point) &&
            TrySetServerBotDestination(bot, point))
            return true;

        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        var path = new NavMeshPath();
        // Eight random probes 8 to 22 m away are sampled within 8 m of the NavMesh. Each must end
        // at least 4 m from the bot (16 is 4 squared) and have a complete path. These skip the
        // near-duplicate check in TrySetServerBotDestination.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var offset = UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(8f, 22f);
            var candidate = origin + new Vector3(offset.x, 0f, offset.y);
            if (!NavMesh.SamplePosition(candidate, out var hit, 8f, filter)) continue;
            if ((hit.position - origin).sqrMagnitude < 16f) continue;
            if (!agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
            agent.isStopped = false;
            if (!agent.SetDestination(hit.position)) continue;
            bot.Destination = hit.position;
            bot.HasDestination = true;
            bot.DestinationSetAt = Time.time;
            bot.LastProgressPosition = agent.nextPosition;
            bot.LastProgressAt = Time.time;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Puts a new bot on the side with fewer human players. For example, 2 red and 1 blue gives
    /// blue.
    /// </summary>
    private static MultiplayerTeams.Team ResolveServerBotTeam(Room room, int slot)
    {
        var redPlayers = 0;
        var bluePlayers = 0;
        foreach (var player in room.Players.Values)
        {
            if (player.Team == "red") redPlayers++;
            else if (player.Team == "blue") bluePlayers++;
        }
        if (redPlayers > bluePlayers) return MultiplayerTeams.Team.blue;
        if (bluePlayers > redPlayers) return MultiplayerTeams.Team.red;
        var redBots = 0;
        var blueBots = 0;
        // Bots whose team is not "red" are counted as blue.
        foreach (var bot in room.Bots.Values)
        {
            if (bot.Team == "red") redBots++;
            else blueBots++;
        }
        // If the bot counts are equal, an even slot goes red and an odd slot blue. Otherwise the
        // side with fewer bots is chosen. For example, 2 red bots and 1 blue bot gives blue.
        if (redBots == blueBots) return slot % 2 == 0 ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
        return redBots < blueBots ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
    }
}
}
