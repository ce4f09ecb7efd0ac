/*
 * Makes sure the crosshair is made of five named child Images: four accuracy lines and a center
 * point. It builds them from the serialized sprites when none exist, and refuses to build when
 * only some exist. Only when that hierarchy is complete does Awake find or add a DynamicCrosshair
 * and apply the style loaded from CrosshairStylePreferences. The aiming reticle is a separate
 * serialized object that is shown and hidden on request.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class PlayerCrosshairUI : MonoBehaviour
    {
        [SerializeField] private Sprite crosshairLineSprite;
        [SerializeField] private Sprite crosshairCenterSprite;
        [SerializeField] private GameObject aimingReticle;

        public GameObject CrosshairRoot => gameObject;
        public GameObject AimingReticle => aimingReticle;

        private void Awake()
        {
            // If the hierarchy check fails, no DynamicCrosshair is added and no style is applied.
            if (!EnsureStandardCrosshairVisuals())
            {
                return;
            }

            DynamicCrosshair dynamicCrosshair = GetComponent<DynamicCrosshair>();
            if (dynamicCrosshair == null)
            {
                dynamicCrosshair = gameObject.AddComponent<DynamicCrosshair>();
            }

            dynamicCrosshair.ApplyStyle(CrosshairStylePreferences.Load());
        }

        public void ShowAimingReticle()
        {
            if (aimingReticle != null)
            {
                aimingReticle.SetActive(true);
            }
        }

        public void HideAimingReticle()
        {
            if (aimingReticle != null)
            {
                aimingReticle.SetActive(false);
            }
        }

        public bool IsAimingReticleActive()
        {
            // Uses activeInHierarchy, so this is false when a parent is inactive even if the
            // reticle's own flag is set.
            return aimingReticle != null && aimingReticle.activeInHierarchy;
        }

        /// <summary>
        /// Keeps previously serialized scene references but builds the four-part
        /// cross-shaped crosshair with a center point when none exists yet.
        /// </summary>
        private bool EnsureStandardCrosshairVisuals()
        {
            // Any Image on the root itself is disabled and made non-raycast, so only the built
            // parts draw and it cannot block input.
            Image legacyRootImage = GetComponent<Image>();
            if (legacyRootImage != null)
            {
                legacyRootImage.raycastTarget = false;
                legacyRootImage.enabled = false;
            }

            // Parts are matched by GameObject name among all child Images, including inactive
            // ones. Each lookup rescans the whole hierarchy.
            bool hasCompleteCrosshair =
                FindCrosshairImage("TopAccuracyPoint") != null &&
                FindCrosshairImage("BottomAccuracyPoint") != null &&
                FindCrosshairImage("LeftAccuracyPoint") != null &&
                FindCrosshairImage("RightAccuracyPoint") != null &&
                FindCrosshairImage("CenterPoint") != null;
            if (hasCompleteCrosshair)
            {
                return true;
            }

            // If even one named part already exists, building the full set would duplicate it, so
            // the method logs an error and stops.
            bool hasPartialCrosshair =
                FindCrosshairImage("TopAccuracyPoint") != null ||
                FindCrosshairImage("BottomAccuracyPoint") != null ||
                FindCrosshairImage("LeftAccuracyPoint") != null ||
                FindCrosshairImage("RightAccuracyPoint") != null ||
                FindCrosshairImage("CenterPoint") != null;
            if (hasPartialCrosshair)
            {
                Debug.LogError("[Crosshair] The in-game crosshair hierarchy is incomplete; refusing to create duplicate parts.", this);
                return false;
            }

            if (crosshairLineSprite == null || crosshairCenterSprite == null)
            {
                Debug.LogError("[Crosshair] Assign the line and center sprites on PlayerCrosshairUI.", this);
                return false;
            }

            RectTransform root = transform as RectTransform;
            if (root == null)
            {
                Debug.LogError("[Crosshair] The in-game crosshair root requires a RectTransform.", this);
                return false;
            }

            // The root becomes 100x100, and each line group is built at that same size, centered
            // on it.
            root.sizeDelta = new Vector2(100f, 100f);
            // Each group is rotated about the z axis, where a positive angle turns
            // counterclockwise. The line drawn pointing up becomes up at 0, down at 180, left at
            // 90 and right at -90.
            CreateCrosshairLineGroup(root, "TopGroup", "TopAccuracyPoint", 0f);
            CreateCrosshairLineGroup(root, "BottomGroup", "BottomAccuracyPoint", 180f);
            CreateCrosshairLineGroup(root, "LeftGroup", "LeftAccuracyPoint", 90f);
            CreateCrosshairLineGroup(root, "RightGroup", "RightAccuracyPoint", -90f);
            CreateCrosshairImage(root, "CenterPoint", crosshairCenterSprite, new Vector2(9f, 9f));
            return true;
        }

        private Image FindCrosshairImage(string imageName)
        {
            // Returns the first Image whose GameObject name matches exactly, or null.
            Image[] images = GetComponentsInChildren<Image>(true);
            for (int index = 0; index < images.Length; index++)
            {
                if (images[index].gameObject.name == imageName)
                {
                    return images[index];
                }
            }

            return null;
        }

        private void CreateCrosshairLineGroup(RectTransform root, string groupName, string imageName, float rotation)
        {
            // The line image is a child of a rotated, centered group, so the rotation moves the
            // line around the center instead of spinning it in place.
            GameObject groupObject = new GameObject(groupName, typeof(RectTransform));
            RectTransform group = (RectTransform)groupObject.transform;
            group.SetParent(root, false);
            group.anchorMin = new Vector2(0.5f, 0.5f);
            group.anchorMax = new Vector2(0.5f, 0.5f);
            group.anchoredPosition = Vector2.zero;
            group.sizeDelta = new Vector2(100f, 100f);
            group.pivot = new Vector2(0.5f, 0.5f);
            group.localRotation = Quaternion.Euler(0f, 0f, rotation);
            CreateCrosshairImage(group, imageName, crosshairLineSprite, new Vector2(10f, 27f));
        }

        private static Image CreateCrosshairImage(RectTransform parent, string imageName, Sprite sprite, Vector2 size)
        {
            GameObject imageObject = new GameObject(imageName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rectTransform = (RectTransform)imageObject.transform;
            rectTransform.SetParent(parent, false);
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.sizeDelta = size;
            // Lines use pivot y of -0.1, so with a height of 27 the line starts 2.7 units beyond
            // the center and ends 29.7 units away, leaving a gap around the center point. The
            // center point is pivoted at its middle.
            rectTransform.pivot = imageName == "CenterPoint"
                ? new Vector2(0.5f, 0.5f)
                : new Vector2(0.5f, -0.1f);

            Image image = imageObject.GetComponent<Image>();
            image.sprite = sprite;
            // Crosshair parts never catch pointer events.
            image.raycastTarget = false;
            return image;
        }
    }
}
