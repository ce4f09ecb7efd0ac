/*
 * Holds crosshair appearance settings, keeps them in PlayerPrefs, and applies them to crosshair
 * images. A friend-search result row is defined alongside. CrosshairStyle carries the values and
 * clamps them in Validate. CrosshairStylePreferences caches one validated copy, serialises it as
 * JSON under a single key, and on Save pushes it to every registered DynamicCrosshair and to
 * Crosshair.ApplySavedStyle. Writing to disk is left to Flush. DynamicCrosshair finds existing
 * child images, eases its line spread toward a target set through SetSpreadDegrees, and places its
 * four lines by moving their pivots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Serializable so JsonUtility can write and read the public fields. The field defaults equal
    /// the fallbacks Validate uses.
    /// </summary>
    [Serializable]
    public sealed class CrosshairStyle
    {
        /// <summary>
        /// PointSize, LineThickness, LineLength and LineGap end up as RectTransform sizes and
        /// offsets in canvas units in DynamicCrosshair.UpdateLinePositions.
        /// </summary>
        public float PointSize = 5f;
        public bool LinesEnabled = true;
        public float LineThickness = 3f;
        public float LineLength = 9f;
        public float LineGap = 3f;
        public bool IsDynamic = true;
        /// <summary>
        /// Parsed with ColorUtility.TryParseHtmlString. Validate resets any string that does not
        /// parse.
        /// </summary>
        public string HexColor = "#3BFF46FF";

        /// <summary>
        /// Member-wise copy. Every field is a value type or a string, so the copy shares no mutable
        /// state with the source. Callers get copies so they cannot change the cached or applied
        /// style.
        /// </summary>
        public CrosshairStyle Copy()
        {
            return new CrosshairStyle
            {
                PointSize = PointSize,
                LinesEnabled = LinesEnabled,
                LineThickness = LineThickness,
                LineLength = LineLength,
                LineGap = LineGap,
                IsDynamic = IsDynamic,
                HexColor = HexColor
            };
        }

        /// <summary>
        /// Clamps each size into its range, for example LineLength 50 becomes 30 and LineGap -4
        /// becomes 0. LinesEnabled and IsDynamic are left as they are.
        /// </summary>
        public void Validate()
        {
            PointSize = ClampFinite(PointSize, 0f, 20f, 5f);
            LineThickness = ClampFinite(LineThickness, 1f, 10f, 3f);
            LineLength = ClampFinite(LineLength, 2f, 30f, 9f);
            LineGap = ClampFinite(LineGap, 0f, 20f, 3f);

            if (!ColorUtility.TryParseHtmlString(HexColor, out _))
            {
                HexColor = "#3BFF46FF";
            }
        }

        /// <summary>
        /// A NaN value would pass through Mathf.Clamp unchanged, because both of its comparisons
        /// are false, so non-finite input is swapped for the fallback first. For example, +Infinity
        /// PointSize becomes 5, not the upper bound 20.
        /// </summary>
        private static float ClampFinite(float value, float min, float max, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) value = fallback;
            return Mathf.Clamp(value, min, max);
        }
    }

    /// <summary>
    /// Loads crosshair settings synchronously from PlayerPrefs.
    /// </summary>
    public static class CrosshairStylePreferences
    {
        /// <summary>
        /// The single validated style shared by Load and Save. It is never returned directly, only
        /// copied.
        /// </summary>
        private static CrosshairStyle cachedStyle;

        /// <summary>
        /// Only the first call reads PlayerPrefs. After that, callers get a copy of the cache, so
        /// changes to the key made outside Save are not seen. A missing key caches the defaults
        /// without writing anything.
        /// </summary>
        public static CrosshairStyle Load()
        {
            if (cachedStyle != null) return cachedStyle.Copy();

            if (!PlayerPrefs.HasKey("PlayerCrosshairStyle"))
            {
                cachedStyle = new CrosshairStyle();
                return cachedStyle.Copy();
            }

            string json = PlayerPrefs.GetString("PlayerCrosshairStyle");
            CrosshairStyle loadedStyle = JsonUtility.FromJson<CrosshairStyle>(json);
            // A null result from JsonUtility falls back to defaults with a warning instead of
            // failing.
            if (loadedStyle == null)
            {
                Debug.LogWarning("[Crosshair] Saved crosshair settings are invalid; using defaults.");
                loadedStyle = new CrosshairStyle();
            }
            // Stored values may be out of range or edited, so they are clamped before being
            // cached.
            loadedStyle.Validate();
            cachedStyle = loadedStyle;
            return cachedStyle.Copy();
        }

        /// <summary>
        /// Copies the caller's object so later edits to it do not affect the cache. It validates,
        /// updates the cache, writes the JSON, then restyles live crosshairs. It does not call
        /// PlayerPrefs.Save; that is Flush.
        /// </summary>
        public static void Save(CrosshairStyle style)
        {
            if (style == null) throw new ArgumentNullException(nameof(style));
            CrosshairStyle storedStyle = style.Copy();
            storedStyle.Validate();
            cachedStyle = storedStyle;
            PlayerPrefs.SetString("PlayerCrosshairStyle", JsonUtility.ToJson(storedStyle));
            DynamicCrosshair.ApplySavedStyle(storedStyle);
            Crosshair.ApplySavedStyle(storedStyle);
        }

        /// <summary>
        /// Routes defaults through Save, so the cache, the stored key and every live crosshair all
        /// revert together.
        /// </summary>
        public static void Reset()
        {
            Save(new CrosshairStyle());
        }

        /// <summary>
        /// Writes pending PlayerPrefs changes to storage; Save and Reset only change them in
        /// memory.
        /// </summary>
        public static void Flush()
        {
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Reuses the scene-authored Crosshair prefab points as the real in-game crosshair.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DynamicCrosshair : MonoBehaviour
    {
        /// <summary>
        /// Instances that are currently enabled. OnEnable adds them, OnDisable and OnDestroy remove
        /// them, and ApplySavedStyle walks the list.
        /// </summary>
        private static readonly List<DynamicCrosshair> ActiveCrosshairs = new List<DynamicCrosshair>();

        /// <summary>
        /// Rate of the exponential approach in Update. Values below 0.01 are treated as 0.01.
        /// </summary>
        [SerializeField]
        private float spreadSmoothing = 12f;

        private Image topLine;
        private Image bottomLine;
        private Image leftLine;
        private Image rightLine;
        private Image centerPoint;
        /// <summary>
        /// Images whose object name ends with "RecoilPoint". They take the style colour and are
        /// hidden while in preview mode.
        /// </summary>
        private Image[] recoilPoints;
        private CrosshairStyle style;
        /// <summary>
        /// SetSpreadDegrees sets targetSpreadPixels; Update moves displayedSpreadPixels toward it
        /// each frame.
        /// </summary>
        private float targetSpreadPixels;
        private float displayedSpreadPixels;
        /// <summary>
        /// While true, OnEnable skips reloading the saved style, so a style being previewed is not
        /// overwritten.
        /// </summary>
        private bool previewMode;

        private void Awake()
        {
            // Images must be resolved before ApplyStyle can colour and size them.
            EnsureVisuals();
            ApplyStyle(CrosshairStylePreferences.Load());
        }

        private void OnEnable()
        {
            if (!ActiveCrosshairs.Contains(this)) ActiveCrosshairs.Add(this);
            // Re-enabling picks up any style saved while the object was inactive.
            if (!previewMode) ApplyStyle(CrosshairStylePreferences.Load());
        }

        private void OnDisable()
        {
            ActiveCrosshairs.Remove(this);
        }

        private void OnDestroy()
        {
            ActiveCrosshairs.Remove(this);
        }

        private void Update()
        {
            // Frame-rate independent smoothing on unscaled time, so it still moves when timeScale
            // is 0. At smoothing 12 and dt 1/60, blend is 1 - e^-0.2 ≈ 0.181, so moving from 0
            // toward a target of 20 reaches about 3.6 after one frame.
            float blend = 1f - Mathf.Exp(-Mathf.Max(0.01f, spreadSmoothing) * Time.unscaledDeltaTime);
            displayedSpreadPixels = Mathf.Lerp(displayedSpreadPixels, targetSpreadPixels, blend);
            UpdateLinePositions();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry. Unity's overloaded == also
        /// catches destroyed components.
        /// </summary>
        public static void ApplySavedStyle(CrosshairStyle savedStyle)
        {
            for (int i = ActiveCrosshairs.Count - 1; i >= 0; i--)
            {
                DynamicCrosshair crosshair = ActiveCrosshairs[i];
                if (crosshair == null)
                {
                    ActiveCrosshairs.RemoveAt(i);
                    continue;
                }

                crosshair.ApplyStyle(savedStyle);
            }
        }

        /// <summary>
        /// Turns a spread angle into a pixel offset from the centre: tan(angle) × half the screen
        /// height, divided by the canvas scale. For example, 6° at 1080 px and scale 1 gives 0.1051
        /// × 540 ≈ 56.8; at scale 2 it gives ≈ 28.4. Angles are capped at 12°. A missing or
        /// non-dynamic style, or an inactive component, sets the target to 0, so the lines ease
        /// back in.
        /// </summary>
        public void SetSpreadDegrees(float degrees)
        {
            if (style == null || !style.IsDynamic || !isActiveAndEnabled)
            {
                targetSpreadPixels = 0f;
                return;
            }

            float clampedDegrees = Mathf.Clamp(degrees, 0f, 12f);
            float scaleFactor = 1f;
            Canvas parentCanvas = GetComponentInParent<Canvas>();
            // Near-zero scale factors are ignored so the division cannot blow up.
            if (parentCanvas != null && parentCanvas.scaleFactor > 0.001f) scaleFactor = parentCanvas.scaleFactor;
            targetSpreadPixels = Mathf.Tan(clampedDegrees * Mathf.Deg2Rad) * Screen.height * 0.5f / scaleFactor;
        }

        /// <summary>
        /// newStyle must not be null, since Copy is called on it. A validated private copy is kept,
        /// so the caller's instance can change later without effect here.
        /// </summary>
        public void ApplyStyle(CrosshairStyle newStyle)
        {
            EnsureVisuals();
            style = newStyle.Copy();
            style.Validate();

            // After Validate the string should parse; Color.green covers the failing case.
            if (!ColorUtility.TryParseHtmlString(style.HexColor, out Color lineColor)) lineColor = Color.green;

            SetImageColor(topLine, lineColor);
            SetImageColor(bottomLine, lineColor);
            SetImageColor(leftLine, lineColor);
            SetImageColor(rightLine, lineColor);
            SetImageColor(centerPoint, lineColor);
            if (recoilPoints != null)
            {
                foreach (Image recoilPoint in recoilPoints)
                {
                    SetImageColor(recoilPoint, lineColor);
                }
            }

            SetImageActive(topLine, style.LinesEnabled);
            SetImageActive(bottomLine, style.LinesEnabled);
            SetImageActive(leftLine, style.LinesEnabled);
            SetImageActive(rightLine, style.LinesEnabled);
            // PointSize may be validated down to 0, which hides the centre point instead of giving
            // it a zero-size rect.
            SetImageActive(centerPoint, style.PointSize > 0.01f);

            // Only the target is dropped; Update still eases the displayed spread down to zero.
            if (!style.IsDynamic) targetSpreadPixels = 0f;
            UpdateLinePositions();
        }

        /// <summary>
        /// Hides recoil points while previewing and shows them again when preview ends.
        /// </summary>
        public void SetPreviewMode(bool enabled)
        {
            previewMode = enabled;
            EnsureVisuals();
            if (recoilPoints == null) return;
            foreach (Image recoilPoint in recoilPoints)
            {
                SetImageActive(recoilPoint, !previewMode);
            }
        }

        /// <summary>
        /// topLine is used as the marker that the lookup has run. If the top line is never found,
        /// the whole search runs again on every call.
        /// </summary>
        private void EnsureVisuals()
        {
            if (topLine != null) return;

            // Panels referenced by a Crosshair component on the same object come first. Name
            // lookup only fills slots still empty.
            Crosshair crosshair = GetComponent<Crosshair>();
            if (crosshair != null)
            {
                topLine = GetImage(crosshair.TopAccuracyPanel);
                bottomLine = GetImage(crosshair.BottomAccuracyPanel);
                leftLine = GetImage(crosshair.LeftAccuracyPanel);
                rightLine = GetImage(crosshair.RightAccuracyPanel);
                centerPoint = GetImage(crosshair.CenterPoint);
            }

            // Includes inactive children so hidden images are still found.
            Image[] images = GetComponentsInChildren<Image>(true);
            topLine = topLine ?? FindExistingImage(images, "TopAccuracyPoint", "CrosshairTop");
            bottomLine = bottomLine ?? FindExistingImage(images, "BottomAccuracyPoint", "CrosshairBottom");
            leftLine = leftLine ?? FindExistingImage(images, "LeftAccuracyPoint", "CrosshairLeft");
            rightLine = rightLine ?? FindExistingImage(images, "RightAccuracyPoint", "CrosshairRight");
            centerPoint = centerPoint ?? FindExistingImage(images, "CenterPoint", "CrosshairCenter");

            List<Image> recoil = new List<Image>();
            foreach (Image image in images)
            {
                // Suffix match ignores case, so "LeftRecoilPoint" and "leftrecoilpoint" both
                // count.
                if (image.gameObject.name.EndsWith("RecoilPoint", StringComparison.OrdinalIgnoreCase))
                {
                    recoil.Add(image);
                }
            }
            recoilPoints = recoil.ToArray();

            // Missing images are only logged; every later use skips null images.
            RequireExistingImage(topLine, "TopAccuracyPoint");
            RequireExistingImage(bottomLine, "BottomAccuracyPoint");
            RequireExistingImage(leftLine, "LeftAccuracyPoint");
            RequireExistingImage(rightLine, "RightAccuracyPoint");
            RequireExistingImage(centerPoint, "CenterPoint");

            if (previewMode)
            {
                if (recoilPoints.Length > 0)
                {
                    foreach (Image recoilPoint in recoilPoints) SetImageActive(recoilPoint, false);
                }
            }
        }

        /// <summary>
        /// The outer loop runs over images in hierarchy order, so the first image matching any of
        /// the names wins, whatever the order of the names. Name matching ignores case.
        /// </summary>
        private static Image FindExistingImage(Image[] images, params string[] names)
        {
            foreach (Image image in images)
            {
                foreach (string name in names)
                {
                    if (string.Equals(image.gameObject.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return image;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null both for a null panel and for a panel without an Image; only the second
        /// case is logged.
        /// </summary>
        private static Image GetImage(RectTransform rectTransform)
        {
            if (rectTransform == null) return null;
            Image image = rectTransform.GetComponent<Image>();
            if (image == null) Debug.LogError($"Crosshair panel '{rectTransform.name}' is missing an Image component.", rectTransform);
            return image;
        }

        private void RequireExistingImage(Image image, string objectName)
        {
            if (image == null)
            {
                Debug.LogError($"The existing crosshair image '{objectName}' is missing under '{name}'. No replacement image was created.", this);
                return;
            }

            // Found images stop receiving raycasts, so the crosshair does not block clicks on UI
            // beneath it.
            image.raycastTarget = false;
        }

        private void UpdateLinePositions()
        {
            if (style == null) return;
            float gap = style.LineGap + displayedSpreadPixels;
            // All four lines get the same thickness-by-length size. Each line's direction is not
            // set here.
            SetLineRect(topLine, new UnityEngine.Vector2(style.LineThickness, style.LineLength), gap);
            SetLineRect(bottomLine, new UnityEngine.Vector2(style.LineThickness, style.LineLength), gap);
            SetLineRect(leftLine, new UnityEngine.Vector2(style.LineThickness, style.LineLength), gap);
            SetLineRect(rightLine, new UnityEngine.Vector2(style.LineThickness, style.LineLength), gap);
            SetRect(centerPoint, new UnityEngine.Vector2(style.PointSize, style.PointSize), UnityEngine.Vector2.zero);
        }

        /// <summary>
        /// Anchored position stays at zero and the pivot's y is set below the rect, so the rect
        /// starts gap units from the origin along its local up axis. For example, gap 3 and length
        /// 9 give pivot y ≈ -0.333. Mathf.Max keeps the divisor at least 1.
        /// </summary>
        private static void SetLineRect(Image image, UnityEngine.Vector2 size, float gap)
        {
            if (image == null) return;
            RectTransform rectTransform = image.rectTransform;
            rectTransform.sizeDelta = size;
            // Positive gap moves the fixed-origin line outward from the centre; anchoredPosition must not also move it.
            rectTransform.pivot = new UnityEngine.Vector2(0.5f, -gap / Mathf.Max(1f, size.y));
            rectTransform.anchoredPosition = UnityEngine.Vector2.zero;
        }

        private static void SetRect(Image image, UnityEngine.Vector2 size, UnityEngine.Vector2 position)
        {
            if (image == null) return;
            RectTransform rectTransform = image.rectTransform;
            rectTransform.sizeDelta = size;
            rectTransform.anchoredPosition = position;
        }

        private static void SetImageColor(Image image, Color color)
        {
            if (image != null) image.color = color;
        }

        private static void SetImageActive(Image image, bool active)
        {
            if (image != null) image.gameObject.SetActive(active);
        }
    }
}

namespace TallaFen.TS.UI
{
    /// <summary>
    /// One row of a friend search list. Button clicks go to callbacks supplied through
    /// SetCallbacks, and a click on the row itself toggles a popup menu.
    /// </summary>
    public class FindFriendRowView : MonoBehaviour
    {
        public Image backgroundImage; // Для изменения цвета фона
        public Image avatarStatusImage; // Иконка статуса под аватаром
        public UnityEngine.UI.RawImage avatarImage;
        public Text uidText;
        public Text nameText;
        public Text statusText;
        public RawImage clanAvatarFlag;
        public Image authorBadgeImage;
        public Button authorBadgeButton;
        public bool showAuthorBadge = true;
        
        public Button primaryActionButton; // 🔥 КНОПКА 1: Добавить в друзья
        public Button profileActionButton; // 🔥 КНОПКА 2: На профиль
        
        public Text primaryActionButtonText;
        public GameObject friendStateIndicator; // Показывается после добавления
        public GameObject buttonsContainer; // 🔥 WO_FindFriendPopUpTransition - контейнер для кнопок
        
        private int friendUserId;
        private string friendNickname;
        private string authorChannelUrl;
        private System.Action<int> onViewProfileCallback;
        private System.Action<int> onAddFriendCallback;
        private System.Action<int> onCancelRequestCallback; // Для кнопки "Отменить"
        /// <summary>
        /// When true, primary button clicks are ignored. SetPrimaryActionLocked sets it and
        /// SetFriendshipState(true) clears it.
        /// </summary>
        private bool _primaryActionLocked;
        
        private FriendPopupMenu currentPopup;
        /// <summary>
        /// Label restored by ResetPrimaryButtonText and SetFriendshipState(false); SetupFriendData
        /// replaces it.
        /// </summary>
        private string primaryActionButtonOriginalText = "Добавить в друзья";
        /// <summary>
        /// Sprite captured in Awake so RestoreDefaultMiniProfileBackground can put it back.
        /// </summary>
        private Sprite defaultMiniProfileBackgroundSprite;

        public int UserId => friendUserId;

        private void Awake()
        {
            // References must be resolved before the buttons they point to can be wired.
            ResolveMissingReferences();
            if (backgroundImage != null) defaultMiniProfileBackgroundSprite = backgroundImage.sprite;
            
            if (primaryActionButton != null)
            {
                // RemoveAllListeners drops listeners added from script, so a repeated Awake cannot
                // stack duplicate handlers.
                primaryActionButton.onClick.RemoveAllListeners();
                primaryActionButton.onClick.AddListener(OnPrimaryActionClicked);
            }
            
            if (profileActionButton != null)
            {
                profileActionButton.onClick.RemoveAllListeners();
                profileActionButton.onClick.AddListener(OnProfileActionClicked);
            }
            
            SetupRowClick();
            // Falls back to a Button on the badge image when none is assigned.
            if (authorBadgeButton == null && authorBadgeImage != null) authorBadgeButton = authorBadgeImage.GetComponent<Button>();
            if (authorBadgeButton != null)
            {
                authorBadgeButton.onClick.RemoveAllListeners();
                authorBadgeButton.onClick.AddListener(OnAuthorBadgeClicked);
            }
        }

        /// <summary>
        /// With no captured sprite, the background is hidden rather than shown blank. Alpha is
        /// forced back to fully opaque.
        /// </summary>
        public void RestoreDefaultMiniProfileBackground()
        {
            if (backgroundImage == null) return;
            backgroundImage.sprite = defaultMiniProfileBackgroundSprite;
            backgroundImage.gameObject.SetActive(defaultMiniProfileBackgroundSprite != null);
            Color color = backgroundImage.color;
            color.a = 1f;
            backgroundImage.color = color;
        }
        
        /// <summary>
        /// Only fills unassigned fields, each with the first child in hierarchy order whose name
        /// contains one of the listed substrings. The match is case-sensitive and includes inactive
        /// objects and the row itself.
        /// </summary>
        private void ResolveMissingReferences()
        {
            // 🔥 ИЩЕМ КНОПКУ "ДОБАВИТЬ В ДРУЗЬЯ" (Primary)
            if (primaryActionButton == null)
            {
                primaryActionButton = GetComponentsInChildren<Button>(true)
                    .FirstOrDefault(b => b.name.Contains("Primary") || b.name.Contains("Add") || b.name.Contains("Friend"));
            }
            
            // 🔥 ИЩЕМ КНОПКУ "ПРОФИЛЬ" (Secondary)
            if (profileActionButton == null)
            {
                profileActionButton = GetComponentsInChildren<Button>(true)
                    .FirstOrDefault(b => b.name.Contains("Profile") || b.name.Contains("View"));
            }
            
            // 🔥 ИЩЕМ ТЕКСТ КНОПКИ
            if (primaryActionButtonText == null)
            {
                primaryActionButtonText = GetComponentsInChildren<Text>(true)
                    .FirstOrDefault(t => t.name.Contains("Primary") || t.name.Contains("Action") || t.name.Contains("Button"));
            }
            
            // 🔥 ИЩЕМ ИНДИКАТОР ДРУГА
            if (friendStateIndicator == null)
            {
                var indicator = GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name.Contains("FriendState") || t.name.Contains("Check") || t.name.Contains("Tick") || t.name.Contains("Status"));
                if (indicator != null)
                    friendStateIndicator = indicator.gameObject;
            }
            
            // 🔥 ИЩЕМ КОНТЕЙНЕР КНОПОК (WO_FindFriendPopUpTransition)
            if (buttonsContainer == null)
            {
                var container = GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name.Contains("Buttons") || t.name.Contains("Actions") || t.name.Contains("Container"));
                if (container != null)
                    buttonsContainer = container.gameObject;
            }
        }
        
        /// <summary>
        /// Adds a Button when the row has none, so the whole row can be clicked.
        /// </summary>
        private void SetupRowClick()
        {
            Button clickButton = GetComponent<Button>();
            if (clickButton == null)
                clickButton = gameObject.AddComponent<Button>();
            
            clickButton.onClick.RemoveAllListeners();
            clickButton.onClick.AddListener(OnRowClicked);
        }
        
        // 🔥 МЕТОД ДЛЯ ОТОБРАЖЕНИЯ ПОЛНОГО СТАТУСА
        public void SetupFriendData(int userId, string nickname, Texture avatar, string status, Texture clanAvatar, bool isAlreadyFriend, string primaryButtonText = "Добавить в друзья", bool isAuthor = false, string channelUrl = "")
        {
            // References are resolved again so a row configured before its Awake ran still finds
            // its children. A null avatar keeps whatever texture was shown before.
            ResolveMissingReferences();
            
            friendUserId = userId;
            friendNickname = nickname;
            // Becomes the label that later resets restore.
            primaryActionButtonOriginalText = primaryButtonText;
            authorChannelUrl = channelUrl;
            SetAuthorBadge(isAuthor);
            
            // UID и Ник
            if (uidText != null)
                uidText.text = "ID: " + userId;
            if (nameText != null)
                nameText.text = nickname;
            
            // Статус
            if (statusText != null)
                statusText.text = status;
            
            // Аватарка
            if (avatarImage != null && avatar != null)
                avatarImage.texture = avatar;
            
            // Флаг клана
            if (clanAvatarFlag != null)
            {
                // A null clan texture hides the flag instead of leaving an old one visible.
                if (clanAvatar != null)
                {
                    clanAvatarFlag.texture = clanAvatar;
                    clanAvatarFlag.gameObject.SetActive(true);
                }
                else
                {
                    clanAvatarFlag.gameObject.SetActive(false);
                }
            }
            
            // Текст кнопки
            if (primaryActionButtonText != null)
                primaryActionButtonText.text = primaryButtonText;
            
            ApplyFriendshipVisualState(isAlreadyFriend);
            
            // Не вызываем callback!
        }
        
        /// <summary>
        /// Replaces all three callbacks. Omitting onCancelRequest sets it to null, which turns off
        /// the cancel branch in OnPrimaryActionClicked.
        /// </summary>
        public void SetCallbacks(System.Action<int> onViewProfile, System.Action<int> onAddFriend, System.Action<int> onCancelRequest = null)
        {
            onViewProfileCallback = onViewProfile;
            onAddFriendCallback = onAddFriend;
            onCancelRequestCallback = onCancelRequest;
        }
        
        /// <summary>
        /// Without a FriendsController, popup prefab or canvas, this opens the profile through the
        /// callback. Otherwise it toggles: a second click destroys the open popup and returns
        /// without opening a new one.
        /// </summary>
        private void OnRowClicked()
        {
            FriendsController fc = FriendsController.Instance;
            
            if (fc == null || fc.friendPopupMenuPrefab == null || fc.popupCanvas == null)
            {
                onViewProfileCallback?.Invoke(friendUserId);
                return;
            }
            
            // Unity's == treats a popup destroyed elsewhere as null, so a fresh one is made.
            if (currentPopup != null)
            {
                Destroy(currentPopup.gameObject);
                currentPopup = null;
                return;
            }
            
            currentPopup = Instantiate(fc.friendPopupMenuPrefab, fc.popupCanvas.transform);
            currentPopup.friendsReference = fc;
            currentPopup.transform.SetAsLastSibling();
            
            if (fc.popupBlocker != null)
            {
                fc.popupBlocker.gameObject.SetActive(true);
                // The popup was just moved last, so the blocker goes directly beneath it.
                fc.popupBlocker.transform.SetSiblingIndex(currentPopup.transform.GetSiblingIndex() - 1);
            }
            
            // 🔥 Только "Посмотреть профиль" в попапе
            currentPopup.AddButton("Посмотреть профиль", () => {
                // Reads friendUserId when clicked, not when the popup was built. The Menu profile
                // screen is preferred, with the callback as fallback.
                if (Menu.Instance != null)
                {
                    Menu.Instance.ShowFriendProfile(friendUserId, friendNickname);
                }
                else
                {
                    onViewProfileCallback?.Invoke(friendUserId);
                }
            });
        }
        
        private void OnPrimaryActionClicked()
        {
            if (_primaryActionLocked) return;
            
            // Проверяем, это кнопка "Отменить"?
            if (onCancelRequestCallback != null && primaryActionButtonText != null && primaryActionButtonText.text == "Отменить")
            {
                onCancelRequestCallback?.Invoke(friendUserId);
            }
            else
            {
                onAddFriendCallback?.Invoke(friendUserId);
            }
        }
        
        private void OnProfileActionClicked()
        {
            onViewProfileCallback?.Invoke(friendUserId);
        }
        
        public void SetAvatarStatusColor(Color color)
        {
            if (avatarStatusImage != null)
                avatarStatusImage.color = color;
        }
        
        public void SetAuthorBadge(bool visible)
        {
            showAuthorBadge = visible;
            if (authorBadgeImage != null) authorBadgeImage.gameObject.SetActive(visible);
            // Hiding the badge also makes its button non-interactive.
            if (authorBadgeButton != null) authorBadgeButton.interactable = visible;
        }

        private void OnAuthorBadgeClicked()
        {
            // Does nothing when NoticeManager.Resolve returns null.
            NoticeManager.Resolve()?.ShowMediaAuthor(friendUserId, friendNickname, authorChannelUrl);
        }
        
        public void ResetPrimaryButtonText()
        {
            if (primaryActionButtonText != null)
                primaryActionButtonText.text = primaryActionButtonOriginalText;
        }
        
        // 🔥 МЕТОД ДЛЯ ИЗМЕНЕНИЯ ТЕКСТА КНОПКИ ИЗВНЕ
        public void SetPrimaryButtonText(string text)
        {
            if (primaryActionButtonText != null)
                primaryActionButtonText.text = text;
        }
        
        /// <summary>
        /// A null or empty buttonText leaves the current label unchanged.
        /// </summary>
        public void SetPrimaryActionLocked(bool locked, string buttonText = null)
        {
            _primaryActionLocked = locked;

            if (primaryActionButton != null)
            {
                primaryActionButton.interactable = !locked;
            }

            if (!string.IsNullOrEmpty(buttonText))
            {
                SetPrimaryButtonText(buttonText);
            }
        }
        
        // 🔥 КЛЮЧЕВОЙ МЕТОД: ПЕРЕВОДИТ ИЗ "НЕ ДРУГА" В "ДРУГА"
        public void SetFriendshipState(bool isFriend)
        {
            // Resolves references first, since ApplyFriendshipVisualState only works on fields
            // already found.
            ResolveMissingReferences();
            ApplyFriendshipVisualState(isFriend);
            
            if (isFriend)
            {
                // Clears any lock left by an add request. The primary button itself is already
                // hidden by ApplyFriendshipVisualState, so the changed label only shows if it is
                // shown again.
                _primaryActionLocked = false;
                if (primaryActionButton != null)
                {
                    primaryActionButton.interactable = true;
                }

                // 1. МЕНЯЕМ ТЕКСТ КНОПКИ
                if (primaryActionButtonText != null)
                {
                    primaryActionButtonText.text = GameLocalization.Translate("В друзьях");
                }
            }
            else
            {
                // Возвращаем исходный текст
                if (primaryActionButtonText != null)
                    primaryActionButtonText.text = primaryActionButtonOriginalText;
            }
        }

        /// <summary>
        /// Shows the indicator and hides the buttons container and primary button for friends, and
        /// the reverse otherwise. The profile button is set active, but it stays invisible if an
        /// inactive ancestor such as buttonsContainer holds it.
        /// </summary>
        private void ApplyFriendshipVisualState(bool isFriend)
        {
            // Показываем индикатор друга
            if (friendStateIndicator != null)
            {
                friendStateIndicator.SetActive(isFriend);
            }
            
            // 🔥 Скрываем кнопки если друг
            if (buttonsContainer != null)
            {
                buttonsContainer.SetActive(!isFriend);
            }
            
            // 🔥 Также скрываем Primary если друг
            if (primaryActionButton != null)
            {
                primaryActionButton.gameObject.SetActive(!isFriend);
            }
            
            // 🔥 Profile всегда видна
            if (profileActionButton != null)
            {
                profileActionButton.gameObject.SetActive(true);
            }

            // Создаем индикатор при необходимости
            if (isFriend && friendStateIndicator == null)
            {
                // Built only when no indicator exists, and stored afterwards, so it is created
                // once. Anchors 0.85–0.95 across and 0.15–0.85 up with zero offsets; on a 400×100
                // row that is a 40×70 box near the right edge.
                GameObject checkObj = new GameObject("FriendStateIndicator");
                checkObj.transform.SetParent(transform, false);
                Image img = checkObj.AddComponent<Image>();
                img.color = new Color(0.2f, 0.9f, 0.45f, 1f);

                RectTransform rt = checkObj.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.85f, 0.15f);
                rt.anchorMax = new Vector2(0.95f, 0.85f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                
                friendStateIndicator = checkObj;
                checkObj.SetActive(true);
            }
        }
    }
}
