/*
 * Runs the per-frame life of the developer menu component and exposes static queries that other
 * gameplay code reads to decide whether a dev modifier applies. Update polls access, syncs with
 * the room (admin level, friendly fire, server mod state), handles the toggle keys and drop
 * spamming, then applies player, weapon and gold modifiers only when something is on or the menu
 * is open. Server replies come back through HandleDevModResponse, which settles the pending
 * mod-state send started by TickServerModStateSync. The static toggles are shared by every
 * instance: ForceDisableAllCheats resets them when the owning Instance is destroyed, and
 * ClearRuntimeEffects undoes live effects when verification lapses.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.Services;
using TallaFen.TS.UI;
using UnityEngine;

public partial class DevModMenu : MultiplayerBehaviour {
    /// <summary>
    /// Routes a server reply by its "action" field; a null reply is ignored and a missing action
    /// becomes "unknown", which falls through to the generic rejection log.
    /// </summary>
    public static void HandleDevModResponse(JObject data) {
        if (data == null) {
            return;
        }

        string action = data["action"]?.ToString() ?? "unknown";
        // ok is true only when the field parses as boolean true, so a missing or unparsable "ok"
        // is treated as a rejection.
        bool ok = bool.TryParse(data["ok"]?.ToString(), out bool parsedOk) && parsedOk;

        // Settles the one mod-state send in flight; the pending flag is cleared on both success
        // and failure so TickServerModStateSync can send again.
        if (action == "player_mod_state") {
            if (Instance != null) {
                Instance._serverModStatePending = false;
                if (ok) {
                    // On success the sent JSON becomes the acknowledged state, and
                    // TickServerModStateSync skips resending while the local state still
                    // serializes to the same string.
                    Instance._serverModStateLastAck = Instance._serverModStatePendingPayload;
                } else {
                    // On rejection the next attempt waits 2 s of unscaled time.
                    Instance._nextServerModStateSyncAt = Time.unscaledTime + 2f;
                }

                // Cleared after use so a later reply can't acknowledge a stale payload.
                Instance._serverModStatePendingPayload = null;
            }

            if (!ok) {
                Debug.LogWarning("[DevMod] Server rejected player mod state: " + (data["error"]?.ToString() ?? "unknown"));
            }
            return;
        }

        if (action == "add_skin") {
            Instance?.HandleSkinGrantResponse(data, ok);
            // alreadyOwned only changes the wording of the log; a missing or unparsable value
            // reads as newly added.
            string outcome = ok
                ? (bool.TryParse(data["alreadyOwned"]?.ToString(), out bool already) && already ? "уже был в инвентаре" : "добавлен в инвентарь")
                : "отклонён сервером: " + (data["error"]?.ToString() ?? "unknown");
            Debug.Log($"[DevMod] Скин tpl={data["skinTemplateId"]} {outcome} игроку uid={data["targetUserId"]}");
            return;
        }

        if (action == "get_skin_inventory" || action == "remove_skin") {
            Instance?.HandleSkinInventoryResponse(data, action, ok);
            if (!ok) {
                string error = data["error"]?.ToString() ?? "unknown";
                Debug.LogWarning($"[DevMod] Server rejected inventory action '{action}': {error}");
            }
            return;
        }

        // For any other action only a rejection is logged; success needs no handling here.
        if (ok) {
            return;
        }

        string err = data["error"]?.ToString() ?? "unknown";
        Debug.LogWarning($"[DevMod] Server rejected action '{action}': {err}");
    }

    /// <summary>
    /// Each property pairs a local toggle with a key passed to CheatActive; the same keys appear in
    /// the server mod-state payload, and InfiniteGold and InfiniteMatchMoney share the key "gold".
    /// </summary>
    public static bool ShootThroughWallsActive => CheatActive(ShootThroughWalls, "wallshot");
    public static bool InfiniteGoldActive => CheatActive(InfiniteGold, "gold");
    public static bool InfiniteMatchMoneyActive => CheatActive(InfiniteMatchMoney, "gold");
    public static bool OneShotKillActive => CheatActive(OneShotKill, "oneshot");
    public static bool SuperDamageActive => CheatActive(SuperDamage, "superdmg");
    public static bool InfiniteRangeActive => CheatActive(InfiniteRange, "range");
    public static bool InstantReloadActive => CheatActive(InstantReload, "reload");
    public static bool IgnoreWoodArmorActive => CheatActive(IgnoreWoodArmor, "penetration");
    public static bool BhopActive => CheatActive(Bhop, "bhop");
    public static bool InfiniteAmmoActive => CheatActive(InfiniteAmmo, "ammo");
    public static bool InfiniteMagazinesActive => CheatActive(InfiniteMagazines, "mags");
    public static bool InfiniteGrenadesActive => CheatActive(InfiniteGrenades, "nade");
    public static bool RapidFireActive => CheatActive(RapidFire, "rapid");
    public static bool DevAutoSpawnActive => CheatActive(DevAutoSpawn, "spawn");

    public static bool AntiFlashImmunity { get; private set; }
    public static bool AntiFlashImmunityActive => CheatActive(AntiFlashImmunity, "antiflash");

    /// <summary>
    /// Decides whether a dev hazard from another player reaches the local player. Without antiflash
    /// it always does; with it, attackers at level 0 or below are blocked and only a strictly
    /// higher level gets through, e.g. attacker 3 vs local 2 is true while attacker 2 vs local 2 is
    /// false.
    /// </summary>
    public static bool CanDevHazardAffectLocal(int attackerAdminLevel) {
        if (!AntiFlashImmunityActive) {
            return true;
        }

        if (attackerAdminLevel <= 0) {
            return false;
        }

        int localAdmin = DevModAccess.AdminLevel;
        return attackerAdminLevel > localAdmin;
    }

    public static bool IsActiveDeveloperSession => DevModAccess.IsVerified && Instance != null;

    /// <summary>
    /// The menu counts as open only while an instance exists, its flag is set and access is
    /// verified, so losing verification hides it at once.
    /// </summary>
    public static bool IsMenuOpen =>
        Instance != null && Instance._menuOpen && DevModAccess.IsVerified;

    public static bool IsMenuBlockingInput => IsMenuOpen;

    public static bool UseCustomKillfeedIcon { get; private set; }
    public static Sprite CustomKillfeedIcon { get; private set; }

    /// <summary>
    /// Both drop queries need a live verified session, so the raw flags alone have no effect once
    /// Instance is gone.
    /// </summary>
    public static bool CanForceWeaponDrop => IsActiveDeveloperSession && ForceDropAnywhere;

    public static bool ShouldKeepWeaponOnDrop => IsActiveDeveloperSession && KeepInventoryOnDrop;

    /// <summary>
    /// Unverified players or a shooter without the weapon equipped get the base damage unchanged.
    /// One-shot takes priority over super damage and returns a fixed 9999; otherwise the multiplier
    /// is applied and rounded, e.g. 27 base at the default 5 gives 135.
    /// </summary>
    public static int ApplyDevDamageModifier(int baseDamage, bool localShooterEquipped) {
        if (!DevModAccess.IsVerified || !localShooterEquipped) {
            return baseDamage;
        }

        if (OneShotKillActive) {
            return 9999;
        }

        return SuperDamageActive ? Mathf.RoundToInt(baseDamage * DamageMultiplier) : baseDamage;
    }

    /// <summary>
    /// Returns a fixed 9999 only while infinite range is active and the weapon is equipped locally;
    /// otherwise the base range passes through.
    /// </summary>
    public static float GetDevWeaponRange(float baseRange, bool localEquipped) {
        return InfiniteRangeActive && localEquipped ? 9999f : baseRange;
    }

    public static bool TryLoadKillfeedFromResources(out Sprite sprite) {
        return TryLoadKillfeedFromResources("DevMod/killfeed_icon", out sprite);
    }

    /// <summary>
    /// Returns false when Resources.Load finds no sprite at the path, leaving sprite null.
    /// </summary>
    public static bool TryLoadKillfeedFromResources(string resourcePath, out Sprite sprite) {
        sprite = Resources.Load<Sprite>(resourcePath);
        return sprite != null;
    }

    /// <summary>
    /// Returns -1 for no override. The selected skin is used when its game skin belongs to the
    /// dropped weapon; otherwise it is still used when the dropped weapon is the selected drop
    /// weapon. E.g. a skin for weapon 4 while dropping weapon 4 gives that skin; dropping weapon 7
    /// with weapon 7 selected also gives it; anything else gives -1.
    /// </summary>
    public static int ResolveDropSkinForWeapon(int weaponId) {
        if (Instance == null) {
            return -1;
        }

        int skinId = Instance._selectedDropSkinTemplateId;
        if (skinId < 0) {
            return -1;
        }

        Skin gameSkin = DevModMenuActions.GetGameSkinByTemplateId(skinId);
        if (gameSkin != null && gameSkin.weapoID == weaponId) {
            return skinId;
        }

        return Instance._selectedDropWeaponId == weaponId ? skinId : -1;
    }

    public static bool TryLoadKillfeedFromExternal(string baseName, out Sprite sprite) {
        return DevModExternalAssets.TryLoadPngSprite(baseName, out sprite);
    }

    /// <summary>
    /// Reads a PNG or JPG from a DevMod folder under persistentDataPath; the name is trimmed and
    /// blank names return false.
    /// </summary>
    public static bool TryLoadKillfeedIconFromPersistent(string fileName, out Sprite sprite) {
        sprite = null;
        if (string.IsNullOrWhiteSpace(fileName)) {
            return false;
        }

        string path = Path.Combine(Application.persistentDataPath, "DevMod", fileName.Trim());
        if (!File.Exists(path)) {
            return false;
        }

        try {
            byte[] data = File.ReadAllBytes(path);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image,
            // and a failed decode destroys it before returning false.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(data)) {
                Destroy(texture);
                return false;
            }

            texture.filterMode = FilterMode.Bilinear;
            // The sprite covers the whole texture, pivots at its centre and uses 100 pixels per
            // unit. Any exception during read or decode lands in the catch and returns false.
            sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Sends a drop even where drops are normally blocked: after the "drop" gate, ForceDropAnywhere
    /// reads as on for the duration of SendDropPayload and is then restored to its previous value.
    /// A missing drop manager makes the call a no-op.
    /// </summary>
    public static void DropWeaponBypassingBlocks(
        int weaponId,
        WeaponClass weaponClass,
        int ammoLeft,
        int clips,
        int skinId) {
        if (!DevModAccess.Gate("drop")) {
            return;
        }

        bool prevForDrop = ForceDropAnywhere;
        ForceDropAnywhere = true;
        WeaponDropManager.Instance?.SendDropPayload(
            weaponId,
            weaponClass,
            ammoLeft,
            clips,
            skinId,
            null,
            null,
            null);
        ForceDropAnywhere = prevForDrop;
    }

    /// <summary>
    /// Adds at most one menu component per host; a second host's copy is removed by Awake.
    /// </summary>
    public static void EnsureOn(GameObject host) {
        if (host == null) {
            return;
        }

        if (host.GetComponent<DevModMenu>() != null) {
            return;
        }

        host.AddComponent<DevModMenu>();
    }

    public static void SyncBmAdminFreezeFromServer(bool active) {
        BmAdminFreezeActive = active;
    }

    /// <summary>
    /// Undoes visible effects (third person, invisibility, tile colours, movement, mobile UI)
    /// without resetting any toggle here; with closeMenu it also closes the menu and releases the
    /// input block.
    /// </summary>
    public static void ClearRuntimeEffects(bool closeMenu = true) {
        Instance?.OnDisableThirdPersonOnClose();
        Instance?.ClearInvisibilityOnDisable();
        StalkerTileRoundState.RefreshAllTileColors();
        Instance?.ResetMovementBaselines();
        Instance?.DestroyMobileUi();
        if (closeMenu && Instance != null) {
            Instance._menuOpen = false;
            Instance.DestroyRaycastBlocker();
            if (PlayerInputManager.instance != null) {
                PlayerInputManager.instance.DevModMenuOpen = false;
            }
        }
    }

    /// <summary>
    /// Turns every toggle off and restores the multiplier defaults: speed 2.35, jump 2.2, damage 5,
    /// gravity 6.
    /// </summary>
    public static void ForceDisableAllCheats() {
        Wallhack = false;
        WallhackAgentPreview = false;
        EspStyle = EspMode.Off;
        ResetEspDefaults();
        AimbotEnabled = false;
        InfiniteGrenades = InfiniteMagazines = InfiniteAmmo = false;
        KeepInventoryOnDrop = ForceDropAnywhere = false;
        NoRecoil = RapidFire = false;
        Bhop = LowGravity = SuperJump = SpeedBoost = GodMode = false;
        InfiniteMatchMoney = InfiniteGold = ShootThroughWalls = FriendlyFireDamage = AntiAim = false;
        DevAutoSpawn = SpinAntiAim = false;
        DevBombAnywhere = false;
        SpeedMultiplier = 2.35f;
        JumpMultiplier = 2.2f;
        DamageMultiplier = 5f;
        LowGravityValue = 6f;
        ThirdPersonView = false;
        Invisibility = false;
        // Runs after ThirdPersonView and Invisibility are cleared, so the cleanup sees them off.
        Instance?.OnDisableThirdPersonOnClose();
        Instance?.ClearInvisibilityOnDisable();
        IgnoreWoodArmor = InstantReload = InfiniteRange = SuperDamage = OneShotKill = false;
        SgShowDangerTiles = SgLaserImmunity = false;
        DevFly = DevNoclip = false;
        LocalModelOverride = AntiFlashImmunity = false;
        // Tile colours are refreshed only after SgShowDangerTiles is cleared so the danger
        // highlight disappears.
        StalkerTileRoundState.RefreshAllTileColors();
        Instance?.ResetMovementBaselines();
        UseCustomKillfeedIcon = false;
        CustomKillfeedIcon = null;
        ClearKillfeedIconCache();
        if (Instance != null) {
            Instance._menuOpen = false;
            Instance._devAutoSpawnTriggered = false;
            Instance.DestroyRaycastBlocker();
            // Pushes the cleared killfeed icon state to the room after the icon and cache are
            // reset.
            Instance.SyncKillfeedIconToPhoton();
        }
    }

    /// <summary>
    /// Keeps a single Instance; a duplicate removes only its own component, and only the surviving
    /// instance loads the config.
    /// </summary>
    private void Awake() {
        if (Instance != null && Instance != this) {
            Destroy(this);
            return;
        }

        Instance = this;
        LoadDevModConfig();
    }

    private void OnDestroy() {
        // Set first; Update checks it and stops applying effects.
        _destroying = true;
        _menuOpen = false;
        // Only the owning instance resets the shared static toggles; a non-owner tears down just
        // its own UI and effects so it leaves the owner's state alone.
        if (Instance == this) {
            ForceDisableAllCheats();
            Instance = null;
        } else {
            DestroyMobileUi();
            DestroyRaycastBlocker();
            DestroyEspPreview();
            ResetMovementBaselines();
            OnDisableThirdPersonOnClose();
            ClearInvisibilityOnDisable();
        }

        if (PlayerInputManager.instance != null) {
            PlayerInputManager.instance.DevModMenuOpen = false;
        }
    }

    /// <summary>
    /// On leaving a room, window rects are laid out again on next show and the friendly-fire state
    /// is forgotten so it is resent in the next room.
    /// </summary>
    public override void OnLeftRoom() {
        _menuOpen = false;
        _windowRectInit = false;
        _espPreviewWindowRectInit = false;
        _friendlyFireSyncKnown = false;
        RoomFriendlyFireByActor.Clear();
        SyncBmAdminFreezeFromServer(false);
        DestroyMobileUi();
        DestroyEspPreview();
        SyncMenuInputBlock();
        SyncMobileUiVisibility();
    }

    private void Update() {
        // Polling, ESP preview and autosave run before the verification check, so they keep
        // ticking even while unverified.
        DevModAccess.TickPoll();

        TickEspPreviewRuntime();
        TickConfigAutosave();

        if (!DevModAccess.IsVerified || _destroying) {
            if (_menuOpen) {
                _menuOpen = false;
            }

            // Effects are cleared only when something is active; otherwise just the mobile UI is
            // removed. The input block is still synced so a closed menu releases input.
            if (!DevModAccess.IsVerified && AnyRuntimeCheatActive()) {
                ClearRuntimeEffects(true);
            } else if (!DevModAccess.IsVerified) {
                DestroyMobileUi();
            }

            SyncMenuInputBlock();
            return;
        }

        // Once hidden this session, the mobile icon stays hidden rather than being rebuilt each
        // frame.
        if (!_mobileIconHiddenThisSession) {
            EnsureMobileUi();
        } else if (_mobileRoot != null) {
            _mobileRoot.SetActive(false);
        }

        if (MultiplayerNetwork.inRoom) {
            DevModAccess.SyncLocalAdminLevelToPhoton();
            TickAppearanceSync();
            TickFriendlyFireSync();
            TickServerModStateSync();
        } else {
            _friendlyFireSyncKnown = false;
            _serverModStateLastAck = null;
            _serverModStatePendingPayload = null;
            _serverModStatePending = false;
        }

        if (PlayerInputManager.PcKeyDown(KeyCode.F6) || PlayerInputManager.PcKeyDown(KeyCode.F10)) {
            ToggleMenu();
        }

        bool spamHeld = PlayerInputManager.PcKeyHeld(KeyCode.G) || _mobileSpamHeld;
        // Dropping needs G or the mobile button held, with KeepInventoryOnDrop or ForceDropAnywhere
        // on. The rate is at most one drop per 0.12 s, roughly 8 per second.
        if ((spamHeld && (KeepInventoryOnDrop || ForceDropAnywhere))
            && GameManager.instance != null && GameManager.instance.IsAlive && Time.unscaledTime >= _spamDropTimer) {
            _spamDropTimer = Time.unscaledTime + 0.12f;
            TrySpamDropEquipped();
        }

        SyncMenuInputBlock();
        TickKillfeedNetworkSync();
        TickChatSpam();
        TickDevAutoSpawn();

        // Apply steps are skipped when nothing is active; an open menu or the raw DevAutoSpawn
        // flag still lets them run.
        if (!AnyCheatEnabled() && !_menuOpen && !DevAutoSpawn) {
            return;
        }

        ApplyPlayerCheats();
        ApplyWeaponCheats();
        ApplyInfiniteGold();
        TickLocalModelOverride();
    }

    /// <summary>
    /// Mod state is reported only in server-authoritative TDM rooms; elsewhere all sync bookkeeping
    /// is forgotten.
    /// </summary>
    private void TickServerModStateSync() {
        if (!MultiplayerNetwork.IsServerAuthoritativeTdmRoom) {
            _serverModStateLastAck = null;
            _serverModStatePendingPayload = null;
            _serverModStatePending = false;
            return;
        }

        // Only one send is in flight at a time, and sends are spaced by the retry timer.
        if (!DevModAccess.IsVerified || Time.unscaledTime < _nextServerModStateSyncAt || _serverModStatePending) {
            return;
        }

        JObject payload = new JObject {
            ["god"] = GodModeActive,
            ["speed"] = SpeedBoostActive,
            ["jump"] = SuperJumpActive,
            ["gravity"] = LowGravityActive,
            ["bhop"] = BhopActive,
            ["fly"] = DevFlyActive,
            ["noclip"] = DevNoclipActive,
            ["ammo"] = InfiniteAmmoActive,
            ["mags"] = InfiniteMagazinesActive,
            ["nade"] = InfiniteGrenadesActive,
            ["rapid"] = RapidFireActive,
            ["wallshot"] = ShootThroughWallsActive,
            ["oneshot"] = OneShotKillActive,
            ["superdmg"] = SuperDamageActive,
            ["range"] = InfiniteRangeActive,
            ["reload"] = InstantReloadActive,
            ["penetration"] = IgnoreWoodArmorActive,
            ["speedMultiplier"] = SpeedMultiplier,
            ["jumpMultiplier"] = JumpMultiplier,
            ["gravityValue"] = LowGravityValue,
            ["damageMultiplier"] = DamageMultiplier,
            ["flySpeed"] = FlySpeed,
            ["noclipSpeed"] = NoclipSpeed
        };
        // The compact JSON doubles as the comparison key, so toggling a cheat on and back off
        // before the next send produces the acknowledged string again and nothing is sent.
        string payloadKey = payload.ToString(Newtonsoft.Json.Formatting.None);
        if (payloadKey == _serverModStateLastAck) {
            return;
        }

        // The timer is set before sending, so a failed send is retried after 2 s; a successful one
        // waits for HandleDevModResponse to clear the pending flag.
        _nextServerModStateSyncAt = Time.unscaledTime + 2f;
        if (!DevModMenuActions.SendDevPayload("player_mod_state", payload)) {
            return;
        }

        _serverModStatePending = true;
        _serverModStatePendingPayload = payloadKey;
    }

    /// <summary>
    /// Friendly fire is sent only when the wanted value differs from the last one sent or none is
    /// known yet; a failed send retries after 2 s and a successful one throttles further sends by 1
    /// s.
    /// </summary>
    private void TickFriendlyFireSync() {
        if (!DevModAccess.HasFeature("ff")) {
            return;
        }

        bool wanted = FriendlyFireActive;
        if (_friendlyFireSyncKnown && _friendlyFireSyncValue == wanted) {
            return;
        }

        if (Time.unscaledTime < _nextFriendlyFireSyncAt) {
            return;
        }

        if (!DevModMenuActions.SendFriendlyFireState(wanted)) {
            _nextFriendlyFireSyncAt = Time.unscaledTime + 2f;
            return;
        }

        _friendlyFireSyncKnown = true;
        _friendlyFireSyncValue = wanted;
        _nextFriendlyFireSyncAt = Time.unscaledTime + 1f;
    }

    private void LateUpdate() {
        if (!DevModAccess.IsVerified) {
            return;
        }

        if (_menuOpen) {
            PurgeGameplayInputWhileMenuOpen();
        }

        // Runs while either the toggle is active or _thirdPersonApplied is still set, so turning
        // the toggle off still reaches ApplyThirdPersonView.
        if (!ThirdPersonViewActive && !_thirdPersonApplied) {
            return;
        }

        if (TryGetLocalStats(out PlayerStats stats, out PlayerMovementController controller)) {
            ApplyThirdPersonView(controller);
        }
    }

    /// <summary>
    /// Called every LateUpdate while the menu is open so combat input, camera-look fingers and held
    /// mobile buttons can't build up behind it.
    /// </summary>
    private void PurgeGameplayInputWhileMenuOpen() {
        if (PlayerInputManager.instance != null) {
            PlayerInputManager.instance.DevModMenuOpen = true;
            PlayerInputManager.instance.ResetCombatInputs();
        }

        MobileHudCameraLookBlocker.ClearAllFingers();
        ControlsSceneUIBridge.Instance?.ReleaseRotateFieldCapture();
        PlayerInputManager.instance?.inputMobile?.ReleaseAllButtons();
    }

    private void SyncMenuInputBlock() {
        // Blocking needs both an open menu and verification, matching IsMenuOpen.
        bool blocked = _menuOpen && DevModAccess.IsVerified;
        Menu.Instance?.SyncDevModMenuInputBlock(blocked);
        SyncRaycastBlocker();
        if (PlayerInputManager.instance == null) {
            return;
        }

        PlayerInputManager.instance.DevModMenuOpen = blocked;
        if (blocked) {
            PlayerInputManager.instance.ResetCombatInputs();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            MobileHudCameraLookBlocker.ClearAllFingers();
            ControlsSceneUIBridge.Instance?.ReleaseRotateFieldCapture();
        }

        // Controls are refreshed only when the block state changes; availability is rechecked only
        // when unblocking.
        if (blocked != _lastMenuInputBlockState) {
            _lastMenuInputBlockState = blocked;
            ControlsSceneUIBridge.Instance?.RefreshControlsInputBlock();
            if (!blocked) {
                ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
            }
        }
    }

    /// <summary>
    /// Gated by "menu". Opening resets animation, scroll and content height; on mobile the panel
    /// takes 94% of width capped at 1240 and 92% of height capped at 900, e.g. 1280x720 gives
    /// 1203.2x662.4. Closing saves the config.
    /// </summary>
    public void ToggleMenu() {
        if (!DevModAccess.Gate("menu")) {
            return;
        }

        bool wasOpen = _menuOpen;
        _menuOpen = !_menuOpen;
        if (!wasOpen && _menuOpen) {
            _menuOpenAnimationStartedAt = Time.unscaledTime;
            _tabTransitionStartedAt = -1f;
            _scroll = Vector2.zero;
            _menuContentHeight = 0f;
            _menuContentHeightLastGood = 0f;
            _menuScrollDrag = default;
            if (IsMobileUiTarget()) {
                float panelW = Mathf.Min(Screen.width * 0.94f, 1240f);
                float panelH = Mathf.Min(Screen.height * 0.92f, 900f);
                InitMenuWindowRect(panelW, panelH);
            }
        }

        if (wasOpen && !_menuOpen) {
            SaveDevModConfig();
        }

        SyncMenuInputBlock();
        SyncMobileUiVisibility();
    }

    private static bool AnyCheatEnabled() {
        return AnyRuntimeCheatActive();
    }

    /// <summary>
    /// ForceDropAnywhere, KeepInventoryOnDrop and LocalModelOverride are read as raw flags, not
    /// through CheatActive.
    /// </summary>
    private static bool AnyRuntimeCheatActive() {
        return WallhackActive || EspActive || AimbotActive || InfiniteAmmoActive || InfiniteMagazinesActive
               || InfiniteGrenadesActive || RapidFireActive || NoRecoilActive || ForceDropAnywhere
               || KeepInventoryOnDrop || GodModeActive || SpeedBoostActive || SuperJumpActive
               || LowGravityActive || BhopActive || AntiAimActive || SpinAntiAimActive || FriendlyFireActive
               || ShootThroughWallsActive || InfiniteGoldActive || InfiniteMatchMoneyActive
               || OneShotKillActive || SuperDamageActive || InfiniteRangeActive || InstantReloadActive
               || IgnoreWoodArmorActive || DevAutoSpawnActive || ThirdPersonViewActive || InvisibilityActive
               || DevFlyActive || DevNoclipActive || LocalModelOverride;
    }

    private void ApplyInfiniteGold() {
        if (!InfiniteGoldActive) {
            return;
        }

        Inventory inv = Inventory.GetActive();
        // Tops money up to 999999 only when below it, so no sync is sent each frame once the value
        // is reached.
        if (inv != null && inv.money < 999999) {
            inv.SyncMoneyFromServer(999999);
        }
    }

    /// <summary>
    /// Baselines are captured once and only while no movement modifier is on, so the stored values
    /// are unmodified ones; otherwise capture waits for a later frame.
    /// </summary>
    private void CaptureBaselines(PlayerMovementController pmc) {
        if (pmc == null || _baselinesCaptured) {
            return;
        }

        if (SpeedBoost || SuperJump || LowGravity || DevFreeMoveActive) {
            return;
        }

        _baseWalkSpeed = pmc.walkSpeed;
        _baseJumpSpeed = pmc.jumpSpeed;
        _baseGravity = pmc.gravity;
        _baselinesCaptured = true;
    }

    private void ApplyPlayerCheats() {
        if (!TryGetLocalStats(out PlayerStats stats, out PlayerMovementController pmc)) {
            return;
        }

        CaptureBaselines(pmc);

        // God mode each frame raises health and armour to at least 100 but never lowers values
        // above it.
        if (GodModeActive) {
            stats.DevModForceAlive();
            if (stats.PlayerHealth < 100) {
                stats.PlayerHealth = 100;
            }

            if (stats.PlayerArmor < 100) {
                stats.PlayerArmor = 100;
            }

            stats.isAlive = true;
        }

        ApplySpinAntiAim(pmc);
        ApplyInvisibility(pmc);

        if (pmc != null && _baselinesCaptured) {
            // Scaled from the baseline, not from the current value, so the boost doesn't compound:
            // a base walk speed of 5 at 2.35 gives 11.75 every frame.
            pmc.walkSpeed = SpeedBoostActive ? _baseWalkSpeed * SpeedMultiplier : _baseWalkSpeed;
            pmc.jumpSpeed = SuperJumpActive ? _baseJumpSpeed * JumpMultiplier : _baseJumpSpeed;
            // Free movement forces gravity 0, otherwise low gravity uses LowGravityValue,
            // otherwise the baseline is restored.
            pmc.gravity = DevFreeMoveActive || LowGravityActive ? DevFreeMoveActive ? 0f : LowGravityValue : _baseGravity;
            if (pmc.controller != null) {
                pmc.controller.detectCollisions = !DevNoclipActive;
            }
        }
    }

    /// <summary>
    /// The captured flag is cleared first so the next ApplyPlayerCheats records fresh baselines;
    /// only positive values are restored, since -1 marks none stored.
    /// </summary>
    private void ResetMovementBaselines() {
        _baselinesCaptured = false;
        if (!TryGetLocalStats(out PlayerStats _, out PlayerMovementController pmc) || pmc == null) {
            return;
        }

        if (_baseWalkSpeed > 0f) {
            pmc.walkSpeed = _baseWalkSpeed;
        }

        if (_baseJumpSpeed > 0f) {
            pmc.jumpSpeed = _baseJumpSpeed;
        }

        if (_baseGravity > 0f) {
            pmc.gravity = _baseGravity;
        }

        if (pmc.controller != null) {
            pmc.controller.detectCollisions = true;
        }

        _baseWalkSpeed = _baseJumpSpeed = _baseGravity = -1f;
    }

    /// <summary>
    /// Visits every inventory slot, skipping empty entries and objects without a PlayerWeapon, and
    /// passes whether each is equipped.
    /// </summary>
    private void ApplyWeaponCheats() {
        PlayerWeaponManager pwm = PlayerWeaponManager.instance;
        if (pwm == null) {
            return;
        }

        for (int i = 0; i < pwm.PlayerInventory.Count; i++) {
            GameObject entry = pwm.PlayerInventory[i];
            if (entry == null) {
                continue;
            }

            PlayerWeapon pw = entry.GetComponent<PlayerWeapon>();
            if (pw == null) {
                continue;
            }

            ApplyWeaponMod(pw, pw.isCurrentlyEquipped);
        }
    }

    private static void ApplyWeaponMod(PlayerWeapon pw, bool equipped) {
        if (pw == null || !DevModAccess.IsVerified) {
            return;
        }

        bool grenade = GrenadeUtil.IsGrenadeWeapon(pw);

        // Grenades get at least 1 round and 99 clips, then return, so the ammo, magazine, recoil
        // and fire-rate changes never touch them.
        if (InfiniteGrenadesActive && grenade) {
            pw.Ammoleft = Mathf.Max(pw.Ammoleft, 1);
            pw.Clips = Mathf.Max(pw.Clips, 99);
        }

        if (grenade) {
            return;
        }

        // Refills to clip size each frame; weapons with a clip size of 0 are skipped.
        if (InfiniteAmmoActive && pw.ClipSize > 0) {
            pw.Ammoleft = pw.ClipSize;
        }

        if (InfiniteMagazinesActive) {
            pw.Clips = Mathf.Max(pw.Clips, 99);
        }

        // Recoil and fire rate change only on the equipped weapon.
        if (!equipped) {
            return;
        }

        if (NoRecoilActive) {
            pw.RecoilModifier = 0f;
            pw.RecoilRotation = Vector3.zero;
            pw.RecoilKickback = Vector3.zero;
        } else {
            pw.RecoilModifier = 1f;
        }

        if (RapidFireActive) {
            // 0.028 s between shots is about 35 shots per second; FireRateField is set only when
            // it is not null.
            pw.FirstModeFireRate = 0.028f;
            pw.SecondModeFireRate = 0.028f;
            FireRateField?.SetValue(pw, 0.028f);
        }
    }

    /// <summary>
    /// KeepInventoryOnDrop is forced on for the call and restored on every exit path. A
    /// list-selected weapon is preferred when its id is within AllGameWeapons; otherwise the
    /// current weapon drops with its own ammo and clips.
    /// </summary>
    private static void TrySpamDropEquipped() {
        if (!DevModAccess.IsVerified) {
            return;
        }

        bool prevKeepInv = KeepInventoryOnDrop;
        KeepInventoryOnDrop = true;

        if (Instance != null && Instance._spamDropFromList && Instance._selectedDropWeaponId >= 0) {
            GameManager gm = GameManager.instance;
            if (gm?.AllGameWeapons != null && Instance._selectedDropWeaponId < gm.AllGameWeapons.Length) {
                Weapon weapon = gm.AllGameWeapons[Instance._selectedDropWeaponId];
                if (weapon != null) {
                    DevModMenuActions.DropWeaponFromList(
                        Instance._selectedDropWeaponId,
                        weapon.WeaponType,
                        Instance._selectedDropSkinTemplateId);
                    KeepInventoryOnDrop = prevKeepInv;
                    return;
                }
            }
        }

        PlayerWeaponManager pwm = PlayerWeaponManager.instance;
        if (pwm?.CurrentWeapon == null) {
            KeepInventoryOnDrop = prevKeepInv;
            return;
        }

        PlayerWeapon pw = pwm.CurrentWeapon.GetComponent<PlayerWeapon>();
        if (pw == null) {
            KeepInventoryOnDrop = prevKeepInv;
            return;
        }

        // The selected drop skin wins; when it doesn't apply, the weapon's current skin is mapped
        // to a template id.
        int dropSkin = ResolveDropSkinForWeapon(pw.WeaponID);
        if (dropSkin < 0) {
            dropSkin = DevModMenuActions.ResolveSkinTemplateId(pw.CurrentWeaponSkinID);
        }

        DropWeaponBypassingBlocks(
            pw.WeaponID,
            pw.WeaponType1,
            pw.Ammoleft,
            pw.Clips,
            dropSkin);

        KeepInventoryOnDrop = prevKeepInv;
    }
}
