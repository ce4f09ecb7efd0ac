/*
 * Hosts multiplayer rooms for the headless dedicated build over one UDP socket. A background
 * thread only receives datagrams and queues them; Update drains that queue on the main thread,
 * checks each packet header, answers binary pings and parses JSON messages for dispatch by their
 * "type" field. Lobby messages such as registration, room creation and room listing work without a
 * room. Every other message needs the sender to be a player in its current room; it is cloned with
 * a server-set senderId and then either applied to server state or relayed to the room. Start
 * binds the socket, creates two persistent public rooms and loads the gameplay scene, and each
 * frame Update also sends due delayed messages, cleans up timed-out clients and advances the bot,
 * player, timer, grenade and bomb simulations.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using TallaFen.TS.Gameplay;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Minimal UDP transport for the dedicated room server.
    ///
    /// Client messages are JSON. The socket thread only queues datagrams;
    /// all state is processed on Unity's main thread.
    /// </summary>
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Every datagram starts with a header: bytes 0-1 hold this magic value, byte 2 the
        /// protocol version and byte 3 the packet type. ProcessDatagram drops any datagram whose
        /// magic or version does not match.
        /// </summary>
        private const ushort UdpMagic = 0x5453; // TS
        private const byte UdpVersion = 1;
        private const byte UdpPing = 1;
        private const byte UdpPong = 2;
        private const byte UdpJson = 3;
        private const byte UdpJsonFragment = 4;

        /// <summary>
        /// For JSON packets, bytes 4-7 hold the payload length, and the UTF-8 text starts at byte
        /// 8.
        /// </summary>
        private const int UdpHeaderSize = 8;
        /// <summary>
        /// Ping packets must be at least this long, and the pong echoes exactly this many bytes.
        /// </summary>
        private const int UdpPacketSize = 16;
        private const int FragmentHeaderSize = 12;
        private const int FragmentPayloadSize = 1000;
        /// <summary>
        /// JSON payloads longer than 61440 bytes (60 KiB) are dropped before parsing.
        /// </summary>
        private const int MaxJsonBytes = 60 * 1024;
        /// <summary>
        /// Caps how many queued datagrams one Update handles. The rest stay in the queue for later
        /// frames, so a burst cannot stall a single frame.
        /// </summary>
        private const int MaxMessagesPerFrame = 256;

        private UdpClient _socket;
        private Thread _receiveThread;
        /// <summary>
        /// Written on the main thread and read by the receive thread, so it is volatile. Clearing
        /// it makes ReceiveLoop treat socket errors as shutdown.
        /// </summary>
        private volatile bool _running;
        private uint _nextFragmentId;
        private float _cleanupTimer;
        private float _nextServerFrameLimitLogAt;
        private static float _nextBotLosDiagnosticAt;

        /// <summary>
        /// Maps a team token to "red" or "blue". "1" or "red" (any case) gives red, and "2" or
        /// "blue" gives blue; a null token or any other text gives null. For example, a JSON
        /// integer 2 turns into the text "2" and so yields "blue".
        /// </summary>
        private static string ReadTeam(JToken team)
        {
            if (team == null) return null;
            var v = team.ToString();
            if (v == "1" || string.Equals(v, "red", StringComparison.OrdinalIgnoreCase)) return "red";
            if (v == "2" || string.Equals(v, "blue", StringComparison.OrdinalIgnoreCase)) return "blue";
            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void StartDedicatedRoomServer()
        {
            // Only the headless dedicated build (batch mode) hosts rooms; a scene may already hold one.
            if (!Application.isBatchMode || FindAnyObjectByType<UnityRoomUdpServer>() != null) return;
            var serverObject = new GameObject("UnityRoomUdpServer");
            // The object must survive the single-mode scene load started by
            // LoadDedicatedGameplayScene; without this, the server and its socket would be
            // destroyed with the bootstrap scene.
            DontDestroyOnLoad(serverObject);
            serverObject.AddComponent<UnityRoomUdpServer>();
        }

        private void Start()
        {
            // The server runs at a target of 30 frames per second, with a 0.02 s physics step (50
            // physics steps per second).
            Application.targetFrameRate = 30;
            Time.fixedDeltaTime = 0.02f;
            int port = 8902;
            string envPort = Environment.GetEnvironmentVariable("TS_GAME_UDP_PORT");
            if (!string.IsNullOrEmpty(envPort))
            {
                // The override must parse as an integer from 1 to 65535. Any other value disables
                // the component, so Update never runs and no socket is opened.
                if (!int.TryParse(envPort, out port) || port < 1 || port > 65535)
                {
                    Debug.LogError("[UnityRoomServer] Invalid TS_GAME_UDP_PORT: " + envPort);
                    enabled = false;
                    return;
                }
            }

            try
            {
                _socket = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                // Set before the thread starts; otherwise ReceiveLoop would see false and exit at
                // once.
                _running = true;
                _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "UnityRoomUdpReceive" };
                _receiveThread.Start();
                Debug.Log($"[UnityRoomServer] Listening on 0.0.0.0:{port}/udp");
                // The public rooms are created right after binding, before the gameplay scene has
                // finished loading.
                EnsurePublicTdmRoom();
                EnsurePublicBombModeRoom();
                StartCoroutine(LoadDedicatedGameplayScene());
            }
            catch (Exception e)
            {
                Debug.LogError($"[UnityRoomServer] Failed to bind UDP port {port}: {e}");
                // A bind failure, for example a port already in use, disables the component so
                // Update never touches a null socket.
                enabled = false;
            }
        }

        private IEnumerator LoadDedicatedGameplayScene()
        {
            string sceneName = Environment.GetEnvironmentVariable("TS_GAME_SCENE");
            // The scene name here must match the "Sand Yards" default that EnsurePublicTdmRoom
            // checks.
            if (string.IsNullOrWhiteSpace(sceneName)) sceneName = "Sand Yards";
            // Waits up to 30 s of real time for the bootstrap scene to create
            // GameManager.instance, checking once per frame.
            float deadline = Time.realtimeSinceStartup + 30f;
            while (GameManager.instance == null && Time.realtimeSinceStartup < deadline) yield return null;
            if (GameManager.instance == null)
            {
                Debug.LogError("[UnityRoomServer] GameManager was not initialized by the bootstrap scene.");
                yield break;
            }
            // If the wanted scene is already active, the coroutine ends here without loading it
            // and without running the collider inventory.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == sceneName) yield break;
            Debug.Log("[UnityRoomServer] Loading dedicated gameplay scene '" + sceneName + "'.");
            var load = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName, UnityEngine.SceneManagement.LoadSceneMode.Single);
            // Unity returns null here when the scene is not part of the build.
            if (load == null)
            {
                Debug.LogError("[UnityRoomServer] Scene '" + sceneName + "' is not included in the server build.");
                yield break;
            }
            while (!load.isDone) yield return null;
            // Gives the loaded scene one extra frame before its colliders are counted.
            yield return null;
            LogDedicatedPhysicsInventory();
            Debug.Log("[UnityRoomServer] Dedicated gameplay scene '" + sceneName + "' loaded.");
        }

        /// <summary>
        /// Counts only colliders that can block: the collider must be non-null, enabled, on an
        /// active object and not a trigger. The blocker count goes into _serverWorldColliderCount,
        /// and, as the error text says, zero blockers leaves server bot weapons off. The distinct
        /// layer names are gathered only for the log line.
        /// </summary>
        private static void LogDedicatedPhysicsInventory()
        {
            var colliders = UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);
            int blockers = 0, meshColliders = 0;
            var layers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var collider in colliders)
            {
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger) continue;
                blockers++;
                layers.Add(LayerMask.LayerToName(collider.gameObject.layer));
                if (collider is MeshCollider) meshColliders++;
            }
            _serverWorldColliderCount = blockers;
            Debug.Log($"[UnityRoomServer] Dedicated physics ready: blockers={blockers}, meshColliders={meshColliders}, layers={string.Join(",", layers)}.");
            if (blockers == 0) Debug.LogError("[UnityRoomServer] No active non-trigger colliders in gameplay scene; server bot weapons are disabled until map collision is available.");
        }

        private void EnsurePublicTdmRoom()
        {
            string mapName = Environment.GetEnvironmentVariable("TS_GAME_SCENE");
            // The room is created only when TS_GAME_SCENE is unset, blank or "Sand Yards"
            // (trimmed, any case), because its properties describe that map.
            if (!string.IsNullOrWhiteSpace(mapName) && !string.Equals(mapName.Trim(), "Sand Yards", StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log("[UnityRoomServer] Skipping public TDM room because dedicated scene is '" + mapName + "', not 'Sand Yards'.");
                return;
            }
            const string roomName = "tdm_public_sand_yards";
            // Running this more than once is harmless: a room that already exists is kept as it
            // is.
            if (_rooms.ContainsKey(roomName)) return;
            var room = new Room
            {
                Name = roomName,
                MaxPlayers = 10,
                IsVisible = true,
                IsOpen = true,
                IsPersistent = true
            };
            room.Properties["map"] = "Sand Yards";
            room.Properties["mapIndex"] = 1;
            room.Properties["mid"] = 1;
            room.Properties["gm"] = "TDM";
            room.Properties["bots"] = true;
            room.Properties["serverBots"] = true;
            room.Properties["bot_count"] = 10;
            room.Properties["tl"] = 0;
            room.Properties["sl"] = 0;
            // Only the keys in LobbyProperties are meant for lobby listings; "tl" and "sl" are set
            // on the room but not added here.
            room.LobbyProperties.Add("map");
            room.LobbyProperties.Add("mapIndex");
            room.LobbyProperties.Add("mid");
            room.LobbyProperties.Add("gm");
            room.LobbyProperties.Add("bot_count");
            room.LobbyProperties.Add("bots");
            room.LobbyProperties.Add("serverBots");
            _rooms.Add(roomName, room);
            ConfigureTdmServerBots(room);
            Debug.Log("[UnityRoomServer] Public TDM room '" + roomName + "' is available (5v5 with server bots filling open slots).");
        }

        private void EnsurePublicBombModeRoom()
        {
            // Unlike the TDM room, this room is created whatever the value of TS_GAME_SCENE.
            const string roomName = "bm_public_sand_yards_2";
            if (_rooms.ContainsKey(roomName)) return;
            var room = new Room { Name = roomName, MaxPlayers = 10, IsVisible = true, IsOpen = true, IsPersistent = true };
            room.Properties["map"] = "Sand Yards 2"; room.Properties["mapIndex"] = 0; room.Properties["mid"] = 0;
            room.Properties["gm"] = "BM"; room.Properties["displayName"] = "Bomb Mode - Sand Yards 2";
            room.Properties["bots"] = true; room.Properties["serverBots"] = true;
            // The bot count is stored under both "bot_count" and "botCount".
            room.Properties["bot_count"] = 6; room.Properties["botCount"] = 6; room.Properties["bmAllowSoloStart"] = true; room.Properties["tl"] = 0; room.Properties["sl"] = 13;
            foreach (var p in new[] { "map", "mapIndex", "mid", "gm", "displayName", "bots", "serverBots", "bot_count", "botCount", "bmAllowSoloStart", "tl", "sl" }) room.LobbyProperties.Add(p);
            _rooms.Add(roomName, room);
            // The room starts in a warmup phase that ends 8 s of unscaled time after creation.
            room.BmPhase = "warmup"; room.BmPhaseEndsAt = Time.unscaledTime + 8f;
            ConfigureTdmServerBots(room);
            Debug.Log("[UnityRoomServer] Public Bomb Mode room '" + roomName + "' is available (3v3 server bots).");
        }

        private void Update()
        {
            while (_receiveErrors.TryDequeue(out string error)) Debug.LogError(error);
            int processed = 0;
            while (processed < MaxMessagesPerFrame && _incoming.TryDequeue(out var datagram))
            {
                processed++;
                ProcessDatagram(datagram);
            }

            // Walks the list backward so that RemoveAt does not skip the next entry. A message
            // whose SendAt is still in the future stays in the list; for example, one due 0.5 s
            // from now is sent on the first frame at or after that time.
            for (int i = _delayedMessages.Count - 1; i >= 0; i--)
            {
                var delayed = _delayedMessages[i];
                if (Time.realtimeSinceStartup < delayed.SendAt) continue;
                _delayedMessages.RemoveAt(i);
                SendJson(delayed.Client, delayed.Json);
            }

            // Uses unscaled time, so cleanup keeps running if timeScale changes. The timer is
            // reset to zero, not reduced by 5, so runs are at least 5 s apart.
            _cleanupTimer += Time.unscaledDeltaTime;
            if (_cleanupTimer >= 5f)
            {
                _cleanupTimer = 0f;
                RemoveTimedOutClients();
            }
            // The simulation ticks run after this frame's messages, so they already see the newest
            // inputs.
            TickTdmBots();
            TickServerPlayers();
            TickTdmMatchTimers();
            TickServerGrenades();
            TickBombRooms();
            TickBombModeRooms();
        }

        private void OnDestroy()
        {
            // Cleared before the socket closes, so the receive thread reads the error that Close
            // causes as shutdown and not as a failure.
            _running = false;
            BmBotNavRoute.ClearServerRoundOverride();
            if (_socket != null)
            {
                // Closing the socket makes the blocking Receive call throw, which lets ReceiveLoop
                // end.
                _socket.Close();
                _socket = null;
            }
            if (_receiveThread != null && _receiveThread.IsAlive)
                _receiveThread.Join(500);
            _receiveThread = null;
        }

        private void ReceiveLoop()
        {
            while (_running)
            {
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = _socket.Receive(ref remote);
                    // Datagrams shorter than 4 bytes cannot hold magic, version and type, so they
                    // are dropped before being queued.
                    if (data.Length >= 4)
                        _incoming.Enqueue(new IncomingDatagram(data, remote));
                }
                catch (ObjectDisposedException)
                {
                    // The socket was closed by OnDestroy, so the loop ends.
                    break;
                }
                catch (SocketException)
                {
                    // While the server is running, socket errors are ignored and receiving goes
                    // on; once shutdown has begun they end the loop.
                    if (!_running) break;
                }
                catch (Exception e)
                {
                    if (_running)
                        _receiveErrors.Enqueue($"[UnityRoomServer] UDP receive failed: {e}");
                }
            }
        }

        private void ProcessDatagram(IncomingDatagram datagram)
        {
            byte[] data = datagram.Data;
            if (BitConverter.ToUInt16(data, 0) != UdpMagic)
                return;
            if (data[2] != UdpVersion)
                return;

            string endpoint = EndpointKey(datagram.Remote);
            byte packetType = data[3];

            if (packetType == UdpPing)
            {
                // A ping shorter than 16 bytes is ignored. A valid one still registers or
                // refreshes the client, so pings keep the endpoint alive.
                if (data.Length < UdpPacketSize) return;
                var client = GetOrCreateClient(endpoint, datagram.Remote);
                byte[] pong = new byte[UdpPacketSize];
                // The pong is the first 16 bytes of the ping with only the type byte changed, so
                // any timestamp in bytes 4-15 comes back unchanged.
                Buffer.BlockCopy(data, 0, pong, 0, UdpPacketSize);
                pong[3] = UdpPong;
                SendRaw(client, pong);
                return;
            }

            if (packetType != UdpJson || data.Length < 8)
                return;

            uint length = BitConverter.ToUInt32(data, 4);
            // The length check fails before the sum is worked out when length exceeds 61440, so 8
            // + length cannot overflow. For example, a 108-byte datagram passes with length 100
            // and is dropped with length 101.
            if (length == 0 || length > MaxJsonBytes || data.Length < 8 + length)
                return;

            var messageClient = GetOrCreateClient(endpoint, datagram.Remote);
            try
            {
                var message = JObject.Parse(Encoding.UTF8.GetString(data, 8, (int)length));
                ProcessMessage(messageClient, message);
            }
            catch (Exception exception) when (exception is JsonException || exception is InvalidCastException || exception is FormatException || exception is OverflowException || exception is ArgumentException)
            {
                Debug.LogWarning($"[UnityRoomServer] Ignored invalid JSON from {endpoint}: {exception.Message}");
            }
        }

        /// <summary>
        /// Clients are keyed by the endpoint string. Each datagram from a known endpoint updates
        /// its address and last-seen time.
        /// </summary>
        private Client GetOrCreateClient(string endpoint, IPEndPoint remote)
        {
            if (_clientsByEndpoint.TryGetValue(endpoint, out var client))
            {
                client.Remote = remote;
                client.LastSeenUtc = DateTime.UtcNow;
                return client;
            }

            client = new Client
            {
                Endpoint = endpoint,
                Remote = remote,
                LastSeenUtc = DateTime.UtcNow
            };
            _clientsByEndpoint.Add(endpoint, client);

            // A new endpoint is told its client id (the endpoint key) once, when first seen.
            SendJson(client, new JObject
            {
                ["type"] = "connected",
                ["clientId"] = endpoint,
                ["server"] = "unity-room-server",
                ["transport"] = "udp",
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            });
            return client;
        }

        private void ProcessMessage(Client client, JObject message)
        {
            // A message without a "type" field, or with an empty one, is ignored.
            string type = message["type"]?.Value<string>();
            if (string.IsNullOrEmpty(type))
                return;

            switch (type)
            {
                case "register_player":
                    RegisterPlayer(client, message);
                    return;

                case "check_dev":
                    // A dev status check is started only after registration, since it needs a user
                    // id.
                    if (client.UserId != null)
                        StartCoroutine(RefreshClientDevStatus(client));
                    return;

                case "gn_transport_capabilities":
                    return;

                case "gn_bot_damage":
                    return;

                case "gn_bot_fire":
                    return;

                case "ping":
                    SendJson(client, new JObject
                    {
                        ["type"] = "pong",
                        ["t"] = message["t"]
                    });
                    return;

                case "gn_create_room":
                    CreateRoom(client, message);
                    return;

                case "gn_join_or_create_room":
                    // When "roomName" is missing, the lookup uses an empty name, finds no room and
                    // creates a new one.
                    if (_rooms.ContainsKey(message["roomName"]?.Value<string>() ?? ""))
                        JoinRoom(client, message);
                    else
                        CreateRoom(client, message);
                    return;

                case "gn_join_room":
                    JoinRoom(client, message);
                    return;

                case "gn_leave_room":
                    LeaveRoom(client, true);
                    return;

                case "gn_get_room_list":
                    SendRoomList(client);
                    return;
            }

            Room room = client.Room;
            // Everything below needs the sender to be a player in its current room. Other messages
            // are dropped without a reply.
            if (room == null || !room.Players.ContainsKey(client.UserId))
                return;

            // Works on a copy with senderId set from the server's own player record, so any
            // senderId the client sent is replaced before relay or storage.
            var authoritative = (JObject)message.DeepClone();
            Player sender = room.Players[client.UserId];
            authoritative["senderId"] = sender.Id;

            switch (type)
            {
                case "dev_mod_action":
                    StartCoroutine(AuthorizeAndExecuteDevModAction(client, room, sender, authoritative));
                    return;

                case "gn_instantiate":
                    // An object sent without an owner is given to the sender.
                    if (authoritative["ownerId"] == null)
                        authoritative["ownerId"] = sender.Id;
                    StoreNetworkObject(room, authoritative);
                    // In server-bot rooms, a player object owned by the sender is bound to a
                    // server-side actor. A dead sender gets a respawn queued 3 s ahead, unless one
                    // is already set.
                    if (IsTdmServerBotRoom(room) && room.Objects.TryGetValue(authoritative["viewId"]?.Value<int>() ?? 0, out var spawnedHumanPayload) &&
                        (spawnedHumanPayload["isPlayerObject"]?.Value<bool>() ?? false) &&
                        (spawnedHumanPayload["ownerId"]?.Value<int>() == sender.Id))
                    {
                        BindServerPlayerView(sender, spawnedHumanPayload["viewId"]?.Value<int>() ?? 0);
                        if (!sender.IsAlive && sender.ServerHealth <= 0)
                        {
                            if (sender.ServerRespawnAt <= 0f) sender.ServerRespawnAt = Time.time + 3f;
                            if (!sender.ServerRespawnRequested)
                            {
                                sender.ServerRespawnRequested = true;
                                Debug.Log($"[UnityRoomServer] Queued respawn from new player view: player={sender.Id}, view={sender.ServerMovementViewId}.");
                            }
                        }
                        EnsureServerPlayerActor(room, sender, spawnedHumanPayload);
                        if (sender.ServerActor != null)
                        {
                            // The stored copy and the relayed message carry the server actor's
                            // transform instead of the client's, so late joiners see the position
                            // the server holds.
                            SetNetworkObjectTransform(authoritative, sender.ServerActor.transform);
                            room.Objects[authoritative["viewId"].Value<int>()] = (JObject)authoritative.DeepClone();
                        }
                    }
                    Broadcast(room, authoritative, client);
                    if (sender.ServerActor != null && sender.ServerMovementViewId > 0)
                        BroadcastServerPlayerState(room, sender);
                    return;

                case "gn_destroy":
                    // A destroy aimed at a server bot is handled by the bot logic and is neither
                    // stored nor relayed.
                    if (HandleServerBotDestroy(room, authoritative))
                        return;
                    DestroyNetworkObject(room, authoritative);
                    Broadcast(room, authoritative, client);
                    return;

                case "gn_set_room_props":
                    ApplyRoomProperties(room, authoritative);
                    return;

                case "gn_set_player_props":
                    ApplyPlayerProperties(room, authoritative);
                    return;

                case "gn_set_master":
                    ChangeMaster(room, authoritative);
                    return;

                case "gn_request_existing_objects":
                    SendObjectSnapshot(client, room);
                    return;

                case "gn_serialize":
                    // The sender's position is always updated. In server-bot rooms the message is
                    // not relayed; elsewhere it is stamped with server time in Unix milliseconds
                    // before being relayed.
                    UpdateHumanPosition(room, sender, authoritative);
                    if (IsTdmServerBotRoom(room)) return;
                    authoritative["serverTs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    Broadcast(room, authoritative, client);
                    return;

                case "gn_player_input":
                    UpdateHumanMovementInput(room, sender, authoritative);
                    return;

                case "gn_player_respawn_position":
                    UpdateHumanRespawnPosition(room, sender, authoritative);
                    return;

                case "gn_player_fire":
                    HandleHumanFire(room, sender, authoritative);
                    return;

                case "gn_player_reload":
                    HandleHumanReload(room, sender, authoritative);
                    return;

                case "gn_grenade_spawn":
                    // In server-bot rooms the server simulates grenades itself, so client spawns
                    // go to the server, and client sync or detonate messages are dropped.
                    if (IsTdmServerBotRoom(room))
                    {
                        HandleServerGrenadeSpawn(client, room, sender, authoritative);
                        return;
                    }
                    Broadcast(room, authoritative, client);
                    return;

                case "gn_grenade_sync":
                    if (!IsTdmServerBotRoom(room)) Broadcast(room, authoritative, client);
                    return;

                case "gn_grenade_detonate":
                    if (!IsTdmServerBotRoom(room)) Broadcast(room, authoritative, client);
                    return;

                case "gn_bomb_plant_request":
                    HandleBombPlantRequest(room, sender, authoritative);
                    return;

                case "gn_bomb_defuse_start":
                    HandleBombDefuseStart(room, sender, authoritative);
                    return;

                case "gn_bomb_defuse_cancel":
                    // Only the player currently defusing, with a defuse in progress, can cancel
                    // it. Both fields are cleared so a new defuse can start.
                    if (room.BombDefuserPlayerId != sender.Id || room.BombDefusingAt <= 0f) return;
                    room.BombDefusingAt = 0f;
                    room.BombDefuserPlayerId = 0;
                    BroadcastBomb(room, new JObject { ["type"] = "gn_bomb_defuse_cancel", ["by"] = sender.UserId });
                    return;

                case "gn_bomb_defuse_request":
                    HandleBombDefuseRequest(room, sender, authoritative);
                    return;

                case "gn_bomb_picked":
                    HandleBombPickup(room, sender, authoritative);
                    return;

                case "gn_bomb_dropped":
                    HandleBombDrop(room, sender, authoritative);
                    return;

                case "gn_weapon_drop":
                    HandleWeaponDrop(room, sender, authoritative);
                    return;

                case "gn_weapon_pickup":
                    HandleWeaponPickup(room, sender, authoritative);
                    return;

                case "gn_weapon_drop_sync":
                    HandleWeaponDropSync(room, sender, authoritative);
                    return;

                case "gn_server_bot_health":
                    return;

                case "gn_rpc":
                    CachePlayerPrefabNames(room);
                    // Damage RPCs that the server-bot room does not accept from this sender are
                    // dropped, and so are RPCs that UpdatePlayerLifeState rejects.
                    if (IsTdmServerBotRoom(room) && IsUntrustedPlayerDamageRpc(sender, authoritative))
                        return;
                    if (!UpdatePlayerLifeState(room, sender, authoritative))
                        return;
                    Broadcast(room, authoritative, client);
                    return;

                default:
                    // Any other type is relayed to the room with the server-set senderId.
                    Broadcast(room, authoritative, client);
                    return;
            }
        }

        /// <summary>
        /// sessionProven is true only when RegisterProvenSession calls back after the session has
        /// been confirmed, which skips the takeover check.
        /// </summary>
        private void RegisterPlayer(Client client, JObject message, bool sessionProven = false)
        {
            string userId = message["userId"]?.ToString();
            if (string.IsNullOrWhiteSpace(userId))
            {
                SendJson(client, new JObject
                {
                    ["type"] = "register_player_response",
                    ["status"] = "error",
                    ["message"] = "userId required"
                });
                return;
            }

            // Another client holds this user id: a sender with the same session takes it over (a new endpoint),
            // one with another session only once the authorization service proves it (the player signed in again).
            string sessionToken = message["sessionToken"]?.Value<string>() ?? message["token"]?.Value<string>();
            // A client with a matching session token, or the same client registering again, goes
            // straight through. For example, same user id and same token from a new endpoint means
            // an immediate takeover, while a different token waits for RegisterProvenSession.
            if (!sessionProven && _clientsByUser.TryGetValue(userId, out var holder) && holder != client && holder.SessionToken != sessionToken)
            {
                StartCoroutine(RegisterProvenSession(client, message, new Client { UserId = userId, SessionToken = sessionToken }));
                return;
            }

            // A client that registers under a new id gives up its old id mapping first.
            if (client.UserId != null)
                _clientsByUser.Remove(client.UserId);

            if (_clientsByUser.TryGetValue(userId, out var existing) && existing != client)
                LeaveRoom(existing, true);

            client.UserId = userId;
            client.SessionToken = sessionToken;
            // A missing nickname becomes an empty string.
            client.Nickname = message["nickname"]?.Value<string>() ?? "";
            _clientsByUser[userId] = client;

            SendJson(client, new JObject
            {
                ["type"] = "register_player_response",
                ["status"] = "success",
                ["userId"] = userId,
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            });
            Debug.Log($"[UnityRoomServer] Registered user {userId} ({client.Nickname})");
        }

        private IEnumerator RegisterProvenSession(Client client, JObject message, Client claim)
        {
            bool proven = false;
            // The claim is a temporary client holding only the user id and token, checked with the
            // "dev_status" request. Only the success flag is used; the returned level is ignored.
            // Other messages keep being processed while this waits.
            yield return StartCoroutine(RequestTrustedDevLevel(claim, "dev_status", (ok, level) => proven = ok));
            if (proven)
            {
                RegisterPlayer(client, message, true);
                yield break;
            }
            SendJson(client, new JObject
            {
                ["type"] = "register_player_response",
                ["status"] = "error",
                ["message"] = "Invalid session"
            });
        }
    }
}
