/*
 * Handles clicks on link tags in a TextMeshPro text. Depending on the link, it copies a phone
 * number or the player's ID to the clipboard with a two-second "copied" confirmation, opens a
 * support page, or toggles one of two pairs of shop panels. While a profile with a positive user
 * ID is known, the ID placeholder in the text is replaced every frame. Both shop panels start
 * hidden.
 */
using System.Collections;
using TallaFen.TS.Accounts;
using TallaFen.TS.Multiplayer;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class LinkClickHandler : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private TextMeshProUGUI textMeshPro;
    [SerializeField] private ProfileManager profileManager;
    [SerializeField] private GameObject shopPanel;
    [SerializeField] private GameObject otherPanel;
    [SerializeField] private GameObject shopPanel2;
    [SerializeField] private GameObject otherPanel2;

    private bool isReplacing = false;
    void Start()
    {
        if (profileManager == null)
        {
            // Falls back to the first ProfileManager found in the scene when none is assigned.
            profileManager = FindFirstObjectByType<ProfileManager>();
        }

        if (shopPanel != null)
        {
            shopPanel.SetActive(false);
        }

        if (shopPanel2 != null)
        {
            shopPanel2.SetActive(false);
        }
    }
    
    void Update()
    {
        // Runs every frame. Once the placeholder has been replaced, the reassigned text no longer
        // changes.
        if (profileManager != null && profileManager.userId > 0)
        {
            string updatedText = textMeshPro.text.Replace("{укажите ID}", profileManager.userId.ToString());
            textMeshPro.text = updatedText;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A null camera is what TextMeshPro expects for a Screen Space Overlay canvas. A result of
        // -1 means no link was hit.
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(textMeshPro, eventData.position, null);
        
        if (linkIndex != -1)
        {
            TMP_LinkInfo linkInfo = textMeshPro.textInfo.linkInfo[linkIndex];
            string linkId = linkInfo.GetLinkID();

            // isReplacing blocks a second copy while a confirmation is showing; otherwise a second
            // coroutine would save the confirmation as the text to restore.
            if (linkId == "phone"  && !isReplacing)
            {
                GUIUtility.systemCopyBuffer = "+70000000000";
                StartCoroutine(ShowCopiedText("phone"));
            }
            else if (linkId == "support")
            {
                Debug.Log("Открыта поддержка!");
                Application.OpenURL("https://t.me/example_support");
            }
            else if (linkId == "userId"  && !isReplacing && profileManager != null)
            {
                string copiedUserId = profileManager.userId.ToString();
                GUIUtility.systemCopyBuffer = copiedUserId;
                StartCoroutine(ShowCopiedText("userId", copiedUserId));
            }
            else if (linkId == "shop")
            {
                ToggleShopPanel();
            }
            else if (linkId == "shop1")
            {
                ToggleShopPanel2();
            }
        }
    }

    private IEnumerator ShowCopiedText(string linkId, string userId = "")
    {
        isReplacing = true;
        // The text as it is right now is saved and written back after two seconds, which undoes
        // only the confirmation swap.
        var originalText = textMeshPro.text;

        if (linkId == "phone")
        {
            var phoneNumberText = originalText.Replace("+70000000000", "<color=#32CD32><b>Скопировано!</b></color>");
            textMeshPro.text = phoneNumberText;
        }
        else if (linkId == "userId" && profileManager != null)
        {
            var userIdText = originalText.Replace("{укажите ID}", userId);
            // This replaces every occurrence of the ID digits, so the same digits elsewhere in the
            // text are also hidden for two seconds.
            userIdText = userIdText.Replace(userId, "<color=#32CD32><b>Скопировано!</b></color>");
            textMeshPro.text = userIdText;
        }

        yield return new WaitForSeconds(2f);
        textMeshPro.text = originalText;
        isReplacing = false;
    }

    private void ToggleShopPanel()
    {
        if (shopPanel != null && otherPanel != null)
        {
            // The two objects flip independently, so they swap visibility only if exactly one of
            // them starts active.
            shopPanel.SetActive(!shopPanel.activeSelf);
            otherPanel.SetActive(!otherPanel.activeSelf);
        }
    }

    private void ToggleShopPanel2()
    {
        if (shopPanel2 != null && otherPanel2 != null)
        {
            shopPanel2.SetActive(!shopPanel2.activeSelf);
            otherPanel2.SetActive(!otherPanel2.activeSelf);
        }
    }
}
