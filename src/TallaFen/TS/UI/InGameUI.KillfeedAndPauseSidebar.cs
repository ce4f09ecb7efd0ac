/*
 * Builds and trims the in-match killfeed and tears the match UI down on leave. AddKillfeedEntry
 * makes the container visible, drops or merges duplicate events, spawns and sizes a row, then
 * starts a coroutine that fills in media badges from room player properties or a backend lookup.
 * LeaveGame closes the pause state, clears spawn cards and the killfeed, sends a best-effort leave
 * notice to the backend and then always disconnects. The pause sidebar part binds buttons once,
 * keeps the sidebar sorted above other screen canvases, and lets customization screens hide it by
 * source until the last one releases it.
 */
using TallaFen.TS;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Notifications;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour
    {
        /// <summary>
        /// Задаёт якоря, размер и масштаб созданной строки килфида.
        /// </summary>
        private void ConfigureSpawnedKillfeedEntry(RectTransform entryRt)
        {
            // A missing RectTransform is ignored, so a prefab without one spawns with its own
            // layout.
            if (entryRt == null)
            {
                return;
            }

            RectTransform container = KillfeedContainer as RectTransform;
            float width = entryRt.sizeDelta.x;
            float height = entryRt.sizeDelta.y;
            // Sizes under 8 are treated as unset. For example, a prefab sizeDelta of (0,0) inside
            // an 800-wide container gives an 800x47 row; with no usable container width it becomes
            // 996x47.
            if (width < 8f)
            {
                width = container != null && container.rect.width > 8f ? container.rect.width : 996f;
            }

            if (height < 8f)
            {
                height = 47f;
            }

            // Anchoring to the top-left with a left-middle pivot makes the row's position
            // independent of the container's pivot; localScale is reset because instantiating
            // under a scaled parent can leave a non-unit scale.
            entryRt.anchorMin = new Vector2(0f, 1f);
            entryRt.anchorMax = new Vector2(0f, 1f);
            entryRt.pivot = new Vector2(0f, 0.5f);
            entryRt.sizeDelta = new Vector2(width, height);
            entryRt.localScale = Vector3.one;
        }

        /// <summary>
        /// Walks from the container up through every ancestor, activating it and reviving any
        /// CanvasGroup faded below 0.01 alpha. A row spawned into an inactive or invisible chain
        /// would otherwise never appear.
        /// </summary>
        private void EnsureKillfeedContainerVisible()
        {
            if (KillfeedContainer == null)
            {
                return;
            }

            // КРИТИЧЕСКИ: обязательно выводим килфид за пределы HUDPanel.
            EnsureKillfeedHostOutsideHud();

            for (Transform t = KillfeedContainer; t != null; t = t.parent)
            {
                // The HUD panel is skipped so this walk never forces the player HUD on or changes
                // its alpha. The loop still continues to the HUD panel's own parents.
                if (PlayerHUDPanel != null && t.gameObject == PlayerHUDPanel)
                {
                    continue;
                }

                if (!t.gameObject.activeSelf)
                {
                    t.gameObject.SetActive(true);
                }

                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.alpha < 0.01f)
                {
                    group.alpha = 1f;
                    // Revived groups are made non-interactive and non-raycast-blocking so the feed
                    // cannot swallow clicks meant for the HUD or menus.
                    group.interactable = false;
                    group.blocksRaycasts = false;
                }
            }

            if (KillfeedContainer.GetComponent<LayoutGroup>() != null)
            {
                // Forces the layout to rebuild immediately so rows added in the same frame are
                // positioned at once, not on the next layout pass.
                LayoutRebuilder.ForceRebuildLayoutImmediate(KillfeedContainer as RectTransform);
            }
        }

        /// <summary>
        /// Добавляет строку в килфид
        /// </summary>
        public void AddKillfeedEntry(string killerNickname, string victimNickname, Sprite weaponIcon, int killerId, int victimId, Sprite borderSprite = null)
        {
            // Defaults to no headshot and no wallbang flags.
            AddKillfeedEntry(killerNickname, victimNickname, weaponIcon, killerId, victimId, borderSprite, false, false);
        }

        public void AddKillfeedEntry(string killerNickname, string victimNickname, Sprite weaponIcon, int killerId, int victimId, Sprite borderSprite, bool headshot, bool wallbang)
        {
            // Defaults to no assist (null name, id 0) and no event id, so deduplication falls back
            // to the killer/victim pair.
            AddKillfeedEntry(killerNickname, victimNickname, weaponIcon, killerId, victimId, borderSprite, headshot, wallbang, null, 0, null);
        }

        /// <summary>
        /// Full entry point. Order matters: validate, make the container visible, resolve the icon,
        /// deduplicate, spawn, configure, register, then trim to MaxKillfeedEntries.
        /// </summary>
        public void AddKillfeedEntry(string killerNickname, string victimNickname, Sprite weaponIcon, int killerId, int victimId, Sprite borderSprite, bool headshot, bool wallbang, string assistNickname, int assistPlayerId, string killEventId = null)
        {
            if (string.IsNullOrEmpty(killerNickname) || string.IsNullOrEmpty(victimNickname))
            {
                Debug.LogWarning(
                    "[KILLFEED] ⚠️ Попытка создать килфид с пустыми никнеймами! Игнорируем.");
                return;
            }

            if (KillfeedContainer == null || KillfeedEntryPrefab == null)
            {
                Debug.LogError(
                    "[KILLFEED] ❌ KillfeedContainer или KillfeedEntryPrefab не назначены в InGameUI!");
                return;
            }

            EnsureKillfeedContainerVisible();

            weaponIcon = DevModMenu.ResolveKillfeedWeaponIcon(weaponIcon, killerId);

            // An event id gives the most precise key ("abc" becomes "event:abc"). Without one,
            // killer 5 and victim 9 give "pair:5:9", so repeated kills between the same pair can
            // be treated as one.
            string dedupeKey = !string.IsNullOrEmpty(killEventId)
                ? "event:" + killEventId
                : $"pair:{killerId}:{victimId}";

            // A duplicate never spawns a new row. If the duplicate carries an icon, it is applied
            // to the newest row for the same killer/victim pair instead, and destroyed rows found
            // on the way are pruned from the list.
            if (TrySkipDuplicateKillfeed(dedupeKey))
            {
                if (weaponIcon != null)
                {
                    for (int i = activeKillfeedEntries.Count - 1; i >= 0; i--)
                    {
                        KillfeedEntry entry = activeKillfeedEntries[i];
                        if (entry == null)
                        {
                            activeKillfeedEntries.RemoveAt(i);
                            continue;
                        }

                        if (entry.KillerPhotonId == killerId && entry.VictimPhotonId == victimId)
                        {
                            entry.UpdateWeaponIcon(weaponIcon);
                            break;
                        }
                    }
                }

                return;
            }

            // ✅ Определяем роли локального игрока
            bool isLocalPlayerKiller =
                MultiplayerNetwork.player != null &&
                MultiplayerNetwork.player.ID == killerId;
            // Both flags are true when the local player kills themselves.
            bool isLocalPlayerVictim =
                MultiplayerNetwork.player != null &&
                MultiplayerNetwork.player.ID == victimId;

            GameObject entryObj = InstantiateKillfeedEntryObject();

            ConfigureSpawnedKillfeedEntry(entryObj.transform as RectTransform);

            KillfeedEntry entryScript = entryObj.GetComponent<KillfeedEntry>();
            if (entryScript == null)
            {
                // The search includes inactive children, so the script is found even on a disabled
                // child of the prefab root.
                entryScript = entryObj.GetComponentInChildren<KillfeedEntry>(true);
            }

            if (entryScript != null)
            {
                entryScript.EnsureRunnable();
                entryScript.SetupKillfeedEntry(
                    killerNickname,
                    victimNickname,
                    weaponIcon,
                    killerId,
                    victimId,
                    isLocalPlayerKiller,
                    isLocalPlayerVictim,
                    borderSprite,
                    headshot,
                    wallbang,
                    assistNickname,
                    assistPlayerId);
                // Media badges load asynchronously, so the row is shown immediately and its badges
                // update later.
                StartCoroutine(LoadKillfeedMediaBadges(entryScript, killerId, victimId));

                activeKillfeedEntries.Add(entryScript);

                if (!entryScript.gameObject.activeInHierarchy)
                {
                    Debug.LogWarning(
                        "[KILLFEED] ⚠️ Строка не в active hierarchy после спавна: " +
                        $"entry.activeSelf={entryScript.gameObject.activeSelf}, " +
                        $"container.activeInHierarchy={KillfeedContainer.gameObject.activeInHierarchy}");
                    // Fallback for when the container walk did not reach this row: it activates
                    // the row's own chain and re-arms the entry so its timers can run.
                    ForceActivateTransformChain(entryScript.transform);
                    entryScript.EnsureRunnable();
                }

                // Удаляем старые записи если их больше MaxKillfeedEntries
                if (activeKillfeedEntries.Count > MaxKillfeedEntries)
                {
                    // Only one row is removed per add. The oldest is at index 0 because rows are
                    // appended at the end.
                    KillfeedEntry oldest = activeKillfeedEntries[0];
                    activeKillfeedEntries.RemoveAt(0);
                    if (oldest != null)
                    {
                        oldest.RemoveKillfeedEntry();
                    }
                }
            }
            else
            {
                Debug.LogError(
                    "[KILLFEED] ❌ KillfeedEntry скрипт не найден на префабе!");
            }
        }

        /// <summary>
        /// Определяет значок «МИ» для убийцы и жертвы. Карточка появляется сразу — значки подключаются отдельно.
        /// </summary>
        private IEnumerator LoadKillfeedMediaBadges(KillfeedEntry entry, int killerId, int victimId)
        {
            // The first SetMediaBadges uses whatever room properties give; an unresolved player
            // shows no badge until the backend answers.
            if (entry == null)
            {
                yield break;
            }

            bool killerIsMedia = false;
            bool victimIsMedia = false;

            bool killerResolved = TryGetMediaPhotonPlayer(killerId, out killerIsMedia);
            bool victimResolved;
            // Self-kills reuse the killer's result, so at most one backend lookup is made for that
            // player.
            if (victimId == killerId)
            {
                victimIsMedia = killerIsMedia;
                victimResolved = killerResolved;
            }
            else
            {
                victimResolved = TryGetMediaPhotonPlayer(victimId, out victimIsMedia);
            }

            entry.SetMediaBadges(killerIsMedia, victimIsMedia);

            if (!killerResolved)
            {
                yield return FetchKillfeedMediaFlag(killerId, value => killerIsMedia = value);
            }

            if (victimId == killerId)
            {
                victimIsMedia = killerIsMedia;
            }
            else if (!victimResolved)
            {
                yield return FetchKillfeedMediaFlag(victimId, value => victimIsMedia = value);
            }

            // Unity's overloaded null check detects a row destroyed, for example by trimming or
            // ClearKillfeed, while the requests were pending.
            if (entry != null)
            {
                entry.SetMediaBadges(killerIsMedia, victimIsMedia);
            }
        }

        /// <summary>
        /// Returns true only when the first player with a matching id and non-null properties has a
        /// media key; "is_media" takes precedence over "isMedia". A false return means resolve
        /// through the backend; ids of 0 or less are never resolved here.
        /// </summary>
        private static bool TryGetMediaPhotonPlayer(int playerId, out bool isMedia)
        {
            isMedia = false;
            if (playerId <= 0 || MultiplayerNetwork.playerList == null)
            {
                return false;
            }

            foreach (MultiplayerPlayer p in MultiplayerNetwork.playerList)
            {
                if (p == null || p.ID != playerId || p.CustomProperties == null)
                {
                    continue;
                }

                if (p.CustomProperties.ContainsKey("is_media"))
                {
                    isMedia = ParseMediaFlag(p.CustomProperties["is_media"]);
                    return true;
                }

                if (p.CustomProperties.ContainsKey("isMedia"))
                {
                    isMedia = ParseMediaFlag(p.CustomProperties["isMedia"]);
                    return true;
                }

                // A matching player without either key stops the search as unresolved rather than
                // checking other players with the same id.
                return false;
            }

            return false;
        }

        /// <summary>
        /// A bool is returned as is; anything else is true only if its text is "1" or "true" in any
        /// case. For example, int 1 gives "1" and true, while "yes" or 2 gives false.
        /// </summary>
        private static bool ParseMediaFlag(object value)
        {
            if (value is bool b)
            {
                return b;
            }

            return value != null && (value.ToString() == "1" || value.ToString().Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// On a failed request or an unparseable body the callback is not invoked, so the caller
        /// keeps its earlier value. Only is_media equal to 1 counts as media.
        /// </summary>
        private IEnumerator FetchKillfeedMediaFlag(int userId, Action<bool> onLoaded)
        {
            if (userId <= 0)
            {
                yield break;
            }

            WWWForm form = new WWWForm();
            form.AddField("userId", userId);

            using (UnityWebRequest www = UnityWebRequest.Post("https://game-backend.example/TS/get_avatar_map.php", form))
            {
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    yield break;
                }

                PlayerProfileResponse response =
                    JsonUtility.FromJson<PlayerProfileResponse>(www.downloadHandler.text);
                if (response != null)
                {
                    onLoaded?.Invoke(response.is_media == 1);
                }
            }
        }

        /// <summary>
        /// КРИТИЧЕСКИ ВАЖНО: Очистить весь килфид (вызывается при выходе из комнаты)
        /// </summary>
        public void ClearKillfeed()
        {
            // Every live row is removed through its own removal routine, not destroyed directly.
            foreach (KillfeedEntry entry in activeKillfeedEntries)
            {
                if (entry != null)
                {
                    entry.RemoveKillfeedEntry();
                }
            }

            activeKillfeedEntries.Clear();
            // The dedupe history is reset too; otherwise keys from the last room could suppress
            // identical pair keys in the next one.
            _recentKillfeedSignatures.Clear();
            _recentKillfeedOrder.Clear();
            Debug.Log(
                "[KILLFEED] 🧹 Килфид очищен при выходе из игры");
        }

        /// <summary>
        /// Диагностика структуры килфида
        /// </summary>
        public void DiagnoseKillfeedStructure()
        {
            // Log-only diagnostic. It changes no state and stops at the first missing reference.
            Debug.Log(new string('=', 50));
            Debug.Log(
                "[KILLFEED ДИАГНОСТИКА] 🔍 Проверка структуры килфида...");
            Debug.Log(new string('=', 50));

            if (KillfeedContainer == null)
            {
                Debug.LogError(
                    "[KILLFEED] ❌ KillfeedContainer == NULL!");
                return;
            }

            if (KillfeedEntryPrefab == null)
            {
                Debug.LogError(
                    "[KILLFEED] ❌ KillfeedEntryPrefab == NULL!");
                return;
            }

            Debug.Log($"[KILLFEED] ✅ KillfeedContainer: {KillfeedContainer.name} ({KillfeedContainer.GetType().Name})");
            Debug.Log(
                $"[KILLFEED] ✅ KillfeedEntryPrefab: {KillfeedEntryPrefab.name}");
            Debug.Log(
                $"[KILLFEED] ✅ Активных килфид: {activeKillfeedEntries.Count}/{MaxKillfeedEntries}");

            // Проверяем KillfeedContainer
            int containerChildCount = KillfeedContainer.childCount;
            Debug.Log(
                $"[KILLFEED] ✅ Детей в KillfeedContainer: {containerChildCount}");
            for (int i = 0; i < containerChildCount; i++)
            {
                Transform child = KillfeedContainer.GetChild(i);
                KillfeedEntry entry = child.GetComponent<KillfeedEntry>();
                if (entry != null)
                {
                    Debug.Log(
                        $"[KILLFEED]   └─ [{i}] {child.name} ✅ (KillfeedEntry найден)");
                }
                else
                {
                    Debug.LogWarning(
                        $"[KILLFEED]   └─ [{i}] {child.name} ⚠️ (KillfeedEntry НЕ найден! Это может быть ошибка!)");
                }
            }

            // Проверяем, что KillfeedPanel не имеет лишних детей
            if (KillfeedPanel != null)
            {
                int panelChildCount = KillfeedPanel.transform.childCount;
                if (panelChildCount > 0)
                {
                    Debug.LogWarning(
                        $"[KILLFEED] ⚠️ KillfeedPanel (старый контейнер) имеет {panelChildCount} детей! Это ошибка!");
                    for (int i = 0; i < panelChildCount; i++)
                    {
                        Transform child = KillfeedPanel.transform.GetChild(i);
                        Debug.LogWarning(
                            $"[KILLFEED]   └─ [{i}] {child.name} (лишний элемент в KillfeedPanel)");
                    }
                }
                else
                {
                    Debug.Log(
                        "[KILLFEED] ✅ KillfeedPanel (старый контейнер) пуст - хорошо!");
                }
            }

            Debug.Log(new string('=', 50));
        }

        public void LeaveGame()
        {
            // Re-entry guard: a second call, for example a double click, cannot start a second
            // notify-and-disconnect sequence. The flag is not reset here.
            if (_leaveGameInProgress)
            {
                return;
            }

            _leaveGameInProgress = true;

            // Полный выход: закрываем майн-меню, пауза (Time + таймеры), верхний бар, килфид.
            Menu.Instance?.ClosePauseOverlayFromGameplay();
            SetPauseSidebarVisible(false);
            CanPause = false;
            Paused = false;
            // Time.timeScale persists across scene loads, so it is restored before the leave
            // continues to the next scene.
            Time.timeScale = 1f;
            if (PauseMenuPanel != null)
            {
                PauseMenuPanel.SetActive(false);
            }

            SetPauseBlurEnabled(false);

            Debug.Log("[CONNECTION] 🚪 LeaveGame() ВЫЗВАН! Начинаем выход из игры");

            // ============================================================
            // КРИТИЧЕСКИ ВАЖНО: НЕ отправляем RPC KillPlayer/RespawnPlayer при выходе!
            // ============================================================
            // Мы выходим из комнаты - RPC не нужны и вызывают ошибки КОД 0
            // Просто очищаем UI и выходим быстро

            try
            {
                // Leaves the current vehicle seat with a buffered RPC. Any exception only logs, so
                // a broken vehicle cannot block leaving.
                if (GameManager.instance != null && GameManager.instance.InVehicle &&
                    GameManager.instance.CurrentVehicle != null)
                {
                    VehicleStats vehicleStats = GameManager.instance.CurrentVehicle.GetComponent<VehicleStats>();
                    if (vehicleStats != null && vehicleStats.VehiclePhotonView != null)
                    {
                        vehicleStats.VehiclePhotonView.RPC("OnPlayerExit", NetworkTargets.AllBuffered,
                            MultiplayerNetwork.player, vehicleStats.GetPlayerCurrentSeatIndex());
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[CONNECTION] Не удалось выполнить выход из транспорта перед выходом: {ex.Message}");
            }

            // UI is cleared before the network request so nothing from this match stays on screen
            // while waiting for the server.
            ClearSpawnMenuCards();
            ClearKillfeed();

            Debug.Log("[CONNECTION] 📤 Отправляю уведомление о выходе на сервер ПЕРЕД disconnect...");

            // A missing stored user id (default 0) or a missing GameManager skips the notice and
            // disconnects at once.
            int userId = SessionManager.GetStoredInt("UserID", 0);
            if (userId > 0 && GameManager.instance != null)
            {
                Debug.Log($"[CONNECTION] ✅ Найден userId={userId}, GameManager найден");
                StartCoroutine(NotifyServerAboutLeaveAndDisconnect(userId));
            }
            else
            {
                Debug.LogError(
                    $"[CONNECTION] ❌ Не могу отправить уведомление: userId={userId}, GameManager={GameManager.instance}");
                ExecuteDisconnect();
            }
        }


        /// <summary>
        /// The notice is best effort: success or failure is only logged, and ExecuteDisconnect runs
        /// on every path after the request is disposed.
        /// </summary>
        private IEnumerator NotifyServerAboutLeaveAndDisconnect(int userId)
        {
            string roomId = GameManager.instance?.CurrentRoomId;

            Debug.Log(
                $"[CONNECTION] 📨 Отправляю запрос на сервер: roomId='{roomId}', userId={userId}");

            // Without a room id the server cannot be told which room was left, so the request is
            // skipped.
            if (string.IsNullOrEmpty(roomId) || userId <= 0)
            {
                Debug.LogWarning(
                    $"[CONNECTION] ⚠️ Некорректные параметры: roomId='{roomId}', userId={userId}");
                ExecuteDisconnect();
                yield break;
            }

            string serverUrl = "https://game-backend.example/TS/";
            WWWForm form = new WWWForm();
            form.AddField("roomId", roomId);
            form.AddField("userId", userId.ToString());

            string url = serverUrl + "player_left_room.php";

            using (UnityWebRequest www = UnityWebRequest.Post(url, form))
            {
                www.downloadHandler = new DownloadHandlerBuffer();

                Debug.Log(
                    "[CONNECTION] ⏳ Ожидаю ответа от сервера...");
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    Debug.Log(
                        "[CONNECTION] ✅ Сервер получил уведомление об уходе!");
                    Debug.Log(
                        $"[CONNECTION] 📝 Ответ: {www.downloadHandler.text}");
                }
                else
                {
                    Debug.LogWarning(
                        $"[CONNECTION] ⚠️ Ошибка отправки уведомления: {www.error}");
                }
            }

            ExecuteDisconnect();
        }

        /// <summary>
        /// Prefers GameManager's leave routine. Without it, loading state is reset and the Loading
        /// scene is loaded directly.
        /// </summary>
        private void ExecuteDisconnect()
        {
            Debug.Log("[CONNECTION] 🚪 Выполняю выход из комнаты → Loading (GameManager coroutine)");
            if (GameManager.instance != null)
            {
                GameManager.instance.LeaveMatchAndGoToLoadingScene();
            }
            else
            {
                LoadingScript.ResetForNewLoadingScene();
                SceneManager.LoadScene("Loading");
            }
        }

        /// <summary>
        /// Очищает все карточки из контейнеров спавна команд.
        /// Вызывается при выходе из комнаты, чтобы подготовить контейнеры для новой игры.
        /// </summary>
        public void ClearSpawnMenuCards()
        {
            Debug.Log("[InGameUI] 🧹 Очищаю карточки команд при выходе из комнаты");

            // Children are destroyed from the end; the loop stops at index 1, so the child at
            // index 0 is kept along with the container.
            if (ContainerRedTeamSpawn != null)
            {
                // Уничтожаем детей, но оставляем сам контейнер
                for (int i = ContainerRedTeamSpawn.childCount - 1; i > 0; i--)
                {
                    Destroy(ContainerRedTeamSpawn.GetChild(i).gameObject);
                }

                Debug.Log("[InGameUI] ✓ Красная команда очищена");
            }

            if (ContainerBlueTeamSpawn != null)
            {
                for (int i = ContainerBlueTeamSpawn.childCount - 1; i > 0; i--)
                {
                    Destroy(ContainerBlueTeamSpawn.GetChild(i).gameObject);
                }

                Debug.Log("[InGameUI] ✓ Синяя команда очищена");
            }

            // Очищаем шаблоны, чтобы они были созданы заново в следующей игре
            redTeamTemplateOriginal = null;
            blueTeamTemplateOriginal = null;

            Debug.Log("[InGameUI] ✓ Все карточки очищены");
        }

        private void InitializePauseSidebar()
        {
            if (pauseMenuBindings == null)
            {
                Debug.LogError("[InGameUI] PauseMenuPanelBindings is not assigned.", this);
                return;
            }

            GameObject sidebarRoot = pauseMenuBindings.SidebarRoot;
            if (sidebarRoot == null)
            {
                Debug.LogError("[InGameUI] Pause sidebar root is not assigned.", this);
                return;
            }

            // The sidebar gets its own Canvas with override sorting so SetPauseSidebarVisible can
            // raise its sortingOrder independently. A GraphicRaycaster is added because a nested
            // Canvas needs its own raycaster for its buttons to receive clicks.
            pauseSidebarCanvas = sidebarRoot.GetComponent<Canvas>();
            if (pauseSidebarCanvas == null)
            {
                pauseSidebarCanvas = sidebarRoot.AddComponent<Canvas>();
            }
            pauseSidebarCanvas.overrideSorting = true;

            if (sidebarRoot.GetComponent<GraphicRaycaster>() == null)
            {
                sidebarRoot.AddComponent<GraphicRaycaster>();
            }

            BindPauseSidebarButton(pauseMenuBindings.MainPauseButton, ShowPauseMainPanel, "MainPauseButton");
            BindPauseSidebarButton(pauseMenuBindings.ReturnToGameButton, ResumeGameFromButton, "ReturnToGameButton");
            BindPauseSidebarButton(pauseMenuBindings.ProfileButton, OpenPauseProfile, "ProfileButton");
            BindPauseSidebarButton(pauseMenuBindings.SettingsButton, OpenPauseSettings, "SettingButton");
            BindPauseSidebarButton(pauseMenuBindings.MessagesButton, OpenPauseMessages, "MessagesButton");
            // The sidebar starts hidden until pause shows it.
            SetPauseSidebarVisible(false);
        }

        private void BindPauseSidebarButton(Button button, UnityAction action, string buttonName)
        {
            if (button == null)
            {
                Debug.LogError($"[InGameUI] Pause sidebar {buttonName} is not assigned.", this);
                return;
            }

            // Removing before adding keeps exactly one listener if initialization runs more than
            // once; method-group delegates for the same method and target compare equal.
            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        private void UnbindPauseSidebarButton(Button button, UnityAction action)
        {
            if (button != null)
            {
                button.onClick.RemoveListener(action);
            }
        }

        /// <summary>
        /// Any outstanding customization hide request overrides a show. When shown, the sorting
        /// order goes one above both the pause order and the highest screen canvas. For example,
        /// pause order 10 and highest 25 give 26.
        /// </summary>
        private void SetPauseSidebarVisible(bool visible)
        {
            GameObject root = pauseMenuBindings != null ? pauseMenuBindings.SidebarRoot : null;
            if (root == null) return;

            if (visible && pauseSidebarCustomizationHideRequests.Count > 0)
            {
                visible = false;
            }

            root.SetActive(visible);

            if (!visible || pauseSidebarCanvas == null)
            {
                return;
            }

            int highestScreenSortOrder = Menu.Instance != null
                ? Menu.Instance.GetHighestCanvasSortOrder()
                : pauseSortOrder;
            pauseSidebarCanvas.sortingOrder = Mathf.Max(pauseSortOrder + 1, highestScreenSortOrder + 1);
        }

        /// <summary>
        /// Requests are keyed by the source's instance id, so repeated hides from one source count
        /// once. A hide is ignored unless paused. The first hide records whether the sidebar was
        /// active, and only the release that empties the set restores that state, and only while
        /// still paused.
        /// </summary>
        public void SetPauseSidebarHiddenForCustomization(UnityEngine.Object source, bool hidden)
        {
            if (source == null) return;
            int sourceId = source.GetInstanceID();
            if (hidden)
            {
                if (!Paused) return;
                if (pauseSidebarCustomizationHideRequests.Count == 0)
                {
                    GameObject root = pauseMenuBindings != null ? pauseMenuBindings.SidebarRoot : null;
                    pauseSidebarVisibleBeforeCustomization = root != null && root.activeSelf;
                }

                if (pauseSidebarCustomizationHideRequests.Add(sourceId))
                {
                    SetPauseSidebarVisible(false);
                }
            }
            else if (pauseSidebarCustomizationHideRequests.Remove(sourceId))
            {
                if (pauseSidebarCustomizationHideRequests.Count == 0)
                {
                    bool restore = pauseSidebarVisibleBeforeCustomization;
                    pauseSidebarVisibleBeforeCustomization = false;
                    if (Paused)
                    {
                        SetPauseSidebarVisible(restore);
                    }
                }
            }
        }

        private void RefreshPauseMessageUnread()
        {
            if (pauseMenuBindings == null)
            {
                return;
            }

            // Exactly one of the plain or notification button variants is active, depending on
            // whether the total is above zero.
            int unread = ChatUnreadStore.Total;
            bool hasUnread = unread > 0;

            if (pauseMenuBindings.MessagesButtonPlain != null)
            {
                pauseMenuBindings.MessagesButtonPlain.SetActive(!hasUnread);
            }

            if (pauseMenuBindings.MessagesButtonWithNotification != null)
            {
                pauseMenuBindings.MessagesButtonWithNotification.SetActive(hasUnread);
            }

            Text countText = pauseMenuBindings.MessagesNotificationCountText;
            if (countText != null)
            {
                countText.gameObject.SetActive(hasUnread);
                countText.text = ChatUnreadStore.FormatCount(unread);
            }
        }

        /// <summary>
        /// The sidebar stays visible over menu overlays while the main pause panel, banner ad and
        /// battle pass UI are hidden.
        /// </summary>
        public void HidePausePanelsForMenuOverlay()
        {
            SetPauseSidebarVisible(true);

            HidePauseBannerAd();

            GameObject battlePassRootObj = pauseMenuBindings != null ? pauseMenuBindings.BattlePassPanel : null;

            // Visibility is captured only once until restore, so opening a second overlay cannot
            // overwrite the saved state with the already-hidden one.
            if (!pauseOverlayPanelsStateCaptured)
            {
                battlePassPanelWasVisibleBeforeOverlay =
                    battlePassRootObj != null && battlePassRootObj.activeSelf;

                battlePassQuestContainerWasVisibleBeforeOverlay =
                    battlePassQuestContainer != null && battlePassQuestContainer.gameObject.activeSelf;

                pauseOverlayPanelsStateCaptured = true;
            }

            HidePauseMainPanelImmediately();
            _battlePassQuestList?.Hide();

            if (battlePassRootObj != null)
            {
                battlePassRootObj.SetActive(false);
            }
        }

        /// <summary>
        /// Restores the battle pass panels only if a capture happened, but the main pause panel and
        /// banner are shown either way.
        /// </summary>
        public void RestorePausePanelsAfterMenuOverlay()
        {
            GameObject battlePassRootObj = pauseMenuBindings != null ? pauseMenuBindings.BattlePassPanel : null;

            if (pauseOverlayPanelsStateCaptured)
            {
                // Возвращаем панели как было до настроек/профиля/магазина.
                if (battlePassRootObj != null)
                {
                    battlePassRootObj.SetActive(battlePassPanelWasVisibleBeforeOverlay);
                }

                if (battlePassQuestContainer != null)
                {
                    battlePassQuestContainer.gameObject.SetActive(
                        battlePassQuestContainerWasVisibleBeforeOverlay);
                }

                ClearPauseOverlayPanelState();
            }

            ShowPauseMainPanel();
            SyncPauseBannerWithMainPanel();
        }

        private void ClearPauseOverlayPanelState()
        {
            pauseOverlayPanelsStateCaptured = false;
            battlePassPanelWasVisibleBeforeOverlay = false;
            battlePassQuestContainerWasVisibleBeforeOverlay = false;
        }

        public void BlockPauseInputAfterMenuOverlayClosed()
        {
            ignorePauseInputUntilRelease = true;
            // Blocks pause input for 0.15 s of unscaled time, so the window runs regardless of the
            // time scale, and sets a flag that waits for the key to be released.
            pauseInputBlockedUntilTime = Time.unscaledTime + 0.15f;
        }

        /// <summary>
        /// Ignored unless paused, so a button firing after resume opens nothing. The two methods
        /// below use the same guard.
        /// </summary>
        private void OpenPauseSettings()
        {
            if (!Paused)
            {
                return;
            }

            if (Menu.Instance == null)
            {
                Debug.LogError("[InGameUI] Menu is unavailable; cannot open settings from pause.", this);
                return;
            }

            PlayerStatusManager.PlayUIClickSound();
            Menu.Instance.ShowSettingsPanelFromPause();
        }

        private void OpenPauseProfile()
        {
            if (!Paused)
            {
                return;
            }

            if (Menu.Instance == null)
            {
                Debug.LogError("[InGameUI] Menu is unavailable; cannot open profile from pause.", this);
                return;
            }

            PlayerStatusManager.PlayUIClickSound();
            Menu.Instance.ShowProfilePanelFromPause();
        }

        private void OpenPauseMessages()
        {
            if (!Paused)
            {
                return;
            }

            if (Menu.Instance == null)
            {
                Debug.LogError("[InGameUI] Menu is unavailable; cannot open messages from pause.", this);
                return;
            }

            PlayerStatusManager.PlayUIClickSound();
            Menu.Instance.ShowMessagesPanelFromPause();
        }
    }
}
