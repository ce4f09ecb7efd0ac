/*
 * Serializable crosshair settings that convert to and from CrosshairStyle. LineOffset maps to the
 * style's LineGap. The point toggle has no field of its own in the style and is encoded by
 * PointSize being above zero.
 */
using System;
using UnityEngine;

namespace TallaFen.TS.UI
{
    [Serializable]
    public sealed class CrosshairSettings
    {
        public bool LineEnabled = true;
        public bool IsDynamic = true;
        public float LineThickness = 2f;
        public float LineLength = 7f;
        public float LineOffset = 3f;
        public bool IsPointEnabled = true;
        public float PointSize = 4f;
        public string HexCode = "#3BFF46FF";

        /// <summary>
        /// Point visibility is derived, not stored. Example: a style with PointSize 0 yields
        /// IsPointEnabled false and PointSize 0.
        /// </summary>
        public static CrosshairSettings FromStyle(CrosshairStyle style)
        {
            return new CrosshairSettings
            {
                LineEnabled = style.LinesEnabled,
                IsDynamic = style.IsDynamic,
                LineThickness = style.LineThickness,
                LineLength = style.LineLength,
                LineOffset = style.LineGap,
                IsPointEnabled = style.PointSize > 0f,
                PointSize = style.PointSize,
                HexCode = style.HexColor
            };
        }

        public CrosshairStyle ToStyle()
        {
            CrosshairStyle style = new CrosshairStyle
            {
                LinesEnabled = LineEnabled,
                IsDynamic = IsDynamic,
                LineThickness = LineThickness,
                LineLength = LineLength,
                LineGap = LineOffset
            };
            // A disabled point is saved as size 0, so its size is lost on a round trip. Settings
            // with PointSize 4 and the point disabled come back as size 0.
            style.PointSize = IsPointEnabled ? PointSize : 0f;
            style.HexColor = HexCode;
            // The returned style has already passed the style's own Validate, and the result of
            // that call is what gets saved and applied.
            style.Validate();
            return style;
        }
    }
}
