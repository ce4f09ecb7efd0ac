/*
 * Gives other code direct access to the MVP panel's winner-team text, player text, avatar and
 * team-color image, and lets it show or hide the panel. Visibility works by activating or
 * deactivating the GameObject. Fading works through a CanvasGroup that is fetched or added the
 * first time it is read. ApplyTeamColor tints the color image and the winner text together.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    [DisallowMultipleComponent]
    public sealed class MvpPanelUI : MonoBehaviour
    {
        [SerializeField] private Text mvpWinnerTeamText;
        [SerializeField] private Text mvpPlayerText;
        [SerializeField] private Image mvpPlayerAvatarImage;
        [SerializeField] private Image mvpTeamColorImage;

        private CanvasGroup canvasGroup;

        public Text WinnerTeamText => mvpWinnerTeamText;
        public Text PlayerText => mvpPlayerText;
        public Image PlayerAvatarImage => mvpPlayerAvatarImage;
        public Image TeamColorImage => mvpTeamColorImage;
        /// <summary>
        /// True only when the object's own active flag is set and every parent is active too.
        /// </summary>
        public bool IsVisible => gameObject.activeInHierarchy && gameObject.activeSelf;
        /// <summary>
        /// Looks up an existing CanvasGroup the first time it is read and adds one if there is
        /// none, so callers never get null.
        /// </summary>
        public CanvasGroup CanvasGroup
        {
            get
            {
                if (canvasGroup == null)
                {
                    canvasGroup = GetComponent<CanvasGroup>();

                    if (canvasGroup == null)
                    {
                        canvasGroup = gameObject.AddComponent<CanvasGroup>();
                    }
                }

                return canvasGroup;
            }
        }

        /// <summary>
        /// Calls SetActive only when the flag actually changes.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (gameObject.activeSelf != visible)
            {
                gameObject.SetActive(visible);
            }
        }

        public void ApplyTeamColor(Color color, float imageAlpha)
        {
            if (mvpTeamColorImage != null)
            {
                // The image gets the team color with its alpha replaced, while the text keeps the
                // color's own alpha: color (1,0,0,1) with imageAlpha 0.5 gives the image
                // (1,0,0,0.5) and the text (1,0,0,1).
                Color imageColor = color;
                imageColor.a = imageAlpha;
                mvpTeamColorImage.color = imageColor;
            }

            if (mvpWinnerTeamText != null)
            {
                mvpWinnerTeamText.color = color;
            }
        }
    }
}
