/*
 * This code moves the client between network rooms and restarts play on a chosen map. A
 * room-migrate message stored in _pendingRoomMigrate is consumed by
 * CompleteRoomMigrateJoinCoroutine: it waits until the old room is left, joins or creates the new
 * room with properties copied from the message, and then calls LoadVotedMapAndRestart. Matchmaking
 * joins keep their target in the _pendingMatchJoin fields. OnLeftRoom, OnJoinRoomFailed and
 * OnCreateRoomFailed read those fields and _requestedRoomName to retry or cancel the join. The
 * rest are RPC handlers for chat, radar pings, admin skins and bomb-mode requests, plus
 * master-switch bot handover.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using TMPro;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : MultiplayerBehaviour
    {
        /// <summary>
        /// Started by TryContinueRoomMigrateAfterLeave or BeginRoomMigrateToNewSession once the old
        /// room is being left. It does not call LeaveRoom itself and only waits for the leave to
        /// finish.
        /// </summary>
        private System.Collections.IEnumerator CompleteRoomMigrateJoinCoroutine()
        {
            var data = _pendingRoomMigrate;
            // With no stored message there is nothing to join, so only the in-progress flag is
            // cleared.
            if (data == null)
            {
                _roomMigrateInProgress = false;
                yield break;
            }

            string newRoomName = data["roomName"]?.ToString();
            string migrateMapName = data["map"]?.ToString();
            // The map index is looked up in order: mapIndex, then mid, then the vote-end data. For
            // example, if mapIndex is missing and mid is 3, the index is 3; if both are missing or
            // invalid, the result of ResolveMapIndexFromVoteEnd is used.
            int mapIdx = data["mapIndex"] != null ? SafeJsonInt(data["mapIndex"], -1) : -1;
            if (mapIdx < 0 && data["mid"] != null)
                mapIdx = SafeJsonInt(data["mid"], -1);
            if (mapIdx < 0)
                mapIdx = ResolveMapIndexFromVoteEnd(data);
            // Both out values are overwritten with the resolved index and name. If resolving
            // fails, both migration fields are cleared so a later leave does not resume this
            // migration.
            if (!TryResolveMapVoteTarget(mapIdx, migrateMapName, out mapIdx, out migrateMapName))
            {
                Debug.LogError($"[GameManager] Миграция: не удалось определить карту (idx={mapIdx}, map={migrateMapName})");
                _roomMigrateInProgress = false;
                _pendingRoomMigrate = null;
                yield break;
            }

            float wait = 0f;
            // Waits at most 8 s of unscaled time, so a paused timeScale does not stall the wait.
            while (MultiplayerNetwork.inRoom && wait < 8f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }

            if (MultiplayerNetwork.inRoom)
            {
                Debug.LogError("[GameManager] Миграция: не удалось выйти из старой комнаты");
                _roomMigrateInProgress = false;
                _pendingRoomMigrate = null;
                yield break;
            }

            // Player count defaults to 16 and is clamped to 2..255 before the byte cast. For
            // example, 1 becomes 2 and 300 becomes 255. Visibility and openness default to true
            // when the keys are absent.
            RoomOptions roomOptions = new RoomOptions
            {
                MaxPlayers = (byte)Mathf.Max(2, Mathf.Min(byte.MaxValue, SafeJsonInt(data["maxPlayers"], 16))),
                IsVisible = data["isVisible"] == null || (bool)data["isVisible"],
                IsOpen = data["isOpen"] == null || (bool)data["isOpen"],
                PublishUserId = true
            };

            ExitGames.Client.Photon.Hashtable roomProps = new ExitGames.Client.Photon.Hashtable();
            roomProps["map"] = migrateMapName;
            roomProps["mapIndex"] = mapIdx;
            roomProps["mid"] = mapIdx;
            // The game type comes from gameType, else from roomProperties.gm. If neither is
            // present, gm is left out of the room properties.
            string gameTypeForRoom = data["gameType"]?.ToString();
            if (string.IsNullOrEmpty(gameTypeForRoom) && data["roomProperties"]?["gm"] != null)
                gameTypeForRoom = data["roomProperties"]["gm"].ToString();
            if (!string.IsNullOrEmpty(gameTypeForRoom))
                roomProps["gm"] = gameTypeForRoom;
            int scoreLimit = SafeJsonInt(data["scoreLimit"], 0);
            roomProps["sl"] = scoreLimit;
            int timeLimit = SafeJsonInt(data["timeLimit"], 0);
            roomProps["tl"] = timeLimit;
            // Team scores start at zero, so the new room does not carry the old match's score.
            roomProps["teamredscore"] = 0;
            roomProps["teambluescore"] = 0;
            roomOptions.CustomRoomProperties = roomProps;
            roomOptions.CustomRoomPropertiesForLobby = new string[] { "map", "gm", "mid", "mapIndex" };

            Debug.Log($"[GameManager] 🚪 Миграция: вход в [{newRoomName}] mapIndex={mapIdx}");
            // JoinOrCreateRoom means whichever client arrives first creates the room with these
            // options. Later clients join the existing room.
            MultiplayerNetwork.JoinOrCreateRoom(newRoomName, roomOptions, null);

            wait = 0f;
            // Waits up to 15 s of unscaled time for the join to complete.
            while (!MultiplayerNetwork.inRoom && wait < 15f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }

            // Both migration fields are cleared before the map load. LoadVotedMapAndRestart
            // returns early while _roomMigrateInProgress is set, so clearing them afterwards would
            // skip the load.
            _roomMigrateInProgress = false;
            _pendingRoomMigrate = null;

            if (!MultiplayerNetwork.inRoom)
            {
                Debug.LogError($"[GameManager] Миграция: не удалось войти в [{newRoomName}]");
                yield break;
            }

            Debug.Log($"[GameManager] ✅ В новой комнате [{MultiplayerNetwork.room.Name}], загрузка карты {migrateMapName} (idx={mapIdx})…");
            LoadVotedMapAndRestart(mapIdx, migrateMapName);
        }

        /// <summary>
        /// Does nothing outside bomb mode. It hides the previous round's MVP panel, forces the
        /// warmup UI, and then asks the server for the current bomb-mode state.
        /// </summary>
        private void ResetBombModeClientAfterMapLoad()
        {
            if (!IsBombGameMode())
                return;

            InGameUI.instance?.HideRoundMVPPanel();
            BombModeUIController bmUi = FindAnyObjectByType<BombModeUIController>();
            if (bmUi != null)
                bmUi.ForceShowWarmupUi();

            RequestBombModeStateFromServer();
        }

        /// <summary>
        /// Requests with an empty name or null options are ignored. Only the custom properties and
        /// max players are kept; the remaining options are rebuilt in JoinMatchmakingRoomCoroutine.
        /// </summary>
        public void QueueMatchmakingRoomJoin(string roomName, RoomOptions roomOptions)
        {
            if (string.IsNullOrEmpty(roomName) || roomOptions == null)
                return;

            _pendingMatchJoinRoomName = roomName;
            _pendingMatchJoinRoomProps = roomOptions.CustomRoomProperties;
            _pendingMatchJoinMaxPlayers = roomOptions.MaxPlayers;
            BeginRoomJoinTransition();
            StartCoroutine(JoinMatchmakingRoomCoroutine());
        }

        private IEnumerator JoinMatchmakingRoomCoroutine()
        {
            // While the leave is pending, _matchJoinLeaveInFlight keeps OnLeftRoom from starting a
            // second matchmaking retry on top of this coroutine.
            if (MultiplayerNetwork.inRoom)
            {
                Debug.Log("[GameManager] MM join: выходим из текущей комнаты перед входом в матч");
                _matchJoinLeaveInFlight = true;
                MultiplayerNetwork.LeaveRoom();
                float wait = 0f;
                while (MultiplayerNetwork.inRoom && wait < 6f)
                {
                    wait += Time.unscaledDeltaTime;
                    yield return null;
                }
                _matchJoinLeaveInFlight = false;
            }

            // The pending name may have been cleared by a failure handler during the wait, in
            // which case the join is dropped.
            if (string.IsNullOrEmpty(_pendingMatchJoinRoomName))
                yield break;

            if (MultiplayerNetwork.inRoom)
                Debug.LogWarning("[GameManager] MM join: таймаут выхода из старой комнаты — пробуем join всё равно");

            var roomOptions = new RoomOptions
            {
                MaxPlayers = _pendingMatchJoinMaxPlayers > 0 ? _pendingMatchJoinMaxPlayers : (byte)10,
                CustomRoomProperties = _pendingMatchJoinRoomProps ?? new ExitGames.Client.Photon.Hashtable(),
                CustomRoomPropertiesForLobby = new[] { "map", "mapIndex", "mid", "gm", "tl", "sl" },
                EmptyRoomTtl = 300000,
                PlayerTtl = 300000
            };

            // The pending name is not cleared here. It stays available to
            // RetryPendingMatchJoinCoroutine and to the failure handlers.
            string roomName = _pendingMatchJoinRoomName;
            Debug.Log($"[GameManager] MM join: JoinOrCreateRoom [{roomName}]");
            MultiplayerNetwork.JoinOrCreateRoom(roomName, roomOptions, null);
        }

        /// <summary>
        /// Waits 0.45 s of real time, then rejoins _requestedRoomName only if the client is still
        /// outside a room and a name is still set.
        /// </summary>
        private IEnumerator RetryPendingServerJoinCoroutine()
        {
            yield return new WaitForSecondsRealtime(0.45f);
            if (MultiplayerNetwork.inRoom || string.IsNullOrEmpty(_requestedRoomName))
                yield break;

            Debug.Log($"[GameManager] Server join retry after leave → [{_requestedRoomName}]");
            MultiplayerNetwork.JoinRoom(_requestedRoomName);
        }

        /// <summary>
        /// Waits one frame. If still outside a room with a pending name, it reruns the matchmaking
        /// join; with no current room, that goes straight to JoinOrCreateRoom.
        /// </summary>
        private IEnumerator RetryPendingMatchJoinCoroutine()
        {
            yield return null;
            if (string.IsNullOrEmpty(_pendingMatchJoinRoomName) || MultiplayerNetwork.inRoom)
                yield break;

            Debug.Log($"[GameManager] MM join: повтор после gn_left_room → [{_pendingMatchJoinRoomName}]");
            yield return JoinMatchmakingRoomCoroutine();
        }

        /// <summary>
        /// Returns early in matchmaking rooms and while a migration is in progress. A second call
        /// for the map already loading is ignored, but a different index restarts the load. For
        /// example, while index 2 is loading, a call with 2 returns and a call with 5 proceeds.
        /// </summary>
        public void LoadVotedMapAndRestart(int mapIndex, string mapNameHint = null)
        {
            if (InGameUI.IsMatchmakingRoom())
                return;

            if (_roomMigrateInProgress)
                return;

            if (!TryResolveMapVoteTarget(mapIndex, mapNameHint, out mapIndex, out string resolvedMapName))
            {
                Debug.LogWarning($"[GameManager] LoadVotedMapAndRestart: invalid map index={mapIndex} name={mapNameHint}");
                return;
            }

            if (_loadingNextMap && _lastGnLoadNextMapIndex == mapIndex)
            {
                Debug.Log($"[GameManager] LoadVotedMapAndRestart: already loading map {mapIndex}");
                return;
            }

            _loadingNextMap = true;
            _lastGnLoadNextMapIndex = mapIndex;
            _forceMapSceneReloadAfterVote = true;
            _activeMapListIndex = -1;
            // The room's gm property, when present, overrides the local game type so every client
            // loads the same mode.
            string gameTypeLoadName = CurrentGameType != null ? CurrentGameType.GameTypeLoadName : null;
            if (MultiplayerNetwork.room != null && MultiplayerNetwork.room.CustomProperties != null
                && MultiplayerNetwork.room.CustomProperties.ContainsKey("gm"))
                gameTypeLoadName = MultiplayerNetwork.room.CustomProperties["gm"]?.ToString() ?? gameTypeLoadName;

            // Match and team-score state is reset before the UI and room properties change, so the
            // loading map starts from a clean round.
            PrepareMatchRestartState();
            ResetTeamScoresAndHud();

            _mapVoteUiStarted = false;

            // Сбрасываем флаг конца матча UI перед загрузкой новой карты
            InGameUI.instance?.ResetMatchEndFlow(true);
            if (InGameUI.instance?.endGameResultsPanel != null)
                InGameUI.instance.endGameResultsPanel.ResetForNewMatch();

            // Only the master client writes the shared room properties. Other clients only load
            // locally.
            if (MultiplayerNetwork.isMasterClient && MultiplayerNetwork.room != null)
            {
                var mapProps = new ExitGames.Client.Photon.Hashtable
                {
                    ["map"] = resolvedMapName,
                    ["mapIndex"] = mapIndex,
                    ["mid"] = mapIndex,
                    ["teamredscore"] = 0,
                    ["teambluescore"] = 0
                };

                if (!string.IsNullOrEmpty(gameTypeLoadName))
                {
                    mapProps["gm"] = gameTypeLoadName;
                }

                // Сбрасываем StartTime при загрузке новой карты
                mapProps["StartTime"] = 0;

                MultiplayerNetwork.room.SetCustomProperties(mapProps);
            }

            // Map and game type are set first; the loading visuals and screen follow only if
            // CurrentMap resolved to a map.
            SetMapAndGameType(resolvedMapName, gameTypeLoadName);

            if (CurrentMap != null)
                ApplyLoadingScreenMapVisuals(CurrentMap);

            if (CurrentMap != null)
            {
                ShowLoadingScreen(resolvedMapName, CurrentMap.BackgroundImage, CurrentMap.SceneImage);
            }
        }

        [NetworkRpc]
        public void LoadNextMap(string MapToLoad)
        {
            // This RPC only logs and does not change the scene.
            Debug.Log("[Flyby] LoadNextMap вызван, но переход на сцену отключён.");
        }

        /// <summary>
        /// Advances through ServerRotation and wraps to 0 after the last entry. For example, with 3
        /// entries at index 2 the next is index 0. With one entry it always returns index 0.
        /// </summary>
        private string GetNextMapFromRotation()
        {
            if (ServerRotation.Length > 1 && ServerRotationIndex != ServerRotation.Length - 1)
            {
                ServerRotationIndex++;
            }
            else
            {
                ServerRotationIndex = 0;
            }

            return ServerRotation[ServerRotationIndex];
        }
        
        [NetworkRpc]
        public void RPC_ApplyAdminSkin(string team, int userId, int modelIndex)
        {
            // The skin is applied only if a spawned player with that user id is found. Otherwise
            // the RPC is dropped.
            GameObject player = FindSpawnedPlayerByUserId(userId);
            if (player != null)
                ApplyAdminSkinIfNeeded(player, team, userId, modelIndex);
        }

        /// <summary>
        /// Ids of zero or below return null. The scene's NetworkViews with PlayerStats are searched
        /// first, then the player list's TagObjects. The userId property is parsed from its string
        /// form, so numeric and text values both match.
        /// </summary>
        private static GameObject FindSpawnedPlayerByUserId(int userId)
        {
            if (userId <= 0)
                return null;

            foreach (NetworkView view in UnityEngine.Object.FindObjectsByType<NetworkView>(FindObjectsSortMode.None))
            {
                if (view.gameObject.GetComponent<PlayerStats>() == null)
                    continue;
                if (view.owner == null)
                    continue;
                object uidObj = view.owner.CustomProperties?["userId"];
                if (uidObj != null && int.TryParse(uidObj.ToString(), out int pid) && pid == userId)
                    return view.gameObject;
            }

            foreach (MultiplayerPlayer p in MultiplayerNetwork.playerList)
            {
                GameObject go = p?.TagObject as GameObject;
                if (go == null || go.GetComponent<PlayerStats>() == null)
                    continue;
                object uidObj = p.CustomProperties?["userId"];
                if (uidObj != null && int.TryParse(uidObj.ToString(), out int pid) && pid == userId)
                    return go;
            }

            return null;
        }

        [NetworkRpc]
        public void AddKillFeedEntry(string attacker, string source, string victim)
        {
            // DEPRECATED: Не используется - RPC_ShowKillfeedEntry в PlayerStats.cs отправляется всем клиентам напрямую
            Debug.LogWarning("[DEPRECATED] AddKillFeedEntry больше не используется! Используйте RPC_ShowKillfeedEntry в PlayerStats.cs");
        }

        [NetworkRpc]
        public void AddChatMessage(string message, MultiplayerPlayer sender)
        {
            if (string.IsNullOrEmpty(message) || InGameUI.instance == null)
            {
                return;
            }

            // A null sender is shown as Unknown with team none.
            string senderName = sender != null ? sender.NickName : "Unknown";
            string senderTeam = "none";

            if (sender != null)
            {
                MultiplayerTeams.Team team = sender.GetTeam();
                if (team == MultiplayerTeams.Team.red)
                    senderTeam = "red";
                else if (team == MultiplayerTeams.Team.blue)
                    senderTeam = "blue";
            }

            InGameUI.instance.AddChatMessage(message, senderName, senderTeam, sender);
        }

        [NetworkRpc]
        public void AddTeamChatMessageToTeam(string message, int senderId)
        {
            // Every client receives this RPC, but the message is shown only where the local
            // player's team equals the sender's. An unknown sender id drops it.
            MultiplayerPlayer actualSender = MultiplayerPlayer.Find(senderId);
            if (actualSender == null)
                return;

            MultiplayerTeams.Team senderTeam = actualSender.GetTeam();
            if (MultiplayerNetwork.player == null || MultiplayerNetwork.player.GetTeam() != senderTeam)
                return;

            string senderTeamString = "none";
            if (senderTeam == MultiplayerTeams.Team.red)
                senderTeamString = "red";
            else if (senderTeam == MultiplayerTeams.Team.blue)
                senderTeamString = "blue";

            if (InGameUI.instance != null)
                InGameUI.instance.AddTeamChatMessage(message, actualSender.NickName, senderTeamString, actualSender);
        }

        [NetworkRpc]
        public void RPC_AllySeesEnemy(int enemyID, int spotterID, Vector3 enemyPosition, NetworkMessageInfo info)
        {
            // Spoof: только реальный отправитель RPC или мастер-клиент
            if (info.sender == null || (info.sender.ID != spotterID && !info.sender.IsMasterClient))
                return;

            RadarManager radar = UnityEngine.Object.FindFirstObjectByType<RadarManager>();
            radar?.OnAllySpottedEnemy(enemyID, spotterID, enemyPosition);
        }

        [NetworkRpc]
        public void RPC_TeamRadarPing(Vector3 position, Vector3 normal, NetworkMessageInfo info)
        {
            MultiplayerPlayer sender = info.sender;
            // The ping is shown only to teammates of a live, active sender whose PlayerStats
            // reports alive with health above zero. Pings with a NaN or infinite coordinate are
            // dropped.
            if (sender == null || sender.IsInactive || sender.GetTeam() == MultiplayerTeams.Team.none)
                return;
            if (MultiplayerNetwork.player == null || MultiplayerNetwork.player.GetTeam() != sender.GetTeam())
                return;

            GameObject senderPlayer = sender.TagObject as GameObject;
            if (senderPlayer == null || !senderPlayer.activeInHierarchy)
                return;

            PlayerStats senderStats = senderPlayer.GetComponent<PlayerStats>()
                ?? senderPlayer.GetComponentInChildren<PlayerStats>();

            if (senderStats == null || !senderStats.isAlive || senderStats.PlayerHealth <= 0)
                return;

            if (float.IsNaN(position.x) || float.IsInfinity(position.x) ||
                float.IsNaN(position.y) || float.IsInfinity(position.y) ||
                float.IsNaN(position.z) || float.IsInfinity(position.z))
                return;

            RadarManager radar = UnityEngine.Object.FindFirstObjectByType<RadarManager>();
            radar?.ReceiveTeamPing(sender.ID, sender.GetTeam(), position, normal);
        }

        [NetworkRpc]
        public void RPC_AllySeesBomb()
        {
            RadarManager radar = UnityEngine.Object.FindFirstObjectByType<RadarManager>();
            radar?.OnAllySpottedBomb();
        }

        [NetworkRpc]
        public void RPC_BM_RequestPlantBomb(Vector3 pos, int playerId)
        {
            // Each bomb request RPC forwards to the BombManager found in the scene, and is dropped
            // when none exists.
            BombManager bm = UnityEngine.Object.FindAnyObjectByType<BombManager>();
            if (bm != null)
                bm.MasterHandlePlantRequest(pos, playerId, null, float.NaN);
        }

        [NetworkRpc]
        public void RPC_BM_RequestDefuseBomb(int playerId, Vector3 playerPos)
        {
            BombManager bm = UnityEngine.Object.FindAnyObjectByType<BombManager>();
            if (bm != null)
                bm.MasterHandleDefuseRequest(playerId, playerPos, null);
        }

        [NetworkRpc]
        public void RPC_BM_RequestPickupDroppedBomb(int playerId)
        {
            BombManager bm = UnityEngine.Object.FindAnyObjectByType<BombManager>();
            if (bm != null)
                bm.MasterHandlePickupRequest(playerId, null);
        }

        [NetworkRpc]
        public void RPC_BM_RequestServerLoadout(int playerId)
        {
            BombManager bm = UnityEngine.Object.FindAnyObjectByType<BombManager>();
            if (bm != null)
                bm.MasterHandleLoadoutRequest(playerId);
        }

        [NetworkRpc]
        public void RPC_BM_ApplyServerLoadout(int playerId, int knifeId, int pistolId)
        {
            BombManager bm = UnityEngine.Object.FindAnyObjectByType<BombManager>();
            if (bm != null)
                bm.ClientApplyServerLoadout(playerId, knifeId, pistolId);
        }

        [NetworkRpc]
        public void RPC_DevBroadcastChat(string richText, bool asSystem, NetworkMessageInfo info)
        {
            // Shown only from a sender with the admin level that the developer menu's room chat needs (5).
            if (InGameUI.instance == null || string.IsNullOrEmpty(richText) || DevModAccess.GetPlayerAdminLevel(info.sender) < 5)
                return;
            // System messages go to the system chat line. Others use the dev room chat with no
            // sender.
            if (asSystem)
            {
                InGameUI.instance.AddSystemChatMessage(richText);
                return;
            }

            InGameUI.instance.AddDevModRoomChatMessage(richText, null);
        }

        public void AddGameMessage(string message)
        {
            // Every game message is logged, and it is shown in chat only when the in-game UI
            // exists.
            UnityEngine.Debug.Log($"[GAME MESSAGE] 📢 {message}");
            if (InGameUI.instance != null)
            {
                InGameUI.instance.AddSystemChatMessage(message);
            }
        }

        IEnumerator StartWarmup()
        {
            yield break;
        }

        /// <summary>
        /// Spawns only the local player, and only in bomb modes (BM, BMNO, BombMode) or Stalker
        /// (SG, or Stalker in any case). Other modes return without spawning.
        /// </summary>
        public void RespawnAllPlayers()
        {
            string gameType = CurrentGameType != null ? CurrentGameType.GameTypeLoadName : "";
            bool isBombMode = gameType == "BM" || gameType == "BMNO" || gameType == "BombMode";
            bool isStalker = gameType == "SG" || string.Equals(gameType, "Stalker", StringComparison.OrdinalIgnoreCase);
            if (!isBombMode && !isStalker)
                return;

            // A mid-round bomb join is turned into spectating instead of a spawn.
            if (isBombMode && BombManager.ShouldDeferMidRoundSpawn())
            {
                BombManager.EnterMidRoundJoinSpectator();
                return;
            }

            // Team fallback order: the network team, then the assigned team in lower case. Stalker
            // replaces it with its own spawn team, and other modes with no team spawn as red.
            string team = TeamToSpawnKey(MultiplayerNetwork.player.GetTeam());
            if (team == "none" && !string.IsNullOrEmpty(MultiplayerNetwork.assignedTeam))
                team = MultiplayerNetwork.assignedTeam.ToLowerInvariant();
            if (isStalker)
            {
                StalkerManager.TryAssignLocalSpawnTeam();
                team = StalkerManager.GetLocalSpawnTeamKey();
            }
            else if (team == "none")
                team = "red";

            SpawnPlayer(team);
            if (!isBombMode)
                return;

            if (CurrentGameType.GameTypeLoadName == "BM" || CurrentGameType.GameTypeLoadName == "BMNO" || CurrentGameType.GameTypeLoadName == "BombMode")
            {
                BombManager bm = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                if (bm != null)
                {
                    // After spawning, the carrier state is refreshed when the phase is active,
                    // when the phase gives the bomb to all terrorists, or when the phase is empty
                    // during warmup. In any other phase all carriers are cleared.
                    string phase = bm.ServerPhase ?? "";
                    if (string.Equals(phase, "active", StringComparison.OrdinalIgnoreCase))
                    {
                        bm.RefreshLocalBombCarrierStateAfterSpawn();
                        return;
                    }

                    if (BombManager.PhaseGrantsBombToAllTerrorists(phase) ||
                        (string.IsNullOrEmpty(phase) && IsWarmup))
                    {
                        bm.RefreshLocalBombCarrierStateAfterSpawn();
                        return;
                    }

                    bm.ClearAllBombCarriers();
                }
            }
        }
        
        /// <summary>
        /// Uses scaled time, so a paused game delays the round. Only the BM type starts a new
        /// round.
        /// </summary>
        IEnumerator StartNewRoundDelayed(float delay)
        {
            yield return new WaitForSeconds(delay);

            if (CurrentGameType.GameTypeLoadName == "BM")
            {
                BombManager bomb = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                if (bomb != null)
                {
                    bomb.StartNewRound();
                }
            }
        }

        public override void OnMasterClientSwitched(MultiplayerPlayer newMasterClient)
        {
            base.OnMasterClientSwitched(newMasterClient);

            // Every client tells its bot controllers about the switch. The remaining steps run
            // only on the new master.
            foreach (ClientBotController botController in UnityEngine.Object.FindObjectsByType<ClientBotController>(FindObjectsSortMode.None))
            {
                if (botController != null)
                    botController.OnMasterClientChanged();
            }

            if (!MultiplayerNetwork.isMasterClient)
                return;

            BotNavSync.SyncBotSettingsFromRoomProps();
            // Humans-only rooms and rooms with bots disabled have their bots removed. Otherwise,
            // if bots are enabled, the new master adopts them, and in bomb mode the bomb bot state
            // is handed over too.
            if (BotNavSync.IsPublicHumansOnlyRoom() || BotNavSync.RoomHasBotsExplicitlyDisabled())
            {
                BotNavSync.CleanupBots();
                return;
            }

            if (!BotNavSync.IsBotsEnabledInRoom())
                return;

            BotNavSync.AdoptBotsOnMasterSwitch();

            if (IsBombGameMode())
                BombBotSync.OnMasterClientSwitched();
        }

        public override void OnLeftRoom()
        {
            // The bomb phase sequence, bots, pending join messages and loadout memory are cleared
            // first, so nothing from the old room carries into the next one.
            _lastBmPhaseSeq = -1;
            _bmPhaseSequenceRoom = "";
            BotNavSync.CleanupBots();
            ClearPendingJoinServerMessages();
            BombManager bm = BombManager.Instance;
            if (bm != null)
                bm.ClearMatchLoadoutMemory();
            base.OnLeftRoom();
            UnloadAdditiveGameplayScenes();
            
            string activeSceneBeforeCancel = SceneManager.GetActiveScene().name;
            // The map load is not cancelled during a migration, a leave to the loading scene, or a
            // join transition, because those paths load a scene themselves.
            if (IsRoomMigrating())
            {
                Debug.Log($"[fix_room] OnLeftRoom: migrate in progress, skip CancelMapSceneLoad scene={activeSceneBeforeCancel}");
                return;
            }
            if (_leaveToLoadingInProgress)
            {
                Debug.Log($"[fix_room] OnLeftRoom: leave-to-Loading in progress, skip CancelMapSceneLoad scene={activeSceneBeforeCancel}");
                return;
            }
            if (_pendingRoomJoinTransition)
            {
                Debug.Log($"[fix_room] OnLeftRoom: room join transition, skip CancelMapSceneLoad scene={activeSceneBeforeCancel}");
                // If the leave notice arrives while outside a room, the matchmaking join is
                // retried when one is pending and no leave is in flight. Otherwise a pending
                // server join by name is retried.
                if (!MultiplayerNetwork.inRoom)
                {
                    // MM: gn_left_room пришёл до того, как join-корутина успела запустить выход.
                    if (!_matchJoinLeaveInFlight && !string.IsNullOrEmpty(_pendingMatchJoinRoomName))
                        StartCoroutine(RetryPendingMatchJoinCoroutine());
                    else if (!string.IsNullOrEmpty(_requestedRoomName))
                        StartCoroutine(RetryPendingServerJoinCoroutine());
                }

                return;
            }

            Debug.Log($"[fix_room] OnLeftRoom: activeScene={activeSceneBeforeCancel}");
            CancelMapSceneLoad(true);
        }

        /// <summary>
        /// The message is read from index 1 of the code and message array. Failures outside a join
        /// transition are ignored.
        /// </summary>
        public override void OnJoinRoomFailed(object[] codeAndMsg)
        {
            string msg = codeAndMsg != null && codeAndMsg.Length > 1 ? codeAndMsg[1]?.ToString() : "";
            // Сервер сказал «Already in room» — ждём выхода и повтор.
            if (_pendingRoomJoinTransition && msg != null && msg.IndexOf("Already in room", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Debug.LogWarning("[GameManager] MM join: Already in room — ждём gn_left_room и повтор");
                return;
            }
            if (_pendingRoomJoinTransition)
            {
                // Any other failure during a transition drops the pending matchmaking target,
                // cancels the attempt and shows the server message.
                _pendingMatchJoinRoomName = null;
                _pendingMatchJoinRoomProps = null;
                CancelRoomJoinAttempt();
                if (!string.IsNullOrEmpty(msg))
                    Menu.ShowOperationError("Сервер", msg);
            }
        }

        public override void OnCreateRoomFailed(object[] codeAndMsg)
        {
            string msg = codeAndMsg != null && codeAndMsg.Length > 1 ? codeAndMsg[1]?.ToString() : "";
            // A create failure that arrives after the client is already in a room is ignored.
            if (MultiplayerNetwork.inRoom)
            {
                Debug.LogWarning($"[GameManager] CreateRoomFailed ignored — already in [{MultiplayerNetwork.room?.Name}]: {msg}");
                return;
            }

            string pendingRoom = !string.IsNullOrEmpty(_pendingMatchJoinRoomName)
                ? _pendingMatchJoinRoomName
                : _requestedRoomName;

            // When the message contains exists, the room is joined by name instead: the
            // matchmaking target is used if set, else _requestedRoomName. This is skipped while a
            // map scene load is in progress.
            if (!string.IsNullOrEmpty(msg) && msg.IndexOf("exists", StringComparison.OrdinalIgnoreCase) >= 0
                && !string.IsNullOrEmpty(pendingRoom))
            {
                if (IsMapSceneLoadInProgress())
                {
                    Debug.LogWarning($"[GameManager] CreateRoomFailed 'exists' during map load ignored — [{pendingRoom}]");
                    return;
                }

                Debug.Log($"[GameManager] Room exists — JoinRoom [{pendingRoom}]");
                MultiplayerNetwork.JoinRoom(pendingRoom);
                return;
            }

            // Во время загрузки карты ошибка создания не должна отменять корутину
            if (_controlledMapLoadActive || mapSceneLoadCoroutine != null)
            {
                Debug.LogWarning($"[GameManager] CreateRoomFailed during map load ignored: {msg}");
                return;
            }
            
            // Переход в комнату не удался — обнуляем статус и отменяем загрузку карты
            if (_pendingRoomJoinTransition)
            {
                EndRoomJoinTransition();
                _pendingMatchJoinRoomName = null;
                _pendingMatchJoinRoomProps = null;
                _requestedRoomName = null;
                CancelMapSceneLoad(true);
            }
        }
    }
}
