/*
 * Keeps the multiplayer layer's registries of network views and room-event subscribers, and
 * handles server messages about the player list, the master client and the room list. A
 * player-list update merges each entry into MultiplayerNetwork.allPlayers and room.Players,
 * renames owned scene objects after their owners' nicknames, and then refreshes the in-game player
 * cards. Master changes and room lists update shared network state, then notify subscribers
 * through FireCallback. RunSerializationTick sends one gn_serialize message for each view this
 * client serializes. RegisterView replays RPCs that were buffered for its viewId, and
 * UnregisterView purges whatever is still pending for that id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    internal partial class MultiplayerHandler : MonoBehaviour
    {
        // --- State ---
        // Реестр NetworkView по viewId.
        static readonly Dictionary<int, NetworkView> _views = new Dictionary<int, NetworkView>();

        // Подписчики сетевых событий комнаты.
        static readonly List<MultiplayerBehaviour> _callbackTargets = new List<MultiplayerBehaviour>();

        static readonly ConcurrentQueue<JObject> _messageQueue = new ConcurrentQueue<JObject>();
        static readonly ConcurrentDictionary<long, JObject> _latestSerialize = new ConcurrentDictionary<long, JObject>();

        // Бюджет обработки сетевых сообщений за кадр.
        static int _maxNonSerializePerFrame = 320;
        static int _maxSerializeApplyPerFrame = 480;
        static float _messageBudgetMs = 6.5f;

        static readonly List<JObject> _pendingRPCsUntilGameReady = new List<JObject>();
        static float _resyncWatchdogInterval = 2.5f;
        static float _lastResyncRequestAt = -999f;
        static float _resyncWatchdogGraceUntil = -1f;
        static int _lastMissingPlayerId = -1;

        static readonly List<JObject> _lateJoinBuffer = new List<JObject>();
        static bool _lateJoinFlushed;

        static int _pendingJoinTimerSec = -1;

        // Буфер ранних RPC (gn_rpc), пришедших до регистрации NetworkView с соответствующим viewId.
        static readonly Dictionary<int, List<JObject>> _pendingRPCsByViewId = new Dictionary<int, List<JObject>>();

        static readonly List<JObject> _pendingRPCs = new List<JObject>();

        // ======================= Маршрутизация входящих сообщений =======================

        private readonly List<int> _pendingRpcViewIdsScratch = new List<int>(16);
        private readonly List<JObject> _pendingRpcBatchScratch = new List<JObject>(32);

        /// <summary>
        /// Copies every incoming property onto the player, overwriting keys of the same name and
        /// leaving other existing keys untouched. Json.NET turns JSON integers into long, so values
        /// that fit are narrowed to int: 5 becomes int 5, while 3000000000 stays a long.
        /// </summary>
        static void ApplyPlayerListProperties(MultiplayerPlayer player, JObject propsToken)
        {
            if (player == null || propsToken == null)
                return;
            foreach (KeyValuePair<string, JToken> prop in propsToken)
            {
                object value = prop.Value != null ? prop.Value.ToObject<object>() : null;
                if (value is long l && l >= int.MinValue && l <= int.MaxValue)
                    value = (int)l;
                player.CustomProperties[prop.Key] = value;
            }
        }

        /// <summary>
        /// Merges the server's full player list into allPlayers and room.Players. Entries that are
        /// not objects are skipped, and a missing id reads as 0.
        /// </summary>
        void HandlePlayerListUpdated(JObject msg) {
            JArray players = msg["playerList"] as JArray;
            if (players == null)
                return;

            MultiplayerLog.Verbose($"[MultiplayerHandler] 🔄 HandlePlayerListUpdated: обновляю playerList с {players.Count} игроков");

            for (int i = 0; i < players.Count; i++)
            {
                JObject playerData = players[i] as JObject;
                if (playerData == null) continue;

                JToken idTok = playerData["id"];
                int playerId = idTok != null ? idTok.Value<int>() : 0;
                string userIdStr = playerData["userId"]?.ToString() ?? "";
                string nickname = playerData["nickname"]?.ToString() ?? "";
                string teamStr = playerData["team"]?.ToString();
                JObject propsToken = playerData["properties"] as JObject;

                // Конвертируем string team в byte
                byte teamByte = 0; // NONE
                // Team names are matched case-insensitively: "red" maps to 1, "blue" to 2, and
                // anything else, including a missing team, stays 0.
                if (string.Equals(teamStr, "red", StringComparison.OrdinalIgnoreCase))
                    teamByte = 1;
                else if (string.Equals(teamStr, "blue", StringComparison.OrdinalIgnoreCase))
                    teamByte = 2;

                // Ищем игрока по ID
                if (MultiplayerNetwork.allPlayers.TryGetValue(playerId, out MultiplayerPlayer existing))
                {
                    // Обновляем существующего игрока — но НЕ перезаписываем локальный ник дефолтным на сервере.
                    if (!string.IsNullOrEmpty(nickname) &&
                        (playerId != MultiplayerNetwork.player.ID
                         || !nickname.StartsWith("Player_", StringComparison.Ordinal)
                         || string.IsNullOrEmpty(GetStoredLocalNickname())))
                    {
                        // The incoming nickname is skipped only when all of these hold: the entry
                        // is the local player, the nickname has the "Player_" default prefix, and
                        // a stored local nickname exists.
                        existing.NickName = nickname;
                    }
                    // Для локального игрока всегда сохраняем его персистентный ник
                    if (playerId == MultiplayerNetwork.player.ID && !string.IsNullOrEmpty(GetStoredLocalNickname()))
                    {
                        // For the local player the stored nickname wins over whatever the server
                        // sent, even a non-default one.
                        existing.NickName = GetStoredLocalNickname();
                    }
                    existing.CustomProperties["team"] = teamByte;
                    // UserId is overwritten even with an empty string, but an empty value leaves
                    // any earlier "userId" custom property in place.
                    existing.UserId = userIdStr;
                    if (!string.IsNullOrEmpty(userIdStr))
                        existing.CustomProperties["userId"] = userIdStr;
                    ApplyPlayerListProperties(existing, propsToken);
                    // Синхронизируем room.Players
                    if (MultiplayerNetwork.room != null)
                        MultiplayerNetwork.room.Players[playerId] = existing;
                    
                    MultiplayerLog.Verbose($"[MultiplayerHandler]   └─ Updated Player ID={playerId}, Nick={nickname}, Team={teamStr}");
                }
                else
                {
                    // Игрок новый — добавляем
                    if (playerId > 0)
                    {
                        // Players without a nickname get a placeholder. For example, id 7 with no
                        // userId becomes "Player_7".
                        if (string.IsNullOrEmpty(nickname))
                            nickname = string.IsNullOrEmpty(userIdStr) ? "Player_" + playerId : "Player_" + userIdStr;
                        // Для локального игрока всегда сохраняем его персистентный ник
                        if (playerId == MultiplayerNetwork.player.ID && !string.IsNullOrEmpty(GetStoredLocalNickname()))
                        {
                            nickname = GetStoredLocalNickname();
                        }
                        // The third argument marks the entry as local when its id matches the
                        // local player's id.
                        var newPlayer = new MultiplayerPlayer(playerId, nickname, playerId == MultiplayerNetwork.player.ID);
                        newPlayer.CustomProperties["team"] = teamByte;
                        newPlayer.UserId = userIdStr;
                        if (!string.IsNullOrEmpty(userIdStr))
                            newPlayer.CustomProperties["userId"] = userIdStr;
                        ApplyPlayerListProperties(newPlayer, propsToken);
                        // Entries whose id is 0 or missing are never added, because of the
                        // playerId > 0 check above.
                        MultiplayerNetwork.allPlayers[playerId] = newPlayer;
                        if (MultiplayerNetwork.room != null)
                            MultiplayerNetwork.room.Players[playerId] = newPlayer;
                        MultiplayerLog.Verbose($"[MultiplayerHandler]   └─ Added Player ID={playerId}, Nick={nickname}, Team={teamStr}");
                    }
                }
            }

            // Runs after every entry is merged, so object names pick up the updated nicknames.
            RefreshRemoteObjectNamesByOwner();

            // Реактивно обновляем карточки если они уже созданы.
            if (TallaFen.TS.UI.InGameUI.instance != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    JObject playerData = players[i] as JObject;
                    if (playerData == null) continue;

                    // This second pass reads the raw incoming nickname. The card for the local
                    // player therefore shows the server's nickname, not the stored one applied
                    // above.
                    int    playerId  = playerData["id"] != null ? (int)playerData["id"] : 0;
                    string nickname  = playerData["nickname"]?.ToString() ?? "";
                    string teamStr   = playerData["team"]?.ToString() ?? "";

                    // Only entries on red or blue with a non-empty nickname reach
                    // OnPlayerTeamAssigned. Players with no team are left out.
                    if (playerId > 0 && !string.IsNullOrEmpty(nickname))
                    {
                        if (string.Equals(teamStr, "red", StringComparison.OrdinalIgnoreCase))
                            TallaFen.TS.UI.InGameUI.instance.OnPlayerTeamAssigned(playerId, nickname, MultiplayerTeams.Team.red);
                        else if (string.Equals(teamStr, "blue", StringComparison.OrdinalIgnoreCase))
                            TallaFen.TS.UI.InGameUI.instance.OnPlayerTeamAssigned(playerId, nickname, MultiplayerTeams.Team.blue);
                    }
                }

                // Runs once per update, even when no entry was assigned a team.
                TallaFen.TS.UI.InGameUI.instance.OnPlayerListSynced();

                MultiplayerLog.Verbose($"[MultiplayerHandler] ✅ Сигналил обновление карточек после gn_player_list_updated");
            }
        }

        // Переименовывает сетевые объекты, у которых есть владелец, по нику владельца.
        void RefreshRemoteObjectNamesByOwner() {
            foreach (KeyValuePair<int, GameObject> kvp in MultiplayerNetwork.networkObjects)
            {
                GameObject go = kvp.Value;
                if (go == null) continue;
                NetworkView view = go.GetComponent<NetworkView>();
                // Views without a positive owner id are left with their current names.
                if (view == null || view.ownerId <= 0) continue;
                if (!MultiplayerNetwork.allPlayers.TryGetValue(view.ownerId, out MultiplayerPlayer owner) || owner == null) continue;
                if (string.IsNullOrEmpty(owner.NickName)) continue;
                // Objects that already carry the owner's nickname are skipped, so the name is only
                // assigned when it changes.
                if (string.Equals(go.name, owner.NickName, StringComparison.Ordinal)) continue;
                go.name = owner.NickName;
            }
        }

        /// <summary>
        /// A missing newMasterId reads as 0, which clears the master flag on every player.
        /// </summary>
        void HandleMasterChanged(JObject msg) {
            int newMasterId = msg["newMasterId"] != null ? msg["newMasterId"].Value<int>() : 0;

            // The flags are recomputed for every known player before the lookup below, so they
            // change even when the new master is not in allPlayers.
            foreach (MultiplayerPlayer p in MultiplayerNetwork.allPlayers.Values)
                p.IsMasterClient = p.ID == newMasterId;

            MultiplayerPlayer newMaster;
            // The room's master id and the OnMasterClientSwitched callback are both applied only
            // when the new master is a known player.
            if (MultiplayerNetwork.allPlayers.TryGetValue(newMasterId, out newMaster))
            {
                if (MultiplayerNetwork.room != null)
                    MultiplayerNetwork.room.MasterClientId = newMasterId;

                FireCallback(cb => cb.OnMasterClientSwitched(newMaster));
            }
        }

        /// <summary>
        /// Replaces the cached room list as a whole and then notifies subscribers. A message
        /// without a "rooms" array changes nothing.
        /// </summary>
        void HandleRoomList(JObject msg) {
            JToken roomsArr = msg["rooms"] as JArray;
            if (roomsArr == null) return;

            RoomInfo[] rooms = new RoomInfo[((JArray)roomsArr).Count];
            for (int i = 0; i < rooms.Length; i++)
            {
                JToken ri = roomsArr[i];
                // Missing fields fall back to 0 players, 20 max players and an open room.
                // maxPlayers is cast to byte, so a value like 300 wraps to 44.
                rooms[i] = new RoomInfo
                {
                    Name = ri["name"]?.ToString(),
                    PlayerCount = ri["playerCount"]?.Value<int>() ?? 0,
                    MaxPlayers = (byte)(ri["maxPlayers"]?.Value<int>() ?? 20),
                    IsOpen = ri["isOpen"]?.Value<bool>() ?? true
                };
                JObject cpToken = ri["customProperties"] as JObject;
                if (cpToken != null)
                {
                    foreach (KeyValuePair<string, JToken> prop in cpToken)
                        rooms[i].CustomProperties[prop.Key] = prop.Value.ToObject<object>();
                }
            }

            MultiplayerNetwork.cachedRoomList = rooms;
            FireCallback(cb => cb.OnReceivedRoomListUpdate());
        }

        // ======================= Периодич. передача синхронизации =======================

        void RunSerializationTick()
        {
            _serializeTickCount++;
            // The counter is incremented before the test, so offPhase is true on even ticks. Tick
            // 1 skips views with a negative owner id, and tick 2 sends them, so those views sync
            // at half rate.
            bool offPhase = (_serializeTickCount & 1) == 0;

            foreach (NetworkView view in _views.Values)
            {
                if (view == null)
                    continue;
                if (!view.isSerializationOwner)
                    continue;
                if (view.ObservedComponents == null || view.ObservedComponents.Count == 0)
                    continue;
                if (view.synchronization == ViewSynchronization.Off)
                    continue;
                // View с отрицательным ownerId синкаются только в чётные тики.
                if (view.ownerId < 0 && !offPhase)
                    continue;
                // Views that write no data send nothing, and _serializeSequence only advances for
                // messages that are actually sent.
                JArray data = view.RunSerializeWrite();
                if (data == null || data.Count == 0)
                    continue;

                JObject serializeMsg = new JObject
                {
                    ["type"] = "gn_serialize",
                    ["viewId"] = view.viewID,
                    ["clientSeq"] = ++_serializeSequence,
                    ["data"] = data
                };
                MultiplayerNetwork.SendToServer(serializeMsg);
            }
        }

        /// <summary>
        /// Adds the view under its viewID, replacing any view already registered with the same id.
        /// A viewID of 0 is never registered.
        /// </summary>
        public static void RegisterView(NetworkView view) {
            if (view == null || view.viewID == 0)
                return;

            _views[view.viewID] = view;

            // Выполняем RPC, пришедшие до регистрации этого viewId, и очищаем их буфер.
            if (_pendingRPCsByViewId.TryGetValue(view.viewID, out List<JObject> pend))
            {
                // Replays the buffered RPCs in arrival order. Looping over a copy keeps the
                // iteration valid if RemovePendingRpcMessage edits the same list.
                foreach (JObject msg in new List<JObject>(pend))
                {
                    try
                    {
                            string methodName = msg["method"]?.ToString();
                            int senderId = msg["senderId"] != null ? (int)msg["senderId"] : 0;
                            JArray paramsArray = msg["params"] as JArray;
                            // Ownerless RPCs are tried first. When one is handled, it is removed
                            // without being run on the view.
                            if (TryExecuteOwnerlessRpc(methodName, paramsArray))
                            {
                                RemovePendingRpcMessage(msg);
                                continue;
                            }
                            object[] methodArgs = SP.DeserializeRPCParams(paramsArray);
                            MultiplayerPlayer sender = MultiplayerNetwork.FindPlayer(senderId);
                            if (sender == null)
                            {
                                // An unknown sender gets a temporary non-local player built here,
                                // which is not added to allPlayers.
                                sender = new MultiplayerPlayer(senderId, "Player_" + senderId, false);
                            }
                            view.ExecuteRPC(methodName, methodArgs, sender);
                            RemovePendingRpcMessage(msg);
                        
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("[MultiplayerHandler] Buffered RPC error: " + ex.Message);
                        // A failed RPC is still removed, so it is logged once rather than replayed
                        // again.
                        RemovePendingRpcMessage(msg);
                    }
                }
                // The whole bucket for this viewId is dropped once every message has been tried.
                _pendingRPCsByViewId.Remove(view.viewID);
            }
        }

        /// <summary>
        /// Removes the view and purges any pending data still held for its id. Null views and id 0
        /// are ignored.
        /// </summary>
        public static void UnregisterView(NetworkView view) {
            if (view == null || view.viewID == 0)
                return;

            _views.Remove(view.viewID);

            PurgeAllPendingForView(view.viewID);
        }

        /// <summary>
        /// Unlike the overload above, this one does not skip id 0.
        /// </summary>
        internal static void UnregisterView(int viewId)
        {
            _views.Remove(viewId);
            PurgeAllPendingForView(viewId);
        }

        /// <summary>
        /// Returns null when no view is registered under the id.
        /// </summary>
        public static NetworkView FindView(int viewId) {
            _views.TryGetValue(viewId, out NetworkView v);
            return v;
        }

        // --- Callback registry (room events: PhotonPlayer*, JoinedRoom, MasterClientSwitched, RoomListUpdate) ---
        public static void RegisterCallbackTarget(MultiplayerBehaviour target)
        {
            // Ignores null and duplicate targets, so each subscriber gets each event once.
            if (target != null && !_callbackTargets.Contains(target))
                _callbackTargets.Add(target);
        }

        public static void UnregisterCallbackTarget(MultiplayerBehaviour target)
        {
            // Removing a target that was never registered has no effect.
            _callbackTargets.Remove(target);
        }

        // Рассылает событие всем подписчикам.
        // Безопасно к null-элементам и исключениям конкретного подписчика.
        public static void FireCallback(Action<MultiplayerBehaviour> action)
        {
            // Dispatching over a copy lets subscribers register or unregister from inside a
            // callback without breaking the loop. Such changes take effect from the next event.
            var snapshot = new List<MultiplayerBehaviour>(_callbackTargets);
            foreach (var cb in snapshot)
            {
                if (cb != null)
                {
                    // An exception in one subscriber is logged, and the remaining subscribers
                    // still receive the event.
                    try { action(cb); } catch (Exception e) { Debug.LogError($"[MultiplayerHandler] Callback error: {e}"); }
                }
            }
        }

        // ======================= Сериализация параметров RPC =======================

        // Десериализуем параметры RPC из JArray
        internal object[] DeserializeRPCParams(JArray arr)
        {
            // A null array yields an empty argument list. Otherwise each element is converted by
            // MultiplayerStream.DeserializeValue, keeping its position.
            if (arr == null) return Array.Empty<object>();

            object[] result = new object[arr.Count];
            for (int i = 0; i < arr.Count; i++)
            {
                result[i] = MultiplayerStream.DeserializeValue(arr[i]);
            }
            return result;
        }
    }
}
