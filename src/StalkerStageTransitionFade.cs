/*
 * Shows a full-screen black overlay for chosen match phase changes: it fades in, holds, fades out
 * on unscaled time, then runs a callback. PlayIfNeeded asks ShouldPlayTransition whether the pair
 * of phases needs a fade, and if not it runs the callback at once. The single component is created
 * lazily under the in-game UI's root canvas, or under the UI object itself, and Awake registers it
 * in the static Instance. IsTransitionActive combines that Instance with the running coroutine.
 * Durations come from StalkerGameLogic when it exists, otherwise 0.5, 5 and 0.5 seconds.
 */
using System.Collections;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Полноэкранное затемнение при переходах между стадиями матча.
/// Звук перехода — через <see cref="PlayerStatusManager.PlaySgStageTransition"/>.
/// </summary>
public class StalkerStageTransitionFade : MonoBehaviour
{
    public static StalkerStageTransitionFade Instance { get; private set; }

    /// <summary>
    /// True only while a fade coroutine runs; FadeRoutine clears _routine just before invoking the
    /// callback, so the callback already sees false.
    /// </summary>
    public static bool IsTransitionActive => Instance != null && Instance._routine != null;

    private CanvasGroup _group;
    private Canvas _canvas;
    private Coroutine _routine;
    private System.Action _onComplete;

    /// <summary>Нужно ли затемнение при смене фазы prev → new.</summary>
    public static bool ShouldPlayTransition(string prevPhase, string newPhase)
    {
        // Exact match ignoring case is rejected before normalizing, e.g. "Stage3" → "stage3" gives
        // false here.
        if (string.IsNullOrEmpty(newPhase) || string.Equals(prevPhase, newPhase, System.StringComparison.OrdinalIgnoreCase))
            return false;

        // Trimming and lowercasing lets " Stage2 " match the table below; a null or empty
        // prevPhase becomes "".
        var a = NormalizePhase(prevPhase);
        var b = NormalizePhase(newPhase);
        if (a == b)
            return false;

        // Переход #1: вход на 3-ю стадию (prep)
        if (a == "stage2" && b == "stage3_prep")
            return true;
        // Переход #2: вход на 4-ю стадию (prep)
        if (a == "stage3" && b == "stage4_prep")
            return true;

        // Страховка / другой порядок prep → активная
        if (a == "stage3_prep" && b == "stage3")
            return true;
        if (a == "stage4_prep" && b == "stage4")
            return true;

        if (a == "warmup_countdown" && b == "stage2")
            return true;

        // Every other pair, including any from an empty prevPhase, gets no fade.
        return false;
    }

    private static string NormalizePhase(string phase)
    {
        return string.IsNullOrEmpty(phase) ? "" : phase.Trim().ToLowerInvariant();
    }

    /// <summary>Запускает затемнение, если переход этого требует; иначе сразу вызывает onComplete.</summary>
    public static void PlayIfNeeded(string prevPhase, string newPhase, System.Action onComplete = null)
    {
        // With no fade the callback runs synchronously, before PlayIfNeeded returns.
        if (!ShouldPlayTransition(prevPhase, newPhase))
        {
            onComplete?.Invoke();
            return;
        }

        // With no InGameUI, EnsureInstance returns null, nothing plays and onComplete is not
        // called.
        var inst = EnsureInstance();
        inst?.Play(onComplete);
    }

