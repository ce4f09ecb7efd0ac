/*
 * Serializable containers for saved inventory state: owned case and skin IDs with their records,
 * allowed skins, the active knife, both currency balances, and wrappers holding arrays of IDs or
 * new-skin flags.
 */
using System;

namespace TallaFen.TS.Items
{
    [Serializable]
    public class SaveDataInventory
    {
        public int[] cases;
        public CaseData[] casesData;
        public int[] skins;
        public SkinData[] skinsData;
        public int[] allowedSkins;
        public int activeKnifeID;
        public int money, rubles;
        public int[] newCaseIds;
    }

    [Serializable]
    public class IntArrayWrapper
    {
        public int[] items;
    }

    [Serializable]
    public class NewSkinFlagData
    {
        public int instance_id;
        public int isNew;       
    }

    [Serializable]
    public class SkinsNewFlagsWrapper
    {
        public NewSkinFlagData[] items;
    }

    [Serializable]
    public class CasesNewFlagsWrapper
    {
        public int[] items;
    }
}
