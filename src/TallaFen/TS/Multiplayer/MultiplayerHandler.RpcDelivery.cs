/*
 * Routes remote RPC, serialize, grenade, existing-object and property-change messages from the
 * server to local network views, UI and room state. HandleRemoteRPC first tries ownerless UI RPCs
 * and then checks readiness and view lookup; it runs the RPC at once or queues it. Messages that
 * arrive before the game is ready go to _pendingRPCsUntilGameReady. Messages whose view is not
 * found yet go to both _pendingRPCs, in arrival order, and _pendingRPCsByViewId, grouped by view.
 * Three paths drain those two queues, and all of them remove entries through
 * RemovePendingRpcMessage so that both structures stay in step.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TallaFen.TS.Multiplayer
{
    internal partial class MultiplayerHandler : MonoBehaviour
    {
        /// <summary>
        /// Executes queued combat-priority RPCs whose views resolve and whose game state is ready.
        /// </summary>
        private void FlushCombatPriorityPendingRpcs()
        {
            // Nothing queued means nothing to do; the loop below would also do nothing.
            if (_pendingRPCs.Count == 0)
                return;

            // Iterates forward, oldest first, and steps back after RemovePendingRpcMessage shrinks
            // _pendingRPCs inside the loop, so no entry is skipped.
            for (int i = 0; i < _pendingRPCs.Count; i++)
            {
                JObject msg = _pendingRPCs[i];
                string method = msg["method"]?.ToString();
                // Only combat-priority RPCs are drained here. Other queued messages stay put for
                // FlushPendingRpcsForReadyViews or PurgeStalePendingRpcs.
                if (!IsCombatPriorityRpc(method))
                    continue;

                // A missing viewId or senderId becomes 0. A senderId of 0 makes
                // TryResolveViewForRpc accept a view with any owner.
                int viewId = msg["viewId"]?.Value<int>() ?? 0;
                int senderId = msg["senderId"]?.Value<int>() ?? 0;
                var view = TryResolveViewForRpc(viewId, senderId);
                if (view == null)
                    continue;

                JArray paramArr = msg["params"] as JArray;
                // Readiness is checked only after the view resolves. A message that is not ready
                // stays queued and is checked again on the next call.
                if (!IsGameReadyForRpc(method, paramArr))
                    continue;

                object[] parms = DeserializeRPCParams(paramArr);
                var sender = MultiplayerNetwork.FindPlayer(senderId);
                // A sender who is not in the roster gets a placeholder player. For example,
                // senderId 7 becomes "Player_7", so the RPC still receives a non-null sender.
                if (sender == null)
                    sender = new MultiplayerPlayer(senderId, "Player_" + senderId, false);
                view.ExecuteRPC(method, parms, sender);

                // The message leaves both the flat list and its per-view list. The loop then steps
                // back one index, so the element that shifted into slot i is checked next.
                RemovePendingRpcMessage(msg);
                i--;
            }
        }

        /// <summary>
        /// Handles one live RPC in a fixed order: ownerless UI RPCs, then the readiness gate, then
        /// view lookup, then either execution or queueing. Reordering these steps would queue or
        /// drop messages that are meant to go elsewhere.
        /// </summary>
        private void HandleRemoteRPC(JObject msg)
        {
            int viewId = msg["viewId"]?.Value<int>() ?? 0;
            string method = msg["method"]?.ToString();
            var senderId = msg["senderId"]?.Value<int>() ?? 0;

            var paramArr = msg["params"] as JArray;
            bool combatPriorityRpc = IsCombatPriorityRpc(method);

            // Ownerless RPCs update the UI directly and need no view, so they skip readiness and
            // view lookup.
            if (TryExecuteOwnerlessRpc(method, paramArr))
                return;

            // Рано до главного меню (сцена ещё в загрузке) — только буфер; во время боя по сцене — в очередь ниже.
            // gn_rpc / ownership: не буферизуем — иначе массовый спавн пуль и перезапись ownership ломают стабильность.
            if (!IsGameReadyForRpc(method, paramArr))
            {
                // Combat-priority RPCs that arrive before readiness are neither buffered nor
                // queued; they are gone.
                if (!combatPriorityRpc)
                    _pendingRPCsUntilGameReady.Add(msg);
                return;
            }

            var view = TryResolveViewForRpc(viewId, senderId);
            if (view == null)
            {
                // Transient visual RPCs are dropped rather than queued when their view is missing.
                // A viewId of 0 has no key to queue under.
                if (IsTransientVisualRpc(method))
                    return;
                if (viewId == 0)
                    return;
                // The message goes into both structures: the per-view list serves
                // FlushPendingRpcsForReadyViews, and the flat list keeps arrival order for the
                // combat flush and the stale purge.
                if (!_pendingRPCsByViewId.ContainsKey(viewId))
                    _pendingRPCsByViewId[viewId] = new List<JObject>();
                _pendingRPCsByViewId[viewId].Add(msg);
                _pendingRPCs.Add(msg);
                // When the 65th message is queued, a forced purge runs. It executes every entry
                // that can now resolve and discards entries whose viewId is not in _views.
                if (_pendingRPCs.Count > 64)
                    PurgeStalePendingRpcs(force: true);
                return;
            }

            object[] parms = DeserializeRPCParams(paramArr);
            var sender = MultiplayerNetwork.FindPlayer(senderId);
            if (sender == null)
                sender = new MultiplayerPlayer(senderId, "Player_" + senderId, false);
            view.ExecuteRPC(method, parms, sender);
        }

        /// <summary>
        /// Returns true only when the method is one of the two UI RPCs with enough parameters and
        /// it was applied. Otherwise it returns false and the caller carries on down its normal
        /// path.
        /// </summary>
        private static bool TryExecuteOwnerlessRpc(string method, JArray paramArr)
        {
            // Without an InGameUI instance the UI cannot be updated, so the message falls through
            // to the ordinary view path.
            if (string.IsNullOrEmpty(method) || InGameUI.instance == null)
                return false;

            try
            {
                if (method == "RPC_PlayerRespawnedPreview" && paramArr != null && paramArr.Count >= 1)
                {
                    // Convert.ToInt32 accepts whatever numeric type the deserializer returns. A
                    // conversion error is caught below, and the method then returns false.
                    int playerId = Convert.ToInt32(MultiplayerStream.DeserializeValue(paramArr[0]));
                    InGameUI.instance.OnPlayerRespawnedPreview(playerId);
                    return true;
                }
                // An HP sync needs three values: player id, hp and maxHp. With fewer, the method
                // returns false.
                if (method == "RPC_SyncPlayerHP" && paramArr != null && paramArr.Count >= 3)
                {
                    int playerId = Convert.ToInt32(MultiplayerStream.DeserializeValue(paramArr[0]));
                    int hp = Convert.ToInt32(MultiplayerStream.DeserializeValue(paramArr[1]));
                    int maxHp = Convert.ToInt32(MultiplayerStream.DeserializeValue(paramArr[2]));
                    InGameUI.instance.UpdatePlayerHPCard(playerId, hp, maxHp);
                    return true;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[MultiplayerHandler] Ownerless RPC error: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Finds the view an RPC targets. The _views cache is tried first, then the registered
        /// network object's root and its children, and a match among the children is added to the
        /// cache.
        /// </summary>
        private static NetworkView TryResolveViewForRpc(int viewId, int senderId)
        {
            // A cached view is returned without checking its owner.
            if (viewId != 0 && _views.TryGetValue(viewId, out var view) && view != null)
                return view;

            if (viewId != 0 && MultiplayerNetwork.networkObjects.TryGetValue(viewId, out var sceneObj) && sceneObj != null)
            {
                var root = sceneObj.GetComponent<NetworkView>();
                // A root component matches only when its viewID is equal and the owner matches or
                // senderId is 0. A root match is not written into _views.
                if (root != null && root.viewID == viewId && (senderId == 0 || root.ownerId == senderId))
                    return root;

                // GetComponentsInChildren with true also searches inactive objects and the root
                // itself. A root that failed the check above fails again here.
                foreach (var nv in sceneObj.GetComponentsInChildren<NetworkView>(true))
                {
                    if (nv == null || nv.viewID != viewId)
                        continue;
                    if (senderId != 0 && nv.ownerId != senderId)
                        continue;
                    // Caching the child means the next lookup for this viewId succeeds at the
                    // first step.
                    _views[viewId] = nv;
                    return nv;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes every queued RPC for one view from both pending structures.
        /// </summary>
        private static void PurgeAllPendingForView(int viewId)
        {
            if (viewId == 0)
                return;

            if (_pendingRPCsByViewId.TryGetValue(viewId, out var list) && list != null)
            {
                foreach (var entry in list)
                    _pendingRPCs.Remove(entry);
                _pendingRPCsByViewId.Remove(viewId);
            }

            // The backward sweep catches flat-list entries with this viewId that were not in the
            // per-view list. Going backward means RemoveAt does not shift entries that have not
            // been visited yet.
            for (int i = _pendingRPCs.Count - 1; i >= 0; i--)
            {
                if ((_pendingRPCs[i]["viewId"]?.Value<int>() ?? 0) == viewId)
                    _pendingRPCs.RemoveAt(i);
            }
        }

        /// <summary>
        /// Tries to run each queued RPC. When force is true, it also discards entries for views not
        /// present in _views.
        /// </summary>
        private static void PurgeStalePendingRpcs(bool force = false)
        {
            // The purge needs SP for parameter deserialization. Without it, the purge does
            // nothing.
            if (_pendingRPCs.Count == 0 || SP == null)
                return;

            // Oldest first; the index steps back after each removal.
            for (int i = 0; i < _pendingRPCs.Count; i++)
            {
                var msg = _pendingRPCs[i];
                string method = msg["method"]?.ToString();
                var paramArr = msg["params"] as JArray;

                // Ownerless RPCs in the queue run here as soon as a UI instance exists, whatever
                // their view.
                if (TryExecuteOwnerlessRpc(method, paramArr))
                {
                    RemovePendingRpcMessage(msg);
                    i--;
                    continue;
                }

                int viewId = msg["viewId"]?.Value<int>() ?? 0;
                int senderId = msg["senderId"]?.Value<int>() ?? 0;
                var view = TryResolveViewForRpc(viewId, senderId);

                if (view != null && IsGameReadyForRpc(method, paramArr))
                {
                    try
                    {
                        object[] parms = SP.DeserializeRPCParams(paramArr);
                        var sender = MultiplayerNetwork.FindPlayer(senderId);
                        if (sender == null)
                            sender = new MultiplayerPlayer(senderId, "Player_" + senderId, false);
                        view.ExecuteRPC(method, parms, sender);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[MultiplayerHandler] Stale RPC flush error: " + e.Message);
                    }
                    // The message is removed even when ExecuteRPC throws, so a failing message is
                    // not tried again on every purge.
                    RemovePendingRpcMessage(msg);
                    i--;
                    continue;
                }

                // Only a forced purge discards messages that still cannot run. An entry whose view
                // is in _views but is not yet ready stays queued.
                if (force && viewId != 0 && !_views.ContainsKey(viewId))
                {
                    RemovePendingRpcMessage(msg);
                    i--;
                }
            }
        }

        /// <summary>
        /// Reads viewId from the message itself. With viewId 0, only the flat list is touched.
        /// </summary>
        private static void RemovePendingRpcMessage(JObject msg)
        {
            int viewId = msg["viewId"]?.Value<int>() ?? 0;
            _pendingRPCs.Remove(msg);
            if (viewId != 0 && _pendingRPCsByViewId.TryGetValue(viewId, out var list) && list != null)
            {
                list.Remove(msg);
                // An empty list also removes its key, so _pendingRPCsByViewId.Count reflects only
                // views that still have work.
                if (list.Count == 0)
                    _pendingRPCsByViewId.Remove(viewId);
            }
        }

        /// <summary>Flushes the queued RPCs of every viewId whose view is now registered.</summary>
        private void FlushPendingRpcsForReadyViews()
        {
            // An empty per-view map means nothing is waiting on a view.
            if (_pendingRPCsByViewId.Count == 0)
                return;

            // The keys are copied first because RemovePendingRpcMessage deletes dictionary keys
            // during the loop. Enumerating the dictionary directly would throw.
            _pendingRpcViewIdsScratch.Clear();
            _pendingRpcViewIdsScratch.AddRange(_pendingRPCsByViewId.Keys);
            foreach (int vid in _pendingRpcViewIdsScratch)
            {
                // Only views already in _views count as ready here. TryResolveViewForRpc's search
                // of network objects is not used.
                if (!_views.TryGetValue(vid, out var view) || view == null)
                    continue;
                if (!_pendingRPCsByViewId.TryGetValue(vid, out var list) || list == null || list.Count == 0)
                    continue;

                // The per-view list is copied because RemovePendingRpcMessage shrinks it while the
                // batch is running.
                _pendingRpcBatchScratch.Clear();
                _pendingRpcBatchScratch.AddRange(list);
                foreach (var msg in _pendingRpcBatchScratch)
                {
                    string method = msg["method"]?.ToString();
                    var paramArr = msg["params"] as JArray;
                    if (TryExecuteOwnerlessRpc(method, paramArr))
                    {
                        RemovePendingRpcMessage(msg);
                        continue;
                    }
                    // A message that is not ready stays in both structures for a later flush.
                    if (!IsGameReadyForRpc(method, paramArr))
                        continue;
                    try
                    {
                        int sid = msg["senderId"]?.Value<int>() ?? 0;
                        object[] parms = DeserializeRPCParams(paramArr);
                        var sender = MultiplayerNetwork.FindPlayer(sid);
                        if (sender == null)
                            sender = new MultiplayerPlayer(sid, "Player_" + sid, false);
                        view.ExecuteRPC(method, parms, sender);
                        RemovePendingRpcMessage(msg);
                    }
                    catch (Exception ex)
                    {
                        // A message that throws is logged and dropped, so it is not retried.
                        Debug.LogError("[MultiplayerHandler] Pending RPC flush: " + ex.Message);
                        RemovePendingRpcMessage(msg);
                    }
                }
            }

            // The scratch lists are cleared so they do not keep references to processed messages
            // between calls.
            _pendingRpcBatchScratch.Clear();
            _pendingRpcViewIdsScratch.Clear();
        }

        /// <summary>
        /// Expects a non-null type. Exact names and the gn_bomb_ and gn_bm_ prefixes select the
        /// message types that are held until the scene is loaded.
        /// </summary>
        private static bool ShouldBufferUntilSceneLoaded(string type)
        {
            return type == "gn_instantiate"
                || type == "gn_destroy"
                || type == "gn_rpc"
                || type == "gn_killfeed"
                || type == "gn_grenade_spawn"
                || type == "gn_grenade_sync"
                || type == "gn_grenade_detonate"
                || type == "gn_active_grenades"
                || type.StartsWith("gn_bomb_", StringComparison.Ordinal)
                || type.StartsWith("gn_bm_", StringComparison.Ordinal)
                || type == "gn_game_state";
        }

        /// <summary>
        /// Decides which RPCs from the late-join history are replayed.
        /// </summary>
        private static bool ShouldReplayBufferedRpcOnLateJoin(string method)
        {
            if (string.IsNullOrEmpty(method))
                return false;

            // Only these method names return true.
            switch (method)
            {
                case "SyncPlayerTeam":
                case "SetCurrentWeaponRPC":
                case "RPC_SyncPlayerHP":
                case "RPC_SyncPlayerAvatarUrl":
                case "SwitchToWeapon":
                case "SetThirdPersonWeapon":
                case "RemoveThirdPersonWeaponSkin":
                case "SetTagObject":
                case "ThirdPersonEnableWeaponIK":
                    return true;
            }

            // History backlog is noisy for late joiners; live ApplyDamage/HP still arrive separately.
            if (method.IndexOf("Death", StringComparison.OrdinalIgnoreCase) >= 0L ||
                method.IndexOf("Fire", StringComparison.OrdinalIgnoreCase) >= 0L ||
                method.IndexOf("Grenade", StringComparison.OrdinalIgnoreCase) >= 0L ||
                method.IndexOf("Kill", StringComparison.OrdinalIgnoreCase) >= 0L ||
                method.IndexOf("Reload", StringComparison.OrdinalIgnoreCase) >= 0L ||
                method.IndexOf("Explod", StringComparison.OrdinalIgnoreCase) >= 0L ||
                method.IndexOf("Hit", StringComparison.OrdinalIgnoreCase) >= 0L ||
                method.IndexOf("Damage", StringComparison.OrdinalIgnoreCase) >= 0L)
            {
                return false;
            }

            // Every method not in the list returns false, whether or not it matched the substrings
            // above.
            return false;
        }

        /// <summary>
        /// Replays the filtered late-join history through HandleRemoteRPC, so replayed entries can
        /// still be queued or dropped by that method's rules.
        /// </summary>
        private void HandleBufferedRPCs(JObject msg)
        {
            var rpcs = msg["rpcs"] as JArray;
            if (rpcs == null)
                return;

            // Draw animations are suppressed for the whole replay. The finally block clears the
            // flag even if a replayed RPC throws.
            PlayerThirdPersonController.SuppressDrawAnimation = true;
            int replayed = 0;
            int skipped = 0;
            try
            {
                foreach (var r in rpcs)
                {
                    if (!(r is JObject rpcMsg))
                        continue;
                    if (!ShouldReplayBufferedRpcOnLateJoin(rpcMsg["method"]?.ToString()))
                    {
                        skipped++;
                        continue;
                    }
                    // An entry counts as replayed once it is handed to HandleRemoteRPC, even if
                    // that method queues or drops it. Entries that are not JSON objects are not
                    // counted at all.
                    HandleRemoteRPC(rpcMsg);
                    replayed++;
                }
            }
            finally
            {
                PlayerThirdPersonController.SuppressDrawAnimation = false;
            }

            // The summary is logged only when something was filtered out.
            if (skipped > 0)
            {
                MultiplayerLog.Verbose(
                    "[MultiplayerHandler] Late-join buffered RPCs: replayed=" + replayed + ", skipped history=" + skipped);
            }
        }

        /// <summary>
        /// Applies a position and velocity update to a thrown grenade that is known locally.
        /// </summary>
        private void HandleGrenadeSync(JObject msg)
        {
            int networkId = msg["id"]?.Value<int>() ?? 0;
            // Id 0 and unregistered grenades are ignored.
            if (networkId == 0) return;

            if (!ThrownGrenadeRegistry.TryGet(networkId, out ThrownGrenade grenade) || grenade == null)
                return;

            // A missing component reads as 0. A message holding only px=1 and vx=2 sets position
            // (1,0,0) and velocity (2,0,0).
            float px = msg["px"]?.Value<float>() ?? 0f;
            float py = msg["py"]?.Value<float>() ?? 0f;
            float pz = msg["pz"]?.Value<float>() ?? 0f;
            float vx = msg["vx"]?.Value<float>() ?? 0f;
            float vy = msg["vy"]?.Value<float>() ?? 0f;
            float vz = msg["vz"]?.Value<float>() ?? 0f;

            grenade.ApplyNetworkState(new Vector3(px, py, pz), new Vector3(vx, vy, vz));
        }

        /// <summary>
        /// The result of TryApplyRemoteSerialize is discarded here.
        /// </summary>
        private void HandleRemoteSerialize(JObject msg)
        {
            TryApplyRemoteSerialize(msg);
        }

        /// <summary>
        /// Server tick may serialize an object that only arrives as gn_instantiate after ordering/buffer
        /// delays. A view found among the network objects but missing from _views is registered here first.
        /// </summary>
        private bool TryApplyRemoteSerialize(JObject msg)
        {
            // Returns false only when no view can be found. Every other outcome, including a
            // message with no data, returns true.
            int viewId = msg["viewId"]?.Value<int>() ?? 0;
            int senderId = msg["senderId"]?.Value<int>() ?? 0;
            var data = msg["data"] as JArray;
            if (data == null)
                return true;

            NetworkView view = null;
            if (!_views.TryGetValue(viewId, out view) || view == null)
            {
                // The root NetworkView is taken without comparing its viewID. The child search
                // below runs only when the root has no NetworkView.
                if (MultiplayerNetwork.networkObjects.TryGetValue(viewId, out var go) && go != null)
                    view = go.GetComponent<NetworkView>();
                if (view == null)
                {
                    foreach (var nv in go != null ? go.GetComponentsInChildren<NetworkView>(true) : Array.Empty<NetworkView>())
                    {
                        if (nv != null && nv.viewID == viewId)
                        {
                            view = nv;
                            break;
                        }
                    }
                }
                // A view found this way is registered, so later serialize and RPC lookups hit the
                // cache.
                if (view != null && view.viewID != 0)
                    RegisterView(view);
            }

            if (view == null)
                return false;

            // Views owned locally ignore remote serialize data, so the owner's own state is never
            // overwritten.
            if (view.isMine)
                return true;

            // Unlike the RPC paths, an unknown sender stays null here.
            var sender = MultiplayerNetwork.FindPlayer(senderId);
            view.RunSerializeRead(data, sender);

            // Only server-controlled bots take the weapon inventory snapshot. The controller
            // passed to ApplyServerWeaponInventorySnapshot may be null if none is found.
            if (msg["weaponAmmo"] is JArray && MultiplayerNetwork.networkObjects.TryGetValue(viewId, out var botGo) && botGo != null)
            {
                var stats = botGo.GetComponent<PlayerStats>() ?? botGo.GetComponentInChildren<PlayerStats>(true);
                if (stats != null && stats.IsServerControlledBot)
                {
                    var ctrl = stats.PlayerThirdPersonController
                        ?? botGo.GetComponent<PlayerThirdPersonController>()
                        ?? botGo.GetComponentInChildren<PlayerThirdPersonController>(true);
                    ApplyServerWeaponInventorySnapshot(msg, ctrl);
                }
            }

            return true;
        }

        /// <summary>
        /// Instantiates each object in the server's existing-objects list. It acknowledges the
        /// chunk in UDP game mode and then signals on the next frame that the player list is
        /// synced.
        /// </summary>
        private void HandleExistingObjects(JObject msg)
        {
            var objects = msg["objects"] as JArray;
            if (objects != null)
            {
                MultiplayerLog.Verbose($"[MultiplayerHandler] HandleExistingObjects: начало обработки {objects.Count} объектов");
                MultiplayerLog.Verbose($"[MultiplayerHandler] Current room.Players.Count = {MultiplayerNetwork.room?.Players.Count ?? 0}");
                
                int index = 0;
                foreach (var objToken in objects)
                {
                    // Entries that are not JSON objects are skipped and not counted.
                    var objMsg = objToken as JObject;
                    if (objMsg != null)
                    {
                        var viewId = objMsg["viewId"]?.Value<int>() ?? 0;
                        var ownerId = objMsg["ownerId"]?.Value<int>() ?? 0;
                        var prefab = objMsg["prefab"]?.ToString() ?? "unknown";
                        string ownerStatus = "UNKNOWN";
                        // The owner's nickname is used only for logging; an owner missing from the
                        // room shows as UNKNOWN.
                        if (MultiplayerNetwork.room != null && MultiplayerNetwork.room.Players.ContainsKey(ownerId))
                        {
                            var owner = MultiplayerNetwork.room.Players[ownerId];
                            ownerStatus = "Nick=" + owner.NickName;
                        }
                        
                        MultiplayerLog.Verbose($"[MultiplayerHandler] HandleExistingObjects[{index}]: prefab={prefab}, viewId={viewId}, ownerId={ownerId} ({ownerStatus})");
                        HandleRemoteInstantiate(objMsg);
                        index++;
                    }
                }
                var sas = msg["transferId"]?.Value<string>();
                int sac = msg["chunkIndex"]?.Value<int>() ?? -1;
                int sct = msg["chunkCount"]?.Value<int>() ?? 0;
                // An ack is sent only for a valid chunk. For example, chunkIndex 2 of 3 is
                // acknowledged, but index 3 of 3, or a missing index that reads as -1, is not.
                if (!string.IsNullOrEmpty(sas) && sac >= 0 && sac < sct &&
                    MultiplayerNetwork._server != null && MultiplayerNetwork._server.IsUdpGameMode)
                {
                    MultiplayerNetwork.SendToServer(new JObject
                    {
                        ["type"] = "gn_existing_objects_ack",
                        ["transferId"] = sas,
                        ["chunkIndex"] = sac,
                        ["chunkCount"] = sct,
                    });
                }

                MultiplayerLog.Verbose($"[MultiplayerHandler] HandleExistingObjects: завершено обработки {index} объектов");
                // Новые игроки могли уже создать объекты — старые кеши ссылаются на
                // уничтоженные DontDestroyOnLoad GameObject'ы и из-за ReferenceEquals /
                // ссылок ломают составной ключ PlayerStatsCache.Resolve.
                BotNavSync.InvalidateLivePlayerStatsCache();
                // Защита: ждём один frame чтобы всё объекты точно зарегистрировались в _views
                StartCoroutine(SignalPlayerListSyncedNextFrame());
                return;
            }
            // Without an objects array, no ack is sent, the cache is not cleared and no sync
            // signal is raised.
            Debug.LogWarning("[MultiplayerHandler] HandleExistingObjects: no 'objects' array in message");
        }

        /// <summary>
        /// Waits one frame and then tells InGameUI that the player list is synced, logging any
        /// exception instead of letting it escape the coroutine.
        /// </summary>
        private System.Collections.IEnumerator SignalPlayerListSyncedNextFrame()
        {
            // Ждём один frame, чтобы все объекты были полностью инициализированы
            yield return null;

            // Сигналим, что список игроков синхронизирован
            try
            {
                // If no UI exists after the frame, nothing is signalled.
                var inGameUI = InGameUI.instance;
                if (inGameUI != null)
                {
                    inGameUI.OnPlayerListSynced();
                    MultiplayerLog.Verbose("[MultiplayerHandler] ✅ (из HandleExistingObjects) Сигналил InGameUI.OnPlayerListSynced()");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[MultiplayerHandler] ⚠\uFE0F  Ошибка при вызове OnPlayerListSynced из HandleExistingObjects: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies every incoming room property into the room's CustomProperties and reports the
        /// same set to callbacks.
        /// </summary>
        private void HandleRoomPropsChanged(JObject msg)
        {
            if (MultiplayerNetwork.room == null) return;
            var props = msg["props"] as JObject;
            if (props == null) return;

            var changed = new Hashtable();
            foreach (var kv in props)
            {
                // Values are not narrowed here, so JSON integers stay long. Player properties, by
                // contrast, are narrowed to int.
                var val = kv.Value.ToObject<object>();
                MultiplayerNetwork.room.CustomProperties[kv.Key] = val;
                changed[kv.Key] = val;
            }

            // The callback receives only the keys in this message, not the room's full property
            // set.
            FireCallback(cb => cb.OnRoomPropertiesChanged(changed));
        }

        /// <summary>
        /// Applies property changes to a known player and then refreshes the team, scoreboard and
        /// profile UI as the changed keys require.
        /// </summary>
        private void HandlePlayerPropsChanged(JObject msg)
        {
            var playerId = msg["playerId"]?.Value<int>() ?? 0;
            var props = msg["props"] as JObject;
            if (props == null) return;

            // Changes for a player missing from allPlayers are dropped without a log.
            if (MultiplayerNetwork.allPlayers.TryGetValue(playerId, out var player))
            {
                var changed = new Hashtable();
                foreach (var kv in props)
                {
                    var val = kv.Value.ToObject<object>();
                    // Narrow long values to int where they fit
                    if (val is long lv && lv >= int.MinValue && lv <= int.MaxValue)
                        val = (int)lv;
                    // Example: a JSON 5 arrives as long 5 and is stored as int 5, while 3000000000
                    // stays long.
                    player.CustomProperties[kv.Key] = val;
                    changed[kv.Key] = val;
                }

                // Teams are updated before the callback fires.
                if (changed.ContainsKey("team"))
                    MultiplayerTeams.UpdateTeams();
                FireCallback(cb => cb.OnPlayerPropertiesChanged(new object[] { player, changed }));
                // Ping changes refresh only the ping column, and any error from that refresh is
                // swallowed.
                if (changed.ContainsKey("ping"))
                {
                    try { InGameUI.instance?.RefreshTDMScoreboardPingsOnly(); } catch { /* optional */ }
                }
                // Identity or avatar changes refresh that player's scoreboard profile.
                if (changed.ContainsKey("userId") || changed.ContainsKey("avatarUrl") || changed.ContainsKey("clanTag"))
                    InGameUI.instance?.RefreshScoreboardPlayerProfile(playerId);
            }
        }
    }
}
