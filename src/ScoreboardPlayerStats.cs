/*
 * Derives scoreboard values such as ping, MVPs, bomb-mode money and plants, and score, from each
 * player's Photon custom properties. The local player writes its own values through
 * SyncLocalPlayerStats, which merges score-stamp, money and ping changes into one
 * SetCustomProperties call. Every read goes through TryGetIntProperty, so a missing or non-numeric
 * property counts as 0. Players are matched by actor id first and by nickname second.
 */
using ExitGames.Client.Photon;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;

/// <summary>
/// Статистика игроков для таблицы результатов (пинг, MVP, bomb mode).
/// Данные синхронизируются через Photon custom properties.
/// </summary>
public static class ScoreboardPlayerStats
{
    /// <summary>
    /// Unscaled time after which the ping is sent again even if unchanged. It is set 5 s ahead
    /// after each send.
    /// </summary>
    private static float _nextPingPropertyRefreshAt;

    public static void SyncLocalPlayerStats()
    {
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
            return;

        Hashtable props = new Hashtable();
        // The hashtable is passed in, so the stamp is only merged here and sent with the rest
        // below.
        TouchScoreStampIfChanged(MultiplayerNetwork.player, props);

        if (IsBombMode() && GameManager.instance != null)
        {
            props["bmMoney"] = GameManager.instance.PlayerMoney;
            // Set only when absent, so an existing plant count is never reset to 0.
            if (!MultiplayerNetwork.player.CustomProperties.ContainsKey("bmPlants"))
                props["bmPlants"] = 0;
        }

        // Обновляем custom property редко, строку таблицы считаем локально.
        int pingMs = GetLocalPingMs();
        bool pingChangedEnough = false;
        // Pings outside 1 to 999 ms are never sent.
        if (pingMs > 0 && pingMs <= 999)
        {
            int oldPing;
            if (!TryGetIntProperty(MultiplayerNetwork.player, "ping", out oldPing) || oldPing != pingMs)
                pingChangedEnough = true;
        }

        bool refreshInterval = pingMs > 0 && pingMs <= 999 && Time.unscaledTime >= _nextPingPropertyRefreshAt;
        if (pingChangedEnough || refreshInterval)
            props["ping"] = pingMs;

        // Nothing changed, so no network call is made.
        if (props.Count == 0)
            return;

        bool hasPing = props.ContainsKey("ping");
        bool hasScoreOrBomb = props.ContainsKey("bmMoney") || props.ContainsKey("scoreStamp");

        if (hasPing || hasScoreOrBomb)
        {
            MultiplayerNetwork.player.SetCustomProperties(props);
            if (hasPing)
                _nextPingPropertyRefreshAt = Time.unscaledTime + 5f;
        }
    }

    public static void IncrementLocalMvpCount()
    {
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
            return;

        // Reads the own stored count and writes back one more. A missing property starts the count
        // at 1.
        int mvps = GetMvpCount(MultiplayerNetwork.player) + 1;
        MultiplayerNetwork.player.SetCustomProperties(new Hashtable { { "mvpCount", mvps } });
    }

    public static void IncrementMvpCount(MultiplayerPlayer player)
    {
        if (player == null)
            return;

        int mvps = GetMvpCount(player) + 1;
        player.SetCustomProperties(new Hashtable { { "mvpCount", mvps } });
    }

