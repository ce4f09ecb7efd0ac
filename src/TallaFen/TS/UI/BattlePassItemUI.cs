/*
 * Renders one battle pass level row with a free track and a gold track, and reports reward clicks
 * to a callback supplied by the caller. Awake wires the buttons and snapshots each graphic's
 * original color and each level text's font style. Bind can then run repeatedly and recomputes
 * every visual from those snapshots, so alpha and highlight changes don't compound. Bind picks the
 * page's free reward (only on page 1) and gold reward, fills icon, rarity and name through
 * BindReward, and sets track alpha, level markers and the gold lock or check marker. The click
 * handlers forward whichever rewards the last Bind stored.
 */
using System;
using System.Collections.Generic;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public sealed class BattlePassItemUI : MonoBehaviour
    {
        /// <summary>
        /// Used both as the highlight for the gold level text on the current level and as the tint
        /// of the gold check marker.
        /// </summary>
        private static readonly Color GoldPassUnlockedColor = new Color32(245, 188, 99, 255);

        [SerializeField] private Text freeLevelText;
        [SerializeField] private Text goldLevelText;
        [SerializeField] private Image freeLevelMarker;
        [SerializeField] private Image goldLevelMarker;
        [SerializeField] private GameObject currentLevelMarker;

        [SerializeField] private Image freeRewardIcon;
        [SerializeField] private Image freeRarityColor;
        [SerializeField] private Text freeRarityText;
        [SerializeField] private Text freeRewardName;
        [SerializeField] private Button freeRewardButton;
        [FormerlySerializedAs("earnedFreePass")]
        [SerializeField] private Image freePassCheckImage;
        [FormerlySerializedAs("earnedFreePassSprite")]
        [SerializeField] private Sprite freePassCheckSprite;

        [SerializeField] private Image goldRewardIcon;
        [SerializeField] private Image goldRarityColor;
        [SerializeField] private Text goldRarityText;
        [SerializeField] private Text goldRewardName;
        [SerializeField] private Button goldRewardButton;
        [SerializeField] private GameObject goldLock;
        [SerializeField] private Sprite goldPassLockSprite;
        [FormerlySerializedAs("earnedGoldPassSprite")]
        [SerializeField] private Sprite goldPassCheckSprite;

        private BattlePassLevelDefinition definition;
        /// <summary>
        /// Set by each successful Bind for the page being shown. A null free reward means the free
        /// button is disabled and the click handler does nothing.
        /// </summary>
        private BattlePassRewardDefinition pageFreeReward;
        private BattlePassRewardDefinition pageGoldReward;
        private Action<BattlePassTrack, BattlePassRewardDefinition> rewardSelected;
        private Image goldLockImage;
        /// <summary>
        /// Captured in Awake before any Bind. Alpha and highlight values are computed from these
        /// entries. A graphic missing here is skipped by SetTrackAlpha and SetLevelTextHighlight,
        /// and GetOriginalColor returns white for it.
        /// </summary>
        private readonly Dictionary<Graphic, Color> originalTrackColors = new Dictionary<Graphic, Color>();
        private readonly Dictionary<Text, FontStyle> originalLevelFontStyles = new Dictionary<Text, FontStyle>();

        private void Awake()
        {
            if (freeRewardButton != null)
                freeRewardButton.onClick.AddListener(OnFreeRewardClicked);
            if (goldRewardButton != null)
                goldRewardButton.onClick.AddListener(OnGoldRewardClicked);
            if (goldLock != null)
            {
                // goldLockImage serves both as the last graphic of the gold track and as the lock
                // or check marker. If no lock sprite is assigned, the image's current sprite
                // becomes the lock sprite, so SetGoldMarker can restore it after swapping in the
                // check sprite.
                goldLockImage = goldLock.GetComponent<Image>();
                if (goldLockImage == null)
                    Debug.LogError("[BattlePassItemUI] Gold lock object has no Image component.", goldLock);
                else if (goldPassLockSprite == null)
                    goldPassLockSprite = goldLockImage.sprite;
            }

            // This must run before the first Bind changes any alpha, so the cached colors are the
            // untouched ones. Each button's target graphic is included so it fades with its track.
            CacheTrackGraphics(
                freeLevelText, freeLevelMarker, freeRewardIcon, freeRarityColor, freeRarityText, freeRewardName,
                freeRewardButton != null ? freeRewardButton.targetGraphic : null, freePassCheckImage);
            CacheTrackGraphics(
                goldLevelText, goldLevelMarker, goldRewardIcon, goldRarityColor, goldRarityText, goldRewardName,
                goldRewardButton != null ? goldRewardButton.targetGraphic : null, goldLockImage);
            CacheLevelFontStyle(freeLevelText);
            CacheLevelFontStyle(goldLevelText);

            // The gold check sprite falls back to the free check sprite, then to the free check
            // image's current sprite. If both are missing it stays null, and SetGoldMarker then
            // keeps the gold marker hidden.
            if (goldPassCheckSprite == null)
                goldPassCheckSprite = freePassCheckSprite != null ? freePassCheckSprite :
                    (freePassCheckImage != null ? freePassCheckImage.sprite : null);
        }

        private void OnDestroy()
        {
            if (freeRewardButton != null)
                freeRewardButton.onClick.RemoveListener(OnFreeRewardClicked);
            if (goldRewardButton != null)
                goldRewardButton.onClick.RemoveListener(OnGoldRewardClicked);
        }

        /// <summary>
        /// globalLevel is this row's absolute level, currentGlobalLevel is the player's level, and
        /// page selects which rewards appear. With a null definition the callback is still stored,
        /// but the visuals and the stored page rewards stay as the previous Bind left them.
        /// </summary>
        public void Bind(BattlePassLevelDefinition levelDefinition, int globalLevel, int currentGlobalLevel,
            int page, bool goldPassUnlocked, Action<BattlePassTrack, BattlePassRewardDefinition> onRewardSelected)
        {
            definition = levelDefinition;
            rewardSelected = onRewardSelected;

            if (definition == null)
            {
                Debug.LogError("[BattlePassItemUI] Cannot bind a null level definition.", this);
                return;
            }

            // The displayed level is clamped to at least 1, so a level of 0 shows as "1".
            string levelNumber = Mathf.Max(1, definition.level).ToString();
            if (freeLevelText != null) freeLevelText.text = levelNumber;
            if (goldLevelText != null) goldLevelText.text = levelNumber;

            // Example with a current level of 5: row 5 is current and reached, row 3 is reached
            // only, and row 7 is neither.
            bool isCurrentLevel = globalLevel == currentGlobalLevel;
            bool reachesLevel = globalLevel <= currentGlobalLevel;
            // Free rewards exist only on page 1. On other pages pageFreeReward is null, which
            // hides the free check mark, disables the free button and blanks the free reward
            // visuals.
            pageFreeReward = page == 1 ? definition.freeReward : null;
            pageGoldReward = definition.GetGoldRewardForPage(page);

            // The standalone current-level marker shows only when neither per-track level marker
            // image is assigned. Otherwise the current level is shown through the text highlight.
            SetVisible(currentLevelMarker, isCurrentLevel && freeLevelMarker == null && goldLevelMarker == null);

            // These factors multiply each graphic's cached alpha. The default is 0.78431374. The
            // current level drops the free track to 0.23529412, and the gold track too if the gold
            // pass is unlocked. Every reached level drops both tracks when the gold pass is
            // unlocked. A reached, non-current level without the gold pass keeps 0.78431374 on
            // both tracks.
            float freeTrackAlpha = 0.78431374f;
            float goldTrackAlpha = 0.78431374f;
            if (isCurrentLevel)
            {
                freeTrackAlpha = 0.23529412f;
                if (goldPassUnlocked) goldTrackAlpha = 0.23529412f;
            }
            else if (goldPassUnlocked && reachesLevel)
            {
                freeTrackAlpha = 0.23529412f;
                goldTrackAlpha = 0.23529412f;
            }

            // The free check appears only when this page has a free reward and the row's level has
            // been reached.
            SetEarnedMarker(freePassCheckImage, freePassCheckSprite, pageFreeReward != null && reachesLevel);
            if (freeRewardButton != null) freeRewardButton.interactable = pageFreeReward != null;

            var goldReward = pageGoldReward;
            if (goldRewardButton != null) goldRewardButton.interactable = goldReward != null;

            BindReward(pageFreeReward, freeRewardIcon, freeRarityColor, freeRarityText, freeRewardName);
            BindReward(goldReward, goldRewardIcon, goldRarityColor, goldRarityText, goldRewardName);
            // This must run before SetTrackAlpha. The highlight keeps the text's current alpha,
            // then SetTrackAlpha rewrites alpha from the cached original, so the final alpha never
            // depends on the previous Bind.
            SetCurrentLevelHighlight(isCurrentLevel);
            SetTrackAlpha(freeTrackAlpha,
                freeLevelText, freeLevelMarker, freeRewardIcon, freeRarityColor, freeRarityText, freeRewardName,
                freeRewardButton != null ? freeRewardButton.targetGraphic : null, freePassCheckImage);
            SetTrackAlpha(goldTrackAlpha,
                goldLevelText, goldLevelMarker, goldRewardIcon, goldRarityColor, goldRarityText, goldRewardName,
                goldRewardButton != null ? goldRewardButton.targetGraphic : null, goldLockImage);
            // These calls replace the alpha SetTrackAlpha just gave the markers and restore their
            // cached RGB. Reached rows get 0.23529412 of the original alpha and other rows
            // 0.78431374, whether or not the gold pass is unlocked.
            SetLevelMarkerAlpha(freeLevelMarker, reachesLevel);
            SetLevelMarkerAlpha(goldLevelMarker, reachesLevel);
            // This runs last, so its color for goldLockImage overrides the gold track alpha
            // applied above.
            SetGoldMarker(isCurrentLevel, reachesLevel, goldPassUnlocked);
        }

        /// <summary>
        /// When this page has no stored reward, the click plays no sound and the callback is not
        /// invoked.
        /// </summary>
        private void OnFreeRewardClicked()
        {
            if (pageFreeReward != null)
            {
                PlayerStatusManager.PlayUIClickSound();
                rewardSelected?.Invoke(BattlePassTrack.Free, pageFreeReward);
            }
        }

        private void OnGoldRewardClicked()
        {
            if (pageGoldReward != null)
            {
                PlayerStatusManager.PlayUIClickSound();
                rewardSelected?.Invoke(BattlePassTrack.Gold, pageGoldReward);
            }
        }

        /// <summary>
        /// There are three states. The lock sprite, in its cached color, shows only on the current
        /// level while the gold pass is locked. The check sprite, tinted GoldPassUnlockedColor at
        /// the cached alpha, shows on any reached level once the pass is unlocked. In every other
        /// case, including locked non-current levels, the marker is hidden. A missing sprite
        /// disables the image rather than drawing it empty.
        /// </summary>
        private void SetGoldMarker(bool isCurrentLevel, bool isReachedLevel, bool goldPassUnlocked)
        {
            if (goldLockImage == null)
                return;

            if (!goldPassUnlocked && isCurrentLevel)
            {
                goldLockImage.sprite = goldPassLockSprite;
                goldLockImage.color = GetOriginalColor(goldLockImage);
                goldLockImage.enabled = goldPassLockSprite != null;
            }
            else if (goldPassUnlocked && isReachedLevel)
            {
                goldLockImage.sprite = goldPassCheckSprite;
                Color goldCheckColor = GoldPassUnlockedColor;
                goldCheckColor.a = GetOriginalColor(goldLockImage).a;
                goldLockImage.color = goldCheckColor;
                goldLockImage.enabled = goldPassCheckSprite != null;
            }
            else
            {
                goldLockImage.sprite = null;
                goldLockImage.color = GetOriginalColor(goldLockImage);
                goldLockImage.enabled = false;
            }
        }

        /// <summary>
        /// The sprite is cleared whenever the reward is not earned, and the image is shown only
        /// when it is earned and a sprite exists.
        /// </summary>
        private static void SetEarnedMarker(Image marker, Sprite sprite, bool earned)
        {
            if (marker == null)
                return;

            marker.sprite = earned ? sprite : null;
            marker.enabled = earned && sprite != null;
        }

        private void SetLevelMarkerAlpha(Image marker, bool reached)
        {
            if (marker == null)
                return;

            Color color = GetOriginalColor(marker);
            color.a *= reached ? 0.23529412f : 0.78431374f;
            marker.color = color;
        }

        /// <summary>
        /// Only the first color seen for each graphic is kept. A graphic passed twice therefore
        /// keeps its earliest color, and Add never meets a duplicate key.
        /// </summary>
        private void CacheTrackGraphics(params Graphic[] graphics)
        {
            for (int index = 0; index < graphics.Length; index++)
            {
                Graphic graphic = graphics[index];
                if (graphic != null && !originalTrackColors.ContainsKey(graphic))
                    originalTrackColors.Add(graphic, graphic.color);
            }
        }

        private void CacheLevelFontStyle(Text levelText)
        {
            if (levelText != null && !originalLevelFontStyles.ContainsKey(levelText))
                originalLevelFontStyles.Add(levelText, levelText.fontStyle);
        }

        private void SetCurrentLevelHighlight(bool isCurrentLevel)
        {
            SetLevelTextHighlight(freeLevelText, isCurrentLevel, new Color32(183, 211, 255, 255));
            SetLevelTextHighlight(goldLevelText, isCurrentLevel, GoldPassUnlockedColor);
        }

        /// <summary>
        /// Text not cached in Awake is left unchanged. Only the RGB switches between the highlight
        /// and the cached color, since alpha is kept from the text's current color. The current
        /// level also turns bold, and other levels return to the cached font style.
        /// </summary>
        private void SetLevelTextHighlight(Text levelText, bool isCurrentLevel, Color highlightColor)
        {
            if (levelText == null || !originalTrackColors.TryGetValue(levelText, out Color originalColor))
                return;

            Color color = isCurrentLevel ? highlightColor : originalColor;
            color.a = levelText.color.a;
            levelText.color = color;

            if (originalLevelFontStyles.TryGetValue(levelText, out FontStyle originalStyle))
                levelText.fontStyle = isCurrentLevel ? FontStyle.Bold : originalStyle;
        }

        private Color GetOriginalColor(Graphic graphic)
        {
            return graphic != null && originalTrackColors.TryGetValue(graphic, out Color color)
                ? color
                : Color.white;
        }

        private void SetTrackAlpha(float alpha, params Graphic[] graphics)
        {
            for (int index = 0; index < graphics.Length; index++)
            {
                Graphic graphic = graphics[index];
                if (graphic != null && originalTrackColors.TryGetValue(graphic, out Color originalColor))
                {
                    Color color = graphic.color;
                    color.a = originalColor.a * alpha;
                    graphic.color = color;
                }
            }
        }

        /// <summary>
        /// A null reward clears the slot: no icon, a clear rarity swatch, and empty rarity text and
        /// name. Otherwise the icon prefers the reward's own sprite over the representative skin's.
        /// Rarity works the other way round and prefers the skin's rarity over the reward's field.
        /// </summary>
        private static void BindReward(BattlePassRewardDefinition reward, Image icon, Image rarityColor,
            Text rarityText, Text rewardName)
        {
            SkinDefinition skinDefinition = GetRepresentativeSkin(reward);

            Sprite rewardIcon = reward != null && reward.icon != null ? reward.icon :
                (skinDefinition != null && skinDefinition.skin != null ? skinDefinition.skin.icon : null);

            if (icon != null)
            {
                icon.sprite = rewardIcon;
                icon.enabled = icon.sprite != null;
            }

            Items.Rarity rarity = skinDefinition != null && skinDefinition.skin != null ?
                skinDefinition.skin.rarity :
                reward != null ? reward.rarity : Items.Rarity.Common;
            // With a null reward the rarity text color is white, and the text is empty anyway.
            Color color = reward != null ? RarityColors.For(rarity) : Color.white;
            if (rarityColor != null)
                rarityColor.color = reward != null ? color : Color.clear;
            if (rarityText != null)
            {
                rarityText.text = reward != null ? rarity.ToString() : string.Empty;
                rarityText.color = color;
            }
            if (rewardName != null)
            {
                if (reward == null)
                {
                    rewardName.text = string.Empty;
                }
                else if (reward.type == BattlePassRewardType.Gold || reward.type == BattlePassRewardType.Rubles)
                {
                    rewardName.text = FormatCurrencyAmount(reward.type, reward.amount);
                }
                else if ((reward.type == BattlePassRewardType.Skin || reward.type == BattlePassRewardType.SkinCollection) &&
                    reward.skinDefinitions != null && reward.skinDefinitions.Length > 0)
                {
                    // Skin rewards that have definitions show the translated itemName. A blank
                    // itemName falls back to the fixed default title. Other reward types show
                    // itemName untranslated.
                    string rewardTitle = string.IsNullOrWhiteSpace(reward.itemName) ? "Случайный скин" : reward.itemName;
                    rewardName.text = GameLocalization.Translate(rewardTitle);
                }
                else
                {
                    rewardName.text = reward.itemName ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Negative amounts display as 0. Both currencies pick one of three noun forms from the
        /// last two digits. Values ending in 11–14 take the many form, a last digit of 1 takes the
        /// singular, 2–4 the few form, and everything else the many form. For example, 21 takes the
        /// singular, 112 the many form and 103 the few form. Any other reward type returns just the
        /// number.
        /// </summary>
        public static string FormatCurrencyAmount(BattlePassRewardType type, int amount)
        {
            int value = Mathf.Max(0, amount);
            if (type == BattlePassRewardType.Rubles)
            {
                int hundreds = value % 100;
                int units = value % 10;
                string label = hundreds >= 11 && hundreds <= 14 ? "рублей" :
                    units == 1 ? "рубль" :
                    units >= 2 && units <= 4 ? "рубля" : "рублей";
                return string.Format("{0} {1}", value, label);
            }

            if (type == BattlePassRewardType.Gold)
            {
                int hundreds = value % 100;
                int units = value % 10;
                string label = hundreds >= 11 && hundreds <= 14 ? "голд" :
                    units == 1 ? "голда" :
                    units >= 2 && units <= 4 ? "голды" : "голд";
                return string.Format("{0} {1}", value, label);
            }

            return value.ToString();
        }

        /// <summary>
        /// Returns the skin with the highest SortRank, skipping null entries and entries without a
        /// skin. On a tie the earlier entry wins, because the comparison is strict. Returns null
        /// when no entry qualifies.
        /// </summary>
        private static SkinDefinition GetRepresentativeSkin(BattlePassRewardDefinition reward)
        {
            if (reward == null || reward.skinDefinitions == null)
                return null;

            SkinDefinition representative = null;
            for (int index = 0; index < reward.skinDefinitions.Length; index++)
            {
                SkinDefinition candidate = reward.skinDefinitions[index];
                if (candidate == null || candidate.skin == null)
                    continue;
                if (representative == null ||
                    RarityColors.SortRank(candidate.skin.rarity) > RarityColors.SortRank(representative.skin.rarity))
                    representative = candidate;
            }
            return representative;
        }

        /// <summary>
        /// SetActive is called only when the active state actually changes.
        /// </summary>
        private static void SetVisible(GameObject target, bool visible)
        {
            if (target != null && target.activeSelf != visible)
                target.SetActive(visible);
        }
    }
}
