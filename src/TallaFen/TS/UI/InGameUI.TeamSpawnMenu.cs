/*
 * Runs the team spawn menu inside the in-game UI. It handles joining the blue team, spawning
 * without a team, switching teams mid-match, reopening the menu for a new round, auto-assigning to
 * the smaller team, and rebuilding the per-team player cards. JoinBlueTeam fades the menu out, and
 * only when the fade finishes does it send the selection, spawn or enter spectator mode, and
 * refresh the preview cards. ChangeTeam removes the local player, resets the GameManager team
 * flags and reopens the menu through InitializeTDMSpawnMenu. That method resets the pick state,
 * rebuilds the cards and restarts the auto-assign coroutine that StopAutoAssign cancels. The
 * static room helpers classify matchmaking rooms from Photon room custom properties.
 */
using ExitGames.Client.Photon;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Controls;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>
        /// Button handler for the blue team. The real work is deferred into the FadeOutSpawnMenu
        /// callback, so the team is sent and the player spawned about 0.5 s after the click.
        /// </summary>
        public void JoinBlueTeam()
        {
            // Built only for the CanSpawn=false warning at the end, with "?" standing in when
            // there is no manager or game type.
            string gmLabel = (GameManager.instance != null && GameManager.instance.CurrentGameType != null)
                ? GameManager.instance.CurrentGameType.GameTypeLoadName
                : "?";

            // TryBeginSpawnTeamSelection must succeed before anything else runs. If it refuses,
            // the click has no effect, and the fade callback that would call
            // ResetSpawnTeamPickState is never started.
            if (!TryBeginSpawnTeamSelection())
            {
                Debug.LogWarning(
                    "[🎮 SPAWN MENU] JoinBlueTeam ignored (already picking / locked / CanSpawn=false)");
                return;
            }

            // Checked after the pick has begun. When CanSpawn is false, only the warning in the
            // else branch is logged.
            if (GameManager.instance.CanSpawn)
            {
                if (PlayerModelImageCT != null)
                {
                    PlayerModelImageCT.gameObject.SetActive(true);
                    // The 1.2x scale-up over 0.3 s runs alongside the 0.5 s fade. It is cosmetic,
                    // and a missing image only logs a warning.
                    StartCoroutine(ScaleCardAnimation(PlayerModelImageCT.transform, 1.2f, 0.3f));
                }
                else
                {
                    Debug.LogWarning("[🎮 SPAWN MENU] ⚠️ PlayerModelImageCT is NULL!");
                }

                // The callback runs once alpha reaches 0. If TDMSpawnMenu is null,
                // FadeOutSpawnMenu exits before invoking it, so none of this block runs and no
                // team is sent.
                StartCoroutine(FadeOutSpawnMenu(delegate
                {
                    // The selection is sent before either branch below, so the team is announced
                    // even when the actual spawn is deferred to spectator mode.
                    instance.SendTeamSelection("blue");
                    // A deferred mid-round spawn leaves the player without a body. A player who is
                    // already spectating gets the team change passed to the controller; anyone
                    // else is put into the mid-round join spectator mode.
                    if (BombManager.ShouldDeferMidRoundSpawn())
                    {
                        BombModeUIController bmChangeTeamUi = BombModeUIController.Resolve();
                        if (bmChangeTeamUi != null && bmChangeTeamUi.IsSpectatorActive)
                        {
                            bmChangeTeamUi.OnLocalTeamChangedWhileSpectating();
                        }
                        else
                        {
                            BombManager.EnterMidRoundJoinSpectator();
                        }
                    }
                    else
                    {
                        // On a normal spawn, any active spectator view is ended first so the
                        // camera does not stay detached from the new player.
                        BombModeUIController.Resolve()?.EndSpectatorMode();
                        GameManager.instance.SpawnPlayer("blue");
                    }

                    // Обновляем карточки сразу после выбора команды
                    MultiplayerPlayer localMp = MultiplayerNetwork.player;
                    // The preview cards are fixed by hand for the local player only. Red cards are
                    // cleared, the local card is removed by ID and then recreated under blue. The
                    // delayed refresh after 0.5 s rebuilds the list once the network state has
                    // caught up.
                    if (localMp != null)
                    {
                        // Сначала очищаем старые карточки, чтобы не оставалась карточка на красной стороне
                        ClearTeamPreviewCards(MultiplayerTeams.Team.red);
                        RemovePlayerPreviewCard(localMp.ID);
                        CreatePlayerPreviewCard(localMp, MultiplayerTeams.Team.blue);
                        // Принудительное обновление с задержкой, чтобы удалить карточку из красного контейнера
                        StartCoroutine(RefreshPreviewCardsDelayed(0.5f));
                    }

                    // The cursor is hidden and locked only in PC input mode, matching gameplay.
                    // Other modes keep the cursor state as it is.
                    if (PlayerInputManager.instance != null && PlayerInputManager.instance.IsUsingPCMode())
                    {
                        Cursor.visible = false;
                        Cursor.lockState = CursorLockMode.Locked;
                    }
                }));

                // Score texts and StopAutoAssign run right away at click time, not after the fade.
                foreach (GameObject score in instance.TeamScoreTexts)
                {
                    score.SetActive(true);
                }

                // Cancels the pending auto-assign coroutine so it cannot place the player on
                // another team after this manual pick.
                StopAutoAssign();
            }
            else
            {
                Debug.LogWarning(
                    "[bombspawn] JoinBlueTeam IGNORED: CanSpawn=false (в BM/BMNO должен быть true после InitGameType). gm=" +
                    gmLabel);
            }
        }

        /// <summary>
        /// Scales a card uniformly from its current scale to targetScale over duration seconds,
        /// advancing once per frame. Example: with duration 0.3 and a frame of 0.1 s, t goes 0.33,
        /// 0.67, 1.0. Vector3.Lerp clamps t, so a long last frame cannot overshoot. With a duration
        /// of 0 the loop is skipped and the final snap applies at once.
        /// </summary>
        private IEnumerator ScaleCardAnimation(Transform card, float targetScale, float duration)
        {
            if (card == null) yield break;

            // The start scale is read when the coroutine starts, so a second call during an
            // animation continues from wherever the first one left off.
            Vector3 startScale = card.localScale;
            Vector3 endScale = new Vector3(targetScale, targetScale, targetScale);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                card.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                yield return null;
            }

            // Snaps to the exact target, because the accumulated deltaTime rarely lands on
            // duration exactly.
            card.localScale = endScale;
        }

        /// <summary>
        /// Fades TDMSpawnMenu from alpha 1 to 0 over 0.5 s and disables its input. It then invokes
        /// onComplete, clears the pick state, waits another 0.5 s and deactivates the menu, about 1
        /// s in total.
        /// </summary>
        private IEnumerator FadeOutSpawnMenu(Action onComplete = null)
        {
            if (TDMSpawnMenu == null)
            {
                Debug.LogError("[🎮 SPAWN MENU] ❌ TDMSpawnMenu is NULL!");
                yield break;
            }

            // A CanvasGroup is added on first use so the alpha and input flags can be driven.
            // ChangeTeam and InitializeTDMSpawnMenu restore these flags when the menu reopens.
            CanvasGroup canvasGroup = TDMSpawnMenu.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = TDMSpawnMenu.AddComponent<CanvasGroup>();
            }

            float duration = 0.5f;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // The fade always starts from 1 regardless of the current alpha, and Mathf.Lerp
                // clamps t past 1 to an alpha of 0.
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / duration);
                yield return null;
            }

            canvasGroup.alpha = 0f;
            // Input is shut off before the callback runs, so a second click on the fading menu
            // cannot reach the buttons.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            onComplete?.Invoke();
            // The pick state is reset only after onComplete, so the selection stays locked while
            // the team is being sent and spawned.
            ResetSpawnTeamPickState();
            yield return new WaitForSeconds(0.5f);
            TDMSpawnMenu.SetActive(false);
        }

        /// <summary>
        /// Spawns with team "none", for modes without team choice. It does nothing while CanSpawn
        /// is false.
        /// </summary>
        public void SpawnButton()
        {
            if (GameManager.instance.CanSpawn)
            {
                GameManager.instance.SpawnPlayer("none");
            }
        }

        /// <summary>
        /// Switches the local player's team mid-match. It is only allowed in TDM and the bomb modes
        /// (BM, BMNO, BombMode), outside MVP display and outside competitive matchmaking. It tears
        /// down the live player, resets money and team flags, then reopens the spawn menu so the
        /// player can pick again through JoinBlueTeam or the other team buttons.
        /// </summary>
        public void ChangeTeam()
        {
            Debug.Log("════════════════════════════════════════════════════════");
            Debug.Log("[ChangeTeam] >>> СМЕНА КОМАНДЫ НАЧАТА");
            Debug.Log("════════════════════════════════════════════════════════");

            if (GameManager.instance == null)
            {
                Debug.LogError("[ChangeTeam] ❌ GameManager.instance is NULL!");
                return;
            }

            // No team change while the MVP display is blocking respawn.
            if (BombManager.Instance != null && BombManager.Instance.IsMvpBlockingRespawn)
            {
                Debug.LogWarning("[ChangeTeam] Смена команды заблокирована во время MVP");
                return;
            }

            if (GameManager.instance.CurrentGameType == null)
            {
                Debug.LogError("[ChangeTeam] ❌ CurrentGameType is NULL!");
                return;
            }

            Debug.Log("[ChangeTeam] GameType: " + GameManager.instance.CurrentGameType.GameTypeLoadName);

            string gameMode = GameManager.instance.CurrentGameType.GameTypeLoadName;
            if (gameMode != "TDM" && gameMode != "BMNO" && gameMode != "BM" && gameMode != "BombMode")
            {
                Debug.LogWarning("[ChangeTeam] Смена команды недоступна в режиме " + gameMode);
                return;
            }

            // Ranked matchmaking rooms forbid team changes. A room counts as ranked when
            // IsCompetitiveMatchmakingRoom is true, meaning a matchmaking room that is not casual.
            if (IsCompetitiveMatchmakingRoom())
            {
                Debug.LogWarning("[ChangeTeam] ❌ Смена команды запрещена в рейтинговом ММ!");
                return;
            }

            // A dead player in a bomb mode may switch only while the spectator view is active and
            // a team is still assigned.
            bool isBombGameModeChange = gameMode == "BM" || gameMode == "BMNO" || gameMode == "BombMode";
            BombModeUIController bmChangeTeamSpectator = BombModeUIController.Resolve();
            bool deadSpectatorChangeTeam = isBombGameModeChange
                && bmChangeTeamSpectator != null
                && bmChangeTeamSpectator.IsSpectatorActive
                && GameManager.instance.HasTeam;

            // TDM: после гибели смена команды доступна, пока матч не завершён
            bool tdmPostDeathCanSwitchTeam = gameMode == "TDM"
                && !GameManager.instance.IsAlive
                && GameManager.instance.HasTeam
                && !GameManager.instance.MatchEnded;

            Debug.Log(
                $"[ChangeTeam] IsAlive: {GameManager.instance.IsAlive}, HasTeam: {GameManager.instance.HasTeam}, deadSpectator: {deadSpectatorChangeTeam}");

            // A team is required in every case. For a player who is alive, or who qualifies under
            // either dead-player rule above, HasTeam is the only remaining gate.
            if (!GameManager.instance.HasTeam)
            {
                Debug.LogWarning("[ChangeTeam] Нужна команда!");
                return;
            }

            // Example: a dead TDM player after MatchEnded is set fails both exemptions and is
            // rejected here.
            if (!GameManager.instance.IsAlive && !deadSpectatorChangeTeam && !tdmPostDeathCanSwitchTeam)
            {
                Debug.LogWarning("[ChangeTeam] Игрок должен быть живым или иметь право сменить команду после смерти!");
                return;
            }

            // Taken before the flags are cleared below, because later steps depend on whether a
            // body existed.
            bool wasAlive = GameManager.instance.IsAlive;
            NetworkView foundPlayer = null;

            if (wasAlive)
            {
                Debug.Log("[ChangeTeam] 🔍 Ищу объект игрока...");
                // The local body is the first NetworkView with a positive viewID, a
                // PlayerMovementController and isMine set. Scene-wide search is used because no
                // reference to it is held here.
                NetworkView[] allViews = UnityEngine.Object.FindObjectsByType<NetworkView>(FindObjectsSortMode.None);
                Debug.Log($"[ChangeTeam] 📊 Всего NetworkView: {allViews.Length}");

                foreach (NetworkView view in allViews)
                {
                    PlayerMovementController playerMovement = view.GetComponent<PlayerMovementController>();
                    Debug.Log(
                        $"[ChangeTeam] 🔎 Проверяю NetworkView {view.name} (viewID={view.viewID}, isMine={view.isMine}, hasPlayerController={playerMovement != null})");
                    if (view.viewID > 0 && playerMovement != null && view.isMine)
                    {
                        Debug.Log($"[ChangeTeam] ✅ НАЙДЕН ИГРОК: {view.name}");
                        foundPlayer = view;
                        break;
                    }
                }

                if (foundPlayer != null && foundPlayer.gameObject != null)
                {
                    PlayerMovementController foundMovementChangeTeam = foundPlayer.GetComponent<PlayerMovementController>();
                    PlayerWeaponManager weaponManChangeTeam = foundPlayer.GetComponent<PlayerWeaponManager>();
                    // In bomb modes the inventory must be handed to WeaponDropManager before the
                    // body is destroyed. If that fails, the method returns while nothing has been
                    // changed yet, so the player stays on the old team intact.
                    if (wasAlive && GameManager.instance.IsBombGameModeActive())
                    {
                        GameManager.instance.EnsureWeaponDropManagerPublic();
                        if (WeaponDropManager.Instance == null
                            || !WeaponDropManager.Instance.DropInventoryForTeamChange(weaponManChangeTeam, foundMovementChangeTeam))
                        {
                            Debug.LogWarning("[ChangeTeam] Не удалось передать бомбовый дроп серверу; смена команды отменена.");
                            return;
                        }
                    }

                    Debug.Log($"[ChangeTeam] 💣 Удаляю игрока: {foundPlayer.name}");
                    Debug.LogError($"[HELP!] InGameUI.ChangeTeam: Destroying player object '{foundPlayer.gameObject.name}' view={foundPlayer.viewID} ownerId={foundPlayer.ownerId} Stack: {System.Environment.StackTrace}");
                    // The object is destroyed through the network layer so other clients remove it
                    // too. TagObject is cleared so nothing keeps pointing at the destroyed body.
                    MultiplayerNetwork.Destroy(foundPlayer.gameObject);
                    if (MultiplayerNetwork.player != null)
                    {
                        MultiplayerNetwork.player.TagObject = null;
                    }

                    Debug.Log("[ChangeTeam] ✓ Локальный игрок удалён");
                }
                else
                {
                    // A missing body is logged but not fatal. The flags below are still reset so
                    // the menu can open.
                    Debug.LogError("[ChangeTeam] ❌ Не удалось найти объект игрока!");
                    Debug.Log("[ChangeTeam] ⚠️ Продолжаю несмотря на ошибку...");
                }
            }

            if (deadSpectatorChangeTeam)
            {
                // Spectating players need the controller prepared before they pick a new team.
                BombModeUIController.Resolve()?.PrepareTeamChangeWhileSpectating();
            }

            // Новый лоадаут после смены команды
            BombManager.Instance?.ClearMatchLoadoutMemory();

            if (GameManager.instance != null)
            {
                // Switching teams starts over economically: money goes back to StartMoney, along
                // with the cleared loadout memory.
                GameManager.instance.PlayerMoney = GameManager.instance.StartMoney;
            }

            Debug.Log("[ChangeTeam] ✓ Все проверки пройдены");
            Debug.Log("[ChangeTeam] 🔄 Сбрасываю флаги игрока");

            // A live player loses IsAlive, the team and the weapon manager singleton. A dead
            // player already has IsAlive false, so only the team is cleared.
            if (wasAlive)
            {
                GameManager.instance.IsAlive = false;
                GameManager.instance.HasTeam = false;
                GameManager.instance.CurrentTeam = MultiplayerTeams.Team.none;
                PlayerWeaponManager.instance = null;
            }
            else if (deadSpectatorChangeTeam || tdmPostDeathCanSwitchTeam)
            {
                GameManager.instance.HasTeam = false;
                GameManager.instance.CurrentTeam = MultiplayerTeams.Team.none;
            }

            // Set so that the team buttons, which check CanSpawn, accept the next pick.
            GameManager.instance.CanSpawn = true;

            Debug.Log("[ChangeTeam] 🔘 Скрываю HUD панели");
            if (PlayerHUDPanel != null)
            {
                PlayerHUDPanel.SetActive(false);
                Debug.Log("[ChangeTeam] ✓ PlayerHUDPanel скрыт");
            }

            if (TimerScoreHolder != null)
            {
                SetTimerScoreHolderVisible(false);
                Debug.Log("[ChangeTeam] ✓ TimerScoreHolder скрыт");
            }

            Debug.Log("[ChangeTeam] 📂 Открываю спавн меню");
            // The mode is read again here. With the earlier whitelist, the else branch below only
            // logs.
            string gameModeCheck = GameManager.instance.CurrentGameType.GameTypeLoadName;

            if (gameModeCheck == "TDM" || gameModeCheck == "BMNO" || gameModeCheck == "BM" || gameModeCheck == "BombMode")
            {
                Debug.Log($"[ChangeTeam] ✓ Режим {gameModeCheck} подтвержден, инициализирую UI");

                if (TDMSpawnMenu == null)
                {
                    Debug.LogError("[ChangeTeam] ❌ TDMSpawnMenu is NULL!");
                    return;
                }

                // FadeOutSpawnMenu left the group at alpha 0 with input off, so it must be
                // restored before the menu is shown again.
                CanvasGroup canvasGroup = TDMSpawnMenu.GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = TDMSpawnMenu.AddComponent<CanvasGroup>();
                }

                canvasGroup.alpha = 1f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;

                Debug.Log(
                    "[ChangeTeam] ✓ CanvasGroup инициализирована: alpha=1, interactable=true, blocksRaycasts=true");
                if (GameManager.instance.SceneCamera != null)
                {
                    GameManager.instance.SceneCamera.SetActive(true);
                    Debug.Log("[ChangeTeam] ✓ SceneCamera активирован");
                }

                // Closes every piece of the pause UI directly without going through normal resume,
                // so the gameplay HUD is not restored over the spawn menu.
                if (Paused)
                {
                    Debug.Log("[ChangeTeam] ⏸ Игра на паузе, снимаю паузу без восстановления HUD");
                    Menu.Instance?.ClosePauseOverlayFromGameplay();
                    SetPauseSidebarVisible(false);
                    Paused = false;
                    HidePauseBannerAd();
                    HidePauseMenuAnimated();
                    SetPauseBlurEnabled(false);
                    if (ServerInfoPanel != null)
                    {
                        ServerInfoPanel.SetActive(false);
                    }
                }

                // The HUD is switched to its death layout while the player has no body.
                SetPlayerHudDeathMode(true);

                if (TimerScoreHolder != null)
                {
                    SetTimerScoreHolderVisible(false);
                }

                // Chat input is turned off so WASD does not type into the chat.
                EnableChatInputfield(false); // Отключить ввод чата для возможности использовать WASD
                TDMSpawnMenu.SetActive(true);
                Debug.Log("[ChangeTeam] ✓ TDMSpawnMenu активирован");
                if (ServerInfoPanel != null)
                {
                    ServerInfoPanel.SetActive(false);
                    Debug.Log("[ChangeTeam] ✓ ServerInfoPanel скрыт");
                }

                // The cursor is freed so the team cards can be clicked.
                GameManager.instance.SetCursorLock(false);
                Debug.Log("[ChangeTeam] ✓ Курсор разблокирован");

                Debug.Log("[ChangeTeam] 🎴 Инициализирую карточки спавн меню");
                // Resets the pick state, rebuilds the cards and may restart auto-assign.
                InitializeTDMSpawnMenu();
                Debug.Log("[ChangeTeam] ✅ СПАВН МЕНЮ ОТКРЫТО");

                // The OnTeamChanged event is raised only in bomb modes, and only while
                // BombModeGameLogic exists.
                if ((gameModeCheck == "BMNO" || gameModeCheck == "BM" || gameModeCheck == "BombMode")
                    && BombModeGameLogic.instance != null)
                {
                    EventManager.TriggerEvent("OnTeamChanged");
                }
            }
            else
            {
                Debug.LogError($"[ChangeTeam] ❌ GameType не поддерживает смену команды: {gameModeCheck}");
            }

            Debug.Log("════════════════════════════════════════════════════════");
            Debug.Log("[ChangeTeam] >>> СМЕНА КОМАНДЫ ЗАВЕРШЕНА");
            Debug.Log("════════════════════════════════════════════════════════");
        }

        /// <summary>
        /// Tints the health display for a team. Red uses redTeamColor, while any other value,
        /// including none, uses blueTeamColor.
        /// </summary>
        public void SetTeamHealthColors(MultiplayerTeams.Team team)
        {
            Color teamHealthTintColor = team == MultiplayerTeams.Team.red ? redTeamColor : blueTeamColor;
            var hud = ResolvePlayerHUDPanel();
            hud?.SetTeamHealthColor(teamHealthTintColor);

            // The weapon wheel is redrawn only while it is visible and the inventory has at least
            // one item, so it picks up the new tint.
            if (ChangeWeaponRoll != null && ChangeWeaponRoll.activeSelf &&
                PlayerWeaponManager.instance != null &&
                PlayerWeaponManager.instance.PlayerInventory != null &&
                PlayerWeaponManager.instance.PlayerInventory.Count > 0)
            {
                UpdateWeaponWheelDisplay();
            }
        }

        /// <summary>
        /// A room counts as matchmaking only when its match_id property starts with "match_".
        /// Example: "match_42" is true, while "custom_42" or a missing key is false.
        /// </summary>
        public static bool IsMatchmakingRoom()
        {
            if (MultiplayerNetwork.room == null)
                return false;

            if (!MultiplayerNetwork.room.CustomProperties.ContainsKey("match_id"))
                return false;

            string matchId = MultiplayerNetwork.room.CustomProperties["match_id"].ToString();
            return matchId.StartsWith("match_", StringComparison.Ordinal);
        }

        // mm_competitive / mm_casual на комнате матчмейкинга
        public static bool IsCasualMatchmakingRoom()
        {
            // Casual is the default for matchmaking rooms. Any room that fails IsMatchmakingRoom
            // returns false here.
            if (!IsMatchmakingRoom() || MultiplayerNetwork.room?.CustomProperties == null)
                return false;

            ExitGames.Client.Photon.Hashtable props = MultiplayerNetwork.room.CustomProperties;
            // A competitive flag of true, "True", "true" or "1" marks the room as ranked. Other
            // strings such as "TRUE" or "0" fall through to the casual check.
            if (props.ContainsKey("mm_competitive"))
            {
                object ranked = props["mm_competitive"];
                if (ranked is bool b && b)
                    return false;
                string rankedStr = ranked?.ToString();
                if (rankedStr == "True" || rankedStr == "true" || rankedStr == "1")
                    return false;
            }

            // When present, mm_casual decides the result, read as a bool or as one of the same
            // three strings. Example: "0" gives false, which makes the room competitive.
            if (props.ContainsKey("mm_casual"))
            {
                object casual = props["mm_casual"];
                if (casual is bool b)
                    return b;
                string casualStr = casual?.ToString();
                return casualStr == "True" || casualStr == "true" || casualStr == "1";
            }

            // Neither flag set means casual, so IsCompetitiveMatchmakingRoom is false for such
            // rooms.
            return true;
        }

        /// <summary>
        /// True only for a matchmaking room that IsCasualMatchmakingRoom rejects.
        /// </summary>
        public static bool IsCompetitiveMatchmakingRoom()
        {
            return IsMatchmakingRoom() && !IsCasualMatchmakingRoom();
        }

        /// <summary>
        /// Places the local player on a team without a click and spawns them at once. Each branch
        /// sends the selection before spawning, and Team.ToString gives the enum name used as the
        /// team string.
        /// </summary>
        public void AutoAssign()
        {
            if (!MultiplayerNetwork.inRoom)
            {
                Debug.LogWarning("Cannot auto-assign - not in room yet");
                return;
            }

            // Both teams populated: join the smaller one. Equal counts, say red 2 and blue 2,
            // join red. Red 3, blue 2 joins blue.
            if (MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.red].Count != 0 &&
                MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.blue].Count != 0)
            {
                // The else-if condition always holds when this one fails, so ties go to red.
                if (MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.red].Count >
                    MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.blue].Count)
                {
                    instance.SendTeamSelection(MultiplayerTeams.Team.blue.ToString());
                    GameManager.instance.SpawnPlayer(MultiplayerTeams.Team.blue.ToString());
                }
                else if (MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.blue].Count >=
                    MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.red].Count)
                {
                    instance.SendTeamSelection(MultiplayerTeams.Team.red.ToString());
                    GameManager.instance.SpawnPlayer(MultiplayerTeams.Team.red.ToString());
                }

                return;
            }

            // With both teams empty, this branch picks red first.
            if (MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.red].Count == 0)
            {
                instance.SendTeamSelection(MultiplayerTeams.Team.red.ToString());
                GameManager.instance.SpawnPlayer(MultiplayerTeams.Team.red.ToString());
                return;
            }

            if (MultiplayerTeams.PlayersPerTeam[MultiplayerTeams.Team.blue].Count == 0)
            {
                instance.SendTeamSelection(MultiplayerTeams.Team.blue.ToString());
                GameManager.instance.SpawnPlayer(MultiplayerTeams.Team.blue.ToString());
            }
        }

        /// <summary>
        /// Clears autoAssignStarted along with the coroutine so a later InitializeTDMSpawnMenu can
        /// start auto-assign fresh.
        /// </summary>
        public void StopAutoAssign()
        {
            if (autoAssignCoroutine != null)
            {
                StopCoroutine(autoAssignCoroutine);
                autoAssignCoroutine = null;
            }

            autoAssignStarted = false;
        }

        /// <summary>
        /// Reopens the team selection menu for a new round.
        /// </summary>
        public void OpenTeamSelectionForNewRound()
        {
            // Auto-assign is cancelled before any guard, so even a skipped reopen stops a pending
            // assignment.
            StopAutoAssign();

            if (GameManager.instance != null && GameManager.instance.IsMapLoadingScreenActive())
                return;

            if (GameManager.IsMatchEndUiBlockingSpawn())
            {
                Debug.Log("[InGameUI] OpenTeamSelectionForNewRound пропущен — матч завершён");
                return;
            }

            // This check is skipped when there is no GameManager, and the menu opens in that case.
            if (GameManager.instance != null && !GameManager.ShouldShowTeamSpawnMenu())
            {
                Debug.Log("[InGameUI] OpenTeamSelectionForNewRound пропущен — игрок уже в команде");
                return;
            }

            if (GameManager.instance != null)
            {
                // The old team is cleared first, so this round's pick starts from no team.
                GameManager.instance.ClearLocalPlayerTeamForNewRound();
            }

            if (TDMSpawnMenu != null)
            {
                TDMSpawnMenu.SetActive(true);
            }

            if (DMSpawnMenu != null)
            {
                DMSpawnMenu.SetActive(false);
            }

            // The event is raised even when TDMSpawnMenu is null. Auto-assign is not restarted
            // here, only by InitializeTDMSpawnMenu.
            EventManager.TriggerEvent("ShowSpawnMenu");
            // Do not auto-assign here.
            Debug.Log("[InGameUI] OpenTeamSelectionForNewRound — меню выбора команды");
        }

        /// <summary>
        /// Prepares the team menu each time it opens. It restores input on the canvas group,
        /// records the open time, resets the pick state and countdown sliders, rebuilds preview and
        /// spawn cards, then restarts auto-assign if the player still needs a team.
        /// </summary>
        public void InitializeTDMSpawnMenu()
        {
            if (TDMSpawnMenu != null)
            {
                CanvasGroup canvasGroup = TDMSpawnMenu.GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = TDMSpawnMenu.AddComponent<CanvasGroup>();
                }

                canvasGroup.alpha = 1f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }

            spawnMenuOpenTime = Time.time;
            autoAssignStarted = false;

            ResetSpawnTeamPickState();
            HideTeamPickCountdownSliders();
            RefreshAllPlayerPreviewCards();

            if (ContainerRedTeamSpawn != null)
            {
                // Children are destroyed from last to index 1, keeping child 0, which serves as
                // the card template. Destroy is deferred to the end of the frame, so childCount
                // does not shrink during the loop.
                for (int i = ContainerRedTeamSpawn.childCount - 1; i > 0; i--)
                {
                    UnityEngine.Object.Destroy(ContainerRedTeamSpawn.GetChild(i).gameObject);
                }
            }

            if (ContainerBlueTeamSpawn != null)
            {
                for (int i = ContainerBlueTeamSpawn.childCount - 1; i > 0; i--)
                {
                    UnityEngine.Object.Destroy(ContainerBlueTeamSpawn.GetChild(i).gameObject);
                }
            }

            UpdatePlayerSpawnCards();

            // Any running auto-assign is stopped so at most one runs at a time. It is restarted
            // only if ShouldShowTeamSpawnMenu still holds.
            if (autoAssignCoroutine != null)
            {
                StopCoroutine(autoAssignCoroutine);
            }

            if (GameManager.instance != null && GameManager.ShouldShowTeamSpawnMenu())
            {
                autoAssignCoroutine = StartCoroutine(HandleAutoAssignLogic());
            }
        }

        /// <summary>
        /// Rebuilds the spawn cards from scratch. Cards at index 1 and above are cleared, the
        /// template for each team is resolved and cached once, and then CreateTeamCards fills both
        /// containers.
        /// </summary>
        private void UpdatePlayerSpawnCards()
        {
            if (ContainerRedTeamSpawn != null)
            {
                for (int i = ContainerRedTeamSpawn.childCount - 1; i > 0; i--)
                {
                    UnityEngine.Object.Destroy(ContainerRedTeamSpawn.GetChild(i).gameObject);
                }
            }

            if (ContainerBlueTeamSpawn != null)
            {
                for (int i = ContainerBlueTeamSpawn.childCount - 1; i > 0; i--)
                {
                    UnityEngine.Object.Destroy(ContainerBlueTeamSpawn.GetChild(i).gameObject);
                }
            }

            // The template is cached on the first call. It comes from child 0 of the container,
            // which the loops above never destroy, or otherwise from the parent of the public
            // template's nick text.
            if (redTeamTemplateOriginal == null)
            {
                if (ContainerRedTeamSpawn != null && ContainerRedTeamSpawn.childCount > 0)
                {
                    redTeamTemplateOriginal = ContainerRedTeamSpawn.GetChild(0).gameObject;
                    Debug.Log($"✓ Got RedTeamTemplate from container: {redTeamTemplateOriginal.name}");
                }
                else if (RedTeamPlayerTemplate != null)
                {
                    redTeamTemplateOriginal = RedTeamPlayerTemplate.playerNickText.gameObject.transform.parent.gameObject;
                    Debug.Log($"✓ Using RedTeamPlayerTemplate public variable: {redTeamTemplateOriginal.name}");
                }
            }

            if (blueTeamTemplateOriginal == null)
            {
                if (ContainerBlueTeamSpawn != null && ContainerBlueTeamSpawn.childCount > 0)
                {
                    blueTeamTemplateOriginal = ContainerBlueTeamSpawn.GetChild(0).gameObject;
                    Debug.Log($"✓ Got BlueTeamTemplate from container: {blueTeamTemplateOriginal.name}");
                }
                else if (BlueTeamPlayerTemplate != null)
                {
                    blueTeamTemplateOriginal = BlueTeamPlayerTemplate.playerNickText.gameObject.transform.parent
                        .gameObject;
                    Debug.Log($"✓ Using BlueTeamPlayerTemplate public variable: {blueTeamTemplateOriginal.name}");
                }
            }

            CreateTeamCards(MultiplayerTeams.Team.red, ContainerRedTeamSpawn, redTeamTemplateOriginal);
            CreateTeamCards(MultiplayerTeams.Team.blue, ContainerBlueTeamSpawn, blueTeamTemplateOriginal);
        }

        /// Bot players: negative ID or userId, bot userId prefix, or BOT_ nickname.
        private static bool IsServerBotSpawnCardPlayer(MultiplayerPlayer player, int userId)
        {
            // The checks run in order, and the first match wins: a negative player ID, a
            // "__srv_bot_" or "__cli_bot_" prefix on the userId property, a negative userId
            // argument, and finally the BOT_ prefix checked ignoring case. A null player returns
            // false.
            if (player == null)
                return false;

            if (player.ID < 0)
                return true;

            string userIdFromProps = (player.CustomProperties != null && player.CustomProperties.ContainsKey("userId"))
                ? player.CustomProperties["userId"]?.ToString()
                : null;
            if (!string.IsNullOrEmpty(userIdFromProps))
            {
                if (userIdFromProps.StartsWith("__srv_bot_", StringComparison.Ordinal)
                    || userIdFromProps.StartsWith("__cli_bot_", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            // Example: a player with ID 3 and no userId property, but with the userId argument set
            // to -7, is still treated as a bot.
            if (userId < 0)
                return true;

            // A null NickName is treated as empty and so does not match.
            return (player.NickName ?? "").StartsWith("BOT_", StringComparison.OrdinalIgnoreCase);
        }

    }
}
