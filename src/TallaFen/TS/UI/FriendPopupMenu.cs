/*
 * Builds a popup menu of text buttons for a friends list. AddButton clones a hidden template row
 * for each action, and RefreshPopupLines hides the divider under the last row. SetPosition puts
 * the popup beside the click point, picks which arrow shows from the side of the canvas that was
 * clicked, and clamps the popup inside the canvas. While enabled, a shared blocker image closes
 * the popup when clicked. Clicking a row hides the blocker, runs that row's action and destroys
 * the popup, and OnDestroy hides the blocker and removes listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace TallaFen.TS.UI
{
    public class FriendPopupMenu : MonoBehaviour
    {
        public GameObject leftArrow;
        public GameObject rightArrow;
        public RectTransform row;
        /// <summary>
        /// Only ever increases, so every clone gets a distinct Row_N name.
        /// </summary>
        private int buttonCount = 0;
        public FriendsController friendsReference;
        private Button blockerButton;
        /// <summary>
        /// Kept as a field so the same delegate instance can be removed again; a new lambda would
        /// not match the registered one and would not be removed.
        /// </summary>
        private UnityEngine.Events.UnityAction blockerClickAction;

        private void Awake()
        {
            // Added when missing so the popup's own graphics can be hit by UI raycasts.
            if (GetComponent<GraphicRaycaster>() == null)
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }
        }

        private void Start()
        {
            // The template stays hidden; each clone made in AddButton is activated on its own.
            row.gameObject.SetActive(false);
        }

        public void AddButton(string text, System.Action onClick)
        {
            buttonCount++;

            // Clones are parented to the popup itself, and the Row_ name prefix is what
            // RefreshPopupLines filters on.
            GameObject newButton = Instantiate(row.gameObject, transform);
            newButton.name = $"Row_{buttonCount}";
            newButton.SetActive(true);

            Text popupText = newButton.GetComponentInChildren<Text>();
            // Only the first Text found is checked; if it is not named PopupText, the row keeps
            // the template's label.
            if (popupText != null && popupText.name == "PopupText")
            {
                popupText.text = text;
            }

            Button button = newButton.GetComponent<Button>();
            if (button != null)
            {
                // The blocker is hidden before the action runs, then the whole popup is destroyed,
                // which in turn runs OnDestroy.
                button.onClick.AddListener(() =>
                {
                    // Скрываем blocker перед Destroy попапа
                    Image blockerImg = friendsReference != null ? friendsReference.popupBlocker : null;
                    if (blockerImg == null && Menu.Instance != null) blockerImg = Menu.Instance.friendPopupBlocker;
                    if (blockerImg != null) blockerImg.gameObject.SetActive(false);

                    onClick?.Invoke();
                    Destroy(gameObject);
                });
            }

            // Rerun after every add so that the row that was last until now gets its divider back.
            RefreshPopupLines();
        }

        private void RefreshPopupLines()
        {
            List<Transform> buttonRows = new List<Transform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if (child == row) continue;
                if (!child.name.StartsWith("Row_", System.StringComparison.Ordinal)) continue;
                buttonRows.Add(child);
            }

            for (int i = 0; i < buttonRows.Count; i++)
            {
                // With three rows, rows 0 and 1 show their line and row 2 hides it; a single row
                // shows none.
                bool showLine = i < (buttonRows.Count - 1);
                // Inactive children are included so that lines hidden by an earlier pass are found
                // and shown again.
                Image[] images = buttonRows[i].GetComponentsInChildren<Image>(true);

                for (int j = 0; j < images.Length; j++)
                {
                    if (images[j].name != "PopupLine") continue;
                    images[j].gameObject.SetActive(showLine);
                }
            }
        }

        public void SetPosition(Vector2 clickPosition, RectTransform canvasRect, Vector2 cardPosition, Camera eventCamera = null)
        {
            Debug.Log($"[FriendPopupMenu] Click at: {clickPosition}");

            RectTransform rect = GetComponent<RectTransform>();

            // Сброс лишних масштабов для убежденности в предсказуемости координат
            rect.localScale = Vector3.one;
            rect.rotation = Quaternion.identity;

            // Centred anchors make anchoredPosition an offset from the parent's centre, the frame
            // the local point is measured in when canvasRect is the parent and its pivot is
            // centred.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);

            Vector2 localPos;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, clickPosition, eventCamera, out localPos);

            // A click left of the canvas centre pins the popup's left edge to the point so it
            // opens rightward with the left arrow; otherwise its right edge is pinned and it opens
            // leftward.
            bool isLeft = localPos.x < 0;

            if (isLeft)
            {
                rect.pivot = new Vector2(0f, 0.5f);
                leftArrow.SetActive(true);
                rightArrow.SetActive(false);

                RectTransform arrow = leftArrow.GetComponent<RectTransform>();
                if (arrow != null)
                {
                    arrow.pivot = new Vector2(1f, 0.5f);
                    arrow.anchoredPosition = new Vector2(0f, 0f);
                }
            }
            else
            {
                rect.pivot = new Vector2(1f, 0.5f);
                leftArrow.SetActive(false);
                rightArrow.SetActive(true);

                RectTransform arrow = rightArrow.GetComponent<RectTransform>();
                if (arrow != null)
                {
                    arrow.pivot = new Vector2(0f, 0.5f);
                    arrow.anchoredPosition = new Vector2(0f, 0f);
                }
            }

            float halfHeight = rect.rect.height * 0.5f;
            // With a canvas spanning -960 to 960 and a popup 300 wide, pivot 0 gives x limits of
            // -960 and 660, and pivot 1 gives -660 and 960, so the whole popup stays on screen.
            float minX = canvasRect.rect.xMin + (rect.rect.width * rect.pivot.x);
            float maxX = canvasRect.rect.xMax - (rect.rect.width * (1f - rect.pivot.x));

            localPos.x = Mathf.Clamp(localPos.x, minX, maxX);
            localPos.y = Mathf.Clamp(localPos.y, canvasRect.rect.yMin + halfHeight, canvasRect.rect.yMax - halfHeight);

            rect.anchoredPosition = localPos;

            Debug.Log($"[FriendPopupMenu] Final position: {rect.anchoredPosition}, Side: {(isLeft ? "Right" : "Left")}");
        }

        private Image ResolvePopupBlocker()
        {
            // Сначала берём blocker из ссылки на FriendsController,
            // если не задан — fallback на Menu.Instance.friendPopupBlocker.
            if (friendsReference != null && friendsReference.popupBlocker != null)
                return friendsReference.popupBlocker;
            return Menu.Instance != null ? Menu.Instance.friendPopupBlocker : null;
        }

        private void OnEnable()
        {
            if (friendsReference == null)
            {
                // Falls back to a scene search that also finds inactive controllers.
                friendsReference = FriendsController.Instance ?? Object.FindAnyObjectByType<FriendsController>(FindObjectsInactive.Include);
            }

            Image blocker = ResolvePopupBlocker();
            if (blocker != null)
            {
                blockerButton = blocker.GetComponent<Button>();
                if (blockerButton != null)
                {
                    if (blockerClickAction == null)
                    {
                        blockerClickAction = () =>
                        {
                            Debug.Log("[FriendPopupMenu] BlockerButton clicked - closing popup");
                            Destroy(gameObject);
                        };
                    }
                    // Removing before adding stops repeated enables from stacking duplicate close
                    // handlers.
                    blockerButton.onClick.RemoveListener(blockerClickAction);
                    blockerButton.onClick.AddListener(blockerClickAction);
                }
                else
                {
                    Debug.LogError("[FriendPopupMenu] blockerButton not found!");
                }

                blocker.gameObject.SetActive(true);

                int siblingIndex = transform.GetSiblingIndex();
                // Puts the blocker one index below the popup so it draws behind it and catches
                // clicks elsewhere, when both share a parent.
                blocker.transform.SetSiblingIndex(siblingIndex - 1);
                return;
            }

            // Blocker отсутствует — попап всё равно живёт (гасится Destroy при клике на строку).
            Debug.LogWarning("[FriendPopupMenu] popupBlocker not found — popup works without blocker");
        }

        private void OnDestroy()
        {
            // Скрываем общий popupBlocker, когда попап уничтожается.
            Image blocker = ResolvePopupBlocker();
            // Runs however the popup closes: a row click, a blocker click or any other Destroy.
            if (blocker != null)
                blocker.gameObject.SetActive(false);

            if (blockerButton != null && blockerClickAction != null)
                blockerButton.onClick.RemoveListener(blockerClickAction);

            // Clears the row lambdas, which capture each caller's onClick action.
            Button[] buttons = GetComponentsInChildren<Button>();
            foreach (Button button in buttons)
            {
                button.onClick.RemoveAllListeners();
            }
        }
    }
}
