/*
 * Drives an in-game crosshair editor with two sub-editors: one for shape (point size, line
 * thickness, length, gap, lines on or off, dynamic or static) and one for colour. Every control
 * writes into a draft style, and UpdateDraftPreview then pushes that draft back into all controls
 * without change events, repaints the palette and refreshes both previews. Applying copies one
 * half of the draft into the applied style and saves it. Closing with unapplied changes asks
 * through NoticeManager whether to apply or discard. Static members act on the most recently
 * initialized panel, so other settings screens can commit, revert or reset against a baseline
 * snapshot.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    [DisallowMultipleComponent]
    public sealed class CrosshairSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Panel that the static members act on. Initialize sets it, and OnDestroy clears it only
        /// while it still points at the instance being destroyed. When it is null, the static
        /// members fall back to preferences or report no changes.
        /// </summary>
        private static CrosshairSettingsPanel currentPanel;

        [SerializeField] private GameObject controlsSettingsPanel;
        [SerializeField] private GameObject typeEditor;
        [SerializeField] private GameObject colorEditor;
        [SerializeField] private Button typeCloseButton;
        [SerializeField] private Button colorCloseButton;
        [SerializeField] private Button openTypeEditorButton;
        [SerializeField] private Button openColorEditorButton;
        [SerializeField] private Slider pointSizeSlider;
        [SerializeField] private Slider thicknessSlider;
        [SerializeField] private Slider lengthSlider;
        [SerializeField] private Slider gapSlider;
        [SerializeField] private InputField pointSizeInput;
        [SerializeField] private InputField thicknessInput;
        [SerializeField] private InputField lengthInput;
        [SerializeField] private InputField gapInput;
        [SerializeField] private Toggle linesToggle;
        [SerializeField] private GameObject dynamicToggleObject;
        [SerializeField] private Sprite dynamicSelectedSprite;
        [SerializeField] private Sprite dynamicUnselectedSprite;
        [SerializeField] private Button typeResetButton;
        [SerializeField] private Button typeSelectButton;
        [SerializeField] private Button colorResetButton;
        [SerializeField] private Button colorSelectButton;
        [SerializeField] private Slider hueSlider;
        [SerializeField] private Slider alphaSlider;
        [SerializeField] private GameObject hexFieldObject;
        [SerializeField] private InputField hexInput;
        [SerializeField] private InputField alphaInput;
        [SerializeField] private RectTransform colorPaletteRoot;
        [SerializeField] private RectTransform colorPaletteMarker;
        [SerializeField] private RawImage hueSliderPreview;
        [SerializeField] private Image sightColorImage;
        [SerializeField] private Transform typePreviewRoot;
        [SerializeField] private Transform colorPreviewRoot;

        /// <summary>
        /// Draft style that every control edits. It reaches preferences only through an apply,
        /// CommitPendingSettings or ResetCrosshairSettings.
        /// </summary>
        private CrosshairStyle style;
        /// <summary>
        /// Style last applied and saved. Close requests and the greyed apply and reset labels
        /// compare the draft against it.
        /// </summary>
        private CrosshairStyle appliedStyle;
        /// <summary>
        /// Snapshot that RevertPendingSettings restores. CaptureSettingsBaseline and
        /// CommitPendingSettings move it, and HasPendingSettingsChanges compares the applied style
        /// against it.
        /// </summary>
        private CrosshairStyle settingsBaseline;
        private Button dynamicModeButton;
        private Image dynamicToggleImage;
        private Text dynamicModeLabel;
        private RawImage colorPaletteImage;
        private EventTrigger paletteEventTrigger;
        /// <summary>
        /// True only when BindPalettePointerEvents added the EventTrigger itself, so OnDestroy
        /// destroys that component and leaves an EventTrigger it found on the palette in place.
        /// </summary>
        private bool ownsPaletteEventTrigger;
        /// <summary>
        /// Textures the palette and hue preview showed before the generated ones replaced them;
        /// OnDestroy puts them back.
        /// </summary>
        private Texture originalPaletteTexture;
        private Texture originalHueTexture;
        /// <summary>
        /// Created on first use by UpdateColorPalette and UpdateHueSliderPreview, and destroyed in
        /// OnDestroy.
        /// </summary>
        private Texture2D colorPaletteTexture;
        private Texture2D hueSliderTexture;
        private DynamicCrosshair typePreview;
        private DynamicCrosshair colorPreview;
        /// <summary>
        /// The hue the palette texture and hue slider are drawn from. It is rewritten from the
        /// draft colour when that colour parses (in the draft preview, only when the colour has
        /// saturation and brightness), and kept otherwise.
        /// </summary>
        private float paletteHue;
        /// <summary>
        /// Guards Initialize so that Awake and the public call bind listeners only once; binding
        /// twice would run every handler twice per event.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Last hide request sent to the HUD. The HUD is called only when the open state changes,
        /// and OnDisable and OnDestroy know whether there is a request to release.
        /// </summary>
        private bool pauseSidebarHideRequested;

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Public and idempotent, so it can run before Awake. The saved style is loaded into the
        /// draft, the applied style and the baseline as three separate copies, so editing the draft
        /// cannot change the other two.
        /// </summary>
        public void Initialize()
        {
            if (initialized)
                return;

            currentPanel = this;
            style = CrosshairStylePreferences.Load();
            appliedStyle = style.Copy();
            settingsBaseline = appliedStyle.Copy();
            if (dynamicToggleObject != null)
            {
                // Button, button image and label are searched under the toggle object, inactive
                // children included.
                dynamicModeButton = dynamicToggleObject.GetComponentInChildren<Button>(true);
                dynamicToggleImage = dynamicModeButton != null ? dynamicModeButton.image : null;
                dynamicModeLabel = dynamicToggleObject.GetComponentInChildren<Text>(true);
            }
            // Used only when no hex field is assigned directly: the first InputField under the hex
            // object is taken instead.
            if (hexInput == null && hexFieldObject != null)
                hexInput = hexFieldObject.GetComponentInChildren<InputField>(true);
            ConfigureNumberInput(pointSizeInput, InputField.ContentType.DecimalNumber);
            ConfigureNumberInput(thicknessInput, InputField.ContentType.DecimalNumber);
            ConfigureNumberInput(lengthInput, InputField.ContentType.DecimalNumber);
            ConfigureNumberInput(gapInput, InputField.ContentType.DecimalNumber);
            // Alpha is typed as a whole number from 0 to 255, while the four shape fields accept
            // decimals.
            ConfigureNumberInput(alphaInput, InputField.ContentType.IntegerNumber);
            // The apply and reset buttons of both editors get fixed labels here, overriding
            // whatever text the scene holds.
            SetButtonLabel(typeSelectButton, "Применить");
            SetButtonLabel(colorSelectButton, "Применить");
            SetButtonLabel(typeResetButton, "Сбросить");
            SetButtonLabel(colorResetButton, "Сбросить");
            if (hexInput != null)
            {
                hexInput.contentType = InputField.ContentType.Standard;
                // Eight characters fit RRGGBBAA without the '#', which OnColorChanged adds back
                // before parsing.
                hexInput.characterLimit = 8;
            }
            if (colorPaletteRoot != null)
            {
                colorPaletteImage = colorPaletteRoot.GetComponent<RawImage>();
                if (colorPaletteImage != null)
                {
                    // The scene texture is kept so OnDestroy can restore it after
                    // UpdateColorPalette assigns the generated one. raycastTarget must be on for
                    // the pointer events bound next to reach the palette.
                    originalPaletteTexture = colorPaletteImage.texture;
                    colorPaletteImage.raycastTarget = true;
                    BindPalettePointerEvents();
                }
                else
                {
                    Debug.LogError("[Crosshair] The color palette object must have a RawImage component.", colorPaletteRoot);
                }
            }
            if (hueSliderPreview != null)
                originalHueTexture = hueSliderPreview.texture;

            // Missing references are only logged. Every later use null-checks, so a partly wired
            // panel still runs with the controls it has.
            ValidateReferences();
            BindControls();
            // Both editors start hidden. ApplyToEditors still fills their controls, so they show
            // the draft as soon as they open.
            if (typeEditor != null)
                typeEditor.SetActive(false);
            if (colorEditor != null)
                colorEditor.SetActive(false);
            ApplyToEditors();
            initialized = true;
        }

        /// <summary>
        /// Runs every frame so the sidebar request follows the editors whichever way they were
        /// opened or closed.
        /// </summary>
        private void Update()
        {
            RefreshPauseSidebarHideRequest();
        }

        private void RefreshPauseSidebarHideRequest()
        {
            InGameUI ownerHud = InGameUI.GetActiveInstance();
            // A hide is requested only while the active HUD is paused and either editor is active
            // in the hierarchy. With no HUD the state reads as closed.
            bool editorIsOpen = ownerHud != null
                && ownerHud.Paused
                && ((typeEditor != null && typeEditor.activeInHierarchy)
                || (colorEditor != null && colorEditor.activeInHierarchy));
            if (pauseSidebarHideRequested == editorIsOpen)
                return;

            pauseSidebarHideRequested = editorIsOpen;
            // Passes this panel as the requester. The matching release happens here, in OnDisable
            // or in OnDestroy.
            ownerHud?.SetPauseSidebarHiddenForCustomization(this, editorIsOpen);
        }

        private void ValidateReferences()
        {
            Require(controlsSettingsPanel, "ControlsSettings panel");
            Require(typeEditor, "crosshair type editor");
            Require(colorEditor, "crosshair color editor");
            Require(typeCloseButton, "crosshair type editor close button");
            Require(colorCloseButton, "crosshair color editor close button");
            Require(openTypeEditorButton, "crosshair type editor button");
            Require(openColorEditorButton, "crosshair color editor button");
            Require(pointSizeSlider, "crosshair point size slider");
            Require(thicknessSlider, "crosshair thickness slider");
            Require(lengthSlider, "crosshair length slider");
            Require(gapSlider, "crosshair gap slider");
            Require(pointSizeInput, "crosshair point size number field");
            Require(thicknessInput, "crosshair thickness number field");
            Require(lengthInput, "crosshair length number field");
            Require(gapInput, "crosshair gap number field");
            Require(linesToggle, "crosshair lines toggle");
            Require(dynamicModeButton, "dynamic/static crosshair button");
            Require(dynamicModeLabel, "dynamic/static crosshair label");
            Require(typeResetButton, "crosshair type reset button");
            Require(typeSelectButton, "crosshair type select button");
            Require(colorResetButton, "crosshair color reset button");
            Require(colorSelectButton, "crosshair color select button");
            Require(hueSlider, "crosshair hue slider");
            Require(alphaSlider, "crosshair alpha slider");
            Require(hexInput, "crosshair HEX input field");
            Require(alphaInput, "crosshair alpha number field");
            Require(colorPaletteRoot, "crosshair color palette");
            Require(colorPaletteMarker, "crosshair palette marker");
            Require(colorPaletteImage, "crosshair color palette image");
            Require(hueSliderPreview, "hue slider color preview");
            Require(typePreviewRoot, "crosshair type preview");
            Require(colorPreviewRoot, "crosshair color preview");
        }

        /// <summary>
        /// Logs with this panel as the context object, so selecting the log entry in the editor
        /// highlights the panel.
        /// </summary>
        private void Require(UnityEngine.Object reference, string description)
        {
            if (reference == null)
                Debug.LogError("[Crosshair] The " + description + " is not assigned on Canvas_1.", this);
        }

        /// <summary>
        /// Slider ranges are set in code and override the scene values. ApplyInputValue clamps
        /// typed numbers to these same ranges. Text fields listen to onEndEdit, so a typed value is
        /// applied when editing ends, not on every keystroke. OnDestroy removes each listener added
        /// here, so the two lists must change together.
        /// </summary>
        private void BindControls()
        {
            if (pointSizeSlider != null)
            {
                pointSizeSlider.minValue = 0f;
                pointSizeSlider.maxValue = 20f;
                pointSizeSlider.onValueChanged.AddListener(OnPointSizeChanged);
            }
            if (thicknessSlider != null)
            {
                thicknessSlider.minValue = 1f;
                thicknessSlider.maxValue = 10f;
                thicknessSlider.onValueChanged.AddListener(OnThicknessChanged);
            }
            if (lengthSlider != null)
            {
                lengthSlider.minValue = 2f;
                lengthSlider.maxValue = 30f;
                lengthSlider.onValueChanged.AddListener(OnLengthChanged);
            }
            if (gapSlider != null)
            {
                gapSlider.minValue = 0f;
                gapSlider.maxValue = 20f;
                gapSlider.onValueChanged.AddListener(OnGapChanged);
            }
            if (pointSizeInput != null)
                pointSizeInput.onEndEdit.AddListener(OnPointSizeInputChanged);
            if (thicknessInput != null)
                thicknessInput.onEndEdit.AddListener(OnThicknessInputChanged);
            if (lengthInput != null)
                lengthInput.onEndEdit.AddListener(OnLengthInputChanged);
            if (gapInput != null)
                gapInput.onEndEdit.AddListener(OnGapInputChanged);
            if (linesToggle != null)
                linesToggle.onValueChanged.AddListener(OnLinesChanged);
            if (dynamicModeButton != null)
                dynamicModeButton.onClick.AddListener(OnDynamicButtonClicked);
            if (hueSlider != null)
                hueSlider.onValueChanged.AddListener(OnHueChanged);
            if (alphaSlider != null)
                alphaSlider.onValueChanged.AddListener(OnAlphaChanged);
            if (hexInput != null)
                hexInput.onEndEdit.AddListener(OnColorChanged);
            if (alphaInput != null)
                alphaInput.onEndEdit.AddListener(OnAlphaInputChanged);
            if (typeCloseButton != null)
                typeCloseButton.onClick.AddListener(CloseTypeEditor);
            if (colorCloseButton != null)
                colorCloseButton.onClick.AddListener(CloseColorEditor);
            if (openTypeEditorButton != null)
                openTypeEditorButton.onClick.AddListener(OpenTypeEditor);
            if (openColorEditorButton != null)
                openColorEditorButton.onClick.AddListener(OpenColorEditor);
            if (typeResetButton != null)
                typeResetButton.onClick.AddListener(ResetTypeStyle);
            if (colorResetButton != null)
                colorResetButton.onClick.AddListener(ResetColorStyle);
            if (typeSelectButton != null)
                typeSelectButton.onClick.AddListener(ApplyTypeStyle);
            if (colorSelectButton != null)
                colorSelectButton.onClick.AddListener(ApplyColorStyle);
        }

        /// <summary>
        /// Pushes the draft into every control without raising change events, so no handler
        /// re-enters. Unlike UpdateDraftPreview, it does not validate the draft, does not notify
        /// MobileUIButtonEditor, and takes the palette hue from any parsable colour, even a grey or
        /// black one whose hue carries no meaning.
        /// </summary>
        private void ApplyToEditors()
        {
            SetSlider(pointSizeSlider, style.PointSize);
            SetSlider(thicknessSlider, style.LineThickness);
            SetSlider(lengthSlider, style.LineLength);
            SetSlider(gapSlider, style.LineGap);
            SetNumberInput(pointSizeInput, style.PointSize);
            SetNumberInput(thicknessInput, style.LineThickness);
            SetNumberInput(lengthInput, style.LineLength);
            SetNumberInput(gapInput, style.LineGap);
            if (linesToggle != null)
                linesToggle.SetIsOnWithoutNotify(style.LinesEnabled);
            UpdateDynamicToggleAppearance();

            Color color;
            // If the draft colour does not parse, paletteHue keeps its previous value and the
            // colour-dependent steps below skip their work.
            if (ColorUtility.TryParseHtmlString(style.HexColor, out color))
            {
                float saturation;
                float value;
                Color.RGBToHSV(color, out paletteHue, out saturation, out value);
            }

            SyncColorInputsAndSliders();
            UpdateColorPalette();
            UpdateHueSliderPreview();
            ApplySightColor();
            UpdatePaletteMarker();
            UpdateActionButtonColors();
            ApplyPreview(typePreviewRoot, ref typePreview);
            ApplyPreview(colorPreviewRoot, ref colorPreview);
        }

        /// <summary>
        /// Each call looks up the DynamicCrosshair on the preview root, adding one if it is
        /// missing. It switches the component to preview mode before styling and hands it back
        /// through the ref field.
        /// </summary>
        private void ApplyPreview(Transform previewRoot, ref DynamicCrosshair preview)
        {
            if (previewRoot == null)
                return;
            preview = previewRoot.GetComponent<DynamicCrosshair>();
            if (preview == null)
                preview = previewRoot.gameObject.AddComponent<DynamicCrosshair>();
            preview.SetPreviewMode(true);
            preview.ApplyStyle(style);
        }

        /// <summary>
        /// If the colour editor is open, this click only runs that editor's close request, which
        /// may ask for confirmation, and returns without opening the type editor. Otherwise the
        /// controls are refreshed from the draft before the editor is shown.
        /// </summary>
        private void OpenTypeEditor()
        {
            if (colorEditor != null && colorEditor.activeSelf)
            {
                CloseColorEditor();
                return;
            }
            if (colorEditor != null)
                colorEditor.SetActive(false);
            if (typeEditor != null)
            {
                ApplyToEditors();
                typeEditor.SetActive(true);
            }
        }

        /// <summary>
        /// Mirror of OpenTypeEditor: an open type editor is only closed by this click, and the
        /// colour editor does not open until a later click.
        /// </summary>
        private void OpenColorEditor()
        {
            if (typeEditor != null && typeEditor.activeSelf)
            {
                CloseTypeEditor();
                return;
            }
            if (typeEditor != null)
                typeEditor.SetActive(false);
            if (colorEditor != null)
            {
                ApplyToEditors();
                colorEditor.SetActive(true);
            }
        }

        /// <summary>
        /// Closes at most one editor per call, checking the type editor first.
        /// </summary>
        private void CloseEditors()
        {
            if (typeEditor != null && typeEditor.activeSelf)
            {
                CloseTypeEditor();
                return;
            }
            if (colorEditor != null && colorEditor.activeSelf)
                CloseColorEditor();
        }

        private void CloseTypeEditor()
        {
            RequestCloseEditor(true);
        }

        private void CloseColorEditor()
        {
            RequestCloseEditor(false);
        }

        /// <summary>
        /// Only the half of the draft that belongs to this editor is compared. For example, an
        /// unapplied colour change does not block closing the type editor.
        /// </summary>
        private void RequestCloseEditor(bool isTypeEditor)
        {
            bool hasEditorChanges = isTypeEditor
                ? !TypeSettingsEqual(style, appliedStyle)
                : !ColorSettingsEqual(style, appliedStyle);
            if (!hasEditorChanges)
            {
                SetEditorActive(isTypeEditor, false);
                return;
            }

            NoticeManager notice = NoticeManager.Resolve();
            if (notice == null)
            {
                // Without a NoticeManager the editor stays open and keeps its draft.
                Debug.LogError("[Crosshair] Cannot confirm closing the editor because NoticeManager is unavailable.", this);
                return;
            }
            notice.ShowUpdatePanel(
                "Настройки прицела не применены",
                "Есть изменения прицела, которые ещё не применены. Применить их перед закрытием?",
                "Применить",
                "Не сохранять",
                () =>
                {
                    notice.HideUpdatePanel();
                    if (isTypeEditor)
                        ApplyTypeStyle();
                    else
                        ApplyColorStyle();
                },
                () =>
                {
                    notice.HideUpdatePanel();
                    DiscardEditorDraft(isTypeEditor);
                    SetEditorActive(isTypeEditor, false);
                });
        }

        private void SetEditorActive(bool isTypeEditor, bool active)
        {
            GameObject editor = isTypeEditor ? typeEditor : colorEditor;
            if (editor != null)
                editor.SetActive(active);
            // Refreshes immediately, so the sidebar follows the editor in the same frame instead
            // of at the next Update.
            RefreshPauseSidebarHideRequest();
        }

        /// <summary>
        /// Restores only this editor's half from the applied style; the other half of the draft
        /// keeps its edits.
        /// </summary>
        private void DiscardEditorDraft(bool isTypeEditor)
        {
            if (isTypeEditor)
                CopyTypeSettings(appliedStyle, style);
            else
                style.HexColor = appliedStyle.HexColor;
            UpdateDraftPreview();
        }

        /// <summary>
        /// Copies only the six shape fields into the applied style. SaveAppliedStyle then replaces
        /// the whole draft with a copy of the applied style, so an unapplied colour edit in the
        /// draft is replaced as well.
        /// </summary>
        private void ApplyTypeStyle()
        {
            CopyTypeSettings(style, appliedStyle);
            SaveAppliedStyle();
            SetEditorActive(true, false);
        }

        /// <summary>
        /// Copies only the colour into the applied style. As with the type editor, the draft is
        /// then rebuilt from the applied style, so unapplied shape edits are replaced too.
        /// </summary>
        private void ApplyColorStyle()
        {
            appliedStyle.HexColor = style.HexColor;
            SaveAppliedStyle();
            SetEditorActive(false, false);
        }

        /// <summary>
        /// Validates the applied style before it becomes the new draft and is saved. ApplyToEditors
        /// then shows the saved values, and the apply labels grey out because the draft now equals
        /// the applied style.
        /// </summary>
        private void SaveAppliedStyle()
        {
            appliedStyle.Validate();
            style = appliedStyle.Copy();
            CrosshairStylePreferences.Save(appliedStyle);
            ApplyToEditors();
            TallaFen.TS.Controls.MobileUIButtonEditor.NotifyCrosshairSettingsChanged();
        }

        /// <summary>
        /// Writes default shape settings into the draft only. Nothing is saved until an apply or
        /// CommitPendingSettings.
        /// </summary>
        private void ResetTypeStyle()
        {
            CopyTypeSettings(new CrosshairStyle(), style);
            UpdateDraftPreview();
        }

        private void ResetColorStyle()
        {
            style.HexColor = new CrosshairStyle().HexColor;
            UpdateDraftPreview();
        }

        /// <summary>
        /// Central refresh after any draft change. Validate runs first, so every control shows the
        /// validated values rather than the raw ones a handler wrote. All control writes skip
        /// change events, so the slider handlers that call this method do not recurse.
        /// </summary>
        private void UpdateDraftPreview()
        {
            style.Validate();
            SetSlider(pointSizeSlider, style.PointSize);
            SetSlider(thicknessSlider, style.LineThickness);
            SetSlider(lengthSlider, style.LineLength);
            SetSlider(gapSlider, style.LineGap);
            SetNumberInput(pointSizeInput, style.PointSize);
            SetNumberInput(thicknessInput, style.LineThickness);
            SetNumberInput(lengthInput, style.LineLength);
            SetNumberInput(gapInput, style.LineGap);
            if (linesToggle != null)
                linesToggle.SetIsOnWithoutNotify(style.LinesEnabled);
            UpdateDynamicToggleAppearance();
            Color color;
            if (ColorUtility.TryParseHtmlString(style.HexColor, out color))
            {
                float hue;
                float saturation;
                float value;
                Color.RGBToHSV(color, out hue, out saturation, out value);
                // The hue is taken from the colour only when it has both saturation and
                // brightness. Picking black or a grey point therefore keeps the current palette
                // hue instead of jumping to the hue that RGBToHSV returns for colourless input.
                if (saturation > 0f && value > 0f)
                    paletteHue = hue;
            }
            SyncColorInputsAndSliders();
            UpdateColorPalette();
            UpdateHueSliderPreview();
            ApplySightColor();
            UpdatePaletteMarker();
            ApplyPreview(typePreviewRoot, ref typePreview);
            ApplyPreview(colorPreviewRoot, ref colorPreview);
            UpdateActionButtonColors();
            // Fires on every draft change, not only on apply, so listeners see unapplied edits as
            // well.
            TallaFen.TS.Controls.MobileUIButtonEditor.NotifyCrosshairSettingsChanged();
        }


        /// <summary>
        /// Lets an escape handler close an open editor first. Returns false when there is no panel
        /// or neither editor is active in the hierarchy, leaving escape to the caller. The close
        /// may wait on a confirmation, so true does not mean the editor has closed.
        /// </summary>
        public static bool TryHandleEscape()
        {
            if (currentPanel == null)
                return false;
            bool typeEditorOpen = currentPanel.typeEditor != null && currentPanel.typeEditor.activeInHierarchy;
            bool colorEditorOpen = currentPanel.colorEditor != null && currentPanel.colorEditor.activeInHierarchy;
            if (!typeEditorOpen && !colorEditorOpen)
                return false;
            currentPanel.CloseEditors();
            return true;
        }

        /// <summary>
        /// Each slider handler writes its draft field, mirrors the value into the text field and
        /// refreshes. ApplyInputValue also calls these handlers directly when the slider already
        /// holds the typed value.
        /// </summary>
        private void OnPointSizeChanged(float value)
        {
            style.PointSize = value;
            SetNumberInput(pointSizeInput, value);
            UpdateDraftPreview();
        }

        private void OnThicknessChanged(float value)
        {
            style.LineThickness = value;
            SetNumberInput(thicknessInput, value);
            UpdateDraftPreview();
        }

        private void OnLengthChanged(float value)
        {
            style.LineLength = value;
            SetNumberInput(lengthInput, value);
            UpdateDraftPreview();
        }

        private void OnGapChanged(float value)
        {
            style.LineGap = value;
            SetNumberInput(gapInput, value);
            UpdateDraftPreview();
        }
        private void OnPointSizeInputChanged(string value)
        {
            ApplyInputValue(value, pointSizeSlider, OnPointSizeChanged);
        }

        private void OnThicknessInputChanged(string value)
        {
            ApplyInputValue(value, thicknessSlider, OnThicknessChanged);
        }

        private void OnLengthInputChanged(string value)
        {
            ApplyInputValue(value, lengthSlider, OnLengthChanged);
        }

        private void OnGapInputChanged(string value)
        {
            ApplyInputValue(value, gapSlider, OnGapChanged);
        }

        /// <summary>
        /// Parses with the invariant culture first, then the current culture. "2.5" works
        /// everywhere, and "2,5" works where the current culture uses a comma. Unparsable text
        /// re-applies the slider's value, which rewrites the text field with it. No slider means
        /// the text is ignored.
        /// </summary>
        private static void ApplyInputValue(string text, Slider slider, Action<float> applyValue)
        {
            if (slider == null)
                return;
            float parsedValue;
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue)
                && !float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedValue))
            {
                applyValue(slider.value);
                return;
            }
            // Clamps to the slider range, so a typed 50 for length becomes 30 and a typed -3 for
            // gap becomes 0.
            parsedValue = Mathf.Clamp(parsedValue, slider.minValue, slider.maxValue);
            // Setting a slider to the value it already holds raises no change event, so in that
            // case the handler is called directly. Otherwise assigning slider.value raises
            // onValueChanged, which runs the same handler.
            if (Mathf.Approximately(slider.value, parsedValue))
                applyValue(parsedValue);
            else
                slider.value = parsedValue;
        }
        private void OnLinesChanged(bool value)
        {
            style.LinesEnabled = value;
            UpdateDraftPreview();
        }

        /// <summary>
        /// Each click flips the draft between dynamic and static.
        /// </summary>
        private void OnDynamicButtonClicked()
        {
            style.IsDynamic = !style.IsDynamic;
            UpdateDraftPreview();
        }

        /// <summary>
        /// The label text goes through GameLocalization. A sprite is swapped only when one is
        /// assigned, so a missing sprite leaves the current image.
        /// </summary>
        private void UpdateDynamicToggleAppearance()
        {
            if (dynamicModeLabel != null)
                dynamicModeLabel.text = GameLocalization.Translate(style.IsDynamic ? "Динамический" : "Статический");
            if (dynamicToggleImage != null)
            {
                Sprite sprite = style.IsDynamic ? dynamicSelectedSprite : dynamicUnselectedSprite;
                if (sprite != null)
                    dynamicToggleImage.sprite = sprite;
            }
        }

        /// <summary>
        /// InverseLerp maps the slider position to 0..1, so the hue slider can use any range. The
        /// current saturation, brightness and alpha are kept, and an unparsable draft colour is
        /// treated as white. For a grey colour, saturation is 0, so the colour stays grey, but the
        /// palette repaints in the new hue.
        /// </summary>
        private void OnHueChanged(float value)
        {
            Color current;
            if (!ColorUtility.TryParseHtmlString(style.HexColor, out current))
                current = Color.white;
            float saturation;
            float brightness;
            Color.RGBToHSV(current, out _, out saturation, out brightness);
            paletteHue = hueSlider != null ? Mathf.InverseLerp(hueSlider.minValue, hueSlider.maxValue, value) : value;
            Color next = Color.HSVToRGB(paletteHue, saturation, brightness);
            next.a = current.a;
            SetColor(next);
            UpdateColorPalette();
        }

        /// <summary>
        /// The slider value is used as alpha unchanged. This matches SyncColorInputsAndSliders,
        /// which writes alpha in 0..1 back into this slider.
        /// </summary>
        private void OnAlphaChanged(float value)
        {
            Color current;
            if (!ColorUtility.TryParseHtmlString(style.HexColor, out current))
                current = Color.white;
            current.a = value;
            SetColor(current);
        }

        /// <summary>
        /// Typed alpha runs from 0 to 255 and is parsed with the invariant culture only. For
        /// example, 255 gives 1, 51 gives 0.2, and 300 is clamped to 1. Unparsable text rewrites
        /// the colour fields from the draft.
        /// </summary>
        private void OnAlphaInputChanged(string value)
        {
            float alphaValue;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out alphaValue))
            {
                SyncColorInputsAndSliders();
                return;
            }
            Color current;
            if (!ColorUtility.TryParseHtmlString(style.HexColor, out current))
                current = Color.white;
            current.a = Mathf.Clamp01(alphaValue / 255f);
            SetColor(current);
        }
        /// <summary>
        /// Accepts input with or without '#', so "FF0000" is parsed as "#FF0000". On success the
        /// hue is taken unconditionally, unlike the check in UpdateDraftPreview.
        /// </summary>
        private void OnColorChanged(string value)
        {
            Color color;
            if (!ColorUtility.TryParseHtmlString(value.StartsWith("#", StringComparison.Ordinal) ? value : "#" + value, out color))
            {
                SyncColorInputsAndSliders();
                return;
            }

            float hue;
            float saturation;
            float brightness;
            Color.RGBToHSV(color, out hue, out saturation, out brightness);
            paletteHue = hue;
            SetColor(color);
            UpdateColorPalette();
        }

        /// <summary>
        /// Stores '#' plus eight hex digits, alpha included, so opaque red becomes "#FF0000FF".
        /// </summary>
        private void SetColor(Color color)
        {
            style.HexColor = "#" + ColorUtility.ToHtmlStringRGBA(color);
            UpdateDraftPreview();
        }

        /// <summary>
        /// Paints the colour swatch; an unparsable colour leaves it unchanged.
        /// </summary>
        private void ApplySightColor()
        {
            Color color;
            if (sightColorImage != null && ColorUtility.TryParseHtmlString(style.HexColor, out color))
                sightColorImage.color = color;
        }
        /// <summary>
        /// Changes nothing when the draft colour does not parse. Focused fields are skipped so text
        /// being typed is not overwritten mid-edit. Hex is shown without '#', and alpha as 0..255,
        /// so alpha 1 shows "255". The hue slider follows paletteHue, not the draft colour, so a
        /// grey colour leaves it where the user put it.
        /// </summary>
        private void SyncColorInputsAndSliders()
        {
            Color color;
            if (!ColorUtility.TryParseHtmlString(style.HexColor, out color))
                return;
            if (hexInput != null && !hexInput.isFocused)
                hexInput.SetTextWithoutNotify(style.HexColor.TrimStart('#'));
            if (alphaInput != null && !alphaInput.isFocused)
                alphaInput.SetTextWithoutNotify(Mathf.RoundToInt(color.a * 255f).ToString(CultureInfo.InvariantCulture));
            if (hueSlider != null)
                hueSlider.SetValueWithoutNotify(Mathf.Lerp(hueSlider.minValue, hueSlider.maxValue, paletteHue));
            if (alphaSlider != null)
                alphaSlider.SetValueWithoutNotify(color.a);
        }

        /// <summary>
        /// Builds a 64×64 saturation/brightness square for paletteHue. The texture is created and
        /// assigned once, and every call rewrites all of its pixels.
        /// </summary>
        private void UpdateColorPalette()
        {
            if (colorPaletteImage == null)
                return;
            if (colorPaletteTexture == null)
            {
                colorPaletteTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {
                    name = "CrosshairColorPalette"
                };
                colorPaletteTexture.filterMode = FilterMode.Bilinear;
                colorPaletteTexture.wrapMode = TextureWrapMode.Clamp;
                colorPaletteImage.texture = colorPaletteTexture;
            }

            const int resolution = 64;
            Color32[] pixels = new Color32[resolution * resolution];
            for (int y = 0; y < resolution; y++)
            {
                // Rows map to brightness and columns to saturation, each over 63 steps: x 0 gives
                // saturation 0, and x 63 gives 1. Texture rows start at the bottom, so brightness
                // rises upward, matching UpdatePaletteMarker and HandlePalettePointer.
                float value = y / (float)(resolution - 1);
                for (int x = 0; x < resolution; x++)
                {
                    float saturation = x / (float)(resolution - 1);
                    pixels[(y * resolution) + x] = Color.HSVToRGB(paletteHue, saturation, value);
                }
            }
            colorPaletteTexture.SetPixels32(pixels);
            // Uploads the pixels without generating mipmaps and keeps the texture readable for the
            // next rewrite.
            colorPaletteTexture.Apply(false, false);
        }

        /// <summary>
        /// Inverse of the palette mapping: saturation sets the horizontal position and brightness
        /// the vertical one within the palette rect. Saturation 0.5 with brightness 1 puts the
        /// marker at the middle of the top edge. Nothing moves when the colour does not parse.
        /// </summary>
        private void UpdatePaletteMarker()
        {
            Color color;
            if (colorPaletteRoot == null || colorPaletteMarker == null || !ColorUtility.TryParseHtmlString(style.HexColor, out color))
                return;
            float hue;
            float saturation;
            float value;
            Color.RGBToHSV(color, out hue, out saturation, out value);
            Rect rect = colorPaletteRoot.rect;
            colorPaletteMarker.anchoredPosition = new Vector2(
                Mathf.Lerp(rect.xMin, rect.xMax, saturation),
                Mathf.Lerp(rect.yMin, rect.yMax, value));
        }

        private void UpdateHueSliderPreview()
        {
            if (hueSliderPreview == null)
                return;

            // Orientation comes from the preview's rect: taller than wide, or square, gives a
            // 1×360 column; otherwise a 360×1 row. The size is fixed when the texture is first
            // created, and later calls reuse it.
            bool isVertical = hueSliderPreview.rectTransform.rect.height >= hueSliderPreview.rectTransform.rect.width;
            const int hueResolution = 360;
            int width = isVertical ? 1 : hueResolution;
            int height = isVertical ? hueResolution : 1;
            if (hueSliderTexture == null)
            {
                hueSliderTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = "CrosshairHueSlider"
                };
                hueSliderTexture.filterMode = FilterMode.Bilinear;
                hueSliderTexture.wrapMode = TextureWrapMode.Clamp;
                hueSliderPreview.texture = hueSliderTexture;
            }

            // Both shapes hold 360 pixels, so the same array fills either one. Hue i/360 starts at
            // red for index 0 and stops one step short of 1.
            Color32[] pixels = new Color32[hueResolution];
            for (int i = 0; i < hueResolution; i++)
                pixels[i] = Color.HSVToRGB(i / (float)hueResolution, 1f, 1f);
            hueSliderTexture.SetPixels32(pixels);
            hueSliderTexture.Apply(false, false);
        }

        /// <summary>
        /// Called only from Initialize, after the palette root and its RawImage are known to exist.
        /// PointerDown and Drag entries both route to HandlePalettePointer, so both a click and a
        /// drag pick a colour. An existing EventTrigger is reused, and ownership is recorded for
        /// OnDestroy.
        /// </summary>
        private void BindPalettePointerEvents()
        {
            paletteEventTrigger = colorPaletteRoot.GetComponent<EventTrigger>();
            if (paletteEventTrigger == null)
            {
                paletteEventTrigger = colorPaletteRoot.gameObject.AddComponent<EventTrigger>();
                ownsPaletteEventTrigger = true;
            }
            if (paletteEventTrigger.triggers == null)
                paletteEventTrigger.triggers = new System.Collections.Generic.List<EventTrigger.Entry>();

            var pointerDown = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
            pointerDown.callback.AddListener(HandlePalettePointer);
            paletteEventTrigger.triggers.Add(pointerDown);

            var dragEntry = new EventTrigger.Entry { eventID = EventTriggerType.Drag };
            dragEntry.callback.AddListener(HandlePalettePointer);
            paletteEventTrigger.triggers.Add(dragEntry);
        }

        /// <summary>
        /// Converts the pointer to palette-local coordinates using the press camera. InverseLerp
        /// clamps, so dragging past an edge pins saturation or brightness at 0 or 1. Hue comes from
        /// paletteHue, and alpha is kept from the current colour, falling back to white's alpha
        /// when the colour does not parse.
        /// </summary>
        private void HandlePalettePointer(BaseEventData eventData)
        {
            PointerEventData pointerData = eventData as PointerEventData;
            if (pointerData == null || colorPaletteRoot == null)
                return;

            Vector2 localPosition;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(colorPaletteRoot, pointerData.position, pointerData.pressEventCamera, out localPosition))
                return;

            Rect rect = colorPaletteRoot.rect;
            float saturation = Mathf.InverseLerp(rect.xMin, rect.xMax, localPosition.x);
            float value = Mathf.InverseLerp(rect.yMin, rect.yMax, localPosition.y);
            Color current;
            if (!ColorUtility.TryParseHtmlString(style.HexColor, out current))
                current = Color.white;
            Color next = Color.HSVToRGB(paletteHue, saturation, value);
            next.a = current.a;
            SetColor(next);
        }

        /// <summary>
        /// Formats with up to two decimals and always a dot: 3 shows "3", 2.5 shows "2.5", and
        /// 1.234 shows "1.23".
        /// </summary>
        private static void SetNumberInput(InputField input, float value)
        {
            if (input != null)
                input.SetTextWithoutNotify(value.ToString("0.##", CultureInfo.InvariantCulture));
        }

        private static void ConfigureNumberInput(InputField input, InputField.ContentType contentType)
        {
            if (input != null)
                input.contentType = contentType;
        }

        private static void SetSlider(Slider slider, float value)
        {
            if (slider != null)
                slider.SetValueWithoutNotify(value);
        }

        /// <summary>
        /// With a panel, the draft and applied styles are reset to defaults and saved. The baseline
        /// is untouched, so RevertPendingSettings still returns to the state before the reset.
        /// Without a panel, preferences are reset directly. Listeners are notified either way.
        /// </summary>
        public static void ResetCrosshairSettings()
        {
            if (currentPanel != null)
            {
                currentPanel.style = new CrosshairStyle();
                currentPanel.appliedStyle = currentPanel.style.Copy();
                CrosshairStylePreferences.Save(currentPanel.appliedStyle);
                currentPanel.ApplyToEditors();
            }
            else
            {
                CrosshairStylePreferences.Reset();
            }
            TallaFen.TS.Controls.MobileUIButtonEditor.NotifyCrosshairSettingsChanged();
        }

        /// <summary>
        /// Snapshots the applied style, not the draft, so unapplied edits are not part of the
        /// baseline.
        /// </summary>
        public static void CaptureSettingsBaseline()
        {
            if (currentPanel == null)
                return;
            currentPanel.settingsBaseline = currentPanel.appliedStyle.Copy();
            TallaFen.TS.Controls.MobileUIButtonEditor.NotifyCrosshairSettingsChanged();
        }

        /// <summary>
        /// Applies the entire draft, both halves, then validates it, rebuilds the draft from the
        /// validated copy, saves it and moves the baseline to it. Flush runs even when there is no
        /// panel.
        /// </summary>
        public static void CommitPendingSettings()
        {
            if (currentPanel != null)
            {
                currentPanel.appliedStyle = currentPanel.style.Copy();
                currentPanel.appliedStyle.Validate();
                currentPanel.style = currentPanel.appliedStyle.Copy();
                CrosshairStylePreferences.Save(currentPanel.appliedStyle);
                currentPanel.settingsBaseline = currentPanel.appliedStyle.Copy();
                currentPanel.ApplyToEditors();
            }
            CrosshairStylePreferences.Flush();
            TallaFen.TS.Controls.MobileUIButtonEditor.NotifyCrosshairSettingsChanged();
        }

        /// <summary>
        /// Restores the applied style and the draft from the baseline and saves it, dropping both
        /// applied and unapplied edits made since the last capture or commit. Without a panel
        /// nothing changes, including preferences.
        /// </summary>
        public static void RevertPendingSettings()
        {
            if (currentPanel == null)
                return;
            currentPanel.appliedStyle = currentPanel.settingsBaseline.Copy();
            currentPanel.style = currentPanel.settingsBaseline.Copy();
            CrosshairStylePreferences.Save(currentPanel.settingsBaseline);
            currentPanel.ApplyToEditors();
            TallaFen.TS.Controls.MobileUIButtonEditor.NotifyCrosshairSettingsChanged();
        }

        /// <summary>
        /// Inactive labels turn grey (173, 173, 173); active ones turn white.
        /// </summary>
        private static void SetButtonTextColor(Button button, bool isInactive)
        {
            if (button == null)
                return;

            Text text = button.GetComponentInChildren<Text>(true);
            if (text != null)
                text.color = isInactive ? new Color32(173, 173, 173, 255) : Color.white;
        }

        private static void SetButtonLabel(Button button, string text)
        {
            if (button == null)
                return;

            Text label = button.GetComponentInChildren<Text>(true);
            if (label != null)
                label.text = text;
        }

        /// <summary>
        /// An apply label greys out when the draft matches the applied style for its half. A reset
        /// label greys out only when both the draft and the applied style are already at their
        /// defaults.
        /// </summary>
        private void UpdateActionButtonColors()
        {
            SetButtonTextColor(typeSelectButton, TypeSettingsEqual(style, appliedStyle));
            SetButtonTextColor(colorSelectButton, ColorSettingsEqual(style, appliedStyle));
            SetButtonTextColor(
                typeResetButton,
                IsTypeSettingsDefault(style) && IsTypeSettingsDefault(appliedStyle));
            SetButtonTextColor(
                colorResetButton,
                IsColorDefault(style) && IsColorDefault(appliedStyle));
        }

        /// <summary>
        /// True if the applied style differs from the baseline, or the draft differs from the
        /// applied style in either half.
        /// </summary>
        private bool HasPendingSettingsChanges()
        {
            return !StyleEqual(appliedStyle, settingsBaseline)
                || !TypeSettingsEqual(style, appliedStyle)
                || !ColorSettingsEqual(style, appliedStyle);
        }

        /// <summary>
        /// Compares floats approximately and booleans exactly; the colour is not part of this
        /// comparison.
        /// </summary>
        private static bool TypeSettingsEqual(CrosshairStyle left, CrosshairStyle right)
        {
            return Mathf.Approximately(left.PointSize, right.PointSize)
                && left.LinesEnabled == right.LinesEnabled
                && Mathf.Approximately(left.LineThickness, right.LineThickness)
                && Mathf.Approximately(left.LineLength, right.LineLength)
                && Mathf.Approximately(left.LineGap, right.LineGap)
                && left.IsDynamic == right.IsDynamic;
        }

        /// <summary>
        /// Compares parsed colours rather than strings, so "#ff0000" matches "#FF0000FF". If either
        /// string fails to parse, the result is false, so an unparsable colour always counts as
        /// changed, even against an identical string.
        /// </summary>
        private static bool ColorSettingsEqual(CrosshairStyle left, CrosshairStyle right)
        {
            Color leftColor;
            Color rightColor;
            return ColorUtility.TryParseHtmlString(left.HexColor, out leftColor)
                && ColorUtility.TryParseHtmlString(right.HexColor, out rightColor)
                && leftColor == rightColor;
        }

        private static bool StyleEqual(CrosshairStyle left, CrosshairStyle right)
        {
            return TypeSettingsEqual(left, right) && ColorSettingsEqual(left, right);
        }

        /// <summary>
        /// Compares against a freshly constructed default style on every call.
        /// </summary>
        private static bool IsTypeSettingsDefault(CrosshairStyle candidate)
        {
            return TypeSettingsEqual(candidate, new CrosshairStyle());
        }

        private static bool IsColorDefault(CrosshairStyle candidate)
        {
            return ColorSettingsEqual(candidate, new CrosshairStyle());
        }

        /// <summary>
        /// Copies the six shape fields and leaves HexColor alone; this is the shape half used by
        /// apply, discard and reset.
        /// </summary>
        private static void CopyTypeSettings(CrosshairStyle source, CrosshairStyle destination)
        {
            destination.PointSize = source.PointSize;
            destination.LinesEnabled = source.LinesEnabled;
            destination.LineThickness = source.LineThickness;
            destination.LineLength = source.LineLength;
            destination.LineGap = source.LineGap;
            destination.IsDynamic = source.IsDynamic;
        }

        public static bool HasUnappliedSettingsChanges
        {
            // False when no panel exists.
            get { return currentPanel != null && currentPanel.HasPendingSettingsChanges(); }
        }

        public static bool IsCurrentStyleDefault
        {
            get
            {
                // True when no panel exists. Otherwise both the applied style and the draft must
                // equal the defaults in shape and colour.
                return currentPanel == null
                    || (StyleEqual(currentPanel.appliedStyle, new CrosshairStyle())
                        && StyleEqual(currentPanel.style, new CrosshairStyle()));
            }
        }

        /// <summary>
        /// Releases the sidebar hide only if this panel requested it. The flag is cleared so Update
        /// can request again after the panel is re-enabled.
        /// </summary>
        private void OnDisable()
        {
            if (!pauseSidebarHideRequested)
                return;

            pauseSidebarHideRequested = false;
            InGameUI.GetActiveInstance()?.SetPauseSidebarHiddenForCustomization(this, false);
        }

        /// <summary>
        /// Releases any hide request, then restores the scene textures before destroying the
        /// generated ones. It removes the palette listener from every trigger entry, destroys the
        /// EventTrigger only if this panel added it, and unbinds every control listener added in
        /// BindControls.
        /// </summary>
        private void OnDestroy()
        {
            if (pauseSidebarHideRequested)
                InGameUI.GetActiveInstance()?.SetPauseSidebarHiddenForCustomization(this, false);
            if (colorPaletteImage != null)
                colorPaletteImage.texture = originalPaletteTexture;
            if (colorPaletteTexture != null)
                Destroy(colorPaletteTexture);
            if (hueSliderPreview != null)
                hueSliderPreview.texture = originalHueTexture;
            if (hueSliderTexture != null)
                Destroy(hueSliderTexture);

            if (paletteEventTrigger != null)
            {
                foreach (EventTrigger.Entry entry in paletteEventTrigger.triggers)
                    entry.callback.RemoveListener(HandlePalettePointer);
                if (ownsPaletteEventTrigger)
                    Destroy(paletteEventTrigger);
            }

            if (pointSizeSlider != null)
                pointSizeSlider.onValueChanged.RemoveListener(OnPointSizeChanged);
            if (thicknessSlider != null)
                thicknessSlider.onValueChanged.RemoveListener(OnThicknessChanged);
            if (lengthSlider != null)
                lengthSlider.onValueChanged.RemoveListener(OnLengthChanged);
            if (gapSlider != null)
                gapSlider.onValueChanged.RemoveListener(OnGapChanged);
            if (pointSizeInput != null)
                pointSizeInput.onEndEdit.RemoveListener(OnPointSizeInputChanged);
            if (thicknessInput != null)
                thicknessInput.onEndEdit.RemoveListener(OnThicknessInputChanged);
            if (lengthInput != null)
                lengthInput.onEndEdit.RemoveListener(OnLengthInputChanged);
            if (gapInput != null)
                gapInput.onEndEdit.RemoveListener(OnGapInputChanged);
            if (linesToggle != null)
                linesToggle.onValueChanged.RemoveListener(OnLinesChanged);
            if (dynamicModeButton != null)
                dynamicModeButton.onClick.RemoveListener(OnDynamicButtonClicked);
            if (hueSlider != null)
                hueSlider.onValueChanged.RemoveListener(OnHueChanged);
            if (alphaSlider != null)
                alphaSlider.onValueChanged.RemoveListener(OnAlphaChanged);
            if (hexInput != null)
                hexInput.onEndEdit.RemoveListener(OnColorChanged);
            if (alphaInput != null)
                alphaInput.onEndEdit.RemoveListener(OnAlphaInputChanged);
            if (typeCloseButton != null)
                typeCloseButton.onClick.RemoveListener(CloseTypeEditor);
            if (colorCloseButton != null)
                colorCloseButton.onClick.RemoveListener(CloseColorEditor);
            if (openTypeEditorButton != null)
                openTypeEditorButton.onClick.RemoveListener(OpenTypeEditor);
            if (openColorEditorButton != null)
                openColorEditorButton.onClick.RemoveListener(OpenColorEditor);
            if (typeResetButton != null)
                typeResetButton.onClick.RemoveListener(ResetTypeStyle);
            if (colorResetButton != null)
                colorResetButton.onClick.RemoveListener(ResetColorStyle);
            if (typeSelectButton != null)
                typeSelectButton.onClick.RemoveListener(ApplyTypeStyle);
            if (colorSelectButton != null)
                colorSelectButton.onClick.RemoveListener(ApplyColorStyle);

            // Clears the static reference only if no other panel has replaced it since.
            if (currentPanel == this)
                currentPanel = null;
        }
    }
}
