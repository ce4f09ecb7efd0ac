using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Справочник ролей клана: имя, цвет, описание.
/// </summary>
public static class ClanRoleInfo
{
    // ключ — техническое значение из БД/сервера ("admin", "moderator", "officer", "member")
    // имя на русском показывается игроку
    private static readonly Dictionary<string, (string name, string description, Color color)> Roles
        = new Dictionary<string, (string, string, Color)>
        {
            // Keys must be lower-case, because every lookup lower-cases its input before
            // searching.
            ["admin"] = (
                name: "Администратор",
                description: "Полный контроль над кланом: изменение настроек, управление участниками, модерация чата",
                color: new Color(1f, 0.92f, 0.016f)       // #FFEB04 - жёлтый
            ),
            ["moderator"] = (
                name: "Модератор",
                description: "Модерация чата, управление заявками на вступление, временный бан участников",
                color: new Color(0.7f, 0f, 1f)            // #B200FF - фиолетовый
            ),
            ["officer"] = (
                name: "Офицер",
                description: "Может изменять тег и название клана, управлять составами команд, организовывать турниры",
                color: new Color(1f, 0.5f, 0f)            // #FF7F00 - оранжевый
            ),
            ["member"] = (
                name: "Участник",
                description: "Активный участник клана: участие в клановых активностях, общение в чате, получение клановых наград",
                color: Color.white
            )
        };

    /// <summary>Возвращает русское имя роли по её техническому значению (case-insensitive).</summary>
    public static string GetName(string role)
    {
        // ToLowerInvariant makes "Admin" and "ADMIN" both find "admin", regardless of device
        // culture. Null is treated as an empty key.
        var key = (role ?? "").ToLowerInvariant();
        // An unknown role is shown as its raw server value rather than hidden. Null gives an empty
        // string.
        return Roles.TryGetValue(key, out var info) ? info.name : (role ?? "");
    }

    /// <summary>Возвращает описание роли по техническому значению (case-insensitive).</summary>
    public static string GetDescription(string role)
    {
        var key = (role ?? "").ToLowerInvariant();
        // An unknown or null role gets a fixed placeholder text.
        return Roles.TryGetValue(key, out var info) ? info.description : "Нет описания";
    }

    /// <summary>Возвращает цвет роли по техническому значению (case-insensitive).</summary>
    public static Color GetColor(string role)
    {
        var key = (role ?? "").ToLowerInvariant();
        // Unknown roles share white with "member", so they look the same in the UI.
        return Roles.TryGetValue(key, out var info) ? info.color : Color.white;
    }
}
