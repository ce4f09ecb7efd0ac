// Stand-in of the game's servers: the records of the in-memory store (users, items, clans, chats, market, payments).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    /// <summary>A player account as the backend keeps it.</summary>
    public sealed class User
    {
        public int Id;
        public string Email = "", Password = "", Nickname = "", Phone = "", AboutMe = "";
        public int AdminLevel, IsMedia;
        public string MediaChannelUrl = "";
        public string ProfileImage = "";
        public int AvatarVersion;
        public int Level = 1, Xp, Gold, Rubles;
        public int Kills, Deaths, Shots, Hits, HeadshotKills, Assists;

        /// <summary>Per weapon id: kills, headshot kills.</summary>
        public readonly Dictionary<int, int[]> WeaponStats = new Dictionary<int, int[]>();
        public double GameTimeSeconds;
        public int MmMmr = 1000, DuoMmr = 1000;

        /// <summary>0 none, 1 permanent, 2 temporary (BanDurationMinutes from BanDate).</summary>
        public int BanState, BanDurationMinutes;
        public string BanReason = "";
        public DateTime BanDate;
        public bool ChatMuted;
        public bool ProfileBgOn, MiniBgOn;
        public string ProfileBgUrl = "", MiniBgUrl = "";
        public int ProfileBgVersion, MiniBgVersion;
        public readonly List<Item> Skins = new List<Item>();
        public readonly List<Item> Cases = new List<Item>();

        /// <summary>Equipped skin instance per weapon id.</summary>
        public readonly Dictionary<int, int> Equipped = new Dictionary<int, int>();
        public int ActiveKnifeId = -1;
        public readonly HashSet<int> Friends = new HashSet<int>();
        public int BattlePassStars;
        public bool HasGoldPass;
        public readonly Dictionary<string, int> QuestProgress = new Dictionary<string, int>();
        public readonly HashSet<string> QuestsClaimed = new HashSet<string>();
        public readonly Dictionary<string, int> CollectionTiers = new Dictionary<string, int>();
        public string Status = "offline";
        public string ActiveMatchRoom = "";

        /// <summary>When the user was paid gold for a watched rewarded ad (UTC).</summary>
        public readonly List<DateTime> RewardedAdClaims = new List<DateTime>();
    }

    /// <summary>A skin or case instance in an inventory.</summary>
    public sealed class Item
    {
        public int InstanceId;
        public int TemplateId;
        public bool IsNew = true;
    }

    /// <summary>A mail the backend "sent": kept here, never delivered.</summary>
    public sealed class Mail
    {
        public string To, Kind, Code, Link;
        public DateTime SentAt = DateTime.UtcNow;
    }

    /// <summary>A registration waiting for its e-mailed link.</summary>
    public sealed class PendingRegistration
    {
        public string Token, Email, Password, Nickname;
    }

    /// <summary>A payment created on the donation socket.</summary>
    public sealed class Payment
    {
        public string Id;
        public int UserId;
        public string OrderType, ProductId = "";
        public int Amount, GoldAmount;

        /// <summary>pending, paid, failed or cancelled.</summary>
        public string Status = "pending";
        public string ConfirmationUrl;
        public DateTime CreatedAt = DateTime.UtcNow;
    }

    public sealed class FriendRequest
    {
        public int FromUserId, ToUserId;
    }

    public sealed class Clan
    {
        public int Id, OwnerId;
        public string Name = "", Tag = "", AvatarUrl = "";

        /// <summary>open, closed or application.</summary>
        public string Type = "application";
        public DateTime CreatedAt = DateTime.UtcNow;
        public readonly List<ClanMember> Members = new List<ClanMember>();
    }

    public sealed class ClanMember
    {
        public int UserId;
        public string Role = "member";
        public DateTime JoinedAt = DateTime.UtcNow;
    }

    public sealed class ClanApplication
    {
        public int Id, ClanId, UserId;
        public string Status = "pending";
    }

    /// <summary>A chat line: private (ToUserId), clan (ClanId) or global (both 0).</summary>
    public sealed class ChatMessage
    {
        public int FromUserId, ToUserId, ClanId;
        public string Content = "";
        public DateTime CreatedAt = DateTime.UtcNow;
    }

    public sealed class PromoCode
    {
        public string Code, RewardType, RewardValue;
        public int MaxUses = 1;
        public readonly HashSet<int> UsedBy = new HashSet<int>();
    }

    /// <summary>What the backend knows of a case: its price and the skins it can drop.</summary>
    public sealed class CaseDefinition
    {
        public int TemplateId, PriceGold, PriceRubles;
        public int[] SkinTemplateIds = new int[0];
    }

    public sealed class Listing
    {
        public int Id, SellerId, InstanceId, ItemId, Price;
        public string Status = "active";
        public DateTime CreatedAt = DateTime.UtcNow;
    }

    public sealed class Trade
    {
        public int Id, ListingId, BuyerId, SellerId, ItemId, Price, SellerPayout;
        public DateTime BoughtAt = DateTime.UtcNow;
    }

    /// <summary>A party lobby on the social socket.</summary>
    public sealed class Lobby
    {
        public string Id;
        public int LeaderId;
        public string Type = "public", GameMode = "", Map = "";
        public bool MatchInProgress;
        public readonly List<int> Members = new List<int>();
        public readonly Dictionary<int, string> Nicknames = new Dictionary<int, string>();
        public readonly HashSet<int> Invited = new HashSet<int>();
    }

    /// <summary>A media channel that get_media_channel.php describes.</summary>
    public sealed class MediaChannel
    {
        public string Url;
        public JObject Info = new JObject();
    }
}
