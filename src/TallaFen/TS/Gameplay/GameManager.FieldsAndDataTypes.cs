/*
 * Holds the game manager's tunable match settings: timing, rounds, economy, loading-banner layout,
 * tracers, muzzle flash and firing acoustics. It also keeps cached map-vote, phase-sequence and
 * killfeed state, and the coroutine that leaves a match. Leaving follows a fixed order: raise the
 * in-progress flag, show a wait overlay, report the abandon to the server and clear the UI. If in
 * a room, it drops weapons, destroys its own network objects, leaves and waits up to 8 seconds. It
 * then clears settings, unloads gameplay scenes and opens Loading. MapSettings, GameType and
 * Weapon are serializable records; Weapon also resolves icons and shop prices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using YandexMobileAds.Base;
using Screen = UnityEngine.Screen;
using Slider = UnityEngine.UI.Slider;
using Toggle = UnityEngine.UI.Toggle;

namespace TallaFen.TS.Gameplay {
    public partial class GameManager : MultiplayerBehaviour {
        public string GameName = "";
        /// <summary>
        /// A byte, so values above 255 cannot be stored.
        /// </summary>
        public byte MaxPlayers = 20;

        /// <summary>
        /// Starts at -1, which lies outside any list index; only this class can set it.
        /// </summary>
        public int PendingRoomMapListIndex { get; private set; } = -1;

        public float GameTimeLimit = 0.1f;

        public float GameScoreLimit = 0.1f;

        public int MaxVehicles = 2;

        public float RespawnDelay = 5f;

        public float RoundTime = 120f;

        public int MaxRoundsToWin = 8;

        public int StartMoney = 800;

        public int WarmupMoney = 16000;

        public int BombPlantReward = 300;

        public int BombDefuseReward = 350;

        public int KillReward = 150;

        public int WinReward = 3250;

        public int LoseReward = 1400;

        public string LoadingBannerBlockId = "<loading-banner-block-id>";

        public string RuStoreLoadingBannerBlockId = "<rustore-loading-banner-block-id>";

        public AdPosition LoadingBannerPosition = AdPosition.BottomCenter;

        public int LoadingBannerWidth = 728;

        public int LoadingBannerHeight = 90;

        [Tooltip("В Editor/PC показать цветную полоску вместо Yandex (реклама только Android/iOS).")]
        public bool ShowEditorLoadingBannerPlaceholder = true;

        int ServerRotationIndex = -1;

        public List<int> NotAllowedWeapons = new List<int>();

        [Tooltip("Когда экран загрузки/чёрный экран показывается — фризим управление на это время (сек).")]
        [SerializeField] float LoadingTransitionFreezeSec = 6f;

        public int PlayerSecondaryWeapon = 4;
        [Tooltip("WeaponID ножа по умолчанию (индекс в AllGameWeapons), если у игрока нет выбранного скина.")]
        public int DefaultKnifeWeaponId = -1;
        public int TdmCreateBotCount = 3;
        public bool AllowLoadout = true;
        public bool CanSpawnVehicles = true;
        public float GameTimeLeft = 1f;
        int _pendingTimerUiAfterLoad = -1;

        public float EndGameTime = 15f;
        /// <summary>
        /// Readonly, so the same list object lives as long as the component and only its contents
        /// change.
        /// </summary>
        readonly List<MatchRewardEntry> _pendingMatchRewards = new List<MatchRewardEntry>();
        bool _matchXpEnabled = true;
        /// <summary>
        /// Map-vote counts are cached two ways, keyed by string and keyed by int index. The winner
        /// and local-vote indices start at -1, below any list index.
        /// </summary>
        Dictionary<string, int> _cachedMapVoteCounts = new Dictionary<string, int>();
        int _cachedMapVoteWinnerIndex = -1;
        int _cachedLocalMapVoteIndex = -1;
        Dictionary<int, int> _cachedMapVoteCountsByIndex = new Dictionary<int, int>();
        int _lastGnLoadNextMapIndex = -1;
        int _activeMapListIndex = -1;

        public float WarmupTime = 40f;
        /// <summary>
        /// Phase tracking starts empty: no known phase string, sequence -1 (below any non-negative
        /// sequence number) and no room name to scope it.
        /// </summary>
        string _knownBmServerPhase = "";
        long _lastBmPhaseSeq = -1;
        string _bmPhaseSequenceRoom = "";

        public string mapButtonPrefabPath = "UI/btn_select_map1";
        public float LoadingScreenDelay = 10f;
        [Tooltip("Пауза после загрузки карты перед спавн-меню (сек). Даёт UDP/Photon подтянуть других игроков при late join.")]
        public float MapEntrySyncDelay = 1f;
        public float BackgroundZoomDuration = 0.1f;
        public float BackgroundZoomScale = 1f;
        /// <summary>
        /// mutedSources is a plain list, while the base-volume map stores one float per AudioSource
        /// key, so each source appears there at most once.
        /// </summary>
        List<AudioSource> mutedSources = new List<AudioSource>();
        readonly Dictionary<AudioSource, float> mapMusicSourceBaseVolumes = new Dictionary<AudioSource, float>();

        public bool BulletTracersEnabled = true;
        public float BulletTracerWidth = 0.0025f;
        [Tooltip("Множитель ширины для пистолета (чтобы луч был заметнее).")]
        public float BulletTracerPistolWidthMultiplier = 1f;
        public float BulletTracerDuration = 0.12f;
        public Color BulletTracerColor = new Color(1f, 0.76f, 0.24f, 1f);
        public float MuzzleFlashLifetime = 0.32f;

        public bool FireAcousticsRoomReverbEnabled = true;
        public int FireAcousticsMaxReflections = 4;
        /// <summary>
        /// ~0 sets every bit, so acoustics rays consider all layers by default.
        /// </summary>
        public LayerMask FireAcousticsLayerMask = ~0;
        public float FireAcousticsMaxRayDistance = 28f;
        /// <summary>
        /// 343 is the speed of sound in air in metres per second.
        /// </summary>
        public float FireAcousticsSpeedOfSound = 343f;
        public float FireAcousticsReflectionGain = 0.42f;
        public float FireAcousticsMaxReflectionDelay = 0.55f;
        [Tooltip("Если клип сам по себе громкий (peak) — доп. приглушение.")]
        public float LoudFireClipAttenuation = 0.5f;
        public float LoudFireClipPeakThreshold = 0.28f;

        /// <summary>
        /// A value-type record of one kill event. It holds both nicknames and ids, the weapon by id
        /// and name, headshot and wallbang flags, an optional assister and an event id string.
        /// </summary>
        struct PendingKillfeedEntry {
            public string KillerNick;
            public string VictimNick;
            public int KillerWeaponId;
            public string WeaponName;
            public int KillerPhotonId;
            public int VictimPhotonId;
            public bool Headshot;
            public bool Wallbang;
            public string AssistNick;
            public int AssistPhotonId;
            public string KillEventId;
        }

        /// <summary>
        /// These sets and the killfeed buffer are static. They are shared by every GameManager
        /// instance and outlive scene loads for the life of the app domain, and each set keeps a
        /// given string only once.
        /// </summary>
        static readonly HashSet<string> _reportedDeadBotUids = new HashSet<string>();

        static readonly HashSet<string> _warnedMissingSpawnTeam = new HashSet<string>();

        static readonly List<PendingKillfeedEntry> _pendingKillfeedEntries = new List<PendingKillfeedEntry>();

        IEnumerator LeaveMatchAndGoToLoadingSceneCoroutine()
        {
            // Raised first and lowered only at the end of LoadLoadingSceneAfterLeave.
            _leaveToLoadingInProgress = true;
            PlayerStatusManager statusManager = PlayerStatusManager.Instance;

            try
            {
                // Each step sits in its own try/catch, so a failure is logged and the leave
                // carries on to the next step.
                try
                {
                    statusManager?.ShowWaitOverlay();
                }
                catch (Exception overlayException)
                {
                    Debug.LogWarning("[GameManager] Не удалось показать overlay выхода: " + overlayException.Message);
                }

                // Ingame is cleared before the server notice and the room teardown that follow.
                Ingame = false;

                try
                {
                    // The abandon message is sent only when a client exists and reports it can
                    // send. activeMatchRoom is emptied only on that path, so if sending throws, it
                    // stays set.
                    if (statusManager != null
                        && statusManager.webSocketClient != null
                        && statusManager.webSocketClient.IsReadyToSend)
                    {
                        JObject abandon = new JObject
                        {
                            ["type"] = "abandon_match",
                        };
                        statusManager.webSocketClient.SendServerMessage(abandon, null);
                        statusManager.activeMatchRoom = "";
                    }
                }
                catch (Exception mmAbandonException)
                {
                    Debug.LogWarning("[GameManager] Не удалось уведомить matchmaking при выходе: " + mmAbandonException.Message);
                }

                if (InGameUI.instance != null)
                {
                    InGameUI.instance.ClearSpawnMenuCards();
                    InGameUI.instance.ClearKillfeed();
                }

                if (MultiplayerNetwork.inRoom)
                {
                    Debug.Log("[GameManager] LeaveMatchAndGoToLoadingScene: начинаю LeaveRoom.");

                    try
                    {
                        // Weapons are dropped before the player's network objects are destroyed
                        // and before the room is left.
                        DropWeaponsBeforeDisconnect();
                    }
                    catch (Exception dropException)
                    {
                        Debug.LogError("[GameManager] DropWeaponsBeforeDisconnect failed during leave: " + dropException.Message + "\n" + dropException.StackTrace);
                    }

                    try
                    {
                        if (MultiplayerNetwork.player != null)
                        {
                            // Destroys objects belonging to the local player's ID, and only when a
                            // local player object exists.
                            MultiplayerNetwork.DestroyPlayerObjects(MultiplayerNetwork.player.ID);
                        }
                    }
                    catch (Exception destroyException)
                    {
                        Debug.LogWarning("[GameManager] Не удалось удалить Photon-объекты при выходе: " + destroyException.Message);
                    }

                    try
                    {
                        MultiplayerNetwork.LeaveRoom();
                    }
                    catch (Exception leaveException)
                    {
                        Debug.LogError("[GameManager] MultiplayerNetwork.LeaveRoom failed: " + leaveException.Message + "\n" + leaveException.StackTrace);
                    }

                    // Real time keeps this wait running even when Time.timeScale is 0. The loop
                    // yields one frame at a time and stops once the room is gone or 8 seconds
                    // pass.
                    float leaveStart = Time.realtimeSinceStartup;
                    while (MultiplayerNetwork.inRoom && Time.realtimeSinceStartup - leaveStart < 8f)
                        yield return null;

                    if (MultiplayerNetwork.inRoom)
                    {
                        Debug.LogWarning("[GameManager] LeaveRoom не подтвердился за 8 секунд; продолжаю переход в Loading.");
                    }
                }

                try
                {
                    ClearMatchSettings();
                }
                catch (Exception clearException)
                {
                    Debug.LogError("[GameManager] ClearMatchSettings failed: " + clearException.Message + "\n" + clearException.StackTrace);
                    // If clearing settings throws, any map scene load is cancelled with argument
                    // true instead.
                    CancelMapSceneLoad(true);
                }

                try
                {
                    // Additively loaded gameplay scenes are unloaded here, before the single-mode
                    // load of Loading replaces every open scene.
                    UnloadAdditiveGameplayScenes();
                }
                catch (Exception unloadException)
                {
                    Debug.LogError("[GameManager] Не удалось выгрузить игровые UI-сцены: " + unloadException.Message + "\n" + unloadException.StackTrace);
                }
            }
            finally
            {
                // The finally block makes the Loading-scene attempt run when the iterator
                // finishes, including when an exception escapes an unguarded line.
                LoadLoadingSceneAfterLeave(statusManager);
            }
        }

        void LoadLoadingSceneAfterLeave(PlayerStatusManager statusManager)
        {
            // Time scale is reset first so the Loading scene does not start paused or slowed.
            Time.timeScale = 1f;
            try
            {
                statusManager?.ForceHideWaitOverlay();
                // Loading state is reset before the scene load is requested.
                LoadingScript.ResetForNewLoadingScene();
                Debug.Log("[GameManager] Переход в сцену Loading.");
                SceneManager.LoadScene("Loading");
            }
            catch (Exception loadException)
            {
                Debug.LogError("[GameManager] Не удалось завершить выход в Loading: " + loadException.Message + "\n" + loadException.StackTrace);
            }
            // Outside the try, so the flag is lowered even when loading fails.
            _leaveToLoadingInProgress = false;
        }
    }

    [Serializable]
    public class MapSettings {
        public string MapName;
        public Sprite MapLoadImage;
        public Sprite BackgroundImage;
        public Sprite SceneImage;
        public bool AllowVehicles;
        public Sprite MinimapImage;
        public GameObject MapPrefab;
        public GameObject MapButtonPrefab;
        public AudioClip MainAudioClip;
        public EventReference AmbientFmodEvent;

        public void EnsureAudioSourceExists(GameObject parent) { /* no-op */ }
    }

    [Serializable]
    public class GameType {
        public string GameTypeFullName;
        public string GameTypeLoadName;
        public string GameTypeDescription;
        public Behaviour GameTypeBehaviour;
        public bool ScoreLimitEnabled;
        /// <summary>
        /// Time limits default to on and score limits to off.
        /// </summary>
        public bool TimeLimitEnabled = true;
        public int[] availableMapIndices;
        public string buttonName;
    }
    [Serializable]
    public class Weapon {
        public string WeaponName;
        public WeaponClass WeaponType;
        public GameObject FirstPersonPrefab;
        public GameObject ThirdPersonPrefab;
        [Tooltip("Модель на земле при дропе (СКМ). Если пусто — ThirdPersonPrefab или WorldModel на PlayerWeapon.")]
        public GameObject WorldDropPrefab;
        [Tooltip("Мировая модель гранаты при броске (HE_world и т.д.).")]
        public GameObject GrenadeWorldPrefab;
        public Sprite WeaponIcon;
        [Tooltip("Иконка с обводкой (line): свайп-HUD, карточки оружия в магазине.")]
        public Sprite WeaponIconLine;
        [Tooltip("Белая силуэтная иконка: килфид, weapon wheel, лоадаут в шопе.")]
        public Sprite WeaponIconWhite;
        public bool canAim;
        [Tooltip("Optional Animator states used instead of the standard aim reticle.")]
        public string aimAnimationApproachState;
        public string aimAnimationIdleState;
        public string aimAnimationExitState;
        [Tooltip("Цена в магазине BM/TDM. 0 = автодефолт по классу оружия.")]
        public int shopPrice;

        /// <summary>
        /// Returns plain WeaponIcon with no fallback, unlike the line and white getters below.
        /// </summary>
        public Sprite GetIconPreview()
        {
            return WeaponIcon;
        }

        /// <summary>Свайп-HUD: обводка line-иконка, иначе превью WeaponIcon.</summary>
        public Sprite GetIconLine()
        {
            return WeaponIconLine != null ? WeaponIconLine : WeaponIcon;
        }

        /// <summary>Килфид, weapon wheel: белая силуэт-иконка, иначе WeaponIcon.</summary>
        public Sprite GetIconWhite()
        {
            return WeaponIconWhite != null ? WeaponIconWhite : WeaponIcon;
        }

        /// <summary>
        /// A positive shopPrice wins, while zero or negative falls through. Grenades, found by
        /// class or by GrenadeUtil's check, take GrenadeUtil's default for their kind. Other
        /// classes use the table below, so a Rifle with shopPrice 0 costs 2700, and unlisted
        /// classes cost 0.
        /// </summary>
        public int GetShopPrice()
        {
            if (shopPrice > 0)
                return shopPrice;
            if (WeaponType == WeaponClass.Grenade ||
                GrenadeUtil.IsGrenadeWeapon(this))
                return GrenadeUtil.DefaultShopPrice(GrenadeUtil.GetKind(this));
            switch (WeaponType)
            {
                case WeaponClass.Pistol:
                    return 300;
                case WeaponClass.SubMachine:
                    return 1050;
                case WeaponClass.Shotgun:
                    return 1200;
                case WeaponClass.Rifle:
                    return 2700;
                case WeaponClass.Sniper:
                    return 4750;
                case WeaponClass.LightMachine:
                    return 5200;
                case WeaponClass.Launcher:
                    return 2200;
                default:
                    return 0;
            }
        }
    }
}
