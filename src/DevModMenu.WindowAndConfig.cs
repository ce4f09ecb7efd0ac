using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// The menu's state (cheat flags, styles, window, sync timers), its OnGUI window with the tab
/// dispatch, the config, the mobile icon and the killfeed icon / room chat / teleport hand-offs.
/// </summary>
public partial class DevModMenu : MultiplayerBehaviour
{
    public enum EspMode
    {
        Off,
        Box,
        Lines,
        ChamsLite
    }

    public static DevModMenu Instance { get; private set; }

    private const int BlockerCanvasSortOrder = 100;
    private const float MenuOverlayAlpha = 220f / 255f;
    private const int BackdropVideoHeight = 720;
    private const float BigSliderHeight = 44f;
    private const float CheckBoxSize = 52f;
    private const string ConfigPrefsKey = "DevModMenuConfig";

    // ── Cheat flags: each takes effect only through its *Active twin, which checks the feature ──
    public static bool Wallhack, WallhackAgentPreview, AimbotEnabled, AntiAim, SpinAntiAim;
    public static bool InfiniteAmmo, InfiniteMagazines, InfiniteGrenades, NoRecoil, RapidFire;
    public static bool KeepInventoryOnDrop, ForceDropAnywhere, Bhop, LowGravity, SuperJump, SpeedBoost, GodMode;
    public static bool InfiniteMatchMoney, InfiniteGold, ShootThroughWalls, FriendlyFireDamage, DevAutoSpawn, DevBombAnywhere;
    public static bool Invisibility, IgnoreWoodArmor, InstantReload, InfiniteRange, SuperDamage, OneShotKill;
    public static bool SgShowDangerTiles, SgLaserImmunity, DevFly, DevNoclip, LocalModelOverride;
    public static bool BmAdminFreezeActive, StreamerModeActive, DevWalkDuringFreeze;
    public static float SpeedMultiplier = 2.35f;
    public static float JumpMultiplier = 2.2f;
    public static float DamageMultiplier = 5f;
    public static float LowGravityValue = 6f;
    public static float FlySpeed = 12f;
    public static float NoclipSpeed = 8f;

    public static EspMode EspStyle;
    public static bool EspShowTeammates, EspShowHpBar, EspShowArmorBar, EspShowNicknames, EspShowDistance;
    public static bool EspShowOffscreen, EspShowSnaplines, GrenadeOverlayLabels;
    public static float EspBoxThickness, EspCornerLength;
    public static Color EspEnemyColor, EspAllyColor, EspBotColor, EspOccludedTint;

    public static bool WallhackActive => CheatActive(Wallhack, "wh");
    public static bool EspActive => CheatActive(EspStyle != EspMode.Off, "esp");
    public static bool AimbotActive => CheatActive(AimbotEnabled, "aim");
    public static bool AntiAimActive => CheatActive(AntiAim, "antiaim");
    public static bool SpinAntiAimActive => CheatActive(SpinAntiAim, "spin_aa");
    public static bool NoRecoilActive => CheatActive(NoRecoil, "recoil");
    public static bool GodModeActive => CheatActive(GodMode, "god");
    public static bool SpeedBoostActive => CheatActive(SpeedBoost, "speed");
    public static bool SuperJumpActive => CheatActive(SuperJump, "jump");
    public static bool LowGravityActive => CheatActive(LowGravity, "grav");
    public static bool DevFlyActive => CheatActive(DevFly, "fly");
    public static bool DevNoclipActive => CheatActive(DevNoclip, "fly");
    public static bool FriendlyFireActive => CheatActive(FriendlyFireDamage, "ff");
    public static bool InvisibilityActive => CheatActive(Invisibility, "invis");
    public static bool SgLaserImmunityActive => CheatActive(SgLaserImmunity, "sg_laser");
    public static bool SgShowDangerTilesActive => CheatActive(SgShowDangerTiles, "sg_mod");
    private static bool DevFreeMoveActive => DevFlyActive || DevNoclipActive;
    /// <summary>Thrown grenades and smoke are marked whenever ESP or wallhack is on.</summary>
    private static bool IsGrenadeOverlayActive => EspActive || WallhackActive;

