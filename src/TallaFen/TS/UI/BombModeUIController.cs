/*
 * Drives the on-screen HUD for the bomb mode and the Stalker mode, and runs the camera used when
 * the local player watches teammates after death. LateUpdate is the hub: once CanSyncModeHud
 * passes, it either refreshes the Stalker widgets every frame or, about every 0.1 s, refreshes the
 * bomb widgets (lobby line, phase timer, scores, money, bomb indicators). Spectating starts in
 * BeginSpectatorMode, which collects living teammates, takes over one teammate's camera and
 * mirrors their weapon on an observer proxy. A maintenance coroutine re-checks targets every 0.12
 * s, and a generated orbit camera circles a planted bomb when nobody is left to watch. Visibility
 * and text caches skip repeated UI writes, so callers reset them before forcing a redraw.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.Controls;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Instance is set in Awake, so a later controller replaces an earlier one; Resolve searches
    /// the scene when Instance is empty. Beep steps are read from the highest threshold down: the
    /// last step whose floored threshold still covers the displayed seconds wins, and step 0 is the
    /// default above every threshold.
    /// </summary>
    public class BombModeUIController : MonoBehaviour
    {
        /// <summary>Секунды между бипами C4 по оставшемуся времени (ниже по списку — чаще писк).</summary>
        [Tooltip("Пороги бипов C4 — interval задаёт и паузу звука, и скорость анимации BombTimer.")]
        [SerializeField] private BombBeepStepConfig[] beepSteps = new[]
        {
            new BombBeepStepConfig { timeLeftAtOrBelow = 40f, interval = 2f },
            new BombBeepStepConfig { timeLeftAtOrBelow = 20f, interval = 1.1f },
            new BombBeepStepConfig { timeLeftAtOrBelow = 10f, interval = 0.65f },
            new BombBeepStepConfig { timeLeftAtOrBelow = 5f, interval = 0.35f },
            new BombBeepStepConfig { timeLeftAtOrBelow = 2f, interval = 0.15f }
        };

        /// <summary>
        /// Divided by the current step interval to give the BombTimer animator speed, for example 2
        /// / 0.35 ≈ 5.7, while 2 / 0.15 ≈ 13.3 is clamped to 12 by SetBombTimerAnimSpeed; values
        /// below 0.08 are raised to 0.08.
        /// </summary>
        [Tooltip("Длительность одного цикла анимации BombTimer при speed=1 (сек). Должна совпадать с клипом при interval=2.")]
        [SerializeField] private float bombTimerAnimReferenceInterval = 2f;
        /// <summary>
        /// OnDestroy clears this only while it still points at the destroyed controller, so a newer
        /// controller registered meanwhile stays registered.
        /// </summary>
        public static BombModeUIController Instance { get; private set; }

        /// <summary>Оверлей HUD (eg BombMode↔Stalker в одной сцене). Пусто — InGameUI.instance.</summary>
        public InGameUI HudOverride;
        /// <summary>
        /// Read on every access, so assigning HudOverride later takes effect at once; every HUD
        /// call in this class goes through this property.
        /// </summary>
        private InGameUI Hud => HudOverride != null ? HudOverride : InGameUI.instance;
        /// <summary>
        /// MoneyView is preferred when assigned; all show and hide calls for money act on this
        /// single object.
        /// </summary>
        private GameObject MoneyPanel => MoneyView != null ? MoneyView : PlayerMoneyPanel;

        [SerializeField] private GameObject BombCarrierPanel;
        [SerializeField] private Text BombCarrierNameText;

        /// <summary>
        /// Its activeSelf is read as state: SyncHudPanels and OnRoundMvpPanelHidden treat an active
        /// panel as the bomb status being shown, and only OnNewRoundStarted and the Stalker sync
        /// switch it off again.
        /// </summary>
        [SerializeField] private GameObject BombStatusPanel;
        [SerializeField] private Text BombStatusText;
        [SerializeField] private Image BombStatusImage;
        /// <summary>
        /// May be left empty: EnsureBombTimerAnimator fills it on first use from the animators
        /// under BombStatusPanel.
        /// </summary>
        [Tooltip("Animator на BombTimer (состояние BombTimer). Скорость = referenceInterval / interval из beepSteps.")]
        [SerializeField] private Animator BombTimerAnimator;

        /// <summary>
        /// Shown and refilled by ShowBombPlantProgress and UpdateBombPlantProgress; hidden on
        /// plant, defuse, explosion and in Stalker mode.
        /// </summary>
        public GameObject BombPlantProgressPanel;
        public Slider BombPlantProgressBar;
        public Text BombPlantProgressText;

        public GameObject WarmupPanel;
        public Text WarmupText;
        /// <summary>
        /// The last value SetWarmupPanelVisible pushed; a request equal to it is skipped, so
        /// methods that must force a redraw first set it to false or flip it.
        /// </summary>
        private bool _lastWarmupVisible;

        /// <summary>
        /// -1 means nothing drawn yet. The timer cache holds the last whole seconds written to the
        /// timer text.
        /// </summary>
        private int _cachedTimerFloorSec = -1;
        /// <summary>
        /// Holds the hash code of the last warmup line drawn, not seconds; -1 forces the next line
        /// through.
        /// </summary>
        private int _cachedWarmupFloorSec = -1;
        /// <summary>
        /// Per-team score caches let SyncTeamScoresLikeTdm rewrite a score text only when that
        /// team's score changes.
        /// </summary>
        private int _cachedRedRoundScore = -1;
        private int _cachedBlueRoundScore = -1;

        /// <summary>Верх: таймер; низ слева: $; низ справа: счёт (НЕ один холдер с timerScoreHolder).</summary>
        public GameObject MoneyView;
        /// <summary>
        /// AlertView is shared by three users: the outside-plant alert, the timed bomb-planted
        /// alert and the lobby banner shown to players without an alive in-team HUD.
        /// </summary>
        public GameObject AlertView;
        public Text AlertViewText;
        public string AlertOutsidePlantMessage = "Зайдите в зону установки бомбы (A или B).";
        /// <summary>
        /// Read through the static DebugSpectatorOnlyNoSpawn; it makes IsLocalPlayerSpectating
        /// report true regardless of spectator state, and BeginDebugSpectatorObserve does nothing
        /// without it.
        /// </summary>
        [Tooltip("Не спавнить локального игрока — сразу наблюдение за тиммейтами (для отладки спектатора).")]
        public bool debugSpectatorOnlyNoSpawn;

        public GameObject PlayerMoneyPanel;
        public Text PlayerMoneyText;
        public Image BombPlantedIndicator;
        public GameObject BombOwnerIndicator;

        /// <summary>
        /// Set by SuppressMatchOverlayHud and cleared only by ResetMatchOverlaySuppression; while
        /// it is set ShouldBlockWarmupPanel returns true and the warmup panel stays hidden.
        /// </summary>
        private bool _matchEndOverlaySuppressed;
        /// <summary>
        /// True between OnRoundMvpPanelShown and OnRoundMvpPanelHidden (or a new round); the two
        /// flags after it let SyncHudPanels reapply the hidden holders only when the bomb-planted
        /// state changes.
        /// </summary>
        private bool _roundMvpHudActive;
        private bool _roundMvpHudBombState;
        private bool _roundMvpHudStateApplied;
        /// <summary>
        /// Handle of the hide timer for the outside-plant alert; restarted on each new alert so the
        /// newest one gets its full duration.
        /// </summary>
        private Coroutine _alertHideRoutine;
        /// <summary>
        /// Separate hide timer for ShowTimedAlert messages; both timers switch off the same
        /// AlertView.
        /// </summary>
        private Coroutine _bombPlantedAlertRoutine;
        private const float BombPlantedAlertDurationSec = 3f;
        /// <summary>
        /// While true, HideBombPlantedAlertAfter leaves AlertView visible; SyncBombStatusAlert and
        /// ClearBombPlantedAlert reset it.
        /// </summary>
        private bool _bombAlertActive;

        /// <summary>
        /// Set when ForceShowWarmupUi runs before the HUD can sync; LateUpdate consumes it on the
        /// first tick where CanSyncModeHud passes and resets the warmup caches so the normal sync
        /// redraws the panel.
        /// </summary>
        private bool _deferForceWarmup;

        public static bool DebugSpectatorOnlyNoSpawn =>
            Instance != null && Instance.debugSpectatorOnlyNoSpawn;

        /// <summary>Наблюдение за тиммейтом — локального игрока нет (debug или мёртвый).</summary>
        public static bool IsLocalPlayerSpectating()
        {
            // Order matters: the debug flag wins first, then a controller that is not spectating
            // reports false, and an active spectator counts only while the local player is dead or
            // GameManager is missing.
            var bm = Instance;
            if (bm == null)
                return false;
            if (DebugSpectatorOnlyNoSpawn)
                return true;
            if (!bm._spectatorActive)
                return false;
            var gm = GameManager.instance;
            return gm == null || !gm.IsAlive;
        }

        private void Awake()
        {
            // Registered before panels are hidden, so code reacting to the hiding can already
            // reach Instance.
            Instance = this;
            // Hides scene-authored panels before the first sync and seeds the visibility caches.
            EnsureBmHudPanelsHidden();
            WireSpectatorButtons();
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            if (_alertHideRoutine != null)
                StopCoroutine(_alertHideRoutine);
            // EndSpectatorMode gives back the cameras that spectating switched off; without it
            // they would stay disabled after this object is gone.
            if (_spectatorActive)
                EndSpectatorMode();
            _deferForceWarmup = false;
        }

        private void Update()
        {
            // Leaves spectating as soon as the match falls back into a lobby phase; LateUpdate and
            // UpdateSpectatorCamera repeat the same check.
            if (_spectatorActive && !IsSpectatorMatchPhase())
                EndSpectatorMode();

            if (_spectatorActive && PlayerInputManager.instance != null)
            {
                // Гасим ввод мыши во время наблюдения.
                PlayerInputManager.instance.MouseX = 0f;
                PlayerInputManager.instance.MouseY = 0f;
            }
            // Q and E cycle through teammates only while at least one target exists.
            if (!_spectatorActive || _spectatorNoTargets) return;
            if (PlayerInputManager.PcKeyDown(KeyCode.Q)) SpectatorPrevious();
            if (PlayerInputManager.PcKeyDown(KeyCode.E)) SpectatorNext();
        }

        private void LateUpdate()
        {
            if (_spectatorActive && !IsSpectatorMatchPhase())
                EndSpectatorMode();

            // Runs before the HUD gate, so the spectator camera keeps following even on frames
            // when CanSyncModeHud fails, such as during the map loading screen.
            UpdateSpectatorCamera();
            if (!CanSyncModeHud())
                return;

            // Consumes the deferred ForceShowWarmupUi request: clearing both caches makes the
            // syncs below push the warmup panel and its text anew.
            if (_deferForceWarmup)
            {
                _deferForceWarmup = false;
                _lastWarmupVisible = false;
                _cachedWarmupFloorSec = -1;
            }

            // The Stalker branch runs every frame without the 0.1 s throttle and hides all
            // bomb-only widgets each time, so nothing from bomb mode can stay on screen there.
            if (GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive())
            {
                var sgLate = StalkerManager.Instance;
                if (sgLate == null)
                    return;
                SyncSgWarmupPanel(sgLate);
                SyncSgHudPanels(sgLate);
                SyncSgPhaseTimer(sgLate);
                SyncSgScoreboard();
                SetBmOverlayVisible(MoneyPanel, false);
                if (BombStatusPanel != null)
                    BombStatusPanel.SetActive(false);
                if (BombCarrierPanel != null)
                    BombCarrierPanel.SetActive(false);
                if (BombOwnerIndicator != null)
                    BombOwnerIndicator.SetActive(false);
                // While spectating, the player HUD is left to the spectator logic and only the
                // radar and controls refresh runs.
                if (_spectatorActive)
                {
                    KeepSpectatorCombatHudHidden();
                    return;
                }
                if (CanUsePlayerHudWidgets())
                    SyncPlayerHudCombatVisibility();
                return;
            }

            // Checks the game type load name again, so bomb widgets never sync for other modes.
            if (!CanSyncBombHud())
                return;
            var lateLogic = BombManager.Instance;
            if (lateLogic == null)
                return;
            // The throttle uses unscaled time, so a changed time scale does not slow the HUD; at
            // 60 fps the block below runs about every sixth frame.
            bool hudSyncTick = Time.unscaledTime >= _bmHudSyncAt;
            if (hudSyncTick)
                _bmHudSyncAt = Time.unscaledTime + 0.1f;
            if (hudSyncTick)
            {
                SyncWarmupPanel(lateLogic);
                SyncHudPanels(lateLogic);
                SyncPhaseTimer(lateLogic);
                SyncTeamScoresLikeTdm();
                SyncMoney();
                SyncBombPlantedIndicator();
                SyncBombOwnerIndicator();
                SyncBombStatusAlert();
                TryAutoStartSpectatorForLateJoin(lateLogic);
                // Beep-driven animator speed is only updated while the bomb is planted;
                // OnBombDefused and OnBombExploded reset it to 1.
                if (GameManager.instance.IsBombPlanted)
                    SyncBombTimerAnimFromBeepSteps(lateLogic.GetBombSecondsLeft());
            }

            // Runs every frame outside the throttle; KeepSpectatorCombatHudHidden throttles itself
            // to 0.2 s.
            if (_spectatorActive)
            {
                KeepSpectatorCombatHudHidden();
                return;
            }
            if (CanUsePlayerHudWidgets())
                SyncPlayerHudCombatVisibility();
        }

        /// <summary>Поздний вход мёртвым: сразу спектатор за живыми тиммейтами.</summary>
        private void TryAutoStartSpectatorForLateJoin(BombManager logic)
        {
            // Called on every throttled tick, so a player who fails one check (for example while
            // the killer panel is open) is retried 0.1 s later.
            if (_spectatorActive)
                return;
            if (logic == null || logic.IsBombLobbyPhase())
                return;
            if (GameManager.instance == null || GameManager.instance.IsAlive)
                return;
            if (!GameManager.instance.HasTeam)
                return;
            // The killer info panel takes priority; spectating starts only after it is closed.
            if (Hud != null && Hud.KillerInfoPanel != null && Hud.KillerInfoPanel.activeSelf)
                return;
            // The teammate check is cached for 0.45 s, so a freshly spawned teammate can take that
            // long to count.
            if (!HasAliveTeammatesForLocalPlayer())
                return;
            BeginSpectatorMode();
        }

        private static bool IsSoloInRoom()
        {
            // Waiting and solo lobbies both show the waiting line and skip the line cache.
            return BombManager.IsSoloBmLobby();
        }

        private void SetWarmupPanelVisible(bool show, string reason)
        {
            // Match-end blocking overrides any show request, including ones from the Stalker
            // hints.
            if (show && ShouldBlockWarmupPanel())
                show = false;
            if (WarmupPanel == null)
                return;
            // The cache is updated even when the show below is skipped because the HUD cannot
            // sync, so an identical later request is ignored until a caller resets
            // _lastWarmupVisible.
            if (show == _lastWarmupVisible)
                return;
            _lastWarmupVisible = show;
            // Hides are always applied; shows need the mode HUD ready.
            if (CanSyncModeHud() || !show)
                SetBmOverlayVisible(WarmupPanel, show);
            BmDiag.Log("ui_warmup", "WarmupPanel → " + (show ? "ON" : "OFF") + " (" + reason + ")");
        }

        private bool ShouldBlockWarmupPanel()
        {
            // Any one of the match-end signals blocks the panel; the checks run from cheapest to
            // the HUD's own flow queries.
            if (_matchEndOverlaySuppressed)
                return true;
            if (GameManager.instance != null && GameManager.instance.MatchEnded)
                return true;
            var hud = Hud;
            if (hud == null)
                return false;
            if (hud.IsMatchEndFlowActive())
                return true;
            if (hud.IsEndGamePanelVisible())
                return true;
            if (hud.IsMvpPanelActive)
                return true;
            if (hud.IsMatchEndPresentationBeforeResults())
                return true;
            return false;
        }

        private void ForceHideWarmupPanel(string reason)
        {
            // Marking the panel as shown lets a later SetWarmupPanelVisible(false) pass the change
            // check, while a SetWarmupPanelVisible(true) is treated as no change.
            _lastWarmupVisible = true;
            _cachedWarmupFloorSec = -1;
            if (IsLive(WarmupPanel))
                SetBmOverlayVisible(WarmupPanel, false);
            BmDiag.Log("ui_warmup", "WarmupPanel → OFF (" + reason + ")");
        }

        private string BuildWarmupLine(BombManager logic, string ph, bool waiting, bool warmup, bool warmupCountdown)
        {
            // The money suffix is empty in the waiting phase and for players whose combat HUD is
            // visible.
            var moneySuffix = BuildWarmupMoneySuffix(ph);
            if (waiting || IsSoloInRoom())
                return "Ожидание игроков..." + moneySuffix;
            // Seconds are rounded up, so 2.3 s left reads 3 and only exactly 0 switches to the
            // start text.
            if (warmupCountdown)
            {
                float leftCd = logic != null ? logic.GetPhaseSecondsLeft()
                    : GameManager.instance != null ? GameManager.instance.RoundTimeLeft : 0f;
                int secsCd = Mathf.CeilToInt(Mathf.Max(0f, leftCd));
                return (secsCd > 0 ? $"Старт: {secsCd}" : "Старт!") + moneySuffix;
            }
            // Any phase other than waiting or countdown falls through to the warmup line; without
            // a BombManager the round time from GameManager is used.
            float left = logic != null ? logic.GetPhaseSecondsLeft()
                : GameManager.instance != null ? GameManager.instance.RoundTimeLeft : 0f;

            int secs = Mathf.CeilToInt(Mathf.Max(0f, left));
            return (secs > 0 ? $"Разминка: {secs} с" : "Разминка") + moneySuffix;
        }

        private void SyncWarmupPanel(BombManager logic)
        {
            // At match end the panel is hidden by force and nothing else runs.
            if (ShouldBlockWarmupPanel())
            {
                ForceHideWarmupPanel("match end block");
                return;
            }
            if (WarmupPanel == null && !_warnedMissingWarmupPanel)
            {
                _warnedMissingWarmupPanel = true;
                Debug.LogWarning("[BOM_LOGS] WarmupPanel не привязан в BombModeUIController!");
            }
            // A missing manager or phase becomes an empty string, which IsLobbyPhase then resolves
            // through the manager.
            string ph = logic != null ? logic.ServerPhase ?? "" : "";
            bool waiting = string.Equals(ph, "waiting", System.StringComparison.OrdinalIgnoreCase);
            bool warmup = string.Equals(ph, "warmup", System.StringComparison.OrdinalIgnoreCase);
            bool warmupCountdown = string.Equals(ph, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase);
            // Solo lobbies with no phase count as lobby, so a lone player still sees the waiting
            // line.
            bool showWarmup = ShouldShowBmLobbyUi(ph, logic);

            // Lobby UI and spectating exclude each other, so entering a lobby phase ends
            // spectating.
            if (showWarmup && _spectatorActive)
                EndSpectatorMode();

            if (WarmupPanel != null && WarmupText != null)
                SetWarmupPanelVisible(showWarmup, $"phase={ph} waiting={waiting} warmup={warmup} cd={warmupCountdown}");

            // Outside the lobby the cache is cleared so the next lobby entry redraws immediately,
            // and any banner text is removed.
            if (!showWarmup)
            {
                _cachedWarmupFloorSec = -1;
                ClearLobbyBanner();
                return;
            }

            // The line includes the rounded seconds and the money suffix, so its hash changes
            // whenever either changes.
            string line = BuildWarmupLine(logic, ph, waiting, warmup, warmupCountdown);
            // При ожидании (waiting) кэш не используется — строка перерисовывается каждый раз.
            if (waiting || IsSoloInRoom())
                _cachedWarmupFloorSec = -1;
            else
            {
                // Example: two ticks inside the same second produce the same line and the same
                // hash, so the second tick writes nothing.
                int cacheKey = line.GetHashCode();
                if (cacheKey == _cachedWarmupFloorSec)
                    return;
                _cachedWarmupFloorSec = cacheKey;
            }

            // Alive players in a team get the text in WarmupText; everyone else gets it on the
            // AlertView banner.
            if (CanUsePlayerHudWidgets())
            {
                ClearLobbyBanner();
                SafeSetText(WarmupText, line);
            }
            else
            {
                SyncLobbyBanner(line, true);
            }
        }

        /// <summary>
        /// Both start as shown, matching EnsureBmHudPanelsHidden, so the first hide request reaches
        /// the HUD while a first show is skipped.
        /// </summary>
        private bool _lastTimerHolderVisible = true;
        private bool _lastScoreHolderVisible = true;

        private void SetTimerHolderVisible(bool show, string reason)
        {
            // Returning before the cache is written keeps the request open to retry once the HUD
            // exists.
            var hud = Hud;
            if (hud == null || hud.TimerHolder == null)
                return;
            if (show == _lastTimerHolderVisible)
                return;
            // Recorded before the HUD call, so the log below fires once per real change.
            _lastTimerHolderVisible = show;
            hud.SetTimerHolderVisible(show);
            BmDiag.Log("ui_timer", "TimerHolder → " + (show ? "ON" : "OFF") + " (" + reason + ")");
        }

        private void SetTimerScoreHolderVisible(bool show, string reason)
        {
            var hud = Hud;
            if (hud == null || hud.TimerScoreHolder == null)
                return;
            // A show request is lowered to a hide when the HUD refuses the score holder, and the
            // comparison uses the lowered value.
            if (show && !ShouldShowMatchScoreHud())
                show = false;
            if (show == _lastScoreHolderVisible)
                return;
            _lastScoreHolderVisible = show;
            hud.SetTimerScoreHolderVisible(show);
            BmDiag.Log("ui_score", "TimerScoreHolder → " + (show ? "ON" : "OFF") + " (" + reason + ")");
        }

        private bool ShouldShowMatchScoreHud()
        {
            var hud = Hud;
            return hud != null && hud.CanShowTimerScoreHolder();
        }

        public void SuppressMatchScoreHud()
        {
            SuppressMatchOverlayHud();
        }

        public void SuppressMatchOverlayHud()
        {
            // Setting both caches to true before requesting false guarantees the hides reach the
            // HUD even if a hidden state was already recorded.
            _matchEndOverlaySuppressed = true;
            _lastScoreHolderVisible = true;
            SetTimerScoreHolderVisible(false, "match end suppress");
            _lastTimerHolderVisible = true;
            SetTimerHolderVisible(false, "match end suppress");
            var hud = Hud;
            // The score panel is switched off directly, outside the cached holder path.
            if (hud != null && hud.TimerScorePanel != null)
                SafeSetActive(hud.TimerScorePanel, false);
            ForceHideWarmupPanel("match end suppress");
        }

        /// <summary>Вызывать при входе в НОВЫЙ матч (свежий BombManager). НЕ вызывать из InGameUI.ResetHealthUI — тот сбрасывает блокировку рано.</summary>
        public void ResetMatchOverlaySuppression()
        {
            // Only clears the flag; HUD elements reappear through the next syncs or
            // OnNewRoundStarted.
            _matchEndOverlaySuppressed = false;
        }

        private void SyncHudPanels(BombManager logic)
        {
            string ph = logic != null ? logic.ServerPhase ?? "" : "";
            bool waiting = string.Equals(ph, "waiting", System.StringComparison.OrdinalIgnoreCase);
            bool warmup = string.Equals(ph, "warmup", System.StringComparison.OrdinalIgnoreCase);
            bool warmupCountdown = string.Equals(ph, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase);
            // True whenever the HUD refuses the score holder, as during an MVP or match-end
            // overlay.
            bool mvpOverlayBlocks = !ShouldShowMatchScoreHud();
            bool localInGame = GameManager.instance != null && GameManager.instance.HasTeam;
            bool bombPlanted = GameManager.instance != null && GameManager.instance.IsBombPlanted;

            // During the round MVP overlay both holders stay hidden and the normal rules below are
            // skipped.
            if (_roundMvpHudActive)
            {
                // Reapplied only on the first pass or when the planted state flips.
                if (!_roundMvpHudStateApplied || _roundMvpHudBombState != bombPlanted)
                {
                    ApplyRoundMvpHudState(bombPlanted);
                    _roundMvpHudBombState = bombPlanted;
                    _roundMvpHudStateApplied = true;
                }
                return;
            }

            // Switched on here when the bomb is planted but never switched off by this method.
            if (bombPlanted && BombStatusPanel != null && !BombStatusPanel.activeSelf)
            {
                BombStatusPanel.SetActive(true);
                BmDiag.Log("ui_bomb", "BombStatusPanel → ON (бомба заложена)");
            }

            bool bombStatusVisible = bombPlanted || (BombStatusPanel != null && BombStatusPanel.activeSelf);

            // Example: in a live phase for a player with a team, with the MVP overlay up, the
            // timer is hidden unless the bomb is planted, in which case it shows anyway.
            bool showTimer = localInGame
                && !waiting && !warmup && !warmupCountdown
                && (!mvpOverlayBlocks || bombPlanted);

            SetTimerHolderVisible(showTimer,
                $"phase={ph} team={localInGame} bomb={bombStatusVisible} mvp={mvpOverlayBlocks}");
            // The score holder follows the overlay alone, regardless of phase or team.
            SetTimerScoreHolderVisible(!mvpOverlayBlocks,
                mvpOverlayBlocks ? "MVP panel hide" : "scores visible");
        }

        /// <summary>InGameUI зовёт при показе inGameMessagePanel (MVP).</summary>
        public void OnRoundMvpPanelShown()
        {
            // Applied immediately rather than waiting for the next throttled SyncHudPanels.
            _roundMvpHudActive = true;
            // Starting from a not-planted state makes SyncHudPanels reapply once if the bomb is in
            // fact planted.
            _roundMvpHudBombState = false;
            _roundMvpHudStateApplied = false;
            ApplyRoundMvpHudState(false);
            _roundMvpHudStateApplied = true;
        }

        private void ApplyRoundMvpHudState(bool bombPlanted)
        {
            // Both holders are hidden whatever the planted state is.
            SetTimerScoreHolderVisible(false, "MVP panel shown");
            SetTimerHolderVisible(false, "MVP panel shown");
        }

        public void OnRoundMvpPanelHidden()
        {
            // Read before the MVP flags are cleared, though it only feeds the timer rule below.
            bool bombPlanted = GameManager.instance != null && GameManager.instance.IsBombPlanted;
            _roundMvpHudActive = false;
            _roundMvpHudStateApplied = false;
            // If the HUD still refuses the score holder the match is ending, so the full overlay
            // suppression runs instead of restoring widgets.
            if (!ShouldShowMatchScoreHud())
            {
                SuppressMatchScoreHud();
                return;
            }

            // Recording both as hidden lets the show requests below pass the change check.
            _lastScoreHolderVisible = false;
            _lastTimerHolderVisible = false;
            var logic = BombManager.Instance;
            string ph = logic != null ? logic.ServerPhase ?? "" : "";
            bool waiting = string.Equals(ph, "waiting", System.StringComparison.OrdinalIgnoreCase);
            bool warmup = string.Equals(ph, "warmup", System.StringComparison.OrdinalIgnoreCase);
            bool warmupCountdown = string.Equals(ph, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase);
            bool bombStatusVisible = bombPlanted || (BombStatusPanel != null && BombStatusPanel.activeSelf);
            bool localInGame = GameManager.instance != null && GameManager.instance.HasTeam;

            SetTimerScoreHolderVisible(true, "MVP panel hidden");
            // Here the timer stays hidden while the bomb status panel is up; the next throttled
            // SyncHudPanels recomputes it by its own rule.
            bool showTimer = localInGame && !waiting && !warmup && !warmupCountdown && !bombStatusVisible;
            SetTimerHolderVisible(showTimer, "after MVP");
        }

        public void OnNewRoundStarted()
        {
            // A new round lifts match-end suppression before anything is shown again.
            ResetMatchOverlaySuppression();
            _roundMvpHudActive = false;
            _roundMvpHudStateApplied = false;
            // The bomb status from the previous round is removed; it returns only on the next
            // plant.
            if (BombStatusPanel != null)
            {
                BombStatusPanel.SetActive(false);
                BmDiag.Log("ui_bomb", "BombStatusPanel → OFF (новый раунд)");
            }
            ClearBombPlantedAlert();
            // Recording both holders as hidden forces the two show requests below through to the
            // HUD.
            _lastTimerHolderVisible = false;
            _lastScoreHolderVisible = false;
            SetTimerHolderVisible(true, "OnNewRoundStarted");
            SetTimerScoreHolderVisible(true, "OnNewRoundStarted");
        }

        public void ResetBombTimerDisplayCache()
        {
            // Both timer caches go back to -1 so the next tick rewrites the timer text.
            _cachedTimerFloorSec = -1;
            _cachedBombAlertFloorSec = -1;
        }

        public void ForceRefreshPhaseTimer()
        {
            // Caches are cleared first, so even a refused sync leaves the next tick to redraw.
            ResetBombTimerDisplayCache();
            if (!CanSyncModeHud())
                return;
            _cachedWarmupFloorSec = -1;
            // Flipping the cached value makes a repeat of the previously pushed visibility pass
            // the change check.
            _lastWarmupVisible = !_lastWarmupVisible;
            // Stalker mode refreshes only its lobby panel and timer here.
            if (GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive())
            {
                SyncSgWarmupPanel(StalkerManager.Instance);
                SyncSgPhaseTimer(StalkerManager.Instance);
                return;
            }
            if (!CanSyncBombHud())
                return;
            SyncWarmupPanel(BombManager.Instance);
            SyncPhaseTimer(BombManager.Instance);
            SyncMoney();
        }

        /// <summary>До InitializeMatch — только режим разминки в памяти.</summary>
        public void ForceShowWarmupUi()
        {
            // The warmup flag is written even when the UI cannot sync yet, so game logic sees
            // warmup immediately.
            if (GameManager.instance != null)
                GameManager.instance.IsWarmup = true;
            // Deferred to LateUpdate, which resets the caches when the HUD becomes ready.
            if (!CanSyncModeHud())
            {
                _deferForceWarmup = true;
                return;
            }
            // Clearing both caches makes the sync below push the panel and text again.
            _lastWarmupVisible = false;
            _cachedWarmupFloorSec = -1;
            if (GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive())
            {
                SyncSgWarmupPanel(StalkerManager.Instance);
                SyncSgHudPanels(StalkerManager.Instance);
            }
            else
                SyncWarmupPanel(BombManager.Instance);
            SyncMoney();
        }

        public void HideWarmupUiForMatch()
        {
            // Cancels any pending deferred warmup, so an earlier ForceShowWarmupUi does not bring
            // the panel back.
            _deferForceWarmup = false;
            _lastWarmupVisible = false;
            _cachedWarmupFloorSec = -1;
            ClearLobbyBanner();
            if (GameManager.instance != null)
                GameManager.instance.IsWarmup = false;
            // The flags above are reset regardless; only the UI work waits for a ready HUD.
            if (!CanSyncModeHud())
                return;
            if (GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive())
            {
                SetWarmupPanelVisible(false, "HideWarmupUiForMatch_SG");
                SyncSgHudPanels(StalkerManager.Instance);
                SyncSgPhaseTimer(StalkerManager.Instance);
                return;
            }
            if (!CanSyncBombHud())
                return;
            SetWarmupPanelVisible(false, "HideWarmupUiForMatch");
            // Money is shown for every phase except waiting.
            SetBmOverlayVisible(MoneyPanel, !ShouldHideMoneyView(BombManager.Instance?.ServerPhase ?? ""));
            ForceRefreshPhaseTimer();
        }

        private bool CanSyncBombHud()
        {
            // Requires the general mode gate first, so a missing BombManager or loading screen
            // also blocks bomb widgets.
            if (!CanSyncModeHud())
                return false;
            var gm = GameManager.instance;
            if (gm == null)
                return false;
            // Only these three load names count as bomb mode here; SyncMoney uses a looser
            // substring test.
            var loadName = gm.CurrentGameType.GameTypeLoadName;
            return loadName == "BM" || loadName == "BMNO" || loadName == "BombMode";
        }

        private static bool ShouldHideMoneyView(string ph)
        {
            // Case-insensitive, so a phase sent in any letter case hides money.
            return string.Equals(ph, "waiting", System.StringComparison.OrdinalIgnoreCase);
        }

        private void EnsureBmHudPanelsHidden()
        {
            // For the warmup and money objects this only lowers an existing CanvasGroup alpha when
            // the local player is not alive in a team.
            SetBmOverlayVisible(WarmupPanel, false);
            if (BombStatusPanel != null)
                BombStatusPanel.SetActive(false);
            if (BombCarrierPanel != null)
                BombCarrierPanel.SetActive(false);
            if (BombPlantProgressPanel != null)
                BombPlantProgressPanel.SetActive(false);
            if (BombOwnerIndicator != null)
                BombOwnerIndicator.SetActive(false);
            SetBmOverlayVisible(MoneyPanel, false);
            if (AlertView != null)
                AlertView.SetActive(false);
            if (Hud != null)
                Hud.SetSpectatorPlayerPanel(null, false);
            // Warmup recorded as hidden while the holders are recorded as shown, so the first
            // warmup show and the first holder hide both reach the UI.
            _lastWarmupVisible = false;
            _lastTimerHolderVisible = true;
            _lastScoreHolderVisible = true;
        }

        public static BombModeUIController Resolve()
        {
            // The search below runs only while no controller is registered.
            if (Instance != null)
                return Instance;
            // Includes inactive objects; with FindObjectsSortMode.None the returned order is
            // unspecified, so with several controllers any one of them may be chosen.
            var all = Object.FindObjectsByType<BombModeUIController>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (all == null || all.Length == 0)
                return null;
            // The found controller is returned but not stored in Instance.
            return all[0];
        }

        private static bool IsLive(Object obj)
        {
            // Uses Unity's overloaded equality, so a destroyed object counts as not live even
            // while the reference remains.
            return obj != null;
        }

        private static void SafeSetActive(GameObject go, bool active)
        {
            // Skips SetActive when the state already matches, avoiding repeated enable and disable
            // callbacks.
            if (!IsLive(go) || go.activeSelf == active)
                return;
            go.SetActive(active);
        }

        /// <summary>waiting / warmup / warmup_countdown; без фазы — по BombManager.</summary>
        private static bool IsLobbyPhase(string ph, BombManager logic)
        {
            // A known phase decides alone; for example "freeze" returns false without asking the
            // manager.
            if (!string.IsNullOrEmpty(ph))
                return string.Equals(ph, "waiting", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ph, "warmup", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ph, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase);
            // An empty phase falls back to the manager's own lobby check.
            return logic != null && logic.IsBombLobbyPhase();
        }

        private static bool ShouldShowBmLobbyUi(string ph, BombManager logic)
        {
            if (IsLobbyPhase(ph, logic))
                return true;
            // Only an empty phase can be upgraded to lobby by the solo check.
            return string.IsNullOrEmpty(ph)
                && BombManager.IsSoloBmLobby();
        }

        private bool IsPlayerHudCombatVisible()
        {
            // Alive and on a team; both conditions are needed for combat widgets.
            var gm = GameManager.instance;
            return gm != null && gm.IsAlive && gm.HasTeam;
        }

        private bool CanUsePlayerHudWidgets()
        {
            // Same rule as IsPlayerHudCombatVisible; it decides between the WarmupText slot and
            // the AlertView banner.
            return IsPlayerHudCombatVisible();
        }

        /// <summary>
        /// Cached CanvasGroup on the player HUD root, fetched or added once and reused to fade the
        /// root without deactivating it.
        /// </summary>
        private CanvasGroup _playerHudRootCg;
        /// <summary>
        /// True only while AlertView carries lobby text, so ClearLobbyBanner does not hide
        /// AlertView while it shows other alerts.
        /// </summary>
        private bool _lobbyBannerActive;

        private void EnsurePlayerHudRootCanvasGroup()
        {
            var hud = Hud;
            // Nothing is added while the HUD root is inactive; a later call fills the cache.
            if (hud == null || !IsLive(hud.PlayerHUDPanel) || !hud.PlayerHUDPanel.activeSelf)
                return;
            // An existing CanvasGroup is reused before a new one is added.
            if (_playerHudRootCg == null)
                _playerHudRootCg = hud.PlayerHUDPanel.GetComponent<CanvasGroup>();
            if (_playerHudRootCg == null)
                _playerHudRootCg = hud.PlayerHUDPanel.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Боевой HUD (ammo, полоска) только живым в бой; в лобби — один текстовый баннер без сдвигов.
        /// </summary>
        private void SyncPlayerHudCombatVisibility()
        {
            var hud = Hud;
            if (hud == null || !IsLive(hud.PlayerHUDPanel))
                return;

            // Computed once and used for every branch below.
            bool visible = IsPlayerHudCombatVisible();
            // Dead, mid-round spectator or active spectating all count as the death flow that
            // keeps the HUD root up.
            bool deadFlow = hud.IsLocalPlayerActuallyDead() || hud.IsBmMidRoundSpectator() || IsSpectatorActive;

            // While the spawn menu is open, or before the first spawn for a living player, the
            // root is deactivated outright.
            if (hud.IsSpawnMenuVisible() || (hud.IsAwaitingFirstSpawnAfterTeamPick() && !deadFlow))
            {
                SafeSetActive(hud.PlayerHUDPanel, false);
                return;
            }

            // In the death flow the root stays active and fully opaque.
            if (!visible && deadFlow)
            {
                SafeSetActive(hud.PlayerHUDPanel, true);
                EnsurePlayerHudRootCanvasGroup();
                if (_playerHudRootCg != null)
                    _playerHudRootCg.alpha = 1f;
                return;
            }

            // Visible players need the CanvasGroup; without it nothing can be faded.
            EnsurePlayerHudRootCanvasGroup();
            if (_playerHudRootCg == null)
                return;
            // Alpha 0 with raycasts off hides the combat HUD without deactivating it, so layout
            // and children keep their state; an already inactive root is left alone.
            if (!visible)
            {
                if (!hud.PlayerHUDPanel.activeSelf)
                    return;
                _playerHudRootCg.alpha = 0f;
                _playerHudRootCg.interactable = false;
                _playerHudRootCg.blocksRaycasts = false;
            }
            else
            {
                _playerHudRootCg.alpha = 1f;
                _playerHudRootCg.interactable = true;
                _playerHudRootCg.blocksRaycasts = true;
            }
        }

        private void ClearLobbyBanner()
        {
            // Returns early when the banner was never shown, so other AlertView messages are
            // untouched.
            if (!_lobbyBannerActive)
                return;
            _lobbyBannerActive = false;
            if (IsLive(AlertView))
                SafeSetActive(AlertView, false);
        }

        /// <summary>Сообщения BM лобби до спавна — AlertViewText в HUD (не под прицелом).</summary>
        private void SyncLobbyBanner(string message, bool show)
        {
            // An empty message or show=false clears the banner.
            if (!show || string.IsNullOrEmpty(message))
            {
                ClearLobbyBanner();
                return;
            }

            // Alive players read lobby text in WarmupText, so the banner is withdrawn.
            if (CanUsePlayerHudWidgets())
            {
                ClearLobbyBanner();
                return;
            }

            // Missing views leave _lobbyBannerActive unchanged.
            if (!IsLive(AlertView) || !IsLive(AlertViewText))
                return;
            _lobbyBannerActive = true;
            SafeSetText(AlertViewText, message);
            AlertViewText.color = Color.white;
            if (!AlertView.activeSelf)
                SafeSetActive(AlertView, true);
        }

        private static CanvasGroup EnsureOverlayCanvasGroup(GameObject go)
        {
            // An existing CanvasGroup is reused; one is added only when absent.
            var cg = go.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = go.AddComponent<CanvasGroup>();
            // The overlay's own alpha and raycast settings then apply regardless of ancestor
            // CanvasGroups.
            cg.ignoreParentGroups = true;
            return cg;
        }

        private void SetBmOverlayVisible(GameObject go, bool visible)
        {
            // Destroyed or missing objects are skipped.
            if (!IsLive(go))
                return;
            // Without a living in-team player this only hides, and only through an existing
            // CanvasGroup; it never shows.
            if (!CanUsePlayerHudWidgets())
            {
                if (!visible)
                {
                    var cgHide = go.GetComponent<CanvasGroup>();
                    if (cgHide != null)
                    {
                        cgHide.alpha = 0f;
                        cgHide.interactable = false;
                        cgHide.blocksRaycasts = false;
                    }
                }
                return;
            }

            var hud = Hud;
            // Shows and hides both require the player HUD root to be active.
            if (hud == null || !IsLive(hud.PlayerHUDPanel) || !hud.PlayerHUDPanel.activeSelf)
                return;
            // The object is kept active and hidden by alpha, so later toggles only change alpha
            // and raycasts.
            if (!go.activeSelf)
                SafeSetActive(go, true);
            var cg = EnsureOverlayCanvasGroup(go);
            cg.alpha = visible ? 1f : 0f;
            cg.interactable = visible;
            cg.blocksRaycasts = visible;
        }

        public void OnLocalPlayerHudSpawn()
        {
            // Spawning ends any spectating and returns all cameras that it disabled.
            EndSpectatorMode();
            _spectatorDebugObserve = false;
            // Restores the local camera hierarchy after any debug observation.
            RestoreLocalPlayerCameraHierarchy();

            var hud = Hud;
            if (hud == null || !IsLive(hud.PlayerHUDPanel))
                return;

            ClearLobbyBanner();
            SafeSetActive(hud.PlayerHUDPanel, true);
            hud.SetPlayerHudDeathMode(false);
            EnsurePlayerHudRootCanvasGroup();
            SyncPlayerHudCombatVisibility();
            // Clearing both warmup caches lets the delayed sync push the panel again.
            _lastWarmupVisible = false;
            _cachedWarmupFloorSec = -1;
            if (_spawnWarmupSyncRoutine != null)
                StopCoroutine(_spawnWarmupSyncRoutine);
            // A previous delayed sync is stopped so only one runs per spawn.
            _spawnWarmupSyncRoutine = StartCoroutine(SyncWarmupPanelAfterSpawnSafe());

            // Stalker mode refreshes its own panels; bomb mode refreshes money and holders
            // immediately.
            if (GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive())
                SyncSgHudPanels(StalkerManager.Instance);
            else
            {
                SyncMoney();
                SyncHudPanels(BombManager.Instance);
            }
        }

        private Coroutine _spawnWarmupSyncRoutine;
        private static bool _warnedMissingWarmupPanel;

        private IEnumerator SyncWarmupPanelAfterSpawnSafe()
        {
            // Waits two frames before syncing, then rechecks the HUD gate because the scene may
            // have changed.
            yield return null;
            yield return null;
            _spawnWarmupSyncRoutine = null;
            if (!CanSyncModeHud())
                yield break;
            if (GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive())
                SyncSgWarmupPanel(StalkerManager.Instance);
            else if (CanSyncBombHud())
                SyncWarmupPanel(BombManager.Instance);
        }

        /// <summary>
        /// A negative maxValue keeps the current maximum.
        /// </summary>
        private static void SafeSetSlider(Slider slider, float value, float maxValue = -1f)
        {
            if (!IsLive(slider))
                return;
            // The maximum is set before the value, so Slider does not clamp the value to the old
            // range.
            if (maxValue >= 0f)
                slider.maxValue = maxValue;
            slider.value = value;
        }

        private static void SafeSetImageSprite(Image image, Sprite sprite)
        {
            if (!IsLive(image))
                return;
            image.sprite = sprite;
        }

        /// <summary>
        /// Missing or destroyed texts are skipped silently.
        /// </summary>
        private static void SafeSetText(Text text, string value)
        {
            if (!IsLive(text))
                return;
            text.text = value;
        }

        private bool CanSyncModeHud()
        {
            // A missing GameManager, game type or HUD blocks every mode sync.
            var gm = GameManager.instance;
            if (gm == null || gm.CurrentGameType == null)
                return false;
            if (InGameUI.instance == null)
                return false;
            if (!IsLive(gameObject))
                return false;
            // No HUD work runs while the map loading screen is up.
            if (gm.IsMapLoadingScreenActive())
                return false;
            // In Stalker mode only a resolvable StalkerManager is required.
            if (gm.IsStalkerGameModeActive())
                return StalkerManager.Resolve() != null;
            var loadName = gm.CurrentGameType.GameTypeLoadName;
            // Non-bomb, non-Stalker modes never sync this HUD.
            if (loadName != "BM" && loadName != "BMNO" && loadName != "BombMode")
                return false;
            if (BombManager.Instance == null)
            {
                if (Time.unscaledTime < _nextBombManagerResolveAt)
                    return false;
                _nextBombManagerResolveAt = Time.unscaledTime + 0.25f;
                return false;
            }
            // A manager that exists but is disabled or inactive also blocks syncing.
            return BombManager.Instance.isActiveAndEnabled;
        }

        /// <summary>Поздний спавн наблюдать, а не играть: ищем любого живого своей команды (до инфо‑экрана).</summary>
        public bool HasAliveTeammatesForLocalPlayer()
        {
            // Each precondition returns false before the cached answer is used, so leaving the
            // room or losing the team takes effect at once.
            if (GameManager.instance == null)
                return false;
            if (!MultiplayerNetwork.inRoom)
                return false;
            if (MultiplayerNetwork.player == null)
                return false;
            if (!GameManager.instance.HasTeam)
                return false;
            // The cached answer lives 0.45 s; calls inside that window return it unchanged.
            if (Time.unscaledTime < _aliveTeammateCheckAt)
                return _cachedHasAliveTeammates;
            // The next check time is set before scanning, so a scan that finds nothing still waits
            // 0.45 s.
            _aliveTeammateCheckAt = Time.unscaledTime + 0.45f;
            var myTeam = MultiplayerNetwork.player.GetTeam();

            _cachedHasAliveTeammates = false;
            // The cache is reset to false before scanning, so a scan without matches answers
            // false.
            foreach (PlayerStats ps in BotNavSync.GetCachedLivePlayerStats())
            {
                if (ps == null || !ps.isAlive || ps.PlayerPhotonView == null)
                    continue;
                if (ps.PlayerPhotonView.owner == null)
                    continue;
                // All locally owned views are skipped, including local bots.
                if (ps.PlayerPhotonView.isMine)
                    continue;
                var team = ps.PlayerPhotonView.owner.GetTeam();
                // Only the same team counts; the first match ends the scan.
                if (team != myTeam)
                    continue;
                _cachedHasAliveTeammates = true;
                break;
            }

            return _cachedHasAliveTeammates;
        }

        private float _aliveTeammateCheckAt;
        private bool _cachedHasAliveTeammates;

        private float _bmHudSyncAt;
        private float _nextBombManagerResolveAt;

        /// <summary>
        /// The read-only view of spectating used by other scripts.
        /// </summary>
        public bool IsSpectatorActive => _spectatorActive;
        /// <summary>
        /// True only while a specific, still-living teammate is being watched.
        /// </summary>
        public bool HasLiveSpectatorTarget =>
            _spectatorActive && !_spectatorNoTargets && _spectatorWatched != null
            && IsSpectatorTargetAlive(_spectatorWatched);

        /// <summary>
        /// Declared cache for RadarManager; EndSpectatorMode looks the manager up directly instead.
        /// </summary>
        private RadarManager _cachedRadarManager;

        public bool IsSpectatingPlayer(int photonPlayerId)
        {
            // Ids of 0 or less never match, so the -1 reset value means nobody is being watched.
            return _spectatorActive && photonPlayerId > 0 && _spectatorWatchedPhotonId == photonPlayerId;
        }

        private static bool IsSpectatorTargetAlive(PlayerStats ps)
        {
            // Inactive player objects count as dead.
            if (ps == null || !ps.gameObject.activeInHierarchy)
                return false;
            // Either the alive flag or health above 0 keeps a target alive, so one replicated
            // value arriving late does not make the target count as dead.
            return ps.isAlive || ps.PlayerHealth > 0;
        }

        private bool _spectatorActive;
        private bool _spectatorNoTargets;
        private bool _spectatorDebugObserve;
        /// <summary>
        /// Rebuilt from the cached live player stats on most spectator decisions, so indices into
        /// it are only valid until the next rebuild.
        /// </summary>
        private readonly List<PlayerStats> _spectatorTargets = new List<PlayerStats>(8);
        /// <summary>
        /// -1 while nothing is watched; WatchSpectatorIndex wraps any index into range.
        /// </summary>
        private int _spectatorIndex = -1;
        private const float SpectatorPitchSmoothTime = 0.045f;
        /// <summary>
        /// A watched target must stay dead this long before spectating switches away.
        /// </summary>
        private const float SpectatorDeathConfirmSec = 0.35f;
        private PlayerStats _spectatorWatched;
        private Coroutine _spectatorSwitchRoutine;
        private Transform _spectatorCamParent;
        private Vector3 _spectatorFreeCamPos;
        private Quaternion _spectatorFreeCamRot;
        private Coroutine _spectatorPollRoutine;
        private Coroutine _spectatorMaintainRoutine;
        private bool _spectatorAwaitingTeammate;
        private bool _spectatorCamFlying;
        private float _spectatorCamFlyStart;
        private Vector3 _spectatorCamFlyFromPos;
        private Quaternion _spectatorCamFlyFromRot;
        private PlayerStats _spectatorCamFlyTarget;
        private PlayerStats _spectatorVisualTarget;
        private GameObject _spectatorFpProxy;
        private int _spectatorFpProxyWeaponId = -1;
        private Camera _spectatorViewCamera;
        /// <summary>
        /// PhotonView id of the target whose camera is bound; -1 forces the next
        /// ActivateSpectatorViewCamera call to rebind.
        /// </summary>
        private int _spectatorViewCameraViewId = -1;
        /// <summary>
        /// Cameras that ActivateSpectatorViewCamera switched off; DeactivateSpectatorViewCamera
        /// switches them back on.
        /// </summary>
        private readonly List<Camera> _spectatorDisabledCameras = new List<Camera>(16);
        /// <summary>
        /// Weapon cameras under the watched camera root, switched off together by
        /// DisableSpectatorWeaponCameras.
        /// </summary>
        private readonly List<Camera> _spectatorEnabledWeaponCams = new List<Camera>(4);
        /// <summary>
        /// Network player id of the watched teammate; it survives respawns, so a respawned player
        /// can be found again under a new PlayerStats.
        /// </summary>
        private int _spectatorWatchedPhotonId = -1;
        private float _smoothedSpectatorPitch;
        private float _spectatorPitchVel;
        private float _spectatorHolderBaseLocalY;
        private Vector3 _spectatorCameraVelocity;
        private bool _spectatorCameraSmoothingReady;
        private float _spectatorHudRefreshAt;
        private bool _spectatorRadarVisibilityKnown;
        private bool _spectatorRadarVisible;
        /// <summary>
        /// Unscaled time when the watched target first read as dead; -1 while alive.
        /// </summary>
        private float _spectatorWatchedDeadSince = -1f;
        /// <summary>
        /// These timestamps are compared with the target's latest event times, so each fire,
        /// reload, inspect, plant, cancel or grenade event is replayed once.
        /// </summary>
        private float _spectatorLastMirroredFireTime = -1f;
        private float _spectatorLastMirroredReloadTime = -1f;
        private float _spectatorLastMirroredInspectTime = -1f;
        private float _spectatorLastMirroredPlantTime = -1f;
        private float _spectatorLastMirroredPlantCancelTime = -1f;
        private float _spectatorLastMirroredGrenadeTime = -1f;
        /// <summary>
        /// Last synced clip ammo seen on the watched target; reset to -1 on every target change.
        /// </summary>
        private int _spectatorLastObservedAmmo = -1;
        private int _spectatorLastWeaponPollFrame = -1;
        /// <summary>
        /// Orbit state; the angle advances each frame while the orbit camera is in use.
        /// </summary>
        private bool _bombOrbitActive;
        private float _bombOrbitAngle;
        private Camera _bombOrbitCamera;
        private GameObject _bombOrbitCameraGo;
        /// <summary>
        /// Cameras switched off by the orbit camera; DestroyBombOrbitCamera re-enables them.
        /// </summary>
        private readonly List<Camera> _bombOrbitDisabledCameras = new List<Camera>(16);
        /// <summary>
        /// True while the view is the bomb orbit because no teammate could be watched.
        /// </summary>
        private bool _spectatorBombFallback;

        /// <summary>
        /// Values below 0.1 are raised to 0.1 by SpectatorSwitchAfterTeammateDeath.
        /// </summary>
        [Tooltip("Секунды после смерти тиммейта перед переключением на другого.")]
        public float spectatorSwitchDelay = 0.25f;
        /// <summary>
        /// Values below 0.2 are raised to 0.2 by UpdateSpectatorCameraFly.
        /// </summary>
        [Tooltip("Плавный перелёт камеры к тиммейту после респавна / появления в мире.")]
        public float spectatorRespawnFlySec = 0.35f;
        /// <summary>
        /// Radius below 1.2 and height below 0.8 are raised to those minimums.
        /// </summary>
        [Tooltip("Радиус орбиты камеры вокруг бомбы, когда живых игроков нет.")]
        public float bombOrbitRadius = 3.2f;
        [Tooltip("Высота камеры над бомбой для пролётки.")]
        public float bombOrbitHeight = 1.6f;
        [Tooltip("Высота точки фокуса над бомбой.")]
        public float bombOrbitFocusHeight = 0.25f;
        [Tooltip("Скорость вращения камеры вокруг бомбы (град/сек).")]
        public float bombOrbitAngularSpeedDeg = 24f;
        /// <summary>
        /// Values below 0.1 are raised to 0.1; higher values close the distance faster.
        /// </summary>
        [Tooltip("Плавность слежения камеры за целевой позицией.")]
        public float bombOrbitFollowSharpness = 7f;
        /// <summary>
        /// Values below 0.05 are raised to 0.05.
        /// </summary>
        [Tooltip("Радиус проверки коллизии камеры со стенами.")]
        public float bombOrbitCollisionProbeRadius = 0.2f;
        [Tooltip("Слои для обхода стен камерой пролётки.")]
        public LayerMask bombOrbitCollisionMask = ~0;

        public void BeginDebugSpectatorObserve()
        {
            // Requires the inspector debug flag; otherwise the call does nothing.
            if (!debugSpectatorOnlyNoSpawn || GameManager.instance == null)
                return;
            // Marking the local player dead lets the spectator logic treat the player as a corpse.
            GameManager.instance.IsAlive = false;
            if (GameManager.instance.SceneCamera != null)
                GameManager.instance.SceneCamera.SetActive(false);
            BeginSpectatorMode(true);
        }

        private static bool IsSpectatorMatchPhase()
        {
            // Stalker mode is checked first; otherwise a missing BombManager counts as no match
            // phase.
            if (StalkerManager.IsActiveStalkerGameType() && StalkerManager.Instance != null)
                return !StalkerManager.Instance.IsSgLobbyPhase();
            BombManager logic = BombManager.Instance;
            // Lobby phases of the bomb mode stop spectating.
            return logic != null && !logic.IsBombLobbyPhase();
        }

        public void BeginSpectatorMode(bool debugObserve = false, bool immediateBind = false)
        {
            // Debug observation skips the match-end, alive, mode and phase checks below but not
            // the killer-panel checks.
            if (GameManager.instance == null)
                return;
            // Наблюдение только в матче, не в MVP/киллер/лобби.
            if (!debugObserve)
            {
                if (GameManager.instance.MatchEnded ||
                    (Hud != null && Hud.IsMatchEndFlowActive()))
                    return;
            }
            if (!debugObserve && GameManager.instance.IsAlive)
                return;
            bool stalkerMode = GameManager.instance.IsStalkerGameModeActive();
            if (!debugObserve && !GameManager.instance.IsBombGameModeActive() && !stalkerMode)
                return;
            if (!debugObserve && !IsSpectatorMatchPhase())
                return;
            // A visible or pending killer presentation blocks spectating, and callers such as
            // TryAutoStartSpectatorForLateJoin retry later.
            if (Hud != null && Hud.KillerInfoPanel != null && Hud.KillerInfoPanel.activeSelf)
                return;
            if (Hud != null && Hud.IsKillerPresentationPending)
                return;

            // The local first-person view and scene camera are switched off before any teammate
            // camera is bound.
            SuppressLocalSpectatorView();
            Hud?.HideKillerPanelImmediate();

            // Resets any previous session; it also clears the debug flag, so the flag is set only
            // afterwards.
            EndSpectatorMode();
            _spectatorDebugObserve = debugObserve;
            _spectatorActive = true;
            _spectatorRadarVisibilityKnown = false;
            // The current main camera pose becomes the fallback start of a camera fly.
            CacheFreeCameraPose();
            RebuildSpectatorTargets();

            if (_spectatorTargets.Count > 0)
            {
                _spectatorNoTargets = false;
                // An immediate bind skips the fly and applies the target visuals at once.
                if (immediateBind)
                {
                    WatchSpectatorIndex(0, skipCameraFly: true);
                    ApplySpectatorTargetVisuals(_spectatorWatched);
                }
                else
                    WatchSpectatorIndex(0);
                SetSpectatorUiVisible(true);
                KeepSpectatorCombatHudHidden();
            }
            else
            {
                // With no teammates, the no-target state may switch to the bomb orbit or the scene
                // camera.
                EnterSpectatorNoTeammatesState();
                // With immediate bind, a per-frame polling coroutine keeps looking for a target.
                if (immediateBind && _spectatorPollRoutine == null)
                    _spectatorPollRoutine = StartCoroutine(SpectatorImmediateBindRoutine());
            }

            GameManager.instance?.ReconcileAudioListeners();
            // The maintenance loop is started once per session and stops itself when spectating
            // ends.
            if (_spectatorMaintainRoutine == null)
                _spectatorMaintainRoutine = StartCoroutine(SpectatorMaintainTargetsRoutine());
            BmDiag.Log("spectator",
                $"Begin targets={_spectatorTargets.Count} debug={debugObserve} immediate={immediateBind}");
        }

        public static void SuppressLocalSpectatorView()
        {
            // Static so other scripts can hide the local view before spectating begins.
            if (GameManager.instance?.SceneCamera != null)
                GameManager.instance.SceneCamera.SetActive(false);
            var player = MultiplayerNetwork.player;
            var localPlayer = player != null ? player.TagObject as GameObject : null;
            if (localPlayer != null)
            {
                // Only the local player's first-person view is hidden; the object itself stays.
                var mover = localPlayer.GetComponent<PlayerMovementController>();
                mover?.HideLocalFirstPersonViewForDeathCam();
            }
        }

        private bool TryBeginSpectatorFallbackView()
        {
            // The orbit needs a planted bomb and a known bomb position; otherwise this returns
            // false and callers fall back to the scene camera.
            if (GameManager.instance != null && GameManager.instance.IsBombPlanted
                && TryUpdatePlantedBombOrbitCamera())
            {
                RestoreSpectatorTargetVisuals(_spectatorVisualTarget);
                // Watching nobody: target, index, id and death timer are all reset.
                _spectatorBombFallback = true;
                _spectatorNoTargets = false;
                _spectatorAwaitingTeammate = false;
                _spectatorWatched = null;
                _spectatorIndex = -1;
                _spectatorWatchedPhotonId = -1;
                _spectatorWatchedDeadSince = -1f;
                SetSpectatorNavInteractable(false);
                SetSpectatorUiVisible(false);
                SafeSetActive(BombStatusPanel, true);
                GameManager.instance?.ReconcileAudioListeners();
                return true;
            }
            return false;
        }

        private IEnumerator SpectatorImmediateBindRoutine()
        {
            // Polls up to 45 frames and stops early when spectating ends.
            for (int attempt = 0; attempt < 45 && _spectatorActive; attempt++)
            {
                SuppressLocalSpectatorView();
                RebuildSpectatorTargets();
                // The first target found is bound without a fly and the coroutine handle is
                // cleared.
                if (_spectatorTargets.Count > 0)
                {
                    _spectatorNoTargets = false;
                    _spectatorAwaitingTeammate = false;
                    WatchSpectatorIndex(0, skipCameraFly: true);
                    ApplySpectatorTargetVisuals(_spectatorWatched);
                    SetSpectatorUiVisible(true);
                    KeepSpectatorCombatHudHidden();
                    _spectatorPollRoutine = null;
                    yield break;
                }
                yield return null;
            }
            // After 45 fruitless frames the coroutine ends; the maintenance loop keeps checking.
            _spectatorPollRoutine = null;
        }

        private void EnsureSpectatorViewCamera(PlayerStats target = null)
        {
            // Only switches off the scene camera; the view camera itself is bound in
            // ActivateSpectatorViewCamera.
            if (GameManager.instance?.SceneCamera != null)
                GameManager.instance.SceneCamera.SetActive(false);
            if (target != null && _spectatorViewCamera != null && _spectatorViewCamera.enabled)
                return;
        }

        public void EndSpectatorMode()
        {
            // A pending teammate switch is cancelled first so it cannot fire after spectating
            // ends.
            if (_spectatorSwitchRoutine != null)
            {
                StopCoroutine(_spectatorSwitchRoutine);
                _spectatorSwitchRoutine = null;
            }
            // Visuals are restored while _spectatorVisualTarget still points at the watched
            // teammate.
            RestoreSpectatorTargetVisuals(_spectatorVisualTarget);
            // The orbit gives back the cameras it switched off first, so the teammate's weapon
            // cameras among them are switched off again below.
            DestroyBombOrbitCamera();
            // Re-enables every camera that the teammate view switched off.
            DeactivateSpectatorViewCamera();

            // Clears the proxy weapon both on the watched teammate and on the local weapon
            // manager.
            DetachSpectatorCamera();
            DestroySpectatorFpProxy();
            PlayerWeaponManager.instance?.ClearSpectatorObserverWeapon();

            // Flags and ids reset, so HasLiveSpectatorTarget and IsSpectatingPlayer turn false at
            // once.
            _spectatorActive = false;
            _spectatorNoTargets = false;
            _spectatorDebugObserve = false;
            _spectatorWatchedPhotonId = -1;
            _spectatorViewCameraViewId = -1;
            // Both coroutine handles are stopped and cleared, so a later Begin starts them fresh.
            if (_spectatorPollRoutine != null)
            {
                StopCoroutine(_spectatorPollRoutine);
                _spectatorPollRoutine = null;
            }

            if (_spectatorMaintainRoutine != null)
            {
                StopCoroutine(_spectatorMaintainRoutine);
                _spectatorMaintainRoutine = null;
            }
            _spectatorAwaitingTeammate = false;
            _spectatorWatchedDeadSince = -1f;
            _spectatorCamFlying = false;
            _spectatorCamFlyTarget = null;
            _bombOrbitActive = false;
            _spectatorBombFallback = false;
            DestroyBombOrbitCamera();
            // The target list is emptied, so the Q and E keys do nothing until the next Begin.
            _spectatorTargets.Clear();
            _spectatorIndex = -1;
            _spectatorWatched = null;
            SetSpectatorUiVisible(false);
            // The HUD and the local camera hierarchy return to the alive-player layout.
            Hud?.RestorePlayerHudAfterSpectator();
            RestoreLocalPlayerCameraHierarchy();
            // Searches the scene for the radar on each call.
            Object.FindFirstObjectByType<RadarManager>()?.ClearSpectatorFollowTarget();
        }

        /// <summary>Восстановить иерархию камеры живого локального игрока после наблюдения.</summary>
        private static void RestoreLocalPlayerCameraHierarchy()
        {
            // Only a living local player gets the hierarchy restored.
            if (GameManager.instance == null || !GameManager.instance.IsAlive)
                return;
            var player = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
            if (player == null)
                return;
            var mover = player.GetComponent<PlayerMovementController>();
            if (mover != null)
                mover.EnsurePlayerCameraHierarchy();
        }

        private void CacheFreeCameraPose()
        {
            // Without a main camera the previous pose stays.
            Camera cam = Camera.main;
            if (cam == null)
                return;
            _spectatorFreeCamPos = cam.transform.position;
            _spectatorFreeCamRot = cam.transform.rotation;
        }

        private void RebuildSpectatorTargets()
        {
            // Cleared first, so leaving the room or a missing player leaves an empty list.
            _spectatorTargets.Clear();
            if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
                return;

            // Invalidated first, so the list reflects players that spawned or died this frame.
            BotNavSync.InvalidateLivePlayerStatsCache();
            bool stalkerMode = GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive();
            MultiplayerTeams.Team myTeam = MultiplayerNetwork.player.GetTeam();
            // In bomb mode a player without a team gets no targets; Stalker mode accepts any team.
            if (!stalkerMode && myTeam == MultiplayerTeams.Team.NoTeam)
                return;

            foreach (PlayerStats ps in BotNavSync.GetCachedLivePlayerStats())
            {
                if (ps == null)
                    continue;
                if (!ps.gameObject.activeInHierarchy)
                    continue;
                if (!IsSpectatorTargetAlive(ps))
                    continue;
                if (ps.PlayerPhotonView == null || ps.PlayerPhotonView.owner == null)
                    continue;
                // Locally owned views are skipped unless they are client bots, so local bots can
                // be watched.
                if (ps.PlayerPhotonView.isMine && !ps.IsClientBot)
                    continue;
                // Bomb mode keeps same-team players only.
                if (!stalkerMode && ps.PlayerPhotonView.owner.GetTeam() != myTeam)
                    continue;
                _spectatorTargets.Add(ps);
            }

        }

        private void EnterSpectatorNoTeammatesState(bool awaitingKnownTeammate = false)
        {
            _spectatorBombFallback = false;
            // A planted bomb takes priority over the scene camera.
            if (TryBeginSpectatorFallbackView())
                return;
            // Already in the no-target state with nothing bound: only the scene camera is switched
            // on again.
            if (_spectatorNoTargets && _spectatorWatched == null && _spectatorViewCamera == null)
            {
                if (GameManager.instance?.SceneCamera != null)
                    GameManager.instance.SceneCamera.SetActive(true);
                return;
            }

            // Records whether a known teammate is expected back, which the maintenance loop uses
            // to decide how to rebind.
            _spectatorNoTargets = true;
            _spectatorAwaitingTeammate = awaitingKnownTeammate;
            RestoreSpectatorTargetVisuals(_spectatorVisualTarget);
            DeactivateSpectatorViewCamera();
            _spectatorCamFlying = false;
            _spectatorCamFlyTarget = null;
            _spectatorWatched = null;
            _spectatorIndex = -1;
            DetachSpectatorCamera();
            if (GameManager.instance?.SceneCamera != null)
                GameManager.instance.SceneCamera.SetActive(true);
            // _spectatorNoTargets is already true here, so SetSpectatorNavInteractable always
            // turns navigation off in this state.
            SetSpectatorNavInteractable(_spectatorTargets.Count > 0);
            SetSpectatorUiVisible(true);
            GameManager.instance?.ReconcileAudioListeners();
        }

        private IEnumerator SpectatorMaintainTargetsRoutine()
        {
            while (_spectatorActive)
            {
                // Wait between checks; the loop exits when spectating ends or the match leaves its
                // play phase.
                yield return new WaitForSeconds(0.12f);
                if (!IsSpectatorMatchPhase())
                {
                    EndSpectatorMode();
                    yield break;
                }

                // The count before rebuilding detects newly appeared targets at the end of the
                // pass.
                int countBefore = _spectatorTargets.Count;
                RebuildSpectatorTargets();

                // A respawned teammate comes back as a new PlayerStats with the same network id,
                // so the watched reference is swapped to the new object.
                if (_spectatorWatchedPhotonId > 0)
                {
                    PlayerStats sameNet = FindSpectatorTargetByPhotonId(_spectatorWatchedPhotonId);
                    // The `!_spectatorWatched` part uses Unity's destroyed-object test.
                    if (sameNet != null && (_spectatorWatched == null || !_spectatorWatched
                                            || _spectatorWatched != sameNet))
                    {
                        // From the no-target or awaiting state the respawn path flies the camera
                        // to the teammate; otherwise the new object is watched directly.
                        if (_spectatorNoTargets || _spectatorAwaitingTeammate)
                            OnRemotePlayerRespawned(_spectatorWatchedPhotonId);
                        else if (_spectatorWatched != sameNet)
                            WatchSpectatorIndex(_spectatorTargets.IndexOf(sameNet));
                    }
                }

                // Targets appearing after a no-target state get a camera fly to the first one;
                // with no targets, an unknown teammate leads to the plain no-target state and a
                // known one to the awaiting state.
                if (_spectatorNoTargets && _spectatorTargets.Count > 0)
                {
                    _spectatorAwaitingTeammate = false;
                    _spectatorNoTargets = false;
                    StartSpectatorCameraFly(_spectatorTargets[0]);
                    WatchSpectatorIndex(0, skipCameraFly: true);
                }
                else if (_spectatorTargets.Count == 0 && !_spectatorAwaitingTeammate && _spectatorWatchedPhotonId <= 0)
                    EnterSpectatorNoTeammatesState();
                else if (_spectatorTargets.Count == 0 && _spectatorWatchedPhotonId > 0)
                    EnterSpectatorNoTeammatesState(awaitingKnownTeammate: true);

                // A new target while nobody is watched is bound immediately.
                if (_spectatorTargets.Count > countBefore && _spectatorWatched == null && !_spectatorNoTargets)
                    WatchSpectatorIndex(0);
            }

            // Cleared when the loop ends on its own, so a later Begin can restart it.
            _spectatorMaintainRoutine = null;
        }

        private void SetSpectatorNavInteractable(bool on)
        {
            // Navigation is enabled only with targets and not in the no-target state.
            bool active = on && !_spectatorNoTargets && _spectatorTargets.Count > 0;
            Hud?.SetSpectatorPlayerPanelNavigation(active);
        }

        private void SetSpectatorUiVisible(bool show)
        {
            // The panel follows show alone; the radar target needs a living watched teammate.
            bool showPanelWithNav = show && HasLiveSpectatorTarget;
            Hud?.SetSpectatorPlayerPanel(_spectatorWatched, show);
            Hud?.SetSpectatorRadarTarget(showPanelWithNav ? _spectatorWatched : null);
            SyncSpectatorRadarVisibility(showPanelWithNav);
        }

        private void SyncSpectatorRadarVisibility(bool visible)
        {
            var hud = Hud;
            if (hud == null)
                return;
            // The known flag forces the first call after Begin to reach the HUD even when the
            // value matches.
            if (_spectatorRadarVisibilityKnown && _spectatorRadarVisible == visible)
                return;

            _spectatorRadarVisibilityKnown = true;
            _spectatorRadarVisible = visible;
            hud.SetSpectatorRadarVisible(visible);
        }

        private void WatchSpectatorIndex(int index, bool skipCameraFly = false)
        {
            // An empty list leaves the current view untouched.
            if (_spectatorTargets.Count == 0)
                return;

            // Watching a player ends any bomb orbit.
            _spectatorBombFallback = false;
            _bombOrbitActive = false;
            DestroyBombOrbitCamera();
            RestoreSpectatorTargetVisuals(_spectatorVisualTarget);
            // The index wraps both ways: with 3 targets, -1 gives 2 and 3 gives 0.
            _spectatorIndex = ((index % _spectatorTargets.Count) + _spectatorTargets.Count) % _spectatorTargets.Count;
            _spectatorWatched = _spectatorTargets[_spectatorIndex];
            _spectatorNoTargets = false;
            _spectatorAwaitingTeammate = false;
            // Stores the network id and seeds pitch so the camera does not snap.
            RememberSpectatorWatched(_spectatorWatched);
            _spectatorWatchedDeadSince = -1f;
            // Seeded from the target's current times, so events from before the switch are not
            // replayed.
            SeedSpectatorMirrorTimestamps(_spectatorWatched);
            _spectatorLastObservedAmmo = -1;
            // During a camera fly the visuals are applied when the fly completes.
            if (!skipCameraFly && !_spectatorCamFlying)
                ApplySpectatorTargetVisuals(_spectatorWatched);
            Hud?.SetSpectatorRadarTarget(_spectatorWatched);
            SyncSpectatorRadarVisibility(HasLiveSpectatorTarget);
            UpdateSpectatorNameLabel();
            SetSpectatorNavInteractable(true);
        }

        private void StartSpectatorCameraFly(PlayerStats target)
        {
            if (target == null)
                return;
            _spectatorCamFlyTarget = target;
            // The fly starts from the current spectator camera, else the main camera, else the
            // pose cached at Begin.
            Camera cam = _spectatorViewCamera;
            if (cam == null)
                cam = Camera.main;
            if (cam != null)
            {
                _spectatorCamFlyFromPos = cam.transform.position;
                _spectatorCamFlyFromRot = cam.transform.rotation;
            }
            else
            {
                _spectatorCamFlyFromPos = _spectatorFreeCamPos;
                _spectatorCamFlyFromRot = _spectatorFreeCamRot;
            }
            _spectatorCamFlying = true;
            // Unscaled time, so the fly is not affected by the time scale.
            _spectatorCamFlyStart = Time.unscaledTime;
            _spectatorAwaitingTeammate = false;
            _spectatorNoTargets = false;
        }

        private void UpdateSpectatorCameraFly()
        {
            // Without a fly target this does nothing.
            if (!_spectatorCamFlying || _spectatorCamFlyTarget == null)
                return;
            Transform dest = GetSpectatorCameraTransform(_spectatorCamFlyTarget);
            if (dest == null)
                return;
            // Example: with 0.35 s and 0.175 s elapsed, u is 0.5 and SmoothStep gives 0.5, so the
            // camera is halfway.
            float dur = Mathf.Max(0.2f, spectatorRespawnFlySec);
            float u = Mathf.Clamp01((Time.unscaledTime - _spectatorCamFlyStart) / dur);
            float e = Mathf.SmoothStep(0f, 1f, u);
            Camera cam = _spectatorViewCamera;
            if (cam == null)
            {
                // Without a bound view camera the main camera is used for the fly.
                EnsureSpectatorViewCamera();
                cam = Camera.main;
            }
            if (cam != null)
            {
                if (!cam.gameObject.activeSelf)
                    cam.gameObject.SetActive(true);
                cam.enabled = true;
                // The camera is unparented so it can move freely in world space.
                cam.transform.SetParent(null, worldPositionStays: true);
                cam.transform.position = Vector3.Lerp(_spectatorCamFlyFromPos, dest.position, e);
                cam.transform.rotation = Quaternion.Slerp(_spectatorCamFlyFromRot, dest.rotation, e);
            }
            // When the fly ends, the target becomes the watched player and its first-person
            // visuals are applied.
            if (u >= 1f)
            {
                _spectatorCamFlying = false;
                _spectatorWatched = _spectatorCamFlyTarget;
                ApplySpectatorTargetVisuals(_spectatorCamFlyTarget);
                Hud?.SetSpectatorRadarTarget(_spectatorWatched);
                _spectatorCamFlyTarget = null;
            }
        }

        private void RememberSpectatorWatched(PlayerStats ps)
        {
            // Missing view or owner gives -1, which means no known teammate.
            _spectatorWatchedPhotonId = ps?.PlayerPhotonView?.owner?.ID ?? -1;
            var tps = ps?.PlayerThirdPersonController;
            // The smoothed pitch starts at the target's synced pitch so the view does not swing on
            // switch.
            _smoothedSpectatorPitch = tps != null ? tps.SyncedPitchAngle : 0f;
            _spectatorPitchVel = 0f;
            // Resets the bound view id so the next camera sync rebinds.
            _spectatorViewCameraViewId = -1;
            _spectatorLastWeaponPollFrame = -1;
        }

        private PlayerStats FindSpectatorTargetByPhotonId(int photonPlayerId)
        {
            // Ids of 0 or less return null without rebuilding.
            if (photonPlayerId <= 0)
                return null;
            // Rebuilds the list, so indices held by the caller may change.
            RebuildSpectatorTargets();
            for (int i = 0; i < _spectatorTargets.Count; i++)
            {
                PlayerStats ps = _spectatorTargets[i];
                if (ps?.PlayerPhotonView?.owner != null &&
                    ps.PlayerPhotonView.owner.ID == photonPlayerId)
                    return ps;
            }
            return null;
        }

        public void OnRemotePlayerRespawned(int photonPlayerId)
        {
            // Ignored when not spectating.
            if (!_spectatorActive)
                return;
            // While a specific teammate is followed, respawns of other players are ignored.
            if (_spectatorWatchedPhotonId > 0 && photonPlayerId != _spectatorWatchedPhotonId)
                return;
            RestoreSpectatorTargetVisuals(_spectatorVisualTarget);

            PlayerStats ps = FindSpectatorTargetByPhotonId(photonPlayerId);
            if (ps == null)
            {
                // Keeps the id, so the maintenance loop can pick up the player once their object
                // appears.
                _spectatorWatchedPhotonId = photonPlayerId;
                if (_spectatorTargets.Count > 0)
                    WatchSpectatorIndex(Mathf.Clamp(_spectatorIndex, 0, _spectatorTargets.Count - 1));
                else
                    EnterSpectatorNoTeammatesState(awaitingKnownTeammate: true);
                return;
            }

            // Found: index, flags and pitch are set, then the camera flies to them.
            _spectatorWatched = ps;
            _spectatorIndex = _spectatorTargets.IndexOf(ps);
            _spectatorNoTargets = false;
            _spectatorAwaitingTeammate = false;
            RememberSpectatorWatched(ps);
            StartSpectatorCameraFly(ps);
            UpdateSpectatorNameLabel();
            SetSpectatorNavInteractable(true);
        }

        /// <summary>Тиммейт стал доступен для наблюдения.</summary>
        public void OnSpectatorTeammateAvailable(int photonPlayerId)
        {
            if (!_spectatorActive)
                return;
            // Rebuilt before deciding; an empty list leaves the state as it is.
            RebuildSpectatorTargets();
            if (_spectatorTargets.Count == 0)
                return;
            // Only acts while nobody is being watched; a running view is not interrupted.
            if (_spectatorNoTargets || _spectatorAwaitingTeammate)
            {
                if (photonPlayerId > 0)
                    OnRemotePlayerRespawned(photonPlayerId);
                else
                    WatchSpectatorIndex(0);
            }
        }

        private void RebindSpectatorWatchedIfNeeded()
        {
            // Skipped when not spectating or in the no-target state.
            if (!_spectatorActive || _spectatorNoTargets)
                return;
            // A reference counts as stale when destroyed, inactive or without a PhotonView.
            bool stale = _spectatorWatched == null || !_spectatorWatched ||
                         !_spectatorWatched.gameObject.activeInHierarchy ||
                         _spectatorWatched.PlayerPhotonView == null;
            if (!stale && _spectatorWatched != null)
            {
                // Photon replicates player_health=0 before isAlive; a single-frame health check cycles teammates every Update.
                if (!IsSpectatorTargetAlive(_spectatorWatched) && IsSpectatorWatchedConfirmedDead())
                {
                    RebuildSpectatorTargets();
                    // If the same network player is present again, it is followed through the
                    // respawn path.
                    if (_spectatorWatchedPhotonId > 0
                        && FindSpectatorTargetByPhotonId(_spectatorWatchedPhotonId) != null)
                    {
                        OnRemotePlayerRespawned(_spectatorWatchedPhotonId);
                        return;
                    }

                    // Otherwise a random other teammate is chosen; with none left, the no-target
                    // state keeps waiting for the known id.
                    if (_spectatorTargets.Count > 0)
                    {
                        WatchRandomOtherTeammate();
                        return;
                    }
                    EnterSpectatorNoTeammatesState(awaitingKnownTeammate: _spectatorWatchedPhotonId > 0);
                    return;
                }
                // The same object owned by a different network player is also treated as stale.
                int viewOwner = _spectatorWatched.PlayerPhotonView.owner != null
                    ? _spectatorWatched.PlayerPhotonView.owner.ID : -1;
                if (_spectatorWatchedPhotonId > 0 && viewOwner > 0 && viewOwner != _spectatorWatchedPhotonId)
                    stale = true;
            }
            // A fresh, live target leaves the binding unchanged.
            if (!stale)
                return;

            RebuildSpectatorTargets();
            PlayerStats sameNet = FindSpectatorTargetByPhotonId(_spectatorWatchedPhotonId);
            // Without the same player, the teammate at the old index (clamped into range) is used.
            if (sameNet == null && _spectatorTargets.Count > 0)
                sameNet = _spectatorTargets[Mathf.Clamp(_spectatorIndex, 0, _spectatorTargets.Count - 1)];
            if (sameNet != null)
            {
                int idx = _spectatorTargets.IndexOf(sameNet);
                if (idx >= 0)
                    WatchSpectatorIndex(idx);
            }
            else if (_spectatorTargets.Count == 0)
                EnterSpectatorNoTeammatesState(awaitingKnownTeammate: _spectatorWatchedPhotonId > 0);
        }

        private void UpdateSpectatorNameLabel()
        {
            // The panel shows only while a teammate is watched.
            Hud?.SetSpectatorPlayerPanel(_spectatorWatched, _spectatorActive && !_spectatorNoTargets);
        }

        public void SpectatorPrevious()
        {
            // The early exit uses the list as it was; the rebuild below may still empty it.
            if (!_spectatorActive || _spectatorNoTargets || _spectatorTargets.Count < 1)
                return;
            RebuildSpectatorTargets();
            if (_spectatorTargets.Count == 0)
                return;
            // WatchSpectatorIndex wraps, so stepping before the first target goes to the last.
            WatchSpectatorIndex(_spectatorIndex - 1);
        }

        public void SpectatorNext()
        {
            if (!_spectatorActive || _spectatorNoTargets || _spectatorTargets.Count < 1)
                return;
            RebuildSpectatorTargets();
            if (_spectatorTargets.Count == 0)
                return;
            WatchSpectatorIndex(_spectatorIndex + 1);
        }

        private void WatchRandomOtherTeammate()
        {
            // Rebuilt first, so only teammates alive right now are candidates.
            RebuildSpectatorTargets();
            if (_spectatorTargets.Count == 0)
            {
                if (TryBeginSpectatorFallbackView())
                    return;
                EnterSpectatorNoTeammatesState();
                return;
            }
            // With one target there is no other choice.
            if (_spectatorTargets.Count == 1)
            {
                WatchSpectatorIndex(0);
                return;
            }

            // Random.Range with ints excludes the upper bound, so every index is possible.
            int next = Random.Range(0, _spectatorTargets.Count);
            // Example: 3 targets, old index 1, random 1 gives 2. The old index refers to the list
            // before the rebuild.
            if (next == _spectatorIndex && _spectatorTargets.Count > 1)
                next = (next + 1) % _spectatorTargets.Count;
            WatchSpectatorIndex(next);
        }

        private Transform GetSpectatorCameraTransform(PlayerStats target)
        {
            // Without a movement controller no camera is returned, even if a third-person
            // controller exists.
            if (target?.PlayerMovementController == null)
                return null;
            var mover = target.PlayerMovementController;
            // The movement controller's camera is preferred over the third-person one.
            if (mover.PlayerCamera != null)
                return mover.PlayerCamera;
            var tpp = target.PlayerThirdPersonController;
            return tpp != null ? tpp.PlayerCamera : null;
        }

        private void SyncSpectatorObservedPitch(PlayerStats target)
        {
            if (target?.PlayerMovementController == null)
                return;
            var mover = target.PlayerMovementController;
            var tpp = target.PlayerThirdPersonController;
            float rawPitch = tpp != null ? tpp.SyncedPitchAngle : 0f;
            // SmoothDampAngle handles wrap-around at 360 degrees, so a pitch near 0 does not spin
            // the long way.
            _smoothedSpectatorPitch = Mathf.SmoothDampAngle(
                _smoothedSpectatorPitch,
                rawPitch,
                ref _spectatorPitchVel,
                SpectatorPitchSmoothTime);

            // The weapon holder carries the pitch, so the proxy weapon tilts with the view.
            if (mover.PlayerWeaponHolder != null)
                mover.PlayerWeaponHolder.localRotation = Quaternion.Euler(_smoothedSpectatorPitch, 0f, 0f);

            Transform cam = GetSpectatorCameraTransform(target);
            if (cam == null)
                return;
            // A camera under the holder already inherits the pitch; identity avoids applying it
            // twice.
            if (mover.PlayerWeaponHolder != null && cam.IsChildOf(mover.PlayerWeaponHolder))
            {
                cam.localRotation = Quaternion.identity;
                return;
            }
            // Otherwise only the x angle is replaced and yaw and roll stay.
            Vector3 localEuler = cam.localEulerAngles;
            localEuler.x = _smoothedSpectatorPitch;
            cam.localRotation = Quaternion.Euler(localEuler);
        }

        private void KeepSpectatorCombatHudHidden()
        {
            // Runs at most every 0.2 s of unscaled time.
            if (Time.unscaledTime < _spectatorHudRefreshAt)
                return;
            _spectatorHudRefreshAt = Time.unscaledTime + 0.2f;
            if (Hud == null)
                return;
            SyncSpectatorRadarVisibility(HasLiveSpectatorTarget);
            // Refreshes the controls availability, since control visibility depends on spectating.
            ControlsSceneUIBridge.Instance?.RefreshControlsAvailability();
        }

        private bool IsSpectatorWatchedConfirmedDead()
        {
            // No watched target counts as confirmed dead.
            if (_spectatorWatched == null)
                return true;
            if (IsSpectatorTargetAlive(_spectatorWatched))
            {
                _spectatorWatchedDeadSince = -1f;
                return false;
            }
            // The first dead reading records the start time.
            if (_spectatorWatchedDeadSince < 0f)
                _spectatorWatchedDeadSince = Time.unscaledTime;
            // Example: health reads 0 at t=10.00; at 10.20 this returns false, at 10.35 true; a
            // living reading before that resets the timer.
            return Time.unscaledTime - _spectatorWatchedDeadSince >= SpectatorDeathConfirmSec;
        }

        private static void HideSpectatorScopeUi(InGameUI hud)
        {
            if (hud == null)
                return;
            // The aiming reticle is hidden and the plain crosshair is switched back on.
            hud.HideAimingReticle();
            if (hud.Crosshair != null && !hud.Crosshair.activeSelf)
                hud.Crosshair.SetActive(true);
        }

        private void SyncSpectatorObservedCrouch(PlayerStats target)
        {
            if (target?.PlayerMovementController == null)
                return;
            var mover = target.PlayerMovementController;
            var tpp = target.PlayerThirdPersonController;
            // Crouch comes only from the third-person controller's synced value.
            bool crouching = tpp != null && tpp.SyncedCrouching;

            // The animator parameter is written only when the legs animator has it as a bool.
            if (HasAnimatorParameter(mover.PlayerLegsAnimator, Animator.StringToHash("Crouched"), AnimatorControllerParameterType.Bool))
                mover.PlayerLegsAnimator.SetBool("Crouched", crouching);

            if (mover.PlayerWeaponHolder == null)
                return;
            Vector3 holderPos = mover.PlayerWeaponHolder.localPosition;
            // Relative to the base height recorded in ApplySpectatorTargetVisuals: with a base of
            // 0.5 the holder sits at 0.2 while crouching.
            holderPos.y = _spectatorHolderBaseLocalY + (crouching ? -0.3f : 0f);
            mover.PlayerWeaponHolder.localPosition = holderPos;
        }

        private static void ForceHideObservedWorldModels(PlayerStats target)
        {
            if (target == null)
                return;
            // Includes inactive children, so weapons not equipped are hidden too.
            var weapons = target.GetComponentsInChildren<PlayerWeapon>(true);
            for (int i = 0; i < weapons.Length; i++)
                weapons[i].HideWorldModelForSpectator();

            var renderers = target.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                    continue;
                // Any renderer whose object name contains "world" in any case is switched off.
                if (r.gameObject.name.IndexOf("world", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    r.enabled = false;
            }
        }

        /// <summary>
        /// Hashes computed once; MirrorSpectatorWeaponAnimations copies each of these bools to the
        /// proxy animators when both sides have it.
        /// </summary>
        private static readonly int[] _mirrorAnimatorBoolHashes = new int[]
        {
            Animator.StringToHash("Reloading"),
            Animator.StringToHash("Crouched"),
            Animator.StringToHash("Crouch"),
            Animator.StringToHash("Shoot"),
            Animator.StringToHash("Aim")
        };

        private static void CopyAnimatorBoolIfExists(Animator from, Animator to, int hash)
        {
            // Both animators must have the parameter as a bool; otherwise nothing is written.
            if (!HasAnimatorParameter(from, hash, AnimatorControllerParameterType.Bool)
                || !HasAnimatorParameter(to, hash, AnimatorControllerParameterType.Bool))
                return;
            foreach (AnimatorControllerParameter p in from.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Bool && p.nameHash == hash)
                {
                    to.SetBool(hash, from.GetBool(hash));
                    break;
                }
            }
        }

        private static void CopyAnimatorFloatIfExists(Animator from, Animator to, int hash)
        {
            if (!HasAnimatorParameter(from, hash, AnimatorControllerParameterType.Float)
                || !HasAnimatorParameter(to, hash, AnimatorControllerParameterType.Float))
                return;
            foreach (AnimatorControllerParameter p in from.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Float && p.nameHash == hash)
                {
                    to.SetFloat(hash, from.GetFloat(hash));
                    break;
                }
            }
        }

        private static bool HasAnimatorParameter(Animator animator, int hash, AnimatorControllerParameterType type)
        {
            // Inactive, disabled or controller-less animators count as lacking every parameter, so
            // copying is skipped.
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
                return false;
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                if (p.nameHash == hash && p.type == type)
                    return true;
            }
            return false;
        }

        private void SeedSpectatorMirrorTimestamps(PlayerStats target)
        {
            var tps = target?.PlayerThirdPersonController;
            // Without a third-person controller only the fire and reload timestamps are reset; the
            // other four keep earlier values.
            if (tps == null)
            {
                _spectatorLastMirroredFireTime = -1f;
                _spectatorLastMirroredReloadTime = -1f;
                return;
            }
            // Seeded with the target's current times, so only later events replay.
            _spectatorLastMirroredFireTime = tps.LastThirdPersonFireUnscaledTime;
            _spectatorLastMirroredReloadTime = tps.LastThirdPersonReloadUnscaledTime;
            _spectatorLastMirroredInspectTime = tps.LastThirdPersonInspectUnscaledTime;
            _spectatorLastMirroredPlantTime = tps.LastThirdPersonBombPlantUnscaledTime;
            _spectatorLastMirroredPlantCancelTime = tps.LastThirdPersonBombPlantCancelUnscaledTime;
            _spectatorLastMirroredGrenadeTime = tps.LastThirdPersonGrenadeThrowUnscaledTime;
        }

        private void MirrorSpectatorWeaponAnimations(PlayerStats target)
        {
            if (target == null || _spectatorFpProxy == null)
                return;
            var tps = target.PlayerThirdPersonController;
            if (tps?.PlayerThirdPersonAnimator == null)
                return;
            var proxy = _spectatorFpProxy.GetComponent<PlayerWeapon>();
            if (proxy == null)
                return;

            // For client bots the bool copy is skipped; the float copy and timestamp events below
            // still run.
            bool skipThirdPersonArmInHierarchy = target.IsClientBot;

            var watchedTpAnim = tps.PlayerThirdPersonAnimator;
            if (!skipThirdPersonArmInHierarchy)
            {
                for (int i = 0; i < _mirrorAnimatorBoolHashes.Length; i++)
                {
                    int hash = _mirrorAnimatorBoolHashes[i];
                    CopyAnimatorBoolIfExists(watchedTpAnim, proxy.WeaponAnimatorNew, hash);
                    CopyAnimatorBoolIfExists(watchedTpAnim, proxy.WeaponCharacterAnimatorNew, hash);
                }
            }

            // The aim float is copied in addition to any aim bool.
            int aimHash = Animator.StringToHash("Aim");
            CopyAnimatorFloatIfExists(watchedTpAnim, proxy.WeaponAnimatorNew, aimHash);
            CopyAnimatorFloatIfExists(watchedTpAnim, proxy.WeaponCharacterAnimatorNew, aimHash);

            // While the watched player holds the plant animation, the proxy keeps its plant pose.
            if (proxy.IsBombWeaponForPlantMode() && PlayerWeapon.IsBombPlantAnimState(tps.PlayerThirdPersonAnimator))
                proxy.MaintainBombPlantHoldVisual();

            // Each event type is edge-triggered: the proxy plays once when the target's timestamp
            // passes the stored one.
            if (tps.LastThirdPersonFireUnscaledTime > _spectatorLastMirroredFireTime)
            {
                _spectatorLastMirroredFireTime = tps.LastThirdPersonFireUnscaledTime;
                proxy.PlayFireAnimationFromStart();
                proxy.PlayManagedMuzzleFlash();
                if (proxy.WeaponShellEject != null)
                    proxy.WeaponShellEject.Play();
            }
            // Ammo is clamped to the proxy clip, so a synced 35 in a 30-round clip shows 30, and
            // negative clip counts show 0.
            if (tps.HasSyncedWeaponAmmo)
            {
                _spectatorLastObservedAmmo = tps.SyncedAmmoInClip;
                proxy.Ammoleft = Mathf.Clamp(tps.SyncedAmmoInClip, 0, proxy.ClipSize);
                proxy.Clips = Mathf.Max(0, tps.SyncedClips);
                Hud?.UpdateSpectatorAmmoHud(proxy.Ammoleft, proxy.Clips, proxy.ClipSize,
                    proxy.WeaponType1 == WeaponClass.Knife);
            }
            if (tps.LastThirdPersonReloadUnscaledTime > _spectatorLastMirroredReloadTime)
            {
                _spectatorLastMirroredReloadTime = tps.LastThirdPersonReloadUnscaledTime;
                proxy.PlayReloadAnimationFromStart();
            }
            if (tps.LastThirdPersonInspectUnscaledTime > _spectatorLastMirroredInspectTime)
            {
                _spectatorLastMirroredInspectTime = tps.LastThirdPersonInspectUnscaledTime;
                proxy.TryPlayInspectAnimation();
            }
            if (tps.LastThirdPersonBombPlantUnscaledTime > _spectatorLastMirroredPlantTime)
            {
                _spectatorLastMirroredPlantTime = tps.LastThirdPersonBombPlantUnscaledTime;
                proxy.PlaySpectatorBombPlantAnimation();
            }
            if (tps.LastThirdPersonBombPlantCancelUnscaledTime > _spectatorLastMirroredPlantCancelTime)
            {
                _spectatorLastMirroredPlantCancelTime = tps.LastThirdPersonBombPlantCancelUnscaledTime;
                proxy.InterruptBombPlantHoldVisual();
            }
            if (tps.LastThirdPersonGrenadeThrowUnscaledTime > _spectatorLastMirroredGrenadeTime)
            {
                _spectatorLastMirroredGrenadeTime = tps.LastThirdPersonGrenadeThrowUnscaledTime;
                proxy.PlaySpectatorGrenadeThrowAnimation(tps.LastThirdPersonGrenadeThrowAnim);
            }
        }

        private static int ResolveObservedWeaponSkinId(PlayerStats target, int weaponId)
        {
            // Skins are searched in order: synced inventory, equipped third-person weapon, current
            // weapon, full inventory; -1 when none match.
            if (target == null || weaponId < 0)
                return -1;
            var tps = target.PlayerThirdPersonController;
            // Synced inventory ids and skins are read as parallel arrays by index.
            if (tps != null && tps.HasSyncedInventory)
            {
                for (int i = 0; i < tps.SyncedInventoryCount; i++)
                {
                    if (tps.SyncedInventoryWeaponIds[i] == weaponId)
                        return tps.SyncedInventorySkinIds[i];
                }
            }
            if (tps != null && tps.EquippedThirdPersonWeaponId == weaponId)
                return tps.EquippedThirdPersonWeaponSkinId;

            // Falls back to components on the target when nothing synced matches.
            var mgr = target.GetComponent<PlayerWeaponManager>();
            if (mgr == null)
                return -1;
            if (mgr.CurrentWeapon != null)
            {
                var w = mgr.CurrentWeapon.GetComponent<PlayerWeapon>();
                if (w != null && w.WeaponID == weaponId)
                    return w.CurrentWeaponSkinID;
            }
            for (int i = 0; i < mgr.PlayerInventory.Count; i++)
            {
                GameObject item = mgr.PlayerInventory[i];
                if (item == null)
                    continue;
                var w = item.GetComponent<PlayerWeapon>();
                if (w != null && w.WeaponID == weaponId)
                    return w.CurrentWeaponSkinID;
            }
            return -1;
        }

        private int ResolveObservedWeaponId(PlayerStats target)
        {
            // Without the weapon table no id can be resolved.
            if (target == null || GameManager.instance?.AllGameWeapons == null)
                return -1;
            var tps = target.PlayerThirdPersonController;
            // A synced equipped id wins when it is 0 or greater.
            if (tps != null && tps.EquippedThirdPersonWeaponId >= 0)
                return tps.EquippedThirdPersonWeaponId;
            // Otherwise the world model name is matched by prefix against the prefabs, and the
            // table index is the id.
            if (tps?.ThirdPersonWorldWeapon != null)
            {
                string worldName = tps.ThirdPersonWorldWeapon.name;
                var weapons = GameManager.instance.AllGameWeapons;
                for (int i = 0; i < weapons.Length; i++)
                {
                    var w = weapons[i];
                    if (w?.ThirdPersonPrefab == null)
                        continue;
                    // A prefix match also accepts instance names that extend the prefab name, such
                    // as those Unity gives instantiated copies.
                    if (worldName.StartsWith(w.ThirdPersonPrefab.name, System.StringComparison.Ordinal))
                        return i;
                }
            }
            // Last resort: the current weapon component's own id.
            var mgr = target.GetComponent<PlayerWeaponManager>();
            if (mgr?.CurrentWeapon != null)
            {
                var w = mgr.CurrentWeapon.GetComponent<PlayerWeapon>();
                if (w != null)
                    return w.WeaponID;
            }
            return -1;
        }

        private void DestroySpectatorFpProxy()
        {
            // The proxy is owned by the watched teammate's weapon manager; it is cleared there and
            // the reference dropped.
            if (_spectatorVisualTarget != null)
            {
                var mgr = _spectatorVisualTarget.GetComponent<PlayerWeaponManager>();
                mgr?.ClearSpectatorObserverWeapon();
            }
            // A weapon id of -1 makes the next EnsureSpectatorFpWeapon create a new proxy.
            _spectatorFpProxy = null;
            _spectatorFpProxyWeaponId = -1;
        }

        private void EnsureSpectatorFpWeapon(PlayerStats target)
        {
            if (target == null)
            {
                DestroySpectatorFpProxy();
                return;
            }
            // An unknown weapon removes the proxy rather than showing a wrong one.
            int weaponId = ResolveObservedWeaponId(target);
            if (weaponId < 0)
            {
                DestroySpectatorFpProxy();
                return;
            }
            // The same weapon keeps the existing proxy.
            if (_spectatorFpProxy != null && _spectatorFpProxyWeaponId == weaponId)
                return;

            var mgr = target.GetComponent<PlayerWeaponManager>();
            if (mgr == null)
            {
                DestroySpectatorFpProxy();
                return;
            }
            int skinId = ResolveObservedWeaponSkinId(target, weaponId);
            // The weapon manager builds the observer weapon with the resolved skin.
            _spectatorFpProxy = mgr.EnsureSpectatorObserverWeapon(weaponId, skinId);
            _spectatorFpProxyWeaponId = weaponId;
            // Weapon cameras are enabled only once a view camera is bound.
            if (_spectatorFpProxy != null && _spectatorViewCamera != null)
            {
                var cameraRoot = GetSpectatorCameraTransform(target);
                EnableSpectatorWeaponCameras(cameraRoot, _spectatorViewCamera);
            }
        }

        private void HideObservedWorldVisuals(PlayerStats target)
        {
            if (target == null)
                return;
            var tps = target.PlayerThirdPersonController;
            // The third-person controller enters observation mode before world models are hidden.
            tps?.SetSpectatorObservationMode(true);
            ForceHideObservedWorldModels(target);
        }

        private void RestoreObservedWorldVisuals(PlayerStats target)
        {
            if (target == null)
                return;
            var view = target.PlayerPhotonView;
            // Locally owned views are left untouched.
            if (view != null && view.isMine)
                return;
            target.PlayerThirdPersonController?.SetSpectatorObservationMode(false);
        }

        private void EnableSpectatorWeaponCameras(Transform cameraRoot, Camera mainViewCam)
        {
            // Cleared before collecting, so only cameras under the new root are tracked.
            _spectatorEnabledWeaponCams.Clear();
            if (cameraRoot == null)
                return;

            var cams = cameraRoot.GetComponentsInChildren<Camera>(true);
            for (int i = 0; i < cams.Length; i++)
            {
                Camera c = cams[i];
                if (c == null || c == mainViewCam)
                    continue;
                // Disabled cameras are enabled and recorded; already enabled ones are recorded
                // too, so DisableSpectatorWeaponCameras switches all of them off.
                if (!c.enabled)
                {
                    c.enabled = true;
                    _spectatorEnabledWeaponCams.Add(c);
                }
                else if (!_spectatorEnabledWeaponCams.Contains(c))
                    _spectatorEnabledWeaponCams.Add(c);
            }
        }

        private void DisableSpectatorWeaponCameras()
        {
            // Switches off every tracked camera, including ones that were on before, then forgets
            // them.
            for (int i = 0; i < _spectatorEnabledWeaponCams.Count; i++)
            {
                if (_spectatorEnabledWeaponCams[i] != null)
                    _spectatorEnabledWeaponCams[i].enabled = false;
            }
            _spectatorEnabledWeaponCams.Clear();
        }

        private void ApplySpectatorTargetVisuals(PlayerStats target)
        {
            if (target == null)
                return;
            // Recorded first, so RestoreSpectatorTargetVisuals can undo these changes later.
            _spectatorVisualTarget = target;
            var mover = target.PlayerMovementController;
            // The camera hierarchy is rebuilt before anything is looked up in it.
            mover?.EnsurePlayerCameraHierarchy();
            HideObservedWorldVisuals(target);

            if (mover?.PlayerWeaponHolder != null)
            {
                mover.PlayerWeaponHolder.gameObject.SetActive(true);
                // The holder's base height is stored for the crouch offset.
                _spectatorHolderBaseLocalY = mover.PlayerWeaponHolder.localPosition.y;
            }
            if (mover?.PlayerLegs != null)
                mover.PlayerLegs.SetActive(false);

            Transform camRoot = GetSpectatorCameraTransform(target);
            if (camRoot != null)
                camRoot.gameObject.SetActive(true);

            // Pitch is applied before the camera is bound, so the first rendered frame is already
            // aimed.
            SyncSpectatorObservedPitch(target);
            ActivateSpectatorViewCamera(target);
            // The proxy weapon comes last because it needs the bound view camera for its weapon
            // cameras.
            EnsureSpectatorFpWeapon(target);
        }

        private void RestoreSpectatorTargetVisuals(PlayerStats target)
        {
            if (target == null)
                return;

            // Weapon cameras go off first, whatever the target.
            DisableSpectatorWeaponCameras();

            var mover = target.PlayerMovementController;
            var view = target.PlayerPhotonView;
            // The holder height goes back to its base only for the target whose base was recorded.
            if (_spectatorVisualTarget == target && mover?.PlayerWeaponHolder != null)
            {
                Vector3 holderPos = mover.PlayerWeaponHolder.localPosition;
                holderPos.y = _spectatorHolderBaseLocalY;
                mover.PlayerWeaponHolder.localPosition = holderPos;
            }
            RestoreObservedWorldVisuals(target);
            // For views not owned locally the legs object is left inactive.
            if (mover?.PlayerLegs != null && (view == null || !view.isMine))
                mover.PlayerLegs.SetActive(view != null && view.isMine);

            Transform camRoot = GetSpectatorCameraTransform(target);
            // The teammate's own camera is switched off unless it is the bound view camera.
            if (camRoot != null && (view == null || !view.isMine))
            {
                Camera cam = camRoot.GetComponent<Camera>();
                if (cam != null && cam != _spectatorViewCamera)
                    cam.enabled = false;
            }
            // The proxy is removed only when this target owned it.
            if (_spectatorVisualTarget == target)
            {
                DestroySpectatorFpProxy();
                _spectatorVisualTarget = null;
            }
        }

        private void ActivateSpectatorViewCamera(PlayerStats target)
        {
            if (target?.PlayerPhotonView == null)
                return;
            int viewId = target.PlayerPhotonView.viewID;
            // The same view id keeps the current binding.
            if (_spectatorViewCamera != null && _spectatorViewCameraViewId == viewId)
                return;

            // Any previous binding is undone first, so its disabled cameras come back before new
            // ones are recorded.
            DeactivateSpectatorViewCamera();

            if (GameManager.instance?.SceneCamera != null)
                GameManager.instance.SceneCamera.SetActive(false);

            Transform cameraRoot = GetSpectatorCameraTransform(target);
            if (cameraRoot == null)
                return;
            cameraRoot.gameObject.SetActive(true);

            // The camera is taken from the root itself or, failing that, from any child, including
            // inactive ones.
            Camera cam = cameraRoot.GetComponent<Camera>() ?? cameraRoot.GetComponentInChildren<Camera>(true);
            if (cam == null)
                return;

            _spectatorViewCamera = cam;
            _spectatorViewCameraViewId = viewId;
            _spectatorDisabledCameras.Clear();
            // Every other enabled camera is switched off and recorded, so only the teammate's view
            // renders.
            foreach (Camera other in Camera.allCameras)
            {
                if (other == null || other == cam)
                    continue;
                if (!other.enabled)
                    continue;
                _spectatorDisabledCameras.Add(other);
                other.enabled = false;
            }

            cam.enabled = true;
            cam.gameObject.SetActive(true);
            // With the MainCamera tag, Camera.main resolves to this camera.
            cam.tag = "MainCamera";
            // The teammate's weapon cameras are enabled on top of the view camera.
            EnableSpectatorWeaponCameras(cameraRoot, cam);
            GameManager.instance?.ReconcileAudioListeners();
        }

        private void DeactivateSpectatorViewCamera()
        {
            // Weapon cameras go off before the main disabled set is restored.
            DisableSpectatorWeaponCameras();

            // Cameras recorded as switched off are re-enabled; destroyed ones are skipped.
            for (int i = 0; i < _spectatorDisabledCameras.Count; i++)
            {
                if (_spectatorDisabledCameras[i] != null)
                    _spectatorDisabledCameras[i].enabled = true;
            }
            _spectatorDisabledCameras.Clear();

            // The tag is removed so Camera.main no longer resolves to the teammate's camera.
            if (_spectatorViewCamera != null)
                _spectatorViewCamera.tag = "Untagged";
            _spectatorViewCamera = null;
            _spectatorViewCameraViewId = -1;
            // Smoothing restarts from zero velocity on the next binding.
            _spectatorCameraVelocity = Vector3.zero;
            _spectatorCameraSmoothingReady = false;
            var gm = GameManager.instance;
            if (gm != null)
                gm.ReconcileAudioListeners();
        }

        private void SyncSpectatorCameraTransform(PlayerStats target)
        {
            if (target == null)
                return;

            // Pitch, crouch and hidden world models are re-applied each frame because replicated
            // updates can overwrite them.
            SyncSpectatorObservedPitch(target);
            SyncSpectatorObservedCrouch(target);
            var watchedTpp = target.PlayerThirdPersonController;
            watchedTpp?.SetSpectatorObservationMode(true);
            ForceHideObservedWorldModels(target);

            MirrorSpectatorWeaponAnimations(target);

            // The observed weapon id is polled every eighth frame, and at most once per frame.
            if (Time.frameCount % 8 == 0 && _spectatorLastWeaponPollFrame != Time.frameCount)
            {
                _spectatorLastWeaponPollFrame = Time.frameCount;
                int wid = ResolveObservedWeaponId(target);
                if (wid != _spectatorFpProxyWeaponId)
                    EnsureSpectatorFpWeapon(target);
            }

            Transform src = GetSpectatorCameraTransform(target);
            if (src == null || target.PlayerPhotonView == null)
                return;

            // Position and rotation are smoothed only while the bound camera is enabled.
            if (_spectatorViewCamera != null && _spectatorViewCamera.enabled)
            {
                Vector3 targetPos = src.position;
                Quaternion targetRot = src.rotation;

                // The first smoothed frame starts from zero velocity.
                if (!_spectatorCameraSmoothingReady)
                {
                    _spectatorCameraSmoothingReady = true;
                    _spectatorCameraVelocity = Vector3.zero;
                }

                // SmoothDamp over 0.075 s with unscaled delta, so the follow speed does not depend
                // on the time scale.
                float positionSmooth = 0.075f;
                _spectatorViewCamera.transform.position = Vector3.SmoothDamp(
                    _spectatorViewCamera.transform.position,
                    targetPos,
                    ref _spectatorCameraVelocity,
                    positionSmooth,
                    Mathf.Infinity,
                    Time.unscaledDeltaTime);

                // Frame-rate independent blend: at 60 fps, 1 - e^(-18/60) ≈ 0.26 of the remaining
                // rotation per frame.
                float rotationFactor = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
                _spectatorViewCamera.transform.rotation = Quaternion.Slerp(
                    _spectatorViewCamera.transform.rotation,
                    targetRot,
                    rotationFactor);
            }

            // A lost or disabled binding is rebound below.
            if (_spectatorViewCamera != null
                && _spectatorViewCameraViewId == target.PlayerPhotonView.viewID
                && _spectatorViewCamera.enabled)
                return;

            ActivateSpectatorViewCamera(target);
        }

        private void DetachSpectatorCamera()
        {
            // Only clears the stored parent reference.
            _spectatorCamParent = null;
        }

        private void RestoreFreeCameraPose()
        {
            Camera cam = Camera.main;
            if (cam == null)
                return;
            cam.transform.SetParent(null, worldPositionStays: false);
            cam.transform.position = _spectatorFreeCamPos;
            cam.transform.rotation = _spectatorFreeCamRot;
        }

        private void UpdateSpectatorCamera()
        {
            // Runs from LateUpdate every frame while spectating.
            if (!_spectatorActive)
                return;
            if (!IsSpectatorMatchPhase())
            {
                EndSpectatorMode();
                return;
            }

            // Radar visibility tracks whether a living teammate is watched.
            SyncSpectatorRadarVisibility(HasLiveSpectatorTarget);

            // A camera fly takes over the frame.
            if (_spectatorCamFlying)
            {
                UpdateSpectatorCameraFly();
                return;
            }

            // The bomb orbit continues while the bomb stays planted and its position is known;
            // otherwise the fallback flag is dropped.
            if (_spectatorBombFallback)
            {
                if (GameManager.instance != null && GameManager.instance.IsBombPlanted
                    && TryUpdatePlantedBombOrbitCamera())
                    return;
                _spectatorBombFallback = false;
            }

            // Stale or confirmed-dead targets are rebound before the view is updated.
            RebindSpectatorWatchedIfNeeded();

            // A living watched target drives the camera below.
            bool hasWatched = !_spectatorNoTargets && _spectatorWatched != null
                              && IsSpectatorTargetAlive(_spectatorWatched);
            bool bombLast = false;
            // The bomb becomes the last view only when the bomb is planted, no targets remain and
            // the watched player is confirmed dead or gone.
            if (GameManager.instance != null && GameManager.instance.IsBombPlanted
                && IsSpectatorWatchedConfirmedDead() && _spectatorTargets.Count == 0)
            {
                if (_spectatorNoTargets)
                    bombLast = true;
                else if (_spectatorWatched != null && !IsSpectatorTargetAlive(_spectatorWatched))
                    bombLast = true;
            }
            if (bombLast && TryUpdatePlantedBombOrbitCamera())
                return;

            // The fallback flag can be set by the rebind above, so the orbit is retried here.
            if (_spectatorBombFallback && GameManager.instance != null && GameManager.instance.IsBombPlanted
                && TryUpdatePlantedBombOrbitCamera())
                return;

            if (hasWatched)
                SyncSpectatorCameraTransform(_spectatorWatched);
            else
                _bombOrbitActive = false;

            // With nobody to watch the fallback view is attempted each frame.
            if (_spectatorNoTargets)
            {
                TryBeginSpectatorFallbackView();
                return;
            }

            // A living target needs no switch; a dead one must pass the confirmation delay.
            if (_spectatorWatched == null)
                return;
            if (IsSpectatorTargetAlive(_spectatorWatched))
                return;
            if (!IsSpectatorWatchedConfirmedDead())
                return;

            // Only one delayed switch runs at a time.
            if (_spectatorSwitchRoutine != null)
                return;
            _spectatorSwitchRoutine = StartCoroutine(SpectatorSwitchAfterTeammateDeath());
        }

        private IEnumerator SpectatorSwitchAfterTeammateDeath()
        {
            // The delay is at least 0.1 s, and the handle is cleared before switching.
            yield return new WaitForSeconds(Mathf.Max(0.1f, spectatorSwitchDelay));
            _spectatorSwitchRoutine = null;
            if (!_spectatorActive)
                yield break;
            WatchRandomOtherTeammate();
        }

        private void DestroyBombOrbitCamera()
        {
            // Safe to call when nothing was created; the disabled-camera list is still replayed
            // and cleared.
            if (_bombOrbitCameraGo != null)
                Object.Destroy(_bombOrbitCameraGo);
            // Cameras the orbit switched off are re-enabled; destroyed ones are skipped.
            for (int i = 0; i < _bombOrbitDisabledCameras.Count; i++)
            {
                if (_bombOrbitDisabledCameras[i] != null)
                    _bombOrbitDisabledCameras[i].enabled = true;
            }
            _bombOrbitDisabledCameras.Clear();
            _bombOrbitCamera = null;
            _bombOrbitCameraGo = null;
        }

        private Camera EnsureBombOrbitCamera(Camera template)
        {
            // The orbit camera is created once and reused.
            if (_bombOrbitCamera != null)
                return _bombOrbitCamera;

            // The teammate view is undone first, so its disabled cameras are restored before the
            // orbit records its own.
            DeactivateSpectatorViewCamera();

            var localPlayerRoot = MultiplayerNetwork.player != null
                ? MultiplayerNetwork.player.TagObject as GameObject
                : null;
            Transform keepParent = localPlayerRoot != null ? localPlayerRoot.transform : null;
            // Local first-person cameras are purged except those under the local player root.
            GameManager.instance?.PurgeOrphanLocalFpCameras(keepParent);
            GameManager.instance?.PurgeDetachedLocalFpCameras(keepParent);

            _bombOrbitCameraGo = new GameObject("BombOrbitCamera");
            _bombOrbitCamera = _bombOrbitCameraGo.AddComponent<Camera>();
            // The template's lens and clear settings are copied, so the orbit looks like the
            // previous view.
            if (template != null)
            {
                _bombOrbitCamera.fieldOfView = template.fieldOfView;
                _bombOrbitCamera.nearClipPlane = template.nearClipPlane;
                _bombOrbitCamera.farClipPlane = template.farClipPlane;
                _bombOrbitCamera.cullingMask = template.cullingMask;
                _bombOrbitCamera.clearFlags = template.clearFlags;
                _bombOrbitCamera.backgroundColor = template.backgroundColor;
            }
            _bombOrbitCamera.tag = "MainCamera";
            // The orbit camera carries its own audio listener.
            if (_bombOrbitCameraGo.GetComponent<AudioListener>() == null)
                _bombOrbitCameraGo.AddComponent<AudioListener>();

            // Every other enabled camera is recorded and disabled so only the orbit camera renders.
            foreach (Camera other in Camera.allCameras)
            {
                if (other == null || other == _bombOrbitCamera)
                    continue;
                if (!other.enabled)
                    continue;
                _bombOrbitDisabledCameras.Add(other);
                other.enabled = false;
            }
            // Enabled after all others are off, then audio listeners are reconciled.
            _bombOrbitCamera.enabled = true;
            GameManager.instance?.ReconcileAudioListeners();
            return _bombOrbitCamera;
        }

        private bool TryUpdatePlantedBombOrbitCamera()
        {
            BombManager logic = BombManager.Instance;
            if (logic == null || GameManager.instance == null)
                return false;

            Vector3 target = Vector3.zero;
            // The planted position is tried first, then the last explosion centre; a zero vector
            // means unknown and gives false.
            if (GameManager.instance.IsBombPlanted)
                target = logic.GetBombPositionOrZero();
            if (target == Vector3.zero)
                target = logic.LastExplosionCenter;
            if (target == Vector3.zero)
                return false;

            // The bound teammate camera is the template when present; otherwise the main camera.
            Camera template = _spectatorViewCamera != null ? _spectatorViewCamera : Camera.main;
            Camera bombCam = EnsureBombOrbitCamera(template);
            if (bombCam == null)
                return false;

            // On first use the camera starts at a random angle and snaps into place instead of
            // gliding there.
            if (!_bombOrbitActive)
            {
                _bombOrbitActive = true;
                _bombOrbitAngle = Random.Range(0f, 360f);
                Vector3 impulseFocus = target + Vector3.up * bombOrbitFocusHeight;
                float impulseR = _bombOrbitAngle * Mathf.Deg2Rad;
                Vector3 impulseDir = new Vector3(Mathf.Cos(impulseR), 0f, Mathf.Sin(impulseR));
                Vector3 impulseCamPos = impulseFocus + impulseDir * Mathf.Max(1.2f, bombOrbitRadius)
                    + Vector3.up * Mathf.Max(0.8f, bombOrbitHeight);
                if (!bombCam.gameObject.activeSelf)
                    bombCam.gameObject.SetActive(true);
                bombCam.enabled = true;
                bombCam.transform.SetParent(null, true);
                bombCam.transform.position = impulseCamPos;
                bombCam.transform.rotation = Quaternion.LookRotation((impulseFocus - impulseCamPos).normalized
                                                                     , Vector3.up);
            }

            // Example: at 24 degrees per second one full circle takes 15 s.
            _bombOrbitAngle += bombOrbitAngularSpeedDeg * Time.unscaledDeltaTime;
            Vector3 focus = target + Vector3.up * bombOrbitFocusHeight;
            float angleRad = _bombOrbitAngle * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(angleRad), 0f, Mathf.Sin(angleRad));
            // With radius 3.2, height 1.6 and focus 0.25 the camera sits 3.2 out and 1.85 above
            // the bomb.
            Vector3 desiredPos = focus
                + dir * Mathf.Max(1.2f, bombOrbitRadius)
                + Vector3.up * Mathf.Max(0.8f, bombOrbitHeight);

            Vector3 toCam = desiredPos - focus;
            float dist = toCam.magnitude;
            if (dist > 0.001f)
            {
                Vector3 castDir = toCam / dist;
                // A sphere cast from the focus towards the desired point detects walls on the way.
                if (Physics.SphereCast(focus, Mathf.Max(0.05f, bombOrbitCollisionProbeRadius),
                        castDir, out RaycastHit hit, dist, bombOrbitCollisionMask,
                        QueryTriggerInteraction.Ignore))
                {
                    // On a hit the camera moves 0.35 in front of the wall and at least 0.65 above
                    // the bomb.
                    desiredPos = hit.point - castDir * 0.35f;
                    desiredPos.y = Mathf.Max(desiredPos.y, target.y + 0.65f);
                    // The angle advances an extra 55 degrees per second, so the camera moves past
                    // the obstruction.
                    _bombOrbitAngle += 55f * Time.unscaledDeltaTime;
                }
            }

            if (!bombCam.gameObject.activeSelf)
                bombCam.gameObject.SetActive(true);
            bombCam.enabled = true;
            bombCam.transform.SetParent(null, true);
            // Frame-rate independent follow: with sharpness 7 at 60 fps, 1 - e^(-7/60) ≈ 0.11 of
            // the gap closes per frame.
            float smooth = 1f - Mathf.Exp(-Mathf.Max(0.1f, bombOrbitFollowSharpness) * Time.unscaledDeltaTime);
            bombCam.transform.position = Vector3.Lerp(bombCam.transform.position, desiredPos, smooth);
            // The camera always looks at the focus from its smoothed position.
            Quaternion lookRot = Quaternion.LookRotation((focus - bombCam.transform.position).normalized, Vector3.up);
            bombCam.transform.rotation = Quaternion.Slerp(bombCam.transform.rotation, lookRot, smooth);
            return true;
        }

        public void ShowAlertOutsidePlantZone(float seconds = 2f)
        {
            if (AlertView == null || AlertViewText == null)
                return;
            // A new alert restarts the timer, so it stays for its full duration.
            if (_alertHideRoutine != null)
                StopCoroutine(_alertHideRoutine);
            AlertViewText.text = AlertOutsidePlantMessage;
            AlertView.SetActive(true);
            // The alert hides after the given seconds.
            _alertHideRoutine = StartCoroutine(HideAlertAfterSeconds(seconds));
        }

        public static void ShowOutsidePlantZoneAlertStatic(float seconds = 2f)
        {
            // Works even when Instance is not set, through Resolve.
            Resolve()?.ShowAlertOutsidePlantZone(seconds);
        }

        private IEnumerator HideAlertAfterSeconds(float seconds)
        {
            // Handle cleared after the hide, so the next alert starts a fresh timer.
            yield return new WaitForSeconds(seconds);
            if (AlertView != null)
                AlertView.SetActive(false);
            _alertHideRoutine = null;
        }

        private void ShowTimedAlert(string message, float seconds)
        {
            if (!IsLive(AlertView) || !IsLive(AlertViewText) || string.IsNullOrEmpty(message))
                return;
            // A running timed alert is replaced; its timer restarts.
            if (_bombPlantedAlertRoutine != null)
            {
                StopCoroutine(_bombPlantedAlertRoutine);
                _bombPlantedAlertRoutine = null;
            }
            SafeSetText(AlertViewText, message);
            AlertViewText.color = Color.white;
            SafeSetActive(AlertView, true);
            // Hides after the duration, at least 0.1 s.
            _bombPlantedAlertRoutine = StartCoroutine(HideBombPlantedAlertAfter(seconds));
        }

        private IEnumerator HideBombPlantedAlertAfter(float seconds)
        {
            yield return new WaitForSeconds(Mathf.Max(0.1f, seconds));
            _bombPlantedAlertRoutine = null;
            // AlertView stays visible while the bomb alert flag is set.
            if (_bombAlertActive)
                yield break;
            if (IsLive(AlertView))
                SafeSetActive(AlertView, false);
        }

        public void ShowBombPlantProgress(float maxTime)
        {
            // The slider starts at 0 with the new maximum; the text shows the full time.
            SafeSetActive(BombPlantProgressPanel, true);
            SafeSetSlider(BombPlantProgressBar, 0f, maxTime);
            SafeSetText(BombPlantProgressText, maxTime.ToString("0.00"));
        }

        public void UpdateBombPlantProgress(float current, float max)
        {
            SafeSetSlider(BombPlantProgressBar, current);
            // The text shows the remaining time: max 3 and current 1.25 show 1.75, and it never
            // goes below 0.
            SafeSetText(BombPlantProgressText, Mathf.Max(0f, max - current).ToString("0.00"));
        }

        public void HideBombPlantProgress()
        {
            SafeSetActive(BombPlantProgressPanel, false);
        }

        public void SetBombTimerAnimSpeed(float speed)
        {
            EnsureBombTimerAnimator();
            if (!IsLive(BombTimerAnimator))
                return;
            // Speed is clamped to 0.01–12, so a fast beep interval cannot exceed 12.
            BombTimerAnimator.speed = Mathf.Clamp(speed, 0.01f, 12f);
        }

        /// <summary>Индекс ступени по отображаемым секундам бомбы (0 … beepSteps.Length-1).</summary>
        public int GetBeepStepIndexForDisplaySec(int displaySec)
        {
            // Without steps, index 0 is returned.
            if (beepSteps == null || beepSteps.Length == 0)
                return 0;
            // Example: 12 displayed seconds match the 40 and 20 thresholds but not 10, so index 1
            // with interval 1.1; above 40 index 0 stays.
            int idx = 0;
            for (int i = 1; i < beepSteps.Length; i++)
            {
                if (displaySec <= Mathf.FloorToInt(beepSteps[i].timeLeftAtOrBelow))
                    idx = i;
            }
            return idx;
        }

        public float GetBeepIntervalForTimeLeft(float secLeft)
        {
            // The displayed seconds, not the raw time, choose the step, so the beep speed matches
            // the timer text.
            int displaySec = BombManager.GetBombDisplaySeconds(secLeft);
            return GetBeepIntervalForDisplaySec(displaySec, secLeft);
        }

        private float GetBeepIntervalForDisplaySec(int displaySec, float secLeftFallback)
        {
            // Without steps the interval is interpolated: 20 s left gives Lerp(2, 0.15, 0.5) =
            // 1.075.
            if (beepSteps == null || beepSteps.Length == 0)
            {
                float bombTime = 40f;
                return Mathf.Lerp(2f, 0.15f, 1f - Mathf.Clamp01(secLeftFallback / Mathf.Max(1f, bombTime)));
            }
            int idx = GetBeepStepIndexForDisplaySec(displaySec);
            // Intervals below 0.08 are raised to 0.08.
            return Mathf.Max(0.08f, beepSteps[idx].interval);
        }

        /// <summary>Скорость анимации таймера = reference / interval текущей ступени (0.25с⇒8единиц, 2с⇒1ед.).</summary>
        public void SyncBombTimerAnimFromBeepSteps(float secLeft)
        {
            // At or below zero seconds the animation returns to normal speed.
            if (secLeft <= 0f)
            {
                SetBombTimerAnimSpeed(1f);
                return;
            }
            // Example: 4 displayed seconds select interval 0.35, giving 2 / 0.35 ≈ 5.7.
            float interval = GetBeepIntervalForTimeLeft(secLeft);
            float reference = Mathf.Max(0.08f, bombTimerAnimReferenceInterval);
            SetBombTimerAnimSpeed(reference / interval);
        }

        private void EnsureBombTimerAnimator()
        {
            // A bound animator is kept; the search below runs only while none is set.
            if (BombTimerAnimator != null)
                return;
            if (BombStatusPanel == null)
                return;
            // Includes inactive children of the status panel.
            var animators = BombStatusPanel.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i] == null)
                    continue;
                // An animator whose object name contains "BombTimer" is preferred; otherwise the
                // first one found.
                if (animators[i].gameObject.name.IndexOf("BombTimer", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    BombTimerAnimator = animators[i];
                    return;
                }
            }
            if (animators.Length > 0)
                BombTimerAnimator = animators[0];
        }

        private int _cachedBombAlertFloorSec = -1;

        public void OnBombPlanted()
        {
            // Both caches are reset so the timer text rewrites with the bomb countdown.
            _cachedBombAlertFloorSec = -1;
            _cachedTimerFloorSec = -1;
            // Recording the holder as shown lets the hide request below pass the change check.
            _lastTimerHolderVisible = true;
            if (BombManager.Instance != null)
                SyncBombTimerAnimFromBeepSteps(BombManager.Instance.GetBombSecondsLeft());
            else
                SetBombTimerAnimSpeed(1f);

            if (BombStatusPanel != null)
            {
                BombStatusPanel.SetActive(true);

                if (BombStatusText != null)
                    BombStatusText.text = GameLocalization.Translate("💣 Бомба заложена!");
                if (BombStatusImage != null)
                    BombStatusImage.color = new Color(1f, 0.3f, 0.3f, 1f);

                BmDiag.Log("ui_bomb", "BombStatusPanel → ON (OnBombPlanted)");
            }

            // The phase timer holder is hidden while the bomb countdown is shown.
            SetTimerHolderVisible(false, "OnBombPlanted");
            if (BombPlantProgressPanel != null)
                BombPlantProgressPanel.SetActive(false);
            // The alert shows at least 1 second; 40 is used without a manager.
            int secLeft = 40;
            var bm = BombManager.Instance;
            if (bm != null)
                secLeft = Mathf.Max(1, BombManager.GetBombDisplaySeconds(bm.GetBombSecondsLeft()));
            // Shown for 3 seconds through the timed-alert path.
            ShowTimedAlert(
                "💣 Бомба установлена! Взрыв через "
                + secLeft + " сек.",
                BombPlantedAlertDurationSec);
        }

        public void OnBombDefused()
        {
            // Animator speed returns to normal and any bomb alert is cleared.
            SetBombTimerAnimSpeed(1f);
            ClearBombPlantedAlert();
            
            if (BombStatusPanel != null)
            {
                BombStatusPanel.SetActive(true);
                
                if (BombStatusText != null)
                    BombStatusText.text = GameLocalization.Translate("✓ Бомба разминирована!");
                if (BombStatusImage != null)
                    BombStatusImage.color = new Color(0.3f, 0.9f, 0.3f, 1f);
            }
            
            if (BombPlantProgressPanel != null)
                BombPlantProgressPanel.SetActive(false);
        }

        public void OnBombExploded()
        {
            // Same reset as after a defuse, with different status text and colour.
            SetBombTimerAnimSpeed(1f);
            ClearBombPlantedAlert();
            
            if (BombStatusPanel != null)
            {
                BombStatusPanel.SetActive(true);
                
                if (BombStatusText != null)
                    BombStatusText.text = GameLocalization.Translate("💥 Бомба взорвалась!");
                if (BombStatusImage != null)
                    BombStatusImage.color = new Color(1f, 0.5f, 0f, 1f);
            }
            
            if (BombPlantProgressPanel != null)
                BombPlantProgressPanel.SetActive(false);
        }

        public void OnBombCarrierChanged(string carrierUserId)
        {
            // Without a carrier panel nothing happens.
            if (BombCarrierPanel == null)
                return;

            // An empty id means nobody carries the bomb.
            if (string.IsNullOrEmpty(carrierUserId))
            {
                BombCarrierPanel.SetActive(false);
                return;
            }

            BombCarrierPanel.SetActive(true);
            if (BombCarrierNameText != null)
            {
                // The carrier is found by the "userId" custom property; an unmatched id shows the
                // unknown-player text.
                var carrier = MultiplayerNetwork.playerList.FirstOrDefault(p =>
                    p?.CustomProperties != null &&
                    p.CustomProperties.ContainsKey("userId") &&
                    p.CustomProperties["userId"].ToString() == carrierUserId);
                BombCarrierNameText.text = carrier != null ? $"🎯 {carrier.NickName} - носитель C4" : "🎯 Неизвестный игрок";
            }
        }

        private void SyncBombStatusAlert()
        {
            // Runs each throttled tick but acts only while the bomb alert flag is set.
            if (!_bombAlertActive)
                return;
            ClearBombPlantedAlert();
        }

        public void ClearBombPlantedAlert()
        {
            _bombAlertActive = false;
            _cachedBombAlertFloorSec = -1;
            // Stops the outside-plant timer; a running timed-alert routine finds AlertView already
            // hidden.
            if (_alertHideRoutine != null)
            {
                StopCoroutine(_alertHideRoutine);
                _alertHideRoutine = null;
            }
            // AlertView is hidden whatever message it carried.
            if (AlertView != null)
                AlertView.SetActive(false);
        }

        private void WireSpectatorButtons()
        {
        }

        /// <summary>Смена команды: не крутить камеру в BeginTeamChangeByButton — только после InitializeMatch.</summary>
        public void PrepareTeamChangeWhileSpectating()
        {
            // Runs only while spectating.
            if (!_spectatorActive)
                return;

            // Обязательно перед уничтожением PhotonView цели: иначе _spectatorViewCamera / _spectatorWatched
            // остаются на удалённой модели → «чёрный экран» / цикл смерти в UpdateSpectatorCamera.
            RestoreSpectatorTargetVisuals(_spectatorVisualTarget);
            DeactivateSpectatorViewCamera();
            DestroySpectatorFpProxy();

            _spectatorWatched = null;
            _spectatorIndex = -1;
            _spectatorWatchedPhotonId = -1;

            // The scene camera covers the gap until OnLocalTeamChangedWhileSpectating rebinds.
            if (GameManager.instance?.SceneCamera != null)
                GameManager.instance.SceneCamera.SetActive(true);
        }

        /// <summary>InitializeMatch после смены команды: заново цели по новой команде + спектатор.
        /// Только для смены команды / подмену — НЕ для BeginDebugSpectatorObserve / immediateBind.</summary>
        public void OnLocalTeamChangedWhileSpectating()
        {
            // Without active spectating nothing happens.
            if (!_spectatorActive)
                return;

            // The scene camera goes off before a teammate camera is bound.
            if (GameManager.instance?.SceneCamera != null)
                GameManager.instance.SceneCamera.SetActive(false);

            RebuildSpectatorTargets();

            // Targets come from the new team; the maintenance loop is restarted if it stopped.
            if (_spectatorTargets.Count > 0)
            {
                _spectatorNoTargets = false;
                _spectatorAwaitingTeammate = false;
                WatchSpectatorIndex(0, skipCameraFly: false);
                if (_spectatorMaintainRoutine == null)
                    _spectatorMaintainRoutine = StartCoroutine(SpectatorMaintainTargetsRoutine());
            }
            else
            {
                // With no teammates on the new team, the plain no-target state is entered.
                EnterSpectatorNoTeammatesState(awaitingKnownTeammate: false);
            }
        }

        public void HideNew2027Status()
        {
            // Clears the banner, the caches and the text, then hides the panel.
            ClearLobbyBanner();
            _lastWarmupVisible = false;
            _cachedWarmupFloorSec = -1;
            // The text is emptied before the panel is hidden.
            SafeSetText(WarmupText, string.Empty);
            if (IsLive(WarmupPanel))
                SetBmOverlayVisible(WarmupPanel, false);
        }

        public void SyncNew2027Status(string line)
        {
            // An empty line leaves the current display as it is.
            if (string.IsNullOrEmpty(line))
                return;

            SafeSetText(WarmupText, line);
            var hud = Hud;
            // Alive players with an active HUD root get the line in WarmupPanel; everyone else
            // gets the banner.
            if (CanUsePlayerHudWidgets() && hud != null && IsLive(hud.PlayerHUDPanel) && hud.PlayerHUDPanel.activeSelf)
            {
                ClearLobbyBanner();
                if (IsLive(WarmupPanel))
                {
                    _lastWarmupVisible = true;
                    SetBmOverlayVisible(WarmupPanel, true);
                    return;
                }
            }
            else
            {
                // The panel is faded out and the line goes on the AlertView banner.
                if (IsLive(WarmupPanel))
                    SetBmOverlayVisible(WarmupPanel, false);
                SyncLobbyBanner(line, true);
            }
        }

        private static bool ShouldShowSgLobbyUi(StalkerManager sg)
        {
            // A missing StalkerManager is treated as lobby.
            if (sg == null)
                return true;
            if (sg.IsSgLobbyPhase())
                return true;
            // An empty phase counts as lobby only before the server marks the match ready.
            return string.IsNullOrEmpty(sg.ServerPhase) && !sg.ServerMatchReady;
        }

        private static bool IsSoloSgLobby(StalkerManager sg)
        {
            return sg != null && sg.IsSgLobbyPhase() && !sg.ServerMatchReady;
        }

        private string BuildSgWarmupLine(StalkerManager sg)
        {
            // A missing manager gives an empty phase and zero players.
            string ph = sg?.ServerPhase ?? "";
            bool cd = string.Equals(ph, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase);
            int n = sg != null && sg.ServerPlayersInRoom > 0 ? sg.ServerPlayersInRoom : 0;
            // The waiting phase or fewer than 2 players always shows the waiting line.
            if (string.Equals(ph, "waiting", System.StringComparison.OrdinalIgnoreCase)
                || n < 2)
                return "Ожидание игроков (нужно 2+)...";
            if (cd)
            {
                // Seconds rounded up, so 0.4 left reads 1.
                int secCd = Mathf.CeilToInt(Mathf.Max(0f, sg.GetPhaseSecondsLeft()));
                return secCd > 0 ? $"Старт: {secCd}" : "Старт!";
            }
            int sec = Mathf.CeilToInt(Mathf.Max(0f, sg != null ? sg.GetPhaseSecondsLeft() : 0f));
            return sec > 0 ? $"Разминка: {sec} с" : "Разминка";
        }

        private void SyncSgWarmupPanel(StalkerManager sg)
        {
            // Match-end blocking wins over any Stalker text.
            if (ShouldBlockWarmupPanel())
            {
                ForceHideWarmupPanel("match end block");
                return;
            }
            if (WarmupPanel == null)
                Debug.LogWarning("[SG] WarmupPanel не привязан в BombModeUIController!");
            // Stages 3 and 4 replace the lobby text with tile hints.
            if (sg != null && (sg.IsStage3Active() || sg.IsStage4Active()))
            {
                SyncSgTileHudTick(sg);
                return;
            }
            // Lobby UI and spectating exclude each other.
            bool showSgLobby = ShouldShowSgLobbyUi(sg);
            if (showSgLobby && _spectatorActive)
                EndSpectatorMode();

            if (IsLive(WarmupPanel) && IsLive(WarmupText))
                SetWarmupPanelVisible(showSgLobby, $"sg phase={sg?.ServerPhase}");
            if (!showSgLobby)
            {
                _cachedWarmupFloorSec = -1;
                ClearLobbyBanner();
                return;
            }

            string line = BuildSgWarmupLine(sg);
            // As in bomb mode, the cache holds the line's hash and unchanged lines are skipped.
            int key = line.GetHashCode();
            if (key == _cachedWarmupFloorSec)
                return;
            _cachedWarmupFloorSec = key;
            // Alive players read the line in WarmupText; others see the banner.
            if (CanUsePlayerHudWidgets())
            {
                ClearLobbyBanner();
                SafeSetText(WarmupText, line);
                return;
            }
            SyncLobbyBanner(line, true);
        }

        private void SyncSgHudPanels(StalkerManager sg)
        {
            // Bomb widgets are switched off on every call.
            string ph = sg?.ServerPhase ?? "";
            bool lobby = sg != null && sg.IsSgLobbyPhase();
            bool stage3 = sg != null && (sg.IsStage3Active() || sg.IsStage3Prep());
            bool stage4 = sg != null && (sg.IsStage4Active() || sg.IsStage4Prep());
            SafeSetActive(BombStatusPanel, false);
            SafeSetActive(BombCarrierPanel, false);
            SafeSetActive(BombPlantProgressPanel, false);
            SafeSetActive(BombOwnerIndicator, false);
            SetBmOverlayVisible(MoneyPanel, false);
            // The timer holder shows from stage 2 on, and only while the score HUD is allowed.
            bool showSgTimer = sg != null && (sg.IsStage2Active() || stage3 || stage4)
                && ShouldShowMatchScoreHud();
            SetTimerHolderVisible(showSgTimer,
                $"sg phase={ph} lobby={lobby}");
            SetTimerScoreHolderVisible(ShouldShowMatchScoreHud(), "sg scoreboard");

            var hud = Hud;
            // In stages 3 and 4 a living player gets the HUD root and scores back, and spectating
            // ends.
            if ((stage3 || stage4) && hud != null && GameManager.instance != null && GameManager.instance.IsAlive)
            {
                if (ShouldShowMatchScoreHud())
                {
                    SafeSetActive(hud.PlayerHUDPanel, true);
                    SafeSetActive(hud.TimerScoreHolder, true);
                }
                // Spectating ends for a living player in stage 3 or 4.
                if (_spectatorActive)
                    EndSpectatorMode();
                SyncPlayerHudCombatVisibility();
            }
        }

        public void SyncSgTileRoundUi(int safeColorIndex)
        {
            // The color index argument is not used; the tick reads the index from the manager.
            if (!CanSyncModeHud())
                return;
            var sg = StalkerManager.Instance;
            if (sg == null)
                return;
            SyncSgTileHudTick(sg);
        }

        /// <summary>Подсказки этапов СГ: подготовка к этапу 4, фантомы, нужный цвет плитки.</summary>
        public void SyncSgTileHudTick(StalkerManager sg)
        {
            // Needs a ready HUD and a manager.
            if (!CanSyncModeHud() || sg == null)
                return;
            if (ShouldBlockWarmupPanel())
            {
                ForceHideWarmupPanel("match end tile hud");
                return;
            }
            // Panels are refreshed before any hint text.
            SyncSgHudPanels(sg);
            // Stage 4 preparation counts down, rounded up; 0.05 s or less shows the start line.
            if (sg.IsStage4Prep())
            {
                float prepLeft = sg.GetPhaseSecondsLeft();
                string prepLine = prepLeft > 0.05f
                    ? string.Format("Этап 4 через {0} сек", Mathf.CeilToInt(prepLeft))
                    : "Старт этапа 4!";
                if (IsLive(WarmupText))
                {
                    SafeSetText(WarmupText, prepLine);
                    SetWarmupPanelVisible(true, "sg_stage4_prep");
                }
                return;
            }
            // In stage 4 both branches write the same line; only the log reason differs for living
            // and dead players.
            if (sg.IsStage4Active())
            {
                string p4Line = sg.GetTileGraceSecondsLeft() > 0.05f
                    ? "Фантомы: проход сквозь белую плитку — она краснеет!  •  "
                        + Mathf.CeilToInt(sg.GetTileGraceSecondsLeft()) + " сек"
                    : "Фантомы: белые плитки — проходи сквозь, не падай вниз!";
                if (CanUsePlayerHudWidgets() && IsLive(WarmupText))
                {
                    SafeSetText(WarmupText, p4Line);
                    SetWarmupPanelVisible(true, "sg_tile_phantom");
                }
                else if (IsLive(WarmupText))
                {
                    SafeSetText(WarmupText, p4Line);
                    SetWarmupPanelVisible(true, "sg_tile_phantom_dead");
                }
                return;
            }
            if (!sg.IsStage3Active())
                return;
            // The safe tile index is preferred over the colour index; a negative result shows
            // nothing.
            int safe = sg.SafeTileIndex >= 0 ? sg.SafeTileIndex : sg.TileColorIndex;
            if (safe < 0)
                return;
            string name = StalkerGameLogic.GetTileColorNameRu(safe);
            float graceLeft = sg.GetTileGraceSecondsLeft();
            float checkLeft = sg.GetTileActiveCheckSecondsLeft();
            float roundLeft = sg.GetTileRoundSecondsLeft();
            string line;
            // Hints in priority order: search grace, stand check, time to next colour, then the
            // colour name alone.
            if (graceLeft > 0.05f)
                line = string.Format("Нужный цвет: {0}  •  ищи: {1} сек", name, Mathf.CeilToInt(graceLeft));
            else if (checkLeft > 0.05f)
                line = string.Format("СТОЙ на {0}!  •  {1} сек", name, Mathf.CeilToInt(checkLeft));
            else if (roundLeft > 0.05f)
                line = string.Format("Следующий цвет через {0} сек", Mathf.CeilToInt(roundLeft));
            else
                line = "Нужный цвет: " + name;
            // Written without a hash cache, so the text updates every call.
            if (IsLive(WarmupText))
            {
                SafeSetText(WarmupText, line);
                SetWarmupPanelVisible(true, "sg_tile_color");
            }
        }

        public void SyncSgHudPanelsPublic(StalkerManager sg)
        {
            // Public entry to the Stalker panel sync.
            SyncSgHudPanels(sg);
        }

        public void SyncSgPhaseTimer(StalkerManager sg)
        {
            if (sg == null)
                return;
            // The lobby only clears the cache, leaving the timer text untouched.
            if (sg.IsSgLobbyPhase())
            {
                _cachedTimerFloorSec = -1;
                return;
            }
            float left = sg.GetPhaseSecondsLeft();
            int secs = Mathf.Max(0, Mathf.CeilToInt(left));
            // Stage 2 rewrites its fixed text each call; other phases only when the seconds
            // change.
            if (secs == _cachedTimerFloorSec && !sg.IsStage2Active())
                return;
            _cachedTimerFloorSec = secs;
            string timerLine;
            // Example: 125 seconds reads 2:05 with the stage 3 prefix.
            if (sg.IsStage3Active())
                timerLine = secs > 0 ? $"Этап 3: {secs / 60}:{secs % 60:00}" : "Этап 3!";
            else if (sg.IsStage3Prep())
                timerLine = secs > 0 ? $"Старт этапа: {secs}" : "Старт!";
            else if (sg.IsStage2Active())
                timerLine = "Паркур";
            else
                timerLine = $"{secs / 60}:{secs % 60:00}";
            var hud = Hud;
            if (hud != null && hud.IngameTimerText != null)
                hud.IngameTimerText.text = timerLine;
        }

        private void SyncSgScoreboard()
        {
            // Without a HUD the scoreboard is left alone.
            var hud = Hud;
            if (hud == null)
                return;
            // A refused score HUD means full overlay suppression.
            if (!ShouldShowMatchScoreHud())
            {
                SuppressMatchScoreHud();
                return;
            }
            // Holder and panel are switched on only when inactive.
            if (hud.TimerScoreHolder != null && !hud.TimerScoreHolder.activeSelf)
                hud.SetTimerScoreHolderVisible(true);
            if (hud.TimerScorePanel != null && !hud.TimerScorePanel.activeSelf)
                hud.SetTimerScorePanelVisible(true);
        }

        private void SyncPhaseTimer(BombManager logic)
        {
            // Repeats the bomb-mode gate because public refresh paths also call this.
            if (!CanSyncBombHud())
                return;
            var hud = Hud;
            bool bombPlanted = GameManager.instance != null && GameManager.instance.IsBombPlanted;
            // During the MVP panel or the pre-results match-end presentation the timer is blanked,
            // unless the bomb is planted.
            if (hud != null && !bombPlanted && (hud.IsMvpPanelActive || hud.IsMatchEndPresentationBeforeResults()))
            {
                if (hud.IngameTimerText != null)
                    hud.IngameTimerText.text = "";
                _cachedTimerFloorSec = -1;
                return;
            }
            if (logic != null)
            {
                // Lobby phases leave the timer text untouched and only clear the cache.
                string ph = logic.ServerPhase ?? "";
                if (string.Equals(ph, "waiting", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ph, "warmup", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ph, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase))
                {
                    _cachedTimerFloorSec = -1;
                    return;
                }
            }
            // Without a manager the round time from GameManager is used, never below 0.
            float left = logic != null ? logic.GetPhaseSecondsLeft()
                : Mathf.Max(0f, GameManager.instance.RoundTimeLeft);
            // With a planted bomb the bomb countdown replaces the phase time.
            if (logic != null && bombPlanted)
                left = logic.GetBombSecondsLeft();

            // The planted countdown uses the manager's display rounding; other times round up.
            int secs = bombPlanted
                ? BombManager.GetBombDisplaySeconds(left)
                : Mathf.Max(0, Mathf.CeilToInt(left));
            // Unchanged seconds skip the rewrite.
            if (secs == _cachedTimerFloorSec)
                return;
            _cachedTimerFloorSec = secs;

            int m = secs / 60;
            int s = secs % 60;
            // Example: 75.4 seconds round up to 76 and read 1:16.
            string timerLine = $"{m:0}:{s:00}";

            // The phase adds a prefix: countdown replaces the text, freeze and round end add
            // labels, and a planted bomb adds an icon.
            if (logic != null)
            {
                string ph = logic.ServerPhase ?? "";
                if (string.Equals(ph, "warmup_countdown", System.StringComparison.OrdinalIgnoreCase))
                    timerLine = $"Старт: {secs}";
                else if (string.Equals(ph, "freeze", System.StringComparison.OrdinalIgnoreCase))
                    timerLine = "Закупка: " + timerLine;
                else if (string.Equals(ph, "round_end", System.StringComparison.OrdinalIgnoreCase))
                    timerLine = "Пауза: " + timerLine;
                else if (bombPlanted)
                    timerLine = "💣 " + timerLine;
            }

            if (hud != null && hud.IngameTimerText != null)
                hud.IngameTimerText.text = timerLine;
        }

        private void SyncTeamScoresLikeTdm()
        {
            // Scores are read from team properties on every throttled tick.
            int redRoundScore =
                TallaFen.TS.Multiplayer.MultiplayerTeamsExtensions.GetTeamScore(
                    TallaFen.TS.Multiplayer.MultiplayerTeams.Team.red);
            int blueRoundScore =
                TallaFen.TS.Multiplayer.MultiplayerTeamsExtensions.GetTeamScore(
                    TallaFen.TS.Multiplayer.MultiplayerTeams.Team.blue);

            var hud = Hud;
            if (hud != null)
            {
                // A team's cache changes only when its text exists, so a missing text keeps
                // retrying.
                if (redRoundScore != _cachedRedRoundScore && hud.RedTeamScoreText != null)
                {
                    hud.RedTeamScoreText.text = redRoundScore.ToString();
                    _cachedRedRoundScore = redRoundScore;
                }
                if (blueRoundScore != _cachedBlueRoundScore && hud.BlueTeamScoreText != null)
                {
                    hud.BlueTeamScoreText.text = blueRoundScore.ToString();
                    _cachedBlueRoundScore = blueRoundScore;
                }
            }
        }

        private string BuildWarmupMoneySuffix(string ph)
        {
            // No suffix in the waiting phase or without a GameManager.
            if (ShouldHideMoneyView(ph) || GameManager.instance == null)
                return "";
            // Alive in-team players see money in the money panel instead.
            if (IsPlayerHudCombatVisible())
                return "";
            return "  $" + GameManager.instance.PlayerMoney;
        }

        private void SyncMoney()
        {
            // Requires the bomb-mode gate; the caller also checks it.
            if (!CanSyncBombHud())
                return;
            // The money check uses a case-insensitive substring on the load name.
            bool isBomb = GameManager.instance.CurrentGameType.GameTypeLoadName.IndexOf("BM", System.StringComparison.OrdinalIgnoreCase) >= 0;
            string ph = BombManager.Instance != null ? BombManager.Instance.ServerPhase ?? "" : "";
            // Money is hidden in the waiting phase.
            bool showMoney = isBomb && !ShouldHideMoneyView(ph);

            // Only alive in-team players see the money panel; others get it faded out.
            if (CanUsePlayerHudWidgets())
            {
                SetBmOverlayVisible(MoneyPanel, showMoney);
                if (showMoney && IsLive(PlayerMoneyText))
                    SafeSetText(PlayerMoneyText, "$" + GameManager.instance.PlayerMoney);
            }
            else
            {
                SetBmOverlayVisible(MoneyPanel, false);
            }
        }

        private void SyncBombPlantedIndicator()
        {
            // Without an indicator image nothing happens.
            if (!IsLive(BombPlantedIndicator))
                return;
            if (!GameManager.instance.IsBombPlanted)
            {
                BombPlantedIndicator.fillAmount = 0f;
                return;
            }

            // Example: 30 seconds left fill 1 - 30/40 = 0.25; 0 or less fills fully.
            float bombTime = 40f;
            if (BombManager.Instance != null)
            {
                float secLeft = BombManager.Instance.GetBombSecondsLeft();
                // Without a manager the fill amount keeps its last value.
                BombPlantedIndicator.fillAmount = secLeft > 0f
                    ? 1f - (secLeft / bombTime)
                    : 1f;
            }
        }

        private void SyncBombOwnerIndicator()
        {
            if (!IsLive(BombOwnerIndicator))
                return;
            // The indicator follows the watched teammate while spectating, and the local player
            // otherwise.
            bool show = false;
            if (_spectatorActive)
            {
                if (HasLiveSpectatorTarget)
                {
                    // A watched teammate shows it when their movement controller has the bomb, or
                    // the manager names them the bomber.
                    var ownerView = _spectatorWatched.PlayerPhotonView != null
                        ? _spectatorWatched.PlayerPhotonView.owner
                        : null;
                    var mover = _spectatorWatched.PlayerMovementController;
                    show = mover != null && mover.hasBomb;
                    if (!show && BombManager.Instance != null && ownerView != null)
                        show = BombManager.Instance.IsBomberPlayer(ownerView);
                }
            }
            else
            {
                // The local player shows it only when alive and the weapon manager reports the
                // bomb.
                show = GameManager.instance != null
                       && GameManager.instance.IsAlive
                       && PlayerWeaponManager.instance != null
                       && PlayerWeaponManager.instance.HasBomb();
            }
            // Written through SafeSetActive, so an unchanged state causes no SetActive call.
            SafeSetActive(BombOwnerIndicator, show);
        }
    }
}
