/*
 * Drives the menu's ping readout, the clan search list and the sliding navigation between menu
 * panels. Ping values come from OnDisplayPingFromManager or GetDisplayPingMs and are clamped and
 * colored by RefreshPingUi. The find-clan tab either filters an already loaded allClans list or
 * first loads it through LoadClansAndDisplayFirstPage, then builds clan items ten at a time in
 * DisplayNextClanPage, whose _clanListDisplayed counter carries over between calls. Navigation
 * goes through RequestTransition, which can park the target in pendingTransitionTarget behind an
 * unsaved-layout warning until ContinueNavigation runs, after which ExecuteTransition picks a
 * transition coroutine while isAnimating and currentAnimationCoroutine keep slides from
 * overlapping. The pause helpers record the visibility of a few menu items once and put it back on
 * restore.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Clan;
using TallaFen.TS.Controls;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Passes the value on unchanged, so zero or negative pings are ignored here just as in any
        /// other RefreshPingUi call.
        /// </summary>
        private void OnDisplayPingFromManager(int displayMs)
        {
            RefreshPingUi(displayMs);
        }

        private void RefreshPingUi(int displayMs)
        {
            // Zero or negative, which GetDisplayPingMs returns when there is no status manager,
            // leaves the existing texts untouched instead of printing 0ms.
            if (displayMs <= 0)
                return;

            // Only the upper bound has an effect after the check above: 3500 is shown as 2000ms
            // and colored red, while 45 stays 45 and is green.
            displayMs = Mathf.Clamp(displayMs, 1, 2000);
            if (pingText != null)
                pingText.text = GameLocalization.Translate($"Россия: <color={GetPingColor(displayMs)}>{displayMs}ms</color>");
            if (matchRegionInfoText != null)
                matchRegionInfoText.text = GameLocalization.Translate("Регион: Россия");
            if (matchPingInfoText != null)
                matchPingInfoText.text = GameLocalization.Translate($"Пинг: {displayMs}ms");
        }

        /// <summary>
        /// Returns 0 when PlayerStatusManager.Instance is null, and callers treat that as nothing
        /// to show.
        /// </summary>
        public int GetDisplayPingMs()
        {
            if (PlayerStatusManager.Instance == null)
                return 0;

            return PlayerStatusManager.Instance.GetMenuDisplayPingMs();
        }

        /// <summary>
        /// The region text is always set, but the ping texts only change when a positive ping
        /// exists, so without one the earlier ping text stays on screen.
        /// </summary>
        private void UpdateConfirmMatchInfoTexts()
        {
            if (matchRegionInfoText != null)
                matchRegionInfoText.text = GameLocalization.Translate("Регион: Россия");

            int displayPingMs = GetDisplayPingMs();
            if (displayPingMs > 0)
                RefreshPingUi(displayPingMs);
        }

        /// <summary>
        /// Upper bounds are inclusive: 75 is green, 76 through 120 are yellow, and 121 or more are
        /// red.
        /// </summary>
        private string GetPingColor(int ping)
        {
            if (ping <= 75) return "#00FF00";
            if (ping <= 120) return "#FFFF00";
            return "#FF0000";
        }

        /// <summary>
        /// Switches the clan area to the find tab, records it as tab index 2, and shows a fresh
        /// unfiltered list, either at once or after the first load.
        /// </summary>
        private void OpenFindClanTabPanel()
        {
            if (findClanTabImage != null && findClanTabText != null)
                SetTabBarAlphaAndText(findClanTabImage, findClanTabText);

            if (clanTabController != null)
                clanTabController.SetActive(false);
            if (clanFindClanTabController != null)
                clanFindClanTabController.SetActive(true);
            currentTabIndex = 2;

            // The field is cleared before listing, so the first page shown always covers all
            // loaded clans.
            if (searchFieldFindClan != null && !string.IsNullOrEmpty(searchFieldFindClan.text))
                searchFieldFindClan.text = "";

            // A pending debounced search from earlier typing is stopped and its handle nulled, so
            // only the list built below reflects the now empty query.
            if (_clanSearchDebounceCoroutine != null)
            {
                StopCoroutine(_clanSearchDebounceCoroutine);
                _clanSearchDebounceCoroutine = null;
            }

            // The cached allClans is used once loaded; otherwise the load coroutine draws the
            // first page itself when loading succeeds.
            if (_clansLoaded)
                SearchAndDisplayClans();
            else
                StartCoroutine(LoadClansAndDisplayFirstPage());
        }

        /// <summary>
        /// Both the prefab and the content target must be assigned; if either is missing it logs
        /// and returns without touching the current list.
        /// </summary>
        private void SearchAndDisplayClans()
        {
            if (!clanItemPrefab)
            {
                Debug.LogError("[CLAN UI] clanItemPrefab не назначен!");
                return;
            }
            if (!clanListContentTarget)
            {
                Debug.LogError("[CLAN UI] clanListContentTarget не назначен!");
                return;
            }

            // The query is trimmed and lowercased, and a null search field counts as an empty
            // query.
            string searchText = searchFieldFindClan != null ? searchFieldFindClan.text.Trim().ToLowerInvariant() : "";
            var source = allClans ?? new List<ClanData>();
            // An empty query keeps the source list itself. Otherwise a case-insensitive substring
            // match on tag or name is used, so the query 'wolf' keeps a clan named 'Grey Wolves',
            // and null entries are dropped only in this filtering branch.
            List<ClanData> filtered = string.IsNullOrEmpty(searchText)
                ? source
                : source.FindAll(c => c != null && ((!string.IsNullOrEmpty(c.clan_tag) && c.clan_tag.ToLowerInvariant().Contains(searchText))
                    || (!string.IsNullOrEmpty(c.clan_name) && c.clan_name.ToLowerInvariant().Contains(searchText))));

            // Membership is judged only by a nonempty CurrentClanId, and it disables the join
            // button on every item in the page.
            bool isInClan = !string.IsNullOrEmpty(CurrentClanId);
            Debug.Log($"[CLAN UI] SearchAndDisplayClans: query='{searchText}', filtered={filtered.Count}, isInClan={isInClan}");
            // reset: true clears the old items and starts paging again from the first match.
            DisplayNextClanPage(filtered, isInClan, reset: true);
        }

        /// <summary>
        /// Appends up to ten more items from filtered, starting at _clanListDisplayed. With reset
        /// false the caller must pass the same filtered list as the previous call, because the
        /// counter indexes into it.
        /// </summary>
        private void DisplayNextClanPage(List<ClanData> filtered, bool isInClan, bool reset)
        {
            if (clanListContentTarget == null || clanItemPrefab == null || filtered == null)
                return;

            if (reset)
            {
                // Destroy takes effect at the end of the frame, so the old children still exist
                // for the moment while the new ones are added after them.
                foreach (Transform t in clanListContentTarget)
                    Destroy(t.gameObject);
                _clanListDisplayed = 0;
            }

            // Example with 23 matches: the first call shows indexes 0 to 9, the next 10 to 19, the
            // next 20 to 22, and after that toShow equals the count, so the loop adds nothing.
            int toShow = Mathf.Min(_clanListDisplayed + 10, filtered.Count);
            for (int i = _clanListDisplayed; i < toShow; i++)
            {
                var c = filtered[i];
                // Each item is built in its own try, so a failure on one clan is only logged and
                // the rest of the page is still created.
                try
                {
                    var item = Instantiate(clanItemPrefab, clanListContentTarget);
                    var clanItem = item.GetComponent<ClanItem>();
                    if (clanItem != null)
                    {
                        clanItem.enabled = true;
                        clanItem.SetClanData(c);
                        Button btn = clanItem.joinOrApplyButton;
                        if (btn != null)
                            btn.interactable = !isInClan && c.type != "closed";
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[CLAN UI] Ошибка создания элемента клана: {ex.Message}");
                }
            }

            // The counter moves to toShow even if some items failed to instantiate, so those clans
            // are not retried on the next page.
            _clanListDisplayed = toShow;
            Debug.Log($"[CLAN UI] SearchAndDisplayClans: shown {_clanListDisplayed}/{filtered.Count} clans");
        }

        /// <summary>
        /// The flags stop a second load while one is running or after one succeeded. _clansLoading
        /// is cleared once the load returns, whatever its outcome, and the list is drawn only when
        /// _clansLoaded is true afterwards.
        /// </summary>
        private IEnumerator LoadClansAndDisplayFirstPage()
        {
            if (_clansLoaded || _clansLoading)
                yield break;
            _clansLoading = true;
            yield return LoadClansFromServer();
            _clansLoading = false;
            if (_clansLoaded)
                SearchAndDisplayClans();
        }

        /// <summary>
        /// Sends the same request as ApplyToClanCoroutine; the server reply decides whether the
        /// result is a join or an application.
        /// </summary>
        public IEnumerator JoinClanCoroutine(string clanId, TallaFen.TS.Clan.ClanItem item)
        {
            yield return ApplyOrJoinClanCoroutine(clanId, item);
        }

        /// <summary>
        /// Identical to JoinClanCoroutine; both hand the clan id and item on to
        /// ApplyOrJoinClanCoroutine.
        /// </summary>
        public IEnumerator ApplyToClanCoroutine(string clanId, TallaFen.TS.Clan.ClanItem item)
        {
            yield return ApplyOrJoinClanCoroutine(clanId, item);
        }

        /// <summary>
        /// Posts the clan id together with auth fields added by SessionManager, then updates the
        /// clicked item's button from the JSON reply. Without a ProfileManager instance the request
        /// carries userId 0.
        /// </summary>
        public IEnumerator ApplyOrJoinClanCoroutine(string clanId, TallaFen.TS.Clan.ClanItem item)
        {
            int userId = ProfileManager.instance != null ? ProfileManager.instance.userId : 0;
            Debug.Log($"[CLAN UI] ApplyOrJoinClanCoroutine: userId={userId}, clanId={clanId}");
            WWWForm form = new WWWForm();
            form.AddField("clanId", clanId);
            SessionManager.AddAuthToForm(form, userId);

            using (UnityWebRequest www = UnityWebRequest.Post("https://clans.example/TS/apply_to_clan.php", form))
            {
                // A request that runs past 15 seconds does not end with result Success, so it goes
                // to the failure branch below.
                www.timeout = 15;
                yield return www.SendWebRequest();

                // The body is read even on failure so it can be logged; a null download handler
                // gives an empty string.
                string raw = www.downloadHandler?.text ?? "";
                Debug.Log($"[CLAN UI] Ответ сервера на apply_to_clan.php: {raw}");

                bool success = false;
                string message = null;
                string action = null;

                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        // Success needs status to equal "success" exactly; a parse exception
                        // leaves success false and leads to the error branch.
                        var response = JsonUtility.FromJson<ServerResponse>(raw);
                        success = response != null && response.status == "success";
                        message = response?.message;
                        action = response?.action;
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[CLAN UI] ApplyOrJoinClanCoroutine parse: {ex.Message}");
                    }
                }

                // On success the button is disabled in either case. An action of "joined" means
                // immediate membership and starts a refresh of the current clan, and any other
                // action is shown as a sent application.
                if (success)
                {
                    item.joinOrApplyButton.interactable = false;
                    if (action == "joined")
                    {
                        item.joinOrApplyButtonText.text = GameLocalization.Translate("Вы в клане");
                        StartCoroutine(RefreshAndShowCurrentClan());
                    }
                    else
                    {
                        item.joinOrApplyButtonText.text = GameLocalization.Translate("Заявка отправлена");
                    }
                }
                else
                {
                    // The transport error takes precedence in the log, while the dialog shows the
                    // server message or a default text when none was parsed.
                    Debug.LogError($"[CLAN UI] ApplyOrJoinClanCoroutine: Ошибка: {www.error ?? message}");
                    item.joinOrApplyButtonText.text = GameLocalization.Translate("Ошибка");
                    ShowOperationError("Вступление в клан", message ?? "Не удалось выполнить действие.");
                }
            }
        }

        /// <summary>
        /// Fetches clans from the API with a trimmed, URL-escaped search term and rebuilds every
        /// child of target, with no paging and no join-button state. After the server-side search
        /// the same tag-or-name filter is applied again locally.
        /// </summary>
        private IEnumerator LoadAndDisplayClansCoroutine(Transform target)
        {
            string searchText = searchFieldFindClan != null ? searchFieldFindClan.text.Trim() : "";
            string url = "https://vps.clans.example:8888/api/clans";
            if (!string.IsNullOrEmpty(searchText))
                url += "?search=" + UnityWebRequest.EscapeURL(searchText);

            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string json = www.downloadHandler.text.Trim();
                // A leading byte order mark is removed so the text starts with the JSON itself
                // before it is parsed.
                if (!string.IsNullOrEmpty(json) && json[0] == '\uFEFF')
                    json = json.Substring(1);

                ClanListResponse response = null;
                try
                {
                    response = JsonUtility.FromJson<ClanListResponse>(json);
                }
                catch { }

                if (response != null && response.status == "success" && response.clans != null)
                {
                    searchText = searchText.ToLowerInvariant();
                    List<ClanData> filtered = string.IsNullOrEmpty(searchText)
                        ? new List<ClanData>(response.clans)
                        : new List<ClanData>(response.clans).FindAll(c => (!string.IsNullOrEmpty(c.clan_tag) && c.clan_tag.ToLowerInvariant().Contains(searchText))
                            || (!string.IsNullOrEmpty(c.clan_name) && c.clan_name.ToLowerInvariant().Contains(searchText)));

                    // With a null target the response is parsed and filtered but nothing is drawn.
                    if (target != null)
                    {
                        foreach (Transform t in target)
                            Destroy(t.gameObject);

                        foreach (ClanData c in filtered)
                        {
                            GameObject item = Instantiate(clanItemPrefab, target);
                            ClanItem clanItem = item.GetComponent<ClanItem>();
                            if (clanItem != null)
                            {
                                clanItem.enabled = true;
                                clanItem.SetClanData(c);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses activeInHierarchy, so a panel whose own flag is on but whose parent is inactive
        /// counts as hidden.
        /// </summary>
        private static bool IsPanelVisibleInHierarchy(GameObject panel)
        {
            return panel != null && panel.activeInHierarchy;
        }

        /// <summary>Открыт ли хотя бы один экран настроек по факту активности панелей (не только currentPanel).</summary>
        private bool IsSettingsUiOpen()
        {
            // Any one of the four subpanels being visible counts as settings open, whatever
            // currentPanel holds.
            return IsPanelVisibleInHierarchy(gameSettingsPanel)
                || IsPanelVisibleInHierarchy(videoSettingsPanel)
                || IsPanelVisibleInHierarchy(controlsSettingsPanel)
                || IsPanelVisibleInHierarchy(audioSettingsPanel);
        }

        /// <summary>Выравнивает панель по X, чтобы она не «уезжала», когда контейнер снова активен.</summary>
        private static void SnapPanelXZero(GameObject panel)
        {
            // Only x is reset; y and the other RectTransform values stay as they were.
            if (panel == null) return;
            RectTransform rt = panel.GetComponent<RectTransform>();
            if (rt == null) return;
            Vector2 ap = rt.anchoredPosition;
            ap.x = 0f;
            rt.anchoredPosition = ap;
        }

        private static bool IsPanelOffScreen(GameObject panel, float margin = 80f)
        {
            // Null or inactive counts as off-screen, while a panel without a RectTransform counts
            // as on-screen. Otherwise off-screen means more than margin units from x = 0: with the
            // default 80, x = -81 is off and x = 40 is on.
            if (panel == null || !panel.activeInHierarchy) return true;
            RectTransform rt = panel.GetComponent<RectTransform>();
            if (rt == null) return false;
            return Mathf.Abs(rt.anchoredPosition.x) > margin;
        }

        /// <summary>
        /// Stops any running slide and clears isAnimating, so a later RequestTransition is not
        /// blocked by a half-finished animation, then hides the four subpanels and the settings
        /// container.
        /// </summary>
        private void CloseSettingsSubPanelsOnly()
        {
            if (currentAnimationCoroutine != null)
            {
                StopCoroutine(currentAnimationCoroutine);
                currentAnimationCoroutine = null;
                isAnimating = false;
            }

            if (gameSettingsPanel != null) gameSettingsPanel.SetActive(false);
            if (videoSettingsPanel != null) videoSettingsPanel.SetActive(false);
            if (controlsSettingsPanel != null) controlsSettingsPanel.SetActive(false);
            if (audioSettingsPanel != null) audioSettingsPanel.SetActive(false);
            // The settings container is hidden only when it is not the mainPanel object itself,
            // since hiding it then would hide the main menu too.
            if (settingsController != null && settingsController != mainPanel)
                settingsController.SetActive(false);

            // Setting x back to 0 after hiding means a panel caught mid-slide reappears in place
            // the next time it is activated.
            SnapPanelXZero(gameSettingsPanel);
            SnapPanelXZero(videoSettingsPanel);
            SnapPanelXZero(controlsSettingsPanel);
            SnapPanelXZero(audioSettingsPanel);
            SnapPanelXZero(settingsController);

            // Looks up the editor among active objects on every call and lets it finish its own
            // closing.
            var editor = UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>();
            if (editor != null)
                editor.FinishCloseEditorPanel();
        }

        public void NavigateToMainPanel()
        {
            ClearUiPointerState();

            // Если вы в настройках и есть несохраненные изменения в раскладке — предупреждение
            if (mobileUIEditor != null && mobileUIEditor.HasUnappliedChanges() && IsSettingsUiOpen())
            {
                // The main panel is remembered so that ContinueNavigation can complete the move
                // once the user answers the warning.
                pendingTransitionTarget = mainPanel;
                mobileUIEditor.ShowSettingsWarning();
                return;
            }

            // The subpanels are closed before RequestTransition, so IsSettingsUiOpen is already
            // false there and its unsaved-change check does not fire a second time.
            CloseSettingsSubPanelsOnly();

            // A second lookup closes the editor panel itself; with no editor in the scene the
            // null-conditional skips the call.
            var editorNav = UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>();
            editorNav?.CloseEditorPanel();

            if (mainPanel == null)
                return;

            RequestTransition(mainPanel);
        }

        /// <summary>
        /// Returns true only when the target is already fully shown, so a panel that is current in
        /// name but hidden or slid away still gets a transition.
        /// </summary>
        private bool ShouldSkipTransition(GameObject target, GameObject effectiveCurrent)
        {
            if (target == null)
                return true;

            // For mainPanel, an open settings subpanel, an inactive main panel, or one displaced
            // more than 80 units forces the transition.
            if (target == mainPanel)
            {
                if (IsSettingsUiOpen())
                    return false;
                if (!IsPanelVisibleInHierarchy(mainPanel))
                    return false;
                if (IsPanelOffScreen(mainPanel))
                    return false;
                return effectiveCurrent == mainPanel;
            }

            // For the settings container, counting as current needs at least one subpanel visible
            // and at least one of them within 80 units of x = 0.
            if (target == settingsController)
            {
                if (!IsSettingsUiOpen())
                    return false;
                if (IsPanelOffScreen(gameSettingsPanel) && IsPanelOffScreen(videoSettingsPanel) &&
                    IsPanelOffScreen(controlsSettingsPanel) && IsPanelOffScreen(audioSettingsPanel))
                    return false;
                return effectiveCurrent == settingsController;
            }

            if (effectiveCurrent != target)
                return false;
            if (!IsPanelVisibleInHierarchy(target))
                return false;
            if (IsPanelOffScreen(target))
                return false;
            return true;
        }

        /// <summary>
        /// Open settings subpanels take priority over currentPanel. When friends is current and its
        /// friends tab is active, the tab object stands in, matching what ExecuteTransition stores
        /// for the friends screen.
        /// </summary>
        private GameObject GetEffectiveNavigationPanel()
        {
            if (IsSettingsUiOpen())
                return settingsController;
            if (currentPanel == friendsController && friendsTabController != null && friendsTabController.activeSelf)
                return friendsTabController;
            return currentPanel;
        }

        /// <summary>
        /// A null panel is ignored, so currentPanel keeps its previous value.
        /// </summary>
        private void SyncNavigationPanelState(GameObject panel)
        {
            if (panel != null)
                currentPanel = panel;
        }

        public void RequestTransition(GameObject target)
        {
            ClearUiPointerState();

            // Requests made while a slide runs are dropped, not queued, so the caller has to ask
            // again.
            if (isAnimating)
            {
                Debug.Log("[PROTECT] RequestTransition blocked - animation in progress");
                return;
            }

            if (target == null)
            {
                Debug.LogWarning("RequestTransition: target is null");
                return;
            }

            // ПРОВЕРКА: если есть неприменённые изменения в раскладке и мы пытаемся уйти с настроек — ПОКАЗЫВАЕМ ПРЕДУПРЕЖДЕНИЕ
            if (mobileUIEditor != null && mobileUIEditor.HasUnappliedChanges())
            {
                // Проверяем, пытаемся ли мы уйти с настроек
                if (IsSettingsUiOpen() && target != settingsController)
                {
                    // Сохраняем целевую панель и показываем предупреждение
                    pendingTransitionTarget = target;
                    mobileUIEditor.ShowSettingsWarning();
                    return;
                }
            }

            // Если нет изменений или мы не уходим с настроек — выполняем переход
            ExecuteTransition(target);
        }

        /// <summary>
        /// Calls ExecuteTransition directly, bypassing RequestTransition's isAnimating and
        /// unsaved-change checks, so the confirmed move does not raise the warning again.
        /// </summary>
        public void ContinueNavigation()
        {
            // Выполняет отложенный переход после подтверждения пользователя
            if (pendingTransitionTarget != null)
            {
                ExecuteTransition(pendingTransitionTarget);
                pendingTransitionTarget = null;
            }
            // warningShown is reset even when nothing was pending.
            warningShown = false;
        }

        /// <summary>
        /// Chooses whether a move is needed, hides all panels, records the new current panel and
        /// starts the coroutine matching the target, keeping its handle in
        /// currentAnimationCoroutine.
        /// </summary>
        private void ExecuteTransition(GameObject target)
        {
            // Текущей считаем фактически открытую панель (по активации),
            // а не только переменную currentPanel, иначе навигация может пропустить переход.
            GameObject trueCurrentPanel = GetEffectiveNavigationPanel();
            
            // The effective panel is read before HideAllPanels, because hiding the settings
            // subpanels would turn IsSettingsUiOpen false and change the result.
            if (ShouldSkipTransition(target, trueCurrentPanel))
            {
                Debug.Log("[EXEC] Panel " + target.name + " is already current, skipping transition");
                return;
            }

            // The mask is turned on only for the slide; TransitionTo turns it off again when it
            // finishes.
            if (panelsMaskRect2D != null)
                panelsMaskRect2D.enabled = true;

            Debug.Log("[EXEC] Starting ExecuteTransition from " + (currentPanel?.name) + " to " + target.name);

            if (currentAnimationCoroutine != null)
            {
                Debug.Log("[EXEC] Stopping previous animation coroutine");
                StopCoroutine(currentAnimationCoroutine);
                currentAnimationCoroutine = null;
            }
            // Set before any coroutine starts so that RequestTransition refuses new moves;
            // TransitionTo clears it at its end.
            isAnimating = true;

            // oldPanel comes from currentPanel, not from the effective panel, and is the panel the
            // coroutine slides out.
            GameObject oldPanel = currentPanel;
            HideAllPanels();
            SyncNavigationPanelState(target);

            Debug.Log("[EXEC] Set currentPanel to " + target.name + " (was effective: " + (trueCurrentPanel?.name) + ")");

            // The friends screen shows its controller at the origin, forces the list tab as the
            // first tab and scrolls the list to the top. currentPanel is then set to the tab
            // object, in step with GetEffectiveNavigationPanel.
            if (target == friendsController && friendsTabController != null)
            {
                friendsController.SetActive(true);
                RectTransform friendsRect = friendsController.GetComponent<RectTransform>();
                if (friendsRect != null) friendsRect.anchoredPosition = Vector2.zero;

                currentFriendsTabIndex = 0;
                if (friendsTabController != null) friendsTabController.SetActive(true);
                if (findFriendsTabController != null) findFriendsTabController.SetActive(false);
                if (requestsTabController != null) requestsTabController.SetActive(false);
                if (blockedTabController != null) blockedTabController.SetActive(false);
                SetFriendsTabBarAlphaAndText(friendsTabImage, friendsTabText);

                var friendsComponent = ResolveFriendsComponent();
                if (friendsComponent != null) friendsComponent.ScrollFriendsListToTop();

                currentAnimationCoroutine = StartCoroutine(TransitionToSpecialPanel(friendsTabController, friendsController, oldPanel));
                currentPanel = friendsTabController;
                return;
            }

            if (target == settingsController)
            {
                // gameSettingsPanel is passed as the subpanel to show inside the settings
                // container.
                SyncNavigationPanelState(settingsController);
                currentAnimationCoroutine = StartCoroutine(TransitionToSettingsPanel(gameSettingsPanel, target, oldPanel));
                return;
            }

            // Панельки игрока — подгружаем профиль
            if (IsPlayerPanelTarget(target))
            {
                // Targets recognized by IsPlayerPanelTarget use a transition that also loads
                // profile data.
                currentAnimationCoroutine = StartCoroutine(TransitionToWithProfileLoad(target, oldPanel));
                return;
            }

            currentAnimationCoroutine = StartCoroutine(TransitionTo(target, oldPanel));
        }

        /// <summary>
        /// Only these four panels are written into currentPanel by TransitionTo at the end of a
        /// slide.
        /// </summary>
        private bool IsTopLevelPlayNavigationPanel(GameObject panel)
        {
            return panel != null &&
                   (panel == mainPanel ||
                    panel == gameModesCanvas ||
                    panel == serversPanelList ||
                    panel == serverPanelCreateController);
        }

        /// <summary>
        /// Slides the target in from the right while the previous panel slides out to the left over
        /// transitionDuration, using unscaled time so it still runs when Time.timeScale is 0.
        /// </summary>
        private IEnumerator TransitionTo(GameObject target, GameObject oldPanel)
        {
            GameObject from = oldPanel;
            GameObject to = target;

            to.SetActive(true);

            // Возвращаем скролл в исходное положение ПЕРЕД анимацией (контент ещё за экраном — пользователь не видит)
            ResetPanelScrollPositions(to);

            RectTransform fromRect = from != null ? from.GetComponent<RectTransform>() : null;
            RectTransform toRect = to.GetComponent<RectTransform>();

            // from equals to when currentPanel already was the target; the panel is then placed at
            // x = 0 and every flag is reset at once, without animation.
            if (from == to)
            {
                SnapPanelXZero(to);
                currentPanel = to;
                isAnimating = false;

                if (panelsMaskRect2D != null)
                    panelsMaskRect2D.enabled = false;
                currentAnimationCoroutine = null;
                ClearUiPointerState();
                yield break;
            }

            // The start position is x = Screen.width, so the panel begins just past the right
            // edge.
            if (toRect != null)
                toRect.anchoredPosition = new Vector2(Screen.width, toRect.anchoredPosition.y);

            Debug.Log("[TRANSITION] Starting transition TO: " + to.name + " FROM: " + (from != null ? from.name : "null"));

            float elapsed = 0f;
            // If transitionDuration is 0 or less the loop is skipped and the positions jump
            // straight to the final values set below.
            while (elapsed < transitionDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                // Example: with transitionDuration 0.3 and 0.1 s elapsed, t = 0.333, so on a
                // 1920-wide screen the new panel sits at x = 1280 and the old one at x = -640.
                float t = Mathf.Clamp01(elapsed / transitionDuration);

                if (toRect != null)
                {
                    Vector2 toPos = toRect.anchoredPosition;
                    toPos.x = Mathf.Lerp(Screen.width, 0f, t);
                    toRect.anchoredPosition = toPos;
                }

                if (fromRect != null)
                {
                    Vector2 fromPos = fromRect.anchoredPosition;
                    fromPos.x = Mathf.Lerp(0f, -Screen.width, t);
                    fromRect.anchoredPosition = fromPos;
                }

                yield return null;
            }

            if (toRect != null)
            {
                Vector2 finalPos = toRect.anchoredPosition;
                finalPos.x = 0f;
                toRect.anchoredPosition = finalPos;
            }

            // The outgoing panel is deactivated and moved back to its stored original position, or
            // to x = 0, so it is not left a screen width to the left when shown again. A stored
            // position equal to zero counts as not recorded.
            if (fromRect != null)
            {
                if (from != null)
                {
                    from.SetActive(false);
                }
                
                if (from == gameModesCanvas && originalGameModesCanvasPosition != Vector3.zero)
                {
                    fromRect.anchoredPosition = originalGameModesCanvasPosition;
                }
                else if (from == mainPanel && originalMainPanelPosition != Vector3.zero)
                {
                    fromRect.anchoredPosition = originalMainPanelPosition;
                }
                else
                {
                    Vector2 fromPos = fromRect.anchoredPosition;
                    fromPos.x = 0f;
                    fromRect.anchoredPosition = fromPos;
                }
            }

            // currentPanel changes here only for the top-level play panels; for other targets it
            // keeps what ExecuteTransition set.
            if (IsTopLevelPlayNavigationPanel(to))
                currentPanel = to;
            Debug.Log("[TRANSITION] Finished transition TO: " + to.name + ". currentPanel is now: " + (currentPanel != null ? currentPanel.name : "null"));
            isAnimating = false;

            if (panelsMaskRect2D != null)
                panelsMaskRect2D.enabled = false;

            ClearUiPointerState();
        }

        /// <summary>Сохраняет и при необходимости возвращает scroll-позиции дочерних ScrollRect.</summary>
        private void ResetPanelScrollPositions(GameObject panel)
        {
            if (panel == null) return;
            // The first time a ScrollRect is met, its normalized position is recorded, and every
            // later call restores that value, so a panel reopens scrolled as on its first visit.
            // Inactive children are included.
            var scrollRects = panel.GetComponentsInChildren<ScrollRect>(true);
            if (scrollRects.Length == 0) return;
            for (int i = 0; i < scrollRects.Length; i++)
            {
                var sr = scrollRects[i];
                if (sr == null || sr.content == null)
                    continue;

                // Keys are the ScrollRect components, so a ScrollRect that is destroyed and
                // recreated gets a fresh entry.
                if (!_initialPanelScrollPositions.TryGetValue(sr, out Vector2 saved))
                {
                    saved = new Vector2(sr.horizontalNormalizedPosition, sr.verticalNormalizedPosition);
                    _initialPanelScrollPositions.Add(sr, saved);
                }

                // StopMovement clears inertia so leftover scroll velocity does not shift the
                // restored position.
                sr.StopMovement();
                if (sr.horizontal)
                    sr.horizontalNormalizedPosition = saved.x;
                if (sr.vertical)
                    sr.verticalNormalizedPosition = saved.y;
            }
        }

        /// <summary>
        /// Unlike ResetPanelScrollPositions, this moves every vertical ScrollRect to the top, where
        /// 1 is the top in normalized coordinates, and ignores horizontal scrolling.
        /// </summary>
        private static void ResetPanelScrollPositionsToTop(GameObject panel)
        {
            if (panel == null) return;

            // Invalidate layout so newly created items don't keep the old viewport offset.
            Canvas.ForceUpdateCanvases();

            var scrollRects = panel.GetComponentsInChildren<ScrollRect>(true);
            foreach (var sr in scrollRects)
            {
                if (sr == null || !sr.vertical)
                    continue;
                sr.StopMovement();
                sr.verticalNormalizedPosition = 1f;
            }
        }

        private void HidePauseOnlyMenuItems()
        {
            // Visibility is captured only on the first call after a restore, so repeated calls
            // while paused do not save the already hidden state as the original.
            if (!_pauseOnlyMenuVisibilityCaptured)
            {
                _pauseOnlyMenuVisibilityCaptured = true;
                _socialLinksActiveBeforePause = socialLinksRoot != null && socialLinksRoot.activeSelf;
                _logoutButtonActiveBeforePause = logoutButton != null && logoutButton.gameObject.activeSelf;
                _profileBackgroundButtonVisibleBeforePause = profileBackgroundCustomizationController != null && profileBackgroundCustomizationController.IsOpenButtonVisible;
            }

            if (socialLinksRoot != null)
                socialLinksRoot.SetActive(false);
            if (logoutButton != null)
                logoutButton.gameObject.SetActive(false);
            profileBackgroundCustomizationController?.SetOpenButtonVisible(false);
        }

        /// <summary>Во время паузы скрываем настройку языка; после снятия паузы восстанавливаем.
        /// MobileUIButtonEditor ищется с учётом неактивных объектов.</summary>
        private void HideLanguageSettingForPause()
        {
            // The state is captured only when TrySetLanguageSettingVisible reports success; after
            // a failed attempt the flag stays unset and the next call tries again.
            var editor = ResolveMobileUIButtonEditor();
            if (editor == null)
                return;
            if (!_pauseLanguageVisibilityCaptured)
            {
                if (editor.TrySetLanguageSettingVisible(false, out bool wasVisible))
                {
                    _pauseLanguageVisibilityCaptured = true;
                    _pauseLanguageWasVisibleBeforePause = wasVisible;
                }
            }
            else
            {
                // Already captured: hide again without overwriting the saved visibility.
                editor.TrySetLanguageSettingVisible(false, out _);
            }
        }

        private void RestorePauseOnlyMenuItems()
        {
            // Each group is restored only if it was captured, then its flag is cleared so the next
            // pause captures fresh state.
            if (_pauseOnlyMenuVisibilityCaptured)
            {
                if (socialLinksRoot != null)
                    socialLinksRoot.SetActive(_socialLinksActiveBeforePause);
                if (logoutButton != null)
                    logoutButton.gameObject.SetActive(_logoutButtonActiveBeforePause);
                profileBackgroundCustomizationController?.SetOpenButtonVisible(_profileBackgroundButtonVisibleBeforePause);
                _pauseOnlyMenuVisibilityCaptured = false;
            }

            if (_pauseLanguageVisibilityCaptured)
            {
                var editor = ResolveMobileUIButtonEditor();
                // If the editor is no longer found, the flag is still cleared and the language
                // setting is left as it is.
                if (editor != null)
                    editor.TrySetLanguageSettingVisible(_pauseLanguageWasVisibleBeforePause, out _);
                _pauseLanguageVisibilityCaptured = false;
            }
        }

        /// <summary>Кэшированный редактор или FindFirstObjectByType с includeInactive (паузное меню может быть вне активного UI).</summary>
        private MobileUIButtonEditor ResolveMobileUIButtonEditor()
        {
            // The found editor is kept in mobileUIEditor, the same field that RequestTransition
            // and NavigateToMainPanel check for unsaved layout changes.
            if (mobileUIEditor == null)
                mobileUIEditor = UnityEngine.Object.FindFirstObjectByType<MobileUIButtonEditor>(FindObjectsInactive.Include);
            return mobileUIEditor;
        }
    }
}
