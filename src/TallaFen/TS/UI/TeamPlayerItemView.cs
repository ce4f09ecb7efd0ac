/*
 * Shows one player entry in a list: id, nickname, avatar, a media checkmark, and speaking and
 * muted indicators. Bind fills the entry at once from the player's custom properties and any
 * cached avatar. It then starts one coroutine that fetches the user's profile and mini background
 * from the game server and overwrites the nickname, checkmark, avatar and background as results
 * arrive. Each wait is followed by a check that the entry still shows the same user id, so results
 * for a row that was rebound or cleared mid-download are dropped. Clear resets the bound state,
 * stops the fetch and shows the default avatar.
 */
using System;
using System.Collections;
using System.IO;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Item inside the pause menu "Current players" list.
    /// </summary>
    public sealed class TeamPlayerItemView : MonoBehaviour
    {
        /// <summary>
        /// Base address shared by the profile and mini-background endpoints.
        /// </summary>
        private const string ServerBaseUrl = "https://vps.game-host.example:8888";

        [SerializeField] private Text idText;
        [SerializeField] private Text nicknameText;
        [SerializeField] private RawImage avatarImage;
        [SerializeField] private Image backgroundImage;
        [SerializeField] private Image mediaCheckmarkImage;
        [SerializeField] private GameObject speakingState;
        [SerializeField] private GameObject mutedState;

        /// <summary>
        /// Identity of the player currently shown. Coroutines compare it with the id they captured
        /// to detect a rebind.
        /// </summary>
        private int boundUserId;
        private int boundAvatarVersion;
        private string boundAvatarUrl;
        private Coroutine profileLoadCoroutine;
        /// <summary>
        /// User id whose profile fetch was last started, and its parsed result; loadedProfile stays
        /// null until that fetch succeeds.
        /// </summary>
        private int loadedProfileUserId;
        private TeamPlayerProfile loadedProfile;

        /// <summary>
        /// Field names match the JSON keys read by JsonUtility. Keys absent from the reply keep
        /// their default values, so a missing is_media counts as not media.
        /// </summary>
        [Serializable]
        private sealed class TeamPlayerProfile
        {
            public string nickname;
            public string profile_image;
            public int is_media;
        }

        /// <summary>
        /// fonMINIOn must equal the string "1" for the fonMINI_url image to be shown.
        /// </summary>
        [Serializable]
        private sealed class TeamPlayerBackground
        {
            public string fonMINIOn;
            public string fonMINI_url;
        }

        public int UserId => boundUserId;

        /// <summary>
        /// A null player clears the entry. Otherwise the view is filled from custom properties
        /// first, so it is usable before any request returns.
        /// </summary>
        public void Bind(MultiplayerPlayer player)
        {
            if (player == null)
            {
                Clear();
                return;
            }

            boundUserId = InGameUI.GetUserIdFromPhotonPlayer(player);
            boundAvatarVersion = InGameUI.GetAvatarVersionFromPhotonPlayer(player);
            boundAvatarUrl = InGameUI.GetAvatarUrlFromPhotonPlayer(player);

            if (nicknameText != null)
                nicknameText.text = player.NickName ?? string.Empty;

            // Ids of 0 or below show just "ID:"; id 42 shows "ID: 42".
            if (idText != null)
                idText.text = boundUserId > 0 ? $"ID: {boundUserId}" : "ID:";

            if (mediaCheckmarkImage != null)
                mediaCheckmarkImage.gameObject.SetActive(IsMediaPlayer(player));

            if (speakingState != null)
                speakingState.SetActive(false);

            if (mutedState != null)
                mutedState.SetActive(false);

            ApplyAvatarFallback();

            // Avoid refetching the same profile over and over.
            if (loadedProfileUserId == boundUserId && boundUserId > 0)
            {
                // Rebinding the user already fetched, or being fetched, starts no request. A
                // finished profile is reapplied over the property values, and while the fetch is
                // still running, the live coroutine fills the row in when it completes.
                if (loadedProfile != null)
                {
                    if (nicknameText != null && !string.IsNullOrEmpty(loadedProfile.nickname))
                        nicknameText.text = loadedProfile.nickname;

                    if (mediaCheckmarkImage != null)
                        mediaCheckmarkImage.gameObject.SetActive(loadedProfile.is_media == 1);
                }
                return;
            }

            // Only one fetch runs per entry; the previous one is stopped before a different user's
            // load starts.
            if (profileLoadCoroutine != null)
                StopCoroutine(profileLoadCoroutine);

            // Recorded before the request is sent, which lets a repeat Bind for this user skip
            // refetching.
            loadedProfileUserId = boundUserId;
            loadedProfile = null;
            profileLoadCoroutine = StartCoroutine(LoadProfileAssetsCoroutine());
        }

        /// <summary>
        /// Resetting loadedProfileUserId to 0 makes the next Bind for any user fetch again.
        /// </summary>
        public void Clear()
        {
            boundUserId = 0;
            boundAvatarVersion = 0;
            boundAvatarUrl = string.Empty;
            loadedProfileUserId = 0;
            loadedProfile = null;

            if (nicknameText != null)
                nicknameText.text = string.Empty;

            if (idText != null)
                idText.text = "ID:";

            if (avatarImage != null)
            {
                avatarImage.texture = UnifiedImageCache.GetDefaultAvatarTexture();
            }

            if (mediaCheckmarkImage != null)
                mediaCheckmarkImage.gameObject.SetActive(false);

            if (speakingState != null)
                speakingState.SetActive(false);

            if (mutedState != null)
                mutedState.SetActive(false);

            if (profileLoadCoroutine != null)
            {
                StopCoroutine(profileLoadCoroutine);
                profileLoadCoroutine = null;
            }
        }

        /// <summary>
        /// Reads caches only and never downloads: first the versioned per-user avatar, then the
        /// texture cached for the URL, otherwise the default avatar. A new binding therefore never
        /// keeps the previous player's picture.
        /// </summary>
        private void ApplyAvatarFallback()
        {
            if (avatarImage == null)
                return;

            Texture2D avatarTexture;
            if (boundUserId > 0 && UnifiedImageCache.TryGetAvatar(boundUserId, boundAvatarVersion, boundAvatarUrl, out avatarTexture))
            {
                avatarImage.texture = avatarTexture;
                avatarImage.color = Color.white;
                return;
            }

            // If we already know the URL and it is cached, get it from the unified image cache.
            Texture2D textureFromUrl;
            if (!string.IsNullOrEmpty(boundAvatarUrl) && UnifiedImageCache.TryGetTexture(boundAvatarUrl, out textureFromUrl, "avatar_"))
            {
                avatarImage.texture = textureFromUrl;
                avatarImage.color = Color.white;
                return;
            }

            avatarImage.texture = UnifiedImageCache.GetDefaultAvatarTexture();
            avatarImage.color = Color.white;
        }

        /// <summary>
        /// Runs the profile request, the avatar load it may trigger, and the background request one
        /// after another. The background is requested even when the profile request fails.
        /// </summary>
        private IEnumerator LoadProfileAssetsCoroutine()
        {
            // Ids of 0 or below make no requests.
            if (boundUserId <= 0)
            {
                profileLoadCoroutine = null;
                yield break;
            }

            // Captured so each resumption after a yield can tell whether Bind or Clear has moved
            // the entry to another user.
            int expectedUserId = boundUserId;
            string profileUrl = $"{ServerBaseUrl}/api/users/{expectedUserId}/profile";

            using (UnityWebRequest profileRequest = UnityWebRequest.Get(profileUrl))
            {
                yield return profileRequest.SendWebRequest();

                if (boundUserId != expectedUserId)
                    yield break;

                if (profileRequest.result == UnityWebRequest.Result.Success)
                {
                    TeamPlayerProfile profile = null;
                    try
                    {
                        // Parse errors are logged and leave profile null, which skips the
                        // overrides below.
                        profile = JsonUtility.FromJson<TeamPlayerProfile>(profileRequest.downloadHandler.text);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[PauseTeamPlayer] Profile parse failed for {expectedUserId}: {e.Message}");
                    }

                    if (profile != null)
                    {
                        loadedProfile = profile;

                        if (nicknameText != null && !string.IsNullOrEmpty(profile.nickname))
                            nicknameText.text = profile.nickname;

                        // The profile's is_media replaces the property-based checkmark, so a value
                        // of 0 or a missing field hides it.
                        if (mediaCheckmarkImage != null)
                            mediaCheckmarkImage.gameObject.SetActive(profile.is_media == 1);

                        if (!string.IsNullOrEmpty(profile.profile_image))
                        {
                            // The profile image address replaces the one from custom properties,
                            // and the avatar load is awaited before the background request starts.
                            boundAvatarUrl = profile.profile_image;
                            yield return LoadAvatarCoroutine(profile.profile_image);
                        }
                    }
                }
            }

            string backgroundUrl = $"{ServerBaseUrl}/api/profile-background/mini?userId={expectedUserId}";

            using (UnityWebRequest backgroundRequest = UnityWebRequest.Get(backgroundUrl))
            {
                yield return backgroundRequest.SendWebRequest();

                if (boundUserId != expectedUserId)
                    yield break;

                if (backgroundRequest.result == UnityWebRequest.Result.Success)
                {
                    TeamPlayerBackground background = null;
                    try
                    {
                        background = JsonUtility.FromJson<TeamPlayerBackground>(backgroundRequest.downloadHandler.text);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[PauseTeamPlayer] Background parse failed for {expectedUserId}: {e.Message}");
                    }

                    // Needs a parsed reply with fonMINIOn exactly "1" and a non-empty address;
                    // otherwise the background is left as it was.
                    if (background != null && background.fonMINIOn == "1" && !string.IsNullOrEmpty(background.fonMINI_url))
                    {
                        yield return LoadBackgroundCoroutine(background.fonMINI_url);
                    }
                }
            }

            profileLoadCoroutine = null;
        }

        /// <summary>
        /// Tries the versioned per-user cache, then the plain URL cache under the avatar_ prefix,
        /// and downloads only when both miss. A failed download leaves the fallback avatar in
        /// place.
        /// </summary>
        private IEnumerator LoadAvatarCoroutine(string url)
        {
            if (avatarImage == null || string.IsNullOrEmpty(url))
                yield break;

            int expectedUserId = boundUserId;
            Texture2D cachedAvatar;

            if (UnifiedImageCache.TryGetAvatar(boundUserId, boundAvatarVersion, url, out cachedAvatar) ||
                UnifiedImageCache.TryGetTexture(url, out cachedAvatar, "avatar_"))
            {
                if (boundUserId != expectedUserId)
                    yield break;

                avatarImage.texture = cachedAvatar;
                avatarImage.color = Color.white;
                yield break;
            }

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadAvatarCoroutine(boundUserId, boundAvatarVersion, url, loaded => texture = loaded);

            if (boundUserId != expectedUserId)
                yield break;

            if (texture == null)
                yield break;

            avatarImage.texture = texture;
            avatarImage.color = Color.white;
        }

        /// <summary>
        /// Uses the mini_profile_bg_ cache prefix and downloads on a miss, then builds a sprite
        /// over the whole texture with a centred pivot. Success also activates the background
        /// object.
        /// </summary>
        private IEnumerator LoadBackgroundCoroutine(string url)
        {
            if (backgroundImage == null || string.IsNullOrEmpty(url))
                yield break;

            int expectedUserId = boundUserId;
            Sprite cachedSprite;
            if (UnifiedImageCache.TryGetSprite(url, out cachedSprite, "mini_profile_bg_"))
            {
                if (boundUserId != expectedUserId)
                    yield break;

                backgroundImage.sprite = cachedSprite;
                backgroundImage.gameObject.SetActive(true);
                backgroundImage.color = Color.white;
                yield break;
            }

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "mini_profile_bg_", loaded => texture = loaded);

            if (boundUserId != expectedUserId)
                yield break;

            if (texture == null)
                yield break;

            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f));

            backgroundImage.sprite = sprite;
            backgroundImage.gameObject.SetActive(true);
            backgroundImage.color = Color.white;
        }

        /// <summary>
        /// is_media is checked before isMedia. A bool is used as is; any other value counts when
        /// its text is "1" or "true" in any case, so an int 1 or the string "TRUE" is media and 0
        /// is not.
        /// </summary>
        private static bool IsMediaPlayer(MultiplayerPlayer player)
        {
            if (player?.CustomProperties == null)
                return false;

            object rawValue = null;

            if (player.CustomProperties.ContainsKey("is_media"))
                rawValue = player.CustomProperties["is_media"];
            else if (player.CustomProperties.ContainsKey("isMedia"))
                rawValue = player.CustomProperties["isMedia"];

            if (rawValue is bool boolValue)
                return boolValue;

            return rawValue != null && (rawValue.ToString() == "1" || rawValue.ToString().Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }
}
