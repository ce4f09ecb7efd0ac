/*
 * Each frame the back input fires, this clicks the configured back button of the visible panel
 * whose canvas sorts highest, so the top-most open panel handles the back press.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Controls;
public class EscapeBackHandler : MonoBehaviour
{
    [System.Serializable]
    public class EscapeAction
    {
        public Button button;              
        /// <summary>
        /// An action qualifies when any one of these objects is active in the hierarchy.
        /// </summary>
        public GameObject[] parents;       
        public Canvas canvas;
    }

    public List<EscapeAction> actions;

    void Update()
    {
        if (PlayerInputManager.BackPressedThisFrame)
        {
            HandleEscape();
        }
    }

    void HandleEscape()
    {
        EscapeAction bestAction = null;
        int bestSortingOrder = int.MinValue;

        foreach (var action in actions)
        {
            if (action.button == null || action.parents == null || action.canvas == null) continue;

            bool anyParentActive = false;
            foreach (var parent in action.parents)
            {
                if (parent != null && parent.activeInHierarchy)
                {
                    anyParentActive = true;
                    break;
                }
            }

            if (!anyParentActive) continue;

            int sortingOrder = action.canvas.sortingOrder; // только из Canvas

            // The comparison is strict, so among equal sorting orders the action listed first
            // wins.
            if (sortingOrder > bestSortingOrder)
            {
                bestSortingOrder = sortingOrder;
                bestAction = action;
            }
        }

        if (bestAction != null)
        {
            // Listeners are invoked directly, without simulating a pointer click on the button.
            bestAction.button.onClick.Invoke();
            Debug.Log($"[Escape] Нажата кнопка: {bestAction.button.name}");
        }
    }
}
