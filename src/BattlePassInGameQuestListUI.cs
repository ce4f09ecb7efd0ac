/*
 * Builds read-only battle pass quest cards from a server catalog, fills them with per-quest
 * progress from state messages, and polls the server for fresh state. Initialize must run first:
 * it validates the card template, subscribes to the PlayerStatusManager catalog and state events,
 * replays any cached catalog and state, and starts a polling coroutine. A catalog update rebuilds
 * every card from a deep copy of the catalog. Event-driven states and poll responses both go
 * through ApplyQuestState, which rebuilds only when the gold-pass status changes and otherwise
 * just rewrites progress. RefreshQuestCards then sorts the entries and reorders the cards to
 * match, keeping the hidden template last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;

/// <summary>
/// Внутриигровой список заданий боевого пропуска. Карточки создаются по каталогу сервера
/// и периодически обновляются.
/// </summary>
public sealed class BattlePassInGameQuestListUI : MonoBehaviour
{
    /// <summary>
    /// Delay between poll requests, waited with WaitForSecondsRealtime so Time.timeScale does not
    /// stretch it.
    /// </summary>
    private const float RefreshIntervalSeconds = 10f;

    /// <summary>
    /// One entry per accepted catalog definition: id, goal and stars come from the catalog,
    /// progress and completed from the latest state, and item is the spawned card clone.
    /// </summary>
    private sealed class QuestEntry
    {
        public string id;
        public string title;
        public string description;
        public int goal;
        public int stars;
        public int progress;
        public bool daily;
        public bool completed;
        public BattlePassTaskItemUI item;
    }

    /// <summary>
    /// Holds the entries in display order, because RefreshQuestCards sorts this list in place.
    /// </summary>
    private readonly List<QuestEntry> quests = new List<QuestEntry>();

    private Transform questContainer;
    private GameObject questTemplate;
    /// <summary>
    /// Deep copy of the last accepted catalog; it stays null until a catalog with both quest arrays
    /// arrives, and RefreshFromServer does nothing while it is null.
    /// </summary>
    private JObject catalog;
    private JArray latestQuestStates;
    /// <summary>
    /// Read by AddQuests to skip goldPassOnly definitions, so ApplyQuestState must set it before
    /// any rebuild.
    /// </summary>
    private bool hasGoldPass;
    private bool hasQuestState;
    /// <summary>
    /// Set only after the template checks pass; both event handlers return early while it is false,
    /// and a second Initialize call is blocked by it.
    /// </summary>
    private bool initialized;
    private Coroutine refreshCoroutine;

    /// <summary>
    /// Проверяет шаблон карточки, подписывается на обновления пропуска и применяет уже
    /// закэшированные каталог и состояние.
    /// </summary>
    public void Initialize(Transform container, GameObject template)
    {
        if (initialized)
            return;

        // SetContainer ignores null, so a null argument leaves any earlier container in place and
        // the check below fails only when none was ever set.
        SetContainer(container);

        if (questContainer == null || template == null)
        {
            Debug.LogError("[BattlePassHUD] Assign the quest container and BattlePassTaskItemUI template.", this);
            return;
        }

        if (!template.TryGetComponent<BattlePassTaskItemUI>(out BattlePassTaskItemUI questTemplateUI))
        {
            Debug.LogError("[BattlePassHUD] Quest template must have a BattlePassTaskItemUI component.", template);
            return;
        }
        // Rejecting an incomplete template here means every card cloned later starts from a
        // template with all of these references assigned.
        if (questTemplateUI.titleText == null || questTemplateUI.descriptionText == null ||
            questTemplateUI.progressText == null || questTemplateUI.rewardText == null ||
            questTemplateUI.claimButtonText == null || questTemplateUI.progressFill == null ||
            questTemplateUI.claimButton == null || questTemplateUI.IsComplete == null)
        {
            Debug.LogError("[BattlePassHUD] Quest template is missing required UI references.", template);
            return;
        }

        questTemplate = template;
        // Must be true before the cached catalog and state are replayed below, since both handlers
        // ignore input until it is set.
        initialized = true;

        // Шаблон остаётся скрытым образцом, игровые карточки создаются его копиями.
        questTemplate.SetActive(false);
        questTemplate.transform.SetAsLastSibling();
        // Clears leftover children of the container, skipping only the template.
        ClearGeneratedCards();

        PlayerStatusManager.BattlePassCatalogUpdated += HandleCatalogUpdated;
        PlayerStatusManager.BattlePassStateUpdated += HandleStateUpdated;

        // If a state arrived with no catalog yet, ApplyQuestState just stores it, and
        // HandleCatalogUpdated later applies the stored values to the new cards.
        PlayerStatusManager manager = PlayerStatusManager.Instance;
        if (manager != null && manager.CachedBattlePassCatalog != null)
            HandleCatalogUpdated(manager.CachedBattlePassCatalog);
        if (manager != null && manager.CachedBattlePassState != null)
            HandleStateUpdated(manager.CachedBattlePassState);

        // StartCoroutine cannot run on an inactive object, so no polling starts here when the
        // component is inactive.
        if (refreshCoroutine == null && isActiveAndEnabled)
            refreshCoroutine = StartCoroutine(RefreshRoutine());
    }

    /// <summary>
    /// Задаёт контейнер, в котором создаются карточки заданий.
    /// </summary>
    public void SetContainer(Transform container)
    {
        if (container == null)
        {
            Debug.LogError("[BattlePassHUD] Quest container is not assigned.", this);
            return;
        }

        questContainer = container;
    }

    public void Show()
    {
        SetVisible(true);
    }

    public void Hide()
    {
        SetVisible(false);
    }

    private void SetVisible(bool visible)
    {
        if (questContainer == null)
        {
            Debug.LogError("[BattlePassHUD] Cannot change visibility without a quest container.", this);
            return;
        }
        // Toggles the container's GameObject, which hides or shows all cards together.
        questContainer.gameObject.SetActive(visible);
    }

    private void OnDestroy()
    {
        // The events are static, so without unsubscribing they would keep calling into this
        // destroyed component.
        PlayerStatusManager.BattlePassCatalogUpdated -= HandleCatalogUpdated;
        PlayerStatusManager.BattlePassStateUpdated -= HandleStateUpdated;
        if (refreshCoroutine != null)
            StopCoroutine(refreshCoroutine);
    }

    private void HandleStateUpdated(JObject state)
    {
        // Only a state whose status is exactly "success" is used; a missing or false hasGoldPass
        // counts as no gold pass.
        if (!initialized || state == null || !string.Equals(state["status"]?.ToString(), "success", StringComparison.Ordinal))
            return;

        ApplyQuestState(state["quests"] as JArray, state["hasGoldPass"]?.Value<bool>() == true);
    }

    private void ClearGeneratedCards()
    {
        for (int index = questContainer.childCount - 1; index >= 0; index--)
        {
            Transform child = questContainer.GetChild(index);
            if (child.gameObject == questTemplate)
                continue;
            // Destroy takes effect only at the end of the frame, so the card is deactivated first
            // to hide it at once, before new cards are created beside it.
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
    }

    private void HandleCatalogUpdated(JObject receivedCatalog)
    {
        if (!initialized || receivedCatalog == null)
            return;
        // A catalog missing either array is rejected whole, and the previous catalog and cards
        // stay as they were.
        if (!(receivedCatalog["dailyQuests"] is JArray) || !(receivedCatalog["eventQuests"] is JArray))
        {
            Debug.LogError("[BattlePassHUD] Server catalog is missing dailyQuests or eventQuests.", this);
            return;
        }

        // A deep copy is stored so later edits to the received object do not change the stored
        // catalog.
        catalog = (JObject)receivedCatalog.DeepClone();

        RebuildQuestCards();

        // Reapplies the last known progress to the freshly built entries; without a stored state
        // the cards show zero progress.
        if (hasQuestState)
            ApplyQuestValues(latestQuestStates);
        else
            RefreshQuestCards();
    }

    private void RebuildQuestCards()
    {
        // Every rebuild discards all entries and cards and recreates them, adding daily quests
        // before event quests.
        quests.Clear();
        ClearGeneratedCards();
        AddQuests(catalog["dailyQuests"] as JArray, daily: true);
        AddQuests(catalog["eventQuests"] as JArray, daily: false);
    }

    private void AddQuests(JArray definitions, bool daily)
    {
        if (definitions == null)
        {
            Debug.LogError($"[BattlePassHUD] Server quest definitions are missing for {(daily ? "daily" : "event")} quests.", this);
            return;
        }

        foreach (JToken token in definitions)
        {
            if (!(token is JObject definition))
                continue;
            // goldPassOnly quests appear only with a gold pass, which is why a change of gold
            // status forces a rebuild.
            if (definition["goldPassOnly"]?.Value<bool>() == true && !hasGoldPass)
                continue;

            string key = definition["id"]?.ToString();
            string metric = definition["metric"]?.ToString();
            int goal = definition["goal"]?.Value<int>() ?? 0;
            int stars = definition["stars"]?.Value<int>() ?? 0;
            // A positive goal also keeps the Mathf.Clamp range in ApplyQuestValues valid; a metric
            // that TryGetQuestPresentation rejects drops the quest the same way as a missing id.
            if (string.IsNullOrWhiteSpace(key) || goal <= 0 || stars <= 0 ||
                !BattlePassTasksPanelUI.TryGetQuestPresentation(metric, goal, out string title, out string description))
            {
                Debug.LogError($"[BattlePassHUD] Invalid quest definition '{key ?? "?"}'.", this);
                continue;
            }

            // The template is inactive, so each clone starts inactive and has to be switched on.
            GameObject card = Instantiate(questTemplate, questContainer, false);
            card.name = "BattlePassHUDQuest_" + key;
            card.SetActive(true);

            // A clone without the component is destroyed at once and gets no entry.
            if (!card.TryGetComponent<BattlePassTaskItemUI>(out BattlePassTaskItemUI item))
            {
                Debug.LogError($"[BattlePassHUD] Quest template clone '{card.name}' has no BattlePassTaskItemUI.", card);
                Destroy(card);
                continue;
            }

            quests.Add(new QuestEntry
            {
                id = key,
                title = title,
                description = description,
                goal = goal,
                stars = stars,
                daily = daily,
                item = item
            });
        }
    }

    private void ApplyQuestState(JArray states, bool goldUnlocked)
    {
        // True on the first state or when the gold flag flips. Example: the first poll with
        // hasGoldPass false rebuilds the cards, and later polls with the same flag only update
        // progress.
        bool passStatusChanged = !hasQuestState || hasGoldPass != goldUnlocked;
        latestQuestStates = states != null ? (JArray)states.DeepClone() : null;
        hasQuestState = states != null;
        // The flags are updated before the catalog check so that a state received before any
        // catalog still sets the gold filter used when the catalog arrives.
        hasGoldPass = goldUnlocked;

        if (catalog == null)
            return;

        // Смена статуса пропуска меняет набор платных и бесплатных заданий. Обычное
        // 10-секундное фоновое обновление не трогает этот набор, чтобы не мигать списком.
        if (passStatusChanged)
            RebuildQuestCards();

        // With no quests array the entries keep their current progress, and hasQuestState is now
        // false, so the next state carrying an array rebuilds the cards.
        if (latestQuestStates == null)
        {
            RefreshQuestCards();
            return;
        }
        ApplyQuestValues(latestQuestStates);
    }

    private void ApplyQuestValues(JArray states)
    {
        // Indexes the states by questId; with duplicate ids the last one wins, and entries with an
        // empty id are ignored.
        Dictionary<string, JObject> states2 = new Dictionary<string, JObject>(StringComparer.Ordinal);
        foreach (JToken token in states)
        {
            if (token is JObject state && !string.IsNullOrWhiteSpace(state["questId"]?.ToString()))
                states2[state["questId"].ToString()] = state;
        }

        foreach (QuestEntry quest in quests)
        {
            if (states2.TryGetValue(quest.id, out JObject state))
            {
                // Example with goal 5: a server progress of 7 becomes 5 and completed, -2 becomes
                // 0, and a missing progress becomes 0.
                quest.progress = Mathf.Clamp(state["progress"]?.Value<int>() ?? 0, 0, quest.goal);
                quest.completed = quest.progress >= quest.goal;
            }
            else
            {
                // Quests absent from the state are reset rather than left with older values.
                quest.progress = 0;
                quest.completed = false;
            }
        }
        RefreshQuestCards();
    }

    private void RefreshQuestCards()
    {
        // Order is daily before event, then unfinished before completed, then fewer steps
        // remaining, then ordinal id. Example: a daily quest at 8 of 10 (2 left) comes before a
        // daily quest at 0 of 3 (3 left).
        quests.Sort((left, right) =>
        {
            int byCategory = right.daily.CompareTo(left.daily);
            if (byCategory != 0) return byCategory;
            int byCompletion = left.completed.CompareTo(right.completed);
            if (byCompletion != 0) return byCompletion;
            int byRemaining = (left.goal - left.progress).CompareTo(right.goal - right.progress);
            return byRemaining == 0 ? string.CompareOrdinal(left.id, right.id) : byRemaining;
        });

        for (int index = 0; index < quests.Count; index++)
        {
            QuestEntry quest = quests[index];
            quest.item.BindReadOnly((quest.daily ? "ЕЖЕДНЕВНО: " : "СОБЫТИЕ: ") + quest.title,
                                    quest.description,
                                    quest.progress,
                                    quest.goal,
                                    quest.stars);
            // The sibling index follows the sort position, so the layout order matches the list.
            quest.item.transform.SetSiblingIndex(index);
        }
        // Runs after reindexing so the template never sits between the cards.
        questTemplate.transform.SetAsLastSibling();
    }

    private IEnumerator RefreshRoutine()
    {
        // Sends the first request immediately, then one request per interval until the coroutine
        // is stopped.
        while (true)
        {
            RefreshFromServer();
            yield return new WaitForSecondsRealtime(RefreshIntervalSeconds);
        }
    }

    private void RefreshFromServer()
    {
        PlayerStatusManager manager = PlayerStatusManager.Instance;
        // When a request is skipped the routine still waits the full interval before trying again.
        if (manager == null || catalog == null || !manager.IsBattlePassStateConnectionReady)
            return;

        manager.SendBattlePassRequest(new JObject
        {
            ["type"] = "battle_pass_get",
            ["eventId"] = catalog?["eventId"]?.Value<int>() ?? 1
        }, response =>
        {
            // The response can arrive after the component is destroyed; Unity's overloaded ==
            // reports a destroyed component as null, so such late responses are dropped.
            if (this == null || !isActiveAndEnabled)
                return;
            if (!string.Equals(response["status"]?.ToString(), "success", StringComparison.Ordinal))
            {
                Debug.LogWarning("[BattlePassHUD] Failed to refresh quest progress: " + (response["message"]?.ToString() ?? "unknown error"), this);
                return;
            }

            // A successful poll goes through the same path as a pushed state update.
            ApplyQuestState(response["quests"] as JArray, response["hasGoldPass"]?.Value<bool>() == true);
        });
    }
}
