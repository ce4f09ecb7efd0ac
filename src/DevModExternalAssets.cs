/*
 * Loads optional user-supplied files from a DevMod folder under the app's persistent data path.
 * PNGs become textures or sprites, and a fixed list of file names is searched for a menu
 * background video. Each loader signals absence by returning false, so callers keep their built-in
 * assets when the folder is empty.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Опциональные файлы из папки persistentDataPath/Resources/DevMod.
/// Папка пуста — игра не меняется.
/// </summary>
public static class DevModExternalAssets
{
    /// <summary>Папка с пользовательскими ассетами: persistentDataPath/Resources/DevMod.</summary>
    public static string DevModFolderPath =>
        Path.Combine(Application.persistentDataPath, "Resources", "DevMod");

    /// <summary>
    /// Uses forward slashes only, for display. The real path from DevModFolderPath may use
    /// backslashes.
    /// </summary>
    public static string GetFolderHint() => DevModFolderPath.Replace('\\', '/');

    public static void EnsureFolderExists()
    {
        // Any failure to create the folder is swallowed, and later existence checks then simply
        // find nothing.
        try { Directory.CreateDirectory(DevModFolderPath); } catch { }
    }

    /// <summary>UnityWebRequest: правильный абсолютный путь → file:///C:/...</summary>
    public static string ToFileUrl(string absolutePath)
    {
        if (string.IsNullOrEmpty(absolutePath)) return string.Empty;
        return "file:///" + absolutePath.Replace('\\', '/');
    }

    public static bool TryLoadPngSprite(string baseName, out Sprite sprite)
    {
        sprite = null;
        if (!TryLoadPngTexture(baseName, out Texture2D tex) || tex == null) return false;
        // The sprite covers the whole texture, pivots at its center and uses 100 pixels per unit.
        sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        return true;
    }

    public static bool TryLoadPngTexture(string baseName, out Texture2D texture)
    {
        texture = null;
        if (string.IsNullOrWhiteSpace(baseName)) return false;
        string folder = DevModFolderPath;
        // Names are tried in order: lowercase .png, uppercase .PNG, then the name exactly as
        // given, so a caller may also pass a full file name.
        string[] names = { baseName.Trim() + ".png", baseName.Trim() + ".PNG", baseName.Trim() };
        for (int i = 0; i < names.Length; i++)
        {
            string full = Path.Combine(folder, names[i]);
            if (!File.Exists(full)) continue;
            try
            {
                byte[] data = File.ReadAllBytes(full);
                // The 2x2 size is a placeholder that LoadImage replaces with the decoded image
                // size. No mipmaps are created.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(data))
                {
                    // A file that doesn't decode is destroyed and the next candidate name is
                    // tried. Read errors are skipped the same way.
                    UnityEngine.Object.Destroy(tex);
                    continue;
                }
                tex.filterMode = FilterMode.Bilinear;
                texture = tex;
                return true;
            }
            catch { continue; }
        }
        return false;
    }

    /// <summary>Первый найденный mp4/webm в папке DevMod (порядок: фон меню).</summary>
    public static bool TryResolveMenuBackgroundVideoPath(out string fullPath)
    {
        fullPath = null;
        // Creating the folder first means it exists after the first lookup, even when no video is
        // found.
        EnsureFolderExists();
        string folder = DevModFolderPath;
        // The order decides which file wins when several exist: both mp4 names come before the
        // webm names.
        string[] tries = {
            "modmenu_bg.mp4", "modmenu_bg.MP4",
            "devmod_menu_bg.mp4", "devmod_menu_bg.MP4",
            "modmenu_bg.webm", "modmenu_bg.WEBM"
        };
        for (int i = 0; i < tries.Length; i++)
        {
            string p = Path.Combine(folder, tries[i]);
            if (File.Exists(p))
            {
                fullPath = p;
                return true;
            }
        }
        return false;
    }
}
