/*
 * Holds the local player's owned skins and cases, the skin equipped on each weapon, and the gold
 * and ruble balances in one scene component reached through a static instance, and keeps them in
 * step with an HTTP inventory API. Skin and case templates are built lazily from serialized
 * definition assets into arrays indexed by id, and each owned item is a CloneObject copy of a
 * template tagged with a server instance id. On Start the state comes from a staged preload, the
 * local JSON cache file or a full server load, followed by equipped skins, balance and "new"
 * flags, after which two looping coroutines refresh balance and equipped skins. Each server load
 * guards against overlap with in-flight flags that queue one follow-up run instead of starting a
 * parallel request, and most state changes end by rewriting the cache file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking; // Не забыть про это!
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Controls;

namespace TallaFen.TS.Items
{
    public class Inventory : MonoBehaviour
    {
        /// <summary>
        /// Static so that StagePreloadedInventory can hold data before any Inventory exists in the
        /// scene; TryApplyPreloadedInventory applies it only when this id equals the session user
        /// id and drops it otherwise, so data staged for one account is not applied to another.
        /// </summary>
        private static int preloadedInventoryUserId;
        /// <summary>
        /// Cleared after one use on both a match and a mismatch, so each staged payload is applied
        /// at most once.
        /// </summary>
        private static SaveDataInventory preloadedInventory;

        /// <summary>
        /// Equipped skins keyed by weapon id, not instance id; each value is the same Skin object
        /// held in skinsInInventory. GetSkin, IsCurrentEquippedSkin and GetSaveDataInventory read
        /// equipped state from here, and ApplySkin and ApplyEquippedSkinsJson keep at most one
        /// knife entry in it.
        /// </summary>
        public Dictionary<int, Skin> allowedSkins = new Dictionary<int, Skin>(); // передаем то что у игрока уже выбрано
        /// <summary>
        /// BuildRuntimeSkins places each definition at the array index equal to its skinId, so ids
        /// may have gaps and every unused slot in the runtime table is null.
        /// </summary>
        [SerializeField] public SkinDefinition[] skinAssets;
        [NonSerialized] private Skin[] runtimeSkins;
        /// <summary>
        /// The first read builds the template table; every later read runs RegisterSkinWeapons, so
        /// each access registers all weapon definitions with GameManager again, which also covers
        /// definitions that were skipped while GameManager was still null.
        /// </summary>
        public Skin[] skins { get { if (runtimeSkins == null) runtimeSkins = BuildRuntimeSkins();
        else
        {
            RegisterSkinWeapons();
        } return runtimeSkins; } }

        /// <summary>
        /// Uses the same id-as-index layout as skinAssets and is read through the lazily built
        /// cases table.
        /// </summary>
        [SerializeField] public CaseDefinition[] caseAssets;
        [NonSerialized] private Case[] runtimeCases;
        /// <summary>
        /// AddMoney, SyncMoneyFromServer and SetSaveDataInventory clamp negatives to zero; the
        /// balance response, gold-spend response and cache-load paths copy the value as received.
        /// </summary>
        public int money { get; private set; }
        public int rubles { get; private set; } = 0;
        /// <summary>
        /// Built on the first read only; unlike skins, later reads do no registration, and
        /// RebuildRuntimeCaseTable is the only way to replace the table.
        /// </summary>
        public Case[] cases => runtimeCases ?? (runtimeCases = BuildRuntimeCases());
        /// <summary>
        /// -1 means no knife; ApplyEquippedSkinsJson only gives a knife priority from this value
        /// when it is above 0, and the value also goes into the cache snapshot.
        /// </summary>
        public int activeKnifeID = -1;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static rarity helpers read it directly, while
        /// GetActive replaces it when the registered object has been destroyed.
        /// </summary>
        public static Inventory instance;
        /// <summary>
        /// Keyed by server instance id for skins added through AddSkinWithInstanceID, while AddSkin
        /// keys by template id; each value is a clone carrying id as the template index and
        /// instanceId as the server id.
        /// </summary>
        public Dictionary<int, Skin> skinsInInventory = new Dictionary<int, Skin>(); // передаем то что есть в инвентаре
        /// <summary>
        /// A list because cases without a server id (instanceId 0) may repeat;
        /// AddCaseWithInstanceId rejects duplicates only for positive instance ids.
        /// </summary>
        public List<Case> casesInInventory = new List<Case>();

        // Флаги "новый" по instanceId (ключ — instanceId)
        public Dictionary<int, bool> newSkinsFlags = new Dictionary<int, bool>();
        /// <summary>
        /// Keyed by case instance id; SetSaveDataInventory clears and rebuilds it from casesData
        /// isNew and newCaseIds, and LoadNewCasesFlags replaces it with the server's list.
        /// </summary>
        public Dictionary<int, bool> newCasesFlags = new Dictionary<int, bool>();

        /// <summary>
        /// Set after the first successful equipped-skins apply, which is the only apply that calls
        /// ReapplyLocalEquippedSkins; ClearInventory resets it so the next apply counts as the
        /// first again.
        /// </summary>
        public bool skinsLoaded = false;

        // Кеширование для оптимизации
        private int cachedMoneyValue = -1;
        private string cachedMoneyText = "";

        // Интервалы обновления с сервера
        private float currencyRefreshInterval = 30f; // Обновление валюты каждые 30 сек
        private float skinsRefreshInterval = 45f; // Обновление скинов каждые 45 сек
        /// <summary>
        /// Handles are kept so a restart can stop the running loop before starting a new one, and
        /// so OnDestroy and ClearInventory can stop both loops.
        /// </summary>
        private Coroutine autoRefreshCurrencyCoroutine;
        private Coroutine autoRefreshSkinsCoroutine;
        /// <summary>
        /// Together with the pending flag below, this collapses equipped-skin reloads: while one
        /// fetch runs, further calls only set the pending flag and the running loop fetches once
        /// more.
        /// </summary>
        private bool _equippedSkinsRefreshInProgress;
        private bool _equippedSkinsRefreshPending;
        /// <summary>
        /// True while ApplySkinCoroutine syncs an equip; the auto-refresh loop and the socket
        /// handler skip reloads meanwhile so a server snapshot taken mid-sync does not overwrite
        /// the local choice.
        /// </summary>
        private bool equipSyncInProgress;

        // HTTP fallback дедуп/кулдаун
        private bool currencyLoadInFlight;
        /// <summary>
        /// A currency load requested during another load only sets this; the finally block of the
        /// running load then starts one follow-up load.
        /// </summary>
        private bool currencyReloadQueued;
        /// <summary>
        /// Inventory loads use the same in-flight and queued scheme as currency, so overlapping
        /// callers produce at most one extra load.
        /// </summary>
        private bool inventoryServerLoadInFlight;
        private bool inventoryReloadQueued;
        /// <summary>
        /// Stays set once any queued caller asked for force, so the single follow-up load runs
        /// forced even if later queued calls did not ask for it.
        /// </summary>
        private bool inventoryReloadQueuedForce;
        private const float InventoryWsReadyTimeout = 0f;
        /// <summary>
        /// Unforced full loads within this many seconds of the last one are skipped; for example, a
        /// load at 100 s makes an unforced call at 110 s return at once, while a call at 126 s
        /// fetches again.
        /// </summary>
        private const float FullInventoryLoadCooldownSec = 25f;
        /// <summary>
        /// Starting at -999 makes the first cooldown check pass: at startup realtimeSinceStartup
        /// minus -999 is about 999 seconds, well over 25.
        /// </summary>
        private float lastFullInventoryLoadTime = -999f;
        /// <summary>
        /// With this set, SendInventoryWsRequest hands null to its callback at once and every
        /// inventory operation here goes over HTTP.
        /// </summary>
        private const bool PreferInventoryHttp = true;

        // Кэширование
        private string cacheFilePath;
        /// <summary>
        /// Combined with Application.persistentDataPath in Awake; SaveInventoryToCache overwrites
        /// the whole file each time.
        /// </summary>
        private const string CACHE_FILENAME = "inventory_cache.json";

        /// <summary>
        /// These two track which transport instance holds OnInventoryWsMessage, so a replaced
        /// client gets a fresh subscription and the old one is detached.
        /// </summary>
        private bool wsInventoryEventsSubscribed;
        private UdpGameTransport boundInventoryWsClient;

        /// <summary>
        /// Sets the cache path before Start reads the cache; when several Inventory objects wake,
        /// the last one becomes instance.
        /// </summary>
        private void Awake()
        {
            instance = this;
            cacheFilePath = System.IO.Path.Combine(Application.persistentDataPath, CACHE_FILENAME);
        }

        /// <summary>
        /// First pass finds the highest id, second pass fills an array of maxId + 1 slots: ids 0, 2
        /// and 5 give length 6 with slots 1, 3 and 4 left null. If every definition is null the
        /// length is 0.
        /// </summary>
        private Skin[] BuildRuntimeSkins()
        {
            if (skinAssets == null || skinAssets.Length == 0)
            {
                Debug.LogError("[Inventory] skinAssets пуст. Назначь Inventory в MainMenu и сохрани полную таблицу SkinDefinition перед билдом.");
                return new Skin[0];
            }

            int maxId = -1;
            foreach (var skinDefinition in skinAssets)
            {
                if (skinDefinition != null)
                    maxId = Mathf.Max(maxId, skinDefinition.skinId);
            }

            var result = new Skin[maxId + 1];
            foreach (var skinDefinition in skinAssets)
            {
                // The upper bound cannot be exceeded after the first pass, but null and negative
                // ids are skipped here so they never index the array.
                if (skinDefinition == null || skinDefinition.skinId < 0 || skinDefinition.skinId >= result.Length)
                    continue;

                // SyncWeaponId runs before registration so GameManager receives the synced weapon
                // data.
                skinDefinition.SyncWeaponId();
                // GameManager may not exist yet during early loading; the skins getter repeats the
                // registration on later reads.
                GameManager.instance?.RegisterWeaponDefinition(skinDefinition.weapon);
                // The definition's own Skin object gets the id and goes into the table itself,
                // which is why owned copies are made with CloneObject before per-instance fields
                // are set.
                skinDefinition.skin.id = skinDefinition.skinId;
                result[skinDefinition.skinId] = skinDefinition.skin;
            }
            return result;
        }

        /// <summary>
        /// Looks in the runtime table first, then scans skinAssets directly, so an id that the
        /// already-built table has no entry for, such as one whose definition was added after the
        /// table was built, can still resolve.
        /// </summary>
        private bool TryResolveSkinTemplate(int templateId, out Skin skin, out int resolvedId)
        {
            skin = null;
            resolvedId = -1;
            // Negative ids fail at once so they never index the table.
            if (templateId < 0)
                return false;

            var runtime = skins;
            if (templateId < runtime.Length && runtime[templateId] != null)
            {
                skin = runtime[templateId];
                resolvedId = templateId;
                return true;
            }

            // The fallback writes the id onto the asset's Skin just as BuildRuntimeSkins does, and
            // the caller clones it before use.
            if (skinAssets != null)
            {
                for (int i = 0; i < skinAssets.Length; i++)
                {
                    var def = skinAssets[i];
                    if (def == null || def.skin == null)
                        continue;
                    if (def.skinId != templateId)
                        continue;

                    skin = def.skin;
                    skin.id = templateId;
                    resolvedId = templateId;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces the cached table from the current skinAssets; skins already in the inventory
        /// are clones and keep their stored ids.
        /// </summary>
        public void RebuildRuntimeSkinTable()
        {
            runtimeSkins = BuildRuntimeSkins();
        }

        /// <summary>
        /// Same two-pass layout as BuildRuntimeSkins, but an empty asset list returns an empty
        /// table without logging.
        /// </summary>
        private Case[] BuildRuntimeCases()
        {
            if (caseAssets == null || caseAssets.Length == 0)
                return new Case[0];

            int maxId = -1;
            foreach (var caseDefinition in caseAssets)
            {
                if (caseDefinition != null)
                    maxId = Mathf.Max(maxId, caseDefinition.caseId);
            }

            var result = new Case[maxId + 1];
            foreach (var caseDefinition in caseAssets)
            {
                if (caseDefinition == null || caseDefinition.caseId < 0 || caseDefinition.caseId >= result.Length)
                    continue;

                // Case data is synced from the skin assets before the id is written, so the table
                // holds the synced data.
                caseDefinition.SyncCaseDataFromSkinAssets();
                if (caseDefinition.caseData != null)
                    caseDefinition.caseData.id = caseDefinition.caseId;
                // A definition with null caseData leaves a null slot at its id, which CloneObject
                // in AddCaseWithInstanceId would then be called on.
                result[caseDefinition.caseId] = caseDefinition.caseData;
            }
            return result;
        }

        public void RebuildRuntimeCaseTable()
        {
            runtimeCases = BuildRuntimeCases();
        }

        /// <summary>
        /// Parses a catalog payload and logs each item and case it finds; it does not change the
        /// skin or case tables. Success ends in a summary log, and any parse failure is logged as
        /// an error.
        /// </summary>
        public void ApplyServerCatalogJson(string jsonText)
        {
            if (string.IsNullOrWhiteSpace(jsonText))
            {
                Debug.LogWarning("[Inventory] Catalog JSON is empty.");
                return;
            }

            try
            {
                var catalog = JObject.Parse(jsonText);
                int itemCount = 0;
                int caseCount = 0;

                // Either key spelling is accepted; when both are absent, items is null and the
                // is-JArray test fails, so no items are counted.
                var items = catalog["items"] ?? catalog["skinCatalog"];
                if (items is JArray itemArray)
                {
                    foreach (var entry in itemArray)
                    {
                        if (entry == null || entry.Type != JTokenType.Object)
                            continue;
                        // Entries without itemId get -1 and are skipped before counting, as are
                        // negative ids.
                        var itemId = entry["itemId"] != null ? entry["itemId"].Value<int>() : -1;
                        if (itemId < 0) continue;
                        itemCount++;
                        var name = entry["name"]?.Value<string>() ?? "";
                        var rarity = entry["rarity"]?.Value<string>() ?? "Common";
                        var weapon = entry["weapon"]?.Value<string>() ?? "";
                        var collection = entry["collection"]?.Value<string>() ?? "";
                        // canBeSold counts as false when the key is missing.
                        bool canBeSold = entry["canBeSold"] != null && entry["canBeSold"].Value<bool>();
                        Debug.Log($"[Inventory] Catalog item: id={itemId}, name='{name}', rarity={rarity}, weapon={weapon}, collection={collection}, canBeSold={canBeSold}");
                    }
                }

                // Cases may come as an array of objects carrying caseId, or as an object whose
                // keys are case ids.
                var cases = catalog["cases"] ?? catalog["caseCatalog"];
                if (cases is JArray caseArray)
                {
                    foreach (var entry in caseArray)
                    {
                        if (entry == null || entry.Type != JTokenType.Object)
                            continue;
                        var caseId = entry["caseId"] != null ? entry["caseId"].Value<int>() : -1;
                        if (caseId < 0) continue;
                        caseCount++;
                        // Missing price and currency fall back to 0 and "gold" in the log line.
                        var price = entry["price"] != null ? entry["price"].Value<int>() : 0;
                        var currency = entry["currency"]?.Value<string>() ?? "gold";
                        var itemsArray = entry["skins"] as JArray;
                        var itemsCount = itemsArray != null ? itemsArray.Count : 0;
                        Debug.Log($"[Inventory] Case config: id={caseId}, price={price}, currency={currency}, skins={itemsCount}");
                    }
                }
                else if (cases is JObject caseObject)
                {
                    foreach (var pair in caseObject)
                    {
                        // Non-numeric keys are skipped: {"3":{...},"x":{...}} counts one case.
                        if (!int.TryParse(pair.Key, out var caseId))
                            continue;
                        caseCount++;
                        var entry = pair.Value as JObject;
                        // A value that is not an object leaves entry null, so every field takes
                        // its default.
                        var price = entry?["price"] != null ? entry["price"].Value<int>() : 0;
                        var currency = entry?["currency"]?.Value<string>() ?? "gold";
                        var itemsArray = entry?["skins"] as JArray;
                        var itemsCount = itemsArray != null ? itemsArray.Count : 0;
                        Debug.Log($"[Inventory] Case config: id={caseId}, price={price}, currency={currency}, skins={itemsCount}");
                    }
                }

                Debug.Log($"[Inventory] Catalog payload accepted: items={itemCount}, cases={caseCount}");
            }
            catch (System.Exception exception)
            {
                // A value of the wrong type, such as a non-numeric itemId, throws from Value<int>
                // and ends the whole parse here; entries logged before it stay logged.
                Debug.LogError("[Inventory] Invalid catalog JSON: " + exception.Message);
            }
        }

        /// <summary>
        /// Called from the skins getter on every read after the first; it does nothing until both
        /// the assets and GameManager exist.
        /// </summary>
        private void RegisterSkinWeapons()
        {
            if (skinAssets == null || GameManager.instance == null)
                return;

            foreach (var skinDefinition in skinAssets)
            {
                if (skinDefinition == null)
                    continue;
                GameManager.instance.RegisterWeaponDefinition(skinDefinition.weapon);
            }
        }

        // Глобальный доступ к инстансу
        public static Inventory GetActive()
        {
            // The first test is a plain reference check; the second uses Unity's bool conversion,
            // which is false for a destroyed object, so a stale reference falls through to a scene
            // search that may return null.
            if (instance != null && instance)
                return instance;
            else
            {
                instance = null;
                instance = FindFirstObjectByType<Inventory>();
                return instance;
            }
        }

        /// <summary>
        /// Detaches from the socket client and stops both refresh loops so nothing runs against a
        /// destroyed component.
        /// </summary>
        void OnDestroy()
        {
            // Only the registered instance clears the static field, so destroying a second
            // Inventory leaves the active one reachable.
            if (instance == this) instance = null;
            if (boundInventoryWsClient != null)
            {
                // Detaching stops the bound client from calling OnInventoryWsMessage on this
                // destroyed component.
                boundInventoryWsClient.on_received -= OnInventoryWsMessage;
                boundInventoryWsClient = null;
            }
            wsInventoryEventsSubscribed = false;
            if (autoRefreshCurrencyCoroutine != null)
            {
                StopCoroutine(autoRefreshCurrencyCoroutine);
                autoRefreshCurrencyCoroutine = null;
            }
            if (autoRefreshSkinsCoroutine != null)
            {
                StopCoroutine(autoRefreshSkinsCoroutine);
                autoRefreshSkinsCoroutine = null;
            }
        }

        // Публичный метод для списания голды
        public bool SpendGoldFromServer(int amount)
        {
            // The spend finishes inside the coroutine, which updates money and rubles on success;
            // the value returned here is false in every case and says nothing about the outcome.
            StartCoroutine(SpendGoldFromServerCoroutine(amount));
            return false;
        }

        private IEnumerator SpendGoldFromServerCoroutine(int amount)
        {
            // Nothing is sent without a session or for a zero or negative amount.
            if (!SessionManager.HasUserId || amount <= 0) yield break;

            using (UnityWebRequest request = CreateInventoryApiRequest("/spend-gold", "POST",
                new JObject { ["amount"] = amount }))
            {
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        var json = JObject.Parse(request.downloadHandler.text);
                        // Comparing with true treats a missing or null success field as a
                        // rejection.
                        if (json["success"]?.Value<bool>() != true)
                        {
                            Debug.LogWarning("[Inventory] Gold spend rejected: " + json["message"]);
                        }
                        else
                        {
                        // Both balances are replaced from the server reply; a field the reply
                        // lacks keeps its current value through the ?? fallback.
                        money = json["gold"]?.Value<int>() ?? money;
                        rubles = json["rubles"]?.Value<int>() ?? rubles;
                        SaveInventoryToCache();
                        }

                    }
                    catch (Exception exception)
                    {
                        Debug.LogError("[Inventory] Invalid gold spend response: " + exception.Message);
                    }
                }
                else
                {
                    Debug.LogError("[Inventory] Gold spend failed: " + request.error + " " + GetInventoryApiError(request, string.Empty));
                }
            }
        }

        /// <summary>
        /// Local only: no server call and no cache write. Spending the exact balance is allowed, so
        /// 50 minus 50 leaves 0.
        /// </summary>
        public void SpendRubles(int amount)
        {
            if (rubles >= amount)
            {
                rubles -= amount;
                return;
            }

            Debug.LogWarning("Not enough rubles to spend.");
        }

        /// <summary>
        /// May run before PlayerStatusManager exists; Start and TrySubscribeInventoryWsEventsPublic
        /// try the subscription again later.
        /// </summary>
        private void OnEnable()
        {
            TrySubscribeInventoryWsEvents();
        }

        void Update()
        {
            // The O key routes to OpenCase, which only logs a warning and changes no state.
            if (PlayerInputManager.PcKeyDown(KeyCode.O))
            {
                OpenCase(0);
            }
        }
         
        /// <summary>
        /// Unequips locally by weapon id without a server call; the skin stays in skinsInInventory.
        /// </summary>
        public void RemoveSkin(int weaponID)
        {
            if (allowedSkins.ContainsKey(weaponID))
            {
                allowedSkins.Remove(weaponID);
                if (CheckActiveMenuInventory()) UpdateVisualize();
            }
        }

        /// <summary>
        /// Keys the inventory by template id and leaves instanceId unset; id must index a non-null
        /// template in skins.
        /// </summary>
        public void AddSkin(int id)
        {
            if (!skinsInInventory.ContainsKey(id)) // Если нет в инвентаре 
            {
                var newSkin = skins[id].CloneObject();
                newSkin.id = id;
                skinsInInventory.Add(id, newSkin); // Добавляем скин в инвентарь
                if (CheckActiveMenuInventory()) UpdateVisualize();
            }
        }

        // Coroutine для регистрации дропа скина на сервере
        public IEnumerator RegisterSkinDropToServerCoroutine(int skinTemplateID, System.Action<int> onSuccess)
        {
            // Every failure path hands -1 to onSuccess and success hands a positive instance id,
            // so callers can test for -1 alone.
            if (!SessionManager.HasUserId)
            {
                Debug.LogError("[Inventory] No session userId — cannot call server");
                onSuccess?.Invoke(-1);
                yield break;
            }

            // This string only feeds the log lines; the request itself is built by
            // CreateInventoryApiRequest from the route.
            string url = "https://api.game.example:8888/api/inventory/skins/register";
            Debug.Log($"[Inventory] 📤 Регистрирую скин #{skinTemplateID} для юзера {SessionManager.ResolveUserId()}");
            Debug.Log($"[Inventory] 🔗 URL: {url}");

            UnityWebRequest www = CreateInventoryApiRequest("/skins/register", "POST",
                new JObject
                {
                    ["skinTemplateId"] = skinTemplateID
                });

            yield return www.SendWebRequest();

            string responseText = www.downloadHandler?.text ?? "NO RESPONSE";

            Debug.Log($"[Inventory] ═════════════════════════════════════════");
            Debug.Log($"[Inventory] 📨 HTTP Status Code: {www.responseCode}");
            Debug.Log($"[Inventory] 📨 Result: {www.result}");
            Debug.Log($"[Inventory] 📨 Error: {(string.IsNullOrEmpty(www.error) ? "NONE" : www.error)}");
            Debug.Log($"[Inventory] 📨 Response Text: {responseText}");
            Debug.Log($"[Inventory] ═════════════════════════════════════════");

            // A non-empty error covers connection and HTTP failures, so this check runs before the
            // result is looked at.
            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.LogError($"[Inventory] ❌ СЕТЕВАЯ ОШИБКА: {www.error}");
                Debug.LogError($"[Inventory] ❌ Проверь:");
                Debug.LogError($"[Inventory] ❌ Skin drops must be granted by the server-side case opening flow: {url}");
                onSuccess?.Invoke(-1);
                yield break;
            }

            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    // JsonUtility maps fields by name and leaves missing ones at their defaults,
                    // so a reply without instanceId yields 0 and fails the > 0 test below.
                    var json = JsonUtility.FromJson<RegisterSkinDropResponse>(responseText);

                    if (json != null)
                    {
                        Debug.Log($"[Inventory] ✅ JSON парсен: status={json.status}, instanceId={json.instanceId}");

                        if (json.status == "success" && json.instanceId > 0)
                        {
                            Debug.Log($"[Inventory] ✅ Скин #{skinTemplateID} зарегистрирован с instanceID={json.instanceId}");
                            onSuccess?.Invoke(json.instanceId);
                        }
                        else
                        {
                            Debug.LogError($"[Inventory] ❌ Ошибка: status={json.status}, instanceId={json.instanceId}");
                            Debug.LogError($"[Inventory] ❌ Сообщение: {(json != null ? json.message : "N/A")}");
                            Debug.LogError($"[Inventory] ❌ Instance ID: {(json != null ? json.instanceId.ToString() : "N/A")}");
                            onSuccess?.Invoke(-1);
                        }
                    }
                    else
                    {
                        Debug.LogError($"[Inventory] ❌ JSON = null (не смог распарсить)");
                        onSuccess?.Invoke(-1);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Inventory] ❌ Ошибка JSON парса: {ex.Message}");
                    Debug.LogError($"[Inventory] ❌ Полный текст ответа: {responseText}");
                    onSuccess?.Invoke(-1);
                }
            }
            else
            {
                Debug.LogError($"[Inventory] ❌ Request failed: {www.result}");
                Debug.LogError($"[Inventory] ❌ HTTP Code: {www.responseCode}");
                onSuccess?.Invoke(-1);
            }
        }

        //=======  СИСТЕМА КАЧЕСТВ ДЛЯ СОРТИРОВКИ СКИНОВ ПО РЕДКОСТИ  =======

        // Вычисляет приоритет сортировки для редкости (чем меньше, тем выше по списку)
        public static int GetRaritySortOrder(Rarity rarity)
        {
            // Lower numbers sort first; any rarity outside these six maps to 999 and sorts after
            // all of them.
            switch (rarity)
            {
                case Rarity.Common: return 0;      // 1-й
                case Rarity.Advanced: return 1;    // 2-й
                case Rarity.Rare: return 2;        // 3-й
                case Rarity.Epic: return 3;        // 4-й
                case Rarity.Arkane: return 4;      // 5-й
                case Rarity.Legendary: return 5;   // 6-й
                default: return 999;
            }
        }

        // Сортирует массив скинов кейса по редкости (от Common к Legendary)
        // При одинаковой редкости скины сортируются по skinID
        public static ChanceCaseItem[] SortCaseSkinsByRarity(Case caseData)
        {
            // Copies into a new list and returns a new array, so the case's own skins array keeps
            // its order. Example: (Epic, id 4), (Common, id 7), (Common, id 2) sorts to 2, 7, 4.
            if (caseData == null || caseData.skins == null || caseData.skins.Length == 0)
                return new ChanceCaseItem[0];

            var sortedSkins = new System.Collections.Generic.List<ChanceCaseItem>(caseData.skins);

            // Сортируем по редкости (Common → Legendary)
            sortedSkins.Sort((left, right) =>
            {
                // Unknown or out-of-range template ids count as Common, so they sort among the
                // Commons by skinID.
                int leftPriority = GetRaritySortOrder(GetSkinRarityForTemplate(left.skinID));
                int rightPriority = GetRaritySortOrder(GetSkinRarityForTemplate(right.skinID));
                
                // Чем меньше приоритет, тем выше в сортировке
                if (leftPriority != rightPriority)
                    return leftPriority.CompareTo(rightPriority);
                
                // Если редкость одинакова, сортируем по skinID
                return left.skinID.CompareTo(right.skinID);
            });

            return sortedSkins.ToArray();
        }

        // Вспомогательный метод для получения редкости скина по templateId
        private static Rarity GetSkinRarityForTemplate(int skinTemplateId)
        {
            // Reading instance.skins runs the getter, which builds the table on first use; without
            // an instance every skin counts as Common.
            if (instance == null || instance.skins == null || skinTemplateId < 0 || skinTemplateId >= instance.skins.Length)
                return Rarity.Common;

            var skin = instance.skins[skinTemplateId];
            return skin != null ? skin.rarity : Rarity.Common;
        }

        // Создает JSON строку со скинами кейса, отсортированными по редкости
        public static string BuildCaseSkinPoolJson(Case caseData)
        {
            // Returns a bare "[]" for an empty pool but an object of the form {"items":[...]}
            // otherwise, so readers must accept both shapes.
            if (caseData == null || caseData.skins == null || caseData.skins.Length == 0)
                return "[]";

            // Сортируем скины по редкости (от Common к Legendary)
            var sortedSkins = SortCaseSkinsByRarity(caseData);

            // Преобразуем в JSON массив для отправки
            var itemsList = new System.Collections.Generic.List<CaseSkinPoolEntry>();
            foreach (var skin in sortedSkins)
            {
                string rarityStr = "Common";
                // The rarity text comes from the enum's ToString, so it matches the Rarity member
                // names exactly.
                if (instance != null && skin.skinID >= 0 && skin.skinID < instance.skins.Length)
                {
                    rarityStr = instance.skins[skin.skinID].rarity.ToString();
                }

                itemsList.Add(new CaseSkinPoolEntry
                {
                    skinID = skin.skinID,
                    rarity = rarityStr
                });
            }

            var wrapper = new CaseSkinPoolWrapper { items = itemsList.ToArray() };
            // JsonUtility cannot serialize a top-level array, hence the wrapper object holding
            // items.
            return JsonUtility.ToJson(wrapper);
        }

        /// <summary>
        /// These serializable shapes are read and written by JsonUtility, which matches fields to
        /// JSON keys by exact name.
        /// </summary>
        [Serializable] public class CaseSkinPoolEntry { public int skinID; public string rarity; }
        [Serializable] public class CaseSkinPoolWrapper { public CaseSkinPoolEntry[] items; }

        /// <summary>
        /// The open and buy reply shapes are read by OpenCaseOnServerCoroutine and
        /// BuyCaseOnServerCoroutine.
        /// </summary>
        [Serializable] public class OpenCaseServerResponse { public string status; public int skinTemplateId; public int instanceId; public string message; }
        [Serializable] public class BuyCaseServerResponse { public string status; public int gold; public int rubles; public int[] newInstanceIds; public string message; }

        /// <summary>
        /// Snake-case field names match the equipped-skins reply keys that ApplyEquippedSkinsJson
        /// reads.
        /// </summary>
        [Serializable]
        public class EquippedSkinItem
        {
            public int instance_id;
            public int weapon_id;
        }

        [Serializable]
        public class EquippedSkinsResponse
        {
            public string status;
            public EquippedSkinItem[] equipped_skins;
        }

        [Serializable]
        public class RegisterSkinDropResponse
        {
            public string status;
            public int instanceId;
            public string message;
        }

        /// <summary>
        /// gold_stored_in_cents is copied to GoldMoney.GoldStoredInCents by ApplyCurrencyJson
        /// together with the balances.
        /// </summary>
        [Serializable]
        public class CurrencyResponse
        {
            public bool success;
            public int gold;
            public int rubles;
            public bool gold_stored_in_cents;
        }

        /// <summary>
        /// Plain result values handed to the open and buy callbacks; success false comes with
        /// message explaining why.
        /// </summary>
        public struct OpenCaseServerResult { public bool success; public int skinTemplateId; public int instanceId; public string message; }
        public struct BuyCaseServerResult { public bool success; public int gold; public int rubles; public int[] newInstanceIds; public string message; }

        /// <summary>Пустой ответ — таймаут/ошибка транспорта.</summary>
        private static bool TryParseOpenCaseResponse(JObject response, out OpenCaseServerResult result)
        {
            // A reply may wrap its real object as a JSON string under "body"; if that string does
            // not parse, the outer object is read as it is.
            result = default;
            if (response == null) return false;

            var bodyStr = response["body"]?.ToString();
            if (!string.IsNullOrEmpty(bodyStr))
            {
                try { response = JObject.Parse(bodyStr); } catch { }
            }

            var status = response["status"]?.ToString();
            // TryParse on a missing field leaves 0, so a reply without skinTemplateId still passes
            // the >= 0 test, while a missing instanceId fails the > 0 test.
            int.TryParse(response["skinTemplateId"]?.ToString(), out int skinTid);
            int.TryParse(response["instanceId"]?.ToString(), out int instId);

            result = new OpenCaseServerResult
            {
                success = status == "success" && skinTid >= 0 && instId > 0,
                skinTemplateId = skinTid,
                instanceId = instId,
                message = response["message"]?.ToString() ?? status
            };
            return result.success;
        }

        /// <summary>
        /// Unwraps "body" the same way; success depends on status alone, and gold and rubles read
        /// as 0 when missing.
        /// </summary>
        private static bool TryParseBuyCaseResponse(JObject response, out BuyCaseServerResult result)
        {
            result = default;
            if (response == null) return false;

            var bodyStr = response["body"]?.ToString();
            if (!string.IsNullOrEmpty(bodyStr))
            {
                try { response = JObject.Parse(bodyStr); } catch { }
            }

            var status = response["status"]?.ToString();
            int.TryParse(response["gold"]?.ToString(), out int gold);
            int.TryParse(response["rubles"]?.ToString(), out int rubles);

            result = new BuyCaseServerResult
            {
                success = status == "success",
                gold = gold,
                rubles = rubles,
                newInstanceIds = ParseIntArrayFromResponse(response, "newInstanceIds"),
                message = response["message"]?.ToString() ?? status
            };
            return result.success;
        }

        /// <summary>
        /// Non-array values give an empty array, and elements that do not parse are dropped: [1,
        /// "x", 3] gives [1, 3].
        /// </summary>
        private static int[] ParseIntArrayFromResponse(JObject response, string key)
        {
            if (response == null || response[key] == null) return new int[0];
            try
            {
                var arr = response[key] as JArray;
                if (arr != null)
                {
                    var list = new System.Collections.Generic.List<int>();
                    foreach (var val in arr)
                    {
                        if (int.TryParse(val.ToString(), out int v))
                            list.Add(v);
                    }
                    return list.ToArray();
                }
            }
            catch { }
            return new int[0];
        }

        /// <summary>Открытие кейса на сервере: POST /cases/open → получаем instanceId.</summary>
        public IEnumerator OpenCaseOnServerCoroutine(int caseId, Case caseData, System.Action<OpenCaseServerResult> onDone)
        {
            // Every path, including failure, calls onDone, so callers can wait for the callback
            // without a timeout of their own.
            if (!SessionManager.HasUserId)
            {
                onDone?.Invoke(new OpenCaseServerResult { success = false, message = "No session userId" });
                yield break;
            }

            using (UnityWebRequest request = CreateInventoryApiRequest("/cases/open", "POST",
                new JObject { ["caseId"] = caseId }))
            {
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        // Success needs status "success" and a positive instanceId; skinTemplateId
                        // is passed through unchecked.
                        var json = JsonUtility.FromJson<OpenCaseServerResponse>(request.downloadHandler.text);

                        onDone?.Invoke(new OpenCaseServerResult
                        {
                            success = json != null && json.status == "success" && json.instanceId > 0,
                            skinTemplateId = json != null ? json.skinTemplateId : -1,
                            instanceId = json != null ? json.instanceId : -1,
                            message = json != null ? json.message : "Invalid response"
                        });
                    }
                    catch (Exception ex)
                    {
                        onDone?.Invoke(new OpenCaseServerResult { success = false, message = ex.Message });
                    }
                }
                else
                {
                    onDone?.Invoke(new OpenCaseServerResult
                    {
                        success = false,
                        message = GetInventoryApiError(request, request.error)
                    });
                }
            }
        }

        /// <summary>Покупка кейса на сервере: POST /cases/buy → новый баланс и instanceId кейсов.</summary>
        public IEnumerator BuyCaseOnServerCoroutine(int caseId, int count, int unitPrice, bool isRubles, System.Action<BuyCaseServerResult> onDone)
        {
            if (!SessionManager.HasUserId)
            {
                onDone?.Invoke(new BuyCaseServerResult { success = false, message = "No session userId" });
                yield break;
            }

            using (UnityWebRequest request = CreateInventoryApiRequest("/cases/buy", "POST",
                new JObject { ["caseId"] = caseId, ["count"] = count }))
            {
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        var json = JsonUtility.FromJson<BuyCaseServerResponse>(request.downloadHandler.text);

                        // When the reply parses to null, gold and rubles fall back to the current
                        // local balances, so a caller that applies them leaves both balances
                        // unchanged; this coroutine itself does not change money or rubles.
                        onDone?.Invoke(new BuyCaseServerResult
                        {
                            success = json != null && json.status == "success",
                            gold = json != null ? json.gold : money,
                            rubles = json != null ? json.rubles : rubles,
                            newInstanceIds = json != null && json.newInstanceIds != null ? json.newInstanceIds : new int[0],
                            message = json != null ? json.message : "Invalid response"
                        });
                    }
                    catch (Exception ex)
                    {
                        onDone?.Invoke(new BuyCaseServerResult { success = false, message = ex.Message });
                    }
                }
                else
                {
                    onDone?.Invoke(new BuyCaseServerResult
                    {
                        success = false,
                        message = GetInventoryApiError(request, request.error)
                    });
                }
            }
        }

        // Добавить скин с серверным instanceID
        public void AddSkinWithInstanceID(int skinTemplateID, int inventoryInstanceID, bool refreshDisplay = true)
        {
            // Rejects unknown templates and non-positive instance ids before anything is added.
            if (!TryResolveSkinTemplate(skinTemplateID, out var template, out int resolvedId))
            {
                Debug.LogError($"[Inventory] ❌ Невалидный templateID: {skinTemplateID}");
                return;
            }

            if (inventoryInstanceID <= 0)
            {
                Debug.LogError($"[Inventory] ❌ Невалидный instanceID: {inventoryInstanceID} (должен быть > 0)");
                return;
            }

            var newSkin = template.CloneObject();
            newSkin.id = resolvedId;
            newSkin.instanceId = inventoryInstanceID;

            // A repeated instance id is ignored, so replaying the same server list does not create
            // duplicates; the clone made above is then dropped.
            if (skinsInInventory.ContainsKey(inventoryInstanceID))
                return;

            skinsInInventory.Add(inventoryInstanceID, newSkin);
            if (CheckActiveMenuInventory()) UpdateVisualize();

            // SetSaveDataInventory passes false while adding many skins and refreshes the menu
            // once at the end instead.
            var menu = Menu.Instance;
            if (refreshDisplay && menu != null && menu.inventoryPanelController != null)
                menu.inventoryPanelController.UpdateInventoryDisplay();
        }

        /// <summary>
        /// Returns -1 for non-positive, unknown or null entries, otherwise the template index
        /// stored on the owned skin.
        /// </summary>
        public int ResolveSkinTemplateId(int instanceId)
        {
            if (instanceId <= 0 || !skinsInInventory.TryGetValue(instanceId, out var skin) || skin == null)
                return -1;
            return skin.id;
        }

        /// <summary>
        /// Legacy path: no instance id and no new flag, so repeated calls add repeated entries.
        /// </summary>
        public void AddCase(int id)
        {
            AddCaseWithInstanceId(id, 0, false, false);
        }

        public void AddCaseWithInstanceId(int templateId, int instanceId, bool isNew = true, bool syncNewFlagToServer = false)
        {
            // Reading cases builds the table on first use; ids outside it are ignored.
            if (templateId < 0 || templateId >= cases.Length)
                return;

            // The duplicate scan only runs for server cases; instanceId 0 cases are never merged.
            if (instanceId > 0)
            {
                foreach (var existingCase in casesInInventory)
                {
                    if (existingCase != null && existingCase.instanceId == instanceId)
                        return;
                }
            }

            var newCase = cases[templateId].CloneObject();
            newCase.id = templateId;
            newCase.instanceId = instanceId;
            casesInInventory.Add(newCase);

            // Flags are kept only for server cases, and the server is told only when the caller
            // asks, so loading saved data does not send flags back.
            if (instanceId > 0 && isNew)
            {
                newCasesFlags[instanceId] = true;
                if (syncNewFlagToServer)
                    StartCoroutine(SetNewCaseFlagOnServer(instanceId));
            }

            if (CheckActiveMenuInventory()) UpdateVisualize();
        }

        public void OpenCase(int caseID)
        {
            Debug.LogWarning("[Inventory] OpenCase() is disabled: case opening must go through the server-authoritative flow.");
        }

        public void BuyCase(int id)
        {
            Debug.LogWarning("[Inventory] BuyCase() is disabled: case purchases must go through the server-authoritative flow.");
        }

        /// <summary>
        /// Negative amounts subtract; a result below zero is clamped, so 10 plus -25 gives -15,
        /// which becomes 0.
        /// </summary>
        public void AddMoney(int amount)
        {
            money += amount;
            if (amount >= 0)
                Debug.Log($"✅ Голда добавлена: +{amount}. Текущая голда: {money}");
            else
                Debug.Log($"💸 Голда вычтена: {amount}. Текущая голда: {money}");

            if (money < 0)
            {
                Debug.LogWarning($"⚠️ Баланс голды отрицательный: {money}");
                money = 0;
            }

            SaveCurrencyToServer();
        }

        public void SyncMoneyFromServer(int gold)
        {
            // Negative server values are stored as 0, then the money text is refreshed and the
            // cache rewritten.
            money = gold >= 0 ? gold : 0;
            var moneyManager = FindFirstObjectByType<MoneyManager>();
            if (moneyManager != null)
                moneyManager.UpdateMoneyText();
            SaveInventoryToCache();
        }

        public void SyncRublesFromServer(int newRubles)
        {
            rubles = newRubles >= 0 ? newRubles : 0;
            var moneyManager = FindFirstObjectByType<MoneyManager>();
            if (moneyManager != null)
                moneyManager.UpdateMoneyText();
            SaveInventoryToCache();
        }

        public void AddRubles(int amount)
        {
            rubles += amount;
            if (amount >= 0)
                Debug.Log($"✅ Рубли добавлены: +{amount}. Текущие рубли: {rubles}");
            else
                Debug.Log($"💸 Рубли вычтены: {amount}. Текущие рубли: {rubles}");

            if (rubles < 0)
            {
                Debug.LogWarning($"⚠️ Баланс рублей отрицательный: {rubles}");
                rubles = 0;
            }

            SaveCurrencyToServer();
        }

        /// <summary>
        /// Despite the name, only the local cache file is written; no request is sent.
        /// </summary>
        public void SaveCurrencyToServer()
        {
            SaveInventoryToCache();
        }

        /// <summary>
        /// The route is appended to the inventory API base path, and an empty route targets the
        /// base itself, which the full inventory load uses; the payload is sent as compact JSON.
        /// </summary>
        private static UnityWebRequest CreateInventoryApiRequest(string route, string method, JObject payload = null)
        {
            string bodyJson = payload == null ? null : payload.ToString(Formatting.None);
            var request = SessionManager.CreateAuthenticatedApiRequest(
                "https://api.game.example:8888/api/inventory" + route,
                method,
                SessionManager.ResolveUserId(),
                bodyJson);
            // A 10 second timeout applies to every inventory call unless the caller raises it, as
            // the full load does with 20.
            request.timeout = 10;
            return request;
        }

        /// <summary>
        /// Produces "METHOD url (HTTP code): detail", where detail is the JSON message if the body
        /// has one, else the body with line breaks flattened. Example: a 404 whose body is
        /// {"message":"Not found"} gives "GET &lt;url&gt; (HTTP 404): Not found".
        /// </summary>
        private static string GetInventoryApiError(UnityWebRequest request, string fallback)
        {
            string bodyText = request?.downloadHandler?.text;
            string detail = null;
            if (!string.IsNullOrEmpty(bodyText))
            {
                string trimmed = bodyText.Trim();
                if (trimmed.StartsWith("{", StringComparison.Ordinal))
                {
                    try { detail = JObject.Parse(trimmed)["message"]?.ToString(); }
                    catch (Exception exception) { Debug.LogWarning("[Inventory] API returned malformed JSON: " + exception.Message); }
                }
                if (string.IsNullOrEmpty(detail))
                    detail = trimmed.Replace("\r", " ").Replace("\n", " ");
                // Long bodies are cut to 300 characters plus "..." to keep log lines bounded.
                if (detail.Length > 300)
                    detail = detail.Substring(0, 300) + "...";
            }

            // Without a request there is no method or URL to report, so only the fallback text or
            // a fixed message is returned.
            if (request == null)
                return string.IsNullOrEmpty(fallback) ? "Inventory API request failed" : fallback;

            string prefix = $"{request.method} {request.url} (HTTP {request.responseCode})";
            if (!string.IsNullOrEmpty(detail))
                return prefix + ": " + detail;
            return string.IsNullOrEmpty(fallback) ? prefix : prefix + ": " + fallback;
        }

        /// <summary>
        /// Lists every knife index in AllGameWeapons except the given one: with knives at 3, 7 and
        /// 9, excluding 7 gives [3, 9].
        /// </summary>
        private static List<int> GetOtherKnifeWeaponIds(int exceptWeaponId)
        {
            var ids = new List<int>();
            if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
                return ids;

            for (int i = 0; i < GameManager.instance.AllGameWeapons.Length; i++)
            {
                if (i == exceptWeaponId)
                    continue;
                if (GameManager.instance.AllGameWeapons[i]?.WeaponType == WeaponClass.Knife)
                    ids.Add(i);
            }
            return ids;
        }

        /// <summary>
        /// Returns an empty string when there are no other knives, otherwise the ids wrapped under
        /// "items".
        /// </summary>
        private static string BuildClearWeaponIdsJson(int exceptWeaponId)
        {
            var ids = GetOtherKnifeWeaponIds(exceptWeaponId);
            if (ids.Count == 0)
                return "";
            var wrapper = new IntArrayWrapper { items = ids.ToArray() };
            return JsonUtility.ToJson(wrapper);
        }

        /// <summary>
        /// Bounds are checked before indexing AllGameWeapons, so out-of-range ids return false
        /// rather than throwing.
        /// </summary>
        private static bool IsKnifeWeaponId(int weaponID)
        {
            return GameManager.instance != null &&
                   weaponID >= 0 &&
                   weaponID < GameManager.instance.AllGameWeapons.Length &&
                   GameManager.instance.AllGameWeapons[weaponID].WeaponType == WeaponClass.Knife;
        }

        /// <summary>
        /// Succeeds only when a client exists and reports it is ready to send.
        /// </summary>
        private static bool TryGetInventoryWs(out UdpGameTransport ws)
        {
            var status = PlayerStatusManager.Instance;
            ws = status != null ? status.webSocketClient : null;
            return ws != null && ws.IsReadyToSend;
        }

        private IEnumerator SendInventoryWsRequest(
            string requestType,
            JObject payload,
            string expectedResponseType,
            Action<JObject> onDone)
        {
            // Инвентарь работает через HTTP — WS-запрос не отправляется.
            if (PreferInventoryHttp)
            {
                // Callers receive null, which the parse helpers treat as a timeout or transport
                // failure.
                onDone?.Invoke(null);
                yield break;
            }
        }

        /// <summary>Экипировка скина только через HTTP.</summary>
        private IEnumerator SaveEquippedSkinToServerCoroutine(int instanceID, int previousEquippedInstanceId = 0)
        {
            // Exits quietly without a session or when the instance id is not owned.
            if (!SessionManager.HasUserId)
                yield break;

            if (!skinsInInventory.TryGetValue(instanceID, out var skin))
                yield break;

            int weaponID = skin.weapoID;
            var otherKnives = new JArray();
            // For a knife, every other knife weapon id is sent for clearing so the server keeps
            // one equipped knife; for other weapons the list stays empty.
            if (IsKnifeWeaponId(weaponID))
            {
                foreach (int otherId in GetOtherKnifeWeaponIds(weaponID))
                    otherKnives.Add(otherId);
            }
            // previous_instance_id 0 means nothing is being replaced on this weapon.
            var equipPayload = new JObject
            {
                ["instance_id"] = instanceID,
                ["weapon_id"] = weaponID,
                ["previous_instance_id"] = previousEquippedInstanceId,
                ["clear_weapon_ids"] = otherKnives
            };

            using (UnityWebRequest request = CreateInventoryApiRequest("/equipped-skins", "POST", equipPayload))
            {
                yield return request.SendWebRequest();
                // A failure is only logged; ApplySkinCoroutine reloads equipped skins afterwards,
                // so the local view follows whatever the server holds.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[Inventory] Failed to equip skin {instanceID}: {request.error} {GetInventoryApiError(request, string.Empty)}");
                }
            }
        }

        /// <summary>
        /// Takes an instance id, which is sent as instance_id.
        /// </summary>
        public void RemoveEquippedSkinFromServer(int skinID)
        {
            StartCoroutine(RemoveEquippedSkinFromServerCoroutine(skinID));
        }


        private IEnumerator RemoveEquippedSkinFromServerCoroutine(int skinID)
        {
            if (!SessionManager.HasUserId) yield break;

            using (UnityWebRequest request = CreateInventoryApiRequest("/equipped-skins/remove", "POST",
                new JObject { ["instance_id"] = skinID }))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[Inventory] Failed to unequip skin {skinID}: {request.error}");
                }
            }
        }


        // Цикл авто-обновления валюты с сервера (каждые 30 сек)
        private System.Collections.IEnumerator AutoRefreshCurrency()
        {
            // Runs until stopped and waits before each round, so the first refresh comes 30
            // seconds after the loop starts.
            while (true)
            {
                yield return new WaitForSeconds(currencyRefreshInterval);

                // A round that finds a load in flight is skipped rather than queued; the in-flight
                // load already refreshes the balance.
                if (currencyLoadInFlight)
                    continue;

                if (SessionManager.HasUserId)
                    yield return StartCoroutine(LoadCurrencyFromServer());
            }
        }

        // Цикл авто-обновления экипированных скинов с сервера (каждые 45 сек)
        private System.Collections.IEnumerator AutoRefreshEquippedSkins()
        {
            // Skips a round while an equip sync runs so the server snapshot cannot overwrite the
            // skin being applied.
            while (true)
            {
                yield return new WaitForSeconds(skinsRefreshInterval);

                if (equipSyncInProgress)
                    continue;

                if (SessionManager.HasUserId)
                    yield return StartCoroutine(LoadEquippedSkinsFromServerCoroutine());
            }
        }

        /// <summary>Вызывать после появления PlayerStatusManager — подписка переживает перезапуск WS.</summary>
        public void TrySubscribeInventoryWsEventsPublic()
        {
            // Public entry for code that creates PlayerStatusManager after this component started.
            TrySubscribeInventoryWsEvents();
        }

        private void TrySubscribeInventoryWsEvents()
        {
            var status = PlayerStatusManager.Instance;
            if (status == null || status.webSocketClient == null) return;

            // Nothing to do when already bound to this exact client object.
            if (wsInventoryEventsSubscribed && ReferenceEquals(boundInventoryWsClient, status.webSocketClient))
                return;

            if (boundInventoryWsClient != null)
                boundInventoryWsClient.on_received -= OnInventoryWsMessage;

            boundInventoryWsClient = status.webSocketClient;
            // Removing before adding guarantees a single handler even if this client already held
            // one.
            boundInventoryWsClient.on_received -= OnInventoryWsMessage;
            boundInventoryWsClient.on_received += OnInventoryWsMessage;
            wsInventoryEventsSubscribed = true;
        }

        /// <summary>
        /// Only equipped-skin change messages trigger a reload.
        /// </summary>
        private void OnInventoryWsMessage(string messageType, JObject data)
        {
            // Pushes are ignored during this client's own equip sync, which reloads equipped skins
            // itself at its end.
            if (equipSyncInProgress) return;
            if (messageType == "inventory_equipped_skins_changed")
                StartCoroutine(LoadEquippedSkinsFromServerCoroutine());
        }

        // Coroutine порядка запросов при входе
        private System.Collections.IEnumerator LoadInventoryThenEquippedSkins(bool inventoryAlreadyLoaded = false)
        {
            // Inventory must load first: equipped entries resolve against skinsInInventory, and
            // any unresolved entry makes ApplyEquippedSkinsJson keep the old state. The call loads
            // forced and without clearing.
            if (!inventoryAlreadyLoaded)
                yield return StartCoroutine(LoadInventoryFromServerCoroutine(false, true));

            Debug.Log($"[Inventory] ✅ Inventory loaded: {skinsInInventory.Count} skins");

            Debug.Log("[Inventory] ⏳ Loading equipped skins...");
            // Equipped skins, currency and flags load one after another, each waiting for the
            // previous to finish.
            yield return StartCoroutine(LoadEquippedSkinsFromServerCoroutine());
            Debug.Log($"[Inventory] ✅ Equipped skins loaded: {allowedSkins.Count} equipped");

            Debug.Log("[Inventory] ⏳ Loading currency...");
            yield return StartCoroutine(LoadCurrencyFromServer());
            Debug.Log("[Inventory] ✅ Currency loaded");

            // Загружаем флаги "новые" для скинов и кейсов
            Debug.Log("[Inventory] ⏳ Loading new skins flags...");
            yield return StartCoroutine(LoadNewSkinsFlags());

            Debug.Log("[Inventory] ⏳ Loading new cases flags...");
            yield return StartCoroutine(LoadNewCasesFlags());

            Debug.Log("[Inventory] ✅ New flags loaded");
            // Restarting both loops stops any copy a load may already have started, so exactly one
            // of each runs.
            if (autoRefreshCurrencyCoroutine != null)
            {
                StopCoroutine(autoRefreshCurrencyCoroutine);
            }
            autoRefreshCurrencyCoroutine = StartCoroutine(AutoRefreshCurrency());

            if (autoRefreshSkinsCoroutine != null)
            {
                StopCoroutine(autoRefreshSkinsCoroutine);
            }
            autoRefreshSkinsCoroutine = StartCoroutine(AutoRefreshEquippedSkins());

            Debug.Log("[Inventory] ✅ Startup sequence complete! Real-time auto-refresh started");
        }


        /// <summary>
        /// Chooses one of three start paths: a staged preload, the cache followed by a background
        /// sync, or a full server load when neither exists.
        /// </summary>
        void Start()
        {
            TrySubscribeInventoryWsEvents();

            Debug.Log("[Inventory] ⏳ Initializing inventory...");

            // A matching preload replaces the inventory fetch, so only equipped skins, currency
            // and flags are loaded next.
            if (TryApplyPreloadedInventory(SessionManager.ResolveUserId()))
            {
                Debug.Log("[Inventory] ✅ Applied inventory preloaded by Loading scene.");
                StartCoroutine(LoadInventoryThenEquippedSkins(inventoryAlreadyLoaded: true));
                return;
            }

            // With a cache, its contents show at once and the server sync runs behind them;
            // without one, everything comes from the server.
            if (!LoadInventoryFromCache())
            {
                Debug.Log("[Inventory] ⏳ No cache found, loading from server...");
                StartCoroutine(LoadInventoryThenEquippedSkins(false));
            }
            else
            {
                Debug.Log("[Inventory] ✅ Inventory loaded from cache, syncing with server...");
                StartCoroutine(SyncWithServerInBackground());
            }
        }

        public static bool StagePreloadedInventory(int userId, string jsonData)
        {
            // Rejects a non-positive user, blank text, and payloads with no lists and zero
            // balances: {"money":0} is rejected, {"money":5} is accepted, and an empty list such
            // as "cases":[] counts as present.
            if (userId <= 0 || string.IsNullOrWhiteSpace(jsonData))
                return false;

            try
            {
                var data = JsonUtility.FromJson<SaveDataInventory>(jsonData);
                if (data == null ||
                    data.cases == null && data.casesData == null &&
                    data.skins == null && data.skinsData == null &&
                    data.allowedSkins == null &&
                    data.money == 0 && data.rubles == 0)
                {
                    return false;
                }

                preloadedInventoryUserId = userId;
                preloadedInventory = data;
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Inventory] Could not parse preloaded inventory: " + exception.Message);
                return false;
            }
        }

        private bool TryApplyPreloadedInventory(int userId)
        {
            // Nothing staged means the caller falls back to cache or server.
            if (preloadedInventory == null)
                return false;
            // A payload staged for another user is dropped so it cannot be applied later.
            if (userId != preloadedInventoryUserId)
            {
                preloadedInventory = null;
                preloadedInventoryUserId = 0;
                return false;
            }

            SetSaveDataInventory(preloadedInventory);
            preloadedInventory = null;
            preloadedInventoryUserId = 0;
            // Recording the load time starts the cooldown, so unforced full loads within the next
            // 25 seconds are skipped.
            lastFullInventoryLoadTime = Time.realtimeSinceStartup;
            SaveInventoryToCache();
            return true;
        }

        private void UpdateVisualize()
        {
        }

        //Проверка откытого инвнетаря(а нужно) и приравнивание состояния пользователя
        private bool CheckActiveMenuInventory()
        {
            return false;
        }

        /// <summary>
        /// Matches by template id and removes only the first match, then asks the server to remove
        /// that id even when nothing was found locally.
        /// </summary>
        public void RemoveCase(int caseID)
        {
            Debug.Log($"[Inventory] �️ Удаляю кейс id={caseID}");

            // Находим и удаляем кейс из локального списка
            bool removed = false;
            for (int i = 0; i < casesInInventory.Count; i++)
            {
                if (casesInInventory[i].id == caseID)
                {
                    casesInInventory.RemoveAt(i);
                    removed = true;
                    if (CheckActiveMenuInventory()) UpdateVisualize();
                    break;
                }
            }

            if (!removed)
            {
                Debug.LogWarning($"[Inventory] ⚠️ Кейс с id={caseID} не найден!");
            }

            // The server request is fire-and-forget; its failure is only logged and the local
            // removal stays.
            StartCoroutine(RemoveCaseOnServerCoroutine(caseID));
        }

        /// <summary>Только локально (например с сервера после открытия) — без запроса /cases/remove.</summary>
        public void RemoveCaseLocalOnly(int caseInstanceId)
        {
            // Matches by instance id for server cases and by template id for cases with instanceId
            // 0: a case with instanceId 0 and id 4 matches 4.
            for (int i = 0; i < casesInInventory.Count; i++)
            {
                var c = casesInInventory[i];
                int id = c.instanceId > 0 ? c.instanceId : c.id;
                if (id == caseInstanceId)
                {
                    casesInInventory.RemoveAt(i);
                    if (CheckActiveMenuInventory()) UpdateVisualize();
                    return;
                }
            }
        }

        /// <summary>
        /// Same local removal as RemoveCase, but the caller can wait until the server request
        /// completes.
        /// </summary>
        public IEnumerator RemoveCaseCoroutine(int caseID)
        {
            bool removed = false;
            for (int i = 0; i < casesInInventory.Count; i++)
            {
                if (casesInInventory[i].id == caseID)
                {
                    casesInInventory.RemoveAt(i);
                    removed = true;
                    if (CheckActiveMenuInventory()) UpdateVisualize();
                    break;
                }
            }

            if (!removed)
            {
                Debug.LogWarning($"[Inventory] Кейс с id={caseID} не найден!");
            }

            yield return StartCoroutine(RemoveCaseOnServerCoroutine(caseID));
        }

        private IEnumerator RemoveCaseOnServerCoroutine(int caseID)
        {
            if (!SessionManager.HasUserId)
            {
                Debug.LogError("[Inventory] No session userId in RemoveCaseOnServerCoroutine!");
                yield break;
            }

            // The id is sent as caseId exactly as the caller gave it.
            using (UnityWebRequest request = CreateInventoryApiRequest("/cases/remove", "POST",
                new JObject { ["caseId"] = caseID }))
            {
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    Debug.Log("[Inventory] Case removed on server");
                }
                else
                {
                    Debug.LogError($"[Inventory] Case removal failed: {request.error} {GetInventoryApiError(request, string.Empty)}");
                }
            }
        }

        // Получить скин для оружия (без RPC — локальный вызов)
        public Skin GetSkin(int WeaponID, out bool haveSkin)
        {
            // haveSkin is true only when a skin is equipped on that weapon.
            haveSkin = allowedSkins != null && allowedSkins.ContainsKey(WeaponID);
            if (haveSkin)
            {
                // Returns the equipped inventory object itself, so changes to it show up in
                // skinsInInventory as well.
                return allowedSkins[WeaponID];
            }
            // Fallback на первый скин
            return skins == null || skins.Length == 0 ? null : skins[0];
        }

        /// <summary>
        /// Getter метод для получения скина по его ID из кейса
        /// </summary>
        public Skin GetSkinById(int skinId)
        {
            // Searches the template table first, then owned skins, then equipped skins; owned and
            // equipped are reached only for ids with no template slot.
            if (skins == null || skins.Length == 0)
                return null;

            // Пытаемся получить по индексу в массиве skins
            if (skinId >= 0 && skinId < skins.Length && skins[skinId] != null)
                return skins[skinId];

            // Если не найдено по индексу, ищем в инвентаре
            if (skinsInInventory != null)
            {
                // Owned skins are matched by template id, so the first owned copy found is
                // returned.
                foreach (var skin in skinsInInventory.Values)
                {
                    if (skin != null && skin.id == skinId)
                        return skin;
                }
            }

            // Ищем в разрешённых скинах
            if (allowedSkins != null)
            {
                foreach (var skin in allowedSkins.Values)
                {
                    if (skin != null && skin.id == skinId)
                        return skin;
                }
            }

            return null;
        }

        // Получить любой рандомный скин из сундука 
        public Skin GetRandomSkinFromCase(int caseID)
        {
            // Picks uniformly from the case's list, ignoring any chance values; Random.Range with
            // ints excludes the upper bound, so four entries give indexes 0 to 3. caseID must
            // index a non-null case.
            Case currentCase = cases[caseID];

            // Защита от пустого массива
            if (currentCase.skins == null || currentCase.skins.Length == 0)
            {
                Debug.LogError($"[Inventory] ❌ Case has no skins!");
                // An empty case falls back to a copy of template 0.
                return skins[0].CloneObject(); // возвращаем дефолтный скин
            }

            // Случайный индекс в массиве возможных скинов кейса
            int randomIndex = UnityEngine.Random.Range(0, currentCase.skins.Length);

            // Получаем skinID из массива skins в кейсе
            int randomSkinID = currentCase.skins[randomIndex].skinID;

            // ВАЖНО: skinID — это ID в массиве skins[], а не чанс!
            if (randomSkinID >= 0 && randomSkinID < skins.Length)
            {
                var skin = skins[randomSkinID].CloneObject();
                // The clone gets the template index as id so later saves and lookups resolve it.
                skin.id = randomSkinID; // ← ЭТО ВАЖНО! Обновляем ID!
                return skin;
            }
            else
            {
                var defaultSkin = skins[0].CloneObject();
                defaultSkin.id = 0;
                return defaultSkin;
            }
        }

        // Применить скин по instanceID (это ID конкретного скина в инвентаре)
        public IEnumerator ApplySkin(int skinInstanceID)
        {            
            // Validates the instance and weapon, handles knife exclusivity and in-match knife
            // swaps, replaces the weapon's entry in allowedSkins, then waits for
            // ApplySkinCoroutine to sync with the server; each failed check ends quietly.
            Debug.Log($"[ASC ✅] Применяю скин instanceID={skinInstanceID}");
            
            if (!skinsInInventory.ContainsKey(skinInstanceID))
            {
                Debug.LogWarning($"[ApplySkin] ❌ Скин instanceID={skinInstanceID} не найден в skinsInInventory");
                yield break;
            }

            Skin selectedSkin = skinsInInventory[skinInstanceID];
            int skinWeaponID = selectedSkin.weapoID;
            Debug.Log($"[ApplySkin] 📝 Скин: {selectedSkin.name}, WeaponID={skinWeaponID}");

            if (GameManager.instance == null)
            {
                Debug.LogWarning($"[ApplySkin] ❌ GameManager.instance == null!");
                yield break;
            }

            // The weapon id must index AllGameWeapons before its type can be read.
            if (skinWeaponID < 0 || skinWeaponID >= GameManager.instance.AllGameWeapons.Length)
            {
                Debug.LogWarning($"[ApplySkin] ❌ WeaponID={skinWeaponID} вне границ массива (макс={GameManager.instance.AllGameWeapons.Length})");
                yield break;
            }

            var typeOfWeaponApplied = GameManager.instance.AllGameWeapons[skinWeaponID].WeaponType;
            bool isKnifeType = typeOfWeaponApplied == WeaponClass.Knife;

           

            Debug.Log($"[ApplySkin] Тип оружия: {typeOfWeaponApplied}, это Нож? {isKnifeType}");

            // ⚠️ ПРОВЕРКА: Если это нож и игрок уже держит другой нож, нужна смена!
            // Это важно ТОЛЬКО когда игрок уже в матче (PlayerWeaponManager существует)
            // В меню PlayerWeaponManager == null
            if (GameManager.instance != null && 
                skinWeaponID >= 0 && skinWeaponID < GameManager.instance.AllGameWeapons.Length &&
                GameManager.instance.AllGameWeapons[skinWeaponID].WeaponType == WeaponClass.Knife)
            {
                // Knives share one slot: other knife entries leave allowedSkins first, and in a
                // match the held knife may be swapped.
                Debug.Log($"[Knife Skin] 🔪 Применяю скин к ножу (ID={skinWeaponID})");
                
                // ✅ ПЕРВЫМ ДЕЛОМ: Проверяем allowedSkins и удаляем старый нож
                // (это нужно ДО смены ножа, чтобы при спавне загрузить правильный нож)
                System.Collections.Generic.List<int> otherKnivesWithoutSkins = new System.Collections.Generic.List<int>();
                // Ids are collected before removal because a Dictionary cannot be changed while it
                // is enumerated.
                foreach (var kvp in allowedSkins)
                {
                    int weaponID = kvp.Key;
                    if (weaponID != skinWeaponID && weaponID >= 0 && weaponID < GameManager.instance.AllGameWeapons.Length)
                    {
                        if (GameManager.instance.AllGameWeapons[weaponID].WeaponType == WeaponClass.Knife)
                        {
                            otherKnivesWithoutSkins.Add(weaponID);
                            Debug.Log($"[Knife Skin] 🗑️ Удаляю скин у другого ножа (ID={weaponID})");
                        }
                    }
                }

                // Удаляем скины у других ножей
                foreach (int otherKnifeID in otherKnivesWithoutSkins)
                {
                    allowedSkins.Remove(otherKnifeID);
                    Debug.Log($"[Knife Skin] ✓ Скин удален у ножа ID={otherKnifeID}");
                }
                
                // ✅ ВТОРИМ ДЕЛОМ: Проверяем, держит ли игрок другой нож, и делаем смену
                var playerWeaponManager = TallaFen.TS.Player.PlayerWeaponManager.instance;
                // PlayerWeaponManager is null in the menu, so only the stored choice changes there
                // and the match applies it at spawn.
                if (playerWeaponManager != null)
                {
                    Debug.Log($"[Knife Skin] ✅ PlayerWeaponManager найден, проверяю текущее оружие...");
                    Debug.Log($"[Knife Skin] 🔍 CurrentWeapon != null? {playerWeaponManager.CurrentWeapon != null}");
                    Debug.Log($"[Knife Skin] 🔍 PlayerInventory.Count = {playerWeaponManager.PlayerInventory.Count}");
                    
                    if (playerWeaponManager.CurrentWeapon != null)
                    {
                        var currentWeaponScript = playerWeaponManager.CurrentWeapon.GetComponent<TallaFen.TS.Player.PlayerWeapon>();
                        Debug.Log($"[Knife Skin] 🔍 CurrentWeaponScript != null? {currentWeaponScript != null}");
                        
                        if (currentWeaponScript != null)
                        {
                            int currentWeaponID = currentWeaponScript.WeaponID;
                            Debug.Log($"[Knife Skin] 📊 CurrentWeaponID={currentWeaponID}, SkinWeaponID={skinWeaponID}");
                            Debug.Log($"[Knife Skin] 📊 Текущее оружие не равно целевому? {currentWeaponID != skinWeaponID}");
                            
                            // Если текущее оружие - это нож, но другой нож (M9 → Бабочка)
                            if (currentWeaponID != skinWeaponID && currentWeaponID >= 0 && 
                                currentWeaponID < GameManager.instance.AllGameWeapons.Length &&
                                GameManager.instance.AllGameWeapons[currentWeaponID].WeaponType == WeaponClass.Knife)
                            {
                                // A swap happens only when the player holds a different knife;
                                // holding the target knife or a non-knife skips it.
                                Debug.Log($"[Knife Swap] 🔄 Смена ножа: {GameManager.instance.AllGameWeapons[currentWeaponID].WeaponName} → {GameManager.instance.AllGameWeapons[skinWeaponID].WeaponName}");
                                
                                bool knifeSwapError = false;
                                try
                                {
                                    // The old knife is removed before the new one is given; an
                                    // exception in either step sets the error flag so the equip
                                    // below is skipped.
                                    Debug.Log($"[Knife Swap] 🔍 Инвентарь до смены: {playerWeaponManager.PlayerInventory.Count} оружий");

                                    // Удаляем старый нож
                                    playerWeaponManager.RemoveWeapon(currentWeaponID, autoEquip: true);
                                    Debug.Log($"[Knife Swap] ✓ Удален M9: {GameManager.instance.AllGameWeapons[currentWeaponID].WeaponName}");

                                    // Даём новый нож в slot=0
                                    playerWeaponManager.GiveWeapon(skinWeaponID, autoEquipIfFirst: true);
                                    Debug.Log($"[Knife Swap] ✓ Выдана Бабочка: {GameManager.instance.AllGameWeapons[skinWeaponID].WeaponName}");
                                    Debug.Log($"[Knife Swap] 🔍 Инвентарь после выдачи: {playerWeaponManager.PlayerInventory.Count} оружий");

                                    // Дополнительная проверка: убеждаемся что нож действительно в инвентаре
                                    foreach (var go in playerWeaponManager.PlayerInventory)
                                    {
                                        var pw = go.GetComponent<TallaFen.TS.Player.PlayerWeapon>();
                                        Debug.Log($"[Knife Swap] - Оружие в инвентаре: ID={pw.WeaponID}, Name={pw.WeaponName}");
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Debug.LogError($"[Knife Swap] ❌ Ошибка при смене ножа: {ex.Message}\n{ex.StackTrace}");
                                    knifeSwapError = true;
                                }

                                // One frame passes so the given weapon exists before
                                // EquipWeaponByID looks for it.
                                yield return null;

                                // ✅ КРИТИЧНО: Переключаемся на выданный нож
                                if (!knifeSwapError)
                                {
                                    playerWeaponManager.EquipWeaponByID(skinWeaponID);
                                    Debug.Log($"[Knife Swap] ✓ Экипирована Бабочка (ID={skinWeaponID}) с скином!");
                                }
                            }
                            else if (currentWeaponID == skinWeaponID)
                            {
                                Debug.Log($"[Knife Skin] ℹ️  Игрок уже держит этот нож, просто применяю скин");
                            }
                            else
                            {
                                Debug.Log($"[Knife Skin] ℹ️ Текущее оружие не нож или другие условия не выполнены");
                                if (currentWeaponID < 0 || currentWeaponID >= GameManager.instance.AllGameWeapons.Length)
                                {
                                    Debug.Log($"[Knife Skin]   - CurrentWeaponID вне диапазона");
                                }
                                else
                                {
                                    Debug.Log($"[Knife Skin]   - WeaponType: {GameManager.instance.AllGameWeapons[currentWeaponID].WeaponType}");
                                }
                            }
                        }
                    }
                    else
                    {
                        // ⚠️ КРИТИЧНО: CurrentWeapon == null, это спавн!
                        // Нужно выдать нож из инвентаря (если скин применился в меню)
                        // ИЛИ экипировать (если скин применился в процессе игры)
                        Debug.Log($"[Knife Spawn] 🔍 CurrentWeapon == null! Даём нож нового при спавне (ID={skinWeaponID})");
                        
                        // ✅ Проверяем, есть ли нож уже в инвентаре
                        bool hasKnife = playerWeaponManager.HasWeapon(skinWeaponID);
                        // With no current weapon the knife is given only if missing, then equipped
                        // either way.
                        if (!hasKnife)
                        {
                            // Нож не в инвентаре — даём его
                            Debug.Log($"[Knife Spawn] Нож ID={skinWeaponID} не в инвентаре, выдаём...");
                            playerWeaponManager.GiveWeapon(skinWeaponID, autoEquipIfFirst: true);
                            yield return null;
                        }
                        
                        // Экипируем нож (работает и при первом спавне, и при переключении)
                        playerWeaponManager.EquipWeaponByID(skinWeaponID);
                        Debug.Log($"[Knife Spawn] ✓ При спавне экипирован нож ID={skinWeaponID} со скином!");
                    }
                }
                else
                {
                    Debug.Log($"[Knife Skin] ℹ️ PlayerWeaponManager == null (применяю из меню), скин будет загружен при спавне");
                }
            }

            // Удаляем старый скин И его из инвентаря нельзя — он доступен для других оружий!
            // Просто меняем применённый скин: старый остается в инвентаре, но в allowedSkins заменяется

            int previousEquippedInstanceId = 0;
            // Records the instance being replaced on this weapon so the server can unequip it.
            // Example: weapon 12 holds instance 40 and 57 is applied, giving 40; applying 40 again
            // gives 0.
            if (allowedSkins.TryGetValue(skinWeaponID, out var previousEquipped) &&
                previousEquipped != null &&
                previousEquipped.instanceId > 0 &&
                previousEquipped.instanceId != skinInstanceID)
            {
                previousEquippedInstanceId = previousEquipped.instanceId;
            }

            if (allowedSkins.ContainsKey(skinWeaponID))
            {
                // Просто удаляем старый скин из словаря, НО НЕ удаляем из skinsInInventory!
                var oldSkin = allowedSkins[skinWeaponID];
                Debug.Log($"[ApplySkin] Удаляю старый скин оружия ID={skinWeaponID}: {oldSkin.name}");
                // Removed first because Dictionary.Add throws on an existing key.
                allowedSkins.Remove(skinWeaponID);
            }

            // ✅ Применяем новый скин
            allowedSkins.Add(skinWeaponID, selectedSkin);
            Debug.Log($"[ApplySkin] Применил новый скин оружию ID={skinWeaponID}: {selectedSkin.name} (instanceID={skinInstanceID})");
            Debug.Log($"[ApplySkin] allowedSkins[{skinWeaponID}] = {selectedSkin.name}");

            // ✅ Сохраняем активный нож
            if (isKnifeType)
            {
                // activeKnifeID then gives this knife priority when equipped skins are next
                // parsed.
                activeKnifeID = skinWeaponID;
            }

            // Обновляем UI в инвентаре
            if (CheckActiveMenuInventory())
                UpdateVisualize();

            // Сохраняем на сервер
            yield return StartCoroutine(ApplySkinCoroutine(skinInstanceID, previousEquippedInstanceId));
        }

        // Отдельный coroutine для сохранения на сервере + перезагрузки + обновления UI
        private IEnumerator ApplySkinCoroutine(int skinInstanceID, int previousEquippedInstanceId = 0)
        {
            // Set before the try so the finally clears it even on yield break or an exception.
            equipSyncInProgress = true;
            try
            {
            if (!skinsInInventory.ContainsKey(skinInstanceID)) yield break;
            var skin = skinsInInventory[skinInstanceID];
            // The weapon comes from the owned skin, and allowedSkins is set again here before any
            // network call so other code sees the new skin at once.
            int weaponID = skin.weapoID;

            // КРИТИЧНО: Сразу обновляем allowedSkins локально (до сохранения на сервер)
            // Это гарантирует что другой код увидит новый скин сразу же, не дожидаясь серверного ответа
            allowedSkins[weaponID] = skin;
            RefreshAllEquippedMarkers();
            Debug.Log($"[ASC ✅] Скин успешно применён локально: instanceID={skinInstanceID}");

            // The previous instance is unequipped on the server before the new one is saved.
            if (previousEquippedInstanceId > 0)
            {
                yield return StartCoroutine(RemoveEquippedSkinFromServerCoroutine(previousEquippedInstanceId));
            }

            // КРИТИЧНО: Обновляем activeKnifeID если он применён на нож
            if (GameManager.instance != null && 
                weaponID >= 0 && 
                weaponID < GameManager.instance.AllGameWeapons.Length &&
                GameManager.instance.AllGameWeapons[weaponID].WeaponType == WeaponClass.Knife)
            {
                activeKnifeID = weaponID;
                Debug.Log($"[ASC] 🔪 ОБНОВЛЁН activeKnifeID = {weaponID} (применён скин на этот нож)");
                
                // КРИТИЧНО: Перед сохранением на сервер, нужно УДАЛИТЬ старые скины ножей с сервера!
                Debug.Log($"[ASC] 🔪 Это нож! Удаляю скины со других ножей на сервере перед сохранением...");
                // Because ApplySkin removes other knife entries from allowedSkins before starting
                // this coroutine, the list finds entries only if another knife is still equipped
                // at this point.
                System.Collections.Generic.List<int> knivesToClear = new System.Collections.Generic.List<int>();
                
                foreach (var kvp in skinsInInventory)
                {
                    int skinInstId = kvp.Key;
                    Skin s = kvp.Value;
                    // Если это нож, но НЕ тот что мы сейчас экипируем, значит его нужно почистить
                    if (s.weapoID != weaponID && 
                        s.weapoID >= 0 && 
                        s.weapoID < GameManager.instance.AllGameWeapons.Length &&
                        GameManager.instance.AllGameWeapons[s.weapoID].WeaponType == WeaponClass.Knife)
                    {
                        // Это скин другого ножа - проверяем не применён ли он
                        if (allowedSkins.ContainsKey(s.weapoID))
                        {
                            Skin appliedSkin = allowedSkins[s.weapoID];
                            if (appliedSkin != null && appliedSkin.instanceId > 0)
                            {
                                knivesToClear.Add(appliedSkin.instanceId);
                                Debug.Log($"[ASC] 🗑️ Будет удален скин другого ножа: skinInstanceID={appliedSkin.instanceId} (weaponID={s.weapoID})");
                            }
                        }
                    }
                }
                
                // Отправляем на сервер запросы на удаление старых скинов ножей
                if (knivesToClear.Count > 0)
                {
                    yield return StartCoroutine(RemoveOtherKnifeSkins(knivesToClear));
                }
            }
            // Сохраняем на сервер
            yield return StartCoroutine(SaveEquippedSkinToServerCoroutine(skinInstanceID, previousEquippedInstanceId));

            // Перезагружаем экипированные скины с сервера для синхронизации
            yield return StartCoroutine(LoadEquippedSkinsFromServerCoroutine());

            RefreshAllEquippedMarkers();

            // Сохраняем кеш со новым state
            SaveInventoryToCache();
            }
            finally
            {
                equipSyncInProgress = false;
            }
        }

        // Удаление скинов других ножей с сервера
        private IEnumerator RemoveOtherKnifeSkins(System.Collections.Generic.List<int> otherKnifeSkinIDs)
        {
            if (!SessionManager.HasUserId || otherKnifeSkinIDs == null || otherKnifeSkinIDs.Count == 0)
                yield break;

            // Requests run one after another; a failure is logged and the loop moves to the next
            // id.
            foreach (int skinInstanceID in otherKnifeSkinIDs)
            {
                using (UnityWebRequest request = CreateInventoryApiRequest("/equipped-skins/remove", "POST",
                    new JObject { ["instance_id"] = skinInstanceID }))
                {
                    yield return request.SendWebRequest();

                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError($"[Inventory] Failed to remove equipped skin {skinInstanceID}: {request.error}");
                    }
                }
            }
        }

        // Проверка, является ли скин текущим экипированным для его оружия
        // Логика: нож может иметь только ОДИН экипированный слот, поэтому если новый скин применён на нож,
        // старый автоматически заменяется. Мы должны проверить, совпадает ли instanceID
        public bool IsCurrentEquippedSkin(int skinId)
        {
            // Takes an instance id; false when the skin is not owned or its weapon has nothing
            // equipped.
            if (!skinsInInventory.TryGetValue(skinId, out var skin))
            {
                return false;
            }
            
            int weaponID = skin.weapoID;
            
            if (!allowedSkins.TryGetValue(weaponID, out var equippedSkin))
            {
                return false;
            }
            
            // Compares instance ids, so a second copy of the same template on the same weapon is
            // not reported as equipped.
            bool isEquipped = equippedSkin.instanceId == skinId;
            
            return isEquipped;
        }

        // Проверка, является ли скин новым
        public bool IsNewSkin(int skinId)
        {
            bool isNew;
            // Missing entries count as not new.
            return newSkinsFlags.TryGetValue(skinId, out isNew) && isNew;
        }

        // Проверить, помечен ли кейс как новый
        public bool IsNewCase(int caseInstanceId)
        {
            bool flag = false;
            // Non-positive ids are never new, matching how flags are only stored for server cases.
            bool has = caseInstanceId > 0 && newCasesFlags.TryGetValue(caseInstanceId, out flag);
            return has && flag;
        }

        /// <summary>
        /// Сортировка карточек инвентаря: сначала новые кейсы, затем новые скины, затем старые кейсы, затем старые скины.
        /// </summary>
        public int GetInventoryDisplaySortPriority(bool isCase, int itemId)
        {
            // Lower values come first when sorting: new case 0, new skin 1, old case 2, old skin
            // 3.
            if (isCase)
            {
                bool isNewCase = IsNewCase(itemId);
                return isNewCase ? 0 : 2;
            }

            bool isNewSkin = IsNewSkin(itemId);
            return isNewSkin ? 1 : 3;
        }

        public void ClearNewCaseFlag(int caseInstanceId)
        {
            // Only an existing flag is cleared; the local flag and cache change first and the
            // server call follows without waiting.
            if (caseInstanceId <= 0 || !newCasesFlags.ContainsKey(caseInstanceId))
                return;
            newCasesFlags[caseInstanceId] = false;
            SaveInventoryToCache();
            StartCoroutine(ClearNewCaseFlagOnServer(caseInstanceId));

            if (Menu.Instance != null)
                Menu.Instance.UpdateNewSkinsNotification();
        }

        private IEnumerator ClearNewCaseFlagOnServer(int caseInstanceId)
        {
            if (!SessionManager.HasUserId)
                yield break;

            using (UnityWebRequest request = CreateInventoryApiRequest("/cases/new-flag", "POST",
                new JObject { ["instanceId"] = caseInstanceId, ["isNew"] = false }))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                    Debug.LogWarning($"[Inventory] Failed to clear case flag: {request.error}");
            }
        }

        // Очистить флаг "новый" скина и сохранить на сервер
        public void ClearNewSkinFlag(int skinId)
        {
            // Unlike the case version, the cache is not rewritten and the id is not checked for
            // being positive.
            if (newSkinsFlags.ContainsKey(skinId))
            {
                newSkinsFlags[skinId] = false;
                StartCoroutine(ClearNewSkinFlagOnServer(skinId));

                if (Menu.Instance != null)
                    Menu.Instance.UpdateNewSkinsNotification();
            }
        }

        private IEnumerator ClearNewSkinFlagOnServer(int instanceId)
        {
            if (!SessionManager.HasUserId)
            {
                yield break;
            }

            using (UnityWebRequest request = CreateInventoryApiRequest("/skins/new-flag", "POST",
                new JObject { ["instanceId"] = instanceId, ["isNew"] = false }))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[Inventory] Failed to clear skin flag: {request.error}");
                }
            }
        }

        // Установить флаг "новый" для скина
        public void SetNewSkinFlag(int skinId)
        {
            // Sets the flag whether or not an entry existed, then tells the server and refreshes
            // the notification.
            newSkinsFlags[skinId] = true;
            StartCoroutine(SetNewSkinFlagOnServer(skinId));

            // Обновляем индикатор нотификации
            if (Menu.Instance != null)
                Menu.Instance.UpdateNewSkinsNotification();
        }

        // Установить новый кейс: обновляет индикатор нотификации В ИНВЕНТАРЕ
        public void SetNewCaseFlag(int caseInstanceId)
        {
            if (caseInstanceId <= 0)
                return;
            // Cache first, then the server call, so the flag survives a restart even if the
            // request fails.
            newCasesFlags[caseInstanceId] = true;
            SaveInventoryToCache();
            StartCoroutine(SetNewCaseFlagOnServer(caseInstanceId));

            if (Menu.Instance != null)
            {
                // Обработка в меню UpdateNewSkinsNotification()
                Menu.Instance.UpdateNewSkinsNotification();


                // Обновляем открытую панель
                if (Menu.Instance.inventoryPanel != null && Menu.Instance.inventoryPanel.activeSelf)
                {
                    Menu.Instance.UpdateInventoryDisplay();
                }
            }
        }


        private IEnumerator SetNewSkinFlagOnServer(int instanceId)
        {
            if (!SessionManager.HasUserId)
            {
                yield break;
            }

            using (UnityWebRequest request = CreateInventoryApiRequest("/skins/new-flag", "POST",
                new JObject { ["instanceId"] = instanceId, ["isNew"] = true }))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[Inventory] Failed to set skin flag: {request.error}");
                }
            }
        }

        private IEnumerator SetNewCaseFlagOnServer(int caseInstanceId)
        {
            if (!SessionManager.HasUserId)
            {
                yield break;
            }

            using (UnityWebRequest request = CreateInventoryApiRequest("/cases/new-flag", "POST",
                new JObject { ["instanceId"] = caseInstanceId, ["isNew"] = true }))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[Inventory] Failed to set case flag: {request.error}");
                }
            }
        }

        // Загрузить флаги "новый" с сервера
        public IEnumerator LoadNewSkinsFlags()
        {
            // Both a user id and a session token are needed.
            if (!SessionManager.HasUserId || string.IsNullOrEmpty(SessionManager.SessionToken))
            {
                yield break;
            }

            using (UnityWebRequest request = CreateInventoryApiRequest("/skins/new-flags", "GET"))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[Inventory] Failed to load skin flags: {request.error}");
                    yield break;
                }

                try
                {
                    string jsonText = request.downloadHandler.text;

                    // The reply is a bare JSON array, which JsonUtility cannot read, so it is
                    // wrapped as {"items": ...} first.
                    var wrapper = JsonUtility.FromJson<SkinsNewFlagsWrapper>("{\"items\":" + jsonText + "}");
                    // Clearing after a successful parse means a parse failure keeps the old flags.
                    newSkinsFlags.Clear();

                    if (wrapper != null && wrapper.items != null)
                    {
                        foreach (var flag in wrapper.items)
                        {
                            // isNew 1 becomes true and other values false:
                            // [{"instance_id":5,"isNew":1}] gives {5: true}.
                            newSkinsFlags[flag.instance_id] = flag.isNew == 1;
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Inventory] Error parsing new skins flags: {e.Message}");
                }
            }
        }

        // Загрузить флаги "новый" кейсов с сервера (аналогично скинам)
        public IEnumerator LoadNewCasesFlags()
        {
            if (!SessionManager.HasUserId)
            {
                Debug.LogError($"[Inventory] No session userId, cannot load new cases flags");
                yield break;
            }

            using (UnityWebRequest request = CreateInventoryApiRequest("/cases/new-flags", "GET"))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[Inventory] Failed to load case flags: {request.error}");
                    yield break;
                }

                try
                {
                    string jsonText = request.downloadHandler.text;
                    Debug.Log($"[Inventory] 📥 New cases flags JSON: {jsonText}");

                    // The reply lists only new case ids: [8, 11] marks those two new and drops
                    // every other flag.
                    var wrapper = JsonUtility.FromJson<CasesNewFlagsWrapper>("{\"items\":" + jsonText + "}");
                    newCasesFlags.Clear();

                    if (wrapper != null && wrapper.items != null)
                    {
                        foreach (var instanceId in wrapper.items)
                        {
                            newCasesFlags[instanceId] = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Inventory] ❌ Error parsing new cases flags: {e.Message}");
                }
            }
        }

        private void RefreshAllEquippedMarkers()
        {
            // Searches the whole scene for item views, so every visible card reflects the current
            // allowedSkins.
            InventoryItemUI[] items = FindObjectsByType<InventoryItemUI>(FindObjectsSortMode.InstanceID);
            foreach (InventoryItemUI item in items)
                item.RefreshEquippedMarker();
        }

        private IEnumerator RefreshMarkersWithDelayCoroutine()
        {
            // Delays the refresh briefly after an apply.
            yield return new WaitForSeconds(0.1f);
            RefreshAllEquippedMarkers();
        }

        public void RemoveEquippedSkinById(int skinInstanceID)
        {
            Debug.Log($"[ASC ✅] Удаляю скин instanceID={skinInstanceID}");
            StartCoroutine(RemoveEquippedSkinByIdCoroutine(skinInstanceID));
        }

        private IEnumerator RemoveEquippedSkinByIdCoroutine(int skinInstanceID)
        {
            // Unequips locally by the skin's weapon, then removes on the server, writes the cache
            // and reloads; the equip-sync flag is not set here, so socket pushes may reload in
            // between.
            if (!skinsInInventory.ContainsKey(skinInstanceID)) yield break;

            var skin = skinsInInventory[skinInstanceID];
            int weaponID = skin.weapoID;

            if (allowedSkins.ContainsKey(weaponID))
            {
                allowedSkins.Remove(weaponID);
            }

            if (CheckActiveMenuInventory()) UpdateVisualize();

            // Удаляем с сервера
            yield return StartCoroutine(RemoveEquippedSkinFromServerCoroutine(skinInstanceID));

            // Сохраняем обновленный инвентарь
            yield return StartCoroutine(SaveInventoryToServerCoroutine());

            // Перезагружаем
            yield return StartCoroutine(LoadEquippedSkinsFromServerCoroutine());

            RefreshAllEquippedMarkers();

            Debug.Log($"[ASC ✅] Скин успешно удалён: instanceID={skinInstanceID}");
            if (CheckActiveMenuInventory()) UpdateVisualize();
        }

        // Установка редкости скина
        public void SetSkinRarity(int skinID, Rarity rarity)
        {
            // Takes an instance id and changes only that owned copy.
            if (skinsInInventory.ContainsKey(skinID))
            {
                skinsInInventory[skinID].rarity = rarity;
            }
        }

        // Сохранение экипированного оружия на сервер
        public void SaveEquippedSkinToServer(int skinID)
        {
            // Takes an instance id and sends no previous instance.
            StartCoroutine(SaveEquippedSkinToServerCoroutine(skinID));
        }

        private static void StampSessionAuth(WWWForm form)
        {
            SessionManager.AddTokenToForm(form);
        }

        public void LoadEquippedSkinsFromServer()
        {
            StartCoroutine(LoadEquippedSkinsFromServerCoroutine());
        }

        // ✅ КРИТИЧНО: Coroutine для панели инвентаря, ждёт синхронизации скинов перед обновлением UI
        public IEnumerator LoadEquippedSkinsFromServer_Coroutine()
        {
            // If a reload is already running, the inner call only marks it pending and returns, so
            // this wait may end before the new data arrives.
            yield return StartCoroutine(LoadEquippedSkinsFromServerCoroutine());
        }

        private IEnumerator LoadEquippedSkinsFromServerCoroutine()
        {
            if (!SessionManager.HasUserId)
            {
                yield break;
            }

            // Later callers join the running fetch instead of starting another request.
            if (_equippedSkinsRefreshInProgress)
            {
                _equippedSkinsRefreshPending = true;
                yield break;
            }

            _equippedSkinsRefreshInProgress = true;
            // Repeats while calls arrived during a fetch: three calls during one fetch still cause
            // only one more round.
            do
            {
                _equippedSkinsRefreshPending = false;
                string jsonText = null;
                using (var request = CreateInventoryApiRequest("/equipped-skins", "GET"))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning($"[Inventory] Equipped-skins refresh failed; keeping current skins: {request.error}");
                        // In a do-while, continue jumps to the condition, so a failed fetch ends
                        // the loop unless another call is pending.
                        continue;
                    }

                    jsonText = request.downloadHandler.text;
                }
                ApplyEquippedSkinsJson(jsonText);
            } while (_equippedSkinsRefreshPending);
            _equippedSkinsRefreshInProgress = false;
        }

        private void ApplyEquippedSkinsJson(string json)
        {
            // Empty, invalid or partly unresolved replies keep the current equipped skins; the
            // state changes only when the whole reply resolves.
            if (string.IsNullOrEmpty(json))
            {
                Debug.LogWarning("[Inventory] Equipped-skins response was empty; keeping current skins");
                return;
            }

            try
            {
                var response = JsonUtility.FromJson<EquippedSkinsResponse>(json);
                if (response == null || response.status != "success" || response.equipped_skins == null)
                {
                    Debug.LogWarning("[Inventory] Equipped-skins response was invalid; keeping current skins");
                    return;
                }

                var parsedSkins = new Dictionary<int, Skin>();
                int parsedActiveKnifeID = -1;
                // A valid empty list skips parsing and clears every equipped skin.
                if (response.equipped_skins.Length > 0)
                {
                    int unresolvedCount = 0;
                    HashSet<int> preferredWeaponIds = new HashSet<int>();
                    EquippedSkinItem chosenKnife = null;
                    int chosenKnifeWeaponId = -1;
                    foreach (EquippedSkinItem item in response.equipped_skins)
                    {
                        if (item == null)
                        {
                            unresolvedCount++;
                            continue;
                        }

                        int instanceId = item.instance_id;
                        // An instance not in skinsInInventory counts as unresolved and, after the
                        // loop, cancels the whole apply.
                        if (!skinsInInventory.TryGetValue(instanceId, out Skin skin))
                        {
                            unresolvedCount++;
                            continue;
                        }

                        // A positive weapon_id from the server wins; 0 or less falls back to the
                        // skin's own weapon.
                        int weaponId = item.weapon_id > 0
                            ? item.weapon_id
                            : skin.weapoID;
                        // For non-knives the first entry per weapon wins and later entries for
                        // that weapon are ignored.
                        if (weaponId < 0 || preferredWeaponIds.Contains(weaponId))
                            continue;

                        // Knives compete for one slot and only the winner is kept.
                        if (IsKnifeWeaponId(weaponId))
                        {
                            if (chosenKnife == null)
                            {
                                chosenKnife = item;
                                chosenKnifeWeaponId = weaponId;
                            }
                            else
                            {
                                bool chooseThis = false;
                                // Приоритет: скин, ID которого уже активен в локальных данных.
                                if (activeKnifeID > 0)
                                {
                                    // A knife matching activeKnifeID wins: with activeKnifeID 9,
                                    // weapon 7 at instance 30 loses to weapon 9 at instance 12.
                                    if (weaponId == activeKnifeID && chosenKnifeWeaponId != activeKnifeID)
                                    {
                                        chooseThis = true;
                                    }
                                    else if (weaponId != activeKnifeID && chosenKnifeWeaponId == activeKnifeID)
                                    {
                                        chooseThis = false;
                                    }
                                    else
                                    {
                                        // Если оба/ни один равны активному — выбираем последний instance_id.
                                        chooseThis = instanceId > chosenKnife.instance_id;
                                    }
                                }
                                else
                                {
                                    // Without a positive activeKnifeID the higher instance id
                                    // wins, so instance 30 beats 12.
                                    chooseThis = instanceId > chosenKnife.instance_id;
                                }

                                if (chooseThis)
                                {
                                    chosenKnife = item;
                                    chosenKnifeWeaponId = weaponId;
                                }
                            }
                        }
                        else
                        {
                            // The weapon id is marked so later duplicates for it are skipped.
                            preferredWeaponIds.Add(weaponId);
                            parsedSkins[weaponId] = skin;
                        }
                    }

                    if (chosenKnife != null)
                    {
                        int knifeInstanceId = chosenKnife.instance_id;
                        if (skinsInInventory.TryGetValue(knifeInstanceId, out var knifeSkin))
                        {
                            // The knife slot is filled only if the winning instance is still
                            // owned.
                            parsedSkins[chosenKnifeWeaponId] = knifeSkin;
                            parsedActiveKnifeID = chosenKnifeWeaponId;
                        }
                    }

                    // Checked after the loop so nothing is applied when any entry was unresolved.
                    if (unresolvedCount > 0)
                    {
                        Debug.LogWarning($"[Inventory] Equipped-skins response has {unresolvedCount} unresolved item(s); keeping current skins");
                        return;
                    }
                }

                // Captured before skinsLoaded is set so only the first apply reapplies skins to
                // weapons already in the world.
                bool initialApply = !skinsLoaded;
                // The equipped set is replaced wholesale, so skins the server no longer lists are
                // dropped.
                allowedSkins.Clear();
                foreach (var kvp in parsedSkins)
                {
                    allowedSkins[kvp.Key] = kvp.Value;
                }
                activeKnifeID = parsedActiveKnifeID;
                skinsLoaded = true;

                SaveInventoryToCache();

                if (initialApply)
                {
                    // Applies the loaded skins to weapons the player already holds.
                    TallaFen.TS.Player.PlayerWeaponManager.ReapplyLocalEquippedSkins();
                }

                if (CheckActiveMenuInventory())
                    UpdateVisualize();

                // The delayed refresh gives item views a moment before their markers are redrawn.
                StartCoroutine(RefreshMarkersWithDelayCoroutine());
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Inventory] Failed to parse equipped-skins response; keeping current skins: {e.Message}");
            }
        }

        // Сохранение инвентаря (в локальный кеш)
        public void SaveInventoryToServer()
        {
            // Only the local cache is written; no request goes to the server.
            SaveInventoryToCache();
            return;
        }

        // Публичный метод для явного сохранения инвентаря
        public IEnumerator SaveInventoryToServerCoroutine_Public()
        {
            yield return StartCoroutine(SaveInventoryToServerCoroutine());
        }

        private IEnumerator SaveInventoryToServerCoroutine()
        {
            SaveInventoryToCache();
            yield break;
        }

        // Загрузка инвентаря с сервера
        public void LoadInventoryFromServer(bool force = false, bool clearFirst = true)
        {
            // During a load the call is queued instead; a force request marks the queued load as
            // forced.
            if (inventoryServerLoadInFlight)
            {
                inventoryReloadQueued = true;
                if (force) inventoryReloadQueuedForce = true;
                return;
            }
            // The cooldown applies here regardless of inventory size, unlike the coroutine check
            // that lets an empty inventory through.
            if (!force && Time.realtimeSinceStartup - lastFullInventoryLoadTime < FullInventoryLoadCooldownSec)
                return;
            // The coroutine takes clearFirst first and force second, the reverse of this method's
            // parameters.
            StartCoroutine(LoadInventoryFromServerCoroutine(clearFirst, force));
        }

        // Публичный метод для явной загрузки инвентаря с сервера
        public IEnumerator LoadInventoryFromServerCoroutine_Public(bool force = false, bool clearFirst = false)
        {
            // Waits until both the running load and any queued follow-up finish, so the caller
            // resumes after the latest data is applied.
            if (inventoryServerLoadInFlight)
            {
                inventoryReloadQueued = true;
                if (force) inventoryReloadQueuedForce = true;
                while (inventoryServerLoadInFlight || inventoryReloadQueued)
                    yield return null;
                yield break;
            }
            yield return StartCoroutine(LoadInventoryFromServerCoroutine(clearFirst, force));
        }

        private void ApplyInventoryJson(string jsonData)
        {
            // Empty text changes nothing; parse errors are logged and the current inventory is
            // kept.
            if (string.IsNullOrEmpty(jsonData)) return;
            try
            {
                var data = JsonUtility.FromJson<SaveDataInventory>(jsonData);
                if (data != null)
                    SetSaveDataInventory(data);
            }
            catch (Exception e)
            {
                Debug.LogError($"[Inventory] JSON parse error: {e.Message}");
            }
        }

        private IEnumerator LoadInventoryFromServerCoroutine(bool clearFirst = false, bool force = false)
        {
            // Skips only when within the cooldown and some skins are owned: at 110 s after a load
            // at 100 s with skins owned it returns, but an empty inventory still fetches.
            if (!force && Time.realtimeSinceStartup - lastFullInventoryLoadTime < FullInventoryLoadCooldownSec
                && skinsInInventory.Count > 0)
                yield break;
            if (inventoryServerLoadInFlight)
            {
                inventoryReloadQueued = true;
                if (force) inventoryReloadQueuedForce = true;
                yield break;
            }
            if (!SessionManager.HasUserId)
                yield break;
            // Set after the early exits so none of them leaves the flag stuck on.
            inventoryServerLoadInFlight = true;

            try
            {
                // Clearing also zeroes balances and stops both loops before the request; if the
                // request then fails, the cleared state stays until a later load.
                if (clearFirst)
                    ClearInventory();

                string json = null;
                using (var request = CreateInventoryApiRequest(string.Empty, "GET"))
                {
                    // The full inventory uses 20 seconds instead of the default 10.
                    request.timeout = 20;
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError("[Inventory] inventory_load failed: " + request.error);
                        // yield break inside try still runs the finally, so the in-flight flag
                        // resets and any queued load starts.
                        yield break;
                    }
                    json = request.downloadHandler.text;
                }

                ApplyInventoryJson(json);
                // The cache is rewritten only when the server returned a body.
                if (!string.IsNullOrEmpty(json))
                    SaveInventoryToCache();
                lastFullInventoryLoadTime = Time.realtimeSinceStartup;
                // Clearing also emptied allowedSkins, so equipped skins are fetched again to
                // rebuild them.
                if (clearFirst)
                    StartCoroutine(LoadEquippedSkinsFromServerCoroutine());
            }
            finally
            {
                inventoryServerLoadInFlight = false;
                // Restarts the loops that ClearInventory stopped; a non-clearing load leaves the
                // loops as they are.
                if (clearFirst)
                {
                    if (autoRefreshCurrencyCoroutine == null)
                        autoRefreshCurrencyCoroutine = StartCoroutine(AutoRefreshCurrency());
                    if (autoRefreshSkinsCoroutine == null)
                        autoRefreshSkinsCoroutine = StartCoroutine(AutoRefreshEquippedSkins());
                }
                if (inventoryReloadQueued)
                {
                    bool forceQueued = inventoryReloadQueuedForce;
                    inventoryReloadQueued = false;
                    inventoryReloadQueuedForce = false;
                    // The queued load never clears first, so it refreshes without emptying the
                    // inventory.
                    StartCoroutine(LoadInventoryFromServerCoroutine(false, forceQueued));
                }
            }
        }

        // Сохранение при закрытии или сворачивании приложения
        private void OnApplicationPause(bool pause)
        {
            // Only pausing writes the cache; resuming does nothing here.
            if (pause)
            {
                SaveInventoryToServer();
            }
        }

        // Сохранение при выходе из игры
        private void OnApplicationQuit()
        {
            SaveInventoryToServer();
        }

        // Сохранение инвентаря
        private SaveDataInventory GetSaveDataInventory()
        {
            // Builds the cache snapshot; money and rubles are left for SaveInventoryToCache to
            // fill in.
            SaveDataInventory result = new SaveDataInventory
            {
                activeKnifeID = activeKnifeID
            };

            // cases — массив templateId (для legacy)
            int[] casesIds = new int[casesInInventory.Count];
            // The legacy cases array holds template ids only, one per owned case including
            // duplicates.
            for (int i = 0; i < casesInInventory.Count; i++)
                casesIds[i] = casesInInventory[i].id;
            result.cases = casesIds;

            // casesData — полные данные с instanceId и isNew:0/1
            CaseData[] casesArray = new CaseData[casesInInventory.Count];
            for (int i = 0; i < casesInInventory.Count; i++)
            {
                var c = casesInInventory[i];
                // Cases without a server id are written with instanceId 0 and are never marked
                // new.
                int instanceId = c.instanceId > 0 ? c.instanceId : 0;
                bool isNewFlag = instanceId > 0 && newCasesFlags.TryGetValue(instanceId, out bool isNewVal) && isNewVal;
                casesArray[i] = new CaseData
                {
                    instanceId = instanceId,
                    templateId = c.id,
                    isNew = isNewFlag ? 1 : 0
                };
            }
            result.casesData = casesArray;

            // skinsData — пары instanceId/templateId
            // ⚠️ ВАЖНО: должны отправлять ACTUAL indices в skins[], а не skin.id!
            SkinData[] skinsArray = new SkinData[skinsInInventory.Count];
            // Each owned skin becomes an instanceId and templateId pair, in dictionary enumeration
            // order.
            int skinIndex = 0;
            foreach (var kvp in skinsInInventory)
            {
                int instanceId = kvp.Key;
                Skin skin = kvp.Value;
                
                // Используем поле id (оно должно быть установлено при AddSkinWithInstanceID)
                // Но если по какой-то причине skin.id некорректен, попробуй найти в массиве
                int skinTemplateId = skin != null ? skin.id : -1;
                
                // Если skin.id вне диапазона — найди ACTUAL индекс
                if (skinTemplateId < 0 || skinTemplateId >= skins.Length)
                {
                    // Ищем по имени
                    for (int i = 0; i < skins.Length; i++)
                    {
                        // When the stored id is out of range, the first template with the same
                        // name and weapon is used; with no match the id stays out of range.
                        if (skins[i] != null && skin != null && skins[i].name == skin.name && skins[i].weapoID == skin.weapoID)
                        {
                            skinTemplateId = i;
                            break;
                        }
                    }
                }
                
                skinsArray[skinIndex] = new SkinData
                {
                    instanceId = instanceId,
                    templateId = skinTemplateId
                };
                skinIndex++;
            }
            result.skinsData = skinsArray;

            // allowedSkins — массив templateId применённых скинов
            int[] allowedSkinsIds = new int[allowedSkins.Count];
            skinIndex = 0;
            foreach (var kvp in allowedSkins)
            {
                // Stores template ids only; which weapon each was equipped on is not kept in this
                // array.
                allowedSkinsIds[skinIndex] = kvp.Value.id;
                skinIndex++;
            }
            result.allowedSkins = allowedSkinsIds;

            // Массив ID новых кейсов (кейсы с isNew == 1)
            List<int> newIds = new List<int>();
            // newCaseIds repeats the true flags, so SetSaveDataInventory can restore them even
            // without casesData.
            foreach (var kvp in newCasesFlags)
            {
                if (kvp.Value == true)
                    newIds.Add(kvp.Key);
            }
            result.newCaseIds = newIds.ToArray();

            return result;
        }

        // Загрузка валюты с сервера
        public IEnumerator LoadCurrencyFromServer()
        {
            int uid = 0;
            try
            {
                // Reading UserId may throw, and any failure is treated as no user.
                uid = SessionManager.UserId;
            }
            catch
            {
            }

            if (uid <= 0)
            {
                yield break;
            }

            // A second call during a load queues one more load instead of sending a parallel
            // request.
            if (currencyLoadInFlight)
            {
                currencyReloadQueued = true;
                yield break;
            }

            currencyLoadInFlight = true;
            try
            {
                string json = null;
                using (UnityWebRequest request = CreateInventoryApiRequest("/balance", "GET"))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                        json = request.downloadHandler.text;
                    else
                        Debug.LogWarning("[Inventory] Balance refresh failed: " + GetInventoryApiError(request, request.error));
                }

                if (!string.IsNullOrEmpty(json))
                    ApplyCurrencyJson(json);
            }
            finally
            {
                currencyLoadInFlight = false;
                // The finally starts at most one follow-up load, however many calls were queued.
                if (currencyReloadQueued)
                {
                    currencyReloadQueued = false;
                    StartCoroutine(LoadCurrencyFromServer());
                }
            }
        }

        private void ApplyCurrencyJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                var response = JsonUtility.FromJson<CurrencyResponse>(json);
                // Balances are copied without clamping, and only when success is true; a null
                // parse result throws and lands in the catch.
                if (response.success)
                {
                    money = response.gold;
                    rubles = response.rubles;
                    GoldMoney.GoldStoredInCents = response.gold_stored_in_cents;
                    var moneyManager = FindFirstObjectByType<MoneyManager>();
                    if (moneyManager != null)
                        moneyManager.UpdateMoneyText();
                }
            }
            catch
            {
                Debug.LogWarning("Ошибка парсинга баланса");
            }
        }

        // Применение сохранённых данных инвентаря
        private void SetSaveDataInventory(SaveDataInventory dataInput)
        {
            // Balances are clamped to zero here, and activeKnifeID is copied as stored.
            money = dataInput.money >= 0 ? dataInput.money : 0;
            rubles = dataInput.rubles >= 0 ? dataInput.rubles : 0;
            activeKnifeID = dataInput.activeKnifeID;

            // Кейсы — при загрузке достаём instanceId из casesData
            casesInInventory.Clear();
            newCasesFlags.Clear();
            // casesData with instance ids is preferred; the legacy cases array is used only when
            // casesData is missing or empty.
            if (dataInput.casesData != null && dataInput.casesData.Length > 0)
            {
                foreach (var caseData in dataInput.casesData)
                {
                    // syncNewFlagToServer is false so loading saved data does not send flags back
                    // to the server.
                    AddCaseWithInstanceId(caseData.templateId, caseData.instanceId, caseData.isNew == 1, false);
                }
            }
            else if (dataInput.cases != null)
            {
                foreach (int caseID in dataInput.cases)
                {
                    AddCase(caseID);
                }
            }

            // Новые кейсы: и через casesData (isNew=1), и через newCaseIds
            if (dataInput.newCaseIds != null)
            {
                // newCaseIds are merged on top of the isNew values read from casesData.
                foreach (int instanceId in dataInput.newCaseIds)
                {
                    newCasesFlags[instanceId] = true;
                }
            }

            // Скины
            skinsInInventory.Clear();
            newSkinsFlags.Clear();
            // skinsData is preferred over the legacy skins array.
            if (dataInput.skinsData != null && dataInput.skinsData.Length > 0)
            {
                foreach (var skinData in dataInput.skinsData)
                {
                    AddSkinWithInstanceID(skinData.templateId, skinData.instanceId, refreshDisplay: false);
                    // The flag is written for every entry, even one that AddSkinWithInstanceID
                    // rejected.
                    newSkinsFlags[skinData.instanceId] = skinData.isNew == 1;
                }
            }
            else if (dataInput.skins != null && dataInput.skins.Length > 0)
            {
                foreach (int skinID in dataInput.skins)
                {
                    AddSkin(skinID);
                }
            }
            else
            {
                Debug.LogWarning($"[Inventory] ❌ No skins loaded! skinsData={dataInput.skinsData?.Length ?? 0}, skins={dataInput.skins?.Length ?? 0}");
            }

            var menu = Menu.Instance;
            // One menu refresh after the batch replaces the per-skin refreshes skipped above.
            if (menu != null)
                menu.UpdateInventoryDisplay();
        }

        // Очистка инвентаря
        public void ClearInventory()
        {
            // Resets everything including balances and stops both loops so they do not fetch into
            // the cleared state; the cache file is left untouched.
            money = 0;
            rubles = 0;
            allowedSkins.Clear();
            skinsInInventory.Clear();
            casesInInventory.Clear();
            newSkinsFlags.Clear();
            newCasesFlags.Clear();
            skinsLoaded = false;
            activeKnifeID = -1;

            if (autoRefreshCurrencyCoroutine != null)
            {
                StopCoroutine(autoRefreshCurrencyCoroutine);
                autoRefreshCurrencyCoroutine = null;
            }
            if (autoRefreshSkinsCoroutine != null)
            {
                StopCoroutine(autoRefreshSkinsCoroutine);
                autoRefreshSkinsCoroutine = null;
            }

            UpdateVisualize();
            Debug.Log("Инвентарь очищен локально.");
        }

        public void ClearInventoryAndCache()
        {
            ClearInventory();
            try
            {
                // The file is deleted only if present, and a failure is logged rather than thrown.
                if (System.IO.File.Exists(cacheFilePath))
                {
                    System.IO.File.Delete(cacheFilePath);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[Inventory] Не удалось удалить кеш: {ex.Message}");
            }
        }

        // Кеширование
        public void SaveInventoryToCache()
        {
            try
            {
                SaveDataInventory data = GetSaveDataInventory();
                // The snapshot from GetSaveDataInventory has no balances, so they are added here.
                data.money = money;
                data.rubles = rubles;
                
                string json = JsonUtility.ToJson(data, false);
                // The whole file is rewritten on the calling thread; any failure is logged and the
                // previous file may remain.
                System.IO.File.WriteAllText(cacheFilePath, json);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[SaveInventoryToCache] ❌ Error saving cache: {e.Message}");
            }
        }

        public bool LoadInventoryFromCache()
        {
            try
            {
                // A missing file returns false, so Start falls back to a full server load.
                if (!System.IO.File.Exists(cacheFilePath))
                {
                    Debug.Log($"[LoadInventoryFromCache] ⚠️ Cache file not found: {cacheFilePath}");
                    return false;
                }

                string json = System.IO.File.ReadAllText(cacheFilePath);
                SaveDataInventory data = JsonUtility.FromJson<SaveDataInventory>(json);
                
                if (data != null)
                {
                    SetSaveDataInventory(data);
                    // Balances and the active knife are copied again after SetSaveDataInventory,
                    // this time without clamping.
                    money = data.money;
                    rubles = data.rubles;
                    activeKnifeID = data.activeKnifeID;
                    
                    return true;
                }
                else
                {
                    Debug.LogError($"[LoadInventoryFromCache] ❌ Cache parsed as null");
                    return false;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[LoadInventoryFromCache] ❌ Error loading cache: {e.Message}");
                return false;
            }
        }

        // Синхронизация с сервером в фоне, курутина
        private IEnumerator SyncWithServerInBackground()
        {
            // Waits half a second before the first request.
            yield return new WaitForSeconds(0.5f); // ⚠️ Даём время на инициализацию

            Debug.Log("[Inventory] 🔄 Starting background sync with server...");

            // Загружаем актуальный инвентарь
            yield return StartCoroutine(LoadInventoryFromServerCoroutine());
            // This load is unforced and does not clear; at startup the cooldown has not started,
            // so it fetches.
            Debug.Log($"[Inventory] ✅ Inventory synced: {skinsInInventory.Count} skins");

            // Загружаем валюту
            yield return StartCoroutine(LoadCurrencyFromServer());
            Debug.Log("[Inventory] ✅ Currency synced from server");

            // ⚠️ Загружаем экипированные скины ДО флагов
            yield return StartCoroutine(LoadEquippedSkinsFromServerCoroutine());
            // Equipped skins load after the inventory so each entry can resolve to an owned skin.
            Debug.Log("[Inventory] ✅ Equipped skins synced from server");

            // Загружаем флаги новых скинов
            yield return StartCoroutine(LoadNewSkinsFlags());

            // Загружаем флаги новых кейсов
            yield return StartCoroutine(LoadNewCasesFlags());

            // Обновляем индикатор нотификации В ИНВЕНТАРЕ после загрузки флагов
            if (Menu.Instance != null)
            {
                Menu.Instance.UpdateNewSkinsNotification();

                if (Menu.Instance.inventoryPanel != null)
                {
                    if (Menu.Instance.inventoryPanel.activeSelf)
                    {
                        Menu.Instance.UpdateInventoryDisplay();
                    }
                }
            }

            // Сохраняем обновленный кеш
            SaveInventoryToCache();

            // Запускаем фоновые обновления
            if (autoRefreshCurrencyCoroutine != null)
            {
                StopCoroutine(autoRefreshCurrencyCoroutine);
            }
            // The loops restart only after the whole sync, so the first refresh rounds follow
            // fresh data.
            autoRefreshCurrencyCoroutine = StartCoroutine(AutoRefreshCurrency());

            if (autoRefreshSkinsCoroutine != null)
            {
                StopCoroutine(autoRefreshSkinsCoroutine);
            }
            autoRefreshSkinsCoroutine = StartCoroutine(AutoRefreshEquippedSkins());

            Debug.Log("[Inventory] ✅ Background sync complete, auto-refresh started");
        }

    }
}
