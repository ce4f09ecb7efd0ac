/*
 * Runs as one persistent Unity component that drains the inbound server message queue each frame
 * under count and time budgets, keeps a keyed map of serialize snapshots, and uploads the local
 * client's own object state at a send rate that drops as the room grows. Late-join traffic sits in
 * a buffer and is replayed in stages once the map is up: spawns, snapshots and killfeed first,
 * then buffered RPCs after the weapon database exists. RPCs that cannot run yet are parked in a
 * pending list and retried on a throttled timer. A watchdog asks the server for a fresh object
 * snapshot when a remote player owns no network objects, with a rate limit and a per-player
 * attempt cap. Static state (the late-join buffer, the flushed flag, the deferred timer, the
 * serialize map) links these paths, and ResetLateJoinQueue puts them back to the pre-flush state.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Player;
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    internal partial class MultiplayerHandler : MonoBehaviour
    {
        /// <summary>
        /// Singleton instance. Awake or EnsureExists sets it, and OnDestroy clears it only while it
        /// still points at the instance being destroyed. Static helpers check it for null before
        /// calling instance methods, so a missing instance means those messages are skipped rather
        /// than throwing.
        /// </summary>
        public static MultiplayerHandler SP;

        public static bool LogServerInfoToConsole = false;

        /// <summary>
        /// Only a full ResetLateJoinQueue clears this. A reset that preserves pre-join snapshots
        /// keeps it.
        /// </summary>
        private static JObject _pendingJoinRoomDetails = null;

        /// <summary>
        /// Prefers the live session name and falls back to the stored "PlayerName" value. When
        /// neither is set, it returns an empty string, not null.
        /// </summary>
        private static string GetStoredLocalNickname()
        {
            string stored = SessionManager.PlayerName;
            if (string.IsNullOrEmpty(stored))
                stored = SessionManager.GetStoredString("PlayerName", "");
            return stored;
        }

        /// <summary>
        /// Time.time of the last throttled pending-RPC retry in Update. Together with the interval
        /// below, it limits those retries to about four per second.
        /// </summary>
        private static float _lastGameReadyFlushAt;
        const float GAME_READY_FLUSH_INTERVAL = 0.25f;

        /// <summary>
        /// AddComponent runs Awake at once. SP is still null at that point, so Awake keeps the new
        /// instance and loads server settings, and the assignment afterwards stores the same
        /// object.
        /// </summary>
        public static void EnsureExists()
        {
            if (SP != null) return;
            GameObject obj = new GameObject("[MultiplayerHandler]");
            SP = obj.AddComponent<MultiplayerHandler>();
            DontDestroyOnLoad(obj);
        }

        /// <summary>
        /// In crowded rooms, shrink per-frame inbound message work so Unity can still paint the match.
        /// Normal rooms stay unchanged.
        /// </summary>
        private static void GetCrowdedFrameBudgets(out int maxNonSerialize, out int maxSerializeApply, out float budgetMs)
        {
            // Starts from the platform values written by ApplyRuntimeSettings, which this method
            // only ever scales down.
            maxNonSerialize = _maxNonSerializePerFrame;
            maxSerializeApply = _maxSerializeApplyPerFrame;
            budgetMs = _messageBudgetMs;

            int remoteCount = MultiplayerNetwork.networkObjects != null ? MultiplayerNetwork.networkObjects.Count : 0;
            // Rooms with 14 or fewer network objects keep the defaults unchanged.
            if (remoteCount <= 14) return;

            // Worked desktop numbers. With 20 objects, t = 0.7, giving 336 snapshots, 224 messages
            // and 4.55 ms. With 30 objects, 14/30 ≈ 0.47 is capped to 0.28, giving 134 snapshots,
            // 90 messages and 1.82 ms, which is raised to 2.5 ms. With 50 objects, t falls to
            // 0.18, giving 86 snapshots and 58 messages, and the message count is raised to 80.
            float t = Mathf.Clamp(14f / remoteCount, 0.12f, 1f);
            if (remoteCount >= 40) t = Mathf.Min(t, 0.18f);
            else if (remoteCount >= 28) t = Mathf.Min(t, 0.28f);
            // These floors make even very crowded rooms still apply at least 48 snapshots, handle
            // 80 messages and spend 2.5 ms per frame.
            maxSerializeApply = Mathf.Max(48, Mathf.RoundToInt(maxSerializeApply * t));
            maxNonSerialize = Mathf.Max(80, Mathf.RoundToInt(maxNonSerialize * t));
            budgetMs = Mathf.Max(2.5f, budgetMs * t);
        }
        void Awake()
        {
            // A second instance destroys its own GameObject, so only the first instance survives
            // scene loads and keeps the singleton slot.
            if (SP != null && SP != this)
            {
                Destroy(gameObject);
                return;
            }
            SP = this;
            DontDestroyOnLoad(gameObject);
            // Server settings load here, once, on the surviving instance.
            MultiplayerNetwork.LoadServerSettings();
        }

        void OnDestroy()
        {
            if (SP == this) SP = null;
        }

        /// <summary>
        /// Applies platform-specific message pump limits.
        /// </summary>
        public static void ApplyRuntimeSettings()
        {
            // Mobile gets lower counts and a smaller time budget. GetCrowdedFrameBudgets scales
            // these values down further in crowded rooms.
            bool mobile = Application.isMobilePlatform;
            _maxNonSerializePerFrame = mobile ? 200 : 320;
            _maxSerializeApplyPerFrame = mobile ? 220 : 480;
            _messageBudgetMs = mobile ? 4.5f : 6.5f;
            _resyncWatchdogInterval = 2.5f;
        }

        /// <summary>
        /// Accumulates Time.deltaTime while in a room until the current send interval passes.
        /// Update then resets it to zero and runs one serialization tick.
        /// </summary>
        private float _serializeTimer;
        private long _serializeSequence = 0;
        private int _serializeTickCount;

        // Safety net: if we missed remote object creation packets,
        // periodically ask server for full snapshot.
        private float _resyncWatchdogTimer;
        /// <summary>
        /// Minimum gap, in realtimeSinceStartup seconds, between two watchdog snapshot requests.
        /// </summary>
        private const float RESYNC_MIN_INTERVAL = 2f;
        /// <summary>
        /// Counts consecutive requests made for the same missing player, in _lastMissingPlayerId.
        /// After six, the watchdog stops requesting for that player until the tracking is reset.
        /// </summary>
        private static int _resyncAttemptsForPlayer = 0;
        private const int RESYNC_MAX_ATTEMPTS_PER_PLAYER = 6;
        /// <summary>
        /// Set elsewhere. Update runs the team and player-list UI refresh once unscaledTime reaches
        /// _serverBotUiRefreshAt, then clears the flag.
        /// </summary>
        private bool _serverBotUiRefreshPending;
        private float _serverBotUiRefreshAt;

        /// <summary>
        /// True once either flush path has finished. ResetLateJoinQueue sets it back to false, and
        /// serialize snapshots are not applied while it is false.
        /// </summary>
        public static bool IsLateJoinFlushed
        {
            get { return _lateJoinFlushed; }
        }

        /// <summary>Server rejected join: player is still listed in this room after an unclean disconnect (e.g. Hang).</summary>
        public static bool JoinFailedAlreadyInRoomOnServer { get; private set; }
        public static bool JoinRecoveryLeaveAcknowledged { get; private set; }
        private static bool _joinRecoveryLeaveSent;

        /// <summary>
        /// Clears all three recovery flags together, so a new join attempt carries no leftover
        /// failure or leave acknowledgement.
        /// </summary>
        public static void ClearJoinRecoveryState()
        {
            JoinFailedAlreadyInRoomOnServer = false;
            JoinRecoveryLeaveAcknowledged = false;
            _joinRecoveryLeaveSent = false;
        }

        /// <summary>Public entry — late join runs staged flush after map is up.</summary>
        public static void FlushLateJoinQueue()
        {
            // With a live instance, the staged coroutine spreads the work over several frames.
            // Without one there is nothing to host a coroutine, so the buffer is applied in a
            // single pass that includes buffered RPCs.
            if (SP != null)
            {
                SP.StartCoroutine(FlushLateJoinQueueStaged());
                return;
            }
            FlushLateJoinQueueImmediate();
        }

        /// <summary>
        /// Single-pass version. It handles spawns, snapshots, buffered RPCs and killfeed in buffer
        /// order, then finishes with the same steps as the staged path.
        /// </summary>
        private static void FlushLateJoinQueueImmediate()
        {
            ApplyLateJoinBufferPass(processBufferedRpcs: true);
            _lateJoinBuffer.Clear();
            _lateJoinFlushed = true;
            if (MultiplayerNetwork.isMasterClient && BotNavSync.IsBotsEnabledInRoom())
                BotNavSync.RequestDedupeBotObjects();
            ApplyPendingJoinTimer();
            ResetResyncWatchdogState();
        }

        private static IEnumerator FlushLateJoinQueueStaged()
        {
            // Drops serialize snapshots queued before the flush, so only those re-queued from the
            // buffer and later traffic remain. Update does not apply them until _lateJoinFlushed
            // turns true at the end of this coroutine.
            _latestSerialize.Clear();

            // With an empty buffer there is nothing to stage. The flag is set at once, and any
            // deferred timer tick is applied if GameManager already exists.
            if (_lateJoinBuffer.Count == 0)
            {
                _lateJoinFlushed = true;
                ApplyPendingJoinTimer();
                MultiplayerLog.Verbose("[MultiplayerHandler] FlushLateJoinQueue: буфер пуст");
                yield break;
            }

            MultiplayerLog.Verbose($"[MultiplayerHandler] FlushLateJoinQueue STAGED: {_lateJoinBuffer.Count} сообщений");

            // 1) Spawns, snapshots and killfeed (no buffered RPCs yet — weapon arrays not loaded)
            ApplyLateJoinBufferPass(processBufferedRpcs: false);

            // 2) Let GameManager / Inventory finish map + weapon DB on main thread
            const int frameWaitBeforeRpcs = 4;
            // Four yielded frames let map and weapon setup on the main thread make progress before
            // any RPC is delivered.
            for (int f = 0; f < frameWaitBeforeRpcs; f++)
                yield return null;

            // Makes every spawned view, including inactive children, refresh its RPC component
            // cache before the first retry of parked RPCs.
            RefreshAllNetworkViewRpcCaches();
            FlushPendingRPCsUntilGameReady();

            float waitReady = 0f;
            const float maxWaitReady = 3.0f;
            // Waits up to three seconds of unscaled time for the weapon array, retrying parked
            // RPCs every frame. On timeout it carries on and delivers buffered RPCs anyway.
            while (waitReady < maxWaitReady)
            {
                FlushPendingRPCsUntilGameReady();
                if (GameManager.instance != null && GameManager.instance.AllGameWeapons != null)
                    break;
                waitReady += Time.unscaledDeltaTime;
                yield return null;
            }

            // 3) Same RPC path as HandleBufferedRPCs — now applies third-person weapons + deaths visually
            ApplyLateJoinBufferedRpcsOnly();

            // Two more frames pass, then a final retry picks up RPCs that the buffered pass parked
            // as not yet ready.
            const int frameWaitAfterRpcs = 2;
            for (int f = 0; f < frameWaitAfterRpcs; f++)
                yield return null;

            FlushPendingRPCsUntilGameReady();

            // Clearing the buffer, setting the flag, requesting bot dedupe on the master, applying
            // the deferred timer and starting the watchdog grace period match the immediate path.
            _lateJoinBuffer.Clear();
            _lateJoinFlushed = true;
            if (MultiplayerNetwork.isMasterClient && BotNavSync.IsBotsEnabledInRoom())
                BotNavSync.RequestDedupeBotObjects();
            ApplyPendingJoinTimer();
            ResetResyncWatchdogState();
            MultiplayerLog.Verbose("[MultiplayerHandler] FlushLateJoinQueue STAGED done");
        }

        /// <summary>
        /// Replays the late-join buffer in arrival order. When processBufferedRpcs is false,
        /// buffered RPC messages are left in the buffer for ApplyLateJoinBufferedRpcsOnly.
        /// </summary>
        private static void ApplyLateJoinBufferPass(bool processBufferedRpcs)
        {
            if (_lateJoinBuffer.Count == 0)
                return;

            // Draw animations stay off during replay so remote weapons appear without equip
            // animations. The finally block turns them back on even if a handler throws past the
            // per-message catch.
            PlayerThirdPersonController.SuppressDrawAnimation = true;
            try
            {
                foreach (var msg in _lateJoinBuffer)
                {
                    // Each message has its own try block, so one malformed entry is logged and the
                    // rest of the buffer is still replayed.
                    try
                    {
                        string msgType = msg["type"]?.ToString();
                        if (msgType == "gn_existing_objects")
                        {
                            if (SP != null) SP.HandleExistingObjects(msg);
                        }
                        else if (msgType == "gn_instantiate")
                        {
                            if (SP != null) SP.HandleRemoteInstantiate(msg);
                        }
                        else if (msgType == "gn_serialize")
                        {
                            // A missing viewId or senderId reads as 0, and such snapshots are
                            // dropped.
                            int viewId = msg["viewId"]?.Value<int>() ?? 0;
                            int senderId = msg["senderId"]?.Value<int>() ?? 0;
                            if (viewId != 0 && senderId != 0)
                                QueueLatestSerialize(((long)senderId << 32) ^ (uint)viewId, msg);
                        }
                        else if (msgType == "gn_buffered_rpcs")
                        {
                            if (processBufferedRpcs && SP != null)
                                SP.HandleBufferedRPCs(msg);
                        }
                        else if (msgType == "gn_killfeed")
                        {
                            string killerNick = msg["killerNick"]?.ToString() ?? "";
                            string victimNick = msg["victimNick"]?.ToString() ?? "";
                            // Absent fields default to weapon id -1 and player ids 0. A value that
                            // cannot convert to int throws and is caught by the per-message catch.
                            int killerWeaponId = msg["killerWeaponId"] != null ? (int)msg["killerWeaponId"] : -1;
                            string weaponName = msg["weaponName"]?.ToString();
                            int killerPhotonId = msg["killerPhotonId"] != null ? (int)msg["killerPhotonId"] : 0;
                            int victimPhotonId = msg["victimPhotonId"] != null ? (int)msg["victimPhotonId"] : 0;
                            string killEventId = msg["killEventId"]?.ToString();
                            GameManager.ShowKillfeedFromServer(killerNick, victimNick, killerWeaponId, killerPhotonId, victimPhotonId, false, false, null, 0, weaponName, killEventId);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[MultiplayerHandler] FlushLateJoinQueue error: {ex.Message}");
                    }
                }
            }
            finally
            {
                PlayerThirdPersonController.SuppressDrawAnimation = false;
            }
        }

        /// <summary>
        /// Second staged pass. It touches only gn_buffered_rpcs entries and leaves spawns and
        /// snapshots alone, because the first pass already applied them.
        /// </summary>
        private static void ApplyLateJoinBufferedRpcsOnly()
        {
            PlayerThirdPersonController.SuppressDrawAnimation = true;
            try
            {
                foreach (var msg in _lateJoinBuffer)
                {
                    if (msg["type"]?.ToString() != "gn_buffered_rpcs")
                        continue;
                    try
                    {
                        if (SP != null) SP.HandleBufferedRPCs(msg);
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[MultiplayerHandler] buffered RPC flush: {ex.Message}");
                    }
                }
            }
            finally
            {
                PlayerThirdPersonController.SuppressDrawAnimation = false;
            }
        }

        /// <summary>
        /// Assumes networkObjects is non-null. Destroyed entries are skipped, and the true argument
        /// includes inactive child views.
        /// </summary>
        private static void RefreshAllNetworkViewRpcCaches()
        {
            foreach (var kvp in MultiplayerNetwork.networkObjects)
            {
                if (kvp.Value == null)
                    continue;
                foreach (NetworkView nv in kvp.Value.GetComponentsInChildren<NetworkView>(true))
                    nv.RefreshRpcMonoBehaviourCache();
            }
        }

        /// <summary>Server timer_tick can arrive during connect/buffer — defer until GameManager exists.</summary>
        public static void NoteJoinTimerTick(int timeLeftSec)
        {
            // Negative values are ignored. Before the flush, each tick overwrites the last, so
            // only the newest remaining time is applied later by ApplyPendingJoinTimer.
            if (timeLeftSec < 0)
                return;
            if (!_lateJoinFlushed)
            {
                _pendingJoinTimerSec = timeLeftSec;
                return;
            }
        }

        /// <summary>
        /// -1 means nothing is pending. Without a GameManager the value stays stored, and after a
        /// successful apply it resets to -1 so the tick is not applied twice.
        /// </summary>
        private static void ApplyPendingJoinTimer()
        {
            if (_pendingJoinTimerSec < 0)
                return;
            if (GameManager.instance == null)
                return;
            GameManager.instance.ApplyServerTimerTick(_pendingJoinTimerSec);
            _pendingJoinTimerSec = -1;
        }

        /// <summary>
        /// The preserving mode keeps only spawn, existing-object and buffered-RPC messages; queued
        /// serialize and killfeed messages are discarded. A full reset also forgets the pending
        /// join details. In both modes the flag, the deferred timer, the serialize map and the
        /// watchdog are reset.
        /// </summary>
        public static void ResetLateJoinQueue(bool preservePreJoinSnapshots = false)
        {
            if (preservePreJoinSnapshots)
            {
                var keep = new List<JObject>();
                foreach (var msg in _lateJoinBuffer)
                {
                    string t = msg["type"]?.ToString();
                    // Map-loading spawns (bunkers + player prefab) arrive before JoinRoom finishes.
                    if (t == "gn_existing_objects" || t == "gn_buffered_rpcs" || t == "gn_instantiate")
                        keep.Add(msg);
                }
                _lateJoinBuffer.Clear();
                _lateJoinBuffer.AddRange(keep);
            }
            else
            {
                _lateJoinBuffer.Clear();
                _pendingJoinRoomDetails = null;
            }
            _lateJoinFlushed = false;
            _pendingJoinTimerSec = -1;
            _latestSerialize.Clear();
            ResetResyncWatchdogState();
        }

        // When local player levels into room map,
        // remote players can spawn before local GameManager start-up.
        // We wait until game is really ready, then flush pending RPCs.
        private static void FlushPendingRPCsUntilGameReady()
        {
            if (_pendingRPCsUntilGameReady.Count == 0) return;

            int flushed = 0;
            // The loop walks forward and steps back after RemoveAt so no entry is skipped. When
            // several RPCs become ready together, the oldest queued one runs first.
            for (int i = 0; i < _pendingRPCsUntilGameReady.Count; i++)
            {
                JObject rpc = _pendingRPCsUntilGameReady[i];
                string method = rpc?["method"]?.ToString();
                JArray paramArr = rpc?["params"] as JArray;

                // An RPC that is not ready stays in place, so its queue order is kept for the next
                // retry.
                if (!IsGameReadyForRpc(method, paramArr))
                    continue;

                // Removal happens before the call, so an RPC whose handler throws is logged once
                // and not retried.
                _pendingRPCsUntilGameReady.RemoveAt(i);
                i--;

                try
                {
                    if (SP != null) SP.HandleRemoteRPC(rpc);
                    flushed++;
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[MultiplayerHandler] ❌ Error flushing pending RPC '{method}': {ex.Message}");
                }
            }

            if (flushed > 0)
                MultiplayerLog.Verbose($"[MultiplayerHandler] ✅ Flushed {flushed} RPCs after game ready");
        }

        /// <summary>
        /// A null or empty method name and any method not listed here count as ready, so only
        /// third-person weapon RPCs and player damage can be held back.
        /// </summary>
        private static bool IsGameReadyForRpc(string method, JArray paramArr = null)
        {
            if (string.IsNullOrEmpty(method))
                return true;

            // ThirdPerson cosmetic RPCs: wait until local Inventory / weapon DB exist.
            if (method == "SetThirdPersonWeapon" || method == "RemoveThirdPersonWeaponSkin")
            {
                // Both third-person RPCs need GameManager and its weapon array.
                // RemoveThirdPersonWeaponSkin also needs an Inventory instance.
                if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
                    return false;

                if (method == "RemoveThirdPersonWeaponSkin")
                    return Inventory.instance != null;

                // Errors while reading the parameters are swallowed. Once the weapon array exists,
                // SetThirdPersonWeapon returns true whatever weapon id it carries.
                int weaponId = -1;
                try
                {
                    if (paramArr != null && paramArr.Count >= 1)
                        weaponId = Convert.ToInt32(MultiplayerStream.DeserializeValue(paramArr[0]));
                    if (paramArr != null && paramArr.Count >= 2)
                        Convert.ToBoolean(MultiplayerStream.DeserializeValue(paramArr[1]));
                }
                catch { }

                if (weaponId >= 0
                    && weaponId < GameManager.instance.AllGameWeapons.Length
                    && GameManager.instance.AllGameWeapons[weaponId] != null)
                {
                    // Prefab optional — applier may still no-op; do not block the queue forever.
                    Weapon wc = GameManager.instance.AllGameWeapons[weaponId];
                    _ = wc.ThirdPersonPrefab == null;
                }

                return true;
            }

            // Damage waits only for GameManager to exist.
            if (method == "ApplyPlayerDamage")
                return GameManager.instance != null;

            return true;
        }

        void Update()
        {
            // While the queue is paused, nothing in this frame runs: no outbound flush, no inbound
            // handling, no serialization and no watchdog.
            if (!MultiplayerNetwork.isMessageQueueRunning) return;

            if (MultiplayerNetwork._server != null)
            {
                // The connected flag follows the transport's ready state every frame. A ready
                // frame also clears connecting and sends any queued outbound messages.
                bool ready = MultiplayerNetwork._server.IsReadyToSend;
                if (ready)
                {
                    MultiplayerNetwork.FlushPendingOutbound();
                    if (!MultiplayerNetwork.connected)
                    {
                        MultiplayerNetwork.connected = true;
                        MultiplayerNetwork.connecting = false;
                    }
                }
                else if (!ready && MultiplayerNetwork.connected)
                {
                    MultiplayerNetwork.connected = false;
                }
            }

            // ---- Process queued messages (rate-limited like Photon's rcvrate) ----
            float startTime = Time.realtimeSinceStartup * 1000f;
            GetCrowdedFrameBudgets(out int maxNonSerialize, out int maxSerializeApply, out float messageBudgetMs);
            int netCount = MultiplayerNetwork.networkObjects != null ? MultiplayerNetwork.networkObjects.Count : 0;
            // With 22 or more objects the budget is capped again. For example, 22 objects on
            // desktop scale 6.5 ms by 14/22 to about 4.14 ms, and this cap lowers it to 3.5 ms.
            if (netCount >= 22)
                messageBudgetMs = Mathf.Min(messageBudgetMs, Application.isMobilePlatform ? 2.2f : 3.5f);

            // Deaths/nameplates: never defer behind the full inbound flood.
            FlushCombatPriorityPendingRpcs();
            FlushPendingRpcsForReadyViews();

            // Deferred bot UI refresh. It updates teams and the player list, and rebuilds the
            // spawn menu only while that menu is showing.
            if (_serverBotUiRefreshPending && Time.unscaledTime >= _serverBotUiRefreshAt)
            {
                _serverBotUiRefreshPending = false;
                MultiplayerTeams.UpdateTeams();
                TallaFen.TS.UI.InGameUI.instance?.OnPlayerListSynced();
                if (TallaFen.TS.UI.InGameUI.instance?.TDMSpawnMenu != null
                    && TallaFen.TS.UI.InGameUI.instance.TDMSpawnMenu.activeInHierarchy)
                {
                    TallaFen.TS.UI.InGameUI.instance.InitializeTDMSpawnMenu();
                }
            }

            int processed = 0;
            // The time check comes after each message, so at least one queued message is handled
            // every frame even if the priority flushes above used up the budget.
            while (processed < maxNonSerialize && _messageQueue.TryDequeue(out JObject msg))
            {
                try
                {
                    ProcessMessage(msg);
                }
                catch (Exception e)
                {
                    string innerExMsg = e.InnerException != null
                        ? $"\n  Inner: {e.InnerException.Message}\n{e.InnerException.StackTrace}"
                        : "";
                    Debug.LogError($"[MultiplayerHandler] ProcessMessage error: {e.Message}{innerExMsg}\n{e.StackTrace}");
                }
                // Failed messages count toward the per-frame cap as well.
                processed++;

                // Only time-budget non-serialize traffic; latest serializes are drained separately.
                if (Time.realtimeSinceStartup * 1000f - startTime > messageBudgetMs) break;
            }

            // Apply the latest serialize snapshot per view.
            int serializeProcessed = 0;
            // Until the late-join flush finishes, snapshots only accumulate in the map, so remote
            // objects are not moved before their spawns are replayed.
            if (_lateJoinFlushed && !_latestSerialize.IsEmpty)
            {
                // ConcurrentDictionary allows TryRemove and re-adding during this enumeration
                // without throwing. Both caps are checked before each entry.
                foreach (var kv in _latestSerialize)
                {
                    if (serializeProcessed >= maxSerializeApply) break;
                    if (Time.realtimeSinceStartup * 1000f - startTime > messageBudgetMs) break;

                    // TryRemove takes whatever snapshot is stored for the key at that moment. If
                    // the entry is already gone, nothing happens.
                    if (_latestSerialize.TryRemove(kv.Key, out JObject snapshotMsg))
                    {
                        bool applied = false;
                        try
                        {
                            applied = TryApplyRemoteSerialize(snapshotMsg);
                        }
                        catch (Exception e)
                        {
                            Debug.LogError($"[MultiplayerHandler] HandleRemoteSerialize error: {e.Message}\n{e.StackTrace}");
                        }

                        // Prefab/root not ready yet (current device / lobby). Keep the latest
                        // snapshot pending instead of consuming it as success — otherwise the
                        // first few seconds after spawn can show stale or missing other players.
                        if (!applied)
                            QueueLatestSerialize(kv.Key, snapshotMsg);
                        else
                            serializeProcessed++;
                    }
                }
            }

            // Retry pending RPCs occasionally; never flush every frame when still not ready.
            if (_pendingRPCsUntilGameReady.Count > 0 &&
                Time.time - _lastGameReadyFlushAt > GAME_READY_FLUSH_INTERVAL)
            {
                _lastGameReadyFlushAt = Time.time;
                FlushPendingRPCsUntilGameReady();
            }

            // ---- Auto-serialize own objects (like Photon network sync) ----
            if (MultiplayerNetwork.inRoom)
            {
                // Worked example: a configured rate of 20, 30 remote objects and 3 players give
                // min(20, 9) = 9, then the player cap keeps 9, and mobile also caps at 9, so a
                // tick runs every 0.111 s. The floor of 5 applies before the caps, and every cap
                // is at least 8, so the final rate is never below 5.
                _serializeTimer += Time.deltaTime;
                int serialHz = Mathf.Max(5, MultiplayerNetwork.sendRateOnSerialize);
                // A null player list counts as one player, which skips every player-count cap.
                int playersInRoom = MultiplayerNetwork.playerList != null ? MultiplayerNetwork.playerList.Length : 1;
                int remoteNetObjs = MultiplayerNetwork.networkObjects != null ? MultiplayerNetwork.networkObjects.Count : 0;
                // Large TDM lobbies: every client × every remote snapshot saturates the inbound
                // queue (observed >1s Serialize age on mobile). Cap owner upload cadence; other
                // clients interpolate between ~5–9 Hz.
                if (remoteNetObjs >= 40)
                    serialHz = Mathf.Min(serialHz, 8);
                else if (remoteNetObjs >= 28)
                    serialHz = Mathf.Min(serialHz, 9);
                else if (remoteNetObjs >= 20)
                    serialHz = Mathf.Min(serialHz, 10);
                else if (remoteNetObjs >= 14)
                    serialHz = Mathf.Min(serialHz, 11);
                if (playersInRoom >= 4)
                    serialHz = Mathf.Min(serialHz, 8);
                else if (playersInRoom >= 3)
                    serialHz = Mathf.Min(serialHz, 9);
                else if (playersInRoom >= 2)
                    serialHz = Mathf.Min(serialHz, 10);
                if (Application.isMobilePlatform)
                {
                    // Prefer stability over high refresh in crowded rooms.
                    int mobileHzCap = playersInRoom <= 2 ? 10 : (playersInRoom == 3 ? 9 : 8);
                    serialHz = Mathf.Min(serialHz, mobileHzCap);
                }
                float serialInterval = 1f / serialHz;
                if (_serializeTimer >= serialInterval)
                {
                    // Resetting to zero drops any time left over past the interval, so ticks are
                    // spaced at least one interval apart.
                    _serializeTimer = 0f;
                    RunSerializationTick();
                }
            }

            // ---- Watchdog: after levelLoaded, if there are no remote networkObjects
            // for a player, ask server to re-send snapshot.
            if (MultiplayerNetwork.inRoom && _lateJoinFlushed)
            {
                // Runs only after the late-join flush. Its interval comes from
                // _resyncWatchdogInterval, which ApplyRuntimeSettings sets to 2.5 seconds.
                _resyncWatchdogTimer += Time.deltaTime;
                float watchdogInterval = _resyncWatchdogInterval;
                if (_resyncWatchdogTimer >= watchdogInterval)
                {
                    _resyncWatchdogTimer = 0f;
                    TryResyncMissingRemoteObjects();
                }
            }

            // Stale parked RPCs are purged every 0.25 s of unscaled time, independent of the other
            // timers.
            if (Time.unscaledTime >= _nextPendingRpcPurgeAt)
            {
                _nextPendingRpcPurgeAt = Time.unscaledTime + PENDING_RPC_PURGE_INTERVAL;
                PurgeStalePendingRpcs(false);
            }
        }

        private float _nextPendingRpcPurgeAt;
        const float PENDING_RPC_PURGE_INTERVAL = 0.25f;

        /// <summary>
        /// The guards run cheapest first: transport ready, grace period after a flush or reset,
        /// rate limit, room present, map not loading. Only then does it scan players.
        /// </summary>
        private void TryResyncMissingRemoteObjects()
        {
            if (MultiplayerNetwork._server == null || !MultiplayerNetwork._server.IsReadyToSend)
                return;

            // Skip during post-flush grace period.
            if (Time.realtimeSinceStartup < _resyncWatchdogGraceUntil)
                return;

            // Rate-limit resync requests.
            if (Time.realtimeSinceStartup - _lastResyncRequestAt < RESYNC_MIN_INTERVAL)
                return;

            if (MultiplayerNetwork.room == null)
                return;

            // Map load is intentionally busy; late-join spawns can arrive after the first
            // watchdog window. Avoid spamming resync (often 5–10s) — server already retries buffers.
            if (GameManager.instance != null && GameManager.instance.IsMapLoadingScreenActive())
                return;

            // Check every player except self and dead or missing bots
            bool missingOverLimit = false;
            foreach (var kvp in MultiplayerNetwork.room.Players)
            {
                int playerId = kvp.Key;

                if (MultiplayerNetwork.player != null && playerId == MultiplayerNetwork.player.ID)
                    continue;

                // Bot players have negative ids. Managed bots that are dead for the round or have
                // no live root are skipped, because they own no objects by design.
                bool botSlot = playerId < 0 && BotNavSync.IsManagedClientBotId(playerId);
                if (botSlot && (BotNavSync.IsBotDeadForBmRound(playerId) || !BotNavSync.HasLiveBotRoot(playerId)))
                    continue;

                // Check if there's at least one networkObject owned by this player
                bool hasNetObjs = false;
                // Linear scan over all network objects for each player. The first view owned by
                // that player ends the search.
                foreach (var objKvp in MultiplayerNetwork.networkObjects)
                {
                    var go = objKvp.Value;
                    if (go == null)
                        continue;
                    NetworkView nv = go.GetComponent<NetworkView>();
                    if (nv != null && nv.ownerId == playerId)
                    {
                        hasNetObjs = true;
                        break;
                    }
                }

                if (!hasNetObjs)
                {
                    // Worked example: player 7 stays missing. Six passes send six requests. On the
                    // seventh pass the count is 7, which is over the cap, so no request goes out
                    // and the scan moves on to later players.
                    if (playerId == _lastMissingPlayerId)
                        _resyncAttemptsForPlayer++;
                    else
                    {
                        _lastMissingPlayerId = playerId;
                        _resyncAttemptsForPlayer = 1;
                    }

                    if (_resyncAttemptsForPlayer <= RESYNC_MAX_ATTEMPTS_PER_PLAYER)
                    {
                        _lastResyncRequestAt = Time.realtimeSinceStartup;
                        Debug.LogWarning($"[MultiplayerHandler] 🔁 Resync watchdog: missing remote objects for playerId={playerId} (attempt {_resyncAttemptsForPlayer}/{RESYNC_MAX_ATTEMPTS_PER_PLAYER}). Requesting gn_existing_objects...");
                        MultiplayerNetwork.SendToServer(new JObject { ["type"] = "gn_request_existing_objects" });
                        // At most one request is sent per pass. Returning here also leaves the
                        // remaining players unchecked until the next interval.
                        return;
                    }
                    missingOverLimit = true;
                }
            }

            // This is reached only when no request was sent in this pass. It clears the
            // missing-player tracking only when no player is still missing past the limit.
            if (!missingOverLimit)
            {
                _lastMissingPlayerId = -1;
                _resyncAttemptsForPlayer = 0;
            }
        }

        /// <summary>
        /// -999 lets the rate limit pass as soon as the 12-second grace period ends. Clearing the
        /// missing-player tracking gives each player a fresh six attempts.
        /// </summary>
        private static void ResetResyncWatchdogState()
        {
            _lastResyncRequestAt = -999f;
            _resyncWatchdogGraceUntil = Time.realtimeSinceStartup + 12f;
            _lastMissingPlayerId = -1;
            _resyncAttemptsForPlayer = 0;
        }

        /// <summary>
        /// Routing predicate over message types. It returns true only for the exact, case-sensitive
        /// type strings listed; null, empty and unlisted types give false.
        /// </summary>
        public static bool ShouldRouteToPhotonHandler(string type)
        {
            if (string.IsNullOrEmpty(type)) return false;
            switch (type)
            {
                case "server_log":
                case "gn_joined_room":
                case "gn_join_room_failed":
                case "gn_join_room_details":
                case "gn_create_room_failed":
                case "gn_player_joined":
                case "gn_player_left":
                case "gn_left_room":
                case "gn_instantiate":
                case "gn_destroy":
                case "gn_rpc":
                case "gn_serialize":
                case "gn_room_props_changed":
                case "gn_player_props_changed":
                case "gn_player_list_updated":
                case "gn_master_changed":
                case "gn_room_list":
                case "gn_buffered_rpcs":
                case "gn_grenade_spawn":
                case "gn_grenade_sync":
                case "gn_grenade_detonate":
                case "gn_active_grenades":
                case "gn_bm_round_cleanup":
                case "gn_request_bot_nav":
                case "gn_bot_damage":
                case "gn_bot_fire":
                case "gn_bot_transform":
                case "gn_bot_reload":
                case "gn_player_state":
                case "gn_player_fire_result":
                case "gn_bm_money":
                case "gn_server_bot_health":
                case "gn_bot_respawn":
                case "gn_existing_objects":
                case "gn_game_started":
                case "gn_score_update":
                case "gn_timer_tick":
                case "gn_game_over":
                    return true;
                default:
                    return false;
            }
        }
    }
}