    /// <summary>Reflection handle on the weapon's internal fire-rate field, if it has one.</summary>
    private static readonly FieldInfo FireRateField =
        typeof(PlayerWeapon).GetField("fireRate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static string BanProfileUrl =>
        (ProfileManager.instance != null ? ProfileManager.instance.serverUrl : "https://game.example/TS/").TrimEnd('/') + "/get_avatar_map.php";

    /// <summary>Menu rows: label, feature key, getter, setter. A row shows only with its feature.</summary>
    private static readonly (string label, string feature, Func<bool> get, Action<bool> set)[] CheatToggles =
    {
        ("Бессмертие", "god", () => GodMode, v => GodMode = v),
        ("Ускорение", "speed", () => SpeedBoost, v => SpeedBoost = v),
        ("Супер-прыжок", "jump", () => SuperJump, v => SuperJump = v),
        ("Низкая гравитация", "grav", () => LowGravity, v => LowGravity = v),
        ("Bhop", "bhop", () => Bhop, v => Bhop = v),
        ("Полёт", "fly", () => DevFly, v => DevFly = v),
        ("Noclip", "fly", () => DevNoclip, v => DevNoclip = v),
        ("Беск. патроны", "ammo", () => InfiniteAmmo, v => InfiniteAmmo = v),
        ("Беск. магазины", "mags", () => InfiniteMagazines, v => InfiniteMagazines = v),
        ("Беск. гранаты", "nade", () => InfiniteGrenades, v => InfiniteGrenades = v),
        ("Без отдачи", "recoil", () => NoRecoil, v => NoRecoil = v),
        ("Скорострельность", "rapid", () => RapidFire, v => RapidFire = v),
        ("Мгновенная перезарядка", "reload", () => InstantReload, v => InstantReload = v),
        ("Бесконечная дальность", "range", () => InfiniteRange, v => InfiniteRange = v),
        ("Прострел стен", "wallshot", () => ShootThroughWalls, v => ShootThroughWalls = v),
        ("Пробитие дерева", "penetration", () => IgnoreWoodArmor, v => IgnoreWoodArmor = v),
        ("Убийство с одного выстрела", "oneshot", () => OneShotKill, v => OneShotKill = v),
        ("Супер-урон", "superdmg", () => SuperDamage, v => SuperDamage = v),
        ("Аимбот", "aim", () => AimbotEnabled, v => AimbotEnabled = v),
        ("Анти-аим", "antiaim", () => AntiAim, v => AntiAim = v),
        ("Спин анти-аим", "spin_aa", () => SpinAntiAim, v => SpinAntiAim = v),
        ("Невидимость", "invis", () => Invisibility, v => Invisibility = v),
        ("Огонь по своим", "ff", () => FriendlyFireDamage, v => FriendlyFireDamage = v),
        ("Вид от 3-го лица", "thirdperson", () => ThirdPersonView, v => ThirdPersonView = v),
        ("Иммунитет к флешкам", "antiflash", () => AntiFlashImmunity, v => AntiFlashImmunity = v),
        ("Ходьба во freeze (BM)", "bm_mod", () => DevWalkDuringFreeze, v => DevWalkDuringFreeze = v),
        ("Wallhack", "wh", () => Wallhack, v => Wallhack = v),
        ("ESP: превью на агентах", "esp", () => WallhackAgentPreview, v => WallhackAgentPreview = v),
        ("ESP: союзники", "esp", () => EspShowTeammates, v => EspShowTeammates = v),
        ("ESP: полоса HP", "esp", () => EspShowHpBar, v => EspShowHpBar = v),
        ("ESP: полоса брони", "esp", () => EspShowArmorBar, v => EspShowArmorBar = v),
        ("ESP: ники", "esp", () => EspShowNicknames, v => EspShowNicknames = v),
        ("ESP: дистанция", "esp", () => EspShowDistance, v => EspShowDistance = v),
        ("ESP: стрелки за экраном", "esp", () => EspShowOffscreen, v => EspShowOffscreen = v),
        ("ESP: линии", "esp", () => EspShowSnaplines, v => EspShowSnaplines = v),
        ("ESP: подписи гранат", "esp", () => GrenadeOverlayLabels, v => GrenadeOverlayLabels = v),
    };

    private static readonly Dictionary<int, Vector2Int> _espStatCache = new Dictionary<int, Vector2Int>();
    private static Texture2D _texPanelBg, _texBtn, _texBtnHi, _texCheckOff, _texCheckOn, _texSliderTrack, _texSliderThumb, _texEspNickBg;
    private static Texture2D _lineTex, _fillTex, _grenadeCircleTexture;
    private static bool _staticTexReady;
    private static Font _espGuiFont;
    private static GUIStyle _grenadeOverlayLabelStyle;
    private static bool _mobileIconHiddenThisSession;

    private GUIStyle _windowStyle, _panelStyle, _overlayStyle, _headerStyle, _headerSubStyle, _headerBadgeStyle, _sectionHeaderStyle;
    private GUIStyle _tabStyle, _tabActiveStyle, _btnStyle, _closeBtnStyle, _checkBoxOffStyle, _checkBoxOnStyle;
    private GUIStyle _checkLabelStyle, _checkLabelOnStyle, _toggleStateStyle, _labelStyle;
    private GUIStyle _skinCardStyle, _skinCardLabelStyle, _skinMetaLabelStyle, _espNickStyle, _espNickStyleSmall;
    private GUIStyle _bigSliderStyle, _bigSliderThumbStyle;
    private Texture2D _overlayTex;
    private bool _guiReady, _styleMobileBucket;

    private bool _menuOpen, _destroying, _lastMenuInputBlockState, _devAutoSpawnTriggered;
    private int _tab;
    private Rect _windowRect, _espPreviewWindowRect;
    private bool _windowRectInit, _espPreviewWindowRectInit;
    private Vector2 _scroll;
    private float _menuContentHeight, _menuContentHeightLastGood;
    private ScrollDragState _menuScrollDrag;
    private bool _sliderCapturing;

    private GameObject _raycastBlockerRoot;
    private RectTransform _fullScreenRaycastRt, _fullScreenBlockerRt;
    private RawImage _fullScreenBlockerImage;
    private VideoPlayer _menuBackdropVideo;
    private RenderTexture _menuBackdropRt;
    private string _menuBackdropVideoPathLoaded;
    private bool _menuBackdropVideoFromClip, _blockerVisualInitialized;
    private int _blockerBuildVersion;
    private Texture2D _cachedExternalMenuBackdrop;

    private GameObject _mobileRoot, _mobileDropButton;
    private bool _mobileSpamHeld, _spamDropFromList;
    private float _spamDropTimer;

    private bool _friendlyFireSyncKnown, _friendlyFireSyncValue, _serverModStatePending;
    private float _nextFriendlyFireSyncAt, _nextServerModStateSyncAt;
    private string _serverModStateLastAck, _serverModStatePendingPayload;

    private float _baseWalkSpeed = -1f, _baseJumpSpeed = -1f, _baseGravity = -1f;
    private bool _baselinesCaptured;

    private int _selectedPlayerIdx, _banSelectedIdx, _banProfileUserId;
    private BanPanelProfile _banProfile;
    private Coroutine _banProfileCoroutine;
    private bool _hasRoomPlayerEntries;
    private float _roomPlayerEntriesRefreshAt;
    private readonly Dictionary<int, (bool, float)> _espVisCache = new Dictionary<int, (bool, float)>();

    private PlayerStats _selectedSkinAdminTargetStats;
    private Inventory _grantSkinSource;
    private Skin[] _grantSkinSourceArray;
    private Weapon[] _grantWeaponSourceArray;
    private int _grantSkinWeaponFilter;
    private bool _grantSkinRarestFirst, _skinGrantPending, _skinInventoryLoaded, _skinInventoryLoading;
    private string _grantSkinAppliedSearch;
    private Vector2 _grantSkinGridScroll;
    private JArray _skinInventoryItems;

    private bool _chatAsSystem, _chatSpamActive;
    private float _chatSpamInterval = 1.5f, _nextChatSpamAt;
    private bool _configDirty;
    private float _configDirtyAt;
    private bool _devNickRgb, _devIdRgb, _devUseVisualId;
    private string _appearanceSyncedKey;
    private float _nextAppearanceSyncAt;
    private int _killfeedUploadedPlayerCount = -1;
    private float _nextKillfeedUploadAt;
    private int _localModelSelected = -1, _localModelApplied = -1;
    private bool _invisibilityApplied, _spinApplied;
    private Renderer[] _invisibilityRenderers;
    private Quaternion _spinBaseRotation;

    static DevModMenu()
    {
        ResetEspDefaults();
    }

    private static bool CheatActive(bool flag, string featureKey) => flag && DevModAccess.HasFeature(featureKey);

    private static bool TryGetLocalStats(out PlayerStats stats, out PlayerMovementController pmc) =>
        DevModMenuActions.TryGetLocalStats(out stats, out pmc);

    private static void ResetEspDefaults()
    {
        EspShowTeammates = EspShowSnaplines = false;
        EspShowHpBar = EspShowArmorBar = EspShowNicknames = EspShowDistance = EspShowOffscreen = GrenadeOverlayLabels = true;
        EspBoxThickness = 2f;
        EspCornerLength = 12f;
        EspEnemyColor = new Color(1f, 0.25f, 0.3f, 1f);
        EspAllyColor = new Color(0.35f, 0.7f, 1f, 1f);
        EspBotColor = new Color(1f, 0.7f, 0.2f, 1f);
        EspOccludedTint = new Color(0.75f, 0.75f, 0.75f, 0.7f);
    }

    private bool IsMobileUiTarget() =>
        Application.isMobilePlatform || (PlayerInputManager.instance != null && PlayerInputManager.instance.testMobileUI);

    private void InitMenuWindowRect(float width, float height)
    {
        _windowRect = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        _windowRectInit = true;
    }

    // ───────────────────── OnGUI: overlays and the menu window ─────────────────────

    private void OnGUI()
    {
        if (!DevModAccess.IsVerified || _destroying)
            return;

        // Streamer mode (or a screen capture) hides the cheat overlay, never the menu itself.
        if (Event.current.type == EventType.Repaint && !DevModScreenCaptureGuard.ShouldSuppressCheatOverlay())
        {
            DrawEspWorld();
            DrawDevGrenadeOverlay();
        }

        if (!_menuOpen)
            return;

        EnsureGuiStyles();
        if (!_windowRectInit)
            InitMenuWindowRect(Mathf.Min(Screen.width * 0.9f, Scaled(1100f)), Mathf.Min(Screen.height * 0.9f, Scaled(860f)));

        DrawFullScreenMenuOverlay(new Rect(0f, 0f, Screen.width, Screen.height));
        Color prev = GUI.color;
        // The window fades in over 0.15 s after opening.
        GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01((Time.unscaledTime - _menuOpenAnimationStartedAt) / 0.15f));
        _windowRect = GUI.Window(_guiWindowId, _windowRect, DrawMenuWindow, "", _windowStyle);
        GUI.color = prev;
        DrawRectOutline(_windowRect, _outlineColor, 2f);
        DrawEspPreviewWindow();
    }

