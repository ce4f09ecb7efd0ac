/*
 * One serializable rank entry with a display name, icon and rank number, editable in the
 * Inspector.
 */
using System;
using UnityEngine;

[Serializable]
public class PlayerLevelRank
{
    [Tooltip("Название ранга")]
    public string rankName;
    [Tooltip("Иконка level_N")]
    public Sprite icon;
    [Tooltip("Номер ранга (1 … 50)")]
    public int levelNumber = 1;
}
