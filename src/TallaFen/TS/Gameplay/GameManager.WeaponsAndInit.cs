/*
 * Keeps the table of weapons, the bullet-impact prefabs, the game-mode checks and the lifecycle of
 * the game manager that lives across scene loads. The weapon table is built lazily from
 * weaponAssets into an array indexed by weaponId. Team weapon choice, class lookup, grenade
 * prefabs and stats eligibility all read it through AllGameWeapons. Awake keeps the first instance
 * and folds each later scene copy's map overrides into it before destroying that copy. Start then
 * registers impact prefabs, checks the connection and sets up scene components, and Update polls
 * deferred bomb-mode respawns and a throttled scoreboard sync. Bomb-mode server state is filtered
 * by phase sequence and parked while the loading screen is up or the scene is not ready.
 */
using UnityEngine;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine.SceneManagement;
using TallaFen.TS.Player;
using System.Collections.Generic;
using TallaFen.TS.Items;
using System;
using Newtonsoft.Json.Linq;
using UnityEngine.AI;
using UnityEngine.Video;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : MultiplayerBehaviour
    {
        /// <summary>Выбор weaponId: предпочтение embedded, при невалидности — любой оружие требуемого класса, разрешённое для team.</summary>
        public int ResolveTeamWeaponId(int preferredWeaponId, WeaponClass requiredClass, MultiplayerTeams.Team team)
        {
            // -1 means no usable weapon, and it is also the result when neither the preferred id
            // nor the scan below finds a match.
            if (AllGameWeapons == null)
                return -1;

            // The preferred id is kept only if it is in range, its slot is filled, its class
            // matches and the team may use it; otherwise the scan below runs.
            if (preferredWeaponId >= 0 && preferredWeaponId < AllGameWeapons.Length)
            {
                var w = AllGameWeapons[preferredWeaponId];
                if (w != null && w.WeaponType == requiredClass && IsWeaponAllowedForTeam(preferredWeaponId, team))
                    return preferredWeaponId;
            }

            // The fallback returns the lowest index that passes the same three checks, so if ids 3
            // and 7 both qualify, 3 is returned.
            for (int i = 0; i < AllGameWeapons.Length; i++)
            {
                var w = AllGameWeapons[i];
                if (w != null && w.WeaponType == requiredClass && IsWeaponAllowedForTeam(i, team))
                    return i;
            }

            return -1;
        }

        /// <summary>Доп. карточка карты: запреты weapon (замена списка), спавны DM и префабы эффектов попадания.</summary>
        public void MergeMapSceneOverrides(GameManager mapSceneManager)
        {
            if (mapSceneManager == null)
                return;

            // The ban list is replaced, not merged: a scene copy with a null list clears all bans,
            // and the new list is a separate copy of the scene's list.
            NotAllowedWeapons = mapSceneManager.NotAllowedWeapons != null
                ? new List<int>(mapSceneManager.NotAllowedWeapons)
                : new List<int>();

            // Spawns are taken only when the scene provides at least one, so an empty array keeps
            // the current spawns.
            if (mapSceneManager.DeathMatchSpawns != null && mapSceneManager.DeathMatchSpawns.Length > 0)
                DeathMatchSpawns = mapSceneManager.DeathMatchSpawns;

            // The concrete prefab gates copying all seven slots; once it is set, the other six are
            // copied even if they are null.
            if (mapSceneManager.BulletImpactConcrete != null)
                CopyBulletImpactPrefabsFrom(mapSceneManager);

            // The shop catalog is rebuilt because the ban list may have changed; this is skipped
            // when no shop instance exists.
            ShopMenu.instance?.RebuildWeaponCatalogFromGameManager();
        }

        private void CopyBulletImpactPrefabsFrom(GameManager source)
        {
            BulletImpactConcrete = source.BulletImpactConcrete;
            BulletImpactWood = source.BulletImpactWood;
            BulletImpactMetal = source.BulletImpactMetal;
            BulletImpactFlesh = source.BulletImpactFlesh;
            BulletImpactSand = source.BulletImpactSand;
            BulletImpactWater = source.BulletImpactWater;
            BulletImpactGlass = source.BulletImpactGlass;
        }

        private void EnsureBulletImpactPrefabsFromResources()
        {
            // Only slots that are still null are loaded from Resources, so prefabs assigned in the
            // inspector or merged from a map scene take precedence.
            if (BulletImpactConcrete == null) BulletImpactConcrete = Resources.Load<GameObject>("Impact_Stone");
            if (BulletImpactWood == null) BulletImpactWood = Resources.Load<GameObject>("Impact_Wood");
            if (BulletImpactMetal == null) BulletImpactMetal = Resources.Load<GameObject>("Impact_Metal");
            if (BulletImpactFlesh == null) BulletImpactFlesh = Resources.Load<GameObject>("Impact_Blood_Nodecal");
            if (BulletImpactSand == null) BulletImpactSand = Resources.Load<GameObject>("Impact_Sand");
            if (BulletImpactWater == null) BulletImpactWater = Resources.Load<GameObject>("Impact_Water");
            if (BulletImpactGlass == null) BulletImpactGlass = Resources.Load<GameObject>("Impact_Glass");
        }

        public void RegisterBulletImpactPrefabs()
        {
            // Null slots are filled from Resources before registration, so BulletHoleManager
            // receives a loaded prefab for every slot whose resource exists. Both Awake and Start
            // call this.
            EnsureBulletImpactPrefabsFromResources();
            BulletHoleManager.RegisterImpactPrefabs(
                BulletImpactConcrete,
                BulletImpactWood,
                BulletImpactMetal,
                BulletImpactFlesh,
                BulletImpactSand,
                BulletImpactWater,
                BulletImpactGlass
            );

        }
        
        /// <summary>
        /// Безопасный индекс для сети; не вызывает NREX при пустом prefab или без инстанса.
        /// </summary>
        public static int GetBulletImpactIndex(GameObject prefab)
        {
            // The indices 0 to 6 must stay in the same order as the switch in
            // GetBulletImpactPrefab, because one side turns a prefab into an index and the other
            // turns it back. A missing instance, a null prefab or an unknown prefab all give 0,
            // which reads back as concrete.
            var gm = instance;
            if (gm == null || prefab == null)
                return 0;
            // If two slots hold the same prefab, the first match in this order wins.
            if (prefab == gm.BulletImpactConcrete) return 0;
            if (prefab == gm.BulletImpactWood) return 1;
            if (prefab == gm.BulletImpactMetal) return 2;
            if (prefab == gm.BulletImpactFlesh) return 3;
            if (prefab == gm.BulletImpactSand) return 4;
            if (prefab == gm.BulletImpactWater) return 5;
            if (prefab == gm.BulletImpactGlass) return 6;
            return 0;
        }

        public static GameObject GetBulletImpactPrefab(int idx)
        {
            var gm = instance;
            if (gm == null)
                return null;
            switch (idx)
            {
                case 0: return gm.BulletImpactConcrete;
                case 1: return gm.BulletImpactWood;
                case 2: return gm.BulletImpactMetal;
                case 3: return gm.BulletImpactFlesh;
                case 4: return gm.BulletImpactSand;
                case 5: return gm.BulletImpactWater;
                case 6: return gm.BulletImpactGlass;
                // Any index outside 0 to 6, for example 9 or -1, resolves to the concrete prefab.
                default: return gm.BulletImpactConcrete;
            }
        }

        /// <summary>
        /// These static accessors return null when no instance exists instead of dereferencing it.
        /// </summary>
        public static GameObject BulletImpactConcreteRef => instance != null ? instance.BulletImpactConcrete : null;
        public static GameObject BulletImpactWoodRef => instance != null ? instance.BulletImpactWood : null;
        public static GameObject BulletImpactMetalRef => instance != null ? instance.BulletImpactMetal : null;
        public static GameObject BulletImpactFleshRef => instance != null ? instance.BulletImpactFlesh : null;
        public static GameObject BulletImpactSandRef => instance != null ? instance.BulletImpactSand : null;
        public static GameObject BulletImpactWaterRef => instance != null ? instance.BulletImpactWater : null;
        public static GameObject BulletImpactGlassRef => instance != null ? instance.BulletImpactGlass : null;
        
        /// <summary>Префаб в мире для дальности (радиус взрыва / линия дыма). <b>null</b> — гранаты из оружия в мире не спавним.</summary>
        public GameObject GetGrenadeWorldPrefab(int weaponId, GrenadeKind kind)
        {
            // The grenade-specific prefab is preferred over the drop prefab; an out-of-range id,
            // an empty slot or a weapon with neither prefab gives null.
            if (AllGameWeapons != null && weaponId >= 0 && weaponId < AllGameWeapons.Length)
            {
                Weapon w = AllGameWeapons[weaponId];
                if (w != null && w.GrenadeWorldPrefab != null) return w.GrenadeWorldPrefab;
                if (w != null && w.WorldDropPrefab != null) return w.WorldDropPrefab;
            }

            return null;
        }
        
        public bool IsBombGameModeActive()
        {
            if (CurrentGameType == null) return false;
            var tag = CurrentGameType.GameTypeLoadName;
            // The three tags are compared case-sensitively, unlike the "Stalker" check below.
            return tag == "BM" || tag == "BMNO" || tag == "BombMode";
        }

        public bool IsStalkerGameModeActive()
        {
            if (CurrentGameType == null) return false;
            string tag = CurrentGameType.GameTypeLoadName;
            // "SG" must match exactly, while "Stalker" matches in any letter case.
            return tag == "SG" || string.Equals(tag, "Stalker", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This alias gives the same result as IsStalkerGameModeActive.
        /// </summary>
        public bool IsStalkerGameMode() => IsStalkerGameModeActive();

        /// <summary>Weapons table from WeaponDefinition.weaponId. Null entries (missing index) are safe holes.</summary>
        public Weapon[] AllGameWeapons
        {
            get
            {
                // The table is built on first read and cached; RebuildRuntimeWeaponTable and
                // RegisterWeaponDefinition are the only places in this class that change it
                // afterwards.
                if (runtimeWeapons == null)
                    runtimeWeapons = BuildRuntimeWeapons();
                return runtimeWeapons;
            }
        }

        private Weapon[] BuildRuntimeWeapons()
        {
            // An empty array is returned rather than null, so it gets cached and the error is
            // logged once instead of on every read.
            if (weaponAssets == null || weaponAssets.Length == 0)
            {
                Debug.LogError("[GameManager] weaponAssets пуст. Назначьте WeaponDefinition assets в GameManager.");
                return new Weapon[0];
            }

            // The first pass sizes the array to the highest id. For example, ids 0, 2 and 5 give a
            // length of 6 with null holes at 1, 3 and 4.
            int maxId = -1;
            foreach (var def in weaponAssets)
            {
                if (def != null)
                    maxId = Mathf.Max(maxId, def.weaponId);
            }

            // If every definition is null, maxId stays -1 and the table has length 0.
            var weaponArray = new Weapon[maxId + 1];
            foreach (var def in weaponAssets)
            {
                // Negative ids and definitions without a weapon are skipped. With duplicate ids,
                // the later asset in weaponAssets overwrites the earlier one.
                if (def != null && def.weaponId >= 0 && def.weaponId < weaponArray.Length && def.weapon != null)
                    weaponArray[def.weaponId] = def.weapon;
            }

            return weaponArray;
        }

        public void RebuildRuntimeWeaponTable()
        {
            // A rebuild starts again from weaponAssets, so weapons added only through
            // RegisterWeaponDefinition are dropped.
            runtimeWeapons = BuildRuntimeWeapons();
        }

        public void RegisterWeaponDefinition(WeaponDefinition definition)
        {
            if (definition == null || definition.weaponId < 0 || definition.weapon == null)
                return;

            // The table is built first so that a later lazy build cannot discard this
            // registration.
            if (runtimeWeapons == null)
                runtimeWeapons = BuildRuntimeWeapons();

            // The array grows to exactly weaponId + 1; existing entries are kept, new slots are
            // null, and an existing weapon at the same id is replaced.
            if (definition.weaponId >= runtimeWeapons.Length)
                System.Array.Resize(ref runtimeWeapons, definition.weaponId + 1);

            runtimeWeapons[definition.weaponId] = definition.weapon;
        }

        /// <summary>Собирать ли kills/headshots/bestDistance по оружию (без бомбы и гранат, кроме HE).</summary>
        public bool ShouldCollectWeaponStats(int weaponId)
        {
            // Reading through the property builds the table if needed.
            Weapon[] table = AllGameWeapons;
            if (table == null || weaponId < 0 || weaponId >= table.Length)
                return false;

            Weapon w = table[weaponId];
            // Bombs never count, and grenades count only when they are HE.
            if (w == null || w.WeaponType == WeaponClass.Bomb)
                return false;
            if (GrenadeUtil.IsGrenadeWeapon(w) && GrenadeUtil.GetKind(w) != GrenadeKind.HE)
                return false;

            if (weaponAssets == null)
                return false;

            // The answer comes from the first asset with a matching id. A weapon registered only
            // through RegisterWeaponDefinition has no asset here and yields false.
            for (int i = 0; i < weaponAssets.Length; i++)
            {
                var def = weaponAssets[i];
                if (def != null && def.weaponId == weaponId)
                    return def.collectWeaponStats;
            }

            return false;
        }
        
        /// <summary>
        /// These are plain auto-properties with no logic in this class.
        /// </summary>
        public float RoundTimeLeft { get; set; }
        public int PlayerMoney { get; set; }
        public int TeamScoreTerrorists { get; set; }
        public int TeamScoreCounterTerrorists { get; set; }
        public bool IsBombPlanted { get; set; }
        public bool IsWarmup { get; set; }
        
        public Sprite GetMapBackgroundImage(string mapName)
        {
            // Returns the background of the first map whose name matches exactly, or null when
            // none matches.
            foreach (var map in MapList)
            {
                if (map.MapName == mapName)
                {
                    return map.BackgroundImage;
                }
            }
            return null;
        }
        
        public int GetWeaponIDByClass(WeaponClass weaponClass)
        {
            if (AllGameWeapons == null || AllGameWeapons.Length == 0)
                return -1;

            // For melee, the inventory's active knife is tried first, then DefaultKnifeWeaponId,
            // and only then the generic scan. The active knife is used only when its id is above 0
            // and its slot really holds a melee weapon.
            if (weaponClass == WeaponClass.Melee)
            {
                if (Inventory.instance != null && Inventory.instance.activeKnifeID > 0)
                {
                    int aid = Inventory.instance.activeKnifeID;
                    if (aid < AllGameWeapons.Length && AllGameWeapons[aid] != null && AllGameWeapons[aid].WeaponType == WeaponClass.Melee)
                        return aid;
                }

                if (DefaultKnifeWeaponId >= 0 && DefaultKnifeWeaponId < AllGameWeapons.Length &&
                    AllGameWeapons[DefaultKnifeWeaponId] != null && AllGameWeapons[DefaultKnifeWeaponId].WeaponType == WeaponClass.Melee)
                    return DefaultKnifeWeaponId;
            }

            // The generic scan returns the lowest index of the requested class.
            for (int i = 0; i < AllGameWeapons.Length; i++)
            {
                var w = AllGameWeapons[i];
                if (w != null && w.WeaponType == weaponClass)
                    return i;
            }

            return -1;
        }
        
        public void TryReconnectToPhoton()
        {
            // A connection is started only when one is not already open, and it uses the
            // configured game version.
            if (!MultiplayerNetwork.connected)
            {
                MultiplayerNetwork.ConnectUsingSettings(MultiplayerNetwork.gameVersion);
            }
        }
        
        public Sprite GetMapSceneImage(string mapName)
        {
            // This is the same lookup as GetMapBackgroundImage, returning the scene image instead.
            foreach (var map in MapList)
            {
                if (map.MapName == mapName)
                {
                    return map.SceneImage;
                }
            }
            return null;
        }
        
        void Start()
        {
            // Only the surviving instance reaches Start, because a duplicate is destroyed in
            // Awake.
            instance = this;
            RegisterBulletImpactPrefabs();
            // Check if we're still connected
            if (!MultiplayerNetwork.connected)
            {
                // When disconnected, the client is sent to MainMenu unless it is already in
                // Loading or MainMenu. The return skips every later step, including the spawn
                // menu.
                string currentScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                if (currentScene != "Loading" && currentScene != "MainMenu")
                {
                    UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
                }
                return;
            }
            
            // The server subscription comes before the pending join messages below are applied.
            SubscribeGameServer();

            // Initialize game state
            InitializeGameComponents();
            // Audio listeners are reconciled now and once more a frame later through the
            // coroutine.
            ReconcileAudioListeners();
            StartCoroutine(ReconcileAudioListenersNextFrame());

            // Queued late-join, join and mode-state data are applied only when the map loading
            // screen is not showing; otherwise they stay queued.
            if (!IsMapLoadingScreenActive())
            {
                MultiplayerHandler.FlushLateJoinQueue();
                ApplyPendingJoinServerMessages();
                ApplyPendingBombModeStateIfAny();
                ApplyPendingStalkerModeStateIfAny();
            }
            
            // Show spawn menu when game starts
            if (InGameUI.instance != null)
            {
                // The spawn menu is shown only after the connection check has passed.
                InGameUI.instance.ShowSpawnMenu();
            }
        }
        
        void Update()
        {
            UpdateMapLoadingAudio();
            TryApplyPendingBmRespawn();

            // Периодическая актуализация статистики комнаты (для scoreboard без Photon CustomProperties)
            if (MultiplayerNetwork.inRoom && Time.unscaledTime >= _nextRoomStatsSyncTime)
            {
                // Syncing is throttled to once every 2 seconds of unscaled time, so a change to
                // Time.timeScale does not slow or stop it.
                _nextRoomStatsSyncTime = Time.unscaledTime + 2.0f;
                ScoreboardPlayerStats.SyncLocalPlayerStats();
                InGameUI.instance?.RefreshTDMScoreboardPingsOnly();
            }
        }

        /// <summary>
        /// Применяет отложенный респавн BM, когда экран загрузки карты скрыт и сцена режима готова
        /// </summary>
        private void TryApplyPendingBmRespawn()
        {
            // With nothing pending or outside a room, nothing happens and the pending data is
            // kept.
            if (string.IsNullOrEmpty(_pendingGnBmRespawnReason) || !MultiplayerNetwork.inRoom)
                return;
            // Отмена устаревшего ожидания, если вышли в другую комнату
            string rn = MultiplayerNetwork.room?.Name ?? "";
            // A pending respawn recorded for another room is discarded. Names are compared
            // ignoring case, and an empty pending room name skips this check.
            if (!string.IsNullOrEmpty(_pendingGnBmRespawnRoomName) &&
                !string.Equals(rn, _pendingGnBmRespawnRoomName, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning($"[GameManager] BM respawn от другой комнаты отброшен: pending={_pendingGnBmRespawnRoomName} active={rn}");
                _pendingGnBmRespawnReason = null;
                _pendingGnBmRespawnRoomName = null;
                _pendingGnBmRespawnPhase = null;
                _pendingGnBmRespawnRound = 0;
                _pendingGnBmRespawnAwaitingState = false;
                return;
            }
            // These gates return without clearing the pending data, so the respawn is tried again
            // on the next Update.
            if (IsMapLoadingScreenActive())
                return;
            if (!_gameTypeInitApplied || !IsBombGameMode())
                return;
            if (!IsBombModeSceneReadyForServerState())
                return; // сцена/BombManager ещё не готовы — применим позже

            string reason = _pendingGnBmRespawnReason;
            string phase = _pendingGnBmRespawnPhase;
            int round = _pendingGnBmRespawnRound;
            // When awaiting state, the expected phase is "warmup" for a warmup reason and "freeze"
            // for any other reason. A round of 0 or less accepts any server round; for example,
            // round 4 waits until the BombManager reports the expected phase and round 4.
            if (_pendingGnBmRespawnAwaitingState)
            {
                var bomb = UnityEngine.Object.FindAnyObjectByType<BombManager>();
                string expectedPhase = string.Equals(reason, "warmup", StringComparison.OrdinalIgnoreCase)
                    ? "warmup"
                    : "freeze";
                bool stateArrived = bomb != null
                    && string.Equals(bomb.ServerPhase, expectedPhase, StringComparison.OrdinalIgnoreCase)
                    && (round <= 0 || bomb.ServerRound == round);
                if (!stateArrived)
                {
                    // The respawn keeps waiting until the deadline passes, and is then discarded.
                    if (Time.unscaledTime < _pendingGnBmRespawnStateDeadline)
                        return;
                    Debug.LogWarning($"[GameManager] BM respawn отброшен: состояние раунда не пришло вовремя. reason={reason} eventRound={round}");
                    _pendingGnBmRespawnReason = null;
                    _pendingGnBmRespawnRoomName = null;
                    _pendingGnBmRespawnPhase = null;
                    _pendingGnBmRespawnRound = 0;
                    _pendingGnBmRespawnAwaitingState = false;
                    return;
                }
            }
            // Pending fields are cleared before applying, so this respawn runs only once.
            _pendingGnBmRespawnReason = null;
            _pendingGnBmRespawnRoomName = null;
            _pendingGnBmRespawnPhase = null;
            _pendingGnBmRespawnRound = 0;
            _pendingGnBmRespawnAwaitingState = false;
            Debug.Log($"[GameManager] ✅ Применяем отложенный BM respawn: room={rn} reason={reason}");
            ApplyBmRespawn(reason, phase, round);
        }

        private void ApplyBmRespawn(string reason, string phase = null, int round = 0)
        {
            // Without a BombManager all players are respawned directly, and phase and round are
            // not used.
            BombManager bomb = UnityEngine.Object.FindAnyObjectByType<BombManager>();
            if (bomb != null)
                bomb.OnRoundRespawnFromServer(reason, phase, round);
            else
                RespawnAllPlayers();
        }
        
        private void InitializeGameComponents()
        {
            // If any of the three model sets is missing, the rest of initialization is skipped,
            // including radar, drop manager, dev menu and zones.
            if (RedTeamPlayerModels == null || BlueTeamPlayerModels == null || NoneTeamPlayerModels == null)
            {
                Debug.LogError("Missing player models!");
                return;
            }
            
            InitializeRadarSystem();
            EnsureWeaponDropManager();
            EnsureDevModMenu();
            EnsureBmMapZones();
        }

        private void EnsureBmMapZones()
        {
            // Inactive objects are included, so a disabled registry still counts; a new one is
            // created only when none exists at all.
            var reg = UnityEngine.Object.FindObjectsByType<BmMapZoneRegistry>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            if (reg != null && reg.Length > 0)
                return;

            var go = new GameObject("BmMapZoneRegistry");
            go.AddComponent<BmMapZoneRegistry>();
        }

        /// <summary>Пересобирает реестр зон и очищает кэш навигации ботов (после загрузки сцены / индекса маркеров).</summary>
        public void EnsureMapZoneRegistry()
        {
            // The registry is ensured to exist, invalidated and refreshed, and only then is the
            // bot route cache cleared.
            EnsureBmMapZones();
            BmMapZoneRegistry.Invalidate();
            BmMapZoneRegistry.Refresh();
            BmBotNavRoute.Invalidate();
        }

        private void InitializeRadarSystem()
        {
            // This only logs; it never creates a RadarManager.
            if (FindFirstObjectByType<RadarManager>() != null)
            {
                Debug.Log("[GameManager] RadarManager уже существует в сцене");
                return;
            }
            
            Debug.Log("[GameManager] RadarManager не найден — GameManager не будет создавать его автоматически.");
        }
        
        private void ActivateUI()
        {
            // Shows the HUD panel and takes it out of death mode.
            InGameUI.instance.PlayerHUDPanel.SetActive(true);
            InGameUI.instance.SetPlayerHudDeathMode(false);
        }

        void Awake()
        {
            // The first manager persists across scene loads and subscribes to sceneLoaded. A later
            // copy, for example one placed in a map scene, hands its overrides to the existing
            // instance and is destroyed immediately, returning before the physics setup.
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
                SceneManager.sceneLoaded += OnLevelWasFinishedLoading;
            }
            else if (instance != null && instance != this)
            {
                instance.MergeMapSceneOverrides(this);
                DestroyImmediate(gameObject);
                return;
            }

            // A view id of 0 is replaced with 1; any other assigned id is left as it is.
            if (GameManagerPhotonView != null && GameManagerPhotonView.viewID == 0)
                GameManagerPhotonView.viewID = 1;
            
            // These are global physics settings, so they apply to every scene loaded afterwards.
            Physics.defaultSolverIterations = 6;
            Physics.defaultSolverVelocityIterations = 2;
            Physics.sleepThreshold = 0.14f;
            RegisterBulletImpactPrefabs();
        }
        
        private void OnApplicationQuit()
        {
            // Выбрасываем всё оружие до выхода из комнаты (OnLeftRoom может не успеть)
            DropWeaponsBeforeDisconnect();
            NotifyServerAboutGameExit("app_quit");
        }

        /// <summary>Дропает оружие игрока до выхода из комнаты и закрытия приложения</summary>
        public void DropWeaponsBeforeDisconnect()
        {
            // It returns early only when the player is dead and either there is no drop manager or
            // nothing to drop; a living player always goes on to the drop.
            if (!IsAlive && (WeaponDropManager.Instance == null || !CarriesBombOrDroppableWeapons()))
                return;
            // The drop manager is created here if needed, so the drop call below has an instance
            // to use.
            EnsureWeaponDropManagerPublic();
            WeaponDropManager.Instance?.DropInventoryBeforeLeaveRoom();
        }

        private bool CarriesBombOrDroppableWeapons()
        {
            // Carrying the bomb counts on its own; otherwise any non-melee weapon in the inventory
            // counts.
            var pmc = GetLocalPlayer()?.GetComponent<PlayerMovementController>();
            if (pmc != null && pmc.hasBomb)
                return true;
            var pwm = PlayerWeaponManager.instance;
            if (pwm == null || pwm.PlayerInventory == null)
                return false;
            foreach (var go in pwm.PlayerInventory)
            {
                if (go == null) continue;
                var w = go.GetComponent<PlayerWeapon>();
                if (w != null && w.WeaponType1 != WeaponClass.Melee)
                    return true;
            }
            return false;
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            // The server is notified only when the app pauses, not when it resumes.
            if (pauseStatus)
            {
                Debug.Log("[CONNECTION] 📤 OnApplicationPause: Приложение свернулось, уведомляем сервер");
                NotifyServerAboutGameExit("app_pause");
            }
        }

        /// <summary>
        /// Получить локального игрока (GameObject, у которого есть PlayerStats).
        /// </summary>
        public GameObject GetLocalPlayer()
        {
            // The first NetworkView marked isMine is used, in unsorted find order. The result is
            // the PlayerStats object in its children if one exists, otherwise the view's own
            // object.
            var networkViews = FindObjectsByType<NetworkView>(FindObjectsSortMode.None);
            foreach (var nv in networkViews)
            {
                if (nv != null && nv.isMine)
                {
                    var stats = nv.GetComponentInChildren<PlayerStats>();
                    return stats != null ? stats.gameObject : nv.gameObject;
                }
            }
            return null;
        }

        /// <summary>Камера локального игрока — источник выстрелов, дыма и шумов.</summary>
        public Transform GetLocalPlayerCamera()
        {
            GameObject player = GetLocalPlayer();
            if (player == null)
                return null;
            // The controller is looked up on the object GetLocalPlayer returned, which may be the
            // PlayerStats child; null is returned when there is no controller or no camera.
            var pmc = player.GetComponent<PlayerMovementController>();
            if (pmc != null && pmc.PlayerCamera != null)
                return pmc.PlayerCamera;
            return null;
        }

        /// <summary>Контроллер локального игрока.</summary>
        public PlayerMovementController GetLocalPlayerMovementController()
        {
            var player = GetLocalPlayer();
            if (player == null)
                return null;
            // Returns null when there is no local player, or when the returned object has no
            // controller.
            return player.GetComponent<PlayerMovementController>();
        }
        
        /// <summary>Сообщить серверу игр о выходе из комнаты (gn_player_left)</summary>
        private void NotifyServerAboutGameExit(string reason)
        {
            // A notification is sent only while in game, with a room id and a positive stored
            // UserID.
            if (!Ingame || string.IsNullOrEmpty(CurrentRoomId))
            {
                Debug.Log($"[CONNECTION] ℹ️ Не отправляем уведомление: Ingame={Ingame}, roomId={CurrentRoomId}, reason={reason}");
                return;
            }

            int currentUserId = SessionManager.GetStoredInt("UserID", 0);
            if (currentUserId <= 0)
            {
                Debug.LogError("[CONNECTION] ❌ userId не найден в PlayerPrefs!");
                return;
            }

            Debug.Log($"[CONNECTION] 📨 Выход из комнаты (WS): roomId={CurrentRoomId}, userId={currentUserId}, reason={reason}");
            // A null reason is sent as an empty string.
            SendGameServerPayload(new JObject
            {
                ["type"] = "gn_player_left",
                ["roomId"] = CurrentRoomId,
                ["userId"] = currentUserId,
                ["reason"] = reason ?? ""
            });
        }
        
        void OnDestroy()
        {
            // The handler is detached from the transport, so it no longer receives messages.
            if (_gameServer != null)
                _gameServer.on_received -= OnGameServerMessage;
            // instance is cleared only when it points at this object.
            if (instance == this)
                instance = null;
            ClearPendingJoinServerMessages();
            MultiplayerHandler.ResetLateJoinQueue(false);
            StopMapAmbient();
            HideLoadingBanner();
            // Clears the bullet hole state registered through RegisterBulletImpactPrefabs.
            BulletHoleManager.Clear();
            cachedMapButtonPrefab = null;
            Resources.UnloadUnusedAssets();
        }
        
        /// <summary>
        /// The transport is looked up on every access and is null when there is no
        /// PlayerStatusManager.
        /// </summary>
        UdpGameTransport _gameServer => PlayerStatusManager.Instance != null ? PlayerStatusManager.Instance.gameServerClient : null;

        public bool SendGameServerPayload(JObject payload)
        {
            var gs = _gameServer;
            // A null payload or an unready transport returns false, and the message is not queued
            // for a later send.
            if (payload == null)
                return false;
            if (gs == null || !gs.IsReadyToSend)
            {
                Debug.LogWarning($"[game-udp] Send skipped ({payload["type"]}): transport not ready");
                return false;
            }
            // true means the payload was handed to the transport, not that it was delivered.
            gs.SendServerMessage(payload, null);
            return true;
        }

        public bool IsBombGameMode()
        {
            // This is the same tag test as IsBombGameModeActive, with a null game type treated as
            // an empty tag.
            string gm = CurrentGameType != null ? CurrentGameType.GameTypeLoadName : "";
            return gm == "BM" || gm == "BMNO" || gm == "BombMode";
        }

        /// <summary>Спавн-меню BM: сначала выбор команды; смерть после pick — без повторного окна.</summary>
        public bool ShouldShowBombTeamSpawnMenu()
        {
            // Outside bomb mode, the menu shows when the player is dead or has no team. In bomb
            // mode it is suppressed while waiting for the freeze spawn after a team pick, and
            // otherwise shows only without a team, so death alone does not reopen it.
            if (!IsBombGameMode())
                return !IsAlive || !HasTeam;
            if (BombManager.IsAwaitingFreezeSpawnAfterTeamPick())
                return false;
            return !HasTeam;
        }

        public void ApplyBombModeStateFromServer(JObject bm)
        {
            if (bm == null)
                return;
            // Stale packets are dropped before their phase is cached.
            if (!ShouldApplyBmPhaseUpdate(bm))
                return;
            // The phase is cached even when applying the state is deferred below.
            CacheKnownBmServerPhase(SafeJsonString(bm["phase"], ""));
            if (IsMapLoadingScreenActive() || !IsBombModeSceneReadyForServerState())
            {
                // Only the latest deferred state is kept; a newer packet overwrites an older
                // pending one.
                _pendingBombModeState = bm;
                return;
            }
            ApplyBombModeStateFromServerNow(bm);
        }

        public bool IsBombModeSceneReadyForServerState()
        {
            // The room property "gm" is checked only when CurrentGameType is null; a missing
            // property or a tag other than the three bomb tags gives false. When a game type is
            // set, the checks below decide.
            if (!IsBombGameMode() && CurrentGameType == null)
            {
                if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room?.CustomProperties != null &&
                    MultiplayerNetwork.room.CustomProperties.ContainsKey("gm"))
                {
                    string gm = MultiplayerNetwork.room.CustomProperties["gm"]?.ToString();
                    if (gm != "BM" && gm != "BMNO" && gm != "BombMode")
                        return false;
                }
                else
                    return false;
            }
            // The scene counts as ready only when the game type holder exists and a BombManager is
            // present.
            if (GetGameTypeHolderTransform() == null)
                return false;
            if (UnityEngine.Object.FindAnyObjectByType<BombManager>() == null)
                return false;
            return true;
        }

        public bool IsStalkerModeSceneReadyForServerState()
        {
            if (!MultiplayerNetwork.inRoom)
                return false;
            // The map name comes from CurrentMap, falling back to the room property "map"; that
            // map's scene must be active and contain a StalkerManager.
            string mapName = CurrentMap?.MapName;
            if (string.IsNullOrEmpty(mapName) && MultiplayerNetwork.room?.CustomProperties != null &&
                MultiplayerNetwork.room.CustomProperties.ContainsKey("map"))
            {
                mapName = MultiplayerNetwork.room.CustomProperties["map"]?.ToString();
            }
            if (string.IsNullOrEmpty(mapName) || !IsMapSceneAlreadyActive(mapName))
                return false;
            return UnityEngine.Object.FindAnyObjectByType<StalkerManager>() != null;
        }

        /// <summary>Порядковый номер фазы `phaseSeq`. 0 = отсутствует; монотонно на комнату.</summary>
        private bool ShouldApplyBmPhaseUpdate(JObject data)
        {
            // A missing or non-positive phaseSeq is always applied. The stored sequence resets
            // when the room name changes, compared ordinally. Only a strictly lower seq is
            // rejected: with the last seq at 7, seq 7 passes and seq 6 is ignored.
            long seq = SafeJsonLong(data?["phaseSeq"], 0);
            if (seq <= 0)
                return true;
            string rName = MultiplayerNetwork.room?.Name ?? "";
            if (!string.Equals(rName, _bmPhaseSequenceRoom, StringComparison.Ordinal))
            {
                _bmPhaseSequenceRoom = rName;
                _lastBmPhaseSeq = -1;
            }
            if (seq < _lastBmPhaseSeq)
            {
                string p = SafeJsonString(data["phase"], "");
                Debug.LogWarning($"[BM_NET] Ignoring stale phase packet phase={p} seq={seq} latest={_lastBmPhaseSeq} room={rName}");
                return false;
            }
            _lastBmPhaseSeq = seq;
            return true;
        }

    }
}
