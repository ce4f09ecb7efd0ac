/*
 * Drives one row of a kill feed. A caller invokes one of the SetupKillfeedEntry overloads, which
 * fills in the killer, victim and optional assist nicknames as team-coloured rich text, toggles
 * the weapon, headshot, wallbang and border visuals, and arms a lifetime timer. Update then keeps
 * the row fully visible for LifetimeDuration seconds, fades the CanvasGroup alpha to zero over
 * FadeOutDuration, and destroys the row; RemoveKillfeedEntry destroys it at once. EnsureRunnable
 * runs from Awake, OnEnable and setup, so the row and its parents are active and a CanvasGroup
 * exists before the timer is used.
 */
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class KillfeedEntry : MonoBehaviour
    {
        public Text KillerNicknameText;
        public Image KillerMediaBadgeImage;
        [Tooltip("Текст «+» — игрок помог добить (нанёс 30+ HP).")]
        public Text AssistPlusText;
        [Tooltip("Ник помогающего с цветом команды.")]
        public Text AssistNicknameText;
        public Text VictimNicknameText;
        public Image VictimMediaBadgeImage;
        public Image WeaponIconImage;
        public Image HeadshotIconImage;
        public Image WallbangIconImage;
        public Image BorderImage;
        public float FadeOutDuration = 0.5f;
        public float LifetimeDuration = 3f;
        private CanvasGroup canvasGroup;
        /// <summary>
        /// True from setup until the fade finishes or the row is removed; while it is false, Update
        /// does nothing.
        /// </summary>
        private bool _fadeTimerArmed;
        /// <summary>
        /// Seconds left before fading starts. Update counts this down, and it can end slightly
        /// below zero, which starts the fade on the next frame.
        /// </summary>
        private float _fadeDelayLeft;
        /// <summary>
        /// Seconds spent fading so far; each setup call resets it to 0.
        /// </summary>
        private float _fadeElapsed;
        /// <summary>
        /// Holds the killerId passed to the most recent setup call and is 0 before any call; it can
        /// only be written from inside this class.
        /// </summary>
        public int KillerPhotonId { get; private set; }
        public int VictimPhotonId { get; private set; }

        /// <summary>
        /// Colours returned by GetTeamColorByPlayerId, filled in by Awake.
        /// </summary>
        private Color enemyColor;
        private Color redTeamColor;
        private Color blueTeamColor;

        private void Awake()
        {
            // Runs first so the CanvasGroup exists and the parent chain is active, even before any
            // setup call.
            EnsureRunnable();
            // TryParseHtmlString returns false only for an invalid colour string; the literal
            // Color that follows each check is used in that case, so every field always gets a
            // value.
            if (!ColorUtility.TryParseHtmlString("#FFAC5A", out enemyColor))
                enemyColor = new Color(1f, 0.67f, 0.353f);
            if (!ColorUtility.TryParseHtmlString("#F5A556", out redTeamColor))
                redTeamColor = new Color(0.9607843f, 0.64705884f, 0.3372549f);
            if (!ColorUtility.TryParseHtmlString("#92B8FF", out blueTeamColor))
                blueTeamColor = new Color(0.573f, 0.722f, 1f);
        }

        private void OnEnable()
        {
            EnsureRunnable();
            // Пока идёт таймер — не прятать при переключении mainContent (панель не пересоздаётся).
            if (_fadeTimerArmed && canvasGroup != null)
                canvasGroup.alpha = 1f;
        }

        /// <summary>Компоненты спавна mono live — без дочерних текстов (шаблон может быть неактивен).</summary>
        public void EnsureRunnable()
        {
            // Walks from this object up to the root and activates each object that is switched off
            // itself. This lets a row cloned from an inactive template run Update and its fade.
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                    t.gameObject.SetActive(true);
            }

            // Re-enables this component in case it was disabled; otherwise Update would never
            // advance the fade.
            enabled = true;
            // Reuses a CanvasGroup already on the object and adds one only if none exists, because
            // the fade in Update needs it.
            if (canvasGroup == null)
                canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null)
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 1f;
            // The row is display-only, so it takes no input and lets clicks pass through to
            // whatever is behind it.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Shortest overload: it forwards to the full overload with headshot, wallbang and assist
        /// all off.
        /// </summary>
        public void SetupKillfeedEntry(string killerNickname, string victimNickname, Sprite weaponIcon, int killerId, int victimId, bool isPlayerKill, bool isPlayerDeath, Sprite borderSprite = null)
        {
            SetupKillfeedEntry(killerNickname, victimNickname, weaponIcon, killerId, victimId, isPlayerKill, isPlayerDeath, borderSprite, false, false, null, 0);
        }

        /// <summary>Спавн с признаком headshot в список (бипс убийства проигрывает KillfeedPanel только для локального killfeed).</summary>
        public void SetupKillfeedEntry(
            string killerNickname,
            string victimNickname,
            Sprite weaponIcon,
            int killerId,
            int victimId,
            bool isPlayerKill,
            bool isPlayerDeath,
            Sprite borderSprite,
            bool headshot,
            bool wallbang
        )
        {
            SetupKillfeedEntry(killerNickname, victimNickname, weaponIcon, killerId, victimId, isPlayerKill, isPlayerDeath, borderSprite, headshot, wallbang, null, 0);
        }

        /// <summary>
        /// Full setup. Calling it again on a live row rewrites every field and restarts the
        /// lifetime timer from LifetimeDuration.
        /// </summary>
        public void SetupKillfeedEntry(
            string killerNickname,
            string victimNickname,
            Sprite weaponIcon,
            int killerId,
            int victimId,
            bool isPlayerKill,
            bool isPlayerDeath,
            Sprite borderSprite,
            bool headshot,
            bool wallbang,
            string assistNickname,
            int assistPlayerId
        )
        {
            EnsureRunnable();
            this.KillerPhotonId = killerId;
            this.VictimPhotonId = victimId;

            // An assist line needs a non-empty nickname, a non-zero ID and an ID other than the
            // killer's. For example, assistPlayerId 5 with killerId 5 gives no assist line, so the
            // killer is not shown twice.
            bool hasAssistLine = !string.IsNullOrEmpty(assistNickname)
                                 && assistPlayerId != 0
                                 && assistPlayerId != killerId;
            // True when the local player is the assister; this alone is enough to show the border.
            bool localAssistParticipant = hasAssistLine
                                          && MultiplayerNetwork.player != null
                                          && MultiplayerNetwork.player.ID == assistPlayerId;

            // The plus sign is hidden when there is no assist, and forced visible and enabled when
            // there is one.
            if (AssistPlusText != null)
            {
                AssistPlusText.gameObject.SetActive(hasAssistLine);
                if (hasAssistLine)
                {
                    AssistPlusText.text = "+";
                    AssistPlusText.gameObject.SetActive(true);
                    AssistPlusText.enabled = true;
                }
            }
            if (AssistNicknameText != null)
            {
                if (hasAssistLine)
                {
                    AssistNicknameText.supportRichText = true;
                    AssistNicknameText.text = FormatKillfeedNick(assistPlayerId, assistNickname);
                    AssistNicknameText.color = Color.white;
                    AssistNicknameText.gameObject.SetActive(true);
                    AssistNicknameText.enabled = true;
                }
                else
                {
                    // Cleared as well as hidden, so text left from an earlier setup on the same
                    // row cannot reappear.
                    AssistNicknameText.text = "";
                    AssistNicknameText.gameObject.SetActive(false);
                }
            }

            if (KillerNicknameText != null)
            {
                KillerNicknameText.supportRichText = true;
                KillerNicknameText.text = FormatKillfeedNick(killerId, killerNickname);
                // Left white so the colour comes from the rich-text tags built by
                // FormatKillfeedNick.
                KillerNicknameText.color = Color.white;
                KillerNicknameText.gameObject.SetActive(true);
                KillerNicknameText.enabled = true;
            }

            if (VictimNicknameText != null)
            {
                VictimNicknameText.supportRichText = true;
                VictimNicknameText.text = FormatKillfeedNick(victimId, victimNickname);
                VictimNicknameText.color = Color.white;
                VictimNicknameText.gameObject.SetActive(true);
                VictimNicknameText.enabled = true;
            }

            UpdateWeaponIcon(weaponIcon);

            if (BorderImage != null)
            {
                // The border marks rows that involve the local player: a kill by them, their
                // death, or their assist.
                BorderImage.gameObject.SetActive(isPlayerKill || isPlayerDeath || localAssistParticipant);
            }

            if (HeadshotIconImage != null)
                HeadshotIconImage.gameObject.SetActive(headshot);
            if (WallbangIconImage != null)
                WallbangIconImage.gameObject.SetActive(wallbang);

            // Значки медиа не показываем в killfeed (только ник).
            SetMediaBadges(false, false);

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
            }
            _fadeTimerArmed = true;
            // Restarts the timer. With the defaults, the row stays fully visible for 3 s and then
            // fades over 0.5 s. A negative lifetime is clamped to 0, so the fade starts on the
            // next frame.
            _fadeDelayLeft = Mathf.Max(0f, LifetimeDuration);
            _fadeElapsed = 0f;
        }

        public void UpdateWeaponIcon(Sprite weaponIcon)
        {
            if (WeaponIconImage == null)
            {
                return;
            }

            WeaponIconImage.sprite = weaponIcon;
            // The image is switched off when no sprite is given.
            WeaponIconImage.enabled = weaponIcon != null;
        }

        public void SetMediaBadges(bool killerIsMedia, bool victimIsMedia)
        {
            if (KillerMediaBadgeImage != null)
            {
                KillerMediaBadgeImage.gameObject.SetActive(killerIsMedia);
            }

            if (VictimMediaBadgeImage != null)
            {
                VictimMediaBadgeImage.gameObject.SetActive(victimIsMedia);
            }
        }

        private void Update()
        {
            // Nothing happens until setup arms the timer, or while there is no CanvasGroup to
            // fade.
            if (!_fadeTimerArmed || canvasGroup == null)
                return;
            if (_fadeDelayLeft > 0f)
            {
                // The first phase only counts down; alpha stays at 1 until the delay is used up.
                _fadeDelayLeft -= Time.deltaTime;
                return;
            }
            _fadeElapsed += Time.deltaTime;
            // Fade progress runs from 0 to 1. A zero or negative FadeOutDuration jumps straight to
            // 1 and avoids dividing by zero. For example, 0.25 s into a 0.5 s fade gives t = 0.5
            // and alpha 0.5.
            float t = FadeOutDuration <= 0f ? 1f : Mathf.Clamp01(_fadeElapsed / FadeOutDuration);
            canvasGroup.alpha = Mathf.Lerp(1f, 0f, t);
            if (t >= 1f)
            {
                canvasGroup.alpha = 0f;
                // Disarmed together with Destroy, so once the row is fully transparent no further
                // fade step runs on it.
                _fadeTimerArmed = false;
                Destroy(this.gameObject);
            }
        }

        public void RemoveKillfeedEntry()
        {
            // Disarms the timer so no fade step runs before the destroy takes effect.
            _fadeTimerArmed = false;
            Destroy(this.gameObject);
        }

        /// <summary>Как инвентарь/репорт: по ID, не только по тексту ника (дедупликация комнат).</summary>
        private static string FormatKillfeedNick(int playerId, string nickname)
        {
            // The player is looked up by ID, with the nickname passed along as well, so the team
            // colour follows that player's own record.
            MultiplayerPlayer player = DevModAppearance.ResolvePlayerForFeed(playerId, nickname);
            // A null or empty nickname is shown as Player.
            string display = string.IsNullOrEmpty(nickname) ? "Player" : nickname;
            // Grey remains when no player is found, or when the team is neither red nor blue.
            string teamHex = "#CCCCCC";
            if (player != null)
            {
                MultiplayerTeams.Team team = player.GetTeam();
                if (team == MultiplayerTeams.Team.red)
                    teamHex = "#FFAC5A";
                else if (team == MultiplayerTeams.Team.blue)
                    teamHex = "#92B8FF";
            }
            // For a resolved player, the final markup comes from FormatNickRichText. Otherwise the
            // name is wrapped in a single colour tag, for example <color=#CCCCCC>Player</color>.
            if (player != null)
                return DevModAppearance.FormatNickRichText(player, display, teamHex);
            return "<color=" + teamHex + ">" + display + "</color>";
        }

        private Color GetTeamColorByPlayerId(int playerId)
        {
            // Scans the player list linearly and the first matching ID decides. A missing list, no
            // match or any team other than red or blue returns enemyColor.
            if (MultiplayerNetwork.playerList != null)
            {
                foreach (MultiplayerPlayer player in MultiplayerNetwork.playerList)
                {
                    if (player != null && player.ID == playerId)
                    {
                        MultiplayerTeams.Team team = player.GetTeam();
                        if (team == MultiplayerTeams.Team.red)
                            return redTeamColor;
                        else if (team == MultiplayerTeams.Team.blue)
                            return blueTeamColor;
                        else
                            return enemyColor;
                    }
                }
            }
            return enemyColor;
        }
    }
}
