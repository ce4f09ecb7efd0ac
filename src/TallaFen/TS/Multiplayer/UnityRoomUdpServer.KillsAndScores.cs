/*
 * Keeps server-side kill, death, assist and team-score records for a room, and announces each
 * change to the room's clients. UpdatePlayerLifeState reads life-state RPCs that a client sends
 * about its own player object. In TDM server-bot rooms it confirms a death only after the server
 * has brought health to zero, then calls RegisterServerKill and AwardServerAssist and broadcasts
 * the new totals. RegisterServerKill credits the attacker, pays bomb-mode money, raises the TDM
 * team score and then checks whether a bomb-mode round is won by elimination. Player counters are
 * copied into Properties before they are broadcast as props-changed messages, so stored values and
 * clients agree.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Returns false in two cases only: a TDM server-bot room gets a death or revive claim
        /// while ServerHealth is still above zero. Every other path, including ignored messages,
        /// returns true.
        /// </summary>
        private bool UpdatePlayerLifeState(Room room, Player player, JObject message)
        {
            // A missing viewId becomes 0, which is then looked up like any other key.
            var viewId = message["viewId"] is JToken rawViewId ? rawViewId.Value<int>() : 0;
            // Messages about objects that are not the sender's own player object change nothing.
            if (!room.Objects.TryGetValue(viewId, out var obj) ||
                !(obj["isPlayerObject"]?.Value<bool>() ?? false) ||
                obj["ownerId"]?.Value<int>() != player.Id)
            {
                return true;
            }

            var method = message["method"] is JToken rawMethod ? rawMethod.Value<string>() : null;
            var params_ = message["params"] as JArray;

            // The state is the first parameter, read as a tagged value: tag "t" and value "v".
            var state = params_ != null && params_.Count > 0 ? params_[0] as JObject : null;
            if (method == "RPC_ServerPlayerLifeState" &&
                string.Equals(state?["t"]?.Value<string>(), "b", StringComparison.Ordinal))
            {
                // A missing or non-true "v" is treated as a death report.
                var alive = state["v"]?.Value<bool>() == true;
                if (IsTdmServerBotRoom(room))
                {
                    if (!alive && player.IsAlive)
                    {
                        // The server's own health decides. A death claim while health is positive
                        // is refused.
                        if (player.ServerHealth > 0)
                        {
                            return false;
                        }
                        player.IsAlive = false;
                        CancelServerPlayerReload(player);
                        DropBombForPlayer(room, player);
                        // Respawn is scheduled on game time, 3 seconds after the confirmed death.
                        player.ServerRespawnAt = Time.time + 3f;
                        player.ServerDeaths++;
                        // If LastDamageByPlayerId is 0, RegisterServerKill returns at once. The
                        // death still counts, but no one gets a kill.
                        RegisterServerKill(room, player.LastDamageByPlayerId, player.LastDamageWeaponId, player.LastDamageWeaponName);
                        // The assist goes to another damager who did more than 29 damage; 0 is
                        // stored when there is none.
                        player.ServerLastAssistId = AwardServerAssist(room, player, player.LastDamageByPlayerId);
                        // Cleared after the kill and assist are settled, so damage from this life
                        // does not carry into the next.
                        player.ServerDamageReceived = 0;
                        AdvanceServerVitalsSequence(player);
                        player.Properties["deaths"] = player.ServerDeaths;
                        BroadcastPlayerScore(room, player.Id, player.ServerKills, player.ServerDeaths);
                        if (player.ServerHealth <= 0) BroadcastServerTeamScore(room);
                        Debug.Log($"[UnityRoomServer] Confirmed player death: player={player.Id}; respawn available in 3 seconds.");
                    }
                    else if (alive && !player.IsAlive)
                    {
                        // A revive acknowledgement counts only after a server-side death. It sets
                        // a request flag and leaves IsAlive and ServerRespawnAt unchanged.
                        if (player.ServerHealth > 0)
                        {
                            return false;
                        }
                        // Accept the normal client respawn acknowledgement without overriding the 3 s server delay.
                        player.ServerRespawnRequested = true;
                    }
                    return true;
                }
                // Outside TDM server-bot rooms, the client's flag is taken as given.
                player.IsAlive = alive;
                return true;
            }

            // The legacy path applies only when the integer-tagged value equals the sender's own
            // id.
            var legacyRespawnPreview = method == "RPC_PlayerRespawnedPreview" &&
                                       state?["t"]?.Value<string>() == "i" &&
                                       state?["v"]?.Value<int>() == player.Id;
            if (!legacyRespawnPreview)
            {
                return true;
            }

            if (IsTdmServerBotRoom(room))
            {
                // As on the main path, this only sets the request flag, and only once server
                // health is depleted.
                if (player.ServerHealth <= 0)
                {
                    player.ServerRespawnRequested = true;
                    Debug.Log($"[UnityRoomServer] Accepted player respawn life-state: player={player.Id}; server delay expires at {player.ServerRespawnAt:F2}.");
                }
                return true;
            }
            player.IsAlive = true;
            return true;
        }

        /// <summary>
        /// Credits the attacker, whether a human player or a bot, with one kill, then updates
        /// mode-specific rewards and checks bomb-mode elimination. Attacker id 0 means no known
        /// damager.
        /// </summary>
        private void RegisterServerKill(
            Room room,
            int attackerId,
            int weaponId,
            string weaponName)
        {
            if (attackerId == 0)
            {
                return;
            }

            var attackerPlayer = room.Players.Values.FirstOrDefault(candidate => candidate.Id == attackerId);
            // The break means at most one player with this id is credited.
            foreach (var player in room.Players.Values.Where(candidate => candidate.Id == attackerId))
            {
                player.ServerKills++;
                player.Properties["kills"] = player.ServerKills;
                BroadcastPlayerScore(room, player.Id, player.ServerKills, player.ServerDeaths);
                break;
            }

            foreach (var bot in room.Bots.Values.Where(candidate => candidate.PlayerId == attackerId))
            {
                bot.ServerKills++;
                BroadcastBotScore(room, bot);
                break;
            }
            // The team comes from the human player if one was found, otherwise from a bot with
            // that PlayerId.
            var attackerTeam = attackerPlayer?.Team ??
                               room.Bots.Values.FirstOrDefault(candidate => candidate.PlayerId == attackerId)?.Team;
            // Only human attackers get the 300 kill reward in bomb mode. Bot attackers get none.
            if (attackerPlayer != null && IsBombMode(room))
            {
                attackerPlayer.ServerMoney += 300;
                Broadcast(room, new JObject
                {
                    ["type"] = "gn_bm_money",
                    ["playerId"] = attackerPlayer.Id,
                    ["money"] = attackerPlayer.ServerMoney,
                    ["reason"] = "kill",
                    ["amount"] = 300
                });
            }

            // Team score changes only when the room's "gm" property matches TDM, ignoring case.
            // Teams other than red or blue add nothing.
            var roomMode = room.Properties["gm"]?.Value<string>();
            if (string.Equals(roomMode, "TDM", StringComparison.OrdinalIgnoreCase))
            {
                if (attackerTeam == "red")
                {
                    room.ServerRedScore++;
                }
                else if (attackerTeam == "blue")
                {
                    room.ServerBlueScore++;
                }
            }

            // Called in every mode; the method returns at once unless bomb mode is in its active
            // phase.
            TryResolveBombModeElimination(room);

            Debug.Log($"[UnityRoomServer] Server credited kill: attacker={attackerId}, weapon={weaponName}({weaponId}), team={attackerTeam}.");
        }

        private void TryResolveBombModeElimination(Room room)
        {
            // Runs only during an active bomb-mode phase, and not while an explosion is being
            // handled.
            if (!IsBombMode(room) || !string.Equals(room.BmPhase, "active", StringComparison.OrdinalIgnoreCase) || room.BombExplosionInProgress)
            {
                return;
            }

            var redAlive = false;
            var blueAlive = false;
            foreach (var player in room.Players.Values)
            {
                // A player counts as alive only if IsAlive is set and server health is above zero.
                if (!player.IsAlive || player.ServerHealth <= 0)
                {
                    continue;
                }
                if (player.Team == "red")
                {
                    redAlive = true;
                }
                else if (player.Team == "blue")
                {
                    blueAlive = true;
                }
            }

            foreach (var bot in room.Bots.Values)
            {
                // A bot counts only with positive health, no pending respawn time and a non-null
                // Root.
                if (bot.Health <= 0 || bot.RespawnAt > 0 || bot.Root == null)
                {
                    continue;
                }
                if (bot.Team == "red")
                {
                    redAlive = true;
                }
                else if (bot.Team == "blue")
                {
                    blueAlive = true;
                }
            }

            // Once the bomb is planted, red ("t") wins by elimination only if every blue is down
            // and at least one red is alive. If all reds are down, this method leaves the round
            // alone.
            if (room.BombPlanted)
            {
                if (blueAlive || !redAlive)
                {
                    return;
                }
                Debug.Log("[UnityRoomServer] BM elimination resolved after plant: all CT eliminated.");
                ResolveBombModeRound(room, "t", "elimination");
                return;
            }

            // With both sides alive or both wiped out, nothing is decided. For example,
            // redAlive=true and blueAlive=false makes "t" the winner.
            if (redAlive == blueAlive)
            {
                return;
            }

            var winnerTeam = redAlive ? "t" : "ct";
            Debug.Log($"[UnityRoomServer] BM elimination resolved: winner={winnerTeam}, redAlive={redAlive}, blueAlive={blueAlive}.");
            ResolveBombModeRound(room, winnerTeam, "elimination");
        }

        /// <summary>
        /// Sends kills and deaths only. The overload below also sends assists.
        /// </summary>
        private void BroadcastPlayerScore(
            Room room,
            int playerId,
            int kills,
            int deaths)
        {
            Broadcast(room, new JObject
            {
                ["type"] = "gn_player_props_changed",
                ["playerId"] = playerId,
                ["props"] = new JObject
                {
                    ["kills"] = kills,
                    ["deaths"] = deaths
                }
            });
        }

        /// <summary>
        /// Chooses the assist from the damage the victim received, then credits whoever owns that
        /// id: a player is checked first, then a bot. Returns the credited id, or 0.
        /// </summary>
        private int AwardServerAssist(Room room, Player victim, int killerId)
        {
            var assistId = GetServerAssistCandidate(room, victim, killerId);
            if (assistId == 0)
            {
                return 0;
            }

            // Returning on the first match means a bot with the same id is never credited as well.
            foreach (var player in room.Players.Values.Where(candidate => candidate.Id == assistId))
            {
                player.ServerAssists++;
                player.Properties["assists"] = player.ServerAssists;
                BroadcastPlayerScore(room, player.Id, player.ServerKills, player.ServerDeaths, player.ServerAssists);
                return assistId;
            }

            foreach (var bot in room.Bots.Values.Where(candidate => candidate.PlayerId == assistId))
            {
                bot.ServerAssists++;
                BroadcastBotScore(room, bot);
                return assistId;
            }

            return 0;
        }

        /// <summary>
        /// Same selection as GetServerAssistCandidate, but from a bot victim's damage record. Only
        /// human players can receive this assist.
        /// </summary>
        private int AwardServerBotAssist(Room room, ServerBot victim, int killerId)
        {
            if (room == null || victim == null)
            {
                return 0;
            }

            var assistId = 0;
            // Starting at 29 with a strict greater-than means at least 30 damage is needed. For
            // example, {5:45, 7:30} with killer 9 goes 5 → id 5, then 30 ≤ 45 is skipped, so 5
            // gets the assist.
            var assistDamage = 29;
            foreach (var pair in victim.ServerDamageByPlayers)
            {
                // Id 0 and the killer are excluded. On equal damage the first entry in enumeration
                // order stays, because later ones fail the strict comparison.
                if (pair.Key == 0 || pair.Key == killerId || pair.Value <= assistDamage)
                {
                    continue;
                }

                assistId = pair.Key;
                assistDamage = pair.Value;
            }
            if (assistId == 0)
            {
                return 0;
            }

            foreach (var player in room.Players.Values.Where(candidate => candidate.Id == assistId))
            {
                player.ServerAssists++;
                player.Properties["assists"] = player.ServerAssists;
                BroadcastPlayerScore(room, player.Id, player.ServerKills, player.ServerDeaths, player.ServerAssists);
                Debug.Log($"[UnityRoomServer] Awarded assist: player={assistId}, damage={assistDamage}, botVictim={victim.PlayerId}, killer={killerId}.");
                return assistId;
            }
            return 0;
        }

        /// <summary>
        /// Returns the non-killer id with the most damage above 29, or 0 when nobody qualifies or
        /// the record is empty.
        /// </summary>
        private static int GetServerAssistCandidate(Room room, Player victim, int killerId)
        {
            if (room == null || victim == null || victim.ServerDamageReceivedFromPlayers.Count == 0)
            {
                return 0;
            }

            var assistId = 0;
            var assistDamage = 29;
            foreach (var pair in victim.ServerDamageReceivedFromPlayers)
            {
                if (pair.Key == 0 || pair.Key == killerId || pair.Value <= assistDamage)
                {
                    continue;
                }

                assistId = pair.Key;
                assistDamage = pair.Value;
            }

            return assistId;
        }

        /// <summary>
        /// Human players are searched before bots, so a shared id resolves to the player. Returns
        /// null for id 0 or no match.
        /// </summary>
        private static string GetServerPlayerNickname(Room room, int playerId)
        {
            if (room == null || playerId == 0)
            {
                return null;
            }
            foreach (var player in room.Players.Values)
            {
                if (player.Id == playerId)
                {
                    return player.Nickname;
                }
            }
            foreach (var bot in room.Bots.Values)
            {
                if (bot.PlayerId == playerId)
                {
                    return bot.Nickname;
                }
            }
            return null;
        }

        private void BroadcastPlayerScore(
            Room room,
            int playerId,
            int kills,
            int deaths,
            int assists)
        {
            Broadcast(room, new JObject
            {
                ["type"] = "gn_player_props_changed",
                ["playerId"] = playerId,
                ["props"] = new JObject
                {
                    ["kills"] = kills,
                    ["deaths"] = deaths,
                    ["assists"] = assists
                }
            });
        }

        /// <summary>
        /// Bots have no Properties, so their counters are sent straight from the ServerBot fields.
        /// </summary>
        private void BroadcastBotScore(Room room, ServerBot bot)
        {
            Broadcast(room, new JObject
            {
                ["type"] = "gn_player_props_changed",
                ["playerId"] = bot.PlayerId,
                ["props"] = new JObject
                {
                    ["kills"] = bot.ServerKills,
                    ["deaths"] = bot.ServerDeaths,
                    ["assists"] = bot.ServerAssists
                }
            });
        }

        private void BroadcastServerTeamScore(Room room)
        {
            // Room properties are written first, so the stored values match what is broadcast.
            room.Properties["teamredscore"] = room.ServerRedScore;
            room.Properties["teambluescore"] = room.ServerBlueScore;
            Broadcast(room, new JObject
            {
                ["type"] = "gn_room_props_changed",
                ["props"] = new JObject
                {
                    ["teamredscore"] = room.ServerRedScore,
                    ["teambluescore"] = room.ServerBlueScore
                }
            });
        }

        /// <summary>
        /// Needs a live player whose position was updated within the last 2 seconds of unscaled
        /// time. Returns false for an empty room.
        /// </summary>
        private static bool HasActiveTdmPlayer(Room room)
        {
            foreach (var player in room.Players.Values)
            {
                if (player.IsAlive &&
                    player.HasPosition &&
                    Time.unscaledTime - player.PositionUpdatedAt <= 2f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts the other bots on the same team with a lower Slot. For example, team slots 0, 2
        /// and 5 give the slot-5 bot an ordinal of 2. Bots with equal slots get the same ordinal.
        /// </summary>
        private static int GetServerBotTeamOrdinal(Room room, ServerBot bot)
        {
            var ordinal = 0;
            foreach (var candidate in room.Bots.Values)
            {
                if (!ReferenceEquals(candidate, bot) &&
                    candidate.Team == bot.Team &&
                    candidate.Slot < bot.Slot)
                {
                    ordinal++;
                }
            }
            return ordinal;
        }
    }
}
