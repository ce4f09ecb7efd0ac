/*
 * Turns room and roster messages from the game server, parsed as JObject, into updates of the
 * shared MultiplayerNetwork.allPlayers dictionary and the current room's Players map, then
 * notifies InGameUI and the registered callbacks through FireCallback. Players and bots are keyed
 * by integer id, and the bot paths handle negative ids. Bot entries get an "isBot" custom property
 * and are split into server-controlled and client-driven ones by an isServerBot flag, a BotNavSync
 * check or a "__srv_bot_" userId prefix. Team values arrive as integers or as "red"/"blue"
 * strings, are stored as a byte under "team", and MultiplayerTeams.UpdateTeams then recomputes
 * teams. A failed join that says the server still holds the client in a room triggers a leave
 * request, and the later left-room message marks that leave as acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using TallaFen.TS.UI;

namespace TallaFen.TS.Multiplayer
{
    internal partial class MultiplayerHandler : MonoBehaviour
    {
        private void HandleJoinRoomFailed(JObject msg)
        {
            // A missing "message" field becomes "Unknown", so the substring test below and the
            // callback always get a non-null string.
            string error = msg["message"]?.ToString() ?? "Unknown";
            // The diagnostic log is wrapped so that an exception from the GameManager state
            // queries cannot stop the join-failure handling below.
            try
            {
                GameManager gmJ = GameManager.instance;
                Debug.LogWarning($"[PhotonJoin] ❌ gn_join_room_failed err='{error}' inRoom={MultiplayerNetwork.inRoom} " +
                                 $"joinTransition={gmJ?.IsRoomJoinTransitionActive().ToString() ?? "null"} mapLoadInProgress={gmJ?.IsMapSceneLoadInProgress().ToString() ?? "null"} loadingUi={gmJ?.IsMapLoadingScreenActive().ToString() ?? "null"}");
            }
            catch { }
            // .NET Standard 2.0: string.Contains(string, StringComparison) нет — IndexOf с OrdinalIgnoreCase
            if (error.IndexOf("Already in room", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // When the local state already says the client is in a room, the error is dropped
                // and no OnJoinRoomFailed callback fires.
                if (MultiplayerNetwork.inRoom)
                {
                    // Мы уже в комнате, локальный join успешен. Сервер просто прислал старое сообщение об ошибке. Игнорируем.
                    Debug.LogWarning($"[MultiplayerHandler] JoinRoomFailed 'Already in room' — клиент уже в комнате, игнорируем");
                    return;
                }
                // Локальный WebSocket-клиент не в комнате, но сервер считает, что мы уже в комнате
                // (например, потерян ack после join). Форсируем leave, чтобы
                // сервер удалил нас, и Photon-шим смог выполнить повторный join.
                Debug.LogWarning($"[MultiplayerHandler] Already in room on server (lost join ack) — leave для повторного join");
                // This flag is set on every such failure, even when a recovery leave was already
                // sent, so other code can tell that the server-side room membership blocked the
                // join.
                JoinFailedAlreadyInRoomOnServer = true;
                // _joinRecoveryLeaveSent limits the recovery to one leave request. HandleLeftRoom
                // reads the same flag to mark the leave as acknowledged.
                if (!_joinRecoveryLeaveSent)
                {
                    _joinRecoveryLeaveSent = true;
                    IGameTransport transport = MultiplayerNetwork._server;
                    if (transport == null)
                    {
                        // Without a transport, no leave is sent and no failure callback fires
                        // either.
                        return;
                    }
                    transport.SendLeaveRoomBestEffort();
                }
                // The "Already in room" case never reaches OnJoinRoomFailed, because the retry is
                // meant to go through the leave path instead.
                return;
            }
            // Every other error is forwarded as a two-element array: a short error code of 0 and
            // the server message.
            FireCallback(cb => cb.OnJoinRoomFailed(new object[] { (short)0, error }));
        }

        private void HandleCreateRoomFailed(JObject msg)
        {
            string error = msg["message"]?.ToString() ?? "Unknown";
            // Same payload shape as the join failure: short code 0 plus the server message, or
            // "Unknown" when it is absent.
            FireCallback(cb => cb.OnCreateRoomFailed(new object[] { (short)0, error }));
        }

        /// <summary>
        /// Adds or updates one roster entry per element of "botPlayerList" in both allPlayers and
        /// the given room, then recomputes teams once after the loop.
        /// </summary>
        static void RegisterBotPlayersFromJoin(JObject msg, Room room)
        {
            if (room == null)
            {
                return;
            }
            JArray list = msg["botPlayerList"] as JArray;
            if (list == null)
            {
                return;
            }

            foreach (JToken bt in list)
            {
                // An absent "id" reads as 0, and 0 is treated as no usable id, so that element is
                // skipped.
                int id = bt["id"] != null ? bt["id"].Value<int>() : 0;
                if (id == 0)
                {
                    continue;
                }
                string userId = bt["userId"]?.ToString() ?? "";
                bool isServerBotToken = bt["isServerBot"] != null && bt["isServerBot"].Value<bool>();
                bool isServerBot = isServerBotToken
                    || (bt["properties"] != null && bt["properties"]["serverBot"] != null &&
                        bt["properties"]["serverBot"].Value<bool>() == true);
                // With bots enabled in the room, an entry that looks server-owned by its
                // "__srv_bot_" userId prefix or an id at or below -9100000, but carries no
                // server-bot flag, is not registered here.
                if (BotNavSync.IsBotsEnabledInRoom() && !isServerBot
                    && (userId.StartsWith("__srv_bot_", StringComparison.Ordinal) || id <= -9100000))
                {
                    continue;
                }
                string nickname = bt["nickname"]?.ToString() ?? ("Bot_" + id);
                // For ids that BotNavSync manages as client bots, the nickname is passed through
                // EnsureBotNickname with the slot derived from the id.
                if (BotNavSync.IsManagedClientBotId(id))
                {
                    nickname = BotNavSync.EnsureBotNickname(BotNavSync.SlotFromBotId(id), nickname);
                }

                JToken teamToken = bt["team"];
                MultiplayerPlayer player;
                // An existing roster object is reused, so properties it already holds survive.
                // Only its nickname is refreshed.
                if (!MultiplayerNetwork.allPlayers.TryGetValue(id, out player) || player == null)
                {
                    player = new MultiplayerPlayer(id, nickname, isLocal: false);
                    MultiplayerNetwork.allPlayers[id] = player;
                }
                else if (!string.IsNullOrEmpty(nickname))
                {
                    player.NickName = nickname;
                }

                byte teamId = 0;
                if (teamToken != null)
                {
                    if (teamToken.Type == JTokenType.Integer)
                    {
                        teamId = (byte)teamToken.Value<int>();
                    }
                    else
                    {
                        string ts = teamToken.ToString();
                        if (string.Equals(ts, "red", StringComparison.OrdinalIgnoreCase)) teamId = (byte)MultiplayerTeams.Team.red;
                        else if (string.Equals(ts, "blue", StringComparison.OrdinalIgnoreCase)) teamId = (byte)MultiplayerTeams.Team.blue;
                    }
                }
                // The team and "isBot" are written before the properties snapshot is copied, so a
                // "team" or "isBot" key inside "properties" overwrites these values.
                player.CustomProperties["team"] = teamId;
                if (!string.IsNullOrEmpty(userId))
                {
                    player.CustomProperties["userId"] = userId;
                }
                player.CustomProperties["isBot"] = true;
                JObject snap = bt["properties"] as JObject;
                if (snap != null)
                {
                    foreach (KeyValuePair<string, JToken> kv in snap)
                    {
                        object val = kv.Value.ToObject<object>();
                        // ToObject<object> yields long for JSON integers. Values that fit are
                        // narrowed to int, so 3L is stored as 3, while values outside the int
                        // range stay long.
                        if (val is long lv && lv >= int.MinValue && lv <= int.MaxValue)
                        {
                            val = (int)lv;
                        }
                        player.CustomProperties[kv.Key] = val;
                    }
                }

                // An id that is already in room.Players keeps its existing entry. The new or
                // updated object is only inserted when the id is absent.
                if (!room.Players.ContainsKey(id))
                {
                    room.Players[id] = player;
                }
            }
            MultiplayerTeams.UpdateTeams();
        }

        /// <summary>
        /// Prefers "botTeam" over "ownerTeam". An integer must equal the red or blue enum value, a
        /// string must be "red" or "blue" ignoring case, and anything else gives Team.none.
        /// </summary>
        static MultiplayerTeams.Team ParseTeamFromInstantiateMsg(JObject msg)
        {
            JToken t = msg?["botTeam"] ?? msg?["ownerTeam"];
            if (t == null)
            {
                return MultiplayerTeams.Team.none;
            }
            if (t.Type == JTokenType.Integer)
            {
                int ti = t.Value<int>();
                if (ti == (int)MultiplayerTeams.Team.red) return MultiplayerTeams.Team.red;
                if (ti == (int)MultiplayerTeams.Team.blue) return MultiplayerTeams.Team.blue;
                return MultiplayerTeams.Team.none;
            }
            string s = t.ToString();
            if (string.Equals(s, "red", StringComparison.OrdinalIgnoreCase)) return MultiplayerTeams.Team.red;
            if (string.Equals(s, "blue", StringComparison.OrdinalIgnoreCase)) return MultiplayerTeams.Team.blue;
            return MultiplayerTeams.Team.none;
        }

        /// <summary>
        /// Only negative owner ids are handled. Nickname and userId each fall back from the bot
        /// field to the owner field to a generated value: for ownerId -5 the nickname becomes
        /// "Bot_-5", and the userId uses "__cli_bot_" plus the BotNavSync slot.
        /// </summary>
        static void RegisterClientBotFromInstantiateMsg(JObject msg, int ownerId, GameObject prefabObj)
        {
            if (ownerId >= 0 || msg == null)
            {
                return;
            }
            string nick = msg?["botNickname"]?.ToString();
            if (string.IsNullOrEmpty(nick))
            {
                nick = msg?["ownerNickname"]?.ToString();
            }
            if (string.IsNullOrEmpty(nick))
            {
                nick = "Bot_" + ownerId;
            }
            string uid = msg?["botUserId"]?.ToString();
            if (string.IsNullOrEmpty(uid))
            {
                uid = msg?["ownerUserId"]?.ToString();
            }
            if (string.IsNullOrEmpty(uid))
            {
                uid = "__cli_bot_" + BotNavSync.SlotFromBotId(ownerId);
            }
            // When the message carries no usable team, the team already stored on the roster entry
            // for this owner is used.
            MultiplayerTeams.Team odTeam = ParseTeamFromInstantiateMsg(msg);
            MultiplayerPlayer roster;
            if (odTeam == MultiplayerTeams.Team.none
                && MultiplayerNetwork.allPlayers.TryGetValue(ownerId, out roster)
                && roster != null)
            {
                odTeam = roster.GetTeam();
            }
            // Any one of the three signals is enough to mark the bot as server-controlled: the
            // message flag, BotNavSync's actor check, or the "__srv_bot_" prefix on the resolved
            // userId.
            bool isServerBot = (msg?["isServerBot"] != null && msg["isServerBot"].Value<bool>())
                || BotNavSync.IsServerBotActor(ownerId)
                || (!string.IsNullOrEmpty(uid) && uid.StartsWith("__srv_bot_", StringComparison.Ordinal));
            // Only client-driven bots are registered with BotNavSync. Server bots are driven from
            // server messages such as HandleBotRespawn.
            if (!isServerBot)
            {
                BotNavSync.RegisterClientBotFromNetwork(ownerId, nick, uid ?? string.Empty, odTeam);
            }
            ClientBotController compExisting = prefabObj.GetComponent<ClientBotController>();
            // A server bot keeps any ClientBotController already on the object, but its navigation
            // is stopped and the component disabled. A client bot gets the component added if it
            // is missing.
            if (isServerBot)
            {
                if (compExisting != null)
                {
                    compExisting.StopBotNavigation();
                    compExisting.enabled = false;
                }
            }
            else if (compExisting == null)
            {
                compExisting = prefabObj.AddComponent<ClientBotController>();
            }
            // Looks on the root object first and then in children, including inactive ones. The
            // flags set here mark the object as a living bot on the resolved team.
            PlayerStats psBotActor = prefabObj.GetComponent<PlayerStats>() ?? prefabObj.GetComponentInChildren<PlayerStats>(true);
            if (psBotActor != null)
            {
                psBotActor.IsClientBot = true;
                psBotActor.IsServerControlledBot = isServerBot;
                psBotActor.PlayerTeam = odTeam;
                psBotActor.isAlive = true;
            }

            MultiplayerPlayer rosterBotPlayer;
            if (MultiplayerNetwork.allPlayers.TryGetValue(ownerId, out rosterBotPlayer) && rosterBotPlayer != null)
            {
                if (isServerBot)
                {
                    // Only server bots are switched to active here. EnsureBotOwnerRegistered marks
                    // client bots inactive, and they stay that way.
                    rosterBotPlayer.IsInactive = false;
                }
                // TagObject links the roster entry to this scene object for both bot kinds.
                rosterBotPlayer.TagObject = prefabObj;
            }
            if (!isServerBot)
            {
                // Init runs last, after PlayerStats and the roster link are set. compExisting is
                // non-null here because the non-server branch above added it if it was missing.
                compExisting.Init(ownerId, odTeam);
            }
        }

        private void HandleBotRespawn(JObject msg)
        {
            // Missing coordinates default to 0, so a message without px/py/pz respawns the bot at
            // the world origin. A missing or zero playerId does nothing.
            int botPlayerId = msg["playerId"] != null ? msg["playerId"].Value<int>() : 0;
            float rx = msg["px"] != null ? msg["px"].Value<float>() : 0f;
            float ry = msg["py"] != null ? msg["py"].Value<float>() : 0f;
            float rz = msg["pz"] != null ? msg["pz"].Value<float>() : 0f;
            if (botPlayerId == 0)
            {
                return;
            }

            // Linear scan for the first network object whose NetworkView owner matches the bot id.
            // The break below means only that one object is respawned.
            foreach (KeyValuePair<int, GameObject> kv in MultiplayerNetwork.networkObjects)
            {
                GameObject go = kv.Value;
                if (go == null)
                {
                    continue;
                }
                NetworkView nv = go.GetComponent<NetworkView>();
                if (nv == null || nv.ownerId != botPlayerId)
                {
                    continue;
                }
                // The position is set and the stats reset before the object is reactivated, so it
                // becomes active at the respawn point.
                go.transform.position = new Vector3(rx, ry, rz);
                PlayerStats ps = go.GetComponent<PlayerStats>();
                if (ps != null)
                {
                    ps.ResetAfterServerBotRespawn();
                }
                go.SetActive(true);
                PlayerThirdPersonController tp = ps != null ? ps.PlayerThirdPersonController : go.GetComponent<PlayerThirdPersonController>();
                if (tp != null)
                {
                    tp.RestoreLiveBodyAfterRespawn();
                    tp.ShowPlayerModel(true);
                }
                // Renderers are re-enabled on all children, including inactive ones, after the
                // model is shown again.
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null)
                    {
                        r.enabled = true;
                    }
                }
                break;
            }
        }

        private void HandlePlayerJoined(JObject msg)
        {
            int playerId = msg["playerId"] != null ? msg["playerId"].Value<int>() : 0;
            string userId = msg["userId"]?.ToString() ?? "";
            string nickname = msg["nickname"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(nickname))
            {
                // Empty nicknames become a generated default: "Player_" plus the userId when
                // present, otherwise "Player_" plus the id, e.g. "Player_12".
                nickname = string.IsNullOrEmpty(userId) ? "Player_" + playerId : "Player_" + userId;
            }
            
            // КРИТИЧНО: Если игрок уже существует и у него есть ник - не перезаписываем ник!
            // Это может произойти если gn_player_joined пришел после playerProperties
            MultiplayerPlayer existingPlayer;
            if (MultiplayerNetwork.allPlayers.TryGetValue(playerId, out existingPlayer) && !string.IsNullOrEmpty(existingPlayer.NickName))
            {
                // Игрок уже существует с ником - используем существующий ник, если новый пустой или дефолтный
                if (string.IsNullOrEmpty(nickname) || nickname.StartsWith("Player_", StringComparison.Ordinal))
                {
                    nickname = existingPlayer.NickName;
                }
            }
            
            // An existing allPlayers entry is reused with its custom properties, and a new instance
            // is created only when there is none.
            MultiplayerPlayer newPlayer = existingPlayer;
            if (newPlayer == null)
            {
                newPlayer = new MultiplayerPlayer(playerId, nickname, isLocal: false);
            }
            else
            {
                newPlayer.NickName = nickname;
            }
            // UserId is taken from this message as is, so an empty value replaces a previously
            // stored one on the object itself. The CustomProperties copy below is only written
            // when non-empty.
            newPlayer.UserId = userId; // Устанавливаем UserId из сообщения
            
            // ✅ КРИТИЧНО: Добавляем игрока в allPlayers И в room.Players
            MultiplayerNetwork.allPlayers[playerId] = newPlayer;
            if (MultiplayerNetwork.room != null && !MultiplayerNetwork.room.Players.ContainsKey(playerId))
            {
                MultiplayerNetwork.room.Players[playerId] = newPlayer;
            }

            JToken teamToken = msg["team"];
            // Unrecognised team strings also give 0, matching the missing-token case.
            byte teamId = 0; // default: auto
            if (teamToken != null)
            {
                if (teamToken.Type == JTokenType.Integer)
                {
                    teamId = (byte)teamToken.Value<int>();
                }
                else
                {
                    string ts = teamToken.ToString();
                    if (string.Equals(ts, "red", StringComparison.OrdinalIgnoreCase)) teamId = (byte)MultiplayerTeams.Team.red;
                    else if (string.Equals(ts, "blue", StringComparison.OrdinalIgnoreCase)) teamId = (byte)MultiplayerTeams.Team.blue;
                    else teamId = 0;
                }
            }
            newPlayer.CustomProperties["team"] = teamId;
            if (!string.IsNullOrEmpty(userId))
            {
                newPlayer.CustomProperties["userId"] = userId; // Сохраняем userId в CustomProperties
            }
            // Teams are recomputed before the UI hooks run, so the UI sees the player's new team.
            MultiplayerTeams.UpdateTeams();
            MultiplayerLog.Verbose($"[MultiplayerHandler] 👤 gn_player_joined: Player ID={playerId}, Nick={nickname}, UserId={userId}, team={teamId}");
            MultiplayerLog.Verbose($"[MultiplayerHandler]   Room now has {MultiplayerNetwork.room?.Players.Count ?? 0} players");
            
            // ✅ КРИТИЧНО: Вызываем OnPlayerListSynced для обновления начальной площадки
            try
            {
                if (InGameUI.instance != null)
                {
                    InGameUI.instance.OnRemotePlayerJoined(playerId, nickname);
                    InGameUI.instance.OnPlayerListSynced();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MultiplayerHandler] ⚠️  Ошибка при вызове OnPlayerListSynced в gn_player_joined: {ex.Message}");
            }
            
            FireCallback(cb => cb.OnPlayerConnected(newPlayer));
        }

        private void HandlePlayerLeft(JObject msg)
        {
            int playerId = msg["playerId"] != null ? msg["playerId"].Value<int>() : 0;
            // Unknown ids are ignored: no UI update, no removal and no callback.
            if (MultiplayerNetwork.allPlayers.TryGetValue(playerId, out MultiplayerPlayer leftPlayer))
            {
                // Nickname and team are read before removal, because the UI call needs them and
                // the entry is gone afterwards.
                string leftNickName = leftPlayer.NickName ?? $"Player_{playerId}";
                MultiplayerTeams.Team leftTeam = leftPlayer.GetTeam();
                
                // Передаём информацию об игроке до удаления (для логирования и обновления UI)
                if (InGameUI.instance != null)
                {
                    InGameUI.instance.OnRemotePlayerLeft(playerId, leftNickName, leftTeam);
                }
                
                // ✅ КРИТИЧНО: Удаляем игрока из room.Players И allPlayers
                if (MultiplayerNetwork.room != null) MultiplayerNetwork.room.Players.Remove(playerId);
                MultiplayerNetwork.allPlayers.Remove(playerId);
                // The callback gets the removed player object, which is no longer in allPlayers or
                // room.Players.
                FireCallback(cb => cb.OnPlayerDisconnected(leftPlayer));
            }
        }

        private void HandleLeftRoom(JObject msg)
        {
            try
            {
                GameManager gmLr = GameManager.instance;
                // The room name comes from the message or, failing that, from the current room,
                // and is used only for the log line.
                string roomNameLr = msg?["roomName"]?.ToString() ?? (MultiplayerNetwork.room != null ? MultiplayerNetwork.room.Name : "");
                Debug.Log($"[PhotonJoin] 🚪 gn_left_room room='{roomNameLr}' inRoom(before)={MultiplayerNetwork.inRoom} " +
                          $"joinTransition={gmLr?.IsRoomJoinTransitionActive().ToString() ?? "null"} mapLoadInProgress={gmLr?.IsMapSceneLoadInProgress().ToString() ?? "null"} loadingUi={gmLr?.IsMapLoadingScreenActive().ToString() ?? "null"}");
                // A left-room message that arrives during a join transition, after the recovery
                // leave from HandleJoinRoomFailed was sent, is taken as the server's
                // acknowledgement of that leave.
                if (gmLr != null && gmLr.IsRoomJoinTransitionActive() && _joinRecoveryLeaveSent)
                {
                    JoinRecoveryLeaveAcknowledged = true;
                }
            }
            catch { }
            // Network state is cleared and the late-join queue reset before OnLeftRoom callbacks
            // run, so listeners see the post-leave state.
            MultiplayerNetwork.OnLeftRoom();
            ResetLateJoinQueue(false);
            FireCallback(cb => cb.OnLeftRoom());
        }

        /// <summary>
        /// Клиент создаёт активного бота с сервера из gn_instantiate (ownerUserId = "__srv_bot_").
        /// </summary>
        private static void EnsureBotOwnerRegistered(JObject msg)
        {
            // Non-negative or missing owner ids return at once. Only negative ids are registered
            // as bot owners.
            int serverOwnerId = msg["ownerId"] != null ? msg["ownerId"].Value<int>() : 0;
            if (serverOwnerId >= 0)
            {
                return;
            }
            string nick = msg["ownerNickname"]?.ToString();
            string ouid = msg["ownerUserId"]?.ToString();
            if (string.IsNullOrEmpty(nick))
            {
                // Nickname fallback: the owner nickname, else the owner userId, else "Bot_" plus
                // the id.
                nick = string.IsNullOrEmpty(ouid) ? "Bot_" + serverOwnerId : ouid;
            }
            MultiplayerPlayer mp;
            if (!MultiplayerNetwork.allPlayers.TryGetValue(serverOwnerId, out mp) || mp == null)
            {
                mp = new MultiplayerPlayer(serverOwnerId, nick, isLocal: false);
                MultiplayerNetwork.allPlayers[serverOwnerId] = mp;
            }
            else if (!string.IsNullOrEmpty(nick))
            {
                mp.NickName = nick;
            }
            if (MultiplayerNetwork.room != null && !MultiplayerNetwork.room.Players.ContainsKey(serverOwnerId))
            {
                MultiplayerNetwork.room.Players[serverOwnerId] = mp;
            }
            // The team defaults to 0 and is only changed by an integer value or a "red"/"blue"
            // string in "ownerTeam".
            byte team = 0;
            JToken tt = msg["ownerTeam"];
            if (tt != null)
            {
                if (tt.Type == JTokenType.Integer)
                {
                    team = (byte)tt.Value<int>();
                }
                else
                {
                    string s = tt.ToString();
                    if (string.Equals(s, "red", StringComparison.OrdinalIgnoreCase)) team = (byte)MultiplayerTeams.Team.red;
                    else if (string.Equals(s, "blue", StringComparison.OrdinalIgnoreCase)) team = (byte)MultiplayerTeams.Team.blue;
                }
            }
            mp.CustomProperties["team"] = team;
            if (!string.IsNullOrEmpty(ouid))
            {
                mp.CustomProperties["userId"] = ouid;
            }
            bool isServerBot = (msg["isServerBot"] != null && msg["isServerBot"].Value<bool>())
                || BotNavSync.IsServerBotActor(serverOwnerId)
                || (!string.IsNullOrEmpty(ouid) && ouid.StartsWith("__srv_bot_", StringComparison.Ordinal));
            // Server bots are marked active. Other bots stay inactive until
            // RegisterClientBotFromInstantiateMsg or other code changes that.
            mp.IsInactive = !isServerBot;
            mp.CustomProperties["isBot"] = true;
            if (isServerBot)
            {
                mp.CustomProperties["serverBot"] = true;
                // The server bot's loadout ids are copied into the shop properties. Each field
                // missing from the message is stored as -1.
                mp.CustomProperties["shopPrimary"] = msg["botWeaponId"] != null ? msg["botWeaponId"].Value<int>() : -1;
                mp.CustomProperties["shopPistol"] = msg["botPistolId"] != null ? msg["botPistolId"].Value<int>() : -1;
                mp.CustomProperties["shopKnife"] = msg["botKnifeId"] != null ? msg["botKnifeId"].Value<int>() : -1;
                mp.CustomProperties["shopGrenadeHE"] = msg["botGrenadeHeId"] != null ? msg["botGrenadeHeId"].Value<int>() : -1;
                mp.CustomProperties["shopGrenadeFlash"] = msg["botGrenadeFlashId"] != null ? msg["botGrenadeFlashId"].Value<int>() : -1;
                mp.CustomProperties["shopGrenadeSmoke"] = msg["botGrenadeSmokeId"] != null ? msg["botGrenadeSmokeId"].Value<int>() : -1;
            }
            MultiplayerTeams.UpdateTeams();
        }

        /// <summary>
        /// Looks up a prefab by the Resources path first, then by model name among the red team
        /// models and then the blue team models. If none match, it returns the first red model,
        /// then the first blue model, else null. An unknown name with red models configured
        /// therefore yields RedTeamPlayerModels[0].gameModel.
        /// </summary>
        private static GameObject ResolveRemotePrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            GameObject go = Resources.Load<GameObject>(prefab);
            if (go != null)
            {
                return go;
            }
            GameManager gm = GameManager.instance;
            if (gm == null)
            {
                return null;
            }
            if (gm.RedTeamPlayerModels != null)
            {
                foreach (PlayerModelPair pair in gm.RedTeamPlayerModels)
                {
                    if (pair.gameModel != null && pair.gameModel.name == prefab)
                    {
                        return pair.gameModel;
                    }
                }
            }
            if (gm.BlueTeamPlayerModels != null)
            {
                foreach (PlayerModelPair pair in gm.BlueTeamPlayerModels)
                {
                    if (pair.gameModel != null && pair.gameModel.name == prefab)
                    {
                        return pair.gameModel;
                    }
                }
            }
            // Only the first entry of each array is checked for this default. A null model at
            // index 0 skips that team.
            if (gm.RedTeamPlayerModels != null && gm.RedTeamPlayerModels.Length > 0 && gm.RedTeamPlayerModels[0].gameModel != null)
            {
                return gm.RedTeamPlayerModels[0].gameModel;
            }
            if (gm.BlueTeamPlayerModels != null && gm.BlueTeamPlayerModels.Length > 0 && gm.BlueTeamPlayerModels[0].gameModel != null)
            {
                return gm.BlueTeamPlayerModels[0].gameModel;
            }
            return null;
        }
    }
}
