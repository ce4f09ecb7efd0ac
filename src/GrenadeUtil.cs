/*
 * Decides whether a weapon counts as a grenade and which kind it is, by weapon class first and
 * otherwise by keywords in the lowercased name. It also maps kinds to preview colors and shop
 * prices.
 */
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;
using UnityEngine;

public static class GrenadeUtil
{
    public static bool IsGrenadeWeapon(Weapon w)
    {
        if (w == null)
            return false;

        // Grenade or Special class counts even when the name matches no keyword. GetKind reads
        // only the name, so it can still return None for such a weapon.
        if (w.WeaponType == WeaponClass.Grenade || w.WeaponType == WeaponClass.Special)
            return true;

        return Classify(w.WeaponName) != GrenadeKind.None;
    }

    public static bool IsGrenadeWeapon(PlayerWeapon pw)
    {
        if (pw == null)
            return false;

        if (pw.WeaponType1 == WeaponClass.Grenade || pw.WeaponType1 == WeaponClass.Special)
            return true;

        return Classify(pw.WeaponName) != GrenadeKind.None;
    }

    public static GrenadeKind GetKind(Weapon w)
    {
        return w != null ? Classify(w.WeaponName) : GrenadeKind.None;
    }

    public static GrenadeKind GetKind(PlayerWeapon pw)
    {
        return pw != null ? Classify(pw.WeaponName) : GrenadeKind.None;
    }

    public static GrenadeKind Classify(string weaponName)
    {
        if (string.IsNullOrEmpty(weaponName))
            return GrenadeKind.None;

        // Lowercasing lets each keyword match any casing, including the Cyrillic ones.
        string n = weaponName.ToLowerInvariant();

        // Checks run in order and the first match wins: "Smoke Grenade" contains "smoke", so it is
        // classified Smoke before the "grenade" rule is reached.
        if (n.Contains("flash") || n.Contains("свет") || n.Contains("flashbang"))
            return GrenadeKind.Flash;
        if (n.Contains("smoke") || n.Contains("дым"))
            return GrenadeKind.Smoke;
        if (n.Contains("he") || n.Contains("frag") || n.Contains("оскол") ||
            n.Contains("grenade") || n.Contains("гранат"))
            return GrenadeKind.HE;

        return GrenadeKind.None;
    }

    /// <summary>Grenade trajectory color by type.</summary>
    public static Color GetTrajectoryColor(GrenadeKind kind)
    {
        switch (kind)
        {
            case GrenadeKind.Smoke: return new Color(0.25f, 0.95f, 0.35f, 1f);
            case GrenadeKind.Flash: return new Color(1f, 1f, 1f, 1f);
            case GrenadeKind.HE: return new Color(1f, 0.12f, 0.08f, 1f);
            // None and any other kind fall back to orange.
            default: return new Color(1f, 0.5f, 0.1f, 1f);
        }
    }

    /// <summary>Default shop price by grenade type.</summary>
    public static int DefaultShopPrice(GrenadeKind kind)
    {
        // Every case, default included, returns 300.
        switch (kind)
        {
            case GrenadeKind.Smoke: return 300;
            case GrenadeKind.Flash: return 300;
            case GrenadeKind.HE: return 300;
            default: return 300;
        }
    }
}
