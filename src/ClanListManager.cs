using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TallaFen.TS.Accounts;
using TallaFen.TS.Clan;
using TallaFen.TS.UI;
using TallaFen.TS.Multiplayer;
using System.Collections.Generic;
using System.Collections;
using System;
using System.Linq;

/// <summary>
/// Drives the clan list, the member details panel and the join/apply requests. All UI references
/// come from the inspector, and only backButton and clanListPanel are null-checked.
/// </summary>
public class ClanListManager : MonoBehaviour
{
    // Поиск и фильтрация
    public InputField searchInputField;

    public Button searchButton;
    public Button refreshButton;

    // Списки и отображение
    public Transform clanListContainer; // Контейнер для размещения элементов списка кланов
    public GameObject clanItemPrefab; // Префаб для отдельного элемента клана

    // Обратная связь
    public Text feedbackText;

    // Панели и кнопки
    public GameObject clanListPanel;    // панель с таблицей (скрываемая)
    public Button backButton;           // кнопка для возврата обратно к списку

    // Для детального просмотра клана
    public GameObject clanDetailsPanel;            // Панель для отображения детальной информации о клане
    public Image clanAvatarImage;
    public Text clanNameText;
    public Text clanTagText;
    public Transform clanMembersContainer; // Контейнер для отображения участников
    public GameObject clanMemberItemPrefab; // Префаб для каждого участника клана

    // URL (HTTP-эндпоинты)
    private string joinClanUrl = "https://tallafen.ru/TS/join_clan.php";
    private string applyToClanUrl = "https://tallafen.ru/TS/apply_to_clan.php";
    private string loadClanProfileUrl = "https://tallafen.ru/TS/load_search_clan_profile.php";

    /// <summary>
    /// The list view is what shows first, so the back button stays hidden until ShowClanDetails
    /// shows it. Without a backButton, the details panel has no way back.
    /// </summary>
    void Start()
    {
        searchButton.onClick.AddListener(OnSearchButtonClicked);
        refreshButton.onClick.AddListener(OnRefreshButtonClicked);
        if (backButton != null)
        {
            backButton.gameObject.SetActive(false);
            backButton.onClick.AddListener(OnBackButtonClicked);
        }
    }

    // ======================================================
    // Методы для вступления и подачи заявки
    // ======================================================
    public IEnumerator JoinClan(string clanId)
    {
        // Sends user_id and clan_id as a POST form. The reply must be JSON with status and
        // message, and only the exact string "success" counts as success.
        string url = "https://tallafen.ru/TS/apply_to_clan.php"; // Правильный URL для подачи заявки
        WWWForm form = new WWWForm();
        form.AddField("user_id", ProfileManager.instance.userId);
        form.AddField("clan_id", clanId);

        UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Post(url, form);
        yield return www.SendWebRequest();

        // A transport failure and a server-side refusal get different texts. Only the refusal
        // shows the server's own message.
        if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
        {
            string responseText = www.downloadHandler.text;
            Debug.Log("Ответ от сервера: " + responseText);
            ServerResponse response = JsonUtility.FromJson<ServerResponse>(responseText);

            // The server joins an open clan at once and files an application otherwise; its
            // action says which, and only "joined" is told as joining.
            if (response.status == "success" && response.action != "joined")
            {
                feedbackText.text = GameLocalization.Translate("Заявка успешно отправлена. Ожидайте одобрения.");
            }
            else if (response.status == "success")
            {
                feedbackText.text = GameLocalization.Translate("Вы успешно вступили в клан!");
                Debug.Log("Пользователь успешно вступил в клан.");
            }
            else
            {
                feedbackText.text = GameLocalization.Translate("Ошибка: " + response.message);
                Debug.LogError("Ошибка вступления в клан: " + response.message);
            }
        }
        else
        {
            feedbackText.text = GameLocalization.Translate("Ошибка подключения к серверу.");
            Debug.LogError("Ошибка запроса: " + www.error);
        }
    }

    /// <summary>
    /// Same request shape as JoinClan. On success the player is only told to wait for approval, and
    /// nothing local changes.
    /// </summary>
    public IEnumerator ApplyToClan(string clanId)
    {
        WWWForm form = new WWWForm();
        form.AddField("user_id", ProfileManager.instance.userId);
        form.AddField("clan_id", clanId);

        UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Post(applyToClanUrl, form);
        yield return www.SendWebRequest();

        if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
        {
            string responseText = www.downloadHandler.text;
            Debug.Log("Ответ от сервера (заявка): " + responseText);
            ServerResponse response = JsonUtility.FromJson<ServerResponse>(responseText);

            if (response.status == "success")
            {
                feedbackText.text = GameLocalization.Translate("Заявка успешно отправлена. Ожидайте одобрения.");
            }
            else
            {
                feedbackText.text = GameLocalization.Translate("Ошибка: " + response.message);
                Debug.LogError("Ошибка отправки заявки: " + response.message);
            }
        }
        else
        {
            feedbackText.text = GameLocalization.Translate("Ошибка отправки заявки.");
            Debug.LogError("Ошибка отправки заявки: " + www.error);
        }
    }

