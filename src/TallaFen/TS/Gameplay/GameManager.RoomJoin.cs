/*
 * Runs the room-join sequence and the game-mode setup that follows it. BeginJoinRoomUi picks the
 * map, clears leftover network avatars and the late-join queue, raises the pending-join flag,
 * starts loading music and the loading panel, and then starts a watchdog. The watchdog waits up to
 * 45 seconds: if a room appears it forces the OnJoinedRoom load, and if it times out with no room
 * it calls CancelRoomJoinAttempt, which undoes the join state and UI. InitGameType enables the
 * current mode's behaviour, disables the others, and sets spawn, team and menu state for that
 * mode. BeginJoinRoomUi clears _gameTypeInitApplied and InitGameType sets it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace TallaFen.TS.Gameplay
{
	public partial class GameManager : MultiplayerBehaviour
	{
		/// <summary>
		/// Does nothing when CurrentGameType is null, and defers through a retry coroutine while
		/// IsReadyToInitGameType is false. Otherwise it resets session state and chooses a mode by
		/// GameTypeLoadName. Each known mode finds its behaviour if none is assigned, enables it,
		/// and sets MatchActive, CanSpawn, Teambased and the spawn menus.
		/// </summary>
		private void InitGameType()
		{
			if (CurrentGameType == null)
			{
				Debug.LogError("[fix_room] InitGameType: CurrentGameType is null!");
				return;
			}
			if (!IsReadyToInitGameType())
			{
				// The stored handle allows only one retry coroutine at a time, however often
				// InitGameType is called before it is ready.
				if (_initGameTypeRetryRoutine == null)
				{
					_initGameTypeRetryRoutine = StartCoroutine(RetryInitGameTypeWhenReady());
				}
				return;
			}
			// Clearing the handle lets a later not-ready call start a fresh retry coroutine.
			_initGameTypeRetryRoutine = null;
			ResetPlaySessionState(true);
			// The local team is kept while the player is alive in the world or a bomb-mode round
			// is mid-combat, so a re-init during play does not drop them from their side.
			if (!IsLocalPlayerSpawnedInWorld() && !IsKnownBmMidRoundCombatPhase())
			{
				ClearLocalPlayerTeamForNewRound();
			}
			Debug.Log("[fix_room] InitGameType: start mode=" + CurrentGameType.GameTypeLoadName + " room=" + CurrentRoomId);
			EnsureGameTypeHolderActive();
			SetBehavioursOnGameTypeHolder(CurrentGameType.GameTypeLoadName);
			// Every other mode's behaviour is disabled by matching load name. The current mode's
			// behaviour is left alone here and enabled in its own branch below.
			GameType[] gameTypeList = GameTypeList;
			foreach (GameType gameType in gameTypeList)
			{
				if (gameType.GameTypeBehaviour != null && gameType.GameTypeLoadName != CurrentGameType.GameTypeLoadName)
				{
					gameType.GameTypeBehaviour.enabled = false;
					Debug.Log("[GameManager] ✓ Отключен режим: " + gameType.GameTypeLoadName);
				}
			}
			SetTdmZoneObjectsActive(IsTdmGameMode());
			string gameTypeLoadName = CurrentGameType.GameTypeLoadName;
			// Both spellings select the same free-for-all setup: no teams, no loadout, team none,
			// and the DM spawn menu shown instead of the TDM one.
			if (gameTypeLoadName == "new2027" || gameTypeLoadName == "NEW2027")
			{
				MatchEnded = false;
				MatchActive = false;
				CanSpawn = true;
				Teambased = false;
				AllowLoadout = false;
				Debug.Log("[GameManager] 🎅 Активирую отдельный режим Безумный Санта");
				EnsureGameTypeHolderActive();
				// Lookup order is the assigned behaviour, then a child of GameManager including
				// inactive ones, then anywhere in the scene including inactive ones. The result is
				// stored so later inits skip the search.
				if (CurrentGameType.GameTypeBehaviour == null)
				{
					CurrentGameType.GameTypeBehaviour = GetComponentInChildren<New2027MadSantaGameLogic>(includeInactive: true);
				}
				if (CurrentGameType.GameTypeBehaviour == null)
				{
					CurrentGameType.GameTypeBehaviour = UnityEngine.Object.FindAnyObjectByType<New2027MadSantaGameLogic>(FindObjectsInactive.Include);
				}
				if (CurrentGameType.GameTypeBehaviour is New2027MadSantaGameLogic new2027MadSantaGameLogic)
				{
					new2027MadSantaGameLogic.enabled = true;
					CurrentTeam = MultiplayerTeams.Team.none;
					if (MultiplayerNetwork.player != null)
					{
						MultiplayerNetwork.player.SetTeam(MultiplayerTeams.Team.none);
					}
					if (InGameUI.instance != null)
					{
						InGameUI.instance.TDMSpawnMenu?.SetActive(false);
						InGameUI.instance.DMSpawnMenu?.SetActive(true);
					}
				}
				else
				{
					Debug.LogError("[GameManager] ❌ New2027MadSantaGameLogic не назначен в GameTypeBehaviour и не найден в GameTypeHolder.");
				}
			}
			else
			{
				switch (gameTypeLoadName)
				{
				// TDM is expected in GameTypeList slot 0, and that slot's behaviour replaces
				// CurrentGameType's even if one was already assigned.
				case "TDM":
					MatchEnded = false;
					CanSpawn = true;
					Teambased = true;
					Debug.Log("[GameManager] 🎮 Активирую TDM режим");
					if (GameTypeList.Length != 0 && GameTypeList[0].GameTypeBehaviour != null)
					{
						Debug.Log("[GameManager] ✅ TDM найден в GameTypeList[0]!");
						CurrentGameType.GameTypeBehaviour = GameTypeList[0].GameTypeBehaviour;
					}
					else
					{
						Debug.Log("[GameManager] ℹ️ TDM не в GameTypeList[0], ищу в сцене...");
						// Search order is active scene objects, then inactive scene objects, then
						// GameManager's children. A hit is also written into slot 0 so the enable
						// step below finds it.
						TDM tdm = UnityEngine.Object.FindAnyObjectByType<TDM>();
						if (tdm == null)
						{
							tdm = UnityEngine.Object.FindAnyObjectByType<TDM>(FindObjectsInactive.Include);
							if (tdm != null)
							{
								Debug.Log("[GameManager] ℹ️ TDM найден в неактивном объекте");
							}
						}
						if (tdm == null)
						{
							tdm = GetComponentInChildren<TDM>(includeInactive: true);
							if (tdm != null)
							{
								Debug.Log("[GameManager] ℹ️ TDM найден в дочерних объектах GameManager");
							}
						}
						if (tdm != null)
						{
							CurrentGameType.GameTypeBehaviour = tdm;
							if (GameTypeList.Length != 0)
							{
								GameTypeList[0].GameTypeBehaviour = tdm;
							}
							Debug.Log("[GameManager] ✅ TDM найден автоматически в сцене!");
						}
						else
						{
							Debug.LogError("[GameManager] ❌ TDM не найден ни в GameTypeList, ни в сцене!");
						}
					}
					if (GameTypeList.Length != 0 && GameTypeList[0].GameTypeBehaviour != null)
					{
						GameTypeList[0].GameTypeBehaviour.enabled = true;
						EnsureMapZoneRegistry();
						Debug.Log("[GameManager] ✅ TDM поведение активировано!");
						// Competitive matchmaking rooms never open a spawn menu here. In other
						// rooms ShouldShowTeamSpawnMenu decides between opening the team menu and
						// hiding both menus.
						if (InGameUI.instance != null && !InGameUI.IsCompetitiveMatchmakingRoom())
						{
							if (ShouldShowTeamSpawnMenu())
							{
								InGameUI.instance.ShowSpawnMenu();
							}
							else
							{
								if (InGameUI.instance.TDMSpawnMenu != null)
								{
									InGameUI.instance.TDMSpawnMenu.SetActive(false);
								}
								if (InGameUI.instance.DMSpawnMenu != null)
								{
									InGameUI.instance.DMSpawnMenu.SetActive(false);
								}
							}
						}
						else if (InGameUI.IsCompetitiveMatchmakingRoom())
						{
							Debug.Log("[GameManager] ❌ Competitive MM — спавн меню не активируем");
						}
						else
						{
							Debug.LogWarning("[GameManager] InGameUI.instance is null when initializing TDM!");
						}
					}
					else
					{
						Debug.LogError($"[GameManager] ❌ TDM GameTypeBehaviour не найден! GameTypeList[0]={GameTypeList.Length != 0}");
					}
					break;
				case "DM":
					Debug.Log("[GameManager] 🎮 Активирую DM режим");
					// DM is expected in GameTypeList slot 1, so a list with fewer than two entries
					// lands in the error branch.
					if (GameTypeList.Length > 1 && GameTypeList[1].GameTypeBehaviour != null)
					{
						GameTypeList[1].GameTypeBehaviour.enabled = true;
						Debug.Log("[GameManager] ✅ DM поведение активировано!");
						if (InGameUI.instance != null)
						{
							InGameUI.instance.TDMSpawnMenu.SetActive(false);
							InGameUI.instance.DMSpawnMenu.SetActive(true);
							Debug.Log("DM mode activated");
						}
						else
						{
							Debug.LogWarning("[GameManager] InGameUI.instance is null when initializing DM!");
						}
					}
					else
					{
						Debug.LogError("DM GameTypeBehaviour not found!");
					}
					break;
				case "BM":
				case "BombMode":
				{
					MatchEnded = false;
					MatchActive = false;
					Debug.Log("[GameManager] 💣 Активирую Bomb Mode (BM)");
					EnsureGameTypeHolderActive();
					// The BombManager lookup only helps if that component is also a
					// BombModeGameLogic; otherwise the as-cast yields null and the error branch
					// below runs.
					if (CurrentGameType.GameTypeBehaviour == null)
					{
						BombModeGameLogic bombModeGameLogic = GetComponentInChildren<BombModeGameLogic>(includeInactive: true);
						if (bombModeGameLogic == null)
						{
							bombModeGameLogic = GetComponentInChildren<BombManager>(includeInactive: true) as BombModeGameLogic;
						}
						if (bombModeGameLogic != null)
						{
							CurrentGameType.GameTypeBehaviour = bombModeGameLogic;
							Debug.Log("[GameManager] ✅ BombMode на GameTypeHolder найден!");
						}
					}
					if (CurrentGameType.GameTypeBehaviour != null)
					{
						CurrentGameType.GameTypeBehaviour.enabled = true;
						Debug.Log("[GameManager] ✅ Bomb Mode поведение активировано!");
						Teambased = true;
						CanSpawn = true;
						string knownBmServerPhase = GetKnownBmServerPhase();
						// Warmup holds when the server phase is unknown (null or empty) or is
						// warmup, waiting or warmup_countdown, compared case-insensitively. For
						// example "WAITING" gives warmup and warmup money, while any other phase
						// name gives neither.
						IsWarmup = string.IsNullOrEmpty(knownBmServerPhase) || string.Equals(knownBmServerPhase, "warmup", StringComparison.OrdinalIgnoreCase) || string.Equals(knownBmServerPhase, "waiting", StringComparison.OrdinalIgnoreCase) || string.Equals(knownBmServerPhase, "warmup_countdown", StringComparison.OrdinalIgnoreCase);
						if (IsWarmup)
						{
							PlayerMoney = WarmupMoney;
						}
						MatchActive = true;
						EnsureMapZoneRegistry();
						EnsureWeaponDropManager();
						WeaponDropManager.SetDropUiForGameType("BM");
						BombModeUIController[] uiControllers = UnityEngine.Object.FindObjectsByType<BombModeUIController>(FindObjectsInactive.Include, FindObjectsSortMode.None);
						// FindObjectsSortMode.None gives no defined order, so with several
						// controllers any one of them may be picked.
						BombModeUIController bombModeUIController = ((uiControllers != null && uiControllers.Length != 0) ? uiControllers[0] : null);
						if (bombModeUIController != null)
						{
							bombModeUIController.gameObject.SetActive(true);
							bombModeUIController.ForceShowWarmupUi();
						}
						GameTimeLimit = 0f;
						if (PlayerInputManager.instance != null)
						{
							PlayerInputManager.instance.FreezePlayerControls = false;
						}
						if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null && MultiplayerNetwork.room.CustomProperties != null)
						{
							ExitGames.Client.Photon.Hashtable customProperties = MultiplayerNetwork.room.CustomProperties;
							// Room property "sl" is read through ToString. A value such as "16"
							// sets GameScoreLimit to 16, while a missing key or non-integer text
							// leaves the previous limit in place.
							if (customProperties.ContainsKey("sl") && int.TryParse(customProperties["sl"].ToString(), out var scoreLimit))
							{
								GameScoreLimit = scoreLimit;
							}
						}
						if (InGameUI.instance != null)
						{
							// Opening the team menu also turns on the scene camera, unpauses,
							// disables chat input, unlocks the cursor and reconciles audio
							// listeners. If the menu is not needed, only the TDM menu is hidden.
							if (ShouldShowBombTeamSpawnMenu())
							{
								if (SceneCamera != null)
								{
									SceneCamera.SetActive(value: true);
								}
								if (InGameUI.instance.Paused)
								{
									InGameUI.instance.ResumeGame();
								}
								InGameUI.instance.PrepareUiForTeamSelection();
								InGameUI.instance.EnableChatInputfield(false);
								if (InGameUI.instance.TDMSpawnMenu != null)
								{
									InGameUI.instance.TDMSpawnMenu.SetActive(value: true);
								}
								if (InGameUI.instance.DMSpawnMenu != null)
								{
									InGameUI.instance.DMSpawnMenu.SetActive(value: false);
								}
								if (InGameUI.instance.ServerInfoPanel != null)
								{
									InGameUI.instance.ServerInfoPanel.SetActive(value: false);
								}
								SetCursorLock(false);
								InGameUI.instance.InitializeTDMSpawnMenu();
								ReconcileAudioListeners();
								Debug.Log("[GameManager] ✅ BM: TDMSpawnMenu открыто (как TDM)");
							}
							else
							{
								if (InGameUI.instance.TDMSpawnMenu != null)
								{
									InGameUI.instance.TDMSpawnMenu.SetActive(value: false);
								}
								Debug.Log("[GameManager] BM: спавн-меню не нужно (команда выбрана / ждём freeze)");
							}
						}
						// During warmup, a player who already has a team but is not in the world
						// is respawned at once, unless the map loading screen is still showing.
						if (IsWarmup && HasTeam && !IsLocalPlayerSpawnedInWorld() && !IsMapLoadingScreenActive())
						{
							EventManager.TriggerEvent("OnPlayerRespawn");
						}
					}
					else
					{
						Debug.LogError("[GameManager] ❌ BombModeGameLogic GameTypeBehaviour не найден в сцене!");
					}
					break;
				}
				// Unlike BM, this branch neither activates the GameTypeHolder nor searches
				// inactive objects, and it sets no warmup state, warmup money or drop UI.
				case "BMNO":
				{
					MatchEnded = false;
					MatchActive = false;
					Debug.Log("[GameManager] 💣 Активирую Bomb Mode No Plant (BMNO)");
					if (CurrentGameType.GameTypeBehaviour == null)
					{
						BombModeGameLogic foundBombModeGameLogic = UnityEngine.Object.FindAnyObjectByType<BombModeGameLogic>();
						if (foundBombModeGameLogic != null)
						{
							CurrentGameType.GameTypeBehaviour = foundBombModeGameLogic;
							Debug.Log("[GameManager] ✅ BombModeGameLogic найден автоматически!");
						}
					}
					if (CurrentGameType.GameTypeBehaviour != null)
					{
						CurrentGameType.GameTypeBehaviour.enabled = true;
						Debug.Log("[GameManager] ✅ Bomb Mode No Plant поведение активировано!");
						Teambased = true;
						CanSpawn = true;
						MatchActive = true;
						GameTimeLimit = 0f;
						if (PlayerInputManager.instance != null)
						{
							PlayerInputManager.instance.FreezePlayerControls = false;
						}
						if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null && MultiplayerNetwork.room.CustomProperties != null)
						{
							ExitGames.Client.Photon.Hashtable roomProperties = MultiplayerNetwork.room.CustomProperties;
							if (roomProperties.ContainsKey("sl") && int.TryParse(roomProperties["sl"].ToString(), out var roomScoreLimit))
							{
								GameScoreLimit = roomScoreLimit;
							}
						}
						if (InGameUI.instance != null)
						{
							// When ShouldShowBombTeamSpawnMenu is false, the menus are left as
							// they were rather than hidden.
							if (ShouldShowBombTeamSpawnMenu())
							{
								if (SceneCamera != null)
								{
									SceneCamera.SetActive(value: true);
								}
								if (InGameUI.instance.Paused)
								{
									InGameUI.instance.ResumeGame();
								}
								InGameUI.instance.PrepareUiForTeamSelection();
								InGameUI.instance.EnableChatInputfield(false);
								if (InGameUI.instance.TDMSpawnMenu != null)
								{
									InGameUI.instance.TDMSpawnMenu.SetActive(value: true);
								}
								if (InGameUI.instance.DMSpawnMenu != null)
								{
									InGameUI.instance.DMSpawnMenu.SetActive(value: false);
								}
								if (InGameUI.instance.ServerInfoPanel != null)
								{
									InGameUI.instance.ServerInfoPanel.SetActive(value: false);
								}
								SetCursorLock(false);
								InGameUI.instance.InitializeTDMSpawnMenu();
								ReconcileAudioListeners();
								Debug.Log("[GameManager] ✅ BMNO: TDMSpawnMenu открыто (как TDM)");
							}
							Debug.Log("[GameManager] BMNO поведение активировано — спавн-меню для выбора команды как в TDM");
						}
					}
					else
					{
						Debug.LogError("[GameManager] ❌ BombModeGameLogic GameTypeBehaviour не найден в сцене!");
					}
					break;
				}
				case "SG":
				case "Stalker":
				{
					MatchEnded = false;
					MatchActive = false;
					Debug.Log("[GameManager] 🎯 Активирую Stalker Mode (SG)");
					EnsureGameTypeHolderActive();
					if (CurrentGameType.GameTypeBehaviour == null)
					{
						StalkerGameLogic stalkerGameLogic = GetComponentInChildren<StalkerGameLogic>(includeInactive: true);
						if (stalkerGameLogic == null)
						{
							stalkerGameLogic = GetComponentInChildren<StalkerManager>(includeInactive: true) as StalkerGameLogic;
						}
						if (stalkerGameLogic != null)
						{
							CurrentGameType.GameTypeBehaviour = stalkerGameLogic;
						}
					}
					if (CurrentGameType.GameTypeBehaviour != null)
					{
						CurrentGameType.GameTypeBehaviour.enabled = true;
						Teambased = false;
						AllowLoadout = false;
						CanSpawn = true;
						MatchActive = true;
						GameTimeLimit = 0f;
						StalkerManager stalkerManager = StalkerManager.Resolve();
						// A match counts as in progress only when a StalkerManager exists and
						// reports a non-empty phase that is not a lobby phase. With no manager, or
						// an empty phase, the warmup UI is shown.
						bool matchInProgress = stalkerManager != null && !string.IsNullOrEmpty(stalkerManager.ServerPhase) && !StalkerManager.IsSgLobbyPhaseName(stalkerManager.ServerPhase);
						IsWarmup = !matchInProgress;
						if (PlayerInputManager.instance != null)
						{
							PlayerInputManager.instance.FreezePlayerControls = false;
						}
						BombModeUIController stalkerUiController = BombModeUIController.Resolve();
						if (stalkerUiController != null)
						{
							stalkerUiController.gameObject.SetActive(true);
							if (matchInProgress)
							{
								stalkerUiController.HideWarmupUiForMatch();
								stalkerUiController.SyncSgHudPanelsPublic(stalkerManager);
								stalkerUiController.SyncSgPhaseTimer(stalkerManager);
							}
							else
							{
								stalkerUiController.ForceShowWarmupUi();
							}
						}
						if (InGameUI.instance != null)
						{
							InGameUI.instance.TDMSpawnMenu.SetActive(value: false);
							InGameUI.instance.DMSpawnMenu.SetActive(value: false);
						}
						// Team assignment runs before the respawn event, so the spawn can use the
						// assigned team. The event is skipped while the map loading screen is
						// active.
						StalkerManager.TryAssignLocalSpawnTeam();
						if (!IsMapLoadingScreenActive())
						{
							EventManager.TriggerEvent("OnPlayerRespawn");
						}
						StalkerMapController stalkerMapController = StalkerMapController.Resolve();
						if (stalkerMapController != null)
						{
							stalkerMapController.ForceAllDoorsClosed();
						}
					}
					else
					{
						Debug.LogError("[GameManager] ❌ StalkerGameLogic не найден в сцене!");
					}
					break;
				}
				default:
					// An unknown mode enables no behaviour, yet execution still falls through and
					// marks the init as applied.
					Debug.LogError("[GameManager] ❌ Неизвестный режим игры: " + CurrentGameType.GameTypeLoadName);
					break;
				}
			}
			Debug.Log("[GameManager] 🏁 InitGameType() завершено!");
			// Only the two early returns at the top leave this flag unset. Branches that log an
			// error still set it.
			_gameTypeInitApplied = true;
		}

		public void EnsureMapLoadingMusicPlaying()
		{
			// Loading music starts only when a map is set and it has a main audio clip.
			if (CurrentMap != null && !(CurrentMap.MainAudioClip == null))
			{
				StartMapLoadingMusic(true);
			}
		}

		/// <summary>
		/// An explicit map takes priority over a name lookup. When both are missing, CurrentMap
		/// keeps its previous value. The watchdog starts last, after the pending-join flag it polls
		/// has been raised.
		/// </summary>
		public void BeginJoinRoomUi(MapSettings map, string mapName, Sprite backgroundSprite, Sprite sceneSprite)
		{
			if (map != null)
			{
				CurrentMap = map;
			}
			else if (!string.IsNullOrEmpty(mapName))
			{
				ResolveCurrentMapByName(mapName);
			}
			Debug.Log($"[fix_room] BeginJoinRoomUi map={CurrentMap?.MapName ?? mapName} gm={CurrentGameType?.GameTypeLoadName ?? "?"} inRoom={MultiplayerNetwork.inRoom} scene={UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}");
			// The queue is reset here as well because the purge below returns before its own reset
			// when already in a room.
			MultiplayerHandler.ResetLateJoinQueue();
			PurgeOrphanNetworkAvatarsBeforeJoin();
			_gameTypeInitApplied = false;
			BeginRoomJoinTransition();
			PrepareMapLoadUiCleanup();
			if (PlayerStatusManager.Instance != null)
			{
				PlayerStatusManager.Instance.StopMatchConfirmPanelLoop();
				PlayerStatusManager.Instance.SetMenuMusicDuckedForMatchConfirm(ducked: false);
			}
			MuteAllExceptGlobal();
			ResetMapLoadingMusicForNewJoin();
			EnsureMapLoadingMusicPlaying();
			ShowJoinLoadingPanel(mapName, backgroundSprite, sceneSprite, true);
			StartRoomJoinWatchdog();
		}

		private void StartRoomJoinWatchdog()
		{
			// Any running watchdog is stopped first, so repeated joins never run two at once.
			if (_joinWatchdogCoroutine != null)
			{
				StopCoroutine(_joinWatchdogCoroutine);
			}
			_joinWatchdogCoroutine = StartCoroutine(RoomJoinWatchdogCoroutine());
		}

		private IEnumerator RoomJoinWatchdogCoroutine()
		{
			// The wait ends when a room object appears, when joining or a map scene load has
			// begun, or when the transition flag is cleared. Time is counted unscaled, so a zero
			// timeScale does not stall the 45-second limit.
			float timeout = 45f;
			float elapsed = 0f;
			while (_pendingRoomJoinTransition && elapsed < timeout)
			{
				if (MultiplayerNetwork.room != null)
				{
					Debug.LogWarning("[fix_room] RoomJoinWatchdog: MultiplayerNetwork.room != null while joining — force OnJoinedRoom load");
					// OnJoinedRoom is called only if inRoom is already true. Otherwise the call
					// does nothing, and the watchdog still stops.
					TriggerJoinedRoomLoadFromLobby();
					yield break;
				}
				if (MultiplayerNetwork.inRoom || IsMapSceneLoadInProgress())
				{
					yield break;
				}
				elapsed += Time.unscaledDeltaTime;
				yield return null;
			}
			_joinWatchdogCoroutine = null;
			// After the loop, a join that finished or was ended elsewhere exits quietly, without
			// cancelling anything.
			if (!_pendingRoomJoinTransition || MultiplayerNetwork.inRoom || IsMapSceneLoadInProgress())
			{
				yield break;
			}
			if (MultiplayerNetwork.room != null)
			{
				Debug.LogWarning("[fix_room] Room join watchdog timeout but room exists — continue with map load");
				TriggerJoinedRoomLoadFromLobby();
				yield break;
			}
			Debug.LogError("[GameManager] Room join watchdog timeout — отмена загрузки");
			// Only a pending join that has neither room, in-room state nor a map load in progress
			// gets cancelled and reported.
			CancelRoomJoinAttempt();
			Menu.ShowOperationError("Сервер", "Не удалось подключиться к комнате.");
		}

		public void TriggerJoinedRoomLoadFromLobby()
		{
			if (MultiplayerNetwork.inRoom)
			{
				OnJoinedRoom();
			}
		}

		public void CancelRoomJoinAttempt()
		{
			// The watchdog is stopped first so it cannot run its own timeout handling during or
			// after the teardown below.
			if (_joinWatchdogCoroutine != null)
			{
				StopCoroutine(_joinWatchdogCoroutine);
				_joinWatchdogCoroutine = null;
			}
			// Leaving the room is best effort and is skipped when there is no game-server
			// connection.
			_gameServer?.SendLeaveRoomBestEffort();
			EndRoomJoinTransition();
			_requestedRoomName = null;
			PurgeOrphanNetworkAvatarsBeforeJoin();
			MultiplayerHandler.ResetLateJoinQueue();
			CancelMapSceneLoad(true);
			SetLoadingScreenActive(false, null);
			RestoreAmbientAfterRoomJoinCancel();
			PlayerStatusManager.Instance?.HideWaitOverlay();
		}

		public void PurgeOrphanNetworkAvatarsBeforeJoin()
		{
			// Network objects are left alone while in a room, because they then belong to the live
			// session.
			if (MultiplayerNetwork.inRoom)
			{
				return;
			}
			MultiplayerHandler.ResetLateJoinQueue();
			if (MultiplayerNetwork.networkObjects == null || MultiplayerNetwork.networkObjects.Count == 0)
			{
				return;
			}
			Debug.LogWarning($"[fix_room] Purge orphan networkObjects before join: count={MultiplayerNetwork.networkObjects.Count} scene={UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}");
			// The loop reads a copy of the dictionary, and Clear then empties the live one in a
			// single step. Unity's Destroy takes effect at the end of the frame.
			foreach (KeyValuePair<int, GameObject> item in new Dictionary<int, GameObject>(MultiplayerNetwork.networkObjects))
			{
				if (item.Value != null)
				{
					UnityEngine.Object.Destroy(item.Value);
				}
			}
			MultiplayerNetwork.networkObjects.Clear();
		}

		public void BeginRoomJoinTransition()
		{
			_pendingRoomJoinTransition = true;
		}

		public void EndRoomJoinTransition()
		{
			_pendingRoomJoinTransition = false;
		}

		public bool IsRoomJoinTransitionActive()
		{
			return _pendingRoomJoinTransition;
		}

		public bool IsMapSceneLoadInProgress()
		{
			// A load counts as in progress while the controlled-load flag is set or the load
			// coroutine handle is still held.
			return _controlledMapLoadActive || mapSceneLoadCoroutine != null;
		}

		public void SetRequestedRoomName(string roomName)
		{
			// Null or empty names are ignored, so an earlier requested name survives.
			// CancelRoomJoinAttempt is what clears it.
			if (!string.IsNullOrEmpty(roomName))
			{
				_requestedRoomName = roomName;
			}
		}

		public string RequestedRoomName => _requestedRoomName;

		public void MuteAmbientForRoomJoin()
		{
			MuteAllExceptGlobal();
		}

		public void RestoreAmbientAfterRoomJoinCancel()
		{
			UnmuteAll();
		}

		public bool IsLocalPlayerSpawnedInWorld()
		{
			// Returns true only when IsAlive holds, the client is in a room and the player's
			// TagObject is a GameObject. A missing PlayerStats counts as spawned; otherwise its
			// isAlive value decides.
			if (!IsAlive || !MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
			{
				return false;
			}
			GameObject gameObject = MultiplayerNetwork.player.TagObject as GameObject;
			if (gameObject == null)
			{
				return false;
			}
			PlayerStats component = gameObject.GetComponent<PlayerStats>();
			if (component == null)
			{
				return true;
			}
			return component.isAlive;
		}

		private void PresentTeamSpawnMenuAfterMapLoad(bool afterMapVote)
		{
			StartCoroutine(PresentTeamSpawnMenuAfterMapLoadCoroutine(afterMapVote));
		}

		/// <summary>
		/// Auto-assign is stopped in every case. After a map vote, control passes straight to
		/// BeginPostVoteMapSession. Otherwise no menu is shown in matchmaking rooms, while
		/// match-end UI blocks spawning, when spawning is off, or when the player is already alive.
		/// </summary>
		private IEnumerator PresentTeamSpawnMenuAfterMapLoadCoroutine(bool afterMapVote)
		{
			if (InGameUI.instance != null)
			{
				InGameUI.instance.StopAutoAssign();
			}
			if (afterMapVote)
			{
				BeginPostVoteMapSession();
				yield break;
			}
			if (InGameUI.IsMatchmakingRoom() || IsMatchEndUiBlockingSpawn() || !CanSpawn || IsLocalPlayerSpawnedInWorld())
			{
				yield break;
			}
			float waitUi = 0f;
			// Waits up to 8 unscaled seconds for InGameUI, plus one more frame, and then continues
			// even if it is still missing.
			while (InGameUI.instance == null && waitUi < 8f)
			{
				waitUi += Time.unscaledDeltaTime;
				yield return null;
			}
			yield return null;
			if (!IsKnownBmMidRoundCombatPhase())
			{
				ClearLocalPlayerTeamForNewRound();
			}
			ShowDeferredTeamSpawnMenuIfNeeded();
			EnsureTeamSpawnMenuAfterMapLoad();
		}
	}
}
