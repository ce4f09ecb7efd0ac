/*
 * Fills a profile card for one user. It posts the user id as a form field to profileUrl and reads
 * id, nickname and profile_image from the JSON reply. It shows the text, then loads the avatar
 * through UnifiedImageCache into a sprite.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.Networking;
using Newtonsoft.Json;

using System;

public class MiniProfileDisplay : MonoBehaviour
{
    public Image avatarImage;
    public Text nicknameText;
    public Text idText;
    public string profileUrl;

    public void LoadProfile(int userId)
    {
        StartCoroutine(LoadProfileCoroutine(userId));
    }

    private IEnumerator LoadProfileCoroutine(int userId)
    {
        WWWForm form = new WWWForm();
        form.AddField("userId", userId);

        using (UnityWebRequest www = UnityWebRequest.Post(profileUrl, form))
        {
            yield return www.SendWebRequest();

            // On a failed request nothing on screen changes and no error is reported.
            if (www.result == UnityWebRequest.Result.Success)
            {
                // Используем JsonUtility для простых объектов
                UserProfile profile = JsonUtility.FromJson<UserProfile>(www.downloadHandler.text);
                
                // Отображаем никнейм
                nicknameText.text = profile.nickname;
                // Отображаем ID
                idText.text = "ID: " + profile.id;
                
                // Загружаем аватарку (UnifiedImageCache, URL из сети)
                int userIdForAvatar = userId;
                // The passed userId keys the avatar cache. Only when it is not positive is the id
                // from the reply parsed, and if that fails too, the image is cached by URL
                // instead.
                if (userIdForAvatar <= 0)
                    int.TryParse(profile.id, out userIdForAvatar);
                StartCoroutine(LoadAvatarImage(
                    userIdForAvatar,
                    profile.profile_image
                ));
            }
        }
    }

    // Класс для JSON сериализации
    [Serializable]
    public class UserProfile
    {
        public string id;
        public string nickname;
        public string profile_image;
    }
    
    /// <summary>
    /// The avatar version passed here is 0, unlike the death card, which forwards its own version.
    /// </summary>
    private IEnumerator LoadAvatarImage(int userId, string imageUrl)
    {
        if (avatarImage == null || string.IsNullOrEmpty(imageUrl))
            yield break;

        Texture2D texture = null;
        if (userId > 0)
        {
            yield return UnifiedImageCache.DownloadAvatarCoroutine(
                userId, 0, imageUrl, (t) => texture = t);
        }
        else
        {
            yield return UnifiedImageCache.DownloadUrlCoroutine(
                imageUrl, "avatar_", (t) => texture = t);
        }

        if (texture != null)
        {
            avatarImage.sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f)
            );
        }
    }
}
