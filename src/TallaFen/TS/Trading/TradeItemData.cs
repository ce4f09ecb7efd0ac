using System;
using UnityEngine;
using TallaFen.TS.Items;


namespace TallaFen.TS.Trading
{
    /// <summary>
    /// Класс, представляющий торговый элемент для отображения в списке трейдинга.
    /// Содержит всю информацию о предмете, его цене, продавце и коллекции.
    /// </summary>
    [Serializable]
    public class TradeItemData
    {
        /// <summary>
        /// Уникальный идентификатор предмета.
        /// </summary>
        public int itemId;
        
        /// <summary>
        /// Название предмета для отображения в UI.
        /// </summary>
        public string itemName;
        
        /// <summary>
        /// Иконка оружия предмета.
        /// </summary>
        public Sprite weaponIcon;
        
        /// <summary>
        /// Цвет предмета по редкости (бейдж в углу элемента).
        /// </summary>
        public Color itemColor;
        
        /// <summary>
        /// Количество предметов на рынке.
        /// </summary>
        public int quantity;
        
        /// <summary>
        /// Цена предмета (минимальная цена из списков продавцов).
        /// </summary>
        public int price;
        
        /// <summary>
        /// ID пользователя, который продает предмет по этой цене.
        /// </summary>
        public int sellerId;
        
        /// <summary>
        /// Имя пользователя, который продает предмет по этой цене.
        /// </summary>
        public string sellerName;
        
        /// <summary>
        /// Иконка коллекции, к которой относится предмет.
        /// </summary>
        public Sprite collectionIcon;
        
        /// <summary>
        /// Название коллекции, к которой относится предмет.
        /// </summary>
        public string collectionName;
        
        /// <summary>
        /// Время выставления на продажу.
        /// </summary>
        public DateTime listingTime;
        
        /// <summary>
        /// Создает новый торговый элемент с данными по умолчанию.
        /// </summary>
        public TradeItemData()
        {
            // itemId 0 is a valid skins index. When Inventory has a skin at index 0, TradeItemView
            // shows that skin's name and rarity colour instead of these defaults.
            itemId = 0;
            itemName = "Unknown Item";
            weaponIcon = null;
            // Gray is only seen when the skin lookup in TradeItemView fails.
            itemColor = Color.gray;
            quantity = 0;
            price = 0;
            sellerId = 0;
            // sellerName gets no default and stays null.
            collectionIcon = null;
            collectionName = "Unknown Collection";
            // Local time of construction, not of any listing, until a caller overwrites it.
            listingTime = DateTime.Now;
        }
    }
}
