/*
 * Fills one skin entry's UI from a Skin: a label joining the weapon name, looked up in
 * GameManager's weapon list, with the skin name, a rarity tint from RarityColors, and an avatar
 * sprite. Each widget that is not bound is skipped with a warning, so a partly wired prefab still
 * shows the rest.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{

public class AnimatedSkinItemUI : MonoBehaviour
{

    public Text skinNameText; // текст с названием
    public Image rarityImage; // цвет редкости
    public Image avatarImage; // аватар

    // Устанавливает данные скина в UI
    public void SetSkinData(Skin skinData)
    {
        // A null skin leaves every widget unchanged.
        if (skinData == null)
        {
            Debug.LogError("[AnimatedSkinItemUI] ❌ Skin data is null!");
            return;
        }

        if (skinNameText != null)
        {
            string weaponName = "Unknown";
            // With 5 weapons, weapoID 5 fails this check and the label reads "Unknown | skin
            // name".
            if (GameManager.instance != null && skinData.weapoID < GameManager.instance.AllGameWeapons.Length)
            {
                weaponName = GameManager.instance.AllGameWeapons[skinData.weapoID].WeaponName;
            }
            skinNameText.text = $"{weaponName} | {skinData.name}";
        }
        else
        {
            Debug.LogWarning($"[AnimatedSkinItemUI] ⚠️ skinNameText не привязан в префабе!");
        }

        if (rarityImage != null)
        {
            rarityImage.color = GetRarityColor(skinData.rarity);
        }
        else
        {
            Debug.LogWarning($"[AnimatedSkinItemUI] ⚠️ rarityImage не привязан в префабе!");
        }

        // A null icon keeps the previous sprite and logs nothing.
        if (avatarImage != null && skinData.icon != null)
        {
            avatarImage.sprite = skinData.icon;
        }
        else if (avatarImage == null)
        {
            Debug.LogWarning($"[AnimatedSkinItemUI] ⚠️ avatarImage не привязан в префабе!");
        }

    }

    // Получаем цвет в зависимости от редкости
    private Color GetRarityColor(Rarity rarity)
    {
        return RarityColors.For(rarity);
    }
}
}
