// PopupCanvasManager.cs - Singleton для управления Canvas для попапов получения лута
using UnityEngine;
using UnityEngine.UI;

public class PopupCanvasManager : MonoBehaviour
{
    private static PopupCanvasManager instance;
    public static PopupCanvasManager Instance
    {
        get
        {
            // Created lazily on first access and kept across scene loads. After the object is
            // destroyed it compares equal to null, so the next access builds a new one.
            if (instance == null)
            {
                var go = new GameObject("PopupCanvas");
                instance = go.AddComponent<PopupCanvasManager>();
                instance.Initialize();
                DontDestroyOnLoad(go);
            }
            return instance;
        }
    }
    
    private Canvas popupCanvas;

    private void Initialize()
    {
        // Создаем Canvas для UI попапов
        popupCanvas = gameObject.AddComponent<Canvas>();
        popupCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Draws above overlay canvases that use a lower sorting order.
        popupCanvas.sortingOrder = 999; // Наивысший приоритет
        
        // Добавляем CanvasScaler для правильного размера UI
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // UI is scaled relative to a 1920x1080 layout.
        scaler.referenceResolution = new Vector2(1920, 1080);
        
        // Добавляем GraphicRaycaster для взаимодействия с попапами
        gameObject.AddComponent<GraphicRaycaster>();
    }

    public Canvas GetPopupCanvas()
    {
        return popupCanvas;
    }
}
