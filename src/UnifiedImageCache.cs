/*
 * Keeps decoded images in two static in-memory dictionaries and mirrors each one as a file in a
 * cache folder, so a lookup tries memory, then disk, then a web download. Keys are either a prefix
 * plus a URL hash, or a user id, an avatar version and an optional URL hash. Every public method
 * funnels into TryGetByKey, TryGetSpriteByKey, Store or Download. Download marks its key in a
 * shared set while the request is in flight, so another coroutine asking for the same key waits
 * and then reads the stored result. Sprites are built lazily from cached textures and are dropped
 * whenever Store writes a new texture under their key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// One image cache for the whole game, in memory and on disk (persistentDataPath/ImageCache):
/// avatars keyed by user id, avatar version and URL, and plain URL images keyed by URL under a
/// prefix ("avatar_", "clan_avatar_", "mini_profile_bg_", "profile_bg_", "icon_").
/// </summary>
public static class UnifiedImageCache
{
    /// <summary>
    /// Decoded textures by cache key. Store, LoadFromDisk and CacheToMemory fill it, and only
    /// PurgeAvatarVersionsExcept removes entries.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Sprites under the same keys as the textures. Store removes a key's sprite so that a new
    /// texture never leaves an old sprite behind.
    /// </summary>
    private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
    /// <summary>
    /// Keys with a web request in flight. Download adds a key before sending the request and
    /// removes it in its finally block.
    /// </summary>
    private static readonly HashSet<string> downloading = new HashSet<string>();
    private static Texture2D defaultAvatarTexture;
    private static Sprite defaultAvatarSprite;

    private static string CacheFolder => Path.Combine(Application.persistentDataPath, "ImageCache");

    /// <summary>
    /// A null prefix counts as no prefix. For example, prefix "icon_" gives "icon_" followed by 16
    /// hex digits.
    /// </summary>
    private static string UrlKey(string url, string prefix) => (prefix ?? "") + Hash(url);

    private static string Hash(string text)
    {
        using (SHA1 sha = SHA1.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
            // Keeps only the first 8 of the 20 SHA-1 bytes. BitConverter writes them as
            // dash-separated pairs, so removing the dashes leaves 16 lowercase hex digits.
            return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Every entry is saved as ".img" whatever its format, and LoadImage reads the format from the
    /// bytes.
    /// </summary>
    private static string DiskPath(string key) => Path.Combine(CacheFolder, key + ".img");

    /// <summary>Key of a user's avatar: a new avatar version (or URL) gets a new key.</summary>
    public static string GetAvatarCacheKey(int userId, int avatarVersion, string url)
    {
        string key = "avatar_u" + userId + "_v" + avatarVersion;
        // For example, user 42 at version 3 gives "avatar_u42_v3" with no URL, or "avatar_u42_v3_"
        // plus the URL hash with one. PurgeAvatarVersionsExcept relies on this shape.
        return string.IsNullOrEmpty(url) ? key : key + "_" + Hash(url);
    }

    /// <summary>Adds v=version to the URL's query, so a new version is a new URL.</summary>
    public static string AddVersionToUrl(string url, int version)
    {
        if (string.IsNullOrEmpty(url) || version <= 0)
            return url;
        // For example, "a.png" at version 2 becomes "a.png?v=2", and "a.png?s=1" becomes
        // "a.png?s=1&v=2".
        return url + (url.Contains("?") ? "&" : "?") + "v=" + version;
    }

    public static bool TryGetTexture(string url, out Texture2D texture, string prefix)
    {
        texture = null;
        // A memory miss falls through to disk, so a true result may have just read and decoded a
        // file.
        return !string.IsNullOrEmpty(url) && TryGetByKey(UrlKey(url, prefix), out texture);
    }

    public static bool TryGetSprite(string url, out Sprite sprite, string prefix)
    {
        sprite = null;
        return !string.IsNullOrEmpty(url) && TryGetSpriteByKey(UrlKey(url, prefix), out sprite);
    }

    public static bool TryGetAvatar(int userId, int avatarVersion, string url, out Texture2D texture)
    {
        return TryGetByKey(GetAvatarCacheKey(userId, avatarVersion, url), out texture);
    }

    public static bool TryGetAvatarSprite(int userId, int avatarVersion, string url, out Sprite sprite)
    {
        return TryGetSpriteByKey(GetAvatarCacheKey(userId, avatarVersion, url), out sprite);
    }

    public static bool TryLoadTextureFromDisk(string url, out Texture2D texture, string prefix)
    {
        texture = null;
        return !string.IsNullOrEmpty(url) && LoadFromDisk(UrlKey(url, prefix), out texture);
    }

    public static bool ExistsOnDisk(string url, string prefix)
    {
        // Checks only that the file exists, not that it decodes.
        return !string.IsNullOrEmpty(url) && File.Exists(DiskPath(UrlKey(url, prefix)));
    }

    public static bool ExistsAvatarOnDisk(int userId, int avatarVersion, string url)
    {
        return File.Exists(DiskPath(GetAvatarCacheKey(userId, avatarVersion, url)));
    }

    public static void CacheTexture(string url, Texture2D texture, string prefix)
    {
        if (!string.IsNullOrEmpty(url))
            Store(UrlKey(url, prefix), texture, null);
    }

    public static void CacheAvatar(int userId, int avatarVersion, string url, Texture2D texture)
    {
        Store(GetAvatarCacheKey(userId, avatarVersion, url), texture, null);
    }

    /// <summary>Keeps a ready avatar sprite in memory only (under the "avatar_" URL key).</summary>
    public static void CacheToMemory(string url, Sprite sprite)
    {
        if (string.IsNullOrEmpty(url) || sprite == null)
            return;
        // This is the same URL-keyed entry that DownloadAvatarCoroutine reads for user ids of 0 or
        // less. Nothing is written to disk.
        string key = UrlKey(url, "avatar_");
        sprites[key] = sprite;
        if (sprite.texture != null)
            textures[key] = sprite.texture;
    }

    /// <summary>Drops every cached avatar of the user (memory and disk) except keepVersion.</summary>
    public static void PurgeAvatarVersionsExcept(int userId, int keepVersion)
    {
        // The trailing "_v" keeps user 4 from matching the keys of user 42.
        string userPrefix = "avatar_u" + userId + "_v";
        string keep = userPrefix + keepVersion;
        // With keep version 3, "avatar_u42_v3" and "avatar_u42_v3_<hash>" stay, while
        // "avatar_u42_v31" and "avatar_u42_v2" are stale.
        Func<string, bool> stale = key => key.StartsWith(userPrefix, StringComparison.Ordinal)
            && key != keep && !key.StartsWith(keep + "_", StringComparison.Ordinal);
        // The keys are copied first because a dictionary cannot be changed while it is being
        // enumerated.
        foreach (string key in textures.Keys.Where(stale).ToList())
            textures.Remove(key);
        foreach (string key in sprites.Keys.Where(stale).ToList())
            sprites.Remove(key);
        if (!Directory.Exists(CacheFolder))
            return;
        // The file pattern matches all of the user's versions, so stale still has to pick out the
        // kept one.
        foreach (string file in Directory.GetFiles(CacheFolder, userPrefix + "*.img"))
        {
            if (stale(Path.GetFileNameWithoutExtension(file)))
                TryDelete(file);
        }
    }

    public static Texture2D GetDefaultAvatarTexture()
    {
        if (defaultAvatarTexture == null)
        {
            // Falls back from a texture resource to a sprite resource's texture, then to a
            // generated grey texture.
            defaultAvatarTexture = Resources.Load<Texture2D>("DefaultAvatar");
            if (defaultAvatarTexture == null)
            {
                Sprite sprite = Resources.Load<Sprite>("DefaultAvatar");
                defaultAvatarTexture = sprite != null ? sprite.texture : null;
            }
            if (defaultAvatarTexture == null)
            {
                // Grey placeholder when the project has no DefaultAvatar resource.
                defaultAvatarTexture = new Texture2D(64, 64) { name = "DefaultAvatar" };
                Color grey = new Color(0.5f, 0.5f, 0.5f, 1f);
                // SetPixels needs one colour per pixel (4096 here), and Apply pushes them to the
                // GPU.
                defaultAvatarTexture.SetPixels(Enumerable.Repeat(grey, 64 * 64).ToArray());
                defaultAvatarTexture.Apply();
            }
        }
        return defaultAvatarTexture;
    }

    /// <summary>The same sprite object on every call, so callers can compare against it.</summary>
    public static Sprite GetDefaultAvatarSprite()
    {
        if (defaultAvatarSprite == null)
        {
            defaultAvatarSprite = Resources.Load<Sprite>("DefaultAvatar");
            if (defaultAvatarSprite == null)
                defaultAvatarSprite = CreateSprite(GetDefaultAvatarTexture());
        }
        return defaultAvatarSprite;
    }

    /// <summary>Memory, then disk, then download. onDone gets null on failure.</summary>
    public static IEnumerator DownloadUrlCoroutine(string url, string prefix, Action<Texture2D> onDone)
    {
        if (string.IsNullOrEmpty(url))
        {
            onDone?.Invoke(null);
            yield break;
        }
        yield return Download(UrlKey(url, prefix), url, onDone);
    }

    public static IEnumerator DownloadUrlSpriteCoroutine(string url, string prefix, Action<Sprite> onDone)
    {
        Texture2D texture = null;
        yield return DownloadUrlCoroutine(url, prefix, t => texture = t);
        Sprite sprite = null;
        // TryGetSprite normally finds the texture Download just stored and caches a sprite for it.
        // The direct CreateSprite is only the fallback, and its sprite is not cached.
        if (texture != null && !TryGetSprite(url, out sprite, prefix))
            sprite = CreateSprite(texture);
        onDone?.Invoke(sprite);
    }

    /// <summary>Avatar of a user (by id and version); ids of 0 or less use the "avatar_" URL cache.</summary>
    public static IEnumerator DownloadAvatarCoroutine(int userId, int avatarVersion, string url, Action<Texture2D> onDone)
    {
        // A per-user key needs a positive id, so other ids share the URL-keyed "avatar_" entries.
        if (userId <= 0)
        {
            yield return DownloadUrlCoroutine(url, "avatar_", onDone);
            yield break;
        }
        string key = GetAvatarCacheKey(userId, avatarVersion, url);
        // With no URL there is nothing to download, so only memory and disk are checked under the
        // version key.
        if (string.IsNullOrEmpty(url))
        {
            onDone?.Invoke(TryGetByKey(key, out Texture2D cached) ? cached : null);
            yield break;
        }
        yield return Download(key, url, onDone);
    }

    private static IEnumerator Download(string key, string url, Action<Texture2D> onDone)
    {
        // Another download of the same key is awaited instead of started twice.
        while (downloading.Contains(key))
            yield return null;
        // After a wait, this usually returns the texture the other download stored. Without a
        // wait, it serves plain cache hits.
        if (TryGetByKey(key, out Texture2D cached))
        {
            onDone?.Invoke(cached);
            yield break;
        }

        Texture2D texture = null;
        downloading.Add(key);
        // The finally block clears the key even when an exception is thrown during the request.
        try
        {
            using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    texture = DownloadHandlerTexture.GetContent(www);
                    if (texture != null)
                        Store(key, texture, www.downloadHandler.data);
                }
                else
                {
                    Debug.LogWarning($"[UnifiedImageCache] {url}: {www.error}");
                }
            }
        }
        finally
        {
            downloading.Remove(key);
        }
        // Gets null when the request fails or the content cannot be decoded.
        onDone?.Invoke(texture);
    }

    private static bool TryGetByKey(string key, out Texture2D texture)
    {
        // A destroyed Unity texture compares equal to null, so such an entry falls through to
        // disk.
        if (textures.TryGetValue(key, out texture) && texture != null)
            return true;
        return LoadFromDisk(key, out texture);
    }

    private static bool TryGetSpriteByKey(string key, out Sprite sprite)
    {
        if (sprites.TryGetValue(key, out sprite) && sprite != null)
            return true;
        // TryGetValue may have returned a destroyed sprite, so the out value is reset.
        sprite = null;
        if (!TryGetByKey(key, out Texture2D texture))
            return false;
        sprite = CreateSprite(texture);
        sprites[key] = sprite;
        return true;
    }

    private static bool LoadFromDisk(string key, out Texture2D texture)
    {
        texture = null;
        string path = DiskPath(key);
        if (!File.Exists(path))
            return false;
        try
        {
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the image.
            Texture2D loaded = new Texture2D(2, 2);
            if (!loaded.LoadImage(File.ReadAllBytes(path)))
            {
                // An undecodable file is deleted so later lookups stop failing on it and a
                // download can replace it.
                TryDelete(path);
                return false;
            }
            textures[key] = loaded;
            texture = loaded;
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[UnifiedImageCache] read {path}: {e.Message}");
            return false;
        }
    }

    /// <summary>Memory and disk; bytes are the downloaded file, else the texture is encoded.</summary>
    private static void Store(string key, Texture2D texture, byte[] bytes)
    {
        if (texture == null)
            return;
        textures[key] = texture;
        // The old sprite would still point at the previous texture.
        sprites.Remove(key);
        try
        {
            if (bytes == null || bytes.Length == 0)
                bytes = texture.EncodeToJPG(90);
            Directory.CreateDirectory(CacheFolder);
            File.WriteAllBytes(DiskPath(key), bytes);
        }
        catch (Exception e)
        {
            // A texture that is not readable stays in memory only.
            Debug.LogWarning($"[UnifiedImageCache] write {key}: {e.Message}");
        }
    }

    private static Sprite CreateSprite(Texture2D texture)
    {
        // Covers the whole texture with the pivot at its centre.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Only IOException is caught, so other exceptions reach the caller.
            File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
