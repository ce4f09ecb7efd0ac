using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Каталог рангов игрока (Resources/PlayerLevelCatalog): имя и иконка каждого ранга, стоимость шага в XP.
/// </summary>
public class PlayerLevelCatalog : ScriptableObject
{
    public List<PlayerLevelRank> ranks = new List<PlayerLevelRank>();

    public int Count => ranks != null ? ranks.Count : 0;

    /// <summary>XP, нужный чтобы перейти с ранга level на следующий (формула PlayerLevelProgress).</summary>
    public int GetXpToAdvance(int level)
    {
        return PlayerLevelProgress.CalcXpToAdvance(level);
    }

    /// <summary>Ранг с номером level; без совпадения по номеру — элемент level-1; иначе null.</summary>
    public PlayerLevelRank GetRank(int level)
    {
        if (ranks == null)
            return null;
        foreach (PlayerLevelRank rank in ranks)
        {
            if (rank != null && rank.levelNumber == level)
                return rank;
        }
        return level >= 1 && level <= ranks.Count ? ranks[level - 1] : null;
    }
}
