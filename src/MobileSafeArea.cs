/*
 * Stretches a RectTransform over the part of the screen given by Screen.safeArea by setting its
 * anchors to safe-area fractions between 0 and 1 and zeroing its offsets; the horizontal, top and
 * bottom adjustments can each be switched off.
 */
using UnityEngine;

/// <summary>
/// Вписывает RectTransform в безопасную область экрана (Screen.safeArea).
/// Применяется к корневой панели внутри Canvas; отдельно включаются верхний,
/// нижний и боковые отступы.
/// </summary>
public static class MobileSafeArea
{
    public static void Apply(RectTransform rect, bool applyTop = true, bool applyBottom = true, bool applyHorizontal = true)
    {
        if (rect == null) return;

        var canvas = rect.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        Rect safe = Screen.safeArea;
        var canvasRect = canvas.transform as RectTransform;
        if (canvasRect == null) return;

        Vector2 anchorMin = Vector2.zero;
        Vector2 anchorMax = Vector2.one;

        if (applyHorizontal && Screen.width > 0)
        {
            // Example: width 2400 with safe xMin 132 and xMax 2268 gives anchors 0.055 and 0.945.
            anchorMin.x = safe.xMin / Screen.width;
            anchorMax.x = safe.xMax / Screen.width;
        }

        // A disabled edge keeps its full-stretch anchor value of 0 or 1.
        if (applyTop && Screen.height > 0)
            anchorMax.y = safe.yMax / Screen.height;

        if (applyBottom && Screen.height > 0)
            anchorMin.y = safe.yMin / Screen.height;

        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        // Zero offsets put the rect's edges exactly on its anchors.
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
