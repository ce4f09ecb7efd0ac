/*
 * Publishes the local player's name-tag styling (nickname and ID colors, a replacement ID, and
 * rainbow flags) as network player properties, and reads them back from any room player to build
 * rich-text color markup for chat, feed and scoreboard labels. Colors travel as "r;g;b" strings
 * through EncodeColor and TryDecodeColor. Near-default colors are treated as unset, so callers
 * fall back to team colors. Rainbow markup depends on the unscaled clock, so it only animates if
 * rebuilt every frame, which RoomHasAnimatedRgb signals. The Find and Resolve helpers map actor
 * numbers, user IDs or nicknames from feed events back to room players.
 */
using System;
using System.Globalization;
using System.Text;
using TallaFen.TS.Multiplayer;
using UnityEngine;
/// <summary>
/// Клиентские настройки префикса DEV и текстов — Photon CustomProperties у MultiplayerPlayer + чат/фид и Tab.
/// </summary>
public static class DevModAppearance
{
    /// <summary>
    /// Only red, green and blue are written, with at most three decimals and a dot separator, so
    /// Color(1, 0.5, 0.25) becomes "1;0.5;0.25" and alpha is dropped.
    /// </summary>
    static string EncodeColor(Color c)
    {
        return c.r.ToString("0.###", CultureInfo.InvariantCulture) + ";"
            + c.g.ToString("0.###", CultureInfo.InvariantCulture) + ";"
            + c.b.ToString("0.###", CultureInfo.InvariantCulture);
    }

