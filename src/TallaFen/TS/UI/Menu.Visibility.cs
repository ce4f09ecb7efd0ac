/*
 * Keeps one menu UI alive across scene loads and decides when it is shown. Awake keeps only the
 * first instance, moves the topmost object of its hierarchy into DontDestroyOnLoad and subscribes
 * to scene loads. Each non-additive load shows the tree on "MainMenu", where scene-bound UI is
 * rebound, and hides it on "Loading" and game maps. The tree is shown and hidden by activating or
 * deactivating that root, with canvas enabled states and sort orders cached for restoring. During
 * a paused match the menu can be layered over the pause panel by raising its canvas sort orders,
 * and LateUpdate keeps the tree hidden on maps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Accounts;
using System.Linq;
using UnityEngine.Networking;
using Newtonsoft.Json;
using SimpleFileBrowser;
using UnityEngine.SceneManagement;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Each forwarding property returns null when its bindings object is missing, and the
        /// friends ones also return null when PanelBindings is null, so callers must null-check the
        /// result.
        /// </summary>
        public InputField botCountInputField { get => serverCreationPanelBindings != null ? serverCreationPanelBindings.BotCountInputField : null; }
        public Button createServerConfirmButton { get => serverCreationPanelBindings != null ? serverCreationPanelBindings.CreateServerConfirmButton : null; }
        public GameObject privateSettingsControllerRoom { get => serverCreationPanelBindings != null ? serverCreationPanelBindings.PrivateSettingsControllerRoom : null; }
        public GameObject friendsTabController { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FriendsTabController : null; }
        public GameObject findFriendsTabController { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FindFriendsTabController : null; }
        public GameObject requestsTabController { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.RequestsTabController : null; }
        public GameObject blockedTabController { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.BlockedTabController : null; }
        public Button friendsTabButton { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FriendsTabButton : null; }
        public Button findFriendsTabButton { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FindFriendsTabButton : null; }
        public Button requestsTabButton_Friends { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.RequestsTabButton : null; }
        public Button blockedTabButton { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.BlockedTabButton : null; }
        public Text friendsTabText { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FriendsTabText : null; }
        public Text findFriendsTabText { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FindFriendsTabText : null; }
        public Text requestsTabText_Friends { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.RequestsTabText : null; }
        public Text blockedTabText { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.BlockedTabText : null; }
        public Image friendsTabImage { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FriendsTabImage : null; }
        public Image findFriendsTabImage { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FindFriendsTabImage : null; }
        public Image requestsTabImage_Friends { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.RequestsTabImage : null; }
        public Image blockedTabImage { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.BlockedTabImage : null; }
        public InputField findFriendSearchInputField { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FindFriendSearchInputField : null; }
        public Button findFriendSearchButton { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FindFriendSearchButton : null; }
        public Transform findFriendsListContent { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FindFriendsListContent : null; }
        public GameObject findFriendRowViewPrefab { get => friendsPanelController != null ? friendsPanelController.PanelBindings?.FindFriendRowViewPrefab : null; }

        public bool IsLobbyLeader => isLobbyLeader;
        public bool IsUiAnimating => isAnimating;
        public bool NotificationsEnabled => notificationsEnabled;
        public GameObject CurrentPanel => currentPanel;

        /// <summary>
        /// Setting the panel also resets that panel's scroll positions, so a reopened panel starts
        /// from the top rather than where it was left.
        /// </summary>
        public void SetCurrentPanel(GameObject panel)
        {
            currentPanel = panel;
            ResetPanelScrollPositions(panel);
        }

        public void HideAllPanelsPublic() => HideAllPanels();

        public void AnimatePanelTransitionPublic(GameObject from, GameObject to, bool slideRight) =>
            AnimatePanelTransition(from, to, slideRight, false);

        // Дубликат Menu в сцене MainMenu уничтожает себя, если Instance уже
        // указывает на перенесённый в DontDestroyOnLoad Menu.
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Debug.Log("[Menu] Дубликат в сцене MainMenu — уничтожаем (активен DDOL Menu).");
                Destroy(gameObject);
                return;
            }

            // The server-creation inputs are captured once at startup so that
            // ResetTransientMenuState can put them back after each return to the menu.
            Instance = this;
            _initialServerNameInput = serverNameInputField != null ? serverNameInputField.text : "";
            _initialBotCountInput = botCountInputField != null ? botCountInputField.text : "";
            _initialAddBotsToggle = addBotsToggle != null && addBotsToggle.isOn;
            // DontDestroyOnLoad is applied to the topmost ancestor because Unity only persists
            // root objects; persisting this component's own object would not carry the rest of the
            // menu tree.
            DontDestroyOnLoad(GetMenuTreeRoot());
            SceneManager.sceneLoaded += OnMenuSceneLoaded;
            EnsureFriendPopupBindingsFromSceneIfNeeded();
            EnsureProfileManagerBindingsFromSceneIfNeeded();
            RewireProfileUiButtons();
            ResolveGameModesCanvasReference();
            EnsureProfileController();
            EnsureProfileMediaBadgeBindings();
            EnsureInventoryController();
            EnsureClanController();
            // Applies visibility for the scene that is already active, so the tree is shown or
            // hidden at once rather than waiting for the next scene load.
            SyncMenuVisibilityToActiveScene();
        }

        private void OnMenuSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are ignored, so loading an extra scene on top of a map or the menu
            // never changes whether the menu is shown.
            if (mode == LoadSceneMode.Additive)
                return;

            ApplyMenuVisibilityForSceneName(scene.name);
            if (IsMenuSceneName(scene.name))
            {
                SetMenuRootVisible(true);
                RestoreMenuHomeState();
                SessionUiBootstrap.BootstrapMainMenuNow();
                // Both references are cleared so the Ensure calls below start from null and bind
                // to the objects of the newly loaded MainMenu, not to those of the previous one.
                profileManager = null;
                profileController = null;
                EnsureFriendPopupBindingsFromSceneIfNeeded();
                EnsureProfileManagerBindingsFromSceneIfNeeded();
                RewireProfileUiButtons();
                EnsureProfileController();
                EnsureProfileMediaBadgeBindings();
                WirePanelReferencesFromControllers();
                profileManager?.RebindSceneUi();
                profileController?.RebindOwnProfileUi();
                // Clan panels, game-mode buttons and match controllers are set up in coroutines,
                // so that work runs on later frames after the scene's own objects have started.
                StartCoroutine(InitClanPanels());
                StartAccountDataPreloadIfNeeded();
                FlushPendingRealtimeFriends(null);
                ResolveGameModesCanvasReference();
                StartCoroutine(DeferredWireGameModeButtons());
                StartCoroutine(DeferredRefreshMatchControllers());
            }
        }

        private static bool IsMenuSceneName(string sceneName) => sceneName == "MainMenu";

        /// <summary>
        /// Every scene name except these four counts as a game map, so a new non-map scene must be
        /// listed here or the menu will be hidden there and kept hidden by LateUpdate.
        /// </summary>
        private static bool IsGameMapSceneName(string sceneName) =>
            sceneName != "MainMenu" &&
            sceneName != "Loading" &&
            sceneName != "Icon_Workshop" &&
            sceneName != "Inspect";

        public void SyncMenuVisibilityToActiveScene()
        {
            ApplyMenuVisibilityForSceneName(SceneManager.GetActiveScene().name);
        }

        public static void SyncMenuVisibilityToActiveSceneIfPresent()
        {
            Instance?.SyncMenuVisibilityToActiveScene();
        }

        /// <summary>
        /// Destroying the tree root takes this component with it. Unity destroys it at the end of
        /// the frame.
        /// </summary>
        public static void DestroyPersistentInstanceForLoadingScene()
        {
            if (Instance == null) return;

            var root = Instance.GetMenuTreeRoot();
            if (root != null)
            {
                Debug.Log("[Menu] Удаляем DDOL-меню перед возвратом через Loading.");
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>
        /// "MainMenu" shows the tree, while "Loading" and every game map hide it. Because
        /// IsGameMapSceneName is true for all other names, only "Icon_Workshop" and "Inspect" leave
        /// the current visibility unchanged.
        /// </summary>
        private void ApplyMenuVisibilityForSceneName(string sceneName)
        {
            if (IsMenuSceneName(sceneName))
            {
                SetMenuRootVisible(true);
                return;
            }

            if (IsGameMapSceneName(sceneName) || sceneName == "Loading")
            {
                SetMenuRootVisible(false);
            }
        }

        /// <summary>
        /// Walks parent links up to the topmost transform and caches the result. Later calls return
        /// the cached object without walking again.
        /// </summary>
        private GameObject GetMenuTreeRoot()
        {
            if (_menuUiRootObject != null)
                return _menuUiRootObject;

            var t = transform;
            while (t.parent != null)
                t = t.parent;
            _menuUiRootObject = t.gameObject;
            return _menuUiRootObject;
        }

        /// <summary>
        /// Prefers a Canvas on this object, then the nearest Canvas above it, and falls back to the
        /// tree root when there is none.
        /// </summary>
        private GameObject GetMenuPersistRoot()
        {
            if (GetComponent<Canvas>() != null)
                return gameObject;

            Canvas ancestorCanvas = GetComponentInParent<Canvas>();
            return ancestorCanvas != null ? ancestorCanvas.gameObject : GetMenuTreeRoot();
        }

        private Transform GetMenuUiRootTransform()
        {
            if (_menuUiRootTransform == null)
                _menuUiRootTransform = GetMenuTreeRoot().transform;
            return _menuUiRootTransform;
        }

        /// <summary>
        /// Takes one snapshot of all canvases and raycasters under the root, inactive ones
        /// included. The two state arrays share the canvas indices. SetMenuRootVisible(true) clears
        /// the flag, so the snapshot is taken again each time the menu is shown.
        /// </summary>
        private void CacheMenuUiComponentsIfNeeded()
        {
            if (_menuUiComponentsCached)
                return;

            var t = GetMenuUiRootTransform();
            _menuCanvases = t.GetComponentsInChildren<Canvas>(true);
            _menuRaycasters = t.GetComponentsInChildren<GraphicRaycaster>(true);
            _menuCanvasSortOrders = new int[_menuCanvases.Length];
            _menuCanvasEnabledState = new bool[_menuCanvases.Length];
            for (int i = 0; i < _menuCanvases.Length; i++)
            {
                _menuCanvasSortOrders[i] = _menuCanvases[i].sortingOrder;
                _menuCanvasEnabledState[i] = _menuCanvases[i].enabled;
            }

            _menuUiComponentsCached = true;
        }

        public bool IsHiddenForGameplay => _menuHiddenForGameplay;
        public bool IsPauseOverlayFromGameplay => _pauseOverlayFromGameplay;

        /// <summary>
        /// Returns 0 when there are no live canvases. For example, canvases at orders 2 and 7 give
        /// 7, and an empty array leaves int.MinValue, which maps to 0.
        /// </summary>
        public int GetHighestCanvasSortOrder()
        {
            CacheMenuUiComponentsIfNeeded();

            int highest = int.MinValue;
            if (_menuCanvases != null)
            {
                foreach (Canvas canvas in _menuCanvases)
                {
                    if (canvas != null)
                        highest = Mathf.Max(highest, canvas.sortingOrder);
                }
            }

            return highest != int.MinValue ? highest : 0;
        }

        /// <summary>
        /// Acts only while the menu is marked hidden for gameplay, and deactivates the root only if
        /// something turned it back on.
        /// </summary>
        public void EnforceHiddenForGameplayIfNeeded()
        {
            if (!_menuHiddenForGameplay)
                return;

            var tree = GetMenuTreeRoot();
            if (tree.activeSelf)
            {
                _menuUiTemporarilyHidden = true;
                tree.SetActive(false);
            }
        }

        private void EnforceMenuInputBlocked()
        {
            EnforceHiddenForGameplayIfNeeded();
        }

        /// <summary>
        /// Always uses a CanvasGroup on the tree root, adding one if it is missing, and overwrites
        /// the inspector field so later code uses the same group.
        /// </summary>
        private CanvasGroup ResolveMenuVisibilityGroup()
        {
            var root = GetMenuUiRootTransform();
            var g = root.GetComponent<CanvasGroup>();
            if (g == null)
                g = root.gameObject.AddComponent<CanvasGroup>();
            if (menuVisibilityGroup != null && menuVisibilityGroup != g)
                Debug.LogWarning("[Menu] menuVisibilityGroup в инспекторе не на корне DDOL Menu — для скрытия в матче используем CanvasGroup на корне.");
            menuVisibilityGroup = g;
            return g;
        }

        private void SetMenuGraphicRaycastersEnabled(bool enabled)
        {
            CacheMenuUiComponentsIfNeeded();
            if (_menuRaycasters == null)
                return;
            foreach (GraphicRaycaster raycaster in _menuRaycasters)
            {
                if (raycaster != null)
                    raycaster.enabled = enabled;
            }
        }

        /// <summary>Dev-panel overlay: menu UI keeps drawing but does not consume clicks.</summary>
        public void SyncDevModMenuInputBlock(bool block)
        {
            // Returns early when the value is unchanged, so repeated calls with the same flag do
            // not touch the raycasters or the group.
            if (_devModMenuInputBlocked == block)
                return;
            _devModMenuInputBlocked = block;
            SetMenuGraphicRaycastersEnabled(!block);

            var g = ResolveMenuVisibilityGroup();
            if (g == null)
                return;

            if (block)
            {
                g.interactable = false;
                g.blocksRaycasts = false;
                return;
            }

            g.interactable = true;
            g.blocksRaycasts = true;
        }

        public void SetMenuRootVisible(bool visible)
        {
            // The hidden flag is set first, even when the root is already in the requested state,
            // because LateUpdate and EnforceHiddenForGameplayIfNeeded read it.
            _menuHiddenForGameplay = !visible;
            var root = GetMenuTreeRoot();
            if (!visible)
            {
                if (!root.activeSelf)
                    return;
                _menuUiTemporarilyHidden = true;
                root.SetActive(false);
                return;
            }

            if (!root.activeSelf)
            {
                _menuUiTemporarilyHidden = true;
                root.SetActive(true);
            }
            _menuUiTemporarilyHidden = false;
            // Clearing the cache flag forces a fresh snapshot of canvases and raycasters, because
            // the hierarchy may have changed while the tree was inactive.
            _menuUiComponentsCached = false;
            CacheMenuUiComponentsIfNeeded();
            // Profile bindings come from objects in the MainMenu scene, so they are rebound only
            // when that scene is active.
            if (SceneManager.GetActiveScene().name == "MainMenu")
            {
                EnsureProfileManagerBindingsFromSceneIfNeeded();
                RewireProfileUiButtons();
            }

            EnsureProfileController();
            if (SceneManager.GetActiveScene().name == "MainMenu")
                profileController?.RebindOwnProfileUi();
            EnsureFriendPopupBindingsFromSceneIfNeeded();
            FlushPendingRealtimeFriends(null);
            // The root CanvasGroup is reset to fully visible and interactive, which clears any
            // earlier dev-panel input block on the group.
            var g = ResolveMenuVisibilityGroup();
            if (g != null)
            {
                g.alpha = 1f;
                g.interactable = true;
                g.blocksRaycasts = true;
            }
            if (_menuCanvases != null)
            {
                // Puts each canvas back to its enabled state and sort order from the snapshot,
                // with the same index in the parallel arrays.
                for (int i = 0; i < _menuCanvases.Length; i++)
                {
                    Canvas c = _menuCanvases[i];
                    if (c == null) continue;
                    c.enabled = _menuCanvasEnabledState[i];
                    c.sortingOrder = _menuCanvasSortOrders[i];
                }
            }
            SetMenuGraphicRaycastersEnabled(true);
        }

        /// <summary>
        /// Opens the menu over the game only while the match is paused, and returns false
        /// otherwise.
        /// </summary>
        private bool PreparePauseOverlayFromGameplay()
        {
            var gameplay = InGameUI.GetActiveInstance();
            if (gameplay == null || !gameplay.Paused)
            {
                Debug.LogWarning("[Menu] Pause overlay can only be opened while the match is paused.", this);
                return false;
            }

            // The lift runs only on the first call while the overlay is open, so repeated calls do
            // not stack it. Original orders are cloned before the lift so they can be restored.
            if (!_pauseOverlayFromGameplay)
            {
                _pauseOverlayFromGameplay = true;
                SetMenuRootVisible(true);
                HidePauseOnlyMenuItems();

                CacheMenuUiComponentsIfNeeded();
                _pauseOverlayCanvases = _menuCanvases != null ? (Canvas[])_menuCanvases.Clone() : new Canvas[0];
                _pauseOverlayCanvasSortOrders = _menuCanvasSortOrders != null ? (int[])_menuCanvasSortOrders.Clone() : new int[0];

                int lowestSortOrder = int.MaxValue;
                for (int i = 0; i < _pauseOverlayCanvases.Length; i++)
                {
                    if (_pauseOverlayCanvases[i] != null)
                        lowestSortOrder = Mathf.Min(lowestSortOrder, _pauseOverlayCanvasSortOrders[i]);
                }

                if (lowestSortOrder != int.MaxValue)
                {
                    // Raises all menu canvases by the same amount so the lowest one sits just
                    // above the pause panel. For example, pause panel order 10 and lowest menu
                    // canvas 3 give a lift of 8, so that canvas becomes 11. If the lowest is
                    // already 15, the lift is 0.
                    int requiredLift = Mathf.Max(0, gameplay.PausePanelSortOrder + 1 - lowestSortOrder);
                    for (int i = 0; i < _pauseOverlayCanvases.Length; i++)
                    {
                        if (_pauseOverlayCanvases[i] != null)
                            _pauseOverlayCanvases[i].sortingOrder += requiredLift;
                    }
                }
            }

            // Runs on every successful call, including repeats, so the game pause panels and the
            // menu sidebar stay hidden while the overlay is open.
            gameplay.HidePausePanelsForMenuOverlay();
            HideMenuSidebarForGameplayPause();
            return true;
        }

        public void HideMenuSidebarForGameplayPause()
        {
            if (sidebarBindings == null)
            {
                Debug.LogError("[Menu] Sidebar bindings are not assigned.", this);
                return;
            }

            sidebarBindings.PanelRoot.SetActive(false);
        }

        /// <summary>
        /// Does nothing unless the overlay is open. The saved sort orders are restored before the
        /// tree is hidden, so the next normal show starts from the unlifted values.
        /// </summary>
        public void ClosePauseOverlayFromGameplay()
        {
            if (!_pauseOverlayFromGameplay)
                return;

            _pauseOverlayFromGameplay = false;
            RestorePauseOnlyMenuItems();
            StopPauseOverlayPanelFade();
            HideAllPanels();

            if (_pauseOverlayCanvases != null && _pauseOverlayCanvasSortOrders != null)
            {
                // Uses the shorter of the two saved arrays so a length mismatch cannot index past
                // either one.
                int count = Mathf.Min(_pauseOverlayCanvases.Length, _pauseOverlayCanvasSortOrders.Length);
                for (int i = 0; i < count; i++)
                {
                    if (_pauseOverlayCanvases[i] != null)
                        _pauseOverlayCanvases[i].sortingOrder = _pauseOverlayCanvasSortOrders[i];
                }
            }

            _pauseOverlayCanvases = null;
            _pauseOverlayCanvasSortOrders = null;
            currentPanel = null;
            SetMenuRootVisible(false);
            // Runs last, after the menu is hidden, so the gameplay UI receives the close signal
            // only once the overlay is fully gone.
            InGameUI.GetActiveInstance()?.BlockPauseInputAfterMenuOverlayClosed();
        }

        /// <summary>
        /// Returns false without acting when the overlay is not open or no gameplay UI exists.
        /// Otherwise it closes the overlay and then brings the game pause panels back.
        /// </summary>
        public bool ReturnToPauseMainPanelFromGameplay()
        {
            if (!_pauseOverlayFromGameplay)
                return false;

            var gameplay = InGameUI.GetActiveInstance();
            if (gameplay == null)
            {
                Debug.LogError("[Menu] Cannot return to the pause main panel: InGameUI is unavailable.", this);
                return false;
            }

            ClosePauseOverlayFromGameplay();
            gameplay.RestorePausePanelsAfterMenuOverlay();
            return true;
        }

        /// <summary>
        /// Runs every frame while the menu is marked hidden on a game map, and turns the root back
        /// off if anything activated it.
        /// </summary>
        private void LateUpdate()
        {
            if (!_menuHiddenForGameplay)
                return;

            if (!IsGameMapSceneName(SceneManager.GetActiveScene().name))
                return;

            EnforceHiddenForGameplayIfNeeded();
        }

        public GameObject GetGameModesCanvas()
        {
            ResolveGameModesCanvasReference();
            return gameModesCanvas;
        }

        /// <summary>
        /// Only logs; it does not look for the canvas. The flag limits the warning to one per
        /// instance even though several methods call this.
        /// </summary>
        private void ResolveGameModesCanvasReference()
        {
            if (gameModesCanvas != null || gameModesCanvasBindingWarningLogged)
                return;

            gameModesCanvasBindingWarningLogged = true;
            Debug.LogWarning("[Menu] GameModesCanvas is not assigned in PlayPanelBindings.");
        }

        private System.Collections.IEnumerator DeferredWireGameModeButtons()
        {
            // Checks once per frame for up to 60 frames for GameManager, wires the buttons as soon
            // as it exists and logs a warning if it never appears.
            for (int i = 0; i < 60; i++)
            {
                if (GameManager.instance != null)
                {
                    EnsureGameModeButtonsWired();
                    yield break;
                }

                yield return null;
            }

            Debug.LogWarning("[Menu] GameManager не готов — кнопки режимов не привязаны");
        }

        /// <summary>
        /// Buttons are matched to game types by GameObject name equal to buttonName, and types with
        /// no name or no matching button are skipped.
        /// </summary>
        private void EnsureGameModeButtonsWired()
        {
            ResolveGameModesCanvasReference();
            if (GameManager.instance == null || gameModesCanvas == null)
                return;

            GameManager.instance.RefreshGameModeButtonsUI();
            if (GameManager.instance.GameTypeList == null)
                return;

            Button[] buttons = gameModesCanvas.GetComponentsInChildren<Button>(true);
            foreach (GameType gameType in GameManager.instance.GameTypeList)
            {
                if (gameType == null || string.IsNullOrEmpty(gameType.buttonName))
                    continue;

                Button gameTypeButton = buttons.FirstOrDefault(b =>
                    b != null && b.gameObject.name == gameType.buttonName);
                if (gameTypeButton == null)
                    continue;

                // The name is copied into a local so each listener keeps its own button's name.
                // RemoveAllListeners prevents a second wiring from adding the handler twice.
                string capturedButtonName = gameType.buttonName;
                gameTypeButton.onClick.RemoveAllListeners();
                gameTypeButton.onClick.AddListener(() =>
                {
                    PlayerStatusManager.PlayUIClickSound();
                    GameManager.instance.SetGameTypeByButtonName(capturedButtonName);
                    // On click, the first game type with that name becomes the creation selection.
                    // Its preferred map replaces the current one only when a map is returned.
                    foreach (GameType selected in GameManager.instance.GameTypeList)
                    {
                        if (selected == null || selected.buttonName != capturedButtonName)
                            continue;

                        selectedGameTypeForCreation = selected;
                        MapSettings mapForMode = GetPreferredMapForGameType(selected);
                        if (mapForMode != null)
                        {
                            selectedMapForCreation = mapForMode;
                            GameManager.instance.CurrentMap = mapForMode;
                        }

                        break;
                    }
                });
            }
        }

        /// <summary>
        /// Stops any running panel animation and clears the animation and search flags before
        /// hiding panels, so a stopped coroutine cannot leave the menu marked as busy.
        /// </summary>
        public void RestoreMenuHomeState()
        {
            RestorePauseOnlyMenuItems();

            if (currentAnimationCoroutine != null)
            {
                StopCoroutine(currentAnimationCoroutine);
                currentAnimationCoroutine = null;
            }
            isAnimating = false;
            isSearching = false;

            HideAllPanels();
            ResetTransientMenuState();

            if (gameModesCanvas != null) gameModesCanvas.SetActive(false);
            if (playOptionsButton != null) playOptionsButton.SetActive(false);
            if (matchConfirmationPanel != null) matchConfirmationPanel.SetActive(false);
            if (confirmController != null) confirmController.SetActive(false);
            if (playersController != null) playersController.SetActive(false);

            EnsureInventoryController();
            inventoryPanelController?.CloseAllDialogsForMenuRestore();
            FindFirstObjectByType<GoldPurchaseManager>(FindObjectsInactive.Include)?.CloseAllDialogsForMenuRestore();

            if (mainPanel != null)
                mainPanel.SetActive(true);

            if (sidebarBindings == null)
            {
                Debug.LogError("[Menu] Sidebar bindings are not assigned.", this);
            }
            else
            {
                sidebarBindings.PanelRoot.SetActive(true);
            }

            // Makes the main panel current again and resets panel positions and the mask, so the
            // next transition starts from the home layout.
            currentPanel = mainPanel;
            ResetPanelPositions();
            if (panelsMaskRect2D != null)
                panelsMaskRect2D.enabled = false;

            ShowPlayController();
            RefreshMatchControllersAfterMenuReturn();
            Debug.Log("[Menu] Восстановлено домашнее состояние меню");
        }

        private void ResetTransientMenuState()
        {
            if (rewardsPanel != null) rewardsPanel.SetActive(false);
            if (lobbyTypeSelectDialog != null) lobbyTypeSelectDialog.SetActive(false);
            if (lobbyController != null) lobbyController.SetActive(false);
            if (lobbyPanelSelectMap != null) lobbyPanelSelectMap.SetActive(false);
            if (lobbyInviteDialog != null) lobbyInviteDialog.SetActive(false);
            if (clanInformationTabController != null) clanInformationTabController.SetActive(false);
            profileBackgroundCustomizationController?.CloseFonsProfileSelectDialog();
            if (writeFriendPanel != null) writeFriendPanel.SetActive(false);
            if (chatsViewPanel != null) chatsViewPanel.SetActive(false);
            if (chatConversationPanel != null) chatConversationPanel.SetActive(false);

            if (serverNameInputField != null)
                serverNameInputField.text = _initialServerNameInput;
            if (botCountInputField != null)
                botCountInputField.text = string.IsNullOrWhiteSpace(_initialBotCountInput) ? "4" : _initialBotCountInput;
            if (addBotsToggle != null)
                addBotsToggle.isOn = _initialAddBotsToggle;
            // The handler is called directly because setting isOn raises the toggle event only
            // when the value changes. This way the bot settings UI is synced even when the toggle
            // already holds the initial value.
            OnAddBotsToggleChanged(_initialAddBotsToggle);
        }

        /// <summary>
        /// Checks reconnect sources in order: the stored room name or the player's active match
        /// room, then a live non-casual room, then an accepted match id. The first one found shows
        /// the reconnect controller; otherwise the play controller is shown.
        /// </summary>
        public void RefreshMatchControllersAfterMenuReturn()
        {
            ClearMatchmakingSearchingStateForTransition();

            if (playButtonText != null)
                playButtonText.text = GameLocalization.Translate("Играть");

            string reconnectRoom = !string.IsNullOrEmpty(currentMatchRoomName)
                ? currentMatchRoomName
                : (PlayerStatusManager.Instance != null ? PlayerStatusManager.Instance.activeMatchRoom : "");

            // Casual matchmaking never offers reconnect from these stored values. For example, a
            // stored room with isCasualMatchmakingFlow set falls through to the later checks.
            if (!string.IsNullOrEmpty(reconnectRoom) && !isCasualMatchmakingFlow)
            {
                currentMatchRoomName = reconnectRoom;
                ShowReconnectController();
                Debug.Log($"[Menu] Активный матч — Reconnect: {reconnectRoom}");
                return;
            }

            if (MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null && !InGameUI.IsCasualMatchmakingRoom())
            {
                currentMatchRoomName = MultiplayerNetwork.room.Name;
                ShowReconnectController();
                return;
            }

            if (hasAcceptedMatch && !string.IsNullOrEmpty(currentMatchId) && !isCasualMatchmakingFlow)
            {
                currentMatchRoomName = currentMatchId;
                ShowReconnectController();
                return;
            }

            ShowPlayController();
        }
    }
}
