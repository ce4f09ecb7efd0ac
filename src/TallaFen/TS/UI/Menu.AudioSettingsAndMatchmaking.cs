/*
 * Drives three parts of the main menu: clan tab labels and the UI reset after leaving a clan, the
 * master and music volume sliders saved in PlayerPrefs, and the casual matchmaking flow. Volume
 * changes go into currentMasterVolume and currentMusicVolume, then to the sliders and labels
 * without re-firing slider events, then to PlayerStatusManager. Matchmaking asks gameServer to
 * start a search and runs the elapsed-time display while isSearching holds. It then shows the
 * confirmation panel with a countdown. A join through DoMatchStartJoinWS starts only once the
 * countdown has finished and start data is pending.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;


using TallaFen.TS.Accounts;
using TallaFen.TS.Clan;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;


using TMPro;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

using FMODUnity;


namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Each label is passed to GameLocalization.SetLocalizedText together with its own current
        /// text. Null labels are not skipped; they are passed on with a null text.
        /// </summary>
        private void LocalizeClanTabLabels()
        {
            GameLocalization.SetLocalizedText(clanTabText, clanTabText != null ? clanTabText.text : null);
            GameLocalization.SetLocalizedText(informationTabText, informationTabText != null ? informationTabText.text : null);
            GameLocalization.SetLocalizedText(findClanTabText, findClanTabText != null ? findClanTabText.text : null);
            GameLocalization.SetLocalizedText(requestsTabText, requestsTabText != null ? requestsTabText.text : null);
            GameLocalization.SetLocalizedText(membersTabText, membersTabText != null ? membersTabText.text : null);
            GameLocalization.SetLocalizedText(settingTabText, settingTabText != null ? settingTabText.text : null);
            GameLocalization.SetLocalizedText(clanChatItemTabText, clanChatItemTabText != null ? clanChatItemTabText.text : null);
            // This label belongs to clanPanelController, so both the controller and the label are
            // null-checked before their text is read.
            GameLocalization.SetLocalizedText(clanPanelController != null ? clanPanelController.requestsTabText : null,
                clanPanelController != null && clanPanelController.requestsTabText != null ? clanPanelController.requestsTabText.text : null);
        }
        /// <summary>
        /// Maps currentTabIndex 0 to 3 onto the four clan panels. Any other index, negative ones
        /// included, returns null, so callers must handle a null panel.
        /// </summary>
        private GameObject GetCurrentTabPanel()
        {
            switch (currentTabIndex)
            {
                case 0: return clanTabController;
                case 1: return clanInformationTabController;
                case 2: return clanFindClanTabController;
                case 3: return clanRequestsTabController;
                default: return null;
            }
        }
        /// <summary>
        /// Asks the membership endpoint whether the current user is in a clan. It then turns the
        /// join/apply button on every listed ClanItem on or off to match.
        /// </summary>
        private IEnumerator UpdateFindClanButtonsInteractableCoroutine()
        {
            string url = "https://game-api.example:8888" + $"/api/clans/membership?userId={ProfileManager.instance.userId}";
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            // inClan starts false. A failed request, a non-success result or a JSON parse
            // exception therefore leaves every join button interactable.
            bool inClan = false;
            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var membershipData = JsonUtility.FromJson<ClanMembershipResponse>(www.downloadHandler.text);
                    // Either flag counts as membership. For example, a response with inClan false
                    // but a non-null clan still disables the buttons.
                    inClan = membershipData != null && (membershipData.inClan || membershipData.clan != null);
                }
                catch (Exception)
                {
                }
            }
            if (clanListContentTarget != null)
            {
                // Only the direct children of the list container are visited, and children without
                // a ClanItem or a button are skipped.
                foreach (Transform item in clanListContentTarget)
                {
                    var clanItemComponent = item.GetComponent<ClanItem>();
                    if (clanItemComponent != null && clanItemComponent.joinOrApplyButton != null)
                    {
                        clanItemComponent.joinOrApplyButton.interactable = !inClan;
                    }
                }
            }
        }
        /// <summary>
        /// Only writes the message to the Unity log; nothing on screen changes.
        /// </summary>
        private void ShowClanNotification(string message, UnityEngine.Color color)
        {
            Debug.Log($"[Clan Notification] {message}");
        }
        /// <summary>
        /// Static, so it can be called without a Menu instance. If no NoticeManager resolves, it
        /// returns without showing anything. A null body is replaced by a default error text, and
        /// the notice has one agree button.
        /// </summary>
        public static void ShowOperationError(string title, string body)
        {
            var nm = NoticeManager.Resolve();
            if (nm == null) return;
            nm.FastError(title, new NoticeManager.Args.ArgsButton
            {
                but_txt = "ОК",
                type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Agree
            }, body ?? "Произошла ошибка.", string.Empty);
        }
        /// <summary>
        /// Resets the cached clan identity to no id, role "member" and type "open". It clears the
        /// panel's clan and request data and returns to the first clan tab. EnsureClanController
        /// runs before clanPanelController is read.
        /// </summary>
        public void OnClanLeft()
        {
            currentClanId = null;
            currentUserClanRole = "member";
            currentClanType = "open";
            EnsureClanController();
            if (clanPanelController != null)
            {
                clanPanelController.SetMembershipPanelsVisible(false);
                clanPanelController.ClearClanDisplayData();
                clanPanelController.ClearClanRequestsUi();
            }
            if (clanTabController != null) clanTabController.SetActive(true);
            if (clanInformationTabController != null) clanInformationTabController.SetActive(false);
            if (settingTabController != null) settingTabController.SetActive(false);
            if (membersTabController != null) membersTabController.SetActive(false);

            // With no clan there is nothing to show, so the info sub-tab index goes back to 0 and
            // its button is disabled before the membership UI is told the user is not in a clan.
            currentInfoTabIndex = 0;
            if (informationTabButton != null)
            {
                informationTabButton.interactable = false;
            }
            UpdateClanMembershipUI(false, null);
        }
        /// <summary>
        /// The role is stored first, then the panel re-evaluates permissions. If there is no
        /// controller, only the stored role changes.
        /// </summary>
        public void SetUserClanRole(string role)
        {
            currentUserClanRole = role;
            EnsureClanController();
            clanPanelController?.RefreshRolePermissions();
        }
        /// <summary>
        /// A null type becomes "open". When a current clan id exists, every cached entry in
        /// allClans matching it gets the new type, not just the first one. The panel UI is
        /// refreshed after that.
        /// </summary>
        public void SetCurrentClanType(string clanType)
        {
            currentClanType = clanType ?? "open";

            if (!string.IsNullOrEmpty(CurrentClanId))
            {
                for (int i = 0; i < allClans.Count; i++)
                {
                    ClanData clan = allClans[i];
                    // id is preferred and clan_id is used only when id is null. An empty id is not
                    // replaced by clan_id.
                    if (clan != null && (clan.id ?? clan.clan_id) == CurrentClanId)
                    {
                        clan.type = currentClanType;
                    }
                }
            }

            EnsureClanController();
            if (clanPanelController != null)
                clanPanelController.RefreshClanTypeUi();
        }
        /// <summary>
        /// Copies the given clan's type onto the first matching entry in allClans, then stops
        /// looking. A non-empty type then goes through SetCurrentClanType, which also updates
        /// currentClanType and refreshes the UI. An empty or null type only refreshes the UI, and
        /// currentClanType is left as it was.
        /// </summary>
        private void RefreshClanTypeUiLocalClanCache(ClanData clan)
        {
            if (clan == null)
                return;

            // Example: a clan with a null id and a clan_id "c7" is matched against cached entries
            // as "c7". A clan with neither id returns without any change.
            string matchId = clan.id ?? clan.clan_id;
            if (string.IsNullOrEmpty(matchId))
                return;

            for (int i = 0; i < allClans.Count; i++)
            {
                ClanData c = allClans[i];
                if (c != null && (c.id ?? c.clan_id) == matchId)
                {
                    c.type = clan.type;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(clan.type))
                SetCurrentClanType(clan.type);
            else if (clanPanelController != null)
                clanPanelController.RefreshClanTypeUi();
        }
        /// <summary>
        /// Passes the request to profileController and does nothing when it is null.
        /// </summary>
        public void DisplayPlayerProfile()
        {
            profileController?.DisplayPlayerProfile();
        }
        /// <summary>Актуализировать блок статистики.</summary>
        public void UpdatePlayerStatsDisplay()
        {
            profileController?.UpdatePlayerStatsDisplay();
        }
        /// <summary>
        /// Needs PlayerStatusManager.Instance. Without it, the method returns before any slider is
        /// set up, so no volume listeners get attached.
        /// </summary>
        private void InitializeAudioSettings()
        {
            Debug.Log("[Audio] Инициализация аудио слайдеров...");
            if (PlayerStatusManager.Instance == null)
            {
                Debug.LogError("[Audio] ❌ PlayerStatusManager.Instance НЕ НАЙДЕН! Инициализируйте его первым!");
                return;
            }

            if (masterVolumeSlider != null)
            {
                masterVolumeSlider.minValue = 0f;
                masterVolumeSlider.maxValue = 1f;
                // The value is set before the handler is attached. On the first call this
                // assignment does not reach OnMasterVolumeChanged. On a repeat call, the earlier
                // listener is still attached and fires if the value changes.
                masterVolumeSlider.value = currentMasterVolume;
                // Removing and then adding the handler keeps exactly one subscription, however
                // many times initialization runs.
                masterVolumeSlider.onValueChanged.RemoveListener(OnMasterVolumeChanged);
                masterVolumeSlider.onValueChanged.AddListener(OnMasterVolumeChanged);
                Debug.Log("[Audio] ✓ Master Volume слайдер инициализирован");
            }
            else
                Debug.LogWarning("[Audio] ⚠ masterVolumeSlider не назначен в инспекторе!");

            if (musicVolumeSlider != null)
            {
                musicVolumeSlider.minValue = 0f;
                musicVolumeSlider.maxValue = 1f;
                musicVolumeSlider.value = currentMusicVolume;
                musicVolumeSlider.onValueChanged.RemoveListener(OnMusicVolumeChanged);
                musicVolumeSlider.onValueChanged.AddListener(OnMusicVolumeChanged);
                Debug.Log("[Audio] ✓ Music Volume слайдер инициализирован");
            }
            else
                Debug.LogWarning("[Audio] ⚠ musicVolumeSlider не назначен в инспекторе!");

            UpdateVolumeDisplayText();
        }
        private void OnMasterVolumeChanged(float value)
        {
            // The value is clamped to 0 to 1. Then the label is updated and the change is pushed
            // to PlayerStatusManager, in that order.
            currentMasterVolume = Mathf.Clamp01(value);
            UpdateVolumeDisplayText();
            ApplyAudioSettings();
        }
        private void OnMusicVolumeChanged(float value)
        {
            // The value is stored as received; when it comes from the slider, the slider's 0 to 1
            // range bounds it.
            currentMusicVolume = value;
            UpdateVolumeDisplayText();
            ApplyAudioSettings();
        }
        private void UpdateVolumeDisplayText()
        {
            // When the master slider exists, it is the source of truth for the master value and
            // overrides the field. The music value is not re-read from its slider.
            if (masterVolumeSlider != null)
            {
                currentMasterVolume = Mathf.Clamp01(masterVolumeSlider.value);
            }

            if (masterVolumeText != null)
            {
                // F2 rounds to two decimals in the current culture. For example, 0.756 becomes
                // "0.76", or "0,76" under a culture that uses a decimal comma.
                string s = currentMasterVolume.ToString("F2");
                // GetComponentInParent also checks the label's own object. Inside an InputField,
                // the text is set without notify so the field's change callbacks do not fire.
                UnityEngine.UI.InputField inputField = masterVolumeText.GetComponentInParent<UnityEngine.UI.InputField>();
                if (inputField != null)
                {
                    inputField.SetTextWithoutNotify(s);
                }
                else
                {
                    masterVolumeText.text = s;
                }
                Debug.Log($"[Audio] Master Volume: value={currentMasterVolume:F3}, formatted={s}, text.text={masterVolumeText.text}");
            }
            else
            {
                Debug.LogWarning("[Audio] masterVolumeText не назначен!");
            }

            if (musicVolumeText != null)
            {
                string s = currentMusicVolume.ToString("F2");
                musicVolumeText.text = s;
                Debug.Log($"[Audio] Music Volume: value={currentMusicVolume:F3}, formatted={s}, text.text={musicVolumeText.text}");
            }
            else
            {
                Debug.LogWarning("[Audio] musicVolumeText не назначен!");
            }
        }
        /// <summary>
        /// Pushes both volumes to PlayerStatusManager when it exists; otherwise the change is
        /// silently not applied. Nothing is saved here.
        /// </summary>
        private void ApplyAudioSettings()
        {
            if (PlayerStatusManager.Instance != null)
            {
                PlayerStatusManager.Instance.ApplyAudioSettingsFromMixer(currentMasterVolume, currentMusicVolume);
            }
        }
        /// <summary>
        /// SetValueWithoutNotify keeps OnMusicVolumeChanged from running again while the slider is
        /// synced. The label is refreshed and the volume applied once, explicitly.
        /// </summary>
        public void ApplyMusicVolumeFromSettings(float volume)
        {
            currentMusicVolume = Mathf.Clamp01(volume);
            if (musicVolumeSlider != null)
            {
                musicVolumeSlider.SetValueWithoutNotify(currentMusicVolume);
            }
            UpdateVolumeDisplayText();
            ApplyAudioSettings();
        }
        /// <summary>
        /// Same as the music-only path, but for both volumes. Each value is clamped to 0 to 1
        /// first, so out-of-range settings, such as 1.4 becoming 1, never reach the sliders.
        /// </summary>
        public void ApplyAudioSettingsFromSettings(float masterVolume, float musicVolume)
        {
            currentMasterVolume = Mathf.Clamp01(masterVolume);
            currentMusicVolume = Mathf.Clamp01(musicVolume);

            if (masterVolumeSlider != null)
            {
                masterVolumeSlider.SetValueWithoutNotify(currentMasterVolume);
            }
            if (musicVolumeSlider != null)
            {
                musicVolumeSlider.SetValueWithoutNotify(currentMusicVolume);
            }
            UpdateVolumeDisplayText();
            ApplyAudioSettings();
        }
        /// <summary>
        /// Reads both saved volumes, defaulting to 1 when a key is missing, and syncs sliders and
        /// labels. Unlike LoadAudioSettings, it does not call ApplyAudioSettings.
        /// </summary>
        public void LoadAudioSettingsFromMixer()
        {
            currentMasterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("MasterVolume", 1f));
            currentMusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("MusicVolume", 1f));

            if (masterVolumeSlider != null)
            {
                masterVolumeSlider.SetValueWithoutNotify(currentMasterVolume);
            }
            if (musicVolumeSlider != null)
            {
                musicVolumeSlider.SetValueWithoutNotify(currentMusicVolume);
            }
            UpdateVolumeDisplayText();
            Debug.Log($"[Audio] Загруженные настройки: Master={currentMasterVolume:F2}, Music={currentMusicVolume:F2}");
        }
        /// <summary>
        /// The only method here that writes the two keys. PlayerPrefs.Save flushes them to storage
        /// at once.
        /// </summary>
        public void SaveAudioSettings()
        {
            PlayerPrefs.SetFloat("MasterVolume", currentMasterVolume);
            PlayerPrefs.SetFloat("MusicVolume", currentMusicVolume);
            PlayerPrefs.Save();
            Debug.Log($"[Audio] Настройки сохранены: Master={currentMasterVolume:F2}, Music={currentMusicVolume:F2}");
        }
        /// <summary>
        /// Same loading as LoadAudioSettingsFromMixer, then the loaded values are also applied to
        /// PlayerStatusManager.
        /// </summary>
        public void LoadAudioSettings()
        {
            Debug.Log("[Audio] Загрузка сохраненных аудио настроек...");
            currentMasterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("MasterVolume", 1f));
            currentMusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("MusicVolume", 1f));
            Debug.Log($"[Audio] Загружены настройки: Master={currentMasterVolume:F2}, Music={currentMusicVolume:F2}");

            if (masterVolumeSlider != null)
            {
                masterVolumeSlider.SetValueWithoutNotify(currentMasterVolume);
            }

            if (musicVolumeSlider != null)
            {
                musicVolumeSlider.SetValueWithoutNotify(currentMusicVolume);
            }

            UpdateVolumeDisplayText();
            ApplyAudioSettings();
        }
        public void ResetAudioSettings()
        {
            currentMasterVolume = 1f;
            currentMusicVolume = 1f;

            // These use the value setter, not SetValueWithoutNotify. If a slider's value actually
            // changes and listeners are attached, the volume handlers fire as well as the explicit
            // apply below.
            if (masterVolumeSlider != null) masterVolumeSlider.value = currentMasterVolume;
            if (musicVolumeSlider != null) musicVolumeSlider.value = currentMusicVolume;

            UpdateVolumeDisplayText();
            ApplyAudioSettings();

            // With the keys deleted, later loads fall back to the default of 1.
            PlayerPrefs.DeleteKey("MasterVolume");
            PlayerPrefs.DeleteKey("MusicVolume");
            PlayerPrefs.Save();

            Debug.Log("[Audio] Настройки сброшены на дефолт");
        }
        /// <summary>
        /// Logs the object, then each of its components, then recurses into every child with one
        /// more depth level. Indentation is two spaces per level, so depth 3 gives six spaces.
        /// </summary>
        private void PrintHierarchy(Transform transform, int depth)
        {
            string indent = new string(' ', depth * 2);

            Debug.Log($"{indent}📦 {transform.name} ({transform.gameObject.GetComponents<Component>().Count()} компонентов)");

            Component[] components = transform.gameObject.GetComponents<Component>();
            // The first matching branch decides the log line. Null entries, such as missing
            // scripts, fall through every branch and are not logged.
            foreach (Component component in components)
            {
                if (component is UnityEngine.UI.Button btn)
                {
                    Debug.Log($"{indent}  ╰─ 🔘 Button (interactable={btn.interactable})");
                }
                else if (component is UnityEngine.UI.Image img)
                {
                    Debug.Log($"{indent}  ╰─ 🖼\uFE0F  Image ({img.name})");
                }
                else if (component is UnityEngine.UI.Text)
                {
                    Debug.Log($"{indent}  ╰─ 📝 Text");
                }
                else if (component is RectTransform rect)
                {
                    Debug.Log($"{indent}  ╰─ 📐 RectTransform (size={rect.rect.size})");
                }
                else if (component is UnityEngine.UI.LayoutGroup)
                {
                    Debug.Log($"{indent}  ╰─ 📊 LayoutGroup");
                }
                else if (component != null)
                {
                    Debug.Log($"{indent}  ╰─ • {component.GetType().Name}");
                }
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                PrintHierarchy(transform.GetChild(i), depth + 1);
            }
        }
        /// <summary>
        /// Switches the UI into searching mode: the play button reads cancel, the timer shows 0:00,
        /// and the options button shows the mode and a random map. It then asks gameServer to start
        /// matchmaking. It yields no frames itself; the result arrives later through the callback.
        /// isSearching and searchStartTime are not set here, and UpdateSearchTimer depends on both.
        /// </summary>
        private IEnumerator StartMatchmakingOnServer()
        {
            if (playButtonText != null)
            {
                playButtonText.text = GameLocalization.Translate("Отмена");
            }
            if (passTimeText != null)
            {
                passTimeText.gameObject.SetActive(true);
                passTimeText.text = "0:00";
            }
            if (playOptionsButton != null)
            {
                playOptionsButton.SetActive(true);
                if (playOptionsGameModeText != null && TallaFen.TS.Gameplay.GameManager.instance != null && TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType != null)
                {
                    playOptionsGameModeText.text = TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType.GameTypeFullName;
                }
                if (playOptionsMapNameText != null)
                {
                    playOptionsMapNameText.text = GameLocalization.Translate("Случайная карта");
                }
            }
            if (gameModesCanvas != null) gameModesCanvas.SetActive(false);
            if (mainPanel != null) mainPanel.SetActive(true);

            string gameType = TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType.GameTypeLoadName;
            // The log reports this pool's size; the map pool is built for random casual map
            // choice.
            JArray mapPool = BuildCasualMatchmakingMapPool();

            Debug.Log($"[Matchmaking] DEBUG - game_type='{gameType}', map_pool={mapPool.Count} (random)");

            if (gameServer != null)
            {
                // The timer starts only when the server accepts the request. On failure,
                // isSearching is cleared so the timer would stop at once.
                gameServer.StartMatchmaking(gameType, mapPool, (success) =>
                {
                    if (success)
                    {
                        Debug.Log($"[Matchmaking] ✅ Запрос на поиск отправлен через Game Server!");
                        // Any earlier timer is stopped first, so only one coroutine writes
                        // passTimeText.
                        if (searchCoroutine != null) StopCoroutine(searchCoroutine);
                        searchCoroutine = StartCoroutine(UpdateSearchTimer());
                    }
                    else
                    {
                        Debug.LogError($"[Matchmaking] ❌ Ошибка отправки запроса через WebSocket");
                        isSearching = false;
                    }
                });
            }
            else
            {
                Debug.LogError($"[Matchmaking] ❌ testServer не инициализирован!");
                isSearching = false;
            }

            yield break;
        }
        /// <summary>
        /// Runs while isSearching holds and refreshes the elapsed time twice a second, so the
        /// display lags by at most half a second. When the search ends, the last value stays on
        /// screen.
        /// </summary>
        private IEnumerator UpdateSearchTimer()
        {
            while (isSearching)
            {
                // Example: 125.7 seconds elapsed gives minutes 2 and seconds 5, shown as "2:05".
                // Time.time follows the time scale.
                float elapsedTime = Time.time - searchStartTime;
                int minutes = (int)(elapsedTime / 60f);
                int seconds = (int)(elapsedTime % 60f);

                if (passTimeText != null && isSearching)
                {
                    passTimeText.text = $"{minutes}:{seconds:D2}";
                }

                yield return new WaitForSeconds(0.5f);
            }
        }
        /// <summary>Показать панель перехода к матчу.</summary>
        private void ShowCasualMatchTransitionPanel(JObject data)
        {
            // Can run again while the panel is already visible. In that case the gate reset, audio
            // ducking, sound and countdown restart are skipped, and only the session data and
            // texts are refreshed.
            ApplyMatchmakingSessionFromServer(data);
            bool alreadyShowingConfirm = matchConfirmationPanel != null && matchConfirmationPanel.activeSelf;
            if (!alreadyShowingConfirm)
                ResetCasualMatchStartGate();
            if (passTimeText != null) passTimeText.gameObject.SetActive(false);
            if (playOptionsButton != null) playOptionsButton.SetActive(false);
            Animator pba = GetPlayButtonAnimator();
            if (pba != null) pba.SetBool("IsSearching", false);

            if (matchConfirmationPanel != null)
            {
                matchConfirmationPanel.SetActive(true);
                if (!alreadyShowingConfirm)
                    DuckAudio();
                CanvasGroup cg = matchConfirmationPanel.GetComponent<CanvasGroup>();
                if (cg != null) cg.alpha = 1f;
            }
            if (!alreadyShowingConfirm && matchConfirmationSoundClip != null)
            {
                AudioSource src = GetComponent<AudioSource>();
                if (src == null)
                {
                    src = gameObject.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                }
                src.ignoreListenerVolume = false;
                src.PlayOneShot(matchConfirmationSoundClip);
            }
            if (confirmController != null) confirmController.SetActive(true);
            if (playersController != null) playersController.SetActive(false);
            if (acceptMatchButton != null) acceptMatchButton.gameObject.SetActive(false);

            // Server fields take priority. Missing or empty ones fall back to GameManager's
            // current mode and map, or "?". Example: gameType set and playerCount 3 with no
            // maxPlayers shows "(3/10)".
            string mapNameStr = data?["mapName"]?.ToString();
            string gameTypeStr = data?["gameType"]?.ToString();
            if (matchInfoText != null)
            {
                string modeName = string.IsNullOrEmpty(gameTypeStr)
                    ? (TallaFen.TS.Gameplay.GameManager.instance?.CurrentGameType?.GameTypeFullName ?? "?")
                    : ResolveLobbyGameModeDisplayName(gameTypeStr);
                string mapName = string.IsNullOrEmpty(mapNameStr)
                    ? (TallaFen.TS.Gameplay.GameManager.instance?.CurrentMap?.MapName ?? "?")
                    : (string)mapNameStr;
                int playerCount = data?["playerCount"] != null ? (int)data["playerCount"] : 0;
                int maxPlayers = data?["maxPlayers"] != null ? (int)data["maxPlayers"] : 10;
                matchInfoText.text = $"{modeName} : {mapName}\n({playerCount}/{maxPlayers})";
            }
            UpdateConfirmMatchInfoTexts();

            if (!alreadyShowingConfirm)
            {
                // startsInMs defaults to 6000 and becomes whole seconds clamped to 6 to 15. So
                // 4500 shows 6, 9999 shows 9 and 20000 shows 15.
                int startMs = (int?)data?["startsInMs"] ?? 6000;
                int seconds = Mathf.Clamp(startMs / 1000, 6, 15);
                if (matchCountdownText != null) matchCountdownText.text = seconds.ToString();
                StopMatchStartingVisual();

                if (matchConfirmationCoroutine != null) StopCoroutine(matchConfirmationCoroutine);
                matchConfirmationCoroutine = StartCoroutine(CasualMatchTransitionCountdown(seconds));
            }
        }
        /// <summary>
        /// Shows the seconds counting down to 1, one per second. After the last tick, it marks the
        /// confirmation UI as done and tries the join. If this coroutine is stopped early, the flag
        /// is never set.
        /// </summary>
        private IEnumerator CasualMatchTransitionCountdown(int seconds)
        {
            while (seconds > 0)
            {
                if (matchCountdownText != null) matchCountdownText.text = seconds.ToString();
                yield return new WaitForSeconds(1f);
                seconds--;
            }

            casualMatchConfirmUiDone = true;
            TryBeginCasualMatchStartJoin();
        }
        /// <summary>
        /// Clears only the start data and the countdown flag; the join data and the Photon join
        /// coroutine are left alone.
        /// </summary>
        private void ResetCasualMatchStartGate()
        {
            pendingCasualMatchStartData = null;
            casualMatchConfirmUiDone = false;
        }
        /// <summary>
        /// Full reset: the gate itself, the pending join data, and any pending Photon join
        /// coroutine.
        /// </summary>
        private void ClearCasualMatchStartGate()
        {
            ResetCasualMatchStartGate();
            pendingMatchJoinData = null;
            if (pendingPhotonMatchJoinCoroutine != null)
            {
                StopCoroutine(pendingPhotonMatchJoinCoroutine);
                pendingPhotonMatchJoinCoroutine = null;
            }
        }
        /// <summary>
        /// Does nothing until the casual flow is active, start data is pending and the countdown
        /// has finished. Both gate values are consumed before the join, so a second call cannot
        /// start the same join twice.
        /// </summary>
        private void TryBeginCasualMatchStartJoin()
        {
            if (!isCasualMatchmakingFlow || pendingCasualMatchStartData == null || !casualMatchConfirmUiDone)
                return;
            JObject data = pendingCasualMatchStartData;
            pendingCasualMatchStartData = null;
            casualMatchConfirmUiDone = false;
            DoMatchStartJoinWS(data);
        }
        /// <summary>
        /// Handles the other confirmation path. It stops the search, resets acceptance, plays the
        /// sound on every call, fills the info text only from GameManager, and clears old player
        /// status rows. It then restarts MatchConfirmationCountdown. Without confirmController,
        /// none of this panel content is filled and no countdown starts.
        /// </summary>
        private void OnMatchFound(OpponentData opponent)
        {
            Debug.Log($"[Matchmaking] ✅ Найден противник! Показываем панель подтверждения матча");

            isSearching = false;
            hasAcceptedMatch = false;
            SyncMatchmakingIndicator();

            if (matchConfirmationSoundClip != null)
            {
                AudioSource src = GetComponent<AudioSource>();
                if (src == null)
                {
                    src = gameObject.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                }
                src.ignoreListenerVolume = false;
                src.PlayOneShot(matchConfirmationSoundClip);
                Debug.Log($"[Matchmaking] 🔊 Звук подтверждения матча воспроизведён");
            }
            else
            {
                Debug.LogWarning($"[Matchmaking] ⚠\uFE0F matchConfirmationSoundClip не назначен в инспекторе!");
            }

            if (passTimeText != null) passTimeText.gameObject.SetActive(false);
            if (playOptionsButton != null) playOptionsButton.SetActive(false);
            if (playButtonAnimator != null)
            {
                playButtonAnimator.SetBool("IsSearching", false);
                Debug.Log($"[Matchmaking] ✅ Анимация выключена");
            }
            if (matchConfirmationPanel != null)
            {
                matchConfirmationPanel.SetActive(true);
                DuckAudio();
                CanvasGroup canvasGroup = matchConfirmationPanel.GetComponent<CanvasGroup>();
                if (canvasGroup != null) canvasGroup.alpha = 1f;
            }
            if (confirmController != null)
            {
                confirmController.SetActive(true);
                if (matchInfoText != null && TallaFen.TS.Gameplay.GameManager.instance != null)
                {
                    string gameMode = TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType != null ? TallaFen.TS.Gameplay.GameManager.instance.CurrentGameType.GameTypeFullName : "Unknown";
                    string mapName = TallaFen.TS.Gameplay.GameManager.instance.CurrentMap != null ? TallaFen.TS.Gameplay.GameManager.instance.CurrentMap.MapName : "Unknown";
                    matchInfoText.text = gameMode + " : " + mapName;
                }
                UpdateConfirmMatchInfoTexts();
                if (playersStatusContainer != null)
                {
                    // Destroy takes effect at the end of the frame, so removing children while
                    // looping over them is allowed, and the rows stay visible until then.
                    foreach (Transform child in playersStatusContainer)
                    {
                        UnityEngine.Object.Destroy(child.gameObject);
                    }
                }
                StopMatchStartingVisual();
                // Only the starting number is set here; MatchConfirmationCountdown drives the
                // later values.
                if (matchCountdownText != null) matchCountdownText.text = "20";
                if (matchConfirmationCoroutine != null)
                {
                    StopCoroutine(matchConfirmationCoroutine);
                }
                matchConfirmationCoroutine = StartCoroutine(MatchConfirmationCountdown());
            }
            else
            {
                Debug.LogError($"[Matchmaking] ❌ confirmController не назначен!");
            }
        }
        /// <summary>
        /// Logs the request and passes it to StopMatchmaking.
        /// </summary>
        public void CancelMatchmakingOnServer()
        {
            Debug.Log($"[Matchmaking] 🔴 Запрос отмены поиска...");

            StopMatchmaking();
        }
    }
}
