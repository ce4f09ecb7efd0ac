// Stand-in of the game's servers: the rooms of the UDP game server (create, join, join-or-create,
// leave, list), the players' teams and the player list sent on each pick and after a leave, the relay of network
// objects, RPCs, snapshots and properties to the other players, weapon drops, and the match of a room it hosts: the
// clock from the room's time limit, the match end with its XP and each player's gold reward, the map vote and the
// next map.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed partial class GameUdp
    {
        private readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();

        private sealed class Room
        {
            public string Name;
            public int MaxPlayers = 20;
            public bool IsVisible = true;
            public bool IsOpen = true;
            public bool IsPersistent;
            public int MasterUserId;
            public int NextActorNumber;
            public readonly JObject Properties = new JObject();
            public readonly HashSet<string> LobbyProperties = new HashSet<string> { "map", "mapIndex", "mid", "gm" };
            public readonly List<Player> Players = new List<Player>();
            public readonly Dictionary<int, JObject> Objects = new Dictionary<int, JObject>();
            public readonly List<JObject> BufferedRpcs = new List<JObject>();
            public readonly Dictionary<string, JObject> WeaponDrops = new Dictionary<string, JObject>();
            /// <summary>When the running match's clock runs out; MinValue while no match runs.</summary>
            public DateTime MatchEndsAt = DateTime.MinValue;
            public DateTime NextTickAt;
            /// <summary>This match's kills by killer user id, and by the killer's team ("red", "blue").</summary>
            public readonly Dictionary<int, int> Kills = new Dictionary<int, int>();
            public readonly Dictionary<string, int> TeamKills = new Dictionary<string, int>();
            /// <summary>The maps of the running map vote (null while none runs), the players' votes and its end.</summary>
            public List<JObject> VoteOptions;
            public readonly Dictionary<int, int> Votes = new Dictionary<int, int>();
            public DateTime VoteEndsAt;
            /// <summary>When the player list goes out after a leave; MinValue while none is due.</summary>
            public DateTime PlayerListAt = DateTime.MinValue;
        }

        private sealed class Player
        {
            public int UserId;
            public int ActorNumber;
            public string Nickname;
            public readonly JObject Properties = new JObject();
        }

        /// <summary>Names of the rooms that are open now (for tests and the log).</summary>
        public string[] RoomNames()
        {
            lock (_store.Sync)
                return _rooms.Keys.ToArray();
        }

        private void HandleRoomMessage(Client client, User user, string type, JObject m)
        {
            EnsurePublicRooms();
            switch (type)
            {
                case "gn_create_room":
                    CreateRoom(client, m);
                    return;
                case "gn_join_room":
                    JoinRoom(client, m);
                    return;
                case "gn_join_or_create_room":
                    if (_rooms.ContainsKey(m["roomName"]?.ToString() ?? ""))
                        JoinRoom(client, m);
                    else
                        CreateRoom(client, m);
                    return;
                case "gn_leave_room":
                    LeaveRoom(client, true);
                    return;
                case "gn_get_room_list":
                    SendRoomList(client);
                    return;
            }
            Room room = client.Room;
            Player sender = room?.Players.FirstOrDefault(p => p.UserId == client.UserId);
            if (sender == null)
                return;
            var relayed = (JObject)m.DeepClone();
            relayed["senderId"] = sender.UserId;
            if (HandleModeMessage(client, room, sender, type, relayed))
                return;
            switch (type)
            {
                case "gn_instantiate":
                {
                    if (relayed["ownerId"] == null)
                        relayed["ownerId"] = sender.UserId;
                    int viewId = relayed["viewId"]?.Value<int>() ?? 0;
                    if (viewId > 0)
                        room.Objects[viewId] = (JObject)relayed.DeepClone();
                    Broadcast(room, relayed, client);
                    return;
                }
                case "gn_destroy":
                {
                    int viewId = relayed["viewId"]?.Value<int>() ?? 0;
                    room.Objects.Remove(viewId);
                    room.BufferedRpcs.RemoveAll(r => (r["viewId"]?.Value<int>() ?? 0) == viewId);
                    Broadcast(room, relayed, client);
                    return;
                }
                case "gn_serialize":
                    relayed["serverTs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    Broadcast(room, relayed, client);
                    return;
                case "gn_rpc":
                    RelayRpc(room, sender, client, relayed);
                    return;
                case "gn_set_room_props":
                    if (relayed["props"] is JObject roomProps)
                    {
                        room.Properties.Merge(roomProps, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                        Broadcast(room, new JObject { ["type"] = "gn_room_props_changed", ["props"] = roomProps.DeepClone() }, null);
                    }
                    return;
                case "gn_set_player_props":
                    SetPlayerProperties(room, relayed);
                    return;
                case "gn_set_master":
                {
                    int newMaster = relayed["newMasterId"]?.Value<int>() ?? 0;
                    if (room.Players.Any(p => p.UserId == newMaster))
                    {
                        room.MasterUserId = newMaster;
                        Broadcast(room, new JObject { ["type"] = "gn_master_changed", ["newMasterId"] = newMaster }, null);
                    }
                    return;
                }
                case "gn_request_existing_objects":
                    foreach (JObject item in room.Objects.Values)
                        Send(client, item);
                    return;
                case "gn_existing_objects_ack":
                    return;
                case "gn_player_kill":
                {
                    CountKill(relayed);
                    CountMatchKill(room, relayed);
                    Broadcast(room, relayed, client);
                    // Every player of the room, the killer's reporter too, shows the kill in its killfeed.
                    var feed = (JObject)relayed.DeepClone();
                    feed["type"] = "gn_killfeed";
                    Broadcast(room, feed, null);
                    return;
                }
                case "gn_weapon_drop":
                    // A weapon thrown into the world: every player sees it, and it lies there until picked up.
                    relayed["type"] = "gn_weapon_dropped";
                    relayed["by"] = relayed["botUserId"] ?? sender.UserId.ToString();
                    room.WeaponDrops[relayed["dropId"]?.ToString() ?? ""] = relayed;
                    Broadcast(room, relayed, null);
                    return;
                case "gn_weapon_pickup":
                {
                    if (!room.WeaponDrops.Remove(relayed["dropId"]?.ToString() ?? "", out JObject drop))
                        return;
                    var picked = (JObject)drop.DeepClone();
                    picked["type"] = "gn_weapon_picked";
                    picked["by"] = relayed["botUserId"] ?? sender.UserId.ToString();
                    picked["manual"] = relayed["manual"];
                    Broadcast(room, picked, null);
                    return;
                }
                case "gn_select_team":
                {
                    string team = relayed["team"]?.ToString();
                    sender.Properties["team"] = team == "red" ? 1 : team == "blue" ? 2 : 0;
                    SendPlayerList(room);
                    return;
                }
                case "gn_start_game":
                    StartMatch(room);
                    return;
                case "gn_map_vote" when room.VoteOptions != null:
                    CastVote(room, sender, relayed["mapIndex"]?.Value<int>() ?? -1);
                    return;
                case "dev_mod_action":
                {
                    bool allowed = user.AdminLevel >= 1;
                    Send(client, new JObject
                    {
                        ["type"] = "dev_mod_response", ["ok"] = allowed, ["action"] = relayed["action"], ["targetUserId"] = relayed["targetUserId"],
                        ["error"] = allowed ? null : "forbidden",
                    });
                    if (allowed)
                    {
                        ApplyDevAction(relayed);
                        Broadcast(room, relayed, client);
                    }
                    return;
                }
                default:
                    Broadcast(room, relayed, client);
                    return;
            }
        }

        /// <summary>
        /// What a moderator's action changes on the target account: bans and grants of gold, rubles, XP and skins. A grant of
        /// gold, rubles or a skin is told to every connected client, naming the target, whose own client then reloads it.
        /// </summary>
        private void ApplyDevAction(JObject m)
        {
            User target = _store.UserOrNull(m["targetUserId"]?.Value<int>() ?? 0);
            if (target == null)
                return;
            int delta = m["delta"]?.Value<int>() ?? 0;
            string changed = "dev_currency_changed";
            switch (m["action"]?.ToString())
            {
                case "ban_user":
                    _store.SetBan(target.Id, 1, m["reason"]?.ToString());
                    return;
                case "temp_ban_user":
                    _store.SetBan(target.Id, 2, m["reason"]?.ToString(), m["durationMinutes"]?.Value<int>() ?? 0);
                    return;
                case "unban_user":
                    _store.SetBan(target.Id, 0);
                    return;
                case "add_gold":
                    target.Gold = Math.Max(0, target.Gold + delta);
                    break;
                case "add_rubles":
                    target.Rubles = Math.Max(0, target.Rubles + delta);
                    break;
                case "add_xp":
                    target.Xp = Math.Max(0, target.Xp + delta);
                    return;
                case "add_skin":
                    _store.GiveSkin(target.Id, m["skinTemplateId"]?.Value<int>() ?? -1);
                    changed = "dev_skin_granted";
                    break;
                default:
                    return;
            }
            foreach (Client client in _byUser.Values)
                Send(client, new JObject { ["type"] = changed, ["targetUserId"] = target.Id });
        }

        private void EnsurePublicRooms()
        {
            foreach (JObject definition in _store.PublicRooms)
            {
                string name = definition["roomName"]?.ToString() ?? "";
                if (name.Length == 0 || _rooms.ContainsKey(name))
                    continue;
                _rooms[name] = NewRoom(name, definition, 0);
                _rooms[name].IsPersistent = true;
            }
        }

        private static Room NewRoom(string name, JObject m, int masterUserId)
        {
            var room = new Room
            {
                Name = name, MaxPlayers = Math.Clamp(m["maxPlayers"]?.Value<int>() ?? 20, 1, 64),
                IsVisible = m["isVisible"]?.Value<bool>() ?? true, IsOpen = m["isOpen"]?.Value<bool>() ?? true,
                MasterUserId = masterUserId,
            };
            if (m["customProperties"] is JObject props)
                room.Properties.Merge(props);
            foreach (JToken key in m["lobbyProperties"] as JArray ?? new JArray())
                room.LobbyProperties.Add(key.ToString());
            return room;
        }

        private void CreateRoom(Client client, JObject m)
        {
            string name = m["roomName"]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
                name = "room_" + _store.NextId();
            if (_rooms.ContainsKey(name))
            {
                Send(client, new JObject { ["type"] = "gn_create_room_failed", ["message"] = "Room exists" });
                return;
            }
            LeaveRoom(client, false);
            Room room = NewRoom(name, m, client.UserId);
            _rooms[name] = room;
            AddPlayer(room, client, m);
            SendJoined(client, room, true);
        }

        private void JoinRoom(Client client, JObject m)
        {
            string name = m["roomName"]?.ToString() ?? "";
            if (!_rooms.TryGetValue(name, out Room room))
            {
                Send(client, new JObject { ["type"] = "gn_join_room_failed", ["message"] = "Room not found", ["roomName"] = name });
                return;
            }
            if (client.Room == room)
            {
                SendJoined(client, room, false);
                return;
            }
            string refusal = !room.IsOpen ? "Room closed" : room.Players.Count >= room.MaxPlayers ? "Room full" : null;
            if (refusal != null)
            {
                Send(client, new JObject { ["type"] = "gn_join_room_failed", ["message"] = refusal, ["roomName"] = name });
                return;
            }
            LeaveRoom(client, false);
            if (room.MasterUserId == 0)
                room.MasterUserId = client.UserId;
            Player joining = AddPlayer(room, client, m);
            Broadcast(room, new JObject
            {
                ["type"] = "gn_player_joined", ["playerId"] = joining.UserId, ["userId"] = joining.UserId.ToString(),
                ["nickname"] = joining.Nickname, ["actorNumber"] = joining.ActorNumber,
            }, client);
            SendJoined(client, room, false);
            foreach (JObject item in room.Objects.Values)
                Send(client, item);
            if (room.BufferedRpcs.Count > 0)
                Send(client, new JObject { ["type"] = "gn_buffered_rpcs", ["rpcs"] = new JArray(room.BufferedRpcs.Select(r => r.DeepClone())) });
        }

        private Player AddPlayer(Room room, Client client, JObject m)
        {
            string nickname = m["nickname"]?.ToString();
            var player = new Player
            {
                UserId = client.UserId, ActorNumber = ++room.NextActorNumber,
                Nickname = string.IsNullOrWhiteSpace(nickname) ? client.Nickname : nickname,
            };
            User user = _store.UserOrNull(client.UserId);
            player.Properties["userId"] = client.UserId.ToString();
            player.Properties["kills"] = 0;
            player.Properties["deaths"] = 0;
            player.Properties["assists"] = 0;
            player.Properties["adminLevel"] = Math.Clamp(user?.AdminLevel ?? 0, 0, 5);
            player.Properties["dev"] = (user?.AdminLevel ?? 0) >= 1 ? "1" : "0";
            room.Players.Add(player);
            client.Room = room;
            return player;
        }

        private void SendJoined(Client client, Room room, bool creator)
        {
            var players = new JArray(room.Players.Select(p => new JObject
            {
                ["id"] = p.UserId, ["userId"] = p.UserId.ToString(), ["actorNumber"] = p.ActorNumber,
                ["nickname"] = p.Nickname, ["isMasterClient"] = p.UserId == room.MasterUserId,
                ["properties"] = p.Properties.DeepClone(),
            }));
            Send(client, new JObject
            {
                ["type"] = "gn_joined_room", ["roomName"] = room.Name,
                ["actorNumber"] = room.Players.First(p => p.UserId == client.UserId).ActorNumber,
                ["maxPlayers"] = room.MaxPlayers, ["isOpen"] = room.IsOpen, ["isVisible"] = room.IsVisible,
                ["isCreator"] = creator, ["roomProperties"] = room.Properties.DeepClone(), ["playerList"] = players,
                ["botPlayerList"] = new JArray(), ["gameState"] = "waiting",
                ["timeLimit"] = room.Properties["tl"]?.Value<int>() ?? 0,
                ["scoreLimit"] = room.Properties["sl"]?.Value<int>() ?? 0, ["scoreboard"] = new JArray(),
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
            });
        }

        private void SendRoomList(Client client)
        {
            var rooms = new JArray();
            foreach (Room room in _rooms.Values.Where(r => r.IsVisible && r.IsOpen))
            {
                var props = new JObject();
                foreach (string key in room.LobbyProperties)
                {
                    if (room.Properties.TryGetValue(key, out JToken value))
                        props[key] = value.DeepClone();
                }
                rooms.Add(new JObject
                {
                    ["name"] = room.Name, ["playerCount"] = room.Players.Count, ["maxPlayers"] = room.MaxPlayers,
                    ["isOpen"] = room.IsOpen, ["customProperties"] = props,
                });
            }
            Send(client, new JObject { ["type"] = "gn_room_list", ["rooms"] = rooms });
        }

        /// <summary>Takes the client out of its room: its objects go, the master passes on, an empty room closes.</summary>
        private void LeaveRoom(Client client, bool notify)
        {
            Room room = client.Room;
            if (room == null)
                return;
            client.Room = null;
            room.Players.RemoveAll(p => p.UserId == client.UserId);
            foreach (int viewId in room.Objects.Where(o => (o.Value["ownerId"]?.Value<int>() ?? 0) == client.UserId).Select(o => o.Key).ToList())
            {
                room.Objects.Remove(viewId);
                room.BufferedRpcs.RemoveAll(r => (r["viewId"]?.Value<int>() ?? 0) == viewId);
                Broadcast(room, new JObject { ["type"] = "gn_destroy", ["viewId"] = viewId, ["ownerId"] = client.UserId }, null);
            }
            if (notify)
                Send(client, new JObject { ["type"] = "gn_left_room", ["roomName"] = room.Name, ["timestamp"] = DateTime.UtcNow.ToString("o") });
            Broadcast(room, new JObject { ["type"] = "gn_player_left", ["playerId"] = client.UserId, ["userId"] = client.UserId.ToString() }, null);
            // The clients handle a player list at once but gn_player_left from their message queue: the list follows a
            // second later, so that their team lists drop the leaver.
            room.PlayerListAt = DateTime.UtcNow.AddSeconds(1);
            if (room.Players.Count == 0)
            {
                room.MasterUserId = 0;
                room.MatchEndsAt = DateTime.MinValue;
                room.VoteOptions = null;
                if (!room.IsPersistent)
                    _rooms.Remove(room.Name);
                return;
            }
            if (room.MasterUserId == client.UserId)
            {
                room.MasterUserId = room.Players[0].UserId;
                Broadcast(room, new JObject { ["type"] = "gn_master_changed", ["newMasterId"] = room.MasterUserId }, null);
            }
        }

        /// <summary>The room's players with their teams, from which the client rebuilds its team lists.</summary>
        private void SendPlayerList(Room room)
        {
            Broadcast(room, new JObject
            {
                ["type"] = "gn_player_list_updated",
                ["playerList"] = new JArray(room.Players.Select(p => new JObject
                {
                    ["id"] = p.UserId, ["userId"] = p.UserId.ToString(), ["nickname"] = p.Nickname, ["team"] = TeamOf(p) ?? "",
                })),
            }, null);
        }

        /// <summary>All* and Others* go to the others (the sender ran it already), MasterClient to the master, Player to one.</summary>
        private void RelayRpc(Room room, Player sender, Client from, JObject rpc)
        {
            string target = rpc["target"]?.ToString() ?? "Others";
            if (rpc["buffered"]?.Value<bool>() == true)
                room.BufferedRpcs.Add((JObject)rpc.DeepClone());
            if (target == "Player")
            {
                int to = rpc["targetPlayerId"]?.Value<int>() ?? 0;
                if (_byUser.TryGetValue(to, out Client client) && client.Room == room)
                    Send(client, rpc);
                return;
            }
            if (target == "MasterClient")
            {
                if (room.MasterUserId != sender.UserId && _byUser.TryGetValue(room.MasterUserId, out Client master))
                    Send(master, rpc);
                return;
            }
            Broadcast(room, rpc, from);
        }

        private void SetPlayerProperties(Room room, JObject m)
        {
            int target = m["targetPlayerId"]?.Value<int>() ?? 0;
            Player player = room.Players.FirstOrDefault(p => p.UserId == target);
            if (!(m["props"] is JObject props) || player == null)
                return;
            props.Remove("adminLevel");
            props.Remove("dev");
            player.Properties.Merge(props, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            Broadcast(room, new JObject { ["type"] = "gn_player_props_changed", ["playerId"] = target, ["props"] = props.DeepClone() }, null);
        }

        /// <summary>Kills reported by the players count into the stored stats and the kill quests.</summary>
        private void CountKill(JObject kill)
        {
            if (kill["collectWeaponStats"]?.Value<bool>() == false)
                return;
            User killer = _store.UserOrNull(kill["killerId"]?.ToString());
            User victim = _store.UserOrNull(kill["victimId"]?.ToString());
            if (victim != null)
                victim.Deaths++;
            if (killer == null || killer == victim)
                return;
            killer.Kills++;
            int weaponId = kill["killerWeaponId"]?.Value<int>() ?? -1;
            if (weaponId >= 0)
            {
                if (!killer.WeaponStats.TryGetValue(weaponId, out int[] stats))
                    killer.WeaponStats[weaponId] = stats = new int[2];
                stats[0]++;
            }
            _store.AddQuestProgress(killer.Id, "kill", 1);
        }

        // ----------------------------------------------------------------- the match of a hosted room

        private const int XpPerKill = 10;
        private const int XpForWin = 50;
        private const int GoldPerMatch = 10;
        private const int VoteSeconds = 20;
        /// <summary>The client's map vote has this many slots.</summary>
        private const int MaxVoteMaps = 9;

        /// <summary>
        /// The master asks for the start once its map is loaded (GameManager.RequestServerGameStart; never in a
        /// matchmaking room): the clock runs from the room's "tl" (seconds). Bomb rooms run on their own state messages
        /// (Stalker rooms on their phases, GameUdpStalker.cs); a match or a vote under way goes on.
        /// </summary>
        private void StartMatch(Room room)
        {
            int limit = (int)Math.Round(room.Properties["tl"]?.Value<double>() ?? 0);
            string mode = room.Properties["gm"]?.ToString() ?? "";
            if (limit <= 0 || mode is "BM" or "BMNO" or "BombMode" || room.MatchEndsAt != DateTime.MinValue || room.VoteOptions != null)
                return;
            room.Kills.Clear();
            room.TeamKills.Clear();
            room.MatchEndsAt = DateTime.UtcNow.AddSeconds(limit);
            room.NextTickAt = DateTime.UtcNow.AddSeconds(1);
            Broadcast(room, new JObject
            {
                ["type"] = "gn_game_started", ["timeLeft"] = limit,
                ["scoreLimit"] = (int)Math.Round(room.Properties["sl"]?.Value<double>() ?? 0),
            }, null);
        }

        /// <summary>
        /// Once a second: the running matches' timer ticks, the end at the limit; the votes that ran out end. A player
        /// list that is due goes out.
        /// </summary>
        private void TickMatches()
        {
            DateTime now = DateTime.UtcNow;
            foreach (Room room in _rooms.Values)
            {
                if (room.PlayerListAt != DateTime.MinValue && now >= room.PlayerListAt)
                {
                    room.PlayerListAt = DateTime.MinValue;
                    SendPlayerList(room);
                }
                if (room.VoteOptions != null && now >= room.VoteEndsAt)
                    EndVote(room);
                if (room.MatchEndsAt == DateTime.MinValue || now < room.NextTickAt)
                    continue;
                int timeLeft = Math.Max(0, (int)Math.Ceiling((room.MatchEndsAt - now).TotalSeconds));
                room.NextTickAt = room.NextTickAt.AddSeconds(1);
                Broadcast(room, new JObject { ["type"] = "gn_timer_tick", ["timeLeft"] = timeLeft }, null);
                if (timeLeft == 0)
                    EndMatch(room);
            }
        }

        /// <summary>A kill counts for its killer and the killer's team; one by the victim's own hand or by the world for none.</summary>
        private static void CountMatchKill(Room room, JObject kill)
        {
            int killer = kill["killerPhotonId"]?.Value<int>() ?? 0;
            if (killer == 0 || killer == (kill["victimPhotonId"]?.Value<int>() ?? 0))
                return;
            int killerId = kill["killerId"]?.Value<int>() ?? 0;
            if (killerId > 0)
                room.Kills[killerId] = room.Kills.GetValueOrDefault(killerId) + 1;
            string team = kill["killerTeam"]?.ToString();
            if (team == "red" || team == "blue")
                room.TeamKills[team] = room.TeamKills.GetValueOrDefault(team) + 1;
        }

        /// <summary>The player's "team" property as the client sends it (1 red, 2 blue).</summary>
        private static string TeamOf(Player player)
        {
            string team = player.Properties["team"]?.ToString();
            return team == "1" ? "red" : team == "2" ? "blue" : team;
        }

        /// <summary>
        /// Time is up: the team with more kills wins; each player earns XpPerKill per kill and XpForWin on the
        /// winning team, and GoldPerMatch gold into his balance. Then the map vote starts.
        /// </summary>
        private void EndMatch(Room room)
        {
            room.MatchEndsAt = DateTime.MinValue;
            int red = room.TeamKills.GetValueOrDefault("red"), blue = room.TeamKills.GetValueOrDefault("blue");
            string winner = red > blue ? "red" : blue > red ? "blue" : null;
            var awards = new JArray();
            var rewards = new JArray();
            foreach (Player player in room.Players)
            {
                User user = _store.UserOrNull(player.UserId);
                if (user != null)
                {
                    user.Gold += GoldPerMatch;
                    rewards.Add(new JObject
                    {
                        ["userId"] = player.UserId, ["nickname"] = player.Nickname, ["avatarUrl"] = user.ProfileImage,
                        ["rewardType"] = "gold", ["nameText"] = "+" + GoldPerMatch, ["amount"] = GoldPerMatch,
                    });
                }
                int kills = room.Kills.GetValueOrDefault(player.UserId);
                bool won = winner != null && TeamOf(player) == winner;
                awards.Add(new JObject
                {
                    ["userId"] = player.UserId, ["nickname"] = player.Nickname, ["earnedXp"] = kills * XpPerKill + (won ? XpForWin : 0),
                    ["kills"] = kills, ["teamWon"] = won,
                });
            }
            Broadcast(room, new JObject
            {
                ["type"] = "gn_game_over", ["reason"] = "Time limit Reached!", ["xpAwards"] = awards, ["rewards"] = rewards,
            }, null);
            StartVote(room);
        }

        /// <summary>The vote's maps: those this server's rooms of the mode are on, the room's own first, each once.</summary>
        private void StartVote(Room room)
        {
            string mode = room.Properties["gm"]?.ToString() ?? "";
            var options = new List<JObject>();
            foreach (Room other in _rooms.Values.Where(r => r != room && (r.Properties["gm"]?.ToString() ?? "") == mode).Prepend(room))
            {
                int index = other.Properties["mapIndex"]?.Value<int>() ?? -1;
                string name = other.Properties["map"]?.ToString() ?? "";
                if (index >= 0 && options.Count < MaxVoteMaps && !options.Any(o => (int)o["index"] == index || (string)o["name"] == name))
                    options.Add(new JObject { ["index"] = index, ["name"] = name });
            }
            if (options.Count == 0)
                return;
            room.VoteOptions = options;
            room.Votes.Clear();
            room.VoteEndsAt = DateTime.UtcNow.AddSeconds(VoteSeconds);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Broadcast(room, new JObject
            {
                ["type"] = "gn_map_vote_start", ["mapIndices"] = new JArray(options.Select(o => o["index"])),
                ["mapNames"] = new JArray(options.Select(o => o["name"])), ["secondsLeft"] = VoteSeconds,
                ["voteStartsAt"] = now, ["voteEndsAt"] = now + VoteSeconds * 1000L,
            }, null);
        }

        private JObject VoteCounts(Room room)
        {
            var votes = new JObject();
            foreach (JObject option in room.VoteOptions)
                votes[option["index"].ToString()] = room.Votes.Values.Count(v => v == (int)option["index"]);
            return votes;
        }

        /// <summary>A vote for one of the offered maps; every player hears the counts, and the vote ends once all have voted.</summary>
        private void CastVote(Room room, Player voter, int mapIndex)
        {
            if (!room.VoteOptions.Any(o => (int)o["index"] == mapIndex))
                return;
            room.Votes[voter.UserId] = mapIndex;
            JObject votes = VoteCounts(room);
            int secondsLeft = Math.Max(0, (int)Math.Ceiling((room.VoteEndsAt - DateTime.UtcNow).TotalSeconds));
            foreach (Player player in room.Players)
            {
                var update = new JObject { ["type"] = "gn_map_vote_update", ["votes"] = votes.DeepClone(), ["votingOpen"] = true, ["secondsLeft"] = secondsLeft };
                if (room.Votes.TryGetValue(player.UserId, out int own))
                    update["yourVoteIndex"] = own;
                if (_byUser.TryGetValue(player.UserId, out Client client) && client.Room == room)
                    Send(client, update);
            }
            if (room.Players.All(p => room.Votes.ContainsKey(p.UserId)))
                EndVote(room);
        }

        /// <summary>The most voted map wins (the first offered on a tie or with no votes), and the room loads it.</summary>
        private void EndVote(Room room)
        {
            JObject votes = VoteCounts(room);
            JObject winner = room.VoteOptions.OrderByDescending(o => (int)votes[o["index"].ToString()]).First();
            room.VoteOptions = null;
            Broadcast(room, new JObject
            {
                ["type"] = "gn_map_vote_end", ["winnerMapIndex"] = winner["index"], ["winnerMapName"] = winner["name"], ["votes"] = votes,
            }, null);
            Broadcast(room, new JObject { ["type"] = "gn_load_next_map", ["mapIndex"] = winner["index"], ["map"] = winner["name"] }, null);
        }

        private void Broadcast(Room room, JObject message, Client except)
        {
            string json = message.ToString(Newtonsoft.Json.Formatting.None);
            foreach (Player player in room.Players.ToList())
            {
                if (_byUser.TryGetValue(player.UserId, out Client client) && client != except && client.Room == room)
                    SendJson(client, json);
            }
        }
    }
}