    private void OnSearchButtonClicked()
    {
        string tag = searchInputField.text.Trim();
        StartCoroutine(LoadAndDisplayClans(tag));
    }

    private void OnRefreshButtonClicked()
    {
        StartCoroutine(LoadAndDisplayClans(searchInputField.text.Trim()));
    }

    /// <summary>
    /// Loads the clan list (the server is given the search text) and shows the clans whose tag or
    /// name contains the text, ignoring case; an empty text shows every clan.
    /// </summary>
    private IEnumerator LoadAndDisplayClans(string search)
    {
        string url = "https://vps.tallafen.ru:8888/api/clans";
        if (!string.IsNullOrEmpty(search))
            url += "?search=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(search);
        UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Get(url);
        yield return www.SendWebRequest();

        if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
        {
            feedbackText.text = GameLocalization.Translate("Ошибка подключения к серверу.");
            Debug.LogError("Ошибка запроса: " + www.error);
            yield break;
        }

        string json = www.downloadHandler.text.Trim();
        // A leading byte-order mark would stop JsonUtility from parsing.
        if (json.Length > 0 && json[0] == '\uFEFF')
            json = json.Substring(1);
        ClanListResponse response = null;
        try
        {
            response = JsonUtility.FromJson<ClanListResponse>(json);
        }
        catch (Exception ex)
        {
            Debug.LogError("Ошибка парсинга JSON: " + ex.Message);
        }
        if (response == null || response.status != "success")
        {
            feedbackText.text = GameLocalization.Translate("Ошибка обработки данных.");
            yield break;
        }

        string lower = search.ToLowerInvariant();
        DisplayClans((response.clans ?? new ClanData[0]).Where(c => c != null && (lower.Length == 0
            || (c.clan_tag ?? "").ToLowerInvariant().Contains(lower)
            || (c.clan_name ?? "").ToLowerInvariant().Contains(lower))).ToList());
    }

