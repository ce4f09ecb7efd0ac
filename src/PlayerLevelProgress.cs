/*
 * Turns a player's total XP into a rank view. Compute walks the catalog's per-rank XP costs to
 * find the current level, its XP floor and ceiling, and a progress-bar fraction. ApplyToUi then
 * writes that view into any UI widgets that are present. ResolveCatalog prefers a non-empty
 * assigned catalog over the one loaded from Resources. CalcXpToAdvance and CalcTotalXpThreshold
 * give a formula-based cost curve, which Compute uses only for the first rank when no catalog has
 * entries.
 */
using UnityEngine;
using UnityEngine.UI;
using TallaFen.TS.UI;

/// <summary>
/// Прогресс уровня игрока: XP от профиля -> ранг из каталога и прогресс-бар.
/// </summary>
public static class PlayerLevelProgress
{
    /// <summary>XP на один шаг до следующего ранга.</summary>
    public static int CalcXpToAdvance(int level)
    {
        // Levels outside 1..50 are clamped, so level 0 costs the same as level 1 and anything
        // above 50 costs the same as level 50.
        level = Mathf.Clamp(level, 1, 50);
        int step = level - 1;
        // Quadratic curve: level 1 gives 2500, level 2 gives 2500 + 250 + 15 = 2765, and level 3
        // gives 2500 + 500 + 60 = 3060.
        return 2500
             + step * 250
             + step * step * 15;
    }

    /// <summary>Суммарный XP для достижения ранга level.</summary>
    public static int CalcTotalXpThreshold(int level)
    {
        level = Mathf.Clamp(level, 1, 50);
        int total = 0;
        // Sums the step costs of levels 1 through level inclusive, so level 1 returns 2500 and
        // level 2 returns 2500 + 2765 = 5265.
        for (int l = 1; l <= level; l++)
            total += CalcXpToAdvance(l);
        return total;
    }

    public static PlayerLevelCatalog ResolveCatalog(PlayerLevelCatalog assigned)
    {
        // An assigned catalog with no entries is treated as missing. The Resources load may itself
        // return null, and Compute handles that case.
        if (assigned != null && assigned.Count > 0)
            return assigned;
        return Resources.Load<PlayerLevelCatalog>("PlayerLevelCatalog");
    }

    public static PlayerLevelProgressView Compute(PlayerLevelCatalog catalog, int totalXp)
    {
        // These defaults describe rank 1 with a zero floor. They remain in place on the
        // catalog-less path, and the name stays when the catalog has no rank entry for the level.
        var view = new PlayerLevelProgressView
        {
            totalXp = Mathf.Max(0, totalXp),
            level = 1,
            xpFloor = 0,
            rankName = "Рекрут",
        };

        if (catalog == null || catalog.Count == 0)
        {
            // Without a catalog only the first formula step is used, so the bar fills over 0..2500
            // XP and then stays full, while isMaxRank stays false.
            view.xpNeededForNextRank = CalcXpToAdvance(1);
            view.xpCeiling = view.xpNeededForNextRank;
            view.slider01 = view.xpNeededForNextRank > 0
                ? Mathf.Clamp01((float)view.totalXp / view.xpNeededForNextRank)
                : 0f;
            return view;
        }

        int floorXp = 0;
        int level = 1;

        // Each pass adds the cost of leaving the rank named by level. The loop stops at the first
        // rank whose ceiling exceeds totalXp, or at catalog.Count. Example with costs 100 and 200
        // and Count 3: 250 XP passes 100 (floor 100), then fails 100+200=300, leaving level 2.
        for (; level < catalog.Count; level++)
        {
            int need = catalog.GetXpToAdvance(level);
            // Strict less-than means XP exactly at a ceiling already counts as the next rank.
            if (view.totalXp < floorXp + need)
                break;
            floorXp += need;
        }

        view.level = level;
        view.xpFloor = floorXp;
        // At the last rank the ceiling equals the floor and nothing more is needed, so the bar is
        // pinned full.
        view.isMaxRank = level >= catalog.Count;
        view.xpCeiling = view.isMaxRank ? floorXp : floorXp + catalog.GetXpToAdvance(level);
        view.xpIntoCurrentRank = view.totalXp - floorXp;
        view.xpNeededForNextRank = view.isMaxRank ? 0 : view.xpCeiling - floorXp;
        // Continuing the example, 150 into a 200 step gives 0.75. A non-positive cost yields 0
        // instead of dividing by zero.
        view.slider01 = view.isMaxRank
            ? 1f
            : (view.xpNeededForNextRank > 0
                ? (float)view.xpIntoCurrentRank / view.xpNeededForNextRank
                : 0f);

        var rank = catalog.GetRank(level);
        if (rank != null)
        {
            // A rank entry with an empty name gets a generated label that includes its number.
            view.rankName = string.IsNullOrEmpty(rank.rankName)
                ? $"Ранг {level}"
                : rank.rankName;
            view.rankIcon = rank.icon;
        }

        return view;
    }

    public static void ApplyToUi(PlayerLevelProgressView view, Image iconImage, Text levelText,
                                 Text rankNameText, Text xpText, Slider slider)
    {
        // Each widget is optional and skipped when null. The level label and rank name go through
        // GameLocalization.Translate before display.
        if (levelText != null)
            levelText.text = GameLocalization.Translate($"уровень: {view.level}");

        if (rankNameText != null)
            rankNameText.text = GameLocalization.Translate(view.rankName);

        if (xpText != null)
        {
            // At max rank the text shows the total XP instead of progress within the rank.
            if (view.isMaxRank)
                xpText.text = $"{view.totalXp:N0} | MAX";
            else
                xpText.text = $"{view.xpIntoCurrentRank:N0} | {view.xpNeededForNextRank:N0}";
        }

        if (slider != null)
        {
            // The range is forced to 0..1 because slider01 is a fraction.
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.value = view.slider01;
        }

        // A null icon leaves the current sprite unchanged, so a rank without an icon keeps
        // whatever was shown before.
        if (iconImage != null && view.rankIcon != null)
            iconImage.sprite = view.rankIcon;
    }
}
