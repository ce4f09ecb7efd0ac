/*
 * Shows one friend card: nickname, id, a live status line, an avatar, a mini-profile background,
 * and a button that opens a private chat. SetFriendData stores the friend id, which UpdateStatus
 * reads once a second through PlayerStatusManager. It also starts image loading through
 * UnifiedImageCache, which uses the cache first and downloads on a miss. Downloads run on
 * Menu.Instance when it exists, otherwise on this card if it is active. Awake keeps the
 * editor-assigned background sprite as the fallback for a missing URL or a failed download.
 */
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class FriendCardItem : MonoBehaviour
{
    public RawImage avatarImage;
    public Image miniProfileBackgroundImage;
    public Text nicknameText;
    public Text idText;
    public Text statusText;
    public Button messageButton;

    private int friendId;
    private string friendNickname;
    private Sprite defaultMiniProfileBackgroundSprite;

    // Метод для установки данных о друге
    public void SetFriendData(string nickname, int id, string avatarUrl, string miniProfileBackgroundUrl)
    {
        // Activating here matters because the loaders fall back to this object's StartCoroutine
        // only when it is active in the hierarchy. An inactive parent still blocks that.
        if (!gameObject.activeInHierarchy)
        {
            gameObject.SetActive(true);
        }

        friendId = id;
        friendNickname = nickname;

        nicknameText.text = nickname;
        idText.text = $"ID: {id}";

        // Refreshes the status for the new id at once instead of waiting up to a second for the
        // repeating call.
        UpdateStatus();

        if (string.IsNullOrEmpty(avatarUrl))
        {
            if (avatarImage != null)
                avatarImage.texture = UnifiedImageCache.GetDefaultAvatarTexture();
        }
        else
        {
            LoadImageSafe(avatarUrl, avatarImage);
        }

        if (!string.IsNullOrEmpty(miniProfileBackgroundUrl))
        {
            LoadMiniProfileBackground(miniProfileBackgroundUrl);
        }
        else if (miniProfileBackgroundImage != null)
        {
            miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
        }
    }

    void Start()
    {
        UpdateStatus();
        // Repeats every second from one second after Start, and OnDestroy cancels it. Before
        // SetFriendData runs, friendId is 0.
        InvokeRepeating(nameof(UpdateStatus), 1f, 1f);
    }

    void OnDestroy()
    {
        CancelInvoke(nameof(UpdateStatus));
    }

    public void UpdateStatus()
    {
        if (statusText != null && PlayerStatusManager.Instance != null)
        {
            string status = PlayerStatusManager.Instance.GetPlayerStatus(friendId);
            statusText.text = PlayerStatusManager.Instance.GetRussianStatus(status, 0);
            statusText.color = PlayerStatusManager.Instance.GetStatusColor(status);
        }
    }

    private void LoadImageSafe(string url, RawImage targetImage)
    {
        if (targetImage == null)
            return;

        if (string.IsNullOrEmpty(url))
        {
            targetImage.texture = UnifiedImageCache.GetDefaultAvatarTexture();
            return;
        }

        if (UnifiedImageCache.TryGetTexture(url, out Texture2D cached, "avatar_"))
        {
            targetImage.texture = cached;
            return;
        }

        // With the menu as host, the download keeps running if this card is deactivated. If
        // neither host is usable, nothing loads and the current texture stays.
        if (Menu.Instance != null)
        {
            Menu.Instance.StartCoroutine(LoadImageCoroutine(url, targetImage));
        }
        else if (gameObject.activeInHierarchy)
        {
            StartCoroutine(LoadImageCoroutine(url, targetImage));
        }
    }

    private IEnumerator LoadImageCoroutine(string url, RawImage targetImage)
    {
        if (string.IsNullOrEmpty(url) || targetImage == null)
            yield break;

        Texture2D loaded = null;
        yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", t => loaded = t);

        // A failed download shows the default avatar rather than keeping whatever texture was
        // displayed before.
        if (loaded != null)
        {
            targetImage.texture = loaded;
        }
        else
        {
            targetImage.texture = UnifiedImageCache.GetDefaultAvatarTexture();
        }
    }

    private void LoadMiniProfileBackground(string url)
    {
        if (string.IsNullOrEmpty(url) || miniProfileBackgroundImage == null)
            return;

        if (UnifiedImageCache.TryGetSprite(url, out Sprite cached, "mini_profile_bg_"))
        {
            miniProfileBackgroundImage.sprite = cached;
            return;
        }

        if (Menu.Instance != null)
        {
            Menu.Instance.StartCoroutine(LoadMiniProfileBackgroundCoroutine(url));
            return;
        }

        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(LoadMiniProfileBackgroundCoroutine(url));
        }
    }

    private IEnumerator LoadMiniProfileBackgroundCoroutine(string url)
    {
        Sprite loaded = null;
        yield return UnifiedImageCache.DownloadUrlSpriteCoroutine(url, "mini_profile_bg_", s => loaded = s);

        // Re-checked after the download because the coroutine can finish on the menu after this
        // card's image is destroyed. A destroyed Unity object compares equal to null.
        if (loaded != null && miniProfileBackgroundImage != null)
            miniProfileBackgroundImage.sprite = loaded;
        else if (miniProfileBackgroundImage != null)
            miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
    }

    private void Awake()
    {
        if (miniProfileBackgroundImage != null)
        {
            // Awake runs before SetFriendData can replace the sprite, so this keeps the
            // editor-assigned sprite as the fallback.
            defaultMiniProfileBackgroundSprite = miniProfileBackgroundImage.sprite;
        }

        // Добавляем обработчик кнопки
        if (messageButton != null)
        {
            messageButton.onClick.AddListener(OnMessageButtonClicked);
        }
    }

    private void OnMessageButtonClicked()
    {
        // Переключаемся на вкладку сообщений и открываем чат с другом
        if (Menu.Instance != null && friendId > 0)
        {
            // Сначала переключаемся на вкладку сообщений
            Menu.Instance.ShowMessagesPanel();

            // Затем открываем чат с этим другом
            Menu.Instance.OpenPrivateChatWith(friendId);
        }
    }
}
