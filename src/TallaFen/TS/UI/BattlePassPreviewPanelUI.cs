/*
 * Shows a compact Battle Pass summary: the player's current level, star progress toward the next
 * level, pass colour and lock state, and the free and gold rewards waiting at the next level.
 * Reward tables come from one of two sources. By default `EnsureLevelRewards` builds them locally,
 * or repairs inspector-authored ones. Once a valid server catalog arrives through
 * `ApplyServerCatalog`, it replaces them with entries resolved from the catalog's reward rules,
 * one gold reward per page. Server state, from `PlayerStatusManager` events, cached values or
 * explicit requests, is turned into a level and star count by `SetServerState`, and then `Refresh`
 * redraws everything. `BattlePassPanelController` is looked up in the scene after each change so
 * the full panel stays in sync with the catalog, pass state and quest state held here.
 */
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Serialization;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Expects `PlayerStatusManager` events for live updates and an active `Inventory` to supply
    /// case and skin assets. The full panel opens through `OpenBattlePass`, which passes this
    /// instance to the controller.
    /// </summary>
    public sealed class BattlePassPreviewPanelUI : MonoBehaviour
    {
        /// <summary>
        /// Event id sent with requests until a server catalog supplies its own `eventId`.
        /// </summary>
        private const int BattlePassEventId = 1;
        /// <summary>
        /// Stars needed per level. A server catalog whose `starsPerLevel` differs from this is
        /// rejected outright, because level and star arithmetic throughout the class depends on it.
        /// </summary>
        private const int StarsPerLevel = 10;

        private static readonly Color FreePassColor = new Color32(146, 184, 255, 255);
        private static readonly Color GoldPassColor = new Color32(245, 188, 99, 255);
        private static readonly Color EarnedStarColor = new Color32(254, 195, 90, 255);
        private static readonly Color UnearnedStarColor = new Color32(173, 173, 173, 255);

        /// <summary>
        /// Replaced by the catalog's `eventId` in `ApplyServerCatalog` and then used by
        /// `RefreshFromServer` and `ClaimQuest`.
        /// </summary>
        private int battlePassEventId = BattlePassEventId;
        /// <summary>
        /// Set once a catalog is accepted. It stops `EnsureLevelRewards` from patching milestone
        /// levels over the server-built reward table.
        /// </summary>
        private bool hasServerCatalog;
        /// <summary>
        /// Last quest list from the server. It is kept so that a catalog arriving later can still
        /// hand it to the controller.
        /// </summary>
        private JArray latestQuestStates;
        private bool hasLatestQuestState;
        private JObject battlePassCatalog;
        /// <summary>
        /// Last raw star total from the server. `ApplyServerCatalog` replays it because a new
        /// catalog can change `TotalPassLevels`, and with it the clamp and level derived from the
        /// stars.
        /// </summary>
        private int latestServerStars;
        private bool hasLatestServerStars;
        /// <summary>
        /// One image per star of the current level. `Refresh` colours the first `earnedStars` of
        /// them as earned, so the length normally matches `StarsPerLevel`.
        /// </summary>
        [SerializeField] private Image[] starSegments = new Image[10];
        [SerializeField] private BattlePassTrack track;
        [SerializeField] private Sprite freePassIcon;
        [SerializeField] private Sprite goldPassIcon;
        [SerializeField] private Image passIconImage;
        [SerializeField] private Text levelWhiteText;
        [SerializeField] private Text levelPassColorText;
        [SerializeField] private Text freeRewardLevelText;
        [SerializeField] private Text goldRewardLevelText;
        [SerializeField] private Text starsProgressText;
        [SerializeField] private Image firstGoldLock;
        [SerializeField] private Image secondGoldLock;
        /// <summary>
        /// Level the player is working toward, not the one already reached. It is never below 2, so
        /// level 1 is the starting level with zero stars.
        /// </summary>
        [SerializeField, Min(2)] private int nextLevel = 2;
        [SerializeField] private Image rewardIconImage;
        [SerializeField] private Image rarityColorImage;
        [SerializeField] private Text rarityNameText;
        [SerializeField] private Text rewardNameText;
        [SerializeField] private BattlePassRewardPreview nextReward = new BattlePassRewardPreview();
        [SerializeField] private Image goldRewardIconImage;
        [SerializeField] private Image goldRarityColorImage;
        [SerializeField] private Text goldRarityNameText;
        [SerializeField] private Text goldRewardNameText;
        [SerializeField] private BattlePassRewardPreview nextGoldReward = new BattlePassRewardPreview();
        [SerializeField] private List<BattlePassLevelDefinition> levels = new List<BattlePassLevelDefinition>();
        /// <summary>
        /// Levels per page. The whole pass spans this times the catalog's `totalPages` (see
        /// `TotalPassLevels`).
        /// </summary>
        [SerializeField, Min(1)] private int totalLevels = 50;
        [SerializeField, Min(1)] private int freeGoldBaseAmount = 1;
        [SerializeField, Min(1)] private int goldGoldBaseAmount = 1;
        /// <summary>
        /// Stars collected inside the current level, from 0 up to `StarsPerLevel`.
        /// </summary>
        [SerializeField] private int earnedStars;
        [SerializeField] private bool goldPassUnlocked;
        [FormerlySerializedAs("knifeMilestoneIcon")]
        [SerializeField] private Sprite skinMilestoneIcon;
        [SerializeField] private Sprite goldLevel50KnifeIcon;
        [SerializeField] private Button openBattlePassButton;
        [SerializeField] private Sprite goldCurrencySprite;
        [SerializeField] private Sprite rublesCurrencySprite;
        /// <summary>
        /// Latches after the first missing-case warning so `WarnMissingCaseReward` does not repeat
        /// it for every milestone level.
        /// </summary>
        private bool warnedMissingCaseRewards;

        public int NextLevel => Mathf.Max(2, nextLevel);

        /// <summary>
        /// Derived from `NextLevel`, so a `nextLevel` of 15 displays level 14.
        /// </summary>
        public int CurrentLevel => Mathf.Max(1, NextLevel - 1);

        /// <summary>
        /// `SetServerState` keeps this at 9 or below, but `SetPreview` allows a full 10.
        /// </summary>
        public int EarnedStars => Mathf.Clamp(earnedStars, 0, StarsPerLevel);

        public bool GoldPassUnlocked => goldPassUnlocked;

        public IReadOnlyList<BattlePassLevelDefinition> Levels => levels;

        public JObject Catalog => battlePassCatalog;

        /// <summary>
        /// Total levels across all pages. For example, 50 levels per page with `totalPages` of 3
        /// gives 150. Without a catalog, or without the field, the page count is 1.
        /// </summary>
        public int TotalPassLevels => totalLevels * Mathf.Max(1, (int?)(battlePassCatalog?["totalPages"]) ?? 1);

        /// <summary>
        /// Builds or repairs the reward table before any refresh or panel opening can read it. It
        /// also wires the optional open button.
        /// </summary>
        private void Awake()
        {
            EnsureLevelRewards();
            if (!BattlePassTasksPanelUI.PrepareSharedQuestItemTemplate())
            {
                Debug.LogError("[BattlePass] The active preview could not prepare the shared quest HUD template from the menu scene.", this);
            }
            if (openBattlePassButton != null)
            {
                openBattlePassButton.onClick.AddListener(OpenBattlePass);
            }
        }

        /// <summary>
        /// Subscribes first, then draws whatever local data exists, then applies any cached server
        /// data. The catalog goes before the state so that the levels and page count exist when
        /// stars are turned into a level.
        /// </summary>
        private void OnEnable()
        {
            PlayerStatusManager.BattlePassCatalogUpdated += HandleServerCatalogUpdated;
            PlayerStatusManager.BattlePassStateUpdated += HandleServerStateUpdated;
            Refresh();

            PlayerStatusManager statusManager = PlayerStatusManager.Instance;
            if (statusManager == null)
                return;

            if (statusManager.CachedBattlePassCatalog != null)
                ApplyServerCatalog(statusManager.CachedBattlePassCatalog);

            if (statusManager.CachedBattlePassState != null)
                ApplyServerState(statusManager.CachedBattlePassState);
        }

        /// <summary>
        /// Unsubscribes from the static events so a disabled or destroyed panel stops receiving
        /// updates.
        /// </summary>
        private void OnDisable()
        {
            PlayerStatusManager.BattlePassCatalogUpdated -= HandleServerCatalogUpdated;
            PlayerStatusManager.BattlePassStateUpdated -= HandleServerStateUpdated;
        }

        private void HandleServerCatalogUpdated(JObject config)
        {
            ApplyServerCatalog(config);
        }

        private void HandleServerStateUpdated(JObject state)
        {
            ApplyServerState(state);
        }

        private void OnDestroy()
        {
            if (openBattlePassButton != null)
            {
                openBattlePassButton.onClick.RemoveListener(OpenBattlePass);
            }
        }

        /// <summary>
        /// Looks for the controller among inactive objects as well, because the full panel may be
        /// hidden when the button is pressed. The reward table is ensured before `this` is handed
        /// over.
        /// </summary>
        public void OpenBattlePass()
        {
            PlayerStatusManager.PlayUIClickSound();
            BattlePassPanelController controller =
                UnityEngine.Object.FindFirstObjectByType<BattlePassPanelController>(FindObjectsInactive.Include);
            if (controller == null)
            {
                Debug.LogError("[BattlePassPreview] BattlePassPanelController was not found in the scene.", this);
                return;
            }

            EnsureLevelRewards();
            controller.Open(this);
        }

        /// <summary>
        /// Public entry for callers that need rewards and currency icons in place without
        /// redrawing.
        /// </summary>
        public void EnsureRewardsReady()
        {
            EnsureLevelRewards();
            EnsureCurrencyIcons();
        }

        /// <summary>
        /// Validates the catalog, then rebuilds `levels` from its rules. Each level gets one free
        /// reward, resolved for page 1, and one gold reward per page, with page 1 also stored as
        /// `goldReward`. A rejected catalog leaves all earlier data untouched.
        /// </summary>
        public void ApplyServerCatalog(JObject config)
        {
            if (config == null)
            {
                Debug.LogError("[BattlePass] Server returned an empty Battle Pass catalog.", this);
                return;
            }

            // Absent numeric fields read as 0, so the check below rejects them. An absent
            // `totalPages` reads as 1, which makes the catalog a single page.
            int eventId = (int?)config["eventId"] ?? 0;
            int starsPerLevel = (int?)config["starsPerLevel"] ?? 0;
            int maxLevel = (int?)config["maxLevel"] ?? 0;
            int totalPages = (int?)config["totalPages"] ?? 1;
            if (eventId <= 0 || starsPerLevel != StarsPerLevel || maxLevel <= 0 || totalPages <= 0 ||
                !(config["freeRewardRules"] is JArray) || !(config["goldRewardRules"] is JArray))
            {
                Debug.LogError("[BattlePass] Server Battle Pass catalog is missing required fields.", this);
                return;
            }

            // Stored before the levels are built because `ResolveReward` reads catalog-wide skin
            // and knife id lists from `battlePassCatalog`. The deep clone keeps later edits to the
            // caller's object from reaching this copy.
            battlePassCatalog = (JObject)config.DeepClone();
            battlePassEventId = eventId;
            hasServerCatalog = true;
            totalLevels = maxLevel;
            levels.Clear();
            // Resolved once per catalog and shared by every rule lookup. Skins that are null or
            // repeat a `skinId` are already dropped.
            SkinDefinition[] catalogSkins = ResolveCatalogSkinPool();
            // A catalog with `maxLevel` 50 and `totalPages` 2 resolves 50 free rules and 100 gold
            // rules.
            for (int level = 1; level <= totalLevels; level++)
            {
                BattlePassRewardDefinition[] pages = new BattlePassRewardDefinition[totalPages];
                for (int page = 1; page <= totalPages; page++)
                {
                    pages[page - 1] = ResolveReward(config["goldRewardRules"] as JArray, level, page, catalogSkins);
                }

                levels.Add(new BattlePassLevelDefinition
                {
                    level = level,
                    freeReward = ResolveReward(config["freeRewardRules"] as JArray, level, catalogSkins),
                    goldReward = pages[0],
                    pageGoldRewards = pages
                });
            }

            EnsureCurrencyIcons();
            // Replays stored stars so the level is recomputed against the new `TotalPassLevels`.
            // The gold flag is the one last received from the server.
            if (hasLatestServerStars)
                SetServerState(latestServerStars, goldPassUnlocked);
            Refresh();
            BattlePassPanelController controller = UnityEngine.Object.FindFirstObjectByType<
                BattlePassPanelController>(FindObjectsInactive.Include);
            if (controller != null)
            {
                controller.ApplyServerCatalog(battlePassCatalog);
                // Quest state that arrived before this catalog is passed on now, so the controller
                // gets both together.
                if (hasLatestQuestState)
                {
                    controller.ApplyServerQuestState(latestQuestStates, goldPassUnlocked);
                }
            }
        }

        /// <summary>
        /// Free-track lookup, which always uses page 1. A free rule that names any other page never
        /// matches.
        /// </summary>
        private BattlePassRewardDefinition ResolveReward(JArray rules, int level, SkinDefinition[] availableSkins)
        {
            return ResolveReward(rules, level, 1, availableSkins);
        }

        /// <summary>
        /// Returns the reward of the first rule in `rules` that matches this level and page, so
        /// rule order decides priority. A matching `none` rule returns null and also stops lookup.
        /// No match at all also gives null.
        /// </summary>
        private BattlePassRewardDefinition ResolveReward(
            JArray rules,
            int level,
            int page,
            SkinDefinition[] availableSkins)
        {
            if (rules == null)
                return null;

            foreach (JObject rule in rules)
            {
                if (!MatchesRewardRule(rule, level, page))
                    continue;

                // Type names are compared without regard to case, so `Gold`, `gold` and `GOLD` are
                // treated alike.
                string typeName = rule["type"]?.ToString();
                if (string.Equals(typeName, "none", StringComparison.OrdinalIgnoreCase))
                    return null;

                if (string.Equals(typeName, "gold", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(typeName, "rubles", StringComparison.OrdinalIgnoreCase))
                {
                    BattlePassRewardType currencyType = string.Equals(typeName, "gold", StringComparison.OrdinalIgnoreCase)
                        ? BattlePassRewardType.Gold
                        : BattlePassRewardType.Rubles;
                    JArray amountCycle = rule["amountCycle"] as JArray;
                    JArray amountByLevelModulo = rule["amountByLevelModulo"] as JArray;
                    // `amount` is the fallback. A cycle or a per-level table overrides it when
                    // present, and the result is raised to at least 1.
                    int amount = (int?)rule["amount"] ?? 1;
                    if (amountCycle != null && amountCycle.Count > 0)
                    {
                        // Cycles per occurrence of `every`. With `every` 5 and cycle [1,2,3],
                        // level 15 is occurrence 3, so the index is (15/5 − 1) % 3 = 2 and the
                        // amount is 3. Without `every` the index is level − 1.
                        amount = (int?)amountCycle[(level / Mathf.Max(1, (int?)rule["every"] ?? 1) - 1)
                            % amountCycle.Count] ?? amount;
                    }
                    else if (amountByLevelModulo != null && amountByLevelModulo.Count > 0)
                    {
                        // Indexes by level. With three entries, level 7 uses (7 − 1) % 3 = 0, the
                        // first entry.
                        amount = (int?)amountByLevelModulo[(level - 1) % amountByLevelModulo.Count] ?? amount;
                    }
                    return CreateCurrencyReward(currencyType, string.Empty,
                        ResolveCurrencyIcon(currencyType), Mathf.Max(1, amount));
                }

                // A missing or unparseable `rarity` leaves `Common`. The rarity is used by case
                // and collection rewards; single skins take the rarity of their first matched
                // skin.
                Rarity rarity = Rarity.Common;
                if (!string.IsNullOrEmpty(rule["rarity"]?.ToString()))
                    Enum.TryParse(rule["rarity"].ToString(), true, out rarity);

                if (string.Equals(typeName, "case", StringComparison.OrdinalIgnoreCase))
                {
                    // The rule's `caseTemplateIds` restrict which inventory cases count. When the
                    // list is absent, `ReadIds` returns an empty array and no case matches, so the
                    // reward becomes null and a warning is logged.
                    int[] caseIds = ReadIds(rule["caseTemplateIds"] as JArray);
                    BattlePassRewardDefinition caseReward = CreateCaseReward(level, caseIds);
                    if (caseReward != null)
                    {
                        caseReward.itemName = GetRewardTypeName(typeName);
                        caseReward.rarity = rarity;
                    }

                    return caseReward;
                }

                if (string.Equals(typeName, "skinCollection", StringComparison.OrdinalIgnoreCase))
                {
                    // Skin collections use the catalog-wide `skinTemplateIds`, not ids on the
                    // rule. Only skins present locally are kept.
                    int[] catalogSkinIds = ReadIds(battlePassCatalog["skinTemplateIds"] as JArray);
                    SkinDefinition[] catalogSkins = FilterSkinsByIds(availableSkins, catalogSkinIds);
                    if (catalogSkins.Length == 0)
                    {
                        Debug.LogError($"[BattlePass] No local skin assets match reward IDs at level {level}.", this);
                        return null;
                    }

                    return new BattlePassRewardDefinition
                    {
                        type = BattlePassRewardType.SkinCollection,
                        itemName = GetRewardTypeName(typeName),
                        rarity = rarity,
                        skinTemplateIds = catalogSkinIds,
                        skinDefinitions = catalogSkins
                    };
                }

                if (string.Equals(typeName, "skin", StringComparison.OrdinalIgnoreCase))
                {
                    JArray skinRewardArray = rule["skinTemplateIds"] as JArray;
                    // Id source order is: the rule's own list; for a paged rule at level 50, the
                    // catalog's `goldKnifeTemplateIds`; otherwise the catalog-wide skin list; and
                    // last, a single `skinTemplateId` if the lists give no ids.
                    if (skinRewardArray == null && rule["page"] != null && level == 50)
                        skinRewardArray = battlePassCatalog["goldKnifeTemplateIds"] as JArray;
                    skinRewardArray ??= battlePassCatalog["skinTemplateIds"] as JArray;
                    int[] rewardSkinIds = ReadIds(skinRewardArray);
                    int singleSkinId;
                    if (rewardSkinIds.Length == 0 &&
                        int.TryParse(rule["skinTemplateId"]?.ToString(), out singleSkinId) && singleSkinId >= 0)
                    {
                        rewardSkinIds = new[] { singleSkinId };
                    }

                    // The order of `availableSkins` decides which match comes first, and therefore
                    // which rarity the reward takes.
                    SkinDefinition[] rewardSkins = FilterSkinsByIds(availableSkins, rewardSkinIds);
                    if (rewardSkins.Length == 0)
                    {
                        Debug.LogError($"[BattlePass] No local skin assets match reward IDs at page {page}, level {level}.", this);
                        return null;
                    }

                    return new BattlePassRewardDefinition
                    {
                        type = BattlePassRewardType.Skin,
                        itemName = GetRewardTypeName(typeName),
                        rarity = rewardSkins[0].skin.rarity,
                        skinTemplateIds = rewardSkinIds,
                        skinDefinitions = rewardSkins
                    };
                }

                // Any type not handled above ends the search with null instead of trying later
                // rules.
                Debug.LogError($"[BattlePass] Unsupported reward type '{typeName}' at level {level}.", this);
                return null;
            }

            return null;
        }

        /// <summary>
        /// Maps a rule type to the display label used for non-currency rewards. Currency types and
        /// unknown types give an empty string.
        /// </summary>
        private static string GetRewardTypeName(string typeName)
        {
            return typeName?.ToLowerInvariant() switch
            {
                "case" => "Случайный кейс",
                "skincollection" => "Случайный скин",
                "skin" => "Случайный ножевой скин",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Checks, in order: a `page` filter, which must match when present; an exact `level`; a
        /// `levels` list; an `every` interval minus `exceptEvery`; and last a `default` flag. With
        /// `every` 5 and `exceptEvery` 10, level 15 matches and level 20 does not. When `every`
        /// divides the level, that result is final and `default` is not consulted.
        /// </summary>
        private static bool MatchesRewardRule(JObject rule, int level, int page = 1)
        {
            if (rule["page"] != null && (int)rule["page"] != page)
                return false;
            if (rule["level"] != null && (int)rule["level"] == level)
                return true;

            JArray levels = rule["levels"] as JArray;
            if (levels != null && levels.Any(value => (int)value == level))
                return true;

            int every = (int?)rule["every"] ?? 0;
            int exceptEvery = (int?)rule["exceptEvery"] ?? 0;
            if (every > 0 && level % every == 0)
                return exceptEvery <= 0 || level % exceptEvery != 0;

            return rule["default"] != null && (bool)rule["default"];
        }

        /// <summary>
        /// Keeps each parseable, non-negative id once, in its first-seen order. Null input gives an
        /// empty array.
        /// </summary>
        private static int[] ReadIds(JArray values)
        {
            if (values == null)
                return Array.Empty<int>();

            List<int> ids = new List<int>();
            foreach (JToken value in values)
            {
                int id;
                if (int.TryParse(value.ToString(), out id) && id >= 0 && !ids.Contains(id))
                    ids.Add(id);
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Keeps the skins whose `skinId` appears in `ids`, in the order of `availableSkins`, and
        /// skips entries with no skin asset.
        /// </summary>
        private static SkinDefinition[] FilterSkinsByIds(SkinDefinition[] availableSkins, int[] ids)
        {
            List<SkinDefinition> matches = new List<SkinDefinition>();
            for (int index = 0; index < availableSkins.Length; index++)
            {
                SkinDefinition skin = availableSkins[index];
                if (skin == null || skin.skin == null)
                    continue;

                if (Array.Exists(ids, id => id == skin.skinId))
                    matches.Add(skin);
            }

            return matches.ToArray();
        }

        /// <summary>
        /// Keeps the current gold preview while replacing the free one.
        /// </summary>
        public void SetPreview(BattlePassTrack passTrack, int level, int stars, BattlePassRewardPreview reward, bool hasGoldPass = false)
        {
            SetPreview(passTrack, level, stars, reward, nextGoldReward, hasGoldPass);
        }

        /// <summary>
        /// Drives the panel directly from given values instead of server state. It clears
        /// `hasLatestServerStars` so that a catalog arriving later does not overwrite this preview
        /// with older server stars.
        /// </summary>
        public void SetPreview(
            BattlePassTrack passTrack,
            int level,
            int stars,
            BattlePassRewardPreview freeReward,
            BattlePassRewardPreview goldReward,
            bool hasGoldPass = false)
        {
            track = passTrack;
            nextLevel = Mathf.Max(2, level);
            earnedStars = Mathf.Clamp(stars, 0, StarsPerLevel);
            hasLatestServerStars = false;
            nextReward = freeReward;
            nextGoldReward = goldReward;
            goldPassUnlocked = hasGoldPass;

            Refresh();
            BattlePassPanelController controller = UnityEngine.Object.FindFirstObjectByType<
                BattlePassPanelController>(FindObjectsInactive.Include);
            // Only an active controller is refreshed here. The server paths also refresh an
            // inactive one.
            if (controller != null && controller.isActiveAndEnabled)
            {
                controller.RefreshPassState(this);
            }
        }

        /// <summary>
        /// Asks the server for pass state using the current event id. The callback logs failures
        /// and passes successful responses to `ApplyServerState`.
        /// </summary>
        public void RefreshFromServer()
        {
            PlayerStatusManager statusManager = PlayerStatusManager.Instance;
            if (statusManager == null)
            {
                Debug.LogError("[BattlePass] PlayerStatusManager is unavailable; cannot load server state.", this);
                return;
            }

            JObject request = new JObject
            {
                ["type"] = "battle_pass_get",
                ["eventId"] = battlePassEventId
            };
            statusManager.SendBattlePassRequest(request, response =>
            {
                if (!string.Equals(response["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogError($"[BattlePass] Failed to load server state: {response["message"]?.ToString() ?? "unknown error"}", this);
                    return;
                }

                ApplyServerState(response);
            });
        }

        /// <summary>
        /// Rejects null or non-success responses. Otherwise it stores the quests and gold-pass
        /// flag, recomputes level and stars, and pushes pass and quest state to the controller.
        /// </summary>
        private void ApplyServerState(JObject response)
        {
            if (response == null || !string.Equals(response["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogError("[BattlePass] Cannot apply an invalid server state.", this);
                return;
            }

            int totalStars = (int?)response["totalStars"] ?? 0;
            bool hasGoldPass = (bool?)response["hasGoldPass"] ?? false;
            latestQuestStates = response["quests"] as JArray;
            // A response without a `quests` array clears the flag, so a catalog arriving later
            // will not replay older quests.
            hasLatestQuestState = latestQuestStates != null;
            goldPassUnlocked = hasGoldPass;
            // Builds a log-only summary such as `q1:3/false` for each quest, using `?` for missing
            // fields.
            string loadedQuestSummary = latestQuestStates == null
                ? "missing"
                : string.Join(", ", latestQuestStates.Select(quest =>
                    $"{quest["questId"]?.ToString() ?? "?"}:{quest["progress"]?.ToString() ?? "?"}/{quest["claimed"]?.ToString() ?? "?"}"));
            Debug.Log($"[BattlePass] State received user={response["userId"]?.ToString() ?? "unknown"} event={response["eventId"]?.ToString() ?? "unknown"} stars={totalStars} quests=[{loadedQuestSummary}]", this);
            SetServerState(totalStars, hasGoldPass);

            BattlePassPanelController controller = UnityEngine.Object.FindFirstObjectByType<
                BattlePassPanelController>(FindObjectsInactive.Include);
            if (controller != null)
            {
                controller.RefreshPassState(this);
                controller.ApplyServerQuestState(latestQuestStates, hasGoldPass);
            }
        }

        /// <summary>
        /// Sends a claim request and reports success through `onComplete` (false on a missing
        /// manager or a failed response). On success the response's `totalStars` replaces the star
        /// total, and the gold flag stays as it was.
        /// </summary>
        public void ClaimQuest(string questId, Action<bool> onComplete)
        {
            PlayerStatusManager statusManager = PlayerStatusManager.Instance;
            if (statusManager == null)
            {
                Debug.LogError("[BattlePass] PlayerStatusManager is unavailable; cannot claim quest.", this);
                onComplete?.Invoke(false);
                return;
            }

            JObject request = new JObject
            {
                ["type"] = "battle_pass_claim_quest",
                ["eventId"] = battlePassEventId,
                ["questId"] = questId
            };
            statusManager.SendBattlePassRequest(request, response =>
            {
                if (!string.Equals(response["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogWarning($"[BattlePass] Quest claim failed ({questId}): {response["message"]?.ToString() ?? response["status"]?.ToString() ?? "unknown error"}", this);
                    onComplete?.Invoke(false);
                    return;
                }

                // A success response without `totalStars` resets progress to zero stars.
                int totalStars = (int?)response["totalStars"] ?? 0;
                SetServerState(totalStars, goldPassUnlocked);

                BattlePassPanelController controller = UnityEngine.Object.FindFirstObjectByType<
                    BattlePassPanelController>(FindObjectsInactive.Include);
                if (controller != null)
                {
                    controller.RefreshPassState(this);
                }
                onComplete?.Invoke(true);
            });
        }

        /// <summary>
        /// Turns a raw star total into the next level and leftover stars. With 50 levels, 137 stars
        /// gives `nextLevel` 13 + 2 = 15 (current level 14) and 7 earned stars. The clamp at levels
        /// × 10 − 1 = 499 caps the display at `nextLevel` 51 with 9 stars, which
        /// `RefreshNextLevelRewards` treats as the end of the pass.
        /// </summary>
        private void SetServerState(int totalStars, bool hasGoldPass)
        {
            latestServerStars = totalStars;
            hasLatestServerStars = true;
            int maxStars = Mathf.Max(0, TotalPassLevels * StarsPerLevel - 1);
            int clampedStars = Mathf.Clamp(totalStars, 0, maxStars);
            nextLevel = Mathf.Min(TotalPassLevels + 1, Mathf.Max(2, clampedStars / StarsPerLevel + 2));
            earnedStars = clampedStars % StarsPerLevel;
            goldPassUnlocked = hasGoldPass;
            Refresh();
        }

        /// <summary>
        /// Redraws every bound widget from the current fields. Icons and next-level previews are
        /// recomputed first so the reward rows below use fresh data. Any unassigned widget is
        /// skipped.
        /// </summary>
        public void Refresh()
        {
            EnsureCurrencyIcons();
            ApplyMilestoneIcons();
            RefreshNextLevelRewards();
            Color passColor = goldPassUnlocked ? GoldPassColor : FreePassColor;
            Sprite passSprite = goldPassUnlocked ? goldPassIcon : freePassIcon;

            if (passIconImage != null)
            {
                passIconImage.sprite = passSprite;
                passIconImage.enabled = passSprite != null;
            }

            string currentLevel = CurrentLevel.ToString();

            if (levelWhiteText != null)
            {
                levelWhiteText.text = currentLevel;
                levelWhiteText.color = Color.white;
            }

            if (levelPassColorText != null)
            {
                levelPassColorText.text = currentLevel;
                levelPassColorText.color = passColor;
            }

            // Shows the level within its page. With 50 levels per page, `NextLevel` 53 shows 3.
            // Past the final level it shows the last level of a page.
            int displayedNextLevel = NextLevel <= TotalPassLevels
                ? (NextLevel - 1) % Mathf.Max(1, totalLevels) + 1
                : totalLevels;
            string nextLevelText = displayedNextLevel.ToString();

            if (freeRewardLevelText != null)
            {
                freeRewardLevelText.text = nextLevelText;
            }

            if (goldRewardLevelText != null)
            {
                goldRewardLevelText.text = nextLevelText;
            }

            int stars = Mathf.Clamp(earnedStars, 0, StarsPerLevel);

            if (starsProgressText != null)
            {
                starsProgressText.text = $"{stars}/{StarsPerLevel}";
            }

            if (starSegments != null)
            {
                for (int index = 0; index < starSegments.Length; index++)
                {
                    if (starSegments[index] != null)
                    {
                        // With 7 stars, segments 0–6 take the earned colour and the rest the
                        // unearned one.
                        starSegments[index].color = index < stars
                            ? EarnedStarColor
                            : UnearnedStarColor;
                    }
                }
            }

            // Both gold locks follow the same flag and are visible until the gold pass is
            // unlocked.
            bool showSecondGoldLock = !goldPassUnlocked;

            SetLockVisible(firstGoldLock, showSecondGoldLock);
            SetLockVisible(secondGoldLock, showSecondGoldLock);
            RefreshReward(nextReward, rewardIconImage, rarityColorImage, rarityNameText, rewardNameText);
            RefreshReward(nextGoldReward, goldRewardIconImage, goldRarityColorImage, goldRarityNameText, goldRewardNameText);
        }

        /// <summary>
        /// With an empty table it generates a full local one. The free track has nothing at level
        /// 1, a skin collection every 10 levels, a case on other multiples of 5, 1 ruble at 18 and
        /// 38, and gold otherwise. The gold track has 20 rubles at level 1, the same milestones,
        /// rubles from `TryGetGoldRublesAmount`, and gold otherwise. An existing table is only
        /// repaired, and only while no server catalog is in use.
        /// </summary>
        private void EnsureLevelRewards()
        {
            if (levels.Count > 0)
            {
                if (!hasServerCatalog)
                    EnsureMilestoneRewards();
                return;
            }

            int rewardLevels = Mathf.Max(1, totalLevels);
            Sprite goldSprite = ResolveCurrencyIcon(BattlePassRewardType.Gold);
            Sprite rublesSprite = ResolveCurrencyIcon(BattlePassRewardType.Rubles);
            SkinDefinition[] skinPool = ResolveSkinPool();
            for (int level = 1; level <= rewardLevels; level++)
            {
                bool isSkinMilestone = level % 10 == 0;
                bool isCaseMilestone = level % 5 == 0 && !isSkinMilestone;
                BattlePassLevelDefinition definition = new()
                {
                    level = level
                };

                if (level == 1)
                {
                    definition.freeReward = null;
                }
                else if (isSkinMilestone)
                {
                    definition.freeReward = CreateSkinReward(skinPool);
                }
                else if (isCaseMilestone)
                {
                    definition.freeReward = CreateCaseReward(level);
                }
                else if (level == 18 || level == 38)
                {
                    definition.freeReward = CreateCurrencyReward(BattlePassRewardType.Rubles, "рубль", rublesSprite, 1);
                }
                else if (level % 3 == 0)
                {
                    // Multiples of 3 add `level % 2`. With a base of 1, level 9 gives 2 and level
                    // 6 gives 1. The clamp keeps amounts between 1 and 3.
                    definition.freeReward = CreateCurrencyReward(
                        BattlePassRewardType.Gold,
                        "голды",
                        goldSprite,
                        Mathf.Clamp(freeGoldBaseAmount + level % 2, 1, 3));
                }
                else
                {
                    definition.freeReward = CreateCurrencyReward(
                        BattlePassRewardType.Gold,
                        "голды",
                        goldSprite,
                        Mathf.Clamp(freeGoldBaseAmount, 1, 3));
                }

                if (level == 1)
                {
                    definition.goldReward = CreateCurrencyReward(BattlePassRewardType.Rubles, "рубль", rublesSprite, 20);
                }
                else if (isSkinMilestone)
                {
                    definition.goldReward = CreateSkinReward(skinPool);
                }
                else if (isCaseMilestone)
                {
                    definition.goldReward = CreateCaseReward(level);
                }
                else if (TryGetGoldRublesAmount(level, rewardLevels, out int goldRublesAmount))
                {
                    definition.goldReward = CreateCurrencyReward(
                        BattlePassRewardType.Rubles, "рубль", rublesSprite, goldRublesAmount);
                }
                else
                {
                    // With a base of 1, level 3 gives 1 + 2 = 3, level 7 gives 1 + 1 = 2 and level
                    // 2 gives 1. The clamp limits the result to 1–3.
                    definition.goldReward = CreateCurrencyReward(
                        BattlePassRewardType.Gold,
                        "голды",
                        goldSprite,
                        Mathf.Clamp(
                            goldGoldBaseAmount + (level % 3 == 0 ? 2 : level % 2),
                            1,
                            3));
                }
                levels.Add(definition);
            }
        }

        /// <summary>
        /// Fixes an inspector-authored table in place. Level 1 is forced to no free reward and 20
        /// gold-track rubles. At multiples of 10 each track needs a skin reward with at least one
        /// usable skin. At other multiples of 5 each track needs a case reward with case ids. Other
        /// levels are left as authored.
        /// </summary>
        private void EnsureMilestoneRewards()
        {
            SkinDefinition[] skinPool = ResolveSkinPool();
            Sprite rublesSprite = ResolveCurrencyIcon(BattlePassRewardType.Rubles);
            for (int index = 0; index < levels.Count; index++)
            {
                BattlePassLevelDefinition definition = levels[index];
                if (definition == null)
                    continue;

                if (definition.level == 1)
                {
                    definition.freeReward = null;
                    if (definition.goldReward == null ||
                        definition.goldReward.type != BattlePassRewardType.Rubles ||
                        definition.goldReward.amount != 20)
                    {
                        definition.goldReward = CreateCurrencyReward(
                            BattlePassRewardType.Rubles, "рубль", rublesSprite, 20);
                    }
                    continue;
                }

                if (definition.level % 5 != 0)
                    continue;

                if (definition.level % 10 == 0)
                {
                    if (!IsValidSkinReward(definition.freeReward))
                        definition.freeReward = CreateSkinReward(skinPool);
                    if (!IsValidSkinReward(definition.goldReward))
                        definition.goldReward = CreateSkinReward(skinPool);
                }
                else
                {
                    // A case reward is replaced only when a new one can be built, so an invalid
                    // entry stays if the inventory has no cases.
                    if (!IsValidCaseReward(definition.freeReward))
                    {
                        BattlePassRewardDefinition caseReward = CreateCaseReward(definition.level);
                        if (caseReward != null)
                            definition.freeReward = caseReward;
                    }
                    if (!IsValidCaseReward(definition.goldReward))
                    {
                        BattlePassRewardDefinition caseReward = CreateCaseReward(definition.level);
                        if (caseReward != null)
                            definition.goldReward = caseReward;
                    }
                }
            }
        }

        /// <summary>
        /// Gives every skin or collection reward at a multiple of 10 the milestone sprite, on the
        /// free reward, the gold reward and every gold page. Level 50 gold rewards use the knife
        /// sprite. Reward definitions are changed in place, and a null sprite leaves them
        /// unchanged.
        /// </summary>
        private void ApplyMilestoneIcons()
        {
            if (levels == null)
                return;

            for (int index = 0; index < levels.Count; index++)
            {
                BattlePassLevelDefinition definition = levels[index];
                if (definition == null || definition.level <= 0 || definition.level % 10 != 0)
                    continue;

                ApplyMilestoneRewardIcon(definition.freeReward, skinMilestoneIcon);
                BattlePassRewardDefinition[] pages = definition.pageGoldRewards;
                if (definition.level == 50)
                {
                    ApplyMilestoneRewardIcon(definition.goldReward, goldLevel50KnifeIcon);
                    if (pages != null)
                    {
                        for (int page = 0; page < pages.Length; page++)
                            ApplyMilestoneRewardIcon(pages[page], goldLevel50KnifeIcon);
                    }
                }
                else
                {
                    ApplyMilestoneRewardIcon(definition.goldReward, skinMilestoneIcon);
                    if (pages != null)
                    {
                        for (int page = 0; page < pages.Length; page++)
                            ApplyMilestoneRewardIcon(pages[page], skinMilestoneIcon);
                    }
                }
            }
        }

        private static void ApplyMilestoneRewardIcon(BattlePassRewardDefinition reward, Sprite icon)
        {
            if (icon != null && reward != null &&
                (reward.type == BattlePassRewardType.Skin ||
                 reward.type == BattlePassRewardType.SkinCollection))
            {
                reward.icon = icon;
            }
        }

        /// <summary>
        /// Builds a "random case" reward from every inventory case with a non-negative id, limited
        /// to `configuredCaseIds` when given. The first case that qualifies supplies the icon and
        /// rarity. `caseTemplateId` is set to −1 and the pool is stored in `caseTemplateIds`.
        /// </summary>
        private BattlePassRewardDefinition CreateCaseReward(int level, int[] configuredCaseIds = null)
        {
            Inventory inventory = Inventory.GetActive() ?? Inventory.instance;
            if (inventory == null || inventory.cases == null || inventory.cases.Length == 0)
            {
                WarnMissingCaseReward(level, "no cases are available");
                return null;
            }

            List<int> caseIds = new();
            Case sampleCase = null;
            for (int index = 0; index < inventory.cases.Length; index++)
            {
                Case caseData = inventory.cases[index];
                if (caseData == null || caseData.id < 0)
                    continue;
                if (configuredCaseIds != null &&
                    !Array.Exists(configuredCaseIds, id => id == caseData.id))
                    continue;

                caseIds.Add(caseData.id);
                sampleCase ??= caseData;
            }

            if (sampleCase == null)
            {
                WarnMissingCaseReward(level, "all configured cases are null or have invalid IDs");
                return null;
            }

            return new BattlePassRewardDefinition
            {
                type = BattlePassRewardType.Case,
                itemName = "Случайный кейс",
                icon = sampleCase.icon,
                rarity = sampleCase.rarity,
                caseTemplateId = -1,
                caseTemplateIds = caseIds.ToArray()
            };
        }

        /// <summary>
        /// Logs only the first failure for the lifetime of this component, whatever the level.
        /// </summary>
        private void WarnMissingCaseReward(int level, string reason)
        {
            if (warnedMissingCaseRewards)
                return;

            warnedMissingCaseRewards = true;
            Debug.LogWarning($"[BattlePassPreview] Cannot configure level {level} case reward: {reason}.", this);
        }

        /// <summary>
        /// A usable case reward has type `Case` and a non-empty id pool.
        /// </summary>
        private static bool IsValidCaseReward(BattlePassRewardDefinition reward)
        {
            return reward != null && reward.type == BattlePassRewardType.Case &&
                reward.caseTemplateIds != null && reward.caseTemplateIds.Length > 0;
        }

        private static bool IsValidSkinReward(BattlePassRewardDefinition reward)
        {
            return reward != null &&
                (reward.type == BattlePassRewardType.Skin ||
                 reward.type == BattlePassRewardType.SkinCollection) &&
                HasValidSkins(reward.skinDefinitions);
        }

        /// <summary>
        /// Gives rubles on multiples of 4 that are not multiples of 5. Level 4 gives 4/4 % 3 + 1 =
        /// 2, level 8 gives 3, and level 12 gives 1. Level 20 is excluded.
        /// </summary>
        private static bool TryGetGoldRublesAmount(int level, int totalLevels, out int amount)
        {
            if (level % 4 == 0 && level % 5 != 0)
            {
                amount = level / 4 % 3 + 1;
                return true;
            }

            amount = 0;
            return false;
        }

        /// <summary>
        /// Returns the inventory's skin array as it is when it holds at least one usable skin, and
        /// an empty array otherwise.
        /// </summary>
        private static SkinDefinition[] ResolveSkinPool()
        {
            Inventory inventory = Inventory.GetActive() ?? Inventory.instance;
            if (inventory != null && inventory.skinAssets != null && HasValidSkins(inventory.skinAssets))
                return inventory.skinAssets;

            Debug.LogWarning("[BattlePassPreview] Skin Pool is empty and no Inventory SkinDefinition assets are available.", inventory);
            return Array.Empty<SkinDefinition>();
        }

        /// <summary>
        /// Unlike `ResolveSkinPool`, this builds a new list without null entries and with the first
        /// skin kept for each `skinId`.
        /// </summary>
        private static SkinDefinition[] ResolveCatalogSkinPool()
        {
            List<SkinDefinition> skins = new();
            Inventory inventory = Inventory.GetActive() ?? Inventory.instance;
            if (inventory != null)
                AddValidSkins(skins, inventory.skinAssets);

            return skins.ToArray();
        }

        private static void AddValidSkins(List<SkinDefinition> target, SkinDefinition[] candidates)
        {
            if (candidates == null)
                return;

            for (int index = 0; index < candidates.Length; index++)
            {
                SkinDefinition candidate = candidates[index];
                if (candidate == null || candidate.skin == null ||
                    target.Exists(existing => existing.skinId == candidate.skinId))
                    continue;

                target.Add(candidate);
            }
        }

        /// <summary>
        /// Fills in currency sprites only where a free or gold reward has no icon yet, and leaves
        /// existing icons alone. The per-page gold arrays are not visited here.
        /// </summary>
        private void EnsureCurrencyIcons()
        {
            if (levels == null)
                return;

            for (int index = 0; index < levels.Count; index++)
            {
                BattlePassLevelDefinition definition = levels[index];
                if (definition == null)
                    continue;

                AssignCurrencyIcon(definition.freeReward);
                AssignCurrencyIcon(definition.goldReward);
            }
        }

        private void AssignCurrencyIcon(BattlePassRewardDefinition reward)
        {
            if (reward == null || reward.icon != null)
                return;

            reward.icon = ResolveCurrencyIcon(reward.type);
        }

        /// <summary>
        /// Prefers the sprites assigned on this component, then the menu's icons. Non-currency
        /// types, or no source at all, give null.
        /// </summary>
        private Sprite ResolveCurrencyIcon(BattlePassRewardType type)
        {
            if (type == BattlePassRewardType.Gold && goldCurrencySprite != null)
                return goldCurrencySprite;
            if (type == BattlePassRewardType.Rubles && rublesCurrencySprite != null)
                return rublesCurrencySprite;

            if (Menu.Instance != null)
            {
                if (type == BattlePassRewardType.Gold)
                    return Menu.Instance.goldIcon;
                if (type == BattlePassRewardType.Rubles)
                    return Menu.Instance.rubleIcon;
            }

            return null;
        }

        /// <summary>
        /// Converts the reward definitions for `NextLevel` into preview data. Past the final level
        /// both previews are cleared. Otherwise the page and the level within the page are derived;
        /// with 50 levels per page, `NextLevel` 53 is level 3 on page 2. The free track exists only
        /// on page 1.
        /// </summary>
        private void RefreshNextLevelRewards()
        {
            if (levels == null)
                return;

            if (NextLevel > TotalPassLevels)
            {
                nextReward = new BattlePassRewardPreview();
                nextGoldReward = new BattlePassRewardPreview();
                return;
            }

            int nextPassLevel = (NextLevel - 1) % Mathf.Max(1, totalLevels) + 1;
            int passPage = (NextLevel - 1) / Mathf.Max(1, totalLevels) + 1;
            for (int index = 0; index < levels.Count; index++)
            {
                BattlePassLevelDefinition definition = levels[index];
                if (definition == null || definition.level != nextPassLevel)
                    continue;

                nextReward = passPage == 1 ? ToRewardPreview(definition.freeReward) : new BattlePassRewardPreview();
                nextGoldReward = ToRewardPreview(definition.GetGoldRewardForPage(passPage));
                // `ToRewardPreview` takes the icon from the rarest skin, so milestone sprites are
                // applied again to the preview here.
                if (definition.level > 0 && definition.level % 10 == 0)
                {
                    if (passPage == 1)
                        SetMilestonePreviewIcon(nextReward, definition.freeReward, skinMilestoneIcon);
                    BattlePassRewardDefinition goldReward = definition.GetGoldRewardForPage(passPage);
                    Sprite goldIcon = definition.level == 50 ? goldLevel50KnifeIcon : skinMilestoneIcon;
                    SetMilestonePreviewIcon(nextGoldReward, goldReward, goldIcon);
                }
                break;
            }
        }

        /// <summary>
        /// Only skin and collection rewards get the milestone sprite, and only when both the
        /// preview and the sprite exist.
        /// </summary>
        private static void SetMilestonePreviewIcon(
            BattlePassRewardPreview preview,
            BattlePassRewardDefinition reward,
            Sprite icon)
        {
            if (preview != null && icon != null && reward != null &&
                (reward.type == BattlePassRewardType.Skin ||
                 reward.type == BattlePassRewardType.SkinCollection))
            {
                preview.icon = icon;
            }
        }

        private static BattlePassRewardDefinition CreateCurrencyReward(
            BattlePassRewardType type, string name, Sprite icon, int amount)
        {
            return new BattlePassRewardDefinition
            {
                type = type,
                itemName = name,
                icon = icon,
                amount = amount,
                rarity = Rarity.Common
            };
        }

        /// <summary>
        /// Marks the reward as a rare collection. The pool array is cloned, so later changes to the
        /// inventory array do not affect this reward.
        /// </summary>
        private static BattlePassRewardDefinition CreateSkinReward(SkinDefinition[] skinPool)
        {
            return new BattlePassRewardDefinition
            {
                type = BattlePassRewardType.SkinCollection,
                itemName = "Случайный скин",
                skinDefinitions = (SkinDefinition[])skinPool.Clone(),
                rarity = Rarity.Rare
            };
        }

        /// <summary>
        /// True when at least one entry has a skin asset. Null or all-empty pools give false.
        /// </summary>
        private static bool HasValidSkins(SkinDefinition[] skinPool)
        {
            if (skinPool == null)
                return false;

            for (int index = 0; index < skinPool.Length; index++)
            {
                if (skinPool[index] != null && skinPool[index].skin != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Flattens a reward definition into what one reward row shows. Currency rewards get a
        /// formatted amount as their name. Rewards with skins take their icon, rarity and name from
        /// the highest-ranked skin, with ties keeping the first. A null reward gives an empty
        /// preview.
        /// </summary>
        private static BattlePassRewardPreview ToRewardPreview(BattlePassRewardDefinition reward)
        {
            if (reward == null)
            {
                return new BattlePassRewardPreview();
            }

            string itemName = reward.type == BattlePassRewardType.Gold || reward.type == BattlePassRewardType.Rubles
                ? BattlePassItemUI.FormatCurrencyAmount(reward.type, reward.amount)
                : reward.itemName;
            Sprite icon = reward.icon;
            string rarityName = reward.rarity.ToString();
            Color rarityColor = RarityColors.For(reward.rarity);

            if (reward.skinDefinitions != null)
            {
                SkinDefinition rarestSkin = null;
                for (int index = 0; index < reward.skinDefinitions.Length; index++)
                {
                    SkinDefinition candidate = reward.skinDefinitions[index];
                    if (candidate == null || candidate.skin == null)
                        continue;
                    if (rarestSkin == null ||
                        RarityColors.SortRank(candidate.skin.rarity) >
                        RarityColors.SortRank(rarestSkin.skin.rarity))
                    {
                        rarestSkin = candidate;
                    }
                }

                if (rarestSkin != null)
                {
                    icon = rarestSkin.skin.icon;
                    rarityName = rarestSkin.skin.rarity.ToString();
                    rarityColor = RarityColors.For(rarestSkin.skin.rarity);
                    itemName = rarestSkin.skin.name ?? itemName;
                }
            }

            return new BattlePassRewardPreview
            {
                icon = icon,
                rarityName = rarityName,
                rarityColor = rarityColor,
                itemName = itemName
            };
        }

        /// <summary>
        /// Writes one preview into its four widgets. A null preview or missing fields clear the
        /// text, hide the icon and make the rarity colour transparent.
        /// </summary>
        private static void RefreshReward(
            BattlePassRewardPreview reward,
            Image iconImage,
            Image rarityImage,
            Text rarityText,
            Text rewardText)
        {
            if (iconImage != null)
            {
                iconImage.sprite = reward?.icon;
                iconImage.enabled = iconImage.sprite != null;
            }

            if (rarityImage != null)
            {
                rarityImage.color = reward != null ? reward.rarityColor : Color.clear;
            }

            if (rarityText != null)
            {
                rarityText.text = reward != null && !string.IsNullOrWhiteSpace(reward.rarityName)
                    ? "★ " + reward.rarityName
                    : string.Empty;
            }

            if (rewardText != null)
            {
                rewardText.text = reward?.itemName ?? string.Empty;
            }
        }

        /// <summary>
        /// Changes active state only when it differs, avoiding redundant `SetActive` calls on every
        /// refresh.
        /// </summary>
        private static void SetLockVisible(Image lockImage, bool visible)
        {
            if (lockImage != null && lockImage.gameObject.activeSelf != visible)
            {
                lockImage.gameObject.SetActive(visible);
            }
        }
    }
}
