/*
 * Keeps one Unity AudioListener in charge and moves the FMOD StudioListener onto its camera. It
 * also drives the map loading panel, with its input freeze, progress bar, status text and banner
 * placeholder, and resets match, team and room state between rounds and room migrations. After the
 * destroyed-object check, every branch of ReconcileAudioListeners ends by calling
 * ReconcileFmodStudioListener, so FMOD follows whichever Unity listener won.
 * SetLoadingScreenActive(true) starts a realtime freeze coroutine. Either
 * EndLoadingTransitionFreeze or the coroutine's own end lifts that freeze, and only when no map
 * loading screen is reported. Restart paths clear match flags first and call
 * ClearLocalPlayerTeamForNewRound before spawn UI is reopened.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;
using YandexMobileAds.Base;

using Random = UnityEngine.Random;

namespace TallaFen.TS.Gameplay
{
    

    public partial class GameManager : MultiplayerBehaviour
    {
        /// <summary>
        /// Picks the listener in this order: the bomb-mode spectator camera while the local player
        /// is not alive, then the local player object while it is alive, then the detached
        /// first-person rig camera, then an active scene camera. After that come Camera.main, the
        /// local object, the scene camera even if inactive, and finally the first listener found.
        /// The chosen branch disables the other listeners and returns.
        /// </summary>
        public void ReconcileAudioListeners()
        {
            // A destroyed GameManager compares equal to null through Unity's overloaded operator,
            // so a torn-down instance does nothing here.
            if (!this)
                return;

            // This array is collected once. A listener added later in this call is not in it, so
            // each branch enables that new listener directly and uses the array only to switch off
            // the others.
            var listeners = FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
            if (listeners == null || listeners.Length == 0)
            {
                // На первом кадре в лобби/карте может ещё не быть активного AudioListener.
                // Создаём fallback на камеру, чтобы не было ошибки
                // "Cannot find the active AudioListener".
                var fallbackCam = Camera.main;
                // Fallback host order: the main camera, then the scene camera object, then this
                // object.
                var fallbackObj = fallbackCam != null
                    ? fallbackCam.gameObject
                    : (SceneCamera != null ? SceneCamera : gameObject);

                if (fallbackObj != null && fallbackObj.GetComponent<AudioListener>() == null)
                    fallbackObj.AddComponent<AudioListener>();

                ReconcileFmodStudioListener();
                return;
            }

            // The network player's TagObject is taken as the local player's GameObject; any other
            // type yields null.
            var local = MultiplayerNetwork.player != null
                ? MultiplayerNetwork.player.TagObject as GameObject
                : null;

            // Liveness is read from the static instance, not from this object.
            bool localAliveCombat = instance != null && instance.IsAlive;

            BombModeUIController bombSpec = BombModeUIController.Resolve();
            // The spectator camera wins only while the local player is not alive. If Camera.main
            // is missing or disabled, control falls through to the branches below.
            if (bombSpec != null && bombSpec.IsSpectatorActive && !localAliveCombat)
            {
                Camera spectatorCam = Camera.main;
                if (spectatorCam != null && spectatorCam.isActiveAndEnabled)
                {
                    var spectatorListener = spectatorCam.GetComponent<AudioListener>();
                    if (spectatorListener == null)
                        spectatorListener = spectatorCam.gameObject.AddComponent<AudioListener>();
                    spectatorListener.enabled = true;

                    foreach (var listener in listeners)
                        listener.enabled = listener == spectatorListener;

                    ReconcileFmodStudioListener();
                    return;
                }
            }

            if (localAliveCombat && local != null && local.activeInHierarchy)
            {
                // Deactivating the scene camera object also takes any listener on it out of play
                // while the local player is alive.
                if (SceneCamera != null && SceneCamera.activeInHierarchy)
                    SceneCamera.SetActive(false);

                // Inactive children are included. If there are none, a listener is added on the
                // root, and only index 0 stays enabled. For example, with three child listeners
                // the first is enabled and the other two are disabled.
                var localListeners = local.GetComponentsInChildren<AudioListener>(true);
                if (localListeners.Length == 0)
                    localListeners = new[] { local.AddComponent<AudioListener>() };

                for (int i = 0; i < localListeners.Length; i++)
                    localListeners[i].enabled = i == 0;

                // The global sweep disables only listeners outside the local object; local ones
                // keep the state set just above.
                foreach (var listener in listeners)
                {
                    bool isLocal = false;
                    foreach (var localListener in localListeners)
                    {
                        if (listener == localListener)
                        {
                            isLocal = true;
                            break;
                        }
                    }

                    if (!isLocal)
                        listener.enabled = false;
                }

                ReconcileFmodStudioListener();
                return;
            }

            // This is computed before the rig check but used only after it, so an active rig
            // camera beats an active scene camera.
            bool sceneCamActive = SceneCamera != null && SceneCamera.activeInHierarchy;

            if (_detachedLocalFpCameraRig != null)
            {
                var rigCam = _detachedLocalFpCameraRig.GetComponentInChildren<Camera>(true);

                if (rigCam != null && rigCam.isActiveAndEnabled)
                {
                    var l = rigCam.GetComponent<AudioListener>();
                    if (l == null) l = rigCam.gameObject.AddComponent<AudioListener>();
                    l.enabled = true;

                    foreach (var listener in listeners)
                        listener.enabled = listener == l;

                    ReconcileFmodStudioListener();
                    return;
                }
            }

            if (sceneCamActive)
            {
                var sceneCamListener = SceneCamera.GetComponent<AudioListener>();
                if (sceneCamListener == null)
                    sceneCamListener = SceneCamera.AddComponent<AudioListener>();

                foreach (var listener in listeners)
                    listener.enabled = listener == sceneCamListener;

                ReconcileFmodStudioListener();
                return;
            }

            bool localDead = instance != null && !instance.IsAlive;

            Camera candidate = Camera.main;
            if (candidate != null && candidate.isActiveAndEnabled)
            {
                // isLocal is true when there is no local object or when the main camera sits under
                // it. The main camera is therefore used when the player is dead, when there is no
                // local object, or when the camera belongs to something else. A live local player
                // reaches this point only if its object was missing or inactive above.
                bool isLocal = local == null ||
                               candidate.transform.IsChildOf(local != null ? local.transform : candidate.transform);

                if (localDead || local == null || !isLocal)
                {
                    var fpListener = candidate.GetComponent<AudioListener>();
                    if (fpListener == null)
                        fpListener = candidate.gameObject.AddComponent<AudioListener>();

                    fpListener.enabled = true;

                    foreach (var listener in listeners)
                        listener.enabled = listener == fpListener;

                    ReconcileFmodStudioListener();
                    return;
                }
            }

            // This is the same selection as the alive-combat branch, reached when the local object
            // is active but no earlier camera qualified.
            if (local != null && local.activeInHierarchy)
            {
                var localListeners = local.GetComponentsInChildren<AudioListener>(true);
                if (localListeners.Length == 0)
                    localListeners = new[] { local.AddComponent<AudioListener>() };

                for (int i = 0; i < localListeners.Length; i++)
                    localListeners[i].enabled = i == 0;

                foreach (var listener in listeners)
                {
                    bool isLocal = false;
                    foreach (var localListener in localListeners)
                    {
                        if (listener == localListener)
                        {
                            isLocal = true;
                            break;
                        }
                    }

                    if (!isLocal)
                        listener.enabled = false;
                }

                ReconcileFmodStudioListener();
                return;
            }

            // Unlike the earlier scene-camera branch, this one does not require the scene camera
            // object to be active.
            if (SceneCamera != null)
            {
                var cameraListener = SceneCamera.GetComponent<AudioListener>();
                if (cameraListener == null)
                    cameraListener = SceneCamera.AddComponent<AudioListener>();

                foreach (var listener in listeners)
                    listener.enabled = listener == cameraListener;

                ReconcileFmodStudioListener();
                return;
            }

            // Last resort: only the first listener is kept. With FindObjectsSortMode.None the
            // order of the results is not sorted.
            for (int i = 0; i < listeners.Length; i++)
                listeners[i].enabled = i == 0;

            ReconcileFmodStudioListener();
        }

        /// <summary>
        /// FMOD Studio рисует 3D по StudioListener, а Unity проводит приоритет по AudioListener.
        /// Ставит и включает StudioListener на камере активного AudioListener, остальные выключает.
        /// </summary>
        private static void ReconcileFmodStudioListener()
        {
            // Runs its own search so it sees listeners enabled or added by
            // ReconcileAudioListeners. The first enabled listener on an active object wins; if
            // there is none, every StudioListener is left as it was.
            var listeners = FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
            AudioListener active = null;
            for (int i = 0; i < listeners.Length; i++)
            {
                if (listeners[i] != null && listeners[i].enabled && listeners[i].gameObject.activeInHierarchy)
                {
                    active = listeners[i];
                    break;
                }
            }
            if (active == null)
                return;

            // A Camera on the listener's own object is preferred, then the first active, enabled
            // child camera. Without either, the listener's object itself hosts the StudioListener.
            var camera = active.GetComponent<Camera>();
            if (camera == null)
            {
                var childCams = active.GetComponentsInChildren<Camera>(true);
                for (int i = 0; i < childCams.Length; i++)
                {
                    if (childCams[i] != null && childCams[i].isActiveAndEnabled)
                    {
                        camera = childCams[i];
                        break;
                    }
                }
            }

            var host = camera != null ? camera.gameObject : active.gameObject;
            var studioListener = host.GetComponent<FMODUnity.StudioListener>();
            if (studioListener == null)
                studioListener = host.AddComponent<FMODUnity.StudioListener>();
            studioListener.enabled = true;

            // The search also returns the host's StudioListener. The reference comparison skips
            // it, so it stays enabled while all others are turned off.
            var others = FindObjectsByType<FMODUnity.StudioListener>(FindObjectsSortMode.None);
            for (int i = 0; i < others.Length; i++)
            {
                if (others[i] != null && others[i] != studioListener)
                    others[i].enabled = false;
            }
        }

        /// <summary>
        /// A null map falls back to CurrentMap; SetLoadingScreenActive applies the same fallback
        /// again.
        /// </summary>
        public void ToggleLoadScreen(bool Toggle, MapSettings MapToLoad)
        {
            SetLoadingScreenActive(Toggle, MapToLoad ?? CurrentMap);
        }

        public void SetLoadingScreenActive(bool active, MapSettings map = null)
        {
            // LoadingScreenPanel takes precedence over LoadingPanel. With neither assigned the
            // call returns early and neither starts nor ends the input freeze.
            GameObject panel = LoadingScreenPanel != null ? LoadingScreenPanel : LoadingPanel;
            if (panel == null)
                return;

            if (active)
            {
                // StartCoroutine runs the routine up to its first yield at once, so controls are
                // frozen before the panel is shown.
                BeginLoadingTransitionFreeze();

                MapSettings mapToShow = map ?? CurrentMap;
                if (mapToShow == null && map != null)
                    mapToShow = map;

                if (mapToShow != null)
                {
                    ApplyLoadingScreenMapVisuals(mapToShow);
                }
                else
                {
                    // Without any map the panel still opens, with texts applied for a null map.
                    ApplyLoadingPanelTexts(null);
                }

                panel.SetActive(true);
                ResolveLoadingStatusText();
                ShowLoadingBanner();
            }
            else
            {
                // The banner is hidden first, then the panel, and the freeze is ended last.
                // Controls are unfrozen only if IsMapLoadingScreenActive reports false at that
                // point.
                HideLoadingBanner();
                panel.SetActive(false);
                EndLoadingTransitionFreeze();
            }
        }

        private void BeginLoadingTransitionFreeze()
        {
            // StartCoroutine is refused on an inactive GameObject, so in that state no freeze
            // starts and controls stay as they were.
            if (!isActiveAndEnabled)
                return;

            // Starting again replaces any running freeze, so repeated shows time the freeze from
            // the latest call instead of stacking routines.
            if (_loadingTransitionFreezeRoutine != null)
                StopCoroutine(_loadingTransitionFreezeRoutine);

            _loadingTransitionFreezeRoutine = StartCoroutine(LoadingTransitionFreezeRoutine());
        }

        /// <summary>
        /// Cancels a pending timed unfreeze. The unfreeze below still depends on no map loading
        /// screen being active.
        /// </summary>
        private void EndLoadingTransitionFreeze()
        {
            if (_loadingTransitionFreezeRoutine != null)
            {
                StopCoroutine(_loadingTransitionFreezeRoutine);
                _loadingTransitionFreezeRoutine = null;
            }

            if (!IsMapLoadingScreenActive() && PlayerInputManager.instance != null)
                PlayerInputManager.instance.FreezePlayerControls = false;
        }

        /// <summary>
        /// Freezes at once and waits in real time, so Time.timeScale does not stretch the wait. It
        /// clears its handle before the unfreeze check.
        /// </summary>
        private IEnumerator LoadingTransitionFreezeRoutine()
        {
            if (PlayerInputManager.instance != null)
                PlayerInputManager.instance.FreezePlayerControls = true;

            // The value is clamped to the 0–30 second range, so 45 becomes 30 and -2 becomes 0. A
            // result of 0.01 or less skips the wait, and the routine finishes in the same frame it
            // starts.
            float seconds = Mathf.Clamp(LoadingTransitionFreezeSec, 0f, 30f);
            if (seconds > 0.01f)
                yield return new WaitForSecondsRealtime(seconds);

            _loadingTransitionFreezeRoutine = null;

            if (!IsMapLoadingScreenActive() && PlayerInputManager.instance != null)
                PlayerInputManager.instance.FreezePlayerControls = false;
        }

        /// <summary>
        /// An assigned placeholder is kept. Otherwise a direct child named "Reklama" is looked up
        /// under the same panel root SetLoadingScreenActive prefers and then cached in the field.
        /// </summary>
        private void ResolveLoadingBannerPlaceholder()
        {
            if (LoadingBannerPlaceholder != null)
                return;

            Transform panelRoot = LoadingScreenPanel != null
                ? LoadingScreenPanel.transform
                : LoadingPanel != null ? LoadingPanel.transform : null;
            if (panelRoot == null)
                return;

            Transform reklama = panelRoot.Find("Reklama");
            if (reklama != null)
                LoadingBannerPlaceholder = reklama.gameObject;
        }

        private void SetLoadingBannerPlaceholderVisible(bool visible)
        {
            ResolveLoadingBannerPlaceholder();
            if (LoadingBannerPlaceholder != null)
            {
                LoadingBannerPlaceholder.SetActive(visible);
                // Only on mobile platforms is the placeholder inset by the safe area. The inset
                // goes on the top edge for the three top positions and on the bottom for any other
                // position; BottomCenter, for example, gets the bottom only.
                if (visible && Application.isMobilePlatform)
                {
                    var ph = LoadingBannerPlaceholder.GetComponent<RectTransform>();
                    if (ph != null)
                    {
                        bool top = LoadingBannerPosition == AdPosition.TopCenter
                                || LoadingBannerPosition == AdPosition.TopLeft
                                || LoadingBannerPosition == AdPosition.TopRight;
                        MobileSafeArea.Apply(ph, applyTop: top, applyBottom: !top);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same lazy lookup for a child named LoadingStatusText with a legacy UI Text.
        /// Once found, it stays cached in the field.
        /// </summary>
        private void ResolveLoadingStatusText()
        {
            if (LoadingStatusText != null)
                return;

            Transform panelRoot = LoadingScreenPanel != null
                ? LoadingScreenPanel.transform
                : LoadingPanel != null ? LoadingPanel.transform : null;
            if (panelRoot == null)
                return;

            Transform statusTransform = panelRoot.Find("LoadingStatusText");
            if (statusTransform != null)
                LoadingStatusText = statusTransform.GetComponent<Text>();
        }

        /// <summary>
        /// Zeroes the shown progress and records the unscaled start time that
        /// GetLoadingElapsedRatio measures against.
        /// </summary>
        private void ResetLoadingProgressState()
        {
            _loadingDisplayProgress = 0f;
            _loadingStartTimeUnscaled = Time.unscaledTime;
            ResolveLoadingStatusText();
            if (ProgressBar != null)
                ProgressBar.value = 0f;
            SetLoadingStatusForProgress(0f);
        }

        private void SetLoadingStatusForProgress(float progress)
        {
            ResolveLoadingStatusText();
            if (LoadingStatusText == null)
                return;

            // Each threshold belongs to the higher stage, so exactly 0.45 shows map resources.
            // Other values follow the same bands: 0.8 shows network object initialisation, 0.2
            // generic loading and 0.1 connecting to the server. The Russian string itself is the
            // key passed to GameLocalization.Translate.
            string statusKey;
            if (progress >= 0.75f)
                statusKey = "Инициализация объектов (сетевые объекты)...";
            else if (progress >= 0.45f)
                statusKey = "Загрузка ресурсов карты...";
            else if (progress >= 0.15f)
                statusKey = "Загрузка...";
            else
                statusKey = "Подключение к серверу...";

            LoadingStatusText.text = TallaFen.TS.UI.GameLocalization.Translate(statusKey);
        }

        /// <summary>
        /// Jumps straight to the target clamped to 0–1, so a target of 1.3 shows as 1, and the bar
        /// and stage text are updated from that value.
        /// </summary>
        private void UpdateLoadingProgressDisplay(float targetProgress, float smoothSpeed = 0.38f)
        {
            _loadingDisplayProgress = Mathf.Clamp01(targetProgress);
            if (ProgressBar != null)
                ProgressBar.value = _loadingDisplayProgress;
            SetLoadingStatusForProgress(_loadingDisplayProgress);
        }

        /// <summary>
        /// Lerps from the current shown value over realtime seconds, updating the bar and stage
        /// text every frame, then sets the target exactly. For example, going from 0.2 to 0.8 over
        /// 0.55 s, at 0.275 s it shows 0.5 and switches to the resources stage. A duration of zero
        /// or less skips the loop.
        /// </summary>
        private IEnumerator AnimateLoadingProgressTo(float target, float durationSec = 0.55f)
        {
            float start = _loadingDisplayProgress;
            float elapsed = 0f;
            while (elapsed < durationSec)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / durationSec);
                float value = Mathf.Lerp(start, target, t);
                _loadingDisplayProgress = value;
                if (ProgressBar != null)
                    ProgressBar.value = value;
                SetLoadingStatusForProgress(value);
                yield return null;
            }

            _loadingDisplayProgress = target;
            if (ProgressBar != null)
                ProgressBar.value = target;
            SetLoadingStatusForProgress(target);
        }

        /// <summary>
        /// Returns the fraction of LoadingScreenDelay that has passed since
        /// ResetLoadingProgressState, and a delay of zero or less counts as complete. With a 4 s
        /// delay and 1 s elapsed, the result is 0.25.
        /// </summary>
        private float GetLoadingElapsedRatio()
        {
            if (LoadingScreenDelay <= 0f)
                return 1f;
            return Mathf.Clamp01((Time.unscaledTime - _loadingStartTimeUnscaled) / LoadingScreenDelay);
        }
        
        // --------------- Yandex баннер на экране загрузки карты ---------------
        private void ShowLoadingBanner()
        {
            ResolveLoadingBannerPlaceholder();
            // With the flag set, the "Reklama" layout is shown and LoadImage is made visible at
            // 0.35 alpha. Without it, the placeholder stays hidden.
            if (ShowEditorLoadingBannerPlaceholder)
            {
                SetLoadingBannerPlaceholderVisible(true);
                if (LoadImage != null)
                {
                    LoadImage.color = new Color(1f, 1f, 1f, 0.35f);
                    LoadImage.enabled = true;
                    LoadImage.gameObject.SetActive(true);
                }
                Debug.Log("[Yandex Ads] Editor/PC: placeholder Reklama (баннер Yandex только на Android/iOS).");
                return;
            }
            SetLoadingBannerPlaceholderVisible(false);  // Reklama UI-макет скрыт.
        }

        /// <summary>
        /// Hides the layout placeholder and calls YandexAdsManager to hide its loading banner.
        /// </summary>
        private void HideLoadingBanner()
        {
            SetLoadingBannerPlaceholderVisible(false);
            YandexAdsManager.HideLoadingBanner();
        }

        /// <summary>
        /// Without a network player it logs a warning and leaves kills, deaths and score untouched.
        /// </summary>
        public void ResetPlayerStats()
        {
            if (MultiplayerNetwork.player == null)
            {
                Debug.LogWarning("[GameManager] ResetPlayerStats пропущен: MultiplayerNetwork.player отсутствует.");
                return;
            }
            MultiplayerNetwork.player.SetKills(0);
            MultiplayerNetwork.player.SetDeaths(0);
            MultiplayerNetwork.player.SetScore(0);
        }

        /// <summary>
        /// Only the red and blue team scores are reset.
        /// </summary>
        public void ResetTeamScores()
        {
            MultiplayerTeams.Team.red.SetTeamScore(0);
            MultiplayerTeams.Team.blue.SetTeamScore(0);
        }

        /// <summary>
        /// Spawning is blocked once MatchEnded is set or while the in-game UI's match-end flow is
        /// active. With no instance, nothing is blocked.
        /// </summary>
        public static bool IsMatchEndUiBlockingSpawn()
        {
            if (instance == null)
                return false;
            if (instance.MatchEnded)
                return true;
            return InGameUI.instance != null && InGameUI.instance.IsMatchEndFlowActive();
        }

        /// <summary>Свой GetTeam у локального игрока может оставаться после конца матча — нельзя показывать автоспавн.</summary>
        public static bool ShouldShowTeamSpawnMenu()
        {
            // Checks run in order, and bomb mode returns its own rule before HasTeam is consulted.
            // Otherwise the menu shows without a team. With a team it shows only when the player
            // is dead and the network player has no GameObject as TagObject.
            if (instance == null || IsMatchEndUiBlockingSpawn() || !instance.CanSpawn)
                return false;
            if (instance.IsMapLoadingScreenActive())
                return false;
            if (instance.IsStalkerGameModeActive())
                return false;
            if (instance.IsNew2027GameMode())
                return false;
            // Bomb: своё правило показа меню спавна.
            if (instance.IsBombGameMode())
                return instance.ShouldShowBombTeamSpawnMenu();
            if (!instance.HasTeam)
                return true;
            if (!instance.IsAlive && IsStaleTeamStateAfterRejoin())
                return true;
            return false;
        }

        /// <summary>
        /// Requires a room and a network player. A TagObject that is null, not a GameObject, or a
        /// destroyed GameObject, via Unity's == operator, makes this true.
        /// </summary>
        private static bool IsStaleTeamStateAfterRejoin()
        {
            if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
                return false;
            return (MultiplayerNetwork.player.TagObject as GameObject) == null;
        }

        /// <summary>После losscreen/рестарта матча — открыть TDMSpawnMenu, если показ был отложен.</summary>
        public void ShowDeferredTeamSpawnMenuIfNeeded()
        {
            if (!ShouldShowTeamSpawnMenu())
                return;
            // The menu is opened through the "ShowSpawnMenu" event rather than by touching it
            // directly.
            EventManager.TriggerEvent("ShowSpawnMenu");
        }

        /// <summary>
        /// Перед сменой карты: сбросить CustomProperties Team и локальную команду.
        /// </summary>
        public void ClearLocalPlayerTeamForNewRound()
        {
            // Resets the local flags to no team, not alive, and allowed to spawn. The network Team
            // property is cleared only while in a room with a player.
            CurrentTeam = MultiplayerTeams.Team.none;
            HasTeam = false;
            IsAlive = false;
            CanSpawn = true;

            if (MultiplayerNetwork.inRoom && MultiplayerNetwork.player != null)
                MultiplayerNetwork.player.SetTeam(MultiplayerTeams.Team.none);
        }

        /// <summary>Сессия новой карты после экрана голосования — сброс флагов и выбор команды без повторного голосования.</summary>
        public void BeginPostVoteMapSession()
        {
            // Match flags and input go first, then scores, HUD, match-end UI and auto-assign. The
            // team is cleared before any selection UI opens below, so that UI sees no team.
            MatchEnded = false;
            _serverGameOverHandled = false;

            if (PlayerInputManager.instance != null)
                PlayerInputManager.instance.FreezePlayerControls = false;

            SetCursorLock(false);
            ResetTeamScoresAndHud();

            if (InGameUI.instance != null)
                InGameUI.instance.ResetMatchEndFlow(true);

            if (InGameUI.instance != null)
                InGameUI.instance.StopAutoAssign();

            ClearLocalPlayerTeamForNewRound();

            // In matchmaking rooms this method opens no spawn or team UI.
            if (InGameUI.instance != null && !InGameUI.IsMatchmakingRoom())
            {
                // In this mode both spawn menus are hidden and a spawn team is assigned
                // automatically. The respawn event fires only when no map loading screen is
                // active.
                if (IsStalkerGameModeActive())
                {
                    InGameUI.instance.PrepareUiForTeamSelection();
                    if (InGameUI.instance.TDMSpawnMenu != null)
                        InGameUI.instance.TDMSpawnMenu.SetActive(false);
                    if (InGameUI.instance.DMSpawnMenu != null)
                        InGameUI.instance.DMSpawnMenu.SetActive(false);
                    StalkerManager.TryAssignLocalSpawnTeam();
                    if (!IsMapLoadingScreenActive())
                        EventManager.TriggerEvent("OnPlayerRespawn");
                    Debug.Log("[GameManager] BeginPostVoteMapSession — SG: авто-спавн без TDMSpawnMenu");
                    return;
                }

                // Both spawn menus are hidden. The spawn menu event fires only once no map loading
                // screen is active, and no team is chosen.
                if (IsNew2027GameMode())
                {
                    InGameUI.instance.TDMSpawnMenu?.SetActive(false);
                    InGameUI.instance.DMSpawnMenu?.SetActive(false);
                    if (!IsMapLoadingScreenActive())
                        EventManager.TriggerEvent("ShowSpawnMenu");
                    Debug.Log("[GameManager] BeginPostVoteMapSession — New2027: свободный спавн без выбора команды");
                    return;
                }

                // Every other mode goes through forced team selection.
                InGameUI.instance.ForceOpenTeamSelectionAfterMapVote();
            }
        }

        public void ResetTeamScoresAndHud()
        {
            ResetTeamScores();
            if (InGameUI.instance != null)
                InGameUI.instance.RefreshTeamScoreHud();

            // Prefers the TDM behaviour of the current game type; failing that, it refreshes any
            // TDM found in the scene.
            var tdm = CurrentGameType?.GameTypeBehaviour as TDM;
            if (tdm != null)
                tdm.ForceRefreshTeamScores();
            else
                FindAnyObjectByType<TDM>()?.ForceRefreshTeamScores();
        }

        [NetworkRpc]
        void SyncInteractableState(string interactable, bool state)
        {
            GameObject.Find(interactable).GetComponent<Trigger>().Triggered = true;
        }
        
        [NetworkRpc]
        public void EndGame(string Reason)
        {
            // The reason is stored before the GameTypeEndGame event fires, so handlers of that
            // event can read it.
            EndGameReason = Reason;
            NativeStoreReviewCoordinator.MarkMatchCompleted();
            TallaFen.TS.UI.Menu.NotifyMatchEndedInMenu();
            EventManager.TriggerEvent("GameTypeEndGame");

            string loadName = CurrentGameType != null ? CurrentGameType.GameTypeLoadName : "";
            // For load names "DM" and "GG" the shared match-end UI flow is not started here. Every
            // other case, including a missing game type with its empty load name, starts it unless
            // it is already running.
            if (loadName == "DM" || loadName == "GG")
                return;

            if (InGameUI.instance != null && !InGameUI.instance.IsMatchEndFlowActive())
                InGameUI.instance.BeginMatchEndUiFlow();
        }
        
        public int GetCachedMapVoteWinnerIndex()
        {
            return _cachedMapVoteWinnerIndex;
        }

        // Повторный раунд TDM/DM в той же комнате — без Connect/Map (ручной запуск или миграция с StandardMenu).
        public void PrepareMatchRestartState()
        {
            // Session state, pending bomb state snapshots and the bomb scoreboard are all cleared
            // before the match flags.
            ResetPlaySessionState(true);
            _pendingBombState = null;
            _pendingGnBmState = null;
            _pendingBombModeState = null;
            InGameUI.instance?.ResetBombMatchScoreboard();

            MatchActive = false;
            MatchEnded = false;
            _serverGameOverHandled = false;
            EndGameReason = null;
            CanSpawn = true;
            IsAlive = false;
            ClearLocalPlayerTeamForNewRound(); // CurrentTeam + CustomProperties Team=none

            if (PlayerInputManager.instance != null)
                PlayerInputManager.instance.FreezePlayerControls = false;

            SetCursorLock(false);

            // Uses the same TDM lookup as ResetTeamScoresAndHud, here to reset it for the next
            // round.
            var tdm = CurrentGameType?.GameTypeBehaviour as TDM;
            if (tdm != null)
                tdm.ResetForNextRound();
            else
                FindAnyObjectByType<TDM>()?.ResetForNextRound();
        }

        public bool IsRoomMigrating()
        {
            return _roomMigrateInProgress;
        }

        /// <summary>
        /// Continues only when a migration was begun with stored data. It then starts the join
        /// coroutine and returns true; otherwise it returns false and does nothing.
        /// </summary>
        public bool TryContinueRoomMigrateAfterLeave()
        {
            if (!_roomMigrateInProgress || _pendingRoomMigrate == null)
                return false;

            StartCoroutine(CompleteRoomMigrateJoinCoroutine());
            return true;
        }

        private void BeginRoomMigrateToNewSession(JObject data)
        {
            if (data == null)
                return;

            // A roomName is required; without it, nothing is changed.
            string roomName = data["roomName"]?.ToString();
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogWarning("[GameManager] gn_room_migrate без roomName");
                return;
            }

            // Migration state is set before leaving. Inside a room, only LeaveRoom is called, so
            // the join then depends on TryContinueRoomMigrateAfterLeave, which checks exactly
            // these two fields. Outside a room, the join starts right away.
            _pendingRoomMigrate = data;
            _roomMigrateInProgress = true;
            _loadingNextMap = false;
            _lastGnLoadNextMapIndex = -1;
            MatchEnded = false;
            _serverGameOverHandled = false;
            EndGameReason = null;

            InGameUI.instance?.ResetMatchEndFlow(true);
            if (InGameUI.instance?.endGameResultsPanel != null)
                InGameUI.instance.endGameResultsPanel.ResetForNewMatch();

            Debug.Log("[GameManager] 🚪 Миграция: выход из текущей комнаты → [" + roomName + "]");

            if (MultiplayerNetwork.inRoom)
            {
                MultiplayerNetwork.LeaveRoom();
                return;
            }

            StartCoroutine(CompleteRoomMigrateJoinCoroutine());
        }

    }

   
}
