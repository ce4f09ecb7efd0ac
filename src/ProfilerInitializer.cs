/*
 * On Awake, when no ResourceProfiler exists yet, builds its UI in code: a canvas, a dark panel
 * holding a TextMeshPro text, a corner toggle button, and a ResourceProfiler object wired to that
 * text. The canvas is either a new screen-space overlay one or the first Canvas found in the
 * scene. The button tells short presses from long ones using the PointerDown time shared by two
 * lambdas. The profiler object, and the new canvas when it is a root, are kept across scene loads,
 * so later initializers find the profiler and only log.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

public class ProfilerInitializer : MonoBehaviour
{
    [SerializeField] private Font profilerFont;
    
    [System.Obsolete]
    private void Awake()
    {
        // The search spans all loaded scenes, including objects kept by DontDestroyOnLoad, so a
        // profiler kept from an earlier scene stops a second one from being built.
        if (FindFirstObjectByType<ResourceProfiler>() == null)
        {
            Debug.Log("📊 Создаю ResourceProfiler...");
            
            // 1. Создаём Canvas
            Canvas canvas = null;
            // Created before the scene search, so the search can return this same object. That
            // case is treated as no existing canvas, and this canvas gets its scaler and
            // raycaster.
            GameObject canvasObj = new GameObject("ProfilerCanvas");
            canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            
            // Ищем существующий Canvas в сцене
            Canvas existingCanvas = FindFirstObjectByType<Canvas>();
            if (existingCanvas != null && existingCanvas.gameObject != canvasObj)
            {
                // Используем существующий Canvas
                canvas = existingCanvas;
            }
            else
            {
                // Создаём новый Canvas и настраиваем
                CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Scales the UI against a 1920x1080 reference, so the sizes below are in reference
                // units.
                scaler.referenceResolution = new Vector2(1920, 1080);
                canvasObj.AddComponent<GraphicRaycaster>();
                
                canvas.sortingOrder = 9999;
            }
            
            // 2. Создаём фон
            GameObject bgObj = new GameObject("ProfilerBackground");
            bgObj.transform.SetParent(canvas.transform, false);
            
            RectTransform bgRect = bgObj.AddComponent<RectTransform>();
            bgRect.anchorMin = new Vector2(0f, 0f); // Левый нижний угол
            bgRect.anchorMax = new Vector2(0f, 0f);
            bgRect.pivot = new Vector2(0f, 0f); // Точка вращения внизу слева
            bgRect.anchoredPosition = new Vector2(10f, -10f); // Смещение от левого угла
            // The panel is 450x500 reference units, anchored and pivoted at the bottom-left
            // corner.
            bgRect.sizeDelta = new Vector2(450f, 500f); // Размер
            
            Image bgImage = bgObj.AddComponent<Image>();
            bgImage.color = new Color(0, 0, 0, 0.7f);
            // Not a raycast target, so the panel does not catch taps meant for the UI beneath it.
            bgImage.raycastTarget = false;
            
            // 3. Создаём текст (TextMeshPro)
            GameObject textObj = new GameObject("ProfilerText");
            textObj.transform.SetParent(bgObj.transform, false);
            
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // Insets the text 10 units on every side, leaving a 430x480 area inside the panel.
            textRect.offsetMin = new Vector2(10f, 10f);
            textRect.offsetMax = new Vector2(-10f, -10f);
            
            TextMeshProUGUI profilerText = textObj.AddComponent<TextMeshProUGUI>();
            profilerText.fontSize = 36;
            profilerText.color = Color.green;
            profilerText.alignment = TextAlignmentOptions.TopLeft;
            profilerText.text = "Инициализация...";
            profilerText.enableWordWrapping = true; // Включаем перенос
            profilerText.raycastTarget = false;
            
            // Настройки для масштабирования текста
            profilerText.enableAutoSizing = true;
            // With auto sizing on, TextMeshPro picks a size between 18 and 60 that fits the inset
            // area, so the fontSize of 36 set above is only a starting value.
            profilerText.fontSizeMin = 18;
            profilerText.fontSizeMax = 60;
            
            // Добавим LayoutElement для расчета размера
            LayoutElement layout = textObj.AddComponent<LayoutElement>();
            layout.preferredWidth = 500; // Ширина текста
            layout.preferredHeight = 600; // Высота текста
            
            Debug.Log("✅ TextMeshPro автоматически используется для профайлера");
            profilerText.text = "Инициализация...";
            profilerText.enableWordWrapping = true;
            
            // 4. Создаём кнопку переключения профайлера (для мобильных устройств)
            GameObject toggleButtonObj = new GameObject("ProfilerToggleButton");
            toggleButtonObj.transform.SetParent(canvas.transform, false);
            
            RectTransform toggleButtonRect = toggleButtonObj.AddComponent<RectTransform>();
            toggleButtonRect.anchorMin = new Vector2(1f, 1f); // Правый верхний угол
            toggleButtonRect.anchorMax = new Vector2(1f, 1f);
            toggleButtonRect.pivot = new Vector2(1f, 1f); // Точка вращения
            // Places the button in the top-right corner, 80x60 units in size and 10 units in from
            // both edges.
            toggleButtonRect.anchoredPosition = new Vector2(-10f, -10f);
            toggleButtonRect.sizeDelta = new Vector2(80f, 60f);
            
            Image toggleButtonImage = toggleButtonObj.AddComponent<Image>();
            toggleButtonImage.color = new Color(0.2f, 0.2f, 0.2f, 0.8f);
            
            Button toggleButton = toggleButtonObj.AddComponent<Button>();
            // Targets the image so the Button tints it on press. The presses themselves are
            // handled by the EventTrigger below.
            toggleButton.targetGraphic = toggleButtonImage;
            
            // Добавляем текст на кнопку
            GameObject buttonTextObj = new GameObject("Text");
            buttonTextObj.transform.SetParent(toggleButtonObj.transform, false);
            
            RectTransform buttonTextRect = buttonTextObj.AddComponent<RectTransform>();
            buttonTextRect.anchorMin = Vector2.zero;
            buttonTextRect.anchorMax = Vector2.one;
            buttonTextRect.offsetMin = Vector2.zero;
            buttonTextRect.offsetMax = Vector2.zero;
            
            TextMeshProUGUI buttonText = buttonTextObj.AddComponent<TextMeshProUGUI>();
            buttonText.text = "📊";
            buttonText.fontSize = 28;
            buttonText.raycastTarget = false;
            buttonText.alignment = TextAlignmentOptions.Center;
            buttonText.color = Color.green;
            
            // Переменные для отслеживания длительного нажатия
            float pressStartTime = 0f;
            // Presses longer than 0.7 s count as long; exactly 0.7 s is still short because the
            // check is strict.
            float longPressThreshold = 0.7f; // 700 мс для длительного нажатия
            
            // Добавляем обработчик нажатия (EventTrigger для мобильных устройств)
            EventTrigger trigger = toggleButtonObj.AddComponent<EventTrigger>();
            
            // Обработчик нажатия кнопки - записываем время
            EventTrigger.Entry pointerDownEntry = new EventTrigger.Entry();
            pointerDownEntry.eventID = EventTriggerType.PointerDown;
            pointerDownEntry.callback.AddListener((data) => { 
                // Written into the local that both lambdas capture, so the release handler reads
                // the time of the latest press on this button.
                pressStartTime = Time.unscaledTime; 
            });
            trigger.triggers.Add(pointerDownEntry);
            
            // Обработчик отпускания кнопки - проверяем длительность нажатия
            EventTrigger.Entry pointerUpEntry = new EventTrigger.Entry();
            pointerUpEntry.eventID = EventTriggerType.PointerUp;
            pointerUpEntry.callback.AddListener((data) => {
                // For example, down at 5.0 s and up at 5.3 s gives 0.3 s and switches mode, while
                // up at 6.0 s gives 1.0 s and hides the profiler.
                float pressDuration = Time.unscaledTime - pressStartTime;
                
                // Reads the static instance at release time rather than the local profiler, and
                // does nothing when it is null.
                if (ResourceProfiler.instance != null)
                {
                    ResourceProfiler activeProfiler = ResourceProfiler.instance;
                    
                    if (pressDuration > longPressThreshold)
                    {
                        // Длительное нажатие - сворачиваем профайлер
                        activeProfiler.SetProfilerActive(false);
                    }
                    else
                    {
                        // Короткое нажатие - переключаем режимы отображения
                        activeProfiler.NextProfilerMode();
                    }
                }
            });
            trigger.triggers.Add(pointerUpEntry);
            
            Debug.Log("✅ Кнопка профайлера создана для мобильных устройств");
            
            // 5. Создаём компонент с тем же Canvas как parent
            GameObject profilerObj = new GameObject("ResourceProfiler");
            // Parented without passing worldPositionStays false, so the localPosition reset on the
            // next line puts it at the canvas origin.
            profilerObj.transform.SetParent(canvas.transform);
            profilerObj.transform.localPosition = Vector3.zero;
            
            ResourceProfiler profiler = profilerObj.AddComponent<ResourceProfiler>();
            // AddComponent has already run the profiler's Awake on this active object, so these
            // fields are set after its Awake but before its Start.
            profiler.profilerText = profilerText;
            profiler.showProfiler = true;
            profiler.updateInterval = 0.5f;
            
            // Обязательно добавляем в DontDestroyOnLoad
            DontDestroyOnLoad(profilerObj);
            // DontDestroyOnLoad applies only to root objects, so the canvas is kept across scenes
            // only when it was created here and has no parent.
            if (canvas.gameObject == canvasObj && canvas.transform.parent == null)
            {
                DontDestroyOnLoad(canvas.gameObject);
            }
            
            // Устанавливаем высокий sorting order для отображения поверх всего
            if (canvas.gameObject == canvasObj)
            {
                // Only the canvas created here is raised to the top; a reused scene canvas keeps
                // its own sorting order.
                canvas.sortingOrder = 9999;
            }
            
            Debug.Log("✅ ResourceProfiler инициализирован полностью!");
            Debug.Log("✅ Профайлер добавлен в DontDestroyOnLoad");
            Debug.Log("📊 Нажимайте P в игре для переключения видимости профайлера.");
        }
        else
        {
            Debug.Log("✅ ResourceProfiler уже существует в сцене.");
        }
    }
}
