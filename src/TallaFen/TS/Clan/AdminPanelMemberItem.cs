/*
 * Shows one clan member as a row in the admin panel. SetMemberData fills the texts, role colour
 * and author badge from a ClanMemberData, then starts avatar and mini-profile background downloads
 * that go through UnifiedImageCache. A one-second repeating UpdateStatus, scheduled in Start and
 * cancelled in OnDestroy, reads the member's online state from PlayerStatusManager and paints both
 * the status text and the border. Clicking the row passes this item and its data to ClanController
 * when one resolves, else to Menu. SetSelected is called from outside; UpdateStatus repaints the
 * border colour on its next tick but leaves the border's enabled state alone.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TallaFen.TS.UI;
using TallaFen.TS.Multiplayer;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TallaFen.TS.Clan
{
    /// <summary>
    /// Елемент UI в списке участников клана для панели управления.
    /// Отображает никнейм участника, роль, онлайн/оффлайн статус.
    /// </summary>
    public class AdminPanelMemberItem : MonoBehaviour
    {
        [Header("UI References")]
        public Text nicknameText;           // Никнейм участника
        /// <summary>
        /// Optional. When it is left unassigned, SetMemberData falls back to a Button found on the
        /// same object as authorBadgeImage.
        /// </summary>
        public Image authorBadgeImage;      // Бейдж автора (медиа-канал)
        public Button authorBadgeButton;
        public Text userIdText;             // ID участника
        public Text roleText;               // Роль участника
        public Text statusText;             // Статус участника
        public Image avatarImage;           // Аватар участника
        public Image backgroundImage;       // Фон элемента
        public Button selectButton;         // Кнопка выбора элемента
        public Image borderImage;           // Рамка для выделения выбранного элемента
        public Text joinDateText;           // Дата вступления в клан
        
        [Header("Default Images")]
        public Sprite defaultAvatarSprite;           // Дефолтная аватарка
        public Sprite defaultBackgroundSprite;       // Дефолтный фон
        
        [Header("Author Badge")]
        public bool showAuthorBadge = true;

        /// <summary>
        /// Last data passed to SetMemberData. UpdateStatus and the click handler read it, and the
        /// avatar coroutine compares against it to drop downloads that finish after the row has
        /// been rebound.
        /// </summary>
        public ClanMemberData memberData;

        /// <summary>
        /// Endpoint that returns the member's mini-profile background settings as JSON; the user id
        /// is appended as a user_id query parameter.
        /// </summary>
        private const string MINI_PROFILE_URL = "https://tallafen.ru/TS/loading_minifon_clan_player.php";

        // Состояние (скрыто от инспектора)
        private bool isSelected = false;

        /// <summary>
        /// Shows or hides the badge object and makes its button clickable only while it is shown,
        /// so a hidden badge cannot open the author window.
        /// </summary>
        public void SetAuthorBadge(bool visible)
        {
            showAuthorBadge = visible;
            if (authorBadgeImage != null) authorBadgeImage.gameObject.SetActive(visible);
            if (authorBadgeButton != null) authorBadgeButton.interactable = visible;
        }

        /// <summary>
        /// Polling starts at once (0 s delay) and then repeats every second; the schedule lasts
        /// until OnDestroy cancels it.
        /// </summary>
        void Start()
        {
            if (selectButton != null)
                selectButton.onClick.AddListener(OnSelectButtonClicked);
            
            InvokeRepeating(nameof(UpdateStatus), 0f, 1f);
        }

        /// <summary>
        /// Status refresh called by the poll. It does nothing until a status text, member data with
        /// a user id and the PlayerStatusManager singleton all exist.
        /// </summary>
        void UpdateStatus()
        {
            if (statusText == null || memberData == null || string.IsNullOrEmpty(memberData.user_id) || PlayerStatusManager.Instance == null)
            {
                return;
            }

            try
            {
                // Only numeric ids are looked up. A non-numeric user_id leaves the previous text
                // and colour in place.
                if (int.TryParse(memberData.user_id, out int userId))
                {
                    // Получаем статус пользователя из PlayerStatusManager
                    string status = PlayerStatusManager.Instance.GetPlayerStatus(userId);
                    // GetRussianStatus receives the raw status plus the id, and its result is
                    // passed through GameLocalization before it is shown.
                    string russianStatus = PlayerStatusManager.Instance.GetRussianStatus(status, userId);
                    UnityEngine.Color statusColor = PlayerStatusManager.Instance.GetStatusColor(status);
                    
                    // Обновляем UI
                    statusText.text = GameLocalization.Translate(russianStatus);
                    statusText.color = statusColor;
                    
                    // Обновляем цвет рамки
                    if (borderImage != null)
                    {
                        borderImage.color = statusColor;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any exception from the status manager is logged as a warning, and the repeating
                // invoke still fires again the next second.
                UnityEngine.Debug.LogWarning($"[AdminPanelMemberItem] Error in UpdateStatus: {e.Message}");
            }
        }
        
        /// <summary>
        /// Binds a member to the row. Null data is logged and ignored, so the previous binding
        /// stays. Otherwise each field is filled only if its reference is assigned. Two downloads
        /// then start: the avatar (or the default sprite when there is no URL), and the
        /// mini-profile background when a user id is present. Status is refreshed immediately
        /// instead of waiting for the next tick.
        /// </summary>
        public void SetMemberData(ClanMemberData data)
        {
            if (data == null)
            {
                Debug.LogError("[AdminPanelMemberItem] Attempted to set null member data");
                return;
            }
            
            // Активируем gameobject, чтобы оно стало видимым
            // (панель Admin может быть неактивна во время загрузки данных)
            if (!gameObject.activeInHierarchy)
            {
                // The row is activated first because the background coroutine may be started on
                // this object, and Unity cannot start a coroutine on an inactive GameObject.
                gameObject.SetActive(true);
                Debug.Log($"[AdminPanelMemberItem] Activated gameobject for member: {data.username}");
            }
            
            memberData = data;

            // Бейдж автора: только для участников с медиа-каналом.
            SetAuthorBadge(data.is_media == 1);
            if (authorBadgeButton == null && authorBadgeImage != null)
                authorBadgeButton = authorBadgeImage.GetComponent<Button>();
            if (authorBadgeButton != null)
            {
                // Listeners are cleared before adding, so rebinding the same row replaces the
                // click target instead of stacking one handler per call.
                authorBadgeButton.onClick.RemoveAllListeners();
                authorBadgeButton.onClick.AddListener(() => {
                    // Клик по бейджу открывает окно медиа-автора.
                    int uid; int.TryParse(data.user_id, out uid);
                    // If user_id is not numeric, TryParse leaves uid at 0 and that 0 is passed on.
                    // The name falls back from username to nickname to an empty string.
                    NoticeManager.Resolve()?.ShowMediaAuthor(uid, data.username ?? data.nickname ?? "", data.media_channel_url ?? "");
                });
            }
            
            // Устанавливаем никнейм
            if (nicknameText != null)
            {
                // The localised placeholder is used only when username is null; an empty string is
                // shown as is.
                nicknameText.text = data.username ?? GameLocalization.Translate("Без имени");
            }
            
            // Устанавливаем ID
            if (userIdText != null)
            {
                userIdText.text = "ID: " + data.user_id;
            }
            
            // Устанавливаем роль
            if (roleText != null)
            {
                // TranslateRole maps the raw role to a Russian label, which is then localised. The
                // colour comes from the same raw value.
                roleText.text = GameLocalization.Translate(TranslateRole(data.role));
                roleText.color = GetRoleColor(data.role);
            }
            
            // Загружаем и кэшируем аватар
            if (!string.IsNullOrEmpty(data.avatar_url))
            {
                LoadAndCacheAvatarSafe(data.avatar_url);
            }
            else if (avatarImage != null)
            {
                avatarImage.sprite = defaultAvatarSprite;
            }
            
            // Загружаем фон из Mini-Profile
            if (!string.IsNullOrEmpty(data.user_id))
            {
                LoadMiniProfileBackgroundSafe(data.user_id);
            }
            
            // Устанавливаем дату вступления
            if (joinDateText != null)
            {
                if (!string.IsNullOrEmpty(data.join_date))
                {
                    // join_date is shown exactly as received, with no date parsing or formatting.
                    joinDateText.text = data.join_date.ToString();
                }
                else
                {
                    joinDateText.text = ""; // Если даты нет, оставляем пустым
                }
            }

            if (statusText != null && PlayerStatusManager.Instance != null)
            {
                UpdateStatus();
            }
        }
        
        /// <summary>
        /// Prefers ClanController when Menu exists and a controller resolves, and otherwise falls
        /// back to Menu.SelectAdminMember. With no Menu instance the click does nothing, even if a
        /// controller exists.
        /// </summary>
        private void OnSelectButtonClicked()
        {
            if (memberData == null) return;
            
            // Находим контроллер клана или Menu и выбираем этот элемент
            if (Menu.Instance != null)
            {
                ClanController clanController = ClanController.Resolve();
                if (clanController != null)
                {
                    clanController.SelectAdminMember(this, memberData);
                    return;
                }

                // Обращаемся к методу через Menu.Instance
                Menu.Instance.SelectAdminMember(this, memberData);
            }
        }
        
        /// <summary>
        /// Colours the select button's image gold when selected and white otherwise. The border is
        /// shown only while the row is selected.
        /// </summary>
        public void SetSelected(bool selected)
        {
            isSelected = selected;
            
            // Визуальное выделение выбранного элемента
            if (selectButton != null)
            {
                var colors = selectButton.image;
                if (colors != null)
                {
                    colors.color = selected ? new UnityEngine.Color(1f, 0.85f, 0.2f) : UnityEngine.Color.white; // Выбранный элемент
                }
            }
            
            // Можно также изменить рамку или фон элемента
            if (borderImage != null)
            {
                borderImage.enabled = selected;
                borderImage.color = selected ? UnityEngine.Color.yellow : UnityEngine.Color.white;
            }
        }
        
        /// <summary>
        /// Matching is case-insensitive, so "Admin" and "ADMIN" both give the administrator label.
        /// Null counts as member. Any other value is returned unchanged, so an unknown role such as
        /// "owner" is displayed as is.
        /// </summary>
        private string TranslateRole(string role)
        {
            string roleStr = role?.ToLower() ?? "member";
            
            switch (roleStr)
            {
                case "admin":
                    return "Администратор";
                case "moderator":
                    return "Модератор";
                case "officer":
                    return "Офицер";
                case "member":
                    return "Участник";
                default:
                    return role ?? "Участник";
            }
        }
        
        /// <summary>
        /// Uses the same case-insensitive matching as TranslateRole. Member, null and unknown roles
        /// all get white.
        /// </summary>
        private UnityEngine.Color GetRoleColor(string role)
        {
            string roleStr = role?.ToLower() ?? "member";
            
            switch (roleStr)
            {
                case "admin":
                    return new UnityEngine.Color(1f, 0.92f, 0.016f);    // Жёлтый 
                case "moderator":
                    return new UnityEngine.Color(0.7f, 0f, 1f);         // Фиолетовый
                case "officer":
                    return new UnityEngine.Color(1f, 0.5f, 0f);         // Оранжевый
                default:
                    return UnityEngine.Color.white;
            }
        }
        
        /// <summary>
        /// A cache hit assigns the sprite at once. On a miss, the download coroutine runs on Menu
        /// when it exists, so it keeps running if this row is deactivated; Unity stops coroutines
        /// when their host object is disabled.
        /// </summary>
        private void LoadAndCacheAvatarSafe(string url)
        {
            if (string.IsNullOrEmpty(url) || avatarImage == null) return;

            // Проверяем кэш - если есть, то спрайт уже готов
            if (UnifiedImageCache.TryGetSprite(url, out var cachedSprite, "avatar_"))
            {
                avatarImage.sprite = cachedSprite;
                return;
            }

            // Если нет в кэше, загружаем через Menu, а без него - сами
            if (Menu.Instance != null)
            {
                Menu.Instance.StartCoroutine(LoadAndCacheAvatarCoroutine(url));
            }
            else
            {
                StartCoroutine(LoadAndCacheAvatarCoroutine(url));
            }
        }
        
        private IEnumerator LoadAndCacheAvatarCoroutine(string url)
        {
            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", t => texture = t);

            // After the wait, the row may have been destroyed or rebound to another member. If the
            // avatar URL no longer matches, the result is dropped so a slow download cannot
            // overwrite a newer avatar.
            if (avatarImage == null || memberData == null || memberData.avatar_url != url) yield break;

            if (texture != null)
            {
                // Pivot Vector2.zero puts the sprite origin at its bottom-left corner. A failed
                // download falls back to the default avatar.
                avatarImage.sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height),
                    Vector2.zero);
            }
            else
            {
                avatarImage.sprite = defaultAvatarSprite;
            }
        }
        
        /// <summary>
        /// Uses the same hosting rule as the avatar load: the coroutine runs on Menu when
        /// available, else on this object.
        /// </summary>
        private void LoadMiniProfileBackgroundSafe(string userId)
        {
            // Запускаем корутину через Menu, если оно есть
            if (Menu.Instance != null)
            {
                Menu.Instance.StartCoroutine(LoadMiniProfileBackgroundCoroutine(userId));
            }
            else
            {
                StartCoroutine(LoadMiniProfileBackgroundCoroutine(userId));
            }
        }
        
        /// <summary>
        /// Asks the endpoint for this user's background settings. Only a successful request changes
        /// anything; network errors leave the current background.
        /// </summary>
        private IEnumerator LoadMiniProfileBackgroundCoroutine(string userId)
        {
            string url = MINI_PROFILE_URL + "?user_id=" + userId;
            
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            
            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var response = JsonUtility.FromJson<MiniProfileResponse>(www.downloadHandler.text);
                    
                    // All three must hold: status "success", the fonMINIOn flag equal to the
                    // string "1", and a non-empty image URL. Any other combination, such as
                    // fonMINIOn "0", selects the default background.
                    if (response.status == "success" && response.fonMINIOn == "1" && !string.IsNullOrEmpty(response.fonMINI_url))
                    {
                        // Фон должен быть доступен, загружаем через Menu
                        if (Menu.Instance != null)
                        {
                            Menu.Instance.StartCoroutine(LoadBackgroundImageCoroutine(response.fonMINI_url));
                        }
                        else
                        {
                            StartCoroutine(LoadBackgroundImageCoroutine(response.fonMINI_url));
                        }
                    }
                    else
                    {
                        // Фон выключен, ставим дефолтный
                        if (backgroundImage != null)
                        {
                            backgroundImage.sprite = defaultBackgroundSprite;
                        }
                    }
                }
                catch (System.Exception)
                {
                    // JsonUtility throws on malformed text; that case lands here and also selects
                    // the default background.
                    if (backgroundImage != null)
                    {
                        backgroundImage.sprite = defaultBackgroundSprite;
                    }
                }
            }
        }
        
        /// <summary>
        /// Looks up the background image in the shared cache under the mini_profile_bg_ prefix and
        /// downloads it on a miss. A failed download sets the default background.
        /// </summary>
        private IEnumerator LoadBackgroundImageCoroutine(string url)
        {
            // Проверяем кэш - если есть, то спрайт уже готов
            if (UnifiedImageCache.TryGetSprite(url, out var cachedSprite, "mini_profile_bg_"))
            {
                if (backgroundImage != null) backgroundImage.sprite = cachedSprite;
                yield break;
            }

            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "mini_profile_bg_", t => texture = t);

            if (texture != null && backgroundImage != null)
            {
                backgroundImage.sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height),
                    Vector2.zero);
            }
            else if (backgroundImage != null)
            {
                backgroundImage.sprite = defaultBackgroundSprite;
            }
        }

        /// <summary>
        /// Stops the repeating UpdateStatus. CancelInvoke without arguments cancels every Invoke on
        /// this component.
        /// </summary>
        void OnDestroy()
        {
            CancelInvoke();
        }
    }
}
