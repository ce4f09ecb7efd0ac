/*
 * Keeps the signed-in player's profile in step across the server, local storage and the menu UI.
 * One scene-level singleton wires the profile buttons and loads the profile JSON, either from a
 * one-shot preloaded copy or an HTTP request. It then passes the nickname, avatar and developer
 * level on to labels, images, the network layer and PlayerStatusManager. Avatars take a separate
 * path: a picked file is shown at once, cropped to a 512x512 JPEG and uploaded, and the returned
 * URL and version are stored and reloaded through UnifiedImageCache. Progress is one lifetime XP
 * total from which the level view is recomputed on each change, then mirrored to PlayerPrefs and
 * PlayerStatusManager. Update re-reads userId from the stored UserID every half second, so that
 * stored value is the one that lasts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.IO;
using TallaFen.TS.UI;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Profile;

namespace TallaFen.TS.Accounts
{
public class ProfileManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first ProfileManager to wake. Awake destroys later copies, and OnDestroy clears
    /// this only when the registered object goes away, so it can be null between scenes; Resolve
    /// covers that case.
    /// </summary>
    public static ProfileManager instance;

    /// <summary>Профиль, загруженный заранее на экране загрузки.</summary>
    private static int preloadedProfileUserId;
    /// <summary>
    /// Paired with preloadedProfileUserId as a single slot. StagePreloadedProfile fills both and
    /// TryTakePreloadedProfile empties both. A zero id means the slot holds nothing usable, because
    /// staging refuses ids at or below zero.
    /// </summary>
    private static string preloadedProfileJson;

    /// <summary>
    /// Accepts the JSON only when it parses and its id field equals userId, so a profile for
    /// another account is not staged. The raw text is kept rather than the parsed object, because
    /// LoadUserProfileCoroutine parses it again with both JsonUtility and a JObject. A later
    /// successful call replaces the staged copy, and a rejected call leaves any earlier one in
    /// place.
    /// </summary>
    public static bool StagePreloadedProfile(int userId, string json)
    {
        if (userId <= 0 || string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            var parsed = JsonUtility.FromJson<PlayerProfile>(json);
            if (parsed == null || parsed.id != userId)
            {
                return false;
            }

            preloadedProfileUserId = userId;
            preloadedProfileJson = json;
            return true;
        }
        catch (System.Exception ex)
        {
            // JsonUtility throws on malformed text; the exception is logged and turned into a
            // false result instead of reaching the caller.
            Debug.LogWarning("[PROFILE] Invalid preloaded profile: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// One-shot read: the slot is emptied whether or not the id matches. A profile staged for
    /// another account is therefore dropped on the first lookup, and a matching one is used at most
    /// once. Example: staged id 42, requested id 17 gives a cleared slot and false, and the caller
    /// goes to the network instead.
    /// </summary>
    private static bool TryTakePreloadedProfile(int userId, out string json)
    {
        json = null;
        if (preloadedProfileUserId != userId)
        {
            preloadedProfileUserId = 0;
            preloadedProfileJson = null;
            return false;
        }

        json = preloadedProfileJson;
        preloadedProfileUserId = 0;
        preloadedProfileJson = null;
        return !string.IsNullOrEmpty(json);
    }

    /// <summary>
    /// The first instance registers itself. Any later ProfileManager destroys its whole GameObject,
    /// so other components on that object are removed with it.
    /// </summary>
    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
    }

    /// <summary>
    /// Clears the static reference only when this object is the registered one, so a destroyed
    /// duplicate does not unregister the live manager.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Prefers the registered instance; otherwise it searches the loaded scenes, inactive objects
    /// included, which can find a manager whose Awake has not run yet. The object found is returned
    /// but not stored in instance.
    /// </summary>
    public static ProfileManager Resolve()
    {
        if (instance != null)
        {
            return instance;
        }

        return FindAnyObjectByType<ProfileManager>(FindObjectsInactive.Include);
    }

    public void RebindSceneUi()
    {
        WireUiListeners();
    }

    /// <summary>
    /// Base for the PHP endpoints. Script names are appended directly, so the value needs its
    /// trailing slash. SaveTotalXpToServer is static and posts to its own fixed address instead of
    /// this field.
    /// </summary>
    public string serverUrl = "https://game.example/TS/";
    private int playerLevel = 1;
    private List<Image> cachedAvatarImages = new List<Image>();
    /// <summary>
    /// Profiles keyed by user id. LoadUserProfileCoroutine overwrites the entry for the session
    /// user, AddPlayerProfile only adds missing ones, and RefreshForCurrentSession and LogoutUser
    /// empty the whole map.
    /// </summary>
    private Dictionary<int, PlayerProfile> playerProfiles = new Dictionary<int, PlayerProfile>();

    /// <summary>
    /// The developer checks below all delegate to PlayerStatusManager and return false when no
    /// instance of it exists.
    /// </summary>
    public static bool IsLocalDeveloper()
    {
        return PlayerStatusManager.Instance != null && PlayerStatusManager.Instance.HasDevAccess();
    }

    /// <summary>true, если процесс уже подтвердил роль с сервера (профиль или подключение).</summary>
    public static bool IsServerDevKnown()
    {
        return PlayerStatusManager.Instance != null && PlayerStatusManager.Instance.IsGameServerDevKnown();
    }

    /// <summary>Админ по последнему подтверждённому ответу сервера.</summary>
    public static bool IsServerDeveloper()
    {
        return PlayerStatusManager.Instance != null && PlayerStatusManager.Instance.IsGameServerDeveloper();
    }

    /// <summary>
    /// Подтверждение статуса разработчика с сервера игры.
    /// </summary>
    public static void ApplyServerDevStatus(bool isDeveloper)
    {
        PlayerStatusManager.Instance?.ApplyGameServerDevStatus(isDeveloper);
    }

    public static void ApplyServerDevLevel(int level)
    {
        PlayerStatusManager.Instance?.ApplyGameServerDevLevel(level);
    }

    /// <summary>
    /// Maps the profile's dev field onto a level from 0 to 5. Blank gives 0, "true" in any letter
    /// case gives 5, any integer is clamped to 0..5, and anything else gives 0. Examples: " 3 "
    /// trims to 3, "7" gives 5, "-2" gives 0, "yes" gives 0. The explicit "1" branch returns the
    /// same value the integer branch would.
    /// </summary>
    private static int ParseProfileDevLevel(string devStr)
    {
        if (string.IsNullOrWhiteSpace(devStr))
        {
            return 0;
        }

        devStr = devStr.Trim();
        if (devStr.Equals("true", System.StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }

        if (devStr == "1")
        {
            return 1;
        }

        if (int.TryParse(devStr, out int numeric))
        {
            return Mathf.Clamp(numeric, 0, 5);
        }

        return 0;
    }

    public static void ResetServerDevStatus()
    {
        PlayerStatusManager.Instance?.ResetDevAccess();
    }

    public Button selectImageButton;
    public Button duplicateSelectImageButton;
    public Button logoutButton;
    public Text profileNameText;
    public Text aboutMeText;
    public InputField aboutMeInputField;
    public Image devBadgeImage;
    public Text errorText;
    public GameObject profilePanel;
    public bool isRGBNick = false;
    public Image avatarImage;
    public int userId;
    public FriendsController friendsManager;
    /// <summary>
    /// Keeps LateUpdate's avatar polling idle until SetupImageEnableListeners has collected the
    /// avatar images. It returns to false whenever the session is refreshed or ended.
    /// </summary>
    private bool hasSetupAvatarCache = false;

    public Text duplicateProfileNameText;
    public Image duplicateProfileImage;
    public Text duplicateUserIdText;
    public Text duplicateMMRankText;
    public Image duplicateMMRankImage;
    public Text duplicateDuoRankText;
    public Image duplicateDuoRankImage;
    public Text duplicateMMRText;

    public GameObject nameChangeDialog;
    public InputField nameChangeInput;
    public Button applyNameButton;
    public Button closeNameButton;

    /// <summary>
    /// Accumulates scaled frame time for LateUpdate; AVATAR_CHECK_INTERVAL below is the threshold
    /// in seconds.
    /// </summary>
    private float avatarCheckTimer;
    private const float AVATAR_CHECK_INTERVAL = 0.5f;
    /// <summary>
    /// Unscaled time at which Update next re-reads UserID from storage. Because the time is
    /// unscaled, a timeScale of zero does not stop the sync.
    /// </summary>
    private float nextUserIdSyncAt;

    /// <summary>
    /// Can be called repeatedly. Each button drops all its listeners before adding its handler, so
    /// rebinding after a scene change leaves no duplicate clicks. The about-me field removes only
    /// its own handler, which keeps listeners added elsewhere intact. The name dialog buttons are
    /// wired only when the dialog is assigned, since the close handler captures nameChangeDialog.
    /// </summary>
    public void WireUiListeners()
    {
        if (selectImageButton != null)
        {
            selectImageButton.onClick.RemoveAllListeners();
            selectImageButton.onClick.AddListener(OpenFileBrowser);
        }

        if (duplicateSelectImageButton != null)
        {
            duplicateSelectImageButton.onClick.RemoveAllListeners();
            duplicateSelectImageButton.onClick.AddListener(OpenFileBrowser);
        }

        if (logoutButton != null)
        {
            logoutButton.onClick.RemoveAllListeners();
            logoutButton.onClick.AddListener(LogoutUserFix);
        }

        // Each change of the text, including each typed character, starts a separate save request
        // through OnAboutMeInputChanged.
        if (aboutMeInputField != null)
        {
            aboutMeInputField.onValueChanged.RemoveListener(OnAboutMeInputChanged);
            aboutMeInputField.onValueChanged.AddListener(OnAboutMeInputChanged);
        }

        if (nameChangeDialog != null)
        {
            if (applyNameButton != null)
            {
                applyNameButton.onClick.RemoveAllListeners();
                applyNameButton.onClick.AddListener(ApplyNewName);
            }

            if (closeNameButton != null)
            {
                closeNameButton.onClick.RemoveAllListeners();
                closeNameButton.onClick.AddListener(delegate { nameChangeDialog.SetActive(false); });
            }
        }
    }

    /// <summary>
    /// Вызывается после смены аккаунта на экране входа: перезагружает данные текущего userId из сессии.
    /// </summary>
    public void RefreshForCurrentSession()
    {
        // Without a positive session id there is nothing to load, so the UI and caches keep their
        // current state.
        int sessionUid = SessionManager.ResolveUserId();
        if (sessionUid <= 0)
        {
            return;
        }

        RebindSceneUi();

        userId = sessionUid;
        // The profiles and avatar images belong to the previous account, so both caches are
        // emptied first. LateUpdate stays idle until SetupImageEnableListeners sets the flag again
        // further down.
        playerProfiles.Clear();
        cachedAvatarImages.Clear();
        hasSetupAvatarCache = false;

        // XP only moves upward here. The cached total from PlayerStatusManager replaces the local
        // one when it is larger. PlayerPrefs is read only when there is no PlayerStatusManager and
        // the local total is still zero. Example: local 0, cached 800 gives 800; local 900, cached
        // 800 stays 900. The server total applied later by LoadUserProfileCoroutine replaces
        // whichever value results.
        if (PlayerStatusManager.Instance != null)
        {
            int ddolXp = PlayerStatusManager.Instance.GetCachedTotalLifetimeXp();
            if (ddolXp > totalLifetimeXp)
            {
                if (totalLifetimeXp <= 0)
                {
                    Debug.Log($"[LEVEL] RefreshForCurrentSession: восстановление из DDOL totalXp={ddolXp}");
                }

                ApplyMatchXpTotal(ddolXp);
            }
        }
        else if (totalLifetimeXp <= 0)
        {
            int prefsXp = GetCachedTotalXp();
            if (prefsXp > 0)
            {
                Debug.Log($"[LEVEL] RefreshForCurrentSession: восстановление из prefs totalXp={prefsXp}");
                ApplyMatchXpTotal(prefsXp);
            }
        }

        // Sprites are cleared so the previous account's avatar is not shown while the new one
        // loads.
        if (avatarImage != null)
        {
            avatarImage.sprite = null;
        }
        if (duplicateProfileImage != null)
        {
            duplicateProfileImage.sprite = null;
        }

        // The nickname falls back from the live session value to the stored one and then to a
        // default, so the labels are filled before the profile request returns.
        string nickname = SessionManager.PlayerName;
        if (string.IsNullOrEmpty(nickname))
        {
            nickname = SessionManager.GetStoredString("PlayerName", "Игрок");
        }

        if (profileNameText != null)
        {
            profileNameText.text = nickname;
        }
        if (duplicateProfileNameText != null)
        {
            duplicateProfileNameText.text = nickname;
        }
        if (duplicateUserIdText != null)
        {
            duplicateUserIdText.text = userId.ToString();
        }

        MultiplayerNetwork.playerName = nickname;

        ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
        props.Add("userId", userId);
        MultiplayerNetwork.SetPlayerCustomProperties(props);

        // Avatar images are collected before the profile request starts, so
        // LoadUserProfileCoroutine can push the new avatar into them too. Even a staged profile
        // that applies without waiting finds the list already filled.
        SetupImageEnableListeners();
        StartCoroutine(LoadUserProfileCoroutine(userId));

        // Both variants of LoadUserMMR, with false and with true, are started for the new id.
        // UpdateRanks repeats the same pair every five seconds.
        Ranks.RankManager railRankManager = FindAnyObjectByType<Ranks.RankManager>();
        if (railRankManager != null)
        {
            StartCoroutine(railRankManager.LoadUserMMR(userId, false));
            StartCoroutine(railRankManager.LoadUserMMR(userId, true));
        }

        // The inspector reference is preferred. Otherwise any FriendsController in the scene,
        // active or not, is refreshed, and nothing happens if none exists.
        FriendsController friends = friendsManager;
        if (friends == null)
        {
            friends = FindAnyObjectByType<FriendsController>(FindObjectsInactive.Include);
        }
        friends?.RefreshForCurrentSession();
    }

    /// <summary>
    /// Only the registered instance continues, which filters out a duplicate that Awake has already
    /// destroyed.
    /// </summary>
    void Start()
    {
        if (instance != this)
        {
            return;
        }

        instance = this;

        if (selectImageButton == null)
        {
            Debug.LogWarning("[ProfileManager] selectImageButton не назначен в инспекторе.");
        }

        if (nameChangeDialog != null)
        {
            nameChangeDialog.SetActive(false);
        }

        WireUiListeners();

        // UpdateRanks is invoked by its name as a string every five seconds after a five-second
        // delay, so renaming that method stops the rank refresh without a compile error.
        InvokeRepeating("UpdateRanks", 5f, 5f);

        RefreshForCurrentSession();
    }

    /// <summary>
    /// Scans every Image in the loaded scenes, inactive ones included, and keeps those whose
    /// GameObject is named exactly AvatarImage_myself. Each one starts loading the stored avatar at
    /// once. The list is rebuilt from scratch, so a second call does not duplicate entries.
    /// </summary>
    void SetupImageEnableListeners()
    {
        Image[] allImages = FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        cachedAvatarImages.Clear();
        foreach (Image img in allImages)
        {
            if (img.gameObject.name == "AvatarImage_myself")
            {
                cachedAvatarImages.Add(img);
                Debug.Log($"[avatar PM] Кэширован Image: {img.gameObject.name}");
                LoadAvatarForImage(img);
            }
        }
        hasSetupAvatarCache = true;
    }

    /// <summary>
    /// Passes the stored URL together with the stored AvatarVersion, so LoadImage's cache lookup
    /// matches the version last applied. With no stored URL the default avatar is set without any
    /// request.
    /// </summary>
    void LoadAvatarForImage(Image targetImage)
    {
        if (targetImage == null)
        {
            Debug.LogWarning($"[avatar PM] Image является NULL.");
            return;
        }

        string avatarUrl = SessionManager.GetStoredString("ProfileImageUrl", "");
        Debug.Log($"[avatar PM] Загружаем аватар в {targetImage.gameObject.name}: {avatarUrl}");

        if (!string.IsNullOrEmpty(avatarUrl))
        {
            int ver = SessionManager.GetStoredInt("AvatarVersion", 0);
            StartCoroutine(LoadImage(avatarUrl, targetImage, ver));
        }
        else
        {
            targetImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
        }
    }

    /// <summary>
    /// Every half second of scaled time, retries avatar loads for cached images that still have no
    /// sprite. This happens only when the image's parent is active itself and a URL is stored.
    /// Time.deltaTime is scaled, so at a timeScale of zero the check never fires.
    /// </summary>
    void LateUpdate()
    {
        if (!hasSetupAvatarCache)
        {
            return;
        }

        avatarCheckTimer += Time.deltaTime;
        if (avatarCheckTimer < AVATAR_CHECK_INTERVAL)
        {
            return;
        }

        avatarCheckTimer = 0f;
        string avatarUrl = SessionManager.GetStoredString("ProfileImageUrl", "");

        // Walks backwards so that RemoveAt on a destroyed image does not shift an unvisited entry
        // into the current index. Unity's == reports destroyed objects as null, which is how they
        // are detected.
        for (int i = cachedAvatarImages.Count - 1; i >= 0; i--)
        {
            Image img = cachedAvatarImages[i];
            if (img == null)
            {
                cachedAvatarImages.RemoveAt(i);
            }
            else if (img.transform.parent != null && img.transform.parent.gameObject.activeSelf 
                     && !string.IsNullOrEmpty(avatarUrl) && img.sprite == null)
            {
                Debug.Log($"[avatar PM] Загружаем аватар для {img.gameObject.name}");
                // No version is passed, so LoadImage works with version 0 and purges no cached
                // versions.
                StartCoroutine(LoadImage(avatarUrl, img));
            }
        }
    }

    /// <summary>
    /// Clears local and session data, the in-memory caches and the developer status, then reports
    /// account 0 to PlayerStatusManager. It leaves labels and sprites as they are;
    /// ResetUiAfterLogout handles those separately.
    /// </summary>
    public void LogoutUser()
    {
        AccountSessionReset.ClearAllLocalUserData();
        SessionManager.ClearSession();
        playerProfiles.Clear();
        cachedAvatarImages.Clear();
        hasSetupAvatarCache = false;
        userId = 0;
        ResetServerDevStatus();
        PlayerStatusManager.Instance?.HandleAccountChanged(0);
    }

    /// <summary>Явный сброс текста и спрайтов (например при входе на экране авторизации).</summary>
    public void ResetUiAfterLogout()
    {
        if (profileNameText != null)
        {
            profileNameText.text = GameLocalization.Translate("Игрок");
        }
        if (duplicateProfileNameText != null)
        {
            duplicateProfileNameText.text = GameLocalization.Translate("Игрок");
        }
        if (duplicateUserIdText != null)
        {
            duplicateUserIdText.text = "";
        }
        if (avatarImage != null)
        {
            avatarImage.sprite = null;
        }
        if (duplicateProfileImage != null)
        {
            duplicateProfileImage.sprite = null;
        }
    }

    /// <summary>
    /// Wired to the logout button. After clearing the account it sets and saves the ShowLogin
    /// preference, so the flag is on disk before the reload begins.
    /// </summary>
    public void LogoutUserFix()
    {
        LogoutUser();
        PlayerPrefs.SetInt("ShowLogin", 1);
        PlayerPrefs.Save();
        GameRestarter.ReloadToLoadingAfterLogout();
    }

    /// <summary>
    /// Looks RankManager up on each tick instead of caching it, so a manager from a newly loaded
    /// scene is picked up. When none is present, an error is logged every five seconds.
    /// </summary>
    void UpdateRanks()
    {
        Ranks.RankManager rankManager = FindAnyObjectByType<Ranks.RankManager>();

        if (rankManager != null)
        {
            StartCoroutine(rankManager.LoadUserMMR(userId, false));
            StartCoroutine(rankManager.LoadUserMMR(userId, true));

            UpdateDuplicateRanks(rankManager);
        }
        else
        {
            Debug.LogError("RankManager не найден в сцене!");
        }
    }

    /// <summary>
    /// Copies whatever text and sprite the rank manager is showing at the moment of the call into
    /// the duplicate displays. Each pair is skipped unless both its text and its image are
    /// assigned.
    /// </summary>
    public void UpdateDuplicateRanks(Ranks.RankManager rankManager)
    {
        if (duplicateMMRankText != null && duplicateMMRankImage != null)
        {
            duplicateMMRankText.text = rankManager.mmCurrentRankText.text;
            duplicateMMRankImage.sprite = rankManager.mmCurrentRankImage.sprite;
        }

        if (duplicateDuoRankText != null && duplicateDuoRankImage != null)
        {
            duplicateDuoRankText.text = rankManager.duoCurrentRankText.text;
            duplicateDuoRankImage.sprite = rankManager.duoCurrentRankImage.sprite;
        }
    }

    /// <summary>
    /// Uploads the prepared JPEG as the "file" field along with the auth fields, and waits at most
    /// 15 seconds. A reply with status "success" and a non-empty image_url causes four things: the
    /// URL and avatar version are stored, the prefs are saved, other cached versions of this user's
    /// avatar are purged, and the new image is loaded into avatarImage. Any preparation, network,
    /// server or parse failure instead puts a message in errorText and leaves the stored avatar
    /// unchanged.
    /// </summary>
    public IEnumerator UploadImage(string filePath)
    {
        if (!TryPrepareAvatarUpload(filePath, out byte[] imageData, out string uploadError))
        {
            Debug.LogWarning($"[avatar PM] {uploadError}");
            if (errorText != null)
            {
                errorText.text = uploadError;
            }
            yield break;
        }

        WWWForm form = new WWWForm();
        form.AddBinaryData("file", imageData, "avatar.jpg", "image/jpeg");
        SessionManager.AddAuthToForm(form, userId);

        string uploadUrl = serverUrl + "set_profile_image.php";

        using (UnityWebRequest www = UnityWebRequest.Post(uploadUrl, form))
        {
            www.timeout = 15;
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string jsonResponse = www.downloadHandler.text.Trim();
                string appliedUrl = "";
                int appliedVersion = 0;

                try
                {
                    AvatarUploadResponse response = JsonUtility.FromJson<AvatarUploadResponse>(jsonResponse);
                    if (response != null && response.status == "success" && !string.IsNullOrEmpty(response.image_url))
                    {
                        appliedUrl = response.image_url;
                        appliedVersion = response.avatar_version;
                        SessionManager.SetStoredString("ProfileImageUrl", appliedUrl);
                        SessionManager.SetStoredInt("AvatarVersion", appliedVersion);
                        PlayerPrefs.Save();
                        UnifiedImageCache.PurgeAvatarVersionsExcept(userId, appliedVersion);
                    }
                    else
                    {
                        // A null response or a null message falls back to the default text.
                        string serverMessage = (response != null ? response.message : null) ?? "Сервер не принял изображение";
                        Debug.LogError($"[avatar PM] {serverMessage}");
                        if (errorText != null)
                        {
                            errorText.text = serverMessage;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[avatar PM] Ошибка парсинга ответа сервера: {e.Message}");
                    if (errorText != null)
                    {
                        errorText.text = GameLocalization.Translate("Ошибка обработки ответа сервера");
                    }
                }

                // The load runs after the try block because C# forbids yield return inside a try
                // that has a catch. appliedUrl stays empty on every failure path, which skips the
                // load.
                if (!string.IsNullOrEmpty(appliedUrl))
                {
                    yield return StartCoroutine(LoadImage(appliedUrl, avatarImage, appliedVersion));
                }
            }
            else
            {
                Debug.LogError($"[avatar PM] Ошибка загрузки аватара: {www.error}");
                if (errorText != null)
                {
                    errorText.text = GameLocalization.Translate("Ошибка загрузки файла: " + www.error);
                }
            }
        }
    }

    /// <summary>
    /// Produces a centre-cropped 512x512 JPEG at quality 85 from any image that Texture2D.LoadImage
    /// can read. It rejects missing or empty files, files over 20 MB, and decoded images wider or
    /// taller than 8192 or with more than 20,000,000 pixels. Example: 5000x5000 passes the side
    /// limit but fails the pixel limit at 25,000,000. error holds a message on each false return
    /// and is null only on success.
    /// </summary>
    private static bool TryPrepareAvatarUpload(string filePath, out byte[] imageData, out string error)
    {
        imageData = null;
        error = "Не удалось подготовить изображение";

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            error = "Файл изображения не найден";
            return false;
        }

        long sourceSize = new FileInfo(filePath).Length;
        if (sourceSize <= 0 || sourceSize > 20L * 1024L * 1024L)
        {
            error = "Исходное изображение должно быть не больше 20 МБ";
            return false;
        }

        Texture2D source = null;
        Texture2D square = null;
        RenderTexture tempRt = null;
        // The active render texture is saved so that finally can restore it, because ReadPixels
        // below reads from whichever target is active.
        RenderTexture previous = RenderTexture.active;

        try
        {
            byte[] sourceBytes = File.ReadAllBytes(filePath);
            source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!source.LoadImage(sourceBytes))
            {
                error = "Файл не является поддерживаемым изображением";
                return false;
            }

            if (source.width > 8192 || source.height > 8192 || (long)source.width * source.height > 20000000L)
            {
                error = "Разрешение изображения слишком большое";
                return false;
            }

            // The crop samples only a centred square of the source. The longer side's UV scale
            // shrinks to short/long and its offset centres the window. Example: 1000x500 gives
            // scaleX 0.5 and offset x 0.25, so the middle 500x500 region is stretched onto the
            // 512x512 target. A 600x900 image gives scaleY about 0.667 and offset y about 0.167.
            tempRt = RenderTexture.GetTemporary(512, 512, 0, RenderTextureFormat.Default);
            float scaleX = 1f;
            float scaleY = 1f;
            if (source.width > source.height)
            {
                scaleX = (float)source.height / source.width;
            }
            else if (source.height > source.width)
            {
                scaleY = (float)source.width / source.height;
            }

            Graphics.Blit(source, tempRt, new Vector2(scaleX, scaleY), new Vector2((1f - scaleX) * 0.5f, (1f - scaleY) * 0.5f));
            RenderTexture.active = tempRt;
            // RGB24 has no alpha channel; JPEG encoding stores none either.
            square = new Texture2D(512, 512, TextureFormat.RGB24, false);
            square.ReadPixels(new Rect(0, 0, 512, 512), 0, 0);
            square.Apply();

            imageData = square.EncodeToJPG(85);
            if (imageData == null || imageData.Length == 0)
            {
                error = "Не удалось закодировать изображение";
                return false;
            }

            error = null;
            return true;
        }
        catch (System.Exception ex)
        {
            error = "Ошибка обработки изображения: " + ex.Message;
            return false;
        }
        finally
        {
            RenderTexture.active = previous;
            if (tempRt != null)
            {
                RenderTexture.ReleaseTemporary(tempRt);
            }
            if (source != null)
            {
                Destroy(source);
            }
            if (square != null)
            {
                Destroy(square);
            }
        }
    }

    /// <summary>
    /// Every half second of unscaled time, userId is replaced by the stored UserID. A value
    /// assigned only to the field therefore lasts at most that long; LoginUser and SetProfileID
    /// write both the field and storage.
    /// </summary>
    void Update()
    {
        if (Time.unscaledTime < nextUserIdSyncAt)
        {
            return;
        }

        nextUserIdSyncAt = Time.unscaledTime + 0.5f;
        userId = SessionManager.GetStoredInt("UserID", 0);
    }

    /// <summary>
    /// Prefills the input through GetNickname. When the current user's profile is not cached, that
    /// shows a loading placeholder and starts a profile request.
    /// </summary>
    public void OpenNameChangeDialog()
    {
        if (nameChangeDialog != null)
        {
            nameChangeDialog.SetActive(true);
            if (nameChangeInput != null)
            {
                nameChangeInput.text = GetNickname();
                nameChangeInput.Select();
                nameChangeInput.ActivateInputField();
            }
        }
    }

    /// <summary>
    /// Empty input is ignored. The labels, the stored name, the session and the network name change
    /// immediately, before the server answers. SaveNickname then posts the name and reports a
    /// failed save through the log and errorText.
    /// </summary>
    void ApplyNewName()
    {
        if (nameChangeInput != null && !string.IsNullOrEmpty(nameChangeInput.text))
        {
            string newNickname = nameChangeInput.text;
            Debug.Log("Изменение никнейма на: " + newNickname);

            if (profileNameText != null)
            {
                profileNameText.text = newNickname;
            }
            if (duplicateProfileNameText != null)
            {
                duplicateProfileNameText.text = newNickname;
            }

            SessionManager.SetStoredString("PlayerName", newNickname);
            SessionManager.PlayerName = newNickname;
            MultiplayerNetwork.playerName = newNickname;

            // After the rename, Menu re-checks its ProfileManager bindings, rewires the profile
            // buttons and rebinds the own-profile UI.
            if (Menu.Instance != null)
            {
                Menu.Instance.EnsureProfileManagerBindingsFromSceneIfNeeded();
                Menu.Instance.RewireProfileUiButtons();
                Menu.Instance.profileController?.RebindOwnProfileUi();
            }

            StartCoroutine(SaveNickname(newNickname));
            nameChangeDialog.SetActive(false);
        }
    }

    /// <summary>
    /// Writes storage as well as the field, so Update's next poll keeps the new id instead of
    /// restoring the old one.
    /// </summary>
    public void SetProfileID(int id)
    {
        userId = id;
        SessionManager.SetStoredInt("UserID", id);
    }

    public PlayerProfile GetPlayerProfile(int userId)
    {
        if (playerProfiles.TryGetValue(userId, out PlayerProfile profile))
        {
            return profile;
        }
        return null;
    }

    /// <summary>
    /// Adds a minimal entry with only id and nickname. An existing entry, including a full profile
    /// from the server, is not replaced.
    /// </summary>
    public void AddPlayerProfile(int userId, string nickname)
    {
        if (!playerProfiles.ContainsKey(userId))
        {
            playerProfiles[userId] = new PlayerProfile
            {
                id = userId,
                nickname = nickname
            };
        }
    }

    /// <summary>
    /// Resolves a sprite in three steps: the UnifiedImageCache entry for this user, version and
    /// URL; then a download through the same cache; then the default avatar when no texture comes
    /// back. A positive version first purges other cached versions, while version 0 skips the
    /// purge. Cache keys use the userId field, not a parameter. When the target is the main
    /// avatarImage, the menu's own-profile snapshot is refreshed after each outcome.
    /// </summary>
    public IEnumerator LoadImage(string url, Image targetImage, int avatarVersion = 0)
    {
        if (targetImage == null) yield break;

        if (string.IsNullOrEmpty(url))
        {
            targetImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
            yield break;
        }

        if (avatarVersion > 0)
        {
            UnifiedImageCache.PurgeAvatarVersionsExcept(userId, avatarVersion);
        }

        if (UnifiedImageCache.TryGetAvatarSprite(userId, avatarVersion, url, out Sprite cachedSprite))
        {
            targetImage.sprite = cachedSprite;
            if (Menu.Instance != null && targetImage == avatarImage)
            {
                Menu.Instance.profileController?.ApplyOwnProfileSnapshot();
            }
            yield break;
        }

        Texture2D texture = null;
        // The callback captures the downloaded texture; if none is delivered, texture stays null
        // and the default sprite is used below.
        yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVersion, url, tex => texture = tex);

        if (texture != null)
        {
            targetImage.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            if (Menu.Instance != null && targetImage == avatarImage)
            {
                Menu.Instance.profileController?.ApplyOwnProfileSnapshot();
            }
            yield break;
        }

        targetImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
        if (Menu.Instance != null && targetImage == avatarImage)
        {
            Menu.Instance.profileController?.ApplyOwnProfileSnapshot();
        }
    }

    public void LoadUserProfile(int userId)
    {
        StartCoroutine(LoadUserProfileCoroutine(userId));
    }

    /// <summary>
    /// Loads the profile for userId from the staged copy or an 8-second GET, then applies nickname,
    /// avatar, developer level and XP and caches the profile. The parameter shadows the userId
    /// field. The work is dropped unless userId equals SessionManager.UserId both before and after
    /// the wait.
    /// </summary>
    public IEnumerator LoadUserProfileCoroutine(int userId)
    {
        if (userId <= 0 || userId != SessionManager.UserId)
        {
            Debug.Log($"[PROFILE] Игнорирую устаревший ответ профиля userId={userId}; текущая сессия={SessionManager.UserId}");
            yield break;
        }

        // A staged copy skips the request entirely. The coroutine then reaches the apply step
        // without yielding, so the profile is applied within the StartCoroutine call itself.
        string jsonResponse;
        if (!TryTakePreloadedProfile(userId, out jsonResponse))
        {
            string getUrl = "https://api.example:8888" + $"/api/users/{userId}/profile";
            using (UnityWebRequest www = UnityWebRequest.Get(getUrl))
            {
                www.timeout = 8;
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    if (errorText != null)
                    {
                        errorText.text = GameLocalization.Translate("Ошибка загрузки профиля пользователя: " + www.error);
                    }
                    yield break;
                }

                jsonResponse = www.downloadHandler.text;
            }
        }

        // Checked again after the wait: a logout or account switch during the request changes
        // SessionManager.UserId, and a late response would otherwise overwrite the new account's
        // UI.
        if (userId != SessionManager.UserId)
        {
            Debug.Log($"[PROFILE] Игнорирую устаревший ответ профиля userId={userId}; текущая сессия={SessionManager.UserId}");
            yield break;
        }

        try
        {
            // JsonUtility fills the typed fields. The dev value is then read again through a
            // JObject under either "dev" or "Dev" and turned into text, so a JSON number or
            // boolean reaches ParseProfileDevLevel as a string. Example: 5 becomes "5", and true
            // becomes "True", which the case-insensitive check maps to 5. If this second parse
            // throws, the dev string from JsonUtility is used as is.
            PlayerProfile profile = JsonUtility.FromJson<PlayerProfile>(jsonResponse);
            int devSemanticLevel;
            try
            {
                Newtonsoft.Json.Linq.JObject root = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
                string devStr = root["dev"]?.ToString() ?? root["Dev"]?.ToString();
                if (!string.IsNullOrEmpty(devStr))
                {
                    profile.dev = devStr.Trim();
                    profile.isDeveloper = ParseProfileDevLevel(devStr) >= 1;
                }
            }
            catch (System.Exception devParseEx)
            {
                Debug.LogWarning("[PROFILE] Dev field parse: " + devParseEx.Message);
            }

            // dev: 0, 1 или 5 (числа уже в JSON; "true" для старого кода → 5)
            devSemanticLevel = ParseProfileDevLevel(profile.dev);
            // Any level from 1 to 5 counts as developer. The same level is handed to
            // PlayerStatusManager further down.
            profile.isDeveloper = devSemanticLevel >= 1;

            if (profileNameText != null)
            {
                profileNameText.text = GameLocalization.Translate(profile.nickname ?? "Неизвестный");
            }
            if (duplicateProfileNameText != null)
            {
                duplicateProfileNameText.text = GameLocalization.Translate(profile.nickname ?? "Неизвестный");
            }
            if (duplicateUserIdText != null)
            {
                duplicateUserIdText.text = userId.ToString();
            }

            // A non-empty image URL is stored and loaded into every avatar target with the
            // server's avatar_version. An empty one clears the stored URL and version and shows
            // the default avatar, so later loads from storage also fall back to the default.
            if (!string.IsNullOrEmpty(profile.profile_image))
            {
                SessionManager.SetStoredString("ProfileImageUrl", profile.profile_image);
                PlayerPrefs.Save();
                Debug.Log($"[PROFILE] Обновлён URL аватара из БД: {profile.profile_image}");
                int serverVersion = profile.avatar_version;
                if (avatarImage != null)
                {
                    StartCoroutine(LoadImage(profile.profile_image, avatarImage, serverVersion));
                }
                if (duplicateProfileImage != null)
                {
                    StartCoroutine(LoadImage(profile.profile_image, duplicateProfileImage, serverVersion));
                }
                for (int i = 0; i < cachedAvatarImages.Count; i++)
                {
                    Image cachedImg = cachedAvatarImages[i];
                    if (cachedImg != null)
                    {
                        StartCoroutine(LoadImage(profile.profile_image, cachedImg, serverVersion));
                    }
                }
            }
            else
            {
                SessionManager.SetStoredString("ProfileImageUrl", "");
                SessionManager.SetStoredInt("AvatarVersion", 0);
                if (avatarImage != null)
                {
                    avatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
                }
                if (duplicateProfileImage != null)
                {
                    duplicateProfileImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
                }
                for (int i = 0; i < cachedAvatarImages.Count; i++)
                {
                    Image cachedImg = cachedAvatarImages[i];
                    if (cachedImg != null)
                    {
                        cachedImg.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
                    }
                }
            }

            // Stored after the UI update, so GetNickname returns the server nickname from this
            // point on.
            playerProfiles[userId] = profile;

            // An empty server nickname leaves the stored name as it was.
            if (!string.IsNullOrEmpty(profile.nickname))
            {
                SessionManager.PlayerName = profile.nickname;
                SessionManager.SetStoredString("PlayerName", profile.nickname);
                PlayerPrefs.Save();
            }

            Menu.Instance?.profileController?.ApplyOwnProfileSnapshot();

            PlayerStatusManager.Instance?.ApplyProfileDevLevel(devSemanticLevel);

            string adminLogValue = profile.isDeveloper ? "1" : "0";
            Debug.Log($"[PROFILE] 💾 Админ статус (DDOL PSM): {adminLogValue}");

            MultiplayerNetwork.playerName = profile.nickname;
            // The server XP total replaces the local total. The level stored on the server is only
            // compared with the computed level.
            ApplyLevelFromServer(profile.level, profile.xp, "get_user_profile");
        }
        catch (System.Exception e)
        {
            Debug.LogError("Ошибка парсинга JSON: " + e.Message);
            if (errorText != null)
            {
                errorText.text = GameLocalization.Translate("Ошибка парсинга JSON: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The picker callback starts the preview-and-upload coroutine for the chosen path.
    /// </summary>
    public void OpenFileBrowser()
    {
        ImagePickerUtility.PickImage(path => StartCoroutine(LoadImageFromFile(path)));
    }

    /// <summary>
    /// Shows the picked file in avatarImage straight from the raw file, before any cropping, and
    /// then runs the upload. After a successful upload, the image at the returned URL replaces this
    /// preview.
    /// </summary>
    public IEnumerator LoadImageFromFile(string filePath)
    {
        Debug.Log("[avatar PM] Загружаем аватар из файла: " + filePath);

        if (avatarImage != null)
        {
            byte[] imageData = File.ReadAllBytes(filePath);
            Texture2D texture = new Texture2D(2, 2);
            if (texture.LoadImage(imageData))
            {
                avatarImage.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                Debug.Log("[avatar PM] Аватар из файла успешно установлен.");
            }
            else
            {
                Debug.LogError("[avatar PM] Не удалось загрузить текстуру из файла.");
            }
        }
        else
        {
            Debug.LogWarning("[avatar PM] avatarImage не назначен в инспекторе.");
        }

        yield return StartCoroutine(UploadImage(filePath));
    }

    /// <summary>
    /// Loads the stored URL into both profile images without a version. LoadImage therefore checks
    /// the cache under version 0 and purges nothing. With no stored URL, both images get the
    /// default sprite at once.
    /// </summary>
    public void LoadProfileImage()
    {
        string url = SessionManager.GetStoredString("ProfileImageUrl", "");

        Debug.Log($"[avatar PM] Загружаем профильный аватар по URL: {url}");

        if (!string.IsNullOrEmpty(url))
        {
            if (avatarImage != null)
            {
                StartCoroutine(LoadImage(url, avatarImage));
            }
            else
            {
                Debug.LogWarning("[avatar PM] avatarImage не назначен в инспекторе.");
            }

            if (duplicateProfileImage != null)
            {
                StartCoroutine(LoadImage(url, duplicateProfileImage));
            }
        }
        else
        {
            Sprite d = UnifiedImageCache.GetDefaultAvatarSprite();
            if (avatarImage != null)
            {
                avatarImage.sprite = d;
            }
            if (duplicateProfileImage != null)
            {
                duplicateProfileImage.sprite = d;
            }
        }
    }

    private IEnumerator LoadProfileImageCoroutine()
    {
        string url = SessionManager.GetStoredString("ProfileImageUrl", "");
        int ver = SessionManager.GetStoredInt("AvatarVersion", 0);

        if (string.IsNullOrEmpty(url))
        {
            if (avatarImage != null)
            {
                avatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
            }
            if (duplicateProfileImage != null)
            {
                duplicateProfileImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
            }
            yield break;
        }

        if (avatarImage != null)
        {
            yield return LoadImage(url, avatarImage, ver);
        }
    }

    private void OnAboutMeInputChanged(string newText)
    {
        StartCoroutine(SaveAboutMe(newText));
    }

    /// <summary>
    /// Sends the text together with userId and the auth fields. A failure is only logged; the field
    /// keeps its text.
    /// </summary>
    private IEnumerator SaveAboutMe(string aboutMe)
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", userId.ToString());
        form.AddField("aboutMe", aboutMe);
        SessionManager.AddAuthToForm(form, userId);

        UnityWebRequest www = UnityWebRequest.Post(serverUrl + "save_about_me.php", form);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("[PROFILE] Ошибка сохранения aboutMe: " + www.error);
        }
    }

    /// <summary>
    /// Sends the nickname with userId and the auth fields. The local name has already changed by
    /// the time this runs, and the result is only logged or shown in errorText.
    /// </summary>
    private IEnumerator SaveNickname(string nickname)
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", userId.ToString());
        form.AddField("nickname", nickname);
        SessionManager.AddAuthToForm(form, userId);

        UnityWebRequest www = UnityWebRequest.Post(serverUrl + "save_nickname.php", form);
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("Никнейм успешно сохранён: " + nickname);
        }
        else
        {
            Debug.LogError("Ошибка сохранения ника: " + www.error);
            errorText.text = GameLocalization.Translate("Ошибка сохранения ника: " + www.error);
        }
    }

    /// <summary>
    /// Switching to a different positive id first clears friends and social local state; logging in
    /// again with the same id keeps it. The id is written to the field and to storage together, and
    /// then avatar, profile, friends, inventory and clan membership are reloaded. LoadProfileImage
    /// uses whatever URL is stored at that moment. LoadUserProfile drops its request unless
    /// SessionManager.UserId already equals id.
    /// </summary>
    public void LoginUser(int id)
    {
        if (id > 0 && id != userId)
        {
            AccountSessionReset.ClearFriendsAndSocialLocalState();
        }

        userId = id;
        SessionManager.SetStoredInt("UserID", id);

        PlayerStatusManager.Instance?.HandleAccountChanged(id);

        LoadProfileImage();
        LoadUserProfile(id);

        if (friendsManager != null)
        {
            friendsManager.RefreshForCurrentSession();
        }

        if (Items.Inventory.instance != null)
        {
            // The inventory is emptied before the server reload, so the previous account's items
            // do not stay visible while it runs.
            Items.Inventory.instance.ClearInventoryAndCache();
            Items.Inventory.instance.LoadInventoryFromServer(true, true);
        }

        FindFirstObjectByType<UI.Menu>(FindObjectsInactive.Include)?.RefreshClanMembershipFromServer();
    }

    public IEnumerator LoadProfileBackgroundCoroutine(int userId)
    {
        string url = "https://api.example:8888" + $"/api/profile-background/profile?userId={userId}";
        UnityWebRequest www = UnityWebRequest.Get(url);
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            string jsonResponse = www.downloadHandler.text.Trim();
        }
        else
        {
            errorText.text = GameLocalization.Translate("Ошибка загрузки фона профиля: " + www.error);
        }
    }

    public IEnumerator LoadMiniProfileBackgroundCoroutine(int userId)
    {
        string url = "https://api.example:8888" + $"/api/profile-background/mini?userId={userId}";
        UnityWebRequest www = UnityWebRequest.Get(url);
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            string jsonResponse = www.downloadHandler.text.Trim();
        }
        else
        {
            errorText.text = GameLocalization.Translate("Ошибка загрузки мини-фона профиля: " + www.error);
        }
    }

    /// <summary>
    /// Returns the cached nickname, or starts a profile load and returns a placeholder. The
    /// placeholder comes back, and a new load starts, on each call until the profile is cached. A
    /// cached profile with a null nickname returns null.
    /// </summary>
    public string GetNickname()
    {
        if (playerProfiles.TryGetValue(userId, out PlayerProfile profile))
        {
            return profile.nickname;
        }
        LoadUserProfile(userId);
        return "Загрузка...";
    }

    void StartRGBEffect(Text text)
    {
        StartCoroutine(RGBEffectCoroutine(text, 0.1f));
    }

    IEnumerator RGBEffectCoroutine(Text text, float speedMultiplier)
    {
        while (true)
        {
            text.color = Color.HSVToRGB((Time.time * speedMultiplier) % 1f, 1f, 1f);
            yield return null;
        }
    }

    public Text levelText;
    public Text levelNameText;
    public Slider levelSlider;
    public Image levelAvatarImage;
    public Text currentXpText;

    [Header("Уровни и ранги (из CSV)")]
    [Tooltip("Опционально: ассет с CSV-контентом уровней.")]
    public PlayerLevelCatalog levelCatalog;
    /// <summary>
    /// The last level view computed from totalLifetimeXp. Each XP change recomputes it; the getters
    /// read it without recomputing.
    /// </summary>
    private PlayerLevelProgressView _levelView;

    /// <summary>
    /// The lifetime XP total, from which the level, rank and progress bar are all derived.
    /// </summary>
    private int totalLifetimeXp;

    /// <summary>
    /// Holds the same key string as PrefsTotalLifetimeXp, so outside code that reads
    /// TotalXpPrefsKey sees the total this class caches.
    /// </summary>
    public const string TotalXpPrefsKey = "TotalLifetimeXp";
    public const string PlayerLevelPrefsKey = "PlayerLevel";
    private const string PrefsTotalLifetimeXp = "TotalLifetimeXp";
    /// <summary>
    /// The cached level is kept under its own key and read back through GetCachedPlayerLevel.
    /// </summary>
    private const string PrefsCachedPlayerLevel = "PlayerLevelCache";

    /// <summary>
    /// Passes the inspector catalog, which may be null, to ResolveCatalog on each access.
    /// </summary>
    private PlayerLevelCatalog ActiveCatalog => PlayerLevelProgress.ResolveCatalog(levelCatalog);

    /// <summary>
    /// Применяет данные с сервера: сумма XP из БД заменяет локальную.
    /// </summary>
    private void ApplyLevelFromServer(int levelFromDb, int totalXpFromDb, string source = "server")
    {
        // The earlier totals are captured before being overwritten; they are used only by the log
        // lines and the warning below.
        int localBefore = totalLifetimeXp;
        int prefsBefore = GetCachedTotalXp();
        int psmBefore = PlayerStatusManager.Instance != null ? PlayerStatusManager.Instance.GetCachedTotalLifetimeXp() : 0;

        // The server total replaces the local one even when smaller, and negative values clamp to
        // zero. The level is then computed from XP. levelFromDb only triggers a warning when it
        // differs. Example: database level 7 with XP that computes to level 6 gives playerLevel 6
        // and a warning.
        totalLifetimeXp = Mathf.Max(0, totalXpFromDb);
        _levelView = PlayerLevelProgress.Compute(ActiveCatalog, totalLifetimeXp);
        playerLevel = _levelView.level;

        if (levelFromDb > 0 && levelFromDb != playerLevel)
        {
            Debug.LogWarning($"[LEVEL] level в БД ({levelFromDb}) != расчёт ({playerLevel}), пишем расчётный при сохранении.");
        }

        UpdateLevelUI();
        CacheProgressToPrefs(playerLevel, totalLifetimeXp);
        PlayerStatusManager.Instance?.SyncProgressionCache(playerLevel, totalLifetimeXp, false);
        Debug.Log($"[LEVEL] ApplyLevelFromServer ({source}): server={totalXpFromDb}, was local={localBefore}, " +
                  $"prefs={prefsBefore}, psm={psmBefore} → total={totalLifetimeXp}, ui={_levelView.xpIntoCurrentRank} | {_levelView.xpNeededForNextRank}, " +
                  $"currentXpText={(currentXpText != null ? currentXpText.text : "null")}");

        // Diagnostic only: a server total below any of the three earlier values is logged as an
        // inflated cache being reset. The replacement has already happened above.
        bool serverSmaller = totalXpFromDb < localBefore || totalXpFromDb < prefsBefore || totalXpFromDb < psmBefore;
        if (serverSmaller)
        {
            Debug.LogWarning($"[LEVEL] Сброс раздутого кэша XP: local={localBefore}, prefs={prefsBefore}, psm={psmBefore} → server={totalXpFromDb}");
        }
    }

    /// <summary>Общее XP из prefs без привязки к объекту менеджера (меню, магазин).</summary>
    public static int GetCachedTotalXp()
    {
        return PlayerPrefs.GetInt(PrefsTotalLifetimeXp, 0);
    }

    /// <summary>
    /// Returns at least 1, even when the key is missing or holds zero or less.
    /// </summary>
    public static int GetCachedPlayerLevel()
    {
        return Mathf.Max(1, PlayerPrefs.GetInt(PrefsCachedPlayerLevel, 1));
    }

    /// <summary>Сохранение прогресса в prefs.</summary>
    public static void CacheProgressToPrefs(int level, int totalXp)
    {
        // Clamped like the in-memory values, XP to at least 0 and level to at least 1, and written
        // to disk at once.
        PlayerPrefs.SetInt(PrefsTotalLifetimeXp, Mathf.Max(0, totalXp));
        PlayerPrefs.SetInt(PrefsCachedPlayerLevel, Mathf.Max(1, level));
        PlayerPrefs.Save();
    }

    /// <summary>Сохранение уровня и общего XP на сервере.</summary>
    public static IEnumerator SaveTotalXpToServer(int userId, int level, int totalXp)
    {
        // Static, so it runs without an instance. It skips the request for ids at or below zero
        // and clamps level and XP as the prefs cache does. The result is only logged, with the
        // response body in both cases.
        if (userId <= 0)
        {
            Debug.LogWarning("[LEVEL] SaveTotalXpToServer: userId <= 0");
            yield break;
        }

        WWWForm form = new WWWForm();
        form.AddField("userId", userId.ToString());
        form.AddField("level", Mathf.Max(1, level).ToString());
        form.AddField("xp", Mathf.Max(0, totalXp).ToString());
        SessionManager.AddAuthToForm(form, userId);

        string url = "https://game.example/TS/save_player_level.php";
        Debug.Log($"[LEVEL] SaveTotalXpToServer POST {url} userId={userId} level={level} totalXp={totalXp}");

        using (UnityWebRequest www = UnityWebRequest.Post(url, form))
        {
            yield return www.SendWebRequest();
            string body = www.downloadHandler?.text ?? "";
            if (www.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"[LEVEL] SaveTotalXpToServer OK: level={level}, totalXp={totalXp}, response={body}");
            }
            else
            {
                Debug.LogError($"[LEVEL] SaveTotalXpToServer FAIL: {www.error}, response={body}");
            }
        }
    }

    public IEnumerator LoadPlayerLevel()
    {
        // Uses the field when it is positive, otherwise the session id. On success, level and xp
        // go to ApplyLevelFromServer, so the server total replaces the local one. A null parse
        // result, a parse error or a failed request leaves local progress untouched.
        int uid = userId > 0 ? userId : SessionManager.ResolveUserId();
        if (uid <= 0)
        {
            Debug.LogWarning("[LEVEL] LoadPlayerLevel: userId не задан");
            yield break;
        }

        string url = serverUrl + $"get_player_level.php?userId={uid}";
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    PlayerLevelData data = JsonUtility.FromJson<PlayerLevelData>(www.downloadHandler.text);
                    if (data != null)
                    {
                        ApplyLevelFromServer(data.level, data.xp, "get_player_level.php");
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[LEVEL] Ошибка парсинга JSON: {e.Message}");
                }
            }
            else
            {
                Debug.LogError($"Ошибка загрузки уровня: {www.error}");
            }
        }
    }

    /// <summary>Перед матчем: актуальное XP с БД (синхронизация устройств).</summary>
    public IEnumerator LoadPlayerLevelForMatchXpSync()
    {
        Debug.Log($"[LEVEL] LoadPlayerLevelForMatchXpSync: local={totalLifetimeXp}, prefs={GetCachedTotalXp()}");
        // Yields LoadPlayerLevel's enumerator directly, so the second log line shows the total
        // after any server value has been applied.
        yield return LoadPlayerLevel();
        Debug.Log($"[LEVEL] LoadPlayerLevelForMatchXpSync done: total={totalLifetimeXp}, intoRank={_levelView.xpIntoCurrentRank} | {_levelView.xpNeededForNextRank}");
    }

    /// <summary>
    /// После матча: прибавляем к той же сумме, что уже хранится локально (уже синхронизировано с БД до матча).
    /// </summary>
    public void ApplyMatchXpLocal(int earnedXp)
    {
        // A reward of zero or less changes nothing.
        if (earnedXp <= 0)
        {
            return;
        }

        // Берём локально уже обновлённую сумму как основу (возможно ещё не сохранённую в БД).
        // Это исключает затирание прогресса, если LoadPlayerLevel в тот же момент вернул старое значение.
        int baseTotal = Mathf.Max(totalLifetimeXp, GetCachedTotalXp());
        // Example: local 1200, prefs 1500, earned 100 gives ApplyMatchXpTotal(1600, 100).
        ApplyMatchXpTotal(baseTotal + earnedXp, earnedXp);
    }

    /// <summary>Итоговое XP после матча (абсолютное значение, уже начисленное на сервере).</summary>
    public void ApplyMatchXpTotal(int authoritativeTotalXp, int earnedXpForLog = 0)
    {
        // Sets the total outright, clamped at zero, then recomputes view and level, refreshes the
        // UI and writes prefs and PlayerStatusManager. The last argument tells PlayerStatusManager
        // whether XP was earned in this call. Nothing is sent to the server here.
        int levelBefore = playerLevel;
        int totalBefore = totalLifetimeXp;
        totalLifetimeXp = Mathf.Max(0, authoritativeTotalXp);
        _levelView = PlayerLevelProgress.Compute(ActiveCatalog, totalLifetimeXp);
        playerLevel = _levelView.level;
        UpdateLevelUI();
        CacheProgressToPrefs(playerLevel, totalLifetimeXp);
        PlayerStatusManager.Instance?.SyncProgressionCache(playerLevel, totalLifetimeXp, earnedXpForLog > 0);

        if (earnedXpForLog > 0)
        {
            Debug.Log($"[LEVEL] ApplyMatchXpTotal (+{earnedXpForLog}): {totalBefore} → {totalLifetimeXp}, level={playerLevel}, ui={_levelView.xpIntoCurrentRank} | {_levelView.xpNeededForNextRank}, " +
                      $"currentXpText={(currentXpText != null ? currentXpText.text : "null")}");
        }
        else if (playerLevel > levelBefore)
        {
            Debug.Log($"[LEVEL] ApplyMatchXpTotal sync: {totalBefore} → {totalLifetimeXp}, level {levelBefore} → {playerLevel}, " +
                      $"ui={_levelView.xpIntoCurrentRank} | {_levelView.xpNeededForNextRank}");
        }
    }

    /// <summary>Запасной путь, если ProfileManager ещё не инициализирован в этой сцене.</summary>
    public static void ApplyMatchXpOffline(int earnedXp)
    {
        // Works on prefs only. It adds the reward to the cached total, computes the level with the
        // catalog ResolveCatalog returns for null, and writes both back. An instance's
        // totalLifetimeXp is not touched; RefreshForCurrentSession can raise it later from the
        // cached values.
        if (earnedXp <= 0)
        {
            return;
        }

        int total = GetCachedTotalXp() + earnedXp;
        PlayerLevelCatalog catalog = PlayerLevelProgress.ResolveCatalog(null);
        PlayerLevelProgressView view = PlayerLevelProgress.Compute(catalog, total);
        CacheProgressToPrefs(view.level, total);
        PlayerStatusManager.Instance?.SyncProgressionCache(view.level, total, true);
    }

    /// <summary>
    /// Adds to the total, recomputes the level, shows a level-up note when the level rises, and
    /// posts level and total through SavePlayerLevel. Unlike ApplyMatchXpTotal, it does not write
    /// prefs or PlayerStatusManager.
    /// </summary>
    public void AddExperience(int xpAmount)
    {
        if (xpAmount <= 0)
        {
            return;
        }

        int oldLevel = playerLevel;
        totalLifetimeXp += xpAmount;
        _levelView = PlayerLevelProgress.Compute(ActiveCatalog, totalLifetimeXp);
        playerLevel = _levelView.level;

        UpdateLevelUI();

        if (playerLevel > oldLevel)
        {
            Debug.Log($"[LEVEL] ПОВЫШЕНИЕ! {oldLevel} → {playerLevel} ({_levelView.rankName})");
            OnLevelUp(playerLevel);
        }

        SavePlayerLevel();
    }

    /// <summary>
    /// errorText doubles as the level-up message area. The rank name comes from the current view,
    /// or from GetLevelName when the view has none.
    /// </summary>
    private void OnLevelUp(int newLevel)
    {
        if (errorText != null)
        {
            string rn = _levelView.rankName ?? GetLevelName(newLevel);
            errorText.text = GameLocalization.Translate($"УРОВЕНЬ ПОВЫШЕН! {newLevel}: {rn}");
            StartCoroutine(HideErrorTextAfterDelay(3f));
        }
    }

    /// <summary>
    /// Clears errorText after the delay regardless of its content at that moment, including a
    /// message set after the level-up note.
    /// </summary>
    private IEnumerator HideErrorTextAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        if (errorText != null)
        {
            errorText.text = "";
        }
    }

    /// <summary>
    /// Recomputes the view from totalLifetimeXp itself, so the controls match the total even when
    /// called without a fresh view.
    /// </summary>
    private void UpdateLevelUI()
    {
        _levelView = PlayerLevelProgress.Compute(ActiveCatalog, totalLifetimeXp);
        playerLevel = _levelView.level;
        PlayerLevelProgress.ApplyToUi(_levelView, levelAvatarImage, levelText, levelNameText, currentXpText, levelSlider);
    }

    /// <summary>Название ранга для номера уровня (из активного каталога; иначе запасной формат).</summary>
    public string GetLevelName(int level)
    {
        // Catalog rank name when one exists. Otherwise positive levels get a numbered label, for
        // example level 4 gives "Ранг 4", and 0 or below gives a fixed unknown label.
        PlayerLevelRank rank = ActiveCatalog?.GetRank(level);
        if (rank != null && !string.IsNullOrEmpty(rank.rankName))
        {
            return rank.rankName;
        }

        return level > 0 ? $"Ранг {level}" : "Неизвестно";
    }

    /// <summary>Актуальный снимок прогресса (ранг, XP, полоска) для любого UI.</summary>
    public PlayerLevelProgressView GetLevelProgressView()
    {
        // Returns the last computed view without recomputing it.
        return _levelView;
    }

    /// <summary>Тот же слой ранга/XP/полоска, но для другого UI (мини-профиль другого игрока).</summary>
    public void ApplyLevelUiTo(Image iconImage, Text levelLabel, Text rankNameLabel, Text xpLabel, Slider slider)
    {
        // Draws this manager's own progress view onto whichever controls are passed in.
        PlayerLevelProgress.ApplyToUi(_levelView, iconImage, levelLabel, rankNameLabel, xpLabel, slider);
    }

    private void SavePlayerLevel()
    {
        StartCoroutine(SavePlayerLevelCoroutine());
    }

    /// <summary>
    /// The coroutine runs synchronously until its first yield, so the form holds userId, level and
    /// total as they were when SavePlayerLevel was called. The outcome is only logged.
    /// </summary>
    private IEnumerator SavePlayerLevelCoroutine()
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", userId.ToString());
        form.AddField("level", playerLevel.ToString());
        form.AddField("xp", totalLifetimeXp.ToString());
        SessionManager.AddAuthToForm(form, userId);

        UnityWebRequest www = UnityWebRequest.Post(serverUrl + "save_player_level.php", form);
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log($"[LEVEL] Уровень сохранён: {playerLevel}, totalXp: {totalLifetimeXp}");
        }
        else
        {
            Debug.LogError($"[LEVEL] Ошибка сохранения уровня: {www.error}");
        }
    }

    public int GetCurrentLevel()
    {
        return playerLevel;
    }

    /// <summary>
    /// Returns the lifetime total, not XP within the current rank; it matches GetTotalLifetimeXp.
    /// </summary>
    public int GetCurrentXp()
    {
        return totalLifetimeXp;
    }

    public int GetTotalLifetimeXp()
    {
        return totalLifetimeXp;
    }

    /// <summary>XP до следующего ранга внутри текущего (для совместимости со старым кодом).</summary>
    public int GetMaxXpForCurrentLevel()
    {
        // A value of zero or less in the stored view, such as before any computation, triggers a
        // fresh computation from the current total instead of being returned.
        if (_levelView.xpNeededForNextRank <= 0)
        {
            return PlayerLevelProgress.Compute(ActiveCatalog, totalLifetimeXp).xpNeededForNextRank;
        }

        return _levelView.xpNeededForNextRank;
    }
}
}
