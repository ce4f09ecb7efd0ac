/*
 * Fills one row of a clan member list from a ClanMemberData record and keeps it up to date.
 * SetMemberData stores the record and fills in the nickname, ID, role, author badge and avatar. It
 * also starts a server request for the mini-profile background. After Start, UpdateStatus repaints
 * the status text, colour and border every second. Separately, Update runs CheckAndUpdatePosition
 * once per checkStatusInterval; when the status has changed, it repaints the row and moves it
 * among its siblings by status priority. Status strings, colours and priorities come from the
 * shared PlayerStatusManager, and images load in coroutines, hosted on Menu.Instance when it
 * exists.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Accounts;
using TallaFen.TS.UI;

namespace TallaFen.TS.Clan
{
    public class ClanMemberItem : MonoBehaviour
    {
        public Text nicknameText;
        public Image authorBadgeImage;
        public Button authorBadgeButton;
        public bool showAuthorBadge = true;
        public Text userIdText;
        public Text statusText;
        public Text roleText;
        public RawImage avatarImage;
        /// <summary>
        /// Null until SetMemberData succeeds; UpdateStatus does nothing while it is null.
        /// </summary>
        private ClanMemberData member;
        public Image borderImage;
        public Image miniProfileBackgroundImage;
        public Sprite defaultAvatarSprite;
        public Sprite defaultMiniProfileBackgroundSprite;
        /// <summary>
        /// Queried with a user_id query parameter; the JSON reply is parsed as MiniProfileResponse.
        /// </summary>
        private const string MiniProfileBackgroundUrl = "https://game-api.example/TS/loading_minifon_clan_player.php";

        /// <summary>
        /// Kept as a string; a value that does not parse as an int makes UpdateStatus show the row
        /// as offline and stops CheckAndUpdatePosition from acting.
        /// </summary>
        private string userId;
        private string username;
        /// <summary>
        /// Starts empty, so the first check that returns a non-empty status counts as a change and
        /// triggers a repaint and a reorder.
        /// </summary>
        private string lastStatus = ""; // Кэширование последнего статуса
        private float checkStatusInterval = 1f; // Проверка статуса раз в секунду
        /// <summary>
        /// Time.time of the last CheckAndUpdatePosition call; Update compares it against
        /// checkStatusInterval.
        /// </summary>
        private float lastPositionUpdate;

        private PlayerStatusManager cachedStatusManager;

        public Button actionButton;

        /// <summary>
        /// Shows or hides the badge image and enables or disables its button to match, so a hidden
        /// badge cannot be clicked.
        /// </summary>
        public void SetAuthorBadge(bool visible)
        {
            showAuthorBadge = visible;
            if (authorBadgeImage != null)
                authorBadgeImage.gameObject.SetActive(visible);
            if (authorBadgeButton != null)
                authorBadgeButton.interactable = visible;
        }

        /// <summary>
        /// If no default background is assigned, the sprite already on the image becomes the
        /// fallback that later failed loads restore.
        /// </summary>
        void Start()
        {
            if (miniProfileBackgroundImage != null && defaultMiniProfileBackgroundSprite == null)
            {
                defaultMiniProfileBackgroundSprite = miniProfileBackgroundImage.sprite;
            }

            // Кэшируем PlayerStatusManager
            cachedStatusManager = PlayerStatusManager.Instance;

            // Инициализация статуса при старте
            if (member != null)
            {
                UpdateStatus();
            }
            
            // Запускаем обновление статуса раз в секунду
            InvokeRepeating(nameof(UpdateStatus), 1f, 1f);
        }

        /// <summary>
        /// Reads PlayerStatusManager.Instance again while the cached value is null, so a manager
        /// created after Start is still found.
        /// </summary>
        private PlayerStatusManager ResolveStatusManager()
        {
            if (cachedStatusManager == null)
                cachedStatusManager = PlayerStatusManager.Instance;
            return cachedStatusManager;
        }

        void OnDestroy()
        {
            CancelInvoke(nameof(UpdateStatus));
        }

        /// <summary>
        /// Reordering is polled here, separately from the InvokeRepeating status repaint set up in
        /// Start.
        /// </summary>
        void Update()
        {
            // Проверяем статус раз в секунду
            if (Time.time - lastPositionUpdate >= checkStatusInterval)
            {
                lastPositionUpdate = Time.time;
                CheckAndUpdatePosition();
            }
        }
        
        /// <summary>
        /// Exits quietly when there is no status label, no manager, no member or no user ID. A
        /// numeric ID gets the manager's status text, translated, and its colour on both the label
        /// and the border. Any other ID is shown as offline, using the manager's "offline" colour.
        /// </summary>
        public void UpdateStatus()
        {
            PlayerStatusManager manager = ResolveStatusManager();
            if (statusText == null || manager == null || member == null || string.IsNullOrEmpty(userId)) return;

            if (int.TryParse(userId, out int id))
            {
                if (roleText != null)
                {
                    string rolePlain = TranslateRole(member.role);
                    roleText.text = GameLocalization.Translate(rolePlain);
                    roleText.color = GetRoleColor(member.role);
                }

                string status = manager.GetPlayerStatus(id);
                string ruStatus = manager.GetRussianStatus(status, id);
                Color statusColor = manager.GetStatusColor(status);
                
                statusText.text = GameLocalization.Translate(ruStatus);
                statusText.color = statusColor;
                
                if (borderImage != null)
                {
                    borderImage.enabled = true;
                    borderImage.color = statusColor;
                }
            }
            else
            {
                if (roleText != null)
                    roleText.text = GameLocalization.Translate(TranslateRole(member.role));
                statusText.text = GameLocalization.Translate("Не в сети");
                statusText.color = manager.GetStatusColor("offline");
                if (borderImage != null)
                {
                    borderImage.enabled = true;
                    borderImage.color = manager.GetStatusColor("offline");
                }
            }
        }
        

        
        /// <summary>
        /// Only a status change does work here: it refreshes the UI and then moves this row to the
        /// index chosen by CalculateNewPosition.
        /// </summary>
        private void CheckAndUpdatePosition()
        {
            PlayerStatusManager manager = ResolveStatusManager();
            if (string.IsNullOrEmpty(userId) || manager == null) return;
            if (int.TryParse(userId, out int id))
            {
                string currentStatus = manager.GetPlayerStatus(id);
                
                if (currentStatus != lastStatus)
                {
                    lastStatus = currentStatus;
                    // Обновляем UI только при изменении статуса
                    UpdateStatus();
                    
                    // Обновляем позицию в иерархии
                    Transform parent = transform.parent;
                    if (parent != null)
                    {
                        int currentIndex = transform.GetSiblingIndex();
                        int newIndex = CalculateNewPosition(parent, currentStatus);
                        
                        if (currentIndex != newIndex)
                        {
                            transform.SetSiblingIndex(newIndex);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns the first sibling index whose member has a higher priority value than this one,
        /// adjusted because this row leaves its old slot. Example: siblings A(0), self(2) at index
        /// 1, B(1), C(3). A sets newIndex to 1; this row is skipped; B sets it to 2; at C, 2 &lt; 3
        /// returns 3-1 = 2, so the row lands just after B.
        /// </summary>
        private int CalculateNewPosition(Transform parent, string myStatus)
        {
            int newIndex = 0;
            int childCount = parent.childCount;
            int myIndex = transform.GetSiblingIndex();
            int myPriority = GetStatusPriority(myStatus);
            
            PlayerStatusManager manager = ResolveStatusManager();
            // Without a manager, the row keeps its current index.
            if (manager == null) return transform.GetSiblingIndex();
            
            // Находим позицию для вставки
            for (int i = 0; i < childCount; i++)
            {
                if (parent.GetChild(i) == transform) continue;
                
                ClanMemberItem otherItem = parent.GetChild(i).GetComponent<ClanMemberItem>();
                // Children without a ClanMemberItem, or with a non-numeric userId, are never a
                // stopping point; the loop passes over them and newIndex still advances.
                if (otherItem != null && int.TryParse(otherItem.userId, out int otherId))
                {
                    string otherStatus = manager.GetPlayerStatus(otherId);
                    int otherPriority = GetStatusPriority(otherStatus);
                    
                    if (myPriority < otherPriority)
                    {
                        return i > myIndex ? i - 1 : i;
                    }
                }
                
                // Records the slot just after sibling i, counted as if this row had already been
                // removed from the list.
                newIndex = i > myIndex ? i : i + 1;
            }
            
            return newIndex;
        }
        
        /// <summary>
        /// Lower values sort earlier; when the manager is missing, every status returns 2.
        /// </summary>
        private int GetStatusPriority(string status)
        {
            PlayerStatusManager manager = ResolveStatusManager();
            if (manager != null)
                return manager.GetStatusSortPriority(status);
            return 2;
        }

        public virtual void SetMemberData(ClanMemberData member)
        {
            // A null record is logged and ignored, and the previous data stays on screen.
            if (member == null)
            {
                Debug.LogError("[ClanMemberItem] member is null!");
                return;
            }

            this.member = member;

            SetAuthorBadge(member.is_media == 1);

            if (authorBadgeButton == null && authorBadgeImage != null)
            {
                authorBadgeButton = authorBadgeImage.GetComponent<Button>();
            }

            if (authorBadgeButton != null)
            {
                // Clears earlier handlers so that calling this again does not stack click actions.
                authorBadgeButton.onClick.RemoveAllListeners();
                authorBadgeButton.onClick.AddListener(() =>
                {
                    var nm = NoticeManager.Resolve();
                    if (nm != null)
                    {
                        // The user ID is parsed at click time and falls back to 0; username is
                        // also read when the badge is clicked, after this method has assigned it.
                        int uid = int.TryParse(member.user_id, out int parsed) ? parsed : 0;
                        nm.ShowMediaAuthor(uid, username, member.media_channel_url ?? "");
                    }
                });
            }

            userId = member.user_id;
            // Uses username first, then nickname, then an empty string; the label below falls back
            // to "Player_" plus the ID.
            username = !string.IsNullOrEmpty(member.username) ? member.username :
                       !string.IsNullOrEmpty(member.nickname) ? member.nickname : "";

            if (nicknameText != null)
            {
                nicknameText.text = !string.IsNullOrEmpty(username) ? username : "Player_" + userId;
            }

            if (userIdText != null)
            {
                userIdText.text = "ID: " + userId;
            }

            if (roleText != null)
            {
                roleText.text = GameLocalization.Translate(TranslateRole(member.role));
                roleText.color = GetRoleColor(member.role);
            }

            // Called here because Start's first repaint is skipped when the data arrives after
            // Start.
            UpdateStatus();

            // With an empty avatar URL and no default sprite, the avatar texture is left
            // unchanged.
            if (!string.IsNullOrEmpty(member.avatar_url))
            {
                LoadAvatarSafe(member.avatar_url);
            }
            else if (avatarImage != null && defaultAvatarSprite != null)
            {
                avatarImage.texture = defaultAvatarSprite.texture;
            }

            LoadMiniProfileBackgroundSafe(member.user_id);

            // Adds the selection handler in code only when no listener is configured on the button
            // in the inspector.
            if (actionButton != null && actionButton.onClick.GetPersistentEventCount() == 0)
            {
                actionButton.onClick.AddListener(OnMemberSelected);
            }

            Debug.Log($"[ClanMemberItem] SetMemberData: {username} (ID: {userId})");
        }

        public void OnMemberSelected()
        {
            var ctrl = ClanController.Resolve();
            if (ctrl != null)
                ctrl.SetSelectedMember(userId, username);
        }

        /// <summary>
        /// Matching ignores case and null counts as "member". Known roles map to Russian labels
        /// that GameLocalization translates, so "Officer" becomes "Офицер"; an unknown role is
        /// returned as written.
        /// </summary>
        private string TranslateRole(string role)
        {
            string r = role?.ToLower() ?? "member";
            switch (r)
            {
                case "admin": return "Администратор";
                case "moderator": return "Модератор";
                case "officer": return "Офицер";
                case "veteran": return "Ветеран";
                case "recruiter": return "Рекрутер";
                case "member": return "Участник";
                case "guest": return "Гость";
                default: return role ?? "Участник";
            }
        }

        /// <summary>
        /// Matching ignores case as TranslateRole does; null and unknown roles get white.
        /// </summary>
        private Color GetRoleColor(string role)
        {
            string r = role?.ToLower() ?? "member";
            switch (r)
            {
                case "admin": return new Color(1f, 0.92f, 0.016f);
                case "moderator": return new Color(0.7f, 0f, 1f);
                case "officer": return new Color(1f, 0.5f, 0f);
                case "veteran": return new Color(0.5f, 0.8f, 1f);
                case "recruiter": return new Color(0.2f, 1f, 0.2f);
                case "member": return Color.white;
                case "guest": return new Color(0.7f, 0.7f, 0.7f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// A cached texture under the "avatar_" prefix is applied at once. Otherwise the download
        /// runs on Menu.Instance when it exists, so it keeps running if this row is disabled or
        /// destroyed.
        /// </summary>
        private void LoadAvatarSafe(string url)
        {
            if (UnifiedImageCache.TryGetTexture(url, out Texture2D cachedTex, "avatar_"))
            {
                if (avatarImage != null)
                    avatarImage.texture = cachedTex;
                return;
            }
            if (Menu.Instance != null)
            {
                Menu.Instance.StartCoroutine(LoadAvatarCoroutine(url));
            }
            else
            {
                StartCoroutine(LoadAvatarCoroutine(url));
            }
        }

        private IEnumerator LoadAvatarCoroutine(string url)
        {
            Texture2D texture = null;
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", tex => texture = tex);
            
            // The null checks on avatarImage cover the row being destroyed while the download was
            // pending.
            if (texture != null && avatarImage != null)
            {
                avatarImage.texture = texture;
            }
            else if (avatarImage != null && defaultAvatarSprite != null)
            {
                avatarImage.texture = defaultAvatarSprite.texture;
            }
        }

        /// <summary>
        /// Hosted on Menu.Instance when possible, for the same reason as the avatar load.
        /// </summary>
        private void LoadMiniProfileBackgroundSafe(string userId)
        {
            if (Menu.Instance != null)
            {
                Menu.Instance.StartCoroutine(LoadMiniProfileBackgroundCoroutine(userId));
            }
            else
            {
                StartCoroutine(LoadMiniProfileBackgroundCoroutine(userId));
            }
        }

        private IEnumerator LoadMiniProfileBackgroundCoroutine(string userId)
        {
            string getRequestUrl = $"{MiniProfileBackgroundUrl}?user_id={userId}";
            UnityWebRequest www = UnityWebRequest.Get(getRequestUrl);
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string responseJson = www.downloadHandler.text;
                try
                {
                    MiniProfileResponse response = JsonUtility.FromJson<MiniProfileResponse>(responseJson);
                    // The custom background is used only if the status is "success", the fonMINIOn
                    // flag is "1" and there is a URL; any other reply restores the default sprite.
                    if (response.status == "success" && response.fonMINIOn == "1" && !string.IsNullOrEmpty(response.fonMINI_url))
                    {
                        if (Menu.Instance != null)
                        {
                            Menu.Instance.StartCoroutine(LoadMiniProfileImageCoroutine(response.fonMINI_url));
                        }
                        else
                        {
                            StartCoroutine(LoadMiniProfileImageCoroutine(response.fonMINI_url));
                        }
                    }
                    else
                    {
                        if (miniProfileBackgroundImage != null)
                        {
                            miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Ошибка парсинга JSON: {ex.Message}");
                    if (miniProfileBackgroundImage != null)
                    {
                        miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
                    }
                }
            }
            else
            {
                if (miniProfileBackgroundImage != null)
                {
                    miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
                }
            }
        }

        /// <summary>
        /// Looks in the cache under the "mini_profile_bg_" prefix before downloading. A loaded
        /// sprite also has its colour reset to white so it shows without tint, while the fallback
        /// swaps only the sprite.
        /// </summary>
        private IEnumerator LoadMiniProfileImageCoroutine(string url)
        {
            if (UnifiedImageCache.TryGetSprite(url, out Sprite cachedSprite, "mini_profile_bg_"))
            {
                if (miniProfileBackgroundImage != null)
                {
                    miniProfileBackgroundImage.sprite = cachedSprite;
                    miniProfileBackgroundImage.color = Color.white;
                }
                yield break;
            }

            Sprite sprite = null;
            yield return UnifiedImageCache.DownloadUrlSpriteCoroutine(url, "mini_profile_bg_", s => sprite = s);

            if (sprite != null && miniProfileBackgroundImage != null)
            {
                miniProfileBackgroundImage.sprite = sprite;
                miniProfileBackgroundImage.color = Color.white;
            }
            else if (miniProfileBackgroundImage != null)
            {
                miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
            }
        }

        /// <summary>
        /// Returns null until SetMemberData has been given a non-null record.
        /// </summary>
        public ClanMemberData GetMemberData()
        {
            return member;
        }
    }

    /// <summary>
    /// JsonUtility fills these fields by matching their names to the JSON keys, so renaming one
    /// breaks the mini-profile background lookup.
    /// </summary>
    [Serializable]
    public class MiniProfileResponse
    {
        public string status;
        public string fonMINIOn;
        public string fonMINI_url;
    }
}
