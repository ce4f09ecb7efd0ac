/*
 * Maps colour indices 0 to 7 to fixed RGB colours and Russian names through two parallel arrays.
 * Out-of-range indices never throw: GetColor returns gray, and GetNameRu returns an ellipsis for
 * negatives and a generic numbered name past the list.
 */
using UnityEngine;

/// <summary>
/// Canonical 8-colour palette for Stalker tiles, memory, and HUD.
/// Indices are stable: 0…7.
/// </summary>
public static class StalkerTilePalette
{
    /// <summary>
    /// Order must match NamesRu entry for entry, since both are looked up by the same index.
    /// </summary>
    private static readonly Color[] Colors =
    {
        new Color(0.95f, 0.18f, 0.18f),
        new Color(0.18f, 0.82f, 0.28f),
        new Color(0.22f, 0.48f, 0.98f),
        new Color(0.98f, 0.86f, 0.08f),
        new Color(0.62f, 0.22f, 0.98f),
        new Color(0.08f, 0.88f, 0.92f),
        new Color(0.98f, 0.22f, 0.72f),
        new Color(0.78f, 0.98f, 0.22f),
    };

    /// <summary>Русские названия цветов палитры.</summary>
    private static readonly string[] NamesRu =
    {
        "КРАСНЫЙ",
        "ЗЕЛЁНЫЙ",
        "СИНИЙ",
        "ЖЁЛТЫЙ",
        "ФИОЛЕТОВЫЙ",
        "БИРЮЗОВЫЙ",
        "МАЛИНОВЫЙ",
        "ЛАЙМОВЫЙ"
    };

    public static Color GetColor(int colorIndex)
    {
        if (colorIndex < 0 || colorIndex >= Colors.Length)
            return Color.gray;
        return Colors[colorIndex];
    }

    public static string GetNameRu(int colorIndex)
    {
        if (colorIndex < 0)
            return "…";
        // Indices past the list get a generated label, e.g. 9 → "Цвет 9".
        return colorIndex < NamesRu.Length ? NamesRu[colorIndex] : $"Цвет {colorIndex}";
    }
}
