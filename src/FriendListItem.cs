/*
 * Fills a friend row with nickname, id, a developer badge and an avatar sprite. A positive user id
 * uses the per-user, versioned avatar download in UnifiedImageCache; other ids use the plain URL
 * download keyed with the avatar prefix. The texture is wrapped in a new sprite that covers the
 * whole texture and has a centered pivot. An empty URL or a failed download falls back to the
 * default avatar sprite.
 */
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class FriendListItem : MonoBehaviour
{
    public Text nicknameText;
    public Text idText;
    public Image avatarImage;
    public Image devBadge;

    public void SetFriendData(string nickname, int id, string avatarUrl, bool isDeveloper, int avatarVersion = 0)
    {
        nicknameText.text = nickname;
        idText.text = "ID: " + id;
        devBadge.gameObject.SetActive(isDeveloper);

        if (string.IsNullOrEmpty(avatarUrl))
        {
            if (avatarImage != null)
                avatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
        }
        else
        {
            // The coroutine runs on this row, so the row must be active in the hierarchy; Unity
            // does not start coroutines on inactive objects.
            StartCoroutine(LoadImage(id, avatarUrl, avatarImage, avatarVersion));
        }
    }

    IEnumerator LoadImage(int userId, string url, Image targetImage, int avatarVersion = 0)
    {
        if (targetImage == null) yield break;

        if (string.IsNullOrEmpty(url))
        {
            targetImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
            yield break;
        }

        Texture2D texture = null;
        if (userId > 0)
        {
            yield return UnifiedImageCache.DownloadAvatarCoroutine(userId, avatarVersion, url, t => texture = t);
        }
        else
        {
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", t => texture = t);
        }

        if (texture != null)
        {
            targetImage.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
        else
        {
            targetImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
        }
    }
}
