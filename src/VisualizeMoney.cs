/*
 * Shows the inventory's money in this object's Text, formatted as "250 $" for 250. The text is
 * rewritten only when the amount differs from the last one shown.
 */
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.Items;

public class VisualizeMoney : MonoBehaviour
{
    private Text textMoney;   

    private int oldMoney;

    private void Start()
    {
        textMoney = GetComponent<Text>();
        SetTextMoney();
    }

    private void Update()
    {
        if (oldMoney != Inventory.instance.money)
            SetTextMoney();
    }

    public static string Dollar(int money)
    {
        return money + " $";
    }

    private void SetTextMoney()
    {
        textMoney.text = Dollar(Inventory.instance.money);
        oldMoney = Inventory.instance.money;
    }
}