    /// <summary>
    /// Tries the id first, through the allPlayers lookup and then a roster scan, with 0 meaning no
    /// id. It then falls back to a case-insensitive nickname match, which runs only while in a
    /// room. Returns null when nothing matches.
    /// </summary>
    public static MultiplayerPlayer ResolveMvpPlayer(string mvpNick, int mvpUserId)
    {
        if (mvpUserId != 0)
        {
            MultiplayerPlayer byId;
            if (MultiplayerNetwork.allPlayers.TryGetValue(mvpUserId, out byId) && byId != null)
                return byId;

            MultiplayerPlayer[] roster = MultiplayerNetwork.playerList;
            if (roster != null)
            {
                for (int i = 0; i < roster.Length; i++)
                {
                    MultiplayerPlayer p = roster[i];
                    if (p != null && p.ID == mvpUserId)
                        return p;
                }
            }
        }

        if (!string.IsNullOrEmpty(mvpNick) && MultiplayerNetwork.inRoom)
        {
            MultiplayerPlayer[] roster = MultiplayerNetwork.playerList;
            if (roster != null)
            {
                for (int i = 0; i < roster.Length; i++)
                {
                    MultiplayerPlayer p = roster[i];
                    if (p != null && string.Equals(p.NickName, mvpNick, System.StringComparison.OrdinalIgnoreCase))
                        return p;
                }
            }
        }

        return null;
    }

    public static bool IsBombMode()
    {
        return GameManager.instance != null && GameManager.instance.IsBombGameModeActive();
    }

    /// <summary>
    /// Uses the in-game status source first, then the menu, and returns 0 when neither exists.
    /// </summary>
    public static int GetLocalPingMs()
    {
        if (PlayerStatusManager.Instance != null)
            return PlayerStatusManager.Instance.GetGamePingMs();
        if (Menu.Instance != null)
            return Menu.Instance.GetDisplayPingMs();
        return 0;
    }

    /// <summary>Photon ActorNr → игрок в комнате.</summary>
    public static MultiplayerPlayer FindPhotonPlayerByActorId(int actorId)
    {
        // Negative ids give null at once. A roster miss falls through to MultiplayerPlayer.Find.
        if (actorId < 0)
            return null;

        MultiplayerPlayer[] roster = MultiplayerNetwork.playerList;
        if (roster != null)
        {
            for (int i = 0; i < roster.Length; i++)
            {
                MultiplayerPlayer p = roster[i];
                if (p != null && p.ID == actorId)
                    return p;
            }
        }

        return MultiplayerPlayer.Find(actorId);
    }

    public static int GetPing(MultiplayerPlayer player)
    {
        if (player == null)
            return 0;
        // The local player uses the live measurement rather than its possibly stale property.
        if (player.IsLocal)
            return GetLocalPingMs();

        int ping;
        if (TryGetIntProperty(player, "ping", out ping) && ping > 0)
            return ping;

        return 0;
    }

    /// <summary>
    /// 0 or less gives "—", 1200 gives "999+", and 87 gives "87".
    /// </summary>
    public static string FormatPingDisplay(int pingMs)
    {
        if (pingMs <= 0)
            return "—";
        if (pingMs > 999)
            return "999+";
        return pingMs.ToString();
    }

    public static int GetMvpCount(MultiplayerPlayer player)
    {
        if (player == null)
            return 0;

        int mvps;
        if (!TryGetIntProperty(player, "mvpCount", out mvps))
            return 0;
        // Negative stored values are clamped to 0.
        return Mathf.Max(0, mvps);
    }

    /// <summary>
    /// Только свою команду: себе — локальное золото, остальным — bmMoney из Photon.
    /// Чужая команда / нет команды → null (прочерк).
    /// </summary>
    public static int? GetMoneyForScoreboard(MultiplayerPlayer player, MultiplayerPlayer viewer)
    {
        // Returns null outside bomb mode, with no team, or for the other team. Only teammates and
        // the viewer see a number.
        if (!IsBombMode() || player == null || viewer == null)
            return null;

        MultiplayerTeams.Team targetTeam = player.GetTeam();
        MultiplayerTeams.Team viewerTeam = viewer.GetTeam();
        if (targetTeam == MultiplayerTeams.Team.None
            || viewerTeam == MultiplayerTeams.Team.None
            || targetTeam != viewerTeam)
            return null;

        // The local value comes straight from GameManager, so it is not delayed by the network.
        if (player.IsLocal && GameManager.instance != null)
            return GameManager.instance.PlayerMoney;

        int money;
        if (TryGetIntProperty(player, "bmMoney", out money))
            return Mathf.Max(0, money);

        // A teammate with no bmMoney yet shows 0 rather than a dash.
        return 0;
    }

