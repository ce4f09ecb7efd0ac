/*
 * Renders one purchasable level package. Configure writes the level amount, a localized discount
 * line and a price or free-purchase label, sets whether the button can be pressed, and replaces
 * the button's click listener with the one it is given. CacheReferences fills any unassigned
 * references from fixed child paths. It runs in Awake and again at the start of Configure, so the
 * references are found even if Configure comes first.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
public sealed class LevelPackItem : MonoBehaviour
{
    [SerializeField] private Text saleText;
    [SerializeField] private Text levelAmountText;
    [SerializeField] private Text purchaseText;
    [SerializeField] private Button purchaseButton;

    /// <summary>
    /// The listener added by the last Configure call, kept so the next call can remove exactly it
    /// and listeners do not pile up.
    /// </summary>
    private UnityAction clickHandler;

    public void Configure(
        int levels,
        int price,
        int discountPercent,
        bool available,
        bool freePurchase,
        UnityAction onClick)
    {
        CacheReferences();

        if (levelAmountText == null || purchaseText == null || purchaseButton == null || saleText == null)
        {
            Debug.LogError("[LevelPackItem] Required text or button references are missing.", this);
            return;
        }

        // For example, 5 levels shows +5.
        levelAmountText.text = string.Format("+{0}", levels);

        // The sale line is left blank when there is no discount.
        if (discountPercent > 0)
        {
            GameLocalization.SetLocalizedTextFormat(
                saleText,
                "Скидка {0}%",
                discountPercent);
        }
        else
        {
            GameLocalization.SetLocalizedText(saleText, string.Empty);
        }

        if (freePurchase)
        {
            GameLocalization.SetLocalizedText(purchaseText, "Получить бесплатно");
        }
        else
        {
            GameLocalization.SetLocalizedTextFormat(
                purchaseText,
                "Получить за {0} ₽",
                price);
        }

        // An unavailable package is still shown, but its button cannot be pressed.
        purchaseButton.interactable = available;

        Graphic buttonGraphic = purchaseButton.targetGraphic;
        // Inactive children are included. Every graphic except the button's target stops receiving
        // raycasts, so only that graphic catches clicks.
        Graphic[] graphics = GetComponentsInChildren<Graphic>(true);
        for (int i = 0; i < graphics.Length; i++)
        {
            if (graphics[i] != buttonGraphic)
                graphics[i].raycastTarget = false;
        }

        if (clickHandler != null)
            purchaseButton.onClick.RemoveListener(clickHandler);

        // A null onClick leaves the button with no handler from this class.
        clickHandler = onClick;

        if (clickHandler != null)
            purchaseButton.onClick.AddListener(clickHandler);
    }

    private void Awake()
    {
        CacheReferences();
    }

    private void CacheReferences()
    {
        // When the button is not assigned, it is looked for on this same object.
        if (purchaseButton == null)
            purchaseButton = GetComponent<Button>();

        if (saleText == null)
        {
            // Each missing text is looked up by a fixed child path and stays null if that path is
            // absent; Configure then logs an error and stops.
            Transform sale = transform.Find("Sale/SaleText");
            if (sale != null)
                saleText = sale.GetComponent<Text>();
        }

        if (levelAmountText == null)
        {
            Transform amount = transform.Find("GoldAmount/Text");
            if (amount != null)
                levelAmountText = amount.GetComponent<Text>();
        }

        if (purchaseText == null)
        {
            Transform purchaseLabel = transform.Find("Text");
            if (purchaseLabel != null)
                purchaseText = purchaseLabel.GetComponent<Text>();
        }
    }
}
}
