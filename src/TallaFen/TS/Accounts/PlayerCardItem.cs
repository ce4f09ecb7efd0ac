using UnityEngine;
using UnityEngine.UI;

namespace TallaFen.TS.Accounts
{
    /// <summary>
    /// Card of one private chat in the chat list: the peer's avatar, mini-profile background,
    /// nickname, clan tag and last message. The highlight marks the conversation that is open.
    /// </summary>
    public class PlayerCardItem : MonoBehaviour
    {
        public int playerId;
        public RawImage avatarImage;
        public RawImage backgroundImage;
        public Text nicknameText;
        public Text clanTagText;
        public Text lastMessageText;
        public GameObject activeChatHighlight;

        public void SetData(PlayerCardData data)
        {
            playerId = data.playerId;
            if (nicknameText != null)
                nicknameText.text = data.nickname ?? "";
            if (clanTagText != null)
            {
                clanTagText.gameObject.SetActive(!string.IsNullOrEmpty(data.clan_tag));
                clanTagText.text = data.clan_tag ?? "";
            }
            if (avatarImage != null && avatarImage.texture == null)
                avatarImage.texture = UnifiedImageCache.GetDefaultAvatarTexture();
        }

        public void SetActiveChatHighlight(bool active)
        {
            if (activeChatHighlight != null)
                activeChatHighlight.SetActive(active);
        }
    }
}
