/*
 * Serializable case template with price, rarity, a currency flag and skin IDs, plus the saved
 * per-instance record and the skin-entry type.
 */
using System;
using UnityEngine;

namespace TallaFen.TS.Items
{
    [Serializable]
    public class Case
    {
        public Sprite icon;
        /// <summary>
        /// Skipped by serialization, so it is unset after loading; CloneObject still copies it.
        /// </summary>
        [NonSerialized] public Sprite shopIcon;
        public string name;
        public int price;
        public Rarity rarity;
        public bool _IsRubles; 
        public ChanceCaseItem[] skins;
        public int id;
        public int instanceId;

        public string DisplayName => $"Case \"{name}\"";

        public Case CloneObject()
        {
            // Shallow copy: the clone shares the skins array, so changing an entry affects both.
            return new Case
            {
                name = name,
                skins = skins,
                icon = icon,
                shopIcon = shopIcon,
                price = price,
                rarity = rarity,
                _IsRubles = _IsRubles,
                id = id,
                instanceId = instanceId
            };
        }
    }

    [Serializable]
    public class CaseData
    {
        public int instanceId;  
        public int templateId;  
        public int isNew;      
    }

    [Serializable]
    public class ChanceCaseItem
    {
        public int skinID;
    }
}