    public static int GetPlantCount(MultiplayerPlayer player)
    {
        if (player == null)
            return 0;

        int plants;
        if (!TryGetIntProperty(player, "bmPlants", out plants))
            return 0;
        return Mathf.Max(0, plants);
    }

    public static void IncrementLocalPlantCount()
    {
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
            return;

        int plants = GetPlantCount(MultiplayerNetwork.player) + 1;
        MultiplayerNetwork.player.SetCustomProperties(new Hashtable { { "bmPlants", plants } });
    }

    public static int GetAssists(MultiplayerPlayer player)
    {
        if (player == null)
            return 0;

        int assists;
        if (TryGetIntProperty(player, "assists", out assists))
            return Mathf.Max(0, assists);

        // Used only when there is no "assists" property.
        return player.GetAssists();
    }

    /// <summary>Счёт: kills×2 + assists + plants×2 + mvp×2; в режиме сталкера — GetScore().</summary>
    public static int GetScoreByRules(MultiplayerPlayer player)
    {
        if (player == null)
            return 0;

        if (GameManager.instance != null && GameManager.instance.IsStalkerGameModeActive())
            return player.GetScore();

        int kills = 0;
        int killProp;
        if (TryGetIntProperty(player, "kills", out killProp))
            kills = killProp;

        int assists = GetAssists(player);
        int plants = GetPlantCount(player);
        int mvps = GetMvpCount(player);

        // 3 kills, 2 assists, 1 plant and 1 MVP give 6 + 2 + 2 + 2 = 12.
        return kills * 2 + assists + plants * 2 + mvps * 2;
    }

    public static double GetScoreStamp(MultiplayerPlayer player)
    {
        if (player == null)
            return 0;

        int stamp;
        if (TryGetIntProperty(player, "scoreStamp", out stamp))
            return stamp;
        return 0;
    }

    public static void TouchScoreStampIfChanged(MultiplayerPlayer player, Hashtable propsToMerge = null)
    {
        if (player == null)
            return;

        // scoreLv holds the score at the last stamp. A new stamp is written only when the score
        // differs from it or no stamp exists yet. The -1 start makes the first call stamp whenever
        // no scoreLv is stored.
        int scoreLv = GetScoreByRules(player);
        int prevLv = -1;
        int lv;
        if (TryGetIntProperty(player, "scoreLv", out lv))
            prevLv = lv;

        int st;
        if (prevLv == scoreLv && TryGetIntProperty(player, "scoreStamp", out st))
            return;

        // Whole seconds since the Unix epoch in UTC, cast to int.
        int stampSec = (int)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)).TotalSeconds;
        // When the caller passes a hashtable, the values are only merged into it and the caller
        // sends them. Otherwise they are sent here.
        Hashtable h = propsToMerge ?? new Hashtable();
        h["scoreStamp"] = stampSec;
        h["scoreLv"] = scoreLv;
        if (propsToMerge == null)
            player.SetCustomProperties(h);
    }

    public static bool IsLocalPlayerMvp(string mvpNick, int mvpUserId)
    {
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
            return false;

        int localUserId;
        // An id above 0 is compared with the local "userId" property when that property exists.
        // Otherwise the nickname is compared without regard to case.
        if (mvpUserId > 0 && TryGetIntProperty(MultiplayerNetwork.player, "userId", out localUserId))
            return localUserId == mvpUserId;

        return !string.IsNullOrEmpty(mvpNick)
               && string.Equals(MultiplayerNetwork.player.NickName, mvpNick, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Leaves value at 0 and returns false when the player, the properties or the key is missing,
    /// or when Convert.ToInt32 throws on a value it cannot convert.
    /// </summary>
    private static bool TryGetIntProperty(MultiplayerPlayer player, string key, out int value)
    {
        value = 0;
        if (player?.CustomProperties == null || !player.CustomProperties.ContainsKey(key))
            return false;

        try
        {
            value = System.Convert.ToInt32(player.CustomProperties[key]);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
