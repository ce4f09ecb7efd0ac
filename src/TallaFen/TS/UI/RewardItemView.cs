/*
 * Fills one reward row from a MatchRewardEntry: the nickname without its clan bracket part, the
 * reward name, a rarity-coloured panel shown only for skins, and a preview sprite. Setup stores
 * the user id and avatar URL in fields that the LoadAvatar coroutine reads. With a URL, the avatar
 * is downloaded through UnifiedImageCache; otherwise InGameUI's default avatar sprite is used.
 * Each UI reference is optional and skipped when unassigned.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using TallaFen.TS.Items;

namespace TallaFen.TS.UI
{
    public class RewardItemView : MonoBehaviour
    {
        public Image playerAvatarImage;
        public Text nicknameText;
        public Text nameText;
        public Image previewImage;
        public Image colorPanel;

        private int _userId;
        private string _avatarUrl;

        public void Setup(MatchRewardEntry entry, Sprite fallbackPreview)
        {
            if (entry == null)
            {
                return;
            }

            _userId = entry.userId;
            // A null URL becomes empty, so the check below picks the default-avatar branch.
            _avatarUrl = entry.avatarUrl ?? "";

            if (nicknameText != null)
            {
                nicknameText.text = StripClanFromNick(entry.nickname);
            }

            if (nameText != null)
            {
                nameText.text = entry.nameText ?? "";
            }

            if (colorPanel != null)
            {
                bool isSkin = string.Equals(entry.rewardType, "skin", System.StringComparison.OrdinalIgnoreCase);
                colorPanel.gameObject.SetActive(isSkin);
                if (isSkin)
                {
                    colorPanel.color = EndGameUiUtil.GetRarityColor(entry.GetRarity());
                }
            }

            if (previewImage != null)
            {
                // If neither sprite is set, the image keeps the sprite it already had.
                if (entry.previewSprite != null)
                {
                    previewImage.sprite = entry.previewSprite;
                }
                else if (fallbackPreview != null)
                {
                    previewImage.sprite = fallbackPreview;
                }
            }

            if (!string.IsNullOrEmpty(_avatarUrl) && playerAvatarImage != null)
            {
                StartCoroutine(LoadAvatar(_avatarUrl));
            }
            else if (playerAvatarImage != null && InGameUI.instance != null && InGameUI.instance.DefaultPlayerAvatarSprite != null)
            {
                playerAvatarImage.sprite = InGameUI.instance.DefaultPlayerAvatarSprite;
            }
        }

        private static string StripClanFromNick(string nick)
        {
            if (string.IsNullOrEmpty(nick))
            {
                return "Unknown";
            }

            // Everything from the first '[' onward is dropped and the rest trimmed, so "Ace [XYZ]"
            // gives "Ace". A nick starting with '[' yields an empty string, not "Unknown".
            int bracketIndex = nick.IndexOf('[');
            if (bracketIndex >= 0)
            {
                return nick.Substring(0, bracketIndex).Trim();
            }

            return nick;
        }

        private IEnumerator LoadAvatar(string url)
        {
            if (playerAvatarImage == null || string.IsNullOrEmpty(url))
            {
                yield break;
            }

            Texture2D texture = null;
            // A positive user id uses the per-user avatar download; a zero or negative id uses the
            // plain URL download with the avatar_ prefix.
            if (_userId > 0)
            {
                yield return UnifiedImageCache.DownloadAvatarCoroutine(
                    _userId,
                    0,
                    url,
                    t => texture = t);
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", t => texture = t);
            }

            // Checked again because the image may be gone once the download finishes. The sprite
            // spans the whole texture with a centred pivot.
            if (texture != null && playerAvatarImage != null)
            {
                playerAvatarImage.sprite = Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
        }
    }
}
