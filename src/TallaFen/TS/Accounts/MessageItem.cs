using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.Accounts
{
    /// <summary>
    /// One message row of the private, clan and global chats: sender avatar, nickname, date, text
    /// and, in the global chat, the sender's clan tag.
    /// </summary>
    public class MessageItem : MonoBehaviour
    {
        public RawImage avatarImage;
        public Text nicknameText;
        public Text dateText;
        public Text messageText;
        public Text clanText;

        /// <summary>A null avatar shows the default avatar until a loaded one is assigned.</summary>
        public void SetMessageData(Sprite avatar, string nickname, string date, string content, int senderUserId)
        {
            if (avatarImage != null)
                avatarImage.texture = avatar != null ? avatar.texture : UnifiedImageCache.GetDefaultAvatarTexture();
            if (nicknameText != null)
                nicknameText.text = nickname ?? "";
            if (dateText != null)
                dateText.text = date ?? "";
            if (messageText != null)
                messageText.text = content ?? "";
        }

        public void SetNicknameColor(Color color)
        {
            if (nicknameText != null)
                nicknameText.color = color;
        }

        /// <summary>
        /// Avatar of a sender through UnifiedImageCache: by user id and avatar version when the id
        /// is a positive number, else by URL. The callback gets the default avatar when there is no
        /// URL or the download fails.
        /// </summary>
        public static IEnumerator LoadAvatarCached(string url, string userIdStr, Action<Sprite> onLoaded, int avatarVersion = 0)
        {
            if (string.IsNullOrEmpty(url))
            {
                onLoaded?.Invoke(UnifiedImageCache.GetDefaultAvatarSprite());
                yield break;
            }

            int.TryParse(userIdStr, out int userId);
            if (userId > 0 && UnifiedImageCache.TryGetAvatarSprite(userId, avatarVersion, url, out Sprite cached))
            {
                onLoaded?.Invoke(cached);
                yield break;
            }

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVersion, url, t => texture = t);
            Sprite sprite = null;
            if (texture != null && !(userId > 0 && UnifiedImageCache.TryGetAvatarSprite(userId, avatarVersion, url, out sprite)))
                sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            onLoaded?.Invoke(sprite != null ? sprite : UnifiedImageCache.GetDefaultAvatarSprite());
        }
    }
}