    private static StalkerStageTransitionFade EnsureInstance()
    {
        if (Instance != null)
            return Instance;

        var ui = InGameUI.instance;
        if (ui == null)
            return null;

        Transform parent = ui.ingameRootCanvas != null
            ? ui.ingameRootCanvas.transform
            : ui.transform;

        // AddComponent runs Awake immediately, so Instance is set before BuildUi.
        var go = new GameObject("StalkerStageTransitionFade", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var created = go.AddComponent<StalkerStageTransitionFade>();
        created.BuildUi(ui);
        return created;
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    private void BuildUi(InGameUI ui)
    {
        // Stretches to fill the parent with zero offsets.
        var rt = (RectTransform)transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        transform.localScale = Vector3.one;

        // A nested Canvas with overrideSorting draws at the order InGameUI supplies, independent
        // of the parent canvas order.
        _canvas = gameObject.AddComponent<Canvas>();
        _canvas.overrideSorting = true;
        _canvas.sortingOrder = ui.GetStalkerTransitionFadeSortOrder();

        if (GetComponent<GraphicRaycaster>() == null)
            gameObject.AddComponent<GraphicRaycaster>();

        var imgGo = new GameObject("Black", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        imgGo.transform.SetParent(transform, false);
        var imgRt = imgGo.GetComponent<RectTransform>();
        imgRt.anchorMin = Vector2.zero;
        imgRt.anchorMax = Vector2.one;
        imgRt.offsetMin = Vector2.zero;
        imgRt.offsetMax = Vector2.zero;
        var img = imgGo.GetComponent<Image>();
        img.color = Color.black;
        img.raycastTarget = false;

        // Starts fully transparent with blocksRaycasts off until a fade begins.
        _group = gameObject.AddComponent<CanvasGroup>();
        _group.alpha = 0f;
        _group.blocksRaycasts = false;
        _group.interactable = false;
    }

    /// <summary>
    /// Re-applies the current order from InGameUI; Play calls this before every fade.
    /// </summary>
    public void RefreshSortOrder()
    {
        if (_canvas == null || InGameUI.instance == null)
            return;
        _canvas.sortingOrder = InGameUI.instance.GetStalkerTransitionFadeSortOrder();
    }

    public void Play(System.Action onComplete = null)
    {
        // A component that did not come through EnsureInstance gets its UI built on first Play.
        if (_group == null)
            BuildUi(InGameUI.instance);

        RefreshSortOrder();

        // Restarting discards the running fade and its pending callback, which is never invoked.
        if (_routine != null)
            StopCoroutine(_routine);

        _onComplete = onComplete;
        _routine = StartCoroutine(FadeRoutine());
    }

    private IEnumerator FadeRoutine()
    {
        // Timings are read once per fade, so changes mid-fade take effect only on the next Play.
        float fadeIn = StalkerGameLogic.instance != null ? StalkerGameLogic.instance.StageFadeInSec : 0.5f;
        float hold = StalkerGameLogic.instance != null ? StalkerGameLogic.instance.StageFadeHoldSec : 5f;
        float fadeOut = StalkerGameLogic.instance != null ? StalkerGameLogic.instance.StageFadeOutSec : 0.5f;

        var status = PlayerStatusManager.EnsureExists();
        status?.PlaySgStageTransition();

        _group.blocksRaycasts = true;
        _group.interactable = false;

        // Yielding the nested enumerator makes Unity run it to completion before the next step.
        yield return FadeAlpha(0f, 1f, fadeIn);

        // A zero or negative hold skips the wait; WaitForSecondsRealtime ignores timeScale.
        if (hold > 0f)
            yield return new WaitForSecondsRealtime(hold);

        yield return FadeAlpha(1f, 0f, fadeOut);
        _group.alpha = 0f;
        _group.blocksRaycasts = false;
        _routine = null;

        // Copying and clearing first lets a callback that calls Play store its own new callback
        // without it being wiped afterwards.
        var cb = _onComplete;
        _onComplete = null;
        cb?.Invoke();
    }

    private IEnumerator FadeAlpha(float from, float to, float duration)
    {
        // A zero or negative duration jumps straight to the target alpha without waiting a frame.
        if (duration <= 0f)
        {
            _group.alpha = to;
            yield break;
        }

        float t = 0f;
        while (t < duration)
        {
            // Unscaled time keeps the fade moving when timeScale is 0; e.g. duration 0.5 with a
            // 0.1 s frame gives alpha 0.2 when fading in.
            t += Time.unscaledDeltaTime;
            _group.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(t / duration));
            yield return null;
        }

        // The final frame may stop short or overshoot in t, so the exact target is set here.
        _group.alpha = to;
    }
}
