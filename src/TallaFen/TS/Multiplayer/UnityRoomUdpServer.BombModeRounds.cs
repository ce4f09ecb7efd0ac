/*
 * Runs the server side of bomb-mode rounds. Each tick, a state machine moves every bomb room
 * through the warmup, freeze, active and round_end phases against unscaled-time deadlines. The
 * plant, defuse, pickup and drop handlers for players and bots change the room's shared bomb
 * fields and broadcast each event. Ending a round scores the winner ("t" counts for red, "ct" for
 * blue), pays money and schedules the next freeze, where ResetBombModeRoundActors restores players
 * and respawns bots. Every phase change increments BmPhaseSequence before its state broadcast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using UnityEngine;
using UnityEngine.AI;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Phase lengths are warmup 8 s, freeze 12 s, active 115 s and round_end 9 s (the last is
        /// set in ResolveBombModeRound). A BmPhaseEndsAt of zero means no deadline. For example, if
        /// the first player joins at unscaled time 100, freeze starts at 108, active at 120, and
        /// the round times out at 235.
        /// </summary>
        private void TickBombModeRooms()
        {
            Dictionary<string, Room>.ValueCollection values = this._rooms.Values;
            foreach (Room bombModeRoom in values)
            {
                Room room = bombModeRoom;
                if (!IsBombMode(room) || room.BmEnded) continue;
                room.BmPhase ??= "warmup"; // a room created by a player starts in warmup, as BuildBombModeState reports it
                // This is called once per bomb room in iteration order, each time with that room's
                // round number.
                BmBotNavRoute.SetServerRoundOverride(room.BmRound);
                // An empty room drops back to warmup with no deadline. It broadcasts only when the
                // phase actually changes, so an idle room is not re-announced every tick.
                if (room.Players.Count == 0)
                {
                    if (!string.Equals(room.BmPhase, "warmup", StringComparison.Ordinal))
                    {
                        room.BmPhase = "warmup";
                        room.BmPhaseEndsAt = 0f;
                        ++room.BmPhaseSequence;
                        this.BroadcastBombModeState(room, roundStart: false, null, null);
                    }
                    continue;
                }
                // Warmup with no deadline arms the 8-second countdown. This happens on the first
                // tick that has players, including after the room emptied and refilled.
                if ((double)room.BmPhaseEndsAt <= 0.0 && string.Equals(room.BmPhase, "warmup", StringComparison.Ordinal))
                {
                    room.BmPhaseEndsAt = Time.unscaledTime + 8f;
                    ++room.BmPhaseSequence;
                    this.BroadcastBombModeState(room, roundStart: false, null, null);
                }
                // The positive-deadline guard keeps a zeroed deadline, such as that of a planted
                // round, from firing immediately.
                if ((double)room.BmPhaseEndsAt > 0.0 && (double)Time.unscaledTime >= (double)room.BmPhaseEndsAt)
                {
                    if (string.Equals(room.BmPhase, "warmup", StringComparison.Ordinal))
                    {
                        // Leaving warmup goes straight to freeze and respawns everyone, but does
                        // not run ResetBombModeRoundActors as the round_end path does.
                        room.BmPhase = "freeze";
                        room.BmPhaseEndsAt = Time.unscaledTime + 12f;
                        ++room.BmPhaseSequence;
                        this.BroadcastBombModeState(room, roundStart: true, null, null);
                        this.BroadcastBombModeRespawn(room, "freeze");
                    }
                    else if (string.Equals(room.BmPhase, "freeze", StringComparison.Ordinal))
                    {
                        room.BmPhase = "active";
                        room.BmPhaseEndsAt = Time.unscaledTime + 115f;
                        ++room.BmPhaseSequence;
                        // The carrier is chosen before the state broadcast, once the freeze has
                        // ended and players are placed.
                        this.AssignBombModeCarrier(room);
                        this.BroadcastBombModeState(room, roundStart: true, null, null);
                    }
                    else if (string.Equals(room.BmPhase, "round_end", StringComparison.Ordinal))
                    {
                        room.BmPhase = "freeze";
                        room.BmPhaseEndsAt = Time.unscaledTime + 12f;
                        ++room.BmPhaseSequence;
                        // The pending winner and reason are broadcast before
                        // ResetBombModeRoundActors, because that reset clears them.
                        this.BroadcastBombModeState(room, roundStart: true, room.BmPendingWinner, room.BmPendingReason);
                        this.ResetBombModeRoundActors(room);
                        this.BroadcastBombModeRespawn(room, "freeze");
                    }
                    else if (string.Equals(room.BmPhase, "active", StringComparison.Ordinal))
                    {
                        // A timed-out round with no bomb planted is a "ct" win by time. If the
                        // bomb is planted, the deadline is zeroed, so this loop stops ending the
                        // round and leaves it to a defuse or to whatever else calls
                        // ResolveBombModeRound.
                        if (!room.BombPlanted)
                            this.ResolveBombModeRound(room, "ct", "time");
                        else
                            room.BmPhaseEndsAt = 0f;
                    }
                }
                // This resends the state whenever time passes BmNextStateAt. The loop itself never
                // moves BmNextStateAt.
                if ((double)Time.unscaledTime >= (double)room.BmNextStateAt)
                    this.BroadcastBombModeState(room, roundStart: false, null, null);
            }
        }

        /// <summary>
        /// Ends the current round. Winner "t" scores red and "ct" scores blue; any other string
        /// scores nobody but still ends the round. The bomb fields are cleared and the round
        /// counter advances. Winner, reason and MVP are stored as pending for the freeze broadcast
        /// that TickBombModeRooms sends 9 seconds later. An mvpPlayerId of 0 means "no explicit
        /// MVP", so ResolveBombModeMvpId falls back to the kill leader.
        /// </summary>
        private void ResolveBombModeRound(Room room, string winner, string reason, int mvpPlayerId = 0)
        {
            // An ended match or a non-bomb room is left untouched, so scores cannot change after
            // the match ends.
            if (!IsBombMode(room) || room.BmEnded) return;
            if (string.Equals(winner, "t", StringComparison.Ordinal))
                ++room.BmRedScore;
            else if (string.Equals(winner, "ct", StringComparison.Ordinal))
                ++room.BmBlueScore;
            room.BombPlanted = false;
            room.BombCarrier = null;
            room.BombOnGround = false;
            room.BombDefusingAt = 0f;
            ++room.BmRound;
            room.BmPendingWinner = winner;
            room.BmPendingReason = reason;
            room.BmPendingMvpId = mvpPlayerId;
            room.BmPhase = "round_end";
            room.BmPhaseEndsAt = Time.unscaledTime + 9f;
            ++room.BmPhaseSequence;
            // The round-end state goes out before the money messages.
            this.BroadcastBombModeState(room, roundStart: true, winner, reason);
            this.AwardBombModeRoundMoney(room, winner, reason);
        }

        /// <summary>
        /// Pays only human players, never bots. Every player whose Team equals the winner's colour
        /// gets 3250 and everyone else gets 1400; for example, a loser holding 800 ends with 2200.
        /// Any winner other than "t", including an unknown one, is treated as blue, and ServerMoney
        /// has no upper cap here.
        /// </summary>
        private void AwardBombModeRoundMoney(Room room, string winner, string reason)
        {
            string str = string.Equals(winner, "t", StringComparison.Ordinal) ? "red" : "blue";
            foreach (Player player in room.Players.Values)
            {
                bool flag = string.Equals(player.Team, str, StringComparison.Ordinal);
                int num = flag ? 3250 : 1400;
                player.ServerMoney += num;
                this.Broadcast(room, new JObject()
                {
                    ["type"] = "gn_bm_money",
                    ["playerId"] = (JToken) player.Id,
                    ["money"] = (JToken) player.ServerMoney,
                    ["amount"] = (JToken) num,
                    ["reason"] = flag ? "round_win" : "round_loss",
                    ["roundReason"] = (JToken) reason
                }, null);
            }
        }

        /// <summary>
        /// Clears every bot's HasBomb flag first, so at most one bot ends up flagged. It gives the
        /// bomb to the first alive red player in dictionary order, otherwise to the first red bot
        /// with no pending respawn. If neither exists, nothing is broadcast and the bomb is neither
        /// carried nor on the ground.
        /// </summary>
        private void AssignBombModeCarrier(Room room)
        {
            room.BombCarrier = null;
            room.BombOnGround = false;
            foreach (ServerBot serverBot in room.Bots.Values)
                serverBot.HasBomb = false;
            foreach (Player player in room.Players.Values)
            {
                if (!string.Equals(player.Team, "red", StringComparison.Ordinal) || !player.IsAlive) continue;
                room.BombCarrier = player.UserId;
                break;
            }
            if (room.BombCarrier == null)
            {
                foreach (ServerBot serverBot in room.Bots.Values)
                {
                    if (!string.Equals(serverBot.Team, "red", StringComparison.Ordinal) || (double)serverBot.RespawnAt > 0.0) continue;
                    serverBot.HasBomb = true;
                    room.BombCarrier = serverBot.UserId;
                    break;
                }
            }
            if (!string.IsNullOrEmpty(room.BombCarrier))
            {
                this.BroadcastBomb(room, new JObject()
                {
                    ["type"] = "gn_bomb_picked",
                    ["by"] = (JToken) room.BombCarrier,
                    ["carrier"] = (JToken) room.BombCarrier
                });
            }
        }

        /// <summary>
        /// Matches the chosen id against players first, then bots, and returns null when nobody has
        /// that id.
        /// </summary>
        private string ResolveBombModeMvpNick(Room room)
        {
            int key = ResolveBombModeMvpId(room);
            foreach (Player player in room.Players.Values)
            {
                if (player.Id == key)
                    return player.Nickname;
            }
            foreach (ServerBot serverBot in room.Bots.Values)
            {
                if (serverBot.PlayerId == key)
                    return serverBot.Nickname;
            }
            return null;
        }

        /// <summary>
        /// An explicit MVP, such as the defuser passed by HandleBombDefuseRequest, wins outright.
        /// Otherwise the highest ServerKills wins, using a strict comparison, so on a tie the
        /// earlier entry stays and players come before bots. For example, a player and a bot with 3
        /// kills each yield the player. Starting at -1 lets a zero-kill participant win, and an
        /// empty room yields 0.
        /// </summary>
        private int ResolveBombModeMvpId(Room room)
        {
            if (room.BmPendingMvpId != 0)
                return room.BmPendingMvpId;
            int num1 = 0;
            int num2 = -1;
            foreach (Player player in room.Players.Values)
            {
                if (player.ServerKills > num2)
                {
                    num2 = player.ServerKills;
                    num1 = player.Id;
                }
            }
            foreach (ServerBot serverBot in room.Bots.Values)
            {
                if (serverBot.ServerKills > num2)
                {
                    num2 = serverBot.ServerKills;
                    num1 = serverBot.PlayerId;
                }
            }
            return num1;
        }

        /// <summary>
        /// Clients receive the current phase and round with the reason, so the message is sent
        /// after the phase has been updated.
        /// </summary>
        private void BroadcastBombModeRespawn(Room room, string reason)
        {
            this.Broadcast(room, new JObject()
            {
                ["type"] = "gn_bm_respawn",
                ["roomName"] = (JToken) room.Name,
                ["reason"] = (JToken) reason,
                ["phase"] = (JToken) room.BmPhase,
                ["round"] = (JToken) room.BmRound
            }, null);
        }

        /// <summary>
        /// Resets the round. It clears grenades and weapon drops, restores every player to 100
        /// health and armor with cleared input and ammo, and marks each one as awaiting a respawn
        /// position. Only players that have a server actor are moved to a spawn. Bots with a live
        /// view are destroyed on clients and then respawned. The pending round result is cleared
        /// last, after the freeze broadcast has used it.
        /// </summary>
        private void ResetBombModeRoundActors(Room room)
        {
            this.ClearServerRoundGrenades(room);
            room.WeaponDrops.Clear();
            this.Broadcast(room, new JObject() { ["type"] = "gn_weapon_drops_cleared" }, null);
            foreach (Player player in room.Players.Values)
            {
                ResetServerPlayerInputState(player);
                ResetServerPlayerAmmo(player);
                player.IsAlive = true;
                player.ServerHealth = 100;
                player.ServerArmor = 100;
                player.ServerRespawnRequested = false;
                player.ServerRespawnAt = 0f;
                player.AwaitingRespawnPosition = true;
                if (player.ServerActor != null)
                    this.PlaceServerPlayerAtSpawn(room, player);
            }
            // The loop walks a copy of the bot collection, so the dictionary can change during
            // RespawnServerBot without breaking enumeration.
            foreach (ServerBot serverBot in ((IEnumerable<ServerBot>) room.Bots.Values.ToArray<ServerBot>()))
            {
                if (serverBot.ViewId != 0)
                {
                    room.Objects.Remove(serverBot.ViewId);
                    this.Broadcast(room, new JObject()
                    {
                        ["type"] = "gn_destroy",
                        ["viewId"] = (JToken) serverBot.ViewId,
                        ["ownerId"] = (JToken) serverBot.PlayerId,
                        ["reason"] = (JToken) "bm_round_reset"
                    }, null);
                }
                // Zeroing RespawnAt and DeathViewId before the respawn means no earlier death
                // timer carries into the new round.
                serverBot.RespawnAt = 0.0f;
                serverBot.DeathViewId = 0;
                this.RespawnServerBot(room, serverBot);
            }
            ConfigureServerBotGrenades(room, GameManager.instance, true);
            room.BmPendingWinner = null;
            room.BmPendingReason = null;
            room.BmPendingMvpId = 0;
        }

        /// <summary>
        /// Destroys the GameObject of every tracked grenade, empties the registry and tells clients
        /// to clean up as well.
        /// </summary>
        private void ClearServerRoundGrenades(Room room)
        {
            foreach (ServerGrenade serverGrenade in room.Grenades.Values)
            {
                if (serverGrenade.Root != null)
                    UnityEngine.Object.Destroy((UnityEngine.Object) serverGrenade.Root);
            }
            room.Grenades.Clear();
            this.Broadcast(room, new JObject() { ["type"] = "gn_bm_round_cleanup" }, null);
        }

        private void HandleBombPlantRequest(Room room, Player player, JObject message)
        {
            // A plant needs all of these: the active phase, no bomb already planted, and an alive
            // red player who is the recorded carrier. The carrier's user id is compared ignoring
            // case.
            if (!IsBombMode(room) || !string.Equals(room.BmPhase, "active", StringComparison.Ordinal) || room.BombPlanted || player == null || !player.IsAlive || !string.Equals(player.Team, "red", StringComparison.Ordinal) || !string.Equals(room.BombCarrier, player.UserId, StringComparison.OrdinalIgnoreCase))
                return;
            // The claimed position falls back to the player's own position and must lie within 6
            // units of it, since 36 is 6 squared. An offset of (3,0,5) gives 34 and is accepted;
            // (4,0,5) gives 41 and is ignored.
            Vector3 plantPos = ReadVector3(message["worldPos"], player.Position);
            if ((plantPos - player.Position).sqrMagnitude > 36f)
                return;
            room.BombPlanted = true;
            room.BombPlantedBy = player.UserId;
            room.BombCarrier = null;
            room.BombOnGround = false;
            // The site is copied from the message unchecked and may be null.
            room.BombSite = (string) message["site"];
            room.BombPosition = plantPos;
            room.BombPlantYaw = (float?) message["plantYaw"] ?? 0f;
            // The server keeps the 40-second fuse in unscaled time, while clients receive
            // wall-clock Unix milliseconds for the same 40 seconds.
            room.BombExplodeAt = Time.unscaledTime + 40f;
            room.BombDefusingAt = 0f;
            room.BombDefuserPlayerId = 0;
            this.BroadcastBomb(room, new JObject()
            {
                ["type"] = "gn_bomb_planted",
                ["by"] = (JToken) player.UserId,
                ["site"] = (JToken) room.BombSite,
                ["plantedAt"] = (JToken) DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["explodeAt"] = (JToken) (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 40000L),
                ["detonationSec"] = (JToken) 40,
                ["worldPos"] = (JToken) new JArray((object) room.BombPosition.x, (object) room.BombPosition.y, (object) room.BombPosition.z),
                ["plantYaw"] = (JToken) ((float?) message["plantYaw"] ?? 0f)
            });
            this.BroadcastBombModeState(room, false, null, null);
        }

        private void HandleBombDefuseStart(Room room, Player player, JObject message)
        {
            // Only one defuse can run at a time: any later start is ignored while BombDefusingAt
            // is set. The defuser must be an alive blue player with positive health and a server
            // actor.
            if (!IsBombMode(room) || !string.Equals(room.BmPhase, "active", StringComparison.Ordinal) || !room.BombPlanted || player == null || !player.IsAlive || player.ServerHealth <= 0 || !(player.ServerActor != null) || !string.Equals(player.Team, "blue", StringComparison.Ordinal) || ((double) room.BombDefusingAt > 0.0))
                return;
            // Records when the 5-second defuse may finish and who started it.
            room.BombDefusingAt = Time.unscaledTime + 5f;
            room.BombDefuserPlayerId = player.Id;
            this.BroadcastBomb(room, new JObject()
            {
                ["type"] = "gn_bomb_defuse_start",
                ["by"] = (JToken) player.UserId
            });
        }

        private void HandleBombDefuseRequest(Room room, Player player, JObject message)
        {
            // Completes only for the player who started the defuse, and only once the 5 seconds
            // are up. For example, a start at 200 accepts requests from 205 on; an early request
            // is ignored without cancelling the defuse.
            if (!IsBombMode(room) || !string.Equals(room.BmPhase, "active", StringComparison.Ordinal) || !room.BombPlanted || player == null || !player.IsAlive || player.ServerHealth <= 0 || !(player.ServerActor != null) || !string.Equals(player.Team, "blue", StringComparison.Ordinal) || room.BombDefuserPlayerId != player.Id || (double) room.BombDefusingAt <= 0.0 || (double) Time.unscaledTime < (double) room.BombDefusingAt)
                return;
            room.BombPlanted = false;
            room.BombDefusingAt = 0f;
            room.BombDefuserPlayerId = 0;
            this.BroadcastBomb(room, new JObject()
            {
                ["type"] = "gn_bomb_defused",
                ["by"] = (JToken) player.UserId
            });
            // Passing the defuser's id makes them the round MVP.
            this.ResolveBombModeRound(room, "ct", "defuse", player.Id);
        }

        private void HandleBombPickup(Room room, Player player, JObject message)
        {
            // A pickup needs an alive red player, a bomb lying on the ground with no carrier, and
            // an unplanted bomb.
            if (!IsBombMode(room) || room.BombPlanted || player == null || !player.IsAlive || !string.Equals(player.Team, "red", StringComparison.Ordinal) || !room.BombOnGround || !string.IsNullOrEmpty(room.BombCarrier))
                return;
            room.BombCarrier = player.UserId;
            room.BombOnGround = false;
            this.BroadcastBomb(room, new JObject()
            {
                ["type"] = "gn_bomb_picked",
                ["by"] = (JToken) player.UserId,
                ["carrier"] = (JToken) player.UserId
            });
        }

        private void HandleBombDrop(Room room, Player player, JObject message)
        {
            // Only the current carrier can drop the bomb, and this handler does not check that the
            // carrier is alive.
            if (!IsBombMode(room) || room.BombPlanted || player == null || !string.Equals(room.BombCarrier, player.UserId, StringComparison.OrdinalIgnoreCase))
                return;
            room.BombCarrier = null;
            room.BombOnGround = true;
            // The drop position comes from the message, with the player's last known position as
            // the fallback.
            room.BombPosition = ReadVector3(message["worldPos"], player.Position);
            this.BroadcastBomb(room, new JObject()
            {
                ["type"] = "gn_bomb_dropped",
                ["by"] = (JToken) player.UserId,
                ["worldPos"] = (JToken) new JArray((object) room.BombPosition.x, (object) room.BombPosition.y, (object) room.BombPosition.z)
            });
        }

        /// <summary>
        /// This is the server-initiated drop. It uses the actor's transform position when the
        /// player has a server actor and the last reported Position otherwise.
        /// </summary>
        private void DropBombForPlayer(Room room, Player player)
        {
            if (!IsBombMode(room) || player == null || !string.Equals(room.BombCarrier, player.UserId, StringComparison.OrdinalIgnoreCase) || room.BombPlanted)
                return;
            room.BombCarrier = null;
            room.BombOnGround = true;
            room.BombPosition = player.ServerActor != null ? player.ServerActor.transform.position : player.Position;
            this.BroadcastBomb(room, new JObject()
            {
                ["type"] = "gn_bomb_dropped",
                ["by"] = (JToken) player.UserId,
                ["worldPos"] = (JToken) new JArray((object) room.BombPosition.x, (object) room.BombPosition.y, (object) room.BombPosition.z)
            });
        }

        private void ServerBotPickBomb(Room room, ServerBot bot)
        {
            // A red bot takes the bomb only when it lies on the ground with no carrier. HasBomb is
            // set alongside BombCarrier so that ServerBotPlantBomb's checks pass later.
            if (!IsBombMode(room) || bot == null || !string.Equals(bot.Team, "red", StringComparison.Ordinal) || !room.BombOnGround || !string.IsNullOrEmpty(room.BombCarrier))
                return;
            bot.HasBomb = true;
            room.BombOnGround = false;
            room.BombCarrier = bot.UserId;
            this.BroadcastBomb(room, new JObject()
            {
                ["type"] = "gn_bomb_picked",
                ["by"] = (JToken) bot.UserId,
                ["carrier"] = (JToken) bot.UserId
            });
        }

        private void ServerBotPlantBomb(Room room, ServerBot bot, Vector3 position)
        {
            // The bot must both have its HasBomb flag and be the recorded carrier.
            if (!IsBombMode(room) || bot == null || !bot.HasBomb || room.BombPlanted || !string.Equals(room.BombCarrier, bot.UserId, StringComparison.OrdinalIgnoreCase))
                return;
            bot.HasBomb = false;
            room.BombCarrier = null;
            room.BombPlanted = true;
            room.BombOnGround = false;
            room.BombPlantedBy = bot.UserId;
            room.BombPosition = position;
            // The site letter is derived from the plant position through the bot navigation route
            // rather than supplied by a message.
            room.BombSite = BmBotNavRoute.GetSiteLetterAt(position).ToString();
            // The plant yaw is the bot's current facing, or 0 when it has no root object.
            room.BombPlantYaw = bot.Root != null ? bot.Root.transform.eulerAngles.y : 0f;
            room.BombExplodeAt = Time.unscaledTime + 40f;
            room.BombDefusingAt = 0f;
            room.BombDefuserPlayerId = 0;
            this.BroadcastBomb(room, new JObject()
            {
                ["type"] = "gn_bomb_planted",
                ["by"] = (JToken) bot.UserId,
                ["site"] = (JToken) room.BombSite,
                ["plantedAt"] = (JToken) DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["explodeAt"] = (JToken) (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 40000L),
                ["detonationSec"] = (JToken) 40,
                ["worldPos"] = (JToken) new JArray((object) position.x, (object) position.y, (object) position.z),
                ["plantYaw"] = (JToken) (bot.Root != null ? bot.Root.transform.eulerAngles.y : 0f)
            });
            this.BroadcastBombModeState(room, false, null, null);
        }

        private void ServerBotDefuseBomb(Room room, ServerBot bot)
        {
            // Bots need an active root, positive health and no pending respawn. Unlike the player
            // path, this check ignores the phase. Storing the bot's PlayerId as the defuser makes
            // HandleBombDefuseRequest reject any player while the bot holds the defuse.
            if (!IsBombMode(room) || bot == null || !string.Equals(bot.Team, "blue", StringComparison.Ordinal) || bot.Root == null || !bot.Root.activeInHierarchy || bot.Health <= 0 || (double) bot.RespawnAt > 0.0 || !room.BombPlanted || (double) room.BombDefusingAt > 0.0)
                return;
            room.BombDefusingAt = Time.unscaledTime + 5f;
            room.BombDefuserPlayerId = bot.PlayerId;
            this.BroadcastBomb(room, new JObject()
            {
                ["type"] = "gn_bomb_defuse_start",
                ["by"] = (JToken) bot.UserId
            });
        }

        private void HandleWeaponDrop(Room room, Player player, JObject message)
        {
            // Weapon drops are handled only in bomb-mode rooms and rooms for which
            // IsTdmServerBotRoom is true. They use the same 6-unit distance limit as planting.
            if (player == null || !IsTdmServerBotRoom(room) && !IsBombMode(room))
                return;
            Vector3 pos = ReadVector3(message["worldPos"], player.Position);
            if ((pos - player.Position).sqrMagnitude > 36f)
                return;
            // A missing weaponId becomes -1, which the ownership check rejects, and a missing
            // class defaults to "Rifle".
            int weaponId = (int?) message["weaponId"] ?? -1;
            string weaponClass = (string) message["weaponClass"] ?? "Rifle";
            // A drop whose class is "Bomb" skips the ownership check entirely.
            if (!string.Equals(weaponClass, "Bomb", StringComparison.Ordinal) && !CanServerPlayerDropWeapon(room, player, weaponId, (string) message["botUserId"]))
                return;
            string str = (string) message["dropId"];
            // The generated id combines the user id and frame number, so a second drop by the same
            // player in the same frame collides and is ignored by the duplicate check below.
            if (string.IsNullOrEmpty(str))
                str = "drop_" + player.UserId + "_" + Time.frameCount.ToString();
            if (room.WeaponDrops.ContainsKey(str))
                return;
            JObject message1 = this.BuildWeaponDrop(str, player.UserId, message, pos);
            if (message1 == null)
                return;
            room.WeaponDrops[str] = message1;
            // When the client reports that it already removed the weapon and this is not a bot
            // drop, the id leaves the picked-up set, so that entry cannot authorise the same drop
            // again.
            if ((bool?) message["inventoryUpdatedLocally"] == true && string.IsNullOrEmpty((string) message["botUserId"]))
                player.ServerPickedUpWeaponIds.Remove(weaponId);
            this.Broadcast(room, message1, null);
        }

        /// <summary>
        /// Negative ids are always rejected. A drop on behalf of a bot is allowed only when the
        /// requester is the room master and the named bot holds that id as its main, pistol or
        /// knife weapon. A player's own drop must match one of the six shop properties or an id the
        /// player picked up.
        /// </summary>
        private static bool CanServerPlayerDropWeapon(Room room, Player player, int weaponId, string botUserId)
        {
            if (weaponId < 0)
                return false;
            if (!string.IsNullOrEmpty(botUserId))
            {
                if (!string.Equals(room.MasterUserId, player.UserId, StringComparison.OrdinalIgnoreCase))
                    return false;
                foreach (ServerBot serverBot in room.Bots.Values)
                {
                    if (string.Equals(serverBot.UserId, botUserId, StringComparison.OrdinalIgnoreCase) && (serverBot.WeaponId == weaponId || serverBot.PistolWeaponId == weaponId || serverBot.KnifeWeaponId == weaponId))
                        return true;
                }
                return false;
            }
            return (int?) player.Properties["shopPrimary"] == weaponId || (int?) player.Properties["shopPistol"] == weaponId || (int?) player.Properties["shopKnife"] == weaponId || (int?) player.Properties["shopGrenadeHE"] == weaponId || (int?) player.Properties["shopGrenadeFlash"] == weaponId || (int?) player.Properties["shopGrenadeSmoke"] == weaponId || player.ServerPickedUpWeaponIds.Contains(weaponId);
        }
    }
}
