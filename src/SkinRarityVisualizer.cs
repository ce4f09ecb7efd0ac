/*
 * Tints the assigned UI Image with the RarityColors color for a rarity; it does nothing when no
 * Image is set.
 */
using TallaFen.TS.Items;
using UnityEngine;
using UnityEngine.UI;

public class SkinRarityVisualizer : MonoBehaviour
{
    public Image rarityColor;

    public void SetRarityColor(Rarity rarity)
    {
        if (rarityColor != null)
        {
            rarityColor.color = RarityColors.For(rarity);
        }
    }
}
