/*
 * Lays out and colours a UI crosshair made of four line panels and a centre point, using a style
 * loaded from CrosshairStylePreferences. A static registry of enabled instances lets
 * ApplySavedStyle restyle every live crosshair at once. SetSettings saves a new style and applies
 * it locally. Each apply rebuilds the settings from the style, then sizes the lines, offsets them
 * from the centre and tints every Image under them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class Crosshair : MonoBehaviour
    {
        [SerializeField] private RectTransform _topAccuracyPanel;
        [SerializeField] private RectTransform _bottomAccuracyPanel;
        [SerializeField] private RectTransform _rightAccuracyPanel;
        [SerializeField] private RectTransform _leftAccuracyPanel;
        [SerializeField] private RectTransform _centerPoint;
        /// <summary>
        /// Shared by all instances. Entries are added in OnEnable and removed in OnDisable, so only
        /// enabled crosshairs receive ApplySavedStyle.
        /// </summary>
        private static readonly List<Crosshair> ActiveCrosshairs = new List<Crosshair>();

        private CrosshairSettings _settings = new CrosshairSettings();

        private void OnEnable()
        {
            // Guards against a duplicate entry, which would make ApplySavedStyle restyle the same
            // crosshair twice.
            if (!ActiveCrosshairs.Contains(this))
            {
                ActiveCrosshairs.Add(this);
            }
            // Panels must be resolved before styling, because ApplyStyle reads the fields that
            // ResolvePanels fills.
            ResolvePanels();
            ApplyStyle(CrosshairStylePreferences.Load());
        }

        private void OnDisable()
        {
            ActiveCrosshairs.Remove(this);
        }

        public static void ApplySavedStyle(CrosshairStyle style)
        {
            // Runs backwards so RemoveAt does not skip the next entry. The null test also catches
            // destroyed objects through Unity's equality check.
            for (int i = ActiveCrosshairs.Count - 1; i >= 0; i--)
            {
                Crosshair crosshair = ActiveCrosshairs[i];
                if (crosshair == null)
                {
                    ActiveCrosshairs.RemoveAt(i);
                    continue;
                }

                crosshair.ApplyStyle(style);
            }
        }

        /// <summary>
        /// Always false when lines are disabled, whatever the dynamic flag says.
        /// </summary>
        public bool IsDynamic { get => _settings.LineEnabled && _settings.IsDynamic; }
        public RectTransform TopAccuracyPanel { get => _topAccuracyPanel; }
        public RectTransform BottomAccuracyPanel { get => _bottomAccuracyPanel; }
        public RectTransform RightAccuracyPanel { get => _rightAccuracyPanel; }
        public RectTransform LeftAccuracyPanel { get => _leftAccuracyPanel; }
        public RectTransform CenterPoint { get => _centerPoint; }

        public void SetSettings(CrosshairSettings settings)
        {
            if (settings == null)
            {
                Debug.LogError("Crosshair settings cannot be null", this);
                return;
            }

            _settings = settings;
            // Both the save and the apply go through ToStyle, and so through Validate. ApplyStyle
            // then rebuilds _settings from that style, so the stored settings end up as the
            // round-tripped values, not the passed object.
            CrosshairStylePreferences.Save(_settings.ToStyle());
            ApplyStyle(_settings.ToStyle());
        }

        private void ApplyStyle(CrosshairStyle style)
        {
            _settings = CrosshairSettings.FromStyle(style);
            ApplyLineSettings(_topAccuracyPanel);
            ApplyLineSettings(_bottomAccuracyPanel);
            ApplyLineSettings(_rightAccuracyPanel);
            ApplyLineSettings(_leftAccuracyPanel);
            ApplyCenterSettings(_centerPoint);
            SetColor(_settings.HexCode);
        }

        private void ResolvePanels()
        {
            _topAccuracyPanel = FindPanel(_topAccuracyPanel, "TopAccuracyPoint");
            _bottomAccuracyPanel = FindPanel(_bottomAccuracyPanel, "BottomAccuracyPoint");
            _leftAccuracyPanel = FindPanel(_leftAccuracyPanel, "LeftAccuracyPoint");
            _rightAccuracyPanel = FindPanel(_rightAccuracyPanel, "RightAccuracyPoint");
            _centerPoint = FindPanel(_centerPoint, "CenterPoint");
        }

        /// <summary>
        /// A serialized reference wins. Otherwise the first transform, in hierarchy order, whose
        /// name matches case-insensitively is used. The search includes inactive objects and this
        /// object itself.
        /// </summary>
        private RectTransform FindPanel(RectTransform assignedPanel, string panelName)
        {
            if (assignedPanel != null)
            {
                return assignedPanel;
            }

            RectTransform[] panels = GetComponentsInChildren<RectTransform>(true);
            for (int i = 0; i < panels.Length; i++)
            {
                if (string.Equals(panels[i].name, panelName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return panels[i];
                }
            }

            Debug.LogError($"Crosshair panel '{panelName}' is not assigned or found under '{name}'.", this);
            return null;
        }

        private void ApplyLineSettings(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                Debug.LogError("A crosshair line panel is not assigned", this);
                return;
            }

            rectTransform.gameObject.SetActive(_settings.LineEnabled);
            rectTransform.localPosition = Vector3.zero;
            rectTransform.pivot = new Vector2(0.5f, 0f);
            // Width comes from the thickness and height from the length, so each panel is a bar
            // that grows away from its pivot.
            rectTransform.sizeDelta = new Vector2(_settings.LineThickness, _settings.LineLength);
            // A negative pivot y pushes the bar's base away from the centre by LineOffset.
            // Example: offset 3 and length 7 give a pivot of -3/7 ≈ -0.43, so with localPosition
            // at zero the bar starts 3 units out. Mathf.Max keeps lengths below 1 from dividing by
            // a tiny or zero value.
            rectTransform.pivot = new Vector2(0.5f, -1 * _settings.LineOffset / Mathf.Max(1f, _settings.LineLength));
        }

        private void ApplyCenterSettings(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                Debug.LogError("The crosshair center point is not assigned", this);
                return;
            }

            rectTransform.gameObject.SetActive(_settings.IsPointEnabled);
            rectTransform.localPosition = Vector3.zero;
            rectTransform.sizeDelta = new Vector2(_settings.PointSize, _settings.PointSize);
        }

        private void SetColor(string htmlColor)
        {
            // On a parse failure the colours stay as they were, even though ApplyStyle has already
            // changed the geometry.
            if (!ColorUtility.TryParseHtmlString(htmlColor, out Color color))
            {
                Debug.LogError($"Can't parse {htmlColor}");
                return;
            }
            SetImageColor(_topAccuracyPanel, color);
            SetImageColor(_bottomAccuracyPanel, color);
            SetImageColor(_rightAccuracyPanel, color);
            SetImageColor(_leftAccuracyPanel, color);
            SetImageColor(_centerPoint, color);
        }

        private void SetImageColor(RectTransform rectTransform, Color color)
        {
            if (rectTransform == null)
            {
                return;
            }

            // Includes nested and inactive Images, so decorations such as outlines under a panel
            // get the same tint.
            Image[] images = rectTransform.GetComponentsInChildren<Image>(true);
            if (images.Length == 0)
            {
                Debug.LogError($"Crosshair panel '{rectTransform.name}' is missing an Image component", rectTransform);
                return;
            }

            for (int i = 0; i < images.Length; i++)
            {
                images[i].color = color;
            }
        }
    }
}
