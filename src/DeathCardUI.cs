/*
 * Shows who made the kill on a death card. The nickname and id text are set at once. The avatar is
 * loaded by a coroutine through UnifiedImageCache and then turned into a sprite on the card image.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class DeathCardUI : MonoBehaviour
{
    public Text killerNicknameText;
    public Text killerIdText;
    public Image killerAvatarImage;

    public void SetKillerInfo(string nickname, string id, string avatarUrl, int avatarVersion = 0)
    {
        killerNicknameText.text = nickname;
        killerIdText.text = id;

        // If the id is not a plain integer, TryParse leaves 0, so LoadImage falls back to the
        // URL-keyed cache instead of the per-user avatar cache.
        int userIdForAvatar = 0;
        int.TryParse(id, out userIdForAvatar);

        StartCoroutine(LoadImage(userIdForAvatar, avatarUrl, killerAvatarImage, avatarVersion));
    }

    private IEnumerator LoadImage(int userId, string url, Image targetImage, int avatarVersion = 0)
    {
        if (string.IsNullOrEmpty(url) || targetImage == null)
            yield break;

        Texture2D texture = null;
        if (userId > 0)
        {
            yield return UnifiedImageCache.DownloadAvatarCoroutine(
                userId, avatarVersion, url, (t) => texture = t);
        }
        else
        {
            yield return UnifiedImageCache.DownloadUrlCoroutine(
                url, "avatar_", (t) => texture = t);
        }

        if (texture != null)
        {
            targetImage.sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f)
            );
        }
    }
}
