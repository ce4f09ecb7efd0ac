/*
 * Holds the match-wide state of the game manager: map and game type, spawns, loading-screen and
 * audio assets, map-vote caches and flags. It also holds helpers for kills, bots, team scores and
 * weapon shop rules. Kill, bot and team events are built as JObject payloads keyed by "type" and
 * sent through SendGameServerPayload; when that returns false and the client is in a room, most of
 * them fall back to MultiplayerNetwork.SendServerMessage. Server killfeed entries go to the active
 * HUD at once, or wait in a bounded static queue until FlushPendingKillfeedEntries finds a HUD.
 * Weapon price and shop checks use the weapon id directly as an index into AllGameWeapons.
 */
using TallaFen.TS.Accounts;
using TallaFen.TS;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FMODUnity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ExitGames.Client.Photon;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : MultiplayerBehaviour
    {
        /// <summary>
        /// Cap on killfeed entries queued while no HUD exists. At the cap the oldest entry is
        /// dropped first, so a 33rd entry evicts the first one.
        /// </summary>
        const int MaxPendingKillfeedEntries = 32;

        /// <summary>
        /// Static reference that the static helpers below read. While it is null, killfeed icons
        /// resolve to null and weapon price comparison falls back to plain id order.
        /// </summary>
        public static GameManager instance;
        public NetworkView GameManagerPhotonView;
        public MapSettings CurrentMap;
        public GameType CurrentGameType;
        public int BombWeaponID;
        public GameType[] GameTypeList;
        public float[] TimeLimits;
        public int[] ScoreLimits;
        public MapSettings[] MapList;
        [Tooltip("UI-заглушка Reklama на LoadingPanel (Editor/fallback). Пусто — ищется дочерний объект Reklama.")]
        public GameObject LoadingBannerPlaceholder;

        public string[] ServerRotation;

        public WeaponDefinition[] weaponAssets;

        /// <summary>
        /// NonSerialized, so Unity does not save or restore this array with the component, and it
        /// cannot be set in the inspector.
        /// </summary>
        [System.NonSerialized]
        private Weapon[] runtimeWeapons;

        public GameObject BulletImpactConcrete;
        public GameObject BulletImpactWood;
        public GameObject BulletImpactMetal;
        public GameObject BulletImpactFlesh;
        public GameObject BulletImpactSand;
        public GameObject BulletImpactWater;
        public GameObject BulletImpactGlass;
        /// <summary>Префабы транспорта для спавна.</summary>
        public GameObject[] VehiclePrefabs;
        /// <summary>Панель экрана загрузки карты.</summary>
        public GameObject LoadingPanel;
        /// <summary>Imaginea aplicată pe LoadingPanel.</summary>
        public Image LoadImage;
        /// <summary>Panel cu mesajele de eroare.</summary>
        public GameObject ErrorMessagePanel;
        /// <summary>Text-ul afișat în Error Message Panel.</summary>
        public Text ErrorMessageText;

        public GameObject[] IngameEffectsReferences;
        Coroutine _loadingTransitionFreezeRoutine;

        public int PlayerPrimaryWeapon;
        public bool TdmCreateBotsEnabled;
        public bool MapChanged;
        public bool Ingame;

        public bool Teambased;
        public MultiplayerTeams.Team CurrentTeam;

        public bool IsAlive;
        public bool InVehicle;

        public bool MatchActive;
        public bool MatchEnded;
        public bool CanSpawn;
        public bool HasTeam;

        /// <summary> Player skins list for Red team </summary>
        public PlayerModelPair[] RedTeamPlayerModels;
        public float[] RedTeamModelChances;

        /// <summary> Player skins list for Blue team </summary>
        public PlayerModelPair[] BlueTeamPlayerModels;
        public float[] BlueTeamModelChances;

        /// <summary> Player skins list for Non-team game modes </summary>
        public PlayerModelPair[] NoneTeamPlayerModels;
        public float[] NoneTeamModelChances;

        [Tooltip("Если у выбранной модели adminSkinTexture пуст — берётся отсюда или из любого слота массива команды.")]
        public Texture2D AdminSkinFallbackTexture;

        public GameObject[] DeathMatchSpawns;
        public GameObject[] RedTeamSpawns;
        public GameObject[] BlueTeamSpawns;

        public GameObject CurrentVehicle;
        /// <summary>
        /// Overwritten whenever the room's "StartTime" custom property changes, in
        /// OnRoomPropertiesChanged.
        /// </summary>
        public int StartTime;

        public GameObject SceneCamera;

        public string EndGameReason;
        private MatchXpAward _pendingLocalXpAward;
        private string[] _cachedMapVoteOptions;
        private int[] _cachedMapVoteIndices;
        private string _cachedMapVoteWinner;
        private string _cachedLocalMapVote;
        private int _cachedMapVoteSecondsLeft;
        private bool _cachedMapVoteActive;
        private bool _cachedMapVoteVotingOpen;
        private long _cachedMapVoteStartsAtMs;
        private long _cachedMapVoteEndsAtMs;
        private bool _mapVoteUiStarted;
        private bool _serverGameOverHandled;
        private bool _loadingNextMap;
        private bool _forceMapSceneReloadAfterVote;
        private bool _roomMigrateInProgress;
        private JObject _pendingRoomMigrate;
        private float _nextRoomStatsSyncTime;
        private JObject _pendingBombModeState;
        private JObject _pendingBombState;
        private JObject _pendingGnBmState;
        private string _pendingGnBmRespawnReason;
        private string _pendingGnBmRespawnRoomName;
        private string _pendingGnBmRespawnPhase;
        private int _pendingGnBmRespawnRound;
        private bool _pendingGnBmRespawnAwaitingState;
        private float _pendingGnBmRespawnStateDeadline;
        private bool _controlledMapLoadActive;
        private bool _gameTypeInitApplied;
        private bool _pendingRoomJoinTransition;
        private string _requestedRoomName;
        private string _pendingMatchJoinRoomName;
        private ExitGames.Client.Photon.Hashtable _pendingMatchJoinRoomProps;
        private byte _pendingMatchJoinMaxPlayers;
        private bool _matchJoinLeaveInFlight;
        private Coroutine _joinWatchdogCoroutine;
        private JObject _pendingStalkerModeState;
        /// <summary>
        /// The three pending join snapshots are static, so they are shared by every GameManager
        /// instance and are not tied to the life of any one of them.
        /// </summary>
        private static JObject _pendingJoinGameStarted;
        private static JObject _pendingJoinScoreUpdate;
        private static JArray _pendingEquippedWeaponsSnapshot;
        private Transform _gameTypeHolder;
        private Coroutine _initGameTypeRetryRoutine;
        private Transform _detachedLocalFpCameraRig;
        private ScrollRect mapsScrollView;
        private Transform mapsContent;
        private GameObject uiCanvas;
        private GameObject cachedMapButtonPrefab;
        public GameObject LoadingScreenPanel;
        public Slider ProgressBar;
        public Image BackgroundImage;
        public Image SceneImage;
        public Text MapNameText;
        public Text LoadingStatusText;
        public Text GameModeDescriptionText;
        public Text GameModeNameText;
        public AudioSource globalMapAudioSource;
        private FMOD.Studio.EventInstance ambientFmodEventInstance;
        private bool ambientFmodEventActive;
        private Coroutine backgroundZoomCoroutine;
        private Coroutine mapSceneLoadCoroutine;
        private int mapSceneLoadSequence;
        private string activeMapSceneLoadName;
        private float _loadingDisplayProgress;
        private float _loadingStartTimeUnscaled;
        public AudioClip mapLoadingMusicClip;
        public AudioClip mapLoadingRiserClip;
        public AudioClip mapLoadingFinalClip;
        public AudioClip mapLoadingLoopClip;
        private Coroutine mapLoadingMusicCoroutine;
        public AudioClip flybyMusicClip;
        public AudioClip flybyDeathSound;
        public AudioClip terroristsVictorySound;
        public AudioClip ctVictorySound;
        public bool infiniteLoadingTest;
        private bool _leaveToLoadingInProgress;
        private Stopwatch mapLoadingStopwatch;
        private bool isPlayingMapLoadingMusic;
        private float mapLoadingMusicDuration;
        private AudioSource mapLoadingFirstSource;
        private GameObject mapLoadingFirstGO;
        private bool riserPlayed;
        private bool finalPlayed;
        private bool loopPlayed;
        private bool mapLoadingComplete;
        private float mapLoadingCompleteTime;
        public AudioClip[] DeathSounds;
        public AnimationClip[] flybyWinAnimations;
        [Tooltip("Текстура луча (градиент вдоль линии). Пусто — процедурный fallback.")]
        public Texture2D BulletTracerTexture;
        public ParticleSystem MuzzleFlashPistolPrefab;
        public ParticleSystem MuzzleFlashDefaultPrefab;
        [Tooltip("Отражения выстрела от стен (отключено — звучит как второй выстрел).")]
        public bool FireAcousticsReflectionsEnabled;
        public Texture2D GrenadeHitTexture;
        public AudioClip[] GrenadeExplosionSounds;
        public AudioClip[] GrenadeRicochetSounds;
        public AudioClip[] weaponDropGunSounds;
        public AudioClip[] weaponDropPistolSounds;
        public AudioClip[] weaponDropRifleSounds;
        public AudioClip[] weaponDropSniperSounds;
        public AudioClip[] weaponDropStoneSurfaceSounds;
        public AudioClip[] weaponDropMetalSurfaceSounds;
        public AudioClip[] weaponDropWoodSurfaceSounds;
        public AudioClip[] weaponDropSandSurfaceSounds;
        public AudioClip[] weaponDropWaterSurfaceSounds;
        public AudioClip weaponPickupSound;
        public const int MapVoteSlotCount = 9;

        /// <summary>
        /// Only forwards to the HUD. When InGameUI.instance is null the event is dropped, not
        /// queued like killfeed entries.
        /// </summary>
        public void OnPlayerKilled(string killerNickname, int killerId, string avatarUrl)
        {
            if (InGameUI.instance != null)
                InGameUI.instance.ShowKillerPanel(killerNickname, killerId, avatarUrl);
        }

        /// <summary>Показать панель «Вас убил…» с аватаром убийцы, кланом и уроном.</summary>
        public void OnPlayerKilledFull(string killerNickname, int killerId, string avatarUrl, string killerClan, int damageToKiller, int damageFromKiller, string fonMiniUrl, int fonMiniOn, int killerWeaponId, string killerWeaponName, int killerWeaponSkinId = -1, MultiplayerPlayer killerPhotonPlayer = null, float autoHideSeconds = 3f)
        {
            // Same forwarding as OnPlayerKilled with the full set of killer details. It is
            // silently skipped when no HUD instance exists.
            if (InGameUI.instance != null)
                InGameUI.instance.ShowKillerPanelFull(killerNickname, killerId, avatarUrl, killerClan, damageToKiller, damageFromKiller, fonMiniUrl, fonMiniOn, killerWeaponId, killerWeaponName, killerWeaponSkinId, killerPhotonPlayer, autoHideSeconds);
        }

        /// <summary>
        /// Applies the server's team scores only in TDM and only when both teamRedScore and
        /// teamBlueScore are present. A payload carrying just one of them changes nothing, e.g.
        /// {"teamRedScore":5} leaves both scores as they are.
        /// </summary>
        private void ApplyTdmTeamScoresFromServer(JObject data)
        {
            if (!IsTdmGameMode() || data == null)
                return;
            if (data["teamRedScore"] == null || data["teamBlueScore"] == null)
                return;

            SyncTdmTeamScoresFromServer(SafeJsonInt(data["teamRedScore"], 0), SafeJsonInt(data["teamBlueScore"], 0));
        }

        /// <summary>Явная синхронизация TDM-счёта с сервера.</summary>
        public void SyncTdmTeamScoresFromServer(int red, int blue)
        {
            // Local team scores are written first, so the TDM component's refresh reads the new
            // values. Without a TDM component in the scene, the HUD is refreshed directly instead.
            // FindFirstObjectByType searches the scene on every call.
            if (!IsTdmGameMode())
                return;

            MultiplayerTeamsExtensions.ApplyTeamScoreLocal(MultiplayerTeams.Team.red, red);
            MultiplayerTeamsExtensions.ApplyTeamScoreLocal(MultiplayerTeams.Team.blue, blue);
            var tdm = UnityEngine.Object.FindFirstObjectByType<TDM>();
            if (tdm != null)
            {
                tdm.ForceRefreshTeamScores();
                tdm.NotifyTeamScoreChanged();
            }
            else if (InGameUI.instance != null)
                InGameUI.instance.RefreshTeamScoreHud();
        }

        public override void OnRoomPropertiesChanged(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
        {
            // The match clock counts from the start that the master writes to the room (GG.StartGameLogic).
            if (propertiesThatChanged != null && propertiesThatChanged.ContainsKey("StartTime"))
                StartTime = System.Convert.ToInt32(propertiesThatChanged["StartTime"]);
            // The room server sends the team score as the room's properties.
            if (propertiesThatChanged != null && (propertiesThatChanged.ContainsKey("teamredscore") || propertiesThatChanged.ContainsKey("teambluescore"))
                && InGameUI.instance != null)
                InGameUI.instance.RefreshTeamScoreHud();
        }

        /// <summary>Матч TDM уже идёт (иначе второй вход = реконнект, не сброс).</summary>
        public bool IsTdmMatchSessionInProgress()
        {
            // A TDM session counts as running when the room's StartTime is positive, or when
            // either team already has a positive score. For example, StartTime 0 with red 0 and
            // blue 3 still returns true.
            if (!IsTdmGameMode() || MultiplayerNetwork.room == null || MultiplayerNetwork.room.CustomProperties == null)
                return false;
            if (MultiplayerNetwork.room.CustomProperties.ContainsKey("StartTime"))
            {
                // If the StartTime value can't be converted, the exception is swallowed and the
                // team-score check decides instead.
                try
                {
                    if (System.Convert.ToInt32(MultiplayerNetwork.room.CustomProperties["StartTime"]) > 0)
                        return true;
                }
                catch { }
            }
            if (MultiplayerTeamsExtensions.GetTeamScore(MultiplayerTeams.Team.red) > 0 ||
                MultiplayerTeamsExtensions.GetTeamScore(MultiplayerTeams.Team.blue) > 0)
                return true;
            return false;
        }

        /// <summary>Отправка убийства на игровой сервер.</summary>
        public void ReportPlayerKillToGameServer(int killerUserId, string weaponName, string killerNick = null, string victimNick = null, int killerWeaponId = -1,
            int killerPhotonId = 0, int victimPhotonId = 0, string killerTeam = null, string victimTeam = null, int explicitVictimId = 0, string victimBotUserId = null,
            string killerBotUserId = null, string assistNick = null, int assistPhotonId = 0, bool headshot = false, bool wallbang = false, Vector3? victimWorldPos = null,
            string killEventId = null)
        {
            // Resolves the victim's user id. A bot victim always sends 0 here and is identified by
            // victimBotUserId instead. For a human victim without an explicit id (and a
            // non-negative photon id), the local player's own id is used.
            int explicitVid = explicitVictimId;
            if (!string.IsNullOrEmpty(victimBotUserId))
                explicitVid = 0;
            else if (explicitVid <= 0 && victimPhotonId >= 0 && string.IsNullOrEmpty(victimBotUserId))
            {
                // Lookup order for the local id: ProfileManager, then SessionManager, then the
                // stored "UserID" value, then the player's "userId" custom property. Each later
                // source is tried only while the id is still zero or negative.
                int vuid = explicitVid;
                if (ProfileManager.instance != null)
                    vuid = ProfileManager.instance.userId;
                else if (SessionManager.HasUserId)
                    vuid = SessionManager.ResolveUserId();
                if (vuid <= 0)
                    vuid = SessionManager.GetStoredInt("UserID", 0);
                if (vuid <= 0 && MultiplayerNetwork.player != null && MultiplayerNetwork.player.CustomProperties != null &&
                    MultiplayerNetwork.player.CustomProperties.ContainsKey("userId"))
                {
                    try { vuid = System.Convert.ToInt32(MultiplayerNetwork.player.CustomProperties["userId"]); }
                    catch { }
                }
                explicitVid = vuid;
            }
            // With neither a positive human id nor a bot uid, the kill cannot be attributed. It is
            // logged and not sent.
            if (explicitVid <= 0 && string.IsNullOrEmpty(victimBotUserId))
            {
                UnityEngine.Debug.LogWarning("[BM] gn_player_kill не отправлен: victim userId=0");
                return;
            }

            // The stats flag is decided per killer weapon id and always sent, so the server sees
            // it as true or false.
            var weaponStatsEnabled = ShouldCollectWeaponStats(killerWeaponId);

            var data = new JObject
            {
                ["type"] = "gn_player_kill",
                ["killerId"] = killerUserId,
                ["victimId"] = explicitVid > 0 ? explicitVid : victimPhotonId,
                ["weaponName"] = weaponName ?? "",
                ["killerNick"] = killerNick ?? "",
                ["victimNick"] = victimNick ?? "",
                ["killerWeaponId"] = killerWeaponId,
                ["killerPhotonId"] = killerPhotonId,
                ["victimPhotonId"] = victimPhotonId,
                ["collectWeaponStats"] = weaponStatsEnabled
            };
            // Optional fields are added only when set, so the server sees them as absent rather
            // than as empty strings, zeros or false.
            if (!string.IsNullOrEmpty(killEventId))
                data["killEventId"] = killEventId;
            if (!string.IsNullOrEmpty(killerTeam)) data["killerTeam"] = killerTeam;
            if (!string.IsNullOrEmpty(victimTeam)) data["victimTeam"] = victimTeam;
            if (!string.IsNullOrEmpty(victimBotUserId)) data["victimBotUserId"] = victimBotUserId;
            if (!string.IsNullOrEmpty(killerBotUserId)) data["killerBotUserId"] = killerBotUserId;
            if (headshot) data["headshot"] = true;
            if (wallbang) data["wallbang"] = true;
            if (!string.IsNullOrEmpty(assistNick)) data["assistNick"] = assistNick;
            if (assistPhotonId != 0) data["assistPhotonId"] = assistPhotonId;
            // Victim position comes from the argument, or else from the local player's TagObject
            // GameObject. When neither exists, victimPos is left out of the payload entirely
            // rather than sent as the origin.
            Vector3 vp = victimWorldPos ?? Vector3.zero;
            if (victimWorldPos == null)
            {
                var vgo = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as UnityEngine.GameObject : null;
                if (vgo != null) vp = vgo.transform.position;
            }
            if (victimWorldPos != null || (MultiplayerNetwork.player?.TagObject as UnityEngine.GameObject) != null)
            {
                data["victimPos"] = new JObject { ["x"] = vp.x, ["y"] = vp.y, ["z"] = vp.z };
            }
            // The room message is only a fallback, used when the game-server send reports failure
            // and the client is in a room.
            if (!SendGameServerPayload(data) && MultiplayerNetwork.inRoom)
                MultiplayerNetwork.SendServerMessage(data);
        }

        /// <summary>
        /// Empties the once-per-uid guard, so bots with the same uids can be reported dead again.
        /// </summary>
        public static void ClearReportedDeadBots()
        {
            _reportedDeadBotUids.Clear();
        }

        /// <summary>Мастер: бот умер локально (урон/взрыв) — сообщить серверу (один раз на uid).</summary>
        public void ReportBotDeadToGameServer(string victimBotUserId, string victimNick = null)
        {
            // Only the master client reports bot deaths. Add returning false means this uid was
            // already reported, so duplicates are ignored.
            if (string.IsNullOrEmpty(victimBotUserId) || !MultiplayerNetwork.isMasterClient)
                return;
            if (!_reportedDeadBotUids.Add(victimBotUserId))
                return;
            var payload = new JObject
            {
                ["type"] = "gn_bm_bot_dead",
                ["victimBotUserId"] = victimBotUserId
            };
            if (!string.IsNullOrEmpty(victimNick))
                payload["victimNick"] = victimNick;
            // If neither route can send (game-server send failed and not in a room), the uid is
            // removed again so a later call can retry the report.
            if (!SendGameServerPayload(payload))
            {
                if (MultiplayerNetwork.inRoom)
                    MultiplayerNetwork.SendServerMessage(payload);
                else
                    _reportedDeadBotUids.Remove(victimBotUserId);
            }
        }

        /// <summary>Мастер: полный ростер слотов ботов.</summary>
        public void ReportBotRosterToGameServer(int botCount, List<(int slot, string team, string nick)> slots)
        {
            // Nothing is sent for a zero or negative bot count. A null slot list sends an empty
            // array, and a null nick becomes "".
            if (!MultiplayerNetwork.isMasterClient || botCount <= 0)
                return;
            var arr = new JArray();
            if (slots != null)
            {
                foreach (var tuple in slots)
                {
                    arr.Add(new JObject
                    {
                        ["slot"] = tuple.slot,
                        ["team"] = tuple.team,
                        ["nick"] = tuple.nick ?? ""
                    });
                }
            }
            var payload = new JObject
            {
                ["type"] = "gn_bm_bot_roster",
                ["botCount"] = botCount,
                ["slots"] = arr
            };
            if (!SendGameServerPayload(payload) && MultiplayerNetwork.inRoom)
                MultiplayerNetwork.SendServerMessage(payload);
        }

        /// <summary>Мастер: отметить ботов enemyTeam как мёртвых на сервере.</summary>
        public void ReportBmEliminationSyncToGameServer(string[] deadBotUids, string enemyTeam)
        {
            // Null or empty uids are skipped, so the server receives only real ids. The whole call
            // is skipped without an enemy team.
            if (!MultiplayerNetwork.isMasterClient || string.IsNullOrEmpty(enemyTeam))
                return;
            var arr = new JArray();
            if (deadBotUids != null)
            {
                for (int i = 0; i < deadBotUids.Length; i++)
                {
                    if (!string.IsNullOrEmpty(deadBotUids[i]))
                        arr.Add(deadBotUids[i]);
                }
            }
            var payload = new JObject
            {
                ["type"] = "gn_bm_sync_elimination",
                ["enemyTeam"] = enemyTeam,
                ["deadBotUids"] = arr
            };
            if (!SendGameServerPayload(payload) && MultiplayerNetwork.inRoom)
                MultiplayerNetwork.SendServerMessage(payload);
        }

        /// <summary>Сообщить серверу выбранную сторону.</summary>
        public void ReportTeamToGameServer(string team)
        {
            // Dropped outside a room, or for an empty or "none" team. The team is lowercased
            // ("Red" becomes "red"), and unlike the kill reports there is no room-message
            // fallback.
            if (!MultiplayerNetwork.inRoom)
                return;
            if (string.IsNullOrEmpty(team) || team == "none")
                return;
            SendGameServerPayload(new JObject
            {
                ["type"] = "gn_select_team",
                ["team"] = team.ToLowerInvariant()
            });
        }

        /// <summary>Показать отложенные записи килфида, когда HUD доступен.</summary>
        public static void FlushPendingKillfeedEntries()
        {
            // With an empty queue or no active HUD, the queued entries stay in place for a later
            // flush.
            if (_pendingKillfeedEntries.Count == 0)
                return;
            var hud = InGameUI.GetActiveInstance();
            if (hud == null)
                return;
            // The queue is copied and cleared before entries are added to the HUD, so the loop
            // works on a fixed snapshot.
            var snapshot = _pendingKillfeedEntries.ToArray();
            _pendingKillfeedEntries.Clear();
            foreach (var e in snapshot)
            {
                // Icons are resolved at flush time, not at queue time, so they use the weapon list
                // available when the HUD appears.
                Sprite icon = null;
                icon = ResolveKillfeedWeaponIcon(e.KillerWeaponId, e.WeaponName);
                hud.AddKillfeedEntry(e.KillerNick, e.VictimNick, icon, e.KillerPhotonId, e.VictimPhotonId, null, e.Headshot, e.Wallbang, string.IsNullOrEmpty(e.AssistNick) ? null : e.AssistNick, e.AssistPhotonId, e.KillEventId);
            }
        }

        public static void ShowKillfeedFromServer(string killerNick, string victimNick, int killerWeaponId, int killerPhotonId, int victimPhotonId, bool headshot = false, bool wallbang = false, string assistNick = null, int assistPhotonId = 0, string weaponName = null, string killEventId = null)
        {
            // An entry missing either nick is discarded outright, whether or not a HUD exists.
            if (string.IsNullOrEmpty(killerNick) || string.IsNullOrEmpty(victimNick))
                return;

            var hud = InGameUI.GetActiveInstance();
            if (hud == null)
            {
                // Oldest-first eviction keeps the queue at MaxPendingKillfeedEntries, so a long
                // period without a HUD never grows it past the cap.
                if (_pendingKillfeedEntries.Count >= MaxPendingKillfeedEntries)
                    _pendingKillfeedEntries.RemoveAt(0);

                _pendingKillfeedEntries.Add(new PendingKillfeedEntry
                {
                    KillerNick = killerNick,
                    VictimNick = victimNick,
                    KillerWeaponId = killerWeaponId,
                    WeaponName = weaponName,
                    KillerPhotonId = killerPhotonId,
                    VictimPhotonId = victimPhotonId,
                    Headshot = headshot,
                    Wallbang = wallbang,
                    AssistNick = assistNick,
                    AssistPhotonId = assistPhotonId,
                    KillEventId = killEventId
                });
                return;
            }

            Sprite icon = ResolveKillfeedWeaponIcon(killerWeaponId, weaponName);
            hud.AddKillfeedEntry(killerNick, victimNick, icon, killerPhotonId, victimPhotonId, null, headshot, wallbang, string.IsNullOrEmpty(assistNick) ? null : assistNick, assistPhotonId, killEventId);
        }

        /// <summary>
        /// A name match wins over the id. The first weapon matching by trimmed case-insensitive
        /// name, or by NormalizeWeaponName, that has a white icon is used. A matching weapon
        /// without an icon does not stop the search. Only after that does weaponId index
        /// AllGameWeapons directly; otherwise the result is null.
        /// </summary>
        private static Sprite ResolveKillfeedWeaponIcon(int weaponId, string weaponName)
        {
            if (instance == null || instance.AllGameWeapons == null)
                return null;

            string request = weaponName?.Trim();
            if (!string.IsNullOrEmpty(request))
            {
                string normalizedRequest = NormalizeWeaponName(request);
                for (int i = 0; i < instance.AllGameWeapons.Length; i++)
                {
                    var weapon = instance.AllGameWeapons[i];
                    if (weapon == null || string.IsNullOrEmpty(weapon.WeaponName))
                        continue;

                    string candidate = weapon.WeaponName.Trim();
                    if (string.Equals(candidate, request, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(NormalizeWeaponName(candidate), normalizedRequest, StringComparison.Ordinal))
                    {
                        var iconByName = weapon.GetIconWhite();
                        if (iconByName != null)
                            return iconByName;
                    }
                }
            }

            if (weaponId >= 0 && weaponId < instance.AllGameWeapons.Length)
            {
                var weapon = instance.AllGameWeapons[weaponId];
                if (weapon != null)
                {
                    var iconById = weapon.GetIconWhite();
                    if (iconById != null)
                        return iconById;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased with invariant rules, e.g. "M4 A1" and "m4-a1"
        /// both become "m4a1". The buffer is sized to the input, since the output can never be
        /// longer.
        /// </summary>
        private static string NormalizeWeaponName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            char[] chars = new char[value.Length];
            int count = 0;
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                    chars[count++] = char.ToLowerInvariant(ch);
            }

            return new string(chars, 0, count);
        }
        public string PendingRoomMapName { get; private set; }

        public bool CasualMatchmakingMapPickDisabled { get; private set; }

        public event Action<GameType> CurrentGameTypeChanged;

        public bool IsTdmGameMode()
        {
            // Matches "TDM" case-sensitively, unlike the new2027 check below, so "tdm" does not
            // count as TDM here.
            return CurrentGameType != null && CurrentGameType.GameTypeLoadName == "TDM";
        }

        public bool IsNew2027GameMode()
        {
            return CurrentGameType != null && string.Equals(CurrentGameType.GameTypeLoadName, "new2027", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Includes inactive objects, so zones disabled earlier can be turned back on. Every
        /// Transform in the scene is scanned and matched by its exact "TDMzone" tag.
        /// </summary>
        private static void SetTdmZoneObjectsActive(bool active)
        {
            foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (t != null && string.Equals(t.gameObject.tag, "TDMzone", StringComparison.Ordinal))
                    t.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Out-of-range ids and empty weapon slots cost 0, as do grenades in TDM. Every other
        /// weapon takes its shop price.
        /// </summary>
        public int GetBombModeWeaponPrice(int weaponId)
        {
            if (AllGameWeapons == null || weaponId < 0 || weaponId >= AllGameWeapons.Length)
                return 0;
            var w = AllGameWeapons[weaponId];
            if (w == null)
                return 0;
            // TDM: гранаты бесплатны.
            if (IsTdmGameMode() && GrenadeUtil.IsGrenadeWeapon(w))
                return 0;
            return w.GetShopPrice();
        }

        /// <summary>Сравнение для сортировки: цена магазина, затем id.</summary>
        public static int CompareWeaponIdsByShopPrice(int weaponIdA, int weaponIdB)
        {
            // Without an instance no prices are known, so the order is by id alone. Equal prices
            // also fall back to id, e.g. id 3 and id 5 both at 200 sort with id 3 first.
            if (instance == null)
                return weaponIdA.CompareTo(weaponIdB);
            var pa = instance.GetBombModeWeaponPrice(weaponIdA);
            var pb = instance.GetBombModeWeaponPrice(weaponIdB);
            if (pa != pb)
                return pa.CompareTo(pb);
            return weaponIdA.CompareTo(weaponIdB);
        }

        /// <summary>Отсортировать список id оружия по возрастанию цены.</summary>
        public static void SortWeaponIdsByPriceAscending(List<int> weaponIds)
        {
            // A null list or one with fewer than two ids needs no sorting. Sort uses the
            // price-then-id comparison in place.
            if (weaponIds == null || weaponIds.Count < 2)
                return;
            weaponIds.Sort(CompareWeaponIdsByShopPrice);
        }

        public bool IsWeaponAllowedInShop(int weaponArrayIndex)
        {
            // An id is allowed when it is in range, its slot is not null, and it is not in
            // NotAllowedWeapons. A null NotAllowedWeapons restricts nothing.
            if (AllGameWeapons == null || weaponArrayIndex < 0 || weaponArrayIndex >= AllGameWeapons.Length)
                return false;
            if (AllGameWeapons[weaponArrayIndex] == null)
                return false;
            return NotAllowedWeapons == null || !NotAllowedWeapons.Contains(weaponArrayIndex);
        }

        /// <summary>
        /// Shop rules apply first. Teams other than red and blue are unrestricted, and pistols and
        /// bombs are open to both teams.
        /// </summary>
        public bool IsWeaponAllowedForTeam(int weaponId, MultiplayerTeams.Team team)
        {
            if (!IsWeaponAllowedInShop(weaponId))
                return false;

            if (team != MultiplayerTeams.Team.red && team != MultiplayerTeams.Team.blue)
                return true;

            // Indexing is safe here because IsWeaponAllowedInShop has already checked the range
            // and that the slot is not null.
            var w = AllGameWeapons[weaponId];
            if (w.WeaponType == WeaponClass.Pistol || w.WeaponType == WeaponClass.Bomb)
                return true;

            WeaponDefinition weaponDef = null;
            if (weaponAssets != null)
            {
                // The loop does not break, so when several definitions share a weaponId, the last
                // one in weaponAssets decides.
                for (int i = 0; i < weaponAssets.Length; i++)
                {
                    var asset = weaponAssets[i];
                    if (asset != null && asset.weaponId == weaponId)
                        weaponDef = asset;
                }
            }

            // A weapon with no matching definition is buyable by both teams. Otherwise the
            // definition's canBuyRed or canBuyBlue flag decides.
            if (weaponDef == null)
                return true;

            return team == MultiplayerTeams.Team.red ? weaponDef.canBuyRed : weaponDef.canBuyBlue;
        }
    }
}