    static bool TryDecodeColor(object raw, out Color color)
    {
        // The out value stays white on every failure path, because it is overwritten only after
        // all three components parse.
        color = Color.white;
        if (raw == null) return false;
        string s = raw.ToString();
        if (string.IsNullOrEmpty(s)) return false;
        string[] p = s.Split(';');
        // Fields beyond the third are ignored, and fewer than three reject the value.
        if (p.Length < 3) return false;
        if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) return false;
        if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float g)) return false;
        if (!float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float b)) return false;
        // Components are clamped to 0..1 and alpha is forced to 1, so "2;-1;0.5" decodes to (1, 0,
        // 0.5, 1).
        color = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
        return true;
    }

    /// <summary>
    /// Отправляет цвета ника и ID, визуальный ID и флаги RGB в CustomProperties локального игрока.
    /// visualIdText — до 16 символов (буквы, цифры, '_', '-', '.').
    /// </summary>
    public static void SyncLocalToPhoton(
        Color nickColor,
        Color idColor,
        int visualUserId,
        bool useVisualId,
        bool nickRgb = false,
        bool idRgb = false,
        string visualIdText = null)
    {
        // Without a connection or a local player the call does nothing, and nothing is queued for
        // later.
        if (!MultiplayerNetwork.connected || MultiplayerNetwork.player == null) return;
        // When the visual ID is off, an empty text is still sent rather than omitting the key, so
        // any earlier value on the network is overwritten.
        string visualText = useVisualId ? SanitizeVisualIdText(visualIdText) : string.Empty;
        var ht = new ExitGames.Client.Photon.Hashtable
        {
            { "devNickColor", EncodeColor(nickColor) },
            { "devIdColor", EncodeColor(idColor) },
            { "devVisualId", useVisualId && visualUserId > 0 ? visualUserId : 0 },
            { "devVisualIdText", visualText },
            { "devNickRgb", nickRgb ? 1 : 0 },
            { "devIdRgb", idRgb ? 1 : 0 }
        };
        MultiplayerNetwork.player.SetCustomProperties(ht);
    }

    public static string SanitizeVisualIdText(string raw)
    {
        // Trimming happens first. After that, only allowed characters are kept until 16 are
        // collected, and rejected characters don't count toward the limit, so "  ab c!d " gives
        // "abcd".
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var sb = new StringBuilder(raw.Length);
        string s = raw.Trim();
        for (int i = 0; i < s.Length && sb.Length < 16; i++)
        {
            char c = s[i];
            // char.IsLetterOrDigit also admits non-Latin letters and digits.
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')
                sb.Append(c);
        }
        return sb.ToString();
    }

    public static bool IsDefaultNickColor(Color c)
    {
        // Any channel at or below 0.92 makes the color custom, so white and near-white count as
        // the default nick color.
        return c.r > 0.92f && c.g > 0.92f && c.b > 0.92f;
    }

    public static bool IsDefaultIdColor(Color c)
    {
        // The ID default also covers the light blue (0.57, 0.72, 1), within 0.05 per channel,
        // which is the same color TryGetIdColor starts from.
        return IsDefaultNickColor(c) || (Mathf.Abs(c.r - 0.57f) < 0.05f && Mathf.Abs(c.g - 0.72f) < 0.05f && Mathf.Abs(c.b - 1f) < 0.05f);
    }

    public static string GetTeamHex(MultiplayerTeams.Team team)
    {
        // These hex values match the team colors written inline in FormatMatchChatNickOnly and
        // FormatChatNickPlain.
        if (team == MultiplayerTeams.Team.red) return "#FFAC5A";
        if (team == MultiplayerTeams.Team.blue) return "#92B8FF";
        return "#CCCCCC";
    }

    public static bool TryGetNickColor(MultiplayerPlayer player, out Color color)
    {
        color = Color.white;
        if (player?.CustomProperties == null || !player.CustomProperties.ContainsKey("devNickColor"))
            return false;
        if (!TryDecodeColor(player.CustomProperties["devNickColor"], out color))
            return false;
        // Returns false for a decoded near-white color so callers use their fallback. The out
        // value then still holds the decoded color.
        return !IsDefaultNickColor(color);
    }

    public static bool TryGetIdColor(MultiplayerPlayer player, out Color color)
    {
        // This starting value survives only when the key is missing, since a failed decode leaves
        // white. Read the out value only when the method returns true.
        color = new Color(0.57f, 0.72f, 1f);
        if (player?.CustomProperties == null || !player.CustomProperties.ContainsKey("devIdColor"))
            return false;
        if (!TryDecodeColor(player.CustomProperties["devIdColor"], out color))
            return false;
        return !IsDefaultIdColor(color);
    }

    /// <summary>Отображаемый ID: сначала из CustomProperties, затем player.ID.</summary>
    public static string GetDisplayIdText(MultiplayerPlayer player)
    {
        if (player?.CustomProperties == null) return null;
        // Lookup order is: non-empty visual text, then a positive visual number, then a positive
        // userId property, then the actor number. The first that fits wins.
        if (player.CustomProperties.ContainsKey("devVisualIdText"))
        {
            string vt = player.CustomProperties["devVisualIdText"]?.ToString();
            if (!string.IsNullOrEmpty(vt)) return vt;
        }
        if (player.CustomProperties.ContainsKey("devVisualId"))
        {
            try
            {
                // The cast works only when the property arrived as a boxed int. Any other stored
                // type throws, and the catch retries by parsing its string form.
                int vid = (int)player.CustomProperties["devVisualId"];
                if (vid > 0) return vid.ToString();
            }
            catch
            {
                if (int.TryParse(player.CustomProperties["devVisualId"]?.ToString(), out int vid2) && vid2 > 0)
                    return vid2.ToString();
            }
        }
        if (player.CustomProperties.ContainsKey("userId"))
        {
            if (int.TryParse(player.CustomProperties["userId"].ToString(), out int uid) && uid > 0)
                return uid.ToString();
        }
        // Reached only when a property table exists, so a player without one returns null even
        // with a positive actor number.
        if (player.ID > 0)
            return player.ID.ToString();
        return null;
    }

    public static Color ResolveChatNameColor(MultiplayerPlayer player, Color teamFallback)
    {
        // Uses only the custom nick color or the fallback; the rainbow flag is not considered
        // here.
        return TryGetNickColor(player, out Color c) ? c : teamFallback;
    }

    public static string ColorToHex(Color c)
    {
        return "#" + ColorUtility.ToHtmlStringRGB(c);
    }

    /// <summary>Общая фаза анимации RGB (меняется каждый кадр из-за Time.unscaledTime).</summary>
    public static float RgbPhase => Time.unscaledTime * 2.4f;

    static bool TryGetRgbFlag(MultiplayerPlayer player, string key)
    {
        if (player?.CustomProperties == null || !player.CustomProperties.ContainsKey(key))
            return false;
        object raw = player.CustomProperties[key];
        if (raw == null) return false;
        // Accepts a bool, any integer string (non-zero means on) or a case-insensitive "true".
        // Everything else, such as "1.0", counts as off.
        if (raw is bool b) return b;
        if (int.TryParse(raw.ToString(), out int i)) return i != 0;
        return string.Equals(raw.ToString(), "true", StringComparison.OrdinalIgnoreCase);
    }

    public static bool PlayerHasAnimatedRgb(MultiplayerPlayer player)
    {
        if (player == null) return false;
        // Either flag counts, so a player with only an animated ID still needs per-frame redraws.
        return TryGetRgbFlag(player, "devNickRgb") || TryGetRgbFlag(player, "devIdRgb");
    }

    /// <summary>Кто-то в комнате включил RGB — нужен апдейт чата/фида/таба каждый кадр.</summary>
    public static bool RoomHasAnimatedRgb()
    {
        // Outside a room nobody animates. Inside, the scan stops at the first player with either
        // flag.
        if (!MultiplayerNetwork.inRoom) return false;
        foreach (var p in MultiplayerNetwork.playerList)
        {
            if (PlayerHasAnimatedRgb(p)) return true;
        }
        return false;
    }

    /// <summary>Посимвольная радуга (rich text). phaseOffset сдвигает фазу радуги.</summary>
    public static string ToRainbowRichText(string text, float phaseOffset = 0f)
    {
        if (string.IsNullOrEmpty(text)) return text;
        float phase = RgbPhase + phaseOffset;
        var sb = new StringBuilder(text.Length * 28);
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // Spaces get no color tag but still advance the index, so the hue keeps stepping
            // across them.
            if (ch == ' ')
            {
                sb.Append(' ');
                continue;
            }
            // Each character sits 0.11 of a hue cycle after the previous one: with phase 2.5 and i
            // = 3 the hue is (2.5 + 0.33) % 1 = 0.83. Since RgbPhase grows by 2.4 per second, the
            // colors cycle 2.4 times a second.
            float hue = (phase + i * 0.11f) % 1f;
            // C# % keeps the sign of the dividend, so a negative phaseOffset can give a negative
            // hue. Adding 1 brings it back into 0..1.
            if (hue < 0f) hue += 1f;
            var col = Color.HSVToRGB(hue, 0.92f, 1f);
            // Every character gets its own color tag, so the output is many times longer than the
            // input. The builder capacity of 28 per character allows for that.
            sb.Append("<color=").Append(ColorToHex(col)).Append('>').Append(ch).Append("</color>");
        }
        return sb.ToString();
    }

    public static string FormatNickRichText(MultiplayerPlayer player, string nick, string fallbackHex = "#92B8FF")
    {
        // Precedence is: rainbow flag, then a non-default custom color, then the caller's fallback
        // hex.
        if (TryGetRgbFlag(player, "devNickRgb"))
            return ToRainbowRichText(nick, 0f);
        if (TryGetNickColor(player, out Color c))
            return "<color=" + ColorToHex(c) + ">" + nick + "</color>";
        return "<color=" + fallbackHex + ">" + nick + "</color>";
    }

    public static string FormatIdRichText(MultiplayerPlayer player, string displayIdText, string fallbackHex = "#92B8FF")
    {
        // An empty or null ID renders as "?" so the label never collapses to nothing.
        string t = string.IsNullOrEmpty(displayIdText) ? "?" : displayIdText;
        if (TryGetRgbFlag(player, "devIdRgb"))
            return ToRainbowRichText(t, 0.35f);
        if (TryGetIdColor(player, out Color c))
            return "<color=" + ColorToHex(c) + ">" + t + "</color>";
        return "<color=" + fallbackHex + ">" + t + "</color>";
    }

    public static string FormatIdLabelRichText(MultiplayerPlayer player, string displayIdText, string fallbackHex = "#92B8FF")
    {
        string t = string.IsNullOrEmpty(displayIdText) ? "?" : displayIdText;
        string idPart;
        if (player != null)
        {
            idPart = FormatIdRichText(player, t, fallbackHex);
        }
        else
        {
            idPart = "<color=" + fallbackHex + ">" + t + "</color>";
        }
        return "<color=#ADADAD>ID:</color>" + idPart;
    }

    /// <summary>Чат матча: ник своим цветом или цветом команды, без кликабельности.</summary>
    public static string FormatMatchChatNickOnly(MultiplayerPlayer player, string team)
    {
        if (player == null) return string.Empty;
        // Team matches only the exact lowercase strings "red" and "blue"; anything else gets gray.
        string teamHex = team == "red" ? "#FFAC5A" : team == "blue" ? "#92B8FF" : "#CCCCCC";
        string nick = string.IsNullOrEmpty(player.NickName) ? "Player" : player.NickName;
        return FormatNickRichText(player, nick, teamHex);
    }

    /// <summary>Лобби / неизвестный получатель: только ник без клика.</summary>
    public static string FormatChatNickPlain(string nick, string team)
    {
        string teamHex = team == "red" ? "#FFAC5A" : team == "blue" ? "#92B8FF" : "#CCCCCC";
        string n = string.IsNullOrEmpty(nick) ? "Player" : nick;
        // No player properties are read here, so custom colors and rainbow never apply.
        return "<color=" + teamHex + ">" + n + "</color>";
    }

    /// <summary>Найти комнатного игрока по ActorNumber (PhotonView.ownerId).</summary>
    public static MultiplayerPlayer FindPlayerByActorId(int actorId)
    {
        // Non-positive IDs return null at once, which lets ResolvePlayerForFeed send negative IDs
        // to allPlayers instead.
        if (actorId <= 0 || !MultiplayerNetwork.inRoom) return null;
        foreach (var p in MultiplayerNetwork.playerList)
        {
            if (p != null && p.ID == actorId) return p;
        }
        return null;
    }

    /// <summary>Найти комнатного игрока по userId из CustomProperties.</summary>
    public static MultiplayerPlayer FindPlayerByUserId(int userId)
    {
        if (userId <= 0 || !MultiplayerNetwork.inRoom) return null;
        foreach (var p in MultiplayerNetwork.playerList)
        {
            if (p?.CustomProperties != null && p.CustomProperties.ContainsKey("userId"))
            {
                // A player whose userId property doesn't parse as an integer is skipped. The first
                // match in list order is returned.
                if (int.TryParse(p.CustomProperties["userId"].ToString(), out int u) && u == userId)
                    return p;
            }
        }
        return null;
    }

    /// <summary>
    /// Игрок для фида/чата: сначала по actor, затем по userId, затем по allPlayers (для отрицательных id), затем по нику.
    /// </summary>
    public static MultiplayerPlayer ResolvePlayerForFeed(int playerId, string nickname = null)
    {
        // An ID of 0 skips straight to the nickname search.
        if (playerId != 0)
        {
            // A positive ID is tried as an actor number before a userId, so if one player's actor
            // number equals another player's userId, the actor match wins.
            var byActor = FindPlayerByActorId(playerId);
            if (byActor != null) return byActor;
            var byUser = FindPlayerByUserId(playerId);
            if (byUser != null) return byUser;
            if (playerId < 0 && MultiplayerNetwork.allPlayers != null &&
                MultiplayerNetwork.allPlayers.TryGetValue(playerId, out var ap))
                return ap;
        }
        if (!string.IsNullOrEmpty(nickname) && MultiplayerNetwork.inRoom)
        {
            foreach (var p in MultiplayerNetwork.playerList)
            {
                // Nickname matching ignores case and returns the first player in list order.
                if (p != null && string.Equals(p.NickName, nickname, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
        }
        return null;
    }
}