    private void DrawMenuWindow(int windowId)
    {
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.Label("DEV MOD", _headerStyle);
        GUILayout.Label(MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null ? MultiplayerNetwork.room.Name : "вне комнаты", _headerSubStyle);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.Label("LVL " + DevModAccess.AdminLevel, _headerBadgeStyle, GUILayout.Width(Scaled(90f)), GUILayout.Height(Scaled(32f)));
        if (GUILayout.Button("×", _closeBtnStyle, GUILayout.Width(Scaled(56f)), GUILayout.Height(Scaled(56f))))
            CloseMenu();
        GUILayout.EndHorizontal();
        DrawMenuTabs();

        float top = GUILayoutUtility.GetLastRect().yMax + Scaled(8f);
        Rect view = new Rect(Scaled(12f), top, _windowRect.width - Scaled(24f), Mathf.Max(1f, _windowRect.height - top - Scaled(12f)));
        HandleMenuScrollDrag(view, ref _scroll, EffectiveMenuContentHeight(view.height), ref _menuScrollDrag);
        ClampMenuScroll(view.height);
        Rect content = new Rect(0f, 0f, view.width - GUI.skin.verticalScrollbar.fixedWidth, EffectiveMenuContentHeight(view.height));
        _scroll = GUI.BeginScrollView(view, _scroll, content);
        // A tab switch slides the new content in from the side of the old tab over 0.18 s.
        float slide = _tabTransitionStartedAt < 0f ? 0f
            : (1f - Mathf.Clamp01((Time.unscaledTime - _tabTransitionStartedAt) / 0.18f)) * Scaled(40f) * _tabTransitionDirection;
        GUILayout.BeginArea(new Rect(slide, 0f, content.width, content.height));
        GUILayout.BeginVertical();
        DrawActiveTab();
        GUILayout.EndVertical();
        if (Event.current.type == EventType.Repaint)
        {
            _menuContentHeight = GUILayoutUtility.GetLastRect().yMax + Scaled(16f);
            _menuContentHeightLastGood = _menuContentHeight;
        }
        GUILayout.EndArea();
        GUI.EndScrollView();
        GUI.DragWindow(new Rect(0f, 0f, _windowRect.width, Scaled(64f)));
    }

    private void DrawMenuTabs()
    {
        int level = DevModAccess.AdminLevel;
        GUILayout.BeginHorizontal();
        bool currentVisible = false;
        for (int i = 0; i < ModTabs.Length; i++)
        {
            // The third value is the lowest admin level whose features fill the tab.
            if (level < ModTabs[i].rows)
                continue;
            if (GUILayout.Button(ModTabs[i].label, _tab == ModTabs[i].idx ? _tabActiveStyle : _tabStyle) && _tab != ModTabs[i].idx)
            {
                _tabTransitionDirection = ModTabs[i].idx > _tab ? 1 : -1;
                _tabTransitionStartedAt = Time.unscaledTime;
                _tab = ModTabs[i].idx;
                MarkConfigDirty();
            }
            currentVisible |= ModTabs[i].idx == _tab;
        }
        GUILayout.EndHorizontal();
        if (!currentVisible)
            _tab = ModTabs[0].idx;
        if (_tab != _lastMenuTab)
        {
            _lastMenuTab = _tab;
            _scroll = Vector2.zero;
            _menuContentHeight = _menuContentHeightLastGood = 0f;
        }
    }

