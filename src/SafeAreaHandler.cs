using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Автоматически регулирует safe area для всего UI
/// Добавляет левый отступ для боковой панели и основного контента
/// </summary>
public class SafeAreaHandler : MonoBehaviour
{
    [SerializeField] private RectTransform sidebarPanel;    // Боковая панель (sidebar menu)
    [SerializeField] private RectTransform contentPanel;    // Основной контент (content)

    private float leftInset;

    /// <summary>
    /// Anchors are fixed before the inset is applied so the buttons stretch with the widened
    /// sidebar.
    /// </summary>
    private void Start()
    {
        FixSidebarButtonAnchors();
        // Runs once from Start, so a safe area that changes later is not reapplied, and a second
        // call would add the inset again.
        ApplySafeArea();
    }

    private void FixSidebarButtonAnchors()
    {
        // Исправляем якоря кнопок в sidebar чтобы они растягивались по горизонтали
        if (sidebarPanel == null) return;

        Button[] buttons = sidebarPanel.GetComponentsInChildren<Button>();
        foreach (var btn in buttons)
        {
            RectTransform btnRect = btn.GetComponent<RectTransform>();
            if (btnRect == null) continue;

            // Устанавливаем anchorMin и anchorMax чтобы растягивались по ширине sidebar
            Vector2 anchorMin = btnRect.anchorMin;
            Vector2 anchorMax = btnRect.anchorMax;

            // Горизонтальное растягивание: anchorMin.x = 0, anchorMax.x = 1
            anchorMin.x = 0f;
            anchorMax.x = 1f;

            btnRect.anchorMin = anchorMin;
            btnRect.anchorMax = anchorMax;

            // Убираем margins по X (они должны быть 0)
            Vector2 offsetMin = btnRect.offsetMin;
            Vector2 offsetMax = btnRect.offsetMax;
            offsetMin.x = 0f;
            offsetMax.x = 0f;
            btnRect.offsetMin = offsetMin;
            btnRect.offsetMax = offsetMax;

            Debug.Log($"[SafeAreaHandler] Fixed button '{btn.name}' anchors to stretch horizontally");
        }
    }

    private void ApplySafeArea()
    {
        Rect safeArea = Screen.safeArea;

        // Получаем левый inset (отступ слева от края экрана)
        leftInset = safeArea.x;

        // Находим Canvas для конвертации экранных координат в UI координаты
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            Debug.LogError("SafeAreaHandler: Canvas not found!");
            return;
        }

        float scaleFactor = canvas.scaleFactor;
        // Converts pixels to canvas units. For example, 88 px at scale 2 gives 44.
        float uiSafeAreaInset = leftInset / scaleFactor;  // Конвертируем в UI единицы

        Debug.Log($"[SafeAreaHandler] Screen.safeArea: {safeArea}");
        Debug.Log($"[SafeAreaHandler] Left Inset (px): {leftInset} | Scale: {scaleFactor} | Inset (UI): {uiSafeAreaInset}");

        // Применяем отступ к Sidebar
        if (sidebarPanel != null)
        {
            Vector2 sidebarOffsetMax = sidebarPanel.offsetMax;
            Vector2 sidebarOffsetMin = sidebarPanel.offsetMin;

            // Добавляем левый отступ: увеличиваем offsetMax.x
            sidebarOffsetMax.x += uiSafeAreaInset;

            sidebarPanel.offsetMax = sidebarOffsetMax;

            Debug.Log($"[SafeAreaHandler] Sidebar offsetMin: {sidebarOffsetMin} → offsetMax: {sidebarOffsetMax}");
            Debug.Log($"[SafeAreaHandler] Sidebar new size: {sidebarPanel.rect.width}x{sidebarPanel.rect.height}");
        }
        else
        {
            Debug.LogWarning("SafeAreaHandler: Sidebar Panel not assigned!");
        }

        // Применяем отступ к Content
        if (contentPanel != null)
        {
            Vector2 contentOffsetMin = contentPanel.offsetMin;
            Vector2 contentOffsetMax = contentPanel.offsetMax;

            // Добавляем левый отступ: увеличиваем offsetMin.x
            // Это сужит панель СЛЕВА, оставляя ПРАВЫЙ край там же где был
            contentOffsetMin.x += uiSafeAreaInset;

            contentPanel.offsetMin = contentOffsetMin;

            Debug.Log($"[SafeAreaHandler] Content offsetMin: {contentOffsetMin} → offsetMax: {contentOffsetMax}");
            Debug.Log($"[SafeAreaHandler] Content new size: {contentPanel.rect.width}x{contentPanel.rect.height}");
        }
        else
        {
            Debug.LogWarning("SafeAreaHandler: Content Panel not assigned!");
        }
    }
}
