/*
 * Fills one list row with a player's nickname, avatar and five weapon and grenade icons. Each
 * setter writes only to its own Image or Text and does nothing when that reference is unassigned.
 * The five icon setters share one helper that shows an icon only when a sprite is given and hides
 * it otherwise. Calls are independent and may come in any order.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Элемент списка для таб-меню:
    /// отображает аватар игрока, ник и иконки оружия и гранат.
    /// </summary>
    public class PlayerWeaponsItemUI : MonoBehaviour
    {
        public Image AvatarImage;   // аватар игрока

        public Text NicknameText;   // ник

        public Image PrimaryWeaponImage;       // основное оружие (Primary)
        public Image PistolWeaponImage;        // пистолет (Pistol)
        public Image HeGrenadeImage;           // ХЕ-граната (Equipment)
        public Image FlashGrenadeImage;        // светошумовая граната (Equipment)
        public Image SmokeGrenadeImage;        // дымовая граната (Equipment)

        // ================= ПУБЛИЧНЫЕ МЕТОДЫ =================

        public void SetNickname(string nickname)
        {
            // A null or empty nickname shows "Unknown" instead of a blank label.
            if (NicknameText != null)
                NicknameText.text = string.IsNullOrEmpty(nickname) ? "Unknown" : nickname;
        }

        public void SetAvatarSprite(Sprite avatar)
        {
            if (AvatarImage == null)
                return;

            AvatarImage.sprite = avatar;
            // A null sprite hides the avatar object rather than leaving an empty Image visible.
            AvatarImage.gameObject.SetActive(avatar != null);
            // Unlike the weapon icons, the avatar's tint is left untouched.
            if (avatar != null)
                AvatarImage.preserveAspect = true;
        }

        public void SetPrimaryWeaponSprite(Sprite primary)
        {
            ConfigureWeaponIcon(PrimaryWeaponImage, primary);
        }

        public void SetPistolWeaponSprite(Sprite pistol)
        {
            ConfigureWeaponIcon(PistolWeaponImage, pistol);
        }

        public void SetHeGrenadeSprite(Sprite icon)
        {
            ConfigureWeaponIcon(HeGrenadeImage, icon);
        }

        public void SetFlashGrenadeSprite(Sprite icon)
        {
            ConfigureWeaponIcon(FlashGrenadeImage, icon);
        }

        public void SetSmokeGrenadeSprite(Sprite icon)
        {
            ConfigureWeaponIcon(SmokeGrenadeImage, icon);
        }

        // ================= ХЕЛПЕРЫ =================

        private static void ConfigureWeaponIcon(Image target, Sprite icon)
        {
            if (target == null)
                return;

            target.sprite = icon;
            target.gameObject.SetActive(icon != null);

            if (icon != null)
            {
                // Resets the tint to opaque white so the sprite shows in its own colors,
                // overriding any earlier color; on null the object is only hidden.
                target.color = Color.white;
                target.preserveAspect = true;
            }
        }
    }
}