    private void DrawActiveTab()
    {
        switch (_tab)
        {
            case 0: DrawCheatsSection(); DrawCombatTab(); break;
            case 3: DrawPlayersTab(); break;
            case 4: DrawChatTab(); break;
            case 5: DrawEconomyTab(); break;
            case 6: DrawDropBombTab(); break;
            case 7: DrawStalkerTab(); break;
            case 8: DrawBansTab(); break;
            case 9: DrawAdminToolsTab(); break;
            case 10: DrawSkinAdminTab(); break;
        }
    }

    /// <summary>The local toggles with their sliders, heal and the ESP style (first tab).</summary>
    private void DrawCheatsSection()
    {
        GUILayout.Label("ЛОКАЛЬНЫЕ ЭФФЕКТЫ", _sectionHeaderStyle);
        if (DevModAccess.HasFeature("heal") && GUILayout.Button("Восстановить HP и броню", _btnStyle, GUILayout.Height(Scaled(48f))))
            RefillHealthArmor();
        for (int i = 0; i < CheatToggles.Length; i++)
            DrawCheckFeature(CheatToggles[i].label, CheatToggles[i].feature, CheatToggles[i].get, CheatToggles[i].set);

        if (SpeedBoostActive)
            SpeedMultiplier = DrawBigSlider("Множитель скорости", SpeedMultiplier, 1f, 5f, "0.00");
        if (SuperJumpActive)
            JumpMultiplier = DrawBigSlider("Множитель прыжка", JumpMultiplier, 1f, 5f, "0.00");
        if (LowGravityActive)
            LowGravityValue = DrawBigSlider("Гравитация", LowGravityValue, 1f, 20f, "0.0");
        if (SuperDamageActive)
            DamageMultiplier = DrawBigSlider("Множитель урона", DamageMultiplier, 1f, 20f, "0.0");
        if (DevFlyActive)
            FlySpeed = DrawBigSlider("Скорость полёта", FlySpeed, 2f, 40f, "0");
        if (DevNoclipActive)
            NoclipSpeed = DrawBigSlider("Скорость noclip", NoclipSpeed, 2f, 40f, "0");

        if (!DevModAccess.HasFeature("esp"))
            return;
        if (GUILayout.Button("ESP: " + EspStyle, _btnStyle, GUILayout.Height(Scaled(48f))))
        {
            EspStyle = (EspMode)(((int)EspStyle + 1) % 4);
            MarkConfigDirty();
        }
        if (GUILayout.Button("Сбросить настройки ESP", _btnStyle, GUILayout.Height(Scaled(48f))))
        {
            ResetEspDefaults();
            MarkConfigDirty();
        }
    }

    private float DrawBigSlider(string label, float value, float min, float max, string format)
    {
        GUILayout.Label(label + ": " + value.ToString(format), _labelStyle);
        Rect r = GUILayoutUtility.GetRect(1f, BigSliderHeight, GUILayout.ExpandWidth(true), GUILayout.Height(BigSliderHeight));
        Event e = Event.current;
        // While the thumb is held the menu does not drag-scroll (HandleMenuScrollDrag checks this).
        if (e.type == EventType.MouseDown && r.Contains(e.mousePosition))
            _sliderCapturing = true;
        else if (e.type == EventType.MouseUp)
            _sliderCapturing = false;
        float next = GUI.HorizontalSlider(r, value, min, max, _bigSliderStyle, _bigSliderThumbStyle);
        if (!Mathf.Approximately(next, value))
            MarkConfigDirty();
        return next;
    }

    private void ApplyMenuScrollEvent(Rect areaScreen, ref Vector2 scroll, float contentHeight, ref ScrollDragState drag, Event e)
    {
        Vector2 mouse = GUIUtility.GUIToScreenPoint(e.mousePosition);
        float maxScroll = Mathf.Max(0f, contentHeight - areaScreen.height);
        if (e.type == EventType.MouseDown)
        {
            if (IsMenuScrollButton(e.button) && areaScreen.Contains(mouse))
                drag = new ScrollDragState { Pending = true, StartMouse = mouse, AtStart = scroll };
            return;
        }

        if (e.type == EventType.MouseDrag && (drag.Pending || drag.Dragging))
        {
            // Moving more than 8 px turns the press into a drag; a shorter press stays a click.
            if (!drag.Dragging && (mouse - drag.StartMouse).sqrMagnitude > 64f)
            {
                drag.Dragging = true;
                drag.Pending = false;
            }
            if (!drag.Dragging)
                return;
            scroll.y = Mathf.Clamp(drag.AtStart.y - (mouse.y - drag.StartMouse.y), 0f, maxScroll);
            e.Use();
            return;
        }

        if (e.type == EventType.MouseUp)
        {
            // The release that ends a drag is used here, so the button under the finger is not clicked.
            drag.ConsumedClick = drag.Dragging;
            if (drag.Dragging)
                e.Use();
            drag.Dragging = drag.Pending = false;
        }
    }

    private void HandleMenuScrollWheelScreen(Rect areaScreen, ref Vector2 scroll, float contentHeight)
    {
        Event e = Event.current;
        if (!areaScreen.Contains(GUIUtility.GUIToScreenPoint(e.mousePosition)))
            return;
        scroll.y = Mathf.Clamp(scroll.y + e.delta.y * Scaled(24f), 0f, Mathf.Max(0f, contentHeight - areaScreen.height));
        e.Use();
    }

    private void DrawEspPreviewWindow()
    {
        if (!WallhackAgentPreview || !DevModAccess.HasFeature("esp"))
            return;
        if (!_espPreviewWindowRectInit)
        {
            _espPreviewWindowRect = new Rect(Screen.width - Scaled(300f) - 20f, 20f, Scaled(300f), Scaled(380f));
            _espPreviewWindowRectInit = true;
        }
        _espPreviewWindowRect = GUI.Window(_guiWindowId + 1, _espPreviewWindowRect, DrawEspPreviewContents, "ESP", _windowStyle);
    }

