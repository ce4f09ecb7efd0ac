/*
 * Drives the end-of-match screen. It has three tabs: Statistics, which holds the in-game team
 * scoreboard moved into it; Results, which shows reward cards, an animated XP bar and the next-map
 * vote; and Rank. Initialize is the entry point. It hides the HUD, moves the scoreboard, takes the
 * pending rewards and XP award from GameManager, replays chat and picks the tab flow for the room
 * type. In non-matchmaking rooms the Statistics tab holds for a set time and then cross-fades to
 * Results, which starts the card and XP coroutines. Map voting is driven from outside through
 * OnMapVoteStarted, OnMapVoteUpdate and OnMapVoteEnded, while a timer coroutine opens and closes
 * the rows on a UTC millisecond clock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Accounts;

namespace TallaFen.TS.UI
{
    public class EndGameResultsPanel : MonoBehaviour
    {
        /// <summary>
        /// Results tab root. Activating it through a Show method or the cross-fade is what starts
        /// the reward-card and XP animations.
        /// </summary>
        public GameObject resultsTab;
        public GameObject rankTab;
        [Tooltip("Сколько секунд показывать Statistics (таблица матча), затем плавный переход на Results (награды и голосование за карту).")]
        public float statisticsHoldBeforeResultsTab = 4f;
        [FormerlySerializedAs("levelTab")]
        public GameObject statisticsTab;
        public Button resultsButton;
        public Button rankButton;
        [FormerlySerializedAs("levelButton")]
        public Button statisticsButton;
        public Button exitButton;

        public Transform rewardCardsContainer;
        public GameObject rewardItemPrefab;

        public GameObject levelUpContainer;
        public Text levelIdText;
        public Text levelNameText;
        public Image levelIconImage;
        public Text earnedXpDescriptionText;
        public Text xpText;
        public RectTransform currentProgress;
        public RectTransform earnedProgress;
        public float rewardCardSpawnDelay = 0.35f;
        public float tabCrossFadeDuration = 0.45f;
        public Text mapVoteTitleText;
        public Text mapVoteTimeLeftText;
        public Transform mapVoteRowsContainer;
        [Tooltip("Неактивный шаблон внутри контейнера (оригинал NextLevelView)")]
        public GameObject mapVoteRowTemplate;
        [Tooltip("Устарело: используйте mapVoteRowTemplate в контейнере")]
        public GameObject mapVoteRowPrefab;

        /// <summary>
        /// Filled in lazily by EnsureTabCanvasGroups when left empty. The cross-fade and the
        /// root-object case of SetStatisticsTabVisible depend on it.
        /// </summary>
        public CanvasGroup statisticsTabCanvasGroup;
        public CanvasGroup resultsTabCanvasGroup;

        public Transform chatMessagesContent;
        public Text chatLineTemplate;
        public InputField chatField;
        public Button chatSendButton;
        /// <summary>
        /// Upper bound on live chat line objects. AppendChatLine destroys the oldest lines beyond
        /// this count.
        /// </summary>
        public int maxChatLines = 50;

        public GameObject waitForNextGamePanel;
        public Text waitTitleText;
        public Text waitTimeLeftText;
        /// <summary>
        /// Countdown length in real seconds after a vote ends. WaitForNextGameCoroutine never
        /// counts from less than 1.
        /// </summary>
        public float waitForNextGameSeconds = 5f;
        /// <summary>
        /// Real-time length of one segment of the XP bar animation, with a floor of 0.05 s. Each
        /// rank crossed during the award adds one segment.
        /// </summary>
        public float levelUpSegmentDuration = 0.85f;
        /// <summary>
        /// Full width of the current and earned XP bars, in RectTransform sizeDelta units.
        /// SetProgressBarWidth clamps every width it sets to the range 0 to this value.
        /// </summary>
        private const float ProgressMaxWidth = 916.2f;

        /// <summary>
        /// Reward card instances made by SpawnRewardCardsCoroutine, kept so ClearRewardCards can
        /// destroy them before the next run.
        /// </summary>
        private readonly List<GameObject> _spawnedRewardCards = new List<GameObject>();
        /// <summary>
        /// Live vote rows in the order BuildMapVoteRows created them. Every vote method loops over
        /// this list, and entries may be destroyed objects, hence the null checks.
        /// </summary>
        private readonly List<NextLevelView> _mapVoteRows = new List<NextLevelView>();
        private readonly List<GameObject> _chatLines = new List<GameObject>();

        /// <summary>
        /// XP award waiting to be animated. It stays set after the animation, so a later
        /// StartLevelUpSequence plays it again. Only ResetForNewMatch clears it.
        /// </summary>
        private MatchXpAward _pendingMatchXpAward;
        private Coroutine _levelUpCoroutine;
        private Coroutine _rewardSpawnCoroutine;
        private Coroutine _autoTabCoroutine;
        /// <summary>
        /// Display name of the map the local player voted for, resolved when the vote is cast.
        /// </summary>
        private string _localMapVote;
        private int _mapVoteSecondsLeft;
        private bool _mapVoteActive;
        /// <summary>
        /// Map index the local player voted for this round, or -1 for none. A value of 0 or more
        /// blocks further votes until OnMapVoteStarted resets it.
        /// </summary>
        private int _localMapVoteIndex = -1;
        private string _winningMapName;
        /// <summary>
        /// Set once the local player has voted or the vote has ended. While true, the timer
        /// coroutine and OnMapVoteUpdate never unlock the rows.
        /// </summary>
        private bool _mapVoteLocked;
        /// <summary>
        /// Winner index stored by OnMapVoteEnded. ResetForNewMatch sets it back to -1.
        /// </summary>
        private int _pendingWinnerMapIndex = -1;
        private Coroutine _waitForNextGameCoroutine;
        private Coroutine _mapVoteTimerCoroutine;
        /// <summary>
        /// Vote window bounds in milliseconds since the Unix epoch, as returned by UtcNowMs. The
        /// start also controls how long Statistics is held before the switch to Results.
        /// </summary>
        private long _voteStartsAtUtcMs;
        private long _voteEndsAtUtcMs;
        /// <summary>
        /// Last voting-open value, from the server through OnMapVoteUpdate or from the clock
        /// through the timer coroutine, which overwrites it every tick.
        /// </summary>
        private bool _serverVotingOpen;

        /// <summary>
        /// Local player and their kills and deaths, captured once per full Initialize by
        /// GetPlayerStats.
        /// </summary>
        private MultiplayerPlayer localPlayer;
        private int playerKills;
        private int playerDeaths;

        /// <summary>
        /// Thin wrapper that looks up a map's name and preview sprite by index through GameManager.
        /// It returns whether the slot was found.
        /// </summary>
        private static bool ResolveMapSlot(int mapIndex, out string mapName, out Sprite preview)
        {
            return GameManager.TryGetMapSlot(mapIndex, out mapName, out preview);
        }
        private List<MatchRewardEntry> _pendingRewards;
        /// <summary>
        /// True after a full Initialize in the current match. It lets a second Initialize refresh
        /// data only. ResetForNewMatch and PrepareForMatchEndDisplay clear it to force a full
        /// setup.
        /// </summary>
        private bool _initializedForMatch;
        /// <summary>
        /// Hides the row and reward templates and the optional panels, then wires the tab, chat
        /// send and template buttons once. These listeners are never removed, so Start must not add
        /// them a second time.
        /// </summary>
        private void Start()
        {
            PrepareMapVoteTemplate();
            PrepareRewardTemplate();
            if (waitForNextGamePanel != null)
            {
                waitForNextGamePanel.SetActive(false);
            }
            if (levelUpContainer != null)
            {
                levelUpContainer.SetActive(false);
            }
            if (resultsButton != null)
            {
                resultsButton.onClick.AddListener(ShowResultsTab);
            }
            if (rankButton != null)
            {
                rankButton.onClick.AddListener(ShowRankTab);
            }
            if (statisticsButton != null)
            {
                statisticsButton.onClick.AddListener(ShowStatisticsTab);
            }
            if (chatSendButton != null)
            {
                chatSendButton.onClick.AddListener(SendEndGameChat);
            }
            if (chatLineTemplate != null)
            {
                chatLineTemplate.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Stops the coroutines and the looping XP sound this panel may have left running. It then
        /// detaches from InGameUI so chat is no longer routed here and the scoreboard is no longer
        /// held by the end-game screen.
        /// </summary>
        private void OnDestroy()
        {
            CancelAutoTabSwitch();
            CancelWaitForNextGame();
            StopLevelUpXpSound();
            if (InGameUI.instance != null)
            {
                InGameUI.instance.UnregisterEndGameChatListener(this);
                InGameUI.instance.SetScoreboardPinnedToEndGame(false);
            }
        }

        /// <summary>
        /// Stops the pending Statistics-to-Results switch. Any tab choice made by the player calls
        /// this so the timer cannot override it.
        /// </summary>
        public void CancelAutoTabSwitch()
        {
            if (_autoTabCoroutine != null)
            {
                StopCoroutine(_autoTabCoroutine);
                _autoTabCoroutine = null;
            }
        }
        /// <summary>
        /// Clears per-match state so the next Initialize starts fresh. This covers the vote lock
        /// and winner, the tab, countdown and vote timers, and any XP animation with its loop
        /// sound, which must be stopped here because stopping the coroutine alone leaves the sound
        /// on.
        /// </summary>
        public void ResetForNewMatch()
        {
            _initializedForMatch = false;
            _mapVoteLocked = false;
            _pendingWinnerMapIndex = -1;
            CancelAutoTabSwitch();
            CancelWaitForNextGame();
            StopMapVoteTimerCoroutine();
            if (waitForNextGamePanel != null)
            {
                waitForNextGamePanel.SetActive(false);
            }

            if (_levelUpCoroutine != null)
            {
                StopCoroutine(_levelUpCoroutine);
                _levelUpCoroutine = null;
            }
            StopLevelUpXpSound();
            _pendingMatchXpAward = null;
            if (levelUpContainer != null)
            {
                levelUpContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Forces the next Initialize to run the full setup instead of the data-only refresh, and
        /// stops any pending auto tab switch.
        /// </summary>
        public void PrepareForMatchEndDisplay()
        {
            _initializedForMatch = false;
            CancelAutoTabSwitch();
        }

        private void StopMapVoteTimerCoroutine()
        {
            if (_mapVoteTimerCoroutine != null)
            {
                StopCoroutine(_mapVoteTimerCoroutine);
                _mapVoteTimerCoroutine = null;
            }
        }

        private void CancelWaitForNextGame()
        {
            if (_waitForNextGameCoroutine != null)
            {
                StopCoroutine(_waitForNextGameCoroutine);
                _waitForNextGameCoroutine = null;
            }
        }

        /// <summary>
        /// Keeps the row template inactive so it never shows as a real row. A template with
        /// NextLevelView is marked as a template. One without it has all its buttons hidden,
        /// including inactive children.
        /// </summary>
        private void PrepareMapVoteTemplate()
        {
            GameObject template = mapVoteRowTemplate != null ? mapVoteRowTemplate : mapVoteRowPrefab;
            if (template == null)
            {
                return;
            }

            template.SetActive(false);
            NextLevelView view = template.GetComponent<NextLevelView>();
            if (view != null)
            {
                view.SetAsTemplate(true);
                return;
            }

            Button[] buttons = template.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].gameObject.SetActive(false);
            }
        }

        private void PrepareRewardTemplate()
        {
            if (rewardItemPrefab == null)
            {
                return;
            }

            rewardItemPrefab.SetActive(false);
        }

        /// <summary>
        /// Full setup runs once per match. Later calls, while the panel is showing, only refresh
        /// scoreboard, rewards, XP and vote state. Order matters: tabs are reset before data
        /// arrives, so SetMatchRewards and SetMatchXpAward see Results inactive and only store
        /// their data. ConfigureEndGameForRoomType runs last and decides whether Results opens at
        /// once or after the hold.
        /// </summary>
        public void Initialize()
        {
            if (InGameUI.instance != null && InGameUI.instance.EndGamePanel != null)
            {
                InGameUI.instance.EndGamePanel.SetActive(true);
            }

            // The panel object itself may still be inactive even after the parent end-game panel
            // has been shown, so it is activated too.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // Read after the activation above, so it is false only when InGameUI or its panel is
            // missing or a parent of the panel is still inactive.
            bool panelAlreadyVisible = InGameUI.instance != null
                && InGameUI.instance.EndGamePanel != null
                && InGameUI.instance.EndGamePanel.activeInHierarchy;

            if (_initializedForMatch && panelAlreadyVisible)
            {
                RefreshEndGameDataOnly();
                return;
            }

            _initializedForMatch = true;
            if (InGameUI.instance != null)
            {
                InGameUI.instance.SetPlayerHudVisible(false);
                InGameUI.instance.ApplyCanvasLayerStack(false);
            }

            ApplyInitialEndGameTabState();

            localPlayer = MultiplayerNetwork.player;
            // Reads the stats of the player who was local when the match ended, falling back to
            // zeros when there is no player.
            GetPlayerStats(localPlayer, out playerKills, out playerDeaths);

            MultiplayerTeams.UpdateTeams();
            MountTDMScoreboardToStatisticsTab();

            // All listeners are removed before one is added, so repeated full Initialize calls
            // never stack exit handlers.
            if (exitButton != null)
            {
                exitButton.gameObject.SetActive(true);
                exitButton.onClick.RemoveAllListeners();
                exitButton.onClick.AddListener(OnExitButtonClicked);
            }

            if (GameManager.instance != null)
            {
                // Rewards and XP are only passed on when there is something to show. An empty list
                // or an award of 0 XP leaves the previous pending data in place.
                List<MatchRewardEntry> rewards = GameManager.instance.ConsumePendingMatchRewards();
                if (rewards.Count > 0)
                {
                    SetMatchRewards(rewards);
                }

                MatchXpAward xpAward = GameManager.instance.ConsumePendingMatchXpAward();
                if (xpAward != null && xpAward.earnedXp > 0)
                {
                    SetMatchXpAward(xpAward);
                }

                // Asks GameManager to replay its current vote state into this panel, which covers
                // a vote that started before the panel was ready.
                GameManager.instance.ApplyMapVoteStateToPanel();
            }

            if (InGameUI.instance != null)
            {
                // The scoreboard's parent is recorded before it is pinned and moved, so InGameUI
                // can return it later. SyncChatFromInGameUI then replays the chat history into
                // this panel's own list.
                InGameUI.instance.RememberScoreboardParent();
                InGameUI.instance.SetScoreboardPinnedToEndGame(true);
                InGameUI.instance.RegisterEndGameChatListener(this);
                SyncChatFromInGameUI();
            }

            ConfigureEndGameForRoomType();
        }
        /// <summary>
        /// Matchmaking rooms have no map vote. They hide the vote section, drop any pending timers
        /// and open Results at once. Other rooms show Statistics and start the auto switch, unless
        /// one is already pending.
        /// </summary>
        private void ConfigureEndGameForRoomType()
        {
            bool isMatchmaking = InGameUI.IsMatchmakingRoom();
            SetMapVoteSectionVisible(!isMatchmaking);

            if (isMatchmaking)
            {
                CancelAutoTabSwitch();
                CancelWaitForNextGame();
                ShowResultsTab();
                return;
            }

            ShowStatisticsTabWithoutCancelAuto();

            if (_autoTabCoroutine == null)
            {
                _autoTabCoroutine = StartCoroutine(AutoSwitchToResultsAfterHold());
            }
        }

        /// <summary>
        /// Sets the opening layout: only Statistics is active and fully opaque and clickable, and
        /// the Results canvas group is made transparent in advance so the cross-fade starts from 0.
        /// </summary>
        private void ApplyInitialEndGameTabState()
        {
            if (rankTab != null)
            {
                rankTab.SetActive(false);
            }

            if (resultsTab != null)
            {
                resultsTab.SetActive(false);
            }

            SetStatisticsTabVisible(true);
            EnsureTabCanvasGroups();

            if (statisticsTabCanvasGroup != null)
            {
                statisticsTabCanvasGroup.alpha = 1f;
                statisticsTabCanvasGroup.blocksRaycasts = true;
                statisticsTabCanvasGroup.interactable = true;
            }

            if (resultsTabCanvasGroup != null)
            {
                resultsTabCanvasGroup.alpha = 0f;
            }

            HighlightButton(statisticsButton);
        }

        /// <summary>
        /// Shows Statistics like ShowStatisticsTab but leaves the auto switch running, so
        /// ConfigureEndGameForRoomType can start the timer right after.
        /// </summary>
        private void ShowStatisticsTabWithoutCancelAuto()
        {
            if (resultsTab != null)
            {
                resultsTab.SetActive(false);
            }

            if (rankTab != null)
            {
                rankTab.SetActive(false);
            }

            SetStatisticsTabVisible(true);
            EnsureTabCanvasGroups();

            if (statisticsTabCanvasGroup != null)
            {
                statisticsTabCanvasGroup.alpha = 1f;
            }

            if (resultsTabCanvasGroup != null)
            {
                resultsTabCanvasGroup.alpha = 0f;
            }

            HighlightButton(statisticsButton);
            MountTDMScoreboardToStatisticsTab();
        }

        /// <summary>
        /// Shows or hides the vote rows, title and timer together. Hiding also closes the
        /// wait-for-next-game panel, but showing does not reopen it.
        /// </summary>
        private void SetMapVoteSectionVisible(bool visible)
        {
            if (mapVoteRowsContainer != null)
            {
                mapVoteRowsContainer.gameObject.SetActive(visible);
            }

            if (mapVoteTitleText != null)
            {
                mapVoteTitleText.gameObject.SetActive(visible);
            }

            if (mapVoteTimeLeftText != null)
            {
                mapVoteTimeLeftText.gameObject.SetActive(visible);
            }

            if (waitForNextGamePanel != null && !visible)
            {
                waitForNextGamePanel.SetActive(false);
            }
        }

        /// <summary>
        /// Data-only path for a repeat Initialize. It neither resets tabs nor touches chat,
        /// listeners or the auto switch.
        /// </summary>
        private void RefreshEndGameDataOnly()
        {
            MultiplayerTeams.UpdateTeams();
            MountTDMScoreboardToStatisticsTab();

            if (GameManager.instance != null)
            {
                List<MatchRewardEntry> rewards = GameManager.instance.ConsumePendingMatchRewards();
                if (rewards.Count > 0)
                {
                    SetMatchRewards(rewards);
                }

                MatchXpAward xpAward = GameManager.instance.ConsumePendingMatchXpAward();
                if (xpAward != null && xpAward.earnedXp > 0)
                {
                    SetMatchXpAward(xpAward);
                }

                GameManager.instance.ApplyMapVoteStateToPanel();
            }
        }

        /// <summary>
        /// Stores the rewards and spawns their cards at once only when Results is already visible.
        /// Otherwise the next Results display spawns them.
        /// </summary>
        public void SetMatchRewards(List<MatchRewardEntry> rewards)
        {
            _pendingRewards = rewards;
            /// Карточки на Results — только если вкладка уже активна.
            if (resultsTab != null && resultsTab.activeInHierarchy)
            {
                StartRewardCardsSequence();
            }
        }
        /// <summary>
        /// Same deferral as SetMatchRewards: the XP animation starts now only when Results is
        /// active, or later when Results opens.
        /// </summary>
        public void SetMatchXpAward(MatchXpAward award)
        {
            _pendingMatchXpAward = award;
            if (resultsTab != null && resultsTab.activeInHierarchy)
            {
                StartLevelUpSequence();
            }
        }
        /// <summary>
        /// Hides the level-up block when there is no positive award or GameManager has match XP
        /// turned off. Otherwise it replaces any running XP animation with a new one for the stored
        /// award.
        /// </summary>
        private void StartLevelUpSequence()
        {
            if (_pendingMatchXpAward == null || _pendingMatchXpAward.earnedXp <= 0)
            {
                if (levelUpContainer != null)
                {
                    levelUpContainer.SetActive(false);
                }
                return;
            }

            if (GameManager.instance != null && !GameManager.instance.IsMatchXpEnabled())
            {
                if (levelUpContainer != null)
                {
                    levelUpContainer.SetActive(false);
                }
                return;
            }

            if (_levelUpCoroutine != null)
            {
                StopCoroutine(_levelUpCoroutine);
            }

            _levelUpCoroutine = StartCoroutine(AnimateLevelUpCoroutine(_pendingMatchXpAward));
        }

        private static void PlayLevelUpXpSound()
        {
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.Instance.PlayMatchXpGainLoop();
            }
        }

        private static void StopLevelUpXpSound()
        {
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.Instance.StopMatchXpGainLoop();
            }
        }
        /// <summary>
        /// Animates the earned XP as bar segments, one for each rank crossed, and then makes the
        /// stored total match the expected value. That expected value is the starting total plus
        /// the earned XP. The starting total is the largest cached value found, reloaded once
        /// before the animation starts. The closing bar and text come from the manager's total
        /// after the update, not from the animated value.
        /// </summary>
        private IEnumerator AnimateLevelUpCoroutine(MatchXpAward award)
        {
            if (levelUpContainer != null)
            {
                levelUpContainer.SetActive(true);
            }

            PlayerLevelCatalog catalog = PlayerLevelProgress.ResolveCatalog(ProfileManager.instance != null ? ProfileManager.instance.levelCatalog : null);
            // Starting total comes from the first source present, in this order:
            // PlayerStatusManager cache, ProfileManager instance, then the static cache. It is
            // then raised to at least the static cache value.
            int totalBefore = PlayerStatusManager.Instance != null
                ? PlayerStatusManager.Instance.GetCachedTotalLifetimeXp()
                : ProfileManager.instance != null
                    ? ProfileManager.instance.GetTotalLifetimeXp()
                    : ProfileManager.GetCachedTotalXp();
            totalBefore = Mathf.Max(totalBefore, ProfileManager.GetCachedTotalXp());

            /// Сервер мог не успеть записать после окончания раунда — подтянем актуальный XP синхронно перед анимацией.
            if (PlayerStatusManager.Instance != null)
            {
                // Waits for a fresh load before reading the totals, so the animation starts from
                // the latest stored value. Max keeps the higher of the reloaded and cached
                // figures.
                yield return PlayerStatusManager.Instance.LoadPlayerLevelForMatchXpSync();
                totalBefore = Mathf.Max(PlayerStatusManager.Instance.GetCachedTotalLifetimeXp(), ProfileManager.GetCachedTotalXp());
            }
            else if (ProfileManager.instance != null)
            {
                yield return ProfileManager.instance.LoadPlayerLevelForMatchXpSync();
                totalBefore = Mathf.Max(ProfileManager.instance.GetTotalLifetimeXp(), ProfileManager.GetCachedTotalXp());
            }

            int remaining = award.earnedXp;
            int simXp = totalBefore;
            int totalAfterExpected = totalBefore + award.earnedXp;
            Debug.Log($"[LEVEL] EndGame XP anim: totalBefore={totalBefore}, earned={award.earnedXp}, expectedAfter={totalAfterExpected}");

            PlayerLevelProgressView viewBefore = PlayerLevelProgress.Compute(catalog, totalBefore);
            ApplyLevelUpHeader(viewBefore);

            // Width already filled before this match's XP. Example: slider01 of 0.3 gives 0.3 ×
            // 916.2 = 274.86. At max rank, or with almost no progress, the current bar is hidden
            // and starts at 0.
            float currentBarWidth = viewBefore.isMaxRank || viewBefore.slider01 <= 0.001f
                ? 0f
                : viewBefore.slider01 * ProgressMaxWidth;
            bool hasCurrentProgress = currentBarWidth > 0.001f;
            if (currentProgress != null)
            {
                currentProgress.gameObject.SetActive(hasCurrentProgress);
                SetProgressBarWidth(currentProgress, currentBarWidth);
            }
            SetProgressBarWidth(earnedProgress, 0f);

            if (earnedXpDescriptionText != null)
            {
                earnedXpDescriptionText.text = GameLocalization.Translate($"+{award.earnedXp} (получено опыта)");
            }

            UpdateXpProgressText(viewBefore.xpIntoCurrentRank, viewBefore.xpNeededForNextRank, viewBefore.isMaxRank, totalBefore);
            PlayLevelUpXpSound();

            // Each pass covers the XP needed to finish the current rank or whatever remains, if
            // that is less. The earned bar fills the space left after the current bar, in
            // proportion. Example: 300 of 1000 into a rank with 900 earned gives a first chunk of
            // 700, which completes the rank and fills the rest of the bar. Both bars then reset,
            // and the last 200 of a 1200-XP rank fill 200/1200 of the full width.
            try
            {
                /// Анимация только полосками XP. Итог — одно значение с сервера в конце.
                while (remaining > 0)
                {
                    PlayerLevelProgressView before = PlayerLevelProgress.Compute(catalog, simXp);
                    // At max rank the whole remainder is one chunk. Otherwise the floor of 1 means
                    // every pass makes progress, so the loop ends even when the catalog reports no
                    // XP left in a rank.
                    int chunk = before.isMaxRank ? remaining : Mathf.Max(1, before.xpNeededForNextRank - before.xpIntoCurrentRank);
                    chunk = Mathf.Min(remaining, chunk);
                    // Tells whether this chunk reaches the next rank. Only then are the header
                    // updated and both bars cleared after the segment.
                    bool rankCompleted = !before.isMaxRank && chunk >= (before.xpNeededForNextRank - before.xpIntoCurrentRank);

                    float availableWidth = Mathf.Max(0f, ProgressMaxWidth - currentBarWidth);
                    float targetEarnedWidth = before.isMaxRank
                        ? availableWidth
                        : (float)chunk / Mathf.Max(1, before.xpNeededForNextRank - before.xpIntoCurrentRank) * availableWidth;

                    ApplyLevelUpHeader(before);

                    float t = 0f;
                    while (t < 1f)
                    {
                        // Animation runs on unscaled time, so it still plays while the game is
                        // paused or time-scaled. SmoothStep eases the bar and the shown XP
                        // together across the segment.
                        t += Time.unscaledDeltaTime / Mathf.Max(0.05f, levelUpSegmentDuration);
                        float k = Mathf.SmoothStep(0f, 1f, t);
                        SetProgressBarWidth(earnedProgress, targetEarnedWidth * k);

                        // Shown XP is computed again from the catalog on each frame, so the text
                        // follows the interpolated total within the current rank.
                        int displayXp = simXp + Mathf.RoundToInt(chunk * k);
                        PlayerLevelProgressView viewAnim = PlayerLevelProgress.Compute(catalog, displayXp);
                        UpdateXpProgressText(viewAnim.xpIntoCurrentRank, viewAnim.xpNeededForNextRank, viewAnim.isMaxRank, viewAnim.totalXp);
                        yield return null;
                    }

                    SetProgressBarWidth(earnedProgress, targetEarnedWidth);
                    simXp += chunk;
                    remaining -= chunk;

                    if (rankCompleted)
                    {
                        ApplyLevelUpHeader(PlayerLevelProgress.Compute(catalog, simXp));
                        currentBarWidth = 0f;
                        if (currentProgress != null)
                        {
                            currentProgress.gameObject.SetActive(false);
                            SetProgressBarWidth(currentProgress, 0f);
                        }
                        SetProgressBarWidth(earnedProgress, 0f);
                    }
                    else
                    {
                        // No rank was crossed, so the earned part becomes part of the current bar
                        // for any later pass, capped at full width.
                        currentBarWidth = Mathf.Min(ProgressMaxWidth, currentBarWidth + targetEarnedWidth);
                    }
                }

                // Reloads from the server up to 6 times, waiting 0.4 s of real time after each
                // reload that falls short, until the stored total reaches the expected one. If it
                // never does, the expected total and the level it maps to are saved directly and
                // used as the final value.
                if (PlayerStatusManager.Instance != null)
                {
                    int serverXp = 0;
                    for (int attempt = 0; attempt < 6; attempt++)
                    {
                        yield return PlayerStatusManager.Instance.LoadPlayerLevelFromServer(false);
                        serverXp = PlayerStatusManager.Instance.GetCachedTotalLifetimeXp();
                        Debug.Log($"[LEVEL] EndGame sync #{attempt + 1}: serverXp={serverXp}, need>={totalAfterExpected} (+{award.earnedXp})");
                        if (serverXp >= totalAfterExpected)
                        {
                            break;
                        }
                        yield return new WaitForSecondsRealtime(0.4f);
                    }

                    // Final total never goes below the expected one. A server value above it, for
                    // example from other gains, is kept as it is.
                    int finalXp = serverXp >= totalAfterExpected ? serverXp : totalAfterExpected;
                    if (serverXp < totalAfterExpected)
                    {
                        int uid = SessionManager.ResolveUserId();
                        PlayerLevelProgressView viewExpected = PlayerLevelProgress.Compute(catalog, totalAfterExpected);
                        Debug.LogWarning($"[LEVEL] EndGame: сервер {serverXp} < ожидание {totalAfterExpected}, fallback save_player_level.php userId={uid}");
                        yield return ProfileManager.SaveTotalXpToServer(uid, viewExpected.level, totalAfterExpected);
                        finalXp = totalAfterExpected;
                    }

                    PlayerStatusManager.Instance.ApplyMatchXpTotal(finalXp, award.earnedXp);
                    Debug.Log($"[LEVEL] EndGame финал: total={finalXp}, intoRank={PlayerLevelProgress.Compute(catalog, finalXp).xpIntoCurrentRank}");
                }
                else if (ProfileManager.instance != null)
                {
                    int serverXp = 0;
                    for (int attempt = 0; attempt < 6; attempt++)
                    {
                        yield return ProfileManager.instance.LoadPlayerLevel();
                        serverXp = ProfileManager.instance.GetTotalLifetimeXp();
                        Debug.Log($"[LEVEL] EndGame sync #{attempt + 1}: serverXp={serverXp}, need>={totalAfterExpected}");
                        if (serverXp >= totalAfterExpected)
                        {
                            break;
                        }
                        yield return new WaitForSecondsRealtime(0.4f);
                    }

                    int finalXp = serverXp >= totalAfterExpected ? serverXp : totalAfterExpected;
                    if (serverXp < totalAfterExpected)
                    {
                        int uid = SessionManager.ResolveUserId();
                        PlayerLevelProgressView viewExpected = PlayerLevelProgress.Compute(catalog, totalAfterExpected);
                        Debug.LogWarning($"[LEVEL] EndGame: fallback save_player_level.php server={serverXp} → {totalAfterExpected}");
                        yield return ProfileManager.SaveTotalXpToServer(uid, viewExpected.level, totalAfterExpected);
                        finalXp = totalAfterExpected;
                    }

                    ProfileManager.instance.ApplyMatchXpTotal(finalXp, award.earnedXp);
                }
                else
                {
                    // Neither manager exists, so the award is applied offline and starting total
                    // plus earned XP is still sent to the server.
                    ProfileManager.ApplyMatchXpOffline(award.earnedXp);
                    int uid = SessionManager.ResolveUserId();
                    int offlineXp = totalBefore + award.earnedXp;
                    PlayerLevelProgressView viewOffline = PlayerLevelProgress.Compute(catalog, offlineXp);
                    Debug.LogWarning($"[LEVEL] EndGame: нет PSM/ProfileManager, save offline total={offlineXp}");
                    yield return ProfileManager.SaveTotalXpToServer(uid, viewOffline.level, offlineXp);
                }

                // Closing view is based on the manager's cached total after the update. The
                // expected total is used only when no manager exists.
                int finalServerXp = totalAfterExpected;
                if (PlayerStatusManager.Instance != null)
                {
                    finalServerXp = PlayerStatusManager.Instance.GetCachedTotalLifetimeXp();
                }
                else if (ProfileManager.instance != null)
                {
                    finalServerXp = ProfileManager.instance.GetTotalLifetimeXp();
                }

                PlayerLevelProgressView viewFinal = PlayerLevelProgress.Compute(catalog, finalServerXp);
                ApplyLevelUpHeader(viewFinal);
                bool finalHasBar = !viewFinal.isMaxRank && viewFinal.slider01 > 0.001f;
                if (currentProgress != null)
                {
                    currentProgress.gameObject.SetActive(finalHasBar);
                    SetProgressBarWidth(currentProgress, finalHasBar ? viewFinal.slider01 * ProgressMaxWidth : 0f);
                }
                SetProgressBarWidth(earnedProgress, 0f);
                UpdateXpProgressText(viewFinal.xpIntoCurrentRank, viewFinal.xpNeededForNextRank, viewFinal.isMaxRank, viewFinal.totalXp);
            }
            finally
            {
                // Runs whenever the body leaves the try block, including on an exception, so the
                // XP loop sound does not keep playing after the animation.
                StopLevelUpXpSound();
            }

            // Cleared only on normal completion. Callers that stop this coroutine clear the field
            // themselves.
            _levelUpCoroutine = null;
        }

        /// <summary>
        /// Writes level number, rank name and icon from a progress view. A missing icon leaves the
        /// previous sprite in place, and a null name shows as empty.
        /// </summary>
        private void ApplyLevelUpHeader(PlayerLevelProgressView view)
        {
            if (levelIdText != null)
            {
                levelIdText.text = view.level.ToString();
            }

            if (levelNameText != null)
            {
                levelNameText.text = view.rankName ?? "";
            }

            if (levelIconImage != null && view.rankIcon != null)
            {
                levelIconImage.sprite = view.rankIcon;
            }
        }

        /// <summary>
        /// Shows progress within the rank as "current | needed" with thousands separators, or the
        /// lifetime total followed by MAX at the top rank. Example: 1250 and 3000 give "1,250 |
        /// 3,000" in an English culture.
        /// </summary>
        private void UpdateXpProgressText(int currentInRank, int neededInRank, bool isMax, int totalXp)
        {
            if (xpText == null)
            {
                return;
            }

            if (isMax)
            {
                xpText.text = $"{totalXp:N0} | MAX";
                return;
            }

            xpText.text = $"{currentInRank:N0} | {neededInRank:N0}";
        }

        /// <summary>
        /// Changes only the bar's width, clamped to 0 to ProgressMaxWidth, and keeps its height. A
        /// null bar is ignored.
        /// </summary>
        private static void SetProgressBarWidth(RectTransform bar, float width)
        {
            if (bar == null)
            {
                return;
            }

            Vector2 size = bar.sizeDelta;
            size.x = Mathf.Clamp(width, 0f, ProgressMaxWidth);
            bar.sizeDelta = size;
        }

        /// <summary>
        /// Starts a vote round: resets local vote and winner, clears the server open flag and
        /// replaces the rows. Rows begin locked until the timer or a server update opens them.
        /// Example of the default timing: with a hold of 4 s and 20 seconds left, voting opens 4000
        /// ms from now and ends 20000 ms after that.
        /// </summary>
        public void OnMapVoteStarted(string[] mapNames, int[] mapIndices, int secondsLeft, long voteStartsAtUtcMs = 0L, long voteEndsAtUtcMs = 0L)
        {
            _mapVoteActive = true;
            _mapVoteLocked = false;
            _serverVotingOpen = false;
            _winningMapName = null;
            _localMapVote = null;
            _localMapVoteIndex = -1;
            _mapVoteSecondsLeft = secondsLeft;

            long now = UtcNowMs();
            // Read before the start time is overwritten, so a start time from an earlier round
            // that is still in the future sets this hold instead of the inspector value.
            float holdSec = ResolveStatisticsHoldSeconds();
            _voteStartsAtUtcMs = voteStartsAtUtcMs > 0L ? voteStartsAtUtcMs : now + (long)(holdSec * 1000f);
            _voteEndsAtUtcMs = voteEndsAtUtcMs > 0L ? voteEndsAtUtcMs : _voteStartsAtUtcMs + (secondsLeft * 1000L);

            CancelWaitForNextGame();
            if (waitForNextGamePanel != null)
            {
                waitForNextGamePanel.SetActive(false);
            }

            BuildMapVoteRows(mapNames, mapIndices);
            foreach (NextLevelView row in _mapVoteRows)
            {
                row?.SetVotingLocked(true);
            }

            UpdateMapVoteTitle();
            RefreshMapVoteTimeText();
            StopMapVoteTimerCoroutine();
            _mapVoteTimerCoroutine = StartCoroutine(MapVoteTimerCoroutine());
        }

        /// <summary>
        /// Applies a server vote snapshot. It opens the rows when the server says voting is open
        /// and the local player has not voted, locks them when the server reports a local vote, and
        /// redraws every row with its count. Maps missing from the dictionary show 0 votes.
        /// </summary>
        public void OnMapVoteUpdate(Dictionary<int, int> votesPerIndex, int localVoteIndex, bool votingOpen = true)
        {
            _serverVotingOpen = votingOpen;
            if (votingOpen && !_mapVoteLocked)
            {
                foreach (NextLevelView row in _mapVoteRows)
                {
                    row?.SetVotingLocked(false);
                }
            }

            if (localVoteIndex >= 0)
            {
                _localMapVoteIndex = localVoteIndex;
                LockMapVoteRows();
            }

            for (int i = 0; i < _mapVoteRows.Count; i++)
            {
                NextLevelView row = _mapVoteRows[i];
                if (row == null)
                {
                    continue;
                }

                int count = votesPerIndex != null && votesPerIndex.TryGetValue(row.MapIndex, out int c) ? c : 0;
                bool isLocalView = row.MapIndex == _localMapVoteIndex;
                // Each row is set up again with the name and preview resolved from its index and
                // server name, so the display stays in step with what the server uses.
                GameManager.TryResolveMapDisplayForServerVote(row.MapIndex, row.ServerMapName, out string applyName, out Sprite applyPreview);
                row.Setup(applyName, row.MapIndex, applyPreview, count, isLocalView, row.ServerMapName);
            }
        }

        /// <summary>
        /// Ignored in matchmaking rooms. Otherwise it ends the round: stops the timer, locks the
        /// rows, shows the winner in the title and starts the next-game countdown. The countdown
        /// starts only if one is not already running.
        /// </summary>
        public void OnMapVoteEnded(int winnerMapIndex, string winnerMapName)
        {
            if (InGameUI.IsMatchmakingRoom())
            {
                return;
            }

            _mapVoteActive = false;
            StopMapVoteTimerCoroutine();
            LockMapVoteRows();

            _winningMapName = winnerMapName;
            _pendingWinnerMapIndex = winnerMapIndex;
            if (mapVoteTimeLeftText != null)
            {
                mapVoteTimeLeftText.text = "";
            }

            // An empty winner name from the server is filled from the map slot table by index.
            if (string.IsNullOrEmpty(_winningMapName))
            {
                ResolveMapSlot(winnerMapIndex, out _winningMapName, out Sprite winPreview);
            }

            if (mapVoteTimeLeftText != null)
            {
                mapVoteTimeLeftText.text = "";
            }

            UpdateMapVoteTitle();

            HighlightWinningMapRow(winnerMapIndex);

            if (_waitForNextGameCoroutine == null)
            {
                _waitForNextGameCoroutine = StartCoroutine(WaitForNextGameCoroutine());
            }
        }
        /// <summary>
        /// Finds the row whose display name matches and votes by its map index. Unknown names and
        /// an inactive vote are ignored.
        /// </summary>
        public void CastMapVote(string mapName)
        {
            if (!_mapVoteActive)
            {
                return;
            }

            int index = -1;
            for (int i = 0; i < _mapVoteRows.Count; i++)
            {
                if (_mapVoteRows[i] != null && _mapVoteRows[i].MapName == mapName)
                {
                    index = _mapVoteRows[i].MapIndex;
                    break;
                }
            }

            if (index < 0)
            {
                return;
            }

            CastMapVoteByIndex(index);
        }

        /// <summary>
        /// Accepts one vote per round, only after the window has opened. The rows are locked before
        /// the message goes out, so a second click cannot send another vote. The server payload
        /// carries the index and, when known, the row's server map name. Only the chosen row's
        /// local indicator is turned on.
        /// </summary>
        public void CastMapVoteByIndex(int mapIndex)
        {
            if (!_mapVoteActive || _mapVoteLocked || mapIndex < 0)
            {
                return;
            }

            if (!IsMapVoteOpenForVoting())
            {
                return;
            }

            if (_localMapVoteIndex >= 0)
            {
                return;
            }

            _localMapVoteIndex = mapIndex;
            LockMapVoteRows();

            string serverName = null;
            foreach (NextLevelView row in _mapVoteRows)
            {
                if (row != null && row.MapIndex == mapIndex)
                {
                    serverName = row.ServerMapName;
                    break;
                }
            }

            // Resolves the display name of the chosen map so the local vote is recorded by name as
            // well.
            GameManager.TryResolveMapDisplayForServerVote(mapIndex, serverName, out _localMapVote, out Sprite bestPreview);

            JObject voteMessage = new JObject
            {
                ["type"] = "gn_map_vote",
                ["mapIndex"] = mapIndex
            };
            if (!string.IsNullOrEmpty(serverName))
            {
                voteMessage["mapName"] = serverName;
            }

            GameManager.instance?.SendGameServerPayload(voteMessage);

            foreach (NextLevelView row in _mapVoteRows)
            {
                if (row != null && row.localPlayerVoteIndicator != null)
                {
                    row.localPlayerVoteIndicator.SetActive(row.MapIndex == mapIndex);
                }
            }
        }

        /// <summary>
        /// Marks the round as locked for this client, so later open signals do not unlock the rows,
        /// and locks every row.
        /// </summary>
        private void LockMapVoteRows()
        {
            _mapVoteLocked = true;
            foreach (NextLevelView row in _mapVoteRows)
            {
                row?.SetVotingLocked(true);
            }
        }

        /// <summary>
        /// Counts down in whole real-time seconds and then shows the loading title with an empty
        /// timer. Example: 5 shows 0:05 down to 0:01 over five seconds. 2.5 is rounded up per step
        /// and shows 0:03, 0:02, 0:01.
        /// </summary>
        private IEnumerator WaitForNextGameCoroutine()
        {
            if (waitForNextGamePanel != null)
            {
                waitForNextGamePanel.SetActive(true);
            }

            for (float sec = Mathf.Max(1f, waitForNextGameSeconds); sec > 0f; sec--)
            {
                if (waitTitleText != null)
                {
                    waitTitleText.text = GameLocalization.Translate("ОЖИДАНИЕ СЛЕДУЮЩЕЙ ИГРЫ");
                }

                if (waitTimeLeftText != null)
                {
                    int sh = Mathf.CeilToInt(sec);
                    waitTimeLeftText.text = $"0:{sh:D2}";
                }

                yield return new WaitForSecondsRealtime(1f);
            }

            if (waitTitleText != null)
            {
                waitTitleText.text = GameLocalization.Translate("ЗАГРУЗКА МАТЧА...");
            }

            if (waitTimeLeftText != null)
            {
                waitTimeLeftText.text = "";
            }

            _waitForNextGameCoroutine = null;
        }

        /// <summary>
        /// Adds one rich-text chat line cloned from the hidden template. The oldest lines are
        /// destroyed so no more than maxChatLines remain. Example: with 50 allowed, adding a 51st
        /// line destroys the first. Empty text or missing UI adds nothing.
        /// </summary>
        public void AppendChatLine(string formattedRichText)
        {
            if (chatMessagesContent == null || chatLineTemplate == null || string.IsNullOrEmpty(formattedRichText))
            {
                return;
            }

            Text line = Instantiate(chatLineTemplate, chatMessagesContent);
            line.gameObject.SetActive(true);
            line.supportRichText = true;
            line.text = formattedRichText;
            _chatLines.Add(line.gameObject);

            while (_chatLines.Count > maxChatLines)
            {
                Destroy(_chatLines[0]);
                _chatLines.RemoveAt(0);
            }
        }

        /// <summary>
        /// Replays InGameUI's global chat history through AppendChatLine, so the same trimming
        /// applies and only the newest lines survive.
        /// </summary>
        private void SyncChatFromInGameUI()
        {
            if (InGameUI.instance == null)
            {
                return;
            }

            List<string> lines = InGameUI.instance.GetGlobalChatHistoryLines();
            for (int i = 0; i < lines.Count; i++)
            {
                AppendChatLine(lines[i]);
            }
        }

        /// <summary>
        /// Sends the trimmed message to all peers through the GameManager's NetworkView, with the
        /// local player as sender. The input field is cleared before the network checks, so its
        /// text is gone even when the send is then skipped.
        /// </summary>
        private void SendEndGameChat()
        {
            if (chatField == null || string.IsNullOrWhiteSpace(chatField.text))
            {
                return;
            }

            string msg = chatField.text.Trim();
            chatField.text = "";

            GameManager gm = GameManager.instance;
            if (gm == null || MultiplayerNetwork.player == null)
            {
                return;
            }

            NetworkView nv = gm.gameObject.GetComponent<NetworkView>();
            if (nv == null)
            {
                return;
            }

            nv.RPC("AddChatMessage", NetworkTargets.All, msg, MultiplayerNetwork.player);
        }

        /// <summary>
        /// Leaves through InGameUI when it exists, which also handles the loading transition.
        /// Otherwise it leaves the room directly.
        /// </summary>
        private void OnExitButtonClicked()
        {
            if (InGameUI.instance != null)
            {
                InGameUI.instance.LeaveRoomAndGoToLoading();
                return;
            }

            MultiplayerNetwork.LeaveRoom();
        }

        /// <summary>
        /// Kills and deaths start at 0 and are read from the player's custom properties. A value
        /// that fails to convert becomes 0. A count still at 0 afterwards is replaced by the
        /// player's own GetKills or GetDeaths when that is higher.
        /// </summary>
        private void GetPlayerStats(MultiplayerPlayer player, out int kills, out int deaths)
        {
            kills = 0;
            deaths = 0;

            if (player == null)
            {
                return;
            }

            if (player.CustomProperties != null)
            {
                if (player.CustomProperties.ContainsKey("kills"))
                {
                    try { kills = Convert.ToInt32(player.CustomProperties["kills"]); } catch { kills = 0; }
                }
                if (player.CustomProperties.ContainsKey("deaths"))
                {
                    try { deaths = Convert.ToInt32(player.CustomProperties["deaths"]); } catch { deaths = 0; }
                }
            }

            if (kills == 0 && player.GetKills() > 0) kills = player.GetKills();
            if (deaths == 0 && player.GetDeaths() > 0) deaths = player.GetDeaths();
        }

        /// <summary>
        /// Time left until the vote opens, when a start time is known and still ahead. Example: a
        /// start 2500 ms away gives 2.5 s. Otherwise it returns the inspector hold, never below 0.
        /// </summary>
        private float ResolveStatisticsHoldSeconds()
        {
            if (_voteStartsAtUtcMs > 0L)
            {
                long left = _voteStartsAtUtcMs - UtcNowMs();
                if (left > 0L)
                {
                    return left / 1000f;
                }
            }

            return Mathf.Max(0f, statisticsHoldBeforeResultsTab);
        }

        /// <summary>
        /// Holds Statistics in real time for the resolved hold, then cross-fades to Results. The
        /// handle is cleared only when the switch completes.
        /// </summary>
        private IEnumerator AutoSwitchToResultsAfterHold()
        {
            float holdSec = ResolveStatisticsHoldSeconds();
            if (holdSec > 0f)
            {
                yield return new WaitForSecondsRealtime(holdSec);
            }

            yield return CrossFadeToResultsTab();
            _autoTabCoroutine = null;
        }

        /// <summary>
        /// Both tabs are active during the fade. Statistics fades out linearly while Results fades
        /// in over tabCrossFadeDuration, with a floor of 0.05 s and unscaled time. The final Show
        /// call then settles the tabs and starts the Results animations.
        /// </summary>
        private IEnumerator CrossFadeToResultsTab()
        {
            EnsureTabCanvasGroups();

            if (resultsTab != null)
            {
                resultsTab.SetActive(true);
            }
            SetStatisticsTabVisible(true);

            float duration = Mathf.Max(0.05f, tabCrossFadeDuration);
            float t = 0f;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                float progress = t / duration;
                if (statisticsTabCanvasGroup != null)
                {
                    statisticsTabCanvasGroup.alpha = 1f - progress;
                }

                if (resultsTabCanvasGroup != null)
                {
                    resultsTabCanvasGroup.alpha = progress;
                }

                yield return null;
            }

            ShowResultsTabWithoutCancelAuto();
        }

        /// <summary>
        /// Results view used at the end of the cross-fade. It matches ShowResultsTab except that it
        /// does not stop the auto-switch coroutine, which is the one calling it.
        /// </summary>
        private void ShowResultsTabWithoutCancelAuto()
        {
            if (resultsTab != null)
            {
                resultsTab.SetActive(true);
            }

            if (rankTab != null)
            {
                rankTab.SetActive(false);
            }

            SetStatisticsTabVisible(false);
            EnsureTabCanvasGroups();

            if (statisticsTabCanvasGroup != null)
            {
                statisticsTabCanvasGroup.alpha = 0f;
            }

            if (resultsTabCanvasGroup != null)
            {
                resultsTabCanvasGroup.alpha = 1f;
            }

            HighlightButton(resultsButton);
            StartRewardCardsSequence();
            StartLevelUpSequence();
        }

        /// <summary>
        /// Polls four times per real second while the vote is active. Before the open time it keeps
        /// unlocked rows locked and hides the timer. After that it unlocks the rows unless the
        /// local player has voted, and shows the remaining whole seconds. Example: 12750 ms left
        /// shows 12.
        /// </summary>
        private IEnumerator MapVoteTimerCoroutine()
        {
            while (_mapVoteActive)
            {
                bool votingOpen = IsMapVoteOpenForVoting();
                _serverVotingOpen = votingOpen;

                if (!votingOpen)
                {
                    if (!_mapVoteLocked)
                    {
                        foreach (NextLevelView row in _mapVoteRows)
                        {
                            row?.SetVotingLocked(true);
                        }
                    }
                    if (mapVoteTimeLeftText != null)
                    {
                        mapVoteTimeLeftText.text = "";
                    }
                }
                else
                {
                    if (!_mapVoteLocked)
                    {
                        foreach (NextLevelView row in _mapVoteRows)
                        {
                            row?.SetVotingLocked(false);
                        }
                    }

                    long now = UtcNowMs();
                    _mapVoteSecondsLeft = (int)Mathf.Max(0f, (_voteEndsAtUtcMs - now) / 1000);
                    RefreshMapVoteTimeText();
                }

                yield return new WaitForSecondsRealtime(0.25f);
            }

            _mapVoteTimerCoroutine = null;
        }

        /// <summary>
        /// Current UTC time in whole milliseconds since the Unix epoch, on the same scale as the
        /// vote start and end values.
        /// </summary>
        private static long UtcNowMs()
        {
            return (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Closed when the vote is inactive or its start time is still ahead. Once the start time
        /// has passed, voting is open whatever the server flag says.
        /// </summary>
        private bool IsMapVoteOpenForVoting()
        {
            if (!_mapVoteActive)
            {
                return false;
            }

            if (_voteStartsAtUtcMs > 0L && UtcNowMs() < _voteStartsAtUtcMs)
            {
                return false;
            }

            return _serverVotingOpen || UtcNowMs() >= _voteStartsAtUtcMs;
        }

        /// <summary>
        /// Looks up, or adds when missing, a CanvasGroup on each tab whose field is empty. The fade
        /// and alpha code can then set transparency without further checks.
        /// </summary>
        private void EnsureTabCanvasGroups()
        {
            if (statisticsTab != null && statisticsTabCanvasGroup == null)
            {
                statisticsTabCanvasGroup = statisticsTab.GetComponent<CanvasGroup>();
                if (statisticsTabCanvasGroup == null)
                    statisticsTabCanvasGroup = statisticsTab.AddComponent<CanvasGroup>();
            }

            if (resultsTab != null && resultsTabCanvasGroup == null)
            {
                resultsTabCanvasGroup = resultsTab.GetComponent<CanvasGroup>();
                if (resultsTabCanvasGroup == null)
                    resultsTabCanvasGroup = resultsTab.AddComponent<CanvasGroup>();
            }
        }

        /// <summary>
        /// Moves InGameUI's scoreboard into the Statistics tab, stretched to fill it with scale 1.
        /// Passing false to SetParent keeps the layout values local, so the anchors and offsets set
        /// below decide the placement. The scoreboard is then pinned, shown and refreshed.
        /// </summary>
        private void MountTDMScoreboardToStatisticsTab()
        {
            if (InGameUI.instance == null || InGameUI.instance.TDMScoreBoard_Remake == null || statisticsTab == null)
            {
                return;
            }

            GameObject board = InGameUI.instance.TDMScoreBoard_Remake;
            InGameUI.instance.SetScoreboardPinnedToEndGame(true);
            board.transform.SetParent(statisticsTab.transform, false);

            RectTransform rt = board.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.localScale = Vector3.one;
            }

            board.SetActive(true);
            InGameUI.instance.UpdateTDMScoreBoardRemake();
        }

        /// <summary>
        /// Player-chosen Results view: it stops the auto switch, shows only Results at full opacity
        /// and restarts the reward-card and XP sequences from the stored data. Opening Results
        /// again therefore replays both.
        /// </summary>
        public void ShowResultsTab()
        {
            CancelAutoTabSwitch();

            if (resultsTab != null)
            {
                resultsTab.SetActive(true);
            }

            if (rankTab != null)
            {
                rankTab.SetActive(false);
            }

            SetStatisticsTabVisible(false);
            EnsureTabCanvasGroups();
            if (statisticsTabCanvasGroup != null)
            {
                statisticsTabCanvasGroup.alpha = 0f;
            }

            if (resultsTabCanvasGroup != null)
            {
                resultsTabCanvasGroup.alpha = 1f;
            }

            HighlightButton(resultsButton);
            StartRewardCardsSequence();
            StartLevelUpSequence();
        }

        /// <summary>
        /// Shows only the Rank tab. Unlike the other two tab methods, it leaves a pending auto
        /// switch running, so the hold timer can still move the view to Results.
        /// </summary>
        public void ShowRankTab()
        {
            if (resultsTab != null)
            {
                resultsTab.SetActive(false);
            }

            if (rankTab != null)
            {
                rankTab.SetActive(true);
            }

            SetStatisticsTabVisible(false);
            HighlightButton(rankButton);
        }

        /// <summary>
        /// Player-chosen Statistics view: it stops the auto switch, shows only Statistics at full
        /// opacity and moves the scoreboard back into it.
        /// </summary>
        public void ShowStatisticsTab()
        {
            CancelAutoTabSwitch();

            if (resultsTab != null)
            {
                resultsTab.SetActive(false);
            }

            if (rankTab != null)
            {
                rankTab.SetActive(false);
            }

            SetStatisticsTabVisible(true);
            EnsureTabCanvasGroups();
            if (statisticsTabCanvasGroup != null)
            {
                statisticsTabCanvasGroup.alpha = 1f;
            }

            if (resultsTabCanvasGroup != null)
            {
                resultsTabCanvasGroup.alpha = 0f;
            }

            HighlightButton(statisticsButton);
            MountTDMScoreboardToStatisticsTab();
        }

        /// <summary>
        /// When the Statistics tab is this panel's own GameObject, deactivating it would disable
        /// the whole panel and stop its coroutines. In that case only its CanvasGroup alpha,
        /// raycasts and interactivity are switched.
        /// </summary>
        private void SetStatisticsTabVisible(bool visible)
        {
            if (statisticsTab == null)
            {
                return;
            }

            if (statisticsTab == gameObject)
            {
                Debug.LogWarning("[EndGameResultsPanel] statisticsTab = корень с EndGameResultsPanel — используем только CanvasGroup");
                EnsureTabCanvasGroups();
                if (statisticsTabCanvasGroup != null)
                {
                    statisticsTabCanvasGroup.alpha = visible ? 1f : 0f;
                    statisticsTabCanvasGroup.blocksRaycasts = visible;
                    statisticsTabCanvasGroup.interactable = visible;
                }
                return;
            }

            statisticsTab.SetActive(visible);
        }

        /// <summary>
        /// Restarts the card spawn when there are rewards and a container and template exist,
        /// stopping any run in progress first. SpawnRewardCardsCoroutine then clears the old cards.
        /// </summary>
        private void StartRewardCardsSequence()
        {
            if (_pendingRewards == null || _pendingRewards.Count == 0 || rewardCardsContainer == null || rewardItemPrefab == null)
            {
                return;
            }

            if (_rewardSpawnCoroutine != null)
            {
                StopCoroutine(_rewardSpawnCoroutine);
            }

            _rewardSpawnCoroutine = StartCoroutine(SpawnRewardCardsCoroutine());
        }

        /// <summary>
        /// Clears old cards, then adds one card per non-null reward, with a sound and a pause of
        /// rewardCardSpawnDelay scaled seconds between cards. Unlike the other timers this uses
        /// scaled time, so it follows Time.timeScale.
        /// </summary>
        private IEnumerator SpawnRewardCardsCoroutine()
        {
            ClearRewardCards();
            PrepareRewardTemplate();

            for (int i = 0; i < _pendingRewards.Count; i++)
            {
                MatchRewardEntry reward = _pendingRewards[i];
                if (reward == null)
                {
                    continue;
                }

                // Stores the resolved icon on the reward entry, which replaces any sprite it held
                // before.
                reward.previewSprite = ResolveRewardPreview(reward);
                GameObject card = Instantiate(rewardItemPrefab, rewardCardsContainer);
                card.SetActive(true);
                _spawnedRewardCards.Add(card);

                RewardItemView view = card.GetComponent<RewardItemView>();
                if (view != null)
                {
                    view.Setup(reward, reward.previewSprite);
                }

                PlayerStatusManager.Instance?.PlayMatchRewardCardSound();
                yield return new WaitForSeconds(rewardCardSpawnDelay);
            }

            _rewardSpawnCoroutine = null;
        }

        /// <summary>
        /// Icon lookup by reward type goes through PlayerStatusManager. It returns null when that
        /// manager or the entry is missing.
        /// </summary>
        private Sprite ResolveRewardPreview(MatchRewardEntry entry)
        {
            if (entry == null)
            {
                return null;
            }

            if (PlayerStatusManager.Instance != null)
            {
                return PlayerStatusManager.Instance.ResolveMatchRewardIcon(entry.rewardType);
            }

            return null;
        }

        /// <summary>
        /// Destroys the tracked cards and any other child of the container except the template.
        /// Children are walked backwards so removing them does not shift the indexes still to be
        /// visited.
        /// </summary>
        private void ClearRewardCards()
        {
            for (int i = 0; i < _spawnedRewardCards.Count; i++)
            {
                if (_spawnedRewardCards[i] != null)
                {
                    Destroy(_spawnedRewardCards[i]);
                }
            }

            _spawnedRewardCards.Clear();

            if (rewardCardsContainer != null && rewardItemPrefab != null)
            {
                for (int i = rewardCardsContainer.childCount - 1; i >= 0; i--)
                {
                    Transform child = rewardCardsContainer.GetChild(i);
                    if (child.gameObject == rewardItemPrefab)
                    {
                        continue;
                    }

                    Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Rebuilds the vote rows from scratch. It destroys every container child except the
        /// template, then clones one row per distinct map index. Names are paired by position:
        /// indices [3, 5, 3] with names [a, b, c] give rows 3 (a) and 5 (b). A missing name
        /// resolves from the index alone. Clones without NextLevelView stay in the container but
        /// are not tracked.
        /// </summary>
        private void BuildMapVoteRows(string[] mapNames, int[] mapIndices)
        {
            _mapVoteRows.Clear();

            GameObject rowTemplate = mapVoteRowTemplate != null ? mapVoteRowTemplate : mapVoteRowPrefab;
            if (mapVoteRowsContainer == null || rowTemplate == null || mapIndices == null)
            {
                return;
            }

            PrepareMapVoteTemplate();

            for (int i = mapVoteRowsContainer.childCount - 1; i >= 0; i--)
            {
                Transform child = mapVoteRowsContainer.GetChild(i);
                if (child.gameObject == rowTemplate)
                {
                    continue;
                }

                Destroy(child.gameObject);
            }

            HashSet<int> created = new HashSet<int>();
            for (int i = 0; i < mapIndices.Length; i++)
            {
                int mapIndex = mapIndices[i];
                if (!created.Add(mapIndex))
                {
                    continue;
                }

                string catalogName = (mapNames != null && i < mapNames.Length) ? mapNames[i] : null;
                GameObject row = Instantiate(rowTemplate, mapVoteRowsContainer);
                row.SetActive(true);

                NextLevelView view = row.GetComponent<NextLevelView>();
                if (view == null)
                {
                    continue;
                }

                view.SetAsTemplate(false);
                GameManager.TryResolveMapDisplayForServerVote(mapIndex, catalogName, out string displayName, out Sprite preview);
                view.Setup(displayName, mapIndex, preview, 0, false, catalogName);
                _mapVoteRows.Add(view);
            }
        }

        /// <summary>
        /// External override for the seconds left. The timer coroutine replaces it on its next tick
        /// while voting is open.
        /// </summary>
        public void SetMapVoteSecondsLeft(int sec)
        {
            _mapVoteSecondsLeft = sec;
            RefreshMapVoteTimeText();
        }

        /// <summary>
        /// Shows the remaining vote time as minutes and two-digit seconds, for example 75 as 1:15.
        /// It is left empty when voting is closed or no time remains.
        /// </summary>
        private void RefreshMapVoteTimeText()
        {
            if (mapVoteTimeLeftText == null)
            {
                return;
            }

            if (!_mapVoteActive || !IsMapVoteOpenForVoting())
            {
                mapVoteTimeLeftText.text = "";
                return;
            }

            if (_mapVoteSecondsLeft <= 0)
            {
                mapVoteTimeLeftText.text = "";
                return;
            }

            int m = _mapVoteSecondsLeft / 60;
            int s = _mapVoteSecondsLeft % 60;
            mapVoteTimeLeftText.text = $"{m}:{s:D2}";
        }

        /// <summary>
        /// Title priority: the winning map in upper case once one is known, then the voting heading
        /// while a vote is active, otherwise empty.
        /// </summary>
        private void UpdateMapVoteTitle()
        {
            if (mapVoteTitleText == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(_winningMapName))
            {
                mapVoteTitleText.text = GameLocalization.Translate("СЛЕД. КАРТА " + _winningMapName.ToUpperInvariant());
                return;
            }

            if (_mapVoteActive)
            {
                mapVoteTitleText.text = GameLocalization.Translate("ГОЛОСОВАНИЕ ЗА КАРТУ");
                return;
            }

            mapVoteTitleText.text = "";
        }

        /// <summary>
        /// Marks the winning row and reuses each row's local vote indicator to point at the winner,
        /// so the local player's own choice is no longer shown.
        /// </summary>
        private void HighlightWinningMapRow(int winnerMapIndex)
        {
            foreach (NextLevelView row in _mapVoteRows)
            {
                if (row == null)
                {
                    continue;
                }

                bool isWinner = row.MapIndex == winnerMapIndex;
                row.ApplyWinnerHighlight(isWinner);

                if (row.localPlayerVoteIndicator != null)
                {
                    row.localPlayerVoteIndicator.SetActive(isWinner);
                }
            }
        }

        /// <summary>
        /// Gives the chosen tab button a darker background and white label and dims the other two.
        /// Every tab button stays clickable, including the active one.
        /// </summary>
        private void HighlightButton(Button activeButton)
        {
            Color activeBg = new Color(0f, 0f, 0f, 0.8f);
            Color inactiveBg = new Color(0f, 0f, 0f, 0.55f);
            Color activeText = new Color(1f, 1f, 1f, 1f);
            Color inactiveText = new Color(0.68f, 0.68f, 0.68f, 1f);

            var tabButtons = new List<Button> { resultsButton, rankButton, statisticsButton };
            foreach (Button btn in tabButtons)
            {
                if (btn == null) continue;

                bool isActive = (btn == activeButton);

                Image img = btn.GetComponent<Image>();
                if (img != null)
                    img.color = isActive ? activeBg : inactiveBg;

                Text label = btn.GetComponentInChildren<Text>();
                if (label != null)
                    label.color = isActive ? activeText : inactiveText;

                btn.interactable = true;
            }
        }
    }
}
