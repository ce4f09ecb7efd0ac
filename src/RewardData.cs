// RewardData.cs - Структура данных для награды
using UnityEngine;

[System.Serializable]
public class RewardData
{
    public string rewardName;     // Название награды (например, "Алмазы")
    public int quantity;           // Количество награды
    public Sprite icon;            // Иконка награды
    /// <summary>
    /// Both colours stay white when created by the parameterless constructor or the serializer. The
    /// full constructor overwrites them.
    /// </summary>
    public Color nameColor = Color.white;       // Цвет названия
    public Color quantityColor = Color.white;   // Цвет количества
    
    public RewardData()
    {
    }
    
    public RewardData(string name, int qty, Sprite rewardIcon, Color nameCol, Color qtyCol)
    {
        rewardName = name;
        quantity = qty;
        icon = rewardIcon;
        nameColor = nameCol;
        quantityColor = qtyCol;
    }
}
