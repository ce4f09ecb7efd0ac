/*
 * Drives a small player card made of an avatar image and an HP fill bar; the bar is shown only
 * when the card's team matches the local player's team from MultiplayerNetwork.player. Initialize
 * records the id, team and starting sprite, UpdateTeammateStatus re-checks the team match, and
 * UpdateHP fills and colours the bar. ShowDeadSprite and RestoreAvatar swap between a death sprite
 * and the remembered living sprite. Custom avatars arrive through SetAvatarSprite and the
 * loaded-key methods, and a death sprite stays on screen until RestoreAvatar. Avatar visibility is
 * handled through image alpha, not by deactivating objects.
 */
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class PlayerPreviewCard : MonoBehaviour
    {
        // ==================== ИНСПЕКТОРНЫЕ ПОЛЯ ====================

        [SerializeField] private Image avatarImage;
        [SerializeField] private Image hpFillImage;

        /// <summary>
        /// -1 until Initialize assigns an id.
        /// </summary>
        private int playerId = -1;
        private MultiplayerTeams.Team playerTeam;
        private bool isTeammate;
        private Sprite originalAvatar;  // для сохранения оригинального спрайта
        /// <summary>
        /// Sprite RestoreAvatar brings back; ShowDeadSprite refreshes it from whatever the image
        /// shows just before the swap.
        /// </summary>
        private Sprite aliveAvatarSprite;
        /// <summary>
        /// True between ShowDeadSprite and RestoreAvatar; while set, SetAvatarSprite records the
        /// new sprite but does not display it.
        /// </summary>
        private bool showingDeadSprite;
        /// <summary>Ключ прогрузки</summary>
        private string _loadedAvatarKey = "";

        // ==================== ИНИТИАЛИЗАЦИЯ ====================

        private void OnEnable()
        {
            // ✅ Найдём AvatarIconPlayer если он не назначен
            if (avatarImage == null)
            {
                // Falls back to this object's own Image, then to the first Image found by
                // searching this object and its active children.
                avatarImage = GetComponent<Image>();
                if (avatarImage == null)
                {
                    avatarImage = GetComponentInChildren<Image>();
                }
            }

            // ✅ Найдём HPFill если он не назначен
            if (hpFillImage == null)
            {
                // The search covers this object and inactive children and returns the first Image
                // found.
                hpFillImage = GetComponentInChildren<Image>(true);
            }
        }

        public void Initialize(int id, MultiplayerPlayer player, MultiplayerTeams.Team team, Sprite avatar)
        {
            // Both sprite fields start as the given avatar, so RestoreAvatar has something to
            // return to before any custom avatar arrives.
            playerId = id;
            playerTeam = team;
            originalAvatar = avatar;
            aliveAvatarSprite = avatar;
            showingDeadSprite = false;

            MultiplayerPlayer myPlayer = MultiplayerNetwork.player;
            // Without a local player the id, team and sprite fields are still stored, but the
            // image, HP bar and activation steps are skipped.
            if (myPlayer == null)
            {
                Debug.LogError("[PLAYERCARDMINI] ❌ myPlayer = null!");
                return;
            }

            // ✅ Найдём HPFill на полной инициализации
            if (hpFillImage == null)
            {
                hpFillImage = this.gameObject.GetComponentInChildren<Image>(true);
            }

            MultiplayerTeams.Team myTeam = myPlayer.GetTeam();
            // Compared against the local player's team at this moment; UpdateTeammateStatus
            // re-runs the check when either team changes.
            isTeammate = (team == myTeam);

            // Устанавливаем аватар
            if (avatarImage != null)
            {
                if (avatar != null)
                {
                    avatarImage.sprite = avatar;
                    SetAvatarVisible(true);
                }
                else
                {
                    // Аватарка ещё не загружена — скрываем, включим когда загрузится
                    SetAvatarVisible(false);
                }
            }

            if (hpFillImage != null)
            {
                // Союзникам — шкалу HP сразу, врагам — скрываем (до обновления через UpdateTeammateStatus)
                hpFillImage.gameObject.SetActive(isTeammate);

                // Заполняем только если союзник
                if (isTeammate)
                {
                    hpFillImage.fillAmount = 1f;
                    hpFillImage.color = new Color(0, 1, 0, 1f);
                }
            }
            else
            {
                Debug.LogError("[PLAYERCARDMINI] ❌ hpFillImage = null!");
            }

            // Включаем карточку
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Пересчитывает команду карточки по текущему состоянию MultiplayerPlayer и обновляет HP-бар.
        /// Вызывается при смене команды игрока или «узнавании» свой/чужой.
        /// </summary>
        public void UpdateTeammateStatus()
        {
            MultiplayerPlayer myPlayer = MultiplayerNetwork.player;
            if (myPlayer == null) return;

            MultiplayerTeams.Team myTeam = myPlayer.GetTeam();
            bool nowTeammate = (playerTeam == myTeam);

            // The bar changes only when the status flips, so a repeated call does not reset a
            // teammate's partial HP to full.
            if (nowTeammate != isTeammate)
            {
                isTeammate = nowTeammate;
                if (hpFillImage != null)
                {
                    hpFillImage.gameObject.SetActive(isTeammate);
                    if (isTeammate)
                    {
                        hpFillImage.fillAmount = 1f;
                        hpFillImage.color = new Color(0, 1, 0, 1f);
                    }
                }
            }
        }

        /// <summary>Возвращает true если карточку определили как союзника.</summary>
        public bool IsTeammate() => isTeammate;

        public void UpdateHP(int currentHP, int maxHP)
        {
            if (hpFillImage == null)
            {
                Debug.LogError("[PLAYERCARDMINI] ❌ hpFillImage=null при обновлении HP!");
                return;
            }

            // Enemy bars stay hidden, but their fill and colour are still updated below.
            if (!hpFillImage.gameObject.activeSelf && isTeammate)
            {
                Debug.LogWarning("[PLAYERCARDMINI] ⚠️ hpFillImage был отключен! Включаю его...");
                hpFillImage.gameObject.SetActive(true);
            }

            // Example: 30 of 100 gives 0.3, above 0.25 but not above 0.5, so yellow; exactly 0.25
            // turns red; maxHP of zero or less reads as empty. The fill is clamped, so 120 of 100
            // shows a full green bar.
            float hpPercent = maxHP > 0 ? (float)currentHP / maxHP : 0f;
            hpFillImage.fillAmount = Mathf.Clamp01(hpPercent);

            if (hpPercent > 0.5f)
            {
                hpFillImage.color = new Color(0, 1, 0, 1f);
            }
            else if (hpPercent > 0.25f)
            {
                hpFillImage.color = new Color(1, 1, 0, 1f);
            }
            else
            {
                hpFillImage.color = new Color(1, 0, 0, 1f);
            }
        }

        public void ShowDeadSprite(Sprite deadSprite)
        {
            // Сохраняем атласный аватар перед заменой на спрайт смерти
            if (avatarImage != null && avatarImage.sprite != null && avatarImage.sprite != deadSprite)
            {
                aliveAvatarSprite = avatarImage.sprite;
            }
            else if (aliveAvatarSprite == deadSprite)
            {
                aliveAvatarSprite = originalAvatar;
            }

            showingDeadSprite = true;

            if (avatarImage != null && deadSprite != null)
            {
                avatarImage.sprite = deadSprite;
            }
            else
            {
                Debug.LogWarning($"[PLAYERCARDMINI] ⚠️ Не удалось установить спрайт смерти! avatarImage={avatarImage}, deadSprite={deadSprite}");
            }

            if (hpFillImage != null)
            {
                hpFillImage.fillAmount = 0f;
                hpFillImage.color = new Color(1, 0, 0, 1f);
                // Hidden for both teams while dead; RestoreAvatar shows it again only for
                // teammates.
                hpFillImage.gameObject.SetActive(false);
            }
        }

        public void RestoreAvatar()
        {
            showingDeadSprite = false;

            // If neither sprite is set, the image keeps its current sprite but becomes
            // transparent.
            Sprite aliveSprite = aliveAvatarSprite != null ? aliveAvatarSprite : originalAvatar;
            if (avatarImage != null && aliveSprite != null)
            {
                avatarImage.sprite = aliveSprite;
            }
            SetAvatarVisible(aliveSprite != null);

            if (hpFillImage != null && isTeammate)
            {
                hpFillImage.fillAmount = 1f;
                hpFillImage.gameObject.SetActive(true);
                hpFillImage.color = new Color(0, 1, 0, 1f);
            }
        }

        public bool IsShowingDeadSprite()
        {
            return showingDeadSprite;
        }

        /// <summary>
        /// Пока грузится кастомная аватарка — не показываем серый плейсхолдер,
        /// а прячем Image (альфа=0) до окончания загрузки.
        /// </summary>
        public void SetAvatarLoading(bool loading)
        {
            if (avatarImage == null) return;
            if (loading)
            {
                // Only alpha changes, so the sprite and colour tint survive;
                // SetAvatarLoading(false) brings alpha back to 1.
                var c = avatarImage.color;
                c.a = 0f;
                avatarImage.color = c;
            }
            else
            {
                SetAvatarVisible(true);
            }
        }

        private void SetAvatarVisible(bool visible)
        {
            if (avatarImage == null) return;
            var c = avatarImage.color;
            c.a = visible ? 1f : 0f;
            avatarImage.color = c;
            // Set on every visibility change, so any sprite shown through this path keeps its
            // aspect ratio.
            avatarImage.preserveAspect = true;
        }

        /// <summary>
        /// Проверяет, установлен ли уже аватар с этим ключом.
        /// </summary>
        public bool HasCustomAvatarLoaded(string avatarKey)
        {
            // Needs a non-empty stored key equal to the given one and some sprite on the image;
            // the sprite is not checked against the key.
            return !string.IsNullOrEmpty(_loadedAvatarKey) &&
                   _loadedAvatarKey == avatarKey &&
                   avatarImage != null &&
                   avatarImage.sprite != null;
        }

        public void MarkAvatarLoaded(string avatarKey)
        {
            // Null is stored as an empty string, which HasCustomAvatarLoaded treats as nothing
            // loaded.
            _loadedAvatarKey = avatarKey ?? "";
        }

        public void SetAvatarSprite(Sprite newAvatar, string avatarKey = null)
        {
            if (avatarImage == null || newAvatar == null)
            {
                return;
            }

            // Both fields are overwritten, so this sprite is what RestoreAvatar shows after a
            // death.
            aliveAvatarSprite = newAvatar;
            originalAvatar = newAvatar;

            // A null or empty key leaves the previously stored key unchanged.
            if (!string.IsNullOrEmpty(avatarKey))
            {
                _loadedAvatarKey = avatarKey;
            }

            // Не перетираем карточку сбитых игроков обычной аватаркой до respawn.
            if (!showingDeadSprite)
            {
                avatarImage.sprite = newAvatar;
                SetAvatarVisible(true);
            }
        }

        // ==================== ГЕТТЕРЫ ====================

        public int GetPlayerId() => playerId;
        public MultiplayerTeams.Team GetTeam() => playerTeam;
    }
}
