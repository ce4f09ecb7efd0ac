/*
 * Fills one chat-row prefab with a player's ID label, nickname and an optional media badge, then
 * forces an immediate layout rebuild. The ID label is rich text. With an appearance player,
 * DevModAppearance builds it; without one, it is a gray ID: prefix followed by the id in the team
 * color. The short SetData overload forwards to the full one with no appearance player, the
 * default team color and no badge. The avatar texture and URL are stored through their own
 * setters.
 */
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    /// <summary>Строка чата: префаб; ник и ID игрока, ID — цветом команды.</summary>
    public class ChatRowView : MonoBehaviour
    {
        /// <summary>
        /// Written only by SetAvatarUrl and read back by GetAvatarUrl; a null URL is stored as
        /// empty.
        /// </summary>
        private string currentAvatarUrl = "";

        public Text UidText;
        public Text PlayerNameText;
        public Image MediaBadgeImage;
        public Button MediaBadgeButton;
        public RawImage AvatarImage;

        /// <summary><paramref name="displayIdText"/> — уже готовый текст ID (например реальный id или f_N).</summary>
        /// <param name="teamHexFallback">Цвет команды для ID, если <paramref name="appearancePlayer"/> не задан.</param>
        public void SetData(int uid, string playerName, Color nameColor, string displayIdText,
            Color? idColor = null, MultiplayerPlayer appearancePlayer = null, string teamHexFallback = "#92B8FF", bool isMedia = false,
            string mediaChannelUrl = "")
        {
            if (UidText != null)
            {
                UidText.supportRichText = true;
                // An empty or null displayIdText falls back to the numeric uid; for example, uid
                // 42 with no text shows 42.
                string tail = string.IsNullOrEmpty(displayIdText) ? uid.ToString() : displayIdText;
                if (appearancePlayer != null)
                {
                    UidText.text = DevModAppearance.FormatIdLabelRichText(appearancePlayer, tail, teamHexFallback);
                    // The label color is white so that the inline color tags alone decide the
                    // visible tint.
                    UidText.color = Color.white;
                }
                else
                {
                    // "ID:" остаётся серым (#ADADAD), часть с номером — цветом дефолтной команды.
                    UidText.text = "<color=#ADADAD>ID:</color><color=" + teamHexFallback + ">" + tail + "</color>";
                    UidText.color = Color.white;
                }
            }

            if (PlayerNameText != null)
            {
                // With rich text on, markup tags inside a player name are rendered rather than
                // shown literally.
                PlayerNameText.supportRichText = true;
                PlayerNameText.text = playerName;
                PlayerNameText.color = nameColor;
            }

            SetMediaBadge(isMedia);

            // If no button is assigned, the Button on the badge image's GameObject is taken and
            // kept for later calls.
            if (MediaBadgeButton == null && MediaBadgeImage != null)
                MediaBadgeButton = MediaBadgeImage.GetComponent<Button>();
            if (MediaBadgeButton != null)
            {
                // Clearing the listeners keeps a reused row from opening an earlier author. The
                // lambda captures this call's uid, name and channel URL.
                MediaBadgeButton.onClick.RemoveAllListeners();
                MediaBadgeButton.onClick.AddListener(() =>
                {
                    // If Resolve returns null, the click does nothing.
                    var nm = NoticeManager.Resolve();
                    nm?.ShowMediaAuthor(uid, playerName, mediaChannelUrl);
                });
            }

            // Runs after the text and the badge change, so the measured size includes both.
            RebuildLayout();
        }

        public void SetData(int uid, string playerName, Color nameColor, int displayUserId = -1, Color? idColor = null)
        {
            // An id of zero or less becomes null, so the full overload shows uid instead; for
            // example, displayUserId -1 with uid 7 shows 7.
            string idText = displayUserId > 0 ? displayUserId.ToString() : null;
            SetData(uid, playerName, nameColor, idText, idColor, null, "#92B8FF", false, "");
        }

        /// <summary>Отдельный блок "медиа" рядом с ником.</summary>
        public void SetMediaBadge(bool visible)
        {
            if (MediaBadgeImage != null)
                MediaBadgeImage.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Принудительная перестройка компоновки, чтобы новая плашка не накладывалась
        /// на предыдущую до следующего цикла layout.
        /// </summary>
        private void RebuildLayout()
        {
            // The cast gives null when transform is not a RectTransform; then only the canvas
            // update runs.
            var rt = transform as RectTransform;
            if (rt != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            Canvas.ForceUpdateCanvases();
        }

        public void SetAvatarTexture(Texture texture)
        {
            if (AvatarImage != null)
                AvatarImage.texture = texture;
        }

        public void SetAvatarUrl(string avatarUrl)
        {
            // Null is stored as empty, so GetAvatarUrl never returns null.
            currentAvatarUrl = avatarUrl ?? string.Empty;
        }

        public string GetAvatarUrl()
        {
            return currentAvatarUrl;
        }
    }
}
