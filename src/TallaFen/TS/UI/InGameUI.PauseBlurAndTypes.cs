/*
 * Turns a blur image effect on the camera that shows the UI on or off, according to a pause
 * request and a gameplay background request, and also declares the shared fields, nested types and
 * an avatar-loading coroutine for the partial InGameUI class. SetPauseBlurEnabled records the
 * pause request, and RefreshPauseBlurEffect matches both request flags to a camera. It picks the
 * camera through GetCurrentUiCamera, reuses or adds a BlurOptimized component, and records that
 * component in managedPauseBlurEffects. When no camera qualifies, it starts a single retry
 * coroutine instead. ReleasePauseBlurEffect disables every recorded component and forgets the
 * camera, so clearing both requests or switching cameras leaves no stray blur enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine.Networking;
using FMODUnity;
using UnityStandardAssets.ImageEffects;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        #region Pause blur

        /// <summary>
        /// On mobile platforms an enable request is dropped before pauseBlurRequested is touched,
        /// while a disable request still goes through; the refresh still honours
        /// gameplayBackgroundBlurRequested either way.
        /// </summary>
        private void SetPauseBlurEnabled(bool enabled)
        {
            if (Application.isMobilePlatform && enabled) return;
            pauseBlurRequested = enabled;
            RefreshPauseBlurEffect();
        }

        private void RefreshPauseBlurEffect()
        {
            // The blur stays on while either flag is set; only when both are false is a pending
            // retry stopped and every recorded effect disabled.
            if (!pauseBlurRequested && !gameplayBackgroundBlurRequested)
            {
                if (pauseBlurRetryCoroutine != null)
                {
                    StopCoroutine(pauseBlurRetryCoroutine);
                    pauseBlurRetryCoroutine = null;
                }
                ReleasePauseBlurEffect();
                return;
            }

            Camera cam = GetCurrentUiCamera();
            // No usable camera yet; the null check on the coroutine field keeps repeated refreshes
            // from stacking several retry coroutines.
            if (cam == null)
            {
                if (pauseBlurRetryCoroutine == null)
                    pauseBlurRetryCoroutine = StartCoroutine(RetryPauseBlurWhenCameraReady());
                return;
            }

            // Switching to another camera releases the old effect first, so the previous camera's
            // blur is switched off before the new camera is taken over.
            if (pauseBlurCamera != cam || pauseBlurEffect == null)
            {
                ReleasePauseBlurEffect();
                pauseBlurCamera = cam;
                pauseBlurEffect = cam.GetComponent<BlurOptimized>();
                if (pauseBlurEffect == null)
                {
                    // A freshly added component starts disabled, so it shows nothing until the
                    // shader and settings below are in place.
                    pauseBlurEffect = cam.gameObject.AddComponent<BlurOptimized>();
                    pauseBlurEffect.enabled = false;
                }
                // Reused and added components are both recorded, so ReleasePauseBlurEffect can
                // switch them off later.
                managedPauseBlurEffects.Add(pauseBlurEffect);
            }

            // Keeps a shader already set on the component, otherwise looks up Hidden/FastBlur by
            // name; when neither exists the blur is released and stays off.
            Shader blurShader = pauseBlurEffect.blurShader != null ? pauseBlurEffect.blurShader : Shader.Find("Hidden/FastBlur");
            if (blurShader == null)
            {
                Debug.LogError("[InGameUI] Не найден shader Hidden/FastBlur: блюр не может быть включён.");
                ReleasePauseBlurEffect();
                return;
            }

            pauseBlurEffect.blurShader = blurShader;
            // These settings are written on every refresh, so a reused component that had other
            // values is overwritten: downsample 2, three iterations, standard Gaussian, size
            // PauseBlurSize.
            pauseBlurEffect.downsample = 2;
            pauseBlurEffect.blurSize = PauseBlurSize;
            pauseBlurEffect.blurIterations = 3;
            pauseBlurEffect.blurType = BlurOptimized.BlurType.StandardGauss;
			pauseBlurEffect.enabled = true;
		}

		/// <summary>
		/// Components are disabled rather than destroyed, so an added BlurOptimized stays on its
		/// camera and is found again by GetComponent on the next refresh.
		/// </summary>
		private void ReleasePauseBlurEffect()
        {
            foreach (BlurOptimized blur in managedPauseBlurEffects)
            {
                if (blur != null) blur.enabled = false;
            }
            managedPauseBlurEffects.Clear();
            pauseBlurEffect = null;
            pauseBlurCamera = null;
        }

        /// <summary>
        /// Retries every 0.1 s of real time for at most 20 attempts, about 2 s, and
        /// WaitForSecondsRealtime keeps ticking while Time.timeScale is 0 during pause. The loop
        /// ends early when both requests are cleared or an effect gets attached. The field is
        /// cleared only after the loop, so the refresh calls inside it never start a second
        /// coroutine.
        /// </summary>
        private IEnumerator RetryPauseBlurWhenCameraReady()
        {
            for (int attempt = 0; attempt < 20 && (pauseBlurRequested || gameplayBackgroundBlurRequested); attempt++)
            {
                yield return new WaitForSecondsRealtime(0.1f);
                RefreshPauseBlurEffect();
                if (pauseBlurEffect != null) break;
            }
            pauseBlurRetryCoroutine = null;
        }

        /// <summary>
        /// Preference order: the current weapon's camera, then Camera.main, then the camera blurred
        /// last, then the deepest active camera that draws more than the weapon layer. Returns null
        /// when none qualifies, which sends the refresh into the retry path.
        /// </summary>
        private Camera GetCurrentUiCamera()
        {
            PlayerWeapon currentPlayerWeapon = PlayerWeaponManager.instance != null && PlayerWeaponManager.instance.CurrentWeapon != null ? PlayerWeaponManager.instance.CurrentWeapon.GetComponent<PlayerWeapon>() : null;
            Camera weaponCamera = currentPlayerWeapon != null ? currentPlayerWeapon.WeaponCamera : null;
            if (weaponCamera != null && weaponCamera.isActiveAndEnabled)
                return weaponCamera;

            Camera mainCamera = Camera.main;
            if (mainCamera != null && mainCamera.isActiveAndEnabled)
                return mainCamera;

            if (pauseBlurCamera != null && pauseBlurCamera.isActiveAndEnabled)
                return pauseBlurCamera;

            Camera[] cameras = Camera.allCameras;
            int weaponLayer = LayerMask.NameToLayer("WeaponLayer");
            // If no layer is named WeaponLayer the mask is 0, so the test below skips only cameras
            // whose culling mask is empty. Example: with the layer at index 9 the mask is 512, so
            // a camera with cullingMask 512 gives 0 and is skipped, while one with 513 passes.
            int weaponMask = weaponLayer >= 0 ? (1 << weaponLayer) : 0;
            Camera fallback = null;
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];
                if (cam == null || !cam.isActiveAndEnabled) continue;
                if ((cam.cullingMask & ~weaponMask) == 0) continue;
                if (fallback == null || cam.depth > fallback.depth)
                    fallback = cam;
            }
            return fallback;
        }

        #endregion
        /// <summary>
        /// Serializable so that the nickname, clan tag and avatar references can be assigned as one
        /// group in the Inspector.
        /// </summary>
        [Serializable]
		public class PlayerSpawnTemplate
        {
            public Text playerNickText;
            public Text playerClanTagText;
            public Image playerAvatarImage;
        }

        [SerializeField] private float bombDamageHudFadeSpeed = 5f;
        [SerializeField] private float bombDamageHudHoldTime = 1.4f;
        [SerializeField] private float spawnProtectionHudDuration = 3f;
        private List<Image> ammoImages = new List<Image>();
        private Color ammoNormalColor = Color.white;
        private Color ammoLowColor = Color.red;
        /// <summary>
        /// redTeamColor and blueTeamColor are team colours given as 0–1 floats. blueTeamColor
        /// equals MvpTeamBlue and chatBlueNameColor (146, 184, 255). The red one differs slightly
        /// from MvpTeamRed, which equals chatRedNameColor (255, 172, 90).
        /// </summary>
        private Color redTeamColor = new Color(0.9607843f, 0.64705884f, 0.3372549f);
        private Color blueTeamColor = new Color(0.57254905f, 0.72156864f, 1f);
        private Vector2 swipeStartPos = Vector2.zero;
        private int currentSelectedWheelSlot = -1;
        private int currentGrenadeTouchId = -1;
        private int lastGrenadeWeaponId = -1;
        private int lastGrenadeIconWeaponInstanceId = -1;
        private int lastGrenadeIconSkinId = int.MinValue;
        private Vector2 grenadeSwipeStartPos = Vector2.zero;

        #region === MVP PANEL ===

        private static readonly Color MvpTeamBlue = new Color(0.57254905f, 0.72156864f, 1f, 1f);
        private static readonly Color MvpTeamRed  = new Color(1f,           0.6745098f, 0.3529412f, 1f);

        private string _mvpRoundHeaderBase = "";
        public string PauseBannerBlockId = "YANDEX_PAUSE_BANNER_BLOCK_ID";
        public string RuStorePauseBannerBlockId = "RUSTORE_PAUSE_BANNER_BLOCK_ID";
        public bool ShowPauseBannerOnMobile = true;

        #endregion

        #region === KILLFEED ===

        private List<KillfeedEntry> activeKillfeedEntries = new List<KillfeedEntry>();
        public int MaxKillfeedEntries = 10;
        private readonly HashSet<string> _recentKillfeedSignatures = new HashSet<string>();
        private readonly List<(string Signature, float Time)> _recentKillfeedOrder = new List<(string Signature, float Time)>();
        private readonly HashSet<int> _announcedJoinPlayers = new HashSet<int>();
        private readonly HashSet<int> _announcedTeamPlayers = new HashSet<int>();
        private readonly Dictionary<int, float> _joinLeaveChatLastAt = new Dictionary<int, float>();

        #endregion

        #region === HITMARKER ===

        private Color _hitmarkerDefaultColor = Color.white;
        [SerializeField] private bool useControlsSceneBridge = true;
        private Vector3 hitmarkerSourcePosition = Vector3.zero;

        #endregion

        #region === UI Layering / Background Control ===
        /// <summary>
        /// These are only default canvas sort orders, and serialized Inspector values may differ:
        /// HUD 10, controls 20, scoreboard 35, chat 50, pause 55. End-game defaults to 10, the same
        /// as the HUD base.
        /// </summary>
        [SerializeField] private int hudBaseSortOrder = 10;
        [SerializeField] private int controlsSortOrder = 20;
        [SerializeField] private int scoreboardSortOrder = 35;
        [SerializeField] private int chatSortOrder = 50;
        [SerializeField] private int pauseSortOrder = 55;
        [SerializeField] private int endGameSortOrder = 10;

        #endregion

        #region === SCOREBOARD ===

        private Dictionary<int, PlayerPreviewCard> playerPreviewCards = new Dictionary<int, PlayerPreviewCard>();

        #endregion

        #region === CHAT ===

        /// <summary>
        /// The explicit values 0 and 1 keep each channel's number fixed even if members are
        /// reordered.
        /// </summary>
        private enum ChatChannel
        {
            Global = 0,
            Team = 1
        }

        [Serializable]
        private class ChatMessage
        {
            public string text;
            public float time;
            public ChatChannel channel;
            public bool includeInFullHistory;
            public GameObject uiObjectSimple;
            public GameObject uiObjectFull;
            public string rawMessage;
            public string rawNick;
            public string rawTeam;
            public bool hasPlayerPrefix;
            /// <summary>
            /// senderActorId starts at -1, so a message built without a sender keeps -1 unless it
            /// is set.
            /// </summary>
            public int senderActorId = -1;
        }

        /// <summary>
        /// The chat colours are written as 0–255 Color32 values and converted implicitly to Color
        /// when stored.
        /// </summary>
        private static readonly Color chatSelectedTextColor =
            new Color32(255, 255, 255, 255);

        private static readonly Color chatUnselectedTextColor =
            new Color32(173, 173, 173, 255);

        private static readonly Color chatRedNameColor =
            new Color32(255, 172, 90, 255);

        private static readonly Color chatBlueNameColor =
            new Color32(146, 184, 255, 255);

        private static readonly Color chatNoneNameColor =
            new Color32(255, 255, 255, 255);

        private List<ChatMessage> chatHistory = new List<ChatMessage>();
        private List<GameObject> chatSimpleObjects = new List<GameObject>();

        private int maxSimpleMessages = 5;
        private float messageLifetime = 5f;

        private readonly Dictionary<int, ChatRowView> chatRowsById =
            new Dictionary<int, ChatRowView>();
        private readonly HashSet<string> loadingChatAvatarUrls = new HashSet<string>();
        private readonly Dictionary<string, List<ChatRowView>> pendingChatAvatarRows =
            new Dictionary<string, List<ChatRowView>>();
        private readonly HashSet<int> loadingPreviewAvatarPlayerIds = new HashSet<int>();

        [SerializeField] private float chatFadeDuration = 0.2f;

        #endregion

        #region === PAUSE ===

        [SerializeField] private float pauseFadeDuration = 0.2f;
        private readonly HashSet<BlurOptimized> managedPauseBlurEffects = new HashSet<BlurOptimized>();
        private readonly HashSet<int> pauseSidebarCustomizationHideRequests = new HashSet<int>();

        #endregion

        private HashSet<int> activePlayerIds = new HashSet<int>();
        private float scoreboardUpdateInterval = 0.5f;

        int cachedFPS = -1;
        int cachedLastAmmoAmount = -1;
        int cachedLastClipsAmount = -1;
        int cachedLastWeaponID = -1;
        int cachedRarityWeaponInstanceId = -1;
        int cachedRaritySkinId = int.MinValue;

        Dictionary<Image, Texture2D> spawnCardTextures = new Dictionary<Image, Texture2D>();
        Dictionary<Image, Sprite> spawnCardSprites = new Dictionary<Image, Sprite>();
        Dictionary<string, Sprite> spawnCardAvatarCache = new Dictionary<string, Sprite>();
        HashSet<string> loadingUrls = new HashSet<string>();
        Dictionary<string, List<Image>> pendingImageUpdates = new Dictionary<string, List<Image>>();

        private readonly Dictionary<GameObject, SpectatorHudCgState> _spectatorHudCgBackup = new Dictionary<GameObject, SpectatorHudCgState>();
        private readonly Dictionary<GameObject, bool> _spectatorActiveBackup = new Dictionary<GameObject, bool>();
        private readonly Dictionary<GameObject, SpectatorHudCgState> _deathHudCgBackup = new Dictionary<GameObject, SpectatorHudCgState>();
        private readonly Dictionary<GameObject, bool> _deathHudActiveBackup = new Dictionary<GameObject, bool>();
        int currentTouchId = -1;

        /// <summary>
        /// Holds alpha, interactable and blocksRaycasts, the three values saved per GameObject in
        /// the spectator and death HUD backup dictionaries.
        /// </summary>
        private struct SpectatorHudCgState
        {
            public float alpha;
            public bool interactable;
            public bool blocksRaycasts;
        }

        #region === AVATAR SYSTEM ===

        /// <summary>
        /// Ends at once for a null card or a user id of zero or less. The nickname, clan tag and
        /// avatar URL start from the player object, and the server response may override the clan
        /// tag and the URL. If the request fails, the JSON fails to parse or it parses to null, the
        /// card is left untouched, nickname included.
        /// </summary>
        private IEnumerator AvatarFlow(int userId, EndGamePlayerCard card, TallaFen.TS.Multiplayer.MultiplayerPlayer player)
        {
            if (card == null || userId <= 0) yield break;

            string nickname = player?.NickName;
            string clanTag = GetClanTagFromPhotonPlayer(player);

            string avatarUrl = GetAvatarUrlFromPhotonPlayer(player);

            WWWForm form = new WWWForm();
            form.AddField("userId", userId);

            // Without a ProfileManager instance a fixed fallback address is used. Otherwise the
            // endpoint name is appended straight to serverUrl, so serverUrl has to end with a path
            // separator.
            string serverUrl = ProfileManager.instance == null
                ? "https://game-server.example/TS/get_avatar_map.php"
                : ProfileManager.instance.serverUrl + "get_avatar_map.php";

            bool profileLoaded = false;
            using (UnityWebRequest www = UnityWebRequest.Post(serverUrl, form))
            {
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        PlayerProfileResponse response = JsonUtility.FromJson<PlayerProfileResponse>(www.downloadHandler.text);
                        if (response != null)
                        {
                            // The server's clan tag replaces the player's tag only when it is
                            // non-empty and is not the fixed "Без клана" value, compared
                            // case-insensitively, and it is stored trimmed.
                            if (!string.IsNullOrEmpty(response.clan_tag) &&
                                !response.clan_tag.Equals("Без клана", StringComparison.OrdinalIgnoreCase))
                            {
                                clanTag = response.clan_tag.Trim();
                            }

                            if (!string.IsNullOrEmpty(response.profile_image))
                            {
                                avatarUrl = response.profile_image;
                            }

                            // Не затираем актуальный PhotonNickname свежим старым ником с сервера.
                            if (string.IsNullOrEmpty(nickname) && player != null)
                            {
                                nickname = player.NickName;
                            }

                            profileLoaded = true;
                        }
                    }
                    catch
                    {
                        // A parse exception is swallowed and treated like a failed request, so
                        // AvatarFlow stops before changing the card.
                        profileLoaded = false;
                    }
                }
            }

            if (!profileLoaded) yield break;
            // Checked again after the request, because the card may have been destroyed while the
            // coroutine waited, and a destroyed Unity object compares equal to null.
            if (card == null) yield break;
            card.RefreshClanAndNickname(nickname, clanTag);

            if (!string.IsNullOrEmpty(avatarUrl))
            {
                var avatarImage = card.GetAvatarImage();
                if (avatarImage != null)
                {
                    // Yielding the nested coroutine makes AvatarFlow finish only after the avatar
                    // load finishes.
                    yield return LoadAvatarToUIImage(avatarImage, player, avatarUrl, userId, 0);
                }
            }
        }
        #endregion
    }
}
