/*
 * Fetches a texture by URL, with a cache checked first: the avatar cache, keyed by user id,
 * version and URL, when userId is positive, then a URL cache under a prefix that defaults to
 * avatar_. On a miss it downloads the texture, polling about every 33 ms until the request
 * finishes, and stores the result in the avatar cache for positive user ids or the URL cache
 * otherwise. The second overload wraps the first and turns a null result or an exception into an
 * error callback.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.Networking;

namespace TallaFen.TS.Services
{
    public class ServerFunc : MonoBehaviour
    {
        public static async Task<Texture2D> GetRemoteTexture(string url, Action<string> errorCallback, string prefix = null, int userId = 0, int avatarVersion = 0)
        {
            if (string.IsNullOrEmpty(url))
            {
                errorCallback?.Invoke("empty url");
                return null;
            }

            if (prefix == null)
            {
                prefix = "avatar_";
            }

            // Проверяем аватары через кэш по user_id + avatar_version
            if (userId > 0)
            {
                // On an avatar-cache miss, control falls through to the URL cache below, but a
                // fresh download for a positive userId is stored only in the avatar cache.
                if (UnifiedImageCache.TryGetAvatar(userId, avatarVersion, url, out Texture2D avatarTexture))
                {
                    return avatarTexture;
                }
            }

            if (UnifiedImageCache.TryGetTexture(url, out Texture2D texture, prefix))
            {
                return texture;
            }

            using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url))
            {
                var asyncOp = www.SendWebRequest();
                while (!asyncOp.isDone)
                {
                    // Each wait yields for about 33 ms, roughly one 30 fps frame, instead of
                    // blocking while the request runs.
                    await Task.Delay(33);
                }

                if (www.result != UnityWebRequest.Result.Success)
                {
                    errorCallback?.Invoke(www.error);
                    return null;
                }
                else
                {
                    Texture2D downloadedTexture = DownloadHandlerTexture.GetContent(www);
                    // A null result returns without an error message from this method; the wrapper
                    // then reports "texture is null".
                    if (downloadedTexture == null)
                    {
                        return null;
                    }

                    // Сохраняем в кэш
                    if (userId > 0)
                    {
                        UnifiedImageCache.CacheAvatar(userId, avatarVersion, url, downloadedTexture);
                    }
                    else
                    {
                        UnifiedImageCache.CacheTexture(url, downloadedTexture, prefix);
                    }

                    return downloadedTexture;
                }
            }
        }


        public static async Task GetRemoteTexture(string url, Action<Texture2D> successCallback, Action<string> errorCallback, string prefix = null, int userId = 0, int avatarVersion = 0)
        {
            try
            {
                Texture2D texture = await GetRemoteTexture(url, errorCallback, prefix, userId, avatarVersion);
                if (texture != null)
                {
                    successCallback?.Invoke(texture);
                }
                else
                {
                    // A failed download reaches this branch after the inner method has already
                    // reported the web error, so errorCallback runs twice for that request.
                    errorCallback?.Invoke("texture is null");
                }
            }
            catch (Exception exc)
            {
                errorCallback?.Invoke(exc.Message);
            }
        }
    }
}
