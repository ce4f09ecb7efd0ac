/*
 * Routes incoming server messages, each a JObject tagged by its "type" field, either straight to
 * the handler instance SP or into shared queues for later work. EnqueueMessage is the static entry
 * point. Join results, combat and visual RPCs, player property and list changes, money updates
 * and, once the scene is ready, spawns and destroys are handled at once. Serialize updates are
 * collapsed per sender and view into _latestSerialize, and the rest go to _messageQueue.
 * ProcessMessage then handles one message by type, holding scene-dependent ones in _lateJoinBuffer
 * while _lateJoinFlushed is false. The static flags _lateJoinFlushed and MultiplayerNetwork.inRoom
 * together decide which path a message takes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using TallaFen.TS.Multiplayer;
using Newtonsoft.Json.Linq;
using ExitGames.Client.Photon;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Receives messages from the game server and handles them.
    /// </summary>
    internal partial class MultiplayerHandler : MonoBehaviour
    {
        /// <summary>Called from the network thread. Most messages are queued for the main thread;
        /// join messages, priority RPCs and some room messages are handled immediately.</summary>
        public static void EnqueueMessage(JObject data)
        {
            // Null input is dropped silently; a message without a "type" field reads as a null
            // type, matches no branch below and is queued.
            if (data == null) return;

            var type = (string)data["type"];

            // Join results are applied right away rather than waiting behind queued messages; when
            // SP is null they are dropped, not queued.
            if (type == "gn_joined_room" || type == "gn_join_room_failed")
            {
                string immedRoom = (string)data["roomName"] ?? "";
                string immedErr = (string)data["message"] ?? "";
                Debug.Log($"[PhotonRx] ⇢ IMMEDIATE {type} room='{immedRoom}' err='{immedErr}' inRoom={MultiplayerNetwork.inRoom} q={_messageQueue.Count}");
                if (SP != null)
                {
                    try { SP.ProcessMessage(data); }
                    catch (Exception ex) { Debug.LogError($"[MultiplayerHandler] Immediate join message error: {ex.Message}"); }
                }
                return; // Don't double-process
            }

            if (type == "gn_join_room_details")
            {
                // Details that arrive before inRoom is set are kept in _pendingJoinRoomDetails,
                // and a second early message overwrites the first, so only the latest is held.
                // With SP null the message passes neither check and is dropped.
                if (!MultiplayerNetwork.inRoom && SP != null)
                {
                    _pendingJoinRoomDetails = data;
                    Debug.Log($"[PhotonRx] ⇢ buffered gn_join_room_details (not in room yet) bytes={data.ToString().Length}");
                    return;
                }

                if (SP != null)
                {
                    try { SP.ProcessMessage(data); }
                    catch (Exception ex) { Debug.LogError($"[MultiplayerHandler] gn_join_room_details error: {ex.Message}"); }
                }
                return;
            }

            // gn_left_room is only logged here; it matches nothing further down and ends up in the
            // queue.
            if (type == "gn_left_room")
            {
                string room = (string)data["roomName"] ?? "";
                Debug.Log($"[PhotonRx] ⇢ {type} room='{room}' inRoom={MultiplayerNetwork.inRoom} q={_messageQueue.Count}");
            }

            // RPC triage only runs when SP exists; with SP null every RPC is queued unchanged.
            if (type == "gn_rpc" && SP != null)
            {
                string method = (string)data["method"];
                if (IsTransientVisualRpc(method))
                {
                    // Before the late-join flush, visual RPCs are discarded rather than queued, as
                    // ProcessMessage would drop them anyway.
                    if (_lateJoinFlushed)
                    {
                        try { SP.HandleRemoteRPC(data); }
                        catch (Exception ex) { Debug.LogError($"[MultiplayerHandler] Visual RPC error: {ex.Message}"); }
                    }
                    return;
                }

                // Combat-priority RPCs bypass the queue whether or not the scene has been flushed.
                if (IsCombatPriorityRpc(method))
                {
                    try { SP.HandleRemoteRPC(data); }
                    catch (Exception ex) { Debug.LogError($"[MultiplayerHandler] Priority RPC error: {ex.Message}"); }
                    return;
                }

                // Low-priority RPCs are shed once more than 120 messages wait: at 121 queued they
                // are discarded, at 120 they are still queued. Other RPCs fall through to the
                // queue.
                if (IsLowPriorityRpc(method) && _messageQueue.Count > 120)
                {
                    return;
                }
            }

            if (type == "gn_serialize")
            {
                // Missing ids read as 0; if either id is 0, the message skips coalescing and is
                // queued like any other.
                int viewId = (int)(data["viewId"] ?? 0);
                int senderId = (int)(data["senderId"] ?? 0);
                if (viewId != 0 && senderId != 0)
                {
                    // The key puts senderId in the upper 32 bits and viewId in the lower 32, and
                    // the uint cast keeps a negative viewId from sign-extending into the sender
                    // half. Example: senderId 3 and viewId 1001 give 3<<32 = 12884901888, and XOR
                    // 1001 gives 12884902889. Only one message per key is held.
                    QueueLatestSerialize(((long)senderId << 32) ^ (uint)viewId, data);
                    return;
                }
            }

            if (type == "gn_player_props_changed" && SP != null)
            {
                try { SP.HandlePlayerPropsChanged(data); }
                catch (Exception ex) { Debug.LogError($"[MultiplayerHandler] gn_player_props_changed error: {ex.Message}"); }
                return;
            }

            // The money update applies only when playerId matches the local player's ID and a
            // GameManager exists, and a negative amount is clamped to 0. Every gn_bm_money message
            // returns here, so updates for other players, or those that arrive before GameManager
            // exists, are dropped.
            if (type == "gn_bm_money")
            {
                int mid = (int)(data["playerId"] ?? 0);
                if (MultiplayerNetwork.player != null && MultiplayerNetwork.player.ID == mid
                    && GameManager.instance != null)
                {
                    GameManager.instance.PlayerMoney = Mathf.Max(0, (int)(data["money"] ?? 0));
                    ScoreboardPlayerStats.SyncLocalPlayerStats();
                    InGameUI.instance?.MarkScoreboardDirty();
                }
                return;
            }

            // Outside a room, or with SP null, the list update falls through and is queued.
            if (type == "gn_player_list_updated" && MultiplayerNetwork.inRoom && SP != null)
            {
                try { SP.HandlePlayerListUpdated(data); }
                catch (Exception ex) { Debug.LogError($"[MultiplayerHandler] gn_player_list_updated error: {ex.Message}"); }
                return;
            }

            // In the room with the scene ready: handle spawns and destroys immediately instead of queueing.
            if (type == "gn_instantiate" || type == "gn_destroy")
            {
                // Before the flush or outside a room, spawns and destroys are queued instead and
                // reach ProcessMessage later.
                if (MultiplayerNetwork.inRoom && _lateJoinFlushed && SP != null)
                {
                    try
                    {
                        if (type == "gn_instantiate") SP.HandleRemoteInstantiate(data);
                        else SP.HandleRemoteDestroy(data);
                    }
                    catch (Exception ex) { Debug.LogError($"[MultiplayerHandler] Immediate {type} error: {ex.Message}"); }
                    return;
                }
            }

            // Every message not handled or dropped above is queued for the main thread.
            _messageQueue.Enqueue(data);
        }

        /// <summary>
        /// Keeps one message per key in _latestSerialize, preferring the higher serverTs; a missing
        /// serverTs reads as 0, and an incoming 0 always replaces the stored message. The loop
        /// retries when another thread adds or changes the entry between the read and the write.
        /// TryAdd fails if the key has appeared, and TryUpdate fails if the stored value is no
        /// longer the one read.
        /// </summary>
        private static void QueueLatestSerialize(long key, JObject message)
        {
            long incomingTs = (long)(message["serverTs"] ?? 0);
            while (true)
            {
                if (!_latestSerialize.TryGetValue(key, out JObject existing))
                {
                    if (_latestSerialize.TryAdd(key, message))
                    {
                        return;
                    }
                }
                else
                {
                    long existingTs = (long)(existing["serverTs"] ?? 0);
                    // Older or equal timestamps are dropped: with 500 stored, an incoming 480 or
                    // 500 returns without change, while an incoming 520 replaces it.
                    if (incomingTs > 0 && existingTs >= incomingTs)
                    {
                        return;
                    }
                    if (_latestSerialize.TryUpdate(key, message, existing))
                    {
                        return;
                    }
                }
            }
        }
        /// <summary>Handles a single message according to its type.</summary>
        private void ProcessMessage(JObject msg)
        {
            // Dispatch is by the "type" string; a type with no matching case below is ignored.
            string type = (string)msg["type"];

            // While still in lobby (before scene load), visual RPCs are discarded — no Unity state to apply to.
            if (!_lateJoinFlushed && type == "gn_rpc")
            {
                // Covers visual RPCs that reach this point before the flush, such as those queued
                // while SP was null, matching the drop in EnqueueMessage.
                string method = (string)msg["method"];
                if (IsTransientVisualRpc(method))
                    return;
            }

            // In the room but before the scene is ready: hold scene-dependent messages until the flush.
            if (_lateJoinFlushed || MultiplayerNetwork.inRoom)
            {
                // Together with the outer check, this buffers only while inRoom is true and
                // _lateJoinFlushed is false, and ShouldBufferUntilSceneLoaded picks which types
                // wait. Outside a room and before the flush, messages go straight to the switch.
                if (!_lateJoinFlushed && type != null && ShouldBufferUntilSceneLoaded(type))
                {
                    MultiplayerLog.Verbose($"[MultiplayerHandler] ProcessMessage: буферизирую {type} до загрузки сцены");
                    _lateJoinBuffer.Add(msg);
                    return;
                }
            }

            switch (type)
            {
                case "server_log":
                    MultiplayerLog.Verbose("[MultiplayerHandler] 📡 Processing server_log message");
                    HandleServerLog(msg);
                    break;

                case "dev_mod_response":
                    // A response without "ok" counts as a rejection and logs the warning.
                    if (!(bool)(msg["ok"] ?? false))
                        Debug.LogWarning($"[DevMod] Server rejected {msg["action"]}: {msg["error"]}");
                    break;

                case "gn_joined_room":
                    HandleJoinedRoom(msg);
                    break;

                case "gn_join_room_details":
                    HandleJoinRoomDetails(msg);
                    break;

                case "gn_join_room_failed":
                    HandleJoinRoomFailed(msg);
                    break;

                case "gn_create_room_failed":
                    HandleCreateRoomFailed(msg);
                    break;

                case "gn_player_joined":
                    HandlePlayerJoined(msg);
                    break;

                case "gn_player_left":
                    HandlePlayerLeft(msg);
                    break;

                case "gn_left_room":
                    HandleLeftRoom(msg);
                    break;

                case "gn_instantiate":
                    HandleRemoteInstantiate(msg);
                    break;

                case "gn_destroy":
                    HandleRemoteDestroy(msg);
                    break;

                case "gn_rpc":
                    HandleRemoteRPC(msg);
                    break;

                case "gn_serialize":
                    HandleRemoteSerialize(msg);
                    break;

                case "gn_room_props_changed":
                    HandleRoomPropsChanged(msg);
                    break;

                case "gn_player_props_changed":
                    HandlePlayerPropsChanged(msg);
                    break;

                case "gn_player_list_updated":
                    HandlePlayerListUpdated(msg);
                    break;

                case "gn_master_changed":
                    HandleMasterChanged(msg);
                    break;

                case "gn_room_list":
                    HandleRoomList(msg);
                    break;

                case "gn_buffered_rpcs":
                    // Never drop — queue until the late-join flush.
                    if (!_lateJoinFlushed)
                        _lateJoinBuffer.Add(msg);
                    else
                        HandleBufferedRPCs(msg);
                    break;

                case "gn_grenade_spawn":
                    PlayerStats.HandleServerGrenadeSpawn(msg);
                    break;
                case "gn_grenade_sync":
                    HandleGrenadeSync(msg);
                    break;
                case "gn_grenade_detonate":
                    GrenadeDetonationNet.HandleIncoming(msg);
                    break;
                case "gn_active_grenades":
                    // A snapshot whose "grenades" is missing or not an array is ignored.
                    if (msg["grenades"] is JArray ag)
                        PlayerStats.HandleActiveGrenadesSnapshot(ag);
                    break;

                // Battlefield cleanup runs first; then the drop manager is ensured before
                // WeaponDropManager.Instance is read, and the clear is skipped if Instance is
                // still null.
                case "gn_bm_round_cleanup":
                    BattlefieldCleanup.ClearBeforeRoundWarmup();
                    GameManager.instance?.EnsureWeaponDropManagerPublic();
                    WeaponDropManager.Instance?.ClearAllDrops();
                    break;

                case "gn_request_bot_nav":
                    // Only the master client spawns bots in response; other clients ignore the
                    // request.
                    if (MultiplayerNetwork.isMasterClient)
                        BotNavSync.EnsureBotsSpawned();
                    break;

                case "gn_bot_damage":
                    PlayerStats.ApplyServerBotDamage(msg);
                    break;

                case "gn_bot_fire":
                    HandleServerBotFire(msg);
                    break;

                case "gn_bot_transform":
                    HandleServerBotTransform(msg);
                    break;

                case "gn_bot_reload":
                    HandleServerBotReload(msg);
                    break;

                case "gn_player_state":
                    HandleServerPlayerState(msg);
                    break;

                case "gn_server_bot_health":
                    HandleServerBotHealth(msg);
                    break;

                case "gn_bot_respawn":
                    HandleBotRespawn(msg);
                    break;

                case "gn_player_fire_result":
                    HandleServerPlayerFireResult(msg);
                    break;

                // All match, timer and bomb events share one path into GameManager; with no
                // GameManager instance they are dropped.
                case "gn_game_started":
                case "gn_score_update":
                case "gn_timer_tick":
                case "gn_game_over":
                case "gn_bomb_plant_hold_start":
                case "gn_bomb_plant_enter_beep":
                case "gn_bomb_defuse_start":
                case "gn_bomb_defuse_cancel":
                case "gn_bomb_planted":
                case "gn_bomb_defused":
                case "gn_bomb_exploded":
                case "gn_bomb_dropped":
                case "gn_bomb_picked":
                case "gn_bomb_tick":
                case "gn_bm_state":
                case "gn_bm_timer":
                case "gn_bm_respawn":
                case "gn_game_state":
                    GameManager.instance?.HandleRoomServerMatchMessage(msg);
                    break;

                case "gn_existing_objects":
                    // There are three cases. Before the flush, the snapshot is buffered for the
                    // late join. After the flush but outside a room, it is discarded with a
                    // warning. Otherwise, its objects are handled now.
                    if (!_lateJoinFlushed)
                    {
                        // Buffer until the scene is loaded — GameManager may not exist yet.
                        int earlyCount = (msg["objects"] as JArray)?.Count ?? 0;
                        _lateJoinBuffer.Add(msg);
                        MultiplayerLog.Verbose($"[MultiplayerHandler] gn_existing_objects: буферизировано до загрузки сцены ({earlyCount} объектов)");
                    }
                    else if (!MultiplayerNetwork.inRoom)
                    {
                        // Room already left — nothing valid to spawn right now.
                        int skipCount = (msg["objects"] as JArray)?.Count ?? 0;
                        UnityEngine.Debug.LogWarning($"[MultiplayerHandler] gn_existing_objects ignored — not in room (objects={skipCount})");
                    }
                    else
                    {
                        MultiplayerLog.Verbose("[MultiplayerHandler] gn_existing_objects: сейчас обрабатываю (сцена уже загружена)");
                        HandleExistingObjects(msg); // scene loaded → handle immediately
                    }
                    break;
            }
        }
    }
}
