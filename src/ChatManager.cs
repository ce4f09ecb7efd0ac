/*
 * Plain serializable data shapes for chat: a player card, a clan chat message and a global chat
 * message, each with a list wrapper that holds several of them. They carry only public fields and
 * no behaviour.
 */
using UnityEngine;
using TallaFen.TS.Gameplay;
using System.Collections.Generic;
using UnityEngine.Networking;
using System;

[System.Serializable]
public class PlayerCardData
{
    public int playerId;
    public string nickname;
    public string lastMessage;
    public string avatarUrl;
    public string clan_tag;
    public int is_media;
    public string media_channel_url;
}

[System.Serializable]
public class PlayerCardList
{
    public List<PlayerCardData> playerCards;
}

[System.Serializable]
public class ClanMessage
{
    public string user_id;
    public string nickname;
    public string content;
    public string created_at;
    public string profile_image;
}

[System.Serializable]
public class ClanMessageList
{
    public List<ClanMessage> messages;
    /// <summary>
    /// Sent alongside the clan message batch, separate from the list itself.
    /// </summary>
    public bool hasMore;
}

[System.Serializable]
public class GlobalMessage
{
    /// <summary>
    /// Integer here, while ClanMessage.user_id is a string, so IDs from the two chats need
    /// conversion before they can be compared.
    /// </summary>
    public int user_id;
    public string nickname;
    public string content;
    public string created_at;
    public string profile_image;
    public string clan_tag;
}

[System.Serializable]
public class GlobalMessageList
{
    public List<GlobalMessage> messages;
}
