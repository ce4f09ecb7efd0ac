/*
 * Controls the timer and score holder: it shows or hides the holder object and its timer child,
 * and sets alpha, interactability and raycast blocking on the holder's CanvasGroup.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class TimerScoreHolderUI : MonoBehaviour
    {
        [SerializeField] private GameObject timerHolder;
        [SerializeField] private Text ingameTimerText;

        private CanvasGroup holderCanvasGroup;

        /// <summary>
        /// HolderRoot and ScorePanel both return this object itself.
        /// </summary>
        public GameObject HolderRoot => gameObject;
        public GameObject TimerHolder => timerHolder;
        public GameObject ScorePanel => gameObject;
        public Text IngameTimerText => ingameTimerText;

        private void Awake()
        {
            holderCanvasGroup = GetComponent<CanvasGroup>();
        }

        public void SetHolderVisible(bool visible)
        {
            if (gameObject.activeSelf != visible)
            {
                gameObject.SetActive(visible);
            }
        }

        public void SetTimerVisible(bool visible)
        {
            if (timerHolder != null && timerHolder.activeSelf != visible)
            {
                timerHolder.SetActive(visible);
            }
        }

        /// <summary>
        /// The CanvasGroup is fetched again if Awake has not run or found none, and the call does
        /// nothing if the object still has no CanvasGroup.
        /// </summary>
        public void SetCanvasGroupState(float alpha, bool interactable, bool blocksRaycasts)
        {
            if (holderCanvasGroup == null)
            {
                holderCanvasGroup = GetComponent<CanvasGroup>();
            }

            if (holderCanvasGroup == null)
            {
                return;
            }

            holderCanvasGroup.alpha = alpha;
            holderCanvasGroup.interactable = interactable;
            holderCanvasGroup.blocksRaycasts = blocksRaycasts;
        }
    }
}