    /// <summary>A sample target drawn with the current ESP settings.</summary>
    private void DrawEspPreviewContents(int windowId)
    {
        Rect w = _espPreviewWindowRect;
        Rect box = new Rect(w.width * 0.3f, Scaled(70f), w.width * 0.4f, w.height - Scaled(130f));
        if (EspStyle == EspMode.ChamsLite)
            DrawRectGui(box, new Color(EspEnemyColor.r, EspEnemyColor.g, EspEnemyColor.b, 0.14f));
        DrawEspCornerBox2D(box, EspEnemyColor, EspBoxThickness, EspCornerLength);
        if (EspShowHpBar)
            DrawEspVerticalHealthBar(new Rect(box.xMax + 4f, box.y, 10f, box.height), 72, 100, true);
        if (EspShowArmorBar)
            DrawEspVerticalArmorBar(new Rect(box.xMax + 17f, box.y, 6f, box.height), 40, 100, false);
        if (EspShowNicknames)
            GUI.Label(new Rect(box.x - 8f, box.y - 22f, box.width + 16f, 20f), "Enemy", GetEspNickStyle(box.height, false));
        if (EspShowDistance)
            GUI.Label(new Rect(box.x, box.yMax + 2f, box.width + 24f, 16f), "24m", GetEspNickStyle(box.height, true));
        GUI.DragWindow();
    }

    private void TickEspPreviewRuntime()
    {
        if (_espPreviewWindowRectInit && !(WallhackAgentPreview && _menuOpen && DevModAccess.HasFeature("esp")))
            DestroyEspPreview();
    }

    private void DestroyEspPreview()
    {
        _espPreviewWindowRectInit = false;
    }

    // ───────────────────── Appearance ─────────────────────

    private void DrawAppearanceSection()
    {
        if (DevModAccess.HasFeature("nick_appearance"))
        {
            GUILayout.Label("Цвет ника:", _labelStyle);
            _devNickColor = DrawColorPresetRow(_devNickColor);
            GUILayout.Label("Цвет ID:", _labelStyle);
            _devIdColor = DrawColorPresetRow(_devIdColor);
        }
        DrawCheckFeature("RGB ник", "nick_rgb", () => _devNickRgb, v => _devNickRgb = v);
        DrawCheckFeature("RGB ID", "id_rgb", () => _devIdRgb, v => _devIdRgb = v);
        if (!DevModAccess.HasFeature("visual_id"))
            return;
        DrawCheckToggle("Визуальный ID", () => _devUseVisualId, v => _devUseVisualId = v);
        string next = GUILayout.TextField(_devVisualIdInput, _btnStyle, GUILayout.Height(Scaled(44f)));
        if (next != _devVisualIdInput)
        {
            _devVisualIdInput = DevModAppearance.SanitizeVisualIdText(next);
            MarkConfigDirty();
        }
    }

