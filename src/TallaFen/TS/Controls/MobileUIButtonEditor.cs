/*
 * Runs an in-game editor for two things: the on-screen control layout and the general settings.
 * For the layout, the player drags touch buttons, resizes them, changes their opacity and adjusts
 * a zone line's height. These values are saved to PlayerPrefs under keys built from each button's
 * name. For the settings, edits to frame cap, texture quality, touch look, volumes and several
 * toggles stay pending until ApplySettings writes them. Pending state comes from comparing live UI
 * values against a baseline snapshot taken at start, on panel open and after apply or revert. Some
 * toggle rows are cloned from the FPS-counter row, so Start must build them before wiring
 * listeners and capturing that baseline.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using System;
using Newtonsoft.Json;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using TallaFen.TS.Player;
using TallaFen.TS.Gameplay;

namespace TallaFen.TS.Controls
{
    /// <summary>
    /// Панель кастомизации UI кнопок и общих настроек: перетаскивание в игре, FPS, качество текстур, размер/прозрачность кнопок.
    /// </summary>
    public class MobileUIButtonEditor : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys shared by the load, apply, reset and revert paths. Renaming a string
        /// orphans the values already saved on a device, and that setting falls back to its
        /// default.
        /// </summary>
        private const string ShowFpsPrefKey = "ShowFPSCounter";
        private const string TouchSensitivityPrefKey = "ControlsTouchSensitivity";
        private const string TouchAccelerationPrefKey = "ControlsTouchAcceleration";
        private const string TouchSmoothingPrefKey = "ControlsTouchLookSmoothing";
        private const string ZoneHeightPrefKey = "ControlsZoneLineHeight";
        private const string ZonePanelXPrefKey = "ControlsZonePanelX";
        private const string ZonePanelYPrefKey = "ControlsZonePanelY";

        /// <summary>
        /// Buttons the player can drag. Start and TryBindMovableButtonsFromControlsScene both strip
        /// pause buttons out of this array. The binder can also replace the whole array with
        /// buttons from the Controls scene when it starts out empty.
        /// </summary>
        [Header("Редактор кнопок")]
        public RectTransform[] movableButtons;

        [Header("Кнопки управления")]
        public Button controlsSaveButton;
        public Button controlsResetButton;

        [Header("Кнопки настроек")]
        public Button settingsApplyButton;
        public Button settingsResetButton;

        [Header("Панели UI")]
        public GameObject editorPanel;

        [Header("Кнопки открытия/закрытия")]
        public Button openEditorButton;
        public Button closeEditorButton;

        [Header("Настройки FPS")]
        public Button decreaseFpsButton; // "<" button
        public Button increaseFpsButton; // ">" button
        public Text fpsText; // "FPS" text in the middle
        public GameObject buttonsPanel;
        private bool settingsChanged;

        [Header("Зона стрельбы")]
        public RectTransform zoneEditorPanel;
        public RectTransform horizontalLine;
        public Button zoneUpDownButton;

        [Header("Кастомизация кнопок")]
        public GameObject colorCustomizationField;
        public GameObject sizeCustomizationField;
        public Slider sizeSlider;
        public Slider alphaSlider;
        public Button applyCustomizationButton;
        /// <summary>
        /// Must keep the same length and order as fpsDisplayNames, because currentFpsIndex indexes
        /// both arrays. The index, not the rate, is what gets saved as CurrentFpsIndex, so
        /// reordering the array changes what existing saved indices mean.
        /// </summary>
        private int[] availableFps = { 30, 60, 90, 120, 144, 165, 240 };
        private int currentFpsIndex = 1; // Default to 60 FPS (index 1)

        // Цвета для кнопок текстуры
        private Color activeColor = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Light grey used for unselected texture-quality labels, and for the Apply and Reset
        /// labels when there is nothing to apply or reset.
        /// </summary>
        private Color inactiveColor = new Color(0.678f, 0.678f, 0.678f, 1f);

        public Slider touchSensitivitySlider;
        public Slider touchAccelerationSlider;
        public InputField touchSensitivityNumField;
        public InputField touchAccelerationNumField;
        public Toggle showFpsToggle;
        public Toggle autoSwitchToPickedWeaponToggle;
        public Toggle useTestServerToggle;
        public Toggle weaponPostProcessingToggle;
        public Toggle playerCameraColorGradeToggle;
        public Slider masterVolumeSlider;
        public InputField masterVolumeInputField;
        public Text masterVolumeText;
        public Slider musicVolumeSlider;
        public InputField musicVolumeInputField;
        public Text musicVolumeText;
        public Button[] textureQualityButtons;
        public Sprite normalQualitySprite;
        public Sprite selectedQualitySprite;
        private string[] buttonNames = { "VeryLow", "Low", "Medium", "High", "Ultra" };
        /// <summary>
        /// Labels are taken from this array by button position, so it needs at least as many
        /// entries as textureQualityButtons has buttons.
        /// </summary>
        private string[] qualityNames = { "Очень низкое", "Низкое", "Среднее", "Высокое", "Максимальное" };
        /// <summary>
        /// Index into textureQualityButtons. Initialization, reset and revert all treat 2 as the
        /// default.
        /// </summary>
        private int currentQualityIndex = 2; // Default to Medium (index 2)

        /// <summary>
        /// isDirty and customizationChanged together mark unsaved layout edits. Dragging, slider
        /// moves, zone resizing and ResetPositions set them. Saving or reverting clears them, and
        /// while either is set CloseEditorPanel asks before closing.
        /// </summary>
        private bool isDirty = false;
        private RectTransform draggingButton;
        /// <summary>
        /// Offset from the pointer to the dragged button's anchored position, taken at press time
        /// in the parent's space so the button keeps its grip point. Example: button at (100,50)
        /// pressed at local (110,40) gives an offset of (-10,10). Moving the pointer to (200,40)
        /// then places the button at (190,50).
        /// </summary>
        private Vector2 _dragAnchoredOffset;
        /// <summary>
        /// The default tables are keyed by button name, not by reference, the same way the
        /// PlayerPrefs keys are. Two buttons sharing a name therefore share defaults and saved
        /// values.
        /// </summary>
        private Dictionary<string, Vector2> defaultPositions = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> defaultSizes = new Dictionary<string, Vector2>();
        private Dictionary<string, float> defaultAlphas = new Dictionary<string, float>();
        /// <summary>
        /// Button whose size and alpha the customization sliders currently edit. Null hides the
        /// customization fields.
        /// </summary>
        private RectTransform selectedButton;
        /// <summary>
        /// Pause button found while binding from the Controls scene. IsPauseButtonLocked uses it to
        /// refuse dragging that button.
        /// </summary>
        private RectTransform lockedPauseButton;
        /// <summary>
        /// While resizingZone is true, Update sets the line height from the vertical pointer
        /// movement since zoneResizeStartMouse, added to zoneResizeStartHeight.
        /// </summary>
        private bool resizingZone = false;
        private Vector2 zoneResizeStartMouse;
        private float zoneResizeStartHeight;
        /// <summary>
        /// Nullable so ApplyZoneSceneDefaults can tell "never captured" (no reference at Start)
        /// apart from a captured value.
        /// </summary>
        private float? defaultZoneLineHeight;
        private Vector2? defaultZonePanelPosition;
        /// <summary>
        /// settingsChanged and hasUnappliedChanges are rewritten by the change handlers. The Apply
        /// button's state is recomputed from HasPendingSettingsChanges each time.
        /// </summary>
        private bool hasUnappliedChanges = false;
        /// <summary>
        /// While either flag is set, the settings change handlers return early. Values written by
        /// code during initialization or revert are then not counted as user edits.
        /// </summary>
        private bool _revertingSettingsUi = false;
        private bool _initializingSettingsUi = false;
        /// <summary>
        /// Stays false until the first CaptureSettingsBaseline. Before that,
        /// HasPendingSettingsChanges reports only crosshair changes.
        /// </summary>
        private bool _hasSettingsBaseline = false;
        /// <summary>
        /// Snapshot of every setting at the last capture. HasPendingSettingsChanges compares each
        /// live value against its field here.
        /// </summary>
        private int _baselineFpsIndex;
        private int _baselineQualityIndex;
        private float _baselineTouchSens = 1f;
        private float _baselineTouchAccel = 1f;
        private float _baselineMasterVolume = 1f;
        private float _baselineMusicVolume = 1f;
        private bool _baselineShowFps;
        private bool _baselineAutoSwitchToPickedWeapon;
        private bool _baselineUseTestServer;
        private bool _baselineWeaponPostProcessing = true;
        private bool _baselinePlayerCameraColorGrade;
        private bool _baselineFootstepLandingReverb;

        // Кэш Image для кастомизации по кнопке
        private Dictionary<RectTransform, Image> buttonImageCache = new Dictionary<RectTransform, Image>();
        private bool customizationChanged;
        /// <summary>
        /// Re-entry guards. Code that writes a slider or field sets the matching flag first, so the
        /// listener it triggers returns at once instead of syncing back or marking a change.
        /// </summary>
        private bool _syncingTouchFields = false;
        private bool _syncingMasterVolumeFields = false;
        private bool _syncingMusicVolumeFields = false;
        private bool _syncingCustomizationSliders = false;
        /// <summary>
        /// Set when no buttons were available at Start, or when the editor opens. Update retries
        /// the bind each frame while the panel is open and the array is still empty.
        /// </summary>
        private bool _pendingControlsSceneBind;
        /// <summary>
        /// The size range 64–256 is shared by the slider and by applying a size.
        /// </summary>
        private static float MinButtonSize => 64f;
        private static float MaxButtonSize => 256f;

        /// <summary>
        /// Rows for settings that may be created at runtime. Each owns flag is set only when this
        /// component cloned that row. Failure paths and OnDestroy destroy only owned rows and leave
        /// rows built into the scene alone.
        /// </summary>
        private Toggle languageToggle;
        private GameObject languageSettingsRow;
        private Text languageLabel;
        private bool ownsLanguageSettingsRow;
        private bool _initializingLanguageToggle;
        private bool _initializingTestServerToggle;
        private GameObject testServerSettingsRow;
        private Text testServerLabel;
        private bool ownsTestServerSettingsRow;
        private GameObject weaponPostProcessingSettingsRow;
        private Text weaponPostProcessingLabel;
        private bool ownsWeaponPostProcessingSettingsRow;
        private bool _initializingWeaponPostProcessingToggle;
        private GameObject playerCameraColorGradeSettingsRow;
        private Text playerCameraColorGradeLabel;
        private bool ownsPlayerCameraColorGradeSettingsRow;
        private bool _initializingPlayerCameraColorGradeToggle;
        public Toggle footstepLandingReverbToggle;
        private GameObject footstepLandingReverbSettingsRow;
        private Text footstepLandingReverbLabel;
        private bool ownsFootstepLandingReverbSettingsRow;
        private bool _initializingFootstepLandingReverbToggle;
        /// <summary>
        /// Found on first use by TryApplyToInputMobile and kept for later calls.
        /// </summary>
        private InputMobile cachedInputMobile;

        private void Start()
        {
            // The Ensure calls come first and in this order, because each later row places itself
            // after an earlier one: language after auto-switch, post-processing after language,
            // colour grading after post-processing. The toggles they create must also exist before
            // the initialization and baseline capture below read them.
            EnsureAutoSwitchToPickedWeaponSetting();
            EnsureTestServerSetting();
            EnsureLanguageSetting();
            EnsureWeaponPostProcessingSetting();
            EnsurePlayerCameraColorGradeSetting();
            EnsureFootstepLandingReverbSetting();
            // Кнопки паузы не двигаем
            if (movableButtons != null)
            {
                // Filtered before the defaults are cached, so pause buttons never get defaults or
                // saved keys here.
                movableButtons = FilterOutPauseButtons(movableButtons);
            }

            if (horizontalLine != null)
            {
                // Zone defaults are captured before any saved state is loaded. Reset can then
                // return to the scene's layout rather than the player's.
                defaultZoneLineHeight = horizontalLine.sizeDelta.y;
            }
            if (zoneEditorPanel != null)
            {
                defaultZonePanelPosition = zoneEditorPanel.anchoredPosition;
            }

            // Defaults are cached from the scene layout before LoadPositions overwrites it with
            // saved values. Zone state is loaded here only when there are movable buttons.
            if (movableButtons != null && movableButtons.Length > 0)
            {
                foreach (var btn in movableButtons)
                {
                    if (btn != null)
                    {
                        CacheDefaultsForButton(btn);
                    }
                }
                LoadPositions();
                LoadZoneState();
            }

            // Setup button listeners
            if (controlsSaveButton != null)
                controlsSaveButton.onClick.AddListener(SavePositions);

            if (controlsResetButton != null)
                controlsResetButton.onClick.AddListener(ResetPositions);

            if (openEditorButton != null)
                openEditorButton.onClick.AddListener(OpenEditorPanel);

            if (closeEditorButton != null)
                closeEditorButton.onClick.AddListener(CloseEditorPanel);

            if (zoneUpDownButton != null)
            {
                // onClick fires on release, so this only starts a resize if the mouse or first
                // touch is still held. Update also starts a resize on press, which is the path a
                // normal drag takes.
                zoneUpDownButton.onClick.AddListener(() =>
                {
                    // Resizing starts only while the pointer is still held down.
                    bool held = InputSystemCompat.GetMouseButton(0) ||
                                (InputSystemCompat.touchCount > 0 &&
                                 InputSystemCompat.GetTouch(0).phase != UnityEngine.TouchPhase.Ended &&
                                 InputSystemCompat.GetTouch(0).phase != UnityEngine.TouchPhase.Canceled);
                    if (!held) return;
                    Vector2 p = InputSystemCompat.mousePosition;
                    // A touch position takes priority over the mouse position when any touch is
                    // present.
                    if (InputSystemCompat.touchCount > 0) p = InputSystemCompat.GetTouch(0).position;
                    OnZoneUpDownButtonDown(p);
                });
            }

            if (applyCustomizationButton != null)
                applyCustomizationButton.onClick.AddListener(ApplyCustomization);
            if (sizeSlider != null)
                sizeSlider.onValueChanged.AddListener(OnCustomizationSliderChanged);
            if (alphaSlider != null)
                alphaSlider.onValueChanged.AddListener(OnCustomizationSliderChanged);
            if (touchSensitivitySlider != null)
                touchSensitivitySlider.onValueChanged.AddListener(OnTouchSensitivitySliderChanged);
            if (touchAccelerationSlider != null)
                touchAccelerationSlider.onValueChanged.AddListener(OnTouchAccelerationSliderChanged);
            if (touchSensitivityNumField != null)
                touchSensitivityNumField.onEndEdit.AddListener(OnTouchSensitivityNumFieldChanged);
            if (touchAccelerationNumField != null)
                touchAccelerationNumField.onEndEdit.AddListener(OnTouchAccelerationNumFieldChanged);
            if (musicVolumeSlider != null)
                musicVolumeSlider.onValueChanged.AddListener(OnMusicVolumeSliderChanged);
            if (musicVolumeInputField != null)
                musicVolumeInputField.onEndEdit.AddListener(OnMusicVolumeInputFieldChanged);
            if (showFpsToggle != null)
                showFpsToggle.onValueChanged.AddListener(_ => OnShowFpsToggled());
            if (autoSwitchToPickedWeaponToggle != null)
                autoSwitchToPickedWeaponToggle.onValueChanged.AddListener(_ => OnTouchSettingsChanged());

            // Add listeners for FPS buttons
            if (decreaseFpsButton != null)
                decreaseFpsButton.onClick.AddListener(DecreaseFps);

            if (increaseFpsButton != null)
                increaseFpsButton.onClick.AddListener(IncreaseFps);

            // Add listeners for Apply and Reset buttons
            if (settingsApplyButton != null)
                settingsApplyButton.onClick.AddListener(ApplySettings);

            if (settingsResetButton != null)
                settingsResetButton.onClick.AddListener(ResetSettings);

            // Reads the saved frame-cap index and shows it. The cap itself is applied only by
            // ApplySettings.
            SetupInitialFps();
            UpdateFpsText();
            UpdateButtonColors();

            // Hide the editor panel initially
            if (editorPanel != null)
                editorPanel.SetActive(false);

            // Customization fields stay hidden until a button is selected.
            HideCustomizationFields();

            SetSaveResetImageActive(false);

            // Guard against change handlers running while the controls are filled from
            // PlayerPrefs. Without it, every load would count as a pending edit before the
            // baseline exists.
            _initializingSettingsUi = true;
            // Initialize Texture Quality Settings
            InitializeTextureQuality();
            InitializeTouchAndFpsSettings();
            InitializeMusicVolumeSettings();
            _initializingSettingsUi = false;

            // The baseline is taken after every control holds its saved value, so Apply starts
            // disabled.
            CaptureSettingsBaseline();
            UpdateActionButtonsState();

            // With no buttons from the inspector, Update binds them from the Controls scene once
            // the editor panel is active.
            if (movableButtons == null || movableButtons.Length == 0)
                _pendingControlsSceneBind = true;
        }

        /// <summary>Вызывается при открытии панели настроек.</summary>
        public void OnSettingsPanelOpened()
        {
            // Whatever the controls show now becomes the baseline and the pending flags are
            // cleared. Edits that were not applied before closing stop counting as pending.
            CaptureSettingsBaseline();
        }

        /// <summary>
        /// Clones the row that holds the FPS toggle into the same container, directly after it. The
        /// clone needs a direct child named Label with a Text and a Toggle somewhere below. It does
        /// nothing when a toggle is already assigned. No owns flag is set, so OnDestroy does not
        /// remove this row.
        /// </summary>
        private void EnsureAutoSwitchToPickedWeaponSetting()
        {
            if (autoSwitchToPickedWeaponToggle != null)
                return;
            if (showFpsToggle == null || showFpsToggle.transform.parent == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку автопереключения: отсутствует Toggle счетчика FPS.");
                return;
            }

            var sourceRow = showFpsToggle.transform.parent;
            var parent = sourceRow.parent;
            if (parent == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку автопереключения: отсутствует контейнер настроек.");
                return;
            }

            // worldPositionStays is false, so the clone keeps the template's local layout inside
            // the container.
            var row = UnityEngine.Object.Instantiate(sourceRow.gameObject, parent, false);
            row.name = "AutoSwitchToPickedWeapon";
            row.transform.SetSiblingIndex(sourceRow.GetSiblingIndex() + 1);

            // Transform.Find with a plain name only searches direct children, so the label must
            // sit directly under the row.
            var label = row.transform.Find("Label")?.GetComponent<Text>();
            if (label == null)
            {
                UnityEngine.Object.Destroy(row);
                Debug.LogError("[Settings] Не удалось создать настройку автопереключения: в шаблоне отсутствует текстовая метка.");
                return;
            }
            GameLocalization.SetLocalizedText(label, "Переключать на поднятое");
            label.fontSize = 32;

            autoSwitchToPickedWeaponToggle = row.GetComponentInChildren<Toggle>(true);
            if (autoSwitchToPickedWeaponToggle == null)
            {
                UnityEngine.Object.Destroy(row);
                Debug.LogError("[Settings] Не удалось создать настройку автопереключения: в шаблоне отсутствует Toggle.");
            }
        }

        private void EnsureTestServerSetting()
        {
            // The test-server row exists only when the multiplayer settings allow choosing a test
            // server. Otherwise the row is hidden and the toggle nulled: baseline and pending
            // checks then treat it as off, and ApplySettings leaves its pref untouched.
            var settings = MultiplayerSettings.LoadFromResources();
            if (settings == null || !settings.IsTestServerSelectionAvailable)
            {
                if (testServerSettingsRow != null)
                    testServerSettingsRow.SetActive(false);
                useTestServerToggle = null;
                return;
            }

            if (showFpsToggle == null || showFpsToggle.transform.parent == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку тестового сервера: отсутствует Toggle счетчика FPS.");
                return;
            }

            var sourceRow = showFpsToggle.transform.parent;
            var settingsPanel = sourceRow.parent;
            if (settingsPanel == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку тестового сервера: отсутствует контейнер настроек.");
                return;
            }

            if (testServerSettingsRow == null)
            {
                // Reuses a row named UseTestServerSetting that already sits in the container
                // before cloning a new one. Repeated calls therefore do not add more rows.
                Transform existing = settingsPanel.Find("UseTestServerSetting");
                if (existing != null)
                    testServerSettingsRow = existing.gameObject;
            }
            if (testServerSettingsRow == null)
            {
                testServerSettingsRow = UnityEngine.Object.Instantiate(sourceRow.gameObject, settingsPanel, false);
                ownsTestServerSettingsRow = true;
                testServerSettingsRow.name = "UseTestServerSetting";
                testServerSettingsRow.transform.SetSiblingIndex(sourceRow.GetSiblingIndex() + 1);
            }

            testServerLabel = testServerSettingsRow.transform.Find("Label")?.GetComponent<Text>();
            useTestServerToggle = testServerSettingsRow.GetComponentInChildren<Toggle>(true);
            if (testServerLabel == null || useTestServerToggle == null)
            {
                // A row missing its label or toggle is destroyed only if it was cloned here. All
                // references are then cleared so later code sees the setting as absent.
                if (ownsTestServerSettingsRow)
                    UnityEngine.Object.Destroy(testServerSettingsRow);
                testServerSettingsRow = null;
                useTestServerToggle = null;
                ownsTestServerSettingsRow = false;
                Debug.LogError("[Settings] Не удалось создать настройку тестового сервера: в шаблоне отсутствует Label или Toggle.");
                return;
            }

            testServerSettingsRow.SetActive(true);
            testServerLabel.text = GameLocalization.CurrentLanguage == GameLocalization.Language.English
                ? "Use test server (restart required)"
                : "Подключаться к тестовому серверу (нужен перезапуск)";
            testServerLabel.fontSize = 32;

            _initializingTestServerToggle = true;
            // Default 1 means the test server is selected when nothing was ever saved.
            // ResetSettings also turns it back on.
            useTestServerToggle.SetIsOnWithoutNotify(PlayerPrefs.GetInt("UseTestServerConnection", 1) == 1);
            _initializingTestServerToggle = false;
            // Removing the listener before adding it keeps one listener however often this runs.
            // The listener is added only while the component is active; otherwise OnEnable adds
            // it.
            useTestServerToggle.onValueChanged.RemoveListener(OnTestServerToggleChanged);
            if (isActiveAndEnabled)
                useTestServerToggle.onValueChanged.AddListener(OnTestServerToggleChanged);
        }

        /// <summary>
        /// Sets both flags to true, but the Apply button state still comes from
        /// HasPendingSettingsChanges in UpdateActionButtonsState. Toggling back to the baseline
        /// value therefore disables Apply again.
        /// </summary>
        private void OnTestServerToggleChanged(bool enabled)
        {
            if (_initializingTestServerToggle || _revertingSettingsUi) return;
            settingsChanged = true;
            hasUnappliedChanges = true;
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Builds or finds the LanguageSetting row. Unlike the other settings, language takes
        /// effect immediately in OnLanguageToggleChanged and is not part of the baseline or Apply.
        /// </summary>
        private void EnsureLanguageSetting()
        {
            if (showFpsToggle == null || showFpsToggle.transform.parent == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку языка: отсутствует Toggle счетчика FPS.");
                return;
            }

            var sourceRow = showFpsToggle.transform.parent;
            var settingsPanel = sourceRow.parent;
            if (settingsPanel == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку языка: отсутствует контейнер настроек.");
                return;
            }

            if (languageSettingsRow == null)
            {
                Transform existing = settingsPanel.Find("LanguageSetting");
                if (existing != null)
                    languageSettingsRow = existing.gameObject;
            }

            if (languageSettingsRow == null)
            {
                languageSettingsRow = UnityEngine.Object.Instantiate(sourceRow.gameObject, settingsPanel, false);
                ownsLanguageSettingsRow = true;
                languageSettingsRow.name = "LanguageSetting";
                // Goes after the auto-switch row when that row shares the container; otherwise
                // directly after the FPS row.
                int insertIndex = sourceRow.GetSiblingIndex() + 1;
                if (autoSwitchToPickedWeaponToggle != null &&
                    autoSwitchToPickedWeaponToggle.transform.parent != null &&
                    autoSwitchToPickedWeaponToggle.transform.parent.parent == settingsPanel)
                {
                    insertIndex = autoSwitchToPickedWeaponToggle.transform.parent.GetSiblingIndex() + 1;
                }
                languageSettingsRow.transform.SetSiblingIndex(insertIndex);
            }

            languageLabel = languageSettingsRow.transform.Find("Label")?.GetComponent<Text>();
            if (languageLabel == null)
            {
                if (ownsLanguageSettingsRow)
                    UnityEngine.Object.Destroy(languageSettingsRow);
                languageSettingsRow = null;
                ownsLanguageSettingsRow = false;
                Debug.LogError("[Settings] Не удалось создать настройку языка: в шаблоне отсутствует текстовая метка.");
                return;
            }

            UpdateLanguageLabel();
            languageLabel.fontSize = 32;

            Toggle existingLanguageToggle = languageSettingsRow.GetComponentInChildren<Toggle>(true);
            if (existingLanguageToggle == null)
            {
                if (ownsLanguageSettingsRow)
                    UnityEngine.Object.Destroy(languageSettingsRow);
                languageSettingsRow = null;
                ownsLanguageSettingsRow = false;
                Debug.LogError("[Settings] Не удалось создать настройку языка: в шаблоне отсутствует Toggle.");
                return;
            }

            // If a different toggle is found, the listener is moved so no old toggle keeps calling
            // OnLanguageToggleChanged.
            if (languageToggle != existingLanguageToggle)
            {
                if (languageToggle != null)
                    languageToggle.onValueChanged.RemoveListener(OnLanguageToggleChanged);
                languageToggle = existingLanguageToggle;
            }

            _initializingLanguageToggle = true;
            // The guard flag makes the notification from assigning isOn a no-op. English selects
            // the toggle and any other language clears it.
            languageToggle.isOn = GameLocalization.SelectedLanguage == GameLocalization.Language.English;
            _initializingLanguageToggle = false;
            languageToggle.onValueChanged.RemoveListener(OnLanguageToggleChanged);
            if (isActiveAndEnabled)
                languageToggle.onValueChanged.AddListener(OnLanguageToggleChanged);
        }

        private void EnsureWeaponPostProcessingSetting()
        {
            // A row is built only when the inspector gives no usable toggle. An assigned toggle
            // that has a parent is used as it is.
            if (weaponPostProcessingToggle == null || weaponPostProcessingToggle.transform.parent == null)
            {
                if (showFpsToggle == null || showFpsToggle.transform.parent == null)
                {
                    Debug.LogError("[Settings] Не удалось создать настройку постобработки: отсутствует Toggle счетчика FPS.");
                    return;
                }

                var sourceRow = showFpsToggle.transform.parent;
                var settingsPanel = sourceRow.parent;
                if (settingsPanel == null)
                {
                    Debug.LogError("[Settings] Не удалось создать настройку постобработки: отсутствует контейнер настроек.");
                    return;
                }

                if (weaponPostProcessingSettingsRow == null)
                {
                    Transform existing = settingsPanel.Find("WeaponPostProcessingSetting");
                    if (existing != null)
                        weaponPostProcessingSettingsRow = existing.gameObject;
                }

                if (weaponPostProcessingSettingsRow == null)
                {
                    weaponPostProcessingSettingsRow = UnityEngine.Object.Instantiate(sourceRow.gameObject, settingsPanel, false);
                    ownsWeaponPostProcessingSettingsRow = true;
                    weaponPostProcessingSettingsRow.name = "WeaponPostProcessingSetting";
                    int insertIndex = sourceRow.GetSiblingIndex() + 1;
                    // Goes after the language row when it shares the container; otherwise directly
                    // after the FPS row.
                    if (languageSettingsRow != null && languageSettingsRow.transform.parent == settingsPanel)
                        insertIndex = languageSettingsRow.transform.GetSiblingIndex() + 1;
                    weaponPostProcessingSettingsRow.transform.SetSiblingIndex(insertIndex);
                }

                weaponPostProcessingLabel = weaponPostProcessingSettingsRow.transform.Find("Label")?.GetComponent<Text>();
                weaponPostProcessingToggle = weaponPostProcessingSettingsRow.GetComponentInChildren<Toggle>(true);
            }

            if (weaponPostProcessingToggle == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку постобработки: отсутствует Toggle.");
                return;
            }

            UpdateWeaponPostProcessingLabel();
            _initializingWeaponPostProcessingToggle = true;
            // The stored value defaults to 1, so post-processing starts on when nothing was saved.
            weaponPostProcessingToggle.SetIsOnWithoutNotify(
                PlayerPrefs.GetInt("WeaponPostProcessingEnabled", 1) == 1);
            _initializingWeaponPostProcessingToggle = false;
            weaponPostProcessingToggle.onValueChanged.RemoveListener(OnWeaponPostProcessingToggleChanged);
            if (isActiveAndEnabled)
                weaponPostProcessingToggle.onValueChanged.AddListener(OnWeaponPostProcessingToggleChanged);
        }

        /// <summary>
        /// Compares everything against the baseline, so switching back to the starting value clears
        /// the pending state.
        /// </summary>
        private void OnWeaponPostProcessingToggleChanged(bool enabled)
        {
            if (_initializingWeaponPostProcessingToggle || _revertingSettingsUi || _initializingSettingsUi) return;
            settingsChanged = HasPendingSettingsChanges();
            hasUnappliedChanges = settingsChanged;
            UpdateActionButtonsState();
        }

        private void EnsurePlayerCameraColorGradeSetting()
        {
            if (playerCameraColorGradeToggle == null || playerCameraColorGradeToggle.transform.parent == null)
            {
                if (showFpsToggle == null || showFpsToggle.transform.parent == null)
                {
                    Debug.LogError("[Settings] Не удалось создать настройку цветокоррекции камеры: отсутствует Toggle счетчика FPS.");
                    return;
                }

                var sourceRow = showFpsToggle.transform.parent;
                var settingsPanel = sourceRow.parent;
                if (settingsPanel == null)
                {
                    Debug.LogError("[Settings] Не удалось создать настройку цветокоррекции камеры: отсутствует контейнер настроек.");
                    return;
                }

                if (playerCameraColorGradeSettingsRow == null)
                {
                    Transform existing = settingsPanel.Find("PlayerCameraColorGradeSetting");
                    if (existing != null)
                        playerCameraColorGradeSettingsRow = existing.gameObject;
                }

                if (playerCameraColorGradeSettingsRow == null)
                {
                    playerCameraColorGradeSettingsRow = UnityEngine.Object.Instantiate(sourceRow.gameObject, settingsPanel, false);
                    ownsPlayerCameraColorGradeSettingsRow = true;
                    playerCameraColorGradeSettingsRow.name = "PlayerCameraColorGradeSetting";
                    // Goes after the post-processing row when that row shares the container;
                    // otherwise directly after the FPS row.
                    int insertIndex = weaponPostProcessingSettingsRow != null && weaponPostProcessingSettingsRow.transform.parent == settingsPanel
                        ? weaponPostProcessingSettingsRow.transform.GetSiblingIndex() + 1
                        : sourceRow.GetSiblingIndex() + 1;
                    playerCameraColorGradeSettingsRow.transform.SetSiblingIndex(insertIndex);
                }

                playerCameraColorGradeLabel = playerCameraColorGradeSettingsRow.transform.Find("Label")?.GetComponent<Text>();
                playerCameraColorGradeToggle = playerCameraColorGradeSettingsRow.GetComponentInChildren<Toggle>(true);
            }

            if (playerCameraColorGradeToggle == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку цветокоррекции камеры: отсутствует Toggle.");
                return;
            }

            UpdatePlayerCameraColorGradeLabel();
            _initializingPlayerCameraColorGradeToggle = true;
            playerCameraColorGradeToggle.SetIsOnWithoutNotify(
                PlayerPrefs.GetInt("PlayerCameraColorGradeEnabledV2", 0) == 1);
            _initializingPlayerCameraColorGradeToggle = false;
            playerCameraColorGradeToggle.onValueChanged.RemoveListener(OnPlayerCameraColorGradeToggleChanged);
            if (isActiveAndEnabled)
                playerCameraColorGradeToggle.onValueChanged.AddListener(OnPlayerCameraColorGradeToggleChanged);
        }

        private void OnPlayerCameraColorGradeToggleChanged(bool enabled)
        {
            if (_initializingPlayerCameraColorGradeToggle || _revertingSettingsUi || _initializingSettingsUi) return;
            settingsChanged = HasPendingSettingsChanges();
            hasUnappliedChanges = settingsChanged;
            UpdateActionButtonsState();
        }

        private void EnsureFootstepLandingReverbSetting()
        {
            // The footstep row goes into the audio settings panel, not next to the FPS row. It
            // needs the music slider to find its place and the FPS row as a clone template.
            if (musicVolumeSlider == null || showFpsToggle == null || showFpsToggle.transform.parent == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку слышимости шагов: отсутствует аудиоползунок или шаблон Toggle.");
                return;
            }

            GameObject audioPanel = Menu.Instance != null ? Menu.Instance.audioSettingsPanel : null;
            if (audioPanel == null)
            {
                Debug.LogError("[Settings] Не удалось создать настройку слышимости шагов: Audio Settings panel не назначена.");
                return;
            }

            // Walks up from the music slider to the ancestor named GameMusicVolume, stopping at
            // the audio panel root. The new row is placed directly after that ancestor.
            Transform anchor = musicVolumeSlider.transform;
            while (anchor != null && anchor != audioPanel.transform && anchor.name != "GameMusicVolume")
                anchor = anchor.parent;
            // Gives up if no such ancestor was found below the panel root, or if its parent lies
            // outside the audio panel.
            if (anchor == null || anchor == audioPanel.transform || anchor.parent == null ||
                (anchor.parent != audioPanel.transform && !anchor.parent.IsChildOf(audioPanel.transform)))
            {
                Debug.LogError("[Settings] Не удалось определить место настройки слышимости шагов в Audio Settings.");
                return;
            }

            Transform audioParent = anchor.parent;
            if (footstepLandingReverbSettingsRow == null)
            {
                // The search includes inactive children, so a hidden existing row is reused rather
                // than duplicated.
                Transform[] descendants = audioPanel.GetComponentsInChildren<Transform>(true);
                foreach (Transform candidate in descendants)
                {
                    if (candidate.name == "FootstepLandingReverbSetting")
                    {
                        footstepLandingReverbSettingsRow = candidate.gameObject;
                        break;
                    }
                }
            }

            if (footstepLandingReverbSettingsRow == null)
            {
                footstepLandingReverbSettingsRow = UnityEngine.Object.Instantiate(
                    showFpsToggle.transform.parent.gameObject, audioParent, false);
                ownsFootstepLandingReverbSettingsRow = true;
                footstepLandingReverbSettingsRow.name = "FootstepLandingReverbSetting";
            }
            else if (footstepLandingReverbSettingsRow.transform.parent != audioParent)
            {
                footstepLandingReverbSettingsRow.transform.SetParent(audioParent, false);
            }
            // The sibling index is set on every call, so an existing row is also moved back
            // directly after the music volume entry.
            footstepLandingReverbSettingsRow.transform.SetSiblingIndex(anchor.GetSiblingIndex() + 1);

            footstepLandingReverbLabel = footstepLandingReverbSettingsRow.transform.Find("Label")?.GetComponent<Text>();
            footstepLandingReverbToggle = footstepLandingReverbSettingsRow.GetComponentInChildren<Toggle>(true);
            if (footstepLandingReverbLabel == null || footstepLandingReverbToggle == null)
            {
                if (ownsFootstepLandingReverbSettingsRow)
                    UnityEngine.Object.Destroy(footstepLandingReverbSettingsRow);
                footstepLandingReverbSettingsRow = null;
                footstepLandingReverbToggle = null;
                ownsFootstepLandingReverbSettingsRow = false;
                Debug.LogError("[Settings] Не удалось создать настройку слышимости шагов: в строке отсутствует Label или Toggle.");
                return;
            }

            UpdateFootstepLandingReverbLabel();
            footstepLandingReverbLabel.fontSize = 32;
            _initializingFootstepLandingReverbToggle = true;
            bool savedSetting = PlayerPrefs.GetInt(
                "FootstepLandingReverb", 0) == 1;
            footstepLandingReverbToggle.SetIsOnWithoutNotify(savedSetting);
            // Unlike the other toggles, the saved footstep setting is pushed to the movement
            // controller as soon as the row is set up.
            PlayerMovementController.SetFootstepAcousticsEnabled(savedSetting);
            _initializingFootstepLandingReverbToggle = false;
            footstepLandingReverbToggle.onValueChanged.RemoveListener(OnFootstepLandingReverbToggleChanged);
            if (isActiveAndEnabled)
                footstepLandingReverbToggle.onValueChanged.AddListener(OnFootstepLandingReverbToggleChanged);
        }

        private void OnFootstepLandingReverbToggleChanged(bool enabled)
        {
            if (_initializingFootstepLandingReverbToggle || _revertingSettingsUi || _initializingSettingsUi) return;
            // The setting takes effect live before Apply. RevertUnappliedSettings restores it from
            // PlayerPrefs if the change is discarded.
            PlayerMovementController.SetFootstepAcousticsEnabled(enabled);
            settingsChanged = HasPendingSettingsChanges();
            hasUnappliedChanges = settingsChanged;
            UpdateActionButtonsState();
        }

        private void UpdateFootstepLandingReverbLabel()
        {
            if (footstepLandingReverbLabel != null)
            {
                footstepLandingReverbLabel.text = GameLocalization.CurrentLanguage == GameLocalization.Language.English
                    ? "Footstep and landing acoustics"
                    : "Слышимость шагов и приземлений";
            }
        }

        private void UpdatePlayerCameraColorGradeLabel()
        {
            if (playerCameraColorGradeLabel != null)
            {
                playerCameraColorGradeLabel.text = GameLocalization.CurrentLanguage == GameLocalization.Language.English
                    ? "Player camera color grading"
                    : "Цветокоррекция камеры игрока";
            }
        }

        private void UpdateWeaponPostProcessingLabel()
        {
            if (weaponPostProcessingLabel != null)
            {
                weaponPostProcessingLabel.text = GameLocalization.CurrentLanguage == GameLocalization.Language.English
                    ? "Weapon post-processing (Bloom)"
                    : "Постобработка оружия (Bloom)";
            }
        }

        /// <summary>
        /// Switches language at once and relabels the language, post-processing, colour-grading and
        /// footstep rows. Nothing is deferred to Apply.
        /// </summary>
        private void OnLanguageToggleChanged(bool isEnglish)
        {
            if (_initializingLanguageToggle || _initializingSettingsUi) return;

            GameLocalization.SetLanguage(isEnglish ? GameLocalization.Language.English : GameLocalization.Language.Russian);
            UpdateLanguageLabel();
            UpdateWeaponPostProcessingLabel();
            UpdatePlayerCameraColorGradeLabel();
            UpdateFootstepLandingReverbLabel();
        }

        private void UpdateLanguageLabel()
        {
            if (languageLabel != null)
            {
                languageLabel.text = GameLocalization.CurrentLanguage == GameLocalization.Language.English
                    ? "Language"
                    : "Язык";
            }
        }

        /// <summary>Фиксирует текущие значения настроек как точку отсчёта для проверки несохранённых изменений.</summary>
        private void CaptureSettingsBaseline()
        {
            // Each fallback matches the one in HasPendingSettingsChanges. A missing control then
            // reads the same value on both sides and never counts as changed.
            _baselineFpsIndex = currentFpsIndex;
            _baselineQualityIndex = currentQualityIndex;
            _baselineTouchSens = touchSensitivitySlider != null ? touchSensitivitySlider.value : 1f;
            _baselineTouchAccel = touchAccelerationSlider != null ? touchAccelerationSlider.value : 1f;
            _baselineMasterVolume = masterVolumeSlider != null ? masterVolumeSlider.value : Mathf.Clamp01(PlayerPrefs.GetFloat("MasterVolume", 1f));
            _baselineMusicVolume = musicVolumeSlider != null ? musicVolumeSlider.value : Mathf.Clamp01(PlayerPrefs.GetFloat("MusicVolume", 1f));
            _baselineShowFps = showFpsToggle != null && showFpsToggle.isOn;
            _baselineAutoSwitchToPickedWeapon = autoSwitchToPickedWeaponToggle != null && autoSwitchToPickedWeaponToggle.isOn;
            _baselineUseTestServer = useTestServerToggle != null && useTestServerToggle.isOn;
            _baselineWeaponPostProcessing = weaponPostProcessingToggle != null
                ? weaponPostProcessingToggle.isOn
                : PlayerPrefs.GetInt("WeaponPostProcessingEnabled", 1) == 1;
            _baselinePlayerCameraColorGrade = playerCameraColorGradeToggle != null
                ? playerCameraColorGradeToggle.isOn
                : PlayerPrefs.GetInt("PlayerCameraColorGradeEnabledV2", 0) == 1;
            _baselineFootstepLandingReverb = footstepLandingReverbToggle != null
                ? footstepLandingReverbToggle.isOn
                : PlayerPrefs.GetInt("FootstepLandingReverb", 0) == 1;
            // The crosshair panel keeps its own baseline, captured at the same moment so both
            // reset together.
            CrosshairSettingsPanel.CaptureSettingsBaseline();
            _hasSettingsBaseline = true;
            settingsChanged = false;
            hasUnappliedChanges = false;
            UpdateActionButtonsState();
        }

        /// <summary>Есть ли несохранённые изменения в настройках (FPS, качество, управление, звук, прицел).</summary>
        private bool HasPendingSettingsChanges()
        {
            // Crosshair changes are read first so they count even before any baseline exists. The
            // rest is a field-by-field comparison with the same fallbacks as the capture. Floats
            // are compared with Mathf.Approximately, so tiny differences from slider rounding are
            // not reported.
            bool crosshairPending = CrosshairSettingsPanel.HasUnappliedSettingsChanges;
            if (!_hasSettingsBaseline) return crosshairPending;

            if (currentFpsIndex != _baselineFpsIndex) return true;
            if (currentQualityIndex != _baselineQualityIndex) return true;
            float touchSens = touchSensitivitySlider != null ? touchSensitivitySlider.value : 1f;
            float touchAccel = touchAccelerationSlider != null ? touchAccelerationSlider.value : 1f;
            if (!Mathf.Approximately(touchSens, _baselineTouchSens)) return true;
            if (!Mathf.Approximately(touchAccel, _baselineTouchAccel)) return true;
            float masterVol = masterVolumeSlider != null ? masterVolumeSlider.value : Mathf.Clamp01(PlayerPrefs.GetFloat("MasterVolume", 1f));
            float musicVol = musicVolumeSlider != null ? musicVolumeSlider.value : Mathf.Clamp01(PlayerPrefs.GetFloat("MusicVolume", 1f));
            if (!Mathf.Approximately(masterVol, _baselineMasterVolume)) return true;
            if (!Mathf.Approximately(musicVol, _baselineMusicVolume)) return true;
            bool showFps = showFpsToggle != null && showFpsToggle.isOn;
            bool autoSwitch = autoSwitchToPickedWeaponToggle != null && autoSwitchToPickedWeaponToggle.isOn;
            bool useTestServer = useTestServerToggle != null && useTestServerToggle.isOn;
            bool weaponPostProcessing = weaponPostProcessingToggle != null
                ? weaponPostProcessingToggle.isOn
                : PlayerPrefs.GetInt("WeaponPostProcessingEnabled", 1) == 1;
            bool playerCameraColorGrade = playerCameraColorGradeToggle != null
                ? playerCameraColorGradeToggle.isOn
                : PlayerPrefs.GetInt("PlayerCameraColorGradeEnabledV2", 0) == 1;
            bool footstepLandingReverb = footstepLandingReverbToggle != null
                ? footstepLandingReverbToggle.isOn
                : PlayerPrefs.GetInt("FootstepLandingReverb", 0) == 1;
            if (showFps != _baselineShowFps) return true;
            if (autoSwitch != _baselineAutoSwitchToPickedWeapon) return true;
            if (useTestServer != _baselineUseTestServer) return true;
            if (weaponPostProcessing != _baselineWeaponPostProcessing) return true;
            if (playerCameraColorGrade != _baselinePlayerCameraColorGrade) return true;
            if (footstepLandingReverb != _baselineFootstepLandingReverb) return true;
            return crosshairPending;
        }

        /// <summary>
        /// Detaches the runtime toggle listeners so a disabled editor ignores them; OnEnable
        /// attaches them again. Editor mode is also switched off on the bridge.
        /// </summary>
        private void OnDisable()
        {
            // Восстанавливаем левую стопку, если редактор был закрыт без CloseEditorPanel (матч, выход).
            UI.InGameUI.GetActiveInstance()?.SetPauseSidebarHiddenForCustomization(this, false);
            if (languageToggle != null)
                languageToggle.onValueChanged.RemoveListener(OnLanguageToggleChanged);
            if (useTestServerToggle != null)
                useTestServerToggle.onValueChanged.RemoveListener(OnTestServerToggleChanged);
            if (weaponPostProcessingToggle != null)
                weaponPostProcessingToggle.onValueChanged.RemoveListener(OnWeaponPostProcessingToggleChanged);
            if (playerCameraColorGradeToggle != null)
                playerCameraColorGradeToggle.onValueChanged.RemoveListener(OnPlayerCameraColorGradeToggleChanged);
            if (footstepLandingReverbToggle != null)
                footstepLandingReverbToggle.onValueChanged.RemoveListener(OnFootstepLandingReverbToggleChanged);
            SetEditorMode(false);
        }

        private void OnEnable()
        {
            // Remove-then-add keeps exactly one listener. On the first enable, before Start, these
            // toggles may still be null; the Ensure methods in Start then attach the listeners
            // themselves.
            if (languageToggle != null)
            {
                languageToggle.onValueChanged.RemoveListener(OnLanguageToggleChanged);
                languageToggle.onValueChanged.AddListener(OnLanguageToggleChanged);
            }
            if (useTestServerToggle != null)
            {
                useTestServerToggle.onValueChanged.RemoveListener(OnTestServerToggleChanged);
                useTestServerToggle.onValueChanged.AddListener(OnTestServerToggleChanged);
            }
            if (weaponPostProcessingToggle != null)
            {
                weaponPostProcessingToggle.onValueChanged.RemoveListener(OnWeaponPostProcessingToggleChanged);
                weaponPostProcessingToggle.onValueChanged.AddListener(OnWeaponPostProcessingToggleChanged);
            }
            if (playerCameraColorGradeToggle != null)
            {
                playerCameraColorGradeToggle.onValueChanged.RemoveListener(OnPlayerCameraColorGradeToggleChanged);
                playerCameraColorGradeToggle.onValueChanged.AddListener(OnPlayerCameraColorGradeToggleChanged);
            }
            if (footstepLandingReverbToggle != null)
            {
                footstepLandingReverbToggle.onValueChanged.RemoveListener(OnFootstepLandingReverbToggleChanged);
                footstepLandingReverbToggle.onValueChanged.AddListener(OnFootstepLandingReverbToggleChanged);
            }
        }

        /// <summary>
        /// Only rows this component cloned are destroyed. Rows that came from the scene stay in
        /// place.
        /// </summary>
        private void OnDestroy()
        {
            if (languageToggle != null)
                languageToggle.onValueChanged.RemoveListener(OnLanguageToggleChanged);
            if (useTestServerToggle != null)
                useTestServerToggle.onValueChanged.RemoveListener(OnTestServerToggleChanged);
            if (weaponPostProcessingToggle != null)
                weaponPostProcessingToggle.onValueChanged.RemoveListener(OnWeaponPostProcessingToggleChanged);
            if (playerCameraColorGradeToggle != null)
                playerCameraColorGradeToggle.onValueChanged.RemoveListener(OnPlayerCameraColorGradeToggleChanged);
            if (footstepLandingReverbToggle != null)
                footstepLandingReverbToggle.onValueChanged.RemoveListener(OnFootstepLandingReverbToggleChanged);
            if (ownsLanguageSettingsRow && languageSettingsRow != null)
                UnityEngine.Object.Destroy(languageSettingsRow);
            if (ownsTestServerSettingsRow && testServerSettingsRow != null)
                UnityEngine.Object.Destroy(testServerSettingsRow);
            if (ownsWeaponPostProcessingSettingsRow && weaponPostProcessingSettingsRow != null)
                UnityEngine.Object.Destroy(weaponPostProcessingSettingsRow);
            if (ownsPlayerCameraColorGradeSettingsRow && playerCameraColorGradeSettingsRow != null)
                UnityEngine.Object.Destroy(playerCameraColorGradeSettingsRow);
            if (ownsFootstepLandingReverbSettingsRow && footstepLandingReverbSettingsRow != null)
                UnityEngine.Object.Destroy(footstepLandingReverbSettingsRow);
        }

        private void Update()
        {
            // While the editor panel is hidden, editor mode is forced off every frame and no input
            // is processed.
            if (editorPanel == null || !editorPanel.activeSelf)
            {
                SetEditorMode(false);
                return;
            }
            // Retries binding buttons from the Controls scene, which may not be available on
            // earlier frames.
            if (_pendingControlsSceneBind)
            {
                if (movableButtons == null || movableButtons.Length == 0)
                {
                    TryBindMovableButtonsFromControlsScene();
                }
            }
            // Editor mode is re-asserted every frame while the panel is active.
            SetEditorMode(true);

            if (movableButtons == null || movableButtons.Length == 0)
                return;

            // Press, hold and release combine the left mouse button with the first touch's phase.
            // Only touch 0 is considered.
            bool mouseDown = InputSystemCompat.GetMouseButtonDown(0) ||
                             (InputSystemCompat.touchCount > 0 && InputSystemCompat.GetTouch(0).phase == UnityEngine.TouchPhase.Began);
            bool mousePressed = InputSystemCompat.GetMouseButton(0) ||
                                (InputSystemCompat.touchCount > 0 && (InputSystemCompat.GetTouch(0).phase == UnityEngine.TouchPhase.Moved || InputSystemCompat.GetTouch(0).phase == UnityEngine.TouchPhase.Stationary));
            bool mouseUp = InputSystemCompat.GetMouseButtonUp(0) ||
                           (InputSystemCompat.touchCount > 0 && InputSystemCompat.GetTouch(0).phase == UnityEngine.TouchPhase.Ended);

            Vector2 pointer = InputSystemCompat.mousePosition;
            if (InputSystemCompat.touchCount > 0)
                pointer = InputSystemCompat.GetTouch(0).position;

            if (mouseDown)
            {
                bool touchedButton = false;
                foreach (var btn in movableButtons)
                {
                    // Pause buttons are skipped. The loop stops at the first button containing the
                    // pointer, so overlapping buttons resolve to the earliest one in the array.
                    if (btn == null || IsPauseButtonLocked(btn)) continue;
                    if (RectTransformUtility.RectangleContainsScreenPoint(btn, pointer, GetEventCamera(btn)))
                    {
                        draggingButton = btn;
                        // If the pointer cannot be mapped into the parent's space, the offset is
                        // zero and the button centres its anchor on the pointer.
                        if (TryScreenToParentLocal(btn, pointer, out Vector2 localCurPos))
                            _dragAnchoredOffset = btn.anchoredPosition - localCurPos;
                        else
                            _dragAnchoredOffset = Vector2.zero;
                        SelectButtonForCustomization(btn);
                        touchedButton = true;
                        break;
                    }
                }
                // Tapping empty space deselects the button. Taps on the customization controls or
                // any UI element under the EventSystem keep the selection.
                if (!touchedButton && selectedButton != null && !IsCustomizationUiPointer(pointer))
                {
                    DeselectButton();
                }

                // Starts a zone resize on press. No camera is passed, which fits
                // screen-space-overlay canvases.
                if (zoneUpDownButton != null && RectTransformUtility.RectangleContainsScreenPoint(zoneUpDownButton.GetComponent<RectTransform>(), pointer))
                {
                    OnZoneUpDownButtonDown(pointer);
                }
            }

            if (mousePressed && draggingButton != null)
            {
                if (TryScreenToParentLocal(draggingButton, pointer, out Vector2 lp))
                {
                    // New anchored position is the pointer in parent space plus the offset
                    // captured at press time.
                    draggingButton.anchoredPosition = lp + _dragAnchoredOffset;
                    // Only the first movement of a drag sets the flags and refreshes the buttons;
                    // later frames skip the work.
                    if (!isDirty)
                    {
                        isDirty = true;
                        customizationChanged = true;
                        SetSaveResetImageActive(true);
                        UpdateActionButtonsState();
                    }
                }
            }

            if (mouseUp && draggingButton != null)
            {
                draggingButton = null;
            }

            // Height is the starting height plus the vertical screen-pixel movement, kept between
            // 50 and 500. Example: from 200, moving 80 px up gives 280, and moving 200 px down
            // gives 0, raised to 50. It is marked dirty on every frame of the resize.
            if (resizingZone && horizontalLine != null)
            {
                float deltaY = pointer.y - zoneResizeStartMouse.y;
                float newHeight = Mathf.Clamp(zoneResizeStartHeight + deltaY, 50f, 500f);
                horizontalLine.sizeDelta = new Vector2(horizontalLine.sizeDelta.x, newHeight);
                MarkCustomizationDirty();
            }

            // A resize ends only on mouse release or a touch in the Ended phase.
            if (mouseUp && resizingZone)
            {
                resizingZone = false;
            }
        }

        private void OnZoneUpDownButtonDown(Vector2 pointerPos)
        {
            // Stores the pointer and current height that Update measures each frame against.
            if (horizontalLine == null) return;

            resizingZone = true;
            zoneResizeStartMouse = pointerPos;
            zoneResizeStartHeight = horizontalLine.sizeDelta.y;
        }

        private void SelectButtonForCustomization(RectTransform btn)
        {
            selectedButton = btn;
            ShowCustomizationFields();
            // Suppresses the slider handlers while the sliders are moved to the selected button's
            // values. Otherwise selecting a button would resize it and mark the layout dirty.
            _syncingCustomizationSliders = true;
            if (sizeSlider != null)
            {
                sizeSlider.minValue = MinButtonSize;
                sizeSlider.maxValue = MaxButtonSize;
                // The size slider shows one square size taken from the larger dimension and kept
                // within the size range.
                sizeSlider.value = GetButtonSizeForSlider(btn);
            }

            if (alphaSlider != null)
            {
                if (!buttonImageCache.ContainsKey(btn))
                {
                    buttonImageCache[btn] = ResolveButtonImage(btn);
                }

                Image img = buttonImageCache[btn];
                if (img != null)
                {
                    // With no Image, the alpha slider keeps whatever value it held for the
                    // previous button.
                    alphaSlider.value = img.color.a;
                }
            }
            _syncingCustomizationSliders = false;
        }

        private void DeselectButton()
        {
            selectedButton = null;
            HideCustomizationFields();
        }

        private void ShowCustomizationFields()
        {
            if (colorCustomizationField != null)
                colorCustomizationField.SetActive(true);

            if (sizeCustomizationField != null)
                sizeCustomizationField.SetActive(true);
        }

        private void HideCustomizationFields()
        {
            if (colorCustomizationField != null)
                colorCustomizationField.SetActive(false);

            if (sizeCustomizationField != null)
                sizeCustomizationField.SetActive(false);
        }

        /// <summary>
        /// Re-applies both slider values (already previewed live by the slider handler) and
        /// deselects. customizationChanged is cleared but isDirty stays set, so the change is
        /// written to PlayerPrefs only by SavePositions.
        /// </summary>
        private void ApplyCustomization()
        {

            if (selectedButton == null)
                return;

            if (sizeSlider != null)
            {
                float val = sizeSlider.value;
                // Buttons are always made square from the one slider value, kept within 64–256.
                selectedButton.sizeDelta = new Vector2(
                    Mathf.Clamp(val, MinButtonSize, MaxButtonSize),
                    Mathf.Clamp(val, MinButtonSize, MaxButtonSize));
            }

            if (alphaSlider != null)
            {
                if (!buttonImageCache.ContainsKey(selectedButton))
                {
                    buttonImageCache[selectedButton] = ResolveButtonImage(selectedButton);
                }

                Image img = buttonImageCache[selectedButton];
                if (img != null)
                {
                    Color col = img.color;
                    col.a = alphaSlider.value;
                    img.color = col;
                }
            }

            customizationChanged = false;
            DeselectButton();
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Either slider writes both size and alpha from the current values of both sliders.
        /// Changes preview live on the selected button and mark the layout dirty.
        /// </summary>
        private void OnCustomizationSliderChanged(float value)
        {
            if (selectedButton == null)
                return;
            if (_syncingCustomizationSliders)
                return;

            MarkCustomizationDirty();

            if (sizeSlider != null)
            {
                float val = sizeSlider.value;
                selectedButton.sizeDelta = new Vector2(
                    Mathf.Clamp(val, MinButtonSize, MaxButtonSize),
                    Mathf.Clamp(val, MinButtonSize, MaxButtonSize));
            }

            if (alphaSlider != null)
            {
                if (!buttonImageCache.ContainsKey(selectedButton))
                {
                    buttonImageCache[selectedButton] = ResolveButtonImage(selectedButton);
                }

                Image img = buttonImageCache[selectedButton];
                if (img != null)
                {
                    Color col = img.color;
                    col.a = alphaSlider.value;
                    img.color = col;
                }
            }

            UpdateActionButtonsState();
        }

        /// <summary>
        /// Saved indices outside the array fall back to 1; for example, a saved 9 becomes 60 FPS.
        /// </summary>
        private void SetupInitialFps()
        {
            // Загружаем сохраненное значение FPS из PlayerPrefs
            currentFpsIndex = PlayerPrefs.GetInt("CurrentFpsIndex", 1); // По умолчанию индекс 1 (60 FPS)

            // Проверяем, что индекс в пределах доступного диапазона
            if (currentFpsIndex < 0 || currentFpsIndex >= availableFps.Length)
            {
                currentFpsIndex = 1;  // Устанавливаем по умолчанию 60 FPS
            }

            // Сбрасываем изменения, то есть по факту настройки выбранного FPS уже есть
            settingsChanged = false;
            UpdateFpsText();
            UpdateActionButtonsState();
        }

        private void InitializeTouchAndFpsSettings()
        {
            // Defaults 1.28 and 0.78 must match ResetSettings and IsSettingsAtDefaultValues, or a
            // fresh install would count as changed from defaults. The smoothing key is seeded with
            // 24 only if it was never saved.
            float sensitivity = PlayerPrefs.GetFloat(TouchSensitivityPrefKey, 1.28f);
            float acceleration = PlayerPrefs.GetFloat(TouchAccelerationPrefKey, 0.78f);
            if (!PlayerPrefs.HasKey(TouchSmoothingPrefKey))
                PlayerPrefs.SetFloat(TouchSmoothingPrefKey, 24f);

            if (touchSensitivitySlider != null)
            {
                touchSensitivitySlider.minValue = 0f;
                touchSensitivitySlider.maxValue = 8f;
                // Saved values are clamped to the slider range; for example, a stored sensitivity
                // of 10 shows as 8.
                touchSensitivitySlider.value = Mathf.Clamp(sensitivity, 0f, 8f);
            }
            if (touchAccelerationSlider != null)
            {
                touchAccelerationSlider.minValue = 0f;
                touchAccelerationSlider.maxValue = 3f;
                touchAccelerationSlider.value = Mathf.Clamp(acceleration, 0f, 3f);
            }
            // Slider assignment triggers the slider handlers, which may return early under guard
            // flags, so the number fields are synced explicitly here.
            SyncTouchNumFieldsFromSliders();

            if (showFpsToggle != null)
                showFpsToggle.isOn = PlayerPrefs.GetInt(ShowFpsPrefKey, 0) == 1;
            if (autoSwitchToPickedWeaponToggle != null)
                autoSwitchToPickedWeaponToggle.isOn = PlayerPrefs.GetInt(
                    "AutoSwitchToPickedUpWeapon", 0) == 1;

            // The loaded sensitivity reaches the look controls immediately, without waiting for
            // Apply.
            ApplyLookSensitivityLive();
        }

        private void InitializeMusicVolumeSettings()
        {
            // Master volume is set up first; music follows under its own sync flag.
            InitializeMasterVolumeSettings();

            float savedVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("MusicVolume", 1f));

            // With the sync flag set, assigning the slider notifies OnMusicVolumeSliderChanged but
            // it returns at once.
            _syncingMusicVolumeFields = true;
            if (musicVolumeSlider != null)
            {
                musicVolumeSlider.minValue = 0f;
                musicVolumeSlider.maxValue = 1f;
                musicVolumeSlider.value = savedVolume;
            }
            SyncMusicVolumeFields(savedVolume);
            _syncingMusicVolumeFields = false;

            // Start has already added these listeners. Remove-then-add keeps only one.
            if (musicVolumeSlider != null)
            {
                musicVolumeSlider.onValueChanged.RemoveListener(OnMusicVolumeSliderChanged);
                musicVolumeSlider.onValueChanged.AddListener(OnMusicVolumeSliderChanged);
            }
            if (musicVolumeInputField != null)
            {
                musicVolumeInputField.onEndEdit.RemoveListener(OnMusicVolumeInputFieldChanged);
                musicVolumeInputField.onEndEdit.AddListener(OnMusicVolumeInputFieldChanged);
            }
        }

        private void InitializeMasterVolumeSettings()
        {
            float savedVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("MasterVolume", 1f));
            if (masterVolumeSlider != null)
            {
                masterVolumeSlider.minValue = 0f;
                masterVolumeSlider.maxValue = 1f;
                // Set without notifying, so loading the saved master volume raises no change.
                masterVolumeSlider.SetValueWithoutNotify(savedVolume);
                masterVolumeSlider.onValueChanged.RemoveListener(OnMasterVolumeSliderChanged);
                masterVolumeSlider.onValueChanged.AddListener(OnMasterVolumeSliderChanged);
            }

            // If no input field is assigned, the field that contains the master volume text is
            // used.
            if (masterVolumeInputField == null && masterVolumeText != null)
                masterVolumeInputField = masterVolumeText.GetComponentInParent<InputField>();
            if (masterVolumeInputField != null)
            {
                // The field accepts free text on one line. Input such as "0,5" reaches the
                // handler, which does the validation and clamping.
                masterVolumeInputField.lineType = InputField.LineType.SingleLine;
                masterVolumeInputField.contentType = InputField.ContentType.Standard;
                masterVolumeInputField.characterValidation = InputField.CharacterValidation.None;
                masterVolumeInputField.characterLimit = 0;
            }
            if (masterVolumeInputField != null)
            {
                masterVolumeInputField.onEndEdit.RemoveListener(OnMasterVolumeInputFieldChanged);
                masterVolumeInputField.onEndEdit.AddListener(OnMasterVolumeInputFieldChanged);
            }

            SyncMasterVolumeFields(savedVolume);
        }

        private void OnMasterVolumeSliderChanged(float value)
        {
            if (_syncingMasterVolumeFields) return;
            SyncMasterVolumeFields(value);
            OnTouchSettingsChanged();
        }

        private void OnMasterVolumeInputFieldChanged(string value)
        {
            if (_syncingMasterVolumeFields || masterVolumeSlider == null || masterVolumeInputField == null) return;
            // Trims and turns a comma into a dot before invariant parsing. Example: " 0,5 "
            // becomes "0.5" and gives 0.5, while "1.7" parses and is clamped to 1.
            string normalized = value.Trim().Replace(',', '.');
            if (!float.TryParse(normalized,
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out float parsed) || float.IsNaN(parsed) || float.IsInfinity(parsed))
            {
                Debug.LogWarning("[Audio] Некорректная общая громкость: '" + value + "'. Допустимо число от 0 до 1.");
                // Unparseable, NaN or infinite input is discarded and the field goes back to the
                // slider's value.
                SyncMasterVolumeFields(masterVolumeSlider.value);
                return;
            }

            // Guards the slider's own handler, which would otherwise sync and mark the change a
            // second time.
            _syncingMasterVolumeFields = true;
            masterVolumeSlider.value = Mathf.Clamp01(parsed);
            SyncMasterVolumeFields(masterVolumeSlider.value);
            _syncingMasterVolumeFields = false;
            OnTouchSettingsChanged();
        }

        private void SyncMasterVolumeFields(float value)
        {
            value = Mathf.Clamp01(value);
            // Two decimals with the invariant culture, so 0.5 shows as "0.50" whatever the device
            // locale.
            string text = value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

            if (masterVolumeInputField != null)
                masterVolumeInputField.SetTextWithoutNotify(text);
            if (masterVolumeText != null)
            {
                // The label is written directly only when it is not the input field's own text
                // component, which SetTextWithoutNotify has already updated.
                if (masterVolumeInputField == null || masterVolumeInputField.textComponent != masterVolumeText)
                    masterVolumeText.text = text;
            }
        }

        private void OnMusicVolumeSliderChanged(float value)
        {
            if (_syncingMusicVolumeFields) return;
            float sliderValue = Mathf.Clamp01(value);
            SyncMusicVolumeFields(sliderValue);
            OnTouchSettingsChanged();
        }

        private void OnMusicVolumeInputFieldChanged(string value)
        {
            if (_syncingMusicVolumeFields || musicVolumeSlider == null || musicVolumeInputField == null) return;
            // Same normalization and clamping as the master volume field.
            string normalized = value.Trim().Replace(',', '.');
            if (!float.TryParse(normalized,
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out float parsed))
            {
                Debug.LogWarning("[Audio] Некорректная громкость музыки: '" + value + "'. Допустимо число от 0 до 1.");
                SyncMusicVolumeFields(musicVolumeSlider.value);
                return;
            }

            _syncingMusicVolumeFields = true;
            musicVolumeSlider.value = Mathf.Clamp01(parsed);
            SyncMusicVolumeFields(musicVolumeSlider.value);
            _syncingMusicVolumeFields = false;
            OnTouchSettingsChanged();
        }

        private void SyncMusicVolumeFields(float value)
        {
            value = Mathf.Clamp01(value);
            if (musicVolumeInputField != null)
                musicVolumeInputField.SetTextWithoutNotify(value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            if (musicVolumeText != null)
                musicVolumeText.text = value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shared recompute used by most settings controls, not only touch ones. It is skipped
        /// during initialization and revert, and otherwise derives pending state from the baseline
        /// comparison.
        /// </summary>
        private void OnTouchSettingsChanged()
        {
            if (_revertingSettingsUi || _initializingSettingsUi) return;
            settingsChanged = HasPendingSettingsChanges();
            hasUnappliedChanges = settingsChanged;
            UpdateActionButtonsState();
        }

        private void OnTouchSensitivitySliderChanged(float value)
        {
            if (_syncingTouchFields) return;
            SyncTouchNumFieldsFromSliders();
            // Sensitivity is previewed live in the look controls; acceleration only updates its
            // number field and pending state.
            ApplyLookSensitivityLive();
            OnTouchSettingsChanged();
        }

        private void OnTouchAccelerationSliderChanged(float value)
        {
            if (_syncingTouchFields) return;
            SyncTouchNumFieldsFromSliders();
            OnTouchSettingsChanged();
        }

        private void OnTouchSensitivityNumFieldChanged(string val)
        {
            ApplyNumFieldToSlider(val, touchSensitivitySlider, 0f, 8f, touchSensitivityNumField);
        }

        private void OnTouchAccelerationNumFieldChanged(string val)
        {
            ApplyNumFieldToSlider(val, touchAccelerationSlider, 0f, 3f, touchAccelerationNumField);
        }

        /// <summary>
        /// Parses the typed value, clamps it and writes back both slider and field. Example: "9"
        /// for sensitivity becomes 8 and the field shows "8.00". Text that does not parse restores
        /// both fields from the sliders.
        /// </summary>
        private void ApplyNumFieldToSlider(string val, Slider slider, float min, float max, InputField field)
        {
            if (slider == null || field == null) return;
            if (_syncingTouchFields) return;
            if (!float.TryParse(val.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out float parsed))
            {
                SyncTouchNumFieldsFromSliders();
                return;
            }

            parsed = Mathf.Clamp(parsed, min, max);
            // The guard stops the slider's handler from re-syncing the fields, which is why live
            // sensitivity and the pending check are called explicitly below.
            _syncingTouchFields = true;
            slider.value = parsed;
            field.text = parsed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            _syncingTouchFields = false;
            if (slider == touchSensitivitySlider)
                ApplyLookSensitivityLive();
            OnTouchSettingsChanged();
        }

        private void ApplyLookSensitivityLive()
        {
            // Without a slider, the saved sensitivity is read from PlayerPrefs with a default of
            // 1.
            MouseLook.ApplySensitivityMultiplier(
                touchSensitivitySlider != null ? touchSensitivitySlider.value : PlayerPrefs.GetFloat(TouchSensitivityPrefKey, 1f));
            UI.ControlsSceneUIBridge.Instance?.RefreshTouchLookSettings();
        }

        private void SyncTouchNumFieldsFromSliders()
        {
            // Setting InputField.text notifies listeners, and this flag makes
            // ApplyNumFieldToSlider ignore those writes.
            _syncingTouchFields = true;
            if (touchSensitivityNumField != null && touchSensitivitySlider != null)
                touchSensitivityNumField.text = touchSensitivitySlider.value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            if (touchAccelerationNumField != null && touchAccelerationSlider != null)
                touchAccelerationNumField.text = touchAccelerationSlider.value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            _syncingTouchFields = false;
        }

        private void OnShowFpsToggled()
        {
            if (_revertingSettingsUi || _initializingSettingsUi) return;
            OnTouchSettingsChanged();
        }

        void DecreaseFps()
        {
            if (_revertingSettingsUi) return;
            // Stops at the ends of the list without wrapping: pressing at index 0 or at the last
            // index does nothing.
            if (currentFpsIndex > 0)
            {
                currentFpsIndex--;
                UpdateFpsText();
                OnTouchSettingsChanged();
            }
        }

        void IncreaseFps()
        {
            if (_revertingSettingsUi) return;
            if (currentFpsIndex < availableFps.Length - 1)
            {
                currentFpsIndex++;
                UpdateFpsText();
                OnTouchSettingsChanged();
            }
        }

        void UpdateFpsText()
        {
            if (fpsText != null)
            {
                // Shows the display name for the current index; the last entry is labelled 240+.
                fpsText.text = fpsDisplayNames[currentFpsIndex];
            }
        }

        /// <summary>
        /// Must stay the same length as availableFps, since both are indexed by currentFpsIndex.
        /// </summary>
        private string[] fpsDisplayNames = { "30", "60", "90", "120", "144", "165", "240+" };

        private void InitializeTextureQuality()
        {
            if (textureQualityButtons == null || textureQualityButtons.Length == 0)
            {
                return;
            }

            // Every button first gets the unselected sprite and grey label, with text taken from
            // qualityNames at the same position. A button without an Image gets one added.
            for (int i = 0; i < textureQualityButtons.Length; i++)
            {
                if (textureQualityButtons[i] != null)
                {
                    Image img = textureQualityButtons[i].GetComponent<Image>();
                    if (img == null)
                    {
                        img = textureQualityButtons[i].gameObject.AddComponent<Image>();
                    }
                    img.sprite = normalQualitySprite;

                    Text text = textureQualityButtons[i].GetComponentInChildren<Text>();
                    if (text != null)
                    {
                        GameLocalization.SetLocalizedText(text, qualityNames[i]);
                        text.color = inactiveColor;
                    }
                }
            }

            // A saved index outside the button count falls back to 2.
            currentQualityIndex = PlayerPrefs.GetInt("TextureQualityIndex", 2);
            if (currentQualityIndex < 0 || currentQualityIndex >= textureQualityButtons.Length)
            {
                currentQualityIndex = 2;
            }

            if (currentQualityIndex >= 0 && currentQualityIndex < textureQualityButtons.Length)
            {
                Image selectedImg = textureQualityButtons[currentQualityIndex].GetComponent<Image>();
                if (selectedImg != null)
                {
                    selectedImg.sprite = selectedQualitySprite;
                }
                Text selectedText = textureQualityButtons[currentQualityIndex].GetComponentInChildren<Text>();
                if (selectedText != null)
                {
                    selectedText.color = activeColor;
                }
            }

            for (int i = 0; i < textureQualityButtons.Length; i++)
            {
                // The lambda captures index, a copy made on each pass. Capturing the loop variable
                // i itself would give every button the final value of i.
                int index = i;
                // RemoveAllListeners also drops click listeners assigned in the inspector, and
                // prevents duplicates if this runs again.
                textureQualityButtons[i].onClick.RemoveAllListeners();
                textureQualityButtons[i].onClick.AddListener(() => SetTextureQuality(index));
            }

            // The saved quality is applied to QualitySettings at startup, independent of Apply.
            ApplyTextureQuality(currentQualityIndex);
        }

        private void ApplyTextureQualityVisual(int index)
        {
            if (textureQualityButtons == null || textureQualityButtons.Length == 0) return;
            // Any index outside the buttons falls back to 2.
            if (index < 0 || index >= textureQualityButtons.Length) index = 2;

            for (int i = 0; i < textureQualityButtons.Length; i++)
            {
                if (textureQualityButtons[i] == null) continue;
                Image img = textureQualityButtons[i].GetComponent<Image>();
                if (img != null) img.sprite = normalQualitySprite;
                Text text = textureQualityButtons[i].GetComponentInChildren<Text>();
                if (text != null) text.color = inactiveColor;
            }

            // Sets currentQualityIndex and the visuals but not QualitySettings; callers apply
            // those separately.
            currentQualityIndex = index;
            if (textureQualityButtons[index] != null)
            {
                Image img = textureQualityButtons[index].GetComponent<Image>();
                if (img != null) img.sprite = selectedQualitySprite;
                Text text = textureQualityButtons[index].GetComponentInChildren<Text>();
                if (text != null) text.color = activeColor;
            }
        }

        private void SetTextureQuality(int index)
        {
            // Ignored during revert. Picking the current index does nothing.
            if (_revertingSettingsUi) return;
            if (index < 0 || index >= textureQualityButtons.Length)
            {
                return;
            }

            if (currentQualityIndex == index)
            {
                return;
            }

            // Деактивируем предыдущую выбранную кнопку
            if (currentQualityIndex >= 0 && currentQualityIndex < textureQualityButtons.Length)
            {
                Image currentImg = textureQualityButtons[currentQualityIndex].GetComponent<Image>();
                if (currentImg != null)
                {
                    currentImg.sprite = normalQualitySprite;
                }
                Text currentText = textureQualityButtons[currentQualityIndex].GetComponentInChildren<Text>();
                if (currentText != null)
                {
                    currentText.color = inactiveColor;
                }
            }

            Image img = textureQualityButtons[index].GetComponent<Image>();
            if (img != null)
            {
                img.sprite = selectedQualitySprite;
            }

            Text text = textureQualityButtons[index].GetComponentInChildren<Text>();
            if (text != null)
            {
                text.color = activeColor;
            }

            // QualitySettings change at once for a live preview. PlayerPrefs are written only by
            // ApplySettings, and RevertUnappliedSettings restores the saved level.
            currentQualityIndex = index;

            // Применяем настройки качества непосредственно
            ApplyTextureQuality(index);

            // Проверяем отличие, но не сохраняем
            OnTouchSettingsChanged();
        }

        // Применяет уровни качества
        private void ApplyTextureQuality(int index)
        {
            // Index is clamped to 0–4 whatever the button count. Mapping: 0 → mip limit 3 and LOD
            // 2; 1 → 2 and LOD 2; 2 → 1 and LOD 1 with anisotropic filtering on; 3 → 0 and LOD 0;
            // 4 → 0 and LOD 0 with 4x antialiasing and forced anisotropic filtering.
            index = Mathf.Clamp(index, 0, 4);

            // Texture limit - меньше значение = лучше качество
            // 0 = полное качество, 1 = половина, 2 = четверть, 3 = в 8 раз меньше
            int textureLimit = index switch
            {
                0 => 3,
                1 => 2,
                2 => 1,
                _ => 0
            };

            QualitySettings.globalTextureMipmapLimit = textureLimit;

            QualitySettings.maximumLODLevel = index <= 1 ? 2 : (index == 2 ? 1 : 0);
            QualitySettings.antiAliasing = index >= 4 ? 4 : 0;
            QualitySettings.anisotropicFiltering = index >= 4
                ? AnisotropicFiltering.ForceEnable
                : (index >= 2 ? AnisotropicFiltering.Enable : AnisotropicFiltering.Disable);

            // Loaded weapon materials are refreshed so they pick up the new texture settings.
            SkinPbrUtility.RefreshLoadedWeaponMaterials();
        }

        private void SetEditorMode(bool enabled)
        {
            UI.ControlsSceneUIBridge.Instance?.SetEditorMode(enabled);
        }

        public void ApplySettings()
        {
            // Save and apply FPS setting
            PlayerPrefs.SetInt("CurrentFpsIndex", currentFpsIndex);
            // Example: index 3 applies a 120 FPS cap. The cap goes through PlayerStatusManager
            // when one exists, otherwise vsync is turned off so targetFrameRate takes effect.
            int fpsToApply = availableFps[currentFpsIndex];
            if (Multiplayer.PlayerStatusManager.Instance != null)
            {
                Multiplayer.PlayerStatusManager.Instance.ApplyFpsSettings(fpsToApply);
            }
            else
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = fpsToApply;
            }

            // Save and apply Texture Quality setting
            PlayerPrefs.SetInt("TextureQualityIndex", currentQualityIndex);
            ApplyTextureQuality(currentQualityIndex);

            // Touch controls
            float sensitivity = touchSensitivitySlider != null ? touchSensitivitySlider.value : 1f;
            float acceleration = touchAccelerationSlider != null ? touchAccelerationSlider.value : 1f;
            // Values are clamped to the slider ranges again before saving, and smoothing is always
            // stored as 24.
            PlayerPrefs.SetFloat(TouchSensitivityPrefKey, Mathf.Clamp(sensitivity, 0f, 8f));
            PlayerPrefs.SetFloat(TouchAccelerationPrefKey, Mathf.Clamp(acceleration, 0f, 3f));
            PlayerPrefs.SetFloat(TouchSmoothingPrefKey, 24f);
            ApplyLookSensitivityLive();
            MouseLook.ApplySensitivityFromPrefs();
            UI.ControlsSceneUIBridge.Instance?.RefreshTouchLookSettings();

            bool showFps = showFpsToggle != null && showFpsToggle.isOn;
            PlayerPrefs.SetInt(ShowFpsPrefKey, showFps ? 1 : 0);

            bool autoSwitchToPickedWeapon = autoSwitchToPickedWeaponToggle != null && autoSwitchToPickedWeaponToggle.isOn;
            PlayerPrefs.SetInt(
                "AutoSwitchToPickedUpWeapon",
                autoSwitchToPickedWeapon ? 1 : 0);

            // The test-server pref is written only when its row exists.
            if (useTestServerToggle != null)
                PlayerPrefs.SetInt("UseTestServerConnection", useTestServerToggle.isOn ? 1 : 0);

            // Each toggle falls back to its stored value when the toggle is missing, so the pref
            // is rewritten unchanged.
            bool weaponPostProcessing = weaponPostProcessingToggle != null
                ? weaponPostProcessingToggle.isOn
                : PlayerPrefs.GetInt("WeaponPostProcessingEnabled", 1) == 1;
            PlayerPrefs.SetInt(
                "WeaponPostProcessingEnabled",
                weaponPostProcessing ? 1 : 0);
            WeaponOnlyBloom.SetPostProcessingEnabled(weaponPostProcessing);

            bool playerCameraColorGrade = playerCameraColorGradeToggle != null
                ? playerCameraColorGradeToggle.isOn
                : PlayerPrefs.GetInt("PlayerCameraColorGradeEnabledV2", 0) == 1;
            PlayerPrefs.SetInt(
                "PlayerCameraColorGradeEnabledV2",
                playerCameraColorGrade ? 1 : 0);
            PlayerCameraColorGrade.SetEnabled(playerCameraColorGrade);

            bool footstepLandingReverb = footstepLandingReverbToggle != null
                ? footstepLandingReverbToggle.isOn
                : PlayerPrefs.GetInt("FootstepLandingReverb", 0) == 1;
            PlayerPrefs.SetInt(
                "FootstepLandingReverb",
                footstepLandingReverb ? 1 : 0);
            PlayerMovementController.SetFootstepAcousticsEnabled(footstepLandingReverb);

            if (InGameUI.instance != null)
            {
                InGameUI.instance.ApplyFpsDisplayPreference();
            }

            float musicVol = Mathf.Clamp01(musicVolumeSlider != null ? musicVolumeSlider.value : PlayerPrefs.GetFloat("MusicVolume", 1f));
            float masterVol = Mathf.Clamp01(masterVolumeSlider != null ? masterVolumeSlider.value : PlayerPrefs.GetFloat("MasterVolume", 1f));
            PlayerPrefs.SetFloat("MasterVolume", masterVol);
            PlayerPrefs.SetFloat("MusicVolume", musicVol);
            // Audio goes through the menu when it exists, otherwise straight to
            // PlayerStatusManager.
            if (Menu.Instance != null)
                Menu.Instance.ApplyAudioSettingsFromSettings(masterVol, musicVol);
            else
            {
                Multiplayer.PlayerStatusManager.ApplyMasterVolume(masterVol);
                Multiplayer.PlayerStatusManager.ApplyMusicVolume(musicVol);
            }

            if (Menu.Instance != null)
                Menu.Instance.SaveAudioSettings();

            // Crosshair changes are committed alongside the rest so both share one Apply.
            CrosshairSettingsPanel.CommitPendingSettings();

            // Flushes PlayerPrefs to storage, then recaptures the baseline so Apply disables.
            PlayerPrefs.Save();
            CaptureSettingsBaseline();
        }

        /// <summary>
        /// Puts the UI back to defaults but does not save them: the player still needs Apply, or
        /// revert restores the saved values. Volume and footstep prefs are written directly only
        /// when their controls are missing.
        /// </summary>
        public void ResetSettings()
        {
            CrosshairSettingsPanel.ResetCrosshairSettings();

            // Сброс FPS к значению по умолчанию
            currentFpsIndex = 1; // 60 FPS по умолчанию
            UpdateFpsText();

            // Сброс качества текстур к Medium
            SetTextureQuality(2);

            // Slider assignments notify their handlers, so the number fields, live sensitivity and
            // pending state update too.
            if (touchSensitivitySlider != null) touchSensitivitySlider.value = 1.28f;
            if (touchAccelerationSlider != null) touchAccelerationSlider.value = 0.78f;
            PlayerPrefs.SetFloat(TouchSmoothingPrefKey, 24f);
            if (showFpsToggle != null) showFpsToggle.isOn = false;
            if (autoSwitchToPickedWeaponToggle != null) autoSwitchToPickedWeaponToggle.isOn = false;
            if (useTestServerToggle != null)
                useTestServerToggle.isOn = true;
            if (weaponPostProcessingToggle != null) weaponPostProcessingToggle.isOn = true;
            if (playerCameraColorGradeToggle != null) playerCameraColorGradeToggle.isOn = false;
            if (footstepLandingReverbToggle != null) footstepLandingReverbToggle.isOn = false;
            else
            {
                PlayerPrefs.SetInt("FootstepLandingReverb", 0);
                PlayerMovementController.SetFootstepAcousticsEnabled(false);
            }

            if (masterVolumeSlider != null) masterVolumeSlider.value = 1f;
            else PlayerPrefs.SetFloat("MasterVolume", 1f);
            if (musicVolumeSlider != null) musicVolumeSlider.value = 1f;
            else PlayerPrefs.SetFloat("MusicVolume", 1f);
            // The volume labels are synced explicitly in case a slider is missing or its handler
            // is suppressed.
            SyncMasterVolumeFields(1f);
            SyncMusicVolumeFields(1f);

            settingsChanged = true;
            hasUnappliedChanges = true;
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Apply's label is bright when changes are pending. Reset's label is bright when any
        /// checked setting differs from its default.
        /// </summary>
        private void UpdateButtonColors()
        {
            if (settingsApplyButton != null && settingsResetButton != null)
            {
                Text applyText = settingsApplyButton.GetComponentInChildren<Text>();
                if (applyText != null)
                    applyText.color = HasPendingSettingsChanges() ? activeColor : inactiveColor;

                Text resetText = settingsResetButton.GetComponentInChildren<Text>();
                bool canReset = !IsSettingsAtDefaultValues();
                if (resetText != null)
                    resetText.color = canReset ? activeColor : inactiveColor;
            }
        }

        /// <summary>
        /// The default check does not include the test-server or camera colour-grading toggles. The
        /// crosshair contributes through IsCurrentStyleDefault.
        /// </summary>
        private bool IsSettingsAtDefaultValues()
        {
            // FPS по умолчанию - 60 (индекс 1)
            bool fpsIsDefault = currentFpsIndex == 1;
            // Качество по умолчанию - Medium (индекс 2)
            bool qualityIsDefault = currentQualityIndex == 2;
            float curSens = touchSensitivitySlider != null ? touchSensitivitySlider.value : 1f;
            float curAccel = touchAccelerationSlider != null ? touchAccelerationSlider.value : 1f;
            float curMasterVol = masterVolumeSlider != null ? masterVolumeSlider.value : PlayerPrefs.GetFloat("MasterVolume", 1f);
            float curMusicVol = musicVolumeSlider != null ? musicVolumeSlider.value : PlayerPrefs.GetFloat("MusicVolume", 1f);
            bool sensIsDefault = Mathf.Approximately(curSens, 1.28f);
            bool accelIsDefault = Mathf.Approximately(curAccel, 0.78f);
            bool masterVolIsDefault = Mathf.Approximately(curMasterVol, 1f);
            bool musicVolIsDefault = Mathf.Approximately(curMusicVol, 1f);
            bool showFps = showFpsToggle != null && showFpsToggle.isOn;
            bool autoSwitch = autoSwitchToPickedWeaponToggle != null && autoSwitchToPickedWeaponToggle.isOn;
            // A missing post-processing toggle counts as default, because its default is on.
            bool weaponPostProcessingIsDefault = weaponPostProcessingToggle == null || weaponPostProcessingToggle.isOn;
            bool footstepLandingReverb = footstepLandingReverbToggle != null
                ? footstepLandingReverbToggle.isOn
                : PlayerPrefs.GetInt("FootstepLandingReverb", 0) == 1;

            bool settingsDefault =
                fpsIsDefault
                && qualityIsDefault
                && sensIsDefault
                && accelIsDefault
                && masterVolIsDefault
                && musicVolIsDefault
                && !showFps
                && !autoSwitch
                && weaponPostProcessingIsDefault
                && !footstepLandingReverb
                && CrosshairSettingsPanel.IsCurrentStyleDefault;

            return settingsDefault;
        }

        /// <summary>
        /// Central refresh called after most state changes: label colours, the customization Apply
        /// button and the settings Apply button.
        /// </summary>
        private void UpdateActionButtonsState()
        {
            UpdateButtonColors();

            if (applyCustomizationButton != null)
            {
                // Stays interactable while the layout has unsaved edits, not only while a slider
                // edit is pending.
                applyCustomizationButton.interactable = customizationChanged || isDirty;
            }
            if (settingsApplyButton != null)
            {
                settingsApplyButton.interactable = HasPendingSettingsChanges();
            }
        }

        /// <summary>
        /// Writes five keys per button: the name plus _x, _y, _w and _h, and _a when the button has
        /// an Image. A button named Fire writes Fire_x through Fire_a. Zone state is saved too,
        /// then everything is flushed.
        /// </summary>
        public void SavePositions()
        {
            if (movableButtons == null)
                return;

            foreach (var btn in movableButtons)
            {
                if (btn == null) continue;
                string keyBase = btn.name;
                PlayerPrefs.SetFloat(keyBase + "_x", btn.anchoredPosition.x);
                PlayerPrefs.SetFloat(keyBase + "_y", btn.anchoredPosition.y);
                PlayerPrefs.SetFloat(keyBase + "_w", btn.sizeDelta.x);
                PlayerPrefs.SetFloat(keyBase + "_h", btn.sizeDelta.y);

                Image img = ResolveButtonImage(btn);
                if (img != null)
                {
                    PlayerPrefs.SetFloat(keyBase + "_a", img.color.a);
                }
            }

            SaveZoneState();

            PlayerPrefs.Save();

            isDirty = false;
            customizationChanged = false;
            SetSaveResetImageActive(false);
            // The saved layout is pushed to InputMobile so the gameplay controls match.
            TryApplyToInputMobile();
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Only keys that exist are applied. Position needs both _x and _y, and size needs both _w
        /// and _h. Size is applied as saved and alpha is clamped to 0–1.
        /// </summary>
        public void LoadPositions()
        {
            if (movableButtons == null)
                return;

            foreach (var btn in movableButtons)
            {
                if (btn == null) continue;
                string keyBase = btn.name;
                if (PlayerPrefs.HasKey(keyBase + "_x") && PlayerPrefs.HasKey(keyBase + "_y"))
                {
                    float x = PlayerPrefs.GetFloat(keyBase + "_x");
                    float y = PlayerPrefs.GetFloat(keyBase + "_y");
                    btn.anchoredPosition = new Vector2(x, y);
                }

                if (PlayerPrefs.HasKey(keyBase + "_w") && PlayerPrefs.HasKey(keyBase + "_h"))
                {
                    float w = PlayerPrefs.GetFloat(keyBase + "_w");
                    float h = PlayerPrefs.GetFloat(keyBase + "_h");
                    btn.sizeDelta = new Vector2(w, h);
                }

                if (PlayerPrefs.HasKey(keyBase + "_a"))
                {
                    Image img = ResolveButtonImage(btn);
                    if (img != null)
                    {
                        Color col = img.color;
                        col.a = Mathf.Clamp01(PlayerPrefs.GetFloat(keyBase + "_a"));
                        img.color = col;
                    }
                }
            }

            // Zone state is loaded with the buttons, so every caller of this method restores both.
            LoadZoneState();
        }

        // Ресет к дефолтным позициям
        public void ResetPositions()
        {
            if (movableButtons == null)
                return;

            // When the Controls bridge exists, its scene default layout is applied and the
            // defaults are re-cached from it before the per-button reset.
            var cs = UI.ControlsSceneUIBridge.Instance;
            if (cs != null)
            {
                cs.ApplySceneDefaultLayout();
                foreach (var btn in movableButtons)
                {
                    if (btn != null) CacheDefaultsForButton(btn);
                }
            }

            foreach (var btn in movableButtons)
            {
                if (btn == null) continue;
                // Buttons with no cached default keep their current layout and saved keys.
                if (defaultPositions.ContainsKey(btn.name))
                {
                    btn.anchoredPosition = defaultPositions[btn.name];
                    // Saved keys are removed now. A later revert then finds nothing to load and
                    // the defaults stay until the player saves something else.
                    PlayerPrefs.DeleteKey(btn.name + "_x");
                    PlayerPrefs.DeleteKey(btn.name + "_y");
                    PlayerPrefs.DeleteKey(btn.name + "_w");
                    PlayerPrefs.DeleteKey(btn.name + "_h");
                    PlayerPrefs.DeleteKey(btn.name + "_a");

                    if (defaultSizes.TryGetValue(btn.name, out Vector2 defSize))
                        btn.sizeDelta = defSize;

                    if (defaultAlphas.TryGetValue(btn.name, out float defAlpha))
                    {
                        Image img = ResolveButtonImage(btn);
                        if (img != null)
                        {
                            Color col = img.color;
                            col.a = Mathf.Clamp01(defAlpha);
                            img.color = col;
                        }
                    }
                }
            }

            // Zone defaults are applied, then their keys are deleted; ResetZoneStateToDefaults
            // applies the defaults again.
            ApplyZoneSceneDefaults();
            ResetZoneStateToDefaults();

            // The layout stays marked unsaved so the Save button shows and closing asks first.
            isDirty = true;
            customizationChanged = true;
            SetSaveResetImageActive(true);
            TryApplyToInputMobile();
            UpdateActionButtonsState();
        }

        private void TryApplyToInputMobile()
        {
            // Looks up InputMobile only while none is cached, so one found instance is reused.
            if (cachedInputMobile == null)
                cachedInputMobile = FindFirstObjectByType<InputMobile>();
            if (cachedInputMobile != null)
                cachedInputMobile.ApplySavedButtonPositions();
        }

        private void SetSaveResetImageActive(bool active)
        {
            // Save and reset images are visible only while the layout has unsaved edits.
            if (controlsSaveButton != null && controlsSaveButton.image != null)
                controlsSaveButton.image.enabled = active;
            if (controlsResetButton != null && controlsResetButton.image != null)
                controlsResetButton.image.enabled = active;
        }

        public void OpenEditorPanel()
        {
            // Order matters: load the Controls scene, bind its buttons, reset visibility gates,
            // then enter editor mode. Pending bind is set so Update can bind later if this call
            // found no buttons.
            UI.ControlsSceneUIBridge.EnsureControlsSceneLoaded("Controls");
            TryBindMovableButtonsFromControlsScene();
            UI.ControlsSceneUIBridge.Instance?.ResetControlsVisibilityGates();
            SetEditorMode(true);
            _pendingControlsSceneBind = true;
            if (editorPanel != null)
                editorPanel.SetActive(true);
            // The pause sidebar is hidden while customizing; OnDisable and FinishCloseEditorPanel
            // show it again.
            UI.InGameUI.GetActiveInstance()?.SetPauseSidebarHiddenForCustomization(this, true);
        }

        public void CloseEditorPanel()
        {
            // With unsaved layout edits, the player chooses between discarding them, which reverts
            // to the saved layout and closes, and continuing to edit, which does nothing. Without
            // a NoticeManager the panel stays open.
            if (isDirty || customizationChanged)
            {
                var noticeManager = NoticeManager.Resolve();
                if (noticeManager == null)
                {
                    Debug.LogError("[MobileUIButtonEditor] Cannot close the layout editor with unsaved changes because NoticeManager is unavailable.", this);
                    return;
                }

                noticeManager.ShowUpdatePanel(
                    "Позиции кнопок не сохранены",
                    "Изменения не сохранены. Отменить правки и вернуть последнее сохранённое расположение?",
                    "Отменить правки",
                    "Продолжить редактирование",
                    () =>
                    {
                        RevertControlLayoutFromSaved();
                        ClearControlLayoutDirtyFlags();
                        FinishCloseEditorPanel();
                    },
                    null);
                return;
            }

            FinishCloseEditorPanel();
        }

        /// <summary>
        /// Returns true whenever the panel was open, even when the close is held up by the
        /// unsaved-changes prompt.
        /// </summary>
        public bool TryHandleBackButton()
        {
            if (editorPanel == null || !editorPanel.activeInHierarchy)
                return false;

            CloseEditorPanel();
            return true;
        }

        public void FinishCloseEditorPanel()
        {
            SetEditorMode(false);
            if (editorPanel != null)
                editorPanel.SetActive(false);

            // Controls are hidden first. They are shown again only in a match, and only after a
            // 0.1 s delay.
            UI.ControlsSceneUIBridge.Instance?.HideControlsForMenuSettings();
            if (ShouldRestoreGameplayControlsAfterEditor())
                Invoke(nameof(RestoreControlsVisibility), 0.1f);
            else
                Debug.Log("[fix_room] MobileUIButtonEditor: редактор закрыт, контролы остаются скрыты (не в матче)");
            UI.InGameUI.GetActiveInstance()?.SetPauseSidebarHiddenForCustomization(this, false);
        }

        /// <summary>
        /// Builds the language row on demand. Returns false if it cannot be built. The previous
        /// visibility comes back so the caller can restore it.
        /// </summary>
        public bool TrySetLanguageSettingVisible(bool visible, out bool previousVisibility)
        {
            if (languageSettingsRow == null)
                EnsureLanguageSetting();
            if (languageSettingsRow == null)
            {
                previousVisibility = false;
                return false;
            }
            previousVisibility = languageSettingsRow.activeSelf;
            languageSettingsRow.SetActive(visible);
            return true;
        }

        /// <summary>Нужно ли вернуть игровые контролы после закрытия редактора (только в матче).</summary>
        private bool ShouldRestoreGameplayControlsAfterEditor()
        {
            var gm = GameManager.instance;
            // True only in a match with no map loading screen showing.
            return gm != null && gm.Ingame && !gm.IsMapLoadingScreenActive();
        }

        private void RestoreControlsVisibility()
        {
            // Checks run again after the delay, because the panel may have reopened or the match
            // ended in the meantime.
            if (editorPanel != null && editorPanel.activeSelf)
                return;
            if (!ShouldRestoreGameplayControlsAfterEditor())
                return;
            UI.ControlsSceneUIBridge.Instance?.ShowControlsAfterMenuHide();
        }

        public void ShowSettingsWarning()
        {
            var noticeManager = NoticeManager.Resolve();
            if (noticeManager == null)
            {
                Debug.LogError("[Settings] Cannot show the unsaved-changes prompt because NoticeManager is unavailable.", this);
                return;
            }

            // Apply commits settings and, if the layout is unsaved, saves it too. Discard reverts
            // everything. Both paths hide the prompt and let the menu continue its navigation.
            noticeManager?.ShowUpdatePanel(
                "Настройки не применены",
                "Есть несохранённые изменения в настройках, прицеле или раскладке кнопок.\n\nПрименить перед выходом?",
                "Применить",
                "Не сохранять",
                () =>
                {
                    ApplySettings();
                    if (isDirty || customizationChanged)
                        SavePositions();
                    HideSettingsWarning();
                    Menu.Instance?.ContinueNavigation();
                },
                () =>
                {
                    RevertUnappliedSettings();
                    HideSettingsWarning();
                    Menu.Instance?.ContinueNavigation();
                });
        }

        public void RevertUnappliedSettings()
        {
            // Reloads each setting from PlayerPrefs and re-applies the live ones, such as quality,
            // bloom, colour grading, footsteps and audio, so the runtime matches what was saved.
            // The flag makes change handlers ignore these writes, and it is released only after
            // the baseline is recaptured.
            _revertingSettingsUi = true;
            CrosshairSettingsPanel.RevertPendingSettings();

            currentFpsIndex = PlayerPrefs.GetInt("CurrentFpsIndex", 1);
            if (currentFpsIndex < 0 || currentFpsIndex >= availableFps.Length)
                currentFpsIndex = 1;
            UpdateFpsText();

            int savedQuality = PlayerPrefs.GetInt("TextureQualityIndex", 2);
            // Invalid saved quality falls back to 2; visuals and QualitySettings are restored in
            // two separate steps.
            if (savedQuality < 0 || savedQuality >= textureQualityButtons.Length)
                savedQuality = 2;
            ApplyTextureQualityVisual(savedQuality);
            ApplyTextureQuality(savedQuality);

            // Slider handlers return early under this flag. InitializeTouchAndFpsSettings syncs
            // the fields and live sensitivity itself.
            _syncingTouchFields = true;
            InitializeTouchAndFpsSettings();
            _syncingTouchFields = false;

            if (useTestServerToggle != null)
            {
                _initializingTestServerToggle = true;
                // Assigned with notification, but the guard flag makes OnTestServerToggleChanged
                // return.
                useTestServerToggle.isOn = PlayerPrefs.GetInt("UseTestServerConnection", 1) == 1;
                _initializingTestServerToggle = false;
            }

            bool weaponPostProcessing = PlayerPrefs.GetInt(
                "WeaponPostProcessingEnabled", 1) == 1;
            // These toggles are set without notification, and the live effect is applied
            // explicitly afterwards.
            if (weaponPostProcessingToggle != null)
                weaponPostProcessingToggle.SetIsOnWithoutNotify(weaponPostProcessing);
            WeaponOnlyBloom.SetPostProcessingEnabled(weaponPostProcessing);

            bool playerCameraColorGrade = PlayerPrefs.GetInt(
                "PlayerCameraColorGradeEnabledV2", 0) == 1;
            if (playerCameraColorGradeToggle != null)
                playerCameraColorGradeToggle.SetIsOnWithoutNotify(playerCameraColorGrade);
            PlayerCameraColorGrade.SetEnabled(playerCameraColorGrade);

            bool footstepLandingReverb = PlayerPrefs.GetInt(
                "FootstepLandingReverb", 0) == 1;
            if (footstepLandingReverbToggle != null)
                footstepLandingReverbToggle.SetIsOnWithoutNotify(footstepLandingReverb);
            PlayerMovementController.SetFootstepAcousticsEnabled(footstepLandingReverb);

            float savedMaster = Mathf.Clamp01(PlayerPrefs.GetFloat("MasterVolume", 1f));
            _syncingMasterVolumeFields = true;
            if (masterVolumeSlider != null)
                masterVolumeSlider.SetValueWithoutNotify(savedMaster);
            SyncMasterVolumeFields(savedMaster);
            _syncingMasterVolumeFields = false;

            float savedMusic = Mathf.Clamp01(PlayerPrefs.GetFloat("MusicVolume", 1f));
            _syncingMusicVolumeFields = true;
            if (musicVolumeSlider != null)
                musicVolumeSlider.value = savedMusic;
            SyncMusicVolumeFields(savedMusic);
            _syncingMusicVolumeFields = false;

            // The menu reloads audio from PlayerPrefs when it exists; otherwise the saved volumes
            // go straight to PlayerStatusManager.
            if (Menu.Instance != null)
                Menu.Instance.LoadAudioSettings();
            else
            {
                Multiplayer.PlayerStatusManager.ApplyMasterVolume(savedMaster);
                Multiplayer.PlayerStatusManager.ApplyMusicVolume(savedMusic);
            }

            // The control layout is reverted too, so discarding also drops unsaved button edits.
            RevertControlLayoutFromSaved();

            // Flags are cleared before the baseline is captured, so both agree that nothing is
            // pending.
            ClearAllPendingChangeFlags();
            CaptureSettingsBaseline();
            _revertingSettingsUi = false;
        }

        private void RevertControlLayoutFromSaved()
        {
            // The bridge restores the saved layout itself when it exists; otherwise LoadPositions
            // does it. Zone state and InputMobile are refreshed in both cases.
            if (UI.ControlsSceneUIBridge.Instance != null)
            {
                UI.ControlsSceneUIBridge.Instance.ApplySavedControlLayout();
            }
            else
            {
                LoadPositions();
            }

            LoadZoneState();
            TryApplyToInputMobile();
        }

        private void ClearControlLayoutDirtyFlags()
        {
            // Clears both layout flags, hides the save and reset images and refreshes the buttons.
            isDirty = false;
            customizationChanged = false;
            SetSaveResetImageActive(false);
            UpdateActionButtonsState();
        }

        private void ClearAllPendingChangeFlags()
        {
            settingsChanged = false;
            hasUnappliedChanges = false;
            ClearControlLayoutDirtyFlags();
        }

        public void HideSettingsWarning()
        {
            NoticeManager.Resolve()?.HideUpdatePanel();
        }

        /// <summary>Подтягивает кнопки из сцены Controls в массив редактора (дефолты — на сцене).</summary>
        private void TryBindMovableButtonsFromControlsScene()
        {
            // Does nothing without a bridge or an empty list. _pendingControlsSceneBind stays set,
            // so Update keeps retrying.
            if (UI.ControlsSceneUIBridge.Instance == null) return;
            var list = UI.ControlsSceneUIBridge.Instance.GetMovableControlButtons();
            if (list == null || list.Count == 0) return;

            // The bridge's pause button is preferred; otherwise the first button whose name
            // contains pause, in any case.
            lockedPauseButton = UI.ControlsSceneUIBridge.Instance.GetPauseButtonRect();
            if (lockedPauseButton == null)
                lockedPauseButton = list.FirstOrDefault(x => x != null && x.name.IndexOf("pause", StringComparison.OrdinalIgnoreCase) >= 0);

            movableButtons = FilterOutPauseButtons(list.Where(x => x != null).ToArray());
            foreach (var btn in movableButtons)
            {
                // Defaults are cached only for names not seen before, so later binds keep the
                // first values recorded.
                if (btn != null && !defaultPositions.ContainsKey(btn.name))
                    CacheDefaultsForButton(btn);
            }

            LoadPositions();
            _pendingControlsSceneBind = false;
        }

        public bool HasUnappliedChanges()
        {
            // Combines pending settings with unsaved layout edits.
            return HasPendingSettingsChanges() || isDirty || customizationChanged || CrosshairSettingsPanel.HasUnappliedSettingsChanges;
        }

        public static void NotifyCrosshairSettingsChanged()
        {
            // Refreshes the first editor instance found, so crosshair changes update the Apply
            // button.
            var editor = FindFirstObjectByType<MobileUIButtonEditor>();
            if (editor != null)
                editor.UpdateActionButtonsState();
        }

        private void MarkCustomizationDirty()
        {
            customizationChanged = true;
            isDirty = true;
            SetSaveResetImageActive(true);
            UpdateActionButtonsState();
        }

        private void SaveZoneState()
        {
            if (horizontalLine != null)
            {
                // Writes only; SavePositions flushes PlayerPrefs afterwards.
                PlayerPrefs.SetFloat(ZoneHeightPrefKey, horizontalLine.sizeDelta.y);
            }
            if (zoneEditorPanel != null)
            {
                PlayerPrefs.SetFloat(ZonePanelXPrefKey, zoneEditorPanel.anchoredPosition.x);
                PlayerPrefs.SetFloat(ZonePanelYPrefKey, zoneEditorPanel.anchoredPosition.y);
            }
        }

        private void LoadZoneState()
        {
            if (horizontalLine != null && PlayerPrefs.HasKey(ZoneHeightPrefKey))
            {
                // Saved height is clamped to the same 50–500 range as dragging; a stored 20 loads
                // as 50.
                float loadedHeight = Mathf.Clamp(PlayerPrefs.GetFloat(ZoneHeightPrefKey), 50f, 500f);
                horizontalLine.sizeDelta = new Vector2(horizontalLine.sizeDelta.x, loadedHeight);
            }

            // Position is restored only when both coordinates were saved.
            if (zoneEditorPanel != null && PlayerPrefs.HasKey(ZonePanelXPrefKey) && PlayerPrefs.HasKey(ZonePanelYPrefKey))
            {
                zoneEditorPanel.anchoredPosition = new Vector2(
                    PlayerPrefs.GetFloat(ZonePanelXPrefKey),
                    PlayerPrefs.GetFloat(ZonePanelYPrefKey));
            }
        }

        private void ResetZoneStateToDefaults()
        {
            // Keys are deleted before the scene defaults are applied, so a later load keeps the
            // defaults.
            PlayerPrefs.DeleteKey(ZoneHeightPrefKey);
            PlayerPrefs.DeleteKey(ZonePanelXPrefKey);
            PlayerPrefs.DeleteKey(ZonePanelYPrefKey);
            ApplyZoneSceneDefaults();
        }

        private void ApplyZoneSceneDefaults()
        {
            // Each value is applied only if Start captured it.
            if (horizontalLine != null && defaultZoneLineHeight.HasValue)
            {
                horizontalLine.sizeDelta = new Vector2(horizontalLine.sizeDelta.x, defaultZoneLineHeight.Value);
            }
            if (zoneEditorPanel != null && defaultZonePanelPosition.HasValue)
            {
                zoneEditorPanel.anchoredPosition = defaultZonePanelPosition.Value;
            }
        }

        private bool IsCustomizationUiPointer(Vector2 pointerPos)
        {
            // Explicit rect tests for the customization and touch controls. The EventSystem check
            // at the end makes any UI under the pointer count as well.
            if (RectContains(colorCustomizationField, pointerPos)) return true;
            if (RectContains(sizeCustomizationField, pointerPos)) return true;
            if (RectContains(sizeSlider, pointerPos)) return true;
            if (RectContains(alphaSlider, pointerPos)) return true;
            if (RectContains(applyCustomizationButton, pointerPos)) return true;
            if (RectContains(touchSensitivitySlider, pointerPos)) return true;
            if (RectContains(touchAccelerationSlider, pointerPos)) return true;
            if (RectContains(touchSensitivityNumField, pointerPos)) return true;
            if (RectContains(touchAccelerationNumField, pointerPos)) return true;
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return true;
            return false;
        }

        /// <summary>
        /// Passes no camera to the hit test, which fits screen-space-overlay canvases.
        /// </summary>
        private static bool RectContains(Component c, Vector2 p)
        {
            if (c == null) return false;
            RectTransform rt = c.GetComponent<RectTransform>();
            return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, p);
        }

        private static bool RectContains(GameObject go, Vector2 p)
        {
            if (go == null) return false;
            RectTransform rt = go.GetComponent<RectTransform>();
            return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, p);
        }

        private void CacheDefaultsForButton(RectTransform btn)
        {
            if (btn == null) return;

            var cs = UI.ControlsSceneUIBridge.Instance;
            // The bridge's recorded scene layout is preferred. Otherwise the button's current
            // position, size and Image alpha are used; alpha is cached only when an Image exists.
            // Existing entries are overwritten.
            if (cs != null && cs.TryGetSceneLayoutDefault(btn.name, out var scene))
            {
                defaultPositions[btn.name] = scene.anchoredPosition;
                defaultSizes[btn.name] = scene.sizeDelta;
                defaultAlphas[btn.name] = scene.alpha;
                return;
            }

            defaultPositions[btn.name] = btn.anchoredPosition;
            defaultSizes[btn.name] = btn.sizeDelta;
            Image img = ResolveButtonImage(btn);
            if (img != null)
                defaultAlphas[btn.name] = img.color.a;
        }

        private Image ResolveButtonImage(RectTransform btn)
        {
            if (btn == null) return null;
            return btn.GetComponent<Image>();
        }

        private static float GetButtonSizeForSlider(RectTransform btn)
        {
            // Uses the larger absolute dimension, kept in range. Example: sizeDelta (-20, 300)
            // gives 300, clamped to 256; (40, 30) gives 64.
            if (btn == null) return MinButtonSize;
            float w = Mathf.Abs(btn.sizeDelta.x);
            float h = Mathf.Abs(btn.sizeDelta.y);
            return Mathf.Clamp(Mathf.Max(w, h), MinButtonSize, MaxButtonSize);
        }

        private bool IsPauseButtonLocked(RectTransform btn)
        {
            // Null counts as locked so callers skip it. Otherwise a button is locked if it matches
            // the stored pause button, if the bridge calls it a pause button, or if its name
            // contains pause.
            if (btn == null) return true;
            if (lockedPauseButton != null && btn == lockedPauseButton)
                return true;

            var cs = UI.ControlsSceneUIBridge.Instance;
            if (cs != null && cs.IsPauseButton(btn))
                return true;

            return btn.name.IndexOf("pause", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Camera GetEventCamera(RectTransform rt)
        {
            // Returns null for screen-space-overlay canvases and when no canvas is found, which is
            // what the RectTransformUtility hit tests expect. Other canvases use their own camera,
            // else the main camera.
            if (rt == null) return null;
            Canvas c = rt.GetComponentInParent<Canvas>();
            if (c == null) return null;
            if (c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            return c.worldCamera != null ? c.worldCamera : Camera.main;
        }

        private static bool TryScreenToParentLocal(RectTransform target, Vector2 screenPos, out Vector2 localInParent)
        {
            // Maps into the parent's local space because anchoredPosition is relative to the
            // parent. Fails when the parent is missing or is not a RectTransform.
            localInParent = Vector2.zero;
            if (target == null || target.parent == null) return false;
            if (!(target.parent is RectTransform parentRect)) return false;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentRect, screenPos, GetEventCamera(target), out localInParent);
        }

        private static RectTransform[] FilterOutPauseButtons(RectTransform[] source)
        {
            // A null or empty array is returned as it is. Otherwise nulls are removed, along with
            // anything the bridge or the button name marks as a pause button.
            if (source == null || source.Length == 0) return source;

            var bridge = UI.ControlsSceneUIBridge.Instance;
            RectTransform pauseRt = bridge != null ? bridge.GetPauseButtonRect() : null;

            return source
                .Where(x => x != null)
                .Where(x => x != pauseRt)
                .Where(x => bridge == null || !bridge.IsPauseButton(x))
                .Where(x => x.name.IndexOf("pause", System.StringComparison.OrdinalIgnoreCase) < 0)
                .ToArray();
        }
    }
}
