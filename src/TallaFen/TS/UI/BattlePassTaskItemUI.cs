/*
 * Renders one Battle Pass quest card and forwards claim clicks to a callback supplied by the
 * caller. Bind clamps progress against the goal and derives a completed flag and a claimable flag.
 * Those flags drive the texts, fill bar, colours, complete marker, button label and whether the
 * button is interactable. The button listener is attached once in Awake and removed in OnDestroy.
 * Each Bind swaps the stored callback, so a click always runs the callback from the most recent
 * successful Bind.
 */
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Binds one prefab-authored Battle Pass quest/task card to reusable UI references.
    /// The caller owns quest/star lookup and claim business rules.
    /// </summary>
    public sealed class BattlePassTaskItemUI : MonoBehaviour
    {
        public Text titleText;
        public Text descriptionText;
        public Text progressText;
        public Text rewardText;
        public Text claimButtonText;
        public Image progressFill;
        public Image claimButtonImage;
        public Button claimButton;
        public Image IsComplete;

        /// <summary>
        /// Replaced on every successful Bind; null means a click does nothing, which is how
        /// read-only cards stay inert.
        /// </summary>
        private System.Action claimAction;
        /// <summary>
        /// Shared tint for completed progress text, the fill bar and a claimable button, so all
        /// three match.
        /// </summary>
        private static readonly Color CompletedColor = new Color32(0x83, 0xC7, 0x8A, 0xFF);

        private void Awake()
        {
            // Registering in Awake means repeated Bind calls never stack extra listeners on the
            // button.
            if (claimButton != null)
            {
                claimButton.onClick.AddListener(HandleClaimClicked);
            }
        }

        public void Bind(string title, string description, int progress, int goal, int starReward, bool claimed, System.Action onClaim, bool claimPending = false)
        {
            // On failure nothing on the card changes, including claimAction, so the previous
            // callback stays active.
            if (!ValidateBindings())
            {
                return;
            }

            // A goal of zero or less becomes 1. This keeps the fill division finite and makes a
            // zero goal count as complete once progress reaches 1.
            int safeGoal = Mathf.Max(1, goal);
            // Example: progress 7 with goal 5 shows 5/5 with a full bar, and progress -2 shows
            // 0/5.
            int safeProgress = Mathf.Clamp(progress, 0, safeGoal);
            bool complete = safeProgress >= safeGoal;
            // A card is claimable only when it is complete, not yet claimed and not waiting on a
            // claim request.
            bool canClaim = complete && !claimed && !claimPending;

            GameLocalization.SetLocalizedText(titleText, title);
            GameLocalization.SetLocalizedText(descriptionText, description);
            progressText.text = $"{safeProgress}/{safeGoal}";
            progressText.color = complete ? CompletedColor : Color.white;
            rewardText.text = $"+{Mathf.Max(0, starReward)} ★";
            // Example: 2 of 5 gives a fill of 0.4.
            progressFill.fillAmount = (float)safeProgress / safeGoal;
            progressFill.type = Image.Type.Filled;
            progressFill.fillMethod = Image.FillMethod.Horizontal;
            progressFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            progressFill.color = complete ? CompletedColor : Color.white;
            IsComplete.gameObject.SetActive(complete);
            // The label is chosen in priority order: claimed, then pending, then complete, then
            // not complete.
            GameLocalization.SetLocalizedText(claimButtonText, claimed ? "ПОЛУЧЕНО" : claimPending ? "ОТПРАВКА..." : complete ? "ЗАБРАТЬ" : "НЕ ВЫПОЛНЕНО");
            claimButton.interactable = canClaim;

            // The button image is optional, unlike the references checked in ValidateBindings.
            if (claimButtonImage != null)
            {
                claimButtonImage.color = canClaim ? CompletedColor : Color.white;
            }

            claimAction = onClaim;
        }

        /// <summary>
        /// Shows a daily quest as read-only account-wide information.
        /// </summary>
        public void BindReadOnly(string title, string description, int progress, int goal, int starReward)
        {
            // With no callback and no claimed or pending state, a complete read-only card would
            // still compute as claimable. Hiding the button below keeps it from showing that
            // state.
            Bind(title, description, progress, goal, starReward, false, null, false);

            if (claimButton != null)
            {
                claimButton.gameObject.SetActive(false);
            }
        }

        private bool ValidateBindings()
        {
            // The same reference set is checked by BattlePassTasksPanelUI before it clones a
            // template. claimButtonImage is left out here because Bind treats it as optional.
            if (titleText == null || descriptionText == null || progressText == null ||
                rewardText == null || claimButtonText == null || progressFill == null ||
                claimButton == null || IsComplete == null)
            {
                Debug.LogError("[BattlePassTaskItemUI] Assign title, description, progress, reward, claim button, progress fill, and IsComplete references in the Inspector.", this);
                return false;
            }

            return true;
        }

        private void HandleClaimClicked()
        {
            // A read-only quest card has no callback and therefore makes no sound.
            if (claimAction == null)
            {
                return;
            }

            PlayerStatusManager.PlayBattlePassClaimSound();
            claimAction?.Invoke();
        }

        private void OnDestroy()
        {
            if (claimButton != null)
            {
                // Paired with the AddListener in Awake.
                claimButton.onClick.RemoveListener(HandleClaimClicked);
            }
        }
    }
}
