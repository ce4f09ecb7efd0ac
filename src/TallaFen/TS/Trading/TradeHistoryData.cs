using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace TallaFen.TS.Trading
{
    /// <summary>
    /// Представляет элемент истории продажи для UI
    /// </summary>
    [Serializable]
    public class SalesHistoryItem
    {
        /// <summary>
        /// Field names must match the server JSON keys exactly because JsonUtility maps by name.
        /// Keys missing from the response leave defaults of 0 or null.
        /// </summary>
        public int transaction_id;
        public int listing_id;
        public int buyer_id;
        public int seller_id;
        public int item_id;
        public int price_per_unit;
        /// <summary>
        /// Records without this key deserialize to 0, which the history row treats as "not stored"
        /// and recalculates.
        /// </summary>
        public int seller_payout;
        /// <summary>
        /// The date is kept as raw text and parsed only when displayed, so a bad value cannot fail
        /// deserialization.
        /// </summary>
        public string bought_at;
    }

    /// <summary>
    /// Представляет элемент истории покупки для UI
    /// </summary>
    [Serializable]
    public class PurchaseHistoryItem
    {
        public int transaction_id;
        public int listing_id;
        public int buyer_id;
        public int seller_id;
        public int item_id;
        public int price_per_unit;
        public string bought_at;
    }

    /// <summary>
    /// Ответ с историей продаж
    /// </summary>
    [Serializable]
    public class SalesHistoryResponse
    {
        public string status;
        public SalesHistoryItem[] history;
        public bool hasMore;
    }

    /// <summary>
    /// Ответ с историей покупок
    /// </summary>
    [Serializable]
    public class PurchaseHistoryResponse
    {
        public string status;
        public PurchaseHistoryItem[] history;
        public bool hasMore;
    }

    /// <summary>
    /// Представляет лот игрока
    /// </summary>
    [Serializable]
    public class PlayerListing
    {
        public int id;
        public int seller_id;
        public int item_id;
        public int instance_id;
        public int price_per_unit;
        public string rarity;
        public string status;
        public string created_at;
        public string expires_at;
    }

    /// <summary>
    /// Ответ с информацией о пользователе
    /// </summary>
    [Serializable]
    public class UserInfoResponse
    {
        public string status;
        public UserInfo user;
    }

    /// <summary>
    /// Информация о пользователе
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        public string nickname;
        public string profile_image;
        /// <summary>
        /// A response without this key yields 0, which is passed on as the avatar version.
        /// </summary>
        public int avatar_version;
    }
}
