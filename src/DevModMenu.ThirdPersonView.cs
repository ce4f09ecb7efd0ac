/*
 * Runs a throttled auto-respawn for the local player and switches that player's camera between
 * first person and a detached third-person follow view. It also declares menu state and nested
 * data types, plus a full-screen component that consumes pointer events. Third person works on
 * `ApplyThirdPersonView` calls: the first active call runs `BeginThirdPersonView`, which shows the
 * body model, hides the weapon holder, legs and camera-child renderers, saves the camera's parent
 * and local pose, and detaches it. Each later active call moves the detached camera behind the
 * player. When the view turns off, `RestoreFirstPersonView` puts back what was saved; on death,
 * `ResetThirdPersonForDeath` clears the flags instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Player;
using TallaFen.TS.Multiplayer;

[DisallowMultipleComponent]
[DefaultExecutionOrder(-250)]
public partial class DevModMenu : MultiplayerBehaviour
{
    /// <summary>
    /// Unscaled-time moment before which no new spawn is requested.
    /// </summary>
    private float _devAutoSpawnCooldown;

    private void TickDevAutoSpawn()
    {
        // Does nothing unless the toggle is on and access has been verified.
        if (!DevAutoSpawn || !DevModAccess.IsVerified)
            return;

        GameManager gm = GameManager.instance;
        if (gm == null || !MultiplayerNetwork.inRoom)
            return;

        // A spawn is requested if the local player is either not spawned in the world or not
        // alive.
        if (gm.IsLocalPlayerSpawnedInWorld() && gm.IsAlive)
            return;

        // Example: a request at unscaledTime 10 sets the cooldown to 11.5, so calls before 11.5
        // return here. Unscaled time keeps the throttle running when timeScale is zero.
        if (Time.unscaledTime < _devAutoSpawnCooldown)
            return;

        _devAutoSpawnCooldown = Time.unscaledTime + 1.5f;
        DevModMenuActions.ForceSpawnSelf();
    }

    // ── Вид от 3-го лица ──
    private const float ThirdPersonCamHeight = 1.45f;

    public static bool ThirdPersonView { get; private set; }
    /// <summary>
    /// True only when the toggle is on and the "thirdperson" feature is granted, so revoking the
    /// feature turns the view off on the next `ApplyThirdPersonView` call.
    /// </summary>
    public static bool ThirdPersonViewActive
    {
        get { return ThirdPersonView && DevModAccess.HasFeature("thirdperson"); }
    }
    /// <summary>
    /// Tracks whether the third-person changes are currently applied; the next three fields hold
    /// the camera's parent and local pose from before it was detached.
    /// </summary>
    private bool _thirdPersonApplied;
    private Transform _thirdPersonCamSavedParent;
    private Vector3 _thirdPersonCamSavedLocalPos;
    private Quaternion _thirdPersonCamSavedLocalRot;
    /// <summary>
    /// Holds only renderers that were enabled before being hidden, so restoring does not switch on
    /// renderers that started disabled.
    /// </summary>
    private readonly List<Renderer> _thirdPersonHiddenRenderers = new List<Renderer>();

    private void ApplyThirdPersonView(PlayerMovementController pmc)
    {
        // Only the locally owned player is touched.
        if (pmc == null || pmc.PlayerPhotonView == null || !pmc.PlayerPhotonView.isMine)
            return;

        // While dead, the camera is not positioned; an applied view is reset once through the
        // death path and then skipped.
        if (pmc.PlayerStatistics != null && !pmc.PlayerStatistics.isAlive)
        {
            if (_thirdPersonApplied)
                ResetThirdPersonForDeath(pmc);
            return;
        }

        PlayerThirdPersonController tpc = pmc.PlayerThirdPersonController;
        if (ThirdPersonViewActive)
        {
            // Runs once per activation, because `BeginThirdPersonView` sets `_thirdPersonApplied`.
            if (!_thirdPersonApplied)
                BeginThirdPersonView(pmc, tpc);

            Camera mainCam = ResolvePlayerMainCamera(pmc);
            if (mainCam == null || pmc.PlayerCamera == null)
                return;

            // Forces the camera enabled, tagged MainCamera and active, so it renders even if other
            // code switched it off.
            mainCam.enabled = true;
            mainCam.tag = "MainCamera";
            if (!mainCam.gameObject.activeInHierarchy)
                mainCam.gameObject.SetActive(true);

            // Pitch comes from the controller's look state and yaw from the body transform, so the
            // orbit follows both.
            float pitch = pmc.GetLookPitchDegrees();
            float yaw = pmc.transform.eulerAngles.y;
            Quaternion lookRot = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 feet = pmc.transform.position;
            Vector3 pivot = feet + Vector3.up * ThirdPersonCamHeight;
            // Example: pitch 30 and yaw 0 turn (0,0,-2.8) into about (0,1.4,-2.42), putting the
            // camera 1.4 above and 2.42 behind the 1.45-high pivot. At pitch 0 it sits level, 2.8
            // behind.
            Vector3 camPos = pivot + lookRot * new Vector3(0f, 0f, -2.8f);
            // Because the camera lies on the look rotation's back axis, looking at the pivot gives
            // the same pitch and yaw with no roll.
            mainCam.transform.SetPositionAndRotation(camPos, Quaternion.LookRotation(pivot - camPos, Vector3.up));
            return;
        }

        // Reached when the view is off or the feature is missing; restores only if changes were
        // applied.
        if (_thirdPersonApplied)
            RestoreFirstPersonView(pmc, tpc);
    }

    private void BeginThirdPersonView(PlayerMovementController pmc, PlayerThirdPersonController tpc)
    {
        if (tpc != null)
        {
            tpc.ShowPlayerModel(true);
        }

        if (pmc.PlayerWeaponHolder != null)
            pmc.PlayerWeaponHolder.gameObject.SetActive(false);

        if (pmc.PlayerLegs != null)
            pmc.PlayerLegs.SetActive(false);

        if (pmc.PlayerCamera != null)
        {
            // Includes inactive children. Every renderer is disabled, but only the ones that were
            // enabled are recorded.
            foreach (Renderer r in pmc.PlayerCamera.GetComponentsInChildren<Renderer>(true))
            {
                if (r.enabled)
                    _thirdPersonHiddenRenderers.Add(r);
                r.enabled = false;
            }

            Transform cam = pmc.PlayerCamera;
            _thirdPersonCamSavedParent = cam.parent;
            _thirdPersonCamSavedLocalPos = cam.localPosition;
            _thirdPersonCamSavedLocalRot = cam.localRotation;
            // Detaching with worldPositionStays true keeps the camera's world pose, so it does not
            // jump before the first follow update.
            cam.SetParent(null, true);
        }

        _thirdPersonApplied = true;
    }

    private static Camera ResolvePlayerMainCamera(PlayerMovementController pmc)
    {
        if (pmc?.PlayerCamera == null)
            return null;
        // Prefers a Camera on the camera transform itself, then any child Camera, including
        // inactive ones.
        return pmc.PlayerCamera.GetComponent<Camera>() ?? pmc.PlayerCamera.GetComponentInChildren<Camera>(true);
    }

    private void RestoreFirstPersonView(PlayerMovementController pmc, PlayerThirdPersonController tpc)
    {
        // Reparents only if a parent was saved. The saved local pose is then applied explicitly,
        // since SetParent with false keeps the local values the detached camera had.
        if (pmc.PlayerCamera != null && _thirdPersonCamSavedParent != null)
        {
            Transform cam = pmc.PlayerCamera;
            cam.SetParent(_thirdPersonCamSavedParent, false);
            cam.localPosition = _thirdPersonCamSavedLocalPos;
            cam.localRotation = _thirdPersonCamSavedLocalRot;
        }
        _thirdPersonCamSavedParent = null;

        // Null checks cover renderers destroyed while the view was active.
        foreach (Renderer r in _thirdPersonHiddenRenderers)
            if (r != null)
                r.enabled = true;
        _thirdPersonHiddenRenderers.Clear();

        if (tpc != null)
        {
            tpc.ShowPlayerModel(false);
        }

        if (pmc.PlayerWeaponHolder != null)
            pmc.PlayerWeaponHolder.gameObject.SetActive(true);

        if (pmc.PlayerLegs != null)
            pmc.PlayerLegs.SetActive(true);

        // Called after the camera is reparented and the renderers, model, weapon holder and legs
        // are restored.
        pmc.EnsurePlayerCameraHierarchy();
        _thirdPersonApplied = false;
    }

    private void OnDisableThirdPersonOnClose()
    {
        if (!_thirdPersonApplied)
            return;
        PlayerMovementController pmc;
        PlayerStats stats;
        // The stats output is discarded; only the controller is needed to restore the view.
        if (TryGetLocalStats(out stats, out pmc))
            RestoreFirstPersonView(pmc, pmc != null ? pmc.PlayerThirdPersonController : null);
    }

    /// <summary>Сбрасываем вид от 3-го лица при смерти.</summary>
    public void ResetThirdPersonForDeath(PlayerMovementController pmc)
    {
        if (pmc == null || !_thirdPersonApplied)
            return;

        PlayerThirdPersonController tpc = pmc.PlayerThirdPersonController;
        if (tpc != null) tpc.ShowPlayerModel(false);

        // Оружие и ноги не возвращаем.
        _thirdPersonApplied = false;
        _thirdPersonCamSavedParent = null;
    }

    /// <summary>
    /// On false, worldRot stays default(Quaternion), which is all zeros and not identity, so
    /// callers must check the return value.
    /// </summary>
    public bool TryCaptureActiveCameraPose(PlayerMovementController pmc, out Vector3 worldPos, out Quaternion worldRot)
    {
        worldPos = default(Vector3);
        worldRot = default(Quaternion);
        Camera cam = ResolvePlayerMainCamera(pmc);
        if (cam == null)
            return false;
        worldPos = cam.transform.position;
        worldRot = cam.transform.rotation;
        return true;
    }

    private Color _devNickColor = Color.white;
    private Color _devIdColor = new Color(0.57f, 0.72f, 1f);
    private string _devVisualIdInput = "";
    private string _banReason = "Нарушение правил";
    private string _banTempHours = "24";
    private string _banTempMinutes = "0";
    /// <summary>
    /// -1 is a starting value that no real screen size equals.
    /// </summary>
    private int _blockerLastScreenWidth = -1;
    private int _blockerLastScreenHeight = -1;
    private string _chatInput = "Привет из DEV MOD!";
    private string _chatStyle = "normal";
    private int _lastMenuTab = -1;

    private int _selectedDropWeaponId = -1;
    private int _selectedDropSkinTemplateId = -1;
    private int _guiWindowId = 98421;

    private string _goldInput = "1000";

    private string _killfeedImagePath = "killfeed_custom.png";

    private float _cachedUiScale = -1f;

    /// <summary>Позиция индикатора таба.</summary>
    private float _tabIndicatorY = -1f;

    /// <summary>Время запуска анимации открытия.</summary>
    private float _menuOpenAnimationStartedAt = -1f;

    /// <summary>Время смены вкладки.</summary>
    private float _tabTransitionStartedAt = -1f;

    private int _tabTransitionDirection = 1;

    private string _skinGrantSearch = "";
    private int _selectedGrantSkinTemplateId = -1;
    private readonly List<GrantSkinEntry> _grantSkinCatalog = new List<GrantSkinEntry>();
    private readonly List<int> _grantSkinMatches = new List<int>();
    private int _skinInventoryTargetUserId = -1;
    private int _pendingSkinInventoryDeleteId = -1;
    private string _skinInventoryStatus = "";
    private int _skinGrantPendingUserId = -1;
    private string _skinGrantStatus = "";
    private readonly List<RoomPlayerEntry> _roomPlayerEntries = new List<RoomPlayerEntry>();
    private readonly List<(string label, string category, int danger, GameObject prefab)> _localModelCatalog =
        new List<(string, string, int, GameObject)>();
    private int _localModelCatalogBuilt = -1;

    private static readonly Color[] AppearancePresets =
    {
        Color.white,
        new Color(1f, 0.35f, 0.35f),
        new Color(1f, 0.67f, 0.35f),
        new Color(1f, 0.92f, 0.35f),
        new Color(0.35f, 1f, 0.55f),
        new Color(0.35f, 0.85f, 1f),
        new Color(0.55f, 0.55f, 1f),
        new Color(0.85f, 0.45f, 1f),
        new Color(1f, 0.45f, 0.75f),
        new Color(0.35f, 0.95f, 0.95f),
        new Color(0.82f, 0.82f, 0.35f),
        new Color(0.55f, 0.35f, 0.22f)
    };

    private static readonly Vector2 BackdropReferenceSize = new Vector2(1920, 1080);

    public static bool DevBombInTdm { get; private set; } = true;

    /// <summary>
    /// Static, so the entries are shared by every instance and kept across menu reopenings.
    /// </summary>
    private static readonly Dictionary<int, bool> RoomFriendlyFireByActor =
        new Dictionary<int, bool>();

    private static readonly Color _outlineColor = new Color(0.94f, 0.24f, 0.29f, 0.92f);

    /// <summary>Вкладки меню (порядок = порядок отрисовки).</summary>
    private static readonly (string label, int idx, int rows)[] ModTabs =
    {
        ("Бой", 0, 1),
        ("Игроки", 3, 2),
        ("Вид/чат", 4, 2),
        ("Эконом", 5, 5),
        ("Дроп", 6, 5),
        ("SG", 7, 5),
        ("Баны", 8, 5),
        ("Админ-инструменты", 9, 2),
        ("Скины", 10, 5)
    };

    /// <summary>
    /// Keyed by Color32, so colors are told apart only at 8-bit-per-channel precision.
    /// </summary>
    private static readonly Dictionary<Color32, Texture2D> _colorTexCache = new Dictionary<Color32, Texture2D>();
    private static readonly Dictionary<int, Sprite> KillfeedIconCache = new Dictionary<int, Sprite>();
    private static readonly Dictionary<int, Sprite> KillfeedIconByUserId = new Dictionary<int, Sprite>();

    private struct GrantSkinEntry
    {
        public readonly int TemplateId;
        public readonly Skin Skin;
        public readonly string WeaponName;
        public readonly string SearchText;
        public readonly WeaponClass WeaponClass;

        public GrantSkinEntry(int templateId, Skin skin, string weaponName, WeaponClass weaponClass)
        {
            TemplateId = templateId;
            Skin = skin;
            WeaponName = weaponName;
            WeaponClass = weaponClass;
            // Built once per entry by joining skin name, weapon name, collection name and rarity
            // with spaces, so a search can match any of them.
            SearchText = string.Format("{0} {1} {2} {3}", skin.name, weaponName, skin.collectionName, skin.rarity);
        }
    }
    /// <summary>
    /// Textures are cached per looked-up player; `loading` and `failed` describe the current fetch.
    /// </summary>
    private class BanPanelProfile
    {
        public string nickname;
        public string clanTag;
        public string profileImage;
        public string clanAvatarUrl;
        public int avatarVersion;
        public int targetAdminLevel;
        public Texture2D playerTex;
        public Texture2D clanTex;
        public bool loading;
        public bool failed;
    }

    [Serializable]
    private class BanProfileApiResponse
    {
        /// <summary>
        /// Field names are snake_case, because Unity's serializer matches fields by exact name.
        /// </summary>
        public string nickname;
        public string profile_image;
        public string clan_tag;
        public string clan_avatar_url;
        public int avatar_version;
    }

    private struct RoomPlayerEntry
    {
        public string displayName;
        public int userId;
        public int health;
        public int kills;
        public int deaths;
        public int assists;
        public int ping;
        public string team;
        public string weaponName;
        public bool isBot;
        public PlayerStats stats;
    }

    private struct ScrollDragState
    {
        public bool Dragging;
        public bool Pending;
        public bool ConsumedClick;
        public Vector2 StartMouse;
        public Vector2 AtStart;
    }
}

/// <summary>Пустой PointerSink — на весь экран, чтобы клики сквозь окно не «проваливались» в игру.</summary>
internal sealed class DevModPointerSink : MonoBehaviour,
    UnityEngine.EventSystems.IPointerDownHandler,
    UnityEngine.EventSystems.IPointerUpHandler,
    UnityEngine.EventSystems.IPointerClickHandler,
    UnityEngine.EventSystems.IBeginDragHandler,
    UnityEngine.EventSystems.IDragHandler,
    UnityEngine.EventSystems.IEndDragHandler,
    UnityEngine.EventSystems.IScrollHandler
{
    /// <summary>
    /// Implementing every pointer, drag and scroll handler makes this object the receiver for
    /// events raycast onto it, so nothing behind it gets them. `Use()` also marks each non-null
    /// event as used.
    /// </summary>
    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (eventData != null) eventData.Use();
    }

    public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (eventData != null) eventData.Use();
    }

    public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (eventData != null) eventData.Use();
    }

    public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (eventData != null) eventData.Use();
    }

    public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (eventData != null) eventData.Use();
    }

    public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (eventData != null) eventData.Use();
    }

    public void OnScroll(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (eventData != null) eventData.Use();
    }
}
