/*
 * Runs the client side of the Mad Santa game mode: it waits for the UI and room to be ready, sets
 * up GameManager and the HUD, then spawns the local player on the team for their role, blue for
 * Santa and red for everyone else. Server-pushed state comes in through the static entry points,
 * which find this component under the GameManager and refresh the dropped cube, the zone objects,
 * the status text and any pending spawn. Each frame it updates the status panel, the spinning cube
 * marker and the Santa freeze overlay, and sends a cube pickup request when a live hunter stands
 * close to the drop point. Spawn, retry and freeze coroutines are kept in fields so repeat
 * requests can find them, and OnDisable stops them and undoes any freeze. On the master client,
 * Update also ends the match when the time runs out.
 */
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// The static entry points find this component with GetComponentInChildren(true) on the
    /// GameManager instance. It must therefore sit on or under that object, and it is found even
    /// while inactive.
    /// </summary>
    public sealed class New2027MadSantaGameLogic : MonoBehaviour
    {
        /// <summary>
        /// Set once the master client has sent EndGame or the end flow has begun, so the EndGame
        /// RPC is not sent again on later frames.
        /// </summary>
        private bool _gameEnded;
        /// <summary>
        /// Holds the result of BeginMatchEndUiFlow; while it is true, later end-game events return
        /// early.
        /// </summary>
        private bool _endUiStarted;
        /// <summary>
        /// Latches so the missing-view error is logged once per stretch of frames instead of every
        /// frame.
        /// </summary>
        private bool _reportedMissingGameManagerView;
        /// <summary>
        /// Once set, the missing-zone warning is not repeated.
        /// </summary>
        private bool _reportedMissingZone;
        /// <summary>
        /// Coroutine handles are null while idle; callers check them to avoid starting a second
        /// copy, and OnDisable stops whichever are running.
        /// </summary>
        private Coroutine _startRoutine;
        private Coroutine _spawnMenuRetryRoutine;
        private Coroutine _roleSpawnRoutine;
        private Coroutine _respawnRetryRoutine;
        private Coroutine _initialRoleSpawnRetryRoutine;
        private Coroutine _freezeRoutine;
        /// <summary>
        /// Unscaled start time and length of the current Santa freeze, read each frame to fade the
        /// overlay.
        /// </summary>
        private float _santaFreezeStartedAt;
        private float _santaFreezeDuration;
        private bool _reportedMissingFreezeOverlay;
        /// <summary>
        /// Unscaled time before which GetMatchQuip returns nothing.
        /// </summary>
        private float _nextMatchQuipAt;
        /// <summary>
        /// Lazily created marker shown at the drop point while a cube is waiting to be picked up.
        /// </summary>
        private GameObject _santaCube;
        /// <summary>
        /// Set after a pickup request is sent; retries are then limited to one per second until
        /// ApplyServerState clears it.
        /// </summary>
        private bool _cubePickupRequested;
        /// <summary>
        /// Spawn position for a player who just claimed the Santa role; it is used once by
        /// SpawnForCurrentRole.
        /// </summary>
        private bool _hasPendingSantaSpawn;
        private Vector3 _pendingSantaSpawn;
        /// <summary>
        /// True when controls were already frozen as the freeze chain began; OnDisable then leaves
        /// the input freeze as it is.
        /// </summary>
        private bool _freezeWasAlreadyActive;
        private float _nextWarmupTextUpdate;
        private float _nextCubePickupAttempt;
        /// <summary>
        /// Input freeze value from before the first freeze in a chain; it is put back when the
        /// freeze ends.
        /// </summary>
        private bool _freezeInputBefore;
        /// <summary>
        /// Movement controller whose Santa-frozen flag was set, so the same object is unflagged
        /// later.
        /// </summary>
        private PlayerMovementController _frozenMovement;
        /// <summary>
        /// Set by OnPlayerSpawn; once true, EnsureInitialRoleSpawn does nothing.
        /// </summary>
        private bool _hasSpawnedLocalPlayer;

        /// <summary>
        /// Clears the end-of-match latches so a re-enabled component can run a new match, then
        /// subscribes to spawn and end events before starting the readiness wait.
        /// </summary>
        private void OnEnable()
        {
            _gameEnded = false;
            _endUiStarted = false;
            _reportedMissingGameManagerView = false;
            _hasSpawnedLocalPlayer = false;

            EventManager.StartListening("OnPlayerRespawn", OnPlayerRespawn);
            EventManager.StartListening("OnPlayerSpawn", OnPlayerSpawn);
            EventManager.StartListening("GameTypeEndGame", GameTypeEndGame);
            EventManager.StartListening("ShowSpawnMenu", ShowSpawnMenu);

            _startRoutine = StartCoroutine(WaitForGameToStart());
        }

        /// <summary>
        /// Reverses OnEnable and tears down runtime effects: it hides the freeze overlay, turns off
        /// the zone objects, stops every tracked coroutine and removes the cube.
        /// </summary>
        private void OnDisable()
        {
            EventManager.StopListening("OnPlayerRespawn", OnPlayerRespawn);
            EventManager.StopListening("OnPlayerSpawn", OnPlayerSpawn);
            EventManager.StopListening("GameTypeEndGame", GameTypeEndGame);
            EventManager.StopListening("ShowSpawnMenu", ShowSpawnMenu);
            InGameUI.instance?.SetNew2027SantaFreezeOverlayAlpha(0f);
            Set2027ZoneActive(false);

            if (_startRoutine != null)
            {
                StopCoroutine(_startRoutine);
                _startRoutine = null;
            }

            if (_spawnMenuRetryRoutine != null)
            {
                StopCoroutine(_spawnMenuRetryRoutine);
                _spawnMenuRetryRoutine = null;
            }

            if (_roleSpawnRoutine != null)
            {
                StopCoroutine(_roleSpawnRoutine);
                _roleSpawnRoutine = null;
            }

            if (_respawnRetryRoutine != null)
            {
                StopCoroutine(_respawnRetryRoutine);
                _respawnRetryRoutine = null;
            }

            if (_initialRoleSpawnRetryRoutine != null)
            {
                StopCoroutine(_initialRoleSpawnRetryRoutine);
                _initialRoleSpawnRetryRoutine = null;
            }


            if (_freezeRoutine != null)
            {
                StopCoroutine(_freezeRoutine);
                _freezeRoutine = null;
                // The input freeze is restored only if this component turned it on; controls that
                // were frozen beforehand stay frozen.
                if (!_freezeWasAlreadyActive && PlayerInputManager.instance != null)
                    PlayerInputManager.instance.FreezePlayerControls = _freezeInputBefore;
                if (_frozenMovement != null)
                    _frozenMovement.New2027SantaFrozen = false;
                _frozenMovement = null;
            }
            DestroySantaCube();
        }

        /// <summary>
        /// The cube, status text and overlay update on every frame whatever the match state; only
        /// the time-limit check below is gated.
        /// </summary>
        private void Update()
        {
            UpdateWarmupAndCube();
            UpdateSantaFreezeOverlay();

            GameManager gm = GameManager.instance;
            // GameTimeLimit must be positive for the end check to run; StartGame sets it to 5.
            if (gm == null || !gm.MatchActive || gm.GameTimeLimit <= 0f || !New2027MadSantaMode.HasServerRoleState)
                return;
            if (New2027MadSantaMode.IsWarmup)
                return;

            // Only the master client ends the match, and _gameEnded makes sure this happens once.
            if (gm.GameTimeLeft <= 0f && !_gameEnded && MultiplayerNetwork.isMasterClient)
            {
                // _gameEnded is left false here, so the end is attempted again each frame until
                // the view exists.
                if (gm.GameManagerPhotonView == null)
                {
                    if (!_reportedMissingGameManagerView)
                    {
                        Debug.LogError("[New2027] Cannot end the match: GameManager NetworkView is missing.");
                        _reportedMissingGameManagerView = true;
                    }
                    return;
                }
                _reportedMissingGameManagerView = false;

                // Set before the RPC so the next frame does not send it again while GameTimeLeft
                // is still zero.
                _gameEnded = true;
                gm.GameTimeLeft = 0f;
                gm.GameManagerPhotonView.RPC(
                    "EndGame",
                    NetworkTargets.All,
                    "Time limit Reached!"
                );
            }
        }

        /// <summary>
        /// Waits up to 10 unscaled seconds for InGameUI, then up to 20 more for IsRoomReady, so a
        /// slow load gives up after about 30 seconds. Unscaled time keeps the wait going when
        /// timeScale is zero.
        /// </summary>
        private System.Collections.IEnumerator WaitForGameToStart()
        {
            float elapsed = 0f;
            while (InGameUI.instance == null && elapsed < 10f)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            elapsed = 0f;
            while (elapsed < 20f && !IsRoomReady())
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            // Cleared before the last check so the handle never points at a finished coroutine.
            _startRoutine = null;
            if (!IsRoomReady())
            {
                Debug.LogError("[New2027] Start cancelled: room, map, or required room properties are not ready.");
                yield break;
            }

            StartGame();
        }

        /// <summary>
        /// Ready means a GameManager with a current map, room properties holding both "map" and
        /// "sl", and an active scene whose name matches the map name ignoring case, so "Arena"
        /// matches "arena".
        /// </summary>
        private static bool IsRoomReady()
        {
            GameManager gm = GameManager.instance;
            if (gm == null || MultiplayerNetwork.room?.CustomProperties == null || gm.CurrentMap == null)
                return false;

            var room = MultiplayerNetwork.room.CustomProperties;
            return room.ContainsKey("map")
                && room.ContainsKey("sl")
                && string.Equals(
                    SceneManager.GetActiveScene().name,
                    gm.CurrentMap.MapName,
                    System.StringComparison.OrdinalIgnoreCase
                );
        }

        /// <summary>
        /// Only reached from WaitForGameToStart after readiness. It configures GameManager for a
        /// team mode with no loadout and hides the standard spawn menus and shop, because spawning
        /// is driven by role.
        /// </summary>
        private void StartGame()
        {
            GameManager gm = GameManager.instance;
            InGameUI ui = InGameUI.instance;
            if (gm == null || ui == null || MultiplayerNetwork.room == null)
            {
                Debug.LogError("[New2027] Start cancelled: required game objects are missing.");
                return;
            }
            // When match-end UI is blocking, setup is skipped entirely and MatchActive stays
            // false.
            if (GameManager.IsMatchEndUiBlockingSpawn())
            {
                ui.SuppressSpawnMenusForMatchEnd();
                return;
            }

            ui.LevelFadeIn();

            gm.Teambased = true;
            gm.AllowLoadout = false;
            gm.CanSpawn = true;
            gm.InVehicle = false;

            var shop = ShopMenu.instance;
            shop?.CloseShop();
            WeaponDropManager.SetDropUiForGameType("new2027");

            // The "sl" room property sets the score limit only when it parses as an integer;
            // otherwise the existing limit stays.
            if (int.TryParse(MultiplayerNetwork.room.CustomProperties["sl"]?.ToString(), out int roundCount))
                gm.GameScoreLimit = roundCount;

            // Update needs GameTimeLimit above zero to run its end check; GameTimeLeft starts at
            // 300 seconds.
            gm.GameTimeLimit = 5f;
            gm.GameTimeLeft = 300f;

            if (ui.ServerNameText != null)
                ui.ServerNameText.text = MultiplayerNetwork.room.Name;
            if (ui.ServerGameTypeText != null)
                ui.ServerGameTypeText.text = TallaFen.TS.UI.GameLocalization.Translate(gm.CurrentGameType?.GameTypeFullName ?? "Безумный Санта");
            if (gm.CurrentMap != null && ui.CurrentMapText != null)
                ui.CurrentMapText.text = gm.CurrentMap.MapName;

            if (ui.TDMSpawnMenu != null)
                ui.TDMSpawnMenu.SetActive(false);
            if (ui.DMSpawnMenu != null)
                ui.DMSpawnMenu.SetActive(false);

            if (ui.ShopOpenButton != null)
                ui.ShopOpenButton.gameObject.SetActive(false);

            gm.MatchActive = true;

            // Both calls return early without server role state; ApplyServerState calls
            // EnsureInitialRoleSpawn again once that state arrives.
            StartRoleBasedSpawn();
            EnsureInitialRoleSpawn();
            Debug.Log("[New2027] Mad Santa mode initialized with role-based team spawns.");

        }

        /// <summary>
        /// Phase and claim position are read from New2027MadSantaMode, not from data; only
        /// claimantUserId is taken from the payload. A pending Santa spawn is set only while
        /// playing and when the claimant is the local user, for example claimant 17 with local user
        /// 17.
        /// </summary>
        public static void ApplyServerState(JObject data)
        {
            GameManager gm = GameManager.instance;
            New2027MadSantaGameLogic logic = gm != null
                ? gm.GetComponentInChildren<New2027MadSantaGameLogic>(true)
                : null;
            if (logic == null)
                return;

            int localUserId = SessionManager.ResolveUserId();
            // A missing or non-numeric claimant becomes 0, which never matches because a claimant
            // must be positive.
            int claimantUserId = int.TryParse(data["claimantUserId"]?.ToString(), out int parsed)
                ? parsed
                : 0;
            logic._hasPendingSantaSpawn =
                New2027MadSantaMode.IsPlaying
                && claimantUserId > 0
                && claimantUserId == localUserId;
            if (logic._hasPendingSantaSpawn)
                logic._pendingSantaSpawn = New2027MadSantaMode.ClaimSpawnPosition;

            // Clears the pickup throttle so a new request can go out at once after any state
            // change.
            logic._cubePickupRequested = false;
            logic.SyncSantaCube();
            logic.Set2027ZoneActive(
                New2027MadSantaMode.IsPlaying
                || New2027MadSantaMode.IsAwaitingCubePickup
            );
            // Forces the text refresh past its throttle so the new phase shows right away.
            logic.UpdateWarmupText(true);
            logic.EnsureInitialRoleSpawn();
        }

        /// <summary>
        /// Scans every Transform in the scene, inactive ones included, on each call, and toggles
        /// objects tagged "2027zone" only when their state differs.
        /// </summary>
        private void Set2027ZoneActive(bool active)
        {
            bool found = false;
            foreach (Transform transform in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (transform == null || !string.Equals(transform.gameObject.tag, "2027zone", System.StringComparison.Ordinal))
                    continue;

                found = true;
                if (transform.gameObject.activeSelf != active)
                    transform.gameObject.SetActive(active);
            }

            if (!found && !_reportedMissingZone)
            {
                Debug.LogWarning("[New2027] No GameObject tagged '2027zone' exists in this map.");
                _reportedMissingZone = true;
            }
        }

        /// <summary>
        /// Schedules the first quip 8 to 15 seconds out and queues a respawn, which waits until
        /// spawning is possible.
        /// </summary>
        public static void OnMatchStarted()
        {
            GameManager gm = GameManager.instance;
            New2027MadSantaGameLogic logic = gm != null
                ? gm.GetComponentInChildren<New2027MadSantaGameLogic>(true)
                : null;
            if (logic == null)
            {
                Debug.LogError("[New2027] Cannot reset warmup state: game logic is missing.");
                return;
            }

            logic._nextMatchQuipAt = Time.unscaledTime + Random.Range(8f, 15f);
            logic.QueueLocalRespawn();
        }

        /// <summary>
        /// While a cube awaits pickup, a live non-Santa local player within reach of the drop point
        /// sends a pickup request; the server decides the result.
        /// </summary>
        private void UpdateWarmupAndCube()
        {
            UpdateWarmupText();
            SyncSantaCube();

            if (!New2027MadSantaMode.IsAwaitingCubePickup)
                return;
            // The first request goes out at once; after that it is resent at most once per second
            // while the player stays in range.
            if (_cubePickupRequested && Time.unscaledTime < _nextCubePickupAttempt)
                return;
            if (MultiplayerNetwork.player == null || !MultiplayerNetwork.inRoom)
                return;

            GameObject playerObj = MultiplayerNetwork.player.TagObject as GameObject;
            PlayerStats stats = playerObj != null ? playerObj.GetComponent<PlayerStats>() : null;
            if (stats == null || !stats.isAlive || New2027MadSantaMode.IsLocalSanta)
                return;

            Vector3 position = playerObj.transform.position;
            // 2.89 is 1.7 squared, so the reach is 1.7 units and no square root is needed; an
            // offset of (1, 0, 1) has squared length 2 and counts as in range.
            if ((position - New2027MadSantaMode.DropPosition).sqrMagnitude > 2.89f)
                return;

            _cubePickupRequested = true;
            _nextCubePickupAttempt = Time.unscaledTime + 1f;
            New2027MadSantaMode.RequestCubePickup(position);
        }

        /// <summary>
        /// Refreshes every second while playing and every 0.2 seconds otherwise, unless forced.
        /// Phases are matched as strings: waiting, warmup, pickup, then playing, and any other
        /// state hides the mode panel and shows the numeric timer.
        /// </summary>
        private void UpdateWarmupText(bool force = false)
        {
            InGameUI ui = InGameUI.instance;
            if (ui == null || !New2027MadSantaMode.HasServerRoleState)
                return;
            if (!force && Time.unscaledTime < _nextWarmupTextUpdate)
                return;

            _nextWarmupTextUpdate = Time.unscaledTime + (New2027MadSantaMode.IsPlaying ? 1f : 0.2f);

            if (New2027MadSantaMode.Phase == "waiting")
            {
                SetStatusPanel("Ожидание игроков");
            }
            else if (New2027MadSantaMode.Phase == "warmup")
            {
                int seconds = New2027MadSantaMode.SecondsRemaining;
                SetStatusPanel($"Разминка: {seconds} сек.");
            }
            else if (New2027MadSantaMode.Phase == "pickup")
            {
                SetStatusPanel("Санта повержен! Первый, кто подберёт куб, займёт его место.");
            }
            else if (New2027MadSantaMode.IsPlaying)
            {
                string matchStatus = BuildMatchStatus();
                string quip = GetMatchQuip();
                if (!string.IsNullOrEmpty(quip))
                    matchStatus += " • " + quip;
                SetStatusPanel(matchStatus);
            }
            else
            {
                var bombModeUi = BombModeUIController.Resolve();
                bombModeUi?.HideNew2027Status();

                // Shows the remaining time rounded up, or 0 when there is no GameManager.
                if (ui.IngameTimerText != null)
                    ui.SetIngameTimer(Mathf.CeilToInt(GameManager.instance != null ? GameManager.instance.GameTimeLeft : 0f));
            }
        }

        /// <summary>
        /// Scans all PlayerStats. If several are marked Santa, the last one found is used, and a
        /// Santa is never counted as a hunter. Hunters are alive red-team players.
        /// </summary>
        private static string BuildMatchStatus()
        {
            PlayerStats santa = null;
            int huntersAlive = 0;
            foreach (var stats in Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            {
                if (stats == null)
                    continue;
                if (stats.IsNew2027Santa)
                {
                    santa = stats;
                    continue;
                }
                if (stats.PlayerTeam == MultiplayerTeams.Team.red && stats.isAlive)
                    huntersAlive++;
            }

            GameManager gm = GameManager.instance;
            int remainingSeconds = Mathf.Max(
                0,
                Mathf.CeilToInt(gm != null ? gm.GameTimeLeft : 0f)
            );
            // Minutes and seconds with two digits each; 125 seconds gives "02:05". Negative time
            // is clamped to 0 above.
            string timerText = $"{remainingSeconds / 60:00}:{remainingSeconds % 60:00}";
            if (santa == null)
                return $"Охота продолжается • {huntersAlive} охотников в строю • До конца матча {timerText}";

            string hp = $"{santa.PlayerHealth}/{santa.MaxPlayerHealth}";
            // A zero maximum gives a ratio of 0 and the lowest tone. Exactly 70 of 100 HP is 0.7,
            // which is not above 0.7, so it takes the middle tone.
            float ratio = santa.MaxPlayerHealth > 0 ? (float)santa.PlayerHealth / santa.MaxPlayerHealth : 0f;
            string tone = ratio > 0.7f
                ? "Санта пока держит оборону!"
                : ratio > 0.35f
                    ? "Охотники постепенно ослабляют Санту!"
                    : "Санта на исходе сил — не упустите шанс!";
            return $"{tone} Санта: {hp} HP • Охотников: {huntersAlive} • {timerText}";
        }

        /// <summary>
        /// Returns a quip only once it is due, then schedules the next one 24 to 39 seconds later.
        /// With the one-second refresh, a quip shows for about one status update.
        /// </summary>
        private string GetMatchQuip()
        {
            if (Time.unscaledTime < _nextMatchQuipAt)
                return null;

            string[] quips =
            {
                "Санта записывает всех в список непослушных.",
                "Охотники, это не снежки для лепки снеговика!",
                "Эльфы смотрят матч. Не подведите эльфов.",
                "Санта просил передать: очередь за подарками после матча.",
                "Снежный совет рекомендует не стоять на месте."
            };
            _nextMatchQuipAt = Time.unscaledTime + Random.Range(24f, 39f);
            // The integer Random.Range excludes its upper bound, so the index stays inside the
            // array.
            return quips[Random.Range(0, quips.Length)];
        }

        /// <summary>
        /// Prefers the bomb-mode status panel and falls back to the in-game timer text.
        /// </summary>
        private static void SetStatusPanel(string text)
        {
            BombModeUIController bombModeUi = BombModeUIController.Resolve();
            if (bombModeUi != null)
                bombModeUi.SyncNew2027Status(text);
            else if (InGameUI.instance != null && InGameUI.instance.IngameTimerText != null)
                InGameUI.instance.IngameTimerText.text = text;
        }

        /// <summary>
        /// Called every frame and from ApplyServerState. It removes the cube outside the pickup
        /// phase and otherwise creates it once, then keeps it half a unit above the drop point.
        /// </summary>
        private void SyncSantaCube()
        {
            if (!New2027MadSantaMode.IsAwaitingCubePickup)
            {
                DestroySantaCube();
                return;
            }

            if (_santaCube == null)
            {
                _santaCube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _santaCube.name = "New2027_SantaCube";
                _santaCube.transform.localScale = Vector3.one * 0.45f;
                // The collider is removed so the marker never blocks players; pickup is judged by
                // distance in UpdateWarmupAndCube.
                Collider col = _santaCube.GetComponent<Collider>();
                if (col != null)
                    Destroy(col);
                Renderer rend = _santaCube.GetComponent<Renderer>();
                if (rend != null)
                {
                    // Tries the URP Lit shader and then Standard; if neither exists, the primitive
                    // keeps its default material.
                    Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
                    if (urpLit == null)
                        urpLit = Shader.Find("Standard");
                    if (urpLit != null)
                    {
                        Material mat = new Material(urpLit);
                        mat.color = new Color(0.25f, 0.9f, 1f, 1f);
                        rend.material = mat;
                    }
                }
            }

            _santaCube.transform.position = New2027MadSantaMode.DropPosition + Vector3.up * 0.5f;
            // Uses scaled deltaTime, so the spin of 90 degrees per second stops when timeScale is
            // zero.
            _santaCube.transform.Rotate(Vector3.up, 90f * Time.deltaTime, Space.World);
        }

        /// <summary>
        /// The renderer's material instance is not freed along with the GameObject, so it is
        /// destroyed first.
        /// </summary>
        private void DestroySantaCube()
        {
            if (_santaCube == null)
                return;
            Renderer rend = _santaCube.GetComponent<Renderer>();
            if (rend != null && rend.material != null)
                Destroy(rend.material);
            Destroy(_santaCube);
            _santaCube = null;
        }

        public static void ApplySantaFreeze(float duration)
        {
            GameManager gm = GameManager.instance;
            New2027MadSantaGameLogic logic = gm != null
                ? gm.GetComponentInChildren<New2027MadSantaGameLogic>(true)
                : null;
            if (logic == null)
                return;
            logic.BeginSantaFreeze(duration);
        }

        /// <summary>
        /// Only the local Santa is frozen. A negative duration becomes 0. A second freeze restarts
        /// the timer but keeps the input state saved by the first. For example, with controls free,
        /// a 3-second freeze followed 2 seconds later by a 5-second one keeps controls frozen 5
        /// seconds from the second call, then frees them.
        /// </summary>
        private void BeginSantaFreeze(float duration)
        {
            if (!New2027MadSantaMode.IsLocalSanta || PlayerInputManager.instance == null)
                return;

            duration = Mathf.Max(0f, duration);
            if (_freezeRoutine != null)
                StopCoroutine(_freezeRoutine);
            else
            {
                _freezeInputBefore = PlayerInputManager.instance.FreezePlayerControls;
                _freezeWasAlreadyActive = _freezeInputBefore;
            }
            PlayerInputManager.instance.FreezePlayerControls = true;

            _santaFreezeStartedAt = Time.unscaledTime;
            _santaFreezeDuration = duration;
            GameObject playerObj = MultiplayerNetwork.player != null
                ? MultiplayerNetwork.player.TagObject as GameObject
                : null;
            // The movement controller gets its own frozen flag in addition to the input freeze.
            _frozenMovement = playerObj != null ? playerObj.GetComponent<PlayerMovementController>() : null;
            if (_frozenMovement != null)
                _frozenMovement.New2027SantaFrozen = true;

            // Warns once when the overlay image is missing; the freeze still applies.
            if (InGameUI.instance?.New2027SantaFreezeOverlay == null && !_reportedMissingFreezeOverlay)
            {
                Debug.LogWarning("[New2027] Santa freeze overlay RawImage is not assigned in InGameUI.");
                _reportedMissingFreezeOverlay = true;
            }

            _freezeRoutine = StartCoroutine(ReleaseSantaFreeze(duration));
        }

        /// <summary>
        /// The overlay alpha falls linearly from 1 to 0 over the freeze. With a 4-second freeze and
        /// 1 second gone, 3 seconds remain and alpha is 0.75. When nothing is frozen, it is set to
        /// 0 every frame.
        /// </summary>
        private void UpdateSantaFreezeOverlay()
        {
            float alpha = 0f;
            if (New2027MadSantaMode.IsLocalSanta && _freezeRoutine != null && _santaFreezeDuration > 0f)
            {
                float remaining = Mathf.Max(
                    0f,
                    _santaFreezeDuration - (Time.unscaledTime - _santaFreezeStartedAt)
                );
                alpha = Mathf.Clamp01(remaining / _santaFreezeDuration);
            }
            InGameUI.instance?.SetNew2027SantaFreezeOverlayAlpha(alpha);
        }

        /// <summary>
        /// Waits in real time, then restores the saved input freeze, unflags movement and resets
        /// all freeze state so the next freeze starts a fresh chain.
        /// </summary>
        private System.Collections.IEnumerator ReleaseSantaFreeze(float duration)
        {
            yield return new WaitForSecondsRealtime(duration);
            if (PlayerInputManager.instance != null)
            {
                PlayerInputManager.instance.FreezePlayerControls = _freezeInputBefore;
            }
            if (_frozenMovement != null)
                _frozenMovement.New2027SantaFrozen = false;
            _frozenMovement = null;
            _freezeRoutine = null;
            _freezeWasAlreadyActive = false;
            _santaFreezeDuration = 0f;
            InGameUI.instance?.SetNew2027SantaFreezeOverlayAlpha(0f);
        }

        /// <summary>
        /// Replaces the standard spawn menu with a role-based spawn. While the map loading screen
        /// is up, it starts a single retry coroutine instead.
        /// </summary>
        private void ShowSpawnMenu()
        {
            GameManager gm = GameManager.instance;
            InGameUI ui = InGameUI.instance;
            if (gm == null || ui == null || GameManager.IsMatchEndUiBlockingSpawn())
                return;

            if (gm.IsMapLoadingScreenActive())
            {
                if (_spawnMenuRetryRoutine == null)
                    _spawnMenuRetryRoutine = StartCoroutine(WaitForMapLoadBeforeShowingSpawnMenu());
                return;
            }

            if (ui.TDMSpawnMenu != null)
                ui.TDMSpawnMenu.SetActive(false);
            if (ui.DMSpawnMenu != null)
                ui.DMSpawnMenu.SetActive(false);

            StartRoleBasedSpawn();
        }

        /// <summary>
        /// Waits up to 20 unscaled seconds, then calls ShowSpawnMenu again, which repeats all of
        /// its checks.
        /// </summary>
        private System.Collections.IEnumerator WaitForMapLoadBeforeShowingSpawnMenu()
        {
            float elapsed = 0f;
            while (elapsed < 20f && GameManager.instance != null && GameManager.instance.IsMapLoadingScreenActive())
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            _spawnMenuRetryRoutine = null;
            if (GameManager.instance != null && !GameManager.instance.IsMapLoadingScreenActive())
                ShowSpawnMenu();
            else
                Debug.LogError("[New2027] Spawn menu was not shown because the map loading screen did not close.");
        }

        private void OnPlayerRespawn()
        {
            StartRoleBasedSpawn();
        }

        /// <summary>
        /// A non-forced spawn, so a player already alive on the team for their role is left alone.
        /// </summary>
        public static void ApplyLocalRoleTeam()
        {
            New2027MadSantaGameLogic logic = GameManager.instance != null
                ? GameManager.instance.GetComponentInChildren<New2027MadSantaGameLogic>(true)
                : null;
            if (logic != null)
                logic.StartRoleBasedSpawn();
        }

        /// <summary>
        /// Returns false only when the mode is inactive, letting the caller handle the respawn.
        /// Otherwise it returns true, even if the logic component is missing.
        /// </summary>
        public static bool TryRespawnLocalPlayer()
        {
            if (!New2027MadSantaMode.IsActive)
                return false;

            GameManager gm = GameManager.instance;
            New2027MadSantaGameLogic logic = gm != null
                ? gm.GetComponentInChildren<New2027MadSantaGameLogic>(true)
                : null;
            if (logic == null)
            {
                Debug.LogError("[New2027] Cannot respawn: game logic is missing.");
                return true;
            }

            logic.QueueLocalRespawn();
            return true;
        }

        /// <summary>
        /// Only one respawn wait runs at a time; extra requests are dropped while it is pending.
        /// </summary>
        private void QueueLocalRespawn()
        {
            if (_respawnRetryRoutine == null)
                _respawnRetryRoutine = StartCoroutine(WaitForRespawnReady());
        }

        /// <summary>
        /// Polls each frame for up to 45 unscaled seconds until the match is active, not ended,
        /// spawnable, past the loading screen and has role state, then forces a spawn.
        /// </summary>
        private System.Collections.IEnumerator WaitForRespawnReady()
        {
            float elapsed = 0f;
            const float timeout = 45f;
            while (elapsed < timeout)
            {
                GameManager gm = GameManager.instance;
                if (gm != null
                    && !gm.MatchEnded
                    && gm.MatchActive
                    && gm.CanSpawn
                    && !gm.IsMapLoadingScreenActive()
                    && New2027MadSantaMode.HasServerRoleState)
                {
                    _respawnRetryRoutine = null;
                    StartRoleBasedSpawn(forceRespawn: true);
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            _respawnRetryRoutine = null;
            Debug.LogError("[New2027] Death respawn could not start: role state or map spawn readiness was not restored within 45 seconds.");
        }

        /// <summary>
        /// Maps the role to a team, blue for Santa and red for hunters. Unless forced, it does
        /// nothing when the player is already alive on that team in both PlayerStats and
        /// GameManager. A forced call cancels a pending spawn and starts a fresh one.
        /// </summary>
        private void StartRoleBasedSpawn(bool forceRespawn = false)
        {
            if (!New2027MadSantaMode.HasServerRoleState)
                return;

            GameManager gm = GameManager.instance;
            if (gm == null || !gm.CanSpawn || gm.MatchEnded)
                return;

            MultiplayerTeams.Team desiredTeam = New2027MadSantaMode.IsLocalSanta
                ? MultiplayerTeams.Team.blue
                : MultiplayerTeams.Team.red;
            GameObject playerObj = MultiplayerNetwork.player != null
                ? MultiplayerNetwork.player.TagObject as GameObject
                : null;
            PlayerStats stats = playerObj != null ? playerObj.GetComponent<PlayerStats>() : null;
            if (!forceRespawn
                && playerObj != null
                && stats != null
                && stats.isAlive
                && gm.IsAlive
                && stats.PlayerTeam == desiredTeam
                && gm.CurrentTeam == desiredTeam)
            {
                return;
            }

            gm.CurrentTeam = desiredTeam;
            // HasTeam and IsAlive stay false until OnPlayerSpawn sets them after the spawn
            // completes.
            gm.HasTeam = false;
            gm.IsAlive = false;

            if (forceRespawn && _roleSpawnRoutine != null)
            {
                StopCoroutine(_roleSpawnRoutine);
                _roleSpawnRoutine = null;
            }

            if (_roleSpawnRoutine == null)
                _roleSpawnRoutine = StartCoroutine(SpawnForCurrentRole());
        }

        /// <summary>
        /// Runs only until the first spawn. It spawns at once when GameManager allows it, and
        /// otherwise starts one retry coroutine.
        /// </summary>
        public void EnsureInitialRoleSpawn()
        {
            if (_hasSpawnedLocalPlayer || !New2027MadSantaMode.HasServerRoleState)
                return;

            GameManager gm = GameManager.instance;
            if (gm == null || gm.MatchEnded)
                return;

            if (gm.CanSpawn && !gm.IsMapLoadingScreenActive())
            {
                StartRoleBasedSpawn();
                return;
            }

            if (_initialRoleSpawnRetryRoutine == null)
                _initialRoleSpawnRetryRoutine = StartCoroutine(WaitForInitialRoleSpawnReady());
        }

        /// <summary>
        /// The loop also stops if a spawn happens elsewhere or role state is lost; the error is
        /// logged only if neither happened.
        /// </summary>
        private System.Collections.IEnumerator WaitForInitialRoleSpawnReady()
        {
            float elapsed = 0f;
            const float timeout = 45f;
            while (elapsed < timeout && !_hasSpawnedLocalPlayer && New2027MadSantaMode.HasServerRoleState)
            {
                GameManager gm = GameManager.instance;
                if (gm != null && !gm.MatchEnded && gm.CanSpawn && !gm.IsMapLoadingScreenActive())
                {
                    StartRoleBasedSpawn();
                    _initialRoleSpawnRetryRoutine = null;
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            _initialRoleSpawnRetryRoutine = null;
            if (!_hasSpawnedLocalPlayer && New2027MadSantaMode.HasServerRoleState)
                Debug.LogError("[New2027] Initial spawn could not start: game/map did not become spawn-ready within 45 seconds.");
        }

        /// <summary>
        /// Waits one frame, so several requests in the same frame lead to one spawn, then checks
        /// everything again because it may have changed. The handle is cleared first so a later
        /// request can start a new coroutine.
        /// </summary>
        private System.Collections.IEnumerator SpawnForCurrentRole()
        {
            yield return null;
            _roleSpawnRoutine = null;

            GameManager gm = GameManager.instance;
            if (gm == null || !gm.CanSpawn || gm.MatchEnded
                || !New2027MadSantaMode.HasServerRoleState
                || MultiplayerNetwork.player == null)
            {
                yield break;
            }

            MultiplayerTeams.Team roleTeam = New2027MadSantaMode.IsLocalSanta
                ? MultiplayerTeams.Team.blue
                : MultiplayerTeams.Team.red;
            gm.CurrentTeam = roleTeam;
            TeamExtensions.SetTeam(MultiplayerNetwork.player, roleTeam);
            // The pending Santa position is used only when the local player is Santa; otherwise it
            // stays pending for a later Santa spawn.
            bool usePendingSantaSpawn = _hasPendingSantaSpawn && New2027MadSantaMode.IsLocalSanta;
            if (usePendingSantaSpawn)
                _hasPendingSantaSpawn = false;

            gm.SpawnPlayer(
                roleTeam == MultiplayerTeams.Team.blue ? "blue" : "red",
                usePendingSantaSpawn ? (Vector3?)_pendingSantaSpawn : null
            );
        }

        /// <summary>
        /// Marks the first spawn done, sets the team and alive flags, and restores the combat HUD.
        /// Cursor lock and control release happen only when the game is not paused. The current
        /// role is then applied to the player's stats, or to null if none is found.
        /// </summary>
        private void OnPlayerSpawn()
        {
            _hasSpawnedLocalPlayer = true;

            GameManager gm = GameManager.instance;
            InGameUI ui = InGameUI.instance;
            if (gm == null || ui == null)
                return;

            MultiplayerTeams.Team roleTeam = New2027MadSantaMode.IsLocalSanta
                ? MultiplayerTeams.Team.blue
                : MultiplayerTeams.Team.red;
            gm.CurrentTeam = roleTeam;
            gm.HasTeam = true;
            gm.IsAlive = true;
            // MatchActive is switched back on only if the match has not ended.
            if (!gm.MatchEnded)
            {
                gm.MatchActive = true;
            }
            TeamExtensions.SetTeam(MultiplayerNetwork.player, roleTeam);
            ui.SetTeamHealthColors(roleTeam);

            if (ui.DMSpawnMenu != null)
                ui.DMSpawnMenu.SetActive(false);
            if (ui.TDMSpawnMenu != null)
                ui.TDMSpawnMenu.SetActive(false);
            if (ui.ServerInfoPanel != null)
                ui.ServerInfoPanel.SetActive(false);
            if (ui.TimerScoreHolder != null)
                ui.SetTimerScoreHolderVisible(true);
            if (ui.PlayerHUDPanel != null)
                ui.PlayerHUDPanel.SetActive(true);
            ui.SetPlayerHudDeathMode(false);
            ui.RestoreCombatHudAfterAlive();
            ui.ApplySharedCombatControlsAfterSpawn();

            ui.CanPause = true;
            if (!ui.Paused)
            {
                gm.SetCursorLock(true);
                if (PlayerInputManager.instance != null)
                    PlayerInputManager.instance.FreezePlayerControls = false;
            }

            GameObject playerObj = MultiplayerNetwork.player.TagObject as GameObject;
            New2027MadSantaMode.ApplyCurrentRole(playerObj != null ? playerObj.GetComponent<PlayerStats>() : null);
        }

        /// <summary>
        /// The zone is switched off before the null checks, so it goes off even without a UI. The
        /// rest runs until BeginMatchEndUiFlow reports it started; if it returns false, a later
        /// event tries again.
        /// </summary>
        private void GameTypeEndGame()
        {
            Set2027ZoneActive(false);

            GameManager gm = GameManager.instance;
            InGameUI ui = InGameUI.instance;
            if (gm == null || ui == null || _endUiStarted) return;

            _gameEnded = true;
            gm.CanSpawn = false;
            gm.IsAlive = false;
            gm.MatchActive = false;
            gm.CurrentTeam = MultiplayerTeams.Team.none;
            gm.HasTeam = false;
            gm.InVehicle = false;
            if (PlayerInputManager.instance != null)
                PlayerInputManager.instance.FreezePlayerControls = true;
            _endUiStarted = ui.BeginMatchEndUiFlow();
        }
    }
}
