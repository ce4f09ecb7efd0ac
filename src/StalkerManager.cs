/*
 * Client-side controller for the Stalker (SG) mode. It mirrors the phase, door stage and timer
 * that the game server pushes into OnServerSgState and OnServerSgTileRound, and turns them into
 * door states, stage areas, teleports, tile hazard windows, HUD syncs and respawns. Timing is kept
 * as absolute Time.unscaledTime deadlines, so the hazard and countdown queries only compare those
 * deadlines against the clock. Local hazard deaths, phantom steps and finish crossings go the
 * other way, as JSON payloads sent through GameManager. Update polls every frame for door
 * enforcement and tile ticks, while coroutines run delayed respawns, late-join teleports and the
 * two-frame phantom collider refresh.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;

/// <summary>
/// Per-scene singleton. The lifecycle methods, GetTilePaletteColor and OnServerSgState are virtual,
/// so a subclass can extend them.
/// </summary>
public class StalkerManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake. A later component destroys itself instead of replacing it, and
    /// Resolve falls back to a scene search while this is null.
    /// </summary>
    public static StalkerManager Instance { get; private set; }

    /// <summary>
    /// Raw phase name from the last server state. It stays empty until the first state arrives,
    /// which is exactly what IsSgPreMatchAwaitingServer tests. Every check against it ignores case.
    /// </summary>
    public string ServerPhase { get; private set; } = "";
    /// <summary>
    /// Server door stage as last received. The map only gets it when ShouldKeepDoorsClosed is
    /// false; otherwise stage 0 or all-closed is applied instead.
    /// </summary>
    public int DoorStage { get; private set; }
    /// <summary>
    /// -1 until the first tile round arrives.
    /// </summary>
    public int TileColorIndex { get; private set; } = -1;
    /// <summary>
    /// When the server sends a negative safe index, OnServerSgTileRound stores the colour index
    /// here instead.
    /// </summary>
    public int SafeTileIndex { get; private set; } = -1;
    /// <summary>
    /// Updated only when the server sends a non-negative count; ServerMatchReady changes in the
    /// same step.
    /// </summary>
    public int ServerPlayersInRoom { get; private set; }
    public bool ServerMatchReady { get; private set; }
    /// <summary>
    /// Incremented in OnLocalHazardHit for whichever of stage 3 or 4 is active. Reset by
    /// roundStart, by resetStats together with a phase change, or by the matching prep respawn
    /// reason.
    /// </summary>
    public int Stage3DeathsLocal { get; private set; }
    public int Stage4DeathsLocal { get; private set; }

    /// <summary>
    /// Also used as the delay for stage 4 and warmup hazard respawns in
    /// ScheduleStageRespawnIfNeeded, not only for stage 2.
    /// </summary>
    public const float Stage2RespawnSec = 10f;
    public const float Stage3PrepSec = 2f;
    /// <summary>
    /// Default stage 3 colour cycle: 9 s grace + 1 s active check + 1 s pause = 11 s, the value of
    /// Stage3TileColorCycleSec. OnServerSgTileRound can override each part.
    /// </summary>
    public const float Stage3TileGraceSec = 9f;
    public const float Stage3TileActiveSec = 1f;
    public const float Stage3TileBetweenSec = 1f;
    public const float Stage3TileColorCycleSec = 11f;
    /// <summary>Длительность этапа 3 на сервере (сек).</summary>
    public const float Stage3StageDurationSec = 120f;
    public const float Stage4PrepSec = 2f;
    /// <summary>
    /// Time between stage 4 starting (phase entry or a stage4_start respawn) and its tile hazards
    /// switching on.
    /// </summary>
    public const float Stage4TileGraceSec = 3f;
    /// <summary>Грация после респавна на этапе 3 после смерти от тайла (цвет уже идёт).</summary>
    public const float Stage3TileRespawnGraceSec = 4f;
    /// <summary>Грация после респавна на этапе 4 в зоне тайлов после смерти от фантома.</summary>
    public const float Stage4TileRespawnGraceSec = 5f;
    /// <summary>Грация от ловушек после пересечения финиша.</summary>
    public const float FinishCrossHazardGraceSec = 2.5f;

    /// <summary>
    /// Previous phase, used only to detect phase changes and to tell the transition fade where it
    /// is coming from.
    /// </summary>
    private string _lastServerPhase = "";
    /// <summary>
    /// Server milliseconds-left captured at _phaseMsLeftSnapshotAt. A value of -1 means no
    /// snapshot, and GetPhaseSecondsLeft then reads GameManager.RoundTimeLeft instead.
    /// </summary>
    private long _phaseMsLeftSnapshot = -1;
    private float _phaseMsLeftSnapshotAt;
    /// <summary>
    /// Absolute unscaled-time deadlines for the tile hazard window. float.MaxValue means unset:
    /// hazards stay off, and EnsureStage3TileHazardTiming is still allowed to initialise them.
    /// </summary>
    private float _tileHazardsEnableAt = float.MaxValue;
    private float _tileHazardsDisableAt = float.MaxValue;
    private float _tileRoundEndsAt = float.MaxValue;
    /// <summary>
    /// Pending timed respawn. A new hazard death stops it before scheduling another, so only one is
    /// ever queued.
    /// </summary>
    private Coroutine _respawnRoutine;
    private bool _pendingKnifeLoadout;
    /// <summary>
    /// Finish stages already reported this round. Cleared together with the death counters.
    /// </summary>
    private readonly HashSet<int> _localFinishedTriggers = new HashSet<int>();
    /// <summary>
    /// Only ever moved later by GrantFinishCrossGrace, never shortened.
    /// </summary>
    private float _finishCrossHazardGraceUntil;
    /// <summary>
    /// Becomes true on the first non-lobby phase or on roundStart. Reset when the phase changes
    /// back into a lobby phase.
    /// </summary>
    private bool _matchEverStarted;
    /// <summary>
    /// Next time Update may resync the tile HUD; it advances in steps of 0.15 s.
    /// </summary>
    private float _nextTileHudTick;
    /// <summary>
    /// Set when a stage 3 death waits for the next colour round instead of a timed respawn.
    /// </summary>
    private bool _waitingStage3RoundRespawn;
    /// <summary>
    /// Last stage name seen. Cleared on a change to warmup or waiting, but kept through
    /// warmup_countdown.
    /// </summary>
    private string _lastMatchPhase = "";
    /// <summary>
    /// Phase and door stage held while a transition fade plays. ApplyDeferredPhaseMapChanges
    /// consumes them once; null and -1 mean nothing is pending.
    /// </summary>
    private string _deferredPhaseForMap;
    private int _deferredDoorStageForMap = -1;

    /// <summary>
    /// The base class returns gray for every index.
    /// </summary>
    public virtual Color GetTilePaletteColor(int colorIndex) => Color.gray;

    /// <summary>
    /// Counts down locally from the last server snapshot so the HUD does not need a message every
    /// frame. For example, a 5000 ms snapshot taken 1.2 s ago gives (5000 - 1200) / 1000 = 3.8 s,
    /// clamped at zero. Unscaled time keeps the countdown running when timeScale changes.
    /// </summary>
    public float GetPhaseSecondsLeft()
    {
        if (_phaseMsLeftSnapshot >= 0)
        {
            float elapsedMs = (Time.unscaledTime - _phaseMsLeftSnapshotAt) * 1000f;
            return Mathf.Max(0f, (_phaseMsLeftSnapshot - elapsedMs) / 1000f);
        }
        return GameManager.instance != null ? GameManager.instance.RoundTimeLeft : 0f;
    }

    /// <summary>Прогрев до старта этапов (ожидание + обратный отсчёт).</summary>
    public bool IsSgLobbyPhase()
    {
        return IsSgLobbyPhaseName(ServerPhase);
    }

    /// <summary>Ожидание и обратный отсчёт.</summary>
    public static bool IsSgLobbyPhaseName(string phase)
    {
        return string.Equals(phase, "warmup", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSgWarmupPlayPhaseName(string phase)
    {
        return string.Equals(phase, "warmup", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase);
    }

    public bool IsSgWarmupPlayPhase()
    {
        return IsSgWarmupPlayPhaseName(ServerPhase);
    }

    /// <summary>Один из этапов паркура (двери, HUD этапа, радар).</summary>
    public bool IsAnyMatchStageActive()
    {
        return IsStage2Active() || IsStage3Active() || IsStage4Active()
               || IsStage3Prep() || IsStage4Prep();
    }

    /// <summary>Фаза матча ещё не пришла с сервера — двери не открывать.</summary>
    public bool IsSgPreMatchAwaitingServer()
    {
        return string.IsNullOrEmpty(ServerPhase) && IsActiveStalkerGameType() && !IsAnyMatchStageActive();
    }

    /// <summary>Предматч: прогрев / ожидание сервера.</summary>
    public bool IsSgPreMatchPlayPhase()
    {
        if (!IsActiveStalkerGameType())
            return false;

        var gm = GameManager.instance;
        if (gm != null && gm.MatchEnded)
            return false;
        if (IsAnyMatchStageActive())
            return false;
        return IsSgWarmupPlayPhase()
               || IsSgPreMatchAwaitingServer();
    }

    /// <summary>
    /// Doors stay shut only in Stalker mode, only while no stage or prep is running, and only in a
    /// lobby phase or before the first server phase. Update, ReapplyMapVisualState and
    /// ApplyPhaseMapChangesOnClient all follow this rule.
    /// </summary>
    public bool ShouldKeepDoorsClosed()
    {
        if (!IsActiveStalkerGameType())
            return false;
        if (IsAnyMatchStageActive())
            return false;
        return IsSgLobbyPhase() || IsSgPreMatchAwaitingServer();
    }

    /// <summary>
    /// Includes both prep names; used only to update _lastMatchPhase.
    /// </summary>
    private static bool IsSgMatchPhaseName(string phase)
    {
        return string.Equals(phase, "stage2", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "stage3", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "stage3_prep", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "stage4", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(phase, "stage4_prep", System.StringComparison.OrdinalIgnoreCase);
    }

    public bool IsStage2Active() => string.Equals(ServerPhase, "stage2", System.StringComparison.OrdinalIgnoreCase);
    public bool IsStage3Active() => string.Equals(ServerPhase, "stage3", System.StringComparison.OrdinalIgnoreCase);
    public bool IsStage4Active() => string.Equals(ServerPhase, "stage4", System.StringComparison.OrdinalIgnoreCase);
    public bool IsStage4Prep() => string.Equals(ServerPhase, "stage4_prep", System.StringComparison.OrdinalIgnoreCase);
    public bool IsStage3Prep() => string.Equals(ServerPhase, "stage3_prep", System.StringComparison.OrdinalIgnoreCase);

    public bool AreTileHazardsActive() => AreTileHazardsActiveFor(StalkerTileStage.Stage3);

    /// <summary>
    /// Stage 3 hazards are live only inside [enable, disable). Stage 4 hazards stay live from
    /// enable onward with no end. Example for stage 3 with default timing and a round starting at
    /// t=100: hazards are on for 109 &lt;= t &lt; 110. Any other stage value returns false.
    /// </summary>
    public bool AreTileHazardsActiveFor(StalkerTileStage stage)
    {
        if (stage == StalkerTileStage.Stage3)
            return IsStage3Active()
                   && Time.unscaledTime >= _tileHazardsEnableAt
                   && Time.unscaledTime < _tileHazardsDisableAt;
        if (stage == StalkerTileStage.Stage4)
            return IsStage4Active() && Time.unscaledTime >= _tileHazardsEnableAt;
        return false;
    }

    public bool IsInFinishCrossGrace() => Time.unscaledTime < _finishCrossHazardGraceUntil;

    /// <summary>
    /// Non-positive durations are ignored. Mathf.Max keeps a longer existing grace: with 3 s left,
    /// a new 2.5 s grant still leaves 3 s.
    /// </summary>
    public void GrantFinishCrossGrace(float sec)
    {
        if (sec <= 0f)
            return;
        _finishCrossHazardGraceUntil = Mathf.Max(
            _finishCrossHazardGraceUntil,
            Time.unscaledTime + sec);
    }

    public bool MatchEverStartedForHazards => _matchEverStarted;

    /// <summary>Грация до активации тайлов (сек), для UI.</summary>
    public float GetTileGraceSecondsLeft()
    {
        if (!IsStage3Active() && !IsStage4Active())
            return 0f;
        return Mathf.Max(0f, _tileHazardsEnableAt - Time.unscaledTime);
    }

    /// <summary>
    /// Seconds left in the stage 3 active-check window. Returns 0 before the window opens and after
    /// it closes.
    /// </summary>
    public float GetTileActiveCheckSecondsLeft()
    {
        if (!IsStage3Active())
            return 0f;
        if (Time.unscaledTime < _tileHazardsEnableAt)
            return 0f;
        return Mathf.Max(0f, _tileHazardsDisableAt - Time.unscaledTime);
    }

    /// <summary>До конца цикла цвета Stage3.</summary>
    public float GetTileRoundSecondsLeft()
    {
        // Returns 0 in any phase other than active stage 3, including stage 3 prep.
        if (!IsStage3Active())
            return 0f;
        return Mathf.Max(0f, _tileRoundEndsAt - Time.unscaledTime);
    }

    /// <summary>Prep этапов 3/4: заморозка до короткого отсчёта / старта.</summary>
    public bool IsStagePrepMovementLocked()
    {
        return IsStage3Prep() || IsStage4Prep();
    }

    /// <summary>Лазеры и смерть: прогрев и фазы матча (паркур), включая prep; конец матча — нет.</summary>
    public bool IsParkourHazardActive()
    {
        var gm = GameManager.instance;
        if (gm != null && gm.MatchEnded)
            return false;
        // SG до первой фазы матча (прогрев / ожидание): лазеры уже включены.
        if (IsSgPreMatchPlayPhase())
            return true;
        return IsStage2Active() || IsStage3Active() || IsStage4Active()
               || IsStage3Prep() || IsStage4Prep();
    }

    /// <summary>
    /// Used together with IsParkourHazardActive by OnLocalHazardHit. When that check fails (for
    /// example after match end), prep phases return false here, and any other phase falls back to
    /// GameManager's Stalker-mode MatchActive flag.
    /// </summary>
    public bool IsHazardDamagePhase()
    {
        if (IsParkourHazardActive())
            return true;
        if (string.Equals(ServerPhase, "stage3_prep", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(ServerPhase, "stage4_prep", System.StringComparison.OrdinalIgnoreCase))
            return false;
        var gm = GameManager.instance;
        return gm != null && gm.IsStalkerGameModeActive() && gm.MatchActive;
    }

    /// <summary>
    /// Every name except stage4 and stage4_prep maps to Stage3, including empty and lobby names.
    /// </summary>
    private static StalkerTileStage PhaseToTileStage(string phase)
    {
        if (string.Equals(phase, "stage4", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "stage4_prep", System.StringComparison.OrdinalIgnoreCase))
            return StalkerTileStage.Stage4;
        return StalkerTileStage.Stage3;
    }

    /// <summary>
    /// Area 3 for stage3 and its prep, 4 for stage4 and its prep, 0 for everything else. Skipped
    /// when no map controller resolves.
    /// </summary>
    private void ApplyStageAreasForPhase(string phase)
    {
        int area = 0;
        if (string.Equals(phase, "stage3", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(phase, "stage3_prep", System.StringComparison.OrdinalIgnoreCase))
            area = 3;
        else if (string.Equals(phase, "stage4", System.StringComparison.OrdinalIgnoreCase)
                 || string.Equals(phase, "stage4_prep", System.StringComparison.OrdinalIgnoreCase))
            area = 4;

        StalkerMapController.Resolve()?.ApplyStageArea(area);
    }

    /// <summary>
    /// Callback for the transition fade. The stored values are cleared before applying, so a
    /// repeated call does nothing.
    /// </summary>
    private void ApplyDeferredPhaseMapChanges()
    {
        if (string.IsNullOrEmpty(_deferredPhaseForMap))
            return;
        var phase = _deferredPhaseForMap;
        var stage = _deferredDoorStageForMap;
        _deferredPhaseForMap = null;
        _deferredDoorStageForMap = -1;
        ApplyPhaseMapChangesOnClient(phase, stage);
    }

    /// <summary>
    /// Applies the door stage first (0 while doors must stay closed), then the stage area, then the
    /// per-stage actions. The branch is picked from the current ServerPhase, not from the phase
    /// argument. OnServerSgState sets ServerPhase before its direct call; when this runs as the
    /// fade callback, ServerPhase may already hold a newer value.
    /// </summary>
    private void ApplyPhaseMapChangesOnClient(string phase, int doorStage)
    {
        var map = StalkerMapController.Resolve();
        var applyStage = ShouldKeepDoorsClosed() ? 0 : doorStage;
        Debug.Log($"[Stalker] doorStage apply {applyStage} (phase {phase}, srv={doorStage})");

        map?.ApplyDoorStage(applyStage, true);
        ApplyStageAreasForPhase(phase);

        if (IsStage3Prep())
        {
            // The tile count is reported on both stage 3 prep and stage 3 entry.
            StalkerTileRoundState.ReportStage3TileCountToServer();
            // Prep clears the hazard window to unset, so the stage 3 entry that follows can
            // initialise fresh timing.
            _tileHazardsEnableAt = float.MaxValue;
            StalkerTileRoundState.RefreshAllTileColors();
            StalkerMapController.TeleportLocalPlayerToStage3();
            ApplyStagePrepMovementLock(phase);
        }
        else if (IsStage3Active())
        {
            StalkerTileRoundState.ReportStage3TileCountToServer();
            // Only fills in timing if a tile round has not set it already.
            EnsureStage3TileHazardTiming(Stage3TileGraceSec, Stage3TileActiveSec, Stage3TileColorCycleSec);
            // Spawn protection is cancelled so stage tile hazards can reach the player from the
            // first active window.
            CancelLocalSpawnProtectionForStageHazards();
            StalkerTileRoundState.RefreshAllTileColors();
            BombModeUIController.Resolve()?.SyncSgTileHudTick(this);
        }
        else if (IsStage4Prep())
        {
            _tileHazardsEnableAt = float.MaxValue;
            StalkerTileRoundState.RefreshAllTileColors();
            StalkerMapController.TeleportLocalPlayerToStage4();
            // The refresh runs two frames later, after the teleport has settled; see
            // DeferredPhantomColliderRefresh.
            RequestDeferredPhantomColliderRefresh();
            ApplyStagePrepMovementLock(phase);
        }
        else if (IsStage4Active())
        {
            // Stage 4 has no disable time, so hazards run from here until the phase changes.
            _tileHazardsEnableAt = Time.unscaledTime + Stage4TileGraceSec;
            StalkerTileRoundState.RefreshAllTileColors();
            RequestDeferredPhantomColliderRefresh();
            ApplyStagePrepMovementLock(phase);
        }
    }

    /// <summary>
    /// GameManager's mode flag is checked first. Otherwise the room property gm decides: an exact
    /// "SG", or "Stalker" in any case.
    /// </summary>
    public static bool IsActiveStalkerGameType()
    {
        var gm = GameManager.instance;
        if (gm != null && gm.IsStalkerGameModeActive())
            return true;
        if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room?.CustomProperties != null 
            && MultiplayerNetwork.room.CustomProperties.ContainsKey("gm"))
        {
            var active = MultiplayerNetwork.room.CustomProperties["gm"]?.ToString() ?? "";
            return active == "SG" || active.Equals("Stalker", System.StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Returns the cached instance, or the result of a scene search. The search result is not
    /// stored in Instance.
    /// </summary>
    public static StalkerManager Resolve()
    {
        if (Instance != null)
            return Instance;
        return FindAnyObjectByType<StalkerManager>();
    }

    /// <summary>
    /// When another instance exists, only this component is destroyed, not its GameObject.
    /// </summary>
    protected virtual void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
    }

    /// <summary>
    /// Only the live singleton lifts the movement freeze and clears Instance, so a destroyed
    /// duplicate leaves both untouched.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (Instance != this) return;
        if (TallaFen.TS.Controls.PlayerInputManager.instance != null)
            TallaFen.TS.Controls.PlayerInputManager.instance.FreezeMovementOnly = false;
        Instance = null;
    }

    protected virtual void Start()
    {
        if (!IsActiveStalkerGameType())
            return;
        ReapplyMapVisualState();
    }

    /// <summary>После загрузки сцены локация могла сбросить двери — снова применить фазу/таймер с сервера.</summary>
    public void ReapplyMapVisualState()
    {
        if (!IsActiveStalkerGameType())
            return;
        // Skipped during a stage transition, because the fade callback applies the map state when
        // it runs.
        if (StalkerStageTransitionFade.IsTransitionActive)
            return;
        var map = StalkerMapController.Resolve();
        if (map == null)
            return;
        // Doors forced shut before the match; otherwise the server door stage is reapplied, then
        // the area for ServerPhase.
        if (ShouldKeepDoorsClosed())
            map.ForceAllDoorsClosed();
        else
            map.ApplyDoorStage(DoorStage, true);
        ApplyStageAreasForPhase(ServerPhase);
    }

    /// <summary>
    /// The handlers are subscribed only while the component is enabled. OnPlayerRespawn is also
    /// raised by this class in OnServerSgState and the late-join wait.
    /// </summary>
    protected virtual void OnEnable()
    {
        EventManager.StartListening("OnPlayerSpawn", HandlePlayerSpawn);
        EventManager.StartListening("OnPlayerRespawn", HandlePlayerRespawn);
    }

    protected virtual void OnDisable()
    {
        EventManager.StopListening("OnPlayerSpawn", HandlePlayerSpawn);
        EventManager.StopListening("OnPlayerRespawn", HandlePlayerRespawn);
    }

    /// <summary>
    /// Each frame in Stalker mode: lift the movement freeze, keep pre-match doors closed
    /// (throttled), tick stage 3 tiles only inside the active window, or tick stage 4 phantom
    /// crossings and colliders. Throttled HUD sync follows during any stage or prep.
    /// </summary>
    private void Update()
    {
        if (!IsActiveStalkerGameType())
            return;
        ApplyStagePrepMovementLock(ServerPhase);
        EnforcePreMatchDoorsClosed();

        if (IsStage3Active() && AreTileHazardsActiveFor(StalkerTileStage.Stage3))
            StalkerTileRoundState.TickGlobalTileHazard();
        else if (IsStage4Active())
        {
            StalkerStage4TilePlatform.TickPhantomCrossings();
            StalkerStage4TilePlatform.EnforceStage4PhantomCollidersIfNeeded();
        }

        if (Time.unscaledTime >= _nextTileHudTick
            && (IsStage3Active() || IsStage4Active() || IsStage3Prep() || IsStage4Prep()))
        {
            // With this 0.15 s step, the HUD and stage 4 collider checks run about seven times per
            // second.
            _nextTileHudTick = Time.unscaledTime + 0.15f;
            if (IsStage4Active() || IsStage4Prep())
                StalkerStage4TilePlatform.EnforceStage4PhantomCollidersIfNeeded();
            BombModeUIController.Resolve()?.SyncSgTileHudTick(this);
        }
    }

    /// <summary>
    /// Throttle for EnforcePreMatchDoorsClosed, which acts at most every 0.35 s.
    /// </summary>
    private float _nextPreMatchDoorEnforceAt;

    private Coroutine _phantomColliderRefreshRoutine;

    /// <summary>
    /// Re-closes doors while ShouldKeepDoorsClosed holds. If the map's last applied stage is
    /// nonzero it is reset to stage 0; otherwise all doors are forced closed again.
    /// </summary>
    private void EnforcePreMatchDoorsClosed()
    {
        if (!ShouldKeepDoorsClosed())
            return;
        if (Time.unscaledTime < _nextPreMatchDoorEnforceAt)
            return;
        _nextPreMatchDoorEnforceAt = Time.unscaledTime + 0.35f;
        var map = StalkerMapController.Resolve();
        if (map == null)
            return;

        if (map.LastAppliedDoorStage != 0)
            map.ApplyDoorStage(0, true);
        else
            map.ForceAllDoorsClosed();
    }

    /// <summary>
    /// Only ever clears FreezeMovementOnly. The outcome is the same for every phase value.
    /// </summary>
    private static void ApplyStagePrepMovementLock(string phase)
    {
        var input = TallaFen.TS.Controls.PlayerInputManager.instance;
        if (input == null)
            return;
        if (input.FreezeMovementOnly)
            input.FreezeMovementOnly = false;
    }

    /// <summary>
    /// Lookup order: GameManager's team, then the network player's team, then a random key. Without
    /// a GameManager, every call picks again, so two calls can disagree.
    /// </summary>
    public static string GetLocalSpawnTeamKey()
    {
        // Prefer the team already assigned (GameManager / network) over a random pick.
        if (GameManager.instance == null)
            return PickRandomSpawnTeamKey();

        if (GameManager.instance.CurrentTeam == MultiplayerTeams.Team.red)
            return "red";
        if (GameManager.instance.CurrentTeam == MultiplayerTeams.Team.blue)
            return "blue";

        if (MultiplayerNetwork.player != null)
        {
            var photonTeam = MultiplayerNetwork.player.GetTeam();
            if (photonTeam == MultiplayerTeams.Team.red)
                return "red";
            if (photonTeam == MultiplayerTeams.Team.blue)
                return "blue";
        }

        return PickRandomSpawnTeamKey();
    }

    /// <summary>
    /// TryAssignLocalSpawnTeam sets CurrentTeam, so on success GetLocalSpawnTeamKey returns that
    /// new team. On failure the lookup falls back to the existing team or a random key.
    /// </summary>
    private void HandlePlayerRespawn()
    {
        if (!IsActiveStalkerGameType() || GameManager.instance == null)
            return;
        TryAssignLocalSpawnTeam();
        GameManager.instance.SpawnPlayer(GetLocalSpawnTeamKey());
    }

    /// <summary>
    /// Hides the spawn menus and server panel, marks the player alive, and locks the cursor unless
    /// paused. It then teleports for prep phases and resyncs tiles and HUD for running stages.
    /// </summary>
    private void HandlePlayerSpawn()
    {
        if (!IsActiveStalkerGameType())
            return;

        var gm = GameManager.instance;
        var bombUi = BombModeUIController.Resolve();
        if (gm != null && InGameUI.instance != null)
        {
            if (InGameUI.instance.TDMSpawnMenu != null)
                InGameUI.instance.TDMSpawnMenu.SetActive(false);
            if (InGameUI.instance.DMSpawnMenu != null)
                InGameUI.instance.DMSpawnMenu.SetActive(false);
            if (InGameUI.instance.ServerInfoPanel != null)
                InGameUI.instance.ServerInfoPanel.SetActive(false);
            if (InGameUI.instance.TimerScoreHolder != null)
                InGameUI.instance.TimerScoreHolder.SetActive(true);
            gm.IsAlive = true;
            gm.HasTeam = true;
            gm.CanSpawn = true;
            InGameUI.instance.CanPause = true;
            InGameUI.instance.SetPlayerHudDeathMode(false);
            InGameUI.instance.SyncStalkerRadarVisibility();
            if (!InGameUI.instance.Paused)
                gm.SetCursorLock(true);
        }

        bombUi?.OnLocalPlayerHudSpawn();

        if (IsStage3Prep())
        {
            StalkerTileRoundState.RefreshAllTileColors();
            StalkerMapController.TeleportLocalPlayerToStage3();
            BombModeUIController.Resolve()?.SyncSgHudPanelsPublic(this);
        }
        else if (IsStage4Prep())
        {
            StalkerTileRoundState.RefreshAllTileColors();
            StalkerMapController.TeleportLocalPlayerToStage4();
            BombModeUIController.Resolve()?.SyncSgHudPanelsPublic(this);
        }
        else if (IsStage3Active() || IsStage4Active() || IsStage4Prep())
        {
            StalkerTileRoundState.RefreshAllTileColors();
            BombModeUIController.Resolve()?.SyncSgHudPanelsPublic(this);
        }

        // Cancelling first leaves one pending knife grant even when spawn events arrive in quick
        // succession.
        CancelInvoke(nameof(GrantKnifeLoadout));
        // Slight delay: respawn events fire during Instantiate before inventory weapons are ready.
        Invoke(nameof(GrantKnifeLoadout), 0.1f);
    }

    /// <summary>
    /// Target stage name for a late join. Emptied once it is consumed.
    /// </summary>
    private string _pendingLateJoinTeleport = "";
    private Coroutine _lateJoinTeleportRoutine;

    /// <summary>
    /// Null or empty targets are ignored. A running wait is stopped, so only the newest target is
    /// handled.
    /// </summary>
    public void ScheduleLateJoinTeleport(string target)
    {
        if (string.IsNullOrEmpty(target))
            return;
        _pendingLateJoinTeleport = target.Trim();
        if (_lateJoinTeleportRoutine != null)
            StopCoroutine(_lateJoinTeleportRoutine);
        _lateJoinTeleportRoutine = StartCoroutine(LateJoinTeleportWhenReady());
    }

    /// <summary>
    /// Polls each frame for up to 15 unscaled seconds. It waits out the map loading screen, then
    /// waits for a live local player object, assigning a team and raising OnPlayerRespawn on every
    /// frame the player is not alive. Only stage3 and stage4 targets teleport, but any target gets
    /// the knife loadout and the HUD reset.
    /// </summary>
    private IEnumerator LateJoinTeleportWhenReady()
    {
        const float timeout = 15f;
        float start = Time.unscaledTime;
        while (Time.unscaledTime - start < timeout)
        {
            // Leaving Stalker mode ends the wait without the timeout warning.
            if (!IsActiveStalkerGameType())
                yield break;

            var gmWait = GameManager.instance;
            if (gmWait == null || gmWait.IsMapLoadingScreenActive())
            {
                yield return null;
                continue;
            }

            var go = MultiplayerNetwork.player?.TagObject as GameObject;
            if (go == null || !gmWait.IsAlive)
            {
                TryAssignLocalSpawnTeam();
                if (!gmWait.IsAlive)
                    EventManager.TriggerEvent("OnPlayerRespawn");
                yield return null;
                continue;
            }

            // The target is read and cleared only once the player exists, so the timeout log can
            // still show it.
            var target = _pendingLateJoinTeleport;
            _pendingLateJoinTeleport = "";

            if (string.Equals(target, "stage4", System.StringComparison.OrdinalIgnoreCase))
            {
                StalkerMapController.TeleportLocalPlayerToStage4();
                StalkerTileRoundState.RefreshAllTileColors();
                RequestDeferredPhantomColliderRefresh();
            }
            else if (string.Equals(target, "stage3", System.StringComparison.OrdinalIgnoreCase))
            {
                StalkerMapController.TeleportLocalPlayerToStage3();
                StalkerTileRoundState.RefreshAllTileColors();
            }

            ApplyKnifeOnlyLoadout();
            BombModeUIController.Resolve()?.OnLocalPlayerHudSpawn();
            BombModeUIController.Resolve()?.SyncSgHudPanelsPublic(this);
            BombModeUIController.Resolve()?.HideWarmupUiForMatch();
            Debug.Log($"[Stalker] late join teleport -> {target}");
            _lateJoinTeleportRoutine = null;
            yield break;
        }

        _lateJoinTeleportRoutine = null;
        Debug.LogWarning($"[Stalker] late join teleport timeout target={_pendingLateJoinTeleport}");
    }

    /// <summary>
    /// Invoked from HandlePlayerSpawn 0.1 s after a spawn. Clears the pending flag and applies the
    /// knife-only loadout.
    /// </summary>
    private void GrantKnifeLoadout()
    {
        _pendingKnifeLoadout = false;
        ApplyKnifeOnlyLoadout();
    }

    /// <summary>
    /// Ignored while loading or before the scene is ready for server state. A negative
    /// playersInRoom leaves the count and ready flag unchanged. Timer priority: msLeftFromServer if
    /// non-negative, then phaseEndsAt read as Unix milliseconds against local UTC, otherwise no
    /// snapshot.
    /// </summary>
    public virtual void OnServerSgState(
        string phase,
        long phaseEndsAt,
        int doorStage,
        long msLeftFromServer,
        int playersInRoom,
        bool matchReady,
        bool roundStart,
        bool resetStats)
    {
        var gm = GameManager.instance;
        if (gm == null || gm.IsMapLoadingScreenActive())
            return;
        if (!MultiplayerNetwork.inRoom || !gm.IsStalkerModeSceneReadyForServerState())
            return;

        Debug.Log($"[Stalker] gn_sg_state phase={phase} doorStage={doorStage} players={playersInRoom} ready={matchReady} roundStart={roundStart}");

        gm.MatchActive = true;
        gm.GameTimeLimit = 0f;

        if (playersInRoom >= 0)
        {
            ServerPlayersInRoom = playersInRoom;
            ServerMatchReady = matchReady;
        }

        var previousPhase = _lastServerPhase;
        // Compares without case, so a change in letter case alone is not a phase change.
        var phaseChanged = !string.Equals(previousPhase, phase, System.StringComparison.OrdinalIgnoreCase);
        var deferredPhaseMapApply = false;
        // When a fade plays, the map update moves into the fade callback, and the stage 3 timing
        // set-up later in this call is skipped.
        if (phaseChanged
            && StalkerStageTransitionFade.ShouldPlayTransition(previousPhase, phase ?? ""))
        {
            _deferredPhaseForMap = phase ?? "";
            _deferredDoorStageForMap = doorStage;
            deferredPhaseMapApply = true;
            StalkerStageTransitionFade.PlayIfNeeded(previousPhase, phase ?? "", ApplyDeferredPhaseMapChanges);
        }

        // A null phase becomes empty, which reads as awaiting the server.
        _lastServerPhase = phase ?? "";
        ServerPhase = _lastServerPhase;
        if (!string.IsNullOrEmpty(ServerPhase) && IsSgMatchPhaseName(ServerPhase))
            _lastMatchPhase = ServerPhase;
        // Lobby names never mark the match as started; roundStart does so in any phase.
        if (!string.IsNullOrEmpty(ServerPhase) && !IsSgLobbyPhaseName(ServerPhase))
            _matchEverStarted = true;
        if (roundStart)
            _matchEverStarted = true;

        DoorStage = doorStage;
        gm.IsWarmup = IsSgLobbyPhase();

        if (msLeftFromServer >= 0)
        {
            _phaseMsLeftSnapshot = msLeftFromServer;
            _phaseMsLeftSnapshotAt = Time.unscaledTime;
            gm.RoundTimeLeft = msLeftFromServer / 1000f;
        }
        else if (phaseEndsAt > 0)
        {
            // Example: phaseEndsAt 1,000,060,000 with local now 1,000,000,000 gives 60000 ms, so
            // RoundTimeLeft is 60 s. An end time already in the past clamps to 0.
            long nowMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long ms = System.Math.Max(0, phaseEndsAt - nowMs);
            _phaseMsLeftSnapshot = ms;
            _phaseMsLeftSnapshotAt = Time.unscaledTime;
            gm.RoundTimeLeft = ms / 1000f;
        }
        else
        {
            _phaseMsLeftSnapshot = -1;
        }

        var map = StalkerMapController.Resolve();

        // Entering a lobby phase resets the started flag, shuts the doors and shows the warmup UI.
        // Entering any stage or prep hides that UI.
        if (phaseChanged && IsSgLobbyPhase())
        {
            _matchEverStarted = false;
            if (string.Equals(phase, "warmup", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "waiting", System.StringComparison.OrdinalIgnoreCase))
                _lastMatchPhase = "";
            map?.ForceAllDoorsClosed();
            BombModeUIController.Resolve()?.ForceShowWarmupUi();
        }
        else if (phaseChanged && (IsStage2Active() || IsStage3Active() || IsStage3Prep()
                                  || IsStage4Active() || IsStage4Prep()))
        {
            BombModeUIController.Resolve()?.HideWarmupUiForMatch();
        }

        // A missing map counts as changed, but every map call below is null-conditional.
        var doorStageChanged = map == null || doorStage != map.LastAppliedDoorStage;
        // Door priority: a full map apply on a phase change (unless deferred to the fade), a bare
        // door stage when only the stage changed and doors may open, otherwise forced closed while
        // they must stay shut.
        if (phaseChanged && !deferredPhaseMapApply)
            ApplyPhaseMapChangesOnClient(phase, doorStage);
        else if (!phaseChanged && doorStageChanged && !ShouldKeepDoorsClosed())
            map?.ApplyDoorStage(doorStage, true);
        else if (ShouldKeepDoorsClosed())
            map?.ForceAllDoorsClosed();

        // Lets a stage 3 state that arrives without a phase change still start the hazard timing.
        // The call only acts when timing is unset.
        if (IsStage3Active() && !deferredPhaseMapApply)
        {
            EnsureStage3TileHazardTiming(Stage3TileGraceSec, Stage3TileActiveSec, Stage3TileColorCycleSec);
        }

        // roundStart alone is enough to reset the stats, but resetStats also needs a phase change.
        if (roundStart || (resetStats && phaseChanged))
        {
            Stage3DeathsLocal = 0;
            Stage4DeathsLocal = 0;
            _localFinishedTriggers.Clear();
            InGameUI.instance?.ResetBombMatchScoreboard();
        }

        gm.Teambased = false;
        gm.CanSpawn = true;

        // Outside lobby phases, when no local player object exists, a new team is assigned and a
        // respawn requested.
        if (!IsSgLobbyPhase() && !gm.IsMapLoadingScreenActive()
                              && (MultiplayerNetwork.player?.TagObject as GameObject) == null)
        {
            TryAssignLocalSpawnTeam();
            EventManager.TriggerEvent("OnPlayerRespawn");
        }
    }

    /// <summary>
    /// Stores the colour and safe tile, then takes the stage from tilePhase (or ServerPhase when
    /// tilePhase is empty) and pushes the round to every tile. Zero or tiny durations fall back to
    /// the constants.
    /// </summary>
    public void OnServerSgTileRound(
        int colorIndex,
        int safeTileIndex,
        float displaySec,
        int[] tileColors,
        string tilePhase,
        bool phantomMode = false,
        int[] phantomTiles = null,
        int[] revealedTiles = null,
        int[] triggeredTiles = null,
        bool resetGrace = true,
        float roundCycleSec = 0f,
        float activeSec = 0f)
    {
        TileColorIndex = colorIndex;
        // A negative safe index falls back to the colour index.
        SafeTileIndex = safeTileIndex >= 0 ? safeTileIndex : colorIndex;
        var stage = PhaseToTileStage(string.IsNullOrEmpty(tilePhase) ? ServerPhase : tilePhase);

        // Phantom mode switches to the stage 4 area before the tiles are updated.
        if (phantomMode && stage == StalkerTileStage.Stage4)
            StalkerMapController.Resolve()?.ApplyStageArea(4);

        StalkerTileRoundState.ApplyRoundToAll(
            colorIndex, tileColors, stage, phantomMode, phantomTiles, revealedTiles, triggeredTiles);

        // Stage 3: цикл 11с = грация 9с + проверка 1с + пауза 1с. resetGrace=false — без сброса таймингов.
        if (!phantomMode && stage == StalkerTileStage.Stage3)
        {
            // Example: displaySec 6, activeSec 0 and roundCycleSec 0 give grace 6, active 1 and
            // cycle 6 + 1 + 1 = 8 s.
            float graceSec = displaySec > 0.5f ? displaySec : Stage3TileGraceSec;
            float activeCheck = activeSec > 0.05f ? activeSec : Stage3TileActiveSec;
            float cycleSec = roundCycleSec > 0.5f
                ? roundCycleSec
                : graceSec + activeCheck + Stage3TileBetweenSec;
            // Without a reset, timing is only filled in when unset, so a mid-round resend does not
            // shift the hazard window.
            if (!resetGrace)
            {
                if (IsStage3Active())
                    EnsureStage3TileHazardTiming(graceSec, activeCheck, cycleSec);
                return;
            }
            // A reset restarts the window from now, then BeginStage3ColorRound respawns a dead
            // player and teleports to stage 3.
            ApplyStage3TileRoundTiming(graceSec, activeCheck, cycleSec);
            _waitingStage3RoundRespawn = false;
            BeginStage3ColorRound();
            return;
        }

        // The phantom collider refresh runs only for a reset round in stage 4 phantom mode.
        if (!resetGrace)
            return;

        if (phantomMode && stage == StalkerTileStage.Stage4)
            RequestDeferredPhantomColliderRefresh();
    }

    /// <summary>Инициализация таймингов тайлов до первого gn_sg_tile_round.</summary>
    public void EnsureStage3TileHazardTiming(
        float graceSec,
        float activeSec,
        float cycleSec)
    {
        if (!IsStage3Active())
            return;
        if (_tileHazardsEnableAt < float.MaxValue)
            return;
        ApplyStage3TileRoundTiming(graceSec, activeSec, cycleSec);
        Debug.Log($"[Stalker] stage3 hazard timing init grace={graceSec}s active={activeSec}s");
    }

    /// <summary>
    /// Looks for PlayerStats on the local player's tagged object or its children, inactive ones
    /// included. Does nothing outside a room.
    /// </summary>
    private static void CancelLocalSpawnProtectionForStageHazards()
    {
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
            return;
        var go = MultiplayerNetwork.player.TagObject as GameObject;
        var stats = go != null
            ? (go.GetComponent<PlayerStats>() ?? go.GetComponentInChildren<PlayerStats>(true))
            : null;
        stats?.CancelSpawnProtectionForHazard();
    }

    /// <summary>
    /// Does nothing unless the component is active and enabled. A new request drops a refresh that
    /// is still pending.
    /// </summary>
    public void RequestDeferredPhantomColliderRefresh()
    {
        if (!isActiveAndEnabled)
            return;
        if (_phantomColliderRefreshRoutine != null)
            StopCoroutine(_phantomColliderRefreshRoutine);
        _phantomColliderRefreshRoutine = StartCoroutine(DeferredPhantomColliderRefresh());
    }

    /// <summary>
    /// The stage area is applied one frame later, and the phantom collider modes one frame after
    /// that, in that order.
    /// </summary>
    private IEnumerator DeferredPhantomColliderRefresh()
    {
        yield return null;
        StalkerMapController.Resolve()?.ApplyStageArea(4);
        yield return null;
        StalkerStage4TilePlatform.ApplyAllPhantomColliderModes(true);
        _phantomColliderRefreshRoutine = null;
    }

    /// <summary>
    /// Example at t=50 with 9/1/11: hazards enable at 59, disable at 60, and the round ends at 61.
    /// </summary>
    private void ApplyStage3TileRoundTiming(float graceSec, float activeSec, float cycleSec)
    {
        _tileHazardsEnableAt = Time.unscaledTime + graceSec;
        _tileHazardsDisableAt = _tileHazardsEnableAt + activeSec;
        _tileRoundEndsAt = Time.unscaledTime + cycleSec;
        Debug.Log($"[Stalker] stage3 round timing grace={graceSec}s active={activeSec}s cycle={cycleSec}s");
    }

    /// <summary>Сервер объявил новый раунд цвета: телепорт + старт тайм-линии цвета.</summary>
    public void BeginStage3ColorRound()
    {
        if (!IsStage3Active())
            return;

        var gmRoundColor = GameManager.instance;
        if (gmRoundColor != null && !gmRoundColor.IsAlive)
        {
            TryAssignLocalSpawnTeam();
            _pendingKnifeLoadout = true;
            gmRoundColor.SpawnPlayer(GetLocalSpawnTeamKey());
        }

        StalkerMapController.TeleportLocalPlayerToStage3();
        BombModeUIController.Resolve()?.EndSpectatorMode();
        BombModeUIController.Resolve()?.SyncSgTileHudTick(this);
        Debug.Log($"[Stalker] stage3 color round safe={SafeTileIndex} grace={Stage3TileGraceSec}s hazardsAt={_tileHazardsEnableAt - Time.unscaledTime:F1}");
    }

    /// <summary>Вызывается после OnPlayerRespawn (смерть Stage3 → ожидание респавна).</summary>
    public void OnStage3TileRoundRespawn()
    {
        _waitingStage3RoundRespawn = false;
        // Если игрок мёртв — респавн и старт цикла через BeginStage3ColorRound.
        if (GameManager.instance != null && !GameManager.instance.IsAlive)
            BeginStage3ColorRound();
    }

    /// <summary>После респавна на этапе 3 или 4 — пауза до ON/OFF раунда. Stage3: не сдвигать _tileHazardsDisableAt.</summary>
    public void GrantTileHazardRespawnGrace()
    {
        if (IsStage4Active())
        {
            _tileHazardsEnableAt = Time.unscaledTime + Stage4TileRespawnGraceSec;
            return;
        }
        if (IsStage3Active())
        {
            _tileHazardsEnableAt = Mathf.Max(
                _tileHazardsEnableAt,
                Time.unscaledTime + Stage3TileRespawnGraceSec);
        }
    }

    /// <summary>Этап 4: игрок наступил на фантомный тайл — сообщить серверу.</summary>
    public void ReportPhantomTileStepped(int globalTileIndex)
    {
        // Sends only in active stage 4 with a non-negative index, tagged with the current phase.
        if (!IsStage4Active() || globalTileIndex < 0)
            return;
        var ph = new JObject
        {
            ["type"] = "gn_sg_phantom_step",
            ["tileIndex"] = globalTileIndex,
            ["phase"] = ServerPhase ?? "",
        };
        GameManager.instance?.SendGameServerPayload(ph);
    }

    /// <summary>
    /// stage3_start, stage3_tile_round and stage4_start update timing or HUD and return without a
    /// mass respawn. Every other reason sets the knife flag, stops during loading, applies its own
    /// resets, respawns all players, and may then teleport two frames later.
    /// </summary>
    public void OnRoundRespawnFromServer(string reason)
    {
        Debug.Log($"[Stalker] gn_sg_respawn reason={reason}");
        if (string.Equals(reason, "stage3_start", System.StringComparison.OrdinalIgnoreCase))
        {
            // stage3_start restarts the colour window from now with the default 9/1/11 timing.
            ApplyStage3TileRoundTiming(Stage3TileGraceSec, Stage3TileActiveSec, Stage3TileColorCycleSec);
            _waitingStage3RoundRespawn = false;
            StalkerTileRoundState.RefreshAllTileColors();
            BombModeUIController.Resolve()?.SyncSgHudPanelsPublic(this);
            return;
        }
        if (string.Equals(reason, "stage3_tile_round", System.StringComparison.OrdinalIgnoreCase))
        {
            OnStage3TileRoundRespawn();
            return;
        }
        if (string.Equals(reason, "stage4_start", System.StringComparison.OrdinalIgnoreCase))
        {
            _tileHazardsEnableAt = Time.unscaledTime + Stage4TileGraceSec;
            StalkerTileRoundState.RefreshAllTileColors();
            BombModeUIController.Resolve()?.SyncSgHudPanelsPublic(this);
            return;
        }
        _pendingKnifeLoadout = true;
        if (GameManager.instance == null || GameManager.instance.IsMapLoadingScreenActive())
            return;
        if (string.Equals(reason, "stage2_start", System.StringComparison.OrdinalIgnoreCase))
        {
            _matchEverStarted = true;
            CleanupBattlefieldForMatchStart();
        }
        // The prep reasons zero that stage's death counter and leave hazards unset until the stage
        // begins.
        if (string.Equals(reason, "stage3_prep", System.StringComparison.OrdinalIgnoreCase))
        {
            Stage3DeathsLocal = 0;
            _tileHazardsEnableAt = float.MaxValue;
            StalkerTileRoundState.RefreshAllTileColors();
        }
        if (string.Equals(reason, "stage4_prep", System.StringComparison.OrdinalIgnoreCase))
        {
            Stage4DeathsLocal = 0;
            _tileHazardsEnableAt = float.MaxValue;
            StalkerTileRoundState.RefreshAllTileColors();
        }

        // Spectator mode ends after the mass respawn.
        GameManager.instance.RespawnAllPlayers();
        BombModeUIController.Resolve()?.EndSpectatorMode();
        StartCoroutine(TeleportStage3AfterRespawn(reason));
    }

    /// <summary>
    /// Waits two frames after RespawnAllPlayers before teleporting. Only the stage3_prep and
    /// stage4_prep reasons teleport; any other reason exits.
    /// </summary>
    private IEnumerator TeleportStage3AfterRespawn(string reason)
    {
        yield return null;
        yield return null;
        if (!IsActiveStalkerGameType())
            yield break;
        if (!string.Equals(reason, "stage3_prep", System.StringComparison.OrdinalIgnoreCase)
            && !string.Equals(reason, "stage4_prep", System.StringComparison.OrdinalIgnoreCase))
            yield break;
        if (string.Equals(reason, "stage4_prep", System.StringComparison.OrdinalIgnoreCase))
            StalkerMapController.TeleportLocalPlayerToStage4();
        else
            StalkerMapController.TeleportLocalPlayerToStage3();
        BombModeUIController.Resolve()?.OnLocalPlayerHudSpawn();
        BombModeUIController.Resolve()?.SyncSgHudPanelsPublic(this);
    }

    /// <summary>
    /// Clears battlefield leftovers and weapon drops when stage 2 starts.
    /// </summary>
    private static void CleanupBattlefieldForMatchStart()
    {
        BattlefieldCleanup.ClearBeforeRoundWarmup();
        WeaponDropManager.Instance?.ClearAllDrops();
    }

    public static string PickRandomSpawnTeamKey()
    {
        // 50/50 red vs blue.
        return Random.value < 0.5f ? "red" : "blue";
    }

    /// <summary>
    /// Needs Stalker mode, a network player in a room, and a scene ready for server state. Each
    /// call picks a new random team, replaces any current one, and reports it to the game server.
    /// </summary>
    public static bool TryAssignLocalSpawnTeam()
    {
        if (!IsActiveStalkerGameType() || MultiplayerNetwork.player == null || !MultiplayerNetwork.inRoom)
            return false;
        if (GameManager.instance != null && !GameManager.instance.IsStalkerModeSceneReadyForServerState())
            return false;

        // Генерируем 50/50 red vs blue.
        var spawnKey = PickRandomSpawnTeamKey();
        var team = spawnKey == "red" ? MultiplayerTeams.Team.red : MultiplayerTeams.Team.blue;
        MultiplayerNetwork.player.SetTeam(team);
        if (GameManager.instance != null)
        {
            GameManager.instance.CurrentTeam = team;
            GameManager.instance.HasTeam = true;
        }

        GameManager.instance?.ReportTeamToGameServer(spawnKey);
        return true;
    }

    /// <summary>
    /// Every weapon is removed, walking from the end so that removing an entry does not skip the
    /// one after it. The resolved knife is then given and the first inventory entry with
    /// WeaponType1 0 is equipped.
    /// </summary>
    public void ApplyKnifeOnlyLoadout()
    {
        if (!IsActiveStalkerGameType() || MultiplayerNetwork.player == null)
            return;
        var go = MultiplayerNetwork.player.TagObject as GameObject;
        if (go == null || GameManager.instance == null)
            return;
        var mgr = go.GetComponent<PlayerWeaponManager>();
        if (mgr == null)
            return;

        for (int i = mgr.PlayerInventory.Count - 1; i >= 0; i--)
        {
            var wgo = mgr.PlayerInventory[i];
            if (wgo == null)
                continue;
            var wp = wgo.GetComponent<PlayerWeapon>();
            if (wp == null)
                continue;
            mgr.RemoveWeapon(wp.WeaponID, false);
        }

        var knifeWeaponId = ResolvePlayerKnifeWeaponId();
        // A negative id means no knife could be resolved, and the inventory stays empty.
        if (knifeWeaponId >= 0)
            mgr.GiveWeaponWithState(knifeWeaponId, 1, 1, ResolveKnifeSkinId(knifeWeaponId));

        // Активировать нож: ищем type==0 (Knife) в инвентаре.
        for (int i = 0; i < mgr.PlayerInventory.Count; i++)
        {
            var pw = mgr.PlayerInventory[i]?.GetComponent<PlayerWeapon>();
            if (pw != null && pw.WeaponType1 == 0) // Knife
            {
                mgr.EquipWeapon(i);
                break;
            }
        }
    }

    /// <summary>
    /// Looks up the knife by weapon class first, then falls back to GameManager's default knife id.
    /// </summary>
    private static int ResolvePlayerKnifeWeaponId()
    {
        if (GameManager.instance == null)
            return -1;
        var fromClass = GameManager.instance.GetWeaponIDByClass(WeaponClass.Knife);
        if (fromClass >= 0)
            return fromClass;
        return GameManager.instance.DefaultKnifeWeaponId;
    }

    /// <summary>
    /// An allowedSkins entry wins, then an owned skin. Returns -1 when neither exists or the id is
    /// negative.
    /// </summary>
    private static int ResolveKnifeSkinId(int knifeWeaponId)
    {
        if (knifeWeaponId < 0 || Inventory.instance == null)
            return -1;
        if (Inventory.instance.allowedSkins.TryGetValue(knifeWeaponId, out var allowed) && allowed != null)
            return allowed.id;
        var skin = Inventory.instance.GetSkin(knifeWeaponId, out var isContains);
        if (!isContains || skin == null)
            return -1;
        return skin.id;
    }

    /// <summary>Локальная смерть от ловушки: урон себе через RPC + отчёт серверу и планирование респавна.</summary>
    public void OnLocalHazardHit(string hazardType, string debugSource = "")
    {
        var src = string.IsNullOrEmpty(debugSource) ? "?" : debugSource;
        Debug.Log($"SG_TRIG_KILL MGR enter type={hazardType} src={src} phase={ServerPhase}");

        if (DevModMenu.IsMenuOpen && DevModAccess.IsVerified)
        {
            Debug.Log($"SG_TRIG_KILL MGR abort dev-menu-open src={src}");
            return;
        }

        // Lower-cased only for the laser-immunity check. A blank type becomes the label "laser"
        // further down.
        var lt = string.IsNullOrWhiteSpace(hazardType) ? "" : hazardType.Trim().ToLowerInvariant();
        if (DevModMenu.SgLaserImmunityActive && lt == "laser")
        {
            Debug.Log($"SG_TRIG_KILL MGR abort dev-laser-immune src={src}");
            return;
        }

        if (!IsActiveStalkerGameType())
        {
            Debug.LogWarning($"SG_TRIG_KILL MGR abort not-sg-mode src={src}");
            return;
        }
        if (!IsParkourHazardActive() && !IsHazardDamagePhase())
        {
            Debug.LogWarning($"SG_TRIG_KILL MGR abort phase={ServerPhase} started={_matchEverStarted} src={src}");
            return;
        }
        if (MultiplayerNetwork.player == null)
        {
            Debug.LogWarning($"SG_TRIG_KILL MGR abort photon-player-null src={src}");
            return;
        }

        var go = MultiplayerNetwork.player.TagObject as GameObject;
        if (go == null)
        {
            Debug.LogWarning($"SG_TRIG_KILL MGR abort tagobject-null src={src}");
            return;
        }
        var stats = go.GetComponent<PlayerStats>() ?? go.GetComponentInChildren<PlayerStats>(true);
        if (stats == null)
        {
            Debug.LogWarning($"SG_TRIG_KILL MGR abort no-PlayerStats go={go.name} src={src}");
            return;
        }
        if (!stats.isAlive || stats.PlayerHealth <= 0)
        {
            Debug.LogWarning($"SG_TRIG_KILL MGR abort already-dead hp={stats.PlayerHealth} src={src}");
            return;
        }
        if (stats.PlayerPhotonView == null)
        {
            Debug.LogWarning($"SG_TRIG_KILL MGR abort no-NetworkView src={src}");
            return;
        }
        if (!stats.PlayerPhotonView.isMine)
        {
            Debug.LogWarning($"SG_TRIG_KILL MGR abort not-isMine view={stats.PlayerPhotonView.viewID} src={src}");
            return;
        }

        if (IsStage3Active())
            Stage3DeathsLocal++;
        else if (IsStage4Active())
            Stage4DeathsLocal++;

        var label = string.IsNullOrWhiteSpace(hazardType) ? "laser" : hazardType.Trim();
        // Always above current health. For example, hp 80 gives max(80, 100) + 100 = 200, and hp
        // 250 gives 350.
        int killDamage = Mathf.Max(stats.PlayerHealth, 100) + 100;
        // Spawn protection is cancelled before the damage RPC is sent.
        stats.CancelSpawnProtectionForHazard();
        Debug.Log($"SG_TRIG_KILL MGR RpcDamageSelf dmg={killDamage} label={label} hp={stats.PlayerHealth} armor={stats.PlayerArmor} spawnProt={stats.IsSpawnProtected} src={src}");
        PlayerStats.RpcDamageSelf(
            stats.PlayerPhotonView,
            killDamage,
            label,
            ignoreArmor: true,
            alertName: label
        );

        // Report the hazard death to the server.
        var deathPayload = new JObject
        {
            ["type"] = "gn_sg_hazard_death",
            ["hazardType"] = label,
            ["phase"] = ServerPhase ?? "",
        };
        GameManager.instance?.SendGameServerPayload(deathPayload);

        // Локальный планировщик возрождения по этапу.
        ScheduleStageRespawnIfNeeded();
        Debug.Log($"SG_TRIG_KILL MGR done sent server + respawn schedule src={src}");
    }

    /// <summary>
    /// Only finish 2 in stage 2 and finish 4 in stage 4 are phase-checked. Any other finishStage
    /// value goes to the server without a phase check. Each stage is sent once until the set is
    /// cleared.
    /// </summary>
    public void ReportFinishCrossed(int finishStage = 2)
    {
        if (!IsActiveStalkerGameType())
            return;

        if (finishStage == 2 && !IsStage2Active())
        {
            Debug.LogWarning($"[Stalker] finish score skip phase={ServerPhase}");
            return;
        }
        if (finishStage == 4 && !IsStage4Active())
        {
            Debug.LogWarning($"[Stalker] stage4 finish skip phase={ServerPhase}");
            return;
        }
        // _localFinishedTriggers отсекает повторные касания одного финиша.
        if (_localFinishedTriggers.Contains(finishStage))
            return;
        _localFinishedTriggers.Add(finishStage);

        var payload = new JObject
        {
            ["type"] = "gn_sg_finish",
            ["phase"] = ServerPhase ?? "",
            ["finishStage"] = finishStage,
        };
        GameManager.instance?.SendGameServerPayload(payload);
    }

    /// <summary>
    /// Stage 3 deaths wait for the next colour round instead of a timer. Stage 4, stage 2 and
    /// warmup deaths get a 10 s timed respawn. Prep phases and unknown phases schedule nothing.
    /// </summary>
    private void ScheduleStageRespawnIfNeeded()
    {
        if (_respawnRoutine != null)
        {
            StopCoroutine(_respawnRoutine);
            _respawnRoutine = null;
        }

        if (IsStage3Active())
        {
            _waitingStage3RoundRespawn = true;
            Debug.Log("[Stalker] stage3 death — ждём новый цвет (7 сек грация)");
            return;
        }

        if (IsStage4Active())
            _respawnRoutine = StartCoroutine(DelayedRespawnCoroutine(Stage2RespawnSec, "stage4_death"));
        else if (IsStage2Active())
            _respawnRoutine = StartCoroutine(DelayedRespawnCoroutine(Stage2RespawnSec, "stage2_death"));
        else if (IsSgWarmupPlayPhase())
            _respawnRoutine = StartCoroutine(
                DelayedRespawnCoroutine(Stage2RespawnSec, "warmup_hazard"));
    }

    /// <summary>
    /// After the delay, returns early if the player is already alive, for example after a server
    /// mass respawn. Otherwise it spawns with a new team, grants tile grace, teleports for stage 3
    /// or 4 phases, and ends spectator mode.
    /// </summary>
    private IEnumerator DelayedRespawnCoroutine(float delaySec, string reason)
    {
        yield return new WaitForSeconds(delaySec);
        _respawnRoutine = null;

        if (GameManager.instance == null || !IsActiveStalkerGameType())
            yield break;
        if (GameManager.instance.IsAlive)
            yield break;

        TryAssignLocalSpawnTeam();
        _pendingKnifeLoadout = true;
        GameManager.instance.SpawnPlayer(GetLocalSpawnTeamKey());

        // Runs after SpawnPlayer, so the grace is measured from the moment of the respawn.
        GrantTileHazardRespawnGrace();

        if (IsStage3Active() || IsStage3Prep())
            StalkerMapController.TeleportLocalPlayerToStage3();
        else if (IsStage4Active() || IsStage4Prep())
            StalkerMapController.TeleportLocalPlayerToStage4();

        BombModeUIController.Resolve()?.EndSpectatorMode();
    }
}