    private Color DrawColorPresetRow(Color current)
    {
        float size = Scaled(36f);
        GUILayout.BeginHorizontal();
        for (int i = 0; i < AppearancePresets.Length; i++)
        {
            Rect r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            DrawRectGui(r, AppearancePresets[i]);
            if (AppearancePresets[i] == current)
                DrawRectOutline(r, Color.white, 2f);
            if (GUI.Button(r, GUIContent.none, _checkLabelStyle))
            {
                current = AppearancePresets[i];
                MarkConfigDirty();
            }
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        return current;
    }

    /// <summary>Publishes nick/ID colours, RGB and visual ID once a second when they changed.</summary>
    private void TickAppearanceSync()
    {
        if (Time.unscaledTime < _nextAppearanceSyncAt)
            return;
        _nextAppearanceSyncAt = Time.unscaledTime + 1f;
        bool colors = DevModAccess.HasFeature("nick_appearance");
        Color nick = colors ? _devNickColor : Color.white;
        Color id = colors ? _devIdColor : Color.white;
        bool useVisualId = _devUseVisualId && DevModAccess.HasFeature("visual_id");
        bool nickRgb = _devNickRgb && DevModAccess.HasFeature("nick_rgb");
        bool idRgb = _devIdRgb && DevModAccess.HasFeature("id_rgb");
        // The room and actor are part of the key, so a new room gets the properties again.
        string key = $"{nick}|{id}|{useVisualId}|{_devVisualIdInput}|{nickRgb}|{idRgb}|{MultiplayerNetwork.room?.Name}|{MultiplayerNetwork.player?.ID}";
        if (key == _appearanceSyncedKey)
            return;
        _appearanceSyncedKey = key;
        int.TryParse(_devVisualIdInput, out int numericVisualId);
        DevModAppearance.SyncLocalToPhoton(nick, id, numericVisualId, useVisualId, nickRgb, idRgb, _devVisualIdInput);
    }

    // ───────────────────── Config (PlayerPrefs) ─────────────────────

    private (string key, Func<JToken> get, Action<JToken> set)[] ConfigEntries() => new (string, Func<JToken>, Action<JToken>)[]
    {
        ("tab", () => _tab, t => _tab = (int)t),
        ("chatInput", () => _chatInput, t => _chatInput = (string)t),
        ("chatStyle", () => _chatStyle, t => _chatStyle = (string)t),
        ("chatAsSystem", () => _chatAsSystem, t => _chatAsSystem = (bool)t),
        ("chatSpamInterval", () => _chatSpamInterval, t => _chatSpamInterval = Mathf.Clamp((float)t, 0.4f, 5f)),
        ("goldInput", () => _goldInput, t => _goldInput = (string)t),
        ("banReason", () => _banReason, t => _banReason = (string)t),
        ("banTempHours", () => _banTempHours, t => _banTempHours = (string)t),
        ("banTempMinutes", () => _banTempMinutes, t => _banTempMinutes = (string)t),
        ("nickColor", () => ColorUtility.ToHtmlStringRGB(_devNickColor), t => ParseConfigColor(t, ref _devNickColor)),
        ("idColor", () => ColorUtility.ToHtmlStringRGB(_devIdColor), t => ParseConfigColor(t, ref _devIdColor)),
        ("nickRgb", () => _devNickRgb, t => _devNickRgb = (bool)t),
        ("idRgb", () => _devIdRgb, t => _devIdRgb = (bool)t),
        ("useVisualId", () => _devUseVisualId, t => _devUseVisualId = (bool)t),
        ("visualId", () => _devVisualIdInput, t => _devVisualIdInput = DevModAppearance.SanitizeVisualIdText((string)t)),
        ("espStyle", () => (int)EspStyle, t => EspStyle = (EspMode)Mathf.Clamp((int)t, 0, 3)),
        ("speedMultiplier", () => SpeedMultiplier, t => SpeedMultiplier = (float)t),
        ("jumpMultiplier", () => JumpMultiplier, t => JumpMultiplier = (float)t),
        ("gravityValue", () => LowGravityValue, t => LowGravityValue = (float)t),
        ("damageMultiplier", () => DamageMultiplier, t => DamageMultiplier = (float)t),
        ("flySpeed", () => FlySpeed, t => FlySpeed = (float)t),
        ("noclipSpeed", () => NoclipSpeed, t => NoclipSpeed = (float)t),
    };

    private static void ParseConfigColor(JToken t, ref Color target)
    {
        if (ColorUtility.TryParseHtmlString("#" + (string)t, out Color c))
            target = c;
    }

    private void LoadDevModConfig()
    {
        JObject config;
        try
        {
            config = JObject.Parse(PlayerPrefs.GetString(ConfigPrefsKey, "{}"));
        }
        catch (Exception)
        {
            return;
        }
        foreach (var entry in ConfigEntries())
        {
            // A value of the wrong type is skipped and keeps its default.
            try
            {
                if (config[entry.key] != null && config[entry.key].Type != JTokenType.Null)
                    entry.set(config[entry.key]);
            }
            catch (Exception)
            {
            }
        }
        _configDirty = false;
    }

    private void SaveDevModConfig()
    {
        JObject config = new JObject();
        foreach (var entry in ConfigEntries())
            config[entry.key] = entry.get();
        PlayerPrefs.SetString(ConfigPrefsKey, config.ToString(Newtonsoft.Json.Formatting.None));
        PlayerPrefs.Save();
        _configDirty = false;
    }

    private void MarkConfigDirty()
    {
        if (!_configDirty)
            _configDirtyAt = Time.unscaledTime;
        _configDirty = true;
    }

    /// <summary>Changes are written 2 s after the first unsaved one.</summary>
    private void TickConfigAutosave()
    {
        if (_configDirty && Time.unscaledTime - _configDirtyAt >= 2f)
            SaveDevModConfig();
    }

    // ───────────────────── Mobile icon and drop button ─────────────────────

    private void EnsureMobileUi()
    {
        if (!IsMobileUiTarget())
        {
            DestroyMobileUi();
            return;
        }
        if (_mobileRoot == null)
        {
            _mobileRoot = new GameObject("DevModMobileUi");
            DontDestroyOnLoad(_mobileRoot);
            Canvas canvas = _mobileRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = BlockerCanvasSortOrder + 1;
            _mobileRoot.AddComponent<CanvasScaler>();
            _mobileRoot.AddComponent<GraphicRaycaster>();
            CreateMobileButton("DEV", new Vector2(-90f, -90f)).onClick.AddListener(ToggleMenu);
            // The drop button spams drops while held (Update reads _mobileSpamHeld like the G key).
            _mobileDropButton = CreateMobileButton("DROP", new Vector2(-90f, -200f)).gameObject;
            EventTrigger trigger = _mobileDropButton.AddComponent<EventTrigger>();
            AddMobileTrigger(trigger, EventTriggerType.PointerDown, true);
            AddMobileTrigger(trigger, EventTriggerType.PointerUp, false);
            AddMobileTrigger(trigger, EventTriggerType.PointerExit, false);
        }
        SyncMobileUiVisibility();
    }

    private void AddMobileTrigger(EventTrigger trigger, EventTriggerType type, bool held)
    {
        EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(_ => _mobileSpamHeld = held);
        trigger.triggers.Add(entry);
    }

    private Button CreateMobileButton(string label, Vector2 anchoredPosition)
    {
        GameObject go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(_mobileRoot.transform, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = new Vector2(150f, 90f);
        go.GetComponent<Image>().color = new Color(0.63f, 0.13f, 0.17f, 0.85f);
        GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
        textGo.transform.SetParent(go.transform, false);
        ApplyStretchFullScreen(textGo.GetComponent<RectTransform>());
        Text text = textGo.GetComponent<Text>();
        text.text = label;
        text.font = ResolveEspGuiFont();
        text.fontSize = 32;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = Color.white;
        return go.GetComponent<Button>();
    }

    private void SyncMobileUiVisibility()
    {
        if (_mobileRoot == null)
            return;
        bool show = DevModAccess.IsVerified && !_mobileIconHiddenThisSession && !_menuOpen;
        if (_mobileRoot.activeSelf != show)
            _mobileRoot.SetActive(show);
        if (_mobileDropButton != null)
            _mobileDropButton.SetActive(DevModAccess.HasFeature("drop") && (ForceDropAnywhere || KeepInventoryOnDrop));
        if (!show)
            _mobileSpamHeld = false;
    }

    private void DestroyMobileUi()
    {
        _mobileSpamHeld = false;
        if (_mobileRoot == null)
            return;
        Destroy(_mobileRoot);
        _mobileRoot = null;
        _mobileDropButton = null;
    }

    private void HideMobileIconForSession()
    {
        _mobileIconHiddenThisSession = true;
        SyncMobileUiVisibility();
    }

    // ───────────────────── Local effects ─────────────────────

    private void ApplySpinAntiAim(PlayerMovementController pmc)
    {
        Transform body = pmc != null && pmc.PlayerThirdPersonController != null ? pmc.PlayerThirdPersonController.transform : null;
        if (body == null)
            return;
        if (SpinAntiAimActive)
        {
            if (!_spinApplied)
                _spinBaseRotation = body.localRotation;
            _spinApplied = true;
            // Three turns a second around the body's own vertical axis.
            body.localRotation = _spinBaseRotation * Quaternion.Euler(0f, Time.time * 1080f % 360f, 0f);
        }
        else if (_spinApplied)
        {
            body.localRotation = _spinBaseRotation;
            _spinApplied = false;
        }
    }

    /// <summary>Hides the local player's body renderers on this client while invisibility is on.</summary>
    private void ApplyInvisibility(PlayerMovementController pmc)
    {
        if (!InvisibilityActive)
        {
            ClearInvisibilityOnDisable();
            return;
        }
        if (_invisibilityApplied || pmc == null || pmc.PlayerThirdPersonController == null)
            return;
        _invisibilityRenderers = pmc.PlayerThirdPersonController.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in _invisibilityRenderers)
            r.enabled = false;
        _invisibilityApplied = true;
    }

    private void ClearInvisibilityOnDisable()
    {
        if (!_invisibilityApplied)
            return;
        _invisibilityApplied = false;
        foreach (Renderer r in _invisibilityRenderers ?? Array.Empty<Renderer>())
        {
            if (r != null)
                r.enabled = true;
        }
        _invisibilityRenderers = null;
    }

    private void TickChatSpam()
    {
        if (!_chatSpamActive || !DevModAccess.HasFeature("room_chat") || Time.unscaledTime < _nextChatSpamAt)
            return;
        _nextChatSpamAt = Time.unscaledTime + _chatSpamInterval;
        DevModMenuActions.SendRoomChat(_chatInput, _chatAsSystem ? "system" : _chatStyle, _chatAsSystem);
    }

    // ───────────────────── Local model override ─────────────────────

    private void DrawLocalModelSection()
    {
        if (!DevModAccess.HasFeature("spawn"))
            return;
        EnsureLocalModelCatalog();
        GUILayout.Space(6f);
        DrawCheckToggle("Своя модель при спавне", () => LocalModelOverride, v => LocalModelOverride = v);
        if (!LocalModelOverride)
            return;
        for (int i = 0; i < _localModelCatalog.Count; i++)
        {
            var model = _localModelCatalog[i];
            string label = $"[{model.category}] {model.label}" + (model.danger > 0 ? "  (чужая команда)" : "");
            if (GUILayout.Button(label, i == _localModelSelected ? _tabActiveStyle : _btnStyle, GUILayout.Height(Scaled(40f))))
                _localModelSelected = i;
        }
    }

    /// <summary>
    /// Every model of the three team lists; danger 1 marks models of another team than the local
    /// one. Rebuilt when the GameManager or the local team changes.
    /// </summary>
    private void EnsureLocalModelCatalog()
    {
        GameManager gm = GameManager.instance;
        int key = gm == null ? 0 : gm.GetInstanceID() * 31 + (int)gm.CurrentTeam;
        if (key == _localModelCatalogBuilt)
            return;
        _localModelCatalogBuilt = key;
        _localModelCatalog.Clear();
        _localModelSelected = -1;
        if (gm == null)
            return;
        string team = gm.CurrentTeam.ToString().ToLowerInvariant();
        foreach (string category in new[] { "red", "blue", "none" })
        {
            foreach (PlayerModelPair pair in ModelsOf(gm, category) ?? Array.Empty<PlayerModelPair>())
            {
                if (pair?.gameModel != null)
                    _localModelCatalog.Add((pair.gameModel.name, category, category == team ? 0 : 1, pair.gameModel));
            }
        }
    }

    private static PlayerModelPair[] ModelsOf(GameManager gm, string category) =>
        category == "red" ? gm.RedTeamPlayerModels : category == "blue" ? gm.BlueTeamPlayerModels : gm.NoneTeamPlayerModels;

    /// <summary>
    /// The chosen model for the next spawn. The index is its place in the spawning team's list, or
    /// -1 for a model of another list (no team skin then).
    /// </summary>
    public static bool TryResolveSpawnModelOverride(string team, out GameObject model, out int modelIndex)
    {
        model = null;
        modelIndex = -1;
        DevModMenu menu = Instance;
        if (menu == null || !LocalModelOverride || !DevModAccess.HasFeature("spawn")
            || menu._localModelSelected < 0 || menu._localModelSelected >= menu._localModelCatalog.Count)
            return false;
        var entry = menu._localModelCatalog[menu._localModelSelected];
        if (entry.prefab == null)
            return false;
        model = entry.prefab;
        PlayerModelPair[] list = GameManager.instance != null && entry.category == team ? ModelsOf(GameManager.instance, team) : null;
        for (int i = 0; list != null && i < list.Length; i++)
        {
            if (list[i]?.gameModel == entry.prefab)
                modelIndex = i;
        }
        return true;
    }

    /// <summary>A newly chosen model takes effect by respawning the living local player.</summary>
    private void TickLocalModelOverride()
    {
        if (!LocalModelOverride || !DevModAccess.HasFeature("spawn"))
        {
            _localModelApplied = -1;
            return;
        }
        GameManager gm = GameManager.instance;
        if (_localModelSelected < 0 || _localModelSelected == _localModelApplied || gm == null || !gm.IsAlive)
            return;
        _localModelApplied = _localModelSelected;
        DevModMenuActions.ForceSpawnSelf();
    }

    // ───────────────────── Killfeed icon ─────────────────────

    private void SetCustomKillfeedIcon(Sprite icon, bool use)
    {
        if (use && !DevModAccess.Gate("killfeed_icon"))
            return;
        CustomKillfeedIcon = icon;
        UseCustomKillfeedIcon = use && icon != null;
        SyncKillfeedIconToPhoton();
        // Uploaded again on the next tick.
        _killfeedUploadedPlayerCount = -1;
        _nextKillfeedUploadAt = 0f;
    }

    /// <summary>Tells the room whether the local kills use a custom icon ("devKfIcon" 1/0).</summary>
    private void SyncKillfeedIconToPhoton()
    {
        if (!MultiplayerNetwork.connected || MultiplayerNetwork.player == null)
            return;
        MultiplayerNetwork.player.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
        {
            { "devKfIcon", UseCustomKillfeedIcon ? 1 : 0 }
        });
    }

