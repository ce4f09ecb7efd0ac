/*
 * Fills one row of a room list: Setup copies the room name, player count and the creator and map
 * entries of its custom properties into whichever Text and Image fields are assigned, starts an
 * avatar download when a URL is present, and wires the join button to hand the stored room to the
 * caller's callback.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class ServerListItemNew : MonoBehaviour
{
    public Text serverNameText;        // Server Name Text
    public Text creatorNameText;       // Creator Name Text
    public Image creatorAvatarImage;   // Creator Avatar Image
    public Text playersCountText;      // Players Count Text
    public Text mapNameText;           // Map Name Text
    public Button joinButton;          // Join button
    public Sprite defaultAvatarSprite; // Default avatar for creator

    private TallaFen.TS.Multiplayer.RoomInfo associatedRoom;
    private System.Action<TallaFen.TS.Multiplayer.RoomInfo> onJoinCallback;

    public void Setup(TallaFen.TS.Multiplayer.RoomInfo room, System.Action<TallaFen.TS.Multiplayer.RoomInfo> joinCallback)
    {
        associatedRoom = room;

        onJoinCallback = joinCallback;

        // Missing keys fall back to "Unknown" for creator and map, and to an empty URL for the
        // avatar.
        string creatorName = room.CustomProperties.ContainsKey("creator_nick") ? room.CustomProperties["creator_nick"].ToString() : "Unknown";
        string creatorAvatarUrl = room.CustomProperties.ContainsKey("creator_avatar") ? room.CustomProperties["creator_avatar"].ToString() : "";
        string mapName = room.CustomProperties.ContainsKey("map") ? room.CustomProperties["map"].ToString() : "Unknown";

        if (serverNameText != null) serverNameText.text = room.Name;
        if (creatorNameText != null) creatorNameText.text = "👤 " + creatorName; // Иконка человека + имя
        if (playersCountText != null) playersCountText.text = $"{room.PlayerCount}/{room.MaxPlayers}";
        if (mapNameText != null) mapNameText.text = mapName;

        if (creatorAvatarImage != null)
        {
            // The default sprite is used only when there is no URL, so with a URL the image keeps
            // its current sprite until the download finishes.
            if (!string.IsNullOrEmpty(creatorAvatarUrl))
            {
                StartCoroutine(LoadAvatar(creatorAvatarUrl, creatorAvatarImage));
            }
            else if (defaultAvatarSprite != null)
            {
                creatorAvatarImage.sprite = defaultAvatarSprite;
            }
        }

        if (joinButton != null)
        {
            // Existing listeners are removed first so that setting up the same row for another
            // room does not stack several join callbacks.
            joinButton.onClick.RemoveAllListeners();
            joinButton.onClick.AddListener(OnJoinButtonClicked);
        }
    }

    private void OnJoinButtonClicked()
    {
        if (onJoinCallback != null && associatedRoom != null)
        {
            onJoinCallback(associatedRoom);
        }
    }

    private IEnumerator LoadAvatar(string avatarUrl, Image targetImage)
    {
        if (string.IsNullOrEmpty(avatarUrl)) yield break;

        Texture2D texture = null;
        // The texture is set only through this callback; if it stays null, the image is left
        // unchanged.
        yield return UnifiedImageCache.DownloadUrlCoroutine(avatarUrl, "avatar_", t => { texture = t; });

        // The image is checked again because it may have been destroyed while the download was
        // running.
        if (texture != null && targetImage != null)
        {
            // The sprite covers the whole texture, with its pivot at the center.
            targetImage.sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.one * 0.5f);
        }
    }
}
