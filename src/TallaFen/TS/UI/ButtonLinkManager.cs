/*
 * Runs a paged banner carousel. Panels cross-fade one at a time, a row of tab images marks the
 * active page and can be clicked, horizontal swipes step pages, and a timer auto-advances while
 * the carousel is actually visible. It also wires buttons to open URLs. currentIndex and
 * isAnimating are shared by every navigation path. Any change of page goes through the
 * AnimateToPanel coroutine, which blocks other moves until it finishes, or through ShowPanel,
 * which snaps instantly. Start must run before Update, because it builds the cached CanvasGroups
 * and the tab bar.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace TallaFen.TS.UI
{
    public class ButtonLinkManager : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [System.Serializable]
        public class ButtonLinkPair
        {
            public Button button;
            public string url;
        }

        [Header("Кнопки и ссылки:")]
        public List<ButtonLinkPair> buttonLinks;

        [Header("Панели (вкладки)")]
        public RectTransform[] panels;

        [Header("Анимация и tab bar")]
        public float animationDuration = 0.35f;
        public float swipeThreshold = 50f;
        public UnityEngine.UI.Image tabBarImagePrefab;
        public Transform tabBarParent;
        public Color activeColor = Color.white;
        public Color inactiveColor = new Color32(173, 173, 173, 255);

        /// <summary>
        /// int.MinValue means no press is being tracked. It is reset after every release that
        /// OnPointerUp accepts.
        /// </summary>
        private int activePointerId = int.MinValue;

        private int currentIndex = 0;
        private Vector2 touchStartPos;
        private bool isAnimating = false;
        private bool pointerDown = false;
        private List<Image> tabBarImages = new List<Image>();

        // Auto-switch Settings
        public float autoSwitchInterval = 5f;

        /// <summary>
        /// Found on this object or a parent. If that group is faded to zero alpha, the auto-switch
        /// timer stops counting.
        /// </summary>
        private CanvasGroup visibilityCanvasGroup;
        /// <summary>
        /// Holds one entry per panel, in panel order, or null where a panel has no CanvasGroup at
        /// Start.
        /// </summary>
        private CanvasGroup[] panelCanvasGroups;
        private float autoSwitchTimer = 0f;
        void Start()
        {
            visibilityCanvasGroup = GetComponentInParent<CanvasGroup>();
            panelCanvasGroups = new CanvasGroup[panels.Length];
            for (int i = 0; i < panels.Length; i++)
            {
                panelCanvasGroups[i] = panels[i] ? panels[i].GetComponent<CanvasGroup>() : null;
            }

            foreach (var pair in buttonLinks)
            {
                // The foreach variable is fresh for each iteration, so every button opens its own
                // pair's URL.
                pair.button.onClick.AddListener(() => OpenLink(pair.url));
            }

            // Настраиваем tab bar
            SetupTabBar();

            // Показываем только первую панель сразу
            ShowPanel(0, true);
        }

        /// <summary>
        /// Reuses the existing children of tabBarParent in order and instantiates the prefab only
        /// for the panels beyond them. Example: three panels and one existing child gives child 0
        /// plus two new copies. Children beyond the panel count are not collected and are never
        /// recoloured.
        /// </summary>
        void SetupTabBar()
        {
            // Очищаем текущие картинки из списка
            tabBarImages.Clear();

            // Количество готовых картинок в tabBarParent
            int childCount = tabBarParent.childCount;

            // Количество панелей
            int panelsCount = panels.Length;

            for (int i = 0; i < panelsCount; i++)
            {
                Image img = null;

                if (i < childCount)
                {
                    // Используем уже существующую картинку из иерархии
                    img = tabBarParent.GetChild(i).GetComponent<Image>();
                }
                else
                {
                    // Создаём новую по префабу
                    img = Instantiate(tabBarImagePrefab, tabBarParent);
                    img.gameObject.SetActive(true);
                }

                tabBarImages.Add(img);

                // A local copy is needed because a for-loop variable is shared by all closures.
                // Capturing i would make every tab report panelsCount.
                int tabIdx = i;
                var btn = img.GetComponent<Button>();
                if (btn == null)
                {
                    btn = img.gameObject.AddComponent<Button>();
                }
                // Clears existing listeners so a second setup does not stack duplicate handlers.
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() => OnTabBarImageClicked(tabIdx));
            }
        }

        void OnTabBarImageClicked(int index)
        {
            // Clicks during a fade or on the active tab are ignored.
            if (isAnimating || index == currentIndex)
                return;

            // Для направления анимации
            int direction = (index > currentIndex) ? -1 : 1;
            StartCoroutine(AnimateToPanel(index, direction));
        }

        private void OpenLink(string url)
        {
            Application.OpenURL(url);
            Debug.Log($"Открыта ссылка: {url}");
        }

        private void Update()
        {
            // Auto-switching needs at least two panels and pauses during a fade.
            if (isAnimating || panels.Length <= 1)
            {
                return;
            }

            // The 0.001 threshold treats a fully faded parent as hidden. With no parent group, the
            // carousel counts as visible.
            bool homeVisible =
                visibilityCanvasGroup == null || visibilityCanvasGroup.alpha > 0.001f;
            bool currentPanelVisible =
                currentIndex >= 0 && currentIndex < panels.Length &&
                panels[currentIndex] != null &&
                panels[currentIndex].gameObject.activeInHierarchy &&
                (
                    panelCanvasGroups == null ||
                    panelCanvasGroups[currentIndex] == null ||
                    panelCanvasGroups[currentIndex].alpha > 0.001f
                );

            // Resetting here, instead of pausing, means a carousel that becomes visible again
            // waits a full interval before moving.
            if (!homeVisible || !currentPanelVisible)
            {
                autoSwitchTimer = 0f;
                return;
            }

            autoSwitchTimer += Time.deltaTime;
            // Example: with autoSwitchInterval 5 at 60 fps, the switch fires after about 300
            // frames of continuous visibility.
            if (autoSwitchTimer >= autoSwitchInterval)
            {
                autoSwitchTimer = 0f;

                // Переключаемся на следующую (и если последняя — на первую)
                if (currentIndex < panels.Length - 1)
                {
                    NextPanel();
                }
                else
                {
                    // The only wrap-around path. Manual NextPanel stops at the last panel, but the
                    // timer returns to panel 0.
                    StartCoroutine(AnimateToPanel(0, 1));
                }
            }
        }

        // IMPORTANT: handle swipe logic on pointer down/up using proper event data
        public void OnPointerDown(PointerEventData eventData)
        {
            // Tracks a single press: non-left buttons and any second press while one is held are
            // ignored.
            if (pointerDown || eventData.button != PointerEventData.InputButton.Left)
                return;
            touchStartPos = eventData.position;
            pointerDown = true;
            activePointerId = eventData.pointerId;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Only the release of the pointer that started the gesture ends it, so another finger
            // lifting has no effect.
            if (!pointerDown || eventData.pointerId != activePointerId)
                return;
            float swipeDelta = eventData.position.x - touchStartPos.x;
            pointerDown = false;
            activePointerId = int.MinValue;
            // Only horizontal distance counts. Example: with a threshold of 50, a drag from x=300
            // to x=220 gives -80 and moves forward, while a drift of +30 does nothing.
            if (Mathf.Abs(swipeDelta) > swipeThreshold)
            {
                autoSwitchTimer = 0f; // сбрасываем таймер при свайпе
                if (swipeDelta < 0)
                    NextPanel();
                else
                    PrevPanel();
            }
        }

        // Свайп/переключение
        public void NextPanel()
        {
            // Refused while animating or on the last page, so repeated swipes cannot queue several
            // fades.
            if (!isAnimating && currentIndex < panels.Length - 1)
                StartCoroutine(AnimateToPanel(currentIndex + 1, -1));
        }

        public void PrevPanel()
        {
            if (!isAnimating && currentIndex > 0)
                StartCoroutine(AnimateToPanel(currentIndex - 1, +1));
        }

        private void OnEnable()
        {
            // A fade cut short by deactivation is settled on the current panel when shown again.
            if (isAnimating)
            {
                // Unity stops coroutines when the object is disabled, so AnimateToPanel never
                // reaches its own reset. Without clearing the flag here, Update, swipes and tab
                // clicks would stay blocked. currentIndex still holds the pre-fade page, so the
                // interrupted target is dropped.
                isAnimating = false;
                ShowPanel(currentIndex);
            }
        }

        // Моментально отображает панель index, остальные скрыты
        private void ShowPanel(int index, bool instant = false)
        {
            // Touches every panel: it deactivates all but the chosen one, recentres each one and
            // forces alpha on any CanvasGroup, undoing a half-finished fade.
            for (int i = 0; i < panels.Length; i++)
            {
                panels[i].gameObject.SetActive(i == index);
                panels[i].anchoredPosition = Vector2.zero;
                // Для полной уверенности применяем CanvasGroup (если есть)
                var cg = panels[i].GetComponent<CanvasGroup>();
                if (cg != null)
                    cg.alpha = (i == index) ? 1f : 0f;
            }
            // currentIndex changes only here and at the end of AnimateToPanel.
            UpdateTabBar(index);
            currentIndex = index;
            autoSwitchTimer = 0f; // сброс таймера при ручном переключении
        }

        // Обновление цвета картинок tab bar
        void UpdateTabBar(int activeIdx)
        {
            if (tabBarImages == null)
                return;
            for (int i = 0; i < tabBarImages.Count; i++)
            {
                // Colours by position, so if the tab count and panel count differ, the tabs and
                // pages can fall out of step.
                tabBarImages[i].color = (i == activeIdx) ? activeColor : inactiveColor;
            }
        }

        /// <summary>
        /// Groups added here are not in panelCanvasGroups cached at Start, so Update's visibility
        /// check treats those panels as visible through its null branch.
        /// </summary>
        private IEnumerator AnimateToPanel(int newIndex, int direction)
        {
            // Set before anything else so Update, NextPanel, PrevPanel and tab clicks all back off
            // for the length of the fade.
            isAnimating = true;
            int oldIndex = currentIndex;

            RectTransform oldPanel = panels[oldIndex];
            RectTransform newPanel = panels[newIndex];

            // Проверить или добавить CanvasGroup
            var oldGroup = oldPanel.GetComponent<CanvasGroup>();
            if (oldGroup == null)
                oldGroup = oldPanel.gameObject.AddComponent<CanvasGroup>();

            var newGroup = newPanel.GetComponent<CanvasGroup>();
            if (newGroup == null)
                newGroup = newPanel.gameObject.AddComponent<CanvasGroup>();

            // 1. Включи новую панель
            newPanel.gameObject.SetActive(true);
            newGroup.alpha = 0;
            oldGroup.alpha = 1;

            // Анимация только аlpha
            float t = 0;
            // Example: with a duration of 0.35 and 0.1 s frames, the new panel's alpha goes 0.29,
            // 0.57, 0.86, then clamps to 1 as the loop exits.
            while (t < animationDuration)
            {
                t += Time.deltaTime;
                float lerpAmount = Mathf.Clamp01(t / animationDuration);
                oldGroup.alpha = 1f - lerpAmount;
                newGroup.alpha = lerpAmount;
                yield return null;
            }

            // Snaps to the exact end values, since the last frame may overshoot or leave a small
            // remainder.
            oldGroup.alpha = 0;
            newGroup.alpha = 1;
            oldPanel.gameObject.SetActive(false);

            // Обновить tab bar
            UpdateTabBar(newIndex);

            // currentIndex keeps the old page for the whole fade and is only updated here, at the
            // end.
            currentIndex = newIndex;
            isAnimating = false;
            autoSwitchTimer = 0f; // сброс таймера после автосмены
        }
    }
}
