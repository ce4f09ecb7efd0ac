/*
 * Manages weapons lying in the world. Drop and pickup requests are built as JSON payloads and sent
 * through GameManager. When the server echoes drops, pickups, snapshots and pose updates back,
 * this spawns, moves or destroys physics pickup objects, kept in a dictionary keyed by drop id.
 * Local input reaches TryPickupDrop from Update (nearest drop, key or mobile button) and from
 * walk-over trigger contacts, while death, team change, leaving and bot logic feed the drop
 * builders. Self-drop timers and a suppression counter, shared by all these paths, decide whether
 * a drop can be seen or picked up.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Must sit on a scene object so that Update, coroutines and Destroy can run; the static helpers
/// reach the live copy through Instance and do nothing when it is absent.
/// </summary>
public class WeaponDropManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only by the object that owns it. Static callers use
    /// Instance?. so that a missing manager makes their calls no-ops.
    /// </summary>
    public static WeaponDropManager Instance { get; private set; }

    /// <summary>
    /// World-unit radius for the key and mobile-button search in Update. It is compared as a
    /// squared distance against either the drop's centre or the closest point of its root
    /// BoxCollider.
    /// </summary>
    [SerializeField] private float manualPickupRadius = 3.25f;
    [SerializeField] private KeyCode pickupKey = KeyCode.E;

    /// <summary>
    /// Becomes the radius of each drop's trigger sphere at spawn. A server config can raise or
    /// lower it (never below 0.05), but only drops spawned after that change use the new value.
    /// </summary>
    [Tooltip("Радиус автоподбора (наступить на оружие). E — manualPickupRadius.")]
    [SerializeField] private float walkOverPickupRadius = 0.48f;
    /// <summary>
    /// Minimum gap between two walk-over pickup requests. It keeps the trigger, which fires on many
    /// physics steps, from sending a request every step.
    /// </summary>
    [SerializeField] private float walkOverPickupCooldownSec = 0.35f;
    /// <summary>
    /// Used twice: as the global block after this client sends a drop, and as the per-id block
    /// after the server echoes it. A server config can replace it, clamped to zero or more.
    /// </summary>
    [Tooltip("После своего дропа нельзя подобрать это же оружие (сек).")]
    [SerializeField] private float dropperAutoPickupBlockSec = 2.5f;

    /// <summary>
    /// Every drop currently spawned in the world, keyed by the server's drop id. Values can become
    /// null if an object is destroyed elsewhere, which is why every loop checks for null.
    /// </summary>
    private readonly Dictionary<string, DroppedWeaponPickup> _activeDrops = new Dictionary<string, DroppedWeaponPickup>();
    /// <summary>
    /// Drop ids this client threw. Each is removed by its own coroutine once the block time has
    /// passed.
    /// </summary>
    private readonly HashSet<string> _selfDropBlockIds = new HashSet<string>();
    /// <summary>
    /// A counter rather than a bool, so nested suppress calls need the same number of unsuppress
    /// calls. ClearAllDrops resets it to zero.
    /// </summary>
    private int _dropsPresentationSuppressed;
    private string _lastWalkPickupDropId = "";
    /// <summary>
    /// Shared by the walk-over path and BlockSelfPickupForSeconds, so a self-drop also holds back
    /// walk-over pickups.
    /// </summary>
    private float _walkOverPickupCooldownUntil;
    /// <summary>
    /// Time until which no drop at all can be picked up. It covers the gap between sending a drop
    /// and the server echoing its id.
    /// </summary>
    private float _selfDropGlobalBlockUntil;
    /// <summary>
    /// Recomputed every frame in Update and read by the mobile button handler and the icon and
    /// availability queries.
    /// </summary>
    private string _nearestPickupDropId;

    void Awake()
    {
        // A duplicate destroys its whole GameObject, not just this component, so only one manager
        // keeps running.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void OnDestroy()
    {
        // The check stops a destroyed duplicate from clearing the reference to the live manager.
        if (Instance == this)
            Instance = null;
    }

    void Update()
    {
        // Skips the frame on a duplicate that is still waiting for its deferred Destroy.
        if (Instance != this) return;

        // While drops are hidden, the target is cleared so that neither the key nor the mobile
        // button can aim at an invisible drop.
        if (_dropsPresentationSuppressed > 0)
        {
            _nearestPickupDropId = null;
            UpdateMobilePickupButton(false, null);
            return;
        }

        PlayerMovementController pmc = GetLocalMovement();
        if (pmc == null || !CanInteractWithDrops())
        {
            _nearestPickupDropId = null;
            UpdateMobilePickupButton(false, null);
            return;
        }

        // FindNearestDropId already leaves out drops that are blocked or that this team cannot
        // take, so a non-null result is a real candidate.
        _nearestPickupDropId = FindNearestDropId(pmc.transform.position, manualPickupRadius);
        bool mobileVisible = !string.IsNullOrEmpty(_nearestPickupDropId);
        UpdateMobilePickupButton(mobileVisible, _nearestPickupDropId);

        // The mobile button has already been updated above, so frozen controls still show it; only
        // the keyboard pickup is held back here.
        if (PlayerInputManager.instance == null || PlayerInputManager.instance.FreezePlayerControls)
            return;

        // Needs both a key press this frame and a target; the target is then looked up again and
        // rechecked against the self-drop blocks before the request is sent.
        bool pcPickup = PlayerInputManager.PcKeyDown(pickupKey) && mobileVisible;
        if (pcPickup && _activeDrops.TryGetValue(_nearestPickupDropId, out DroppedWeaponPickup dp) && CanPickupDropNow(dp))
            TryPickupDrop(_nearestPickupDropId, manual: true);
    }

    /// <summary>Касание/вход в триггер подбора (автоматический подбор на бегу).</summary>
    public void TryWalkOverPickup(DroppedWeaponPickup pickup, Collider other)
    {
        // Called from a drop's trigger contact. Cheap state checks run first, then the collider's
        // owner is resolved, then inventory rules are applied. Any failing gate returns without
        // sending anything.
        if (pickup == null || other == null || !CanInteractWithDrops()) return;
        if (!CanPickupDropNow(pickup)) return;
        if (Time.time < _walkOverPickupCooldownUntil) return;

        // The touching collider may belong to a child of the player, so the search walks up the
        // parents. Bots and remote players are rejected by the NetworkView ownership test in
        // IsLocalPlayer.
        PlayerMovementController pmc = other.GetComponentInParent<PlayerMovementController>();
        if (pmc == null || !IsLocalPlayer(pmc)) return;
        if (!CanLocalPickup(pickup.WeaponClass, pickup.WeaponId)) return;

        PlayerWeaponManager wm = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
        if (wm == null) return;
        // Walk-over never replaces a weapon. If the inventory already holds the same id, the same
        // class, another primary-slot weapon or the same grenade kind, the contact is ignored and
        // only the manual path can swap.
        if (!CanAcceptPickup(wm, pickup.WeaponClass, pickup.WeaponId)) return;

        if (_lastWalkPickupDropId == pickup.DropId && Time.time < _walkOverPickupCooldownUntil)
            return;

        // Example: a request at Time.time 10.0 with a cooldown of 0.35 makes the early return
        // above reject every contact until 10.35.
        _lastWalkPickupDropId = pickup.DropId;
        _walkOverPickupCooldownUntil = Time.time + walkOverPickupCooldownSec;
        TryPickupDrop(pickup.DropId, manual: false);
    }

    /// <summary>
    /// Handler for the mobile button. It uses the target found in the last Update, and
    /// TryPickupDrop checks it again before sending.
    /// </summary>
    public void TryPickupNearestMobile()
    {
        if (!string.IsNullOrEmpty(_nearestPickupDropId))
            TryPickupDrop(_nearestPickupDropId, manual: true);
    }

    /// <summary>
    /// Lets the UI know whether the current target can be taken. It repeats TryPickupDrop's mode,
    /// block and team gates but not its inventory-replacement check.
    /// </summary>
    public bool IsNearestPickupAvailable()
    {
        if (string.IsNullOrEmpty(_nearestPickupDropId)) return false;
        if (!_activeDrops.TryGetValue(_nearestPickupDropId, out DroppedWeaponPickup pickup) || pickup == null) return false;
        return CanInteractWithDrops() && CanPickupDropNow(pickup) && CanLocalPickup(pickup.WeaponClass, pickup.WeaponId);
    }

    /// <summary>
    /// Looks up the target's weapon in GameManager's weapon table by id and returns its white icon.
    /// It returns false when there is no target, the id is out of range, or the weapon or icon is
    /// missing.
    /// </summary>
    public bool TryGetNearestPickupIcon(out Sprite icon)
    {
        icon = null;
        if (string.IsNullOrEmpty(_nearestPickupDropId)) return false;
        if (!_activeDrops.TryGetValue(_nearestPickupDropId, out DroppedWeaponPickup pickup) || pickup == null) return false;
        if (GameManager.instance?.AllGameWeapons == null) return false;
        if (pickup.WeaponId < 0 || pickup.WeaponId >= GameManager.instance.AllGameWeapons.Length) return false;

        Weapon w = GameManager.instance.AllGameWeapons[pickup.WeaponId];
        if (w == null) return false;
        icon = w.GetIconWhite();
        return icon != null;
    }

    /// <summary>Мастер: отправляет серверу дроп оружия бота.</summary>
    public void MasterDropBotWeapon(ClientBotController bot, PlayerWeapon pw)
    {
        // Runs only on the master client in bomb mode, for a weapon class that CanDropWeaponType
        // allows, so bombs and Special weapons never go through here.
        if (!MultiplayerNetwork.isMasterClient || bot == null || pw == null || GameManager.instance == null)
            return;
        if (!GameManager.instance.IsBombGameModeActive()) return;
        if (!CanDropWeaponType(pw.WeaponType1)) return;

        // Places the drop 0.65 units in front of the bot and 0.35 up. Unlike SendDropPayload, this
        // payload carries no dropId, no initialVelocity and no inventory flag, and the bot's
        // inventory is not touched here.
        Vector3 pos = bot.transform.position + bot.transform.forward * 0.65f + Vector3.up * 0.35f;
        Vector3 rot = bot.transform.eulerAngles;
        JObject payload = new JObject
        {
            ["type"] = "gn_weapon_drop",
            ["weaponId"] = pw.WeaponID,
            ["weaponClass"] = pw.WeaponType1.ToString(),
            ["ammoLeft"] = pw.Ammoleft,
            ["clips"] = pw.Clips,
            ["skinId"] = pw.CurrentWeaponSkinID,
            ["worldPos"] = new JObject { ["x"] = pos.x, ["y"] = pos.y, ["z"] = pos.z },
            ["worldRot"] = new JObject { ["x"] = rot.x, ["y"] = rot.y, ["z"] = rot.z }
        };
        GameManager.instance.SendGameServerPayload(payload);
    }

    /// <summary>
    /// A public pass-through so other UI code can force the button state; Update overwrites it on
    /// the next frame.
    /// </summary>
    public void SetMobilePickupVisible(bool visible, string dropId)
    {
        UpdateMobilePickupButton(visible, dropId);
    }

    private void UpdateMobilePickupButton(bool visible, string dropId)
    {
        InGameUI ui = InGameUI.instance;
        if (ui == null) return;

        // The mobile layout is used on a mobile platform or when the input manager's test flag is
        // set. Otherwise the button and its icon are always hidden, whatever value visible has.
        bool mobileLayout = Application.isMobilePlatform
                            || (PlayerInputManager.instance != null && PlayerInputManager.instance.testMobileUI);
        if (!mobileLayout)
        {
            SetMobileButtonState(ui.WeaponPickupButton, false);
            if (ui.WeaponPickupIcon != null) ui.WeaponPickupIcon.enabled = false;
            return;
        }

        SetMobileButtonState(ui.WeaponPickupButton, visible);
        if (ui.WeaponPickupIcon != null)
        {
            // The icon is shown only when the drop id resolves to a weapon that has a WeaponIcon.
            // If the id is not in the dictionary, the icon is left as it was.
            if (!visible)
            {
                ui.WeaponPickupIcon.enabled = false;
            }
            else if (_activeDrops.TryGetValue(dropId, out DroppedWeaponPickup pickup) && pickup != null
                     && GameManager.instance != null && GameManager.instance.AllGameWeapons != null
                     && pickup.WeaponId >= 0 && pickup.WeaponId < GameManager.instance.AllGameWeapons.Length)
            {
                Weapon w = GameManager.instance.AllGameWeapons[pickup.WeaponId];
                if (w != null && w.WeaponIcon != null)
                {
                    ui.WeaponPickupIcon.sprite = w.WeaponIcon;
                    ui.WeaponPickupIcon.enabled = true;
                }
                else
                    ui.WeaponPickupIcon.enabled = false;
            }
        }
    }

    /// <summary>
    /// A CanvasGroup is added when the button lacks one. Alpha, raycast blocking, interactivity and
    /// the active state are all set together, so a hidden button neither draws nor takes taps.
    /// </summary>
    private static void SetMobileButtonState(Button button, bool visible)
    {
        if (button == null) return;
        CanvasGroup group = button.GetComponent<CanvasGroup>();
        if (group == null) group = button.gameObject.AddComponent<CanvasGroup>();
        group.alpha = visible ? 1f : 0f;
        group.blocksRaycasts = visible;
        group.interactable = visible;
        button.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Decides from the game mode and the bomb phase whether drops may exist. A dev override always
    /// allows them and TDM never does. When BombManager exists, the lobby and the listed phases
    /// allow drops. Without BombManager, only DM and GG do.
    /// </summary>
    private static bool IsDropPhaseAllowed()
    {
        if (DevModMenu.CanForceWeaponDrop) return true;
        if (GameManager.instance == null) return false;
        string gameTypeName = GameManager.instance.CurrentGameType != null
            ? GameManager.instance.CurrentGameType.GameTypeLoadName
            : "";
        if (gameTypeName == "TDM") return false;

        if (BombManager.Instance != null)
        {
            BombManager bm = BombManager.Instance;
            if (bm.IsBombLobbyPhase()) return true;
            string phase = bm.ServerPhase ?? "";
            // An empty phase means no phase has been received yet. It counts as allowed during
            // warmup or when the player is alone in the room.
            if (string.IsNullOrEmpty(phase) && (GameManager.instance.IsWarmup || BmMapZoneRegistry.IsSoloInBombRoom()))
                return true;
            // Compared case-insensitively, so "Freeze" also matches. Any phase string not listed
            // returns false.
            return string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "warmup", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "active", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "round_end", System.StringComparison.OrdinalIgnoreCase);
        }

        // Reached only when no BombManager exists, so bomb names cannot match here.
        return gameTypeName == "DM" || gameTypeName == "GG";
    }

    /// <summary>Включить/выключить кнопку подбора для типа режима.</summary>
    public static void SetDropUiForGameType(string gameTypeLoadName)
    {
        // Independent of IsDropPhaseAllowed. The three bomb load names plus DM and GG enable the
        // button object, and every other name deactivates it.
        bool enable = gameTypeLoadName == "BM"
                      || gameTypeLoadName == "BMNO"
                      || gameTypeLoadName == "BombMode"
                      || gameTypeLoadName == "DM"
                      || gameTypeLoadName == "GG";
        InGameUI ui = InGameUI.instance;
        if (ui == null || ui.WeaponPickupButton == null) return;
        ui.WeaponPickupButton.gameObject.SetActive(enable);
        // Enabling only reactivates the object. Alpha and interactivity stay as
        // SetMobileButtonState last left them until Update sets them on the next frame.
        if (!enable)
            SetMobileButtonState(ui.WeaponPickupButton, false);
    }

    /// <summary>
    /// The order matters. The mode check at the top denies drops even under the dev override; the
    /// dev override still needs a living player; otherwise the phase rule decides.
    /// </summary>
    public static bool CanInteractWithDrops()
    {
        if (GameManager.instance != null && GameManager.instance.IsNew2027GameMode())
            return false;

        if (DevModMenu.CanForceWeaponDrop && GameManager.instance != null && GameManager.instance.IsAlive)
            return true;
        if (GameManager.instance == null || !GameManager.instance.IsAlive) return false;
        return IsDropPhaseAllowed();
    }

    /// <summary>
    /// Entry point for dropping a weapon the player has equipped, unless it is reloading. Grenades
    /// skip CanDropWeaponType. Bombs are passed to DropBombFromLocalPlayer, which also requires the
    /// red team.
    /// </summary>
    public static void RequestDropFromWeapon(PlayerWeapon weapon)
    {
        if (weapon == null || !weapon.isCurrentlyEquipped) return;
        if (!CanInteractWithDrops()) return;
        if (weapon.isReloading) return;

        if (GrenadeUtil.IsGrenadeWeapon(weapon))
        {
            // The skin id is mapped to its template id before sending, so the server receives a
            // template id rather than the raw skin id.
            int grenadeSkinId = DevModMenuActions.ResolveSkinTemplateId(weapon.CurrentWeaponSkinID);
            Instance?.SendDropPayload(weapon.WeaponID, weapon.WeaponType1, weapon.Ammoleft, weapon.Clips, grenadeSkinId);
            return;
        }
        if (weapon.IsBombWeaponForPlantMode() || weapon.WeaponType1 == WeaponClass.Bomb)
        {
            Instance?.DropBombFromLocalPlayer(weapon);
            return;
        }

        if (!CanDropWeaponType(weapon.WeaponType1)) return;

        int skinId = DevModMenuActions.ResolveSkinTemplateId(weapon.CurrentWeaponSkinID);
        Instance?.SendDropPayload(weapon.WeaponID, weapon.WeaponType1, weapon.Ammoleft, weapon.Clips, skinId);
    }

    /// <summary>
    /// The mobile drop button tries the equipped weapon first and never drops melee this way, even
    /// where CanDropWeaponType would allow it. Next it handles a red-team bomb carrier, and finally
    /// the case where nothing is equipped.
    /// </summary>
    public static void RequestDropCurrentEquippedMobile()
    {
        if (!CanInteractWithDrops()) return;
        PlayerWeaponManager wm = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
        PlayerMovementController pmc = GetLocalMovement();
        if (wm?.CurrentWeapon != null)
        {
            PlayerWeapon pw = wm.CurrentWeapon.GetComponent<PlayerWeapon>();
            if (pw != null)
            {
                if (pw.IsBombWeaponForPlantMode() || pw.WeaponType1 == WeaponClass.Bomb)
                {
                    RequestDropFromWeapon(pw);
                    return;
                }
                if (pw.WeaponType1 != WeaponClass.Melee && CanDropWeaponType(pw.WeaponType1))
                {
                    RequestDropFromWeapon(pw);
                    return;
                }
            }
        }

        // hasBomb can be true while no bomb weapon is in the inventory. DropBombFromLocalPlayer
        // then sends a bomb payload built from BombWeaponID with ammo 1 and skin -1.
        if (pmc != null && pmc.hasBomb && MultiplayerNetwork.player != null
            && MultiplayerNetwork.player.GetTeam() == MultiplayerTeams.Team.red)
        {
            Instance?.DropBombFromLocalPlayer(null);
            return;
        }

        // If a weapon is equipped but was not droppable above, nothing is dropped. With nothing
        // equipped, a bomb drop is tried, which the team check inside still filters.
        if (wm == null || wm.CurrentWeapon == null)
            Instance?.DropBombFromLocalPlayer(null);
    }

    /// <summary>
    /// A non-null pmcOverride marks the carrier path: the team check is skipped and the weapon
    /// manager is read from that player's object. The bomb source falls through the equipped bomb,
    /// then any Bomb-class weapon in the inventory, then the hasBomb flag with the configured
    /// BombWeaponID.
    /// </summary>
    private void DropBombFromLocalPlayer(PlayerWeapon equippedBomb, PlayerMovementController pmcOverride = null)
    {
        PlayerMovementController pmc = pmcOverride ?? GetLocalMovement();
        if (GameManager.instance == null || pmc == null) return;
        if (pmcOverride == null && MultiplayerNetwork.player != null && MultiplayerNetwork.player.GetTeam() != MultiplayerTeams.Team.red)
            return;

        int bombId = GameManager.instance.BombWeaponID;
        PlayerWeaponManager wm = pmcOverride != null
            ? pmc.GetComponent<PlayerWeaponManager>()
            : PlayerWeaponManager.ResolveLocalHumanWeaponManager();
        if (wm == null && pmc != null)
            wm = pmc.GetComponent<PlayerWeaponManager>();

        PlayerWeapon pw = equippedBomb;
        if (pw == null && wm != null)
            pw = wm.GetWeaponComponentOfClass(WeaponClass.Bomb);

        if (pw != null)
            SendDropPayload(pw.WeaponID, pw.WeaponType1, pw.Ammoleft, pw.Clips, pw.CurrentWeaponSkinID, pmc);
        else if (pmc.hasBomb && bombId >= 0)
            SendDropPayload(bombId, WeaponClass.Bomb, 1, 0, -1, pmc);
    }

    /// <summary>
    /// Both timers get the same end time. Example: a drop at Time.time 20 with 2.5 seconds blocks
    /// pickups and walk-over contacts until 22.5.
    /// </summary>
    private void BlockSelfPickupForSeconds(float sec)
    {
        _selfDropGlobalBlockUntil = Time.time + sec;
        _walkOverPickupCooldownUntil = Time.time + sec;
    }

    /// <summary>
    /// The dev override skips both blocks. The global time block covers the window before the
    /// server echoes the new drop id, and the per-id set covers the echoed drop itself.
    /// </summary>
    private bool CanPickupDropNow(DroppedWeaponPickup pickup)
    {
        if (pickup == null) return false;
        if (DevModMenu.CanForceWeaponDrop) return true;
        if (Time.time < _selfDropGlobalBlockUntil) return false;
        if (_selfDropBlockIds.Contains(pickup.DropId)) return false;
        return true;
    }

    /// <summary>Отправляет серверу выброс оружия; при успехе снимает его из инвентаря (бомбу — помечает выброшенной).</summary>
    public bool SendDropPayload(int weaponId, WeaponClass weaponClass, int ammoLeft, int clips, int skinId,
        PlayerMovementController pmcOverride = null, string botUserId = null, Vector3? worldPositionOverride = null)
    {
        // pmcOverride lets bots and carriers drop from their own object; without it the local
        // player is used, and the method fails when none is found.
        PlayerMovementController pmc = pmcOverride ?? GetLocalMovement();
        if (pmc == null || GameManager.instance == null) return false;

        skinId = DevModMenuActions.ResolveSkinTemplateId(skinId);

        // Only human drops (no botUserId) block self-pickup. The block is set before sending, so
        // it applies even if the send then fails.
        if (string.IsNullOrEmpty(botUserId) && !DevModMenu.CanForceWeaponDrop)
            BlockSelfPickupForSeconds(dropperAutoPickupBlockSec);

        // Team-change drops pass their own ring position; every other caller gets the flattened
        // point in front of the player.
        Vector3 pos = worldPositionOverride ?? ComputeGameplayDropWorldPosition(pmc);
        Vector3 rot = pmc.transform.eulerAngles;

        // Looking straight up or down leaves almost no flat forward vector, so world forward is
        // used instead. Example: running at 6 units/s is clamped to 4 and scaled by 0.7 to 2.8,
        // giving a forward speed of 4.0 with 0.1 upward.
        Vector3 throwForward = Vector3.ProjectOnPlane(pmc.transform.forward, Vector3.up).normalized;
        if (throwForward.sqrMagnitude < 0.01f)
            throwForward = Vector3.forward;
        Vector3 initialVelocity = throwForward * 1.2f + Vector3.up * 0.1f
                                  + Vector3.ClampMagnitude(pmc.GetHorizontalVelocity(), 4f) * 0.7f;

        JObject posObj = new JObject { ["x"] = pos.x, ["y"] = pos.y, ["z"] = pos.z };
        // The drop id is made on the client as "drop_" plus the 32 hex digits of a new GUID
        // (format "N").
        JObject payload = new JObject
        {
            ["type"] = "gn_weapon_drop",
            ["dropId"] = "drop_" + System.Guid.NewGuid().ToString("N"),
            ["weaponId"] = weaponId,
            ["weaponClass"] = weaponClass.ToString(),
            ["ammoLeft"] = ammoLeft,
            ["clips"] = clips,
            ["skinId"] = skinId,
            ["worldPos"] = posObj,
            ["worldRot"] = new JObject { ["x"] = rot.x, ["y"] = rot.y, ["z"] = rot.z },
            ["initialVelocity"] = new JObject
            {
                ["x"] = initialVelocity.x,
                ["y"] = initialVelocity.y,
                ["z"] = initialVelocity.z
            }
        };

        // Tells the echo handler whether this client has already removed the weapon, so
        // OnServerWeaponDropped does not remove it a second time. Bomb payloads never carry the
        // flag.
        if (weaponClass != WeaponClass.Bomb)
            payload["inventoryUpdatedLocally"] = !DevModMenu.ShouldKeepWeaponOnDrop;
        if (!string.IsNullOrEmpty(botUserId))
            payload["botUserId"] = botUserId;

        bool ok = GameManager.instance.SendGameServerPayload(payload);

        // The weapon is removed only after the send reports success. The keep-on-drop dev flag
        // leaves the inventory as it is.
        if (ok && weaponClass != WeaponClass.Bomb && !DevModMenu.ShouldKeepWeaponOnDrop)
        {
            pmc.GetComponent<PlayerWeaponManager>()?.RemoveWeapon(weaponId, true);

            if (GameManager.instance.IsBombGameModeActive())
                BombManager.Instance?.SyncLoadoutMemoryFromInventory(false);
        }

        // A bomb drop clears the carrier flag, sends a second payload with the same position, and
        // tells BombManager directly instead of waiting for an echo.
        if (ok && weaponClass == WeaponClass.Bomb)
        {
            pmc.hasBomb = false;
            GameManager.instance.SendGameServerPayload(new JObject
            {
                ["type"] = "gn_bomb_dropped",
                ["worldPos"] = posObj
            });
            BombManager.Instance?.OnServerBombDropped(new Vector3(pos.x, pos.y, pos.z));
        }

        return ok;
    }

    public void DropInventoryOnDeathOrLeave()
    {
        // Drops the local human's weapons at their own position, using the same rules as
        // DropInventoryOnDeath.
        DropInventoryFromPlayer(
            PlayerWeaponManager.ResolveLocalHumanWeaponManager(),
            GetLocalMovement());
    }

    public void DropInventoryFromPlayer(PlayerWeaponManager wm, PlayerMovementController pmc)
    {
        // With no bot id and no view id, the death payload identifies the victim by session user
        // id when one exists.
        DropInventoryOnDeath(wm, pmc, null);
    }

    /// <summary>Смена команды: весь выбрасываемый инвентарь в мир. Возвращает true, если все payload'ы ушли успешно.</summary>
    public bool DropInventoryForTeamChange(PlayerWeaponManager wm, PlayerMovementController pmc)
    {
        // Only in bomb mode. Unlike the death drop, each weapon is sent as a separate
        // SendDropPayload and all droppable weapons go, including a pistol next to a primary. The
        // return value is false if any send fails.
        if (GameManager.instance == null || !GameManager.instance.IsBombGameModeActive()
            || wm == null || pmc == null)
            return false;
        if (wm.PlayerInventory == null) return false;

        List<PlayerWeapon> tracked = new List<PlayerWeapon>();
        foreach (GameObject weaponGo in wm.PlayerInventory)
        {
            PlayerWeapon pw = weaponGo != null ? weaponGo.GetComponent<PlayerWeapon>() : null;
            if (pw == null || pw.WeaponType1 == WeaponClass.Melee) continue;
            if (pw.WeaponType1 == WeaponClass.Bomb || CanDropWeaponType(pw.WeaponType1))
                tracked.Add(pw);
        }

        Vector3 basePos = ComputeGameplayDropWorldPosition(pmc);
        bool allOk = true;
        bool bombDroppedViaInventory = false;

        for (int i = 0; i < tracked.Count; i++)
        {
            PlayerWeapon pw = tracked[i];
            if (pw.WeaponType1 == WeaponClass.Bomb)
                bombDroppedViaInventory = true;

            // Spreads the drops on a 0.5-unit ring, 1.1 radians apart. Example: i=0 gives +0.5 on
            // x; i=1 gives about (0.23, 0, 0.45).
            float angle = i * 1.1f;
            Vector3 offsetPos = basePos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.5f;
            if (!SendDropPayload(pw.WeaponID, pw.WeaponType1, pw.Ammoleft, pw.Clips, pw.CurrentWeaponSkinID, pmc, null, offsetPos))
                allOk = false;
            else
                wm.RemoveWeapon(pw.WeaponID, false);
        }

        // Covers a carrier whose bomb is only the hasBomb flag. A synthetic bomb is sent at the
        // base point, and its result is folded into allOk.
        if (pmc.hasBomb && !bombDroppedViaInventory)
        {
            int bombId = GameManager.instance.BombWeaponID;
            bool bombOk = SendDropPayload(bombId, WeaponClass.Bomb, 1, 0, -1, pmc, null, basePos);
            allOk &= bombOk;
        }

        // Resynced once after all removals, so the stored loadout matches the emptied inventory.
        if (GameManager.instance.IsBombGameModeActive())
            BombManager.Instance?.SyncLoadoutMemoryFromInventory(false);

        return allOk;
    }

    public void DropBombFromCarrier(PlayerWeaponManager wm, PlayerMovementController pmc)
    {
        if (pmc == null || GameManager.instance == null)
            return;

        PlayerWeapon pw = wm != null ? wm.GetWeaponComponentOfClass(WeaponClass.Bomb) : null;
        DropBombFromLocalPlayer(pw, pmc);
    }

    public void DropInventoryBeforeLeaveRoom()
    {
        // Tries the movement controller and weapon manager of the local player object before
        // leaving the room. If neither resolves, DropInventoryOnDeath returns without sending.
        PlayerMovementController pmc = GetLocalMovement();
        if (pmc == null)
        {
            GameObject playerRoot = MultiplayerNetwork.player?.TagObject as GameObject;
            if (playerRoot != null)
                pmc = playerRoot.GetComponent<PlayerMovementController>();
        }

        PlayerWeaponManager wm = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
        if (wm == null && pmc != null)
            wm = pmc.GetComponent<PlayerWeaponManager>();

        DropInventoryOnDeath(wm, pmc, null);
    }

    /// <summary>Мастер: бот умер — дроп оружия на месте, не у игрока.</summary>
    public void DropBotInventoryOnDeath(PlayerStats botStats)
    {
        // Master only. The bot's user id comes from its owner's "userId" property; if that is
        // missing and ownerId is negative, BombBotSync supplies it. The view's ownerId is also
        // forwarded, or 0 when the view is missing.
        if (!MultiplayerNetwork.isMasterClient || botStats == null) return;

        string botUserId = null;
        if (botStats.PlayerPhotonView?.owner?.CustomProperties != null &&
            botStats.PlayerPhotonView.owner.CustomProperties.ContainsKey("userId"))
            botUserId = botStats.PlayerPhotonView.owner.CustomProperties["userId"]?.ToString();
        if (string.IsNullOrEmpty(botUserId) && botStats.PlayerPhotonView != null && botStats.PlayerPhotonView.ownerId < 0)
            botUserId = BombBotSync.GetBotUserId(botStats.PlayerPhotonView.ownerId);

        DropInventoryOnDeath(botStats.PlayerWeaponManager, botStats.PlayerMovementController, botUserId,
            botStats.PlayerPhotonView != null ? botStats.PlayerPhotonView.ownerId : 0);
    }

    private void DropInventoryOnDeath(PlayerWeaponManager wm, PlayerMovementController pmc, string victimBotUserId,
        int victimPhotonId = 0)
    {
        // Besides the phase and mode rules, deaths in TDM never drop anything, even with the dev
        // override.
        if (GameManager.instance == null || !IsDropPhaseAllowed()) return;
        if (GameManager.instance.IsNew2027GameMode()) return;
        string gameTypeName = GameManager.instance.CurrentGameType != null
            ? GameManager.instance.CurrentGameType.GameTypeLoadName
            : "";
        if (gameTypeName == "TDM") return;

        // In bomb mode, no drops are made while movement is locked, during the freeze-buy phase,
        // or in the freeze, warmup-countdown or round-end phases, so the victim keeps their
        // weapons.
        if (GameManager.instance.IsBombGameModeActive() && BombManager.Instance != null)
        {
            string phase = BombManager.Instance.ServerPhase ?? "";
            if (BombManager.ShouldLockPlayerMovement() || BombManager.IsFreezeBuyPhase()
                || string.Equals(phase, "freeze", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "round_end", System.StringComparison.OrdinalIgnoreCase))
                return;
        }

        if (wm == null || pmc == null) return;
        // A bot id paired with a manager that is not bot-owned is rejected, so a bot's death
        // cannot empty a human's inventory.
        if (!string.IsNullOrEmpty(victimBotUserId) && !PlayerWeaponManager.IsBotOwnedManager(wm))
            return;

        List<PlayerWeapon> tracked = new List<PlayerWeapon>();
        foreach (GameObject weaponGo in wm.PlayerInventory)
        {
            if (weaponGo == null) continue;
            PlayerWeapon pw = weaponGo.GetComponent<PlayerWeapon>();
            if (pw == null || pw.WeaponType1 == WeaponClass.Melee) continue;
            tracked.Add(pw);
        }

        // Both pickers take the first match in inventory order. The primary test also counts
        // Launcher.
        PlayerWeapon primary = tracked.FirstOrDefault(w => IsPrimaryWeaponClass(w.WeaponType1));
        PlayerWeapon bomb = tracked.FirstOrDefault(w => w.WeaponType1 == WeaponClass.Bomb);

        JArray drops = new JArray();
        Vector3 basePos = pmc.transform.position + Vector3.up * 0.2f;
        int slot = 0;
        // In bomb mode every droppable non-bomb weapon goes, including grenades, but the pistol is
        // skipped when a primary exists. In other modes exactly one weapon goes: the primary, or
        // else the pistol.
        if (GameManager.instance.IsBombGameModeActive())
        {
            foreach (PlayerWeapon pw in tracked)
            {
                if (pw.WeaponType1 == WeaponClass.Bomb) continue;
                if (!CanDropWeaponType(pw.WeaponType1)) continue;
                if (pw.WeaponType1 == WeaponClass.Pistol && primary != null) continue;

                drops.Add(BuildDropEntry(pw, basePos, slot++));
            }
        }
        else
        {
            PlayerWeapon pistol = tracked.FirstOrDefault(w => w.WeaponType1 == WeaponClass.Pistol);
            if (primary != null)
                drops.Add(BuildDropEntry(primary, basePos, slot++));
            else if (pistol != null)
                drops.Add(BuildDropEntry(pistol, basePos, slot++));
        }

        // A real bomb weapon takes the next ring slot. A bomb that is only the hasBomb flag is
        // placed 0.35 units ahead of the player.
        bool hasBombDrop = bomb != null || pmc.hasBomb;
        JObject bombDeathPos = null;
        if (hasBombDrop)
        {
            Vector3 bombWorld = bomb != null
                ? OffsetPosToVector(basePos, slot++)
                : basePos + pmc.transform.forward * 0.35f;
            bombDeathPos = new JObject { ["x"] = bombWorld.x, ["y"] = bombWorld.y, ["z"] = bombWorld.z };
        }

        // With nothing to drop, the method returns before any payload is sent or the inventory is
        // changed.
        if (drops.Count == 0 && bombDeathPos == null)
            return;

        JObject payload = new JObject
        {
            ["type"] = "gn_weapon_death_drops",
            ["drops"] = drops
        };
        if (bombDeathPos != null)
            payload["bombDeathPos"] = bombDeathPos;

        // Victim identity is sent in order of precedence: bot user id, then a non-zero view id,
        // then the session user id.
        if (!string.IsNullOrEmpty(victimBotUserId))
            payload["victimBotUserId"] = victimBotUserId;
        else if (victimPhotonId != 0)
            payload["victimPhotonId"] = victimPhotonId;
        else if (SessionManager.HasUserId)
            payload["victimUserId"] = SessionManager.ResolveUserId().ToString();

        // One payload carries every entry. Its result is not checked, and the inventory is emptied
        // below whatever it returns.
        GameManager.instance.SendGameServerPayload(payload);

        foreach (var entry in drops)
        {
            // Entries without a weaponId are skipped.
            int id = entry["weaponId"] != null ? (int)entry["weaponId"] : -1;
            if (id >= 0) wm.RemoveWeapon(id, true);
        }
        if (hasBombDrop)
        {
            int bombId = GameManager.instance.BombWeaponID;
            if (bomb != null) wm.RemoveWeapon(bomb.WeaponID, false);
            else if (bombId >= 0 && wm.HasWeapon(bombId)) wm.RemoveWeapon(bombId, false);
            pmc.hasBomb = false;
        }

        // Bots re-equip the best weapon left. RestoreLocalHumanInstance runs whenever the method
        // gets this far.
        if (PlayerWeaponManager.IsBotOwnedManager(wm))
            wm.EquipBestWeaponAfterBombPlant();
        PlayerWeaponManager.RestoreLocalHumanInstance();
    }

    /// <summary>
    /// Death-drop entries carry no dropId or velocity, only the weapon state and a ring position.
    /// </summary>
    private static JObject BuildDropEntry(PlayerWeapon pw, Vector3 basePos, int slot)
    {
        return new JObject
        {
            ["weaponId"] = pw.WeaponID,
            ["weaponClass"] = pw.WeaponType1.ToString(),
            ["ammoLeft"] = pw.Ammoleft,
            ["clips"] = pw.Clips,
            ["skinId"] = pw.CurrentWeaponSkinID,
            ["worldPos"] = OffsetPos(basePos, slot)
        };
    }

    /// <summary>
    /// Ring of radius 0.45 with slots 0.9 radians apart. Example: slot 0 gives +0.45 on x; slot 1
    /// gives about (0.28, 0, 0.35).
    /// </summary>
    private static JObject OffsetPos(Vector3 basePos, int slot)
    {
        float angle = slot * 0.9f;
        Vector3 offset = basePos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.45f;
        return new JObject { ["x"] = offset.x, ["y"] = offset.y, ["z"] = offset.z };
    }

    /// <summary>
    /// The same math as OffsetPos, returned as a vector so the bomb's slot lines up with the weapon
    /// entries.
    /// </summary>
    private static Vector3 OffsetPosToVector(Vector3 basePos, int slot)
    {
        float angle = slot * 0.9f;
        return basePos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.45f;
    }

    private static bool IsPrimaryWeaponClass(WeaponClass c)
    {
        // Includes Launcher, unlike IsSamePrimarySlot below.
        return c == WeaponClass.Rifle || c == WeaponClass.Sniper || c == WeaponClass.Shotgun
            || c == WeaponClass.SubMachine || c == WeaponClass.LightMachine || c == WeaponClass.Launcher;
    }

    public void OnServerWeaponDropped(JObject data)
    {
        // A drop without an id cannot be tracked and is ignored. Missing fields default to weapon
        // -1, no ammo, skin -1, and Rifle for an unknown class.
        string dropId = data["dropId"]?.ToString();
        if (string.IsNullOrEmpty(dropId)) return;

        string droppedBy = data["by"]?.ToString();
        int weaponId = data["weaponId"] != null ? (int)data["weaponId"] : -1;
        int ammoLeft = data["ammoLeft"] != null ? (int)data["ammoLeft"] : 0;
        int clips = data["clips"] != null ? (int)data["clips"] : 0;
        int skinId = data["skinId"] != null ? (int)data["skinId"] : -1;
        WeaponClass weaponClass = ParseWeaponClass(data["weaponClass"]?.ToString());

        // In bomb mode a bomb drop is not spawned here at all.
        if (weaponClass == WeaponClass.Bomb && GameManager.instance != null && GameManager.instance.IsBombGameModeActive())
            return; // c4 — BombManager controls the bag

        Vector3 pos = Vector3.zero;
        Vector3 rot = Vector3.zero;

        // Position and rotation fall back to zero when the field is missing or has the wrong
        // shape.
        pos = ReadDropVector(data["worldPos"], pos);
        rot = ReadDropVector(data["worldRot"], rot);

        Vector3 initialVelocity = Vector3.zero;
        bool hasInitialVelocity = data["initialVelocity"] != null;
        if (hasInitialVelocity)
        {
            initialVelocity = ReadDropVector(data["initialVelocity"], Vector3.zero);
        }
        // Only drops with no meaningful velocity (squared speed below 0.01) are snapped to the
        // ground; thrown drops are left for physics to settle.
        if (!hasInitialVelocity || initialVelocity.sqrMagnitude < 0.01f)
        {
            pos = SnapDropToGround(pos);
        }

        // Drops whose "by" id starts with either bot prefix count as bot drops and never touch the
        // local inventory.
        bool dropFromBot = !string.IsNullOrEmpty(droppedBy) &&
                           (droppedBy.StartsWith("__cli_bot_", System.StringComparison.Ordinal) ||
                            droppedBy.StartsWith("__srv_bot_", System.StringComparison.Ordinal));
        bool invAlreadyUpdated = data["inventoryUpdatedLocally"] != null && (bool)data["inventoryUpdatedLocally"];

        // The echo of this client's own drop, when the inventory was not already updated. The
        // weapon is removed only if it is still held and the drop is within 3 units (9 squared) of
        // the player. hasBomb is cleared for a bomb whatever the distance.
        if (!dropFromBot && droppedBy == GetLocalUserId() && weaponId >= 0 && !DevModMenu.ShouldKeepWeaponOnDrop
            && !invAlreadyUpdated)
        {
            PlayerWeaponManager ownWm = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
            if (ownWm != null && ownWm.HasWeapon(weaponId))
            {
                Vector3 selfPlayerPos = Vector3.zero;
                PlayerMovementController pmc = GetLocalMovement();
                if (pmc != null) selfPlayerPos = pmc.transform.position;
                if ((pos - selfPlayerPos).sqrMagnitude <= 9f)
                {
                    if (weaponClass == WeaponClass.Bomb)
                    {
                        ownWm.RemoveWeapon(weaponId, false);
                        ownWm.EquipAfterBombDropped();
                    }
                    else
                        ownWm.RemoveWeapon(weaponId, true);
                }
            }

            if (weaponClass == WeaponClass.Bomb)
            {
                PlayerMovementController pmc = GetLocalMovement();
                if (pmc != null) pmc.hasBomb = false;
            }
        }

        if (!dropFromBot && droppedBy == GetLocalUserId() && weaponClass != WeaponClass.Bomb
            && !DevModMenu.ShouldKeepWeaponOnDrop
            && GameManager.instance != null && GameManager.instance.IsBombGameModeActive())
        {
            BombManager.Instance?.SyncLoadoutMemoryFromInventory(true);
        }

        // The local player has physics authority over their own drops, and the master has it over
        // bot drops.
        SpawnDropVisual(dropId, weaponId, ammoLeft, clips, ResolvePickupSkinId(skinId), weaponClass,
            pos, rot, droppedBy, hasInitialVelocity ? initialVelocity : Vector3.zero,
            dropFromBot && MultiplayerNetwork.isMasterClient);

        // Each self-drop id is blocked until its coroutine removes it after the block time.
        if (droppedBy == GetLocalUserId() && !DevModMenu.CanForceWeaponDrop)
        {
            _selfDropBlockIds.Add(dropId);
            StartCoroutine(UnblockSelfDropAfter(dropId, dropperAutoPickupBlockSec));
        }
    }

    /// <summary>
    /// Runs on this component, so the id is released only if the manager stays alive for the full
    /// wait.
    /// </summary>
    private System.Collections.IEnumerator UnblockSelfDropAfter(string dropId, float sec)
    {
        yield return new WaitForSeconds(sec);
        _selfDropBlockIds.Remove(dropId);
    }

    /// <summary>
    /// Accepts an array of at least three numbers or an object with x, y and z. A missing axis
    /// keeps the fallback value. Example: {"x":1,"z":2} with fallback (0,5,0) gives (1,5,2).
    /// </summary>
    private static Vector3 ReadDropVector(JToken token, Vector3 fallback)
    {
        if (token is JArray arr && arr.Count >= 3)
            return new Vector3((float)arr[0], (float)arr[1], (float)arr[2]);
        if (token is JObject obj)
        {
            float x = obj["x"] != null ? (float)obj["x"] : fallback.x;
            float y = obj["y"] != null ? (float)obj["y"] : fallback.y;
            float z = obj["z"] != null ? (float)obj["z"] : fallback.z;
            return new Vector3(x, y, z);
        }
        return fallback;
    }
    public void OnServerWeaponPicked(JObject data)
    {
        // Every client plays the sound and removes the visual for any pickup; only the client that
        // made the pickup continues past the "by" check.
        string dropId = data["dropId"]?.ToString();
        if (!string.IsNullOrEmpty(dropId))
        {
            if (_activeDrops.TryGetValue(dropId, out var dp) && dp != null)
                GameManager.instance?.PlayWeaponPickupSound(dp.transform.position);
            RemoveDropVisual(dropId);
        }

        string by = data["by"]?.ToString();
        if (by != GetLocalUserId()) return;

        int weaponId = data["weaponId"] != null ? (int)data["weaponId"] : -1;
        int ammoLeft = data["ammoLeft"] != null ? (int)data["ammoLeft"] : 0;
        int clips = data["clips"] != null ? (int)data["clips"] : 0;
        int skinId = data["skinId"] != null ? (int)data["skinId"] : -1;
        skinId = ResolvePickupSkinId(skinId);
        WeaponClass weaponClass = ParseWeaponClass(data["weaponClass"]?.ToString());

        PlayerWeaponManager wm = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
        if (wm == null || weaponId < 0) return;

        // A walk-over pickup is dropped here if the matching slot has filled since the request was
        // sent. A manual pickup instead swaps out the weapon it replaces.
        bool manual = data["manual"] != null && (bool)data["manual"];
        PlayerWeapon toReplace = FindWeaponToReplace(wm, weaponClass, weaponId);
        if (!manual && !CanAcceptPickup(wm, weaponClass, weaponId))
            return;

        PlayerWeapon currentWeapon = wm.CurrentWeapon != null ? wm.CurrentWeapon.GetComponent<PlayerWeapon>() : null;
        bool isGrenade = weaponClass == WeaponClass.Grenade || IsGrenadeWeaponId(weaponId);
        // Grenades replace the current weapon only when it is that very grenade. Other weapons do
        // so when the current weapon shares the class or the primary slot. Example: holding a
        // rifle and taking a sniper counts as replacing the current weapon.
        bool replacingCurrent = currentWeapon != null
            && toReplace != null
            && (isGrenade
                ? toReplace == currentWeapon
                : currentWeapon.WeaponType1 == weaponClass || IsSamePrimarySlot(currentWeapon.WeaponType1, weaponClass));
        // The weapon is equipped if the player preference is 1 or if the current weapon is being
        // replaced.
        bool autoEquipNewWeapon = PlayerPrefs.GetInt("AutoSwitchToPickedUpWeapon", 0) == 1 || replacingCurrent;

        // The old weapon is thrown first. If that send fails, the pickup is abandoned locally even
        // though the server has already removed the drop. A bomb is never thrown out this way.
        if (manual && toReplace != null && toReplace.WeaponType1 != WeaponClass.Bomb)
        {
            if (!SendDropPayload(toReplace.WeaponID, toReplace.WeaponType1, toReplace.Ammoleft, toReplace.Clips, toReplace.CurrentWeaponSkinID))
            {
                Debug.LogWarning($"[WeaponDrop] Не удалось выбросить заменяемое оружие {toReplace.WeaponID}; подбор {weaponId} отменён локально.");
                return;
            }
        }

        // A grenade is always given at least one charge, even if the drop reported zero.
        int givenAmmo = isGrenade ? Mathf.Max(1, ammoLeft) : ammoLeft;
        wm.GiveWeaponWithState(weaponId, givenAmmo, clips, skinId, false, autoEquipNewWeapon);

        if (autoEquipNewWeapon)
            wm.EquipWeaponByID(weaponId);

        if (GameManager.instance != null && GameManager.instance.IsBombGameModeActive())
            BombManager.Instance?.SyncLoadoutMemoryFromInventory(true);
    }

    private static bool CanAcceptPickup(PlayerWeaponManager wm, WeaponClass weaponClass, int weaponId)
    {
        // With no inventory there is nothing to replace, so any pickup is accepted.
        if (wm?.PlayerInventory == null) return true;
        return FindWeaponToReplace(wm, weaponClass, weaponId) == null;
    }

    private static PlayerWeapon FindWeaponToReplace(PlayerWeaponManager wm, WeaponClass weaponClass, int weaponId)
    {
        // The first inventory match wins. A grenade matches only another grenade of the same kind.
        // Other weapons match the same id, the same class, or any other primary-slot weapon.
        // Launcher matches only its own class or id, because IsSamePrimarySlot leaves it out.
        if (wm?.PlayerInventory == null) return null;

        GrenadeKind pickupKind = (weaponClass == WeaponClass.Grenade || IsGrenadeWeaponId(weaponId))
            ? GrenadeKindFromWeaponId(weaponId) : GrenadeKind.None;

        for (int i = 0; i < wm.PlayerInventory.Count; i++)
        {
            var go = wm.PlayerInventory[i];
            var iw = go != null ? go.GetComponent<PlayerWeapon>() : null;
            if (iw == null) continue;

            if (pickupKind != GrenadeKind.None)
            {
                if (GrenadeUtil.IsGrenadeWeapon(iw) && GrenadeUtil.GetKind(iw) == pickupKind)
                    return iw;
                continue;
            }

            if (iw.WeaponID == weaponId || iw.WeaponType1 == weaponClass || IsSamePrimarySlot(iw.WeaponType1, weaponClass))
                return iw;
        }
        return null;
    }

    public void OnServerDropsSnapshot(JArray drops, JObject config = null)
    {
        // The config is applied before the rebuild so new drops use its radius. The clear also
        // resets the suppression counter, and each entry goes through the normal drop handler,
        // own-drop logic included.
        ApplyServerDropConfig(config);
        ClearAllDrops();
        if (drops == null) return;
        foreach (JToken t in drops)
        {
            if (t is JObject obj)
                OnServerWeaponDropped(obj);
        }
    }

    private void ApplyServerDropConfig(JObject config)
    {
        // A private name for the public config method.
        ApplyServerDropConfigPublic(config);
    }

    public void ApplyServerDropConfigPublic(JObject config)
    {
        // Every key is optional. A missing marker manager ends the method early, which only skips
        // the marker setting because it comes last.
        if (config == null) return;
        if (config["dropperBlockSec"] != null)
            dropperAutoPickupBlockSec = Mathf.Max(0f, (float)config["dropperBlockSec"]);
        if (config["walkOverRadius"] != null)
            walkOverPickupRadius = Mathf.Max(0.05f, (float)config["walkOverRadius"]);
        if (config["markerMaxDistance"] != null)
        {
            WorldMarkersManager wm = WorldMarkersManager.Instance ?? WorldMarkersManager.FindInMarkersScene();
            if (wm == null) return;
            wm.SetWeaponMarkerMaxDistance((float)config["markerMaxDistance"]);
        }
    }

    public void TryPickupDrop(string dropId, bool manual)
    {
        // Only sends a request; the inventory changes when the server echoes the pickup. The same
        // checks as walk-over apply, except that manual pickups may replace a weapon.
        if (string.IsNullOrEmpty(dropId)) return;
        if (!_activeDrops.TryGetValue(dropId, out DroppedWeaponPickup pickup) || pickup == null) return;
        if (!CanInteractWithDrops())
            return;
        if (!CanPickupDropNow(pickup))
            return;
        if (!CanLocalPickup(pickup.WeaponClass, pickup.WeaponId))
            return;

        PlayerWeaponManager wm = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
        PlayerWeapon toReplace = FindWeaponToReplace(wm, pickup.WeaponClass, pickup.WeaponId);
        if (!manual && !CanAcceptPickup(wm, pickup.WeaponClass, pickup.WeaponId))
            return;

        // A manual pickup of a bomb is refused when a bomb is already held, since bombs are never
        // swapped.
        if (manual && toReplace != null && pickup.WeaponClass == WeaponClass.Bomb)
            return;

        PlayerMovementController pmc = GetLocalMovement();
        JObject data = new JObject
        {
            ["type"] = "gn_weapon_pickup",
            ["dropId"] = dropId,
            ["manual"] = manual
        };
        if (pmc != null)
        {
            Vector3 playerPos = pmc.transform.position;
            data["playerPos"] = new JObject { ["x"] = playerPos.x, ["y"] = playerPos.y, ["z"] = playerPos.z };
        }

        GameManager.instance?.SendGameServerPayload(data);

        // The carrier flag is set right away, before the server has confirmed the pickup.
        if (pickup.WeaponClass == WeaponClass.Bomb && GameManager.instance != null)
        {
            GameManager.instance.SendGameServerPayload(new JObject { ["type"] = "gn_bomb_picked" });
            if (pmc != null) pmc.hasBomb = true;
        }
    }

    /// <summary>Бомбу может подобрать только красная команда; гранаты и остальное оружие — все.</summary>
    public static bool CanLocalPickup(WeaponClass weaponClass, int weaponId = -1)
    {
        // The grenade check comes first, so a grenade id is allowed whatever class the server
        // reported. A bomb needs the red team, and with no local player it is refused.
        if (weaponClass == WeaponClass.Grenade || IsGrenadeWeaponId(weaponId))
            return true;
        if (weaponClass != WeaponClass.Bomb)
            return true;

        if (MultiplayerNetwork.player == null) return false;
        return MultiplayerNetwork.player.GetTeam() == MultiplayerTeams.Team.red;
    }

    public void ClearAllDrops()
    {
        // Destroys every drop and resets the suppression counter. The per-id self-drop blocks are
        // left to their coroutines.
        foreach (var kv in _activeDrops)
        {
            if (kv.Value != null)
                Destroy(kv.Value.gameObject);
        }
        _activeDrops.Clear();
        _dropsPresentationSuppressed = 0;
    }

    public void SetDropsPresentationSuppressed(bool suppressed)
    {
        // Example: suppressing twice and unsuppressing once leaves the count at 1 and the drops
        // hidden; extra unsuppress calls stop at zero.
        if (suppressed)
            _dropsPresentationSuppressed++;
        else
            _dropsPresentationSuppressed = Mathf.Max(0, _dropsPresentationSuppressed - 1);

        bool visible = _dropsPresentationSuppressed <= 0;
        foreach (var kv in _activeDrops)
        {
            if (kv.Value != null)
                ApplyDropPresentation(kv.Value.gameObject, visible);
        }
    }

    /// <summary>
    /// Hiding switches off every renderer and collider, including the walk-over trigger, and
    /// freezes the body as kinematic. Showing re-applies the collision-ignore pairs, which also
    /// covers actors and grenades that appeared while hidden.
    /// </summary>
    private static void ApplyDropPresentation(GameObject go, bool visible)
    {
        if (go == null) return;
        Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null)
                renderers[i].enabled = visible;
        }

        Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null)
                colliders[i].enabled = visible;
        }

        Rigidbody body = go.GetComponent<Rigidbody>();
        if (body != null)
        {
            if (!visible)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }
            else
            {
                body.isKinematic = false;
            }
        }

        if (visible && Instance != null)
        {
            DroppedWeaponPickup pickup = go.GetComponent<DroppedWeaponPickup>();
            Instance.IgnoreDropCollisionsWithLiveActors(pickup);
            Instance.IgnoreDropCollisionsWithThrownGrenades(pickup);
        }
    }

    /// <summary>
    /// Returns the first bomb drop in dictionary order.
    /// </summary>
    public bool TryGetBombDropPosition(out Vector3 pos)
    {
        pos = Vector3.zero;
        foreach (var kv in _activeDrops)
        {
            DroppedWeaponPickup d = kv.Value;
            if (d == null) continue;
            if (d.WeaponClass != WeaponClass.Bomb) continue;
            pos = d.transform.position;
            return true;
        }
        return false;
    }

    public bool TryFindNearestBombDrop(Vector3 from, float radius, out string dropId, out Vector3 pos)
    {
        dropId = null;
        pos = Vector3.zero;
        string bestId = null;
        Vector3 bestPos = Vector3.zero;
        // The radius is inclusive: a bomb exactly at the radius distance still counts, and the
        // closest one wins.
        float bestSq = radius * radius;

        foreach (var kv in _activeDrops)
        {
            DroppedWeaponPickup d = kv.Value;
            if (d == null || d.WeaponClass != WeaponClass.Bomb) continue;
            float sq = (d.transform.position - from).sqrMagnitude;
            if (sq <= bestSq)
            {
                bestSq = sq;
                bestId = kv.Key;
                bestPos = d.transform.position;
            }
        }

        if (string.IsNullOrEmpty(bestId)) return false;
        dropId = bestId;
        pos = bestPos;
        return true;
    }

    public void RemoveAllBombDrops()
    {
        // The keys are collected first because RemoveDropVisual changes the dictionary, which
        // cannot happen while it is being enumerated.
        List<string> keys = new List<string>();
        foreach (var kv in _activeDrops)
        {
            if (kv.Value != null && kv.Value.WeaponClass == WeaponClass.Bomb)
                keys.Add(kv.Key);
        }
        foreach (string k in keys)
            RemoveDropVisual(k);
    }

    /// <summary>Создаёт видимый дроп бомбы в точке, если рядом его ещё нет.</summary>
    public void EnsureBombWorldDropAt(Vector3 pos)
    {
        // Nothing is spawned if a bomb drop already lies within 1.25 units. The id is built from
        // the grounded position in tenths: x 12.34, z -3.06 gives "bomb_world_123_-31".
        if (GameManager.instance == null) return;
        int bombId = GameManager.instance.BombWeaponID;
        if (bombId < 0) return;
        if (TryFindNearestBombDrop(pos, 1.25f, out _, out _))
            return;
        pos = SnapDropToGround(pos);
        string dropId = $"bomb_world_{Mathf.RoundToInt(pos.x * 10f)}_{Mathf.RoundToInt(pos.z * 10f)}";
        // An empty dropper id and zero velocity mean no default nudge, so the bomb rests until a
        // pose update moves it.
        SpawnDropVisual(dropId, bombId, 1, 0, -1, WeaponClass.Bomb, pos, Vector3.zero, "", default, false);
    }

    private void SpawnDropVisual(string dropId, int weaponId, int ammo, int clips, int skinId,
        WeaponClass wClass, Vector3 pos, Vector3 rot, string droppedByUserId,
        Vector3 initialVelocity = default, bool botPhysicsAuthority = false)
    {
        // Respawning under an existing id replaces the old object instead of duplicating it.
        RemoveDropVisual(dropId);

        GameObject prefab = ResolveWorldDropPrefab(weaponId);
        if (prefab == null)
        {
            Debug.LogWarning($"[WeaponDrop] Нет WorldDropPrefab/ThirdPersonPrefab в GameManager для weaponId={weaponId}");
            return;
        }

        // The position and rotation are set again after Instantiate so the prefab's own transform
        // values cannot shift them.
        GameObject go = Instantiate(prefab, pos, Quaternion.Euler(rot));
        go.name = $"DroppedWeapon_{weaponId}_{dropId}";
        go.transform.SetPositionAndRotation(pos, Quaternion.Euler(rot));
        // Дроп на слое Default (0); слой Player должен с ним сталкиваться.
        go.layer = LayerMask.NameToLayer("Default");
        int playerLayer = LayerMask.NameToLayer("Player");
        if (playerLayer >= 0)
            Physics.IgnoreLayerCollision(playerLayer, 0, false);
        // NetworkView components from the reused prefab are removed so the drop stays a local
        // object.
        StripNetworkingFromDrop(go);

        // The authority side gives the drop its own motion; other clients follow its pose updates.
        bool isAuthority = droppedByUserId == GetLocalUserId() || botPhysicsAuthority;
        Rigidbody body = go.GetComponent<Rigidbody>();
        if (body == null) body = go.AddComponent<Rigidbody>();
        // A body from the prefab may have been kinematic or moving, so it is reset to a clean,
        // falling state.
        body.isKinematic = false;
        body.useGravity = true;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;

        DroppedWeaponPickup pickup = go.GetComponent<DroppedWeaponPickup>();
        if (pickup == null) pickup = go.AddComponent<DroppedWeaponPickup>();
        pickup.Configure(dropId, weaponId, ammo, clips, skinId, wClass);

        EnsureDropColliders(go, pickup);
        // Lift the drop so the lowest point of its colliders rests at the drop height.
        Bounds colliderBounds = GetDropColliderBounds(go, pos);
        // Example: pos.y 2.0 with the colliders' lowest point at 1.9 lifts the drop by 0.115.
        go.transform.position += Vector3.up * (pos.y - colliderBounds.min.y + 0.015f);

        // An authority drop with no velocity gets a small forward toss; a non-authority drop
        // spawns at rest.
        if (initialVelocity.sqrMagnitude < 0.01f && isAuthority)
            initialVelocity = go.transform.forward * 1.2f + Vector3.up * 0.1f;
        if (initialVelocity.sqrMagnitude >= 0.01f)
            body.linearVelocity = initialVelocity;

        DroppedWeaponPositionSync sync = go.GetComponent<DroppedWeaponPositionSync>();
        if (sync == null) sync = go.AddComponent<DroppedWeaponPositionSync>();
        sync.Init(dropId, isAuthority);

        ApplySkinToWorldDrop(go, skinId);
        // The drop is registered before the suppression check so a hidden spawn stays listed and
        // reappears on unsuppress.
        _activeDrops[dropId] = pickup;
        IgnoreDropCollisionsWithLiveActors(pickup);
        IgnoreDropCollisionsWithThrownGrenades(pickup);
        if (_dropsPresentationSuppressed > 0)
            ApplyDropPresentation(go, false);
    }

    private void IgnoreDropCollisionsWithLiveActors(DroppedWeaponPickup pickup)
    {
        if (pickup == null) return;

        // Stops drops from pushing living players and bots. Dead actors are skipped.
        Collider[] dropColliders = pickup.GetComponentsInChildren<Collider>(true);
        PlayerStats[] actors = FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        for (int i = 0; i < actors.Length; i++)
            IgnoreDropCollisionsWithActor(pickup, actors[i], dropColliders);
    }

    private static void IgnoreDropCollisionsWithActor(DroppedWeaponPickup pickup, PlayerStats actor, Collider[] dropColliders = null)
    {
        // Triggers are skipped on both sides, so the walk-over trigger still detects players.
        if (pickup == null || actor == null || !actor.isAlive || actor.PlayerHealth <= 0)
            return;

        if (dropColliders == null)
            dropColliders = pickup.GetComponentsInChildren<Collider>(true);

        Collider[] actorColliders = actor.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < dropColliders.Length; i++)
        {
            Collider dropCollider = dropColliders[i];
            if (dropCollider == null || dropCollider.isTrigger) continue;

            for (int j = 0; j < actorColliders.Length; j++)
            {
                Collider actorCollider = actorColliders[j];
                if (actorCollider == null || actorCollider.isTrigger) continue;
                Physics.IgnoreCollision(dropCollider, actorCollider, true);
            }
        }
    }

    public static void IgnoreActorCollisionsWithDrops(PlayerStats actor)
    {
        // Applies the same ignore pairs for one actor against every current drop.
        if (actor == null || Instance == null) return;
        foreach (var kv in Instance._activeDrops)
            IgnoreDropCollisionsWithActor(kv.Value, actor);
    }

    /// <summary>
    /// Stops drops and active grenades from colliding, using the same trigger exclusions as for
    /// actors.
    /// </summary>
    private void IgnoreDropCollisionsWithThrownGrenades(DroppedWeaponPickup pickup)
    {
        if (pickup == null) return;

        Collider[] dropColliders = pickup.GetComponentsInChildren<Collider>(true);
        foreach (ThrownGrenade grenade in ThrownGrenadeRegistry.Active)
            IgnoreDropCollisionsWithGrenade(dropColliders, grenade);
    }

    public static void IgnoreDropCollisionsWithGrenade(ThrownGrenade grenade)
    {
        // Applies the pairs for one grenade against every current drop, fetching the grenade's
        // colliders only once.
        if (grenade == null || Instance == null) return;

        Collider[] grenadeColliders = grenade.GetComponentsInChildren<Collider>(true);
        foreach (var kv in Instance._activeDrops)
        {
            DroppedWeaponPickup pickup = kv.Value;
            if (pickup == null) continue;
            IgnoreDropCollisionsWithGrenade(pickup.GetComponentsInChildren<Collider>(true), grenade, grenadeColliders);
        }
    }

    private static void IgnoreDropCollisionsWithGrenade(Collider[] dropColliders, ThrownGrenade grenade, Collider[] grenadeColliders = null)
    {
        if (grenade == null) return;
        if (grenadeColliders == null) grenadeColliders = grenade.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < dropColliders.Length; i++)
        {
            Collider dropCollider = dropColliders[i];
            if (dropCollider == null || dropCollider.isTrigger) continue;

            for (int j = 0; j < grenadeColliders.Length; j++)
            {
                Collider grenadeCollider = grenadeColliders[j];
                if (grenadeCollider == null || grenadeCollider.isTrigger) continue;
                Physics.IgnoreCollision(dropCollider, grenadeCollider, true);
            }
        }
    }

    public void SendDropPositionSync(string dropId, Vector3 pos, Vector3 euler)
    {
        // Sends the current pose of a drop. Nothing is sent without an id or a GameManager.
        if (string.IsNullOrEmpty(dropId) || GameManager.instance == null) return;
        JObject posObj = new JObject { ["x"] = pos.x, ["y"] = pos.y, ["z"] = pos.z };
        JObject rotObj = new JObject { ["x"] = euler.x, ["y"] = euler.y, ["z"] = euler.z };
        GameManager.instance.SendGameServerPayload(new JObject
        {
            ["type"] = "gn_weapon_drop_sync",
            ["dropId"] = dropId,
            ["worldPos"] = posObj,
            ["worldRot"] = rotObj
        });
    }

    public void OnServerDropPositionSync(JObject data)
    {
        string dropId = data["dropId"]?.ToString();
        // Unknown ids are ignored, and a missing pose field keeps the drop's current value.
        if (string.IsNullOrEmpty(dropId) || !_activeDrops.TryGetValue(dropId, out DroppedWeaponPickup pickup) || pickup == null)
            return;

        Vector3 pos = pickup.transform.position;
        Vector3 rot = pickup.transform.rotation.eulerAngles;
        if (data["worldPos"] is JObject wp)
            pos = new Vector3((float)wp["x"], (float)wp["y"], (float)wp["z"]);
        if (data["worldRot"] is JObject wr)
            rot = new Vector3((float)wr["x"], (float)wr["y"], (float)wr["z"]);

        DroppedWeaponPositionSync sync = pickup.GetComponent<DroppedWeaponPositionSync>();
        // The local authority ignores pose updates until its drop has settled. A drop without a
        // sync component is moved directly.
        if (sync != null && (!sync.IsLocalPhysicsAuthority || sync.HasSettled))
            sync.ApplyServerPose(pos, rot);
        else if (sync == null)
            pickup.transform.SetPositionAndRotation(pos, Quaternion.Euler(rot));
    }

    private static void StripNetworkingFromDrop(GameObject go)
    {
        // Every NetworkView in the hierarchy is destroyed, inactive children included.
        foreach (NetworkView nv in go.GetComponentsInChildren<NetworkView>(true))
            Destroy(nv);
    }

    /// <summary>Returns the first solid surface below <paramref name="pos"/> that is not an actor or another drop, or <paramref name="pos"/> itself.</summary>
    private static Vector3 SnapDropToGround(Vector3 pos)
    {
        // Casts from 1.5 units above the point down to 3.5 below it, on all layers, ignoring
        // triggers. Hits are sorted because RaycastAll returns them in no set order.
        const float maxDrop = 5f;
        const float startLift = 1.5f;
        Vector3 rayStart = pos + Vector3.up * startLift;
        RaycastHit[] hits = Physics.RaycastAll(rayStart, Vector3.down, maxDrop, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (RaycastHit hit in hits)
        {
            Collider c = hit.collider;
            if (c == null || c.isTrigger) continue;
            if (c.GetComponentInParent<PlayerStats>() != null) continue;
            if (c.GetComponentInParent<PlayerMovementController>() != null) continue;
            if (c.GetComponentInParent<DroppedWeaponPickup>() != null) continue;
            return hit.point;
        }
        return pos;
    }

    private void EnsureDropColliders(GameObject go, DroppedWeaponPickup pickup = null)
    {
        // Solid colliders from the prefab are disabled and then destroyed. Disabling matters
        // because Destroy is deferred and the bounds lift runs in the same frame. Triggers and
        // CharacterControllers are kept.
        foreach (Collider oldCollider in go.GetComponentsInChildren<Collider>(true))
        {
            if (oldCollider is CharacterController || oldCollider.isTrigger) continue;
            oldCollider.enabled = false;
            Destroy(oldCollider);
        }

        Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
        int addedBodyColliders = 0;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                continue;

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
                continue;

            // Counts triangles from the index counts of triangle submeshes only. Example: 1200
            // indices give 400 triangles, above the convex limit, so a box collider is used
            // instead.
            ulong triangleCount = 0;
            for (int subMeshIndex = 0; subMeshIndex < mesh.subMeshCount; subMeshIndex++)
            {
                if (mesh.GetTopology(subMeshIndex) == MeshTopology.Triangles)
                    triangleCount += mesh.GetIndexCount(subMeshIndex) / 3u;
            }

            if (triangleCount > 255)
            {
                BoxCollider visualBounds = renderer.gameObject.AddComponent<BoxCollider>();
                visualBounds.center = mesh.bounds.center;
                visualBounds.size = Vector3.Max(mesh.bounds.size, Vector3.one * 0.02f);
                Debug.LogWarning($"[WeaponDrop] '{renderer.name}' mesh has {triangleCount} triangles; using its local bounds because convex mesh colliders are limited to 255 triangles.");
                addedBodyColliders++;
                continue;
            }

            MeshCollider collider = renderer.GetComponent<MeshCollider>();
            if (collider == null) collider = renderer.gameObject.AddComponent<MeshCollider>();
            collider.convex = true;     // 255-triangle convex hull
            collider.sharedMesh = mesh;
            collider.enabled = true;
            addedBodyColliders++;
        }

        // When no visible renderer has a usable MeshFilter mesh, one box is fitted around every
        // renderer's world corners converted to local space, at least 0.08 per axis. With no
        // renderer at all it stays a 0.35 cube.
        if (addedBodyColliders == 0)
        {
            Bounds localBounds = new Bounds(Vector3.zero, Vector3.one * 0.35f);
            bool initialized = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;

                Bounds rendererBounds = renderer.bounds;
                Vector3 min = rendererBounds.min;
                Vector3 max = rendererBounds.max;
                for (int pointIndex = 0; pointIndex < 8; pointIndex++)
                {
                    Vector3 point = new Vector3(
                        (pointIndex & 1) == 0 ? min.x : max.x,
                        (pointIndex & 2) == 0 ? min.y : max.y,
                        (pointIndex & 4) == 0 ? min.z : max.z);
                    Vector3 localPoint = go.transform.InverseTransformPoint(point);
                    if (!initialized)
                    {
                        localBounds = new Bounds(localPoint, Vector3.zero);
                        initialized = true;
                    }
                    else
                    {
                        localBounds.Encapsulate(localPoint);
                    }
                }
            }

            BoxCollider fallbackBody = go.AddComponent<BoxCollider>();
            fallbackBody.center = localBounds.center;
            fallbackBody.size = new Vector3(
                Mathf.Max(0.08f, localBounds.size.x),
                Mathf.Max(0.08f, localBounds.size.y),
                Mathf.Max(0.08f, localBounds.size.z));
            Debug.LogWarning($"[WeaponDrop] '{go.name}' has no usable child mesh; using a bounds box collider.");
        }

        // Every collider's object is moved to Default, the layer the spawn code re-enables against
        // the Player layer.
        go.layer = LayerMask.NameToLayer("Default");
        EnsureWalkOverTrigger(go);
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            if (c != null)
                c.gameObject.layer = LayerMask.NameToLayer("Default");
        }
    }

    private static Bounds GetDropColliderBounds(GameObject go, Vector3 fallbackPosition)
    {
        // Only enabled, solid colliders count. With none, the bounds collapse onto the spawn point
        // and the lift is only 0.015.
        Bounds bounds = default;
        bool initialized = false;
        foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || !collider.enabled || collider.isTrigger || collider is CharacterController)
                continue;

            if (!initialized)
            {
                bounds = collider.bounds;
                initialized = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }

        return initialized ? bounds : new Bounds(fallbackPosition, Vector3.zero);
    }

    private void EnsureWalkOverTrigger(GameObject go)
    {
        if (go == null) return;

        // Values of 0.05 or less fall back to 0.28; the config clamp allows exactly 0.05, which
        // also gets 0.28.
        float radius = walkOverPickupRadius > 0.05f ? walkOverPickupRadius : 0.28f;
        SphereCollider trigger = null;
        // Reuses the first trigger sphere on the root and only adds one when none exists, so
        // repeated calls never stack triggers.
        SphereCollider[] spheres = go.GetComponents<SphereCollider>();
        for (int i = 0; i < spheres.Length; i++)
        {
            if (spheres[i] != null && spheres[i].isTrigger)
            {
                trigger = spheres[i];
                break;
            }
        }

        if (trigger == null)
        {
            trigger = go.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
        }

        trigger.isTrigger = true;
        trigger.radius = radius;
        trigger.center = new Vector3(0f, 0.12f, 0f);
    }

    private void RemoveDropVisual(string dropId)
    {
        // An entry whose object is already gone is left in the dictionary.
        if (!_activeDrops.TryGetValue(dropId, out DroppedWeaponPickup pickup) || pickup == null)
            return;

        _activeDrops.Remove(dropId);
        Destroy(pickup.gameObject);
    }

    private static GameObject ResolveWorldDropPrefab(int weaponId)
    {
        // For grenades the grenade world prefab is used first, then the weapon's drop prefab, then
        // its third-person prefab. An out-of-range id gives null and the spawn is skipped.
        if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
            return null;
        if (weaponId < 0 || weaponId >= GameManager.instance.AllGameWeapons.Length)
            return null;

        Weapon w = GameManager.instance.AllGameWeapons[weaponId];
        if (w == null) return null;
        if (GrenadeUtil.IsGrenadeWeapon(w) && w.GrenadeWorldPrefab != null)
            return w.GrenadeWorldPrefab;
        if (w.WorldDropPrefab != null) return w.WorldDropPrefab;
        return w.ThirdPersonPrefab;
    }

    private static int ResolvePickupSkinId(int dropSkinId)
    {
        // Any negative skin id becomes -1, meaning no skin.
        if (dropSkinId < 0) return -1;
        return dropSkinId;
    }

    private static void ApplySkinToWorldDrop(GameObject go, int skinId)
    {
        // The texture is applied only if a template skin resolves and has a texture; otherwise the
        // prefab's look is kept.
        if (skinId < 0 || go == null) return;

        WeaponSkinVisual.Resolved resolved = WeaponSkinVisual.Resolve(DevModMenuActions.ResolveSkinTemplateId(skinId));
        if (!resolved.found || resolved.texture == null) return;

        WeaponSkinVisual.ApplyTexture(go, resolved.texture);
    }

    public void CopyActiveDrops(List<DroppedWeaponPickup> buffer)
    {
        // The caller's list is cleared first and then filled with live drops only.
        if (buffer == null) return;
        buffer.Clear();
        foreach (var kv in _activeDrops)
        {
            if (kv.Value != null) buffer.Add(kv.Value);
        }
    }

    public bool TryBotPickupBetterWeapon(PlayerWeaponManager wm, Vector3 botPos, string botUserId)
    {
        // Search radius 3.5 units (12.25 squared). Each accepted candidate shrinks the limit to
        // its own distance, so a later drop must be both at least as close and more expensive.
        if (wm == null || !IsDropPhaseAllowed() || GameManager.instance == null) return false;

        string bestDropId = null;
        int bestPrice = -1;
        float bestDistSq = 12.25f;
        PlayerWeapon bestCurrent = null;

        foreach (var kv in _activeDrops)
        {
            DroppedWeaponPickup drop = kv.Value;
            if (drop == null) continue;
            if (drop.WeaponClass == WeaponClass.Bomb) continue;
            float distSq = (drop.transform.position - botPos).sqrMagnitude;
            if (distSq > bestDistSq) continue;

            PlayerWeapon currentForDrop = FindWeaponToReplace(wm, drop.WeaponClass, drop.WeaponId);
            // A grenade kind the bot already holds is never taken.
            if ((drop.WeaponClass == WeaponClass.Grenade || IsGrenadeWeaponId(drop.WeaponId))
                && currentForDrop != null)
                continue;

            int price = GameManager.instance.GetBombModeWeaponPrice(drop.WeaponId);
            int bestOwned = GetBotBestWeaponPrice(wm, drop.WeaponClass);
            // Only an upgrade counts: the price must beat the most expensive weapon the bot holds
            // in that slot, unless that slot is empty or free.
            if (price <= bestOwned && bestOwned > 0) continue;

            if (wm.HasWeapon(drop.WeaponId) && currentForDrop == null) continue;

            if (price <= bestPrice) continue;
            bestPrice = price;
            bestDropId = kv.Key;
            bestDistSq = distSq;
            bestCurrent = currentForDrop;
        }

        if (string.IsNullOrEmpty(bestDropId) || !_activeDrops.TryGetValue(bestDropId, out DroppedWeaponPickup bestDrop) || bestDrop == null)
            return false;

        // The replaced weapon is thrown with the bot's id, so no self-pickup block is set.
        if (bestCurrent != null)
        {
            PlayerMovementController botPmc = wm.GetComponent<PlayerMovementController>();
            if (!SendDropPayload(bestCurrent.WeaponID, bestCurrent.WeaponType1, bestCurrent.Ammoleft, bestCurrent.Clips, bestCurrent.CurrentWeaponSkinID, botPmc, botUserId))
            {
                Debug.LogWarning($"[WeaponDrop] Не удалось выбросить оружие бота {bestCurrent.WeaponID}; подбор {bestDrop.WeaponId} пропущен.");
                return false;
            }
        }

        // The bot is given the weapon before the server agrees. If the request is refused, it is
        // taken away again, and the visual is removed at once rather than on the echo.
        wm.GiveWeaponWithState(bestDrop.WeaponId, bestDrop.AmmoLeft, bestDrop.Clips, bestDrop.SkinId);
        if (!wm.HasWeapon(bestDrop.WeaponId))
        {
            Debug.LogError($"[WeaponDrop] Бот не получил оружие {bestDrop.WeaponId} после подтверждения выдачи.");
            return false;
        }

        wm.EquipWeaponByID(bestDrop.WeaponId);

        JObject pickup = new JObject
        {
            ["type"] = "gn_weapon_pickup",
            ["dropId"] = bestDropId,
            ["manual"] = false,
            ["botUserId"] = botUserId,
            ["botPos"] = new JObject { ["x"] = botPos.x, ["y"] = botPos.y, ["z"] = botPos.z }
        };
        if (!GameManager.instance.SendGameServerPayload(pickup))
        {
            wm.RemoveWeapon(bestDrop.WeaponId, true);
            Debug.LogWarning($"[WeaponDrop] Сервер не принял запрос подбора ботом оружия {bestDrop.WeaponId}.");
            return false;
        }

        ClientBotController bot = wm.GetComponent<ClientBotController>();
        if (bot != null && MultiplayerNetwork.allPlayers.TryGetValue(bot.BotPlayerId, out MultiplayerPlayer botPlayer))
            BombBotBrain.PublishBotShopLoadout(bot, botPlayer);

        RemoveDropVisual(bestDropId);
        return true;
    }

    private static int GetBotBestWeaponPrice(PlayerWeaponManager wm, WeaponClass slotClass)
    {
        // The highest price among weapons of the same class or primary slot; 0 when there are
        // none.
        if (wm?.PlayerInventory == null || GameManager.instance == null) return 0;
        int maxPrice = 0;
        for (int i = 0; i < wm.PlayerInventory.Count; i++)
        {
            var go = wm.PlayerInventory[i];
            var pw = go != null ? go.GetComponent<PlayerWeapon>() : null;
            if (pw == null) continue;
            if (pw.WeaponType1 != slotClass && !IsSamePrimarySlot(pw.WeaponType1, slotClass)) continue;
            maxPrice = Mathf.Max(maxPrice, GameManager.instance.GetBombModeWeaponPrice(pw.WeaponID));
        }
        return maxPrice;
    }

    private static bool IsSamePrimarySlot(WeaponClass a, WeaponClass b)
    {
        // Launcher is not part of the shared primary slot here.
        bool primA = a == WeaponClass.Rifle || a == WeaponClass.Sniper || a == WeaponClass.Shotgun
                     || a == WeaponClass.SubMachine || a == WeaponClass.LightMachine;
        bool primB = b == WeaponClass.Rifle || b == WeaponClass.Sniper || b == WeaponClass.Shotgun
                     || b == WeaponClass.SubMachine || b == WeaponClass.LightMachine;
        return primA && primB;
    }

    private string FindNearestDropId(Vector3 from, float radius)
    {
        // Without a weapon manager no drop qualifies. An enabled BoxCollider on the root lets
        // surface distance count. Example: a centre 3.5 units away with its box surface 3.0 away
        // falls inside the 3.25 radius.
        string bestId = null;
        float bestSq = radius * radius;
        PlayerMovementController pmc = GetLocalMovement();
        PlayerWeaponManager wm = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
        foreach (var kv in _activeDrops)
        {
            if (kv.Value == null) continue;
            if (!CanPickupDropNow(kv.Value)) continue;
            if (!CanLocalPickup(kv.Value.WeaponClass, kv.Value.WeaponId)) continue;
            if (wm == null) continue;

            Vector3 dropPos = kv.Value.transform.position;
            float sq = (dropPos - from).sqrMagnitude;
            BoxCollider bodyCollider = kv.Value.GetComponent<BoxCollider>();
            if (bodyCollider != null && bodyCollider.enabled)
            {
                Vector3 closestPoint = bodyCollider.ClosestPoint(from);
                sq = Mathf.Min(sq, (closestPoint - from).sqrMagnitude);
            }
            if (sq <= bestSq)
            {
                bestSq = sq;
                bestId = kv.Key;
            }
        }
        return bestId;
    }

    private static PlayerMovementController GetLocalMovement()
    {
        // The local player object is read from the network player's TagObject.
        if (MultiplayerNetwork.player == null) return null;
        GameObject go = MultiplayerNetwork.player.TagObject as GameObject;
        return go != null ? go.GetComponent<PlayerMovementController>() : null;
    }

    private static bool IsLocalPlayer(PlayerMovementController pmc)
    {
        if (pmc == null) return false;
        // Counts as local only when the player has a NetworkView that is owned here.
        NetworkView nv = pmc.GetComponent<NetworkView>();
        return nv != null && nv.isMine;
    }

    /// <summary>Точка в мире перед игроком для выброса оружия.</summary>
    private static Vector3 ComputeGameplayDropWorldPosition(PlayerMovementController pmc)
    {
        // Example: a player at the origin facing +z gives (0, 0.35, 0.5). A null controller gives
        // the origin.
        if (pmc == null) return Vector3.zero;
        Vector3 forward = pmc.transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.forward;
        forward.Normalize();
        return pmc.transform.position + forward * 0.5f + Vector3.up * 0.35f;
    }

    public static string GetLocalUserIdStatic() => GetLocalUserId();

    private static string GetLocalUserId()
    {
        // The network player's userId property comes first; otherwise the stored "UserID" integer
        // is used, and "0" when none is stored.
        if (MultiplayerNetwork.player != null && MultiplayerNetwork.player.CustomProperties.ContainsKey("userId"))
            return MultiplayerNetwork.player.CustomProperties["userId"].ToString();
        return SessionManager.GetStoredInt("UserID", 0).ToString();
    }

    private static WeaponClass ParseWeaponClass(string s)
    {
        // Parses case-insensitively, and numeric strings are accepted as well. Empty or unknown
        // names become Rifle.
        if (string.IsNullOrEmpty(s)) return WeaponClass.Rifle;
        try { return (WeaponClass)System.Enum.Parse(typeof(WeaponClass), s, true); }
        catch { return WeaponClass.Rifle; }
    }

    public static bool CanDropWeaponType(WeaponClass type)
    {
        // Special and Bomb never go through the normal drop path; melee needs verified dev access
        // with the "drop" feature.
        if (type == WeaponClass.Special || type == WeaponClass.Bomb) return false;
        if (type == WeaponClass.Melee)
            return DevModAccess.IsVerified && DevModAccess.HasFeature("drop");
        return true;
    }

    private static bool IsGrenadeWeaponId(int weaponId)
    {
        // Out-of-range ids count as not a grenade, which also keeps GrenadeKindFromWeaponId's
        // table lookup in range.
        if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null) return false;
        if (weaponId < 0 || weaponId >= GameManager.instance.AllGameWeapons.Length) return false;
        return GrenadeUtil.IsGrenadeWeapon(GameManager.instance.AllGameWeapons[weaponId]);
    }

    private static GrenadeKind GrenadeKindFromWeaponId(int weaponId)
    {
        if (!IsGrenadeWeaponId(weaponId)) return GrenadeKind.None;
        return GrenadeUtil.GetKind(GameManager.instance.AllGameWeapons[weaponId]);
    }
}
