using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Внутриигровая валюта: отображается с копейками (0,00), хранится в целых копейках (int).
/// Минимум на продажу — 0,03 золота. Налог 20% при продаже: продавец получает 80%.
/// </summary>
public static class GoldMoney
{
    /// Баланс аккаунта хранится в копейках.
    public static bool GoldStoredInCents { get; set; } = false;

    /// <summary>Копейки → строка вида 250.04.</summary>
    public static string Format(int cents)
    {
        // Converts cents to gold, e.g. 25004 becomes "250.04".
        float g = cents / 100f;
        return g.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public static string FormatMarket(int priceCents) => Format(priceCents);

    /// <summary>Баланс: в копейках или целым числом — в зависимости от GoldStoredInCents.</summary>
    public static string FormatBalance(int gold)
    {
        // When the balance is not stored in cents, whole gold is shown with ".00", e.g. 250
        // becomes "250.00".
        return GoldStoredInCents ? Format(gold) : gold.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>Текст 0.01 / 0.02 / 12,3 / … → копейки. false при мусоре, 0, отрицательном.</summary>
    public static bool TryParseLoose(string text, out int cents)
    {
        cents = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // The comma becomes a dot, so "12,3" parses as 12.3, which is 1230 cents.
        var s = text.Trim().Replace(',', '.');
        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d)) return false;
        if (d <= 0m) return false;
        if (d > int.MaxValue) return false;
        // Rounds half away from zero: "0.005" gives 1 cent, while "0.004" gives 0 and is rejected.
        var rounded = Math.Round(d * 100m, MidpointRounding.AwayFromZero);
        if (rounded > int.MaxValue) return false;
        cents = (int)rounded;
        return cents > 0;
    }

    public static bool TryParseToCents(string text, out int cents)
    {
        if (!TryParseLoose(text, out cents)) return false;
        // Минимум 0,03
        if (cents < 3) return false;
        return true;
    }

    /// Выплата продавцу после налога 20%.
    public static int CalcSellerPayoutCents(int grossCents)
    {
        if (grossCents <= 0) return 0;
        // Rounds down, so the fraction is lost to the seller: 3 gives 2 (2.4), and 1000 gives 800.
        return Mathf.FloorToInt(grossCents * 0.80f);
    }

    /// Цена лота, при которой продавец получит netCents (÷ 0,8).
    public static int CalcGrossFromNetCents(int netCents)
    {
        if (netCents <= 0) return 0;
        // Rounds up so the payout is at least netCents: 2 gives 3, and 3 pays out floor(2.4) = 2.
        return Mathf.CeilToInt(netCents / 0.80f);
    }

    /// <summary>Баланс золота в копейках.</summary>
    public static int BalanceToCents(int balanceGold)
        => GoldStoredInCents ? balanceGold : balanceGold * 100;

    /// <summary>Нужно на руках целое (сумма лота), не только списание налога.</summary>
    public static bool HasEnoughGoldForMarket(int balanceGold, int priceCents)
    {
        // The whole lot price must be covered, not just the 20% tax.
        if (priceCents <= 0) return false;
        return BalanceToCents(balanceGold) >= priceCents;
    }
}