    // --- Отображение списка кланов ---
    public void DisplayClans(List<ClanData> clansToDisplay)
    {
        // Защита от null на Container (например, если открылось окно до завершения Awake)
        if (clanListContainer == null)
        {
            Debug.LogError("[CLAN UI] clanListContainer не назначен!");
            return;
        }

        // Очищаем старые элементы списка
        foreach (Transform child in clanListContainer)
        {
            // Destroy is deferred to the end of the frame. Removing children while enumerating the
            // Transform is therefore safe, but the old items still count as children until then.
            Destroy(child.gameObject);
        }

        // Если список пуст, выводим сообщение в консоль
        if (clansToDisplay == null || clansToDisplay.Count == 0)
        {
            // The container is already cleared at this point, so an empty or null list leaves no
            // stale entries behind.
            Debug.LogWarning("[CLAN UI] Список кланов пуст");
            return;
        }

        // Проверяем наличие Menu.Instance - может быть null если обработчик вызван до Awake
        bool inClan = Menu.Instance != null && !string.IsNullOrEmpty(Menu.Instance.CurrentClanId);

        // Для каждого клана создаём отдельный префаб
        foreach (ClanData clan in clansToDisplay)
        {
            // Each clan gets its own try, so one broken prefab or entry is logged and skipped
            // without stopping the rest of the list.
            try
            {
            GameObject newClanItem = Instantiate(clanItemPrefab, clanListContainer);
            ClanItem clanItemScript = newClanItem.GetComponent<ClanItem>();
            if (clanItemScript != null)
            {
                clanItemScript.SetClanData(clan);

                // Блокируем кнопку вступления, если игрок уже в клане
                var btn = newClanItem.GetComponentInChildren<Button>();
                // inClan is read once before the loop. A change of membership only shows up on the
                // next DisplayClans call.
                if (btn != null)
                    btn.interactable = !inClan;
            }

            // Загружаем аватар клана
            if (!string.IsNullOrEmpty(clan.avatar_url))
            {
                // The avatar loads in a coroutine owned by this component. It stops if this object
                // is disabled or destroyed before the download ends.
                StartCoroutine(LoadClanAvatarForItem(clan.avatar_url, clanItemScript.clanAvatarImage));
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("[CLAN UI] Ошибка создания элемента клана: " + e.Message);
        }
    }
}

    private IEnumerator LoadClanAvatarForItem(string url, Image targetImage)
    {
        // An empty URL falls back to the "DefaultAvatar" sprite from Resources and does no network
        // work.
        if (string.IsNullOrEmpty(url))
        {
            Debug.LogWarning("URL аватара клана пустой. Устанавливается аватар по умолчанию.");
            targetImage.sprite = Resources.Load<Sprite>("DefaultAvatar");
            yield break;
        }

        // Stays null if the cache callback never delivers a texture, which leads to the default
        // sprite below.
        Texture2D texture = null;

        // Используем UnifiedImageCache для загрузки с кэшированием
        yield return UnifiedImageCache.DownloadUrlCoroutine(url, "clan_avatar_", (t) =>
        {
            texture = t;
        });

        // Image.color multiplies the sprite, so a tint left from a placeholder would darken the
        // real avatar. The zero pivot puts the origin at the bottom-left corner.
        if (texture != null)
        {
            // Создаём спрайт и устанавливаем его в Image
            targetImage.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
            // Сбрасываем цвет на белый
            targetImage.color = Color.white;
        }
        else
        {
            targetImage.sprite = Resources.Load<Sprite>("DefaultAvatar");
        }
    }

    /// <summary>
    /// Switches views first, then loads the members. The details panel is therefore visible,
    /// possibly with old rows, until the request returns.
    /// </summary>
    public void ShowClanDetails(string clanId)
    {
        if (clanListPanel != null)
        {
            clanListPanel.SetActive(false);
        }

        clanDetailsPanel.SetActive(true);
        if (backButton != null)
            backButton.gameObject.SetActive(true);

        StartCoroutine(LoadClanDetails(clanId));
    }

    private IEnumerator LoadClanDetails(string clanId)
    {
        Debug.Log("Загрузка деталей клана с ID: " + clanId);

        // Формируем URL для получения данных о участниках клана
        string url = "https://vps.tallafen.ru:8888/api/clans/" + clanId + "/members";

        // Создаём запрос через Unity WebRequest
        UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Get(url);

        yield return www.SendWebRequest();

        if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
        {
            string response = www.downloadHandler.text;
            Debug.Log("Данные участников клана загружены: " + response);

            try
            {
                // Парсим JSON
                ClanMembersResponse clanMembersData = JsonUtility.FromJson<ClanMembersResponse>(response);

                // JsonUtility leaves members null when the key is absent, which is why null is
                // checked as well as the object.
                if (clanMembersData != null && clanMembersData.members != null)
                {
                    Debug.Log("Количество участников: " + clanMembersData.members.Count);
                    DisplayClanDetails(clanMembersData.members);
                }
                else
                {
                    Debug.LogError("Ошибка загрузки участников клана: список участников пуст или некорректен.");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError("Ошибка парсинга JSON: " + e.Message);
            }
        }
        else
        {
            Debug.LogError("Ошибка запроса: " + www.error);
        }
    }

    // Метод DisplayClanDetails принимает список участников:
    private void DisplayClanDetails(List<ClanMemberData> members)
    {
        // Old member rows are removed before the sorted list is rebuilt, so switching clans never
        // mixes rows.
        clanDetailsPanel.SetActive(true);

        // Очищаем старые элементы списка участников
        foreach (Transform child in clanMembersContainer)
        {
            Destroy(child.gameObject);
        }

        // Сортировка по приоритету статуса, затем по ID
        members.Sort((a, b) =>
        {
            // Only numeric user_id values take part in real ordering. Non-numeric ones always sort
            // after numeric ones, and their order among themselves is unspecified because
            // List.Sort is unstable.
            bool parsedA = int.TryParse(a.user_id, out int numA);
            bool parsedB = int.TryParse(b.user_id, out int numB);

            // Если оба не число - считаем равными
            if (!parsedA && !parsedB) return 0;
            // Если a не число - b идёт первым
            if (!parsedA) return 1;
            // Если b не число - a идёт первым
            if (!parsedB) return -1;

            // Получаем приоритеты статусов
            int priorityA = 0, priorityB = 0;
            // A failing or missing status lookup counts as priority 0, so one bad player cannot
            // break the sort.
            try
            {
                priorityA = PlayerStatusManager.Instance != null
                    ? PlayerStatusManager.Instance.GetStatusPriority(PlayerStatusManager.Instance.GetPlayerStatus(numA))
                    : 0;
            }
            catch { priorityA = 0; }

            try
            {
                priorityB = PlayerStatusManager.Instance != null
                    ? PlayerStatusManager.Instance.GetStatusPriority(PlayerStatusManager.Instance.GetPlayerStatus(numB))
                    : 0;
            }
            catch { priorityB = 0; }

            // Сначала по статусу
            if (priorityA != priorityB)
                return priorityA.CompareTo(priorityB);

            // Затем по ID
            return numA.CompareTo(numB);
        });

        if (members != null && members.Count > 0)
        {
            foreach (var member in members)
            {
                GameObject memberItem = Instantiate(clanMemberItemPrefab, clanMembersContainer);
                ClanMemberItem clanMemberItem = memberItem.GetComponent<ClanMemberItem>();
                clanMemberItem.SetMemberData(member);

                // Загружаем аватар участника
                if (!string.IsNullOrEmpty(member.avatar_url))
                {
                    // A cached sprite's texture is assigned straight to the RawImage, so no new
                    // download starts for it.
                    if (UnifiedImageCache.TryGetSprite(member.avatar_url, out var cached, "avatar_") && cached != null)
                        clanMemberItem.avatarImage.texture = cached.texture;
                    else
                        StartCoroutine(LoadAvatar(member.avatar_url, clanMemberItem.avatarImage));
                }
            }
        }
        else
        {
            Debug.LogWarning("Нет участников в этом клане.");
        }
    }

    // ======================================================
    // Проверка статуса клана перед вступлением или заявкой
    // ======================================================
    public IEnumerator CheckClanStatusAndJoin(string clanId, string actionType)
    {
        // URL для проверки статуса клана
        string url = $"https://tallafen.ru/TS/check_clan_status.php?clan_id={clanId}&user_id={ProfileManager.instance.userId}";

        // The status check runs before any join or apply. The player must not be in a clan, and
        // the clan type must not be exactly "closed".
        UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Get(url);
        yield return www.SendWebRequest();

        if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
        {
            string responseText = www.downloadHandler.text;
            Debug.Log("Ответ от сервера (проверка статуса клана): " + responseText);

            ClanStatusResponse response = null;
            try
            {
                // A parse failure ends the coroutine with a generic message, and the join or apply
                // request is never sent.
                response = JsonUtility.FromJson<ClanStatusResponse>(responseText);
            }
            catch (Exception ex)
            {
                Debug.LogError("Ошибка парсинга JSON: " + ex.Message);
                feedbackText.text = GameLocalization.Translate("Ошибка обработки данных.");
                yield break;
            }

            if (response != null && response.status == "success")
            {
                if (response.isInClan)
                {
                    feedbackText.text = GameLocalization.Translate("Вы уже состоите в клане.");
                    Debug.LogWarning("Пользователь уже состоит в клане.");
                    yield break;
                }
                else
                {
                    if (response.clanType == "closed")
                    {
                        feedbackText.text = GameLocalization.Translate("Клан закрыт для вступления.");
                        Debug.LogWarning("Клан закрыт для вступления.");
                        yield break;
                    }
                    else
                    {
                        // An actionType other than "join" or "apply" passes the check and then
                        // does nothing.
                        if (actionType == "join")
                        {
                            // Yielding on the nested coroutine makes this one finish only after
                            // the join request has completed.
                            yield return StartCoroutine(JoinClan(clanId));
                        }
                        else if (actionType == "apply")
                        {
                            yield return StartCoroutine(ApplyToClan(clanId));
                        }
                    }
                }
            }
            else
            {
                // Also covers a null response, so the player never sees an empty error.
                feedbackText.text = GameLocalization.Translate("Ошибка: " + (response?.message ?? "Неизвестная ошибка"));
                Debug.LogError("Ошибка проверки статуса клана: " + (response?.message ?? "Неизвестная ошибка"));
            }
        }
        else
        {
            Debug.LogError("Ошибка запроса: " + www.error);
            feedbackText.text = GameLocalization.Translate("Ошибка подключения к серверу.");
        }
    }

    // ======================================================
    // Загрузка аватара в панель детального просмотра клана
    // ======================================================
    private IEnumerator LoadClanAvatar(string url)
    {
        // On failure the previous sprite is kept; unlike LoadClanAvatarForItem there is no default
        // fallback.
        Texture2D texture = null;

        // Используем UnifiedImageCache для загрузки с кэшированием
        yield return UnifiedImageCache.DownloadUrlCoroutine(url, "clan_avatar_", (t) =>
        {
            texture = t;
        });

        if (texture != null && clanAvatarImage != null)
        {
            clanAvatarImage.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        }
    }

    // ======================================================
    // Кнопка «Назад» (из детального просмотра к списку)
    // ======================================================
    private void OnBackButtonClicked()
    {
        // Reverses ShowClanDetails. The member rows stay in the container until the next details
        // load clears them.
        clanDetailsPanel.SetActive(false);
        if (backButton != null)
            backButton.gameObject.SetActive(false);
        if (clanListPanel != null)
        {
            clanListPanel.SetActive(true);
        }
    }

    // ======================================================
    // Загрузка аватарки участника клана (RawImage)
    // ======================================================
    internal static IEnumerator LoadAvatar(string url, RawImage targetImage)
    {
        // Static, so the caller's StartCoroutine decides how long it lives.
        Texture2D texture = null;

        // Используем UnifiedImageCache для загрузки с кэшированием
        yield return UnifiedImageCache.DownloadUrlCoroutine(url, "avatar_", (t) =>
        {
            texture = t;
        });

        // A destroyed RawImage compares equal to null in Unity, so a row removed during the
        // download is skipped.
        if (texture != null && targetImage != null)
        {
            targetImage.texture = texture;
        }
    }
}

// =========================
// Классы для десериализации
// =========================
[Serializable]
public class ClanListResponse
{
    [SerializeField] public string status;
    /// <summary>
    /// JsonUtility fills fields by exact name only, and keys absent from the JSON leave fields at
    /// their defaults.
    /// </summary>
    [SerializeField] public ClanData[] clans;
}

[Serializable]
public class ClanData
{
    public string id;               // идентификатор клана
    /// <summary>
    /// Both ids exist because different responses use different keys. Callers must check which one
    /// is filled.
    /// </summary>
    public string clan_id;          // идентификатор клана из другого эндпоинта
    public string owner_id;         // идентификатор владельца клана
    public string clan_tag;         // тег клана
    public string clan_name;        // название клана
    public string avatar_url;       // ссылка на аватар клана
    public string created_at;       // дата создания клана
    public string type;             // тип клана (open, closed и т.д.)
    public string role;             // роль пользователя в клане (member, admin и т.д.)
}

// Ответ о статусе клана
[Serializable]
public class ClanStatusResponse
{
    public string status;
    public string message;
    public bool isInClan;
    public string clanType; // Например, "open" или "closed"
}

[Serializable]
public class SpendGoldResponse
{
    public bool success; // Соответствует ключу "success" в JSON
}

// =========================
// Модели для проверки участия в клане
// =========================
[Serializable]
public class ClanMembershipResponse
{
    public bool inClan;
    public ClanData clan;
}

// =========================
// Класс для описания участника клана
// =========================
[Serializable]
public class ClanMembersResponse
{
    public List<ClanMemberData> members;  // Список участников
    /// <summary>
    /// Stays false when the key is missing, so a response without it reads as the last page.
    /// </summary>
    public bool hasMore;                     // Есть ли ещё участники (для пагинации)
}

[Serializable]
public class ClanMemberData
{
    public string user_id;        // Уникальный идентификатор пользователя
    public string role;            // Роль пользователя в клане (например, "Admin", "Member")
    public string username;        // Имя пользователя
    public string nickname;        // Ник пользователя (может быть пустым)
    public string avatar_url;      // Ссылка на аватар пользователя
    /// <summary>
    /// Parsed as an int, not a bool, so a JSON true or false will not map onto it.
    /// </summary>
    public int is_media;           // Пользователь является медиа (0 или 1)
    public string media_channel_url; // Ссылка на медиа-канал (если есть)
    public string fonMINIOn;
    public string fonMINI;
    public string joined_at;       // Дата вступления в клан (формат API)
    public string join_date;       // Дата вступления в клан (формат сервера)
}

// =======================================
// Классы для заявок
// =======================================

[Serializable]
public class AdminResponse
{
    public string role; // "creator" или "admin"
}

[Serializable]
public class ClanApplication
{
    public int id;
    public int userId;
    public string username;
    /// <summary>
    /// The two keys differ only in case and underscore. JsonUtility fills only the field whose name
    /// matches exactly, so the other stays null.
    /// </summary>
    public string clanId;          // Поле, которое ожидается от API (new format)
    public string clan_Id;         // Поддержка старого формата (ключ с подчёркиванием)
    public string status;
    public string avatarUrl;       // Аватар из API
    public string miniProfileBackgroundUrl; // Фон из API
    public int is_media;           // 1 = медиа
    public string media_channel_url; // Ссылка на канал медиа
}

[Serializable]
public class ClanApplicationList
{
    public List<ClanApplication> applications;
}
