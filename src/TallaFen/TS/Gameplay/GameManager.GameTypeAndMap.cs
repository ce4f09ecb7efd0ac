/*
 * Keeps the GameManager's game-type and map state in step with the room and the loaded scene. When
 * a scene loads, the main menu resets to the first game type and map, while any other scene except
 * Icon_Workshop sets up cameras, spawns and audio. After a map load, the late-join queue is
 * flushed and waited on before buffered join messages are replayed: the game-started message, the
 * score update, the equipped-weapons snapshot and the killfeed entries. Gameplay audio is muted
 * throughout, and mapSceneLoadSequence cancels waits that belong to an older load. Game-type
 * changes made through SetGameType, ApplyGameTypeFromCode or SetGameTypeByButtonName go through
 * NotifyCurrentGameTypeChanged, which refreshes the loading-panel texts and raises
 * CurrentGameTypeChanged.
 */
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using TallaFen.TS.Controls;
using System;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : MultiplayerBehaviour
    {
        #region Snapshots

        /// <summary>
        /// Each snapshot entry carries weaponId, haveSkin, skinId, viewId and playerId, and is
        /// applied to the matching remote player's third-person body. The whole call does nothing
        /// for a null or empty array, a missing weapon catalog, being outside a room, or a match
        /// that has ended. Entries that are not JSON objects, or that resolve to no live remote
        /// controller, are skipped one by one.
        /// </summary>
        public void ApplyEquippedWeaponsSnapshot(JArray weapons)
        {
            if (weapons == null || weapons.Count == 0 || AllGameWeapons == null)
                return;
            if (!MultiplayerNetwork.inRoom || MatchEnded || _serverGameOverHandled)
                return;

            // The static flag stays set for the whole batch, and the finally block clears it even
            // if an entry throws, so it is never left set after this method returns.
            PlayerThirdPersonController.SuppressDrawAnimation = true;
            try
            {
                foreach (JToken token in weapons)
                {
                    var o = token as JObject;
                    if (o == null) continue;

                    // Missing fields fall back to weaponId -1 (the entry is skipped), skinId -1,
                    // and viewId and playerId 0, which the resolver treats as not given.
                    int weaponId = o["weaponId"]?.Value<int>() ?? -1;
                    if (weaponId < 0) continue;
                    bool haveSkin = o["haveSkin"]?.Value<bool>() ?? false;
                    int skinId = o["skinId"]?.Value<int>() ?? -1;
                    int viewId = o["viewId"]?.Value<int>() ?? 0;
                    int playerId = o["playerId"]?.Value<int>() ?? 0;

                    PlayerThirdPersonController controller;
                    if (!TryResolveLiveThirdPersonController(viewId, playerId, out controller))
                        continue;

                    // Without an Inventory instance the skin is dropped and the weapon is applied
                    // unskinned, with skinId -1.
                    if (haveSkin && Inventory.instance == null)
                    {
                        haveSkin = false;
                        skinId = -1;
                    }

                    try
                    {
                        // Unity throws MissingReferenceException when a destroyed object is
                        // touched; swallowing it here means one body destroyed mid-batch does not
                        // stop the rest of the snapshot.
                        controller.SetThirdPersonWeapon(weaponId, haveSkin, skinId);
                    }
                    catch (MissingReferenceException)
                    {
                    }
                }
            }
            finally
            {
                PlayerThirdPersonController.SuppressDrawAnimation = false;
            }
        }

        /// <summary>
        /// The lookup tries the view id first, but only when it is positive. If that yields no live
        /// view and playerId is non-zero, it falls back to the controller under the player's
        /// TagObject and uses its ThirdPersonPhotonView. Example: viewId 0 and playerId 5 skip Find
        /// and go straight to player 5's tag object.
        /// </summary>
        static bool TryResolveLiveThirdPersonController(int viewId, int playerId, out PlayerThirdPersonController controller)
        {
            controller = null;
            NetworkView view = null;
            if (viewId > 0)
                view = NetworkView.Find(viewId);

            // A null view counts as not live, so a missing or non-positive viewId reaches this
            // fallback whenever playerId is set.
            if (!IsLivePhotonView(view) && playerId != 0)
            {
                view = null;
                var player = MultiplayerNetwork.FindPlayer(playerId);
                GameObject tag = GetLivePlayerTagObject(player);
                if (tag != null)
                {
                    var body = tag.GetComponentInChildren<PlayerThirdPersonController>(true);
                    if (body != null && body.gameObject != null)
                        view = body.ThirdPersonPhotonView;
                }
            }

            // Views owned by this client are rejected, so a snapshot never changes the local
            // player's own third-person body.
            if (!IsLivePhotonView(view) || view.isMine)
                return false;

            controller = view.GetComponent<PlayerThirdPersonController>();
            return controller != null && controller.gameObject != null;
        }

        /// <summary>
        /// Unity overloads equality so that a destroyed GameObject compares equal to null; the
        /// conditional turns such an object into a real null for callers.
        /// </summary>
        static GameObject GetLivePlayerTagObject(MultiplayerPlayer player)
        {
            if (player == null) return null;
            var tag = player.TagObject as GameObject;
            return tag != null ? tag : null;
        }

        /// <summary>
        /// Both the component and its GameObject are checked, so a view whose object has been
        /// destroyed counts as not live.
        /// </summary>
        static bool IsLivePhotonView(NetworkView view)
        {
            return view != null && view.gameObject != null;
        }
        #endregion

        #region System Methods
        /// <summary>
        /// A WeaponDropManager is added to this object only when none exists in the loaded scenes,
        /// which keeps a single instance.
        /// </summary>
        void EnsureWeaponDropManager()
        {
            if (UnityEngine.Object.FindAnyObjectByType<WeaponDropManager>() != null) return;
            gameObject.AddComponent<WeaponDropManager>();
        }

        void EnsureDevModMenu()
        {
            DevModMenu.EnsureOn(gameObject);
        }

        /// <summary>Обёртка для вызова из других сцен/префабов, где достаточно MonoBehaviour.</summary>
        public void EnsureWeaponDropManagerPublic()
        {
            EnsureWeaponDropManager();
        }

        /// <summary>
        /// Scene-load handler with two branches. MainMenu resets the selection, reconnects and
        /// rebuilds the UI. Any other scene except Icon_Workshop sets up the scene camera, spawn
        /// points and audio listeners, and may start game-type init and the late-join flush.
        /// </summary>
        void OnLevelWasFinishedLoading(Scene LoadedScene, LoadSceneMode SceneLoadMode)
        {
            if (LoadedScene.name == "MainMenu")
            {
                Menu.SyncMenuVisibilityToActiveSceneIfPresent();
                CancelMapSceneLoad(true);
                StopMapAmbient();
                MultiplayerNetwork.ConnectUsingSettings(MultiplayerNetwork.gameVersion);
                if (GameTypeList != null && GameTypeList.Length > 0)
                {
                    // Selects the first game type and, if it lists maps, the first of its
                    // available map indices.
                    SetGameType(GameTypeList[0]);
                    if (GameTypeList[0].availableMapIndices != null && GameTypeList[0].availableMapIndices.Length > 0)
                        SelectMapByIndex(GameTypeList[0].availableMapIndices[0]);
                }
                // Both calls pass index 0 into the limit arrays; this is not a limit value of
                // zero.
                SetTimeLimit(0);
                SetScoreLimit(0);
                InitializeUI();
            }

            if (LoadedScene.name != "MainMenu" && LoadedScene.name != "Icon_Workshop")
            {
                Menu.SyncMenuVisibilityToActiveSceneIfPresent();
                SceneCamera = GameObject.Find("SceneCamera");
                RefreshMapSpawnPoints();
                StartCoroutine(ReconcileAudioListenersNextFrame());
                // During a controlled map load, neither game-type init nor the late-join flush is
                // started here. MapChanged is still cleared, so a later scene load will not start
                // DeferredInitGameType for this change.
                if (!_controlledMapLoadActive)
                {
                    if (MapChanged && MultiplayerNetwork.inRoom)
                    {
                        StartCoroutine(DeferredInitGameType());
                        MapChanged = false;
                    }

                    if (MultiplayerNetwork.inRoom)
                        StartCoroutine(FlushLateJoinAfterSceneLoad());
                }
                else
                    MapChanged = false;
            }

            // Ensure map AudioSources exist
            foreach (var map in MapList)
            {
                // This runs after both branches for every scene, MainMenu included. Only maps
                // whose root object, found by MapName, exists in the loaded scenes get an
                // AudioSource ensured.
                var mapObj = GameObject.Find(map.MapName);
                if (mapObj != null)
                {
                    map.EnsureAudioSourceExists(mapObj);
                }
            }
        }

        /// <summary>
        /// Waits one frame, then opens the team spawn menu. It stops early if InGameUI has no
        /// instance or the room is competitive matchmaking.
        /// </summary>
        public IEnumerator ActivateUIWithDelay()
        {
            yield return null;

            if (global::TallaFen.TS.UI.InGameUI.instance == null)
                yield break;

            if (global::TallaFen.TS.UI.InGameUI.IsCompetitiveMatchmakingRoom())
            {
                Debug.Log($"[ActivateUIWithDelay] ❌ Competitive MM — спавн меню не активируем");
                yield break;
            }

            EnsureTeamSpawnMenuAfterMapLoad();
        }

        public IEnumerator DeferredInitGameType()
        {
            // The InGameUICanvas scene is loaded first, with a 15-second budget; the loop below
            // then waits for its InGameUI instance.
            yield return InGameUISceneBridge.EnsureInGameUISceneLoadedCoroutine("InGameUICanvas", 15f);

            // Wait for InGameUI.instance to be available
            float timeout = 0f;
            while (global::TallaFen.TS.UI.InGameUI.instance == null && timeout < 10f)
            {
                // Time.deltaTime is scaled, so while timeScale is 0 the 10-second timeout does not
                // advance and the loop ends only when the instance appears.
                timeout += Time.deltaTime;
                yield return null;
            }

            if (global::TallaFen.TS.UI.InGameUI.instance != null)
            {
                // Pending bomb and stalker mode states are applied before InitGameType runs.
                ApplyPendingBombModeStateIfAny();
                ApplyPendingStalkerModeStateIfAny();
                InitGameType();
            }
            else
            {
                Debug.LogError("[GameManager] InGameUI.instance failed to initialize after 10 seconds - cannot initialize game type!");
            }
        }
        /// <summary>
        /// Waits one frame after the scene load, then subscribes to the game server, initializes
        /// components and flushes the late-join queue. Buffered join messages and mode states are
        /// replayed only after that flush reports done. After the replay it syncs bot settings from
        /// room properties and, when the connection is ready, asks the server for existing objects.
        /// </summary>
        private IEnumerator FlushLateJoinAfterSceneLoad()
        {
            yield return null;
            SubscribeGameServer();
            InitializeGameComponents();
            MultiplayerHandler.FlushLateJoinQueue();
            // This wait has no timeout: the coroutine stays here for as long as IsLateJoinFlushed
            // is false.
            while (!MultiplayerHandler.IsLateJoinFlushed)
                yield return null;
            if (global::TallaFen.TS.Multiplayer.PlayerStatusManager.Instance != null)
                global::TallaFen.TS.Multiplayer.PlayerStatusManager.Instance.ResetGamePingAfterMapLoad();
            ApplyPendingJoinServerMessages();
            ApplyPendingBombModeStateIfAny();
            ApplyPendingStalkerModeStateIfAny();
            EnsureTdmBotRoomPropertiesOnJoin();
            BotNavSync.SyncBotSettingsFromRoomProps();

            // Only the master client with bots enabled in the room starts the bomb bot sync.
            if (MultiplayerNetwork.isMasterClient && BotNavSync.IsBotsEnabledInRoom())
                BombBotSync.OnJoinedRoomMaster();
            if (MultiplayerNetwork.inRoom && MultiplayerNetwork._server != null && MultiplayerNetwork._server.IsReadyToSend)
            {
                MultiplayerNetwork.SendToServer(new JObject { ["type"] = "gn_request_existing_objects" });
            }
            // Muting runs last, so AudioSources created during the flush and replay are muted too.
            EnsureGameplayAudioMutedDuringLoad();
        }

        /// <summary>
        /// Protected sources stay audible while loading. They are globalMapAudioSource,
        /// mapLoadingFirstSource, and any source on a GameObject whose name starts with
        /// "MapLoading" (ordinal, case-sensitive). Null also counts as protected, so the caller
        /// skips it.
        /// </summary>
        bool IsProtectedLoadingAudioSource(AudioSource src)
        {
            if (src == null)
                return true;

            bool isMapSettingsSource = false;
            bool isMapLoadingSource = mapLoadingFirstSource != null && src == mapLoadingFirstSource;
            bool isLoadingNamed = src.gameObject != null && src.gameObject.name.StartsWith("MapLoading", StringComparison.Ordinal);
            return src == globalMapAudioSource || isMapSettingsSource || isMapLoadingSource || isLoadingNamed;
        }

        void EnsureGameplayAudioMutedDuringLoad()
        {
            // FindObjectsByType leaves out inactive objects by default, so only sources active at
            // this moment are muted; later calls catch ones that appear afterwards.
            var list = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            foreach (var src in list)
            {
                if (IsProtectedLoadingAudioSource(src))
                    continue;
                // The Contains check keeps each source in mutedSources once, even though this runs
                // every 0.2 s during the sync wait.
                if (!mutedSources.Contains(src))
                    mutedSources.Add(src);
                src.mute = true;
            }
        }

        /// <summary>
        /// Waits up to MapEntrySyncDelay seconds of unscaled time, ending early once the late join
        /// is flushed and at least 0.15 s have passed. Example: with a delay of 3 and the flush
        /// done at 0.05 s, the loop exits at about 0.15 s. A non-positive delay returns at once
        /// without replaying pending messages.
        /// </summary>
        IEnumerator WaitMapEntrySyncBeforeEnter(int loadSeq)
        {
            if (MapEntrySyncDelay <= 0f)
                yield break;

            ResolveLoadingStatusText();
            if (LoadingStatusText != null)
                LoadingStatusText.text = GameLocalization.Translate("Синхронизация игроков...");
            if (ProgressBar != null)
                ProgressBar.value = 1f;
            // The bar and the smoothed display value are pinned to full while players sync.
            _loadingDisplayProgress = 1f;

            float maxWait = MapEntrySyncDelay;
            Debug.Log($"[GameManager] MapEntrySyncDelay: до {maxWait:F1}s (или раньше, когда sync готов)");
            EnsureGameplayAudioMutedDuringLoad();

            float waited = 0f;
            float muteRefreshTimer = 0f;
            while (waited < maxWait)
            {
                // A newer map load bumps mapSceneLoadSequence; this older wait then exits without
                // replaying anything.
                if (loadSeq != mapSceneLoadSequence)
                    yield break;

                if (MultiplayerHandler.IsLateJoinFlushed && waited >= 0.15f)
                    break;

                // Unscaled time keeps the wait advancing even while timeScale is 0.
                waited += Time.unscaledDeltaTime;
                muteRefreshTimer += Time.unscaledDeltaTime;
                // Re-muting every 0.2 s catches AudioSources that became active or were spawned
                // during the wait.
                if (muteRefreshTimer >= 0.2f)
                {
                    muteRefreshTimer = 0f;
                    EnsureGameplayAudioMutedDuringLoad();
                }
                PlayerStatusManager.Instance?.SendGameKeepAliveIfNeeded();
                yield return null;
            }

            // The last frame yielded inside the loop may have started a newer load, so the
            // sequence is checked again before replaying.
            if (loadSeq != mapSceneLoadSequence)
                yield break;

            ApplyPendingJoinServerMessages();
        }

        /// <summary>
        /// Drops all three buffered join messages without applying them.
        /// </summary>
        static void ClearPendingJoinServerMessages()
        {
            _pendingJoinGameStarted = null;
            _pendingJoinScoreUpdate = null;
            _pendingEquippedWeaponsSnapshot = null;
        }

        /// <summary>
        /// Replays buffered messages through the normal handler, with game_started before
        /// score_update, and ends by flushing pending killfeed entries. The weapon snapshot is
        /// applied only while in a room and before the match ends; otherwise it is discarded.
        /// </summary>
        void ApplyPendingJoinServerMessages()
        {
            if (_pendingJoinGameStarted != null)
            {
                JObject msg = _pendingJoinGameStarted;
                // The field is cleared before dispatch, so a re-entrant call from the handler
                // cannot replay the same message.
                _pendingJoinGameStarted = null;
                OnGameServerMessage("gn_game_started", msg);
            }

            if (_pendingJoinScoreUpdate != null)
            {
                JObject msg = _pendingJoinScoreUpdate;
                _pendingJoinScoreUpdate = null;
                OnGameServerMessage("gn_score_update", msg);
            }

            if (_pendingEquippedWeaponsSnapshot != null
                && MultiplayerNetwork.inRoom
                && !MatchEnded
                && !_serverGameOverHandled)
            {
                JArray weapons = _pendingEquippedWeaponsSnapshot;
                _pendingEquippedWeaponsSnapshot = null;
                ApplyEquippedWeaponsSnapshot(weapons);
            }
            else
            {
                // Whenever the snapshot is not applied it is still cleared, so a stale snapshot
                // never reaches a later match.
                _pendingEquippedWeaponsSnapshot = null;
            }

            FlushPendingKillfeedEntries();
        }
        #endregion

        #region Game Manager Methods

        /// <summary>
        /// true locks and hides the cursor; false frees it and shows it.
        /// </summary>
        public void SetCursorLock(bool Toggle)
        {
            if (!Toggle) // open
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            } 
            else // lock
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// Switches between the local player's camera and the scene camera, always setting them to
        /// opposite states, then reconciles audio listeners for the new camera setup.
        /// </summary>
        public void SetPlayerCameraActiveState(bool Toggle)
        {
            var playerGO = MultiplayerNetwork.player.TagObject as GameObject;
            if (playerGO != null)
            {
                var playerCam = playerGO.GetComponent<PlayerMovementController>().PlayerCamera;
                playerCam.gameObject.SetActive(Toggle);
            }

            if (SceneCamera != null)
            {
                SceneCamera.SetActive(!Toggle);
            }

            ReconcileAudioListeners();
        }

        /// <summary>
        /// Brings the match back to its defaults: game-type behaviours, UI flows, flags, stats and
        /// timers are reset, and controls are unfrozen. It also shows the scene camera, frees the
        /// cursor, stops map audio, clears the pending room map and cancels any map load.
        /// </summary>
        public void ClearMatchSettings()
        {
            EventManager.TriggerEvent("DisableGameType");
            ResetAllGameTypeBehaviours();
            _serverGameOverHandled = false;
            DevModMenu.ClearRuntimeEffects(true);
            UI.InGameUI.instance?.ResetSpawnTeamPickState();
            UI.InGameUI.instance?.ResetMatchEndFlow(true);
            // Немедленно закрыть панель результатов
            if (UI.InGameUI.instance?.endGameResultsPanel != null)
                UI.InGameUI.instance.endGameResultsPanel.ResetForNewMatch();
            CanSpawnVehicles = true; //Allow vehicle spawning by default
            InVehicle = false; // Not in vehicle by default
            AllowLoadout = true;
            Teambased = false;
            CanSpawn = false;
            HasTeam = false;
            IsAlive = false;
            MatchActive = false;
            IsWarmup = false;
            CurrentTeam = MultiplayerTeams.Team.none;
            ResetPlayerStats();
            GameName = "";
            GameTimeLimit = 0;
            GameTimeLeft = 0;
            _pendingTimerUiAfterLoad = -1;
            // CurrentGameType is assigned directly here, unlike in SetGameType, so no change
            // notification is raised and CurrentMap keeps its value.
            if (GameTypeList != null && GameTypeList.Length > 0 && GameTypeList[0] != null)
                CurrentGameType = GameTypeList[0];

            PlayerInputManager pim = PlayerInputManager.instance;
            if (pim != null)
            {
                pim.FreezePlayerControls = false;
                pim.FreezeMovementOnly = false;
            }

            if (SceneCamera != null) { SceneCamera.SetActive(true); }

            SetCursorLock(false);
            ReconcileAudioListeners();
            if (globalMapAudioSource != null) { globalMapAudioSource.Stop(); }

            ClearPendingRoomMap();
            CancelMapSceneLoad(true);
        }

        /// <summary>
        /// Stores the flag and rebuilds the map list only when a game type is selected.
        /// </summary>
        public void SetCasualMatchmakingMapPickMode(bool disabled)
        {
            CasualMatchmakingMapPickDisabled = disabled;
            if (CurrentGameType != null)
                UpdateMapsScrollView();
        }

        public void SetGameType(GameType gameType)
        {
            CurrentGameType = gameType;
            // The notification runs before CurrentMap is cleared, so listeners and the
            // loading-panel texts still see the previous map.
            NotifyCurrentGameTypeChanged();
            CurrentMap = null; // сброс — нужно выбрать карту под новый режим
        }

        /// <summary>
        /// По коду из комнаты (`tdm`) возвращает локализованное название для UI.
        /// </summary>
        public string GetDisplayNameForGameType(string gameTypeCode)
        {
            // A null or empty code gives "?".
            if (string.IsNullOrEmpty(gameTypeCode))
                return "?";

            if (GameTypeList != null)
            {
                foreach (var gt in GameTypeList)
                {
                    if (gt != null && string.Equals(gt.GameTypeLoadName, gameTypeCode, StringComparison.OrdinalIgnoreCase))
                        return GetLocalizedGameModeName(gt);
                }
            }

            // Codes not found in GameTypeList are mapped to a built-in name through a
            // case-insensitive switch; unknown codes pass through unchanged, and either result is
            // translated. Example: "bm" missing from the list matches case "BM".
            string fallback = gameTypeCode;
            switch (gameTypeCode.ToUpperInvariant())
            {
                case "DM": fallback = "Deathmatch"; break;
                case "NEW2027": fallback = "Безумный Санта"; break;
                case "TDM": fallback = "Командный Бой"; break;
                case "BM": fallback = "Закладка Бомбы"; break;
                case "BMNO": fallback = "Бомб Мод (без планта)"; break;
                case "SG": fallback = "Игры Сталкера"; break;
                case "GG": fallback = "GunGame"; break;
            }
            return GameLocalization.Translate(fallback);
        }

        /// <summary>
        /// In English, known codes get fixed names; every other case translates GameTypeFullName,
        /// or the code itself when the full name is empty. Other languages skip the switch
        /// entirely.
        /// </summary>
        string GetLocalizedGameModeName(GameType gameType)
        {
            if (gameType == null)
                return string.Empty;

            string code = gameType.GameTypeLoadName ?? string.Empty;
            if (GameLocalization.CurrentLanguage == GameLocalization.Language.English)
            {
                switch (code.ToUpperInvariant())
                {
                    case "TDM":
                        return "Team Deathmatch";
                    case "DM":
                        return "Deathmatch";
                    case "GG":
                        return "Gun Game";
                    case "BM":
                        return "Bomb Defusal";
                    case "BMNO":
                        return "Bomb Defusal (No Planting)";
                    case "SG":
                        return "Stalker's Games";
                    case "NEW2027":
                        return "Mad Santa";
                }
            }

            return GameLocalization.Translate(string.IsNullOrEmpty(gameType.GameTypeFullName)
                ? code
                : gameType.GameTypeFullName);
        }

        /// <summary>
        /// Non-English languages get the formatted description with no Translate call. English gets
        /// fixed texts for known codes, and for any other code the formatted description is passed
        /// through Translate.
        /// </summary>
        string GetLocalizedGameModeDescription(GameType gameType)
        {
            if (gameType == null)
                return string.Empty;

            if (GameLocalization.CurrentLanguage != GameLocalization.Language.English)
                return UiTextUtil.Format(gameType.GameTypeDescription);

            string code = (gameType.GameTypeLoadName ?? string.Empty).ToUpperInvariant();
            switch (code)
            {
                case "TDM":
                    return "Two teams fight against each other. The team with the most kills before time runs out wins.";
                case "DM":
                    return "Every player fights for themselves. The player with the most kills before time runs out wins.";
                case "BM":
                    return "Rounds last 1 minute 50 seconds, with 10 seconds to prepare. Teams switch sides, and the first team to win 13 rounds takes the match. Players start with 100 health and armor and buy weapons during the match.";
                case "BMNO":
                    return "A bomb-defusal match without planting. Fight as a team and win 13 rounds to take the match.";
                case "SG":
                    return "Race through an obstacle course and reach the finish first. Choose a safe or dangerous route, dodge laser grids, and watch your step: some platforms are illusions.";
                case "NEW2027":
                    return "One player becomes Mad Santa with 4,500 HP and an M4 with unlimited ammo. Everyone else hunts Santa with candy-cane knives. Work together to take him down; the player who gets the final hit becomes Santa.";
                default:
                    return GameLocalization.Translate(UiTextUtil.Format(gameType.GameTypeDescription));
            }
        }

        /// <summary>
        /// With no argument, the texts follow CurrentMap. The mode title falls back to
        /// GetDisplayNameForGameType when the localized name comes back empty.
        /// </summary>
        public void ApplyLoadingPanelTexts(MapSettings map = null)
        {
            map = map ?? CurrentMap;
            if (map != null && MapNameText != null)
                MapNameText.text = map.MapName;

            string modeTitle = CurrentGameType != null ? GetLocalizedGameModeName(CurrentGameType) : "";
            string modeDesc = CurrentGameType != null ? GetLocalizedGameModeDescription(CurrentGameType) : "";
            if (string.IsNullOrEmpty(modeTitle) && CurrentGameType != null)
                modeTitle = GameLocalization.Translate(GetDisplayNameForGameType(CurrentGameType.GameTypeLoadName));

            if (GameModeNameText != null)
                GameModeNameText.text = UiTextUtil.Format(modeTitle);
            if (GameModeDescriptionText != null)
                GameModeDescriptionText.text = UiTextUtil.Format(modeDesc);
        }

        /// <summary>
        /// Sets CurrentMap before applying the texts. Each image is overwritten only when both the
        /// UI target and the map's sprite exist, so a missing sprite leaves the previous image in
        /// place.
        /// </summary>
        public void ApplyLoadingScreenMapVisuals(MapSettings map)
        {
            if (map == null)
                return;

            CurrentMap = map;
            ApplyLoadingPanelTexts(map);
            if (MapNameText != null)
                MapNameText.text = map.MapName;
            if (BackgroundImage != null && map.BackgroundImage != null)
                BackgroundImage.sprite = map.BackgroundImage;
            if (SceneImage != null && map.SceneImage != null)
                SceneImage.sprite = map.SceneImage;
            if (LoadImage != null && map.MapLoadImage != null)
            {
                // The load image is forced enabled, active and opaque white, so a map sprite
                // always shows even if the image was hidden before.
                LoadImage.sprite = map.MapLoadImage;
                LoadImage.enabled = true;
                LoadImage.gameObject.SetActive(true);
                LoadImage.color = Color.white;
            }
        }

        /// <summary>
        /// Texts are refreshed before the event is raised, so listeners see panels that already
        /// match the new game type.
        /// </summary>
        public void NotifyCurrentGameTypeChanged()
        {
            ApplyLoadingPanelTexts(CurrentMap);
            CurrentGameTypeChanged?.Invoke(CurrentGameType);
        }

        /// <summary>
        /// The list index takes priority; the name is used only when the index is negative or not
        /// found. If both fail, or the name is empty, CurrentMap keeps its previous value.
        /// </summary>
        public void SetPendingRoomMap(int mapListIndex, string mapName)
        {
            PendingRoomMapListIndex = mapListIndex;
            PendingRoomMapName = mapName;
            MapSettings byIndex;
            if (mapListIndex >= 0 && TryGetMapByListIndex(mapListIndex, out byIndex))
                CurrentMap = byIndex;
            else if (!string.IsNullOrEmpty(mapName))
                ResolveCurrentMapByName(mapName);
            Debug.Log($"[GameManager] SetPendingRoomMap index={mapListIndex} name={mapName} → CurrentMap={(CurrentMap?.MapName ?? "null")}");
        }

        public void ClearPendingRoomMap()
        {
            // -1 and null are the cleared values.
            PendingRoomMapListIndex = -1;
            PendingRoomMapName = null;
        }

        /// <summary>
        /// Устанавливает режим игры и карту из комнаты (gn_incoming_game_params)
        /// Использует прямое обращение к MapList чтобы избежать проблем с индексами
        /// </summary>
        public void SetMapAndGameType(string mapName, string gameTypeCode)
        {
            Debug.Log($"[GameManager] 🎮 Устанавливаем карту={mapName}, режим={gameTypeCode}");
            
            // Найти карту в MapList по имени
            foreach (var map in MapList)
            {
                // The name match is case-insensitive and the first match wins. If nothing matches,
                // CurrentMap keeps its earlier value, so the warning below fires only when no map
                // was set before either.
                if (map != null && string.Equals(map.MapName, mapName, StringComparison.OrdinalIgnoreCase))
                {
                    CurrentMap = map;
                    Debug.Log($"[GameManager] ✅ Карта установлена: {CurrentMap.MapName}");
                    break;
                }
            }
            
            if (CurrentMap == null)
                Debug.LogWarning($"[GameManager] ⚠️ Карта не найдена: {mapName}");
            
            // Установить режим игры
            ApplyGameTypeFromCode(gameTypeCode);
        }

        /// <summary>
        /// Устанавливает только режим игры по коду (TDM, DM, etc)
        /// </summary>
        public void ApplyGameTypeFromCode(string gameTypeCode)
        {
            // Lookup runs in three tiers: the new2027 alias, then GameTypeLoadName
            // case-insensitively, then GameTypeFullName with exact, case-sensitive equality. A
            // null or empty code changes nothing.
            if (string.IsNullOrEmpty(gameTypeCode))
                return;
            if (string.Equals(gameTypeCode, "new2027", StringComparison.OrdinalIgnoreCase))
            {
                // When the alias cannot be built, CurrentGameType becomes null and no change
                // notification is raised.
                CurrentGameType = CreateNew2027GameTypeAlias();
                if (CurrentGameType == null)
                    Debug.LogError($"[GameManager] Не удалось включить new2027: проверьте GameType TDM и компонент Mad Santa на GameTypeHolder.");
                else
                {
                    NotifyCurrentGameTypeChanged();
                    Debug.Log($"[GameManager] ✅ Режим new2027 использует отдельный компонент и TDM-набор карт/спавнов.");
                }
                return;
            }

            foreach (var gt in GameTypeList)
            {
                if (gt != null && string.Equals(gt.GameTypeLoadName, gameTypeCode, StringComparison.OrdinalIgnoreCase))
                {
                    CurrentGameType = gt;
                    NotifyCurrentGameTypeChanged();
                    Debug.Log($"[GameManager] ✅ Режим установлен: {CurrentGameType.GameTypeFullName}");
                    return;
                }
            }

            // Fallback: compare GameTypeFullName
            foreach (var gt in GameTypeList)
            {
                if (gt.GameTypeFullName == gameTypeCode)
                {
                    CurrentGameType = gt;
                    NotifyCurrentGameTypeChanged();
                    Debug.Log($"[GameManager] ✅ Режим установлен (по FullName): {CurrentGameType.GameTypeFullName}");
                    return;
                }
            }

            Debug.LogWarning($"[GameManager] ⚠️ Режим не найден: {gameTypeCode}");
        }

        /// <summary>
        /// Returns the listed new2027 entry when GameTypeList has one. Otherwise it builds a fresh
        /// GameType based on TDM, or on DM when there is no TDM. The Mad Santa logic is searched
        /// first among children, inactive ones included, then in any loaded scene. It returns null
        /// without a base type or the logic.
        /// </summary>
        GameType CreateNew2027GameTypeAlias()
        {
            if (GameTypeList != null)
            {
                foreach (GameType gameType in GameTypeList)
                    if (gameType != null && string.Equals(gameType.GameTypeLoadName, "new2027", StringComparison.OrdinalIgnoreCase))
                        return gameType;
            }

            GameType basis = null;
            if (GameTypeList != null)
            {
                foreach (GameType gameType in GameTypeList)
                    if (gameType != null && string.Equals(gameType.GameTypeLoadName, "TDM", StringComparison.OrdinalIgnoreCase)) { basis = gameType; break; }
                if (basis == null)
                    foreach (GameType gameType in GameTypeList)
                        if (gameType != null && string.Equals(gameType.GameTypeLoadName, "DM", StringComparison.OrdinalIgnoreCase)) { basis = gameType; break; }
            }
            if (basis == null) return null;
            New2027MadSantaGameLogic logic = GetComponentInChildren<New2027MadSantaGameLogic>(true);
            if (logic == null) logic = UnityEngine.Object.FindAnyObjectByType<New2027MadSantaGameLogic>(FindObjectsInactive.Include);
            if (logic == null) { Debug.LogError("[GameManager] Не найден New2027MadSantaGameLogic на GameTypeHolder."); return null; }
            // Time- and score-limit flags are copied from the base, and availableMapIndices refers
            // to the base's own array, so the alias offers the same maps. Every call that reaches
            // this line returns a new instance.
            return new GameType { GameTypeFullName = "Безумный Санта", GameTypeLoadName = "new2027", GameTypeDescription = "Один игрок — Санта с М4, остальные — охотники с леденцами.", GameTypeBehaviour = logic, TimeLimitEnabled = basis.TimeLimitEnabled, ScoreLimitEnabled = basis.ScoreLimitEnabled, availableMapIndices = basis.availableMapIndices, buttonName = string.Empty };
        }

        /// <summary>
        /// The button name is matched exactly and case-sensitively. Unlike ApplyGameTypeFromCode
        /// this also rebuilds the map list, and unlike SetGameType it keeps CurrentMap.
        /// </summary>
        public void SetGameTypeByButtonName(string buttonName)
        {
            if (GameTypeList == null) return;
            foreach (GameType gt in GameTypeList)
            {
                if (gt != null && gt.buttonName == buttonName)
                {
                    CurrentGameType = gt;
                    NotifyCurrentGameTypeChanged();
                    UpdateMapsScrollView();
                    Debug.Log($"[GameManager] Режим выбран: {CurrentGameType.GameTypeFullName} ({buttonName})");
                    return;
                }
            }
            Debug.LogWarning($"[GameManager] Кнопка режима не сопоставлена с GameTypeList: {buttonName}");
        }

        public void SetScoreLimit(int index)
        {
            // The argument is an index into ScoreLimits, not a score.
            GameScoreLimit = ScoreLimits[index];
        }

        // Select map by global index and validate it belongs to the currently selected game type
        public void SelectMapByIndex(int mapIndex)
        {
            // An index out of range, or one not listed in the current game type's
            // availableMapIndices, is ignored and CurrentMap stays as it was. Example: with
            // available indices {2, 5}, index 3 changes nothing and index 5 selects MapList[5].
            if (mapIndex >= 0 && mapIndex < MapList.Length && CurrentGameType != null &&
                Array.IndexOf(CurrentGameType.availableMapIndices, mapIndex) != -1)
            {
                CurrentMap = MapList[mapIndex];
            }
        }

        #endregion
    }
}
