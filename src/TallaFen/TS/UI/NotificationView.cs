/*
 * Shows one notification at a time. ShowNotification fills the status icon, avatar, name and a
 * message cut to 70 characters, activates the object and slides it down from above its resting
 * spot. It also starts a timer that calls HideNotification after showDuration seconds. The close
 * button and the timer both go through HideNotification, which slides the panel back up and
 * deactivates it once the slide ends. The isShowing flag and the three coroutine handles are the
 * shared state that lets a new call interrupt a running show, hide or timer.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Компонент для отображения системных уведомлений
    /// Анимация выезда из-за верхней части экрана
    /// </summary>
    public class NotificationView : MonoBehaviour
    {
        public Image avatarStatusImage;
        public RawImage avatarImage;
        public Text nameText;
        public Text actionText;
        public Button closeButton;

        public float animationDuration = 0.3f; // Длительность анимации
        public float showDuration = 4f; // Время показа уведомления
        /// <summary>
        /// Added to the resting Y in Awake to get the hidden position; it is read only there, so
        /// changing it afterwards does not move the hidden position.
        /// </summary>
        public float offsetYAboveScreen = 150f; // Смещение над экраном для начального положения

        private RectTransform rectTransform;
        /// <summary>
        /// Both positions are fixed once in Awake and serve as end points of the slides.
        /// </summary>
        private Vector3 originalPosition;
        private Vector3 hiddenPosition;
        private Coroutine showCoroutine;
        private Coroutine hideCoroutine;
        private Coroutine autoHideCoroutine;
        /// <summary>
        /// True from the start of a show until HideNotification runs, not until the slide-out ends;
        /// it gates HideNotification and the timer.
        /// </summary>
        private bool isShowing = false;

        private void Awake()
        {
            // The panel is parked at the hidden position and deactivated here, so a show starts
            // off-screen; without a RectTransform the early return skips all setup, leaving the
            // positions and the close listener unset.
            rectTransform = GetComponent<RectTransform>();

            if (rectTransform == null)
            {
                Debug.LogError("[NotificationView] RectTransform не найден!");
                return;
            }

            // Сохраняем оригинальную позицию
            originalPosition = rectTransform.anchoredPosition;

            // Вычисляем скрытую позицию (над экраном)
            hiddenPosition = originalPosition + new Vector3(0f, offsetYAboveScreen, 0f);

            // Устанавливаем начальную позицию
            rectTransform.anchoredPosition = hiddenPosition;

            // Настраиваем кнопку закрытия
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseButtonClicked);
            }

            // Скрываем по умолчанию
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Показать уведомление с анимацией
        /// </summary>
        public void ShowNotification(Sprite statusSprite, Texture2D avatarTexture, string nickname, string message)
        {
            Debug.Log($"[NotificationView] ShowNotification called: nickname={nickname}, message={message}, statusSprite={statusSprite}, avatarTexture={avatarTexture}");
            
            // Если уже показывается, отменяем предыдущую анимацию
            if (isShowing)
            {
                // A repeat call while showing stops the slide-in, any hide and the timer, so the
                // new content restarts the slide from the hidden position and gets a full
                // showDuration.
                Debug.Log($"[NotificationView] Already showing, cancelling previous coroutines");
                if (showCoroutine != null) StopCoroutine(showCoroutine);
                if (hideCoroutine != null) StopCoroutine(hideCoroutine);
                if (autoHideCoroutine != null) StopCoroutine(autoHideCoroutine);
            }
            // When not showing, a slide-out from an earlier hide may still be running; stopping it
            // keeps it from deactivating the panel during the new show.
            if (hideCoroutine != null) StopCoroutine(hideCoroutine);

            // Устанавливаем данные
            if (avatarStatusImage != null && statusSprite != null)
            {
                Debug.Log($"[NotificationView] Setting avatarStatusImage sprite");
                avatarStatusImage.sprite = statusSprite;
            }
            else
            {
                Debug.LogWarning($"[NotificationView] avatarStatusImage is null: {avatarStatusImage == null}, statusSprite is null: {statusSprite == null}");
            }

            // A null sprite or texture leaves the previously set image in place rather than
            // clearing it.
            if (avatarImage != null && avatarTexture != null)
            {
                Debug.Log($"[NotificationView] Setting avatarImage texture");
                avatarImage.texture = avatarTexture;
            }
            else
            {
                Debug.LogWarning($"[NotificationView] avatarImage is null: {avatarImage == null}, avatarTexture is null: {avatarTexture == null}");
            }

            if (nameText != null)
            {
                nameText.text = nickname;
                Debug.Log($"[NotificationView] Set nameText to: {nickname}");
            }
            else
            {
                Debug.LogWarning($"[NotificationView] nameText is null");
            }

            // message must not be null, since its Length is read. An 85-character message becomes
            // its first 70 characters plus "...", 73 in all; one of 70 characters or fewer is
            // shown unchanged.
            if (actionText != null)
            {
                // Обрезаем сообщение до 70 символов
                string displayMessage = message.Length > 70 ? message.Substring(0, 70) + "..." : message;
                actionText.text = displayMessage;
                Debug.Log($"[NotificationView] Set actionText to: {displayMessage}");
            }
            else
            {
                Debug.LogWarning($"[NotificationView] actionText is null");
            }

            // Показываем панель
            gameObject.SetActive(true);
            Debug.Log($"[NotificationView] Panel activated");

            // Запускаем анимацию появления
            showCoroutine = StartCoroutine(AnimateShow());
            isShowing = true;
            Debug.Log($"[NotificationView] Animation started");

            // Запускаем автоматическое скрытие через showDuration
            if (autoHideCoroutine != null) StopCoroutine(autoHideCoroutine);
            // The timer restarts on every call, so the auto-hide counts from the latest
            // notification.
            autoHideCoroutine = StartCoroutine(AutoHideAfterDelay());
        }

        /// <summary>
        /// Скрыть уведомление с анимацией
        /// </summary>
        public void HideNotification()
        {
            // Calls after the first return here, so a close click during the slide-out does not
            // restart it.
            if (!isShowing)
                return;

            // Отменяем все корутины
            if (showCoroutine != null) StopCoroutine(showCoroutine);
            if (hideCoroutine != null) StopCoroutine(hideCoroutine);
            if (autoHideCoroutine != null) StopCoroutine(autoHideCoroutine);

            // Запускаем анимацию исчезновения
            hideCoroutine = StartCoroutine(AnimateHide());
            // The flag drops as soon as the slide-out begins, so a ShowNotification during it
            // takes the not-showing path and stops this hide before sliding in again.
            isShowing = false;
        }

        /// <summary>
        /// Анимация появления (выезд из-за верхней части экрана)
        /// </summary>
        private IEnumerator AnimateShow()
        {
            // Устанавливаем начальную позицию (скрыто над экраном)
            rectTransform.anchoredPosition = hiddenPosition;

            // Анимация выезда
            float elapsed = 0f;

            // Vector3.Lerp clamps t to 1, so an overshooting last frame lands on the end; with
            // animationDuration 0.3 and 0.1 s frames, t runs 0.33, 0.67, 1.0. The assignment after
            // the loop also covers a zero duration, where the loop never runs.
            while (elapsed < animationDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / animationDuration;

                // Линейная интерполяция
                rectTransform.anchoredPosition = Vector3.Lerp(hiddenPosition, originalPosition, t);

                yield return null;
            }

            // Устанавливаем финальную позицию
            rectTransform.anchoredPosition = originalPosition;
        }

        /// <summary>
        /// Анимация исчезновения (выезд обратно за верхнюю часть экрана)
        /// </summary>
        private IEnumerator AnimateHide()
        {
            float elapsed = 0f;
            // Starts from wherever the panel is, so a hide that interrupts the slide-in reverses
            // from that point instead of jumping to the resting position first.
            Vector3 startPos = rectTransform.anchoredPosition;

            while (elapsed < animationDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / animationDuration;

                // Линейная интерполяция
                rectTransform.anchoredPosition = Vector3.Lerp(startPos, hiddenPosition, t);

                yield return null;
            }

            // Скрываем панель
            rectTransform.anchoredPosition = hiddenPosition;
            // Deactivation happens only after the slide completes; stopping this coroutine early
            // leaves the panel active where it stopped.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Автоматическое скрытие через заданное время
        /// </summary>
        private IEnumerator AutoHideAfterDelay()
        {
            // WaitForSeconds and the Time.deltaTime used by both slides follow scaled time, so
            // with Time.timeScale at 0 neither the timer nor the slides advance.
            yield return new WaitForSeconds(showDuration);

            if (isShowing)
            {
                HideNotification();
            }
        }

        /// <summary>
        /// Обработчик нажатия на кнопку закрытия
        /// </summary>
        private void OnCloseButtonClicked()
        {
            Debug.Log("[NotificationView] Close button clicked");
            HideNotification();
        }

        private void OnDestroy()
        {
            if (closeButton != null)
            {
                // Unhooks the close listener added in Awake and stops whichever coroutines are
                // still recorded.
                closeButton.onClick.RemoveListener(OnCloseButtonClicked);
            }

            if (showCoroutine != null) StopCoroutine(showCoroutine);
            if (hideCoroutine != null) StopCoroutine(hideCoroutine);
            if (autoHideCoroutine != null) StopCoroutine(autoHideCoroutine);
        }
    }
}
