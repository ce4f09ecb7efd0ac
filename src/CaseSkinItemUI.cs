/*
 * Fills a reusable list card from either a Skin or a Case. It sets the title, a rarity tint, an
 * avatar sprite and an inspect button that reports the item's ID back to the caller. Both setters
 * tolerate unassigned UI references and only log warnings for them. Each setter clears the
 * button's earlier listeners, so a pooled card never fires a stale ID.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using System;
using UnityEngine;
using UnityEngine.UI;

public class CaseSkinItemUI : MonoBehaviour
{
    public Text skinNameText;
    public Image rarityImage;
    public Image avatarImage;
    public Button inspectButton;

    // ✅ Метод для установки данных скина
    public void SetSkinData(Skin skinData, int skinID, Action<int> onInspectClicked)
    {
        // Проверяем входные данные
        if (skinData == null)
        {
            Debug.LogError("[CaseSkinItemUI] ❌ Skin data is null!");
            return;
        }

        // ✅ ПРОВЕРКА НА ПУСТЫЕ ПОЛЯ + ЗАПОЛНЕНИЕ
        if (skinNameText != null)
        {
            // Stays "Unknown" when GameManager.instance is absent or weapoID is not below the
            // weapon array length. Example: weapoID 2 with five weapons gives "<WeaponName> |
            // <skin name>".
            string weaponName = "Unknown";
            if (GameManager.instance != null && skinData.weapoID < GameManager.instance.AllGameWeapons.Length)
            {
                weaponName = GameManager.instance.AllGameWeapons[skinData.weapoID].WeaponName;
            }
            skinNameText.text = weaponName + " | " + skinData.name;
        }
        else
        {
            Debug.LogWarning("[CaseSkinItemUI] ⚠️ skinNameText не привязан в префабе!");
        }

        if (rarityImage != null)
        {
            // Устанавливаем цвет в зависимости от редкости
            rarityImage.color = GetRarityColor(skinData.rarity);
        }
        else
        {
            Debug.LogWarning("[CaseSkinItemUI] ⚠️ rarityImage не привязан в префабе!");
        }

        // A skin with no icon leaves the previous sprite in place. Only a missing avatarImage is
        // reported.
        if (avatarImage != null && skinData.icon != null)
        {
            avatarImage.sprite = skinData.icon;
        }
        else if (avatarImage == null)
        {
            Debug.LogWarning("[CaseSkinItemUI] ⚠️ avatarImage не привязан в префабе!");
        }

        // ✅ Вешаем обработчик на кнопку
        if (inspectButton != null)
        {
            // Replaces any handler from an earlier call on the same card.
            inspectButton.onClick.RemoveAllListeners();
            // The lambda captures skinID, so each card reports its own index when clicked.
            inspectButton.onClick.AddListener(() => onInspectClicked(skinID));
        }
        else
        {
            Debug.LogWarning("[CaseSkinItemUI] ⚠️ inspectButton не привязан в префабе!");
        }        
    }
    
    /// <summary>
    /// Case version of the card setup. The avatar, button and null handling differ slightly from
    /// SetSkinData.
    /// </summary>
    public void SetCaseData(Case caseData, int caseID, Action<int> onInspectClicked)
    {
        if (caseData == null)
        {
            Debug.LogError("[CaseSkinItemUI] Case data is null!", this);
            return;
        }

        if (skinNameText != null)
        {
            string fallbackDisplayName = string.IsNullOrWhiteSpace(caseData.name)
                ? $"Кейс {caseID + 1}"
                : caseData.name;

            // With a blank name the title is built from the 1-based position, e.g. caseID 0 gives
            // Case "Кейс 1". Otherwise caseData.DisplayName is shown instead of the raw name.
            skinNameText.text = string.IsNullOrWhiteSpace(caseData.name)
                ? $"Case \"{fallbackDisplayName}\""
                : caseData.DisplayName;
        }
        else
        {
            Debug.LogWarning("[CaseSkinItemUI] skinNameText is not assigned.", this);
        }

        if (rarityImage != null)
        {
            rarityImage.color = GetRarityColor(caseData.rarity);
        }
        else
        {
            Debug.LogWarning("[CaseSkinItemUI] rarityImage is not assigned.", this);
        }

        if (avatarImage != null)
        {
            avatarImage.sprite = caseData.icon;
            // Hides the Image when the case has no icon, rather than showing an empty or leftover
            // sprite.
            avatarImage.enabled = caseData.icon != null;
        }
        else
        {
            Debug.LogWarning("[CaseSkinItemUI] avatarImage is not assigned.", this);
        }

        if (inspectButton != null)
        {
            inspectButton.onClick.RemoveAllListeners();
            // The null-conditional call makes a click harmless when no callback was supplied.
            inspectButton.onClick.AddListener(() => onInspectClicked?.Invoke(caseID));
        }
        else
        {
            Debug.LogWarning("[CaseSkinItemUI] inspectButton is not assigned.", this);
        }
    }

    // ✅ Метод для получения цвета редкости
    private Color GetRarityColor(Rarity rarity)
    {
        // Both setters share this single colour lookup, so skins and cases of equal rarity get the
        // same tint.
        return RarityColors.For(rarity);
    }
}