    /// <summary>The icon goes to the server (and on to the room) again whenever the room's headcount changes.</summary>
    private void TickKillfeedNetworkSync()
    {
        if (!UseCustomKillfeedIcon || CustomKillfeedIcon == null || !MultiplayerNetwork.inRoom)
        {
            _killfeedUploadedPlayerCount = -1;
            return;
        }
        int count = MultiplayerNetwork.playerList?.Length ?? 0;
        if (count == _killfeedUploadedPlayerCount || Time.unscaledTime < _nextKillfeedUploadAt)
            return;
        _killfeedUploadedPlayerCount = count;
        _nextKillfeedUploadAt = Time.unscaledTime + 5f;
        SyncKillfeedIconToPhoton();
        DevModMenuActions.UploadKillfeedIconToServer(CustomKillfeedIcon);
    }

    public static void HandleDevKillfeedIcon(JObject data)
    {
        int userId = (int?)(data?["userId"] ?? data?["adminUserId"]) ?? 0;
        if (userId <= 0)
            return;
        string base64 = data["iconBase64"]?.ToString();
        Sprite sprite = string.IsNullOrEmpty(base64) ? null : DecodeKillfeedSprite(base64);
        if (sprite != null)
            KillfeedIconByUserId[userId] = sprite;
        else
            KillfeedIconByUserId.Remove(userId);
    }

