/*
 * Shows a timed panel describing who killed the local player: nickname, ID, clan, damage numbers,
 * media badge, avatar, mini background and weapon, plus a separate death portrait with its own
 * three-second timer. Data comes either from the caller through Show or from a profile fetched by
 * OnPlayerKilled, and slow parts (avatar, background, media flag) load in coroutines that finish
 * later. Each hide bumps panelSerial, and every coroutine compares the serial it captured, so
 * results for an earlier killer are dropped. Coroutines run on an optional host so they can
 * outlive deactivation of this object.
 */
using System.Collections;
using TallaFen.TS.Accounts;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Profile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class KillerPanelUI : MonoBehaviour
    {
        [SerializeField] private Text nicknameText;
        [SerializeField] private Image mediaBadgeImage;
        [SerializeField] private Image avatarImage;
        [SerializeField] private Text idText;
        [SerializeField] private Text clanText;
        [SerializeField] private Text damageDealtText;
        [SerializeField] private Text damageReceivedText;
        [SerializeField] private Image miniBackgroundImage;
        [SerializeField] private Image weaponIconImage;
        [SerializeField] private Text weaponNameText;
        [SerializeField] private Image weaponRarityColorImage;
        /// <summary>
        /// Optional; ShowDeathPortrait only logs a warning and discards the texture when this is
        /// unassigned.
        /// </summary>
        [SerializeField] private RawImage deathPortraitImage;

        /// <summary>
        /// Pending auto-hide of the panel; stopped by HidePanelOnly and cleared by HideAfterDelay
        /// when it fires.
        /// </summary>
        private Coroutine hideRoutine;
        private Coroutine portraitHideRoutine;
        /// <summary>
        /// Generation counter, raised by every HidePanelOnly; coroutines started by a Show hold the
        /// value read right after that hide and quit when it no longer matches.
        /// </summary>
        private int panelSerial;
        /// <summary>
        /// Texture owned by this panel while shown: ClearDeathPortrait destroys it, so callers must
        /// not reuse it after ShowDeathPortrait.
        /// </summary>
        private Texture2D portraitTexture;
        /// <summary>
        /// Absolute Time.time at which the portrait should vanish, kept so OnEnable can restart the
        /// timer with only the time left.
        /// </summary>
        private float portraitHideTime;
        /// <summary>
        /// When set, coroutines run on this host instead of the panel, so they keep running while
        /// the panel object is inactive.
        /// </summary>
        private MonoBehaviour coroutineHost;

        /// <summary>
        /// False when a parent is inactive even if this object itself is active, unlike
        /// IsPanelActiveSelf.
        /// </summary>
        public bool IsVisible => gameObject.activeInHierarchy;
        public bool IsPanelActiveSelf => gameObject.activeSelf;

        /// <summary>
        /// Only toggles the object; the serial and any pending hide timer are left alone, so a
        /// running auto-hide can still close the panel later.
        /// </summary>
        public void SetPanelVisible(bool visible)
        {
            if (gameObject.activeSelf != visible)
                gameObject.SetActive(visible);
        }

        public void SetCoroutineHost(MonoBehaviour host)
        {
            coroutineHost = host;
        }

        public void Show(
            string nickname,
            int killerId,
            string avatarUrl,
            string clanTag,
            int damageToKiller,
            int damageFromKiller,
            string miniBackgroundUrl,
            int miniBackgroundEnabled,
            int weaponId,
            string weaponName,
            int weaponSkinId,
            MultiplayerPlayer killerPlayer,
            float autoHideSeconds)
        {
            // Hiding first raises the serial and cancels the old timer, so loads still in flight
            // from a previous kill cannot write into this one.
            HidePanelOnly();

            int currentSerial = panelSerial;
            // Activation must come before any StartPanelCoroutine call, because without a host the
            // coroutines run on this object, which cannot start them while inactive.
            gameObject.SetActive(true);

            // Without a player object, a neutral gray team colour and a plain white nickname are
            // used.
            string teamHex = killerPlayer != null
                ? DevModAppearance.GetTeamHex(killerPlayer.GetTeam())
                : "#CCCCCC";

            if (nicknameText != null)
            {
                nicknameText.text = killerPlayer != null
                    ? DevModAppearance.FormatNickRichText(killerPlayer, nickname, teamHex)
                    : $"<color=#ffffff>{nickname}</color>";
            }

            if (idText != null)
            {
                idText.supportRichText = true;
                // The display ID from DevModAppearance wins; the numeric killer ID is the fallback
                // when it returns null or there is no player.
                string killerIdText = killerPlayer != null
                    ? DevModAppearance.GetDisplayIdText(killerPlayer) ?? killerId.ToString()
                    : killerId.ToString();
                idText.text = DevModAppearance.FormatIdLabelRichText(killerPlayer, killerIdText, teamHex);
                idText.color = Color.white;
            }

            if (clanText != null)
                clanText.text = FormatClanTag(clanTag);

            if (damageDealtText != null)
                damageDealtText.text = damageFromKiller.ToString();

            if (damageReceivedText != null)
                damageReceivedText.text = damageToKiller.ToString();

            // The badge is hidden first and then set from local data by ApplyCachedMediaState;
            // LoadMediaProfile may correct it again when the server answers.
            if (mediaBadgeImage != null)
                mediaBadgeImage.gameObject.SetActive(false);

            ApplyCachedMediaState(killerId, killerPlayer);
            // IDs of zero or below skip the server query, leaving only the locally derived media
            // state.
            if (killerId > 0)
                StartPanelCoroutine(LoadMediaProfile(killerId, currentSerial, clanTag));

            ShowAvatar(avatarUrl, killerId, currentSerial);
            ShowMiniBackground(miniBackgroundUrl, miniBackgroundEnabled, currentSerial);
            ShowWeapon(weaponId, weaponName, weaponSkinId);
            RebuildLayout();

            // A zero or negative delay leaves the panel up until something hides it.
            if (autoHideSeconds > 0f)
                hideRoutine = StartPanelCoroutine(HideAfterDelay(autoHideSeconds, currentSerial));
        }

        /// <summary>
        /// Short form for when only identity is known: no clan, zero damage, no background,
        /// weaponId -1 so the weapon area is blanked, no player object, and a three-second
        /// auto-hide.
        /// </summary>
        public void Show(string nickname, int killerId, string avatarUrl)
        {
            Show(
                nickname,
                killerId,
                avatarUrl,
                string.Empty,
                0,
                0,
                string.Empty,
                0,
                -1,
                string.Empty,
                -1,
                null,
                3f);
        }

        /// <summary>
        /// Fills the panel from a fetched profile; the damage fields, background and weapon are
        /// blanked because a profile carries none of them, and the panel closes after a fixed two
        /// seconds.
        /// </summary>
        public void ShowLegacyProfile(PlayerProfile profile)
        {
            if (profile == null) return;

            HidePanelOnly();
            int currentSerial = panelSerial;
            gameObject.SetActive(true);

            if (nicknameText != null)
                nicknameText.text = profile.nickname;

            if (idText != null)
                idText.text = profile.id.ToString();

            // Only the exact value 1 shows the badge.
            if (mediaBadgeImage != null)
                mediaBadgeImage.gameObject.SetActive(profile.is_media == 1);

            if (clanText != null)
                clanText.text = FormatClanTag(profile.clan_tag);

            if (damageDealtText != null)
                damageDealtText.text = string.Empty;

            if (damageReceivedText != null)
                damageReceivedText.text = string.Empty;

            ShowMiniBackground(string.Empty, 0, currentSerial);
            ShowWeapon(-1, string.Empty, -1);
            ShowAvatar(profile.profile_image, profile.id, currentSerial, profile.avatar_version);
            RebuildLayout();
            hideRoutine = StartPanelCoroutine(HideAfterDelay(2f, currentSerial));
        }

        /// <summary>
        /// Requires ProfileManager to exist; the profile is then fetched by LoadLegacyProfile,
        /// which calls ShowLegacyProfile on success.
        /// </summary>
        public void OnPlayerKilled(int killerId)
        {
            if (ProfileManager.instance == null)
            {
                Debug.LogError("[KillerPanelUI] Не найден ProfileManager.");
                return;
            }

            StartPanelCoroutine(LoadLegacyProfile(killerId));
        }

        /// <summary>
        /// Raising the serial here is what invalidates every coroutine started by earlier Show
        /// calls, including ones already past their download.
        /// </summary>
        public void HidePanelOnly()
        {
            panelSerial++;
            if (hideRoutine != null)
            {
                StopPanelCoroutine(hideRoutine);
                hideRoutine = null;
            }

            if (gameObject.activeSelf)
                gameObject.SetActive(false);
        }

        /// <summary>
        /// Hides the panel and the death portrait together; HidePanelOnly alone leaves the portrait
        /// state in place.
        /// </summary>
        public void HideImmediate()
        {
            HidePanelOnly();
            HideDeathPortraitImmediate();
        }

        /// <summary>
        /// Any earlier portrait is cleared and destroyed first, so only one texture is owned at a
        /// time, and a rejected texture is destroyed here too.
        /// </summary>
        public void ShowDeathPortrait(Texture2D portrait)
        {
            HideDeathPortraitImmediate();

            if (portrait == null || deathPortraitImage == null)
            {
                if (portrait != null)
                    Destroy(portrait);

                if (deathPortraitImage == null)
                    Debug.LogWarning("[KillerPanelUI] Не назначено изображение портрета убийцы.");

                return;
            }

            // The portrait needs the panel object active to be seen, so a hidden panel is
            // reactivated here without raising the serial.
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);

            portraitTexture = portrait;
            deathPortraitImage.texture = portrait;
            // Not a raycast target, so the portrait never blocks clicks on the UI; placing it
            // first among siblings draws it beneath them.
            deathPortraitImage.raycastTarget = false;
            deathPortraitImage.color = Color.white;
            if (!deathPortraitImage.gameObject.activeSelf)
                deathPortraitImage.gameObject.SetActive(true);
            deathPortraitImage.transform.SetAsFirstSibling();
            portraitHideTime = Time.time + 3f;
            portraitHideRoutine = StartPanelCoroutine(HideDeathPortraitAfterDelay(3f));
        }

        public void HideDeathPortraitImmediate()
        {
            if (portraitHideRoutine != null)
            {
                StopPanelCoroutine(portraitHideRoutine);
                portraitHideRoutine = null;
            }
            ClearDeathPortrait();
        }

        /// <summary>
        /// A cached sprite is used at once; otherwise a default placeholder is shown while a
        /// download runs, and with neither a positive ID nor a URL the placeholder is final.
        /// </summary>
        private void ShowAvatar(
            string url,
            int userId,
            int currentSerial,
            int version = 0)
        {
            if (avatarImage == null)
                return;

            if (userId > 0 &&
                UnifiedImageCache.TryGetAvatarSprite(userId, version, url, out Sprite cached) &&
                cached != null)
            {
                avatarImage.sprite = cached;
                avatarImage.preserveAspect = true;
                return;
            }

            if (userId > 0 || !string.IsNullOrEmpty(url))
            {
                avatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
                avatarImage.preserveAspect = true;
                StartPanelCoroutine(LoadAvatar(url, userId, version, currentSerial));
            }
            else
            {
                avatarImage.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
                avatarImage.preserveAspect = true;
            }
        }

        /// <summary>
        /// Positive IDs download through the avatar path keyed by ID and version; otherwise the
        /// plain URL is fetched under the avatar_ prefix.
        /// </summary>
        private IEnumerator LoadAvatar(
            string url,
            int userId,
            int version,
            int currentSerial)
        {
            Texture2D texture = null;

            if (userId > 0)
            {
                yield return UnifiedImageCache.DownloadAvatarCoroutine(
                    userId,
                    version,
                    url,
                    result => texture = result);
            }
            else
            {
                yield return UnifiedImageCache.DownloadUrlCoroutine(
                    url,
                    "avatar_",
                    result => texture = result);
            }

            // Discards the result when the panel was hidden or reshown during the download.
            if (currentSerial != panelSerial || avatarImage == null)
                yield break;

            // The downloaded texture is not used directly: the sprite is read back from the cache,
            // falling back to the default when nothing usable comes back.
            avatarImage.sprite = texture != null
                ? GetCachedAvatarSprite(userId, version, url)
                : UnifiedImageCache.GetDefaultAvatarSprite();
            avatarImage.preserveAspect = true;
        }

        private void ShowMiniBackground(string url, int enabled, int currentSerial)
        {
            if (miniBackgroundImage == null)
                return;

            // The image is reset to a transparent, sprite-less state so a previous killer's
            // background never lingers when the new one is off or still loading.
            miniBackgroundImage.enabled = true;
            miniBackgroundImage.sprite = null;
            miniBackgroundImage.preserveAspect = false;
            miniBackgroundImage.color = Color.clear;

            // Only an enabled flag of exactly 1 with a non-empty URL shows a background.
            if (enabled != 1 || string.IsNullOrEmpty(url))
                return;

            if (UnifiedImageCache.TryGetSprite(url, out Sprite cached, "mini_profile_bg_") && cached != null)
            {
                miniBackgroundImage.sprite = cached;
                miniBackgroundImage.color = Color.white;
                return;
            }

            StartPanelCoroutine(LoadMiniBackground(url, currentSerial));
        }

        private IEnumerator LoadMiniBackground(string url, int currentSerial)
        {
            Sprite loaded = null;
            yield return UnifiedImageCache.DownloadUrlSpriteCoroutine(
                url,
                "mini_profile_bg_",
                sprite => loaded = sprite);

            if (currentSerial != panelSerial || miniBackgroundImage == null)
                yield break;

            if (loaded == null)
            {
                Debug.LogWarning($"[KillerPanelUI] Не удалось загрузить мини-фон убийцы: {url}");
                yield break;
            }

            miniBackgroundImage.enabled = true;
            miniBackgroundImage.sprite = loaded;
            miniBackgroundImage.color = Color.white;
            miniBackgroundImage.preserveAspect = false;
        }

        /// <summary>
        /// The skin, when found, decides icon, rarity and name, e.g. weapon AK with skin Gold gives
        /// AK "Gold"; without a skin the weapon's own icon and name are used and the rarity strip
        /// falls back to a translucent gray.
        /// </summary>
        private void ShowWeapon(int weaponId, string suppliedWeaponName, int skinId)
        {
            Sprite icon = null;
            string weaponName = suppliedWeaponName ?? string.Empty;
            string displayName = string.Empty;
            Rarity? rarity = null;
            Weapon weapon = null;
            GameManager gm = GameManager.instance;
            // Bounds are checked so a negative ID (the "no weapon" value) or one past the array
            // skips the lookup.
            if (gm != null && gm.AllGameWeapons != null &&
                weaponId >= 0 && weaponId < gm.AllGameWeapons.Length)
            {
                weapon = gm.AllGameWeapons[weaponId];
                if (weapon != null && string.IsNullOrEmpty(weaponName))
                    weaponName = weapon.WeaponName;
            }

            Skin skin = Inventory.instance != null && skinId >= 0
                ? Inventory.instance.GetSkinById(skinId)
                : null;

            if (skin != null)
            {
                icon = skin.icon;
                rarity = skin.rarity;
                displayName = weaponName + " \"" + skin.name + "\"";
            }
            else
            {
                displayName = weaponName;
                if (weapon != null)
                {
                    icon = weapon.WeaponIcon;
                    if (string.IsNullOrEmpty(displayName))
                        displayName = weapon.WeaponName;
                }
            }

            // A negative weaponId clears the icon and name even when a skin was found.
            if (weaponIconImage != null)
                weaponIconImage.sprite = weaponId >= 0 ? icon : null;

            if (weaponNameText != null)
                weaponNameText.text = weaponId >= 0 ? displayName : string.Empty;

            if (weaponRarityColorImage != null)
            {
                weaponRarityColorImage.color = rarity.HasValue
                    ? RarityColors.For(rarity.Value)
                    : new Color(0.7f, 0.7f, 0.7f, 0.5f);
            }
        }

        /// <summary>
        /// Starts from the player's custom properties; when the killer is the local user, the
        /// locally held profile overrides that.
        /// </summary>
        private void ApplyCachedMediaState(int killerId, MultiplayerPlayer killerPlayer)
        {
            bool isMedia = IsMediaPlayer(killerPlayer);
            if (ProfileManager.instance != null && ProfileManager.instance.userId == killerId)
            {
                PlayerProfile own = ProfileManager.instance.GetPlayerProfile(killerId);
                if (own != null)
                    isMedia = own.is_media == 1;
            }

            if (mediaBadgeImage != null)
                mediaBadgeImage.gameObject.SetActive(isMedia);
        }

        /// <summary>
        /// Asks the server for the killer's media flag and, when no clan tag was supplied, fills
        /// the clan from the room's player data; each step after the request aborts on a stale
        /// serial, a failed request, unparseable JSON or a reply for another user ID.
        /// </summary>
        private IEnumerator LoadMediaProfile(
            int killerId,
            int currentSerial,
            string fallbackClanTag)
        {
            WWWForm form = new WWWForm();
            form.AddField("userId", killerId.ToString());

            string base_url = ProfileManager.instance != null ? ProfileManager.instance.serverUrl : "https://game.example/TS/";
            string url = base_url + "get_avatar_map.php";
            using (UnityWebRequest request = UnityWebRequest.Post(
                       url, form))
            {
                yield return request.SendWebRequest();

                if (currentSerial != panelSerial)
                    yield break;

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning(
                        $"[KillerPanelUI] Не удалось загрузить профиль убийцы {killerId}: {request.error}");
                    yield break;
                }

                KillerProfileResponse response;
                try
                {
                    response = JsonUtility.FromJson<KillerProfileResponse>(
                        request.downloadHandler.text);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning(
                        $"[KillerPanelUI] Некорректный ответ профиля убийцы {killerId}: {e.Message}");
                    yield break;
                }

                // A reply for a different user is ignored so it cannot mark the wrong killer.
                if (response == null || response.userId != killerId)
                {
                    Debug.LogWarning(
                        $"[KillerPanelUI] Ответ профиля не соответствует убийце {killerId}.");
                    yield break;
                }

                if (mediaBadgeImage != null)
                    mediaBadgeImage.gameObject.SetActive(response.is_media == 1);

                if (clanText != null && string.IsNullOrEmpty(fallbackClanTag))
                {
                    MultiplayerPlayer player = FindPlayerById(killerId);
                    clanText.text = FormatClanTag(
                        InGameUI.GetClanTagFromPhotonPlayer(player));
                }

                RebuildLayout();
            }
        }

        /// <summary>
        /// Any failure ends with an error log and leaves the panel untouched; on success
        /// ShowLegacyProfile takes over, including its own serial handling.
        /// </summary>
        private IEnumerator LoadLegacyProfile(int killerId)
        {
            string url = "https://vps.game.example:8888" + $"/api/users/{killerId}/profile";

            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("[KillerPanelUI] Не удалось загрузить профиль убийцы: " + request.error);
                    yield break;
                }

                PlayerProfile profile;
                try
                {
                    profile = JsonUtility.FromJson<PlayerProfile>(request.downloadHandler.text);
                }
                catch (System.Exception e)
                {
                    Debug.LogError("[KillerPanelUI] Не удалось разобрать профиль убийцы: " + e.Message);
                    yield break;
                }

                if (profile == null)
                {
                    Debug.LogError("[KillerPanelUI] Сервер вернул пустой профиль убийцы.");
                    yield break;
                }

                ShowLegacyProfile(profile);
            }
        }

        private IEnumerator HideAfterDelay(float delay, int currentSerial)
        {
            yield return new WaitForSeconds(delay);

            // A timer from an earlier Show must not close the panel opened by a later one.
            if (currentSerial != panelSerial)
                yield break;

            hideRoutine = null;
            gameObject.SetActive(false);
        }

        private IEnumerator HideDeathPortraitAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            // The reference is cleared before the call so HideDeathPortraitImmediate does not stop
            // the coroutine that is running it.
            portraitHideRoutine = null;
            HideDeathPortraitImmediate();
        }

        /// <summary>
        /// Rebuilds the layout under the nickname's parent at once so resized texts are laid out in
        /// the same frame; nothing is done when nicknameText is unassigned.
        /// </summary>
        private void RebuildLayout()
        {
            if (nicknameText == null)
                return;

            RectTransform root = nicknameText.rectTransform.parent as RectTransform;
            if (root != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(root);
            Canvas.ForceUpdateCanvases();
        }

        private static string FormatClanTag(string clanTag)
        {
            return string.IsNullOrEmpty(clanTag) ? string.Empty : $"<color=#adadad>[{clanTag}]</color>";
        }

        /// <summary>
        /// Reads is_media, then isMedia; a bool is used as is, otherwise only "1" or a
        /// case-insensitive "true" count, so an int 1 or the string "True" yield true and 0 or a
        /// missing key yield false.
        /// </summary>
        private static bool IsMediaPlayer(MultiplayerPlayer player)
        {
            if (player?.CustomProperties == null)
                return false;

            object value = player.CustomProperties.ContainsKey("is_media") ? player.CustomProperties["is_media"] :
                player.CustomProperties.ContainsKey("isMedia") ? player.CustomProperties["isMedia"] : null;
            if (value is bool boolValue)
                return boolValue;

            return value != null && (value.ToString() == "1" || value.ToString().Equals("true", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns null when offline or when no listed player has the ID.
        /// </summary>
        private static MultiplayerPlayer FindPlayerById(int playerId)
        {
            if (!MultiplayerNetwork.connected)
                return null;

            foreach (MultiplayerPlayer player in MultiplayerNetwork.playerList)
            {
                if (player != null && player.ID == playerId)
                    return player;
            }

            return null;
        }

        /// <summary>
        /// Tries the avatar entry keyed by ID and version, then the URL entry under the avatar_
        /// prefix, and finally the default sprite.
        /// </summary>
        private static Sprite GetCachedAvatarSprite(int userId, int version, string url)
        {
            if (userId > 0 && UnifiedImageCache.TryGetAvatarSprite(userId, version, url, out var avatarSprite))
                return avatarSprite;
            if (UnifiedImageCache.TryGetSprite(url, out var sprite, "avatar_"))
                return sprite;
            return UnifiedImageCache.GetDefaultAvatarSprite();
        }

        /// <summary>
        /// Stopping must go through StopPanelCoroutine so the stop reaches the same owner that
        /// started the routine.
        /// </summary>
        private Coroutine StartPanelCoroutine(IEnumerator routine)
        {
            return (coroutineHost != null ? coroutineHost : this).StartCoroutine(routine);
        }

        private void StopPanelCoroutine(Coroutine routine)
        {
            (coroutineHost != null ? coroutineHost : this).StopCoroutine(routine);
        }

        private void OnEnable()
        {
            // Without a host, deactivation ended the portrait timer; resume it with the time left.
            if (coroutineHost != null || portraitTexture == null)
                return;

            portraitHideRoutine = null;
            float remaining = portraitHideTime - Time.time;
            if (remaining <= 0f)
                HideDeathPortraitImmediate();
            else
                portraitHideRoutine = StartPanelCoroutine(HideDeathPortraitAfterDelay(remaining));
        }

        private void OnDestroy()
        {
            ClearDeathPortrait();
        }

        /// <summary>
        /// Also runs on destroy so an owned portrait texture is not left behind.
        /// </summary>
        private void ClearDeathPortrait()
        {
            if (deathPortraitImage != null)
            {
                deathPortraitImage.texture = null;
                deathPortraitImage.gameObject.SetActive(false);
            }

            if (portraitTexture != null)
            {
                Destroy(portraitTexture);
                portraitTexture = null;
            }
        }

        /// <summary>
        /// Parsed by JsonUtility, which fills fields by matching names; only these two values are
        /// read.
        /// </summary>
        [System.Serializable]
        private sealed class KillerProfileResponse
        {
            public int userId;
            public int is_media;
        }
    }
}
