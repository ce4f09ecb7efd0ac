/*
 * Serializable data for battle pass levels, where each level holds a free reward and a gold
 * reward. A level can also carry per-page gold rewards, which are filled at runtime and not
 * serialized. GetGoldRewardForPage picks the page's entry and falls back to the level's
 * goldReward.
 */
using System;

namespace TallaFen.TS.UI
{
    [Serializable]
    public sealed class BattlePassRewardDefinition
    {
        public BattlePassRewardType type;
        public string itemName;
        public UnityEngine.Sprite icon;
        public Items.Rarity rarity;

        [UnityEngine.Tooltip("Optional collection name used when skinTemplateIds is empty.")]
        public string skinCollectionName;

        [UnityEngine.Min(1)]
        public int amount = 1;

        [UnityEngine.Tooltip("Case template ID, or skin template IDs for a skin reward.")]
        public int caseTemplateId = -1;

        [UnityEngine.Tooltip("Possible case IDs for a random case reward.")]
        public int[] caseTemplateIds = Array.Empty<int>();

        public int[] skinTemplateIds = Array.Empty<int>();
        public SkinDefinition[] skinDefinitions = Array.Empty<SkinDefinition>();
    }

    [Serializable]
    public sealed class BattlePassLevelDefinition
    {
        [UnityEngine.Min(1)]
        public int level = 1;

        public BattlePassRewardDefinition freeReward = new BattlePassRewardDefinition();
        public BattlePassRewardDefinition goldReward = new BattlePassRewardDefinition();

        [NonSerialized]
        public BattlePassRewardDefinition[] pageGoldRewards = Array.Empty<BattlePassRewardDefinition>();

        public BattlePassRewardDefinition GetGoldRewardForPage(int page)
        {
            // Pages are 1-based, so page 1 reads index 0. Page 0, a page past the array's end, a
            // null array and a null entry all return goldReward.
            int rewardIndex = page - 1;
            if (pageGoldRewards == null || rewardIndex < 0 || rewardIndex >= pageGoldRewards.Length)
                return goldReward;

            return pageGoldRewards[rewardIndex] ?? goldReward;
        }
    }
}
