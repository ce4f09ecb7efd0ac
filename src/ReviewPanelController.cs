/*
 * Shows a rate-the-app panel on a limited number of Starts per install. Awake checks references,
 * builds five clickable stars from a template and hides the panel. Start counts its runs in
 * PlayerPrefs and, unless the prompt is done or the limit is exceeded, shows the panel after a
 * real-time delay. Picking at least one star enables the review button, which marks the prompt
 * completed, closes the panel and asks NativeStoreReviewCoordinator for a native review, with a
 * store-page fallback.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.UI;

public sealed class ReviewPanelController : MonoBehaviour
{
    private const string GooglePlayReviewUrl =
        "https://play.google.com/store/apps/details?id=com.Tallafen.TacticalShooter";
    private const string RuStoreReviewUrl =
        "https://www.rustore.ru/catalog/app/com.Tallafen.TacticalShooter";
    /// <summary>
    /// Either this key or the legacy key set to 1 suppresses the prompt for good.
    /// </summary>
    private const string PromptCompletedKey = "review_prompt_native_completed_v2";
    private const string LegacyReviewSubmittedKey = "review_submitted";
    private const string PromptEntryCountKey = "review_entry_count_native_v2";
    private static readonly Color InactiveStarColor = new Color32(173, 173, 173, 255);
    private static readonly Color ActiveStarColor = new Color32(119, 145, 185, 255);

    [SerializeField] private GameObject panelRoot;
    [SerializeField] private Button reviewButton;
    [SerializeField] private Button laterButton;
    [SerializeField] private Button closeButton;
    [SerializeField] private float showDelaySeconds = 2f;
    /// <summary>
    /// Number of Starts on which the panel may still appear, counted under PromptEntryCountKey.
    /// </summary>
    [SerializeField] private int maxPromptEntries = 2;
    [SerializeField] private Image starPrefab;
    [SerializeField] private float starSize = 72f;
    [SerializeField] private float starSpacing = 16f;

    private readonly List<Image> stars = new List<Image>(5);
    private bool isOpeningStore;
    private int selectedStars;

    void Awake()
    {
        if (panelRoot == null || reviewButton == null || laterButton == null ||
            closeButton == null || starPrefab == null)
        {
            Debug.LogError("[ReviewPanel] Missing panel, star template, or button references. Assign them in MainMenu.unity.");
            // A disabled component also skips Start, so the panel never opens when references are
            // missing.
            enabled = false;
            return;
        }

        // The template stays hidden, and only its clones are shown.
        starPrefab.gameObject.SetActive(false);
        CreateStars();

        reviewButton.onClick.AddListener(OpenReviewPage);
        laterButton.onClick.AddListener(ClosePanel);
        closeButton.onClick.AddListener(ClosePanel);

        reviewButton.interactable = false;
        laterButton.gameObject.SetActive(true);
        closeButton.gameObject.SetActive(true);

        panelRoot.SetActive(false);
    }

    private void CreateStars()
    {
        // Reuses a child named ReviewStarsContainer if one exists. Otherwise it builds a centered
        // row sized for five stars plus four gaps, which is 5*72 + 4*16 = 424 by 72 with the
        // defaults.
        RectTransform starsParent = panelRoot.transform.Find("ReviewStarsContainer") as RectTransform;
        if (starsParent == null)
        {
            GameObject container = new GameObject(
                "ReviewStarsContainer",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup));
            starsParent = container.GetComponent<RectTransform>();
            starsParent.SetParent(panelRoot.transform, false);
            starsParent.anchorMin = new Vector2(0.5f, 0.5f);
            starsParent.anchorMax = new Vector2(0.5f, 0.5f);
            starsParent.pivot = new Vector2(0.5f, 0.5f);
            starsParent.anchoredPosition = new Vector2(0f, -130f);
            starsParent.sizeDelta = new Vector2(5 * starSize + 4 * starSpacing, starSize);

            HorizontalLayoutGroup layout = container.GetComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.spacing = starSpacing;
            // Child size control is off so each star keeps the starSize set on its RectTransform.
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
        }

        for (int rating = 1; rating <= 5; rating++)
        {
            Image star = Object.Instantiate(starPrefab, starsParent, false);
            star.name = $"Star_{rating}";
            star.gameObject.SetActive(true);
            star.rectTransform.sizeDelta = new Vector2(starSize, starSize);
            Button starButton = star.GetComponent<Button>();
            if (starButton == null)
            {
                Debug.LogError("[ReviewPanel] Star template is missing its Button component.", star);
                // A clone without a Button is hidden and not added, so the stars list can end up
                // shorter than five.
                star.gameObject.SetActive(false);
                continue;
            }

            // Copies the loop variable so each listener keeps its own rating from 1 to 5.
            int capturedRating = rating;
            starButton.onClick.AddListener(() => SelectRating(capturedRating));
            stars.Add(star);
        }

        if (stars.Count != 5)
        {
            Debug.LogError($"[ReviewPanel] Expected 5 star buttons, created {stars.Count}.", this);
            return;
        }
        // Resets the display to no stars only when all five were created. Otherwise the review
        // button stays disabled from Awake.
        SelectRating(0);
    }

    private void SelectRating(int rating)
    {
        selectedStars = Mathf.Clamp(rating, 0, 5);
        for (int i = 0; i < stars.Count; i++)
            stars[i].color = i < selectedStars ? ActiveStarColor : InactiveStarColor;

        if (reviewButton != null)
            reviewButton.interactable = selectedStars > 0;
    }

    private IEnumerator Start()
    {
        bool promptAlreadyCompleted =
            PlayerPrefs.GetInt(PromptCompletedKey, 0) == 1 ||
            PlayerPrefs.GetInt(LegacyReviewSubmittedKey, 0) == 1;
        if (promptAlreadyCompleted)
            yield break;

        // The count is incremented and saved before the limit check, so with maxPromptEntries 2
        // the panel can appear on the first and second Start and never after.
        int entryNumber = PlayerPrefs.GetInt(PromptEntryCountKey, 0) + 1;
        PlayerPrefs.SetInt(PromptEntryCountKey, entryNumber);
        PlayerPrefs.Save();

        if (entryNumber > maxPromptEntries)
            yield break;

        // A realtime wait ignores Time.timeScale, so a paused game does not hold the panel back.
        yield return new WaitForSecondsRealtime(Mathf.Max(0f, showDelaySeconds));
        if (panelRoot != null)
            panelRoot.SetActive(true);
    }

    private void OpenReviewPage()
    {
        // Guards against repeated clicks. The flag is never reset, so this instance starts the
        // store flow only once.
        if (isOpeningStore)
        {
            return;
        }

        isOpeningStore = true;
        // Marking completion first means the prompt does not return, whichever path the review
        // request then takes.
        PlayerPrefs.SetInt(PromptCompletedKey, 1);
        PlayerPrefs.Save();

        ClosePanel();

        // The callback logs that native review is unavailable and opens the store page URL
        // instead.
        NativeStoreReviewCoordinator.RequestReviewFromUser(() =>
        {
            string url = GetReviewUrl();
            Debug.LogWarning($"[ReviewPanel] Native review unavailable; opening store page: {url}");
            Application.OpenURL(url);
        });
    }

    private void ClosePanel()
    {
        if (panelRoot != null)
            panelRoot.SetActive(false);
    }

    private static string GetReviewUrl()
    {
        // Returns the Google Play page address on every platform.
        return GooglePlayReviewUrl;
    }
}
