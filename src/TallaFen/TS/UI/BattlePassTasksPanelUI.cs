/*
 * Builds the daily and event quest lists from a server JSON catalogue by cloning a card template,
 * then keeps each card in sync with server progress and claim results. Initialize must succeed
 * first. It validates the containers and template, caches a scene-independent copy of the template
 * and clears leftover cards. ConfigureFromServer then rebuilds every card and the questsById map.
 * ApplyServerState updates progress and claimed flags by quest id. A click on a card calls
 * ClaimQuest, which marks the quest pending, asks the preview panel to claim it and redraws the
 * card when that panel reports the result.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Builds daily and event quest cards from the server's quest catalogue using a prefab-authored card template.
    /// </summary>
    public sealed class BattlePassTasksPanelUI : MonoBehaviour
    {
        /// <summary>
        /// Static, so one copy is shared by every panel instance and survives scene loads once
        /// created.
        /// </summary>
        private static GameObject sharedQuestItemTemplate;

        [SerializeField] private Transform dailyQuestContainer;
        [SerializeField] private Transform eventQuestContainer;
        [SerializeField] private GameObject questItemTemplate;

        /// <summary>
        /// Holds the daily and the event quests together, which makes ids unique across both lists.
        /// It is rebuilt by ConfigureFromServer and read by ApplyServerState.
        /// </summary>
        private readonly Dictionary<string, QuestDefinition> questsById =
            new Dictionary<string, QuestDefinition>(StringComparer.Ordinal);

        /// <summary>
        /// Receives claim requests; set only when Initialize succeeds.
        /// </summary>
        private BattlePassPreviewPanelUI progressSource;
        private bool initialized;

        public static GameObject SharedQuestItemTemplate
        {
            get
            {
                // May search the loaded scenes on first access and can still return null if no
                // panel has a usable template.
                PrepareSharedQuestItemTemplate();
                return sharedQuestItemTemplate;
            }
        }

        public static bool PrepareSharedQuestItemTemplate()
        {
            if (sharedQuestItemTemplate != null)
            {
                return true;
            }

            // Includes inactive panels, so a hidden panel can still supply the template. The first
            // instance whose template passes validation wins.
            BattlePassTasksPanelUI[] instances = FindObjectsByType<BattlePassTasksPanelUI>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            for (int index = 0; index < instances.Length; index++)
            {
                if (instances[index] != null && instances[index].TryCacheSharedQuestItemTemplate())
                {
                    return true;
                }
            }

            return false;
        }

        public void Initialize(BattlePassPreviewPanelUI source)
        {
            // Once it has succeeded, later calls are ignored. Every failing branch below returns
            // before initialized is set, so the call can be retried.
            if (initialized)
            {
                return;
            }

            if (dailyQuestContainer == null || eventQuestContainer == null)
            {
                Debug.LogError("[BattlePassTasksPanelUI] Assign Daily Quest Container and Event Quest Container in the Inspector.", this);
                return;
            }

            // Rejects a shared container and containers nested in one another. Each list is
            // cleared and filled separately.
            if (dailyQuestContainer == eventQuestContainer ||
                dailyQuestContainer.IsChildOf(eventQuestContainer) ||
                eventQuestContainer.IsChildOf(dailyQuestContainer))
            {
                Debug.LogError("[BattlePassTasksPanelUI] Daily and Event quest containers must be separate.", this);
                return;
            }

            if (questItemTemplate == null || !questItemTemplate.TryGetComponent(out BattlePassTaskItemUI templateItem))
            {
                Debug.LogError("[BattlePassTasksPanelUI] Assign a card template with BattlePassTaskItemUI in the Inspector.", this);
                return;
            }

            // These are the same references BattlePassTaskItemUI.ValidateBindings requires, so a
            // bad template is reported here instead of on every cloned card.
            if (templateItem.titleText == null || templateItem.descriptionText == null ||
                templateItem.progressText == null || templateItem.rewardText == null ||
                templateItem.claimButtonText == null || templateItem.progressFill == null ||
                templateItem.claimButton == null || templateItem.IsComplete == null)
            {
                Debug.LogError("[BattlePassTasksPanelUI] The card template is missing one or more UI references, including IsComplete.", questItemTemplate);
                return;
            }

            if (!TryCacheSharedQuestItemTemplate())
            {
                Debug.LogError("[BattlePassTasksPanelUI] Could not create the shared quest-card template.", this);
                return;
            }

            if (source == null)
            {
                Debug.LogError("[BattlePassTasksPanelUI] Battle Pass progress source is missing; quest rewards cannot be claimed.", this);
                return;
            }

            progressSource = source;
            questsById.Clear();
            ClearExistingQuestCards(dailyQuestContainer);
            ClearExistingQuestCards(eventQuestContainer);
            // Hidden so the scene template itself is not shown as a card. Clones are activated
            // individually in CreateQuestCards.
            questItemTemplate.SetActive(false);

            initialized = true;
        }

        /// <summary>
        /// Unlike Initialize, this fails silently, because PrepareSharedQuestItemTemplate probes
        /// many instances.
        /// </summary>
        private bool TryCacheSharedQuestItemTemplate()
        {
            if (sharedQuestItemTemplate != null)
            {
                return true;
            }

            if (questItemTemplate == null ||
                !questItemTemplate.TryGetComponent(out BattlePassTaskItemUI templateItem) ||
                templateItem.titleText == null || templateItem.descriptionText == null ||
                templateItem.progressText == null || templateItem.rewardText == null ||
                templateItem.claimButtonText == null || templateItem.progressFill == null ||
                templateItem.claimButton == null || templateItem.IsComplete == null)
            {
                return false;
            }

            // The copy is detached from the scene hierarchy and marked DontDestroyOnLoad. It
            // therefore outlives this panel and its scene.
            sharedQuestItemTemplate = Instantiate(questItemTemplate);
            sharedQuestItemTemplate.name = "BattlePassQuestItemTemplate_Shared";
            sharedQuestItemTemplate.SetActive(false);
            sharedQuestItemTemplate.transform.SetParent(null, false);
            DontDestroyOnLoad(sharedQuestItemTemplate);
            return true;
        }

        private void ClearExistingQuestCards(Transform container)
        {
            // Iterates backwards so index positions stay valid while children are removed.
            for (int index = container.childCount - 1; index >= 0; index--)
            {
                GameObject child = container.GetChild(index).gameObject;

                // Only direct children that carry a card component are removed; the template and
                // any other children stay.
                if (child != questItemTemplate && child.TryGetComponent<BattlePassTaskItemUI>(out _))
                {
                    // Destroy is deferred until the end of the frame, so the card is hidden first
                    // to vanish immediately.
                    child.SetActive(false);
                    Destroy(child);
                }
            }
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        /// <summary>
        /// Server-owned progress and claim state. Reward ownership remains on the server.
        /// </summary>
        public void ApplyServerState(JArray states)
        {
            // States for ids not in questsById are logged and skipped by TryGetQuest. This
            // includes gold-only quests that were filtered out at configure time.
            if (!EnsureInitialized() || states == null)
            {
                return;
            }

            foreach (JToken stateToken in states)
            {
                string questId = stateToken["questId"]?.ToString();

                if (!TryGetQuest(questId, out QuestDefinition quest))
                {
                    continue;
                }

                // A missing progress value counts as 0. Values are clamped to the goal, so 12
                // against a goal of 10 stores 10.
                quest.progress = Mathf.Clamp(stateToken["progress"]?.Value<int>() ?? 0, 0, quest.goal);
                // Only an explicit true marks the quest claimed; a missing or false value clears
                // the flag.
                quest.claimed = stateToken["claimed"]?.Value<bool>() == true;
                // Server state overrides any local pending claim, which makes the card claimable
                // again if it is still complete and unclaimed.
                quest.claimPending = false;
                RefreshQuest(quest);
            }
        }

        /// <summary>
        /// Displays the connected server's quest catalogue. No quest content is invented locally.
        /// </summary>
        public void ConfigureFromServer(JObject config, bool goldPassUnlocked)
        {
            if (!EnsureInitialized() || config == null)
            {
                // When the panel is not initialized, EnsureInitialized has already logged, so this
                // extra error only covers a null config.
                if (config == null)
                {
                    Debug.LogError("[BattlePassTasksPanelUI] Server quest catalog is missing.", this);
                }
                return;
            }

            // Rebuilding discards all progress and claimed flags. New cards start at zero until
            // ApplyServerState runs again.
            questsById.Clear();
            ClearExistingQuestCards(dailyQuestContainer);
            ClearExistingQuestCards(eventQuestContainer);

            // Both lists are built before the results are checked, so a failure in the daily list
            // does not stop the event list.
            bool createdDaily = CreateQuestCards(config["dailyQuests"] as JArray, dailyQuestContainer, goldPassUnlocked);
            bool createdEvent = CreateQuestCards(config["eventQuests"] as JArray, eventQuestContainer, goldPassUnlocked);

            if (!createdDaily || !createdEvent)
            {
                Debug.LogError("[BattlePassTasksPanelUI] One or more server quests could not be displayed.", this);
            }
        }

        /// <summary>
        /// Returns false if the list is missing or any entry was invalid, duplicated or failed to
        /// clone. Valid entries are still shown either way. Gold-only entries skipped while the
        /// pass is locked do not count as failures.
        /// </summary>
        private bool CreateQuestCards(JArray definitions, Transform container, bool goldPassUnlocked)
        {
            if (definitions == null)
            {
                Debug.LogError($"[BattlePassTasksPanelUI] Server quest list for '{container.name}' is missing.", this);
                return false;
            }

            bool success = true;

            for (int index = 0; index < definitions.Count; index++)
            {
                JObject definition = definitions[index] as JObject;

                if (definition == null)
                {
                    Debug.LogError($"[BattlePassTasksPanelUI] Invalid quest object at index {index}.", this);
                    success = false;
                    continue;
                }

                if (definition["goldPassOnly"]?.Value<bool>() == true && !goldPassUnlocked)
                {
                    continue;
                }

                // The first instance carries empty text and is used only to validate the raw
                // fields. The fields are readonly, so a second instance is built with the
                // localized text.
                var quest = new QuestDefinition(
                    definition["id"]?.ToString(),
                    string.Empty,
                    string.Empty,
                    definition["metric"]?.ToString(),
                    definition["goal"]?.Value<int>() ?? 0,
                    definition["stars"]?.Value<int>() ?? 0);

                // A quest is rejected for a blank id, a non-positive goal or star reward, or a
                // metric with no presentation text.
                if (string.IsNullOrWhiteSpace(quest.id) || quest.goal <= 0 || quest.starReward <= 0 ||
                    !TryGetQuestPresentation(quest.metric, quest.goal, out string localizedTitle, out string localizedDescription))
                {
                    Debug.LogError($"[BattlePassTasksPanelUI] Invalid quest definition at index {index}.", this);
                    success = false;
                    continue;
                }

                quest = new QuestDefinition(
                    quest.id,
                    localizedTitle,
                    localizedDescription,
                    quest.metric,
                    quest.goal,
                    quest.starReward);

                // The dictionary is shared between both lists, so an id already used in the daily
                // list is also rejected in the event list.
                if (questsById.ContainsKey(quest.id))
                {
                    Debug.LogError($"[BattlePassTasksPanelUI] Duplicate quest id '{quest.id}'.", this);
                    success = false;
                    continue;
                }

                // Clones come from this panel's own template, not from the shared static copy.
                GameObject instance = Instantiate(questItemTemplate, container, false);
                instance.name = $"BattlePassQuest_{quest.id}";
                instance.SetActive(true);

                // The out argument writes straight into the quest's item field, which RefreshQuest
                // later binds.
                if (!instance.TryGetComponent(out quest.item))
                {
                    Debug.LogError($"[BattlePassTasksPanelUI] Cloned card '{instance.name}' has no BattlePassTaskItemUI component.", instance);
                    instance.SetActive(false);
                    Destroy(instance);
                    success = false;
                    continue;
                }

                questsById.Add(quest.id, quest);
                RefreshQuest(quest);
            }

            return success;
        }

        /// <summary>
        /// Returns polished English or Russian card copy for known metrics. Unknown metrics are rejected.
        /// </summary>
        public static bool TryGetQuestPresentation(string metric, int goal, out string title, out string description)
        {
            // The language is read when the card is built. The returned text is stored in
            // QuestDefinition and reused on every refresh until the catalogue is configured again.
            if (GameLocalization.CurrentLanguage == GameLocalization.Language.English)
            {
                return TryGetEnglishQuestPresentation(metric, goal, out title, out description);
            }

            switch (metric)
            {
                case "match":
                    string matchWord = RussianCount(goal, "матч", "матча", "матчей");
                    title = $"Сыграть {goal} {matchWord}";
                    description = "Завершайте матчи в любом режиме.";
                    break;
                case "kill":
                    string killWord = RussianCount(goal, "убийство", "убийства", "убийств");
                    title = $"Совершить {goal} {killWord}";
                    description = "Подтверждённые убийства противников в матчах.";
                    break;
                case "headshot":
                    string headshotWord = RussianCount(goal, "хедшот", "хедшота", "хедшотов");
                    title = $"Сделать {goal} {headshotWord}";
                    description = "Убивайте противников попаданием в голову.";
                    break;
                case "grenadeKill":
                    string grenadeKillWord = RussianCount(goal, "противника", "противников", "противников");
                    title = $"Убить гранатой {goal} {grenadeKillWord}";
                    description = "Устраняйте противников осколочной гранатой.";
                    break;
                case "knifeKill":
                    string knifeKillWord = RussianCount(goal, "противника", "противников", "противников");
                    title = $"Убить ножом {goal} {knifeKillWord}";
                    description = "Устраняйте противников ножом в PvP-матчах.";
                    break;
                // The title for damage has no count word, so the goal is not passed through
                // RussianCount.
                case "damage":
                    title = $"Нанести {goal} урона";
                    description = "Урон по противникам в PvP-матчах. Урон по союзникам не учитывается.";
                    break;
                case "assist":
                    string assistWord = RussianCount(goal, "ассист", "ассиста", "ассистов");
                    title = $"Получить {goal} {assistWord}";
                    description = "Помогайте команде устранять противников.";
                    break;
                case "win":
                    string winWord = RussianCount(goal, "победу", "победы", "побед");
                    title = $"Одержать {goal} {winWord}";
                    description = "Побеждайте в завершённых матчах.";
                    break;
                case "bombPlant":
                    string plantWord = RussianCount(goal, "бомбу", "бомбы", "бомб");
                    title = $"Установить {goal} {plantWord}";
                    description = "Устанавливайте бомбу за сторону атаки в режиме Bomb.";
                    break;
                case "bombDefuse":
                    string defuseWord = RussianCount(goal, "бомбу", "бомбы", "бомб");
                    title = $"Обезвредить {goal} {defuseWord}";
                    description = "Обезвреживайте установленную бомбу за сторону защиты.";
                    break;
                case "mvp":
                    string mvpWord = RussianCount(goal, "раз", "раза", "раз");
                    title = $"Стать MVP {goal} {mvpWord}";
                    description = "Получайте звание MVP раунда в режиме Bomb.";
                    break;
                // An unknown metric leaves both outputs empty and returns false, which makes
                // CreateQuestCards reject the quest.
                default:
                    title = string.Empty;
                    description = string.Empty;
                    return false;
            }

            return true;
        }

        private static bool TryGetEnglishQuestPresentation(
            string metric,
            int goal,
            out string title,
            out string description)
        {
            switch (metric)
            {
                case "match":
                    title = $"Play {goal} {EnglishCount(goal, "match", "matches")}";
                    description = "Complete matches in any game mode.";
                    break;
                case "kill":
                    title = $"Get {goal} {EnglishCount(goal, "kill", "kills")}";
                    description = "Get confirmed kills against opponents in matches.";
                    break;
                case "headshot":
                    title = $"Get {goal} {EnglishCount(goal, "headshot", "headshots")}";
                    description = "Eliminate opponents with headshots.";
                    break;
                case "grenadeKill":
                    title = $"Get {goal} {EnglishCount(goal, "grenade kill", "grenade kills")}";
                    description = "Eliminate opponents with a fragmentation grenade.";
                    break;
                case "knifeKill":
                    title = $"Get {goal} {EnglishCount(goal, "knife kill", "knife kills")}";
                    description = "Eliminate opponents with a knife in PvP matches.";
                    break;
                case "damage":
                    title = $"Deal {goal} damage";
                    description = "Damage opponents in PvP matches. Damage to teammates does not count.";
                    break;
                case "assist":
                    title = $"Get {goal} {EnglishCount(goal, "assist", "assists")}";
                    description = "Help your team eliminate opponents.";
                    break;
                case "win":
                    title = $"Win {goal} {EnglishCount(goal, "match", "matches")}";
                    description = "Win completed matches.";
                    break;
                case "bombPlant":
                    title = $"Plant the bomb {goal} {EnglishCount(goal, "time", "times")}";
                    description = "Plant the bomb as an attacker in Bomb mode.";
                    break;
                case "bombDefuse":
                    title = $"Defuse the bomb {goal} {EnglishCount(goal, "time", "times")}";
                    description = "Defuse the planted bomb as a defender.";
                    break;
                case "mvp":
                    title = $"Become round MVP {goal} {EnglishCount(goal, "time", "times")}";
                    description = "Earn the round MVP title in Bomb mode.";
                    break;
                default:
                    title = string.Empty;
                    description = string.Empty;
                    return false;
            }

            return true;
        }

        private static string EnglishCount(int value, string singular, string plural)
        {
            // Only exactly 1 takes the singular; 0 and every other value take the plural.
            return value == 1 ? singular : plural;
        }

        /// <summary>
        /// Chooses a Russian noun form from the last two digits of the value.
        /// </summary>
        private static string RussianCount(int value, string one, string few, string many)
        {
            int tens = value % 100;

            // Values ending in 11 to 14 always take the many form. Example: 11, 12 and 112 all
            // return many.
            if (tens is >= 11 and <= 14)
            {
                return many;
            }

            int units = value % 10;

            // Example: 1, 21 and 101 return one.
            if (units == 1)
            {
                return one;
            }

            // Example: 3 and 24 return few, while 5, 10 and 20 return many. A negative value gives
            // a negative remainder and falls through to many.
            return units is >= 2 and <= 4 ? few : many;
        }

        private bool EnsureInitialized()
        {
            if (initialized)
            {
                return true;
            }

            Debug.LogError("[BattlePassTasksPanelUI] Initialize the quest panel before using it.", this);
            return false;
        }

        private bool TryGetQuest(string questId, out QuestDefinition quest)
        {
            if (string.IsNullOrWhiteSpace(questId))
            {
                Debug.LogError("[BattlePassTasksPanelUI] Quest id cannot be empty.", this);
                quest = null;
                return false;
            }

            // A lookup miss is logged as an error rather than returned silently.
            if (questsById.TryGetValue(questId, out quest))
            {
                return true;
            }

            Debug.LogError($"[BattlePassTasksPanelUI] Quest '{questId}' was not found.", this);
            return false;
        }

        private void ClaimQuest(QuestDefinition quest)
        {
            // Guards against claiming twice, claiming while a request is in flight or claiming
            // before the goal is reached.
            if (quest.claimed || quest.claimPending || quest.progress < quest.goal)
            {
                return;
            }

            if (progressSource == null)
            {
                Debug.LogError("[BattlePassTasksPanelUI] Cannot claim quest: Battle Pass progress source is missing.", this);
                return;
            }

            // Setting pending and redrawing before the request disables the button, so repeated
            // clicks cannot send a second claim.
            quest.claimPending = true;
            RefreshQuest(quest);

            // The callback captures this quest object. If the catalogue is rebuilt before it runs,
            // it updates the old object, and RefreshQuest stops at its destroyed card.
            progressSource.ClaimQuest(quest.id, (bool success) =>
            {
                // On failure only the pending flag is cleared, so the button becomes claimable
                // again.
                quest.claimPending = false;

                if (success)
                {
                    quest.claimed = true;
                }

                RefreshQuest(quest);
            });
        }

        private void RefreshQuest(QuestDefinition quest)
        {
            // Unity's null check on the component also treats a destroyed card as null.
            if (quest.item == null)
            {
                return;
            }

            // A new closure is passed on every refresh and replaces the card's previous callback.
            // Each click therefore claims the quest this refresh belongs to.
            quest.item.Bind(
                quest.title,
                quest.description,
                quest.progress,
                quest.goal,
                quest.starReward,
                quest.claimed,
                () => ClaimQuest(quest),
                quest.claimPending);
        }

        /// <summary>
        /// Readonly fields hold catalogue data fixed when the card is created. The mutable fields
        /// hold server progress, the local claim state and the bound card.
        /// </summary>
        private sealed class QuestDefinition
        {
            public readonly string id;
            public readonly string title;
            public readonly string description;
            public readonly string metric;
            public readonly int goal;
            public readonly int starReward;
            public int progress;
            public bool claimed;
            public bool claimPending;
            public BattlePassTaskItemUI item;

            public QuestDefinition(string id, string title, string description, string metric, int goal, int starReward)
            {
                this.id = id;
                this.title = title;
                this.description = description;
                this.metric = metric;
                this.goal = goal;
                this.starReward = starReward;
            }
        }
    }
}
