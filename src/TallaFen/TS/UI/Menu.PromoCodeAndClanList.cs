/*
 * Runs two parts of the main menu: promo code redemption and the clan screens. A promo code goes
 * over the game server socket with a generated requestId, and its callback waits in
 * pendingPromoCodeRequests until HandlePromoCodeWsResponse routes the matching reply. When the
 * socket is not ready, the code is sent as an HTTP form post instead. Both paths produce a JObject
 * with status, rewardType and rewardValue, which ApplyPromoCodeReward turns into a rewards panel
 * and a follow-up inventory or currency reload. The clan side caches allClans behind _clansLoaded,
 * debounces search typing, moves updated clans to the front of the cache, and asks the membership
 * endpoint which panels to show; HideAllPanels is the shared reset before the clan tab or the
 * battle pass overlay is shown.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using TMPro;
using TallaFen.TS;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Accounts;
using TallaFen.TS.Items;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using YandexMobileAds;
using YandexMobileAds.Base;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace TallaFen.TS.UI
{
public partial class Menu : MonoBehaviour
{
    /// <summary>
    /// Rebuilds the reward list from scratch. A currency row is added only when its amount is
    /// positive and its icon is assigned, so ShowRewardsPanel(0, 0) or missing icons leave the
    /// panel closed and empty. For example, rubles 0 and gold 500 give one gold row and open the
    /// panel.
    /// </summary>
    public void ShowRewardsPanel(int rubles = 0, int gold = 0)
    {
        if (rewardsPanel == null || rewardsItemsContent == null || rewardItemPrefab == null)
        {
            UnityEngine.Debug.LogError("[Rewards] rewardsPanel, rewardsItemsContent или rewardItemPrefab не назначены!");
            return;
        }

        // Old rows are destroyed first so repeated calls don't stack rows. Destroy only takes
        // effect at the end of the frame, so the old children still exist while the new ones are
        // created.
        foreach (Transform child in rewardsItemsContent)
            Destroy(child.gameObject);

        var items = new List<RewardData>();
        if (rubles > 0 && rubleIcon != null)
            items.Add(new RewardData("РУБ", rubles, rubleIcon, Color.white, new Color(1f, 0.84f, 0f)));
        if (gold > 0 && goldIcon != null)
            items.Add(new RewardData("ЗОЛОТО", gold, goldIcon, Color.white, new Color(1f, 0.84f, 0f)));
        if (items.Count > 0)
        {
            foreach (var item in items)
            {
                // A prefab without RewardItemUI is still instantiated but stays blank.
                GameObject go = Instantiate(rewardItemPrefab, rewardsItemsContent);
                RewardItemUI ui = go.GetComponent<RewardItemUI>();
                if (ui != null)
                    ui.SetRewardData(item);
            }
            rewardsPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Public entry that can fill the input with a code before taking the same path as the button.
    /// A null or empty code keeps what the user typed. The busy flag is checked first so a prefill
    /// cannot overwrite the field while a request is running.
    /// </summary>
    public void ActivatePromoCode(string code = null)
    {
        if (promoActivationInProgress)
            return;

        if (!string.IsNullOrEmpty(code) && promoCodeInput != null)
            promoCodeInput.text = code;

        OnPromoCodeActivateClicked();
    }

    /// <summary>
    /// Routes a socket reply to the coroutine that sent it. Only replies whose requestId is still
    /// pending are handled. The entry is removed before the callback runs, so a duplicate reply
    /// with the same id is ignored, and a reply that arrives after the coroutine gave up finds no
    /// entry and is dropped.
    /// </summary>
    public void HandlePromoCodeWsResponse(JObject response)
    {
        if (response == null)
            return;

        string requestId = response["requestId"]?.ToString();
        if (string.IsNullOrEmpty(requestId)
            || !pendingPromoCodeRequests.TryGetValue(requestId, out Action<JObject> callback))
            return;

        pendingPromoCodeRequests.Remove(requestId);
        callback?.Invoke(response);
    }

    /// <summary>
    /// Whitespace-only input counts as empty after the trim and shows a notice instead of
    /// contacting the server.
    /// </summary>
    private void OnPromoCodeActivateClicked()
    {
        if (promoActivationInProgress)
            return;

        string code = promoCodeInput != null ? promoCodeInput.text.Trim() : string.Empty;
        if (string.IsNullOrEmpty(code))
        {
            NoticeManager.Resolve()?.FastError(
                "Промокод",
                new NoticeManager.Args.ArgsButton { but_txt = "ОК", type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Agree },
                "Введите промокод.",
                string.Empty
            );
            return;
        }

        StartCoroutine(ActivatePromoCodeCoroutine(code));
    }

    /// <summary>
    /// Runs one activation end to end. The busy flag is set and the button disabled before the
    /// first yield, so a second click during the request returns early in both entry points.
    /// Failures from either transport land in error, and the final notice prefers that text, then
    /// the server's message, then a generic one.
    /// </summary>
    private IEnumerator ActivatePromoCodeCoroutine(string code)
    {
        promoActivationInProgress = true;
        if (promoCodeActivateButton != null)
            promoCodeActivateButton.interactable = false;

        PlayerStatusManager.Instance?.ShowWaitOverlay();
        JObject response = null;
        string error = null;

        // The socket path needs a ready connection and a profile to take userId from; otherwise
        // the HTTP fallback is used.
        if (testServer != null && testServer.IsReadyToSend && ProfileManager.instance != null)
        {
            // The id joins userId with the current UtcNow tick count, so two activations by one
            // user get distinct keys; for user 42 it reads promo_42_ followed by the ticks.
            string requestId = $"promo_{ProfileManager.instance.userId}_{DateTime.UtcNow.Ticks}";
            bool arrived = false;
            bool sendCompleted = false;
            bool sendOk = false;

            // Registered before sending, so even a very fast reply finds its callback. The lambda
            // writes the captured response and arrived locals that the wait loop below polls.
            pendingPromoCodeRequests[requestId] = payload =>
            {
                response = payload;
                arrived = true;
            };

            JObject wsData = new JObject
            {
                ["type"] = "activate_promo_code",
                ["code"] = code,
                ["requestId"] = requestId,
                ["userId"] = ProfileManager.instance.userId,
                ["sessionToken"] = SessionManager.SessionToken
            };

            // This callback only reports whether the message went out; the answer itself comes
            // later through HandlePromoCodeWsResponse.
            testServer.SendServerMessage(wsData, (ok) =>
            {
                sendOk = ok;
                sendCompleted = true;
            });

            float sendStart = Time.time;
            // Waits at most 2 seconds of Time.time for the send acknowledgement. A failed send and
            // an acknowledgement that never comes both lead to the no-connection error.
            while (!sendCompleted && Time.time - sendStart < 2f)
                yield return null;

            if (sendCompleted && sendOk)
            {
                float waitStart = Time.time;
                // Then waits up to promoWsTimeoutSeconds for the reply. If it never arrives, error
                // is set and response stays null.
                while (!arrived && Time.time - waitStart < promoWsTimeoutSeconds)
                    yield return null;
                if (!arrived)
                    error = "Превышено время ожидания ответа сервера";
            }
            else
            {
                error = "Нет соединения с сервером";
            }

            // Removing the entry on every outcome means a late reply can no longer write into this
            // finished coroutine's locals.
            pendingPromoCodeRequests.Remove(requestId);
        }
        else
        {
            // The nested coroutine reports through a callback because it cannot return a value.
            // Success fills response and failure fills error.
            yield return StartCoroutine(ActivatePromoCodeHttpFallback(
                code,
                (ok, resp, err) =>
                {
                    if (ok)
                        response = resp;
                    else
                        error = err;
                }
            ));
        }

        // UI state is restored before the result is examined, so both the success and the error
        // branches leave the button usable again.
        PlayerStatusManager.Instance?.HideWaitOverlay();
        if (promoCodeActivateButton != null)
            promoCodeActivateButton.interactable = true;
        promoActivationInProgress = false;

        if (response != null)
        {
            string status = response["status"]?.ToString();
            // Only the exact status string success counts. Any other value, or a missing status,
            // falls through to the error notice.
            if (status == "success")
            {
                ApplyPromoCodeReward(response);
                if (promoCodeInput != null)
                    promoCodeInput.text = string.Empty;
                yield break;
            }
        }

        string message = error;
        // Transport errors take priority. A delivered reply with status error shows its own
        // message field, and a reply with neither text gets the generic invalid-code text.
        if (string.IsNullOrEmpty(message))
            message = response?["message"]?.ToString();
        if (string.IsNullOrEmpty(message))
            message = "Неверный или уже использованный промокод";

        NoticeManager.Resolve()?.FastError(
            "Промокод",
            new NoticeManager.Args.ArgsButton { but_txt = "ОК", type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Agree },
            message,
            string.Empty
        );
    }

    /// <summary>
    /// Posts code, userId and token as a form and converts the reply into the same JObject shape
    /// the socket path produces, so the caller handles both the same way. A missing profile or a
    /// userId of zero or less stops before any request.
    /// </summary>
    private IEnumerator ActivatePromoCodeHttpFallback(string code, Action<bool, JObject, string> onDone)
    {
        if (ProfileManager.instance == null || ProfileManager.instance.userId <= 0)
        {
            onDone?.Invoke(false, null, "Нужен повторный вход в аккаунт");
            yield break;
        }

        WWWForm form = new WWWForm();
        form.AddField("code", code);
        form.AddField("userId", ProfileManager.instance.userId);
        form.AddField("token", SessionManager.SessionToken);

        string url = ProfileManager.instance.serverUrl + "activate_promo_code.php";
        // The using block disposes the request on every exit, including the early yield breaks.
        using (var www = UnityWebRequest.Post(url, form))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                onDone?.Invoke(false, null, "Ошибка соединения: " + www.error);
                yield break;
            }

            PromoCodeResponse wrapper = null;
            try
            {
                // A body that is not valid JSON throws here and is reported as a server response
                // error.
                wrapper = JsonUtility.FromJson<PromoCodeResponse>(www.downloadHandler.text);
            }
            catch (Exception e)
            {
                onDone?.Invoke(false, null, "Ошибка ответа сервера: " + e.Message);
                yield break;
            }

            // A reply fails when success is false, or when error or message is non-empty even with
            // success true. The error text is preferred over message, and with both empty the
            // not-found text is used.
            if (wrapper == null || !wrapper.success || !string.IsNullOrEmpty(wrapper.error) || !string.IsNullOrEmpty(wrapper.message))
            {
                string errMsg = !string.IsNullOrEmpty(wrapper?.error) ? wrapper.error : wrapper?.message;
                onDone?.Invoke(false, null, !string.IsNullOrEmpty(errMsg) ? errMsg : "Промокод не найден");
                yield break;
            }

            // type and value are renamed to rewardType and rewardValue, the keys
            // ApplyPromoCodeReward reads.
            onDone?.Invoke(true, new JObject
            {
                ["status"] = "success",
                ["rewardType"] = wrapper.type,
                ["rewardValue"] = wrapper.value
            }, null);
        }
    }

    /// <summary>
    /// Turns the reward type into UI feedback and a data reload. rewardType is lower-cased, so
    /// matching ignores case, and a missing field becomes an empty string that lands in the default
    /// branch. Numeric values go through int.Parse, so a non-number or an overflowing value throws
    /// and is reported by the catch block.
    /// </summary>
    private void ApplyPromoCodeReward(JObject response)
    {
        string type = response["rewardType"]?.ToString()?.ToLowerInvariant() ?? string.Empty;
        string value = response["rewardValue"]?.ToString() ?? string.Empty;

        // Nothing is applied at all without the inventory singleton, because skin and case icons
        // are read from it.
        if (TallaFen.TS.Items.Inventory.instance == null)
        {
            UnityEngine.Debug.LogWarning("[Promo] Inventory.instance is null");
            return;
        }

        try
        {
            switch (type)
            {
                case "skin":
                {
                    int skinIndex = int.Parse(value);
                    Sprite skinIcon = null;
                    // An index outside the skins array still shows the reward row, only without an
                    // icon; for example, index 5 with 3 skins gives a null icon.
                    if (skinIndex >= 0 && skinIndex < TallaFen.TS.Items.Inventory.instance.skins.Length)
                        skinIcon = TallaFen.TS.Items.Inventory.instance.skins[skinIndex].icon;

                    ClearRewardsPanel();
                    DisplayRewardItem("СКИН", 1, skinIcon);
                    OpenRewardsPanel();
                    // The reload runs as a separate coroutine, so the panel appears before the
                    // server round trip finishes.
                    StartCoroutine(RefreshInventoryAfterPromoCoroutine());
                    break;
                }
                case "case":
                {
                    int caseIndex = int.Parse(value);
                    Sprite caseIcon = null;
                    if (caseIndex >= 0 && caseIndex < TallaFen.TS.Items.Inventory.instance.cases.Length)
                        caseIcon = TallaFen.TS.Items.Inventory.instance.cases[caseIndex].icon;

                    ClearRewardsPanel();
                    DisplayRewardItem("КЕЙС", 1, caseIcon);
                    OpenRewardsPanel();
                    StartCoroutine(RefreshInventoryAfterPromoCoroutine());
                    break;
                }
                case "background":
                    // Profile backgrounds have no inventory icon, so the row uses a null sprite
                    // while the current user's background is reloaded.
                    StartCoroutine(ProfileManager.instance.LoadProfileBackgroundCoroutine(ProfileManager.instance.userId));
                    ClearRewardsPanel();
                    DisplayRewardItem("ФОН ПРОФИЛЯ", 1, null);
                    OpenRewardsPanel();
                    break;
                case "mini_profile_background":
                    StartCoroutine(ProfileManager.instance.LoadMiniProfileBackgroundCoroutine(ProfileManager.instance.userId));
                    ClearRewardsPanel();
                    DisplayRewardItem("МИНИ-ФОН", 1, null);
                    OpenRewardsPanel();
                    break;
                case "money":
                {
                    int goldMoney = int.Parse(value);
                    // The money type is shown as gold. Balances are then reloaded from the server
                    // rather than changed locally.
                    ShowRewardsPanel(rubles: 0, gold: goldMoney);
                    StartCoroutine(RefreshCurrencyAfterPromoCoroutine());
                    break;
                }
                case "rubles":
                {
                    int rublesAmount = int.Parse(value);
                    ShowRewardsPanel(rubles: rublesAmount, gold: 0);
                    StartCoroutine(RefreshCurrencyAfterPromoCoroutine());
                    break;
                }
                default:
                {
                    NoticeManager notice = NoticeManager.Resolve();
                    notice?.FastError(
                        "Промокод",
                        new NoticeManager.Args.ArgsButton { but_txt = "ОК", type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Agree },
                        "Неизвестный тип награды.",
                        string.Empty
                    );
                    break;
                }
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("[Promo] Apply reward failed: " + e.Message);
            NoticeManager notice = NoticeManager.Resolve();
            notice?.FastError(
                "Промокод",
                new NoticeManager.Args.ArgsButton { but_txt = "ОК", type = NoticeManager.Args.ArgsButton.ArgsBtn_Type.Agree },
                "Ошибка применения награды.",
                e.Message
            );
        }
    }

    /// <summary>
    /// Waits one frame, then prefers the active inventory over the singleton and stops quietly if
    /// neither exists. The steps run in order: inventory, then new-skin flags, and only then the
    /// badge update, so the badge reflects the fresh data.
    /// </summary>
    private IEnumerator RefreshInventoryAfterPromoCoroutine()
    {
        yield return null;

        Inventory inv = Inventory.GetActive();
        if (inv == null)
            inv = Inventory.instance;
        if (inv == null)
            yield break;

        yield return StartCoroutine(inv.LoadInventoryFromServerCoroutine_Public(true, false));
        yield return StartCoroutine(inv.LoadNewSkinsFlags());
        inventoryPanelController?.UpdateNewSkinsNotification();
    }

    /// <summary>
    /// Same frame delay and inventory lookup as the inventory refresh, but only the currency
    /// balances are reloaded.
    /// </summary>
    private IEnumerator RefreshCurrencyAfterPromoCoroutine()
    {
        yield return null;

        Inventory inv = Inventory.GetActive();
        if (inv == null)
            inv = Inventory.instance;
        if (inv == null)
            yield break;

        yield return StartCoroutine(inv.LoadCurrencyFromServer());
    }

/// <summary>
/// Fetches the full clan list and replaces allClans only when the parsed status is success. Any
/// other status leaves the previous list and _clansLoaded unchanged, with no notice. Null entries
/// are filtered out so later searches can read each element. Network and parse failures log and
/// show an error.
/// </summary>
public IEnumerator LoadClansFromServer()
{
    string url = "https://game-api.example:8888/api/clans";
    UnityWebRequest www = UnityWebRequest.Get(url);
    yield return www.SendWebRequest();
    if (www.result == UnityWebRequest.Result.Success)
    {
        string json = www.downloadHandler.text.Trim();

        // Удаляем BOM, если он есть
        if (json.Length > 0 && json[0] == '\uFEFF')
            json = json.Substring(1);

        try
        {
            // JsonUtility needs an object at the root, so the list must arrive inside the clans
            // field of ClanListResponse.
            ClanListResponse response = JsonUtility.FromJson<ClanListResponse>(json);
            if (response != null && response.status == "success")
            {
                allClans = response.clans != null
                    ? new List<ClanData>(response.clans).FindAll((ClanData c) => c != null)
                    : new List<ClanData>();
                _clansLoaded = true;
                UnityEngine.Debug.Log($"[CLAN UI] Загружено кланов с сервера: {allClans.Count}");
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[CLAN UI] Ошибка парсинга JSON: " + ex.Message);
            ShowOperationError("Кланы", "Не удалось обработать список кланов.");
        }
    }
    else
    {
        UnityEngine.Debug.LogError("[CLAN UI] Ошибка загрузки кланов: " + www.error);
        ShowOperationError("Кланы", "Не удалось загрузить список кланов.");
    }
}

/// <summary>
/// After this, typing no longer searches, and the next search click goes through
/// LoadClansAndDisplayFirstPage instead of searching the cache.
/// </summary>
public void InvalidateClanListCache()
{
    _clansLoaded = false;
    _clanListDisplayed = 0;
}

/// <summary>
/// Each listener is removed before it is added, so wiring twice still leaves one handler and each
/// search runs once.
/// </summary>
private void WireClanSearch()
{
    if (searchFieldFindClan != null)
    {
        searchFieldFindClan.onValueChanged.RemoveListener(OnClanSearchTextChanged);
        searchFieldFindClan.onValueChanged.AddListener(OnClanSearchTextChanged);
    }
    if (searchClanButton != null)
    {
        searchClanButton.onClick.RemoveListener(OnClanSearchClicked);
        searchClanButton.onClick.AddListener(OnClanSearchClicked);
    }
}

/// <summary>
/// Typing searches only once the list is loaded and tab index 2 is current. Each keystroke restarts
/// a 0.25 second wait, so five fast keystrokes trigger a single search.
/// </summary>
private void OnClanSearchTextChanged(string _)
{
    if (!_clansLoaded || currentTabIndex != 2)
        return;
    if (_clanSearchDebounceCoroutine != null)
        StopCoroutine(_clanSearchDebounceCoroutine);
    _clanSearchDebounceCoroutine = StartCoroutine(SearchClansAfterTyping());
}

private IEnumerator SearchClansAfterTyping()
{
    // A realtime wait, so the debounce ends the same way whatever the time scale is.
    yield return new WaitForSecondsRealtime(0.25f);
    _clanSearchDebounceCoroutine = null;
    SearchAndDisplayClans();
}

/// <summary>
/// A click cancels any pending debounced search and searches at once, loading the list first if it
/// is not cached.
/// </summary>
private void OnClanSearchClicked()
{
    if (_clanSearchDebounceCoroutine != null)
    {
        StopCoroutine(_clanSearchDebounceCoroutine);
        _clanSearchDebounceCoroutine = null;
    }
    if (_clansLoaded)
        SearchAndDisplayClans();
    else
        StartCoroutine(LoadClansAndDisplayFirstPage());
}

/// <summary>
/// Keeps the clan UI cache in sync after server-side clan updates.
/// </summary>
public void UpsertClanInList(ClanData clan)
{
    // A clan with neither id nor clan_id is ignored. A cached entry is treated as the same clan
    // when its id, or its clan_id if id is null, equals the incoming one; it is removed and the
    // new data goes in at index 0. An update therefore replaces the old entry and moves the clan
    // to the front.
    if (clan == null)
        return;

    string clanId = clan.id ?? clan.clan_id;
    if (string.IsNullOrEmpty(clanId))
        return;

    if (allClans == null)
        allClans = new List<ClanData>();

    allClans.RemoveAll((ClanData c) => c != null && (c.id ?? c.clan_id) == clanId);
    allClans.Insert(0, clan);
}

/// <summary>
/// Waits, possibly for many frames, until a profile with a positive userId exists, then resets the
/// clan session state and resolves membership. A preloaded membership payload is used when one is
/// available; otherwise the endpoint is called with an 8 second timeout. A failed request or an
/// unreadable body leaves inClan false, so the not-in-clan layout is shown.
/// </summary>
private IEnumerator InitClanPanels()
{
    while (ProfileManager.instance == null || ProfileManager.instance.userId <= 0)
        yield return null;

    EnsureClanController();
    clanPanelController?.ResetSessionState();
    // Cleared before the lookup, so the previous clan id does not survive a failed lookup.
    currentClanId = null;

    bool inClan = false;
    ClanData currentClan = null;

    int userId = ProfileManager.instance.userId;
    string json = null;

    if (!TryTakePreloadedClanMembership(userId, out json))
    {
        string url = "https://game-api.example:8888" + $"/api/clans/membership?userId={userId}";
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            www.timeout = 8;
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                json = www.downloadHandler.text;
            }
            else
            {
                UnityEngine.Debug.LogWarning("[Menu] Clan membership load failed: " + www.error);
            }
        }
    }

    if (!string.IsNullOrEmpty(json))
    {
        try
        {
            ClanMembershipResponse resp = JsonUtility.FromJson<ClanMembershipResponse>(json);
            // The server may fill either id or clan_id. The first non-null value is taken and
            // copied into id, so later code can read id alone. Membership needs inClan true, a
            // clan object and a non-empty id.
            string clanId = resp?.clan?.id ?? resp?.clan?.clan_id;
            inClan = resp != null && resp.inClan && resp.clan != null && !string.IsNullOrEmpty(clanId);
            if (inClan && resp.clan != null && string.IsNullOrEmpty(resp.clan.id))
                resp.clan.id = clanId;
            currentClan = inClan ? resp.clan : null;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[Menu] Could not parse clan membership: " + ex.Message);
        }
    }

    UpdateClanMembershipUI(inClan, currentClan);

    // Only the not-in-clan layout gets its buttons wired to open the find-clan tab.
    if (!inClan)
    {
        EnsureClanController();
        clanPanelController?.WireNotInClanButtons(OpenFindClanTabPanel);
    }
}

/// <summary>
/// Reruns the full initialization, including the session reset and the wait for a profile.
/// </summary>
public void RefreshClanMembershipFromServer()
{
    StartCoroutine(InitClanPanels());
}

/// <summary>
/// Turns off every menu panel and tab, and each controller is told before its object is
/// deactivated. Each reference is null-checked, so unassigned panels are skipped. Callers show
/// their own panel afterwards.
/// </summary>
private void HideAllPanels()
{
    EnsureProfileController();
    EnsureInventoryController();
    EnsureClanController();
    profileController?.OnPanelHidden();
    if (mainPanel != null) mainPanel.SetActive(false);
    if (playerPanel != null) playerPanel.SetActive(false);
    if (inventoryPanel != null) inventoryPanel.SetActive(false);
    inventoryPanelController?.OnPanelHidden();
    if (inventoryRoot != null) inventoryRoot.SetActive(false);
    if (friendsController != null) friendsController.SetActive(false);
    if (settingsController != null) settingsController.SetActive(false);
    if (messagesPanel != null) messagesPanel.SetActive(false);
    clanPanelController?.OnPanelHidden();
    if (clanController != null) clanController.SetActive(false);
    if (clanTabController != null) clanTabController.SetActive(false);
    if (clanFindClanTabController != null) clanFindClanTabController.SetActive(false);
    clanPanelController?.HideCreatePanel();
    if (clanRequestsTabController != null) clanRequestsTabController.SetActive(false);
    EnsureClanController();
    clanPanelController?.CloseProfileImmediate();
    if (friendsTabController != null) friendsTabController.SetActive(false);
    if (findFriendsTabController != null) findFriendsTabController.SetActive(false);
    if (requestsTabController != null) requestsTabController.SetActive(false);
    if (blockedTabController != null) blockedTabController.SetActive(false);
    if (membersTabController != null) membersTabController.SetActive(false);
    if (settingTabController != null) settingTabController.SetActive(false);
    if (serversPanelList != null) serversPanelList.SetActive(false);
    if (serverPanelCreateController != null) serverPanelCreateController.SetActive(false);
    if (mapControllerRoom != null) mapControllerRoom.SetActive(false);
    if (settingsControllerRoom != null) settingsControllerRoom.SetActive(false);
    if (privateSettingsControllerRoom != null) privateSettingsControllerRoom.SetActive(false);
    if (gameModesCanvas != null) gameModesCanvas.SetActive(false);
}

/// <summary>
/// Gameplay pause panels are hidden first when the game is paused, then all menu panels and the
/// sidebar, and the battle pass becomes currentPanel. A null controller only logs.
/// </summary>
public void PrepareBattlePassOpen(BattlePassPanelController battlePass)
{
    if (battlePass == null)
    {
        UnityEngine.Debug.LogError("[Menu] Cannot open Battle Pass: controller is null.", this);
        return;
    }

    InGameUI activeGameUI = InGameUI.GetActiveInstance();
    if (activeGameUI != null && activeGameUI.Paused)
        activeGameUI.HidePausePanelsForMenuOverlay();

    HideAllPanels();
    CloseSidebarForBattlePass();
    currentPanel = battlePass.gameObject;
}

/// <summary>
/// If the overlay was opened from the gameplay pause, closing it returns to that pause overlay
/// instead of the main menu. Otherwise the main panel and sidebar are shown again and become
/// current.
/// </summary>
public void RestoreAfterBattlePassClosed(BattlePassPanelController battlePass)
{
    if (battlePass == null)
    {
        UnityEngine.Debug.LogError("[Menu] Cannot restore menu after Battle Pass close: controller is null.", this);
        return;
    }

    if (_pauseOverlayFromGameplay)
    {
        ClosePauseOverlayFromGameplay();
        return;
    }

    HideAllPanels();
    if (mainPanel != null)
        mainPanel.SetActive(true);
    if (sidebarBindings == null)
        UnityEngine.Debug.LogError("[Menu] Sidebar bindings are not assigned.", this);
    else
        sidebarBindings.PanelRoot.SetActive(true);
    currentPanel = mainPanel;
}

/// <summary>
/// Deactivates the sidebar only while it is active. A missing binding logs an error instead.
/// </summary>
private void CloseSidebarForBattlePass()
{
    if (sidebarBindings == null)
        UnityEngine.Debug.LogError("[Menu] Sidebar bindings are not assigned.", this);
    else if (sidebarBindings.PanelRoot.activeSelf)
        sidebarBindings.PanelRoot.SetActive(false);
}

/// <summary>
/// Holds the running slide-in, so a new clan tab click can stop the previous animation before
/// starting another.
/// </summary>
private Coroutine _clanTabSlideInCoroutine;

// Обработчик нажатия на кнопку вкладки Clan
private void OnClanButtonClicked()
{
    // Leaves foreign clan preview before switching panels. The clan root is reset to position zero
    // and the tab starts one screen width to the left before sliding in. Membership panels are
    // first set from the cached CurrentClanId, then RefreshAndShowCurrentClan corrects them from
    // the server.
    clanPanelController?.ExitForeignPreviewMode();
    if (panelsMaskRect2D != null) panelsMaskRect2D.enabled = true;
    HideAllPanels();
    if (gameModesCanvas != null) gameModesCanvas.SetActive(false);

    if (clanController != null)
    {
        clanController.SetActive(true);
        ResetPanelScrollPositions(clanController);
        currentPanel = clanController;
        clanPanelController?.OnPanelShown();
        var clanRect = clanController.GetComponent<RectTransform>();
        if (clanRect != null)
        {
            clanRect.anchoredPosition = Vector2.zero;
        }
    }

    if (clanTabController != null)
    {
        RectTransform clanRect = clanTabController.GetComponent<RectTransform>();
        if (clanRect != null)
        {
            // Спрятать за пределы слева
            clanRect.anchoredPosition = new Vector2(-Screen.width, clanRect.anchoredPosition.y);
            clanTabController.SetActive(true);
            // This stops only an earlier slide-in, leaving other coroutines on this component running.
            // The membership refresh is started afterwards so it is not cut off.
            if (_clanTabSlideInCoroutine != null)
                StopCoroutine(_clanTabSlideInCoroutine);
            _clanTabSlideInCoroutine = StartCoroutine(AnimateClanPanelIn(clanRect));
        }
        else
        {
            clanTabController.SetActive(true);
        }
    }

    // A null or empty CurrentClanId counts as not in a clan for this first, immediate layout.
    bool inClan = !string.IsNullOrEmpty(CurrentClanId);
    EnsureClanController();
    clanPanelController?.SetMembershipPanelsVisible(inClan);

    StartCoroutine(RefreshAndShowCurrentClan());

    // These tabs are hidden again after HideAllPanels. clanInformationTabController is not covered
    // by HideAllPanels, so this is the only place it is hidden.
    if (clanFindClanTabController != null) clanFindClanTabController.SetActive(false);
    clanPanelController?.HideCreatePanel();
    if (clanRequestsTabController != null) clanRequestsTabController.SetActive(false);
    if (clanInformationTabController != null) clanInformationTabController.SetActive(false);

    if (friendsTabController != null) friendsTabController.SetActive(false);
    if (findFriendsTabController != null) findFriendsTabController.SetActive(false);
    if (requestsTabController != null) requestsTabController.SetActive(false);
    if (blockedTabController != null) blockedTabController.SetActive(false);

    // The tab highlight changes only when both the image and the text are assigned.
    if (clanTabImage != null && clanTabText != null)
        SetTabBarAlphaAndText(clanTabImage, clanTabText);
}

/// <summary>
/// Asks the membership endpoint without a timeout or a preloaded payload and, unlike
/// InitClanPanels, leaves the controller session state alone. A network or parse failure returns
/// silently and keeps the layout the caller set. On success it updates the membership UI and the
/// local clan cache used by the type UI.
/// </summary>
public IEnumerator RefreshAndShowCurrentClan()
{
    if (ProfileManager.instance == null || ProfileManager.instance.userId <= 0)
        yield break;

    string url = "https://game-api.example:8888" + $"/api/clans/membership?userId={ProfileManager.instance.userId}";
    UnityWebRequest www = UnityWebRequest.Get(url);
    yield return www.SendWebRequest();

    if (www.result != UnityWebRequest.Result.Success)
        yield break;

    string json = www.downloadHandler.text;
    ClanMembershipResponse resp = null;
    try
    {
        resp = JsonUtility.FromJson<ClanMembershipResponse>(json);
    }
    catch (Exception)
    {
        // Если возникла ошибка – посмотрим на сырой json
        UnityEngine.Debug.LogWarning("Menu: Не удалось распарсить ответ check_clan_membership.php: " + json);
        yield break;
    }

    string respClanId = resp?.clan?.id ?? resp?.clan?.clan_id;
    bool inClan = resp != null && resp.inClan && resp.clan != null && !string.IsNullOrEmpty(respClanId);
    if (inClan && resp.clan != null && string.IsNullOrEmpty(resp.clan.id))
        resp.clan.id = respClanId;

    UpdateClanMembershipUI(inClan, inClan ? resp.clan : null);

    EnsureClanController();
    clanPanelController?.SetMembershipPanelsVisible(inClan);
    RefreshClanTypeUiLocalClanCache(inClan ? resp.clan : null);

    if (!inClan && clanFindClanTabController != null)
    {
        // The true argument includes inactive children, so buttons under hidden parts of the
        // find-clan tab are re-enabled too.
        foreach (var btn in clanFindClanTabController.GetComponentsInChildren<UnityEngine.UI.Button>(true))
            btn.interactable = true;
    }
}

}
}
