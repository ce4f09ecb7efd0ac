/*
 * Loads an image or audio file from a folder under Application.dataPath when the component starts,
 * and applies it to a component on targetObject. ApplyFile builds the path, checks that the file
 * exists, and picks a handler by fileType. Image sets the sprite of a UI Image, Asset sets the
 * sprite of a SpriteRenderer, and Audio starts a coroutine that loads the clip and then plays it.
 * Each handler logs an error instead when the target lacks the matching component.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;

public class ApplyFiles : MonoBehaviour
{
    public string contentFolder = "content"; // Папка рядом с игрой

    [SerializeField] private FileType fileType;
    [SerializeField] private string filePath;
    [SerializeField] private GameObject targetObject;

    void Start()
    {
        ApplyFile();
    }

    public void ApplyFile()
    {
        // Joins the three parts. For example, contentFolder "content" and filePath "bg.png" give
        // dataPath/content/bg.png.
        string fullPath = Path.Combine(Application.dataPath, contentFolder, filePath); // Полный путь к файлу

        Debug.Log("Full path to file: " + fullPath);

        // Проверяем, существует ли файл
        if (File.Exists(fullPath))
        {
            switch (fileType)
            {
                case FileType.Image:
                    ApplyTextureToImage(targetObject.GetComponent<Image>(), fullPath);
                    break;
                case FileType.Asset:
                    ApplyTextureToSpriteRenderer(targetObject.GetComponent<SpriteRenderer>(), fullPath);
                    break;
                case FileType.Audio:
                    ApplyAudioToSource(targetObject.GetComponent<AudioSource>(), fullPath);
                    break;
                default:
                    Debug.LogError("" + fullPath);
                    break;
            }
        }
        else
        {
            Debug.LogError("" + fullPath);
        }
    }

    private void ApplyTextureToImage(Image image, string fullPath)
    {
        if (image != null)
        {
            byte[] imageData = File.ReadAllBytes(fullPath);
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // decoded image.
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(imageData);
            // The rect covers the whole texture, and the (0.5, 0.5) pivot centres the sprite.
            Sprite newSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            image.sprite = newSprite;
            Debug.Log("" + fullPath);
        }
        else
        {
            Debug.LogError("");
        }
    }

    private void ApplyTextureToSpriteRenderer(SpriteRenderer spriteRenderer, string fullPath)
    {
        if (spriteRenderer != null)
        {
            byte[] imageData = File.ReadAllBytes(fullPath);
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(imageData);
            Debug.Log("" + texture.width.ToString() + "x" + texture.height.ToString());
            // A sprite is applied only when both sides are larger than 2 pixels, so a texture
            // still at the 2x2 placeholder size is rejected.
            if (texture.width > 2 && texture.height > 2)
            {
                Sprite newSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                spriteRenderer.sprite = newSprite;
                Debug.Log("" + fullPath);
            }
            else
            {
                Debug.LogError("");
            }
          
          
        }
        else
        {
            Debug.LogError("");
        }
    }

    private void ApplyAudioToSource(AudioSource audioSource, string fullPath)
    {
        if (audioSource != null)
        {
            // The clip loads over several frames on this MonoBehaviour, so this component must
            // stay active until loading finishes.
            StartCoroutine(LoadAudioClip(fullPath, audioSource));
        }
        else
        {
            Debug.LogError("");
        }
    }

    private System.Collections.IEnumerator LoadAudioClip(string fullPath, AudioSource audioSource)
    {
        string audioUrl = "file://" + fullPath;
        Debug.Log("" + audioUrl);

        using (WWW www = new WWW(audioUrl))
        {
            // Suspends the coroutine until WWW has finished reading the file.
            yield return www;

            // An empty error string means the load succeeded.
            if (string.IsNullOrEmpty(www.error))
            {
                audioSource.clip = www.GetAudioClip();
                Debug.Log("" + fullPath);

                // Unmutes and sets full volume so the new clip is heard even if the source was
                // silenced earlier.
                audioSource.mute = false;
                audioSource.volume = 1.0f;
                audioSource.Play();
            }
            else
            {
                Debug.LogError("" + www.error);
            }
        }
    }

    public enum FileType
    {
        Image,
        Audio,
        Asset
    }
}
