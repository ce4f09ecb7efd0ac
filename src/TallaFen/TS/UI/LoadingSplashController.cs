/*
 * Shows a full-screen logo splash in the Loading scene once per process, fades the logo in and out
 * on unscaled time, then hides the splash canvas. Alongside it, a polling coroutine finds a
 * LoadingScript and mirrors its MainMenu preload progress into an optional fill image and status
 * text. Static flags link the instance to outside callers: WaitForStartup blocks on
 * _loadingPreparationReady, which the splash coroutine sets right after the fade-out.
 * ResetForNewLoadingScene clears every flag and must run before the next controller's Awake for
 * the splash to play again.
 */
using System.Collections;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Полноэкранная заставка в Loading.
    /// </summary>
    public sealed class LoadingSplashController : MonoBehaviour
    {
        private static bool _startupReady;
        private static bool _loadingPreparationReady;
        /// <summary>
        /// Set by Awake; WaitForStartup reads it one frame later to decide whether any controller
        /// exists in the scene.
        /// </summary>
        private static bool _controllerPresent;
        /// <summary>
        /// Blocks a second splash until ResetForNewLoadingScene clears it.
        /// </summary>
        private static bool _shownThisProcess;

        [Tooltip("Показывать splash в Unity Editor для проверки макета.")]
        [SerializeField] private bool showInEditor;

        [Tooltip("Панель splash. Если пусто, используется объект этого компонента.")]
        [SerializeField] private GameObject splashPanel;

        [Tooltip("Canvas SplashScreen. После анимации выключается целиком.")]
        [SerializeField] private Canvas splashCanvas;

        [Tooltip("Logo внутри Panel. Только этот Image участвует в fade.")]
        [SerializeField] private Image logoImage;
        /// <summary>
        /// Fade target when logoImage is null; SetSplashVisible adds one to the target if none is
        /// found.
        /// </summary>
        [SerializeField] private CanvasGroup splashCanvasGroup;

        [Tooltip("Необязательно: Image с типом Filled для отображения загрузки MainMenu.")]
        [SerializeField] private Image progressFill;

        [Tooltip("Необязательно: текст статуса.")]
        [SerializeField] private Text statusText;

        /// <summary>
        /// All durations are unscaled seconds. With the defaults, loading is released at 1 + 2 + 1
        /// = 4 s and the splash hides at 4.5 s.
        /// </summary>
        [SerializeField] private float logoTransparentDuration = 1f;
        [SerializeField] private float logoFadeInDuration = 2f;
        [SerializeField] private float logoFadeOutDuration = 1f;
        [SerializeField] private float afterFadeDelay = 0.5f;

        private float _shownAt;

        /// <summary>
        /// The first yielded frame gives a controller in the same scene time to run Awake and set
        /// _controllerPresent. With no controller, the flags are forced true and the wait ends at
        /// once. Otherwise it waits for the post-fade release, not for the final hide.
        /// </summary>
        public static IEnumerator WaitForStartup()
        {
            yield return null;
            if (!_controllerPresent)
            {
                _startupReady = true;
                _loadingPreparationReady = true;
                yield break;
            }

            while (!_loadingPreparationReady) yield return null;
        }

        public static void ResetForNewLoadingScene()
        {
            _startupReady = false;
            _loadingPreparationReady = false;
            _controllerPresent = false;
            _shownThisProcess = false;
        }

        private void Awake()
        {
            _controllerPresent = true;
            // Skip path: the flags are set ready immediately so that waiters are not held.
            // References are not resolved first, so only the serialized fields are used for
            // hiding.
            if (!ShouldShowSplash() || _shownThisProcess)
            {
                _startupReady = true;
                _loadingPreparationReady = true;
                SetSplashVisible(false);
                return;
            }

            _shownThisProcess = true;
            _startupReady = false;
            _loadingPreparationReady = false;
            _shownAt = Time.unscaledTime;
            ResolveReferences();
            SetSplashVisible(true);
            SetLogoAlpha(0f);

            WarmPersistentServices();
            // Raised for the splash's lifetime; OnDestroy lowers it again.
            Application.backgroundLoadingPriority = ThreadPriority.High;
        }

        private void Start()
        {
            // Both coroutines run in parallel, on either Awake path. On the skip path the flags
            // are already true, so the fade only touches hidden UI.
            StartCoroutine(PlaySplashAndReleaseLoading());
            StartCoroutine(TrackMainMenuLoading());
        }

        /// <summary>
        /// Fills only unset fields: the nearest parent Canvas, the child named "Panel" and that
        /// panel's child "Logo".
        /// </summary>
        private void ResolveReferences()
        {
            if (splashCanvas == null)
                splashCanvas = GetComponentInParent<Canvas>();

            if (splashPanel == null)
                splashPanel = transform.Find("Panel")?.gameObject;

            if (logoImage == null && splashPanel != null)
                logoImage = splashPanel.transform.Find("Logo")?.GetComponent<Image>();

            if (splashCanvasGroup == null && splashPanel != null)
                splashCanvasGroup = splashPanel.GetComponent<CanvasGroup>();
        }

        private IEnumerator PlaySplashAndReleaseLoading()
        {
            // 1) лого один раз целиком в прозрачном кадре;
            // 2) появление; 3) гашение; 4) задержка после fade.
            yield return WaitUnscaledSeconds(logoTransparentDuration);
            yield return FadeLogo(0f, 1f, logoFadeInDuration);
            yield return FadeLogo(1f, 0f, logoFadeOutDuration);
            // Released before the final delay, so waiting loaders proceed while the blank splash
            // is still on screen.
            _loadingPreparationReady = true;
            yield return WaitUnscaledSeconds(afterFadeDelay);

            SetLogoAlpha(0f);
            if (splashPanel != null)
                splashPanel.SetActive(false);
            // The whole canvas is disabled when one is known; otherwise the fallback only zeroes
            // the group alpha.
            if (splashCanvas != null)
                splashCanvas.gameObject.SetActive(false);
            else
                SetSplashVisible(false);

            _startupReady = true;
        }

        /// <summary>
        /// A zero or negative duration yields no frames. The check happens before each frame's
        /// delta is added, so the wait can overshoot by up to one frame.
        /// </summary>
        private static IEnumerator WaitUnscaledSeconds(float seconds)
        {
            float elapsed = 0f;
            while (elapsed < Mathf.Max(0f, seconds))
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        private IEnumerator FadeLogo(float from, float to, float duration)
        {
            // The 0.01 floor prevents division by zero, so even a zero duration takes one frame.
            // Example: from 0 to 1 over 2 s at 0.5 s frames gives alphas 0.25, 0.5, 0.75 and 1.
            duration = Mathf.Max(0.01f, duration);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                SetLogoAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }
            // Sets the exact end value regardless of how the last frame landed.
            SetLogoAlpha(to);
        }

        private bool ShouldShowSplash()
        {
            // True on every mobile platform and on non-debug builds elsewhere. Editor play mode
            // counts as a debug build, so desktop editor runs skip the splash.
            return Application.isMobilePlatform || !Debug.isDebugBuild;
        }

        private void WarmPersistentServices()
        {
            PlayerStatusManager.EnsureExists();
        }

        /// <summary>
        /// Polls every 0.1 s of real time and looks up the LoadingScript lazily until one appears.
        /// Text is rewritten only when the rounded percent changes: progress 0.456 shows 46%.
        /// </summary>
        private IEnumerator TrackMainMenuLoading()
        {
            LoadingScript loading = null;
            WaitForSecondsRealtime pollDelay = new WaitForSecondsRealtime(0.1f);
            int lastDisplayedPercent = -1;
            string lastStatus = null;

            while (true)
            {
                if (loading == null)
                    loading = FindFirstObjectByType<LoadingScript>();

                if (loading != null)
                {
                    float progress = loading.MainMenuPreloadProgress;
                    if (progressFill != null && !Mathf.Approximately(progressFill.fillAmount, progress))
                        progressFill.fillAmount = progress;

                    int displayedPercent = Mathf.RoundToInt(progress * 100f);
                    if (statusText != null && displayedPercent != lastDisplayedPercent)
                    {
                        lastStatus = string.Format("Загрузка меню {0}%", displayedPercent);
                        statusText.text = lastStatus;
                        lastDisplayedPercent = displayedPercent;
                    }

                    // Once preloading finishes, the fill is forced to full and the coroutine ends.
                    if (loading.IsMainMenuPreloaded)
                    {
                        if (progressFill != null && !Mathf.Approximately(progressFill.fillAmount, 1f))
                            progressFill.fillAmount = 1f;
                        if (statusText != null && lastStatus != "Готово")
                            statusText.text = GameLocalization.Translate("Готово");
                        yield break;
                    }
                }
                else if (statusText != null && lastStatus != "Подготовка...")
                {
                    statusText.text = GameLocalization.Translate("Подготовка...");
                    lastStatus = "Подготовка...";
                }

                yield return pollDelay;
            }
        }

        private void OnDestroy()
        {
            // Resets only if the value is still High, leaving any other value set in the meantime
            // untouched.
            if (Application.backgroundLoadingPriority == ThreadPriority.High)
                Application.backgroundLoadingPriority = ThreadPriority.Normal;
        }

        private void SetSplashVisible(bool visible)
        {
            // This component's own GameObject is never deactivated here, so its coroutines keep
            // running; hiding the splash then relies on alpha alone.
            GameObject target = splashPanel != null ? splashPanel : gameObject;
            if (target != null && target != gameObject)
            {
                target.SetActive(visible);
                if (splashCanvasGroup == null)
                    splashCanvasGroup = target.GetComponent<CanvasGroup>();
                if (splashCanvasGroup == null)
                    splashCanvasGroup = target.AddComponent<CanvasGroup>();
            }
            if (splashCanvasGroup == null && target != null)
                splashCanvasGroup = target.GetComponent<CanvasGroup>();
            if (splashCanvasGroup == null && target != null)
                splashCanvasGroup = target.AddComponent<CanvasGroup>();
            if (splashCanvasGroup == null) return;
            splashCanvasGroup.alpha = visible ? 1f : 0f;
            // The splash never takes input, even while it is visible.
            splashCanvasGroup.interactable = false;
            splashCanvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Prefers the logo's color alpha and falls back to the canvas group. The input is clamped
        /// to 0–1 in both cases.
        /// </summary>
        private void SetLogoAlpha(float alpha)
        {
            if (logoImage != null)
            {
                var c = logoImage.color;
                c.a = Mathf.Clamp01(alpha);
                logoImage.color = c;
            }
            else if (splashCanvasGroup != null)
            {
                splashCanvasGroup.alpha = Mathf.Clamp01(alpha);
            }
        }
    }
}
