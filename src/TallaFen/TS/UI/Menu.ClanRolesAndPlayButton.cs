/*
 * Drives two parts of the main menu: switching between the clan tabs (top-level clan panels plus
 * the members and settings sub-tabs inside the information panel), and the play button's
 * matchmaking lifecycle. Each tab handler reads the stored index of the visible panel to pick a
 * slide direction and the source panel, animates to the target, hides the sibling panels and only
 * then overwrites the index. StartMatchmaking sets isSearching, starts the server coroutine and
 * turns the play button into a cancel button, and StopMatchmaking undoes all of that. Audio
 * ducking, the play/reconnect controller swap and leaving a match share currentMatchId,
 * currentMatchRoomName and hasAcceptedMatch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Accounts;
using TallaFen.TS.Clan;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Switches to the requests tab, index 3. No clan membership check is made here, unlike the
        /// information tab. The tab image, text and panel come from clanPanelController when it
        /// exists and otherwise from Menu's own fields, which is why EnsureClanController runs
        /// before they are read. The slide direction is computed before currentTabIndex is
        /// overwritten: coming from index 4 or higher slides right, and coming from 0 to 2 slides
        /// left.
        /// </summary>
        void OnRequestsTabClicked()
        {
            PlayerStatusManager.PlayUIClickSound();
            Debug.Log("[CLAN UI] TabBar: RequestsTab");

            EnsureClanController();
            Image reqImg = clanPanelController?.requestsTabImage ?? requestsTabImage;
            Text reqTxt = clanPanelController?.requestsTabText ?? requestsTabText;
            SetTabBarAlphaAndText(reqImg, reqTxt);
            bool slideRight = currentTabIndex > 3;
            GameObject reqPanel = clanPanelController?.clanRequestsTabController ?? clanRequestsTabController;
            // The transition runs only when a requests panel was resolved. GetCurrentTabPanel is
            // read here while currentTabIndex still holds the previous tab.
            if (reqPanel != null)
                AnimateTabTransition(GetCurrentTabPanel(), reqPanel, slideRight);
            currentTabIndex = 3;
            
            // The other top-level panels are switched off explicitly, and the requests panel is
            // then forced active.
            if (clanTabController != null) clanTabController.SetActive(false);
            if (clanFindClanTabController != null) clanFindClanTabController.SetActive(false);
            if (clanInformationTabController != null) clanInformationTabController.SetActive(false);
            if (reqPanel != null)
                reqPanel.SetActive(true);
            // Applications are reloaded on every visit to this tab, and any open profile is closed
            // straight away.
            clanPanelController?.LoadApplications();
            clanPanelController?.CloseProfileImmediate();
        }

        void OnInformationTabClicked()
        {
            PlayerStatusManager.PlayUIClickSound();
            // The tab opens only when CurrentClanId is non-empty. Otherwise a yellow notice is
            // shown and currentTabIndex and all panels are left as they were.
            if (string.IsNullOrEmpty(CurrentClanId))
            {
                Debug.LogWarning("[CLAN UI] Клан не выбран или вы покинули клан");
                ShowClanNotification("Вы не в клане", Color.yellow);
                return;
            }
            
            Debug.Log("[CLAN UI] OnInformationTabClicked: Opening Information Tab");
            
            SetTabBarAlphaAndText(informationTabImage, informationTabText);
            
            // This is computed before currentTabIndex is reset. Coming from index 2 or 3 slides
            // right, and coming from 0 slides left.
            bool slideRight = currentTabIndex > 1;
            
            if (clanTabController != null) clanTabController.SetActive(false);
            if (clanFindClanTabController != null) clanFindClanTabController.SetActive(false);
            if (clanRequestsTabController != null) clanRequestsTabController.SetActive(false);
            
            if (clanInformationTabController != null)
            {
                // GetCurrentTabPanel still reflects the old index, so the outgoing panel is the
                // tab the user is leaving.
                AnimateTabTransition(GetCurrentTabPanel(), clanInformationTabController, slideRight);
                
                // Заранее деактивируем panels, чтобы только одна была видна во время анимации
                if (membersTabController != null) membersTabController.SetActive(false);
                if (settingTabController != null) settingTabController.SetActive(false);
                
                // Показываем только Members canvas (default tab)
                StartCoroutine(ShowMembersTabWithDelay(0.05f));
                
                // Установить прозрачность табов
                SetInfoTabBarAlphaAndText(membersTabImage, membersTabText);
                // Role texts are refreshed each time the information tab opens.
                EnsureClanController();
                clanPanelController?.UpdateRoleTexts();
                
                // Показать список участников
                if (!string.IsNullOrEmpty(currentClanId))
                {
                    // The member list loads only when the currentClanId field is also non-empty.
                    // The guard at the top checks the CurrentClanId property instead.
                    StartCoroutine(LoadAndDisplayClanMembers(currentClanId));
                }
            }
            
            // The index is set even when clanInformationTabController is missing, so later slide
            // directions treat the information tab as current.
            currentTabIndex = 1;
            
            // This runs on every path, including the one that skipped the block above, so the
            // profile is always closed.
            EnsureClanController();
            clanPanelController?.CloseProfileImmediate();
        }

        /// <summary>
        /// Waits the given seconds of scaled game time and then activates the members sub-panel.
        /// When membersTabController is null, currentInfoTabIndex is left untouched.
        /// </summary>
        private System.Collections.IEnumerator ShowMembersTabWithDelay(float delay)
        {
            yield return new UnityEngine.WaitForSeconds(delay);
            if (membersTabController != null)
            {
                membersTabController.SetActive(true);
                currentInfoTabIndex = 0; // Members tab active
            }
        }

        /// <summary>
        /// Switches the information sub-tab to members, index 0. slideRight is true only when
        /// leaving settings (index 1). No clan membership check is made, unlike the settings
        /// sub-tab.
        /// </summary>
        void OnMembersTabClicked()
        {
            PlayerStatusManager.PlayUIClickSound();

            SetInfoTabBarAlphaAndText(membersTabImage, membersTabText);
            bool slideRight = currentInfoTabIndex > 0;
            if (membersTabController != null)
            {
                AnimateInfoTabTransition(GetCurrentInfoTabPanel(), membersTabController, slideRight);
                membersTabController.SetActive(true);
                var rt = membersTabController.GetComponent<RectTransform>();
                // The panel is snapped back to its stored first position only when
                // originalInfoTabPositions has at least one entry. With a null or empty array the
                // assignment is skipped.
                if (rt != null && originalInfoTabPositions != null && originalInfoTabPositions.Length > 0)
                    rt.position = originalInfoTabPositions[0];
            }
            if (settingTabController != null) settingTabController.SetActive(false);

            currentInfoTabIndex = 0;
        }

        /// <summary>
        /// Switches to the settings sub-tab, index 1, after the same non-empty CurrentClanId check
        /// as the information tab. slideRight uses currentInfoTabIndex &gt; 1, which is false for
        /// both indices 0 and 1 that this code assigns.
        /// </summary>
        void OnSettingTabClicked()
        {
            PlayerStatusManager.PlayUIClickSound();
            if (string.IsNullOrEmpty(CurrentClanId))
            {
                Debug.LogWarning("Клан не выбран или вы покинули клан");
                ShowClanNotification("Вы не в клане", Color.yellow);
                return;
            }
            
                SetInfoTabBarAlphaAndText(settingTabImage, settingTabText);
            bool slideRight = currentInfoTabIndex > 1;
            if (settingTabController != null)
                {
                    AnimateInfoTabTransition(GetCurrentInfoTabPanel(), settingTabController, slideRight);
                    settingTabController.SetActive(true);
                    EnsureClanController();
                    // The settings UI is initialised and the clan type display refreshed on every
                    // open, after the panel has been activated.
                    clanPanelController?.InitializeSettingsUi();
                    clanPanelController?.RefreshClanTypeUi();
                    
                    var rt = settingTabController.GetComponent<RectTransform>();
                    // Restoring index 1 needs at least two stored positions. With fewer, the panel
                    // keeps its current position.
                    if (rt != null && originalInfoTabPositions != null && originalInfoTabPositions.Length > 1)
                        rt.position = originalInfoTabPositions[1];
                }
                if (membersTabController != null) membersTabController.SetActive(false);

                currentInfoTabIndex = 1;
        }
        
        /// <summary>
        /// Posts the current userId as a form field. onSuccess is invoked only when the reply
        /// parses through JsonUtility into AdminResponse whose role is exactly "admin" or
        /// "officer"; the comparison is case-sensitive. Any other role logs a warning, and a parse
        /// exception logs an error. A failed request returns with no log and no callback. There is
        /// no failure callback in any case.
        /// </summary>
        private IEnumerator CheckAdminOrOfficerAccess(Action onSuccess)
        {
            string url = "https://tallafen.ru/TS/check_role_in_clan.php";
            WWWForm form = new WWWForm();
            form.AddField("userId", ProfileManager.instance.userId);
            
            var www = UnityEngine.Networking.UnityWebRequest.Post(url, form);
            yield return www.SendWebRequest();

            if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                try
                {
                    AdminResponse response = JsonUtility.FromJson<AdminResponse>(www.downloadHandler.text);
                    if (response != null && (response.role == "admin" || response.role == "officer"))
                    {
                        onSuccess?.Invoke();
                        yield break;
                    }
                    Debug.LogWarning("Только администратор или офицер может открывать настройки клана");
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"Error parsing admin check response: {e.Message}");
                }
            }
        }
        
        GameObject GetCurrentInfoTabPanel()
        {
            // Maps currentInfoTabIndex to its sub-panel. Any index other than 0 or 1 yields null,
            // and that null is then passed on as the transition's source panel.
            switch (currentInfoTabIndex)
            {
                case 0: return membersTabController;
                case 1: return settingTabController;
                default: return null;
            }
        }
        
        // Только две вкладки (участники / администрирование) — без второй строки табов
        private void SetInfoTabBarAlphaAndText(Image activeImage, Text activeText)
        {
            // Labels are localised first. Both sub-tabs are then reset to the inactive look before
            // the passed pair is highlighted, so only that pair looks active. The active image is
            // the more transparent one: alpha 60/255 ≈ 0.235 against 120/255 ≈ 0.471 for inactive.
            // Active text is white, and inactive text is grey at 0.68.
            LocalizeClanTabLabels();
            const float inactiveAlpha = 120f / 255f;
            const float activeAlpha = 60f / 255f;
            Color inactiveTextColor = new Color(0.68f, 0.68f, 0.68f);

            // SetImageAlpha logs a warning on null, so each field is checked here first to avoid
            // that warning for unassigned tabs.
            if (membersTabImage != null) SetImageAlpha(membersTabImage, inactiveAlpha);
            if (settingTabImage != null) SetImageAlpha(settingTabImage, inactiveAlpha);
            if (membersTabText != null) membersTabText.color = inactiveTextColor;
            if (settingTabText != null) settingTabText.color = inactiveTextColor;

            if (activeImage != null) SetImageAlpha(activeImage, activeAlpha);
            if (activeText != null) activeText.color = Color.white;
        }
        
        /// <summary>
        /// The incoming panel is localised before it animates, so its text is already translated
        /// when it appears. The shared panel transition is then called with its last flag set to
        /// false.
        /// </summary>
        void AnimateInfoTabTransition(GameObject fromPanel, GameObject toPanel, bool slideRight)
        {
            GameLocalization.ApplyTo(toPanel);
            AnimatePanelTransition(fromPanel, toPanel, slideRight, false);
        }

        // Метод для автоматического выбора участника в списке администрирования
        public void SelectAdminMember(AdminPanelMemberItem item, ClanMemberData data)
        {
            // If clanPanelController is still null after EnsureClanController, the selection is
            // dropped without any message.
            EnsureClanController();
            clanPanelController?.SelectAdminMember(item, data);
        }
        
        public string GetRoleName(string role)
        {
            // GetRoleName, GetRoleDescription and GetRoleColor pass the role string unchanged to
            // ClanRoleInfo and return its result.
            return ClanRoleInfo.GetName(role);
        }

        public string GetRoleDescription(string role)
        {
            return ClanRoleInfo.GetDescription(role);
        }

        public Color GetRoleColor(string role)
        {
            return ClanRoleInfo.GetColor(role);
        }

        private void SetImageAlpha(Image image, float alpha)
        {
            if (image != null)
            {
                // Color is a struct, so it is copied, its alpha changed, and the copy assigned
                // back. Writing to image.color.a directly does not compile.
                Color color = image.color;
                color.a = alpha;
                image.color = color;
            }
            else
            {
                Debug.LogWarning("[Menu] Attempting to set alpha on null image");
            }
        }
        
        // ============================================================
        // МЕТОДЫ ДЛЯ МАТЧМЕЙКА
        // ============================================================

        void OnPlayButtonClicked()
        {
            // The play button works as a toggle. While searching, or while the match confirmation
            // panel is visible, a click cancels through StopMatchmaking. Otherwise the click only
            // slides to the game modes canvas; the search itself starts from
            // OnStartMatchmakingButtonClicked.
            Debug.Log($"[Matchmaking] OnPlayButtonClicked: isSearching={isSearching}, currentPanel={currentPanel?.name}, matchConfirmationPanel.activeSelf={matchConfirmationPanel?.activeSelf}");
            
            // Если поиск уже идёт ИЛИ панель подтверждения открыта - отменяем
            if (isSearching || (matchConfirmationPanel != null && matchConfirmationPanel.activeSelf))
            {
                Debug.Log("[Matchmaking] 🛑 Отменяем поиск/подтверждение");
                StopMatchmaking();
                return;
            }

            // If either the game modes canvas or currentPanel is missing, the click does nothing.
            if (gameModesCanvas != null && currentPanel != null)
            {
                Debug.Log("[Matchmaking] 🎮 Переход с " + currentPanel.name + " на gameModesCanvas");
                // Vector3.zero means "not yet recorded", so the canvas's anchored position is
                // captured once, before its first transition. anchoredPosition is a Vector2, and z
                // becomes 0 on assignment. A canvas actually anchored at the origin would be read
                // again on every click.
                if (originalGameModesCanvasPosition == Vector3.zero)
                {
                    var rt = gameModesCanvas.GetComponent<RectTransform>();
                    if (rt != null) originalGameModesCanvasPosition = rt.anchoredPosition;
                }
                AnimatePanelTransition(currentPanel, gameModesCanvas, slideRight: true, deferIncomingRaycasts: false);
            }
        }

        private void OnGameModesCloseButtonClicked()
        {
            // Close goes back one level per click. An open servers list closes first. Otherwise an
            // open server-creation panel returns to the game modes canvas. Only when neither is
            // open does the canvas return to mainPanel. Each branch returns, so at most one
            // transition runs.
            if (serversPanelList != null && serversPanelList.activeSelf)
            {
                CloseServersPanelWithAnimation();
                return;
            }
            if (serverPanelCreateController != null && serverPanelCreateController.activeSelf)
            {
                AnimatePanelTransition(serverPanelCreateController, gameModesCanvas, slideRight: true, deferIncomingRaycasts: false);
                return;
            }
            if (gameModesCanvas != null && gameModesCanvas.activeSelf && mainPanel != null)
            {
                Debug.Log("[GameModes] 🎮 Закрываем GameModesCanvas, переходим на mainPanel");
                AnimatePanelTransition(gameModesCanvas, mainPanel, slideRight: true, deferIncomingRaycasts: false);
            }
        }

        /// <summary>
        /// Обработчик нажатия кнопки "Играть" в игровых режимах
        /// </summary>
        private void OnStartMatchmakingButtonClicked()
        {
            // A game type must already be selected in GameManager. Without one the click is
            // ignored with a warning and the canvas stays open.
            if (GameManager.instance == null || GameManager.instance.CurrentGameType == null)
            {
                Debug.LogWarning("[Matchmaking] ⚠️ Выберите режим для поиска!");
                return;
            }
            
            // КРИТИЧНО: Закрываем GameModesCanvas ПЕРЕД запуском матчмейка
            if (gameModesCanvas != null)
                gameModesCanvas.SetActive(false);
            
            // The canvas was hidden just before this call, so it stays hidden even when
            // StartMatchmaking returns early on one of its own checks.
            StartMatchmaking();
        }
        
        /// <summary>
        /// Получает и инициализирует Animator для PlayButton
        /// </summary>
        private Animator GetPlayButtonAnimator()
        {
            // Resolves the play button's Animator once and caches it in playButtonAnimator. Later
            // calls return the cache without any checks. On first success it logs the controller
            // name, the current value of every parameter and the layer-0 state hashes. If the
            // Animator exists but has no controller, this call returns null, but the Animator is
            // already cached, so the next call returns it.
            if (playButton == null)
            {
                Debug.LogError("[Matchmaking] ❌ КРИТИЧНО: playButton == null! Назначьте кнопку в инспекторе!");
                return null;
            }
            
            if (playButtonAnimator != null)
                return playButtonAnimator;
            
            playButtonAnimator = playButton.GetComponent<Animator>();
            if (playButtonAnimator == null)
            {
                Debug.LogError("[Matchmaking] ❌ КРИТИЧНО: playButton не имеет Animator компонента!");
                Debug.LogError("[Matchmaking] Проверьте: на GameObject '" + playButton.gameObject.name + "' должен быть компонент Animator");
                return null;
            }
            
            if (playButtonAnimator.runtimeAnimatorController == null)
            {
                Debug.LogError("[Matchmaking] ❌ КРИТИЧНО: Animator не имеет Animator Controller!");
                return null;
            }
            
            Debug.Log("[Matchmaking] ✅ Аниматор инициализирован.");
            Debug.Log("[Matchmaking] 📁 GameObject: " + playButton.gameObject.name);
            Debug.Log("[Matchmaking] 🎬 Controller: " + playButtonAnimator.runtimeAnimatorController.name);
            
            // Выводим список параметров для диагностики
            if (playButtonAnimator.parameters != null && playButtonAnimator.parameters.Length > 0)
            {
                Debug.Log($"[Matchmaking] 📊 Параметры в контроллере ({playButtonAnimator.parameters.Length}):");
                foreach (var param in playButtonAnimator.parameters)
                {
                    string val = "?";
                    // Triggers have no readable value and are shown as "(trigger)". Floats are
                    // printed with two decimals.
                    if (param.type == AnimatorControllerParameterType.Bool)
                        val = playButtonAnimator.GetBool(param.name).ToString();
                    else if (param.type == AnimatorControllerParameterType.Float)
                        val = playButtonAnimator.GetFloat(param.name).ToString("F2");
                    else if (param.type == AnimatorControllerParameterType.Int)
                        val = playButtonAnimator.GetInteger(param.name).ToString();
                    else if (param.type == AnimatorControllerParameterType.Trigger)
                        val = "(trigger)";
                    Debug.Log($"[Matchmaking]   • {param.name} ({param.type}) = {val}");
                }
            }
            else
            {
                Debug.LogWarning("[Matchmaking] ⚠️ В Animator Controller НЕТ параметров!");
            }
            
            // Выводим информацию о текущем состоянии
            if (playButtonAnimator.layerCount > 0)
            {
                // Only hashes are logged, the short name hash and the full path hash, because
                // state names are not available at runtime.
                AnimatorStateInfo stateInfo = playButtonAnimator.GetCurrentAnimatorStateInfo(0);
                Debug.Log($"[Matchmaking] 🎯 Текущее состояние: {stateInfo.shortNameHash} (индекс: {playButtonAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash})");
            }
            
            return playButtonAnimator;
        }

        /// <summary>
        /// Начинает поиск соответствующего игрока на сервере
        /// </summary>
        public void StartMatchmaking()
        {
            // КРИТИЧНО: Синхронизируем выбранную карту и режим в GameManager перед поиском
            SyncSelectedMapAndModeToGameManager();
            
            // These checks run after the map and mode sync. A game type, a positive userId and a
            // game server that reports IsReadyToSend are all required. Only the transport failure
            // shows an error to the player; the other two only log.
            if (GameManager.instance == null || GameManager.instance.CurrentGameType == null)
            {
                Debug.LogError("[Matchmaking] ❌ В GameManager не выбран режим!");
                return;
            }
            
            if (ProfileManager.instance == null || ProfileManager.instance.userId <= 0)
            {
                Debug.LogError("[Matchmaking] ❌ ProfileManager не инициализирован!");
                return;
            }
            if (gameServer == null || !gameServer.IsReadyToSend)
            {
                Debug.LogError("[Matchmaking] ❌ Game server transport not ready — cannot start matchmaking");
                ShowOperationError("Сервер", "Нет соединения с сервером. Подождите пару секунд и попробуйте снова.");
                return;
            }

            // State is set only after every check has passed. searchStartTime records scaled
            // Time.time as the start of the search. The server request runs as a coroutine, so the
            // rest of this method finishes before any reply arrives.
            isSearching = true;
            searchStartTime = Time.time;
            SyncMatchmakingIndicator();
            StartCoroutine(StartMatchmakingOnServer());
            
            // ВКЛЮЧАЕМ АНИМАЦИЮ при отправке запроса на поиск
            var animator = GetPlayButtonAnimator();
            if (animator != null)
            {
                // Проверяем, существует ли параметр IsSearching
                bool paramExists = false;
                // Only a Bool parameter named exactly "IsSearching" counts. A parameter with that
                // name but another type is reported as missing, and SetBool is skipped.
                if (animator.parameters != null)
                {
                    foreach (var param in animator.parameters)
                    {
                        if (param.name == "IsSearching" && param.type == AnimatorControllerParameterType.Bool)
                        {
                            paramExists = true;
                            break;
                        }
                    }
                }
                
                if (paramExists)
                {
                    Debug.Log("[Matchmaking] 📝 Устанавливаем IsSearching = true");
                    animator.SetBool("IsSearching", true);
                    // The value is read back only so it can be confirmed in the log.
                    bool actualValue = animator.GetBool("IsSearching");
                    Debug.Log($"[Matchmaking] ✅ IsSearching установлен. Текущее значение: {actualValue}");
                }
                else
                {
                    Debug.LogError("[Matchmaking] ❌ ОШИБКА: Параметр 'IsSearching' НЕ НАЙДЕН в Animator Controller!");
                    Debug.Log("[Matchmaking] ⚠️ Добавьте параметр 'IsSearching' (тип Bool) в Animator Controller!");
                }
            }
            else
            {
                Debug.LogError("[Matchmaking] ❌ Не удается получить Animator для playButton!");
            }
            
            // The button now reads as cancel. Its next click goes to StopMatchmaking because
            // isSearching is true.
            if (playButtonText != null)
                playButtonText.text = GameLocalization.Translate("Отмена");
            
            // Показываем время подбора
            if (passTimeText != null)
            {
                // The elapsed-time label is shown and reset to 0:00 for the new search.
                passTimeText.gameObject.SetActive(true);
                passTimeText.text = "0:00";
            }
            
            // Показываем панель опций с выбранной картой и режимом
            if (playOptionsButton != null)
            {
                playOptionsButton.SetActive(true);
                if (playOptionsGameModeText != null && GameManager.instance != null && GameManager.instance.CurrentGameType != null)
                    playOptionsGameModeText.text = GameManager.instance.CurrentGameType.GameTypeFullName;
                // The map label always shows the translated random-map text, not the synced map
                // name.
                if (playOptionsMapNameText != null)
                    playOptionsMapNameText.text = GameLocalization.Translate("Случайная карта");
            }
            
            if (gameModesCanvas != null)
                gameModesCanvas.SetActive(false);
            
            // The view returns to mainPanel, but currentPanel is not reassigned here.
            if (mainPanel != null)
                mainPanel.SetActive(true);
            
            Debug.Log("[Matchmaking] 🔍 Начинаем поиск игрока. Режим: " + GameManager.instance.CurrentGameType.GameTypeFullName + ", Карта: " + GameManager.instance.CurrentMap.MapName);
        }

        /// <summary>
        /// Остановляет поиск совпадения и отменяет поиск на сервере
        /// </summary>
        void StopMatchmaking()
        {
            // Undoes everything StartMatchmaking and the confirmation flow set up, and can be
            // reached from either state. A cancel message goes to the server only while
            // isSearching is still true; when it is already false, nothing is sent from here.
            StopMatchStartingVisual();

            if (isSearching && gameServer != null)
            {
                gameServer.CancelMatchmaking();
            }

            // hasAcceptedMatch and isAnimating are cleared together with isSearching, so the next
            // search starts without an accepted match.
            isSearching = false;
            hasAcceptedMatch = false; // Сбрасываем флаг принятия матча
            isAnimating = false;
            SyncMatchmakingIndicator();
            
            // ОТКЛЮЧАЕМ АНИМАЦИЮ при отменении поиска
            var animator = GetPlayButtonAnimator();
            if (animator != null)
            {
                // Проверяем, существует ли параметр IsSearching
                bool paramExists = false;
                if (animator.parameters != null)
                {
                    foreach (var param in animator.parameters)
                    {
                        if (param.name == "IsSearching" && param.type == AnimatorControllerParameterType.Bool)
                        {
                            paramExists = true;
                            break;
                        }
                    }
                }
                
                // This mirrors the start path: IsSearching is set back to false only when the Bool
                // parameter exists.
                if (paramExists)
                {
                    Debug.Log("[Matchmaking] 📝 Устанавливаем IsSearching = false");
                    animator.SetBool("IsSearching", false);
                    bool actualValue = animator.GetBool("IsSearching");
                    Debug.Log($"[Matchmaking] ✅ IsSearching отключен. Текущее значение: {actualValue}");
                }
                else
                {
                    Debug.LogError("[Matchmaking] ❌ ОШИБКА: Параметр 'IsSearching' НЕ НАЙДЕН в Animator Controller!");
                }
            }
            else
            {
                Debug.LogError("[Matchmaking] ❌ Не удается получить Animator для отключения анимации!");
            }
            
            // Останавливаем обновление таймера
            if (searchCoroutine != null)
            {
                // Both the search timer and the confirmation timer are stopped, and their handles
                // are nulled, so repeated stops skip them.
                StopCoroutine(searchCoroutine);
                searchCoroutine = null;
            }
            
            // Останавливаем обновление таймера в panel_match_confirm
            if (matchConfirmationCoroutine != null)
            {
                StopCoroutine(matchConfirmationCoroutine);
                matchConfirmationCoroutine = null;
            }

            ClearCasualMatchStartGate();

            if (playButtonText != null)
                playButtonText.text = GameLocalization.Translate("Играть");

            if (passTimeText != null)
            {
                passTimeText.gameObject.SetActive(false);
                passTimeText.text = "0:00";
            }

            if (playOptionsButton != null)
                playOptionsButton.SetActive(false);

            // Hiding the confirmation panel also calls RestoreAudio, even if the panel was not
            // showing. Its CanvasGroup alpha is reset to 1 so the next showing starts fully
            // opaque.
            if (matchConfirmationPanel != null)
            {
                matchConfirmationPanel.SetActive(false);
                RestoreAudio();
                var cg = matchConfirmationPanel.GetComponent<CanvasGroup>();
                if (cg != null) cg.alpha = 1f;
            }

            if (confirmController != null)
                confirmController.SetActive(false);
            if (playersController != null)
                playersController.SetActive(false);

            if (mainPanel != null) mainPanel.SetActive(true);
            // currentPanel is set to mainPanel even when mainPanel is null, so it always matches
            // the view this method returns to.
            currentPanel = mainPanel;
            // КРИТИЧНО: Отключаем gameModesCanvas при отмене матчмейка в ЛЮБОМ случае
            if (gameModesCanvas != null)
            {
                gameModesCanvas.SetActive(false);
                Debug.Log("[Matchmaking] ✅ gameModesCanvas выключена");
            }
            
            Debug.Log("[Matchmaking] ✅ Поиск полностью отменен. Вернулись на mainPanel. currentPanel = " + currentPanel?.name);
            
            // Возвращаемся к блоку где была кнопка PlayButton
            ShowPlayController();
        }
        
        /// <summary>
        /// Отображает блок со стандартной кнопкой PlayButton контроллера
        /// </summary>
        private void ShowPlayController()
        {
            // Shows the play controller, hides the reconnect controller, and clears
            // activeMatchRoom on PlayerStatusManager.
            if (playButtonController != null)
                playButtonController.SetActive(true);
            if (reconnectButtonController != null)
                reconnectButtonController.SetActive(false);
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.Instance.activeMatchRoom = "";
        }

        void DuckAudio()
        {
            // Records AudioListener.volume in preDuckVolume so RestoreAudio can put it back. The
            // listener volume itself is not changed here. Ambient sound is then muted, menu music
            // ducked, and the confirmation loop started. A second call before a restore overwrites
            // the saved value.
            preDuckVolume = AudioListener.volume;
            if (GameManager.instance != null)
                GameManager.instance.MuteAmbientForRoomJoin();
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.Instance.SetMenuMusicDuckedForMatchConfirm(true);
                PlayerStatusManager.Instance.PlayMatchConfirmPanelLoop();
            }
            Debug.Log($"[Audio] 🔉 Match confirm mute (listener={AudioListener.volume})");
        }

        void RestoreAudio()
        {
            // Undoes DuckAudio in this order: the listener volume comes back from preDuckVolume,
            // then the ambient sound, then the loop is stopped before the menu music is un-ducked.
            AudioListener.volume = preDuckVolume;
            if (GameManager.instance != null)
                GameManager.instance.RestoreAmbientAfterRoomJoinCancel();
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.Instance.StopMatchConfirmPanelLoop();
                PlayerStatusManager.Instance.SetMenuMusicDuckedForMatchConfirm(false);
            }

            Debug.Log($"[Audio] 🔊 Restored: {AudioListener.volume}");
        }
        
        /// <summary>
        /// Отображает блок с кнопкой ReconnectButton (после принятия матча)
        /// </summary>
        private void ShowReconnectController()
        {
            // Unlike ShowPlayController, this leaves activeMatchRoom as it is.
            if (playButtonController != null)
                playButtonController.SetActive(false);
            if (reconnectButtonController != null)
                reconnectButtonController.SetActive(true);

            Debug.Log("[Matchmaking] 🔄 ReconnectController показан (матч принят)");
        }

        /// <summary>Сброс состояния матча; показ кнопки Играть и статус online.</summary>
        public static void NotifyMatchEndedInMenu()
        {
            // Static entry point; it does nothing when no Menu Instance exists. It clears the
            // match ids and the accepted flag, sets isCasualMatchmakingFlow back to true, shows
            // the play controller and sets the player status to "online".
            if (Instance == null)
                return;

            Instance.currentMatchId = "";
            Instance.currentMatchRoomName = "";
            Instance.hasAcceptedMatch = false;
            Instance.isCasualMatchmakingFlow = true;

            if (Instance.reconnectButtonController != null)
                Instance.reconnectButtonController.SetActive(false);
            Instance.ShowPlayController();

            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.Instance.activeMatchRoom = "";
                PlayerStatusManager.Instance.SetStatus("online");
            }

            Debug.Log("[Menu] Матч завершён — reconnect скрыт, статус online");
        }

        /// <summary>
        /// КРИТИЧНО: Обработчик нажатия кнопки Disconnect в panel_match_playing
        /// Покидает матч и возвращает кнопку Играть
        /// </summary>
        void OnDisconnectMatchButtonClicked()
        {
            // Leaves the current match in three steps: a room-leave request through testServer, an
            // "abandon_match" message to the server, and leaving the local multiplayer room. The
            // match fields are cleared before the local room is left, and the play controller is
            // shown at the end.
            Debug.Log("[Matchmaking] 🚪 Игрок нажал Disconnect — покидаем матч");
            
            // КРИТИЧНО: Отправляем запрос на выход из комнаты
            string disconnectRoomName = !string.IsNullOrEmpty(currentMatchRoomName)
                ? currentMatchRoomName
                : (MultiplayerNetwork.room != null ? MultiplayerNetwork.room.Name : "");
            // The room name prefers currentMatchRoomName and falls back to the connected room's
            // name. With neither, no room-leave is sent. A userId of "0" is sent when no profile
            // exists.
            if (testServer != null && !string.IsNullOrEmpty(disconnectRoomName))
            {
                testServer.SendPhotonRoomLeave(
                    disconnectRoomName,
                    ProfileManager.instance != null ? ProfileManager.instance.userId.ToString() : "0");
            }

            // Сообщаем серверу об уходе из матча
            UdpGameTransport abandonTransport = gameServer ?? testServer;
            // The abandon message goes through gameServer, or through testServer when gameServer
            // is null. It carries only the type field.
            if (abandonTransport != null)
            {
                var abandonMessage = new JObject
                {
                    ["type"] = "abandon_match"
                };
                abandonTransport.SendServerMessage(abandonMessage);
            }
            
            // Сброс активного матча
            currentMatchId = "";
            currentMatchRoomName = "";
            hasAcceptedMatch = false;
            if (PlayerStatusManager.Instance != null)
                PlayerStatusManager.Instance.activeMatchRoom = "";

            // LeaveRoom is called only while MultiplayerNetwork reports being in a room.
            if (MultiplayerNetwork.inRoom)
            {
                Debug.Log("[Matchmaking] 🚪 MultiplayerNetwork.LeaveRoom()");
                MultiplayerNetwork.LeaveRoom();
            }
            
            ShowPlayController();
        }
    }
}
