/*
 * Shows one lobby participant as a clickable card and fills it in from the network. Initialize
 * stores the member's id, nickname, clan tag, avatar, leader flag, alpha and pending-invite flag,
 * draws them with UpdateUI, wires the card's Button to a popup menu, and starts
 * LoadPlayerDataAsync, which runs on Menu.Instance when it exists and otherwise on this component.
 * That coroutine requests the profile and then the mini-profile background settings. It looks each
 * image up in UnifiedImageCache, downloads and caches it on a miss, and applies it in callbacks
 * that may finish after the closing UpdateUI. The fields set by Initialize are shared by UpdateUI,
 * SetAlpha, SetAsLeader, the popup handlers and the getters.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TallaFen.TS.UI;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Представляет участника лобби в UI. Использует только existing элементы MultiplayerLobbyMenu
    /// </summary>
    public class LobbyMember : MonoBehaviour
    {
        /// <summary>
        /// Inspector-assigned parts of the card; any of them may be left empty, since every use in
        /// this class checks it for null first.
        /// </summary>
        public Image leaderLobbyGlow; // LeaderLobbyGlow - свечение лидера
        public RawImage avatarImage; // lobby_menu_avatar - аватар
        public Text nameText; // lobby_member_name - ник и клан обычным текстом
        public Image miniProfileBackgroundImage; // miniProfileBackgroundImage - фон мини-профиля
        
        private string serverUrl = "https://game.example/TS/";
        
        private int memberId;
        private string memberNickname;
        private string clanTag;
        private Texture2D avatarTexture;
        private bool isLeader;
        /// <summary>
        /// Remembered so that UpdateUI reapplies the latest value to the CanvasGroup and GetAlpha
        /// can report it; 1 is fully visible.
        /// </summary>
        private float currentAlpha = 1f;
        /// <summary>
        /// Decides whether the card's popup offers the cancel-invite action.
        /// </summary>
        private bool isPendingInvite = false;
        /// <summary>
        /// Found or added lazily by UpdateUI or SetAlpha, whichever runs first.
        /// </summary>
        private CanvasGroup canvasGroup;
        /// <summary>
        /// Becomes true once the server reports an enabled background with a URL; from then on
        /// UpdateUI no longer resets the sprite to the default, so the UpdateUI at the end of
        /// loading does not wipe a downloaded or cached background.
        /// </summary>
        private bool hasBackgroundLoaded = false;
        /// <summary>
        /// Fallback sprite captured in Awake, used when no background is configured or a background
        /// download returns nothing.
        /// </summary>
        private Sprite defaultMiniProfileBackgroundSprite;

        /// <summary>
        /// Captures the Inspector sprite before any downloaded one replaces it; Initialize has to
        /// run after Awake, otherwise the fallback is null and UpdateUI sets the sprite to null.
        /// </summary>
        private void Awake()
        {
            if (miniProfileBackgroundImage != null)
            {
                defaultMiniProfileBackgroundSprite = miniProfileBackgroundImage.sprite;
            }
        }

        /// <summary>
        /// Инициализирует участника лобби
        /// </summary>
        public void Initialize(int id, string nickname, string tag = "", Texture2D avatar = null, bool leader = false, float initialAlpha = 1f, bool pendingInvite = false)
        {
            // Every argument after nickname is optional; by default the member has no clan tag, no
            // avatar, is not leader, is fully opaque and is not a pending invite.
            memberId = id;
            memberNickname = nickname;
            clanTag = tag;
            avatarTexture = avatar;
            isLeader = leader;
            currentAlpha = initialAlpha;
            isPendingInvite = pendingInvite;

            Debug.Log($"[LobbyInvite] 📝 LobbyMember.Initialize: ID={id}, alpha={initialAlpha}");
            Debug.Log($"[LobbyInvite]   → nickname='{nickname}' | tag='{tag}' | leader={leader}");

            // Draws what is already known before any request returns, so the name, tag, alpha and
            // leader glow appear at once, and the avatar only if one was passed in.
            UpdateUI();
            // Runs on each Initialize; SetupCardClick clears earlier listeners first, so repeated
            // calls leave a single click handler.
            SetupCardClick();
            
            // Загружаем данные профиля (аватар и фон) через Menu как корутину
            if (Menu.Instance != null)
            {
                // A coroutine owned by Menu is not stopped when this card is destroyed or
                // deactivated, which is why LoadPlayerDataAsync checks this == null before its
                // last step.
                Menu.Instance.StartCoroutine(LoadPlayerDataAsync());
            }
            else
            {
                // Fallback - используем собственную корутину если Menu не готов
                StartCoroutine(LoadPlayerDataAsync());
            }
        }

        /// <summary>
        /// Загружает аватар и фон с сервера
        /// </summary>
        private IEnumerator LoadPlayerDataAsync()
        {
            // Runs two requests one after the other: the profile, for the avatar URL, and then the
            // mini-profile background settings; the second starts whatever the first returned.
            // Image downloads are launched as separate coroutines and not awaited, so their
            // callbacks can land after the final UpdateUI.
            Debug.Log($"[LobbyMember] 🔄 Начинаю загрузку данных для {memberNickname} (ID: {memberId})");
            
            // Загружаем аватар через Node API
            string profileUrl = "https://vps.game.example:8888" + $"/api/users/{memberId}/profile";
            Debug.Log($"[LobbyMember] Requesting profile from Node API: {profileUrl}");
            
            // The using block disposes the request once its response has been read, on the error
            // paths as well.
            using (UnityWebRequest profileWww = UnityWebRequest.Get(profileUrl))
            {
                yield return profileWww.SendWebRequest();
                
                // Any other result, such as a connection or HTTP error, only logs and leaves the
                // avatar as it was.
                if (profileWww.result == UnityWebRequest.Result.Success)
                {
                    // Nothing yields inside this try, since C# forbids yield return in a try that
                    // has a catch; the image download is started as a new coroutine instead, and
                    // JSON errors are caught and logged.
                    try
                    {
                        string response = profileWww.downloadHandler.text;
                        // Math.Min keeps Substring in range for short bodies: a 40-character
                        // response logs all 40, a 500-character one logs the first 100.
                        Debug.Log($"[LobbyMember] 📝 Ответ профиля для {memberId}: {response.Substring(0, Math.Min(100, response.Length))}...");
                        
                        // JsonUtility fills only the profile_image field and ignores other keys; a
                        // missing key leaves it null, which the next check treats like an empty
                        // image.
                        UserProfileData profile = JsonUtility.FromJson<UserProfileData>(response);
                        if (profile != null && !string.IsNullOrEmpty(profile.profile_image))
                        {
                            string avatarUrl = profile.profile_image;
                            Debug.Log($"[LobbyMember] 📥 AVATAR URL для {memberNickname}: {avatarUrl}");
                            
                            // Проверяем кеш
                            if (UnifiedImageCache.TryGetTexture(avatarUrl, out Texture2D cachedTexture, "avatar_"))
                            {
                                Debug.Log($"[LobbyMember] ⚡ Аватар из кеша для {memberNickname}");
                                // Storing the texture in avatarTexture, not just on the RawImage,
                                // lets the closing UpdateUI reapply it.
                                avatarTexture = cachedTexture;
                                if (avatarImage != null)
                                {
                                    avatarImage.texture = cachedTexture;
                                }
                            }
                            else
                            {
                                Debug.Log($"[LobbyMember] 🌐 Загружаю аватар с сервера для {memberNickname} из: {avatarUrl}");
                                
                                // Загружаем напрямую через Unity UnityWebRequest без пользовательского прокси
                                if (Menu.Instance != null)
                                {
                                    // On success the texture becomes avatarTexture, is shown, and
                                    // is cached under the same URL and "avatar_" prefix used for
                                    // the lookup above, so later cards for this URL hit the cache;
                                    // a null texture only logs.
                                    Menu.Instance.StartCoroutine(LoadImageAsync(avatarUrl, (texture) => {
                                        if (texture != null)
                                        {
                                            Debug.Log($"[LobbyMember] ✅ Аватар успешно загружен для {memberNickname} ({texture.width}x{texture.height})");
                                            avatarTexture = texture;
                                            if (avatarImage != null)
                                            {
                                                avatarImage.texture = texture;
                                                Debug.Log($"[LobbyMember] 🖼️  Аватар установлен в UI для {memberNickname}");
                                            }
                                            
                                            // Кешируем
                                            UnifiedImageCache.CacheTexture(avatarUrl, texture, "avatar_");
                                            Debug.Log($"[LobbyMember] 💾 Аватар закеширован для {memberNickname}");
                                        }
                                        else
                                        {
                                            Debug.LogError($"[LobbyMember] ❌ Ошибка загрузки аватара для {memberNickname} - texture is NULL!");
                                        }
                                    }));
                                }
                                else
                                {
                                    // Same callback as the Menu branch, but this component owns
                                    // the download, so it stops if the card is destroyed.
                                    StartCoroutine(LoadImageAsync(avatarUrl, (texture) => {
                                        if (texture != null)
                                        {
                                            Debug.Log($"[LobbyMember] ✅ Аватар успешно загружен для {memberNickname} ({texture.width}x{texture.height})");
                                            avatarTexture = texture;
                                            if (avatarImage != null)
                                            {
                                                avatarImage.texture = texture;
                                                Debug.Log($"[LobbyMember] 🖼️  Аватар установлен в UI для {memberNickname}");
                                            }
                                            
                                            // Кешируем
                                            UnifiedImageCache.CacheTexture(avatarUrl, texture, "avatar_");
                                            Debug.Log($"[LobbyMember] 💾 Аватар закеширован для {memberNickname}");
                                        }
                                        else
                                        {
                                            Debug.LogError($"[LobbyMember] ❌ Ошибка загрузки аватара для {memberNickname} - texture is NULL!");
                                        }
                                    }));
                                }
                            }
                        }
                        else
                        {
                            Debug.LogWarning($"[LobbyMember] ⚠️ Аватар не найден в профиле для {memberId} (profile_image is empty)");
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[LobbyMember] ❌ Ошибка парсинга профиля {memberId}: {e.Message}");
                    }
                }
                else
                {
                    // The background request below still runs after a failed profile request.
                    Debug.LogError($"[LobbyMember] ❌ Ошибка get_user_profile для {memberId}: {profileWww.error}");
            }
        }

            // The background is requested by member id as a query parameter, independently of the
            // profile result.
            string backgroundUrl = "https://vps.game.example:8888" + $"/api/profile-background/mini?userId={memberId}";
            // Загружаем фоны через Node API
            Debug.Log($"[LobbyMember] Отправляю запрос мини-фона на Node API: {backgroundUrl}");
            using (UnityWebRequest profileWww = UnityWebRequest.Get(backgroundUrl))
            {
                // Aborts after 10 seconds; the result is then not Success and the error branch
                // logs it.
                profileWww.timeout = 10;
                
                Debug.Log($"[LobbyMember] ⏳ Начинаю SendWebRequest для фонов...");
                yield return profileWww.SendWebRequest();
                Debug.Log($"[LobbyMember] ✅ SendWebRequest завершился для фонов, result={profileWww.result}");
                
                if (profileWww.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        string response = profileWww.downloadHandler.text;
                        Debug.Log($"[LobbyMember] 📝 Ответ фонов для {memberId}: {response}");
                        
                        UserBackgroundInfo backgroundInfo = JsonUtility.FromJson<UserBackgroundInfo>(response);
                        if (backgroundInfo != null)
                        {
                            // All three conditions are needed: a non-empty URL, fonMINIOn exactly
                            // the string "1", and an image to draw into; for example "0", "true"
                            // or a missing key fall to the default-sprite branch below.
                            if (!string.IsNullOrEmpty(backgroundInfo.fonMINI_url) && backgroundInfo.fonMINIOn == "1" && miniProfileBackgroundImage != null)
                            {
                                miniProfileBackgroundImage.gameObject.SetActive(true);
                                // Set before the image arrives, so a download that fails later is
                                // handled by its own callback rather than by UpdateUI.
                                hasBackgroundLoaded = true;
                                Debug.Log($"[LobbyMember] 📥 Загружаю фон мини-профиля для {memberNickname}: {backgroundInfo.fonMINI_url}");
                                
                                // Проверяем кеш
                                if (UnifiedImageCache.TryGetTexture(backgroundInfo.fonMINI_url, out Texture2D cachedBackgroundTexture, "mini_profile_bg_"))
                                {
                                    Debug.Log($"[LobbyMember] ⚡ Фон мини-профиля из кеша для {memberNickname}");
                                    if (miniProfileBackgroundImage != null)
                                    {
                                        // A new Sprite is built from the cached texture each time
                                        // this branch runs.
                                        miniProfileBackgroundImage.sprite = CreateBackgroundSprite(cachedBackgroundTexture);
                                        miniProfileBackgroundImage.gameObject.SetActive(true);
                                    Debug.Log($"[LobbyMember] ✅ RawImage включена (кеш) для {memberNickname}");
                                    }
                                }
                                else
                                {
                                    Debug.Log($"[LobbyMember] 🌐 Загружаю фон мини-профиля с сервера для {memberNickname}");
                                    
                                    // Загружаем напрямую через Unity UnityWebRequest без пользовательского прокси
                                    if (Menu.Instance != null)
                                    {
                                        // On success the sprite is built from the downloaded
                                        // texture and the texture is cached; on a null texture the
                                        // default sprite is restored so the card still shows a
                                        // background.
                                        Menu.Instance.StartCoroutine(LoadImageAsync(backgroundInfo.fonMINI_url, (texture) => {
                                            if (texture != null && miniProfileBackgroundImage != null)
                                            {
                                                Debug.Log($"[LobbyMember] ✅ Фон мини-профиля загружен для {memberNickname}");
                                                miniProfileBackgroundImage.sprite = CreateBackgroundSprite(texture);
                                                miniProfileBackgroundImage.gameObject.SetActive(true);
                                                
                                                // Кешируем
                                                UnifiedImageCache.CacheTexture(backgroundInfo.fonMINI_url, texture, "mini_profile_bg_");
                                                Debug.Log($"[LobbyMember] 💾 Фон мини-профиля закеширован для {memberNickname}");
                                            }
                                            else
                                            {
                                                if (miniProfileBackgroundImage != null)
                                                {
                                                    miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
                                                    miniProfileBackgroundImage.gameObject.SetActive(true);
                                                }
                                                Debug.LogError($"[LobbyMember] ❌ Ошибка загрузки фона мини-профиля для {memberNickname} - RawImage остаётся выключенной!");
                                            }
                                        }));
                                    }
                                    else
                                    {
                                        // Same handling as the Menu branch, with this component
                                        // owning the download.
                                        StartCoroutine(LoadImageAsync(backgroundInfo.fonMINI_url, (texture) => {
                                            if (texture != null && miniProfileBackgroundImage != null)
                                            {
                                                Debug.Log($"[LobbyMember] ✅ Фон мини-профиля загружен для {memberNickname}");
                                                miniProfileBackgroundImage.sprite = CreateBackgroundSprite(texture);
                                                miniProfileBackgroundImage.gameObject.SetActive(true);
                                                
                                                // Кешируем
                                                UnifiedImageCache.CacheTexture(backgroundInfo.fonMINI_url, texture, "mini_profile_bg_");
                                                Debug.Log($"[LobbyMember] 💾 Фон мини-профиля закеширован для {memberNickname}");
                                            }
                                            else
                                            {
                                                if (miniProfileBackgroundImage != null)
                                                {
                                                    miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
                                                    miniProfileBackgroundImage.gameObject.SetActive(true);
                                                }
                                                Debug.LogError($"[LobbyMember] ❌ Ошибка загрузки фона мини-профиля для {memberNickname} - RawImage остаётся выключенной!");
                                            }
                                        }));
                                    }
                                }
                            }
                            else
                            {
                                // Background switched off or without a URL: the Inspector default
                                // is shown instead.
                                if (miniProfileBackgroundImage != null)
                                {
                                    miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
                                    miniProfileBackgroundImage.gameObject.SetActive(true);
                                }
                                Debug.LogWarning($"[LobbyMember] ⚠️ Фон мини-профиля не установлен для {memberId} (fonMINIOn={backgroundInfo.fonMINIOn}, fonMINI_url={backgroundInfo.fonMINI_url})");
                            }
                        }
                        else
                        {
                            Debug.LogError($"[LobbyMember] ❌ Ошибка парсинга - userBackground == null для {memberId}");
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[LobbyMember] ❌ Ошибка парсинга фонов {memberId}: {e.Message}");
                    }
                }
                else
                {
                    Debug.LogError($"[LobbyMember] ❌ Ошибка get_mini_profile_background для {memberId}: {profileWww.error}");
                }
            }

            // Unity's overloaded equality makes a destroyed component compare equal to null; since
            // the coroutine may be owned by Menu, this stops it from updating a card that no
            // longer exists.
            if (this == null) yield break;
            // Runs again to reapply alpha, name and any avatar taken from the cache; with
            // hasBackgroundLoaded set, the background chosen above is kept.
            UpdateUI();
            Debug.Log($"[LobbyMember] ✅ Загрузка данных завершена для {memberNickname} (ID: {memberId})");
        }

        /// <summary>
        /// Загружает изображение с кешированием
        /// </summary>
        private IEnumerator LoadImageAsync(string url, Action<Texture2D> callback, bool canFail = true)
        {
            // An empty or null URL reports failure at once through a null texture, so callers take
            // their failure branch without sending a request.
            if (string.IsNullOrEmpty(url))
            {
                Debug.LogError($"[LobbyMember] ❌ URL пуст для {memberNickname}");
                callback?.Invoke(null);
                yield break;
            }

            Debug.Log($"[LobbyMember] 🌐 Начинаю загрузку текстуры: {url}");
            
            Texture2D texture = null;
            // Waits for UnifiedImageCache.DownloadUrlCoroutine, which passes its texture out
            // through the lambda; the callback then gets whatever was left in texture, null if
            // nothing was set.
            yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", t => texture = t);
            
            callback?.Invoke(texture);
        }

        /// <summary>
        /// Создает спрайт с высоким качеством для задней подложки
        /// </summary>
        private static Sprite CreateBackgroundSprite(Texture2D texture)
        {
            // Используем полную текстуру для высокого качества
            return Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f)
            );
        }

        /// <summary>
        /// Обновляет UI полями
        /// </summary>
        private void UpdateUI()
        {
            // 🔥 ОТЛАДКА: Подробное логирование
            Debug.Log($"[LobbyMember] 🎯 UpdateUI CALLED: memberNickname='{memberNickname}' (IsNull: {memberNickname == null}, IsEmpty: {string.IsNullOrEmpty(memberNickname)}), memberId={memberId}, clanTag='{clanTag}', alpha={currentAlpha}");
            
            // Инициализируем фон мини-профиля по умолчанию, чтобы RawImage сразу была видна
            if (miniProfileBackgroundImage != null && !hasBackgroundLoaded)
            {
                // Until a background has been configured, the default sprite is reapplied and the
                // image kept active, so the slot shows the default while loading.
                miniProfileBackgroundImage.sprite = defaultMiniProfileBackgroundSprite;
                miniProfileBackgroundImage.gameObject.SetActive(true);
            }
            
            // Подготавливаем CanvasGroup если его нет
            if (canvasGroup == null)
                canvasGroup = GetComponent<CanvasGroup>();
            
            // A CanvasGroup is added when the object has none; its alpha fades the card and all of
            // its child graphics together.
            if (canvasGroup == null)
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            
            // ✅ Применяем текущую alpha
            canvasGroup.alpha = currentAlpha;
            
            Debug.Log($"[LobbyMember] 👁️ Set alpha={currentAlpha} for {memberNickname}");
            
            // Обновляем ник и клан обычным текстом
            if (nameText != null)
            {
                // A null or empty nickname is shown as "Unknown".
                string displayName = string.IsNullOrEmpty(memberNickname) ? "Unknown" : memberNickname;
                
                if (string.IsNullOrEmpty(clanTag))
                {
                    nameText.text = displayName;
                    Debug.Log($"[LobbyMember] 🏷️  SET NICKNAME: '{displayName}' → nameText.text='{nameText.text}'");
                }
                else
                {
                    // Rich text greys out the tag: tag "ABC" and nickname "Bob" give
                    // "<color=#ADADAD>[ABC]</color> Bob", which shows colour only if the Text has
                    // rich text enabled.
                    nameText.text = $"<color=#ADADAD>[{clanTag}]</color> {displayName}";
                    Debug.Log($"[LobbyMember] 🏷️  SET NICKNAME WITH TAG: [{clanTag}] {displayName} → nameText.text='{nameText.text}'");
                }
            }
            else
            {
                Debug.LogWarning($"[LobbyMember] ⚠️ nameText is NULL!");
            }
            
            // Обновляем аватар - осетаемся только если текстура уже загружена.
            if (avatarImage != null && avatarTexture != null)
            {
                // The RawImage is written only when a texture exists, so whatever it already shows
                // stays until an avatar loads.
                avatarImage.texture = avatarTexture;
                Debug.Log($"[LobbyMember] 🖼️  Avatar set for {memberNickname}");
            }
            else if (avatarImage == null)
            {
                Debug.LogWarning($"[LobbyMember] ⚠️ avatarImage is NULL!");
            }
            else
            {
                Debug.Log($"[LobbyMember] ⏳ Waiting for avatar for {memberNickname}");
            }
            // Если avatarTexture есть - остается таким. Если null - ждем загрузку.
            
            // Свечение показываем только для лидера
            if (leaderLobbyGlow != null)
            {
                // The glow follows isLeader on every update, so a member who is no longer leader
                // loses it the next time this runs.
                leaderLobbyGlow.enabled = isLeader; // Показываем только для лидера
                if (isLeader) {
                    Debug.Log($"[LobbyMember] 👑 Leader glow enabled for {memberNickname}");
                }
            }

            Debug.Log($"✅ Участник UI обновлен: {memberNickname} (ID: {memberId}) | Лидер: {isLeader} | Клан: {clanTag} | Alpha: {currentAlpha}");
        }

        /// <summary>
        /// Помечает участника как лидера лобби
        /// </summary>
        public void SetAsLeader(bool leader)
        {
            // Updates the flag and the glow directly without a full UpdateUI, so name, alpha and
            // background stay untouched.
            isLeader = leader;
            if (leaderLobbyGlow != null)
                leaderLobbyGlow.enabled = isLeader; // Показываем/скрываем свечение
            
            Debug.Log($"🔔 {memberNickname} статус лидера: {isLeader}");
        }

        /// <summary>
        /// Проверяет, является ли это приглашённым участником
        /// </summary>
        public bool IsPendingInvite()
        {
            return isPendingInvite;
        }

        // ==================== POPUP МЕНЮ ====================

        private FriendPopupMenu currentPopup;

        /// <summary>
        /// Reuses a Button already on the card or adds one. RemoveAllListeners clears only
        /// listeners added from code, not ones set in the Inspector, and keeps a second Initialize
        /// from adding a second handler.
        /// </summary>
        private void SetupCardClick()
        {
            Button btn = GetComponent<Button>();
            if (btn == null)
            {
                btn = gameObject.AddComponent<Button>();
            }
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(OnCardClicked);
        }

        /// <summary>
        /// Клик на карточку — показывает popup меню как в списке друзей
        /// </summary>
        public void OnCardClicked()
        {
            // The popup reuses the friends list's prefab, canvas and blocker; without the
            // controller, prefab or canvas the click only logs a warning.
            FriendsController friends = FriendsController.Instance;
            if (friends == null || friends.friendPopupMenuPrefab == null || friends.popupCanvas == null)
            {
                Debug.LogWarning("[LobbyMember] Friends popup не настроен");
                return;
            }

            // Works as a toggle: a click while this card's popup is open closes it. If the popup
            // was destroyed elsewhere, Unity's null check treats the reference as null and a new
            // one opens.
            if (currentPopup != null)
            {
                Destroy(currentPopup.gameObject);
                currentPopup = null;
                return;
            }

            currentPopup = Instantiate(friends.friendPopupMenuPrefab, friends.popupCanvas.transform);
            currentPopup.friendsReference = friends;
            // As the last sibling the popup draws above everything else on the canvas.
            currentPopup.transform.SetAsLastSibling();

            if (friends.popupBlocker != null)
            {
                friends.popupBlocker.gameObject.SetActive(true);
                // Puts the blocker directly beneath the popup in draw order: with the popup at
                // index 5 the blocker moves to index 4.
                friends.popupBlocker.transform.SetSiblingIndex(currentPopup.transform.GetSiblingIndex() - 1);
            }

            // The profile action is always offered; it opens the member's profile through Menu
            // using the stored id and nickname.
            currentPopup.AddButton("Посмотреть профиль", () =>
            {
                if (Menu.Instance != null)
                {
                    Menu.Instance.ShowFriendProfile(memberId, memberNickname);
                }
            });

            // Cancelling is offered only for a card that is still a pending invite and only while
            // Menu reports IsLobbyLeader.
            if (isPendingInvite && Menu.Instance != null && Menu.Instance.IsLobbyLeader)
            {
                currentPopup.AddButton("Отменить приглашение", () =>
                {
                    if (Menu.Instance != null)
                    {
                        Menu.Instance.CancelLobbyInviteForPlayer(memberId);
                    }
                });
            }
        }

        /// <summary>
        /// Получает ID участника
        /// </summary>
        public int GetMemberId()
        {
            return memberId;
        }

        /// <summary>
        /// Получает никнейм участника
        /// </summary>
        public string GetNickname()
        {
            return memberNickname;
        }

        /// <summary>
        /// Получает клан участника
        /// </summary>
        public string GetClanTag()
        {
            return clanTag;
        }

        /// <summary>
        /// Проверяет, является ли участник лидером
        /// </summary>
        public bool IsLeader()
        {
            return isLeader;
        }

        /// <summary>
        /// Устанавливает цвет фона
        /// </summary>
        public void SetBackgroundColor(Color color)
        {
            // The colour tints the image: the sprite's pixels are multiplied by it, so white
            // leaves them unchanged.
            if (miniProfileBackgroundImage != null)
                miniProfileBackgroundImage.color = color;
        }

        /// <summary>
        /// Устанавливает alpha значение для затемнения
        /// </summary>
        public void SetAlpha(float alpha)
        {
            // Stores the value so a later UpdateUI applies the same alpha; for example 0.5 shows
            // the card and its children at half opacity.
            currentAlpha = alpha;
            
            // ✅ Используем CanvasGroup для безопасного управления прозрачностью
            if (canvasGroup == null)
                canvasGroup = GetComponent<CanvasGroup>();
            
            if (canvasGroup == null)
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            
            canvasGroup.alpha = alpha;
            
            Debug.Log($"[LobbyInvite] 👁️ SetAlpha for {memberNickname}: {alpha}");
        }

        /// <summary>
        /// Получает текущий alpha
        /// </summary>
        public float GetAlpha()
        {
            return currentAlpha;
        }

        /// <summary>
        /// Shapes for JsonUtility; field names must match the JSON keys exactly, including case.
        /// </summary>
        [Serializable]
        public class UserBackgroundInfo
        {
            /// <summary>
            /// Kept as a string; only the value "1" turns the background on.
            /// </summary>
            public string fonMINIOn;
            public string fonMINI_url;
        }

        [Serializable]
        public class UserProfileData
        {
            public string profile_image;
        }
    }
}
