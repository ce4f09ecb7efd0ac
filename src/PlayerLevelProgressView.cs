using UnityEngine;

/// <summary>
/// Снимок прогресса уровня: суммарный XP, ранг, границы ранга в XP и доля для полоски.
/// </summary>
public struct PlayerLevelProgressView
{
    public int totalXp;
    public int level;
    public int xpFloor;
    public int xpCeiling;
    public int xpIntoCurrentRank;
    public int xpNeededForNextRank;
    public bool isMaxRank;
    public float slider01;
    public string rankName;
    public Sprite rankIcon;
}
