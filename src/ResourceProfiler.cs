/*
 * Shows a performance overlay in one persistent instance. Update counts frames, and once per
 * updateInterval it recomputes FPS, managed memory and scene counts, then writes the text for the
 * current mode. The P key steps through modeOrder. Visibility is set through a CanvasGroup alpha
 * on profilerText, which is added on demand. SetProfilerActive instead turns off the whole text
 * object.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using System.Collections.Generic;
using System;
using TallaFen.TS.Controls;
using System.Linq;

/// <summary>
/// Простой профайлер производительности для отображения FPS и ресурсов в UI
/// </summary>
public class ResourceProfiler : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to reach Awake; later copies destroy themselves.
    /// </summary>
    public static ResourceProfiler instance;

    public TextMeshProUGUI profilerText;

    /// <summary>
    /// Start clears this when profilerText is missing. The Basic and Extended displays then skip
    /// drawing, but the other modes do not check it.
    /// </summary>
    public bool showProfiler = true;
    /// <summary>
    /// Seconds between refreshes. It is also the divisor for FPS in CalculateMetrics.
    /// </summary>
    public float updateInterval = 0.5f;

    // Режимы профайлера: Hidden -> Basic -> Extended -> TopScripts -> Resources -> Map -> Hidden
    private ProfilerMode currentMode = ProfilerMode.Basic;
    
    // Порядок переключения режимов
    private readonly ProfilerMode[] modeOrder = new ProfilerMode[]
    {
        ProfilerMode.Basic,
        ProfilerMode.Extended,
        ProfilerMode.TopScripts,
        ProfilerMode.Resources,
        ProfilerMode.Map,
        ProfilerMode.Hidden
    };

    /// <summary>
    /// Accumulates frame time until it reaches updateInterval, then is reset together with
    /// frameCount.
    /// </summary>
    private float updateTimer = 0f;
    private int frameCount = 0;
    private float fps = 0f;
    private long usedMemory = 0;
    private long maxMemory = 0;
    private int activeGameObjects = 0;
    private int activeMeshes = 0;
    private int totalTriangles = 0;
    /// <summary>
    /// Position in modeOrder. It starts at 0 to match the initial Basic mode and must be changed
    /// together with currentMode.
    /// </summary>
    private int modeIndex = 0;

    private enum ProfilerMode
    {
        Hidden,          // ВЫКЛЮЧЕН - отключить профайлер
        Basic,           // Только FPS + память
        Extended,        // Полная инфо
        TopScripts,      // Топ скриптов
        Resources,       // Ресурсы
        Map              // Режим карты
    }

    void Awake()
    {
        // ГАРАНТИРУЕМ что есть только один экземпляр ResourceProfiler
        if (instance != null && instance != this)
        {
            Debug.LogWarning("⚠️ ResourceProfiler уже существует! Удаляю дубликат.");
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        
        // Assigned only after the duplicate check, so a destroyed copy never replaces the
        // surviving instance.
        instance = this;
        UnityEngine.Object.DontDestroyOnLoad(gameObject);  // 💡 CRITICAL: Сохраняем между сценами
        
        Debug.Log("✅ ResourceProfiler Awake - объект сохранён с DontDestroyOnLoad");
    }

    void Start()
    {
        // Проверяем что ссылка на profilerText установлена
        if (profilerText == null)
        {
            Debug.LogError("❌ ResourceProfiler: profilerText не привязан!");
            // With no text target the overlay is treated as off, and the CanvasGroup setup below
            // is skipped.
            showProfiler = false;
            return;
        }

        Debug.Log($"✅ ResourceProfiler Start - Text найден: {profilerText.gameObject.name}");
        
        // Убеждаемся что профайлер выглядит видимым в редакторе
        CanvasGroup cg = profilerText.GetComponent<CanvasGroup>();
        if (cg == null)
        {
            cg = profilerText.gameObject.AddComponent<CanvasGroup>();
        }
        // Applies the start-up visibility. Later changes go through UpdatePanelVisibility and
        // HidePanel.
        cg.alpha = showProfiler ? 1f : 0f;  // alpha = 0 когда скрыт
        
        Debug.Log("✅ Профайлер активирован и готов к работе");
    }

    void Update()
    {
        frameCount++;
        updateTimer += Time.deltaTime;

        if (updateTimer >= updateInterval)
        {
            // Metrics are recomputed before the switch so each display reads fresh values. They
            // are recomputed in Hidden mode as well, scene searches included.
            CalculateMetrics();
            
            switch (currentMode)
            {
                case ProfilerMode.Basic:
                    UpdateProfilerDisplay();
                    break;
                case ProfilerMode.Extended:
                    UpdateExtendedProfilerDisplay();
                    break;
                case ProfilerMode.TopScripts:
                    UpdateTopScriptsDisplay();
                    break;
                case ProfilerMode.Resources:
                    UpdateResourcesDisplay();
                    break;
                case ProfilerMode.Map:
                    UpdateMapDisplay();
                    break;
                case ProfilerMode.Hidden:
                    HidePanel();
                    break;
            }
            
            // Both counters restart together, so the next FPS value covers only the frames of the
            // new interval.
            frameCount = 0;
            updateTimer = 0f;
        }
        
        // Переключение режимов по кнопке P (используем работающий PlayerInputManager)
        if (PlayerInputManager.PcKeyDown(KeyCode.P))
        {
            NextProfilerMode();
        }
    }

    public void NextProfilerMode()
    {
        // Wraps at the end: from Hidden at index 5, (5 + 1) % 6 gives 0, which is Basic.
        modeIndex = (modeIndex + 1) % modeOrder.Length;
        currentMode = modeOrder[modeIndex];
        Debug.Log($"📊 Переключён режим профайлера: {currentMode}");
        UpdatePanelVisibility();
    }

    public void ToggleProfiler()
    {
        // Переключаемся между Hidden и Basic
        if (currentMode == ProfilerMode.Hidden)
        {
            // The index is aligned with the mode, so the next P press continues from Basic to
            // Extended.
            modeIndex = 0; // Basic
            currentMode = ProfilerMode.Basic;
        }
        else
        {
            // Pointing at the last entry means the next P press wraps to Basic.
            modeIndex = modeOrder.Length - 1; // Hidden
            currentMode = ProfilerMode.Hidden;
        }
        UpdatePanelVisibility();
    }

    /// <summary>
    /// Only changes alpha. The text itself is not refreshed until the next interval elapses.
    /// </summary>
    void UpdatePanelVisibility()
    {
        if (profilerText == null) return;
        
        CanvasGroup cg = profilerText.GetComponent<CanvasGroup>();
        if (cg == null)
        {
            cg = profilerText.gameObject.AddComponent<CanvasGroup>();
        }
        
        // alpha = 0 когда скрыт, alpha = 1 когда показан
        cg.alpha = currentMode == ProfilerMode.Hidden ? 0f : 1f;
    }

    /// <summary>
    /// Called on every refresh while in Hidden mode, so the panel stays transparent even if alpha
    /// is changed elsewhere.
    /// </summary>
    private void HidePanel()
    {
        if (profilerText == null) return;
        
        CanvasGroup cg = profilerText.GetComponent<CanvasGroup>();
        if (cg == null)
        {
            cg = profilerText.gameObject.AddComponent<CanvasGroup>();
        }
        
        cg.alpha = 0f;  // 💡 Полностью невидимый
    }

    void UpdateTopScriptsDisplay()
    {
        if (profilerText == null || currentMode == ProfilerMode.Hidden) return;

        profilerText.color = Color.cyan;
        
        // Searches the whole loaded scene on every refresh in this mode.
        MonoBehaviour[] scripts = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
        Dictionary<string, (int count, int methods)> scriptStats = new Dictionary<string, (int, int)>();

        foreach (var script in scripts)
        {
            Type type = script.GetType();
            // Skips engine, editor and TextMeshPro components. Types with no namespace are kept.
            if (type.Namespace != null && 
                (type.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) || 
                 type.Namespace.StartsWith("TMPro", StringComparison.Ordinal) || 
                 type.Namespace.StartsWith("UnityEditor", StringComparison.Ordinal) || 
                 type.Namespace.StartsWith("UnityEngine.UI", StringComparison.Ordinal)))
            {
                continue;
            }

            string typeName = type.Name;
            int methodCount = 0;

            // Type.GetMethod with only a name finds public methods, so non-public Update methods
            // add nothing here.
            if (type.GetMethod("Update") != null) methodCount++;
            if (type.GetMethod("FixedUpdate") != null) methodCount++;
            if (type.GetMethod("LateUpdate") != null) methodCount++;

            // GetMethods returns public methods, inherited ones included. Every method returning
            // IEnumerator is counted, whether or not it runs as a coroutine.
            var coroutines = type.GetMethods();
            foreach (var m in coroutines)
                if (m.ReturnType.Name == "IEnumerator") methodCount++;

            if (!scriptStats.ContainsKey(typeName))
                scriptStats[typeName] = (0, 0);
            
            // Totals are summed per instance. Two instances of a type with a public Update and one
            // IEnumerator method give (count 2, methods 4).
            scriptStats[typeName] = (scriptStats[typeName].count + 1, scriptStats[typeName].methods + methodCount);
        }

        var sorted = new List<KeyValuePair<string, (int count, int methods)>>(scriptStats);
        // Sorts by summed method count, highest first. List.Sort is unstable, so ties may swap
        // between refreshes.
        sorted.Sort((a, b) => b.Value.methods.CompareTo(a.Value.methods));

        string topScriptsStr = "<b>═══ НАГРУЗКА СКРИПТОВ ═══</b>\n";
        // Shows at most ten rows, or fewer if fewer types were found.
        int showCount = Mathf.Min(10, sorted.Count);
        for (int i = 0; i < showCount; i++)
        {
            var item = sorted[i];
            topScriptsStr += $"{item.Key}: экземпляров={item.Value.count}, методов={item.Value.methods}\n";
        }
        topScriptsStr += "<b>─────────────</b>\n<i>P — сменить режим</i>";

        profilerText.text = topScriptsStr;
    }

    void UpdateResourcesDisplay()
    {
        if (profilerText == null || currentMode == ProfilerMode.Hidden) return;

        profilerText.color = Color.yellow;

        string resourcesStr = $"<b>═══ RESOURCES ═══</b>\n" +
            $"Memory: {usedMemory} MB\n" +
            $"GameObjects: {activeGameObjects}\n" +
            $"Renderers: {activeMeshes}\n" +
            $"Triangles: {totalTriangles:N0}\n" +
            $"<b>─────────────</b>\n<i>Press P to next mode</i>";

        profilerText.text = resourcesStr;
    }

    void UpdateMapDisplay()
    {
        if (profilerText == null || currentMode == ProfilerMode.Hidden) return;

        profilerText.color = Color.green;

        // SystemInfo.batteryLevel is -1 where the platform reports no battery, which shows as
        // -100%.
        string mapStr = $"<b>═══ MAP INFO ═══</b>\n" +
            $"Scene: {SceneManager.GetActiveScene().name}\n" +
            $"Platform: {Application.platform}\n" +
            $"Battery: {Mathf.RoundToInt(SystemInfo.batteryLevel * 100f)}%\n" +
            $"<b>─────────────</b>\n<i>Press P to next mode</i>";

        profilerText.text = mapStr;
    }

    void UpdateExtendedProfilerDisplay()
    {
        if (profilerText == null || !showProfiler) return;

        Color color = Color.green;
        // FPS below 30 shows red, 30 to below 45 yellow, and 45 or more green. For example, 40
        // shows yellow.
        if (fps < 30f) color = Color.red;
        else if (fps < 45f) color = Color.yellow;

        profilerText.color = color;

        string profileText = $"<b>═══ EXTENDED PROFILER ═══</b>\n" +
            $"<b>FPS:</b> {fps:F1}\n" +
            $"<b>─────────────────────</b>\n" +
            $"<b>RESOURCES:</b>\n" +
            $"  Memory: {usedMemory} MB\n" +
            $"  GameObjects: {activeGameObjects}\n" +
            $"  Renderers: {activeMeshes}\n" +
            $"  Triangles: {totalTriangles:N0}\n" +
            $"<b>─────────────────────</b>\n" +
            $"<b>SCENE:</b>\n" +
            $"  Platform: {Application.platform}\n" +
            $"  Battery: {Mathf.RoundToInt(SystemInfo.batteryLevel * 100f)}%\n" +
            $"<b>─────────────────────</b>\n" +
            $"<b>SCRIPTS:</b>\n" +
            $"  MonoBehaviours: {UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Length}\n" +
            $"<b>─────────────────────</b>\n" +
            $"<i>Press P to switch modes</i>";

        profilerText.text = profileText;
    }

    void CalculateMetrics()
    {
        // 31 frames over a 0.5 s interval give 62. Because the timer can overshoot the interval,
        // this is an approximation.
        fps = frameCount / updateInterval;

        // Managed heap only, in whole megabytes by integer division. For example, 1.9 MB shows as
        // 1.
        usedMemory = GC.GetTotalMemory(false) / (1024 * 1024);
        maxMemory = GC.GetTotalMemory(false) / (1024 * 1024);

        // By default FindObjectsByType leaves out inactive objects.
        activeGameObjects = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Length;
        Renderer[] renderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
        // Counts every Renderer type, not only mesh renderers.
        activeMeshes = renderers.Length;
        
        CountTriangles();
    }

    /// <summary>
    /// Rebuilds the total from zero on each refresh, adding triangle indices divided by 3 from
    /// static and skinned meshes. Meshes that are not readable are skipped, and an exception on one
    /// mesh drops only that mesh.
    /// </summary>
    void CountTriangles()
    {
        totalTriangles = 0;
        MeshFilter[] meshFilters = UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None);
        
        foreach (MeshFilter mf in meshFilters)
        {
            try
            {
                Mesh mesh = mf.sharedMesh;
                if (mesh != null && mesh.isReadable)
                {
                    totalTriangles += (mesh.triangles.Length / 3);
                }
            }
            catch (Exception) { }
        }

        SkinnedMeshRenderer[] skinnedMeshes = UnityEngine.Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsSortMode.None);
        foreach (SkinnedMeshRenderer smr in skinnedMeshes)
        {
            try
            {
                Mesh mesh = smr.sharedMesh;
                if (mesh != null && mesh.isReadable)
                {
                    totalTriangles += (mesh.triangles.Length / 3);
                }
            }
            catch (Exception) { }
        }
    }

    void UpdateProfilerDisplay()
    {
        if (profilerText == null || !showProfiler) return;

        Color color = Color.green;
        if (fps < 30f) color = Color.red;
        else if (fps < 45f) color = Color.yellow;

        profilerText.color = color;

        string profileText = $"<b>═══ PROFILER ═══</b>\n" +
            $"<b>FPS:</b> {fps:F1}\n" +
            $"<b>Memory:</b> {usedMemory} MB\n" +
            $"<b>Objects:</b> {activeGameObjects}\n" +
            $"<b>Battery:</b> {Mathf.RoundToInt(SystemInfo.batteryLevel * 100f)}%\n" +
            $"<b>─────────────</b>\n" +
            $"<i>Press P to extend</i>";

        profilerText.text = profileText;
    }

    /// <summary>
    /// Unlike the mode switch, this activates or deactivates the text GameObject and leaves
    /// currentMode unchanged.
    /// </summary>
    public void SetProfilerActive(bool active)
    {
        showProfiler = active;
        if (profilerText != null)
        {
            profilerText.gameObject.SetActive(active);
        }
    }
}
