using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Компонент для вьюхи прогресса с группой UI элементов:
    /// иконка, название, таймер и слайдер-индикатор.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ProgressViewUI : MonoBehaviour
    {
        [SerializeField]
        private Image iconImage;

        [SerializeField]
        private Text titleText;

        [SerializeField]
        private Text timeText;

        [SerializeField]
        private Slider progressSlider;

        public Image IconImage => iconImage;
        public Text TitleText => titleText;
        public Text TimeText => timeText;
        public Slider ProgressSlider => progressSlider;

        /// <summary>
        /// Устанавливает видимость группы.
        /// </summary>
        public void SetVisible(bool visible)
        {
            // This checks activeSelf, not activeInHierarchy. Under an inactive parent,
            // SetVisible(true) still activates this object, but it stays hidden.
            if (gameObject.activeSelf != visible)
            {
                gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Установить содержимое вьюхи прогресса.
        /// </summary>
        /// <param name="icon">Иконка</param>
        /// <param name="title">Заголовок</param>
        /// <param name="time">Строка времени</param>
        /// <param name="normalizedProgress">Нормализованный прогресс (0-1)</param>
        public void SetContent(Sprite icon, string title, string time, float normalizedProgress)
        {
            // Each unassigned field is skipped. A null icon clears the sprite without hiding the
            // image.
            if (iconImage != null)
            {
                iconImage.sprite = icon;
            }

            if (titleText != null)
            {
                titleText.text = title;
            }

            if (timeText != null)
            {
                timeText.text = time;
            }

            if (progressSlider != null)
            {
                // normalizedValue maps onto the slider's min..max. With min 0 and max 30, 0.5
                // gives 15, and 1.4 clamps to 30.
                progressSlider.normalizedValue = Mathf.Clamp01(normalizedProgress);
            }
        }
    }
}
