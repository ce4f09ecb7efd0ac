/*
 * Shows a marketplace sale notice by sliding it down from above its resting place, keeps it up for
 * a set time, then slides it back out and deactivates it. Awake records the resting and hidden
 * positions, parks the panel hidden and turns it off. Show fills the image and texts and starts
 * the slide-in, which then starts a separate timer. Hide is reached from the timer or the close
 * button; it stops both runs and slides out from wherever the panel is.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class MarketplaceNotificationView : MonoBehaviour
    {
        public Image itemImage;
        public Text itemNameText;
        public Text buyerText;
        public Text priceText;
        public Button closeButton;

        public float animationDuration = 0.3f;
        public float showDuration = 4f;
        /// <summary>
        /// Added to the resting y, so a positive value parks the hidden panel that far above where
        /// it is shown.
        /// </summary>
        public float offsetYAboveScreen = 150f;

        private RectTransform rectTransform;
        private Vector3 originalPosition;
        private Vector3 hiddenPosition;
        private Coroutine activeCoroutine; // Для анимации показа/скрытия
        private Coroutine autoHideCoroutine; // Для таймера автоскрытия

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            if (rectTransform == null)
            {
                Debug.LogError("[MarketplaceNotificationView] RectTransform not found!");
                return;
            }

            // Read before the panel is moved, so the position laid out in the scene becomes the
            // shown position.
            originalPosition = rectTransform.anchoredPosition;
            hiddenPosition = originalPosition + new Vector3(0, offsetYAboveScreen, 0);
            rectTransform.anchoredPosition = hiddenPosition;

            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseButtonClicked);
            }

            gameObject.SetActive(false);
        }

        public void Show(string itemName, Color rarityColor, string buyerLine, string priceLine, Sprite skinIcon)
        {
            // Stops any slide or timer from an earlier notice, so a Show during another one
            // restarts from the hidden position with a fresh timer.
            StopAllCoroutines();

            if (itemImage != null)
                itemImage.sprite = skinIcon;

            if (itemNameText != null)
            {
                itemNameText.text = itemName;
                itemNameText.color = rarityColor;
            }

            if (buyerText != null)
                buyerText.text = buyerLine;

            if (priceText != null)
                priceText.text = priceLine;

            gameObject.SetActive(true);
            rectTransform.anchoredPosition = hiddenPosition;
            activeCoroutine = StartCoroutine(ShowAndAutoHide());
        }

        public void Hide()
        {
            // An already hidden panel needs no slide, and a coroutine cannot be started on an
            // inactive object.
            if (!gameObject.activeSelf)
                return;

            if (activeCoroutine != null)
            {
                StopCoroutine(activeCoroutine);
                activeCoroutine = null;
            }

            if (autoHideCoroutine != null)
            {
                StopCoroutine(autoHideCoroutine);
                autoHideCoroutine = null;
            }

            // Запускаем анимацию скрытия
            activeCoroutine = StartCoroutine(AnimateHide());
        }

        private IEnumerator ShowAndAutoHide()
        {
            // Yielding the enumerator runs the slide-in inside this coroutine, so the timer starts
            // only after the panel has arrived.
            yield return AnimateShow();
            activeCoroutine = null; // Завершаем анимацию показа

            // Запускаем таймер автоскрытия отдельно
            autoHideCoroutine = StartCoroutine(AutoHideAfterDelay());
        }

        private IEnumerator AnimateShow()
        {
            float elapsed = 0f;
            // With the default 0.3 seconds and 0.1-second frames, t goes 0.33, 0.67, 1.0. Lerp
            // clamps any t past 1, and a zero duration skips the loop without dividing.
            while (elapsed < animationDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / animationDuration;
                rectTransform.anchoredPosition = Vector3.Lerp(hiddenPosition, originalPosition, t);
                yield return null;
            }

            // Snaps to the exact end so that uneven frame timing leaves no gap.
            rectTransform.anchoredPosition = originalPosition;
        }

        private IEnumerator AnimateHide()
        {
            float elapsed = 0f;
            // Starting from the current position lets a Hide during the slide-in reverse from
            // mid-way.
            Vector3 startPos = rectTransform.anchoredPosition;
            while (elapsed < animationDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / animationDuration;
                rectTransform.anchoredPosition = Vector3.Lerp(startPos, hiddenPosition, t);
                yield return null;
            }

            rectTransform.anchoredPosition = hiddenPosition;
            // Deactivating comes last, leaving the panel parked hidden for the next Show.
            gameObject.SetActive(false);
            activeCoroutine = null;
        }

        private IEnumerator AutoHideAfterDelay()
        {
            // WaitForSeconds uses scaled time, as do both slides through Time.deltaTime.
            yield return new WaitForSeconds(showDuration);
            // Cleared first so Hide does not try to stop the coroutine that is calling it.
            autoHideCoroutine = null; // Освобождаем поле перед вызовом Hide
            Hide();
        }

        private void OnCloseButtonClicked()
        {
            Hide();
        }

        private void OnDestroy()
        {
            // Removes the listener added in Awake so the button no longer calls into this
            // destroyed view.
            if (closeButton != null)
                closeButton.onClick.RemoveListener(OnCloseButtonClicked);
        }
    }
}
