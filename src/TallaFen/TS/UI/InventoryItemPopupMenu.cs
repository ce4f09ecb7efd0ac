using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Всплывающее меню предмета (кейса) в инвентаре/магазине: строки-кнопки из шаблона row,
    /// клик мимо меню (блокер Menu) закрывает его.
    /// </summary>
    public class InventoryItemPopupMenu : MonoBehaviour
    {
        public RectTransform row;
        private int buttonCount = 0;
        private Menu menuReference;
        private Button blockerButton;
        private UnityEngine.Events.UnityAction blockerClickAction;

        private void Awake()
        {
            if (GetComponent<GraphicRaycaster>() == null)
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }
            if (row != null)
            {
                row.gameObject.SetActive(false);
            }
        }

        public void SetMenuReference(Menu menu)
        {
            menuReference = menu;
            Image blocker = menu != null ? menu.friendPopupBlocker : null;
            if (blocker == null)
            {
                return;
            }
            blockerButton = blocker.GetComponent<Button>();
            if (blockerButton != null)
            {
                blockerClickAction = () => Destroy(gameObject);
                blockerButton.onClick.AddListener(blockerClickAction);
            }
            blocker.gameObject.SetActive(true);
            // Блокер под меню: ловит клики вне его.
            blocker.transform.SetSiblingIndex(Mathf.Max(0, transform.GetSiblingIndex() - 1));
        }

        public void AddButton(string text, System.Action onClick)
        {
            if (row == null)
            {
                Debug.LogError("[InventoryItemPopupMenu] row template is not assigned");
                return;
            }

            buttonCount++;
            GameObject newButton = Instantiate(row.gameObject, transform);
            newButton.name = $"Row_{buttonCount}";
            newButton.SetActive(true);

            Text popupText = newButton.GetComponentInChildren<Text>();
            if (popupText != null)
            {
                popupText.text = GameLocalization.Translate(text);
            }

            Button button = newButton.GetComponent<Button>();
            if (button != null)
            {
                button.onClick.AddListener(() =>
                {
                    onClick?.Invoke();
                    Destroy(gameObject);
                });
            }
        }

        public void SetPosition(Vector2 clickPosition, RectTransform canvasRect, Camera eventCamera)
        {
            RectTransform rect = GetComponent<RectTransform>();
            if (rect == null || canvasRect == null)
            {
                return;
            }

            rect.localScale = Vector3.one;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);

            Vector2 localPos;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, clickPosition, eventCamera, out localPos);

            // Слева от центра меню раскрывается вправо от точки, справа — влево.
            rect.pivot = new Vector2(localPos.x < 0 ? 0f : 1f, 0.5f);

            float halfHeight = rect.rect.height * 0.5f;
            float minX = canvasRect.rect.xMin + (rect.rect.width * rect.pivot.x);
            float maxX = canvasRect.rect.xMax - (rect.rect.width * (1f - rect.pivot.x));
            localPos.x = Mathf.Clamp(localPos.x, minX, maxX);
            localPos.y = Mathf.Clamp(localPos.y, canvasRect.rect.yMin + halfHeight, canvasRect.rect.yMax - halfHeight);

            rect.anchoredPosition = localPos;
        }

        private void OnDestroy()
        {
            if (blockerButton != null && blockerClickAction != null)
            {
                blockerButton.onClick.RemoveListener(blockerClickAction);
            }
            Image blocker = menuReference != null ? menuReference.friendPopupBlocker : null;
            if (blocker != null)
            {
                blocker.gameObject.SetActive(false);
            }
        }
    }
}
