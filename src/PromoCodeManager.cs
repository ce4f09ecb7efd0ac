/*
 * Legacy promo code input, used only when the menu has no promo field of its own. A button click
 * trims the entered code and shows a message if it is empty. Otherwise it passes the code to Menu
 * for activation.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.UI;

public class PromoCodeManager : MonoBehaviour
{
    public InputField promoCodeInput;
    public Button activateButton;
    public Text resultText;
    public GameObject rewardPanel;
    
    private void Start()
    {
        // Если используется Menu.cs — промокод в меню; этот старый путь не должен вызывать сервер
        // параллельно с Menu (иначе двойное начисление: skin + coins, Item.Use дублирует ActivatePromoCode).
        if (Menu.Instance != null && Menu.Instance.promoCodeInput != null)
            return;
        // Reaching here means the menu has no promo field, so this component wires its own button
        // and hides the reward panel.
        if (activateButton != null)
        {
            activateButton.onClick.AddListener(OnActivateButtonClicked);
        }
        
        if (rewardPanel != null)
        {
            rewardPanel.SetActive(false);
        }
    }
    
    private void OnActivateButtonClicked()
    {
        string promoCode = promoCodeInput != null ? promoCodeInput.text.Trim() : string.Empty;
        
        if (string.IsNullOrEmpty(promoCode))
        {
            if (resultText != null)
            {
                resultText.text = GameLocalization.Translate("Введите промокод.");
            }
            else
            {
                // With no result text, the empty-code message goes to NoticeManager as an error
                // notice with a single OK button.
                NoticeManager.Resolve()?.FastError(
                    "Промокод",
                    new NoticeManager.Args.ArgsButton
                    {
                        but_txt = "ОК",
                        type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Agree
                    },
                    "Введите промокод.",
                    string.Empty);
            }
            return;
        }
        
        // Without a Menu instance the click does nothing further.
        if (Menu.Instance != null)
        {
            Menu.Instance.ActivatePromoCode(promoCode);
        }
    }
}

[Serializable]
public class PromoCodeResponse
{
    public string type;
    public string value;
    public string error;
    public string message;
    public bool success;
}
