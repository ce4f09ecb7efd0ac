/*
 * Serializable data for one reward preview: its icon, rarity label, item name and rarity colour,
 * which defaults to white.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    [System.Serializable]
    public sealed class BattlePassRewardPreview
    {
        public Sprite icon;
        public string rarityName;
        public string itemName;
        public Color rarityColor = Color.white;
    }
}
