/*
 * Switches between listed panels and a pair of shared panels by fading CanvasGroups. Each
 * PanelInfo button calls ShowPanel, which hides the shared panels and stops earlier tracked fades.
 * It then fades the named panel and its sub-panels in, every other listed panel and its sub-panels
 * out, and the named panel's excluded panels out. The toggle button calls ShowNextCommonPanel,
 * which fades every listed panel out and both shared panels with all their descendants in; any
 * other button inside the shared panels hides them again. savedStates holds each faded object's
 * state from before its first fade; a finished fade-out uses it, and OnDisable restores it in
 * full.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class PanelManager : MonoBehaviour
    {
        [System.Serializable]
        public class PanelInfo
        {
            /// <summary>
            /// Matched by string in ShowPanel; every entry with the requested name is faded in, so
            /// entries with duplicate names show together.
            /// </summary>
            public string panelName;
            public GameObject panel;
            public Button button;
            public GameObject[] subPanels;
            /// <summary>
            /// Faded out when this entry is shown, and also by DeactivateAllPanels.
            /// </summary>
            public GameObject[] excludedPanels;
            /// <summary>
            /// Filled in Start from panel, adding a CanvasGroup when none exists, so any value set
            /// in the inspector is overwritten.
            /// </summary>
            public CanvasGroup canvasGroup;
        }

        public PanelInfo[] panels;
        public GameObject commonPanel;
        public GameObject commonPanel2;
        public Button commonToggleButton;
        public float fadeSpeed = 5f;
        /// <summary>
        /// Buttons listed here get no listeners, neither as a panel button nor as a hide trigger
        /// inside the shared panels.
        /// </summary>
        public Button[] emptyButtons;

        /// <summary>
        /// Handles of fades started by ShowPanel and DeactivateAllPanels, so the next ShowPanel can
        /// stop them; fades of the shared panels are not added.
        /// </summary>
        private List<Coroutine> activeCoroutines = new List<Coroutine>();
        private List<CanvasGroup> commonPanel1Children = new List<CanvasGroup>();
        private List<CanvasGroup> commonPanel2Children = new List<CanvasGroup>();
        /// <summary>
        /// Keyed by GameObject; an entry stays until a fade-out of that object ends,
        /// ShowNextCommonPanel clears the whole map, or OnDisable restores and clears it.
        /// </summary>
        private Dictionary<GameObject, ObjectState> savedStates = new Dictionary<GameObject, ObjectState>();

        private void Start()
        {
            foreach (var panelInfo in panels)
            {
                // Each panel must be set, and each panel's button must be set too unless it is
                // listed in emptyButtons, since AddListener is called on it.
                panelInfo.canvasGroup = panelInfo.panel.GetComponent<CanvasGroup>();
                if (panelInfo.canvasGroup == null)
                {
                    panelInfo.canvasGroup = panelInfo.panel.AddComponent<CanvasGroup>();
                }

                if (!IsEmptyButton(panelInfo.button))
                {
                    var currentPanel = panelInfo;
                    panelInfo.button.onClick.AddListener(() => ShowPanel(currentPanel.panelName));
                }
            }

            if (commonToggleButton != null)
            {
                commonToggleButton.onClick.AddListener(ShowNextCommonPanel);
            }

            // The toggle button is skipped so that clicking it, if it sits inside a shared panel,
            // does not hide the panels it just opened.
            SetupHideOnChildButtonClick(commonPanel, HideAllCommonPanels, commonToggleButton);
            SetupHideOnChildButtonClick(commonPanel2, HideAllCommonPanels, commonToggleButton);

            if (commonPanel != null)
            {
                InitializeChildCanvasGroups(commonPanel, commonPanel1Children);
            }
            if (commonPanel2 != null)
            {
                InitializeChildCanvasGroups(commonPanel2, commonPanel2Children);
            }
        }

        private void InitializeChildCanvasGroups(GameObject panel, List<CanvasGroup> list)
        {
            GetAllChildCanvasGroups(panel.transform, list);
        }

        /// <summary>
        /// Depth-first over every descendant, parent before its children, adding a CanvasGroup
        /// wherever one is missing; for a panel with child A that holds A1, the list becomes A, A1.
        /// </summary>
        private void GetAllChildCanvasGroups(Transform parent, List<CanvasGroup> list)
        {
            foreach (Transform child in parent)
            {
                var cg = child.gameObject.GetComponent<CanvasGroup>();
                if (cg == null)
                {
                    cg = child.gameObject.AddComponent<CanvasGroup>();
                }
                list.Add(cg);
                GetAllChildCanvasGroups(child, list);
            }
        }

        private void SetupHideOnChildButtonClick(GameObject panel, UnityEngine.Events.UnityAction hideAction, Button toggleBtn)
        {
            if (panel != null)
            {
                // The true argument includes inactive buttons, so buttons in currently hidden
                // parts of the panel also hide the shared panels on click.
                Button[] allButtons = panel.GetComponentsInChildren<Button>(true);
                foreach (Button btn in allButtons)
                {
                    if (btn != toggleBtn && !IsEmptyButton(btn))
                    {
                        btn.onClick.AddListener(() =>
                        {
                            hideAction();
                            HideAllCommonPanels();
                        });
                    }
                }
            }
        }

        private bool IsEmptyButton(Button btn)
        {
            if (emptyButtons == null) return false;
            foreach (Button emptyBtn in emptyButtons)
            {
                if (emptyBtn == btn) return true;
            }
            return false;
        }

        private void SaveObjectState(GameObject obj, CanvasGroup cg)
        {
            // Only the first snapshot is kept, so a fade started while another is still running
            // does not record a half-faded alpha as the original state.
            if (!savedStates.ContainsKey(obj))
            {
                savedStates[obj] = new ObjectState
                {
                    wasActive = obj.activeSelf,
                    previousAlpha = cg.alpha,
                    wasInteractable = cg.interactable,
                    wasBlockingRaycasts = cg.blocksRaycasts
                };
            }
        }

        private IEnumerator FadePanel(CanvasGroup cg, float targetAlpha, bool setActive)
        {
            if (cg != null)
            {
                SaveObjectState(cg.gameObject, cg);
                // Activated before fading so the change in alpha can be seen; the input flags
                // switch at the start, so a panel fading out stops taking clicks at once.
                cg.gameObject.SetActive(true);

                cg.interactable = targetAlpha > 0f;
                cg.blocksRaycasts = targetAlpha > 0f;

                float startAlpha = cg.alpha;
                float elapsedTime = 0;
                // The fade always takes 0.3 seconds from the current alpha: a panel stopped at 0.6
                // and faded to 0 is at 0.3 after 0.15 s. Mathf.Lerp clamps past 1, and the
                // assignment after the loop sets the exact target.
                float duration = 0.3f;

                while (elapsedTime < duration)
                {
                    elapsedTime += Time.deltaTime;
                    cg.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsedTime / duration);
                    yield return null;
                }

                cg.alpha = targetAlpha;

                // After a fade-out the object gets back its pre-fade active flag, so one that was
                // inactive is deactivated and one that was active stays active at alpha 0 with no
                // input. The snapshot is then dropped; with no snapshot, as after
                // ShowNextCommonPanel clears the map, the object is deactivated.
                if (!setActive)
                {
                    if (savedStates.TryGetValue(cg.gameObject, out var state))
                    {
                        cg.gameObject.SetActive(state.wasActive);
                        savedStates.Remove(cg.gameObject);
                    }
                    else
                    {
                        cg.gameObject.SetActive(false);
                    }
                }
            }
        }

        public void ShowPanel(string panelName)
        {
            // The shared panels are faded out first, and their fades are not tracked, so they keep
            // running through the stop below.
            HideAllCommonPanels();

            // Stopping a fade leaves its alpha where it was, and the new fade starts from that
            // value.
            foreach (var coroutine in activeCoroutines)
            {
                if (coroutine != null) StopCoroutine(coroutine);
            }
            activeCoroutines.Clear();

            foreach (var panelInfo in panels)
            {
                bool isTargetPanel = panelInfo.panelName == panelName;

                if (isTargetPanel)
                {
                    var coroutine = StartCoroutine(FadePanel(panelInfo.canvasGroup, 1f, true));
                    activeCoroutines.Add(coroutine);
                }
                else
                {
                    var coroutine = StartCoroutine(FadePanel(panelInfo.canvasGroup, 0f, false));
                    activeCoroutines.Add(coroutine);
                }

                if (panelInfo.subPanels != null)
                {
                    foreach (var subPanel in panelInfo.subPanels)
                    {
                        var subCanvasGroup = subPanel.GetComponent<CanvasGroup>();
                        if (subCanvasGroup == null)
                        {
                            subCanvasGroup = subPanel.AddComponent<CanvasGroup>();
                        }
                        // Sub-panels follow their owner: faded in and left active for the target,
                        // faded out otherwise.
                        var coroutine = StartCoroutine(FadePanel(subCanvasGroup, isTargetPanel ? 1f : 0f, isTargetPanel));
                        activeCoroutines.Add(coroutine);
                    }
                }

                // The target's excluded panels fade out after its own fade-in starts; an excluded
                // panel that is also another entry's panel gets that entry's fade-out too, and the
                // map keeps the first snapshot.
                if (panelInfo.excludedPanels != null && isTargetPanel)
                {
                    foreach (var excludedPanel in panelInfo.excludedPanels)
                    {
                        var excludedCanvasGroup = excludedPanel.GetComponent<CanvasGroup>();
                        if (excludedCanvasGroup == null)
                        {
                            excludedCanvasGroup = excludedPanel.AddComponent<CanvasGroup>();
                        }
                        var coroutine = StartCoroutine(FadePanel(excludedCanvasGroup, 0f, false));
                        activeCoroutines.Add(coroutine);
                    }
                }
            }
        }

        private void HideAllCommonPanels()
        {
            if (commonPanel != null)
            {
                CanvasGroup commonCanvasGroup = commonPanel.GetComponent<CanvasGroup>();
                if (commonCanvasGroup == null)
                {
                    commonCanvasGroup = commonPanel.AddComponent<CanvasGroup>();
                }
                StartCoroutine(FadePanel(commonCanvasGroup, 0f, false));
                StartCoroutine(FadeAllChildren(commonPanel.transform, 0f, false));
            }

            if (commonPanel2 != null)
            {
                CanvasGroup commonCanvasGroup2 = commonPanel2.GetComponent<CanvasGroup>();
                if (commonCanvasGroup2 == null)
                {
                    commonCanvasGroup2 = commonPanel2.AddComponent<CanvasGroup>();
                }
                StartCoroutine(FadePanel(commonCanvasGroup2, 0f, false));
                StartCoroutine(FadeAllChildren(commonPanel2.transform, 0f, false));
            }

            if (commonToggleButton != null)
            {
                // The toggle button reappears so the shared panels can be opened again.
                commonToggleButton.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Walks the subtree depth-first: each child's fade starts, then the coroutine waits on the
        /// recursion into that child before moving to the next sibling, so deeper and later
        /// children start their fades later.
        /// </summary>
        private IEnumerator FadeAllChildren(Transform parent, float targetAlpha, bool setActive)
        {
            foreach (Transform child in parent)
            {
                CanvasGroup cg = child.gameObject.GetComponent<CanvasGroup>();
                if (cg == null)
                {
                    cg = child.gameObject.AddComponent<CanvasGroup>();
                }
                StartCoroutine(FadePanel(cg, targetAlpha, setActive));
                yield return StartCoroutine(FadeAllChildren(child, targetAlpha, setActive));
            }
        }

        private void ShowNextCommonPanel()
        {
            // DeactivateAllPanels starts the fade-outs first, and each records its snapshot before
            // StartCoroutine returns; clearing the map right after removes those, so every listed
            // panel ends its fade-out deactivated rather than in its earlier state.
            DeactivateAllPanels();
            savedStates.Clear();

            if (commonPanel != null)
            {
                CanvasGroup commonCanvasGroup = commonPanel.GetComponent<CanvasGroup>();
                if (commonCanvasGroup == null)
                {
                    commonCanvasGroup = commonPanel.AddComponent<CanvasGroup>();
                }
                StartCoroutine(FadePanel(commonCanvasGroup, 1f, true));
                StartCoroutine(FadeAllChildren(commonPanel.transform, 1f, true));
            }

            if (commonPanel2 != null)
            {
                CanvasGroup commonCanvasGroup2 = commonPanel2.GetComponent<CanvasGroup>();
                if (commonCanvasGroup2 == null)
                {
                    commonCanvasGroup2 = commonPanel2.AddComponent<CanvasGroup>();
                }
                StartCoroutine(FadePanel(commonCanvasGroup2, 1f, true));
                StartCoroutine(FadeAllChildren(commonPanel2.transform, 1f, true));
            }

            if (commonToggleButton != null)
            {
                // Hidden while the shared panels are open; HideAllCommonPanels shows it again.
                commonToggleButton.gameObject.SetActive(false);
            }
        }

        private void DeactivateAllPanels()
        {
            // StopAllCoroutines halts every fade on this component, including untracked
            // shared-panel fades, leaving their alphas mid-way.
            StopAllCoroutines();
            activeCoroutines.Clear();

            foreach (var panelInfo in panels)
            {
                var coroutine = StartCoroutine(FadePanel(panelInfo.canvasGroup, 0f, false));
                activeCoroutines.Add(coroutine);

                if (panelInfo.subPanels != null)
                {
                    foreach (var subPanel in panelInfo.subPanels)
                    {
                        var subCanvasGroup = subPanel.GetComponent<CanvasGroup>();
                        if (subCanvasGroup == null)
                        {
                            subCanvasGroup = subPanel.AddComponent<CanvasGroup>();
                        }
                        var subCoroutine = StartCoroutine(FadePanel(subCanvasGroup, 0f, false));
                        activeCoroutines.Add(subCoroutine);
                    }
                }

                // Unlike ShowPanel, this fades out the excluded panels of every entry.
                if (panelInfo.excludedPanels != null)
                {
                    foreach (var excludedPanel in panelInfo.excludedPanels)
                    {
                        var excludedCanvasGroup = excludedPanel.GetComponent<CanvasGroup>();
                        if (excludedCanvasGroup == null)
                        {
                            excludedCanvasGroup = excludedPanel.AddComponent<CanvasGroup>();
                        }
                        var excludedCoroutine = StartCoroutine(FadePanel(excludedCanvasGroup, 0f, false));
                        activeCoroutines.Add(excludedCoroutine);
                    }
                }
            }
        }

        private void OnDisable()
        {
            // Puts each snapshotted object back to the alpha, input flags and active state it had
            // before its first fade, skipping destroyed keys, then empties the map.
            foreach (var savedState in savedStates)
            {
                if (savedState.Key != null)
                {
                    var cg = savedState.Key.GetComponent<CanvasGroup>();
                    if (cg != null)
                    {
                        cg.alpha = savedState.Value.previousAlpha;
                        cg.interactable = savedState.Value.wasInteractable;
                        cg.blocksRaycasts = savedState.Value.wasBlockingRaycasts;
                    }
                    savedState.Key.SetActive(savedState.Value.wasActive);
                }
            }
            savedStates.Clear();
        }

        /// <summary>
        /// Snapshot taken by SaveObjectState before an object's first fade.
        /// </summary>
        private struct ObjectState
        {
            public bool wasActive;
            public float previousAlpha;
            public bool wasInteractable;
            public bool wasBlockingRaycasts;
        }
    }
}
