/*
 * Runs the end-of-match part of the in-game UI, plus the round timer, FPS counter,
 * spawn-protection ring, radar visibility and team selection. Starting the end flow first sets
 * GameManager flags so the player cannot spawn and input is frozen. It then resolves the winner
 * from the end reason, falling back to scores, picks an MVP and hands both to the MVP panel.
 * ResetMatchEndFlow undoes this state unless the match-end UI still blocks spawning. Team
 * selection goes through PrepareUiForTeamSelection, which closes pause overlays and hides the HUD.
 * A one-shot lock in TryBeginSpawnTeamSelection then lets a team button fade the menu and spawn
 * only once, until ResetSpawnTeamPickState clears the lock.
 */
using System;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI {
	public partial class InGameUI : MonoBehaviour
	{
		//----------------------------------------------------------------------------

		static void ApplyPanelSortOrder(GameObject panel, Canvas explicitCanvas, int sortOrder)
		{
			// Nothing can be sorted when neither a panel nor an explicit canvas is given.
			if (panel == null && explicitCanvas == null)
				return;

			// An explicit canvas wins over any Canvas on the panel. Otherwise the panel's own
			// Canvas is used, and one is added if it has none.
			Canvas c = explicitCanvas;
			if (c == null && panel != null)
				c = panel.GetComponent<Canvas>();
			if (c == null && panel != null)
			{
				// A nested Canvas needs its own GraphicRaycaster for its buttons to get clicks.
				// One is added only if absent, so repeated calls do not stack components.
				c = panel.AddComponent<Canvas>();
				if (panel.GetComponent<GraphicRaycaster>() == null)
					panel.AddComponent<GraphicRaycaster>();
			}

			if (c == null)
				return;

			// overrideSorting makes this nested canvas ignore its parent's order, so sortingOrder
			// really takes effect.
			c.overrideSorting = true;
			c.sortingOrder = sortOrder;
		}

		public void EnsureTDMScoreboardAboveControls()
		{
			// Uses the larger of the scoreboard order and the controls order plus 5. For example,
			// scoreboardSortOrder 10 and controlsSortOrder 20 give 25, so the scoreboard always
			// sits above the controls layer.
			ApplyPanelSortOrder(TDMScoreBoard_Remake, scoreboardRemakeCanvas,
				Mathf.Max(scoreboardSortOrder, controlsSortOrder + 5));
		}




		public void RememberScoreboardParent()
		{
			// Records the parent only once. Later calls keep the first parent even if the
			// scoreboard has been reparented since.
			if (TDMScoreBoard_Remake != null && _tdmScoreboardOriginalParent == null)
				_tdmScoreboardOriginalParent = TDMScoreBoard_Remake.transform.parent;
		}

		public void ResetEndGameUiState()
		{
			// Unpins the scoreboard, then stops both the local auto-tab coroutine and the results
			// panel's own auto-switch, so no timed tab change fires afterwards.
			SetScoreboardPinnedToEndGame(false);

			if (_endGameAutoTabCoroutine != null)
			{
				StopCoroutine(_endGameAutoTabCoroutine);
				// Clearing the handle lets the null check above skip StopCoroutine on a second
				// call.
				_endGameAutoTabCoroutine = null;
			}

			if (endGameResultsPanel != null)
				endGameResultsPanel.CancelAutoTabSwitch();
		}

		public void HideTeamVictoryObjects()
		{
			if (RedTeamVictoryObject != null)
				RedTeamVictoryObject.SetActive(false);
			if (BlueTeamVictoryObject != null)
				BlueTeamVictoryObject.SetActive(false);
		}


		public void ApplyTeamVictoryObjects(MultiplayerTeams.Team winnerTeam)
		{
			// Both objects are hidden first, so an earlier winner never stays visible. A team
			// other than red or blue, such as none, leaves both hidden.
			HideTeamVictoryObjects();

			if (winnerTeam == MultiplayerTeams.Team.red && RedTeamVictoryObject != null)
				RedTeamVictoryObject.SetActive(true);
			else if (winnerTeam == MultiplayerTeams.Team.blue && BlueTeamVictoryObject != null)
				BlueTeamVictoryObject.SetActive(true);
		}


		public void SetEndGameMvp(int mvpUserId)
		{
			_endGameMvpUserId = mvpUserId;
		}

		public bool IsEndGameMatchMvpPlayer(int userId)
		{
			// Ids of zero or below mean no MVP. After ResetMatchEndFlow sets 0, no player is
			// reported as MVP, not even one whose id is 0.
			return _endGameMvpUserId > 0 && userId == _endGameMvpUserId;
		}


		public MultiplayerTeams.Team GetWinnerTeam()
		{
			return winnerTeam;
		}

		///<summary>Вкл/выкл панель HUD; при смерти/наблюдении HUD остаётся в режиме смерти.</summary>
		public void SetPlayerHudVisible(bool visible)
		{
			if (PlayerHUDPanel == null)
				return;

			// A request to show is turned into hide whenever ShouldHidePlayerHudPanel says so.
			if (visible && ShouldHidePlayerHudPanel())
				visible = false;

			// A dead player or an IsBmMidRoundSpectator player keeps the panel up in death or
			// spectator layout instead of hiding it. This does not apply when the HUD must be
			// hidden or the match-end flow is running.
			bool deadSpectating = IsLocalPlayerActuallyDead() || IsBmMidRoundSpectator();

			if (!visible && deadSpectating && !ShouldHidePlayerHudPanel() && !IsMatchEndFlowActive())
			{
				PlayerHUDPanel.SetActive(true);
				bool spectating = IsSpectatorHudActive;
				if (spectating)
					ApplySpectatorHudLayout(true);
				else
					SetPlayerHudDeathMode(true);
				CanvasGroup cg = GetOrAddPlayerHudCanvasGroup();
				if (cg != null)
				{
					cg.alpha = 1f;
					// A spectator sees the HUD but cannot click it, while death mode stays
					// interactive. Alpha is forced to 1 in case the panel was faded out earlier.
					cg.interactable = !spectating;
					cg.blocksRaycasts = !spectating;
				}
				// visible is re-read from the panel so the chat sync below treats the HUD as
				// shown.
				visible = PlayerHUDPanel.activeSelf;
			}
			else
				PlayerHUDPanel.SetActive(visible);

			// Death mode is cleared only for a live player, so a hidden panel shown later does not
			// come back in death layout.
			if (!visible && !deadSpectating)
				SetPlayerHudDeathMode(false);

			// Chat follows the HUD, and stays up for dead or spectating players even while the
			// panel itself is hidden.
			SyncMatchChatSimpleVisibility(visible || deadSpectating);
		}


		public void SyncMatchChatSimpleVisibility(bool hudVisible)
		{
			if (ChatPanelSimple == null)
				return;

			// Chat shows only if all of these hold: the match is active and not ended, the end
			// flow is off, the HUD is not forced hidden, and the HUD is visible or the player is
			// dead or spectating.
			bool matchPlaying = GameManager.instance != null
			                    && GameManager.instance.MatchActive
			                    && !GameManager.instance.MatchEnded
			                    && !IsMatchEndFlowActive();
			bool deadSpectating = IsLocalPlayerActuallyDead() || IsBmMidRoundSpectator();
			bool show = matchPlaying && !ShouldHidePlayerHudPanel()
			                       && (hudVisible || deadSpectating);
			// SetActive runs only when the state differs, which avoids repeated enable and disable
			// callbacks.
			if (ChatPanelSimple.activeSelf != show)
				ChatPanelSimple.SetActive(show);
		}


		private void RefreshMatchChatSimpleVisibility()
		{
			if (ChatPanelSimple == null || PlayerHUDPanel == null)
				return;

			// activeInHierarchy is used, so a panel under an inactive parent counts as hidden.
			SyncMatchChatSimpleVisibility(PlayerHUDPanel.activeInHierarchy);
		}


		public void ResetMatchEndFlow(bool force = false)
		{
			// Unless forced, the reset is refused while GameManager reports that the match-end UI
			// blocks spawning, so the results stay on screen.
			if (!force && GameManager.IsMatchEndUiBlockingSpawn())
			{
				Debug.Log("[InGameUI] ResetMatchEndFlow пропущен — итоги матча на экране");
				return;
			}

			// The flag and MVP id are cleared before anything else. Then normal canvas layering is
			// restored, the victory objects and both panels are hidden, the fade-in and MVP
			// coroutines are stopped, and the results state is reset last.
			_matchEndFlowActive = false;
			_endGameMvpUserId = 0;
			ApplyCanvasLayerStack(false);

			HideTeamVictoryObjects();

			if (EndGamePanel != null)
				EndGamePanel.SetActive(false);

			if (MvpPanelView != null)
				MvpPanelView.SetVisible(false);

			if (_fadeInEndGameCoroutine != null)
			{
				StopCoroutine(_fadeInEndGameCoroutine);
				_fadeInEndGameCoroutine = null;
			}

			if (mvpPanelCoroutine != null)
			{
				StopCoroutine(mvpPanelCoroutine);
				mvpPanelCoroutine = null;
			}

			ResetEndGameUiState();
		}


		public bool IsMatchEndFlowActive()
		{
			return _matchEndFlowActive;
		}

		/// <summary>Запускает всю UI-часть конца матча (MVP → результаты).</summary>
		public bool BeginMatchEndUiFlow()
		{
			// Guards against a second start. Any later caller gets false while the flow is active.
			if (_matchEndFlowActive)
			{
				Debug.Log("[EndGame] BeginMatchEndUiFlow skipped — already active");
				return false;
			}

			if (GameManager.instance == null)
			{
				Debug.LogWarning("[EndGame] BeginMatchEndUiFlow: GameManager.instance is null");
				return false;
			}

			Debug.Log($"[EndGame] BeginMatchEndUiFlow reason={GameManager.instance.EndGameReason}");

			GameManager gm = GameManager.instance;

			// Spectating ends, and spawn, alive and match flags switch to "ended" before any end
			// UI is shown. Code that checks these flags therefore stops spawning during the end
			// screen.
			BombModeUIController.Resolve()?.EndSpectatorMode();
			gm.CanSpawn = false;
			gm.IsAlive = false;
			gm.MatchEnded = true;
			gm.MatchActive = false;
			BombModeUIController.Resolve()?.SuppressMatchOverlayHud();

			if (PlayerInputManager.instance != null)
				PlayerInputManager.instance.FreezePlayerControls = true;

			// A null player list is turned into an empty one so the winner and MVP helpers still
			// run.
			MultiplayerPlayer[] players = MultiplayerNetwork.playerList ?? Array.Empty<MultiplayerPlayer>();
			int redScore = MultiplayerTeams.Team.red.GetTeamScore();
			int blueScore = MultiplayerTeams.Team.blue.GetTeamScore();
			// A winner parsed from the end reason takes priority. Only when it gives none is the
			// winner derived from both team scores and the players.
			MultiplayerTeams.Team winnerTeam = TDM.ParseWinnerFromEndReason(gm.EndGameReason);
			if (winnerTeam == MultiplayerTeams.Team.none)
				winnerTeam = TDM.ResolveWinnerTeam(redScore, blueScore, players);

			// The MVP pick depends on the winner chosen above. Its id is stored so
			// IsEndGameMatchMvpPlayer can mark that player later.
			TDM.PickMatchMvp(players, winnerTeam, out string mvpName, out int mvpKills, out int mvpId, out MultiplayerPlayer mvpPlayer);

			Debug.Log($"[EndGame] winner={winnerTeam} mvp={mvpName} ({mvpKills} kills, team={mvpPlayer?.GetTeam()})");

			SetEndGameMvp(mvpId);

			// Spawn menus are closed before the MVP panel appears so they cannot cover it.
			SuppressSpawnMenusForMatchEnd();
			ShowMVPPanel(winnerTeam, mvpName, mvpKills, mvpId);

			gm.InVehicle = false;

			// The result is whatever _matchEndFlowActive holds after ShowMVPPanel. This method
			// does not set the flag itself.
			return _matchEndFlowActive;
		}


		public void SuppressSpawnMenusForMatchEnd()
		{
			// The delayed spawn-menu coroutine is stopped first so it cannot reopen a menu after
			// both are hidden.
			StopSpawnMenuDelayedCoroutine();
			if (TDMSpawnMenu != null)
				TDMSpawnMenu.SetActive(false);
			if (DMSpawnMenu != null)
				DMSpawnMenu.SetActive(false);
		}


		private void StopSpawnMenuDelayedCoroutine()
		{
			if (_spawnMenuDelayedCoroutine == null)
				return;

			// Clearing the handle makes repeated calls return early.
			StopCoroutine(_spawnMenuDelayedCoroutine);
			_spawnMenuDelayedCoroutine = null;
		}

		public void LeaveRoomAndGoToLoading()
		{
			// End-game coroutines and pinning are reset before leaving, so none keep running
			// during the scene change.
			ResetEndGameUiState();
			if (GameManager.instance != null)
				GameManager.instance.LeaveMatchAndGoToLoadingScene();
		}

		public void UpdateRoundTimer(float timeLeft)
		{
			string gameMode = GameManager.instance != null && GameManager.instance.CurrentGameType != null
				? GameManager.instance.CurrentGameType.GameTypeLoadName
				: "";
		}

		private void UpdateBombModeRoundTimerHolderVisibility()
		{
			GameManager gm = GameManager.instance;
			if (gm == null || gm.CurrentGameType == null)
				return;

			string loadName = gm.CurrentGameType.GameTypeLoadName;
			// Only these three load names count as bomb mode. In any other mode the timer holder
			// is just shown if it is hidden.
			bool isBombMode = loadName == "BM" || loadName == "BMNO" || loadName == "BombMode";

			if (!isBombMode)
			{
				if (TimerHolder != null && !TimerHolder.activeSelf)
					SetTimerHolderVisible(true);
				return;
			}

			BombManager bm = BombManager.Instance;
			// With no BombManager the phase is null, and the warmup check below then falls back to
			// gm.IsWarmup.
			string phase = bm != null ? bm.ServerPhase : null;

			// Бомба заложена: скрываем таймер, но НЕ останавливаем обработку
			bool bombBurning = GameManager.instance != null && GameManager.instance.IsBombPlanted;
			// An active MVP panel also hides the timer, and its text is blanked below whether or
			// not a holder exists.
			bool mvpActive = IsMvpPanelActive;

			// Не включаем таймер на waiting/warmup и пока не на командe — иначе он может «вспыхнуть» при большом RPC времени.
			bool hiddenPhase =
				!gm.HasTeam || mvpActive
				|| string.Equals(phase, "waiting", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(phase, "warmup", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(phase, "warmup_countdown", StringComparison.OrdinalIgnoreCase)
				|| bombBurning
				|| (string.IsNullOrEmpty(phase) && gm.IsWarmup);

			if (TimerHolder != null)
			{
				// The holder is toggled only on change. Without a holder, hidden phases just blank
				// the text.
				bool wantTimerHolder = !hiddenPhase;
				if (TimerHolder.activeSelf != wantTimerHolder)
					SetTimerHolderVisible(wantTimerHolder);
			}
			else if (hiddenPhase && IngameTimerText != null)
			{
				IngameTimerText.text = "";
			}

			if (mvpActive && IngameTimerText != null)
				IngameTimerText.text = "";
		}

		private RadarManager GetRadarManagerCached()
		{
			PlayerHUDPanelUI hud = ResolvePlayerHUDPanel();
			// Returns null when no HUD panel resolves, so every caller null-checks the result.
			return hud != null ? hud.RadarManager : null;
		}

		private bool IsStalkerRadarSuppressed()
		{
			return GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive();
		}

		private void SetRadarUiActive(RadarManager radar, bool active)
		{
			if (radar == null)
				return;

			// Each radar object is toggled only if it exists and its state differs.
			SetGameObjectActiveIfChanged(radar.RadarImage != null ? radar.RadarImage.gameObject : null, active);
			SetGameObjectActiveIfChanged(radar.FullMapRawImage != null ? radar.FullMapRawImage.gameObject : null, active);
			SetGameObjectActiveIfChanged(radar.ThisBallonImage != null ? radar.ThisBallonImage.gameObject : null, active);
		}

		private static void SetGameObjectActiveIfChanged(GameObject target, bool active)
		{
			if (target != null && target.activeSelf != active)
				target.SetActive(active);
		}

		public void SyncStalkerRadarVisibility()
		{
			// Acts only in the Stalker game mode. Elsewhere, ShowInGameUI decides radar
			// visibility.
			if (!IsStalkerRadarSuppressed())
				return;

			RadarManager radar = GetRadarManagerCached();
			if (radar != null)
			{
				// Full-map mode is closed before the images are hidden so the radar does not stay
				// expanded. The UI's own FullMapRawImage is hidden as well.
				radar.CloseFullMapMode();
				SetRadarUiActive(radar, false);
			}

			if (FullMapRawImage != null)
				SetGameObjectActiveIfChanged(FullMapRawImage.gameObject, false);
		}

		public void SetIngameTimer(int secondsLeft)
		{
			// While the MVP panel or the match-end presentation is up, the timer text is blanked
			// instead of formatted.
			if (IsMvpPanelActive || IsMatchEndPresentationBeforeResults())
			{
				if (IngameTimerText != null)
					IngameTimerText.text = "";
				return;
			}

			// Универсальный таймер для всех режимов
			if (IngameTimerText != null)
			{
				// Integer division and remainder split the seconds. For example, 125 gives 2 and
				// 5, shown as "2:05". Minutes are not padded, seconds always have two digits.
				int mins = secondsLeft / 60;
				int secs = secondsLeft % 60;
				IngameTimerText.text = $"{mins:0}:{secs:00}";
			}
		}

		public bool IsSpawnMenuVisible()
		{
			// activeInHierarchy is used, so a menu under an inactive parent counts as closed.
			if (TDMSpawnMenu != null && TDMSpawnMenu.activeInHierarchy)
				return true;
			if (DMSpawnMenu != null && DMSpawnMenu.activeInHierarchy)
				return true;
			return false;
		}

		public void ShowInGameUI()
		{
			// Не показываем HUD, пока открыто меню спавна.
			if (IsSpawnMenuVisible())
				return;

			if (!ShouldHidePlayerHudPanel())
				PlayerHUDPanel.SetActive(true);
			// Passes true even when the HUD stayed hidden. SyncMatchChatSimpleVisibility rechecks
			// ShouldHidePlayerHudPanel itself, so chat still stays hidden in that case.
			SyncMatchChatSimpleVisibility(true);

			// Death mode is set both ways, so a respawned player leaves the death layout.
			if (IsLocalPlayerActuallyDead())
			{
				SetPlayerHudDeathMode(true);
			}
			else
			{
				SetPlayerHudDeathMode(false);
			}

			if (CanShowTimerScoreHolder())
				SetTimerScoreHolderVisible(true);

			ServerInfoPanel.SetActive(true);

			if (!IsStalkerRadarSuppressed())
			{
				RadarManager radar = GetRadarManagerCached();
				if (radar != null)
				{
					// Мёртвый/спектатор: радар только при живой цели наблюдения.
					bool showRadarUi = (!IsLocalPlayerActuallyDead() && !IsBmMidRoundSpectator())
					                   || HasLiveSpectatorRadarTarget;
					SetRadarUiActive(radar, showRadarUi);
					if (showRadarUi)
						radar.WakeAfterHudShown();
				}
			}
		}

		// UpdateFPS — не полный каждый кадр
		private void UpdateFPS()
		{
			if (FPSText == null || !FPSText.gameObject.activeSelf)
				return;
			// Recomputes at most once per FpsUpdateInterval of unscaled time, so a zero timeScale
			// does not stop it. A zero frame delta is skipped to avoid dividing by zero.
			if (Time.unscaledTime < nextFpsUpdateTime)
				return;
			if (Time.unscaledDeltaTime <= 0f)
				return;

			nextFpsUpdateTime = Time.unscaledTime + FpsUpdateInterval;
			// Uses only the last frame's delta. For example, 0.02 s gives 50 FPS.
			int currentFrameRate = Mathf.RoundToInt(1.0f / Time.unscaledDeltaTime);
			// The text changes only when the rate moves by 5 or more. For example, 60 to 63 keeps
			// "FPS: 60", while 60 to 65 updates it. A cache of -1 forces the first write.
			if (cachedFPS < 0 || Mathf.Abs(currentFrameRate - cachedFPS) >= 5)
			{
				FPSText.text = $"FPS: {currentFrameRate}";
				cachedFPS = currentFrameRate;
			}
		}

		public void ApplyFpsDisplayPreference()
		{
			if (FPSText == null)
				return;

			// A stored 1 means shown, and a missing key defaults to hidden. Resetting the cache
			// and the timer makes the next UpdateFPS write at once.
			bool show = PlayerPrefs.GetInt(ShowFpsPrefKey, 0) == 1;
			FPSText.gameObject.SetActive(show);
			cachedFPS = -1;
			nextFpsUpdateTime = 0f;
		}

		public void BeginLocalSpawnProtection(float duration)
		{
			// A duration of zero or below falls back to the configured spawnProtectionHudDuration.
			if (duration <= 0f)
				duration = spawnProtectionHudDuration;

			_spawnProtectionHudDuration = duration;
			_spawnProtectionHudEndTime = Time.time + duration;

			if (SpawnProtectionPanel != null)
				SpawnProtectionPanel.SetActive(true);

			// Updating at once makes the ring start full without waiting for the next refresh.
			UpdateSpawnProtectionHud();
		}

		public void EndLocalSpawnProtection()
		{
			// An end time of zero is the "inactive" marker that UpdateSpawnProtectionHud checks
			// first.
			_spawnProtectionHudEndTime = 0f;
			if (SpawnProtectionPanel != null)
				SpawnProtectionPanel.SetActive(false);
		}

		private void UpdateSpawnProtectionHud()
		{
			if (_spawnProtectionHudEndTime <= 0f)
				return;

			float left = _spawnProtectionHudEndTime - Time.time;
			if (left <= 0f)
			{
				EndLocalSpawnProtection();
				return;
			}

			// The fill runs from 1 down to 0. For example, a 3 s duration with 1.5 s left gives
			// 0.5, which rotates the image by 180 degrees. Durations at or below 0.01 show 0 so
			// there is no division by a tiny value.
			float fill01 = _spawnProtectionHudDuration > 0.01f ? left / _spawnProtectionHudDuration : 0f;
			if (SpawnProtectionCountdownImage != null)
				SpawnProtectionCountdownImage.localRotation = Quaternion.Euler(0f, 0f, fill01 * 360f);

			if (SpawnProtectionCountdownFill != null)
				SpawnProtectionCountdownFill.fillAmount = fill01;
		}

		public void ResetSpawnTeamPickState()
		{
			// Releases the lock taken by TryBeginSpawnTeamSelection and turns the spawn menu's
			// input back on.
			_spawnTeamPickLocked = false;
			SetSpawnMenuInteractable(true);
		}


		public bool IsAwaitingFirstSpawnAfterTeamPick()
		{
			// A visible spawn menu returns true before any team check. Otherwise false comes back
			// with no GameManager, during map load, without a team, while spectating or awaiting a
			// freeze spawn, when dead, or once spawned in the world.
			GameManager gm = GameManager.instance;

			if (gm == null)
				return false;

			// Сейчас грузится карта — любой пакет от сервера (InitGameType, Start, выбор команды)
			// не должен поднимать меню спавна/ожидания старта: оно появится только после загрузки карты.
			if (gm.IsMapLoadingScreenActive())
				return false;

			if (IsSpawnMenuVisible())
				return true;

			if (!gm.HasTeam)
				return false;

			// Спектатор (BombMode/TDM после смерти), ожидание freeze-спавна — игрок не «ждёт кнопку команды».
			if (IsBmMidRoundSpectator() || BombManager.IsAwaitingFreezeSpawnAfterMidRoundJoin())
				return false;

			// Игрок спавнен — IsAlive/PlayerHealth не обязаны синхронизироваться мгновенно.
			// HasTeam остаётся после SpawnPlayer; ложный «ждать старта» бывает на момент
			// SetInGameUI / смены сцены / лаунчера. Свежий спаун в Start держим через IsAwaitingFirstSpawn —
			// здесь только устойчивый флаг после спавна.
			MultiplayerPlayer localPlayer = MultiplayerNetwork.player;
			GameObject playerGo = localPlayer?.TagObject as GameObject;
			PlayerStats stats = playerGo != null
				? (playerGo.GetComponent<PlayerStats>() ?? playerGo.GetComponentInChildren<PlayerStats>(true))
				: null;
			// When stats are found, a dead player is not counted as awaiting a first spawn. When
			// no stats are found, the checks go on.
			if (stats != null)
			{
				if (!stats.isAlive || stats.PlayerHealth <= 0)
					return false;
			}

			// Спавн есть, но ещё загружается визуал — не показывать «ждать раунд».
			if (gm.IsLocalPlayerSpawnedInWorld())
				return false;

			return true;
		}


		/// <summary>
		/// Закрывает открытые до выбора команды оверлеи перед показом меню команд (меню «Esc» /
		/// кастомизация с островом). Без этого оверлей перекрывает кнопки спавна, а в кастомизации
		/// session-expired лоадер висит полноэкранным Canvas'ом и хлопает прямо над UI.
		/// </summary>
		public void PrepareUiForTeamSelection()
		{
			// Закрыть паузный оверлей.
			Menu.Instance?.ClosePauseOverlayFromGameplay();

			// Скрываем панели паузы без анимации — Menu.Instance.PauseWindow.SetActive(false) запускает
			// слайд-out (~0.5 с) и панель остаётся видимой под спавн-меню, затеняя его.
			pauseSidebarCustomizationHideRequests.Clear();
			// The remembered sidebar state is cleared so leaving customization later does not
			// bring the sidebar back.
			pauseSidebarVisibleBeforeCustomization = false;
			SetPauseSidebarVisible(false);
			HidePauseMainPanelImmediately();
			_battlePassQuestList?.Hide();
			ClearPauseOverlayPanelState();
			// Paused is cleared only after the overlays it belongs to are hidden.
			Paused = false;

			// Сразу без анимации (после закрытия оверлея выше).
			if (PauseMenuPanel != null)
				PauseMenuPanel.SetActive(false);

			SetPauseBlurEnabled(false);

			// HUD, таймер, карта — не в положении спавна, иначе пользователь видит UI игры под
			// Canvas спавн-меню.
			SetPlayerHudVisible(false);

			// The score holder is hidden only when it is not currently allowed to show.
			if (TimerScoreHolder != null && !CanShowTimerScoreHolder())
			{
				SetTimerScoreHolderVisible(false);
			}

			ControlsSceneUIBridge.Instance?.ResetControlsVisibilityGates();
		}


		public void ForceOpenTeamSelectionAfterMapVote()
		{
			// In the Stalker mode no team menu is used, so the UI is prepared and both spawn menus
			// are closed.
			if (GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive())
			{
				PrepareUiForTeamSelection();
				if (TDMSpawnMenu != null)
					TDMSpawnMenu.SetActive(false);
				if (DMSpawnMenu != null)
					DMSpawnMenu.SetActive(false);
				Debug.Log("[InGameUI] ForceOpenTeamSelectionAfterMapVote — SG, спавн-меню команд не нужно");
				return;
			}

			// Auto-assignment is stopped and the pick lock is released before the team is cleared.
			// A pending auto-pick then cannot act on the new round, and the buttons accept a
			// click.
			StopAutoAssign();
			ResetSpawnTeamPickState();

			if (GameManager.instance != null)
				GameManager.instance.ClearLocalPlayerTeamForNewRound();

			PrepareUiForTeamSelection();

			// The TDM menu is opened and the DM menu closed before InitializeTDMSpawnMenu fills
			// the TDM one.
			if (TDMSpawnMenu != null)
				TDMSpawnMenu.SetActive(true);
			if (DMSpawnMenu != null)
				DMSpawnMenu.SetActive(false);

			InitializeTDMSpawnMenu();
			Debug.Log("[InGameUI] ForceOpenTeamSelectionAfterMapVote — меню выбора команды");
		}

		private bool TryBeginSpawnTeamSelection()
		{
			// Works as a one-shot lock: the first call that passes every check takes it, and later
			// calls return false until ResetSpawnTeamPickState.
			if (_spawnTeamPickLocked)
				return false;

			if (GameManager.instance == null || !GameManager.instance.CanSpawn)
				return false;

			if (!GameManager.ShouldShowTeamSpawnMenu())
				return false;

			// The lock is set before auto-assignment stops and the menu is disabled. A second
			// click arriving in the meantime then finds it taken.
			_spawnTeamPickLocked = true;
			StopAutoAssign();
			HideTeamPickCountdownSliders();
			SetSpawnMenuInteractable(false);
			return true;
		}

		private void SetSpawnMenuInteractable(bool interactable)
		{
			if (TDMSpawnMenu == null)
				return;

			CanvasGroup group = TDMSpawnMenu.GetComponent<CanvasGroup>();
			// A CanvasGroup is added on first use. Turning off blocksRaycasts too keeps clicks
			// away from the buttons.
			if (group == null)
				group = TDMSpawnMenu.AddComponent<CanvasGroup>();

			group.interactable = interactable;
			group.blocksRaycasts = interactable;
		}

		public void ShowTeamPickCountdownSliders()
		{
			if (RedTeamSlider != null)
			{
				RedTeamSlider.gameObject.SetActive(true);
				// Each time they are shown, the sliders restart at 1.
				RedTeamSlider.value = 1f;
			}
			if (BlueTeamSlider != null)
			{
				BlueTeamSlider.gameObject.SetActive(true);
				BlueTeamSlider.value = 1f;
			}
		}

		public void HideTeamPickCountdownSliders()
		{
			if (RedTeamSlider != null)
				RedTeamSlider.gameObject.SetActive(false);
			if (BlueTeamSlider != null)
				BlueTeamSlider.gameObject.SetActive(false);
		}

		public void JoinRedTeam()
		{
			string gameModeName = GameManager.instance != null && GameManager.instance.CurrentGameType != null
				? GameManager.instance.CurrentGameType.GameTypeLoadName
				: "?";
				
			// A failed check only logs. On success, TryBeginSpawnTeamSelection has already locked
			// the menu.
			if (!TryBeginSpawnTeamSelection())
			{
				Debug.LogWarning($"[🎮 SPAWN MENU] JoinRedTeam ignored (already picking / locked / CanSpawn=false)");
				return;
			}
			
			if(GameManager.instance.CanSpawn == true)
			{
				// 🔥 АНИМАЦИЯ: PlayerModelImageT
				if (PlayerModelImageT != null)
				{
					PlayerModelImageT.gameObject.SetActive(true);
					StartCoroutine(ScaleCardAnimation(PlayerModelImageT.transform, 1.2f, 0.3f));
				}
				else
				{
					Debug.LogWarning($"[🎮 SPAWN MENU] ⚠️ PlayerModelImageT is NULL!");
				}

				// Курсор не прячем здесь: после DeathDialog (not enough) управление уже заблокировано,
				// но выбор команды должен оставить возможность кликнуть по панели (эмодзи/скины).
				if (PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode())
				{
					// In PC mode the cursor is freed during the fade, then locked again in the
					// callback after the spawn.
					Cursor.visible = true;
					Cursor.lockState = CursorLockMode.None;
				}

				// Запуск Fade
				StartCoroutine(FadeOutSpawnMenu(() => 
				{
					// Runs after the fade: the red pick is sent first. When BombManager defers a
					// mid-round spawn, the player goes into spectating. Otherwise spectating ends
					// and the player spawns at once.
					instance.SendTeamSelection("red");
					if (BombManager.ShouldDeferMidRoundSpawn())
					{
						BombModeUIController bm = BombModeUIController.Resolve();
						// A player who is already spectating is told about the team change instead
						// of entering spectating a second time.
						if (bm != null && bm.IsSpectatorActive)
							bm.OnLocalTeamChangedWhileSpectating();
						else
							BombManager.EnterMidRoundJoinSpectator();
					}
					else
					{
						BombModeUIController.Resolve()?.EndSpectatorMode();
						GameManager.instance.SpawnPlayer("red");
					}

					// Карточка превью локального игрока в красной колонке.
					MultiplayerPlayer lp = MultiplayerNetwork.player;
					if (lp != null)
					{
						// Очищаем синюю колонку и старую карточку игрока — иначе при пересоздании могут быть дубли.
						ClearTeamPreviewCards(MultiplayerTeams.Team.blue);
						// The player's own old card is removed before a new red one is made, and
						// all cards refresh after 0.5 s.
						RemovePlayerPreviewCard(lp.ID);
						CreatePlayerPreviewCard(lp, MultiplayerTeams.Team.red);
						StartCoroutine(RefreshPreviewCardsDelayed(0.5f));
					}

					if (PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode())
					{
						Cursor.visible = false;
						Cursor.lockState = CursorLockMode.Locked;
					}
				}));

				// Team score texts are shown at once, while the spawn itself waits for the fade
				// callback.
				foreach (var psScore in instance.TeamScoreTexts)
				{
					psScore.SetActive(true);
				}

				StopAutoAssign();
			}
			else
			{
				Debug.LogWarning(
					$"[bombspawn] JoinRedTeam IGNORED: CanSpawn=false (в BM/BMNO должен быть true после InitGameType). gm=" + gameModeName);
			}
		}
	}
}
