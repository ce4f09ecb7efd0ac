/*
 * Fills one case shop tile from a Case: the artwork, the case name, the price and a currency icon
 * and price tint chosen by the case's _IsRubles flag. SetCaseData stops only when the case itself
 * is null. Each unassigned UI reference is logged and skipped, so the remaining fields are still
 * filled.
 */
using TallaFen.TS.Items;
using UnityEngine;
using UnityEngine.UI;

public class CaseShopItemUI : MonoBehaviour
{
    /// <summary>
    /// Fixed price text tints, chosen in SetCaseData by _IsRubles: the first for rubles, the second
    /// for the other currency.
    /// </summary>
    private static readonly Color RublePriceColor = new Color(0.76470590f, 0.87843138f, 0.99215686f);
    private static readonly Color GoldPriceColor  = new Color(1.00000000f, 0.79215688f, 0.56862748f);

    [SerializeField] private Image caseIcon;
    [SerializeField] private Text caseNameText;
    [SerializeField] private Text priceText;
    [SerializeField] private Image currencyIcon;
    [Header("Currency Icons")]
    [SerializeField] private Sprite rubleCurrencySprite;
    [SerializeField] private Sprite goldCurrencySprite;

    /// <summary>
    /// Can be called again on the same tile. A field is overwritten only when a value is available,
    /// so artwork from an earlier case stays if the new case has no sprite.
    /// </summary>
    public void SetCaseData(Case caseData)
    {
        if (caseData == null)
        {
            Debug.LogError("[CaseShopItemUI] Case data is null.", this);
            return;
        }

        // When both shopIcon and icon are null, the Image keeps whatever sprite it already had.
        if (caseIcon == null)
        {
            Debug.LogError("[CaseShopItemUI] Case icon is not assigned.", this);
        }
        else if (caseData.shopIcon != null || caseData.icon != null)
        {
            // shopIcon takes priority. icon is used only as the fallback.
            caseIcon.sprite = caseData.shopIcon != null ? caseData.shopIcon : caseData.icon;
            caseIcon.preserveAspect = false;
        }

        if (caseNameText == null)
        {
            Debug.LogError("[CaseShopItemUI] Case name text is not assigned.", this);
        }
        else
        {
            caseNameText.text = caseData.name;
        }

        // Read once so the price tint and the currency sprite always follow the same branch.
        bool isRubles = caseData._IsRubles;
        if (priceText == null)
        {
            Debug.LogError("[CaseShopItemUI] Price text is not assigned.", this);
        }
        else
        {
            priceText.text = caseData.price.ToString();
            priceText.color = isRubles ? RublePriceColor : GoldPriceColor;
        }

        // The sprite is picked before the null checks, so the error message can name the missing
        // currency.
        Sprite currencySprite = isRubles ? rubleCurrencySprite : goldCurrencySprite;
        if (currencyIcon == null)
        {
            Debug.LogError("[CaseShopItemUI] Currency icon is not assigned.", this);
        }
        else if (currencySprite == null)
        {
            Debug.LogError(
                $"[CaseShopItemUI] {(isRubles ? "Ruble" : "Gold")} currency sprite is not assigned.",
                this);
        }
        else
        {
            currencyIcon.sprite = currencySprite;
        }
    }
}
