/*
 * Shows one temporary row in a trade feed for a purchase, a withdrawn listing or a new listing.
 * Each Setup method shows or hides the second participant, writes localized rich text with escaped
 * nicknames, starts an avatar load only when a URL changes, and then calls PlayLifecycle. The
 * lifecycle waits a frame, captures the position the layout gives the row, slides and fades it in
 * from the right, holds, fades it out, raises onExpired and destroys its own GameObject. Calling
 * ApplyContainerLayout before a Setup clears the captured position, so the next lifecycle reads it
 * again.
 */
using System.Collections;
using TallaFen.TS.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.Trading
{
    /// <summary>
    /// Элемент журнала торговли: аватары участников + текст покупки/продажи.
    /// </summary>
    public class TradeLogEntry : MonoBehaviour
    {
        [Header("Participants")]
        public RawImage avatarImage1;
        public Text text1;
        public RawImage avatarImage2;
        public Text text2;

        [Tooltip("Optional group containing avatarImage2 + text2 (hide for listing notices without second participant)")]
        public GameObject secondParticipantGroup;

        /// <summary>
        /// showDuration is replaced by PlayLifecycle before each run. The fade durations are
        /// seconds of scaled time, and slideOffsetX is the starting offset to the right in anchored
        /// units.
        /// </summary>
        [Header("Lifecycle")]
        public float showDuration = 4f;
        public float fadeInDuration = 0.25f;
        public float fadeOutDuration = 0.35f;
        public float slideOffsetX = 40f;

        /// <summary>
        /// Raised once, just before the entry destroys itself, so a holder can drop its reference.
        /// </summary>
        public System.Action<TradeLogEntry> onExpired;

        /// <summary>
        /// The URL last requested for each avatar slot; it lets a reused entry skip reloading the
        /// same image.
        /// </summary>
        string loadedAvatarUrl1;
        string loadedAvatarUrl2;
        CanvasGroup canvasGroup;
        RectTransform rectTransform;
        Coroutine lifecycleCoroutine;
        /// <summary>
        /// The slot the layout group assigned. The captured flag stays true across restarted
        /// lifecycles, so a row caught mid-slide is not captured again at its offset position.
        /// </summary>
        Vector2 settledAnchoredPos;
        bool layoutPositionCaptured;

        void Awake()
        {
            // A CanvasGroup is added when missing because both fades drive its alpha.
            canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            rectTransform = GetComponent<RectTransform>();
        }

        /// <summary>
        /// Копирует размер/якоря слота, уже разложенного ContentSizeFitter+VerticalLayoutGroup.
        /// Без этого элемент с anchorMin=(0.5,0) в клоне контейнера тянется на обе его половины.
        /// </summary>
        public void ApplyContainerLayout(RectTransform layoutSource)
        {
            if (rectTransform == null)
            {
                rectTransform = GetComponent<RectTransform>();
            }
            if (rectTransform == null)
            {
                return;
            }

            rectTransform.localScale = Vector3.one;
            rectTransform.localRotation = Quaternion.identity;

            if (layoutSource != null)
            {
                rectTransform.anchorMin = layoutSource.anchorMin;
                rectTransform.anchorMax = layoutSource.anchorMax;
                rectTransform.pivot = layoutSource.pivot;
                rectTransform.sizeDelta = layoutSource.sizeDelta;
            }
            else if (transform.parent != null && transform.parent.GetComponent<VerticalLayoutGroup>() != null)
            {
                // With no source, a row under a VerticalLayoutGroup is stretched across the top
                // edge with a top pivot. A collapsed height below 1 becomes 48, so the group has a
                // height to stack.
                rectTransform.anchorMin = new Vector2(0f, 1f);
                rectTransform.anchorMax = new Vector2(1f, 1f);
                rectTransform.pivot = new Vector2(0.5f, 1f);
                if (rectTransform.sizeDelta.y < 1f)
                {
                    rectTransform.sizeDelta = new Vector2(0f, 48f);
                }
            }

            // The position is zeroed and the capture flag cleared, so the next lifecycle reads the
            // slot the layout then assigns.
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.localPosition = Vector3.zero;
            layoutPositionCaptured = false;
        }

        void CaptureLayoutPosition()
        {
            if (rectTransform == null)
            {
                return;
            }

            RectTransform parentRect = transform.parent as RectTransform;
            if (parentRect != null)
            {
                // Forcing an immediate rebuild makes the parent layout place this row now, so
                // anchoredPosition holds its final slot rather than the zero set earlier.
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect);
            }

            settledAnchoredPos = rectTransform.anchoredPosition;
            layoutPositionCaptured = true;
        }

        /// <summary>
        /// Покупка: два аватара, текст покупки и продажи.
        /// </summary>
        public void SetupBuy(
            string buyerNickname,
            string buyerAvatarUrl,
            string sellerNickname,
            string sellerAvatarUrl,
            int priceCents,
            float ttlSeconds = 4f)
        {
            SetSecondParticipantVisible(true);

            if (text1 != null)
            {
                // The nickname is escaped before being wrapped in <b>, and the whole composed
                // string, nickname included, is passed to Translate.
                text1.text = GameLocalization.Translate($"<b>{EscapeRichText(buyerNickname)}</b> купил");
            }

            if (text2 != null)
            {
                string formattedPrice = FormatGold(priceCents);
                text2.text = GameLocalization.Translate($"<b>{EscapeRichText(sellerNickname)}</b> за <color=#FFBD75>{formattedPrice} G</color>");
            }

            LoadAvatarIfChanged(avatarImage1, buyerAvatarUrl, ref loadedAvatarUrl1);
            LoadAvatarIfChanged(avatarImage2, sellerAvatarUrl, ref loadedAvatarUrl2);

            PlayLifecycle(ttlSeconds);
        }

        /// <summary>Снятие листинга: аватар продавца и имя.</summary>
        public void SetupCancel(
            string sellerNickname,
            string sellerAvatarUrl,
            float ttlSeconds = 4f)
        {
            SetSecondParticipantVisible(false);

            if (text1 != null)
            {
                text1.text = GameLocalization.Translate($"<b>{EscapeRichText(sellerNickname)}</b> снял с продажи");
            }

            LoadAvatarIfChanged(avatarImage1, sellerAvatarUrl, ref loadedAvatarUrl1);

            PlayLifecycle(ttlSeconds);
        }

        public void SetupCreate(
            string sellerNickname,
            string sellerAvatarUrl,
            int priceCents,
            float ttlSeconds = 4f)
        {
            SetSecondParticipantVisible(false);

            if (text1 != null)
            {
                string formattedPrice = FormatGold(priceCents);
                text1.text = GameLocalization.Translate($"<b>{EscapeRichText(sellerNickname)}</b> выставил за <color=#FFBD75>{formattedPrice} G</color>");
            }

            LoadAvatarIfChanged(avatarImage1, sellerAvatarUrl, ref loadedAvatarUrl1);

            PlayLifecycle(ttlSeconds);
        }

        public void PlayLifecycle(float ttlSeconds)
        {
            // The TTL is floored at 0.5 s, e.g. 0 or -1 gives 0.5, while 4 stays 4.
            showDuration = Mathf.Max(0.5f, ttlSeconds);

            // A repeated Setup restarts the routine, so alpha drops back to 0 and the hold starts
            // over.
            if (lifecycleCoroutine != null)
            {
                StopCoroutine(lifecycleCoroutine);
            }

            lifecycleCoroutine = StartCoroutine(LifecycleRoutine());
        }

        IEnumerator LifecycleRoutine()
        {
            // Waiting one frame lets the layout group position a newly added row before its slot
            // is read.
            yield return null;
            if (!layoutPositionCaptured)
            {
                CaptureLayoutPosition();
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }

            if (rectTransform != null)
            {
                // The row starts invisible and slideOffsetX units (40 by default) to the right of
                // its settled slot.
                rectTransform.anchoredPosition = settledAnchoredPos + new Vector2(slideOffsetX, 0f);
            }

            float elapsed = 0f;
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                // One 0..1 value drives both alpha and slide: with fadeInDuration 0.25, after
                // 0.125 s alpha is 0.5 and the row sits 20 units right of its slot. A zero or
                // negative duration skips the loop, and the row snaps to full opacity below.
                float alpha = fadeInDuration > 0f ? Mathf.Clamp01(elapsed / fadeInDuration) : 1f;
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = alpha;
                }

                if (rectTransform != null)
                {
                    rectTransform.anchoredPosition = Vector2.Lerp(
                        settledAnchoredPos + new Vector2(slideOffsetX, 0f),
                        settledAnchoredPos,
                        alpha);
                }

                yield return null;
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
            }

            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = settledAnchoredPos;
            }

            // WaitForSeconds and Time.deltaTime both use scaled time, so a timeScale of 0 keeps
            // the row on screen.
            yield return new WaitForSeconds(showDuration);

            elapsed = 0f;
            // The fade-out only lowers alpha; the row stays in its slot.
            while (elapsed < fadeOutDuration)
            {
                elapsed += Time.deltaTime;
                float alpha = fadeOutDuration > 0f ? Mathf.Clamp01(elapsed / fadeOutDuration) : 1f;
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = 1f - alpha;
                }

                yield return null;
            }

            // onExpired fires before Destroy, while the entry is still valid for the listener.
            onExpired?.Invoke(this);
            Destroy(gameObject);
        }

        void SetSecondParticipantVisible(bool visible)
        {
            // When a group is assigned, only the group is toggled; the separate avatar and text
            // objects are toggled only when no group is set.
            if (secondParticipantGroup != null)
            {
                secondParticipantGroup.SetActive(visible);
                return;
            }

            if (avatarImage2 != null)
            {
                avatarImage2.gameObject.SetActive(visible);
            }

            if (text2 != null)
            {
                text2.gameObject.SetActive(visible);
            }
        }

        void LoadAvatarIfChanged(RawImage target, string url, ref string loadedUrl)
        {
            if (target == null)
            {
                return;
            }

            // An empty URL clears the image and forgets the last URL, so setting that same URL
            // again later loads it anew.
            if (string.IsNullOrEmpty(url))
            {
                loadedUrl = null;
                target.texture = null;
                return;
            }

            if (loadedUrl == url)
            {
                return;
            }

            // The URL is recorded before the download finishes, so a repeat Setup with the same
            // URL during a load does not start a second one.
            loadedUrl = url;
            StartCoroutine(LoadAvatarTexture(target, url));
        }

        IEnumerator LoadAvatarTexture(RawImage target, string url)
        {
            // A cache hit reuses the cached sprite's texture without a download; the lookup and
            // the download both use the avatar_ prefix.
            if (UnifiedImageCache.TryGetSprite(url, out var cached, "avatar_"))
            {
                if (target != null && cached != null)
                {
                    target.texture = cached.texture;
                }

                yield break;
            }

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", t => texture = t);

            // The target is checked again after the download yield because the image may have been
            // destroyed meanwhile.
            if (texture != null && target != null)
            {
                target.texture = texture;
            }
        }

        public static string FormatGold(int priceCents)
        {
            return GoldMoney.Format(priceCents);
        }

        static string EscapeRichText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "Unknown";
            }

            // Angle brackets become look-alike characters, so a nickname such as <i>Bob shows as
            // ‹i›Bob and cannot open a tag; a null or empty name shows as Unknown.
            return value.Replace("<", "‹").Replace(">", "›");
        }
    }
}
