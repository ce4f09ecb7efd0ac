/*
 * Handles the menu's map and game-mode selection for creating rooms and for casual matchmaking,
 * and the sliding transitions between menu panels. Picking a mode rebuilds the map card list and
 * auto-selects one card, and picking a map swaps the highlighted card and updates the settings
 * summary. The menu keeps its own choices in selectedGameTypeForCreation and
 * selectedMapForCreation, and the GameManager singleton holds the live CurrentGameType and
 * CurrentMap. SyncSelectedMapAndModeToGameManager copies between the two before joining or
 * creating. CommitPendingRoomMapForCreate resolves a MapList index through a fallback chain.
 * AnimatePanelTransition stops any running slide coroutine and resets panel offsets before
 * starting a new one.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;

namespace TallaFen.TS.UI
{
    public partial class Menu : MonoBehaviour
    {
        /// <summary>
        /// Callback для выбора карты
        /// </summary>
        private void OnMapSelected(MapSettings mapSettings, Image newToggle = null)
        {
            // Only one card highlight is visible at a time, and currentSelectedMapToggle tracks
            // it. Example: the toggle of map A is shown, then map B is picked with toggle b, so
            // A's toggle is hidden, b is shown and becomes current. When newToggle is null, the
            // old highlight is hidden and the field keeps pointing at it.
            Debug.Log("[Menu] Выбрана карта: " + mapSettings.MapName);
            selectedMapForCreation = mapSettings;
            
            // Деактивируем старый Toggle
            if (currentSelectedMapToggle != null)
            {
                // The old toggle is hidden before the new one is shown, so passing the already
                // current toggle hides it and then shows it again, and it ends up visible.
                currentSelectedMapToggle.gameObject.SetActive(false);
            }
            
            // Активируем новый Toggle
            if (newToggle != null)
            {
                newToggle.gameObject.SetActive(true);
                currentSelectedMapToggle = newToggle;
            }
            
            // Обновляем изображение текущей карты
            if (currentMapDisplayImage != null && mapSettings.MapLoadImage != null)
            {
                // The preview sprite changes only when the map has one. Otherwise the previous
                // map's sprite stays on screen and only a warning is logged.
                currentMapDisplayImage.sprite = mapSettings.MapLoadImage;
                Debug.Log("[Menu] 🖼\uFE0F Отображаем спрайт карты: " + mapSettings.MapName);
            }
            else if (currentMapDisplayImage != null)
            {
                Debug.LogWarning("[Menu] ⚠\uFE0F MapLoadImage не установлен для карты " + mapSettings.MapName);
            }

            if (GameManager.instance != null)
            {
                // The GameManager follows the clicked card right away, even before
                // SyncSelectedMapAndModeToGameManager runs.
                GameManager.instance.CurrentMap = mapSettings;
            }

            // The resolved index is only logged here. Room creation recomputes it in
            // ResolveRoomMapListIndex.
            if (GameManager.TryResolveMapListIndex(mapSettings, out int pickedMapIdx))
            {
                Debug.Log($"[Menu] MapList index={pickedMapIdx} для {mapSettings.MapName}");
            }
            
            // Обновляем отображение режима и карты на экране
            UpdateServerCreateSettingsDisplay();
        }

        /// <summary>
        /// Копирует выбор карты/режима из меню в GameManager до JoinRandom и Create (иначе StartGame брал устаревший CurrentMap).
        /// </summary>
        private void SyncSelectedMapAndModeToGameManager()
        {
            // Copying runs both ways. A menu choice overwrites the GameManager, and if the menu
            // has no map yet it takes the GameManager's CurrentMap instead. The game type is never
            // copied back into the menu.
            if (GameManager.instance == null)
            {
                return;
            }

            if (selectedGameTypeForCreation != null)
            {
                GameManager.instance.CurrentGameType = selectedGameTypeForCreation;
                GameManager.instance.NotifyCurrentGameTypeChanged();
            }

            if (selectedMapForCreation != null)
            {
                GameManager.instance.CurrentMap = selectedMapForCreation;
            }
            else if (GameManager.instance.CurrentMap != null)
            {
                // Backfilling the menu field means later calls to ResolveRoomMapListIndex and
                // UpdateServerCreateSettingsDisplay use the same map the GameManager holds.
                selectedMapForCreation = GameManager.instance.CurrentMap;
            }
        }

        /// <summary>
        /// Пул карт для матчмейкинга: только карты выбранного режима (индексы из GameManager.MapList).
        /// </summary>
        private static JArray BuildCasualMatchmakingMapPool()
        {
            // Builds an array of {index, name} objects in the order of the current game type's
            // availableMapIndices, and returns an empty array when there is no GameManager, game
            // type or index list. Example: indices {2, 99, 5} with a MapList of length 6 gives
            // entries for 2 and 5 only. Duplicate indices produce duplicate entries.
            JArray arr = new JArray();
            if (GameManager.instance?.CurrentGameType?.availableMapIndices == null)
            {
                return arr;
            }

            foreach (int idx in GameManager.instance.CurrentGameType.availableMapIndices)
            {
                // Indices outside MapList are skipped instead of throwing.
                if (idx < 0 || idx >= GameManager.instance.MapList.Length)
                {
                    continue;
                }

                MapSettings map = GameManager.instance.MapList[idx];
                if (map == null)
                {
                    continue;
                }

                arr.Add(new JObject { ["index"] = idx, ["name"] = map.MapName });
            }

            return arr;
        }

        private void ApplyMatchmakingSessionFromServer(JObject data)
        {
            // The server payload sets the game type first and the map after it. Each part is
            // applied only when present, so a payload without gameType keeps the current mode.
            if (GameManager.instance == null || data == null)
            {
                return;
            }

            string gameCode = data["gameType"]?.ToString();
            if (!string.IsNullOrEmpty(gameCode))
            {
                GameManager.instance.ApplyGameTypeFromCode(gameCode);
            }

            // mapIndex counts only when the JSON token is an integer. Example: {"mapIndex": "3",
            // "mapName": "X"} holds a string, so mapIndex becomes -1 and the map is looked up by
            // the name "X".
            bool hasMapIndex = data["mapIndex"] != null && data["mapIndex"].Type == JTokenType.Integer;
            int mapIndex = hasMapIndex ? data["mapIndex"].Value<int>() : -1;
            string mapName = data["mapName"]?.ToString();

            // A negative integer index is treated as absent, so it falls through to the name
            // lookup too.
            if (mapIndex >= 0)
            {
                GameManager.instance.SelectMapByIndex(mapIndex);
            }
            else if (!string.IsNullOrEmpty(mapName))
            {
                GameManager.instance.ResolveCurrentMapByName(mapName);
            }
        }

        /// <summary>
        /// Индекс карты в MapList для создания комнаты Photon (с фоллбэком к CurrentMap / режиму).
        /// </summary>
        private int ResolveRoomMapListIndex()
        {
            // The index is chosen in priority order: the menu's selected map, then the
            // GameManager's CurrentMap, then a value based on the game type name, then 0. Each map
            // step counts only if TryResolveMapListIndex succeeds.
            if (selectedMapForCreation != null &&
                GameManager.TryResolveMapListIndex(selectedMapForCreation, out int idx))
            {
                return idx;
            }

            if (GameManager.instance?.CurrentMap != null &&
                GameManager.TryResolveMapListIndex(GameManager.instance.CurrentMap, out int idx2))
            {
                return idx2;
            }

            // SG / Stalker в большинстве сборок — отдельная карта (MapList index 10).
            string typeName = GameManager.instance?.CurrentGameType?.GameTypeLoadName ?? "";
            // The type name is compared case-insensitively, so "sg" and "STALKER" match too. A
            // missing game type or name becomes "" and falls to 0.
            if (string.Equals(typeName, "SG", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(typeName, "Stalker", System.StringComparison.OrdinalIgnoreCase))
            {
                return 10;
            }

            // When nothing resolves, the first MapList entry is used.
            return 0;
        }

        private void CommitPendingRoomMapForCreate()
        {
            if (GameManager.instance == null)
            {
                return;
            }

            // The index and the name are resolved separately. When neither the menu nor the
            // GameManager has a map, the index comes from the type-name fallback and the name is
            // null.
            int idx = ResolveRoomMapListIndex();
            string name = selectedMapForCreation?.MapName ?? GameManager.instance.CurrentMap?.MapName;
            GameManager.instance.SetPendingRoomMap(idx, name);
            Debug.Log($"[Menu] CommitPendingRoomMap index={idx} name={name}");
        }

        private bool IsMapAvailableForGameType(MapSettings map, GameType gameType)
        {
            // Any missing input returns false, which GetPreferredMapForGameType treats as "not
            // available".
            if (map == null || gameType == null || gameType.availableMapIndices == null || GameManager.instance?.MapList == null)
            {
                return false;
            }

            // The map's position is the first matching slot in MapList. It must then appear in the
            // mode's index list. Example: a map at MapList[3] with availableMapIndices {1, 3}
            // gives true, and with {1, 4} gives false.
            int mapIndex = System.Array.IndexOf(GameManager.instance.MapList, map);
            return mapIndex >= 0 && System.Array.IndexOf(gameType.availableMapIndices, mapIndex) >= 0;
        }

        private MapSettings GetPreferredMapForGameType(GameType gameType)
        {
            // A previous choice survives a mode switch when the new mode also lists that map. The
            // menu's own selection wins over the GameManager's. Null tells OnGameTypeSelected to
            // auto-pick the first card.
            if (IsMapAvailableForGameType(selectedMapForCreation, gameType))
            {
                return selectedMapForCreation;
            }

            if (GameManager.instance != null && IsMapAvailableForGameType(GameManager.instance.CurrentMap, gameType))
            {
                return GameManager.instance.CurrentMap;
            }

            return null;
        }
        
        /// <summary>
        /// Callback для выбора режима игры - СНАЧАЛА показываем ПРИМЕНЯЕМ выбор режима
        /// </summary>
        private void OnGameTypeSelected(GameType gameType)
        {
            // Rebuilds the whole map list for the chosen mode and auto-selects exactly one card
            // when possible. The preferred map is taken before CurrentGameType is set and
            // notified.
            Debug.Log("[Menu] Выбран режим: " + gameType.GameTypeFullName);
            selectedGameTypeForCreation = gameType;
            ApplyGameModeButtonSelection(gameType);
            
            // Сбрасываем ссылку на текущий Toggle
            currentSelectedMapToggle = null;
            // The reference was just cleared, so the first OnMapSelected call during the rebuild
            // does not touch a toggle from the old list that is being destroyed.
            MapSettings preferredMap = GetPreferredMapForGameType(gameType);
            bool preferredMapApplied = false;

            if (GameManager.instance != null)
            {
                GameManager.instance.CurrentGameType = gameType;
                GameManager.instance.NotifyCurrentGameTypeChanged();
            }
            
            // Очищаем старые карты
            if (mapsListContent != null)
            {
                // Unity's Destroy takes effect at the end of the frame, so the old cards are
                // removed only after this method adds the new ones.
                foreach (Transform child in mapsListContent)
                {
                    Destroy(child.gameObject);
                }
            }

            // Загружаем префаб карты ОДИН РАЗ (кэшируем)
            if (cachedMapCardPrefab == null)
            {
                Debug.Log("[Menu] Загружаем префаб карты из Resources: " + mapCardPrefabPath);
                // The prefab is loaded once and kept in cachedMapCardPrefab. If the load fails,
                // the method returns with the list already cleared and the summary not refreshed.
                // The cache stays null, so the next mode selection tries again.
                cachedMapCardPrefab = Resources.Load<GameObject>(mapCardPrefabPath);
                
                if (cachedMapCardPrefab == null)
                {
                    Debug.LogError("[Menu] ❌ Не удалось загрузить префаб карты по пути: " + mapCardPrefabPath);
                    Debug.LogError("[Menu] ❌ Убедитесь, что префаб находится в папке Assets/Resources/UI/ и назван btn_select_map1");
                    return;
                }
                
                Debug.Log("[Menu] ✓ Префаб карты успешно загружен из Resources");
            }
            
            // Отображаем доступные карты для выбранного режима
            if (GameManager.instance != null && gameType.availableMapIndices.Length > 0 && mapsListContent != null)
            {
                // isFirstMap and preferredMapApplied let at most one card be auto-selected.
                // Example: indices {4, 7} with a preferred map at MapList[7] hides card 4's toggle
                // and selects card 7. With no preferred map, card 4 is selected and card 7's
                // toggle is hidden.
                bool isFirstMap = true;
                
                foreach (int mapIndex in gameType.availableMapIndices)
                {
                    // Indices outside MapList are skipped silently and get no card.
                    if (mapIndex >= 0 && mapIndex < GameManager.instance.MapList.Length)
                    {
                        MapSettings map = GameManager.instance.MapList[mapIndex];
                        GameObject mapNode = Instantiate(cachedMapCardPrefab, mapsListContent);

                        // A card without MapSelectionCardView gets one added.
                        // ResolveMissingReferences is called before LogoImage, MapNameText,
                        // SelectButton and SelectedToggle are read.
                        MapSelectionCardView cardView = mapNode.GetComponent<MapSelectionCardView>();
                        if (cardView == null)
                        {
                            cardView = mapNode.AddComponent<MapSelectionCardView>();
                        }

                        cardView.ResolveMissingReferences();

                        // The prefab's own logo sprite stays when the map has no load image.
                        Image mapImage = cardView.LogoImage;
                        if (mapImage != null && map.MapLoadImage != null)
                        {
                            mapImage.sprite = map.MapLoadImage;
                        }

                        Text mapName = cardView.MapNameText;
                        if (mapName != null)
                        {
                            mapName.text = map.MapName;
                        }
                        
                        // Находим кнопку для выбора карты
                        Button selectButton = cardView.SelectButton;
                        if (selectButton != null)
                        {
                            Debug.Log($"[Menu] ✓ Button найден для карты {map.MapName} (name: {selectButton.name})");
                        }
                        else
                        {
                            Debug.LogError($"[Menu] ❌ Button НЕ НАЙДЕН для карты {map.MapName}! Структура префаба:");
                            // When the button is missing, the card's hierarchy is dumped to the
                            // log so the prefab structure can be checked.
                            PrintHierarchy(mapNode.transform, 0);
                        }

                        Image selectedToggle = cardView.SelectedToggle;
                        
                        // Сохраняем карту и toggle для callback
                        MapSettings capturedMap = map;
                        // The click lambdas capture these per-card copies, so each card's click
                        // selects its own map and toggle.
                        Image capturedToggle = selectedToggle;
                        
                        // Cards with a button get a click listener. Then exactly one of three
                        // things happens: the card is selected as the preferred map, it is
                        // selected as the first map, or its toggle is hidden.
                        if (selectButton != null)
                        {
                            // Добавляем обработчик кнопки
                            selectButton.onClick.AddListener(() => {
                                Debug.Log($"[Menu] 🖱\uFE0F Клик по карте: {capturedMap.MapName}");
                                OnMapSelected(capturedMap, capturedToggle);
                            });
                            
                            Debug.Log($"[Menu] ✓ Карта добавлена: {map.MapName}, isFirstMap={isFirstMap}, Toggle={selectedToggle?.name}");
                            
                            // Автоматически выбираем первую карту
                            if (!preferredMapApplied && preferredMap != null && ReferenceEquals(map, preferredMap))
                            {
                                // The preferred map is matched by reference identity.
                                // preferredMapApplied stops a duplicate index from selecting the
                                // same map twice.
                                Debug.Log("[Menu] 🎯 Сохраняем ранее выбранную карту: " + map.MapName);
                                OnMapSelected(capturedMap, capturedToggle);
                                preferredMapApplied = true;
                                isFirstMap = false;
                            }
                            else if (isFirstMap && preferredMap == null)
                            {
                                // This branch runs only when no preferred map exists. With a
                                // preferred map set, earlier cards in the list simply have their
                                // toggles hidden.
                                Debug.Log("[Menu] 🎯 Автоматически выбираем первую карту: " + map.MapName);
                                selectedMapForCreation = map;
                                OnMapSelected(capturedMap, capturedToggle);
                                isFirstMap = false;
                            }
                            else
                            {
                                // Остальные карты список Toggle выключены
                                if (selectedToggle != null)
                                {
                                    // Cards that are not selected start with their highlight
                                    // hidden.
                                    selectedToggle.gameObject.SetActive(false);
                                    Debug.Log("[Menu] ◯ Toggle выключен для карты: " + map.MapName);
                                }
                            }
                        }
                        else
                        {
                            // НЕТ Button - пробуем добавить обработку через Image напрямую
                            Debug.LogError($"[Menu] ❌ НЕ НАЙДЕНА кнопка для карты {map.MapName}! Привязываем обработчик к Image с EventTrigger...");
                            // Fallback for cards without a button: the card root itself is made
                            // clickable through a PointerClick EventTrigger. If the root has no
                            // Image, the card gets no click handler and is never auto-selected.
                            Image mapImageComponent = mapNode.GetComponent<Image>();
                            if (mapImageComponent != null)
                            {
                                // Добавляем обработчик клика напрямую к Image
                                if (mapNode.GetComponent<GraphicRaycaster>() == null)
                                {
                                    // A GraphicRaycaster is added to the card node when it has
                                    // none.
                                    mapNode.AddComponent<GraphicRaycaster>();
                                    Debug.Log($"[Menu] ✓ GraphicRaycaster добавлен для карты {map.MapName}");
                                }
                                
                                // Добавляем EventTrigger компонент если его нет
                                UnityEngine.EventSystems.EventTrigger eventTrigger = mapNode.GetComponent<UnityEngine.EventSystems.EventTrigger>();
                                if (eventTrigger == null)
                                {
                                    eventTrigger = mapNode.AddComponent<UnityEngine.EventSystems.EventTrigger>();
                                }
                                
                                // The click entry calls the same OnMapSelected with the captured
                                // map and toggle as the button path does.
                                var entry = new UnityEngine.EventSystems.EventTrigger.Entry();
                                entry.eventID = UnityEngine.EventSystems.EventTriggerType.PointerClick;
                                entry.callback.AddListener((data) => {
                                    Debug.Log($"[Menu] 🖱\uFE0F EventTrigger клик по карте: {capturedMap.MapName}");
                                    OnMapSelected(capturedMap, capturedToggle);
                                });
                                // The entry is added to any triggers already on an existing
                                // EventTrigger.
                                eventTrigger.triggers.Add(entry);
                                
                                // Автоматически выбираем первую карту
                                if (!preferredMapApplied && preferredMap != null && ReferenceEquals(map, preferredMap))
                                {
                                    // The auto-selection rules here are the same as in the button
                                    // branch.
                                    Debug.Log("[Menu] 🎯 Сохраняем ранее выбранную карту (fallback): " + map.MapName);
                                    OnMapSelected(capturedMap, capturedToggle);
                                    preferredMapApplied = true;
                                    isFirstMap = false;
                                }
                                else if (isFirstMap && preferredMap == null)
                                {
                                    Debug.Log("[Menu] 🎯 Автоматически выбираем первую карту: " + map.MapName);
                                    selectedMapForCreation = map;
                                    OnMapSelected(capturedMap, capturedToggle);
                                    isFirstMap = false;
                                }
                                else
                                {
                                    // Остальные карты список Toggle выключены
                                    if (selectedToggle != null)
                                    {
                                        selectedToggle.gameObject.SetActive(false);
                                        Debug.Log("[Menu] ◯ Toggle выключен для карты: " + map.MapName);
                                    }
                                }

                                // This log line runs only when the card root has an Image, which
                                // is the only case where the fallback is wired.
                                Debug.Log("[Menu] ✓ Карта добавлена (fallback EventTrigger): " + map.MapName + ", Toggle=" + selectedToggle?.name);
                            }
                        }
                    }
                }
            }
            else
            {
                // This runs when there is no GameManager, no list container or an empty index
                // list. By then the old cards have already been destroyed.
                Debug.LogWarning("[Menu] ⚠\uFE0F Режим " + gameType.GameTypeFullName + " не имеет доступных карт!");
            }
            
            // Обновляем отображение режима и выбранной карты
            UpdateServerCreateSettingsDisplay();
        }
        
        
        /// <summary>
        /// Обновление отображения настроек сервера
        /// </summary>
        private void UpdateServerCreateSettingsDisplay()
        {
            // Выводим текущий режим и карту
            if (selectedMapNameText != null && selectedMapForCreation != null)
            {
                // Each text updates only when both the widget and its source value exist.
                // Otherwise it keeps its previous text. The map name itself is passed to Translate
                // as the key.
                selectedMapNameText.text = GameLocalization.Translate(selectedMapForCreation.MapName);
            }
            
            if (selectedGameModeText != null && selectedGameTypeForCreation != null)
            {
                // The full mode name goes through UiTextUtil.Format before it is translated.
                selectedGameModeText.text = GameLocalization.Translate(UiTextUtil.Format(selectedGameTypeForCreation.GameTypeFullName));
            }
            
            if (mapNameDisplayText != null && selectedMapForCreation != null)
            {
                mapNameDisplayText.text = GameLocalization.Translate("Карта: " + selectedMapForCreation.MapName);
            }
            
            if (maxPlayersDisplayText != null && GameManager.instance != null)
            {
                // The translation key includes the value, for example "Макс. кол-во игроков: 10"
                // when MaxPlayers is 10.
                maxPlayersDisplayText.text = GameLocalization.Translate($"Макс. кол-во игроков: {GameManager.instance.MaxPlayers}");
            }
            
            if (matchTimeDisplayText != null && GameManager.instance != null)
            {
                // F0 rounds the limit to a whole number, so 15.6 is shown as "16 мин".
                matchTimeDisplayText.text = GameLocalization.Translate($"Лимит времени: {GameManager.instance.GameTimeLimit:F0} мин");
            }
            
            // Выводим имя комнаты из поля ввода
            if (serverNameDisplayText != null && serverNameInputField != null)
            {
                // The room name is read from the input field at call time. Later edits show up
                // only on the next refresh.
                serverNameDisplayText.text = GameLocalization.Translate("Имя комнаты: " + serverNameInputField.text);
            }
            
            Debug.Log("[Menu] 🎮 Обновлено отображение: " +
                     $"Карта={selectedMapForCreation?.MapName}, " +
                     $"Режим={selectedGameTypeForCreation?.GameTypeFullName}");
        }
        
        /// <summary>
        /// Анимация перехода между панелями с маской
        /// </summary>
        private void AnimatePanelTransition(GameObject fromPanel, GameObject toPanel, bool slideRight, bool deferIncomingRaycasts = false)
        {
            // Активируем маску
            if (panelsMaskRect2D != null)
            {
                // The mask is switched on before anything moves so the sliding panels are clipped.
                panelsMaskRect2D.enabled = true;
            }

            if (toPanel == null)
            {
                return;
            }

            // Localization is applied to the incoming panel before it is shown or slid in.
            GameLocalization.ApplyTo(toPanel);

            // A transition to the same panel does not animate. The panel is snapped to x = 0 and
            // the mask is switched off. currentPanel changes only for top-level play navigation
            // panels.
            if (fromPanel == toPanel)
            {
                if (IsTopLevelPlayNavigationPanel(toPanel))
                {
                    currentPanel = toPanel;
                }

                SnapPanelXZero(toPanel);
                if (panelsMaskRect2D != null)
                {
                    panelsMaskRect2D.enabled = false;
                }

                return;
            }
            
            // Entering the game-modes screen from the main panel locks casual matchmaking map
            // picking. Entering it from anywhere else keeps the previous lock value. Going back to
            // the main panel clears the lock. The GameManager is told the result each time.
            if (toPanel == gameModesCanvas)
            {
                EnsureGameModeButtonsWired();
                if (fromPanel == mainPanel)
                {
                    casualMmMapPickLocked = true;
                }

                if (GameManager.instance != null)
                {
                    GameManager.instance.SetCasualMatchmakingMapPickMode(casualMmMapPickLocked);
                }
            }
            else if (fromPanel == gameModesCanvas && toPanel == mainPanel)
            {
                casualMmMapPickLocked = false;
                if (GameManager.instance != null)
                {
                    GameManager.instance.SetCasualMatchmakingMapPickMode(false);
                }
            }

            // Останавливаем предыдущую анимацию если есть
            if (currentAnimationCoroutine != null)
            {
                // Stopping the old slide midway could leave panels offset, so every known panel is
                // reset to x = 0 before the new slide starts.
                StopCoroutine(currentAnimationCoroutine);
                
                // Сбрасываем позиции всех панелей перед новой анимацией
                ResetPanelPositions();
            }
            
            // The handle is kept so the next transition can stop this coroutine.
            currentAnimationCoroutine = StartCoroutine(
                SlideAnimationUniversal(fromPanel, toPanel, slideRight, deferIncomingRaycasts)
            );
        }
        
        /// <summary>
        /// Сброс позиций всех панелей к начальному состоянию (0)
        /// </summary>
        private void ResetPanelPositions()
        {
            // Сбрасываем позицию mainPanel
            if (mainPanel != null)
            {
                // Only the horizontal offset is zeroed. Each panel's y position is kept. Panels
                // that are null or have no RectTransform are skipped.
                RectTransform rect = mainPanel.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию playerPanel
            if (playerPanel != null)
            {
                RectTransform rect = playerPanel.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию inventoryPanel
            if (inventoryPanel != null)
            {
                RectTransform rect = inventoryPanel.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию friendsController
            if (friendsController != null)
            {
                RectTransform rect = friendsController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию settingsController
            if (settingsController != null)
            {
                RectTransform rect = settingsController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию messagesPanel
            if (messagesPanel != null)
            {
                RectTransform rect = messagesPanel.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию clanTabController
            if (clanTabController != null)
            {
                RectTransform rect = clanTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию clanInformationTabController
            if (clanInformationTabController != null)
            {
                RectTransform rect = clanInformationTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию clanFindClanTabController
            if (clanFindClanTabController != null)
            {
                RectTransform rect = clanFindClanTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию clanRequestsTabController
            if (clanRequestsTabController != null)
            {
                RectTransform rect = clanRequestsTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию membersTabController
            if (membersTabController != null)
            {
                RectTransform rect = membersTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию settingTabController
            if (settingTabController != null)
            {
                RectTransform rect = settingTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию friendsTabController
            if (friendsTabController != null)
            {
                RectTransform rect = friendsTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию findFriendsTabController
            if (findFriendsTabController != null)
            {
                RectTransform rect = findFriendsTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию requestsTabController
            if (requestsTabController != null)
            {
                RectTransform rect = requestsTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию blockedTabController
            if (blockedTabController != null)
            {
                RectTransform rect = blockedTabController.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Settings tabs also get their raycast blocking turned back on, through
            // ResetSettingsTabPanel.
            ResetSettingsTabPanel(gameSettingsPanel);
            ResetSettingsTabPanel(videoSettingsPanel);
            ResetSettingsTabPanel(controlsSettingsPanel);
            ResetSettingsTabPanel(audioSettingsPanel);
            
            // The inventory controller resets its own tab positions, if one is assigned.
            inventoryPanelController?.ResetInventoryTabPositions();
            
            // Сбрасываем позицию gameModesCanvas
            if (gameModesCanvas != null)
            {
                RectTransform rect = gameModesCanvas.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // Сбрасываем позицию serversPanelList
            if (serversPanelList != null)
            {
                RectTransform rect = serversPanelList.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
                }
            }
            
            // The flag is cleared so the menu no longer counts as animating after a forced reset.
            isAnimating = false;
            
            // Отключаем маску после сброса позиций
            if (panelsMaskRect2D != null)
            {
                // The mask is switched off once every panel is back at x = 0.
                panelsMaskRect2D.enabled = false;
            }
        }

        private static void ResetSettingsTabPanel(GameObject panel)
        {
            // A null panel is ignored. Otherwise the panel goes back to x = 0, and a CanvasGroup
            // on it has blocksRaycasts set to true so the tab takes input again.
            if (panel == null)
            {
                return;
            }

            RectTransform rect = panel.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
            }

            CanvasGroup group = panel.GetComponent<CanvasGroup>();
            if (group != null)
            {
                group.blocksRaycasts = true;
            }
        }
    }
}
