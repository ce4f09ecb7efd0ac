// Stand-in of the game's servers: the game server over UDP in the scripts' wire format
// ('S','T', version 1, type: 1 ping, 2 pong, 3 JSON, 4 JSON fragment). This file holds the transport,
// the clients, registration, dev status and matchmaking; rooms and their matches are in GameUdpRooms.cs, the Stalker
// and Mad Santa rooms in GameUdpStalker.cs and GameUdpSanta.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    internal sealed partial class GameUdp : IDisposable
    {
        private const ushort Magic = 0x5453;
        private const byte Version = 1;
        private const byte TypePing = 1;
        private const byte TypePong = 2;
        private const byte TypeJson = 3;
        private const byte TypeFragment = 4;
        private const int PingSize = 16;
        private const int FragmentHeaderSize = 12;
        private const int FragmentPayload = 1000;
        private const int MaxJsonBytes = 60 * 1024;

        private readonly Store _store;
        private readonly UdpClient _socket;
        private readonly Thread _thread;
        private volatile bool _running = true;
        private uint _nextFragmentId;
        private DateTime _nextSweep = DateTime.UtcNow;
        private readonly Dictionary<string, Client> _clients = new Dictionary<string, Client>();
        private readonly Dictionary<int, Client> _byUser = new Dictionary<int, Client>();
        private readonly Dictionary<string, List<Client>> _queues = new Dictionary<string, List<Client>>();
        private readonly Dictionary<string, RankedMatch> _ranked = new Dictionary<string, RankedMatch>();

        public int Port { get; }

        private sealed class Client
        {
            public string Key;
            public IPEndPoint Remote;
            public int UserId;
            public string Token = "";
            public string Nickname = "";
            public Room Room;
            public JArray Pool = new JArray();
            public DateTime LastSeen = DateTime.UtcNow;
        }

        /// <summary>A ranked match waiting for its players' confirmations.</summary>
        private sealed class RankedMatch
        {
            public List<Client> Players;
            public readonly HashSet<Client> Accepted = new HashSet<Client>();
            public JObject Start;
        }

        public GameUdp(Store store, int port)
        {
            _store = store;
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            _socket.Client.ReceiveTimeout = 250;
            store.PushGame = (userId, message) =>
            {
                if (_byUser.TryGetValue(userId, out Client client))
                    Send(client, message);
            };
            Port = ((IPEndPoint)_socket.Client.LocalEndPoint).Port;
            _thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "StandInGameUdp" };
            _thread.Start();
        }

        public void Dispose()
        {
            _running = false;
            _socket.Close();
            _thread.Join(1000);
        }

        private void ReceiveLoop()
        {
            while (_running)
            {
                byte[] data;
                var remote = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    data = _socket.Receive(ref remote);
                }
                catch (SocketException)
                {
                    data = null;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                lock (_store.Sync)
                {
                    try
                    {
                        if (data != null)
                            Process(data, remote);
                        TickMatches();
                        TickModes();
                        if (DateTime.UtcNow >= _nextSweep)
                            DropSilentClients();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("[stand-in game udp] " + e.Message);
                    }
                }
            }
        }

        private void Process(byte[] data, IPEndPoint remote)
        {
            if (data.Length < 4 || BitConverter.ToUInt16(data, 0) != Magic || data[2] != Version)
                return;
            if (data[3] == TypePing && data.Length >= PingSize)
            {
                Client client = GetOrCreate(remote);
                byte[] pong = new byte[PingSize];
                Buffer.BlockCopy(data, 0, pong, 0, PingSize);
                pong[3] = TypePong;
                SendRaw(client, pong);
                return;
            }
            if (data[3] != TypeJson || data.Length < 8)
                return;
            uint length = BitConverter.ToUInt32(data, 4);
            if (length == 0 || length > MaxJsonBytes || data.Length < 8 + length)
                return;
            // Bad JSON throws into the receive loop, which logs it and goes on.
            JObject message = JObject.Parse(Encoding.UTF8.GetString(data, 8, (int)length));
            Handle(GetOrCreate(remote), message);
        }

        private Client GetOrCreate(IPEndPoint remote)
        {
            string key = remote.Address + ":" + remote.Port;
            if (_clients.TryGetValue(key, out Client client))
            {
                client.LastSeen = DateTime.UtcNow;
                return client;
            }
            client = new Client { Key = key, Remote = remote };
            _clients[key] = client;
            Send(client, new JObject
            {
                ["type"] = "connected", ["clientId"] = key, ["server"] = "stand-in-game-server",
                ["transport"] = "udp", ["timestamp"] = DateTime.UtcNow.ToString("o"),
            });
            return client;
        }

        private void DropSilentClients()
        {
            _nextSweep = DateTime.UtcNow.AddSeconds(5);
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-30);
            foreach (Client client in _clients.Values.Where(c => c.LastSeen < cutoff).ToList())
                Forget(client);
        }

        private void Forget(Client client)
        {
            LeaveRoom(client, false);
            LeaveQueue(client);
            _clients.Remove(client.Key);
            if (client.UserId > 0 && _byUser.TryGetValue(client.UserId, out Client current) && current == client)
                _byUser.Remove(client.UserId);
        }

        private void Handle(Client client, JObject m)
        {
            string type = m["type"]?.ToString() ?? "";
            switch (type)
            {
                case "ping":
                    Send(client, new JObject { ["type"] = "pong", ["t"] = m["t"] });
                    return;
                case "gn_transport_capabilities":
                    return;
                case "register_player":
                    Register(client, m);
                    return;
            }
            User user = client.UserId > 0 ? _store.UserOrNull(client.UserId) : null;
            if (user == null)
            {
                if (type.StartsWith("gn_create", StringComparison.Ordinal))
                    Send(client, new JObject { ["type"] = "gn_create_room_failed", ["message"] = "Not registered" });
                else if (type.StartsWith("gn_join", StringComparison.Ordinal))
                    Send(client, new JObject { ["type"] = "gn_join_room_failed", ["message"] = "Not registered" });
                return;
            }
            switch (type)
            {
                case "check_dev":
                {
                    int level = Math.Clamp(user.AdminLevel, 0, 5);
                    Send(client, new JObject { ["type"] = "dev_status", ["userId"] = user.Id.ToString(), ["isDeveloper"] = level >= 1, ["adminLevel"] = level });
                    return;
                }
                case "start_matchmaking":
                    StartMatchmaking(client, m);
                    return;
                case "cancel_matchmaking":
                    LeaveQueue(client);
                    Send(client, new JObject { ["type"] = "cancel_matchmaking_response", ["status"] = "cancelled" });
                    return;
                case "accept_match":
                case "reject_match":
                    AnswerRankedMatch(client, type, m["matchId"]?.ToString() ?? "");
                    return;
            }
            // Match-room notes answer on the social socket, where the menu reads active_match_room.
            if (!_store.NoteMatchMessage(user, type, m))
                HandleRoomMessage(client, user, type, m);
        }

        private void Register(Client client, JObject m)
        {
            int userId = m["userId"]?.Value<int>() ?? 0;
            string token = m["sessionToken"]?.ToString() ?? m["token"]?.ToString() ?? "";
            User user = _store.Authorize(userId, token);
            if (user == null)
            {
                Send(client, new JObject { ["type"] = "register_player_response", ["status"] = "error", ["message"] = "Invalid session" });
                return;
            }
            if (client.UserId > 0 && client.UserId != user.Id)
                _byUser.Remove(client.UserId);
            if (_byUser.TryGetValue(user.Id, out Client existing) && existing != client)
            {
                LeaveRoom(existing, true);
                LeaveQueue(existing);
            }
            client.UserId = user.Id;
            client.Token = token;
            client.Nickname = string.IsNullOrWhiteSpace(m["nickname"]?.ToString()) ? user.Nickname : m["nickname"].ToString();
            _byUser[user.Id] = client;
            Send(client, new JObject
            {
                ["type"] = "register_player_response", ["status"] = "success", ["userId"] = user.Id.ToString(),
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
            });
        }

        // ----------------------------------------------------------------- matchmaking

        private void StartMatchmaking(Client client, JObject m)
        {
            string gameType = m["gameType"]?.ToString() ?? "";
            LeaveQueue(client);
            if (client.Room != null)
            {
                Send(client, new JObject { ["type"] = "matchmaking_response", ["status"] = "error", ["message"] = "Leave the room first" });
                return;
            }
            if (!_queues.TryGetValue(gameType, out var queue))
                _queues[gameType] = queue = new List<Client>();
            client.Pool = m["mapPool"] as JArray ?? new JArray();
            queue.Add(client);
            Send(client, new JObject { ["type"] = "matchmaking_response", ["status"] = "searching", ["gameType"] = gameType, ["queueSize"] = queue.Count });
            int matchSize = Math.Max(1, _store.CasualMatchSize);
            if (queue.Count < matchSize)
                return;
            List<Client> players = queue.Take(matchSize).ToList();
            queue.RemoveRange(0, players.Count);
            JObject map = PickMap(players);
            string matchId = "mm_" + _store.NextId();
            var start = new JObject
            {
                ["status"] = "matched", ["casual"] = true, ["matchId"] = matchId, ["roomName"] = matchId,
                ["gameType"] = gameType, ["mapIndex"] = map?["index"]?.Value<int>() ?? -1,
                ["mapName"] = map?["name"]?.ToString() ?? "", ["playerCount"] = players.Count, ["maxPlayers"] = 10,
                ["startsInMs"] = 6000, ["players"] = new JArray(players.Select(p => p.UserId)),
            };
            if (_store.RankedGameTypes.Contains(gameType))
            {
                OfferRankedMatch(players, start);
                return;
            }
            foreach (Client player in players)
            {
                JObject matched = (JObject)start.DeepClone();
                matched["type"] = "matchmaking_response";
                Send(player, matched);
                JObject go = (JObject)start.DeepClone();
                go["type"] = "mm_match_start";
                Send(player, go);
            }
        }

        /// <summary>Ranked: every player gets match_found with an opponent; all accepting starts the match, one refusing ends it.</summary>
        private void OfferRankedMatch(List<Client> players, JObject start)
        {
            start["casual"] = false;
            _ranked[start["matchId"].ToString()] = new RankedMatch { Players = players, Start = start };
            foreach (Client player in players)
            {
                User opponent = _store.UserOrNull(players.First(p => p != player).UserId) ?? new User();
                Send(player, new JObject
                {
                    ["type"] = "match_found", ["matchId"] = start["matchId"], ["casual"] = false,
                    ["opponent"] = new JObject { ["id"] = opponent.Id, ["username"] = opponent.Nickname, ["avatar_url"] = opponent.ProfileImage, ["rating"] = opponent.MmMmr },
                });
            }
        }

        private void AnswerRankedMatch(Client client, string type, string matchId)
        {
            if (!_ranked.TryGetValue(matchId, out RankedMatch match) || !match.Players.Contains(client))
            {
                Send(client, new JObject { ["type"] = type + "_response", ["status"] = "error", ["message"] = "Match not found" });
                return;
            }
            bool accept = type == "accept_match";
            if (accept)
                match.Accepted.Add(client);
            else
                _ranked.Remove(matchId);
            Send(client, new JObject { ["type"] = type + "_response", ["status"] = accept ? "accepted" : "rejected", ["matchId"] = matchId });
            foreach (Client other in match.Players.Where(p => p != client))
                Send(other, new JObject { ["type"] = accept ? "opponent_accepted" : "opponent_rejected", ["matchId"] = matchId });
            if (!accept || match.Accepted.Count < match.Players.Count)
                return;
            _ranked.Remove(matchId);
            foreach (Client player in match.Players)
            {
                JObject go = (JObject)match.Start.DeepClone();
                go["type"] = "mm_match_start";
                Send(player, go);
            }
        }

        /// <summary>The first map of the first player's pool that every player offered; else that player's first.</summary>
        private static JObject PickMap(List<Client> players)
        {
            var first = players[0].Pool.OfType<JObject>().ToList();
            foreach (JObject map in first)
            {
                int index = map["index"]?.Value<int>() ?? -1;
                if (players.All(p => p.Pool.OfType<JObject>().Any(o => (o["index"]?.Value<int>() ?? -2) == index)))
                    return map;
            }
            return first.FirstOrDefault();
        }

        private void LeaveQueue(Client client)
        {
            foreach (var queue in _queues.Values)
                queue.Remove(client);
        }

        // ----------------------------------------------------------------- sending

        private void Send(Client client, JObject message)
        {
            SendJson(client, message.ToString(Formatting.None));
        }

        private void SendJson(Client client, string json)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            if (payload.Length == 0 || payload.Length > MaxJsonBytes)
                return;
            if (payload.Length <= FragmentPayload)
            {
                byte[] packet = new byte[8 + payload.Length];
                WriteHeader(packet, TypeJson);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)payload.Length), 0, packet, 4, 4);
                Buffer.BlockCopy(payload, 0, packet, 8, payload.Length);
                SendRaw(client, packet);
                return;
            }
            int count = (payload.Length + FragmentPayload - 1) / FragmentPayload;
            uint id = ++_nextFragmentId;
            for (int index = 0; index < count; index++)
            {
                int offset = index * FragmentPayload;
                int length = Math.Min(FragmentPayload, payload.Length - offset);
                byte[] packet = new byte[FragmentHeaderSize + length];
                WriteHeader(packet, TypeFragment);
                Buffer.BlockCopy(BitConverter.GetBytes(id), 0, packet, 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)index), 0, packet, 8, 2);
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)count), 0, packet, 10, 2);
                Buffer.BlockCopy(payload, offset, packet, FragmentHeaderSize, length);
                SendRaw(client, packet);
            }
        }

        private static void WriteHeader(byte[] packet, byte type)
        {
            packet[0] = (byte)(Magic & 0xFF);
            packet[1] = (byte)(Magic >> 8);
            packet[2] = Version;
            packet[3] = type;
        }

        private void SendRaw(Client client, byte[] packet)
        {
            try
            {
                _socket.Send(packet, packet.Length, client.Remote);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
