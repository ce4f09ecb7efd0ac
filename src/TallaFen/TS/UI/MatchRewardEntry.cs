/*
 * Holds one player's match reward as a serializable record. GetRarity turns its rarity text into
 * the Rarity enum. A static helper looks up that rarity's display colour through RarityColors.
 */
using System;
using UnityEngine;
using TallaFen.TS.Items;

namespace TallaFen.TS.UI
{
    [Serializable]
    public class MatchRewardEntry
    {
        public int userId;
        public string nickname;
        public string avatarUrl;
        public string rewardType;
        public string nameText;
        public string skinName;
        public string skinVariant;
        public string rarity;
        public int amount;
        public Sprite previewSprite;

        public Rarity GetRarity()
        {
            if (string.IsNullOrEmpty(rarity))
            {
                return Rarity.Common;
            }

            // The enum member is spelled Arkane, so the case-insensitive parse below would not
            // match this spelling; for example "arcane" returns Arkane here.
            if (string.Equals(rarity, "Arcane", StringComparison.OrdinalIgnoreCase))
            {
                return Rarity.Arkane;
            }

            if (Enum.TryParse(rarity, true, out Rarity parsed))
            {
                return parsed;
            }

            return Rarity.Common;
        }
    }

    public static class EndGameUiUtil
    {
        public static Color GetRarityColor(Rarity rarity)
        {
            return RarityColors.For(rarity);
        }
    }
}
