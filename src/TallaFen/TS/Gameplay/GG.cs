/*
 * Runs a gun-game match for the local player, where each OnPlayerKilled event moves the player one
 * step along a configured list of weapons, and passing the last step ends the match for everyone.
 * OnEnable subscribes the handlers to named events and waits for the in-game UI before it sets up
 * the match and opens the spawn menu. Spawning hands out the weapon at the current index, and a
 * kill swaps the previous weapon for the next one. Update drives the countdown from the server
 * clock and shows or hides the scoreboard. Ending the match resets the index, and the master
 * client schedules the next map.
 */
using System.Collections;
using ExitGames.Client.Photon;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
	public class GG : MonoBehaviour
	{
		/// <summary>
		/// Weapon IDs in the order they are handed out. Index 0 is given on the first spawn, and
		/// the last entry is the final step before the match ends.
		/// </summary>
		public int[] GungameWeaponOrder;

		/// <summary>
		/// Position in GungameWeaponOrder of the weapon the player holds now. It rises by one on
		/// each kill event and goes back to 0 in GameTypeEndGame.
		/// </summary>
		private int WeaponIndex;

		/// <summary>
		/// Each subscription here is undone in DisableGameType, which also disables the component.
		/// </summary>
		private void OnEnable()
		{
			EventManager.StartListening("OnPlayerRespawn", OnPlayerRespawn);
			EventManager.StartListening("OnPlayerSpawn", OnPlayerSpawn);
			EventManager.StartListening("DisableGameType", DisableGameType);
			EventManager.StartListening("ShowSpawnMenu", ShowSpawnMenu);
			EventManager.StartListening("OnPlayerKilled", OnPlayerKilled);
			EventManager.StartListening("GameTypeEndGame", GameTypeEndGame);
			StartCoroutine(WaitForInGameUIAndStart());
		}

		/// <summary>
		/// Counts accumulated frame time and gives up after about 5 seconds, roughly 300 frames at
		/// 60 fps. StartGameLogic dereferences InGameUI.instance, so it must not run before that
		/// instance exists.
		/// </summary>
		private IEnumerator WaitForInGameUIAndStart()
		{
			float timeout = 0f;
			while (InGameUI.instance == null && timeout < 5f)
			{
				timeout += Time.deltaTime;
				yield return null;
			}
			if (InGameUI.instance != null)
			{
				StartGameLogic();
			}
			else
			{
				Debug.LogError("[GG] InGameUI.instance failed to initialize after 5 seconds!");
			}
		}

		private void DisableGameType()
		{
			EventManager.StopListening("OnPlayerRespawn", OnPlayerRespawn);
			EventManager.StopListening("OnPlayerSpawn", OnPlayerSpawn);
			EventManager.StopListening("DisableGameType", DisableGameType);
			EventManager.StopListening("ShowSpawnMenu", ShowSpawnMenu);
			EventManager.StopListening("OnPlayerKilled", OnPlayerKilled);
			EventManager.StopListening("GameTypeEndGame", GameTypeEndGame);
			base.enabled = false;
		}

		/// <summary>
		/// The timer only runs while the match is active, but the scoreboard toggle still works
		/// after the match ends.
		/// </summary>
		private void Update()
		{
			if (GameManager.instance.MatchActive)
			{
				HandleIngameTimer();
				DisplayIngameTimer();
			}
			ToggleScoreboard();
		}

		/// <summary>
		/// int.Parse throws if the room's "sl" property is missing or not an integer. Only the
		/// master client writes StartTime, so the room gets a single start stamp.
		/// </summary>
		private void StartGameLogic()
		{
			InGameUI.instance.LevelFadeIn();
			GameManager.instance.Teambased = true;
			PlayerInputManager.instance.FreezePlayerControls = false;
			GameManager.instance.HasTeam = false;
			GameManager.instance.SetCursorLock(false);
			GameManager.instance.CanSpawn = true;
			GameManager.instance.InVehicle = false;
			GameManager.instance.GameScoreLimit = int.Parse(MultiplayerNetwork.room.CustomProperties["sl"].ToString());
			InGameUI.instance.ServerNameText.text = MultiplayerNetwork.room.Name;
			GameManager.TryResolveMapFromRoomProps(MultiplayerNetwork.room.CustomProperties, out var _, out var mapNameForDisplay);
			InGameUI.instance.ServerGameTypeText.text = GameLocalization.Translate(GameManager.instance.CurrentGameType.GameTypeFullName);
			if (MultiplayerNetwork.isMasterClient)
			{
				ExitGames.Client.Photon.Hashtable hashtable = new ExitGames.Client.Photon.Hashtable();
				hashtable.Add("StartTime", MultiplayerNetwork.ServerTimestamp);
				MultiplayerNetwork.room.SetCustomProperties(hashtable);
			}
			ShowSpawnMenu();
			// Only the game type whose load name is "BM" turns loadouts on at start.
			if (GameManager.instance.CurrentGameType.GameTypeLoadName == "BM")
			{
				GameManager.instance.AllowLoadout = true;
			}
		}

		public void ShowSpawnMenu()
		{
			GameManager.instance.SceneCamera.SetActive(value: true);
			if (InGameUI.instance.Paused)
			{
				InGameUI.instance.ResumeGame();
			}
			InGameUI.instance.EnableChatInputfield(false);
			InGameUI.instance.DMSpawnMenu.SetActive(value: true);
			InGameUI.instance.ServerInfoPanel.SetActive(value: true);
			GameManager.instance.SetCursorLock(false);
			GameManager.instance.ReconcileAudioListeners();
		}

		public void OnPlayerRespawn()
		{
			GameManager.instance.SpawnPlayer(GameManager.instance.CurrentTeam.ToString(), null);
		}

		/// <summary>
		/// At the last index the match ends with the local player named as winner, and the index
		/// stays where it is. For example, with three weapons the index moves 0→1→2, and the third
		/// kill event ends the game. Otherwise the weapon is swapped after 0.1 s.
		/// </summary>
		public void OnPlayerKilled()
		{
			if (WeaponIndex == GungameWeaponOrder.Length - 1)
			{
				GameManager.instance.GameManagerPhotonView.RPC("EndGame", NetworkTargets.AllBuffered, MultiplayerNetwork.playerName + " won!");
				return;
			}
			WeaponIndex++;
			StartCoroutine(SetPlayerWeapon(GungameWeaponOrder[WeaponIndex], -1, 0.1f, JustSpawned: false));
		}

		/// <summary>
		/// The weapon is taken from the current index, so a respawn keeps the step already reached.
		/// The cursor is only locked when the game is not paused.
		/// </summary>
		public void OnPlayerSpawn()
		{
			InGameUI.instance.DMSpawnMenu.SetActive(value: false);
			InGameUI.instance.ServerInfoPanel.SetActive(value: false);
			InGameUI.instance.SetTimerScoreHolderVisible(visible: true);
			InGameUI.instance.PlayerHUDPanel.SetActive(value: true);
			PlayerInputManager.instance.FreezePlayerControls = false;
			GameManager.instance.IsAlive = true;
			InGameUI.instance.CanPause = true;
			GameManager.instance.CurrentTeam = MultiplayerNetwork.player.GetTeam();
			if (!InGameUI.instance.Paused)
			{
				GameManager.instance.SetCursorLock(true);
				PlayerInputManager.instance.FreezePlayerControls = false;
			}
			StartCoroutine(SetPlayerWeapon(GungameWeaponOrder[WeaponIndex], -1, 0.1f, JustSpawned: true));
		}

		/// <summary>
		/// A Secondary of -1 means no second weapon. When JustSpawned is false, the weapon at
		/// WeaponIndex - 1 is removed, which relies on OnPlayerKilled having already raised the
		/// index. The index is read after the delay.
		/// </summary>
		private IEnumerator SetPlayerWeapon(int Primary, int Secondary, float Delay, bool JustSpawned)
		{
			// The player object is read from TagObject only after this delay. The new primary is
			// equipped last so it ends up in hand (the spawn loadout's knife holds slot 0).
			yield return new WaitForSeconds(Delay);
			GameObject gameObject = MultiplayerNetwork.player.TagObject as GameObject;
			if (!JustSpawned)
			{
				gameObject.GetComponent<PlayerWeaponManager>().RemoveWeapon(GungameWeaponOrder[WeaponIndex - 1], false);
			}
			gameObject.GetComponent<PlayerWeaponManager>().GiveWeapon(Primary, true);
			if (Secondary != -1)
			{
				gameObject.GetComponent<PlayerWeaponManager>().GiveWeapon(Secondary, true);
			}
			gameObject.GetComponent<PlayerWeaponManager>().EquipWeaponByID(Primary);
		}

		/// <summary>
		/// Resetting WeaponIndex makes the next match start from the first weapon. Only the master
		/// client schedules the map change.
		/// </summary>
		public void GameTypeEndGame()
		{
			GameManager.instance.CanSpawn = false;
			GameManager.instance.IsAlive = false;
			InGameUI.instance.PlayerHUDPanel.SetActive(value: false);
			GameManager.instance.MatchActive = false;
			GameManager.instance.CurrentTeam = MultiplayerTeams.Team.none;
			GameManager.instance.HasTeam = false;
			GameManager.instance.InVehicle = false;
			PlayerInputManager.instance.FreezePlayerControls = true;
			if (MultiplayerNetwork.isMasterClient)
			{
				StartCoroutine(WaitToLoadNextMap());
			}
			InGameUI.instance.EndGamePanel.SetActive(value: true);
			GameManager.instance.AllowLoadout = true;
			WeaponIndex = 0;
		}

		/// <summary>
		/// After EndGameTime seconds, this clears the view's buffered RPCs, including EndGame calls
		/// sent as AllBuffered, so they are not replayed. It then tells every client to load
		/// "TestMap".
		/// </summary>
		private IEnumerator WaitToLoadNextMap()
		{
			yield return new WaitForSeconds(GameManager.instance.EndGameTime);
			MultiplayerNetwork.RemoveRPCs(GameManager.instance.GameManagerPhotonView);
			GameManager.instance.GameManagerPhotonView.RPC("LoadNextMap", NetworkTargets.All, "TestMap");
		}

		/// <summary>
		/// GameTimeLimit is in minutes and the timestamps are in milliseconds. For example, a limit
		/// of 10 with 125000 ms elapsed gives 600 - 125 = 475 s left. A limit of 0 skips this step.
		/// Once the time runs out, MatchActive becomes false, which stops Update from calling this
		/// again, so the master sends EndGame only once.
		/// </summary>
		private void HandleIngameTimer()
		{
			if (GameManager.instance.MatchActive && GameManager.instance.GameTimeLimit != 0f)
			{
				GameManager.instance.GameTimeLeft = GameManager.instance.GameTimeLimit * 60f - (float)(MultiplayerNetwork.ServerTimestamp - GameManager.instance.StartTime) / 1000f;
			}
			if (GameManager.instance.GameTimeLeft < 0f)
			{
				GameManager.instance.MatchActive = false;
				GameManager.instance.GameTimeLeft = 0f;
				if (MultiplayerNetwork.isMasterClient)
				{
					GameManager.instance.GameManagerPhotonView.RPC("EndGame", NetworkTargets.AllBuffered, "Time limit Reached!");
				}
			}
		}

		/// <summary>
		/// Splits the seconds into minutes and seconds, so 475 s becomes 7 and 55 and is shown as
		/// "7:55". A limit of 0 shows "Unlimited" instead.
		/// </summary>
		private void DisplayIngameTimer()
		{
			if (GameManager.instance.GameTimeLimit != 0f)
			{
				if (GameManager.instance.MatchActive)
				{
					int num = Mathf.FloorToInt(GameManager.instance.GameTimeLeft / 60f);
					int num2 = Mathf.FloorToInt(GameManager.instance.GameTimeLeft - (float)(num * 60));
					InGameUI.instance.IngameTimerText.text = string.Format("{0:0}:{1:00}", num, num2);
				}
			}
			else
			{
				InGameUI.instance.IngameTimerText.fontSize = 50;
				InGameUI.instance.IngameTimerText.text = "Unlimited";
			}
		}

		/// <summary>
		/// Acts only when the state changes: it builds the board once when the key is pressed and
		/// tears it down once when it is released, so the entries are rebuilt on every show.
		/// </summary>
		private void ToggleScoreboard()
		{
			if (PlayerInputManager.instance.Scoreboard)
			{
				if (!InGameUI.instance.ShowScoreBoard)
				{
					ShowScoreBoard();
					InGameUI.instance.ShowScoreBoard = true;
				}
			}
			else if (InGameUI.instance.ShowScoreBoard)
			{
				HideScoreBoard();
				InGameUI.instance.ShowScoreBoard = false;
			}
		}

		/// <summary>
		/// Only players in Team.none are listed, and each one gets a new entry under the anchor.
		/// </summary>
		private void ShowScoreBoard()
		{
			InGameUI.instance.DeathMatchScoreBoardPanel.SetActive(value: true);
			InGameUI.instance.GameTypeNameText.text = GameLocalization.Translate(GameManager.instance.CurrentGameType.GameTypeFullName);
			if (MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.none].Count != 0)
			{
				MultiplayerPlayer[] array = MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.none].ToArray();
				foreach (MultiplayerPlayer multiplayerPlayer in array)
				{
					ScoreBoardEntry component = Object.Instantiate(InGameUI.instance.DeathMatchScoreBoardEntry, InGameUI.instance.DeatMatchScoreBoardEntryAnchor).GetComponent<ScoreBoardEntry>();
					component.PlayerNameText.text = multiplayerPlayer.NickName;
					component.PlayerScoreText.text = multiplayerPlayer.GetScore().ToString();
					component.PlayerKillsText.text = multiplayerPlayer.GetKills().ToString();
					component.PlayerDeathsText.text = multiplayerPlayer.GetDeaths().ToString();
				}
			}
		}

		/// <summary>
		/// Entries are not kept in a list. They are found by tag, and every active object with the
		/// "ScoreBoardEntry" tag is destroyed.
		/// </summary>
		private void HideScoreBoard()
		{
			GameObject[] array = GameObject.FindGameObjectsWithTag("ScoreBoardEntry");
			foreach (GameObject obj in array)
			{
				Object.Destroy(obj);
			}
			InGameUI.instance.DeathMatchScoreBoardPanel.SetActive(value: false);
		}
	}
}
