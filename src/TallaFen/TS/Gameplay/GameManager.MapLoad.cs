/*
 * Moves the client into a Photon room's map. On joining a room it picks the room's map, then
 * either re-initialises the map scene that is already active or shows the loading screen and
 * starts a scene load. A running load is tracked by mapSceneLoadCoroutine, activeMapSceneLoadName
 * and the counter mapSceneLoadSequence. Each new load or cancel increments the counter, so an
 * older coroutine whose captured number no longer matches stops at its next check.
 * CompleteMapLoadAfterSceneReady finishes a load once the scene is ready, and CancelMapSceneLoad
 * resets the same state and unloads the additive UI and controls scenes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using TallaFen.TS.Items;
using Random = UnityEngine.Random;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : MultiplayerBehaviour
    {

        /// <summary>
        /// Photon join callback. It resolves the room's map and game mode, then hands off to the
        /// rejoin path, ShowLoadingScreen or a warmup fallback.
        /// </summary>
        public override void OnJoinedRoom()
        {
            base.OnJoinedRoom();

            string joinedRoomForLoad = MultiplayerNetwork.room?.Name;
            // A repeated join callback while a load is running must not reset the session or
            // restart the load. If a map is already loading and the names match, it returns early.
            // With CurrentMap null the right-hand side falls back to activeMapSceneLoadName, so
            // the names always match. The room must also match, or CurrentRoomId must still be
            // empty, in which case it adopts the joined room's name.
            if (!string.IsNullOrEmpty(joinedRoomForLoad) && mapSceneLoadCoroutine != null
                && !string.IsNullOrEmpty(activeMapSceneLoadName))
            {
                if (string.Equals(activeMapSceneLoadName, CurrentMap?.MapName ?? activeMapSceneLoadName, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(CurrentRoomId) || string.Equals(CurrentRoomId, joinedRoomForLoad, StringComparison.OrdinalIgnoreCase)))
                {
                    Debug.LogWarning("[fix_room] OnJoinedRoom: пропуск — карта " + activeMapSceneLoadName + " уже грузится");
                    if (string.IsNullOrEmpty(CurrentRoomId))
                        CurrentRoomId = joinedRoomForLoad;
                    return;
                }
            }

            // The pending match-join data has served its purpose once the join has landed, so it
            // is dropped before the session is reset.
            _pendingMatchJoinRoomName = null;
            _pendingMatchJoinRoomProps = null;
            EnsureTdmBotRoomPropertiesOnJoin();
            BotNavSync.SyncBotSettingsFromRoomProps();

            // A failing reset is only logged, so the rest of the join handling still runs.
            try
            {
                ResetPlaySessionState(false);
            }
            catch (Exception resetEx)
            {
                Debug.LogWarning("[fix_room] ResetPlaySessionState: " + resetEx.Message);
            }

            CurrentRoomId = MultiplayerNetwork.room.Name;
            _requestedRoomName = null;

            Debug.Log(string.Format(
                "[fix_room] OnJoinedRoom: room={0} map={1} activeScene={2} ingameUI={3} controlsLoaded={4}",
                CurrentRoomId,
                CurrentMap?.MapName ?? "NULL",
                SceneManager.GetActiveScene().name,
                InGameUISceneBridge.IsSceneLoaded("InGameUICanvas"),
                ControlsSceneUIBridge.IsAnyControlsSceneLoaded()));

            NotifySocialServerPhotonRoomJoin();

            var roomProps = MultiplayerNetwork.room?.CustomProperties;
            var gmCode = roomProps != null && roomProps.ContainsKey("gm") ? roomProps["gm"]?.ToString() : null;
            MapSettings resolvedMap = null;
            // Map priority is: a pending MapList index set before joining, then the room
            // properties, then the current map. For example, PendingRoomMapListIndex = 2 with a
            // valid entry selects MapList[2] whatever the room properties say.
            if (PendingRoomMapListIndex >= 0 && TryGetMapByListIndex(PendingRoomMapListIndex, out var pendingMap))
            {
                resolvedMap = pendingMap;
                Debug.Log("[OnJoinedRoom] pending MapList[" + PendingRoomMapListIndex + "] → " + pendingMap.MapName);
            }
            else if (!TryResolveMapSettingsFromRoomProps(roomProps, out resolvedMap))
            {
                resolvedMap = CurrentMap;
            }

            // The pending index is cleared on every path, so it cannot carry over into the next
            // join.
            ClearPendingRoomMap();

            if (resolvedMap != null)
                CurrentMap = resolvedMap;

            if (!string.IsNullOrEmpty(gmCode))
                ApplyGameTypeFromCode(gmCode);

            // Marks game-type initialisation as not yet done for this room before the transition
            // begins.
            _gameTypeInitApplied = false;
            BeginRoomJoinTransition();
            EnsureMapLoadingMusicPlaying();

            if (CurrentMap != null)
            {
                var mapName = CurrentMap.MapName;
                ApplyLoadingScreenMapVisuals(CurrentMap);

                // The scene is already the active scene, so it is not reloaded. The loading UI is
                // shown and RejoinExistingMapSession re-initialises the mode in place.
                if (IsMapSceneAlreadyActive(mapName))
                {
                    Debug.Log("[OnJoinedRoom] Карта " + mapName + " уже загружена — повторная инициализация режима");
                    SetLoadingScreenActive(true, CurrentMap);
                    if (MapNameText != null) MapNameText.text = mapName;
                    if (BackgroundImage != null && CurrentMap.BackgroundImage != null)
                        BackgroundImage.sprite = CurrentMap.BackgroundImage;
                    if (SceneImage != null && CurrentMap.SceneImage != null)
                        SceneImage.sprite = CurrentMap.SceneImage;
                    StartCoroutine(RejoinExistingMapSession(mapName));
                    return;
                }

                // ShowLoadingScreen makes the final choice between the rejoin path, reusing a load
                // already in progress, or a fresh load.
                ShowLoadingScreen(mapName, CurrentMap.BackgroundImage, CurrentMap.SceneImage);
            }
            else
            {
                // No map could be resolved, so warmup starts after half a second instead of
                // loading a scene.
                Debug.LogWarning("[OnJoinedRoom] CurrentMap is null after prop check! Starting warmup as fallback");
                StartCoroutine(StartWarmupWithDelay(0.5f));
            }

        }
        /// <summary>
        /// На случай комнат, созданных старой версией лобби (без bots/bot_count): мастер дополняет и перезаписывает свойства.
        /// </summary>
        private void EnsureTdmBotRoomPropertiesOnJoin()
        {
            // Only the master client writes room properties. Matchmaking rooms, public humans-only
            // rooms and modes that cannot have bots are skipped. Nothing is written unless bot
            // creation is enabled locally or the master has a bot-create intent.
            if (!MultiplayerNetwork.isMasterClient || MultiplayerNetwork.room?.CustomProperties == null)
                return;
            if (InGameUI.IsMatchmakingRoom())
                return;
            if (BotNavSync.IsPublicHumansOnlyRoom())
                return;
            var roomProps = MultiplayerNetwork.room.CustomProperties;
            var gm = roomProps.ContainsKey("gm") ? roomProps["gm"]?.ToString() : null;
            if (!BotNavSync.IsBotCapableGameMode(gm))
                return;
            if (!TdmCreateBotsEnabled && !BotNavSync.MasterHasBotCreateIntent())
                return;
            // Rooms that already have bot properties with a positive count are left untouched.
            if (BotNavSync.RoomHasBotPropsConfigured() && BotNavSync.ReadBotCountFromProps(roomProps) > 0)
                return;

            // Example: TdmCreateBotCount 0 gives 3, 20 is clamped to 12, and 5 stays 5.
            int cnt = Mathf.Clamp(TdmCreateBotCount > 0 ? TdmCreateBotCount : 3, 1, 12);
            var add = new ExitGames.Client.Photon.Hashtable
            {
                { "bots", true },
                { "bot_count", cnt }
            };
            MultiplayerNetwork.room.SetCustomProperties(add);
            // Bot settings are re-read so the values just written take effect locally.
            BotNavSync.SyncBotSettingsFromRoomProps();
        }

        /// <summary>
        /// Master-only bot setup that runs after a map has loaded. It is skipped for matchmaking
        /// rooms and for rooms without bots enabled.
        /// </summary>
        public void EnsureBotsAfterMapLoad()
        {
            if (!MultiplayerNetwork.inRoom || !MultiplayerNetwork.isMasterClient)
                return;
            if (InGameUI.IsMatchmakingRoom())
                return;

            // Spawn points are refreshed first, so bots are placed using the newly loaded scene.
            RefreshMapSpawnPoints();
            EnsureTdmBotRoomPropertiesOnJoin();
            BotNavSync.SyncBotSettingsFromRoomProps();
            if (!BotNavSync.IsBotsEnabledInRoom())
                return;

            // During a known mid-round combat phase the existing bots are reconciled rather than
            // respawned.
            if (IsKnownBmMidRoundCombatPhase())
            {
                BotNavSync.ReconcileBotsMidRoundWithoutRespawn();
                return;
            }

            BotNavSync.EnsureBotsSpawned();
            // After the immediate spawn, a coroutine calls the retry with arguments 8 and 1.5.
            StartCoroutine(BotNavSync.RetryEnsureBots(8, 1.5f));
        }

        /// <summary>
        /// Warmup path used when a join leaves no map.
        /// </summary>
        private IEnumerator StartWarmupWithDelay(float delay)
        {
            yield return new WaitForSeconds(delay);

            StartCoroutine(StartWarmup());
        }

        public void PlayMapMusic(MapSettings map)
        {
            // Legacy no-op: looping MenuMusic must not restart on spawn / re-enter screens.
            // Map-load uses EnsureMapLoadingMusicPlaying + ReleaseMapLoadingMusicWhenIntroEnds.
        }

        /// <summary>
        /// The _leaveToLoadingInProgress flag is only read here. Calls made while it is set are
        /// logged and ignored.
        /// </summary>
        public void LeaveMatchAndGoToLoadingScene()
        {
            if (_leaveToLoadingInProgress)
            {
                Debug.LogWarning("[GameManager] LeaveMatchAndGoToLoadingScene уже выполняется; повторный запрос пропущен.");
                return;
            }
            Debug.Log("[GameManager] LeaveMatchAndGoToLoadingScene: запуск перехода в Loading.");
            StartCoroutine(LeaveMatchAndGoToLoadingSceneCoroutine());
        }

        public void CancelMapSceneLoad(bool stopLoadingMusic = true)
        {
            Debug.Log(string.Format(
                "[fix_room] CancelMapSceneLoad: inRoom={0} activeScene={1} ingame={2}",
                MultiplayerNetwork.inRoom,
                SceneManager.GetActiveScene().name,
                Ingame));
            // Bumping the sequence first also stops RejoinExistingMapSession, which is never
            // stored in mapSceneLoadCoroutine and can only be halted by the sequence check.
            mapSceneLoadSequence++;
            if (mapSceneLoadCoroutine != null)
            {
                StopCoroutine(mapSceneLoadCoroutine);
                mapSceneLoadCoroutine = null;
            }
            activeMapSceneLoadName = null;
            _controlledMapLoadActive = false;
            _gameTypeInitApplied = false;
            _gameTypeHolder = null;
            MapChanged = false;
            Ingame = false;
            // Clearing the room id also keeps CompleteMapLoadAfterSceneReady from trying to rejoin
            // it.
            CurrentRoomId = null;
            ResetAllGameTypeBehaviours();
            // Passing false keeps the loading music playing for a caller that starts another load
            // right away.
            if (stopLoadingMusic)
                StopMapLoadingMusic();
            mapLoadingComplete = false;
            UnloadAdditiveGameplayScenes();
        }

        private void UnloadAdditiveGameplayScenes()
        {
            InGameUISceneBridge.UnloadIfLoaded("InGameUICanvas");
            ControlsSceneUIBridge.UnloadIfLoaded("Controls", "Controls/Controls");
        }

        /// <summary>
        /// Скрывает HUD, радар, открытую карту и стоп-муз меню до входа в сцену карты/регистрации.
        /// </summary>
        public void PrepareMapLoadUiCleanup()
        {
            InGameUI.instance?.SetPlayerHudVisible(false);

            // The radar is looked up in the loaded scenes and may be absent. Full-map mode is
            // closed before both radar images are hidden.
            var radar = Object.FindFirstObjectByType<RadarManager>();
            if (radar != null)
            {
                radar.CloseFullMapMode();
                if (radar.RadarImage != null)
                    radar.RadarImage.gameObject.SetActive(false);
                if (radar.FullMapRawImage != null)
                    radar.FullMapRawImage.gameObject.SetActive(false);
            }

            UnloadAdditiveGameplayScenes();
            PlayerStatusManager.Instance?.StopMenuMusicForMatchEntry();
        }

        /// <summary>
        /// Телеметрия обхода: соцсервер узнаёт, что игрок переместился в комнату Photon (после входа в матч).
        /// </summary>
        private void NotifySocialServerPhotonRoomJoin()
        {
            if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.room == null)
                return;

            // The menu's testServer is preferred, with PlayerStatusManager's webSocketClient as
            // the fallback. With neither client present, nothing is sent.
            var udp = Menu.Instance != null ? Menu.Instance.testServer : null;
            if (udp == null && PlayerStatusManager.Instance != null)
                udp = PlayerStatusManager.Instance.webSocketClient;
            if (udp == null)
                return;

            string roomId = MultiplayerNetwork.room.Name;
            // Without a known user id the player id is sent as "0".
            string playerId = SessionManager.HasUserId ? SessionManager.ResolveUserId().ToString() : "0";
            // The match id falls back to the room name when the room has no match_id property.
            string matchId = MultiplayerNetwork.room.CustomProperties.ContainsKey("match_id")
                ? MultiplayerNetwork.room.CustomProperties["match_id"].ToString() : roomId;
            // The map index stays -1 when neither "mapIndex" nor "mid" exists. If a present value
            // does not parse, TryParse leaves 0.
            int mapListIndex = -1;
            if (MultiplayerNetwork.room.CustomProperties.ContainsKey("mapIndex"))
                int.TryParse(MultiplayerNetwork.room.CustomProperties["mapIndex"].ToString(), out mapListIndex);
            else if (MultiplayerNetwork.room.CustomProperties.ContainsKey("mid"))
                int.TryParse(MultiplayerNetwork.room.CustomProperties["mid"].ToString(), out mapListIndex);
            // The mode code comes from the room's "gm" property, then the current game type's load
            // name, then an empty string.
            string gmPhoton = MultiplayerNetwork.room.CustomProperties.ContainsKey("gm")
                ? MultiplayerNetwork.room.CustomProperties["gm"].ToString()
                : (CurrentGameType?.GameTypeLoadName ?? "");
            bool isCasual = InGameUI.IsCasualMatchmakingRoom();
            string placeholderPlayerName = null;

            udp.SendPhotonRoomJoin(roomId, matchId, playerId, mapListIndex, gmPhoton, isCasual);
        }

        /// <summary>
        /// Shows and resets the loading panel without starting any scene load. The map is
        /// re-resolved only when none is set or the given name differs from it.
        /// </summary>
        public void ShowJoinLoadingPanel(string mapName, Sprite backgroundSprite, Sprite sceneSprite, bool playLoadingMusic = false)
        {
            if (CurrentMap == null || (!string.IsNullOrEmpty(mapName) && !string.Equals(CurrentMap.MapName, mapName, StringComparison.OrdinalIgnoreCase)))
            {
                ResolveCurrentMapByName(mapName);
            }

            PrepareMapLoadUiCleanup();
            SetLoadingScreenActive(true, CurrentMap);
            EnsureGameplayAudioMutedDuringLoad();

            if (MapNameText != null)
                MapNameText.text = string.IsNullOrEmpty(mapName) ? (CurrentMap?.MapName ?? "") : mapName;

            if (BackgroundImage != null && backgroundSprite != null)
                BackgroundImage.sprite = backgroundSprite;
            if (SceneImage != null && sceneSprite != null)
                SceneImage.sprite = sceneSprite;

            ResetLoadingProgressState();
            if (playLoadingMusic)
                EnsureMapLoadingMusicPlaying();
        }
        public void ShowLoadingScreen(string mapName, Sprite backgroundSprite, Sprite sceneSprite)
        {
            // If no map in MapList matches, CurrentMap keeps its previous value.
            ResolveCurrentMapByName(mapName);
            _gameTypeInitApplied = false;
            if (CurrentMap != null)
            {
                ApplyLoadingScreenMapVisuals(CurrentMap);
            }

            int loadListIndex = -1;
            if (CurrentMap != null && TryResolveMapListIndex(CurrentMap, out var mapListIdx))
                loadListIndex = mapListIdx;

            // The rejoin path needs three things: the active scene already has this name, no
            // reload is forced after a vote, and the list index equals the one recorded when the
            // last load finished. For example, active scene "Port" with index 4 recorded and
            // CurrentMap at index 4 rejoins. An index of -1 falls through to a full load.
            bool sameRoundMap = IsMapSceneAlreadyActive(mapName) && !_forceMapSceneReloadAfterVote
                && loadListIndex >= 0 && loadListIndex == _activeMapListIndex;
            if (sameRoundMap)
            {
                Debug.Log(string.Format("[GameManager] ShowLoadingScreen: карта {0} (idx={1}) уже активна — rejoin init", mapName, loadListIndex));
                StartCoroutine(RejoinExistingMapSession(mapName));
                return;
            }

            if (_forceMapSceneReloadAfterVote && IsMapSceneAlreadyActive(mapName))
                Debug.Log("[GameManager] ShowLoadingScreen: принудительная перезагрузка карты " + mapName + " после голосования");

            // The same map is already loading, so only the loading UI is refreshed and the running
            // coroutine continues.
            if (mapSceneLoadCoroutine != null
                && !string.IsNullOrEmpty(activeMapSceneLoadName)
                && string.Equals(activeMapSceneLoadName, mapName, StringComparison.OrdinalIgnoreCase))
            {
                SetLoadingScreenActive(true, CurrentMap);
                if (MapNameText != null) MapNameText.text = mapName;
                if (BackgroundImage != null && backgroundSprite != null) BackgroundImage.sprite = backgroundSprite;
                if (SceneImage != null && sceneSprite != null) SceneImage.sprite = sceneSprite;
                Debug.Log("[GameManager] ShowLoadingScreen: карта " + mapName + " уже грузится — UI без перезапуска");
                return;
            }

            if (_controlledMapLoadActive && mapSceneLoadCoroutine != null
                && !string.IsNullOrEmpty(activeMapSceneLoadName)
                && string.Equals(activeMapSceneLoadName, mapName, StringComparison.OrdinalIgnoreCase))
            {
                SetLoadingScreenActive(true, CurrentMap);
                if (MapNameText != null) MapNameText.text = mapName;
                if (BackgroundImage != null) BackgroundImage.sprite = backgroundSprite;
                if (SceneImage != null) SceneImage.sprite = sceneSprite;
                Debug.Log("[GameManager] ShowLoadingScreen: карта " + mapName + " уже грузится, UI обновлён без перезапуска");
                return;
            }

            // An uncontrolled load of another map is abandoned before the new one starts.
            if (!_controlledMapLoadActive && mapSceneLoadCoroutine != null)
            {
                StopCoroutine(mapSceneLoadCoroutine);
                mapSceneLoadCoroutine = null;
                activeMapSceneLoadName = null;
            }

            SetLoadingScreenActive(true, CurrentMap);
            if (MapNameText != null) MapNameText.text = mapName;
            if (CurrentMap != null)
            {
                ApplyLoadingScreenMapVisuals(CurrentMap);
            }
            else
            {
                if (BackgroundImage != null) BackgroundImage.sprite = backgroundSprite;
                if (SceneImage != null) SceneImage.sprite = sceneSprite;
            }
            // While the loading music plays this muting step is skipped. Otherwise every playing
            // source that is not protected is muted and recorded for UnmuteAll.
            if (!isPlayingMapLoadingMusic)
                MuteAllExceptGlobal();

            // The incremented sequence is captured, so LoadSceneAsync and its continuations can
            // tell whether a newer load has superseded them.
            activeMapSceneLoadName = mapName;
            mapSceneLoadSequence++;
            int loadSeq = mapSceneLoadSequence;

            PrepareMapLoadUiCleanup();

            InGameUISceneBridge.ResetLoadedState();

            // This also stops a controlled load of a different map, which the earlier check
            // deliberately left running.
            if (mapSceneLoadCoroutine != null)
            {
                StopCoroutine(mapSceneLoadCoroutine);
                mapSceneLoadCoroutine = null;
            }
            Debug.Log(string.Format("[fix_room] ShowLoadingScreen: start map={0} seq={1}", mapName, loadSeq));
            mapSceneLoadCoroutine = StartCoroutine(LoadSceneAsync(mapName, loadSeq));
        }

        /// <summary>
        /// Compares against the active scene only, case-insensitively. An empty name is never
        /// treated as active.
        /// </summary>
        private static bool IsMapSceneAlreadyActive(string mapName)
        {
            if (string.IsNullOrEmpty(mapName))
                return false;

            var active = SceneManager.GetActiveScene();
            return active.IsValid() && active.isLoaded
                && string.Equals(active.name, mapName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-enters the already active map without loading its scene. It reloads the in-game UI
        /// canvas with a 15 s limit and waits up to 10 s for InGameUI.instance, then joins the
        /// normal completion path.
        /// </summary>
        private IEnumerator RejoinExistingMapSession(string mapName)
        {
            Menu.SyncMenuVisibilityToActiveSceneIfPresent();
            _controlledMapLoadActive = true;
            activeMapSceneLoadName = mapName;
            mapSceneLoadSequence++;
            int loadSeq = mapSceneLoadSequence;

            SetLoadingScreenActive(true, CurrentMap);
            ResetLoadingProgressState();
            MapChanged = true;

            InGameUISceneBridge.ResetLoadedState();
            yield return InGameUISceneBridge.EnsureInGameUISceneLoadedCoroutine("InGameUICanvas", 15f);

            float uiWait = 0f;
            while (InGameUI.instance == null && uiWait < 10f)
            {
                uiWait += Time.unscaledDeltaTime;
                // Progress is simulated from the elapsed wait. At 1.5 s it shows 1.5 / 3 × 0.85 =
                // 0.425, and it reaches the 1.0 clamp after about 3.5 s.
                UpdateLoadingProgressDisplay(Mathf.Clamp01(uiWait / 3f * 0.85f), 0.38f);
                yield return null;
            }

            // A cancel or a newer load during the waits ends this session here.
            if (loadSeq != mapSceneLoadSequence)
                yield break;

            yield return AnimateLoadingProgressTo(1f, 0.35f);
            yield return CompleteMapLoadAfterSceneReady(loadSeq);
        }

        /// <summary>
        /// Picks the first MapList entry whose name matches case-insensitively. An empty name, a
        /// missing list or no match leaves CurrentMap as it was.
        /// </summary>
        public void ResolveCurrentMapByName(string mapName)
        {
            if (string.IsNullOrEmpty(mapName) || MapList == null)
                return;

            foreach (var map in MapList)
            {
                if (map != null && string.Equals(map.MapName, mapName, StringComparison.OrdinalIgnoreCase))
                {
                    CurrentMap = map;
                    return;
                }
            }
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Removing itself from sceneLoaded means each subscription handles exactly one scene
            // load.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            StartCoroutine(HideLoadingScreenWithDelay());
        }

        private void MuteAllExceptGlobal()
        {
            // Only sources muted by this call are recorded, so UnmuteAll restores those and leaves
            // sources that were muted for other reasons alone.
            mutedSources.Clear();

            AudioSource[] allAudioSources = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);

            foreach (AudioSource source in allAudioSources)
            {
                if (IsProtectedLoadingAudioSource(source))
                    continue;

                if (source.enabled && source.gameObject.activeInHierarchy && source.isPlaying)
                {
                    source.mute = true;
                    mutedSources.Add(source);
                }
            }
        }

        private void UnmuteAll()
        {
            foreach (AudioSource source in mutedSources)
            {
                // Sources destroyed with an unloaded scene compare equal to null and are skipped.
                if (source != null)
                {
                    source.mute = false;
                }
            }
            mutedSources.Clear();
        }

        private IEnumerator HideLoadingScreenWithDelay()
        {
            Debug.Log("[Audio] HideLoadingScreen - Starting to handle audio...");

            // The join transition ends and audio is restored before the screen is hidden. The
            // coroutine then waits for ActivateUIWithDelay to finish.
            EndRoomJoinTransition();

            UnmuteAll();

            SetLoadingScreenActive(false, null);

            SyncTimerUiAfterLoadingScreen();
            yield return StartCoroutine(ActivateUIWithDelay());
        }

        /// <summary>
        /// Final stage shared by loads and rejoins. The sequence is rechecked after each long wait,
        /// so a cancelled or superseded load makes no further state changes.
        /// </summary>
        private IEnumerator CompleteMapLoadAfterSceneReady(int loadSeq)
        {
            string appliedSceneName = SceneManager.GetActiveScene().name;
            Debug.Log(string.Format(
                "[fix_room] CompleteMapLoadAfterSceneReady: seq={0} scene={1} inRoom={2} room={3}",
                loadSeq,
                appliedSceneName,
                MultiplayerNetwork.inRoom,
                CurrentRoomId));

            Menu.SyncMenuVisibilityToActiveSceneIfPresent();
            ControlsSceneUIBridge.Instance?.ResetControlsVisibilityGates();

            EnsureGameplayAudioMutedDuringLoad();

            yield return FlushLateJoinAfterSceneLoad();

            if (loadSeq != mapSceneLoadSequence)
                yield break;

            yield return WaitMapEntrySyncBeforeEnter(loadSeq);

            if (loadSeq != mapSceneLoadSequence)
                yield break;

            // The room was lost during loading. It rejoins by id and waits up to 10 s while
            // sending keep-alives. A failed rejoin is only logged and completion continues.
            if (!MultiplayerNetwork.inRoom && !string.IsNullOrEmpty(CurrentRoomId))
            {
                Debug.LogWarning("[fix_room] Потеряли комнату при загрузке — rejoin [" + CurrentRoomId + "]");
                MultiplayerNetwork.JoinRoom(CurrentRoomId);
                float rejoinWait = 0f;
                while (!MultiplayerNetwork.inRoom && rejoinWait < 10f)
                {
                    rejoinWait += Time.unscaledDeltaTime;
                    PlayerStatusManager.Instance?.SendGameKeepAliveIfNeeded();
                    yield return null;
                }
                if (MultiplayerNetwork.inRoom)
                    Debug.Log("[fix_room] Rejoin OK: [" + CurrentRoomId + "]");
                else
                    Debug.LogError("[fix_room] Rejoin failed: [" + CurrentRoomId + "]");
            }

            UpdateLoadingProgressDisplay(1f, 0.38f);

            UnmuteAll();
            SetLoadingScreenActive(false, null);
            mapSceneLoadCoroutine = null;
            activeMapSceneLoadName = null;
            _controlledMapLoadActive = false;
            // The vote flag is captured before it is cleared, because it later decides how the
            // spawn menu is presented and whether a game start is requested.
            bool afterMapVote = _loadingNextMap;
            _loadingNextMap = false;
            _forceMapSceneReloadAfterVote = false;

            // The recorded list index is what ShowLoadingScreen compares for its rejoin check. It
            // comes from CurrentMap, or otherwise from the room properties.
            int loadedListIdx;
            if (CurrentMap != null && TryResolveMapListIndex(CurrentMap, out loadedListIdx))
                _activeMapListIndex = loadedListIdx;
            else if (MultiplayerNetwork.room != null
                && TryResolveMapFromRoomProps(MultiplayerNetwork.room.CustomProperties, out int pcMi, out _))
                _activeMapListIndex = pcMi;

            // One frame passes before the pending mode states are applied and the game type is
            // initialised.
            yield return null;
            ApplyPendingBombModeStateIfAny();
            ApplyPendingStalkerModeStateIfAny();
            InitGameType();
            EnsureBotsAfterMapLoad();
            SyncTimerUiAfterLoadingScreen();
            FlushPendingKillfeedEntries();
            if (Inventory.instance != null)
                Inventory.instance.LoadEquippedSkinsFromServer();
            PresentTeamSpawnMenuAfterMapLoad(afterMapVote);
            ResetBombModeClientAfterMapLoad();
            if (afterMapVote)
            {
                RequestServerGameStart();
            }

            EndRoomJoinTransition();

            // The loading music is released last, after the loading flag is set.
            mapLoadingComplete = true;
            StartCoroutine(ReleaseMapLoadingMusicWhenIntroEnds());
        }

        /// <summary>
        /// Keeps the first loading-music source playing for at least 6 s of unscaled time, then
        /// until it stops on its own. For example, a 10 s track ends at 10 s. If the source is
        /// null, the music stops at once.
        /// </summary>
        private IEnumerator ReleaseMapLoadingMusicWhenIntroEnds()
        {
            const float minIntroShown = 6.0f;
            float elapsed = 0f;
            while (mapLoadingFirstSource != null && elapsed < minIntroShown)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            while (mapLoadingFirstSource != null && mapLoadingFirstSource.isPlaying)
                yield return null;

            StopMapLoadingMusic();
        }

    }
}
