/*
 * Shows one pending clan application with accept and reject buttons, an author badge, a live
 * status line, and avatar and mini-profile background images. Awake wires the badge button;
 * SetApplicationData then binds the data and the caller's handler, rewires the buttons, starts the
 * image coroutines on this object and restarts a one-second UpdateStatus poll. Button clicks only
 * report the application id and an action string back through the handler. The background comes
 * from a URL in the application when present, otherwise from a mini-profile lookup by user id,
 * otherwise the default sprite.
 */
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TallaFen.TS.Clan
{
    public class ApplicationItem : MonoBehaviour
    {
        [Header("UI Components")]
        public Image avatarImage;
        public Text usernameText;
        public Text userIdText;           // ID пользователя
        public Text statusText;           // Статус пользователя
        public Image borderImage;         // Рамка аватара (по цвету статуса)
        public Image miniProfileBackgroundImage;  // Фон из Mini-Profile (нижний слой)
        public Image authorBadgeImage;  // Бейдж автора (медиа-канал)
        public Button authorBadgeButton;
        public Button acceptButton;
        public Button rejectButton;
        
        public Sprite defaultAvatarSprite;
        public Sprite defaultBackgroundSprite;
        
        /// <summary>
        /// Endpoint queried with ?user_id= when the application carries no background URL of its
        /// own.
        /// </summary>
        private const string MiniProfileUrl = "https://tallafen.ru/TS/loading_minifon_clan_player.php";
        
        private ClanApplication _application;
        /// <summary>
        /// Callback supplied by the caller; it is replaced on every SetApplicationData call.
        /// </summary>
        private ApplicationActionHandler _actionHandler;
        /// <summary>
        /// Copied from the application so status polling and the background lookup can use a plain
        /// int. It is 0 when data is null, which disables both.
        /// </summary>
        private int _userId;
        
        [Header("Author Badge")]
        public bool showAuthorBadge = true;
        
        /// <summary>
        /// Wires the badge click once for the item's lifetime and hides the badge until data
        /// arrives. The handler reads _application at click time, so it follows later rebinds.
        /// </summary>
        private void Awake()
        {
            if (authorBadgeButton == null && authorBadgeImage != null)
                authorBadgeButton = authorBadgeImage.GetComponent<Button>();
            if (authorBadgeButton != null)
            {
                authorBadgeButton.onClick.RemoveAllListeners();
                authorBadgeButton.onClick.AddListener(OnAuthorBadgeClicked);
            }
            // По умолчанию скрыт, пока данные не скажут иначе.
            SetAuthorBadge(false);
        }
        
        /// <summary>
        /// Stops the status poll started by SetApplicationData.
        /// </summary>
        private void OnDestroy()
        {
            CancelInvoke("UpdateStatus");
        }
        
        /// <summary>
        /// Receives the application's id, not the user id, and either "accept" or "reject".
        /// </summary>
        public delegate void ApplicationActionHandler(int applicationId, string action);

        /// <summary>
        /// Accepts null data: texts are cleared, the badge stays hidden, default sprites are used,
        /// and status polling stays idle because _userId is 0.
        /// </summary>
        public void SetApplicationData(ClanApplication data, ApplicationActionHandler handler)
        {
            _application = data;
            _actionHandler = handler;
            _userId = data != null ? data.userId : 0;
            // Бейдж виден только для заявок авторов (is_media=1).
            SetAuthorBadge(data != null && data.is_media == 1);
            
            if (usernameText != null)
            {
                usernameText.text = data != null ? data.username : "";
            }
            
            // Отображаем ID пользователя (если есть отдельный метод для ID)
            if (userIdText != null)
            {
                // The id is shown only when it is positive; otherwise the field is cleared.
                userIdText.text = (data != null && data.userId > 0) ? $"ID: {data.userId}" : "";
            }
            else if (usernameText != null && data != null && data.userId > 0)
            {
                // Если нет отдельного поля для ID, добавляем к username
                usernameText.text = $"{data.username}  (ID: {data.userId})";
            }
            
            if (acceptButton != null)
            {
                // Clearing first keeps a single listener per button when the item is bound again.
                acceptButton.onClick.RemoveAllListeners();
                acceptButton.onClick.AddListener(() => OnActionButtonClicked("accept"));
            }
            
            if (rejectButton != null)
            {
                rejectButton.onClick.RemoveAllListeners();
                rejectButton.onClick.AddListener(() => OnActionButtonClicked("reject"));
            }
            
            // Загружаем аватар
            if (data != null && !string.IsNullOrEmpty(data.avatarUrl))
            {
                StartCoroutine(LoadAvatar(data.avatarUrl));
            }
            else if (avatarImage != null && defaultAvatarSprite != null)
            {
                avatarImage.sprite = defaultAvatarSprite;
            }

            // Load mini profile background
            if (data != null && !string.IsNullOrEmpty(data.miniProfileBackgroundUrl))
            {
                StartCoroutine(LoadBackground(data.miniProfileBackgroundUrl));
            }
            else if (_userId > 0)
            {
                // With no stored URL, the background is looked up by user id. If that lookup
                // yields nothing, the previous background stays.
                StartCoroutine(LoadMiniProfileBackground(_userId.ToString()));
            }
            else if (miniProfileBackgroundImage != null && defaultBackgroundSprite != null)
            {
                miniProfileBackgroundImage.sprite = defaultBackgroundSprite;
            }
            
            // Обновляем статус первоначально
            
            UpdateStatus();
            
            // Регулярное обновление статуса
            CancelInvoke("UpdateStatus");
            // The call above paints the status at once. CancelInvoke before scheduling keeps
            // repeated binds from stacking extra polls, and the first repeat fires after 1 s.
            InvokeRepeating("UpdateStatus", 1f, 1f);
        }
        // Управление видимостью бейджа автора.
        private void SetAuthorBadge(bool visible)
        {
            showAuthorBadge = visible;
            if (authorBadgeImage != null) authorBadgeImage.gameObject.SetActive(visible);
            if (authorBadgeButton != null) authorBadgeButton.interactable = visible;
        }
        // Открыть окно медиа-автора.
        private void OnAuthorBadgeClicked()
        {
            // Ignores clicks when the badge is hidden or no data is bound.
            if (!showAuthorBadge || _application == null) return;
            NoticeManager.Resolve()?.ShowMediaAuthor(_application.userId, _application.username ?? "", _application.media_channel_url ?? "");
        }

        /// <summary>
        /// Uses the short status label, shown without GameLocalization, and applies the same colour
        /// to the text and the border. Ids of 0 or below are skipped.
        /// </summary>
        private void UpdateStatus()
        {
            var statusManager = PlayerStatusManager.Instance;

            if (statusText == null || statusManager == null || _userId <= 0) return;

            // Запрашиваем статус
            string status = statusManager.GetPlayerStatus(_userId);

            // Выставляем статус
            statusText.text = statusManager.GetShortRussianStatus(status);
            Color statusColor = statusManager.GetStatusColor(status);
            statusText.color = statusColor;

            // Красим рамку
            if (borderImage != null)
            {
                borderImage.color = statusColor;
            }
        }
        
        private void OnActionButtonClicked(string action)
        {
            if (_application == null) return;
            
            // Forwards the application id. When no handler was supplied, the click has no effect.
            _actionHandler?.Invoke(_application.id, action);
        }

        private System.Collections.IEnumerator LoadAvatar(string url)
        {
            if (string.IsNullOrEmpty(url) || avatarImage == null) yield break;

            if (!url.StartsWith("http", System.StringComparison.OrdinalIgnoreCase)) url = "https://" + url;

            // Проверяем кэш - если есть, то спрайт уже готов
            if (UnifiedImageCache.TryGetSprite(url, out var cachedSprite, "avatar_") && cachedSprite != null)
            {
                avatarImage.sprite = cachedSprite;
                yield break;
            }

            // Если нет в кэше, загружаем
            Texture2D tex = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", t => tex = t);

            // A failed download leaves whatever sprite the image already had; no default avatar is
            // applied here. The sprite pivot is its centre.
            if (tex != null && avatarImage != null)
            {
                avatarImage.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }

        private System.Collections.IEnumerator LoadMiniProfileBackground(string userId)
        {
            string url = MiniProfileUrl + "?user_id=" + userId;
            // The using block disposes the request when the coroutine finishes or exits early.
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    yield break;
                }

                string bgUrl = null;
                try
                {
                    var response = JsonUtility.FromJson<MiniProfileResponse>(www.downloadHandler.text);
                    // Requires status "success", fonMINIOn equal to "1" and a non-empty URL; the
                    // response is also checked for null.
                    if (response != null && response.status == "success" && response.fonMINIOn == "1" && !string.IsNullOrEmpty(response.fonMINI_url))
                    {
                        bgUrl = response.fonMINI_url;
                    }
                }
                catch
                {
                    // Некорректный JSON - фон не меняется
                }

                // Parsing errors are swallowed above, so malformed JSON leaves the background
                // untouched instead of resetting it to the default.
                if (!string.IsNullOrEmpty(bgUrl))
                {
                    // The nested yield runs LoadBackground to completion inside this coroutine,
                    // before the using block disposes the request.
                    yield return LoadBackground(bgUrl);
                }
                // Иначе фон остаётся прежним
            }
        }

        /// <summary>
        /// Adds a scheme to the URL the same way LoadAvatar does, tries the shared cache under the
        /// mini_profile_bg_ prefix, then downloads a ready sprite. On failure, the default
        /// background is used if one is assigned.
        /// </summary>
        private System.Collections.IEnumerator LoadBackground(string url)
        {
            if (miniProfileBackgroundImage == null || string.IsNullOrEmpty(url))
            {
                yield break;
            }

            if (!url.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }

            // Проверяем кэш - если есть, то спрайт уже готов
            if (UnifiedImageCache.TryGetSprite(url, out var cachedSprite, "mini_profile_bg_") && cachedSprite != null)
            {
                miniProfileBackgroundImage.sprite = cachedSprite;
                yield break;
            }

            Sprite sprite = null;
            yield return UnifiedImageCache.DownloadUrlSpriteCoroutine(url, "mini_profile_bg_", s => sprite = s);

            if (sprite != null)
            {
                miniProfileBackgroundImage.sprite = sprite;
            }
            else if (defaultBackgroundSprite != null)
            {
                miniProfileBackgroundImage.sprite = defaultBackgroundSprite;
            }
        }
    }
}
