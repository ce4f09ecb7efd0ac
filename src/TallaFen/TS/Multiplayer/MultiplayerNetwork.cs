/*
 * Static facade that gives the game a room-based multiplayer API on top of a JSON message
 * transport. Requests go out as JObjects whose "type" starts with "gn_", all through SendToServer,
 * which holds up to 48 messages while the transport is not ready and sends them first, in order,
 * once it is. Incoming "gn_" messages are filtered and queued to MultiplayerHandler so they are
 * handled on the main thread. Initialize must run before rooms or spawning work: it attaches the
 * receive handler, builds the local player, and finishes any connect requested earlier. Spawns
 * take view IDs from a per-actor block, go into networkObjects and are announced to the server,
 * and OnLeftRoom and PrepareForReconnect reset that shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;

namespace TallaFen.TS.Multiplayer
{
    public static class MultiplayerNetwork
    {
        /// <summary>
        /// Overwritten by every ConnectUsingSettings call with the version passed in.
        /// </summary>
        public static string gameVersion = "1.0";
        private static bool insideLobbyFlag = false;
        /// <summary>
        /// Size of each actor's view-ID block: AllocateViewID returns actor * 1000 + counter.
        /// </summary>
        public static readonly int MAX_VIEW_IDS = 1000;

        public static string ServerAddress = "";
        public static MultiplayerRegionCode CloudRegion = MultiplayerRegionCode.none;
        public static string CurrentCluster = "";

        private static bool autoJoinLobbyFlag = true;
        private static bool sentCrcAfterJoin = true;

        public static MultiplayerLogLevel logLevel { get; set; } = MultiplayerLogLevel.ErrorsOnly;

        /// <summary>
        /// Written only through the sendRate setter; nothing in this class reads it back.
        /// </summary>
        private static int sendRateTarget = 16;
        public static int sendRateOnSerialize { get; set; } = 10;

        private static int retryCount = 0;
        private static int maxRetryCount = 6;
        private static float retryWindowSeconds = 60f;

        // True only when test server mode is enabled for a TDM or BM room.
        // This deliberately requires the server-supplied serverBots flag before mirroring hits/kills locally.
        public static bool IsServerAuthoritativeTdmRoom
        {
            get
            {
                // Settings are reloaded from resources on every read rather than taken from the
                // copy cached by Initialize, so a missing settings asset just yields false.
                bool TestModeEnabled = MultiplayerSettings.LoadFromResources()?.ShouldUseTestServer() == true;
                if (!TestModeEnabled || !inRoom || room == null)
                    return false;

                // The room must carry a "gm" property; a room created without it never counts as
                // server-authoritative.
                if (!room.CustomProperties.TryGetValue("gm", out object Mode))
                    return false;

                string ModeText = Mode?.ToString();
                if (!string.Equals(ModeText, "TDM", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(ModeText, "BM", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!room.CustomProperties.TryGetValue("serverBots", out object ServerBots))
                    return false;

                // The flag may arrive as a real bool or as text, so "True" or "false" strings are
                // parsed as well; any other value, such as "1", gives false.
                if (ServerBots is bool ServerBotsBool)
                    return ServerBotsBool;

                return bool.TryParse(ServerBots?.ToString(), out bool ServerBotsParsed) && ServerBotsParsed;
            }
        }

        [Obsolete]
        public static bool isMessageQueueRunning { get { return isMessageQueueRunningFlag; } }
        private static bool isMessageQueueRunningFlag = true;
        internal static short currentLevelPrefix = 0;

        // --- Connection State ---
        public static bool connected { get; internal set; } = false;
        /// <summary>
        /// Set by ConnectUsingSettings while it waits for the transport or for Initialize, and
        /// cleared when the ready handler fires.
        /// </summary>
        public static bool connecting { get; internal set; } = false;
        public static bool connectedAndReady => connected && !connecting;
        /// <summary>
        /// The connecting flag is not consulted, so a pending connect reports Disconnected, and any
        /// room that is set reports Joined.
        /// </summary>
        public static ClientState connectionStateDetailed
        {
            get
            {
                if (!connected) return ClientState.Disconnected;
                if (inRoom) return ClientState.Joined;
                return ClientState.ConnectedToMaster;
            }
        }
        public static ServerConnection Server => inRoom ? ServerConnection.GameServer : ServerConnection.MasterServer;

        /// <summary>
        /// Room membership is inferred only from room being non-null, which OnLeftRoom and
        /// PrepareForReconnect reset.
        /// </summary>
        public static bool inRoom => room != null;
        public static bool insideLobby { set { insideLobbyFlag = value; } }
        public static Room room { get; internal set; } = null;
        public static string assignedTeam { get; internal set; } = null;

        // --- Players ---
        internal static Dictionary<int, MultiplayerPlayer> allPlayers = new Dictionary<int, MultiplayerPlayer>();

        /// <summary>
        /// Before Initialize the local player is null, so this reports false instead of throwing.
        /// </summary>
        public static bool isMasterClient => player != null && player.IsMasterClient;
        public static MultiplayerPlayer player { get; private set; } = null;
        /// <summary>
        /// Reads give "" and writes are dropped until Initialize has created the local player.
        /// </summary>
        public static string playerName
        {
            get { return player?.NickName ?? ""; }
            set { if (player != null) player.NickName = value; }
        }

        public static MultiplayerPlayer[] playerList
        {
            get
            {
                // Each call builds a fresh array snapshot, so later changes to the room's player
                // map do not show up in an array already returned.
                if (room == null) return new MultiplayerPlayer[0];
                return room.Players.Values.ToArray();
            }
        }

        // --- Settings ---
        public static MultiplayerSettings PhotonServerSettings;
        private static TypedLobby defaultLobby = TypedLobby.Default;
        public static bool automaticallySyncScene { set { automaticallySyncSceneFlag = value; } }
        private static bool automaticallySyncSceneFlag;
        /// <summary>
        /// Decides whether a successful connect also raises OnJoinedLobby; nothing in this class
        /// sets the flag to false.
        /// </summary>
        public static bool autoJoinLobby => autoJoinLobbyFlag;

        public static int sendRate
        {
            set { sendRateTarget = value; }
        }

        // --- Room List ---
        public static RoomInfo[] cachedRoomList { get; internal set; } = new RoomInfo[0];
        public static List<TypedLobbyInfo> LobbyStatistics = new List<TypedLobbyInfo>();
        public static List<FriendInfo> Friends = new List<FriendInfo>();

        // --- NetworkView Registry ---
        internal static Dictionary<int, UnityEngine.GameObject> networkObjects = new Dictionary<int, UnityEngine.GameObject>();

        // --- Object Pooling ---
        private static INetworkPrefabPool _customPrefabPool;
        public static INetworkPrefabPool ObjectPool => _customPrefabPool;

        // --- Server Connection ---
        internal static IGameTransport _server = null;
        /// <summary>
        /// Filled in by Initialize.
        /// </summary>
        private static bool _testServerModeCached = false;
        private static bool _testServerModeEnabled = false;
        /// <summary>
        /// Transport that currently has OnServerMessage attached, kept so the handler is added only
        /// once and can be removed when another transport replaces it.
        /// </summary>
        private static IGameTransport _hookedServer;
        /// <summary>
        /// Transport whose connection-ready callback is still awaited by ConnectUsingSettings; null
        /// when no connect is pending.
        /// </summary>
        private static IGameTransport _connectReadyServer;

        public static void LoadServerSettings()
        {
            // Settings are loaded only once; a value assigned from outside is kept and just
            // reapplied.
            if (PhotonServerSettings == null)
            {
                PhotonServerSettings = MultiplayerSettings.LoadFromResources();
            }

            // Migration layer: keep existing serialized settings as source of truth
            // while runtime transport code migrates away from PhotonNetwork.
            PhotonServerSettings?.ApplyToPhotonNetwork();
        }

        public static void Initialize(IGameTransport server)
        {
            // The transport is stored before anything else so a replayed ConnectUsingSettings
            // below can see it.
            _server = server;
            LoadServerSettings();
            _testServerModeEnabled = PhotonServerSettings?.ShouldUseTestServer() ?? false;
            _testServerModeCached = true;

            // Ensure the dispatch MonoBehaviour is in the scene so Update() pumps the queue.
            MultiplayerHandler.EnsureExists();

            // When a different transport takes over, the old one stops delivering messages into
            // this class.
            if (_hookedServer != null && _hookedServer != server)
            {
                _hookedServer.RemoveReceiveHandler(OnServerMessage);
            }
            // The reference check makes repeated Initialize calls with the same transport
            // harmless: the handler is not added twice.
            if (!ReferenceEquals(_hookedServer, server))
            {
                server.AddReceiveHandler(OnServerMessage);
                _hookedServer = server;
            }

            // Set local player synchronously to avoid null ref in dispatcher
            string nickname = SessionManager.PlayerName;
            // Nickname fallback order: session name, then stored "PlayerName", then the existing
            // player's nickname, then "Player_" plus the user ID. For example, user 42 with
            // nothing stored becomes "Player_42".
            if (string.IsNullOrEmpty(nickname))
                nickname = SessionManager.GetStoredString("PlayerName", "");
            if (string.IsNullOrEmpty(nickname) && player != null && !string.IsNullOrEmpty(player.NickName))
                nickname = player.NickName;
            if (string.IsNullOrEmpty(nickname))
                nickname = "Player_" + SessionManager.UserId;

            // Any earlier local player object is replaced, but its nickname may survive through
            // the fallback above; the new player is keyed in allPlayers by its ID.
            player = new MultiplayerPlayer(SessionManager.UserId, nickname, true);
            player.UserId = SessionManager.UserId.ToString();
            player.CustomProperties["userId"] = SessionManager.UserId;
            player.IsMasterClient = false;
            allPlayers[player.ID] = player;

            // Marked connected as soon as the transport is attached; a connect requested before
            // Initialize is then replayed, and it may clear connected again if the transport is
            // not yet ready.
            connected = true;
            UnityEngine.Debug.Log("[MultiplayerNetwork] Initialized via WebSocket. Player: " + player.NickName + " (ID: " + player.ID + ")");
            if (connecting) ConnectUsingSettings(gameVersion);
        }

        /// <summary>
        /// Works out the nickname sent with create and join requests and writes it back onto the
        /// local player so both agree.
        /// </summary>
        private static string ResolveJoinNickname()
        {
            string Nickname = SessionManager.PlayerName;
            if (string.IsNullOrEmpty(Nickname))
                Nickname = SessionManager.GetStoredString("PlayerName", "");
            if (string.IsNullOrEmpty(Nickname) && player != null)
                Nickname = player.NickName;
            // Unlike Initialize, this uses ResolveUserId and accepts only positive IDs, so a user
            // ID of 0 or below leaves the name empty and "" is sent.
            if (string.IsNullOrEmpty(Nickname))
            {
                int UserId = SessionManager.ResolveUserId();
                if (UserId > 0)
                    Nickname = "Player_" + UserId;
            }
            if (player != null && !string.IsNullOrEmpty(Nickname))
                player.NickName = Nickname;
            return Nickname ?? "";
        }


        // --- Server Settings Connection ---
        public static bool ConnectUsingSettings(string version)
        {
            // Three outcomes, each returning true: no transport yet (only marks connecting),
            // transport not ready (waits for its ready callback), or ready (connects at once and
            // fires the callbacks).
            gameVersion = version;
            // Server is optional for backwards-compat; if null we just mark connecting.
            if (_server == null)
            {
                UnityEngine.Debug.LogWarning("[MultiplayerNetwork] ConnectUsingSettings called before Initialize(server). Will connect once UdpGameTransport is ready.");
                connecting = true;
                return true;
            }

            if (!_server.IsReadyToSend)
            {
                connecting = true;
                connected = false;
                // A second call while the same transport is still pending adds no further handler;
                // the first one will complete the connect.
                if (ReferenceEquals(_connectReadyServer, _server)) return true;
                IGameTransport readyServer = _server;
                _connectReadyServer = readyServer;
                // The handler stays on the transport; only the one of the pending connect acts,
                // once.
                readyServer.AddConnectionReadyHandler(delegate (bool success, string msg)
                {
                    // Handlers left on a transport from an earlier attempt do nothing once the
                    // pending transport has changed or the connect has already completed.
                    if (!ReferenceEquals(_connectReadyServer, readyServer)) return;
                    _connectReadyServer = null;
                    connecting = false;
                    // On failure connected stays false and connecting is cleared, so a new
                    // ConnectUsingSettings call is needed to retry.
                    if (!success)
                    {
                        UnityEngine.Debug.LogWarning("[MultiplayerNetwork] Connection failed: " + msg);
                        return;
                    }
                    connected = true;
                    insideLobby = true;
                    MultiplayerHandler.FireCallback(cb => cb.OnConnectedToServer());
                    MultiplayerHandler.FireCallback(cb => cb.OnConnectedToMaster());
                    if (autoJoinLobby)
                        MultiplayerHandler.FireCallback(cb => cb.OnJoinedLobby());
                });
                return true;
            }

            // Callbacks fire in a fixed order: connected to server, connected to master, then
            // joined lobby when auto-join is on.
            connected = true;
            connecting = false;
            insideLobby = true;
            MultiplayerHandler.FireCallback(cb => cb.OnConnectedToServer());
            MultiplayerHandler.FireCallback(cb => cb.OnConnectedToMaster());
            if (autoJoinLobby)
                MultiplayerHandler.FireCallback(cb => cb.OnJoinedLobby());

            return true;
        }

        // --- Server Connection ---

        public static void Disconnect()
        {
            // LeaveRoom only sends a leave request; room stays set until OnLeftRoom runs, and the
            // transport itself is left open.
            if (inRoom) LeaveRoom();
            connected = false;
            connecting = false;
            insideLobby = false;
            MultiplayerHandler.FireCallback(cb => cb.OnDisconnectedFromServer());
        }


        /// <summary>
        /// Receives server messages and filters gn_ prefixed messages (game network messages from host).
        /// Accepted messages are queued for main-thread processing.
        /// </summary>
        private static void OnServerMessage(string type, Newtonsoft.Json.Linq.JObject data)
        {
            // The ordinal prefix check runs before the handler's routing check, so messages
            // without the "gn_" prefix never reach MultiplayerHandler.
            if (type == null || !type.StartsWith("gn_", StringComparison.Ordinal)) return;
            if (!MultiplayerHandler.ShouldRouteToPhotonHandler(type)) return;

            // Queue for main-thread processing — thread safety is critical.
            // Processing on the receive thread corrupts game state.
            MultiplayerHandler.EnqueueMessage(data);
        }

        public static bool CreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
        {
            // Returns false only when not connected or no transport is set; true means the request
            // was passed to SendToServer, not that the room exists.
            if (!connected || _server == null) return false;
            if (options == null) options = new RoomOptions();

            var props = new Newtonsoft.Json.Linq.JObject();
            if (options.CustomRoomProperties != null)
            {
                // Keys are sent as their ToString form and null values as "", since
                // JToken.FromObject needs a non-null value.
                foreach (System.Collections.DictionaryEntry DictionaryEntry in options.CustomRoomProperties)
                    props[DictionaryEntry.Key.ToString()] = Newtonsoft.Json.Linq.JToken.FromObject(DictionaryEntry.Value ?? "");
            }

            var lobbyProps = new Newtonsoft.Json.Linq.JArray();
            if (options.CustomRoomPropertiesForLobby != null)
            {
                foreach (string s in options.CustomRoomPropertiesForLobby)
                    lobbyProps.Add(s);
            }

            // A null room name becomes "room_" plus the current tick count, for example
            // "room_638000000000000000".
            var msg = new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "gn_create_room",
                ["roomName"] = roomName ?? "room_" + System.DateTime.Now.Ticks,
                ["maxPlayers"] = options.MaxPlayers,
                ["isVisible"] = options.IsVisible,
                ["isOpen"] = options.IsOpen,
                ["customProperties"] = props,
                ["lobbyProperties"] = lobbyProps,
                ["nickname"] = ResolveJoinNickname()
            };
            SendToServer(msg);
            return true;
        }

        public static bool JoinRoom(string roomName)
        {
            return JoinRoom(roomName, null);
        }

        public static bool JoinRoom(string roomName, string[] expectedUsers)
        {
            // Only the room name and nickname are sent.
            if (!connected || _server == null) return false;
            SendToServer(new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "gn_join_room",
                ["roomName"] = roomName,
                ["nickname"] = ResolveJoinNickname()
            });
            return true;
        }

        public static bool JoinOrCreateRoom(string roomName, RoomOptions options, TypedLobby lobby)
        {
            return JoinOrCreateRoom(roomName, options, lobby, null);
        }

        public static bool JoinOrCreateRoom(string roomName, RoomOptions options, TypedLobby lobby, string[] expectedUsers)
        {
            if (!connected || _server == null) return false;
            if (options == null) options = new RoomOptions();

            // Same property conversion as CreateRoom, but no lobby property list is sent with this
            // request.
            var props = new Newtonsoft.Json.Linq.JObject();
            if (options.CustomRoomProperties != null)
            {
                foreach (System.Collections.DictionaryEntry DictionaryEntry in options.CustomRoomProperties)
                    props[DictionaryEntry.Key.ToString()] = Newtonsoft.Json.Linq.JToken.FromObject(DictionaryEntry.Value ?? "");
            }

            SendToServer(new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "gn_join_or_create_room",
                ["roomName"] = roomName,
                ["maxPlayers"] = options.MaxPlayers,
                ["isVisible"] = options.IsVisible,
                ["isOpen"] = options.IsOpen,
                ["customProperties"] = props,
                ["nickname"] = ResolveJoinNickname()
            });
            return true;
        }

        public static bool LeaveRoom()
        {
            // Returns true once the leave request is handed off; room state is cleared later by
            // OnLeftRoom.
            if (!inRoom) return false;
            SendToServer(new Newtonsoft.Json.Linq.JObject { ["type"] = "gn_leave_room" });
            return true;
        }

        public static RoomInfo[] GetRoomList()
        {
            // The refresh request is sent only when the transport is ready and is not queued
            // otherwise; the method always returns the cache as it stands, so results of this
            // request show up only on a later call.
            if (_server != null && _server.IsReadyToSend)
            {
                SendToServer(new Newtonsoft.Json.Linq.JObject { ["type"] = "gn_get_room_list" });
            }
            return cachedRoomList;
        }

        public static void SendServerMessage(Newtonsoft.Json.Linq.JObject message)
        {
            // Every outgoing message needs "type", since the receiving side and the send-failure
            // log both key on it.
            if (message == null || !message.ContainsKey("type"))
            {
                UnityEngine.Debug.LogWarning("[MultiplayerNetwork] SendServerMessage: message must have 'type' field!");
                return;
            }
            SendToServer(message);
        }

        // --- instantiate / destroy / rpc ---

        public static UnityEngine.GameObject Instantiate(string prefabName, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, byte group)
        {
            // Both wrappers spawn the object owned by the local player; the scene-object variant
            // differs only in passing instantiation data and sending isSceneObject=true.
            return InstantiateInternal(prefabName, position, rotation, group, null, false);
        }

        public static UnityEngine.GameObject InstantiateSceneObject(string prefabName, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, byte group, object[] data)
        {
            return InstantiateInternal(prefabName, position, rotation, group, data, true);
        }

        /// <summary>
        /// Client-authored bot: registers the bot player slot, then follows
        /// the same flow as a regular Instantiate.
        /// </summary>
        public static UnityEngine.GameObject InstantiateClientBot(
            string prefabName,
            UnityEngine.Vector3 position,
            UnityEngine.Quaternion rotation,
            int botPlayerId,
            string botNickname,
            string botUserId,
            MultiplayerTeams.Team team,
            byte group = 0)
        {
            // The bot slot is registered first so the spawn can be attributed to it; a view ID is
            // allocated before the prefab is checked, so a failed load still uses up one ID.
            BotNavSync.RegisterBotPlayer(botPlayerId, botNickname, botUserId, team);
            int viewID = AllocateViewID();
            UnityEngine.GameObject obj = null;
            if (ObjectPool != null)
                obj = ObjectPool.Instantiate(prefabName, position, rotation);

            if (obj == null)
            {
                var prefab = UnityEngine.Resources.Load<UnityEngine.GameObject>(prefabName);
                if (prefab == null)
                {
                    UnityEngine.Debug.LogError("[MultiplayerNetwork] Client bot prefab '" + prefabName + "' not found in Resources!");
                    // A missing prefab undoes the slot registration in both the global and the
                    // room player maps, so no ownerless bot player stays behind.
                    allPlayers.Remove(botPlayerId);
                    room?.Players.Remove(botPlayerId);
                    return null;
                }
                obj = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(prefab, position, rotation);
            }

            // The bot object is named after the bot, not "<Prefab>(Clone)" as regular spawns are.
            obj.name = botNickname;

            // Ensure root NetworkView exists
            NetworkView nv = obj.GetComponent<NetworkView>();
            if (nv == null) nv = obj.AddComponent<NetworkView>();
            // Every view on the bot, root and children, is owned by the bot's player ID rather
            // than the local player.
            nv.viewID = viewID;
            nv.ownerId = botPlayerId;
            nv.group = group;

            // Handle sub-views
            var subIds = new Newtonsoft.Json.Linq.JArray();
            // Child views get consecutive IDs in GetComponentsInChildren order, and the server
            // receives them in that order in subViewIds. With actor 2 and counter 5, the root is
            // 2005 and two children are 2006 and 2007.
            foreach (NetworkView subNv in obj.GetComponentsInChildren<NetworkView>(true))
            {
                if (subNv != nv)
                {
                    subNv.ownerId = botPlayerId;
                    subNv.group = group;
                    subNv.viewID = AllocateViewID();
                    subIds.Add(subNv.viewID);
                }
                subNv.RebuildObservedComponentsIfNeeded();
            }
            nv.RebuildObservedComponentsIfNeeded();

            // Only the root view ID is registered; child IDs reach the server but not this map.
            networkObjects[viewID] = obj;

            // Send gn_instantiate ke server dengan original id + owner id + team khusus bot.
            string teamStr = team == MultiplayerTeams.Team.blue ? "blue" :
                             team == MultiplayerTeams.Team.red ? "red" : "none";
            var posArr = new Newtonsoft.Json.Linq.JArray(position.x, position.y, position.z);
            var rotArr = new Newtonsoft.Json.Linq.JArray(rotation.x, rotation.y, rotation.z, rotation.w);
            // Owner and bot fields repeat the same values so the server can treat the bot both as
            // a client bot and as a normal owned spawn.
            SendToServer(new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "gn_instantiate",
                ["prefab"] = prefabName,
                ["viewId"] = viewID,
                ["subViewIds"] = subIds,
                ["group"] = group,
                ["pos"] = posArr,
                ["rot"] = rotArr,
                ["ownerId"] = botPlayerId,
                ["isClientBot"] = true,
                ["botPlayerId"] = botPlayerId,
                ["botNickname"] = botNickname,
                ["botUserId"] = botUserId,
                ["botTeam"] = teamStr,
                ["ownerNickname"] = botNickname,
                ["ownerUserId"] = botUserId,
                ["ownerTeam"] = teamStr,
            });

            // Tag bot di klien asal.
            var ps = obj.GetComponent<TallaFen.TS.Player.PlayerStats>();
            if (ps != null) ps.IsClientBot = true;

            // Attach ClientBotController dan init dengan bot id + team.
            var controller = obj.GetComponent<ClientBotController>();
            if (controller == null) controller = obj.AddComponent<ClientBotController>();
            controller.Init(botPlayerId, team);

            // Simpan referensi bot GameObject di slot
            MultiplayerPlayer botSlot = null;
            // If no slot was registered under the bot's ID, TagObject is not set and the local
            // player is used as the sender below.
            allPlayers.TryGetValue(botPlayerId, out botSlot);
            if (botSlot != null) botSlot.TagObject = obj;

            // Panggil OnNetworkInstantiate juga di klien asal (lokal).
            var info = new NetworkMessageInfo(botSlot ?? player, UnityEngine.Time.timeAsDouble, nv);
            // OnNetworkInstantiate is found by reflection on every behaviour, including inactive
            // children and non-public methods; an exception from one behaviour is swallowed so the
            // others still run.
            foreach (UnityEngine.MonoBehaviour beh in obj.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
            {
                var mi = beh.GetType().GetMethod("OnNetworkInstantiate",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (mi != null)
                {
                    try { mi.Invoke(beh, new object[] { info }); } catch { }
                }
            }

            return obj;
        }

        private static UnityEngine.GameObject InstantiateInternal(
            string prefabName,
            UnityEngine.Vector3 position,
            UnityEngine.Quaternion rotation,
            byte group,
            object[] data,
            bool isSceneObject)
        {
            // Uses player.ID below, so Initialize must have run; before SetActorNumber the IDs
            // come from actor block 0 (1, 2, 3...).
            int viewID = AllocateViewID();
            UnityEngine.GameObject obj = null;

            // A pooled object is used when the pool returns one; otherwise the prefab is loaded
            // from Resources, and if that fails null is returned after the view ID has been spent.
            if (ObjectPool != null)
            {
                obj = ObjectPool.Instantiate(prefabName, position, rotation);
            }

            if (obj == null)
            {
                UnityEngine.GameObject prefab = UnityEngine.Resources.Load<UnityEngine.GameObject>(prefabName);
                if (prefab == null)
                {
                    UnityEngine.Debug.LogError("[MultiplayerNetwork] Prefab '" + prefabName + "' not found in Resources!");
                    return null;
                }
                obj = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(prefab, position, rotation);
            }

            // Nama ter-sinkron: objek ter-spawn memakai "<Prefab>(Clone)", berlaku untuk semua instantiate.
            obj.name = prefabName + "(Clone)";

            NetworkView nv = obj.GetComponent<NetworkView>();

            if (nv == null)
                nv = obj.AddComponent<NetworkView>();

            nv.viewID = viewID;
            // Scene objects get the same local owner ID here; isSceneObject is only reported to
            // the server.
            nv.ownerId = player.ID;
            nv.instantiationData = data;
            nv.group = group;

            var subIds = new Newtonsoft.Json.Linq.JArray();
            foreach (NetworkView subNv in obj.GetComponentsInChildren<NetworkView>(true))
            {
                if (subNv != nv)
                {
                    subNv.ownerId = player.ID;
                    subNv.group = group;
                    subNv.viewID = AllocateViewID();
                    subIds.Add(subNv.viewID);
                }
                subNv.RebuildObservedComponentsIfNeeded();
            }

            nv.RebuildObservedComponentsIfNeeded();

            networkObjects[viewID] = obj;

            var posArr = new Newtonsoft.Json.Linq.JArray(position.x, position.y, position.z);
            var rotArr = new Newtonsoft.Json.Linq.JArray(rotation.x, rotation.y, rotation.z, rotation.w);
            SendToServer(new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "gn_instantiate",
                ["prefab"] = prefabName,
                ["viewId"] = viewID,
                ["subViewIds"] = subIds,
                ["isSceneObject"] = isSceneObject,
                ["group"] = group,
                ["pos"] = posArr,
                ["rot"] = rotArr,
                ["instantiationData"] = data != null ? new Newtonsoft.Json.Linq.JArray(data.Select(MultiplayerStream.SerializeValue)) : null,
            });

            // Panggil OnNetworkInstantiate langsung — server tidak echo ke pengirim.
            var localInstInfo = new NetworkMessageInfo(player, UnityEngine.Time.timeAsDouble, nv);
            foreach (UnityEngine.MonoBehaviour beh in obj.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
            {
                var mi = beh.GetType().GetMethod("OnNetworkInstantiate",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (mi != null)
                {
                    try { mi.Invoke(beh, new object[] { localInstInfo }); }
                    catch { }
                }
            }

            return obj;
        }

        public static void Destroy(NetworkView view)
        {
            // A null view is ignored; otherwise the view's whole GameObject is destroyed under the
            // same ownership rules.
            if (view != null)
                Destroy(view.gameObject);
        }

        public static void Destroy(UnityEngine.GameObject obj)
        {
            if (obj == null) return;

            NetworkView nv = obj.GetComponent<NetworkView>();
            // The master client may also destroy objects with a negative owner ID, which are
            // treated as host scene objects.
            bool canDestroyHostSceneObject = nv != null && nv.ownerId < 0 && isMasterClient;
            // A remote object is left untouched, not even destroyed locally, and only a warning is
            // logged.
            if (nv != null && !nv.isMine && !canDestroyHostSceneObject)
            {
                UnityEngine.Debug.LogWarning("[MultiplayerNetwork.Destroy] Skip destroy for remote object '" + obj.name + "' viewId=" + nv.viewID + " ownerId=" + nv.ownerId);
                return;
            }
            // For an owned object, the root and each child view ID leave the registry and the
            // handler before the server is told, so no more traffic is routed to them.
            if (nv != null && (nv.isMine || canDestroyHostSceneObject))
            {
                int viewId = nv.viewID;
                networkObjects.Remove(viewId);
                MultiplayerHandler.UnregisterView(nv);
                foreach (NetworkView subNv in obj.GetComponentsInChildren<NetworkView>(true))
                {
                    if (subNv == null || subNv == nv)
                        continue;

                    networkObjects.Remove(subNv.viewID);
                    MultiplayerHandler.UnregisterView(subNv);
                }

                SendToServer(new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "gn_destroy",
                    ["viewId"] = viewId,
                    ["ownerId"] = nv.ownerId,
                });
            }

            // Objects without a NetworkView skip the checks above and are destroyed locally with
            // no server message; the pool, when set, takes the object back instead of Unity
            // destroying it.
            if (ObjectPool != null)
                ObjectPool.Destroy(obj);
            else
                UnityEngine.Object.Destroy(obj);
        }

        public static void DestroyPlayerObjects(int actorNumber)
        {
            // Unknown actor numbers are ignored.
            MultiplayerPlayer target = FindPlayer(actorNumber);
            if (target != null)
                DestroyPlayerObjects(target);
        }

        public static void DestroyPlayerObjects(MultiplayerPlayer targetPlayer)
        {
            if (targetPlayer == null) return;
            // Collect dulu — jangan destroy saat iterasi (mutasi koleksi).
            var toDestroy = new List<int>();
            foreach (var kvp in networkObjects)
            {
                NetworkView nv = kvp.Value != null ? kvp.Value.GetComponent<NetworkView>() : null;
                // Only registered objects that are both owned by the target and local to this
                // client match, and they are destroyed locally with no gn_destroy message and no
                // return to the pool.
                if (nv != null && nv.ownerId == targetPlayer.ID && nv.isMine)
                    toDestroy.Add(kvp.Key);
            }
            foreach (int vId in toDestroy)
            {
                if (networkObjects.TryGetValue(vId, out UnityEngine.GameObject go))
                {
                    if (go != null) UnityEngine.Object.Destroy(go);
                }
                networkObjects.Remove(vId);
            }
        }

        public static void RemoveRPCs(NetworkView view)
        {
        }

        // --- ViewID allocation ---
        private static int _nextLocalViewId = 1;

        public static int AllocateViewID()
        {
            // Example: actor 3 gets 3001, 3002 and so on. IDs stay inside the actor's block only
            // while the counter is below 1000; the thousandth call gives 4000, and later ones run
            // into actor 4's block.
            return _localActorNumber * MAX_VIEW_IDS + _nextLocalViewId++;
        }

        // --- Room Properties ---
        internal static void SetRoomProperties(ExitGames.Client.Photon.Hashtable props)
        {
            // Ignored outside a room; values are converted like room options, with null sent as
            // "".
            if (!inRoom || _server == null) return;
            var jProps = new Newtonsoft.Json.Linq.JObject();
            foreach (System.Collections.DictionaryEntry DictionaryEntry in props)
                jProps[DictionaryEntry.Key.ToString()] = Newtonsoft.Json.Linq.JToken.FromObject(DictionaryEntry.Value ?? "");

            SendToServer(new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "gn_set_room_props",
                ["props"] = jProps
            });
        }

        internal static void SetPlayerProperties(MultiplayerPlayer target, ExitGames.Client.Photon.Hashtable props)
        {
            // Not limited to being in a room; target must be non-null because its ID is read.
            if (_server == null) return;
            var jProps = new Newtonsoft.Json.Linq.JObject();
            foreach (System.Collections.DictionaryEntry DictionaryEntry in props)
                jProps[DictionaryEntry.Key.ToString()] = Newtonsoft.Json.Linq.JToken.FromObject(DictionaryEntry.Value ?? "");

            SendToServer(new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "gn_set_player_props",
                ["targetPlayerId"] = target.ID,
                ["props"] = jProps
            });
        }

        public static void SetPlayerCustomProperties(ExitGames.Client.Photon.Hashtable customProperties)
        {
            if (player != null)
            {
                // Delegates to the player object, which decides how the change reaches the server.
                player.SetCustomProperties(customProperties);
            }
        }

        internal static void SetActorNumber(int actorNumber)
        {
            // Resetting the counter means IDs for the new actor start at actor * 1000 + 1.
            _localActorNumber = actorNumber;
            _nextLocalViewId = 1;
        }

        public static MultiplayerPlayer FindPlayer(int id)
        {
            // Returns null for an unknown ID.
            allPlayers.TryGetValue(id, out MultiplayerPlayer p);
            return p;
        }

        // --- Events ---
        public delegate void EventCallback(byte eventCode, object content, int senderId);
        public static event EventCallback OnEventCall;

        // --- Internal: Local Actor ---
        internal static int _localActorNumber = 0;

        // ---- Outbound queue ----
        internal static void FlushPendingOutbound()
        {
            if (_server == null || !_server.IsReadyToSend) return;
            // Sends in FIFO order and stops as soon as the transport is no longer ready, leaving
            // the rest queued for the next call.
            while (_pendingOutbound.Count > 0 && _server.IsReadyToSend)
            {
                var msg = _pendingOutbound.Dequeue();
                _server.SendServerMessage(msg, delegate (bool success)
                {
                    // A failed send is only logged, by its type; the message is not requeued.
                    if (!success) UnityEngine.Debug.LogWarning("[MultiplayerNetwork] Send failed: " + (msg["type"] ?? "?"));
                });
            }
        }

        internal static void SendToServer(Newtonsoft.Json.Linq.JObject message)
        {
            // Without a transport the message is dropped silently.
            if (_server == null) return;
            if (!_server.IsReadyToSend)
            {
                // Bound the queue so we don't accumulate stale position updates forever
                if (_pendingOutbound.Count < MAX_PENDING_OUTBOUND)
                    _pendingOutbound.Enqueue(message);
                return;
            }
            // Older queued messages go out first so send order is preserved.
            FlushPendingOutbound();
            _server.SendServerMessage(message, delegate (bool success)
            {
                if (!success) UnityEngine.Debug.LogWarning("[MultiplayerNetwork] Send failed: " + (message["type"] ?? "?"));
            });
        }
        /// <summary>
        /// Upper bound on messages held while the transport is not ready.
        /// </summary>
        private const int MAX_PENDING_OUTBOUND = 48;
        private static readonly Queue<Newtonsoft.Json.Linq.JObject> _pendingOutbound = new Queue<Newtonsoft.Json.Linq.JObject>();

        internal static void OnLeftRoom()
        {
            // Queued messages belong to the room just left, so they are discarded rather than sent
            // to the next one.
            _pendingOutbound.Clear();
            UnityEngine.Debug.Log("[MultiplayerNetwork] OnLeftRoom: clearing room + networkObjects. inRoom(before)=" + inRoom + " networkObjects=" + networkObjects.Count);
            room = null;
            // Actor number and view counter return to their starting values, so the next room
            // starts again at ID 1 until SetActorNumber is called.
            _localActorNumber = 0;
            _nextLocalViewId = 1;

            // Destroy semua networkObjects, lalu hapus remote players (sisakan diri).
            foreach (var kvp in new Dictionary<int, UnityEngine.GameObject>(networkObjects))
            {
                if (kvp.Value != null)
                    UnityEngine.Object.Destroy(kvp.Value);
            }
            networkObjects.Clear();
            int localId = player != null ? player.ID : 0;
            // Only the local player's entry survives; bot slots and remote players are removed.
            var removeKeys = allPlayers.Keys.Where(k => k != localId).ToList();
            foreach (int k in removeKeys) allPlayers.Remove(k);
            // Keep _server transport; host manages connection lifecycle.
        }

        // --- Helpers ---
        public static int ServerTimestamp =>
            (int)(UnityEngine.Time.realtimeSinceStartup * 1000f);

        public static bool ReJoinRoom(string roomName)
        {
            // Same as JoinRoom, apart from the explicit connected check.
            if (!connected) return false;
            return JoinRoom(roomName);
        }

        /// <summary>
        /// Only the local player's own objects are destroyed here; other registered objects stay in
        /// networkObjects, unlike in OnLeftRoom.
        /// </summary>
        public static void PrepareForReconnect()
        {
            // Hapus player objects dulu
            DestroyPlayerObjects(player);

            // Reset room state
            room = null;
            // The team assignment is also dropped, which OnLeftRoom leaves in place.
            assignedTeam = null;

            // Reset actor/view counters supaya re-host/re-join allocate ID fresh
            _localActorNumber = 0;
            _nextLocalViewId = 1;

            // Flush outbound queue yang mungkin berisi pesan untuk room lama
            _pendingOutbound.Clear();

            // Hapus remote players (sisakan diri tapi tetap bersihkan entry remote)
            int localId = player != null ? player.ID : 0;
            // As in OnLeftRoom, every entry except the local player's is removed; a missing local
            // player uses ID 0 and removes everything but an entry keyed 0.
            var removeKeys = allPlayers.Keys.Where(k => k != localId).ToList();
            foreach (int k in removeKeys) allPlayers.Remove(k);
        }
    }
}
