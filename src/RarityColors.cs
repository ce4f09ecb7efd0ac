/*
 * Maps item rarity to an outline color and to a numeric rank for ordering items. The two switches
 * handle rarities independently, and Legendary and Arkane share static colors.
 */
using UnityEngine;
using TallaFen.TS.Items;

/// <summary>Цвет обводки по Rarity предмета.</summary>
public static class RarityColors
{
    /// <summary>Легендарный — золотистый (1, 0.8, 0.2, 1).</summary>
    public static readonly Color Legendary = new Color(1f, 0.8f, 0.2f, 1f);
    /// <summary>Аркановый — тёмно-красный (0.9, 0.15, 0.15, 1).</summary>
    public static readonly Color Arkane = new Color(0.9f, 0.15f, 0.15f, 1f);

    public static Color For(Rarity rarity)
    {
        switch (rarity)
        {
            // Common through Epic build a new opaque color on each call, and unlisted values fall
            // back to white.
            case Rarity.Common:   return new Color(0.7f, 0.7f, 0.7f);
            case Rarity.Advanced: return new Color(0.2f, 0.8f, 0.2f);
            case Rarity.Rare:     return new Color(0.2f, 0.5f, 1f);
            case Rarity.Epic:     return new Color(0.7f, 0.2f, 1f);
            case Rarity.Legendary: return Legendary;
            case Rarity.Arkane:   return Arkane;
            default:              return Color.white;
        }
    }
    // Числовой ранг редкости для сортировки/выбора «лучшего» предмета
    public static int SortRank(Rarity rarity)
    {
        switch (rarity)
        {
            // Legendary ranks above Arkane here, and unlisted values get 0, below Common.
            case Rarity.Legendary: return 6;
            case Rarity.Arkane:    return 5;
            case Rarity.Epic:      return 4;
            case Rarity.Rare:      return 3;
            case Rarity.Advanced:  return 2;
            case Rarity.Common:    return 1;
            default:              return 0;
        }
    }
}
