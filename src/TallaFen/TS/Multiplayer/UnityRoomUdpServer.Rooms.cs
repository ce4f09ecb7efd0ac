/*
 * Manages the room side of a JSON-over-UDP game server. It creates, joins and leaves rooms, drops
 * clients that have gone silent, caches networked objects so late joiners can replay them, applies
 * room and player property changes, hands over the master role, and checks developer rights
 * through coroutines. Rooms live in _rooms keyed by name, each Client points back to its room
 * through client.Room, and each room keeps its players, its cached instantiate messages and its
 * weapon drops. A player must be added with AddPlayer before SendJoinedRoom runs, because the join
 * payload looks up the caller's own Player entry. Leaving destroys the player's objects, deletes
 * an empty non-persistent room and promotes a new master if needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace TallaFen.TS.Multiplayer
{
    public sealed partial class UnityRoomUdpServer : MonoBehaviour
    {
        /// <summary>
        /// Checks run in a fixed order and the first failure sends its reason and stops: not
        /// registered, duplicate name, caller already in a room, then a map that this worker does
        /// not serve. A missing or blank roomName becomes "room_" plus a GUID in "N" format, which
        /// is 32 hex digits with no hyphens.
        /// </summary>
        private void CreateRoom(Client client, JObject message)
        {
            if (!IsRegistered(client))
            {
                SendCreateFailed(client, "Not registered");
                return;
            }

            string name = message["roomName"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(name))
                name = "room_" + Guid.NewGuid().ToString("N");

            if (_rooms.ContainsKey(name))
            {
                SendCreateFailed(client, "Room exists");
                return;
            }

            if (client.Room != null)
            {
                SendCreateFailed(client, "Already in room");
                return;
            }

            var requestedRoomProperties = message["customProperties"] as JObject;
            if (requestedRoomProperties != null)
            {
                string requestedMap = requestedRoomProperties["map"]?.Value<string>();
                // The map check only runs when customProperties is a JSON object. Without one, any
                // worker accepts the room.
                if (!IsDedicatedSceneMapCompatible(requestedMap))
                {
                    SendCreateFailed(client, "This worker serves a different map. Select the worker assigned to the room map.");
                    return;
                }
            }

            // maxPlayers defaults to 20 and is clamped to 1..64, so 100 becomes 64 and 0 becomes
            // 1.
            var room = new Room
            {
                Name = name,
                MaxPlayers = Mathf.Clamp(message["maxPlayers"]?.Value<int>() ?? 20, 1, 64),
                IsVisible = message["isVisible"]?.Value<bool>() ?? true,
                IsOpen = message["isOpen"]?.Value<bool>() ?? true,
                MasterUserId = client.UserId
            };
            if (requestedRoomProperties != null)
                room.Properties.Merge(requestedRoomProperties, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });

            // A TDM room is capped at 10, so a requested 20 ends up as 10. The same cap is applied
            // again in ApplyRoomProperties when gm changes later.
            if (string.Equals(room.Properties["gm"]?.Value<string>(), "TDM", StringComparison.OrdinalIgnoreCase))
                room.MaxPlayers = Mathf.Min(room.MaxPlayers, 10);
            CachePlayerPrefabNames(room);

            var lobbyProperties = message["lobbyProperties"] as JArray;
            if (lobbyProperties != null)
            {
                // Entries in lobbyProperties that are not strings are silently skipped.
                foreach (var key in lobbyProperties)
                    if (key.Type == JTokenType.String)
                        room.LobbyProperties.Add(key.Value<string>());
            }
            // These four keys are always added, so the room list shows map and mode even when the
            // creator asked for no lobby keys.
            room.LobbyProperties.Add("map");
            room.LobbyProperties.Add("mapIndex");
            room.LobbyProperties.Add("mid");
            room.LobbyProperties.Add("gm");

            // The room is registered before AddPlayer, then bots are configured, and only then is
            // the join payload built. This order lets the payload include the creator and any
            // server bots.
            _rooms.Add(name, room);
            AddPlayer(room, client);
            ConfigureTdmServerBots(room);
            SendJoinedRoom(client, room, creator: true);
            Debug.Log($"[UnityRoomServer] Created room '{name}'");
        }

        private static bool IsDedicatedSceneMapCompatible(string mapName)
        {
            // A blank map counts as compatible. When TS_GAME_SCENE is unset, every map is
            // accepted. Otherwise the comparison trims both sides and ignores case, so "Dust "
            // matches "dust".
            if (string.IsNullOrWhiteSpace(mapName)) return true;

            string serverScene = Environment.GetEnvironmentVariable("TS_GAME_SCENE");
            return string.IsNullOrWhiteSpace(serverScene)
                || string.Equals(serverScene.Trim(), mapName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void JoinRoom(Client client, JObject message)
        {
            if (!IsRegistered(client))
            {
                SendJoinFailed(client, "Not registered");
                return;
            }

            // A missing roomName becomes "", which fails the lookup and gets "Room not found".
            string name = message["roomName"]?.Value<string>() ?? "";
            if (!_rooms.TryGetValue(name, out Room room))
            {
                SendJoinFailed(client, "Room not found");
                return;
            }

            if (!room.IsOpen)
            {
                SendJoinFailed(client, "Room closed");
                return;
            }

            // A client already in a room leaves it silently first, even if that room is the
            // target. That leave can hand its master role to another player.
            if (client.Room != null)
                LeaveRoom(client);

            // Leaving can empty and remove this very room; joining it again puts it back.
            if (!_rooms.ContainsKey(name))
                _rooms.Add(name, room);

            // The capacity check runs after the leave, so someone leaving and rejoining the same
            // room frees their own slot before being counted.
            if (room.Players.Count >= room.MaxPlayers)
            {
                SendJoinFailed(client, "Room full");
                return;
            }

            // A room with no master gives the role to the joiner. AddPlayer then marks that player
            // IsMaster because the ids match.
            if (string.IsNullOrEmpty(room.MasterUserId))
                room.MasterUserId = client.UserId;
            AddPlayer(room, client);
            ConfigureTdmServerBots(room);

            // Existing members learn about the newcomer before the newcomer receives its own join
            // payload. The newcomer itself is skipped.
            foreach (Client other in RoomClients(room))
            {
                if (other == client) continue;
                Player joining = room.Players[client.UserId];
                SendJson(other, new JObject
                {
                    ["type"] = "gn_player_joined",
                    ["playerId"] = joining.Id,
                    ["userId"] = joining.UserId,
                    ["nickname"] = joining.Nickname,
                    ["actorNumber"] = joining.ActorNumber
                });
            }

            // After the join payload, the newcomer gets every cached instantiate message and then
            // one snapshot of the weapon drops, so it can rebuild the room's current objects.
            SendJoinedRoom(client, room, creator: false);
            SendObjectSnapshot(client, room);
            SendWeaponDropsSnapshot(client, room);
            Debug.Log($"[UnityRoomServer] User {client.UserId} joined '{name}'");
        }

        private void AddPlayer(Room room, Client client)
        {
            // The numeric Id comes from ParsePlayerId. ActorNumber is incremented before use, so
            // each added player gets the number after the last one handed out, and a player who
            // rejoins gets a new number.
            int id = ParsePlayerId(client.UserId);
            Player player = new Player
            {
                UserId = client.UserId,
                Id = id,
                ActorNumber = ++room.NextActorNumber,
                Nickname = string.IsNullOrWhiteSpace(client.Nickname) ? "Player_" + client.UserId : client.Nickname,
                IsMaster = room.MasterUserId == client.UserId
            };
            // Score counters start at zero on every join, so kills and deaths do not carry over
            // from an earlier stay in the room.
            player.Properties["userId"] = client.UserId;
            player.Properties["kills"] = 0;
            player.Properties["deaths"] = 0;
            player.Properties["assists"] = 0;
            // Admin properties come only from the server-verified level. ApplyPlayerProperties
            // strips the client-supplied adminLevel and dev keys.
            ApplyVerifiedAdminProperties(player, client.VerifiedAdminLevel);
            room.Players.Add(client.UserId, player);
            client.Room = room;
        }

        private void SendJoinedRoom(Client client, Room room, bool creator)
        {
            JArray players = new JArray();
            // Player and room properties are deep-cloned, so the payload cannot alias the live
            // room state.
            foreach (Player p in room.Players.Values)
            {
                players.Add(new JObject
                {
                    ["id"] = p.Id,
                    ["userId"] = p.UserId,
                    ["actorNumber"] = p.ActorNumber,
                    ["nickname"] = p.Nickname,
                    ["isMasterClient"] = p.IsMaster,
                    ["properties"] = (JObject)p.Properties.DeepClone()
                });
            }

            JArray bots = new JArray();
            foreach (ServerBot bot in room.Bots.Values)
                bots.Add(BotPlayerPayload(bot));

            string json = new JObject
            {
                ["type"] = "gn_joined_room",
                ["roomName"] = room.Name,
                ["actorNumber"] = room.Players[client.UserId].ActorNumber,
                ["maxPlayers"] = room.MaxPlayers,
                ["isOpen"] = room.IsOpen,
                ["isVisible"] = room.IsVisible,
                ["isCreator"] = creator,
                ["roomProperties"] = (JObject)room.Properties.DeepClone(),
                ["playerList"] = players,
                ["botPlayerList"] = bots,
                ["gameState"] = room.ServerTdmMatchStarted ? "started" : "waiting",
                ["timeLimit"] = room.Properties["tl"]?.Value<int>() ?? 0,
                ["timeLeft"] = GetServerTdmTimeLeft(room),
                ["scoreLimit"] = 0,
                ["scoreboard"] = new JArray(),
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            }.ToString(Newtonsoft.Json.Formatting.None);
            // The payload is sent right away. The same serialized string is also queued on
            // _delayedMessages, to be sent again 0.25 seconds of real time later. Bomb mode rooms
            // also get their mode state right after the first send.
            SendJson(client, json);
            if (IsBombMode(room)) SendBombModeState(client, room, true);
            _delayedMessages.Add(new DelayedMessage
            {
                Client = client,
                Json = json,
                SendAt = Time.realtimeSinceStartup + 0.25f
            });
        }

        private void SendRoomList(Client client)
        {
            JArray rooms = new JArray();
            foreach (Room room in _rooms.Values)
            {
                // Rooms that are invisible or closed are left out, so every listed room reports
                // isOpen true.
                if (!room.IsVisible || !room.IsOpen)
                    continue;

                JObject properties = new JObject();
                // Only keys named in LobbyProperties are exposed, and only if the room actually
                // has them. Other room properties stay private to members.
                foreach (string key in room.LobbyProperties)
                {
                    if (room.Properties.TryGetValue(key, out JToken prop))
                        properties[key] = prop.DeepClone();
                }

                rooms.Add(new JObject
                {
                    ["name"] = room.Name,
                    ["playerCount"] = room.Players.Count,
                    ["maxPlayers"] = room.MaxPlayers,
                    ["isOpen"] = room.IsOpen,
                    ["customProperties"] = properties
                });
            }

            SendJson(client, new JObject
            {
                ["type"] = "gn_room_list",
                ["rooms"] = rooms
            });
        }

        private void LeaveRoom(Client client, bool notify = true)
        {
            Room room = client.Room;
            // Does nothing for a client with no room or no user id, so calling it twice is
            // harmless.
            if (room == null || client.UserId == null)
                return;

            string userId = client.UserId;
            int playerId = ParsePlayerId(userId);
            List<int> ownedObjects = new List<int>();
            // Matching object ids are collected first and removed afterwards, because removing
            // entries from room.Objects while enumerating it would throw.
            foreach (var pair in room.Objects)
            {
                // Ownership is matched on the numeric id from ParsePlayerId, not the user id
                // string. Objects without an ownerId never match.
                if (pair.Value["ownerId"]?.Value<int>() == playerId)
                    ownedObjects.Add(pair.Key);
            }
            foreach (int viewId in ownedObjects)
            {
                room.Objects.Remove(viewId);
                Broadcast(room, new JObject
                {
                    ["type"] = "gn_destroy",
                    ["viewId"] = viewId,
                    ["ownerId"] = playerId
                }, exclude: client);
            }

            // Any server-side actor spawned for this player is destroyed before the player is
            // removed from the room.
            if (room.Players.TryGetValue(userId, out Player departingPlayer)
                && departingPlayer.ServerActor != null)
            {
                Destroy(departingPlayer.ServerActor);
            }
            room.Players.Remove(userId);
            client.Room = null;

            // With notify false, as used by the timeout sweep, the departing client gets no
            // gn_left_room. The remaining members are still told in every case.
            if (notify)
            {
                SendJson(client, new JObject
                {
                    ["type"] = "gn_left_room",
                    ["timestamp"] = DateTime.UtcNow.ToString("o")
                });
            }

            Broadcast(room, new JObject
            {
                ["type"] = "gn_player_left",
                ["playerId"] = playerId,
                ["userId"] = userId
            }, exclude: client);

            // An empty non-persistent room is deleted and its bots destroyed. The early return
            // skips master handover because nobody is left to promote.
            if (room.Players.Count == 0 && !room.IsPersistent)
            {
                _rooms.Remove(room.Name);
                DestroyServerBots(room);
                return;
            }

            if (room.MasterUserId == userId)
            {
                // The loop breaks after one step, so the new master is whichever player the
                // Players collection enumerates first.
                foreach (Player player in room.Players.Values)
                {
                    room.MasterUserId = player.UserId;
                    player.IsMaster = true;
                    break;
                }
                Broadcast(room, new JObject
                {
                    ["type"] = "gn_master_changed",
                    ["newMasterId"] = ParsePlayerId(room.MasterUserId)
                }, exclude: null);
            }
        }

        private void RemoveTimedOutClients()
        {
            // A client counts as stale once it has been silent for more than 30 seconds. With a
            // check at 12:00:40, anyone last seen before 12:00:10 is removed.
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-30);
            // Stale clients are gathered first because LeaveRoom and the removals below change the
            // collections being enumerated.
            List<Client> stale = new List<Client>();
            foreach (Client client in _clientsByEndpoint.Values)
            {
                if (client.LastSeenUtc < cutoff)
                    stale.Add(client);
            }

            foreach (Client client in stale)
            {
                LeaveRoom(client, notify: false);
                _clientsByEndpoint.Remove(client.Endpoint);
                // The user map entry is removed only if it still points to this exact client. A
                // newer connection for the same user keeps its entry.
                if (client.UserId != null
                    && _clientsByUser.TryGetValue(client.UserId, out Client current)
                    && current == client)
                {
                    _clientsByUser.Remove(client.UserId);
                }
                Debug.Log($"[UnityRoomServer] Removed inactive client {client.Endpoint}");
            }
        }

        private void StoreNetworkObject(Room room, JObject message)
        {
            // Messages without a positive viewId are not cached.
            int viewId = message["viewId"]?.Value<int>() ?? 0;
            if (viewId <= 0)
                return;

            CachePlayerPrefabNames(room);
            // The message is cloned and its type is rewritten to gn_instantiate, so replaying it
            // to a late joiner looks like a fresh spawn. A repeated viewId overwrites the earlier
            // entry.
            var persistentMessage = (JObject)message.DeepClone();
            persistentMessage["type"] = "gn_instantiate";
            string prefabName = persistentMessage["prefab"]?.Value<string>() ?? "";
            // A prefab listed in room.PlayerPrefabNames is tagged isPlayerObject in the cached
            // copy. CachePlayerPrefabNames is called just before this lookup.
            if (room.PlayerPrefabNames.Contains(prefabName))
                persistentMessage["isPlayerObject"] = true;
            room.Objects[viewId] = persistentMessage;
        }

        private void DestroyNetworkObject(Room room, JObject message)
        {
            int viewId = message["viewId"]?.Value<int>() ?? 0;
            if (viewId > 0)
                room.Objects.Remove(viewId);

            // If the destroyed view is a player's server movement view, that player's server actor
            // and controller are cleared and its input is reset. The loop stops at the first
            // match.
            foreach (Player player in room.Players.Values)
            {
                if (player.ServerMovementViewId != viewId)
                    continue;

                if (player.ServerActor != null)
                    Destroy(player.ServerActor);
                player.ServerActor = null;
                player.ServerController = null;
                player.ServerMovementViewId = 0;
                player.HasPosition = false;
                ResetServerPlayerInputState(player);
                break;
            }
        }

        private void SendObjectSnapshot(Client client, Room room)
        {
            foreach (JObject item in room.Objects.Values)
                SendJson(client, item);
        }

        private void SendWeaponDropsSnapshot(Client client, Room room)
        {
            JArray drops = new JArray();
            foreach (JObject drop in room.WeaponDrops.Values)
                drops.Add(drop.DeepClone());

            SendJson(client, new JObject
            {
                ["type"] = "gn_weapon_drops_snapshot",
                ["drops"] = drops
            });
        }

        private void ApplyRoomProperties(Room room, JObject message)
        {
            var props = message["props"] as JObject;
            if (props == null)
                return;

            // In TDM server-bot rooms, clients cannot set team scores. If nothing else is left
            // after removing them, the change is dropped without a broadcast.
            if (IsTdmServerBotRoom(room))
            {
                props.Remove("teamredscore");
                props.Remove("teambluescore");
                if (!props.Properties().Any())
                    return;
            }

            room.Properties.Merge(props, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            if (string.Equals(room.Properties["gm"]?.Value<string>(), "TDM", StringComparison.OrdinalIgnoreCase))
                room.MaxPlayers = Mathf.Min(room.MaxPlayers, 10);
            CachePlayerPrefabNames(room);
            ConfigureTdmServerBots(room);
            // Only the incoming keys are broadcast, not the full room properties. For TDM the copy
            // also carries bots, serverBots and the room's current bot_count. For example,
            // {"gm":"TDM"} sent to a 20-player room caps it at 10 and broadcasts gm along with
            // those three keys.
            JObject broadcastProps = (JObject)props.DeepClone();
            if (string.Equals(room.Properties["gm"]?.Value<string>(), "TDM", StringComparison.OrdinalIgnoreCase))
            {
                broadcastProps["bots"] = true;
                broadcastProps["serverBots"] = true;
                broadcastProps["bot_count"] = room.Properties["bot_count"]?.DeepClone();
            }
            Broadcast(room, new JObject
            {
                ["type"] = "gn_room_props_changed",
                ["props"] = broadcastProps
            }, exclude: null);
        }

        private void ApplyPlayerProperties(Room room, JObject message)
        {
            int targetPlayerId = message["targetPlayerId"]?.Value<int>() ?? 0;
            JObject props = message["props"] as JObject;
            if (props == null)
                return;

            // adminLevel and dev are always removed, so clients cannot raise their own privileges
            // through player properties.
            props.Remove("adminLevel");
            props.Remove("dev");
            // In TDM server-bot rooms, kills, deaths and assists are kept by the server, so client
            // values for them are discarded.
            if (IsTdmServerBotRoom(room))
            {
                props.Remove("kills");
                props.Remove("deaths");
                props.Remove("assists");
                if (!props.Properties().Any())
                    return;
            }

            foreach (Player player in room.Players.Values)
            {
                if (player.Id != targetPlayerId) continue;
                // The loadout comparison must run before the merge. After the merge, the stored
                // values would equal the incoming ones and no change would be seen.
                bool shopChanged =
                    (props.TryGetValue("shopPrimary", out JToken incomingPrimary)
                        && !JToken.DeepEquals(player.Properties["shopPrimary"], incomingPrimary))
                    || (props.TryGetValue("shopPistol", out JToken incomingPistol)
                        && !JToken.DeepEquals(player.Properties["shopPistol"], incomingPistol));
                player.Properties.Merge(props, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                // player.Team is updated only when the message carries a team key.
                if (props.TryGetValue("team", out JToken teamToken))
                    player.Team = ReadTeam(teamToken);
                // Ammo is reset only when the primary or pistol choice actually changed in a TDM
                // server-bot room. Resending the same loadout leaves ammo alone.
                if (shopChanged && IsTdmServerBotRoom(room))
                    ResetServerPlayerAmmo(player);
                Broadcast(room, new JObject
                {
                    ["type"] = "gn_player_props_changed",
                    ["playerId"] = targetPlayerId,
                    ["props"] = (JObject)props.DeepClone()
                }, exclude: null);
                // Only the first player whose Id matches is updated. An unknown targetPlayerId
                // changes nothing and broadcasts nothing.
                break;
            }
        }

        private void ChangeMaster(Room room, JObject message)
        {
            int newMasterId = message["newMasterId"]?.Value<int>() ?? 0;
            Player newMaster = null;
            // Every player's IsMaster is rewritten. If no player has newMasterId, all flags are
            // cleared, MasterUserId keeps its old value and nothing is broadcast.
            foreach (Player player in room.Players.Values)
            {
                player.IsMaster = player.Id == newMasterId;
                if (player.IsMaster)
                {
                    newMaster = player;
                    room.MasterUserId = player.UserId;
                }
            }
            if (newMaster != null)
            {
                Broadcast(room, new JObject
                {
                    ["type"] = "gn_master_changed",
                    ["newMasterId"] = newMasterId
                }, exclude: null);
            }
        }

        private IEnumerator AuthorizeAndExecuteDevModAction(
            Client client, Room room, Player player, JObject message)
        {
            string action = message["action"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(action) || string.IsNullOrWhiteSpace(client.SessionToken))
            {
                SendDevModResponse(client, action, "missing_session_or_action");
                yield break;
            }
            // Only one authorization request can be pending per client, and a new one can start at
            // most once per second of unscaled time.
            if (client.DevActionPending || Time.unscaledTime < client.NextDevActionAt)
            {
                SendDevModResponse(client, action, "rate_limited");
                yield break;
            }

            client.DevActionPending = true;
            client.NextDevActionAt = Time.unscaledTime + 1f;
            bool authorized = false;
            int adminLevel = 0;
            // player_mod_state is authorized against the dev_status level instead of its own
            // action name.
            string levelAction = action == "player_mod_state" ? "dev_status" : action;
            // The coroutine waits here for RequestTrustedDevLevel, which reports its outcome
            // through the callback into these locals.
            yield return StartCoroutine(RequestTrustedDevLevel(client, levelAction, (ok, level) =>
            {
                authorized = ok;
                adminLevel = level;
            }));
            client.DevActionPending = false;

            if (!authorized)
            {
                // When player_mod_state is denied, ClearServerPlayerModsBelowLevel is called with
                // level 0 before the forbidden reply is sent.
                if (action == "player_mod_state") ClearServerPlayerModsBelowLevel(player, 0);
                Debug.LogWarning($"[UnityRoomServer] Dev action denied: action={action}, player={player.Id}, user={client.UserId}.");
                SendDevModResponse(client, action, "forbidden");
                yield break;
            }

            // The client may have left the room or changed identity while the request was pending.
            // In that case the action is dropped without any reply.
            if (client.Room != room || player.UserId != client.UserId || !room.Players.ContainsKey(client.UserId))
                yield break;

            // The verified level is stored before the action is applied, and a failure reason from
            // TryApplyAuthorizedDevModAction is sent back to the client.
            UpdateVerifiedAdminLevel(client, adminLevel);
            if (!TryApplyAuthorizedDevModAction(room, player, adminLevel, action, message, out string failureReason))
            {
                SendDevModResponse(client, action, failureReason);
                yield break;
            }

            Debug.Log($"[UnityRoomServer] Authorized dev action: action={action}, player={player.Id}, level={adminLevel}.");
            SendJson(client, new JObject
            {
                ["type"] = "dev_mod_response",
                ["ok"] = true,
                ["action"] = action
            });
        }

        private IEnumerator RefreshClientDevStatus(Client client)
        {
            // While a request is pending or within 10 seconds of the last one, the cached status
            // is resent, but only when the stored level is zero or more.
            if (client.DevStatusPending || Time.unscaledTime < client.NextDevStatusAt)
            {
                if (client.VerifiedAdminLevel >= 0)
                    SendClientDevStatus(client);
                yield break;
            }

            client.NextDevStatusAt = Time.unscaledTime + 10f;
            // A client without a session token is set to level 0 without contacting anyone.
            if (string.IsNullOrWhiteSpace(client.SessionToken))
            {
                UpdateVerifiedAdminLevel(client, 0);
                SendClientDevStatus(client);
                yield break;
            }

            client.DevStatusPending = true;
            bool authorized = false;
            int adminLevel = 0;
            yield return StartCoroutine(RequestTrustedDevLevel(client, "dev_status", (ok, level) =>
            {
                authorized = ok;
                adminLevel = level;
            }));
            client.DevStatusPending = false;
            // The result is discarded if this client is no longer the current connection for its
            // user id.
            if (client.UserId == null
                || !_clientsByUser.TryGetValue(client.UserId, out Client current)
                || current != client)
            {
                yield break;
            }

            // A failed authorization is stored as level 0, not left unchanged.
            UpdateVerifiedAdminLevel(client, authorized ? adminLevel : 0);
            SendClientDevStatus(client);
        }

        private void SendClientDevStatus(Client client)
        {
            if (client == null) return;
            // The level sent is clamped to 0..5, so 7 is reported as 5 and -1 as 0. isDeveloper is
            // true from level 1 upward.
            int adminLevel = Mathf.Clamp(client.VerifiedAdminLevel, 0, 5);
            SendJson(client, new JObject
            {
                ["type"] = "dev_status",
                ["userId"] = client.UserId,
                ["isDeveloper"] = adminLevel >= 1,
                ["adminLevel"] = adminLevel
            });
        }
    }
}