    private static Sprite DecodeKillfeedSprite(string base64)
    {
        int key = base64.GetHashCode();
        if (KillfeedIconCache.TryGetValue(key, out Sprite cached) && cached != null)
            return cached;
        try
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(Convert.FromBase64String(base64)))
                return null;
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            KillfeedIconCache[key] = sprite;
            return sprite;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static void ClearKillfeedIconCache()
    {
        KillfeedIconCache.Clear();
        KillfeedIconByUserId.Clear();
    }

    /// <summary>
    /// The killer's custom icon replaces the weapon icon: the local one from the menu, a remote
    /// one when that player flags it and its image arrived from the server.
    /// </summary>
    public static Sprite ResolveKillfeedWeaponIcon(Sprite weaponIcon, int killerId)
    {
        MultiplayerPlayer killer = DevModAppearance.ResolvePlayerForFeed(killerId);
        if (killer == null)
            return weaponIcon;
        if (killer.IsLocal)
            return UseCustomKillfeedIcon && CustomKillfeedIcon != null && DevModAccess.HasFeature("killfeed_icon") ? CustomKillfeedIcon : weaponIcon;
        var props = killer.CustomProperties;
        if (props == null || !props.ContainsKey("devKfIcon") || props["devKfIcon"]?.ToString() != "1"
            || !props.ContainsKey("userId") || !int.TryParse(props["userId"]?.ToString(), out int userId))
            return weaponIcon;
        return KillfeedIconByUserId.TryGetValue(userId, out Sprite icon) && icon != null ? icon : weaponIcon;
    }

    /// <summary>PNG of the sprite's area, scaled down to fit maxSize, as base64; null when unreadable.</summary>
    public static string EncodeKillfeedSpriteToBase64Public(Sprite sprite, int maxSize)
    {
        if (sprite == null || sprite.texture == null)
            return null;
        Rect r = sprite.textureRect;
        float scale = Mathf.Min(1f, maxSize / Mathf.Max(1f, Mathf.Max(r.width, r.height)));
        int w = Mathf.Max(1, Mathf.RoundToInt(r.width * scale));
        int h = Mathf.Max(1, Mathf.RoundToInt(r.height * scale));
        Texture2D source = sprite.texture;
        Texture2D scaled = new Texture2D(w, h, TextureFormat.RGBA32, false);
        try
        {
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (r.x + (x + 0.5f) / w * r.width) / source.width;
                    float v = (r.y + (y + 0.5f) / h * r.height) / source.height;
                    scaled.SetPixel(x, y, source.GetPixelBilinear(u, v));
                }
            }
            scaled.Apply();
            return Convert.ToBase64String(scaled.EncodeToPNG());
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[DevMod] killfeed icon not readable: " + ex.Message);
            return null;
        }
        finally
        {
            Destroy(scaled);
        }
    }

    // ───────────────────── Server hand-offs ─────────────────────

    public static string FormatDevChatTextPublic(string text, string style, bool asSystem, string nick, int senderUserId)
    {
        string body = (text ?? "").Trim();
        if (style == "rainbow")
            body = DevModAppearance.ToRainbowRichText(body);
        else if (style == "gold")
            body = "<color=#FFD54A>" + body + "</color>";
        else if (style == "red")
            body = "<color=#FF4D4D>" + body + "</color>";
        if (asSystem)
            return "<color=#FFD54A>[СИСТЕМА]</color> " + body;
        MultiplayerPlayer sender = DevModAppearance.FindPlayerByUserId(senderUserId);
        string name = sender != null
            ? DevModAppearance.FormatNickRichText(sender, string.IsNullOrEmpty(sender.NickName) ? "Dev" : sender.NickName)
            : DevModAppearance.FormatChatNickPlain(string.IsNullOrEmpty(nick) ? "Dev" : nick, null);
        return "<color=#FF5A5F>[DEV]</color> " + name + ": " + body;
    }

    /// <summary>A room_chat line relayed by the game server, shown like RPC_DevBroadcastChat.</summary>
    public static void HandleDevRoomChat(JObject data)
    {
        string text = data?["text"]?.ToString();
        if (string.IsNullOrWhiteSpace(text) || InGameUI.instance == null)
            return;
        bool asSystem = (bool?)data["asSystem"] ?? false;
        string line = FormatDevChatTextPublic(text, data["style"]?.ToString(), asSystem,
            data["senderNick"]?.ToString(), (int?)data["senderUserId"] ?? 0);
        if (asSystem)
            InGameUI.instance.AddSystemChatMessage(line);
        else
            InGameUI.instance.AddDevModRoomChatMessage(line, null);
    }

    public static void HandleDevTeleport(JObject data)
    {
        if (data == null)
            return;
        DevModMenuActions.ApplyDevTeleportMode(data["mode"]?.ToString(),
            (int?)data["adminUserId"] ?? 0, (int?)data["targetUserId"] ?? 0);
    }

    /// <summary>The server's friendly-fire state per actor; the local one also settles the sync.</summary>
    public static void ApplyFriendlyFireStatusFromServer(int actorId, bool enabled)
    {
        RoomFriendlyFireByActor[actorId] = enabled;
        if (Instance != null && MultiplayerNetwork.player != null && actorId == MultiplayerNetwork.player.ID)
        {
            Instance._friendlyFireSyncKnown = true;
            Instance._friendlyFireSyncValue = enabled;
        }
    }
}
