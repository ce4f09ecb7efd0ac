/*
 * Picks which match-mode components run and builds the mode and map selection UI for GameManager.
 * InitializeUI and RefreshGameModeButtonsUI locate the GameModesCanvas, cache its ScrollRect and
 * content in uiCanvas, mapsScrollView and mapsContent, then SetupGameModeButtons wires each mode
 * button to SetGameTypeByButtonName. UpdateMapsScrollView rebuilds the map cards from
 * CurrentGameType.availableMapIndices, and GetCurrentGameTypeWhenReady sets CurrentGameType from
 * the room's "gm" property. RetryInitGameTypeWhenReady polls IsReadyToInitGameType before calling
 * InitGameType, and SetBehavioursOnGameTypeHolder switches mode components under the
 * GameTypeHolder child on or off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


namespace TallaFen.TS.Gameplay 
{
    public partial class GameManager : MultiplayerBehaviour
    {
        /// <summary>
        /// Disables every GameTypeBehaviour in GameTypeList before enabling the current one, so at
        /// most the current mode's behaviour is left enabled; if the current type has no behaviour,
        /// every mode ends up disabled.
        /// </summary>
        private void UpdateGameTypeUI()
        {
            // When this branch runs CurrentGameType is null, so the message always prints "null".
            if (CurrentGameType == null)
            {
                Debug.LogError($"[GameManager] ❌ Неизвестный режим игры: {CurrentGameType?.GameTypeLoadName ?? "null"}");
                return;
            }

            // Отключаем все режимы сначала
            foreach (var gameType in GameTypeList)
            {
                if (gameType.GameTypeBehaviour != null)
                {
                    gameType.GameTypeBehaviour.enabled = false;
                    Debug.Log($"[GameManager] ✓ Отключен режим: {gameType.GameTypeLoadName}");
                }
            }

            // Автопоиск компонента для BM (BombModeGameLogic)
            if (CurrentGameType.GameTypeLoadName == "BM" && CurrentGameType.GameTypeBehaviour == null)
            {
                // FindAnyObjectByType gives no guarantee which instance is returned when several
                // exist. GameType is a reference type, so the assignment stays on the shared
                // GameType object and later calls skip this search.
                var bmLogic = UnityEngine.Object.FindAnyObjectByType<BombModeGameLogic>();
                if (bmLogic != null) 
                {
                    CurrentGameType.GameTypeBehaviour = bmLogic;
                    Debug.Log("[GameManager] [FIX] BombModeGameLogic найден и назначен!");
                }
                else
                {
                    Debug.LogError("[GameManager] [FIX] Не найден компонент BombModeGameLogic в сцене!");
                }
            }

            // Включаем нужный режим
            if (CurrentGameType.GameTypeBehaviour != null)
            {
                CurrentGameType.GameTypeBehaviour.enabled = true;
                Debug.Log($"[GameManager] ✓ Включен режим: {CurrentGameType.GameTypeLoadName}");
            }
            else
            {
                Debug.LogError($"[GameManager] ❌ Неизвестный режим игры: {CurrentGameType.GameTypeLoadName}");
            }
        }

        /// <summary>
        /// Returns before touching mapsScrollView or mapsContent when no canvas is found, so
        /// earlier cached values stay as they were.
        /// </summary>
        void InitializeUI()
        {
            Debug.Log("Начинаем поиск UI элементов...");
            uiCanvas = ResolveGameModesCanvas();
            if (uiCanvas == null)
            {
                Debug.LogWarning("[GameManager] GameModesCanvas не найден — кнопки режимов не будут работать");
                return;
            }

            // Passing true includes inactive children, so the first ScrollRect is found even while
            // the canvas is hidden; it and its content are then forced active so the map cards can
            // show.
            mapsScrollView = uiCanvas.GetComponentInChildren<UnityEngine.UI.ScrollRect>(true);
            if (mapsScrollView != null)
            {
                mapsScrollView.gameObject.SetActive(true);
                mapsContent = mapsScrollView.content;
                if (mapsContent != null)
                {
                    mapsContent.gameObject.SetActive(true);
                }
            }

            SetupGameModeButtons();
        }

        /// <summary>
        /// Lookup in three steps, stopping at the first hit: the Menu singleton, a name search
        /// through the active scene's hierarchy, then every loaded Canvas by name.
        /// </summary>
        GameObject ResolveGameModesCanvas()
        {
            if (TallaFen.TS.UI.Menu.Instance != null)
            {
                GameObject fromMenu = TallaFen.TS.UI.Menu.Instance.GetGameModesCanvas();
                if (fromMenu != null)
                    return fromMenu;
            }

            GameObject dontDestroy = FindGameObjectInScene("GameModesCanvas");
            if (dontDestroy != null)
                return dontDestroy;

            // Resources.FindObjectsOfTypeAll also returns inactive objects and objects outside the
            // active scene, which the hierarchy search above cannot reach.
            Canvas[] allCanvases = Resources.FindObjectsOfTypeAll<Canvas>();
            foreach (Canvas canvas in allCanvases)
            {
                if (canvas != null && canvas.gameObject.name == "GameModesCanvas")
                    return canvas.gameObject;
            }
            return null;
        }

        /// <summary>Повторно вешает обработчики на кнопки режимов.</summary>
        public void RefreshGameModeButtonsUI()
        {
            // The canvas is resolved again on every call, but the scroll view is only looked up
            // again when the cached reference is null or destroyed (Unity's == treats destroyed
            // objects as null).
            uiCanvas = ResolveGameModesCanvas();
            if (uiCanvas == null)
            {
                Debug.LogWarning("[GameManager] RefreshGameModeButtonsUI: GameModesCanvas не найден");
                return;
            }

            if (mapsScrollView == null)
            {
                mapsScrollView = uiCanvas.GetComponentInChildren<UnityEngine.UI.ScrollRect>(true);
                if (mapsScrollView != null)
                    mapsContent = mapsScrollView.content;
            }

            SetupGameModeButtons();
            // Map cards are rebuilt only once a mode has been chosen, since they come from that
            // mode's map list.
            if (CurrentGameType != null)
                UpdateMapsScrollView();
        }

        /// <summary>
        /// Walks each root of the active scene in order and returns the first object whose name
        /// matches exactly, or null.
        /// </summary>
        GameObject FindGameObjectInScene(string objectName)
        {
            Scene activeScene = SceneManager.GetActiveScene();
            GameObject[] rootObjects = activeScene.GetRootGameObjects();

            foreach (GameObject rootObject in rootObjects)
            {
                Transform foundObject = FindInChildrenRecursive(rootObject.transform, objectName);
                if (foundObject != null)
                {
                    return foundObject.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search: the parent itself is tested before its children, and the
        /// first match in child order wins.
        /// </summary>
        Transform FindInChildrenRecursive(Transform parent, string objectName)
        {
            if (parent.name == objectName)
            {
                return parent;
            }

            foreach (Transform child in parent)
            {
                Transform found = FindInChildrenRecursive(child, objectName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        void SetupGameModeButtons()
        {
            if (uiCanvas == null) return;

            // Buttons are matched by exact GameObject name; when two share a name, the first one
            // in GetComponentsInChildren order is used.
            Button[] allButtons = uiCanvas.GetComponentsInChildren<Button>(true);
            foreach (var gameType in GameTypeList)
            {
                if (gameType == null || string.IsNullOrEmpty(gameType.buttonName))
                    continue;

                Button btn = allButtons.FirstOrDefault(b => b != null && b.gameObject.name == gameType.buttonName);
                if (btn == null)
                {
                    Debug.LogWarning("[GameManager] Кнопка режима не найдена на GameModesCanvas: " + gameType.buttonName);
                    continue;
                }

                // RemoveAllListeners drops only listeners added at runtime, so repeated calls from
                // RefreshGameModeButtonsUI do not stack click handlers; listeners set in the
                // Inspector remain.
                btn.onClick.RemoveAllListeners();
                // The name is copied when the button is wired, so the handler uses this string
                // even if gameType.buttonName changes later.
                string capturedButtonName = gameType.buttonName;
                btn.onClick.AddListener(() =>
                {
                    PlayerStatusManager.PlayUIClickSound();
                    SetGameTypeByButtonName(capturedButtonName);
                });
            }
        }

        public void UpdateMapsScrollView()
        {
            if (CurrentGameType == null)
            {
                return;
            }

            if (CurrentGameType.availableMapIndices == null)
            {
                Debug.LogError($"availableMapIndices is null для режима {CurrentGameType.GameTypeFullName}!");
                return;
            }

            // A missing content container gets one retry through InitializeUI, which also rewires
            // the mode buttons; if it is still null, no cards are built.
            if (mapsContent == null)
            {
                Debug.LogError("mapsContent is null! Пытаемся переинициализировать UI...");
                InitializeUI();
                if (mapsContent == null)
                {
                    Debug.LogError("mapsContent всё ещё null после переинициализации!");
                    return;
                }
            }

            // Read once, so every card built in this pass has the same lock state.
            bool mapPickLocked = CasualMatchmakingMapPickDisabled;

            // The scroll view itself is always made visible and interactive; the lock is applied
            // per card below.
            if (mapsScrollView != null)
            {
                mapsScrollView.enabled = true;
                var canvasGroup = mapsScrollView.GetComponent<CanvasGroup>();
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = 1f;
                    canvasGroup.interactable = true;
                    canvasGroup.blocksRaycasts = true;
                }
            }

            Debug.Log($"Начинаем обновление карт для режима {CurrentGameType.GameTypeFullName}. " +
                      $"Доступно карт: {CurrentGameType.availableMapIndices.Length} mmLock={mapPickLocked}");

            // Destroy is deferred to the end of the frame, so the old children still exist while
            // this loop runs and the new cards are added.
            foreach (Transform child in mapsContent)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            foreach (int mapIndex in CurrentGameType.availableMapIndices)
            {
                // Indices outside MapList are skipped with no log; with MapList.Length 5 and
                // indices {0, 3, 7}, only two cards are built.
                if (mapIndex >= 0 && mapIndex < MapList.Length)
                {
                    MapSettings map = MapList[mapIndex];

                    // The prefab is loaded from Resources once and cached in
                    // cachedMapButtonPrefab; if loading fails, the method returns and keeps only
                    // the cards built so far.
                    if (cachedMapButtonPrefab == null)
                    {
                        cachedMapButtonPrefab = Resources.Load<GameObject>(mapButtonPrefabPath);
                        if (cachedMapButtonPrefab == null)
                        {
                            Debug.LogError($"Не удалось загрузить префаб карты по пути: {mapButtonPrefabPath}");
                            return;
                        }
                    }

                    GameObject mapButton = UnityEngine.Object.Instantiate(cachedMapButtonPrefab, mapsContent);
                    if (mapButton == null)
                    {
                        Debug.LogError("Не удалось создать префаб карты!");
                        return;
                    }

                    // A card without MapSelectionCardView gets one added, and
                    // ResolveMissingReferences is called before any of its references are read.
                    UI.MapSelectionCardView cardView = mapButton.GetComponent<UI.MapSelectionCardView>();
                    if (cardView == null)
                        cardView = mapButton.AddComponent<UI.MapSelectionCardView>();

                    cardView.ResolveMissingReferences();
                    Image mapImage = cardView.LogoImage;
                    if (mapImage != null && map.MapLoadImage != null)
                        mapImage.sprite = map.MapLoadImage;

                    Text mapNameText = cardView.MapNameText;
                    if (mapNameText != null)
                        mapNameText.text = map.MapName;

                    Button selectButton = cardView.SelectButton;
                    if (selectButton != null)
                    {
                            int currentMapIndex = mapIndex;
                            // When map picking is locked, the button is made non-interactive and
                            // gets no click handler.
                            selectButton.interactable = !mapPickLocked;
                            if (!mapPickLocked)
                            {
                                // Clicking shows this card's SelectedToggle and then selects the
                                // map; toggles on other cards are not hidden here.
                                selectButton.onClick.AddListener(() =>
                                {
                                    PlayerStatusManager.PlayUIClickSound();
                                    if (cardView.SelectedToggle != null)
                                        cardView.SelectedToggle.gameObject.SetActive(true);
                                    SelectMapByIndex(currentMapIndex);
                                });
                            }
                    }

                    CanvasGroup cg = mapButton.GetComponent<CanvasGroup>();
                    if (cg == null)
                        cg = mapButton.AddComponent<CanvasGroup>();
                    // Locked cards are dimmed to 0.45 alpha and stop taking clicks and raycasts;
                    // unlocked cards are fully opaque and interactive.
                    cg.alpha = mapPickLocked ? 0.45f : 1f;
                    cg.interactable = !mapPickLocked;
                    cg.blocksRaycasts = !mapPickLocked;

                    // Every new card starts with its selection marker hidden.
                    Image selectedToggle = cardView.SelectedToggle;
                    if (selectedToggle != null)
                        selectedToggle.gameObject.SetActive(false);
                }
            }
        }

        public void SetTimeLimit(int index)
        {
            // index must lie within TimeLimits; it is used without a bounds check.
            GameTimeLimit = TimeLimits[index];
        }

        public void DisplayErrorMessage(string ErrorText)
        {
            ErrorMessagePanel.SetActive(true);
            ErrorMessageText.text = ErrorText;
        }

        public void GetCurrentGameType()
        {
            // The coroutine runs on this GameManager, so it stops if this object is disabled or
            // destroyed.
            StartCoroutine(GetCurrentGameTypeWhenReady());
        }

        IEnumerator GetCurrentGameTypeWhenReady()
        {
            // Waits for the "InGameUICanvas" UI scene, passing 15f, before reading room
            // properties.
            yield return UI.InGameUISceneBridge.EnsureInGameUISceneLoadedCoroutine("InGameUICanvas", 15f);

            if (MultiplayerNetwork.room == null)
            {
                Debug.LogError("[fix_room] GetCurrentGameTypeWhenReady: MultiplayerNetwork.room is null!");
                yield break;
            }

            if (MultiplayerNetwork.room.CustomProperties == null ||
                !MultiplayerNetwork.room.CustomProperties.ContainsKey("gm"))
            {
                Debug.LogError("[fix_room] GetCurrentGameTypeWhenReady: room без 'gm'");
                yield break;
            }

            // The "gm" value is compared case-insensitively with each type's load name and full
            // name; the first match wins.
            for (int i = 0; i < GameTypeList.Length; i++)
            {
                GameType gameType = GameTypeList[i];
                if (gameType == null)
                    continue;

                string gmValue = MultiplayerNetwork.room.CustomProperties["gm"].ToString();
                if (string.Equals(gameType.GameTypeLoadName, gmValue, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(gameType.GameTypeFullName, gmValue, StringComparison.OrdinalIgnoreCase))
                {
                    CurrentGameType = gameType;
                    break;
                }
            }

            // A "new2027" value replaces any match from the list with an alias GameType.
            if (string.Equals(MultiplayerNetwork.room.CustomProperties["gm"]?.ToString(), "new2027", StringComparison.OrdinalIgnoreCase))
            {
                CurrentGameType = CreateNew2027GameTypeAlias();
            }

            // When nothing matches, CurrentGameType keeps its previous value, so this error is
            // logged only if it was already null.
            if (CurrentGameType != null)
            {
                // The loading screen is hidden only when no controlled map load is active and no
                // map scene coroutine is running.
                if (!_controlledMapLoadActive && mapSceneLoadCoroutine == null)
                    SetLoadingScreenActive(false, null);
            }
            else
            {
                Debug.LogError("[fix_room] GetCurrentGameTypeWhenReady: Failed to set CurrentGameType!");
            }
        }

        /// <summary>
        /// Checks run in order (room, current map, map scene active, loading screen); the first one
        /// that fails logs its reason and returns false.
        /// </summary>
        bool IsReadyToInitGameType()
        {
            if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.room == null)
            {
                Debug.LogWarning($"[fix_room] InitGameType skip: inRoom={MultiplayerNetwork.inRoom}");
                return false;
            }

            if (CurrentMap == null)
            {
                Debug.LogWarning("[fix_room] InitGameType skip: CurrentMap=null");
                return false;
            }

            if (!IsMapSceneAlreadyActive(CurrentMap.MapName))
            {
                Debug.LogWarning($"[fix_room] InitGameType skip: map '{CurrentMap.MapName}' != active '{SceneManager.GetActiveScene().name}'");
                return false;
            }

            if (IsMapLoadingScreenActive())
            {
                Debug.LogWarning("[fix_room] InitGameType skip: loading screen active");
                return false;
            }

            return true;
        }

        IEnumerator RetryInitGameTypeWhenReady()
        {
            // Polls every 0.25 seconds for up to 24 attempts, about 6 seconds in total, before
            // giving up.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                yield return new WaitForSeconds(0.25f);

                // Ends early once _gameTypeInitApplied is set.
                if (_gameTypeInitApplied)
                {
                    // Every exit path clears _initGameTypeRetryRoutine, so the field no longer
                    // refers to a finished routine.
                    _initGameTypeRetryRoutine = null;
                    yield break;
                }

                if (CurrentGameType != null && IsReadyToInitGameType())
                {
                    Debug.Log("[fix_room] InitGameType retry: room/map ready");
                    InitGameType();
                    _initGameTypeRetryRoutine = null;
                    yield break;
                }
            }

            Debug.LogWarning("[fix_room] InitGameType retry exhausted");
            _initGameTypeRetryRoutine = null;
        }

        Transform GetGameTypeHolderTransform()
        {
            // Re-finds the holder when the cache is empty or destroyed; transform.Find with a
            // plain name searches direct children only.
            if (_gameTypeHolder == null || !_gameTypeHolder)
                _gameTypeHolder = transform.Find("GameTypeHolder");
            return _gameTypeHolder;
        }

        public void EnsureGameTypeHolderActive()
        {
            Transform holder = GetGameTypeHolderTransform();
            if (holder == null)
            {
                Debug.LogWarning("[BOM_LOGS] GameTypeHolder не найден под GameManager.");
                return;
            }

            // activeSelf ignores parents, so this only switches on the holder's own active flag.
            if (!holder.gameObject.activeSelf)
            {
                holder.gameObject.SetActive(true);
                Debug.Log("[BOM_LOGS] GameTypeHolder включён (был выключен).");
            }
        }

        /// <summary>
        /// An empty or unknown load name turns every flag off, which disables all of the mode
        /// components below.
        /// </summary>
        void SetBehavioursOnGameTypeHolder(string activeLoadName)
        {
            EnsureGameTypeHolderActive();

            Transform holder = GetGameTypeHolderTransform();
            if (holder == null)
                return;

            bool wantTDM = activeLoadName == "TDM";
            bool wantBomb = activeLoadName == "BM" || activeLoadName == "BMNO" || activeLoadName == "BombMode";
            bool wantStalker = activeLoadName == "SG" || string.Equals(activeLoadName, "Stalker", StringComparison.OrdinalIgnoreCase);
            bool wantNew2027MS = string.Equals(activeLoadName, "new2027", StringComparison.OrdinalIgnoreCase);

            // Passing true includes components on inactive children of the holder.
            foreach (var tdm in holder.GetComponentsInChildren<TDM>(true))
            {
                if (tdm == null) continue;
                if (wantTDM)
                {
                    // An already enabled TDM is disabled and then enabled again, so Unity calls
                    // its OnDisable and OnEnable and the component restarts.
                    if (tdm.enabled) tdm.enabled = false;
                }
                tdm.enabled = wantTDM;
            }

            foreach (var bomb in holder.GetComponentsInChildren<BombManager>(true))
                if (bomb != null) bomb.enabled = wantBomb;
            foreach (var stalker in holder.GetComponentsInChildren<StalkerManager>(true))
                if (stalker != null) stalker.enabled = wantStalker;
            // The explosion damage profile follows the bomb mode flag.
            foreach (var bombProfile in holder.GetComponentsInChildren<BombExplosionDamageProfile>(true))
                if (bombProfile != null) bombProfile.enabled = wantBomb;
            foreach (var ms in holder.GetComponentsInChildren<New2027MadSantaGameLogic>(true))
            {
                if (ms == null) continue;
                if (wantNew2027MS)
                {
                    // Same disable-then-enable restart as TDM for the New2027MadSantaGameLogic
                    // component.
                    if (ms.enabled) ms.enabled = false;
                }
                ms.enabled = wantNew2027MS;
            }
        }

        /// <summary>Выключить все поведения матча на GameTypeHolder.</summary>
        public void ResetAllGameTypeBehaviours()
        {
            // Clears the holder components and then each GameType's own behaviour; as a side
            // effect, SetBehavioursOnGameTypeHolder activates the holder.
            SetBehavioursOnGameTypeHolder("");
            foreach (var gt in GameTypeList)
            {
                if (gt?.GameTypeBehaviour != null)
                {
                    gt.GameTypeBehaviour.enabled = false;
                }
            }
        }

        public void ResetPlaySessionState(bool force = false)
        {
            // Skipped while the match-end screen is blocking spawns, unless force is true.
            if (!force && IsMatchEndUiBlockingSpawn())
            {
                Debug.Log("[GameManager] ResetPlaySessionState пропущен — на экране итоги матча");
                return;
            }
            MatchEnded = false;
            _serverGameOverHandled = false;
            _mapVoteUiStarted = false;
            _cachedMapVoteActive = false;
            // Besides clearing the match and map-vote flags, the cached vote winner index is set
            // to -1.
            _cachedMapVoteWinnerIndex = -1;

            UI.InGameUI inGame = UI.InGameUI.GetActiveInstance();
            if (inGame != null)
            {
                // The active in-game UI also resets its match-end flow and results panel for the
                // next match.
                inGame.ResetMatchEndFlow(true);
                if (inGame.endGameResultsPanel != null)
                    inGame.endGameResultsPanel.ResetForNewMatch();
            }
        }
    }
}
